using System.Drawing;

namespace ValbeVio.Spice;

/// <summary>
/// Geometry measured from the chassis photos, in points.
/// </summary>
public static class Photo
{
    /// <summary>The drawn size of every chassis photo, in points, top-left anchored at (0, 0).</summary>
    public static readonly SizeF Size = new(288f, 556f);

    /// <summary>The image's position inside its body.</summary>
    public static readonly PointF Inset = new(0f, 0f);

    /// <summary>The areas of the power and mode switches.</summary>
    public static readonly RectangleF PowerSwitchArea = new(60f, 140f, 65f, 32f);
    public static readonly RectangleF ModeSwitchArea = new(165f, 140f, 65f, 32f);

    public const double MacScale = 1.3;
    public const float KeyTravel = 2.5f;
    private const float KeyHeight = 30f;

    /// <summary>The LED row layout for a display style, in points.</summary>
    public static LEDLayout Led(DisplayStyle style) => style == DisplayStyle.Original
        ? new(new PointF(30.7f, 98.7f), new SizeF(12f, 19f), 0.08f, 0.64f, 15.3f, 19.5f, 0.62f, 0.16f)
        : new(new PointF(28.5f, 95f), new SizeF(18f, 24f), 0.06f, 0.72f, 15.3f, 19.5f, 0.62f, 0.15f);

    /// <summary>The top edge of each key row.</summary>
    private static readonly float[] RowTops = [181.5f, 231f, 280.5f, 331f, 380.5f, 430f, 479f];

    /// <summary>
    /// The five narrow key columns of rows 0 to 2.
    /// </summary>
    private static readonly (float Left, float Right)[] NarrowColumns =
    [
        (38f, 73f), (82f, 117f), (126.5f, 161f), (170.5f, 205.5f), (214.5f, 249.5f),
    ];

    /// <summary>
    /// The four wide key columns of rows 3 and below.
    /// </summary>
    private static readonly (float Left, float Right)[] WideColumns =
    [
        (41f, 74f), (95f, 132f), (153.5f, 190.5f), (212.5f, 249.5f),
    ];

    /// <summary>The span of the wide key at the start of the third row.</summary>
    private static readonly (float Left, float Right) EnterColumn = (37f, 118f);

    /// <summary>The key cavity at a keyboard row and column, in points.</summary>
    public static RectangleF KeyRect(int row, int column)
    {
        // Rows 0 and 1 have five narrow keys. In row 2 the wide Enter key is column 0, so its
        // column 1 maps to narrow column 2. Rows 3 and below have four wide keys. A column or row
        // outside these ranges throws.
        var (left, right) = row switch
        {
            0 or 1 => NarrowColumns[column],
            2 => column == 0 ? EnterColumn : NarrowColumns[column + 1],
            _ => WideColumns[column],
        };
        // Every key is KeyHeight tall from its row top; row 0, column 0 gives (38, 181.5) with
        // size 35 × 30.
        return new RectangleF(left, RowTops[row], right - left, KeyHeight);
    }
}
