/*
 * Geometry constants for a 720×720 calculator photo and its LED display. Led gives the Original
 * style square-cornered, hooked segments and gives every other style a larger layout without them.
 */
using System.Drawing;

namespace ValbeVio.HP01;

public sealed record LEDLayout(PointF Origin, SizeF Cell, float Spacing, float Thickness, bool SquareCorners = false, bool HookedSegments = false);

public static class Photo
{
    public static readonly SizeF Size  = new SizeF(720, 720);
    public static readonly PointF Inset = new PointF(0, 0);
    public const float KeyTravel = 2.0f;
    /// <summary>
    /// Ratio 200/720, about 0.278.
    /// </summary>
    public const double MacScale = 200.0 / 720.0;

    public static LEDLayout Led(DisplayStyle style) => style switch
    {
        DisplayStyle.Original => new LEDLayout(new PointF(174, 175), new SizeF(24, 35), 25, 0.16f, true, true),
        _ => new LEDLayout(new PointF(170, 166), new SizeF(32, 52), 17, 0.19f, false, false),
    };
}
