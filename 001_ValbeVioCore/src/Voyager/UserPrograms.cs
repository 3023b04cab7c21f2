/*
 * Keeps one shared cache of parsed program lists per user file, checked against the file's last
 * write time, and writes changes back through it. Programs re-parses only when that time changes.
 * Save and Delete edit a copy of the cached list and pass it to Write, which needs the file to
 * have been read without error.
 */
using System.Text;

namespace ValbeVio.Voyager;

/// <summary>The user's program files, one per calculator, cached until the file on disk changes.</summary>
public sealed class UserPrograms
{
    private readonly Dictionary<string, List<CalculatorProgram>> files = [];
    private readonly Dictionary<string, DateTime?> modificationDates = [];

    private UserPrograms()
    {
    }

    public static UserPrograms Shared { get; } = new();

    public static string Folder => AppSettings.Folder;

    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private static string PathFor(ProgramMemory memory) => Path.Combine(Folder, memory.UserFile + ".txt");

    private static DateTime? ModificationDate(ProgramMemory memory)
    {
        string path = PathFor(memory);
        return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
    }

    public IReadOnlyList<CalculatorProgram> Programs(ProgramMemory memory)
    {
        // A missing file has a null time and yields an empty cached list, so a later save can
        // create the file.
        DateTime? modified = ModificationDate(memory);
        if (files.TryGetValue(memory.UserFile, out List<CalculatorProgram>? cached) &&
            modificationDates.GetValueOrDefault(memory.UserFile) == modified)
            return cached;
        modificationDates[memory.UserFile] = modified;
        List<CalculatorProgram> programs = [];
        try
        {
            if (File.Exists(PathFor(memory)))
                programs = ProgramLibrary.Parse(File.ReadAllText(PathFor(memory), Utf8), memory);
        }
        catch (IOException)
        {
            files.Remove(memory.UserFile); // not cached: read again next time, and not written over
            return programs;
        }
        files[memory.UserFile] = programs;
        return programs;
    }

    /// <summary>Replaces the program with the given number, or appends the content as a new program.</summary>
    public void Save(ProgramContent content, string name, int? number, ProgramMemory memory)
    {
        List<CalculatorProgram> programs = Programs(memory).ToList();
        int index = number is int n ? programs.FindIndex(p => p.Number == n) : -1;
        if (index >= 0)
            programs[index] = new CalculatorProgram(programs[index].Number, name, content, null);
        else
            programs.Add(new CalculatorProgram(programs.Select(p => p.Number).DefaultIfEmpty().Max() + 1, name, content, null));
        Write(programs, memory);
    }

    /// <summary>Removes a program and numbers the remaining ones from 1.</summary>
    public void Delete(int number, ProgramMemory memory)
    {
        // Deleting 2 from 1, 2, 3 leaves 1, 2, with the old 3 renumbered. An unknown number still
        // rewrites the file with the programs renumbered.
        List<CalculatorProgram> programs = Programs(memory)
            .Where(p => p.Number != number)
            .Select((p, i) => p with { Number = i + 1 })
            .ToList();
        Write(programs, memory);
    }

    private void Write(List<CalculatorProgram> programs, ProgramMemory memory)
    {
        // A missing cache entry means the last read ended in an IOException, so the file's content
        // was never loaded.
        if (!files.ContainsKey(memory.UserFile)) throw new IOException(Strings.FileNotRead(PathFor(memory)));
        Directory.CreateDirectory(Folder);
        string path = PathFor(memory);
        string temporary = path + ".tmp";
        // Writing a temporary file and moving it over the target leaves the old file whole if the
        // write fails. The cache and time are then updated so the next Programs call does not
        // re-parse this write.
        File.WriteAllText(temporary, ProgramLibrary.Format(programs, memory), Utf8);
        File.Move(temporary, path, true);
        files[memory.UserFile] = programs;
        modificationDates[memory.UserFile] = ModificationDate(memory);
    }
}
