using System.Drawing;

namespace ValbeVio.HP67;

/// <summary>Where the HP-67's parts are on its photo, in photo pixels.</summary>
public static class Photo
{
    /// <summary>
    /// All areas are in pixels of this 830×1600 photo. A zero inset means no margin around it.
    /// </summary>
    public static readonly SizeF Size = new(830, 1600);
    public static readonly PointF Inset = new(0, 0);

    /// <summary>
    /// The knob is drawn inside the switch areas below.
    /// </summary>
    public static readonly SizeF KnobSize = new(40, 24);
    public static readonly RectangleF PowerSwitchArea = new(170, 255, 130, 50);
    public static readonly RectangleF ModeSwitchArea = new(550, 255, 130, 50);
    public static readonly RectangleF CardSlotArea = new(60, 330, 710, 70);

    /// <summary>The LED row for a display style.</summary>
    public static Woodstock.LEDLayout Led(DisplayStyle style) => style == DisplayStyle.Original
        ? new(new(120, 130), new(28, 40), 22, 0.12f, SquareCorners: true, TriangularPoint: true)
        : new(new(105, 120), new(40, 56), 10, 0.15f);
}
