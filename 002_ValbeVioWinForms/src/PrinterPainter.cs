using System.Drawing.Drawing2D;
using System.Drawing.Text;
using HP19Photo = ValbeVio.HP19C.Photo;
using HP91Photo = ValbeVio.HP91.Photo;

namespace ValbeVio.WinForms;

/// <summary>
/// Draws the paper tape of the printing calculators: the newest line at the bottom of the paper
/// opening, older lines above it, a torn edge where the paper was torn off, and the photo's
/// plastic window over the paper.
/// </summary>
internal static class PrinterPainter
{
    private const float LineHeight19 = 10;
    private const float LineHeight91 = HP91Photo.PaperEdgeHeight;

    /// <summary>The lines the HP-19C's and HP-10's paper opening shows.</summary>
    public static readonly int VisibleLines19 = (int)(HP19Photo.PaperOpening.Height / LineHeight19);

    /// <summary>The lines the HP-91's paper shows above its tear edge.</summary>
    public const int VisibleLines91 = (int)HP91Photo.PaperEdgeRow;

    private static readonly Color Paper = Color.FromArgb(246, 244, 236);
    private static readonly Color Ink = Color.FromArgb(60, 60, 90);

    /// <summary>The scroll position after moving <paramref name="lines"/> lines back: from 0 (the newest line at the bottom)
    /// to where the oldest line shows at the top.</summary>
    public static float Scrolled(float scroll, float lines, int count, int visible) =>
        Math.Max(0, Math.Min(scroll + lines, count - visible));

    public static void Draw19(Graphics g, CalculatorRenderer r, Bitmap photo, IReadOnlyList<string> paper, int scroll,
        bool torn, int offset)
    {
        var opening = HP19Photo.PaperOpening;
        DrawPaper(g, r, opening, opening.Bottom, LineHeight19, HP19Photo.PrintCharWidth, paper, scroll,
            torn ? opening.Bottom : opening.Top, offset);
        DrawPhotoPart(g, r, photo, HP19Photo.PlasticWindow);
    }

    public static void Draw91(Graphics g, CalculatorRenderer r, Bitmap photo, IReadOnlyList<string> paper, int scroll,
        bool torn)
    {
        var opening = HP91Photo.PaperOpening;
        var background = HP91Photo.PaperBackground;
        DrawPaper(g, r, new RectangleF(opening.X, opening.Y, opening.Width, background.Bottom - opening.Y),
            HP91Photo.TearEdge, LineHeight91, HP91Photo.PrintCharWidth, paper, scroll,
            torn ? HP91Photo.PaperTopInPhoto : opening.Top, 0);
        DrawPhotoPart(g, r, photo, HP91Photo.PlasticWindow);
    }

    /// <summary>
    /// The paper in <paramref name="area"/> with the lines printed above <paramref name="printLine"/>, scrolled back
    /// <paramref name="scroll"/> lines; torn-off paper reaches no higher than its oldest line or <paramref name="top"/>.
    /// </summary>
    private static void DrawPaper(Graphics g, CalculatorRenderer r, RectangleF area, float printLine, float lineHeight,
        float charWidth, IReadOnlyList<string> paper, int scroll, float top, int offset)
    {
        var clip = g.Clip;
        g.SetClip(r.ToPixels(area));
        var paperTop = Math.Max(area.Top, Math.Min(top, printLine - (paper.Count - scroll) * lineHeight));
        var edge = r.ToPixels(new RectangleF(area.X, paperTop, area.Width, area.Bottom - paperTop));
        using (var brush = new SolidBrush(Paper))
        {
            if (paperTop > area.Top)
            {
                // A torn edge: a zigzag whose phase follows the paper, so it stays put while lines scroll.
                var tooth = 3 * r.Scale;
                var points = new List<PointF> { new(edge.Left, edge.Bottom) };
                for (var x = 0; edge.Left + x * tooth <= edge.Right + tooth; x++)
                    points.Add(new PointF(edge.Left + x * tooth, edge.Top + ((x + offset) % 2 == 0 ? 0 : tooth / 2)));
                points.Add(new PointF(edge.Right, edge.Bottom));
                g.FillPolygon(brush, points.ToArray());
            }
            else
            {
                g.FillRectangle(brush, edge);
            }
        }

        var width = charWidth * r.Scale;
        using var font = new Font(FontFamily.GenericMonospace, lineHeight * 0.85f * r.Scale, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(Ink);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far };
        var hint = g.TextRenderingHint;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        var left = r.ToPixels(new PointF(area.X + (area.Width - Woodstock.Pik.LineLength * charWidth) / 2, 0)).X;
        for (var i = paper.Count - 1 - scroll; i >= 0; i--)
        {
            var bottom = printLine - (paper.Count - 1 - scroll - i) * lineHeight;
            if (bottom < area.Top) break;
            var y = r.ToPixels(new PointF(0, bottom)).Y;
            // Lines are right-aligned, as the printer fills them from the right.
            var elements = System.Globalization.StringInfo.GetTextElementEnumerator(paper[i]);
            for (var column = Woodstock.Pik.LineLength - new System.Globalization.StringInfo(paper[i]).LengthInTextElements; elements.MoveNext(); column++)
                g.DrawString(elements.GetTextElement(), font, ink, new RectangleF(left + column * width, y - lineHeight * r.Scale, width, lineHeight * r.Scale), format);
        }
        g.TextRenderingHint = hint;
        g.Clip = clip;
    }

    /// <summary>Redraws a part of the photo, such as the plastic window in front of the paper.</summary>
    private static void DrawPhotoPart(Graphics g, CalculatorRenderer r, Bitmap photo, RectangleF part)
    {
        var target = r.ToPixels(part);
        var origin = r.ToPixels(PointF.Empty);
        g.DrawImage(photo, target, new RectangleF(target.X - origin.X, target.Y - origin.Y, target.Width, target.Height), GraphicsUnit.Pixel);
    }
}
