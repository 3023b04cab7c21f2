/*
 * Static photo-pixel geometry for drawing the calculator image and hit-testing it. Fixed switch
 * areas and paper rectangles sit beside methods that map each switch or mode value to its knob
 * point, or a display style to an LED layout.
 */
using System.Drawing;

namespace ValbeVio.HP91;

/// <summary>
/// Coordinates and metrics of the calculator photo: switches, knobs, display and paper.
/// </summary>
public static class Photo
{
    public static readonly SizeF Size = new(1211, 764);
    public static readonly PointF Inset = new(0, 0);

    public static readonly SizeF KnobSize = new(29, 22);
    public static readonly RectangleF PowerSwitchArea = new(150, 324, 140, 32);
    public static readonly RectangleF PrinterSwitchArea = new(330, 320, 170, 34);
    public static readonly RectangleF AngleSwitchArea = new(330, 356, 170, 38);

    /// <summary>
    /// PaperOpening, PlasticWindow and PaperBackground all end at y 233 (0+233, 163+70, 129+104),
    /// so the paper pieces share one bottom edge.
    /// </summary>
    public static readonly RectangleF PaperOpening = new(737, 0, 283, 233);
    public static readonly RectangleF PlasticWindow = new(737, 163, 293, 70);
    public static readonly RectangleF PaperBackground = new(737, 129, 283, 104);
    public static readonly RectangleF PaperButton = new(1074, 178, 56, 54);

    public const double MacScale = 0.62;
    public const float KeyTravel = 4;

    public static ValbeVio.Woodstock.LEDLayout Led(DisplayStyle style)
    {
        // Only Original gets the first layout; every other style gets the second.
        return style == DisplayStyle.Original
            ? new(new(190, 226), new(22, 28), 7.5f, 0.13f, true, false, true, false)
            : new(new(178, 218), new(26, 44), 4.5f, 0.18f, false, false, true, false);
    }

    /// <summary>
    /// Only Off maps to x 182; any other position gives 212 on the same row.
    /// </summary>
    public static PointF PowerKnob(PowerSwitch position) => new(position == PowerSwitch.Off ? 182 : 212, 329);

    /// <summary>
    /// Knobs share y 328 and differ only in x; any mode other than Man or All falls through to 423.
    /// </summary>
    public static PointF PrinterKnob(PrinterMode mode) => mode switch
    {
        PrinterMode.Man => new(370, 328),
        PrinterMode.All => new(397, 328),
        _ => new(423, 328),
    };

    /// <summary>
    /// Any mode other than Deg or Grd falls through to x 421 on row 362.
    /// </summary>
    public static PointF AngleKnob(AngleMode mode) => mode switch
    {
        AngleMode.Deg => new(366, 362),
        AngleMode.Grd => new(393, 362),
        _ => new(421, 362),
    };

    public const float PaperTopInPhoto = 129;
    public const float TearEdge = 165;
    public const float PaperEdgeHeight = 20;
    public const float PaperEdgeRow = 8;

    /// <summary>Printed character width in photo pixels.</summary>
    public const float PrintCharWidth = 12.863636f;
}
