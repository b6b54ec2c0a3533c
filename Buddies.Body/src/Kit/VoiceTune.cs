using System;
using System.Text;
using System.Globalization;

namespace Buddies.Body.Kit
{
    /// <summary>One row of the schema: a name the preset FILES use, a label the editor SHOWS, and the bounds.</summary>
    public sealed class VDef
    {
        public int Id;
        /// <summary>
        /// Renaming this breaks reading any preset saved under the old name; that slider then loads
        /// at its default.
        /// </summary>
        public string Name;     // stable across releases — this is what a .voice.json stores
        public string Label;    // shown in the Voice editor
        public string Tab;    // which tab it lives under
        public string Group;    // a section within the tab
        public string Help;     // one plain sentence about what it is FOR
        public double Min, Max, Def;
        public VKind Kind;
        public string[] Choices; // only for Choice
    }

    /// <summary>
    /// One voice, as a block of numbers. The engine reads
    /// <see cref="V"/>[id] on the audio thread (doubles, indexed by <see cref="VoiceSchema"/>);
    /// the Voice editor and the preset files work with the same array.
    /// <see cref="Sanitize"/> clamps every value into its bounds in place.
    /// </summary>
    public sealed class VoiceTune
    {
        public readonly double[] V;
        public string Name = "";

        public VoiceTune()
        {
            V = new double[VoiceSchema.Count];
            // The schema order fixes each slot; VoiceSchema.All is indexed by the same ids as V.
            for (int i = 0; i < V.Length; i++) V[i] = VoiceSchema.All[i].Def;
        }
        public static VoiceTune Defaults() { return new VoiceTune(); }
        public VoiceTune Clone()
        {
            VoiceTune c = new VoiceTune(); Array.Copy(V, c.V, V.Length); c.Name = Name; return c;
        }
        public void CopyFrom(VoiceTune o)
        {
            if (o == null) return;
            // Copies only the shared length, so a tune of another size neither throws nor
            // overruns.
            Array.Copy(o.V, V, Math.Min(o.V.Length, V.Length));
            Name = o.Name;
        }

        public double this[int id] { get { return V[id]; } set { V[id] = value; } }
        public float F(int id) { return (float)V[id]; }
        /// <summary>
        /// Bools are stored as doubles; 0.5 and above counts as on, matching the snap in Sanitize.
        /// </summary>
        public bool On(int id) { return V[id] >= 0.5; }
        public int Int(int id) { return (int)Math.Round(V[id]); }

        /// <summary>Clamp every value into its schema bounds and refuse NaN/Inf. Ints round, bools snap.</summary>
        public void Sanitize()
        {
            for (int i = 0; i < V.Length; i++)
            {
                VDef d = VoiceSchema.All[i];
                double v = V[i];
                // A NaN or infinite value falls back to the default before clamping, since NaN
                // compares false to both bounds.
                if (double.IsNaN(v) || double.IsInfinity(v)) v = d.Def;
                if (v < d.Min) v = d.Min; else if (v > d.Max) v = d.Max;
                if (d.Kind == VKind.Int || d.Kind == VKind.Choice) v = Math.Round(v);
                else if (d.Kind == VKind.Bool) v = v >= 0.5 ? 1 : 0;
                V[i] = v;
            }
        }

        /// <summary>How many sliders differ from their default — the Voice editor shows this per tab.</summary>
        public int ChangedCount()
        {
            int n = 0;
            // A small tolerance so float round-trips through a preset do not count as changes.
            for (int i = 0; i < V.Length; i++) if (Math.Abs(V[i] - VoiceSchema.All[i].Def) > 1e-9) n++;
            return n;
        }

        // ------------------------------------------------------------ preset file I/O
        // ONE flat JSON object. Every slider is a NAMED key, so an unknown key is ignored (forward compatible)
        // and a missing key keeps that slider's default (backward compatible). Values that are not numbers keep the default.
        // `kind` is the preset family: only a voice preset is read back as a voice.
        public string ToJson(string name)
        {
            StringBuilder sb = new StringBuilder(VoiceSchema.Count * 28);
            // The kind and version header; FromJson refuses anything whose kind is not "voice".
            sb.Append("{\n  \"kind\": \"").Append("voice").Append("\",\n  \"v\": ").Append(1);
            sb.Append(",\n  \"name\": \"").Append(Safe(name)).Append("\",\n  \"p\": {\n");
            for (int i = 0; i < V.Length; i++)
            {
                sb.Append("    \"").Append(VoiceSchema.All[i].Name).Append("\": ").Append(Num(V[i]));
                sb.Append(i + 1 < V.Length ? ",\n" : "\n");
            }
            sb.Append("  }\n}\n");
            return sb.ToString();
        }
        private static string Num(double x)
        {
            // Whole numbers are written without a decimal part; other values use round-trip format
            // so a reload gives back the same double.
            if (x == Math.Floor(x) && Math.Abs(x) < 1e15) return ((long)x).ToString(CultureInfo.InvariantCulture);
            return x.ToString("R", CultureInfo.InvariantCulture);
        }
        private static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length);
            // Only lower-case letters, digits and '-' survive, so the name needs no JSON escaping
            // and stays usable as a file name.
            foreach (char c in s) if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-') b.Append(c);
            return b.ToString();
        }

        public static VoiceTune FromJson(string json, out string why)
        {
            VoiceTune t = new VoiceTune();
            why = null;
            if (string.IsNullOrEmpty(json)) { why = "empty"; return t; }
            // Input over 1 MiB is refused before any scanning.
            if (json.Length > 1048576) { why = "too big"; return t; }
            string kind = Field(json, "kind"), name = Field(json, "name");
            if (kind != "voice") { why = "not a voice preset (kind '" + (kind ?? "?") + "')"; return t; }
            t.Name = Safe(name ?? "");
            int p = json.IndexOf("\"p\"", StringComparison.Ordinal);
            if (p < 0) { why = "no sliders ('p')"; return t; }
            int o = json.IndexOf('{', p);
            if (o < 0) { why = "no sliders"; return t; }
            // guard caps the number of entries read at four times the slider count, so a flood of
            // keys cannot keep the loop going.
            int i = o + 1, n = 0, guard = VoiceSchema.Count * 4;
            while (i < json.Length)
            {
                while (i < json.Length && (json[i] == ' ' || json[i] == '\n' || json[i] == '\r' || json[i] == '\t' || json[i] == ',')) i++;
                if (i >= json.Length || json[i] == '}') break;
                if (json[i] != '"') { why = "bad slider entry"; break; }
                int k0 = i + 1, k1 = json.IndexOf('"', k0);
                if (k1 < 0 || k1 - k0 > 64) { why = "bad slider name"; break; }
                string key = json.Substring(k0, k1 - k0);
                int c = json.IndexOf(':', k1);
                if (c < 0) { why = "bad slider entry"; break; }
                int v0 = c + 1;
                while (v0 < json.Length && json[v0] == ' ') v0++;
                int v1 = v0;
                while (v1 < json.Length && json[v1] != ',' && json[v1] != '}' && json[v1] != '\n' && json[v1] != '\r') v1++;
                if (v1 - v0 > 64) { why = "a value too long"; break; }
                string raw = json.Substring(v0, v1 - v0).Trim();
                int id = VoiceSchema.Id(key);
                if (id >= 0) // unknown key: SKIPPED (forward compatible). Known key with a bad value: kept AT DEFAULT.
                {
                    double val;
                    if (raw == "true") val = 1; else if (raw == "false") val = 0;
                    else if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out val)) val = VoiceSchema.All[id].Def;
                    t.V[id] = val;
                }
                i = v1;
                if (++n > guard) { why = "too many entries"; break; }
            }
            // Values read from file may be out of range; clamping here means the audio thread only
            // sees bounded numbers.
            t.Sanitize();
            return t;
        }
        private static string Field(string json, string key)
        {
            // Finds the first occurrence anywhere in the text, so a matching string inside another
            // value could be taken instead.
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return null;
            int c = json.IndexOf(':', k); if (c < 0) return null;
            int q0 = json.IndexOf('"', c + 1); if (q0 < 0) return null;
            int q1 = json.IndexOf('"', q0 + 1); if (q1 < 0 || q1 - q0 > 80) return null;
            return json.Substring(q0 + 1, q1 - q0 - 1);
        }
    }
}
