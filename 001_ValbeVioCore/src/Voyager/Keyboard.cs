using System.Collections.Generic;
using System.Linq;

namespace ValbeVio.Voyager;

/// <summary>The Voyager calculators' keyboard.</summary>
/// <remarks>
/// A key's code is its row and column as a decimal number, tens digit the row; the tenth column's
/// units digit is 0.
/// </remarks>
public static class Keyboard
{
    /// <summary>The key code of a digit's key.</summary>
    public static int Digit(int d) => d switch
    {
        0 => 47,
        >= 7 and <= 9 => 17 + d - 7,
        >= 4 and <= 6 => 27 + d - 4,
        _ => 37 + d - 1,
    };

    /// <summary>The rows of keycodes, in reading order.</summary>
    public static readonly int[][] Rows =
    {
        new[] { 11, 12, 13, 14, 15, 16, 17, 18, 19, 10 },
        new[] { 21, 22, 23, 24, 25, 26, 27, 28, 29, 20 },
        new[] { 31, 32, 33, 34, 35, 36, 37, 38, 39, 30 },
        new[] { 41, 42, 43, 44, 45, 47, 48, 49, 40 },
    };

    /// <summary>Every keycode.</summary>
    public static readonly int[] AllCodes = Rows.SelectMany(r => r).ToArray();

    /// <summary>
    /// Gives each keycode in Rows a second code, one entry per key. Code 46 is in neither, so
    /// looking it up, or any code outside Rows, throws KeyNotFoundException. Keys are row-column
    /// codes, so the tenth column's entries sit under 10, 20, 30 and 40.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, int> NutCodes = new Dictionary<int, int>
    {
        [11] = 19, [12] = 51, [13] = 115, [14] = 195, [15] = 131, [16] = 130, [17] = 194, [18] = 114, [19] = 50, [10] = 18,
        [21] = 16, [22] = 48, [23] = 112, [24] = 192, [25] = 128, [26] = 135, [27] = 199, [28] = 119, [29] = 55, [20] = 23,
        [31] = 17, [32] = 49, [33] = 113, [34] = 193, [35] = 129, [36] = 132, [37] = 196, [38] = 116, [39] = 52, [30] = 20,
        [41] = 24, [42] = 56, [43] = 120, [44] = 200, [45] = 136, [47] = 197, [48] = 117, [49] = 53, [40] = 21,
    };
}
