/*
 * Runs the lab's music page. It reads each pack's default tempo, swing and family by parsing rows
 * of the studio's Python pack table, and keeps per-pack overrides in an in-memory tune.json root;
 * edits change the root and a delayed flush writes the whole file back. Rendered WAV files and the
 * game's live synthesiser are auditioned through one hidden AudioSource. A WAV is decoded on a
 * thread-pool worker that fills a MusLoad, then finished in MusicLoaded, where a generation
 * counter advanced by MusicStop throws away stale reads and a three-clip least-recently-used cache
 * keeps the clips. RENDER and SHIP start one Python job at a time through BuildRunner, after
 * flushing tune.json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Buddies.Body.Kit;
using Buddies.Scan;
using UnityEngine;

namespace Buddies.Lab
{
    internal sealed partial class LabSound : IPresetHost
    {
        #region SOUND <-?> THE NOTE STUDIO'S renders + its tune.json

        /// <summary>packs.py's own tables, read out of its source text: the rendered slot BPMs, the swing and the FAMILY of every pack, so no second copy of them is kept here.</summary>
        private void MusicLoadDefaults()
        {
            // The table is cleared first, so a missing or broken file leaves no stale entries: the
            // getters then fall back to the shipped BPM, zero swing and an empty family.
            _musDefs.Clear();
            try
            {
                string py = Path.Combine(MusicTools, "packs.py");
                if (!File.Exists(py)) return;
                CultureInfo inv = CultureInfo.InvariantCulture;
                foreach (string raw in File.ReadAllLines(py, Encoding.UTF8))
                {
                    string l = raw.Trim();
                    // Only lines that open with a parenthesis and then a quote count as table
                    // rows; every other line of the Python source is skipped.
                    if (!l.StartsWith("(\"", StringComparison.Ordinal)) continue;
                    // LastIndexOf finds the outer closing parenthesis even when the row holds
                    // nested tuples, and a trailing "),", leaves its comma outside the slice.
                    int e = l.LastIndexOf(')');
                    if (e < 2) continue;
                    // Substring(1, e - 1) drops the outer parentheses, so ("a", 1, "F") becomes
                    // "a", 1, "F" before it is split at top-level commas.
                    List<string> f = SplitTop(l.Substring(1, e - 1));
                    // [0] key, [2] FAMILY, [6] BPM factor, [7] swing.
                    double bk, sw;
                    // A row with fewer than eight fields, or a BPM factor or swing that does not
                    // parse in invariant culture, is skipped alone rather than failing the whole
                    // load.
                    if (f.Count < 8 || !double.TryParse(f[6], NumberStyles.Float, inv, out bk)
                        || !double.TryParse(f[7], NumberStyles.Float, inv, out sw)) continue;
                    // A later row with the same key replaces an earlier one. Example: factor 0.9
                    // gives menu Math.Round(116 * 0.9, 1) = 104.4 and battle 140 * 0.9 = 126.0.
                    _musDefs[f[0].Trim('"')] = new MusDef
                    {
                        Family = f[2].Trim('"'),
                        BpmMenu = Math.Round(116.0 * bk, 1),
                        BpmBattle = Math.Round(140.0 * bk, 1),
                        Swing = sw
                    };
                }
            }
            catch (Exception e)
            {
                // Any exception clears the table again, so rows from a half-read file are never
                // used.
                Debug.LogWarning("[LAB] music: packs.py did not read: " + LabText.Ascii(e.Message));
                _musDefs.Clear();
            }
        }

        /// <summary>Every top-level element of a comma list, at commas that are not inside strings or brackets.</summary>
        private static List<string> SplitTop(string s)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            bool str = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Inside a string, a backslash skips the next character, so an escaped quote does
                // not end the string and a comma inside a string never splits.
                if (str) { if (c == '\\') i++; else if (c == '"') str = false; continue; }
                if (c == '"') str = true;
                else if (c == '[' || c == '(' || c == '{') depth++;
                else if (c == ']' || c == ')' || c == '}') depth--;
                else if (c == ',' && depth == 0) { parts.Add(s.Substring(start, i - start).Trim()); start = i + 1; }
            }
            // The last element is always added, so an empty input yields one empty element and a
            // trailing comma yields an empty last element.
            parts.Add(s.Substring(start).Trim());
            return parts;
        }

        /// <summary>The game's own base tempo for the pack's slot (0 menu / 1 battle): packs.py's rendered BPM, else the one the game ships.</summary>
        private double MusBaseBpm(string key, int slot)
        {
            MusDef d;
            // NaN marks "no table value": a missing key and a NaN entry both fall back to the
            // game's shipped slot tempo.
            double v = _musDefs.TryGetValue(key, out d) ? (slot == 0 ? d.BpmMenu : d.BpmBattle) : double.NaN;
            // The slot indexes _musSlots directly, so it must be a valid slot index.
            return double.IsNaN(v) ? _musSlots[slot].Bpm : v;
        }

        /// <summary>The game's stored step swing for the pack (packs.py).</summary>
        private double MusBaseSwing(string key) { MusDef d; return _musDefs.TryGetValue(key, out d) ? d.Swing : 0.0; }

        /// <summary>The pack's FAMILY, as packs.py writes it.</summary>
        private string MusBaseFamily(string key) { MusDef d; return _musDefs.TryGetValue(key, out d) ? d.Family : ""; }

        /// <summary>
        /// Reads tune.json into the root -- only when the file's stamp has moved or the caller forces it,
        /// and never over unsaved edits.  When the file does not read, every override is refused until it is fixed.
        /// </summary>
        private void MusicTuneLoad(bool force)
        {
            DateTime stamp = DateTime.MinValue;
            // If the file cannot be checked, the stamp stays MinValue and the file is treated as
            // absent.
            try { if (File.Exists(TuneFile)) stamp = File.GetLastWriteTimeUtc(TuneFile); } catch { }
            // Without force, a reload is skipped when the stamp has not moved, or whenever edits
            // are still unsaved, even if the file changed outside the lab, so those edits are
            // never discarded.
            if (!force && _tuneLoaded && (stamp == _tuneStamp || _tuneDirty)) return;
            // The bad-file message is cleared before each parse, so a file fixed by hand unblocks
            // the edit actions on the next load.
            _tuneLoaded = true; _tuneStamp = stamp; _tuneBad = null;
            _tuneRoot = new Dictionary<string, object>(StringComparer.Ordinal);
            // With no file, the root is left empty and not marked bad, so edits are allowed and
            // the first flush creates the file.
            if (stamp == DateTime.MinValue) return;
            try
            {
                // The top-level JSON value must be an object; an array or a scalar is refused like
                // a parse error.
                Dictionary<string, object> obj = PresetKit.ReadJson(File.ReadAllText(TuneFile, Encoding.UTF8)) as Dictionary<string, object>;
                if (obj == null) throw new FormatException("not a JSON object");
                _tuneRoot = obj;
            }
            catch (Exception e)
            {
                // The root stays the empty dictionary from above, and this message blocks the
                // flush, NEW MELODY and RESET until the file is fixed.
                _tuneBad = "tune.json does not read (" + LabText.Ascii(e.Message) + ") -- fix it by hand; the lab will not overwrite it";
            }
        }

        /// <summary>A pack's override object, created when a write asks; read callers ask without create.</summary>
        private Dictionary<string, object> TuneEntry(string key, bool create)
        {
            object e; Dictionary<string, object> o = null;
            // A value under the key that is not an object reads as no entry; with create, the next
            // line replaces it with a new object.
            if (_tuneRoot.TryGetValue(key, out e)) o = e as Dictionary<string, object>;
            if (o == null && create) { o = new Dictionary<string, object>(StringComparer.Ordinal); _tuneRoot[key] = o; }
            return o;
        }
        /// <summary>
        /// Reads a numeric override. Only a value stored as double counts; anything else reads as
        /// absent and v stays 0.
        /// </summary>
        private bool TuneNum(string key, string field, out double v)
        {
            v = 0; object x;
            Dictionary<string, object> o = TuneEntry(key, false);
            if (o == null || !o.TryGetValue(field, out x) || !(x is double)) return false;
            v = (double)x; return true;
        }
        /// <summary>
        /// Reads a string override. A value of any other type reads as absent and v stays "".
        /// </summary>
        private bool TuneStr(string key, string field, out string v)
        {
            v = ""; object x;
            Dictionary<string, object> o = TuneEntry(key, false);
            if (o == null || !o.TryGetValue(field, out x) || !(x is string)) return false;
            v = (string)x; return true;
        }
        /// <summary>
        /// Every set creates the pack's entry if needed, then marks the root dirty, schedules the
        /// save and rebuilds the card line.
        /// </summary>
        private void TuneSet(string key, string field, object v) { TuneEntry(key, true)[field] = v; TuneChanged(); }
        private void TuneClear(string key, string field)
        {
            Dictionary<string, object> o = TuneEntry(key, false);
            // Clearing a field that is not there changes nothing and schedules no save.
            if (o == null || !o.Remove(field)) return;
            // An entry left empty is removed, so the file keeps no empty pack objects.
            if (o.Count == 0) _tuneRoot.Remove(key);
            TuneChanged();
        }
        private void TuneReset(string key) { if (_tuneRoot.Remove(key)) TuneChanged(); }

        /// <summary>Marks the root changed: the line shows it at once, the file is written a breath later.</summary>
        private void TuneChanged() { _tuneDirty = true; _tuneSaveAt = Time.unscaledTime + 0.4f; MusicRebuildOverrides(); }

        /// <summary>The OVERRIDES line of the pack's card, REBUILT on every mutation, never stored by the GUI pass.</summary>
        private void MusicRebuildOverrides()
        {
            MusRow r = CurMusRow();
            // A shared pack shows no overrides line, because the lab's edit actions return early
            // for shared packs.
            if (r == null || r.Shared) { _musOverrides = ""; return; }
            Dictionary<string, object> o = TuneEntry(r.Key, false);
            if (o == null || o.Count == 0) { _musOverrides = "no overrides: the studio composes this pack exactly as the table says"; return; }
            List<string> ks = new List<string>(o.Keys);
            // Fields are sorted ordinally, so the line reads the same on every rebuild whatever
            // order the edits came in.
            ks.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder("overrides:  ");
            // Each field is shown as name then JSON value through JVal, so seeds print as integers
            // here just as they are written to the file.
            for (int i = 0; i < ks.Count; i++) { sb.Append(i > 0 ? "   " : "").Append(ks[i]).Append(' '); JVal(sb, o[ks[i]], ks[i]); }
            _musOverrides = sb.ToString();
        }

        /// <summary>Writes a pending change now: the whole file, through a temporary file beside it.</summary>
        private void MusicFlushTune()
        {
            if (!_tuneDirty) return;
            // Dirty is cleared before the write: a refused or failed write is reported once, and
            // the change stays only in memory until another edit marks the root dirty again.
            _tuneDirty = false; _tuneSaveAt = -1f;
            // A file that did not parse is never overwritten; the hand-written text stays on disk
            // as it is.
            if (_tuneBad != null) { _app.Say("tune.json NOT SAVED: " + _tuneBad, MsgKind.Refused); return; }
            try
            {
                Directory.CreateDirectory(LabPaths.Lab);
                // The whole text is written to a temporary file first and then copied over
                // tune.json, so a failed encode or write never leaves a half-written tune.json.
                string tmp = Path.Combine(LabPaths.Lab, "writing-tune.json.tmp");
                File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(TuneJson()));
                File.Copy(tmp, TuneFile, true);
                File.Delete(tmp);
                // The new stamp is recorded, so the next MusicTuneLoad sees the lab's own write as
                // unchanged and does not re-read it.
                _tuneStamp = File.GetLastWriteTimeUtc(TuneFile);
            }
            catch (Exception e) { _app.Say("tune.json NOT SAVED: " + LabText.Ascii(e.Message), MsgKind.Refused); }
        }

        /// <summary>Indented, with packs and their fields in sorted order -- types preserved.</summary>
        private string TuneJson()
        {
            StringBuilder sb = new StringBuilder();
            List<string> keys = new List<string>(_tuneRoot.Keys);
            keys.Sort(StringComparer.Ordinal);
            // An empty root is written as "{}" plus a newline.
            if (keys.Count == 0) return "{}\n";
            sb.Append("{\n");
            for (int i = 0; i < keys.Count; i++)
            {
                // Packs are indented one space and their fields two, each in ordinal order, so the
                // file's layout does not depend on the order of edits.
                sb.Append(" \"").Append(JEsc(keys[i])).Append("\": ");
                Dictionary<string, object> o = _tuneRoot[keys[i]] as Dictionary<string, object>;
                // A top-level value that is not an object is written as a plain JSON value.
                if (o == null) { JVal(sb, _tuneRoot[keys[i]], ""); }
                else
                {
                    List<string> ps = new List<string>(o.Keys);
                    ps.Sort(StringComparer.Ordinal);
                    sb.Append("{\n");
                    for (int j = 0; j < ps.Count; j++) { sb.Append("  \"").Append(JEsc(ps[j])).Append("\": "); JVal(sb, o[ps[j]], ps[j]); sb.Append(j + 1 < ps.Count ? ",\n" : "\n"); }
                    sb.Append(" }");
                }
                // Commas go between entries and never after the last one, so the output stays
                // valid JSON.
                sb.Append(i + 1 < keys.Count ? ",\n" : "\n");
            }
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one value as JSON. The field name passed in decides only whether a number is
        /// written as an integer seed.
        /// </summary>
        private static void JVal(StringBuilder sb, object v, string key)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (v == null) { sb.Append("null"); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is string) { sb.Append('"').Append(JEsc((string)v)).Append('"'); return; }
            if (v is double)
            {
                double d = (double)v;
                // Seeds are written as whole numbers by truncating the double: 123456.0 gives
                // 123456 and 7.9 gives 7.
                if (key == "seed" || key == "motif_seed") { sb.Append(((long)d).ToString(inv)); return; }
                // The "R" round-trip format keeps every digit, so a read-then-write cycle does not
                // change the value.
                string s = d.ToString("R", inv);
                // A number whose text has no point, exponent, NaN or Infinity gains ".0", so 120
                // becomes "120.0", while 1E+20 and 0.5 stay as they are.
                if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0 && s.IndexOf('e') < 0 && s.IndexOf('N') < 0 && s.IndexOf('I') < 0) s += ".0";
                sb.Append(s);
                return;
            }
            if (v is List<object>)
            {
                sb.Append('[');
                List<object> xs = (List<object>)v;
                // List elements get an empty name, so a seed-named field's numbers inside a list
                // are not forced to integers.
                for (int i = 0; i < xs.Count; i++) { if (i > 0) sb.Append(", "); JVal(sb, xs[i], ""); }
                sb.Append(']');
                return;
            }
            if (v is Dictionary<string, object>)
            {
                sb.Append('{');
                int n = 0;
                // Nested objects are written in the dictionary's enumeration order, not sorted
                // like the top two levels.
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)v)
                { if (n++ > 0) sb.Append(", "); sb.Append('"').Append(JEsc(kv.Key)).Append("\": "); JVal(sb, kv.Value, kv.Key); }
                sb.Append('}');
                return;
            }
            // Any other value type is written as null.
            sb.Append("null");
        }

        /// <summary>NEW MELODY: a fresh per-pack motif seed.</summary>
        private void MusicNewMelody()
        {
            MusRow r = CurMusRow();
            if (r == null || r.Shared) return;
            if (_tuneBad != null) { _app.Say("NEW MELODY REFUSED: " + _tuneBad, MsgKind.Refused); return; }
            // The tick count is mixed with a per-click counter, so two clicks in the same tick
            // still seed differently; Next(1, int.MaxValue) yields 1 to int.MaxValue - 1.
            int seed = new System.Random(Environment.TickCount * 31 + ++_musRoll * 7919).Next(1, int.MaxValue);
            // The seed is stored as a double like the JSON numbers, and JVal writes it back under
            // "motif_seed" as an integer.
            TuneSet(r.Key, "motif_seed", (double)seed);
            _app.Say("NEW MELODY for " + r.Key + ": motif_seed " + seed.ToString(CultureInfo.InvariantCulture) + " -- RENDER to hear it", MsgKind.Info);
        }

        /// <summary>RESET: the pack drops every lab override, back to the table.</summary>
        private void MusicReset()
        {
            MusRow r = CurMusRow();
            if (r == null || r.Shared) return;
            if (_tuneBad != null) { _app.Say("RESET REFUSED: " + _tuneBad, MsgKind.Refused); return; }
            // The pack's whole entry goes; a save is scheduled only if there was one.
            TuneReset(r.Key);
            // Pending GUI edits are dropped as well, so stale field text cannot write the old
            // values back after the reset.
            LabGui.ForgetEdits();
            _app.Say(r.Key + " is back to the table: no overrides (RENDER to hear it)", MsgKind.Info);
        }

        // --------------------------------------------------------------- the AUDITION channel

        /// <summary>The one AudioSource the lab auditions through -- its own object, hidden from the hierarchy (the page owns no scene).</summary>
        private void EnsureMusSource()
        {
            if (_musSrc != null) return;
            _musGo = new GameObject("lab-music-audition");
            // HideAndDontSave keeps the object out of the hierarchy and out of saving; it is
            // destroyed explicitly in MusicDispose.
            _musGo.hideFlags = HideFlags.HideAndDontSave;
            _musSrc = _musGo.AddComponent<AudioSource>();
            _musSrc.playOnAwake = false;
            // A spatial blend of zero plays the audition as plain 2D sound, independent of any
            // listener position.
            _musSrc.spatialBlend = 0f;
            _musSrc.loop = false;
        }

        /// <summary>
        /// PLAY RENDERED: the studio's render of the chosen pack/slot, off the disk on a worker thread
        /// (menu and battle loop; victory plays once).  Shared packs render once ("&lt;KEY&gt;.wav").
        /// </summary>
        private void MusicPlayRender(int slot)
        {
            MusRow r = CurMusRow();
            if (r == null) { _app.Say("pick a pack in the list first", true); return; }
            // A shared pack has a single render, so its slot is forced to 0; other packs clamp to
            // 0..2, with 2 the slot that plays once.
            slot = r.Shared ? 0 : Mathf.Clamp(slot, 0, 2);
            // The file name is the key alone for a shared pack, else the key, a dash and the
            // slot's name, in the renders folder.
            string id = r.Shared ? r.Key : r.Key + "-" + MUS_SLOT[slot], path = Path.Combine(RendersDir, id + ".wav");
            if (!File.Exists(path)) { _app.Say("there is no render of " + id + " yet -- RENDER it first", true); return; }
            // Stopping first advances the generation, so a read still pending from an earlier
            // click is thrown away when it finishes.
            MusicStop();
            _musPlaySlot = slot;
            bool loop = r.Shared || slot < 2;
            long stamp = 0;
            // An unreadable write time gives stamp 0, which then has to match the cached stamp
            // exactly.
            try { stamp = File.GetLastWriteTimeUtc(path).Ticks; } catch { }
            MusClip c;
            if (_musClips.TryGetValue(path, out c))
            {
                // A cached clip is reused only when the file's write time is unchanged, so a fresh
                // RENDER of the same slot is read again.
                if (c.Clip != null && c.Stamp == stamp) { MusClip u = c; u.Used = ++_musUse; MusicStartClip(c.Clip, id, loop); return; }
                // A clip cached from an older render is destroyed before its entry goes, so the
                // old audio is not kept alive.
                if (c.Clip != null) UnityEngine.Object.Destroy(c.Clip);
                _musClips.Remove(path);
            }
            // The read carries the current generation; MusicLoaded plays it only if no stop or new
            // click has happened since.
            MusLoad l = new MusLoad { Src = path, Id = id, Loop = loop, Stamp = stamp, Gen = _musGen };
            _musLoad = l; _musNote = "reading " + id + " ...";
            ThreadPool.QueueUserWorkItem(RunMusLoad, l);
        }

        /// <summary>
        /// PLAY CLASSIC: the game's own synthesiser (MusicGen) for the pack and the last played slot,
        /// streamed live for A/B against the render.  Always loops.
        /// </summary>
        private void MusicPlayClassic()
        {
            MusRow r = CurMusRow();
            if (r == null) { _app.Say("pick a pack in the list first", true); return; }
            MusicStop();
            // A shared pack passes its key as the mode; other packs use the slot last played as a
            // render, clamped to 0..2.
            string slot = r.Shared ? r.Key : MUS_SLOT[Mathf.Clamp(_musPlaySlot, 0, 2)];
            MusicGen g = new MusicGen(48000, Environment.TickCount);
            // Shared packs are synthesised with the "funk" pack.
            g.Pack = r.Shared ? "funk" : r.Key;
            g.Mode = slot;
            MusFeed f = new MusFeed { Gen = g };
            // A streamed clip with a two-second buffer of 48 kHz stereo, filled by the feed's Read
            // callback from the generator as it plays.
            AudioClip c = AudioClip.Create("lab-music-classic", 48000 * 2, 2, 48000, true,
                f.Read, f.Pos);
            EnsureMusSource();
            // The feed and clip are kept so that MusicStop can unhook the generator and destroy
            // this clip.
            _musFeed = f; _musClassic = c;
            _musSrc.clip = c; _musSrc.loop = true;
            _musSrc.volume = Mathf.Clamp01(Sfx.Volume);
            _musSrc.Play();
            _musPlayId = (r.Shared ? r.Key : r.Key + "-" + slot) + " (CLASSIC)";
            _musPlayLoop = true; _musPlayClassic = true; _musTextAt = 0f;
        }

        /// <summary>Plays a ready clip through the audition source (loops the track, runs the victory once).</summary>
        private void MusicStartClip(AudioClip clip, string id, bool loop)
        {
            EnsureMusSource();
            if (_musSrc.isPlaying) _musSrc.Stop();
            // The start time is reset to zero, so replaying the same cached clip restarts it from
            // the top.
            _musSrc.clip = clip; _musSrc.loop = loop; _musSrc.time = 0f;
            _musSrc.volume = Mathf.Clamp01(Sfx.Volume);
            _musSrc.Play();
            _musPlayId = id; _musPlayLoop = loop; _musPlayClassic = false; _musTextAt = 0f;
        }

        private void MusicStop()
        {
            _musGen++;       // a read answering for the last click retires itself in MusicLoaded
            _musLoad = null;
            // The generator is unhooked from the feed before the source stops, so the feed no
            // longer reads from it.
            if (_musFeed != null) { _musFeed.Gen = null; _musFeed = null; }
            if (_musSrc != null) { if (_musSrc.isPlaying) _musSrc.Stop(); _musSrc.clip = null; }
            // Only the classic clip is destroyed here; rendered clips belong to the cache and are
            // reused.
            if (_musClassic != null) { UnityEngine.Object.Destroy(_musClassic); _musClassic = null; }
            _musPlayId = null; _musPlayText = "";
            // While a job runs, its progress owns the note line, so the note is kept.
            if (_musJob == null) _musNote = "";
        }

        /// <summary>Page close: flush, silence, cancel a running job and free every clip.</summary>
        private void MusicDispose()
        {
            // Pending edits are flushed first, so closing the page does not lose them.
            MusicFlushTune();
            MusicStop();
            BuildJob j = _musJob;
            // A job that is still running is cancelled rather than left running after the page
            // closes.
            if (j != null && !j.Done) BuildRunner.CancelNow(j, 800);
            foreach (KeyValuePair<string, MusClip> kv in _musClips) if (kv.Value.Clip != null) UnityEngine.Object.Destroy(kv.Value.Clip);
            _musClips.Clear();
            // Destroying the object takes its AudioSource with it, so both references are cleared.
            if (_musGo != null) { UnityEngine.Object.Destroy(_musGo); _musGo = null; _musSrc = null; }
        }

        /// <summary>
        /// THE WORKER: reads one WAV (16/24/32-bit integer or 32-bit float, mono or stereo).  It never
        /// touches Unity or the lab's fields: everything goes back through the MusLoad.
        /// </summary>
        private static void RunMusLoad(object state)
        {
            // The worker reads only the path and writes only into this MusLoad, leaving Unity
            // objects and lab fields to the main thread.
            MusLoad l = (MusLoad)state;
            try
            {
                float[] pcm; int frames, ch, rate; string why;
                if (MusReadWav(l.Src, out pcm, out frames, out ch, out rate, out why)) { l.Pcm = pcm; l.Frames = frames; l.Ch = ch; l.Rate = rate; }
                else l.Err = why;
            }
            catch (Exception e) { l.Err = e.GetType().Name + ": " + e.Message; }
            // Done is set last, on success or failure, after Pcm or Err has been filled.
            l.Done = true;
        }

        private static bool MusReadWav(string path, out float[] pcm, out int frames, out int ch, out int rate, out string why)
        {
            pcm = null; frames = 0; ch = 0; rate = 0; why = null;
            // FileShare.ReadWrite lets the file open even while another process still has it open
            // for writing.
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
            {
                byte[] h = new byte[12];
                // The first twelve bytes must match the fixed header values; any other file is
                // refused before its chunks are walked.
                if (f.Read(h, 0, 12) < 12 || h[0] != 0x52 || h[1] != 0x49 || h[2] != 0x46 || h[3] != 0x46 || h[8] != 0x57 || h[9] != 0x41 || h[10] != 0x56 || h[11] != 0x45)
                { why = "not a RIFF/WAVE file"; return false; }
                ushort fmt = 0, bits = 0;
                long off = -1, size = -1, pos = 12;
                byte[] hd = new byte[8];
                byte[] body = new byte[64];
                // Walks the chunks after the header, each one an eight-byte id and size followed
                // by its body, until the data chunk is found.
                while (pos + 8 <= f.Length)
                {
                    f.Position = pos;
                    if (f.Read(hd, 0, 8) < 8) break;
                    // The chunk size is read with BitConverter, which follows the host's byte
                    // order.
                    long n = BitConverter.ToUInt32(hd, 4), cpos = pos + 8;
                    bool fmtc = hd[0] == 'f' && hd[1] == 'm' && hd[2] == 't' && hd[3] == ' ';
                    bool datac = hd[0] == 'd' && hd[1] == 'a' && hd[2] == 't' && hd[3] == 'a';
                    // A format chunk shorter than 16 bytes is passed over as if it were unknown.
                    if (fmtc && n >= 16)
                    {
                        // Only the first 64 bytes of the format chunk are read.
                        int want = (int)Math.Min(n, body.Length);
                        Array.Clear(body, 0, body.Length);
                        // Reading fewer than 16 bytes of the format body ends the walk, and with
                        // no data chunk found the file is then refused.
                        if (f.Read(body, 0, want) < 16) break;
                        fmt = BitConverter.ToUInt16(body, 0);
                        ch = BitConverter.ToUInt16(body, 2);
                        rate = (int)BitConverter.ToUInt32(body, 4);
                        bits = BitConverter.ToUInt16(body, 14);
                        // EXTENSIBLE files: the sub-format's first word is the real format tag.
                        if (fmt == 65534 && want >= 26) fmt = BitConverter.ToUInt16(body, 24);
                    }
                    else if (datac) { off = cpos; size = n; break; }
                    // Chunks are padded to an even length: a 17-byte chunk is followed by the next
                    // one at 18 bytes past its body start.
                    pos = cpos + n + (n & 1);
                }
                if (off < 0 || ch <= 0) { why = "no fmt / data chunk"; return false; }
                // A placeholder size of uint.MaxValue, or a size running past the file's end, is
                // cut to the bytes actually left after the data offset.
                if (size == uint.MaxValue || off + size > f.Length) size = f.Length - off;
                bool ints = fmt == 1 && bits == 16, i24 = fmt == 1 && bits == 24, i32 = fmt == 1 && bits == 32, flt = fmt == 3 && bits == 32;
                if (!(ints || i24 || i32 || flt)) { why = "only 16 / 24 / 32-bit PCM and 32-bit float are read (this file: format " + fmt + ", " + bits + " bit)"; return false; }
                if (ch < 1 || ch > 2 || rate < 8000 || rate > 192000) { why = "unsupported " + ch + " channels at " + rate + " Hz"; return false; }
                // Bytes per frame: 24-bit stereo gives 3 * 2 = 6 bytes.
                int bpf = bits / 8 * ch;
                // A partial frame at the end of the data is dropped by the integer division.
                long total = size / bpf;
                if (total <= 0) { why = "no sample data"; return false; }
                // The cap is 80 million samples, 40 million stereo frames, which is about 833 s at
                // 48 kHz, and it keeps frames * ch within an int.
                if (total * ch > 80 * 1000 * 1000) { why = "longer than about 14 minutes of stereo"; return false; }
                frames = (int)total;
                pcm = new float[frames * ch];
                f.Position = off;
                // Frames are read in blocks of 16384 at a time, so the raw buffer never holds the
                // whole file.
                byte[] raw = new byte[16384 * bpf];
                int done = 0;
                while (done < frames)
                {
                    int n = Math.Min(16384, frames - done), need = n * bpf, got = 0;
                    // Reads repeat until the block is full or the stream ends, because one Read
                    // may return fewer bytes than asked.
                    while (got < need) { int r = f.Read(raw, got, need - got); if (r <= 0) break; got += r; }
                    // Only whole frames are converted; a partial frame in a short last read is
                    // dropped.
                    int fr = got / bpf;
                    if (fr <= 0) break;
                    int ns = fr * ch, i = 0, o = done * ch;
                    // 16-bit: two little-endian bytes are sign-extended through short and divided
                    // by 32768, giving -1 up to just under 1.
                    if (ints) { while (i < ns) { pcm[o + i] = (int)(short)(raw[i * 2] | raw[i * 2 + 1] << 8) / 32768f; i++; } }
                    else if (i24) { while (i < ns) { pcm[o + i] = (raw[i * 3] << 8 | raw[i * 3 + 1] << 16 | raw[i * 3 + 2] << 24) / 2147483648f; i++; } }
                    else if (i32) { while (i < ns) { pcm[o + i] = BitConverter.ToInt32(raw, i * 4) / 2147483648f; i++; } }
                    else { while (i < ns) { pcm[o + i] = BitConverter.ToSingle(raw, i * 4); i++; } }
                    done += fr;
                    // A short block means the data ended early, so the loop stops without reading
                    // again.
                    if (fr < n) break;
                }
                if (done <= 0) { why = "no sample data"; return false; }
                // A file shorter than its header claims is trimmed to the frames actually read,
                // rather than padded with silence.
                if (done < frames) { Array.Resize(ref pcm, done * ch); frames = done; }
                return true;
            }
        }

        /// <summary>
        /// The main-thread finish of a read: a stale one -- another click since -- is thrown away;
        /// a good one becomes a cached clip and plays.
        /// </summary>
        private void MusicLoaded(MusLoad l)
        {
            _musLoad = null;
            if (_musJob == null) _musNote = "";
            // A stale read is dropped only after the pending markers are cleared, so the note does
            // not hang on "reading".
            if (l.Gen != _musGen) return;
            if (l.Err != null) { _app.Say("cannot play " + l.Id + ": " + LabText.Ascii(l.Err), MsgKind.Refused); return; }
            // A non-streamed clip, holding the whole decoded file in memory.
            AudioClip c = AudioClip.Create(l.Id, l.Frames, l.Ch, l.Rate, false);
            c.SetData(l.Pcm, 0);
            l.Pcm = null;                        // the array is the clip's now
            MusClip o;
            // Any clip already cached under the same path is destroyed before its entry is
            // replaced.
            if (_musClips.TryGetValue(l.Src, out o) && o.Clip != null) UnityEngine.Object.Destroy(o.Clip);
            _musClips[l.Src] = new MusClip { Clip = c, Stamp = l.Stamp, Used = ++_musUse };
            // The new clip is protected from eviction, so the cap can never destroy the clip that
            // is about to play.
            MusicEvict(c);
            MusicStartClip(c, l.Id, l.Loop);
        }

        /// <summary>The three-clip cap: the least recently used clip, other than the one kept, is destroyed.</summary>
        private void MusicEvict(UnityEngine.Object keep)
        {
            // The cache holds at most three clips; each pass removes the one with the oldest use
            // counter.
            while (_musClips.Count > 3)
            {
                string key = null; int best = int.MaxValue;
                // The use counter only rises, so the smallest value is the least recently used;
                // the kept clip is never chosen.
                foreach (KeyValuePair<string, MusClip> kv in _musClips) if (kv.Value.Clip != keep && kv.Value.Used < best) { best = kv.Value.Used; key = kv.Key; }
                // If only the kept clip is left, there is nothing else to evict and the loop ends.
                if (key == null) return;
                if (_musClips[key].Clip != null) UnityEngine.Object.Destroy(_musClips[key].Clip);
                _musClips.Remove(key);
            }
        }

        /// <summary>Drops every cached clip of a pack (&lt;KEY&gt;.wav and its slot renders), stopping it if it plays.</summary>
        private void MusicDropClips(string key)
        {
            // Matches are collected first and removed afterwards, because removing from a
            // dictionary while enumerating it throws.
            List<string> drop = new List<string>();
            foreach (KeyValuePair<string, MusClip> kv in _musClips)
            {
                // Cached entries are matched by file name without extension, so the key and its
                // three slot suffixes match wherever the file sits.
                string s = Path.GetFileNameWithoutExtension(kv.Key);
                if (s == key || s == key + "-menu" || s == key + "-battle" || s == key + "-victory") drop.Add(kv.Key);
            }
            for (int i = 0; i < drop.Count; i++)
            {
                MusClip c = _musClips[drop[i]];
                // If the clip is the one playing, the audition stops before the clip is destroyed
                // under it.
                if (_musSrc != null && c.Clip != null && _musSrc.clip == c.Clip) MusicStop();
                if (c.Clip != null) UnityEngine.Object.Destroy(c.Clip);
                _musClips.Remove(drop[i]);
            }
        }

        // ------------------------------------------------------------------ JOB, SHIP, LIVE

        /// <summary>null when a RENDER or SHIP may start: no job running, python on PATH, the tool present.</summary>
        private string MusicJobBlock(string script)
        {
            if (_musJob != null) return "a music job is running (" + _musJob.Title + ")";
            if (LabBuild.Running) return "a build is running (FILES & BUILD) -- one job at a time";
            // A theme bake or a ship that has not finished also blocks, so only one job runs at a
            // time.
            if (_bake != null || (_ship != null && !_ship.Done)) return "a theme bake is running -- one job at a time";
            string py, who;
            // Python is searched for on the process PATH; the same lookup supplies the executable
            // and an argument prefix when the job starts.
            if (!Pythons.Find(Environment.GetEnvironmentVariable("PATH"), out py, out who)) return "python is not on PATH";
            if (!File.Exists(script)) return "the studio tool is missing: " + script;
            return null;
        }

        /// <summary>RENDER / SHIP: one job at a time, off the UI thread; the buttons SAY why a click did nothing.</summary>
        private void MusicRunJob(string kind)
        {
            MusRow r = CurMusRow();
            string title = kind.ToUpperInvariant();
            if (r == null) { _app.Say(title + " REFUSED: pick a pack in the list first", MsgKind.Refused); return; }
            // "render" runs make.py; any other kind runs ship_music.py.
            string script = Path.Combine(MusicTools, kind == "render" ? "make.py" : "ship_music.py");
            // SHIP needs an existing render, since it works from the renders.
            if (kind == "ship" && !r.Rendered)
            { _app.Say("SHIP REFUSED: " + r.Key + " has no render yet -- RENDER it first", MsgKind.Refused); return; }
            string why = MusicJobBlock(script);
            if (why != null) { _app.Say(title + " REFUSED: " + why, MsgKind.Refused); return; }
            MusicFlushTune();   // the studio reads tune.json when it starts
            string py, who;
            // Found again to get the executable and prefix; a null path falls back to
            // "python.exe".
            Pythons.Find(Environment.GetEnvironmentVariable("PATH"), out py, out who);
            // Python runs with -I (isolated) and -u (unbuffered output); quotes are stripped from
            // the key so it cannot break the argument quoting. The timeout is 900000 ms, that is
            // 15 minutes.
            BuildJob j = new BuildJob
            {
                Kind = "music-" + kind, Title = title + " " + r.Key, Exe = py ?? "python.exe", WorkDir = LabKits.Docs,
                TimeoutMs = 900000, Args = who + "-I -u \"" + script + "\" \"" + (r.Key ?? "").Replace("\"", "") + "\""
            };
            if (!BuildRunner.TryStart(j, out why)) { _app.Say(title + " REFUSED: " + why, MsgKind.Refused); return; }
            // The note time is reset to zero, so the job's note is filled in straight away.
            _musJob = j; _musJobKind = kind; _musJobKey = r.Key; _musNoteAt = 0f;
            _musNote = title + " " + r.Key + " ...";
            Debug.Log("[LAB] music: " + LabText.Ascii(j.Exe + " " + j.Args));
            _app.Say(kind == "render"
                ? "RENDER " + r.Key + " started: the studio composes + renders menu, battle and victory (about a minute or more) into " + RendersDir
                : "SHIP " + r.Key + " started: the renders become OGG tracks in Resources\\Music with their licence rows", MsgKind.Info);
        }

        /// <summary>
        /// Only a job that has not finished is cancelled, and the message says so; a finished job
        /// is left as it is.
        /// </summary>
        private void MusicCancelJob() { if (_musJob != null && !_musJob.Done) { BuildRunner.Cancel(_musJob); _app.Say("cancelling " + _musJob.Title + " ...", MsgKind.Info); } }

        /// <summary>The running job's note: its elapsed seconds and its newest output line.</summary>
        private void MusicJobNote(BuildJob j)
        {
            string[] ws = j.LinesCopy(1);
            string tail = ws.Length > 0 ? LabText.Ascii(ws[0]) : "";
            // The newest output line is cut to 64 characters, so the note stays one short line.
            if (tail.Length > 64) tail = tail.Substring(0, 64);
            // Elapsed seconds use integer division, so 65432 ms shows as 65 s.
            _musNote = _musJob.Title + " ... " + (j.Clock.ElapsedMilliseconds / 1000) + " s" + (tail.Length > 0 ? "   " + tail : "");
        }
        #endregion
    }
}
