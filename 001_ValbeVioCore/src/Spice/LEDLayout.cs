using System.Drawing;

namespace ValbeVio.Spice;

/// <summary>The placement and proportions of an LED display row, in points.</summary>
public sealed record LEDLayout(
    PointF Origin,
    SizeF Cell,
    float GlyphTop,
    float GlyphHeight,
    float SignPitch = 15.3f,
    float Pitch = 19.5f,
    float Aspect = 0.62f,
    float Stroke = 0.16f);
