using System.Text.Json;
using ValbeVio.WinForms;
using ValbeVio.Woodstock;

namespace ValbeVio.Tests;

/// <summary>The Woodstock family's jobs, on the stand-in ROMs, through the devices the program creates.</summary>
public class WoodstockTests
{
    private static Device Device(string id)
    {
        Family.Configure([FamilyKind.Woodstock]);
        var device = Family.Find(id);
        device.IsActive = true;
        var calc = Calculator(device);
        calc.SetPower(true);
        calc.SetModeSwitch(CalculatorModel.With(id).ModeSwitchStartsRight);
        RunFor(calc, 0.05);
        return device;
    }

    private static MicrocodeCalculator Calculator(Device device) => MicrocodeBank.Shared[CalculatorModel.With(device.Id)];

    private static string Display(Device device) => new(Calculator(device).DisplayCells.Select(c => c.Char).ToArray());

    private static void RunFor(MicrocodeCalculator calc, double seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            calc.Tick();
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs the calculator in real time until its display reads <paramref name="expected"/>.</summary>
    private static void RunUntil(Device device, string expected)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (Display(device) != expected && clock.Elapsed.TotalSeconds < 5)
        {
            device.Tick();
            Thread.Sleep(5);
        }
        Assert.Equal(expected, Display(device));
    }

    /// <summary>Presses and releases a key, and gives the ROM time to wait for the next one.</summary>
    private static void Tap(Device device, int code, string shows)
    {
        device.KeyDown(code);
        RunUntil(device, shows);
        device.KeyUp();
        RunFor(Calculator(device), 0.05);
    }

    private static PointF Center(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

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
        foreach (var device in new[] { hp25c, hp25 })
        {
            Calculator(device).LoadProgram(new CalculatorProgram(1, "Area", Area, null));
            Tap(device, 7, "100000000062");
            device.Click(Center(Photo.PowerSwitchArea));
            Assert.Equal("            ", Display(device));
            device.Click(Center(Photo.PowerSwitchArea));
            RunUntil(device, "000000000000");
        }
        Assert.Equal(Area, Calculator(hp25c).ReadProgram());
        Assert.Empty(Calculator(hp25).ReadProgram());

        MicrocodeBank.Shared.SaveContinuousMemory();
        Assert.Equal(Area, new MicrocodeCalculator(CalculatorModel.Hp25c).ReadProgram());
    }

    [Fact]
    public void TheModeSwitchReachesTheRomAsStatusBit3()
    {
        var hp25 = Device("hp25");
        hp25.Animate(1);
        hp25.Click(Center(Photo.ModeSwitchArea));
        Assert.True(hp25.Animate(0.01));
        Tap(hp25, 7, "000000000062");
        hp25.Click(Center(Photo.ModeSwitchArea));
        Tap(hp25, 8, "100000000061");

        var hp27 = Device("hp27");
        hp27.Animate(1);
        hp27.Click(Center(Photo.ModeSwitchArea));
        Assert.False(hp27.Animate(0.01));
        Tap(hp27, 7, "000000000062");
    }

    [Fact]
    public void TheLpsChordsShowTextBeepOrReplayTheirKeys()
    {
        var beeps = 0;
        var lp = Device("hp25lp");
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
        Assert.Equal(1, beeps);

        lp.KeyDown(15);
        lp.KeyUp();
        Tap(lp, 7, "100000000062");
    }

    /// <summary>Clicks the context menu entry at the end of <paramref name="path"/>.</summary>
    private static void Choose(Device device, params string[] path)
    {
        using var menu = new ContextMenuStrip();
        device.AddMenuItems(menu.Items, null!);
        var items = menu.Items;
        ToolStripMenuItem? item = null;
        foreach (var text in path)
        {
            item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
            items = item.DropDownItems;
        }
        item!.PerformClick();
    }

    /// <summary>Answers the next dialog: types <paramref name="name"/> into the name dialog, or confirms a message.</summary>
    private static Task Answer(string? name = null) => Task.Run(() =>
    {
        var dialog = RunningApp.WaitFor(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal));
        dialog.Invoke(() =>
        {
            if (name is not null) ((TextBox)RunningApp.Field(dialog, "name")).Text = name;
            dialog.DialogResult = DialogResult.OK;
        });
    });

    [Fact]
    public void ProgramsLoadFromTheLibrariesAndSaveLoadAndDelete()
    {
        var hp29c = Device("hp29c");
        var calc = Calculator(hp29c);
        var file = Path.Combine(AppSettings.Folder, "HP29", "HP29Programs.txt");

        Choose(hp29c, "Load application", "1  Circle area");
        Assert.Equal([0x32, 0x3A, 0x1D], calc.ReadProgram());

        var answered = Answer("Area");
        Choose(hp29c, "Save program", "New …");
        answered.Wait();
        Assert.Contains("NAME Area", File.ReadAllText(file));

        Choose(hp29c, "Load application", "2  Hypotenuse");
        answered = Answer("Hypotenuse");
        Choose(hp29c, "Save program", "1  Area");
        answered.Wait();
        calc.LoadProgram(new CalculatorProgram(0, "", [], null));
        Choose(hp29c, "Load program", "1  Hypotenuse");
        Assert.Equal([0x32, 0x4A, 0x32, 0x1C, 0x22], calc.ReadProgram());

        calc.LoadProgram(new CalculatorProgram(0, "", [], null));
        answered = Answer();
        Choose(hp29c, "Save program", "1  Hypotenuse");
        answered.Wait();
        Assert.DoesNotContain("PROGRAM", File.ReadAllText(file));
        Assert.Equal(["Load application", "Load program", "Save program", Strings.ShowFolder],
            MenuTexts(hp29c));
        Assert.Empty(MenuTexts(Device("hp27")));
    }

    private static string[] MenuTexts(Device device)
    {
        using var menu = new ContextMenuStrip();
        device.AddMenuItems(menu.Items, null!);
        return menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();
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
        var key = Point.Round(app.On(form =>
            ((CalculatorRenderer)RunningApp.Field(form, "renderer")).ToPixels(Center(Photo.KeyRect(3, 1)))));

        Assert.Empty(LabelKeysAfter("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0)));
        Assert.Equal([7], LabelKeysAfter("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, key.X, key.Y, 0)));
        Assert.Equal(CalculatorModel.Hp25BlueLabels.Keys.OrderBy(k => k),
            LabelKeysAfter("OnKeyDown", new KeyEventArgs(Keys.ControlKey | Keys.Control)).OrderBy(k => k));
    }

    [Fact]
    public void ContinuousMemoryIsSavedWhenTheWindowCloses()
    {
        AppSettings.Shared.Update(s => s.ModelId = "hp25c");
        using (var app = new RunningApp(FamilyKind.Woodstock))
            app.On(_ => MicrocodeBank.Shared[CalculatorModel.Hp25c].LoadProgram(new CalculatorProgram(1, "Area", Area, null)));

        var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json")));
        var ram = Convert.FromBase64String(settings.RootElement.GetProperty("ram").GetProperty("ram.hp25c").GetString()!);
        Assert.Equal(Area, new[] { ram[9 * 7 + 6], ram[9 * 7 + 5], ram[9 * 7 + 4] });
    }
}
