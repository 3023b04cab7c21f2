namespace ValbeVio.Voyager;

/// <summary>The metrics of a Voyager LCD's segments, in the photo's 656x408 points.</summary>
public sealed record LCDLayout(
    System.Drawing.PointF Origin,
    float Pitch,
    System.Drawing.SizeF DigitSize,
    float Thickness,
    float Gap,
    float Slant,
    float PointOffset,
    float PointSize,
    float AnnunciatorY,
    float AnnunciatorSize,
    bool Floating = true);
