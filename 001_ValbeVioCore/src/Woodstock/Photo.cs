using System.Drawing;

namespace ValbeVio.Woodstock;

/// <summary>
/// Geometry of the bezel-less overlay image (288 × 556 px) used by the
/// Woodstock displays.
/// </summary>
public static class Photo
{
    public static readonly SizeF Size = new(288, 556);

    /// <summary>Top-left of glass in image coordinates.</summary>
    public static readonly PointF Inset = new(3, 8);

    public const double MacScale = 1.3;

    // Power and mode switch areas in the top bezel.
    public static readonly RectangleF PowerSwitchArea = new(52, 84, 70, 25);
    public static readonly RectangleF ModeSwitchArea = new(164, 84, 70, 25);

    // Knob body size measured on the photo.
    public static readonly SizeF KnobSize = new(23, 13);
    public const float KnobY = 90;

    // Key grid constants: row tops, column edges, height and travel.
    public static readonly float[] RowTops = { 135, 188, 243, 297, 350, 404, 458 };
    private static readonly (float Left, float Right)[] NarrowColumns =
        { (28, 61), (76, 109), (124, 157), (172, 204), (220, 253) };
    private static readonly (float Left, float Right)[] WideColumns =
        { (28, 62), (88, 126), (151, 189), (214, 253) };
    private static readonly (float Left, float Right) EnterColumn = (28, 110);

    public const float KeyHeight = 30;
    public const float KeyTravel = 2.5f;

    /// <summary>
    /// Rows 0–1 use five narrow columns. In row 2, column 0 is the wide Enter column spanning two
    /// narrow ones, so column 1 lands on narrow column 2 (124–157). Rows 3–6 use four wide columns.
    /// A column outside a row's range throws.
    /// </summary>
    public static RectangleF KeyRect(int row, int column)
    {
        var (left, right) = row switch
        {
            0 or 1 => NarrowColumns[column],
            2 => column == 0 ? EnterColumn : NarrowColumns[column + 1],
            _ => WideColumns[column],
        };
        return new RectangleF(left, RowTops[row], right - left, KeyHeight);
    }

    /// <summary>LED layout for the given display style.</summary>
    public static LEDLayout Led(DisplayStyle style) => style switch
    {
        DisplayStyle.Original => new(new(41, 42), new(9.5f, 12.5f), 7.8f, 0.12f,
            SquareCorners: true, TriangularPoint: true),
        _ => new(new(34, 37), new(16, 22), 2f, 0.15f),
    };
}

/// <summary>Geometry of the 7-segment LED display.</summary>
public sealed record LEDLayout(
    PointF Origin,
    SizeF Cell,
    float Spacing,
    float Thickness,
    bool SquareCorners = false,
    bool TriangularPoint = false,
    bool CenteredPoint = false,
    bool LogoPoint = false);
