/*
 * Runs the printing models: the HP-19C and HP-91 through ROM-driven shared calculators, and the
 * HP-10 through its own simulation. Device() configures the HP19C and Topcat families together so
 * any of these ids can be found. Switches are moved by clicking their photo area at a chosen x,
 * and output is checked in the display cells, each calculator's Paper list and the printer log
 * files under AppSettings.Folder. The HP-10 arithmetic rows run on a bare HP10 object with no
 * device. The memory tests read back the Base64 RAM and JSON state kept in AppSettings.
 */
using System.Text.Json;
using ValbeVio.HP19C;
using ValbeVio.HP91;
using ValbeVio.WinForms;
using HP19Photo = ValbeVio.HP19C.Photo;
using HP91Photo = ValbeVio.HP91.Photo;

namespace ValbeVio.Tests;

/// <summary>The printing calculators' jobs: the HP-19C and HP-91 on their stand-in ROMs, the HP-10's own simulation.</summary>
public class PrinterTests
{
    private static Device Device(string id)
    {
        Family.Configure([FamilyKind.HP19C, FamilyKind.Topcat]);
        var device = Family.Find(id);
        device.IsActive = true;
        return device;
    }

    /// <summary>
    /// Joins the Char of each Woodstock display cell, so blanks and separators stay in place.
    /// </summary>
    private static string Text(Woodstock.DisplayCell[] cells) => new(cells.Select(c => c.Char).ToArray());

    private static readonly HP19Calculator HP19 = HP19Calculator.Shared;
    private static readonly HP10Calculator HP10 = HP10Calculator.Shared;
    private static readonly HP91Calculator HP91 = HP91Calculator.Shared;

    private static string Log(string file) => File.ReadAllText(Path.Combine(AppSettings.Folder, file));

    /// <summary>
    /// Picks a point at the given x, halfway down the area. A switch position is chosen by x alone.
    /// </summary>
    private static PointF At(RectangleF area, float x) => new(x, area.Y + area.Height / 2);

    /// <summary>Runs the device until its newest printed line is <paramref name="line"/>.</summary>
    private static void RunUntilPrinted(Device device, IReadOnlyList<string> paper, string line) =>
        Drive.RunUntil(device, () => paper.LastOrDefault() ?? "", line);

    [Fact]
    public void Hp19cKeysShowAndPrintTheirCodes()
    {
        var hp19c = Device("hp19c");
        // Power at x 150 is Run and printer at x 260 is Man, so the key both shows and prints its
        // code.
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 150));
        hp19c.Click(At(HP19Photo.PrinterSwitchArea, 260));
        hp19c.KeyDown(hp19c.KeyForChar('7')!.Value);
        hp19c.KeyUp();
        Drive.RunUntil(hp19c, () => Text(HP19.DisplayCells), "0000000000060");
        RunUntilPrinted(hp19c, HP19.Paper, "60");
        hp19c.KeyDown(hp19c.KeyForKey(Keys.Enter)!.Value);
        hp19c.KeyUp();
        RunUntilPrinted(hp19c, HP19.Paper, "16");
        // The log ends with both printed lines in order, so each printed line is also appended to
        // HP19Printer.txt.
        Assert.EndsWith("60\n16\n", Log("HP19Printer.txt"));
    }

    [Fact]
    public void Hp19cPowerSwitchHasOffPrgmAndRun()
    {
        var hp19c = Device("hp19c");
        // On the power switch, x 80 is Off (blank display), 110 is PRGM (run mode false) and 150
        // is Run.
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 80));
        Assert.Equal(ValbeVio.HP19C.PowerSwitch.Off, HP19.Power);
        Assert.Equal("             ", Text(HP19.DisplayCells));
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 110));
        Assert.False(HP19.RunMode);
        Drive.RunUntil(hp19c, () => Text(HP19.DisplayCells), "00000000000 0");
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 150));
        Assert.True(HP19.RunMode);
    }

    [Theory]
    [InlineData(260, ValbeVio.HP19C.PrinterMode.Man, "0000000000060")]
    [InlineData(280, ValbeVio.HP19C.PrinterMode.Trace, "0000000000160")]
    [InlineData(320, ValbeVio.HP19C.PrinterMode.Norm, "0000000000260")]
    public void Hp19cPrinterSwitchReachesTheRom(float x, ValbeVio.HP19C.PrinterMode mode, string shows)
    {
        var hp19c = Device("hp19c");
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 150));
        hp19c.Click(At(HP19Photo.PrinterSwitchArea, x));
        Assert.Equal(mode, HP19.PrinterMode);
        hp19c.KeyDown(96);
        hp19c.KeyUp();
        // Only the printer switch differs between rows, and the expected display differs with it,
        // so the ROM reads that switch.
        Drive.RunUntil(hp19c, () => Text(HP19.DisplayCells), shows);
    }

    [Fact]
    public void Hp19cPaperScrollsAndTearsOff()
    {
        var hp19c = Device("hp19c");
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 150));
        // Each press is followed by a short run so it is handled before the next one, giving more
        // lines than the visible paper holds.
        foreach (var key in new byte[] { 96, 112, 128, 102, 118, 134, 98, 114, 130, 97, 113, 129, 18, 34, 66, 17 })
        {
            hp19c.KeyDown(key);
            hp19c.KeyUp();
            Drive.RunFor(hp19c, 0.02);
        }
        RunUntilPrinted(hp19c, HP19.Paper, "11");
        // A point at x 300 is off the paper and does not scroll. Asking for 100 lines stops at
        // Paper.Count minus VisibleLines19.
        Assert.False(hp19c.Scroll(new PointF(300, 100), 3));
        Assert.True(hp19c.Scroll(new PointF(100, 100), 100));
        Assert.Equal(HP19.Paper.Count - PrinterPainter.VisibleLines19, (float)RunningApp.Field(hp19c, "paperScroll"));

        // Tearing off empties Paper and sets PaperTorn.
        Drive.Choose(hp19c, Strings.TearOffPaper);
        Assert.Empty(HP19.Paper);
        Assert.True(HP19.PaperTorn);
    }

    [Fact]
    public void Hp19cProgramsLoadSaveAndShowUnderTheMemoryArea()
    {
        var hp19c = Device("hp19c");
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 150));
        var memory = Drive.Center(HP19Photo.MemoryArea);
        Assert.Equal([Strings.LoadApplication, Strings.LoadProgram], hp19c.SpecialMenu(memory, null!)!.Select(i => i.Text));

        Drive.Choose(hp19c, Strings.LoadApplication, "1  Circle area");
        Assert.Equal([0x32, 0x3A, 0x1D], HP19.ReadProgram());
        Drive.Save(hp19c, Strings.New, "Area");
        // The program is cleared before loading, so the next assertion can only pass if the bytes
        // came back from the saved entry.
        HP19.LoadProgram(new Woodstock.CalculatorProgram(0, "", [], null));
        Drive.Choose(hp19c, Strings.LoadProgram, "1  Area");
        Assert.Equal([0x32, 0x3A, 0x1D], HP19.ReadProgram());

        // In PRGM the memory area offers only Save program, and a point outside it gives no menu.
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 110));
        Assert.Equal([Strings.SaveProgram], hp19c.SpecialMenu(memory, null!)!.Select(i => i.Text));
        Assert.Null(hp19c.SpecialMenu(new PointF(20, 20), null!));
    }

    [Fact]
    public void Hp19cKeepsProgramSwitchesAndPaperInContinuousMemory()
    {
        var hp19c = Device("hp19c");
        hp19c.Click(At(HP19Photo.PowerSwitchArea, 150));
        HP19.LoadProgram(new Woodstock.CalculatorProgram(1, "Area", [0x32, 0x3A, 0x1D], null));
        hp19c.Click(At(HP19Photo.PrinterSwitchArea, 320));

        HP19.SaveContinuousMemory();

        var ram = Convert.FromBase64String(AppSettings.Shared.Ram["ram.hp19c"]);
        // In the saved RAM the program bytes start at offset 45 × 7 = 315 and sit there in order.
        Assert.Equal(new byte[] { 0x32, 0x3A, 0x1D }, new[] { ram[45 * 7], ram[45 * 7 + 1], ram[45 * 7 + 2] });
        var state = JsonDocument.Parse(AppSettings.Shared.State["state.hp19c"]).RootElement;
        // The state JSON keeps the printer and power switches as their enum integers.
        Assert.Equal((int)ValbeVio.HP19C.PrinterMode.Norm, state.GetProperty("PrinterMode").GetInt32());
        Assert.Equal((int)ValbeVio.HP19C.PowerSwitch.Run, state.GetProperty("Power").GetInt32());
    }

    /// <summary>
    /// Presses and releases one key per character. An unmapped character makes the ! throw.
    /// </summary>
    private static void Type(Device device, string keys)
    {
        foreach (var c in keys)
        {
            device.KeyDown(device.KeyForChar(c)!.Value);
            device.KeyUp();
        }
    }

    [Fact]
    public void Hp10KeysComputeShowAndPrint()
    {
        var hp10 = Device("hp10");
        // The HP-10's power switch is on at x 130 and off at x 70 in the shared photo geometry,
        // and its printer switch is set with x 280.
        hp10.Click(At(HP19Photo.PowerSwitchArea, 130));
        hp10.Click(At(HP19Photo.PrinterSwitchArea, 280));
        Type(hp10, "12+30+t");
        RunUntilPrinted(hp10, HP10.Paper, "42.00 T ");
        // The display puts a space where the decimal point would be, so 42 reads "        42 00"
        // while the tape prints "42.00 T ".
        Assert.Equal("        42 00", Text(HP10.DisplayCells));
        Assert.Equal(["12.00 + ", "30.00 + ", "42.00 T "], HP10.Paper.Skip(HP10.Paper.Count - 3));
        Assert.EndsWith("42.00 T \n", Log("HP10Printer.txt"));

        Drive.Choose(hp10, Strings.TearOffPaper);
        Assert.Empty(HP10.Paper);
    }

    [Fact]
    public void Hp10PowerOffBlanksAndClears()
    {
        var hp10 = Device("hp10");
        hp10.Click(At(HP19Photo.PowerSwitchArea, 130));
        hp10.Click(At(HP19Photo.PrinterSwitchArea, 280));
        Type(hp10, "5+");
        // Power off blanks all thirteen cells. Power on shows zero rather than the 5 entered, so
        // the pending entry is cleared.
        hp10.Click(At(HP19Photo.PowerSwitchArea, 70));
        Assert.Equal("             ", Text(HP10.DisplayCells));
        hp10.Click(At(HP19Photo.PowerSwitchArea, 130));
        Assert.Equal("         0 00", Text(HP10.DisplayCells));
    }

    [Fact]
    public void Hp10PrintModesDecideWhatIsShownAndPrinted()
    {
        var hp10 = Device("hp10");
        hp10.Click(At(HP19Photo.PowerSwitchArea, 130));
        // Runs for 1.1 before PaperChanges is sampled, so the later comparison counts only what
        // the keys cause.
        Drive.RunFor(hp10, 1.1);
        var printed = HP10.PaperChanges;

        hp10.Click(At(HP19Photo.PrinterSwitchArea, 260));
        Assert.Equal(HP10PrintMode.Display, HP10.PrintMode);
        Type(hp10, "7+");
        Drive.RunFor(hp10, 0.1);
        // In Display mode, entering 7+ changes the display but leaves PaperChanges where it was.
        Assert.Equal(printed, HP10.PaperChanges);
        Assert.Equal("         7 00", Text(HP10.DisplayCells));

        hp10.Click(At(HP19Photo.PrinterSwitchArea, 320));
        Assert.Equal(HP10PrintMode.Print, HP10.PrintMode);
        // In Print mode the display blanks at once, and entering 8+ must print "8.00 + ".
        Assert.Equal("             ", Text(HP10.DisplayCells));
        Type(hp10, "8+");
        RunUntilPrinted(hp10, HP10.Paper, "8.00 + ");
    }

    /// <summary>
    /// Each row gives the keys as characters, the final display text, and every tape line joined by
    /// "|". For example, "1/0+" prints only the divide line and shows Error.
    /// </summary>
    [Theory]
    [InlineData("12+30+t", "42.00", "12.00 + |30.00 + |42.00 T ")]
    [InlineData("6*7+", "42.00", "6. × |7. = |42.00   ")]
    [InlineData("2*+", "4.00", "2. × |2. = |4.00   ")]
    [InlineData("200*15%", "30.00", "200. × |15. %=|30.00   ")]
    [InlineData("3/4%", "75.00", "3. ÷ |4. =%|75.00   ")]
    [InlineData("50+10%+", "1.10", "50.00 + |10. %=|0.10   |1.10 +%")]
    [InlineData("1/0+", "Error", "1. ÷ ")]
    [InlineData("5m3mr", "8.", "5.00 M+|3.00 M+|8. MR")]
    [InlineData("f312+", "12.000", "12.000 + ")]
    [InlineData("10+5-s", "5.00", "10.00 + |5.00 - |5.00 S ")]
    public void Hp10ArithmeticRules(string keys, string display, string tape)
    {
        // The bare HP10 has no device or switches. Each character goes through Characters, Find
        // and Function to a key function, and an unknown character makes a ! throw.
        var hp10 = new HP10();
        foreach (var c in keys)
            hp10.Press(HP10Keyboard.Function(HP10Keyboard.Find(HP10Keyboard.Characters[c])!.Code)!.Value);
        Assert.Equal(display, hp10.DisplayText);
        // TakeOutput returns the lines printed since the object was made, which for this fresh
        // HP10 is the whole tape.
        Assert.Equal(tape, string.Join("|", hp10.TakeOutput().Select(l => l.Text)));
    }

    [Fact]
    public void Hp91KeysShowTheSwitchesAndPrintTheirCodes()
    {
        var hp91 = Device("hp91");
        hp91.Click(At(HP91Photo.PowerSwitchArea, 250));
        hp91.Click(At(HP91Photo.PrinterSwitchArea, 340));
        hp91.Click(At(HP91Photo.AngleSwitchArea, 340));
        hp91.KeyDown(hp91.KeyForChar('5')!.Value);
        hp91.KeyUp();
        // Power at x 250, printer and angle at x 340: the key code is shown together with the
        // switch settings and also printed.
        Drive.RunUntil(hp91, () => Text(HP91.DisplayCells), " 00000000006 41");
        RunUntilPrinted(hp91, HP91.Paper, "41");

        hp91.Click(At(HP91Photo.PrinterSwitchArea, 410));
        hp91.Click(At(HP91Photo.AngleSwitchArea, 410));
        // x 410 moves the printer switch to All and the angle switch to Grd.
        Assert.Equal((ValbeVio.HP91.PrinterMode.All, AngleMode.Grd), (HP91.PrinterMode, HP91.AngleMode));
        hp91.KeyDown(hp91.KeyForChar('5')!.Value);
        hp91.KeyUp();
        Drive.RunUntil(hp91, () => Text(HP91.DisplayCells), " 00000000000 41");
        hp91.Click(At(HP91Photo.AngleSwitchArea, 450));
        hp91.KeyDown(hp91.KeyForChar('5')!.Value);
        hp91.KeyUp();
        // Only the angle switch changed before this press, and one display digit changed with it,
        // so the ROM reads that switch.
        Drive.RunUntil(hp91, () => Text(HP91.DisplayCells), " 00000000001 41");
        Assert.EndsWith("41\n", Log("HP91Printer.txt"));

        // x 160 on the power switch turns it off and blanks all fifteen cells.
        hp91.Click(At(HP91Photo.PowerSwitchArea, 160));
        Assert.Equal("               ", Text(HP91.DisplayCells));
    }

    [Fact]
    public void Hp91PaperButtonAdvancesScrollAndTearOff()
    {
        var hp91 = Device("hp91");
        hp91.Click(At(HP91Photo.PowerSwitchArea, 250));
        // The paper button is the last key, and its rectangle is PaperButton. PaperAdvance follows
        // it exactly while it is held.
        var (button, rect) = hp91.Keys.Last();
        Assert.Equal(HP91Photo.PaperButton, rect);
        hp91.KeyDown(button);
        Assert.True(HP91.PaperAdvance);
        hp91.KeyUp();
        Assert.False(HP91.PaperAdvance);

        foreach (var c in "1234567890")
        {
            hp91.KeyDown(hp91.KeyForChar(c)!.Value);
            hp91.KeyUp();
            Drive.RunFor(hp91, 0.02);
        }
        RunUntilPrinted(hp91, HP91.Paper, "84");
        // x 800 lies on the HP-91's paper, so one notch scrolls it by exactly one line.
        Assert.True(hp91.Scroll(new PointF(800, 100), 1));
        Assert.Equal(1f, (float)RunningApp.Field(hp91, "paperScroll"));
        Drive.Choose(hp91, Strings.TearOffPaper);
        Assert.Empty(HP91.Paper);

        hp91.KeyDown(button);
        // With the paper torn off, the first blank line the held button prints becomes the newest
        // line.
        RunUntilPrinted(hp91, HP91.Paper, " ");     // held, the button advances the paper by blank lines
        Assert.EndsWith("\n \n", Log("HP91Printer.txt"));
        hp91.KeyUp();
    }

    [Fact]
    public void Hp91SwitchesAndPaperAreKeptAtClose()
    {
        AppSettings.Shared.Update(s => s.ModelId = "hp91");
        using (var app = new RunningApp(FamilyKind.Topcat))
            app.On(form => Family.Find("hp91").Click(At(HP91Photo.PrinterSwitchArea, 450)));

        // The state for hp91 is stored in settings.json as a JSON string inside the state object,
        // so it is parsed a second time to read PrinterMode.
        var state = JsonDocument.Parse(JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json")))
            .RootElement.GetProperty("state").GetProperty("state.hp91").GetString()!).RootElement;
        Assert.Equal((int)ValbeVio.HP91.PrinterMode.Norm, state.GetProperty("PrinterMode").GetInt32());
    }
}
