using System.Collections.Generic;

namespace ValbeVio.Spice;

/// <summary>
/// The keyboard map shared by the Spice-family calculators.
///
/// Positions are <c>10 * row + column</c>, counting rows from the top.
/// </summary>
public static class KeyPosition
{
    /// <summary>
    /// Rows 0 and 1 hold five keys and the rest four, so code walking the keyboard must use each
    /// row's own length.
    /// </summary>
    public static readonly int[][] Rows =
    [
        [0, 1, 2, 3, 4],
        [10, 11, 12, 13, 14],
        [20, 21, 22, 23],
        [30, 31, 32, 33],
        [40, 41, 42, 43],
        [50, 51, 52, 53],
        [60, 61, 62, 63],
    ];

    /// <summary>
    /// Fixed keys only. Digit places 7–9 at 31–33, 4–6 at 41–43, 1–3 at 51–53 and 0 at Zero, e.g.
    /// Digit(5) = 41 + 1 = 42; arguments outside 0–9 give positions not in Rows.
    /// </summary>
    public const int Enter = 20;
    public const int Chs = 21;
    public const int Clx = 23;
    public const int Minus = 30;
    public const int Plus = 40;
    public const int Times = 50;
    public const int Divide = 60;
    public const int Zero = 61;
    public const int Point = 62;

    /// <summary>The position of the numeric key with face value <paramref name="d"/>.</summary>
    public static int Digit(int d) => d switch
    {
        0 => Zero,
        <= 3 => 51 + (d - 1),
        <= 6 => 41 + (d - 4),
        _ => 31 + (d - 7),
    };

    /// <summary>The ACT key code for each key position.</summary>
    public static readonly IReadOnlyDictionary<int, byte> ActCodes = new Dictionary<int, byte>
    {
        [0] = 52, [1] = 51, [2] = 50, [3] = 49, [4] = 48,
        [10] = 148, [11] = 147, [12] = 146, [13] = 145, [14] = 144,
        [20] = 115, [21] = 114, [22] = 113, [23] = 112,
        [30] = 163, [31] = 162, [32] = 161, [33] = 160,
        [40] = 99, [41] = 98, [42] = 97, [43] = 96,
        [50] = 211, [51] = 210, [52] = 209, [53] = 208,
        [60] = 67, [61] = 66, [62] = 65, [63] = 64,
    };
}
