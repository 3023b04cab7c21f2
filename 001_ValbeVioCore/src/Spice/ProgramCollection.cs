namespace ValbeVio.Spice;

/// <summary>
/// A group of programs read from one program file, listed together under their <see cref="Name"/>.
/// </summary>
public sealed record ProgramCollection(string Name, IReadOnlyList<CalculatorProgram> Programs);
