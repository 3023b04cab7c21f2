namespace ValbeVio;

/// <summary>
/// Where the application's resources live: by default the Resources folder next
/// to the executable. Set it once at startup.
/// </summary>
public static class ResourceRoot
{
    /// <summary>
    /// AppContext.BaseDirectory is the folder the app's assemblies load from.
    /// </summary>
    public static string Folder { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "Resources");
}
