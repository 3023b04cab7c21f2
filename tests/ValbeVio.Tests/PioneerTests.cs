/*
 * Runs the Pioneer models either through Device(), which configures only that family and activates
 * one model by id, or through RunningApp when a test needs the real window, its menu and its
 * close. A device's calculator is looked up in CalculatorBank.Shared by model, and its private
 * lewis chip is read by reflection so tests can check shutdown, registers and memory directly. Key
 * taps are judged by the first display line with its padding trimmed.
 */
using System.Text.Json;
using ValbeVio.Pioneer;
using ValbeVio.WinForms;
using Calculator = ValbeVio.Pioneer.Calculator;
using CalculatorBank = ValbeVio.Pioneer.CalculatorBank;
using CalculatorModel = ValbeVio.Pioneer.CalculatorModel;
using Keyboard = ValbeVio.Pioneer.Keyboard;

namespace ValbeVio.Tests;

/// <summary>The Pioneer family's jobs on the stand-in ROMs, which show each key's OUT line and IN lines in hex.</summary>
public class PioneerTests
{
    private static Device Device(string id)
    {
        Family.Configure([FamilyKind.Pioneer]);
        var device = Family.Find(id);
        device.IsActive = true;
        return device;
    }

    /// <summary>
    /// CalculatorModel.Find must know the device id. The ! makes an unknown id throw here instead
    /// of indexing the bank with null.
    /// </summary>
    private static Calculator Calculator(Device device) => CalculatorBank.Shared[CalculatorModel.Find(device.Id)!];

    private static Lewis Lewis(Device device) => (Lewis)RunningApp.Field(Calculator(device), "lewis");

    /// <summary>
    /// Trimming drops the padding around the text, so a tap is compared on the shown digits alone.
    /// </summary>
    private static string Shown(Device device) => Calculator(device).Display.Lines[0].Trim();

    private static void Tap(Device device, int code, string shows) => Drive.Tap(device, code, () => Shown(device), shows);

    [Fact]
    public void AModelChosenFromTheMenuIsShown()
    {
        // The model id is stored before the app starts so it opens on the HP-42S. Choosing
        // HP-32SII from the menu must then change which device is shown.
        AppSettings.Shared.Update(s => s.ModelId = "hp42s");
        using var app = new RunningApp(FamilyKind.Pioneer);
        app.ChooseFromMenu("Model", "HP-32SII");
        RunningApp.WaitFor(() => app.Shown.Id == "hp32sii");
    }

    [Fact]
    public void KeysReachTheRomByMouseAndKeyboard_TheScannerLinesFollowTheModel()
    {
        AppSettings.Shared.Update(s => s.ModelId = "hp42s");
        using (var app = new RunningApp(FamilyKind.Pioneer))
        {
            var hp42s = app.Shown;
            // The mouse holds key 42 until the display shows its code. After release, the chip
            // must go into shutdown.
            app.MouseDown(MouseButtons.Left, Drive.Center(hp42s.Keys.Single(k => k.Code == 42).Rect));
            RunningApp.WaitFor(() => Shown(hp42s) == "30008" ? "" : null);
            app.MouseUp();
            RunningApp.WaitFor(() => Lewis(hp42s).Shutdn ? "" : null);
        }
        var device = Device("hp42s");
        Tap(device, device.KeyForKey(Keys.Enter)!.Value, "40010");
        Tap(device, device.KeyForChar('9')!.Value, "10008");
        // Down and Exit are passed as codes straight from the keyboard table, not through a PC key
        // mapping.
        Tap(device, Keyboard.Down, "50004");
        Tap(device, Keyboard.Exit, "68000");

        var hp32sii = Device("hp32sii");
        Tap(hp32sii, hp32sii.KeyForChar('f')!.Value, "50010");
        // The HP-32SII maps no PC key to the Up arrow, so KeyForKey returns null.
        Assert.Null(hp32sii.KeyForKey(Keys.Up));
    }

    [Fact]
    public void EachDisplayKindShowsWhatTheRomWritesWithItsAnnunciators()
    {
        // Each row gives a model, its full first line with padding, and the annunciators expected
        // after pressing 1. The HP-42S pads to 22 characters, the other two to 12.
        foreach (var (id, line, marks) in new[]
        {
            ("hp42s", new string(' ', 17) + "30002", new[] { Annunciator.Down, Annunciator.Up, Annunciator.Shift }),
            ("hp32s", new string(' ', 7) + "30002", new[] { Annunciator.Shift, Annunciator.LeftShift }),
            ("hp10b", new string(' ', 7) + "30002", new[] { Annunciator.Shift, Annunciator.Begin }),
        })
        {
            var device = Device(id);
            Tap(device, device.KeyForChar('1')!.Value, "30002");
            var display = Calculator(device).Display;
            Assert.Equal(line, display.Lines[0]);
            // Both sides are sorted, so only the set of annunciators is compared, not the order in
            // which the display reports them.
            Assert.Equal(marks.OrderBy(m => m), display.Annunciators.OrderBy(m => m));
            // Rendering in both styles only has to complete without throwing for each display
            // kind.
            foreach (var style in new[] { DisplayStyle.Original, DisplayStyle.Large })
            {
                using var renderer = new CalculatorRenderer(PhotoGeometry.Pioneer, 100, 96);
                renderer.Compose(new RenderState { Shown = device, Current = device, Style = style, PressedKeys = [], LabelKeys = [] });
            }
        }
        Assert.Equal(85, Calculator(Device("hp42s")).Display.Pixels.Count(p => p != 0));
    }

    [Fact]
    public void TheKeyCombinationsOfTheMenuHoldTheirKeysTogether()
    {
        var hp10b = Device("hp10b");
        // Zip stops at the shorter sequence, so only the first three combinations are checked
        // against the three expected displays.
        foreach (var (combination, shows) in KeyCombination.All(CalculatorModel.Hp10b).Zip(["38040", "08040", "28040"], (c, s) => (c, s)))
        {
            Drive.Choose(hp10b, $"{combination.Title} ({combination.Label})");
            Assert.Equal(shows, Shown(hp10b));
        }
        // The HP-42S has no key combinations, so its menu has no items at all.
        Assert.Empty(Drive.MenuItems(Device("hp42s")));
    }

    [Fact]
    public void ContinuousMemoryIsSavedWhenTheWindowCloses()
    {
        AppSettings.Shared.Update(s => s.ModelId = "hp27s");
        using (var app = new RunningApp(FamilyKind.Pioneer))
        {
            var hp27s = app.Shown;
            app.On(_ => hp27s.KeyDown(Keyboard.Up));
            RunningApp.WaitFor(() => Shown(hp27s) == "50008" ? "" : null);
            app.On(_ => hp27s.KeyUp());
            // Writes C into RAM just before close, so the saved memory holds a value the restored
            // chip can be compared against.
            app.On(_ => Lewis(hp27s).Nwrite(Pioneer.Lewis.C, 0x80010, 5));
        }
        var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json")));
        Assert.Contains("state.hp27s", settings.RootElement.GetRawText());
        // A new Calculator built from the saved settings must show the same display. Its RAM at
        // ramOffset + 0x10 must hold the C register that was written to 0x80010.
        var restored = new Calculator(CalculatorModel.Hp27s);
        Assert.Equal("50008", restored.Display.Lines[0].Trim());
        var lewis = (Lewis)RunningApp.Field(restored, "lewis");
        Assert.Equal(lewis.r.Skip(Pioneer.Lewis.C).Take(5), lewis.mem.Skip(lewis.ramOffset + 0x10).Take(5));
    }
}
