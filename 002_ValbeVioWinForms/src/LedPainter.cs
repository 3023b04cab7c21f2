/*
 * Renders a row of seven-segment LED digits with a soft glow around the lit parts. Draw first
 * paints only the lit segments and points into an offscreen bitmap with a margin on every side. It
 * blurs that bitmap's alpha channel into a colored glow image and draws it shifted back by the
 * margin. It then paints every segment, lit or dark, on top with antialiasing. DrawDigit builds
 * the slanted segment polygons and picks one of three decimal point styles from the layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using ValbeVio.Woodstock;

namespace ValbeVio.WinForms;

/// <summary>
/// Draws LED calculator's displays.
/// </summary>
internal static class LedPainter
{
	/// <summary>
	/// The logo.
	/// </summary>
	private static readonly Lazy<Bitmap?> Logo = new(() =>
	{
		// A null path leaves Logo.Value null, so a lit logo point is drawn as a plain disc without
		// the image.
		string? path = HP19C.ResourceFile.PathOf("hplogo", "png");
		if (path is null)
			return null;
		using FileStream stream = File.OpenRead(path);
		using Image image = Image.FromStream(stream);
		// Copying into a new Bitmap keeps the image usable after the stream and the source image
		// are disposed, since GDI+ images loaded from a stream need that stream to stay open.
		return new(image);
	});

	/// <summary>
	/// Digits are laid out left to right from origin, each cell.Width plus spacing apart; unit
	/// trims segment ends so gaps show between segments, and onColor falls back to Palette.LedOn.
	/// </summary>
	public static void Draw(Graphics g, DisplayCell[] cells, LEDLayout layout, PointF origin,
		SizeF cell, float spacing, float unit, Color? onColor = null)
	{
		Color on = onColor ?? Palette.LedOn;
		// Digit size.
		SizeF size = new(cell.Width, cell.Height + (layout.TriangularPoint ? cell.Width * layout.Thickness : 0));
		// The glow spreads around the digits, so the glow layer gets a margin on every side.
		float degree = cell.Height * 0.09f;
		// Example: a cell 40 high gives degree 3.6, halo ceil(10.8)+2 = 13 pixels, and a blur size
		// of round(2.4) = 2 with three passes.
		int halo = (int)Math.Ceiling(degree * 3) + 2;
		// Every digit slot, including the spacing after the last one, plus both margins.
		int width = (int)Math.Ceiling(cells.Length * (size.Width + spacing)) + 2 * halo;
		int height = (int)Math.Ceiling(size.Height) + 2 * halo;
		using Bitmap glow = new(width, height, PixelFormat.Format32bppArgb);
		using (Graphics glowGraphics = Graphics.FromImage(glow))
		{
			glowGraphics.SmoothingMode = SmoothingMode.AntiAlias;
			for (int d = 0; d < cells.Length; d++)
			{
				// Digits sit halo pixels inside the glow bitmap, which is why the glow image is
				// later drawn halo pixels up and left of origin so both layers line up.
				PointF digitPoint = new(halo + d * (size.Width + spacing), halo);
				DrawDigit(glowGraphics, cells[d], layout, digitPoint, size, unit, on, litOnly: true);
			}
		}
		byte[] alpha = NativeMethods.AlphaChannel(glow);
		// Three box blur passes of the lit segments make the glow.
		Blur.BlurAlpha(alpha, width, height, Math.Max(1, (int)Math.Round(degree / 1.5f)), passes: 3);
		using Bitmap image = Blur.ColoredFromAlpha(alpha, width, height, on, 0.75f);
		g.DrawImageUnscaled(image, (int)Math.Round(origin.X) - halo, (int)Math.Round(origin.Y) - halo);
		// The caller's smoothing mode is saved here and restored after the second pass.
		SmoothingMode smoothing = g.SmoothingMode;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		for (int d = 0; d < cells.Length; d++)
		{
			PointF digitPoint = new(origin.X + d * (size.Width + spacing), origin.Y);
			DrawDigit(g, cells[d], layout, digitPoint, size, unit, on, litOnly: false);
		}
		g.SmoothingMode = smoothing;
	}

	/// <summary>
	/// Draws a single digit.
	/// </summary>
	private static void DrawDigit(Graphics g, DisplayCell cell, LEDLayout layout, PointF o, SizeF size,
		float unit, Color on, bool litOnly)
	{
		Segment lit = cell.LitSegments;
		float thickness = size.Width * layout.Thickness;
		// With a triangular point, the digit box is one thickness taller to fit the triangle
		// below, so the segments use the height without it.
		float digitHeight = size.Height - (layout.TriangularPoint ? thickness : 0);
		float half = thickness / 2;
		float left = thickness * 0.7f;
		float right = size.Width * 0.7f;
		float top = thickness * 0.7f;
		float bottom = digitHeight - thickness * 0.7f;
		float middle = digitHeight / 2;
		bool square = layout.SquareCorners;
		// Shears every point so the digit leans right: with digitHeight 40, the top (y 0) moves
		// 4.8 right and the bottom (y 40) does not move.
		PointF P(float x, float y) => new(o.X + x + (digitHeight - y) * 0.12f, o.Y + y);

		// Produces coordinates of a horizontal LED segment.
		PointF[] Horizontal(float y)
		{
			float from = left + unit;
			float to = right - unit;
			// A hexagon with pointed ends at y, half a thickness above and below at its widest.
			return [P(from, y), P(from + half, y - half), P(to - half, y - half),
				P(to, y), P(to - half, y + half), P(from + half, y + half)];
		}

		// Produces coordinates of a vertical LED segment.
		PointF[] Vertical(float x, float from, float to, bool flatTop = false, bool flatBottom = false)
		{
			// Square corners cut segment ends by a fifth of the thickness instead of by unit.
			float cut = square ? thickness * 0.2f : unit;
			// A flat end is pushed half a thickness outward so it meets the outer edge of the
			// horizontal segment.
			from = flatTop ? from - half : from + cut;
			to = flatBottom ? to + half : to - cut;
			List<PointF> points = [];
			if (flatTop)
			{
				points.Add(P(x - half, from));
				points.Add(P(x + half, from));
			}
			else
			{
				points.Add(P(x, from));
				points.Add(P(x + half, from + half));
			}

			if (flatBottom)
			{
				points.Add(P(x + half, to));
				points.Add(P(x - half, to));
			}
			else
			{
				points.Add(P(x + half, to - half));
				points.Add(P(x, to));
				points.Add(P(x - half, to - half));
			}

			// Closes a pointed top; a flat top already has both upper corners.
			if (!flatTop)
				points.Add(P(x - half, from + half));
			return [.. points];
		}

		(Segment Segment, PointF[] Points)[] polygons =
		[
			(Segment.A, Horizontal(top)),
			(Segment.G, Horizontal(middle)),
			(Segment.D, Horizontal(bottom)),
			(Segment.F, Vertical(left, top, middle, flatTop: square)),
			(Segment.E, Vertical(left, middle, bottom, flatBottom: square)),
			(Segment.B, Vertical(right, top, middle, flatTop: square)),
			(Segment.C, Vertical(right, middle, bottom, flatBottom: square)),
		];
		using SolidBrush litBrush = new(on), off = new(Palette.LedOff);
		foreach ((Segment segment, PointF[] polygon) in polygons)
		{
			bool isLit = lit.HasFlag(segment);
			// In the glow pass dark segments are skipped, so only lit segments glow.
			if (litOnly && !isLit)
				continue;
			g.FillPolygon(isLit ? litBrush : off, polygon);
		}
		// A logo point replaces the ordinary decimal point entirely, so this branch always
		// returns.
		if (layout.LogoPoint)
		{
			if (!cell.Point)
				return;
			float diameter = digitHeight * 0.28f;
			PointF center = P((left + right) / 2, digitHeight * 0.72f);
			RectangleF area = new(center.X - diameter / 2, center.Y - diameter / 2, diameter, diameter);
			g.FillEllipse(litBrush, area);
			// Draw the logo's "window" without glow. Do this only in the second pass.
			if (!litOnly && Logo.Value is { } logo)
			{
				InterpolationMode interpolation = g.InterpolationMode;
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.DrawImage(logo, area);
				g.InterpolationMode = interpolation;
			}
			return;
		}
		// In the glow pass an unlit point is not drawn.
		if (litOnly && !cell.Point)
			return;
		Brush point = cell.Point ? litBrush : off;
		if (layout.TriangularPoint)
		{
			float side = thickness * 1.7f;
			// Clamped so the triangle stays inside the digit box.
			float shown = Math.Min(right + half + thickness * 0.4f + side, size.Width);
			float baseline = Math.Min(bottom + half + thickness * 0.85f, size.Height);
			g.FillPolygon(point, [P(shown, baseline), P(shown - side, baseline), P(shown, baseline - side)]);
		}
		else
		{
			// The dot is centered under the digit or placed just right of its right edge, on the
			// bottom segment's line.
			PointF p = P(layout.CenteredPoint ? (left + right) / 2 : right + thickness * 1.3f, bottom);
			float dot = thickness * 0.6f;
			g.FillEllipse(point, p.X - dot, p.Y - dot, dot * 2, dot * 2);
		}
	}
}
