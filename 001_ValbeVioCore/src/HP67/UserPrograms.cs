/*
 * Keeps each memory's user programs in a text file under the app's folder. The parsed list is
 * cached per user file and reread only when the file's last write time changes. Save and Delete
 * work on a copy of the current list and hand it to Write, which replaces the file and refreshes
 * the cache and date together, so the next Programs call hits the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValbeVio.HP67;

/// User-recorded programs: the library files' twin, in the app's folder
public sealed class UserPrograms
{
    public static UserPrograms Shared { get; } = new();

    private readonly Dictionary<string, List<CalculatorProgram>> files = new();
    private readonly Dictionary<string, DateTime?> modificationDates = new();

    private UserPrograms() { }

    /// The folder the application keeps the memory's files in
    public static string FolderFor(ProgramMemory memory)
    {
        // The first call for a memory creates the folder and seeds it with the bundled library and
        // any files found directly in the app's folder; later calls stop here.
        string folder = Path.Combine(AppSettings.Folder, memory.Folder);
        if (Directory.Exists(folder))
            return folder;
        try
        {
            Directory.CreateDirectory(folder);
            if (ResourceFile.PathOf(memory.Library, "txt") is { } library)
                File.Copy(library, Path.Combine(folder, memory.Library + ".txt"));
            foreach (string name in new[] { memory.UserFile + ".txt", "HP67Registers.txt" })
            {
                string path = Path.Combine(AppSettings.Folder, name);
                if (File.Exists(path))
                    File.Copy(path, Path.Combine(folder, name));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // A failed copy leaves the folder as far as it got; the path is returned either way.
        return folder;
    }

    private static string PathFor(ProgramMemory memory)
        => Path.Combine(FolderFor(memory), memory.UserFile + ".txt");

    private static DateTime? ModificationDate(ProgramMemory memory)
    {
        string path = PathFor(memory);
        return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
    }

    /// The memory's saved programs, numbered from 1
    public IReadOnlyList<CalculatorProgram> Programs(ProgramMemory memory)
    {
        DateTime? date = ModificationDate(memory);
        // A missing file has a null date, so an empty list read earlier still matches.
        if (files.TryGetValue(memory.UserFile, out var cached)
            && modificationDates.GetValueOrDefault(memory.UserFile) == date)
            return cached;
        modificationDates[memory.UserFile] = date;
        List<CalculatorProgram> programs = new();
        try
        {
            if (File.Exists(PathFor(memory)))
                programs = ProgramLibrary.Parse(File.ReadAllText(PathFor(memory), ProgramLibrary.FileEncoding), memory);
        }
        catch (IOException)
        {
            files.Remove(memory.UserFile); // not cached: read again next time, and not written over
            return programs;
        }
        files[memory.UserFile] = programs;
        return programs;
    }

    /// Adds a program under the given name, and the given number when one is
    /// given and available
    public void Save(byte[] steps, string name, int? number, ProgramState state, ProgramMemory memory)
    {
        List<CalculatorProgram> programs = Programs(memory).ToList();
        // A number that no program has is ignored, and the program is appended.
        int index = number is { } n ? programs.FindIndex(p => p.Number == n) : -1;
        // A matched number keeps its slot. Otherwise the number is one past the highest, and 1 for
        // an empty list since DefaultIfEmpty supplies 0: numbers 1, 2, 5 give 6.
        if (index >= 0)
            programs[index] = new CalculatorProgram(programs[index].Number, name, steps, null, state);
        else
            programs.Add(new CalculatorProgram(programs.Select(p => p.Number).DefaultIfEmpty().Max() + 1, name, steps, null, state));
        Write(programs, memory);
    }

    /// Deletes the program with the given number, then closes the gap
    public void Delete(int number, ProgramMemory memory)
    {
        // Survivors are renumbered in order: deleting 2 from 1, 2, 3 leaves 1, 2.
        List<CalculatorProgram> programs = Programs(memory)
            .Where(p => p.Number != number)
            .Select((p, index) => p with { Number = index + 1 })
            .ToList();
        Write(programs, memory);
    }

    private void Write(List<CalculatorProgram> programs, ProgramMemory memory)
    {
        // Without a cached read the file's contents are unknown, so nothing is written.
        if (!files.ContainsKey(memory.UserFile)) throw new IOException(Strings.FileNotRead(PathFor(memory)));
        Directory.CreateDirectory(FolderFor(memory));
        string path = PathFor(memory);
        string temporary = path + ".tmp";
        // Writing a temporary file and moving it over the target replaces the file whole.
        File.WriteAllText(temporary, ProgramLibrary.Format(programs, memory), ProgramLibrary.FileEncoding);
        File.Move(temporary, path, true);
        files[memory.UserFile] = programs;
        modificationDates[memory.UserFile] = ModificationDate(memory);
    }
}
