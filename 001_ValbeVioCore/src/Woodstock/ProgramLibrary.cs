/*
 * Reads and writes program files in a line-based text format of PROGRAM, NAME, numbered step and
 * END lines. ProgramLibrary parses each application .txt in a machine's folder into named
 * collections sorted by name, and caches them per folder under a signature made of file names and
 * write times. UserPrograms holds the machine's own user file, caches it by modification date, and
 * rewrites it through Format via a temporary file. ResourceFile finds bundled files, which
 * FolderFor copies into a machine folder when that folder is first created.
 */
using System.Text;

namespace ValbeVio.Woodstock;

/// <summary>Standard libraries and user files in Solution Books' program format.</summary>
public static class ProgramLibrary
{
    /// <summary>
    /// Latin1 maps each byte to one character, so each file byte reads and writes as a single char.
    /// </summary>
    public static readonly Encoding FileEncoding = Encoding.Latin1;

    // (signature, collections): rescan only when a file set's signature changes.
    private static readonly Dictionary<string, (string Signature, List<ProgramCollection> Collections)> Cache = new();

    /// <summary>The application program collections in the machine's folder, sorted by name.</summary>
    public static IReadOnlyList<ProgramCollection> Collections(ProgramMemory memory)
    {
        var files = ApplicationFiles(memory);
        string signature = Signature(files);
        string folder = UserPrograms.FolderFor(memory);
        // A change to any file's name or write time changes the signature, and every file in the
        // folder is then parsed again.
        if (Cache.TryGetValue(folder, out var cached) && cached.Signature == signature)
            return cached.Collections;

        var collections = new List<ProgramCollection>();
        foreach (string path in files)
        {
            string text;
            // Only an unreadable file is skipped; the rest of the scan goes on.
            try { text = File.ReadAllText(path, FileEncoding); } catch (IOException) { continue; }
            var programs = Parse(text, memory);
            // A file with no PROGRAM…END block is left out of the list.
            if (programs.Count != 0) collections.Add(new ProgramCollection(CollectionName(path, memory), programs));
        }
        collections.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        Cache[folder] = (signature, collections);
        return collections;
    }

    private static List<string> ApplicationFiles(ProgramMemory memory)
    {
        string folder = UserPrograms.FolderFor(memory);
        if (!Directory.Exists(folder)) return new List<string>();
        // The user file is excluded by a case-insensitive name match, and ordinal ordering keeps
        // the signature stable between calls.
        return Directory.GetFiles(folder, "*.txt")   // application files live here flat
            .Where(p => !string.Equals(Path.GetFileName(p), memory.UserFile + ".txt", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Differs whenever a file is added, removed or modified.</summary>
    private static string Signature(IEnumerable<string> files) =>
        string.Join(";", files.Select(p => Path.GetFileName(p) + "@" + File.GetLastWriteTimeUtc(p).Ticks));

    /// <summary>
    /// Prefixes are tried in order, and Header+"C" comes before Header so its C is not kept.
    /// Example with Header "XYZ": the stem "XYZCFinanceSolutions" becomes "FinanceSolutions", then
    /// "Finance"; a stem of "MathPack" becomes "Math Pack".
    /// </summary>
    private static string CollectionName(string path, ProgramMemory memory)
    {
        string stem = Path.GetFileNameWithoutExtension(path);
        string name = stem;
        foreach (string prefix in new[] { memory.Library, memory.Header + "C", memory.Header })
        {
            if (!stem.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rest = stem[prefix.Length..];
            if (rest.EndsWith("Solutions", StringComparison.Ordinal)) rest = rest[..^"Solutions".Length];
            // A stem that is only the prefix (or the prefix plus Solutions) leaves nothing, so the
            // next prefix is tried; if no prefix fits, the whole stem is kept.
            if (rest.Length <= 0) continue;
            name = rest;
            break;
        }
        // This also strips Solutions when no prefix matched, but never down to an empty name.
        if (name.EndsWith("Solutions", StringComparison.Ordinal) && name.Length > "Solutions".Length)
            name = name[..^"Solutions".Length];
        var result = new StringBuilder();   // a space before each capital that follows a non-capital
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]) &&
                (result.Length <= 0 || !char.IsUpper(result[^1]))) result.Append(' ');
            result.Append(name[i]);
        }
        return result.ToString();
    }

    /// <summary>Parses the Solution Books text file — tolerantly: a damaged program becomes one
    /// whose <see cref="CalculatorProgram.Error"/> is set, not one that aborts the file.</summary>
    public static List<CalculatorProgram> Parse(string text, ProgramMemory memory)
    {
        int capacity = memory.Steps;
        var programs = new List<CalculatorProgram>();
        // A null number means no program is open, so step lines and END are ignored.
        int? number = null;
        string name = "";
        var steps = new List<byte>();
        ProgramError? error = null;

        // Splitting on both CR and LF and dropping empty entries handles CRLF endings and blank
        // lines.
        foreach (string rawLine in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var words = rawLine.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0].ToUpperInvariant())
            {
                case "PROGRAM":
                    // A PROGRAM line without a numeric number leaves no program open, so its steps
                    // are dropped. A new PROGRAM line before END discards the unfinished program.
                    number = words.Length > 1 && int.TryParse(words[1], out int n) ? n : null;
                    name = "";
                    steps = new List<byte>();
                    error = null;
                    continue;
                case "NAME":
                    name = string.Join(' ', words.Skip(1));
                    continue;
                case "END":
                    // A program only counts once its END is read; an END with no open program does
                    // nothing.
                    if (number is int p)
                    {
                        // Steps beyond capacity are still kept. The program carries the error only
                        // when no earlier error was recorded.
                        if (error == null && steps.Count > capacity) error = new ProgramError.TooManySteps(capacity);
                        programs.Add(new CalculatorProgram(p, name, steps.ToArray(), error));
                        number = null;
                    }
                    continue;
                default:
                    // Once a program has an error, its remaining lines are skipped until END.
                    if (number == null || error != null) continue;          // prose before PROGRAM
                    // Lines that do not start with an integer or have nothing after it, such as
                    // notes, are passed over.
                    if (!int.TryParse(words[0], out int index) || words.Length < 2) continue;
                    string[] rest = words.Skip(1).ToArray();
                    // Leading key-code tokens are split off, and whatever follows is read as the
                    // mnemonic.
                    string[] keys = rest.TakeWhile(ProgramCodeTable.IsKeyCodeToken).ToArray();
                    string keyCodes = string.Join(' ', keys);
                    string words2 = string.Join(' ', rest.Skip(keys.Length));
                    // Steps must be numbered 1, 2, 3…; after three steps a line numbered 5 records
                    // StepExpected(4, 5).
                    if (index != steps.Count + 1) { error = new ProgramError.StepExpected(steps.Count + 1, index); continue; }
                    // When a mnemonic is present it decides the code; the key codes are used only
                    // when the line has no mnemonic.
                    if (words2.Length == 0)
                    {
                        if (memory.Codes.CodeForKeyCodes(keyCodes) is byte code) steps.Add(code);
                        else error = new ProgramError.UnknownKeyCode(index, keyCodes);
                    }
                    else if (memory.Codes.CodeFor(words2) is byte parsed) steps.Add(parsed);
                    else error = new ProgramError.UnknownMnemonic(index, words2);
                    continue;
            }
        }
        return programs;
    }

    /// <summary>The Solution Books file format, the inverse of Parse.</summary>
    public static string Format(IEnumerable<CalculatorProgram> programs, ProgramMemory memory)
    {
        var lines = new List<string>();
        lines.Add(memory.Header);
        lines.Add("");
        foreach (var program in programs)
        {
            lines.Add($"PROGRAM {program.Number}");
            lines.Add("NAME " + program.Name);
            lines.Add("");
            for (int i = 0; i < program.Steps.Length; i++)
            {
                byte step = program.Steps[i];
                string mnemonic = memory.Codes.MnemonicFor(step);
                string keys = memory.Codes.KeyCodes.TryGetValue(step, out string? k) ? k : "";
                // D2 pads to two digits, so step 1 prints as "01" and step 100 as "100". The key
                // codes are padded to nine characters before the mnemonic.
                lines.Add($"{i + 1:D2}  {keys.PadRight(9)}{mnemonic}");
            }
            lines.Add("");
            lines.Add("END");
            lines.Add("");
        }
        // Lines are joined with LF only.
        return string.Join("\n", lines);
    }
}

/// <summary>The user's own program file, one per machine, kept in the machine's folder.</summary>
public sealed class UserPrograms
{
    public static UserPrograms Shared { get; } = new();

    private UserPrograms() { }

    /// <summary>The machine's folder, installing a copy of the application libraries
    /// (and any user file) into a new one.</summary>
    public static string FolderFor(ProgramMemory memory)
    {
        // With no machine folder, the shared root folder is used and nothing is installed.
        if (memory.Folder.Length == 0) return Folder;
        string folder = Path.Combine(Folder, memory.Folder);
        InstallApplications(folder, memory);
        return folder;
    }

    private static void InstallApplications(string target, ProgramMemory memory)
    {
        // Only a folder that does not exist yet is filled; an existing folder is never refreshed.
        if (Directory.Exists(target)) return;
        // IO and access errors are swallowed, so copying stops at the failing file and FolderFor
        // still returns the path.
        try
        {
            Directory.CreateDirectory(target);
            foreach (string source in ResourceFile.Paths(memory.Library, "txt"))
                File.Copy(source, Path.Combine(target, Path.GetFileName(source)));

            // A user file in the root folder is copied into the new machine folder, and the
            // original stays where it is.
            string legacy = Path.Combine(Folder, memory.UserFile + ".txt");
            if (File.Exists(legacy)) File.Copy(legacy, Path.Combine(target, memory.UserFile + ".txt"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static string Folder => AppSettings.Folder;

    public static string PathFor(ProgramMemory memory) => Path.Combine(FolderFor(memory), memory.UserFile + ".txt");

    /// <summary>
    /// Both caches are keyed by the user file's name, not by its folder.
    /// </summary>
    private readonly Dictionary<string, List<CalculatorProgram>> files = new();
    private readonly Dictionary<string, DateTime?> modificationDates = new();

    private static DateTime? ModificationDate(ProgramMemory memory)
    {
        string path = PathFor(memory);
        return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
    }

    public IReadOnlyList<CalculatorProgram> Programs(ProgramMemory memory)
    {
        var modified = ModificationDate(memory);
        // The cached list is reused only while the file's write time, or its absence (null), is
        // unchanged.
        if (files.TryGetValue(memory.UserFile, out var cached) &&
            modificationDates.GetValueOrDefault(memory.UserFile) == modified) return cached;
        modificationDates[memory.UserFile] = modified;

        var parsed = new List<CalculatorProgram>();
        try
        {
            // A missing file gives an empty list that is cached, so the first Save can create the
            // file.
            if (File.Exists(PathFor(memory)))
                parsed = ProgramLibrary.Parse(File.ReadAllText(PathFor(memory), ProgramLibrary.FileEncoding), memory);
        }
        catch (IOException)
        {
            files.Remove(memory.UserFile); // not cached: read again next time, and not written over
            return parsed;
        }
        files[memory.UserFile] = parsed;
        return parsed;
    }

    public void Save(byte[] steps, string name, int? number, ProgramMemory memory)
    {
        var existing = Programs(memory).ToList();
        // If the number is null or not found, the program is appended as one more than the highest
        // number: 1, 2 and 5 give 6, and an empty list gives 1. A replaced program keeps its
        // number, and any parse error is cleared.
        int index = number is int n ? existing.FindIndex(p => p.Number == n) : -1;
        if (index >= 0)
            existing[index] = new CalculatorProgram(existing[index].Number, name, steps, null);
        else
            existing.Add(new CalculatorProgram(existing.Select(p => p.Number).DefaultIfEmpty().Max() + 1, name, steps, null));
        Write(existing, memory);
    }

    public void Delete(int number, ProgramMemory memory)
    {
        // The remaining programs are renumbered from 1 in file order; deleting 2 from 1, 2, 3
        // leaves 1, 2. An unknown number still rewrites the file with this renumbering.
        var renumbered = Programs(memory).Where(p => p.Number != number)
            .Select((p, i) => p with { Number = i + 1 }).ToList();
        Write(renumbered, memory);
    }

    private void Write(List<CalculatorProgram> programs, ProgramMemory memory)
    {
        // Writing requires that Programs has read this file. After a read failure the entry is
        // gone, so this throws with the path instead of replacing the file with a partial list.
        if (!files.ContainsKey(memory.UserFile)) throw new IOException(Strings.FileNotRead(PathFor(memory)));
        Directory.CreateDirectory(FolderFor(memory));
        string text = ProgramLibrary.Format(programs, memory);
        string path = PathFor(memory);
        // The text goes to a temporary file first and is then moved over the target, so the user
        // file is replaced whole.
        string temp = path + ".tmp";
        File.WriteAllText(temp, text, ProgramLibrary.FileEncoding);
        File.Move(temp, path, overwrite: true);
        files[memory.UserFile] = programs;
        // The cache takes the written list and the new write time, so the next Programs call does
        // not parse the file again.
        modificationDates[memory.UserFile] = ModificationDate(memory);
    }
}

/// <summary>The bundled resource files: standard programs and ROM images.</summary>
public static class ResourceFile
{
    public static string Folder => Path.Combine(ResourceRoot.Folder, "Woodstock");

    /// <summary>The files whose names begin with <paramref name="prefix"/>, by name.</summary>
    public static IReadOnlyList<string> Paths(string prefix, string ext) =>
        Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*." + ext)
                .Where(p => Path.GetFileNameWithoutExtension(p).StartsWith(prefix, StringComparison.Ordinal))
                .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal).ToList()
            : Array.Empty<string>();

    /// <summary>
    /// Returns null when the file is absent; MicrocodeCalculator then has no core and reports
    /// IsAvailable as false.
    /// </summary>
    public static string? PathOf(string name, string extension)
    {
        string path = Path.Combine(Folder, name + "." + extension);
        return File.Exists(path) ? path : null;
    }
}
