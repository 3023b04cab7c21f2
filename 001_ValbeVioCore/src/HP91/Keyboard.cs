/*
 * Describes the HP-91 front panel as keys, each with a label, a keycode and a rectangle on the
 * photo. It also maps typed characters to key labels. A typed character reaches a keycode in two
 * steps: Characters gives the label, and Find gives the Key. Both ',' and '.' map to the decimal
 * point. Letters select function keys such as STO, RCL or PRINT x.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ValbeVio.Woodstock;

namespace ValbeVio.HP91;

/// <summary>
/// Rect is the key's top-left corner and size in photo coordinates.
/// </summary>
public sealed record Key(string Label, byte Code, RectangleF Rect);

/// <summary>The front-panel keys with their keycodes and their
/// rectangles on the photo.</summary>
public static class Keyboard
{
    /// <summary>
    /// Turns position and size arguments into the RectangleF of a Key.
    /// </summary>
    private static Key K(string label, byte code, float x, float y, float w, float h)
        => new(label, code, new RectangleF(x, y, w, h));

    /// <summary>
    /// Listed row by row, with the left block of keys before the right block. The "+" key is 104
    /// tall, spanning two rows. Find returns the first match, so labels here must stay unique and
    /// must match the strings used in Characters.
    /// </summary>
    public static readonly IReadOnlyList<Key> Keys = new Key[]
    {
        K("√x", 0xC0, 120, 435, 80, 42), K("x²", 0x90, 218, 435, 80, 42), K("yˣ", 0x50, 314, 435, 78, 42), K("1/x", 0xD0, 412, 435, 78, 42),
        K("SIN", 0xC1, 113, 497, 78, 43), K("COS", 0x91, 210, 497, 78, 43), K("TAN", 0x51, 310, 497, 78, 43), K("P→R", 0xD1, 410, 497, 78, 43),
        K("%", 0xC4, 103, 560, 78, 43), K("%Σ", 0x94, 203, 560, 80, 43), K("ŷ", 0x54, 303, 560, 80, 43), K("R→P", 0xD4, 403, 560, 80, 43),
        K("eˣ", 0xC8, 97, 623, 80, 44), K("LN", 0x98, 197, 623, 80, 44), K("Σ+", 0x68, 300, 623, 80, 44), K("f", 0x38, 400, 623, 80, 44),
        K("x≷y", 0xA4, 587, 312, 73, 38), K("R↓", 0xE0, 687, 312, 70, 38), K("R↑", 0x58, 783, 312, 73, 38), K("PRINT x", 0xE8, 879, 312, 166, 38),
        K("ENTER", 0xA1, 587, 371, 170, 41), K("CHS", 0xA8, 783, 371, 73, 41), K("EEX", 0xB8, 883, 371, 73, 41), K("÷", 0x14, 983, 371, 70, 41),
        K("STO", 0x48, 587, 431, 73, 42), K("7", 0xB0, 683, 431, 73, 42), K("8", 0x40, 783, 431, 73, 42), K("9", 0x20, 883, 431, 73, 42), K("×", 0x10, 983, 431, 70, 42),
        K("RCL", 0x64, 583, 492, 73, 43), K("4", 0xB1, 683, 492, 73, 43), K("5", 0x41, 783, 492, 73, 43), K("6", 0x21, 883, 492, 73, 43), K("−", 0x11, 987, 492, 70, 43),
        K("CLx", 0xA0, 583, 558, 73, 42), K("1", 0xB4, 683, 558, 73, 42), K("2", 0x44, 783, 558, 73, 42), K("3", 0x24, 883, 558, 73, 42), K("+", 0x18, 987, 558, 81, 104),
        K("0", 0x84, 579, 623, 177, 42), K(".", 0x80, 783, 623, 73, 42), K("FIX", 0x28, 887, 623, 73, 42),
    };

    /// <summary>Typed characters to front-panel key labels.</summary>
    public static readonly IReadOnlyDictionary<char, string> Characters = new Dictionary<char, string>
    {
        ['0'] = "0", ['1'] = "1", ['2'] = "2", ['3'] = "3", ['4'] = "4", ['5'] = "5", ['6'] = "6", ['7'] = "7", ['8'] = "8", ['9'] = "9",
        ['.'] = ".", [','] = ".", ['+'] = "+", ['-'] = "−", ['*'] = "×", ['/'] = "÷",
        ['y'] = "x≷y", ['d'] = "R↓", ['u'] = "R↑", ['f'] = "f", ['n'] = "CHS", ['x'] = "EEX", ['e'] = "Σ+", ['s'] = "STO", ['r'] = "RCL", ['p'] = "PRINT x",
        ['q'] = "√x", ['i'] = "1/x",
    };

    /// <summary>The key with the given label, or null.</summary>
    public static Key Find(string label) => Keys.FirstOrDefault(k => k.Label == label);
}
