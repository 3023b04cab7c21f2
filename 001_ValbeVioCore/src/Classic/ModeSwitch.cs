using System.Drawing;

namespace ValbeVio.Classic;

/// <summary>
/// Records one mode switch on the calculator, where its knob positions are on the picture and
/// how its various positions are represented in the status register.
/// </summary>
/// <param name="Knob">Name of the image or layer with the knob itself.</param>
/// <param name="Size">Size of the knob.</param>
/// <param name="Y">Vertical center of the row of positions of the knob.</param>
/// <param name="Positions">Horizontal positions of the knob.</param>
/// <param name="Status">Status codes that belong to the positions of the knob.</param>
/// <param name="Start">The initial position of the knob.</param>
/// <param name="Area">Rectangular hotspot area of the switch.</param>
public sealed record ModeSwitch(string Knob, SizeF Size, float Y, float[] Positions, ushort[] Status, int Start, RectangleF Area);
