/*
 * Paints the calculator's 12-character LCD and its lit annunciators onto a GDI+ surface. Draw
 * reads each position's character code and punctuation from the display driver and turns them into
 * a segment bitmask. It builds polygon outlines and dot rectangles in display coordinates, taken
 * from fixed traced outlines in the original style or computed as bevelled bars in the flat style,
 * then converts them all to pixels through the renderer. The flat style fills everything with one
 * colour. The original style first lays a blurred shadow clipped to the shapes swept along its
 * offset, then fills bars with a vertical gradient. Shapes are rebuilt on every call.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using ValbeVio.HP41;

namespace ValbeVio.WinForms;

internal static class HP41LcdPainter
{
    /// <summary>
    /// One bit per drawable element, combined with OR: A and D are the top and bottom bars, F/E and
    /// B/C the left and right verticals (upper/lower), G1/G2 the left and right halves of the
    /// middle bar, I/L the upper and lower centre strokes, H/J/K/M the four diagonals, and Point,
    /// Colon, Comma the marks right of the cell.
    /// </summary>
    [Flags]
    private enum Seg : uint
    {
        None = 0,
        A = 1 << 0,
        B = 1 << 1,
        C = 1 << 2,
        D = 1 << 3,
        E = 1 << 4,
        F = 1 << 5,
        G1 = 1 << 6,
        G2 = 1 << 7,
        H = 1 << 8,
        I = 1 << 9,
        J = 1 << 10,
        K = 1 << 11,
        L = 1 << 12,
        M = 1 << 13,
        Point = 1 << 14,
        Colon = 1 << 15,
        Comma = 1 << 16,
    }

    // Display geometry and shadow settings, in display coordinates.
    private const float FirstCenterX = 85.9f, Pitch = 29.65f, Top = 92, Height = 26.5f, Width = 17.2f, Stroke = 2.3f, Gap = 0.7f,
        Slant = 0.11f, DotOffsetX = 14.2f,
        UpperDotY = 0.1f, LowerDotY = 0.9f, DotSize = 2.6f, AnnunciatorTop = 126, AnnunciatorHeight = 9.5f,
        ShadowOffsetX = -0.6f, ShadowOffsetY = -0.9f, ShadowBlur = 0.55f, ShadowOpacity = 0.8f;

    /// <summary>
    /// Indexed by character codes 0 to 63: code 0 is '@', codes 1 to 26 are 'A' to 'Z', 32 is a
    /// space and 48 is '0'. Characters without a Table entry, such as the space, map to no
    /// segments.
    /// </summary>
    private const string Characters = "@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_ !\"#$%&'()*+,-./0123456789:;<=>?";

    /// <summary>
    /// Flat fills every shape in the flat style; the three Original colours form the top, 60% and
    /// bottom stops of each bar's gradient.
    /// </summary>
    private static readonly Color
        Flat = Color.FromArgb(15, 15, 18),
        OriginalTop = Color.FromArgb(42, 48, 52),
        OriginalMiddle = Color.FromArgb(24, 27, 30),
        OriginalBottom = Color.FromArgb(4, 5, 7);

    /// <summary>
    /// Bit is the bit index tested in the driver's annunciator mask, so USER shows when 1 &lt;&lt;
    /// 10 is set. From and To give the horizontal span in display coordinates, and the text is
    /// stretched to fill it.
    /// </summary>
    private static readonly (int Bit, string Text, float From, float To)[] Annunciators =
    {
        (11, "BAT", 80.4f, 96.5f),
        (10, "USER", 112.2f, 141.2f),
        (9, "G", 165.6f, 172.2f),
        (8, "RAD", 178.4f, 199.9f),
        (7, "SHIFT", 217.6f, 248.2f),
        (6, "0", 266.9f, 273.1f),
        (5, "1", 280.4f, 284.0f),
        (4, "2", 290.0f, 293.7f),
        (3, "3", 301.6f, 306.0f),
        (2, "4", 314.3f, 320.9f),
        (1, "PRGM", 333.7f, 365.5f),
        (0, "ALPHA", 384.6f, 422.3f),
    };

    /// <summary>
    /// Codes 64 and above are looked up here; any code not listed gets no segments and stays blank.
    /// </summary>
    private static readonly Dictionary<int, Seg> Special = new()
    {
        [257] = Seg.D | Seg.L | Seg.E | Seg.G1,
        [258] = Seg.F | Seg.L | Seg.E | Seg.D | Seg.G1,
        [259] = Seg.D | Seg.G1 | Seg.G2 | Seg.E,
        [260] = Seg.B | Seg.C | Seg.L | Seg.D | Seg.G2,
        [261] = Seg.K | Seg.D | Seg.E | Seg.G1,
        [268] = Seg.H | Seg.J | Seg.E | Seg.F,
        [269] = Seg.K | Seg.J | Seg.D | Seg.G2 | Seg.G1,
        [270] = Seg.K | Seg.H | Seg.A | Seg.D,
        [271] = Seg.K | Seg.D | Seg.G2,
    };

    // Segments lit for each character; codes below 64 are looked up through Characters.
    private static readonly Dictionary<char, Seg> Table = new()
    {
        ['A'] = Seg.A | Seg.B | Seg.C | Seg.E | Seg.F | Seg.G1 | Seg.G2,
        ['B'] = Seg.A | Seg.B | Seg.C | Seg.D | Seg.G2 | Seg.I | Seg.L,
        ['C'] = Seg.A | Seg.D | Seg.E | Seg.F,
        ['D'] = Seg.A | Seg.B | Seg.C | Seg.D | Seg.I | Seg.L,
        ['E'] = Seg.A | Seg.D | Seg.E | Seg.F | Seg.G1,
        ['F'] = Seg.A | Seg.E | Seg.F | Seg.G1,
        ['G'] = Seg.A | Seg.C | Seg.D | Seg.E | Seg.F | Seg.G2,
        ['H'] = Seg.B | Seg.C | Seg.E | Seg.F | Seg.G1 | Seg.G2,
        ['I'] = Seg.A | Seg.D | Seg.I | Seg.L,
        ['J'] = Seg.B | Seg.C | Seg.D | Seg.E,
        ['K'] = Seg.E | Seg.F | Seg.G1 | Seg.J | Seg.M,
        ['L'] = Seg.D | Seg.E | Seg.F,
        ['M'] = Seg.B | Seg.C | Seg.E | Seg.F | Seg.H | Seg.J,
        ['N'] = Seg.B | Seg.C | Seg.E | Seg.F | Seg.H | Seg.M,
        ['O'] = Seg.A | Seg.B | Seg.C | Seg.D | Seg.E | Seg.F,
        ['P'] = Seg.A | Seg.B | Seg.E | Seg.F | Seg.G1 | Seg.G2,
        ['Q'] = Seg.A | Seg.B | Seg.C | Seg.D | Seg.E | Seg.F | Seg.M,
        ['R'] = Seg.A | Seg.B | Seg.E | Seg.F | Seg.G1 | Seg.G2 | Seg.M,
        ['S'] = Seg.A | Seg.C | Seg.D | Seg.F | Seg.G1 | Seg.G2,
        ['T'] = Seg.A | Seg.I | Seg.L,
        ['U'] = Seg.B | Seg.C | Seg.D | Seg.E | Seg.F,
        ['V'] = Seg.E | Seg.F | Seg.J | Seg.K,
        ['W'] = Seg.B | Seg.C | Seg.E | Seg.F | Seg.K | Seg.M,
        ['X'] = Seg.H | Seg.J | Seg.K | Seg.M,
        ['Y'] = Seg.H | Seg.J | Seg.L,
        ['Z'] = Seg.A | Seg.D | Seg.J | Seg.K,
        ['0'] = Seg.A | Seg.B | Seg.C | Seg.D | Seg.E | Seg.F,
        ['1'] = Seg.B | Seg.C,
        ['2'] = Seg.A | Seg.B | Seg.G1 | Seg.G2 | Seg.E | Seg.D,
        ['3'] = Seg.A | Seg.B | Seg.C | Seg.G2 | Seg.D,
        ['4'] = Seg.B | Seg.C | Seg.F | Seg.G1 | Seg.G2,
        ['5'] = Seg.A | Seg.F | Seg.G1 | Seg.G2 | Seg.C | Seg.D,
        ['6'] = Seg.A | Seg.C | Seg.D | Seg.E | Seg.F | Seg.G1 | Seg.G2,
        ['7'] = Seg.A | Seg.B | Seg.C,
        ['8'] = Seg.A | Seg.B | Seg.C | Seg.D | Seg.E | Seg.F | Seg.G1 | Seg.G2,
        ['9'] = Seg.A | Seg.B | Seg.C | Seg.D | Seg.F | Seg.G1 | Seg.G2,
        ['-'] = Seg.G1 | Seg.G2,
        ['+'] = Seg.G1 | Seg.G2 | Seg.I | Seg.L,
        ['*'] = Seg.H | Seg.I | Seg.J | Seg.K | Seg.L | Seg.M | Seg.G1 | Seg.G2,
        ['/'] = Seg.J | Seg.K,
        ['='] = Seg.D | Seg.G1 | Seg.G2,
        ['_'] = Seg.D,
        ['@'] = Seg.A | Seg.B | Seg.D | Seg.E | Seg.F | Seg.G2 | Seg.I,
        ['['] = Seg.A | Seg.D | Seg.E | Seg.F,
        [']'] = Seg.A | Seg.B | Seg.C | Seg.D,
        ['\\'] = Seg.H | Seg.M,
        ['^'] = Seg.H | Seg.I | Seg.J | Seg.L,
        ['!'] = Seg.I | Seg.L | Seg.Point,
        ['"'] = Seg.F | Seg.I,
        ['#'] = Seg.B | Seg.C | Seg.D | Seg.G1 | Seg.G2 | Seg.I | Seg.L,
        ['$'] = Seg.A | Seg.C | Seg.D | Seg.F | Seg.G1 | Seg.G2 | Seg.I | Seg.L,
        ['%'] = Seg.C | Seg.F | Seg.G1 | Seg.G2 | Seg.J | Seg.K,
        ['&'] = Seg.A | Seg.D | Seg.E | Seg.G1 | Seg.H | Seg.J | Seg.M,
        ['\''] = Seg.J,
        ['('] = Seg.J | Seg.M,
        [')'] = Seg.H | Seg.K,
        [','] = Seg.K,
        ['.'] = Seg.Point,
        [':'] = Seg.Point | Seg.Colon,
        [';'] = Seg.K | Seg.Colon,
        ['<'] = Seg.J | Seg.M,
        ['>'] = Seg.H | Seg.K,
        ['?'] = Seg.A | Seg.B | Seg.G2 | Seg.L,
    };

    // Segment outlines for the original style, relative to the character centre and the display top.
    private static readonly Dictionary<Seg, (float X, float Y)[]> Shapes = new()
    {
        [Seg.A] = [(-8.16f, 0.38f), (8.41f, 0.38f), (7.77f, 1.04f), (5.22f, 3.01f), (3.95f, 3.67f),
            (-4.34f, 3.67f), (-5.61f, 3.01f)],
        [Seg.B] = [(6.39f, 11.28f), (7.01f, 8.11f), (8.24f, 4.94f), (10.08f, 3.04f),
            (10.08f, 11.28f), (8.24f, 13.18f)],
        [Seg.C] = [(6.46f, 16.13f), (8.26f, 14.28f), (9.45f, 15.51f), (9.45f, 16.74f), (8.86f, 22.9f),
            (8.26f, 24.75f), (7.06f, 23.52f), (6.46f, 21.67f)],
        [Seg.D] = [(-8.04f, 26.29f), (-5.57f, 24.38f), (-4.33f, 23.74f), (3.7f, 23.74f), (6.79f, 26.93f), (-8.04f, 26.93f)],
        [Seg.E] = [(-9.93f, 24.72f), (-9.33f, 16.68f), (-8.13f, 15.44f), (-6.93f, 16.06f),
            (-6.33f, 17.3f), (-6.33f, 18.53f), (-6.93f, 20.39f), (-8.73f, 24.72f), (-9.33f, 25.34f), (-9.93f, 25.34f)],
        [Seg.F] = [(-8.81f, 8.2f), (-8.2f, 1.89f), (-7.58f, 1.89f),
            (-6.36f, 3.16f), (-5.75f, 6.94f), (-5.75f, 10.73f), (-6.97f, 11.99f), (-8.2f, 11.99f), (-8.81f, 11.36f)],
        [Seg.G1] = [(-6.24f, 14f), (-4.29f, 11.99f), (-2.99f, 11.99f), (-1.69f, 13.33f), (-1.69f, 14f),
            (-2.34f, 14.67f), (-3.64f, 15.34f), (-4.94f, 15.34f)],
        [Seg.G2] = [(1.14f, 13.38f), (1.77f, 12.73f), (3.02f, 12.09f), (6.16f, 12.09f), (7.41f, 13.38f),
            (7.41f, 14.03f), (5.53f, 15.32f), (3.02f, 15.32f)],
        [Seg.H] = [(-5.32f, 3.66f), (-4.66f, 3.66f), (-3.35f, 4.34f), (-2.7f, 5.01f), (-2.04f, 7.04f), (-2.04f, 9.73f),
            (-2.7f, 11.08f), (-3.35f, 10.41f), (-4.66f, 7.71f), (-5.32f, 4.34f)],
        [Seg.I] = [(-1.4f, 4.12f), (1.95f, 4.12f), (1.95f, 6.88f), (1.28f, 8.95f), (0.61f, 10.34f),
            (-0.73f, 10.34f), (-1.4f, 8.26f)],
        [Seg.J] = [(1.83f, 9.02f), (2.51f, 6.93f), (5.21f, 4.15f), (5.88f, 4.15f),
            (6.56f, 5.54f), (6.56f, 7.63f), (3.86f, 10.41f), (3.18f, 10.41f)],
        [Seg.K] = [(-6.48f, 23.12f), (-5.84f, 20.47f), (-5.19f, 18.49f), (-4.55f, 17.16f), (-3.27f, 15.84f),
            (-1.99f, 15.18f), (-1.99f, 17.16f), (-3.27f, 21.79f), (-5.19f, 23.78f), (-6.48f, 24.44f)],
        [Seg.L] = [(-2.47f, 22.39f), (-0.6f, 14.65f), (0.03f, 14.01f), (1.28f, 19.81f), (1.28f, 21.1f),
            (0.65f, 23.03f), (-1.85f, 23.03f)],
        [Seg.M] = [(1.36f, 15.8f), (5.25f, 18.48f), (5.9f, 19.81f), (6.55f, 23.16f),
            (5.25f, 23.16f), (2.01f, 19.81f), (1.36f, 17.81f)],
    };

    /// <summary>
    /// Draws nothing while the display is disabled. Shapes for all 12 cells are collected first,
    /// converted to pixels once, and then painted by whichever style branch applies, so the shadow
    /// and the fills use identical pixel coordinates.
    /// </summary>
    public static void Draw(Graphics g, CalculatorRenderer r, Calculator calc, DisplayStyle style)
    {
        if (!calc.DisplayEnable)
        {
            return;
        }

        bool original = style == DisplayStyle.Original;
        DisplayDriver display = calc.Display;

        List<PointF[]> polygons = [];
        List<RectangleF> dots = [];

        // Cell i is centred at 85.9 + i × 29.65, so the last cell, i = 11, sits at 412.05.
        for (int i = 0; i < 12; i++)
        {
            // Punctuation 1 adds a point, 2 a colon (point plus upper dot), 3 a comma (point plus
            // tail); other values add nothing. OR-ing merges these with any Point bit already in
            // the character's own pattern.
            Seg segments = SegmentsForCode(display.DisplayChar(i)) | display.DisplayPunct(i) switch
            {
                1 => Seg.Point,
                2 => Seg.Point | Seg.Colon,
                3 => Seg.Point | Seg.Comma,
                _ => Seg.None
            };

            float centerX = FirstCenterX + i * Pitch;
            if (original)
            {
                AddOriginal(segments, centerX, polygons);
            }
            else
            {
                AddLines(segments, centerX, polygons);
            }

            // Runs for both styles, because Shapes has no outlines for Point, Colon or Comma.
            AddMarks(segments, centerX, polygons, dots);
        }

        List<PointF[]> pixelPolygons = polygons.Select(p => p.Select(q => r.ToPixels(q)).ToArray()).ToList();
        List<RectangleF> pixelDots = dots.Select(d => r.ToPixels(d)).ToList();
        List<(int Bit, string Text, float From, float To)> lit =
            Annunciators.Where(a => (display.Annunciators & (1 << a.Bit)) != 0).ToList();

        // Saving the state keeps the anti-aliasing settings from leaking to the caller; both
        // return paths restore it.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

        if (!original)
        {
            using SolidBrush brush = new(Flat);
            foreach (PointF[] polygon in pixelPolygons)
            {
                g.FillPolygon(brush, polygon);
            }

            foreach (RectangleF dot in pixelDots)
            {
                g.FillEllipse(brush, dot);
            }

            foreach ((_, string text, float from, float to) in lit)
            {
                DrawAnnunciator(g, r, text, from, to, brush);
            }

            g.Restore(state);
            return;
        }

        // The shadow goes down first so the fills below paint over it.
        DrawShadow(g, r, pixelPolygons, pixelDots, lit.Select(a => (a.Text, a.From, a.To)).ToList());

        foreach (PointF[] polygon in pixelPolygons)
        {
            // A bar with almost no height would put both gradient points at the same spot, so the
            // span is held to at least half a pixel.
            float top = polygon.Min(p => p.Y), bottom = polygon.Max(p => p.Y);
            // The gradient spans each bar's own vertical extent.
            if (bottom - top < 0.5f)
            {
                bottom = top + 0.5f;
            }

            using LinearGradientBrush brush = new(new PointF(0, top - 0.01f), new PointF(0, bottom + 0.01f),
                OriginalTop, OriginalBottom)
            {
                InterpolationColors = new ColorBlend
                {
                    Colors = [OriginalTop, OriginalMiddle, OriginalBottom],
                    Positions = [0, 0.6f, 1]
                }
            };
            // Each fill uses its own brush because the gradient range differs per polygon.
            g.FillPolygon(brush, polygon);
        }

        // Dots and annunciator text get no gradient, only the middle colour.
        using (SolidBrush brush = new(OriginalMiddle))
        {
            foreach (RectangleF dot in pixelDots)
            {
                g.FillEllipse(brush, dot);
            }

            foreach ((_, string text, float from, float to) in lit)
            {
                DrawAnnunciator(g, r, text, from, to, brush);
            }
        }

        g.Restore(state);
    }

    /// <summary>
    /// Shadow offsets and blur are given in display units and scaled to pixels here. With scale 2,
    /// sx = −1.2, sy = −1.8 and blur = 1.1, so the shadow falls up and to the left.
    /// </summary>
    private static void DrawShadow(Graphics g, CalculatorRenderer r,
        List<PointF[]> polygons, List<RectangleF> dots, List<(string Text, float From, float To)> texts)
    {
        // Paint the shapes offset into a bitmap, blur its alpha into a soft shadow, then draw it
        // clipped to the shapes swept along the shadow offset.
        float scale = r.Scale;
        // Covers display x 60 to 450 and y 84 to 139.5, which spans every cell and the annunciator
        // row at y 126 to 135.5.
        Rectangle area = Rectangle.Round(r.ToPixels(new RectangleF(60, Top - 8, 390, Height + 29)));
        // A zero-sized area, for example at zero scale, cannot back a bitmap, so no shadow is
        // drawn.
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        float sx = ShadowOffsetX * scale, sy = ShadowOffsetY * scale, blur = ShadowBlur * scale;
        using Bitmap source = new(area.Width, area.Height, PixelFormat.Format32bppArgb);
        using (Graphics shapes = Graphics.FromImage(source))
        {
            shapes.SmoothingMode = SmoothingMode.AntiAlias;
            shapes.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Moves the bitmap origin to the area's top-left corner and shifts every shape by the
            // shadow offset in one transform.
            shapes.TranslateTransform(-area.X + sx, -area.Y + sy);
            using SolidBrush ink = new(Color.Black);
            foreach (PointF[] polygon in polygons)
            {
                shapes.FillPolygon(ink, polygon);
            }

            foreach (RectangleF dot in dots)
            {
                shapes.FillEllipse(ink, dot);
            }

            foreach ((string text, float from, float to) in texts)
            {
                DrawAnnunciator(shapes, r, text, from, to, ink);
            }
        }

        // Only the alpha of the painted shapes is kept and blurred, with a radius of at least one
        // pixel. It is then turned back into a black image at ShadowOpacity.
        byte[] alpha = NativeMethods.AlphaChannel(source);
        Blur.BlurAlpha(alpha, area.Width, area.Height, Math.Max(1, (int)Math.Round(blur)), 3);
        using Bitmap lit = Blur.ColoredFromAlpha(alpha, area.Width, area.Height, Color.Black, ShadowOpacity);

        // The clip sweep runs from the shapes' own position to two blur radii beyond the shadow
        // offset. With scale 2 that is dx = −3.4 and dy = −4.0, reached over nine copies at t = 0,
        // 1/8 … 1. Winding fill keeps overlapping copies filled instead of cancelling them.
        float dx = sx - 2 * blur, dy = sy - 2 * blur;
        using GraphicsPath mask = new(FillMode.Winding);
        for (int i = 0; i <= 8; i++)
        {
            float t = i / 8f;
            foreach (PointF[] polygon in polygons)
            {
                mask.AddPolygon(polygon.Select(p => new PointF(p.X + dx * t, p.Y + dy * t)).ToArray());
            }

            foreach (RectangleF dot in dots)
            {
                mask.AddEllipse(dot.X + dx * t, dot.Y + dy * t, dot.Width, dot.Height);
            }

            foreach ((_, float from, float to) in texts)
            {
                // Annunciators join the mask as their whole target rectangles, not their glyph
                // outlines.
                RectangleF bounds = r.ToPixels(new RectangleF(from, AnnunciatorTop, to - from, AnnunciatorHeight));
                mask.AddRectangle(new RectangleF(bounds.X + dx * t, bounds.Y + dy * t, bounds.Width, bounds.Height));
            }
        }

        GraphicsState state = g.Save();
        // Clipping keeps the blurred shadow inside the swept band, so it shows only on the offset
        // side of each shape rather than as a halo all round.
        g.SetClip(mask);
        // The bitmap was built at pixel size for this area, so it is drawn unscaled at the area's
        // corner.
        g.DrawImageUnscaled(lit, area.X, area.Y);
        g.Restore(state);
    }

    /// <summary>
    /// Lays the text out as a path at em size 20 at the origin, then maps its tight bounds onto the
    /// target rectangle. Width and height are stretched independently, so a 40-pixel-wide path
    /// fitted into 32 pixels gets an x scale of 0.8 whatever its y scale.
    /// </summary>
    private static void DrawAnnunciator(Graphics g, CalculatorRenderer r, string text, float from, float to,
        Brush brush)
    {
        RectangleF display = r.ToPixels(new RectangleF(from, AnnunciatorTop, to - from, AnnunciatorHeight));
        using GraphicsPath path = new();
        using FontFamily family = new("Segoe UI");
        path.AddString(text, family, 0, 20, PointF.Empty, StringFormat.GenericTypographic);
        RectangleF bounds = path.GetBounds();
        // Empty text has empty bounds, and dividing by them would give infinite scales.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        using Matrix fit = new();
        // Matrix calls prepend by default, so points are first moved to the bounds' origin, then
        // scaled, then placed at the rectangle's corner.
        fit.Translate(display.X, display.Y);
        fit.Scale(display.Width / bounds.Width, display.Height / bounds.Height);
        fit.Translate(-bounds.X, -bounds.Y);
        path.Transform(fit);
        g.FillPath(brush, path);
    }

    /// <summary>
    /// Each lit segment's fixed outline is shifted by the cell centre and the display top. The
    /// iteration skips the mark bits, which have no Shapes entry.
    /// </summary>
    private static void AddOriginal(Seg segments, float centerX, List<PointF[]> polygons)
    {
        foreach ((Seg segment, (float X, float Y)[] points) in Shapes)
        {
            if ((segments & segment) != 0)
            {
                polygons.Add(points.Select(p => new PointF(centerX + p.X, Top + p.Y)).ToArray());
            }
        }
    }

    /// <summary>
    /// Codes below 64 go through Characters into Table, and codes from 64 up go through Special. A
    /// missing entry in either yields no segments.
    /// </summary>
    private static Seg SegmentsForCode(int code) => code < 64 ? Table.GetValueOrDefault(Characters[code]) : Special.GetValueOrDefault(code);

    /// <summary>
    /// Maps cell-local u (0 to Width, left to right) and v (0 to Height, downward) into display
    /// coordinates with an italic lean. The x shift is 0.11 × (13.25 − v), which is +1.46 at the
    /// top, 0 at mid-height and −1.46 at the bottom.
    /// </summary>
    private static PointF Point(float centerX, float u, float v) => new(centerX - 8.6f + u + Slant * (13.25f - v), Top + v);

    // Builds bevelled bars for the lit segments of the flat style.
    private static void AddLines(Seg segments, float centerX, List<PointF[]> polygons)
    {
        // Every helper routes through Point, so all generated bars share the same slant.
        void Poly((float X, float Y)[] points) =>
            polygons.Add(points.Select(p => Point(centerX, p.X, p.Y)).ToArray());

        float w = Width, h = Height, t = Stroke;

        // A horizontal hexagon of thickness t with pointed ends exactly at x1 and x2, so
        // neighbouring bars meet at mitred tips.
        void Hor(float x1, float x2, float y) => Poly(
        [
            (x1, y), (x1 + t / 2, y - t / 2), (x2 - t / 2, y - t / 2),
            (x2, y), (x2 - t / 2, y + t / 2), (x1 + t / 2, y + t / 2)
        ]);

        // The vertical counterpart, pointed at y1 and y2.
        void Ver(float x, float y1, float y2) => Poly(
        [
            (x, y1), (x + t / 2, y1 + t / 2), (x + t / 2, y2 - t / 2),
            (x, y2), (x - t / 2, y2 - t / 2), (x - t / 2, y1 + t / 2)
        ]);

        // A straight strip of width 0.9t centred on the segment from (x1, y1) to (x2, y2), offset
        // along the unit normal.
        void Obl(float x1, float y1, float x2, float y2)
        {
            float dx = x2 - x1, dy = y2 - y1, length = (float)Math.Sqrt(dx * dx + dy * dy);
            float px = -dy / length * t * 0.45f, py = dx / length * t * 0.45f;
            Poly([(x1 + px, y1 + py), (x2 + px, y2 + py), (x2 - px, y2 - py), (x1 - px, y1 - py)]);
        }

        // With the defaults, middle = 13.25, offset = 1.15, g = 0.7, ext = 0.345 and ext2 = 0.69.
        // That gives halfMiddle 6.405, halfMiddle2 10.795, outerSlot 11.17 and outerSlot2 15.33.
        // The diagonals therefore stop short of the centre strokes and the middle bar.
        float middle = h / 2, offset = t / 2, g = Gap, ext = t * 0.15f, ext2 = t * 0.3f;
        float halfMiddle = w / 2 - offset - g - ext, halfMiddle2 = w / 2 + offset + g + ext;
        float outerSlot = middle - offset - g - t * UpperDotY, outerSlot2 = middle + offset + g + t * UpperDotY;

        if ((segments & Seg.A) != 0)
        {
            // The top bar's centre line is at half its thickness, so its upper edge lies on v = 0.
            // The gaps g at both ends leave room for the vertical bars' tips.
            Hor(g, w - g, offset);
        }

        if ((segments & Seg.D) != 0)
        {
            Hor(g, w - g, h - offset);
        }

        if ((segments & Seg.G1) != 0)
        {
            // The middle bar is split at w / 2, leaving a gap of g on each side of the centre.
            Hor(g, w / 2 - g, middle);
        }

        if ((segments & Seg.G2) != 0)
        {
            Hor(w / 2 + g, w - g, middle);
        }

        if ((segments & Seg.F) != 0)
        {
            Ver(offset, g, middle - g);
        }

        if ((segments & Seg.E) != 0)
        {
            Ver(offset, middle + g, h - g);
        }

        if ((segments & Seg.B) != 0)
        {
            Ver(w - offset, g, middle - g);
        }

        if ((segments & Seg.C) != 0)
        {
            Ver(w - offset, middle + g, h - g);
        }

        if ((segments & Seg.I) != 0)
        {
            // Runs from 3.0 (t + g) to 11.4, clear of the top bar and the middle bar.
            Ver(w / 2, t + g, middle - offset - g);
        }

        if ((segments & Seg.L) != 0)
        {
            Ver(w / 2, middle + offset + g, h - t - g);
        }

        if ((segments & Seg.H) != 0)
        {
            // With the defaults, H runs from (3.69, 3.345) near the top-left corner to (6.405,
            // 11.17) next to the centre.
            Obl(t + g + ext2, t + g + ext, halfMiddle, outerSlot);
        }

        if ((segments & Seg.J) != 0)
        {
            Obl(w - t - g - ext2, t + g + ext, halfMiddle2, outerSlot);
        }

        if ((segments & Seg.K) != 0)
        {
            Obl(t + g + ext2, h - t - g - ext, halfMiddle, outerSlot2);
        }

        if ((segments & Seg.M) != 0)
        {
            Obl(w - t - g - ext2, h - t - g - ext, halfMiddle2, outerSlot2);
        }
    }

    /// <summary>
    /// The marks sit 14.2 to the right of the cell centre, at u = 22.8, inside the 29.65 pitch
    /// before the next cell. Dots have radius 1.3 and go through Point, so they follow the slant.
    /// </summary>
    private static void AddMarks(Seg segments, float centerX, List<PointF[]> polygons, List<RectangleF> dots)
    {
        float w = Width, h = Height, t = Stroke, dotX = w / 2 + DotOffsetX, radius = DotSize / 2;
        void Dot(float v)
        {
            PointF p = Point(centerX, dotX, v);
            dots.Add(new RectangleF(p.X - radius, p.Y - radius, 2 * radius, 2 * radius));
        }

        if ((segments & Seg.Point) != 0)
        {
            // The lower dot is at v = 0.9 × 26.5 = 23.85, and the colon's upper dot at 2.65. A
            // colon sets both Point and Colon, so both dots appear.
            Dot(h * LowerDotY);
        }

        if ((segments & Seg.Colon) != 0)
        {
            Dot(h * UpperDotY);
        }

        if ((segments & Seg.Comma) != 0)
        {
            // The comma tail runs from just below and right of the lower dot, (23.06, 24.5),
            // down-left to (21.24, 27.535). It is a strip 0.9t wide built the same way as the
            // diagonals.
            float v0 = h * LowerDotY, u0 = dotX + radius * 0.2f, v0b = v0 + radius * 0.5f;
            float u1 = dotX - radius * 1.2f, v1 = v0 + radius + h * 0.09f;
            float dx = u1 - u0, dy = v1 - v0b, length = (float)Math.Sqrt(dx * dx + dy * dy);
            float px = -dy / length * t * 0.45f, py = dx / length * t * 0.45f;
            // The tail goes into polygons rather than dots, so in the original style it gets the
            // gradient fill and the shadow like a segment.
            polygons.Add(
            [
                Point(centerX, u0 + px, v0b + py), Point(centerX, u1 + px, v1 + py),
                Point(centerX, u1 - px, v1 - py), Point(centerX, u0 - px, v0b - py)
            ]);
        }
    }
}
