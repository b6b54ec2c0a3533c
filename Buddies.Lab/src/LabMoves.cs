/*
 * Runs the MOVES station of the style lab. The LoadBench coroutine builds an ArenaBench under a
 * private root object the first time the station is entered. The strip sets the two fighters and
 * plays, pauses or steps a staged exchange, and the panel picks a slot, move and outcome and edits
 * the working MoveTune live. Knob edits and tab resets go through Changed, which pushes the
 * pre-edit snapshot onto a bounded undo list, schedules a dirty check and a delayed autosave, and
 * reapplies the tune to the bench. Dirty state comes from comparing the name-stripped JSON body of
 * Tune with the saved body and the baked body. Begin must run before Autosave will write, Enter
 * and Leave show or hide the bench, and Update drives the timers and the bench's ticks each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Buddies.Body;
using Buddies.Arena;
using Buddies.Arena.Kit;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// The MOVES bench of the style lab: the ARENA with a control strip, one
    /// move and one outcome staged at a time, and the MoveTune knobs that tune
    /// how that move READS -- the choreography, the effects, the camera and the
    /// outcome pops.
    ///
    /// PRESENTATION ONLY: the lab stages a battle whose ENGINE turn gives the
    /// picked outcome -- it never forces one -- and plays it once or in a loop.
    ///
    /// Same save / undo / autosave / restore machinery as the other benches;
    /// the preset file is the MoveTune JSON.
    /// </summary>
    internal sealed class LabMoves : IPresetHost, IDisposable
    {
        /// <summary>
        /// The owning app: the coroutine runner, the status line (Say), the lab camera, the BUDDY
        /// station, the presets host, the view rect and the current station all come from it.
        /// </summary>
        readonly StyleLabApp _app;

        /// <summary>
        /// Stays null until LoadBench succeeds, and again after Reload or Dispose; most actions
        /// check it and either do nothing or report that the bench is not ready.
        /// </summary>
        ArenaBench _bench;
        /// <summary>
        /// Parent of everything the bench builds. It is created on the first Enter, deactivated by
        /// Leave and destroyed by Dispose.
        /// </summary>
        Transform _root;
        /// <summary>
        /// The lab camera's listener, cached on first use so Ears can turn it off while the bench's
        /// own listener is active.
        /// </summary>
        AudioListener _labEar;
        /// <summary>
        /// While true, Enter does not start a second LoadBench, and the viewport and stage panels
        /// show the loading text.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Set when a load fails. Enter will not retry on its own after that; only TRY AGAIN or
        /// REBUILD (through Reload) clear it and load again.
        /// </summary>
        bool _failed;
        /// <summary>
        /// Index into Turf.Themes; it starts at the first theme.
        /// </summary>
        int _theme;
        /// <summary>
        /// Quarter-speed flag. Update turns it into the bench's Speed each frame, and Play mentions
        /// it in the status line.
        /// </summary>
        bool _slow;
        /// <summary>
        /// Why the last load failed, shown in the viewport placeholder and under the slot row.
        /// </summary>
        string _loadWhy = "";

        // The staged exchange.
        string _seedA = ArenaBench.DefaultSeed("A");
        /// <summary>
        /// The seed boxes are plain text. A typed seed reaches the bench only through ApplyFighters
        /// (SET, SWAP, STOCK, FROM BUDDY or Enter), so editing a box alone does not change what
        /// plays.
        /// </summary>
        string _seedB = ArenaBench.DefaultSeed("B");
        /// <summary>
        /// Starts at the DAY value, 1.0, which is entry 2 of TOD_VALUES.
        /// </summary>
        float _tod = TOD_VALUES[2];
        /// <summary>
        /// Unscaled time at which a pending theme or time-of-day change is pushed to the bench; -1
        /// means nothing is pending. The delay lets a slider drag settle before the arena rebuilds
        /// its scene.
        /// </summary>
        float _sceneAt = -1f;
        string _slot = "basic";
        /// <summary>
        /// Kept across slot changes when the new slot's list still holds the same name; otherwise
        /// PickDefaultMove replaces it.
        /// </summary>
        string _move = "";            // the picked move NAME (a catalog key or a card name)
        string _outcome = "hit";      // one of ArenaBench.OutcomesFor(_slot)
        /// <summary>
        /// For example "basic|&lt;move&gt;|hit|&lt;seedA&gt;|&lt;seedB&gt;". Play re-stages only
        /// when this string changes or the bench reports nothing staged; otherwise PLAY replays the
        /// existing staging.
        /// </summary>
        string _stagedKey = "";       // slot|move|outcome|seedA|seedB -- re-stage only on change

        // Save machinery (the shared contract).
        bool _dirtyWorking, _dirtyBaked;
        /// <summary>
        /// _workingBody is the body of the preset the working tune came from or was saved as, and
        /// _bakedBody is the body of the baked tune. Update compares Body(Tune) with each of them
        /// to set the two dirty flags.
        /// </summary>
        string _workingName = "", _workingBody = "", _bakedBody = "";
        /// <summary>
        /// The dirty check runs at most once every 0.3 s of unscaled time. Changes only set
        /// _needCheck, so edits in quick succession cost one JSON comparison.
        /// </summary>
        float _checkAt;
        bool _needCheck = true;

        // Baked truth for the reset buttons.
        BakedState _bakedSt = new BakedState { Kind = "moves" };
        /// <summary>
        /// The target of RESET TAB TO BAKED. It falls back to the code defaults when nothing baked
        /// can be read.
        /// </summary>
        MoveTune _baked = MoveTune.Defaults();
        /// <summary>
        /// Parallel to TOD_VALUES: the button at index i sets _tod to TOD_VALUES[i].
        /// </summary>
        static readonly string[] TOD_NAMES = { "NIGHT", "GOLDEN", "DAY" };
        static readonly float[] TOD_VALUES = { 0.10f, 0.50f, 1.00f };

        // Undo: snapshots of the WHOLE tune JSON.
        readonly List<string> _undo = new List<string>();
        /// <summary>
        /// The tune body captured by DrawPanel on a mouse or key event, before the knob handles it.
        /// Changed pushes it only when an edit actually follows, so clicks that change nothing add
        /// no undo step.
        /// </summary>
        string _snap;

        // Autosave (shared AUTOSAVE lane; file per kind).
        float _autosaveAt = -1f;
        /// <summary>
        /// A pending autosave to offer. It is non-null only when the file parsed and differs from
        /// the tune at Begin; RESTORE, DISCARD, a failed restore or a save clears it.
        /// </summary>
        string _restoreJson, _restoreNote;
        /// <summary>
        /// _quitHooked keeps the Application.quitting subscription to a single one; _begun stops
        /// Autosave from writing before Begin has set up the bodies it compares against.
        /// </summary>
        bool _quitHooked, _begun;

        /// <summary>
        /// Index into MoveTune.TABS for the knob tab on show.
        /// </summary>
        int _tab;
        Vector2 _scroll, _moveScroll;
        /// <summary>
        /// One open/closed flag per entry of MoveTune.GROUPS, indexed the same way.
        /// </summary>
        readonly bool[] _open = new bool[MoveTune.GROUPS.Length];
        /// <summary>
        /// Two-click confirmation for the reset buttons: "&lt;tab&gt;:baked" or
        /// "&lt;tab&gt;:defaults" is armed until _confirmUntil. Arming one clears the other because
        /// they share this field.
        /// </summary>
        string _confirmReset; float _confirmUntil;
        string _saveName = "";
        /// <summary>
        /// Half-typed hex text for color fields, keyed by control id, so a partial entry survives
        /// frames in which the tune rejects it.
        /// </summary>
        readonly Dictionary<string, string> _hex = new Dictionary<string, string>();
        /// <summary>
        /// The reference the panel compares against for "changed" counts, highlighted labels and
        /// the d buttons; this is the code defaults, not the baked tune.
        /// </summary>
        static readonly MoveTune Def = MoveTune.Defaults();

        /// <summary>THE working one-section truth the panel edits and PLAY plays.</summary>
        internal MoveTune Tune = MoveTune.Defaults();

        /// <summary>
        /// Nothing is built here: the root, the bench and the baked state wait for Begin and Enter.
        /// </summary>
        public LabMoves(StyleLabApp app) { _app = app; }

        public string Kind { get { return "moves"; } }
        public string Title { get { return "MOVES"; } }
        public string WorkingName { get { return _workingName; } }
        public bool Unsaved { get { return _dirtyWorking; } }

        // ------------------------------------------------------------ IPresetHost

        public string Serialize(string name)
        {
            // Works on a clone so that stamping the preset name does not touch the working Tune.
            MoveTune t = Tune.Clone();
            t.name = name ?? "";
            return t.ToJson();
        }
        /// <summary>
        /// Returns MoveTune's reason text, which is null when the JSON is usable, matching how Load
        /// tests it.
        /// </summary>
        public string Check(string json)
        {
            string why;
            MoveTune.FromJson(json, out why);
            return why;
        }
        public bool Load(string json, string name, out string why)
        {
            // When parsing fails, Load returns before touching any state, so the working tune,
            // name and undo list stay as they were.
            MoveTune t = MoveTune.FromJson(json, out why);
            if (why != null)
            {
                return false;
            }
            // Pushes the current body before replacing the tune, so loading a preset can be
            // undone.
            PushUndo(Body(Tune));
            SetTune(t);
            _workingName = name ?? "";
            // The loaded body becomes the saved reference, so the working tune reads clean until
            // it is edited.
            _workingBody = Body(t);
            _dirtyWorking = false;
            _needCheck = true;
            return true;
        }
        /// <summary>
        /// Called once the presets host has written the file. The body is re-parsed from the
        /// written JSON and stripped of its name, so the comparison matches what Body(Tune)
        /// produces.
        /// </summary>
        public void Saved(string name, string json)
        {
            _workingName = name;
            _workingBody = Body(MoveTune.FromJson(json));
            _dirtyWorking = false;
            _needCheck = true;
            // The work is now on disk, so the autosave and any pending restore offer are no longer
            // needed; a failed delete is ignored.
            try { File.Delete(AutosavePath); } catch { }
            _restoreJson = null;
        }
        /// <summary>
        /// Acts only when the forgotten preset is the working one. Clearing the working body makes
        /// any tune compare as unsaved.
        /// </summary>
        public void Forget(string name)
        {
            if (_workingName != name)
            {
                return;
            }
            _workingName = "";
            _workingBody = "";
            _dirtyWorking = true;
            _needCheck = true;
        }

        /// <summary>
        /// The JSON with the name blanked. Every dirty comparison and undo snapshot uses it, so a
        /// rename alone never marks the tune changed and never adds an undo step.
        /// </summary>
        static string Body(MoveTune t) { MoveTune c = t.Clone(); c.name = ""; return c.ToJson(); }

        /// <summary>
        /// Replaces the tune object and drops the hex drafts and LabGui's in-progress edits, so the
        /// fields show the new values instead of stale text. A live bench is pointed at the new
        /// object and re-applied.
        /// </summary>
        void SetTune(MoveTune t)
        {
            Tune = t;
            _hex.Clear();
            LabGui.ForgetEdits();
            if (_bench != null)
            {
                _bench.Tune = Tune;
                _bench.ApplyTune();
            }
        }

        // ------------------------------------------------------------ baked truth

        /// <summary>Re-read the baked tune -- the reset target.</summary>
        internal void RefreshBaked()
        {
            // Reads the baked file on each call, so a bake made since the last read becomes the
            // new reset target and the new "= BAKED" reference.
            _bakedSt = LabDisk.ReadBaked(Kind);
            _baked = _bakedSt.Ok ? MoveTune.FromJson(_bakedSt.Text) : MoveTune.Defaults();
            _bakedBody = Body(_baked);
            _needCheck = true;
        }

        // ------------------------------------------------------------ enter / load

        internal void Begin()
        {
            // The order matters. The baked tune has to be read first so it can become the working
            // tune, and _workingBody has to be recorded before CheckAutosave compares the autosave
            // against Tune. An autosave equal to the starting tune is then not offered.
            RefreshBaked();
            if (_bakedSt.Ok)
            {
                SetTune(_baked.Clone());
                _workingName = _bakedSt.Name;
            }
            _workingBody = Body(Tune);
            _needCheck = true;
            _begun = true;
            CheckAutosave();
            if (!_quitHooked)
            {
                _quitHooked = true;
                // Registered once; OnQuit forces an autosave even when the throttled dirty flag
                // has not caught up with the last edit.
                Application.quitting += OnQuit;
            }
        }

        void OnQuit() { Autosave(true); }

        /// <summary>
        /// Safe to call on every entry. The root is made once, shown again and given the listener,
        /// and a load starts only when there is no bench, no load running and no earlier failure.
        /// </summary>
        internal void Enter()
        {
            if (_root == null)
            {
                _root = new GameObject("lab-moves").transform;
            }
            _root.gameObject.SetActive(true);
            Ears(true);
            if (_bench == null && !_loading && !_failed)
            {
                _app.StartCoroutine(LoadBench());
            }
        }

        /// <summary>
        /// Autosave(false) still writes only when the tune is dirty. Stopping the bench before
        /// hiding the root leaves nothing playing in the background.
        /// </summary>
        internal void Leave()
        {
            Autosave(false);
            if (_bench != null)
            {
                _bench.Stop();
            }
            if (_root != null)
            {
                _root.gameObject.SetActive(false);
            }
            Ears(false);
        }

        // The bench's AudioListener lives under _root; the lab camera holds the
        // other one. Two enabled listeners flood Unity's log, so yield the camera's
        // while a MOVES bench is up.
        void Ears(bool moves)
        {
            if (_labEar == null && _app.Cam != null)
            {
                _labEar = _app.Cam.GetComponent<AudioListener>();
            }
            if (_labEar == null)
            {
                return;
            }
            // The true argument also finds listeners on inactive children. The camera's listener
            // is turned off only when the MOVES bench is up and has a listener of its own; every
            // other case turns it back on.
            bool benchHasEar = _root != null && _root.GetComponentInChildren<AudioListener>(true) != null;
            _labEar.enabled = !(moves && benchHasEar);
        }

        /// <summary>
        /// Runs on the app's coroutine runner. It sets _loading for the duration and leaves either
        /// a bench or _failed with a reason.
        /// </summary>
        IEnumerator LoadBench()
        {
            _loading = true;
            _failed = false;
            _loadWhy = "";
            _app.Say("loading the arena for the MOVES bench ...", false);
            // One frame is yielded before the heavy work, so the "loading" message gets drawn
            // first.
            yield return null;

            string why = null;
            try
            {
                ValeKits contents;
                PartsKit contentKit;
                // The content loader returns false with a reason rather than throwing; exceptions
                // from the loader or from Create are caught below and become a failure message.
                if (!ArenaBench.LoadContent(out contents, out contentKit, out why))
                {
                    _failed = true;
                    _loadWhy = "the arena content did not load: " + why;
                }
                else
                {
                    // The fighters wear the BUDDY station's tune -- the working,
                    // unsaved one, so whatever's there is what shows.
                    BuddyTuneFile buddy = new BuddyTuneFile
                    {
                        form = _app.Buddy.Tune.Clone(),
                        anim = _app.Buddy.Anim.Clone(),
                        fx = _app.Buddy.Fx.Clone(),
                    };
                    // The parts kit from the content load is used when present, and the app's kit
                    // otherwise. The bench is also handed the current theme, time of day and
                    // working tune.
                    _bench = ArenaBench.Create(_root, contents, contentKit ?? _app.Kit, buddy,
                        Turf.Themes[_theme], _tod, Tune, out why);
                    if (_bench == null)
                    {
                        _failed = true;
                        _loadWhy = "the bench did not open: " + why;
                    }
                }
            }
            catch (Exception e)
            {
                _failed = true;
                _loadWhy = "the bench failed: " + e.Message;
                // The full exception goes through LabText.Ascii into the log, while only its
                // message goes to the status line.
                Debug.LogError("[LAB] moves: " + LabText.Ascii(e.ToString()));
                _bench = null;
            }
            _loading = false;

            if (_failed)
            {
                _app.Say(_loadWhy, true);
                yield break;
            }
            yield return null; // one frame for the fighters' first ready/idle to land
            if (_bench != null && (_seedA != _bench.SeedA || _seedB != _bench.SeedB))
            {
                // A lab-only battle copy the loader minted its own pair into (the
                // entry's seeds are in use) -- show the seeds that are actually playing.
                ApplyFighters();
            }
            PickDefaultMove();
            // The user may have left the MOVES station while the load ran, so the listener is
            // settled for whichever station is current now.
            Ears(_app.Current == StyleLabApp.Station.Moves);
            _app.Say("the MOVES bench is ready: pick a move and an outcome, then PLAY", false);
        }

        /// <summary>
        /// Builds a fresh bench from the BUDDY station's current tune. Clearing _stagedKey makes
        /// the next Play stage again on the new bench instead of trusting an old key.
        /// </summary>
        void Reload()
        {
            if (_bench != null)
            {
                try { _bench.Dispose(); } catch { }
                _bench = null;
            }
            _failed = false; // LoadBench decides again
            _stagedKey = "";
            _app.StartCoroutine(LoadBench());
        }

        void ApplyFighters()
        {
            if (_bench == null)
            {
                return;
            }
            // The seeds are trimmed before use. On success the staged key is cleared so the next
            // Play stages against the new pair, and the default move is chosen again because the
            // move list depends on the fighters.
            if (_bench.SetFighters(_seedA.Trim(), _seedB.Trim(), out string why))
            {
                _stagedKey = "";
                _app.Say("fighters: " + _seedA.Trim() + " vs " + _seedB.Trim(), false);
                PickDefaultMove();
            }
            else
            {
                _app.Say("fighters not set: " + why, true);
            }
        }

        // ------------------------------------------------------------ tour + play

        /// <summary>True once the bench exists -- the TOUR waits on this.</summary>
        internal bool TourReady { get { return _bench != null; } }

        /// <summary>The TOUR's road into the bench: a slot AND an outcome, then the
        /// same PLAY the panel's button runs.</summary>
        internal void TourPlay(string slot, string outcome)
        {
            // The slot is set before PickDefaultMove so the move comes from that slot's list. The
            // tour's outcome is then assigned as given and played through the same Play the button
            // uses.
            if (_bench == null)
            {
                return;
            }
            _slot = slot;
            PickDefaultMove();
            _outcome = outcome;
            Play();
        }

        /// <summary>
        /// Keeps the current move if the slot still lists it, and otherwise takes the first entry,
        /// or "" when the list is empty. The outcome is kept the same way, falling back to the
        /// first listed outcome, or "hit" when the slot lists none.
        /// </summary>
        void PickDefaultMove()
        {
            if (_bench == null)
            {
                return;
            }
            IReadOnlyList<ArenaBench.Pick> moves = _bench.MovesFor(_slot);
            bool have = false;
            foreach (ArenaBench.Pick p in moves)
            {
                if (p.Name == _move)
                {
                    have = true;
                    break;
                }
            }
            if (!have)
            {
                _move = moves.Count > 0 ? moves[0].Name : "";
            }
            string[] outcomes = ArenaBench.OutcomesFor(_slot);
            if (Array.IndexOf(outcomes, _outcome) < 0)
            {
                _outcome = outcomes.Length > 0 ? outcomes[0] : "hit";
            }
        }

        /// <summary>
        /// A nullable Pick: it returns null when there is no bench or when the current move name is
        /// not in the slot's list. DrawKnobs uses it to decide which groups open themselves.
        /// </summary>
        ArenaBench.Pick? Picked()
        {
            if (_bench == null)
            {
                return null;
            }
            foreach (ArenaBench.Pick p in _bench.MovesFor(_slot))
            {
                if (p.Name == _move)
                {
                    return p;
                }
            }
            return null;
        }

        void Play()
        {
            if (_bench == null)
            {
                _app.Say("the bench is not ready", true);
                return;
            }
            if (_move.Length == 0)
            {
                _app.Say("pick a move first", true);
                return;
            }
            // The key includes the bench's seeds rather than the text boxes, so typing in a box
            // without SET does not force a re-stage.
            string key = _slot + "|" + _move + "|" + _outcome + "|" + _bench.SeedA + "|" + _bench.SeedB;
            if (key != _stagedKey || !_bench.Staged)
            {
                // A failed Stage leaves _stagedKey as it was, so the next PLAY tries to stage
                // again.
                if (!_bench.Stage(_slot, _move, _outcome, out string why))
                {
                    _app.Say("could not stage " + _move + " / " + _outcome + ": " + why, true);
                    return;
                }
                _stagedKey = key;
            }
            // Unpausing first means PLAY also resumes after PAUSE or STEP.
            _bench.Paused = false;
            _bench.Play();
            _app.Say("playing " + _move + " -> " + _outcome + (_slow ? " at 0.25x" : ""), false);
        }

        // ------------------------------------------------------------ per-frame

        internal void Update(float dt, bool active)
        {
            // Unscaled time keeps the dirty check, autosave and scene timers running while the
            // bench plays at 0.25x or is paused.
            float now = Time.unscaledTime;
            if (_needCheck && now >= _checkAt)
            {
                _checkAt = now + 0.3f;
                _needCheck = false;
                string body = Body(Tune);
                // Both flags come from the same body string: "unsaved" means it differs from the
                // saved record, and "changed vs BAKED" means it differs from the baked one.
                _dirtyWorking = body != _workingBody;
                _dirtyBaked = body != _bakedBody;
            }
            // Changed and Undo set this timer 3 s ahead, so steady editing keeps pushing the write
            // back until the user stops.
            if (_autosaveAt > 0f && now >= _autosaveAt)
            {
                _autosaveAt = -1f;
                Autosave(false);
            }
            // When the station is not active, or there is no bench, only the bookkeeping above
            // runs: no scene change, viewport or tick.
            if (!active || _bench == null)
            {
                return;
            }
            if (_sceneAt > 0f && now >= _sceneAt)
            {
                _sceneAt = -1f;
                // The rebuild happens here, off the GUI pass, once the short delay set by a theme
                // or time-of-day change has passed.
                _bench.SetScene(Turf.Themes[_theme], _tod);
            }

            // Follow the window: GUI-top rect flipped to bottom-left for Unity.
            Rect vr = _app.ViewPx;
            // IMGUI rects start at the top while viewport rects start at the bottom, both in 0..1.
            // For example, with a 1920x1080 screen and a view at x 400, y 100, 1200 by 800, yMax
            // is 900 and the viewport is (0.208, 0.167, 0.625, 0.741). Max(1, ...) keeps a
            // zero-sized screen from dividing by zero.
            float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height);
            _bench.Viewport = new Rect(vr.x / sw, (sh - vr.yMax) / sh, vr.width / sw, vr.height / sh);
            _bench.Speed = _slow ? 0.25f : 1f;
            _bench.Tick(dt);
        }

        // ------------------------------------------------------------ undo

        void Changed()
        {
            if (_snap != null)
            {
                PushUndo(_snap);
                _snap = null;
            }
            _needCheck = true;
            _autosaveAt = Time.unscaledTime + 3f;
            if (_bench != null)
            {
                _bench.ApplyTune();
            }
        }

        /// <summary>
        /// Empty bodies and repeats of the newest entry are skipped, so dragging a slider across
        /// many frames from a single snapshot adds one step. Past 64 entries the oldest is dropped.
        /// </summary>
        void PushUndo(string s)
        {
            if (string.IsNullOrEmpty(s) || (_undo.Count > 0 && _undo[_undo.Count - 1] == s))
            {
                return;
            }
            _undo.Add(s);
            if (_undo.Count > 64)
            {
                _undo.RemoveAt(0);
            }
        }

        /// <summary>
        /// Pops the newest body and makes it the working tune. The current name is kept because the
        /// bodies are stored without one; there is no redo. SetTune re-applies the tune to the
        /// bench, and the dirty check and autosave are scheduled as for an edit.
        /// </summary>
        void Undo()
        {
            if (_undo.Count == 0)
            {
                _app.Say("nothing to undo", false);
                return;
            }
            string s = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            MoveTune t = MoveTune.FromJson(s);
            t.name = Tune.name;
            SetTune(t);
            _snap = null;
            _needCheck = true;
            _autosaveAt = Time.unscaledTime + 3f;
            _app.Say("undone (" + _undo.Count + " more steps)", false);
        }

        // ------------------------------------------------------------ autosave

        static string AutosavePath { get { return Path.Combine(LabPaths.Autosave, "moves.json"); } }

        /// <summary>
        /// Writes only after Begin, and only when dirty unless quitting; the quitting case covers
        /// an edit made since the last throttled check. Even then nothing is written when the body
        /// equals the saved one. The file carries the working name so Restore can tell which preset
        /// it came from.
        /// </summary>
        internal void Autosave(bool quitting)
        {
            if (!_begun || (!_dirtyWorking && !quitting))
            {
                return;
            }
            if (Body(Tune) == _workingBody)
            {
                return; // contents match the saved / baked one already
            }
            try
            {
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(AutosavePath, LabDisk.Utf8.GetBytes(Serialize(_workingName)));
            }
            catch (Exception e)
            {
                // A failed write is only logged; the working tune is not affected.
                Debug.LogWarning("[LAB] moves autosave failed: " + LabText.Ascii(e.Message));
            }
        }

        /// <summary>
        /// Offers the file only when it parses and differs from the tune just set by Begin. Any
        /// error while reading is swallowed, so a bad autosave means no offer rather than a
        /// failure.
        /// </summary>
        void CheckAutosave()
        {
            try
            {
                if (!File.Exists(AutosavePath))
                {
                    return;
                }
                string json = LabDisk.Decode(File.ReadAllBytes(AutosavePath));
                MoveTune.FromJson(json, out string why);
                if (why != null || Body(MoveTune.FromJson(json)) == Body(Tune))
                {
                    return;
                }
                _restoreJson = json;
                // The note uses the file's write time, formatted invariantly, and adds the preset
                // name when the autosave carries one.
                _restoreNote = "unsaved MOVES work from " + File.GetLastWriteTime(AutosavePath).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + (MoveTune.FromJson(json).name.Length > 0 ? " (on '" + MoveTune.FromJson(json).name + "')" : "");
            }
            catch { }
        }

        internal string RestoreNote { get { return _restoreJson != null ? _restoreNote : null; } }

        /// <summary>
        /// Load installs the tune, pushes the previous one to undo and marks it clean against
        /// itself. The saved reference is then reset so the restored work reads as unsaved against
        /// the record it diverged from.
        /// </summary>
        internal void Restore()
        {
            if (_restoreJson == null)
            {
                return;
            }
            // The preset name is read from the autosaved JSON itself; the second field is
            // discarded.
            LabDisk.Fields(_restoreJson, out string name, out string _);
            string beforeBody = _workingBody, beforeName = _workingName;
            if (!Load(_restoreJson, name, out string why)) // Load sets the name + body fields
            {
                _app.Say("restore failed: " + why, true);
                _restoreJson = null;
                return;
            }
            _workingName = name;
            // The saved / baked body the autosaved one diverged from -- so the
            // strip shows "unsaved" against the RIGHT record.
            string file = name.Length > 0 ? LabPaths.PresetFile(Kind, name) : null;
            if (file != null && File.Exists(file))
            {
                try
                {
                    // If the named preset file still exists, its body is the reference. If it
                    // cannot be read or decoded, the reference from before the restore is kept.
                    _workingBody = Body(MoveTune.FromJson(LabDisk.Decode(File.ReadAllBytes(file))));
                }
                catch { _workingBody = beforeBody; }
            }
            else
            {
                // With no file on disk, the earlier reference still applies when the name is
                // unchanged; otherwise "" makes any tune read unsaved.
                _workingBody = name == beforeName ? beforeBody : "";
            }
            _needCheck = true;
            _app.Say("restored " + _restoreNote + " -- SAVE it to keep it", false);
            _restoreJson = null;
        }

        /// <summary>
        /// Forgets the offer and removes the file, so it is not offered again on the next Begin.
        /// </summary>
        internal void DropRestore()
        {
            _restoreJson = null;
            try { File.Delete(AutosavePath); } catch { }
        }

        // ------------------------------------------------------------ the strip

        internal void DrawTool(Rect r)
        {
            // Enter is handled before the layout draws. Clearing keyboard focus makes the text
            // field hand its text back, and Use stops the field from also consuming the key.
            Event e = Event.current;
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                && (GUI.GetNameOfFocusedControl() == "mv-a" || GUI.GetNameOfFocusedControl() == "mv-b"))
            {
                GUIUtility.keyboardControl = 0;
                ApplyFighters();
                e.Use();
                LabGui.Relayout();
            }
            // All of the strip's layout sits inside this inset area.
            GUILayout.BeginArea(new Rect(r.x + 10f, r.y + 5f, r.width - 20f, r.height - 8f));
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("A", "the attacker's seed"), LabStyle.Head, GUILayout.Width(16f));
            GUI.SetNextControlName("mv-a");
            _seedA = GUILayout.TextField(_seedA, LabStyle.Field, GUILayout.MinWidth(110f), GUILayout.MaxWidth(200f), GUILayout.Height(24f));
            GUILayout.Label(new GUIContent("B", "the target's seed"), LabStyle.Head, GUILayout.Width(16f));
            GUI.SetNextControlName("mv-b");
            _seedB = GUILayout.TextField(_seedB, LabStyle.Field, GUILayout.MinWidth(110f), GUILayout.MaxWidth(200f), GUILayout.Height(24f));
            if (GUILayout.Button(new GUIContent("SET", "put these two fighters in the arena (Enter in a box does the same)"), LabStyle.BtnPri, GUILayout.Width(54f), GUILayout.Height(26f)))
            {
                GUIUtility.keyboardControl = 0;
                ApplyFighters();
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("SWAP", "swap attacker and target"), LabStyle.Btn, GUILayout.Width(60f), GUILayout.Height(26f)))
            {
                string t = _seedA;
                _seedA = _seedB;
                _seedB = t;
                GUIUtility.keyboardControl = 0;
                ApplyFighters();
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("STOCK", "the bench's two stock buddies (64-hex seeds)"), LabStyle.Btn, GUILayout.Width(62f), GUILayout.Height(26f)))
            {
                _seedA = ArenaBench.DefaultSeed("A");
                _seedB = ArenaBench.DefaultSeed("B");
                GUIUtility.keyboardControl = 0;
                ApplyFighters();
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("FROM BUDDY", "the BUDDY station's first two seeds"), LabStyle.Btn, GUILayout.Width(100f), GUILayout.Height(26f)))
            {
                // When the BUDDY station has a single seed, B falls back to the same seed as A.
                IList<string> bs = _app.Buddy.SeedList();
                _seedA = bs[0];
                _seedB = bs.Count > 1 ? bs[1] : bs[0];
                GUIUtility.keyboardControl = 0;
                ApplyFighters();
                LabGui.Relayout();
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(3f);
            GUILayout.BeginHorizontal();
            // PLAY through STEP and the layer toggles are drawn disabled while there is no bench,
            // and disabled IMGUI buttons report no clicks.
            GUI.enabled = _bench != null;
            if (GUILayout.Button(new GUIContent("PLAY", "stage the picked move + outcome (a battle whose ENGINE turn gives it) and play it"), LabStyle.BtnPri, GUILayout.Width(70f), GUILayout.Height(26f)))
            {
                Play();
            }
            if (GUILayout.Button("STOP", LabStyle.Btn, GUILayout.Width(60f), GUILayout.Height(26f)))
            {
                _bench.Stop();
            }
            // With no bench the LOOP toggle shows off.
            bool loop = _bench != null && _bench.Loop;
            if (LabGui.Pick(loop, new GUIContent("LOOP", "play it again and again"), GUILayout.Width(62f), GUILayout.Height(26f)))
            {
                _bench.Loop = !loop;
            }
            if (LabGui.Pick(_slow, new GUIContent("0.25x", "quarter speed"), GUILayout.Width(62f), GUILayout.Height(26f)))
            {
                _slow = !_slow;
            }
            bool paused = _bench != null && _bench.Paused;
            if (LabGui.Pick(paused, new GUIContent("PAUSE", "freeze the move where it is"), GUILayout.Width(66f), GUILayout.Height(26f)))
            {
                _bench.Paused = !paused;
            }
            // STEP always leaves the bench paused, so a following PLAY or PAUSE click is needed to
            // run on.
            if (GUILayout.Button(new GUIContent("STEP", "advance one frame (pauses)"), LabStyle.Btn, GUILayout.Width(58f), GUILayout.Height(26f)))
            {
                _bench.Paused = true;
                _bench.Step();
            }
            GUILayout.Space(12f);
            GUILayout.Label("LAYERS", LabStyle.Head, GUILayout.Width(62f));
            if (_bench != null)
            {
                // Each layer is a bench flag, read and written back on every GUI pass; Layer
                // returns the flipped value only on a click.
                _bench.ShowChoreo = Layer(_bench.ShowChoreo, "choreo", "the fighters' choreography (the body motion)");
                _bench.ShowParticles = Layer(_bench.ShowParticles, "particles", "the particle effects");
                _bench.ShowShapes = Layer(_bench.ShowShapes, "shapes", "the effect meshes (rings, beams, shards)");
                _bench.ShowScreen = Layer(_bench.ShowScreen, "screen", "flash, aberration, zoom -- the screen effects");
                _bench.ShowCamera = Layer(_bench.ShowCamera, "camera", "the camera moves and shake");
                _bench.ShowText = Layer(_bench.ShowText, "text", "the damage / outcome text pops");
            }
            // Re-enabled before SNAPSHOT, which handles a missing bench itself.
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("SNAPSHOT", "save the arena view as a PNG in StyleLab\\snapshots"), LabStyle.Btn, GUILayout.Width(92f), GUILayout.Height(26f)))
            {
                Snapshot();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Returns !on when LabGui.Pick reports a click and on otherwise, which gives a toggle in
        /// one expression.
        /// </summary>
        static bool Layer(bool on, string text, string tip)
        {
            return LabGui.Pick(on, new GUIContent(text, tip), GUILayout.Height(26f)) ? !on : on;
        }

        /// <summary>
        /// Files are named "moves-" plus LabDisk's stamp under the snapshots folder. A write
        /// failure goes to the status line instead of throwing.
        /// </summary>
        void Snapshot()
        {
            byte[] png = _bench != null ? _bench.SnapshotPng() : null;
            if (png == null)
            {
                _app.Say("nothing to snapshot yet", true);
                return;
            }
            try
            {
                Directory.CreateDirectory(LabPaths.Snapshots);
                string path = Path.Combine(LabPaths.Snapshots, "moves-" + LabDisk.Stamp() + ".png");
                File.WriteAllBytes(path, png);
                _app.Say("snapshot saved: " + path, false);
            }
            catch (Exception e)
            {
                _app.Say("snapshot failed: " + e.Message, true);
            }
        }

        /// <summary>
        /// Without a bench it draws the placeholder: the loading text while _loading, the failure
        /// reason with TRY AGAIN after a failure, and "opening" in between.
        /// </summary>
        internal void DrawViewport(Rect vr)
        {
            if (_bench == null)
            {
                LabStyle.Fill(vr, LabStyle.TexPage);
                GUILayout.BeginArea(new Rect(vr.x + 30f, vr.y + 30f, Mathf.Min(620f, vr.width - 60f), 150f));
                GUILayout.Label(_loading ? "loading the arena ..." : _failed ? "THE MOVES BENCH IS NOT AVAILABLE" : "opening ...", LabStyle.Head);
                if (_failed)
                {
                    GUILayout.Label(_loadWhy, LabStyle.Help);
                    if (GUILayout.Button("TRY AGAIN", LabStyle.BtnPri, GUILayout.Width(120f), GUILayout.Height(28f)))
                    {
                        Reload();
                        LabGui.Relayout();
                    }
                }
                GUILayout.EndArea();
                return;
            }
            // The bench's text pops are drawn during this OnGUI pass, and its status, when there
            // is one, is drawn as a banner along the bottom of the view.
            _bench.DrawText();
            string s = _bench.Status;
            if (!string.IsNullOrEmpty(s))
            {
                GUI.Label(new Rect(vr.x + 10f, vr.yMax - 30f, vr.width - 20f, 24f), s, LabStyle.Banner);
            }
        }

        /// <summary>
        /// Runs before any knob handles the event, so the snapshot holds the tune as it was before
        /// this event's edit.
        /// </summary>
        internal void DrawPanel(Rect pr)
        {
            Event e = Event.current;
            // Ctrl or Cmd+Z undoes only when no control holds keyboard focus, so undo inside a
            // text field is left to the field.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Z && (e.control || e.command)
                && GUIUtility.keyboardControl == 0)
            {
                Undo();
                e.Use();
            }
            else if (e.type == EventType.MouseDown && pr.Contains(e.mousePosition) || e.type == EventType.KeyDown)
            {
                _snap = Body(Tune);
            }

            // Height reserved at the bottom of the panel for the tooltip and help strip drawn
            // after the scroll area.
            const float strip = 52f;
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f - strip));
            GUILayout.BeginHorizontal();
            GUILayout.Label("MOVES", LabStyle.Title, GUILayout.Width(96f));
            GUILayout.Label("the arena bench: one move, one outcome, the move knobs (presentation only)",
                LabStyle.Small, GUILayout.Height(28f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("working: " + (_workingName.Length > 0 ? "'" + _workingName + "'" : "(not saved yet)"), LabStyle.Value, GUILayout.ExpandWidth(false));
            GUILayout.Space(8f);
            GUILayout.Label(_dirtyBaked ? "changed vs BAKED" : "= BAKED", _dirtyBaked ? LabStyle.LabelOn : LabStyle.Label, GUILayout.ExpandWidth(false));
            if (_dirtyWorking)
            {
                GUILayout.Space(8f);
                GUILayout.Label("unsaved", LabStyle.LabelOn, GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // SAVE writes to the working name when there is one, and otherwise to the typed name.
            // With neither, it asks for a name instead of saving.
            if (GUILayout.Button("SAVE", LabStyle.BtnPri, GUILayout.Width(62f), GUILayout.Height(26f)))
            {
                if (_workingName.Length > 0)
                {
                    _app.Presets.Save(this, _workingName);
                }
                else if (_saveName.Trim().Length > 0)
                {
                    _app.Presets.Save(this, _saveName);
                }
                else
                {
                    _app.Say("type a name in the box, then SAVE AS", true);
                }
                LabGui.Relayout();
            }
            GUI.SetNextControlName("mv-savename");
            _saveName = GUILayout.TextField(_saveName, LabStyle.Field, GUILayout.MinWidth(110f), GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            if (GUILayout.Button("SAVE AS", LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(26f)))
            {
                if (_saveName.Trim().Length == 0)
                {
                    _app.Say("type a name in the box first", true);
                }
                else
                {
                    _app.Presets.Save(this, _saveName);
                }
                LabGui.Relayout();
            }
            // The label shows how many undo steps are held, and the style dims the button when
            // there are none.
            if (GUILayout.Button("UNDO " + _undo.Count, _undo.Count > 0 ? LabStyle.Btn : LabStyle.BtnTinyOff, GUILayout.Width(74f), GUILayout.Height(26f)))
            {
                Undo();
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();

            // The restore row appears only while an autosave offer is pending.
            string note = RestoreNote;
            if (note != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("found " + note, LabStyle.LabelOn, GUILayout.ExpandWidth(true));
                if (GUILayout.Button("RESTORE", LabStyle.BtnPri, GUILayout.Width(82f)))
                {
                    Restore();
                    LabGui.Relayout();
                }
                if (GUILayout.Button("DISCARD", LabStyle.Btn, GUILayout.Width(80f)))
                {
                    DropRestore();
                    LabGui.Relayout();
                }
                GUILayout.EndHorizontal();
            }

            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            DrawArena();
            DrawStage();
            DrawKnobs();
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // The help strip shows the hovered control's tooltip, or the standing hint when
            // nothing is hovered.
            Rect hr = new Rect(pr.x + 10f, pr.yMax - strip - 4f, pr.width - 20f, strip);
            LabStyle.Fill(hr, LabStyle.TexDeep);
            string tip = GUI.tooltip;
            GUI.Label(new Rect(hr.x + 8f, hr.y + 5f, hr.width - 16f, hr.height - 8f),
                string.IsNullOrEmpty(tip) ? "every knob starts at today's value (d = back to it); the knobs act live on the bench. PRESETS saves, bakes and previews them on the phone." : tip, LabStyle.Help);
        }

        /// <summary>
        /// Theme and time-of-day changes only set _sceneAt; Update applies them. Buttons wait 0.05
        /// s, and the slider waits 0.30 s so a drag rebuilds once after it stops.
        /// </summary>
        void DrawArena()
        {
            GUILayout.Space(6f);
            GUILayout.Label("THE ARENA", LabStyle.Head);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Turf.Themes.Length; i++)
            {
                if (LabGui.Pick(_theme == i, new GUIContent(Turf.Themes[i], Turf.Names[i]), GUILayout.Height(26f)))
                {
                    // Clicking the theme that is already picked does nothing, so it does not
                    // schedule a rebuild.
                    if (_theme != i)
                    {
                        _theme = i;
                        _sceneAt = Time.unscaledTime + 0.05f;
                    }
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("time of day", "0 = night, 0.5 = golden hour, 1 = day (the arena rebuilds a moment after you stop)"), LabStyle.Label, GUILayout.Width(90f));
            for (int i = 0; i < TOD_NAMES.Length; i++)
            {
                // A preset button reads as picked when _tod is within 0.01 of its value. A slider
                // value such as 0.47 lights none of them.
                if (LabGui.Pick(Mathf.Abs(_tod - TOD_VALUES[i]) < 0.01f, TOD_NAMES[i], GUILayout.Height(24f)))
                {
                    _tod = TOD_VALUES[i];
                    _sceneAt = Time.unscaledTime + 0.05f;
                }
            }
            float v = GUILayout.HorizontalSlider(_tod, 0f, 1f, LabStyle.Slider, LabStyle.Thumb, GUILayout.MinWidth(60f));
            // Tiny float jitter from the slider is ignored, so an untouched slider does not
            // reschedule the rebuild every frame.
            if (Mathf.Abs(v - _tod) > 0.0001f)
            {
                _tod = v;
                _sceneAt = Time.unscaledTime + 0.30f;
            }
            GUILayout.Label(_tod.ToString("0.00", CultureInfo.InvariantCulture), LabStyle.Value, GUILayout.Width(36f));
            GUILayout.EndHorizontal();
            // Disabled while loading, so REBUILD cannot start a second LoadBench on top of one
            // that is running.
            GUI.enabled = !_loading;
            if (GUILayout.Button(new GUIContent("REBUILD WITH THE BUDDY TUNE", "the fighters wear the BUDDY station's tune as it was when the arena opened -- this rebuilds the arena with the tune as it is now"), LabStyle.Btn, GUILayout.Height(24f)))
            {
                Reload();
                LabGui.Relayout();
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// Slot buttons are drawn even without a bench. Changing the slot re-picks the move and
        /// outcome for it.
        /// </summary>
        void DrawStage()
        {
            GUILayout.Space(6f);
            GUILayout.Label("THE MOVE", LabStyle.Head);
            GUILayout.BeginHorizontal();
            foreach (string s in ArenaBench.Slots)
            {
                if (LabGui.Pick(_slot == s, s, GUILayout.Height(26f)) && _slot != s)
                {
                    _slot = s;
                    PickDefaultMove();
                    LabGui.Relayout();
                }
            }
            GUILayout.EndHorizontal();

            if (_bench == null)
            {
                GUILayout.Label(_loading ? "loading the arena ..." : _loadWhy, LabStyle.Help);
                return;
            }

            IReadOnlyList<ArenaBench.Pick> moves = _bench.MovesFor(_slot);
            if (moves.Count == 0)
            {
                GUILayout.Label("no moves for this slot (set two fighters first)", LabStyle.Help);
            }
            // The list height is 27 px per move plus 6, clamped to 34..200. For example, 3 moves
            // give 87 and 8 moves give 222, capped at 200; the vertical bar is forced once there
            // are more than 7.
            _moveScroll = GUILayout.BeginScrollView(_moveScroll, false, moves.Count > 7,
                GUILayout.Height(Mathf.Clamp(moves.Count * 27 + 6, 34, 200)));
            foreach (ArenaBench.Pick p in moves)
            {
                string head = string.IsNullOrEmpty(p.Label) ? p.Name : p.Label;
                // "(A's own)" is added only when the label does not already mention "own",
                // compared without regard to case.
                string tail = p.Element + (p.Own && head.IndexOf("own", StringComparison.OrdinalIgnoreCase) < 0 ? "   (A's own)" : "");
                if (GUILayout.Button(new GUIContent(head + "      " + tail, "identity: " + p.Identity),
                    p.Name == _move ? LabStyle.RowOn : LabStyle.Row, GUILayout.Height(25f)))
                {
                    _move = p.Name;
                    LabGui.Relayout();
                }
            }
            GUILayout.EndScrollView();

            GUILayout.Label("OUTCOME  (the lab stages a battle whose ENGINE turn gives it -- it never forces one)", LabStyle.Small);
            string[] outs = ArenaBench.OutcomesFor(_slot);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < outs.Length; i++)
            {
                if (LabGui.Pick(_outcome == outs[i], outs[i], GUILayout.Height(24f)))
                {
                    _outcome = outs[i];
                }
                // With more than six outcomes the row breaks after the fifth button, so 8 outcomes
                // draw as 5 and then 3.
                if (i == 4 && outs.Length > 6)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                }
            }
            GUILayout.EndHorizontal();

            if (GUILayout.Button(new GUIContent("STAGE + PLAY", "the same as PLAY in the strip"), LabStyle.BtnPri, GUILayout.Height(28f)))
            {
                Play();
            }

            // The line naming the two fighters is shown only when the bench reports both.
            Entity ea = _bench.Attacker, eb = _bench.Defender;
            if (ea != null && eb != null)
            {
                GUILayout.Label("A " + ea.Name + " (" + ea.FormFactor + ")   attacks   B " + eb.Name + " (" + eb.FormFactor + ")", LabStyle.Small);
            }
            if (_bench.Staged)
            {
                GUILayout.Label("staged: " + _bench.StagedSlot + " / " + _bench.StagedMove + " -> " + _bench.StagedOutcome
                    + "   (the engine's turn in battle " + _bench.BattleId + ")", LabStyle.Small);
            }
            if (_bench.CopyNote != null)
            {
                GUILayout.Label(_bench.CopyNote + "  -- a lab-only battle copy (never saved; the seeds are untouched)", LabStyle.LabelDim);
            }
        }

        /// <summary>
        /// Switching tabs drops LabGui's in-progress edits so a half-typed value does not carry
        /// over to a control on the new tab.
        /// </summary>
        void DrawKnobs()
        {
            GUILayout.Space(8f);
            GUILayout.Label("THE KNOBS", LabStyle.Head);
            string[] tabs = MoveTune.TABS;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < tabs.Length; i++)
            {
                if (GUILayout.Button(tabs[i], i == _tab ? LabStyle.TabOn : LabStyle.Tab, GUILayout.Height(26f)) && _tab != i)
                {
                    _tab = i;
                    LabGui.ForgetEdits();
                    LabGui.Relayout();
                }
            }
            GUILayout.EndHorizontal();
            string tab = tabs[_tab];

            GUILayout.BeginHorizontal();
            // The first click arms a reset for 4 s. A second click on the same button within that
            // window applies it, and after the window the button goes back to its plain label.
            bool armB = _confirmReset == tab + ":baked" && Time.unscaledTime < _confirmUntil;
            bool armD = _confirmReset == tab + ":defaults" && Time.unscaledTime < _confirmUntil;
            if (GUILayout.Button(armB ? "CLICK AGAIN: " + tab + " TO BAKED" : "RESET TAB TO BAKED", armB ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(24f)))
            {
                if (armB)
                {
                    _confirmReset = null;
                    // The baked file is re-read before resetting, so the reset uses whatever is
                    // baked now.
                    RefreshBaked();
                    ResetTab(tab, _baked, _bakedSt.Ok ? "the baked '" + _bakedSt.Name + "'" : "the code defaults (nothing baked)");
                    LabGui.Relayout();
                }
                else
                {
                    _confirmReset = tab + ":baked";
                    _confirmUntil = Time.unscaledTime + 4f;
                }
            }
            if (GUILayout.Button(armD ? "CLICK AGAIN: " + tab + " TO DEFAULTS" : "RESET TAB TO DEFAULTS", armD ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(24f)))
            {
                if (armD)
                {
                    _confirmReset = null;
                    ResetTab(tab, MoveTune.Defaults(), "the code defaults");
                    LabGui.Relayout();
                }
                else
                {
                    _confirmReset = tab + ":defaults";
                    _confirmUntil = Time.unscaledTime + 4f;
                }
            }
            GUILayout.EndHorizontal();

            // Looked up once per draw. It decides which groups count as the picked move's own.
            ArenaBench.Pick? picked = Picked();
            for (int gi = 0; gi < MoveTune.GROUPS.Length; gi++)
            {
                MoveTune.Sellenor g = MoveTune.GROUPS[gi];
                if (g.tab != tab)
                {
                    continue;
                }
                // The picked move's element / identity section opens itself +
                // says so -- the stage under the knob changes this one's values.
                bool mine = g.key.Length > 0 && (g.key == _slot
                    || (picked.HasValue && (g.key == picked.Value.Element || g.key == picked.Value.Identity))
                    || (g.tab == "FAMILIES" && IsFighterFamily(g.key)));
                // Counts differences from the code defaults (Def), not from the baked tune.
                int changed = CountChanged(g);
                if (GUILayout.Button((_open[gi] || mine ? "v   " : ">   ") + g.g
                    + (mine ? (g.tab == "FAMILIES" ? "   [a fighter's family]" : "   [the picked move]") : "")
                    + (changed > 0 ? "      * " + changed + " changed" : ""),
                    mine ? LabStyle.RowOn : LabStyle.Group, GUILayout.Height(26f)))
                {
                    // Clicking still flips the stored flag, but the flag only shows once the group
                    // stops being "mine".
                    _open[gi] = !_open[gi];
                    LabGui.Relayout();
                }
                if (_open[gi] || mine)
                {
                    foreach (MoveTune.Ctl c in g.c)
                    {
                        DrawCtl(c);
                    }
                    GUILayout.Space(4f);
                }
            }
        }

        // A fighter's FormFactor as a family (an unknown one reads as Bipedal).
        bool IsFighterFamily(string fam)
        {
            if (_bench == null)
            {
                return false;
            }
            Entity a = _bench.Attacker, d = _bench.Defender;
            return (a != null && FamilyOf(a.FormFactor) == fam) || (d != null && FamilyOf(d.FormFactor) == fam);
        }

        /// <summary>
        /// Any form factor missing from MoveCatalog.Families is treated as "Bipedal".
        /// </summary>
        static string FamilyOf(string formFactor)
        {
            return Array.IndexOf(MoveCatalog.Families, formFactor) >= 0 ? formFactor : "Bipedal";
        }

        /// <summary>
        /// Only controls whose value TryGet can read as a number from both Tune and Def are
        /// counted, and a control counts when the two differ.
        /// </summary>
        int CountChanged(MoveTune.Sellenor g)
        {
            int n = 0;
            foreach (MoveTune.Ctl c in g.c)
            {
                if (Tune.TryGet(c.p, out double v) && Def.TryGet(c.p, out double d) && v != d)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The whole reset is one undo step, pushed once before any value changes. Values are
        /// copied only for this tab's groups, through the accessor that matches each control's
        /// kind, and only where they differ, so fixedN counts real changes.
        /// </summary>
        void ResetTab(string tab, MoveTune src, string what)
        {
            PushUndo(Body(Tune));
            int fixedN = 0;
            foreach (MoveTune.Sellenor g in MoveTune.GROUPS)
            {
                if (g.tab != tab)
                {
                    continue;
                }
                foreach (MoveTune.Ctl c in g.c)
                {
                    if (c.kind == MoveTune.CtlKind.Float)
                    {
                        if (Tune.TryGetFloat(c.p, out float a) && src.TryGetFloat(c.p, out float b) && !a.Equals(b))
                        {
                            Tune.TrySetFloat(c.p, b);
                            fixedN++;
                        }
                    }
                    else if (c.kind == MoveTune.CtlKind.Choice || c.kind == MoveTune.CtlKind.Color)
                    {
                        if (Tune.TryGetText(c.p, out string a) && src.TryGetText(c.p, out string b) && a != b)
                        {
                            Tune.TrySetText(c.p, b);
                            fixedN++;
                        }
                    }
                    else if (Tune.TryGet(c.p, out double va) && src.TryGet(c.p, out double vb) && va != vb)
                    {
                        Tune.TrySet(c.p, vb);
                        fixedN++;
                    }
                }
            }
            // Clearing _snap keeps Changed from pushing the click-time snapshot as a second undo
            // step.
            _hex.Clear();
            LabGui.ForgetEdits();
            _snap = null;
            Changed();
            _app.Say(tab + " reset to " + what + " (" + fixedN + " knobs changed) -- UNDO brings it back", false);
        }

        /// <summary>
        /// Each kind reads the current value and the default and draws its own editor. When the
        /// editor reports an edit, the value is written into Tune and Changed runs.
        /// </summary>
        void DrawCtl(MoveTune.Ctl c)
        {
            switch (c.kind)
            {
                case MoveTune.CtlKind.Float:
                {
                    Tune.TryGetFloat(c.p, out float v);
                    Def.TryGetFloat(c.p, out float d);
                    // The control id "mv:" plus the key keeps LabGui's edit state separate for
                    // each knob.
                    if (LabGui.Float("mv:" + c.p, new GUIContent(c.l, c.l + "  (" + c.p + ")"), ref v, c.min, c.max, d, 150f))
                    {
                        Tune.TrySetFloat(c.p, v);
                        Changed();
                    }
                    break;
                }
                case MoveTune.CtlKind.Int:
                {
                    Tune.TryGet(c.p, out double v);
                    Def.TryGet(c.p, out double d);
                    int i = (int)v;
                    // A range wider than 40 uses the float slider and rounds the result. For
                    // example, with min 0 and max 100, a drag to 37.6 stores 38; Math.Round rounds
                    // halves to even, so 2.5 gives 2. Narrower ranges use the integer editor.
                    if (c.max - c.min > 40f)
                    {
                        float f = i;
                        if (LabGui.Float("mv:" + c.p, new GUIContent(c.l, c.l + "  (" + c.p + ")"), ref f, c.min, c.max, (float)d, 150f))
                        {
                            Tune.TrySet(c.p, Math.Round(f));
                            Changed();
                        }
                    }
                    else if (LabGui.Int("mv:" + c.p, new GUIContent(c.l, c.l + "  (" + c.p + ")"), ref i, (int)c.min, (int)c.max, (int)d, 150f))
                    {
                        Tune.TrySet(c.p, i);
                        Changed();
                    }
                    break;
                }
                case MoveTune.CtlKind.Bool:
                {
                    Tune.TryGet(c.p, out double v);
                    Def.TryGet(c.p, out double d);
                    // Bools are stored as numbers: non-zero reads as on, and a change writes 1 or
                    // 0.
                    bool on = v != 0;
                    if (LabGui.Bool("mv:" + c.p, new GUIContent(c.l, c.l + "  (" + c.p + ")"), ref on, d != 0, 150f))
                    {
                        Tune.TrySet(c.p, on ? 1 : 0);
                        Changed();
                    }
                    break;
                }
                case MoveTune.CtlKind.Choice:
                {
                    Tune.TryGetText(c.p, out string v);
                    Def.TryGetText(c.p, out string d);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(new GUIContent(c.l, c.l + "  (" + c.p + ")"), v != d ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(150f));
                    GUILayout.BeginVertical();
                    // A value missing from the choices shows the first choice selected, but
                    // nothing is written until the pick actually changes. The d button moves the
                    // pick to the default's index, which may be the same index and then writes
                    // nothing.
                    int cur = Math.Max(0, Array.IndexOf(c.choices, v));
                    int pick = GUILayout.SelectionGrid(cur, c.choices, 4, LabStyle.Tab);
                    GUILayout.EndVertical();
                    if (GUILayout.Button(new GUIContent("d", "back to today's: " + d), v != d ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20f), GUILayout.Height(18f)))
                    {
                        pick = Math.Max(0, Array.IndexOf(c.choices, d));
                    }
                    GUILayout.EndHorizontal();
                    if (pick != cur && pick >= 0 && pick < c.choices.Length)
                    {
                        Tune.TrySetText(c.p, c.choices[pick]);
                        Changed();
                    }
                    break;
                }
                case MoveTune.CtlKind.Color:
                {
                    Tune.TryGetText(c.p, out string v);
                    Def.TryGetText(c.p, out string d);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(new GUIContent(c.l, c.l + " as #rrggbb  (" + c.p + ")"), v != d ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(150f));
                    // The swatch is filled only on Repaint; a missing value is treated as black,
                    // and text that does not parse as a color draws nothing.
                    Rect sw = GUILayoutUtility.GetRect(26f, 20f, GUILayout.Width(26f), GUILayout.Height(20f));
                    if (Event.current.type == EventType.Repaint)
                    {
                        if (ColorUtility.TryParseHtmlString(v ?? "#000000", out Color col))
                        {
                            Color save = GUI.color;
                            GUI.color = col;
                            GUI.DrawTexture(sw, Texture2D.whiteTexture);
                            GUI.color = save;
                        }
                    }
                    string hexId = "mv:" + c.p;
                    bool hexFocused = GUI.GetNameOfFocusedControl() == hexId;
                    // While this field has focus it shows the draft from _hex, so text like "#1a"
                    // is kept even though the tune rejects it. Without focus it shows the tune's
                    // value.
                    if (!hexFocused || !_hex.TryGetValue(hexId, out string hexText))
                    {
                        hexText = v ?? "";
                    }
                    GUI.SetNextControlName(hexId);
                    string edited = GUILayout.TextField(hexText, LabStyle.Field, GUILayout.Width(84f));
                    if (edited != hexText)
                    {
                        _hex[hexId] = edited;
                        // The trimmed, lower-cased text is offered to the tune, and Changed runs
                        // only when TrySetText accepts it.
                        if (Tune.TrySetText(c.p, edited.Trim().ToLowerInvariant()))
                        {
                            Changed();
                        }
                    }
                    else if (!hexFocused)
                    {
                        // Once focus has left and the text is unchanged, the draft is dropped so
                        // the field follows the tune again.
                        _hex.Remove(hexId);
                    }
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button(new GUIContent("d", "back to today's: " + d), v != d ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20f), GUILayout.Height(18f)))
                    {
                        // Resets to the default and drops any draft, so the field shows the
                        // default at once.
                        Tune.TrySetText(c.p, d);
                        _hex.Remove(hexId);
                        Changed();
                    }
                    GUILayout.EndHorizontal();
                    break;
                }
            }
        }

        /// <summary>
        /// Teardown in order: a forced autosave while the state is still intact, the quit hook
        /// removed, the bench disposed with its errors swallowed, and the root object destroyed.
        /// </summary>
        public void Dispose()
        {
            Autosave(true);
            if (_quitHooked)
            {
                _quitHooked = false;
                Application.quitting -= OnQuit;
            }
            if (_bench != null)
            {
                try { _bench.Dispose(); } catch { }
                _bench = null;
            }
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root.gameObject);
            }
        }
    }
}
