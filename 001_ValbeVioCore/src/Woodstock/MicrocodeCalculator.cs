using System.Buffers;
using System.Diagnostics;

namespace ValbeVio.Woodstock;

/// Microcode emulation of the Woodstock family: the HP-21, HP-22, HP-25, HP-25C, HP-27 and HP-29C.
public sealed class MicrocodeCalculator
{
    /// The calculator this instance emulates.
    public CalculatorModel Model { get; }

    /// True when the calculator has not been powered off, regardless of whether the ROM could be loaded.
    public bool IsOn { get; private set; } = true;

    /// <summary>
    /// Backing field kept separate so the setter can tell an off-to-on change from setting the same
    /// value again.
    /// </summary>
    private bool isActive;

    /// Activating restarts the clock, so time spent inactive isn't run all at once.
    public bool IsActive
    {
        get => isActive;
        set
        {
            if (value && !isActive)
            {
                // Without this reset the first Tick after reactivation would count the inactive
                // gap, up to the one-second clamp, as time owed.
                lastTick = Stopwatch.GetTimestamp();
                pendingCycles = 0;
            }
            isActive = value;
        }
    }

    /// True if the mode switch is in its right-hand position.
    public bool ModeSwitchRight { get; private set; }

    /// True while the ROM could be loaded, so the calculator can be emulated.
    public bool IsAvailable => rom != null;

    /// Fires when something that isn't a result of a method call or setting a property happens, such as a display change.
    public event Action? Changed;

    /// Cells corresponding to the display.
    public DisplayCell[] DisplayCells { get; private set; } = Blank();

    private readonly ushort[]? rom;
    private ACT? act;
    private long lastTick = Stopwatch.GetTimestamp();
    private byte? heldKey;
    private double pendingCycles;      // cycles accrued but not yet run, carried between ticks
    private byte[][]? savedRAM;

    /// The LP's two-key chord state, or null for every other calculator.
    private readonly LPKeySequencer? sequencer;

    /// <summary>
    /// The saved RAM must be loaded before PowerOn, which copies it into the new ACT. When the ROM
    /// is missing, act stays null and keys, ticks and program calls do nothing, yet IsOn is still
    /// true.
    /// </summary>
    public MicrocodeCalculator(CalculatorModel model)
    {
        Model = model;
        ModeSwitchRight = model.ModeSwitchStartsRight;
        sequencer = model.HasLPSequences ? new LPKeySequencer() : null;
        rom = ROMLoader.Load(model.RomFile);
        if (model.ContinuousMemory)
            savedRAM = LoadRAM(model);
        PowerOn();
    }

    private static DisplayCell[] Blank() => Enumerable.Repeat(DisplayCell.Blank, 12).ToArray();

    private static string RamKey(CalculatorModel model) => "ram." + model.Id;

    /// <summary>
    /// Null when there is no stored entry, the text isn't valid Base64, or the length doesn't
    /// match. Each register is 7 bytes, so 16 registers need exactly 112 bytes, split into 16
    /// arrays of 7.
    /// </summary>
    private static byte[][]? LoadRAM(CalculatorModel model)
    {
        if (!AppSettings.Shared.Ram.TryGetValue(RamKey(model), out var encoded))
            return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(encoded); }
        catch (FormatException) { return null; }
        if (bytes.Length != model.RamRegisters * 7)
            return null;
        return Enumerable.Range(0, model.RamRegisters)
            .Select(i => bytes.Skip(i * 7).Take(7).ToArray())
            .ToArray();
    }

    /// A deep copy, so the saved snapshot can't change out from under the calculator.
    private static byte[][] Copy(byte[][] ram) => ram.Select(r => (byte[])r.Clone()).ToArray();

    /// Writes the RAM, to be read back the next time the calculator is opened.
    /// A no-op for models without continuous memory.
    public void SaveContinuousMemory()
    {
        if (!Model.ContinuousMemory)
            return;
        // With act null (off, or no ROM), the snapshot taken when it was last on is written
        // instead.
        if (act != null)
            // Snapshot instead of holding the live array.
            savedRAM = Copy(act.Ram);
        if (savedRAM == null)
            return;
        AppSettings.Shared.Ram[RamKey(Model)] = Convert.ToBase64String(savedRAM.SelectMany(r => r).ToArray());
        AppSettings.Shared.Save();
    }

    /// Turning the calculator off and on again restarts it from the beginning.
    /// Only the RAM of a model with continuous memory carries over.
    public void SetPower(bool on)
    {
        // Setting the current state again fires no Changed event.
        if (on == IsOn)
            return;
        IsOn = on;
        heldKey = null;
        sequencer?.Reset();
        if (on)
        {
            PowerOn();
        }
        else
        {
            SaveContinuousMemory();     // before discarding, else unsaved changes are lost
            act = null;
            DisplayCells = Blank();
        }
        Changed?.Invoke();
    }

    public void SetModeSwitch(bool right)
    {
        ModeSwitchRight = right;
        sequencer?.Reset();     // a chord can't span a switch
        UpdateDisplay();
        Changed?.Invoke();
    }

    /// Presses a key, which stays held until KeyUp.
    public void KeyDown(int code)
    {
        if (act == null)
            return;
        if (sequencer != null)
        {
            // The right-hand switch position is Run; the left is Prgm.
            var mode = ModeSwitchRight ? HP25LP.Mode.Run : HP25LP.Mode.Prgm;
            var outcome = sequencer.KeyDown(code, mode, ProgramRunning, Beep);
            if (outcome is LPKeySequencer.Outcome.Consumed)
            {
                heldKey = null;
                UpdateDisplay();        // the chord pending display, or the working mark going
                return;
            }
            if (outcome is LPKeySequencer.Outcome.Forward fwd)
            {
                // The last key rides on into KeyDown to be held down, same as an unsequenced key.
                foreach (var held in fwd.Keys.SkipLast(1))
                    Tap(held);
                UpdateDisplay();
            }
        }
        if (!Model.ActKeyCodes.TryGetValue(code, out var actCode))
            return;
        heldKey = actCode;
        act.PressKey(actCode);
    }

    /// One press-and-release, through the ACT and out to the display. Only used to replay
    /// a chord's keys.
    private void Tap(int code)
    {
        if (act == null || !Model.ActKeyCodes.TryGetValue(code, out var actCode))
            return;
        act.PressKey(actCode);
        RunCycles(300, true);           // the key must be sampled, else it's never seen
        RunCycles(1500, false);         // and the machine must get past it before the chord
    }

    /// Running is anywhere outside the key-wait loop.
    private bool ProgramRunning => act != null && !HP25LP.KeyWaitLoop.Contains(act.Pc);

    public void KeyUp() => heldKey = null;

    /// Writes the given program into the calculator's memory, padding the rest with NOPs.
    /// This does nothing if the calculator is off, has no program memory, or the program has an error.
    public void LoadProgram(CalculatorProgram program)
    {
        if (act == null || Model.ProgramMemory is not ProgramMemory memory || program.Error != null)
            return;
        // A pending chord would otherwise swallow the next keypress.
        sequencer?.Reset();
        var mode = ModeSwitchRight;
        var keys = (mode ? memory.LoadKeysRUN : memory.LoadKeysPRGM).ToList();
        if (mode && DisplayText.Contains("Error"))
            keys.Insert(0, 34);    // Load Program from RUN mode clears out errors
        foreach (var key in keys)
        {
            if (Model.ActKeyCodes.TryGetValue(key, out var actCode))
            {
                act.PressKey(actCode);
                RunCycles(300, true);
                RunCycles(1500, false);
            }
        }
        // Every step slot is written, so steps left over from a longer earlier program become
        // NOPs.
        for (var i = 0; i < memory.Steps; i++)
        {
            var step = i < program.Steps.Length ? program.Steps[i] : (byte)0;     // NOP pads the tail
            var (chip, register) = memory.Location(i);
            act.Ram[chip][register] = step;
        }
        UpdateDisplay();
    }

    /// The program steps in memory, with trailing NOP padding dropped.
    /// Null if the calculator has no program memory.
    public byte[]? ReadProgram()
    {
        if (act == null || Model.ProgramMemory is not ProgramMemory memory)
            return null;
        var steps = Enumerable.Range(0, memory.Steps).Select(i => {
            var (chip, register) = memory.Location(i);
            return act.Ram[chip][register];
        }).ToList();
        // Step code 0 is the NOP padding, so a program ending in genuine 0 steps comes back
        // shorter. Empty memory gives an empty array.
        while (steps.Count > 0 && steps[^1] == 0)
            steps.RemoveAt(steps.Count - 1);
        return steps.ToArray();
    }

    /// The display as text.
    private string DisplayText => new string(DisplayCells.Select(c => c.Char).ToArray());

    private void PowerOn()
    {
        if (rom == null)
            return;
        var machine = new ACT(rom, Model.RamRegisters, Model.ContinuousMemory);
        // The ACT is cleared first, then replaced by the saved RAM only when its register count
        // matches the model. It gets a copy, so the running machine never writes into savedRAM.
        machine.ClearMemory();
        if (savedRAM != null && savedRAM.Length == Model.RamRegisters)
            machine.Ram = Copy(savedRAM);
        act = machine;
    }

    /// Runs the cycles owed since the last tick, at the model's instruction rate.
    /// Cycles owed but not yet run carry over, so rounding down doesn't skew the rate over time.
    public void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        // Elapsed time is clamped to 0–1 s, so a stall or a clock going backwards never runs more
        // than one second. lastTick advances even while inactive.
        var deltaTime = Math.Clamp((now - lastTick) / (double)Stopwatch.Frequency, 0, 1);
        lastTick = now;
        if (!isActive)
            return;

        // Capped at one second's worth of cycles. At 3000 instructions per second, a 16.7 ms tick
        // adds 50.1: 50 run now and 0.1 carries over.
        pendingCycles = Math.Clamp(pendingCycles + (deltaTime * Model.InstructionsPerSecond),
            0, Model.InstructionsPerSecond);
        var cycles = (int)pendingCycles;
        pendingCycles -= cycles;
        RunCycles(cycles, heldKey != null);
        sequencer?.Advance(deltaTime);
        UpdateDisplay();
    }

    private void RunCycles(int count, bool holding)
    {
        if (act == null || count <= 0)
            return;
        for (var step = 0; step < count; step++)
        {
            // These bits are ORed in before every cycle and never cleared here.
            if (ModeSwitchRight && Model.HasModeSwitch)
                act.S |= 0x0008;     // the mode switch sets status bit 3 for the program to see
            act.S |= Model.StatusAlwaysSet;
            if (holding)
                act.S |= 0x8000;     // status bit 15, set only while a key is held
            act.ExecuteCycle();
        }
    }

    /// Cells corresponding to the chips' A and B outputs decoded onto the twelve digits.
    private void UpdateDisplay()
    {
        if (act == null)
            return;
        // Whenever the sequencer supplies cells, they replace the ACT's display.
        var cells = sequencer?.Cells() ?? CellsFrom(act);
        // Changed fires only when a cell actually differs.
        if (!cells.AsSpan().SequenceEqual(DisplayCells))
        {
            DisplayCells = cells;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Chip 13 becomes the leftmost cell and chip 2 the rightmost, giving twelve. Bit 1 of B marks
    /// a sign digit and bit 0 a lit point.
    /// </summary>
    internal static DisplayCell[] CellsFrom(ACT act)
    {
        if (!act.DisplayOn)
            return Blank();     // display off
        var cells = new DisplayCell[12];
        int index = 0;
        for (int chip = 13; chip >= 2; chip--)
        {
            var a = act.A[chip];
            var b = act.B[chip];
            char character;
            if ((b & 2) != 0)
                character = a == 0b_1001 ? '-' : ' ';     // the sign digit: blank otherwise
            else
                character = Characters[a & 0b_1111];
            cells[index++] = new DisplayCell(character, (b & 1) == 1);
        }
        return cells;
    }

    /// <summary>
    /// Exactly 16 characters, one per nibble value.
    /// </summary>
    private const string Characters = "0123456789rFoPE ";

    /// Handed to the key sequencer for rejected keys; the platform supplies the sound.
    public static Action Beep { get; set; } = () => { };
}
