namespace ValbeVio.Spice;

/// <summary>
/// The running SPICE calculators, one per model, shared by the app.
/// </summary>
public sealed class SpiceBank
{
    public static SpiceBank Shared { get; } = new();
    /// <summary>
    /// Every model gets its calculator up front; a duplicate Id in CalculatorModel.All would make
    /// ToDictionary throw.
    /// </summary>
    readonly Dictionary<string, SpiceCalculator> calculators = CalculatorModel.All.ToDictionary(m => m.Id, m => new SpiceCalculator(m));

    /// <summary>
    /// Throws for a model whose Id is not in CalculatorModel.All.
    /// </summary>
    public SpiceCalculator this[CalculatorModel model] => calculators[model.Id];

    /// <summary>Saves the memory of every calculator with continuous memory.</summary>
    public void SaveContinuousMemory()
    {
        foreach (var calculator in calculators.Values) calculator.SaveContinuousMemory();
    }
}
