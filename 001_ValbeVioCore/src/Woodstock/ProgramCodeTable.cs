/*
 * Translates one-byte program codes to and from mnemonic text and key-code sequences, with two
 * ready tables built when the type is initialized. The constructor takes a code-to-mnemonic map,
 * optional extra spellings and a text of key-code entries. From these it builds an uppercase
 * mnemonic-to-code index, entering real mnemonics before aliases so they win a clash, and parses
 * the text into a code-to-keys map plus its reverse. CodeFor normalises spacing and case and
 * accepts '#' hex literals, and MnemonicFor falls back to that same '#XX' form for codes with no
 * mnemonic.
 */
using System.Globalization;
using System.Linq;

namespace ValbeVio.Woodstock;

public sealed class ProgramCodeTable
{
    /// <summary>
    /// The same dictionary the constructor received, not a copy, so later changes to it show here
    /// but not in the uppercase lookup built from it.
    /// </summary>
    public IReadOnlyDictionary<byte, String> Mnemonics { get; }

    public IReadOnlyDictionary<byte, String> KeyCodes { get; }

    /// <summary>
    /// Maps an uppercased mnemonic or alias to its code; when two spellings collide after
    /// uppercasing, the first one added keeps its code.
    /// </summary>
    private readonly Dictionary<string, byte> codes = new();

    /// <summary>
    /// Reverse of KeyCodes, keyed by the exact joined key text, so lookups here are case- and
    /// spacing-sensitive.
    /// </summary>
    private readonly Dictionary<string, byte> codesByKeyCode = new();

    public ProgramCodeTable(Dictionary<byte, string> mnemonics, Dictionary<string, byte> aliases, string keyCodeTable)
    {
        Mnemonics = mnemonics;

        // Mnemonics go in before aliases and TryAdd never overwrites, so an alias that uppercases
        // to an existing key is ignored.
        foreach (var (code, mnemonic) in mnemonics)
            this.codes.TryAdd(mnemonic.ToUpperInvariant(), code);
        // Aliases may be null, as the Hp25 table passes; an empty collection is used instead.
        foreach (var (mnemonic, code) in aliases ?? [])
            this.codes.TryAdd(mnemonic.ToUpperInvariant(), code);

        var keyCodes = new Dictionary<byte, string>();
        // Both ';' and line breaks end an entry; RemoveEmptyEntries drops the blanks that '\r\n'
        // pairs and trailing separators would leave.
        var lines = keyCodeTable.Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            // This local token array hides the field of the same name, which is why the
            // constructor reaches the field through this.
            var codes = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // An entry is kept only if it starts with a hex code and has at least one key token;
            // others are skipped silently. The rest is rejoined with single spaces, so '4B  22'
            // maps 0x4B to '22', and a later entry for the same code replaces an earlier one.
            if (codes.Length >= 2 && byte.TryParse(codes[0], NumberStyles.HexNumber, null, out var code))
                keyCodes[code] = string.Join(' ', codes.Skip(1));
        }

        KeyCodes = keyCodes;

        // If two codes share one key sequence, only one of them is kept in the reverse map.
        foreach (var (code, keyCode) in keyCodes)
            this.codesByKeyCode.TryAdd(keyCode, code);
    }

    /// <summary>
    /// Matches only the exact stored form, with tokens separated by single spaces as the
    /// constructor joined them: '23 41 00' can match but '23  41 00' cannot. Returns null when
    /// nothing matches.
    /// </summary>
    public byte? CodeForKeyCodes(string text)
    {
        return codesByKeyCode.TryGetValue(text, out var code)
            ? code
            : null;
    }

    /// <summary>
    /// True for exactly two characters where the first is a digit or '.' and the second a digit:
    /// '07' and '.3' pass, while '7', 'A1' and '123' fail.
    /// </summary>
    public static bool IsKeyCodeToken(string word) => word is [char d, char u] && (char.IsAsciiDigit(d) || d is '.') && char.IsAsciiDigit(u);

    public byte? CodeFor(string mnemonic)
    {
        // A null separator splits on any whitespace, so '  sto   +  3 ' becomes 'STO + 3' before
        // lookup.
        var word = string.Join(' ', mnemonic.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        // A '#' prefix means a hex literal and skips the table. '#1f' gives 0x1F, and '# 1F' also
        // parses because HexNumber allows surrounding white space. '#', '#100' and '#ZZ' give
        // null, with no fallback to the mnemonic lookup.
        if (word.StartsWith('#'))
        {
            var text = word[1..];
            return byte.TryParse(text, NumberStyles.HexNumber, null, out var code)
                ? code
                : null;
        }

        // Finds real mnemonics and aliases alike, since both were uppercased into one index.
        return codes.TryGetValue(word, out var found)
            ? found
            : null;
    }

    /// <summary>
    /// Unknown codes come back as '#' plus two uppercase hex digits; for example, 0xD6 in the Hp25
    /// table gives '#D6', which CodeFor parses back to 0xD6.
    /// </summary>
    public String MnemonicFor(byte code)
        => Mnemonics.TryGetValue(code, out var mnemonic)
            ? mnemonic
            : $"#{code:X2}";

    /// <summary>
    /// Fills the Hp25 codes in layers: generated ranges first, then a fixed list of single
    /// operations.
    /// </summary>
    private static Dictionary<byte, string> BuildHp25()
    {
        var mnemonics = new Dictionary<byte, string>();

        // Writes the register's two decimal digits as the two hex nibbles: register 37 is 3*16+7 =
        // 0x37, so GTO codes use low nibbles 0–9 of rows 0x00–0x49.
        for (var register = 0; register < 50; register++)
            mnemonics[(byte)((register / 10) * 16 + register % 10)] = $"GTO {register:D2}";
        for (var digit = 0; digit < 10; digit++)
        {
            mnemonics[(byte)(0x50 + digit)] = $"FIX {digit}";
            mnemonics[(byte)(0x60 + digit)] = $"SCI {digit}";
            mnemonics[(byte)(0x70 + digit)] = $"ENG {digit}";
            // Each setting and digit row keeps the digit in the low nibble: FIX 4 is 0x54 and
            // digit 4 is 0xC4.
            mnemonics[(byte)(0xc0 + digit)] = $"{digit}";
        }

        (int code, String mnemonic)[] indexedMemoryCodes =
        [
            (0xa, "STO"),
            (0xb, "RCL"),
            (0xc, "STO -"),
            (0xd, "STO +"),
            (0xe, "STO *"),
            (0xf, "STO /")
        ];
        // These use low nibbles A–F of rows 0x00–0x7F, beside GTO and the FIX/SCI/ENG rows that
        // use 0–9, so nothing is overwritten: register 3 with 'STO +' (0xd) is 3*16+13 = 0x3D,
        // 'STO + 3'.
        for (var register = 0; register < 8; register++)
        {
            foreach (var (code, mnemonic) in indexedMemoryCodes)
                mnemonics[(byte)(register * 16 + code)] = $"{mnemonic} {register}";
        }

        // Written after the generated ranges, so on a shared code these fixed entries would win;
        // codes left out, such as 0xD6 and 0xE6, have no mnemonic.
        foreach (var (code, mnemonic) in new Dictionary<byte, string>
                 {
                     [0xa0] = "->H.MS",
                     [0xa1] = "INT",
                     [0xa2] = "SQRT",
                     [0xa3] = "Y^X",
                     [0xa4] = "SIN",
                     [0xa5] = "COS",
                     [0xa6] = "TAN",
                     [0xa7] = "LN",
                     [0xa8] = "LOG",
                     [0xa9] = "->R",

                     [0xb0] = "->H",
                     [0xb1] = "FRAC",
                     [0xb2] = "x^2",
                     [0xb3] = "ABS",
                     [0xb4] = "SIN-1",
                     [0xb5] = "COS-1",
                     [0xb6] = "TAN-1",
                     [0xb7] = "e^x",
                     [0xb8] = "10^x",
                     [0xb9] = "->P",

                     [0xd0] = "x<y",
                     [0xd1] = "x>=y",
                     [0xd2] = "x!=y",
                     [0xd3] = "x=y",
                     [0xd4] = "LASTX",
                     [0xd5] = "PAUSE",
                     [0xd8] = "CLREG",
                     [0xd9] = "CLSTK",
                     [0xda] = "/x",
                     [0xdb] = "s",
                     [0xdc] = "E-",

                     [0xe0] = "x<0",
                     [0xe1] = "x>=0",
                     [0xe2] = "x!=0",
                     [0xe3] = "x=0",
                     [0xe4] = "PI",
                     [0xe5] = "NOP",
                     [0xe7] = "DEG",
                     [0xe8] = "RAD",
                     [0xe9] = "GRD",
                     [0xea] = "%",
                     [0xeb] = "1/x",
                     [0xec] = "g E+",

                     [0xf0] = "-",
                     [0xf1] = "+",
                     [0xf2] = "*",
                     [0xf3] = "/",
                     [0xf4] = ".",
                     [0xf5] = "R/S",
                     [0xf6] = "ENTER",
                     [0xf7] = "CHS",
                     [0xf8] = "EEX",
                     [0xf9] = "CLX",
                     [0xfa] = "X<>Y",
                     [0xfb] = "ROLL",
                     [0xfc] = "E+"
                 })
        {
            mnemonics[code] = mnemonic;
        }

        return mnemonics;
    }

    /// <summary>
    /// Extra spellings that CodeFor accepts but MnemonicFor never returns, such as 'x' and ':' for
    /// the '*' and '/' codes and the question-mark test forms.
    /// </summary>
    private static Dictionary<string, byte> BuildHp29Aliases()
    {
        var aliases = new Dictionary<string, byte>
        {
            ["x"] = 0x1d, [":"] = 0x1e, ["ENT"] = 0x01, ["LSTX"] = 0x2a,
            ["CLRG"] = 0x05, ["FRC"] = 0x31, ["PSE"] = 0x5c,
            ["->HMS"] = 0x20, ["x<=y?"] = 0x2b, ["x>y?"] = 0x2c, ["x!=y?"] = 0x2d, ["x=y?"] = 0x2e,
            ["x<0?"] = 0x3b, ["x>0?"] = 0x3c, ["x!=0?"] = 0x3d, ["x=0?"] = 0x3e,
            ["STO x i"] = 0x0d, ["STO : i"] = 0x0e
        };

        // Index r is the register number in the code: 'STO : .2' has r = 12 and gives 0xE0+12 =
        // 0xEC, the same code BuildHp29 names 'STO / .2'.
        for (var r = 0; r < Hp29Registers.Length; r++)
        {
            aliases["STO x " + Hp29Registers[r]] = (byte)(0xd0 + r);
            aliases["STO : " + Hp29Registers[r]] = (byte)(0xe0 + r);
        }

        return aliases;
    }

    private static Dictionary<byte, string> BuildHp29()
    {
        var mnemonics = new Dictionary<byte, string>();

        (int code, String mnemonic)[] registerCodes =
        [
            (0x9, "RCL"),
            (0xa, "STO"),
            (0xb, "STO -"),
            (0xc, "STO +"),
            (0xd, "STO *"),
            (0xe, "STO /")
        ];
        // The high nibble picks the operation and the low nibble one of the sixteen Hp29Registers,
        // so 'RCL .3' is 0x9*16+13 = 0x9D; register codes fill rows 0x90–0xEF.
        for (var r = 0; r < Hp29Registers.Length; r++)
        {
            foreach (var (code, mnemonic) in registerCodes)
                mnemonics[(byte)(code * 16 + r)] = $"{mnemonic} {Hp29Registers[r]}";
        }

        // Digit-indexed rows 0x10, 0x40–0x80 and 0xF0 use low nibbles 0–9 only, leaving A–F of
        // those rows for the fixed list below.
        for (var digit = 0; digit < 10; digit++)
        {
            mnemonics[(byte)(0x10 + digit)] = $"{digit}";
            mnemonics[(byte)(0x40 + digit)] = $"FIX {digit}";
            mnemonics[(byte)(0x50 + digit)] = $"SCI {digit}";
            mnemonics[(byte)(0x60 + digit)] = $"ENG {digit}";
            mnemonics[(byte)(0x70 + digit)] = $"GSB {digit}";
            mnemonics[(byte)(0x80 + digit)] = $"GTO {digit}";
            mnemonics[(byte)(0xf0 + digit)] = $"LBL {digit}";
        }

        // Fixed entries fill 0x00–0x0F, 0x20–0x3F and the A–F ends of rows 0x10 and 0x40–0x60.
        // Codes such as 0x5D and 0x7A stay unnamed and print as '#5D' and '#7A'.
        foreach (var (code, mnemonic) in new Dictionary<byte, string>
                 {
                     [0x00] = "R/S",
                     [0x01] = "ENTER",
                     [0x02] = "CHS",
                     [0x03] = "EEX",
                     [0x04] = "CLX",
                     [0x05] = "CLREG",
                     [0x06] = "CLE",
                     [0x07] = "GSB i",
                     [0x08] = "GTO i",
                     [0x09] = "RCL i",
                     [0x0a] = "STO i",
                     [0x0b] = "STO - i",
                     [0x0c] = "STO + i",
                     [0x0d] = "STO * i",
                     [0x0e] = "STO / i",
                     [0x0f] = "RCL E+",

                     [0x1a] = ".",
                     [0x1b] = "-",
                     [0x1c] = "+",
                     [0x1d] = "*",
                     [0x1e] = "/",
                     [0x1f] = "PRX",
                     [0x20] = "->H.MS",
                     [0x21] = "INT",
                     [0x22] = "SQRT",
                     [0x23] = "Y^X",
                     [0x24] = "SIN",
                     [0x25] = "COS",
                     [0x26] = "TAN",
                     [0x27] = "LN",
                     [0x28] = "LOG",
                     [0x29] = "->R",

                     [0x2a] = "LASTX",
                     [0x2b] = "x<=y",
                     [0x2c] = "x>y",
                     [0x2d] = "x!=y",
                     [0x2e] = "x=y",
                     [0x2f] = "PRSTK",
                     [0x30] = "->H",
                     [0x31] = "FRAC",
                     [0x32] = "x^2",
                     [0x33] = "ABS",
                     [0x34] = "SIN-1",
                     [0x35] = "COS-1",
                     [0x36] = "TAN-1",
                     [0x37] = "e^x",
                     [0x38] = "10^x",
                     [0x39] = "->P",
                     [0x3a] = "PI",
                     [0x3b] = "x<0",
                     [0x3c] = "x>0",
                     [0x3d] = "x!=0",
                     [0x3e] = "x=0",
                     [0x3f] = "PRSPC",

                     [0x4a] = "X<>Y",
                     [0x4b] = "ROLL",
                     [0x4c] = "PRE+",
                     [0x4d] = "PRREG",
                     [0x4e] = "E+",
                     [0x4f] = "DEG",

                     [0x5a] = "/x",
                     [0x5b] = "s",
                     [0x5c] = "PAUSE",
                     [0x5e] = "E-",
                     [0x5f] = "RAD",

                     [0x6a] = "%",
                     [0x6b] = "1/x",
                     [0x6c] = "DSZ",
                     [0x6d] = "ISZ",
                     [0x6e] = "RTN",
                     [0x6f] = "GRD"
                 })
        {
            mnemonics[code] = mnemonic;
        }

        return mnemonics;
    }

    /// <summary>
    /// Holds sixteen register names, '0'–'9' then '.0'–'.5', and each name's index is the low
    /// nibble in Hp29 codes. Static fields initialise in textual order, so this field must stay
    /// above Hp29, whose construction calls BuildHp29 and BuildHp29Aliases, and both of those read
    /// it.
    /// </summary>
    private static readonly string[] Hp29Registers = [..Enumerable.Range(0, 10).Select(i => $"{i}"),
                                                      ..Enumerable.Range(0, 6).Select(i => $".{i}")];

    /// <summary>
    /// Built with no aliases; each key-code entry is a hex code followed by its key tokens, split
    /// on ';' and line breaks as the constructor expects.
    /// </summary>
    public static readonly ProgramCodeTable Hp25 = new(BuildHp25(), null, """
00 13 00; 01 13 01; 02 13 02; 03 13 03; 04 13 04; 05 13 05
06 13 06; 07 13 07; 08 13 08; 09 13 09; 0A 23 00; 0B 24 00
0C 23 41 00; 0D 23 51 00; 0E 23 61 00; 0F 23 71 00; 10 13 10; 11 13 11
12 13 12; 13 13 13; 14 13 14; 15 13 15; 16 13 16; 17 13 17
18 13 18; 19 13 19; 1A 23 01; 1B 24 01; 1C 23 41 01; 1D 23 51 01
1E 23 61 01; 1F 23 71 01; 20 13 20; 21 13 21; 22 13 22; 23 13 23
24 13 24; 25 13 25; 26 13 26; 27 13 27; 28 13 28; 29 13 29
2A 23 02; 2B 24 02; 2C 23 41 02; 2D 23 51 02; 2E 23 61 02; 2F 23 71 02
30 13 30; 31 13 31; 32 13 32; 33 13 33; 34 13 34; 35 13 35
36 13 36; 37 13 37; 38 13 38; 39 13 39; 3A 23 03; 3B 24 03
3C 23 41 03; 3D 23 51 03; 3E 23 61 03; 3F 23 71 03; 40 13 40; 41 13 41
42 13 42; 43 13 43; 44 13 44; 45 13 45; 46 13 46; 47 13 47
48 13 48; 49 13 49; 4A 23 04; 4B 24 04; 4C 23 41 04; 4D 23 51 04
4E 23 61 04; 4F 23 71 04; 50 14 11 00; 51 14 11 01; 52 14 11 02; 53 14 11 03
54 14 11 04; 55 14 11 05; 56 14 11 06; 57 14 11 07; 58 14 11 08; 59 14 11 09
5A 23 05; 5B 24 05; 5C 23 41 05; 5D 23 51 05; 5E 23 61 05; 5F 23 71 05
60 14 12 00; 61 14 12 01; 62 14 12 02; 63 14 12 03; 64 14 12 04; 65 14 12 05
66 14 12 06; 67 14 12 07; 68 14 12 08; 69 14 12 09; 6A 23 06; 6B 24 06
6C 23 41 06; 6D 23 51 06; 6E 23 61 06; 6F 23 71 06; 70 14 13 00; 71 14 13 01
72 14 13 02; 73 14 13 03; 74 14 13 04; 75 14 13 05; 76 14 13 06; 77 14 13 07
78 14 13 08; 79 14 13 09; 7A 23 07; 7B 24 07; 7C 23 41 07; 7D 23 51 07
7E 23 61 07; 7F 23 71 07; A0 14 00; A1 14 01; A2 14 02; A3 14 03
A4 14 04; A5 14 05; A6 14 06; A7 14 07; A8 14 08; A9 14 09
B0 15 00; B1 15 01; B2 15 02; B3 15 03; B4 15 04; B5 15 05
B6 15 06; B7 15 07; B8 15 08; B9 15 09; C0 00; C1 01
C2 02; C3 03; C4 04; C5 05; C6 06; C7 07
C8 08; C9 09; D0 14 41; D1 14 51; D2 14 61; D3 14 71
D4 14 73; D5 14 74; D8 14 33; D9 14 34; DA 14 21; DB 14 22
DC 14 25; E0 15 41; E1 15 51; E2 15 61; E3 15 71; E4 15 73
E5 15 74; E7 15 32; E8 15 33; E9 15 34; EA 15 21; EB 15 22
EC 15 25; F0 41; F1 51; F2 61; F3 71; F4 73
F5 74; F6 31; F7 32; F8 33; F9 34; FA 21
FB 22; FC 25
""");

    /// <summary>
    /// Its key tokens include forms like '.0', which IsKeyCodeToken also accepts. Codes with no
    /// entry here, such as 0x1F, get no key sequence.
    /// </summary>
    public static readonly ProgramCodeTable Hp29 = new(BuildHp29(), BuildHp29Aliases(), """
00 74; 01 31; 02 32; 03 33; 04 34; 05 14 33
06 14 34; 07 12 22; 08 13 22; 09 24 22; 0A 23 22; 0B 23 41 22
0C 23 51 22; 0D 23 61 22; 0E 23 71 22; 0F 24 25; 10 00; 11 01
12 02; 13 03; 14 04; 15 05; 16 06; 17 07
18 08; 19 09; 1A 73; 1B 41; 1C 51; 1D 61
1E 71; 20 14 72; 21 14 62; 22 14 63; 23 14 64; 24 14 52
25 14 53; 26 14 54; 27 14 42; 28 14 43; 29 14 44; 2A 14 73
2B 14 41; 2C 14 51; 2D 14 61; 2E 14 71; 30 15 72; 31 15 62
32 15 63; 33 15 64; 34 15 52; 35 15 53; 36 15 54; 37 15 42
38 15 43; 39 15 44; 3A 15 73; 3B 15 41; 3C 15 51; 3D 15 61
3E 15 71; 40 14 11 00; 41 14 11 01; 42 14 11 02; 43 14 11 03; 44 14 11 04
45 14 11 05; 46 14 11 06; 47 14 11 07; 48 14 11 08; 49 14 11 09; 4A 21
4B 22; 4E 25; 4F 15 34; 50 14 12 00; 51 14 12 01; 52 14 12 02
53 14 12 03; 54 14 12 04; 55 14 12 05; 56 14 12 06; 57 14 12 07; 58 14 12 08
59 14 12 09; 5A 14 21; 5B 14 22; 5C 14 74; 5E 14 25; 5F 15 33
60 14 13 00; 61 14 13 01; 62 14 13 02; 63 14 13 03; 64 14 13 04; 65 14 13 05
66 14 13 06; 67 14 13 07; 68 14 13 08; 69 14 13 09; 6A 15 21; 6B 15 74
6C 15 23; 6D 15 24; 6E 15 12; 6F 15 32; 70 12 00; 71 12 01
72 12 02; 73 12 03; 74 12 04; 75 12 05; 76 12 06; 77 12 07
78 12 08; 79 12 09; 80 13 00; 81 13 01; 82 13 02; 83 13 03
84 13 04; 85 13 05; 86 13 06; 87 13 07; 88 13 08; 89 13 09
90 24 00; 91 24 01; 92 24 02; 93 24 03; 94 24 04; 95 24 05
96 24 06; 97 24 07; 98 24 08; 99 24 09; 9A 24 .0; 9B 24 .1
9C 24 .2; 9D 24 .3; 9E 24 .4; 9F 24 .5; A0 23 00; A1 23 01
A2 23 02; A3 23 03; A4 23 04; A5 23 05; A6 23 06; A7 23 07
A8 23 08; A9 23 09; AA 23 .0; AB 23 .1; AC 23 .2; AD 23 .3
AE 23 .4; AF 23 .5; B0 23 41 00; B1 23 41 01; B2 23 41 02; B3 23 41 03
B4 23 41 04; B5 23 41 05; B6 23 41 06; B7 23 41 07; B8 23 41 08; B9 23 41 09
BA 23 41 .0; BB 23 41 .1; BC 23 41 .2; BD 23 41 .3; BE 23 41 .4; BF 23 41 .5
C0 23 51 00; C1 23 51 01; C2 23 51 02; C3 23 51 03; C4 23 51 04; C5 23 51 05
C6 23 51 06; C7 23 51 07; C8 23 51 08; C9 23 51 09; CA 23 51 .0; CB 23 51 .1
CC 23 51 .2; CD 23 51 .3; CE 23 51 .4; CF 23 51 .5; D0 23 61 00; D1 23 61 01
D2 23 61 02; D3 23 61 03; D4 23 61 04; D5 23 61 05; D6 23 61 06; D7 23 61 07
D8 23 61 08; D9 23 61 09; DA 23 61 .0; DB 23 61 .1; DC 23 61 .2; DD 23 61 .3
DE 23 61 .4; DF 23 61 .5; E0 23 71 00; E1 23 71 01; E2 23 71 02; E3 23 71 03
E4 23 71 04; E5 23 71 05; E6 23 71 06; E7 23 71 07; E8 23 71 08; E9 23 71 09
EA 23 71 .0; EB 23 71 .1; EC 23 71 .2; ED 23 71 .3; EE 23 71 .4; EF 23 71 .5
F0 15 13 00; F1 15 13 01; F2 15 13 02; F3 15 13 03; F4 15 13 04; F5 15 13 05
F6 15 13 06; F7 15 13 07; F8 15 13 08; F9 15 13 09
""");
}
