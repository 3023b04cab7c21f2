namespace ValbeVio.Voyager;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Loads ROM images: a multiple of 5120 bytes of packed 10-bit words, a
/// multiple of 8192 bytes of 16-bit big-endian words, or an "addr: word"
/// hex listing.
/// </summary>
public static class NutROM
{
    /// <summary>Raw image file; null when the size is unrecognized.</summary>
    public static ushort[] LoadBinary(string path)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (IOException) { return null; }
        if (bytes.Length == 0) { return null; }
        // A size that is a multiple of both 5120 and 8192 (for example 40960 bytes) is read as
        // packed 10-bit words, because this test comes first.
        if (bytes.Length % 5120 == 0)
        {
            // Words packed LSB-first: word n occupies 10 consecutive bits
            // of the stream starting at bit 10n.
            var words = new ushort[bytes.Length * 8 / 10];
            for (int w = 0; w < words.Length; w++)
            {
                int bit = 10 * w;
                int pos = bit >> 3;
                int offset = bit & 7;
                // A word can straddle two bytes. Word 1 starts at bit 10 (byte 1, offset 2) and
                // needs bits from bytes 1 and 2.
                int value = bytes[pos]
                    | (pos + 1 < bytes.Length ? bytes[pos + 1] << 8 : 0);
                words[w] = (ushort)((value >> offset) & 0x3FF);
            }
            return words;
        }
        if (bytes.Length % 8192 == 0)
        {
            var words = new ushort[bytes.Length / 2];
            for (int i = 0; i < words.Length; i++)
            {
                // Only the low 10 bits of each big-endian pair are kept, and the top six are
                // dropped.
                words[i] = (ushort)((bytes[2 * i] << 8 | bytes[2 * i + 1]) & 1023);
            }
            return words;
        }
        return null;
    }

    public static ushort[] Load(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (IOException) { return null; }

        var words = new List<ushort>();
        foreach (string raw in text.Split(new[] { '\r', '\n' },
                     System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = raw.Split(':');
            // Only lines with exactly one colon are read. Lines starting with '#' are skipped even
            // if they have one.
            if (parts.Length != 2 || raw.StartsWith('#')) { continue; }
            if (!int.TryParse(parts[0].Trim(),
                    System.Globalization.NumberStyles.HexNumber, null, out int address)
                || !ushort.TryParse(parts[1].Trim(),
                    System.Globalization.NumberStyles.HexNumber, null, out ushort value))
            {
                continue;
            }
            // Addresses of 0x10000 and above are ignored, so the array stays under 65536 words.
            if (address >= 0x10000) { continue; }
            // Gaps are filled with zero words. If an address repeats, its last line wins.
            while (words.Count <= address) { words.Add(0); }
            words[address] = (ushort)(value & 1023);
        }
        return words.Count == 0 ? null : words.ToArray();
    }
}
