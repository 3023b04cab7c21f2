using System.Drawing;

namespace ValbeVio.HP67;

/// <summary>A key of the HP-67: its label, where it is on the photo, and the code the ACT reads for it.</summary>
public sealed record Key(string Label, RectangleF Rect, int Code);

/// <summary>
/// The HP-67's 35 keys in eight rows. The codes follow the Woodstock keyboard scan (row code in the high
/// octal digits, column in the low one), as on the HP-25.
/// </summary>
public static class Keyboard
{
    /// <summary>
    /// Rows run from top to bottom. Row 3 has four keys, with ENTER double width.
    /// </summary>
    private static readonly string[][] Labels =
    [
        ["A", "B", "C", "D", "E"],
        ["Σ+", "GTO", "DSP", "(i)", "SST"],
        ["f", "g", "STO", "RCL", "h"],
        ["ENTER", "CHS", "EEX", "CLx"],
        ["−", "7", "8", "9"],
        ["+", "4", "5", "6"],
        ["×", "1", "2", "3"],
        ["÷", "0", ".", "R/S"],
    ];

    /// <summary>The scan row codes of the eight rows (octal, times 8).</summary>
    private static readonly int[] RowCodes = [0x16, 0x08, 0x0A, 0x1A, 0x0C, 0x14, 0x0E, 0x12];

    /// <summary>
    /// Rows are 125 px apart from y=560. The top three rows have five keys at a 142 px pitch. In
    /// row 3, ENTER is 242 wide and the others start at 354. Lower rows have four keys at 183 px.
    /// Example: row 4, column 2 gives left 436, top 1060.
    /// </summary>
    private static RectangleF RectOf(int row, int column)
    {
        var top = 560 + row * 125f;
        if (row < 3) return new RectangleF(70 + column * 142, top, 100, 70);
        if (row == 3 && column == 0) return new RectangleF(70, top, 242, 70);
        var left = row == 3 ? 354 + (column - 1) * 142 : 70 + column * 183;
        return new RectangleF(left, top, row == 3 ? 100 : 130, 70);
    }

    /// <summary>
    /// The code is the row code shifted left 3 with the column counted from the right. Example: "A"
    /// is 0x16&lt;&lt;3 | 4 = 0xB4, and "R/S" is 0x90.
    /// </summary>
    public static readonly IReadOnlyList<Key> Keys = Labels.SelectMany((row, r) => row.Select((label, c) =>
        new Key(label, RectOf(r, c), RowCodes[r] << 3 | (row.Length - 1 - c)))).ToList();

    /// <summary>
    /// Returns null for an unknown label. Labels use the Unicode −, × and ÷.
    /// </summary>
    public static Key? Find(string label) => Keys.FirstOrDefault(k => k.Label == label);

    /// <summary>Typed characters to key labels.</summary>
    public static readonly IReadOnlyDictionary<char, string> Characters = new Dictionary<char, string>
    {
        ['0'] = "0", ['1'] = "1", ['2'] = "2", ['3'] = "3", ['4'] = "4", ['5'] = "5", ['6'] = "6", ['7'] = "7", ['8'] = "8", ['9'] = "9",
        ['.'] = ".", [','] = ".", ['+'] = "+", ['-'] = "−", ['*'] = "×", ['/'] = "÷",
        ['A'] = "A", ['B'] = "B", ['C'] = "C", ['D'] = "D", ['E'] = "E",
        ['f'] = "f", ['g'] = "g", ['h'] = "h", ['s'] = "STO", ['r'] = "RCL", ['c'] = "CHS", ['x'] = "EEX", ['e'] = "Σ+",
        ['t'] = "GTO", ['d'] = "DSP", ['i'] = "(i)", [' '] = "R/S",
    };

    /// <summary>The black h-shifted functions on the keys' fronts (the listout's "35" prefix).</summary>
    public static readonly IReadOnlyDictionary<string, string> HLabels = new Dictionary<string, string>
    {
        ["Σ+"] = "Σ−", ["GTO"] = "RTN", ["DSP"] = "ENG", ["(i)"] = "x⇄I", ["STO"] = "STI", ["RCL"] = "RCI",
        ["ENTER"] = "DEG", ["CHS"] = "RAD", ["EEX"] = "GRD",
        ["−"] = "SF", ["7"] = "x⇄y", ["8"] = "R↓", ["9"] = "R↑",
        ["+"] = "CF", ["4"] = "1/x", ["5"] = "yˣ", ["6"] = "ABS",
        ["×"] = "F?", ["1"] = "PAUSE", ["2"] = "π", ["3"] = "REG",
        ["÷"] = "n!", ["0"] = "LST X", ["."] = "H.MS+", ["R/S"] = "SPC",
    };

    /// <summary>The light keys.</summary>
    public static readonly ISet<string> LightKeys = new HashSet<string> { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "." };
}
