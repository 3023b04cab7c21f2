namespace ValbeVio.WinForms;

using System.Drawing;
using System.Drawing.Drawing2D;
using ValbeVio.Pioneer;

/// <summary>Draws the LCD content of the Pioneer calculators from the platform-neutral model. The classic style
/// paints every lit dot or segment with a soft shadow under it; the modern style paints text lines as outlined
/// font glyphs. Filled, outlined and stroked shapes are collected apart and painted in one pass.</summary>
internal static class PioneerLcdPainter
{
    /// <summary>
    /// The glass of the 32s line, in photo units. AddLarge32 sizes and fits its text to it.
    /// </summary>
    static readonly RectangleF Glass32 = new(82, 259, 588, 163);
    static readonly SizeF Dot32 = new(5, 7.9f);
    static readonly SizeF Point32 = new(6, 7.9f);
    /// <summary>
    /// Cell k starts at 143.5 + 44.7·k. DotCenter32 shifts by (column − 2)·6.1, so column 2 sits at
    /// the cell x. Cell 1, column 0: 143.5 + 44.7 − 12.2 = 176.
    /// </summary>
    const float Cell0X32 = 143.5f, CellPitch32 = 44.7f, ColPitch32 = 6.1f, Row0Y32 = 298.6f, RowPitch32 = 9.3f;
    /// <summary>
    /// The minus sign is four dots at 109 + (lane − 2)·6.1, which runs from 96.8 to 115.1, left of
    /// the first cell.
    /// </summary>
    const float PunctuationOffset32 = 20.5f, CommaGap32 = 2f, MinusMidX32 = 109f; const int MinusDots32 = 4;

    static readonly AnnunciatorLayout Annunciators32 = Layout32(), Annunciators32ii = Layout32ii();
    /// <summary>
    /// LayoutRow takes cap height 15, the row y, then the x of Down, Up, Shift, Print, Busy,
    /// Battery and Grad.
    /// </summary>
    static readonly AnnunciatorLayout Annunciators42 = LayoutRow(15, 288, 105.1f, 130.6f, 179.8f, 252.7f, 305.5f, 358.3f, 431.2f);
    static readonly AnnunciatorLayout Annunciators27 = LayoutRow(15, 298, 102.6f, 128.9f, 179.6f, 254.6f, 309f, 363.4f, 438.5f);
    static readonly AnnunciatorLayout Annunciators10 = Layout10();
    /// <summary>
    /// The 42s matrix has two text lines of 8 rows each. At 6 columns per cell, 22 cells need 132
    /// columns, so AddPixels42 clips the last cell to 131.
    /// </summary>
    const int Columns42 = 131, Rows42 = 16, CharactersPerLine42 = 22;

    /// <summary>
    /// Columns drift slightly down and rows slightly right, so the dot grid is skewed rather than
    /// square. The HP 27s uses Matrix27 instead.
    /// </summary>
    static readonly MatrixLayout Matrix42 = new(new PointF(97.7f, 313.7f), new SizeF(4.2846f, 0.0077f), new SizeF(0.047f, 6.536f), new SizeF(3.6f, 5.6f), Annunciators42);
    static readonly MatrixLayout Matrix27 = new(new PointF(95, 314.9f), new SizeF(4.4125f, 0.0177f), new SizeF(0.015f, 6.047f), new SizeF(3.7f, 5.2f), Annunciators27);

    /// <summary>
    /// In photo units, scaled by r.Scale. The negative offsets move the shadow up and to the left.
    /// </summary>
    const float ShadowOffsetX = -0.9f, ShadowOffsetY = -1.3f, ShadowBlur = 0.6f, ShadowOpacity = 0.3f;
    static readonly Color DotColor = Color.FromArgb(235, 33, 41, 38);

    // The 10-digit line. Cell k starts at Origin + k · Pitch and is slanted by Slant10; the point of a cell sits at
    // a fixed offset from its origin, the comma hangs below the point, and the sign is a bar at the left.
    static readonly PointF Origin10 = new(127.2f, 363);
    /// <summary>
    /// Each cell sits 0.445 higher than the one before it, so cell 11 starts at y 363 − 4.895.
    /// </summary>
    const float Pitch10X = 44.721f, Pitch10Y = -0.445f;
    /// <summary>
    /// Per unit of height, x moves 0.076 right, so the top of a 63.7-tall cell leans 4.84 right.
    /// </summary>
    const float Slant10 = 0.076f;
    const float Width10 = 29.1f, Height10 = 63.7f, Stroke10 = 8.3f;
    const float PointOffset10X = 35.5f, PointOffset10Y = -3.1f, PointSize10 = 9.1f, CommaGap10 = 1.5f;
    /// <summary>
    /// A line needs 52 nibbles. Bits 10 and 11 of each cell value mark its point and comma.
    /// </summary>
    const int NibbleCount10 = 52, CharactersPerLine10 = 12, PointBit10 = 10, CommaBit10 = 11;
    static readonly RectangleF SignRect10 = new(93, 327, 22, 8.3f);

    static AnnunciatorLayout Layout32()
    {
        Dictionary<Annunciator, PointF> marks = new()
        {
            [Annunciator.Down] = new(110.2f, 277), [Annunciator.Up] = new(129.2f, 277), [Annunciator.Shift] = new(168.9f, 277),
            [Annunciator.Prgm] = new(289, 277), [Annunciator.Input] = new(352.8f, 277), [Annunciator.Flag0] = new(398.3f, 277),
            [Annunciator.Flag1] = new(416.5f, 277), [Annunciator.Flag2] = new(434.7f, 277), [Annunciator.Flag3] = new(452.9f, 277),
            [Annunciator.Grad] = new(500, 277), [Annunciator.Hex] = new(555.6f, 277), [Annunciator.Oct] = new(599.5f, 277),
            [Annunciator.Bin] = new(634.3f, 277),
            [Annunciator.Left] = new(138, 401), [Annunciator.Alpha] = new(276, 401), [Annunciator.Warning] = new(375, 401),
            [Annunciator.Battery] = new(492, 401), [Annunciator.Right] = new(612, 401),
        };
        float[] stationLaneX = [101, 213, 325, 437, 549, 661];
        // Lane0 + lane relies on Lane0 to Lane5 being consecutive enum values.
        for (var lane = 0; lane < stationLaneX.Length; lane++) marks[Annunciator.Lane0 + lane] = new PointF(stationLaneX[lane], 401);
        return new(14, marks);
    }

    static AnnunciatorLayout Layout32ii()
    {
        // Copies the dictionary from a fresh Layout32, so Annunciators32 keeps its entries.
        Dictionary<Annunciator, PointF> positions = new(Layout32().Positions);
        for (var lane = 0; lane < 6; lane++) positions.Remove(Annunciator.Lane0 + lane);
        positions.Remove(Annunciator.Shift); positions.Remove(Annunciator.Input);
        positions[Annunciator.LeftShift] = new(155, 277); positions[Annunciator.RightShift] = new(205, 277);
        // EQN takes the position that INPUT had.
        positions[Annunciator.Eqn] = new(352.8f, 277);
        return new(14, positions);
    }

    static AnnunciatorLayout LayoutRow(float capHeight, float y, float down, float up, float shift, float print, float busy, float battery, float grad) => new(capHeight, new Dictionary<Annunciator, PointF>
    {
        [Annunciator.Down] = new(down, y), [Annunciator.Up] = new(up, y), [Annunciator.Shift] = new(shift, y),
        [Annunciator.Print] = new(print, y), [Annunciator.Busy] = new(busy, y), [Annunciator.Battery] = new(battery, y),
        [Annunciator.Grad] = new(grad, y),
    });

    static AnnunciatorLayout Layout10()
    {
        // The x under cell k, ignoring the cells' vertical drift. Under(2) = 127.2 + 89.442 + 14.5
        // = 231.142.
        float Under(float k) => 127.2f + k * Pitch10X + 14.5f;
        return new(10, new Dictionary<Annunciator, PointF>
        {
            [Annunciator.Shift] = new(110, 392), [Annunciator.Input] = new(Under(2), 392), [Annunciator.Pend] = new(Under(3), 392),
            [Annunciator.Begin] = new(Under(4), 392), [Annunciator.Battery] = new(Under(5), 392),
        });
    }

    /// <summary>The annunciators that are drawn as lettering; all others are drawn as shapes.</summary>
    static string? LabelOf(Annunciator annunciator) => annunciator switch
    {
        Annunciator.Prgm => "PRGM", Annunciator.Input => "INPUT", Annunciator.Eqn => "EQN",
        Annunciator.Flag0 => "0", Annunciator.Flag1 => "1", Annunciator.Flag2 => "2", Annunciator.Flag3 => "3",
        Annunciator.Hex => "HEX", Annunciator.Oct => "OCT", Annunciator.Bin => "BIN",
        Annunciator.Alpha => "A..Z", Annunciator.Pend => "PEND", Annunciator.Begin => "BEGIN",
        _ => null,
    };

    public static void Draw(Graphics g, CalculatorRenderer r, CalculatorModel model, LCDContent content, DisplayStyle style)
    {
        // With no pixels, nothing is drawn, not even the annunciators.
        if (content.Pixels.Length == 0) return;
        // Every style other than Original counts as modern.
        var modern = style != DisplayStyle.Original;
        using var shapes = new Shapes();
        switch (model.Display)
        {
            case DisplayKind.Row42:
            {
                var layout = model == CalculatorModel.Hp27s ? Matrix27 : Matrix42;
                if (modern) AddModern42(shapes, content, layout);
                else AddDots42(shapes, content.Pixels, layout);
                AddAnnunciators(shapes, content.Annunciators, layout.Annunciators);
                break;
            }
            case DisplayKind.Row32:
                var layout32 = model == CalculatorModel.Hp32sii ? Annunciators32ii : Annunciators32;
                if (modern && content.IsText(0)) AddLarge32(shapes, content); else AddDots32(shapes, content.Pixels);
                AddAnnunciators(shapes, content.Annunciators, layout32);
                break;
            default:
                // Every DisplayKind other than Row42 and Row32 is drawn as the 10-digit segment
                // line.
                if (modern && content.IsText(0)) AddModern10(shapes, content.Pixels); else AddSegments10(shapes, content.Pixels);
                AddAnnunciators(shapes, content.Annunciators, Annunciators10);
                break;
        }
        // Shapes are collected in photo units and converted once here. DrawShadow and Paint work
        // in pixels.
        shapes.ToPixels(r);
        // Save and Restore give the caller back its own smoothing mode.
        var saved = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The pen width only affects the Stroked path, which holds the BUSY arcs.
        var stroke = 1.8f * r.Scale;
        // The shadow is drawn first so that it lies under the lit shapes.
        if (!modern) DrawShadow(g, r, shapes, stroke);
        shapes.Paint(g, modern ? Color.Black : DotColor, stroke);
        g.Restore(saved);
    }

    /// <summary>The classic display's shadow: all shapes painted flat black into a stencil, shifted slightly up
    /// and to the left, blurred and drawn faintly under the lit shapes.</summary>
    static void DrawShadow(Graphics g, CalculatorRenderer r, Shapes shapes, float strokeWidth)
    {
        // A fixed photo-area box around all the display kinds. Anything outside it casts no
        // shadow.
        var box = Rectangle.Round(r.ToPixels(new RectangleF(60, 250, 640, 190)));
        // At a scale that rounds the box to nothing, no shadow is drawn.
        if (box.Width <= 0 || box.Height <= 0) return;
        using var stencil = new Bitmap(box.Width, box.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var canvas = Graphics.FromImage(stencil))
        {
            canvas.SmoothingMode = SmoothingMode.AntiAlias;
            // Moves the box corner to the stencil origin and adds the shadow offset.
            canvas.TranslateTransform(-box.X + ShadowOffsetX * r.Scale, -box.Y + ShadowOffsetY * r.Scale);
            shapes.Paint(canvas, Color.Black, strokeWidth);
        }
        var alpha = NativeMethods.AlphaChannel(stencil);
        // The blur radius is at least one pixel. At scale 2 it is round(1.2) = 1, and at scale 3
        // it is round(1.8) = 2.
        Blur.BlurAlpha(alpha, box.Width, box.Height, Math.Max(1, (int)Math.Round(ShadowBlur * r.Scale)), 3);
        using var shadow = Blur.ColoredFromAlpha(alpha, box.Width, box.Height, Color.Black, ShadowOpacity);
        g.DrawImageUnscaled(shadow, box.X, box.Y);
    }

    static void AddDot(GraphicsPath path, PointF center, SizeF size) =>
        path.AddRectangle(new RectangleF(center.X - size.Width / 2, center.Y - size.Height / 2, size.Width, size.Height));

    sealed record MatrixLayout(PointF Origin, SizeF ColumnStep, SizeF RowStep, SizeF Dot, AnnunciatorLayout Annunciators)
    {
        /// <summary>
        /// For Matrix42, column 10 of row 0 has its centre at (97.7 + 42.846, 313.7 + 0.077).
        /// </summary>
        public PointF DotCenter(int column, int row) => new(Origin.X + column * ColumnStep.Width + row * RowStep.Width,
            Origin.Y + column * ColumnStep.Height + row * RowStep.Height);
    }

    sealed record AnnunciatorLayout(float CapHeight, Dictionary<Annunciator, PointF> Positions);

    /// <summary>The lit annunciators at their positions: lettered ones as text, the others as shapes. RAD and
    /// GRAD share one position, the G lit only for GRAD.</summary>
    static void AddAnnunciators(Shapes shapes, IReadOnlySet<Annunciator> on, AnnunciatorLayout layout)
    {
        // Returns before a font is created or measured.
        if (on.Count == 0) return;
        var font = TextFont.Annunciator(layout.CapHeight);
        // Half the cap height below the mark, so the lettering is centred on it vertically.
        var baseline = layout.CapHeight / 2;
        foreach (var (annunciator, center) in layout.Positions)
        {
            // RAD has no position of its own and is drawn at Grad's mark.
            if (annunciator == Annunciator.Grad)
            {
                if (!on.Contains(Annunciator.Rad) && !on.Contains(Annunciator.Grad)) continue;
                // The left edge comes from the width of "GRAD", so RAD stays in place whether or
                // not the G is lit.
                var left = center.X - font.Width("GRAD") / 2;
                if (on.Contains(Annunciator.Grad)) font.Add(shapes.Outlined, "G", left, center.Y + baseline);
                font.Add(shapes.Outlined, "RAD", left + font.Width("G"), center.Y + baseline);
            }
            else if (on.Contains(annunciator))
            {
                if (LabelOf(annunciator) is { } label) font.AddCentered(shapes.Outlined, label, center.X, center.Y + baseline);
                else AddShape(shapes, annunciator, center);
            }
        }
    }

    /// <summary>Each shape annunciator drawn around its mark.</summary>
    static void AddShape(Shapes shapes, Annunciator annunciator, PointF c)
    {
        var x = c.X; var y = c.Y;
        var filled = shapes.Filled;
        var outlined = shapes.Outlined;
        // An annunciator without a case here draws nothing.
        switch (annunciator)
        {
            case Annunciator.Down: Triangle(filled, x - 5.5f, y - 4.5f, x + 5.5f, y - 4.5f, x, y + 4.5f); break;
            case Annunciator.Up: Triangle(filled, x - 5.5f, y + 4.5f, x + 5.5f, y + 4.5f, x, y - 4.5f); break;
            case Annunciator.Shift:
            case Annunciator.RightShift: // a bar turning up into an arrowhead at its right end
                filled.AddRectangle(new RectangleF(x - 20, y + 3.4f, 27.3f, 2.6f));
                filled.AddRectangle(new RectangleF(x + 4.7f, y - 2, 2.6f, 5.4f));
                Triangle(filled, x + 0.5f, y - 2, x + 11.5f, y - 2, x + 6, y - 9);
                break;
            case Annunciator.LeftShift: // a bar turning up into an arrowhead at its left end
                filled.AddRectangle(new RectangleF(x - 7.3f, y + 3.4f, 27.3f, 2.6f));
                filled.AddRectangle(new RectangleF(x - 7.3f, y - 2, 2.6f, 5.4f));
                Triangle(filled, x - 11.5f, y - 2, x - 0.5f, y - 2, x - 6, y - 9);
                break;
            // A square with a downward point below it.
            case Annunciator.Lane0: case Annunciator.Lane1: case Annunciator.Lane2: case Annunciator.Lane3: case Annunciator.Lane4: case Annunciator.Lane5:
                filled.AddRectangle(new RectangleF(x - 4.5f, y - 9, 9, 9));
                Triangle(filled, x - 4.5f, y, x + 4.5f, y, x, y + 9);
                break;
            case Annunciator.Left: // a bar with a pointer at its left end
                filled.AddRectangle(new RectangleF(x - 7, y - 1.3f, 20, 2.6f));
                Triangle(filled, x - 15, y, x - 7, y - 5, x - 7, y + 5);
                break;
            case Annunciator.Right: // a bar with a pointer at its right end
                filled.AddRectangle(new RectangleF(x - 13, y - 1.3f, 20, 2.6f));
                Triangle(filled, x + 15, y, x + 7, y - 5, x + 7, y + 5);
                break;
            case Annunciator.Warning: // a triangle with an exclamation mark
                Triangle(outlined, x - 10, y + 8, x + 10, y + 8, x, y - 9);
                outlined.AddRectangle(new RectangleF(x - 1.3f, y - 3.5f, 2.6f, 6.5f));
                outlined.AddRectangle(new RectangleF(x - 1.3f, y + 4.2f, 2.6f, 2.2f));
                break;
            case Annunciator.Battery: // the cell: a case with its terminal
                outlined.AddRectangle(new RectangleF(x - 12, y - 5.5f, 24, 11));
                outlined.AddRectangle(new RectangleF(x - 9.8f, y - 3.3f, 19.6f, 6.6f));
                outlined.AddRectangle(new RectangleF(x - 15, y - 2.5f, 3, 5));
                break;
            case Annunciator.Print:
                filled.AddEllipse(x - 16, y - 4.5f, 11, 10);
                // StartFigure keeps the polygon a separate figure from the ellipse. Winding fill
                // makes the two unite rather than cancel.
                filled.StartFigure();
                filled.AddPolygon([new PointF(x - 10.5f, y - 3), new PointF(x + 16, y + 1.6f), new PointF(x + 16, y + 3.6f), new PointF(x - 10.5f, y + 5.5f)]);
                break;
            case Annunciator.Busy: // a dot with arcs on either side
                filled.AddEllipse(x - 2.4f, y - 2.4f, 4.8f, 4.8f);
                foreach (var radius in new float[] { 5.5f, 9 })
                {
                    // A new figure before each arc keeps the arcs from being joined by a line. One
                    // arc spans −40° to 40° on the right, the other 140° to 220° on the left.
                    shapes.Stroked.StartFigure(); shapes.Stroked.AddArc(x - radius, y - radius, 2 * radius, 2 * radius, -40, 80);
                    shapes.Stroked.StartFigure(); shapes.Stroked.AddArc(x - radius, y - radius, 2 * radius, 2 * radius, 140, 80);
                }
                break;
        }
    }

    static void Triangle(GraphicsPath path, float ax, float ay, float bx, float by, float dx, float dy)
    {
        path.StartFigure();
        path.AddPolygon([new PointF(ax, ay), new PointF(bx, by), new PointF(dx, dy)]);
    }

    static PointF DotCenter32(int cell, int column, int row) => new(Cell0X32 + cell * CellPitch32 + (column - 2) * ColPitch32, Row0Y32 + row * RowPitch32);

    /// <summary>The 32s line: twelve cells of five seven-dot columns, a minus sign at the left, and the point and
    /// comma flags in the top bit of each cell's last two columns.</summary>
    static void AddDots32(Shapes shapes, byte[] columns)
    {
        // Bit 7 of column 0 is the minus sign. Bits 0 to 6 of each column are its seven rows.
        if ((columns[0] & 128) != 0)
            for (var lane = 0; lane < MinusDots32; lane++)
                AddDot(shapes.Filled, new PointF(MinusMidX32 + (lane - 2) * ColPitch32, 326.5f), Dot32);
        // At most 60 columns, 12 cells of 5. A shorter array draws only the columns it has.
        for (var c = 0; c < Math.Min(60, columns.Length); c++)
            for (var r = 0; r < 7; r++)
                if ((columns[c] >> r & 1) != 0)
                    AddDot(shapes.Filled, DotCenter32(c / 5, c % 5, r), Dot32);
        // Punctuation is read only when all 60 columns are present.
        if (columns.Length < 60) return;
        for (var index = 0; index < 12; index++)
            if ((columns[5 * index + 4] & 128) != 0) AddPunctuation32(shapes.Filled, index, (columns[5 * index + 3] & 128) != 0);
    }

    /// <summary>The 32s point is a dot after its cell, and the comma the same dot with a tail below it.</summary>
    static void AddPunctuation32(GraphicsPath path, int index, bool comma)
    {
        // Cell start plus 20.5, on row 6: y = 298.6 + 55.8 = 354.4.
        var x = Cell0X32 + index * CellPitch32 + PunctuationOffset32;
        var y = Row0Y32 + 6 * RowPitch32;
        AddDot(path, new PointF(x, y), Point32);
        if (!comma) return;
        var from = y + Point32.Height / 2 + CommaGap32;
        path.StartFigure();
        // A tail reaching down and to the left, its tip at y + 21.39.
        path.AddPolygon([new PointF(x + Point32.Width / 2, from), new PointF(x - Point32.Width / 2 - 2.5f, y + 9 + 12.39f), new PointF(x - Point32.Width / 2, from)]);
    }

    /// <summary>The 32s text line as one line of large outlined glyphs, squeezed to fit the glass; lines with
    /// characters the font cannot show stay dots.</summary>
    static void AddLarge32(Shapes shapes, LCDContent content)
    {
        var raw = content.Lines[0].TrimStart();
        // Leading spaces are dropped, and a leading '-' becomes the wider '−'.
        var line = raw.StartsWith('-') ? '−' + raw[1..] : raw;
        // One character the font cannot show turns the whole line back into dots.
        if (line.Any("∡␊␛↵▸".Contains)) { AddDots32(shapes, content.Pixels); return; }
        // The cap height is 0.43 of the glass height, 70.09.
        var font = TextFont.Large(Glass32.Height * 0.43f);
        var inset = Glass32.Height * 0.07f;
        var baseline = Glass32.Y + Glass32.Height / 2 + font.CapHeight / 2;
        var squeeze = Math.Min(1, (Glass32.Width - 2 * inset) / Math.Max(font.Width(line), 1));
        font.Add(shapes.Outlined, line, Glass32.X + inset, baseline, squeeze);
    }

    static void AddDots42(Shapes shapes, byte[] pixels, MatrixLayout layout)
    {
        // Pixels are row-major at r·131 + c, so at least 2096 bytes are read.
        for (var r = 0; r < Rows42; r++)
            for (var c = 0; c < Columns42; c++)
                if (pixels[r * Columns42 + c] != 0)
                    AddDot(shapes.Filled, layout.DotCenter(c, r), layout.Dot);
    }

    /// <summary>The two matrix lines in the modern style: text lines as outlined glyphs, one per six-column
    /// character cell; lines that are not text, and characters the font cannot show, stay dots.</summary>
    static void AddModern42(Shapes shapes, LCDContent content, MatrixLayout layout)
    {
        // Digits are as tall as six row steps plus one dot: 6·6.536 + 5.6 = 44.8 for Matrix42.
        var font = TextFont.Modern(6 * layout.RowStep.Height + layout.Dot.Height);
        // The digit advance is fitted to 5.7 columns: 5.7·4.2846 = 24.42.
        var squeeze = Math.Min(1, 5.7f * layout.ColumnStep.Width / font.DigitAdvance);
        // Fallback dots are enlarged to 92% of the step, about 3.94 × 6.01 for Matrix42 against
        // the usual 3.6 × 5.6.
        var halo = new SizeF(layout.ColumnStep.Width * 0.92f, layout.RowStep.Height * 0.92f);
        for (var line = 0; line < 2; line++)
        {
            if (!content.IsText(line)) { AddPixels42(shapes, content.Pixels, layout, halo, line, 0, Columns42); continue; }
            var text = content.Lines[line];
            // Characters beyond the 22nd are not drawn.
            for (var k = 0; k < Math.Min(text.Length, CharactersPerLine42); k++)
            {
                var cell = text[k];
                if (cell == ' ') continue;
                // Only this cell's six columns fall back to dots. The rest of the line stays
                // glyphs.
                if ("∡␊␛↵▸".Contains(cell)) { AddPixels42(shapes, content.Pixels, layout, halo, line, k * 6, Math.Min(k * 6 + 6, Columns42)); continue; }
                var center = layout.DotCenter(k * 6 + 2, line * 8 + 6);
                font.AddCentered(shapes.Outlined, TextFont.Shown(cell), center.X, font.Baseline(center.Y + layout.Dot.Height / 2), squeeze);
            }
        }
    }

    static void AddPixels42(Shapes shapes, byte[] pixels, MatrixLayout layout, SizeF dot, int line, int fromColumn, int toColumn)
    {
        for (var r = line * 8; r < line * 8 + 8; r++)
            for (var c = fromColumn; c < toColumn; c++)
                if (pixels[r * Columns42 + c] != 0)
                    AddDot(shapes.Filled, layout.DotCenter(c, r), dot);
    }

    static PointF CellOrigin10(int k) => new(Origin10.X + k * Pitch10X, Origin10.Y + k * Pitch10Y);
    static PointF PointCenter10(int k)
    {
        var o = CellOrigin10(k);
        return new(o.X + PointOffset10X, o.Y + PointOffset10Y);
    }

    /// <summary>Cell coordinates to an oblique screen point: u runs left-to-right, v bottom-to-top.</summary>
    static PointF Point10(int k, float u, float v) { var o = CellOrigin10(k); return new(o.X + u + Slant10 * v, o.Y - v); }

    /// <summary>The seven segments of a cell, each with the bit that lights it.</summary>
    static readonly (int Bit, (float U, float V)[] Corners)[] SegmentShapes10 = Segments10();

    static (int Bit, (float U, float V)[] Corners)[] Segments10()
    {
        // The gap pulls segment ends in, so neighbouring segments do not touch at their corners.
        var h = Stroke10; var w = Width10; var l = Height10; var m = l / 2; const float gap = 0.35f;
        return new (int, (float, float)[])[]
        {
            (15, [(gap, l), (w - gap, l), (w - h - gap, l - h), (h + gap, l - h)]),                  // top
            (2, [(gap, 0), (h + gap, h), (w - h - gap, h), (w - gap, 0)]),                          // bottom
            (0, [(gap, m), (h / 2 + gap, m + h / 2), (w - h / 2 - gap, m + h / 2), (w - gap, m), (w - h / 2 - gap, m - h / 2), (h / 2 + gap, m - h / 2)]), // middle
            (7, [(0, l - gap), (h, l - h - gap), (h, m + h / 2 + gap), (0, m + gap)]),              // upper left
            (1, [(0, m - gap), (h, m - h / 2 - gap), (h, h + gap), (0, gap)]),                      // lower left
            (8, [(w, l - gap), (w - h, l - h - gap), (w - h, m + h / 2 + gap), (w, m + gap)]),      // upper right
            (9, [(w, m - gap), (w - h, m - h / 2 - gap), (w - h, h + gap), (w, gap)]),              // lower right
        };
    }

    static void AddSegments10(Shapes shapes, byte[] nib)
    {
        // With fewer than 52 nibbles, nothing is drawn, not even the sign.
        if (nib.Length < NibbleCount10) return;
        var filled = shapes.Filled;
        // Bit 2 of nibble 0 lights the sign bar.
        if ((nib[0] & 4) != 0) filled.AddRectangle(SignRect10);
        for (var k = 0; k < CharactersPerLine10; k++)
        {
            var value = Lewis.lewis_bert_digit(nib, k);
            foreach (var (bit, corners) in SegmentShapes10)
            {
                if ((value & (1 << bit)) == 0) continue;
                filled.StartFigure();
                filled.AddPolygon([.. corners.Select(corner => Point10(k, corner.U, corner.V))]);
            }
            // A comma is drawn only together with its point.
            if ((value & 1 << PointBit10) != 0) AddPoint10(filled, k, (value & 1 << CommaBit10) != 0);
        }
    }

    /// <summary>The point of the classic line is a small filled square, and the comma at the same point is a
    /// square with a leg.</summary>
    static void AddPoint10(GraphicsPath path, int k, bool comma)
    {
        var c = PointCenter10(k);
        var half = PointSize10 / 2;
        path.AddRectangle(new RectangleF(c.X - half, c.Y - half, PointSize10, PointSize10));
        if (!comma) return;
        var from = c.Y + half + CommaGap10;
        path.StartFigure();
        path.AddPolygon([new PointF(c.X + half, from), new PointF(c.X - half - 3, from + 14.56f), new PointF(c.X - half, from)]);
    }

    /// <summary>The 10-digit line in the modern style: each cell's character and its point or comma as
    /// outlined glyphs.</summary>
    static void AddModern10(Shapes shapes, byte[] nib)
    {
        if (nib.Length < NibbleCount10) return;
        var font = TextFont.Modern(Height10);
        // Glyph advances are squeezed to at most 26.19.
        var squeeze = Math.Min(1, 26.19f / font.DigitAdvance);
        if ((nib[0] & 4) != 0) shapes.Filled.AddRectangle(SignRect10);
        for (var k = 0; k < CharactersPerLine10; k++)
        {
            var value = Lewis.lewis_bert_digit(nib, k);
            var origin = CellOrigin10(k);
            // The x at half height of the slanted cell: for cell 0 it is 127.2 + 14.55 +
            // 0.076·31.85 = 144.17.
            var centerX = origin.X + Width10 / 2 + Slant10 * Height10 / 2;
            // The digit ink ends on the cell's bottom edge.
            var baseline = font.Baseline(origin.Y);
            // A null or space character draws no glyph.
            if (Lewis.lewis_bert_character(value) is { } character and not ' ') font.AddCentered(shapes.Outlined, $"{character}", centerX, baseline, squeeze);
            if ((value & 1 << PointBit10) != 0) font.AddCentered(shapes.Outlined, (value & 1 << CommaBit10) != 0 ? "," : ".", PointCenter10(k).X, baseline, squeeze);
        }
    }

    sealed class Shapes : IDisposable
    {
        /// <summary>
        /// Winding fill makes overlapping dots and segment parts fill as one shape.
        /// </summary>
        public readonly GraphicsPath Filled = new(FillMode.Winding);
        public readonly GraphicsPath Outlined = new(FillMode.Alternate); // so cutouts inside glyphs stay open
        public readonly GraphicsPath Stroked = new();

        public void ToPixels(CalculatorRenderer r)
        {
            var origin = r.ToPixels(PointF.Empty);
            // A point (x, y) becomes (x·Scale + origin.X, y·Scale + origin.Y).
            using var matrix = new Matrix(r.Scale, 0, 0, r.Scale, origin.X, origin.Y);
            Filled.Transform(matrix); Outlined.Transform(matrix); Stroked.Transform(matrix);
        }

        public void Paint(Graphics g, Color color, float strokeWidth)
        {
            using var brush = new SolidBrush(color);
            using var pen = new Pen(color, strokeWidth);
            // Empty paths are skipped.
            if (Filled.PointCount > 0) g.FillPath(brush, Filled);
            if (Outlined.PointCount > 0) g.FillPath(brush, Outlined);
            if (Stroked.PointCount > 0) g.DrawPath(pen, Stroked);
        }

        public void Dispose()
        {
            Filled.Dispose(); Outlined.Dispose(); Stroked.Dispose();
        }
    }

    /// <summary>A font sized so that its measured ink matches the height the display asks for, cached per face
    /// and height.</summary>
    sealed class TextFont
    {
        public const string Missing = "∡␊␛↵▸";
        public static TextFont Modern(float digitHeight) => Make("Consolas", FontStyle.Regular, f => f.Ink("0123456789", 100).Height, digitHeight);
        public static TextFont Large(float capHeight) => Make("Segoe UI", FontStyle.Regular, f => f.CapHeight, capHeight);
        public static TextFont Annunciator(float capHeight) => Make("Segoe UI Semibold", FontStyle.Regular, f => f.CapHeight, capHeight);

        /// <summary>The small-capital exponent E is shown as a plain E.</summary>
        public static string Shown(char c) => c == '\u1D07' ? "E" : c.ToString();

        public float CapHeight { get; }
        public float DigitAdvance => Width("0");

        readonly FontFamily family;
        readonly FontStyle style;
        readonly float size, ascent, digitOverhang;
        /// <summary>
        /// Keyed by name and wanted height only, never evicted. Each of the three faces uses a
        /// different name.
        /// </summary>
        static readonly Dictionary<(string Name, float Height), TextFont> Cache = new();
        /// <summary>
        /// A 1×1 bitmap kept for the process lifetime, used only to measure strings.
        /// </summary>
        static readonly Graphics Measure = Graphics.FromImage(new Bitmap(1, 1));
        /// <summary>
        /// Typographic format drops GDI+ padding. MeasureTrailingSpaces makes trailing spaces count
        /// in widths.
        /// </summary>
        static readonly StringFormat Format = new(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces };

        TextFont(string name, FontStyle style, float size)
        {
            family = new FontFamily(name);
            this.style = style;
            this.size = size;
            // The ascent in the same units as size: size × cell ascent / em height.
            ascent = size * family.GetCellAscent(style) / family.GetEmHeight(style);
            CapHeight = Ink("H", size).Height;
            // How far the digit ink reaches below the ascent line. Baseline subtracts it.
            digitOverhang = Ink("0123456789", size).Bottom - ascent;
        }

        RectangleF Ink(string text, float emSize)
        {
            using var path = new GraphicsPath();
            path.AddString(text, family, (int)style, emSize, PointF.Empty, Format);
            return path.GetBounds();
        }

        static TextFont Make(string name, FontStyle style, Func<TextFont, float> measure, float wanted)
        {
            if (Cache.TryGetValue((name, wanted), out var font)) return font;
            // Measures at size 100 and scales linearly. Digits 70 tall at 100 with 44.8 wanted
            // give size 64.
            var measurement = 100 * wanted / measure(new TextFont(name, style, 100));
            return Cache[(name, wanted)] = new TextFont(name, style, measurement);
        }

        /// <summary>The advance of the text at the font's size, without glyph ink, so outlines and the modern glyphs agree on pitch.</summary>
        public float Width(string text)
        {
            // A Font is created per call, in Pixel units so that widths match the path
            // coordinates.
            using var font = new Font(family, size, style, GraphicsUnit.Pixel);
            return Measure.MeasureString(text, font, PointF.Empty, Format).Width;
        }

        public float Baseline(float bottom) => bottom - digitOverhang;

        /// <summary>Appends the text's glyph outlines to the target path, their left edges at leftX and their digit row at baseline,
        /// squeezed horizontally about leftX where squeeze is below one.</summary>
        public void Add(GraphicsPath target, string text, float leftX, float baseline, float squeeze = 1)
        {
            using var path = new GraphicsPath();
            path.AddString(text, family, (int)style, size, PointF.Empty, Format);
            // Text with no outline adds nothing.
            if (path.PointCount == 0) return;
            // AddString puts the ascent line at y 0, so baseline − ascent lands the font baseline
            // on baseline. The squeeze pivots about leftX.
            using var matrix = new Matrix(squeeze, 0, 0, 1, leftX, baseline - ascent);
            path.Transform(matrix);
            // connect false keeps each glyph a separate figure.
            target.AddPath(path, false);
        }

        /// <summary>As Add, but horizontally centred on centerX, the squeeze about that point.</summary>
        public void AddCentered(GraphicsPath target, string text, float centerX, float baseline, float squeeze = 1) => Add(target, text, centerX - Width(text) * squeeze / 2, baseline, squeeze);
    }
}
