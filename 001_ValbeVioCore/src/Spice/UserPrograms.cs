namespace ValbeVio.Spice;

/// <summary>
/// The calculators' writable program memory, kept as a program file in each calculator's folder
/// and cached until the file changes.
/// </summary>
public sealed class UserPrograms
{
    private readonly Dictionary<string, List<CalculatorProgram>> files = [];
    private readonly Dictionary<string, DateTime?> modificationDates = [];

    private UserPrograms()
    {
    }

    /// <summary>
    /// The one instance all calculators share.
    /// </summary>
    public static UserPrograms Shared { get; } = new();

    /// <summary>
    /// The calculator's program folder in the settings folder; when it doesn't exist yet it is
    /// created and the calculator's library files are copied into it.
    /// </summary>
    public static string FolderFor(ProgramMemory memory)
    {
        var folder = Path.Combine(AppSettings.Folder, memory.Folder);
        // Library files are copied only when the folder is first created, so existing user files
        // are never replaced.
        if (Directory.Exists(folder))
        {
            return folder;
        }
        // Failures to create the folder or copy files are ignored; the path is returned anyway,
        // and later reads simply find no file.
        try
        {
            Directory.CreateDirectory(folder);
            foreach (var path in ResourceFile.Paths(memory.Library, "txt"))
            {
                File.Copy(path, Path.Combine(folder, Path.GetFileName(path)));
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
        return folder;
    }

    private static string PathFor(ProgramMemory memory) =>
        Path.Combine(FolderFor(memory), memory.UserFile + ".txt");

    private static DateTime? ModificationDate(ProgramMemory memory)
    {
        var path = PathFor(memory);
        if (!File.Exists(path))
        {
            return null;
        }
        return File.GetLastWriteTimeUtc(path);
    }

    /// <summary>
    /// The programs in the calculator's writable memory, read again when its file has changed.
    /// </summary>
    public IReadOnlyList<CalculatorProgram> Programs(ProgramMemory memory)
    {
        var modified = ModificationDate(memory);
        // The cache is used only while the file's write time is unchanged; a missing file is
        // recorded as null.
        if (files.TryGetValue(memory.UserFile, out var cached)
            && modificationDates.GetValueOrDefault(memory.UserFile) == modified)
        {
            return cached;
        }
        modificationDates[memory.UserFile] = modified;
        var programs = new List<CalculatorProgram>();
        try
        {
            if (File.Exists(PathFor(memory)))
            {
                programs = ProgramLibrary.Parse(File.ReadAllText(PathFor(memory), ProgramLibrary.FileEncoding), memory);
            }
        }
        catch (IOException)
        {
            files.Remove(memory.UserFile); // not cached: read again next time, and not written over
            return programs;
        }
        files[memory.UserFile] = programs;
        return programs;
    }

    /// <summary>
    /// Replaces the program with the given number, or adds the program at the end when there is none.
    /// </summary>
    public void Save(byte[] steps, string name, int? number, ProgramMemory memory)
    {
        var programs = Programs(memory).ToList();
        var index = number is { } n ? programs.FindIndex(p => p.Number == n) : -1;
        if (index >= 0)
        {
            programs[index] = new CalculatorProgram(programs[index].Number, name, steps, null);
        }
        else
        {
            // The new number is one past the highest, or 1 for an empty list; numbers 1, 2 and 5
            // give 6.
            programs.Add(new CalculatorProgram(programs.Select(p => p.Number).DefaultIfEmpty().Max() + 1, name, steps, null));
        }
        Write(programs, memory);
    }

    /// <summary>
    /// Removes the program with the given number and renumbers the rest from 1.
    /// </summary>
    public void Delete(int number, ProgramMemory memory)
    {
        Write(Programs(memory)
            .Where(p => p.Number != number)
            .Select((p, i) => p with { Number = i + 1 })
            .ToList(), memory);
    }

    private void Write(List<CalculatorProgram> programs, ProgramMemory memory)
    {
        // Refuses to write after a failed read, so a file that could not be read is never replaced
        // by a partial list.
        if (!files.ContainsKey(memory.UserFile))
        {
            throw new IOException(Strings.FileNotRead(PathFor(memory)));
        }
        Directory.CreateDirectory(FolderFor(memory));
        var path = PathFor(memory);
        // Written to a temporary file and then moved over the old one, so a failed write leaves
        // the old file intact.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, ProgramLibrary.Format(programs, memory), ProgramLibrary.FileEncoding);
        File.Move(temporary, path, true);
        files[memory.UserFile] = programs;
        // Records the new write time so the next Programs call reuses this list instead of reading
        // the file again.
        modificationDates[memory.UserFile] = ModificationDate(memory);
    }
}
