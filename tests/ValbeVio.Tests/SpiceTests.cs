using ValbeVio.Spice;
using ValbeVio.WinForms;

namespace ValbeVio.Tests;

/// <summary>The Spice family's jobs, on the stand-in ROMs, through the devices the program creates.</summary>
public class SpiceTests
{
    private static Device Device(string id)
    {
        Family.Configure([FamilyKind.Spice]);
        var device = Family.Find(id);
        device.IsActive = true;
        var calc = Calculator(device);
        calc.SetPower(true);
        calc.SetModeSwitch(true);
        Drive.RunFor(device, 0.05);
        return device;
    }

    private static SpiceCalculator Calculator(Device device) => SpiceBank.Shared[CalculatorModel.All.Single(m => m.Id == device.Id)];

    private static string Display(Device device) => new(Calculator(device).Display.Cells.Select(c => c.Char).ToArray());

    private static void Tap(Device device, int code, string shows) => Drive.Tap(device, code, () => Display(device), shows);

    [Fact]
    public void AModelChosenFromTheMenuIsShown()
    {
        AppSettings.Shared.Update(s => s.ModelId = "hp31e");
        using var app = new RunningApp(FamilyKind.Spice);
        Assert.Equal("hp31e", app.Shown.Id);

        app.ChooseFromMenu("Model", "HP-34C");

        RunningApp.WaitFor(() => app.Shown.Id == "hp34c");
    }

    [Fact]
    public void KeysReachTheCpuWithTheirCodes()
    {
        var hp31e = Device("hp31e");
        Tap(hp31e, hp31e.KeyForChar('7')!.Value, "00000000r2");
        Tap(hp31e, hp31e.KeyForChar('.')!.Value, "0000000041");
        Tap(hp31e, hp31e.KeyForChar('x')!.Value, "0000000094");
        Tap(hp31e, hp31e.KeyForKey(Keys.Enter)!.Value, "0000000073");
        var (code, rect) = hp31e.Keys.Single(k => k.Code == 63);
        Assert.Equal(Photo.KeyRect(6, 3), rect);
        Tap(hp31e, code, "0000000040");
        Assert.True(Calculator(hp31e).Display.Cells[0].Point);
    }

    [Fact]
    public void ThePowerKnobBlanksAndRestarts()
    {
        var hp32e = Device("hp32e");
        Tap(hp32e, 0, "0000000034");
        hp32e.Click(Drive.Center(Photo.PowerSwitchArea));
        Assert.Equal("          ", Display(hp32e));
        Assert.True(hp32e.Animate(0.01));
        hp32e.Click(Drive.Center(Photo.PowerSwitchArea));
        Drive.RunUntil(hp32e, () => Display(hp32e), "0000000000");
    }

    [Fact]
    public void TheModeKnobReachesTheRomAsStatusBit3()
    {
        var hp33e = Device("hp33e");
        Tap(hp33e, 0, "1000000034");
        hp33e.Click(Drive.Center(Photo.ModeSwitchArea));
        Tap(hp33e, 0, "0000000034");

        var hp31e = Device("hp31e");
        hp31e.Click(Drive.Center(Photo.ModeSwitchArea));
        Assert.True(Calculator(hp31e).ModeSwitchRight);
        Tap(hp31e, 0, "0000000034");
    }

    [Fact]
    public void TheDecimalCommaIsToggledFromTheMenu()
    {
        var hp38c = Device("hp38c");
        var before = AppSettings.Shared.State.ContainsKey("spice.european");
        Drive.Choose(hp38c, Strings.DecimalComma);
        Assert.NotEqual(before, AppSettings.Shared.State.ContainsKey("spice.european"));
        Assert.NotEqual(before, Drive.MenuItems(hp38c).Single(i => i.Text == Strings.DecimalComma).Checked);
        Drive.Choose(hp38c, Strings.DecimalComma);
        Assert.Equal(before, AppSettings.Shared.State.ContainsKey("spice.european"));
    }

    [Theory]
    [InlineData("hp33e", "HP33", "1  Circle area", new byte[] { 0xC0, 0xCA, 0xAE })]
    [InlineData("hp33c", "HP33", "2  Hypotenuse", new byte[] { 0xC0, 0x8D, 0xC0, 0xAD, 0xB0 })]
    [InlineData("hp34c", "HP34", "1  Circle area", new byte[] { 0x3D, 0x4A, 0xCF, 0x27 })]
    [InlineData("hp38e", "HP38", "1  Double", new byte[] { 0xBE, 0xA9 })]
    [InlineData("hp38c", "HP38", "2  Average", new byte[] { 0xA9, 0x2F, 0xD9 })]
    public void EachLayoutLoadsSavesReloadsAndDeletes(string id, string folder, string application, byte[] steps)
    {
        var device = Device(id);
        var calc = Calculator(device);
        var file = Path.Combine(AppSettings.Folder, folder, folder + "Programs.txt");
        if (File.Exists(file)) File.Delete(file);

        Drive.Choose(device, Strings.LoadApplication, application);
        Assert.Equal(steps, calc.ReadProgram());
        Drive.Save(device, Strings.New, "First");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1)); // changed on disk, then briefly locked
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.DoesNotContain(Drive.MenuItems(device).Single(i => i.Text == Strings.LoadProgram).DropDownItems.Cast<ToolStripItem>(),
                i => i.Text == "1  First");
        Drive.Save(device, "1  First", "Kept");
        calc.LoadProgram(new CalculatorProgram(0, "", [], null));
        Assert.Empty(calc.ReadProgram());
        Drive.Choose(device, Strings.LoadProgram, "1  Kept");
        Assert.Equal(steps, calc.ReadProgram());

        calc.LoadProgram(new CalculatorProgram(0, "", [], null));
        Drive.Save(device, "1  Kept");
        Assert.DoesNotContain("PROGRAM", File.ReadAllText(file));
    }

    [Fact]
    public void ShowFolderMakesTheProgramFolders()
    {
        Directory.Delete(AppSettings.Folder, recursive: true);
        Drive.Choose(Device("hp34c"), Strings.ShowFolder);
        foreach (var library in new[] { "HP33/HP33Math.txt", "HP34/HP34Math.txt", "HP38/HP38CMath.txt" })
            Assert.True(File.Exists(Path.Combine(AppSettings.Folder, library)), library);
    }

    [Theory]
    [InlineData("hp33c", true)]
    [InlineData("hp34c", true)]
    [InlineData("hp38c", true)]
    [InlineData("hp33e", false)]
    public void ContinuousMemoryKeepsTheProgramAcrossPowerOffAndRestart(string id, bool kept)
    {
        var device = Device(id);
        var calc = Calculator(device);
        var program = ProgramLibrary.Collections(calc.Model.ProgramMemory)[0].Programs[0];
        calc.LoadProgram(program);

        device.Click(Drive.Center(Photo.PowerSwitchArea));
        device.Click(Drive.Center(Photo.PowerSwitchArea));
        SpiceBank.Shared.SaveContinuousMemory();

        var expected = kept ? calc.ReadProgram()! : [];
        Assert.Equal(kept, expected.Length > 0);
        Assert.Equal(expected, new SpiceCalculator(calc.Model).ReadProgram());
    }
}
