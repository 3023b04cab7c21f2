namespace ValbeVio.HP67;

/// <summary>Loads the HP-67's 8K-word ROM from its octal listing: lines of <c>[bank-]address:word</c>, bank 0 or 1.</summary>
public static class ROMLoader
{
    /// <summary>The 8192-word image, or null if the file is missing or holds no words.</summary>
    public static ushort[]? Load(string name)
    {
        var path = ResourceFile.PathOf(name, "obj");
        if (path == null) return null;
        string text;
        try { text = File.ReadAllText(path, System.Text.Encoding.Latin1); }
        catch (IOException) { return null; }
        var image = new ushort[Woodstock.ACT.Hp67RomSize];
        var loaded = 0;
        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var fields = line[..colon].Split('-');
            var bank = fields.Length > 1 ? fields[0].Trim() : "0";
            var word = line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (TryParseOctal(bank, out var b) && TryParseOctal(fields[^1].Trim(), out var a) && TryParseOctal(word, out var w)
                && b < 2 && a < Woodstock.ACT.RomSize)
            {
                image[(b << 12) | a] = (ushort)w;
                loaded++;
            }
        }
        return loaded > 0 ? image : null;
    }

    private static bool TryParseOctal(string text, out int value)
    {
        value = 0;
        if (text.Length == 0) return false;
        foreach (var c in text)
        {
            if (c is < '0' or > '7') return false;
            value = value * 8 + (c - '0');
            if (value > 0xFFFF) return false;
        }
        return true;
    }
}
