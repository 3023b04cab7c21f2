/*
 * Holds fixed faceplate-photo dimensions and computes where a model's LED digits sit on the photo
 * for a chosen display style. Led reads only the model's LED fields and returns an LEDLayout; the
 * other members are constants.
 */
using System.Drawing;
using ValbeVio.Woodstock;

namespace ValbeVio.Classic;

public static class Photo
{
    /// <summary>Where the LED digits are drawn on the faceplate photo.</summary>
    public static LEDLayout Led(DisplayStyle style, CalculatorModel model)
    {
        var pitch = model.LedPitch;
        float digitHeight, digitWidth, gap, top;
        if (style == DisplayStyle.Original)
        {
            // For Hp35 the digit height is 10 and the width is min(9.2, 10.5) = 9.2, which leaves
            // a space of 15 − 9.2 = 5.8 between digits.
            digitHeight = model.LedDigitBottom - model.LedDigitTop;
            digitWidth = Math.Min(digitHeight * 0.92f, pitch * 0.7f);
            gap = 0.12f;
            top = model.LedDigitTop;
        }
        else
        {
            // For Hp35 the height is min(23.65, 22) = 22, and the top is 26 + 21.5 − 11 = 36.5.
            digitHeight = Math.Min(model.LedWindow.Height * 0.55f, 22);
            digitWidth = pitch * 0.75f;
            gap = 0.15f;
            top = model.LedWindow.Y + model.LedWindow.Height / 2 - digitHeight / 2;
        }
        // For Hp35 in the original style: 9.2 × 0.784 / 2 + 0.6 ≈ 4.21, so the origin x is 44.85 −
        // 4.21 ≈ 40.64. Hp35b's original style starts from LedOriginalFirstCenter instead of its
        // own LedFirstCenter.
        var advance = digitWidth * (gap * 0.7f + 0.7f) / 2 + digitHeight * 0.06f;
        return new LEDLayout(
            new PointF((style == DisplayStyle.Original ? (model.LedOriginalFirstCenter ?? model.LedFirstCenter) : model.LedFirstCenter) - advance, top),
            new SizeF(digitWidth, digitHeight), pitch - digitWidth, gap, style == DisplayStyle.Original, false, true, false);
    }

    /// <summary>The size of the faceplate photo.</summary>
    public static readonly SizeF Size = new(304, 560);
    /// <summary>
    /// Wider than Size; Hp65's card area extends to x = 327.
    /// </summary>
    public static readonly SizeF Hp65Size = new(329, 560);
    public static readonly PointF Inset = new(0, 0);

    /// <summary>Every key under the faceplate: rows 0–2 have five keys, rows 3 and up four.</summary>
    public static readonly IReadOnlyList<KeyID> AllKeys = Enumerable.Range(0, 8).SelectMany(row => Enumerable.Range(0, row < 3 ? 5 : 4).Select(column => new KeyID(row, column))).ToList();

    public const double MacScale = 1.3;
    public const float KeyTravel = 2.5f;
}
