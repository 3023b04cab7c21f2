using System.IO;
namespace ValbeVio.HP19C;
// Calculator ROM images and resources live in a folder under the resource root.
public static class ResourceFile
{
    public static string Folder => Path.Combine(ResourceRoot.Folder, "HP19C");
    public static string? PathOf(string name, string extension)
    {
        string path = Path.Combine(Folder, $"{name}.{extension}");
        // A missing file gives null, which callers treat as an unavailable ROM.
        return File.Exists(path) ? path : null;
    }
}
