using System.Diagnostics;
using ValbeVio.Woodstock;

namespace ValbeVio.Classic;

/// <summary>
/// Microcode emulation of a classic calculator: the HP-35, 45, 55, 70 and 80 on the <see cref="ACT"/>, the HP-65
/// on the <see cref="ACT65"/> with its program memory.
/// </summary>
public sealed class ClassicCalculator
{
    /// <summary>The instruction rate of the classic processors.</summary>
    public const double InstructionsPerSecond = 3500;

    /// <summary>The state key of the "Show program step" menu entry.</summary>
    private const string StepNumberKey = "classic.stepNumber";

    /// <summary>
    /// Fourteen digit positions plus one decimal point cell; further point cells are cut off by
    /// CellsFrom.
    /// </summary>
    public const int CellCount = 15;

    /// <summary>The HP-65's default functions of the keys A–E, active while no program defines their label.</summary>
    private static readonly string[] DefaultFunctions = ["1/x", "√x", "yˣ", "R↓", "x⇄y"];

    private readonly CalculatorModel model;
    private string romFile;
    private ushort[]? rom;
    private IProcessor? cpu;
    private bool isActive;
    private long lastTick = Stopwatch.GetTimestamp();
    private double pendingCycles;
    private byte? heldKey;

    public ClassicCalculator(CalculatorModel model)
    {
        this.model = model;
        romFile = model.RomFile;
        rom = ROMLoader.Load(romFile);
        ModeSwitchPosition = model.ModeSwitch?.Start ?? 0;
        PowerOn();
    }

    /// <summary>Fires when the display changes.</summary>
    public event Action? Changed;

    /// <summary>True while the ROM could be loaded.</summary>
    public bool IsAvailable => rom != null;

    /// <summary>Activating restarts the clock, so time spent inactive isn't run all at once.</summary>
    public bool IsActive
    {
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

    public bool IsOn { get; private set; } = true;

    /// <summary>The mode switch's position, an index into <see cref="ModeSwitch.Positions"/>.</summary>
    public int ModeSwitchPosition { get; private set; }

    public DisplayCell[] DisplayCells { get; private set; } = Blank();

    /// <summary>Whether W/PRGM mode shows the HP-65's program step.</summary>
    public static bool ShowStepNumber => AppSettings.Shared.State.ContainsKey(StepNumberKey);

    private static DisplayCell[] Blank() => Enumerable.Repeat(DisplayCell.Blank, CellCount).ToArray();

    /// <summary>Uses the ROM of that name (the HP-35's early or late version) from now on, across power cycles.</summary>
    public void UseROM(string name)
    {
        // The same name keeps the running processor and its memory as they are.
        if (name == romFile) return;
        romFile = name;
        rom = ROMLoader.Load(name);
        if (rom == null)
        {
            cpu = null;
            DisplayCells = Blank();
        }
        else if (cpu == null)
            PowerOn();
        else
            cpu.ReplaceROM(rom);
        Changed?.Invoke();
    }

    /// <summary>Power on resets the processor and clears its memory; power off blanks the display.</summary>
    public void SetPower(bool on)
    {
        if (on == IsOn) return;
        IsOn = on;
        // A key held through power off must not count as held after power on.
        heldKey = null;
        if (on) PowerOn();
        else
        {
            cpu = null;
            DisplayCells = Blank();
        }
        Changed?.Invoke();
    }

    private void PowerOn()
    {
        // Off or without a ROM the processor stays null, which turns keys, ticks and display
        // updates into no-ops.
        if (rom == null || !IsOn) return;
        cpu = model.IsHp65 ? new ACT65(rom) : new ACT(rom, model.RamAddressSize);
    }

    public void SetModeSwitch(int position)
    {
        ModeSwitchPosition = position;
        Changed?.Invoke();
    }

    /// <summary>Presses a key, which stays held until <see cref="KeyUp"/>.</summary>
    public void KeyDown(KeyID key)
    {
        // Keys without a code on this model are ignored.
        if (cpu == null || model.KeyCode(key) is not byte code) return;
        heldKey = code;
        cpu.PressKey(code);
    }

    public void KeyUp() => heldKey = null;

    /// <summary>Runs the cycles owed since the last tick.</summary>
    public void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        // A gap counts as at most one second, so a stall isn't caught up in one burst.
        var elapsed = Math.Clamp((now - lastTick) / (double)Stopwatch.Frequency, 0, 1);
        lastTick = now;
        // The timestamp advances even while inactive.
        if (!isActive) return;
        // Owed cycles are capped at one second's worth (3500); a 16 ms tick owes 56 cycles.
        pendingCycles = Math.Clamp(pendingCycles + elapsed * InstructionsPerSecond, 0, InstructionsPerSecond);
        var cycles = (int)pendingCycles;
        // The fraction carries over: a 5 ms tick owes 17.5, runs 17 and keeps 0.5.
        pendingCycles -= cycles;
        RunCycles(cycles);
        UpdateDisplay();
    }

    private void RunCycles(int count)
    {
        if (cpu == null) return;
        // The switch's status bits and the key-down bit are applied before every cycle, so they
        // stay set however S changes between cycles.
        var status = model.ModeSwitch?.Status[ModeSwitchPosition] ?? 0;
        for (var i = 0; i < count; i++)
        {
            cpu.S |= status;
            if (heldKey != null) cpu.S |= 1;        // status bit 0: a key is down
            cpu.ExecuteCycle();
        }
    }

    private void UpdateDisplay()
    {
        if (cpu == null) return;
        var cells = CellsFrom(cpu);
        // The step number only shows at switch position 0 with the display on, over the first
        // three cells: step 7 shows as "007".
        if (ShowStepNumber && cpu is ACT65 act65 && ModeSwitchPosition == 0 && cpu.DisplayOn)
        {
            var step = act65.ProgramPointer.ToString("D3");
            for (var i = 0; i < step.Length; i++) cells[i] = new DisplayCell(step[i]);
        }
        // Changed fires only when a cell differs.
        if (cells.AsSpan().SequenceEqual(DisplayCells)) return;
        DisplayCells = cells;
        Changed?.Invoke();
    }

    /// <summary>
    /// Indexed by the low four bits of A, so all sixteen values map to a character.
    /// </summary>
    private const string Characters = "0123456789rFoPE ";

    /// <summary>
    /// The fifteen LED positions from A and B: B = 9 blanks a digit, digits 13 and 2 are signs (A = 9 shows
    /// minus), and B = 2 lights the decimal point, which takes a position of its own after its digit.
    /// </summary>
    public static DisplayCell[] CellsFrom(IProcessor cpu)
    {
        if (!cpu.DisplayOn) return Blank();
        var cells = new List<DisplayCell>();
        // Digit 13 is the leftmost position.
        for (var i = 13; i >= 0; i--)
        {
            var a = cpu.A[i] & 15;
            var b = cpu.B[i] & 15;
            cells.Add(b >= 8 ? DisplayCell.Blank
                : i is 13 or 2 ? new DisplayCell(a >= 8 ? '-' : ' ')
                : new DisplayCell(Characters[a]));
            // Each point cell shifts the later positions right; Take(15) drops what no longer
            // fits.
            if (b == 2) cells.Add(new DisplayCell(' ', true));
        }
        while (cells.Count < CellCount) cells.Add(DisplayCell.Blank);
        return cells.Take(CellCount).ToArray();
    }

    /// <summary>The HP-65's default functions of A–E that are active: those whose label no program step defines.</summary>
    public IReadOnlyDictionary<KeyID, string> ActiveDefaultLabels()
    {
        var labels = new Dictionary<KeyID, string>();
        if (!model.IsHp65 || ReadProgram() is not { } steps) return labels;
        // The code of the key at row 1, column 2, the LBL key in the HP-65 key table.
        var label = model.KeyCode(new KeyID(1, 2));
        for (var column = 0; column < DefaultFunctions.Length; column++)
        {
            var key = new KeyID(0, column);
            var code = model.KeyCode(key);
            // A key counts as defined when its code directly follows an LBL code: steps LBL, A
            // remove A's default.
            if (!steps.Zip(steps.Skip(1), (a, b) => a == label && b == code).Any(defined => defined))
                labels[key] = DefaultFunctions[column];
        }
        return labels;
    }

    /// <summary>Writes the program into the HP-65's memory; does nothing on other models, when off, or for a faulty program.</summary>
    public void LoadProgram(Woodstock.CalculatorProgram program)
    {
        // A program with an error is not loaded at all, so memory keeps its old steps.
        if (cpu is not ACT65 act65 || program.Error != null) return;
        act65.LoadProgram(program.Steps);
        Changed?.Invoke();
    }

    /// <summary>The HP-65's program steps, trailing zeros dropped; null on other models or when off.</summary>
    public byte[]? ReadProgram()
    {
        if (cpu is not ACT65 act65) return null;
        var steps = act65.ReadProgram().ToList();
        while (steps.Count > 0 && steps[^1] == 0) steps.RemoveAt(steps.Count - 1);
        return steps.ToArray();
    }
}
