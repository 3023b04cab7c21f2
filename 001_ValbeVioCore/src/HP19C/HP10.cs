namespace ValbeVio.HP19C;

using ValbeVio.Voyager;
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>An HP-10C model 19-C print-line emulator. Pure; no I/O, no sleeping.</summary>
public sealed class HP10
{
    /// <summary>The width of the hatch-rule line printed by the shifted total key.</summary>
    public const int HatchLength = 15;
    /// <summary>The last operand or result; re-used by + and - when no operand was entered.</summary>
    private Num lastOperand;
    /// <summary>The value the display shows.</summary>
    private Num shown;
    /// <summary>Whether the shown value is rendered floating.</summary>
    private bool shownFloating;
    /// <summary>An operand in progress: digits typed over the display.
    /// Null when no entry is open.</summary>
    private Entry? entry;
    /// <summary>The current operand — the value typed, or a memory recall.
    /// Null when there is none.</summary>
    private Num? operand;
    /// <summary>The pending multiply or divide.</summary>
    private Pending? pending;
    /// <summary>The base and percent amount of the last percent, for a following + or -.</summary>
    private NetAmount? netAmount;
    /// <summary>The base of the last percent; cleared by total.</summary>
    private Num? percentBase;
    /// <summary>The operand of the last percent; a repeated % re-uses it.</summary>
    private Num? lastPercent;
    /// <summary>The number of fixed decimal places.</summary>
    public int Decimals { get; private set; } = 2;

    /// <summary>Whether entries without a point are read in hundredths.</summary>
    public bool AutoDecimal { get; private set; }

    /// <summary>
    /// Set by the prefix key and cleared by the next key press.
    /// </summary>
    private bool prefix;

    /// <summary>When true, values show all significant digits and results are not rounded.</summary>
    public bool Floating { get; private set; }
    /// <summary>The accumulator register.</summary>
    public Num Accumulator { get; private set; } = Num.Zero;
    /// <summary>The memory register.</summary>
    public Num Memory { get; private set; } = Num.Zero;
    /// <summary>The constant-operation value; zero until an equals, a plus or a total sets it.</summary>
    public Num Constant { get; private set; } = Num.Zero;
    /// <summary>The error stop; cleared by the next key.</summary>
    public bool Error { get; private set; }

    /// <summary>The paper tape: the printed lines, in order.</summary>
    private List<PrintLine> output = [];
    /// <summary>Takes the tape printed so far and starts a fresh one.</summary>
    public IReadOnlyList<PrintLine> TakeOutput()
    {
        // The caller owns the returned list; printing goes on into a new one.
        var o = output;
        output = [];
        return o;
    }
    /// <summary>Magnitudes at or above this overflow to an error.</summary>
    public static readonly Num Limit = Num.Make(false, 10_000_000_000UL, 0);

    /// <summary>Throws a calculation error on overflow or when the magnitude reaches <see cref="Limit"/>.</summary>
    private static Num Checked(Num v)
    {
        // The static overflow flag is cleared before throwing so the next calculation starts
        // clean.
        if (Num.Overflow || !(v.Magnitude < Limit)) { Num.Overflow = false; throw new CalculationError(); }
        return v;
    }
    /// <summary>Applies a multiply or divide; division by zero is an error.</summary>
    private static Num Apply(Operation operation, Num a, Num b)
    {
        // Clearing first keeps an earlier overflow from failing this operation.
        Num.Overflow = false;
        if (operation == Operation.Times) return Checked(a * b);
        // The zero divisor is caught before dividing.
        if (b.IsZero) throw new CalculationError();
        return Checked(a / b);
    }
    /// <summary>The printed operation sign.</summary>
    private static string Symbol(Operation operation) => operation == Operation.Times ? "×" : "÷";

    /// <summary>A print line: the number, a space, and the mark padded to two columns.</summary>
    public static string Line(string number, string mark) =>
        number + " " + (mark.Length >= 2 ? mark : mark + new string(' ', 2 - mark.Length));
    private void PrintResult(Num v) => output.Add(new PrintLine(Line(Format(v, false), ""), false));
    private void Show(Num v, bool floating = false) { shown = v; shownFloating = floating; }

    private void AddOrEquals(bool negative)
    {
        if (pending is { } p)
        {
            // A + or - completes the pending operation; the signed operand becomes the constant.
            var (o, text, _) = TakeOperand();
            // Minus negates the operand: 6 × 2 − prints "-=" and gives -12, with -2 as the
            // constant.
            Num k = negative ? -o : o;
            Num result = Apply(p.Operation, p.Value, k);
            // A chain is rounded only when a + or − completes it.
            var r = Rounded(result);
            output.Add(new PrintLine(Line(text, negative ? "-=" : "="), false));
            PrintResult(r);
            Constant = k;
            lastOperand = r;
            pending = null; Show(r);
        }
        else if (netAmount is { } net && operand is null)
        {
            // A + or - right after a percent prints the net amount; the accumulator keeps.
            Num result = Checked(negative ? net.Base - net.Percent : net.Base + net.Percent);
            var r = Rounded(result);
            output.Add(new PrintLine(Line(Format(r, false), negative ? "-%" : "+%"), false));
            netAmount = null;
            lastOperand = r; Show(r);
        }
        else
        {
            // With no new operand the last one repeats, so pressing + twice adds it twice.
            Num o = Rounded(operand ?? lastOperand);
            entry = null; operand = null;
            // The operand is added to or subtracted from the accumulator.
            Num acc = Rounded(Checked(negative ? Accumulator - o : Accumulator + o));
            output.Add(new PrintLine(Line(Format(o, false), negative ? "-" : "+"), false));
            Accumulator = acc;
            lastOperand = o;
            if (!negative) Constant = o; // only a plus sets the constant
            netAmount = null;
            Show(acc);
        }
    }
    private void MultiplyOrDivide(Operation operation)
    {
        // The operand is taken first so its text is printed as typed.
        var (o, text, floating) = TakeOperand();
        netAmount = null;
        if (pending is { } p)
        {
            // Chained operations are not rounded in between.
            Num result = Apply(p.Operation, p.Value, o);
            output.Add(new PrintLine(Line(text, Symbol(operation)), false));
            // Shown floating since it is unrounded: 10 ÷ 3 × shows 3.333333333.
            pending = new Pending(operation, result); Show(result, true);
        }
        else
        {
            output.Add(new PrintLine(Line(text, Symbol(operation)), false));
            pending = new Pending(operation, o); Show(o, floating);
        }
    }
    private void ConstantOperation(Operation operation)
    {
        var (o, text, _) = TakeOperand();
        // The constant is the right operand: with K = 5, 3 ×K gives 15; ÷K with K = 0 is an error.
        Num result = Rounded(Apply(operation, o, Constant));
        output.Add(new PrintLine(Line(text, Symbol(operation) + "K"), false));
        PrintResult(result);
        pending = null;
        netAmount = null;
        lastOperand = result; Show(result);
    }
    private void Percent()
    {
        // A repeated % without a new operand re-uses the last percent.
        (Num o, string text, _) = operand is null && lastPercent is { } lp
            ? (lp, Format(lp, true), true)
            : TakeOperand();
        lastPercent = o;
        Num raw;
        string mark;
        if (pending is { Operation: Operation.Divide } d)
        {
            // 3 ÷ 4 % → 75: the ratio as a percent.
            raw = Apply(Operation.Times, Apply(Operation.Divide, d.Value, o), Num.Of(100));
            mark = "=%";
            netAmount = null;
        }
        else
        {
            // The percent of the pending value, else of the last base, else of 1.
            Num b = pending?.Value ?? percentBase ?? Num.Of(1);
            Num amount = Apply(Operation.Times, b, o);
            raw = Apply(Operation.Divide, amount, Num.Of(100));
            mark = "%=";
            // The base stays for later percents until Total or ClearAll.
            percentBase = b;
            // A following + or - prints the net amount.
            netAmount = new NetAmount(b, Rounded(raw));
        }
        var r = Rounded(raw);
        // A percent ends any pending operation, a multiply too.
        pending = null;
        output.Add(new PrintLine(Line(text, mark), false));
        PrintResult(r);
        lastOperand = r; Show(r);
    }
    private void Subtotal()
    {
        // A typed entry is dropped, not added; the accumulator keeps.
        entry = null; operand = null; pending = null; netAmount = null;
        output.Add(new PrintLine(Line(Format(Accumulator, false), "S"), false)); Show(Accumulator);
    }
    private void Total()
    {
        entry = null; operand = null; pending = null; netAmount = null; percentBase = null;
        // The total becomes the constant and the accumulator is cleared.
        output.Add(new PrintLine(Line(Format(Accumulator, false), "T"), false)); Show(Accumulator);
        // Constant and lastOperand read the accumulator before it is cleared.
        Constant = Accumulator; lastOperand = Accumulator; Accumulator = Num.Zero;
    }
    private void MemoryAdd(bool negative)
    {
        // A pending operation is completed first and its result goes to memory: 4 × 5 M+ prints 4
        // × 5 = 20, then adds 20.
        if (pending is not null) AddOrEquals(false);
        Num o = Rounded(TakeOperand().Item1);
        Num result = Checked(negative ? Memory - o : Memory + o);
        output.Add(new PrintLine(Line(Format(o, false), negative ? "M-" : "M+"), false));
        // The accumulator is untouched.
        Memory = Rounded(result); lastOperand = o; netAmount = null; Show(o);
    }
    private void MemoryRecall()
    {
        entry = null; operand = Memory; netAmount = null; // the recalled value becomes the operand
        output.Add(new PrintLine(Line(Format(Memory, true), "MR"), false));
        Show(Memory, true);
    }
    /// <summary>
    /// Pending operations and the accumulator keep.
    /// </summary>
    private void ClearEntry() { entry = null; operand = null; Show(Num.Zero); }
    /// <summary>Rounds a result to the current decimals, except in floating mode.</summary>
    private Num Rounded(Num v) => Floating ? v : v.RoundedDecimals(Decimals);
    /// <summary>Clears all registers and prints a cleared line.</summary>
    private void ClearAll()
    {
        // Unlike ClearEntry this clears memory and the constant too.
        Accumulator = Memory = Constant = lastOperand = Num.Zero;
        entry = null; operand = null; pending = null; netAmount = null; percentBase = null; lastPercent = null;
        Show(Num.Zero);
        output.Add(new PrintLine(Line(Format(Num.Zero, false), "C"), false));
    }
    /// <summary>Sets the display format. An open operand is closed first; in a fixed format
    /// the shown value, the last operand and the accumulator are rounded to the new decimals.</summary>
    private void SetFormat(int decimals, bool floating, bool auto)
    {
        // An open operand becomes the last operand, so a following + re-uses it.
        if (operand is { } o) { lastOperand = o; Show(o); }
        entry = null; operand = null;
        Decimals = decimals; Floating = floating; AutoDecimal = auto;
        // Memory and the constant are never rounded here.
        if (!floating)
        {
            shown = shown.RoundedDecimals(decimals);
            lastOperand = lastOperand.RoundedDecimals(decimals);
            Accumulator = Accumulator.RoundedDecimals(decimals);
            shownFloating = false;
        }
    }

    /// <summary>A key press: its kind, and the digit for digit keys.</summary>
    public readonly record struct Key(KeyKind Kind, int Digit = 0)
    {
        /// <summary>A non-digit key, keeping the nested enum out of the call sites.</summary>
        public static Key Of(KeyKind kind) => new(kind);
        public static Key DigitKey(int d) => new(KeyKind.Digit, d);
    }
    public enum KeyKind
    {
        Digit, Point, Plus, Minus, Times, Divide, Percent, Subtotal, Total, ClearEntry,
        MemoryPlus, MemoryMinus, MemoryRecall, PaperAdvance, Prefix
    }
    /// <summary>An operand typed over the display: its digits and the position of the point, if any.</summary>
    private sealed class Entry { public string Digits = ""; public int? Point; }
    private enum Operation { Times, Divide }
    /// <summary>A pending multiply or divide and its left operand.</summary>
    private readonly record struct Pending(Operation Operation, Num Value);
    /// <summary>A pending net amount: the base amount and the percent of it.
    /// Any other operation makes it stale.</summary>
    private readonly record struct NetAmount(Num Base, Num Percent);
    /// <summary>One printed line, and whether a print key requested it rather than a calculation.</summary>
    public readonly record struct PrintLine(string Text, bool Requested = false);
    private sealed class CalculationError : Exception { }
    public string DisplayText
    {
        get
        {
            if (Error) return "Error";
            // An open entry shows as typed, point included: "12" shows "12.".
            return entry is { } e ? EntryText(e) : Format(shown, shownFloating);
        }
    }

    /// <summary>Renders an open entry as typed; in auto-decimal mode without a point, as its value.</summary>
    private string EntryText(Entry e)
    {
        // Auto-decimal shows 1234 as 12.34.
        if (AutoDecimal && e.Point is null) return Format(EntryValue(e), false);
        // Digits "125" with the point at 1 give "1.25"; a leading point gives "0.".
        int p = Math.Min(e.Point ?? e.Digits.Length, e.Digits.Length);
        string ip = p == 0 ? "0" : e.Digits[..p];
        return ip + "." + e.Digits[p..];
    }

    /// <summary>Renders a value with the current decimals, capped at ten digits.
    /// Floating shows the significant digits with trailing zeros dropped.</summary>
    public string Format(Num value, bool asFloating)
    {
        bool floating = asFloating || Floating;
        // Zero and values below one count one integer digit.
        int integerDigits = value.IsZero ? 1 : Math.Max(value.Exponent + 1, 1);
        // At most ten digits in all: 123456789 gets one decimal even with two set.
        int decimals = floating ? Math.Max(10 - integerDigits, 0) : Math.Min(Decimals, Math.Max(10 - integerDigits, 0));
        Num v = value.RoundedDecimals(decimals);
        // Rounding up may add an integer digit; drop a decimal to stay within ten digits.
        int roundedIntegerDigits = v.IsZero ? 1 : Math.Max(v.Exponent + 1, 1);
        // 99999999.999 with two decimals rounds to nine integer digits, eleven in all, so it is
        // redone with one: 100000000.0.
        if (roundedIntegerDigits > integerDigits && decimals > 0 && roundedIntegerDigits + decimals > 10)
            v = value.RoundedDecimals(decimals -= 1);
        var integerPart = new StringBuilder(v.Negative ? "-" : "");
        for (int place = (v.IsZero ? 1 : Math.Max(v.Exponent + 1, 1)) - 1; place >= 0; place--)
            integerPart.Append(v.DigitAtPlace(place));
        // The point always prints, even with no decimals: "5.".
        integerPart.Append('.');
        var fraction = new StringBuilder();
        for (int place = 1; place <= decimals; place++) fraction.Append(v.DigitAtPlace(-place));
        string decimalPart = fraction.ToString();
        // Only floating drops trailing zeros; the point stays: 3.00 shows "3.".
        if (floating) decimalPart = decimalPart.TrimEnd('0');
        return integerPart + decimalPart;
    }
    /// <summary>Key dispatch; a prefix press shifts the next key.</summary>
    public void Press(Key key)
    {
        if (Error)
        {
            // The first key after an error only clears it.
            Error = false; prefix = false; Show(Num.Zero);
            return;
        }
        try
        {
            // The shift is cleared first; a key with no shifted function falls through to its
            // primary one.
            if (prefix)
            {
                prefix = false;
                if (PressShifted(key)) return;
            }
            PressPrimary(key);
        }
        catch (CalculationError) { Error = true; entry = null; operand = null; pending = null; }
    }
    /// <summary>Prefix-shifted keys; false for keys with no shifted function.</summary>
    private bool PressShifted(Key key)
    {
        switch (key.Kind)
        {
            // Prefix twice keeps the shift on.
            case KeyKind.Prefix: prefix = true; break;
            case KeyKind.ClearEntry: ClearAll(); break;
            // A null number concatenates as empty, so the line is just " CM".
            case KeyKind.MemoryRecall: Memory = Num.Zero; output.Add(new PrintLine(Line(null, "CM"))); break;
            case KeyKind.Subtotal:
                output.Add(new PrintLine(Line(DisplayText, "#"), true));
                // Closing the entry afterwards keeps the printed value shown.
                EndEntry(); break;
            // A rule of 15 '#' characters.
            case KeyKind.Total: output.Add(new PrintLine(new string('#', HatchLength), true)); break;
            case KeyKind.Times: ConstantOperation(Operation.Times); break;
            case KeyKind.Divide: ConstantOperation(Operation.Divide); break;
            // 9 selects floating with decimals 2; 0–8 set that many fixed decimals, with
            // auto-decimal off.
            case KeyKind.Digit: SetFormat(key.Digit == 9 ? 2 : key.Digit, key.Digit == 9, false); break;
            // Auto-decimal always uses two places.
            case KeyKind.Point: SetFormat(2, false, true); break;
            default: return false;
        }
        return true;
    }
    private void PressPrimary(Key key)
    {
        switch (key.Kind)
        {
            case KeyKind.Digit: EnterDigit(key.Digit); break;
            case KeyKind.Point: EnterPoint(); break;
            case KeyKind.Plus: AddOrEquals(false); break;
            case KeyKind.Minus: AddOrEquals(true); break;
            case KeyKind.Times: MultiplyOrDivide(Operation.Times); break;
            case KeyKind.Divide: MultiplyOrDivide(Operation.Divide); break;
            case KeyKind.Percent: Percent(); break;
            case KeyKind.Subtotal: Subtotal(); break;
            case KeyKind.Total: Total(); break;
            case KeyKind.ClearEntry: ClearEntry(); break;
            case KeyKind.MemoryPlus: MemoryAdd(negative: false); break;
            case KeyKind.MemoryMinus: MemoryAdd(negative: true); break;
            case KeyKind.MemoryRecall: MemoryRecall(); break;
            case KeyKind.PaperAdvance: output.Add(new PrintLine("", true)); break;
            case KeyKind.Prefix: prefix = true; break;
        }
    }
    /// <summary>Appends a digit; leading zeros are dropped and at most ten digits are kept.</summary>
    private void EnterDigit(int d)
    {
        var e = entry ?? new Entry();
        // Integer digits (at least one) plus fraction digits: "0.5" counts 2, "123" counts 3.
        int stack = Math.Max(e.Point ?? e.Digits.Length, 1) + (e.Digits.Length - (e.Point ?? e.Digits.Length));
        // Leading zeros before any digit or point are ignored; past ten counted digits, further
        // digits are ignored silently.
        if ((e.Digits.Length > 0 || e.Point is not null || d != 0) && (stack < 10 || (e.Digits.Length == 0 && e.Point is null)))
            e.Digits += (char)('0' + d);
        entry = e;
        operand = EntryValue(e);
    }
    /// <summary>Sets the point at the current digit position, once.</summary>
    private void EnterPoint()
    {
        var e = entry ?? new Entry();
        // A second point is ignored; a point before any digit makes "0.".
        e.Point ??= e.Digits.Length;
        entry = e;
        operand = EntryValue(e);
    }
    private Num EntryValue(Entry e)
    {
        int p = Math.Min(e.Point ?? e.Digits.Length, e.Digits.Length);
        string integerPart = p == 0 ? "0" : e.Digits[..p];
        string text = p < e.Digits.Length
            ? integerPart + "." + e.Digits[p..]
            : integerPart;
        // An unparsable text counts as zero.
        Num v = Num.Parse(text) ?? Num.Zero;
        // Auto-decimal without a point reads 1234 as 12.34.
        return AutoDecimal && e.Point is null ? v / Num.Of(100) : v;
    }
    /// <summary>Closes an open entry, showing its value.</summary>
    private void EndEntry()
    {
        // Shown floating, except an auto-decimal entry without a point.
        if (entry is not null && operand is { } o) Show(o, !AutoDecimal || entry.Point is not null);
        entry = null; operand = null;
    }
    private (Num Value, string Text, bool Floating) TakeOperand()
    {
        (Num Value, string Text, bool Floating) result = operand is { } o
            ? entry is { } e
                ? (o, EntryText(e), !AutoDecimal || e.Point is not null)
                : (o, Format(o, true), true)
            : (shown, Format(shown, shownFloating), shownFloating);
        // The operand is consumed: the next operation without typing uses the shown value.
        entry = null;
        operand = null;
        return result;
    }
}
