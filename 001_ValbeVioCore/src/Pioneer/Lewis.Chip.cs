using System;
using System.Collections.Generic;

namespace ValbeVio.Pioneer;

/// <summary>The hardware a Pioneer model is built on: the Lewis chip, the Sacajawea chip
/// (a Lewis with its I/O moved), or Bert with its fixed 16-bit memory map.</summary>
public enum HardwarePlatform { lewis, sa1, saca, bert }

//
// the chip's state: registers, memory, the memory controllers of the
// daisy chain, keyboard lines, timers and the run loop
//
public sealed partial class Lewis
{
    internal enum NCEPort { rom, nce2, nce3, disp }
    internal enum MMUMap { none, rom, nce2, nce3, disp, bRom, bRam, bDisp, bCtrl }

    // working registers, nibble by nibble: A, B, C, D, R0–R4, ST, and a scratch area
    internal const int B = 16, C = 32, D = 48, R1 = 80, R2 = 96, R3 = 112, R4 = 128, ST = 144, P5 = 148;
    /// <summary>
    /// Register A starts at offset 0, and each register is 16 nibbles.
    /// </summary>
    internal byte[] r = new byte[160];

    // the current instruction's nibbles
    internal readonly int[] I = new int[21];

    internal int P, pc, d0, d1, HST, outReg, inReg, IR15X, SReq, crc;
    internal bool carry, decMode, inte, intk, intd, SoftInt, bInterrupt, Shutdn;
    internal int[] rstk = new int[8];
    internal int rstkp;
    internal ulong cycles;

    internal readonly int[] F_s = { 0, 0, 2, 0, 15, 3, 0, 0, 0, 0, 2, 0, 15, 3, 0, 0 };
    internal readonly int[] F_l = { 1, 1, 1, 3, 1, 12, 2, 16, 1, 1, 1, 3, 1, 12, 2, 5 };

    internal static readonly int[] crc_table = CrcTable();

    // the I/O area: display RAM, then the control registers
    internal byte[] IORam = new byte[1024];
    internal const int DAREA_END = 0x20D, RATECTL = 0x300, CRC = 0x304, LPD = 0x308, LPE = 0x309;
    internal const int TIMERCTL_1 = 0x30E, TIMER1 = 0x3F7, TIMER2 = 0x3F8;
    internal const int MMU_DISP_BASE = 0xA000, MMU_CTRL_BASE = 0xC000, BertCtrl = 0x240;

    // ROM then RAM, nibble by nibble, and the map of 256-nibble pages onto it
    internal byte[] mem;
    /// <summary>
    /// 4096 pages of 256 nibbles cover the 20-bit address space of 0x100000 nibbles.
    /// </summary>
    internal const int dwAddrBits = 8, dwAddrSize = 1 << dwAddrBits;
    internal readonly int[] RMap = new int[1 << (20 - dwAddrBits)], WMap = new int[1 << (20 - dwAddrBits)];
    internal int dwRomSize, ramOffset;
    internal const int RomBase = 0, NCE3Size = 0;
    internal const bool NCE2Ram = true, NCE3Ram = false;
    /// <summary>
    /// RomSize is the smallest power of two, at least 256, that holds the ROM. A 0x18000-nibble ROM
    /// gives 0x20000 and a RomMask of 0xE0000; Bert's fixed 0x8000 gives 0xF8000.
    /// </summary>
    internal int RomMask, RomSize, NCE2Size;

    // the daisy chain of memory controllers: display/I-O, NCE2, NCE3; each takes two CONFIGs, size then base
    private readonly int[] chainBase = new int[3], chainMask = new int[3];
    private readonly bool[] sized = new bool[3], configured = new bool[3];
    private static readonly int[] ChipId = { 0x00019, 0x00003, 0x00005 };
    internal int DispBase => chainBase[0];
    internal int DispMask => configured[0] ? chainMask[0] : 0;
    internal int NCE2Base => chainBase[1];
    internal int NCE2Mask => configured[1] ? chainMask[1] : 0;
    internal int NCE3Base => chainBase[2];
    internal int NCE3Mask => configured[2] ? chainMask[2] : 0;

    internal HardwarePlatform nCurrentHardware;
    internal const bool lewis_low_battery = false;
    internal Action<int, ulong>? soundHook = null;

    // timers: t1 counts down at 16 Hz, t2 at 8192 Hz, both in the chip's own cycles
    internal const int dwLewisCycles = 1_000_000;
    internal int dwCyclesRate = dwLewisCycles;
    internal int t1;
    internal uint t2;
    private bool timersRunning;
    private ulong t1Stamp, t2Stamp, bertWake;
    private bool bertTimer;

    private readonly List<(int Gate, int ReturnBit)> keys = new();

    public Lewis(HardwarePlatform platform, byte[] rom, int ramSize)
    {
        nCurrentHardware = platform;
        dwRomSize = rom.Length;
        // RAM follows the ROM in mem, so RAM nibble 0 is mem[rom.Length].
        ramOffset = rom.Length;
        NCE2Size = ramSize;
        mem = new byte[rom.Length + ramSize];
        Array.Copy(rom, mem, rom.Length);
        if (platform == HardwarePlatform.bert)
            RomSize = 0x8000;
        else
            for (RomSize = dwAddrSize; RomSize < rom.Length; RomSize <<= 1) { }
        RomMask = ~(RomSize - 1) & 0xfffff;
        Reset();
        ChipResetMaster();
    }

    private static int[] CrcTable()
    {
        var table = new int[16];
        for (int t = 0; t < 16; t++)
        {
            // Reduces nibble t, shifted up 16 bits, by 0x11021; t = 1 gives 0x1021.
            int v = t << 16;
            for (int bit = 19; bit >= 16; bit--)
                if ((v & (1 << bit)) != 0) v ^= 0x11021 << (bit - 16);
            table[t] = v & 0xffff;
        }
        return table;
    }

    #region nibble helpers

    internal int Npack(int a, int s)
    {
        int v = 0;
        // The nibble at a is the least significant: nibbles 1, 2, 3 pack to 0x321.
        for (int i = s - 1; i >= 0; i--) v = (v << 4) | r[a + i];
        return v;
    }

    internal void Nunpack(int a, int v, int s)
    {
        for (int i = 0; i < s; i++, v >>= 4) r[a + i] = (byte)(v & 15);
    }

    internal int NpackI(int a, int s)
    {
        int v = 0;
        for (int i = s - 1; i >= 0; i--) v = (v << 4) | I[a + i];
        return v;
    }

    private int Base => decMode ? 10 : 16;

    /// <summary>
    /// The destination comes first; Array.Copy copies overlapping ranges correctly.
    /// </summary>
    internal void Ncopy(int a, int b, int s) => Array.Copy(r, b, r, a, s);

    internal void Nxchg(int a, int b, int s)
    {
        for (int i = 0; i < s; i++) (r[a + i], r[b + i]) = (r[b + i], r[a + i]);
    }

    internal void Nzero(int a, int s) => Array.Clear(r, a, s);

    internal void Nadd(int a, int b, int s)
    {
        int c = 0;
        for (int i = 0; i < s; i++)
        {
            int v = r[a + i] + r[b + i] + c;
            // In decimal mode, 7 + 5 gives 2 with a carry; the carry out of the top nibble is left
            // in the carry flag.
            c = v >= Base ? 1 : 0;
            r[a + i] = (byte)((v - c * Base) & 15);
        }
        carry = c != 0;
    }

    // a = a - b
    internal void Nsub(int a, int b, int s)
    {
        int c = 0;
        for (int i = 0; i < s; i++)
        {
            int v = r[a + i] - r[b + i] - c;
            c = v < 0 ? 1 : 0;
            r[a + i] = (byte)((v + c * Base) & 15);
        }
        carry = c != 0;
    }

    // a = b - a
    internal void Nrsub(int a, int b, int s)
    {
        int c = 0;
        for (int i = 0; i < s; i++)
        {
            int v = r[b + i] - r[a + i] - c;
            c = v < 0 ? 1 : 0;
            r[a + i] = (byte)((v + c * Base) & 15);
        }
        carry = c != 0;
    }

    internal void Nand(int a, int b, int s)
    {
        for (int i = 0; i < s; i++) r[a + i] &= r[b + i];
    }

    internal void Nor(int a, int b, int s)
    {
        for (int i = 0; i < s; i++) r[a + i] |= r[b + i];
    }

    // the field of s nibbles from nibble 'start' of the register at a, wrapping inside the register
    internal void Ninc(int a, int s, int start)
    {
        carry = true;
        for (int i = 0; i < s && carry; i++)
        {
            // The field wraps within the 16-nibble register: start 14 with s 4 touches nibbles 14,
            // 15, 0 and 1. The loop stops at the first nibble that does not overflow.
            int n = a + ((start + i) & 15);
            int v = r[n] + 1;
            carry = v >= Base;
            r[n] = (byte)(carry ? 0 : v);
        }
    }

    internal void Ndec(int a, int s, int start)
    {
        carry = true;
        for (int i = 0; i < s && carry; i++)
        {
            int n = a + ((start + i) & 15);
            carry = r[n] == 0;
            r[n] = (byte)(carry ? Base - 1 : r[n] - 1);
        }
    }

    // +1 in hex, the first nibble possibly above 15
    internal void Nincx(int a, int s)
    {
        int c = 1;
        for (int i = 0; i < s; i++)
        {
            int v = r[a + i] + c;
            r[a + i] = (byte)(v & 15);
            // A first nibble above 15 carries more than 1 into the next.
            c = v >> 4;
        }
        carry = c != 0;
    }

    internal void Nnot(int a, int s)
    {
        // In decimal mode this gives 9 − n.
        for (int i = 0; i < s; i++) r[a + i] = (byte)((Base - 1 - r[a + i]) & 15);
        carry = false;
    }

    internal void Nneg(int a, int s)
    {
        int c = 0;
        bool nonzero = false;
        for (int i = 0; i < s; i++)
        {
            nonzero |= r[a + i] != 0;
            int v = -r[a + i] - c;
            c = v < 0 ? 1 : 0;
            r[a + i] = (byte)((v + c * Base) & 15);
        }
        // Carry is set when the value was nonzero, whatever the borrows were.
        carry = nonzero;
    }

    // shifts to the right set SB (HST bit 1) when a nonzero nibble or bit falls out
    internal void Nsl(int a, int s)
    {
        // The top nibble is lost without setting SB.
        Array.Copy(r, a, r, a + 1, s - 1);
        r[a] = 0;
    }

    internal void Nsr(int a, int s)
    {
        if (r[a] != 0) HST |= 2;
        Array.Copy(r, a + 1, r, a, s - 1);
        r[a + s - 1] = 0;
    }

    internal void Nsrb(int a, int s)
    {
        if ((r[a] & 1) != 0) HST |= 2;
        for (int i = 0; i < s - 1; i++) r[a + i] = (byte)((r[a + i] >> 1) | ((r[a + i + 1] & 1) << 3));
        r[a + s - 1] >>= 1;
    }

    internal void Nbit0(int a, int n) => r[a + (n >> 2)] &= (byte)~(1 << (n & 3));
    internal void Nbit1(int a, int n) => r[a + (n >> 2)] |= (byte)(1 << (n & 3));
    internal void Tbit0(int a, int n) => carry = (r[a + (n >> 2)] & (1 << (n & 3))) == 0;
    internal void Tbit1(int a, int n) => carry = (r[a + (n >> 2)] & (1 << (n & 3))) != 0;

    internal void rstkpush(int v)
    {
        rstk[rstkp] = v & 0xfffff;
        // Eight slots in a ring: the ninth push overwrites the oldest. A pop clears its slot, so
        // popping past the pushes yields 0.
        rstkp = (rstkp + 1) & 7;
    }

    internal int rstkpop()
    {
        rstkp = (rstkp - 1) & 7;
        int v = rstk[rstkp];
        rstk[rstkp] = 0;
        return v;
    }

    #endregion

    #region memory controllers

    internal void Map()
    {
        if (nCurrentHardware == HardwarePlatform.bert)
            MapBert(0, RMap.Length - 1);
        else
            MapLewis(0, RMap.Length - 1);
    }

    // the first chip of the chain still waiting for its configuration; Bert has no chain
    private int Unconfigured()
    {
        if (nCurrentHardware == HardwarePlatform.bert) return -1;
        // A chip of size 0 never waits; with NCE3Size 0 the chain ends at NCE2. The result is −1
        // when none is waiting.
        int[] sizes = { IORam.Length, NCE2Size, NCE3Size };
        for (int k = 0; k < 3; k++)
            if (!configured[k] && sizes[k] != 0) return k;
        return -1;
    }

    private void Remap(int k, bool on)
    {
        // Both flags move together, and the whole map is rebuilt.
        configured[k] = sized[k] = on;
        Map();
    }

    #endregion

    #region run loop

    private int FetchNibble(int address)
    {
        int m = RMap[address >> dwAddrBits];
        // A negative page entry is unmapped and reads as 0.
        return m >= 0 ? mem[m + (address & (dwAddrSize - 1))] : 0;
    }

    /// <summary>Runs the chip for the given number of its cycles; asleep, the time passes for the timers.</summary>
    public void Run(ulong count)
    {
        // The end is fixed before the loop, so sleeping and waking inside the run share one
        // budget.
        ulong end = cycles + count;
        while (cycles < end)
        {
            if (Shutdn)
            {
                // Asleep, time passes in 1/256-second steps (3906 cycles at 1 MHz), capped at end,
                // so a timer can wake the chip partway through.
                cycles = Math.Min(end, cycles + (ulong)Math.Max(1, dwCyclesRate / 256));
                UpdateTimers();
                continue;
            }
            // A pending soft interrupt pushes pc, jumps to 0xF, and disables further interrupts.
            if (SoftInt && inte)
            {
                SoftInt = false;
                inte = false;
                IR15X = 0;
                rstkpush(pc);
                pc = 0xf;
            }
            Step();
        }
    }

    /// <summary>Executes one instruction at pc.</summary>
    public void Step()
    {
        // All 21 nibbles are fetched through the map, whatever the instruction's length, wrapping
        // at 20 bits.
        for (int i = 0; i < I.Length; i++) I[i] = FetchNibble((pc + i) & 0xfffff);
        Execute();
        pc &= 0xfffff;
    }

    #endregion

    #region keyboard

    /// <summary>The held keys as the scanner sees them; a key wakes the chip and interrupts it.</summary>
    public void SetKeys(IEnumerable<(int Gate, int ReturnBit)> held)
    {
        keys.Clear();
        keys.AddRange(held);
        // Not active, so newly pressed lines wake the chip and may interrupt it.
        ScanKeyboard(false, false);
    }

    // the IN lines from the OUT lines and the held keys; ON (IN bit 15) needs no OUT line
    internal void ScanKeyboard(bool bActive, bool bReset)
    {
        int old = bReset ? 0 : inReg;
        int v = 0;
        foreach (var (gate, bit) in keys)
            if (bit == 0x8000 || (outReg & (1 << gate)) != 0) v |= bit;
        inReg = v;
        // Only lines that were not already set count; a reset treats every line as new.
        int fresh = v & ~old;
        // Active without reset, only inReg changes: no wake and no interrupt.
        if (fresh == 0 || (bActive && !bReset)) return;
        if ((fresh & 0x8000) != 0) IR15X = 1;
        Shutdn = false;
        if (!intk) return;
        // With interrupts disabled, the key interrupt is held in intd.
        if (inte) INTERRUPT();
        else intd = true;
    }

    #endregion

    #region timers

    private void UpdateTimers()
    {
        if (nCurrentHardware == HardwarePlatform.bert)
        {
            if (bertTimer && cycles >= bertWake)
            {
                bertTimer = false;
                SReq = 1;
                Shutdn = false;
            }
            return;
        }
        ReadT1();
        ReadT2();
    }

    private void Expired(int control)
    {
        // Bit 3 marks expiry; bits 1 or 2 wake the chip, and bit 1 also interrupts.
        IORam[control] |= 8;
        if ((IORam[control] & 6) != 0) Shutdn = false;
        if ((IORam[control] & 2) != 0) INTERRUPT();
    }

    private ulong Ticks(ref ulong stamp, int perSecond)
    {
        if (!timersRunning) return 0;
        ulong rate = (ulong)dwCyclesRate;
        // Only whole ticks count, and the stamp moves by their cycles alone. At 1 MHz and 16 Hz,
        // 100,000 cycles give 1 tick and leave 37,500 cycles for the next read.
        ulong ticks = (cycles - stamp) * (ulong)perSecond / rate;
        stamp += ticks * rate / (ulong)perSecond;
        return ticks;
    }

    internal int ReadT1()
    {
        ulong ticks = Ticks(ref t1Stamp, 16);
        if (ticks > 0)
        {
            // A 4-bit down counter: t1 3 with 5 ticks expires and wraps to (3 + 16 − 5) & 15 = 14.
            bool expired = ticks > (ulong)t1;
            t1 = (int)(((ulong)t1 + 16 - ticks % 16) & 15);
            if (expired) Expired(TIMERCTL_1);
        }
        return t1;
    }

    internal uint ReadT2()
    {
        ulong ticks = Ticks(ref t2Stamp, 8192);
        if (ticks > 0)
        {
            // Expires only when counting down through zero from a value with bit 31 clear.
            bool expired = (t2 & 0x80000000u) == 0 && ticks > t2;
            t2 = unchecked((uint)(t2 - ticks));
            // 783 is the control nibble after TIMERCTL_1 (782).
            if (expired) Expired(783);
        }
        return t2;
    }

    internal void SetT1(byte v)
    {
        // Reading first applies the pending ticks to the old value and moves the stamp, so the new
        // value counts from now.
        ReadT1();
        t1 = v & 15;
    }

    internal void SetT2(uint v)
    {
        ReadT2();
        t2 = v;
    }

    internal void StartTimers()
    {
        if (timersRunning) return;
        timersRunning = true;
        // Already running, the stamps are kept; a second start loses no ticks.
        t1Stamp = t2Stamp = cycles;
    }

    internal void StopTimers()
    {
        // The counters are brought up to date before they freeze.
        ReadT1();
        ReadT2();
        timersRunning = false;
    }

    // Bert's wake-up timer: once a second while asleep
    internal void StartTimerBert()
    {
        bertTimer = true;
        // The wake comes one second of chip cycles later.
        bertWake = cycles + (ulong)dwCyclesRate;
    }

    internal void StopTimerBert() => bertTimer = false;

    #endregion

    #region Bert and Sacajawea I/O

    // Bert's four control nibbles are kept as written
    internal void ReadBertIO(int a, int d, int s, bool bUpdate)
    {
        for (int i = 0; i < s; i++)
        {
            r[a + i] = IORam[BertCtrl + d + i];
            if (bUpdate) crc = UpCRC(crc, r[a + i]);
        }
    }

    internal void WriteBertIO(int a, int d, int s)
    {
        for (int i = 0; i < s; i++) IORam[BertCtrl + d + i] = r[a + i];
    }

    // Sacajawea keeps Lewis's registers; its clock is fixed, so the rate register only stores
    internal void ReadSacajaweaIO(int a, int d, int s, bool bUpdate) => ReadLewisIO(a, d, s, bUpdate);

    internal void WriteSacajaweaIO(int a, int d, int s)
    {
        // The rate register is written, but the cycle rate is put back.
        int rate = dwCyclesRate;
        WriteLewisIO(a, d, s);
        dwCyclesRate = rate;
    }

    #endregion

    #region display

    /// <summary>The nibbles of the display RAM.</summary>
    public byte[] DisplayNibbles => nCurrentHardware == HardwarePlatform.bert
        ? IORam.AsSpan(0x200, 64).ToArray()
        : IORam.AsSpan(0, DAREA_END + 1).ToArray();

    /// <summary>The segments of Bert's character k: nibbles 4k+4 … 4k+7, of which the odd ones hold only
    /// their bit 3. Bits 0–2, 7, 8, 9 and 15 are segments, 10 the point and 11 the comma.</summary>
    public static int lewis_bert_digit(byte[] nib, int k)
    {
        int o = 4 * k + 4;
        // Example: nib[o] 5, nib[o+1] 8, nib[o+2] 3 and nib[o+3] 0 give 0x385.
        return (nib[o] & 7) | (nib[o + 1] & 8) << 4 | nib[o + 2] << 8 | (nib[o + 3] & 8) << 12;
    }

    private const string SegmentCharacters = "0123456789-ErHLPoAbCdFnU";
    private static readonly int[] SegmentCodes =
    {
        0x8386, 0x0300, 0x8107, 0x8305, 0x0381, 0x8285, 0x8287, 0x8300, 0x8387, 0x8385, 0x0001, 0x8087,
        0x0003, 0x0383, 0x0086, 0x8183, 0x0207, 0x8383, 0x0287, 0x8086, 0x0307, 0x8083, 0x0203, 0x0386,
    };

    /// <summary>The character that the segments (point and comma aside) show, or null.</summary>
    public static char? lewis_bert_character(int value)
    {
        // 0x8387 keeps only the segment bits and drops the point (bit 10) and the comma (bit 11).
        int segments = value & 0x8387;
        if (segments == 0) return ' ';
        // A segment pattern not in the table is no character.
        int i = Array.IndexOf(SegmentCodes, segments);
        return i < 0 ? null : SegmentCharacters[i];
    }

    #endregion

    #region continuous memory

    public sealed record State(byte[] Registers, int P, int Pc, int D0, int D1, int Hst, int Out, bool Carry, bool Dec,
        bool Inte, bool Intk, bool Shutdn, int[] Rstk, int Rstkp, byte[] Io, byte[] Ram, int[] Bases, int[] Masks,
        bool[] Sized, bool[] Configured, int Rate, int T1, uint T2, bool Timers);

    /// <summary>
    /// Copies every array; Ram is only the part after the ROM, so the ROM is never saved.
    /// </summary>
    public State GetState() => new(r.ToArray(), P, pc, d0, d1, HST, outReg, carry, decMode, inte, intk, Shutdn, rstk.ToArray(),
        rstkp, IORam.ToArray(), mem.AsSpan(ramOffset).ToArray(), chainBase.ToArray(), chainMask.ToArray(), sized.ToArray(),
        configured.ToArray(), dwCyclesRate, t1, t2, timersRunning);

    /// <summary>Takes the saved state back; false when it does not fit this chip.</summary>
    public bool Restore(State s)
    {
        // These checks come before any copy, so a state that fails them leaves the chip as it was.
        if (s.Registers?.Length != r.Length || s.Ram?.Length != mem.Length - ramOffset || s.Io?.Length != IORam.Length
            || s.Rstk?.Length != 8 || s.Bases?.Length != 3) return false;
        s.Registers.CopyTo(r, 0);
        (P, pc, d0, d1, HST, outReg, carry, decMode) = (s.P, s.Pc, s.D0, s.D1, s.Hst, s.Out, s.Carry, s.Dec);
        (inte, intk, Shutdn, rstkp, dwCyclesRate, t1, t2) = (s.Inte, s.Intk, s.Shutdn, s.Rstkp, s.Rate, s.T1, s.T2);
        s.Rstk.CopyTo(rstk, 0);
        s.Io.CopyTo(IORam, 0);
        s.Ram.CopyTo(mem, ramOffset);
        s.Bases.CopyTo(chainBase, 0);
        s.Masks.CopyTo(chainMask, 0);
        s.Sized.CopyTo(sized, 0);
        s.Configured.CopyTo(configured, 0);
        PCHANGED();
        // The timers restart from the current cycles rather than the saved stamps.
        timersRunning = false;
        if (s.Timers) StartTimers();
        // The page map is rebuilt from the restored chain.
        Map();
        return true;
    }

    #endregion
}
