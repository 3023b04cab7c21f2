/*
 * Layout constants and lookups for drawing the calculator panel. Rectangles are given as x, y,
 * width and height. The LED layout is chosen by display style, and knob x positions are chosen by
 * switch setting, with every knob drawn at KnobY.
 */
using System.Drawing;
using ValbeVio.Woodstock;

namespace ValbeVio.HP19C;

/// <summary>
/// Positions of the panel's parts in the view's 407 × 790 points.
/// </summary>
public static class Photo
{
    public const double MacScale = 1;
    public const float KeyTravel = 2.5f;
    public const float KnobY = 329f;
    public const float PrintCharWidth = 7.9565215f;

    public static readonly SizeF Size = new(407, 790);
    public static readonly PointF Inset = new(0, 0);
    public static readonly SizeF KnobSize = new(28, 14);

    public static readonly RectangleF PowerSwitchArea = new(62, 322, 112, 34);
    public static readonly RectangleF PrinterSwitchArea = new(232, 322, 122, 34);

    public static readonly RectangleF PaperArea = new(65, 7, 183, 164);

    public static readonly RectangleF PlasticWindow = new(65, 145, 183, 27);

    public static readonly RectangleF PaperOpening = new(65, 5, 183, 140);

    public static readonly RectangleF MemoryArea = new(110, 724, 190, 26);

    /// <summary>
    /// The Original style gets smaller cells with square corners and the logo point; every other
    /// style gets the larger layout.
    /// </summary>
    public static LEDLayout Led(DisplayStyle style) => style switch
    {
        DisplayStyle.Original => new LEDLayout(
            Origin: new PointF(65, 277), Cell: new SizeF(12.35f, 16.25f), Spacing: 10.15f,
            Thickness: 0.12f, SquareCorners: true, TriangularPoint: false, CenteredPoint: true, LogoPoint: true),
        _ => new LEDLayout(
            Origin: new PointF(59, 267), Cell: new SizeF(18, 34), Spacing: 5,
            Thickness: 0.18f, SquareCorners: false, TriangularPoint: false, CenteredPoint: true, LogoPoint: false)
    };

    /// <summary>
    /// Off and Prgm have their own positions; any other setting gives 118.
    /// </summary>
    public static float PowerKnobX(PowerSwitch position) => position switch
    {
        PowerSwitch.Off => 94,
        PowerSwitch.Prgm => 106,
        _ => 118
    };

    /// <summary>
    /// Trace and Man have their own positions; any other mode gives 286, the rightmost.
    /// </summary>
    public static float PrinterKnobX(PrinterMode mode) => mode switch
    {
        PrinterMode.Trace => 276,
        PrinterMode.Man => 266,
        _ => 286
    };
}
