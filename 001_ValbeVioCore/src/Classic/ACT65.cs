using System;
using System.Collections.Generic;
using System.Linq;

namespace ValbeVio.Classic;

/// <summary>
/// ACT65 contains the main logic of the calculator processor. Its small instruction set
/// is decoded and implemented here, and it also manages the program memory in RAM.
/// </summary>
public sealed class ACT65 : IProcessor
{
    // General

    /// <summary>
    /// Status has 16 flags numbered 0 to 15.
    /// </summary>
    public ushort S { get; set; }

    public bool DisplayOn { get; private set; }

    /// <summary>
    /// ProgramPointer is the position just before the pointer marker in program memory.
    /// <see cref="Cleanup"/> maintains this via the marker position.
    /// </summary>
    public int ProgramPointer { get; private set; }

    // Arithmetic registers

    public byte[] A { get; } = new byte[16];
    /// <summary>
    /// Digit registers have 16 cells although a word uses 14, so a pointer field with p at 14 or 15
    /// still indexes inside the array.
    /// </summary>
    public byte[] B { get; } = new byte[16];
    readonly byte[] c = new byte[16];
    /// <summary>
    /// The stack and M registers stay packed, 7 bytes for 14 digits. Every transfer goes through
    /// Compress or Decompress.
    /// </summary>
    byte[] y = new byte[7], z = new byte[7], t = new byte[7], m = new byte[7];

    // RAM registers

    public const int WSize = 14;        // Number of digit positions in a working register.
    public const int ExpSize = 3;       // Same for the exponent.
    public const int RomSize = 0x1000;  // 4K of ROM that the processor can address.
    public const int RamRegisters = 64; // Number of 56-bit data registers, r00 to r63.
    public const int ProgramStart = 112; // First step of the programmable memory.
    public const int ProgramSteps = 100;                  // Number of user steps in the program memory.

    /// <summary>
    /// Register n occupies bytes 7n to 7n + 6. Program memory starts at byte 112, which is the
    /// first byte of register 16, and its up to 103 cells reach byte 214 inside register 30.
    /// Register transfers at those addresses therefore touch program steps.
    /// </summary>
    readonly byte[] ram = new byte[RamRegisters * 7]; // 64 registers of 56 bits (14 nibbles) each.

    /// <summary>
    /// 102 cells hold the 63 marker, the pointer marker and 100 steps. It is 103 while a data
    /// marker is present as well.
    /// </summary>
    int memlen = 102; // Length of the program memory including markers.
    /// <summary>
    /// These are caches only. PointerPos checks the byte at the cached position and rescans when it
    /// no longer holds the marker.
    /// </summary>
    int pos61 = 1; // Last known position of the program pointer marker.
    int pos57 = 1; // Last known position of the data marker.

    // RAM control bits

    int p = 0; // Position pointer; cursor to indicate next LD constant pos or RTN digit, and field limit for arithmetic.
    byte f = 0; // Bitmask for the status-controlling flags.
    byte keyBuf = 0; // Key code stored by the last key press.
    byte ramAddr = 0; // RAM address for C<->RAM transfers and exchanges.

    // Main program counter

    byte pc = 0; // Pointer to next ROM instruction address if no GOTO.
    byte rom = 0; // ROM page number for code lookup, placed from bit 8 of the ROM address.
    byte grp = 0; // ROM group number for code lookup, placed at bit 11 of the ROM address.

    // Delayed ROM selection

    byte delRom = 0; // Delayed rom value.
    byte delGrp = 0; // Ditto grp value.
    byte stack = 0; // Contents of the program counter at subroutine call.

    bool carry = false; // Carry or borrow flag of the current instruction.
    bool prevCarry = false; // Carry of the previous instruction, tested by GOTO.

    byte buffer = 0; // RAM buffer register, used for moves and searches in program memory.
    byte endstate = 0; // Program memory status bits: bit 0 for a used last step; bit 1 for the pointer at the end.
    byte over = 0; // Offset added to the next GOTO address, taken from the RAM buffer.

    // Main opcode register

    ushort opcode = 0; // Current instruction.
    int op6 = 0; // Current instruction shifted right by 6 bits.

    // Support for the arithmetic instructions

    const byte NumberBase = 10; // Number base for digit arithmetic.
    int first = 0; // First digit of the current field.
    int last = 0; // Last digit of the current field, calculated by SetField.

    ushort[] romWords;

    public ACT65(ushort[] rom)
    {
        romWords = Words(rom);
        Reset();
    }

    static ushort[] Words(ushort[] rom)
    {
        var words = new ushort[RomSize];
        // Short images are padded with zero words and long ones are cut to 4096. The array is
        // always RomSize long, so the masked fetch index stays in range.
        Array.Copy(rom, words, Math.Min(rom.Length, RomSize));
        return words;
    }

    /// <summary>
    /// Only the ROM words change. Registers, counters and RAM keep their state.
    /// </summary>
    public void ReplaceROM(ushort[] rom) => romWords = Words(rom);

    /// <summary>
    /// Clears the flags, the status, the program counters and the stack. It also erases the arithmetic
    /// registers. The RAM program memory is initialized.
    /// </summary>
    public void Reset()
    {
        // The data registers in RAM are not cleared here. OpMemoryInit only rewrites the program
        // cells.
        carry = prevCarry = DisplayOn = false;
        delRom = rom = delGrp = grp = keyBuf = pc = 0;
        p = 0;
        S = 0;
        f = 0;
        opcode = 0;
        OpClearReg();
        stack = 0;

        OpMemoryInit();
    }

    /// <summary>
    /// Called on key press. Stores the key code in the key buffer and sets status bit 0.
    /// </summary>
    public void PressKey(byte keycode)
    {
        // Only the low 7 bits are kept. Status bit 0 marks the key press until something clears S.
        keyBuf = (byte) (keycode & 0x7F);
        S |= 1;
    }

    /// <summary>
    /// Decodes and executes the most recent instruction, then cycles the ROM address.
    /// </summary>
    public void ExecuteCycle()
    {
        // The ROM address is grp at bit 11, rom at bits 8–10 and pc in the low byte. Example: grp
        // 1, rom 2 and pc 0x34 give 0x800 | 0x200 | 0x34 = 0xA34. The 0xFFF mask keeps the index
        // inside the 4096-word array.
        opcode = romWords[(grp << 11 | rom << 8 | pc) & 0xFFF];
        op6 = opcode >> 6;
        pc++;
        // Carry is saved before it is cleared, so a GOTO in this cycle tests the carry of the
        // previous instruction.
        prevCarry = carry;
        carry = false;

        switch (opcode & 3)
        {
            case 0: OpSpecial(); break;
            case 1: OpJsb(); break;
            case 2: OpArith(); break;
            default: OpGoto(); break; // Or 3
        }
    }

    //

    void RegZero(byte[] d) { for (int i = first; i <= last; i++) d[i] = 0; }

    void RegCopy(byte[] s, byte[] d) { for (int i = first; i <= last; i++) d[i] = s[i]; }

    void RegExch(byte[] x, byte[] w) { for (int i = first; i <= last; i++) { byte d = x[i]; x[i] = w[i]; w[i] = d; } }

    void RegShiftRight(byte[] d) { for (int i = first; i <= last; i++) d[i] = i == last ? (byte) 0 : d[i + 1]; }

    void RegShiftLeft(byte[] d) { for (int i = last; i >= first; i--) d[i] = i == first ? (byte) 0 : d[i - 1]; }

    /// <summary>
    /// Adds s and the carry to d digit by digit over the current field.
    /// If s is null, only the carry is added.
    /// </summary>
    void RegAdd(byte[] d, byte[]? s)
    {
        for (int i = first; i <= last; i++)
        {
            // Example: d = 7, s = 5 and a carry in give 13, which stores 3 and carries 1 into the
            // next digit.
            byte sum = (byte) (d[i] + (s == null ? 0 : s[i]) + (carry ? 1 : 0));

            if (sum >= NumberBase)
            {
                sum -= NumberBase;
                carry = true;
            }
            else
                carry = false;

            d[i] = sum;
        }
    }

    /// <summary>
    /// Increments d over the current field.
    /// </summary>
    void RegInc(byte[] d)
    {
        carry = true;
        RegAdd(d, null);
    }

    /// <summary>
    /// Calculate nibble-wise d = s1 - s2 - c.
    /// </summary>
    /// <param name="d">Outcome register, may be null.</param>
    void RegSub(byte[]? d, byte[]? s1, byte[]? s2)
    {
        for (int i = first; i <= last; i++)
        {
            int l = s1 == null ? 0 : s1[i];
            int r = s2 == null ? 0 : s2[i];

            // Subtract with carry
            sbyte dif = (sbyte) (l - r - (carry ? 1 : 0));

            // Example: l = 3, r = 5 and no borrow in give -2, which stores 8 and borrows from the
            // next digit.
            if (dif >= 0)
                carry = false;
            else
            {
                dif += (sbyte) NumberBase;
                carry = true;
            }

            if (d != null) d[i] = (byte) dif; // Permit ARITH that omits the result register
        }
    }

    void RegTestEqual(byte[]? s)
    {
        carry = true;
        for (int i = first; i <= last; i++)
        {
            if (s[i] != 0)
            {
                carry = false;
                break;
            }
        }
    }

    void RegTestNonequal(byte[]? s)
    {
        carry = false;
        for (int i = first; i <= last; i++)
        {
            if (s[i] != 0)
            {
                carry = true;
                break;
            }
        }
    }

    //

    static byte[] Compress(byte[] src)
    {
        var dest = new byte[7];
        // Odd digits go to the high nibble. Digits 5 at index 2 and 9 at index 3 pack to 0x95 in
        // byte 1. Only the low four bits of each digit survive.
        for (int i = 0; i < 7; i++) dest[i] = (byte) ((src[2 * i + 1] << 4) | (src[2 * i] & 0xF));
        return dest;
    }

    static void Decompress(ReadOnlySpan<byte> src, byte[] dest)
    {
        for (int i = 0; i < 7; i++)
        {
            dest[2 * i + 1] = (byte) (src[i] >> 4);
            dest[2 * i] = (byte) (src[i] & 0xF);
        }
    }

    void SetField()
    {
        switch (opcode >> 2 & 7)
        {
            // The field depends on p. With p at 14 or 15 it addresses the spare cells beyond the
            // word.
            case 0: first = p; last = p; break; // Pointer
            case 1: first = 3; last = 12; break; // Mantissa
            case 2: first = 0; last = ExpSize - 1; break; // Exponent
            case 3: first = 0; last = WSize - 1; break; // Whole word
            case 4: first = 0; last = p; break; // All, i.e., 0..pos
            case 5: first = 3; last = WSize - 1; break; // Mantissa with sign; omits the exponent
            case 6: first = last = ExpSize - 1; break; // Highest exponent digit
            default: first = last = WSize - 1; break; // 7, Sign
        }
    }

    // Instructions

    void OpGoto()
    {
        if (!prevCarry)
        {
            // The target low byte is the opcode address plus the offset, wrapping at 256. Example:
            // 0xF0 + 0x20 = 0x110 becomes 0x10.
            pc = (byte) ((opcode >> 2) + over);
            rom = delRom;
            grp = delGrp;
            // The offset is consumed only by a taken jump. A GOTO that is skipped leaves it for
            // the next one.
            over = 0;
        }
    }

    void OpJsb()
    {
        // Only one return address is kept, so a nested call overwrites it.
        stack = pc;
        rom = delRom;
        pc = (byte) (opcode >> 2);

        // Flag bit 7 is one-shot. The low 6 bits of the target are copied to buffer and the flag
        // is cleared.
        if ((f & 0x80) != 0)
        {
            buffer = (byte) (pc & 0x3F);
            f &= 0x7F;
        }
    }

    /// <summary>
    /// OpReturn continues program execution at the address saved by OpJsb.
    /// </summary>
    void OpReturn() => pc = stack;

    void OpArith()
    {
        SetField();
        carry = false;
        switch (opcode >> 5)
        {
            case 0x00: RegTestNonequal(B); break;
            case 0x01: RegZero(B); break;
            case 0x02: RegSub(null, A, c); break; // A?C
            case 0x03: RegTestEqual(c); break; // C=0
            case 0x04: RegCopy(B, c); break; // B->C
            // With no borrow in, digits below the lowest nonzero one stay 0, that digit becomes 10
            // - d, and the ones above become 9 - d. For example, 0 3 0 (high to low) gives 9 7 0.
            case 0x05: RegSub(c, null, c); break; // CO complement (-c or 10-c)
            case 0x06: RegZero(c); break; // CLRC
            // Presetting the borrow turns every digit into 9 - d.
            case 0x07: carry = true; RegSub(c, null, c); break; // 9-c

            case 0x08: RegShiftLeft(A); break; // Sa
            case 0x09: RegCopy(A, B); break; // A->B
            case 0x0A: RegSub(c, A, c); break; // C=A-C
            // Presetting the borrow subtracts 1 from the field. A borrow out of the top means the
            // field was all zeros.
            case 0x0B: carry = true; RegSub(c, c, null); break; // Decrement c
            case 0x0C: RegCopy(c, A); break; // copy c to a
            case 0x0D: RegTestNonequal(c); break; // C=/=0
            case 0x0E: RegAdd(c, A); break; // c+=a
            case 0x0F: RegInc(c); break; // increment c

            case 0x10: RegSub(null, A, B); break; // A?B
            case 0x11: RegExch(B, c); break;
            case 0x12: RegShiftRight(c); break;
            case 0x13: RegTestEqual(A); break; // A=0
            case 0x14: RegShiftRight(B); break; // Sb
            case 0x15: RegAdd(c, c); break; // C+C
            case 0x16: RegShiftRight(A); break;
            case 0x17: RegZero(A); break;

            case 0x18: RegSub(A, A, B); break; // A-B
            case 0x19: RegExch(A, B); break;
            case 0x1A: RegSub(A, A, c); break;
            case 0x1B: carry = true; RegSub(A, A, null); break;
            case 0x1C: RegAdd(A, B); break;
            case 0x1D: RegExch(A, c); break;
            case 0x1E: RegAdd(A, c); break;
            default: RegInc(A); break;
        }
    }

    void OpSpecial()
    {
        // Bits 2–5 select the group, and bits 6 and up are the operand each case reads.
        switch (opcode >> 2 & 0xF)
        {
            case 0:
                switch (opcode >> 6)
                {
                    case 1: over = buffer; break; // Offset for the next GOTO
                    case 2: OpMemoryInsert(); break;
                    case 4: OpMarkAndSearch(); break;
                    case 6: OpMemoryDelete(); break;
                    case 10: OpSearchForLabel(); break;
                    case 12: OpPointerAdvance(); break;
                    case 14: OpMemoryInit(); break;
                }
                break;
            case 1: OpSetS(); break;
            case 3: p = opcode >> 6; break; // Set pointer
            case 4:
                switch (opcode >> 6)
                {
                    case 3: OpGokeys(); break; // GOKEYS
                    // Only even operands select a ROM page. Odd ones other than 3 do nothing.
                    default: if ((opcode >> 6 & 1) == 0) OpSelRom(); break;
                }

                break;
            // Carry is set when status bit op6 is 1. Example: op6 = 3 tests mask 0x0008.
            case 5: carry = (S & StatusMask) != 0; break;
            case 6: if ((opcode >> 6) is >= 0 and < 10) OpLoadConstant(); break; // load constant
            // This wraps modulo 16, so p = 0 becomes 15.
            case 7: if ((opcode >> 6) == 0) p = ((p - 1) & 15); break; // position decrement
            case 8: OpSetF(); break;
            case 9: S = (ushort) (S & ~StatusMask); break; // clear status bit
            case 10:
                switch (opcode >> 6)
                {
                    case 0: DisplayOn = !DisplayOn; break;
                    case 2: OpCExchM(); break; // CXM
                    case 4: OpCToStack(); break;
                    case 6: OpStackToA(); break;
                    case 8: DisplayOn = false; break;
                    case 10: Decompress(m, c); break; // m -> c, as on the ACT
                    case 12: OpDownRotate(); break;
                    case 14: OpClearReg(); break;
                }

                break;
            case 11: carry = p == opcode >> 6; break; // position=constant
            case 12:
                switch (opcode >> 6)
                {
                    case 0: OpReturn(); break;
                    // Only digit 12 of C supplies the register address.
                    case 9: ramAddr = c[12]; break;
                    case 11: CToRegister(ramAddr); break;
                }

                break;
            case 13:
                switch (opcode >> 6)
                {
                    case 0: S = 0; break;
                    // The delayed group comes from opcode bit 7.
                    case 8: case 10: delGrp = (byte) (opcode >> 7 & 1); break;
                    // Bit 3 of delRom is kept and the page bits from opcode bit 7 upward are ORed
                    // in.
                    default: if ((opcode >> 6 & 1) == 1) delRom = (byte) (delRom & 8 | opcode >> 7); break;
                }

                break;
            case 14:
                switch (opcode >> 6)
                {
                    case 1: OpMemoryFull(); break;
                    case 11: RegisterToC(ramAddr); break;
                }

                break;
            case 15:
                if ((opcode >> 6) == 0) p = ((p + 1) & 15);
                break;
        }
    }

    // Internal instructions

    ushort StatusMask => (ushort) (1 << op6);

    void OpSetS()
    {
        S = (ushort) (S | StatusMask);
        // Setting status bit 0 is the only status write that also commits the delayed group.
        if (op6 == 0) grp = delGrp;
    }

    void OpLoadConstant()
    {
        // Only cells 0–13 take a digit, but p still steps down and wraps 0 to 15. Successive loads
        // therefore fill digits from high to low.
        if (p < WSize) c[p] = (byte) op6;
        p = p - 1 & 15;
    }

    void OpSelRom()
    {
        rom = (byte) (opcode >> 7);
        grp = delGrp;
        // delRom is synced so a later GOTO or JSB, which copy delRom into rom, stays on this page.
        delRom = rom;
    }

    void OpGokeys()
    {
        // The key code becomes the low byte of the program counter. rom and grp are unchanged, so
        // the jump stays in the current page.
        pc = keyBuf;

        if ((f & 0x80) != 0)
        {
            buffer = (byte) (pc & 0x3F);
            f &= 0x7F;
        }
    }

    void OpSetF()
    {
        int t = opcode >> 7;

        // Bit 6 of the opcode (mask 64) chooses between setting flag t and testing it.
        if ((opcode & RamRegisters) == 0)
        {
            f |= (byte) (1 << t);
            return;
        }

        // A set flag is consumed: status bit 11 is raised and the flag is cleared.
        if ((f & (1 << t)) != 0)
        {
            S |= 1 << 11;
            f &= (byte) ~(1 << t);
        }

        // Flag 5 raises status bit 11 even when the flag was clear.
        if (t == 5) S |= 1 << 11;
    }

    void OpClearReg()
    {
        for (int i = 0; i < WSize; i++) A[i] = B[i] = c[i] = 0;
        y = z = t = m = new byte[7];
    }

    void OpCExchM()
    {
        var res = Compress(c);
        Decompress(m, c);
        m = res;
        grp = delGrp;
    }

    void OpCToStack()
    {
        // The old t value is discarded.
        t = z;
        z = y;
        y = Compress(c);
    }

    void OpStackToA()
    {
        Decompress(y, A);
        // t keeps its value, so after the pop z and t hold the same value.
        y = z;
        z = t;
    }

    void OpDownRotate()
    {
        var comp = Compress(c);
        Decompress(y, c);
        y = z;
        z = t;
        t = comp;
    }

    void RegisterToC(byte addr)
    {
        // Addresses of 64 and above are ignored and C stays unchanged.
        if (addr >= RamRegisters) return;
        Decompress(ram.AsSpan(addr * 7, 7), c);
    }

    void CToRegister(byte addr)
    {
        if (addr >= RamRegisters) return;
        Array.Copy(Compress(c), 0, ram, addr * 7, 7);
    }

    //

    /// <summary>
    /// Returns the byte of program step i, stored at RAM byte ProgramStart + i.
    /// </summary>
    byte Prog(int i) => ram[ProgramStart + i];

    /// <summary>
    /// Sets a program datum via RAM.
    /// </summary>
    void SetProg(int i, byte value) => ram[ProgramStart + i] = value;

    int PointerPos()
    {
        // While memlen is 103 the data marker 57 is located instead of the pointer marker 61.
        bool neither = memlen == 103;
        byte marker = neither ? (byte) 57 : (byte) 61;
        int pos = neither ? pos57 : pos61;
        if (pos < memlen && Prog(pos) == marker) return pos;

        for (pos = 1; pos < memlen && Prog(pos) != marker; pos++) { }

        // When no marker is found the result is 1 and the cache is left as is.
        if (pos == memlen) return 1;

        if (neither)
            pos57 = pos;
        else
            pos61 = pos;

        return pos;
    }

    byte Prog(int i, int? skip)
    {
        // Steps are read as if cell skip were removed. Indices at or past skip read one cell
        // further, and reading past the end gives 0. Example: Prog(5, 5) returns Prog(6).
        if (skip == null || i < skip) return Prog(i);
        if (i + 1 >= memlen) return 0;
        return Prog(i + 1);
    }

    int LabelPos(int start, byte label, int? skip = null)
    {
        // A label is step 43 followed by the label byte. The position returned is that of the
        // label byte.
        bool IsLabel(int k) => Prog(k - 1, skip) == 43 && Prog(k, skip) == label;

        int pos = start;
        while (pos < memlen && !IsLabel(pos))
            pos++;

        // The search wraps once to cell 1, and 0 means no label was found. Cell 0 holds 63, so a
        // match never needs index -1.
        if (pos == memlen)
        {
            pos = 1;
            while (pos < memlen && !IsLabel(pos))
                pos++;
            if (pos == memlen)
                pos = 0;
        }

        return pos;
    }

    void Cleanup()
    {
        int pos = PointerPos();

        // Example: right after init the marker is at 1, so ProgramPointer is 0 and buffer gets the
        // 63 from cell 0.
        ProgramPointer = pos - 1;
        buffer = Prog(pos - 1);
        endstate = 0;
        if (Prog(memlen - 1) != 0) endstate |= 1;               // Last program step in use, end state bit 0
        if (pos == memlen - 1) endstate |= 2;                   // Pointer at the end, end state bit 1
    }

    void Insert(int start, byte value)
    {
        // Markers at or after start shift right with the data, so their cached positions follow.
        if (pos61 >= start) pos61++;
        if (pos57 >= start) pos57++;

        byte k = value;
        // The old last cell is shifted out and lost.
        for (int i = start; i < memlen; i++)
        {
            byte l = Prog(i);
            SetProg(i, k);
            k = l;
        }
    }

    void Delete(int start)
    {
        // A marker exactly at start is the deleted cell. Its cache is left alone and PointerPos
        // rescans.
        if (pos61 > start) pos61--;
        if (pos57 > start) pos57--;

        for (int i = start + 1; i < memlen; i++)
            SetProg(i - 1, Prog(i));
        SetProg(memlen - 1, 0);
    }

    void Move(int from, int to)
    {
        // The cells between from and to rotate by one and the from byte lands at to. Example: from
        // 2, to 5 moves cells 3–5 down to 2–4 and the old cell 2 into 5, and markers in 3–5 move
        // down one.
        byte data = Prog(from);

        if (to > from)
        {
            for (int i = from; i < to; i++)
                SetProg(i, Prog(i + 1));
            if (pos61 > from && pos61 <= to) pos61--;
            if (pos57 > from && pos57 <= to) pos57--;
        }
        else if (to < from)
        {
            for (int i = from; i > to; i--)
                SetProg(i, Prog(i - 1));
            if (pos61 >= to && pos61 < from) pos61++;
            if (pos57 >= to && pos57 < from) pos57++;
        }

        SetProg(to, data);
        // A moved marker gets its cache set last, overriding the range adjustment above.
        if (data == 61) pos61 = to;
        if (data == 57) pos57 = to;
    }

    void MoveMarker(int n2, int q, byte marker)
    {
        // When q is the last cell there is no room after the label, so the marker is removed
        // instead.
        if (q + 1 >= memlen) Delete(n2);
        else
        {
            Move(n2, q + 1);
            SetProg(q + 1, marker);
            if (marker == 61) pos61 = q + 1;
            if (marker == 57) pos57 = q + 1;
        }
    }

    void OpMemoryFull()
    {
        A[0] = (byte) (endstate & 1);
        if ((endstate & 2) != 0) f |= 4;
    }

    void OpMemoryInsert()
    {
        int pos = PointerPos();
        // This is refused while the pointer marker is in the last cell. Otherwise Insert pushes
        // the last step out.
        if (pos < memlen - 1)
        {
            Insert(pos, buffer);
            Cleanup();
        }
    }

    void OpMarkAndSearch()
    {
        int n2 = PointerPos();
        // A data marker is present: it moves behind the label, or it is removed when no label
        // exists.
        if (memlen == 103)
        {
            int pos = LabelPos(n2, buffer, n2);

            if (pos == 0)
            {
                Delete(n2);
                memlen = 102;
            }
            else
                MoveMarker(n2, pos, 57); // Mark [57] used to refer to data registers
        }
        else
        {
            // memlen is raised to 103 before the search so Insert shifts into the extra cell and
            // no step is lost. It is reset to 102 if there is no label.
            memlen = 103;
            int pos = LabelPos(n2, buffer);

            if (pos == 0)
                memlen = 102;
            else
            {
                Insert(pos + 1, 57);
                // Insert does not cache the new marker cell, so pos57 is set here.
                if (pos + 1 < memlen) pos57 = pos + 1;
            }
        }

        Cleanup();
    }

    void OpMemoryDelete()
    {
        int pos = PointerPos();
        // This deletes the step before the marker. Nothing is deleted when the marker sits at 1,
        // right after the 63.
        if (pos > 1) Delete(pos - 1);
        Cleanup();
    }

    void OpSearchForLabel()
    {
        int n2 = PointerPos();
        byte marker = Prog(n2);
        int pos = LabelPos(n2, buffer, n2);

        // Without a label and a data marker, MoveMarker gets q = 0 and puts the marker at cell 1.
        if (pos == 0 && memlen == 103)
        {
            Delete(n2);
            memlen = 102;
        }
        else
            MoveMarker(n2, pos, marker);
        Cleanup();
    }

    void OpPointerAdvance()
    {
        int pos = PointerPos();
        byte marker = Prog(pos);

        // The marker swaps with the next step. From the last cell it wraps back to cell 1.
        if (pos < memlen - 1)
        {
            SetProg(pos, Prog(pos + 1));
            SetProg(pos + 1, marker);
            if (marker == 61) pos61 = pos + 1;
            if (marker == 57) pos57 = pos + 1;
        }
        else
            Move(pos, 1); // Move pointer to top

        Cleanup();
    }

    /// <summary>
    /// Returns true if code is a program marker (57, 61, or 63).
    /// </summary>
    static bool IsMarker(byte code) => code is 57 or 61 or 63;

    /// <summary>
    /// Load a program of 100 steps (bytes) into program memory, behind the markers 63 and 61.
    /// Marker codes and values above 63 count as 0.
    /// </summary>
    public void LoadProgram(byte[] steps)
    {
        memlen = 102; // replacement of OpMemoryInit
        SetProg(0, 63);
        SetProg(1, 61);
        // Cell 0 holds 63 and cell 1 the pointer marker. Steps 1–100 go into cells 2–101.
        for (int i = 0; i < ProgramSteps; i++)
        {
            // Short input is padded with zero steps, and bytes past 100 are ignored.
            byte step = i < steps.Length ? steps[i] : (byte) 0;
            // Stripping marker codes leaves a single 61, so PointerPos finds the pointer at cell
            // 1.
            SetProg(i + 2, IsMarker(step) || step > 63 ? (byte) 0 : step);
        }
        Cleanup();
    }

    /// <summary>
    /// Read back the stored user program as up to 100 steps,
    /// stripping the pointer and data markers.
    /// </summary>
    public byte[] ReadProgram()
    {
        var list = new List<byte>();
        bool skipData = false, skipProgram = memlen != 103; // The data marker is only present in memlen 103
        // The scan starts at 1 to leave out the 63 in cell 0.
        for (int i = 1; i < memlen; i++)
        {
            byte value = Prog(i);

            // First mark indicates program pointer
            if (!skipData && value == 61) skipData = true;
            // Second mark indicates data pointer
            else if (!skipProgram && value == 57) skipProgram = true;
            else list.Add(value);
        }
        // Either memlen yields exactly 100 steps: 102 minus the 63 and 61 cells, or 103 minus 63,
        // 61 and 57.
        return Enumerable.Take(list, ProgramSteps).ToArray();
    }

    void OpMemoryInit()
    {
        memlen = 102;
        SetProg(0, 63);
        SetProg(1, 61);
        for (int i = 2; i < 102; i++) SetProg(i, 0);
        pos61 = 1;
        Cleanup();
    }
}
