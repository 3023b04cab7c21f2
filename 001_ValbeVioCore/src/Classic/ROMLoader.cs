namespace ValbeVio.Classic;

/// <summary>Loads a classic ROM from its obj listing: lines of <c>[fields-]address:word</c> in octal.</summary>
public static class ROMLoader
{
    /// <summary>A 4096-word image indexed by ROM address, or null if the file is missing or holds no words.</summary>
    public static ushort[]? Load(string name)
    {
        var path = ResourceFile.PathOf(name, "obj");
        if (path == null) return null;
        string text;
        try { text = File.ReadAllText(path, System.Text.Encoding.Latin1); }
        catch (IOException) { return null; }
        var words = new ushort[ACT.RomSize];
        var loaded = 0;
        // Blank lines are skipped by the split, lines without a colon below.
        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            // The address is the last dash-separated field before the colon: "12-0345:" gives
            // octal 0345.
            var address = line[..colon].Split('-')[^1].Trim();
            // Only the first token after the colon is the word; the rest of the line is ignored.
            var word = line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // Words are ten bits, so 1024 and up is rejected, as are addresses beyond the ROM.
            if (TryParseOctal(address, out var a) && TryParseOctal(word, out var w) && a < ACT.RomSize && w < 1024)
            {
                // A repeated address keeps the later word; unlisted addresses stay zero.
                words[a] = (ushort)w;
                loaded++;
            }
        }
        // A file whose lines are all rejected counts as missing.
        return loaded > 0 ? words : null;
    }

    private static bool TryParseOctal(string text, out int value)
    {
        value = 0;
        if (text.Length == 0) return false;
        foreach (var c in text)
        {
            if (c is < '0' or > '7') return false;
            value = value * 8 + (c - '0');
            // Stopping at 0xFFFF keeps long digit runs from overflowing int.
            if (value > 0xFFFF) return false;
        }
        return true;
    }
}
