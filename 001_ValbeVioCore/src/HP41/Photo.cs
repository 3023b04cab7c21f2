using System.Drawing;
using System.Numerics;

namespace ValbeVio.HP41;

/// The calculator's picture and its measures
public static class Photo
{
    public const double MacScale = 0.9;

    /// <summary>
    /// The key frames fit inside this size, reaching at most x 449 and y 802.
    /// </summary>
    public static readonly SizeF Size = new(500, 882);
    public static readonly PointF Inset = new(0, 0);

    /// The distance each key sinks into the picture when pressed
    public const float KeyTravel = 2.5f;
}
