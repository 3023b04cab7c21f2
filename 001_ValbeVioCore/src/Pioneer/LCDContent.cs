using System;
using System.Collections.Generic;
using System.Linq;

namespace ValbeVio.Pioneer;

/// <summary>The marks beside the characters; each display kind shows its own.</summary>
public enum Annunciator
{
    Down, Up, Shift, LeftShift, RightShift, Prgm, Input, Eqn, Flag0, Flag1, Flag2, Flag3, Rad, Grad, Hex, Oct, Bin,
    Left, Alpha, Warning, Battery, Right, Lane0, Lane1, Lane2, Lane3, Lane4, Lane5, Print, Busy, Pend, Begin,
}

/// <summary>What the display RAM shows, for the painter: the dots (Row42: one byte per dot, 16 rows of 131;
/// Row32: one byte per column, bits 0–6 the dots from the top, bit 7 flags; Characters12: the nibbles), the lit
/// annunciators, and each line as text where every character is one the font knows.</summary>
public sealed class LCDContent
{
    /// <summary>
    /// HashSet does not implement the polyfilled IReadOnlySet on net48, so this subclass adds it;
    /// Count and Contains come from HashSet.
    /// </summary>
    private sealed class AnnunciatorSet : HashSet<Annunciator>, IReadOnlySet<Annunciator>
    {
        public AnnunciatorSet(IEnumerable<Annunciator> on) : base(on) { }
    }

    public static readonly LCDContent Empty = new(new byte[0], Array.Empty<Annunciator>(), new string?[0]);

    public byte[] Pixels { get; }
    public IReadOnlySet<Annunciator> Annunciators { get; }
    private readonly string?[] lines;

    /// <summary>The text of each line; empty where the line is not text.</summary>
    public string[] Lines => lines.Select(l => l ?? "").ToArray();

    public bool IsText(int line) => line < lines.Length && lines[line] != null;

    private LCDContent(byte[] pixels, IEnumerable<Annunciator> on, string?[] lines)
    {
        Pixels = pixels;
        Annunciators = new AnnunciatorSet(on);
        this.lines = lines;
    }

    // the display RAM of Row42: line L's column c is the byte at nibbles 262L + 2c, the annunciators follow
    private static readonly Annunciator[] Row42Marks =
        { Annunciator.Down, Annunciator.Up, Annunciator.Shift, Annunciator.Print, Annunciator.Busy, Annunciator.Battery, Annunciator.Rad, Annunciator.Grad };

    // Row32 keeps its annunciators in bit 7 of the first three columns of each cell (column 0 of cell 0 is the minus)
    private static readonly Annunciator[] Row32Marks = Enum.GetValues(typeof(Annunciator)).Cast<Annunciator>().Take(28).ToArray();

    // Characters12: nibble 0 bits 0, 1, 3 and nibble 2 bits 0, 1
    private static readonly (int Nibble, int Bit, Annunciator Mark)[] Characters12Marks =
        { (0, 1, Annunciator.Shift), (0, 2, Annunciator.Input), (0, 8, Annunciator.Pend), (2, 1, Annunciator.Begin), (2, 2, Annunciator.Battery) };

    /// <summary>
    /// The +1 skips the minus in cell 0, column 0. Mark 0 is column 1, mark 2 column 5, mark 27
    /// column 46; columns 3 and 4 of each cell stay free for punctuation.
    /// </summary>
    private static int Row32Column(int mark) => 5 * ((mark + 1) / 3) + (mark + 1) % 3;

    public static LCDContent From(DisplayKind kind, byte[] nib)
    {
        // Low nibble first: nibbles 3 and A give 0xA3.
        int Byte(int n) => nib[n] | nib[n + 1] << 4;
        switch (kind)
        {
            case DisplayKind.Row42:
            {
                // Dot row r is bit r % 8 of the byte in line r / 8.
                var pixels = new byte[16 * 131];
                for (int row = 0; row < 16; row++)
                    for (int c = 0; c < 131; c++)
                        pixels[row * 131 + c] = (byte)(Byte(262 * (row / 8) + 2 * c) >> (row % 8) & 1);
                // At nibble 524 = 2 × 262, after both lines; bit i lights Row42Marks[i].
                int marks = Byte(524);
                var text = new string?[2];
                // Cell k is columns 6k to 6k+4, and column 6k+5 must be empty. Cell 21 ends at
                // column 130, the last one, so its missing gap counts as clear.
                for (int line = 0; line < 2; line++)
                    text[line] = Text(22, k => k * 6 < 131 ? Enumerable.Range(6 * k, 5).Select(c => Byte(262 * line + 2 * c)).ToArray() : null,
                        k => k * 6 + 5 >= 131 || Byte(262 * line + 2 * (6 * k + 5)) == 0);
                return new(pixels, Row42Marks.Where((_, i) => (marks >> i & 1) != 0), text);
            }
            case DisplayKind.Row32:
            {
                // Twelve cells of five columns give the 60 columns.
                var columns = Enumerable.Range(0, 60).Select(c => (byte)Byte(2 * c)).ToArray();
                var on = Row32Marks.Where((_, i) => (columns[Row32Column(i)] & 128) != 0);
                // Bit 7 carries flags, not dots, so it is masked off before the font lookup.
                string? line = Text(12, k => columns.Skip(5 * k).Take(5).Select(b => b & 127).ToArray(), _ => true);
                if (line != null)
                {
                    // Bit 7 of column 0 is the minus sign, put in front of the text.
                    var punctuated = new System.Text.StringBuilder((columns[0] & 128) != 0 ? "-" : "");
                    for (int k = 0; k < 12; k++)
                    {
                        punctuated.Append(line[k]);
                        // Bit 7 of a cell's column 4 adds a separator after its character; bit 7
                        // of column 3 makes it a comma rather than a point.
                        if ((columns[5 * k + 4] & 128) != 0) punctuated.Append((columns[5 * k + 3] & 128) != 0 ? ',' : '.');
                    }
                    line = punctuated.ToString();
                }
                return new(columns, on, new[] { line });
            }
            default:
            {
                // Point and comma are masked off by lewis_bert_character, so they never reach the
                // text.
                var chars = Enumerable.Range(0, 12).Select(k => Lewis.lewis_bert_character(Lewis.lewis_bert_digit(nib, k))).ToArray();
                string? line = chars.All(c => c != null) ? new string(chars.Select(c => c!.Value).ToArray()) : null;
                // For this kind, Pixels is the raw nibble array.
                return new(nib, Characters12Marks.Where(m => (nib[m.Nibble] & m.Bit) != 0).Select(m => m.Mark), new[] { line });
            }
        }
    }

    // the 5×7 font: five columns a character, bit 0 the top row
    private const string FontCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-+=.,:";
    private const string FontColumns =
        "3E5149453E00427F400042615149462141454B311814127F1027454545393C4A49493001710905033649494936064949291E" +
        "7E0909097E7F494949363E414141227F4141221C7F494949417F090909013E4149497A7F0808087F00417F41002040413F01" +
        "7F081422417F404040407F020C027F7F0408107F3E4141413E7F090909063E4151215E7F09192946464949493101017F0101" +
        "3F4040403F1F2040201F3F4038403F631408146303047804036151494543080808080808083E08081414141414006060000000503000000036360000";

    /// <summary>
    /// Character i's five columns are the hex pairs from offset 10i; two equal glyphs would make
    /// ToDictionary throw.
    /// </summary>
    private static readonly Dictionary<long, char> Font = FontCharacters.Select((ch, i) =>
        (Key(Enumerable.Range(0, 5).Select(c => Convert.ToInt32(FontColumns.Substring(10 * i + 2 * c, 2), 16)).ToArray()), ch))
        .ToDictionary(p => p.Item1, p => p.ch);

    /// <summary>
    /// Packs five bytes, the first column highest, into 40 bits of a long; an all-blank cell gives
    /// 0 and is read as a space.
    /// </summary>
    private static long Key(int[] columns) => columns.Aggregate(0L, (k, c) => k << 8 | (uint)c);

    private static string? Text(int cells, Func<int, int[]?> glyph, Func<int, bool> gapClear)
    {
        var text = new char[cells];
        for (int k = 0; k < cells; k++)
        {
            var columns = glyph(k);
            // One cell that is not text, or whose gap is not clear, makes the whole line null.
            if (columns == null || !gapClear(k)) return null;
            long key = Key(columns);
            if (key == 0) text[k] = ' ';
            else if (Font.TryGetValue(key, out char ch)) text[k] = ch;
            else return null;
        }
        return new string(text);
    }
}
