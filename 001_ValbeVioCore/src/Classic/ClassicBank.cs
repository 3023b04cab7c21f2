namespace ValbeVio.Classic;

/// <summary>The running classic calculators, one per model id (both HP-35 versions share one).</summary>
public sealed class ClassicBank
{
    public static ClassicBank Shared { get; } = new();

    /// <summary>
    /// A model whose ROM is missing still gets an entry, reporting unavailable.
    /// </summary>
    private readonly Dictionary<string, ClassicCalculator> calculators =
        CalculatorModel.All.ToDictionary(m => m.Id, m => new ClassicCalculator(m));

    /// <summary>
    /// A model absent from CalculatorModel.All throws KeyNotFoundException.
    /// </summary>
    public ClassicCalculator this[CalculatorModel model] => calculators[model.Id];
}
