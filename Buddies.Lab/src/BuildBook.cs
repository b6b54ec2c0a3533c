using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Buddies.Body;

namespace Buddies.Lab
{
    /// <summary>
    /// The builds ledger (StyleLab\builds.json): every finished job as a record, written through a
    /// temp file and read tolerantly -- a missing or mangled file is an empty ledger and a why line,
    /// never a throw. Also the one JSON reader of the lab's tooling files (Dictionary / List /
    /// double / string / bool).
    /// </summary>
    internal static class BuildBook
    {
        /// <summary>Any JSON text as plain values; null with a why line when it does not read.</summary>
        public static object Json(string json, out string why)
        {
            why = null;
            if (string.IsNullOrEmpty(json)) { why = "empty"; return null; }
            try { return MiniJsonReader.Parse(json); }
            catch (Exception e) { why = "not JSON (" + e.GetType().Name + ")"; return null; }
        }

        public static List<BuildRecord> Load(string path, out string why)
        {
            why = null;
            var list = new List<BuildRecord>();
            try
            {
                if (!File.Exists(path)) return list;
                var root = Json(File.ReadAllText(path, Encoding.UTF8), out why) as Dictionary<string, object>;
                if (root == null) { if (why == null) why = "builds.json is not a JSON object"; else why = "builds.json: " + why; return list; }
                object raw;
                var a = root.TryGetValue("builds", out raw) ? raw as List<object> : null;
                if (a == null) { why = "builds.json has no \"builds\" list"; return list; }
                foreach (object o in a)
                {
                    var r = Record(o as Dictionary<string, object>);
                    if (r != null) list.Add(r);
                }
            }
            catch (Exception e) { why = "builds.json did not read: " + BuildRunner.Ascii(e.Message); }
            return list;
        }

        public static bool Save(string path, IList<BuildRecord> list, out string why)
        {
            why = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var sb = new StringBuilder();
                sb.Append("{\n \"note\": \"the Style Lab's build ledger -- the newest last\",\n \"builds\": [");
                for (int i = 0; i < list.Count; i++)
                {
                    var r = list[i];
                    sb.Append(i > 0 ? ",\n  {" : "\n  {");
                    Str(sb, "kind", r.Kind); Str(sb, "time", r.Time); Str(sb, "result", r.Result); Str(sb, "stage", r.Stage);
                    Str(sb, "tag", r.Tag); Str(sb, "flavour", r.Flavour); Str(sb, "apk", r.Apk); Str(sb, "md5", r.Md5);
                    Str(sb, "apkTime", r.ApkTime); Str(sb, "log", r.Log);
                    sb.Append("\"secs\": ").Append(r.Secs.ToString(CultureInfo.InvariantCulture))
                      .Append(", \"exit\": ").Append(r.Exit.ToString(CultureInfo.InvariantCulture))
                      .Append(", \"bytes\": ").Append(r.Bytes.ToString(CultureInfo.InvariantCulture)).Append('}');
                }
                sb.Append("\n ]\n}\n");
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                File.Copy(tmp, path, true);
                File.Delete(tmp);
                return true;
            }
            catch (Exception e)
            {
                why = "builds.json did not write: " + BuildRunner.Ascii(e.Message);
                return false;
            }
        }

        /// <summary>stylelab-swap.json (the last self-rebuild, written by build_android.py stylelab-swap) as a
        /// STYLE LAB record; null with a why line when it does not read.</summary>
        public static BuildRecord FromSwap(string json, out string why)
        {
            var r = Record(Json(json, out why) as Dictionary<string, object>);
            if (r == null) { if (why == null) why = "not a record"; return null; }
            r.Kind = "stylelab";
            if (r.When == DateTime.MinValue) { why = "no time"; return null; }
            return r;
        }

        private static BuildRecord Record(Dictionary<string, object> d)
        {
            if (d == null) return null;
            var r = new BuildRecord
            {
                Kind = S(d, "kind"), Time = S(d, "time"), Result = S(d, "result"), Stage = S(d, "stage"),
                Tag = S(d, "tag"), Flavour = S(d, "flavour"), Apk = S(d, "apk"), Md5 = S(d, "md5"),
                ApkTime = S(d, "apkTime"), Log = S(d, "log"),
                Secs = (int)N(d, "secs", 0), Exit = (int)N(d, "exit", 0), Bytes = (long)N(d, "bytes", -1)
            };
            return r.Result.Length > 0 ? r : null;
        }

        private static string S(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v is string ? (string)v : "";
        }

        private static double N(Dictionary<string, object> d, string k, double dflt)
        {
            object v;
            return d.TryGetValue(k, out v) && v is double ? (double)v : dflt;
        }

        private static void Str(StringBuilder sb, string key, string v)
        {
            sb.Append('"').Append(key).Append("\": \"");
            foreach (char c in v ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32 || c > 126) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append("\", ");
        }
    }

    /// <summary>
    /// The required gates as python tools\gates.py status reports them, one line per gate:
    /// "[gate] NAME fresh", "[gate] NAME stale" or "[gate] NAME stale waived: WHY". A status that names
    /// no gate is unknown (Why set).
    /// </summary>
    internal sealed class GatesState
    {
        public string Why;
        public DateTime At = DateTime.Now;
        public int Required;
        public int Fresh;
        public int Waived;
        public readonly List<string> NotFresh = new List<string>();
        public readonly List<string> WaivedNames = new List<string>();

        /// <summary>Every required gate is fresh and green.</summary>
        public bool Green { get { return Required > 0 && Fresh == Required; } }

        /// <summary>A PLAYER build goes on: every gate is fresh, or carries the curator's waiver.</summary>
        public bool Passes { get { return Required > 0 && Fresh + Waived == Required; } }

        public string WaivedText { get { return Waived == 0 ? "none waived" : "waived: " + string.Join(", ", WaivedNames.ToArray()); } }

        /// <summary>The few words the LAST BUILD line carries.</summary>
        public string Short { get { return "gates " + Fresh + "/" + Required + (Green ? " green" : Passes ? " waived" : " NOT fresh"); } }

        public static GatesState Parse(string text)
        {
            var g = new GatesState();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                var m = Regex.Match(raw.Trim(), @"^\[gate\]\s+(\S+)\s+(fresh|stale)(\s+waived:\s*(.*))?$");
                if (!m.Success) continue;
                g.Required++;
                if (m.Groups[2].Value == "fresh") { g.Fresh++; continue; }
                g.NotFresh.Add(m.Groups[1].Value);
                if (m.Groups[3].Success) { g.Waived++; g.WaivedNames.Add(m.Groups[1].Value); }
            }
            if (g.Required == 0) g.Why = "gates.py status named no gate";
            return g;
        }
    }

    /// <summary>The shell's build pins read from its source (Assets\_Project\Shell\BuildTag.cs), and the APK
    /// file name a build of them gets.</summary>
    internal static class BuildTagFile
    {
        public static bool Read(string path, out string milestone, out string label, out string err)
        {
            milestone = label = "";
            err = null;
            try
            {
                if (!File.Exists(path)) { err = "no " + path; return false; }
                string src = File.ReadAllText(path);
                var m = Regex.Match(src, "const\\s+string\\s+Milestone\\s*=\\s*\"([^\"]+)\"");
                var l = Regex.Match(src, "const\\s+string\\s+Label\\s*=\\s*\"([^\"]+)\"");
                if (!m.Success || !l.Success) { err = "no Milestone / Label in " + Path.GetFileName(path); return false; }
                milestone = m.Groups[1].Value;
                label = l.Groups[1].Value;
                return true;
            }
            catch (Exception e) { err = BuildRunner.Ascii(e.Message); return false; }
        }

        /// <summary>"buddies-b22", "v50.12", "player" -> "buddies-b22-v50.12.apk"; the DEV build is "-dev.apk".</summary>
        public static string ApkName(string milestone, string label, string flavour)
        {
            return milestone + "-" + label + (flavour == "dev" ? "-dev" : "") + ".apk";
        }
    }
}
