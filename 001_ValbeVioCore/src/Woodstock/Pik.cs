namespace ValbeVio.Woodstock;

/// <summary>
/// Printer / Interface / Keyboard chip — the host side of the serial bus
/// shared with the ACT.
/// </summary>
public sealed class Pik
{
    public const int KeyQueueSize = 16;
    public const int LineLength = 20;

    public byte SwitchCode { get; set; }

    /// <summary>Set when this PIK handled an instruction.</summary>
    public bool PikInstruction { get; set; }

    public Queue<byte> KeyQueue { get; } = new();

    private readonly List<byte> printBuffer = new();
    private int crTimer;
    private int homeTimer;

    /// <summary>Complete print line, raised when the home timer runs out.</summary>
    public event Action<byte[]>? LinePrinted;

    public void Reset()
    {
        KeyQueue.Clear();
        PikInstruction = false;
        printBuffer.Clear();
        crTimer = 0;
        homeTimer = 0;
    }

    internal void PressKey(byte code)
    {
        // Keys arriving while 16 are already waiting are dropped.
        if (KeyQueue.Count < KeyQueueSize) KeyQueue.Enqueue(code);
    }

    /// <summary>
    /// Execute an instruction addressed to this peripheral: 9 tests HOME,
    /// 10 tests CR, 11 reads a key, 12–15 print nibbles, and 14 in the
    /// special group prints a six-bit string.
    /// </summary>
    internal void Instruction(ACT act, int opcode)
    {
        int op = opcode >> 6;
        // In the group whose bits 2–5 equal 0xC, only op 14 acts; every other op there does
        // nothing.
        if (((opcode >> 2) & 0xF) == 0xC)
        {
            if (op == 14) PrintSixBit(act.C);
            return;
        }
        // Ops 12 and above skip the switch and print nibbles, with op & 3 as the high two bits: 12
        // gives 0 and 15 gives 3.
        if (op < 12)
        {
            switch (op)
            {
                case 9:
                    SetS3(act, homeTimer == 0);
                    PikInstruction = true;
                    return;
                case 10:
                    SetS3(act, crTimer == 0);
                    PikInstruction = true;
                    return;
                case 11:
                    // S3 is set only when a key was actually taken from the queue.
                    bool rdy = KeyQueue.Count > 0;
                    if (rdy) act.TakeKey(KeyQueue.Dequeue());
                    SetS3(act, rdy);
                    PikInstruction = true;
                    return;
                default:
                    return;
            }
        }
        PrintNibbles(act.C, (byte)(op & 3));
    }

    private static void SetS3(ACT act, bool on) =>
        act.S = on ? (ushort)(act.S | 0x0008) : (ushort)(act.S & ~0x0008);

    internal void ReadKey(ACT act, byte keyBuf)
    {
        Array.Clear(act.C, 0, 14);
        // The high nibble goes to digit 2 and the low nibble to digit 1. For example, 0x43 gives
        // C[2] = 4 and C[1] = 3, with every other digit 0.
        act.C[2] = (byte)(keyBuf >> 4);
        act.C[1] = (byte)(keyBuf & 0xF);
    }

    /// <summary>Advance the printer timers by one tick.</summary>
    internal void Cycle()
    {
        if (crTimer > 0) crTimer--;
        // The line is raised only on the tick the home timer reaches zero. The buffer is reversed
        // before it goes out.
        if (homeTimer > 0 && --homeTimer == 0)
        {
            var line = printBuffer.AsEnumerable().Reverse().ToArray();
            printBuffer.Clear();
            LinePrinted?.Invoke(line);
        }
    }

    private void PrintCharacter(byte code)
    {
        // Characters past 20 are dropped, but each one still extends both timers, by 50 and 100
        // ticks.
        if (printBuffer.Count < LineLength) printBuffer.Add(code);
        crTimer += 50;
        homeTimer += 100;
    }

    private void PrintNibbles(byte[] c, byte top)
    {
        for (int i = 0; i < 14; i++)
        {
            // Digits print from C[0] upward until the first 15.
            if (c[i] == 15) break;                  // end of string = 15
            PrintCharacter((byte)((top << 4) | c[i]));
        }
    }

    private void PrintSixBit(byte[] c)
    {
        ulong value = 0;
        // Packs C[13]..C[0] into 56 bits with C[0] lowest; nine 6-bit characters use 54 of them.
        for (int i = 13; i >= 0; i--) value = (value << 4) | (uint)(c[i] & 0xF);
        for (int i = 0; i < 9; i++)
        {
            if ((value & 0x3F) == 0x3F) break;      // end of 6-bit string
            // Moves the value's low two bits above the next four: 6 (0b000110) prints as 0x21.
            PrintCharacter((byte)(((value & 3) << 4) | ((value >> 2) & 0xF)));
            value >>= 6;
        }
    }

    /// <summary>Reorder a linear 64-entry table (code = index) into PIK code order.</summary>
    public static string[] FromLinearOrder(IReadOnlyList<string> table)
    {
        var t = new string[64];
        // Same mapping as PrintSixBit, so linear index 6 lands at 0x21. The table needs at least
        // 64 entries.
        for (int i = 0; i < 64; i++) t[((i & 3) << 4) | (i >> 2)] = table[i];
        return t;
    }
}
