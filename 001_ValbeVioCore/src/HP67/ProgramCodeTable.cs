/*
 * Maps HP‑67 program codes (bytes) both ways: to and from mnemonic text, and to and from the
 * key-code text a listout prints. The constructor builds every lookup index once, from a mnemonic
 * map, an alias map and a semicolon- or newline-separated key-code table. CodeFor first tries an
 * exact spelling, then a case-folded spelling that only one code uses; a '#' prefix gives a raw
 * hex code. MnemonicFor and CodeFor round-trip, including codes with no mnemonic. Hp67 is the
 * shared table built from BuildHp67 and the key-code string.
 */
namespace ValbeVio.HP67;

/// <summary>The HP‑67 program codes: the mnemonic and the key codes of every code,
/// and the lookups back from either of them.</summary>
public sealed class ProgramCodeTable
{
    /// <summary>Canonical mnemonic of every code, keys as byte 0..255.</summary>
    public IReadOnlyDictionary<byte, string> Mnemonics { get; }

    /// <summary>The key codes ("23 00") that the listout prints for every code
    /// that has them.</summary>
    public IReadOnlyDictionary<byte, string> KeyCodes { get; }

    /// <summary>
    /// Exact spelling to code, for canonical mnemonics and aliases alike.
    /// </summary>
    private readonly Dictionary<string, byte> exact = new();
    /// <summary>
    /// Upper-cased spelling to code, holding only spellings that fold to a single code.
    /// </summary>
    private readonly Dictionary<string, byte> ignoringCase = new();
    /// <summary>
    /// Key-code text such as "23 00" to code, with the same single-space spacing that Parse in
    /// ProgramLibrary produces.
    /// </summary>
    private readonly Dictionary<string, byte> codesByKeyCode = new();

    public ProgramCodeTable(
        Dictionary<byte, string> mnemonics,
        Dictionary<string, byte> aliases,
        string keyCodeTable)
    {
        Mnemonics = mnemonics;

        // Exact spellings first, then the ignore-case index.
        foreach (var (code, text) in mnemonics)
            exact.TryAdd(text, code);
        // TryAdd keeps the canonical mnemonic when an alias has the same spelling, so an alias can
        // never take over a mnemonic's code.
        foreach (var (text, code) in aliases)
            exact.TryAdd(text, code);

        // Every code that each upper-cased spelling could mean is collected here, so that case
        // clashes can be detected before anything goes into the ignore-case index.
        var byFolded = new Dictionary<string, List<byte>>();
        foreach (var (code, text) in mnemonics.Select(p => (p.Key, p.Value))
                                              .Concat(aliases.Select(p => (p.Value, p.Key))))
        {
            var folded = text.ToUpperInvariant();
            if (!byFolded.TryGetValue(folded, out var codes))
                byFolded[folded] = codes = [];
            codes.Add(code);
        }
        foreach (var (folded, codes) in byFolded)
        {
            // Spellings that fold together are left out. For example, "GSB a" (0xAA) and "GSB A"
            // (0xBA) both fold to "GSB A", so "gsb A" matches neither. "sin" folds to "SIN", which
            // only 0x0A uses, so it resolves.
            if (codes.Count == 1)
                ignoringCase[folded] = codes[0];
        }

        // One "code key codes" entry per code, in any order.
        var keyCodes = new Dictionary<byte, string>();
        // Entries may be split by ';' or by line breaks, and empty pieces are dropped, so the
        // table's layout across lines does not matter.
        foreach (var line in keyCodeTable.Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The first field is the code in hex and the rest are the key codes; "58 35 71 00"
            // gives code 0x58 with "35 71 00". Entries with a single field or a non-hex first
            // field are skipped silently, and a later entry for the same code replaces an earlier
            // one.
            if (fields.Length >= 2 && byte.TryParse(fields[0], System.Globalization.NumberStyles.HexNumber, null, out var k))
                keyCodes[k] = string.Join(' ', fields.Skip(1));
        }
        KeyCodes = keyCodes;
        // If two codes ever shared the same key text, only the first one enumerated would be found
        // by CodeForKeyCodes.
        foreach (var (code, keys) in keyCodes)
            codesByKeyCode.TryAdd(keys, code);
    }

    /// <summary>"R/S", "#D5", …  →  code 0..255, or null when the mnemonic is unknown.
    /// Runs of whitespace count as one space; the case is ignored where that is
    /// unambiguous.</summary>
    public byte? CodeFor(string mnemonic)
    {
        // Splitting on null separators breaks on any whitespace, so "STO  +   3" becomes "STO + 3"
        // before the lookups.
        var trimmed = string.Join(' ', mnemonic.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A '#' spelling never falls through to the mnemonic lookups. "#D5" gives 0xD5, while "#"
        // alone or "#1FF" fails to parse as a byte and gives null.
        if (trimmed.StartsWith('#'))
        {
            return byte.TryParse(trimmed[1..], System.Globalization.NumberStyles.HexNumber, null, out var raw)
                ? raw
                : null;
        }
        if (exact.TryGetValue(trimmed, out var code)) return code;
        // Reached only when no exact spelling matches; an ambiguous folded spelling has no entry
        // here and so gives null.
        return ignoringCase.TryGetValue(trimmed.ToUpperInvariant(), out var folded) ? folded : null;
    }

    /// <summary>"23 00" → code, or null when no code has these key codes.</summary>
    public byte? CodeForKeyCodes(string text) =>
        codesByKeyCode.TryGetValue(text, out var code) ? code : null;

    /// <summary>
    /// Only exactly two ASCII digits count, so "23" is a key-code token but "2", "A1" and "123" are
    /// not; the first other word starts the mnemonic.
    /// </summary>
    public static bool IsKeyCodeToken(string word) =>
        word.Length == 2 && word.All(char.IsAsciiDigit);

    /// <summary>
    /// A code with no mnemonic, such as 0x4F, prints as "#4F", which CodeFor reads back as 0x4F.
    /// </summary>
    public string MnemonicFor(byte code) =>
        Mnemonics.TryGetValue(code, out var text) ? text : $"#{code:X2}";

    /// <summary>The HP‑67 mnemonic table.</summary>
    private static Dictionary<byte, string> BuildHp67()
    {
        var map = new Dictionary<byte, string>();

        // 0..9, DSP n, RCL n, STO n, STO/n/-/+/*, GSB n, GTO n, LBL n.
        for (var n = 0; n < 10; n++)
        {
            // Each instruction family takes one row of sixteen codes, with the digit n in the low
            // nibble; for example, RCL 3 is 0x73.
            map[(byte)(0x10 + n)] = $"{n}";
            map[(byte)(0x60 + n)] = $"DSP {n}";
            map[(byte)(0x70 + n)] = $"RCL {n}";
            map[(byte)(0x80 + n)] = $"STO / {n}";
            map[(byte)(0x90 + n)] = $"STO {n}";
            map[(byte)(0xA0 + n)] = $"STO - {n}";
            map[(byte)(0xB0 + n)] = $"GSB {n}";
            map[(byte)(0xC0 + n)] = $"STO + {n}";
            map[(byte)(0xD0 + n)] = $"GTO {n}";
            map[(byte)(0xE0 + n)] = $"STO * {n}";
            map[(byte)(0xF0 + n)] = $"LBL {n}";
        }
        // Codes 0xnA to 0xnE in a row hold the label letters. Lower-case labels sit in the row
        // just below their upper-case form, so "GSB a" is 0xAA and "GSB A" is 0xBA.
        var letters = new[] { "A", "B", "C", "D", "E" };
        var lower = new[] { "a", "b", "c", "d", "e" };
        for (var n = 0; n < 5; n++)
        {
            map[(byte)(0x7A + n)] = "RCL " + letters[n];
            map[(byte)(0x9A + n)] = "STO " + letters[n];
            map[(byte)(0xAA + n)] = "GSB " + lower[n];
            map[(byte)(0xBA + n)] = "GSB " + letters[n];
            map[(byte)(0xCA + n)] = "GTO " + lower[n];
            map[(byte)(0xDA + n)] = "GTO " + letters[n];
            map[(byte)(0xEA + n)] = "LBL " + lower[n];
            map[(byte)(0xFA + n)] = "LBL " + letters[n];
        }
        // Flag operations only take n from 0 to 3, filling 0x58–0x5B, 0x6A–0x6D and 0x8A–0x8D.
        for (var n = 0; n < 4; n++)
        {
            map[(byte)(0x58 + n)] = $"F? {n}";
            map[(byte)(0x6A + n)] = $"CF {n}";
            map[(byte)(0x8A + n)] = $"SF {n}";
        }

        // The remaining one-byte codes.
        foreach (var (code, text) in new Dictionary<byte, string>
        {
            [0x00] = "R/S", [0x01] = "1/x", [0x02] = "x^2", [0x03] = "SQRT", [0x04] = "%",
            [0x05] = "E+", [0x06] = "Y^X", [0x07] = "LN", [0x08] = "e^x", [0x09] = "->P",
            [0x0A] = "SIN", [0x0B] = "COS", [0x0C] = "TAN", [0x0D] = "->R", [0x0E] = "RTN",
            [0x0F] = "RCL E+",
            [0x1A] = ".", [0x1B] = "ENTER", [0x1C] = "CHS", [0x1D] = "EEX", [0x1E] = "/",
            [0x20] = "PAUSE", [0x21] = "N!", [0x22] = "/x", [0x23] = "s", [0x24] = "%CH",
            [0x25] = "E-", [0x26] = "ABS", [0x27] = "LOG", [0x28] = "10^x", [0x29] = "INT",
            [0x2A] = "SIN-1", [0x2B] = "COS-1", [0x2C] = "TAN-1", [0x2D] = "FRAC", [0x2E] = "RND",
            [0x30] = "X<>Y", [0x31] = "ROLL", [0x32] = "CLX", [0x33] = "ENG", [0x34] = "FIX",
            [0x35] = "-X-", [0x36] = "SCI", [0x37] = "+", [0x38] = "-", [0x39] = "*", [0x3A] = "D->R", [0x3B] = "R->D",
            [0x3C] = "->H.MS", [0x3D] = "->H", [0x3E] = "STO (i)", [0x3F] = "RCL (i)",
            [0x40] = "H.MS+", [0x41] = "SPC", [0x42] = "STK", [0x43] = "LASTX", [0x44] = "W/DATA",
            [0x45] = "MERGE", [0x46] = "X<>I", [0x47] = "ROLL UP", [0x48] = "PI",
            [0x49] = "DEG", [0x4A] = "RAD", [0x4B] = "GRD", [0x4C] = "P<>S", [0x4D] = "CLREG", [0x4E] = "REG",
            [0x50] = "x!=y", [0x51] = "x=y", [0x52] = "x>y", [0x53] = "x!=0", [0x54] = "x=0",
            [0x55] = "x>0", [0x56] = "x<0", [0x57] = "x<=y",
            [0x5C] = "ISZ I", [0x5D] = "ISZ (i)", [0x5E] = "DSZ I", [0x5F] = "DSZ (i)", [0x6F] = "DSP (i)",
            [0x7F] = "RCL I", [0x8F] = "STO / (i)", [0x9F] = "STO I", [0xAF] = "STO - (i)",
            [0xBF] = "GSB (i)", [0xCF] = "STO + (i)", [0xDF] = "GTO (i)", [0xEF] = "STO * (i)",
        })
            map[code] = text;
        return map;
    }

    /// <summary>
    /// Built once during static initialisation. The aliases give 0x09 and 0x0D a second accepted
    /// spelling, while MnemonicFor still prints "-&gt;P" and "-&gt;R".
    /// </summary>
    public static readonly ProgramCodeTable Hp67 = new(
        mnemonics: BuildHp67(),
        aliases: new() { ["R->P"] = 0x09, ["P->R"] = 0x0D },
        // Every code in hex, then the key codes the listout prints for it.
        keyCodeTable:
            """
            00 84; 01 35 62; 02 32 54; 03 31 54; 04 31 82; 05 21
            06 35 63; 07 31 52; 08 32 52; 09 32 72; 0A 31 62; 0B 31 63
            0C 31 64; 0D 31 72; 0E 35 22; 0F 34 21; 10 00; 11 01
            12 02; 13 03; 14 04; 15 05; 16 06; 17 07
            18 08; 19 09; 1A 83; 1B 41; 1C 42; 1D 43
            1E 81; 20 35 72; 21 35 81; 22 31 21; 23 32 21; 24 32 82
            25 35 21; 26 35 64; 27 31 53; 28 32 53; 29 31 83; 2A 32 62
            2B 32 63; 2C 32 64; 2D 32 83; 2E 31 24; 30 35 52; 31 35 53
            32 44; 33 35 23; 34 31 23; 35 31 84; 36 32 23; 37 61
            38 51; 39 71; 3A 32 73; 3B 31 73; 3C 32 74; 3D 31 74
            3E 33 24; 3F 34 24; 40 35 83; 41 35 84; 42 32 84; 43 35 82
            44 31 41; 45 32 41; 46 35 24; 47 35 54; 48 35 73; 49 35 41
            4A 35 42; 4B 35 43; 4C 31 42; 4D 31 43; 4E 35 74; 50 32 61
            51 32 51; 52 32 81; 53 31 61; 54 31 51; 55 31 81; 56 31 71
            57 32 71; 58 35 71 00; 59 35 71 01; 5A 35 71 02; 5B 35 71 03; 5C 31 34
            5D 32 34; 5E 31 33; 5F 32 33; 60 23 00; 61 23 01; 62 23 02
            63 23 03; 64 23 04; 65 23 05; 66 23 06; 67 23 07; 68 23 08
            69 23 09; 6A 35 61 00; 6B 35 61 01; 6C 35 61 02; 6D 35 61 03; 6F 23 24
            70 34 00; 71 34 01; 72 34 02; 73 34 03; 74 34 04; 75 34 05
            76 34 06; 77 34 07; 78 34 08; 79 34 09; 7A 34 11; 7B 34 12
            7C 34 13; 7D 34 14; 7E 34 15; 7F 35 34; 80 33 81 00; 81 33 81 01
            82 33 81 02; 83 33 81 03; 84 33 81 04; 85 33 81 05; 86 33 81 06; 87 33 81 07
            88 33 81 08; 89 33 81 09; 8A 35 51 00; 8B 35 51 01; 8C 35 51 02; 8D 35 51 03
            8F 33 81 24; 90 33 00; 91 33 01; 92 33 02; 93 33 03; 94 33 04
            95 33 05; 96 33 06; 97 33 07; 98 33 08; 99 33 09; 9A 33 11
            9B 33 12; 9C 33 13; 9D 33 14; 9E 33 15; 9F 35 33; A0 33 51 00
            A1 33 51 01; A2 33 51 02; A3 33 51 03; A4 33 51 04; A5 33 51 05; A6 33 51 06
            A7 33 51 07; A8 33 51 08; A9 33 51 09; AA 32 22 11; AB 32 22 12; AC 32 22 13
            AD 32 22 14; AE 32 22 15; AF 33 51 24; B0 31 22 00; B1 31 22 01; B2 31 22 02
            B3 31 22 03; B4 31 22 04; B5 31 22 05; B6 31 22 06; B7 31 22 07; B8 31 22 08
            B9 31 22 09; BA 31 22 11; BB 31 22 12; BC 31 22 13; BD 31 22 14; BE 31 22 15
            BF 31 22 24; C0 33 61 00; C1 33 61 01; C2 33 61 02; C3 33 61 03; C4 33 61 04
            C5 33 61 05; C6 33 61 06; C7 33 61 07; C8 33 61 08; C9 33 61 09; CA 22 31 11
            CB 22 31 12; CC 22 31 13; CD 22 31 14; CE 22 31 15; CF 33 61 24; D0 22 00
            D1 22 01; D2 22 02; D3 22 03; D4 22 04; D5 22 05; D6 22 06
            D7 22 07; D8 22 08; D9 22 09; DA 22 11; DB 22 12; DC 22 13
            DD 22 14; DE 22 15; DF 22 24; E0 33 71 00; E1 33 71 01; E2 33 71 02
            E3 33 71 03; E4 33 71 04; E5 33 71 05; E6 33 71 06; E7 33 71 07; E8 33 71 08
            E9 33 71 09; EA 32 25 11; EB 32 25 12; EC 32 25 13; ED 32 25 14; EE 32 25 15
            EF 33 71 24; F0 31 25 00; F1 31 25 01; F2 31 25 02; F3 31 25 03; F4 31 25 04
            F5 31 25 05; F6 31 25 06; F7 31 25 07; F8 31 25 08; F9 31 25 09; FA 31 25 11
            FB 31 25 12; FC 31 25 13; FD 31 25 14; FE 31 25 15
            """);
}
