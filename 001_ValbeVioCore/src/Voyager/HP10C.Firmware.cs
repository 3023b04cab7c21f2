/*
 * Turns the current screen into output forms and moves program and register contents to and from a
 * memory image. Segments and DisplayText both start from CurrentScreen, one as a segment word per
 * position and one as text. BuildAllOps fixes a numbering of every program step; CodeOf maps back
 * from step to number. ReadMemoryImage packs each step's number into two digits of the program
 * registers and writes an end marker, and LoadMemoryImage decodes the same layout, checks it and
 * installs it through CurrentState. DigitsOf and NumberFrom convert a Num to and from a 14-digit
 * register.
 */
using System.Text;

namespace ValbeVio.Voyager;

public sealed partial class HP10C
{
    // MARK: Output

    public const int FirstRegister = 224;
    /// <summary>
    /// Program registers run downward from this address, seven steps each.
    /// </summary>
    public const int ProgramStart = 252;
    /// <summary>
    /// This register's first three digits record the last program register used and how many steps
    /// it holds.
    /// </summary>
    public const int ProgramEnd = 254;

    // Storage registers left over by the program: each seven lines beyond the first nine take one.
    int RegistersAvailable => 10 - (lines - MinLines) / LinesPerRegister;

    /// <summary>
    /// Segment words per position: word 0 is the minus sign; 0x80 marks the point, 0x100 the
    /// comma's tail and 0x200 an annunciator.
    /// </summary>
    public ushort[] Segments
    {
        // Position 0 holds the minus sign and cell i goes to position i + 1, which is why
        // Positions is 11.
        get
        {
            var screen = CurrentScreen;
            var segments = new ushort[Positions];
            // A blank screen yields all-zero words.
            if (screen.Blank) return segments;
            if (screen.Minus) segments[0] = 0x40;
            for (var i = 0; i < screen.Cells.Length; i++)
            {
                var cell = screen.Cells[i];
                var w = Font.GetValueOrDefault(cell.Char);
                if (cell.Point) w |= 0x80;
                // The comma sets the point bit along with the tail, so a comma cell also lights
                // its point.
                if (cell.Comma) w |= 0x180;
                segments[i + 1] = w;
            }
            foreach (var annunciator in screen.Annunciators)
                if (annunciator is > 0 and < Positions) segments[annunciator] |= 0x200;
            return segments;
        }
    }

    public string DisplayText
    {
        get
        {
            var screen = CurrentScreen;
            // Text is one character per cell, spaces included, with a ',' or '.' after any marked
            // cell and a leading "-" when the minus sign is on.
            if (screen.Blank) return "";
            var s = new StringBuilder(screen.Minus ? "-" : "");
            foreach (var cell in screen.Cells)
            {
                s.Append(cell.Char);
                if (cell.Comma) s.Append(',');
                else if (cell.Point) s.Append('.');
            }
            return s.ToString();
        }
    }

    // MARK: Keyboard codes

    /// <summary>Every program step, indexed by its stored code.</summary>
    public static readonly IReadOnlyList<Op> AllOps = BuildAllOps();

    /// <summary>
    /// A step's stored code is its index in this list. GTO 00..79 take 0..79, digits 80..89, the
    /// forty argument-free steps 90..129, FIX/SCI/ENG with a digit 130..159, the six register
    /// operations for each register 160..219, and the last twelve steps 220..231. Reordering the
    /// list changes every code after the moved entry, and images made before the change decode
    /// differently.
    /// </summary>
    static List<Op> BuildAllOps()
    {
        var list = Enumerable.Range(0, 80).Select(n => new Op(OpKind.Gto, n)).ToList();
        list.AddRange(Enumerable.Range(0, 10).Select(d => new Op(OpKind.Digit, d)));
        list.AddRange(new[]
        {
            OpKind.Point, OpKind.Chs, OpKind.Eex, OpKind.Enter, OpKind.Clx, OpKind.RollDown, OpKind.Swap, OpKind.LastX,
            OpKind.Add, OpKind.Subtract, OpKind.Multiply, OpKind.Divide, OpKind.Power, OpKind.Percent,
            OpKind.Sqrt, OpKind.Square, OpKind.Exp, OpKind.Ln, OpKind.TenX, OpKind.Log, OpKind.Reciprocal, OpKind.Factorial, OpKind.Pi,
            OpKind.ToHMS, OpKind.ToH, OpKind.ToRad, OpKind.ToDeg, OpKind.Integer, OpKind.Fraction,
            OpKind.Sin, OpKind.Cos, OpKind.Tan, OpKind.Asin, OpKind.Acos, OpKind.Atan, OpKind.ToRect, OpKind.ToPolar,
            OpKind.Degrees, OpKind.Radians, OpKind.Grads,
        }.Select(k => new Op(k, 0)));
        for (var d = 0; d <= 9; d++) list.AddRange([new(OpKind.Fix, d), new(OpKind.Sci, d), new(OpKind.Eng, d)]);
        for (var d = 0; d <= 9; d++) list.AddRange([new(OpKind.Sto, d), new(OpKind.Rcl, d), new(OpKind.StoAdd, d),
            new(OpKind.StoSubtract, d), new(OpKind.StoMultiply, d), new(OpKind.StoDivide, d)]);
        list.AddRange(new[] { OpKind.SigmaPlus, OpKind.SigmaMinus, OpKind.Mean, OpKind.StdDev, OpKind.LinReg, OpKind.YHat, OpKind.XHat,
                              OpKind.ClearReg, OpKind.RunStop, OpKind.Pause, OpKind.XLessEqualY, OpKind.XEqualZero }.Select(k => new Op(k, 0)));
        return list;
    }

    /// <summary>
    /// One line per code: the code in two hex digits, then its keycodes, for example "00  22 00"
    /// for GTO 00.
    /// </summary>
    public static string CodeTable => string.Join("\n",
        AllOps.Select((op, index) => $"{index:x2}  {string.Join(' ', Keycodes(op))}"));

    // MARK: Memory image

    /// <summary>
    /// The stored code of each program step.
    /// </summary>
    static readonly Dictionary<Op, int> CodeOf = AllOps.Select((op, i) => (op, i)).ToDictionary(p => p.op, p => p.i);

    /// <summary>
    /// The registers a memory image covers: the ten data registers from FirstRegister, the program
    /// registers down from ProgramStart (seven steps each, a step's code in two digits) and the
    /// first three digits of ProgramEnd, which hold the last program register and its step count.
    /// </summary>
    public static IReadOnlyList<MemoryImage.Register> ImageRegisters =>
        Enumerable.Range(FirstRegister, 10).Concat(Enumerable.Range(ProgramStart - 11, 12))
            .Select(MemoryImage.Register.Full)
            .Append(MemoryImage.Register.DigitRange(ProgramEnd, 0, 2)).ToList();

    public ProgramContent ReadMemoryImage()
    {
        var content = new ProgramContent();
        // Each covered register starts as fourteen zero digits, so unused program steps and unused
        // parts of registers read back as zero.
        foreach (var image in ImageRegisters) content.Registers[image.Address] = new byte[14];
        for (var i = 0; i < registers.Length; i++) content.Registers[FirstRegister + i] = DigitsOf(registers[i]);
        for (var step = 0; step < lines; step++)
        {
            // A step missing from CodeOf is stored as code 0, the same as GTO 00.
            var code = CodeOf.GetValueOrDefault(program[step]);
            var register = content.Registers[ProgramStart - step / 7];
            register[2 * (step % 7)] = (byte)(code & 0xF);
            register[2 * (step % 7) + 1] = (byte)(code >> 4);
        }
        // The marker is the last program register in use. With nine lines it is 252 - 8 / 7 = 251,
        // and end[2] = 8 % 7 + 1 = 2 steps are used there.
        var marker = ProgramStart - (lines - 1) / 7;
        var end = content.Registers[ProgramEnd];
        end[0] = (byte)(marker & 0xF);
        end[1] = (byte)(marker >> 4);
        end[2] = (byte)((lines - 1) % 7 + 1);
        return content;
    }

    /// <summary>Adopts a memory image whole; false (and no change) when the image doesn't decode.</summary>
    public bool LoadMemoryImage(ProgramContent content)
    {
        // The line count is rebuilt from the marker: marker 251 with two last steps gives (252 -
        // 251) * 7 + 2 = 9.
        var end = content.Digits(ProgramEnd);
        var marker = end[1] * 16 + end[0];
        var lastStep = end[2];
        // Every check returns before any state is touched, so a rejected image leaves the machine
        // as it was.
        if (lastStep is < 1 or > 7 || marker > ProgramStart) return false;
        var lines = (ProgramStart - marker) * 7 + lastStep;
        // Only the counts the program can grow to are accepted: 9 plus a multiple of seven, up to
        // 79.
        if (lines is < MinLines or > MaxLines || (lines - 9) % 7 != 0) return false;

        // Steps past the decoded count are filled with GTO 00, the same filler used elsewhere.
        var program = Enumerable.Repeat(new Op(OpKind.Gto, 0), MaxLines).ToArray();
        for (var step = 0; step < lines; step++)
        {
            var digits = content.Digits(ProgramStart - step / 7);
            var code = digits[2 * (step % 7) + 1] * 16 + digits[2 * (step % 7)];
            // Codes past the end of AllOps (232 and up) do not name a step.
            if (code >= AllOps.Count) return false;
            program[step] = AllOps[code];
        }
        var registers = new Num[10];
        for (var i = 0; i < 10; i++)
            if (NumberFrom(content.Digits(FirstRegister + i)) is { } value) registers[i] = value;
            else return false;
        var state = CurrentState;
        state.Program = program;
        state.Lines = lines;
        state.Registers = registers;
        state.Pc = 0;
        CurrentState = state;
        return true;
    }

    /// <summary>
    /// Digit 13 is the sign (9 for negative), digits 3..12 the mantissa from least to most
    /// significant, and digits 0..2 the exponent. Zero is fourteen zero digits.
    /// </summary>
    public static byte[] DigitsOf(Num value)
    {
        var digits = new byte[14];
        if (value.IsZero) return digits;
        digits[13] = value.Negative ? (byte)9 : (byte)0;
        var mantissa = value.Mantissa;
        for (var i = 3; i <= 12; i++)
        {
            digits[i] = (byte)(mantissa % 10);
            mantissa /= 10;
        }
        // A negative exponent is stored as its thousands complement: -3 becomes 997, digits 9, 9,
        // 7.
        var exponent = value.Exponent < 0 ? 1000 + value.Exponent : value.Exponent;
        digits[2] = (byte)(exponent / 100);
        digits[1] = (byte)(exponent / 10 % 10);
        digits[0] = (byte)(exponent % 10);
        return digits;
    }

    public static Num? NumberFrom(byte[] digits)
    {
        // The sign digit and the exponent's hundreds digit must each be 0 or 9, and every digit
        // must be a decimal digit.
        if (digits.Length != 14 || digits.Any(d => d > 9) || digits[13] is not (0 or 9) || digits[2] is not (0 or 9)) return null;
        ulong mantissa = 0;
        for (var i = 12; i >= 3; i--) mantissa = mantissa * 10 + digits[i];
        var exp = digits[1] * 10 + digits[0];
        // A hundreds digit of 9 undoes the complement: 997 keeps 97 and subtracts 100, giving -3
        // as DigitsOf stored it.
        if (digits[2] == 9) exp -= 100;
        return Num.Make(digits[13] == 9, mantissa, exp - 9);
    }
}
