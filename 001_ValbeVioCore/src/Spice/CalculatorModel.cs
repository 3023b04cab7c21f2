/*
 * Defines a fixed catalogue of Spice calculator models as static read-only instances, each built
 * with an object initializer from shared letter-key and key-label tables. Static fields are
 * initialized in textual order, so the shared tables must stay declared above the model instances,
 * and `All` must stay below them. Otherwise the models would read those tables, or `All` would
 * read the models, while they are still null. `Power` and `Mode` derive the switch-knob ids from a
 * model suffix, and `Merged` layers model-specific letter keys over a shared base table.
 */
using System.Collections.Generic;

namespace ValbeVio.Spice;

/// <summary>
/// Everything the simulator needs to boot and render a Spice calculator: its ROM file, its
/// chassis image and switch geometry, the functions printed under its keys, its letter-key
/// shortcuts, and its register count and memory layout.
/// </summary>
public sealed class CalculatorModel
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string RomFile { get; init; }
    public required string Image { get; init; }
    /// <summary>
    /// Every model must supply a power knob; the mode knob is optional and drives `HasModeSwitch`.
    /// </summary>
    public required SwitchKnob PowerKnob { get; init; }
    public SwitchKnob? ModeKnob { get; init; }
    /// <summary>The HP-34C's backlit keys.</summary>
    public bool LightKeys { get; init; }
    public required IReadOnlyDictionary<char, int> LetterKeys { get; init; }
    public required int RamRegisters { get; init; }
    /// <summary>Whether RAM registers are addressed continuously (33C, 34C, 38C) rather than in
    /// sub-banks.</summary>
    public bool ContinuousMemory { get; init; }
    /// <summary>Which program memory PRGM mode uses.</summary>
    public ProgramMemory ProgramMemory { get; init; }

    /// <summary>
    /// In this catalogue only the HP-31E and HP-32E leave `ModeKnob` unset, so only they report
    /// false.
    /// </summary>
    public bool HasModeSwitch => ModeKnob is not null;

    /// <summary>
    /// Prefixes the suffix with "knob", e.g. "31e" gives "knob31e", and passes the geometry through
    /// unchanged.
    /// </summary>
    private static SwitchKnob Power(string id, float left, float right, float y, float width, float height)
        => new("knob" + id, left, right, y, width, height);

    /// <summary>
    /// Adds a trailing "m" to keep the id apart from the same model's power knob, e.g. "33c" gives
    /// "knob33cm" versus "knob33c".
    /// </summary>
    private static SwitchKnob Mode(string id, float left, float right, float y, float width, float height)
        => new("knob" + id + "m", left, right, y, width, height);

    /// <summary>
    /// Copies `a` into a new dictionary before applying `b`, so the shared base tables used by
    /// several models are never altered. On a duplicate key `b` wins.
    /// </summary>
    private static Dictionary<char, int> Merged(Dictionary<char, int> a, Dictionary<char, int> b)
    {
        var m = new Dictionary<char, int>(a);
        foreach (var (k, v) in b)
        {
            // The indexer overwrites rather than throwing on duplicates. For example, financial
            // base plus { f=13, g=14, ' '=63 } yields s=10, r=11, x=22, f=13, g=14, ' '=63.
            m[k] = v;
        }
        return m;
    }

    /// <summary>The functions printed under the keys.</summary>
    public IReadOnlyDictionary<int, string> FrontLabels { get; init; } = new Dictionary<int, string>();

    /// <summary>The letter keys shared by the 32E/33E/33C.</summary>
    private static readonly Dictionary<char, int> ScientificLetters = new()
    {
        ['f'] = 3, ['g'] = 4, ['x'] = 10, ['d'] = 11, ['s'] = 12, ['r'] = 13, ['e'] = 22,
    };

    /// <summary>The letter keys shared by the 37E/38E/38C.</summary>
    private static readonly Dictionary<char, int> FinancialLetters = new()
    {
        ['s'] = 10, ['r'] = 11, ['x'] = 22,
    };

    /// <summary>
    /// Keys are keyboard positions in `10 * row + column` form; this table is used only by the
    /// HP-32E.
    /// </summary>
    private static readonly Dictionary<int, string> Hp32eLabels = new()
    {
        [0] = "x²", [1] = "π", [2] = "LSTx",
        [10] = "Q⁻¹", [11] = "x̂", [12] = "r", [13] = "s", [14] = "n!",
        [20] = "MANT", [21] = "RAD", [22] = "GRD", [23] = "DEG",
        [30] = "→mm", [31] = "SIN⁻¹", [32] = "COS⁻¹", [33] = "TAN⁻¹",
        [40] = "→°C", [41] = "→P", [42] = "→DEG", [43] = "→H",
        [50] = "→kg", [51] = "SINH⁻¹", [52] = "COSH⁻¹", [53] = "TANH⁻¹",
        [60] = "→ltr", [61] = "eˣ", [62] = "10ˣ", [63] = "Δ%"
    };

    /// <summary>
    /// Shared by the HP-33E and HP-33C, which use the same key labels.
    /// </summary>
    private static readonly Dictionary<int, string> Hp33Labels = new()
    {
        [0] = "BST", [1] = "RTN", [2] = "NOP",
        [10] = "DEG", [11] = "RAD", [12] = "GRD", [13] = "x̄", [14] = "s",
        [20] = "MANT", [21] = "INT", [22] = "FRAC", [23] = "ABS",
        [30] = "x<0", [31] = "SIN⁻¹", [32] = "COS⁻¹", [33] = "TAN⁻¹",
        [40] = "x>0", [41] = "→P", [42] = "→DEG", [43] = "→H",
        [50] = "x≠0", [51] = "eˣ", [52] = "10ˣ", [53] = "1/x",
        [60] = "x=0", [61] = "x²", [62] = "π", [63] = "%"
    };

    /// <summary>
    /// Used only by the HP-34C.
    /// </summary>
    private static readonly Dictionary<int, string> Hp34cLabels = new()
    {
        [0] = "DSP I", [1] = "RTN", [2] = "LBL",
        [10] = "x⇄(i)", [11] = "DEL", [12] = "BST", [13] = "SST",
        [20] = "MANT", [21] = "INT", [22] = "FRAC", [23] = "ABS",
        [30] = "%", [31] = "Δ%", [32] = "x̄", [33] = "s",
        [40] = "SF", [41] = "ŷ", [42] = "r", [43] = "L.R.",
        [50] = "CF", [51] = "x!", [52] = "1/x", [53] = "yˣ",
        [60] = "F?", [61] = "LSTx", [62] = "π", [63] = "PSE",
    };

    /// <summary>
    /// Shared by the HP-38E and HP-38C; row 0 labels positions 0 to 4 because that row has five
    /// keys.
    /// </summary>
    private static readonly Dictionary<int, string> Hp38Labels = new()
    {
        [0] = "12×", [1] = "12÷", [2] = "CF₀", [3] = "CFⱼ", [4] = "Nⱼ",
        [10] = "yˣ", [11] = "eˣ", [12] = "LN", [20] = "LAST x", [21] = "EEX", [22] = "R↓", [23] = "CLP",
        [30] = "P/R", [31] = "GTO", [32] = "BST", [33] = "SST",
        [40] = "MEM", [41] = "PSE", [42] = "x≤y", [43] = "x=0",
        [50] = "FRAC", [51] = "x̂,r", [52] = "ŷ,r", [53] = "n!",
        [60] = "x̄w", [61] = "x̄", [62] = "s", [63] = "Σ−"
    };

    /// <summary>
    /// Sets no mode knob, no front labels (so the empty default applies), and its own letter table
    /// with 'f' at 14. `ContinuousMemory` and `ProgramMemory` keep their defaults.
    /// </summary>
    public static readonly CalculatorModel Hp31e = new()
    {
        Id = "hp31e", Name = "HP-31E", RomFile = "HP31E", Image = "hp31e",
        PowerKnob = Power("31e", 77f, 88f, 150.5f, width: 21f, height: 12f),
        LetterKeys = new Dictionary<char, int>()
        {
            ['f'] = 14, ['x'] = 10, ['d'] = 11, ['s'] = 12, ['r'] = 13, ['e'] = 22
        },
        RamRegisters = 32,
    };
    /// <summary>
    /// Uses `ScientificLetters` directly rather than a merged copy, so this model exposes the
    /// shared table instance itself.
    /// </summary>
    public static readonly CalculatorModel Hp32e = new()
    {
        Id = "hp32e", Name = "HP-32E", RomFile = "HP32E", Image = "hp32e",
        PowerKnob = Power("32e", 77.5f, 90.5f, 149.5f, width: 19.5f, height: 12.5f),
        FrontLabels = Hp32eLabels, LetterKeys = ScientificLetters, RamRegisters = 32,
    };
    /// <summary>
    /// Differs from the HP-33C below only in knob geometry and in leaving `ContinuousMemory` false.
    /// </summary>
    public static readonly CalculatorModel Hp33e = new()
    {
        Id = "hp33e", Name = "HP-33E", RomFile = "HP33E", Image = "hp33e",
        PowerKnob = Power("33e", 77f, 87.5f, 151f, width: 21f, height: 12.5f),
        ModeKnob = Mode("33e", 179f, 192f, 151f, width: 20f, height: 12.5f),
        FrontLabels = Hp33Labels, LetterKeys = Merged(ScientificLetters, new() { ['t'] = 2, [' '] = 63 }),
        RamRegisters = 32, ProgramMemory = ProgramMemory.Hp33,
    };
    /// <summary>
    /// Calls `Merged` separately from the HP-33E, so the two models hold distinct but equal letter
    /// tables.
    /// </summary>
    public static readonly CalculatorModel Hp33c = new()
    {
        Id = "hp33c", Name = "HP-33C", RomFile = "HP33C", Image = "hp33c",
        PowerKnob = Power("33c", 78f, 90f, 149.5f, width: 19f, height: 12.5f),
        ModeKnob = Mode("33c", 180f, 188f, 149.5f, width: 24f, height: 12.5f),
        FrontLabels = Hp33Labels, LetterKeys = Merged(ScientificLetters, new() { ['t'] = 2, [' '] = 63 }),
        RamRegisters = 32, ContinuousMemory = true, ProgramMemory = ProgramMemory.Hp33,
    };
    /// <summary>
    /// The only model with 64 RAM registers and lit keys; its letter table is standalone rather
    /// than merged.
    /// </summary>
    public static readonly CalculatorModel Hp34c = new()
    {
        Id = "hp34c", Name = "HP-34C", RomFile = "HP34C", Image = "hp34c",
        PowerKnob = Power("34c", 78.5f, 88.5f, 156f, width: 20f, height: 11f),
        ModeKnob = Mode("34c", 181f, 192.5f, 156f, width: 20.5f, height: 11f),
        FrontLabels = Hp34cLabels, LightKeys = true,
        LetterKeys = new Dictionary<char, int>()
        {
            ['f'] = 3, ['g'] = 4, ['h'] = 14, ['a'] = 0, ['b'] = 1, ['x'] = 10,
            ['t'] = 11, ['s'] = 12, ['r'] = 13, ['e'] = 22, [' '] = 63,
        },
        RamRegisters = 64, ContinuousMemory = true, ProgramMemory = ProgramMemory.Hp34,
    };
    /// <summary>
    /// Keeps the default program memory and has no front labels, unlike the HP-38 models.
    /// </summary>
    public static readonly CalculatorModel Hp37e = new()
    {
        Id = "hp37e", Name = "HP-37E", RomFile = "HP37E", Image = "hp37e",
        PowerKnob = Power("37e", 76.5f, 86f, 150.5f, width: 22.5f, height: 13f),
        ModeKnob = Mode("37e", 179f, 188f, 150.5f, width: 24f, height: 13f),
        LetterKeys = Merged(FinancialLetters, new() { ['f'] = 14 }),
        RamRegisters = 48,
    };
    /// <summary>
    /// Shares labels and letter keys with the HP-38C but uses sub-banked RAM and the HP-38E program
    /// memory.
    /// </summary>
    public static readonly CalculatorModel Hp38e = new()
    {
        Id = "hp38e", Name = "HP-38E", RomFile = "HP38E", Image = "hp38e",
        PowerKnob = Power("38e", 75.5f, 87.5f, 152f, width: 22f, height: 11.5f),
        ModeKnob = Mode("38e", 180f, 192.5f, 152f, width: 20.5f, height: 11.5f),
        FrontLabels = Hp38Labels, LetterKeys = Merged(FinancialLetters, new() { ['f'] = 13, ['g'] = 14, [' '] = 63 }),
        RamRegisters = 48, ProgramMemory = ProgramMemory.Hp38e,
    };
    /// <summary>
    /// Same letter keys as the HP-38E, built by a separate `Merged` call, with continuous RAM and
    /// its own program memory.
    /// </summary>
    public static readonly CalculatorModel Hp38c = new()
    {
        Id = "hp38c", Name = "HP-38C", RomFile = "HP38C", Image = "hp38c",
        PowerKnob = Power("38c", 75.5f, 87.5f, 150.5f, width: 21.5f, height: 12f),
        ModeKnob = Mode("38c", 179.5f, 192f, 150.5f, width: 20.5f, height: 12f),
        FrontLabels = Hp38Labels, LetterKeys = Merged(FinancialLetters, new() { ['f'] = 13, ['g'] = 14, [' '] = 63 }),
        RamRegisters = 48, ContinuousMemory = true, ProgramMemory = ProgramMemory.Hp38c,
    };

    /// <summary>
    /// The order here fixes the enumeration order for any caller of `All`.
    /// </summary>
    public static readonly IReadOnlyList<CalculatorModel> All =
        [Hp31e, Hp32e, Hp33e, Hp33c, Hp34c, Hp37e, Hp38e, Hp38c];
}
