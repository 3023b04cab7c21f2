/*
 * Emulates an HP-91 by running an ACT processor built from a ROM image, paced by Stopwatch time,
 * and turning its A and B registers into fifteen display cells. Key presses go straight to the
 * processor. The Pik printer chip reads the switch positions through SwitchCode and raises
 * LinePrinted, which adds text to a capped paper list and a log file. Power, printer and angle
 * modes and the paper are stored as JSON under one settings key: they are restored in the
 * constructor and written on power-off or by SaveState. Tick has to be called repeatedly and runs
 * nothing until IsActive is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using ValbeVio.HP19C;
using ValbeVio.Woodstock;

namespace ValbeVio.HP91;

/// <summary>The HP-91 printing calculator: the processor, its power,
/// angle and printer switches, the paper tape and the saved state.</summary>
public sealed class HP91Calculator
{
    /// <summary>
    /// Sets the cycle rate in Tick and also caps the cycle backlog at one second's worth.
    /// </summary>
    public const double InstructionsPerSecond = 5_000;
    /// <summary>
    /// Applies both when the paper is loaded and after each printed line; the oldest lines are
    /// dropped first.
    /// </summary>
    public const int PaperLines = 500;
    public const int CellCount = 15;
    private const string StateKey = "state.hp91";
    public bool IsActive
    {
        get => isActive;
        // Turning the machine on restarts the clock and drops leftover fractional cycles, so the
        // time spent inactive is not run as a burst on the next Tick.
        set { if (value && !isActive) { lastTick = Stopwatch.GetTimestamp(); pendingCycles = 0; } isActive = value; }
    }
    private bool isActive;
    /// <summary>
    /// The constructor is private, so this is the only instance.
    /// </summary>
    public static HP91Calculator Shared { get; } = new();

    public PowerSwitch Power { get; private set; } = PowerSwitch.On;
    public PrinterMode PrinterMode { get; private set; }
    public AngleMode AngleMode { get; private set; }
    public DisplayCell[] DisplayCells { get; private set; } = Blank();
    public IReadOnlyList<string> Paper => paper;
    public int PaperChanges { get; private set; }
    public bool PaperTorn { get; private set; }
    public bool PaperAdvance { get; set; }
    public bool IsOn => Power == PowerSwitch.On;
    /// <summary>False when the ROM could not be loaded.</summary>
    public bool IsAvailable => act is not null;

    /// <summary>
    /// Indexed by the low nibble of register A. Nibbles 10 to 15 give letters or a blank instead of
    /// digits.
    /// </summary>
    private static readonly char[] Characters =
    {
        '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'r', 'F', 'o', 'P', 'E', ' ',
    };

    private readonly List<string> paper = new();
    private readonly ACT act;
    private readonly Pik pik = new();
    /// <summary>
    /// Non-null while a key is held. Tick passes this state to RunCycles as holding.
    /// </summary>
    private byte? heldKey;
    private long lastTick = Stopwatch.GetTimestamp();
    private double pendingCycles;

    private HP91Calculator()
    {
        if (AppSettings.Shared.State.TryGetValue(StateKey, out var saved))
        {
            try
            {
                if (JsonSerializer.Deserialize<SavedState>(saved) is { } s)
                {
                    // A stored enum value that is not defined falls back to the default. A
                    // JsonException is swallowed, which leaves every setting at its default.
                    Power = Enum.IsDefined(s.Power) ? s.Power : PowerSwitch.On;
                    PrinterMode = Enum.IsDefined(s.PrinterMode) ? s.PrinterMode : default;
                    AngleMode = Enum.IsDefined(s.AngleMode) ? s.AngleMode : default;
                    // TakeLast keeps the newest 500 lines if the saved tape is longer.
                    paper.AddRange(s.Paper.TakeLast(PaperLines));
                    PaperTorn = s.PaperTorn;
                }
            }
            catch (JsonException) { }
        }
        // Without a ROM, act stays null and IsAvailable is false. KeyDown, SetPower, RunCycles and
        // UpdateDisplay then return at once.
        if (ROMLoader.Load("rom_91") is { } rom)
            act = new ACT(rom, 64, false, pik);
        // The printer chip gets the initial switch positions here. SetPrinterMode and SetAngleMode
        // send them again after each change.
        pik.SwitchCode = SwitchCode;
        pik.LinePrinted += PrintLine;
    }

    public void KeyDown(byte code)
    {
        if (!IsOn || act is null) return;
        heldKey = code;
        act.PressKey(code);
    }

    public void KeyUp() => heldKey = null;

    /// <summary>Resets the machine: the power switch clears memory.</summary>
    public void SetPower(PowerSwitch value)
    {
        // Moving the switch either way resets the processor and clears memory. Only a move to Off
        // saves the state.
        if (value == Power || act is null) return;
        act.Reset();
        act.ClearMemory();
        DisplayCells = Blank();
        heldKey = null;
        Power = value;
        if (value == PowerSwitch.Off) SaveState();
        Changed?.Invoke();
    }

    public void SetPrinterMode(PrinterMode mode)
    {
        PrinterMode = mode;
        // For example, the default printer mode with RAD gives 4 + 1 = 5.
        pik.SwitchCode = SwitchCode;
        Changed?.Invoke();
    }

    public void SetAngleMode(AngleMode mode)
    {
        AngleMode = mode;
        pik.SwitchCode = SwitchCode;
        Changed?.Invoke();
    }

    /// <summary>The combined switch positions reported to the printer
    /// chip: 4 for the first printer mode, plus 0 for GRD, 1 for RAD and
    /// 2 for the other angle mode.</summary>
    private byte SwitchCode => (byte)((PrinterMode == default ? 4 : 0)
        + AngleMode switch { AngleMode.Grd => 0, AngleMode.Rad => 1, _ => 2 });

    public void TearOffPaper()
    {
        // The counter goes up even when the paper is already empty, so observers still see a
        // change.
        PaperChanges++;
        PaperTorn = true;
        paper.Clear();
        Changed?.Invoke();
    }

    public void SaveState()
    {
        AppSettings settings = AppSettings.Shared;
        settings.State[StateKey] = JsonSerializer.Serialize(new SavedState
        {
            Power = Power,
            PrinterMode = PrinterMode,
            AngleMode = AngleMode,
            Paper = paper.ToList(),
            PaperTorn = PaperTorn,
        });
        settings.Save();
    }

    /// <summary>Runs the machine for the elapsed time at 5,000
    /// instructions per second and refreshes the display.</summary>
    public void Tick()
    {
        long now = Stopwatch.GetTimestamp();
        // A pause longer than one second counts as one second. The clock advances even while
        // inactive.
        double elapsed = Math.Clamp((double)(now - lastTick) / Stopwatch.Frequency, 0, 1);
        lastTick = now;
        if (!isActive) return;
        // Worked example: 0.3 cycles carried over plus 16.1 ms × 5000 = 80.8, so 80 cycles run and
        // 0.8 carries to the next Tick.
        pendingCycles = Math.Clamp(pendingCycles + elapsed * InstructionsPerSecond, 0, InstructionsPerSecond);
        int count = (int)pendingCycles;
        pendingCycles -= count;
        // The cycles are used up even while the machine is off, so no backlog builds up.
        if (!IsOn) return;
        RunCycles(count, heldKey.HasValue);
        UpdateDisplay();
    }

    internal void RunCycles(int count, bool holding)
    {
        if (act is null || count <= 0) return;
        for (int i = 0; i < count; i++)
        {
            // Status bit 15 is forced on before a cycle while a key is held or while status bit 0
            // is set.
            if (holding || (act.S & 1) != 0) act.S |= 0x8000;
            act.ExecuteCycle();
            // Status bit 5 is set unless the paper is advancing or NORM
            // mode waits on status bit 0.
            if (PaperAdvance || (PrinterMode == PrinterMode.Norm && (act.S & 1) != 0)) continue;
            act.S |= 0b10_0000;
        }
    }

    private void PrintLine(byte[] codes)
    {
        string line = PrinterCharacters.Text(codes);
        PaperChanges++;
        paper.Add(line);
        // Trims from the front so that at most 500 of the newest lines remain.
        if (paper.Count > PaperLines) paper.RemoveRange(0, paper.Count - PaperLines);
        PrinterLog.Append(line, "HP91Printer.txt");
        Changed?.Invoke();
    }

    internal void UpdateDisplay()
    {
        if (act is null || !IsOn) return;
        var cells = CellsFrom(act);
        // Changed is raised only when at least one cell differs from the current display.
        if (cells.AsSpan().SequenceEqual(DisplayCells)) return;
        DisplayCells = cells;
        Changed?.Invoke();
    }

    public event Action Changed;

    private static DisplayCell[] Blank() => Enumerable.Repeat(DisplayCell.Blank, CellCount).ToArray();

    /// <summary>The fifteen display cells: the mantissa sign, eleven
    /// digits, the exponent sign and two exponent digits.</summary>
    private static DisplayCell[] CellsFrom(ACT act)
    {
        DisplayCell Cell(int i)
        {
            byte chip = act.A[i], mask = act.B[i];
            // Bit 1 of register B blanks the digit. Bit 0 of register B becomes the cell's second
            // flag.
            return new DisplayCell((mask & 2) != 0 ? ' ' : Characters[chip & 0xF], (mask & 1) != 0);
        }
        if (!act.DisplayOn) return Blank();
        // The value 0xF in A[2] means no signs are shown. Otherwise the mantissa minus needs bit 1
        // of B[2] and bit 0 of A[2] to be clear, and the exponent minus needs bit 1 of A[2] set.
        // For example, A[2] = 2 with B[2] = 0 shows both minus signs.
        bool hasDigits = act.A[2] != 0xF;
        bool left = hasDigits && (act.B[2] & 2) == 0 && (act.A[2] & 1) == 0;
        bool right = hasDigits && (act.A[2] & 2) != 0;
        var cells = new List<DisplayCell> { new(left ? '-' : ' ', false) };
        // Registers 13 down to 3 give the eleven mantissa digits from left to right. Registers 1
        // and 0 give the two exponent digits.
        for (int i = 13; i >= 3; i--) cells.Add(Cell(i));
        cells.Add(new(right ? '-' : ' ', false));
        cells.Add(Cell(1));
        cells.Add(Cell(0));
        return cells.ToArray();
    }

    private sealed class SavedState
    {
        /// <summary>
        /// Power defaults to On, so JSON with no Power field restores the machine switched on.
        /// </summary>
        public PowerSwitch Power { get; set; } = PowerSwitch.On;
        public PrinterMode PrinterMode { get; set; }
        public AngleMode AngleMode { get; set; }
        public List<string> Paper { get; set; } = new();
        public bool PaperTorn { get; set; }
    }
}
