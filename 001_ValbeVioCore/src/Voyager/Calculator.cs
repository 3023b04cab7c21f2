using System.Diagnostics;
using System.Text.Json;

namespace ValbeVio.Voyager;

/// <summary>One Voyager-family calculator, whatever code is running it.</summary>
public abstract class Calculator
{
    public CalculatorModel Model { get; }

    public event Action? Changed;

    /// <summary>False when the calculator can be shown but not run — no ROM to hand.</summary>
    public virtual bool IsAvailable => true;

    private bool isActive;
    /// <summary>
    /// Restarting the clock on activation keeps time spent inactive from being run as one burst on
    /// the next Tick.
    /// </summary>
    public bool IsActive { get => isActive; set { if (value && !isActive) lastTick = Stopwatch.GetTimestamp(); isActive = value; } }

    /// <summary>The 11 segment words of the display.</summary>
    public ushort[] Display { get; private set; } = new ushort[11];

    private long lastTick = Stopwatch.GetTimestamp();

    protected Calculator(CalculatorModel model) { Model = model; }

    /// <summary>Where the continuous memory lives between runs.</summary>
    protected string StateKey => "state." + Model.Id;

    protected T? LoadState<T>() where T : class
    {
        if (!AppSettings.Shared.State.TryGetValue(StateKey, out string? json)) return null;
        // Unparsable JSON is treated like no stored state, so the calculator starts fresh instead
        // of failing.
        try { return JsonSerializer.Deserialize<T>(json); } catch (JsonException) { return null; }
    }

    protected void StoreState<T>(T state)
    {
        AppSettings.Shared.State[StateKey] = JsonSerializer.Serialize(state);
        // Every store writes the settings out, so saving the whole bank saves once per calculator.
        AppSettings.Shared.Save();
    }

    /// <summary>Writes the state that survives power-off, to be loaded the next time.</summary>
    public virtual void SaveContinuousMemory() { }

    // --- Keyboard ---
    public virtual void KeyDown(int code) { }
    public virtual void KeyUp() { }
    public virtual void PressWithON(int code) { }   // ON held together with a key

    // --- Program transfer ---
    public virtual bool CanTransferPrograms => false;
    public virtual ProgramContent? ReadProgram() => null;
    public virtual bool LoadProgram(ProgramContent content) => false;

    /// <summary>Runs the calculator for the real time that has passed since the last call.</summary>
    public void Tick()
    {
        long now = Stopwatch.GetTimestamp();
        // Elapsed time is held to 0–1 s: after a 5 s stall only 1 s is run, so a long pause never
        // triggers a catch-up burst.
        double elapsed = Math.Clamp((now - lastTick) / (double)Stopwatch.Frequency, 0, 1.0);
        // Moved on even when inactive, so idle time is dropped rather than built up.
        lastTick = now;
        if (IsActive) Advance(elapsed);
    }

    protected abstract void Advance(double seconds);

    protected void SetDisplay(ushort[] segments)
    {
        // Content equal to the current display raises no Changed event.
        if (Display.AsSpan().SequenceEqual(segments)) return;
        Display = segments;
        Changed?.Invoke();
    }
}

/// <summary>All the calculators, built once. Owns their continuous memory between runs.</summary>
public sealed class CalculatorBank
{
    public static CalculatorBank Shared { get; } = new();

    public IReadOnlyDictionary<string, Calculator> Calculators { get; }

    private CalculatorBank()
    {
        // Every model not marked Microcode gets the HP-10C core; a duplicate Id makes ToDictionary
        // throw.
        Calculators = CalculatorModel.All.ToDictionary(
            m => m.Id,
            m => m.Emulation != EmulationKind.Microcode ? (Calculator)new HP10CCalculator(m) : new MicrocodeCalculator(m));
    }

    /// <summary>
    /// Throws for a model missing from CalculatorModel.All.
    /// </summary>
    public Calculator this[CalculatorModel model] => Calculators[model.Id];

    /// <summary>Saves every calculator's continuous memory — programs, registers, display.</summary>
    public void SaveContinuousMemory()
    {
        foreach (var calculator in Calculators.Values) calculator.SaveContinuousMemory();
    }
}
