using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Exact fixed-point arithmetic: a number is a <see cref = "long" />
    /// whose low 30 bits are the fraction (value = stored / 2^30), and on top of
    /// that a handful of transcendental functions (log2, exp, pow, tanh, the
    /// soft bound) each computed only by integer multiplication, addition and
    /// shifts from compiled-in constants, so they are exact and give the same
    /// result on every machine.
    /// </summary>
    public static class ExactMath
    {
        /// <summary>
        /// Fixed-point fraction bits: a stored long is value * 2^30 (Q30), with
        /// head-room below the sign bit for the intermediate (Q60) products.
        /// </summary>
        public const int F = 30;
        public const long ONE = 1L << F; //1073741824
        public const long HALF = 1L << (F - 1);
        public const long MASK = (1L << F) - 1;
        private const long MASK30 = (1L << F) - 1;

        /// <summary>
        /// Integer division whose quotient is rounded toward negative infinity.
        /// </summary>
        public static long FloorDiv(long n, long d)
        {
            if (d == 0L) {
                throw new DivideByZeroException("ExactMath.FloorDiv by zero");
            }
            long q = n / d;
            long r = n - q * d;
            // C# division truncates toward zero. When the remainder's sign differs from the
            // divisor's, one is subtracted to reach the floor. For example, FloorDiv(-7, 2) is -4.
            if (r != 0L && (r < 0L) != (d < 0L)) {
                q--;
            }
            return q;
        }

        public static long DivRound(long n, long d)
        {
            if (d < 0L) {
                n = checked(-n);
                d = checked(-d);
            }
            long q = FloorDiv(n, d);
            long r = n - q * d;
            // After the sign flip d is positive, so ties round up. For example, DivRound(5, 2) is
            // 3 and DivRound(-5, 2) is -2.
            if (checked(2L * r) >= d) {
                q++;
            }
            return q;
        }

        public static long Of(long n)
        {
            return checked(n * ONE);
        }

        public static long Ratio(long num, long den)
        {
            return Div(num, den);
        }

        public static int RoundInt(long x)
        {
            // Adds a half before the arithmetic shift, so ties round up. For example, -0.5 gives
            // 0.
            return checked((int)(x + HALF >> F));
        }

        public static long FloorInt(long x)
        {
            // An arithmetic shift floors negative values too.
            return x >> F;
        }

        /// <summary>
        /// x scaled by num/den, rounded to nearest.
        /// </summary>
        public static long Frac(long x, long num, long den)
        {
            return DivRound(checked(x * num), den);
        }

        public static long Min(long a, long b)
        {
            return a < b ? a : b;
        }

        public static long Max(long a, long b)
        {
            return a > b ? a : b;
        }

        public static long Abs(long a)
        {
            return a >= 0L ? a : checked(-a);
        }

        public static long Mul(long a, long b)
        {
            long hi = a >> F;
            long lo = a & (MASK);
            long hi2 = b >> F;
            long lo2 = b & (MASK);
            long ll = lo * lo2;
            // Splits each operand into integer and 30-bit fraction parts. Only the fraction times
            // fraction product needs rescaling, rounded by adding HALF before shifting right by
            // 30.
            return checked(hi * hi2 * ONE + hi * lo2 + lo * hi2 + (ll + HALF >> F));
        }

        /// <summary>
        /// a / b in Q30, rounding to nearest.
        /// </summary>
        public static long Div(long a, long b)
        {
            if (b == 0L) {
                throw new DivideByZeroException("ExactMath.Div by zero");
            }
            if (b < 0L) {
                a = checked(-a);
                b = checked(-b);
            }
            long q = FloorDiv(a, b);
            long r = a - q * b;
            // Long division with two rounds of 15 bits each, giving the 30 fractional bits.
            // Multiplying by 32768 instead of 2^30 at once keeps r * 32768 within range whenever b
            // fits in 49 bits.
            for (int i = 0; i < 2; i++) {
                r = checked(r * 32768L);
                long d = FloorDiv(r, b);
                r -= d * b;
                q = checked(q * 32768L + d);
            }
            // Rounds half up on the remainder. Because b has been made positive, this means ties
            // go toward positive infinity.
            if (checked(2L * r) >= b) {
                q = checked(q + 1L);
            }
            return q;
        }

        /// <summary>
        /// EXP2_TAB[i - 1] is 2^(2^-i) in Q60.
        /// </summary>
        private static readonly long[] EXP2_TAB = {
        1630477228166597777L, 1371062456318104878L, 1257269815929830109L, 1203965700457697123L,
        1178167198179750971L, 1165475996665667822L, 1159181754367685998L, 1156047391917129430L,
        1154483390303177194L, 1153702183144312517L, 1153311777820267002L, 1153116624702523244L,
        1153019060527275927L, 1152970281535252809L, 1152945892813103188L, 1152933698645489088L,
        1152927601610046619L, 1152924553104416455L, 1152923028854624131L, 1152922266730483658L,
        1152921885668602343L, 1152921695137708916L, 1152921599872274010L, 1152921552239559509L,
        1152921528423202997L, 1152921516515024925L, 1152921510560935935L, 1152921507583891452L,
        1152921506095369213L, 1152921505351108094L};

        public const long LOG2E = 1549082005L;
        private const long LOG2E_Q60 = 1663314137230540311L;
        private const long LOG2E_REST = -343736809L;
        private const long ONE60 = 1L << 2 * F;
        private const long TWO60 = ONE60 << 1;

        /// <summary>
        /// Product of two Q60 numbers, rounded to nearest.
        /// </summary>
        private static long MulQ60(long a, long b)
        {
            long ah = a >> F;
            long al = a & MASK;
            long bh = b >> F;
            long bl = b & MASK;
            long hh = ah * bh;
            long cross = ah * bl + al * bh;
            long ll = al * bl;
            long hi = cross >> F;
            // The low 30 bits of the cross sum are raised to Q60 weight, so they can carry into
            // the result together with the low product.
            long lo = (cross & MASK) << F;
            // Adding 2^59 before the shift rounds to nearest.
            long low = lo + ll + (1L << 2 * F - 1);
            return checked(hh + hi + (low >> 2 * F));
        }

        /// <summary>
        /// log2 x in Q30 for x in Q30, x &gt; 0: the integer part from the highest
        /// set bit, then one fractional bit per squaring of the mantissa.
        /// </summary>
        public static long Log2(long x)
        {
            if (x <= 0L) {
                throw new ArgumentOutOfRangeException("x", "ExactMath.Log2 of a non-positive number");
            }
            // Starts the scan at bit 62, the highest bit a positive long can hold.
            int e = 2 * F + 2;
            while ((x >> e & 1L) == 0L) {
                e--;
            }
            // Normalises the mantissa to Q60 in [1, 2): the highest set bit e lands at bit 60, so
            // the integer part of log2 is e - 30.
            long v = e <= 2 * F ? x << 2 * F - e : x >> e - 2 * F;
            long frac = 0L;
            // Each squaring doubles the exponent; a result at or above 2 is halved and contributes
            // a 1 bit. Two extra bits beyond 30 are produced and then rounded away below.
            for (int i = 0; i < F + 2; i++) {
                v = MulQ60(v, v);
                frac <<= 1;
                if (v >= TWO60) {
                    v >>= 1;
                    frac |= 1L;
                }
            }
            // Adding 2 before shifting right by 2 rounds the 32 fractional bits to 30.
            return checked(Of(e - F) + (frac + 2L >> 2));
        }

        /// <summary>
        /// 1/3 in Q30.
        /// </summary>
        public static readonly long ONE_THIRD = Ratio(1L, 3L);

        /// <summary>
        /// 2^y for y in Q30: the fraction bits select EXP2_TAB factors, the
        /// integer part (which may be negative) becomes a shift.
        /// </summary>
        public static long Exp2(long y)
        {
            long chi = y >> F;
            long cfr = y & MASK;
            // 2^32 in Q30 needs 62 bits, so the limit stays inside a long.
            if (chi >= 32L) {
                throw new System.OverflowException("ExactMath.Exp2 past 2^32");
            }
            long mant = ONE60;
            for (int i = 1; i <= F; i++) {
                if ((cfr >> F - i & 1L) != 0L) {
                    mant = MulQ60(mant, EXP2_TAB[i - 1]);
                }
            }
            // mant is Q60, so a shift of 30 - chi turns it into Q30 scaled by 2^chi. For example,
            // y = 0 gives a shift of 30 and mant 2^60 becomes ONE.
            long shift = 30L - chi;
            if (shift <= 0L) {
                return mant << checked((int)(0L - shift));
            }
            // Shifts past 62 would drop every bit of a mantissa below 2^61, so the result is 0.
            if (shift > 62L) {
                return 0L;
            }
            // Adding half of the shifted-out weight rounds to nearest.
            return mant + (1L << (int)(shift - 1L)) >> (int)shift;
        }

        /// <summary>
        /// exp x = 2^(x * log2 e), in Q30 in and out. x at or below -64
        /// gives 0.
        /// </summary>
        public static long Exp(long x)
        {
            // exp(-64) is below 2^-92, far under one Q30 step.
            if (x <= -Of(64L)) {
                return 0L;
            }
            // Multiplies x by log2 e in two parts: Mul by the Q30 constant, plus a correction term
            // from the remainder constant applied to x shifted down 10 bits and rounded by adding
            // 2^49 before the shift by 50.
            long y = checked(Mul(x, 1549082005L) + ((x >> 10) * -343736809L + (512L << 40) >> 50));
            return Exp2(y);
        }

        /// <summary>
        /// x^y = 2^(y * log2 x), both in Q30, x &gt;= 0. x exactly 0 with y &gt; 0
        /// is 0.
        /// </summary>
        public static long Pow(long x, long y)
        {
            // 0^y is only defined here for y > 0, because Log2 rejects 0.
            if (x == 0L) {
                if (y > 0L) {
                    return 0L;
                }
                throw new ArgumentOutOfRangeException("x", "ExactMath.Pow 0^y with y <= 0");
            }
            if (x < 0L) {
                throw new ArgumentOutOfRangeException("x", "ExactMath.Pow of a negative base");
            }
            return Exp2(Mul(y, Log2(x)));
        }

        /// <summary>
        /// The cube root in Q30: pow by 1/3.
        /// </summary>
        public static long Cbrt(long x)
        {
            // Cbrt returns 0 directly for 0. Negative input is passed on to Pow and throws there.
            if (x == 0L) {
                return 0L;
            }
            return Pow(x, ONE_THIRD);
        }

        /// <summary>
        /// tanh x = (1-e)/(1+e), e = exp(-2|x|): 0 at 0, odd, saturating;
        /// |x| &gt;= 16 is exact saturation (|tanh(16)-1| &lt; 2^-29).
        /// </summary>
        public static long Tanh(long x)
        {
            long ax = Abs(x);
            if (ax >= Of(16L)) {
                return x >= 0L ? ONE : -ONE;
            }
            // Uses only |x|, so e stays at or below 1 and the quotient stays in [0, 1).
            long e = Exp(checked(-2L * ax));
            long t = Div(ONE - e, ONE + e);
            return x >= 0L ? t : -t;
        }

        /// <summary>
        /// The boundary force: w = 1 - exp(-x).
        /// </summary>
        public static long SoftBound(long x)
        {
            return ONE - Exp(checked(0L - x));
        }

        /// <summary>
        /// Integer square root of n, rounded to nearest, by the bit-by-bit
        /// digit recurrence.
        /// </summary>
        private static long ISqrtRound(long n)
        {
            long rem = n;
            long q = 0L;
            long bit = ONE60;
            // Starts from the largest power of four not above n, the top digit pair of the
            // recurrence.
            while (bit > rem) {
                bit >>= 2;
            }
            while (bit != 0L) {
                if (rem >= q + bit) {
                    rem -= q + bit;
                    q = (q >> 1) + bit;
                } else {
                    q >>= 1;
                }
                bit >>= 2;
            }
            // If the remainder exceeds q, n is above q^2 + q, which is nearer (q+1)^2, so q rounds
            // up.
            if (rem > q) {
                q++;
            }
            return q;
        }

        /// <summary>
        /// Square root in Q30 (x &gt;= 0), with an even scaling that keeps the
        /// shifted value in 64-bit range.
        /// </summary>
        public static long Sqrt(long x)
        {
            if (x < 0L) {
                throw new ArgumentOutOfRangeException("x", "ExactMath.Sqrt of a negative number");
            }
            if (x == 0L) {
                return 0L;
            }
            int pair = 0;
            // Picks the smallest even scaling 2^(2*pair) that keeps x << (30 - 2*pair) below 2^62.
            // The square root is then shifted back by pair. pair stops at 15.
            while (pair < 4 * 4 - 1 && x >> 32 + 2 * pair != 0L) {
                pair++;
            }
            return ISqrtRound(x << F - 2 * pair) << pair;
        }
    }

    public sealed class FormField
    {
        public string Name;

        public int Kind;

        public int Lo;

        public int Hi;

        public int Def;

        public double PLo;

        public double PHi;

        public string Tree;

        public bool Visible;
    }
}
