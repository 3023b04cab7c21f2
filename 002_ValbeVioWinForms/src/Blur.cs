using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ValbeVio.WinForms;

/// <summary>
/// Soft glows and shadows: box blurs of an alpha channel, and the blurred alpha as a coloured bitmap.
/// </summary>
internal static class Blur
{
    /// <summary>Blurs the alpha bytes in place; three passes come close to a Gaussian blur.</summary>
    public static void BlurAlpha(byte[] alpha, int w, int h, int radius, int passes)
    {
        var buffer = new byte[alpha.Length];
        for (var pass = 0; pass < passes; pass++)
        {
            BoxBlur(alpha, buffer, w, h, radius, step: 1, stride: w);
            BoxBlur(buffer, alpha, h, w, radius, step: w, stride: 1);
        }
    }

    /// <summary>
    /// Averages every value with its <paramref name="radius"/> neighbours on each side along
    /// <paramref name="lines"/> lines of <paramref name="length"/> values.
    /// </summary>
    private static void BoxBlur(byte[] source, byte[] target, int length, int lines, int radius, int step, int stride)
    {
        var window = 2 * radius + 1;
        for (var line = 0; line < lines; line++)
        {
            var first = line * stride;
            var sum = 0;
            for (var i = 0; i <= radius && i < length; i++) sum += source[first + i * step];
            for (var i = 0; i < length; i++)
            {
                target[first + i * step] = (byte)(sum / window);
                if (i + radius + 1 < length) sum += source[first + (i + radius + 1) * step];
                if (i - radius >= 0) sum -= source[first + (i - radius) * step];
            }
        }
    }

    /// <summary>A bitmap of <paramref name="color"/> whose alpha is the given alpha times <paramref name="opacity"/>.</summary>
    public static Bitmap ColoredFromAlpha(byte[] alpha, int w, int h, Color color, float opacity)
    {
        var pixels = new byte[w * h * 4];
        for (var i = 0; i < alpha.Length; i++)
        {
            pixels[4 * i] = color.B;
            pixels[4 * i + 1] = color.G;
            pixels[4 * i + 2] = color.R;
            pixels[4 * i + 3] = (byte)Math.Round(alpha[i] * opacity);
        }
        var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (var y = 0; y < h; y++)
            Marshal.Copy(pixels, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        bitmap.UnlockBits(data);
        return bitmap;
    }
}
