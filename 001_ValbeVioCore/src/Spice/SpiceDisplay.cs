using System;
using System.Linq;
using ValbeVio.Woodstock;

namespace ValbeVio.Spice;

/// <summary>
/// One LED position: its character and whether its decimal point and comma are lit.
/// </summary>
public readonly record struct SpiceCell(char Char, bool Point = false, bool Comma = false);

/// <summary>
/// The ten character positions of a Spice calculator's LED display, decoded from the ACT's
/// A and B registers.
/// </summary>
public sealed class SpiceDisplay
{
    public const int Digits = 10;

    /// <summary>
    /// Indexed by the low four bits of an A register digit, so all sixteen values have an entry.
    /// </summary>
    private static readonly char[] Characters =
        ['0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'r', 'H', 'o', 'P', 'E', ' '];

    /// <summary>
    /// From returns this one instance whenever the display is off.
    /// </summary>
    public static readonly SpiceDisplay Blank = new(false, [.. Enumerable.Repeat(new SpiceCell(' '), Digits)]);

    public bool Minus { get; }

    /// <summary>The ten character cells.</summary>
    public SpiceCell[] Cells { get; }

    private SpiceDisplay(bool minus, SpiceCell[] cells)
    {
        Minus = minus;
        Cells = cells;
    }

    public static SpiceDisplay From(ACT act)
    {
        if (!act.DisplayOn)
        {
            return Blank;
        }

        // The sign is read from position 12 alone: bit 2 of B, or B equal to 2 together with A
        // equal to 8 (low four bits each).
        var minus = (act.B[12] & 4) != 0 || ((act.B[12] & 15) == 2 && (act.A[12] & 15) == 8);
        var cells = new SpiceCell[Digits];
        // Positions 12 down to 3 fill cells 0 to 9, so position 12 is the leftmost cell.
        for (int position = 12; position >= 3; position--)
        {
            int charIndex = act.A[position] & 15;
            int segment = act.B[position] & 15;
            // Segment 6 replaces the character: '-' when A holds 9, else a space. Otherwise either
            // low bit lights the point and bit 1 also the comma, e.g. 1 gives a point, 2 both.
            cells[12 - position] = segment == 6
                ? new SpiceCell(charIndex == 9 ? '-' : ' ')
                : new SpiceCell(Characters[charIndex], Point: (segment & 0b11) != 0, Comma: (segment & 0b10) != 0);
        }

        return new SpiceDisplay(minus, cells);
    }

    /// <summary>
    /// Compares cells element by element, since arrays compare by reference.
    /// </summary>
    public bool SameAs(SpiceDisplay other) => Minus == other.Minus && Cells.AsSpan().SequenceEqual(other.Cells);
}
