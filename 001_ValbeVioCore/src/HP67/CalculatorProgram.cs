/*
 * Pairs a numbered, named program's step bytes with an optional error and saved state.
 */
namespace ValbeVio.HP67
{
    public sealed record CalculatorProgram(int Number, string Name, byte[] Steps, string Error, ProgramState State)
    {
        public string Title => $"{Number}  {Name}" + (Error != null ? "  (" + Error + ")" : "");
    }
}
