using System.Collections.Generic;
using System.Drawing;

namespace ValbeVio.Pioneer;

/// <summary>The key codes are the row (1–7, counted from the top) times
/// ten plus the column.</summary>
public static class Keyboard
{
    /// <summary>
    /// ENTER is row 3, column 1: 3 × 10 + 1 = 31.
    /// </summary>
    public const int Enter = 31;
    public const int Back = 35;
    public const int Exit = 71;
    public const int Up = 41;
    public const int Down = 51;

    /// <summary>Photo geometry of the keys: rows 1–2 have six keys,
    /// row 3 a wide ENTER and four keys, rows 4–7 five keys.</summary>
    private const float RowY = 611f; private const float RowPitch = 111.8f;
    private const float KeyHeight = 62f;
    private const float X6 = 101f, Pitch6 = 112f, Width6 = 82f;
    private const float EnterX = 157f, EnterWidth = 194f;
    private const float FirstX5 = 100f, FirstWidth5 = 80f, X5 = 237f, Pitch5 = 135.5f, Width5 = 96f;

    private static (int, RectangleF) Make(int row, int column, float x, float width)
    {
        // Row 4's centre: 611 + 3 × 111.8 = 946.4.
        float y = RowY + (row - 1) * RowPitch;
        // The rectangle is centred on x and y; row 1, column 1 spans 60 to 142 across and 580 to
        // 642 down.
        return (row * 10 + column, new RectangleF(x - width / 2, y - KeyHeight / 2, width, KeyHeight));
    }

    private static List<(int, RectangleF)> Build()
    {
        var keys = new List<(int, RectangleF)>();
        for (int row = 1; row <= 2; row++)
            for (int c = 1; c <= 6; c++) keys.Add(Make(row, c, X6 + (c - 1) * Pitch6, Width6));
        keys.Add(Make(3, 1, EnterX, EnterWidth));
        // ENTER takes two slots, so column c sits one pitch further right: column 2 at 325, under
        // row 1's column 3. ENTER's centre, 157, lies halfway between 101 and 213.
        for (int c = 2; c <= 5; c++) keys.Add(Make(3, c, X6 + c * Pitch6, Width6));
        for (int row = 4; row <= 7; row++)
        {
            keys.Add(Make(row, 1, FirstX5, FirstWidth5));
            // Columns 2 to 5 are at 237, 372.5, 508 and 643.5.
            for (int c = 2; c <= 5; c++) keys.Add(Make(row, c, X5 + (c - 2) * Pitch5, Width5));
        }
        return keys;
    }

    public static readonly IReadOnlyList<(int Key, RectangleF Rect)> Keys = Build();

    /// <summary>Rows to return bits: row 1 is bit 6 … row 7 is bit 0.
    /// The 32S II moves row 3 to bit 0 and rows 4–7 to bits 3, 4, 2, 1.</summary>
    private static readonly int[] RowBits42 = { 6, 5, 4, 3, 2, 1, 0 };
    private static readonly int[] RowBits32ii = { 6, 5, 0, 3, 4, 2, 1 };

    /// <summary>The scanner masks for one key: which gate (0 is column 6)
    /// carries its row and which return bit. The first key of row 7 has
    /// its own gate and bit.</summary>
    public static (int Gate, int ReturnBit)? Position(int row, int column, bool hp32sii)
    {
        // Rows outside 1–7 and columns beyond a row's key count give null.
        if (row < 1 || row > 7) return null;
        int b = (hp32sii ? RowBits32ii : RowBits42)[row - 1];
        switch (row)
        {
            // The gate counts from the right: column 6 is gate 0, column 1 gate 5.
            case 1: case 2: if (column > 6) return null; return (6 - column, 1 << b);
            case 3: if (column > 5) return null; return (5 - column, 1 << b);
            default:
                // Row 7's first key, EXIT (71), uses bit 15, which ScanKeyboard reads without any
                // OUT line; the first key of rows 4–6 is on gate 5.
                if (column == 1) return row == 7 ? (0, 1 << 15) : (5, 1 << b);
                if (column > 5) return null;
                return (5 - column, 1 << b);
        }
    }

    // Calculator-generic keys: ESC/DEL map to the model's cancel key, and
    // the cursor keys vanish on models without them.

    private static bool IsBusiness(CalculatorModel m) =>
        m == CalculatorModel.Hp27s || m == CalculatorModel.Hp17b || m == CalculatorModel.Hp17bii;

    /// <summary>
    /// The business models cancel with key 26 and delete with EXIT.
    /// </summary>
    public static int EscapeKey(CalculatorModel model) => IsBusiness(model) ? 26 : Exit;
    public static int DeleteKey(CalculatorModel model) => IsBusiness(model) ? Exit : Back;
    public static int? UpKey(CalculatorModel model) =>
        model == CalculatorModel.Hp32s || model == CalculatorModel.Hp32sii || model == CalculatorModel.Hp10b
            ? null : Up;
    public static int? DownKey(CalculatorModel model) =>
        model == CalculatorModel.Hp32sii || model == CalculatorModel.Hp10b ? null : Down;

    /// <summary>The key for a typed character on the given model, or
    /// null when the model has none.</summary>
    public static int? KeyForChar(CalculatorModel model, char c)
    {
        bool business = IsBusiness(model);
        // Checked before the business switch, so only the 17B and 17BII take '%' here, not the
        // 27S.
        if ((model == CalculatorModel.Hp17b || model == CalculatorModel.Hp17bii) && c == '%') return 23;
        // Characters not listed fall through to the common table below.
        if (business) switch (c)
        {
            case ' ': case '=': return 74;
            case 'c': return 32; case '(': return 33; case ')': return 34;
            case 'e': case 'x': return null;
        }
        if (model == CalculatorModel.Hp32s && c == 'x') return Up;
        if (model == CalculatorModel.Hp32sii) switch (c)
        {
            case 'f': return Down;
            case 'g': return 61;
            default: if (c == 'x') return Up; break;
        }
        if (model == CalculatorModel.Hp10b) switch (c)
        {
            case ' ': case '=': return 74;
            case '%': return 21;
            case 'c': return Up;
            case 'k': return Down;
            case 'e': case 's': case 'x': return null;
        }
        // Digits sit in columns 2–4 of rows 4–7, with 0 in row 7.
        return c switch
        {
            '7' => 42, '8' => 43, '9' => 44, '/' => 45,
            '4' => 52, '5' => 53, '6' => 54, '*' => 55,
            '1' => 62, '2' => 63, '3' => 64, '-' => 65,
            '0' => 72, '.' or ',' => 73, ' ' => 74, '+' => 75,
            'e' => 34, 'c' => 33, 'f' => 61,
            'x' => 16, 's' => 21, 'r' => 22,
            _ => null,
        };
    }
}
