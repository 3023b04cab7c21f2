using System.Text.Json;
using ValbeVio.WinForms;

namespace ValbeVio.Tests;

/// <summary>The window as the program starts it: families, model choice, settings.</summary>
public class WindowTests
{
    /// <summary>
    /// Reads settings.json back from disk, so the assertions check what was saved and not only the
    /// values held in memory.
    /// </summary>
    private static JsonElement SavedSettings() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json"))).RootElement;

    [Fact]
    public void StartsWithTheConfiguredFamiliesAndTheHp25()
    {
        // The model is set before RunningApp starts, so the window opens on it.
        AppSettings.Shared.ModelId = "hp25";
        using var app = new RunningApp(FamilyKind.Woodstock);

        var family = Assert.Single(Family.All);
        Assert.Equal("Woodstock", family.Name);
        Assert.Equal(["HP-21", "HP-22", "HP-25", "HP-25C", "HP-25 LP", "HP-27", "HP-29C"], family.Devices.Select(d => d.Name));
        Assert.Equal("hp25", app.Shown.Id);
        Assert.Equal("Test", app.On(form => form.Text));
        Assert.Equal(new Size(383, 744), app.On(form => form.Size));
        // Only these three entries are kept, so the check covers their order and ignores any other
        // menu texts.
        Assert.Equal(["Model", "Settings", "Quit"], app.MenuTexts().Where(t => t is "Model" or "Settings" or "Quit"));
    }

    [Fact]
    public void AModelChosenFromTheMenuIsShown()
    {
        AppSettings.Shared.ModelId = "hp25";
        using var app = new RunningApp(FamilyKind.Woodstock);

        app.ChooseFromMenu("Model", "HP-29C");

        RunningApp.WaitFor(() => app.Shown.Id == "hp29c");
        Assert.Equal("hp29c", SavedSettings().GetProperty("modelId").GetString());
    }

    [Fact]
    public void SettingsChosenFromTheMenuAreSavedAndApplied()
    {
        AppSettings.Shared.Update(s =>
        {
            s.Language = Language.English;
            s.SizePercent = 100;
        });
        using var app = new RunningApp(FamilyKind.Woodstock);

        app.ChooseFromMenu("Settings", "Size", "50 %");
        app.ChooseFromMenu("Settings", "Display", "Original");
        app.ChooseFromMenu("Settings", "Key help (Ctrl)");
        app.ChooseFromMenu("Settings", "Sprache / Language", "Deutsch");

        var saved = SavedSettings();
        Assert.Equal(50, saved.GetProperty("sizePercent").GetInt32());
        Assert.Equal("original", saved.GetProperty("displayStyle").GetString());
        Assert.False(saved.GetProperty("showKeyLabels").GetBoolean());
        Assert.Equal("german", saved.GetProperty("language").GetString());
        // Half of 383 × 744 is 191.5 × 372, so the width lands on 192.
        Assert.Equal(new Size(192, 372), app.On(form => form.Size));
        Assert.Contains("Modell", app.MenuTexts());
        // AppSettings.Shared outlives this test, so the language goes back to English through
        // app.On before later tests read menu texts.
        app.On(_ => AppSettings.Shared.Update(s => s.Language = Language.English));
    }
}
