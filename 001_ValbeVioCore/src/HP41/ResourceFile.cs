using System.IO;

namespace ValbeVio.HP41;

/// Finds a 41-family file by name in the resources' HP41 subfolder
public static class ResourceFile
{
    public static string Folder => Path.Combine(ResourceRoot.Folder, "HP41");

    public static string? PathOf(string name, string ext)
    {
        string path = Path.Combine(Folder, name + "." + ext);
        // Returns null when the file is missing, so callers must check.
        return File.Exists(path) ? path : null;
    }
}
