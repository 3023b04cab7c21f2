/*
 * Adapts the shared HP-10 calculator to the device interface. It is drawn on the HP-19C photo
 * geometry and reuses the HP-19C device's knob and LED drawing. Clicks on the switch areas set
 * power and print mode on the calculator, and Animate then eases the drawn knobs toward the
 * positions those settings call for. Tick advances the calculator and puts the paper scroll back
 * to 0 whenever the paper change counter moves.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using ValbeVio.HP19C;
using ValbeVio.Woodstock;
using Photo = ValbeVio.HP19C.Photo;
using ResourceFile = ValbeVio.HP19C.ResourceFile;

namespace ValbeVio.WinForms;

/// <summary>An HP-10 shown on the HP-19C photo, with an on/off switch, a three-way print mode switch and a
/// printer.</summary>
internal sealed class HP10Device : Device
{
    /// <summary>
    /// Built once and shared by all instances, with key codes widened to int for the device
    /// interface.
    /// </summary>
    private static readonly IReadOnlyList<(int Code, RectangleF Rect)> KeyRects =
        HP10Keyboard.Keys.Select(k => ((int)k.Code, k.Rect)).ToList();

    private readonly HP10Calculator calc = HP10Calculator.Shared;
    private (float Power, float Print) knobs;
    private float paperScroll;
    private int lastPaperChanges;

    private const double KnobTime = 0.03;

    public HP10Device(Family family) : base(family, PhotoGeometry.HP19C)
    {
        // Seeding the knobs at their targets and recording the current paper counter means the
        // first Animate has nothing to move and the first Tick does not reset the scroll.
        knobs = KnobTargets;
        lastPaperChanges = calc.PaperChanges;
    }

    public override string Id => "hp10";
    public override string Name => "HP-10";
    public override string ImagePath => ResourceFile.PathOf("hp10", "png");
    public override bool IsAvailable => true;
    public override string MissingFile => "";
    public override event Action? Changed { add => calc.Changed += value; remove => calc.Changed -= value; }

    public override bool IsActive { set => calc.IsActive = value; }

    public override void Tick()
    {
        calc.Tick();
        if (calc.PaperChanges != lastPaperChanges)
        {
            lastPaperChanges = calc.PaperChanges;
            paperScroll = 0;
        }
    }

    private (float Power, float Print) KnobTargets =>
        (HP10Keyboard.PowerKnobX(calc.Power), HP10Keyboard.ModeKnobX(calc.PrintMode));

    public override bool Animate(double seconds)
    {
        // Moves a fraction k of the remaining gap and snaps to the target once within 0.05, so the
        // easing ends instead of only approaching.
        static float Step(float from, float to, float k) =>
            Math.Abs(to - from) < 0.05f ? to : from + (to - from) * k;

        var target = KnobTargets;
        if (knobs == target) return false;
        // The easing does not depend on frame rate: after 0.016 seconds k = 1 - e^(-0.016/0.03) ≈
        // 0.41, so a knob 20 units away moves about 8.3 units.
        var k = (float)(1 - Math.Exp(-seconds / KnobTime));
        knobs = (Step(knobs.Power, target.Power, k), Step(knobs.Print, target.Print, k));
        return true;
    }

    public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

    public override void KeyDown(int code) => calc.KeyDown((byte)code);
    public override void KeyUp() => calc.KeyUp();

    public override bool Click(PointF p)
    {
        if (Photo.PowerSwitchArea.Contains(p))
        {
            // The split lies halfway between the Off and On knob positions, moved right by half a
            // knob width; with Off at 80, On at 120 and a knob 20 wide, clicks left of 110 switch
            // off.
            var midpoint = (HP10Keyboard.PowerKnobX(HP10Power.Off) + HP10Keyboard.PowerKnobX(HP10Power.On)) / 2 + Photo.KnobSize.Width / 2;
            calc.SetPower(p.X < midpoint ? HP10Power.Off : HP10Power.On);
            return true;
        }
        if (Photo.PrinterSwitchArea.Contains(p))
        {
            // X below 272 picks Display, below 300 All, and anything further right Print.
            calc.SetPrintMode(p.X < 272 ? HP10PrintMode.Display : p.X < 300 ? HP10PrintMode.All : HP10PrintMode.Print);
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
        HP10Keyboard.Characters.TryGetValue(c, out var label) && HP10Keyboard.Find(label) is { } key ? key.Code : null;

    /// <summary>
    /// Enter maps to the += key and Backspace or Delete to CE; if either label were missing, the
    /// null-forgiving dereference would throw.
    /// </summary>
    public override int? KeyForKey(Keys key) => key switch
    {
        System.Windows.Forms.Keys.Enter => HP10Keyboard.Find("+=")!.Code,
        System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => HP10Keyboard.Find("CE")!.Code,
        _ => null
    };

    public override void DrawPhotoParts(Graphics g, CalculatorRenderer r, float opacity)
    {
        HP19Device.DrawKnobs(g, r, opacity, knobs.Power, knobs.Print);
    }

    public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style)
    {
        HP19Device.DrawLed(g, r, style, calc.DisplayCells);
        PrinterPainter.Draw19(g, r, r.PhotoOf(this), calc.Paper, (int)paperScroll, calc.PaperTorn,
            calc.PaperChanges - calc.Paper.Count);
    }

    public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
    {
        menu.Add(new ToolStripSeparator());
        menu.Add(MenuItem(Strings.TearOffPaper, true, () => calc.TearOffPaper()));
        menu.Add(MenuItem(Strings.ShowPrinterLog, true, () => HP91Device.ShowLog("HP10Printer.txt")));
    }
}
