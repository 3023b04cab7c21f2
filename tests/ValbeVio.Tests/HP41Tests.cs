/*
 * Tests the HP-41 family at two levels. HP41Tests configures the family, finds a device and
 * presses keys through Drive, with 0.05 s of real time for each press and release. It reads the
 * LCD characters, the sound callback, the photo path, and the continuous-memory JSON in
 * AppSettings, including the HP-41CX timer's clock digits inside a peripheral's state. NutTests
 * runs the Nut processor on its own over short hand-built programs, checking registers, carry,
 * sleep and the display driver through GetState. Calculators come from the shared CalculatorBank,
 * so tests switch shared settings such as sound back at their end or in finally.
 */
using System.Text.Json;
using ValbeVio.HP41;
using ValbeVio.Voyager;
using ValbeVio.WinForms;
using Calculator = ValbeVio.HP41.Calculator;
using CalculatorBank = ValbeVio.HP41.CalculatorBank;
using CalculatorModel = ValbeVio.HP41.CalculatorModel;

namespace ValbeVio.Tests;

/// <summary>The HP-41 family's jobs on the stand-in ROMs, through the devices the program creates.</summary>
public class HP41Tests
{
    private static Device Device(string id)
    {
        Family.Configure([FamilyKind.HP41]);
        var device = Family.Find(id);
        device.IsActive = true;
        var calc = Calculator(device);
        // Key 24, which the keys test also uses to switch the LCD off, is pressed while the
        // display is disabled, so each test starts with the LCD on.
        if (!calc.DisplayEnable) Press(device, 24);
        return device;
    }

    private static Calculator Calculator(Device device) => CalculatorBank.Shared[CalculatorModel.All.Single(m => m.Id == device.Id)];

    /// <summary>The last two characters of the LCD, empty while it is off.</summary>
    private static string Lcd(Device device)
    {
        var calc = Calculator(device);
        // Formats characters 10 and 11 as two hex bytes, character 10 first; an empty string means
        // the LCD is disabled, not blank characters.
        return calc.DisplayEnable ? $"{calc.Display.DisplayChar(10):X2}{calc.Display.DisplayChar(11):X2}" : "";
    }

    private static void Press(Device device, int code)
    {
        // Holding for 0.05 s and then running 0.05 s more gives the ROM time to see both the press
        // and the release before the test reads the LCD.
        device.KeyDown(code);
        Drive.RunFor(device, 0.05);
        device.KeyUp();
        Drive.RunFor(device, 0.05);
    }

    [Fact]
    public void AModelChosenFromTheMenuIsShown()
    {
        AppSettings.Shared.Update(s => s.ModelId = "hp41cv");
        using var app = new RunningApp(FamilyKind.HP41);
        app.ChooseFromMenu("Model", "HP-41CX");
        RunningApp.WaitFor(() => app.Shown.Id == "hp41cx");
    }

    [Fact]
    public void KeysReachTheRomAndItsLcdShowsThemWithAnAnnunciator()
    {
        var hp41 = Device("hp41cv");
        Press(hp41, hp41.KeyForChar('7')!.Value);
        Assert.Equal("3334", Lcd(hp41));
        Assert.Equal(1, Calculator(hp41).Display.Annunciators);
        Press(hp41, hp41.KeyForChar('u')!.Value);
        Assert.Equal("3C36", Lcd(hp41));
        Press(hp41, hp41.KeyForChar('p')!.Value);
        Assert.Equal("3C35", Lcd(hp41));
        Press(hp41, hp41.KeyForChar('a')!.Value);
        Assert.Equal("3C34", Lcd(hp41));
        Press(hp41, hp41.KeyForKey(Keys.Enter)!.Value);
        Assert.Equal("3133", Lcd(hp41));
        var (code, rect) = hp41.Keys.First();
        // The first key in the device's list must be code 24 at this rectangle of the photo.
        Assert.Equal((24, new RectangleF(64, 177, 67, 23)), (code, rect));
        Press(hp41, code);
        Drive.RunUntil(hp41, () => Lcd(hp41), "");     // taken once ENTER's tone ends
        // While the LCD is off a digit key leaves it disabled, and the key mapped to 'o' brings it
        // back with new characters.
        Press(hp41, hp41.KeyForChar('7')!.Value);
        Assert.Equal("", Lcd(hp41));
        Press(hp41, hp41.KeyForChar('o')!.Value);
        Assert.Equal("3138", Lcd(hp41));
    }

    [Fact]
    public void SoundAndHousingAreChosenFromTheMenu()
    {
        var hp41 = Device("hp41cv");
        // Sound is a static toggle; the two choices turn it off and then back on.
        Drive.Choose(hp41, Strings.Sound);
        Assert.False(HP41.Calculator.SoundEnabled);
        Drive.Choose(hp41, Strings.Sound);
        Assert.True(HP41.Calculator.SoundEnabled);

        Drive.Choose(hp41, Strings.Housing, Strings.HousingHalfnut);
        Assert.EndsWith("hp41cvh.png", hp41.ImagePath);
        Drive.Choose(hp41, Strings.Housing, Strings.HousingFullnut);
        Assert.EndsWith("hp41cv.png", hp41.ImagePath);
    }

    [Fact]
    public void EnterSoundsOneWholeToneUnlessTheSoundIsOff()
    {
        var hp41 = Device("hp41cv");
        // PlaySound is static, so the original handler is kept and restored in finally, together
        // with the sound setting.
        var play = HP41.Calculator.PlaySound;
        List<short[]> sounds = [];
        HP41.Calculator.PlaySound = sounds.Add;
        try
        {
            Drive.RunFor(hp41, 0.05);
            Press(hp41, hp41.KeyForKey(Keys.Enter)!.Value);
            Drive.RunFor(hp41, 0.4);
            // Exactly one sound must play, and its sample count must lie between 0.23 s and 0.4 s
            // worth at Beeper.SampleRate.
            Assert.InRange(Assert.Single(sounds).Length, 0.23 * Beeper.SampleRate, 0.4 * Beeper.SampleRate);   // the stand-in's 0.24 s

            sounds.Clear();
            Drive.Choose(hp41, Strings.Sound);
            Press(hp41, hp41.KeyForKey(Keys.Enter)!.Value);
            Drive.RunFor(hp41, 0.4);
            Assert.Empty(sounds);
        }
        finally
        {
            // If the test stopped while sound was off, one more toggle turns it back on for the
            // other tests.
            if (!HP41.Calculator.SoundEnabled) Drive.Choose(hp41, Strings.Sound);
            HP41.Calculator.PlaySound = play;
        }
    }

    private static byte[] ClockA(Calculator calc)
    {
        // Saves continuous memory, then reads the CX timer's first Clock entry from the stored
        // JSON. The path runs through the Nut state and the entry for peripheral 0xFB to a base64
        // digit array.
        calc.SaveContinuousMemory();
        var state = JsonSerializer.Deserialize<Nut.State>(AppSettings.Shared.State["state.hp41cx"])!;
        var timer = JsonDocument.Parse(state.Peripherals[0xFB]).RootElement;
        return Convert.FromBase64String(timer.GetProperty("Clock")[0].GetString()!);
    }

    /// <summary>
    /// Digits are stored lowest first, so reversing them and folding by tens gives the count: [5,
    /// 2, 1] becomes 125.
    /// </summary>
    private static long Hundredths(byte[] clock) => clock.Reverse().Aggregate(0L, (n, d) => n * 10 + d);

    [Fact]
    public void TheCxTimerKeepsTimeAlsoAcrossClosing()
    {
        var hp41cx = Device("hp41cx");
        Drive.RunFor(hp41cx, 0.05);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var before = Hundredths(ClockA(Calculator(hp41cx)));
        Drive.RunFor(hp41cx, 0.5);
        var after = Hundredths(ClockA(Calculator(hp41cx)));
        // The clock must advance by the elapsed wall time in hundredths, allowing up to 15 behind
        // and 5 ahead.
        Assert.InRange(after - before, clock.Elapsed.TotalSeconds * 100 - 15, clock.Elapsed.TotalSeconds * 100 + 5);

        hp41cx.IsActive = false;
        Calculator(hp41cx).SaveContinuousMemory();
        // A stored close time one hour back must make the reopened calculator add 360000
        // hundredths on restore, within 100.
        AppSettings.Shared.State["time.hp41cx"] = DateTime.UtcNow.AddHours(-1).Ticks.ToString();
        var reopened = new Calculator(CalculatorModel.Hp41cx) { IsActive = true };
        Assert.InRange(Hundredths(ClockA(reopened)) - after, 360000, 360100);
        // The shared device is made active again for the tests that follow.
        hp41cx.IsActive = true;
    }

    [Fact]
    public void ContinuousMemoryKeepsTheMachineAcrossAClose()
    {
        var hp41 = Device("hp41cv");
        Press(hp41, hp41.KeyForChar('9')!.Value);
        CalculatorBank.Shared.SaveContinuousMemory();
        // A calculator built after the save must come back with the display on and the same last
        // two characters that pressing '9' left.
        var reopened = new Calculator(CalculatorModel.Hp41cv);
        Assert.True(reopened.DisplayEnable);
        Assert.Equal(0x3834, reopened.Display.DisplayChar(10) << 8 | reopened.Display.DisplayChar(11));
    }
}

/// <summary>The Nut processor's rules, on small programs.</summary>
public class NutTests
{
    /// <summary>
    /// Loads the words at address 0 and runs exactly the given number of instructions, so a test
    /// can stop before the trailing words.
    /// </summary>
    private static Nut Run(ushort[] program, int instructions, params NutPeripheral[] peripherals)
    {
        var nut = new Nut(Enumerable.Repeat(true, 1024).ToArray(), peripherals);
        nut.LoadROM(program, 0, 0, false);
        for (var i = 0; i < instructions; i++) nut.ExecuteInstruction();
        return nut;
    }

    /// <summary>
    /// Registers hold nibbles lowest first; reversing them prints the most significant nibble
    /// first, as the asserts are written.
    /// </summary>
    private static string Digits(byte[] register) => string.Concat(register.Reverse().Select(d => d.ToString("X")));

    [Fact]
    public void ArithmeticIsDecimalOrHexWithCarryAndBorrow()
    {
        // SETDEC; LC 9 at P=13 .. ; C=C+1 W carries through nines; then A=A-1 borrows; SETHEX; C=C+C.
        ushort[] program =
        [
            0x2A0,          // SETDEC
            0x04E,          // C=0 W
            0x39C,          // PT= 0
            0x250,          // LC 9 (C[0] = 9)
            0x22E,          // C=C+1 W -> 10
            0x10E,          // A=C W
            0x1AE,          // A=A-1 W -> 09
            0x1AE,          // A=A-1 W -> 08
            0x260,          // SETHEX
            0x1EE,          // C=C+C W -> 0x20
        ];
        var state = Run(program, program.Length).GetState();
        // In decimal, C=C+1 carries 9 into 10 and A borrows twice down to 08. SETHEX then doubles
        // C's nibbles 1 and 0 as hex 0x10, giving 0x20.
        Assert.Equal("00000000000020", Digits(state.C));
        Assert.Equal("00000000000008", Digits(state.A));
        Assert.False(state.Decimal);

        ushort[] borrow = [0x04E, 0x1AE, 0x3E7, 0x000]; // C=0; A=A-1 W borrows; JC +0 keeps the carry check
        // Only two instructions run: C=0, then A=A-1 on a zero A, which borrows through all 14
        // nibbles to F.
        Assert.Equal("FFFFFFFFFFFFFF", Digits(Run(borrow, 2).GetState().A));
    }

    [Fact]
    public void JumpsFollowTheCarryOfTheInstructionBefore()
    {
        ushort[] program =
        [
            0x04E,              // 0: C=0 W
            0x2EE,              // 1: ?C#0 W -> no carry
            0x01B,              // 2: JNC +3 -> 5
            0x0D0,              // 3: LC 3 (skipped)
            0x000,              // 4
            0x011, 0x008,       // 5: ?NC XQ 0x0204 (carry of the JNC is clear)
            0x190,              // 7: LC 6 after the return
            0x060,              // 8: POWOFF
        ];
        var words = new ushort[0x300];
        program.CopyTo(words, 0);
        words[0x204] = 0x150;   // LC 5
        words[0x205] = 0x3E0;   // RTN
        // Seven instructions reach address 8 without running POWOFF: C=0, the test, JNC, the
        // two-word call, LC 5, RTN and LC 6. LC 5 fills digit 0 and the pointer wraps to 13, so LC
        // 6 lands in the top digit.
        var nut = Run(words, 7);
        var state = nut.GetState();
        Assert.Equal(0x08, state.Pc);
        Assert.Equal("60000000000005", Digits(state.C));
    }

    [Fact]
    public void PowOffSleepsAtAddressZero_KeysAndWakeUpsWakeIt()
    {
        var display = new DisplayDriver();
        // Three instructions bring the program to POWOFF; asleep, it stays at address 0 and each
        // ExecuteInstruction adds one cycle.
        var nut = Run([0x3CC, 0x017, 0x060, 0x04E, 0x220, 0x060], 3, display);
        var state = nut.GetState();
        Assert.False(state.Awake);
        Assert.Equal(0, state.Pc);
        var cycles = nut.Cycles;
        nut.ExecuteInstruction();
        Assert.Equal(cycles + 1, nut.Cycles);
        Assert.Equal(0, nut.GetState().Pc);

        // A key press wakes the processor: within five instructions, code 0x87 appears as nibbles
        // 8 and 7 in C[4] and C[3], and the program is asleep again.
        nut.PressKey(0x87);
        for (var i = 0; i < 5; i++) nut.ExecuteInstruction();
        Assert.Equal(8, nut.GetState().C[4]);
        Assert.Equal(7, nut.GetState().C[3]);
        Assert.False(nut.GetState().Awake);
        nut.Wake();
        Assert.True(nut.GetState().Awake);
        // Restoring a default-constructed State is refused and returns false.
        Assert.False(nut.Restore(new Nut.State()));
    }

    [Fact]
    public void TheDisplayDriverTakesRegisterWritesAndTheAnnunciators()
    {
        var display = new DisplayDriver();
        ushort[] program =
        [
            0x130, 0x0FD, 0x3F0,        // LDI 0FD; PFAD=C: the display
            0x04E, 0x31C, 0x0D0,        // C=0; PT= 1; LC 3 (C[1] = 3)
            0x39C, 0x1D0, 0x368,        // PT= 0; LC 7; REG=C 13: '7' shifted in at the right end
            0x04E, 0x39C, 0x0D0, 0x2F0, // C=0; PT= 0; LC 3; DATA=C: annunciators 3
            0x3B8,                      // C=REGN 14: the rightmost character into C, rotated to the left end
        ];
        // Twelve instructions leave the shifted-in character at position 11 and annunciators 3,
        // with the register read not yet run.
        var nut = Run(program, 12, display);
        Assert.Equal(0x37, display.DisplayChar(11));
        Assert.Equal(3, display.Annunciators);
        nut.ExecuteInstruction();
        // The read puts the byte 0x37 into C low nibble first as 7, 3, and rotates the display so
        // the character moves to position 0 and position 11 is cleared.
        Assert.Equal([7, 3], nut.GetState().C.Take(2));
        Assert.Equal(0x37, display.DisplayChar(0));
        Assert.Equal(0x00, display.DisplayChar(11));
    }
}
