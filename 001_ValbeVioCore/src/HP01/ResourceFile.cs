/*
 * Builds name.ext inside the HP01 folder under the resource root and returns that path only if the
 * file exists, otherwise null.
 */
using System.IO;

namespace ValbeVio.HP01;

/// <summary>Auf Ressourcen zeigen (Resources/HP01/HP-01.…).</summary>
public static class ResourceFile
{
    public static string Folder => Path.Combine(ResourceRoot.Folder, "HP01");

    public static string? PathOf(string name, string ext)
    {
        var path = Path.Combine(Folder, name + "." + ext);
        return File.Exists(path) ? path : null;
    }
}
