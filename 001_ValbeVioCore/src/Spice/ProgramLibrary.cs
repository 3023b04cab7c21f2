namespace ValbeVio.Spice;

using System.Text;

/// <summary>
/// Reads and writes program files in the calculator's printer-listing notation (<c>PROGRAM</c>
/// <c>n</c>, <c>NAME</c>, <c>END</c>, one step per line with its key codes and mnemonic). Each
/// calculator keeps its files in its own folder (see <see cref="UserPrograms.FolderFor"/>); the
/// file named after the calculator's writable memory is held apart from the others, which are
/// listed as the calculator's program collections.
/// </summary>
/// <remarks>
/// A step is read from its key codes when no mnemonic follows them, otherwise from its mnemonic.
/// Blank lines are ignored.
/// </remarks>
public static class ProgramLibrary
{
    /// <summary>
    /// The encoding program files are read and written in.
    /// </summary>
    /// <remarks>
    /// Latin-1 keeps every key label that isn't ASCII to a single byte.
    /// </remarks>
    public static readonly Encoding FileEncoding = Encoding.Latin1;

    /// <summary>
    /// Every program collection in the calculator's folder, the writable memory's file excepted,
    /// listed alphabetically by name.
    /// </summary>
    /// <remarks>
    /// A file that can't be read or holds no programs contributes nothing. Each collection's name is
    /// taken from its file name (see <see cref="CollectionName"/>). Cached until the folder's files
    /// or their modification times change.
    /// </remarks>
    public static IReadOnlyList<ProgramCollection> Collections(ProgramMemory memory)
    {
        var folder = UserPrograms.FolderFor(memory);
        var paths = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.txt")
                .Where(p => !string.Equals(Path.GetFileName(p), memory.UserFile + ".txt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal).ToList()
            : [];
        // Built from each file's name and write time, so adding, removing, renaming or saving any
        // file changes it and forces a re-read.
        var signature = string.Join(";", paths.Select(
            p => Path.GetFileName(p) + "@" + File.GetLastWriteTimeUtc(p).Ticks));
        if (Cache.TryGetValue(memory.Folder, out var cached) && cached.Signature == signature)
        {
            return cached.Collections;
        }
        var result = new List<ProgramCollection>();
        foreach (var path in paths)
        {
            string text;
            try { text = File.ReadAllText(path, FileEncoding); }
            catch (IOException) { continue; }
            var programs = Parse(text, memory);
            if (programs.Count > 0)
            {
                result.Add(new ProgramCollection(CollectionName(path, memory), programs));
            }
        }
        // The list shown is ordered by collection name, not by file name.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        Cache[memory.Folder] = (signature, result);
        return result;
    }

    /// <summary>
    /// The name a file's programs are grouped under: the file's own name with the calculator's
    /// library or header prefix and a <c>Solutions</c> suffix dropped, spelled out in words.
    /// </summary>
    private static string CollectionName(string path, ProgramMemory memory)
    {
        var file = Path.GetFileNameWithoutExtension(path);
        var name = file;
        // The longest of the library name, the header with a "C" and the header that leads the
        // file name and is followed by a capital is removed.
        foreach (var prefix in new[] { memory.Library, memory.Header + "C", memory.Header }
                     .Distinct().OrderByDescending(p => p.Length))
        {
            if (!file.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            var rest = file[prefix.Length..];
            if (rest.Length == 0 || !char.IsUpper(rest[0]))
            {
                continue;
            }
            if (rest.EndsWith("Solutions", StringComparison.Ordinal))
            {
                rest = rest[..^"Solutions".Length];
            }
            // A file named only prefix plus "Solutions" leaves nothing, so the next, shorter
            // prefix is tried.
            if (rest.Length > 0)
            {
                name = rest;
                break;
            }
        }
        // Applied whether or not a prefix matched; a file named exactly "Solutions" keeps its
        // name.
        if (name.EndsWith("Solutions", StringComparison.Ordinal) && name.Length > "Solutions".Length)
        {
            name = name[..^"Solutions".Length];
        }
        // "StatisticsAbout" -> "Statistics About": split where a capital follows a non-capital.
        var spaced = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            // Runs of capitals stay together: "ABCTools" becomes "ABCTools", not "A B C Tools".
            if (i > 0 && char.IsUpper(name[i]) && (spaced.Length <= 0 || !char.IsUpper(spaced[^1])))
            {
                spaced.Append(' ');
            }
            spaced.Append(name[i]);
        }
        return spaced.ToString();
    }

    /// <summary>
    /// Reads a program listing, in any case, spacing and line layout.
    /// </summary>
    /// <remarks>
    /// Step numbers must run on from 1. A misnumbered step, an unrecognised key code or mnemonic, or
    /// a program longer than the calculator's memory is recorded as the program's error, and the
    /// program's remaining steps are skipped.
    /// </remarks>
    public static List<CalculatorProgram> Parse(string text, ProgramMemory memory)
    {
        var programs = new List<CalculatorProgram>();
        int? number = null;
        var name = "";
        var steps = new List<byte>();
        string? error = null;
        // Splitting on both characters accepts CR, LF and CRLF endings; empty entries drop blank
        // lines.
        foreach (var raw in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (line.Length == 0)
            {
                continue;
            }
            switch (line[0].ToUpperInvariant())
            {
                case "PROGRAM":
                    // A PROGRAM line without a readable number leaves no program open, so its
                    // steps and its END are ignored. A new PROGRAM line discards any program left
                    // without an END.
                    number = line.Length > 1 && int.TryParse(line[1], out var n) ? n : null;
                    name = "";
                    steps = [];
                    error = null;
                    break;
                case "NAME":
                    name = string.Join(' ', line.Skip(1));
                    break;
                // An END with no program open falls through to the default case, where it isn't a
                // step number, so it is ignored.
                case "END" when number is { } programNumber:
                    if (error is null && steps.Count > memory.Steps)
                    {
                        error = Strings.TooManySteps(memory.Steps);
                    }
                    // Copied, so the next program's list can't alter this one.
                    programs.Add(new CalculatorProgram(programNumber, name, [.. steps], error));
                    number = null;
                    break;
                default:
                    // After the first error, and outside any program, step lines are skipped. A
                    // step number with nothing after it is ignored.
                    if (number is not null && error is null
                        && int.TryParse(line[0], out var step) && line.Length >= 2)
                    {
                        var body = line.Skip(1).ToArray();
                        // Leading tokens that look like key codes are the codes. Everything after
                        // the first one that doesn't is the mnemonic.
                        var keyTokens = body.TakeWhile(ProgramCodeTable.IsKeyCodeToken).ToArray();
                        var codes = string.Join(' ', keyTokens);
                        var mnemonic = string.Join(' ', body.Skip(keyTokens.Length));
                        if (step != steps.Count + 1)
                        {
                            error = Strings.StepExpected(steps.Count + 1, step);
                        }
                        else if (mnemonic.Length == 0)
                        {
                            if (memory.Codes.CodeForKeyCodes(codes) is { } code)
                            {
                                steps.Add(code);
                            }
                            else
                            {
                                error = Strings.UnknownKeyCode(step, codes);
                            }
                        }
                        else if (memory.Codes.CodeFor(mnemonic) is { } code)
                        {
                            steps.Add(code);
                        }
                        else
                        {
                            error = Strings.UnknownMnemonic(step, mnemonic);
                        }
                    }
                    break;
            }
        }
        return programs;
    }

    /// <summary>
    /// Prints a program library in the calculator printer's layout, steps numbered from 1.
    /// </summary>
    public static string Format(IEnumerable<CalculatorProgram> programs, ProgramMemory memory)
    {
        var lines = new List<string> { memory.Header, "" };
        foreach (var program in programs)
        {
            lines.Add($"PROGRAM {program.Number}");
            lines.Add("NAME " + program.Name);
            lines.Add("");
            for (var i = 0; i < program.Steps.Length; i++)
            {
                var code = program.Steps[i];
                // A code with no key codes gets a blank column, so Parse reads that step back by
                // its mnemonic.
                var keys = memory.Codes.KeyCodes.TryGetValue(code, out var k) ? k : "";
                // For example, step 7 prints as "007" on a three-digit calculator and as "07"
                // otherwise. Key codes fill nine columns before the mnemonic.
                lines.Add($"{(i + 1).ToString(memory.StepDigits == 3 ? "D3" : "D2")}  {keys.PadRight(9)}{memory.Codes.MnemonicFor(code)}");
            }
            lines.Add("");
            lines.Add("END");
            lines.Add("");
        }
        return string.Join('\n', lines);
    }

    private static readonly Dictionary<string, (string Signature, List<ProgramCollection> Collections)> Cache = [];
}
