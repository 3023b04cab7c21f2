/*
 * Adapts the shared HP91Calculator to Device with three animated knobs for power, printer mode and
 * angle mode, plus a printer paper strip. The paper-advance button is given key code 0x100 so it
 * travels through the same KeyDown/KeyUp path as real keys. Tick advances the calculator and
 * resets the paper scroll whenever calc.PaperChanges differs from the last count seen. DrawDisplay
 * paints the LEDs, then the paper at the current scroll.
 */
using System.Linq;
using System.IO;
using ValbeVio.HP91;
using ValbeVio.Woodstock;
using Keyboard = ValbeVio.HP91.Keyboard;
using Photo = ValbeVio.HP91.Photo;
namespace ValbeVio.WinForms;

internal sealed class HP91Device : Device
{
    public HP91Device(Family family) : base(family, PhotoGeometry.HP91)
    {
        knobs = KnobTargets;
        lastPaperChanges = calc.PaperChanges;
    }
    /// <summary>
    /// Animated x coordinates only; the y of each knob comes from Photo for the current state when
    /// drawing.
    /// </summary>
    private(float Power, float Printer, float Angle) knobs;
    private const double KnobTime = 0.03;
    private readonly HP91Calculator calc = HP91Calculator.Shared;
    /// <summary>
    /// Scroll offset in paper lines, truncated to an int when drawing.
    /// </summary>
    private float paperScroll;
    private int lastPaperChanges;
    /// <summary>
    /// 0x100 is above any byte value, and KeyDown tests for it before casting to byte.
    /// </summary>
    private const int PaperButtonCode = 0x100;

    public override string Id => "hp91";
    public override string Name => "HP-91";
    public override string ImagePath => ValbeVio.HP91.ResourceFile.PathOf("hp91", "png");
    public override bool IsAvailable => calc.IsAvailable;
    public override string MissingFile => "rom_91.dis";
    public override event Action Changed { add => calc.Changed += value; remove => calc.Changed -= value; }
    /// <summary>
    /// Releases any held key and the paper advance before switching, so nothing stays pressed while
    /// inactive.
    /// </summary>
    public override bool IsActive { set { calc.KeyUp(); calc.PaperAdvance = false; calc.IsActive = value; } }
    public override void Tick()
    {
        calc.Tick();
        // A fresh roll also turns the window back onto the bottom of it.
        if (calc.PaperChanges != lastPaperChanges) { lastPaperChanges = calc.PaperChanges; paperScroll = 0; }
    }

    private(float Power, float Printer, float Angle) KnobTargets => (
        Photo.PowerKnob(calc.Power).X, Photo.PrinterKnob(calc.PrinterMode).X, Photo.AngleKnob(calc.AngleMode).X);

    public override bool Animate(double seconds)
    {
        var (pw, pr, an) = KnobTargets;
        if (knobs == (pw, pr, an)) return false;
        float Step(float from, float to)
        {
            float k = (float)(1 - Math.Exp(-seconds / KnobTime));
            // Snaps within 0.1, a tighter threshold than the HP-67 knobs use.
            return Math.Abs(to - from) < 0.1f ? to : from + (to - from) * k;
        }
        knobs = (Step(knobs.Power, pw), Step(knobs.Printer, pr), Step(knobs.Angle, an));
        return true;
    }

    public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

    public override void KeyDown(int code)
    {
        // The paper button isn't a key, but it shares the keyboard's code space so the
        // same mouse-and-keyboard machinery can drive it.
        if (code == PaperButtonCode) { calc.PaperAdvance = true; return; }
        calc.KeyDown((byte)code);
    }
    public override void KeyUp() { calc.PaperAdvance = false; calc.KeyUp(); }

    public override bool Click(PointF p)
    {
        // Each switch is split by photo x: power off below 212; printer MAN below 397, ALL below
        // 425, else NORM; angle DEG below 394, GRD below 422, else RAD. A click at x 410 on the
        // printer switch picks ALL.
        if (Photo.PowerSwitchArea.Contains(p)) { calc.SetPower(p.X < 212 ? PowerSwitch.Off : PowerSwitch.On); return true; }
        if (Photo.PrinterSwitchArea.Contains(p)) { calc.SetPrinterMode(p.X < 397 ? PrinterMode.Man : p.X < 425 ? PrinterMode.All : PrinterMode.Norm); return true; }
        if (Photo.AngleSwitchArea.Contains(p)) { calc.SetAngleMode(p.X < 394 ? AngleMode.Deg : p.X < 422 ? AngleMode.Grd : AngleMode.Rad); return true; }
        return false;
    }

    public override bool Scroll(PointF p, float lines)
    {
        if (!Photo.PaperOpening.Contains(p)) return false;
        // PrinterPainter.Scrolled gets the paper length and visible line count for the new offset.
        paperScroll = PrinterPainter.Scrolled(paperScroll, lines, calc.Paper.Count, PrinterPainter.VisibleLines91);
        return true;
    }

    public override int? KeyForChar(char c) =>
        Keyboard.Characters.TryGetValue(c, out var label) && Keyboard.Find(label) is { } k ? k.Code : null;

    public override int? KeyForKey(Keys key) => key switch
    {
        System.Windows.Forms.Keys.Enter => Keyboard.Find("ENTER")!.Code,
        System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => Keyboard.Find("CLx")!.Code,
        _ => null
    };

    public override void DrawPhotoParts(System.Drawing.Graphics g, CalculatorRenderer r, float opacity)
    {
        var img = r.ImageOf(ValbeVio.HP91.ResourceFile.PathOf("knob91", "png"), Photo.KnobSize);
        foreach (var (x, y) in new[] { (knobs.Power, Photo.PowerKnob(calc.Power).Y), (knobs.Printer, Photo.PrinterKnob(calc.PrinterMode).Y), (knobs.Angle, Photo.AngleKnob(calc.AngleMode).Y) })
        {
            var p = r.ToPixels(new PointF(x, y));
            CalculatorRenderer.DrawImage(g, img, p.X, p.Y, opacity);
        }
    }

    public override void DrawDisplay(System.Drawing.Graphics g, CalculatorRenderer r, DisplayStyle style)
    {
        var led = Photo.Led(style);
        LedPainter.Draw(g, calc.DisplayCells, led, r.ToPixels(led.Origin),
            new SizeF(led.Cell.Width * r.Scale, led.Cell.Height * r.Scale), led.Spacing * r.Scale, r.Unit);
        PrinterPainter.Draw91(g, r, r.PhotoOf(this), calc.Paper, (int)paperScroll, calc.PaperTorn);
    }

    static readonly IReadOnlyList<(int Code, RectangleF Rect)> KeyRects =
        Keyboard.Keys.Select(k => ((int)k.Code, k.Rect))
            .Append((PaperButtonCode, Photo.PaperButton)).ToList();

    public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
    {
        menu.Add(new ToolStripSeparator());
        menu.Add(MenuItem(Strings.TearOffPaper, true, calc.TearOffPaper));
        menu.Add(MenuItem(Strings.ShowPrinterLog, true, () => ShowLog("HP91Printer.txt")));
    }

    public static void ShowLog(string file)
    {
        var path = System.IO.Path.Combine(AppSettings.Folder, file);
        // With no log yet, the settings folder is opened instead. On Unix the folder itself is
        // opened; elsewhere "/select," highlights the file.
        if (!File.Exists(path)) WoodstockDevice.ShowFolder();
        else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(NativeMethods.FolderOpener,
            Environment.OSVersion.Platform == PlatformID.Unix ? $"\"{AppSettings.Folder}\"" : $"/select,\"{path}\"") { UseShellExecute = true });
    }
}
