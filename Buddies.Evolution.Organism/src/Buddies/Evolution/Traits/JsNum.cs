/*
 * Formats and parses doubles the way JavaScript does, alongside a few Math helpers that follow JS
 * rounding and wrapping rules. ToString and AppendTo first try Grisu3, which works on 64-bit
 * fixed-point values scaled by a cached power of ten. When Grisu3 cannot prove its digits, they
 * fall back to the exact Bignum algorithm. Both paths yield a digit string and a decimal exponent,
 * which Layout turns into the ECMA-262 text. ToStringExact and ToFixed instead use BigInteger
 * rationals, and ToStringExact also renders zero, NaN and infinities for ToString, AppendTo and
 * ToStringBignum. TryParseShortest reads such text back and settles hard cases by rendering
 * candidate doubles through the same digit path. Buffers and Bignum scratch values are per thread,
 * created on first use and reused.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Buddies.Evolution.Traits
{
  /// <summary>
  /// Numeric helpers that reproduce JavaScript number semantics bit for bit:
  /// Math.round (ties toward +inf), Math.hypot via a compensated sum, Math.imul,
  /// Number.prototype.toFixed, and the shortest round-tripping decimal rendering
  /// of a double (Number::toString(10), ECMA-262 7.1.12.1), computed with Grisu3
  /// and an exact Bignum fallback.
  /// </summary>
  public static class JsNum
  {
    /// <summary>
    /// Per-thread digit and output buffers of 40 chars each, used by ToString, AppendTo,
    /// ToStringBignum, Grisu3Answers and PrintsAs. Being [ThreadStatic], they start null on every
    /// thread, which is why each use goes through ??.
    /// </summary>
    [ThreadStatic] private static char[] _gDigits;
    [ThreadStatic] private static char[] _gOut;
    /// <summary>
    /// Four Bignum scratch values for BignumDtoaShortest, reused on each thread and reset at every
    /// call.
    /// </summary>
    [ThreadStatic] private static Bignum _bnNumerator;
    [ThreadStatic] private static Bignum _bnDenominator;
    [ThreadStatic] private static Bignum _bnDeltaMinus;
    [ThreadStatic] private static Bignum _bnDeltaPlus;

    /// <summary>
    /// IEEE-754 binary64 layout: 52 stored fraction bits, an implicit leading bit for normal
    /// values, and an 11-bit exponent. A normal value is (fraction | kHiddenBit) * 2^(biased -
    /// 1075), where 1075 = 1023 + 52. A denormal uses exponent -1074 and no hidden bit.
    /// </summary>
    private const ulong kSignificandMask = 0x000FFFFFFFFFFFFFUL;
    private const ulong kHiddenBit = 0x0010000000000000UL;
    private const ulong kExponentMask = 0x7FF0000000000000UL;
    private const int kPhysicalSignificandSize = 52;
    private const int kExponentBias = 1075;
    private const int kDenormalExponent = -1074;
    private const ulong kMinimalNormalizedExponent = 0x0010000000000000UL;

    // ------------------------------------------------------------------
    //  Math.* equivalents
    // ------------------------------------------------------------------

    /// <summary>JS '%' with IEEE remainder sign semantics: sign of dividend, fmod.</summary>
    public static double Mod(double x, double y) => x % y;

    /// <summary>JS Math.imul: 32-bit integer multiplication (wraps modulo 2^32).</summary>
    public static int Imul(uint a, uint b) => unchecked((int)(a * b));

    /// <summary>JS Math.round: ties toward +infinity (Math.round(-0.5) === -0).</summary>
    public static double Round(double x)
    {
      // NaN and infinities are returned as they are.
      if (double.IsNaN(x) || double.IsInfinity(x))
        return x;
      // Takes the floor and adds one when the fraction is at least one half, so ties go up.
      // Round(2.5) gives 3. For Round(-2.5): floor -3, fraction 0.5, result -2. For Round(-0.3):
      // floor -1, fraction 0.7, result 0, which the check below turns into -0.
      double f = Math.Floor(x);
      if (x - f >= 0.5)
        f += 1.0;
      // -0 (both the floor result and +1) must keep the sign of x
      if (f == 0.0 && x < 0.0)
        return -0.0;
      return f;
    }

    /// <summary>
    /// JS Math.hypot(a, b): the magnitudes, scaled by the larger one, are squared
    /// and added with Kahan compensated summation in argument order.
    /// </summary>
    public static double Hypot(double a, double b)
    {
      // Signs are dropped first, so the checks and the scaling all see magnitudes. An infinity
      // wins over NaN, so Hypot(Infinity, NaN) is Infinity.
      a = Math.Abs(a);
      b = Math.Abs(b);
      if (double.IsInfinity(a) || double.IsInfinity(b))
        return double.PositiveInfinity;
      if (double.IsNaN(a) || double.IsNaN(b))
        return double.NaN;

      // Both magnitudes are divided by the larger, so each squared term is at most 1 and cannot
      // overflow before the square root; the result is scaled back at the end. A zero max returns
      // +0, also for two -0 inputs.
      double max = a > b ? a : b;
      if (max == 0.0)
        return 0.0;

      // Kahan summation: compensation holds the low-order part lost in the previous addition and
      // is taken off the next term. Example Hypot(3, 4): max 4, terms 0.5625 and 1, sum 1.5625,
      // square root 1.25, times 4 gives 5.
      double sum = 0.0, compensation = 0.0;
      double[] coords = { a, b };
      for (int i = 0; i < 2; i++)
      {
        double n = coords[i] / max;
        double term = n * n - compensation;
        double preliminary = sum + term;
        compensation = (preliminary - sum) - term;
        sum = preliminary;
      }
      return Math.Sqrt(sum) * max;
    }

    // ------------------------------------------------------------------
    //  Double.prototype.toFixed
    // ------------------------------------------------------------------

    private static void Decompose(double x, out long mant, out int e2)
    {
      // x == mant * 2^e2
      long bits = BitConverter.DoubleToInt64Bits(x);
      // Splits the raw bits into the 11-bit biased exponent and the 52-bit fraction; the sign bit
      // is masked away, so mant is never negative. Example 1.0: biased 1023 and fraction 0 give
      // mant 2^52 and e2 -52.
      int biased = (int)((bits >> 52) & 0x7FFL);
      long frac = bits & ((1L << 52) - 1);
      // Denormals (biased 0) get no hidden bit and the fixed exponent -1074, so zero yields mant
      // 0.
      if (biased == 0)
      {
        mant = frac;          // denormalised
        e2 = -1074;
      }
      else
      {
        mant = (1L << 52) | frac;
        e2 = biased - 1075;
      }
    }

    /// <summary>
    /// Powers 10^0 through 10^399, built once during type initialisation; Pow10 computes larger
    /// ones on demand. ToFixed needs at most 10^100, and ToStringExact's scalings for finite
    /// doubles stay near 10^340 at most.
    /// </summary>
    private static readonly BigInteger[] s_pow10Cache = BuildPow10(400);

    private static BigInteger[] BuildPow10(int n)
    {
      var a = new BigInteger[n];
      a[0] = BigInteger.One;
      for (int i = 1; i < n; i++)
        a[i] = a[i - 1] * 10;
      return a;
    }

    private static BigInteger Pow10(int p)
    {
      if (p < s_pow10Cache.Length)
        return s_pow10Cache[p];
      return BigInteger.Pow(10, p);
    }

    /// <summary>
    /// ES ToFixed with 0 &lt;= f &lt;= 100: for |x| &lt; 1e21, v = |x| * 10^f (exact
    /// rational) is rounded to an integer n with ties upward, and rendered as decimal
    /// digits zero-padded to at least f+1 digits; larger values use ToString.
    /// </summary>
    public static string ToFixed(double x, int f)
    {
      // An f outside 0..100 throws, the same range JS toFixed accepts.
      if (f < 0 || f > 100)
        throw new ArgumentOutOfRangeException(nameof(f));
      if (double.IsNaN(x))
        return "NaN";
      if (double.IsPositiveInfinity(x))
        return "Infinity";
      if (double.IsNegativeInfinity(x))
        return "-Infinity";

      // The sign is split off and the rest works on |x|. -0 is not less than 0, so it prints
      // without a sign. A small negative that rounds to zero keeps its sign: ToFixed(-0.0001, 2)
      // gives "-0.00".
      string neg = "";
      if (x < 0)
      {
        neg = "-";
        x = -x;
      }
      // From 1e21 upward the result is the plain ToString text, for example "1e+21".
      if (x >= 1e21)
        return neg + JsNum.ToString(x);

      // Exact arithmetic: |x| = mant * 2^e2. A non-negative e2 means x is an integer, so the
      // product with 10^f is already exact. Otherwise n = mant * 10^f / 2^-e2, rounded below.
      Decompose(x, out long mant, out int e2);

      BigInteger scale = Pow10(f);
      BigInteger n;
      if (mant == 0L)
      {
        n = BigInteger.Zero;
      }
      else if (e2 >= 0)
      {
        n = ((BigInteger)mant << e2) * scale;
      }
      else
      {
        // Rounds half up by comparing twice the remainder with the divisor. Example ToFixed(0.5,
        // 0): mant 2^52, e2 -53, quotient 0, remainder 2^52. Twice that equals 2^53, so n becomes
        // 1 and the result is "1"; likewise 2.5 gives "3".
        BigInteger num = (BigInteger)mant * scale;
        BigInteger den = BigInteger.One << (-e2);
        BigInteger q = BigInteger.DivRem(num, den, out BigInteger r);
        if (r << 1 >= den)
          q += BigInteger.One;
        n = q;
      }

      string digits = n.ToString(CultureInfo.InvariantCulture);
      if (f == 0)
        return neg + digits;

      // When n has no more than f digits, zeros are prepended so one digit stands before the
      // point. Example ToFixed(0.05, 2): n is 5, padded to "005", giving "0.05".
      if (digits.Length <= f)
        digits = new string('0', f + 1 - digits.Length) + digits;
      int intLen = digits.Length - f;
      return neg + digits.Substring(0, intLen) + "." + digits.Substring(intLen);
    }

    // ------------------------------------------------------------------
    //  Number.prototype.toString(10) (shortest round-trip)
    // ------------------------------------------------------------------

    /// <summary>JS Number::toString(10): shortest round-trip decimal (Grisu3 with a Bignum fallback).</summary>
    public static string ToString(double x)
    {
      // Zero of either sign, NaN and infinities go to ToStringExact, which returns "0", "NaN",
      // "Infinity" or "-Infinity". The digit generators below take only positive finite values.
      if (x == 0.0 || double.IsNaN(x) || double.IsInfinity(x)) return ToStringExact(x);
      var d = _gDigits ?? (_gDigits = new char[40]);
      int k, n;
      // Both generators write the digits of |x| into d and report the digit count k and decimal
      // exponent n, with |x| ≈ 0.d × 10^n. Grisu3 returns false when its error margin is too thin,
      // and the exact Bignum algorithm then redoes the digits.
      if (!Grisu3(x < 0 ? -x : x, d, out k, out n)) BignumDtoaShortest(x < 0 ? -x : x, d, out k, out n);
      var o = _gOut ?? (_gOut = new char[40]);
      // Layout writes the sign and characters into the thread's output buffer and returns how many
      // it used.
      return new string(o, 0, Layout(x < 0, d, k, n, o));
    }

    /// <summary>Appends the JS Number::toString(10) form of x to sb.</summary>
    public static void AppendTo(StringBuilder sb, double x)
    {
      // Same path as ToString, but the characters go from the buffer straight into sb without an
      // intermediate string.
      if (x == 0.0 || double.IsNaN(x) || double.IsInfinity(x))
      {
        sb.Append(ToStringExact(x));
        return;
      }
      var d = _gDigits ?? (_gDigits = new char[40]);
      int k, n;
      if (!Grisu3(x < 0 ? -x : x, d, out k, out n)) BignumDtoaShortest(x < 0 ? -x : x, d, out k, out n);
      var o = _gOut ?? (_gOut = new char[40]);
      sb.Append(o, 0, Layout(x < 0, d, k, n, o));
    }

    // ECMA 7.1.12.1 steps 5-10: k decimal digits d, decimal exponent n (value = 0.d * 10^n).
    private static int Layout(bool neg, char[] d, int k, int n, char[] o)
    {
      int p = 0;
      if (neg) o[p++] = '-';
      // Integer form: all digits, padded with zeros up to n. Example 1.5e20: d "15", k 2, n 21
      // gives "150000000000000000000".
      if (k <= n && n <= 21)
      {
        for (int i = 0; i < k; i++) o[p++] = d[i];
        for (int i = k; i < n; i++) o[p++] = '0';
      }
      else if (0 < n && n <= 21)
      {
        // The point falls inside the digits. Example 123.45: d "12345", k 5, n 3 gives "123.45".
        for (int i = 0; i < n; i++) o[p++] = d[i];
        o[p++] = '.';
        for (int i = n; i < k; i++) o[p++] = d[i];
      }
      else if (-6 < n && n <= 0)
      {
        // Values below 1 with at most five zeros after the point. Example 0.000001: k 1, n -5
        // gives "0." followed by five zeros and then "1".
        o[p++] = '0'; o[p++] = '.';
        for (int i = 0; i < -n; i++) o[p++] = '0';
        for (int i = 0; i < k; i++) o[p++] = d[i];
      }
      else
      {
        // Exponent form, used from 1e21 upward and below 1e-6. The exponent is e = n - 1, written
        // with an explicit sign and no leading zeros. Example 1e21 (k 1, n 22) gives "1e+21";
        // 1.5e-7 (n -6) gives "1.5e-7". Three exponent digits are enough for finite doubles.
        int e = n - 1, ae = e < 0 ? -e : e;
        o[p++] = d[0];
        if (k > 1) { o[p++] = '.'; for (int i = 1; i < k; i++) o[p++] = d[i]; }
        o[p++] = 'e'; o[p++] = e < 0 ? '-' : '+';
        if (ae >= 100) o[p++] = (char)('0' + ae / 100);
        if (ae >= 10) o[p++] = (char)('0' + ae / 10 % 10);
        o[p++] = (char)('0' + ae % 10);
      }
      return p;
    }

    // ------------------------------------------------------------------
    //  Grisu3 (Loitsch 2010) - shortest round-trip decimal, for positive finite v
    // ------------------------------------------------------------------

    private static readonly ulong[] CachedF = new ulong[87];
    private static readonly int[] CachedE = new int[87];
    private static readonly int[] CachedK = new int[87];
    /// <summary>
    /// Forces BuildCachedPowers to run during static initialisation. Static initialisers run in
    /// text order, so CachedF, CachedE and CachedK already exist when it fills them.
    /// </summary>
    private static readonly bool CachedReady = BuildCachedPowers();
    /// <summary>
    /// SmallPow10[i] is 10^(i-1) for i ≥ 1. DigitGen indexes it by its digit-count estimate.
    /// </summary>
    private static readonly uint[] SmallPow10 = { 0u, 1u, 10u, 100u, 1000u, 10000u, 100000u, 1000000u, 10000000u, 100000000u, 1000000000u };
    /// <summary>
    /// Powers of ten up to 1e22, each exactly representable as a double. TryParseShortest uses them
    /// so that a single multiply or divide is correctly rounded.
    /// </summary>
    private static readonly double[] P10 =
    {
      1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11,
      1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22
    };

    // Cached powers 10^k (k = -348, -340, ..., 340) as normalised 64-bit significands
    // f with binary exponents e (10^k ~ f * 2^e), rounded to nearest, ties to even.
    private static bool BuildCachedPowers()
    {
      // For each decimal exponent k = -348 + 8i, the exact rational 10^k = num/den is scaled by
      // 2^-binExp until the quotient lies in [2^63, 2^64). This leaves f with bit 63 set.
      BigInteger two64 = BigInteger.One << 64;
      BigInteger two63 = BigInteger.One << 63;
      for (int i = 0; i < 87; i++)
      {
        int decExp = -348 + 8 * i;
        BigInteger num = decExp >= 0 ? BigInteger.Pow(10, decExp) : BigInteger.One;
        BigInteger den = decExp >= 0 ? BigInteger.One : BigInteger.Pow(10, -decExp);
        // The first guess uses log2(10) ≈ 3.3219; the loop then corrects it one step at a time
        // with exact comparisons.
        int binExp = (int)Math.Floor(decExp * 3.321928094887362) - 63;
        BigInteger scaledNum, scaledDen;
        while (true)
        {
          scaledNum = binExp >= 0 ? num : num << -binExp;
          scaledDen = binExp >= 0 ? den << binExp : den;
          if (scaledNum >= two64 * scaledDen)
            binExp++;
          else if (scaledNum < two63 * scaledDen)
            binExp--;
          else
            break;
        }
        BigInteger rem;
        // Rounds the quotient to nearest, ties to even. If that carries up to 2^64, the
        // significand becomes 2^63 and the exponent rises by one, keeping bit 63 as the top bit.
        BigInteger q = BigInteger.DivRem(scaledNum, scaledDen, out rem);
        int half = (rem << 1).CompareTo(scaledDen);
        if (half > 0 || (half == 0 && !q.IsEven))
          q += BigInteger.One;
        if (q == two64)
        {
          q = two63;
          binExp++;
        }
        CachedF[i] = (ulong)q;
        CachedE[i] = binExp;
        CachedK[i] = decExp;
      }
      return true;
    }

    // High 64 bits of the 128-bit product x * y, rounded.
    private static ulong MulHi(ulong x, ulong y)
    {
      // Splits both operands into 32-bit halves and forms four partial products. The middle column
      // gathers the pieces that can carry into the high half. Adding 2^31 before the low 64 bits
      // are dropped rounds the result to nearest instead of truncating it.
      ulong xHi = x >> 32;
      ulong xLo = x & 0xFFFFFFFFUL;
      ulong yHi = y >> 32;
      ulong yLo = y & 0xFFFFFFFFUL;
      ulong hiHi = xHi * yHi;
      ulong loHi = xLo * yHi;
      ulong hiLo = xHi * yLo;
      ulong mid = (xLo * yLo >> 32) + (hiLo & 0xFFFFFFFFUL) + (loHi & 0xFFFFFFFFUL);
      mid += 1UL << 31;
      return hiHi + (hiLo >> 32) + (loHi >> 32) + (mid >> 32);
    }

    /// <summary>Grisu3: returns false when the digits could not be proven shortest and correct.</summary>
    private static bool Grisu3(double v, char[] buf, out int length, out int point)
    {
      length = 0;
      point = 0;
      if (!CachedReady)
        return false;

      // Unpacks v like Decompose does: the significand carries the hidden bit for normal values,
      // and the exponent is -1074 for denormals, so v = significand * 2^exponent.
      ulong bits = DoubleAsUint64(v);
      int biased = (int)((bits >> kPhysicalSignificandSize) & 0x7FFUL);
      ulong significand = biased == 0 ? bits & kSignificandMask : (bits & kSignificandMask) | kHiddenBit;
      int exponent = biased == 0 ? kDenormalExponent : biased - kExponentBias;

      // w: the value with its top significand bit at bit 63
      ulong wF = significand;
      int wE = exponent;
      // The shift loop only runs for denormals and moves the leading bit up to bit 52. Eleven more
      // places put it at bit 63.
      while ((wF & kHiddenBit) == 0) { wF <<= 1; wE--; }
      wF <<= 11;
      wE -= 11;

      // upper boundary, normalised
      ulong plusF = (significand << 1) + 1;
      // The upper boundary m+ = (2·significand + 1) · 2^(exponent-1) is the midpoint to the next
      // double. It is shifted left in steps of ten, then one, until bit 63 is set; its exponent
      // then equals wE.
      int plusE = exponent - 1;
      while ((plusF & 0xFFC0000000000000UL) == 0) { plusF <<= 10; plusE -= 10; }
      while ((plusF & 0x8000000000000000UL) == 0) { plusF <<= 1; plusE--; }

      // lower boundary, closer when the significand is a power of two
      ulong minusF;
      // m- is the midpoint to the previous double. With a zero stored fraction, the gap below is
      // half the gap above, so m- = (4s - 1) · 2^(exponent-2). At exponent -1074, which covers
      // denormals and the smallest normal, the two gaps are equal.
      int minusE;
      if ((bits & kSignificandMask) == 0 && exponent != kDenormalExponent)
      {
        minusF = (significand << 2) - 1;
        minusE = exponent - 2;
      }
      else
      {
        minusF = (significand << 1) - 1;
        minusE = exponent - 1;
      }
      // Gives m- the exponent of m+, so all three values share one exponent and DigitGen needs
      // only one.
      minusF <<= minusE - plusE;

      // mk estimates the decimal exponent needed to raise w's binary exponent to about -60. index
      // then picks the first cached entry with CachedK ≥ mk. Example mk 0: index 44, whose decimal
      // exponent is 4.
      int mk = (int)Math.Ceiling((-60 - (wE + 64) + 64 - 1) * 0.30102999566398114);
      int index = (348 + mk - 1) / 8 + 1;
      ulong cachedF = CachedF[index];
      int cachedE = CachedE[index];
      int cachedK = CachedK[index];

      int kappa;
      // m-, w and m+ are each multiplied by the cached significand. Keeping only the high 64 bits
      // adds 64 to the binary exponent, which becomes wE + cachedE + 64.
      bool ok = DigitGen(MulHi(minusF, cachedF), MulHi(wF, cachedF), MulHi(plusF, cachedF),
                         wE + cachedE + 64, buf, out length, out kappa);
      // Trailing zero digits are trimmed. point is the count of digits before the decimal point:
      // length plus kappa (the power of ten of the last digit in the scaled value) minus cachedK
      // (the power of ten the value was scaled by).
      while (length > 1 && buf[length - 1] == '0')
        length--;
      point = length + (-cachedK + kappa);
      return ok;
    }

    private static bool DigitGen(ulong lowF, ulong wF, ulong highF, int e, char[] buf, out int length, out int kappa)
    {
      // The scaled boundaries are widened by one unit each side to cover the rounding of MulHi and
      // the cached power. unsafeInterval is the width of that widened range.
      ulong unit = 1;
      ulong tooLow = lowF - unit;
      ulong tooHigh = highF + unit;
      ulong unsafeInterval = tooHigh - tooLow;
      // e is negative, so one = 2^-e stands for 1 in this fixed-point form. integrals is the part
      // of tooHigh above the binary point, fractionals the rest. Digits are taken from tooHigh.
      int shift = -e;
      ulong one = 1UL << shift;
      uint integrals = (uint)(tooHigh >> shift);
      ulong fractionals = tooHigh & (one - 1);

      // Estimates the decimal digit count of integrals from its bit count, using 1233/4096 ≈ log10
      // 2. It steps down by one when integrals is below that power. kappa starts as the number of
      // integral digits.
      int divisorIndex = (((64 - shift + 1) * 1233) >> 12) + 1;
      if (integrals < SmallPow10[divisorIndex])
        divisorIndex--;
      uint divisor = SmallPow10[divisorIndex];
      kappa = divisorIndex;
      length = 0;

      // Each step emits integrals / divisor; rest is how far tooHigh lies above the digits so far.
      // Once rest drops below unsafeInterval, RoundWeed settles the last digit, with divisor <<
      // shift as one step of that digit.
      while (kappa > 0)
      {
        uint digit = integrals / divisor;
        buf[length++] = (char)('0' + digit);
        integrals %= divisor;
        kappa--;
        ulong rest = ((ulong)integrals << shift) + fractionals;
        if (rest < unsafeInterval)
          return RoundWeed(buf, length, tooHigh - wF, unsafeInterval, rest, (ulong)divisor << shift, unit);
        divisor /= 10;
      }

      // Fractional digits: the fraction and the error bounds are multiplied by 10 each round, so
      // unit grows with them. The loop ends when the remaining fraction fits inside the scaled
      // interval.
      do
      {
        fractionals *= 10;
        unit *= 10;
        unsafeInterval *= 10;
        int digit = (int)(fractionals >> shift);
        buf[length++] = (char)('0' + digit);
        fractionals &= one - 1;
        kappa--;
      } while (fractionals >= unsafeInterval);

      // RoundWeed receives the distance from tooHigh to w, scaled like the other values, and one
      // as the weight of the last digit.
      return RoundWeed(buf, length, (tooHigh - wF) * unit, unsafeInterval, fractionals, one, unit);
    }

    private static bool RoundWeed(char[] buf, int length, ulong distanceTooHighW, ulong unsafeInterval,
                                  ulong rest, ulong tenKappa, ulong unit)
    {
      // smallDistance and bigDistance bracket the true distance from tooHigh to w, which is known
      // only to within unit.
      ulong smallDistance = distanceTooHighW - unit;
      ulong bigDistance = distanceTooHighW + unit;

      // Decrements the last digit while that brings the candidate closer to w. rest grows by
      // tenKappa each time, must stay inside the unsafe interval, and the new candidate must be
      // nearer the small-distance target than the old one.
      while (rest < smallDistance
             && unsafeInterval - rest >= tenKappa
             && (rest + tenKappa < smallDistance
                 || smallDistance - rest >= rest + tenKappa - smallDistance))
      {
        buf[length - 1]--;
        rest += tenKappa;
      }

      // If one more decrement would still be closer at the far end of the bracket, the right last
      // digit is ambiguous and the method reports failure.
      if (rest < bigDistance
          && unsafeInterval - rest >= tenKappa
          && (rest + tenKappa < bigDistance
              || bigDistance - rest > rest + tenKappa - bigDistance))
        return false;

      // The candidate must sit at least 2 units below tooHigh and at least 4 units above tooLow;
      // anything nearer either edge is rejected, sending the caller to the Bignum path.
      return 2 * unit <= rest && rest <= unsafeInterval - 4 * unit;
    }

    private static ulong DoubleAsUint64(double v) => (ulong)BitConverter.DoubleToInt64Bits(v);
    private static bool DoubleIsDenormal(double v) => (DoubleAsUint64(v) & kExponentMask) == 0;
    /// <summary>
    /// Denormals report the fixed exponent -1074, the same as the smallest normals, which share
    /// their spacing.
    /// </summary>
    private static int DoubleExponent(double v)
    {
      if (DoubleIsDenormal(v)) return kDenormalExponent;
      return (int)((DoubleAsUint64(v) & kExponentMask) >> kPhysicalSignificandSize) - kExponentBias;
    }
    private static ulong DoubleSignificand(double v)
    {
      ulong s = DoubleAsUint64(v) & kSignificandMask;
      if (!DoubleIsDenormal(v)) s += kHiddenBit;
      return s;
    }
    /// <summary>
    /// Gives the exponent the value would have with its significand shifted up to bit 52. This lets
    /// EstimatePower work for denormals too.
    /// </summary>
    private static int NormalizedExponent(ulong significand, int exponent)
    {
      while ((significand & kHiddenBit) == 0) { significand <<= 1; exponent--; }
      return exponent;
    }

    /// <summary>JS Number::toString(10): v positive finite -> (digits, decimal exponent).</summary>
    private static void BignumDtoaShortest(double v, char[] buffer, out int length, out int decimal_point)
    {
      // is_even decides whether the boundaries themselves belong to the interval: for an even
      // significand, round-half-to-even sends the exact midpoint back to v.
      ulong significand = DoubleSignificand(v);
      bool is_even = (significand & 1) == 0;
      int exponent = DoubleExponent(v);
      // estimated_power approximates v's decimal exponent and may be off by one; FixupMultiply10
      // corrects for that.
      int estimated_power = JsNum.EstimatePower(NormalizedExponent(significand, exponent));

      Bignum numerator = _bnNumerator ?? (_bnNumerator = new Bignum());
      Bignum denominator = _bnDenominator ?? (_bnDenominator = new Bignum());
      Bignum delta_minus = _bnDeltaMinus ?? (_bnDeltaMinus = new Bignum());
      Bignum delta_plus = _bnDeltaPlus ?? (_bnDeltaPlus = new Bignum());
      // Clear the per-thread scratch bignums.
      numerator.Reset();
      denominator.Reset();
      delta_minus.Reset();
      delta_plus.Reset();

      // Let v = significand * 2^exponent.
      // Compute the numerator and denominator such that v / 10^estimated_power is
      // in [1, 10). Numerator and denominator are slightly larger than required,
      // to absorb the safety intervals delta_minus and delta_plus.
      const bool need_boundary_deltas = true;
      // The three start routines split on the signs of the binary exponent and estimated_power, so
      // every quantity stays a non-negative integer.
      InitialScaledStartValues(v, estimated_power, need_boundary_deltas,
                               numerator, denominator, delta_minus, delta_plus);
      // We now have v = (numerator / denominator) * 10^estimated_power.
      FixupMultiply10(estimated_power, is_even, out decimal_point,
                      numerator, denominator, delta_minus, delta_plus);
      // Construct the decimal representation.
      GenerateShortestDigits(numerator, denominator, delta_minus, delta_plus,
                             is_even, buffer, out length);
    }

    private static void GenerateShortestDigits(Bignum numerator, Bignum denominator,
                                               Bignum delta_minus, Bignum delta_plus,
                                               bool is_even, char[] buffer, out int length)
    {
      // When both margins are equal, delta_plus becomes the same object, and the reference check
      // in the loop stops it being scaled twice.
      if (Bignum.Equal(delta_minus, delta_plus))
        delta_plus = delta_minus;

      length = 0;
      bool in_delta_room_minus, in_delta_room_plus;
      while (true)
      {
        // Divides the remainder by the denominator to get the next digit, a single decimal digit,
        // and leaves the new remainder in numerator.
        ushort digit = numerator.DivideModuloIntBignum(denominator);
        buffer[length++] = (char)(digit + '0');

        // Can we stop already?
        // If the remainder of the division is less than the distance to the lower
        // boundary we can stop. In this case we simply round down (discarding the
        // remainder). Similarly we test if we can round up (using the upper boundary).
        if (is_even)
          in_delta_room_minus = Bignum.LessEqual(numerator, delta_minus);
        else
          in_delta_room_minus = Bignum.Less(numerator, delta_minus);
        // in_delta_room_plus means numerator + delta_plus reaches the denominator, so rounding
        // this digit up still lands within the upper margin.
        if (is_even)
          in_delta_room_plus = Bignum.PlusCompare(numerator, delta_plus, denominator) >= 0;
        else
          in_delta_room_plus = Bignum.PlusCompare(numerator, delta_plus, denominator) > 0;

        if (in_delta_room_minus || in_delta_room_plus)
          break;

        // Remainder is progressively scaled by 10.
        numerator.Times10();
        delta_minus.Times10();
        if (delta_plus != delta_minus)
          delta_plus.Times10();
      }

      // Both roundings are allowed: take the one nearer to the remainder, ties to an
      // even last digit.
      if (in_delta_room_minus && in_delta_room_plus)
      {
        // Compares twice the remainder with the denominator: above means round up, equal is an
        // exact tie. On a tie, a last digit 3 becomes 4 while a 4 stays.
        int twice = Bignum.PlusCompare(numerator, numerator, denominator);
        if (twice >= 0)
        {
          if (twice > 0)
          {
            buffer[length - 1]++;    // round up
          }
          else if ((buffer[length - 1] - '0') % 2 != 0)
          {
            buffer[length - 1]++;    // exact tie: prefer the even last digit
          }
        }
        return;
      }
      if (in_delta_room_minus)
        return;          // round down
      buffer[length - 1]++;  // round up
    }

    /// <summary>estimate_power = ceil((exponent + 53 - 1) * log10(2) - 1e-10), log10(2)=0.30102999566398114.</summary>
    private static int EstimatePower(int exponent) =>
      (int)System.Math.Ceiling((exponent + 53 - 1) * 0.30102999566398114 - 1e-10);

    private static void InitialScaledStartValuesPositiveExponent(
        double v, int estimated_power, bool need_boundary_deltas,
        Bignum numerator, Bignum denominator, Bignum delta_minus, Bignum delta_plus)
    {
      // With e ≥ 0, v = s·2^e is an integer, so the numerator holds it exactly and the denominator
      // is 10^estimated_power.
      numerator.AssignUInt64(DoubleSignificand(v));
      numerator.ShiftLeft(DoubleExponent(v));
      denominator.AssignPowerUInt16(10, estimated_power);
      if (need_boundary_deltas)
      {
        // Doubling both keeps the ratio, and lets the half-ulp margins 2^(e-1) be stored as the
        // integer 2^e.
        denominator.ShiftLeft(1);
        numerator.ShiftLeft(1);
        delta_plus.AssignUInt16(1);
        delta_plus.ShiftLeft(DoubleExponent(v));
        delta_minus.AssignUInt16(1);
        delta_minus.ShiftLeft(DoubleExponent(v));
        // For a power of two the gap below v is half the gap above. Everything doubles once more
        // except delta_minus, which ends up half of delta_plus.
        if ((DoubleAsUint64(v) & kSignificandMask) == 0)
        {
          denominator.ShiftLeft(1);
          numerator.ShiftLeft(1);
          delta_plus.ShiftLeft(1);
        }
      }
    }

    private static void InitialScaledStartValuesNegativeExponentPositivePower(
        double v, int estimated_power, bool need_boundary_deltas,
        Bignum numerator, Bignum denominator, Bignum delta_minus, Bignum delta_plus)
    {
      // With e < 0 and estimated_power ≥ 0, the factor 2^-e joins 10^estimated_power in the
      // denominator, so the numerator is just the significand. In the doubled scale the margins
      // are 1.
      ulong significand = DoubleSignificand(v);
      int exponent = DoubleExponent(v);
      numerator.AssignUInt64(significand);
      denominator.AssignPowerUInt16(10, estimated_power);
      denominator.ShiftLeft(-exponent);
      if (need_boundary_deltas)
      {
        denominator.ShiftLeft(1);
        numerator.ShiftLeft(1);
        delta_plus.AssignUInt16(1);
        delta_minus.AssignUInt16(1);
        // The same power-of-two adjustment as in the positive-exponent case.
        if ((DoubleAsUint64(v) & kSignificandMask) == 0)
        {
          denominator.ShiftLeft(1);
          numerator.ShiftLeft(1);
          delta_plus.ShiftLeft(1);
        }
      }
    }

    private static void InitialScaledStartValuesNegativeExponentNegativePower(
        double v, int estimated_power, bool need_boundary_deltas,
        Bignum numerator, Bignum denominator, Bignum delta_minus, Bignum delta_plus)
    {
      // Both exponents are negative: 10^-estimated_power moves into the numerator. It is built in
      // numerator itself (tmp is the same object), copied into both margins, and only then
      // multiplied by the significand. The denominator holds 2^-e.
      ulong significand = DoubleSignificand(v);
      int exponent = DoubleExponent(v);
      Bignum tmp = numerator;
      tmp.AssignPowerUInt16(10, -estimated_power);
      if (need_boundary_deltas)
      {
        delta_plus.AssignBignum(tmp);
        delta_minus.AssignBignum(tmp);
      }
      numerator.MultiplyByUInt64(significand);
      denominator.AssignUInt16(1);
      denominator.ShiftLeft(-exponent);
      if (need_boundary_deltas)
      {
        numerator.ShiftLeft(1);
        denominator.ShiftLeft(1);
        ulong bits = DoubleAsUint64(v);
        // The power-of-two adjustment is skipped when the biased exponent is 1, the smallest
        // normal, whose gap below matches the gap above.
        if ((bits & kSignificandMask) == 0 && (bits & kExponentMask) != kHiddenBit)
        {
          numerator.ShiftLeft(1);
          denominator.ShiftLeft(1);
          delta_plus.ShiftLeft(1);
        }
      }
    }

    private static void InitialScaledStartValues(
        double v, int estimated_power, bool need_boundary_deltas,
        Bignum numerator, Bignum denominator, Bignum delta_minus, Bignum delta_plus)
    {
      // The three start routines cover the three sign combinations, so no negative power ever has
      // to be stored.
      if (DoubleExponent(v) >= 0)
        InitialScaledStartValuesPositiveExponent(v, estimated_power, need_boundary_deltas,
                                                 numerator, denominator, delta_minus, delta_plus);
      else if (estimated_power >= 0)
        InitialScaledStartValuesNegativeExponentPositivePower(v, estimated_power, need_boundary_deltas,
                                                              numerator, denominator, delta_minus, delta_plus);
      else
        InitialScaledStartValuesNegativeExponentNegativePower(v, estimated_power, need_boundary_deltas,
                                                              numerator, denominator, delta_minus, delta_plus);
    }

    private static void FixupMultiply10(int estimated_power, bool is_even,
                                        out int decimal_point,
                                        Bignum numerator, Bignum denominator,
                                        Bignum delta_minus, Bignum delta_plus)
    {
      // in_range means v plus its upper margin reaches 10^estimated_power, so the first digit is
      // nonzero and the point lies one past estimated_power. Otherwise the ratio is below 1:
      // numerator and margins are multiplied by 10 and the point stays at estimated_power.
      bool in_range;
      if (is_even)
        in_range = Bignum.PlusCompare(numerator, delta_plus, denominator) >= 0;
      else
        in_range = Bignum.PlusCompare(numerator, delta_plus, denominator) > 0;
      if (in_range)
      {
        decimal_point = estimated_power + 1;
        return;
      }
      decimal_point = estimated_power;
      numerator.Times10();
      // The margins are separate objects here, so equal ones are kept equal by scaling one and
      // copying it.
      if (Bignum.Equal(delta_minus, delta_plus))
      {
        delta_minus.Times10();
        delta_plus.AssignBignum(delta_minus);
      }
      else
      {
        delta_minus.Times10();
        delta_plus.Times10();
      }
    }

    /// <summary>Number::toString(10) through the Bignum path only, without Grisu3.</summary>
    internal static string ToStringBignum(double x)
    {
      // Same result format as ToString, but the digits always come from the exact Bignum
      // algorithm.
      if (x == 0.0 || double.IsNaN(x) || double.IsInfinity(x)) return ToStringExact(x);
      var d = _gDigits ?? (_gDigits = new char[40]);
      var o = _gOut ?? (_gOut = new char[40]);
      int k, n;
      BignumDtoaShortest(x < 0 ? -x : x, d, out k, out n);
      return new string(o, 0, Layout(x < 0, d, k, n, o));
    }

    internal static bool Grisu3Answers(double x)
    {
      // Reports only whether Grisu3 alone proves its digits for |x|; the digits written to the
      // thread buffer are not used.
      var d = _gDigits ?? (_gDigits = new char[40]);
      int k, n;
      return Grisu3(x < 0 ? -x : x, d, out k, out n);
    }

    // Parses [-] digits ['.' digits] [('e'|'E') [+-] digits] over `len` chars at
    // s[start]. Values with at most 2^53 as significand and |exp| <= 22 are exact in
    // one operation; otherwise the doubles nearest an approximation are tried and one
    // is accepted only if its shortest rendering is exactly the given text.
    public static bool TryParseShortest(string s, int start, int len, out double d)
    {
      d = 0;
      // Rejects null, empty and out-of-range spans, and any span over 40 characters, before
      // reading.
      if (s == null || len <= 0 || len > 40 || start < 0 || start + len > s.Length) return false;
      int p = start, end = start + len;
      bool neg = false;
      // Only '-' is taken as a sign; a leading '+' stops the digit loop and then fails the
      // exponent check.
      if (s[p] == '-') { neg = true; p++; }
      ulong mant = 0; int sig = 0; int exp10 = 0;
      bool any = false, seenDot = false;
      for (; p < end; p++)
      {
        char c = s[p];
        if (c >= '0' && c <= '9')
        {
          any = true;
          // Leading zeros do not count as significant. After the point each one still lowers
          // exp10, so "0.05" reads as mant 5 and exp10 -2.
          if (mant == 0 && c == '0') { if (seenDot) exp10--; continue; }  // leading zero
          // At most 19 significant digits are kept, so mant stays below 10^19 < 2^64. A longer
          // significand fails instead of being rounded.
          if (sig >= 19) return false;
          mant = mant * 10 + (uint)(c - '0'); sig++;
          if (seenDot) exp10--;
        }
        else if (c == '.') { if (seenDot) return false; seenDot = true; }
        else break;
      }
      if (!any) return false;
      // An optional exponent follows: 'e' or 'E', an optional sign, then at least one digit; any
      // other character fails. Once ex passes 100000 the parse fails, which keeps the int
      // arithmetic in range.
      if (p < end)
      {
        if (s[p] != 'e' && s[p] != 'E') return false;
        p++;
        bool eneg = false;
        if (p < end && s[p] == '+') p++;
        else if (p < end && s[p] == '-') { eneg = true; p++; }
        if (p >= end) return false;
        int ex = 0;
        for (; p < end; p++)
        {
          char c = s[p];
          if (c < '0' || c > '9' || ex > 100000) return false;
          ex = ex * 10 + (c - '0');
        }
        exp10 += eneg ? -ex : ex;
      }
      // A zero significand gives a signed zero whatever the exponent, so "-0e5" is -0.
      if (mant == 0) { d = neg ? -0.0 : 0.0; return true; }

      // Fast path: a mant up to 2^53 and powers of ten up to 1e22 are exact doubles, so one IEEE
      // multiply or divide gives the correctly rounded value. Example "1.5": 15 / 10.
      if (mant <= (1UL << 53) && exp10 >= -22 && exp10 <= 22)
      {
        double v = exp10 >= 0 ? mant * P10[exp10] : mant / P10[-exp10];
        d = neg ? -v : v;
        return true;
      }
      // Slow path for exponents within ±300: the value is approximated in steps of 1e22, which can
      // miss by a few ulps, so neighbouring doubles are tested.
      if (exp10 < -300 || exp10 > 300) return false;
      double w = mant;
      int e = exp10;
      while (e > 22) { w *= 1e22; e -= 22; }
      while (e < -22) { w /= 1e22; e += 22; }
      w = e >= 0 ? w * P10[e] : w / P10[-e];
      if (!(w > 0) || double.IsInfinity(w)) return false;
      long r = BitConverter.DoubleToInt64Bits(w);
      // Positive doubles order like their bit patterns, so the candidates are r, r+1, r-1, r+2 and
      // r-2, in that order. The first whose rendering equals the text wins. Only text in exactly
      // Layout's form passes here, such as "1e+23" but not "1e23".
      for (int dd = 0; dd <= 2; dd++)
        for (int di = 1; di >= -1; di -= 2)
        {
          if (dd == 0 && di >= 0) continue;
          double cand = BitConverter.Int64BitsToDouble(r + di * dd);
          if (!(cand > 0) || double.IsInfinity(cand)) continue;
          if (neg) cand = -cand;
          if (PrintsAs(cand, s, start, len)) { d = cand; return true; }
        }
      return false;
    }

    private static bool PrintsAs(double v, string s, int start, int len)
    {
      // Renders v through the same Grisu3/Bignum path as ToString and compares it with the span
      // character by character; a length mismatch fails at once.
      var tmp = _gDigits ?? (_gDigits = new char[40]);
      int k, n;
      if (!Grisu3(v < 0 ? -v : v, tmp, out k, out n)) BignumDtoaShortest(v < 0 ? -v : v, tmp, out k, out n);
      var o = _gOut ?? (_gOut = new char[40]);
      int l = Layout(v < 0, tmp, k, n, o);
      if (l != len) return false;
      for (int i = 0; i < l; i++) if (o[i] != s[start + i]) return false;
      return true;
    }

    // Shortest round-trip decimal by exact rational arithmetic: for each digit count,
    // the candidates around the value that lie between the midpoints to the
    // neighbouring doubles (inclusive for an even significand) are tried, and the
    // one nearest to the value is chosen, ties to an even last digit.
    public static string ToStringExact(double xin)
    {
      // Handles the special values itself; -0 equals 0 and so prints "0".
      if (double.IsNaN(xin)) return "NaN";
      if (xin == 0.0) return "0";
      if (double.IsPositiveInfinity(xin)) return "Infinity";
      if (double.IsNegativeInfinity(xin)) return "-Infinity";
      string neg = "";
      double x = xin;
      if (x < 0) { neg = "-"; x = -x; }

      Decompose(x, out long mant, out int e2);
      BigInteger num, den, hi, hd, lo, ld;
      // v = num/den exactly, hi/hd is the next double up and lo/ld the next one down. At a
      // power-of-two significand above the lowest exponent, the double below is only half a step
      // away: (2·mant - 1)·2^(e2-1).
      Rat(mant, e2, out num, out den);
      Rat(mant + 1, e2, out hi, out hd);
      if (mant == (1L << 52) && e2 > -1074) Rat(2 * mant - 1, e2 - 1, out lo, out ld);
      else Rat(mant - 1, e2, out lo, out ld);
      // A/B and C/D are the midpoints (v+lo)/2 and (v+hi)/2. Any decimal strictly between them
      // reads back as v; for an even mant, round-half-to-even sends the midpoints themselves to v
      // too.
      BigInteger A = num * ld + lo * den, B = (BigInteger)2 * den * ld;        // midpoint to the lower neighbour
      BigInteger C = num * hd + hi * den, D = (BigInteger)2 * den * hd;        // midpoint to the upper neighbour
      bool even = (mant & 1) == 0;
      // n is set so that 10^(n-1) ≤ v < 10^n. Log10 gives the guess and the two loops correct it
      // with exact comparisons. Example 0.1: the guess 0 holds, since 10^-1 ≤
      // 0.1000000000000000055… < 1.
      int n = (int)Math.Floor(Math.Log10(x)) + 1;
      while (CmpPow10(num, den, n - 1) < 0) n--;
      while (CmpPow10(num, den, n) >= 0) n++;

      // For each digit count, qq = floor(v·10^(dig-n)) is the truncated significand. Candidates
      // qq-1 through qq+2 are scaled back by 10^(n-dig) and kept only if they read back as v. The
      // first count with a survivor is the shortest.
      for (int dig = 1; dig <= 17; dig++)
      {
        int ex = dig - n;
        var xn = num;
        var dn = den;
        if (ex >= 0) xn *= Pow10(ex); else dn *= Pow10(-ex);
        var qq = BigInteger.DivRem(xn, dn, out var rr);
        BigInteger bm = BigInteger.MinusOne, bn = BigInteger.Zero, bd = BigInteger.One;
        bool found = false;
        for (int off = -1; off <= 2; off++)
        {
          var mm = qq + off;
          if (mm.Sign <= 0) continue;
          var yn = mm;
          var yd = BigInteger.One;
          int ex2 = n - dig;
          if (ex2 >= 0) yn *= Pow10(ex2); else yd = Pow10(-ex2);
          // Midpoints are inclusive for an even significand, exclusive otherwise.
          int b1 = Cmp(yn, yd, A, B);
          int b2 = Cmp(yn, yd, C, D);
          bool ok = even ? (b1 >= 0 && b2 <= 0) : (b1 > 0 && b2 < 0);
          if (!ok) continue;
          if (!found)
          {
            found = true; bm = mm; bn = yn; bd = yd;
          }
          else
          {
            // Among several survivors the one nearer v wins, with a tie going to the even one.
            // Example 0.1: at dig 1, only 1·10^-1 lies between the midpoints, so Format(1, -1)
            // gives "0.1".
            int c = CmpDist(yn, yd, bn, bd, num, den);
            if (c < 0 || (c == 0 && mm.IsEven))
            {
              bm = mm; bn = yn; bd = yd;
            }
          }
        }
        if (found) return neg + Format(bm, n - dig);
      }
      // If no count up to 17 yields a candidate, the runtime's "R" round-trip format is used.
      return neg + x.ToString("R", CultureInfo.InvariantCulture);   // round-trip format
    }

    private static void Rat(long mant, int e2, out BigInteger num, out BigInteger den)
    {
      // Writes mant·2^e2 as num/den, with den a power of two.
      num = new BigInteger(mant); den = BigInteger.One;
      if (e2 >= 0) num <<= e2; else den <<= -e2;
    }
    /// <summary>
    /// Compares a/b with c/d by cross-multiplying; every denominator passed here is positive.
    /// </summary>
    private static int Cmp(BigInteger a, BigInteger b, BigInteger c, BigInteger d) => (a * d).CompareTo(c * b);
    private static int CmpPow10(BigInteger vn, BigInteger vd, int m)
    {
      // Compares vn/vd with 10^m using only integer products.
      if (m >= 0) return vn.CompareTo(vd * Pow10(m));
      return (vn * Pow10(-m)).CompareTo(vd);
    }
    private static int CmpDist(BigInteger an, BigInteger ad, BigInteger bn, BigInteger bd, BigInteger vn, BigInteger vd)
    {
      // Compares |a − v| with |b − v| by putting both over the common denominator ad·bd·vd.
      var t = BigInteger.Abs(an * vd - vn * ad) * bd;
      var u = BigInteger.Abs(bn * vd - vn * bd) * ad;
      return t.CompareTo(u);
    }
    private static string Format(BigInteger s, int e10)
    {
      // Moves trailing zeros of the significand into the exponent, then applies the same four
      // cases as Layout, with m the number of digits before the point. Format(1, 21) gives
      // "1e+21"; Format(125, -2) has m 1 and gives "1.25".
      while (!s.IsZero && (s % 10).IsZero) { s /= 10; e10++; }
      string d = s.ToString(CultureInfo.InvariantCulture);
      int k = d.Length, m = k + e10;
      if (k <= m && m <= 21) return d + new string('0', m - k);
      if (0 < m && m <= 21) return d.Substring(0, m) + "." + d.Substring(m);
      if (-6 < m && m <= 0) return "0." + new string('0', -m) + d;
      int em = m - 1;
      string es = (em < 0 ? "e-" : "e+") + Math.Abs(em).ToString(CultureInfo.InvariantCulture);
      return (k == 1 ? d + es : d.Substring(0, 1) + "." + d.Substring(1) + es);
    }

    // ------------------------------------------------------------------
    // Bignum
    // ------------------------------------------------------------------

    private sealed class Bignum
    {
      /// <summary>
      /// Value = Σ bigits_[i]·2^(28·(i + exponent_)). With 28-bit bigits, a bigit times a 32-bit
      /// factor plus carry fits in 64 bits. exponent_ counts whole zero bigits below bigits_[0].
      /// 128 bigits give the 3584 bits of kMaxSignificantBits, and EnsureCapacity throws beyond
      /// that.
      /// </summary>
      public const int kMaxSignificantBits = 3584;
      private const int kChunkSize = 32;
      private const int kDoubleChunkSize = 64;
      private const int kBigitSize = 28;
      private const uint kBigitMask = (1u << kBigitSize) - 1;
      private const int kBigitCapacity = 128;

      private readonly uint[] bigits_ = new uint[kBigitCapacity];
      private int used_digits_;
      private int exponent_;

      /// <summary>
      /// Clears all 128 slots, not only the used ones.
      /// </summary>
      public void Reset()
      {
        System.Array.Clear(bigits_, 0, kBigitCapacity);
        used_digits_ = 0; exponent_ = 0;
      }

      private void EnsureCapacity(int size)
      {
        if (size > kBigitCapacity) throw new System.InvalidOperationException("Bignum capacity");
      }

      /// <summary>
      /// The position just above the top bigit, counting the implicit zero bigits below.
      /// </summary>
      private int BigitLength() { return used_digits_ + exponent_; }

      public void AssignUInt16(ushort value)
      {
        Zero();
        if (value == 0) return;
        EnsureCapacity(1);
        bigits_[0] = value;
        used_digits_ = 1;
      }

      public void AssignUInt64(ulong value)
      {
        Zero();
        if (value == 0) return;
        // 64 bits take three 28-bit bigits (84 bits); Clamp drops unused top ones, so a value
        // below 2^28 keeps one.
        int needed_bigits = 3;  // 64/28 rounded up
        EnsureCapacity(needed_bigits);
        for (int i = 0; i < needed_bigits; ++i)
        {
          bigits_[i] = (uint)(value & kBigitMask);
          value >>= kBigitSize;
        }
        used_digits_ = needed_bigits;
        Clamp();
      }

      /// <summary>
      /// Copies digits and exponent, and zeroes any of this object's old digits above the copied
      /// length.
      /// </summary>
      public void AssignBignum(Bignum other)
      {
        exponent_ = other.exponent_;
        for (int i = 0; i < other.used_digits_; ++i) bigits_[i] = other.bigits_[i];
        for (int i = other.used_digits_; i < used_digits_; ++i) bigits_[i] = 0;
        used_digits_ = other.used_digits_;
      }

      public void SubtractBignum(Bignum other)
      {
        // Requires this ≥ other. Align first gives this the smaller exponent, so each bigit of
        // other has a slot at offset. Each bigit is below 2^28, so a negative difference wraps
        // into a value with bit 31 set, which is read as the borrow.
        Align(other);
        int offset = other.exponent_ - exponent_;
        uint borrow = 0;
        int i;
        for (i = 0; i < other.used_digits_; ++i)
        {
          uint difference = bigits_[i + offset] - other.bigits_[i] - borrow;
          bigits_[i + offset] = difference & kBigitMask;
          borrow = difference >> (32 - 1);
        }
        while (borrow != 0)
        {
          uint difference = bigits_[i + offset] - borrow;
          bigits_[i + offset] = difference & kBigitMask;
          borrow = difference >> (32 - 1);
          ++i;
        }
        Clamp();
      }

      public void ShiftLeft(int shift_amount)
      {
        if (used_digits_ == 0) return;
        // Whole multiples of 28 bits only change exponent_; the remainder is shifted through the
        // bigits and may add one top bigit. Example: a shift of 30 raises exponent_ by 1 and
        // shifts the bits by 2.
        exponent_ += shift_amount / kBigitSize;
        int local_shift = shift_amount % kBigitSize;
        EnsureCapacity(used_digits_ + 1);
        BigitsShiftLeft(local_shift);
      }

      public void MultiplyByUInt32(uint factor)
      {
        if (factor == 1) return;
        if (factor == 0) { Zero(); return; }
        if (used_digits_ == 0) return;

        // factor < 2^32 and bigit < 2^28, so factor·bigit + carry stays under 2^64. The final
        // carry may spread over several new bigits.
        ulong carry = 0;
        for (int i = 0; i < used_digits_; ++i)
        {
          ulong product = (ulong)factor * bigits_[i] + carry;
          bigits_[i] = (uint)(product & kBigitMask);
          carry = product >> kBigitSize;
        }
        while (carry != 0)
        {
          EnsureCapacity(used_digits_ + 1);
          bigits_[used_digits_] = (uint)(carry & kBigitMask);
          used_digits_++;
          carry >>= kBigitSize;
        }
      }

      public void MultiplyByUInt64(ulong factor)
      {
        if (factor == 1) return;
        if (factor == 0) { Zero(); return; }

        ulong carry = 0;
        // The 64-bit factor is split into 32-bit halves. high·bigit has weight 2^32, four bits
        // above a bigit boundary, hence the shift by kChunkSize − kBigitSize into the carry.
        ulong low = factor & 0xFFFFFFFFu;
        ulong high = factor >> kChunkSize;
        for (int i = 0; i < used_digits_; ++i)
        {
          ulong product_low = low * bigits_[i];
          ulong product_high = high * bigits_[i];
          ulong tmp = (carry & kBigitMask) + product_low;
          bigits_[i] = (uint)(tmp & kBigitMask);
          carry = (carry >> kBigitSize) + (tmp >> kBigitSize) +
                  (product_high << (kChunkSize - kBigitSize));
        }
        while (carry != 0)
        {
          EnsureCapacity(used_digits_ + 1);
          bigits_[used_digits_] = (uint)(carry & kBigitMask);
          used_digits_++;
          carry >>= kBigitSize;
        }
      }

      public void Times10() { MultiplyByUInt32(10); }

      private void Square()
      {
        // Squares in place: the digits are first copied into the upper half, then each result
        // column sums its cross products into a 64-bit accumulator, lowest column first.
        int product_length = 2 * used_digits_;
        EnsureCapacity(product_length);
        if (256 <= used_digits_)
          throw new System.NotImplementedException("Bignum.Square");

        ulong accumulator = 0;
        int copy_offset = used_digits_;
        for (int i = 0; i < used_digits_; ++i)
          bigits_[copy_offset + i] = bigits_[i];
        for (int i = 0; i < used_digits_; ++i)
        {
          int bigit_index1 = i;
          int bigit_index2 = 0;
          while (bigit_index1 >= 0)
          {
            uint i1 = bigits_[copy_offset + bigit_index1];
            uint i2 = bigits_[copy_offset + bigit_index2];
            accumulator += (ulong)i1 * i2;
            bigit_index1--;
            bigit_index2++;
          }
          bigits_[i] = (uint)accumulator & kBigitMask;
          accumulator >>= kBigitSize;
        }
        for (int i = used_digits_; i < product_length; ++i)
        {
          int bigit_index1 = used_digits_ - 1;
          int bigit_index2 = i - bigit_index1;
          while (bigit_index2 < used_digits_)
          {
            uint i1 = bigits_[copy_offset + bigit_index1];
            uint i2 = bigits_[copy_offset + bigit_index2];
            accumulator += (ulong)i1 * i2;
            bigit_index1--;
            bigit_index2++;
          }
          bigits_[i] = (uint)accumulator & kBigitMask;
          accumulator >>= kBigitSize;
        }

        used_digits_ = product_length;
        exponent_ *= 2;
        Clamp();
      }

      public void AssignPowerUInt16(ushort base_, int power_exponent)
      {
        if (power_exponent == 0) { AssignUInt16(1); return; }
        Zero();
        int shifts = 0;
        // Factors of two are stripped from the base and applied at the end as one shift, so 10
        // becomes 5 with shifts 1.
        while ((base_ & 1) == 0) { base_ >>= 1; shifts++; }
        int bit_size = 0;
        int tmp_base = base_;
        while (tmp_base != 0) { tmp_base >>= 1; bit_size++; }

        int final_size = bit_size * power_exponent;
        EnsureCapacity(final_size / kBigitSize + 2);

        // Left-to-right binary exponentiation. mask starts one bit below the top bit of
        // power_exponent, because the start value already is base. While the value fits in 32
        // bits, squaring stays in a ulong. Example 10^3: base 5, mask 1; 25, then ×5 gives 125,
        // and the shift by 3 makes 1000.
        int mask = 1;
        while (power_exponent >= mask) mask <<= 1;
        mask >>= 2;
        ulong this_value = base_;

        bool delayed_multipliciation = false;
        const ulong max_32bits = 0xFFFFFFFFul;
        while (mask != 0 && this_value <= max_32bits)
        {
          this_value = this_value * this_value;
          if ((power_exponent & mask) != 0)
          {
            // Covers the top bit_size bits. If they are clear, multiplying by a base of bit_size
            // bits cannot overflow 64 bits; otherwise the multiply is deferred to the Bignum.
            ulong base_bits_mask = ~((1ul << (kDoubleChunkSize - bit_size)) - 1);
            bool high_bits_zero = (this_value & base_bits_mask) == 0;
            if (high_bits_zero)
              this_value *= base_;
            else
              delayed_multipliciation = true;
          }
          mask >>= 1;
        }
        AssignUInt64(this_value);
        if (delayed_multipliciation)
          MultiplyByUInt32(base_);

        // The remaining exponent bits are processed on the Bignum with Square and
        // MultiplyByUInt32.
        while (mask != 0)
        {
          Square();
          if ((power_exponent & mask) != 0)
            MultiplyByUInt32(base_);
          mask >>= 1;
        }
        ShiftLeft(shifts * power_exponent);
      }

      /// <summary>
      /// Returns floor(this / other) and leaves the remainder in this.
      /// Callers guarantee a small quotient (a single decimal digit).
      /// </summary>
      public ushort DivideModuloIntBignum(Bignum other)
      {
        // With fewer bigit positions than other, the quotient is 0 and this stays unchanged.
        if (BigitLength() < other.BigitLength()) return 0;
        Align(other);
        ushort result = 0;
        // While this is longer than other, its top bigit serves as part of the quotient and that
        // multiple of other is subtracted.
        while (BigitLength() > other.BigitLength())
        {
          result += (ushort)bigits_[used_digits_ - 1];
          SubtractTimes(other, (int)bigits_[used_digits_ - 1]);
        }
        uint this_bigit = bigits_[used_digits_ - 1];
        uint other_bigit = other.bigits_[other.used_digits_ - 1];
        // With a one-bigit divisor, dividing the top bigits gives the quotient exactly.
        if (other.used_digits_ == 1)
        {
          int quotient = (int)(this_bigit / other_bigit);
          bigits_[used_digits_ - 1] = this_bigit - other_bigit * (uint)quotient;
          result += (ushort)quotient;
          Clamp();
          return result;
        }
        // Dividing by other_bigit + 1 gives an estimate that cannot exceed the true quotient. Any
        // shortfall is made up below by subtracting other while it is still ≤ this.
        int division_estimate = (int)(this_bigit / (other_bigit + 1));
        result += (ushort)division_estimate;
        SubtractTimes(other, division_estimate);

        if ((uint)(other_bigit * (division_estimate + 1)) > this_bigit)
          return result;

        while (LessEqual(other, this))
        {
          SubtractBignum(other);
          result++;
        }
        return result;
      }

      /// <summary>
      /// Returns 0 for positions below exponent_ or above the top, so numbers with different
      /// exponents compare position by position.
      /// </summary>
      private uint BigitAt(int index)
      {
        if (index >= BigitLength()) return 0;
        if (index < exponent_) return 0;
        return bigits_[index - exponent_];
      }

      public static int Compare(Bignum a, Bignum b)
      {
        // Compares lengths first; at equal lengths, bigits are compared from the top down to the
        // smaller exponent.
        int bigit_length_a = a.BigitLength();
        int bigit_length_b = b.BigitLength();
        if (bigit_length_a < bigit_length_b) return -1;
        if (bigit_length_a > bigit_length_b) return +1;
        for (int i = bigit_length_a - 1; i >= System.Math.Min(a.exponent_, b.exponent_); --i)
        {
          uint bigit_a = a.BigitAt(i);
          uint bigit_b = b.BigitAt(i);
          if (bigit_a < bigit_b) return -1;
          if (bigit_a > bigit_b) return +1;
        }
        return 0;
      }

      public static bool Equal(Bignum a, Bignum b) { return Compare(a, b) == 0; }
      public static bool LessEqual(Bignum a, Bignum b) { return Compare(a, b) <= 0; }
      public static bool Less(Bignum a, Bignum b) { return Compare(a, b) < 0; }

      /// <summary>
      /// Returns the sign of (a + b) − c, with a swapped to be the longer operand. Lengths settle
      /// many cases: a more than one bigit shorter than c gives −1, and a longer than c gives +1.
      /// </summary>
      public static int PlusCompare(Bignum a, Bignum b, Bignum c)
      {
        if (a.BigitLength() < b.BigitLength())
          return PlusCompare(b, a, c);
        if (a.BigitLength() + 1 < c.BigitLength()) return -1;
        if (a.BigitLength() > c.BigitLength()) return +1;
        if (a.exponent_ >= b.BigitLength() && a.BigitLength() < c.BigitLength())
          return -1;

        // Otherwise columns are compared from the top, carrying how far c is ahead of the sum. A
        // borrow above 1 means c leads by more than the lower columns can make up.
        uint borrow = 0;
        int min_exponent = System.Math.Min(System.Math.Min(a.exponent_, b.exponent_), c.exponent_);
        for (int i = c.BigitLength() - 1; i >= min_exponent; --i)
        {
          uint ai = a.BigitAt(i), bi = b.BigitAt(i), ci = c.BigitAt(i);
          uint sum = ai + bi;
          if (sum > ci + borrow) return +1;
          borrow = ci + borrow - sum;
          if (borrow > 1) return -1;
          borrow <<= kBigitSize;
        }
        return borrow == 0 ? 0 : -1;
      }

      /// <summary>
      /// Drops zero bigits at the top, and resets exponent_ when the value is zero so zero has a
      /// single form.
      /// </summary>
      private void Clamp()
      {
        while (used_digits_ > 0 && bigits_[used_digits_ - 1] == 0) used_digits_--;
        if (used_digits_ == 0) exponent_ = 0;
      }

      private void Zero()
      {
        for (int i = 0; i < used_digits_; ++i) bigits_[i] = 0;
        used_digits_ = 0; exponent_ = 0;
      }

      /// <summary>
      /// Moves the digits up and fills in explicit zero bigits, lowering this exponent_ to other's
      /// so subtraction can address other's digits at fixed offsets. Nothing changes if this
      /// already has the smaller exponent.
      /// </summary>
      private void Align(Bignum other)
      {
        if (exponent_ > other.exponent_)
        {
          int zero_digits = exponent_ - other.exponent_;
          EnsureCapacity(used_digits_ + zero_digits);
          for (int i = used_digits_ - 1; i >= 0; --i)
            bigits_[i + zero_digits] = bigits_[i];
          for (int i = 0; i < zero_digits; ++i)
            bigits_[i] = 0;
          used_digits_ += zero_digits;
          exponent_ -= zero_digits;
        }
      }

      /// <summary>
      /// shift_amount is below 28. Bits pushed out of each bigit carry into the next, and a final
      /// carry becomes a new top bigit. A shift of 0 makes no carry, because every bigit is below
      /// 2^28.
      /// </summary>
      private void BigitsShiftLeft(int shift_amount)
      {
        uint carry = 0;
        for (int i = 0; i < used_digits_; ++i)
        {
          uint new_carry = bigits_[i] >> (kBigitSize - shift_amount);
          bigits_[i] = ((bigits_[i] << shift_amount) + carry) & kBigitMask;
          carry = new_carry;
        }
        if (carry != 0)
        {
          bigits_[used_digits_] = carry;
          used_digits_++;
        }
      }

      private void SubtractTimes(Bignum other, int factor)
      {
        // Small factors use repeated SubtractBignum. Larger ones subtract factor·other in one pass
        // with a combined borrow, relying on this being aligned with other as
        // DivideModuloIntBignum arranges.
        const int kThreshold = 3;
        if (factor < kThreshold)
        {
          for (int i = 0; i < factor; i++) SubtractBignum(other);
          return;
        }
        uint borrow = 0;
        int exponent_diff = other.exponent_ - exponent_;
        for (int i = 0; i < other.used_digits_; ++i)
        {
          ulong product = (ulong)factor * other.bigits_[i];
          ulong remove = borrow + product;
          uint difference = bigits_[i + exponent_diff] - (uint)(remove & kBigitMask);
          bigits_[i + exponent_diff] = difference & kBigitMask;
          borrow = (uint)((difference >> (32 - 1)) + (remove >> kBigitSize));
        }
        // Any remaining borrow moves into this object's higher bigits and stops as soon as it
        // reaches zero.
        for (int i = other.used_digits_ + exponent_diff; i < used_digits_; ++i)
        {
          if (borrow == 0) return;
          uint difference = bigits_[i] - borrow;
          bigits_[i] = difference & kBigitMask;
          borrow = difference >> (32 - 1);
        }
        Clamp();
      }
    }
  }
}
