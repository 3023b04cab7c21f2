/*
 * Reads <name>.obj from the resource folder as Latin-1 and parses lines of the form "address: word
 * ..." in octal into a 0x1400-word array. Lines starting with ';' are skipped, as are lines with
 * no colon; only the first token after the colon is used. Returns null when the file is missing,
 * cannot be read, or has no valid line.
 */
using System.IO;
using System.Text;

namespace ValbeVio.HP19C;
// Loads the octal ROM listing as one word per address.
public static class ROMLoader
{
    public static ushort[]? Load(string name)
    {
        string? path = ResourceFile.PathOf(name, "obj");
        if (path == null) {return null;}
        string text;
        try {text = File.ReadAllText(path, Encoding.Latin1);} catch (IOException) {return null;}
        ushort[] memory = new ushort[0x1400];
        int loaded = 0;
        foreach (string line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith(';')) {continue;}
            int colon = line.IndexOf(':');
            if (colon < 0) {continue;}
            // For example, "1234: 0567 x" stores 375 at address 668.
            string value = line[(colon+1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // Entries with addresses of 0x1400 (5120) or more are skipped.
            if (TryParseOctal(line[..colon].Trim(), out int address) && TryParseOctal(value, out int word) && address < 0x1400)
            {
                memory[address] = (ushort)word;
                loaded++;
            }
        }
        return loaded > 0 ? memory : null;
    }
    private static bool TryParseOctal(string text, out int value)
    {
        value = 0;            
        if (text.Length == 0) 
        {
            return false;
        }
        foreach (char c in text)
        {
            if (c < '0' || c > '7')
            {
                return false; 
            }
            value = value*8+(c-'0');
            // Stops as soon as the value passes 16 bits, e.g. "200000" (65536) is rejected.
            if (value > 0xFFFF)
            {
                return false; 
            }
        }
        return true;
    }
}
