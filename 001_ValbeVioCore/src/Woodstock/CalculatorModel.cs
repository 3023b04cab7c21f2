namespace ValbeVio.Woodstock;

/// The emulated calculator models.
public sealed class CalculatorModel
{

    /// Front-panel key codes to the codes the ACT sees, for the HP-25's layout.
    public static readonly IReadOnlyDictionary<int, byte> Hp25KeyCodes = new Dictionary<int, byte>
    {
        [14] = O(260), [13] = O(261), [12] = O(262), [11] = O(263), [15] = O(264),
        [24] = O(100), [23] = O(101), [22] = O(102), [21] = O(103), [25] = O(104),
        [33] = O(320), [32] = O(321), [31] = O(323), [34] = O(324),
        [9] = O(140), [8] = O(141), [7] = O(142), [41] = O(143),
        [6] = O(240), [5] = O(241), [4] = O(242), [51] = O(243),
        [3] = O(160), [2] = O(161), [1] = O(162), [61] = O(163),
        [74] = O(220), [73] = O(221), [0] = O(222), [71] = O(223),
    };

    /// The shifted labels on the HP-25's keys.
    public static readonly IReadOnlyDictionary<int, string> Hp25BlueLabels = new Dictionary<int, string>
    {
        [21] = "%", [22] = "1/x",
        [32] = "DEG", [33] = "RAD", [34] = "GRD",
        [41] = "x<0", [7] = "eˣ",   [8] = "10ˣ",   [9] = "→P",
        [51] = "x≥0", [4] = "sin⁻¹", [5] = "cos⁻¹", [6] = "tan⁻¹",
        [61] = "x≠0", [1] = "FRAC",  [2] = "x²",    [3] = "ABS",
        [71] = "x=0", [0] = "→H",    [73] = "π",    [74] = "NOP",
    };

    /// The HP-21, with its own key layout and key codes.
    public static readonly CalculatorModel Hp21 = new CalculatorModel
    {
        Id = "hp21",
        Name = "HP-21",
        RomFile = "HP21",
        Image = "hp21",
        Knob = "knob21",
        PowerKnobOff = 67, PowerKnobOn = 79,
        ModeSwitchLabels = ("DEG", "RAD"),
        BlueLabels = new Dictionary<int, string>
        {
            [11] = "yˣ", [12] = "sin⁻¹", [13] = "cos⁻¹", [14] = "tan⁻¹",
            [21] = "→R", [22] = "→P", [23] = "LN", [24] = "LOG", [25] = "10ˣ",
            [32] = "√x", [33] = "π", [34] = "CLR",
            [41] = "M−", [51] = "M+", [61] = "M×", [71] = "M÷",
        },
        ActKeyCodes = new Dictionary<int, byte>
        {
            [11] = O(264), [12] = O(263), [13] = O(262), [14] = O(261), [15] = O(260),
            [21] = O(104), [22] = O(103), [23] = O(102), [24] = O(101), [25] = O(100),
            [31] = O(324), [32] = O(322), [33] = O(321), [34] = O(320),
            [41] = O(144), [7] = O(143), [8] = O(142), [9] = O(141),
            [51] = O(244), [4] = O(243), [5] = O(242), [6] = O(241),
            [61] = O(164), [1] = O(163), [2] = O(162), [3] = O(161),
            [71] = O(224), [0] = O(223), [73] = O(222), [74] = O(221),
        },
        LetterKeys = new Dictionary<char, int>
        {
            ['g'] = 15, ['x'] = 21, ['d'] = 22, ['s'] = 24, ['r'] = 25,
        },
    };

    /// The HP-22: the HP-25's key codes, with a BEGIN/END switch.
    public static readonly CalculatorModel Hp22 = new CalculatorModel
    {
        Id = "hp22",
        Name = "HP-22",
        RomFile = "HP22",
        Image = "hp22",
        Knob = "knob22",
        PowerKnobOff = 67, PowerKnobOn = 80,
        ModeSwitchLabels = ("BEGIN", "END"),
        ModeSwitchStartsRight = true,       // starts at END
        ActKeyCodes = CalculatorModel.Hp25KeyCodes,
        LetterKeys = new Dictionary<char, int>
        {
            ['f'] = 25, ['s'] = 23, ['r'] = 24, ['x'] = 21, ['d'] = 22,
        },
    };

    /// <summary>
    /// Shared by the HP-25 family and the HP-29C. Its values are front-panel key codes: space maps
    /// to 74 and t to 13.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, int> Hp25LetterKeys = new Dictionary<char, int>
    {
        ['f'] = 14, ['g'] = 15, ['s'] = 23, ['r'] = 24, ['x'] = 21, ['d'] = 22,
        ['t'] = 13,
        [' '] = 74,
    };

    /// <summary>
    /// The HP-25's program memory: 49 steps, registers from 9, stored ascending. It must be
    /// declared above the models that use it.
    /// </summary>
    public static readonly ProgramMemory Hp25ProgramMemory = new ProgramMemory(
        Library: "HP25Applications", UserFile: "HP25Programs", Folder: "HP25",
        Header: "HP25", Codes: ProgramCodeTable.Hp25, Steps: 49, FirstRegister: 9,
        Descending: false,
        LoadKeysPRGM: new[] { 14, 32 },
        LoadKeysRUN: new[] { 14, 32 }
    );

    /// The HP-29C's program memory: 98 steps.
    public static readonly ProgramMemory Hp29ProgramMemory = new ProgramMemory(
        Library: "HP29C", UserFile: "HP29Programs", Folder: "HP29",
        Header: "HP29", Codes: ProgramCodeTable.Hp29, Steps: 98, FirstRegister: 45,
        Descending: true,
        LoadKeysPRGM: new[] { 14, 32 },
        LoadKeysRUN: new[] { 15, 12 }
    );

    /// <summary>
    /// The fallback model of With when an id matches nothing.
    /// </summary>
    public static readonly CalculatorModel Hp25 = new CalculatorModel
    {
        Id = "hp25",
        Name = "HP-25",
        RomFile = "HP25",
        Image = "hp25",
        Knob = "knob",
        PowerKnobOff = 67, PowerKnobOn = 80,
        ModeSwitchLabels = ("PRGM", "RUN"),
        ModeSwitchStartsRight = true,       // starts in RUN
        BlueLabels = Hp25BlueLabels,
        ActKeyCodes = Hp25KeyCodes,
        LetterKeys = Hp25LetterKeys,
        ProgramMemory = Hp25ProgramMemory,
        InstructionsPerSecond = Hp25InstructionsPerSecond,
    };

    /// The HP-25 with continuous memory.
    public static readonly CalculatorModel Hp25c = new CalculatorModel
    {
        Id = "hp25c",
        Name = "HP-25C",
        RomFile = "HP25",            // The HP-25-C uses the same microcode as the HP-25
        Image = "hp25c",
        Knob = "knob25c",
        PowerKnobOff = 67, PowerKnobOn = 80,
        ModeSwitchLabels = ("PRGM", "RUN"),
        ModeSwitchStartsRight = true,       // up for RUN, as on the HP-25
        BlueLabels = Hp25BlueLabels,     // the same shifted set
        ActKeyCodes = Hp25KeyCodes,
        LetterKeys = Hp25LetterKeys,
        ContinuousMemory = true,        // the HP-25C requires continuous memory
        ProgramMemory = Hp25ProgramMemory,
        InstructionsPerSecond = Hp25InstructionsPerSecond,
    };

    /// The HP-25 LP: the HP-25C's microcode, with its two-key sequences handled by LPKeySequencer.
    public static readonly CalculatorModel Hp25lp = new CalculatorModel
    {
        Id = "hp25lp",
        Name = "HP-25 LP",
        RomFile = "HP25",
        Image = "hp25c",        // shares the HP-25C's artwork
        Knob = "knob25c",
        PowerKnobOff = 67, PowerKnobOn = 80,
        ModeSwitchLabels = ("PRGM", "RUN"),
        ModeSwitchStartsRight = true,
        BlueLabels = Hp25BlueLabels,
        ActKeyCodes = Hp25KeyCodes,
        LetterKeys = Hp25LetterKeys,
        ContinuousMemory = true,
        ProgramMemory = Hp25ProgramMemory,
        InstructionsPerSecond = Hp25InstructionsPerSecond,
    };

    /// The HP-27: the HP-25's key codes, with no mode switch and black labels.
    public static readonly CalculatorModel Hp27 = new CalculatorModel
    {
        Id = "hp27",
        Name = "HP-27",
        RomFile = "HP27",
        Image = "hp27",
        Knob = "knob27",
        PowerKnobOff = 67, PowerKnobOn = 79,
        BlueLabels = new Dictionary<int, string>
        {
            [11] = "L.R.", [12] = "s", [13] = "Δ%",
            [21] = "r", [22] = "VAR", [23] = "N.D.", [24] = "NPV", [25] = "IRR",
            [31] = "RESET", [32] = "DEG", [33] = "RAD", [34] = "GRD",
            [7] = "eˣ", [8] = "10ˣ", [9] = "→P",
            [4] = "sin⁻¹", [5] = "cos⁻¹", [6] = "tan⁻¹",
            [1] = "H.MS−", [2] = "x²", [3] = "1/x",
            [0] = "→H", [73] = "π", [74] = "%Σ",
        },
        BlackLabels = true,
        ActKeyCodes = CalculatorModel.Hp25KeyCodes,
        LetterKeys = new Dictionary<char, int>
        {
            ['f'] = 14, ['g'] = 15, ['s'] = 23, ['r'] = 24, ['x'] = 21, ['d'] = 22,
        },
    };

    /// The HP-29C: the HP-25's key codes, 48 registers of RAM and continuous memory.
    public static readonly CalculatorModel Hp29c = new CalculatorModel
    {
        Id = "hp29c",
        Name = "HP-29C",
        RomFile = "HP29C",
        Image = "hp29c",
        Knob = "knob29c",
        PowerKnobOff = 67, PowerKnobOn = 80,
        ModeSwitchLabels = ("PRGM", "RUN"),
        ModeSwitchStartsRight = true,       // starts in RUN
        BlueLabels = new Dictionary<int, string>
        {
            [11] = "BST", [12] = "RTN", [13] = "LBL",
            [21] = "%", [22] = "i", [23] = "DSZ", [24] = "ISZ", [25] = "DEL",
            [32] = "GRD", [33] = "RAD", [34] = "DEG",
            [41] = "x<0", [7] = "eˣ", [8] = "10ˣ", [9] = "→P",
            [51] = "x>0", [4] = "sin⁻¹", [5] = "cos⁻¹", [6] = "tan⁻¹",
            [61] = "x≠0", [1] = "FRAC", [2] = "x²", [3] = "ABS",
            [71] = "x=0", [0] = "→H", [73] = "π", [74] = "1/x",
        },
        ActKeyCodes = CalculatorModel.Hp25KeyCodes,
        LetterKeys = CalculatorModel.Hp25LetterKeys,
        RamRegisters = 48,
        ContinuousMemory = true,
        ProgramMemory = CalculatorModel.Hp29ProgramMemory,
    };

    /// <summary>
    /// Static fields initialize in textual order, so this list must stay below every model it
    /// names, or it would hold nulls. Models also use the shared tables above them (Hp25KeyCodes,
    /// Hp25LetterKeys, the program memories), so those must stay declared earlier too.
    /// </summary>
    public static readonly IReadOnlyList<CalculatorModel> All = new[]
        { Hp21, Hp22, Hp25, Hp25c, Hp25lp, Hp27, Hp29c };

    /// The model with the given id, or the HP-25 if there is none.
    public static CalculatorModel With(string id) => All.FirstOrDefault(m => m.Id == id) ?? Hp25;

    /// <summary>
    /// Matched exactly by With and HasLPSequences. Ids should be unique, since With returns the
    /// first match in All.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// The model's name as written on the calculator, e.g. "HP-25 LP".
    /// </summary>
    public required string Name { get; init; }

    /// Without the extension.
    public required string RomFile { get; init; }

    /// The artwork's base name.
    public required string Image { get; init; }

    /// The knob artwork's base name.
    public required string Knob { get; init; }
    /// <summary>
    /// The power knob's position when off. The models set 67 here and 79 or 80 for on.
    /// </summary>
    public required float PowerKnobOff { get; init; }
    /// <summary>
    /// The power knob's position when on: 79 for the HP-21 and HP-27, 80 for the rest.
    /// </summary>
    public required float PowerKnobOn { get; init; }

    /// The mode knob's two positions.
    public float ModeKnobLeft { get; init; } = 178;
    /// <summary>
    /// No model overrides either mode knob position.
    /// </summary>
    public float ModeKnobRight { get; init; } = 190;

    /// Labels above the down and up positions, or null where there was no mode switch.
    public (string down, string up)? ModeSwitchLabels { get; init; }

    /// <summary>
    /// When true, the switch starts at ModeKnobRight, the position of the second label, as RUN on
    /// the HP-25 or END on the HP-22. It has no effect where HasModeSwitch is false.
    /// </summary>
    public bool ModeSwitchStartsRight { get; init; }

    /// True where the key labels are drawn black.
    public bool BlackLabels { get; init; }

    /// <summary>
    /// Derived from the labels, so a model gets a mode switch only by setting ModeSwitchLabels.
    /// </summary>
    public bool HasModeSwitch => ModeSwitchLabels != null;

    /// True for the calculator whose two-key sequences are handled by LPKeySequencer.
    public bool HasLPSequences => Id == Hp25lp.Id;

    /// Blue labels on the keys' upper right faces, as above.
    public IReadOnlyDictionary<int, string> BlueLabels { get; init; } = new Dictionary<int, string>();

    /// Front-panel key codes to the codes the ACT sees.
    public required IReadOnlyDictionary<int, byte> ActKeyCodes { get; init; }
    /// <summary>
    /// Typed characters to front-panel key codes, the same codes ActKeyCodes is keyed by, so a
    /// letter reaches the ACT through both tables.
    /// </summary>
    public required IReadOnlyDictionary<char, int> LetterKeys { get; init; }

    /// Whether the RAM is kept across power-offs and app launches.
    public bool ContinuousMemory { get; init; }

    /// <summary>
    /// Reads a three-digit number written in octal digits, so O(264) = 2×64 + 6×8 + 4 = 180. Digits
    /// above 7 are not rejected, and only values up to 377 fit the byte cast.
    /// </summary>
    private static byte O(int octal) => (byte)(octal / 100 * 64 + octal / 10 % 10 * 8 + octal % 10);

    /// Status bits set on every cycle.
    public ushort StatusAlwaysSet { get; init; } = 32;

    /// <summary>
    /// Only the HP-29C raises this, to 48. Every other model keeps 16.
    /// </summary>
    public int RamRegisters { get; init; } = 16;

    /// The program memory, or null where there is none.
    public ProgramMemory? ProgramMemory { get; init; }

    /// The instruction rate of the HP-25 and its variants.
    public const double Hp25InstructionsPerSecond = 1600;

    /// <summary>
    /// Used by models that do not set a rate, such as the HP-21, HP-22, HP-27 and HP-29C. The HP-25
    /// family sets 1600, half this.
    /// </summary>
    public double InstructionsPerSecond { get; init; } = 3200;
}
