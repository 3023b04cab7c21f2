/*
 * Emulates a decimal processor that stores 4 bits per digit. ExecuteCycle fetches a 10-bit word
 * from a 4096-word ROM at the current bank and program counter. The word's low two bits send it to
 * special, subroutine-call, arithmetic or goto handling. Arithmetic words first choose a digit
 * range with SetField, then run decimal add, subtract, shift, copy or test loops that share the
 * carry flag. Every fetch moves carry into prevCarry, so a test decides whether the very next goto
 * is taken. The y/z/t stack and the m register hold values packed two digits per byte, and they
 * move by swapping whole arrays.
 */
using System;

namespace ValbeVio.Classic;

/// <summary>
/// ACT-Prozessor: Register aus 14 Ziffern × 4 Bit.
///
/// Felder: 0=p, 1=(3–12), 2=x(0–2), 3=w(0–13), 4=(0–p), 5=m(3–13), 6=xs(2), 7=(13).
///
/// Speicher: 64 Register zu je 14 Ziffern, gepackt als 2 BCD-Ziffern je Byte.
/// </summary>
public sealed class ACT : IProcessor
{
    public const int WSize = 14;
    public const int ExpSize = 3;
    public const int RomSize = 4096;
    public const int RamSize = 64;
    private const byte NumberBase = 10;

    public ushort S { get; set; }
    public byte Pc { get; private set; }
    public byte Rom { get; private set; }
    /// <summary>
    /// These arrays have 16 entries although only 14 digits exist, so fields that end at p stay in
    /// range after p has wrapped to 14 or 15.
    /// </summary>
    public byte[] A { get; } = new byte[16];     // A-Register
    public byte[] B { get; } = new byte[16];     // B-Register
    public bool DisplayOn { get; private set; }

    private int p;
    private readonly byte[] c = new byte[16];
    /// <summary>
    /// Each holds a packed 7-byte value at two digits per byte: the three stack levels and the m
    /// register.
    /// </summary>
    private byte[] y = new byte[7], z = new byte[7], t = new byte[7], m = new byte[7];
    /// <summary>
    /// keyBuf is the jump target set by PressKey. delRom is the pending bank that the next goto or
    /// jsb adopts. stack holds a single return address.
    /// </summary>
    private byte keyBuf, ramAddr, delRom, stack;
    private bool carry, prevCarry;
    private ushort opcode;
    private int op6;
    /// <summary>
    /// Inclusive digit range that SetField chooses for the current arithmetic instruction.
    /// </summary>
    private int first, last;

    private readonly int ramAddressSize;
    private ushort[] romWords;
    private byte[][] ram;

    public ACT(ushort[] rom, int ramAddressSize = 0)
    {
        this.ramAddressSize = ramAddressSize;
        // A short image is padded with zero words, and anything beyond 4096 words is dropped.
        romWords = Words(rom);
        ram = NewRam();
        Reset();
    }

    private static ushort[] Words(ushort[] rom)
    {
        var r = new ushort[RomSize];
        Array.Copy(rom, r, Math.Min(rom.Length, RomSize));
        return r;
    }

    private static byte[][] NewRam()
    {
        var r = new byte[RamSize][];
        // Seven bytes per register, enough for 14 digits at two per byte.
        for (int i = 0; i < RamSize; i++) r[i] = new byte[ExpSize * 2 + 1];
        return r;
    }

    /// <summary>
    /// Only the program changes; registers, memory and counters keep their state.
    /// </summary>
    public void ReplaceROM(ushort[] rom) => romWords = Words(rom);

    public void Reset()
    {
        carry = false; prevCarry = false; DisplayOn = false;
        delRom = 0; Rom = 0; keyBuf = 0;
        Pc = 0; p = 0; S = 0; opcode = 0;
        // Memory registers are not cleared here; only ClearMemory replaces them.
        OpClearReg();
        stack = 0;
    }

    public void ClearMemory() => ram = NewRam();

    public void PressKey(byte keycode)
    {
        // Status bit 0 flags the key press; the special case 4 with o6 3 later jumps to keyBuf.
        keyBuf = keycode;
        S |= 1;
    }

    public void ExecuteCycle()
    {
        // The bank supplies the high bits and Pc the low eight, e.g. Rom 2 and Pc 0x10 fetch word
        // 0x210.
        opcode = romWords[(Rom << 8 | Pc) & 0xFFF];
        op6 = opcode >> 6;
        // Pc is incremented before dispatch, so a jsb saves the address after itself, and Pc wraps
        // from 255 to 0 inside the same bank.
        Pc++;
        // A goto is taken only when the instruction just before it left carry false; carry is then
        // cleared so each instruction starts fresh.
        prevCarry = carry;
        carry = false;
        switch (opcode & 3)
        {
            case 0: OpSpecial(); break;
            case 1: OpJsb(); break;
            case 2: OpArith(); break;
            default: OpGoto(); break;
        }
    }

    // ------- Registeroperationen über das Feld [first..last] -------

    private void RegZero(byte[] d) { for (int i = first; i <= last; i++) d[i] = 0; }
    private void RegCopy(byte[] s, byte[] d) { for (int i = first; i <= last; i++) d[i] = s[i]; }
    private void RegExch(byte[] x, byte[] w) { for (int i = first; i <= last; i++) (x[i], w[i]) = (w[i], x[i]); }
    /// <summary>
    /// Each digit takes its upper neighbour and digit last becomes 0, e.g. field 0–2 holding 1,2,3
    /// becomes 2,3,0.
    /// </summary>
    private void RegShiftRight(byte[] d) { for (int i = first; i <= last; i++) d[i] = (byte)(i == last ? 0 : d[i + 1]); }
    private void RegShiftLeft(byte[] d) { for (int i = last; i >= first; i--) d[i] = (byte)(i == first ? 0 : d[i - 1]); }
    /// <summary>
    /// Adding nothing with carry preset adds exactly one, e.g. field x holding 9,9,9 becomes 0,0,0
    /// with carry out set.
    /// </summary>
    private void RegInc(byte[] d) { carry = true; RegAdd(d, null); }

    private void RegAdd(byte[] d, byte[] s)          // s == NULL ⇒ nur Übertrag einspeisen
    {
        for (int i = first; i <= last; i++)
        {
            byte sum = (byte)(d[i] + (s == null ? 0 : s[i]) + (carry ? 1 : 0));
            // Each digit is added in decimal: 8 + 5 = 13 stores 3 and carries 1 into the next
            // digit. Carry after the loop is the field's carry out.
            if (sum >= 10) { sum -= 10; carry = true; } else carry = false;
            d[i] = sum;
        }
    }

    private void RegSub(byte[] d, byte[] s1, byte[] s2)   // d == NULL ⇒ nur Borgung
    {
        for (int i = first; i <= last; i++)
        {
            int v = (s1 == null ? 0 : s1[i]) - (s2 == null ? 0 : s2[i]) - (carry ? 1 : 0);
            // 3 − 5 gives −2, which is stored as 8 with a borrow. With d null only the final
            // borrow remains, and it compares s1 with s2.
            if (v < 0) { v += 10; carry = true; } else carry = false;
            if (d != null) d[i] = (byte)v;
        }
    }

    private void RegTestEqual(byte[] s)
    {
        // Carry ends true only if every digit in the field is zero.
        carry = true;
        for (int i = first; i <= last; i++) if (s[i] != 0) { carry = false; break; }
    }

    private void RegTestNonequal(byte[] s)
    {
        carry = false;
        for (int i = first; i <= last; i++) if (s[i] != 0) { carry = true; break; }
    }

    private static byte[] Compress(byte[] src)
    {
        var dest = new byte[ExpSize * 2 + 1];
        // Digit 2i goes to the low nibble and digit 2i+1 to the high one, so digits 13 and 12 end
        // up in byte 6.
        for (int i = 0; i < dest.Length; i++) dest[i] = (byte)(src[i * 2 + 1] << 4 | (src[i * 2] & 0xF));
        return dest;
    }

    private static void Decompress(byte[] src, byte[] dest)
    {
        for (int i = 0; i < ExpSize * 2 + 1; i++)
        {
            dest[i * 2 + 1] = (byte)(src[i] >> 4);
            dest[i * 2] = (byte)(src[i] & 0xF);
        }
    }

    private void SetField()
    {
        // Bits 2–4 choose the field. Cases 0 and 4 follow p, so they shift as p moves.
        switch (opcode >> 2 & 7)
        {
            case 0: first = p; last = p; break;
            case 1: first = 3; last = 12; break;
            case 2: first = 0; last = 2; break;
            case 3: first = 0; last = WSize - 1; break;
            case 4: first = 0; last = p; break;
            case 5: first = 3; last = WSize - 1; break;
            case 6: first = 2; last = 2; break;
            default: first = WSize - 1; last = WSize - 1; break;
        }
    }

    // ------- Statusmaschine pro Opcode-Klasse -------

    private void OpGoto()
    {
        // The jump stays within the 256 words of the bank named by delRom.
        if (!prevCarry) { Rom = delRom; Pc = (byte)(opcode >> 2); }
    }

    /// <summary>
    /// A jsb is always taken. A nested call overwrites the single stack slot, and return restores
    /// Pc but not the bank.
    /// </summary>
    private void OpJsb() { stack = Pc; Rom = delRom; Pc = (byte)(opcode >> 2); }
    private void OpReturn() { Pc = stack; }

    private void OpArith()
    {
        SetField();
        // Carry is cleared after SetField, so each operation starts without carry or borrow unless
        // its case presets one.
        carry = false;
        // Bits 5–9 select one of 32 operations. Cases 5 and 7 form the ten's and nine's complement
        // of c (0 − c and 0 − c − 1). Cases 11 and 27 decrement. Cases 2 and 16 discard the
        // difference and keep only the borrow as a comparison.
        switch (opcode >> 5)
        {
            case 0: RegTestNonequal(B); break;
            case 1: RegZero(B); break;
            case 2: RegSub(null, A, c); break;
            case 3: RegTestEqual(c); break;
            case 4: RegCopy(B, c); break;
            case 5: RegSub(c, null, c); break;
            case 6: RegZero(c); break;
            case 7: carry = true; RegSub(c, null, c); break;
            case 8: RegShiftLeft(A); break;
            case 9: RegCopy(A, B); break;
            case 10: RegSub(c, A, c); break;
            case 11: carry = true; RegSub(c, c, null); break;
            case 12: RegCopy(c, A); break;
            case 13: RegTestNonequal(c); break;
            case 14: RegAdd(c, A); break;
            case 15: RegInc(c); break;
            case 16: RegSub(null, A, B); break;
            case 17: RegExch(B, c); break;
            case 18: RegShiftRight(c); break;
            case 19: RegTestEqual(A); break;
            case 20: RegShiftRight(B); break;
            case 21: RegAdd(c, c); break;
            case 22: RegShiftRight(A); break;
            case 23: RegZero(A); break;
            case 24: RegSub(A, A, B); break;
            case 25: RegExch(A, B); break;
            case 26: RegSub(A, A, c); break;
            case 27: carry = true; RegSub(A, A, null); break;
            case 28: RegAdd(A, B); break;
            case 29: RegExch(A, c); break;
            case 30: RegAdd(A, c); break;
            default: RegInc(A); break;
        }
    }

    private void OpSpecial()
    {
        // op6 is opcode bits 6–9, a value from 0 to 15. It serves as a status-bit index, a
        // constant digit or a sub-selector.
        int o6 = op6;
        switch (opcode >> 2 & 0xF)
        {
            // For example, op6 3 uses mask 8, so these cases set, clear or test bit 3 of S.
            case 1: S |= StatusMask; break;
            case 3: p = o6; break;                            // OpLdCst
            // With o6 3 the code jumps to the key code within the current bank; any other value
            // switches banks at once.
            case 4: if (o6 == 3) OpGokeys(); else OpSelRom(); break;
            case 5: carry = (S & StatusMask) != 0; break;
            case 6: if (o6 < 10) OpLoadConstant(); break;   // 0–9 = lädt Ziffer c[p]
            case 7: if (o6 == 0) p = (p - 1) & 15; break;   // OpDecP
            case 9: S &= (ushort)~StatusMask; break;
            case 10:
                switch (o6)                                    // OpMisc
                {
                    case 0: DisplayOn = !DisplayOn; break;
                    case 2: OpCExchM(); break;     // T1 / CEXCHM
                    case 4: OpCToStack(); break;   // T2 / CTOS
                    case 6: OpStackToA(); break;   // T3 / STOA
                    case 8: DisplayOn = false; break;
                    case 10: Decompress(m, c); break; // T5 / MTOC
                    case 12: OpDownRotate(); break; // T6 / DROT
                    case 14: OpClearReg(); break;   // T7 / CLRREG
                }
                break;
            // Carry is set when p equals the constant, which makes the following goto be skipped.
            case 11: carry = p == o6; break;
            case 12:
                switch (o6)
                {
                    case 0: OpReturn(); break;
                    case 9: OpCToAddr(); break;
                    case 11: CToRegister(ramAddr); break;
                }
                break;
            case 13:
                switch (o6)
                {
                    case 0: S = 0; break;
                    // Only opcode bit 7 differs between o6 8 and o6 10, so 8 clears bit 3 of the
                    // pending bank and 10 sets it. Odd o6 values replace the low three bits with
                    // opcode bits 7–9.
                    case 8: case 10: delRom = (byte)((delRom & 7) | (opcode >> 4 & 8)); break;
                    default: if ((o6 & 1) == 1) delRom = (byte)((delRom & 8) | (opcode >> 7)); break;
                }
                break;
            case 14: if (o6 == 11) RegisterToC(ramAddr); break;
            case 15: if (o6 == 0) p = (p + 1) & 15; break;
        }
    }

    private ushort StatusMask => (ushort)(1 << op6);

    private void OpLoadConstant()
    {
        // Only real digit positions 0–13 are written, but p still decrements. For example, p 2
        // loading 4 sets c[2] = 4 and leaves p at 1, while p 0 wraps to 15.
        if (p < WSize) c[p] = (byte)op6;
        p = (p - 1) & 15;
    }

    /// <summary>
    /// The bank switches for the very next fetch and also becomes the pending bank, so a later goto
    /// stays in it.
    /// </summary>
    private void OpSelRom() { Rom = (byte)(delRom & 8 | opcode >> 7); delRom = Rom; }
    private void OpGokeys() { Pc = keyBuf; }

    private void OpClearReg()
    {
        for (int i = 0; i < WSize; i++) { A[i] = 0; B[i] = 0; c[i] = 0; }
        y = new byte[ExpSize * 2 + 1];
        // All four names share one zeroed array. This works because later writes replace these
        // references via Compress instead of editing bytes in place.
        z = y; t = y; m = y;
    }

    private void OpCExchM()
    {
        var tmpM = Compress(c);
        Decompress(m, c);
        m = tmpM;
    }

    /// <summary>
    /// Packed c is pushed onto y, and the old t is dropped.
    /// </summary>
    private void OpCToStack() { t = z; z = y; y = Compress(c); }

    /// <summary>
    /// Packed y is popped into A; t keeps its value, so it ends up in both z and t.
    /// </summary>
    private void OpStackToA() { Decompress(y, A); y = z; z = t; }
    private void OpDownRotate()
    {
        var tmp = Compress(c);          // Rotation: Y→C, Z→Y, T→Z, C→T.
        Decompress(y, c);
        y = z; z = t; t = tmp;
    }

    private void RegisterToC(byte addr) { if (addr < RamSize) Decompress(ram[addr], c); }
    private void CToRegister(byte addr) { if (addr < RamSize) ram[addr] = Compress(c); }
    private void OpCToAddr()
    {
        // When ramAddressSize is 10 or less, digit 12 alone is the address. Above 10, digits 12
        // and 11 form it, e.g. 3 and 7 give 37. RegisterToC and CToRegister ignore addresses of 64
        // or more.
        ramAddr = ramAddressSize <= 10 ? c[12] : (byte)(c[12] * 10 + c[11]);
    }
}
