/*
 * Finds files in the Voyager subfolder of the resource root, returning a path only when that file
 * exists, otherwise null.
 */
using System.IO;

namespace ValbeVio.Voyager;

/// <summary>Resource files kept in the Voyager folder.</summary>
public static class ResourceFile
{
    public static string? PathOf(string name, string ext)
    {
        string path = Path.Combine(Folder, name + "." + ext);
        return File.Exists(path) ? path : null;
    }

    public static string Folder => Path.Combine(ResourceRoot.Folder, "Voyager");
}
