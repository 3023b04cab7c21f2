/*
 * Describes the two 41-family models as fixed instances, each with the ROM files and pages that
 * Calculator loads; All lists them in order.
 */
using System.Collections.Generic;

namespace ValbeVio.HP41;

/// A 41-family model and the ROM files it runs
public sealed class CalculatorModel
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required bool HasTimerAndExtendedMemory { get; init; }

    /// A ROM file and the page it is loaded into
    public sealed record ROMFile(string Name, int Page, bool Banked = false);

    public required ROMFile[] Roms { get; init; }

    public static readonly CalculatorModel Hp41cv = new()
    {
        Id = "hp41cv",
        Name = "HP-41CV",
        HasTimerAndExtendedMemory = false,
        Roms = new[] { new ROMFile("hp41cv", 0) }
    };

    public static readonly CalculatorModel Hp41cx = new()
    {
        Id = "hp41cx",
        Name = "HP-41CX",
        HasTimerAndExtendedMemory = true,
        Roms = new[]
        {
            new ROMFile("hp41cx", 0),
            new ROMFile("cxfcn2d", 3),
            new ROMFile("cxtime2c", 5, true)
        }
    };

    public static readonly IReadOnlyList<CalculatorModel> All = new[] { Hp41cv, Hp41cx };

    /// <summary>
    /// Emulated rate: Tick converts elapsed real seconds into instruction counts at this rate, and
    /// Beeper maps cycles to samples with it.
    /// </summary>
    public const double InstructionsPerSecond = 6400;
}
