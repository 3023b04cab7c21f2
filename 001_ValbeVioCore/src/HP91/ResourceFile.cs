using System.IO;

namespace ValbeVio.HP91;

/// <summary>Locates the HP-91 resource subfolder inside the shared ROM resource root.</summary>
public static class ResourceFile
{
    public static string Folder => Path.Combine(ResourceRoot.Folder, "HP91");

    public static string? PathOf(string name, string ext)
    {
        string path = Path.Combine(Folder, name + "." + ext);
        // Null when the file is absent, so Load returns null rather than throwing.
        return File.Exists(path) ? path : null;
    }
}
