/*
 * Parses JSON text into plain .NET values with a recursive-descent reader and writes numbers and
 * strings back as JSON text. All the reader functions share one index into the string. Parse is
 * the reader's entry point, and Val dispatches on the first character to the object, array,
 * string, literal or number reader. Each reader advances the index past what it consumed and
 * throws FormatException at the first fault, which Parse turns into err. The look-ups read parsed
 * dictionaries by key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// The kit's JSON: a strict reader to Dictionary&lt;string, object&gt; / List&lt;object&gt; /
    /// double / string / bool / null, typed look-ups that answer null for a missing or mistyped
    /// field, and the writers the kit's files are saved with. Parse never throws: a fault comes
    /// back as null with the reason in `err`.
    /// </summary>
    public static class KitJson
    {
        /// <summary>Nesting cap; the reader recurses once per level.</summary>
        public const int MaxDepth = 64;

        public static object Parse(string json, out string err)
        {
            err = null;
            // A null text is an error, unlike the JSON text null, which parses to a null value
            // with err left null. Callers must check err, not the result, to tell the two apart.
            if (json == null) { err = "no text"; return null; }
            try
            {
                int i = 0;
                Ws(json, ref i);
                object v = Val(json, ref i, 0);
                Ws(json, ref i);
                // One value per text: anything after it but whitespace, such as a second value, is
                // an error.
                if (i != json.Length) throw new FormatException("trailing data at " + i);
                return v;
            }
            catch (Exception e)
            {
                // Catching Exception, not only FormatException, also covers whatever double.Parse
                // or Substring raises.
                err = e.Message;
                return null;
            }
        }

        // ─── look-ups ───────────────────────────────────────────────────

        public static bool Has(Dictionary<string, object> d, string key) { return d != null && key != null && d.ContainsKey(key); }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            // A missing key, a null value and a value of another type all answer null.
            object o; return d != null && key != null && d.TryGetValue(key, out o) ? o as Dictionary<string, object> : null;
        }

        public static List<object> Arr(Dictionary<string, object> d, string key)
        {
            object o; return d != null && key != null && d.TryGetValue(key, out o) ? o as List<object> : null;
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object o; return d != null && key != null && d.TryGetValue(key, out o) ? o as string : null;
        }

        public static double? Num(Dictionary<string, object> d, string key)
        {
            // Only values the reader produced as double count; a string such as "5" answers null.
            object o; return d != null && key != null && d.TryGetValue(key, out o) ? NumOf(o) : null;
        }

        public static bool? Bool(Dictionary<string, object> d, string key)
        {
            // Only a real bool counts; 0, 1 or "true" answer null.
            object o; return d != null && key != null && d.TryGetValue(key, out o) && o is bool ? (bool)o : (bool?)null;
        }

        /// <summary>A finite number, else null.</summary>
        public static double? NumOf(object o)
        {
            if (!(o is double)) return null;
            double v = (double)o;
            // NaN and infinity are filtered out so callers see only finite numbers.
            return double.IsNaN(v) || double.IsInfinity(v) ? (double?)null : v;
        }

        // ─── writers ────────────────────────────────────────────────────

        /// <summary>A number as JSON text: the shortest form that reads back the same value; a
        /// value that is not finite writes 0.</summary>
        public static string NumText(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            // Since -0 == 0, this also catches negative zero, so both zeros write as "0".
            if (v == 0) return "0";
            // R gives a round-trip form. The exponent letter is lowered, so 1e20 comes out as
            // "1e+20".
            return v.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");
        }

        public static void Num(StringBuilder sb, double v) { sb.Append(NumText(v)); }

        /// <summary>A string as a quoted JSON string, control characters escaped.</summary>
        public static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            // A null string writes as an empty quoted string.
            if (s != null)
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        case '\b': sb.Append("\\b"); break;
                        case '\f': sb.Append("\\f"); break;
                        default:
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else sb.Append(c);
                            break;
                    }
                }
            sb.Append('"');
        }

        // ─── the reader ─────────────────────────────────────────────────

        static void Ws(string s, ref int i)
        { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++; }

        static object Val(string s, ref int i, int depth)
        {
            // Each branch consumes its whole value and leaves i just past it.
            if (i >= s.Length) throw new FormatException("unexpected end");
            char c = s[i];
            // Only containers raise the depth, so a top-level object is depth 1 and the 65th
            // nested level fails in ReadObj or ReadArr.
            if (c == '{') return ReadObj(s, ref i, depth + 1);
            if (c == '[') return ReadArr(s, ref i, depth + 1);
            if (c == '"') return ReadStr(s, ref i);
            if (c == 't') { Lit(s, ref i, "true"); return true; }
            if (c == 'f') { Lit(s, ref i, "false"); return false; }
            if (c == 'n') { Lit(s, ref i, "null"); return null; }
            // Anything else is taken as a number. ReadNum throws when no digit follows, which is
            // how stray characters get reported.
            return ReadNum(s, ref i);
        }

        static void Lit(string s, ref int i, string lit)
        {
            // Ordinal compare of the next lit.Length characters; a cut-off literal such as "tru"
            // at the end fails.
            if (string.CompareOrdinal(s, i, lit, 0, lit.Length) != 0) throw new FormatException("expected " + lit + " at " + i);
            i += lit.Length;
        }

        static Dictionary<string, object> ReadObj(string s, ref int i, int depth)
        {
            if (depth > MaxDepth) throw new FormatException("too deep at " + i);
            var o = new Dictionary<string, object>();
            i++; Ws(s, ref i);
            // The empty object is handled before the loop, so the loop can always demand a key.
            if (i < s.Length && s[i] == '}') { i++; return o; }
            while (true)
            {
                Ws(s, ref i);
                // After a comma a key is required, so a trailing comma before } is rejected here.
                if (i >= s.Length || s[i] != '"') throw new FormatException("expected a key at " + i);
                string k = ReadStr(s, ref i);
                Ws(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("expected ':' at " + i);
                i++; Ws(s, ref i);
                // A repeated key overwrites the earlier value, so the last one wins.
                o[k] = Val(s, ref i, depth);
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return o; }
                throw new FormatException("expected ',' or '}' at " + i);
            }
        }

        static List<object> ReadArr(string s, ref int i, int depth)
        {
            if (depth > MaxDepth) throw new FormatException("too deep at " + i);
            var a = new List<object>();
            i++; Ws(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return a; }
            while (true)
            {
                Ws(s, ref i);
                // After a comma Val runs again; a trailing comma before ] reaches ReadNum and
                // fails there.
                a.Add(Val(s, ref i, depth));
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return a; }
                throw new FormatException("expected ',' or ']' at " + i);
            }
        }

        static string ReadStr(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new FormatException("unterminated string");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                // Raw control characters are not allowed inside strings; they must arrive escaped.
                if (c < 0x20) throw new FormatException("control character in string at " + (i - 1));
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("unterminated escape");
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
                        int u;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u))
                            throw new FormatException("bad \\u escape at " + i);
                        sb.Append((char)u); i += 4; break;
                    default: throw new FormatException("bad escape at " + (i - 1));
                }
            }
        }

        static double ReadNum(string s, ref int i)
        {
            // Scans the JSON number grammar first and parses only the scanned span. Forms that
            // JSON forbids, such as a leading plus or ".5", therefore fail before double.Parse
            // sees them.
            int st = i;
            if (i < s.Length && s[i] == '-') i++;
            int d0 = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            // No digit after the optional minus; the message quotes the character where the number
            // began.
            if (i == d0) throw new FormatException("unexpected '" + (st < s.Length ? s[st] : ' ') + "' at " + st);
            if (i < s.Length && s[i] == '.')
            {
                i++; int f0 = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                // A point must be followed by at least one digit, so "1." fails.
                if (i == f0) throw new FormatException("bad number at " + st);
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                int e0 = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                // An exponent needs digits after its optional sign: "2e+" fails, while "-1.5e3"
                // passes and parses to -1500.
                if (i == e0) throw new FormatException("bad number at " + st);
            }
            // The invariant culture makes the point the decimal separator whatever the machine's
            // locale.
            return double.Parse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
