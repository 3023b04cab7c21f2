using System.Drawing;

namespace ValbeVio.Pioneer;

public static class Photo
{
    /// <summary>
    /// These are photo pixels.
    /// </summary>
    public static readonly SizeF Size = new SizeF(751, 1407);

    /// <summary>The photo pixel of the top-left body corner.</summary>
    public static readonly PointF Inset = new PointF(0, 0);

    public const double MacScale = 0.56;
    public const float KeyTravel = 4;
}
