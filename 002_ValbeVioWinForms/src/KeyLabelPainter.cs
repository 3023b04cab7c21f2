using System.Drawing.Text;

namespace ValbeVio.WinForms;

/// <summary>
/// Paints a key's label as key help: the text on a softly edged patch that hides the photographed label.
/// </summary>
internal static class KeyLabelPainter
{
    /// <param name="label">The label's text.</param>
    /// <param name="photoRect">Where the label goes, in photo coordinates.</param>
    /// <param name="text">The colour of the text.</param>
    /// <param name="fill">The colour of the patch; its alpha is the patch's opacity.</param>
    /// <param name="fontScale">The text's height as a part of the patch's height.</param>
    /// <param name="blur">The softness of the patch's edge, in points.</param>
    public static void Draw(Graphics g, CalculatorRenderer r, string label, RectangleF photoRect, Color text,
        Color fill, float fontScale = 0.8f, float blur = 2f)
    {
        var rect = r.ToPixels(photoRect);
        var radius = Math.Max(1, (int)Math.Round(blur * r.Unit));
        var margin = 2 * radius;
        var w = (int)Math.Ceiling(rect.Width) + 2 * margin;
        var h = (int)Math.Ceiling(rect.Height) + 2 * margin;
        var alpha = new byte[w * h];
        for (var y = margin; y < h - margin; y++)
            for (var x = margin; x < w - margin; x++)
                alpha[y * w + x] = 255;
        Blur.BlurAlpha(alpha, w, h, radius, passes: 2);
        using (var patch = Blur.ColoredFromAlpha(alpha, w, h, fill, fill.A / 255f))
            g.DrawImageUnscaled(patch, (int)Math.Round(rect.X) - margin, (int)Math.Round(rect.Y) - margin);

        var hint = g.TextRenderingHint;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using var font = new Font("Segoe UI", Math.Max(1, rect.Height * fontScale), FontStyle.Bold, GraphicsUnit.Pixel);
        var width = g.MeasureString(label, font).Width;
        using var fitted = width > rect.Width
            ? new Font(font.FontFamily, Math.Max(1, font.Size * rect.Width / width), font.Style, GraphicsUnit.Pixel)
            : (Font)font.Clone();
        using var brush = new SolidBrush(text);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(label, fitted, brush, rect, format);
        g.TextRenderingHint = hint;
    }
}
