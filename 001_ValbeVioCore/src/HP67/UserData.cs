namespace ValbeVio.HP67;

using System.IO;

/// <summary>Reads and parses the data registers file (no I/O of its own).</summary>
public static class DataFile
{
    /// <summary>The first line of every data file.</summary>
    public const string Header = "HP67";

    /// <summary>Parses DATA, NAME, register and END lines into named data sets; lines that are not part of a data set are ignored. The first bad register line of a set is recorded as that set's error.</summary>
    public static List<DataSet> Parse(string text)
    {
        var sets = new List<DataSet>();
        int? number = null;
        string name = "";
        var registers = new byte[DataRegisters.Count][];
        string? error = null;
        // Blank lines are dropped, so both "\n" and "\r\n" endings work.
        foreach (string line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            string word = words[0];
            switch (word.ToUpperInvariant())
            {
                case "DATA":
                    // A DATA line whose number is missing or not numeric leaves number null, so
                    // that set's lines and END are ignored.
                    number = words.Length > 1 && int.TryParse(words[1], out int n) ? n : null;
                    name = "";
                    // Each register gets its own new zero array, so registers not listed read as
                    // zero.
                    registers = Enumerable.Range(0, DataRegisters.Count).Select(_ => DataRegisters.Zero).ToArray();
                    error = null;
                    continue;
                case "NAME":
                    // Words are rejoined with single spaces, so inner spacing collapses.
                    name = string.Join(' ', words.Skip(1));
                    continue;
                case "END":
                    // A second DATA before END discards the unfinished set.
                    if (number is int set) { sets.Add(new DataSet(set, name, registers, error)); number = null; }
                    continue;
            }
            // After a set's first error its later register lines are skipped. The set is still
            // added at END, carrying the error.
            if (number is not null && error is null && int.TryParse(word, out int reg))
            {
                string rest = string.Join(' ', words.Skip(1));
                if (reg < 0 || reg >= DataRegisters.Count) error = Strings.UnknownRegister(word);
                else if (DataRegisters.RegisterFromText(rest) is byte[] data) registers[reg] = data;
                else error = Strings.InvalidNumber(reg, rest);
            }
        }
        return sets;
    }

    /// <summary>Writes named data sets in the data file format.</summary>
    public static string Format(IEnumerable<DataSet> sets)
    {
        // The header line is not a keyword, so Parse skips it when reading back.
        var lines = new List<string> { Header, "" };
        foreach (var set in sets)
        {
            lines.Add($"DATA {set.Number}");
            lines.Add("NAME " + set.Name);
            lines.Add("");
            // TextOf's "1.2345 E12" reads back because RegisterFromText removes the space.
            for (int r = 0; r < set.Registers.Length; r++) lines.Add($"{r:D2}  " + DataRegisters.TextOf(set.Registers[r]));
            lines.Add("");
            lines.Add("END");
            lines.Add("");
        }
        return string.Join("\n", lines);
    }
}

/// <summary>The single shared user data: the program memory folder's data file, read with file-date caching.</summary>
public sealed class UserData
{
    public static UserData Shared { get; } = new();

    /// <summary>The data file name.</summary>
    public const string FileName = "HP67Registers.txt";

    private static string FilePath => Path.Combine(UserPrograms.FolderFor(HP67Calculator.ProgramMemory), FileName);

    private static DateTime? CurrentModificationDate =>
        File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : null;

    private List<DataSet>? cache;
    private DateTime? modificationDate;
    private UserData() { }

    /// <summary>All saved sets, with the file read again only when its modification date changes.</summary>
    public IReadOnlyList<DataSet> DataSets
    {
        get
        {
            var date = CurrentModificationDate;
            // The cache is reused while the last-write time matches. A missing file gives null
            // both times, so it stays cached.
            if (cache != null && modificationDate == date) return cache;
            modificationDate = date;
            var sets = new List<DataSet>();
            try
            {
                if (File.Exists(FilePath)) sets = DataFile.Parse(File.ReadAllText(FilePath, ProgramLibrary.FileEncoding));
            }
            catch (IOException) { cache = null; return sets; } // not cached: read again next time, and not written over
            cache = sets;
            return sets;
        }
    }

    /// <summary>Writes all sets and rewrites the whole file through a temporary file.</summary>
    private void Write(List<DataSet> sets)
    {
        // Refuses to write after a failed read, so the file is never replaced by a list that lacks
        // its contents.
        if (cache == null) throw new IOException(Strings.FileNotRead(FilePath));
        Directory.CreateDirectory(UserPrograms.FolderFor(HP67Calculator.ProgramMemory));
        string tmp = FilePath + ".tmp";
        // The data is written to a temporary file first, so a failed write leaves the old file
        // whole.
        File.WriteAllText(tmp, DataFile.Format(sets), ProgramLibrary.FileEncoding);
        File.Move(tmp, FilePath, overwrite: true);
        cache = sets;
        // Recording the new date stops the next DataSets call from parsing the file back again.
        modificationDate = CurrentModificationDate;
    }

    /// <summary>Saves a set with an explicit number, replacing the set with that number or adding at the end.</summary>
    public void Save(byte[][] registers, string name, int? number)
    {
        var sets = DataSets.ToList();
        int i = number is int n ? sets.FindIndex(s => s.Number == n) : -1;
        // A replaced set keeps its number. A new one gets the highest number plus 1, or 1 when
        // there are none.
        if (i >= 0) sets[i] = sets[i] with { Name = name, Registers = registers, Error = null };
        else sets.Add(new DataSet(sets.Select(s => s.Number).DefaultIfEmpty().Max() + 1, name, registers, null));
        Write(sets);
    }

    /// <summary>Deletes the set with the given number and renumbers the remaining sets consecutively.</summary>
    public void Delete(int number) => Write(DataSets.Where(s => s.Number != number)
        .Select((s, i) => s with { Number = i + 1 }).ToList());
}
