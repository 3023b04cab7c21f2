using System.Drawing;

namespace ValbeVio.Classic;

/// <summary>The geometry of a classic HP calculator's key grid. Keys span 8 rows: rows 0–2
/// have 5 keys, row 3 starts with the wide ENTER key and rows 4–7 have 4 keys, each group
/// with its own column spacing.</summary>
public sealed record KeyLayout(
    float[] RowTops,
    float KeyHeight,
    (float Left, float Right)[] FiveColumns,
    (float Left, float Right)[] EnterColumns,
    (float Left, float Right)[] FourColumns)
{
    /// <summary>The layout shared by most models.</summary>
    public static readonly KeyLayout Standard = new(
        RowTops: [145f, 194.5f, 244.5f, 293.5f, 339.5f, 388.5f, 436.5f, 485f],
        KeyHeight: 22.5f,
        FiveColumns: [(37.5f, 65f), (88.5f, 115f), (138.5f, 165f), (189.5f, 216f), (239.5f, 266f)],
        EnterColumns: [(37.5f, 111.5f), (138.5f, 165f), (189.5f, 216f), (239.5f, 266f)],
        FourColumns: [(36.5f, 63.5f), (87.5f, 126f), (156.5f, 195f), (225.5f, 264.5f)]);

    /// <summary>The HP-65 version of keyboard layout.</summary>
    public static readonly KeyLayout Hp65 = new(
        RowTops: [151.5f, 199f, 247f, 295f, 343f, 390.5f, 438f, 485f],
        KeyHeight: 27f,
        FiveColumns: [(40f, 72.5f), (87.5f, 119f), (134f, 166.5f), (181.5f, 213.5f), (228.5f, 260.5f)],
        EnterColumns: [(40.5f, 120f), (135f, 166.5f), (181.5f, 213.5f), (229.5f, 261.5f)],
        FourColumns: [(40f, 66.5f), (89.5f, 127.5f), (156.5f, 195f), (224.5f, 262.5f)]);

    /// <summary>
    /// Row must index RowTops and column must fit that row's group, or an IndexOutOfRangeException
    /// is thrown.
    /// </summary>
    public RectangleF Rect(KeyID key)
    {
        // In row 3, column 0 is the wide ENTER key, so the remaining columns follow it.
        var (left, right) = key.Row switch
        {
            < 3 => FiveColumns[key.Column],
            3 => EnterColumns[key.Column],
            _ => FourColumns[key.Column],
        };
        // For Standard, row 3 column 0 gives (37.5, 293.5, 74, 22.5), since 111.5 − 37.5 = 74.
        return new RectangleF(left, RowTops[key.Row], right - left, KeyHeight);
    }
}
