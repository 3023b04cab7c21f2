namespace ValbeVio.HP67;

/// <summary>A group of user programs shown together in the Programs menu: every
/// program of a ".txt" in the program folder, named after that file (without
/// the memory's header prefix, the ".txt" ending or a trailing "Solutions").</summary>
public sealed record ProgramCollection(string Name, IReadOnlyList<CalculatorProgram> Programs);
