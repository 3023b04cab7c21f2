namespace ValbeVio.Classic;

/// <summary>
/// A key position given by two numbers, row and column, which are concatenated
/// into a key code.
/// </summary>
public readonly record struct KeyID(int Row, int Column)
{
    /// <summary>
    /// Two-digit key code: the row times ten plus the column.
    /// </summary>
    public int Code => Row * 10 + Column;

    /// <summary>
    /// Inverse of Code only for columns 0 to 9, e.g. 47 gives row 4, column 7.
    /// </summary>
    public static KeyID From(int code) => new(code / 10, code % 10);
}
