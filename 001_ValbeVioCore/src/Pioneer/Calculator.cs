using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace ValbeVio.Pioneer;

/// <summary>One Pioneer calculator: the Lewis chip running the model's ROM, its keys and its display. The chip
/// runs as many of its cycles as the time that passed allows, and its state is kept between runs.</summary>
public sealed class Calculator
{
    public CalculatorModel Model { get; }
    public bool IsAvailable => lewis != null;
    public LCDContent Display { get; private set; } = LCDContent.Empty;
    public event Action? Changed;

    private readonly Lewis? lewis;
    private readonly HashSet<int> held = new();
    private long lastTick = Stopwatch.GetTimestamp();
    private bool isActive, ranSincePress = true, releaseAfterRun;
    private byte[] shown = new byte[0];

    private string StateKey => "state." + Model.Id;

    public Calculator(CalculatorModel model)
    {
        Model = model;
        // Without a ROM file or a readable ROM the chip stays null: IsAvailable is false and
        // everything that needs the chip returns early.
        if (ResourceFile.PathOf(model.RomFile, "rom") is not { } path || ROMLoader.Read(path) is not { } rom) return;
        lewis = new Lewis(model.Hardware, rom, model.RamNibbles);
        // A state that does not deserialize or does not fit the chip is ignored, and the
        // calculator starts fresh with ON pressed.
        if (LoadState() is { } state && lewis.Restore(state))
        {
            UpdateDisplay();
            return;
        }
        Press(Keyboard.Exit);   // ON, at the first run
    }

    private Lewis.State? LoadState()
    {
        if (!AppSettings.Shared.State.TryGetValue(StateKey, out string? json)) return null;
        try { return JsonSerializer.Deserialize<Lewis.State>(json); } catch (JsonException) { return null; }
    }

    /// <summary>Writes the chip's state, RAM included, for the next run.</summary>
    public void SaveContinuousMemory()
    {
        if (lewis is null) return;
        AppSettings.Shared.State[StateKey] = JsonSerializer.Serialize(lewis.GetState());
        AppSettings.Shared.Save();
    }

    public bool IsActive
    {
        get => isActive;
        // Restarting the clock on activation keeps the inactive time from being run later as one
        // burst.
        set { if (value && !isActive) lastTick = Stopwatch.GetTimestamp(); isActive = value; }
    }

    /// <summary>Runs the chip for the real time that has passed since the last call, at most a second.</summary>
    public void Tick()
    {
        long now = Stopwatch.GetTimestamp();
        // A long pause runs at most one second, and a timestamp going backwards runs nothing.
        double elapsed = Math.Clamp((now - lastTick) / (double)Stopwatch.Frequency, 0, 1.0);
        // Advances even when inactive, so the time spent inactive is never made up.
        lastTick = now;
        if (!isActive || lewis is null) return;
        // At 1,000,000 cycles a second, 0.25 s runs 250,000 cycles.
        lewis.Run((ulong)(elapsed * lewis.dwCyclesRate));
        ranSincePress = true;
        if (releaseAfterRun) KeyUp();
        UpdateDisplay();
    }

    /// <summary>A key goes down; the keys already down stay held.</summary>
    public void KeyDown(int code)
    {
        held.Add(code);
        Scan();
        ranSincePress = releaseAfterRun = false;
    }

    /// <summary>Every held key comes up; a click too quick for the chip to have run comes up after its next run.</summary>
    public void KeyUp()
    {
        // A key released before any Tick ran stays held until the next run, so the chip sees every
        // click.
        releaseAfterRun = isActive && !ranSincePress;
        if (releaseAfterRun) return;
        held.Clear();
        Scan();
    }

    /// <summary>Holds the keys together for a moment, as for the key combinations, then lets them go.</summary>
    public void Press(params int[] codes)
    {
        if (lewis is null) return;
        held.UnionWith(codes);
        Scan();
        // A quarter second of cycles with the keys down, then a quarter second after they come up.
        lewis.Run((ulong)lewis.dwCyclesRate / 4);
        KeyUp();
        lewis.Run((ulong)lewis.dwCyclesRate / 4);
        UpdateDisplay();
    }

    /// <summary>
    /// A code splits as row code/10 and column code%10; codes outside the layout give no position
    /// and are dropped.
    /// </summary>
    private void Scan() => lewis?.SetKeys(held
        .Select(code => Keyboard.Position(code / 10, code % 10, Model == CalculatorModel.Hp32sii))
        .Where(p => p.HasValue).Select(p => p!.Value));

    private void UpdateDisplay()
    {
        if (lewis is null) return;
        var nibbles = lewis.DisplayNibbles;
        // An unchanged display RAM builds nothing and raises no Changed.
        if (nibbles.AsSpan().SequenceEqual(shown)) return;
        shown = nibbles;
        Display = LCDContent.From(Model.Display, nibbles);
        Changed?.Invoke();
    }
}

/// <summary>The calculators, one for each model, built once.</summary>
public sealed class CalculatorBank
{
    public static CalculatorBank Shared { get; } = new();

    private readonly Dictionary<string, Calculator> calculators = CalculatorModel.All.ToDictionary(m => m.Id, m => new Calculator(m));

    public Calculator this[CalculatorModel model] => calculators[model.Id];

    /// <summary>Writes every calculator's continuous memory for the next run.</summary>
    public void SaveContinuousMemory()
    {
        foreach (var calculator in calculators.Values) calculator.SaveContinuousMemory();
    }
}
