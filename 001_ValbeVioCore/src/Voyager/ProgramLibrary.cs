/*
 * Converts between a list of stored programs and a line-based text library. Parse reads the lines
 * as a small state machine: PROGRAM opens a block, NAME sets the name, END closes it, and only
 * register lines inside a block are loaded. Format writes the same blocks with extra numbered step
 * lines that Parse skips, so its output parses back to the same registers.
 */
using System.Globalization;

namespace ValbeVio.Voyager;

/// <summary>Reads and writes the text form of a program library.  Only the register lines are loaded; the
/// numbered step lines are written for reading and skipped when the text is parsed.</summary>
public static class ProgramLibrary
{
    public static List<CalculatorProgram> Parse(string text, ProgramMemory memory)
    {
        List<CalculatorProgram> programs = [];
        // A null number means no block is open, so lines outside PROGRAM blocks are ignored. A
        // PROGRAM line without a valid integer drops its whole block, because END then adds
        // nothing.
        int? number = null;
        string name = "";
        ProgramContent content = new();
        // The first bad line sets the error. The program is still added at END, but its later
        // lines are skipped. A block with no END is lost.
        string? error = null;
        foreach (string line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            string keyword = words[0];
            switch (keyword.ToUpperInvariant())
            {
                case "PROGRAM":
                    number = words.Length > 1 && int.TryParse(words[1], out int parsed) ? parsed : null;
                    name = "";
                    content = new ProgramContent();
                    error = null;
                    continue;
                case "NAME":
                    name = string.Join(' ', words.Skip(1));
                    continue;
                case "END":
                    if (number is int finished)
                    {
                        programs.Add(new CalculatorProgram(finished, name, content, error));
                        number = null;
                    }
                    continue;
            }
            if (number is null || error is not null) continue;
            // Three-digit keywords are the D3-numbered step lines that Format writes.
            if (keyword.Length == 3 && int.TryParse(keyword, out _)) continue;
            if (RegisterLine(words) is (int address, byte[] digits) &&
                memory.Image.Registers.FirstOrDefault(r => r.Address == address) is { } register)
            {
                // Zip stops at the shorter of the digits and the masks, and each digit is ANDed
                // with its mask.
                content.Registers[address] = digits.Zip(register.Masks, (d, m) => (byte)(d & m)).ToArray();
                continue;
            }
            error = Strings.BadRegisterLine(line.Trim());
        }
        return programs;
    }

    /// <summary>A register line: two hex digits for the address and fourteen hex digits, digit 13 first.</summary>
    private static (int, byte[])? RegisterLine(string[] words)
    {
        if (words.Length != 2 || words[0].Length != 2 || words[1].Length != 14 ||
            !int.TryParse(words[0], NumberStyles.HexNumber, null, out int address))
            return null;
        List<byte> digits = [];
        foreach (char c in words[1])
        {
            int digit = Uri.IsHexDigit(c) ? Convert.ToInt32(c.ToString(), 16) : -1;
            if (digit < 0) return null;
            digits.Add((byte)digit);
        }
        // The digits are reversed so that index 0 is the last character: "0A 00000000000012" gives
        // address 10 with digits[0] = 2 and digits[1] = 1.
        digits.Reverse();
        return (address, digits.ToArray());
    }

    public static string Format(IEnumerable<CalculatorProgram> programs, ProgramMemory memory)
    {
        List<string> lines = [memory.Header, ""];
        lines.Add("# Geladen wird das Speicherabbild (Register und 14 Ziffern hexadezimal, Stelle 13 zuerst;");
        lines.Add("# fehlende Register sind null). Die Schritte sind aus den Programmcodes ermittelt, nur zum Lesen.");
        lines.AddRange(memory.Image.Description.Select(d => "# " + d));
        lines.Add("");
        foreach (CalculatorProgram program in programs)
        {
            lines.Add($"PROGRAM {program.Number}");
            lines.Add("NAME " + program.Name);
            lines.Add("");
            List<ProgramStep> steps = memory.Steps(program.Content);
            List<int> bytes = memory.ProgramBytes(program.Content);
            // bytes is indexed alongside steps, so ProgramBytes must yield an entry for every
            // step. A mnemonic is written only when the code table knows the byte.
            for (int i = 0; i < steps.Count; i++)
                lines.Add($"{i + 1:D3}  " + steps[i].Text.PadRight(10) + (memory.Codes.Knows(bytes[i]) ? memory.Names.Mnemonic(steps[i]) : ""));
            if (steps.Count > 0) lines.Add("");
            foreach (int address in memory.Image.Addresses.OrderBy(a => a))
            {
                byte[] digits = program.Content.Digits(address);
                // All-zero registers are left out. The rest are written in ascending address order
                // with digit 13 first, in lowercase hex, which RegisterLine reads back.
                if (!digits.All(d => d == 0))
                    lines.Add($"{address:X2}  " + string.Concat(Enumerable.Reverse(digits).Select(d => d.ToString("x"))));
            }
            lines.Add("END");
            lines.Add("");
        }
        return string.Join("\n", lines);
    }
}
