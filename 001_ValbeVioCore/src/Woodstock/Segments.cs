namespace ValbeVio.Woodstock;

/// <summary>
/// Defines segment combinations for 7-segment displays.
/// </summary>
public static class Segments
{
    /// <summary>
    /// Gets the segments lit to represent a character on a 7-segment display.
    /// </summary>
    /// <param name="c">Char.</param>
    /// <returns>Segments representing <paramref name="c"/>.</returns>
    public static Segment Lit(char c) => c switch
    {
        '0' => Segment.A | Segment.B | Segment.C | Segment.D | Segment.E | Segment.F,
        '1' => Segment.B | Segment.C,
        '2' => Segment.A | Segment.B | Segment.D | Segment.E | Segment.G,
        '3' => Segment.A | Segment.B | Segment.C | Segment.D | Segment.G,
        '4' => Segment.B | Segment.C | Segment.F | Segment.G,
        '5' => Segment.A | Segment.C | Segment.D | Segment.F | Segment.G,
        '6' => Segment.A | Segment.C | Segment.D | Segment.E | Segment.F | Segment.G,
        '7' => Segment.A | Segment.B | Segment.C,
        '8' => Segment.A | Segment.B | Segment.C | Segment.D | Segment.E | Segment.F | Segment.G,
        '9' => Segment.A | Segment.B | Segment.C | Segment.D | Segment.F | Segment.G,
        '-' => Segment.G,
        'E' => Segment.A | Segment.D | Segment.E | Segment.F | Segment.G,
        'r' => Segment.E | Segment.G,
        'o' => Segment.C | Segment.D | Segment.E | Segment.G,
        'F' => Segment.A | Segment.E | Segment.F | Segment.G,
        'P' => Segment.A | Segment.B | Segment.E | Segment.F | Segment.G,
        'H' => Segment.B | Segment.C | Segment.E | Segment.F | Segment.G,
        'C' => Segment.A | Segment.D | Segment.E | Segment.F,
        'd' => Segment.B | Segment.C | Segment.D | Segment.E | Segment.G,
        _ => Segment.None
    };
}
