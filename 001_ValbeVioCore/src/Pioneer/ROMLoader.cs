using System.IO;
using System.Linq;

namespace ValbeVio.Pioneer;

/// <summary>Reads a ROM image into nibbles: packed two to a byte, the low nibble first, or one to a byte.</summary>
public static class ROMLoader
{
    public static byte[]? Read(string path)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (IOException) { return null; }
        if (bytes.Length == 0) return null;
        // A file whose bytes are all below 16 is taken to hold one nibble per byte already.
        if (bytes.All(b => b < 16)) return bytes;
        // Each byte splits into two nibbles, low first: 0x3A gives 10, then 3.
        return bytes.SelectMany(b => new[] { (byte)(b & 15), (byte)(b >> 4) }).ToArray();
    }
}
