namespace ValbeVio.HP01;

/// <summary>
/// The watch hardware around the ACT: the clock and stopwatch counters that run against real time.
/// The ACT calls it before it reads these registers and after it writes them.
/// </summary>
public interface IHP01Hardware
{
    /// <summary>Brings the clock registers up to the current time.</summary>
    void RefreshClock();

    /// <summary>The program wrote the clock registers.</summary>
    void ClockWritten(bool updateAlarm);

    /// <summary>Brings the stopwatch registers up to the time passed.</summary>
    void RefreshStopwatch();

    /// <summary>The program wrote the stopwatch registers.</summary>
    void StopwatchWritten();

    void StopwatchStarted();

    void StopwatchStopped();
}
