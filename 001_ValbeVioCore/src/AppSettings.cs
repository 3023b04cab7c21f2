namespace ValbeVio;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The application's persistent settings, stored as JSON in
/// <c>%APPDATA%/HP Calculators/settings.json</c>.
/// It holds the continuous memory of each calculator model and the user preferences.
/// The shared instance is loaded once on the first access; every change is
/// written at once with <see cref="Save"/>.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The sizes of the calculator display in percent that are accepted;
    /// 100 percent is the full display.
    /// </summary>
    public static readonly int[] Sizes = { 50, 60, 70, 80, 90, 100 };

    /// <summary>
    /// Selects the configuration folder inside %APPDATA%. Change it
    /// before the shared instance is first accessed.
    /// </summary>
    public static string FolderName { get; set; } = "HP Calculators";

    /// <summary>
    /// Load runs only on the first read of Shared, so FolderName and JsonOptions are already set by
    /// then; later changes to FolderName do not reload.
    /// </summary>
    private static readonly Lazy<AppSettings> shared = new(Load);

    /// <summary>
    /// The camelCase names and enum strings are the keys in the file; changing either policy leaves
    /// saved values unread, and they fall back to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>The settings of the current session, loaded on the first access.</summary>
    public static AppSettings Shared => shared.Value;

    /// <summary>The application support folder (the one under %APPDATA%).</summary>
    private static string AppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>The application support folder ("HP Calculators" by default).</summary>
    public static string Folder => Path.Combine(AppData, FolderName);

    /// <summary>The folder of the older "Woodstock" versions — migrated once.</summary>
    private static string OldFolder => Path.Combine(AppData, "Woodstock");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>The model to start with.</summary>
    public string ModelId { get; set; } = "hp25";

    /// <summary>The style of the display.</summary>
    public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Large;

    /// <summary>The language of the application.</summary>
    public Language Language { get; set; } = Language.Automatic;

    /// <summary>Whether the key labels are shown.</summary>
    public bool ShowKeyLabels { get; set; } = true;

    /// <summary>The size of the calculator display in percent.</summary>
    public int SizePercent { get; set; } = 100;

    /// <summary>
    /// The continuous memory of the calculators, one entry per model id.
    /// </summary>
    public Dictionary<string, string> Ram { get; set; } = new();

    /// <summary>
    /// The running state of the calculators, one entry per model id.
    /// </summary>
    public Dictionary<string, string> State { get; set; } = new();

    /// <summary>The stored x of the window; unset until the window moves.</summary>
    public int? WindowX { get; set; }

    /// <summary>The stored y of the window; unset until the window moves.</summary>
    public int? WindowY { get; set; }

    /// <summary>Raised on the calling thread after a change of any setting.</summary>
    public event Action? Changed;

    /// <summary>Loads the settings; a missing folder or file yields the default settings.</summary>
    private static AppSettings Load()
    {
        // Migration runs first so that a copied settings.json is the one read below.
        MigrateOldFolder();
        try
        {
            // A file holding only JSON null fails the pattern and yields defaults.
            if (File.Exists(FilePath) &&
                JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) is { } loaded)
            {
                // Only the size is checked; an unlisted value such as 75 becomes 100.
                if (!Sizes.Contains(loaded.SizePercent))
                    loaded.SizePercent = 100;
                return loaded;
            }
        }
        catch (Exception exception) when
            (exception is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        // Only JSON, IO and access errors are swallowed here; any other exception propagates to
        // the caller of Shared.
        return new AppSettings();
    }

    /// <summary>
    /// Copies the settings of the older "Woodstock" versions into the new folder
    /// once, when the new folder does not exist yet.
    /// </summary>
    private static void MigrateOldFolder()
    {
        try
        {
            // This only applies to the default folder name. Once the new folder exists, this never
            // runs again, even if a copy below failed partway.
            if (FolderName == "HP Calculators" &&
                !Directory.Exists(Folder) && Directory.Exists(OldFolder))
            {
                Directory.CreateDirectory(Folder);
                // Only top-level files are copied, not subfolders.
                foreach (var file in Directory.GetFiles(OldFolder))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
        }
        catch (Exception exception) when
            (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Changes a setting, writes the file and announces the change.</summary>
    public void Update(Action<AppSettings> change)
    {
        change(this);
        // A failed save is silent, so Changed is still raised.
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes the settings as a JSON file to the application support folder — the
    /// file is written to a temporary file first and moved into place, so a crash
    /// or lost power while writing cannot leave a half-written settings file. A
    /// failed save stays silent — the application still runs.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The temporary file sits in the target folder, so the move stays on one volume.
            var temporaryFile = FilePath + ".tmp";
            File.WriteAllText(temporaryFile, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(temporaryFile, FilePath, overwrite: true);
        }
        catch (Exception exception) when
            (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
