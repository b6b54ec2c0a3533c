/*
 * Keeps the working UI tune, one double per schema dial, and shows its dials screen by screen
 * beside a PC preview build of the game, which it launches into the lab's own window and drives
 * over a line-based link. Every edit marks the tune pending, and TickGame sends it as a numbered
 * tune line at most once per LiveGap seconds once the game has said hello. Dirty state is found by
 * comparing nameless JSON bodies: the tune against the last loaded or saved preset, and against
 * the baked one. Undo and redo hold the same bodies. A 30-second autosave is offered back as
 * RESTORE on the next Begin. Begin must run before the dirty flags and autosave do anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// THE UI LAYOUT station: every tunable panel of the app (UiSchema), screen by screen, on the
    /// real game embedded beside the panel (the PC preview, LabEmbed, over the live link LabLink).
    /// Pick a screen, pick a panel (the list, or the game's own pick), move its dials: the working
    /// tune (UiTune) goes to the game as a "tune" line at once, and is the "ui" preset the bench
    /// saves, opens and bakes. The TEXT station borrows the same game (the Share* members).
    /// </summary>
    internal sealed class LabUi : IPresetHost
    {
        /// <summary>
        /// Label width shared by every dial row, both LabGui widgets and plain labels.
        /// </summary>
        const float LW = 120f;
        /// <summary>
        /// Minimum seconds between two tune lines; TickGame compares it with now - _sentAt.
        /// </summary>
        const double LiveGap = 0.1;

        readonly StyleLabApp _app;
        /// <summary>
        /// V is indexed by UDef.Id; Sanitize keeps the values inside the schema.
        /// </summary>
        internal UiTune Tune = new UiTune();
        /// <summary>
        /// The working name and body are those of the last loaded or saved preset; an empty name
        /// means none.
        /// </summary>
        string _workingName = "";
        string _workingBody = "";
        string _bakedBody = "";
        /// <summary>
        /// Until RefreshBaked reads the disk this holds only the kind.
        /// </summary>
        BakedState _bakedSt = new BakedState { Kind = "ui" };
        bool _dirty, _dirtyBaked, _begun, _active, _covered;
        /// <summary>
        /// Seconds gathered from Update's dt; at 30 it resets and autosaves.
        /// </summary>
        float _autoT;
        /// <summary>
        /// Non-null only when Begin found an autosave that parses and differs from the tune; it
        /// shows the RESTORE / DROP row.
        /// </summary>
        string _restoreJson;
        /// <summary>
        /// Both stacks hold nameless bodies, undo capped at 64 by PushUndo.
        /// </summary>
        readonly List<string> _undo = new List<string>();
        readonly List<string> _redo = new List<string>();
        /// <summary>
        /// Body taken at a mouse-down on the panel; DrawPanel pushes it as the undo step for the
        /// change that follows.
        /// </summary>
        string _snap;
        PresetBench _bench;

        // the screens: every screen the schema names, and the codex the TEXT station opens
        static string[] _screens;
        /// <summary>
        /// An index into the sorted Screens, kept in PlayerPrefs across sessions.
        /// </summary>
        int _screen;
        /// <summary>
        /// An empty id means the screen's knobs that belong to no panel.
        /// </summary>
        string _panel = "";
        bool _land;
        Vector2 _listScroll, _panelScroll;

        // the embedded game
        LabEmbed _game;
        /// <summary>
        /// Games told to stop without waiting; TickGame destroys each host once it reports Stopped,
        /// and starts no new game while any remain.
        /// </summary>
        readonly List<LabEmbed> _stopping = new List<LabEmbed>();
        /// <summary>
        /// Buffers reused on every tick; the key queue keeps at most the 8 newest keys.
        /// </summary>
        readonly List<string> _lines = new List<string>();
        readonly List<string> _notes = new List<string>();
        readonly Queue<string> _keys = new Queue<string>();
        /// <summary>
        /// _wantGame asks TickGame to launch, _hostOk says the glass is at least 40 px each way,
        /// and _refused lets a refusal warn only once.
        /// </summary>
        bool _wantGame, _hostOk, _refused;
        /// <summary>
        /// The phone glass in window pixels, as SharePhone measured it on the last repaint.
        /// </summary>
        RectInt _hostPx;
        nint _labHwnd;
        /// <summary>
        /// -1 means no hello yet; -10 lets the first tune line go out without waiting LiveGap.
        /// </summary>
        double _helloAt = -1, _sentAt = -10;
        /// <summary>
        /// The number of the last tune line sent to this game; a new game starts again from 1.
        /// </summary>
        int _seq;
        /// <summary>
        /// A tune is waiting to be sent; it stays set until a send succeeds.
        /// </summary>
        bool _tuneOut;
        string _state = "the game is not started";

        public LabUi(StyleLabApp app) { _app = app; }

        // ---------------------------------------------------------------- the preset

        public string Kind { get { return "ui"; } }
        public string Title { get { return "UI LAYOUT"; } }
        public string WorkingName { get { return _workingName; } }
        public bool Unsaved { get { return _dirty; } }

        /// <summary>
        /// The named JSON form the bench saves; a null name becomes empty.
        /// </summary>
        public string Serialize(string name) { return Tune.ToJson(name ?? ""); }

        /// <summary>
        /// Null when the JSON parses as a tune, else the reason it does not.
        /// </summary>
        public string Check(string json)
        {
            string why;
            UiTune.FromJson(json, out why);
            return why;
        }

        /// <summary>
        /// The current tune goes on the undo stack first, so a load can be taken back; the loaded
        /// tune becomes the clean working body and is marked for sending.
        /// </summary>
        public bool Load(string json, string name, out string why)
        {
            UiTune t = UiTune.FromJson(json, out why);
            if (why != null) return false;
            PushUndo(Body(Tune));
            Tune = t;
            _workingName = name ?? "";
            _workingBody = Body(t);
            _dirty = false;
            Changed();
            return true;
        }

        /// <summary>
        /// The saved JSON is parsed back and reduced to a body, so dirtiness compares like with
        /// like. The autosave is deleted and the restore offer dropped, as the work is now on disk.
        /// </summary>
        public void Saved(string name, string json)
        {
            string why;
            _workingName = name;
            _workingBody = Body(UiTune.FromJson(json, out why));
            _dirty = Body(Tune) != _workingBody;
            try { File.Delete(AutosavePath); } catch { }
            _restoreJson = null;
        }

        /// <summary>
        /// Only a deleted preset that was the working one matters: the tune loses its name and
        /// counts as unsaved.
        /// </summary>
        public void Forget(string name)
        {
            if (_workingName != name) return;
            _workingName = "";
            _workingBody = "";
            _dirty = true;
        }

        /// <summary>
        /// Built on first use; the bench calls RefreshBaked to update the BAKED comparison.
        /// </summary>
        internal IBench Bench { get { return _bench ?? (_bench = new PresetBench(_app, this, AutosavePath, RefreshBaked)); } }

        /// <summary>
        /// Always written with an empty name, so two tunes that differ only in name compare equal.
        /// </summary>
        static string Body(UiTune t) { return t.ToJson(""); }
        static string AutosavePath { get { return Path.Combine(LabPaths.Autosave, "ui.json"); } }

        /// <summary>
        /// With no readable baked preset the comparison is against a default tune, so any moved
        /// dial counts as changed vs BAKED.
        /// </summary>
        internal void RefreshBaked()
        {
            string why;
            _bakedSt = LabDisk.ReadBaked(Kind);
            _bakedBody = Body(_bakedSt.Ok ? UiTune.FromJson(_bakedSt.Text, out why) : new UiTune());
            _dirtyBaked = Body(Tune) != _bakedBody;
        }

        // ---------------------------------------------------------------- the station

        internal void Begin()
        {
            // Order matters: the baked tune becomes the working tune before the autosave is
            // checked, so the autosave is only offered when it differs from what is loaded.
            RefreshBaked();
            if (_bakedSt.Ok)
            {
                string why;
                Tune = UiTune.FromJson(_bakedSt.Text, out why);
                _workingName = _bakedSt.Name;
            }
            _workingBody = Body(Tune);
            _land = PlayerPrefs.GetInt("lab.ui.land", 0) == 1;
            // A stored index out of range is clamped: 9 with 5 screens gives 4.
            _screen = Mathf.Clamp(PlayerPrefs.GetInt("lab.ui.screen", 0), 0, Screens.Length - 1);
            try
            {
                if (File.Exists(AutosavePath))
                {
                    string json = LabDisk.Decode(File.ReadAllBytes(AutosavePath));
                    if (Check(json) == null && Body(UiTune.FromJson(json, out _)) != Body(Tune)) _restoreJson = json;
                }
            }
            catch { }
            // Until this is set, Update leaves the dirty flags alone and Autosave writes nothing.
            _begun = true;
        }

        internal void Enter()
        {
            // Asks for the game; TickGame launches it once the host rect is valid. Clearing
            // _refused lets a new failure warn again.
            _active = true;
            _wantGame = true;
            _refused = false;
        }

        internal void Leave()
        {
            // Hides the game rather than stopping it, and autosaves if dirty.
            _active = false;
            if (_game != null) _game.Show(false);
            Autosave(false);
        }

        internal void SetCovered(bool covered) { _covered = covered; }

        internal void Update(float dt, bool active)
        {
            // The flags are rebuilt from bodies every frame; the autosave timer runs even while
            // the station is inactive.
            _active = active;
            if (_begun)
            {
                _dirty = Body(Tune) != _workingBody;
                _dirtyBaked = Body(Tune) != _bakedBody;
            }
            _autoT += dt;
            if (_autoT >= 30f) { _autoT = 0f; Autosave(false); }
            TickGame(Time.realtimeSinceStartupAsDouble);
        }

        internal void Autosave(bool force)
        {
            // Writes only after Begin and only when dirty or forced, and never when the tune
            // equals the working body, even if forced.
            if (!_begun || (!_dirty && !force) || Body(Tune) == _workingBody) return;
            try
            {
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(AutosavePath, LabDisk.Utf8.GetBytes(Serialize(_workingName)));
            }
            catch (Exception e) { Debug.LogWarning("[LAB] ui autosave failed: " + LabText.Ascii(e.Message)); }
        }

        internal void Dispose()
        {
            // The current game is stopped and waited for; games already stopping are stopped with
            // waiting and destroyed, and their errors are swallowed.
            StopGame(true);
            foreach (LabEmbed e in _stopping) { try { e.Stop(true); e.DestroyHost(); } catch { } }
            _stopping.Clear();
        }

        // ---------------------------------------------------------------- screens and panels

        static string[] Screens
        {
            // Built once and cached statically: each distinct schema screen plus CODEX, sorted
            // ordinally. The saved screen index refers to this order.
            get
            {
                if (_screens != null) return _screens;
                var l = new List<string>();
                foreach (UDef d in UiSchema.All) if (!l.Contains(d.Screen)) l.Add(d.Screen);
                l.Add("CODEX");
                l.Sort(StringComparer.Ordinal);
                return _screens = l.ToArray();
            }
        }

        internal int ScreenCount { get { return Screens.Length; } }
        internal int ScreenIndex { get { return _screen; } }
        internal string ScreenNow { get { return Screens[_screen]; } }
        internal string ScreenKeyAt(int i) { return Screens[i]; }
        internal string ScreenTipAt(int i)
        {
            // For example, 1 panel and 3 knobs reads "1 panel, 3 knobs".
            int p = PanelsOf(Screens[i]).Count, k = KnobsOf(Screens[i]).Count;
            return "the " + Screens[i] + " screen: " + p + " panel" + (p == 1 ? "" : "s") + ", " + k + " knob" + (k == 1 ? "" : "s") + " (a screen change restarts the game)";
        }

        /// <summary>The codex is a sheet over the archive's screens.</summary>
        internal bool ShowsArchive { get { return ScreenNow == "ARCHIVE" || ScreenNow == "CODEX"; } }

        /// <summary>
        /// Walks the schema in order and skips defs with no panel. A panel is added when its id
        /// differs from the last one added, so each panel's defs are taken as consecutive.
        /// </summary>
        static List<UiPanel> PanelsOf(string screen)
        {
            var l = new List<UiPanel>();
            foreach (UDef d in UiSchema.All)
                if (d.Screen == screen && d.Panel.Length > 0 && (l.Count == 0 || l[l.Count - 1].Id != d.Panel)) l.Add(UiSchema.PanelOf(d.Panel));
            return l;
        }

        /// <summary>
        /// Knobs come from UiSchema.Knobs, not from panel defs; these are what "THE SCREEN'S KNOBS"
        /// shows.
        /// </summary>
        static List<UDef> KnobsOf(string screen)
        {
            var l = new List<UDef>();
            foreach (UiKnob k in UiSchema.Knobs) if (k.Def.Screen == screen) l.Add(k.Def);
            return l;
        }

        internal void ShareScreen(int i)
        {
            // An out-of-range index, including -1 from an unknown key, or the current screen,
            // changes nothing.
            if (i < 0 || i >= Screens.Length || i == _screen) return;
            _screen = i;
            _panel = "";
            PlayerPrefs.SetInt("lab.ui.screen", i);
            // the game opens on its screen at launch: a new screen is a new game
            if (_game != null) { StopGame(false); _wantGame = true; }
        }

        /// <summary>
        /// An unknown key gives -1, which the int overload ignores.
        /// </summary>
        internal void ShareScreen(string key) { ShareScreen(Array.IndexOf(Screens, key)); }

        /// <summary>Select a panel by its id (its screen comes with it).</summary>
        internal bool Pick(string id)
        {
            // The screen changes first because ShareScreen clears _panel; the panel is set after
            // it, and the game is told to select it.
            UiPanel p = UiSchema.PanelOf(id);
            if (p == null) return false;
            ShareScreen(p.Screen);
            _panel = p.Id;
            if (_game != null) _game.Link.Send(UiLinkProto.Select + " " + p.Id);
            return true;
        }

        // ---------------------------------------------------------------- edits

        void PushUndo(string body)
        {
            // Past 64 steps the oldest is dropped; any new step empties redo.
            _undo.Add(body);
            if (_undo.Count > 64) _undo.RemoveAt(0);
            _redo.Clear();
        }

        void Undo()
        {
            // The current body goes to redo before the top of undo is restored.
            if (_undo.Count == 0) { _app.Say("nothing to undo", false); return; }
            _redo.Add(Body(Tune));
            Restore(_undo[_undo.Count - 1]);
            _undo.RemoveAt(_undo.Count - 1);
        }

        void Redo()
        {
            // Mirrors Undo: the current body goes to undo and the top of redo is restored.
            if (_redo.Count == 0) { _app.Say("nothing to redo", false); return; }
            _undo.Add(Body(Tune));
            Restore(_redo[_redo.Count - 1]);
            _redo.RemoveAt(_redo.Count - 1);
        }

        void Restore(string body)
        {
            // The restored tune keeps the current name, and is marked dirty or clean and sent like
            // any edit.
            string why;
            UiTune t = UiTune.FromJson(body, out why);
            t.Name = Tune.Name;
            Tune = t;
            LabGui.ForgetEdits();
            Changed();
        }

        /// <summary>Set one dial: clamped by the schema; the game gets the tune on its next tick.</summary>
        internal void Set(int id, double v)
        {
            // Ids outside the tune are ignored. Sanitize runs over the whole tune, and no undo
            // step is pushed.
            if (id < 0 || id >= Tune.V.Length) return;
            Tune.V[id] = v;
            Tune.Sanitize();
            Changed();
        }

        void Changed()
        {
            // Only marks the tune for sending; TickGame decides when it goes.
            _tuneOut = true;
            _dirty = Body(Tune) != _workingBody;
        }

        // ---------------------------------------------------------------- the embedded game

        static string PreviewExe { get { return Path.Combine(Path.Combine(Path.Combine(LabPaths.Root, "Builds"), "PhonePreview"), "PhonePreview.exe"); } }
        /// <summary>
        /// The same path the quit message gives as logs\lab-ui.log.txt.
        /// </summary>
        static string GameLog { get { return Path.Combine(Path.Combine(LabPaths.Root, "logs"), "lab-ui.log.txt"); } }

        /// <summary>
        /// Null unless a game is running and its link is connected.
        /// </summary>
        internal LabLink SharedLink { get { return _game != null && _game.Link.Connected ? _game.Link : null; } }
        internal double SharedHelloAt { get { return _helloAt; } }
        internal LabEmbed SharedGame { get { return _game; } }
        internal string SharedState { get { return _state; } }

        internal void StopEmbed(string why)
        {
            // Unlike RESTART, this clears _wantGame, so the game stays down until RESTART is
            // pressed.
            if (_game == null) return;
            StopGame(false);
            _wantGame = false;
            _state = "the game is stopped (" + why + ") -- RESTART starts it";
        }

        void StopGame(bool wait)
        {
            // _game is cleared before stopping, so no later tick uses it. With wait the host is
            // destroyed now; otherwise TickGame destroys it once it has stopped.
            LabEmbed e = _game;
            if (e == null) return;
            _game = null;
            _helloAt = -1;
            e.Stop(wait);
            if (wait) e.DestroyHost(); else _stopping.Add(e);
        }

        void StartGame()
        {
            // _wantGame is cleared first, so a refusal below does not retry on every tick.
            _wantGame = false;
            string exe = PreviewExe;
            if (!File.Exists(exe)) { Refuse("no PC preview yet at " + exe + " -- BUILD > PREVIEW (PC) first"); return; }
            _labHwnd = LabEmbed.FindLabWindow();
            if (_labHwnd == IntPtr.Zero) { Refuse("the game cannot be embedded here: the lab's own window was not found (the built Style Lab embeds it)"); return; }
            string why;
            LabEmbed e = LabEmbed.Launch(exe, _labHwnd, _hostPx.x, _hostPx.y, _hostPx.width, _hostPx.height, "ui-" + ScreenNow,
                "-ui-screen " + ScreenNow + (_land ? " -ui-land" : ""), GameLog, Time.realtimeSinceStartupAsDouble, out why);
            if (e == null) { Refuse("the game did not start: " + why); return; }
            _game = e;
            _seq = 0;
            // A new game starts its sequence again and is marked to receive the tune once linked.
            _tuneOut = true;
            _state = "STARTING the game on " + ScreenNow + " ...";
        }

        void Refuse(string why)
        {
            // The state line always shows the reason, but the warning is said once until Enter or
            // RESTART clears _refused.
            _state = why;
            if (_refused) return;
            _refused = true;
            _app.Say("UI LAYOUT: " + why, MsgKind.Warn);
        }

        void TickGame(double now)
        {
            // The loop walks backwards so RemoveAt does not skip entries.
            for (int i = _stopping.Count - 1; i >= 0; i--)
                if (_stopping[i].Stopped) { _stopping[i].DestroyHost(); _stopping.RemoveAt(i); }
            // A launch waits until the station is active, the glass is measured and every old game
            // has stopped.
            if (_wantGame && _active && _hostOk && _stopping.Count == 0) StartGame();
            LabEmbed e = _game;
            if (e == null) return;
            if (e.Exited)
            {
                StopGame(false);
                // After a quit the game is not relaunched by itself, because _wantGame stays
                // false.
                _state = "the game quit (exit code " + e.ExitCode + ") -- RESTART starts it; its log: logs\\lab-ui.log.txt";
                return;
            }
            e.Poll(_labHwnd, now);
            _lines.Clear();
            // Incoming lines are drained and answered before the tune is sent, so a hello on this
            // tick already gets the tune.
            e.Link.Drain(_lines);
            foreach (string l in _lines) Answer(l, now);
            _notes.Clear();
            e.Link.TakeNotes(_notes);
            foreach (string n in _notes) Debug.Log("[LAB] ui link: " + LabText.Ascii(n));
            // For example, edits at 0.00, 0.03 and 0.07 s give one send at most every 0.1 s, each
            // carrying the latest tune. A refused send leaves _tuneOut set for the next tick.
            if (_tuneOut && e.Link.Connected && now - _sentAt >= LiveGap && e.Link.SendTune(UiLinkProto.TuneLine(_seq + 1, Tune, _workingName)))
            {
                _seq++;
                _tuneOut = false;
                _sentAt = now;
            }
            // The window follows the glass every tick, and is shown only while the station is
            // active, uncovered and measured.
            if (_hostOk) e.Place(_hostPx.x, _hostPx.y, _hostPx.width, _hostPx.height);
            e.Show(_active && !_covered && _hostOk);
        }

        void Answer(string line, double now)
        {
            string verb, rest;
            // Lines that do not split into a verb are ignored. Hello re-marks the tune, so a
            // relinked game gets it. A picked panel goes through Pick, which sends the selection
            // back. Keys beyond 8 drop the oldest.
            if (!UiLinkProto.Split(line, out verb, out rest)) return;
            if (verb == UiLinkProto.Hello) { _helloAt = now; _tuneOut = true; _state = "the game on " + ScreenNow + " is linked -- the dials follow live"; }
            else if (verb == UiLinkProto.Picked) Pick((rest ?? "").Trim());
            else if (verb == UiLinkProto.Key) { _keys.Enqueue((rest ?? "").Trim()); if (_keys.Count > 8) _keys.Dequeue(); }
            else if (verb == UiLinkProto.Log) Debug.LogWarning("[LAB] ui game: " + UiLinkProto.Ascii(rest, 240));
        }

        /// <summary>A key the game passed back (save / undo / redo), or null.</summary>
        internal string TakeGameKey() { return _keys.Count > 0 ? _keys.Dequeue() : null; }

        /// <summary>
        /// Hands focus back to the lab while a game is running.
        /// </summary>
        internal void ShareFocus() { if (_game != null) _game.FocusLab(); }

        /// <summary>
        /// 34% of the width clamped to 240..380: 1000 gives 340, 500 gives 240.
        /// </summary>
        internal static float ListWidthFor(float viewW) { return Mathf.Clamp(viewW * 0.34f, 240f, 380f); }

        /// <summary>The phone's glass in the frame (portrait, or turned): the game sits there.</summary>
        internal void SharePhone(Rect frame)
        {
            // A 19.5:9 phone fitted inside a 12 px margin. A 600x800 frame in portrait gives h 776
            // and w about 358. In landscape w would be about 1681, so w becomes 576 and h about
            // 266.
            float aspect = _land ? 19.5f / 9f : 9f / 19.5f;
            float h = frame.height - 24f, w = h * aspect;
            if (w > frame.width - 24f) { w = frame.width - 24f; h = w / aspect; }
            var glass = new Rect(frame.x + (frame.width - w) * 0.5f, frame.y + (frame.height - h) * 0.5f, w, h);
            LabStyle.Fill(new Rect(glass.x - 6f, glass.y - 6f, glass.width + 12f, glass.height + 12f), LabStyle.TexLine);
            LabStyle.Fill(glass, LabStyle.TexDeep);
            // The pixel rect is taken only on Repaint, where the layout is final, and scaled by
            // UiScale.
            if (Event.current.type == EventType.Repaint)
            {
                float s = _app.UiScale;
                _hostPx = new RectInt(Mathf.RoundToInt(glass.x * s), Mathf.RoundToInt(glass.y * s), Mathf.RoundToInt(glass.width * s), Mathf.RoundToInt(glass.height * s));
                _hostOk = _hostPx.width >= 40 && _hostPx.height >= 40;
            }
            // While no game is shown, the glass carries the screen name and the state.
            if (_game == null || !_game.Shown)
                GUI.Label(new Rect(glass.x + 12f, glass.y + 12f, glass.width - 24f, glass.height - 24f), ScreenNow + "\n\n" + _state, LabStyle.Help);
        }

        /// <summary>The game's row in a tool strip: its state, RESTART and TURN.</summary>
        internal void ShareStripRow(float x, float y, float xMax)
        {
            // Stops the game without waiting and asks for a new one; clearing _refused lets a
            // repeated failure warn again.
            if (GUI.Button(new Rect(x, y, 84f, 26f), new GUIContent("RESTART", "start the embedded game again on " + ScreenNow), LabStyle.Btn))
            {
                StopGame(false);
                _wantGame = true;
                _refused = false;
            }
            // Toggles the orientation through TourTurn, so it is saved and the game restarts.
            if (GUI.Button(new Rect(x + 88f, y, 70f, 26f), new GUIContent("TURN", "the phone portrait / landscape (the game restarts turned)"), _land ? LabStyle.BtnOn : LabStyle.Btn))
                TourTurn();
            GUI.Label(new Rect(x + 166f, y + 4f, Mathf.Max(40f, xMax - x - 174f), 20f), _state, LabStyle.Small);
        }

        // ---------------------------------------------------------------- drawing

        internal void DrawTool(Rect r)
        {
            // Keys are handled before the buttons draw, in every event pass.
            HandleKeys();
            float x = r.x + 8f, y = r.y + 6f;
            if (GUI.Button(new Rect(x, y, 70f, 28f), new GUIContent("UNDO " + _undo.Count, "take back the last change (ctrl+Z) -- 64 steps"), _undo.Count > 0 ? LabStyle.Btn : LabStyle.BtnTinyOff)) { Undo(); LabGui.Relayout(); }
            if (GUI.Button(new Rect(x + 72f, y, 70f, 28f), new GUIContent("REDO " + _redo.Count, "put it back (ctrl+Y)"), _redo.Count > 0 ? LabStyle.Btn : LabStyle.BtnTinyOff)) { Redo(); LabGui.Relayout(); }
            // The BAKED note uses _dirtyBaked, which Update refreshes each frame.
            GUI.Label(new Rect(x + 152f, y + 4f, r.width - 170f, 22f),
                Tune.ChangedCount() + " dial" + (Tune.ChangedCount() == 1 ? "" : "s") + " off the code's layout   -   "
                + (_workingName.Length > 0 ? "working on '" + _workingName + "'" : "not saved yet") + (_dirtyBaked ? "   (changed vs BAKED)" : "   (= BAKED)"), LabStyle.Small);
            ShareStripRow(r.x + 8f, r.y + 38f, r.xMax);
        }

        void HandleKeys()
        {
            // Game keys are taken only on Layout events, one key per Layout pass.
            Event e = Event.current;
            if (e.type == EventType.Layout)
            {
                string k = TakeGameKey();
                if (k == "save") _app.Bench.Save(Bench);
                else if (k == "undo") Undo();
                else if (k == "redo") Redo();
            }
            // Shortcuts act only when no text field has keyboard focus and ctrl or command is
            // held; shift+Z also redoes.
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != 0 || (!e.control && !e.command)) return;
            if (e.keyCode == KeyCode.Z && !e.shift) { Undo(); e.Use(); }
            else if (e.keyCode == KeyCode.Y || (e.keyCode == KeyCode.Z && e.shift)) { Redo(); e.Use(); }
        }

        internal void DrawViewport(Rect r)
        {
            // The phone fills the left part and the list takes ListWidthFor of the width on the
            // right.
            LabStyle.Fill(r, LabStyle.TexPage);
            float listW = ListWidthFor(r.width);
            SharePhone(new Rect(r.x, r.y, r.width - listW, r.height));
            var list = new Rect(r.xMax - listW, r.y, listW, r.height);
            LabStyle.Fill(list, LabStyle.TexPanel);
            GUILayout.BeginArea(new Rect(list.x + 6f, list.y + 6f, list.width - 12f, list.height - 12f));
            GUILayout.Label("SCREEN", LabStyle.Head);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Screens.Length; i++)
            {
                if (LabGui.Pick(i == _screen, new GUIContent(Screens[i], ScreenTipAt(i)), GUILayout.Height(22f))) { ShareScreen(i); LabGui.Relayout(); }
                // Three screen buttons per row.
                if (i % 3 == 2) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("PANELS", LabStyle.Head);
            _listScroll = GUILayout.BeginScrollView(_listScroll);
            foreach (UiPanel p in PanelsOf(ScreenNow))
            {
                // The number of dials in the panel that differ from the code's layout is shown
                // after its label.
                int n = Tune.ChangedIn(p);
                if (GUILayout.Button(new GUIContent(p.Label + (n > 0 ? "   (" + n + ")" : ""), p.Id), p.Id == _panel ? LabStyle.RowOn : LabStyle.Row))
                { Pick(p.Id); LabGui.Relayout(); }
            }
            // Shown only when the screen has knobs outside every panel; it selects them by
            // clearing _panel.
            if (KnobsOf(ScreenNow).Count > 0 && GUILayout.Button(new GUIContent("THE SCREEN'S KNOBS", "the knobs of " + ScreenNow + " that belong to no panel"), _panel.Length == 0 ? LabStyle.RowOn : LabStyle.Row))
                _panel = "";
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        internal void DrawPanel(Rect pr)
        {
            Event e = Event.current;
            // The body at a mouse-down inside the panel becomes the undo step for the change that
            // follows.
            if (e.type == EventType.MouseDown && pr.Contains(e.mousePosition)) _snap = Body(Tune);
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("UI LAYOUT", LabStyle.Title, GUILayout.Width(130f));
            GUILayout.Label(ScreenNow + (_land ? "   (landscape)" : "   (portrait)"), LabStyle.Small, GUILayout.Height(28f));
            GUILayout.EndHorizontal();
            if (_restoreJson != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("unsaved UI LAYOUT work from the last session", LabStyle.LabelOn);
                if (GUILayout.Button("RESTORE", LabStyle.BtnPri, GUILayout.Width(90f)))
                {
                    string why;
                    // Load pushes undo and marks clean, so _dirty is set again: the restored work
                    // has no name.
                    if (Load(_restoreJson, "", out why)) { _dirty = true; _app.Say("restored the autosaved UI LAYOUT work (no name: SAVE AS)", false); }
                    _restoreJson = null;
                    LabGui.Relayout();
                }
                if (GUILayout.Button("DROP", LabStyle.Btn, GUILayout.Width(60f))) { _restoreJson = null; LabGui.Relayout(); }
                GUILayout.EndHorizontal();
            }
            _panelScroll = GUILayout.BeginScrollView(_panelScroll);
            // The body before any dial draws; it is compared with the body after them below.
            string before = Body(Tune);
            UiPanel p = UiSchema.PanelOf(_panel);
            if (p != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(p.Label, LabStyle.Head);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(new GUIContent("RESET PANEL", "every dial of " + p.Id + " back to the code's"), LabStyle.Btn, GUILayout.Width(110f)))
                { PushUndo(before); Tune.ResetPanel(p); Changed(); LabGui.ForgetEdits(); }
                GUILayout.EndHorizontal();
                // the place dials the phone's turn shows (portrait 0..3, landscape 4..7), then the look
                for (int i = 0; i < 19; i++)
                {
                    if (i < 8 && (i >= 4) != _land) continue;
                    Dial(UiSchema.All[p.Base + i]);
                }
            }
            else
            {
                GUILayout.Label("THE SCREEN'S KNOBS", LabStyle.Head);
                foreach (UDef d in KnobsOf(ScreenNow)) Dial(d);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            string after = Body(Tune);
            // Any change is sanitized and undoable. The pushed body is the one from the last
            // mouse-down or change, else the one from before this pass, and _snap moves on to the
            // new body.
            if (after != before) { Tune.Sanitize(); PushUndo(_snap ?? before); _snap = after; Changed(); }
        }

        /// <summary>One dial as its kind draws: a slider, a switch, a choice, a packed colour.</summary>
        void Dial(UDef d)
        {
            // The tooltip is the dial's name, plus its help when there is any.
            var label = new GUIContent(d.Label, d.Name + (d.Help.Length > 0 ? " -- " + d.Help : ""));
            double v = Tune.V[d.Id];
            switch (d.Kind)
            {
                case UKind.Bool:
                {
                    // A stored value of 0.5 or more reads as on.
                    bool b = v >= 0.5;
                    if (LabGui.Bool(d.Name, label, ref b, d.Def >= 0.5, LW)) Tune.V[d.Id] = b ? 1 : 0;
                    break;
                }
                case UKind.Int:
                {
                    int n = (int)Math.Round(v);
                    if (LabGui.Int(d.Name, label, ref n, (int)d.Min, (int)d.Max, (int)d.Def, LW)) Tune.V[d.Id] = n;
                    break;
                }
                case UKind.Choice:
                {
                    int c = (int)Math.Round(v);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(label, c != (int)d.Def ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
                    // Stepping wraps: '<' on 0 goes to the last choice, '>' on the last goes to 0.
                    if (GUILayout.Button("<", LabStyle.Btn, GUILayout.Width(26f))) c = c <= 0 ? d.Choices.Length - 1 : c - 1;
                    GUILayout.Label(d.Choices != null && c >= 0 && c < d.Choices.Length ? d.Choices[c] : c.ToString(CultureInfo.InvariantCulture), LabStyle.Value);
                    if (GUILayout.Button(">", LabStyle.Btn, GUILayout.Width(26f))) c = c >= d.Choices.Length - 1 ? 0 : c + 1;
                    GUILayout.EndHorizontal();
                    // The rounded index is written back on every draw, even with no click.
                    Tune.V[d.Id] = c;
                    break;
                }
                case UKind.Color:
                {
                    // The value is clamped into the uint range before showing it as eight hex
                    // digits.
                    uint packed = (uint)Math.Max(0, Math.Min(4294967295.0, Math.Round(v)));
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(label, Math.Abs(v - d.Def) > 0.5 ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
                    string hex = GUILayout.TextField("#" + packed.ToString("x8", CultureInfo.InvariantCulture), 9, LabStyle.Field);
                    uint typed;
                    // Only a full "#" plus eight hex digits is taken, e.g. "#ff8000ff" gives
                    // 4286578943; anything shorter waits.
                    if (hex.Length == 9 && hex[0] == '#' && uint.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out typed)) Tune.V[d.Id] = typed;
                    // The d button puts the schema default back.
                    if (GUILayout.Button("d", LabStyle.BtnTiny, GUILayout.Width(20f))) Tune.V[d.Id] = d.Def;
                    GUILayout.EndHorizontal();
                    break;
                }
                default:
                {
                    float f = (float)v;
                    if (LabGui.Float(d.Name, label, ref f, (float)d.Min, (float)d.Max, (float)d.Def, LW)) Tune.V[d.Id] = f;
                    break;
                }
            }
        }

        // ---------------------------------------------------------------- DEV: tour and proof

        internal void TourScreen(string key)
        {
            // The key is upper-cased before the lookup; an unknown key does nothing.
            int i = Array.IndexOf(Screens, (key ?? "").ToUpperInvariant());
            if (i >= 0) ShareScreen(i);
        }

        internal void TourPick(string id) { if (!Pick(id)) Debug.LogWarning("[LAB] ui: no panel '" + LabText.Ascii(id) + "'"); }

        internal void TourTurn()
        {
            // The orientation is saved in PlayerPrefs; a running game restarts turned.
            _land = !_land;
            PlayerPrefs.SetInt("lab.ui.land", _land ? 1 : 0);
            if (_game != null) { StopGame(false); _wantGame = true; }
        }

        /// <summary>The proof pass: every panel of every screen picked, each of its dials moved and
        /// the tune carried through its own file form and back, then put back as it was.</summary>
        internal IEnumerator Test()
        {
            // Each dial's target is its default flipped for a switch, else default + 1 capped at
            // Max; a dial whose default is its Max is set to that same value. After the JSON round
            // trip with a 1e-9 tolerance the dial is reset, one frame passes per screen, and the
            // starting body is restored without an undo step.
            string start = Body(Tune);
            int panels = 0, dials = 0, bad = 0;
            for (int s = 0; s < Screens.Length; s++)
            {
                ShareScreen(s);
                foreach (UiPanel p in PanelsOf(ScreenNow))
                {
                    Pick(p.Id);
                    panels++;
                    for (int i = 0; i < 19; i++)
                    {
                        UDef d = UiSchema.All[p.Base + i];
                        double want = d.Kind == UKind.Bool ? 1 - Math.Round(d.Def) : Math.Min(d.Max, d.Def + 1);
                        Set(d.Id, want);
                        string why;
                        UiTune back = UiTune.FromJson(Tune.ToJson("uitest"), out why);
                        if (why != null || Math.Abs(back.V[d.Id] - Tune.V[d.Id]) > 1e-9) { bad++; Debug.LogWarning("[LAB] uitest: " + d.Name + " did not round-trip" + (why != null ? " (" + why + ")" : "")); }
                        Tune.Reset(d.Id);
                        dials++;
                    }
                }
                yield return null;
            }
            Restore(start);
            Debug.Log("[LAB] uitest: " + panels + " panels on " + Screens.Length + " screens, " + dials + " dials -- " + (bad == 0 ? "every one round-trips" : bad + " FAILED"));
        }
    }
}
