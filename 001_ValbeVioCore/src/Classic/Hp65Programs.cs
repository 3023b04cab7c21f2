/*
 * Builds the HP-65's program memory description from a grid of key labels. Each label's key code
 * comes from the model at that row and column, giving a code-to-label table and a listing that
 * pairs each two-digit hex code with its one-based row and column.
 */
using ValbeVio.Woodstock;

namespace ValbeVio.Classic;

/// <summary>The HP-65's program files: 100 steps, each the key code of a key, listed with the key's row and column.</summary>
public static class Hp65Programs
{
    private static readonly string[][] Labels =
    [
        ["A", "B", "C", "D", "E"],
        ["DSP", "GTO", "LBL", "RTN", "SST"],
        ["f", "f-1", "STO", "RCL", "g"],
        ["ENTER", "CHS", "EEX", "CLX"],
        ["-", "7", "8", "9"],
        ["+", "4", "5", "6"],
        ["*", "1", "2", "3"],
        ["/", "0", ".", "R/S"],
    ];

    /// <summary>
    /// The dictionary throws on a duplicate code, and the null-forgiving Value throws if a listed
    /// key has no code, either failing type initialization; e.g. row 0, column 2 is listed as its
    /// code then "13".
    /// </summary>
    private static readonly ProgramCodeTable Codes = new(
        Labels.SelectMany((row, r) => row.Select((label, c) => (Code: CalculatorModel.Hp65.KeyCode(new KeyID(r, c))!.Value, label)))
            .ToDictionary(k => k.Code, k => k.label),
        null!,
        string.Join(";", Labels.SelectMany((row, r) => row.Select((_, c) =>
            $"{CalculatorModel.Hp65.KeyCode(new KeyID(r, c)):X2} {r + 1}{c + 1}"))));

    /// <summary>
    /// Steps run upward from register 0, with no key sequences for loading in either mode.
    /// </summary>
    public static readonly ProgramMemory Memory = new(
        Library: "HP65", UserFile: "HP65Programs", Folder: "HP65", Header: "HP65", Codes: Codes,
        Steps: ACT65.ProgramSteps, FirstRegister: 0, Descending: false, LoadKeysPRGM: [], LoadKeysRUN: []);
}
