using System.Diagnostics;
using ValbeVio.Woodstock;

namespace ValbeVio.HP67;

/// <summary>
/// The HP-67 on the Woodstock ACT in its HP-67 mode: the 8K-word ROM with its bank switching, the W/PRGM–RUN
/// switch as the ACT's run mode, 224 program steps and 26 data registers in RAM.
/// </summary>
public sealed class HP67Calculator
{
    /// <summary>
    /// This is the instruction rate. It also caps the backlog at one second of cycles.
    /// </summary>
    public const double InstructionsPerSecond = 3200;

    /// <summary>The program memory: 224 steps, seven to a register, from register 47 down.</summary>
    public static readonly ProgramMemory ProgramMemory = new(
        Library: "HP67Math", UserFile: "HP67Programs", Folder: "HP67", Header: "HP67", Codes: ProgramCodeTable.Hp67,
        Steps: 224, FirstRegister: 47, Descending: true, LoadKeysPRGM: [], LoadKeysRUN: []);

    public static HP67Calculator Shared { get; } = new();

    private readonly ushort[]? rom;
    private ACT? act;
    private bool isActive;
    private long lastTick = Stopwatch.GetTimestamp();
    private double pendingCycles;
    private byte? heldKey;

    /// <summary>The state (angle, display format, flags) of the program last loaded from a card.</summary>
    private ProgramState? state;

    private HP67Calculator()
    {
        // Without the ROM file IsAvailable is false, and PowerOn leaves act null.
        rom = Spice.ROMLoader.Read(ResourceFile.PathOf("HP67", "obj"));
        PowerOn();
    }

    public bool IsAvailable => rom != null;
    public bool IsOn { get; private set; } = true;

    /// <summary>True with the W/PRGM–RUN switch at RUN.</summary>
    public bool RunMode { get; private set; } = true;

    /// <summary>
    /// On activation the clock and backlog are reset, so time spent inactive is not run as a burst.
    /// </summary>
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

    public event Action? Changed;

    public DisplayCell[] DisplayCells { get; private set; } = Blank();

    private static DisplayCell[] Blank() => Enumerable.Repeat(DisplayCell.Blank, 12).ToArray();

    public void KeyDown(byte code)
    {
        if (act == null) return;
        // The held key is reported to the ACT on every cycle in Tick until KeyUp.
        heldKey = code;
        act.PressKey(code);
    }

    public void KeyUp() => heldKey = null;

    /// <summary>Off loses the memory, as on the real machine; on starts the ROM afresh.</summary>
    public void SetPower(bool on)
    {
        // Repeated calls do nothing, so powering on while on never restarts the ROM.
        if (on == IsOn) return;
        IsOn = on;
        heldKey = null;
        if (on) PowerOn();
        else
        {
            // Dropping the ACT discards RAM, program and data.
            act = null;
            state = null;
            DisplayCells = Blank();
        }
        Changed?.Invoke();
    }

    private void PowerOn()
    {
        if (rom == null || !IsOn) return;
        // A fresh ACT is created on every power-on, starting with the current switch position.
        act = new ACT(rom, 64) { RunMode = RunMode };
    }

    public void SetRunMode(bool run)
    {
        RunMode = run;
        if (act != null) act.RunMode = run;
        Changed?.Invoke();
    }

    public void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        // Elapsed time is clamped to 0–1 s, and lastTick moves even while inactive, so inactive
        // time is never run.
        var elapsed = Math.Clamp((now - lastTick) / (double)Stopwatch.Frequency, 0, 1);
        lastTick = now;
        if (!isActive || act == null) return;
        // Fractions carry over. Example: 16 ms gives 51.2 cycles, so 51 run and 0.2 is kept.
        pendingCycles = Math.Clamp(pendingCycles + elapsed * InstructionsPerSecond, 0, InstructionsPerSecond);
        var cycles = (int)pendingCycles;
        pendingCycles -= cycles;
        for (var i = 0; i < cycles; i++)
        {
            // S bit 5 is set before every cycle, and bit 15 is set while a key is held.
            act.S |= 1 << 5;
            if (heldKey != null) act.S |= 0x8000;
            act.ExecuteCycle();
        }
        UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        if (act == null) return;
        var cells = MicrocodeCalculator.CellsFrom(act);
        // Changed is raised only when the cells differ.
        if (cells.AsSpan().SequenceEqual(DisplayCells)) return;
        DisplayCells = cells;
        Changed?.Invoke();
    }

    /// <summary>Writes the program's steps into memory, the rest cleared, and keeps its state; nothing when off or faulty.</summary>
    public void LoadProgram(CalculatorProgram program)
    {
        if (act == null || program.Error != null) return;
        for (var i = 0; i < ProgramMemory.Steps; i++)
        {
            var (register, digit) = ProgramMemory.Location(i);
            // Steps past the program's end are zeroed, and program steps beyond 224 are ignored.
            act.Ram[register][digit] = i < program.Steps.Length ? program.Steps[i] : (byte)0;
        }
        state = program.State;
        Changed?.Invoke();
    }

    /// <summary>The program steps, trailing zeros dropped; null when off.</summary>
    public byte[]? ReadProgram()
    {
        if (act == null) return null;
        var steps = Enumerable.Range(0, ProgramMemory.Steps).Select(i =>
        {
            var (register, digit) = ProgramMemory.Location(i);
            return act.Ram[register][digit];
        }).ToList();
        while (steps.Count > 0 && steps[^1] == 0) steps.RemoveAt(steps.Count - 1);
        return steps.ToArray();
    }

    /// <summary>The state that goes onto a card with the program; null when off.</summary>
    public ProgramState? ReadState() => act == null ? null : state;

    public void LoadData(DataSet set)
    {
        // The set must hold at least 26 registers. Each is cloned so that later changes to the set
        // never reach RAM.
        if (act == null || set.Error != null) return;
        for (var i = 0; i < DataRegisters.Count; i++)
            act.Ram[DataRegisters.RamRegister(i)] = (byte[])set.Registers[i].Clone();
        Changed?.Invoke();
    }

    /// <summary>The 26 data registers; null when off.</summary>
    public byte[][]? ReadData() => act == null ? null
        : Enumerable.Range(0, DataRegisters.Count).Select(i => (byte[])act.Ram[DataRegisters.RamRegister(i)].Clone()).ToArray();
}
