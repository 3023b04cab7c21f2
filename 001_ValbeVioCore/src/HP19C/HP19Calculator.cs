/*
 * Emulates the HP-19C by running a ROM image on an ACT processor whose printer is a Pik; lines
 * from the printer go to a 500-line tape and a log file. Tick turns elapsed wall-clock time into a
 * cycle count at 3200 per second, RunCycles sets status bits in S before each cycle, and
 * UpdateDisplay rebuilds the cells from registers A and B. The constructor restores the switch
 * positions and tape from JSON and the RAM from base64 in AppSettings, and SaveContinuousMemory
 * writes both back. When no ROM loads, act stays null and key, switch, program and display calls
 * return without effect. Programs go in and out of RAM through the shared ProgramMemory layout.
 */
using System.Diagnostics;
using ValbeVio.Woodstock;

namespace ValbeVio.HP19C;
public sealed class HP19Calculator
{
    /// <summary>
    /// Also caps the cycle backlog in Tick at one second's worth.
    /// </summary>
    public const double InstructionsPerSecond = 3200;
    public const int PaperLines = 500;
    public const int CellCount = 13;

    public static readonly ProgramMemory ProgramMemory = new ProgramMemory   // the 98 line memory shared by the HP-29C and the HP-19C
        (Library: "HP29C", UserFile: "HP19Programs", Folder: "HP19C", Header: "HP19",
            Codes: ProgramCodeTable.Hp29, Steps: 98, FirstRegister: 45, Descending: true,
            LoadKeysRUN: [0b01000001, 0b01000110], LoadKeysPRGM: [0b01000000, 0b01000010]);
            
    public IReadOnlyList<string> Paper
    {
        get
        {
            return paper;
        }
    }
    public int PaperChanges { get; private set; }
    public bool PaperTorn { get; private set; }				// the tape has been torn off somewhere near the printer
    public bool IsOn
    {
        get { return Power != PowerSwitch.Off; }
    }
    public bool RunMode
    {
        get { return Power == PowerSwitch.Run; }
    }
    public bool IsAvailable
    {
        get { return act != null; }              	// no ROM file was available
    }
    public event Action? Changed;
    /// <summary>
    /// Turning the calculator on resets the clock and the backlog, so the first Tick counts only
    /// time since activation.
    /// </summary>
    public bool IsActive
    {
        get { return isActive; }
        set
        {
            if (value && !isActive)                
            {
                lastTick = Stopwatch.GetTimestamp();
                pendingCycles = 0;
            }
            isActive = value;
        }
    }
    public DisplayCell[] DisplayCells {get; private set;} = Blank();
    public PowerSwitch Power {get; private set;} = PowerSwitch.Run;
    public PrinterMode PrinterMode {get; private set;} = PrinterMode.Man;

    public static HP19Calculator Shared {get;} = new();
    private bool isActive;
    private readonly ACT? act;					//null if no ROM found - allows a graceful error
    private readonly Pik pik = new();
    private readonly List<string> paper = [];
    /// <summary>
    /// Code of the key being held; RunCycles keeps the held bit set while it is non-null, and KeyUp
    /// and SetPower clear it.
    /// </summary>
    private byte? heldKey;
    private long lastTick = Stopwatch.GetTimestamp();
    /// <summary>
    /// Fractional cycles carried from one Tick to the next.
    /// </summary>
    private double pendingCycles;

    private HP19Calculator()
    {
        //Create at startup if we are OK
        ushort[]? rom = ROMLoader.Load("HP19C");
        if (rom != null) 
        {
            act = new ACT(rom, 64, false, pik);
        }

        // Hooked before RestoreMemory, so every line the emulated printer prints reaches the tape.
        pik.LinePrinted += codes => PrintLine(PrinterCharacters.Text(codes));
        //Continue on from where we were if we can
        RestoreMemory();
        if (act != null)
        {
            act.RunMode = Power != PowerSwitch.Prgm;
        }
        //Synchronize the printer mode
        pik.SwitchCode = (byte)PrinterMode;
    }
    
    public void KeyDown(byte code)
    {
        if (!IsOn || act == null) {return;}
        heldKey = code;
        act.PressKey(code);
    }
    public void KeyUp()
    {
        heldKey = null;
    }

    public void SetPower(PowerSwitch value)
    {
        // Without a ROM the switch does not move at all.
        if (value == Power || act == null) {return;}
        if (value == PowerSwitch.Off) 
        {
            // Resets the processor and blanks the display before the state is saved.
            act.Reset();
            DisplayCells = Blank();
        }
        heldKey = null;
        Power = value;
        act.RunMode = value != PowerSwitch.Prgm;
        if (value == PowerSwitch.Off) 
        {
            SaveContinuousMemory();
        }
        Changed?.Invoke();
    }
    
    public void SetPrinterMode(PrinterMode mode)
    {
        if (act == null) {return;}
        PrinterMode = mode;
        pik.SwitchCode = (byte)mode;
        // The trace bits live in RAM register 46: clear both, then set the one the new position enables.
        byte[] system = act.Ram[46];
        // Keeps the low four bits of byte 1 and the high four bits of byte 2; Trace then sets bit
        // 0 of byte 2, Norm sets bit 4 of byte 1, and Man leaves both clear. For example, byte 1 =
        // 0x12 becomes 0x02, and Norm makes it 0x12 again.
        system[1] &= 15;
        system[2] &= 240; 
        if (mode == PrinterMode.Trace)
        {
            system[2] |= 1;
        } 
        else if (mode == PrinterMode.Norm) 
        { 
            system[1] |= 16; 
        }
        Changed?.Invoke();
    }

    public void TearOffPaper()
    {
        // Unlike on the HP-10, the cleared tape is stored only when SaveContinuousMemory next
        // runs.
        PaperChanges++;
        PaperTorn = true;
        paper.Clear();
        Changed?.Invoke();
    }
    
    // A program is loaded by pressing the load keys for the current mode, then writing each step straight into RAM.
    public void LoadProgram(CalculatorProgram program)
    {
        // Returns without change when the calculator is off, has no ROM or the program carries an
        // error.
        if (!IsOn || act == null || program.Error != null) {return;} 
        ProgramMemory memory = ProgramMemory;
        List<int> keys = [.. RunMode ? memory.LoadKeysRUN : memory.LoadKeysPRGM];
        if (RunMode && DisplayText.Contains("Error")) 
        {
            // When the display reads Error in RUN mode, key code 32 is pressed before the load
            // keys.
            keys.Insert(0, 32);
        }
        foreach (int key in keys) 
        { 
            act.PressKey((byte)key);
            // Each key is held for 300 cycles and then released for 2500 cycles, so the ROM sees a
            // full press before the next key.
            RunCycles(300, holding: true);
            RunCycles(2_500, holding: false);
        }
        for (int index = 0; index < memory.Steps; index++) 
        {
            // All 98 steps are written: steps past the program's end are set to 0, and steps
            // beyond 98 are never written.
            byte code = index < program.Steps.Length ? program.Steps[index] : (byte)0;
            (int bank, int column) = memory.Location(index);
            act.Ram[bank][column] = code;
        }
        act.DefaultFunctions = false;
        UpdateDisplay();
    }

    // The steps held in memory as codes, with trailing empty steps dropped.
    public byte[]? ReadProgram()
    {
        if (!IsOn || act == null) {return null;} 
        ProgramMemory memory = ProgramMemory;
        List<byte> steps = [.. Enumerable.Range(0, memory.Steps)
            .Select(i =>
            {
                (int bank, int column) = memory.Location(i);
                return act.Ram[bank][column];
            })];
        while (steps.Count > 0 && steps[^1] == 0) 
        {
            steps.RemoveAt(steps.Count-1);
        }
        return [.. steps];
    }

    private string DisplayText => new(DisplayCells.Select(c => c.Char).ToArray());
    private const string RamKey = "ram.hp19c";                                                            
    private const string StateKey = "state.hp19c";

    private void RestoreMemory()
    {
        AppSettings settings = AppSettings.Shared;
        //Continuous memory first
        if (settings.State.TryGetValue(StateKey, out string? json))  
        {
            try 
            {
                SavedState? saved = System.Text.Json.JsonSerializer.Deserialize<SavedState>(json);
                if (saved != null) 
                {
                    // The power position is used as saved, while an undefined printer mode falls
                    // back to Man.
                    Power = saved.Power;
                    PrinterMode = Enum.IsDefined(saved.PrinterMode) ? saved.PrinterMode : PrinterMode.Man;
                    paper.AddRange(saved.Paper.TakeLast(PaperLines));
                    PaperTorn = saved.PaperTorn;
                }
            } 
            catch (System.Text.Json.JsonException) { }
        }

        if (act == null) 
        {
            return;
        }
        byte[]? ramData = null;
        //Programs and pretty much everything else
        if (settings.Ram.TryGetValue(RamKey, out string? base64)) 
        {
            try 
            { 
                ramData = Convert.FromBase64String(base64);
            } 
            catch (FormatException) { }
        }

        // A save is used only if its length is exactly RamSize*7; register i then takes bytes i*7
        // to i*7+6.
        if (ramData != null && ramData.Length == act.RamSize*7) 
        {
            for (int index = 0; index < act.RamSize; index++) 
            {
                act.Ram[index] = ramData.Skip(index*7).Take(7).ToArray();
            }
        }
        else 
        {
            // A short or unreadable save falls back to a blank machine with the default menus enabled.
            act.ClearMemory();
            act.Ram[46] = [0, 2, 64, 40, 52, 73, 3];
        }
    }

    public void SaveContinuousMemory()
    {
        AppSettings settings = AppSettings.Shared;
        settings.State[StateKey] = System.Text.Json.JsonSerializer.Serialize(new SavedState 
        {
            Power = Power, 
            PrinterMode = PrinterMode, 
            Paper = [.. paper], 
            PaperTorn = PaperTorn, 
        });
        if (act != null) 
        {
            // Joins the registers in index order, the same layout RestoreMemory splits back into
            // 7-byte rows.
            settings.Ram[RamKey] = Convert.ToBase64String([.. act.Ram.SelectMany(r => r)]);
        }
        settings.Save();
    }

    // The emulation clock: each frame runs however many cycles of the 3.2 kHz clock have elapsed since the last one.
    public void Tick()
    {
        long now = Stopwatch.GetTimestamp();
        // Clamped to 0–1 s, and lastTick moves on even while inactive, so a pause never turns into
        // a burst of catch-up.
        double delta = Math.Clamp((now-lastTick)/(double)Stopwatch.Frequency, 0, 1);
        lastTick = now;
        if (!isActive) {return;}
        // For example, a 16.7 ms frame adds 53.4 cycles: 53 run and 0.4 is carried to the next
        // Tick.
        pendingCycles = Math.Clamp(pendingCycles+delta*InstructionsPerSecond, 0, InstructionsPerSecond);
        int cycles = (int)pendingCycles;
        pendingCycles -= cycles;
        // The cycle count has already been taken off the backlog, so time spent switched off is
        // thrown away, not run later.
        if (!IsOn) {return;}
        RunCycles(cycles, heldKey != null);
        UpdateDisplay();
    }

    // Runs the given number of cycles, driving the key-held bit (bit 15) and the printer handshake bits 5 and 3.
    private void RunCycles(int count, bool holding)
    {
        if (act == null || count <= 0) {return;}
        for (int i = 0; i < count; i++) 
        {
            // Bit 0 of S is read before this cycle's bits are set; bit 15 is set while a key is
            // held or bit 0 is set, and bit 5 is set on every cycle.
            bool carryIn = (act.S & 1) != 0;
            if (holding || carryIn) 
            {
                act.S |= 0x8000;
            }
            act.S |= 1 << 5;
            if (!pik.PikInstruction) 
            {
                // Bit 3 is set only when the previous cycle was not a printer instruction and
                // either bit 0 is set outside PRGM or bit 0 is clear in Man mode.
                if ((carryIn && Power != PowerSwitch.Prgm) || (!carryIn && PrinterMode == PrinterMode.Man)) 
                {
                    act.S |= 1 << 3;
                }
            }
            // Cleared before each cycle, so a true value at the next check was set during the
            // cycle just executed.
            pik.PikInstruction = false;
            act.ExecuteCycle();
        }
    }

    //Do the paper and tape thing
    private void PrintLine(string line)
    {
        PaperChanges++;
        paper.Add(line);
        // Drops the oldest lines so the tape never holds more than 500.
        if (paper.Count > PaperLines) 
        {
        	paper.RemoveRange(0, paper.Count-PaperLines);
        }
        PrinterLog.Append(line, "HP19Printer.txt");
        Changed?.Invoke();
    }

    // The digit cells are stored MSD first (index 0 is the leftmost).
    private void UpdateDisplay()
    {
        // Leaves the last cells in place when off or without a ROM; SetPower has already blanked
        // them when switching off.
        if (act == null || !IsOn) {return;}
        DisplayCell[] cells = CellsFrom(act);
        if (cells.AsSpan().SequenceEqual(DisplayCells)) 
        {
            return;
        }
        DisplayCells = cells;
        Changed?.Invoke();
    }

    private sealed class SavedState
    {
        public PowerSwitch Power {get; set;} = PowerSwitch.Run;
        public PrinterMode PrinterMode {get; set;} = PrinterMode.Man;
        public List<string> Paper {get; set;} = [];
        public bool PaperTorn {get; set;} = false;
    }
    private static DisplayCell[] Blank() => [.. Enumerable.Repeat(DisplayCell.Blank, CellCount)];
    
    // The character shown for each digit value.
    private static readonly char[] Characters =
    [
        '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'r', 'C', 'o', 'd', 'E', ' ',
    ];
    /// <summary>
    /// Digit 13 of A and B becomes cell 0 and digit 1 becomes cell 12. If bit 0 of B is set and A
    /// is not 15, the cell is a marked blank. Otherwise, if B has bit 1 or 3 set, the cell shows
    /// '-' for A = 9 and a blank for anything else. Every other cell takes its character from the
    /// table, where 15 is a blank.
    /// </summary>
    private static DisplayCell[] CellsFrom(ACT act)
    {
        if (!act.DisplayOn) 
        {
            return Blank();
        }
        DisplayCell[] cells = new DisplayCell[CellCount];
        for (int digit = CellCount, position = 0; digit >= 1; digit--, position++) 
        {
            byte value = act.A[digit], raw = act.B[digit];
            if ((raw & 1) != 0 && value != 15) 
            {
                cells[position] = new DisplayCell(' ', true);
            } 
            else if ((raw & 10) != 0) 
            {
                cells[position] = new DisplayCell(value == 9 ? '-' : ' ');
            } 
            else 
            {
                cells[position] = new DisplayCell(Characters[value & 15]);
            }
        }
        return cells;
    }
}
