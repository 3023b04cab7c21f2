/*
 * Describes how each calculator model lays out its program steps in its registers, together with
 * the file names and key sequences that belong to it. Location maps a step index to a register and
 * digit, and the static helpers convert between a step count and the register or end mark that
 * bounds it.
 */
namespace ValbeVio.Spice;

/// <summary>How a calculator keeps its program steps in its registers.</summary>
public sealed record ProgramMemory(string Library, string UserFile, string Folder, string Header, ProgramCodeTable Codes,
    int Steps, ProgramLayout Layout, int[] LoadKeysPRGM, int[] LoadKeysRUN, int ControlRegister = 30)
{
    public const int Hp34EndRegister = 31;
    public const int Hp34PointerRegister = 47;
    public const int Hp34FirstRegister = 30;

    public int StepDigits => Steps <= 99 ? 2 : 3;

    /// <summary>The register and digit that hold the step with the given index.</summary>
    public (int, int) Location(int index) => Layout switch
    {
        ProgramLayout.Hp33 => (9 + index / 7, index % 7 < 6 ? 5 - index % 7 : 6),
        ProgramLayout.Hp34 => (Hp34FirstRegister - index / 7, index % 7),
        _ => index == 0 ? (ControlRegister, 6) : (29 - (index - 1) / 7, (index - 1) % 7)
    };

    /// <summary>
    /// Seven steps fill each register counting down from 29, with room for at least eight steps.
    /// For example, 16 steps give 29 - 14/7 = 27, and Hp38Steps(27) = 1 + 7*3 = 22 steps of
    /// capacity.
    /// </summary>
    public static int Hp38LowestRegister(int count) => 29 - (Math.Max(count, 8) - 2) / 7;

    public static int Hp38Steps(int lowest) => 1 + 7 * (29 - lowest + 1);

    /// <summary>
    /// Hp34Mark and Hp34Steps undo each other for counts above zero: 10 steps give register 29,
    /// step 3, and (30-29)*7+3 = 10. A zero count, a zero register or a register above 30 all map
    /// to 0.
    /// </summary>
    public static (byte, byte) Hp34Mark(int count) =>
        count > 0 ? ((byte)(Hp34FirstRegister - (count - 1) / 7), (byte)((count - 1) % 7 + 1)) : ((byte)0, (byte)0);

    public static int Hp34Steps(byte register, byte step) =>
        register != 0 && register <= Hp34FirstRegister && step != 0 ? (Hp34FirstRegister - register) * 7 + step : 0;

    public static readonly ProgramMemory Hp33 = new("HP33", "HP33Programs", "HP33", "HP33", ProgramCodeTable.Hp33, 49,
        ProgramLayout.Hp33, [3, 21], [4, 1], 30);
    public static readonly ProgramMemory Hp34 = new("HP34", "HP34Programs", "HP34", "HP34", ProgramCodeTable.Hp34, 210,
        ProgramLayout.Hp34, [3, 21], [14, 1], 30);
    public static readonly ProgramMemory Hp38c = new("HP38C", "HP38Programs", "HP38", "HP38", ProgramCodeTable.Hp38, 99,
        ProgramLayout.Hp38, [14, 30, 14, 30], [14, 30, 14, 30], 30);
    public static readonly ProgramMemory Hp38e = Hp38c with { ControlRegister = 8 };
}
