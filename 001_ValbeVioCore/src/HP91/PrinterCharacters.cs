/*
 * Converts the printer chip's character codes into text for one paper line.
 */
using System.Collections.Generic;

namespace ValbeVio.HP91;

/// <summary>The printer's character set: the 64 printer codes as
/// text.</summary>
public static class PrinterCharacters
{
    /// <summary>
    /// Has 64 entries in four rows of sixteen. Some codes print as "?" or as a blank.
    /// </summary>
    private static readonly string[] Characters =
    {
        " ", "x̄", "E", "C", "R", "G", "Σ", "!", "-", "÷", "×", "+", "S", "N", "L", "?",
        "ŷ", "⁻¹", "π", "%", "≷", "Δ", "M", "H", "P", "e", "I", " ", "↑", "↓", "/", "?",
        " ", "*", "T", "Z", "Y", "X", "θ", "R", "B", "A", "?", "→", "ˣ", "²", "√", "?",
        "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", ".", "-", "+", "←", " ", " ",
    };

    /// <summary>
    /// Only the low six bits are used, so any byte stays in range. For example, 0x70 &amp; 0x3F =
    /// 0x30 gives "0". Empty input gives "".
    /// </summary>
    public static string Text(IEnumerable<byte> codes)
    {
        var s = "";
        foreach (byte c in codes) s += Characters[c & 0x3F];
        return s;
    }
}
