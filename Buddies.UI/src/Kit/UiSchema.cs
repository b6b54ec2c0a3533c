using System;
using System.Globalization;
using System.Text;

namespace Buddies.UI.Kit
{
    public enum UKind { Float, Int, Bool, Choice, Color }

    public sealed class UDef
    {
        public int Id;
        public string Name, Label, Screen, Panel, Group, Help;
        public double Min, Max, Def;
        public UKind Kind;
        /// <summary>
        /// Choices are stored as an index number, not text.
        /// </summary>
        public string[] Choices; // Kind == Choice; stored as the index so diffs stay numeric
    }

    /// <summary>
    /// A tunable panel: its 19 knobs start at <see cref="Base"/>.
    /// </summary>
    public sealed class UiPanel
    {
        public int Index, Base;
        public string Id, Screen, Label, Help;
        public override string ToString() { return Id; }
    }

    public sealed class UiKnob
    {
        public int Id;
        public UDef Def;
        public float D;
        public override string ToString() { return Def == null ? "?" : Def.Name; }
    }

    public sealed class UiTune
    {
        /// <summary>Anything bigger is not a tune. This keeps a mangled file
        /// from being parsed at all.</summary>
        public const int MaxBytes = 1 << 20;

        public readonly double[] V;
        public int Unknown;      // knobs the file names that this build has no slot for
        public string Name = ""; // the preset name; carried, not applied

        public UiTune()
        {
            var ks = UiSchema.All;
            V = new double[ks.Count];
            // Every slot starts at its schema default, so a new tune has no changes.
            for (int i = 0; i < V.Length; i++) V[i] = ks[i].Def;
        }

        /// <summary>An independent copy.</summary>
        public UiTune Clone()
        {
            var t = new UiTune { Name = Name, Unknown = Unknown };
            Array.Copy(V, t.V, V.Length);
            return t;
        }

        /// <summary>Clamp and repair in place: NaN or infinity → default, out
        /// of range → nearest edge, integral kinds rounded.</summary>
        public void Sanitize()
        {
            var ks = UiSchema.All;
            for (int i = 0; i < V.Length; i++)
            {
                UDef d = ks[i];
                double x = V[i];
                if (double.IsNaN(x) || double.IsInfinity(x)) x = d.Def;
                if (x < d.Min) x = d.Min;
                if (x > d.Max) x = d.Max;
                // Colours are rounded like ints, so a packed colour stays a whole number.
                if (d.Kind == UKind.Int || d.Kind == UKind.Choice || d.Kind == UKind.Color) x = Math.Round(x);
                else if (d.Kind == UKind.Bool) x = (x >= 0.5) ? 1 : 0;
                V[i] = x;
            }
        }

        /// <summary>True when the knob is moved off its declared default.</summary>
        public bool Differs(int i)
        {
            // The 1e-9 tolerance keeps float noise from counting as a change.
            return Math.Abs(V[i] - UiSchema.All[i].Def) > 1e-9;
        }

        public int ChangedCount()
        {
            int c = 0;
            for (int i = 0; i < V.Length; i++) if (Differs(i)) c++;
            return c;
        }

        public int ChangedIn(UiPanel p)
        {
            int c = 0;
            // 19 is the per-panel knob count from Base, matching the UiPanel summary.
            for (int i = 0; i < 19; i++) if (Differs(p.Base + i)) c++;
            return c;
        }

        public void Reset(int i)
        {
            V[i] = UiSchema.All[i].Def;
        }

        public void ResetPanel(UiPanel p)
        {
            for (int i = 0; i < 19; i++) Reset(p.Base + i);
        }

        /// <summary>Stable JSON, <c>"kind": "ui"</c>, listing only changed
        /// knobs. Keyed by name, not slot.</summary>
        public string ToJson(string name)
        {
            var sb = new StringBuilder(256);
            sb.Append("{\n  \"kind\": \"").Append("ui")
              .Append("\",\n  \"v\": ").Append(1)
              .Append(",\n  \"name\": \"").Append(Safe(name)).Append("\",\n  \"p\": {");
            bool first = true;
            var ks = UiSchema.All;
            for (int i = 0; i < V.Length; i++)
            {
                if (!Differs(i)) continue;
                sb.Append(first ? "\n" : ",\n");
                first = false;
                // Names go out unescaped; they come from the schema.
                sb.Append("    \"").Append(ks[i].Name).Append("\": ").Append(Num(V[i]));
            }
            // With no changes "p" closes on the same line as its opening brace.
            sb.Append(first ? "}\n}\n" : "\n  }\n}\n");
            return sb.ToString();
        }

        static string Num(double x)
        {
            // Round-trip ("R") so no value drifts through a save.
            if (x == Math.Floor(x) && Math.Abs(x) < 1e15)
                return ((long)x).ToString(CultureInfo.InvariantCulture);
            return x.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>Reduce a name to lowercase letters, digits and '-', at
        /// most 48 characters.</summary>
        public static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
                    if (sb.Length < 48) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Parse a preset with a small grammar matching what
        /// <see cref="ToJson"/> writes. A malformed file yields a tune with
        /// <paramref name="why"/> set, never an exception: a typo in a
        /// hand-edited file must cost one knob, not the import.</summary>
        public static UiTune FromJson(string json, out string why)
        {
            var t = new UiTune();
            why = null;
            if (string.IsNullOrEmpty(json)) { why = "empty"; return t; }
            if (json.Length > MaxBytes) { why = "too big"; return t; }

            string kind = Field(json, "kind");
            string name = Field(json, "name");
            // Any kind other than "ui" yields a default tune, so importing the wrong file changes
            // nothing.
            if (kind != "ui") { why = "not a ui preset (kind '" + (kind ?? "?") + "')"; return t; }
            t.Name = Safe(name ?? "");

            // The first "p" key in the text is taken, wherever it sits.
            int ps = json.IndexOf("\"p\"", StringComparison.Ordinal);
            if (ps < 0) { why = "no knobs ('p')"; return t; }
            int open = json.IndexOf('{', ps);
            if (open < 0) { why = "no knobs"; return t; }

            int i = open + 1, guard = 0;
            // The guard caps loop passes, so a file of endless junk entries stops parsing.
            int limit = UiSchema.Count * 2 + 64;
            while (i < json.Length)
            {
                while (i < json.Length && (json[i] == ' ' || json[i] == '\n' || json[i] == '\r' || json[i] == '\t' || json[i] == ',')) i++;
                if (i >= json.Length || json[i] == '}') break;
                if (json[i] != '"') { why = "bad knob entry"; break; }
                int ns = i + 1, ne = json.IndexOf('"', ns);
                if (ne < 0 || ne - ns > 96) { why = "bad knob name"; break; }
                string key = json.Substring(ns, ne - ns);
                int colon = json.IndexOf(':', ne);
                if (colon < 0) { why = "bad knob entry"; break; }
                int vs = colon + 1;
                while (vs < json.Length && json[vs] == ' ') vs++;
                int ve = vs;
                while (ve < json.Length && json[ve] != ',' && json[ve] != '}' && json[ve] != '\n' && json[ve] != '\r') ve++;
                if (ve - vs > 64) { why = "a value too long"; break; }
                string raw = json.Substring(vs, ve - vs).Trim();

                int id = UiSchema.Id(key);
                if (id >= 0)
                {
                    double d;
                    if (raw == "true") d = 1;
                    else if (raw == "false") d = 0;
                    else if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) d = UiSchema.All[id].Def;
                    t.V[id] = d;
                }
                else t.Unknown++;
                i = ve;
                if (++guard > limit) { why = "too many entries"; break; }
            }
            // Parsed values are clamped and rounded here, so no value ever escapes the schema
            // ranges.
            t.Sanitize();
            return t;
        }

        static string Field(string json, string key)
        {
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return null;
            int c = json.IndexOf(':', k);
            if (c < 0) return null;
            int q1 = json.IndexOf('"', c + 1);
            if (q1 < 0) return null;
            int q2 = json.IndexOf('"', q1 + 1);
            // Values longer than 80 characters between quotes are treated as missing.
            if (q2 < 0 || q2 - q1 > 80) return null;
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }
    }
}
