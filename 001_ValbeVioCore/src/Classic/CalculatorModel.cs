/*
 * Describes each emulated calculator as a set of init-only properties and exposes the models as
 * static instances built with object initializers. Some models share the same key-code arrays, and
 * the two HP-35 variants share one letter-key map, so a change made through one model reaches
 * every model that uses it. KeyCode turns a grid position into a byte from KeyCodes. The LED
 * fields are read by Photo.Led to place the digits on the faceplate photo.
 */
using System.Drawing;

namespace ValbeVio.Classic;

/// <summary>One of the emulated calculators: its ROM, the photo of its faceplate, the LED
/// geometry and the keyboard layout.</summary>
public sealed class CalculatorModel
{
    /// <summary>
    /// Eight rows of codes indexed [row][column], matching the key grid: rows 0–2 have five entries
    /// and rows 3–7 have four. Hp35, Hp35b, Hp45, Hp55 and Hp70 use this table.
    /// </summary>
    private static readonly byte[][] StandardKeyCodes =
    [
        [0x06, 0x04, 0x03, 0x02, 0x00],
        [0x2E, 0x2C, 0x2B, 0x2A, 0x28],
        [0x0E, 0x0C, 0x0B, 0x0A, 0x08],
        [0x3E, 0x3B, 0x3A, 0x38],
        [0x36, 0x34, 0x33, 0x32],
        [0x16, 0x14, 0x13, 0x12],
        [0x1E, 0x1C, 0x1B, 0x1A],
        [0x26, 0x24, 0x23, 0x22],
    ];

    /// <summary>
    /// Identical to StandardKeyCodes except that rows 0 and 6 trade their first four codes and row
    /// 0 ends with 0x18 instead of 0x00. Hp65 and Hp80 use this table.
    /// </summary>
    private static readonly byte[][] Hp80KeyCodes =
    [
        [0x1E, 0x1C, 0x1B, 0x1A, 0x18],
        [0x2E, 0x2C, 0x2B, 0x2A, 0x28],
        [0x0E, 0x0C, 0x0B, 0x0A, 0x08],
        [0x3E, 0x3B, 0x3A, 0x38],
        [0x36, 0x34, 0x33, 0x32],
        [0x16, 0x14, 0x13, 0x12],
        [0x06, 0x04, 0x03, 0x02],
        [0x26, 0x24, 0x23, 0x22],
    ];

    /// <summary>
    /// Both HP-35 variants reference this map, so they accept the same typed shortcuts; each value
    /// is a KeyID(row, column) into the 8-row grid.
    /// </summary>
    private static readonly Dictionary<char, KeyID> Hp35Letters = new()
    {
        ['x'] = new KeyID(2, 1), ['d'] = new KeyID(2, 2), ['s'] = new KeyID(2, 3), ['r'] = new KeyID(2, 4), ['p'] = new KeyID(7, 3),
    };

    /// <summary>The HP-35.</summary>
    public static readonly CalculatorModel Hp35 = new()
    {
        Id = "hp35", Name = "HP-35", RomFile = "HP35_202bug", Image = "hp35", Knob = "knob35",
        KeyCodes = StandardKeyCodes,
        LedFirstCenter = 44.85f, LedPitch = 15, LedDigitTop = 39.5f, LedDigitBottom = 49.5f,
        LedWindow = new RectangleF(35f, 26f, 234f, 43f),
        PowerKnob = new RectangleF(75f, 109.5f, 24.5f, 13f), PowerKnobOffX = 64.5f, PowerSwitchArea = new RectangleF(52, 104, 70, 22),
        RedDot = new RectangleF(118.95f, 114.15f, 5, 5),
        ChsKey = new KeyID(3, 1), EexKey = new KeyID(3, 2), ClxKey = new KeyID(3, 3),
        LetterKeys = Hp35Letters,
    };

    /// <summary>The second version of the HP-35.</summary>
    public static readonly CalculatorModel Hp35b = new()
    {
        Id = "hp35", Name = "HP-35", RomFile = "HP35", Image = "hp35b", Knob = "knob35b",
        KeyCodes = StandardKeyCodes,
        LedFirstCenter = 46.25f, LedPitch = 15, LedDigitTop = 39.5f, LedDigitBottom = 49.5f,
        LedWindow = new RectangleF(32.5f, 21, 235, 42.5f), LedOriginalFirstCenter = 44.85f,
        PowerKnob = new RectangleF(85f, 105f, 16.5f, 12f), PowerKnobOffX = 67.5f, PowerSwitchArea = new RectangleF(52f, 100f, 70, 24),
        ChsKey = new KeyID(3, 1), EexKey = new KeyID(3, 2), ClxKey = new KeyID(3, 3),
        LetterKeys = Hp35Letters,
    };

    /// <summary>The HP-45.</summary>
    public static readonly CalculatorModel Hp45 = new()
    {
        Id = "hp45", Name = "HP-45", RomFile = "HP45", Image = "hp45", Knob = "knob45",
        KeyCodes = StandardKeyCodes,
        LedFirstCenter = 46f, LedPitch = 15, LedDigitTop = 32.5f, LedDigitBottom = 44f,
        LedWindow = new RectangleF(35, 22, 235, 41),
        PowerKnob = new RectangleF(80f, 106.5f, 21.5f, 12f), PowerKnobOffX = 65.5f, PowerSwitchArea = new RectangleF(52f, 101f, 70, 22),
        ChsKey = new KeyID(3, 1), EexKey = new KeyID(3, 2), ClxKey = new KeyID(3, 3),
        LetterKeys = new Dictionary<char, KeyID>
        {
            ['f'] = new KeyID(0, 4), ['x'] = new KeyID(2, 0), ['d'] = new KeyID(2, 1), ['s'] = new KeyID(2, 2), ['r'] = new KeyID(2, 3),
        },
    };

    /// <summary>The HP-55 with its three-position mode switch.</summary>
    public static readonly CalculatorModel Hp55 = new()
    {
        Id = "hp55", Name = "HP-55", RomFile = "HP55", Image = "hp55", Knob = "knob55",
        KeyCodes = StandardKeyCodes, RamAddressSize = 30,
        LedFirstCenter = 48f, LedPitch = 15, LedDigitTop = 34f, LedDigitBottom = 45f,
        LedWindow = new RectangleF(37.5f, 24, 232.5f, 45),
        PowerKnob = new RectangleF(93f, 110, 16, 9), PowerKnobOffX = 75, PowerSwitchArea = new RectangleF(62, 104, 60, 22),
        ModeSwitch = new ModeSwitch("knob55mode", new SizeF(18, 9.5f), 110, [181, 198.5f, 216], [2048, 8, 0], 2, new RectangleF(170, 100, 76, 26)),
        ChsKey = new KeyID(3, 1), EexKey = new KeyID(3, 2), ClxKey = new KeyID(3, 3),
        LetterKeys = new Dictionary<char, KeyID>
        {
            ['f'] = new KeyID(2, 0), ['g'] = new KeyID(2, 1), ['x'] = new KeyID(1, 1), ['d'] = new KeyID(1, 2),
            ['s'] = new KeyID(2, 2), ['r'] = new KeyID(2, 3), ['t'] = new KeyID(2, 4), [' '] = new KeyID(7, 3),
        },
    };

    /// <summary>The HP-65 with its own keyboard layout and card reader.</summary>
    public static readonly CalculatorModel Hp65 = new()
    {
        Id = "hp65", Name = "HP-65", RomFile = "HP65", Image = "hp65", Knob = "knob65",
        KeyCodes = Hp80KeyCodes,
        IsHp65 = true, KeyLayout = KeyLayout.Hp65,
        LedFirstCenter = 46, LedPitch = 15, LedDigitTop = 33, LedDigitBottom = 44.5f,
        LedWindow = new RectangleF(35, 21, 230, 47.5f),
        PowerKnob = new RectangleF(85, 91, 15, 7.5f), PowerKnobOffX = 65, PowerSwitchArea = new RectangleF(55, 84, 52, 20),
        ModeSwitch = new ModeSwitch("knob65mode", new SizeF(15, 7.5f), 91, [199.5f, 220], [8, 0], 1, new RectangleF(190, 84, 52, 20)),
        ChsKey = new KeyID(3, 1), EexKey = new KeyID(3, 2), ClxKey = new KeyID(3, 3),
        LetterKeys = new Dictionary<char, KeyID>
        {
            ['A'] = new KeyID(0, 0), ['B'] = new KeyID(0, 1), ['C'] = new KeyID(0, 2), ['D'] = new KeyID(0, 3), ['E'] = new KeyID(0, 4),
            ['f'] = new KeyID(2, 0), ['g'] = new KeyID(2, 4), ['s'] = new KeyID(2, 2), ['r'] = new KeyID(2, 3), ['t'] = new KeyID(1, 1), ['l'] = new KeyID(1, 2), [' '] = new KeyID(7, 3),
        },
        BlueLabels = new Dictionary<KeyID, string>
        {
            [new KeyID(1, 0)] = "x≠y", [new KeyID(1, 1)] = "x≤y", [new KeyID(1, 2)] = "x=y", [new KeyID(1, 3)] = "x>y",
            [new KeyID(3, 0)] = "DEG", [new KeyID(3, 1)] = "RAD", [new KeyID(3, 2)] = "GRD", [new KeyID(3, 3)] = "DEL",
            [new KeyID(4, 1)] = "x⇄y", [new KeyID(4, 2)] = "R↓", [new KeyID(4, 3)] = "R↑",
            [new KeyID(5, 1)] = "1/x", [new KeyID(5, 2)] = "yˣ", [new KeyID(5, 3)] = "ABS",
            [new KeyID(6, 1)] = "NOP", [new KeyID(6, 2)] = "π", [new KeyID(6, 3)] = "n!",
            [new KeyID(7, 1)] = "LST X", [new KeyID(7, 2)] = "DSZ",
        },
        CardArea = new RectangleF(50, 107.5f, 277, 38), GrayKeyRows = new HashSet<int> { 3 },
    };

    /// <summary>The HP-70.</summary>
    public static readonly CalculatorModel Hp70 = new()
    {
        Id = "hp70", Name = "HP-70", RomFile = "HP70", Image = "hp70", Knob = "knob70",
        KeyCodes = StandardKeyCodes,
        LedFirstCenter = 53, LedPitch = 14.5f, LedDigitTop = 44, LedDigitBottom = 54,
        LedWindow = new RectangleF(45, 30, 219, 39),
        PowerKnob = new RectangleF(81f, 105.5f, 22f, 13f), PowerKnobOffX = 69f, PowerSwitchArea = new RectangleF(56, 100, 70, 22),
        ChsKey = new KeyID(3, 1), ClxKey = new KeyID(7, 3),
        LetterKeys = new Dictionary<char, KeyID> { ['x'] = new KeyID(2, 0), ['d'] = new KeyID(2, 1), ['s'] = new KeyID(2, 2) },
    };

    /// <summary>The HP-80, with the same key codes as the HP-65.</summary>
    public static readonly CalculatorModel Hp80 = new()
    {
        Id = "hp80", Name = "HP-80", RomFile = "HP80", Image = "hp80", Knob = "knob80",
        KeyCodes = Hp80KeyCodes,
        LedFirstCenter = 47.5f, LedPitch = 15, LedDigitTop = 32.5f, LedDigitBottom = 44f,
        LedWindow = new RectangleF(33, 20, 238, 46),
        PowerKnob = new RectangleF(76f, 103f, 24f, 14f), PowerKnobOffX = 66f, PowerSwitchArea = new RectangleF(52f, 98f, 70, 24),
        ChsKey = new KeyID(3, 2), ClxKey = new KeyID(3, 3),
        LetterKeys = new Dictionary<char, KeyID>
        {
            ['f'] = new KeyID(1, 0), ['x'] = new KeyID(2, 0), ['d'] = new KeyID(2, 1), ['s'] = new KeyID(2, 2), ['r'] = new KeyID(3, 1),
        },
    };

    /// <summary>
    /// Lists six models in this order. Hp35b is not included, so code that walks this list reaches
    /// the second HP-35 only through its own field.
    /// </summary>
    public static readonly IReadOnlyList<CalculatorModel> All = [Hp35, Hp45, Hp55, Hp65, Hp70, Hp80];

    /// <summary>
    /// KeyCode indexes this as [row][column]; rows may differ in length, which KeyCode checks row
    /// by row.
    /// </summary>
    public required byte[][] KeyCodes { get; init; }
    /// <summary>
    /// Defaults to 20; Hp55 is the only model that sets it, to 30.
    /// </summary>
    public int RamAddressSize { get; init; } = 20;
    /// <summary>
    /// Selects the key-rectangle geometry; only Hp65 sets KeyLayout.Hp65, and every other model
    /// keeps Standard.
    /// </summary>
    public KeyLayout KeyLayout { get; init; } = KeyLayout.Standard;

    /// <summary>The position of the ENTER key.</summary>
    public KeyID EnterKey { get; init; } = new(3, 0);
    /// <summary>
    /// Not unique: Hp35 and Hp35b both use "hp35" and also share Name, so only RomFile, Image or
    /// Knob tells the two apart.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string RomFile { get; init; }
    public required string Image { get; init; }
    public required string Knob { get; init; }
    /// <summary>
    /// True only for Hp65; every other model keeps the default false.
    /// </summary>
    public bool IsHp65 { get; init; }

    /// <summary>
    /// X coordinate on the photo of the first digit's center; Photo.Led subtracts a size-dependent
    /// advance from it to get the layout origin.
    /// </summary>
    public required float LedFirstCenter { get; init; }
    /// <summary>
    /// Distance between neighbouring digit centers; Photo.Led derives the digit width from it and
    /// sets the space between digits to pitch minus width. Hp70 is the only model with 14.5 instead
    /// of 15.
    /// </summary>
    public required float LedPitch { get; init; }
    /// <summary>
    /// LedDigitTop and LedDigitBottom bound the digits only in the original display style, where
    /// their difference is the digit height, for example 49.5 − 39.5 = 10 on Hp35.
    /// </summary>
    public required float LedDigitTop { get; init; }
    public required float LedDigitBottom { get; init; }
    /// <summary>
    /// Used instead of the two bounds above in the other display style. There the digit height is
    /// 55% of the window height, capped at 22, and the digits are centered vertically in the
    /// window.
    /// </summary>
    public required RectangleF LedWindow { get; init; }
    /// <summary>The center of the first digit when the original display style is used, if it
    /// differs from <see cref="LedFirstCenter"/>.</summary>
    public float? LedOriginalFirstCenter { get; init; }

    /// <summary>
    /// A rectangle on the photo; in every model it lies inside PowerSwitchArea.
    /// </summary>
    public required RectangleF PowerKnob { get; init; }
    /// <summary>
    /// An x coordinate that, in every model, lies to the left of PowerKnob.X and inside
    /// PowerSwitchArea.
    /// </summary>
    public required float PowerKnobOffX { get; init; }
    public required RectangleF PowerSwitchArea { get; init; }
    /// <summary>The red power-on indicator.</summary>
    public RectangleF? RedDot { get; init; }

    /// <summary>
    /// Set only for Hp55 and Hp65; null means the model has no mode switch.
    /// </summary>
    public ModeSwitch? ModeSwitch { get; init; }

    /// <summary>The card reader area on an HP-65.</summary>
    public RectangleF? CardArea { get; init; }

    /// <summary>
    /// Null where a model has no such key: Hp70 and Hp80 leave EexKey unset. Positions also vary by
    /// model: ClxKey is (7, 3) on Hp70 but (3, 3) elsewhere, and ChsKey is (3, 2) on Hp80.
    /// </summary>
    public KeyID? ChsKey { get; init; }
    public KeyID? EexKey { get; init; }
    public KeyID? ClxKey { get; init; }
    /// <summary>
    /// Maps a typed character to a key position; a model that sets nothing gets its own empty
    /// dictionary. Hp55 and Hp65 also map the space character, to (7, 3).
    /// </summary>
    public IReadOnlyDictionary<char, KeyID> LetterKeys { get; init; } = new Dictionary<char, KeyID>();
    /// <summary>
    /// Filled only for Hp65, keyed by grid position.
    /// </summary>
    public IReadOnlyDictionary<KeyID, string> BlueLabels { get; init; } = new Dictionary<KeyID, string>();
    /// <summary>Rows whose keys are gray.</summary>
    public ISet<int> GrayKeyRows { get; init; } = new HashSet<int>();

    /// <summary>
    /// Returns null instead of indexing past a row. With StandardKeyCodes, KeyID(3, 4) gives null
    /// because row 3 has four entries, while KeyID(0, 4) gives 0x00.
    /// </summary>
    public byte? KeyCode(KeyID key) => key.Row < KeyCodes.Length && key.Column < KeyCodes[key.Row].Length ? KeyCodes[key.Row][key.Column] : null;
}
