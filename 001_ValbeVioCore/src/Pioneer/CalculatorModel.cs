/*
 * Describes each supported calculator as a fixed instance with its id, display kind, hardware
 * platform and RAM size. The All list is what Find searches and what CalculatorBank builds one
 * Calculator from, keyed by Id, so ids must be unique or that dictionary throws.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValbeVio.Pioneer;

/// <summary>The three displays of the family: two rows of 131 dots, one row of twelve dot-matrix
/// characters, and twelve seven-segment characters.</summary>
public enum DisplayKind { Row42, Row32, Characters12 }

/// <summary>The Pioneer calculators: HP-42S, 27S, 17B, 17BII, 32S, 32SII and 10B.</summary>
public sealed class CalculatorModel
{
    /// <summary>
    /// 0x4000 nibbles is 16384, that is 8192 bytes.
    /// </summary>
    public static readonly CalculatorModel Hp42s = new()
    {
        Id = "hp42s", Name = "HP-42S", Image = "hp42s", RomFile = "hp42s",
        Display = DisplayKind.Row42, Hardware = HardwarePlatform.lewis, RamNibbles = 0x4000,
    };

    public static readonly CalculatorModel Hp27s = new()
    {
        Id = "hp27s", Name = "HP-27S", Image = "hp27s", RomFile = "hp27s",
        Display = DisplayKind.Row42, Hardware = HardwarePlatform.lewis, RamNibbles = 0x1000,
    };

    public static readonly CalculatorModel Hp17b = new()
    {
        Id = "hp17b", Name = "HP-17B", Image = "hp17b", RomFile = "hp17b",
        Display = DisplayKind.Row42, Hardware = HardwarePlatform.lewis, RamNibbles = 0x4000,
    };

    /// <summary>
    /// Same display as the HP-17B, but on the saca platform.
    /// </summary>
    public static readonly CalculatorModel Hp17bii = new()
    {
        Id = "hp17bii", Name = "HP-17BII", Image = "hp17bii", RomFile = "hp17bii",
        Display = DisplayKind.Row42, Hardware = HardwarePlatform.saca, RamNibbles = 0x4000,
    };

    public static readonly CalculatorModel Hp32s = new()
    {
        Id = "hp32s", Name = "HP-32S", Image = "hp32s", RomFile = "hp32s",
        Display = DisplayKind.Row32, Hardware = HardwarePlatform.lewis, RamNibbles = 0x1000,
    };

    public static readonly CalculatorModel Hp32sii = new()
    {
        Id = "hp32sii", Name = "HP-32SII", Image = "hp32sii", RomFile = "hp32sii",
        Display = DisplayKind.Row32, Hardware = HardwarePlatform.saca, RamNibbles = 0x1000,
    };

    /// <summary>
    /// The only model with the Characters12 display and bert hardware; 0x200 is 512 nibbles.
    /// </summary>
    public static readonly CalculatorModel Hp10b = new()
    {
        Id = "hp10b", Name = "HP-10B", Image = "hp10b", RomFile = "hp10b",
        Display = DisplayKind.Characters12, Hardware = HardwarePlatform.bert, RamNibbles = 0x200,
    };

    /// <summary>
    /// A model left out of this list can't be found by id and gets no Calculator in CalculatorBank.
    /// </summary>
    public static readonly IReadOnlyList<CalculatorModel> All = new[] { Hp42s, Hp27s, Hp17b, Hp17bii, Hp32s, Hp32sii, Hp10b };

    /// <summary>
    /// Null for an unknown id; the match is ordinal and case-sensitive, so "HP42S" finds nothing.
    /// </summary>
    public static CalculatorModel? Find(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// Also forms the settings key "state." + Id under which a Calculator saves its chip state, so
    /// changing it loses saved memory.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Image { get; init; }

    /// <summary>The ROM file's basename.</summary>
    public required string RomFile { get; init; }

    /// <summary>
    /// Row42 when not set, as the enum's first value.
    /// </summary>
    public DisplayKind Display { get; init; }
    public HardwarePlatform Hardware { get; init; }

    /// <summary>The RAM on NCE2 (Bert: its fixed RAM), in nibbles.</summary>
    public int RamNibbles { get; init; }
}
