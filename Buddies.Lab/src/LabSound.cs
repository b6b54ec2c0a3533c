/*
 * Holds the lab's sound preset as a live SoundTune and hands it to the shared SoundBank while the
 * sound panel is entered. Begin loads the baked preset, or an empty tune, as the starting point.
 * Load, Undo and ResetTune all swap the tune through Replace. Edits go BeginEdit, then Touched,
 * which records undo and schedules checks. Update later compares the tune's canonical text against
 * the working file and the baked set. It also writes an autosave sidecar a few seconds after the
 * last change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Buddies.Scan;

namespace Buddies.Lab
{
    // The world's sounds as a preset file: a SoundTune (the baked one at the
    // start) driving the shared SoundBank. Undo, the dirty checks against the
    // working file and the baked set, and the autosave sidecar live here.
    //
    // Partial: the themes mode, the music mode, the library and the rows live
    // in the other LabSound files.
    internal sealed partial class LabSound : IPresetHost
    {
        /// <summary>
        /// Used only to show status lines to the user, immediately or through SayLater.
        /// </summary>
        readonly StyleLabApp _app;

        public LabSound(StyleLabApp app) { _app = app; }

        // ---- identity and the FileCard.Host contract ------------------------
        internal SoundTune Tune = new SoundTune();
        string _workingName = "";
        string _workingJson;       // canonical serialisation of what is on disk as _workingName, null until first read
        string _bakedJson;         // the canonical serialisation of the BAKED clip set
        internal BakedState BakedSt = new BakedState { Kind = "sound" };
        /// <summary>
        /// Both flags are recomputed only by CheckDirty: working compares against _workingJson,
        /// baked against _bakedJson.
        /// </summary>
        bool _dirtyWorking, _dirtyBaked;
        /// <summary>
        /// A dirty check runs only when _needCheck is set and this time has passed, so a burst of
        /// edits costs one serialisation every 0.3 seconds.
        /// </summary>
        float _checkAt;
        bool _needCheck = true;
        string _snap;              // the tune as it was before the current knob drag (the undo a BeginEdit records)
        /// <summary>
        /// _ver is bumped on every change, and _canon is reused while _canonVer still equals it.
        /// </summary>
        int _ver, _canonVer = -1; string _canon;
        /// <summary>
        /// Canonical tune snapshots, newest last, capped at 64 by PushUndo.
        /// </summary>
        readonly List<string> _undo = new List<string>();
        List<string> _bakedIds = new List<string>();
        string _restoreJson, _restoreNote;
        /// <summary>
        /// The time the next autosave is due; -1 means none is pending.
        /// </summary>
        float _autosaveAt = -1f;

        bool _active;
        /// <summary>
        /// While set, ApplyFlags turns every bus flag on, whatever the tune's own flags say.
        /// </summary>
        bool _abClassic;
        /// <summary>
        /// The tune's real bus flags, one per bus, kept apart from the A/B override so saving never
        /// picks the override up.
        /// </summary>
        readonly bool[] _realClassic = new bool[7];

        const int KindNone = 0, KindEvent = 1, KindBed = 2;
        int _selKind = KindEvent;
        string _selId = "tap";
        SoundEvent _ghost;
        SoundBed _ghostBed;
        int _addLayer;

        /// <summary>
        /// A burst fires _burstEv once per Update step, 0.12 seconds apart, until the count runs
        /// out.
        /// </summary>
        int _burstLeft;
        float _burstNext;
        SoundEvent _burstEv;

        float _rowsAt;
        bool _rowsDirty = true;
        readonly List<string> _bedIds = new List<string>();
        /// <summary>
        /// Parallel to _bedIds: each level is pushed for the id at the same index.
        /// </summary>
        readonly List<float> _bedLvl = new List<float>();

        // ---- the library folder ---------------------------------------------
        internal static readonly string LibraryRoot = LabPaths.Setting("BUDDIES_AUDIO", @"D:\BuddiesAudio");
        float _libCheckAt;
        bool _libViewDirty = true;

        // memo for one delayed line
        string _pendingSay;
        bool _pendingWarn;
        float _pendingSayAt;

        const int ModeEvents = 0, ModeTheme = 1, ModeMusic = 2;
        int _mode;

        static string LibDir { get { return Path.Combine(LibraryRoot, "library"); } }
        static string LibFile { get { return Path.Combine(LibDir, "library.json"); } }
        static string AudioDir { get { return Path.Combine(Path.Combine(Path.Combine(LabPaths.Root, "Assets"), "_Project"), "Audio"); } }
        static string AutosavePath { get { return Path.Combine(LabPaths.Autosave, "sound.json"); } }

        public string Kind { get { return "sound"; } }
        public string Title { get { return "SOUND"; } }
        public string WorkingName { get { return _workingName; } }
        public bool Unsaved { get { return _dirtyWorking; } }

        /// <summary>The live tune serialised under <paramref name="name"/> -- the A/B flags (a
        /// preview of today's synth is never saved) have no place in the file and are simply not
        /// part of it.</summary>
        string TextOf(string name)
        {
            // Temporarily writes the real flags and the requested name into the live tune, then
            // restores both in finally, so a serialisation never changes what is playing.
            string kept = Tune.Name;
            bool[] flags = (bool[])Tune.BusClassic.Clone();
            Array.Copy(_realClassic, Tune.BusClassic, flags.Length);   // the A/B preview never rides the file
            Tune.Name = name;
            try { return Tune.ToJson(); }
            finally { Tune.Name = kept; Array.Copy(flags, Tune.BusClassic, flags.Length); }
        }
        public string Serialize(string name) { return TextOf(name ?? ""); }
        /// <summary>
        /// Returns null when the text parses, otherwise the parser's reason or a generic fallback.
        /// </summary>
        public string Check(string json) { string why; return SoundTune.Parse(json, out why) == null ? (why ?? "unreadable") : null; }

        string Canon()
        {
            // The cached text is reused until some change bumps _ver. It always uses an empty
            // name, so renaming alone never reads as an edit.
            if (_canonVer == _ver && _canon != null) return _canon;
            _canon = TextOf("");
            _canonVer = _ver;
            return _canon;
        }

        void ApplyFlags()
        {
            // the bus flags the synth calls actually read: on while A/B-ing, else
            // the tune's own
            for (int i = 0; i < _realClassic.Length; i++) Tune.BusClassic[i] = _abClassic || _realClassic[i];
        }

        /// <summary>
        /// Every wholesale swap of the tune goes through here. It reindexes, takes the new real
        /// flags, drops the A/B override and ghosts, and bumps the version. It then rebinds the
        /// bank if active, and schedules rows, a dirty check and an autosave in 3 seconds.
        /// </summary>
        void Replace(SoundTune t)
        {
            t.Reindex();
            Tune = t;
            Array.Copy(t.BusClassic, _realClassic, _realClassic.Length);
            _abClassic = false;
            _ghost = null;
            _ghostBed = null;
            _ver++;
            // Keeps the layer cursor in range: with the selected event holding 2 layers and
            // _addLayer at 3, it falls back to 0.
            if (_selKind == KindEvent && Tune.Find(_selId) != null && _addLayer >= Tune.Find(_selId).Layers.Length) _addLayer = 0;
            if (_active) SoundBank.UseLab(Tune);
            _rowsDirty = true;
            _rowsAt = 0;
            _needCheck = true;
            _autosaveAt = Time.unscaledTime + 3f;
        }

        public bool Load(string json, string name, out string why)
        {
            SoundTune t = SoundTune.Parse(json, out why);
            if (t == null) { why = "not a sound preset: " + why; return false; }
            // The outgoing tune is pushed first, so a load can be undone.
            PushUndo(Canon());
            Replace(t);
            _workingName = name ?? ""; Tune.Name = _workingName;
            // Taken after Replace, which has already bumped _ver, so this is the fresh canonical
            // text of the loaded tune.
            _workingJson = Canon(); _dirtyWorking = false; _snap = null;
            if (t.Dropped > 0) Debug.LogWarning("[LAB] sound: " + t.Dropped + " values were clamped or dropped reading '" + LabText.Ascii(_workingName) + "'");
            LabGui.ForgetEdits();
            return true;
        }

        public void Saved(string name, string json)
        {
            _workingName = name;
            string why; SoundTune t = SoundTune.Parse(json, out why);
            // The saved text is re-parsed and re-serialised with an empty name so it matches
            // Canon's form; otherwise the tune would look unsaved right after a save.
            if (t != null) { t.Name = ""; _workingJson = t.ToJson(); }
            else _workingJson = Canon();
            _dirtyWorking = false;
            // A successful save makes the sidecar obsolete; a failed delete is ignored.
            try { File.Delete(AutosavePath); } catch { }
            _restoreJson = null;
            _needCheck = true;
        }

        public void Forget(string name)
        {
            // Only the currently working file matters. Losing it leaves nothing on disk to match,
            // so the tune counts as unsaved.
            if (_workingName != name) return;
            _workingName = ""; _workingJson = null; _dirtyWorking = true; _needCheck = true;
        }

        // ---- lifecycle: the baked tune is the starting point ----------------
        internal void Begin()
        {
            // Order matters. The baked set is read before the tune is built from it, and
            // _workingJson must exist before CheckAutosave compares the sidecar against the tune.
            SoundBank.Resolver = Resolve;
            SoundBank.ClearClips();
            RefreshBaked();
            SoundTune t = new SoundTune();
            if (BakedSt.Ok) { string why; SoundTune parsed = SoundTune.Parse(BakedSt.Text, out why); if (parsed != null) t = parsed; }
            Replace(t);
            _workingName = BakedSt.Ok ? BakedSt.Name : "";
            Tune.Name = _workingName;
            _workingJson = Canon();
            CheckAutosave();
            Debug.Log("[LAB] sound: " + (BakedSt.Ok ? "the baked '" + LabText.Ascii(BakedSt.Name) + "' (" + Tune.Events.Count + " events)" : BakedSt.Problem != null ? "PROBLEM with the baked sound (" + LabText.Ascii(BakedSt.Problem) + ") -- an empty tune" : "nothing baked -- an empty tune (every sound its classic recipe)"));
            SelectNow(KindEvent, "tap");   // start where the usual edits live
        }

        /// <summary>Re-read the baked clip set off disk and mark it for a redraw against the working copy.</summary>
        internal void RefreshBaked()
        {
            BakedSt = LabDisk.ReadBaked("sound");
            _bakedJson = null;
            _bakedIds = new List<string>();
            if (BakedSt.Ok)
            {
                string why;
                SoundTune t = SoundTune.Parse(BakedSt.Text, out why);
                // An unparseable baked file records the parser's reason as its problem and drops
                // its text.
                if (t != null) { t.Name = ""; _bakedJson = t.ToJson(); _bakedIds = t.ClipIds(); }
                else { BakedSt.Problem = why; BakedSt.Text = null; }
            }
            // With nothing usable baked, the baseline is an empty tune, so any edit shows as
            // changed against baked.
            if (_bakedJson == null) _bakedJson = new SoundTune().ToJson();
            _needCheck = true;
        }

        internal void Enter()
        {
            // Entering twice is a no-op; Leave mirrors this with the same guard.
            if (_active) return;
            _active = true;
            LoadLibrary(true);
            Sfx.Prewarm();
            SoundBank.UseLab(Tune);
            RebuildRows();
            RebuildLibView();
            if (_mode == ModeMusic) MusicEnter();
        }

        internal bool ChangedVsBaked { get { return _dirtyBaked; } }

        internal void Leave()
        {
            if (!_active) return;
            _active = false;
            StopAudition();
            MusicFlushTune();
            SoundBank.UseLab(null);
        }

        internal void Dispose() { Leave(); ThemeDispose(); MusicDispose(); }

        internal void Update(float dt, bool active)
        {
            float now = Time.unscaledTime;
            if (_needCheck && now >= _checkAt) { _checkAt = now + 0.3f; _needCheck = false; CheckDirty(); }
            // The autosave fires once, then disarms until the next change schedules another.
            if (_autosaveAt > 0f && now >= _autosaveAt) { _autosaveAt = -1f; Autosave(false); }
            // The pending line is cleared before it is said, so only the latest SayLater message
            // within the delay reaches the user.
            if (_pendingSay != null && now >= _pendingSayAt) { string s = _pendingSay; _pendingSay = null; _app.Say(s, _pendingWarn); }
            MusicUpdate(now);
            ThemeUpdate(now, active);
            // Timers above run even when the panel is hidden; everything below needs the panel
            // shown and entered.
            if (!active || !_active) return;
            if (_rowsDirty && now >= _rowsAt) RebuildRows();
            if (_libViewDirty) RebuildLibView();
            if (now >= _libCheckAt) LoadLibrary(false);
            // With _burstLeft at 3, three fires go out about 0.24 seconds apart across successive
            // frames.
            if (_burstLeft > 0 && now >= _burstNext)
            {
                if (_burstEv != null) SoundBank.FireEvent(_burstEv, 1f, 0f, true);
                _burstLeft--;
                _burstNext = now + 0.12f;
            }
            // the bed levels are pushed to the bank every frame
            for (int i = 0; i < _bedIds.Count; i++) SoundBank.BedLevel(_bedIds[i], _bedLvl[i]);
        }

        /// <summary>Hold a message briefly: the last one wins and only ONE line is said.</summary>
        void SayLater(string msg, bool warn) { _pendingSay = msg; _pendingWarn = warn; _pendingSayAt = Time.unscaledTime + 0.15f; }

        /// <summary>
        /// Called when a knob drag starts; the snapshot becomes one undo step no matter how many
        /// Touched calls follow.
        /// </summary>
        internal void BeginEdit() { _snap = Canon(); }

        internal void Touched()
        {
            // Only the first Touched after BeginEdit pushes the snapshot; later ones in the same
            // drag only bump the version.
            if (_snap != null) { PushUndo(_snap); _snap = null; }
            _ver++;
            // While not entered, the tune is reindexed directly instead of through the bank.
            if (_active) SoundBank.Touched(); else Tune.Reindex();
            _rowsDirty = true;
            _needCheck = true;
            _autosaveAt = Time.unscaledTime + 3.0f;
        }

        void PushUndo(string s)
        {
            // Null and a repeat of the newest entry are skipped, so reloading an unchanged tune
            // adds no step.
            if (s == null || (_undo.Count > 0 && _undo[_undo.Count - 1] == s)) return;
            _undo.Add(s);
            // Past 64 entries the oldest one is discarded.
            if (_undo.Count > 64) _undo.RemoveAt(0);
        }

        internal int UndoCount { get { return _undo.Count; } }

        internal void Undo()
        {
            if (_undo.Count == 0) { _app.Say("nothing to undo"); return; }
            string why; SoundTune t = SoundTune.Parse(_undo[_undo.Count - 1], out why);
            // An unreadable entry is still removed, so the next undo tries the one before it.
            if (t == null) { _undo.RemoveAt(_undo.Count - 1); _app.Say("undo failed: " + why, true); return; }
            _undo.RemoveAt(_undo.Count - 1);
            // Undo restores the content but keeps the current name.
            t.Name = Tune.Name;
            Replace(t);
            _snap = null;
            LabGui.ForgetEdits();
            _app.Say("undone (" + _undo.Count + " more steps)");
            LabGui.Relayout();
        }

        internal void ResetTune(bool toBaked)
        {
            SoundTune t = new SoundTune();
            if (toBaked && BakedSt.Ok) { string why; SoundTune parsed = SoundTune.Parse(BakedSt.Text, out why); if (parsed != null) t = parsed; }
            // Resetting is undoable like a load.
            PushUndo(Canon());
            t.Name = Tune.Name;
            Replace(t);
            _snap = null;
            LabGui.ForgetEdits();
            _app.Say(toBaked && BakedSt.Ok ? "the tune is back to the baked '" + BakedSt.Name + "' -- UNDO brings your work back" : "the tune is empty: every sound its classic recipe -- UNDO brings your work back");
            LabGui.Relayout();
        }

        void CheckDirty()
        {
            string c = Canon();
            // With no working file read, the tune always counts as unsaved.
            _dirtyWorking = _workingJson == null || c != _workingJson;
            _dirtyBaked = _bakedJson != null && c != _bakedJson;
        }

        #region autosave

        internal void Autosave(bool quitting)
        {
            // On quit, theme and music are flushed as well, and the write happens even without a
            // pending dirty flag.
            if (quitting) { ThemeAutosave(true); MusicFlushTune(); }
            if (!_dirtyWorking && !quitting) return;
            // Nothing is written when the tune already matches the working file on disk.
            if (_workingJson != null && Canon() == _workingJson) return;
            try
            {
                Directory.CreateDirectory(LabPaths.Autosave);
                // The working name is stored in the sidecar so the restore note can show it.
                File.WriteAllBytes(AutosavePath, LabDisk.Utf8.GetBytes(Serialize(_workingName)));
            }
            catch (Exception e) { Debug.LogWarning("[LAB] sound autosave failed: " + LabText.Ascii(e.Message)); }
        }

        void CheckAutosave()
        {
            try
            {
                // Read only at Begin; any failure just means no restore is offered.
                if (!File.Exists(AutosavePath)) return;
                string text = LabDisk.Decode(File.ReadAllBytes(AutosavePath));
                string why;
                SoundTune t = SoundTune.Parse(text, out why);
                if (t == null) return;
                string name = t.Name; t.Name = "";
                // The name is cleared before comparing, matching Canon's nameless form; a sidecar
                // equal to the current tune offers nothing to restore.
                if (t.ToJson() == Canon()) return;
                // the sidecar stays on disk until the next explicit SAVE -- just carry the note
                _restoreJson = text;
                _restoreNote = "unsaved sound work from " + File.GetLastWriteTime(AutosavePath).ToString("yyyy-MM-dd HH:mm") + (name.Length > 0 ? " (on '" + name + "')" : "");
            }
            catch { }
        }

        /// <summary>
        /// Null unless CheckAutosave found a differing sidecar that no save has cleared since.
        /// </summary>
        internal string RestoreNote { get { return _restoreJson == null ? null : _restoreNote; } }

        #endregion
    }
}
