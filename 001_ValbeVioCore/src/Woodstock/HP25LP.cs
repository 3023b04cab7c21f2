namespace ValbeVio.Woodstock;

using System.Linq;

/// <summary>
/// HP-25 LP keyboard function sequences: a key sequence entered in a given
/// mode selects a function number.
///
/// Function 1 shows "HP-25 LP" as scrolling text; function 2 sounds the tone.
/// </summary>
public static class HP25LP
{
    public enum Mode
    {
        Run,
        Prgm,
    }

    /// <summary>
    /// Keys are matched as a prefix of the keys pressed so far. A sequence whose Keys begin with a
    /// shorter sequence's Keys in the same mode never completes, because the shorter one fires
    /// first.
    /// </summary>
    public sealed record Sequence(Mode Mode, int[] Keys, int Function);

    public static readonly Sequence[] Sequences =
    {
        new(Mode.Run,  new[] { 15, 13, 1 }, 1),
        new(Mode.Run,  new[] { 15, 25 },    2),
    };

    /// <summary>LP-family display actions.</summary>
    public abstract record Action
    {
        /// <summary>Scrolls repeated 12-character frames of ASCII text on the
        /// main display (32-95).</summary>
        public sealed record Text(byte[] Codes) : Action;

        /// <summary>Fires the calculator's tone handler.</summary>
        public sealed record Beep : Action;
    }

    /// <summary>The action performed for a function number, or null
    /// for an unmodelled function.</summary>
    public static Action? ActionFor(int function) => function switch
    {
        1 => new Action.Text(Ascii("HP-25 LP")),
        2 => new Action.Beep(),
        _ => null,
    };

    /// <summary>Encodes ASCII text for the LP display, which only shows the
    /// range of codes 32-95 after upper-casing and replaces anything else with a
    /// space.</summary>
    public static byte[] Ascii(string text) =>
        text.ToUpperInvariant().Select(c => c is >= ' ' and <= '_' ? (byte)c : (byte)' ').ToArray();

    /// <summary>
    /// Segment patterns for the character codes 32-95, one per code; a '.'
    /// lights the decimal point.
    /// </summary>
    private static readonly string[] Glyphs =
    {
        "", "bc.", "bf", "abcdefg.", "acdfg", "abcdefg.", "bcdefg.", "b", "adef", "abcd", "bcg", "efg",
        "c", "g", ".", "beg", "abcdef", "bc", "abdeg", "abcdg", "bcfg", "acdfg", "acdefg", "abc", "abcdefg",
        "abcdfg", "g.", "c.", "deg", "dg", "cdg", "abeg.", "abcdefg", "abcefg", "cdefg", "adef", "bcdeg", "adefg",
        "aefg", "acdef", "bcefg", "bc", "bcd", "acefg", "def", "abcef", "ceg", "cdeg", "abefg", "abcfg", "eg",
        "acdfg", "defg", "bcdef", "cde", "bcdefg", "cfg", "bcdfg", "abdeg", "adef", "cfg", "abcd", "a", "d",
    };

    /// <summary>
    /// The calculator's display encoding of one character: bits 0-6 hold
    /// the character code (codes outside 32-95 show blank), bit 7
    /// requests the decimal point. The segment pattern is read from the table.
    /// </summary>
    public static DisplayCell Cell(byte code)
    {
        // Bit 7 is stripped before the range check, so 0xC1 gives character 0x41 with the decimal
        // point requested.
        int character = code & 0x7F;
        if (character is < 32 or > 95) return DisplayCell.Blank;
        // Index 0 is code 32, so the table needs 64 entries to cover codes up to 95.
        string glyph = Glyphs[character - 32];
        var segments = Segment.None;
        // Letter a sets bit 0, through g setting bit 6, so "bc" gives 0b110. The '.' is not a
        // segment and is skipped here.
        foreach (char c in glyph) if (c is >= 'a' and <= 'g') segments |= (Segment)(1 << (c - 'a'));
        // Either source lights the point, so bit 7 cannot turn off a dot written in the glyph.
        return new((char)character, (code & 0x80) != 0 || glyph.Contains('.'), segments);
    }

    /// <summary>
    /// Addresses of the calculator's key wait loop.
    /// </summary>
    public static readonly HashSet<ushort> KeyWaitLoop = new() { 0x1E2, 0x1E3, 0x1E5, 0x1EE, 0x1F0 };
}
