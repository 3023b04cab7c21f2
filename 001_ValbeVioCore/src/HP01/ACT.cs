/*
 * Emulates a processor that fetches one ROM word per ExecuteCycle call and decodes it by its two
 * low bits into a special, subroutine-call, arithmetic or goto instruction. Its registers hold one
 * decimal digit per byte. Arithmetic acts on a digit field chosen from opcode bits 2–4, and some
 * of those fields are bounded by the digit pointer p. The carry left by one instruction is kept as
 * prevCarry and decides whether the next goto is taken, so a test and the goto it guards must be
 * adjacent. Clock, stopwatch and alarm digits are passed to and from the host through
 * IHP01Hardware calls around register copies, and GetState and SetState snapshot and restore the
 * machine.
 */
using System;

namespace ValbeVio.HP01;

/// <summary>The ACT processor core with its clock, stopwatch and alarm registers.</summary>
public sealed class ACT
{
    /// <summary>
    /// Digits 0–13 are what Reset and OpClearReg clear; every register array has two more slots,
    /// sixteen in all, which is the length SetState accepts.
    /// </summary>
    public const int WSize = 14;
    /// <summary>
    /// Digits per full-register copy and exchange, and the range 0–11 that IncP, DecP and SetState
    /// keep p in.
    /// </summary>
    public const int WSize01 = 12;
    public const int ExpSize = 3;
    /// <summary>
    /// Words in the address space; 4096 matches the 12-bit mask applied to pc and to every ROM
    /// fetch.
    /// </summary>
    public const int RomSize = 4096;

    public const byte WakeupKey = 0x3F;

    /// <summary>
    /// Index 0 is the least significant digit, since arithmetic carries from the low end of a field
    /// upward.
    /// </summary>
    public byte[] A = new byte[WSize + 2];
    public byte[] B = new byte[WSize + 2];
    public byte[] C = new byte[WSize + 2];
    public byte[] D = new byte[WSize + 2];
    public byte[] M = new byte[WSize + 2];
    public byte[] Dsp = new byte[WSize + 2];
    public byte[] Cl = new byte[WSize + 2];
    /// <summary>
    /// Status bits are set, cleared and tested one at a time by the bit number in opcode bits 6 and
    /// up; two instructions clear its low or high byte at once.
    /// </summary>
    public ushort S;

    public bool DisplayOn { get; private set; }
    public bool Sleeping { get; private set; }
    public bool Blink { get; private set; }
    public bool Scwp { get; private set; }

    public bool SwDecrement { get; set; }
    public bool SwStarted { get; private set; }
    public byte[] Sw = new byte[WSize + 2];
    public bool AlarmActive { get; set; }
    public byte[] Al = new byte[WSize + 2];

    /// <summary>
    /// When null, the clock and stopwatch instructions still copy registers but notify no one.
    /// </summary>
    public IHP01Hardware? Hardware { get; set; }

    /// <summary>
    /// Two-entry return stack used as a ring: sp wraps with a one-bit mask, so a third nested call
    /// overwrites the oldest return address.
    /// </summary>
    private ushort[] stack = new ushort[2];
    private int sp;
    /// <summary>
    /// Digit pointer 0–11 that bounds the pointer-based fields and chooses the digit for constant
    /// loads.
    /// </summary>
    private int p;
    private byte f;
    /// <summary>
    /// Last key code from PressKey; it stays until the next press or Reset and becomes the jump
    /// offset for the key-dispatch instruction.
    /// </summary>
    private byte keyBuf;

    private ushort pc;
    /// <summary>
    /// Page placed in the high bits of goto and subroutine targets; it follows pc across page
    /// boundaries.
    /// </summary>
    private byte romPage;
    private bool carry;
    /// <summary>
    /// Carry from the previous instruction; a goto is taken only when it is false.
    /// </summary>
    private bool prevCarry;

    private ushort opcode;
    /// <summary>
    /// Opcode bits 6 and up, used as status-bit number, pointer code, constant, ROM page or
    /// hardware row.
    /// </summary>
    private int op6;
    /// <summary>
    /// Inclusive digit range set by SetField for the arithmetic helpers.
    /// </summary>
    private int first;
    private int last;

    private ushort[] rom = [];

    // Digit pointer values for SET P.
    private static readonly int?[] PSetMap =
    [
        null, 11, 8, 0, 5, null, 9, 1, 4, 2, null, 3, 7, 6, 10, null
    ];

    // Digit pointer values for the P test.
    private static readonly int?[] PTestMap =
    [
        1, 11, 8, 0, 5, null, 9, null, 4, 2, null, 3, 7, 6, 10, null
    ];

    public ACT(ushort[] rom)
    {
        ReplaceROM(rom);
        Reset();
    }

    /// <summary>
    /// Shorter images are padded with zero words and longer ones are cut at 4096; registers and pc
    /// are left as they are.
    /// </summary>
    public void ReplaceROM(ushort[] words)
    {
        rom = new ushort[RomSize];
        Array.Copy(words, rom, Math.Min(words.Length, RomSize));
    }

    /// <summary>
    /// A, B, C and D are cleared in place, but M is replaced by a new array, so a reference held to
    /// the old M keeps its digits; Dsp, Cl, Sw, Al and the ROM keep their contents.
    /// </summary>
    public void Reset()
    {
        carry = false;
        prevCarry = false;
        DisplayOn = false;
        Sleeping = false;
        Blink = false;
        Scwp = false;
        SwDecrement = false;
        SwStarted = false;
        AlarmActive = false;
        romPage = 0;
        sp = 0;
        keyBuf = 0;
        pc = 0;
        p = 0;
        S = 0;
        f = 0;
        opcode = 0;
        stack = new ushort[2];
        OpClearReg();
        M = new byte[WSize + 2];
    }

    /// <summary>
    /// Storing the code also ends sleep, so the next ExecuteCycle resumes fetching.
    /// </summary>
    public void PressKey(byte keycode)
    {
        keyBuf = keycode;
        Sleeping = false;
    }

    public void ExecuteCycle()
    {
        // While sleeping no word is fetched and pc stays put until PressKey or SetState clears the
        // flag.
        if (Sleeping) return;

        opcode = RomCode(pc);
        // When this word is immediately followed by the second pattern, it is executed as word 0,
        // which OpSpecial decodes to no action; the following word then runs normally.
        if (opcode == 0b110_010_000 && RomCode((ushort)(pc + 1)) == 0b100_001_100)
            opcode = 0;

        op6 = opcode >> 6;

        // Each instruction starts with carry clear and sees the previous one's result only through
        // prevCarry, so a test must come right before the goto it guards.
        prevCarry = carry;
        carry = false;

        // pc is advanced before execution, so jumps overwrite it and calls push the address of the
        // next word; when the low byte wraps to 0, e.g. 0x1FF to 0x200, romPage follows to 2.
        pc = (ushort)((pc + 1) & 0xFFF);
        if ((pc & 0xFF) == 0)
            romPage = (byte)(pc >> 8);

        switch (opcode & 0b11)
        {
            case 0b00: OpSpecial(); break;
            case 0b01: OpJsb(); break;
            case 0b10: OpArith(); break;
            default: OpGoto(); break;
        }
    }

    ushort RomCode(ushort addr) => rom[addr & 0xFFF];

    // Register operations, field-based.
    void RegZero(byte[] r)
    {
        // These helpers act on digits first through last inclusive, as set by SetField, and leave
        // the rest of the register untouched.
        for (int i = first; i <= last; i++)
            r[i] = 0;
    }

    void RegCopy(byte[] s, byte[] r)
    {
        for (int i = first; i <= last; i++)
            r[i] = s[i];
    }

    void RegExch(byte[] x, byte[] w)
    {
        for (int i = first; i <= last; i++)
        {
            byte tmp = x[i];
            x[i] = w[i];
            w[i] = tmp;
        }
    }

    /// <summary>
    /// Digits move one place toward first; the digit at first is lost and last becomes 0, e.g.
    /// field 0–2 holding 1,2,3 becomes 2,3,0.
    /// </summary>
    void RegShiftRight(byte[] r)
    {
        for (int i = first; i <= last; i++)
            r[i] = (i == last) ? (byte)0 : r[i + 1];
    }

    /// <summary>
    /// Runs from last down so each digit is read before it is overwritten; the digit at last is
    /// lost and first becomes 0.
    /// </summary>
    void RegShiftLeft(byte[] r)
    {
        for (int i = last; i >= first; i--)
            r[i] = (i == first) ? (byte)0 : r[i - 1];
    }

    /// <summary>
    /// Decimal add with carry in and out per digit, where a null source adds only the carry, e.g. 7
    /// + 5 gives 2 with carry set, and that carry is added into the next digit.
    /// </summary>
    void RegAdd(byte[] r, byte[]? s)
    {
        for (int i = first; i <= last; i++)
        {
            byte result = (byte)(r[i] + (s != null ? s[i] : 0) + (carry ? 1 : 0));
            if (result >= 10)
            {
                result -= 10;
                carry = true;
            }
            else
            {
                carry = false;
            }
            r[i] = result;
        }
    }

    /// <summary>
    /// An increment is an add of nothing with the carry preset to 1.
    /// </summary>
    void RegInc(byte[] r)
    {
        carry = true;
        RegAdd(r, null);
    }

    /// <summary>
    /// Computes s1 − s2 − borrow per digit, with null standing for zero, and a null r only
    /// compares. The final carry is the borrow out, set when s1 is below s2 over the field, e.g. 3
    /// − 5 gives 8 with carry.
    /// </summary>
    void RegSub(byte[]? r, byte[]? s1, byte[]? s2)
    {
        for (int i = first; i <= last; i++)
        {
            int t = (s1 != null ? s1[i] : 0) - (s2 != null ? s2[i] : 0) - (carry ? 1 : 0);
            if (t < 0)
            {
                t += 10;
                carry = true;
            }
            else
            {
                carry = false;
            }
            if (r != null) r[i] = (byte)t;
        }
    }

    /// <summary>
    /// Carry ends true only if every digit in the field is zero; the loop stops at the first
    /// nonzero digit.
    /// </summary>
    void RegTestEqual(byte[] s)
    {
        carry = true;
        for (int i = first; i <= last; i++)
        {
            if (s[i] != 0)
            {
                carry = false;
                return;
            }
        }
    }

    /// <summary>
    /// Carry becomes true as soon as any digit in the field is nonzero.
    /// </summary>
    void RegTestNonequal(byte[] s)
    {
        carry = false;
        for (int i = first; i <= last; i++)
        {
            if (s[i] != 0)
            {
                carry = true;
                return;
            }
        }
    }

    void SetField()
    {
        // Codes 0 and 4 depend on p, so the pointer must be set before they are used, e.g. p = 5
        // with code 4 gives digits 0–5.
        int b = (opcode >> 2) & 0b111;
        switch (b)
        {
            case 0b000: first = p; last = p; break;
            case 0b001: first = 3; last = 10; break;  // mantissa
            case 0b010: first = 0; last = 2; break;   // exponent
            case 0b011: first = 0; last = 11; break;
            case 0b100: first = 0; last = p; break;
            case 0b101: first = 3; last = 11; break;
            case 0b110: first = 2; last = 2; break;
            default: first = 11; last = 11; break;
        }
    }

    void OpGoto()
    {
        // The target is opcode bits 2 and up within the current romPage.
        if (!prevCarry)
            pc = (ushort)((romPage << 8) | (opcode >> 2));
    }

    void OpJsb()
    {
        // pc already points past this call, so returning resumes at the next word.
        stack[sp] = pc;
        sp = (sp + 1) & 0b1;
        pc = (ushort)((romPage << 8) | (opcode >> 2));
    }

    void OpReturn()
    {
        // Incrementing a two-entry ring is the same as stepping back, so the most recent push is
        // read first; romPage is reloaded from the restored address.
        sp = (sp + 1) & 0b1;
        pc = stack[sp];
        romPage = (byte)(pc >> 8);
    }

    void OpArith()
    {
        // Bits 5 and up pick the operation; carry is cleared so that adds start with no carry in.
        SetField();
        carry = false;
        switch (opcode >> 5)
        {
            case 0b00000: RegTestNonequal(C); break; // TEST C#0
            case 0b00001: RegZero(C); break;
            case 0b00010: RegInc(C); break;
            // The preset carry makes this C − 0 − 1, a decrement; carry afterwards means C was
            // zero over the field, e.g. digit 0 becomes 9 with carry.
            case 0b00011: carry = true; RegSub(C, C, null); break;
            case 0b00100: RegTestEqual(C); break; // TEST C=0
            case 0b00101: RegAdd(C, C); break;
            // 0 − C with no borrow in, the ten's complement of C over the field.
            case 0b00110: RegSub(C, null, C); break;
            // With the borrow preset this is 0 − C − 1, the nine's complement.
            case 0b00111: carry = true; RegSub(C, null, C); break;
            case 0b01000: RegExch(A, C); break; // ACEX
            case 0b01001: RegCopy(C, A); break; // A=C
            case 0b01010: RegAdd(A, C); break; // A+C
            case 0b01011: RegSub(A, A, C); break; // A-C
            // A − C is computed only for its carry, which is set when A is below C.
            case 0b01100: RegSub(null, A, C); break;
            case 0b01101: RegTestEqual(A); break; // TEST A=0
            case 0b01110: RegAdd(C, A); break;
            case 0b01111: RegSub(C, A, C); break;
            // Compares A with B the same way and stores nothing.
            case 0b10000: RegSub(null, A, B); break;
            case 0b10001: RegZero(A); break;
            case 0b10010: RegInc(A); break;
            // Decrements A in the same way as the C case.
            case 0b10011: carry = true; RegSub(A, A, null); break;
            case 0b10100: RegCopy(A, B); break; // B=A
            case 0b10101: RegExch(A, B); break; // ABEX
            case 0b10110: RegAdd(A, B); break; // A+B
            case 0b10111: RegSub(A, A, B); break; // A-B
            case 0b11000: RegZero(B); break;
            case 0b11001: RegTestNonequal(B); break; // TEST B#0
            case 0b11010: RegCopy(B, C); break; // C=B
            case 0b11011: RegExch(B, C); break; // BCEX
            case 0b11100: RegShiftRight(A); break; // ASR
            case 0b11101: RegShiftLeft(A); break; // ASL
            case 0b11110: RegShiftRight(B); break; // BSR
            default: RegShiftRight(C); break; // CSR
        }
    }

    void OpSpecial()
    {
        // Bits 2–5 pick the group and op6 picks the variant within it; unlisted values fall
        // through with no effect.
        int n = op6;
        switch ((opcode >> 2) & 0b1111)
        {
            case 1: S |= StatusMask; break;
            case 3: OpSetP(); break;
            case 4:
                switch (n)
                {
                    case 0: S &= 0xFF00; break;
                    case 1: S &= 0x00FF; break;
                    case 2: OpGokeys(); break;
                    case 3: OpIncP(); break;
                    case 4: OpDecP(); break;
                    case 5: OpReturn(); break;
                    case 6: Sleeping = true; break;
                }
                break;
            // Copies status bit op6 into carry so that a following goto is skipped when the bit is
            // set.
            case 5: carry = (S & StatusMask) != 0; break;
            case 6: OpLoadConstant(); break;
            case 7:
                switch (n)
                {
                    case 0: OpClearReg(); break;
                    case 1: OpCdex(); break;
                    // Full copies digits 0–11 from its first argument into its second, regardless
                    // of the field.
                    case 2: Full(M, C); break;
                    case 3: Full(D, C); break;
                    case 4: Full(C, M); break;
                    case 7: DisplayOn = true; break;
                    case 8: DisplayOn = false; Blink = false; break;
                    case 9: Blink = true; break;
                    case 10: A[p] = f; break;
                    case 11: f = A[p]; break;
                    case 12: Scwp = true; break;
                    case 13: Scwp = false; break;
                    case 15: Full(Dsp, A); break;
                }
                break;
            case 8:
                // Only variants 0–7 switch pages here.
                if (n < 8) OpSelRom();
                break;
            case 9: S &= (ushort)~StatusMask; break;
            case 11: OpTestPNe(); break;
            // Only romPage changes, so the next goto or call lands in page n while sequential
            // execution continues where pc points.
            case 13: romPage = (byte)n; break;
            case 15: OpHardware(n); break;
        }
    }

    /// <summary>
    /// Exactly 12 digits are copied, so digits 12–15 of the destination keep their values.
    /// </summary>
    static void Full(byte[] src, byte[] dest) => Array.Copy(src, dest, WSize01);

    /// <summary>
    /// Swaps all 12 digits of C and D, independent of the field.
    /// </summary>
    void OpCdex()
    {
        for (int i = 0; i < WSize01; i++)
            (C[i], D[i]) = (D[i], C[i]);
    }

    /// <summary>
    /// For example, op6 = 3 gives 0x0008.
    /// </summary>
    ushort StatusMask => (ushort)(1 << op6);

    void OpSetP()
    {
        // PSetMap turns op6 into a pointer value, e.g. 1 gives 11; null entries leave p unchanged.
        if (PSetMap[op6] is int n) p = n;
    }

    void OpTestPNe()
    {
        // Carry is set when p equals the value PTestMap gives for op6; null entries always clear
        // it.
        carry = PTestMap[op6] is int n && p == n;
    }

    void OpDecP()
    {
        // Wraps 0 to 11, the top of the 12-digit range.
        p = (p == 0) ? 11 : p - 1;
    }

    void OpIncP()
    {
        p++;
        // Wraps 11 back to 0.
        if (p >= WSize01) p = 0;
    }

    void OpLoadConstant()
    {
        // Writes op6 as the digit at p and then moves p down, so consecutive loads fill digits
        // from high to low; e.g. p = 11 loads digit 11 and leaves p at 10.
        if (p < WSize01)
            A[p] = (byte)op6;
        OpDecP();
    }

    void OpSelRom()
    {
        // The low byte of pc, already past this word, is kept, so execution continues at the next
        // offset in the chosen page.
        romPage = (byte)op6;
        pc = (ushort)((romPage << 8) | (pc & 0xFF));
    }

    void OpGokeys()
    {
        // Jumps to the stored key code as an offset in the current page.
        pc = (ushort)((romPage << 8) | keyBuf);
    }

    void OpClearReg()
    {
        // Clears digits 0–13 of A, B, C and D; M and the other registers are untouched.
        for (int i = 0; i < WSize; i++)
        {
            A[i] = 0;
            B[i] = 0;
            C[i] = 0;
            D[i] = 0;
        }
    }

    void OpHardware(int row)
    {
        // Reads ask the host to refresh Cl or Sw before copying into A, and writes copy A first
        // and then notify, so the host sees the new digits. Row 4 and every row above 14 toggle
        // AlarmActive rather than set it.
        switch (row)
        {
            case 0: Hardware?.RefreshClock(); Full(Cl, A); break;
            case 1: Full(A, Cl); Hardware?.ClockWritten(updateAlarm: true); break;
            case 2: Full(A, Cl); Hardware?.ClockWritten(updateAlarm: false); break;
            case 3: Hardware?.RefreshClock(); ClockToDisplay(); break;
            case 4: Full(A, Al); AlarmActive = !AlarmActive; break;
            case 5: Hardware?.RefreshStopwatch(); Full(Sw, A); break;
            case 6: Full(A, Sw); Hardware?.StopwatchWritten(); break;
            case 7: Hardware?.RefreshStopwatch(); StopwatchToDisplay(); break;
            case 8: SwDecrement = true; break;
            case 9: AlarmToDisplay(); break;
            case 10: SwDecrement = false; break;
            case 11: Full(A, Dsp); break;
            case 12: Full(Al, A); break;
            case 13: SwStarted = true; Hardware?.StopwatchStarted(); break;
            case 14: Hardware?.RefreshStopwatch(); SwStarted = false; Hardware?.StopwatchStopped(); break;
            default: AlarmActive = !AlarmActive; break;
        }
    }

    public void ClockToDisplay()
    {
        // Four clock digits go to display positions 4, 5, 7 and 8, leaving position 6 as it is.
        Dsp[4] = Cl[0];
        Dsp[5] = Cl[1];
        Dsp[7] = Cl[2];
        Dsp[8] = Cl[3];
    }

    public void StopwatchToDisplay()
    {
        // Hours the first time; minutes and seconds afterwards.
        int j = ((Sw[6] | Sw[7]) == 0) ? 0 : 2;
        // Digits are written in pairs with a gap after each: j = 2 gives Dsp[3],[4] = Sw[2],[3],
        // Dsp[6],[7] = Sw[4],[5] and Dsp[9],[10] = Sw[6],[7], while j = 0 takes the source two
        // digits lower.
        int k = 3;
        for (int i = 0; i < 6; i++)
        {
            Dsp[k++] = Sw[i + j];
            if ((i & 0b1) != 0)
                k++;
        }
    }

    void AlarmToDisplay()
    {
        // An active alarm changes digit 3, turning 10 into 14 (the WSize value) and anything else
        // into 11; the alarm digits then fill positions 4, 5, 7 and 8 as in ClockToDisplay.
        if (AlarmActive)
            Dsp[3] = (Dsp[3] == 10) ? (byte)ACT.WSize : (byte)11;
        Dsp[4] = Al[0];
        Dsp[5] = Al[1];
        Dsp[7] = Al[2];
        Dsp[8] = Al[3];
    }

    /// <summary>
    /// Registers and stack are cloned so the snapshot does not change with the running core; ROM,
    /// Hardware, prevCarry and the decode fields are not saved.
    /// </summary>
    public State GetState() => new()
    {
        A = (byte[])A.Clone(), B = (byte[])B.Clone(), C = (byte[])C.Clone(), D = (byte[])D.Clone(),
        M = (byte[])M.Clone(), Dsp = (byte[])Dsp.Clone(), Cl = (byte[])Cl.Clone(),
        Sw = (byte[])Sw.Clone(), Al = (byte[])Al.Clone(),
        S = S, P = p, F = f, KeyBuf = keyBuf, RomPage = romPage, Pc = pc, Sp = sp,
        Stack = (ushort[])stack.Clone(),
        Carry = carry, DisplayOn = DisplayOn, Sleeping = Sleeping, Blink = Blink,
        Scwp = Scwp, SwDecrement = SwDecrement, SwStarted = SwStarted, AlarmActive = AlarmActive
    };

    public void SetState(State st)
    {
        // Registers that are null or not 16 long are restored as zeros, and indexes are masked or
        // clamped: p to 0–11, romPage to 4 bits, pc to 12 bits and sp to 1 bit.
        static byte[] Reg(byte[]? r) => (r != null && r.Length == 16) ? (byte[])r.Clone() : new byte[16];
        (A, B, C, D, M, Dsp, Cl, Sw, Al) = (Reg(st.A), Reg(st.B), Reg(st.C), Reg(st.D),
            Reg(st.M), Reg(st.Dsp), Reg(st.Cl), Reg(st.Sw), Reg(st.Al));

        S = st.S;
        p = Math.Clamp(st.P, 0, WSize01 - 1);
        f = st.F;
        keyBuf = st.KeyBuf;
        romPage = (byte)(st.RomPage & 0xF);
        pc = (ushort)(st.Pc & 0xFFF);
        sp = st.Sp & 0b1;
        stack = st.Stack is { Length: 2 } sk ? (ushort[])sk.Clone() : new ushort[2];
        // The next cycle moves this carry into prevCarry, so a goto right after the snapshot point
        // behaves as it would have.
        carry = st.Carry;
        prevCarry = false; // not persisted
        DisplayOn = st.DisplayOn;
        Sleeping = st.Sleeping;
        Blink = st.Blink;
        Scwp = st.Scwp;
        SwDecrement = st.SwDecrement;
        SwStarted = st.SwStarted;
        AlarmActive = st.AlarmActive;
    }

    /// <summary>
    /// Plain data carrier for GetState and SetState; its empty default arrays become zeroed
    /// registers when restored.
    /// </summary>
    public sealed class State
    {
        public byte[] A { get; set; } = [];
        public byte[] B { get; set; } = [];
        public byte[] C { get; set; } = [];
        public byte[] D { get; set; } = [];
        public byte[] M { get; set; } = [];
        public byte[] Dsp { get; set; } = [];
        public byte[] Cl { get; set; } = [];
        public byte[] Sw { get; set; } = [];
        public byte[] Al { get; set; } = [];
        public ushort S { get; set; }
        public int P { get; set; }
        public byte F { get; set; }
        public byte KeyBuf { get; set; }
        public byte RomPage { get; set; }
        public ushort Pc { get; set; }
        public int Sp { get; set; }
        public ushort[] Stack { get; set; } = [];
        public bool Carry { get; set; }
        public bool DisplayOn { get; set; }
        public bool Sleeping { get; set; }
        public bool Blink { get; set; }
        public bool Scwp { get; set; }
        public bool SwDecrement { get; set; }
        public bool SwStarted { get; set; }
        public bool AlarmActive { get; set; }
    }
}
