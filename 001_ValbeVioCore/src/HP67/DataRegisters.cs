namespace ValbeVio.HP67;

/// <summary>The fixed data-register storage layout and helpers that leave the contents of storage alone.</summary>
public static class DataRegisters
{
    /// <summary>The number of data registers.</summary>
    public const int Count = 26;

    /// <summary>The RAM register address of a data register.</summary>
    public static int RamRegister(int index) => index < 10 ? index : index < 20 ? index + 38 : index - 10;

    /// <summary>An all-zero register.</summary>
    public static byte[] Zero => new byte[7];

    /// <summary>
    /// Gives 14 nybbles with the low nybble of each byte first, so digit 0 is byte 0's low nybble.
    /// TextOf needs all 7 bytes.
    /// </summary>
    private static int[] DigitsOf(byte[] register) => register.SelectMany(b => new[] { b & 0xf, b >> 4 }).ToArray();

    /// <summary>
    /// The inverse of DigitsOf. It expects 14 values from 0 to 15.
    /// </summary>
    private static byte[] RegisterFrom(int[] digits) => Enumerable.Range(0, 7)
        .Select(i => (byte)(digits[2 * i] | (digits[2 * i + 1] << 4))).ToArray();

    /// <summary>The text for a register: sign first, the significant digits with a decimal point before the fraction, and E with the exponent for a magnitude of 10 or more.</summary>
    public static string TextOf(byte[] register)
    {
        int[] d = DigitsOf(register);
        // The mantissa is digits 12 down to 3, most significant first. Values above 9 show as 9.
        var mantissa = Enumerable.Range(3, 10).Reverse().Select(i => Math.Min(d[i], 9)).ToList();
        if (mantissa.All(m => m == 0)) return "0";
        // A sign nybble of 5 or more means negative. RegisterFromText writes 9.
        bool negative = d[13] >= 5;
        // The exponent is three digits in tens complement, so 998 means −2.
        int exponent = d[2] * 100 + d[1] * 10 + d[0];
        if (exponent >= 500) exponent -= 1000;
        // Shifts leading zeros out and lowers the exponent to match. This always ends because the
        // mantissa is not all zero here.
        while (mantissa[0] == 0) { mantissa.RemoveAt(0); mantissa.Add(0); exponent--; }
        while (mantissa[^1] == 0) mantissa.RemoveAt(mantissa.Count - 1);
        string digits = string.Concat(mantissa);
        string sign = negative ? "-" : "";
        // Example: digits 12345 with exponent 12 give "1.2345 E12", and with −12 give "1.2345
        // E-12".
        if (Math.Abs(exponent) >= 10)
        {
            string printed = digits.Length == 1 ? digits : digits[..1] + "." + digits[1..];
            string magnitude = exponent < 0 ? $"-{-exponent:D2}" : $"{exponent:D2}";
            return sign + printed + " E" + magnitude;
        }
        // Example: digits 25 with exponent −3 give "0.0025".
        if (exponent < 0) return sign + "0." + new string('0', -exponent - 1) + digits;
        // Example: digits 12 with exponent 4 pad to "12000". Digits 12345 with exponent 1 give
        // "12.345".
        string padded = digits.PadRight(Math.Max(digits.Length, exponent + 1), '0');
        string whole = padded[..(exponent + 1)];
        string fraction = padded[(exponent + 1)..];
        return sign + whole + (fraction.Length == 0 ? "" : "." + fraction);
    }

    /// <summary>Parses user data text into the 7-byte register format. Accepts an optional sign, digits with an optional decimal point, and an optional E with up to four exponent characters; rounds to ten significant digits with a carry into the exponent and rejects exponents beyond ±99.</summary>
    public static byte[]? RegisterFromText(string rawText)
    {
        // Whitespace anywhere is dropped, so "1 2" reads as 12, and upper-casing lets 'e' stand
        // for E.
        string text = new string(rawText.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        bool negative = false;
        if (text.Length > 0 && (text[0] == '-' || text[0] == '+')) { negative = text[0] == '-'; text = text[1..]; }
        var digits = new List<int>();
        int integerCount = 0;
        bool pastDecimal = false;
        int index = 0;
        for (; index < text.Length && text[index] != 'E'; index++)
        {
            char c = text[index];
            if (c == '.')
            {
                if (pastDecimal) return null;
                pastDecimal = true;
            }
            else if (char.IsAsciiDigit(c)) { digits.Add(c - '0'); if (!pastDecimal) integerCount++; }
            else return null;
        }
        if (digits.Count == 0) return null;
        int exponent = 0;
        // Everything after E, sign included, must parse as an int and be at most four characters.
        // A bare E fails.
        if (index < text.Length)
            if (!int.TryParse(text[(index + 1)..], out exponent) || text.Length - index - 1 > 4) return null;
        int first = digits.FindIndex(x => x != 0);
        // All-zero digits give plain zero. The sign is dropped and the exponent is not
        // range-checked.
        if (first < 0) return Zero;
        var mantissa = digits.Skip(first).ToList();
        // This is the decimal exponent of the first non-zero digit. Example: "0.025" gives digits
        // 0,0,2,5, integerCount 1 and first 2, so the result is −2.
        int adjusted = integerCount - 1 - first + exponent;
        if (mantissa.Count > 10)
        {
            // The eleventh digit rounds half up and later digits are ignored. 9999999999.5 becomes
            // 1000000000 with the exponent one higher.
            bool carry = mantissa[10] >= 5;
            mantissa = mantissa.Take(10).ToList();
            if (carry)
            {
                int i = 9;
                while (i >= 0 && mantissa[i] == 9) { mantissa[i] = 0; i--; }
                if (i < 0) { mantissa = new[] { 1 }.Concat(mantissa.Take(9)).ToList(); adjusted++; }
                else mantissa[i]++;
            }
        }
        while (mantissa.Count < 10) mantissa.Add(0);
        // The range is checked after rounding, so a carry from 99 to 100 is rejected.
        if (adjusted < -99 || adjusted > 99) return null;
        var result = new int[14];
        result[13] = negative ? 9 : 0;
        for (int i = 0; i < 10; i++) result[12 - i] = mantissa[i];
        // A negative exponent is stored as its thousands complement, so −5 becomes 995.
        int e = adjusted < 0 ? adjusted + 1000 : adjusted;
        result[2] = e / 100;
        result[1] = e / 10 % 10;
        result[0] = e % 10;
        return RegisterFrom(result);
    }
}

/// <summary>One named data set from the data file: its registers, already parsed and padded.</summary>
public sealed record DataSet(int Number, string Name, byte[][] Registers, string? Error)
{
    /// <summary>
    /// Example: "3  Loans  (message)". The parenthesised part appears only when Error is set.
    /// </summary>
    public string Title => $"{Number}  {Name}" + (Error != null ? $"  ({Error})" : "");
}
