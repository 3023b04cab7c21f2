/*
 * Adapts the shared HP67Calculator to the Device base used by the WinForms shell. Key presses,
 * ticks and clicks on the power and mode switches go to the calculator, and the knobs, LED display
 * and key labels are painted over the photo. Knob positions are animated: Animate moves the stored
 * knob x coordinates toward targets taken from calc.IsOn and calc.RunMode, and DrawPhotoParts
 * paints at the stored positions, so knobs move only while Animate keeps being called. Load and
 * save menus are rebuilt on every request. Each save first reads the calculator, then asks through
 * dialogs and writes via UserPrograms or UserData, showing IO failures in a message box.
 */
using System.Linq;
using ValbeVio.HP67;
namespace ValbeVio.WinForms;

internal sealed class HP67Device : Device
{
    /// <summary>
    /// Knobs start exactly on their targets, so the first Animate returns false and nothing slides
    /// into place at startup.
    /// </summary>
    public HP67Device(Family family) : base(family, PhotoGeometry.HP67) => knobs = KnobTargets;
    /// <summary>
    /// Current drawn x coordinates of the power and mode knobs in photo coordinates; both are drawn
    /// at y 270.
    /// </summary>
    private(float Power, float Mode) knobs;
    /// <summary>
    /// Time constant in seconds of the exponential approach: after 0.03 s a knob has covered about
    /// 63% of the remaining gap, whatever the frame rate.
    /// </summary>
    private const double KnobTime = 0.03;
    private readonly HP67Calculator calc = HP67Calculator.Shared;

    public override string Id => "hp67";
    public override string Name => "HP-67";
    public override string ImagePath => ValbeVio.HP67.ResourceFile.PathOf("hp67", "png");
    public override bool IsAvailable => calc.IsAvailable;
    public override string MissingFile => "HP67.obj";
    public override event Action Changed { add => calc.Changed += value; remove => calc.Changed -= value; }
    public override bool IsActive { set { calc.KeyUp(); calc.IsActive = value; } }
    public override void Tick() => calc.Tick();

    /// <summary>
    /// Power knob sits at x 190 when off and 256 when on; the mode knob sits at 572 in program mode
    /// and 636 in run mode.
    /// </summary>
    private(float Power, float Mode) KnobTargets => (calc.IsOn ? 256f : 190f, calc.RunMode ? 636f : 572f);

    public override bool Animate(double seconds)
    {
        var (power, mode) = KnobTargets;
        // Returns false once both knobs rest on their targets, telling the caller nothing moved.
        if (knobs == (power, mode)) return false;
        // Each frame covers the fraction k = 1 - e^(-seconds/0.03) of the gap, e.g. 0.016 s gives
        // k ≈ 0.41, so power going 190 → 256 reaches about 217. Within 0.5 it snaps onto the
        // target so the tuple comparison above can succeed.
        float Step(float from, float to) { float k = (float)(1 - Math.Exp(-seconds / KnobTime)); return Math.Abs(to - from) < 0.5f ? to : from + (to - from) * k; }
        knobs = (Step(knobs.Power, power), Step(knobs.Mode, mode));
        return true;
    }

    public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

    public override void KeyDown(int code) => calc.KeyDown((byte)code);
    public override void KeyUp() => calc.KeyUp();

    public override bool Click(PointF p)
    {
        // Each click toggles the state; the power area is tested before the mode area.
        if (Photo.PowerSwitchArea.Contains(p)) { calc.SetPower(!calc.IsOn); return true; }
        if (Photo.ModeSwitchArea.Contains(p)) { calc.SetRunMode(!calc.RunMode); return true; }
        return false;
    }

    /// <summary>
    /// Two lookups, char to label via Keyboard.Characters and label to key via Keyboard.Find; if
    /// either fails the result is null.
    /// </summary>
    public override int? KeyForChar(char c) =>
        Keyboard.Characters.TryGetValue(c, out var label) && Keyboard.Find(label) is { } k ? k.Code : null;

    /// <summary>
    /// Enter maps to ENTER and Backspace or Delete to CLx; the null-forgiving operator relies on
    /// both labels being in Keyboard.
    /// </summary>
    public override int? KeyForKey(Keys key) => key switch
    {
        System.Windows.Forms.Keys.Enter => Keyboard.Find("ENTER")!.Code,
        System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => Keyboard.Find("CLx")!.Code,
        _ => null
    };

    /// <summary>
    /// Only keys whose label has an HLabels entry can show a text label; the list is rebuilt on
    /// each access.
    /// </summary>
    public override IReadOnlyCollection<int> LabelKeys =>
        Keyboard.Keys.Where(k => Keyboard.HLabels.ContainsKey(k.Label)).Select(k => k.Code).ToList();

    public override void DrawPhotoParts(System.Drawing.Graphics g, CalculatorRenderer r, float opacity)
    {
        // One knob image is fetched at the photo's knob size and drawn twice.
        var img = r.ImageOf(ValbeVio.HP67.ResourceFile.PathOf("knob67", "png"), Photo.KnobSize);
        var power = r.ToPixels(new PointF(knobs.Power, 270));
        CalculatorRenderer.DrawImage(g, img, power.X, power.Y, opacity);
        var mode = r.ToPixels(new PointF(knobs.Mode, 270));
        CalculatorRenderer.DrawImage(g, img, mode.X, mode.Y, opacity);
    }

    public override void DrawDisplay(System.Drawing.Graphics g, CalculatorRenderer r, DisplayStyle style)
    {
        var led = Photo.Led(style);
        LedPainter.Draw(g, calc.DisplayCells, led, r.ToPixels(led.Origin),
            new SizeF(led.Cell.Width * r.Scale, led.Cell.Height * r.Scale), led.Spacing * r.Scale, r.Unit);
    }

    static readonly Color OliveLabelBackground = Color.FromArgb(105, 99, 69);
    static readonly Color LightLabelBackground = Color.FromArgb(242, 237, 222);
    /// <summary>
    /// Built once when the type initialises, from Keyboard.Keys in order.
    /// </summary>
    static readonly IReadOnlyList<(int Code, RectangleF Rect)> KeyRects =
        Keyboard.Keys.Select(k => (k.Code, k.Rect)).ToList();

    public override void DrawLabels(System.Drawing.Graphics g, CalculatorRenderer r, IReadOnlyCollection<int> keys)
    {
        foreach (var key in Keyboard.Keys)
        {
            // Skips keys the caller didn't ask for and keys without label text.
            if (!keys.Contains(key.Code) || !Keyboard.HLabels.TryGetValue(key.Label, out var word)) continue;
            float height = key.Rect.Height * 0.36f;
            // The strip fills the bottom 36% of the key, inset 2 on the left and 1 from the
            // bottom, 90% of (width - 4) wide; a 40 × 30 key gives a strip 32.4 wide and 10.8
            // high.
            var rect = new RectangleF(key.Rect.X + 2, key.Rect.Bottom - height - 1, (key.Rect.Width - 4) * 0.9f, height);
            var background = Keyboard.LightKeys.Contains(key.Label)
                ? LightLabelBackground
                : OliveLabelBackground;
            KeyLabelPainter.Draw(g, r, word, rect, Color.Black, background, 0.72f, 4f);
        }
    }

    /// <summary>
    /// Gates load and save menu items: they are enabled only when the calculator is available and
    /// switched on.
    /// </summary>
    bool Enabled => calc.IsAvailable && calc.IsOn;
    static ProgramMemory Memory => HP67Calculator.ProgramMemory;

    public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
    {
        menu.Add(new ToolStripSeparator());
        menu.Add(ApplicationMenu());
        menu.Add(LoadProgramMenu());
        menu.Add(SaveProgramMenu(owner));
        menu.Add(LoadDataMenu());
        menu.Add(SaveDataMenu(owner));
        menu.Add(MenuItem(Strings.ShowFolder, true, ShowFolder));
    }

    /// <summary>
    /// Returns null outside the card slot. In run mode the slot offers loading, in program mode
    /// saving.
    /// </summary>
    public override IReadOnlyList<ToolStripItem>? SpecialMenu(PointF point, IWin32Window owner)
    {
        if (!Photo.CardSlotArea.Contains(point)) return null;
        return calc.RunMode
            ? new ToolStripItem[] { ApplicationMenu(), LoadProgramMenu(), LoadDataMenu() }
            : new ToolStripItem[] { SaveProgramMenu(owner), SaveDataMenu(owner) };
    }

    ToolStripMenuItem ApplicationMenu()
    {
        // A single collection is listed flat; several get one submenu each.
        var collections = ProgramLibrary.Collections(Memory);
        return Submenu(Strings.LoadApplication, collections.Count == 1
            ? Items(collections[0].Programs)
            : collections.Select(c => Submenu(c.Name, Items(c.Programs))).ToArray());
    }

    static void ShowFolder()
    {
        // The folder path is quoted so spaces survive as one argument to
        // NativeMethods.FolderOpener.
        var path = UserPrograms.FolderFor(Memory);
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(NativeMethods.FolderOpener, $"\"{path}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Programs carrying an Error stay listed but disabled.
    /// </summary>
    ToolStripItem[] Items(IEnumerable<CalculatorProgram> programs) =>
        programs.Select(p => MenuItem(p.Title, Enabled && p.Error == null, () => calc.LoadProgram(p))).ToArray();

    ToolStripMenuItem LoadProgramMenu()
    {
        var items = UserPrograms.Shared.Programs(Memory)
            .Select(p => MenuItem(p.Title, Enabled && p.Error == null, () => calc.LoadProgram(p))).ToList<ToolStripItem>();
        // A disabled placeholder keeps the submenu from being empty.
        if (items.Count == 0) items.Add(MenuItem(Strings.NoSavedPrograms, false, () => { }));
        return Submenu(Strings.LoadProgram, items);
    }

    ToolStripMenuItem SaveProgramMenu(IWin32Window owner)
    {
        var items = UserPrograms.Shared.Programs(Memory)
            .Select(p => MenuItem(p.Title, Enabled, () => SaveProgram(p, owner))).ToList<ToolStripItem>();
        // Existing entries overwrite that numbered program; the New entry passes null, so no
        // number is given and a new one is saved.
        items.Add(new ToolStripSeparator());
        items.Add(MenuItem(Strings.New, Enabled, () => SaveProgram(null, owner)));
        return Submenu(Strings.SaveProgram, items);
    }

    ToolStripMenuItem LoadDataMenu()
    {
        var items = UserData.Shared.DataSets
            .Select(s => MenuItem(s.Title, Enabled && s.Error == null, () => calc.LoadData(s))).ToList<ToolStripItem>();
        if (items.Count == 0) items.Add(MenuItem(Strings.NoSavedData, false, () => { }));
        return Submenu(Strings.LoadData, items);
    }

    ToolStripMenuItem SaveDataMenu(IWin32Window owner)
    {
        var items = UserData.Shared.DataSets
            .Select(s => MenuItem(s.Title, Enabled, () => SaveData(s, owner))).ToList<ToolStripItem>();
        items.Add(new ToolStripSeparator());
        items.Add(MenuItem(Strings.New, Enabled, () => SaveData(null, owner)));
        return Submenu(Strings.SaveData, items);
    }

    void SaveProgram(CalculatorProgram? program, IWin32Window owner)
    {
        // The program is read once, before any dialog; a null read aborts silently.
        var steps = calc.ReadProgram();
        if (steps == null) return;
        Save(owner, () =>
        {
            // Saving an empty program over an existing entry becomes a confirmed delete; with no
            // entry there is only a notice. A null ReadState is replaced by a default
            // ProgramState.
            if (steps.Length == 0)
            {
                if (program == null)
                    MessageBox.Show(owner, Strings.NothingToSave, Strings.MemoryEmpty, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (Confirm(owner, Strings.DeleteInfo, Strings.DeleteQuestion(program.Number, program.Name)))
                    UserPrograms.Shared.Delete(program.Number, Memory);
            }
            else if (AskName(owner, program != null ? Strings.OverwriteTitle(program.Number, program.Name) : Strings.SaveNewTitle, program?.Name) is { } name)
                UserPrograms.Shared.Save(steps, name, program?.Number, calc.ReadState() ?? new ProgramState(), Memory);
        });
    }

    void SaveData(DataSet? set, IWin32Window owner)
    {
        var registers = calc.ReadData();
        if (registers == null) return;
        Save(owner, () =>
        {
            // Registers count as empty only when every byte of every register is zero.
            if (registers.All(r => r.All(b => b == 0)))
            {
                if (set == null)
                    MessageBox.Show(owner, Strings.NothingToSave, Strings.RegistersEmpty, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (Confirm(owner, Strings.DeleteDataInfo, Strings.DeleteDataQuestion(set.Number, set.Name)))
                    UserData.Shared.Delete(set.Number);
            }
            else if (AskName(owner, set != null ? Strings.OverwriteDataTitle(set.Number, set.Name) : Strings.SaveNewDataTitle, set?.Name) is { } name)
                UserData.Shared.Save(registers, name, set?.Number);
        });
    }

    static void Save(IWin32Window owner, Action action)
    {
        // Only IOException and UnauthorizedAccessException are reported; other exceptions
        // propagate to the caller.
        try { action(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { MessageBox.Show(owner, e.Message, Strings.SaveFailed, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    static bool Confirm(IWin32Window owner, string info, string question) =>
        MessageBox.Show(owner, info, question, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
        == DialogResult.Yes;

    static string? AskName(IWin32Window owner, string title, string? initial)
    {
        // Cancel yields null, which the callers' `is { } name` pattern treats as no save.
        using var dialog = new NameDialog(title, initial ?? "", selectAll: true);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.ProgramName : null;
    }
}
