namespace ValbeVio.Voyager;

/// <summary>
/// Turns a model's stored program bytes into the steps its listing shows: the HP-10C's from its own step
/// table (<see cref="HP10C.AllOps"/>, <see cref="HP10C.Keycodes"/>). The microcode models' step encodings
/// are their ROMs' own and are not known here: their bytes are listed as hex codes.
/// </summary>
public sealed class ProgramCodes
{
    private readonly Func<int, string[]?> keycodes;

    private ProgramCodes(Func<int, string[]?> keycodes) => this.keycodes = keycodes;

    /// <summary>
    /// A byte with no key codes becomes a single two-digit uppercase hex entry, so 10 becomes "0A".
    /// </summary>
    public List<ProgramStep> Decode(List<int> bytes) =>
        bytes.Select(b => new ProgramStep(keycodes(b) ?? [$"{b:X2}"])).ToList();

    /// <summary>Whether a byte decodes to key codes; one listed only as a hex code has no key names.</summary>
    public bool Knows(int b) => keycodes(b) is not null;

    /// <summary>
    /// Bytes at or past the end of the step table are listed as hex.
    /// </summary>
    public static readonly ProgramCodes Hp10c = new(b => b < HP10C.AllOps.Count ? HP10C.Keycodes(HP10C.AllOps[b]) : null);
    /// <summary>
    /// These models never decode a byte, so every step is hex and Knows is always false.
    /// </summary>
    public static readonly ProgramCodes Hp11c = new(_ => null);
    public static readonly ProgramCodes Hp12c = new(_ => null);
    public static readonly ProgramCodes Hp15c = new(_ => null);
    public static readonly ProgramCodes Hp16c = new(_ => null);
}
