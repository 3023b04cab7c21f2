/*
 * Fills a 4096-word ROM image from a text listing found through ResourceFile. Each line with a
 * colon gives an octal address before it and an octal word after it. Null means the file is
 * missing, unreadable, or yielded no word.
 */
using System.IO;

namespace ValbeVio.HP91;

/// <summary>Loads the archived HP-91 ROM listing instead of duplicating 4,096 words in C#.</summary>
public static class ROMLoader
{
    public static ushort[]? Load(string name)
    {
        string? path = ResourceFile.PathOf(name, "dis");
        if (path is null) return null;

        string listing;
        try { listing = File.ReadAllText(path, System.Text.Encoding.Latin1); }
        catch (IOException) { return null; }

        var words = new ushort[4096];
        int count = 0;
        foreach (string line in listing.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            // For a range such as "a-b:", only the last address is used.
            string[] addresses = line[..colon].Split('-');
            string address = addresses[^1].Trim();
            // Leading spaces and dashes are dropped and only the first token is read; an empty
            // line body gives "", which fails to parse.
            string code = line[(colon + 1)..].TrimStart(' ', '-').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // Out-of-range addresses are skipped, and a repeated address keeps the later line's
            // word.
            if (TryParseOctal(address, out int pc) && TryParseOctal(code, out int word) && pc < words.Length)
            {
                words[pc] = (ushort)word;
                count++;
            }
        }
        // Addresses no line names stay 0.
        return count > 0 ? words : null;
    }

    private static bool TryParseOctal(string text, out int value)
    {
        value = 0;
        if (text.Length == 0) return false;
        foreach (char c in text)
        {
            if (c is < '0' or > '7') return false;
            value = value * 8 + (c - '0');
            // Stopping above 0xffff keeps the ushort cast exact: "177777" (65535) passes, "200000"
            // fails.
            if (value > 0xffff) return false;
        }
        return true;
    }
}
