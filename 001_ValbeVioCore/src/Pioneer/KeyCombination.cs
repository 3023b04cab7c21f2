using System.Collections.Generic;

namespace ValbeVio.Pioneer;

/// Special key combinations of the twelve-character models. The keys
/// are key codes (row times ten plus column).
public sealed record KeyCombination(string Title, int[] Keys, string Label)
{
    /// <summary>
    /// Only twelve-character display models have combinations. Every other model gets an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<KeyCombination> All(CalculatorModel model)
    {
        if (model.Display != DisplayKind.Characters12) return new KeyCombination[0];
        return new[]
        {
            new KeyCombination(Strings.PioneerReset, new[] { 71, 13 }, "C + LN"),
            new KeyCombination(Strings.PioneerMemoryClear, new[] { 71, 11, 16 }, "C + √x + Σ+"),
            new KeyCombination(Strings.PioneerSelfTest, new[] { 71, 14 }, "C + yˣ"),
        };
    }
}
