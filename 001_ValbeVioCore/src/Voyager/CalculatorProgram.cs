namespace ValbeVio.Voyager;

/// <summary>
/// A named calculator program found on the device — its number, display name and
/// content. <c>Error</c> marks one the reader could not fully resolve.
/// </summary>
public sealed record CalculatorProgram(int Number, string Name, ProgramContent Content, string? Error)
{
    /// <summary>The display line for it.</summary>
    public string Title => $"{Number}  {Name}" + (Error != null ? $"  ({Error})" : "");
}
