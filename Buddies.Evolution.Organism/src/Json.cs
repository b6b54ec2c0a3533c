using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;
using Buddies.Evolution.Traits;

namespace Buddies.Evolution.Organism;

public sealed class JObj
{
    /// <summary>
    /// Keys holds each key once, in first-insertion order. A repeated key keeps its first position,
    /// but its later value replaces the earlier one in Map.
    /// </summary>
    public readonly List<string> Keys = new List<string>();
    public readonly Dictionary<string, object> Map = new Dictionary<string, object>();
    /// <summary>
    /// A missing key reads as Undefined rather than null, so an absent key and an explicit null
    /// stay apart.
    /// </summary>
    public object this[string k] { get { object v; return Map.TryGetValue(k, out v) ? v : Json.Undefined; } }
    public bool Has(string k) { return Map.ContainsKey(k); }
    public void Add(string k, object v)
    { if (!Map.ContainsKey(k)) Keys.Add(k); Map[k] = v; }
}

public static class Json
{
    // Object values are JObj (keys kept in insertion order),
    // arrays are List<object>. undefined is modelled by singleton Undefined.
    public static readonly object Undefined = new object();

    // ---------------------------------------------------------------- parse
    /// <summary>Nesting cap. The descent is recursive, so a long run of
    /// '[' would overflow the stack before any error is raised.</summary>
    public const int MaxDepth = 64;

    /// <summary>Longest number literal accepted. ECMAScript's own round-trip
    /// string never exceeds a couple of dozen characters.</summary>
    public const int MaxNumberChars = 400;

    public static object Parse(string s)
    {
        int i = 0;
        Ws(s, ref i);
        object v = Val(s, ref i, 0);
        Ws(s, ref i);
        // Only space, tab, LF and CR count as whitespace. Anything else after the value, including
        // a second value, throws.
        if (i != s.Length) throw new FormatException("trailing data at " + i);
        return v;
    }
    static void Ws(string s, ref int i)
    { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++; }

    // Depth is bounded because the walker recurses per nesting level.
    static object Val(string s, ref int i, int depth)
    {
        if (i >= s.Length) throw new FormatException("unexpected end");
        char c = s[i];
        // Each container adds one level and the top-level container is depth 1, so 64 nested
        // levels are accepted and the 65th throws in Deep.
        if (c == '{') return Obj(s, ref i, depth + 1);
        if (c == '[') return Arr(s, ref i, depth + 1);
        if (c == '"') return Str(s, ref i);
        if (c == 't') { Expect(s, ref i, "true"); return true; }
        if (c == 'f') { Expect(s, ref i, "false"); return false; }
        if (c == 'n') { Expect(s, ref i, "null"); return null; }
        // Anything that does not open a string, container or literal is tried as a number. If no
        // number character follows, Num throws.
        return Num(s, ref i);
    }
    static void Expect(string s, ref int i, string lit)
    {
        if (string.CompareOrdinal(s, i, lit, 0, lit.Length) != 0) throw new FormatException("expected " + lit + " at " + i);
        i += lit.Length;
    }
    static void Deep(int depth, int i)
    {
        if (depth > MaxDepth) throw new FormatException("nested deeper than " + MaxDepth + " at " + i);
    }
    static JObj Obj(string s, ref int i, int depth)
    {
        Deep(depth, i);
        var o = new JObj();
        i++; Ws(s, ref i);
        if (s[i] == '}') { i++; return o; }   // empty object
        while (true)
        {
            Ws(s, ref i);
            // Keys must be quoted strings. This also rejects a trailing comma in an object, since
            // after ',' the next token must be '"'.
            string k = Str(s, ref i); Ws(s, ref i);
            if (s[i] != ':') throw new FormatException("expected : at " + i);
            i++; Ws(s, ref i);
            o.Add(k, Val(s, ref i, depth)); Ws(s, ref i);
            if (s[i] == ',') { i++; continue; }
            if (s[i] == '}') { i++; return o; }
            throw new FormatException("expected , or } at " + i);
        }
    }
    static List<object> Arr(string s, ref int i, int depth)
    {
        Deep(depth, i);
        var a = new List<object>();
        i++; Ws(s, ref i);
        if (s[i] == ']') { i++; return a; }
        while (true)
        {
            Ws(s, ref i);
            // After ',' a ']' reaches Num and throws, so a trailing comma in an array is rejected.
            a.Add(Val(s, ref i, depth)); Ws(s, ref i);
            if (s[i] == ',') { i++; continue; }
            if (s[i] == ']') { i++; return a; }
            throw new FormatException("expected , or ] at " + i);
        }
    }
    static string Str(string s, ref int i)
    {
        if (s[i] != '"') throw new FormatException("expected string at " + i);
        i++;
        var sb = new StringBuilder();
        while (true)
        {
            char c = s[i++];
            if (c == '"') break;
            if (c == '\\')
            {
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4; break;
                    default: throw new FormatException("bad escape at " + i);
                }
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }
    /// <summary>Scan a number literal; the fast shortest-form parse is tried
    /// first, the exact decimal parse otherwise.</summary>
    static object Num(string s, ref int i)
    {
        int start = i;
        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        if (i == start) throw new FormatException("bad value at " + start);
        // The length cap runs before either parse, which bounds the BigInteger powers built in
        // ParseDoubleExact.
        if (i - start > MaxNumberChars)
            throw new FormatException("a number longer than " + MaxNumberChars + " chars at " + start);
        double v;
        if (Traits.JsNum.TryParseShortest(s, start, i - start, out v)) return v;
        // Reached only for literals the fast path declines.
        return ParseDoubleExact(s.Substring(start, i - start));
    }
    /// <summary>Decimal string -> double, correctly rounded to the nearest
    /// IEEE-754 double (ties to even), so the parse agrees in the last ulp
    /// with JavaScript's JSON.parse / Number() on exactly the same text, for
    /// the whole range: subnormals, overflow to infinity and underflow to
    /// zero included.</summary>
    public static double ParseDoubleExact(string t)
    {
        if (string.IsNullOrEmpty(t) || t.Length > MaxNumberChars)
            throw new FormatException("bad number (length " + (t == null ? 0 : t.Length) + ")");
        int i = 0; bool neg = false;
        if (t[i] == '+') i++;
        else if (t[i] == '-') { neg = true; i++; }

        var digits = BigInteger.Zero;
        int exp = 0, sig = 0;      // sig = count of significant digits read
        bool any = false;
        for (; i < t.Length && t[i] >= '0' && t[i] <= '9'; i++)
        { digits = digits * 10 + (t[i] - '0'); any = true; if (sig > 0 || t[i] != '0') sig++; }
        if (i < t.Length && t[i] == '.')
        {
            i++;
            for (; i < t.Length && t[i] >= '0' && t[i] <= '9'; i++)
            { digits = digits * 10 + (t[i] - '0'); exp--; any = true; if (sig > 0 || t[i] != '0') sig++; }
        }
        if (!any) throw new FormatException("bad number " + t);
        if (i < t.Length && (t[i] == 'e' || t[i] == 'E'))
        {
            i++;
            bool en = false;
            if (i < t.Length && t[i] == '+') i++;
            else if (i < t.Length && t[i] == '-') { en = true; i++; }
            int ev = 0;
            for (; i < t.Length && t[i] >= '0' && t[i] <= '9'; i++)
                if (ev < 10000000) ev = ev * 10 + (t[i] - '0');
            exp += en ? -ev : ev;                  // huge exponents become inf / 0
        }
        if (i != t.Length) throw new FormatException("bad number " + t);
        if (digits.IsZero) return neg ? -0.0 : 0.0;
        // |value| is at least 10^(exp+sig-1) and below 10^(exp+sig): far past
        // either end of the double range.
        if (exp + sig > 309) return neg ? double.NegativeInfinity : double.PositiveInfinity;
        // The largest double is about 1.8e308, below 10^309. A value under 10^-324 is less than
        // half the smallest subnormal (about 4.9e-324), so it rounds to zero. For "0.0012",
        // exp+sig=-2, so the value lies in [10^-3, 10^-2).
        if (exp + sig <= -324) return neg ? -0.0 : 0.0;

        // Correctly-rounded scaling. value = digits * 10^exp = N / D; N and D
        // are shifted until 2^52 <= N/D < 2^53, with the binary exponent
        // capped at the smallest subnormal's. Floor it, round half-to-even on
        // the remainder, then scale by the binary exponent once.
        BigInteger n, d; int e;
        if (exp >= 0) { n = digits * BigInteger.Pow(10, exp); d = BigInteger.One; }
        else { n = digits; d = BigInteger.Pow(10, -exp); }
        int dk = 0;
        var tooSmall = BigInteger.One << 52;     // below this is subnormal
        var tooBig = BigInteger.One << 53;
        // dk counts net doublings. For "1", n is doubled 52 times to 2^52, giving m=2^52, dk=52
        // and a result of 2^52 * 2^-52 = 1.
        while (n < tooSmall * d) { n <<= 1; dk++; }
        while (n >= tooBig * d) { d <<= 1; dk--; }      // also catches 2^53 exactly
        const int MinExp = 1074;                 // 2^-MinExp is the smallest subnormal
        // Past 1074 the value is subnormal. Doubling d instead keeps dk at 1074, so m holds only
        // the bits a subnormal can carry and rounding happens once, on that remainder.
        if (dk > MinExp)
        {
            int back = dk - MinExp;
            d <<= back; dk = MinExp;
        }
        BigInteger m, rem;
        m = BigInteger.DivRem(n, d, out rem);
        var twice = rem << 1;
        // Rounding up can lift m to 2^53, which still converts exactly.
        if (twice > d || (twice == d && !m.IsEven)) m += 1;   // ties to even
        // Values at or below half the smallest subnormal that passed the 10^-324 cutoff end here.
        if (m.IsZero) return neg ? -0.0 : 0.0;      // underflow to zero
        double v = LdExp((long)m, -dk);
        return neg ? -v : v;
    }

    static double LdExp(long m, int exp)
    {
        // m <= 2^53 fits exactly in a double, so one multiply rounds once
        // (correct rounding; exp2(exp) itself is exact across that range).
        return (double)m * System.Math.Pow(2.0, exp);
    }

    // ---------------------------------------------- accessors (null and
    // Undefined are distinct, as in JS)

    public static bool IsNull(object v) { return v == null || v == Undefined; }
    /// <summary>
    /// This follows JS Number(). Strings are trimmed and "" gives 0. An unparsable string, a JObj
    /// or a list gives NaN.
    /// </summary>
    public static double Num(object v)
    {
        if (v is double d) return d;
        if (v is bool b) return b ? 1 : 0;
        if (v == null) return 0;          // JS: Number(null) = 0
        if (v == Undefined) return double.NaN;
        if (v is string s)
        {
            s = s.Trim();
            if (s.Length == 0) return 0;
            try { return ParseDoubleExact(s); }
            catch (Exception) { return double.NaN; }
        }
        return double.NaN;
    }
    /// <summary>JS truthiness: undefined/null false; "" false; 0/NaN/
    /// -0 false; everything else (strings, objects, arrays) true.</summary>
    public static bool Truthy(object v)
    {
        if (v == null || v == Undefined) return false;
        if (v is bool b) return b;
        // -0 == 0, so -0 is falsy too.
        if (v is double d) return d != 0 && !double.IsNaN(d);
        string s = v as string;          // strings: empty is falsy
        // Non-string values that reach here, such as JObj and lists, are truthy.
        return s == null || s.Length > 0;
    }
    public static List<object> AsArr(object v) { return v as List<object>; }
    public static JObj AsObj(object v) { return v as JObj; }

    // Clamp with non-finite numbers (JSON can carry 1e999 -> inf) falling
    // back to the default.
    public static double? ClampNumN(object v, double lo, double hi, double? dflt = null)
    {
        double t = Num(v);
        // NaN and ±infinity both fail IsFinite and yield the default, which may itself be null.
        if (!Js.IsFinite(t)) return dflt;
        if (t < lo) return lo;
        if (t > hi) return hi;
        return t;
    }
    public static double ClampNum(object v, double lo, double hi, double dflt)
    {
        double t = Num(v);
        // ClampNum("7", 0, 5, 1) gives 5, and ClampNum("x", 0, 5, 1) gives 1.
        if (!Js.IsFinite(t)) return dflt;
        if (t < lo) return lo;
        if (t > hi) return hi;
        return t;
    }
    public static int ClampInt(object v, int lo, int hi)
    { return JsNum.ClampInt(Num(v), lo, hi); }

    /// <summary>JS String(v) for the parsed value kinds.</summary>
    public static string JsString(object v)
    {
        if (v == null) return "null";
        if (v == Undefined) return "undefined";
        if (v is bool b) return b ? "true" : "false";
        if (v is double d) return Traits.JsNum.ToString(d);
        return v as string ?? "[object Object]";
    }

    // ---------------------------------------------------------------- stringify
    /// <summary>Pooled JSON writer. A W is either Rent()-ed and used on ONE
    /// thread — the pool itself is lock-guarded — or owned by a caller that
    /// seeds it over its own reused buffer.</summary>
    public sealed class W
    {
        /// <summary>
        /// At most two idle writers are kept. A release into a full pool is dropped.
        /// </summary>
        private const int POOL_MAX = 2;
        private static readonly object poolLock = new object();
        private static readonly W[] pool = new W[POOL_MAX];
        private static int poolN;

        public W() : this(new StringBuilder(1 << 18)) { }
        private StringBuilder sb;
        private bool first = true;   // comma-separation state — reset per use
        private int cap;   // builder capacity we manage

        public W(StringBuilder into)
        {
            if (into == null) throw new ArgumentNullException(nameof(into));
            // The buffer is caller-owned; it is cleared before use.
            into.Length = 0;
            // cap starts at the caller's capacity. Once Reset finds that outgrown it swaps in a
            // new builder, and the caller's builder is no longer written.
            sb = into; cap = into.Capacity;
        }
        private bool pooled;
        /// <summary>
        /// first is true right after an opening bracket or a key, so the next item gets no comma.
        /// Obj().Key("a").Int(1).Key("b").Int(2).End() yields {"a":1,"b":2}.
        /// </summary>
        private void Sep() { if (!first) sb.Append(','); first = false; }

        public W Obj()
        {
            Sep(); sb.Append('{'); first = true; return this;
        }

        public W End()
        {
            // A closed container counts as an item, so the sibling after it gets its comma.
            sb.Append('}'); first = false; return this;
        }

        public W Arr()
        {
            Sep(); sb.Append('['); first = true; return this;
        }

        public W EndArr()
        {
            sb.Append(']'); first = false; return this;
        }

        public W Key(string k)
        {
            // first is set here so the value after the key gets no comma.
            Sep(); JsNum.AppendJsonString(sb, k); sb.Append(':'); first = true; return this;
        }

        /// <summary>Append an already-rendered JSON fragment verbatim (it stays
        /// inside the current comma-separated container), for stitching a large
        /// piece together outside the writer without copying it through a string.</summary>
        public W Raw(string s)
        {
            Sep(); sb.Append(s); return this;
        }

        public W Str(string s)
        {
            Sep();
            if (s == null) sb.Append("null"); else JsNum.AppendJsonString(sb, s);
            return this;
        }

        public W Bool(bool b)
        {
            // Going through Raw applies the separator, so literals sit in containers like any
            // other value.
            return Raw(b ? "true" : "false");
        }

        public W Null()
        {
            return Raw("null");
        }

        public W Int(long v)
        {
            Sep(); JsNum.AppendInt(sb, v); return this;
        }

        public W Int(uint v)
        {
            Sep(); JsNum.AppendInt(sb, v); return this;
        }

        public W Dbl(double v)
        {
            // NaN and ±infinity become null, as JSON.stringify writes them.
            Sep(); if (double.IsNaN(v) || double.IsInfinity(v)) sb.Append("null");
                   else Traits.JsNum.AppendTo(sb, v); return this;
        }

        public W DblN(double? v)
        {
            return v.HasValue ? Dbl(v.Value) : Null();
        }

        public W IntN(long? v)
        {
            return v.HasValue ? Int(v.Value) : Null();
        }

        public W F32s(float[] a)
        {
            Arr();
            // Each float is widened to double first. 0.1f widens to 0.10000000149011612, not 0.1.
            if (a != null) for (int i = 0; i < a.Length; i++) Dbl(a[i]);
            return EndArr();
        }

        public W Ints(byte[] a)
        {
            Arr();
            if (a != null) for (int i = 0; i < a.Length; i++) Int(a[i]);
            return EndArr();
        }

        public W Ints(ushort[] a)
        {
            Arr();
            if (a != null) for (int i = 0; i < a.Length; i++) Int(a[i]);
            return EndArr();
        }

        public W Ints(short[] a)
        {
            Arr();
            if (a != null) for (int i = 0; i < a.Length; i++) Int(a[i]);
            return EndArr();
        }

        public W Ints(sbyte[] a)
        {
            Arr();
            if (a != null) for (int i = 0; i < a.Length; i++) Int(a[i]);
            return EndArr();
        }

        public W Ints(int[] a)
        {
            Arr();
            if (a != null) for (int i = 0; i < a.Length; i++) Int(a[i]);
            return EndArr();
        }

        public W Dbls(double[] a)
        {
            Arr();
            if (a != null) for (int i = 0; i < a.Length; i++) Dbl(a[i]);
            return EndArr();
        }
        static readonly char[] HEXD = { '0','1','2','3','4','5','6','7','8','9','a','b','c','d','e','f' };
        public W Hex(byte[] a)
        {
            Sep(); sb.Append('"');
            // Each byte becomes two lowercase digits, high nibble first, so 0xAB becomes "ab". A
            // null array writes "".
            if (a != null) for (int i = 0; i < a.Length; i++) { int v = a[i]; sb.Append(HEXD[v >> 4]).Append(HEXD[v & 15]); }
            sb.Append('"'); return this;
        }

        /// <summary>
        /// Read the text or Builder before Release. Once the writer is pooled, a later Rent resets
        /// its buffer. Reset may also replace the builder, which leaves an earlier Builder
        /// reference stale.
        /// </summary>
        public override string ToString() { return sb.ToString(); }
        /// <summary>The builder holding the bytes, for callers that need the
        /// length to stitch several payloads together outside the writer.</summary>
        public StringBuilder Builder { get { return sb; } }
        public int Length { get { return sb.Length; } }

        /// <summary>Clear the writer for reuse. A builder that outgrew the
        /// managed capacity is replaced by one with 1.25x headroom; otherwise
        /// the buffer is kept. Returns this for chaining.</summary>
        public W Reset()
        {
            // depth holds the written length. With a managed capacity of 1000 and 2000 chars
            // written, the new builder gets 2500. A default writer starts at 262144.
            int depth = sb.Length;
            if (depth > cap)
            {
                cap = depth + (depth >> 2);   // 1.25x headroom
                sb = new StringBuilder(cap);
            }
            else
            {
                sb.Length = 0;
            }
            first = true;    // a reused pooled W must not inherit comma state
            return this;
        }
        public static W Rent()
        {
            // Take from the pool without holding the lock across the
            // allocation on a miss.
            W w = null;
            // pooled is cleared on the way out so this writer can be released again later. Reset
            // runs after the lock is dropped.
            lock (poolLock)
                if (poolN > 0) { w = pool[--poolN]; pool[poolN] = null; w.pooled = false; }
            return w != null ? w.Reset() : new W();
        }

        /// <summary>Return a W to the static pool after its StringBuilder has been
        /// consumed. Ignored if it is already pooled or the pool is full.</summary>
        public void Release()
        {
            lock (poolLock)
            {
                // pooled makes a second Release of the same writer a no-op, so it never sits in
                // the pool twice.
                if (pooled || poolN >= POOL_MAX) return;
                pooled = true;
                pool[poolN++] = this;
            }
        }
    }
}
