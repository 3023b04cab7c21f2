using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeVio.HP01;

/// <summary>
/// The watch hardware interface: the ACT emulator plus the peripherals that let a frontend drive it
/// — the free-running clock fed from the system time, the beeper, the stopwatch timing against
/// the real clock, the key matrix, and the nine-character display.
/// </summary>
public sealed class HP01Watch : IHP01Hardware
{
    /// <summary>
    /// Tick runs at most this many cycles per call, however long the gap.
    /// </summary>
    public const double InstructionsPerSecond = 3200;
    public const int CellCount = 9;
    public const double DisplayTimeout = 8;
    /// <summary>
    /// The time key shows the display for this shorter time; every other key uses DisplayTimeout.
    /// </summary>
    public const double DisplayTimeoutTime = 3;

    public const string SteelKey = "hp01.steel";
    public const string PatentKey = "hp01.patent";
    public const string LedsAlwaysOnKey = "hp01.ledsAlwaysOn";

    const string StateKey = "state.hp01";

    const byte KeyTime = 51;
    const byte KeyDate = 52;
    const byte KeyStopwatch = 60;
    const byte KeyRead = 62;

    /// <summary>
    /// The frontend's beeper; a frontend sets this once at launch. Called with the wave to start the
    /// alarm and with null to stop it.
    /// </summary>
    public static Action<byte[]?>? PlayWave { get; set; }

    public static HP01Watch Shared => shared.Value;
    static readonly Lazy<HP01Watch> shared = new(() => new HP01Watch());

    /// <summary>
    /// Null when the ROM fails to load; every member then does nothing.
    /// </summary>
    readonly ACT? act;

    long lastTick;
    double pendingCycles;
    double clockOffset;
    long lastSecond;
    int lastHour;
    bool wakeupPending;
    bool datePending;
    long swBase;
    DateTime? swAnchor;
    DateTime displayUntil;
    bool stopwatchKeepsDisplay;
    bool romVersionPatent;

    public WatchCell[] DisplayCells { get; private set; }

    /// <summary>Loads the chosen microcode, then continues from the saved state or starts from the system clock.</summary>
    HP01Watch()
    {
        // Only the presence of the key counts, not its value.
        romVersionPatent = AppSettings.Shared.State.ContainsKey(PatentKey);
        DisplayCells = Blank();
        if (ROMLoader.Load(RomFile(romVersionPatent)) is { } image)
            act = new ACT(image) { Hardware = this };
        if (!RestoreState()) PowerOn(ClockStart.System);
    }
    public bool IsAvailable => act != null;
    public bool IsActive { get; set; }

    /// <summary>True while the patent version's ROM is loaded.</summary>
    public bool PatentVersion => romVersionPatent;

    static string RomFile(bool patent) => patent ? "HP01p" : "HP01";

    public static bool Steel => AppSettings.Shared.State.ContainsKey(SteelKey);
    public static bool LedsAlwaysOn => AppSettings.Shared.State.ContainsKey(LedsAlwaysOnKey);

    /// <summary>
    /// Asset name for the current configuration: "hp01"/"hp01steel" with a "p" suffix for the patent
    /// version — "hp01p", "hp01steelp".
    /// </summary>
    public string ImageName => (Steel ? "hp01steel" : "hp01") + (romVersionPatent ? "p" : "");

    public event Action? Changed;

    public void KeyDown(byte code)
    {
        PlayWave?.Invoke(null);
        displayUntil = DateTime.UtcNow.AddSeconds(code == 51 ? DisplayTimeoutTime : DisplayTimeout);
        // After the stopwatch or read key the display stays lit for as long as C[11] is 2.
        stopwatchKeepsDisplay = code == 60 || code == 62;
        if (act == null) return;
        // Only the patent ROM sees bit 0 of S, set while a key is held and cleared in KeyUp.
        if (romVersionPatent) act.S |= 1;
        act.PressKey(code);
    }

    public void KeyUp()
    {
        // ~1 is the int -2, so the cast to ushort needs unchecked.
        if (romVersionPatent && act != null) act.S &= unchecked((ushort)~1);
    }

    /// <summary>
    /// Switches between the original and the patent ROM, keeping the clock.
    /// </summary>
    public void SelectROM(bool patent)
    {
        if (act == null || patent == romVersionPatent) return;
        var image = ROMLoader.Load(RomFile(patent));
        if (image == null) return;
        PlayWave?.Invoke(null);
        act.ReplaceROM(image);
        romVersionPatent = patent;
        // Keep carries the clock offset across the reset.
        PowerOn(ClockStart.Keep);
        Changed?.Invoke();
    }

    public void SyncClockWithSystem()
    {
        clockOffset = 0;
        lastSecond = 0;
        wakeupPending = true;
        // When C[11] is 5, the date key is pressed again at the next tick that finds the program
        // sleeping.
        if (act?.C[11] == 5)
            datePending = true;
    }

    public void ResetWatch()
    {
        PlayWave?.Invoke(null);
        PowerOn(ClockStart.Zero);
    }

    enum ClockStart { System, Zero, Keep }

    void PowerOn(ClockStart clock)
    {
        if (act == null) return;
        // Captured before the boot run so Keep can restore it whatever that run does to
        // clockOffset.
        var offset = clockOffset;
        act.Reset();
        swBase = 0;
        swAnchor = null;
        // The bound stops a program that never sleeps from hanging the caller.
        for (int i = 0; i < 100000 && !act.Sleeping; i++) act.ExecuteCycle();
        switch (clock)
        {
            case ClockStart.System:
                clockOffset = 0; lastSecond = 0;
                break;
            case ClockStart.Zero:
                // All twelve digits at zero are midnight local time on day 0, 1 Jan 1900;
                // ClockWritten makes the clock run from there now.
                Array.Clear(act.Cl, 0, 12);
                ClockWritten(true);
                break;
            case ClockStart.Keep:
                clockOffset = offset; lastSecond = 0;
                break;
        }
        // -1 makes the first written hour count as a change and wake the program.
        lastHour = -1;
        displayUntil = DateTime.UtcNow.AddSeconds(DisplayTimeout);
        stopwatchKeepsDisplay = false;
        UpdateDisplay();
    }

    public void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        // The first call and long pauses count as one second at most, so no burst of cycles
        // follows.
        var elapsed = Math.Clamp((double)(now - lastTick) / Stopwatch.Frequency, 0, 1);
        lastTick = now;
        if (act == null || !IsActive) return;

        UpdateHardware();
        // Only one key per tick; a pending wakeup waits for the next sleeping tick.
        if (datePending && act.Sleeping)
        {
            datePending = false;
            act.PressKey(52);
        }
        else if (wakeupPending && act.Sleeping)
        {
            wakeupPending = false;
            act.PressKey(63);               // a dummy no-op key to wake from display-off
        }
        // Fractions carry over: at 60 ticks a second each gets 53 cycles and keeps 0.33.
        pendingCycles = Math.Min(pendingCycles + elapsed * InstructionsPerSecond, InstructionsPerSecond);
        var cycles = (int)pendingCycles;
        pendingCycles -= cycles;
        RunCycles(cycles);
    }

    public void RunCycles(int cycles)
    {
        if (act == null) return;
        // Cycles left when the program sleeps are dropped, not saved.
        for (int i = 0; i < cycles && !act.Sleeping; i++) act.ExecuteCycle();
        UpdateDisplay();
    }

    static double UnixNow => (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

    void UpdateHardware()
    {
        if (act == null) return;
        var second = (long)Math.Floor(UnixNow + clockOffset);
        if (second != lastSecond)
        {
            lastSecond = second;
            var hour = WriteClock(second);
            if (hour != lastHour)
            {
                lastHour = hour;
                wakeupPending = true;
            }
            if (act.Scwp) wakeupPending = true;
            if (act.C[11] == 3) act.ClockToDisplay();
            // The six time digits must match; clearing AlarmActive makes it ring once until set
            // again.
            if (act.AlarmActive && Enumerable.Range(0, 6).All(i => act.Cl[i] == act.Al[i]))
            {
                act.AlarmActive = false;
                PlayWave?.Invoke(Beeper.Wave);
            }
        }
        if (act.SwStarted)
        {
            RefreshStopwatch();
            if (act.C[11] == 2) act.StopwatchToDisplay();
        }
    }

    static readonly DateTime Day1900 = new DateTime(1900, 1, 1);

    /// <summary>
    /// Writes the calendar and time registers; returns 24 times the day number plus the hour, so a
    /// tick can tell an hour change from the seconds passing.
    /// </summary>
    int WriteClock(long second)
    {
        if (act == null) return 0;
        var date = DateTimeOffset.FromUnixTimeSeconds(second).LocalDateTime;
        int dayNumber = (int)(date.Date - Day1900).TotalDays;
        // Digits are stored low first: 13:45:07 gives Cl[0..5] = 7, 0, 5, 4, 3, 1.
        int[] timeParts = { date.Second, date.Minute, date.Hour };
        for (int i = 0; i < 3; i++)
        {
            act.Cl[2 * i] = (byte)(timeParts[i] % 10);
            act.Cl[2 * i + 1] = (byte)(timeParts[i] / 10);
        }
        // Dates before 1900 read as day 0; days past 999999 lose their high digits.
        long day = Math.Max(dayNumber, 0);
        for (int i = 6; i < 12; i++)
        {
            act.Cl[i] = (byte)(day % 10);
            day /= 10;
        }
        return dayNumber * 24 + date.Hour;
    }

    public void RefreshClock() => WriteClock((long)Math.Floor(UnixNow + clockOffset));

    /// <summary>
    /// Picks up a change the program made to the clock registers, so the next tick does not overwrite
    /// it. With resetFraction the offset is taken afresh from the current time; otherwise it is moved
    /// by the difference to the last written second.
    /// </summary>
    public void ClockWritten(bool resetFraction)
    {
        // Reads digits from the highest down, keeping only each register's low decimal digit;
        // Cl[4] = 3 and Cl[5] = 1 give 13.
        int Number(int from, int count) { int n = 0; for (int i = count - 1; i >= 0; i--) n = n * 10 + act!.Cl[from + i] % 10; return n; }
        if (act == null) return;
        var day = Day1900.AddDays(Number(6, 6));
        day = day.AddHours(Number(4, 2)).AddMinutes(Number(2, 2));
        var date = day.AddSeconds(Number(0, 2));
        var unix = (new DateTimeOffset(date, TimeZoneInfo.Local.GetUtcOffset(date)) - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds;
        var now = UnixNow;
        // resetFraction starts a new second now; otherwise only whole seconds are shifted and the
        // tick phase is kept: 100.7 with 160 written adds 59.
        if (resetFraction)
            clockOffset = unix - now;
        else
            clockOffset += unix - Math.Floor(now + clockOffset);
        // Setting lastSecond and lastHour stops the next tick from rewriting the clock or counting
        // an hour change.
        lastSecond = (long)Math.Floor(now + clockOffset);
        lastHour = WriteClock(lastSecond);
    }

    long StopwatchValue()
    {
        if (act == null) return 0;
        long value = 0, scale = 1;
        // Weights are 1, 10, 100, 1000, 6000, 60000, 360000, 3600000 hundredths, so 1:23:45.67
        // reads as 502567.
        for (int i = 0; i < 8; i++)
        {
            value += act.Sw[i] * scale;
            scale *= (i == 3 || i == 5) ? 6 : 10;
        }
        return value;
    }

    void WriteStopwatch(long value)
    {
        if (act == null) return;
        value %= 36000000;          // a hundred hours
        for (int i = 0; i < 8; i++)
        {
            var basis = (i == 3 || i == 5) ? 6 : 10;
            act.Sw[i] = (byte)(value % basis);
            value /= basis;
        }
    }

    /// <summary>Recomputes the stopwatch registers from the real time passed since its anchor.</summary>
    public void RefreshStopwatch()
    {
        if (act == null || !act.SwStarted || swAnchor is not DateTime anchor) return;
        // Never negative, even if the system clock goes back.
        var hundredths = Math.Max(0, (long)Math.Floor((DateTime.UtcNow - anchor).TotalSeconds * 100));
        var value = act.SwDecrement ? swBase - hundredths : swBase + hundredths;
        if (value < 0)               // the countdown has reached zero: it keeps counting, now upwards
        {
            act.SwDecrement = false;
            swBase = 0;
            swAnchor = DateTime.UtcNow;
            value = 0;
            PlayWave?.Invoke(Beeper.Wave);
        }
        WriteStopwatch(value);
    }

    /// <summary>The program wrote the stopwatch, so carry on from the value it wrote.</summary>
    public void StopwatchWritten()
    {
        swBase = StopwatchValue();
        // A stopped stopwatch keeps no anchor.
        if (swAnchor is DateTime) swAnchor = DateTime.UtcNow;
    }

    public void StopwatchStarted() { swBase = StopwatchValue(); swAnchor = DateTime.UtcNow; }
    public void StopwatchStopped() => swAnchor = null;

    static WatchCell[] Blank() => new WatchCell[CellCount];

    WatchCell[] CurrentCells()
    {
        if (act == null || !act.DisplayOn) return Blank();
        var stopwatch = stopwatchKeepsDisplay && act.C[11] == 2;
        if (!LedsAlwaysOn && !stopwatch && DateTime.UtcNow >= displayUntil) return Blank();
        // While blinking, every other quarter second is blank.
        if (act.Blink && (long)(UnixNow * 4) % 2 == 1) return Blank();

        var cells = new WatchCell[CellCount];
        // Dsp[11] is the leftmost cell; only the low four bits count, and 13 and 15 show nothing.
        for (int i = 11; i >= 3; i--)
        {
            var ch = act.Dsp[i] & 0xF;
            cells[11 - i] = ch switch
            {
                <= 9 => new WatchCell { Char = (char)('0' + ch) },
                10 => new WatchCell { Char = ' ', Point = true },
                11 => new WatchCell { Char = '-' },
                12 => new WatchCell { Char = ' ', Colon = true },
                14 => new WatchCell { Char = '-', Point = true },
                _ => new WatchCell(),                                  // nothing at all, not even a colon or a dot
            };
        }
        return cells;
    }

    void UpdateDisplay()
    {
        var cells = CurrentCells();
        // Raises Changed only when some cell differs.
        if (cells.AsSpan().SequenceEqual(DisplayCells)) return;
        DisplayCells = cells;
        Changed?.Invoke();
    }

    /// <summary>
    /// The whole emulator state plus the clock's relation to real time, stored in the frontend's
    /// settings.
    /// </summary>
    public void SaveState()
    {
        if (act == null) return;
        var settings = AppSettings.Shared;
        // The anchor is real UTC time, so a running stopwatch keeps counting while the app is
        // closed.
        settings.State[StateKey] = JsonSerializer.Serialize(new SavedState { Act = act.GetState(), ClockOffset = clockOffset, SwBase = swBase, SwAnchor = swAnchor });
        settings.Save();
    }

    bool RestoreState()
    {
        if (act == null || !AppSettings.Shared.State.TryGetValue(StateKey, out var json)) return false;
        SavedState? saved;
        try { saved = JsonSerializer.Deserialize<SavedState>(json); }
        catch (JsonException) { return false; }
        if (saved == null) return false;
        act.SetState(saved.Act);
        clockOffset = saved.ClockOffset;
        swBase = saved.SwBase;
        swAnchor = saved.SwAnchor;
        // Forces the clock registers to be rewritten on the next tick.
        lastSecond = 0;
        lastHour = -1;
        displayUntil = DateTime.UtcNow.AddSeconds(DisplayTimeout);
        UpdateDisplay();
        return true;
    }

    sealed class SavedState
    {
        public ACT.State Act { get; set; } = new();
        public double ClockOffset { get; set; }
        public long SwBase { get; set; }
        public DateTime? SwAnchor { get; set; }
    }
}
