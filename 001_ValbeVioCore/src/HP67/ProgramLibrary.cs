using System.Text;

namespace ValbeVio.HP67;

/// <summary>Reads and writes the "PROGRAM n" text of user programs and gathers the
/// program files of a folder into collections.</summary>
public static class ProgramLibrary
{
    /// <summary>Latin‑1, so every byte of a file reads and writes back unchanged.</summary>
    public static readonly Encoding FileEncoding = Encoding.Latin1;

    /// <summary>
    /// One cached result serves every memory. A call whose file list gives another key replaces it.
    /// </summary>
    private static (string Key, List<ProgramCollection> Result)? cache;

    /// <summary>A <see cref="ProgramCollection"/> per file that has programs, sorted by
    /// name: "SpecialFunctions" shows as "Special Functions". The memory's own user
    /// file, "HP67Registers.txt" and any file without a single program are left out.
    /// Cached until a file changes.</summary>
    public static IReadOnlyList<ProgramCollection> Collections(ProgramMemory memory)
    {
        var files = ApplicationFiles(memory);
        // Only names and write times go into the key, so adding, removing or saving a file
        // rebuilds the list.
        var key = string.Join(";", files.Select(p => Path.GetFileName(p) + "@" + File.GetLastWriteTimeUtc(p).Ticks));
        if (cache is { } hit && hit.Key == key) return hit.Result;

        var collections = new List<ProgramCollection>();
        foreach (var path in files)
        {
            string text;
            // A file that fails to read with an IOException is left out of this result.
            try { text = File.ReadAllText(path, FileEncoding); }
            catch (IOException) { continue; }
            var programs = Parse(text, memory);
            if (programs.Count > 0) collections.Add(new ProgramCollection(CollectionName(path, memory), programs));
        }
        collections.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        cache = (key, collections);
        return collections;
    }

    /// <summary>Every ".txt" of the program folder that belongs to the collections;
    /// empty when the program folder does not exist yet.</summary>
    private static List<string> ApplicationFiles(ProgramMemory memory)
    {
        var folder = UserPrograms.FolderFor(memory);
        if (!Directory.Exists(folder)) return new List<string>();

        var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { memory.UserFile + ".txt", "HP67Registers.txt" };

        // Ordinal order keeps the cache key independent of the order the file system lists files
        // in.
        return Directory.GetFiles(folder, "*.txt")
            .Where(p => !own.Contains(Path.GetFileName(p)))
            .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The collection name shown in the Programs menu: the file name without
    /// header prefix and extension, the trailing "Solutions" dropped and every word
    /// separated ("SpecialFunctions" → "Special Functions").</summary>
    private static string CollectionName(string path, ProgramMemory memory)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // The prefix and suffix are cut only if something remains, so a file named just
        // "Solutions" keeps that name.
        if (name.StartsWith(memory.Header, StringComparison.Ordinal) && name.Length > memory.Header.Length)
            name = name[memory.Header.Length..];
        if (name.EndsWith("Solutions", StringComparison.Ordinal) && name.Length > "Solutions".Length)
            name = name[..^"Solutions".Length];

        var words = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            // A space goes before a capital only after a non-capital: "MyABCTools" gives "My
            // ABCTools", and "Stats2Go" gives "Stats2 Go".
            if (i > 0 && char.IsUpper(name[i]) && words.Length > 0 && !char.IsUpper(words[words.Length - 1]))
                words.Append(' ');
            words.Append(name[i]);
        }
        return words.ToString();
    }

    /// <summary>
    /// Reads every "PROGRAM n" … "END" block; a program whose steps cannot be read
    /// keeps the first error.
    /// </summary>
    public static List<CalculatorProgram> Parse(string text, ProgramMemory memory)
    {
        var steps = memory.Steps;
        var programs = new List<CalculatorProgram>();
        int? number = null;
        var name = "";
        var bytes = new List<byte>();
        string? error = null;
        var state = new ProgramState();

        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            var first = words[0];

            switch (first.ToUpperInvariant())
            {
                case "PROGRAM":
                    // Without a valid number, the block is ignored up to the next PROGRAM. A
                    // PROGRAM before END drops the open block.
                    number = words.Length > 1 && int.TryParse(words[1], out var n) ? n : null;
                    name = "";
                    bytes = new List<byte>();
                    error = null;
                    state = new ProgramState();
                    continue;
                case "NAME":
                    name = string.Join(' ', words.Skip(1));
                    continue;
                case "END":
                    if (number is not { } programNumber) continue;
                    // Steps past the memory size are still kept, and the program carries this
                    // error unless an earlier one came first.
                    if (error is null && bytes.Count > steps)
                        error = Strings.TooManySteps(steps);
                    programs.Add(new CalculatorProgram(programNumber, name, bytes.ToArray(), error, state));
                    number = null;
                    continue;
            }

            if (number is null) continue;
            // State lines are tried before the step checks, so they still count after an error.
            if (state.Parse(words)) continue;
            if (error is not null) continue;
            // Lines without a leading number, or with nothing after it, are ignored rather than
            // reported.
            if (!int.TryParse(first, out var writtenNumber) || words.Length < 2) continue;

            // First the key codes ("23 11"), which the listout prints next to every
            // line; a step without mnemonic is read from them alone.
            var rest = words.Skip(1).ToArray();
            // Key codes are the leading two-digit words, so "005 23 03 DSP 3" gives "23 03" and
            // "DSP 3". When a mnemonic is present, the key codes are not checked against it.
            var keys = rest.TakeWhile(ProgramCodeTable.IsKeyCodeToken).ToArray();
            var keyText = string.Join(' ', keys);
            var mnemonic = string.Join(' ', rest.Skip(keys.Length));
            // Steps must be numbered 1, 2, 3… without gaps; "007" reads as 7.
            if (writtenNumber != bytes.Count + 1)
                error = Strings.StepExpected(bytes.Count + 1, writtenNumber);
            else if (mnemonic.Length == 0)
            {
                if (memory.Codes.CodeForKeyCodes(keyText) is { } code) bytes.Add(code);
                else error = Strings.UnknownKeyCode(writtenNumber, keyText);
            }
            else if (memory.Codes.CodeFor(mnemonic) is { } code2) bytes.Add(code2);
            else error = Strings.UnknownMnemonic(writtenNumber, mnemonic);
        }
        return programs;
    }

    /// <summary>
    /// The listout: every step with its number, key codes and mnemonic, then the
    /// program's state lines.
    /// </summary>
    public static string Format(IEnumerable<CalculatorProgram> programs, ProgramMemory memory)
    {
        // The header line sits outside any block, so Parse skips it.
        var lines = new List<string> { memory.Header, "" };
        foreach (var program in programs)
        {
            lines.Add($"PROGRAM {program.Number}");
            lines.Add("NAME " + program.Name);
            lines.Add("");
            for (var i = 0; i < program.Steps.Length; i++)
            {
                var code = program.Steps[i];
                var keys = memory.Codes.KeyCodes.TryGetValue(code, out var codeKeys) ? codeKeys : "";
                // Pads to 9 so the mnemonics line up. The longest key codes, "35 71 00", are 8
                // characters.
                var key = keys.PadRight(9);
                lines.Add((i + 1).ToString($"D{memory.StepDigits}") + "  " + key + memory.Codes.MnemonicFor(code));
            }
            lines.AddRange(program.State.Lines);
            lines.Add("");
            lines.Add("END");
            lines.Add("");
        }
        return string.Join("\n", lines);
    }
}
