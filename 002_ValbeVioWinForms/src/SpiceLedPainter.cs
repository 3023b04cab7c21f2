/*
 * Renders a SpiceDisplay in two passes. First the lit segments are painted into an offscreen ARGB
 * bitmap whose alpha is blurred and tinted into a glow drawn beneath the display. Then every
 * segment is painted directly, lit ones in LED red and unlit ones as a faint ghost. DrawDigit
 * builds seven sheared segment polygons per cell plus the point and comma, while the sign cell
 * uses only the middle bar. With the European setting, Face turns decimal points into commas
 * before drawing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using ValbeVio.Spice;
using ValbeVio.Woodstock;
using LEDLayout = ValbeVio.Spice.LEDLayout;

namespace ValbeVio.WinForms;

/// <summary>
/// Draws the calculator's display: a slanted 7-segment display, dark cells with a faint ghost of every segment,
/// the lit ones in LED red with a glow around them.
/// </summary>
internal static class SpiceLedPainter
{
    /// <summary>
    /// Fraction of the stroke width left between neighbouring segments.
    /// </summary>
    const float Gap = 0.05f;
    const float Slant = 0.08f;    // Horizontal shear per unit of height.
    /// <summary>
    /// The low alpha, 0x1A, gives unlit segments only a faint trace.
    /// </summary>
    static readonly Color LedOff = Color.FromArgb(0x1A, 0x73, 0x08, 0x08);

    // The lit segments are first drawn into a bitmap of their own and blurred into a glow beneath the display.
    public static void Draw(Graphics g, CalculatorRenderer r, SpiceDisplay display, LEDLayout layout, bool european)
    {
        var origin = r.ToPixels(layout.Origin);
        var size = new SizeF(layout.Cell.Width * r.Scale, layout.Cell.Height * r.Scale);
        float signPitch = layout.SignPitch * r.Scale, pitch = layout.Pitch * r.Scale;

        float bloom = size.Height * 0.06f;
        // The margin leaves room for the blur to spread past the glyphs; for a 40-pixel cell,
        // bloom is 2.4, the margin is ceil(7.2) + 2 = 10 and the blur radius is round(1.6) = 2.
        int margin = (int)Math.Ceiling(bloom * 3) + 2;
        // Spans the sign cell, every digit cell and one extra cell width, plus margins on both
        // sides.
        int width = (int)Math.Ceiling(signPitch + display.Cells.Length * pitch + size.Width) + margin * 2;
        int height = (int)Math.Ceiling(size.Height) + margin * 2;
        using (var coverage = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            using (var onBitmap = Graphics.FromImage(coverage))
            {
                onBitmap.SmoothingMode = SmoothingMode.AntiAlias;
                // Only what is lit.
                Paint(onBitmap, new PointF(margin, margin), litOnly: true);
            }
            byte[] bits = NativeMethods.AlphaChannel(coverage);
            Blur.BlurAlpha(bits, width, height, Math.Max(1, (int)Math.Round(bloom / 1.5f)), 3);
            using var glow = Blur.ColoredFromAlpha(bits, width, height, Palette.LedOn, 0.75f);
            // Offset back by the margin so the glow lines up with the segments drawn at origin.
            g.DrawImageUnscaled(glow, (int)Math.Round(origin.X) - margin, (int)Math.Round(origin.Y) - margin);
        }

        // The caller's smoothing mode is saved and restored after painting.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Paint(g, origin, litOnly: false);
        g.SmoothingMode = smoothing;

        void Paint(Graphics target, PointF o, bool litOnly)
        {
            // The sign cell shows '-' when the display is negative and is otherwise blank.
            DrawDigit(target, new SpiceCell(display.Minus ? '-' : ' ', false, false), layout, o, size, true, litOnly);
            for (int i = 0; i < display.Cells.Length; i++)
                DrawDigit(target, Face(display.Cells[i], european), layout, new PointF(o.X + signPitch + i * pitch, o.Y), size, false, litOnly);
        }
    }

    /// <summary>In the European display a decimal point is shown as a comma.</summary>
    static SpiceCell Face(SpiceCell cell, bool european)
        => european && cell.Point ? cell with { Point = false, Comma = !cell.Comma } : cell;

    static void DrawDigit(Graphics g, SpiceCell cell, LEDLayout layout, PointF o, SizeF size, bool isSign, bool litOnly)
    {
        // Lit is a set of segment flags for the character, tested with HasFlag below.
        var lit = Segments.Lit(cell.Char);
        float glyphHeight = size.Height * layout.GlyphHeight;
        float glyphWidth = glyphHeight * layout.Aspect;
        float stroke = glyphHeight * layout.Stroke;
        float gap = stroke * Gap;
        float slant = size.Width * 0.10f;
        // The glyph starts slant units in from the cell's left edge.
        float left = slant;
        float right = left + glyphWidth;
        float top = size.Height * layout.GlyphTop;
        float bottom = top + glyphHeight;

        // Shears x by the height above the glyph bottom times 0.08: the bottom edge stays put and
        // the top edge shifts right by glyphHeight × 0.08. It returns a one-element array.
        PointF[] poly(float x, float y) => new[] { new PointF(o.X + x + (bottom - y) * Slant, o.Y + y) };
        // Shears the four corners into a parallelogram.
        PointF[] rect(float l, float t, float rt, float b) => new[] { poly(l, t)[0], poly(rt, t)[0], poly(rt, b)[0], poly(l, b)[0] };

        float middle = (top + bottom) / 2;
        // Horizontal bars are inset by stroke + gap from each side; the vertical bars are split at
        // the middle, with a gap between the halves.
        var segments = new (Segment Segment, PointF[] Polygon)[]
        {
            (Segment.A,    rect(left + stroke + gap, top, right - stroke - gap, top + stroke)),
            (Segment.G, rect(left + stroke + gap, middle - stroke / 2, right - stroke - gap, middle + stroke / 2)),
            (Segment.D, rect(left + stroke + gap, bottom - stroke, right - stroke - gap, bottom)),
            (Segment.F, rect(left, top, left + stroke, middle - gap / 2)),
            (Segment.E, rect(left, middle + gap / 2, left + stroke, bottom)),
            (Segment.B, rect(right - stroke, top, right, middle - gap / 2)),
            (Segment.C, rect(right - stroke, middle + gap / 2, right, bottom))
        };

        using var on = new SolidBrush(Palette.LedOn);
        using var off = new SolidBrush(LedOff);
        foreach (var (segment, polygon) in segments)
        {
            // The sign cell draws only the middle bar.
            if (isSign && segment != Segment.G) continue;
            bool isLit = lit.HasFlag(segment);
            // In the glow pass, unlit segments are skipped so they add no glow.
            if (litOnly && !isLit) continue;
            g.FillPolygon(isLit ? on : off, polygon);
        }
        if (isSign) return;

        // The point sits 0.7 stroke widths to the right of the glyph.
        float separatorLeft = right + stroke * 0.7f;
        // The ghost point is drawn only in the full pass; the glow pass draws it only when lit.
        if (cell.Point || !litOnly)
            g.FillPolygon(cell.Point ? on : off, rect(separatorLeft, bottom - stroke, separatorLeft + stroke, bottom));
        // The comma tail reaches 1.5 strokes below the baseline and leans left. It is drawn only
        // when set, with no ghost.
        if (cell.Comma)
            g.FillPolygon(on, new[] {
                poly(separatorLeft, bottom)[0],
                poly(separatorLeft + stroke, bottom)[0],
                poly(separatorLeft + stroke * 0.2f, bottom + stroke * 1.5f)[0],
                poly(separatorLeft - stroke * 0.6f, bottom + stroke * 1.5f)[0]
            });
    }
}
