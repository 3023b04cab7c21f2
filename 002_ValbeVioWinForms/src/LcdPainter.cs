using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using ValbeVio.Voyager;

namespace ValbeVio.WinForms;

/// <summary>
/// LCD rendering: seven-segment digits, decimal point, comma and annunciators.
/// A floating display gets a blurred dark shadow (offset -1, radius 0.8, opacity
/// 0.9) and a blurred bright highlight (offset 0.9, radius 0.5, opacity 0.22) with
/// gradient-filled segments; any other display is drawn flat.
/// </summary>
internal static class LcdPainter
{
	private const float ShadowOffset = -1f;
	private const float ShadowBlur = 0.8f;
	private const float ShadowOpacity = 0.9f;
	private const float HighlightOffset = 0.9f;
	private const float HighlightBlur = 0.5f;
	private const float HighlightOpacity = 0.22f;

	// The gradient drawn on each segment.
	private static readonly Color LcdTop = Color.FromArgb(42, 48, 52);
	private static readonly Color LcdMiddle = Color.FromArgb(24, 27, 30);
	private static readonly Color LcdBottom = Color.FromArgb(4, 5, 7);

	// The flat fill.
	private static readonly Color LcdFlat = Color.FromArgb(18, 20, 22);

	/// <summary>
	/// Indexed by column. Entry 0 is never read because column 0 carries no annunciator.
	/// </summary>
	private static readonly string[] Annunciators = ["", "*", "USER", "f", "g", "BEGIN", "G", "RAD", "D.MY", "C", "PRGM"];

	public static void Draw(Graphics g, CalculatorRenderer r, ushort[] segments, LCDLayout layout)
	{
		float s = r.Scale;

		// Gather the qualifying segment polygons, in pixel space.
		var polygons = new List<PointF[]>();
		// At most 11 digits are drawn, matching the 11 annunciator columns; extra entries are
		// ignored.
		int digits = Math.Min(segments.Length, 11);
		for (int i = 0; i < digits; i++)
		{
			var origin = r.ToPixels(new PointF(layout.Origin.X + i * layout.Pitch, layout.Origin.Y));
			polygons.AddRange(DigitPolygons(segments[i], origin, s, layout));
		}

		// Annunciator glyphs.
		var texts = AnnunciatorTexts(r, segments, layout);
		using var annFont = new Font("Segoe UI Semibold", layout.AnnunciatorSize * s, FontStyle.Regular, GraphicsUnit.Pixel);
		// Saved state is restored on both the flat and the floating exits.
		var gs = g.Save();

		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

		if (!layout.Floating)
		{
			using var flat = new SolidBrush(LcdFlat);
			foreach (var path in polygons)
				g.FillPolygon(flat, path);
			foreach (var (text, point, rightAligned) in texts)
				DrawText(g, text, annFont, flat, point, rightAligned);
			g.Restore(gs);
			return;
		}

		// The layer covers all 11 digit pitches with a 12-unit margin on every side, so the blur
		// has room to spread. It reaches down to twice the annunciator size below AnnunciatorY.
		var area = Rectangle.Round(r.ToPixels(new RectangleF(
			layout.Origin.X - 12, layout.Origin.Y - 12,
			11 * layout.Pitch + 24, (layout.AnnunciatorY + layout.AnnunciatorSize * 2) - layout.Origin.Y + 12)));
		DrawBlurred(g, area, polygons, texts, annFont, Color.Black, ShadowOpacity, ShadowOffset * s, ShadowBlur * s);
		// The highlight is drawn from the segments only, never from the annunciator text.
		DrawBlurred(g, area, polygons, [], annFont, Color.White, HighlightOpacity, HighlightOffset * s, HighlightBlur * s);

		foreach (var path in polygons)
		{
			float top = path.Min(p => p.Y), bottom = path.Max(p => p.Y);
			// Widens a near-flat polygon to at least 0.5 px so the two gradient end points never
			// coincide.
			if (bottom - top < 0.5f) bottom = top + 0.5f;
			using var gradient = new LinearGradientBrush(
				new PointF(0, top - 0.01f), new PointF(0, bottom + 0.01f),
				LcdTop, LcdBottom)
			{
				InterpolationColors = new ColorBlend
				{
					Colors = [LcdTop, LcdMiddle, LcdBottom],
					Positions = [0f, 0.6f, 1f],
				},
			};
			g.FillPolygon(gradient, path);
		}

		using var textBrush = new SolidBrush(LcdMiddle);
		foreach (var (text, point, rightAligned) in texts)
			DrawText(g, text, annFont, textBrush, point, rightAligned);
		g.Restore(gs);
	}

	/// <summary>
	/// A blurred shadow or highlight: the glyphs drawn dark on a transparent
	/// image, blurred as a whole, the alpha turned into the colour, then drawn
	/// over what is already painted.
	/// </summary>
	private static void DrawBlurred(Graphics g, Rectangle area, List<PointF[]> paths,
		IEnumerable<(string, PointF, bool)> texts, Font font, Color color, float opacity, float offset, float blur)
	{
		// A zero-sized Bitmap cannot be created.
		if (area.Width <= 0 || area.Height <= 0) return;
		using var layer = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
		using (var lg = Graphics.FromImage(layer))
		{
			lg.SmoothingMode = SmoothingMode.AntiAlias;
			lg.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
			// Brings pixel-space polygons into layer coordinates; the shadow or highlight offset
			// is applied vertically only.
			lg.TranslateTransform(-area.X, -area.Y + offset);
			using var dark = new SolidBrush(Color.Black);
			foreach (var path in paths) lg.FillPolygon(dark, path);
			foreach (var (text, point, rightAligned) in texts) DrawText(lg, text, font, dark, point, rightAligned);
		}

		var alpha = NativeMethods.AlphaChannel(layer);
		// The radius is at least 1, so a sub-pixel blur such as 0.8 at scale 1 still spreads.
		Blur.BlurAlpha(alpha, area.Width, area.Height, Math.Max(1, (int)Math.Round(blur)), 3);
		using var tinted = Blur.ColoredFromAlpha(alpha, area.Width, area.Height, color, opacity);
		g.DrawImageUnscaled(tinted, area.X, area.Y);
	}

	private static void DrawText(Graphics g, string text, Font font, Brush brush, PointF point, bool rightAligned)
	{
		using var format = new StringFormat(StringFormat.GenericTypographic)
		{
			Alignment = rightAligned ? StringAlignment.Far : StringAlignment.Center,
			LineAlignment = StringAlignment.Near,
		};
		g.DrawString(text, font, brush, point, format);
	}

	// --- The segment polygons --------------------------------------------------

	/// <summary>The seven 45-degree sharp polygons a=0, b=1...g=6, in digit space.</summary>
	private static PointF[][] SegmentPolygons(float w, float h, float t, float gap)
	{
		static PointF P(float x, float y) => new(x, y);
		float my = h / 2, ot = t / 2, g = gap;
		return
		[
			// a - top
			[P(g, 0), P(w - g, 0), P(w - t - g, t), P(t + g, t)],
			// b - upper right
			[P(w, g), P(w, my - ot - g), P(w - ot, my - g), P(w - t, my - ot - g), P(w - t, t + g)],
			// c - lower right
			[P(w, my + ot + g), P(w, h - g), P(w - t, h - t - g), P(w - t, my + ot + g), P(w - ot, my + g)],
			// d - bottom
			[P(g, h), P(w - g, h), P(w - t - g, h - t), P(t + g, h - t)],
			// e - lower left
			[P(0, my + ot + g), P(ot, my + g), P(t, my + ot + g), P(t, h - t - g), P(0, h - g)],
			// f - upper left
			[P(0, g), P(t, t + g), P(t, my - ot - g), P(ot, my - g), P(0, my - ot - g)],
			// g - middle
			[P(ot + g, my), P(t + g, my - ot), P(w - t - g, my - ot), P(w - ot - g, my), P(w - t - g, my + ot), P(t + g, my + ot)],
		];
	}

	private static IEnumerable<PointF[]> DigitPolygons(ushort segments, PointF origin, float s, LCDLayout layout)
	{
		// An all-zero mask draws nothing, including no decimal point or comma.
		if (segments == 0) yield break;
		float w = layout.DigitSize.Width * s, h = layout.DigitSize.Height * s;
		// Thickness is a fraction of the digit width, not an absolute size.
		float t = w * layout.Thickness;
		float baseline = origin.Y + h;
		var shapes = SegmentPolygons(w, h, t, layout.Gap * s);

		// Shear so the baseline stays and the top leans right.
		for (int bit = 0; bit < shapes.Length; bit++)
		{
			if ((segments & (1 << bit)) == 0) continue;
			// The shear moves each point right by (h - y) * Slant, so the baseline (y = h) stays
			// put and the top leans furthest. For example, h = 20 and Slant = 0.1 shift the top
			// edge 2 px.
			yield return shapes[bit].Select(p => new PointF(origin.X + p.X + (h - p.Y) * layout.Slant,
				origin.Y + p.Y)).ToArray();
		}

		// Decimal point (bit 7) and comma (bit 8).
		float px = origin.X + layout.PointOffset * s, ps = layout.PointSize * s;
		// The point is a square resting on the baseline; the comma hangs below it, slanting left.
		if ((segments & 128) != 0)
			yield return [
				new PointF(px, baseline - ps), new PointF(px + ps, baseline - ps),
				new PointF(px + ps, baseline), new PointF(px, baseline),
			];
		if ((segments & 256) != 0)
			yield return [
				new PointF(px, baseline), new PointF(px + ps, baseline),
				new PointF(px + ps * 0.1f, baseline + ps * 1.3f), new PointF(px - ps * 0.6f, baseline + ps * 1.3f),
			];
	}

	/// <summary>The annunciator glyphs whose bit (bit 9) is lit in their column.</summary>
	private static List<(string, PointF, bool)> AnnunciatorTexts(CalculatorRenderer r, ushort[] segments, LCDLayout layout)
	{
		var texts = new List<(string, PointF, bool)>();
		int columns = Math.Min(segments.Length, 11);
		// Starts at 1, so an annunciator bit in column 0 is ignored.
		for (int column = 1; column < columns; column++)
		{
			if ((segments[column] & 512) == 0) continue;
			float digitLeft = layout.Origin.X + column * layout.Pitch;
			// Centre of the sheared digit: half its width plus half the lean at mid-height.
			float natural = digitLeft + layout.DigitSize.Width / 2 + layout.DigitSize.Height * layout.Slant / 2;
			// Column 6 is right-aligned, ending about one annunciator size short of the next
			// digit's centre.
			bool right = column == 6;
			float x = right ? digitLeft + layout.Pitch + layout.DigitSize.Width / 2 - layout.AnnunciatorSize * 1.05f : natural;
			texts.Add((Annunciators[column], r.ToPixels(new PointF(x, layout.AnnunciatorY)), right));
		}
		return texts;
	}
}
