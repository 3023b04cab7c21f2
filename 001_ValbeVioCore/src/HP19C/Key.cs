/*
 * Describes the calculator keyboard as a table of keys, each with a label, a key code and a click
 * rectangle built by K. Find looks a key up by its exact label. The shifted-label map, the
 * light-text set and the desktop character map are all keyed or valued by those same labels, so a
 * typed character resolves to a key by passing its mapped label to Find. Labels must match
 * exactly, including the non-ASCII minus, times and divide signs.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ValbeVio.HP19C;

/// <summary>
/// A key on the calculator's keyboard: its label, its keycode and its click area.
/// </summary>
public sealed record Key(string Label, byte Code, RectangleF Rect);

/// <summary>The keyboard: its keys with their codes and click areas.</summary>
public static class Keyboard
{
    /// <summary>
    /// Codes of the two shift keys, also used in the table so callers can compare against them.
    /// </summary>
    public const int F = 65;
    public const int G = 64;

    /// <summary>
    /// The GSB and CLx entries in the table use the literal values 66 and 32 rather than these
    /// constants, so changing a code means changing both places.
    /// </summary>
    public const int Chs = 70;
    public const int Gsb = 66;
    public const int Clx = 32;

    /// <summary>
    /// Builds a key whose rectangle starts at x, y with width w and height h.
    /// </summary>
    private static Key K(string label, byte code, float x, float y, float w, float h) =>
        new(label, code, new RectangleF(x, y, w, h));

    /// <summary>
    /// Returns the first key with an equal label, or null when no key has it; each label in Keys is
    /// distinct.
    /// </summary>
    public static Key? Find(string label) => Keys.FirstOrDefault(k => k.Label == label);

    /// <summary>
    /// Listed row by row from top to bottom, with rows about 61 points apart; ENTER spans two
    /// columns at 98 points wide.
    /// </summary>
    public static readonly IReadOnlyList<Key> Keys =
    [//   label   code                x    y    w    h
        K("x⇄y",  18, /* X=Y  */ 44, 380, 44, 35),
        K("R↓",   34, /* ROLL */ 99, 380, 44, 35),
        K("GSB",  66, /* GSB  */ 154, 381, 44, 34),
        K("GTO",  17, /* GTO  */ 210, 381, 42, 34),
        K("SST",  33, /* SST  */ 265, 382, 42, 34),
        K("f",    F,  /* f    */ 320, 380, 42, 36),

        K("ENTER", 22, /* ENT^ */       45, 442, 98, 34),
        K("CHS",  Chs, /* CHS   */ 154, 442, 43, 35),
        K("EEX",  16, /* EEX   */ 210, 442, 42, 35),
        K("CLx",  32, /* CLx   */ 265, 442, 42, 35),
        K("g",    G,  /* g     */ 320, 441, 42, 36),

        K("−",    48, /* minus */ 45, 502, 43, 35),
        K("7",    96, /* 7     */ 111, 502, 50, 36),
        K("8",    112, /* 8     */ 185, 502, 49, 36),
        K("9",    128, /* 9     */ 258, 503, 48, 35),
        K("Σ+",   80, /* Sum+  */ 319, 503, 42, 35),

        K("+",    54, /* plus  */ 45, 563, 43, 35),
        K("4",    102, /* 4     */ 112, 563, 49, 36),
        K("5",    118, /* 5     */ 186, 562, 47, 37),
        K("6",    134, /* 6     */ 257, 564, 49, 35),
        K("STO",  86, /* STO   */ 319, 564, 41, 35),

        K("×",    50, /* times */ 45, 624, 43, 35),
        K("1",    98, /* 1     */ 112, 624, 49, 37),
        K("2",    114, /* 2     */ 186, 624, 47, 36),
        K("3",    130, /* 3     */ 258, 623, 48, 37),
        K("RCL",  82, /* RCL   */ 318, 625, 42, 35),

        K("÷",    38, /* div   */ 45, 685, 43, 35),
        K("0",    97, /* 0     */ 112, 685, 49, 35),
        K(".",    113, /* dot   */ 185, 685, 48, 35),
        K("R/S",  129, /* R/S   */ 258, 685, 48, 37),
        K("PRx",  81, /* Print */ 319, 686, 41, 34),
    ];

    // Shifted labels of the keys.
    public static readonly IReadOnlyDictionary<string, string> BlueLabels = new Dictionary<string, string>
    {
        ["x⇄y"] = "%", ["R↓"] = "i", ["GSB"] = "RTN", ["GTO"] = "LBL", ["SST"] = "BST",
        ["ENTER"] = "PRT PRGM", ["CHS"] = "GRD", ["EEX"] = "RAD", ["CLx"] = "DEG",
        ["−"] = "x<0", ["7"] = "eˣ", ["8"] = "10ˣ", ["9"] = "→P", ["Σ+"] = "DEL",
        ["+"] = "x>0", ["4"] = "sin⁻¹", ["5"] = "cos⁻¹", ["6"] = "tan⁻¹", ["STO"] = "DSZ",
        ["×"] = "x≠0", ["1"] = "FRAC", ["2"] = "x²", ["3"] = "ABS", ["RCL"] = "ISZ",
        ["÷"] = "x=0", ["0"] = "→H", ["."] = "π", ["R/S"] = "1/x", ["PRx"] = "SPC"
    };

    // Keys with light label text.
    public static readonly ISet<string> LightKeys =
        new HashSet<string> { "−", "7", "8", "9", "+", "4", "5", "6", "×", "1", "2", "3", "÷", "0", ".", "R/S" };

    // Keyboard-to-key mapping for desktop use (lowercase, ASCII).
    public static readonly IReadOnlyDictionary<char, string> Characters = new Dictionary<char, string>
    {
        ['0'] = "0",
        ['1'] = "1",
        ['2'] = "2",
        ['3'] = "3",
        ['4'] = "4",
        ['5'] = "5",
        ['6'] = "6",
        ['7'] = "7",
        ['8'] = "8",
        ['9'] = "9",
        ['.'] = ".",
        [','] = ".",
        ['+'] = "+",
        ['-'] = "−",
        ['*'] = "×",
        ['/'] = "÷",
        ['y'] = "x⇄y",
        ['d'] = "R↓",
        ['b'] = "GSB",
        ['o'] = "GTO",
        ['t'] = "SST",
        ['f'] = "f",
        ['g'] = "g",
        ['n'] = "CHS",
        ['x'] = "EEX",
        ['e'] = "Σ+",
        ['s'] = "STO",
        ['r'] = "RCL",
        ['p'] = "PRx",
        [' '] = "R/S"
    };
}
