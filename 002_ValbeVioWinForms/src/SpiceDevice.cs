/*
 * Adapts one Spice calculator model to the shared Device contract by forwarding keys, clicks,
 * ticks, activity and change notifications to a SpiceCalculator looked up in SpiceBank.Shared by
 * model. Everything that varies per model is read from the CalculatorModel: images, knobs, letter
 * keys, front labels and program memory. Layout comes from the Spice photo geometry. Knob
 * positions ease toward targets derived from the calculator's power and mode state, and are drawn
 * over the photo alongside the LED display and key labels. The context menu loads and saves
 * programs through ProgramLibrary and UserPrograms, and toggles a decimal-comma flag kept in
 * AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValbeVio.Spice;

namespace ValbeVio.WinForms;

/// <summary>
/// One Spice calculator. What differs between models lives in <see cref="CalculatorModel"/>; everything here is shared.
/// </summary>
internal sealed class SpiceDevice : Device
{
    /// <summary>
    /// Only the presence of this key in the settings state matters; IsEuropean checks ContainsKey
    /// and never reads the stored value.
    /// </summary>
    const string EuropeanKey = "spice.european";

    readonly CalculatorModel model;
    /// <summary>
    /// Obtained from SpiceBank.Shared keyed by the model rather than constructed here.
    /// </summary>
    readonly SpiceCalculator calc;
    (float Power, float Mode) knobs;
    /// <summary>
    /// Time constant, in seconds, of the exponential easing in Animate.
    /// </summary>
    const double KnobTime = 0.03;

    public SpiceDevice(Family family, CalculatorModel model) : base(family, PhotoGeometry.Spice)
    { this.model = model; calc = SpiceBank.Shared[model]; knobs = KnobTargets; }

    public override string Id => model.Id;
    public override string Name => model.Name;
    public override string ImagePath => ResourceFile.PathOf(model.Image, "png");

    public override bool IsAvailable => calc.IsAvailable;
    // One complaint per calculator, naming its own file, so the choice of calculator decides it.
    public override string MissingFile => model.RomFile + ".obj";

    public override event Action? Changed { add => calc.Changed += value; remove => calc.Changed -= value; }
    /// <summary>
    /// KeyUp is sent before the activity changes, so a key held at that moment is released.
    /// </summary>
    public override bool IsActive { set { calc.KeyUp(); calc.IsActive = value; } }
    public override void Tick() => calc.Tick();

    /// <summary>Where both switches should be.</summary>
    (float Power, float Mode) KnobTargets => (model.PowerKnob.X(calc.IsOn), model.ModeKnob?.X(calc.ModeSwitchRight) ?? 0f);
    public override bool Animate(double seconds)
    {
        // Snapping once within 0.05 of the target lets knobs eventually equal the target exactly,
        // so Animate stops reporting motion.
        float Step(float from, float to, float k) => Math.Abs(to - from) < 0.05f ? to : from + (to - from) * k;
        var t = KnobTargets;
        if (knobs == t) return false;
        // Frame-rate-independent easing: with a 16 ms frame, k = 1 − e^(−0.016/0.03) ≈ 0.41, so
        // each frame covers about 41% of the remaining distance.
        float k = (float)(1 - Math.Exp(-seconds / KnobTime));
        knobs = (Step(knobs.Power, t.Power, k), Step(knobs.Mode, t.Mode, k));
        return true;
    }

    /// <summary>
    /// Built once for the type: every code in KeyPosition.Rows is paired with the rectangle at its
    /// row and column index.
    /// </summary>
    static readonly IReadOnlyList<(int Code, RectangleF Rect)> KeyRects =
        KeyPosition.Rows.SelectMany((row, r) => row.Select((code, c) => (code, Photo.KeyRect(r, c)))).ToList();
    public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

    public override void KeyDown(int code) => calc.KeyDown(code);
    public override void KeyUp() => calc.KeyUp();

    public override bool Click(PointF p)
    {
        // Returning true marks the click as handled; a click outside both switch areas falls
        // through to false.
        if (Photo.PowerSwitchArea.Contains(p)) { calc.SetPower(!calc.IsOn); return true; }
        // A model whose switch was drawn into the picture has nothing here to flip.
        if (Photo.ModeSwitchArea.Contains(p)) { if (model.HasModeSwitch) calc.SetModeSwitch(!calc.ModeSwitchRight); return true; }
        return false;
    }

    /// <summary>
    /// Digits go through KeyPosition.Digit, and both ',' and '.' map to key 62. Any other character
    /// is looked up in the model's letter keys; if it is not there, the result is null.
    /// </summary>
    public override int? KeyForChar(char c) => c switch
    {
        >= '0' and <= '9' => KeyPosition.Digit(c - '0'),
        'c' => 21,
        ',' or '.' => 62,
        '+' => 40,
        '-' => 30,
        '*' => 50,
        '/' => 60,
        _ when model.LetterKeys.TryGetValue(c, out var a) => a,
        _ => null
    };
    /// <summary>
    /// Enter maps to key 20, and Backspace or Delete both map to key 23; any other key yields null.
    /// </summary>
    public override int? KeyForKey(Keys key) => key switch
    {
        System.Windows.Forms.Keys.Enter => 20,
        System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => 23,
        _ => null
    };

    public override IReadOnlyCollection<int> LabelKeys => model.FrontLabels.Keys.ToList();

    public override void DrawPhotoParts(Graphics g, CalculatorRenderer r, float opacity)
    {
        // Drawn at the eased positions in knobs, not at the targets, so a switch slides after a
        // click.
        DrawKnob(g, r, model.PowerKnob, knobs.Power, opacity);
        // Not every model has a mode switch.
        if (model.ModeKnob is { } mode) DrawKnob(g, r, mode, knobs.Mode, opacity);
    }

    static void DrawKnob(Graphics g, CalculatorRenderer r, SwitchKnob knob, float x, float opacity)
    {
        // The image is requested at the knob's own size. The animated x and the knob's fixed Y are
        // converted together to pixels.
        var image = r.ImageOf(ResourceFile.PathOf(knob.Image, "png"), new SizeF(knob.Width, knob.Height));
        var topLeft = r.ToPixels(new PointF(x, knob.Y));
        CalculatorRenderer.DrawImage(g, image, topLeft.X, topLeft.Y, opacity);
    }

    public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style)
        => SpiceLedPainter.Draw(g, r, calc.Display, Photo.Led(style), IsEuropean);

    public override void DrawLabels(Graphics g, CalculatorRenderer r, IReadOnlyCollection<int> keys)
    {
        for (int row = 0; row < KeyPosition.Rows.Length; row++)
            for (int column = 0; column < KeyPosition.Rows[row].Length; column++)
            {
                int code = KeyPosition.Rows[row][column];
                // A key gets a label only if it is both requested and present in FrontLabels.
                if (!keys.Contains(code) || !model.FrontLabels.TryGetValue(code, out var front)) continue;
                var key = Photo.KeyRect(row, column);
                // The label bar is the bottom 36% of the key and 90% of its inner width; for a
                // 20-unit key that is 7.2 units high.
                float barHeight = key.Height * 0.36f;
                var area = new RectangleF(key.X + 1, key.Bottom - barHeight - 0.5f, (key.Width - 2) * 0.9f, barHeight);
                // Rows from index 3 down, or every key on light-key models, take the light
                // background; light-key models also use dark grey text instead of blue.
                bool blue = row >= 3 || model.LightKeys;
                var color = model.LightKeys ? Color.FromArgb(0x40, 0x40, 0x40) : blue ? Palette.BlueLabelOnLight : Palette.BlueLabel;
                KeyLabelPainter.Draw(g, r, front, area, color, blue ? Palette.LightLabelBackground : Palette.DarkLabelBackground, 0.8f, 2f);
            }
    }

    static bool IsEuropean => AppSettings.Shared.State.ContainsKey(EuropeanKey);

    public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
    {
        AddProgramItems(menu, owner);
        menu.Add(new ToolStripSeparator());
        var item = MenuItem(Strings.DecimalComma, true, () => AppSettings.Shared.Update(s =>
        { if (!s.State.Remove(EuropeanKey)) s.State[EuropeanKey] = "1"; }));
        item.Checked = IsEuropean;
        menu.Add(item);
    }

    /// <summary>This calculator's programs: a submenu of applications to load, one of saved programs to load, one to save over, and Show folder.</summary>
    void AddProgramItems(ToolStripItemCollection menu, IWin32Window owner)
    {
        var memory = model.ProgramMemory;
        // Models without program memory get no program items at all, not even the leading
        // separator.
        if (memory == null) return;
        // One flag gates both loading and saving, so every load and save entry is disabled while
        // the calculator cannot load.
        bool enabled = calc.CanLoadProgram;
        var loadable = UserPrograms.Shared.Programs(memory);
        var collections = ProgramLibrary.Collections(memory);
        // One library reads as the item it is; several keep their division.
        ToolStripItem[] loadMenu = collections.Count == 1 ? Items(collections[0].Programs)
            : collections.Select(Section).ToArray();
        var loadEntries = Items(loadable).ToList();
        // A disabled placeholder keeps the submenu from being empty.
        if (loadEntries.Count == 0) loadEntries.Add(MenuItem(Strings.NoSavedPrograms, false, () => { }));
        // Choosing an existing program saves over it; the New entry passes null instead.
        var saveEntries = loadable.Select(p => MenuItem(p.Title, enabled, () => Save(memory, p, owner))).Cast<ToolStripItem>().ToList();
        saveEntries.Add(new ToolStripSeparator());
        saveEntries.Add(MenuItem(Strings.New, enabled, () => Save(memory, null, owner)));

        menu.Add(new ToolStripSeparator());
        menu.Add(Submenu(Strings.LoadApplication, loadMenu));
        menu.Add(Submenu(Strings.LoadProgram, loadEntries));
        menu.Add(Submenu(Strings.SaveProgram, saveEntries));
        menu.Add(MenuItem(Strings.ShowFolder, true, ShowFolder));
        ToolStripItem Section(ProgramCollection c) => Submenu(c.Name, Items(c.Programs));
        // Programs carrying an Error are listed but disabled.
        ToolStripItem[] Items(IEnumerable<CalculatorProgram> programs)
            => programs.Select(p => MenuItem(p.Title, enabled && p.Error == null, () => calc.LoadProgram(p))).Cast<ToolStripItem>().ToArray();
    }

    /// <summary>Writes this calculator's program memory to the save folder; choosing <paramref name="program"/> overwrites it, null saves a new one.</summary>
    void Save(ProgramMemory memory, CalculatorProgram? program, IWin32Window owner)
    {
        var bytes = calc.ReadProgram();
        // A null read means there is nothing to do, and no message is shown.
        if (bytes == null) return;
        try
        {
            // With empty memory, saving as New only informs the user, while choosing an existing
            // program offers to delete it, with Cancel as the default button.
            if (bytes.Length == 0)
            {
                if (program == null)
                { MessageBox.Show(owner, Strings.NothingToSave, Strings.MemoryEmpty, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (MessageBox.Show(owner, Strings.DeleteInfo, Strings.DeleteQuestion(program.Number, program.Name),
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
                UserPrograms.Shared.Delete(program.Number, memory);
                return;
            }
            // When overwriting, the dialog is pre-filled with the existing name.
            using var naming = new NameDialog(program != null ? Strings.OverwriteTitle(program.Number, program.Name) : Strings.SaveNewTitle, program?.Name ?? "", true);
            if (naming.ShowDialog(owner) != DialogResult.OK) return;
            // A null number asks UserPrograms to store a new program.
            UserPrograms.Shared.Save(bytes, naming.ProgramName, program?.Number, memory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageBox.Show(owner, ex.Message, Strings.SaveFailed, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Opens the companion's folder in Explorer, creating every calculator's subfolder first.</summary>
    static void ShowFolder()
    {
        // FolderFor is called only for its effect of creating each folder, before the shared
        // folder is opened.
        foreach (var memory in new[] { ProgramMemory.Hp33, ProgramMemory.Hp34, ProgramMemory.Hp38c })
            UserPrograms.FolderFor(memory);
        // The folder path is quoted so spaces survive as one argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(NativeMethods.FolderOpener, "\"" + AppSettings.Folder + "\"") { UseShellExecute = true });
    }
}
