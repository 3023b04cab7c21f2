/*
 * Holds each supported calculator's mode tests, the register contents read from a device, and the
 * tables that turn a program step's keystroke codes into a text listing. A step's codes go into
 * KeyNames.Mnemonic on the chosen calculator's instance. Mnemonic reads the first code as a prefix
 * (42 for f, 43 for g) or as a primary key, and picks the F, G or Primary table from it. It then
 * labels each remaining operand code from the operand tables, with a fallback to the primary
 * labels. The static instances are built once from dictionary initializers and are read-only
 * through their properties afterwards.
 */
namespace ValbeVio.Voyager;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Where a calculator reports whether a mode is active: a status bit, an optional
/// LCD annunciator position, and a test over the emulated RAM registers.
/// </summary>
public sealed record ModeBit(int StatusBit,
                             (int Position, int Bit, byte Code)? Annunciator,
                             Func<byte[][], bool> IsSet)
{
    /// <summary>HP-15C complex mode.</summary>
    public static readonly ModeBit Hp15cComplex = new(
        3, (10, 8, 1),
        ram => ram[21][13] != 12 || ram[21][12] != 0);

    /// <summary>HP-16C float mode.</summary>
    public static readonly ModeBit Hp16cFloat = new(10, null, ram => ram[6][13] == 12);
}

/// <summary>
/// Data registers read from a calculator, keyed by address.
/// </summary>
public sealed class ProgramContent
{
    /// <summary>
    /// Holds only the registers that were read. Digits hands back a fresh 14-zero array for a
    /// missing address, but for a present one it returns the stored array itself, so writing into
    /// it changes the register.
    /// </summary>
    public Dictionary<int, byte[]> Registers { get; } = new();

    /// <summary>The 14 digits of a data register; a blank one reads as zeros.</summary>
    public byte[] Digits(int address) => Registers.TryGetValue(address, out var digits) ? digits : new byte[14];
}

/// <summary>
/// One program step as its keystroke codes.
/// </summary>
public sealed record ProgramStep(string[] Codes)
{
    /// <summary>The keystroke codes joined in listing order.</summary>
    public string Text => string.Join(' ', Codes);
}

/// <summary>
/// A calculator's key-name table: keystroke code to label. Per calculator because
/// the same code names different keys (<c>16</c> is <c>CHS</c> on the HP-12C but
/// <c>MATRIX</c> after f on the HP-15C). The primary keys are mode-independent; f/g
/// secondaries are separate tables.
/// </summary>
public sealed class KeyNames
{
    /// <summary>
    /// Labels for unprefixed keys and for codes read as operands. WithDigits fills in the digits
    /// 0-9 for each calculator below.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Primary { get; init; }
    /// <summary>
    /// Looked up with the code that follows a 42 (f) prefix. A code missing here is listed as "f"
    /// plus the raw code.
    /// </summary>
    public required IReadOnlyDictionary<string, string> F { get; init; }
    /// <summary>
    /// Looked up with the code that follows a 43 (g) prefix. It is empty on the HP-10C, so every g
    /// step there lists as "g" plus the code.
    /// </summary>
    public required IReadOnlyDictionary<string, string> G { get; init; }

    /// <summary>Operand labels that differ from the primary labels; listing prefers these.</summary>
    public IReadOnlyDictionary<string, string> Operands { get; init; } = new Dictionary<string, string>();

    /// <summary>Short operand labels where instruction operands reuse key codes
    /// with a different meaning.</summary>
    private static readonly Dictionary<string, string> OperandNames = new()
    {
        ["11"] = "A", ["12"] = "B", ["13"] = "C", ["14"] = "D", ["15"] = "E",
        ["24"] = "(i)", ["25"] = "I", ["40"] = "+", ["30"] = "−", ["20"] = "×", ["10"] = "÷", ["36"] = "RAN#",
    };

    /// <summary>
    /// An executed step's code sequence as text — primary keys use their primary
    /// labels, <c>f</c>/<c>g</c> prefixes their gold/blue labels. A prefixed
    /// <c>22</c> step's operand uses its primary label.
    /// </summary>
    public string Mnemonic(ProgramStep step)
    {
        // The array is only read and never changed; the recursion below passes a copy.
        var codes = step.Codes;
        // A leading "u" is taken off and the rest is listed after "u ", so ["u","42","21","11"] on
        // the HP-15C gives "u LBL A".
        if (codes.Length > 0 && codes[0] == "u")
        {
            return "u " + Mnemonic(new ProgramStep(codes.Skip(1).ToArray()));
        }
        // Checked after the "u" strip, so a step that is only "u" lists as "u " with a trailing
        // space.
        if (codes.Length == 0)
        {
            return "";
        }
        var parts = new List<string>();
        IEnumerable<string> rest;
        // A prefix needs a following code to look up. A lone "42" falls to the primary branch and,
        // not being a Primary key, lists as "42".
        if ((codes[0] == "42" || codes[0] == "43") && codes.Length > 1)
        {
            var prefix = codes[0] == "42" ? "f" : "g";
            var table = codes[0] == "42" ? F : G;
            // The prefix code and its key merge into one label; for example 42 21 on the HP-15C
            // becomes "LBL".
            parts.Add(table.TryGetValue(codes[1], out var named) ? named : $"{prefix} {codes[1]}");
            rest = codes.Skip(2);
        }
        else
        {
            // Unknown primary codes are kept as raw text, so the listing never drops a code.
            parts.Add(Primary.TryGetValue(codes[0], out var named) ? named : codes[0]);
            rest = codes.Skip(1);
        }
        // Only an exact three-code f/g step whose second code is 22 uses this flag. For example,
        // HP-15C ["42","22","23"] lists as "HYP SIN" and not "HYP DIM", because the operand reads
        // from Primary and skips the Operands table.
        var fKeyLabels = codes.Length == 3 && codes[1] == "22" && (codes[0] == "42" || codes[0] == "43");
        // Set just after a 48 code is labelled, so that the next one-character code is joined onto
        // that label.
        var sawF = false;
        foreach (var code in rest)
        {
            // Operand codes are two characters and digits are one, so a digit right after a 48 is
            // a decimal register. For example, ["45","48","1"] on the HP-15C gives "RCL ." then
            // "RCL .1".
            if (sawF && code.Length == 1 && parts.Count > 0) // digit appended after a decimal point
            {
                parts[^1] += code;
                // Cleared so that a second digit after the 48 becomes its own part and is not
                // joined on as well.
                sawF = false;
            }
            else
            {
                // A 48 code itself is still labelled in the else branch (usually "."); only the
                // code after it can be joined.
                sawF = code == "48";
                string? label;
                if (fKeyLabels)
                {
                    label = Primary.GetValueOrDefault(code);
                }
                else
                {
                    // The lookup order lets a calculator override the shared names. On the HP-12C,
                    // operand 11 reads "n" from Operands before the shared "A". On the HP-16C, 31
                    // reads "(i)" and not the primary "R/S".
                    label = Operands.GetValueOrDefault(code)
                            ?? OperandNames.GetValueOrDefault(code)
                            ?? Primary.GetValueOrDefault(code);
                }
                // A code with no label in any table is kept as the raw code.
                parts.Add(label ?? code);
            }
        }
        // Parts are single-space separated; multi-word labels such as "CLEAR REG" keep their own
        // spaces.
        return string.Join(' ', parts);
    }

    /// <summary>Digit labels 0-9.</summary>
    private static Dictionary<string, string> WithDigits(Dictionary<string, string> primary)
    {
        // Writes into the given dictionary and returns that same instance. Any key "0" to "9"
        // already in the initializer is overwritten with the plain digit.
        for (var d = 0; d <= 9; d++)
        {
            primary[$"{d}"] = $"{d}";
        }
        return primary;
    }

    /// <summary>
    /// HP-10C tables. It has no g prefix, so G is empty.
    /// </summary>
    public static readonly KeyNames Hp10c = new()
    {
        Primary = WithDigits(new()
        {
            ["11"] = "√x", ["12"] = "eˣ", ["13"] = "10ˣ", ["14"] = "yˣ", ["15"] = "1/x",
            ["16"] = "CHS", ["10"] = "÷", ["21"] = "%",
            ["22"] = "GTO", ["23"] = "SIN", ["24"] = "COS", ["25"] = "TAN", ["26"] = "EEX",
            ["20"] = "×", ["31"] = "R/S", ["32"] = "SST", ["33"] = "R↓", ["34"] = "x⇄y", ["35"] = "CLx",
            ["36"] = "ENTER", ["30"] = "−", ["44"] = "STO", ["45"] = "RCL", ["48"] = ".", ["49"] = "Σ+",
            ["40"] = "+",
        }),
        F = new Dictionary<string, string>()
        {
            ["11"] = "x²", ["12"] = "LN", ["13"] = "LOG", ["14"] = "→H.MS", ["15"] = "→H", ["16"] = "π",
            ["4"] = "DEG", ["5"] = "RAD", ["6"] = "GRD", ["7"] = "FIX", ["8"] = "SCI", ["9"] = "ENG",
            ["10"] = "x≤y",
            ["21"] = "→R", ["22"] = "→P", ["23"] = "SIN⁻¹", ["24"] = "COS⁻¹", ["25"] = "TAN⁻¹", ["26"] = "x!",
            ["20"] = "x=0",
            ["31"] = "PSE", ["34"] = "CLEAR REG", ["36"] = "LSTx", ["30"] = "→RAD", ["40"] = "→DEG",
            ["1"] = "x̂,r", ["2"] = "ŷ,r", ["3"] = "L.R.", ["0"] = "x̄", ["48"] = "s", ["49"] = "Σ−",
            ["44"] = "INT", ["45"] = "FRAC",
        },
        G = new Dictionary<string, string>(),
    };

    /// <summary>
    /// HP-11C tables. Operand codes such as 11 to 15, 24 and 25 resolve through the shared operand
    /// names, since this instance sets no Operands.
    /// </summary>
    public static readonly KeyNames Hp11c = new()
    {
        Primary = WithDigits(new()
        {
            ["11"] = "√x", ["12"] = "eˣ", ["13"] = "10ˣ", ["14"] = "yˣ", ["15"] = "1/x",
            ["16"] = "CHS", ["10"] = "÷", ["21"] = "SST",
            ["22"] = "GTO", ["23"] = "SIN", ["24"] = "COS", ["25"] = "TAN", ["26"] = "EEX",
            ["20"] = "×", ["31"] = "R/S", ["32"] = "GSB", ["33"] = "R↓", ["34"] = "x⇄y", ["35"] = "←",
            ["36"] = "ENTER", ["30"] = "−", ["44"] = "STO", ["45"] = "RCL", ["48"] = ".", ["49"] = "Σ+",
            ["40"] = "+",
        }),
        F = new Dictionary<string, string>()
        {
            ["11"] = "A", ["12"] = "B", ["13"] = "C", ["14"] = "D", ["15"] = "E", ["16"] = "π",
            ["7"] = "FIX", ["8"] = "SCI", ["9"] = "ENG", ["10"] = "x≤y",
            ["21"] = "LBL", ["22"] = "HYP", ["23"] = "x⇄(i)", ["24"] = "(i)", ["25"] = "I", ["26"] = "→R",
            ["4"] = "x⇄I", ["5"] = "DSE", ["6"] = "ISG", ["20"] = "x>y",
            ["31"] = "PSE", ["32"] = "CLΣ", ["33"] = "CLPRGM", ["34"] = "CLREG", ["35"] = "CLPREFIX",
            ["36"] = "RAN#", ["1"] = "Py,x", ["2"] = "→H.MS", ["3"] = "→RAD", ["30"] = "x≠y",
            ["44"] = "FRAC", ["45"] = "USER",
            ["0"] = "x!", ["48"] = "ŷ,r", ["49"] = "L.R.",
            ["40"] = "x=y",
        },
        G = new Dictionary<string, string>()
        {
            ["11"] = "x²", ["12"] = "LN", ["13"] = "LOG", ["14"] = "%", ["15"] = "Δ%", ["16"] = "ABS",
            ["7"] = "DEG", ["8"] = "RAD", ["9"] = "GRD", ["10"] = "x<0",
            ["21"] = "BST", ["22"] = "HYP⁻¹", ["23"] = "SIN⁻¹", ["24"] = "COS⁻¹", ["25"] = "TAN⁻¹", ["26"] = "→P",
            ["4"] = "SF", ["5"] = "CF", ["6"] = "F?", ["20"] = "x>0",
            ["31"] = "P/R", ["32"] = "RTN", ["33"] = "R↑", ["34"] = "RND", ["35"] = "CLx", ["36"] = "LSTx",
            ["1"] = "Cy,x", ["2"] = "→H", ["3"] = "→DEG", ["30"] = "x≠0",
            ["44"] = "INT", ["45"] = "MEM",
            ["0"] = "x̄", ["48"] = "s", ["49"] = "Σ−",
            ["40"] = "x=0",
        },
    };

    /// <summary>
    /// HP-12C tables. F starts from "FIX 0" to "FIX 9" for the digit codes and then adds the
    /// entries listed inside the braces, so f 4 lists as "FIX 4". Its Operands keep the financial
    /// labels, so that 11 to 15 do not read as A to E.
    /// </summary>
    public static readonly KeyNames Hp12c = new()
    {
        Primary = WithDigits(new()
        {
            ["11"] = "n", ["12"] = "i", ["13"] = "PV", ["14"] = "PMT", ["15"] = "FV",
            ["16"] = "CHS", ["10"] = "÷", ["21"] = "yˣ", ["22"] = "1/x", ["23"] = "%T", ["24"] = "Δ%", ["25"] = "%",
            ["26"] = "EEX",
            ["20"] = "×", ["31"] = "R/S", ["32"] = "SST", ["33"] = "R↓", ["34"] = "x⇄y", ["35"] = "CLx",
            ["36"] = "ENTER", ["30"] = "−", ["44"] = "STO", ["45"] = "RCL", ["48"] = ".", ["49"] = "Σ+",
            ["40"] = "+",
        }),
        F = new Dictionary<string, string>(Enumerable.Range(0, 10).ToDictionary(d => $"{d}", d => $"FIX {d}"))
        {
            ["11"] = "AMORT", ["12"] = "INT", ["13"] = "NPV", ["14"] = "RND", ["15"] = "IRR",
            ["21"] = "PRICE", ["22"] = "YTM", ["23"] = "SL", ["24"] = "SOYD", ["25"] = "DB",
            ["31"] = "P/R", ["32"] = "CLEAR Σ", ["33"] = "CLEAR PRGM", ["34"] = "CLEAR FIN", ["35"] = "CLEAR REG",
            ["36"] = "CLEAR PREFIX", ["48"] = "SCI",
        },
        G = new Dictionary<string, string>()
        {
            ["11"] = "12×", ["12"] = "12÷", ["13"] = "CFo", ["14"] = "CFj", ["15"] = "Nj", ["16"] = "DATE",
            ["7"] = "BEG", ["8"] = "END", ["9"] = "MEM",
            ["21"] = "√x", ["22"] = "eˣ", ["23"] = "LN", ["24"] = "FRAC", ["25"] = "INTG", ["26"] = "ΔDYS",
            ["4"] = "D.MY", ["5"] = "M.DY", ["6"] = "x̄w",
            ["31"] = "PSE", ["32"] = "BST", ["33"] = "GTO", ["34"] = "x≤y", ["35"] = "x=0", ["36"] = "LSTx",
            ["1"] = "x̂,r", ["2"] = "ŷ,r", ["3"] = "n!",
            ["0"] = "x̄", ["48"] = "s", ["49"] = "Σ−",
        },
        Operands = new Dictionary<string, string>()
        {
            // key codes the instructions repurpose as operands
            ["11"] = "n", ["12"] = "i", ["13"] = "PV", ["14"] = "PMT", ["15"] = "FV", ["43"] = "g",
        },
    };

    /// <summary>
    /// HP-15C tables. Its Operands map 16, 23 and 26 to the f-shifted matrix labels, so these codes
    /// read that way in operand position. A three-code f/g 22 step still takes primary labels for
    /// its operand.
    /// </summary>
    public static readonly KeyNames Hp15c = new()
    {
        Primary = WithDigits(new()
        {
            ["11"] = "√x", ["12"] = "eˣ", ["13"] = "10ˣ", ["14"] = "yˣ", ["15"] = "1/x",
            ["16"] = "CHS", ["10"] = "÷", ["21"] = "SST",
            ["22"] = "GTO", ["23"] = "SIN", ["24"] = "COS", ["25"] = "TAN", ["26"] = "EEX",
            ["20"] = "×", ["31"] = "R/S", ["32"] = "GSB", ["33"] = "R↓", ["34"] = "x⇄y", ["35"] = "←",
            ["36"] = "ENTER", ["30"] = "−", ["44"] = "STO", ["45"] = "RCL", ["48"] = ".", ["49"] = "Σ+",
            ["40"] = "+",
        }),
        F = new Dictionary<string, string>()
        {
            ["11"] = "A", ["12"] = "B", ["13"] = "C", ["14"] = "D", ["15"] = "E", ["16"] = "MATRIX",
            ["7"] = "FIX", ["8"] = "SCI", ["9"] = "ENG", ["10"] = "SOLVE",
            ["21"] = "LBL", ["22"] = "HYP", ["23"] = "DIM", ["24"] = "(i)", ["25"] = "I", ["26"] = "RESULT",
            ["4"] = "x⇄", ["5"] = "DSE", ["6"] = "ISG", ["20"] = "∫xy",
            ["31"] = "PSE", ["32"] = "CLEAR Σ", ["33"] = "CLEAR PRGM", ["34"] = "CLEAR REG", ["35"] = "CLEAR PREFIX",
            ["36"] = "RAN#", ["1"] = "→R", ["2"] = "→H.MS", ["3"] = "→RAD", ["30"] = "Re⇄Im",
            ["44"] = "FRAC", ["45"] = "USER",
            ["0"] = "x!", ["48"] = "ŷ,r", ["49"] = "L.R.",
            ["40"] = "Py,x",
        },
        G = new Dictionary<string, string>()
        {
            ["11"] = "x²", ["12"] = "LN", ["13"] = "LOG", ["14"] = "%", ["15"] = "Δ%", ["16"] = "ABS",
            ["7"] = "DEG", ["8"] = "RAD", ["9"] = "GRD", ["10"] = "x≤y",
            ["21"] = "BST", ["22"] = "HYP⁻¹", ["23"] = "SIN⁻¹", ["24"] = "COS⁻¹", ["25"] = "TAN⁻¹", ["26"] = "π",
            ["4"] = "SF", ["5"] = "CF", ["6"] = "F?", ["20"] = "x=0",
            ["31"] = "P/R", ["32"] = "RTN", ["33"] = "R↑", ["34"] = "RND", ["35"] = "CLx", ["36"] = "LSTx",
            ["1"] = "→P", ["2"] = "→H", ["3"] = "→DEG", ["30"] = "TEST",
            ["44"] = "INT", ["45"] = "MEM",
            ["0"] = "x̄", ["48"] = "s", ["49"] = "Σ−",
            ["40"] = "Cy,x",
        },
        Operands = new Dictionary<string, string>()
        {
            // instruction operands reusing key codes
            ["16"] = "MATRIX", ["23"] = "DIM", ["26"] = "RESULT", ["43"] = "g",
        },
    };

    /// <summary>
    /// HP-16C tables. The hex digit keys A to F are primary codes as well as F and G keys, and its
    /// Operands make 31 and 32 read "(i)" and "I" as operands.
    /// </summary>
    public static readonly KeyNames Hp16c = new()
    {
        Primary = WithDigits(new()
        {
            ["10"] = "÷", ["21"] = "GSB", ["22"] = "GTO", ["23"] = "HEX", ["24"] = "DEC", ["25"] = "OCT", ["26"] = "BIN",
            ["20"] = "×", ["31"] = "R/S", ["32"] = "SST", ["33"] = "R↓", ["34"] = "x⇄y", ["35"] = "BSP",
            ["36"] = "ENTER", ["30"] = "−", ["44"] = "STO", ["45"] = "RCL", ["48"] = ".", ["49"] = "CHS",
            ["40"] = "+", ["A"] = "A", ["B"] = "B", ["C"] = "C", ["D"] = "D", ["E"] = "E", ["F"] = "F",
        }),
        F = new Dictionary<string, string>()
        {
            ["A"] = "SL", ["B"] = "SR", ["C"] = "RL", ["D"] = "RR", ["E"] = "RLn", ["F"] = "RRn",
            ["7"] = "MASKL", ["8"] = "MASKR", ["9"] = "RMD", ["10"] = "XOR",
            ["21"] = "x⇄(i)", ["22"] = "x⇄I", ["23"] = "SHOW HEX", ["24"] = "SHOW DEC", ["25"] = "SHOW OCT",
            ["26"] = "SHOW BIN",
            ["4"] = "SB", ["5"] = "CB", ["6"] = "B?", ["20"] = "AND",
            ["31"] = "(i)", ["32"] = "I", ["33"] = "CLEAR PRGM", ["34"] = "CLEAR REG",
            ["35"] = "CLEAR PREFIX", ["36"] = "WINDOW",
            ["1"] = "1's", ["2"] = "2's", ["3"] = "UNSGN", ["30"] = "NOT",
            ["44"] = "WSIZE", ["45"] = "FLOAT",
            ["0"] = "MEM", ["48"] = "STATUS", ["49"] = "EEX",
            ["40"] = "OR",
        },
        G = new Dictionary<string, string>()
        {
            ["A"] = "LJ", ["B"] = "ASR", ["C"] = "RLC", ["D"] = "RRC", ["E"] = "RLCn", ["F"] = "RRCn",
            ["7"] = "#B", ["8"] = "ABS", ["9"] = "DBLR", ["10"] = "DBL÷",
            ["21"] = "RTN", ["22"] = "LBL", ["23"] = "DSZ", ["24"] = "ISZ", ["25"] = "√x", ["26"] = "1/x",
            ["4"] = "SF", ["5"] = "CF", ["6"] = "F?", ["20"] = "DBL×",
            ["31"] = "P/R", ["32"] = "BST", ["33"] = "R↑", ["34"] = "PSE", ["35"] = "CLx", ["36"] = "LSTx",
            ["1"] = "x≤y", ["2"] = "x<0", ["3"] = "x>y", ["30"] = "x>0",
            ["44"] = "<", ["45"] = ">", ["0"] = "x≠y", ["48"] = "x≠0", ["49"] = "x=y",
            ["40"] = "x=0",
        },
        Operands = new Dictionary<string, string>()
        {
            ["31"] = "(i)", ["32"] = "I",
        },
    };
}
