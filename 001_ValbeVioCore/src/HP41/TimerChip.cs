/*
 * Emulates a timer peripheral at address 0xFB with two BCD clocks, two alarms, two scratch
 * registers and a five-digit interval counter, all sharing one status word. Write and Read move
 * 14-nibble values between the CPU C register and whichever clock Sel selects; other write numbers
 * change enables or the selection. Cycle turns every 64 calls into a tick. Each tick advances
 * enabled clocks, checks alarms and counts the interval down, latching event bits that drive two
 * external flags and can wake the CPU. The register set round-trips through JSON.
 */
using System.Text.Json;

namespace ValbeVio.HP41;

using Voyager;

public sealed class TimerChip : NutPeripheral
{
    public const int CyclesPerTick = 64;

    const int TimerFlag = 12;
    const int SrqFlag = 13;

    /// <summary>
    /// The low five bits are event latches; bits 6-10 enable the two clocks, the two alarms and the
    /// interval timer.
    /// </summary>
    const ushort Alma = 1 << 0;
    const ushort Dtza = 1 << 1;
    const ushort Almb = 1 << 2;
    const ushort Dtzb = 1 << 3;
    const ushort Dtzit = 1 << 4;
    const ushort Pus = 1 << 5;
    const ushort CkaEn = 1 << 6;
    const ushort CkbEn = 1 << 7;
    const ushort AlaEn = 1 << 8;
    const ushort AlbEn = 1 << 9;
    const ushort Iten = 1 << 10;
    const ushort Events = Alma | Dtza | Almb | Dtzb | Dtzit;

    /// <summary>
    /// Sel (0 or 1) picks the clock, alarm, scratch and wakeup entry used by the selected-clock
    /// instructions; Prescaler counts Cycle calls between ticks.
    /// </summary>
    sealed class Registers
    {
        public byte[][] Clock { get; set; } = [new byte[14], new byte[14]];
        public byte[][] Alarm { get; set; } = [new byte[14], new byte[14]];
        public byte[][] Scratch { get; set; } = [new byte[14], new byte[14]];
        public byte[] Interval { get; set; } = new byte[5];
        public byte[] IntervalCount { get; set; } = new byte[5];
        public ushort Status { get; set; } = Pus;
        public bool[] Wakeup { get; set; } = new bool[2];
        public int Sel { get; set; }
        public int Prescaler { get; set; }
    }

    Registers t = new();

    public override int Address => 0xFB;

    /// <summary>
    /// Flags 12 and 13 are both raised while any event bit is set, and both are cleared when none
    /// are.
    /// </summary>
    void UpdateFlag() => Nut.SetExtFlags((1 << TimerFlag) | (1 << SrqFlag), (t.Status & Events) != 0);

    protected internal override void Write(int n)
    {
        var reg = Nut.CRegister;
        int c = t.Sel;
        switch (n)
        {
            case 0: case 1:
                t.Clock[c] = (byte[])reg.Clone();
                break;
            case 2:
                t.Alarm[c] = (byte[])reg.Clone();
                break;
            case 3:
                // Only the low six bits can be cleared: a 0 in the written value clears that bit,
                // and a 1 keeps it. Example: nibbles E,3 give 0x3E, which clears only bit 0.
                t.Status &= (ushort)((reg[1] << 4) | reg[0] | ~0x3F);
                break;
            case 4:
                t.Scratch[c] = (byte[])reg.Clone();
                break;
            case 5:
                // The first five digits set both the reload value and the running count.
                t.Interval = reg.Take(5).ToArray();
                t.IntervalCount = reg.Take(5).ToArray();
                t.Status |= Iten;
                break;
            case 7:
                t.Status &= unchecked((ushort)~Iten);
                break;
            case 8:
                t.Wakeup[c] = false;
                break;
            case 9:
                t.Wakeup[c] = true;
                break;
            case 10:
                t.Status &= (ushort)~(c == 1 ? AlbEn : AlaEn);
                break;
            case 11:
                t.Status |= c == 1 ? AlbEn : AlaEn;
                break;
            case 12:
                t.Status &= (ushort)~(c == 1 ? CkbEn : CkaEn);
                break;
            case 13:
                t.Status |= c == 1 ? CkbEn : CkaEn;
                break;
            case 14:
                t.Sel = 1;
                break;
            case 15:
                t.Sel = 0;
                break;
        }
        // Every write refreshes the flags, including numbers with no case.
        UpdateFlag();
    }

    protected internal override void Read(int n)
    {
        int c = t.Sel;
        var data = new byte[14];
        // Numbers without a case read back as all zeros.
        switch (n)
        {
            case 0: case 1:
                Array.Copy(t.Clock[c], data, 14);
                break;
            case 2:
                Array.Copy(t.Alarm[c], data, 14);
                break;
            case 3:
                for (int i = 0; i < 4; i++)
                    data[i] = (byte)((t.Status >> (4 * i)) & 0xF);
                break;
            case 4:
                Array.Copy(t.Scratch[c], data, 14);
                break;
            case 5:
                Array.Copy(t.IntervalCount, data, 5);
                break;
        }
        Nut.CRegister = data;
    }

    /// <summary>
    /// Digit 0 is least significant. Returns true only when every digit wrapped, for example all
    /// nines stepping up to all zeros.
    /// </summary>
    static bool BcdStep(byte[] d, int digits, int step)
    {
        for (int i = 0; i < digits; i++)
        {
            if (step > 0)
            {
                if (d[i] < 9) { d[i]++; return false; }
                d[i] = 0;
            }
            else
            {
                if (d[i] > 0) { d[i]--; return false; }
                d[i] = 9;
            }
        }
        return true;
    }

    /// <summary>
    /// Stops once n and the carry are both zero, and a carry out of the top digit is dropped.
    /// Example: digits 8,9,0 (98) plus 5 give 3,0,1 (103).
    /// </summary>
    static void BcdAdd(byte[] d, int digits, long n)
    {
        for (int i = 0, carry = 0; i < digits && (n != 0 || carry != 0); i++)
        {
            int s = d[i] + (int)(n % 10) + carry;
            n /= 10;
            carry = s > 9 ? 1 : 0;
            d[i] = (byte)(s % 10);
        }
    }

    void TimerTick()
    {
        bool wake = false;
        for (int c = 0; c < 2; c++)
        {
            if ((t.Status & (c == 1 ? CkbEn : CkaEn)) == 0)
                continue;
            if (BcdStep(t.Clock[c], 14, 1))
                t.Status |= c == 1 ? Dtzb : Dtza;
            // An enabled alarm latches when it matches the clock exactly; a wake is requested only
            // if that clock's wakeup entry is set.
            if ((t.Status & (c == 1 ? AlbEn : AlaEn)) != 0
                && t.Clock[c].AsSpan().SequenceEqual(t.Alarm[c]))
            {
                t.Status |= c == 1 ? Almb : Alma;
                wake |= t.Wakeup[c];
            }
        }
        if ((t.Status & Iten) != 0)
        {
            // The count is decremented before the test, so an Interval of 3 fires every third
            // tick. A count already at zero wraps to 99999 instead of firing.
            BcdStep(t.IntervalCount, 5, -1);
            bool allZero = true;
            foreach (byte d in t.IntervalCount) if (d != 0) { allZero = false; break; }
            if (allZero)
            {
                t.IntervalCount = (byte[])t.Interval.Clone();
                t.Status |= Dtzit;
                wake = true;
            }
        }
        UpdateFlag();
        if (wake) Nut.Wake();
    }

    protected internal override void Cycle()
    {
        // One tick every 64 calls.
        if (++t.Prescaler < CyclesPerTick) return;
        t.Prescaler = 0;
        TimerTick();
    }

    /// <summary>
    /// Add hundredths of a second to the clocks of any clock that is
    /// enabled and running, rippling carries across BCD digits.
    /// </summary>
    public void Advance(long hundredths)
    {
        if (hundredths <= 0) return;
        for (int c = 0; c < 2; c++)
        {
            if ((t.Status & (c == 1 ? CkbEn : CkaEn)) == 0)
                continue;
            // Only clock digits change here: no status bits, alarm matches or wake requests
            // result.
            BcdAdd(t.Clock[c], 14, hundredths);
        }
    }

    protected internal override string? SaveState() => JsonSerializer.Serialize(t);

    protected internal override void RestoreState(string state)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Registers>(state);
            if (s is null) return;
            // The new set is adopted only if every array has its expected length, the clock, alarm
            // and scratch digits are below 16, and Sel is 0 or 1. Otherwise, or on a JSON error,
            // the current state stays.
            var all = s.Clock.Concat(s.Alarm).Concat(s.Scratch).ToList();
            if (s.Clock.Length != 2 || s.Alarm.Length != 2 || s.Scratch.Length != 2
                || all.Any(x => x.Length != 14 || x.Any(d => d >= 16)) ||
                s.Interval.Length != 5 || s.IntervalCount.Length != 5 ||
                s.Wakeup.Length != 2 || s.Sel is < 0 or > 1)
                return;
            t = s;
        }
        catch (JsonException) { }
    }
}
