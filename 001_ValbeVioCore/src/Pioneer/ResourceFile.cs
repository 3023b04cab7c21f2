/*
 * Finds Pioneer resource files in a subfolder of the resource root. PathOf returns the full path
 * of name.ext only when that file exists, and null otherwise.
 */
using System.IO;

namespace ValbeVio.Pioneer;

public static class ResourceFile
{
    public static string Folder => Path.Combine(ResourceRoot.Folder, "Pioneer");

    public static string PathOf(string name, string ext)
    {
        string p = Path.Combine(Folder, name + "." + ext);
        return File.Exists(p) ? p : null;
    }
}
