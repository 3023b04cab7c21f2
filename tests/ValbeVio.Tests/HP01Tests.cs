/*
 * Tests the HP-01 watch device. Each test configures only the HP-01 family, marks the device
 * active, and drives it through key presses, real-time ticks and menu choices. It then reads the
 * shared watch's display cells, or reaches into its private ACT processor and fields by
 * reflection. HP01Watch.Shared and its processor persist across tests, so several tests end by
 * restoring the housing, microcode, clock or stopwatch they changed. Times are compared with
 * DateTime.Now as MM:SS, so the watch must follow the PC clock.
 */
using System.Reflection;
using ValbeVio.HP01;
using ValbeVio.WinForms;

namespace ValbeVio.Tests;

/// <summary>The HP-01 watch's jobs, on its stand-in microcode, through the device the program creates.</summary>
public class HP01Tests
{
    private static readonly HP01Watch Watch = HP01Watch.Shared;

    /// <summary>
    /// Reads the watch's private act field so tests can set processor registers such as S, Al, Sw
    /// and Cl directly.
    /// </summary>
    private static ACT Act => (ACT)RunningApp.Field(Watch, "act");

    private static Device Device()
    {
        Family.Configure([FamilyKind.HP01]);
        var device = Family.Find("hp01");
        device.IsActive = true;
        return device;
    }

    /// <summary>
    /// Colon cells become ':' and zero characters become spaces, so a dark display reads as nine
    /// spaces.
    /// </summary>
    private static string Display() => new(Watch.DisplayCells.Select(c => c.Colon ? ':' : c.Char == 0 ? ' ' : c.Char).ToArray());

    private static string Time(DateTime t) => $"{t:mm}:{t:ss}";

    /// <summary>Runs the watch until it shows <paramref name="count"/> (any, when null) and the time now as MM:SS,
    /// and on until it sleeps again.</summary>
    private static void RunUntilTime(Device device, string? count = null)
    {
        // The lambda yields "now" once the display reads the count, a space, the current MM:SS and
        // a trailing space. At 12:34:56 with count "49", that is "49 34:56 ". With no count, the
        // display's own first two characters are used, so any count matches. RunUntil fails after
        // 5 s with the last display.
        Drive.RunUntil(device, () => Display() == (count ?? Display().Substring(0, 2)) + " " + Time(DateTime.Now) + " " ? "now" : Display(), "now");
        Drive.RunFor(device, 0.05);
    }

    [Fact]
    public void RoundKeysWakeTheWatchWithTheirCodes()
    {
        var hp01 = Device();
        Assert.True(hp01.RoundKeys);
        hp01.KeyDown(hp01.KeyForChar('1')!.Value);
        hp01.KeyUp();
        RunUntilTime(hp01, "49");
        hp01.KeyDown(hp01.KeyForKey(Keys.Enter)!.Value);
        hp01.KeyUp();
        RunUntilTime(hp01, "38");
        var (code, rect) = hp01.Keys.Single(k => k.Code == 62);
        Assert.Equal(new RectangleF(144, 311, 44, 44), rect);
        hp01.KeyDown(code);
        hp01.KeyUp();
        RunUntilTime(hp01, "01");

        // Composes a frame in both display styles with key 62 held; this checks only that
        // rendering completes without throwing.
        foreach (var style in new[] { DisplayStyle.Original, DisplayStyle.Large })
        {
            using var renderer = new CalculatorRenderer(PhotoGeometry.HP01, 100, 96);
            renderer.Compose(new RenderState { Shown = hp01, Current = hp01, Style = style, PressedKeys = [62], LabelKeys = [] });
        }
    }

    [Fact]
    public void TheDisplayFollowsTheClockEachSecond()
    {
        var hp01 = Device();
        hp01.KeyDown(62);
        hp01.KeyUp();
        RunUntilTime(hp01);
        var shown = Display();
        // Waits for the text to change, which must happen within a second as the seconds tick,
        // then checks it shows the new time.
        Drive.RunUntil(hp01, () => (Display() != shown).ToString(), "True");
        RunUntilTime(hp01);
    }

    [Fact]
    public void ResetAsksThenStartsAtMidnight_SetTimeTakesThePcsClock()
    {
        var hp01 = Device();
        // Answer runs on another task before the choice, because the click waits while the
        // confirmation dialog is open.
        var answered = Drive.Answer();
        Drive.Choose(hp01, Strings.ResetWatch);
        answered.Wait();
        // In the "cc mm:ss " layout, Substring(3, 3) covers the minutes and the colon, so "00:"
        // means the clock restarted at minute 00.
        Drive.RunUntil(hp01, () => Display().Substring(3, 3), "00:");

        Drive.Choose(hp01, Strings.SyncClock);
        RunUntilTime(hp01);
    }

    [Fact]
    public void HousingAndMicrocodeChooseThePhotoAndTheRom()
    {
        var hp01 = Device();
        Drive.Choose(hp01, Strings.Housing, "Stainless Steel");
        Assert.EndsWith("hp01steel.png", hp01.ImagePath);
        Drive.Choose(hp01, Strings.Microcode, "US Patent version");
        Assert.True(Watch.PatentVersion);
        Assert.EndsWith("hp01steelp.png", hp01.ImagePath);
        // While key 14 is held under the patent microcode, bit 0 of the processor's S register
        // must be set.
        hp01.KeyDown(14);
        Assert.Equal(1, Act.S & 1);
        hp01.KeyUp();
        RunUntilTime(hp01, "49");

        Drive.Choose(hp01, Strings.Microcode, "Release version");
        Drive.Choose(hp01, Strings.Housing, "Gold");
        Assert.False(Watch.PatentVersion);
        Assert.EndsWith("hp01.png", hp01.ImagePath);
        // Going back to the release microcode must leave no PatentKey entry in the saved state.
        Assert.False(AppSettings.Shared.State.ContainsKey(HP01Watch.PatentKey));
    }

    [Fact]
    public void BatterySaveDarkensTheLedsWhileAlwaysOnKeepsThem()
    {
        var hp01 = Device();
        hp01.KeyDown(62);
        hp01.KeyUp();
        RunUntilTime(hp01);
        // displayUntil is private; setting it a second in the past makes the display timeout
        // already due.
        var displayUntil = typeof(HP01Watch).GetField("displayUntil", BindingFlags.Instance | BindingFlags.NonPublic)!;

        Drive.Choose(hp01, Strings.LedsMenu, Strings.LedsAlwaysOn);
        displayUntil.SetValue(Watch, DateTime.UtcNow.AddSeconds(-1));
        Drive.RunFor(hp01, 1.1);
        // Under always-on the digits remain after 1.1 s; under battery save the same expired
        // timeout blanks all nine cells.
        Assert.NotEqual(new string(' ', 9), Display());

        Drive.Choose(hp01, Strings.LedsMenu, Strings.BatterySave);
        displayUntil.SetValue(Watch, DateTime.UtcNow.AddSeconds(-1));
        Drive.RunUntil(hp01, Display, new string(' ', 9));
    }

    [Fact]
    public void TheAlarmSoundsWhenTheClockReachesIt_TheCountdownSoundsAtZeroAndCountsOn()
    {
        var hp01 = Device();
        var waves = new List<byte[]?>();
        // The static PlayWave is replaced to capture sounds. The alarm digits are written lowest
        // first for the time two seconds ahead: at 10:15:58 that is 10:16:00, giving 0, 0, 6, 1,
        // 0, 1.
        HP01Watch.PlayWave = waves.Add;
        Act.AlarmActive = true;
        var next = DateTime.Now.AddSeconds(2);
        Array.Copy(new byte[] { (byte)(next.Second % 10), (byte)(next.Second / 10), (byte)(next.Minute % 10),
            (byte)(next.Minute / 10), (byte)(next.Hour % 10), (byte)(next.Hour / 10) }, Act.Al, 6);
        // The alarm must play Beeper.Wave and then clear AlarmActive.
        Drive.RunUntil(hp01, () => waves.Contains(Beeper.Wave).ToString(), "True");
        Assert.False(Act.AlarmActive);

        waves.Clear();
        // Sw[0] is set to 5 with decrementing on. After 100 ms the refresh must have played
        // exactly one beep and stopped decrementing. After 120 ms more, Sw[1] must be at least 1.
        Act.Sw[0] = 5;
        Act.SwDecrement = true;
        typeof(ACT).GetProperty(nameof(ACT.SwStarted))!.SetValue(Act, true);
        Watch.StopwatchStarted();
        Thread.Sleep(100);
        Watch.RefreshStopwatch();
        Assert.Equal([Beeper.Wave], waves);
        Assert.False(Act.SwDecrement);
        Thread.Sleep(120);
        Watch.RefreshStopwatch();
        Assert.True(Act.Sw[1] >= 1);
        Watch.StopwatchStopped();
        typeof(ACT).GetProperty(nameof(ACT.SwStarted))!.SetValue(Act, false);
    }

    [Fact]
    public void WriteClockFillsTimeAndDayDigits()
    {
        var local = new DateTime(2024, 3, 5, 13, 45, 27, DateTimeKind.Local);
        var second = new DateTimeOffset(local).ToUnixTimeSeconds();
        // WriteClock is private and returns an hour count: the days since the code's base date
        // times 24, plus the local hour 13.
        var hour = (int)typeof(HP01Watch).GetMethod("WriteClock", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(Watch, [second])!;
        var day = (int)(local.Date - new DateTime(1900, 1, 1)).TotalDays;
        Assert.Equal(day * 24 + 13, hour);
        // Cl holds seconds, minutes and hours as digits lowest first, so 13:45:27 gives 7, 2, 5,
        // 4, 3, 1; the six day digits follow, also lowest first.
        Assert.Equal(new byte[] { 7, 2, 5, 4, 3, 1 }, Act.Cl.Take(6));
        Assert.Equal(day.ToString("D6").Reverse().Select(c => (byte)(c - '0')), Act.Cl.Skip(6).Take(6));
        // The shared watch is synced back to the PC clock for the tests that follow.
        Watch.SyncClockWithSystem();
    }

    [Fact]
    public void TheStateIsSavedAtCloseAndRestored()
    {
        AppSettings.Shared.Update(s => s.ModelId = "hp01");
        using (var app = new RunningApp(FamilyKind.HP01))
            app.On(_ => Act.B[11] = 7);

        Assert.Contains("state.hp01", File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json")));
        // A fresh instance made through the non-public constructor must restore the register from
        // that saved state.
        var restored = (HP01Watch)Activator.CreateInstance(typeof(HP01Watch), nonPublic: true)!;
        Assert.Equal(7, ((ACT)RunningApp.Field(restored, "act")).B[11]);
    }
}
