namespace ValbeVio.Spice;

/// <summary>
/// Where the SPICE resources live, and how to find files in the folder.
/// </summary>
public static class ResourceFile
{
    /// <summary>The folder of the resource files.</summary>
    public static string Folder => Path.Combine(ResourceRoot.Folder, "Spice");

    /// <summary>
    /// All the paths in the folder whose file name starts with the prefix
    /// and ends with the extension (without the dot), sorted by file name.
    /// </summary>
    public static IReadOnlyList<string> Paths(string prefix, string ext)
    {
        // A missing folder gives an empty list instead of the exception Directory.GetFiles would
        // throw.
        if (!Directory.Exists(Folder)) return Array.Empty<string>();
        // Ordinal sorting keeps the order independent of the current culture and of the order the
        // file system returns.
        return Directory.GetFiles(Folder, "*." + ext)
            .Where(p => Path.GetFileNameWithoutExtension(p).StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(Path.GetFileName, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The path of a single file, or null if it is not there.
    /// </summary>
    public static string? PathOf(string name, string ext)
    {
        var path = Path.Combine(Folder, name + "." + ext);
        return File.Exists(path) ? path : null;
    }
}
