/*
 * Adapts an IPresetHost to the bench interface: the toolbar getters read the host directly, and
 * the actions turn most refusals into a "NOT SAVED", "NOT OPENED" or "REFUSED" message with a
 * false return. Saving asks the host to serialize under a name, has LabDisk write it, then marks
 * the host saved and refreshes the app's preset list. Preview and bake act on the saved file on
 * disk rather than the working text, so they save first or demand a save. Bake and delete mark the
 * in-game label stale so the next InGame read goes back to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Buddies.Lab
{
    // The persisted half of an editing bench (presets and layout programs): toolbar
    // state and the reason a click was refused in plain words, while the files
    // themselves are LabDisk's. The bench hands over a working text (IPresetHost),
    // and this owns the working NAME: open -> the name it was found under,
    // save -> to that or to a chosen one; SAVE AS never overwrites without being
    // asked to replace. Baking copies a save into the game; a name that was baked
    // before with other contents is never rewritten.
    internal sealed class PresetBench : IBench
    {
        StyleLabApp _app;
        IPresetHost _host;
        string _autosave;
        // Fired once a save is BAKED (the file in the game just changed)
        System.Action _onBaked;
        /// <summary>
        /// Cached label for InGame; _inGameAt is the unscaled time it was read, and -1 marks it
        /// stale.
        /// </summary>
        string _inGame = "";
        float _inGameAt = -1f;

        public PresetBench(StyleLabApp app, IPresetHost host, string autosave, System.Action onBaked)
        {
            _app = app;
            _host = host;
            _autosave = autosave;
            _onBaked = onBaked;
        }

        public IPresetHost Host { get { return _host; } }

        public string BenchTitle { get { return _host.Title; } }
        public string BenchKind { get { return _host.Kind; } }
        public string BenchName { get { return _host.WorkingName ?? ""; } }
        /// <summary>
        /// The unsaved flag is handed out as 1 or 0.
        /// </summary>
        public int BenchUnsaved { get { return _host.Unsaved ? 1 : 0; } }

        public bool BenchSave(out string msg)
        {
            string name = BenchName;
            // Plain SAVE needs a working name, because it writes back under that name.
            if (name.Length == 0) { msg = "NOT SAVED: it has no name yet -- SAVE AS"; return false; }
            // Overwrite is true because saving back to the working name is expected to replace the
            // earlier save.
            return Write(name, true, out msg);
        }

        public bool BenchExists(string name) { return File.Exists(LabPaths.PresetFile(_host.Kind, name)); }

        public bool BenchSaveAs(string name, bool replace, out string msg)
        {
            // With replace false and the file already present, LabDisk reports "exists" and
            // nothing is written.
            return Write(name, replace, out msg);
        }

        bool Write(string name, bool overwrite, out string msg)
        {
            // The host serializes for the target name, which can differ from the working name
            // under SAVE AS.
            string text = _host.Serialize(name);
            string why;
            if (!LabDisk.Save(_host.Kind, name, text, overwrite, out why))
            {
                // Only the "exists" reason is reworded; any other reason from LabDisk is shown as
                // it came.
                msg = why == "exists"
                    ? "NOT SAVED: '" + name + "' exists (SAVE AS asks before replacing it)"
                    : "NOT SAVED: " + why;
                return false;
            }
            // The host learns of the save only after the write succeeded, so a failed write leaves
            // its name and unsaved state untouched.
            _host.Saved(name, text);
            // Presets can be null, so the list refresh is skipped then.
            if (_app.Presets != null) _app.Presets.Refresh();
            msg = "saved " + _host.Kind + " '" + name + "' -> " + LabPaths.PresetFile(_host.Kind, name);
            return true;
        }

        public void BenchList(List<BenchFile> into)
        {
            foreach (PresetFile f in LabDisk.List(_host.Kind))
            {
                var tags = new List<string>();
                // Tags are joined with " | "; a working save that is also baked shows "working |
                // BAKED".
                if (f.Name == BenchName) tags.Add("working");
                if (f.Baked) tags.Add("BAKED");
                // A problem takes the place of the import tag, so a file never shows both.
                if (f.Problem.Length > 0) tags.Add("PROBLEM: " + f.Problem);
                else if (!f.Proper) tags.Add("an import: opens with no name");
                into.Add(new BenchFile
                {
                    Group = "YOUR SAVES", Label = f.Name,
                    Note = f.Time.ToString("MM-dd HH:mm") + "  " + LabText.Bytes(f.Bytes) + (tags.Count > 0 ? "  " + string.Join(" | ", tags.ToArray()) : ""),
                    Path = f.Path, Time = f.Time, Tag = f, DeleteName = f.Name
                });
            }
            BakedState baked = LabDisk.ReadBaked(_host.Kind);
            // The baked entry is listed only when ReadBaked reports it as Ok.
            if (baked.Ok)
            {
                into.Add(new BenchFile
                {
                    Group = "THE BAKED ONE (what the next APK ships)", Label = baked.Name,
                    Note = "md5 " + LabText.Short(baked.Entry.md5),
                    Path = LabPaths.GameFile(_host.Kind), Tag = baked
                });
            }
            // The autosave carries no Tag, so opening it goes through OpenText with an empty name.
            if (_autosave != null && File.Exists(_autosave))
            {
                into.Add(new BenchFile
                {
                    Group = "THE AUTOSAVE", Label = Path.GetFileName(_autosave),
                    Note = File.GetLastWriteTime(_autosave).ToString("MM-dd HH:mm") + "  (opens with no name)",
                    Path = _autosave, Time = File.GetLastWriteTime(_autosave)
                });
            }
        }

        public bool BenchOpen(BenchFile f, out string msg)
        {
            string name = "";
            PresetFile user = f.Tag as PresetFile;
            // Only a proper user save hands on its name; imports and the autosave open nameless.
            if (user != null && user.Proper) name = user.Name;
            BakedState baked = f.Tag as BakedState;
            // A baked entry loads from the text already in the BakedState under its baked name,
            // without reading the path or calling Check.
            if (baked != null)
            {
                string why;
                if (!_host.Load(baked.Text, baked.Name, out why)) { msg = "NOT OPENED: " + why; return false; }
                msg = "opened the baked " + _host.Kind + " '" + baked.Name + "'";
                return true;
            }
            return OpenText(f.Path, name, out msg);
        }

        public bool BenchOpenPath(string path, out string msg)
        {
            return OpenText(path, "", out msg);
        }

        // name is what the working adopts; it is empty for a raw path
        bool OpenText(string path, string name, out string msg)
        {
            string text;
            try
            {
                if (!File.Exists(path)) { msg = "NOT OPENED: no file at " + path; return false; }
                FileInfo fi = new FileInfo(path);
                // Empty files and files over 1048576 bytes (1 MiB) are refused; a 2000000-byte
                // file gives "the file is 2000000 bytes".
                if (fi.Length <= 0 || fi.Length > 1048576) { msg = "NOT OPENED: the file is " + fi.Length + " bytes"; return false; }
                text = LabDisk.Decode(File.ReadAllBytes(path));
            }
            catch (Exception e) { msg = "NOT OPENED: " + e.Message; return false; }
            // Check returns null when the text reads as this kind, otherwise the reason; Load can
            // still refuse afterwards.
            string why = _host.Check(text);
            if (why != null) { msg = "NOT OPENED: it does not read as " + _host.Kind + ": " + why; return false; }
            if (!_host.Load(text, name, out why)) { msg = "NOT OPENED: " + why; return false; }
            msg = "opened " + _host.Kind + " " + (name.Length > 0 ? "'" + name + "'" : Path.GetFileName(path) + " (no name yet: SAVE asks for one)");
            return true;
        }

        public string PreviewVerb { get { return "PREVIEW ON PHONE"; } }

        public bool BenchPreview(out string msg)
        {
            // While the installer holds the channel, a preview is a competing write
            // into the game's files -- refuse it here, where the save happens
            if (LabBuild.Installing) { msg = "PREVIEW REFUSED: an INSTALL is talking to the phone -- wait for it to finish"; return false; }
            if (BenchName.Length == 0) { msg = "PREVIEW REFUSED: SAVE it under a name first (the phone gets the saved file)"; return false; }
            // Unsaved changes are saved first; if that save fails, its message is the one
            // returned.
            if (_host.Unsaved && !BenchSave(out msg)) return false;
            string path = LabPaths.PresetFile(_host.Kind, BenchName);
            string why;
            // The saved file is read back and checked, and a read exception becomes the reason to
            // refuse.
            try { why = _host.Check(LabDisk.Decode(File.ReadAllBytes(path))); }
            catch (Exception e) { why = e.Message; }
            if (why != null) { msg = "PREVIEW REFUSED: '" + BenchName + "' does not read as " + _host.Kind + ": " + why; return false; }
            // The phone gets the file at the saved path, not the working text.
            _app.Adb.Push(path, _host.Kind, BenchName);
            msg = "sending " + _host.Kind + " '" + BenchName + "' to the phone ... (a DEV build shows it from the next screen, with an amber NOT BAKED pill)";
            return true;
        }

        public string BakeVerb { get { return "BAKE FOR THE APK"; } }

        public string BakeBlock()
        {
            // Returns null when BAKE may go ahead, otherwise the reason it is blocked.
            if (BenchName.Length == 0) return "SAVE it under a name first -- BAKE bakes a saved file";
            if (_host.Unsaved) return "SAVE first -- BAKE bakes the SAVED file, and the lab holds unsaved changes";
            // Only the first listed file with the working name is judged; the checks run from
            // problem to foreign name to changed history to already baked.
            foreach (PresetFile f in LabDisk.List(_host.Kind))
            {
                if (f.Name != BenchName) continue;
                if (f.Problem.Length > 0) return "'" + f.Name + "': " + f.Problem;
                if (!f.Proper) return "'" + f.Name + "' carries another name inside -- SAVE AS a name first";
                if (f.HistoryDiffers) return "'" + f.Name + "' was baked before with other contents -- a baked name is never rewritten; SAVE AS a new name";
                if (f.Baked) return "'" + f.Name + "' IS the game's " + _host.Kind + " already";
                return null;
            }
            return "no saved file '" + BenchName + "' -- SAVE first";
        }

        public string BakeWhat()
        {
            return "BAKE writes " + _host.Kind + " '" + BenchName + "' into the game (md5-pinned in manifest.json) -- the next APK ships it; a baked name is never rewritten";
        }

        public bool BenchBake(out string msg)
        {
            // The host's Check is passed on so LabDisk can validate what it bakes.
            bool ok = LabDisk.Bake(_host.Kind, BenchName, _host.Check, out msg);
            if (ok && _onBaked != null)
            {
                // An exception from the callback is only logged as a warning; the bake stays done
                // and true is still returned.
                try {_onBaked();}
                catch (Exception e) {Debug.LogWarning("[LAB] after the bake: " + LabText.Ascii(e.Message));}
            }
            // The refresh and the stale mark happen whether or not the bake succeeded.
            if (_app.Presets != null) _app.Presets.Refresh();
            _inGameAt = -1f;
            return ok;
        }

        public void BenchDeleted(string name)
        {
            // The host forgets its working name only when that exact name was deleted; an empty
            // name changes nothing there.
            if (!string.IsNullOrEmpty(name) && BenchName == name) _host.Forget(name);
            if (_app.Presets != null) _app.Presets.Refresh();
            _inGameAt = -1f;
        }

        // What the GAME holds for this kind right now, cached for two seconds.
        // A baked copy with a problem shows as a problem, never as a name.
        public string InGame
        {
            get
            {
                // Rereads when the label is stale or older than two seconds of unscaled time, so a
                // paused or slowed game clock does not stretch the cache.
                if (_inGameAt < 0f || Time.unscaledTime - _inGameAt > 2f)
                {
                    _inGameAt = Time.unscaledTime;
                    BakedState state = LabDisk.ReadBaked(_host.Kind);
                    // Kind "voice" with no entry reads "voice (silent)"; any other kind with no
                    // entry reads "(none)".
                    _inGame = _host.Kind + " " +
                        (state.Problem != null ? "PROBLEM" :
                         state.Entry == null ? (_host.Kind == "voice" ? "(silent)" : "(none)") : "'" + state.Entry.name + "'");
                }
                return _inGame;
            }
        }
    }
}
