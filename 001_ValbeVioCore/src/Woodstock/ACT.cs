using System;

namespace ValbeVio.Woodstock;

/// <summary>
/// Emulation of the ACT processor.
/// </summary>
public sealed class ACT
{
    // Machine constants.
    /// <summary>
    /// Word length.
    /// </summary>
    public const int WSize = 14;
    /// <summary>
    /// RAM address size.
    /// </summary>
    public const int ExpSize = 3;
    /// <summary>
    /// ROM size, in instructions.
    /// </summary>
    public const int RomSize = 4096;
    /// <summary>
    /// Size of an HP-67 bank-switched ROM, in instructions.
    /// </summary>
    public const int Hp67RomSize = 2 * RomSize;
    /// <summary>
    /// Size of an HP-19C bank-switched ROM, in instructions.
    /// </summary>
    public const int Hp19RomSize = RomSize + 1024;

    /// <summary>
    /// Number of RAM registers.
    /// </summary>
    public int RamSize { get; }

    /// <summary>
    /// Whether all memory is contiguous.
    /// </summary>
    public bool ContinuousMemory { get; }

    // Processor registers.
    /// <summary>
    /// Status register.
    /// </summary>
    public ushort S;

    /// <summary>
    /// Program counter.
    /// </summary>
    public ushort Pc { get; private set; }

    /// <summary>
    /// Pointer, used to access registers.
    /// </summary>
    public int P;

    /// <summary>
    /// Arithmetic registers.
    /// </summary>
    public readonly byte[] A = new byte[16], B = new byte[16], C = new byte[16];

    /// <summary>
    /// Flag register.
    /// </summary>
    private byte f;

    /// <summary>
    /// Display state.
    /// </summary>
    public bool DisplayOn { get; private set; }

    /// <summary>
    /// Last key code pressed.
    /// </summary>
    private byte keyBuf;

    /// <summary>
    /// RAM registers.
    /// </summary>
    public byte[][] Ram;

    /// <summary>
    /// Most recently edited RAM address.
    /// </summary>
    private byte ramAddr;

    /// <summary>
    /// Register 0.
    /// </summary>
    private byte[] y = new byte[7];
    /// <summary>
    /// Register 1.
    /// </summary>
    private byte[] z = new byte[7];
    /// <summary>
    /// Register 2.
    /// </summary>
    private byte[] t = new byte[7];

    /// <summary>
    /// Next ROM address register.
    /// </summary>
    private byte delRom;
    /// <summary>
    /// Stack registers.
    /// </summary>
    private int sp;
    /// <summary>
    /// Two-level return stack; sp toggles between 0 and 1, so a third nested JSB overwrites the
    /// oldest return address.
    /// </summary>
    private readonly ushort[] stack = new ushort[2];

    /// <summary>
    /// Arithmetic carry.
    /// </summary>
    private bool carry = false;
    /// <summary>
    /// Carry in previous step.
    /// </summary>
    private bool prevCarry = false;
    /// <summary>
    /// Conditional branch.
    /// </summary>
    private bool branch = false;
    /// <summary>
    /// Delayed `SELROM` is pending.
    /// </summary>
    private bool delRomPending = false;
    /// <summary>
    /// Previous instruction was 0x1d0.
    /// </summary>
    private bool pCarry = false;

    /// <summary>
    /// Registers used by RAM transfer instructions.
    /// </summary>
    private readonly byte[] m = new byte[7], n = new byte[7];
    /// <summary>
    /// Number base.
    /// </summary>
    private byte numberBase = 10;

    /// <summary>
    /// Current instruction.
    /// </summary>
    private ushort opcode = 0;
    /// <summary>
    /// Six most significant bits of the instruction code.
    /// </summary>
    private int op6 = 0;

    /// <summary>
    /// First digit to process in arithmetic instructions.
    /// </summary>
    private int first = 0;
    /// <summary>
    /// Last digit to process in arithmetic instructions.
    /// </summary>
    private int last = 0;

    /// <summary>
    /// Calculator is running.
    /// </summary>
    public bool RunMode = true;

    /// <summary>
    /// ROM code.
    /// </summary>
    private readonly ushort[] rom;
    /// <summary>
    /// ROM bank switch.
    /// </summary>
    private bool bank = false;
    /// <summary>
    /// Currently doing self-test.
    /// </summary>
    private bool selftest = false;
    /// <summary>
    /// ROM CRC value.
    /// </summary>
    private ushort crcValue;
    /// <summary>
    /// CRC flag register.
    /// </summary>
    private byte crcFlags;
    /// <summary>
    /// Default function flag.
    /// </summary>
    public bool DefaultFunctions
    {
        // Same bit as CRC flag 2 (16), so the ROM's set and test of that flag change
        // DefaultFunctions too.
        get => (crcFlags & ModeMask) != 0;
        set => crcFlags = value ? (byte) (crcFlags | ModeMask) : (byte) (crcFlags & ~ModeMask);
    }
    /// <summary>
    /// Bit mask for default functions (default mode) toggles.
    /// </summary>
    private const byte ModeMask = 16;

    /// <summary>
    /// Status bit raised by a key press.
    /// </summary>
    private const int KeyStatus = 15;
    /// <summary>
    /// Status bit raised by a failed self-test.
    /// </summary>
    private const int SelftestStatus = 5;
    /// <summary>
    /// Status bit used by CRC tests.
    /// </summary>
    private const int RegisterCrc = 3;

    /// <summary>
    /// Attached printer, if any.
    /// </summary>
    public Pik? Printer { get; }

    /// <summary>
    /// Pointer test mapping.
    /// </summary>
    private static readonly int[] PTestMap = new int[]
    {
        4, 8, 12, 2, 9, 1, 6, 3, 1, 13, 5, 0, 11, 10, 7, 4
    };

    /// <summary>
    /// Constructs a new ACT processor.
    /// </summary>
    /// <param name="rom">ROM code.</param>
    /// <param name="ramSize">RAM size.</param>
    /// <param name="continuousMemory">Memory is continuous.
    ///   <paramref name="ramSize"/> registers always available.</param>
    /// <param name="printer">Printer, if any.</param>
    public ACT(ushort[] rom, int ramSize = 16, bool continuousMemory = false, Pik? printer = null)
    {
        RamSize = ramSize;
        ContinuousMemory = continuousMemory;
        Printer = printer;
        Ram = NewRam(ramSize);
        // ROM is padded with zeros to 4096, 5120 or 8192 words; words beyond 8192 are dropped.
        // RomCode masks with Length − 1, which needs the power-of-two sizes; 5120 is handled
        // separately.
        this.rom = new ushort[rom.Length <= RomSize ? RomSize :
            rom.Length <= Hp19RomSize ? Hp19RomSize : Hp67RomSize];
        Array.Copy(rom, this.rom, Math.Min(rom.Length, this.rom.Length));
        // Reset leaves RAM untouched; it starts zeroed from NewRam.
        Reset();
    }
    /// <summary>
    /// Creates RAM.
    /// </summary>
    /// <param name="size">RAM size.</param>
    /// <returns>A new RAM.</returns>
    private static byte[][] NewRam(int size)
    {
        byte[][] rn = new byte[size][];
        for (int i = 0; i < size; ++i)
            rn[i] = new byte[WSize / 2];
        return rn;
    }

    /// <summary>
    /// Emulates Power Off and On sequence.
    /// </summary>
    public void Reset()
    {
        numberBase = 10;
        carry = false;
        prevCarry = false;
        branch = false;
        delRomPending = false;
        DisplayOn = false;
        pCarry = false;
        delRom = 0;
        sp = 0;
        keyBuf = 0;
        Pc = 0;
        P = 0;
        S = 0;
        f = 0;
        opcode = 0;
        OpClearReg();
        stack[0] = 0;
        stack[1] = 0;
        bank = false;
        selftest = false;
        crcFlags = 0;
        Printer?.Reset();
    }

    /// <summary>
    /// Clears RAM.
    /// </summary>
    public void ClearMemory()
    {
        // Replaces the arrays rather than clearing them; a reference taken from Ram earlier keeps
        // the old contents.
        Ram = NewRam(RamSize);
    }

    /// <summary>
    /// Stores a key code in the key buffer, or passes it to the printer.
    /// </summary>
    /// <param name="keycode">Key code.</param>
    public void PressKey(byte keycode)
    {
        // With a printer attached, keys go to it; keyBuf and status bit 15 are left unchanged
        // here.
        if (Printer is not null)
            Printer.PressKey(keycode);
        else
        {
            keyBuf = keycode;
            S |= 1 << KeyStatus;
        }
    }

    // Instruction execution.

    /// <summary>
    /// Executes a clock cycle.
    /// </summary>
    public void ExecuteCycle()
    {
        // Remember whether the previous instruction was 0x1d0.
        pCarry = opcode == 0x1d0;

        // Read next instruction.
        opcode = RomCode(RomAddress(Pc));
        // For a 10-bit opcode op6 is 0-15, which indexes the 16-entry pointer maps and selects
        // status bits.
        op6 = opcode >> 6;
        // + binds tighter than &, so Pc wraps from 4095 to 0 and bits above 11 are lost.
        Pc = (ushort) (Pc + 1 & 4095);

        // Interpret the instruction.
        prevCarry = carry;
        // prevCarry keeps the last instruction's carry for GOTO, which runs after carry has been
        // cleared.
        carry = false;
        // During self-test nothing executes: each fetched word only feeds the CRC, and branches
        // and printer cycles are skipped.
        if (selftest)
        {
            // ROM self-test: accumulate the CRC of the instruction.
            CrcUpdate(opcode);
            // Opcode 560 still switches the bank while being read, so later words go through
            // RomAddress with the bank flipped.
            if (opcode == 560)
                bank = !bank;
            // The test ends when Pc reaches the next 1024-word boundary, covering one 1K block
            // from the start set by OpRomSelftest.
            if ((Pc & 1023) == 0)
                RomSelftestDone();
            return;
        }
        // The two low opcode bits select the instruction class.
        switch (opcode & 3)
        {
            case 0: OpSpecial(); break;
            case 1: OpJsb(); break;
            case 2: OpArith(); break;
            default: OpGoto(); break;
        }

        // Implement the conditional branch.
        if (branch)
        {
            branch = false;
            if (!carry)
                Pc = (ushort) (
                  Pc & 64512 | RomCode(RomAddress(Pc)));
            else
            {
                carry = false;
                // Skips the target word with the same 12-bit wrap.
                Pc = (ushort) (Pc + 1 & 4095);
            }
        }

        // Emulate printer operation.
        Printer?.Cycle();
    }

    /// <summary>
    /// Returns a ROM instruction using bank switch and 1K bank address
    /// modifier.
    /// </summary>
    /// <param name="addr">ROM address.</param>
    /// <returns>ROM instruction.</returns>
    private ushort RomCode(ushort addr)
    {
        // 5120-word image: with status bit 0 set, addresses 3072-4095 read the extra 1K at
        // 4096-5119, so 3088 reads word 4112.
        if (rom.Length == 5120)     // HP-19C
        {
            int a = addr & 4095;
            if ((S & 1) != 0 && a >= 3072)
                a += 1024;
            return rom[a];
        }
        else
            return rom[addr & rom.Length - 1];
    }
    /// <summary>
    /// Performs ROM bank switch.
    /// </summary>
    /// <param name="addr">Incoming ROM address.</param>
    /// <returns>Modified ROM address.</returns>
    private ushort RomAddress(ushort addr)
    {
        // The bank changes words only in an 8192-word ROM: addresses 1024 and up get bit 4096,
        // which the 4096- and 5120-word masks drop. An address below 1024 switches back to the
        // lower bank.
        if (!bank)
            return addr;
        if (addr < RomSize / 4)
        {
            bank = false;
            return addr;
        }
        else
            return (ushort) (addr | RomSize);
    }

    /// <summary>
    /// Starts the ROM self-test.
    /// </summary>
    private void OpRomSelftest()
    {
        selftest = true;
        // Back to the start of the 1K block holding the following word, which includes this
        // instruction.
        Pc &= 64512;
        // The CRC starts with all ten bits set.
        crcValue = 1023;
    }

    /// <summary>
    /// Computes next CRC step using an LFSR, input bits LSB first.
    /// </summary>
    /// <param name="opcode">Opcode to include in the CRC.</param>
    private void CrcUpdate(ushort opcode)
    {
        // Feedback mask XORed in whenever the shifted-out bit differs from the input bit; ten
        // input bits per word.
        const ushort crcClock = 0b1100110001;
        int x = opcode;
        for (int j = 0; j < 10; ++j)
        {
            int q = crcValue & 1;
            crcValue >>= 1;
            // & binds tighter than ^, so this compares the shifted-out bit with the opcode's
            // current low bit.
            if ((q ^ x & 1) != 0)
                crcValue ^= crcClock;
            x >>= 1;
        }
    }
    /// <summary>
    /// Completes ROM self-test and check results.
    /// </summary>
    private void RomSelftestDone()
    {
        // Any other residue raises status bit 5 for the ROM to test.
        if (crcValue != 0b0001111000)
            S |= 1 << SelftestStatus;         // Raise self-test status.
        selftest = false;                       // End ROM self-test stage.
        // Pops the return address, resuming where the stack points.
        OpReturn();
    }

    /// <summary>
    /// CRC flip-flop mask.
    /// </summary>
    private const byte CrcMask = 8;

    /// <summary>
    /// R/C status update.
    /// </summary>
    /// <param name="mask">Flip-flop mask.</param>
    private void CrcTest(byte mask)
    {
        // Swaps status bit 3 and the flag: bit 3 takes the flag, the flag takes the old bit 3.
        // Flag set and bit clear end as bit set, flag clear.
        bool z = (S & 1 << RegisterCrc) != 0;   // Preserve R/C status.
        // CrcMask 8 equals 1 << RegisterCrc.
        S = (ushort) (S & ~CrcMask);            // Reset R/C status.
        if ((crcFlags & mask) != 0) // Test CRC flag status.
            S |= 1 << RegisterCrc;              // Set register CRC status.
        crcFlags &= (byte) ~mask;               // Reset CRC flag.
        if (z)
            crcFlags |= mask;                   // Restore CRC flag.
    }

    // Instructions.

    /// <summary>
    /// Opcode interpretation.
    /// </summary>
    private void OpCrc()
    {
        // Flags 0-4 sit at crcFlags masks 4, 8, 16, 1 and 2; mask 16 is also DefaultFunctions.
        switch (op6)
        {
            // Set R/C if not in run mode.
            case 3:
                // Status bit 3 is set only in program mode; flag 4 (mask 2) is cleared in either
                // mode.
                if (!RunMode)
                    S |= 1 << RegisterCrc;
                crcFlags &= 255 - 2;
                break;
            // Set CRC flag 0.
            case 4: crcFlags |= 4; break;
            // Test CRC flag 0.
            case 5: CrcTest(4); break;
            // Set CRC flag 1.
            case 6: crcFlags |= 8; break;
            // Test CRC flag 1.
            case 7: CrcTest(8); break;
            // Set CRC flag 2.
            case 8: crcFlags |= 16; break;
            // Test CRC flag 2.
            case 9: CrcTest(16); break;
            // Set CRC flag 3.
            case 10: crcFlags |= 1; break;
            // Test and reset CRC flag 3.
            case 11:
                // Unlike flags 0-2, flags 3 and 4 are cleared by the test and never take status
                // bit 3 back.
                if ((crcFlags & 1) != 0)
                {
                    crcFlags &= 255 - 1;
                    S |= 1 << RegisterCrc;
                }
                break;
            // Set CRC flag 4.
            case 12: crcFlags |= 2; break;
            // Test and reset CRC flag 4.
            case 13:
                if ((crcFlags & 2) != 0)
                {
                    crcFlags &= 255 - 2;
                    S |= 1 << RegisterCrc;
                }
                break;
        }
    }

    /// <summary>
    /// Retrieves a register by the register opcode.
    /// </summary>
    /// <param name="r">Register ID.</param>
    /// <returns>Register.</returns>
    private byte[] Get(Reg r) => r == Reg.A ? A : r == Reg.B ? B : C;

    /// <summary>
    /// Zeroes a register.
    /// </summary>
    /// <param name="dest">Destination register.</param>
    private void RegZero(Reg dest)
    {
        var d = Get(dest);
        // Fields are inclusive digit ranges set by SetField.
        for (int i = first; i <= last; ++i)
            d[i] = 0;
    }

    /// <summary>
    /// Copies source register into destination register.
    /// </summary>
    /// <param name="src">Source register.</param>
    /// <param name="dest">Destination register.</param>
    private void RegCopy(Reg src, Reg dest)
    {
        var s = Get(src);
        var d = Get(dest);
        for (int i = first; i <= last; ++i)
            d[i] = s[i];
    }

    /// <summary>
    /// Exchanges two registers.
    /// </summary>
    /// <param name="r1">Register 1.</param>
    /// <param name="r2">Register 2.</param>
    private void RegExch(Reg r1, Reg r2)
    {
        var a = Get(r1);
        var b = Get(r2);
        for (int i = first; i <= last; ++i)
        {
            (b[i], a[i]) = (a[i], b[i]);
        }
    }

    /// <summary>
    /// Shifts a register right.
    /// </summary>
    /// <param name="dest">Destination register.</param>
    private void RegShiftRight(Reg dest)
    {
        // Ascending order reads each upper digit before it is overwritten; digit last becomes 0
        // and digit first is dropped.
        var d = Get(dest);
        for (int i = first; i <= last; ++i)
            d[i] = i == last ? (byte) 0 : d[i + 1];
    }

    /// <summary>
    /// Shifts a register left.
    /// </summary>
    /// <param name="dest">Destination register.</param>
    private void RegShiftLeft(Reg dest)
    {
        var d = Get(dest);
        // Descending order for the same reason; digit first becomes 0 and digit last is dropped.
        for (int i = last; i >= first; --i)
            d[i] = i == first ? (byte) 0 : d[i - 1];
    }

    /// <summary>
    /// Computes a sum or a subtraction with a no-complement carry.
    /// </summary>
    /// <param name="subtract"><c>true</c>: subtraction;
    ///   <c>false</c>: addition.</param>
    /// <param name="x">Digit 1.</param>
    /// <param name="y">Digit 2.</param>
    /// <returns>Digit value.</returns>
    private byte DigitAddSub(bool subtract, byte x, byte y)
    {
        // In subtraction carry means borrow, so XOR with subtract turns it into a carry-in; x − y
        // is computed as x + (15 − y) + carry-in.
        bool newCarry = carry != subtract;
        int yy = subtract ? y ^ 0xf : y;
        int sum = x + yy + (newCarry ? 1 : 0);
        newCarry = sum > 15;
        // Only decimal mode corrects digits; in hex the 4-bit sum stands.
        if (numberBase == 10)
        {
            if (subtract)   // In subtraction.
            {
                // 3 − 5 with no borrow in: 3 + 10 + 1 = 14, no carry out, +10 = 24, digit 8 with a
                // borrow out.
                if (!newCarry)
                    sum += 10;
            }
            else            // In addition.
            {
                // 7 + 5 = 12, above 9, so +6 = 18: digit 2 with a carry out.
                newCarry |= sum > 9;
                if (newCarry)
                    sum += 6;
            }
        }
        // Carry is turned back into borrow sense for subtraction.
        carry = newCarry != subtract;
        return (byte) (sum & 0xf);
    }

    /// <summary>
    /// Computes the addition of a register to another register.
    /// </summary>
    /// <param name="dest">Destination register.</param>
    /// <param name="src">Source register.</param>
    private void RegAdd(Reg dest, Reg? src)
    {
        var d = Get(dest);
        // A null source adds 0, so only the carry preset by the caller propagates.
        var s = src is not null ? Get(src.Value) : null;
        for (int i = first; i <= last; ++i)
            d[i] = DigitAddSub(false, d[i], s is not null ? s[i] : (byte) 0);
    }

    /// <summary>
    /// Increments a register.
    /// </summary>
    /// <param name="dest">Destination register.</param>
    private void RegInc(Reg dest)
    {
        // Carry-in 1 into an add of zero increments the field, rippling through 9s in decimal.
        carry = true;
        RegAdd(dest, null);
    }

    /// <summary>
    /// Computes a subtraction.
    /// </summary>
    /// <param name="dest">Destination register or <c>null</c>
    ///   for no write.</param>
    /// <param name="src">Source register.</param>
    /// <param name="src2">Second source register or <c>null</c>.</param>
    private void RegSub(Reg? dest, Reg? src, Reg? src2)
    {
        // A null destination only compares; a null source subtracts from 0. Carry ends as the
        // borrow out of the whole field.
        var d = dest is not null ? Get(dest.Value) : null;
        var s = src is not null ? Get(src.Value) : null;
        var s2 = src2 is not null ? Get(src2.Value) : null;
        for (int i = first; i <= last; ++i)
        {
            byte z = DigitAddSub(true, s is not null ? s[i] : (byte) 0,
              s2 is not null ? s2[i] : (byte) 0);
            if (d is not null)
                d[i] = z;
        }
    }

    /// <summary>
    /// Determines whether a register is zero.
    /// </summary>
    /// <param name="src">Register.</param>
    private void RegTestEqual(Reg src)
    {
        var s = Get(src);
        // Carry stays true only when every digit in the field is 0, so the following branch is
        // taken only when some digit is non-zero.
        carry = true;
        for (int i = first; i <= last; ++i)
        {
            if (s[i] != 0)
            {
                carry = false;
                break;
            }
        }
    }

    /// <summary>
    /// Determines whether a register is not zero.
    /// </summary>
    /// <param name="src">Register.</param>
    private void RegTestNonequal(Reg src)
    {
        var s = Get(src);
        // Carry is true on any non-zero digit, so the following branch is taken only when the
        // field is all zero.
        carry = false;
        for (int i = first; i <= last; ++i)
        {
            if (s[i] != 0)
            {
                carry = true;
                return;
            }
        }
    }

    /// <summary>
    /// Compresses a 7-word large register.
    /// </summary>
    /// <param name="src">Source register.</param>
    /// <returns>Compressed register.</returns>
    private static byte[] Compress(byte[] src)
    {
        var dest = new byte[7];
        for (int i = 0; i < 7; ++i)
            dest[i] = (byte) (src[i * 2 + 1] << 4 | src[i * 2] & 15);
        return dest;
    }

    /// <summary>
    /// Decompresses a 7-byte large register.
    /// </summary>
    /// <param name="src">Source register.</param>
    /// <param name="dest">Decompressed register.</param>
    private static void Decompress(byte[] src, byte[] dest)
    {
        for (int i = 0; i < 7; ++i)
        {
            dest[i * 2 + 1] = (byte) (src[i] >> 4);
            dest[i * 2] = (byte) (src[i] & 15);
        }
    }

    /// <summary>
    /// Registers used by arithmetic operations.
    /// </summary>
    private enum Reg
    {
        A, B, C
    }

    /// <summary>
    /// Sets the digit range of an arithmetic instruction.
    /// </summary>
    private void SetField()
    {
        // Opcode bits 2-4 pick the field; ranges are inclusive, and 0 and 1 follow P at execution
        // time.
        switch (opcode >> 2 & 7)
        {
            case 0: first = P; last = P; break;
            case 1: first = 0; last = P; break;
            case 2: first = 2; last = 2; break;
            case 3: first = 0; last = 2; break;
            case 4: first = 13; last = 13; break;
            case 5: first = 3; last = 12; break;
            case 6: first = 0; last = 13; break;
            default: first = 3; last = 13; break;
        }
    }
    /// <summary>
    /// Handles delayed <c>SELROM</c> instructions.
    /// </summary>
    private void HandleDelRom()
    {
        if (delRomPending)
        {
            // The pending page replaces Pc bits 8 and up; it applies once, at the next GOTO, JSB,
            // GOKEYS or A → ROM ADDRESS.
            Pc = (ushort) ((delRom << 8) | (Pc & 255));
            delRomPending = false;
        }
    }
    /// <summary>
    /// Implementation of <c>GOTO</c> instruction.
    /// </summary>
    private void OpGoto()
    {
        // A carry from the previous instruction suppresses the jump; this cycle's carry was
        // already cleared.
        if (!prevCarry)
        {
            // The opcode's upper 8 bits replace Pc's low byte; the page (bits 8 and up) stays.
            Pc = (ushort) ((Pc & 65280) | (opcode >> 2));
            HandleDelRom();
        }
    }
    /// <summary>
    /// Implementation of <c>JSB</c> (subroutine jump) instruction.
    /// </summary>
    private void OpJsb()
    {
        // Pushes the already incremented Pc, the address after the JSB.
        stack[sp] = Pc;
        sp = sp + 1 & 1;
        Pc = (ushort) ((Pc & 65280) | (opcode >> 2));
        HandleDelRom();
    }
    /// <summary>
    /// Implementation of <c>RTN</c> instruction.
    /// </summary>
    private void OpReturn()
    {
        // Toggles sp before reading, so it returns to the slot last pushed: two JSBs from sp 0
        // fill slots 0 then 1, and two RTNs read 1 then 0.
        sp = sp + 1 & 1;
        Pc = stack[sp];
    }

    /// <summary>
    /// Implementation of an arithmetic instruction.
    /// </summary>
    private void OpArith()
    {
        SetField();
        // Cases that preset carry do so after this, as a carry-in or borrow-in.
        carry = false;
        // For a 10-bit opcode this is 0-31.
        switch (opcode >> 5)
        {
            case 0: RegZero(Reg.A); break;
            case 1: RegZero(Reg.B); break;
            case 2: RegExch(Reg.A, Reg.B); break;
            case 3: RegCopy(Reg.A, Reg.B); break;
            case 4: RegExch(Reg.A, Reg.C); break;
            case 5: RegCopy(Reg.C, Reg.A); break;
            case 6: RegCopy(Reg.B, Reg.C); break;
            case 7: RegExch(Reg.B, Reg.C); break;
            case 8: RegZero(Reg.C); break;

            case 9: RegAdd(Reg.A, Reg.B); break;
            case 10: RegAdd(Reg.A, Reg.C); break;
            case 11: RegAdd(Reg.C, Reg.C); break;
            case 12: RegAdd(Reg.C, Reg.A); break;
            case 13: RegInc(Reg.A); break;
            case 14: RegShiftLeft(Reg.A); break;
            case 15: RegInc(Reg.C); break;
            case 16: RegSub(Reg.A, Reg.A, Reg.B); break;
            case 17: RegSub(Reg.C, Reg.A, Reg.C); break;
            // Borrow-in 1 with subtrahend 0 gives A − 1 over the field; case 19 does C − 1.
            case 18: carry = true; RegSub(Reg.A, Reg.A, null); break;
            case 19: carry = true; RegSub(Reg.C, Reg.C, null); break;
            // 0 − C over the field; case 21 presets a borrow, giving 0 − C − 1.
            case 20: RegSub(Reg.C, null, Reg.C); break;
            case 21: carry = true; RegSub(Reg.C, null, Reg.C); break;
            case 22: branch = true; RegTestNonequal(Reg.B); break;
            case 23: branch = true; RegTestNonequal(Reg.C); break;
            // Compares without writing: the branch is taken when there is no borrow, i.e. A ≥ C
            // within the field.
            case 24: branch = true; RegSub(null, Reg.A, Reg.C); break;
            case 25: branch = true; RegSub(null, Reg.A, Reg.B); break;
            case 26: branch = true; RegTestEqual(Reg.A); break;
            case 27: branch = true; RegTestEqual(Reg.C); break;
            case 28: RegSub(Reg.A, Reg.A, Reg.C); break;
            case 29: RegShiftRight(Reg.A); break;
            case 30: RegShiftRight(Reg.B); break;
            default: RegShiftRight(Reg.C); break;
        }
    }

    /// <summary>
    /// Implementation of a special instruction.
    /// </summary>
    private void OpSpecial()
    {
        // Select main group.
        switch (opcode >> 2 & 15)
        {
            // CRC check group.
            case 0: OpCrc(); return;
            // Set S.
            case 1: OpSetS(); return;
            // Miscellaneous group 1.
            case 2: // RAM, display, stack, number base, flags.
                switch (op6)
                {
                    // CLR REGS.
                    case 0: OpClearReg(); return;
                    // CLR S.
                    case 1: OpClearS(); return;
                    // DSP TOGGLE.
                    case 2: DisplayOn = !DisplayOn; return;
                    // DSP OFF.
                    case 3: DisplayOn = false; return;
                    // RAM TRANSFER.
                    case 4:
                    // op6 4-7 all transfer; OpMx decodes opcode bits 6 and 7.
                    case 5:
                    case 6:
                    case 7:
                        OpMx();
                        return;
                    // STK -> A
                    case 8: OpStackToA(); return;
                    // DOWN ROTATE.
                    case 9: OpDownRotate(); return;
                    // Y -> A
                    case 10: OpYToA(); return;
                    // C -> STK
                    case 11: OpCToStack(); return;
                    // DEC
                    case 12: numberBase = 10; return;
                    // Flags -> A
                    case 14: A[0] = f; return;
                    // Exchange A digit 0 and flags.
                    case 15:
                        (A[0], f) = (f, A[0]);
                        return;
                    // Undefined.
                    default: return;
                }
            // Clear S.
            case 3: OpClrS(); return;
            // Miscellaneous group 2.
            case 4: // Keys, ROM addressing, pointer, printer.
                switch (op6)
                {
                    // GOKEYS
                    case 0: OpGokeys(); return;
                    // KEYS -> A
                    case 1: OpKeysToA(); return;
                    // A -> ROM ADDRESS
                    case 2: OpAToRomAddr(); return;
                    // Undefined.
                    case 3: return;
                    // HEX
                    case 4: numberBase = 16; return;
                    // CIRCULATE A LEFT
                    case 5: OpCirculateALeft(); return;
                    // P - 1
                    case 6: OpDecP(); return;
                    // P + 1
                    case 7: OpIncP(); return;
                    // RTN
                    case 8: OpReturn(); return;
                    // Printer instructions.
                    default:
                        // op6 9-15 reach the printer; with none attached they do nothing.
                        Printer?.Instruction(this, opcode);
                        return;
                }
            // Test Sx = 1.
            case 5: OpTestSEq1(); return;
            // LDI x
            case 6: OpLoadConstant(); return;
            // Test Sx = 0.
            case 7: OpTestSEq0(); return;
            // SELROM
            case 8: OpSelRom(); return;
            // Test P = x.
            case 9: OpTestPEq(); return;
            // C -> REGISTER n
            case 10: OpCToRegister(); return;
            // Test P # x.
            case 11: OpTestPNe(); return;
            // Miscellaneous group 3.
            case 12: // A few miscellaneous features.
                switch (op6)
                {
                    // ROM bank switch.
                    case 8: bank = !bank; return;
                    // C -> [ADDRESS]
                    case 9: OpCToAddr(); return;
                    // Clear data registers.
                    case 10: OpClearDataRegs(); return;
                    // C -> DATA
                    case 11: OpCToData(); return;
                    // ROM self-test.
                    case 12: OpRomSelftest(); return;
                    // Printer instruction.
                    case 14: Printer?.Instruction(this, opcode); return;
                    // Undefined.
                    default: return;
                }
            // Delayed SELROM.
            case 13: OpDelSelRom(); return;
            // REGISTER -> C
            case 14: OpRegisterToC(); return;
            // Set P.
            default: OpSetP(); return;
        }
    }

    /// <summary>
    /// Status flag mask.
    /// </summary>
    private ushort StatusMask => (ushort) (1 << op6);

    /// <summary>
    /// Sets a user status flag.
    /// </summary>
    private void OpSetS()
    {
        // op6 is the status bit number.
        S |= StatusMask;
    }

    /// <summary>
    /// Clears a user status flag.
    /// </summary>
    private void OpClrS()
    {
        S &= (ushort) ~StatusMask;
    }

    /// <summary>
    /// Clears the user status flags, keeping flags 1, 2, 5 and 15.
    /// </summary>
    private void OpClearS()
    {
        // 32806 = 0x8026, bits 15, 5, 2 and 1.
        S &= 32806;
    }

    /// <summary>
    /// Tests user status flag to be cleared.
    /// </summary>
    private void OpTestSEq0()
    {
        branch = true;
        // Carry is set when the bit is set, so the branch is taken only when the bit is 0.
        carry = (S & StatusMask) != 0;
    }

    /// <summary>
    /// Tests user status flag to be set.
    /// </summary>
    private void OpTestSEq1()
    {
        branch = true;
        // The branch is taken only when the bit is 1.
        carry = (S & StatusMask) == 0;
    }

    /// <summary>
    /// User to ACT pointer mapping.
    /// </summary>
    private static readonly int[] PSetMap =
    {
        14, 4, 7, 8, 11, 2, 10, 12, 1, 3, 13, 6, 0, 9, 5, 14
    };

    /// <summary>
    /// Sets the pointer.
    /// </summary>
    private void OpSetP()
    {
        // op6 goes through PSetMap, not straight to a digit number.
        P = PSetMap[op6];
    }

    /// <summary>
    /// Tests the pointer to be equal to a value.
    /// </summary>
    private void OpTestPEq()
    {
        branch = true;
        // The branch is taken when P equals the mapped value; PTestMap differs from PSetMap.
        carry = P != PTestMap[op6];
    }

    /// <summary>
    /// Tests the pointer to not be equal to a value.
    /// </summary>
    private void OpTestPNe()
    {
        branch = true;
        carry = P == PTestMap[op6];
    }

    /// <summary>
    /// Decrements pointer.
    /// </summary>
    private void OpDecP()
    {
        // Wraps from 0 to 13.
        P = P == 0 ? WSize - 1 : P - 1;
    }

    /// <summary>
    /// Increments pointer.
    /// </summary>
    private void OpIncP()
    {
        // Directly after opcode 0x1d0, P + 1 at P = 0 leaves P at 0; otherwise 13 wraps to 0.
        if (!pCarry || P != 0)
        {
            ++P;
            if (P >= WSize)
                P = 0;
        }
    }

    /// <summary>
    /// Loads a constant to the digit of <see cref="C"/> pointed by P,
    /// and decrements P.
    /// </summary>
    private void OpLoadConstant()
    {
        // op6 itself is loaded, so digits 10-15 can be placed in decimal mode too.
        C[P] = (byte) op6;
        OpDecP();
    }

    /// <summary>
    /// Performs a long-jump within the current bank.
    /// </summary>
    private void OpSelRom()
    {
        // << binds tighter than &, so opcode bits 6-9 become Pc bits 8-11 and the low byte stays:
        // op6 5 at Pc 0x2A7 gives 0x5A7.
        Pc = (ushort) ((opcode & 15 << 6) << 2 | Pc & 255);
    }

    /// <summary>
    /// Activates delayed <c>SELROM</c>.
    /// </summary>
    private void OpDelSelRom()
    {
        // Only recorded here; HandleDelRom applies it on the next jump.
        delRom = (byte) op6;
        delRomPending = true;
    }

    /// <summary>
    /// Implementation of <c>GOKEYS</c> instruction.
    /// </summary>
    private void OpGokeys()
    {
        // Page start, then any delayed page, then the key code as offset: page 0x300 and key 0x42
        // give 0x342.
        Pc &= 65280;
        HandleDelRom();
        Pc += keyBuf;
    }

    /// <summary>
    /// Implementation of <c>KEYS -> A</c> instruction.
    /// </summary>
    private void OpKeysToA()
    {
        // With a printer attached its switch code is read instead of the key buffer; high nibble
        // to A[2], low to A[1].
        byte code = Printer?.SwitchCode ?? keyBuf;
        A[2] = (byte) (code >> 4);
        A[1] = (byte) (code & 15);
    }

    /// <summary>
    /// Implementation of <c>GOTOA</c> instruction.
    /// </summary>
    private void OpAToRomAddr()
    {
        Pc &= 65280;
        HandleDelRom();
        // The offset is A[2] × 16 + A[1]: 3 and 10 give 0x3A.
        Pc = (ushort) (Pc + (A[2] << 4) + A[1]);
    }

    /// <summary>
    /// Implementation of a left rotation of <c>A</c> register.
    /// See <see cref="A"/>.
    /// </summary>
    private void OpCirculateALeft()
    {
        // Digit 13 wraps into digit 0; all 14 digits rotate regardless of the field.
        byte a = A[WSize - 1];
        for (int i = WSize - 1; i >= 1; --i)
            A[i] = A[i - 1];
        A[0] = a;
    }

    /// <summary>
    /// Implementation of <c>DOWN ROTATE</c> instruction.
    /// </summary>
    private void OpDownRotate()
    {
        // Packed before C is overwritten; C ends with old y and old C becomes t.
        var rotated = Compress(C);
        Decompress(y, C);
        Array.Copy(z, y, 7);
        Array.Copy(t, z, 7);
        t = rotated;
    }

    /// <summary>
    /// Implementation of reset instruction.
    /// </summary>
    private void OpClearReg()
    {
        for (int i = 0; i < WSize; ++i)
        {
            A[i] = 0;
            B[i] = 0;
            C[i] = 0;
        }
        Array.Clear(y, 0, y.Length);
        Array.Clear(z, 0, z.Length);
        Array.Clear(t, 0, t.Length);
    }

    /// <summary>
    /// Implementation of <c>RAM TRANSFER</c> instructions.
    /// </summary>
    private void OpMx()
    {
        // Bit 7 picks n over m; bit 6 clear swaps C with it, bit 6 set only copies it into C.
        bool p = (opcode & 128) != 0;
        bool exch = (opcode & 64) == 0;
        var x = p ? n : m;
        for (int i = 0; i < 7; ++i)
        {
            int j = i * 2;
            // The old C is packed before its digits are overwritten.
            byte d = (byte) (C[j + 1] << 4 | C[j] & 15);
            C[j + 1] = (byte) (x[i] >> 4);
            C[j] = (byte) (x[i] & 15);
            if (exch)
                x[i] = d;
        }
    }
    /// <summary>
    /// Implementation of <c>C -> STK</c> instruction.
    /// </summary>
    private void OpCToStack()
    {
        // Shifts z into t before y into z so nothing is overwritten early; old t is dropped.
        Array.Copy(z, t, 7);
        Array.Copy(y, z, 7);
        y = Compress(C);
    }

    /// <summary>
    /// Implementation of <c>Y -> A</c> instruction.
    /// </summary>
    private void OpYToA()
    {
        Decompress(y, A);
    }

    /// <summary>
    /// Implementation of <c>STK -> A</c> instruction.
    /// </summary>
    private void OpStackToA()
    {
        // Pops y into A; t is copied down and also stays in t.
        OpYToA();
        Array.Copy(z, y, 7);
        Array.Copy(t, z, 7);
    }

    /// <summary>
    /// Fetches a register.
    /// </summary>
    /// <param name="addr">RAM address.</param>
    private void RegisterToC(byte addr)
    {
        // Out-of-range addresses leave C unchanged, except 255 with a printer attached, which
        // hands the key buffer to the printer.
        if (addr < RamSize)
            Decompress(Ram[addr], C);
        // No RAM at this address, but a printer is attached.
        else if (addr == 255 && Printer is not null)
            Printer.ReadKey(this, keyBuf);
    }
    /// <summary>
    /// Sets the contents of the keyboard buffer.
    /// </summary>
    /// <param name="code">Key code.</param>
    internal void TakeKey(byte code)
    {
        keyBuf = code;
    }

    /// <summary>
    /// Stores <c>C</c> in a RAM register.
    /// </summary>
    /// <param name="addr">RAM address.</param>
    private void CToRegister(byte addr)
    {
        // Stores past RamSize are dropped.
        if (addr < RamSize)
            Ram[addr] = Compress(C);
    }

    /// <summary>
    /// Implementation of <c>C -> ADDRESS</c> instruction.
    /// </summary>
    private void OpCToAddr()
    {
        // Address from C digits 1 (high) and 0 (low): 2 and 5 give 0x25, register 37.
        ramAddr = (byte) ((C[1] << 4) + C[0]);
    }

    /// <summary>
    /// Implementation of <c>C -> DATA</c> instruction.
    /// </summary>
    private void OpCToData()
    {
        CToRegister(ramAddr);
    }

    /// <summary>
    /// Implementation of <c>C -> REGISTER n</c> instruction.
    /// </summary>
    private void OpCToRegister()
    {
        // Keeps the 16-register bank and replaces the low digit with op6: 0x37 with op6 4 becomes
        // 0x34.
        ramAddr &= 240;
        ramAddr = (byte) (ramAddr + op6);
        OpCToData();
    }

    /// <summary>
    /// Implementation of <c>REGISTER -> C</c> instruction.
    /// </summary>
    private void OpRegisterToC()
    {
        // op6 0 keeps the full address from C → ADDRESS; other values replace only the low digit.
        if (op6 != 0)
            ramAddr = (byte) ((ramAddr & 240) | op6);
        RegisterToC(ramAddr);
    }

    /// <summary>
    /// Clears the data registers of the current RAM bank.
    /// </summary>
    private void OpClearDataRegs()
    {
        // With continuous memory this instruction does nothing.
        if (ContinuousMemory)
            return;
        int x = ramAddr & 240;
        // Clears the 16 registers of the current bank, capped at RamSize: address 0x23 clears
        // 32-47.
        for (int i = x; i < Math.Min(x + 16, RamSize); ++i)
            Ram[i] = new byte[WSize / 2];
    }
}
