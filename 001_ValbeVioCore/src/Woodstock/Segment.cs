namespace ValbeVio.Woodstock;

/// <summary>The segments of a 7-segment digit: A at the top, clockwise to F, G in the middle.</summary>
[Flags]
public enum Segment
{
    /// <summary>
    /// Flags, so the lit segments of one digit combine into a single value; None means a fully dark
    /// digit.
    /// </summary>
    None = 0,
    A = 1 << 0,
    B = 1 << 1,
    C = 1 << 2,
    D = 1 << 3,
    E = 1 << 4,
    F = 1 << 5,
    G = 1 << 6,
}
