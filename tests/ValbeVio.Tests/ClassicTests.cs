/*
 * Exercises the classic-family calculators end to end. Each test configures the family, finds a
 * device by id, powers it on and drives it through Drive's real-time ticks, key taps and
 * context-menu clicks. It then checks the display text, the shared ClassicCalculator state, files
 * under AppSettings.Folder, or the device's photo and ROM choice. Every device's calculator is
 * looked up in ClassicBank.Shared, so changes one test makes to it are visible to the tests after
 * it. Two tests work below the device: one on an ACT65 with a hand-built ROM, one on a
 * register-only IProcessor passed to ClassicCalculator.CellsFrom.
 */
using ValbeVio.Classic;
using ValbeVio.WinForms;
using CalculatorProgram = ValbeVio.Woodstock.CalculatorProgram;

namespace ValbeVio.Tests;

/// <summary>The classic family's jobs, on the stand-in ROMs, through the devices the program creates.</summary>
public class ClassicTests
{
    /// <summary>
    /// Configures only the classic family before the lookup. It then marks the device active,
    /// switches power on and runs 0.05 s of real time, so the calculator has already run before the
    /// first tap.
    /// </summary>
    private static Device Device(string id)
    {
        Family.Configure([FamilyKind.Classic]);
        var device = Family.Find(id);
        device.IsActive = true;
        Calculator(device).SetPower(true);
        Drive.RunFor(device, 0.05);
        return device;
    }

    /// <summary>
    /// Maps the device back to its calculator through the model with the same Id; Single throws if
    /// no model, or more than one, has that id.
    /// </summary>
    private static ClassicCalculator Calculator(Device device) => ClassicBank.Shared[CalculatorModel.All.Single(m => m.Id == device.Id)];

    /// <summary>
    /// Takes one character per display cell, so the string's length is the cell count: 15 in the
    /// power-switch test.
    /// </summary>
    private static string Display(Device device) => new(Calculator(device).DisplayCells.Select(c => c.Char).ToArray());

    /// <summary>
    /// Holds the key until the display reads shows, failing after 5 s. It then releases the key and
    /// runs 0.05 s more before the next tap.
    /// </summary>
    private static void Tap(Device device, int code, string shows) => Drive.Tap(device, code, () => Display(device), shows);

    private static int Code(int row, int column) => new KeyID(row, column).Code;

    [Fact]
    public void AModelChosenFromTheMenuIsShown()
    {
        // The saved model is HP-45 before the app starts, so choosing HP-65 is a real change that
        // WaitFor can observe.
        AppSettings.Shared.Update(s => s.ModelId = "hp45");
        using var app = new RunningApp(FamilyKind.Classic);
        app.ChooseFromMenu("Model", "HP-65");
        RunningApp.WaitFor(() => app.Shown.Id == "hp65");
        Assert.Equal(PhotoGeometry.ClassicHp65, app.Shown.Geometry);
    }

    [Fact]
    public void KeysReachTheCpuWithTheirCodes()
    {
        var hp45 = Device("hp45");
        Tap(hp45, hp45.KeyForChar('7')!.Value, " 0 000000052 00");
        Tap(hp45, hp45.KeyForKey(Keys.Return)!.Value, " 0 000000062 00");
        Tap(hp45, hp45.KeyForKey(Keys.Back)!.Value, " 0 000000056 00");
        Tap(hp45, hp45.KeyForChar('x')!.Value, " 0 000000014 00");
        // The key at row 0, column 4 must sit at the standard layout's rectangle for that
        // position, and tapping it must give the all-zero reading.
        var (code, rect) = hp45.Keys.Single(k => k.Code == Code(0, 4));
        Assert.Equal(KeyLayout.Standard.Rect(new KeyID(0, 4)), rect);
        Tap(hp45, code, " 0 000000000 00");
    }

    [Fact]
    public void PowerSwitchBlanksAndRestarts()
    {
        var hp70 = Device("hp70");
        Tap(hp70, Code(4, 1), " 0 000000052 00");
        // Clicking the power switch's centre blanks all 15 cells at once, and Animate(0.01) must
        // report that something is still moving.
        hp70.Click(Drive.Center(CalculatorModel.Hp70.PowerSwitchArea));
        Assert.Equal(new string(' ', 15), Display(hp70));
        Assert.True(hp70.Animate(0.01));
        // A second click powers the calculator on again; RunUntil gives it up to 5 s to restart.
        hp70.Click(Drive.Center(CalculatorModel.Hp70.PowerSwitchArea));
        Drive.RunUntil(hp70, () => Display(hp70), " 0 000000000 00");
    }

    [Theory]
    [InlineData("hp55", 0, " 0 100000052 00")]
    [InlineData("hp55", 1, " 1 000000052 00")]
    [InlineData("hp55", 2, " 0 000000052 00")]
    [InlineData("hp65", 0, " 1 000000052 00")]
    [InlineData("hp65", 1, " 0 000000052 00")]
    public void ModeSwitchPositionsReachTheRomAsStatusBits(string id, int position, string shows)
    {
        var device = Device(id);
        var model = CalculatorModel.All.Single(m => m.Id == id);
        var sw = model.ModeSwitch!;
        // Clicks the centre of the switch at the given position: the position's x from Positions
        // plus half the switch width. The calculator must report that position before the tap
        // checks the display.
        device.Click(new PointF(sw.Positions[position] + sw.Size.Width / 2, sw.Area.Y + sw.Area.Height / 2));
        Assert.Equal(position, Calculator(device).ModeSwitchPosition);
        Tap(device, Code(4, 1), shows);
        // Puts the switch back at Start because the calculator is shared with later tests.
        device.Click(new PointF(sw.Positions[sw.Start] + sw.Size.Width / 2, sw.Area.Y + sw.Area.Height / 2));
    }

    [Fact]
    public void TheHp35sEarlyAndLateVersionsSwitchRomAndPhoto()
    {
        var hp35 = Device("hp35");
        // The late version must switch both the photo and the ROM file named in MissingFile, and
        // must tick its own menu entry.
        Drive.Choose(hp35, Strings.Hp35Late);
        Assert.EndsWith("hp35b.png", hp35.ImagePath);
        Assert.Equal("HP35.obj", hp35.MissingFile);
        Tap(hp35, Code(4, 1), " 0 000000052 00");
        Assert.Contains(Drive.MenuItems(hp35), i => i.Text == Strings.Hp35Late && i.Checked);

        Drive.Choose(hp35, Strings.Hp35Early);
        Assert.EndsWith("hp35.png", hp35.ImagePath);
        Assert.Equal("HP35_202bug.obj", hp35.MissingFile);
        Assert.Null(Calculator(hp35).ReadProgram());
    }

    [Fact]
    public void Hp65ProgramsSaveOverwriteLoadAndDelete()
    {
        var hp65 = Device("hp65");
        var calc = Calculator(hp65);
        // Deleting the file first means the saved text holds only this test's entries.
        var file = Path.Combine(AppSettings.Folder, "HP65", "HP65Programs.txt");
        if (File.Exists(file)) File.Delete(file);
        calc.LoadProgram(new CalculatorProgram(1, "", [0x2B, 0x1E, 0x34], null));

        Drive.Save(hp65, Strings.New, "Seven");
        Assert.Contains("01  23       LBL", File.ReadAllText(file));
        calc.LoadProgram(new CalculatorProgram(1, "", [0x2B, 0x1C, 0x33], null));
        // Picking the existing entry "1  Seven" with the name Eight overwrites entry 1 rather than
        // adding a second one.
        Drive.Save(hp65, "1  Seven", "Eight");
        // Loading an empty program first proves that the later load restores the saved steps.
        calc.LoadProgram(new CalculatorProgram(1, "", [], null));
        Drive.Choose(hp65, Strings.LoadProgram, "1  Eight");
        Assert.Equal([0x2B, 0x1C, 0x33], calc.ReadProgram());

        calc.LoadProgram(new CalculatorProgram(1, "", [], null));
        // Saving an empty program over entry 1 must remove it, so the word PROGRAM no longer
        // appears in the file.
        Drive.Save(hp65, "1  Eight");
        Assert.DoesNotContain("PROGRAM", File.ReadAllText(file));
    }

    [Fact]
    public void TheCardSlotLoadsInRunAndSavesInWPrgm()
    {
        var hp65 = Device("hp65");
        var card = Drive.Center(CalculatorModel.Hp65.CardArea!.Value);
        // The card slot's menu follows the mode switch: Load program as the device is found, Save
        // program at position 0. A point off the card, or a model without a card, gives null.
        Assert.Equal([Strings.LoadProgram], hp65.SpecialMenu(card, null!)!.Select(i => i.Text));
        Calculator(hp65).SetModeSwitch(0);
        Assert.Equal([Strings.SaveProgram], hp65.SpecialMenu(card, null!)!.Select(i => i.Text));
        Calculator(hp65).SetModeSwitch(1);
        Assert.Null(hp65.SpecialMenu(new PointF(10, 300), null!));
        Assert.Null(Device("hp45").SpecialMenu(card, null!));
    }

    [Fact]
    public void ShowProgramStepShowsTheStepInWPrgm_ShowFolderMakesTheFolder()
    {
        var hp65 = Device("hp65");
        Calculator(hp65).SetModeSwitch(0);
        // ShowStepNumber is a static flag that each choice flips; at position 0 the first three
        // display characters must reach 000.
        Drive.Choose(hp65, Strings.ShowStepNumber);
        Assert.True(ClassicCalculator.ShowStepNumber);
        Drive.RunUntil(hp65, () => Display(hp65).Substring(0, 3), "000");
        Drive.Choose(hp65, Strings.ShowStepNumber);
        Assert.False(ClassicCalculator.ShowStepNumber);
        Calculator(hp65).SetModeSwitch(1);

        // Deleting the whole settings folder first shows that Show folder creates the HP65 folder.
        Directory.Delete(AppSettings.Folder, recursive: true);
        Drive.Choose(hp65, Strings.ShowFolder);
        Assert.True(Directory.Exists(Path.Combine(AppSettings.Folder, "HP65")));
    }

    [Fact]
    public void TheActiveDefaultLabelsAreTheAToEKeysNoProgramLabels()
    {
        var hp65 = Device("hp65");
        var calc = Calculator(hp65);
        calc.LoadProgram(new CalculatorProgram(1, "", [], null));
        var a = Code(0, 0);
        // With no program, all five row-0 keys are label keys (the filter keeps codes below 10),
        // and key (0,0) carries the label 1/x.
        Assert.Equal([a, Code(0, 1), Code(0, 2), Code(0, 3), Code(0, 4)], hp65.LabelKeys.Where(k => k < 10).OrderBy(k => k));
        Assert.Equal("1/x", calc.ActiveDefaultLabels()[new KeyID(0, 0)]);

        calc.LoadProgram(new CalculatorProgram(1, "", [0x2B, 0x1E, 0x34], null));
        // Once a program is loaded, key A is no longer a label key but key (0,1) still is; the
        // HP-45 has none.
        Assert.DoesNotContain(a, hp65.LabelKeys);
        Assert.Contains(Code(0, 1), hp65.LabelKeys);
        Assert.Empty(Device("hp45").LabelKeys);
    }

    [Fact]
    public void ResetStartsTheAct65AgainInTheFirstRomGroup()
    {
        var rom = new ushort[ACT65.RomSize];
        rom[0] = 0x028; // display toggle
        // 0x10 << 2 | 3 is 0x43, because the shift binds tighter than the or: the target address
        // goes in the upper bits and 3 in the low two bits.
        rom[1] = 0x10 << 2 | 3; // GOTO 0x10
        rom[0x10] = 0x2B4; // ROM group 1 with the next GOTO
        rom[0x11] = 0x20 << 2 | 3; // GOTO 0x20 in group 1
        var cpu = new ACT65(rom);
        // The four cycles run the toggle, the GOTO, the group select and the GOTO into group 1.
        for (var i = 0; i < 4; i++) cpu.ExecuteCycle();
        cpu.Reset();
        // After Reset, the one cycle must run the toggle at address 0 of the first group, leaving
        // DisplayOn true; if the group 1 selection survived Reset, a word from group 1 would run
        // instead.
        cpu.ExecuteCycle();
        Assert.True(cpu.DisplayOn);
    }

    /// <summary>A processor whose registers the test sets.</summary>
    private sealed class Registers : IProcessor
    {
        public ushort S { get; set; }
        public bool DisplayOn { get; set; } = true;
        public byte[] A { get; } = new byte[16];
        public byte[] B { get; } = new byte[16];
        /// <summary>
        /// The control methods do nothing; CellsFrom is given only the registers and the display
        /// flag that the test sets.
        /// </summary>
        public void Reset() { }
        public void ReplaceROM(ushort[] rom) { }
        public void PressKey(byte keycode) { }
        public void ExecuteCycle() { }
    }

    [Fact]
    public void TheDisplayDecodesSignsBlanksAndThePointCell()
    {
        var cpu = new Registers();
        // A gets 14 digits from index 0; B gets 2 at index 10 and 9 at indices 3 and 4.
        byte[] a = [5, 0, 9, 0, 0, 0, 0, 0, 0, 3, 2, 1, 7, 9];
        Array.Copy(a, cpu.A, 14);
        cpu.B[10] = 2;
        cpu.B[3] = 9;
        cpu.B[4] = 9;
        var cells = ClassicCalculator.CellsFrom(cpu);
        Assert.Equal("-712 30000  -05", new string(cells.Select(c => c.Char).ToArray()));
        Assert.Equal([4], cells.Select((c, i) => (c, i)).Where(x => x.c.Point).Select(x => x.i));

        // Clearing B[10] removes the point cell at index 4, so the later characters move one cell
        // left and a blank fills the end.
        cpu.B[10] = 0;
        Assert.Equal("-71230000  -05 ", new string(ClassicCalculator.CellsFrom(cpu).Select(c => c.Char).ToArray()));
        // With the display off, every cell is blank whatever the registers hold.
        cpu.DisplayOn = false;
        Assert.All(ClassicCalculator.CellsFrom(cpu), c => Assert.Equal(' ', c.Char));
    }
}
