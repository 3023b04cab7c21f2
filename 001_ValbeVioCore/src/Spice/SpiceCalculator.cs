using System.Diagnostics;
using ValbeVio.Woodstock;

namespace ValbeVio.Spice;

/// <summary>
/// A live SPICE calculator: its ACT simulation, display, and keys.
/// </summary>
public sealed class SpiceCalculator
{
    /// <summary>
    /// How fast the simulated calculator runs, in instructions per second.
    /// </summary>
    public const double InstructionsPerSecond = 2500;

    /// <summary>Whether time is running; see <see cref="Tick"/>.</summary>
    private bool isActive;

    /// <summary>
    /// Whether time is running. The time that has passed while inactive is
    /// skipped on reactivation, not played back.
    /// </summary>
    public bool IsActive
    {
        get => isActive;
        set
        {
            // Restarting the clock from now drops the time spent inactive, together with any owed
            // fraction.
            if (value && !isActive) { lastTick = Stopwatch.GetTimestamp(); pendingCycles = 0; }
            isActive = value;
        }
    }

    public CalculatorModel Model { get; }

    /// <summary>
    /// The ROM image, or null when the calculator has no ROM to run.
    /// </summary>
    private readonly ushort[]? rom;

    /// <summary>The running machine, or null while powered off.</summary>
    private ACT? act;

    /// <summary>The memory kept while the machine is off.</summary>
    private byte[][]? savedRam;

    /// <summary>
    /// Whether the machine has a ROM to run.
    /// </summary>
    public bool IsAvailable => rom != null;

    public SpiceCalculator(CalculatorModel model)
    {
        Model = model;
        rom = ROMLoader.Load(model.RomFile);
        // Loaded before PowerOn so the first start gets the saved memory.
        if (model.ContinuousMemory) savedRam = LoadRam();
        PowerOn();
    }

    /// <summary>Where the saved memory of this calculator lives.</summary>
    private string RamKey => "ram." + Model.Id;

    /// <summary>
    /// Restores the saved memory image.
    /// Null when it is absent, unreadable or of the wrong size.
    /// </summary>
    private byte[][]? LoadRam()
    {
        if (!AppSettings.Shared.Ram.TryGetValue(RamKey, out var text)) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
        // Each register is seven bytes; an image of any other length is discarded rather than cut
        // to fit.
        if (bytes.Length != Model.RamRegisters * 7) return null;
        return Enumerable.Range(0, Model.RamRegisters).Select(r => bytes.Skip(r * 7).Take(7).ToArray()).ToArray();
    }

    /// <summary>
    /// Writes the memory image of a continuous-memory calculator to the
    /// settings.
    /// </summary>
    public void SaveContinuousMemory()
    {
        if (!Model.ContinuousMemory) return;
        // Registers are copied so that later running cannot alter the snapshot. When off, the
        // snapshot taken at power-off is written.
        if (act != null) savedRam = act.Ram.Select(r => (byte[])r.Clone()).ToArray();
        if (savedRam == null) return;
        var settings = AppSettings.Shared;
        settings.Ram[RamKey] = Convert.ToBase64String(savedRam.SelectMany(r => r).ToArray());
        settings.Save();
    }

    /// <summary>
    /// The calculator display.
    /// </summary>
    public SpiceDisplay Display { get; private set; } = SpiceDisplay.Blank;

    /// <summary>
    /// Whether the power switch is on. When off, the machine does not run
    /// and the display is dark.
    /// </summary>
    public bool IsOn { get; private set; } = true;

    /// <summary>
    /// Whether the Program/Run slider is to the right (Run).
    /// </summary>
    public bool ModeSwitchRight { get; private set; } = true;

    /// <summary>Wall-clock time of the last tick, as a Stopwatch timestamp.</summary>
    private long lastTick = Stopwatch.GetTimestamp();

    // MARK: - Live updates

    /// <summary>
    /// Fires whenever the machine's visible state has changed: the display
    /// must be repainted.
    /// </summary>
    public event Action? Changed;

    public void SetPower(bool on)
    {
        if (on == IsOn) return;
        IsOn = on;
        // Clears the held key so it does not show as held once power returns.
        heldKey = null;
        if (on)
        {
            PowerOn();
        }
        else
        {
            // Saved before act is dropped, since the save reads act.Ram.
            SaveContinuousMemory();
            act = null;
            Display = SpiceDisplay.Blank;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Sets the Program/Run slider.
    /// </summary>
    public void SetModeSwitch(bool right)
    {
        ModeSwitchRight = right;
        Changed?.Invoke();
    }

    /// <summary>Presses the key at a keyboard position.</summary>
    public void KeyDown(int position)
    {
        if (act == null || !KeyPosition.ActCodes.TryGetValue(position, out var code)) return;
        heldKey = code;
        act.PressKey(code);
    }

    /// <summary>Releases the held key.</summary>
    public void KeyUp() { heldKey = null; }

    // MARK: - Simulation

    /// <summary>Starts the machine with cleared memory, or with the saved memory if there is one.</summary>
    private void PowerOn()
    {
        if (rom == null) return;
        var power = new ACT(rom, Model.RamRegisters, Model.ContinuousMemory, null);
        // Cleared first, so a missing or wrong-sized saved image leaves cleared memory.
        power.ClearMemory();
        if (savedRam != null && savedRam.Length == Model.RamRegisters)
        {
            for (var r = 0; r < savedRam.Length; r++) power.Ram[r] = (byte[])savedRam[r].Clone();
        }
        act = power;
    }
    /// <summary>Runs the machine for the time elapsed since the last call.</summary>
    public void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        // Elapsed time is capped at one second, and a clock step backwards counts as zero, so a
        // stall never runs a long burst.
        var elapsed = Math.Clamp((now - lastTick) / (double)Stopwatch.Frequency, 0, 1);
        lastTick = now;
        // lastTick is still advanced while inactive, so idle time never builds up.
        if (!isActive) return;
        // The owed work is capped at 2500 instructions. For example, 0.0166 s adds 41.5, so 41 run
        // and 0.5 carries over.
        pendingCycles = Math.Clamp(pendingCycles + elapsed * InstructionsPerSecond, 0, InstructionsPerSecond);
        var count = (int)pendingCycles;
        pendingCycles -= count;
        RunCycles(count);
    }

    /// <summary>The key being held, if any.</summary>
    private byte? heldKey;

    /// <summary>
    /// Time owed to the simulated machine but not yet run, in
    /// instructions; the fraction carries over to the next tick.
    /// </summary>
    private double pendingCycles;

    /// <summary>Runs the machine for a number of processor instructions.</summary>
    public void RunCycles(int count)
    {
        RunCycles(count, heldKey.HasValue);
    }

    /// <summary>
    /// Runs the machine for a number of processor instructions, with or
    /// without a key held down.
    /// </summary>
    private void RunCycles(int count, bool holding)
    {
        if (act == null) return;
        for (var i = 0; i < count; i++)
        {
            // The Program/Run slider and a held key show as status bits.
            if (ModeSwitchRight && Model.HasModeSwitch) act.S |= 0x8;
            if (holding) act.S |= 0x8000;
            act.ExecuteCycle();
        }
        // Changed fires only when the display actually differs, not after every run.
        var display = SpiceDisplay.From(act);
        if (!display.SameAs(Display))
        {
            Display = display;
            Changed?.Invoke();
        }
    }

    // MARK: - Load program

    /// <summary>
    /// Whether a program can be loaded: the model has program memory and
    /// the machine is running.
    /// </summary>
    public bool CanLoadProgram => Model.ProgramMemory != null && act != null;

    /// <summary>
    /// Taps a key: held down for 300 instructions, then released for 3000.
    /// </summary>
    private void Tap(int position)
    {
        if (act == null || !KeyPosition.ActCodes.TryGetValue(position, out var code)) return;
        act.PressKey(code);
        // The press runs with the key bit set, and the release without it, so the machine sees the
        // key go up.
        RunCycles(300, true);
        RunCycles(3000, false);
    }

    /// <summary>
    /// The display's text: the characters of its cells.
    /// </summary>
    private string DisplayText => new(Display.Cells.Select(c => c.Char).ToArray());

    /// <summary>
    /// Writes a program into program memory, after typing the model's load
    /// keys (with a clearing key first when the display shows an error).
    /// </summary>
    public void LoadProgram(CalculatorProgram program)
    {
        // Programs with an error or more steps than memory holds are refused without notice.
        if (act == null || Model.ProgramMemory is not { } memory || program.Error != null || program.Steps.Length > memory.Steps) return;
        heldKey = null;
        // The HP-38 layout always uses the RUN key sequence; the others follow the slider.
        var keys = (memory.Layout == ProgramLayout.Hp38 || ModeSwitchRight ? memory.LoadKeysRUN : memory.LoadKeysPRGM).ToList();
        // Key position 23 is tapped first to clear the error before the load keys.
        if (DisplayText.Contains("Error")) keys.Insert(0, 23);
        foreach (var key in keys) Tap(key);
        // act is checked again because the taps fire Changed, whose handlers may switch the power
        // off.
        if (act == null) return;
        switch (memory.Layout)
        {
            case ProgramLayout.Hp33:
                for (var i = 0; i < memory.Steps; i++)
                {
                    var (r, c) = memory.Location(i);
                    // Every step slot is written, so slots past the new program are zeroed.
                    act.Ram[r][c] = i < program.Steps.Length ? program.Steps[i] : (byte)0;
                }
                break;
            case ProgramLayout.Hp34:
            {
                var prefix = act.Ram[31];
                // Clears enough registers for the longer of the old and new programs at seven
                // steps each, rounded up; 10 steps clear 2 registers.
                var registers = (Math.Max(ProgramMemory.Hp34Steps(prefix[0], prefix[1]), program.Steps.Length) + 6) / 7;
                for (var n = 0; n < registers; n++) act.Ram[30 - n] = new byte[7];
                for (var i = 0; i < program.Steps.Length; i++)
                {
                    var (r, c) = memory.Location(i);
                    act.Ram[r][c] = program.Steps[i];
                }
                // The new length goes into the first two nibbles of register 31.
                var mark = ProgramMemory.Hp34Mark(program.Steps.Length);
                act.Ram[31][0] = mark.Item1;
                act.Ram[31][1] = mark.Item2;
                act.Ram[47][0] = 0;
                act.Ram[47][1] = 0;
                break;
            }
            default:
            {
                var control = memory.ControlRegister;
                // The control nibble holds the old lowest register minus 16. Clearing from the
                // lower of the old and new lowest covers both programs.
                var highest = (act.Ram[control][1] & 0xf) + 16;
                var lowest = ProgramMemory.Hp38LowestRegister(program.Steps.Length);
                for (var r = Math.Min(highest, lowest); r <= 29; r++) act.Ram[r] = new byte[7];
                act.Ram[control][6] = 0;
                for (var i = 0; i < program.Steps.Length; i++)
                {
                    var (r, c) = memory.Location(i);
                    act.Ram[r][c] = program.Steps[i];
                }
                act.Ram[control][0] = 0;
                // Keeps the high nibble and stores the new lowest register minus 16.
                act.Ram[control][1] = (byte)((act.Ram[control][1] & 0xf0) | (lowest - 16));
                break;
            }
        }
        // A zero-length run rebuilds Display from the newly written memory.
        RunCycles(0, false);
        Changed?.Invoke();
    }

    // MARK: - Read program

    /// <summary>
    /// Program memory as step codes: on the HP-34C layout the steps its
    /// mark counts; on the HP-38C layout the steps its control register
    /// counts, trailing zeros trimmed off; otherwise all steps, trailing
    /// zeros trimmed off. Null without a running machine or program memory.
    /// </summary>
    public byte[]? ReadProgram()
    {
        if (act == null || Model.ProgramMemory is not { } memory) return null;
        if (memory.Layout == ProgramLayout.Hp34)
        {
            var prefix = act.Ram[31];
            // Capped at the memory size, so a mark larger than memory cannot read past it.
            var held = Math.Min(ProgramMemory.Hp34Steps(prefix[0], prefix[1]), memory.Steps);
            return Enumerable.Range(0, held).Select(i => { var (r, c) = memory.Location(i); return act.Ram[r][c]; }).ToArray();
        }
        var length = memory.Steps;
        if (memory.Layout == ProgramLayout.Hp38)
        {
            var control = act.Ram[memory.ControlRegister];
            // The count derived from the control nibble is clamped to between 0 and the memory
            // size.
            length = Math.Min(Math.Max(ProgramMemory.Hp38Steps((control[1] & 0xf) + 16), 0), memory.Steps);
        }
        var steps = Enumerable.Range(0, length).Select(i => { var (r, c) = memory.Location(i); return act.Ram[r][c]; }).ToList();
        while (steps.Count > 0 && steps[^1] == 0) steps.RemoveAt(steps.Count - 1);
        return steps.ToArray();
    }
}
