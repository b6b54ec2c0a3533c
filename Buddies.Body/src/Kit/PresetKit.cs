using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Buddies.Body.Kit
{
    /// <summary>
    /// The preset rules the game and the Lab share: which kinds there are, what a preset name may
    /// be, and the manifest that pins every baked preset by its size and md5.
    ///
    /// The manifest (Resources/Presets/manifest.json) is one JSON object:
    /// <c>{"presets": [{"kind": "voice", "name": "calm", "md5": "…32 hex…", "bytes": 1234}, …]}</c>,
    /// at most one entry per kind.
    /// </summary>
    public static class PresetKit
    {
        public sealed class Entry
        {
            public string kind, name, md5;
            public int bytes;
        }

        public static readonly string[] KINDS = { "buddy-tune", "voice", "moves", "ui", "layout", "theme", "kit", "text", "sound", "deeds" };

        public static bool ValidKind(string kind) { return kind != null && Array.IndexOf(KINDS, kind) >= 0; }

        /// <summary>a-z, 0-9 and '-', 1 to 48 characters, not starting with '-'.</summary>
        public static bool ValidName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 48 || name[0] == '-') return false;
            foreach (char c in name)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
            return true;
        }

        /// <summary>The name a preset carries inside, or "" when it names none.</summary>
        public static string NameOf(string text)
        {
            try
            {
                var o = ReadJson(text) as Dictionary<string, object>;
                return o != null && o.TryGetValue("name", out object v) && v is string s ? s : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Printable ASCII only, for logs and the screen.</summary>
        public static string Ascii(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(c >= ' ' && c <= '~' ? c : '?');
            return sb.ToString();
        }

        /// <summary>A JSON text as dictionaries, lists, strings, doubles, bools and nulls.
        /// Throws on text it cannot read.</summary>
        public static object ReadJson(string text)
        {
            if (string.IsNullOrEmpty(text)) throw new FormatException("empty");
            // A byte-order mark, when a file kept one, is not part of the JSON.
            return MiniJsonReader.Parse(text.TrimStart('\uFEFF'));
        }

        public static string Md5Hex(byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(bytes ?? new byte[0]);
                var sb = new StringBuilder(32);
                foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The manifest's entries by kind. Every entry that cannot be used is left out and said
        /// in <paramref name="problems"/>; a text that is no manifest at all gives an empty set.
        /// </summary>
        public static Dictionary<string, Entry> ParseManifest(string text, List<string> problems)
        {
            var r = new Dictionary<string, Entry>(StringComparer.Ordinal);
            Dictionary<string, object> root;
            try { root = ReadJson(text) as Dictionary<string, object>; }
            catch (Exception) { root = null; }
            if (root == null || !root.TryGetValue("presets", out object list) || !(list is List<object>))
            {
                problems?.Add("the manifest is not a JSON object with a \"presets\" list");
                return r;
            }
            int i = 0;
            foreach (object item in (List<object>)list)
            {
                i++;
                var o = item as Dictionary<string, object>;
                if (o == null) { problems?.Add("entry " + i + " is not an object"); continue; }
                var e = new Entry { kind = Str(o, "kind"), name = Str(o, "name"), md5 = Str(o, "md5") };
                string why = !ValidKind(e.kind) ? "an unknown kind '" + Ascii(e.kind) + "'"
                           : !ValidName(e.name) ? "a bad name '" + Ascii(e.name) + "'"
                           : !Hex32(e.md5) ? "a bad md5"
                           : !(o.TryGetValue("bytes", out object n) && n is double d && d >= 1 && d <= int.MaxValue && d == Math.Floor(d)) ? "a bad size"
                           : r.ContainsKey(e.kind) ? "a second " + e.kind + " entry"
                           : null;
                if (why != null) { problems?.Add("entry " + i + " has " + why); continue; }
                e.bytes = (int)(double)o["bytes"];
                r[e.kind] = e;
            }
            return r;
        }

        /// <summary>The manifest text for these entries (as <see cref="ParseManifest"/> reads it).</summary>
        public static string ManifestJson(IEnumerable<Entry> entries)
        {
            var sb = new StringBuilder("{\n  \"presets\": [");
            bool first = true;
            foreach (Entry e in entries)
            {
                sb.Append(first ? "\n" : ",\n");
                first = false;
                sb.Append("    { \"kind\": \"").Append(e.kind).Append("\", \"name\": \"").Append(e.name)
                  .Append("\", \"md5\": \"").Append(e.md5).Append("\", \"bytes\": ")
                  .Append(e.bytes.ToString(CultureInfo.InvariantCulture)).Append(" }");
            }
            sb.Append(first ? "]\n}\n" : "\n  ]\n}\n");
            return sb.ToString();
        }

        /// <summary>Why these bytes are not the preset the entry pins, or null when they are.</summary>
        public static string Verify(Entry e, byte[] bytes)
        {
            if (e == null) return "not in the manifest";
            if (bytes == null) return "is missing";
            if (bytes.Length != e.bytes) return "is " + bytes.Length + " bytes, the manifest says " + e.bytes;
            string md5 = Md5Hex(bytes);
            if (!string.Equals(md5, e.md5, StringComparison.OrdinalIgnoreCase))
                return "has md5 " + md5 + ", the manifest says " + e.md5;
            return null;
        }

        static string Str(Dictionary<string, object> o, string key)
        {
            return o.TryGetValue(key, out object v) ? v as string : null;
        }

        static bool Hex32(string s)
        {
            if (s == null || s.Length != 32) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }
    }
}
