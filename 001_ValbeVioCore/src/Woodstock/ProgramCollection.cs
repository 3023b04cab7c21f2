/*
 * Pairs a name with a read-only list of CalculatorProgram entries.
 */
namespace ValbeVio.Woodstock;

public sealed record ProgramCollection(String Name, IReadOnlyList<CalculatorProgram> Programs);
