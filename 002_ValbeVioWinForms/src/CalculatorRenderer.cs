using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ValbeVio.WinForms;

/// <summary>
/// Composes the window's frame at one size: the calculator photo inside an inset margin, the
/// parts the model moves, pressed keys, the live display and the key labels. Photo coordinates
/// are the photo's own pixels at 100 %.
/// </summary>
internal sealed class CalculatorRenderer : IDisposable
{
    private readonly PhotoGeometry geometry;
    private readonly Bitmap frame;
    private readonly Dictionary<(string Path, Size Size), Bitmap> images = new();

    public CalculatorRenderer(PhotoGeometry geometry, int sizePercent, int dpi)
    {
        this.geometry = geometry;
        // Example: 150 % at 144 dpi gives 1.5 × 144 / 96 = 2.25 pixels per point.
        Unit = sizePercent / 100f * dpi / 96f;
        Scale = (float)(geometry.MacScale * Unit);
        // The inset is counted on both sides. Ceiling makes sure a fractional last pixel is never
        // cut off.
        FrameSize = Size.Ceiling(new SizeF((geometry.PhotoSize.Width + 2 * geometry.Inset.X) * Scale,
                                           (geometry.PhotoSize.Height + 2 * geometry.Inset.Y) * Scale));
        frame = new Bitmap(FrameSize.Width, FrameSize.Height, PixelFormat.Format32bppArgb);
    }

    /// <summary>The window's size in pixels.</summary>
    public Size FrameSize { get; }

    /// <summary>Pixels per photo unit.</summary>
    public float Scale { get; }

    /// <summary>One point in pixels.</summary>
    public float Unit { get; }

    public PointF ToPixels(PointF photo) =>
        new((photo.X + geometry.Inset.X) * Scale, (photo.Y + geometry.Inset.Y) * Scale);

    public RectangleF ToPixels(RectangleF photo) =>
        new(ToPixels(photo.Location), new SizeF(photo.Width * Scale, photo.Height * Scale));

    /// <summary>
    /// Inverse of ToPixels(PointF): divide by Scale first, then remove the inset.
    /// </summary>
    public PointF ToPhoto(Point pixels) =>
        new(pixels.X / Scale - geometry.Inset.X, pixels.Y / Scale - geometry.Inset.Y);

    /// <summary>Whether <paramref name="pixels"/> lies on the device's photographed body, not on its transparent surroundings.</summary>
    public bool HitsPhoto(Device device, Point pixels)
    {
        var photo = ToPhoto(pixels);
        // Points in the inset margin lie outside the photo rectangle, so they never hit.
        if (!new RectangleF(PointF.Empty, geometry.PhotoSize).Contains(photo)) return false;
        var image = PhotoOf(device);
        // Clamped so that float rounding at the right or bottom edge cannot index past the scaled
        // image.
        var x = Math.Min((int)(photo.X * Scale), image.Width - 1);
        var y = Math.Min((int)(photo.Y * Scale), image.Height - 1);
        // Any alpha above zero counts as body, including partly transparent edge pixels.
        return image.GetPixel(x, y).A > 0;
    }

    /// <summary>The image at <paramref name="path"/> scaled to <paramref name="size"/> photo units; blank where there is none.</summary>
    public Bitmap ImageOf(string? path, SizeF size)
    {
        var pixels = Size.Ceiling(new SizeF(size.Width * Scale, size.Height * Scale));
        // The cache is keyed by pixel size, so photo sizes that round to the same pixels share one
        // bitmap. Cached bitmaps belong to the renderer and are disposed only in Dispose; callers
        // must not dispose them.
        if (images.TryGetValue((path ?? "", pixels), out var cached)) return cached;
        // A Bitmap cannot have zero width or height, so the size is at least 1×1.
        var image = new Bitmap(Math.Max(1, pixels.Width), Math.Max(1, pixels.Height), PixelFormat.Format32bppArgb);
        if (path is not null)
        {
            // A failed read throws before anything is cached, so the next call tries the file
            // again.
            using var stream = File.OpenRead(path);
            using var source = Image.FromStream(stream);
            using var g = Graphics.FromImage(image);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(source, new Rectangle(Point.Empty, image.Size));
        }
        images[(path ?? "", pixels)] = image;
        return image;
    }

    /// <summary>The device's photo at this size, for redrawing parts of it over what lies behind them.</summary>
    public Bitmap PhotoOf(Device device) => ImageOf(device.ImagePath, geometry.PhotoSize);

    /// <summary>Draws <paramref name="image"/> unscaled at (<paramref name="x"/>, <paramref name="y"/>), faded by <paramref name="opacity"/>.</summary>
    public static void DrawImage(Graphics g, Image image, float x, float y, float opacity)
    {
        var target = new RectangleF(x, y, image.Width, image.Height);
        if (opacity >= 1)
        {
            g.DrawImage(image, target);
            return;
        }
        using var attributes = new ImageAttributes();
        // Matrix33 scales the alpha channel, so 0.5 draws the image half transparent.
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
        // This overload takes an integer rectangle, so the target is rounded.
        g.DrawImage(image, Rectangle.Round(target), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
    }

    /// <summary>The frame for <paramref name="state"/>; it stays the renderer's, redrawn by the next call.</summary>
    public Bitmap Compose(RenderState state)
    {
        using var g = Graphics.FromImage(frame);
        // The frame bitmap is reused on every call, so the previous frame must be cleared.
        // Transparent keeps the area outside the photo see-through.
        g.Clear(Color.Transparent);
        DrawPhoto(g, state.Shown, 1);
        // The incoming photo fades in over the shown one. Keys, display and labels are drawn after
        // both and always come from Current.
        if (state.Incoming is { } incoming && state.IncomingOpacity > 0) DrawPhoto(g, incoming, state.IncomingOpacity);
        DrawPressedKeys(g, state.Current, state.PressedKeys);
        state.Current.DrawDisplay(g, this, state.Style);
        state.Current.DrawLabels(g, this, state.LabelKeys);
        return frame;
    }

    private void DrawPhoto(Graphics g, Device device, float opacity)
    {
        var origin = ToPixels(PointF.Empty);
        DrawImage(g, PhotoOf(device), origin.X, origin.Y, opacity);
        device.DrawPhotoParts(g, this, opacity);
    }

    /// <summary>A pressed key is the photo inside the key's outline, moved down by the key travel.</summary>
    private void DrawPressedKeys(Graphics g, Device device, IReadOnlyCollection<int> pressed)
    {
        var photo = PhotoOf(device);
        var origin = ToPixels(PointF.Empty);
        foreach (var (code, rect) in device.Keys)
        {
            if (!pressed.Contains(code)) continue;
            using var outline = new GraphicsPath();
            if (device.RoundKeys) outline.AddEllipse(ToPixels(rect));
            else outline.AddRectangle(ToPixels(rect));
            // g.Clip returns a copy. It is restored after each key so the clips of several keys do
            // not intersect.
            using var clip = g.Clip;
            g.SetClip(outline);
            // The whole photo is drawn shifted down by the key travel and clipped to the key
            // outline, so only the key face appears moved.
            g.DrawImage(photo, origin.X, origin.Y + geometry.KeyTravel * Scale, photo.Width, photo.Height);
            g.Clip = clip;
        }
    }

    /// <summary>
    /// Frames returned by Compose are invalid after this.
    /// </summary>
    public void Dispose()
    {
        frame.Dispose();
        foreach (var image in images.Values) image.Dispose();
        images.Clear();
    }
}
