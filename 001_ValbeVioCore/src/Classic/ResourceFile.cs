namespace ValbeVio.Classic;

/// <summary>The classic calculators' resources: ROM images and photos in Resources/Classic.</summary>
public static class ResourceFile
{
    public static string Folder => Path.Combine(ResourceRoot.Folder, "Classic");

    public static string? PathOf(string name, string ext)
    {
        var path = Path.Combine(Folder, name + "." + ext);
        // Null when absent, so a missing file reads like a failed load.
        return File.Exists(path) ? path : null;
    }
}
