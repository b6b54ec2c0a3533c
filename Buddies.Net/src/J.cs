/*
 * Reads and writes the JSON of server answers without throwing on bad values. Each typed reader
 * (Str, Long, Int, Bool) returns a default when the object is null or the key is missing or holds
 * the wrong kind of value. Read and Fill walk a type's public instance fields by reflection: each
 * field takes the value under its own name, nested objects are built recursively, and readonly
 * lists and maps are filled in place through Into. Numbers reach these readers as doubles, which
 * the parser yields, so every integer conversion passes through Long's clamping or a truncating
 * cast.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Buddies.Evolution.Organism;

namespace Buddies.Net
{
    /// <summary>
    /// The JSON helper the net code reads and writes with: a writer over the organism's Json.W,
    /// the organism's parser, and forgiving readers that give a default for a missing, null or
    /// wrongly typed value (a server answer is validated, never trusted).
    /// </summary>
    public static class J
    {
        /// <summary>
        /// The buffer is at least 16 characters, so J.W(0) starts with 16.
        /// </summary>
        public static Json.W W(int capacity) { return new Json.W(new StringBuilder(Math.Max(16, capacity))); }

        /// <summary>
        /// A null string is parsed as "".
        /// </summary>
        public static object Parse(string s) { return Json.Parse(s ?? ""); }

        public static JObj Obj(object v) { return v as JObj; }

        /// <summary>The array's items, or an empty list for anything that is not an array.</summary>
        public static List<object> Arr(object v) { return v as List<object> ?? new List<object>(); }

        public static string Str(JObj o, string k)
        {
            if (o == null) return "";
            // A number or bool under the key gives "", not its text.
            return o[k] as string ?? "";
        }

        public static long Long(JObj o, string k, long dflt)
        {
            if (o == null) return dflt;
            object v = o[k];
            double d;
            if (v is double x) d = x;
            else if (v is string s && s.Length > 0 && s.Length < 24 && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p)) d = p;
            else return dflt;
            if (double.IsNaN(d) || double.IsInfinity(d)) return dflt;
            // The bounds sit just inside the long range so that the cast below never overflows;
            // 1e19 clamps to long.MaxValue.
            if (d >= 9.2e18) return long.MaxValue;
            if (d <= -9.2e18) return long.MinValue;
            // Truncation goes toward zero: 3.9 gives 3 and -3.9 gives -3.
            return (long)Math.Truncate(d);
        }

        public static int Int(JObj o, string k, int dflt)
        {
            long v = Long(o, k, dflt);
            // Long's result is clamped again to int, so 3e10 gives int.MaxValue.
            return v > int.MaxValue ? int.MaxValue : v < int.MinValue ? int.MinValue : (int)v;
        }

        public static bool Bool(JObj o, string k)
        {
            if (o == null) return false;
            object v = o[k];
            // True only for a JSON true or a non-zero number; the string "true" reads as false.
            return v is bool b ? b : v is double d && d != 0;
        }

        /// <summary>Printable ASCII only (other characters become '?'), cut to max characters.</summary>
        public static string Ascii(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || max <= 0) return "";
            var b = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                if (b.Length >= max) break;
                // Each character outside space through '~' becomes '?', so Ascii("héllo", 3) gives
                // "h?l".
                b.Append(c >= ' ' && c <= '~' ? c : '?');
            }
            return b.ToString();
        }

        /// <summary>Exactly 64 lower-case hex digits (a seed, a sha, a key).</summary>
        public static bool IsHex64(string s)
        {
            if (s == null || s.Length != 64) return false;
            // Upper-case hex is refused here, although IsUuid accepts it.
            foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        /// <summary>A uuid as 8-4-4-4-12 hex digits.</summary>
        public static bool IsUuid(string s)
        {
            if (s == null || s.Length != 36) return false;
            for (int i = 0; i < 36; i++)
            {
                char c = s[i];
                // Dashes must sit at positions 8, 13, 18 and 23; every other position may hold hex
                // of either case.
                if (i == 8 || i == 13 || i == 18 || i == 23) { if (c != '-') return false; }
                else if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }
    
        /// <summary>An answer object read from JSON: each public field takes the value under its
        /// own name; a missing or wrongly typed value leaves the field's default.</summary>
        public static T Read<T>(JObj o) where T : new()
        {
            var t = new T();
            Fill(t, o);
            return t;
        }

        public static void Fill(object target, JObj o)
        {
            if (target == null || o == null) return;
            foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only keys present in the object touch a field, so a field's initializer survives
                // a missing key.
                if (!o.Has(f.Name)) continue;
                object v = o[f.Name];
                Type ft = f.FieldType;
                // A readonly field cannot be assigned, so its existing list, map or object is
                // filled in place; a readonly field that is null stays null.
                if (f.IsInitOnly)
                {
                    object cur = f.GetValue(target);
                    if (cur != null) Into(cur, ft, v);
                    continue;
                }
                object got = Value(ft, v, o, f.Name);
                // A null result for a value type, such as an enum, leaves the field's default in
                // place. A null for a reference type is assigned, so an unsupported class field
                // becomes null when its key is present.
                if (got != null || !ft.IsValueType) f.SetValue(target, got);
            }
        }

        static object Value(Type ft, object v, JObj o, string k)
        {
            // A numeric value for a string field becomes its integer text: 42.7 gives "42". Any
            // other kind gives "".
            if (ft == typeof(string)) return v as string ?? (v is double ? Long(o, k, 0).ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
            if (ft == typeof(int)) return Int(o, k, 0);
            if (ft == typeof(long)) return Long(o, k, 0);
            if (ft == typeof(bool)) return Bool(o, k);
            // A ulong is read only from a digit string, with no sign or spaces allowed; a JSON
            // number gives 0.
            if (ft == typeof(ulong)) { ulong u; return v is string us && ulong.TryParse(us, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out u) ? u : 0UL; }
            if (ft == typeof(double)) return v is double d ? d : 0d;
            if (ft == typeof(int[]))
            {
                var a = Arr(v); var r = new int[a.Count];
                // Items that are not numbers become 0, and fractions are truncated, so [1.9, "x"]
                // gives {1, 0}.
                for (int i = 0; i < r.Length; i++) r[i] = a[i] is double d ? (int)d : 0;
                return r;
            }
            // A nested object is created through its parameterless constructor and filled
            // recursively.
            if (ft.IsClass && v is JObj jo && ft.GetConstructor(Type.EmptyTypes) != null)
            {
                object n = Activator.CreateInstance(ft);
                Fill(n, jo);
                return n;
            }
            // A generic class such as List<string> gets a new instance, filled by Into from an
            // array or object.
            if (ft.IsClass && ft.GetConstructor(Type.EmptyTypes) != null && ft.IsGenericType)
            {
                object n = Activator.CreateInstance(ft);
                Into(n, ft, v);
                return n;
            }
            return null;
        }

        // Lists and maps are filled in place (answers keep them readonly).
        static void Into(object cur, Type ft, object v)
        {
            // A non-generic readonly class can only be filled from a JSON object; anything else
            // leaves it unchanged.
            if (!ft.IsGenericType) { if (v is JObj jo) Fill(cur, jo); return; }
            Type g = ft.GetGenericTypeDefinition();
            Type[] a = ft.GetGenericArguments();
            if (g == typeof(List<>))
            {
                // The cast assumes the instance implements IList, as List<T> does.
                var list = (System.Collections.IList)cur;
                foreach (object x in Arr(v))
                {
                    // Items of the wrong kind are skipped, not replaced with defaults, so the list
                    // can be shorter than the array.
                    if (a[0] == typeof(string)) { if (x is string s) list.Add(s); }
                    else if (a[0] == typeof(int)) { if (x is double d) list.Add((int)d); }
                    else if (a[0] == typeof(long)) { if (x is double d) list.Add((long)d); }
                    else if (a[0] == typeof(KeyValuePair<string, string>))
                    {
                        var p = Arr(x);
                        // A pair arrives as a two-item array [key, value]; a non-string value
                        // becomes "", and a non-string key drops the pair.
                        if (p.Count == 2 && p[0] is string pk) list.Add(new KeyValuePair<string, string>(pk, p[1] as string ?? ""));
                    }
                    else if (x is JObj xo && a[0].IsClass && a[0].GetConstructor(Type.EmptyTypes) != null)
                    {
                        object n = Activator.CreateInstance(a[0]);
                        Fill(n, xo);
                        list.Add(n);
                    }
                }
            }
            else if (g == typeof(Dictionary<,>) && a[0] == typeof(string) && v is JObj m)
            {
                // Only string-keyed maps with int, string or long values are filled; any other
                // value type leaves the map as it was.
                var map = (System.Collections.IDictionary)cur;
                foreach (string k in m.Keys)
                {
                    if (a[1] == typeof(int)) map[k] = Int(m, k, 0);
                    else if (a[1] == typeof(string)) map[k] = Str(m, k);
                    else if (a[1] == typeof(long)) map[k] = Long(m, k, 0);
                }
            }
        }
    }
}
