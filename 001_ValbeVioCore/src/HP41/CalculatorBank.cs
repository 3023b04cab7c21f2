using System.Collections.Generic;
using System.Linq;

namespace ValbeVio.HP41;

/// The calculators, one for each configured model
public sealed class CalculatorBank
{
    /// <summary>
    /// Created on first use of CalculatorBank, after CalculatorModel.All is set, so every model
    /// gets a calculator.
    /// </summary>
    public static CalculatorBank Shared { get; } = new();

    private readonly Dictionary<string, Calculator> calculators = CalculatorModel.All
        .ToDictionary(m => m.Id, m => new Calculator(m));

    /// <summary>
    /// Throws KeyNotFoundException for a model whose Id is not in CalculatorModel.All.
    /// </summary>
    public Calculator this[CalculatorModel model] => calculators[model.Id];

    /// Writes every memory down for the next execution
    public void SaveContinuousMemory()
    {
        foreach (var calculator in calculators.Values)
            calculator.SaveContinuousMemory();
    }
}
