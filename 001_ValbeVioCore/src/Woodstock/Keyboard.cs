namespace ValbeVio.Woodstock;

/// <summary>The standard Woodstock keyboard: keycodes laid out in rows.</summary>
public static class Keyboard
{
    /// <summary>Keycodes grouped in keyboard rows; <c>Rows[row][column]</c>
    /// is the keycode at that row and column.</summary>
    public static readonly int[][] Rows =
    {
        new[] { 0x0B, 0x0C, 0x0D, 0x0E, 0x0F },
        new[] { 0x15, 0x16, 0x17, 0x18, 0x19 },
        new[] { 0x1F, 0x20, 0x21, 0x22 },
        new[] { 0x29, 0x07, 0x08, 0x09 },
        new[] { 0x33, 0x04, 0x05, 0x06 },
        new[] { 0x3D, 0x01, 0x02, 0x03 },
        new[] { 0x47, 0x00, 0x49, 0x4A },
    };
}
