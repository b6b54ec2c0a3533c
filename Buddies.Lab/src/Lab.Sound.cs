/*
 * Manages the sound page's work on disk. Restore reloads a saved preset as the working sound, and
 * AfterBake ships every library clip a bake names by copying its wav and licence evidence into the
 * Audio folder and rewriting the LICENSES.json ledger through a temp file. The library catalogue,
 * a JSON array, is parsed into _lib and _libById and read again only when the file's write time
 * changes. Resolve falls back on that catalogue after theme bakes and Resources, decoding 16-bit
 * PCM wavs itself. The audition bed keeps parallel id and level lists, and the music panel builds
 * one row per pack plus two shared rows, then reads each slot's render, shipped ogg and sidecar
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Buddies.Body.Kit;
using Buddies.Core;
using Buddies.Scan;
using UnityEngine;

namespace Buddies.Lab
{
    // The studio's sound page: restoring a deleted preset, shipping the library clips a bake
    // names (each with its licence evidence, recorded in Audio/LICENSES.json), reading the
    // sourcing tool's library catalogue, decoding its 16-bit PCM wavs, the audition bed, and
    // the music panel's rows and slots.
    internal sealed partial class LabSound : IPresetHost
    {
        /// <summary>
        /// Runs only while a restore is pending. The working name changes only when Load succeeds,
        /// and _restoreJson is cleared on both paths, so each restore is tried at most once.
        /// </summary>
        internal void Restore()
        {
            if (_restoreJson == null) return;
            string name, kind;
            // The name comes from the restore json itself; the kind it also yields is not used
            // further here.
            LabDisk.Fields(_restoreJson, out name, out kind);
            string why;
            // The previous name and json are kept before Load, because the fallback at the end may
            // reuse the old json when the restored preset has the same name.
            string cur = _workingName, curJson = _workingJson;
            if (Load(_restoreJson, name, out why))
            {
                _workingName = name;
                // re-read the preset's own file as canonical json, so a bake of it is recognised;
                // an empty name or an unreadable file gives none
                string path = name.Length > 0 ? LabPaths.PresetFile(Kind, name) : null;
                // Stays null when the name is empty, the file is absent, the parse fails or
                // reading throws; the exception is swallowed.
                string clips = null;
                if (path != null && File.Exists(path))
                    try
                    {
                        string e; SoundTune a = SoundTune.Parse(LabDisk.Decode(File.ReadAllBytes(path)), out e);
                        // The name is blanked before ToJson, so the stored json is the tune's
                        // content alone.
                        if (a != null) { a.Name = ""; clips = a.ToJson(); }
                    }
                    catch { }
                // The re-read file wins. Failing that, the old json survives only for the same
                // name. For example, restoring "drums" over a working "bass" with an unreadable
                // file leaves no working json.
                _workingJson = clips ?? (name == cur ? curJson : null);
                _needCheck = true;
                _app.Say("restored " + _restoreNote + " -- SAVE it to keep it", false);
            }
            else _app.Say("restore failed: " + why, true);
            _restoreJson = null;
        }
        /// <summary>
        /// Clears the pending restore and removes the autosave file; a failed delete is ignored.
        /// </summary>
        internal void DropRestore()  // SAVE: the file is settled again
        {
            _restoreJson = null;
            try { if (File.Exists(AutosavePath)) File.Delete(AutosavePath); } catch { }
        }

        // after a bake: rescan the shipped tune, then ship the clips it names and say how that went
        internal void AfterBake()
        {
            RefreshBaked();
            // When the rescan is not Ok, nothing is shipped and no message is queued.
            if (!BakedSt.Ok) return;
            string msg; bool warn;
            ShipClips(_bakedIds, out msg, out warn);
            SayLater("BAKED sound '" + BakedSt.Name + "' -- " + msg, warn);
        }

        // Copies each named library clip into Audio/Resources/Sound/<id>.wav, its licence file
        // into Audio/licences/, and merges its row into Audio/LICENSES.json.  A clip that cannot
        // be shipped -- not a legal id, not in the library, no accepted licence, no evidence
        // file, not a wav -- is left out and named.  Returns the menu's words; warn when
        // something was refused or the shipping failed.
        void ShipClips(List<string> ids, out string msg, out bool warn)
        {
            warn = false;
            // An empty list returns before the library or ledger is read, and warn stays false.
            if (ids.Count == 0) { msg = "it names no clips (every sound is today's synth) -- nothing to ship"; return; }
            // Without force this re-reads the catalogue only when its write time changed, so
            // _libById is current for the lookups below.
            LoadLibrary(false);
            string root = AudioDir;
            string sound = Path.Combine(Path.Combine(root, "Resources"), "Sound");
            string lic = Path.Combine(root, "licences");
            string ledgerPath = Path.Combine(root, "LICENSES.json");
            // the committed rows, in the ledger's own order
            List<string[]> rows = new List<string[]>();
            // A missing ledger starts from no rows. One that fails to read stops shipping before
            // any file is copied, so a broken ledger is never rewritten over.
            if (File.Exists(ledgerPath))
                try
                {
                    Dictionary<string, object> o = PresetKit.ReadJson(LabDisk.Decode(File.ReadAllBytes(ledgerPath))) as Dictionary<string, object>;
                    object cc; List<object> cl = o != null && o.TryGetValue("clips", out cc) ? cc as List<object> : null;
                    if (cl == null) throw new FormatException("no \"clips\" list");
                    foreach (object x in cl)
                    {
                        Dictionary<string, object> d = x as Dictionary<string, object>;
                        if (d == null) continue;
                        string[] row = new string[LedgerKeys.Length];
                        // Columns follow LedgerKeys, with a missing or non-string value stored as
                        // "". Column 0 is the id, and rows without one are dropped.
                        for (int k = 0; k < row.Length; k++) { object v; row[k] = d.TryGetValue(LedgerKeys[k], out v) && v is string ? (string)v : ""; }
                        if (row[0].Length > 0) rows.Add(row);
                    }
                }
                catch (Exception e)
                {
                    warn = true;
                    msg = "NOT SHIPPED: Audio\\LICENSES.json does not read (" + LabText.Ascii(e.Message)
                        + ") -- fix it by hand, then run tools\\sound\\ship.py --tune";
                    return;
                }
            // shipped counts newly copied wavs; already counts clips found in place, including a
            // wav that was on disk but had no ledger row.
            int shipped = 0, already = 0;
            bool wrote = false;
            List<string> why = new List<string>();
            try
            {
                foreach (string id in ids)
                {
                    // Refused before the id is used to build any path.
                    if (!SoundTune.ValidId(id)) { why.Add(id + " (not a legal clip id)"); continue; }
                    string to = Path.Combine(sound, id + ".wav");
                    int ri = -1;
                    // A linear search; ri stays -1 when the ledger has no row for this id.
                    for (int k = 0; k < rows.Count; k++) if (rows[k][0] == id) { ri = k; break; }
                    bool had = File.Exists(to);
                    // Both the wav and a ledger row exist, so nothing is copied and the existing
                    // row is left unchanged.
                    if (had && ri >= 0) { already++; continue; }            // in the ledger and on disk: on the next build
                    if (ri >= 0 && File.Exists(Path.Combine(sound, id + ".ogg"))) { already++; continue; }  // in the ledger and shipped as ogg
                    LibClip c;
                    _libById.TryGetValue(id, out c);
                    // c may be null when the id is not in the catalogue, and ShipBlock reports
                    // that case.
                    string refuse = ShipBlock(c);
                    if (refuse != null) { why.Add(id + " (" + refuse + ")"); continue; }
                    string src = UnderRoot(LibDir, c.File);
                    Directory.CreateDirectory(sound);
                    Directory.CreateDirectory(lic);
                    // A wav already on disk but missing from the ledger is not replaced. The md5
                    // below is then taken from that file, not from the library copy.
                    if (!had) File.Copy(src, to, false);                     // an existing wav is kept as it is
                    string evSrc = UnderRoot(LibraryRoot, c.LicenceFile);
                    string evPath = "licences/" + Path.GetFileName(evSrc);   // slash-relative to Audio/, as the manifest writes it
                    string evTo = Path.Combine(lic, Path.GetFileName(evSrc));
                    if (!File.Exists(evTo)) File.Copy(evSrc, evTo, false);   // same name = same text elsewhere: do not disturb its bytes
                    // The element order must match LedgerKeys, because LedgerJson pairs them by
                    // index.
                    string[] row = new[] { id, id + ".wav", PresetKit.Md5Hex(File.ReadAllBytes(to)),
                                           c.Category, c.Source, c.Pack, c.PageUrl, c.Author, c.Licence, evPath, c.Original };
                    if (ri >= 0) rows[ri] = row;                             // a re-ship: the row takes the current licence terms
                    else rows.Add(row);
                    wrote = true;
                    if (had) already++; else shipped++;
                }
                // The ledger is rewritten only when some row changed. Untouched rows keep their
                // position, and new ones go at the end.
                if (wrote) WriteLedger(ledgerPath, rows);
            }
            catch (Exception e)
            {
                // Anything already copied stays copied; ship.py --tune finishes from what is on disk.
                warn = true;
                msg = "SHIPPING FAILED part way: " + LabText.Ascii(e.Message) + " (" + shipped
                    + " clips shipped before it) -- run tools\\sound\\ship.py --tune to finish";
                return;
            }
            // For example, 2 new and 1 present gives "shipped 2 clips (1 already in)".
            StringBuilder sb = new StringBuilder();
            sb.Append("shipped ").Append(shipped).Append(shipped == 1 ? " clip" : " clips");
            if (already > 0) sb.Append(" (").Append(already).Append(" already in)");
            if (why.Count > 0)
            {
                warn = true;
                sb.Append(" -- REFUSED ").Append(why.Count).Append(": ");
                // At most four reasons are named. With six refusals, the first four appear
                // followed by "; ...".
                for (int k = 0; k < why.Count && k < 4; k++) sb.Append(k > 0 ? "; " : "").Append(why[k]);
                if (why.Count > 4) sb.Append("; ...");
                sb.Append(" -- the build gate will stop until they are fixed");
            }
            else sb.Append(" -- the next APK build carries them");
            msg = sb.ToString();
        }

        // One clip's reason to be refused, or null: an accepted licence, its evidence file
        // under the library root, and a .wav in the library folder.
        string ShipBlock(LibClip c)
        {
            // A null _libWhy means the catalogue loaded and simply lacks the id; otherwise the
            // whole library failed to load.
            if (c == null)
                return _libWhy == null ? "not in the library" : "the library is not readable";
            // The comparison is trimmed and lowercased, so " CC0 1.0" passes while "CC-BY" does
            // not.
            string lc = (c.Licence ?? "").Trim().ToLowerInvariant();
            if (lc.Length == 0) return "no licence";
            if (!(lc == "cc0" || lc == "cc0 1.0" || lc == "cc0-1.0" || lc == "public domain"
                  || lc.StartsWith("custom:", StringComparison.Ordinal)))
                return "licence '" + LabText.Ascii(c.Licence) + "' not accepted";
            // The evidence resolves under LibraryRoot while the audio resolves under LibDir, which
            // are two different roots.
            string evFile = UnderRoot(LibraryRoot, c.LicenceFile);
            if (evFile == null || !File.Exists(evFile)) return "no licence evidence file";
            string src = UnderRoot(LibDir, c.File);
            if (src == null || !File.Exists(src)) return "library file missing";
            if (!string.Equals(Path.GetExtension(src), ".wav", StringComparison.OrdinalIgnoreCase))
                return "not a .wav";
            return null;
        }

        // Rewrite the ledger: its fixed header and one compact line per clip.  Written to a tmp
        // file first and copied over the target.
        static void WriteLedger(string path, List<string[]> rows)
        {
            // The temp file lives in LabPaths.Lab. If writing it throws, the target ledger is left
            // as it was.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Directory.CreateDirectory(LabPaths.Lab);
            string tmp = Path.Combine(LabPaths.Lab, "writing-LICENSES.json.tmp");
            File.WriteAllBytes(tmp, new System.Text.UTF8Encoding(false).GetBytes(LedgerJson(rows)));
            // The copy overwrites the target in one step; the temp file is removed only after that
            // copy succeeds.
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
        /// <summary>
        /// Every value is written as a JSON string, md5 included. With no rows the output is {"v":
        /// 1, "clips": []} followed by a newline; otherwise each clip object sits on its own line.
        /// </summary>
        static string LedgerJson(List<string[]> rows)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"v\": 1, \"clips\": [");
            for (int k = 0; k < rows.Count; k++)
            {
                sb.Append(k == 0 ? "\n" : ",\n").Append(" {");
                for (int j = 0; j < LedgerKeys.Length; j++)
                    sb.Append(j == 0 ? "" : ", ").Append('"').Append(LedgerKeys[j]).Append("\": \"")
                      .Append(JEsc(rows[k][j])).Append('"');
                sb.Append('}');
            }
            sb.Append(rows.Count == 0 ? "]}\n" : "\n]}\n");
            return sb.ToString();
        }
        // A JSON string body: quotes and backslashes escaped, printable ASCII as it is, and
        // every other character as \uXXXX.
        static string JEsc(string s)
        {
            StringBuilder sb = new StringBuilder();
            string t = s ?? "";
            for (int k = 0; k < t.Length; k++)
            {
                char c = t[k];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c >= 0x20 && c < 0x7F) sb.Append(c);
                else sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
        // A ledger-relative path resolved under its root -- escapes refused.
        static string UnderRoot(string root, string rel)
        {
            try
            {
                // Empty, rooted, or any text containing "..", even inside a file name, gives null.
                if (string.IsNullOrEmpty(rel) || Path.IsPathRooted(rel) || rel.IndexOf("..", StringComparison.Ordinal) >= 0) return null;
                string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                string root2 = Path.GetFullPath(root);
                // The trailing separator keeps a root "lib" from accepting a sibling such as
                // "library". The prefix check ignores case, and any exception from the path calls
                // gives null.
                if (!root2.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) root2 += Path.DirectorySeparatorChar;
                return full.StartsWith(root2, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch { return null; }
        }

        // ---- the library catalogue ----

        void LoadLibrary(bool force)
        {
            // The next check time is pushed on every call, including calls that return early
            // below.
            _libCheckAt = Time.unscaledTime + 3f;  // the manager re-reads it: the sourcing tool edits it live
            DateTime stamp = DateTime.MinValue;
            // DateTime.MinValue stands for "no file", and a failed stat is treated the same way.
            try { if (File.Exists(LibFile)) stamp = File.GetLastWriteTimeUtc(LibFile); } catch { }
            // Without force, an unchanged stamp after a successful load skips the re-read
            // entirely.
            if (!force && _libLoaded && stamp == _libStamp) return;
            _libLoaded = true;
            _libStamp = stamp;
            _lib.Clear();
            _libById.Clear();
            _libSkipped = 0;
            string why = null;
            if (stamp == DateTime.MinValue)
                why = "the library is not there yet: " + LibFile + "  -- the sourcing tool is still filling it; it shows here by itself (REFRESH reads it now)";
            else
                try { ParseLibrary(File.ReadAllText(LibFile, Encoding.UTF8)); }
                catch (Exception e)
                {
                    why = "the library does not read (" + LabText.Ascii(e.Message) + ") -- it may be being written; trying again";
                    // Clearing the flag makes the next call read again even when the stamp has not
                    // moved.
                    _libLoaded = false;       // so the next check reads it again
                }
            _libWhy = why;
            // Facets, cached clips and the view are rebuilt even when the file is absent or
            // unreadable, so the page shows an empty library.
            BuildFacets();
            SoundBank.ClearClips();           // a clip cached from disk must meet the current file
            _libViewDirty = true;
        }

        void ParseLibrary(string text)
        {
            // The catalogue must be a top-level array; anything else throws, and LoadLibrary
            // reports the message.
            List<object> root = PresetKit.ReadJson(text) as List<object>;
            if (root == null) throw new FormatException("not a JSON array");
            foreach (object o in root)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                // Non-object entries count toward _libSkipped and are otherwise ignored.
                if (d == null) { _libSkipped++; continue; }
                // Str and Num fill missing fields with "" or 0, so a clip with no duration reads
                // as 0 s.
                LibClip c = new LibClip
                {
                    Id = Str(d, "id"), File = Str(d, "file"), Category = Str(d, "category"),
                    Source = Str(d, "source"), Pack = Str(d, "pack"), PageUrl = Str(d, "page_url"),
                    Author = Str(d, "author"), Licence = Str(d, "licence"), LicenceFile = Str(d, "licence_file"),
                    Original = Str(d, "original_name"), Md5 = Str(d, "md5"),
                    Slots = StrArr(d, "slots"), Tags = StrArr(d, "tags"),
                    Dur = (float)Num(d, "duration_s"), Rms = (float)Num(d, "rms_db"),
                    Centroid = (float)Num(d, "centroid_hz"), Channels = (int)Num(d, "channels")
                };
                // Invalid ids and repeated ids are skipped, so the first entry for an id is the
                // one kept.
                if (!SoundTune.ValidId(c.Id) || _libById.ContainsKey(c.Id)) { _libSkipped++; continue; }
                // the list row, the search text and the detail panel
                CultureInfo inv = CultureInfo.InvariantCulture;
                StringBuilder sl = new StringBuilder();
                // Up to three slots are listed, then a count: slots a, b, c, d, e give "a, b, c
                // +2".
                for (int k = 0; k < c.Slots.Length && k < 3; k++) sl.Append(k > 0 ? ", " : "").Append(c.Slots[k]);
                if (c.Slots.Length > 3) sl.Append(" +").Append(c.Slots.Length - 3);
                // For example, Dur 1.234 and Rms -12.34 give "1.23s  -12.3dB  " followed by the
                // slot list.
                c.Line = c.Dur.ToString("0.00", inv) + "s  " + c.Rms.ToString("0.0", inv) + "dB  " + sl;
                // Lowercased once here, so a search only needs to lowercase its query.
                c.Search = (c.Id + " " + c.Category + " " + string.Join(" ", c.Slots) + " " + string.Join(" ", c.Tags)
                    + " " + c.Pack + " " + c.Original + " " + c.Source).ToLowerInvariant();
                // A Channels value of 2 reads as stereo; any other value, including 0 from a
                // missing field, reads as mono.
                c.Detail = c.Id + "   " + c.Category + "   " + c.Dur.ToString("0.00", inv) + " s   " + (c.Channels == 2 ? "stereo" : "mono")
                    + "   " + c.Rms.ToString("0.0", inv) + " dB rms   " + c.Centroid.ToString("0", inv) + " Hz centroid"
                    + "\npack " + c.Pack + "   by " + c.Author + "   licence " + (c.Licence.Length > 0 ? c.Licence : "NONE") + "   (" + c.Source + ")";
                _lib.Add(c);
                _libById[c.Id] = c;
            }
        }

        static string Str(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v is string ? (string)v : ""; }
        /// <summary>
        /// A value not held as a double reads as 0.
        /// </summary>
        static double Num(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v is double ? (double)v : 0; }
        static string[] StrArr(Dictionary<string, object> o, string k)
        {
            object v; List<object> l = o.TryGetValue(k, out v) ? v as List<object> : null;
            // A missing or non-list field gives an empty array. Non-string and empty entries are
            // dropped.
            if (l == null) return new string[0];
            List<string> r = new List<string>();
            foreach (object x in l) { string s = x as string; if (!string.IsNullOrEmpty(s)) r.Add(s); }
            return r.ToArray();
        }

        // ---- resolving a name ----

        // A theme bake first, then the stock clip in Resources/Sound/, then a library recording.
        UnityEngine.AudioClip Resolve(string id)
        {
            // A theme bake overrides a stock clip of the same id, and a stock clip overrides the
            // library.
            AudioClip tc = ThemeBakeClip(id);
            if (tc != null) return tc;
            AudioClip a = UnityEngine.Resources.Load<AudioClip>("Sound/" + id);
            if (a != null) return a;
            LibClip c;
            if (!_libById.TryGetValue(id, out c)) return null;
            string src = UnderRoot(LibDir, c.File);
            // An empty file field, or one that escapes LibDir, gives no clip and no log.
            if (src == null) return null;
            string why;
            UnityEngine.AudioClip clip = ReadWav(src, id, out why);
            // A decode failure is logged with its reason, and the caller gets null.
            if (clip == null) UnityEngine.Debug.LogWarning("[LAB] sound clip '" + LabText.Ascii(id) + "': " + LabText.Ascii(why));
            return clip;
        }

        // Decodes a 16-bit PCM wav (8000..192000 Hz, mono or stereo, up to 48 MB), and says why
        // when it cannot.  RIFF: an extensible fmt's real tag rides at [24..25]; chunks stay on
        // the even boundary.
        static UnityEngine.AudioClip ReadWav(string path, string name, out string why)
        {
            why = null;
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) { why = "the file is missing"; return null; }
                // The size is checked before the whole file is read into memory.
                if (fi.Length > 48L * 1024 * 1024) { why = "the file is bigger than 48 MB"; return null; }
                byte[] b = File.ReadAllBytes(path);
                // 44 bytes is the smallest canonical header: RIFF at 0 and WAVE at 8.
                if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
                { why = "not a RIFF/WAVE file"; return null; }
                int fmtTag = 0, channels = 0, sampleRate = 0, bits = 0, dataAt = -1, dataLen = 0;
                // Chunks start after the 12-byte RIFF header, each with a 4-byte tag and a 4-byte
                // little-endian size.
                for (int p = 12; p + 8 <= b.Length; )
                {
                    int sz = BitConverter.ToInt32(b, p + 4), body = p + 8;
                    bool fmt = b[p] == 'f' && b[p + 1] == 'm' && b[p + 2] == 't' && b[p + 3] == ' ';
                    bool dat = b[p] == 'd' && b[p + 1] == 'a' && b[p + 2] == 't' && b[p + 3] == 'a';
                    // fmt fields: tag at 0, channels at 2, rate at 4, bits per sample at 14, all
                    // relative to the chunk body.
                    if (fmt && sz >= 16 && body + 16 <= b.Length)
                    { fmtTag = BitConverter.ToUInt16(b, body); channels = BitConverter.ToUInt16(b, body + 2); sampleRate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToUInt16(b, body + 14);
                      // An extensible fmt (0xFFFE) is replaced by its sub-format tag, so
                      // extensible 16-bit PCM reads as format 1.
                      if (fmtTag == 0xFFFE && sz >= 26 && body + 26 <= b.Length) fmtTag = BitConverter.ToUInt16(b, body + 24); }
                    else if (dat) { dataAt = body; dataLen = sz < 0 || (long)body + sz > b.Length ? b.Length - body : sz; break; }
                    if (sz < 0) break;
                    // Odd-sized chunks carry one pad byte, so a 7-byte chunk advances by 16 in
                    // total.
                    long next = (long)body + sz + (sz & 1);
                    if (next > b.Length) break;
                    p = (int)next;
                }
                if (dataAt < 0 || channels == 0) { why = "no fmt / data chunk"; return null; }
                if (fmtTag != 1 || bits != 16) { why = "only 16-bit PCM is read (this file: format " + fmtTag + ", " + bits + " bit)"; return null; }
                if (channels < 1 || channels > 2 || sampleRate < 8000 || sampleRate > 192000) { why = "unsupported " + channels + " channels at " + sampleRate + " Hz"; return null; }
                // Frames are whole sample sets: 10 data bytes in stereo give 2 frames, and the
                // trailing 2 bytes are ignored.
                int frames = dataLen / (2 * channels);
                if (frames <= 0) { why = "no sample data"; return null; }
                float[] dataF = new float[frames * channels];
                // Little-endian signed 16-bit samples, interleaved, scaled by 1/32768: 0x8000
                // gives -1.0 and 0x7FFF just under 1.0.
                for (int k = 0, p = dataAt; k < dataF.Length; k++, p += 2) dataF[k] = (short)(b[p] | (b[p + 1] << 8)) / 32768f;
                // The last argument false makes a non-streamed clip that holds the samples set
                // below.
                UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create(name, frames, channels, sampleRate, false);
                clip.SetData(dataF, 0);
                return clip;
            }
            catch (Exception e) { why = e.Message; return null; }
        }

        internal void OpenLibraryFolder() { LabPaths.Open(LibDir); }

        // ---- the audition bed ----

        // Stop the audition: the burst, the bed, everything sounding.
        internal void StopAudition()
        {
            _burstLeft = 0;
            _burstEv = null;
            // Each bed is driven to level 0 before the lists are cleared, since nothing afterwards
            // knows their ids.
            for (int k = 0; k < _bedIds.Count; k++) SoundBank.BedLevel(_bedIds[k], 0f);
            _bedIds.Clear();
            _bedLvl.Clear();
            SoundBank.StopAll();
            // the theme panel's auditions share this button's meaning, so a riff never outlives it
            ThemeStopAudition();
            // and the music panel's own loop
            MusicStop();
        }

        // The bed level of a name, or 0 when it is not looping in this studio.
        float BedLevelOf(string id)
        {
            // _bedIds and _bedLvl are parallel lists, so one index serves both.
            int k = _bedIds.IndexOf(id);
            return k < 0 ? 0f : _bedLvl[k];
        }

        void SetBedLevel(string id, float lvl)
        {
            int k = _bedIds.IndexOf(id);
            // A level at or below 0.0005 counts as off: for example, 0.0003 silences the id and
            // removes its entry from both lists.
            if (lvl <= 0.0005f) { SoundBank.BedLevel(id, 0f); if (k >= 0) { _bedIds.RemoveAt(k); _bedLvl.RemoveAt(k); } return; }
            if (k >= 0) _bedLvl[k] = lvl; else { _bedIds.Add(id); _bedLvl.Add(lvl); }
        }

        // ---- music tracks: each pack's rendered wavs, shipped oggs and their measured numbers ----

        static string MusicDir { get { return Path.Combine(Path.Combine(AudioDir, "Resources"), "Music"); } }
        static string MusicTools { get { return Path.Combine(Path.Combine(LabKits.Docs, "tools"), "music"); } }
        static string TuneFile { get { return Path.Combine(MusicTools, "tune.json"); } }         // the per-pack targets

        void MusicEnter()
        {
            // MusicInit builds the rows only once. The tune file is force-loaded on entry, and
            // later refreshes pass false.
            MusicInit();
            MusicLoadDefaults();
            MusicTuneLoad(true);
            if (_musSel < 0)
                MusicSelectNow(Math.Max(0, Array.IndexOf(MusicPacks.Keys, "funk")));
            MusicRefresh();
        }

        void MusicInit()
        {
            if (_musInit) return;
            _musInit = true;
            for (int i = 0; i < MusicPacks.Keys.Length; i++)
                _musRows.Add(new MusRow { Key = MusicPacks.Keys[i], Name = MusicPacks.Names[i], Text = MusicPacks.Names[i] });
            _musRows.Add(new MusRow { Key = "boot", Name = "BOOT", Text = "BOOT   shared: the boot, the vale at night", Shared = true });
            _musRows.Add(new MusRow { Key = "scan", Name = "SCAN", Text = "SCAN   shared: the recovery chamber", Shared = true });
            MusicRebuildView();
        }

        MusRow CurMusRow()
        {
            return _musSel < 0 || _musSel >= _musRows.Count ? null : _musRows[_musSel];
        }

        void MusicRebuildView()
        {
            // _musView holds indices into _musRows. An empty filter shows every row, and matching
            // ignores case on key or name.
            _musViewDirty = false;
            _musView.Clear();
            string f = _musFind.Trim();
            for (int i = 0; i < _musRows.Count; i++)
            {
                MusRow r = _musRows[i];
                if (f.Length == 0 || r.Key.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                                  || r.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) _musView.Add(i);
            }
        }

        void MusicSelect(int i)
        {
            // MusicSelectNow only sets the state. This version also rereads files and resets the
            // GUI's pending edits and layout.
            MusicSelectNow(i);
            MusicRefresh();
            LabGui.ForgetEdits(); LabGui.Relayout();
        }

        void MusicSelectNow(int i)
        {
            _musSel = i;
            // Every selection starts playback from slot 0.
            _musPlaySlot = 0;
            MusRow r = CurMusRow();
            // An out-of-range index leaves no row, so only a placeholder title is set.
            if (r == null)
            {
                _musTitle = "(nothing selected)";
                _musFamHead = ""; _musFamLine = "";
                return;
            }
            MusDef def;
            _musDefs.TryGetValue(r.Key, out def);
            CultureInfo inv = CultureInfo.InvariantCulture;
            _musFamLine = r.Shared || def == null ? "" : "the table gives this pack:  " + def.Family;
            _musTitle = r.Shared ? r.Name + "   --   the shared piece '" + r.Key + "' (no pack tune)"
                                 : r.Name + "   --   " + r.Key;
            _musFamHead = r.Shared ? ""
                : def == null
                    ? "the pack table (tools\\music\\packs.py) was not read: the sliders' defaults come from the last render"
                    : "the table:  family " + def.Family
                      + "   menu " + def.BpmMenu.ToString("0.0", inv) + " bpm"
                      + "   battle " + def.BpmBattle.ToString("0.0", inv) + " bpm"
                      + "   swing " + def.Swing.ToString("0.00", inv);
        }

        void MusicRefresh()
        {
            _musRefreshReq = false;
            _musDirMissing = !Directory.Exists(RendersDir);
            _musWavs = MusList(RendersDir, "*.wav");
            _musOggs = MusList(MusicDir, "*.ogg");
            int made = 0, shipped = 0, tuned = 0;
            for (int i = 0; i < _musRows.Count; i++)
            {
                MusRow r = _musRows[i];
                // A pack counts as rendered or shipped by its menu piece alone; for example,
                // "funk" checks funk-menu.wav and funk-menu.ogg.
                string sz = r.Shared ? r.Key : r.Key + "-menu";
                r.Rendered = _musWavs.Contains(sz + ".wav");
                r.Shipped = _musOggs.Contains(sz + ".ogg");
                if (r.Rendered) made++;
                if (r.Shipped) shipped++;
            }
            MusicTuneLoad(false);
            // Only object-valued entries of the tune root count as tuned packs.
            foreach (KeyValuePair<string, object> kv in _tuneRoot)
                if (kv.Value is Dictionary<string, object>) tuned++;
            _musHead = _musRows.Count + " entries   " + made + " rendered   " + shipped + " shipped   " + tuned + " tuned"
                     + (_musDirMissing ? "   (" + RendersDir + " does not exist yet)" : "");
            MusicReadSlots();
            MusicRebuildOverrides();
        }

        static HashSet<string> MusList(string dir, string pattern)
        {
            // File names are kept without a folder and compared ignoring case. A listing failure
            // is logged and gives an empty set.
            HashSet<string> r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { if (Directory.Exists(dir)) foreach (string f in Directory.GetFiles(dir, pattern)) r.Add(Path.GetFileName(f)); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] music: cannot list " + LabText.Ascii(dir) + ": " + LabText.Ascii(e.Message)); }
            return r;
        }

        // What each slot's files hold: the render, the shipped ogg, and the numbers in the
        // render's sidecar json.
        void MusicReadSlots()
        {
            MusRow r = CurMusRow();
            if (r == null) return;
            // A shared row has one slot, its own key; a pack has three, and slot 2 is the one-shot
            // sting.
            _musNSlots = r.Shared ? 1 : 3;
            CultureInfo inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < _musNSlots; i++)
            {
                MusSlot s = _musSlots[i];
                s.Id = r.Shared ? r.Key : r.Key + "-" + MUS_SLOT[i];
                s.Head = r.Shared ? r.Name + "   a loop" : MUS_SLOT_UP[i] + (i == 2 ? "   a sting: plays once" : "   a seamless loop");
                s.HasWav = _musWavs.Contains(s.Id + ".wav");
                s.HasOgg = _musOggs.Contains(s.Id + ".ogg");
                // Bpm stays NaN until a sidecar gives a number, so a slot with no sidecar has no
                // tempo.
                s.Bpm = double.NaN;
                s.Where = s.Shipped = "";
                // Placeholder text, replaced below only when the sidecar yields at least one
                // printable number.
                s.Stats = s.HasWav ? "(no numbers: " + s.Id + ".json is missing)" : "not rendered yet -- RENDER makes it";
                try
                {
                    string wav = Path.Combine(RendersDir, s.Id + ".wav");
                    string ogg = Path.Combine(MusicDir, s.Id + ".ogg");
                    string json = Path.Combine(RendersDir, s.Id + ".json");
                    if (s.HasWav)
                    {
                        FileInfo fi = new FileInfo(wav);
                        // Megabytes are shown with one decimal place, while the ogg size below is
                        // whole kilobytes by integer division.
                        s.Where = wav + "   " + (fi.Length / 1048576.0).ToString("0.0", inv) + " MB   " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", inv);
                    }
                    if (s.HasOgg)
                    {
                        FileInfo fi = new FileInfo(ogg);
                        s.Shipped = "shipped: Resources\\Music\\" + s.Id + ".ogg   " + (fi.Length / 1024) + " KB   " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", inv);
                    }
                    if (File.Exists(json))
                    {
                        string t = File.ReadAllText(json, Encoding.UTF8);
                        StringBuilder sb = new StringBuilder();
                        MusStat(sb, "", JNum(t, "lufs"), "0.0", " LUFS");
                        MusStat(sb, "true peak ", JNum(t, "tp"), "0.0", " dB");
                        MusStat(sb, "", JNum(t, "len_s"), "0.0", " s");
                        s.Bpm = JNum(t, "bpm");
                        MusStat(sb, "", s.Bpm, "0.0", " bpm");
                        MusStat(sb, "", JNum(t, "bars"), "0", " bars");
                        MusStat(sb, "loop seam ", JNum(t, "seam"), "0.00", "");
                        if (sb.Length > 0) s.Stats = sb.ToString();
                    }
                }
                catch (Exception e) { s.Stats = "(unreadable: " + LabText.Ascii(e.Message) + ")"; }
            }
        }

        static void MusStat(StringBuilder sb, string label, double v, string fmt, string unit)
        {
            // Readings that are NaN or infinite are left out entirely, so an absent key prints
            // nothing.
            if (double.IsNaN(v) || double.IsInfinity(v)) return; // -inf is a real peak reading, not a number to print
            if (sb.Length > 0) sb.Append("   ");
            sb.Append(label).Append(v.ToString(fmt, CultureInfo.InvariantCulture)).Append(unit);
        }

        // A number off a sidecar JSON's own line -- render_pack writes one number per line,
        // so this needs no parser; NaN when the key is absent.
        static double JNum(string t, string key)
        {
            // This finds the first occurrence of the quoted key anywhere in the text, even inside
            // another value.
            int i = t.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return double.NaN;
            i = t.IndexOf(':', i);
            if (i < 0) return double.NaN;
            i++;
            while (i < t.Length && t[i] == ' ') i++;
            int j = i;
            while (j < t.Length && ",}]\r\n ".IndexOf(t[j]) < 0) j++;
            double v;
            // Text that does not parse as a number, such as null, gives NaN.
            return double.TryParse(t.Substring(i, j - i), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN;
        }
    }
}
