/*
 * Defines the five calculator models as static instances. Each model pairs its names and file
 * names with a table from typed characters to key codes. Letter tables are built by copying a base
 * table and then adding or overriding entries, so no model's edits reach another. The HP-12C uses
 * the scientific table itself. Find searches All by Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValbeVio.Voyager;

/// <summary>The Voyager calculators: HP-10C, HP-11C, HP-12C, HP-15C and HP-16C.</summary>
public sealed class CalculatorModel
{
    private static readonly Dictionary<char, int> CommonLetters = new()
    {
        ['f'] = 42, ['g'] = 43, ['s'] = 44,
        ['r'] = 45, ['o'] = 41, ['x'] = 34,
        ['d'] = 33, [' '] = 31,
    };

    /// <summary>
    /// Static fields initialize in text order. CommonLetters must stay above this line, and both
    /// tables above the models, or With would receive null.
    /// </summary>
    private static readonly Dictionary<char, int> ScientificLetters = With(CommonLetters, ('c', 16), ('e', 26));

    private static Dictionary<char, int> With(IReadOnlyDictionary<char, int> source, params (char letter, int code)[] extra)
    {
        // Copies the table so the extras never change the source.
        var copy = source.ToDictionary(p => p.Key, p => p.Value);
        // The indexer replaces an existing letter instead of throwing, so a letter repeated in
        // extra keeps its last code.
        foreach (var (letter, code) in extra)
            copy[letter] = code;
        return copy;
    }

    /// <summary>
    /// Maps 'p' to code 43 and has no 'g' entry. Only this model sets Emulation to Manual; the
    /// others keep the enum's default.
    /// </summary>
    public static readonly CalculatorModel Hp10c = new()
    {
        Id = "hp10c", Name = "HP-10C", RomFile = null, Image = "hp10c",
        LetterKeys = new Dictionary<char, int>
        {
            ['f'] = 42, ['s'] = 44, ['r'] = 45,
            ['o'] = 41, ['x'] = 34, ['d'] = 33,
            [' '] = 31, ['c'] = 16, ['e'] = 26,
            ['t'] = 22, ['p'] = 43,
        },
        Emulation = EmulationKind.Manual,
        ProgramMemory = ProgramMemory.Hp10c,
    };

    public static readonly CalculatorModel Hp11c = new()
    {
        Id = "hp11c", Name = "HP-11C", RomFile = "11c", Image = "hp11c",
        LetterKeys = With(ScientificLetters, ('t', 22)),
        ProgramMemory = ProgramMemory.Hp11c,
    };

    public static readonly CalculatorModel Hp12c = new()
    {
        Id = "hp12c", Name = "HP-12C", RomFile = "12c", Image = "hp12c",
        LetterKeys = ScientificLetters,
        ProgramMemory = ProgramMemory.Hp12c,
    };

    public static readonly CalculatorModel Hp15c = new()
    {
        Id = "hp15c", Name = "HP-15C", RomFile = "15c", Image = "hp15c",
        LetterKeys = With(ScientificLetters, ('t', 22)),
        RamRegisters = 80,
        ProgramMemory = ProgramMemory.Hp15c,
    };

    /// <summary>
    /// Character keys are case-sensitive, so 'c' (49) and 'C' (13) are separate entries.
    /// </summary>
    public static readonly CalculatorModel Hp16c = new()
    {
        Id = "hp16c", Name = "HP-16C", RomFile = "16c", Image = "hp16c",
        // The 16C's digits are A-F.
        LetterKeys = With(CommonLetters, ('c', 49), ('t', 22),
            ('A', 11), ('B', 12), ('C', 13),
            ('D', 14), ('E', 15), ('F', 16)),
        ProgramMemory = ProgramMemory.Hp16c,
    };

    public static readonly IReadOnlyList<CalculatorModel> All = new[] { Hp10c, Hp11c, Hp12c, Hp15c, Hp16c };

    /// <summary>
    /// Needs an exact, case-sensitive match, so an id such as "HP11C" returns null.
    /// </summary>
    public static CalculatorModel? Find(string id) => All.FirstOrDefault(m => m.Id == id);

    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>The ROM file's basename, or <c>null</c>.</summary>
    public string? RomFile { get; init; }

    public required string Image { get; init; }

    /// <summary>The key codes of this calculator's letter keys.</summary>
    public required IReadOnlyDictionary<char, int> LetterKeys { get; init; }

    public EmulationKind Emulation { get; init; }
    public ProgramMemory ProgramMemory { get; init; }
    /// <summary>
    /// Only the HP-15C overrides this, with 80.
    /// </summary>
    public int RamRegisters { get; init; } = 40;

    /// <summary>The emulated clock's rate.</summary>
    public double InstructionsPerSecond { get; init; } = 3839.285714285714;
}
