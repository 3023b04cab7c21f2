using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ValbeVio.WinForms;

/// <summary>
/// The window calls of user32 and gdi32 that the borderless, per-pixel transparent window needs.
/// Mono has no user32: there the same frame is shown through the form's background image with a
/// transparency key, and the window is dragged by the mouse events.
/// </summary>
internal static class NativeMethods
{
    public const int WS_EX_LAYERED = 0x00080000;
    public const int WS_MINIMIZEBOX = 0x00020000;
    public const int WS_SYSMENU = 0x00080000;
    public const int WM_MOVE = 0x0003;
    public const int WM_EXITSIZEMOVE = 0x0232;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HTCAPTION = 2;
    private const int ULW_ALPHA = 2;
    private const byte AC_SRC_ALPHA = 1;

    /// <summary>True under Mono, whose WinForms has no user32 and no DPI changes.</summary>
    public static readonly bool IsMono = Type.GetType("Mono.Runtime") is not null;

    /// <summary>The program that shows a folder: Explorer on Windows, the desktop's opener elsewhere.</summary>
    public static string FolderOpener => Environment.OSVersion.Platform == PlatformID.Unix ? "xdg-open" : "explorer.exe";

    /// <summary>Where Mono shows no pixel of the frame: the pixels that are mostly transparent.</summary>
    private static readonly Color TransparentKey = Color.FromArgb(1, 0, 1);

    [StructLayout(LayoutKind.Sequential)]
    private struct BlendFunction
    {
        public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("user32.dll")]
    private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize,
        IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BlendFunction pblend, int dwFlags);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>Shows <paramref name="bitmap"/> as the window at <paramref name="location"/>, with its alpha.</summary>
    public static void UpdateLayered(Form form, Bitmap bitmap, Point location, byte opacity)
    {
        if (IsMono)
        {
            UpdateKeyed(form, bitmap, location, opacity);
            return;
        }
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
        var old = SelectObject(memory, hBitmap);
        try
        {
            var size = bitmap.Size;
            var source = Point.Empty;
            var blend = new BlendFunction { SourceConstantAlpha = opacity, AlphaFormat = AC_SRC_ALPHA };
            UpdateLayeredWindow(form.Handle, screen, ref location, ref size, memory, ref source, 0, ref blend, ULW_ALPHA);
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(hBitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>
    /// The frame without per-pixel alpha: mostly transparent pixels become the transparency key,
    /// the others are shown opaque.
    /// </summary>
    private static void UpdateKeyed(Form form, Bitmap bitmap, Point location, byte opacity)
    {
        var shown = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(shown))
        {
            g.Clear(Color.Black);
            g.DrawImageUnscaled(bitmap, 0, 0);
        }
        var alpha = AlphaChannel(bitmap);
        var data = shown.LockBits(new Rectangle(Point.Empty, shown.Size), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        var pixels = new int[shown.Width];
        for (var y = 0; y < shown.Height; y++)
        {
            var row = data.Scan0 + y * data.Stride;
            Marshal.Copy(row, pixels, 0, pixels.Length);
            for (var x = 0; x < pixels.Length; x++)
            {
                if (alpha[y * shown.Width + x] < 128) pixels[x] = TransparentKey.ToArgb();
            }
            Marshal.Copy(pixels, 0, row, pixels.Length);
        }
        shown.UnlockBits(data);
        form.TransparencyKey = TransparentKey;
        var previous = form.BackgroundImage;
        form.BackgroundImage = shown;
        previous?.Dispose();
        form.Bounds = new Rectangle(location, bitmap.Size);
        if (Math.Abs(form.Opacity - opacity / 255.0) > 0.001) form.Opacity = opacity / 255.0;
    }

    /// <summary>Lets the window follow the mouse while the left button stays down.</summary>
    public static void BeginWindowDrag(Form form)
    {
        if (!IsMono)
        {
            ReleaseCapture();
            SendMessage(form.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            return;
        }
        var start = Cursor.Position;
        var origin = form.Location;
        MouseEventHandler? move = null, up = null;
        move = (_, _) => form.Location = new Point(origin.X + Cursor.Position.X - start.X, origin.Y + Cursor.Position.Y - start.Y);
        up = (_, _) =>
        {
            form.MouseMove -= move;
            form.MouseUp -= up;
            form.Capture = false;
        };
        form.MouseMove += move;
        form.MouseUp += up;
        form.Capture = true;
    }

    /// <summary>The whole window's rectangle on the screen.</summary>
    public static Rectangle WindowBounds(Form form)
    {
        if (IsMono || !GetWindowRect(form.Handle, out var r)) return form.Bounds;
        return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    /// <summary>The alpha of every pixel, row by row: width × height bytes.</summary>
    public static byte[] AlphaChannel(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var row = new byte[bitmap.Width * 4];
        var alpha = new byte[bitmap.Width * bitmap.Height];
        for (var y = 0; y < bitmap.Height; y++)
        {
            Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
            for (var x = 0; x < bitmap.Width; x++) alpha[y * bitmap.Width + x] = row[4 * x + 3];
        }
        bitmap.UnlockBits(data);
        return alpha;
    }
}
