using System.Text.Json;
using ValbeVio.WinForms;
using ValbeVio.Woodstock;

namespace ValbeVio.Tests;

/// <summary>The Woodstock family's jobs, on the stand-in ROMs, through the devices the program creates.</summary>
public class WoodstockTests
{
    /// <summary>
    /// The calculator is powered, its mode switch is set to the model's starting side, and it runs
    /// briefly, so the first tap meets a running ROM.
    /// </summary>
    private static Device Device(string id)
    {
        Family.Configure([FamilyKind.Woodstock]);
        var device = Family.Find(id);
        device.IsActive = true;
        var calc = Calculator(device);
        calc.SetPower(true);
        calc.SetModeSwitch(CalculatorModel.With(id).ModeSwitchStartsRight);
        Drive.RunFor(device, 0.05);
        return device;
    }

    /// <summary>
    /// Calculators live in the shared bank keyed by model, so a second Device call with the same id
    /// reaches the same calculator and RAM.
    /// </summary>
    private static MicrocodeCalculator Calculator(Device device) => MicrocodeBank.Shared[CalculatorModel.With(device.Id)];

    private static string Display(Device device) => new(Calculator(device).DisplayCells.Select(c => c.Char).ToArray());

    private static void Tap(Device device, int code, string shows) => Drive.Tap(device, code, () => Display(device), shows);

    private static void RunUntil(Device device, string shows) => Drive.RunUntil(device, () => Display(device), shows);

    /// <summary>
    /// These three step bytes are checked again in RAM, at register 9, digits 6, 5 and 4.
    /// </summary>
    private static readonly byte[] Area = [0xB2, 0xE4, 0xF2];

    [Fact]
    public void KeysReachTheCpuWithTheirCodes()
    {
        var hp25 = Device("hp25");
        Tap(hp25, hp25.KeyForChar('7')!.Value, "100000000062");
        Tap(hp25, hp25.KeyForChar('+')!.Value, "1000000000r3");
        Tap(hp25, hp25.KeyForChar('f')!.Value, "1000000000F0");
        Tap(hp25, hp25.KeyForKey(Keys.Enter)!.Value, "1000000000P3");
        Tap(hp25, hp25.KeyForKey(Keys.Back)!.Value, "1000000000P4");
        // Key 9 is found by its code, and its rectangle is in photo coordinates.
        var (code, rect) = hp25.Keys.Single(k => k.Code == 9);
        Assert.Equal(new RectangleF(214, 297, 39, 30), rect);
        Tap(hp25, code, "100000000060");
        var hp21 = Device("hp21");
        Tap(hp21, hp21.KeyForChar('7')!.Value, "000000000063");
    }

    [Fact]
    public void PowerOffBlanks_PowerOnRestarts_ContinuousMemoryKeepsTheRam()
    {
        var hp25c = Device("hp25c");
        var hp25 = Device("hp25");
        // Both models get the same steps. Afterwards only the HP-25C still holds the program, and
        // the HP-25 reads back empty.
        foreach (var device in new[] { hp25c, hp25 })
        {
            Calculator(device).LoadProgram(new CalculatorProgram(1, "Area", Area, null));
            Tap(device, 7, "100000000062");
            device.Click(Drive.Center(Photo.PowerSwitchArea));
            // Twelve blanks means every display cell is dark while the power is off.
            Assert.Equal("            ", Display(device));
            device.Click(Drive.Center(Photo.PowerSwitchArea));
            RunUntil(device, "000000000000");
        }
        Assert.Equal(Area, Calculator(hp25c).ReadProgram());
        Assert.Empty(Calculator(hp25).ReadProgram());

        MicrocodeBank.Shared.SaveContinuousMemory();
        // A new calculator built after the save reads the program back, so the saved RAM reaches
        // new instances.
        Assert.Equal(Area, new MicrocodeCalculator(CalculatorModel.Hp25c).ReadProgram());
    }

    [Fact]
    public void TheModeSwitchReachesTheRomAsStatusBit3()
    {
        var hp25 = Device("hp25");
        // The animation is run to its end first, so the next short step measures only the switch
        // movement after the click.
        hp25.Animate(1);
        hp25.Click(Drive.Center(Photo.ModeSwitchArea));
        Assert.True(hp25.Animate(0.01));
        // The display's leading digit turns from 1 to 0 once the switch has moved.
        Tap(hp25, 7, "000000000062");
        hp25.Click(Drive.Center(Photo.ModeSwitchArea));
        Tap(hp25, 8, "100000000061");

        var hp27 = Device("hp27");
        hp27.Animate(1);
        hp27.Click(Drive.Center(Photo.ModeSwitchArea));
        Assert.False(hp27.Animate(0.01));
        Tap(hp27, 7, "000000000062");
    }

    [Fact]
    public void TheLpsChordsShowTextBeepOrReplayTheirKeys()
    {
        var beeps = 0;
        var lp = Device("hp25lp");
        // Beep is replaced after the device starts, so only the chords below are counted.
        MicrocodeCalculator.Beep = () => beeps++;

        lp.KeyDown(15);
        lp.KeyUp();
        lp.KeyDown(13);
        lp.KeyUp();
        lp.KeyDown(1);
        lp.KeyUp();
        Assert.Equal("HP-25 LP    ", Display(lp));
        lp.KeyDown(34);
        lp.KeyUp();

        lp.KeyDown(15);
        lp.KeyUp();
        lp.KeyDown(25);
        lp.KeyUp();
        // The key 15 then key 25 chord beeps exactly once.
        Assert.Equal(1, beeps);

        lp.KeyDown(15);
        lp.KeyUp();
        // After key 15, a plain key still reaches the CPU with its own code.
        Tap(lp, 7, "100000000062");
    }

    [Fact]
    public void ProgramsLoadFromTheLibrariesAndSaveLoadAndDelete()
    {
        var hp29c = Device("hp29c");
        var calc = Calculator(hp29c);
        var file = Path.Combine(AppSettings.Folder, "HP29", "HP29Programs.txt");

        Drive.Choose(hp29c, Strings.LoadApplication, "1  Circle area");
        Assert.Equal([0x32, 0x3A, 0x1D], calc.ReadProgram());
        Drive.Save(hp29c, Strings.New, "Area");
        Assert.Contains("NAME Area", File.ReadAllText(file));
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1)); // changed on disk, then briefly locked
        // FileShare.None keeps Save from writing, so it has to throw instead of dropping the
        // program.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => UserPrograms.Shared.Save([0x32], "Lost", null, CalculatorModel.Hp29ProgramMemory));

        Drive.Choose(hp29c, Strings.LoadApplication, "2  Hypotenuse");
        Drive.Save(hp29c, "1  Area", "Hypotenuse");
        // Memory is emptied first, so the read below shows only the program just loaded.
        calc.LoadProgram(new CalculatorProgram(0, "", [], null));
        Drive.Choose(hp29c, Strings.LoadProgram, "1  Hypotenuse");
        Assert.Equal([0x32, 0x4A, 0x32, 0x1C, 0x22], calc.ReadProgram());

        calc.LoadProgram(new CalculatorProgram(0, "", [], null));
        // Saving an empty program over an entry removes it from the file.
        Drive.Save(hp29c, "1  Hypotenuse");
        Assert.DoesNotContain("PROGRAM", File.ReadAllText(file));
        Assert.Empty(Drive.MenuItems(Device("hp27")));
    }

    [Fact]
    public void ShowFolderMakesTheProgramFolders()
    {
        // The whole settings folder is deleted, so the files found afterwards come from ShowFolder
        // alone.
        Directory.Delete(AppSettings.Folder, recursive: true);
        Drive.Choose(Device("hp25"), Strings.ShowFolder);
        Assert.True(File.Exists(Path.Combine(AppSettings.Folder, "HP25", "HP25ApplicationsMath.txt")));
        Assert.True(File.Exists(Path.Combine(AppSettings.Folder, "HP29", "HP29CMath.txt")));
    }

    [Fact]
    public void CtrlShowsAllBlueLabels_HoverShowsOne()
    {
        AppSettings.Shared.Update(s =>
        {
            s.ModelId = "hp25";
            s.ShowKeyLabels = true;
        });
        using var app = new RunningApp(FamilyKind.Woodstock);
        // Each event and the labels it leaves are read in one go: the real pointer may leave the window meanwhile.
        int[] LabelKeysAfter(string handler, EventArgs e) => app.On(form =>
        {
            RunningApp.Call(form, handler, e);
            return ((IReadOnlyCollection<int>)RunningApp.Call(form, "LabelKeys")!).ToArray();
        });
        // The key centre is turned from photo into window pixels by the form's renderer. At
        // KeyRect(3, 1) the form reports key 7.
        var key = Point.Round(app.On(form =>
            ((CalculatorRenderer)RunningApp.Field(form, "renderer")).ToPixels(Drive.Center(Photo.KeyRect(3, 1)))));

        Assert.Empty(LabelKeysAfter("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0)));
        Assert.Equal([7], LabelKeysAfter("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, key.X, key.Y, 0)));
        // Both sides are sorted, so the order in which the labels are reported does not matter.
        Assert.Equal(CalculatorModel.Hp25BlueLabels.Keys.OrderBy(k => k),
            LabelKeysAfter("OnKeyDown", new KeyEventArgs(Keys.ControlKey | Keys.Control)).OrderBy(k => k));
    }

    [Fact]
    public void ContinuousMemoryIsSavedWhenTheWindowCloses()
    {
        AppSettings.Shared.Update(s => s.ModelId = "hp25c");
        // Disposing the app closes the window, and the closing writes the RAM into the settings.
        using (var app = new RunningApp(FamilyKind.Woodstock))
            app.On(_ => MicrocodeBank.Shared[CalculatorModel.Hp25c].LoadProgram(new CalculatorProgram(1, "Area", Area, null)));

        var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json")));
        var ram = Convert.FromBase64String(settings.RootElement.GetProperty("ram").GetProperty("ram.hp25c").GetString()!);
        // Register 9 starts at byte 63, so the first three steps sit at bytes 69, 68 and 67.
        Assert.Equal(Area, new[] { ram[9 * 7 + 6], ram[9 * 7 + 5], ram[9 * 7 + 4] });
    }
}
