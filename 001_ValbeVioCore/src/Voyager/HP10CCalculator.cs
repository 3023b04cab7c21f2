/*
 * Wraps an HP10C core as a Calculator: the core starts from saved state, every key press and time
 * step is passed to it, and its segments are then handed to SetDisplay, which raises Changed only
 * when they differ.
 */
namespace ValbeVio.Voyager;

/// <summary>A calculator run by the built-in HP-10C core rather than by microcode.</summary>
public sealed class HP10CCalculator : Calculator
{
    private readonly HP10C core;

    public HP10CCalculator(CalculatorModel model) : base(model)
    {
        // LoadState gives null when no state is stored or the stored JSON does not parse.
        core = new HP10C(this.LoadState<HP10C.State>());
        UpdateDisplay();
    }

    public override void SaveContinuousMemory() => this.StoreState(core.CurrentState);

    public override void KeyDown(int code) { core.KeyDown(code); UpdateDisplay(); }
    public override void KeyUp() { core.KeyUp(); UpdateDisplay(); }
    public override void PressWithON(int code) { core.PressWithON(code); UpdateDisplay(); }

    // --- Program transfer ---
    public override bool CanTransferPrograms => core.IsOn && !core.IsRunning;

    public override ProgramContent? ReadProgram() => CanTransferPrograms ? core.ReadMemoryImage() : null;

    public override bool LoadProgram(ProgramContent content)
    {
        // A refused load leaves the display as it was and reports false.
        if (!CanTransferPrograms || !core.LoadMemoryImage(content)) return false;
        UpdateDisplay();
        return true;
    }

    protected override void Advance(double seconds)
    {
        core.Advance(seconds);
        UpdateDisplay();
    }

    private void UpdateDisplay() => SetDisplay(core.Segments);
}
