/*
 * Connects the HP-01 watch emulation to the window. HP01Devices.Create installs the watch's sound
 * hook, backed by one SoundPlayer reused across calls, and returns a single HP01Device. That
 * device forwards activity, ticks, keys and change events to the shared HP01Watch, and builds menu
 * entries that call the watch and update AppSettings. HP01LedPainter draws the display in two
 * passes. First it draws the lit segments into an offscreen bitmap, blurs that bitmap's alpha and
 * paints it as a glow. Then it draws every segment, lit or dim, slanted to the right on the
 * target.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Media;

using ValbeVio.Woodstock;
using ValbeVio.HP01;
using LEDLayout = ValbeVio.HP01.LEDLayout;
using Photo = ValbeVio.HP01.Photo;
using ResourceFile = ValbeVio.HP01.ResourceFile;
using Key = ValbeVio.HP01.Key;
using Keyboard = ValbeVio.HP01.Keyboard;

namespace ValbeVio.WinForms;

internal static class HP01Devices {
    public static IReadOnlyList<Device> Create(Family family) {
        // The closure captures this variable, so each new wave stops and disposes the previous
        // player first. A null wave only silences the current sound.
        SoundPlayer? player = null;
        HP01Watch.PlayWave = wave => {
            player?.Stop();
            player?.Dispose();
            player = null;
            if (wave is null) return;
            player = new SoundPlayer(new MemoryStream(wave));
            player.Play();
        };
        return [new HP01Device(family)];
    }
}

/// <summary>The HP-01 watch.</summary>
internal sealed class HP01Device : Device {
	public HP01Device(Family family) : base(family, PhotoGeometry.HP01) { }

	/// <summary>
	/// Every HP01Device instance drives the same shared watch.
	/// </summary>
	private readonly HP01Watch watch = HP01Watch.Shared;

	public override string Id => "hp01";
	public override string Name => "HP-01";
	public override string ImagePath => ResourceFile.PathOf(watch.ImageName, "png");
	public override bool IsAvailable => watch.IsAvailable;
	public override string MissingFile => "HP01.obj";
	public override bool RoundKeys => true;

	/// <summary>
	/// Subscriptions pass straight through to the watch, so this device keeps no handler list of
	/// its own.
	/// </summary>
	public override event Action? Changed {
		add => watch.Changed += value;
		remove => watch.Changed -= value;
	}

	public override bool IsActive {
		set {
			// Releases any held key before the watch's active state changes, so no key stays
			// pressed across the switch.
			watch.KeyUp();
			watch.IsActive = value;
		}
	}

	public override void Tick() => watch.Tick();

	/// <summary>
	/// Built once for the type, with key codes widened to int to match the base class's key list.
	/// </summary>
	private static readonly IReadOnlyList<(int Code, RectangleF Rect)> KeyRects =
		Keyboard.Keys.Select(k => ((int)k.Code, k.Rect)).ToList();

	public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

	public override void KeyDown(int code) => watch.KeyDown((byte)code);

	public override void KeyUp() => watch.KeyUp();

	public override int? KeyForChar(char c) {
		// Maps in two steps, character to label and label to key, and returns null when either
		// lookup fails.
		if (!Keyboard.Characters.TryGetValue(c, out string? label)) return null;
		Key? key = Keyboard.Find(label);
		return key is null ? null : key.Code;
	}

	/// <summary>
	/// The null-forgiving operators assume the keyboard always has "=" and "C" labels.
	/// </summary>
	public override int? KeyForKey(Keys key) => key switch {
		System.Windows.Forms.Keys.Enter => Keyboard.Find("=")!.Code,
		System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => Keyboard.Find("C")!.Code,
		_ => null
	};

	public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style) =>
		HP01LedPainter.Draw(g, r, watch.DisplayCells, Photo.Led(style));

	public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner) {
		menu.Add(new ToolStripSeparator());
		menu.Add(MenuItem(Strings.SyncClock, true, watch.SyncClockWithSystem));
		menu.Add(MenuItem(Strings.ResetWatch, true, () => {
			// The second button is the default, so pressing Enter cancels, and only an explicit OK
			// resets the watch.
			if (MessageBox.Show(owner, Strings.ResetWatchInfo, Strings.ResetWatchQuestion,
					MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
					MessageBoxDefaultButton.Button2) == DialogResult.OK)
				watch.ResetWatch();
		}));
		menu.Add(new ToolStripSeparator());
		// Check marks reflect the settings at the moment the menu is built; picking an entry
		// writes or removes "hp01.steel".
		menu.Add(Submenu(Strings.Housing, [
			Choice("Gold", !HP01Watch.Steel, s => { s.State.Remove("hp01.steel"); }),
			Choice("Stainless Steel", HP01Watch.Steel, s => { s.State["hp01.steel"] = "1"; })
		]));
		// Each entry first switches the watch's ROM through its then action and afterwards records
		// the choice in settings.
		menu.Add(Submenu(Strings.Microcode, [
			Choice("Release version", !watch.PatentVersion, s => { s.State.Remove("hp01.patent"); },
				() => watch.SelectROM(false)),
			Choice("US Patent version", watch.PatentVersion, s => { s.State["hp01.patent"] = "1"; },
				() => watch.SelectROM(true))
		]));
		menu.Add(Submenu(Strings.LedsMenu, [
			Choice(Strings.LedsAlwaysOn, HP01Watch.LedsAlwaysOn, s => { s.State["hp01.ledsAlwaysOn"] = "1"; }),
			Choice(Strings.BatterySave, !HP01Watch.LedsAlwaysOn, s => { s.State.Remove("hp01.ledsAlwaysOn"); })
		]));
	}

	/// <summary>
	/// Runs the optional then action before AppSettings.Shared.Update applies the settings change.
	/// </summary>
	private static ToolStripMenuItem Choice(string title, bool selected, Action<AppSettings> apply,
		Action? then = null) {
		var item = MenuItem(title, true, () => {
			then?.Invoke();
			AppSettings.Shared.Update(apply);
		});
		item.Checked = selected;
		return item;
	}
}

/// <summary>
///   The HP-01 seven-segment LED display, slanted to the right, with its points and colons.
/// </summary>
internal static class HP01LedPainter {
	/// <summary>
	/// Shear factor: each point moves right by 0.1 times its height above the cell bottom. For a
	/// 40-pixel cell, the top edge moves 4 pixels right.
	/// </summary>
	private const float Slant = 0.1f;
	/// <summary>
	/// Alpha 31 of 255 keeps unlit segments faint.
	/// </summary>
	private static readonly Color LedOff = Color.FromArgb(31, 0x73, 0x08, 0x08);

	public static void Draw(Graphics g, CalculatorRenderer r, WatchCell[] cells, LEDLayout layout) {
		PointF o = r.ToPixels(layout.Origin);                       // top-left of the first digit
		SizeF size = new(layout.Cell.Width * r.Scale, layout.Cell.Height * r.Scale);
		float spacing = size.Width + layout.Spacing * r.Scale;
		float thickness = size.Height * 0.09f;

		// The glow takes its alpha from a blurred render of the lit segments.
		int margin = (int)Math.Ceiling(thickness * 3) + 2;
		int width = (int)Math.Ceiling(cells.Length * spacing) + 2 * margin;
		int height = (int)Math.Ceiling(size.Height) + 2 * margin;
		using (var alpha = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
			using (Graphics a = Graphics.FromImage(alpha)) {
				a.SmoothingMode = SmoothingMode.AntiAlias;
				for (int i = 0; i < cells.Length; i++)
					DrawDigit(a, cells[i], layout,
						new PointF(margin + i * spacing, margin), size, r.Unit, litOnly: true);
			}
			// The blur radius is thickness / 1.5 rounded, never below 1; the alpha bytes are
			// blurred in place, then coloured.
			byte[] soft = NativeMethods.AlphaChannel(alpha);
			Blur.BlurAlpha(soft, width, height, Math.Max(1, (int)Math.Round(thickness / 1.5f)), 3);
			using Bitmap glow = Blur.ColoredFromAlpha(soft, width, height, Palette.LedOn, 0.75f);
			// Offsetting by the margin lines the glow's shapes up with the sharp pass drawn at o.
			g.DrawImageUnscaled(glow, (int)Math.Round(o.X) - margin, (int)Math.Round(o.Y) - margin);
		}

		// Saves the caller's smoothing mode so it can be restored after the sharp pass.
		SmoothingMode previous = g.SmoothingMode;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		for (int i = 0; i < cells.Length; i++)
			DrawDigit(g, cells[i], layout, new PointF(o.X + i * spacing, o.Y), size, r.Unit, litOnly: false);
		g.SmoothingMode = previous;
	}

	/// <param name="litOnly">Whether only the lit segments are drawn (for the soft underlay).</param>
	private static void DrawDigit(Graphics g, WatchCell cell, LEDLayout layout, PointF o,
			SizeF size, float unit, bool litOnly) {
		Segment lit = Segments.Lit(cell.Char);
		// This thickness comes from the cell width and layout.Thickness, unlike Draw's
		// height-based thickness for the glow.
		float thickness = size.Width * layout.Thickness;
		float h = size.Height, half = thickness / 2;
		// Example: width 20 and thickness 3 give left 2.1 and right 16.
		float left = thickness * 0.7f, right = size.Width * 0.8f;
		float top = thickness * 0.7f, bottom = h - thickness * 0.7f, mid = h / 2;
		// The hook length is 20 % of the distance from the top segment to the middle.
		float hook = (mid - top) * 0.2f;
		float gap = thickness * 0.3f;
		bool square = layout.SquareCorners;
		bool hooked = layout.HookedSegments;

		using var onBrush = new SolidBrush(Palette.LedOn);
		using var offBrush = new SolidBrush(LedOff);

		// A horizontal segment between the two vertical ones, pointed at both ends.
		PointF[] Horizontal(float y) {
			// Ends are inset by one unit so horizontal points do not touch vertical ones.
			float from = left + unit, to = right - unit;
			return [
				P(from, y),
				P(from + half, y - half),
				P(to - half, y - half),
				P(to, y),
				P(to - half, y + half),
				P(from + half, y + half)
			];
		}

		// A vertical segment between `from` and `to`, pointed or flat at either end.
		PointF[] Vertical(float x, float from, float to, bool flatTop = false,
				bool flatBottom = false) {
			// A flat end extends half a thickness beyond its endpoint. A pointed end starts cut
			// inside it, by 0.2 thickness with square corners or by unit otherwise.
			float cut = square ? thickness * 0.2f : unit;
			float top = flatTop ? from - half : from + cut;
			float bottom = flatBottom ? to + half : to - cut;
			var points = new List<PointF>();
			if (flatTop) {
				points.Add(P(x - half, top));
				points.Add(P(x + half, top));
			} else {
				points.Add(P(x, top));
				points.Add(P(x + half, top + half));
			}
			if (flatBottom) {
				points.Add(P(x + half, bottom));
				points.Add(P(x - half, bottom));
			} else {
				points.Add(P(x + half, bottom - half));
				points.Add(P(x, bottom));
				points.Add(P(x - half, bottom - half));
			}
			// A pointed top needs its left shoulder to close the shape; a flat top already began
			// at its left corner.
			if (!flatTop) points.Add(P(x - half, top + half));
			return points.ToArray();
		}

		// A horizontal segment whose left end bends into a hook, towards `down` or up.
		void PaintHookedSegment(float y, bool down, Brush brush) {
			// Caps the curved corner at one thickness so it fits inside the hook.
			float cut = Math.Min(hook, thickness);
			int sign = down ? 1 : -1;
			using var path = new GraphicsPath();
			// Control points two thirds of the way towards corner p2 make this cubic curve equal
			// to a quadratic curve through that corner.
			PointF p1 = new(left, y + sign * cut), p2 = new(left, y), p3 = new(left + cut, y);
			path.AddLine(new PointF(left, y + sign * hook), p1);
			path.AddBezier(p1,
				new PointF(p1.X + (p2.X - p1.X) * 2 / 3, p1.Y + (p2.Y - p1.Y) * 2 / 3),
				new PointF(p3.X + (p2.X - p3.X) * 2 / 3, p3.Y + (p2.Y - p3.Y) * 2 / 3), p3);
			// The stroke runs half a thickness past right, reaching the outer edge of the vertical
			// segments.
			path.AddLine(p3, new PointF(right + half, y));
			using var pen = new Pen(brush, thickness) {
				LineJoin = LineJoin.Round,
				StartCap = LineCap.Flat,
				EndCap = LineCap.Flat
			};
			// libgdiplus (Mono) has no Widen: there the slanted centre line is stroked instead.
			if (!NativeMethods.IsMono) path.Widen(pen);
			// This matrix maps (x, y) to (o.X + x + (h − y) · Slant, o.Y + y), the same mapping as
			// P, so hooks lean like the polygons.
			using var slant = new Matrix(1, 0, -Slant, 1, o.X + h * Slant, o.Y);
			path.Transform(slant);
			if (NativeMethods.IsMono) g.DrawPath(pen, path);
			else g.FillPath(brush, path);
		}

		void Fill(Segment segment, PointF[] points) {
			// In the glow pass unlit segments are skipped, so the blurred underlay comes only from
			// lit segments.
			bool on = lit.HasFlag(segment);
			if (!litOnly || on)
				g.FillPolygon(on ? onBrush : offBrush, points);
		}

		void Hooked(Segment segment, float y, bool down) {
			bool on = lit.HasFlag(segment);
			if (!litOnly || on)
				PaintHookedSegment(y, down, on ? onBrush : offBrush);
		}

		float centerX = (left + right) / 2;
		float dotRadius = thickness * 0.65f;

		// Dots always use the lit brush and are drawn in both passes whenever the cell's flag is
		// set.
		void Dot(float y) {
			PointF center = P(centerX, y);
			g.FillEllipse(onBrush, center.X - dotRadius, center.Y - dotRadius,
				dotRadius * 2, dotRadius * 2);
		}

		// Hooked layouts replace A with a hook bending down and D with one bending up.
		if (hooked) Hooked(Segment.A, top, true); else Fill(Segment.A, Horizontal(top));
		Fill(Segment.G, Horizontal(mid));
		if (hooked) Hooked(Segment.D, bottom, false); else Fill(Segment.D, Horizontal(bottom));
		// With hooks, F and E are shortened by hook + gap + half and cut flat, leaving a gap
		// before the hook ends.
		Fill(Segment.F, hooked
			? Vertical(left, top + hook + gap + half, mid, flatTop: true)
			: Vertical(left, top, mid, flatTop: square));
		Fill(Segment.E, hooked
			? Vertical(left, mid, bottom - hook - gap - half, flatBottom: true)
			: Vertical(left, mid, bottom, flatBottom: square));
		Fill(Segment.B, Vertical(right, top, mid, flatTop: square));
		Fill(Segment.C, Vertical(right, mid, bottom, flatBottom: square));
		// The point sits at the bottom of the digit, the colon at 30 % and 70 % of its height.
		if (cell.Point) Dot(bottom);
		if (cell.Colon) { Dot(h * 0.3f); Dot(h * 0.7f); }

		// Maps cell coordinates to pixels with the slant. For example, with h = 40, y = 0 moves 4
		// pixels right and y = 40 does not move.
		PointF P(float x, float y) => new(o.X + x + (h - y) * Slant, o.Y + y);
	}
}
