using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ValbeVio.Voyager;

namespace ValbeVio.HP41;

/// The nut, with its display, beeper and key handling. The emulation
/// continues in state: it is frozen while the application does not run, and
/// finds it again where it was left
public sealed class Calculator
{
    public CalculatorModel Model { get; }
    public bool IsAvailable { get; }

    public DisplayDriver Display { get; } = new();
    private readonly Nut nut;
    private readonly TimerChip? timer;
    private readonly Beeper beeper = new();
    private readonly List<short> sound = new();
    private byte lastFo;

    private long lastTick = Stopwatch.GetTimestamp();
    private double pendingInstructions;
    private bool isActive;
    private DateTime lastRun = DateTime.UtcNow;
    private string lastDisplay = "";

    public event Action? Changed;
    public bool DisplayEnable => nut.DisplayEnable;

    /// The key code of the On key
    private const int OnKey = 24;

    /// The presence of this key disables the 41 family's buzzer
    public const string SoundOffKey = "hp41.soundOff";

    /// Receives the samples of each burst of the 41 family's buzzer
    public static Action<short[]>? PlaySound { get; set; }

    /// <summary>
    /// Only the presence of the key matters, not its value.
    /// </summary>
    public static bool SoundEnabled => !AppSettings.Shared.State.ContainsKey(SoundOffKey);
    private string StateKey => "state." + Model.Id;
    private string TimeKey => "time." + Model.Id;

    public Calculator(CalculatorModel model)
    {
        Model = model;

        // Of the 1024 registers, the first 16 are writable, plus 64 to 511 with the timer and
        // extended memory, or 192 to 511 without them.
        var write = new bool[1024];
        for (int i = 0; i < 16; i++) write[i] = true;
        for (int i = model.HasTimerAndExtendedMemory ? 64 : 192; i < 512; i++) write[i] = true;
        if (model.HasTimerAndExtendedMemory)
        {
            timer = new TimerChip();
            nut = new Nut(write, new NutPeripheral[] { Display, timer });
        }
        else
        {
            nut = new Nut(write, new NutPeripheral[] { Display });
        }

        bool available = true;
        // A missing ROM marks the model unavailable, but the remaining ROMs are still loaded.
        foreach (var file in model.Roms)
        {
            ushort[]? contents = null;
            if (ResourceFile.PathOf(file.Name, "rom") is { } path)
                contents = NutROM.LoadBinary(path);
            if (contents == null)
            {
                available = false;
                continue;
            }
            nut.LoadROM(contents, file.Page, 0, file.Banked);
        }
        IsAvailable = available;
        if (!available)
            return;

        Nut.State? state = LoadState();
        // A state that fails to restore falls back to a cold start: On is held for 300 cycles and
        // then released for 20000.
        if (state != null && nut.Restore(state))
        {
            if (AppSettings.Shared.State.TryGetValue(TimeKey, out string? time)
                && long.TryParse(time, out long ticks))
                lastRun = new DateTime(ticks, DateTimeKind.Utc);
        }
        else
        {
            nut.PressKey(OnKey);
            Run(300);
            nut.ReleaseKey();
            Run(20000);
        }
        // The flush with sound disabled discards the buzzer events recorded during the cold start.
        lastFo = nut.Fo;
        beeper.Flush(nut.Cycles, CalculatorModel.InstructionsPerSecond, false);
    }

    private Nut.State? LoadState()
    {
        if (!AppSettings.Shared.State.TryGetValue(StateKey, out string? text))
            return null;
        try { return JsonSerializer.Deserialize<Nut.State>(text); }
        catch (JsonException) { return null; }
    }

    /// Writes the memory down for the next execution
    public void SaveContinuousMemory()
    {
        if (!IsAvailable)
            return;
        var settings = AppSettings.Shared;
        settings.State[StateKey] = JsonSerializer.Serialize(nut.GetState());
        // While inactive, the time of leaving is stored instead, so the time away is counted when
        // the app next runs.
        settings.State[TimeKey] = (isActive ? DateTime.UtcNow : lastRun).Ticks.ToString();
        settings.Save();
    }

    public void KeyDown(int code)
    {
        if (IsAvailable)
            nut.PressKey(code);
    }

    public void KeyUp() => nut.ReleaseKey();

    public bool IsActive
    {
        get => isActive;
        set
        {
            // A repeated set does nothing, so the time away is never added to the timer twice.
            if (value == isActive)
                return;
            isActive = value;
            if (value)
            {
                lastTick = Stopwatch.GetTimestamp();
                pendingInstructions = 0;
                // Carries the timer over the time the window was away
                AdvanceClock((DateTime.UtcNow - lastRun).TotalSeconds);
                // The sounds of the time away are not played at once
                beeper.Flush(nut.Cycles, CalculatorModel.InstructionsPerSecond, false);
            }
            else
                lastRun = DateTime.UtcNow;
        }
    }

    /// Lets the timer chip keep the seconds of real time
    private void AdvanceClock(double seconds)
    {
        // The timer counts hundredths, so 2.5 s advances it by 250. Gaps that are negative, zero
        // or absurdly large are ignored.
        if (seconds is > 0 and < 1e10)
            timer?.Advance((long)(seconds * 100));
    }

    public void Run(int count)
    {
        long target = nut.Cycles + count;
        while (nut.Cycles < target)
        {
            nut.ExecuteInstruction();
            if (nut.Fo != lastFo)
            {
                lastFo = nut.Fo;
                beeper.Record(nut.Cycles, lastFo);
            }
        }
    }

    /// Advances the emulation by the time that has passed, then fires the
    /// display callback when the display has changed
    public void Tick()
    {
        if (!IsAvailable || !isActive)
            return;
        long now = Stopwatch.GetTimestamp();
        pendingInstructions +=
            Math.Max(0, (double)(now - lastTick) / Stopwatch.Frequency) * CalculatorModel.InstructionsPerSecond;
        lastTick = now;

        // Bounds the work of a tick
        int count = (int)Math.Min(pendingInstructions, int.MaxValue);
        pendingInstructions -= count;
        const int maxInstructions = (int)CalculatorModel.InstructionsPerSecond;
        // At most one second of instructions runs per tick.
        Run(Math.Min(count, maxInstructions));
        // What does not fit in a tick is not left to pile up
        if (count > maxInstructions)
            AdvanceClock((count - maxInstructions) / CalculatorModel.InstructionsPerSecond);

        // The samples of consecutive ticks make one sound, played once a tick brings none
        if (beeper.Flush(nut.Cycles, CalculatorModel.InstructionsPerSecond, SoundEnabled) is { } samples)
            sound.AddRange(samples);
        else if (sound.Count > 0)
        {
            PlaySound?.Invoke(sound.ToArray());
            sound.Clear();
        }

        NotifyIfChanged();
    }

    private void NotifyIfChanged()
    {
        var sb = new StringBuilder();
        // The display is reduced to a string, and Changed fires only when that string differs. It
        // covers 12 characters with their punctuation.
        sb.Append(nut.DisplayEnable).Append(Display.Annunciators).Append(':');
        for (int c = 0; c < 12; c++)
            sb.Append(Display.DisplayChar(c)).Append(',').Append(Display.DisplayPunct(c)).Append(';');
        string state = sb.ToString();
        if (state == lastDisplay)
            return;
        lastDisplay = state;
        Changed?.Invoke();
    }
}
