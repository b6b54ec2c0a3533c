using System;
using System.Collections.Generic;
using System.IO;
using Buddies.Body;
using Buddies.Body.Kit;
using Entry = Buddies.Body.Kit.PresetKit.Entry;

namespace Buddies.Lab
{
    /// <summary>
    /// The one piece every page used to repeat: working presets on disk, and what the game
    /// has baked. The game's manifest is CROSS-CHECKED against the bytes actually on disk,
    /// and a disagreement is said out loud instead of one side quietly winning.
    /// </summary>
    internal static class LabDisk
    {
        /// <summary>Kind order the pages use: bake / history / list / buttons.</summary>
        public static readonly string[] Kinds = { "buddy-tune", "moves", "voice", "ui", "text", "sound" };

        /// <summary>
        /// No BOM is written on save or bake, so the bytes hashed and compared are exactly the
        /// text's bytes.
        /// </summary>
        public static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);

        /// <summary>Largest preset the lab reads, saves or bakes.</summary>
        private const int MaxBytes = 1048576;

        /// <summary>
        /// Output hooks that default to the Unity console; they can be swapped so the disk code
        /// runs without Unity logging.
        /// </summary>
        internal static Action<string> Info = m => UnityEngine.Debug.Log(m);
        internal static Action<string> Error = m => UnityEngine.Debug.LogError(m);
        /// <summary>
        /// Called after a successful bake. Bake swallows any exception it throws, so a failing
        /// listener never turns a bake into a failure.
        /// </summary>
        internal static Action<string, string> Baked = (kind, name) => { };

        /// <summary>
        /// The text of a working file. A file with a UTF-8 BOM must not dirty its own md5.
        /// </summary>
        public static string Decode(byte[] b)
        {
            if (b == null) return null;
            var s = Utf8.GetString(b);
            // Only the decoded text drops the BOM. Md5 and byte comparisons always use the raw
            // bytes, so a BOM file still hashes as its bytes on disk.
            return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
        }

        public static bool SameBytes(byte[] a, byte[] b)
        {
            // Null never equals anything, not even another null. A missing file therefore always
            // counts as different.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Cleans a typed preset name the same way BuddyTuneFile.CleanName does, then drops
        /// any LEADING "-", which CleanName leaves in place.
        /// </summary>
        public static string Clean(string typed)
        {
            // A null name is cleaned as an empty string, so the result is never null.
            var n = BuddyTuneFile.CleanName(typed ?? "");
            while (n.StartsWith("-", StringComparison.Ordinal)) n = n.Substring(1);
            return n;
        }

        /// <summary>
        /// Reads "name" and "kind" out of a working JSON file without trusting the parser not to
        /// throw. False means the file is not a JSON object at all.
        /// </summary>
        public static bool Fields(string json, out string name, out string kind)
        {
            name = "";
            kind = "";
            try
            {
                // Any non-object root, such as an array, a string or a number, counts as "not a
                // JSON object", the same as a parse exception.
                var root = MiniJsonReader.Parse(json ?? "") as Dictionary<string, object>;
                if (root == null) return false;
                object v;
                // A missing or non-string "name" or "kind" stays "", and the method still returns
                // true.
                if (root.TryGetValue("name", out v) && v is string) name = (string)v;
                if (root.TryGetValue("kind", out v) && v is string) kind = (string)v;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The game's manifest, or null when there is none; parse problems collect into
        /// <paramref name="problems"/>.
        /// </summary>
        public static Dictionary<string, PresetKit.Entry> ReadManifest(List<string> problems)
        {
            // No manifest file gives null, which callers treat as "nothing baked". That is
            // different from a manifest that exists but has problems.
            if (!File.Exists(LabPaths.Manifest)) return null;
            return PresetKit.ParseManifest(Decode(File.ReadAllBytes(LabPaths.Manifest)), problems);
        }

        /// <summary>
        /// What the game baked for one kind, every defect NAMED, returned with what WAS there to
        /// read (Text null only when nothing resolved).
        /// </summary>
        public static BakedState ReadBaked(string kind)
        {
            var st = new BakedState { Kind = kind };
            try
            {
                var problems = new List<string>();
                var m = ReadManifest(problems);
                // Manifest problems are only a warning here. Whatever entries did parse are still
                // used.
                if (problems.Count > 0) st.Warning = "manifest: " + string.Join("; ", problems.ToArray());
                Entry e;
                // A kind absent from the manifest returns a state with no Entry, no Problem and no
                // Text.
                if (m == null || !m.TryGetValue(kind, out e)) return st;
                st.Entry = e;
                var file = LabPaths.GameFile(kind);
                var raw = File.Exists(file) ? File.ReadAllBytes(file) : null;
                // Verify gets null when the game file is missing, so a manifest entry without its
                // file shows up as a named problem rather than as nothing baked.
                var bad = PresetKit.Verify(e, raw);
                if (bad != null)
                {
                    st.Problem = bad;
                    return st;
                }
                st.Text = Decode(raw);
            }
            catch (Exception ex)
            {
                st.Problem = "unreadable: " + ex.Message;
                // A thrown read discards any Text, so Text is never set alongside an exception
                // problem.
                st.Text = null;
            }
            return st;
        }

        /// <summary>
        /// The baked buddy-tune, or an empty tune file when none reads; a file without a name
        /// takes the baked entry's name.
        /// </summary>
        public static BuddyTuneFile BakedTune(out BakedState st)
        {
            st = ReadBaked("buddy-tune");
            if (!st.Ok) return new BuddyTuneFile();
            try
            {
                var f = BuddyTuneFile.FromJson(st.Text, new BuddyTune(), new BuddyAnim());
                // An unnamed tune file is labelled with the manifest's name for it.
                if (f.name.Length == 0) f.name = st.Name;
                return f;
            }
            catch (Exception ex)
            {
                // A tune that verified on disk but does not load is marked through the same
                // Problem, so Ok stops holding for the caller.
                st.Problem = "unreadable: " + ex.Message;
                st.Text = null;
                return new BuddyTuneFile();
            }
        }

        /// <summary>
        /// Every working preset of one kind, with the baked state ALREADY worked out for each
        /// (one manifest read for the whole list).
        /// </summary>
        public static List<PresetFile> List(string kind)
        {
            var r = new List<PresetFile>();
            // One manifest read and one game-file verify are shared by every file in the list.
            var baked = ReadBaked(kind);
            var dir = LabPaths.Presets(kind);
            if (!Directory.Exists(dir)) return r;
            foreach (var f in Directory.GetFiles(dir, "*.json"))
            {
                var p = new PresetFile { Kind = kind, Path = f, Name = Path.GetFileNameWithoutExtension(f) };
                try
                {
                    var info = new FileInfo(f);
                    p.Bytes = info.Length;
                    p.Time = info.LastWriteTime;
                    // Empty files and files over 1 MiB (1048576 bytes) are listed with a problem
                    // and never read.
                    if (p.Bytes <= 0 || p.Bytes > MaxBytes)
                    {
                        p.Problem = "size " + p.Bytes + " bytes";
                        r.Add(p);  // bytes never read -- a preset of a gigabyte is not read whole
                        continue;
                    }
                    var raw = File.ReadAllBytes(f);
                    p.Md5 = PresetKit.Md5Hex(raw);
                    // The file is still hashed and checked against bake and history even when it
                    // is not a JSON object.
                    if (!Fields(Decode(raw), out p.NameInside, out p.KindInside)) p.Problem = "not a JSON object";
                    // A preset counts as baked only when both the name and the md5 match the
                    // manifest entry. A renamed copy with the same bytes is not marked baked.
                    p.Baked = baked.Entry != null && baked.Entry.name == p.Name && baked.Entry.md5 == p.Md5;
                    var hist = LabPaths.HistoryFile(kind, p.Name);
                    p.History = File.Exists(hist);
                    if (p.History) p.HistoryDiffers = !SameBytes(File.ReadAllBytes(hist), raw);
                }
                catch (Exception ex)
                {
                    p.Problem = "unreadable: " + ex.Message;
                }
                r.Add(p);
            }
            // Ordinal sort gives the same order on every machine, whatever the culture.
            r.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return r;
        }

        /// <summary>
        /// The refusal a bake of this name and these bytes meets, or null when both are clear:
        /// an archived history file with other contents, or the game's manifest recording this
        /// name with another md5. An unreadable manifest is NOT treated as a clash.
        /// </summary>
        public static string BakedNameClash(string kind, string name, byte[] bytes)
        {
            var hist = LabPaths.HistoryFile(kind, name);
            // History is checked first and without a try. An archived name with other bytes always
            // refuses, and a read error there reaches the caller's catch.
            if (File.Exists(hist) && !SameBytes(File.ReadAllBytes(hist), bytes))
                return "'" + name + "' was baked with other contents -- a baked name is never rewritten;"
                     + " save it under a new name";
            try
            {
                // Null collects no problems; any exception from the manifest read is swallowed
                // below, so only a readable clash refuses.
                var m = ReadManifest(null);
                Entry old;
                if (m != null && m.TryGetValue(kind, out old) && old.name == name
                    && old.md5 != PresetKit.Md5Hex(bytes))
                    return "the game's baked " + kind + " is '" + name + "' with other contents"
                         + " -- a baked name is never rewritten; save it under a new name";
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Saves text under a checked name: refuses an empty / too-long / badly-named preset, a
        /// name that already holds DIFFERENT contents (<paramref name="overwrite"/> allows it)
        /// -- but never one that holds the game's BAKED name with other contents, which can only
        /// ever be a new name (a preset save must not cover up what the game ships) -- and
        /// writes through a staging file.
        /// </summary>
        public static bool Save(string kind, string name, string text, bool overwrite, out string why)
        {
            why = null;
            if (!PresetKit.ValidName(name))
            {
                why = "a preset name is a-z, 0-9 and '-' (1 to 48 characters, not starting with '-')";
                return false;
            }
            // A null text becomes zero bytes and is refused by the size check below.
            var bytes = Utf8.GetBytes(text ?? "");
            if (bytes.Length == 0 || bytes.Length > MaxBytes)
            {
                why = "the preset is " + bytes.Length + " bytes (1 .. " + MaxBytes + ")";
                return false;
            }
            try
            {
                // The baked-name check runs before the overwrite check, so overwrite=true can
                // never replace a baked name's contents.
                why = BakedNameClash(kind, name, bytes);
                if (why != null) return false;
                var path = LabPaths.PresetFile(kind, name);
                if (File.Exists(path) && !overwrite)
                {
                    // Saving identical bytes under an existing name succeeds without writing, even
                    // with overwrite off.
                    if (SameBytes(File.ReadAllBytes(path), bytes)) return true;  // identical: saved
                    why = "exists";
                    return false;
                }
                Directory.CreateDirectory(LabPaths.Presets(kind));
                WriteAtomic(path, bytes);
                Info("[LAB] saved " + kind + " '" + name + "' md5 " + PresetKit.Md5Hex(bytes)
                     + " -> " + LabText.Ascii(path));
                return true;
            }
            catch (Exception ex)
            {
                why = "save failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Bakes one working preset into the game: validates it, writes game\ + manifest,
        /// archives history\, then reads ALL of it back (file bytes AND an independent
        /// manifest parse). <paramref name="check"/> is the owning page's loader mapped to its
        /// problem string (null when it reads it).
        /// </summary>
        public static bool Bake(string kind, string name, Func<string, string> check, out string msg)
        {
            msg = "";
            try
            {
                if (!PresetKit.ValidKind(kind))
                {
                    msg = "unknown preset kind '" + kind + "'";
                    return false;
                }
                var src = LabPaths.PresetFile(kind, name);
                if (!File.Exists(src))
                {
                    msg = "no working preset '" + name + "' (" + src + ")";
                    return false;
                }
                var bytes = File.ReadAllBytes(src);
                if (bytes.Length == 0 || bytes.Length > MaxBytes)
                {
                    msg = "the preset is " + bytes.Length + " bytes -- refused";
                    return false;
                }
                var text = Decode(bytes);
                string innerName, innerKind;
                if (!Fields(text, out innerName, out innerKind))
                {
                    msg = "'" + name + "' is not a JSON object -- refused";
                    return false;
                }
                // Both ordinal comparisons must match the file name and kind, so a copied file
                // still carrying its old name inside is refused.
                if (innerKind != kind || innerName != name)
                {
                    msg = "'" + name + "' carries kind '" + innerKind + "' / name '" + innerName
                          + "' inside -- LOAD it and SAVE AS a name first (the name goes inside the file)";
                    return false;
                }
                // A null check skips content validation, so only the name and kind fields are
                // checked.
                var why = check != null ? check(text) : null;
                if (why != null)
                {
                    msg = "'" + name + "' does not read as a " + kind + " preset: " + why + " -- refused";
                    return false;
                }
                // A baked name always carries the bytes it was baked WITH: one whose recorded
                // contents differ is never rewritten...
                var clash = BakedNameClash(kind, name, bytes);
                if (clash != null)
                {
                    msg = "BAKE REFUSED: " + clash;
                    return false;
                }
                // ... and the manifest is parsed BEFORE this kind is replaced: a manifest with
                // problems is never rewritten over.
                var problems = new List<string>();
                // Read after the clash check and immediately before the rewrite. Any parse problem
                // refuses, because rewriting would drop the entries that did not parse.
                var old = ReadManifest(problems);
                if (problems.Count > 0)
                {
                    msg = "BAKE REFUSED: the game's manifest has problems (" + string.Join("; ", problems.ToArray())
                          + ") -- fix it by hand first";
                    return false;
                }
                var entries = new List<Entry>();
                // The entries of all other kinds are carried over unchanged, and this kind's old
                // entry is replaced.
                if (old != null) foreach (var kv in old) if (kv.Key != kind) entries.Add(kv.Value);
                var mine = new Entry { kind = kind, name = name, md5 = PresetKit.Md5Hex(bytes), bytes = bytes.Length };
                entries.Add(mine);
                Directory.CreateDirectory(LabPaths.Game);
                // The game file goes first. If the bake fails between the two writes, the manifest
                // still names the old md5, so ReadBaked reports a mismatch instead of a false
                // success.
                WriteAtomic(LabPaths.GameFile(kind), bytes);
                // The manifest is written LAST.
                WriteAtomic(LabPaths.Manifest, Utf8.GetBytes(PresetKit.ManifestJson(entries)));
                // Read back, INDEPENDENTLY: parse the manifest again AND re-read the file.
                var issues = new List<string>();
                var back = ReadManifest(issues);
                Entry got;
                if (back == null || issues.Count > 0 || !back.TryGetValue(kind, out got)
                    || got.name != name || got.md5 != mine.md5 || got.bytes != mine.bytes)
                {
                    msg = "BAKE WROTE BUT DID NOT VERIFY: the manifest reads back wrong"
                          + " -- check " + LabPaths.Manifest;
                    Error("[LAB] " + LabText.Ascii(msg));
                    return false;
                }
                // Every OTHER kind's entry must have survived the rewrite with its name and md5.
                foreach (var kv in entries)
                    if (kv.kind != kind && (!back.TryGetValue(kv.kind, out got)
                        || got.name != kv.name || got.md5 != kv.md5))
                    {
                        msg = "BAKE WROTE BUT DID NOT VERIFY: the " + kv.kind + " entry changed";
                        Error("[LAB] " + LabText.Ascii(msg));
                        return false;
                    }
                var reason = PresetKit.Verify(mine, File.ReadAllBytes(LabPaths.GameFile(kind)));
                if (reason != null)
                {
                    msg = "BAKE WROTE BUT DID NOT VERIFY: " + reason;
                    Error("[LAB] " + LabText.Ascii(msg));
                    return false;
                }
                // History: archive only when none exists -- a baked name is never overwritten
                // (BakedNameClash refused the bake once its content changed).
                var hist = LabPaths.HistoryFile(kind, name);
                // A history file that already exists here must hold the same bytes, because
                // BakedNameClash refused any other contents.
                if (!File.Exists(hist))
                {
                    Directory.CreateDirectory(LabPaths.History(kind));
                    WriteAtomic(hist, bytes);
                }
                msg = "BAKED " + kind + " '" + name + "'  md5 " + mine.md5 + "  (" + bytes.Length
                      + " bytes) -- the next APK build ships it";
                Info("[LAB] " + LabText.Ascii(msg) + " -> " + LabText.Ascii(LabPaths.GameFile(kind)));
                // The failure reports above return false but leave the written files in place;
                // nothing is rolled back.
                try { Baked(kind, name); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                msg = "bake failed: " + ex.Message;
                Error("[LAB] " + LabText.Ascii(msg));
                return false;
            }
        }

        // ---- atomic files ----

        /// <summary>
        /// Write-then-copy, staged OUTSIDE the destination directory (".tmp" beside the target
        /// would show up in the very listings it was meant to be absent from), under the
        /// lab's own directory.
        /// </summary>
        private static void WriteAtomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(LabPaths.Lab);
            // The staging name depends only on the target file name. Two targets with the same
            // file name in different directories share one staging path.
            var tmp = Path.Combine(LabPaths.Lab, "writing-" + Path.GetFileName(path) + ".tmp");
            File.WriteAllBytes(tmp, bytes);
            // Copy with overwrite replaces the target in a single call, so the target never
            // disappears while it is being replaced.
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }

        public static string Stamp()
        {
            // Local time with the invariant culture, e.g. "20240102-030405", so the stamps sort in
            // time order as strings.
            return DateTime.Now.ToString("yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
