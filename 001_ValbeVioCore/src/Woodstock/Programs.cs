namespace ValbeVio.Woodstock;

/// <summary>
/// Memory format of a program library: number of steps and the first RAM
/// register (7 steps per register; descending: step 1 at nibble 0 of the
/// first register, registers counting down; ascending: step 1 at nibble 6,
/// registers counting up).
/// </summary>
/// <param name="LoadKeysPRGM">Keystroke sequence used before loading steps.</param>
/// <param name="LoadKeysRUN">Keystroke sequence used after loading steps.</param>
public sealed record ProgramMemory(
    string Library,
    string UserFile,
    string Folder,
    string Header,
    ProgramCodeTable Codes,
    int Steps,
    int FirstRegister,
    bool Descending,
    int[] LoadKeysPRGM,
    int[] LoadKeysRUN)
{
    /// <summary>
    /// Takes a zero-based step index. With 7 steps per register, index 9 is register FirstRegister
    /// - 1, nibble 2 when descending, or FirstRegister + 1, nibble 4 when ascending. Index is not
    /// range-checked against Steps.
    /// </summary>
    public (int Register, int Nibble) Location(int index) =>
        Descending
            ? (FirstRegister - index / 7, index % 7)
            : (FirstRegister + index / 7, 6 - index % 7);
}

/// <summary>Program listing in step order + any decode error.</summary>
public sealed record CalculatorProgram(
    int Number,
    string Name,
    byte[] Steps,
    ProgramError? Error)
{
    /// <summary>"nn  Name" plus "  (error)" when decoding failed.</summary>
    public string Title =>
        $"{Number}  {Name}" + (Error is null ? "" : $"  ({Error.Text})");
}
