/*
 * Builds one Device per HP-41 model and routes the buzzer's samples to a SoundPlayer as WAV bytes.
 * Each HP41Device forwards keys, ticks, activity and change events to the Calculator the shared
 * bank holds for its model. It picks the housing photo from a flag in AppSettings state, and its
 * menu items toggle sound and housing in that same state. Create assigns Calculator.PlaySound, so
 * a later call replaces the handler.
 */
using System.Media;
using ValbeVio.HP41;

namespace ValbeVio.WinForms;

/// <summary>One device per model of the HP-41 family.</summary>
internal static class HP41Devices
{
    public static IReadOnlyList<Device> Create(Family family)
    {
        // Captured by the handler, so each new sound stops and disposes the player still running
        // before starting its own.
        SoundPlayer? player = null;
        Calculator.PlaySound = samples =>
        {
            player?.Stop();
            player?.Dispose();
            player = new SoundPlayer(new MemoryStream(Wave(samples)));
            player.Play();
        };
        return CalculatorModel.All.Select(model => (Device)new HP41Device(family, model)).ToList();
    }

    /// <summary>The buzzer's samples as a mono 16-bit WAV file.</summary>
    private static byte[] Wave(short[] samples)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // RIFF size counts the bytes after this field: 4 for "WAVE", 24 for the fmt chunk and 8
        // for the data header make 36, plus 2 per 16-bit sample; 1000 samples give 2036.
        writer.Write(36 + samples.Length * 2);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        // The fmt chunk body is 16 bytes: PCM (1), one channel, sample rate, byte rate of rate ×
        // 2, block align 2, 16 bits.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Beeper.SampleRate);
        writer.Write(Beeper.SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(samples.Length * 2);
        foreach (var sample in samples) writer.Write(sample);
        // Flushed so the writer's buffered bytes are in the stream before ToArray copies it.
        writer.Flush();
        return stream.ToArray();
    }
}

/// <summary>An HP-41 on its photo, in the fullnut or halfnut housing, with its LCD.</summary>
internal sealed class HP41Device(Family family, CalculatorModel model) : Device(family, PhotoGeometry.HP41)
{
    /// <summary>The presence of this state key chooses the halfnut housing.</summary>
    private const string HalfnutKey = "hp41.halfnut";

    /// <summary>
    /// Taken from the shared bank, so devices of the same model drive one Calculator.
    /// </summary>
    private readonly Calculator calc = CalculatorBank.Shared[model];

    /// <summary>
    /// Read on every use, so a housing change in the menu shows at the next ImagePath read.
    /// </summary>
    private static bool Halfnut => AppSettings.Shared.State.ContainsKey(HalfnutKey);

    public override string Id => model.Id;
    public override string Name => model.Name;
    public override string ImagePath => ResourceFile.PathOf(model.Id + (Halfnut ? "h" : ""), "png");
    public override bool IsAvailable => calc.IsAvailable;

    /// <summary>
    /// The first ROM whose file is not found, or the model's first ROM if all are found.
    /// </summary>
    public override string MissingFile =>
        (model.Roms.FirstOrDefault(rom => ResourceFile.PathOf(rom.Name, "rom") is null)?.Name ?? model.Roms[0].Name) + ".rom";

    public override event Action? Changed { add => calc.Changed += value; remove => calc.Changed -= value; }

    public override bool IsActive
    {
        set
        {
            // Releases any held key before the calculator changes activity.
            calc.KeyUp();
            calc.IsActive = value;
        }
    }

    public override void Tick() => calc.Tick();

    public override IReadOnlyList<(int Code, RectangleF Rect)> Keys { get; } =
        Keyboard.Keys.Select(k => (k.code, k.frame)).ToList();

    public override void KeyDown(int code) => calc.KeyDown(code);
    public override void KeyUp() => calc.KeyUp();

    public override int? KeyForChar(char c) => Keyboard.KeyForChar(c);

    public override int? KeyForKey(Keys key) => key switch
    {
        System.Windows.Forms.Keys.Enter => Keyboard.Enter,
        System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => Keyboard.Back,
        _ => null,
    };

    public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style) =>
        HP41LcdPainter.Draw(g, r, calc, style);

    public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
    {
        menu.Add(new ToolStripSeparator());
        var sound = MenuItem(Strings.Sound, true, () => AppSettings.Shared.Update(s =>
        {
            // Remove returns false when the key is absent, so each click toggles: set means sound
            // off.
            if (!s.State.Remove(Calculator.SoundOffKey)) s.State[Calculator.SoundOffKey] = "1";
        }));
        sound.Checked = Calculator.SoundEnabled;
        menu.Add(sound);
        // Fullnut clears the halfnut key and halfnut sets it, so exactly one of the two is
        // checked.
        var fullnut = MenuItem(Strings.HousingFullnut, true, () => AppSettings.Shared.Update(s => s.State.Remove(HalfnutKey)));
        fullnut.Checked = !Halfnut;
        var halfnut = MenuItem(Strings.HousingHalfnut, true, () => AppSettings.Shared.Update(s => s.State[HalfnutKey] = "1"));
        halfnut.Checked = Halfnut;
        menu.Add(Submenu(Strings.Housing, [fullnut, halfnut]));
    }
}
