namespace ValbeVio.Voyager;

/// <summary>
/// HP's Nut processor, as in the HP-41 and the Voyager calculators: 10-bit instructions in four classes,
/// the 14-digit registers A, B, C, M and N, G, the status bits S0–S13, the flag-out register FO, the
/// pointers P and Q, a four-level return stack, up to 16 pages of 4K ROM words in up to four banks, up to
/// 1024 RAM registers, peripherals selected by address, the flag inputs, the keyboard, and light and deep
/// sleep. A sleeping processor wakes at address 0.
/// </summary>
public sealed class Nut
{
    private const int Digits = 14;

    /// <summary>The digit (or status bit) numbers of a four-bit instruction field: 3, 4, 5, 10, 8, 6, 11, –, 2, 9, 7, 13, 1, 12, 0.</summary>
    private static readonly int[] ArgMap = [3, 4, 5, 10, 8, 6, 11, -1, 2, 9, 7, 13, 1, 12, 0, -1];

    private byte[] a = new byte[Digits], b = new byte[Digits], c = new byte[Digits], m = new byte[Digits], n = new byte[Digits];
    private byte g;
    private int p, q;
    private bool qSelected;
    private int s;
    private bool carry, prevCarry, decimalMode;
    private ushort pc;
    private ushort[] stack = new ushort[4];
    private int keyCode;
    private bool keyFlag, keyDown;
    private int extFlags;
    private bool awake = true;
    private int ramAddress;
    /// <summary>
    /// All 1024 registers are allocated. Only those write marks accept writes from instructions.
    /// </summary>
    private readonly byte[][] ram = new byte[1024][];
    private readonly bool[] write;
    private readonly NutPeripheral[] peripherals;
    private NutPeripheral? selected;
    /// <summary>
    /// Indexed [page, bank]. A null entry is a page or bank with no ROM.
    /// </summary>
    private readonly ushort[]?[,] rom = new ushort[16, 4][];
    private int bank;

    /// <param name="write">Which of the 1024 RAM registers exist.</param>
    /// <param name="peripherals">The peripherals, each answering to its <see cref="NutPeripheral.Address"/>.</param>
    public Nut(bool[] write, NutPeripheral[] peripherals)
    {
        this.write = write;
        this.peripherals = peripherals;
        for (var i = 0; i < ram.Length; i++) ram[i] = new byte[Digits];
        // Each peripheral gets this processor before any instruction runs.
        foreach (var peripheral in peripherals) peripheral.Attach(this);
    }

    /// <summary>
    /// A Voyager's processor: the ROM from address 0, RAM registers 0 up to a fifth of
    /// <paramref name="ramRegisters"/> and the rest at the top of the 256 addresses, the display
    /// driver's registers 9 and 10, and the registers its program memory layout names.
    /// </summary>
    public Nut(ushort[] image, int ramRegisters, IEnumerable<int> named)
        : this(Enumerable.Range(0, 1024).Select(r => r < ramRegisters / 5 || r is 9 or 10
            || r is < 256 && r >= 256 - ramRegisters * 4 / 5 || named.Contains(r)).ToArray(), [])
    {
        // The whole image goes unbanked from page 0, so an image over 4096 words fills the pages
        // after it. Example for the write mask: ramRegisters 40 allows registers 0–7, 9, 10 and
        // 224–255, plus the named ones.
        LoadROM(image, 0, 0, false);
    }

    /// <summary>The live RAM registers by absolute address, 14 digits each.</summary>
    public byte[][] Ram => ram;

    /// <summary>The status bits S0–S13.</summary>
    public ushort S { get => (ushort)s; set => s = value & 0x3FFF; }

    public bool Awake => awake;

    /// <summary>Whether the Voyager display blinks (set by 0x030, cleared as the display goes off or toggles).</summary>
    public bool DisplayBlink { get; private set; }

    /// <summary>
    /// The Voyager display from its registers 9 and 10, as 11 words: the sign word (0x40 for minus), then the
    /// ten positions with segments a–g in bits 0–6, the point in bit 7, the comma in bit 8 and the annunciator
    /// under the position in bit 9. Counting the 112 bits of the two registers from register 9's digit 0 bit 0,
    /// position n (1–10) has its segments and point at bits 8(n−1) to 8(n−1)+7, its annunciator at 79+n and
    /// its comma at 90+n; bit 101 is the minus sign. (So the HP-15C's C annunciator, under position 9, is
    /// register 10, digit 8, bit 0.)
    /// </summary>
    public ushort[] DisplaySegments()
    {
        // There are 56 bits per register: k / 56 picks register 9 or 10, k % 56 / 4 the digit, and
        // k % 4 the bit. Example: bit 101 is register 10, digit 11, bit 1.
        bool Bit(int k) => (ram[9 + k / 56][k % 56 / 4] & (1 << (k % 4))) != 0;
        var words = new ushort[11];
        // With the display off, all 11 words are zero and nothing is lit.
        if (!DisplayEnable) return words;
        if (Bit(101)) words[0] = 0x40;
        for (var position = 1; position <= 10; position++)
        {
            var word = 0;
            for (var j = 0; j < 8; j++)
                if (Bit(8 * (position - 1) + j)) word |= 1 << j;
            if (Bit(90 + position)) word |= 0x100;
            if (Bit(79 + position)) word |= 0x200;
            words[position] = (ushort)word;
        }
        return words;
    }

    /// <summary>Instructions run so far, asleep ones included.</summary>
    public long Cycles { get; private set; }

    /// <summary>The flag-out register, which drives the beeper.</summary>
    public byte Fo { get; private set; }

    public bool DisplayEnable { get; private set; }

    /// <summary>The C register; a new array is taken by reference, as the peripherals fill it after assigning.</summary>
    public byte[] CRegister { get => c; set => c = value; }

    /// <summary>Loads ROM words into <paramref name="page"/> (and the pages after it), or, <paramref name="banked"/>, into
    /// the banks of that page from <paramref name="firstBank"/> on.</summary>
    public void LoadROM(ushort[] words, int page, int firstBank, bool banked)
    {
        // Splits the words into 4096-word pages; a short last page is padded with zeros. Pages
        // past 15 or banks past 3 throw IndexOutOfRangeException.
        for (var i = 0; i * 4096 < words.Length; i++)
        {
            var part = new ushort[4096];
            Array.Copy(words, i * 4096, part, 0, Math.Min(4096, words.Length - i * 4096));
            if (banked) rom[page, firstBank + i] = part;
            else rom[page + i, firstBank] = part;
        }
    }

    private ushort Fetch(int address)
    {
        var page = (address >> 12) & 15;
        // A page with no ROM in the current bank falls back to bank 0. An unloaded page reads 0,
        // which decodes as a class 0 instruction that does nothing.
        var words = rom[page, bank] ?? rom[page, 0];
        return words?[address & 0xFFF] ?? 0;
    }

    /// <summary>A key goes down: its code is latched, the key flag set, and a sleeping processor wakes.</summary>
    public void PressKey(int code)
    {
        // The key flag stays set after release until the ROM copies the key state into it, so a
        // tap shorter than the ROM's scan is not lost.
        keyCode = code & 0xFF;
        keyFlag = true;
        keyDown = true;
        awake = true;
    }

    public void ReleaseKey() => keyDown = false;

    /// <summary>Wakes a sleeping processor (a peripheral's service request).</summary>
    public void Wake() => awake = true;

    /// <summary>Sets or clears the flag inputs in <paramref name="mask"/>.</summary>
    public void SetExtFlags(int mask, bool value) => extFlags = value ? extFlags | mask : extFlags & ~mask;

    /// <summary>Runs one instruction; asleep, only the time and the peripherals go on.</summary>
    public void ExecuteInstruction()
    {
        Cycles++;
        // Peripherals and Cycles advance even while asleep, so a peripheral can count time and
        // call Wake.
        foreach (var peripheral in peripherals) peripheral.Cycle();
        if (!awake) return;
        var address = pc;
        var opcode = Fetch(pc);
        pc++;
        // Every instruction clears carry, and jumps and returns test prevCarry. A condition
        // therefore holds only for the instruction right after the one that set it.
        prevCarry = carry;
        carry = false;
        switch (opcode & 3)
        {
            case 0: Special(opcode); break;
            case 1: LongJump(opcode); break;
            case 2: Arithmetic(opcode); break;
            default: ShortJump(opcode, address); break;
        }
    }

    // Class 1: ?NC XQ, ?C XQ, ?NC GO, ?C GO to the 16-bit address in two words.
    private void LongJump(int first)
    {
        var second = Fetch(pc);
        pc++;
        // The low 8 address bits come from bits 2–9 of the first word, the high 8 from bits 2–9 of
        // the second.
        var target = (ushort)(((second >> 2) << 8) | (first >> 2));
        // Bit 0 of the second word set means jump only on carry; clear means only on no carry.
        if (((second & 1) != 0) != prevCarry) return;
        // Bit 1 clear makes this a call. The return address pushed is the word after the second.
        if ((second & 2) == 0) Push(pc);
        pc = target;
    }

    // Class 3: JNC and JC, relative to the jump, -64 to +63.
    private void ShortJump(int opcode, ushort address)
    {
        // Bits 3–8 hold the offset and bit 9 is its sign: 0x3F with bit 9 set is −1. The offset
        // counts from the jump itself, not from pc.
        var offset = (opcode >> 3) & 0x3F;
        if ((opcode & 0x200) != 0) offset -= 64;
        // Bit 2 set jumps on carry; clear jumps on no carry.
        if (((opcode & 4) != 0) == prevCarry) pc = (ushort)(address + offset);
    }

    private int Pointer
    {
        get => qSelected ? q : p;
        set
        {
            if (qSelected) q = value;
            else p = value;
        }
    }

    /// <summary>
    /// The pointer wraps from 0 to 13.
    /// </summary>
    private void DecrementPointer() => Pointer = Pointer == 0 ? Digits - 1 : Pointer - 1;

    /// <summary>
    /// Field 4 runs from P to Q, or to digit 13 when Q is below P.
    /// </summary>
    private (int First, int Last) Field(int field) => field switch
    {
        0 => (Pointer, Pointer),
        1 => (0, 2),
        2 => (0, Pointer),
        3 => (0, Digits - 1),
        4 => (p, q >= p ? q : Digits - 1),
        5 => (2, 2),
        6 => (3, 12),
        _ => (13, 13),
    };

    private byte Add(int x, int y)
    {
        var radix = decimalMode ? 10 : 16;
        // carry is both the incoming and the outgoing carry. Because a field is walked from low
        // digit to high, it chains across digits. Example in decimal: 7 + 5 gives 2 with carry.
        var sum = x + y + (carry ? 1 : 0);
        carry = sum >= radix;
        return (byte)(carry ? sum - radix : sum);
    }

    private byte Subtract(int x, int y)
    {
        var radix = decimalMode ? 10 : 16;
        var difference = x - y - (carry ? 1 : 0);
        // carry doubles as the borrow. Example: 3 − 5 sets carry and gives 8 in decimal, 14 in
        // hex.
        carry = difference < 0;
        return (byte)(carry ? difference + radix : difference);
    }

    private void Arithmetic(int opcode)
    {
        var (first, last) = Field((opcode >> 2) & 7);
        void Each(Func<int, byte> digit, byte[] target)
        {
            for (var i = first; i <= last; i++) target[i] = digit(i);
        }
        void Exchange(byte[] x, byte[] y)
        {
            for (var i = first; i <= last; i++) (x[i], y[i]) = (y[i], x[i]);
        }
        void Test(Func<int, bool> differs)
        {
            // Test only ever sets carry, relying on the clear in ExecuteInstruction.
            for (var i = first; i <= last; i++)
                if (differs(i)) carry = true;
        }
        void Compare(byte[] x, byte[] y)
        {
            // Results are discarded. carry ends as the borrow, set when x is below y over the
            // field.
            for (var i = first; i <= last; i++) Subtract(x[i], y[i]);
        }
        void ShiftRight(byte[] r)
        {
            // Shifts toward the field's first digit, and the last digit becomes 0.
            for (var i = first; i < last; i++) r[i] = r[i + 1];
            r[last] = 0;
        }
        // opcode >> 5 is 0–31 for a 10-bit word. The default, 31, shifts A toward the field's last
        // digit.
        switch (opcode >> 5)
        {
            case 0: Each(_ => 0, a); break;
            case 1: Each(_ => 0, b); break;
            case 2: Each(_ => 0, c); break;
            case 3: Exchange(a, b); break;
            case 4: Each(i => a[i], b); break;
            case 5: Exchange(a, c); break;
            case 6: Each(i => b[i], c); break;
            case 7: Exchange(b, c); break;
            case 8: Each(i => c[i], a); break;
            case 9: Each(i => Add(a[i], b[i]), a); break;
            case 10: Each(i => Add(a[i], c[i]), a); break;
            // Presetting carry makes cases 11, 13, 17, 19 and 21 add or subtract one.
            case 11: carry = true; Each(i => Add(a[i], 0), a); break;
            case 12: Each(i => Subtract(a[i], b[i]), a); break;
            case 13: carry = true; Each(i => Subtract(a[i], 0), a); break;
            case 14: Each(i => Subtract(a[i], c[i]), a); break;
            case 15: Each(i => Add(c[i], c[i]), c); break;
            case 16: Each(i => Add(a[i], c[i]), c); break;
            case 17: carry = true; Each(i => Add(c[i], 0), c); break;
            case 18: Each(i => Subtract(a[i], c[i]), c); break;
            case 19: carry = true; Each(i => Subtract(c[i], 0), c); break;
            // With no carry in, this gives the ten's (sixteen's in hex) complement of C. Case 21,
            // with carry preset, gives the nine's (fifteen's).
            case 20: Each(i => Subtract(0, c[i]), c); break;
            case 21: carry = true; Each(i => Subtract(0, c[i]), c); break;
            case 22: Test(i => b[i] != 0); break;
            case 23: Test(i => c[i] != 0); break;
            case 24: Compare(a, c); break;
            case 25: Compare(a, b); break;
            case 26: Test(i => a[i] != 0); break;
            case 27: Test(i => a[i] != c[i]); break;
            case 28: ShiftRight(a); break;
            case 29: ShiftRight(b); break;
            case 30: ShiftRight(c); break;
            default:
                for (var i = last; i > first; i--) a[i] = a[i - 1];
                a[first] = 0;
                break;
        }
    }

    private void Push(ushort address)
    {
        // Four levels only: a push past four drops the oldest address.
        for (var i = stack.Length - 1; i > 0; i--) stack[i] = stack[i - 1];
        stack[0] = address;
    }

    private ushort Pop()
    {
        var address = stack[0];
        for (var i = 0; i < stack.Length - 1; i++) stack[i] = stack[i + 1];
        // An emptied level reads 0, so a return past the bottom goes to address 0.
        stack[stack.Length - 1] = 0;
        return address;
    }

    /// <summary>
    /// Digits 6 to 3 of C form a 16-bit address, with digit 6 highest.
    /// </summary>
    private ushort CAddress => (ushort)(c[6] << 12 | c[5] << 8 | c[4] << 4 | c[3]);

    private void SetCAddress(int address)
    {
        for (var i = 0; i < 4; i++) c[3 + i] = (byte)((address >> (4 * i)) & 15);
    }

    private void SetCWord(int word)
    {
        // A 10-bit word: 2 bits in digit 2, and 4 each in digits 1 and 0.
        c[2] = (byte)((word >> 8) & 3);
        c[1] = (byte)((word >> 4) & 15);
        c[0] = (byte)(word & 15);
    }

    private static void Copy(byte[] from, byte[] to) => Array.Copy(from, to, Digits);

    private void Special(int opcode)
    {
        // Bits 6–9 pick the row and bits 2–5 pick the group below.
        var row = opcode >> 6;
        var arg = ArgMap[row];
        switch ((opcode >> 2) & 15)
        {
            case 0:
                switch (row)
                {
                    case 1: WriteRom(); break;
                    case 4: bank = 0; break;
                    case 5: bank = 2; break;
                    case 6: bank = 1; break;
                    case 7: bank = 3; break;
                }
                break;
            case 1:
                // Row 15 clears S0–S7 together.
                if (row == 15) s &= ~0xFF;
                else if (arg >= 0) s &= ~(1 << arg);
                break;
            case 2:
                // Row 15 clears the key flag only once the key is up.
                if (row == 15) keyFlag = keyDown;
                else if (arg >= 0) s |= 1 << arg;
                break;
            case 3:
                carry = row == 15 ? keyFlag : arg >= 0 && (s & (1 << arg)) != 0;
                break;
            case 4:
                // Successive loads fill C from the pointer downward.
                c[Pointer] = (byte)row;
                DecrementPointer();
                break;
            case 5:
                if (row == 15) DecrementPointer();
                else carry = Pointer == arg;
                break;
            case 6: Exchanges(row); break;
            case 7:
                if (row == 15) Pointer = Pointer == Digits - 1 ? 0 : Pointer + 1;
                else if (arg >= 0) Pointer = arg;
                break;
            case 8: Control(row); break;
            case 10: WriteRegister(row); break;
            case 11: carry = arg >= 0 && (extFlags & (1 << arg)) != 0; break;
            case 12: Transfers(row); break;
            case 14: ReadRegister(row); break;
            case 15:
                if (arg > 0)
                {
                    var rotated = new byte[Digits];
                    // Digit i takes digit i + arg, so C turns arg digits toward digit 0. Rows
                    // mapping to 0 or −1 leave C as it is.
                    for (var i = 0; i < Digits; i++) rotated[i] = c[(i + arg) % Digits];
                    Copy(rotated, c);
                }
                break;
        }
    }

    private void Exchanges(int row)
    {
        // G is the digit pair at the pointer and the digit above it, wrapping from 13 to 0. The
        // pointer digit is the low half.
        var next = Pointer == Digits - 1 ? 0 : Pointer + 1;
        switch (row)
        {
            case 1: g = (byte)(c[Pointer] | c[next] << 4); break;
            case 2: c[Pointer] = (byte)(g & 15); c[next] = (byte)(g >> 4); break;
            case 3:
                var old = g;
                g = (byte)(c[Pointer] | c[next] << 4);
                c[Pointer] = (byte)(old & 15);
                c[next] = (byte)(old >> 4);
                break;
            case 5: Copy(c, m); break;
            case 6: Copy(m, c); break;
            // Swaps the arrays themselves, so an array taken earlier from CRegister is M
            // afterwards.
            case 7: (m, c) = (c, m); break;
            // FO exchanges with the low 8 status bits only.
            case 9: Fo = (byte)s; break;
            case 10: s = (s & ~0xFF) | Fo; break;
            case 11:
                var fo = Fo;
                Fo = (byte)s;
                s = (s & ~0xFF) | fo;
                break;
            case 13: s = (s & ~0xFF) | c[1] << 4 | c[0]; break;
            case 14: c[1] = (byte)((s >> 4) & 15); c[0] = (byte)(s & 15); break;
            case 15:
                var status = s & 0xFF;
                s = (s & ~0xFF) | c[1] << 4 | c[0];
                c[1] = (byte)(status >> 4);
                c[0] = (byte)(status & 15);
                break;
        }
    }

    private void Control(int row)
    {
        switch (row)
        {
            case 0: Pop(); break;
            // Sleep. The next wake starts at address 0.
            case 1: awake = false; pc = 0; break;
            case 2: qSelected = false; break;
            case 3: qSelected = true; break;
            case 4: carry = p == q; break;
            case 6: Array.Clear(a, 0, Digits); Array.Clear(b, 0, Digits); Array.Clear(c, 0, Digits); break;
            case 7: pc = CAddress; break;
            // The key code goes into C digits 4 and 3, with the high nibble in 4.
            case 8: c[4] = (byte)(keyCode >> 4); c[3] = (byte)(keyCode & 15); break;
            case 9: decimalMode = false; break;
            case 10: decimalMode = true; break;
            // Any change to the display also stops the blink.
            case 11: DisplayEnable = false; DisplayBlink = false; break;
            case 12: DisplayEnable = !DisplayEnable; DisplayBlink = false; break;
            // Conditional returns test the carry of the previous instruction.
            case 13: if (prevCarry) pc = Pop(); break;
            case 14: if (!prevCarry) pc = Pop(); break;
            case 15: pc = Pop(); break;
        }
    }

    private void Transfers(int row)
    {
        switch (row)
        {
            case 0: DisplayBlink = true; break;
            case 1: Copy(c, n); break;
            case 2: Copy(n, c); break;
            case 3: (n, c) = (c, n); break;
            // The literal is the next word, and pc++ skips it so it is not executed.
            case 4: SetCWord(Fetch(pc)); pc++; break;
            case 5: Push(CAddress); break;
            case 6: SetCAddress(Pop()); break;
            // Jumps within the current 256-word block to the entry the key code selects.
            case 8: pc = (ushort)((pc & 0xFF00) | keyCode); break;
            // Takes a 10-bit RAM address from C digits 2–0.
            case 9: ramAddress = ((c[2] & 3) << 8) | c[1] << 4 | c[0]; break;
            case 11:
                if (selected != null) selected.WriteData();
                else if (write[ramAddress]) Copy(c, ram[ramAddress]);
                break;
            case 12: SetCWord(Fetch(CAddress)); break;
            case 13: for (var i = 0; i < Digits; i++) c[i] |= a[i]; break;
            case 14: for (var i = 0; i < Digits; i++) c[i] &= a[i]; break;
            case 15:
                var address = c[1] << 4 | c[0];
                // No peripheral at the address leaves none selected, which routes reads and writes
                // to RAM again.
                selected = peripherals.FirstOrDefault(x => x.Address == address);
                break;
        }
    }

    private void WriteRom()
    {
        var address = CAddress;
        // Writes into the loaded page array itself. An unloaded page ignores the write.
        if ((rom[address >> 12, bank] ?? rom[address >> 12, 0]) is { } words)
            words[address & 0xFFF] = (ushort)(c[2] << 8 | c[1] << 4 | c[0]);
    }

    private void WriteRegister(int number)
    {
        if (selected != null)
        {
            selected.Write(number);
            return;
        }
        // The register number replaces the low 4 bits of the current address.
        var address = (ramAddress & 0x3F0) | number;
        if (write[address]) Copy(c, ram[address]);
    }

    private void ReadRegister(int number)
    {
        if (selected != null)
        {
            selected.Read(number);
            return;
        }
        // Number 0 reads the full address; others replace its low 4 bits, as for writes. Reads
        // ignore write, so any of the 1024 can be read.
        Copy(ram[number == 0 ? ramAddress : (ramAddress & 0x3F0) | number], c);
    }

    /// <summary>Everything the processor and its peripherals hold, for System.Text.Json.</summary>
    public sealed class State
    {
        public byte[] A { get; set; } = [];
        public byte[] B { get; set; } = [];
        public byte[] C { get; set; } = [];
        public byte[] M { get; set; } = [];
        public byte[] N { get; set; } = [];
        public byte G { get; set; }
        public int P { get; set; }
        public int Q { get; set; }
        public bool QSelected { get; set; }
        public int S { get; set; }
        public bool Carry { get; set; }
        public bool Decimal { get; set; }
        public ushort Pc { get; set; }
        public ushort[] Stack { get; set; } = [];
        public byte Fo { get; set; }
        public int KeyCode { get; set; }
        public bool KeyFlag { get; set; }
        public int ExtFlags { get; set; }
        public bool Awake { get; set; }
        public bool DisplayEnable { get; set; }
        public bool DisplayBlink { get; set; }
        public int RamAddress { get; set; }
        public int Bank { get; set; }
        public int Selected { get; set; }
        /// <summary>The RAM registers, 14 hex digits each, digit 13 first.</summary>
        public string[] Ram { get; set; } = [];
        public Dictionary<int, string> Peripherals { get; set; } = [];
    }

    /// <summary>
    /// Arrays are cloned so further running does not change a saved state. RAM is saved digit 13
    /// first, so each string reads most significant digit first.
    /// </summary>
    public State GetState() => new()
    {
        A = (byte[])a.Clone(), B = (byte[])b.Clone(), C = (byte[])c.Clone(), M = (byte[])m.Clone(), N = (byte[])n.Clone(),
        G = g, P = p, Q = q, QSelected = qSelected, S = s, Carry = carry, Decimal = decimalMode, Pc = pc,
        Stack = (ushort[])stack.Clone(), Fo = Fo, KeyCode = keyCode, KeyFlag = keyFlag, ExtFlags = extFlags,
        Awake = awake, DisplayEnable = DisplayEnable, DisplayBlink = DisplayBlink, RamAddress = ramAddress, Bank = bank,
        Selected = selected?.Address ?? 0,
        Ram = ram.Select(r => string.Concat(r.Reverse().Select(d => d.ToString("X")))).ToArray(),
        Peripherals = peripherals.ToDictionary(x => x.Address, x => x.SaveState()),
    };

    /// <summary>Takes over a saved state; false, and nothing changed, when it does not fit this processor.</summary>
    public bool Restore(State state)
    {
        byte[][] registers = [state.A, state.B, state.C, state.M, state.N];
        // Everything is checked before anything is assigned, so a false return leaves the
        // processor as it was. P, Q, Bank and RamAddress are range checked because they index
        // arrays.
        if (registers.Any(r => r is not { Length: Digits } || r.Any(d => d > 15)) || state.Stack is not { Length: 4 }
            || state.Ram is not { Length: 1024 } || state.Ram.Any(r => r is not { Length: Digits } || !r.All(Uri.IsHexDigit))
            || state.P is < 0 or >= Digits || state.Q is < 0 or >= Digits || state.Bank is < 0 or > 3
            || state.RamAddress is < 0 or >= 1024)
            return false;
        a = (byte[])state.A.Clone(); b = (byte[])state.B.Clone(); c = (byte[])state.C.Clone();
        m = (byte[])state.M.Clone(); n = (byte[])state.N.Clone();
        g = state.G; p = state.P; q = state.Q; qSelected = state.QSelected; s = state.S & 0x3FFF;
        carry = state.Carry; decimalMode = state.Decimal; pc = state.Pc; stack = (ushort[])state.Stack.Clone();
        // No key is held after a restore, so keyDown always starts false.
        Fo = state.Fo; keyCode = state.KeyCode; keyFlag = state.KeyFlag; keyDown = false; extFlags = state.ExtFlags;
        awake = state.Awake; DisplayEnable = state.DisplayEnable; DisplayBlink = state.DisplayBlink; ramAddress = state.RamAddress; bank = state.Bank;
        // A saved address with no matching peripheral leaves none selected.
        selected = peripherals.FirstOrDefault(x => x.Address == state.Selected);
        for (var i = 0; i < ram.Length; i++)
            for (var d = 0; d < Digits; d++)
                ram[i][Digits - 1 - d] = (byte)Convert.ToInt32(state.Ram[i][d].ToString(), 16);
        // Peripherals missing from the saved state keep their current state.
        foreach (var peripheral in peripherals)
            if (state.Peripherals.TryGetValue(peripheral.Address, out var saved) && saved != null)
                peripheral.RestoreState(saved);
        return true;
    }
}
