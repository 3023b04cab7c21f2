/*
 * Turns printer character codes into text by looking each code up in a table built once from a
 * string of characters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValbeVio.Woodstock;

namespace ValbeVio.HP19C;

/// <summary>
/// The printer's character set, indexed by character code.
/// </summary>
public static class PrinterCharacters
{
    /// <summary>
    /// Splits into text elements so that a base character with combining marks stays one table
    /// entry.
    /// </summary>
    static string[] TextElements(string text)
    {
        var elements = new List<string>();
        var iterator = StringInfo.GetTextElementEnumerator(text);
        while (iterator.MoveNext())
            elements.Add(iterator.GetTextElement());
        return [ .. elements ];
    }

    static readonly string[] Characters = Pik.FromLinearOrder(TextElements("NY=0LM≠1G¹>2OH≤3P√X4RFZ5S?x6T→↕7%²∑8$x̄<9A$$.B$/-C$/+D$↑*Ee↓ Ii×#"));

    /// <summary>
    /// Only the low six bits of each code are used, so every byte maps into entries 0–63.
    /// </summary>
    public static string Text(IEnumerable<byte> codes) =>
        string.Concat(codes.Select(c => Characters[c & 63]));
}
