using System.Drawing;

namespace ValbeVio.Voyager;

/// <summary>The artwork every Voyager calculator shares: the bezel, the LCD window and the keyboard.</summary>
public static class Photo
{
    /// <summary>The 1x photo's size in points.</summary>
    public static readonly SizeF Size = new(656, 408);

    /// <summary>The 1x photo's offset from the corner of its own window frame: none, in either axis.</summary>
    public static readonly PointF Inset = new(0, 0);

    public const double MacScale = 1;

    public const float KeyTravel = 2;

    private const float ColumnLeft = 43;
    private const float ColumnPitch = 58.5f;
    private const float KeyWidth = 42;
    private const float KeyHeight = 41;

    // Row tops in the photo's own coordinates. The Enter key (code 36) runs down to EnterBottom.
    private static readonly float[] RowTops = { 144, 207, 272, 336 };
    private const float EnterBottom = 378;

    /// <summary>The named key's hit rectangle, in the photo's own 1x points.</summary>
    public static RectangleF KeyRect(int code)
    {
        // The tens digit is the row (1 to 4) and the units digit the column, where 0 means column
        // 10. Code 20 is row 2, column 10, at x = 43 + 9 × 58.5 = 569.5.
        int row = code / 10, column = code % 10 == 0 ? 10 : code % 10;
        float top = RowTops[row - 1];
        // Enter spans two rows: 378 − 272 = 106 points tall instead of 41.
        float height = code == 36 ? EnterBottom - top : KeyHeight;
        return new RectangleF(ColumnLeft + (column - 1) * ColumnPitch, top, KeyWidth, height);
    }

    /// <summary>The LCD segment layout at <paramref name="style"/>.</summary>
    public static LCDLayout Lcd(DisplayStyle style) => style == DisplayStyle.Original
        ? new LCDLayout(
            new PointF(118.25f, 44.25f), 27.5f, new SizeF(13.5f, 25),
            0.23f, 0.3f, 0.12f, 18.75f, 4.2f,
            74.5f, 6, true)
        : new LCDLayout(
            new PointF(118, 39), 27.5f, new SizeF(15, 31),
            0.24f, 0.35f, 0.11f, 20, 4.6f,
            78, 6.5f, false);
}
