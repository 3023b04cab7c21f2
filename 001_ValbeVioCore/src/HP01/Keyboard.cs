using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ValbeVio.HP01;

/// <summary>
/// A key of the watch: its label, the code the ACT reads for it, and its rectangle in the watch image.
/// </summary>
public sealed record Key(string Label, byte Code, RectangleF Rect);

public static class Keyboard
{
    /// <summary>
    /// Centres in watch-image pixels; each key is a 44 × 44 square around its centre, so "R" covers
    /// (144, 311).
    /// </summary>
    static readonly float[] Columns = { 166, 236, 306, 376, 447, 517, 588 };
    static readonly float[] RowCenters = { 333, 398, 472, 539 };

    /// <summary>
    /// Each row may hold at most seven keys, one per column, and there are four rows, one per
    /// centre.
    /// </summary>
    static readonly (string Label, byte Code)[][] Layout =
    [
        [("R", 62), ("0", 15), ("1", 14), ("2", 12), ("3", 11), ("4", 9), ("S", 60)],
        [(".", 54), ("5", 7), ("6", 6), ("7", 4), ("8", 3), ("9", 1), ("C", 57)],
        [(":", 55), ("+", 31), ("−", 30), ("×", 28), ("÷", 27), ("=", 25), ("p", 59)],
        [("D", 52), ("/", 39), ("A", 38), ("Δ", 36), ("M", 35), ("%", 33), ("T", 51)],
    ];

    public static readonly IReadOnlyList<Key> Keys = Layout.SelectMany((row, r) => row.Select((e, c)
        => new Key(e.Label, e.Code, new RectangleF(Columns[c] - 22, RowCenters[r] - 22, 44, 44)))).ToList();

    /// <summary>
    /// Maps a typed character to the label of the key it presses.
    /// </summary>
    public static readonly IReadOnlyDictionary<char, string> Characters = new Dictionary<char, string>
    {
        ['0'] = "0", ['1'] = "1", ['2'] = "2", ['3'] = "3", ['4'] = "4",
        ['5'] = "5", ['6'] = "6", ['7'] = "7", ['8'] = "8", ['9'] = "9",
        ['.'] = ".", [','] = ".", [':'] = ":",
        ['+'] = "+", ['-'] = "−", ['*'] = "×", ['/'] = "÷", ['='] = "=", ['%'] = "%",
        ['#'] = "/", ['x'] = "Δ", ['r'] = "R", ['s'] = "S", ['c'] = "C", ['p'] = "p",
        ['d'] = "D", ['a'] = "A", ['m'] = "M", ['t'] = "T",
    };

    /// <summary>
    /// Labels compare exactly: "-" does not find the "−" key. Returns null when no key matches.
    /// </summary>
    public static Key? Find(string label) => Keys.FirstOrDefault(k => k.Label == label);
}
