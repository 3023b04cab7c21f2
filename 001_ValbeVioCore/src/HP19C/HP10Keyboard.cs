/*
 * Describes the HP-10 keypad: 24 keys, each with a label, a code from 1 to 24 and a rectangle on
 * the picture. It also maps PC characters to key labels, turns a key code into an HP10.Key by way
 * of its label, and places the power and print-mode knobs at stops on the photo.
 * HP10Calculator.KeyDown uses Function to turn a pressed code into a key for the core.
 */
using System.Drawing;
using ValbeVio.Woodstock;
namespace ValbeVio.HP19C;
//The HP-10 keyboard
public static class HP10Keyboard
{
    /// <summary>
    /// Shorthand that builds a Key with its rectangle from x, y, width and height.
    /// </summary>
    private static Key K(string label, byte code, float x, float y, float w, float h) => new(label, code, new RectangleF(x, y, w, h));

    public static readonly IReadOnlyList<Key> Keys =
    [
        K("⇧",   1,  46, 380, 47, 38), K("M+",  2, 114, 380, 46, 38), K("M−",  3, 181, 380, 47, 38),
        K("MR",  4, 249, 380, 47, 38), K("CE",  5, 316, 380, 47, 38), K("f",   6,  46, 441, 47, 38),
        K("%",   7, 114, 441, 47, 38), K("÷",   8, 181, 441, 47, 38), K("×",   9, 249, 441, 46, 38),
        K("S",  10, 316, 441, 47, 38), K("7",  11,  49, 504, 59, 36), K("8",  12, 134, 504, 58, 36),
        K("9",  13, 218, 504, 59, 36), K("T",  14, 301, 502, 61, 38), K("4",  15,  49, 565, 59, 36),
        K("5",  16, 134, 565, 59, 36), K("6",  17, 218, 565, 59, 36), K("−",  18, 301, 564, 61, 37),
        K("1",  19,  49, 627, 59, 36), K("2",  20, 134, 627, 59, 36), K("3",  21, 218, 627, 59, 36),
        K("+=", 22, 301, 624, 61, 99), K("0",  23,  49, 688, 143, 35), K(".", 24, 219, 688, 57, 35),
    ];
    
    /// <summary>
    /// Both ',' and '.' give the decimal point, and both '+' and '=' give the combined "+=" key;
    /// Find turns a label into its Key and code.
    /// </summary>
    public static readonly IReadOnlyDictionary<char, string> Characters = new Dictionary<char, string>
    {
        ['0'] = "0", ['1'] = "1", ['2'] = "2", ['3'] = "3", ['4'] = "4", ['5'] = "5", ['6'] = "6", ['7'] = "7", ['8'] = "8", ['9'] = "9",
        ['.'] = ".", [','] = ".", ['+'] = "+=", ['='] = "+=", ['-'] = "−", ['*'] = "×", ['/'] = "÷", ['%'] = "%", ['s'] = "S", ['t'] = "T",
        ['m'] = "M+", ['n'] = "M−", ['r'] = "MR", ['f'] = "f", ['p'] = "⇧",
    };
    
    /// <summary>
    /// Returns null when no key has that label.
    /// </summary>
    public static Key? Find(string label) => Keys.FirstOrDefault(k => k.Label == label);
    
    // The HP-10's key codes are the simulation's own, so no translation table is needed.
    public static HP10.Key? Function(byte code)
    {
        // An unknown code, such as 0 or 25, has no label and gives null.
        string? label = Keys.FirstOrDefault(k => k.Code == code)?.Label;
        if (label == null) 
        {
            return null;
        }
        // Only the ten digit labels parse, e.g. code 16 is "5" and becomes DigitKey(5); the other
        // symbol labels fall through to the switch.
        if (int.TryParse(label, out int digit)) 
        { 
            return HP10.Key.DigitKey(digit);
        }
        HP10.KeyKind? kind = label switch
        {
            "⇧" => HP10.KeyKind.PaperAdvance, 
            "M+" => HP10.KeyKind.MemoryPlus,
            "M−" => HP10.KeyKind.MemoryMinus, 
            "MR" => HP10.KeyKind.MemoryRecall, 
            "CE" => HP10.KeyKind.ClearEntry,
            "f" => HP10.KeyKind.Prefix, 
            "%" => HP10.KeyKind.Percent, 
            "÷" => HP10.KeyKind.Divide, 
            "×" => HP10.KeyKind.Times, 
            "S" => HP10.KeyKind.Subtotal, 
            "T" => HP10.KeyKind.Total,
            "−" => HP10.KeyKind.Minus, 
            "+=" => HP10.KeyKind.Plus, 
            "." => HP10.KeyKind.Point, 
            _ => null,
        };
        if (kind is not HP10.KeyKind effective) 
        { 
            return null;
        }
        return HP10.Key.Of(effective);
    }
    
    // The power switch and the printer-mode lever on the photographed machine, as stops along the way they are pushed.
    public static float PowerKnobX(HP10Power position) => Photo.PowerKnobX(position == HP10Power.Off ? PowerSwitch.Off : PowerSwitch.Run);
    public static float ModeKnobX(HP10PrintMode mode)
    {
        // Display uses the Man stop, All uses Trace and every other mode uses Norm.
        PrinterMode printer = mode switch { HP10PrintMode.Display => PrinterMode.Man, HP10PrintMode.All => PrinterMode.Trace, _ => PrinterMode.Norm };
        return Photo.PrinterKnobX(printer);
    }
}
