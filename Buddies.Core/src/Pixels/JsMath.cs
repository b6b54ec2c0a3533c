using System;
using System.Globalization;
using System.Numerics;

namespace Buddies.Core.Pixels
{
    /// <summary>
    /// JavaScript numeric semantics for the pixel-hex reproduction.
    /// </summary>
    public static class JsMath
    {
        /// <summary>Math.imul — C#'s native int multiply already wraps 32-bit two's complement.</summary>
        public static int Imul(int a, int b) { return unchecked(a * b); }
        /// <summary>Unsigned variant — C#'s native uint multiply also wraps mod 2^32.</summary>
        public static uint Imul(uint a, uint b) { return unchecked(a * b); }

        /// <summary>Truncate toward zero, then wrap to a signed 32-bit value.</summary>
        public static int ToInt32(double x)
        {
            // Going through long keeps the low 32 bits, like JS ToInt32, for values within long
            // range; a direct int cast would not wrap.
            return unchecked((int)(long)Math.Truncate(x));
        }

        /// <summary>Unsigned reinterpretation of <see cref="ToInt32"/> — Mulberry32 state is uint32.</summary>
        public static uint ToUint32(double x) { return unchecked((uint)ToInt32(x)); }

        /// <summary>JS Math.round — half rounds toward +Infinity (.5 ties up, including negatives).</summary>
        public static double Round(double x)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return x;
            double fl = Math.Floor(x);
            // Example: -2.5 becomes -2 and 2.5 becomes 3, unlike Math.Round's to-even default.
            return (x - fl >= 0.5) ? fl + 1 : fl;
        }

        /// <summary>Math.round returning an integer.</summary>
        public static int RoundInt(double x) { return (int)Round(x); }

        /// <summary>Math.floor returning an integer.</summary>
        public static int FloorInt(double x) { return (int)Math.Floor(x); }

        /// <summary>JS toFixed(2).</summary>
        public static double ToFixed2(double x) { return ToFixed(x, 2); }

        /// <summary>
        /// JS Number.prototype.toFixed(digits) — exact decimal semantics. Binary doubles
        /// have finite decimal expansions, so round the exact expansion half-up instead of
        /// using .NET's round-to-even formatting.
        /// </summary>
        public static double ToFixed(double x, int digits)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return x;
            if (x == 0) return 0;
            bool neg = x < 0;
            long bits = BitConverter.DoubleToInt64Bits(Math.Abs(x));
            int expBits = (int)((bits >> 52) & 0x7FF);
            long mant = bits & 0xFFFFFFFFFFFFFL;
            // Subnormals use exponent 1 with no implicit bit, per IEEE 754.
            if (expBits == 0) expBits = 1;            // subnormal
            else mant |= 1L << 52;
            int exp = expBits - 1023 - 52;
            BigInteger num = mant * BigInteger.Pow(10, digits);
            BigInteger den = BigInteger.One;
            if (exp > 0) num <<= exp;
            else den <<= -exp;
            // The value times 10^digits equals num/den exactly; a remainder of at least half
            // rounds up.
            BigInteger q = BigInteger.DivRem(num, den, out BigInteger rem);
            if (rem * 2 >= den) q += 1;
            // The quotient goes back to double, so the result is only the nearest double to the
            // rounded decimal.
            double r = (double)q / (double)BigInteger.Pow(10, digits);
            return neg ? -r : r;
        }

        /// <summary>
        /// JS <c>x.toFixed(digits)</c> as a string. Rounding follows
        /// <see cref="ToFixed"/> (half-up at the last kept digit), so a value built
        /// from an exact 0.5 tie (e.g. 1.15) prints half-up, not .NET's half-even.
        /// </summary>
        public static string ToFixedString(double x, int digits)
        {
            return ToFixed(x, digits).ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>Parse a single hex char (case-insensitive) to 0–15, or -1.</summary>
        public static int HexNibble(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// parseInt(s, 16) — leading valid hex digits, case-insensitive; no 0x prefix
        /// stripping beyond what callers do themselves.
        /// </summary>
        public static int HexInt(string s)
        {
            int v = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int n = HexNibble(s[i]);
                if (n < 0) break;
                // With more than 7 hex digits v overflows; callers here pass at most 6 digits.
                v = v * 16 + n;
            }
            return v;
        }

        /// <summary>31× string hash: h = ((h &lt;&lt; 5) − h + charCode) | 0.</summary>
        public static uint Hash31(string s)
        {
            int h = 0;
            for (int i = 0; i < s.Length; i++)
                h = unchecked((h << 5) - h + (int)s[i]);
            return unchecked((uint)h);
        }

        /// <summary>
        /// FNV-1a over each UTF-16 char: h = imul(h ^ low, 16777619); h = imul(h ^ high, 16777619).
        /// </summary>
        public static uint Fnv1a32(string s)
        {
            uint h = 0x811c9dc5;
            for (int i = 0; i < s.Length; i++)
            {
                // Each char is hashed as its low byte then its high byte, so ASCII text gives
                // different values from a byte-wise FNV.
                h ^= (byte)(s[i] & 0xff);
                h = unchecked(h * 0x01000193);
                h ^= (byte)(s[i] >> 8);
                h = unchecked(h * 0x01000193);
            }
            return h;
        }

        /// <summary>
        /// 31× accumulation of up to 8 nibbles of the normalised hex, starting at offset
        /// and stopping at 64.
        /// </summary>
        public static uint SeedInt(string hex, int offset)
        {
            string ck = Entity.NormHex(hex);
            int h = 0;
            // Offsets near 64 use fewer nibbles, e.g. offset 60 reads only 4.
            for (int i = offset; i < offset + 8 && i < 64; i++)
                h = unchecked((h << 5) - h + HexNibble(ck[i]));
            return unchecked((uint)h);
        }

        /// <summary>Lowercase hex, padded to at least two digits.</summary>
        public static string Hex2(int v) { return v.ToString("x2", CultureInfo.InvariantCulture); }
    }
}
