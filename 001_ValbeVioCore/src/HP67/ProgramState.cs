/*
 * Holds optional angle, display and flag settings that Parse reads from split words and Lines
 * writes back in the same forms, emitting only the settings that are set.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValbeVio.HP67
{
    public sealed class ProgramState
    {
        public enum AngleMode { Deg, Rad, Grd }
        public enum FormatMode { Fix, Sci, Eng }

        public AngleMode? Angle { get; set; }
        public (FormatMode Mode, int Digits)? Display { get; set; }
        public bool[] Flags { get; set; }

        public bool Parse(string[] words)
        {
            // Words must hold at least one element, or this index throws.
            string w0 = words[0].ToUpperInvariant();
            // The name check stops numeric words such as "1" from passing, since Enum.TryParse
            // accepts integer strings.
            if (words.Length == 1 && System.Enum.TryParse(w0, true, out AngleMode a) && (w0 == "DEG" || w0 == "RAD" || w0 == "GRD"))
            {
                Angle = a;
                return true;
            }
            // "FIX 4" sets Display to (Fix, 4), and digits outside 0 to 9 are rejected.
            if (words.Length == 2 && (w0 == "FIX" || w0 == "SCI" || w0 == "ENG") && int.TryParse(words[1], out int d) && d >= 0 && d <= 9)
            {
                Display = (System.Enum.Parse<FormatMode>(w0, true), d);
                return true;
            }
            if (w0 == "F" && words.Length == 5)
            {
                // Any of the four words after F that is not exactly "1" or "0" fails the whole
                // line and leaves Flags unchanged.
                var flags = words.Skip(1).Select(w => w switch { "1" => true, "0" => (bool?)false, _ => null }).ToList();
                if (flags.Any(v => !v.HasValue))
                    return false;
                Flags = flags.Select(v => v.Value).ToArray();
                return true;
            }
            return false;
        }

        public IEnumerable<string> Lines
        {
            get
            {
                if (Angle is { } a)
                    yield return a.ToString().ToUpperInvariant();
                if (Display is (var m, var d))
                    yield return $"{m.ToString().ToUpperInvariant()} {d}";
                if (Flags is { } f)
                    yield return "F " + string.Join(' ', f.Select(v => v ? "1" : "0"));
            }
        }
    }
}
