/*
 * Presents the shared HP-19C calculator as a device on its photo. It turns key presses, clicks on
 * the two three-way switches and wheel scrolls over the paper into calculator calls, and it draws
 * knobs, LED cells, key labels and printout from calculator state. The static DrawKnobs and
 * DrawLed helpers are also used by the HP-10 device. Program handling runs through menus:
 * applications and saved programs load into the calculator, and program memory read back from it
 * is saved, overwritten or, when empty, deleted through UserPrograms.
 */
using System.Drawing.Drawing2D;
using ValbeVio.HP19C;
using ValbeVio.Woodstock;
using Keyboard = ValbeVio.HP19C.Keyboard;
using Photo = ValbeVio.HP19C.Photo;
using ResourceFile = ValbeVio.HP19C.ResourceFile;

namespace ValbeVio.WinForms;

/// <summary>An HP-19C shown on its photo, with an LED display, a printer and two three-way knobs that move with
/// the calculator.</summary>
internal sealed class HP19Device : Device
{
    private static readonly IReadOnlyList<(int Code, RectangleF Rect)> KeyRects =
        Keyboard.Keys.Select(k => ((int)k.Code, k.Rect)).ToList();

    private readonly HP19Calculator calc = HP19Calculator.Shared;
    private (float Power, float Printer) knobs;
    private float paperScroll;
    private int lastPaperChanges;

    private const double KnobTime = 0.03;

    public HP19Device(Family family) : base(family, PhotoGeometry.HP19C)
    {
        // Seeding knobs and counter from the current calculator state avoids an opening knob
        // animation and a spurious scroll reset on the first Tick.
        knobs = KnobTargets;
        lastPaperChanges = calc.PaperChanges;
    }

    public override string Id => "hp19c";
    public override string Name => "HP-19C";
    public override string ImagePath => ResourceFile.PathOf("hp19c", "png");
    /// <summary>
    /// Unlike the HP-10 device, availability is taken from the calculator.
    /// </summary>
    public override bool IsAvailable => calc.IsAvailable;
    public override string MissingFile => "HP19C.obj";
    public override event System.Action? Changed { add => calc.Changed += value; remove => calc.Changed -= value; }

    public override bool IsActive
    {
        // A held key is released before the active flag changes, so no key stays down across the
        // change.
        set { calc.KeyUp(); calc.IsActive = value; }
    }

    public override void Tick()
    {
        calc.Tick();
        if (calc.PaperChanges != lastPaperChanges)
        {
            lastPaperChanges = calc.PaperChanges;
            paperScroll = 0;
        }
    }

    private (float Power, float Printer) KnobTargets =>
        (Photo.PowerKnobX(calc.Power), Photo.PrinterKnobX(calc.PrinterMode));

    public override bool Animate(double seconds)
    {
        static float Step(float from, float to, float k) =>
            Math.Abs(to - from) < 0.05f ? to : from + (to - from) * k;

        var target = KnobTargets;
        if (knobs == target) return false;
        // The time constant is 0.03 s: after 0.03 s a knob has covered about 63% of its gap (k = 1
        // - 1/e), and Step snaps it home once within 0.05.
        var k = (float)(1 - Math.Exp(-seconds / KnobTime));
        knobs = (Step(knobs.Power, target.Power, k), Step(knobs.Printer, target.Printer, k));
        return true;
    }

    public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

    public override void KeyDown(int code) => calc.KeyDown((byte)code);
    public override void KeyUp() => calc.KeyUp();

    public override bool Click(PointF p)
    {
        if (Photo.PowerSwitchArea.Contains(p))
        {
            // X below 100 picks Off, below 130 Prgm, and otherwise Run; the printer switch below
            // splits at 272 and 300 the same way.
            calc.SetPower(p.X < 100 ? PowerSwitch.Off : p.X < 130 ? PowerSwitch.Prgm : PowerSwitch.Run);
            return true;
        }
        if (Photo.PrinterSwitchArea.Contains(p))
        {
            calc.SetPrinterMode(p.X < 272 ? PrinterMode.Man : p.X < 300 ? PrinterMode.Trace : PrinterMode.Norm);
            return true;
        }
        return false;
    }

    public override bool Scroll(PointF p, float lines)
    {
        if (!Photo.PaperArea.Contains(p)) return false;
        paperScroll = PrinterPainter.Scrolled(paperScroll, lines, calc.Paper.Count, PrinterPainter.VisibleLines19);
        return true;
    }

    public override int? KeyForChar(char c) =>
        Keyboard.Characters.TryGetValue(c, out var label) && Keyboard.Find(label) is { } key ? key.Code : null;

    /// <summary>
    /// Backspace and Delete map straight to key code 32 without a label lookup; a missing ENTER
    /// label would throw.
    /// </summary>
    public override int? KeyForKey(Keys key) => key switch
    {
        System.Windows.Forms.Keys.Enter => Keyboard.Find("ENTER")!.Code,
        System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => 32,
        _ => null
    };

    /// <summary>
    /// Recomputed on every read: the codes of the keys whose label has an entry in BlueLabels.
    /// </summary>
    public override IReadOnlyCollection<int> LabelKeys =>
        Keyboard.Keys.Where(k => Keyboard.BlueLabels.ContainsKey(k.Label)).Select(k => (int)k.Code).ToList();

    public override void DrawPhotoParts(Graphics g, CalculatorRenderer r, float opacity)
    {
        DrawKnobs(g, r, opacity, knobs.Power, knobs.Printer);
    }

    public static void DrawKnobs(Graphics g, CalculatorRenderer r, float opacity, float power, float printer)
    {
        var image = r.ImageOf(ResourceFile.PathOf("knob19", "png"), Photo.KnobSize);
        // Both knobs share one image at the photo's knob size and the same photo y of 329, so only
        // their x differs.
        var at = r.ToPixels(new PointF(power, 329));
        CalculatorRenderer.DrawImage(g, image, at.X, at.Y, opacity);
        at = r.ToPixels(new PointF(printer, 329));
        CalculatorRenderer.DrawImage(g, image, at.X, at.Y, opacity);
    }

    public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style)
    {
        DrawLed(g, r, style, calc.DisplayCells);
        PrinterPainter.Draw19(g, r, r.PhotoOf(this), calc.Paper, (int)paperScroll, calc.PaperTorn,
            calc.PaperChanges - calc.Paper.Count);
    }

    public static void DrawLed(Graphics g, CalculatorRenderer r, DisplayStyle style, Woodstock.DisplayCell[] cells)
    {
        // The layout for the style is in photo units: its origin goes through ToPixels, and the
        // cell size and spacing are multiplied by the renderer's scale.
        var layout = Photo.Led(style);
        LedPainter.Draw(g, cells, layout, r.ToPixels(layout.Origin),
            new SizeF(layout.Cell.Width * r.Scale, layout.Cell.Height * r.Scale), layout.Spacing * r.Scale, r.Unit);
    }

    /// <summary>The blue labels on the keys that have one, in other colors on the light keys.</summary>
    public override void DrawLabels(Graphics g, CalculatorRenderer r, IReadOnlyCollection<int> keys)
    {
        foreach (var key in Keyboard.Keys)
        {
            // Keys that were not requested, or that have no blue label, are skipped.
            if (!keys.Contains(key.Code) || !Keyboard.BlueLabels.TryGetValue(key.Label, out var text)) continue;
            var h = key.Rect.Height * 0.36f;
            // The label fills the bottom 36% of the key, 1 unit in from the left, 0.5 up from the
            // bottom, and 90% of the key width less 2; a 40 by 30 key at (0, 100) gives a 34.2 by
            // 10.8 rect at (1, 118.7).
            var rect = new RectangleF(key.Rect.X + 1, key.Rect.Bottom - h - 0.5f, (key.Rect.Width - 2) * 0.9f, h);
            var onLight = Keyboard.LightKeys.Contains(key.Label);
            KeyLabelPainter.Draw(g, r, text, rect, onLight ? Palette.BlueLabelOnLight : Palette.BlueLabel,
                onLight ? Palette.LightLabelBackground : Palette.DarkLabelBackground);
        }
    }

    /// <summary>
    /// Load and save items are enabled only while the calculator is available and on.
    /// </summary>
    private bool Enabled => calc.IsAvailable && calc.IsOn;
    private static ProgramMemory Memory => HP19Calculator.ProgramMemory;

    public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
    {
        menu.Add(new ToolStripSeparator());
        menu.Add(ApplicationMenu());
        menu.Add(LoadProgramMenu());
        menu.Add(SaveProgramMenu(owner));
        menu.Add(MenuItem(Strings.ShowFolder, true, () => WoodstockDevice.ShowFolder(Memory)));
        menu.Add(new ToolStripSeparator());
        menu.Add(MenuItem(Strings.TearOffPaper, true, () => calc.TearOffPaper()));
        menu.Add(MenuItem(Strings.ShowPrinterLog, true, () => HP91Device.ShowLog("HP19Printer.txt")));
    }

    /// <summary>Over the program memory area: the load menus in run mode, otherwise the save menu.</summary>
    public override IReadOnlyList<ToolStripItem>? SpecialMenu(PointF point, IWin32Window owner)
    {
        if (!Photo.MemoryArea.Contains(point)) return null;
        // Run mode offers loading; any other mode offers only saving.
        return calc.RunMode
            ? [ApplicationMenu(), LoadProgramMenu()]
            : [SaveProgramMenu(owner)];
    }

    /// <summary>
    /// A program that carries an error stays listed but is disabled.
    /// </summary>
    private ToolStripItem[] ProgramItems(IEnumerable<CalculatorProgram> programs) => programs.Select(p =>
        MenuItem(p.Title, Enabled && p.Error is null, () => calc.LoadProgram(p))).ToArray();

    private ToolStripMenuItem ApplicationMenu()
    {
        var collections = ProgramLibrary.Collections(Memory);
        // A single collection is listed flat; several collections each get their own submenu.
        var items = collections.Count == 1
            ? ProgramItems(collections[0].Programs)
            : collections.Select(c => Submenu(c.Name, ProgramItems(c.Programs))).ToArray();
        return Submenu(Strings.LoadApplication, items);
    }

    private ToolStripMenuItem LoadProgramMenu()
    {
        var items = ProgramItems(UserPrograms.Shared.Programs(Memory)).ToList<ToolStripItem>();
        // A disabled placeholder keeps the submenu from being empty.
        if (items.Count == 0) items.Add(MenuItem(Strings.NoSavedPrograms, false, () => { }));
        return Submenu(Strings.LoadProgram, items);
    }

    /// <summary>Saving the program memory: picking a saved program overwrites it, "New" adds another one.</summary>
    private ToolStripMenuItem SaveProgramMenu(IWin32Window owner)
    {
        // Each saved program becomes an overwrite target, and the New item is appended after them.
        var items = UserPrograms.Shared.Programs(Memory)
            .Select(p => MenuItem(p.Title, Enabled, () => Save(p, owner))).ToList<ToolStripItem>();
        items.Add(new ToolStripSeparator());
        items.Add(MenuItem(Strings.New, Enabled, () => Save(null, owner)));
        return Submenu(Strings.SaveProgram, items);
    }

    private void Save(CalculatorProgram? program, IWin32Window owner)
    {
        // Nothing happens when the calculator returns no program data.
        if (calc.ReadProgram() is not { } data) return;
        try
        {
            // An empty memory saved over a program deletes it after asking; as a new program there is nothing
            // to save.
            if (data.Length == 0)
            {
                if (program is null)
                {
                    MessageBox.Show(owner, Strings.NothingToSave, Strings.MemoryEmpty,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Deletion needs OK, and the default button is Cancel, so pressing Enter keeps the
                // program.
                if (MessageBox.Show(owner, Strings.DeleteInfo, Strings.DeleteQuestion(program.Number, program.Name),
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                    != DialogResult.OK) return;
                UserPrograms.Shared.Delete(program.Number, Memory);
                return;
            }
            // The name field starts with the overwritten program's name, or empty for a new one;
            // for New, a null number is passed to Save.
            using var dialog = new NameDialog(program is null ? Strings.SaveNewTitle
                    : Strings.OverwriteTitle(program.Number, program.Name), program?.Name ?? "", true);
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            UserPrograms.Shared.Save(data, dialog.ProgramName, program?.Number, Memory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are reported here; other exceptions are not caught.
            MessageBox.Show(owner, e.Message, Strings.SaveFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
