using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValbeVio.Voyager
{
    /// <summary>
    /// A decimal number as the calculator holds it in a register:
    /// 
    ///     a sign (negative flag)
    ///     a 10 digit mantissa
    ///     an exponent
    /// 
    /// The mantissa is normalised so its leading digit is non-zero, meaning
    /// every number has exactly one representation. Results are rounded to ten digits.
    /// </summary>
    public struct Num : IEquatable<Num>, IComparable<Num>
    {
        /// <summary>
        /// Ten nines: the largest mantissa, and the one an overflowing Make returns.
        /// </summary>
        public const ulong MaxMantissa = 9_999_999_999UL;

        /// <summary>
        /// Records whether Make() returned the maximum value because a result
        /// was too large to represent.
        /// </summary>
        public static bool Overflow = false;

        /// <summary>
        /// Zero is always reported as positive.
        /// </summary>
        public bool Negative { get; set; }

        /// <summary>
        /// As many as 10 digits; a legal value has the form m.mmmmmmmmm
        /// </summary>
        public ulong Mantissa { get; set; }

        /// <summary>
        /// Where the decimal point falls for a legal value. Range -99 .. 99.
        /// </summary>
        public int Exponent { get; set; }

        public Num( bool negative, ulong mantissa, int exponent )
        {
            Negative = negative;
            Mantissa = mantissa;
            Exponent = exponent;
        }

        [JsonIgnore]
        public readonly bool IsZero => Mantissa == 0;

        /// <summary>
        /// Counts decimal digits, at least 1 (so 0 counts as one) and at most 20, the width of a
        /// ulong. Example: 12345 gives 5.
        /// </summary>
        public static int DigitCount( ulong v )
        {
            int Result = 1;
            while (Result < 20 && v >= Pow10[Result])
            {
                Result++;
            }

            return Result;
        }

        public static readonly Num Zero = new();

        public static readonly Num Max = new( false, MaxMantissa, 99 );

        public static readonly Num Pi = new( false, 3141592654, 0 );

        /// <summary>
        /// Holds 10^0 to 10^19. 10^19 is the largest power of ten a ulong holds.
        /// </summary>
        public static readonly ulong[] Pow10 = Enumerable.Range( 0, 20 )
            .Select( i =>
            {
                ulong p = 1;
                for (int j = 0; j < i; j++)
                {
                    p *= 10;
                }

                return p;
            } )
            .ToArray();

        /// <summary>
        /// Build a number from a magnitude taken from an intermediate result. Overflow
        /// is set if the value is too big to represent.
        ///
        ///   Value x 10^Scale
        /// </summary>
        public static Num Make( bool negative, ulong value, int scale )
        {
            // A zero magnitude always gives positive Zero, whatever sign is asked for.
            if (value == 0)
            {
                return Zero;
            }

            ulong v = value;
            int e = scale;

            // The calculator only keeps ten digits, so round.
            int digits = DigitCount( v );
            if (digits > 10)
            {
                ulong drop = Pow10[digits - 10];
                ulong extra = v % drop;
                v /= drop;
                // Rounds half up in magnitude without computing 2 × extra, which could overflow.
                // Example: 12345678915 has 11 digits, so drop is 10 and extra 5; v becomes
                // 1234567892 and e rises by 1.
                if (extra >= drop - extra)
                {
                    v++;
                }

                e += digits - 10;
                // Example: 99999999995 rounds to 10000000000, which is cut back to 1000000000 with
                // e one higher.
                if (v > MaxMantissa)
                {
                    v /= 10; // rounding spilled into an 11th digit
                    e++;
                }
            }
            else if (digits < 10)
            {
                // Example: value 5, scale 0 becomes 5000000000 with e −9.
                v *= Pow10[10 - digits]; // normalise so it's m.mmmmmmmmm form
                e -= 10 - digits;
            }

            // e is the power of the mantissa's last digit, so adding 9 gives the power of its
            // leading digit. 5000000000 with e −9 gives exponent 0.
            int adjusted = e + 9; // exponent of the 10 digit mantissa

            //Too large to represent - overflow!
            if (adjusted > 99)
            {
                // Make and Of only ever set Overflow, never clear it, so a caller must reset it
                // before the step it checks.
                Overflow = true;
                return new( negative, MaxMantissa, 99 );
            }

            // Too small to be stored at all; rounds to zero
            if (adjusted < -99)
            {
                return Zero;
            }

            return new( negative, v, adjusted );
        }

        /// <summary>
        /// Parse a value from a string.
        /// </summary>
        public static Num? Parse( string text )
        {
            // Accepts an optional leading sign, digits with at most one point, and an optional E
            // part with its own sign. Anything else, no digits at all, or an E without exponent
            // digits gives null.
            bool negative = false;
            ulong mantissa = 0;
            int digits = 0;
            int fraction = 0;
            bool point = false;
            bool sawDigits = false;
            bool inEntry = false;
            bool entryDigits = false;
            bool entryNegative = false;
            int entryValue = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A sign counts here only as the first character. Elsewhere it is only taken right
                // after E.
                if (i == 0 && (c == '-' || c == '+'))
                {
                    negative = c == '-';
                    continue;
                }

                switch (c)
                {
                    case >= '0' and <= '9':
                    {
                        ulong d = (uint)(c - '0');
                        if (inEntry) // exponent digits
                        {
                            entryValue = Math.Min( entryValue * 10 + (int)d, 9999 ); // keeps Make()'s range check working, regardless of precision
                            entryDigits = true;
                            continue;
                        }

                        sawDigits = true;
                        // Example: for "0.005" the two zeros after the point take fraction to −2
                        // and the 5 takes it to −3, giving Make(5, −3).
                        if (mantissa == 0 && d == 0)
                        {
                            if (point)
                            {
                                fraction--;
                            }

                            continue; // leading zeros are dropped, handled by Make()
                        }

                        // Digits past the 19th, which could overflow the ulong, are truncated.
                        // Before the point each still raises the scale by one; after it they are
                        // ignored.
                        if (digits < 19) // further digits are dropped, only their place is kept
                        {
                            mantissa = mantissa * 10 + d;
                            digits++;
                            if (point)
                            {
                                fraction--;
                            }
                        }
                        else if (!point)
                        {
                            fraction++;
                        }

                        continue;
                    }

                    case '-' or '+':
                        if (!inEntry || entryDigits)
                        {
                            return null;
                        }

                        entryNegative = c == '-';
                        continue;
                    case '.' when !(point || inEntry):
                        point = true;
                        continue;
                    case 'E' or 'e' when sawDigits && !inEntry:
                        inEntry = true;
                        continue;
                }

                return null;
            }

            return !sawDigits || inEntry && !entryDigits
                ? null
                : Make( negative, mantissa, fraction + ( entryNegative ? -entryValue : entryValue ) );
        }

        /// <summary>
        /// Approximate value for display only.
        /// </summary>
        [JsonIgnore]
        public readonly double Double =>
            IsZero ? 0 : double.Parse( (Negative ? "-" : "") + $"{Mantissa}e{Exponent - 9}", CultureInfo.InvariantCulture );

        /// <summary>
        /// Digit at a place, places measured from the decimal point 
        /// </summary>
        public readonly char DigitAtPlace( int place ) => MantissaDigit( Exponent - place );

        /// <summary>
        /// Digit at mantissa position 0 to 9, 0 being the leading digit
        /// </summary>
        public readonly char MantissaDigit( int index ) =>
            IsZero || index < 0 || index >= 10
                ? '0'
                : Mantissa.ToString( CultureInfo.InvariantCulture )[index];

        /// <summary>
        /// With Exponent 9 or more, all ten digits sit left of the point. Otherwise the 9 −
        /// Exponent digits after it must be zero. Example: 15 is mantissa 1500000000, exponent 1,
        /// and 1500000000 % 10^8 is 0.
        /// </summary>
        [JsonIgnore]
        public readonly bool IsInteger =>
            IsZero || Exponent >= 9 || Exponent >= 0 && Mantissa % Pow10[9 - Exponent] == 0;

        /// <summary>
        /// Truncates toward zero and keeps the sign: −2.7 gives −2, and any magnitude below 1 gives
        /// Zero.
        /// </summary>
        [JsonIgnore]
        public readonly Num IntegerPart =>
            IsZero || Exponent >= 9
                ? this
                : Exponent < 0
                    ? Zero
                    : Make( Negative, Mantissa / Pow10[9 - Exponent] * Pow10[9 - Exponent], Exponent - 9 );

        /// <summary>
        /// Keeps the number's sign: −2.7 gives −0.7.
        /// </summary>
        [JsonIgnore]
        public readonly Num FractionalPart =>
            IsZero || Exponent >= 9
                ? Zero
                : Exponent < 0
                    ? this
                    : Make( Negative, Mantissa % Pow10[9 - Exponent], Exponent - 9 );

        /// <summary>
        /// keep is how many leading mantissa digits survive; it may be 0 and still round up.
        /// Example: 2.345 to 2 decimals keeps 3, and q 234 with r 5000000 rounds to 235, giving
        /// 2.35. Likewise 0.6 to 0 decimals keeps none and rounds to 1.
        /// </summary>
        public readonly Num RoundedDecimals( int decimals )
        {
            int keep = Exponent + 1 + decimals;
            if (IsZero || keep >= 10)
            {
                return this;
            }

            if (keep < 0)
            {
                return Zero;
            }

            ulong divisor = Pow10[10 - keep];
            ulong q = Mantissa / divisor;
            ulong r = Mantissa % divisor;
            if (r >= divisor - r)
            {
                q++;
            }

            return Make( Negative, q, Exponent - 9 + 10 - keep );
        }

        /// <summary>
        /// Example: 12345 (exponent 4) to 3 significant digits is 2 − 4 = −2 decimals, giving
        /// 12300.
        /// </summary>
        public readonly Num RoundedSignificant( int significant ) => RoundedDecimals( significant - 1 - Exponent );

        /// <summary>
        /// Negating zero returns it unchanged, so zero stays positive.
        /// </summary>
        public static Num operator -( Num a ) =>
            a.IsZero
                ? a
                : new( !a.Negative, a.Mantissa, a.Exponent );

        [JsonIgnore]
        public readonly Num Magnitude => new( false, Mantissa, Exponent );

        public static Num operator +( Num a, Num b )
        {
            if (a.IsZero)
            {
                return b;
            }

            if (b.IsZero)
            {
                return a;
            }

            Num big = a;
            Num small = b;
            // Orders by magnitude. Comparing exponents first is only correct because mantissas are
            // normalised. big is then never the smaller, so a1 − b1 below cannot wrap.
            if (small.Exponent > big.Exponent || small.Exponent == big.Exponent && small.Mantissa > big.Mantissa)
            {
                (big, small) = (small, big);
            }

            int diff = big.Exponent - small.Exponent;
            if (diff > 11)
            {
                return big; // can't affect the ten digit result
            }

            // Align on the exponent, with eight guard digits.
            ulong a1 = big.Mantissa * Pow10[8];
            // A mantissa times 10^8 stays below 10^18, so the sum fits a ulong. Past eight places
            // the small operand loses its low digits instead. Example: 1 + 0.5 gives a1 10^17 and
            // b1 5 × 10^16.
            ulong b1 = diff <= 8
                ? small.Mantissa * Pow10[8 - diff]
                : small.Mantissa / Pow10[diff - 8];

            // a1 is the value times 10^(17 − Exponent), hence this scale. Equal magnitudes of
            // opposite sign give 0 and so positive Zero.
            int scale = big.Exponent - 17;
            return big.Negative == small.Negative ? Make( big.Negative, a1 + b1, scale ) : Make( big.Negative, a1 - b1, scale );
        }

        public static Num operator -( Num a, Num b ) => a + -b;

        public static Num operator *( Num a, Num b )
        {
            if (a.IsZero || b.IsZero)
            {
                return Zero;
            }

            // The product of two ten-digit mantissas can reach 10^20, past a ulong.
            System.Numerics.BigInteger p = (System.Numerics.BigInteger)a.Mantissa * b.Mantissa;

            //128 bit product scaled back to eleven digits with rounding
            ulong q = (ulong)( p / Pow10[9] );
            ulong r = (ulong)( p % Pow10[9] );
            // Only a ten-digit q is rounded here; an 11-digit q is left for Make to round.
            // Example: 2 × 3 is 6 × 10^18, so q is 6000000000 with scale −9, giving 6.
            if (q <= MaxMantissa && r >= Pow10[9] - r)
            {
                q++;
            }

            return Make( a.Negative != b.Negative, q, a.Exponent + b.Exponent - 9 );
        }

        public static Num operator /( Num a, Num b )
        {
            if (a.IsZero || b.IsZero)
            {
                return Zero;
            }

            // Scale the dividend so the quotient keeps ten digits plus a guard digit for rounding
            ulong q = (ulong)( (System.Numerics.BigInteger)a.Mantissa * Pow10[11] / b.Mantissa );

            // The mantissa ratio lies between 0.1 and 10, so q has 11 or 12 digits and Make rounds
            // it. The −11 undoes the scaling.
            return Make( a.Negative != b.Negative, q, a.Exponent - b.Exponent - 11 );
        }

        public readonly int CompareTo( Num b )
        {
            Num a = this;

            // Signs decide first. This and the zero case rely on zero never being negative.
            if (a.Negative != b.Negative)
            {
                return a.Negative ? -1 : 1;
            }

            int cmp;
            if (a.IsZero || b.IsZero)
            {
                cmp = a.IsZero ? b.IsZero ? 0 : -1 : 1;
            }
            else if (a.Exponent != b.Exponent)
            {
                cmp = a.Exponent < b.Exponent ? -1 : 1;
            }
            else
            {
                cmp = a.Mantissa == b.Mantissa ? 0 : a.Mantissa < b.Mantissa ? -1 : 1;
            }

            // For two negatives, the larger magnitude is the smaller number.
            return a.Negative ? -cmp : cmp;
        }

        public static bool operator <( Num a, Num b ) => a.CompareTo( b ) < 0;

        public static bool operator >( Num a, Num b ) => a.CompareTo( b ) > 0;

        public static bool operator <=( Num a, Num b ) => a.CompareTo( b ) <= 0;

        public static bool operator >=( Num a, Num b ) => a.CompareTo( b ) >= 0;

        public static bool operator ==( Num a, Num b ) => a.Equals( b );

        public static bool operator !=( Num a, Num b ) => !a.Equals( b );

        /// <summary>
        /// Field-by-field comparison is exact equality only because each value has one
        /// representation.
        /// </summary>
        public readonly bool Equals( Num other ) =>
            Negative == other.Negative
            && Mantissa == other.Mantissa
            && Exponent == other.Exponent;

        public override readonly bool Equals( object? obj ) => obj is Num other && Equals( other );

        public override readonly int GetHashCode() => ( Negative, Mantissa, Exponent ).GetHashCode();

        /// <summary>
        /// Widening to long first lets int.MinValue be negated.
        /// </summary>
        public static Num Of( int value ) => Make( value < 0, (ulong)Math.Abs( (long)value ), 0 );

        public static Num Of( double value )
        {
            if (double.IsNaN( value ))
            {
                return Zero;
            }

            if (double.IsInfinity( value ))
            {
                Overflow = true;
                return value < 0 ? -Max : Max;
            }

            // The "R" text is parsed rather than converted, so the binary value rounds to ten
            // decimal digits. 1e100 arrives as "1E+100" and overflows in Make.
            return Parse( value.ToString( "R", CultureInfo.InvariantCulture ) ) ?? Zero;
        }
    }
}
