namespace ValbeVio.HP67;

/// <summary>The HP-67's resources: ROM image, photo and program library in Resources/HP67.</summary>
public static class ResourceFile
{
    public static string Folder => Path.Combine(ResourceRoot.Folder, "HP67");

    /// <summary>
    /// Returns null when the file is missing, so callers treat that resource as unavailable.
    /// </summary>
    public static string? PathOf(string name, string ext)
    {
        var path = Path.Combine(Folder, name + "." + ext);
        return File.Exists(path) ? path : null;
    }
}
