/*
 * Drives the style lab's preset screen. It keeps the active kind, a per-kind grade of what is
 * baked and a listing of working preset files, and draws them with Unity's immediate-mode GUI.
 * Each kind string in LabDisk.Kinds maps through switch tables to an IPresetHost and, when one
 * exists, an IBench, and save, load, bake and delete work goes through those and LabDisk. Refresh
 * rebuilds the baked grades, the file list and the summary line, and DrawKind reruns it at most
 * every 2.5 s during Layout events. Save and Bake arm a two-press confirmation, keyed "kind:name"
 * and kept in fields across frames for 6 s.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Buddies.Body.Kit;
using Buddies.Data;
using Buddies.Evolution.View;
using Buddies.Habitat;
using Buddies.Scan;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// The preset station: the style-authoring lab's whole preset workflow. This object owns
    /// everything the station needs and nothing else:
    /// <list type="bullet">
    /// <item><description>the active kind and the folder listing; the baked-preset strip at the
    /// top of the screen is what the next APK build ships, graded per kind by
    /// <see cref="BakedState"/>;</description></item>
    /// <item><description>SAVE AS / SAVE / LOAD / BAKE / DELETE, delegating to the active kind's
    /// <see cref="IPresetHost"/>; LOAD is asked about first when the kind's bench holds unsaved
    /// work;</description></item>
    /// <item><description>BAKE: copy a working preset's exact bytes into the game so the next APK
    /// ships them, pinning the md5 in the manifest; a baked name is closed for rewriting (a new
    /// name bakes);</description></item>
    /// <item><description>the USB phone preview when the diagnostics gate is open.</description></item>
    /// </list>
    /// </summary>
    internal sealed class LabPresets
    {
        /// <summary>
        /// Reaches every station, bench and message through this app; nothing here holds a host
        /// directly.
        /// </summary>
        private readonly StyleLabApp _app;
        /// <summary>
        /// Indexed like LabDisk.Kinds. The constructor fills each slot with a placeholder holding
        /// only Kind, so drawing before the first Refresh finds a non-null row for every kind.
        /// </summary>
        private readonly BakedState[] _baked = new BakedState[LabDisk.Kinds.Length];
        /// <summary>
        /// Index into LabDisk.Kinds, 0 until chosen; DrawPanel resets it to 0 when that kind has no
        /// host.
        /// </summary>
        private int _kind;
        private List<PresetFile> _list = new List<PresetFile>();
        /// <summary>
        /// Name of the selected row in _list, "" for none; it is cleared on every kind change so a
        /// name from another kind is never matched.
        /// </summary>
        private string _sel = "";
        /// <summary>
        /// Holds the typed name between frames, because the GUI text field returns its new contents
        /// on every call.
        /// </summary>
        private string _saveName = "";
        /// <summary>
        /// Log of the last bake attempt, shown under the load-baked button; while empty nothing is
        /// drawn.
        /// </summary>
        private string _lastBake = "";
        private string _top = "";
        /// <summary>
        /// Set to "kind:name" when SAVE AS hits an existing file; a second press with the same key
        /// before _confirmSaveUntil (unscaled seconds) passes the overwrite flag.
        /// </summary>
        private string _confirmSave;
        /// <summary>
        /// Same two-press scheme for BAKE, armed only after every refusal check passes.
        /// </summary>
        private string _confirmBake;
        private float _confirmSaveUntil;
        private float _confirmBakeUntil;
        /// <summary>
        /// Unscaled time of the next automatic Refresh, so a paused time scale does not stop the
        /// listing from updating.
        /// </summary>
        private float _nextRefresh;
        private Vector2 _scroll, _listScroll;
        /// <summary>
        /// These three are copied from _app.Adb only during Layout events, so the Layout and
        /// Repaint passes of one frame draw the same sequence of controls.
        /// </summary>
        private string[] _adbLog = Array.Empty<string>();
        private string _adbLine = "";
        private bool _adbWarn;

        public LabPresets(StyleLabApp app)
        {
            _app = app;
            // Placeholders only; Refresh replaces every slot with LabDisk.ReadBaked results.
            for (int i = 0; i < _baked.Length; i++) _baked[i] = new BakedState { Kind = LabDisk.Kinds[i] };
        }

        private string KindName => LabDisk.Kinds[_kind];

        /// <summary>
        /// Maps a kind name to its station. Unknown kinds give null, and callers treat a null host
        /// as a station not built: Select refuses it and the drawer row is skipped.
        /// </summary>
        private IPresetHost Host(string kind)
        {
            switch (kind)
            {
                case "buddy-tune": return _app.Buddy;
                case "voice": return _app.Voice;
                case "moves": return _app.Moves;
                // The as cast gives null both when UiLayout is null and when it is not an
                // IPresetHost.
                case "ui": return _app.UiLayout as IPresetHost;
                case "text": return _app.Text;
                case "sound": return _app.Sound;
                default: return null;
            }
        }

        /// <summary>The bench of a kind whose tuner currently exists; null for the rest, where
        /// the load guard passes through.</summary>
        private IBench BenchOf(string kind)
        {
            switch (kind)
            {
                case "buddy-tune": return _app.BuddyBench;
                case "voice": return _app.VoiceBench;
                case "moves": return _app.MovesBench;
                // The ui bench hangs off UiLayout, so a missing layout means no bench and no
                // prompt.
                case "ui": return _app.UiLayout != null ? _app.UiLayout.Bench : null;
                case "text": return _app.TextBench;
                case "sound": return _app.SoundBench;
                default: return null;
            }
        }

        /// <summary>A load REPLACES the working preset: when its station holds unsaved work, the
        /// bench asks first.</summary>
        private void Guard(string kind, Action load)
        {
            // Runs load at once unless the kind's bench reports unsaved work and the app has a
            // bench to ask with; in that case load is handed to AskUnsaved, which decides whether
            // and when it runs.
            var bench = BenchOf(kind);
            if (bench != null && bench.BenchUnsaved > 0 && _app.Bench != null)
                _app.Bench.AskUnsaved(bench, load, null);
            else load();
        }

        /// <summary>Lab API: focus a preset station by kind name (see <see cref="LabDisk.Kinds"/>);
        /// returns false if the kind is unknown or its station is not built.</summary>
        internal bool Select(string kind)
        {
            // Kind names match exactly. Picking the kind already active returns true without
            // clearing the selection or refreshing.
            int i = Array.IndexOf(LabDisk.Kinds, kind);
            if (i < 0 || Host(kind) == null) return false;
            if (_kind != i)
            {
                _kind = i;
                // Dropping the selection and any armed bake keeps a confirmation from one kind
                // from carrying over to another.
                _sel = "";
                _confirmBake = null;
                Refresh();
            }
            return true;
        }

        /// <summary>Lab API: the one-line summary of what the build ships, for the curator's table.</summary>
        internal string TopLine => _top;

        /// <summary>Lab API: the baked state of a kind (null for an unknown kind).</summary>
        internal BakedState BakedOf(string kind)
        {
            int i = Array.IndexOf(LabDisk.Kinds, kind);
            return i >= 0 ? _baked[i] : null;
        }

        /// <summary>Re-grade the baked state and re-list the working presets.</summary>
        internal void Refresh()
        {
            // Every kind is re-read, not just the active one, because the summary line and the
            // panel show all of them.
            for (int i = 0; i < LabDisk.Kinds.Length; i++) _baked[i] = LabDisk.ReadBaked(LabDisk.Kinds[i]);
            _list = LabDisk.List(KindName);
            var bits = new List<string>();
            for (int i = 0; i < _baked.Length; i++)
            {
                var b = _baked[i];
                // Each kind becomes "kind PROBLEM", "kind (defaults)", "voice (silent)" or "kind
                // 'name'"; with a baked buddy-tune named calm and no voice entry the line reads
                // "IN THE GAME:  buddy-tune 'calm'   |   voice (silent)   | ...".
                bits.Add(b.Kind + " " + (b.Problem != null ? "PROBLEM" :
                    (b.Entry == null
                        ? (b.Kind == "voice" ? "(silent)" : "(defaults)")
                        : "'" + b.Entry.name + "'")));
            }
            _top = "IN THE GAME:  " + string.Join("   |   ", bits.ToArray());
            // Any Refresh, manual or automatic, pushes the next automatic one 2.5 s out.
            _nextRefresh = Time.unscaledTime + 2.5f;
        }

        /// <summary>Save the active kind under <paramref name="typed"/>: through its bench when it
        /// has one, else the host's own preset file, with a two-press overwrite of a different
        /// working preset.</summary>
        internal void Save(IPresetHost host, string typed)
        {
            // A host with a bench hands the whole save to the app bench with the raw typed text;
            // the name check and the overwrite prompt below apply only to hosts without a bench.
            var bench = BenchFor(host);
            if (bench != null)
            {
                _app.Bench.SaveAsTyped(bench, typed);
                // The cleaned name is selected so the new or rewritten row shows highlighted once
                // Refresh re-lists.
                _sel = LabDisk.Clean(typed);
                Refresh();
                return;
            }
            string name = LabDisk.Clean(typed);
            // The name is cleaned first and then validated, so the message quotes what was typed,
            // not the cleaned form.
            if (!PresetKit.ValidName(name)) { _app.Say($"'{typed}' is not a preset name -- use a-z, 0-9 and '-' (up to 48)", true); return; }
            string key = host.Kind + ":" + name;
            // A press confirms only with the same key inside the window: armed at t=10 it lasts
            // until 16, so a press at 14 overwrites while one at 17 arms again.
            bool confirmed = _confirmSave == key && Time.unscaledTime < _confirmSaveUntil;
            string body = host.Serialize(name);
            string error;
            // Overwriting is allowed after a confirmation or when writing into the host's own
            // working name, so plain SAVE never asks.
            if (LabDisk.Save(host.Kind, name, body, confirmed || name == host.WorkingName, out error))
            {
                _confirmSave = null;
                // The host is given the name and the exact body that went to disk; the pending
                // confirmation is dropped first.
                host.Saved(name, body);
                _sel = name;
                _app.Say($"saved {host.Kind} '{name}' -> {LabPaths.PresetFile(host.Kind, name)}", false);
                Refresh();
            }
            else if (error == "exists")
            {
                // Only the "exists" error arms the second press; any other error is reported and
                // leaves nothing armed.
                _confirmSave = key;
                _confirmSaveUntil = Time.unscaledTime + 6f;
                _app.Say($"a working preset '{name}' already exists -- click SAVE AS again within 6 s to overwrite it", true);
            }
            else _app.Say("NOT SAVED: " + error, true);
        }

        /// <summary>
        /// Finds a bench by reference identity with the app's stations. It gives null when the app
        /// has no bench at all, which sends Save down the direct file path.
        /// </summary>
        private IBench BenchFor(IPresetHost host)
        {
            if (host == null || _app.Bench == null) return null;
            if (ReferenceEquals(host, _app.Buddy)) return _app.BuddyBench;
            if (ReferenceEquals(host, _app.Voice)) return _app.VoiceBench;
            if (ReferenceEquals(host, _app.Moves)) return _app.MovesBench;
            if (_app.UiLayout != null && ReferenceEquals(host, _app.UiLayout)) return _app.UiLayout.Bench;
            if (_app.Text != null && ReferenceEquals(host, _app.Text)) return _app.TextBench;
            if (_app.Sound != null && ReferenceEquals(host, _app.Sound)) return _app.SoundBench;
            return null;
        }

        // ----------------------------------------------------------------- panel

        /// <summary>The whole PRESETS screen: the baked strip, one drawer button per built kind,
        /// and the active kind's save/load/bake view.</summary>
        internal void DrawPanel(Rect pr)
        {
            // An active kind without a built station falls back to the first kind.
            if (Host(KindName) == null) { _kind = 0; _sel = ""; }
            // The panel is inset inside pr, and everything below scrolls as one.
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f));
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.BeginHorizontal();
            GUILayout.Label("PRESETS", LabStyle.Title, GUILayout.Width(118f));
            GUILayout.Label("named, pinned and loud: what the curator bakes is what the next APK ships", LabStyle.Small, GUILayout.Height(28f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Kinds without a built station get no drawer button, but their baked row is still
            // drawn below.
            for (int i = 0; i < LabDisk.Kinds.Length; i++)
            {
                IPresetHost host = Host(LabDisk.Kinds[i]);
                if (host == null) continue;
                // A click on the already active drawer does nothing, which avoids a needless
                // Refresh.
                if (LabGui.Pick(i == _kind, new GUIContent(host.Title + "   (" + LabDisk.Kinds[i] + ")",
                        "presets of kind " + LabDisk.Kinds[i]), GUILayout.Height(28f)) && _kind != i)
                {
                    _kind = i;
                    _sel = "";
                    _confirmBake = null;
                    Refresh();
                    LabGui.Relayout();
                }
            }
            GUILayout.EndHorizontal();

            Section("IN THE GAME  (the next APK build ships these)");
            // A row's label switches to the highlighted style when its grade has a Problem; a
            // Warning adds a line of its own.
            for (int i = 0; i < _baked.Length; i++)
            {
                var b = _baked[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(b.Kind, LabStyle.Value, GUILayout.Width(84f));
                GUILayout.Label(b.Label, b.Problem != null ? LabStyle.LabelOn : LabStyle.Label);
                GUILayout.EndHorizontal();
                if (b.Warning != null) GUILayout.Label(b.Warning, LabStyle.LabelOn);
            }
            DrawKind();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>One kind's drawer: the working preset with its saved/unsaved light and
        /// SAVE AS / SAVE, the saved-preset list (active marked, baked marked, row tooltips carry
        /// the path), LOAD / BAKE / DELETE, refusals history-aware, and the phone preview when
        /// the diagnostics gate is open.</summary>
        internal void DrawKind()
        {
            // Refresh and the Adb snapshot happen only in the Layout event so the control list
            // cannot change between Layout and Repaint of the same frame.
            if (Event.current.type == EventType.Layout)
            {
                if (Time.unscaledTime >= _nextRefresh) Refresh();
                _adbLog = _app.Adb.Log();
                _adbLine = _app.Adb.Line;
                _adbWarn = _app.Adb.Warn;
            }
            IPresetHost host = Host(KindName);
            if (host == null)
            {
                GUILayout.Label("the " + KindName + " station is not built yet", LabStyle.Help);
                return;
            }
            // Baked state of the active kind, used for the load-baked button.
            BakedState mine = _baked[_kind];

            // Shown only when the baked grade is Ok; it loads the baked text under its baked name,
            // behind the unsaved-work guard.
            if (mine.Ok && GUILayout.Button(new GUIContent("LOAD THE BAKED " + KindName + " INTO THE LAB",
                    "start from exactly what the game ships ('" + mine.Name + "') -- unsaved work is asked about first"),
                LabStyle.Btn, GUILayout.Height(24f)))
            {
                // The kind name is copied now because the load may run later, after the unsaved
                // prompt, when _kind could point elsewhere.
                string kn = KindName;
                Guard(kn, () =>
                {
                    string error;
                    if (host.Load(mine.Text, mine.Name, out error))
                        _app.Say($"loaded the baked {kn} '{mine.Name}' into the lab", false);
                    else _app.Say("load failed: " + error, true);
                });
                LabGui.Relayout();
            }
            if (_lastBake.Length > 0) GUILayout.Label(_lastBake, LabStyle.Help);

            Section("THE LAB'S CURRENT " + host.Title);
            GUILayout.Label("working preset: " + (host.WorkingName.Length > 0 ? "'" + host.WorkingName + "'" : "(not saved yet)")
                + (host.Unsaved ? "   -- unsaved changes" : "   -- saved"),
                host.Unsaved ? LabStyle.LabelOn : LabStyle.Label);
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("lab-presetname");
            _saveName = GUILayout.TextField(_saveName, LabStyle.Field, GUILayout.MinWidth(120f), GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            if (GUILayout.Button(new GUIContent("SAVE AS", "save the lab's current " + host.Title + " as a working preset with this name (a-z, 0-9, '-')"),
                LabStyle.BtnPri, GUILayout.Width(86f), GUILayout.Height(26f)))
            {
                // Blank input is refused here; anything else goes to Save, which cleans and
                // validates it.
                if (_saveName.Trim().Length == 0) _app.Say("type a name first", true);
                else Save(host, _saveName);
                LabGui.Relayout();
            }
            // SAVE appears only once the host has a working name, and saving into that name skips
            // the overwrite prompt.
            if (host.WorkingName.Length > 0 && GUILayout.Button(new GUIContent("SAVE", "write into '" + host.WorkingName + "'"),
                LabStyle.Btn, GUILayout.Width(62f), GUILayout.Height(26f)))
            {
                Save(host, host.WorkingName);
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();

            Section("WORKING PRESETS  (" + _list.Count + ")");
            GUILayout.Label(LabPaths.Presets(KindName), LabStyle.Small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("OPEN FOLDER", "IMPORT: drop any " + KindName + ".json into this folder"), LabStyle.Btn, GUILayout.Height(24f)))
                LabPaths.Open(LabPaths.Presets(KindName));
            if (GUILayout.Button("REFRESH", LabStyle.Btn, GUILayout.Height(24f)))
            {
                Refresh();
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            // List height is 27 px per file plus 8, clamped to 60..250: three files give 89, ten
            // would give 278 and are clamped to 250.
            _listScroll = GUILayout.BeginScrollView(_listScroll, false, true, GUILayout.Height(Mathf.Clamp(_list.Count * 27 + 8, 60, 250)));
            if (_list.Count == 0)
                GUILayout.Label("none yet -- SAVE AS makes one; or drop a tune file into the folder (IMPORT)", LabStyle.Small);
            foreach (var f in _list)
            {
                // The tooltip carries the file path; a click selects the row and disarms any
                // pending bake.
                if (GUILayout.Button(new GUIContent(RowText(f, host), f.Path), f.Name == _sel ? LabStyle.RowOn : LabStyle.Row, GUILayout.Height(25f)))
                {
                    _sel = f.Name;
                    _confirmBake = null;
                    LabGui.Relayout();
                }
            }
            GUILayout.EndScrollView();
            PresetFile selected = null;
            // The selection is looked up after the list is drawn, so a Refresh that dropped the
            // file falls through to the hint label.
            foreach (var f in _list) if (f.Name == _sel) selected = f;
            if (selected != null) DrawSelected(selected, host);
            else GUILayout.Label("select a working preset above to LOAD, BAKE or PREVIEW it on the phone", LabStyle.Help);

            Section("IMPORT");
            // The buddy-tune kind gets its own text listing which file versions the folder
            // accepts.
            GUILayout.Label(KindName == "buddy-tune"
                ? "Drop any buddy-tune.json (the HTML lab's v2, the Unity lab's v3, this lab's v4) into the folder above -- it appears in the list. Select it, LOAD it, then SAVE AS a name (the name goes inside the file; only a named preset can be baked)."
                : "Drop any " + KindName + " preset file into the folder above -- it appears in the list. Select it, LOAD it, then SAVE AS a name (the name goes inside the file; only a named preset can be baked).",
                LabStyle.Help);

            if (LabDev.PhonePreview)
            {
                Section("PHONE  (USB, a DEV build)");
                GUILayout.Label("PREVIEW ON PHONE (above, on a selected preset) pushes one unbaked preset into the app's own folder; nothing else on the phone is touched.", LabStyle.Help);
                bool was = GUI.enabled;
                // The button is disabled while Adb is busy or a build is installing; the earlier
                // enabled state is put back afterwards so later controls are unaffected.
                GUI.enabled = was && !_app.Adb.Busy && !LabBuild.Installing;
                if (GUILayout.Button(new GUIContent("CLEAR PREVIEW  (" + KindName + ")", "delete the phone's preview file for " + KindName + " -- its baked preset (or the code defaults) returns at the next screen"),
                    LabStyle.Btn, GUILayout.Height(26f)))
                {
                    _app.Adb.Clear(KindName);
                    _app.Say("clearing the phone's " + KindName + " preview ...", false);
                }
                GUI.enabled = was;
                GUILayout.Label(_adbLine, _adbWarn ? LabStyle.LabelOn : LabStyle.Label);
                foreach (string line in _adbLog) GUILayout.Label(line, LabStyle.Small);
            }
            GUILayout.Space(12f);
        }

        /// <summary>
        /// Builds a row as name, time as MM-dd HH:mm, size, then tags. BAKED outranks "baked
        /// before", which needs a matching history; a differing history is tagged even on a baked
        /// file; a problem hides the import tag.
        /// </summary>
        private static string RowText(PresetFile p, IPresetHost host)
        {
            var tags = new List<string>();
            if (p.Name == host.WorkingName) tags.Add("working");
            if (p.Baked) tags.Add("BAKED -- in the game");
            else if (p.History && !p.HistoryDiffers) tags.Add("baked before");
            if (p.HistoryDiffers) tags.Add("EDITED SINCE ITS BAKE -- bake refused");
            if (p.Problem.Length > 0) tags.Add("PROBLEM: " + p.Problem);
            else if (!p.Proper) tags.Add("import: LOAD + SAVE AS");
            return p.Name + "      " + p.Time.ToString("MM-dd HH:mm") + "   " + LabText.Bytes(p.Bytes)
                + (tags.Count > 0 ? "      " + string.Join(" | ", tags.ToArray()) : "");
        }

        /// <summary>
        /// Draws the selected file's details and its LOAD, BAKE, PREVIEW and DELETE actions.
        /// </summary>
        private void DrawSelected(PresetFile p, IPresetHost host)
        {
            Section("SELECTED:  '" + p.Name + "'");
            // An empty md5 is shown as "?"; the kind and name found inside the file are shown so
            // an import can be told apart.
            GUILayout.Label("md5 " + (p.Md5.Length > 0 ? p.Md5 : "?") + "    inside: kind '" + p.KindInside + "', name '" + p.NameInside + "'", LabStyle.Small);

            if (GUILayout.Button(new GUIContent("LOAD INTO THE LAB", "apply '" + p.Name + "' to the lab (UNDO brings the old tune back) -- unsaved work is asked about first"),
                LabStyle.BtnPri, GUILayout.Height(28f)))
            {
                // The file is read and decoded when the load actually runs. An import (not Proper)
                // loads with an empty name so it stays unnamed until SAVE AS, and read errors
                // become a message rather than an exception.
                Guard(p.Kind, () =>
                {
                    try
                    {
                        string text = LabDisk.Decode(File.ReadAllBytes(p.Path));
                        string error;
                        if (host.Load(text, p.Proper ? p.Name : "", out error))
                            _app.Say($"loaded '{p.Name}'" + (p.Proper ? "" : " (an import: SAVE AS a name to keep it)"), false);
                        else _app.Say("load failed: " + error, true);
                    }
                    catch (Exception e) { _app.Say("load failed: " + e.Message, true); }
                });
                LabGui.Relayout();
            }

            string key = p.Kind + ":" + p.Name;
            // Confirmation means the same kind and name were armed less than 6 s ago; the button
            // text and style change to show it.
            bool confirmed = _confirmBake == key && Time.unscaledTime < _confirmBakeUntil;
            if (GUILayout.Button(new GUIContent(confirmed ? "CLICK AGAIN TO BAKE '" + p.Name + "' INTO THE GAME" : "BAKE '" + p.Name + "' FOR THE NEXT APK",
                    "copies this working preset's exact bytes into the game (Presets\\Resources\\Presets\\" + p.Kind + ".json) and pins its md5 in manifest.json. A baked name is never rewritten."),
                confirmed ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(30f)))
            {
                // A bake while a build or an editor is running could leave the manifest pin
                // naming bytes another writer produced.
                if (LabBuild.Running || LabBuild.EditorBusy)
                {
                    // A refusal during a build also disarms, so another two presses are needed
                    // afterwards.
                    _confirmBake = null;
                    _app.Say("BAKE REFUSED: a build (a Unity Editor) is running -- a bake now could ship a pin mismatch; wait for it to end", MsgKind.Refused);
                }
                else if (!confirmed)
                {
                    // Refusals are checked in order: a problem, then an import, then a name once
                    // baked with other contents; only a file passing all three arms the bake.
                    if (p.Problem.Length > 0) _app.Say($"cannot bake '{p.Name}': {p.Problem}", true);
                    else if (!p.Proper) _app.Say($"'{p.Name}' is an import (kind / name inside do not match) -- LOAD it and SAVE AS a name first", true);
                    else if (p.HistoryDiffers)
                        _app.Say($"BAKE REFUSED: '{p.Name}' was baked with other contents -- a baked name is never rewritten; save it under a new name", true);
                    else
                    {
                        _confirmBake = key;
                        _confirmBakeUntil = Time.unscaledTime + 6f;
                        // The note fires when the lab holds unsaved edits of this very preset,
                        // since the bake takes the saved file.
                        _app.Say($"BAKE '{p.Name}' writes it into the game for the next APK -- click again within 6 s to confirm"
                            + (host.Unsaved && host.WorkingName == p.Name ? " (note: the lab has UNSAVED changes; BAKE bakes the SAVED file)" : ""), true);
                    }
                }
                else
                {
                    // Disarmed before baking, so a failed bake needs two fresh presses. host.Check
                    // is handed to LabDisk.Bake, and its log is both kept for the drawer and sent
                    // as a message, shown as a warning on failure.
                    _confirmBake = null;
                    string log;
                    bool done = LabDisk.Bake(p.Kind, p.Name, host.Check, out log);
                    _lastBake = log;
                    _app.Say(log, !done);
                    if (done)
                    {
                        // After a successful bake the matching station is told to re-read its
                        // baked preset; sound uses AfterBake instead, and the optional stations
                        // are null-checked.
                        if (p.Kind == "buddy-tune") _app.Buddy.RefreshBaked();
                        else if (p.Kind == "voice") _app.Voice.RefreshBaked();
                        else if (p.Kind == "moves") _app.Moves.RefreshBaked();
                        else if (p.Kind == "ui" && _app.UiLayout != null) _app.UiLayout.RefreshBaked();
                        else if (p.Kind == "text" && _app.Text != null) _app.Text.RefreshBaked();
                        else if (p.Kind == "sound" && _app.Sound != null) _app.Sound.AfterBake();
                    }
                    // Refreshed whether or not the bake worked, so the summary line and row tags
                    // match the disk.
                    Refresh();
                    LabGui.Relayout();
                }
            }
            // A baked file says so and notes it cannot be deleted until another preset of its kind
            // is baked.
            if (p.Baked) GUILayout.Label("'" + p.Name + "' IS the game's " + p.Kind + " (md5 " + LabText.Short(p.Md5) + ") -- the next APK build ships it. It cannot be deleted while it is (BAKE another first).", LabStyle.Help);

            if (LabDev.PhonePreview)
            {
                GUILayout.BeginHorizontal();
                bool was = GUI.enabled;
                GUI.enabled = was && !_app.Adb.Busy && !LabBuild.Installing;
                if (GUILayout.Button(new GUIContent("PREVIEW ON PHONE", "push '" + p.Name + "' (unbaked) to the phone over USB; a DEV build shows it with an amber NOT BAKED pill"),
                    LabStyle.BtnPri, GUILayout.Height(28f)))
                {
                    string checkError = null;
                    // The saved file is checked by the host before any push; read or decode
                    // exceptions are folded into the same error text.
                    try { checkError = host.Check(LabDisk.Decode(File.ReadAllBytes(p.Path))); }
                    catch (Exception e) { checkError = e.Message; }
                    if (checkError != null) _app.Say($"'{p.Name}' does not read as a {p.Kind} preset: " + checkError, true);
                    else
                    {
                        // Pushes the file on disk under its kind and name, not the lab's in-memory
                        // state.
                        _app.Adb.Push(p.Path, p.Kind, p.Name);
                        _app.Say($"sending '{p.Name}' to the phone ..."
                            + (host.Unsaved && host.WorkingName == p.Name ? " (the SAVED file -- the lab's unsaved changes are not in it)" : ""), false);
                    }
                }
                GUI.enabled = was;
                GUILayout.EndHorizontal();
                // Offered only when the selected file is the working preset and the lab holds
                // unsaved changes.
                if (host.Unsaved && host.WorkingName == p.Name && GUILayout.Button(new GUIContent("SAVE, THEN PREVIEW ON PHONE", "save the lab's changes into '" + p.Name + "', then push it"),
                    LabStyle.Btn, GUILayout.Height(26f)))
                {
                    Save(host, p.Name);
                    // The push happens only if the save cleared Unsaved; a failed save, or one
                    // still waiting on a prompt, pushes nothing.
                    if (!host.Unsaved) _app.Adb.Push(p.Path, p.Kind, p.Name);
                    LabGui.Relayout();
                }
            }
            GUILayout.BeginHorizontal();
            // Delete is left to the app bench; BenchOf may give null for a kind with no bench.
            _app.Bench.DeleteButton(BenchOf(p.Kind), p.Kind, p.Name);
            GUILayout.Label(p.Baked ? "BAKED -- bake another " + p.Kind + " first, then it can go" : "moves this saved file to StyleLab\\trash (an undo by hand)", LabStyle.Small);
            GUILayout.EndHorizontal();
        }

        // ----------------------------------------------------------------- furniture

        private static void Section(string title)
        {
            // A section is 8 px of space, a heading, a 1 px rule across the full width, then 3 px
            // of space.
            GUILayout.Space(8f);
            GUILayout.Label(title, LabStyle.Head);
            LabStyle.Fill(GUILayoutUtility.GetRect(10f, 1f, GUILayout.ExpandWidth(true)), LabStyle.TexLine);
            GUILayout.Space(3f);
        }
    }
}
