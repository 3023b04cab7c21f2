using System.Diagnostics;

namespace ValbeVio.Voyager;

/// <summary>A Voyager-family calculator, run by microcode emulation of an original ROM.</summary>
public sealed class MicrocodeCalculator : Calculator
{
    /// <summary>
    /// Null when the model has no ROM file or its image fails to load. Every member then does
    /// nothing, and IsAvailable is false.
    /// </summary>
    private readonly Nut? nut;
    private double pendingInstructions;

    private const int OnKey = 24;
    private const double BlinkRate = 3.0;
    private const int MaxWait = 200_000;    // instructions to wait for the keyboard task to sleep

    public MicrocodeCalculator(CalculatorModel model) : base(model)
    {
        if (model.RomFile is not null &&
            ResourceFile.PathOf(model.RomFile, "obj") is string rom &&
            NutROM.Load(rom) is ushort[] image)
        {
            nut = new Nut(image, model.RamRegisters, model.ProgramMemory?.Image.Addresses ?? []);
            // A saved state that fits replaces the fresh processor and skips the power-on tap. A
            // state that does not fit leaves the processor untouched, so the calculator starts
            // from ON.
            if (this.LoadState<Nut.State>() is { } saved && nut.Restore(saved)) { UpdateDisplay(); return; }
            Tap(OnKey);   // power on at first run
        }
    }

    public override void SaveContinuousMemory()
    {
        if (nut is not null) this.StoreState(nut.GetState());
    }

    public override bool IsAvailable => nut != null;

    public override void KeyDown(int code)
    {
        if (nut is null || !Keyboard.NutCodes.TryGetValue(code, out int nutCode)) return;
        nut.PressKey(nutCode);
    }

    public override void KeyUp() => nut?.ReleaseKey();

    public override void PressWithON(int code)
    {
        if (nut is null || !Keyboard.NutCodes.TryGetValue(code, out int nutCode)) return;
        // The calculator is switched off first, so the ON below goes down from off and the key
        // after it is held with ON.
        if (nut.DisplayEnable) Tap(OnKey);   // power off first
        nut.PressKey(OnKey);                 // turn the calculator on
        // Each Run gives the ROM time to see one key state before the next change. The longer run
        // after release lets it finish with the combination before the display is read.
        Run(300);
        nut.PressKey(nutCode);
        Run(300);
        nut.ReleaseKey();
        Run(3000);
        UpdateDisplay();
    }

    private void Tap(int nutCode)
    {
        // Presses the key, holds it for 200 instructions, releases it, then runs 3000 more so the
        // ROM is done with the key before the display is read.
        if (nut is null) return;
        nut.PressKey(nutCode);
        Run(200);
        nut.ReleaseKey();
        Run(3000);
        UpdateDisplay();
    }

    private void Run(int count)
    {
        if (nut is null) return;
        for (int i = 0; i < count; i++) nut.ExecuteInstruction();
    }

    // --- Program transfer --- reads and writes the registers of the memory image layout,
    // only while the display is on and not blinking.

    public override bool CanTransferPrograms => nut != null && Model.ProgramMemory != null &&
                                                nut.DisplayEnable && !nut.DisplayBlink;

    public override ProgramContent? ReadProgram()
    {
        if (!CanTransferPrograms || nut is null || Model.ProgramMemory?.Image is not { } layout) return null;
        // Let the keyboard task go back to sleep before reading.
        WaitForKeyboard();
        var program = new ProgramContent();
        foreach (var register in layout.Registers)
            program.Registers[register.Address] = Enumerable.Range(0, 14)
                .Select(d => (byte)(nut.Ram[register.Address][d] & register.Masks[d])).ToArray();
        return program;
    }

    public override bool LoadProgram(ProgramContent content)
    {
        if (!CanTransferPrograms || nut is null || Model.ProgramMemory?.Image is not { } layout) return false;
        WaitForKeyboard();
        foreach (var register in layout.Registers)
        {
            byte[] digits = content.Digits(register.Address);
            byte[] mem = nut.Ram[register.Address];
            for (int d = 0; d < 14; d++)
            {
                byte mask = register.Masks[d];
                // Bits outside the mask keep their RAM value. Example: mem 0xA, mask 0x3, digit
                // 0x1 gives 0x8 | 0x1 = 0x9.
                mem[d] = (byte)((mem[d] & ~mask) | (digits[d] & mask));
            }
        }
        // Set the mode's status bit from the data being loaded, and mirror it in the annunciator.
        if (layout.ModeBit is { } mode)
        {
            // This reads the RAM just written, so the status bit follows the loaded data.
            bool on = mode.IsSet(nut.Ram);
            ushort bit = (ushort)(1 << mode.StatusBit);
            nut.S = on ? (ushort)(nut.S | bit) : (ushort)(nut.S & ~bit);
            if (mode.Annunciator is (int addr, int digit, byte mask))
            {
                byte[] reg = nut.Ram[addr];
                reg[digit] = on ? (byte)(reg[digit] | mask) : (byte)(reg[digit] & ~mask);
            }
        }
        UpdateDisplay();
        return true;
    }

    private void WaitForKeyboard()
    {
        if (nut is null) return;
        // The loop is bounded by MaxWait so a processor that stays awake cannot hang the caller.
        // The transfer then goes ahead anyway.
        for (int i = 0; nut.Awake && i < MaxWait; i++) nut.ExecuteInstruction();
    }

    protected override void Advance(double seconds)
    {
        // The fraction of an instruction left over is kept for the next frame.
        pendingInstructions += seconds * Model.InstructionsPerSecond;
        // Speed = real time emulated: run what the elapsed time allows, but at most a
        // full second's worth, so a long pause doesn't stall the next frame.
        int step = (int)Math.Min(pendingInstructions, Model.InstructionsPerSecond);
        pendingInstructions = Math.Max(0, pendingInstructions - step);
        // Example at 1000 instructions per second: a 2.5 s pause gives 2500 pending. 1000 run now,
        // and the 1500 left exceed a second, so they are dropped rather than spread over later
        // frames.
        if (pendingInstructions > Model.InstructionsPerSecond) pendingInstructions = 0;
        Run(step);
        UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        if (nut is null) return;
        var segments = nut.DisplaySegments();
        if (nut.DisplayBlink)
        {
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            // With BlinkRate 3, the integer part of now × 3 changes every third of a second. Odd
            // steps blank all 11 words, so the display is on and off for a third of a second each.
            if ((long)(now * BlinkRate) % 2 == 1) segments = new ushort[11];
        }
        SetDisplay(segments);
    }
}
