namespace ValbeVio.Spice;

/// <summary>A stored program with its number, name, steps and the error found while loading it.</summary>
public sealed record CalculatorProgram(int Number, string Name, byte[] Steps, string? Error)
{
    /// <summary>
    /// Shows the loading error in brackets after the name when there is one.
    /// </summary>
    public string Title => $"{Number}  {Name}" + (Error != null ? "  (" + Error + ")" : "");
}
