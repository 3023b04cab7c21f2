namespace ValbeVio.Woodstock;

/// The emulated Woodstock calculators.
public sealed class MicrocodeBank
{
    public static MicrocodeBank Shared { get; } = new();

    public IReadOnlyDictionary<string, MicrocodeCalculator> Calculators { get; }

    private MicrocodeBank()
    {
        // One calculator per model, keyed by model Id. ToDictionary throws on a duplicate Id, so
        // the Ids in CalculatorModel.All must be unique.
        Calculators = CalculatorModel.All.ToDictionary(m => m.Id, m => new MicrocodeCalculator(m));
    }

    /// <summary>
    /// Throws KeyNotFoundException for a model that is not in CalculatorModel.All.
    /// </summary>
    public MicrocodeCalculator this[CalculatorModel model] => Calculators[model.Id];

    /// Saves the continuous memory of every calculator.
    public void SaveContinuousMemory()
    {
        foreach (var calculator in Calculators.Values)
            calculator.SaveContinuousMemory();
    }

    /// The program collections for the calculator, or none where it has no program memory.
    public IReadOnlyList<ProgramCollection> Collections(CalculatorModel model) =>
        model.ProgramMemory is ProgramMemory program ? ProgramLibrary.Collections(program) : Array.Empty<ProgramCollection>();

    /// True while a program can be loaded into the calculator's memory.
    public bool CanLoadProgram(CalculatorModel model)
    {
        var micro = this[model];
        return model.ProgramMemory != null && micro.IsAvailable && micro.IsOn;
    }

    /// Does nothing where CanLoadProgram is false.
    public void Load(CalculatorProgram program, CalculatorModel model)
    {
        this[model].LoadProgram(program);
    }
}
