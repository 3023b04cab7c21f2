/*
 * Builds a 4096-word ROM image from an octal object listing. In each line with a colon, the
 * address comes from the text after the last '-' before the colon, and the word from the first
 * token after it. Returns null if the file is missing, reading it throws an IOException, or no
 * line parses.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ValbeVio.HP01;

/// <summary>
/// Lädt ein HP-01-ROM (4096 × 10 Bit) aus dem obj-Ausdruck in Resources/HP01/.
/// </summary>
public static class ROMLoader
{
    public static ushort[]? Load(string name)
    {
        var path = ResourceFile.PathOf(name, "obj");
        if (path == null) return null;
        string text;
        try { text = File.ReadAllText(path, Encoding.Latin1); }
        catch (IOException) { return null; }

        var rom = new ushort[4096];
        var hits = 0;
        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var labelField = line[..colon].Split('-')[^1].Trim();
            var wordField = line[(colon + 1)..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (TryParseOctal(labelField, out var addr) && addr < 4096 && TryParseOctal(wordField, out var word))
            {
                // Only the low 10 bits are kept. For example, "0-0017: 1234" stores 668 at address
                // 15, and when an address repeats, the later line wins.
                rom[addr] = (ushort)(word & 0x3FF);
                hits++;
            }
        }
        return hits > 0 ? rom : null;
    }

    private static bool TryParseOctal(string text, out int value)
    {
        value = 0;
        if (text.Length == 0) return false;
        foreach (var c in text)
        {
            if (c < '0' || c > '7') return false;
            value = value * 8 + (c - '0');
            if (value > 0xFFFF) return false;
        }
        return true;
    }
}
