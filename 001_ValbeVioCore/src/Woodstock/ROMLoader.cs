namespace ValbeVio.Woodstock;

/// Loads a masked ROM dump from one obj file.
public static class ROMLoader
{
    /// A 4096-word array indexed by ROM address, or null if the file can't be read
    /// or holds no words.
    public static ushort[]? Load(string name)
    {
        var path = ResourceFile.PathOf(name, "obj");
        if (path == null)
            return null;
        string text;
        try
        {
            // Latin-1, so every byte maps to a character.
            text = File.ReadAllText(path, System.Text.Encoding.Latin1);
        }
        catch (IOException)
        {
            return null;
        }
        // Each line holds dash-separated fields before a colon, the octal address last,
        // and the octal word after it.
        var words = new ushort[4096];
        int loaded = 0;
        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon < 0)
                continue;
            var names = line[..colon].Split('-');
            // Split always returns at least one element, so with no dash the whole text before the
            // colon is the address.
            var address = names[^1].Trim();
            // Only the first token after the colon counts. An empty value fails to parse and the
            // line is skipped.
            var value = line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (TryParseOctal(address, out int a) && TryParseOctal(value.Trim(), out int v) && a < 4096 && v <= 0xFFFF)
            {
                // Addresses never listed stay 0. A repeated address keeps the last word but is
                // counted twice.
                words[a] = (ushort)v;
                loaded++;
            }
        }
        return loaded > 0 ? words : null;
    }

    // Strict octal: digits 0 to 7 only, no sign, and no more than 0xFFFF.
    private static bool TryParseOctal(string text, out int value)
    {
        value = 0;
        if (text.Length == 0)
            return false;
        foreach (var ch in text)
        {
            if (ch is < '0' or > '7')
                return false;
            value = value * 8 + (ch - '0');
            // Checking each digit keeps long input from overflowing int: "177777" is 0xFFFF,
            // "200000" fails.
            if (value > 0xFFFF)
                return false;
        }
        return true;
    }
}
