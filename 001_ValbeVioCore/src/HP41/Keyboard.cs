/*
 * Lays out the clickable key rectangles on the picture and maps typed characters to key codes.
 * Build assembles the rows from edge pairs: four top keys, three rows of five, the Enter row, then
 * four rows of four.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace ValbeVio.HP41;

/// The key codes are the same as the simulator uses for the 41 family
public static class Keyboard
{
    public const int Enter = 19, Back = 195;

    /// <summary>
    /// Left and right edges of the five columns of the upper rows.
    /// </summary>
    private static readonly (float left, float right)[] Columns5 =
        { (89, 139), (160, 209), (231, 280), (301, 350), (372, 421) };

    /// <summary>
    /// Four wider columns for the lower rows, spanning the same 89 to 421 as the five.
    /// </summary>
    private static readonly (float left, float right)[] Columns4 =
        { (89, 141), (176, 234), (270, 327), (364, 421) };

    /// The keys, at points relative to the picture's top-left corner
    public static readonly IReadOnlyList<(int code, RectangleF frame)> Keys = Build();

    /// <summary>
    /// Turns edge pairs into a RectangleF of origin and size: columns (89, 139) and rows (267, 311)
    /// give x 89, y 267, width 50, height 44.
    /// </summary>
    private static (int, RectangleF) K(int code, (float left, float right) x, (float top, float bottom) y)
        => (code, new RectangleF(x.left, y.top, x.right - x.left, y.bottom - y.top));

    private static List<(int, RectangleF)> Build()
    {
        var keys = new List<(int, RectangleF)>
        {
            K(24, (64, 131), (177, 200)),   // On
            K(198, (134, 212), (177, 200)), // User
            K(197, (300, 372), (177, 200)), // Prgm
            K(196, (375, 449), (177, 200))  // Alpha
        };

        // Each inner code array is a row, with its entries in column order.
        var bottomRows = new (float, float)[] { (267, 311), (337, 382), (407, 452) };
        var codes = new[]
        {
            new[] { 16, 48, 112, 128, 192 },
            new[] { 17, 49, 113, 129, 193 },
            new[] { 18, 50, 114, 130, 194 }
        };
        for (int row = 0; row < 3; row++)
            for (int c = 0; c < 5; c++)
                keys.Add(K(codes[row][c], Columns5[c], bottomRows[row]));

        // Enter covers the first two columns, 89 to 209, so this row has four keys.
        keys.Add(K(Enter, (89, 209), (477, 522)));
        keys.Add(K(115, Columns5[2], (477, 522)));
        keys.Add(K(131, Columns5[3], (477, 522)));
        keys.Add(K(Back, Columns5[4], (477, 522)));

        var lastRows = new[]
        {
            (550f, 594f), (620f, 664f), (690f, 734f), (760f, 802f)
        };
        var lastCodes = new[]
        {
            new[] { 20, 52, 116, 132 },
            new[] { 21, 53, 117, 133 },
            new[] { 22, 54, 118, 134 },
            new[] { 23, 55, 119, 135 }
        };
        for (int row = 0; row < 4; row++)
            for (int c = 0; c < 4; c++)
                keys.Add(K(lastCodes[row][c], Columns4[c], lastRows[row]));

        // The list ends with 4 + 15 + 4 + 16 = 39 keys.
        return keys;
    }

    /// The key a typed character stands for
    public static int? KeyForChar(char c) => c switch
    {
        '0' => 55, '1' => 54, '2' => 118, '3' => 134, '4' => 53,
        '5' => 117, '6' => 133, '7' => 52, '8' => 116, '9' => 132,
        ',' or '.' => 119, '+' => 21, '-' => 20, '*' => 22, '/' => 23,
        ' ' => 135, 'o' => 24, 'u' => 198, 'p' => 197, 'a' => 196,
        'f' => 18, 'x' => 50, 's' => 114, 'r' => 130, 'c' => 115, 'e' => 131,
        _ => null
    };
}
