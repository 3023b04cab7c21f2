/*
 * Emulates a 12-character display peripheral at address 0xFD, kept as three parallel 12-entry
 * registers (A and B hold four bits per character, C holds one) plus a 12-bit annunciator word.
 * Write shifts nibbles from the CPU C register into chosen registers. Read rotates nibbles out to
 * a fresh C register, so the display content survives. WriteData loads the annunciators, and the
 * whole state round-trips through JSON.
 */
using System.Text.Json;

namespace ValbeVio.HP41;

using Voyager;

public sealed class DisplayDriver : NutPeripheral
{
    public const int DisplayChars = 12;

    byte[] lcdA = new byte[DisplayChars];
    byte[] lcdB = new byte[DisplayChars];
    byte[] lcdC = new byte[DisplayChars];

    public override int Address => 0xFD;

    public ushort Annunciators { get; private set; }

    /// <summary>
    /// Builds a 9-bit code: C bit 0 becomes bit 8, the low two bits of B become bits 4-5, and A
    /// gives bits 0-3. Example: A=5, B=2, C=1 gives 0x125.
    /// </summary>
    public int DisplayChar(int position) =>
        ((lcdC[position] & 1) << 8) | ((lcdB[position] & 3) << 4) | (lcdA[position] & 15);

    public int DisplayPunct(int position) => (lcdB[position] >> 2) & 3;

    /// <summary>
    /// Indexed by instruction number n: each mask selects registers by bit (1 = A, 2 = B, 4 = C),
    /// and the matching flag gives the direction.
    /// </summary>
    static readonly byte[] WriteRegs =
        { 1, 2, 4, 3, 7, 3, 7, 1, 2, 4, 1, 2, 3, 3, 7, 7 };
    static readonly bool[] WriteRight =
    {
        true, true, true, true, true, false, false, true,
        true, true, false, false, true, false, true, false
    };
    static readonly byte[] ReadRegs =
        { 1, 2, 4, 3, 7, 0, 4, 1, 2, 4, 1, 2, 3, 3, 7, 7 };
    static readonly bool[] ReadLeft =
    {
        true, true, true, true, true, false, true, false,
        false, false, true, true, false, true, false, true
    };

    byte[] Get(int r) => r == 0 ? lcdA : r == 1 ? lcdB : lcdC;

    /// <summary>
    /// Shifting right moves every entry up one index, puts the value at index 0 and drops index 11.
    /// Shifting left drops index 0 and puts the value at index 11.
    /// </summary>
    void ShiftIn(int r, bool right, byte value)
    {
        var regs = Get(r);
        byte v = (byte)(value & (r == 2 ? 0x1 : 0xF));
        if (right)
        {
            Array.Copy(regs, 0, regs, 1, DisplayChars - 1);
            regs[0] = v;
        }
        else
        {
            Array.Copy(regs, 1, regs, 0, DisplayChars - 1);
            regs[DisplayChars - 1] = v;
        }
    }

    /// <summary>
    /// The entry leaving one end re-enters at the other, so 12 rotations leave the register
    /// unchanged.
    /// </summary>
    byte Rotate(int r, bool right)
    {
        var regs = Get(r);
        byte vacate = right ? regs[11] : regs[0];
        ShiftIn(r, right, vacate);
        return vacate;
    }

    protected internal override void Write(int n)
    {
        var reg = Nut.CRegister;
        byte mask = WriteRegs[n];
        bool right = WriteRight[n];
        // Numbers 7 and above shift in one character: one nibble per selected register, from
        // consecutive C register digits.
        if (n >= 7)
        {
            int i = 0;
            for (int r = 0; r < 3; r++)
                if ((mask & (1 << r)) != 0) ShiftIn(r, right, reg[i++]);
            return;
        }
        // Otherwise whole characters are shifted, interleaving the selected registers and stopping
        // at 14 nibbles. Example: mask 3 gives 7 repetitions (14 nibbles), mask 7 gives 4 (12),
        // and mask 1 gives 12.
        int digits = mask == 7 ? 3 : mask == 3 ? 2 : 1;
        int perRep = digits == 1 ? DisplayChars : 14 / digits;
        int k = 0;
        for (int rep = 0; rep < perRep && k < 14; rep++)
            for (int r = 0; r < 3; r++)
                if ((mask & (1 << r)) != 0 && k < 14) ShiftIn(r, right, reg[k++]);
    }

    protected internal override void Read(int n)
    {
        var data = new byte[14];
        Nut.CRegister = data;
        if (n == 5)
        {
            data[0] = (byte)(Annunciators & 0xF);
            data[1] = (byte)((Annunciators >> 4) & 0xF);
            data[2] = (byte)((Annunciators >> 8) & 0xF);
            return;
        }
        byte mask = ReadRegs[n];
        bool left = ReadLeft[n];
        // The rotation runs opposite to the read side, returning that side's character while
        // keeping it in the display.
        if (n >= 6)
        {
            int i = 0;
            for (int r = 0; r < 3; r++)
                if ((mask & (1 << r)) != 0) data[i++] = Rotate(r, !left);
            return;
        }
        int digits = mask == 7 ? 3 : mask == 3 ? 2 : 1;
        int perRep = digits == 1 ? DisplayChars : 14 / digits;
        int k = 0;
        for (int rep = 0; rep < perRep && k < 14; rep++)
            for (int r = 0; r < 3; r++)
                if ((mask & (1 << r)) != 0 && k < 14) data[k++] = Rotate(r, !left);
    }

    protected internal override void WriteData()
    {
        var reg = Nut.CRegister;
        Annunciators = (ushort)((reg[2] << 8) | (reg[1] << 4) | reg[0]);
    }

    sealed record Saved(byte[] A, byte[] B, byte[] C, ushort Annunciators);

    protected internal override string? SaveState() =>
        JsonSerializer.Serialize(new Saved(lcdA, lcdB, lcdC, Annunciators));

    /// <summary>
    /// Input that fails to parse or has arrays not 12 long is ignored, leaving the display
    /// unchanged.
    /// </summary>
    protected internal override void RestoreState(string state)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Saved>(state);
            if (s is null || s.A.Length != DisplayChars
                || s.B.Length != DisplayChars || s.C.Length != DisplayChars)
                return;
            lcdA = s.A; lcdB = s.B; lcdC = s.C;
            Annunciators = s.Annunciators;
        }
        catch (JsonException) { }
    }
}
