namespace ValbeVio.Woodstock;

/// <summary>
/// Represents a display cell.
/// </summary>
public readonly record struct DisplayCell(char Char, bool Point = false,
  Segment? CustomSegments = null)
{
    /// <summary>
    /// Blank display cell.
    /// </summary>
    public static readonly DisplayCell Blank = new(' ', false);
    /// <summary>
    /// Gets the value of <see cref="CustomSegments"/> if it is defined;
    /// otherwise, gets the segments corresponding to <see cref="Char"/>.
    /// </summary>
    public Segment LitSegments => CustomSegments ?? Segments.Lit(Char);
}
