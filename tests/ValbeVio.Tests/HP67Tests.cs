/*
 * Drives the HP-67 through one shared calculator instance. Each test first calls Device(), which
 * configures a family holding only the HP-67, activates it, turns power and run mode on and runs
 * it briefly. The tests then tap keys, click switch areas on the photo or pick menu items through
 * the Drive helpers, and check the display text, the program, the state registers or the files
 * written under AppSettings.Folder. The last tests cover the Woodstock "all" variant and the text
 * form of data registers, which need no running device.
 */
using ValbeVio.HP67;
using ValbeVio.WinForms;
using Photo = ValbeVio.HP67.Photo;

namespace ValbeVio.Tests;

/// <summary>The HP-67's jobs on its stand-in ROM, and the Woodstock family's "all" variant.</summary>
public class HP67Tests
{
    /// <summary>
    /// Every test drives this one instance, so a program, data set or mode left by one call is
    /// still there for the next unless a test loads over it.
    /// </summary>
    private static readonly HP67Calculator Calc = HP67Calculator.Shared;

    /// <summary>
    /// Configure must run before Find can return the HP-67. Power and run mode are set on the
    /// calculator before the short RunFor, so the ROM has started before the first tap.
    /// </summary>
    private static Device Device()
    {
        Family.Configure([FamilyKind.HP67]);
        var device = Family.Find("hp67");
        device.IsActive = true;
        Calc.SetPower(true);
        Calc.SetRunMode(true);
        Drive.RunFor(device, 0.05);
        return device;
    }

    /// <summary>
    /// Joins the Char of each display cell in order into one string. Tap passes it to Drive as the
    /// value to poll.
    /// </summary>
    private static string Display() => new(Calc.DisplayCells.Select(c => c.Char).ToArray());

    private static void Tap(Device device, int code, string shows) => Drive.Tap(device, code, Display, shows);

    [Fact]
    public void KeysReachTheCpuWithTheirCodes()
    {
        var hp67 = Device();
        // KeyForChar and KeyForKey return nullable codes. The ! makes the test throw at once if a
        // character or key has no mapping.
        Tap(hp67, hp67.KeyForChar('7')!.Value, "000000000062");
        Tap(hp67, hp67.KeyForKey(Keys.Enter)!.Value, "0000000000P3");
        Tap(hp67, hp67.KeyForKey(Keys.Back)!.Value, "0000000000P0");
        Tap(hp67, hp67.KeyForChar('A')!.Value, "0000000000F4");
        // Single fails unless exactly one photo key carries the R/S code. Its rectangle must then
        // match the keyboard table's.
        var (code, rect) = hp67.Keys.Single(k => k.Code == Keyboard.Find("R/S")!.Code);
        Assert.Equal(Keyboard.Find("R/S")!.Rect, rect);
        Tap(hp67, code, "000000000090");
        // LabelKeys must equal, in keyboard order, the codes of exactly those keys whose label is
        // in HLabels.
        Assert.Equal(Keyboard.Keys.Where(k => Keyboard.HLabels.ContainsKey(k.Label)).Select(k => k.Code), hp67.LabelKeys);
    }

    [Fact]
    public void PowerOffBlanksAndLosesTheProgram_PowerOnRestarts()
    {
        var hp67 = Device();
        // Loads a nonempty program so the power-off below can show that the program is dropped.
        Calc.LoadProgram(new CalculatorProgram(1, "", [0xFA, 0x02], null!, new ProgramState()));
        // The first click turns power off. The display goes to twelve blanks and ReadProgram
        // returns null rather than an empty array.
        hp67.Click(Drive.Center(Photo.PowerSwitchArea));
        Assert.Equal(new string(' ', 12), Display());
        Assert.Null(Calc.ReadProgram());
        hp67.Click(Drive.Center(Photo.PowerSwitchArea));
        // After power comes back, the ROM must reach the all-zero display. The program then reads
        // as empty, not null, which tells "on with no program" apart from "off".
        Drive.RunUntil(hp67, Display, "000000000000");
        Assert.Empty(Calc.ReadProgram());
    }

    [Fact]
    public void WPrgmReachesTheRomAsTheRunMode()
    {
        var hp67 = Device();
        hp67.Click(Drive.Center(Photo.ModeSwitchArea));
        Assert.False(Calc.RunMode);
        // Animate returning true shows the switch change left something to redraw.
        Assert.True(hp67.Animate(0.01));
        // The same key code is tapped in both modes and only the display's leading digit differs,
        // so the mode switch reaches the ROM.
        Tap(hp67, 0x62, "100000000062");
        hp67.Click(Drive.Center(Photo.ModeSwitchArea));
        Tap(hp67, 0x62, "000000000062");
    }

    [Fact]
    public void TheCardReaderLoadsAndSavesProgramsWithTheirState()
    {
        var hp67 = Device();
        var file = Path.Combine(AppSettings.Folder, "HP67", "HP67Programs.txt");
        // Deleting the program file first makes the first saved entry number 1, which the later
        // menu choices ("1  Area", "1  Hypotenuse") rely on.
        if (File.Exists(file)) File.Delete(file);

        Drive.Choose(hp67, Strings.LoadApplication, "1  Circle area");
        Assert.Equal([0xFA, 0x02, 0x48, 0x39, 0x0E], Calc.ReadProgram());
        Assert.Equal(["DEG", "FIX 2"], Calc.ReadState()!.Lines);
        Drive.Save(hp67, Strings.New, "Area");
        Assert.Contains("001  31 25 11 LBL A", File.ReadAllText(file));
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1)); // changed on disk, then briefly locked
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => UserPrograms.Shared.Save([0xFA], "Lost", null, new ProgramState(), HP67Calculator.ProgramMemory));
        Drive.Choose(hp67, Strings.LoadApplication, "2  Hypotenuse");
        // Saving over "1  Area" replaces that entry. Clearing the program and loading "1
        // Hypotenuse" back then proves both the bytes and the FIX 4 state were stored with it.
        Drive.Save(hp67, "1  Area", "Hypotenuse");
        Calc.LoadProgram(new CalculatorProgram(0, "", [], null!, new ProgramState()));
        Drive.Choose(hp67, Strings.LoadProgram, "1  Hypotenuse");
        Assert.Equal(7, Calc.ReadProgram()!.Length);
        Assert.Equal(["DEG", "FIX 4"], Calc.ReadState()!.Lines);

        Calc.LoadProgram(new CalculatorProgram(0, "", [], null!, new ProgramState()));
        // With an empty program, answering Yes to the save prompt leaves no PROGRAM entry in the
        // file.
        Drive.Save(hp67, "1  Hypotenuse", result: DialogResult.Yes);
        Assert.DoesNotContain("PROGRAM", File.ReadAllText(file));
    }

    [Fact]
    public void TheCardReaderLoadsAndSavesData()
    {
        var hp67 = Device();
        var file = Path.Combine(AppSettings.Folder, "HP67", UserData.FileName);
        if (File.Exists(file)) File.Delete(file);
        // Only registers 0 and 25 are nonzero, so the file line for register 25 and the round trip
        // can be checked against a known set.
        var registers = Enumerable.Range(0, DataRegisters.Count).Select(_ => DataRegisters.Zero).ToArray();
        registers[0] = DataRegisters.RegisterFromText("42")!;
        registers[25] = DataRegisters.RegisterFromText("-1.5")!;
        Calc.LoadData(new DataSet(0, "", registers, null));

        Drive.Save(hp67, Strings.New, "Answer", Strings.SaveData);
        Assert.Contains("25  -1.5", File.ReadAllText(file));
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1)); // changed on disk, then briefly locked
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => UserData.Shared.Save(registers, "Lost", null));
        Calc.LoadData(new DataSet(0, "", Enumerable.Range(0, DataRegisters.Count).Select(_ => DataRegisters.Zero).ToArray(), null));
        Drive.Choose(hp67, Strings.LoadData, "1  Answer");
        // Registers were zeroed before loading, so equality shows every register came back from
        // the file.
        Assert.Equal(registers, Calc.ReadData());

        Calc.LoadData(new DataSet(0, "", Enumerable.Range(0, DataRegisters.Count).Select(_ => DataRegisters.Zero).ToArray(), null));
        // Saving an all-zero set over "1  Answer" and answering Yes leaves no DATA entry in the
        // file.
        Drive.Save(hp67, "1  Answer", menu: Strings.SaveData, result: DialogResult.Yes);
        Assert.DoesNotContain("DATA", File.ReadAllText(file));
    }

    [Fact]
    public void TheCardSlotLoadsInRunAndSavesInWPrgm_ShowFolderMakesTheFolder()
    {
        var hp67 = Device();
        var slot = Drive.Center(Photo.CardSlotArea);
        // In run mode the card slot offers only the three loads. After switching to W/PRGM it
        // offers only the two saves, and a point outside the slot gives no menu.
        Assert.Equal([Strings.LoadApplication, Strings.LoadProgram, Strings.LoadData], hp67.SpecialMenu(slot, null!)!.Select(i => i.Text));
        Calc.SetRunMode(false);
        Assert.Equal([Strings.SaveProgram, Strings.SaveData], hp67.SpecialMenu(slot, null!)!.Select(i => i.Text));
        Assert.Null(hp67.SpecialMenu(new PointF(10, 1500), null!));

        // Removing the whole settings folder checks that ShowFolder recreates it together with the
        // bundled HP67Math.txt.
        Directory.Delete(AppSettings.Folder, recursive: true);
        Drive.Choose(hp67, Strings.ShowFolder);
        Assert.True(File.Exists(Path.Combine(AppSettings.Folder, "HP67", "HP67Math.txt")));
    }

    [Fact]
    public void WoodstockAllShowsTheOthersToo_AndSavesTheirMemoriesAtClose()
    {
        // Removing both state keys before the app starts means their presence afterwards can only
        // come from the save at close.
        AppSettings.Shared.Update(s =>
        {
            s.ModelId = "hp67";
            s.State.Remove("state.hp19c");
            s.State.Remove("state.hp10");
        });
        // Disposing the running app closes its window, which is when the other models' memories
        // are written to settings.json.
        using (var app = new RunningApp(FamilyKind.WoodstockAll))
        {
            var family = Assert.Single(Family.All);
            Assert.Equal("Woodstock", family.Name);
            Assert.Equal(["hp21", "hp22", "hp25", "hp25c", "hp25lp", "hp27", "hp29c", "hp19c", "hp67", "hp10"], family.Devices.Select(d => d.Id));
            Assert.Equal("hp67", app.Shown.Id);
        }
        var settings = File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json"));
        Assert.Contains("state.hp19c", settings);
        Assert.Contains("state.hp10", settings);
    }

    [Theory]
    [InlineData("42", "42")]
    [InlineData("-1.5", "-1.5")]
    [InlineData("0.00012", "0.00012")]
    [InlineData("12345678901", "1.23456789 E10")]
    [InlineData("9.9999999999", "10")]
    [InlineData("1.5E-12", "1.5 E-12")]
    [InlineData("0", "0")]
    public void DataRegistersReadAndWriteNumbers(string text, string written)
    {
        // Text goes to a register and back. For example, 12345678901 comes back as "1.23456789
        // E10" with nine mantissa digits, and 9.9999999999 rounds up to "10".
        Assert.Equal(written, DataRegisters.TextOf(DataRegisters.RegisterFromText(text)!));
    }

    [Fact]
    public void DataRegistersRejectBadNumbersAndMapToRam()
    {
        Assert.All(new[] { "1..2", "1E100", "abc", "", "1E12345" }, t => Assert.Null(DataRegisters.RegisterFromText(t)));
        // The six sample registers map as follows: 0 and 9 keep their numbers, 10 and 19 go to 48
        // and 57, and 20 and 25 go to 10 and 15.
        Assert.Equal([0, 9, 48, 57, 10, 15], new[] { 0, 9, 10, 19, 20, 25 }.Select(DataRegisters.RamRegister));
        // The first set carries the UnknownRegister error for "30", yet register 0 still reads 7,
        // so lines parsed before a bad line are kept. The second set's error names register 1 and
        // its text "z".
        var sets = DataFile.Parse("HP67\nDATA 1\nNAME x\n00 7\n30 1\nEND\nDATA 2\nNAME y\n01 z\nEND\n");
        Assert.Equal(Strings.UnknownRegister("30"), sets[0].Error);
        Assert.Equal(Strings.InvalidNumber(1, "z"), sets[1].Error);
        Assert.Equal("7", DataRegisters.TextOf(sets[0].Registers[0]));
    }
}
