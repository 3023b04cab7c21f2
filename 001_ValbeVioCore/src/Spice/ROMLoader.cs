using System.Text;

namespace ValbeVio.Spice;

/// <summary>
/// Loads a SPICE ROM image from an octal dump: lines of
/// <c>bank-address: word</c>, with bank 0 or 1 and addresses below 4096.
/// </summary>
public static class ROMLoader
{
    /// <summary>
    /// The image of a ROM file, or null if it is missing or not a dump.
    /// </summary>
    public static ushort[]? Load(string name) => Read(ResourceFile.PathOf(name, "obj"));

    /// <summary>
    /// The image of the dump at <paramref name="path"/>, or null if it is missing or not a dump.
    /// </summary>
    public static ushort[]? Read(string? path)
    {
        if (path == null) return null;
        string text;
        try { text = File.ReadAllText(path, Encoding.Latin1); }
        catch (IOException) { return null; }
        var image = new ushort[0x2000];
        var loaded = 0;
        foreach (var row in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = row.IndexOf(':');
            if (colon < 0) continue;
            var address = row[..colon].Split('-');
            // A line without a dash is read as bank 0.
            var bank = address.Length > 1 ? address[0].Trim() : "0";
            // Only the first field after the colon is the word; the rest of the line is ignored.
            var word = row[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // Lines with non-octal fields, a bank above 1 or an address of 4096 or more are
            // skipped, not fatal.
            if (TryParseOctal(bank, out var b) && TryParseOctal(address[^1].Trim(), out var a) && TryParseOctal(word, out var value) && b < 2 && a < 0x1000)
            {
                image[(b << 12) | a] = (ushort)value;
                loaded++;
            }
        }
        // A file with no valid line is not treated as a dump.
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
            // Stops once the value passes 16 bits, so a long digit run cannot overflow the int.
            if (value > 0xffff) return false;
        }
        return true;
    }
}
