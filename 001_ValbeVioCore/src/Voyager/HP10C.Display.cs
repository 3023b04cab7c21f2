/*
 * Builds what the ten-position display shows from the calculator's state. CurrentScreen picks one
 * source in priority order: power off, the self-test result, the running self-test, a display held
 * by a key, an error message, a running program, the program line in program mode, the digits
 * being typed, and finally X formatted by the display mode. It then adds annunciators for pending
 * f-family prefixes, the angle mode and program mode. Numbers go through NumberScreen, which tries
 * FixedScreen and falls back to ScientificScreen; both lay digits into cells with LayoutDigits and
 * MakeScreen. A cell's point and comma flags carry the radix and grouping marks, and decimalComma
 * swaps which one is the radix.
 */
namespace ValbeVio.Voyager;

public sealed partial class HP10C
{
    static readonly Dictionary<char, ushort> Font = new()
    {
        ['0'] = 0x3F, ['1'] = 0x06, ['2'] = 0x5B, ['3'] = 0x4F, ['4'] = 0x66,
        ['5'] = 0x6D, ['6'] = 0x7D, ['7'] = 0x07, ['8'] = 0x7F, ['9'] = 0x6F,
        ['-'] = 0x40, ['E'] = 0x79, ['r'] = 0x50, ['o'] = 0x5C, ['P'] = 0x73,
        ['u'] = 0x1C, ['n'] = 0x54, ['i'] = 0x10, ['g'] = 0x6F, [' '] = 0,                                // the LCD's character font
    };

    // MARK: Display

    /// <summary>What the display shows now, with its annunciators.</summary>
    public Screen CurrentScreen
    {
        get
        {
            // Power off returns before anything else, so a blank screen never gets annunciators.
            if (!IsOn) return new Screen { Blank = true };
            // The finished self-test lights the minus sign, an 8 with point and comma in all ten
            // cells, and annunciator positions 2 through 10 (Range(2, 9)). It returns early, so
            // mode annunciators are not added on top.
            if (selfTestDone)
                return new Screen
                {
                    Minus = true,
                    Cells = Enumerable.Repeat(new Cell('8', true, true), 10).ToArray(),
                    Annunciators = Enumerable.Range(2, 9).ToHashSet(),
                };
            // While the self-test runs, "running" blinks in the same rhythm as a running program.
            if (selfTestRemaining is not null) return BlinkOn ? TextScreen("running") : new Screen();

            Screen screen;
            // A key held down outranks every later source. Mem shows program lines and free
            // registers; with 16 lines, RegistersAvailable is 10 - (16 - 9) / 7 = 9, giving "P-16
            // r-09".
            if (hold is { } h)
                screen = h.Kind switch
                {
                    HoldKind.Line => LineScreen(h.Line),
                    HoldKind.Mem => TextScreen("P-" + TwoDigits(lines) + " r-" + TwoDigits(RegistersAvailable)),
                    _ => MantissaScreen(x),
                };
            else if (message is { } m) screen = TextScreen(m.Pr ? "Pr Error" : $"Error {m.Code}");
            else if (runState == RunKind.Running) screen = BlinkOn ? TextScreen("running") : new Screen();
            else if (programMode) screen = LineScreen(pc);
            else if (entry is { } e) screen = EntryScreen(e);
            else screen = NumberScreen(x);

            // Only f and the Fix, Sci and Eng prefixes that follow it light the f annunciator;
            // STO, RCL and GTO prefixes show nothing.
            if (prefix?.Kind is PrefixKind.F or PrefixKind.Fix or PrefixKind.Sci or PrefixKind.Eng)
                screen.Annunciators.Add(AnnunciatorF);
            if (angleMode == AngleMode.Radians) screen.Annunciators.Add(AnnunciatorRAD);
            // Grads lights both the G and the RAD annunciators.
            if (angleMode == AngleMode.Grads)
            {
                screen.Annunciators.Add(AnnunciatorG);
                screen.Annunciators.Add(AnnunciatorRAD);
            }
            if (programMode) screen.Annunciators.Add(AnnunciatorPRGM);
            return screen;
        }
    }

    /// <summary>
    /// The clock is in seconds: each half-second period is lit for its first 0.3 s, so 1.2 s
    /// (remainder 0.2) is on and 1.4 s (remainder 0.4) is off.
    /// </summary>
    bool BlinkOn => clock % 0.5 < 0.3;

    /// <summary>
    /// Pads to two digits for line numbers and register counts: 7 becomes "07", 12 stays "12".
    /// </summary>
    static string TwoDigits(int n) => n >= 10 ? $"{n}" : $"0{n}";

    static Screen TextScreen(string text)
    {
        var screen = new Screen();
        // Cell 0 stays blank and text starts at cell 1, so at most nine characters fit; "Pr Error"
        // and "running" both fit.
        for (var i = 0; i < text.Length && i + 1 < 10; i++) screen.Cells[i + 1].Char = text[i];
        return screen;
    }

    /// <summary>A program line: its number, then the keycodes of its step right-aligned.</summary>
    Screen LineScreen(int line)
    {
        var text = TwoDigits(line) + "-";
        if (line > 0)
        {
            var codes = string.Join(' ', Keycodes(program[line - 1]));
            text = text + new string(' ', Math.Max(0, 10 - text.Length - codes.Length)) + codes;
        }
        var screen = new Screen();
        for (var i = 0; i < Math.Min(text.Length, 10); i++) screen.Cells[i].Char = text[i];
        return screen;
    }

    /// <summary>The keycodes that spell a program step.</summary>
    public static string[] Keycodes(Op op) => op.Kind switch
    {
        OpKind.Digit => [$"{op.Arg}"],
        OpKind.Point => ["48"],
        OpKind.Chs => ["16"],
        OpKind.Eex => ["26"],
        OpKind.Enter => ["36"],
        OpKind.Clx => ["35"],
        OpKind.RollDown => ["33"],
        OpKind.Swap => ["34"],
        OpKind.LastX => ["42", "36"],
        OpKind.Add => ["40"],
        OpKind.Subtract => ["30"],
        OpKind.Multiply => ["20"],
        OpKind.Divide => ["10"],
        OpKind.Power => ["14"],
        OpKind.Percent => ["21"],
        OpKind.Sqrt => ["11"],
        OpKind.Square => ["42", "11"],
        OpKind.Exp => ["12"],
        OpKind.Ln => ["42", "12"],
        OpKind.TenX => ["13"],
        OpKind.Log => ["42", "13"],
        OpKind.Reciprocal => ["15"],
        OpKind.Factorial => ["42", "26"],
        OpKind.Pi => ["42", "16"],
        OpKind.ToHMS => ["42", "14"],
        OpKind.ToH => ["42", "15"],
        OpKind.ToRad => ["42", "30"],
        OpKind.ToDeg => ["42", "40"],
        OpKind.Integer => ["42", "44"],
        OpKind.Fraction => ["42", "45"],
        OpKind.Sin => ["23"],
        OpKind.Cos => ["24"],
        OpKind.Tan => ["25"],
        OpKind.Asin => ["42", "23"],
        OpKind.Acos => ["42", "24"],
        OpKind.Atan => ["42", "25"],
        OpKind.ToRect => ["42", "21"],
        OpKind.ToPolar => ["42", "22"],
        OpKind.Degrees => ["42", "4"],
        OpKind.Radians => ["42", "5"],
        OpKind.Grads => ["42", "6"],
        OpKind.Fix => ["42", "7", $"{op.Arg}"],
        OpKind.Sci => ["42", "8", $"{op.Arg}"],
        OpKind.Eng => ["42", "9", $"{op.Arg}"],
        OpKind.Sto => ["44", $"{op.Arg}"],
        OpKind.Rcl => ["45", $"{op.Arg}"],
        OpKind.StoAdd => ["44", "40", $"{op.Arg}"],
        OpKind.StoSubtract => ["44", "30", $"{op.Arg}"],
        OpKind.StoMultiply => ["44", "20", $"{op.Arg}"],
        OpKind.StoDivide => ["44", "10", $"{op.Arg}"],
        OpKind.SigmaPlus => ["49"],
        OpKind.SigmaMinus => ["42", "49"],
        OpKind.Mean => ["42", "0"],
        OpKind.StdDev => ["42", "48"],
        OpKind.LinReg => ["42", "3"],
        OpKind.YHat => ["42", "2"],
        OpKind.XHat => ["42", "1"],
        OpKind.ClearReg => ["42", "34"],
        OpKind.RunStop => ["31"],
        OpKind.Pause => ["42", "31"],
        OpKind.Gto => ["22", TwoDigits(op.Arg)],
        OpKind.XLessEqualY => ["42", "10"],
        OpKind.XEqualZero => ["42", "20"],
        _ => [],
    };

    /// <summary>All ten mantissa digits of a number.</summary>
    static Screen MantissaScreen(Num v)
    {
        // All ten mantissa digits are shown whatever the display mode; this is the screen held
        // while f CLX is down.
        var screen = new Screen { Minus = v.Negative };
        for (var i = 0; i < 10; i++) screen.Cells[i].Char = v.MantissaDigit(i);
        return screen;
    }

    /// <summary>The radix mark: a point, or a comma when the comma setting is on.</summary>
    Cell MarkRadix(Cell cell)
    {
        // Cell is a record struct, so c is a copy; the caller must store the returned cell for the
        // mark to take effect.
        var c = cell;
        c.Point = true;
        c.Comma = decimalComma;
        return c;
    }

    /// <summary>
    /// The grouping mark is the opposite of the radix: with decimalComma off the separator gets the
    /// comma and the radix a plain point, and with it on they swap.
    /// </summary>
    Cell MarkSeparator(Cell cell)
    {
        var c = cell;
        c.Point = true;
        c.Comma = !decimalComma;
        return c;
    }

    /// <summary>The separator after every third digit left of the radix when grouping is on.</summary>
    List<Cell> LayoutDigits(IReadOnlyList<char> integer, IEnumerable<char> fraction, bool grouping)
    {
        // For integer "1234567" with fraction "89" and grouping on, the digits with 6 and 3 places
        // to their right get separators, giving 1,234,567.89 in nine cells.
        var cells = new List<Cell>();
        for (var i = 0; i < integer.Count; i++)
        {
            var cell = new Cell(integer[i]);
            var placesRight = integer.Count - 1 - i;
            if (grouping && placesRight > 0 && placesRight % 3 == 0) cell = MarkSeparator(cell);
            cells.Add(cell);
        }
        // The radix mark goes on the last integer digit even when no fraction digits follow, so a
        // whole number shows as "5.".
        if (cells.Count > 0) cells[^1] = MarkRadix(cells[^1]);
        cells.AddRange(fraction.Select(ch => new Cell(ch)));
        return cells;
    }

    /// <summary>
    /// Copies at most ten cells: extra cells are dropped and missing ones stay blank.
    /// </summary>
    static Screen MakeScreen(bool minus, List<Cell> cells)
    {
        var screen = new Screen { Minus = minus };
        for (var i = 0; i < Math.Min(cells.Count, 10); i++) screen.Cells[i] = cells[i];
        return screen;
    }

    /// <summary>
    /// Fix falls back to scientific notation when the number doesn't fit the ten positions or
    /// rounds to zero.
    /// </summary>
    Screen NumberScreen(Num v)
    {
        // Rounding for display can set the shared Num.Overflow flag; restoring it afterwards keeps
        // reading the display from changing calculation state, such as the overflow check in
        // ExecuteLine.
        var priorOverflow = Num.Overflow;
        try
        {
            // Sci and Eng go straight to scientific form; Fix uses it only when FixedScreen
            // returns null.
            if (displayMode == DisplayMode.Fix && FixedScreen(v) is { } fixedScreen) return fixedScreen;
            return ScientificScreen(v, displayMode == DisplayMode.Eng);
        }
        finally { Num.Overflow = priorOverflow; }
    }

    Screen? FixedScreen(Num v)
    {
        // Decimals are cut so that integer digits plus decimals fit in ten. For 12345.678 in FIX
        // 4, the exponent 4 gives five integer digits, so four decimals stay and "12,345.6780" is
        // shown. For 123456789.7, only 10 - 9 = 1 decimal is kept.
        var decimals = displayDigits;
        var rounded = v;

        if (!v.IsZero)
        {
            // A magnitude of 10^10 or more has no room for its integer digits.
            if (v.Exponent >= 10) return null;
            decimals = Math.Min(decimals, 10 - Math.Max(v.Exponent + 1, 1));
            rounded = v.RoundedDecimals(decimals);
            // A value that rounds to zero, such as 0.00001 in FIX 4, or one that grows to 10^10 by
            // rounding, is shown in scientific form instead.
            if (rounded.IsZero || rounded.Exponent >= 10) return null;
            // Rounding can carry into a new integer digit. 999999999.96 with one decimal rounds to
            // 1000000000.0, which needs eleven positions, so it is rounded again with no decimals.
            if (Math.Max(rounded.Exponent + 1, 1) + decimals > 10)
            {
                decimals = 10 - Math.Max(rounded.Exponent + 1, 1);
                rounded = v.RoundedDecimals(decimals);
            }
        }

        // Zero and values below one get one integer position; otherwise there is one position per
        // power of ten up to the exponent.
        var intDigits = rounded.IsZero ? 1 : Math.Max(rounded.Exponent + 1, 1);
        var dec = decimals > 0 ? Enumerable.Range(1, decimals).Select(i => rounded.DigitAtPlace(-i)).ToList() : [];
        return MakeScreen(rounded.Negative,
            LayoutDigits(Enumerable.Range(0, intDigits).Select(i => rounded.DigitAtPlace(intDigits - 1 - i)).ToList(),
                dec, grouping: true));
    }

    Screen ScientificScreen(Num v, bool engineering)
    {
        // Sci n shows n + 1 significant digits, at most ten before the seven-cell cap below.
        var mantissaDigits = Math.Min(displayDigits + 1, 10);
        Num.Overflow = false;
        var rounded = v.RoundedSignificant(mantissaDigits);
        if (Num.Overflow) { rounded = v; mantissaDigits = 7; }                      // rounding overflowed: show the value unrounded
        var firmwareExponent = rounded.IsZero ? 0 : rounded.Exponent;
        var exponent = firmwareExponent;
        // Engineering moves the exponent down to a multiple of three and puts the extra digits
        // before the radix. Exponent 4 becomes 3 with two integer digits; -1 becomes -((2 + 1) /
        // 3) * 3 = -3; -4 becomes -6.
        if (engineering) exponent = firmwareExponent >= 0 ? firmwareExponent / 3 * 3 : -((2 - firmwareExponent) / 3) * 3;
        var intDigits = firmwareExponent - exponent + 1;
        // At least the integer digits and at most seven digits are taken, since the exponent needs
        // the last three cells.
        var mantissa = Enumerable.Range(0, Math.Min(Math.Max(mantissaDigits, intDigits), 7)).Select(rounded.MantissaDigit).ToList();
        var cells = LayoutDigits(mantissa.Take(intDigits).ToList(), mantissa.Skip(intDigits), grouping: false);
        while (cells.Count < 7) cells.Add(new Cell(' '));                               // the exponent takes the last three positions
        // The exponent shows as a sign cell ('-' or blank) and two digits.
        var e = Math.Abs(exponent);
        cells.Add(new Cell(exponent < 0 ? '-' : ' '));
        cells.Add(new Cell((char)('0' + e / 10)));
        cells.Add(new Cell((char)('0' + e % 10)));
        return MakeScreen(rounded.Negative, cells);
    }

    /// <summary>
    /// Point is the count of digits typed before the radix, or null when no radix was typed. Digits
    /// "1234" with Point 2 show as "12.34".
    /// </summary>
    Screen EntryScreen(Entry e)
    {
        var digits = e.Digits;
        var integerCount = Math.Min(e.Point ?? digits.Length, digits.Length);
        // An entry that starts with the radix has no integer digits, so a single '0' is shown
        // before it.
        var integer = integerCount == 0 ? new List<char> { '0' } : [.. digits[..integerCount]];
        var cells = LayoutDigits(integer, digits[integerCount..], grouping: true);
        if (e.Exponent is { } ex)
        {
            // During exponent entry the mantissa keeps at most seven cells, blank-padded, so the
            // sign and two exponent digits land in the last three positions.
            cells = cells.Take(7).ToList();
            while (cells.Count < 7) cells.Add(new Cell(' '));
            cells.Add(new Cell(e.ExponentNegative ? '-' : ' '));
            cells.Add(new Cell((char)('0' + ex / 10)));
            cells.Add(new Cell((char)('0' + ex % 10)));
        }
        return MakeScreen(e.Negative, cells);
    }
}
