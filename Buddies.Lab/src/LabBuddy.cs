/*
 * Drives the lab's buddy station: it owns the live Tune, Anim and Fx objects, hands those same
 * instances to the BuddyStage, the app view and every slider, and compares them against a baked
 * document and a working preset. Begin must run first; until it does, Stage is null and every
 * entry point returns early. Update is called each frame and runs the deferred rebuild, a dirty
 * check throttled to every 0.3 s, autosave, verb play and camera orbit. The Draw methods run in
 * OnGUI, and each edit calls Changed, which arms an undo step, an autosave and a debounced
 * rebuild. While SpeciesOn is set, the species viewer takes over the stage, toolbar and overlay,
 * and a background thread does the print forge; its report is picked up on the next Repaint.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Body.Print;
using Buddies.Cards;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Evolution;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Form;
using Buddies.Habitat.Live;
using Debug = UnityEngine.Debug;

namespace Buddies.Lab
{
    /// <summary>
    /// The lab's BUDDY tool: the tabs of the whole-buddy look and life, the phone's own body drawn live on the
    /// lab stage, the working preset and the baked tune, PREVIEW AS types, snapshot, reroll, verb play, the
    /// faces and acting library, and the species viewer with its PRINT button.
    /// </summary>
    internal sealed class LabBuddy : IPresetHost
    {
        /// <summary>the GALLERY proxy: the stage draws the grown buddies as the phone's species construction
        /// draws the hatched ones (founder grown, then its species look).</summary>
        internal bool GallerySpecies;

        /// <summary>the gallery's age (-1 = each buddy's own)</summary>
        internal float GalleryAge = -1f;

        internal const float SpeciesToolWidth = 1860f;

        /// <summary>
        /// Returns one BuddyLife per SeedList entry, in the same order: each seed is grown as a
        /// founder sim, given its first execution, and turned into a species look. A seed that
        /// throws still adds a null slot, so the list always stays index-aligned with the seed list
        /// handed to Stage.Build beside it.
        /// </summary>
        private List<BuddyLife> GalleryLives()
        {
            List<string> seeds = SeedList();
            List<BuddyLife> lives = new List<BuddyLife>(seeds.Count);
            for (int i = 0; i < seeds.Count; i++)
            {
                BuddyLife life = null;
                try
                {
                    // Founder pipeline for one seed: Founders.Build makes the founder, NewSim
                    // wraps it, and FirstExecution runs it once before the look is read off the
                    // result.
                    Buddies.Evolution.Organism.Sim founder = Buddies.Evolution.Organism.DiploidLife.FirstExecution(
                        Buddies.Evolution.Organism.DiploidLife.NewSim(Buddies.Evolution.Organism.Founders.Build(seeds[i], false,
                            true, true, true, true)));
                    life = SpeciesLook.FromSim(null, founder);
                    // GalleryAge below zero (the default -1) keeps each buddy's own age. Any value
                    // of 0 or more, such as 0.5, sets LifeF to 0.5 and Mass to AdultMass on every
                    // gallery buddy alike.
                    if (life != null && life.Detail != null && GalleryAge >= 0f)
                    {
                        life.Detail.LifeF = GalleryAge;
                        life.Detail.Mass = life.Detail.AdultMass;
                    }
                }
                catch (Exception ex)
                {
                    // A failing seed is only logged; its slot stays null and the loop goes on to
                    // the next seed.
                    Debug.LogWarning("[LAB] gallery species: " + LabText.Ascii(seeds[i]) + " -- " +
                                     LabText.Ascii(ex.Message));
                }
                lives.Add(life);
            }
            return lives;
        }

        /// <summary>the species capture walk's settle time before its first view (-1 = not walking)</summary>
        private float _spCapWait = -1f;

        /// <summary>
        /// The PRINT button in the species tool's own frame: ONE watertight solid of the selected grown figure at
        /// the PRINT tab's knobs, the figure and the printed solid shown in turn (SOLID / FIGURE), the STL written
        /// to StyleLab\prints when PROVEN. The engine runs off the frame.
        /// </summary>
        private void SpeciesPrintRow(Rect row, EvoFigure fig)
        {
            // the engine's answer, from the frame
            if (_spPrDone != null && Event.current.type == EventType.Repaint) SpeciesPrintFinish();
            // a changed figure (rebuild, other form) drops the old solid from view
            if ((object)fig != (object)_spPrFig && _spSolidOn) _spSolidOn = false;
            // Runs on every OnGUI event for the current figure, after the finished-forge pickup
            // and the changed-figure check above, so the solid or figure shown this event already
            // reflects both.
            SpeciesSolidShow(fig);
            // A forge counts as running while the thread reference is held; only
            // SpeciesPrintFinish clears it, on the Repaint after the worker has stored its report.
            bool forging = _spPrJob != null;
            Event ev = Event.current;
            // The P shortcut needs no keyboard focus (keyboardControl 0), so typing a P into a
            // text field never starts a forge. ev.Use keeps the key from reaching other controls.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.P && !forging && fig != null &&
                GUIUtility.keyboardControl == 0) { SpeciesPrintStart(fig); ev.Use(); }
            float x = row.x;
            // GUI.Button is evaluated first, so the button is drawn on every pass; a click made
            // while forging, or with no figure, is dropped.
            if (GUI.Button(new Rect(x, row.y, 86f, 26f), new GUIContent(forging ? "forging.." : "PRINT",
                    "P: forge this figure into ONE watertight piece (the PRINT tab's knobs), show the solid, write the STL to StyleLab\\prints when PROVEN"),
                    LabStyle.BtnPri) && !forging && fig != null) SpeciesPrintStart(fig);
            x += 90f;
            // The SOLID/FIGURE switch is offered only once the last report holds a result without
            // an error, because only then has SpeciesSolidMesh built a mesh.
            if (_spPrLast != null && _spPrLast.R != null && _spPrLast.R.Error == null)
            {
                if (GUI.Button(new Rect(x, row.y, 70f, 26f), _spSolidOn ? "FIGURE" : "SOLID", LabStyle.Btn))
                    _spSolidOn = !_spSolidOn && (object)fig == (object)_spPrFig;
                x += 74f;
            }
            // Status text: while forging it names the form and way; before any forge it says so;
            // after one it shows the report line without its log prefix, plus the STL file name
            // when one was written.
            string note = forging ? "forging " + _spPrForm + " " + _spPrWay + " ..." :
                (_spPrLast == null ? "PRINT: not forged yet" :
                    _spPrLast.Line(_spPrForm, _spPrWay).Replace("[EVO-PRINT] ", "") +
                    (_spPrStl.Length > 0 ? "  -> " + Path.GetFileName(_spPrStl) : ""));
            // The label takes whatever row width is left after the one or two buttons, so it
            // starts at x and ends at the row's right edge.
            GUI.Label(new Rect(x, row.y, row.width - (x - row.x), 26f), LabText.Ascii(note), LabStyle.Banner);
        }

        /// <summary>the walk's check is noted once: it forges at 0.25 mm detail at least, the PRINT button at the
        /// PRINT tab's own knobs</summary>
        private bool _spPrNoted;
        /// <summary>
        /// Tune, Anim and Fx are readonly because the stage, the view and the sliders hold these
        /// very instances; loads, undo and resets overwrite their fields in place and never swap
        /// the objects.
        /// </summary>
        internal readonly BuddyTune Tune = new BuddyTune();
        internal readonly BuddyAnim Anim = new BuddyAnim();
        internal readonly BuddyFx Fx = new BuddyFx();

        /// <summary>the buddies on the stage: comma separated founder seeds (up to 8)</summary>
        internal string Seeds = "aurora-7, ember-5, glacier-14, harbor-2";

        /// <summary>PREVIEW AS: draw under any type (never in the baked file); each type -1 = the buddy's own</summary>
        internal BuddyFigure.PreviewTypes Preview = BuddyFigure.PreviewTypes.None;

        /// <summary>the vale's always-alive motion (sway / head tilt & bob / breath / ear flicks / eye tremor) on the
        /// idle and sleep poses -- the ALIVE toggle in the tool bar (lab only, never baked).</summary>
        internal bool AliveMotion = true;

        /// <summary>a gesture's unbaked slider pass arrives every tick: rebuild only after it rests 250 ms</summary>
        public const float REBUILD_DELAY = 0.25f;
        /// <summary>
        /// The host app: camera, view, kit, world, preset disk and the status line that Say writes
        /// to.
        /// </summary>
        private readonly StyleLabApp _app;
        /// <summary>
        /// Created in Begin; null before that, and every per-frame and draw method checks it first.
        /// </summary>
        internal BuddyStage Stage;

        /// <summary>lab preview only: force every buddy's motes into this bucket (mood previews; never baked)</summary>
        internal string MotesBucket;

        /// <summary>
        /// The view-only copy of Fx with polish forced off; it exists only while the A/B switch is
        /// on.
        /// </summary>
        private BuddyFx _abFx;
        private bool _ab;
        /// <summary>
        /// Wall time of the last Stage.Build in milliseconds, shown in the header as "build N ms".
        /// </summary>
        private double _buildMs;

        /// <summary>
        /// Unscaled time at which Update should run the deferred rebuild; -1 means none is pending.
        /// </summary>
        private float _rebuildAt = -1f;

        /// <summary>
        /// True when the live body differs from the baked body; set by CheckDirty and by Load.
        /// </summary>
        private bool _dirtyBaked;
        /// <summary>
        /// True when the live body differs from the working preset's body, which is what "unsaved"
        /// shows.
        /// </summary>
        private bool _dirtyWorking;
        /// <summary>
        /// Earliest time for the next CheckDirty; Update moves it 0.3 s ahead each time it runs.
        /// </summary>
        private float _checkAt;

        /// <summary>
        /// Name of the working preset SAVE writes to; empty when nothing is saved yet.
        /// </summary>
        private string _workingName = "";
        /// <summary>
        /// Body string of the working preset as last loaded or saved; empty means anything counts
        /// as unsaved.
        /// </summary>
        private string _workingBody = "";
        /// <summary>
        /// Body string of the baked document read from disk; refreshed by RefreshBaked.
        /// </summary>
        private string _bakedBody = "";
        internal BuddyTuneFile Baked = new BuddyTuneFile();
        internal BakedState BakedSt = new BakedState { Kind = "buddy-tune" };
        /// <summary>
        /// Asks Update to recompute the dirty flags and tab counts at the next throttled tick.
        /// </summary>
        private bool _needCheck = true;

        /// <summary>
        /// Snapshot taken by BeginEdit when a gesture starts; the first Changed of that gesture
        /// moves it onto the undo stack.
        /// </summary>
        private string _snap;
        /// <summary>
        /// Undo stack of body snapshots, oldest first, capped at 64 by PushUndo.
        /// </summary>
        private readonly List<string> _undo = new List<string>();
        /// <summary>
        /// Time at which Update autosaves; -1 means no autosave is armed. Changed and Undo set it 3
        /// s ahead.
        /// </summary>
        private float _autosaveAt = -1f;
        /// <summary>
        /// Autosave document found at start that differs from the live tune; the restore row shows
        /// while it is set.
        /// </summary>
        private string _restoreJson;
        private string _restoreNote;

        /// <summary>
        /// True while a mouse button pressed inside the 3D view is held; orbit and pan read deltas
        /// only then.
        /// </summary>
        private bool _dragging;
        private Vector2 _lastPos;

        /// <summary>
        /// Index into ExprVerbs.ALL of the verb being played on the lab buddies; -1 when none.
        /// </summary>
        private int _verb = -1;
        /// <summary>
        /// Seconds since the verb started; DriveVerb derives the sample time from it.
        /// </summary>
        private double _verbT;
        /// <summary>
        /// Number of completed one-shot cycles, so the companion clip restarts once per replay.
        /// </summary>
        private int _verbCycle;
        /// <summary>
        /// Sample frame reused every tick, so verb play does not allocate per frame.
        /// </summary>
        private readonly ExprFrame _frame = new ExprFrame();
        /// <summary>
        /// Channel map filled from the frame each tick; the same dictionary instance is handed to
        /// every creature.
        /// </summary>
        private readonly Dictionary<string, double> _verbCh = new Dictionary<string, double>(16);

        internal LabPrint Print;

        // the panel's own state
        private bool _openFace = true;
        /// <summary>
        /// Fold states of the mood, clip and face-target sections inside the acting panel.
        /// </summary>
        private bool _openFaceMoods;
        private bool _openFaceClips;
        private bool _openFaceTargets;
        /// <summary>
        /// Case-insensitive substring filter for the face-target list; empty shows every face.
        /// </summary>
        private string _faceFilter = "";
        /// <summary>
        /// Clip group prefixes, collected once on the first open of the clips section and kept
        /// afterwards.
        /// </summary>
        private readonly List<string> _prefixes = new List<string>();
        /// <summary>
        /// Open state per clip prefix; a prefix missing from the map counts as closed.
        /// </summary>
        private readonly Dictionary<string, bool> _openPrefix = new Dictionary<string, bool>();
        private const float LabelW = 150f;
        /// <summary>
        /// Index into BuddyLabSchema.TABS of the tab on show.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Open state per entry of BuddyLabSchema.GROUPS, by the same index; InitOpen opens the
        /// first group of each tab.
        /// </summary>
        private readonly bool[] _open = InitOpen();
        private bool _openGain = true;
        private bool _openIdleW;
        private bool _openPreview = true;
        private Vector2 _scroll;
        /// <summary>
        /// Per-tab count of values away from the code defaults, recomputed by CountTabs; a count
        /// above zero puts a star on the tab.
        /// </summary>
        private readonly int[] _tabChanged = new int[BuddyLabSchema.TABS.Length];
        private string _saveName = "";
        /// <summary>
        /// Which reset button is armed, as "TAB:baked" or "TAB:defaults"; the second click must
        /// land before _confirmUntil.
        /// </summary>
        private string _confirmReset;
        private float _confirmUntil;
        private static GUIStyle _green;

        /// <summary>
        /// Word pool for REROLL; each new seed is one of these words, a dash and a number from 1 to
        /// 99.
        /// </summary>
        private static readonly string[] WORDS = {
            "aurora", "ember", "glacier", "harbor", "comet", "willow", "cinder", "lumen", "moss", "quartz", "nebula",
            "pebble", "tidal", "saffron", "cobalt", "fable", "ripple", "thorn", "velvet", "zephyr", "orbit", "maple",
            "static", "delta"
        };
        /// <summary>
        /// Positions of the cross-eyes and heart effects in the verb FX table; -1 when the name is
        /// absent, and DriveVerb then sends 0 for that effect.
        /// </summary>
        private static readonly int FX_XEYES = Array.IndexOf(ExprVerbs.FX, "xeyes");
        private static readonly int FX_HEART = Array.IndexOf(ExprVerbs.FX, "heart");
        /// <summary>
        /// Display names indexed by the BodySpec type numbers; Nm turns an index outside the array
        /// into "?".
        /// </summary>
        internal static readonly string[] HORN = { "no horns", "curved horns", "straight horns", "spiral horn" };
        internal static readonly string[] EAR = { "pointy ears", "wide ears", "bunny ears", "round ears", "no ears" };
        internal static readonly string[] PUPIL = { "round pupils", "slit pupils", "wide pupils" };
        /// <summary>
        /// Code-default instances, never edited; the changed-counts, default markers and "d"
        /// buttons compare against them.
        /// </summary>
        private static readonly BuddyTune DefTune = new BuddyTune();
        private static readonly BuddyAnim DefAnim = new BuddyAnim();
        private static readonly BuddyFx DefFx = new BuddyFx();

        public LabBuddy(StyleLabApp app)
        {
            _app = app;
        }

        #region IPresetHost  (the lab disk: the preset document)

        /// <summary>
        /// Preset kind; it also chooses the preset file path in Restore.
        /// </summary>
        public string Kind { get { return "buddy-tune"; } }
        public string Title { get { return "BUDDY LOOK"; } }
        public string WorkingName { get { return _workingName; } }
        /// <summary>
        /// Both flags are as of the last CheckDirty, so they can trail an edit by up to the 0.3 s
        /// check interval.
        /// </summary>
        public bool Unsaved { get { return _dirtyWorking; } }
        public bool ChangedVsBaked { get { return _dirtyBaked; } }

        /// <summary>
        /// Builds a version 4 document from Clone() results of the live objects; Sanitize runs on
        /// that document object, not on Tune, Anim and Fx themselves. A null name is written as "".
        /// </summary>
        public string Serialize(string name)
        {
            BuddyTuneFile f = new BuddyTuneFile { v = 4 };
            f.name = name ?? "";
            f.form = Tune.Clone();
            f.anim = Anim.Clone();
            f.fx = Fx.Clone();
            f.Sanitize();
            return f.ToJson();
        }

        /// <summary>
        /// Validation only: returns null when the JSON parses as a buddy tune, otherwise the
        /// parser's message. Nothing is applied.
        /// </summary>
        public string Check(string json)
        {
            try
            {
                BuddyTuneFile.FromJson(json, new BuddyTune(), new BuddyAnim());
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>the disk hands over a document: applied LIKE THE BAKED ONE IS -- no lab-only field
        /// switches that differ from the game (one tested path, so the lab's preview is the phone's).</summary>
        public bool Load(string json, string name, out string why)
        {
            why = null;
            BuddyTuneFile f;
            // A document that does not parse returns false with the reason, and the live tune,
            // undo stack and names stay as they were.
            try { f = BuddyTuneFile.FromJson(json, new BuddyTune(), new BuddyAnim()); }
            catch (Exception e) { why = "not a buddy tune: " + e.Message; return false; }
            // The pre-load state goes on the undo stack first, so UNDO steps back across a load.
            PushUndo(Snapshot());
            Apply(f.form, f.anim, f.fx);
            _workingName = name ?? "";
            // The working body comes from the document itself, so a fresh load is never "unsaved";
            // the baked comparison is worked out right away instead of waiting for the throttled
            // check.
            _workingBody = Body(f.form, f.anim, f.fx);
            _dirtyWorking = false;
            _dirtyBaked = _workingBody != _bakedBody;
            // Rebuild(false) keeps the camera where it is; only BUILD, REROLL and Begin reframe.
            Rebuild(false);
            return true;
        }

        /// <summary>
        /// Called after the disk has written json under name. The written document is parsed again
        /// to get the working body; if it reads back to a different body than the live tune, the
        /// written values are applied and rebuilt, so the stage shows what the file holds.
        /// </summary>
        public void Saved(string name, string json)
        {
            _workingName = name;
            try
            {
                BuddyTuneFile f = BuddyTuneFile.FromJson(json, new BuddyTune(), new BuddyAnim());
                _workingBody = Body(f.form, f.anim, f.fx);
                if (Body(Tune, Anim, Fx) != _workingBody)
                {
                    Apply(f.form, f.anim, f.fx);
                    Rebuild(false);
                }
            }
            catch { _workingBody = Body(Tune, Anim, Fx); }
            _dirtyWorking = false;
            // A saved tune needs no recovery, so the autosave file is removed; a failed delete is
            // ignored.
            try { File.Delete(AutosavePath); } catch { }
            _restoreJson = null;
            _needCheck = true;
        }

        /// <summary>
        /// A deleted preset that is the working one leaves the tune with no working preset: empty
        /// body and name, so the header shows it as unsaved and SAVE asks for a name.
        /// </summary>
        public void Forget(string name)
        {
            if (_workingName != name) return;
            _workingName = "";
            _workingBody = "";
            _dirtyWorking = true;
            _needCheck = true;
        }

        #endregion
        #region Live + build

        /// <summary>
        /// Start-up order matters: the baked document is read and applied into the live objects
        /// before the stage is made, because the stage receives those same instances. The stage is
        /// framed by Rebuild(true), and the autosave check runs last so it compares against the
        /// state just applied.
        /// </summary>
        internal void Begin()
        {
            RefreshBaked();
            Apply(Baked.form, Baked.anim, Baked.fx);
            // The working preset starts as the baked one when the baked read is Ok, with its body
            // as the working body, so a clean start shows neither "unsaved" nor "changed vs
            // BAKED".
            _workingName = BakedSt.Ok ? BakedSt.Name : "";
            _workingBody = _bakedBody;
            Stage = new BuddyStage(_app.Kit, _app.World) { Tune = Tune, Anim = Anim, Fx = Fx };
            Print = new LabPrint(_app, this);
            _app.View.Fx = Fx;
            Rebuild(true);
            if (BakedSt.Problem != null)
                _app.Say("the game's baked buddy tune has a PROBLEM (" + BakedSt.Problem +
                         ") -- the lab starts from the code defaults", true);
            else if (BakedSt.Ok)
                _app.Say("loaded the game's baked buddy tune '" + BakedSt.Name + "' (read from disk)", false);
            else
                _app.Say("nothing baked yet -- the lab starts from the code defaults (today's look)", false);
            CheckAutosave();
        }

        /// <summary>
        /// Reads the baked document and its state from disk and keeps its body string; the next
        /// throttled check then re-evaluates the dirty flags.
        /// </summary>
        internal void RefreshBaked()
        {
            BakedState st;
            Baked = LabDisk.BakedTune(out st);
            BakedSt = st;
            _bakedBody = Body(Baked.form, Baked.anim, Baked.fx);
            _needCheck = true;
        }

        /// <summary>
        /// Splits Seeds on commas, trims each part, and keeps the first 8 distinct non-empty ones.
        /// Example: " ember-5,,ember-5 , moss-1" gives [ember-5, moss-1]. An empty or null Seeds
        /// gives the single seed "aurora-7", so the stage always has a buddy.
        /// </summary>
        internal List<string> SeedList()
        {
            List<string> list = new List<string>();
            foreach (string part in (Seeds ?? "").Split(','))
            {
                string t = part.Trim();
                if (t.Length > 0 && list.Count < 8 && !list.Contains(t)) list.Add(t);
            }
            if (list.Count == 0) list.Add("aurora-7");
            return list;
        }

        /// <summary>
        /// Pushes the lab-only view settings onto the stage, then builds it. The pending rebuild is
        /// cleared first, and lights and background are set before the build for the current night
        /// state and shade.
        /// </summary>
        internal void Rebuild(bool frame)
        {
            if (Stage == null) return;
            _rebuildAt = -1f;
            BuddyLook.SetLights(Stage.Night, true, Tune.shade);
            _app.View.SetBackground(BuddyStage.Background(Stage.Night));
            Stage.Preview = Preview;
            Stage.MotesBucket = MotesBucket;
            Stage.MotesPreview = true;
            Stage.LifeMotion = AliveMotion;

            // the body tune's acting switch wears the body through the game's engine; off drops the actors at once
            Stage.Actors = Anim.face == null || Anim.face.on;

            // Keeps the A/B copy in step with Fx before the build reads it.
            RefreshAB();
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // the GALLERY proxy the phone's species construction draws
                if (GallerySpecies) Stage.Build(SeedList(), GalleryLives());
                else Stage.Build(SeedList());
                // frame = true refits the camera on the new buddies; Rebuild(false) keeps the
                // user's view.
                if (frame) Stage.FrameAll();
            }
            catch (Exception e)
            {
                // A build error is shown and logged, not thrown; _buildMs below is still set, from
                // this failed attempt.
                _app.Say("BUILD ERROR: " + e.Message, true);
                Debug.LogError("[LAB] " + LabText.Ascii(e.ToString()));
            }
            _buildMs = sw.Elapsed.TotalMilliseconds;
            // a body rebuild shows the stage's buddies again -- hide them while the species tool holds the frame
            if (SpeciesOn) SpeciesHideStage();
            if (Print != null) Print.Invalidate(0.8f);   // the solid follows the figure (the forge is the click's)
        }

        /// <summary>
        /// Every control edit lands here. The first call after BeginEdit pushes that gesture's
        /// snapshot, and later ticks of the same drag find _snap null, so one drag is one undo
        /// step. Each call moves the autosave to 3 s after the last edit and, when a rebuild is
        /// needed, the rebuild to REBUILD_DELAY after it; a slider drag therefore rebuilds once,
        /// 0.25 s after it rests.
        /// </summary>
        internal void Changed(bool rebuild)
        {
            if (_snap != null) { PushUndo(_snap); _snap = null; }   // one undo step for a whole gesture
            _needCheck = true;
            _autosaveAt = Time.unscaledTime + 3f;
            if (rebuild) _rebuildAt = Time.unscaledTime + REBUILD_DELAY;
            RefreshAB();
        }

        /// <summary>
        /// True while a deferred rebuild is armed; the overlay then shows "rebuilding ...".
        /// </summary>
        internal bool RebuildPending { get { return _rebuildAt > 0f; } }
        internal double BuildMs { get { return _buildMs; } }

        /// <summary>
        /// The species figure and summon go first, then the print view, then the stage that parents
        /// them.
        /// </summary>
        internal void Dispose()
        {
            SpeciesDispose();
            if (Print != null) Print.Dispose();
            if (Stage != null) Stage.Dispose();
        }

        #endregion
        #region Per-frame (the tab timer ticks -- after the panel's own input, so slider writes show this frame)

        /// <summary>
        /// The deferred rebuild, dirty check and autosave run even when the tab is hidden; the rest
        /// (lights, verbs, stepping, orbit, camera) runs only for the active tab. input says
        /// whether the mouse may orbit this frame.
        /// </summary>
        internal void Update(float dt, bool active, bool input)
        {
            if (Stage == null) return;
            float now = Time.unscaledTime;
            // The deferred rebuild fires on the first frame at or past its deadline; Rebuild sets
            // _rebuildAt back to -1.
            if (_rebuildAt > 0f && now >= _rebuildAt) Rebuild(false);
            // The check runs at most every 0.3 s; _needCheck is cleared here and set again by
            // edits, loads and saves.
            if (_needCheck && now >= _checkAt) { _checkAt = now + 0.3f; _needCheck = false; CheckDirty(); }
            if (_autosaveAt > 0f && now >= _autosaveAt) { _autosaveAt = -1f; Autosave(false); }
            if (!active) return;   // a hidden tab does not move its lab stage

            // Lights are set again on every active frame with the current night state and shade,
            // not only at rebuild.
            BuddyLook.SetLights(Stage.Night, true, Tune.shade);

            // launch modifiers: the capture plan walks, or one named species enters the viewer
            SpeciesArgs(dt);

            // the species viewer owns the stage while it is on -- the buddy viewer is unchanged under it
            if (SpeciesOn) { SpeciesFrame(dt, input); return; }

            // the verb-play test rides the frame: each buddy gets the verb's own channels and eye region
            if (_verb >= 0) DriveVerb(dt);
            // The stage steps after DriveVerb, so the channels written this frame act in this
            // step.
            Stage.Step(dt);
            if (input) Orbit();
            // The print view updates only while its tab is on show in the buddy station.
            if (Print != null) Print.Update(active && PrintOn);
            // The camera is placed last, after Orbit has changed the angles, target or radius.
            Stage.PlaceCamera(_app.Cam);
        }

        /// <summary>
        /// The print view counts as on only when the print view exists, the PRINT tab is selected
        /// and the app's station is the buddy one.
        /// </summary>
        internal bool PrintOn { get { return Print != null && BuddyLabSchema.TABS[_tab] == "PRINT" && _app.Current == StyleLabApp.Station.Buddy; } }

        /// <summary>
        /// Mouse orbit for the lab stage: left-drag rotates, right- or middle-drag pans, and the
        /// wheel zooms. A drag may start only inside the view rectangle, but goes on outside it
        /// until every button is up.
        /// </summary>
        private void Orbit()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            Vector2 pos = mouse.position.ReadValue();
            // The Input System reports the mouse from the bottom left, while ViewPx is in GUI
            // space from the top left, so y is flipped before the test.
            bool inView = _app.ViewPx.Contains(new Vector2(pos.x, Screen.height - pos.y));   // y flipped
            bool pressed = mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame ||
                           mouse.middleButton.wasPressedThisFrame;
            // A drag starts only when no control has keyboard focus. The next line then clears
            // focus, so the first click in the view while a slider is focused only takes focus off
            // it and starts no drag.
            if (pressed && inView && GUIUtility.keyboardControl == 0) { _dragging = true; _lastPos = pos; }
            if (pressed && inView) GUIUtility.keyboardControl = 0;   // clicking the 3D view takes focus off a slider
            if (!mouse.leftButton.isPressed && !mouse.rightButton.isPressed && !mouse.middleButton.isPressed)
                _dragging = false;
            // _lastPos is updated on every frame, so the first dragged frame gives a zero delta
            // instead of a jump from an old position.
            Vector2 delta = _dragging ? pos - _lastPos : Vector2.zero;
            _lastPos = pos;
            if (_dragging && mouse.leftButton.isPressed)
            {
                // Rotation: 100 px across turns theta by 1 rad; 100 px up or down moves phi by 0.8
                // rad, held between 0.15 and pi - 0.15 so the camera never reaches the poles.
                Stage.CamTheta -= delta.x * 0.010f;
                Stage.CamPhi = Mathf.Clamp(Stage.CamPhi + delta.y * 0.008f, 0.15f, Mathf.PI - 0.15f);
            }
            else if (_dragging && (mouse.rightButton.isPressed || mouse.middleButton.isPressed))
            {
                // Pan speed scales with the radius: at radius 10, a 100 px drag moves the target
                // 1.6 units along the camera's right or up axis.
                float s = Stage.CamRadius * 0.0016f;
                Vector3 pan = (-_app.Cam.transform.right * delta.x - _app.Cam.transform.up * delta.y) * s;
                Stage.CamTarget -= pan;
            }
            float scroll = mouse.scroll.ReadValue().y;
            if (inView && Mathf.Abs(scroll) > 0.01f)
                Stage.CamRadius = Mathf.Clamp(Stage.CamRadius * (scroll < 0f ? 1.12f : 1f / 1.12f), 1.5f, 40f);
        }

        #endregion
        #region Baked state + history

        /// <summary>
        /// The dirty flags are plain string compares of the three-part body against the baked and
        /// working bodies; the per-tab counts are refreshed in the same pass.
        /// </summary>
        private void CheckDirty()
        {
            string body = Body(Tune, Anim, Fx);
            _dirtyBaked = body != _bakedBody;
            _dirtyWorking = body != _workingBody;
            CountTabs();
        }

        /// <summary>
        /// A/B is view only: on, the stage and the view get a copy of Fx with polish off; off, they
        /// get the real Fx back. Tune, Anim and Fx are never changed, so saving and baking do not
        /// see the switch.
        /// </summary>
        private void SetAB(bool on)
        {
            _ab = on;
            if (on)
            {
                _abFx = Fx.Clone();
                _abFx.polish = false;             // the HTML lab's look: no bloom, no contact shadow
                Stage.Fx = _abFx;
                _app.View.Fx = _abFx;
            }
            else
            {
                Stage.Fx = Fx;
                _app.View.Fx = Fx;
                _abFx = null;
            }
        }

        /// <summary>
        /// While A/B is on, edits to Fx are copied into the A/B copy through a JSON round trip, and
        /// polish is forced off again each time, so the view follows every other FX knob.
        /// </summary>
        private void RefreshAB()
        {
            if (!_ab || _abFx == null) return;
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(Fx), _abFx);
            _abFx.polish = false;
        }

        /// <summary>
        /// The body is the three objects' JsonUtility text joined by newlines. It serves as the
        /// equality key for the dirty checks and as the undo and autosave snapshot; JsonUtility
        /// without pretty print writes one line per object, which keeps the three parts apart.
        /// </summary>
        private static string Body(BuddyTune t, BuddyAnim a, BuddyFx f)
        {
            return JsonUtility.ToJson(t) + "\n" + JsonUtility.ToJson(a) + "\n" + JsonUtility.ToJson(f);
        }

        private string Snapshot() { return Body(Tune, Anim, Fx); }

        /// <summary>
        /// Copies the given objects' fields into the live ones through JSON, because the stage and
        /// sliders hold the live instances. ForgetEdits makes the text fields read the new values,
        /// and the A/B copy follows.
        /// </summary>
        private void Apply(BuddyTune t, BuddyAnim a, BuddyFx f)
        {
            // overwrite in place (the host and every slider hold these very objects)
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(t), Tune);
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(a), Anim);
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(f), Fx);
            LabGui.ForgetEdits();
            _needCheck = true;
            RefreshAB();
        }

        /// <summary>
        /// Reverses Body: a string that does not split into exactly three parts is ignored and
        /// leaves the tune unchanged.
        /// </summary>
        private void ApplySnapshot(string s)
        {
            string[] p = s.Split('\n');
            if (p.Length != 3) return;
            JsonUtility.FromJsonOverwrite(p[0], Tune);
            JsonUtility.FromJsonOverwrite(p[1], Anim);
            JsonUtility.FromJsonOverwrite(p[2], Fx);
            LabGui.ForgetEdits();
            _needCheck = true;
            RefreshAB();
        }

        /// <summary>
        /// Empty snapshots and one equal to the top of the stack are dropped, so repeated BeginEdit
        /// calls without a change add nothing. The 65th entry evicts the oldest.
        /// </summary>
        private void PushUndo(string s)
        {
            if (string.IsNullOrEmpty(s) || (_undo.Count > 0 && _undo[_undo.Count - 1] == s)) return;
            _undo.Add(s);
            if (_undo.Count > 64) _undo.RemoveAt(0);
        }

        /// <summary>
        /// DrawPanel calls this on each mouse-down in the panel and on each key-down; the snapshot
        /// becomes an undo step only if a Changed follows.
        /// </summary>
        internal void BeginEdit() { _snap = Snapshot(); }
        internal int UndoCount { get { return _undo.Count; } }

        /// <summary>
        /// Pops the newest snapshot and applies it, then rebuilds at once. _snap is cleared so an
        /// open gesture cannot push its earlier snapshot again, and the autosave is re-armed. There
        /// is no redo: the popped state is not kept.
        /// </summary>
        internal void Undo()
        {
            if (_undo.Count == 0) { _app.Say("nothing to undo", false); return; }
            string s = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            ApplySnapshot(s);
            _snap = null;
            Rebuild(false);
            _autosaveAt = Time.unscaledTime + 3f;
            _app.Say("undone (" + _undo.Count + " more steps)", false);
        }

        /// <summary>a tab's reset buttons, one routine (two-click confirmations at the buttons):
        /// every control on the tab comes from the source document, the EXPRESSION tab's vectors and the
        /// code-only Polish switch included. UNDO restores the tab's values as a whole.</summary>
        internal void ResetTab(string tab, BuddyTuneFile src, string what)
        {
            // The whole pre-reset state is one undo step, so UNDO brings back every control on the
            // tab together.
            PushUndo(Snapshot());
            bool rebuild = false;
            int n = 0;
            // For each schema group on this tab, each control is copied from the source only when
            // both sides can be read and the values differ; n counts those, and a copied control
            // that needs a rebuild asks for one.
            foreach (BuddyLabSchema.Sellenor g in BuddyLabSchema.GROUPS)
            {
                if (g.tab != tab) continue;
                object target = Root(g.root);
                // Root numbers: 0 is the form (Tune), 1 the anim, anything else the fx.
                object source = g.root == 0 ? (object)src.form : (g.root == 1 ? (object)src.anim : (object)src.fx);
                foreach (BuddyLabSchema.Ctl c in g.c)
                {
                    float want, have;
                    if (BuddyLabSchema.TryGet(source, c.p, out want) && BuddyLabSchema.TryGet(target, c.p, out have) && want != have)
                    {
                        BuddyLabSchema.TrySet(target, c.p, want);
                        n++;
                        if (c.rebuild) rebuild = true;
                    }
                }
            }
            // The expression arrays are not schema controls and are copied whole. Clone gives the
            // live Anim its own arrays, so later slider writes do not reach the source document.
            // They do not add to n.
            if (tab == "EXPRESSION")
            {
                Anim.expr.gain = (float[])src.anim.expr.gain.Clone();
                Anim.expr.idleW = (float[])src.anim.expr.idleW.Clone();
            }
            // Polish is a code-only switch outside the schema, so the FX tab resets it here and
            // counts it as one change.
            if (tab == "FX" && Fx.polish != src.fx.polish) { Fx.polish = src.fx.polish; n++; }
            LabGui.ForgetEdits();                       // the fields re-sync from the new values
            _snap = null;                               // the reset's own snapshot is the edit
            // Changed(false) arms the dirty check and autosave; a needed rebuild runs now rather
            // than after the debounce.
            Changed(false);
            if (rebuild) Rebuild(false);
            _app.Say(tab + " reset to " + what + " (" + n + " controls changed) -- UNDO brings it back", false);
        }

        /// <summary>
        /// Maps a group's root number to the live object the schema paths are read from and written
        /// to.
        /// </summary>
        internal object Root(int root)
        {
            return root == 0 ? (object)Tune : (root == 1 ? (object)Anim : (object)Fx);
        }

        /// <summary>
        /// The same mapping onto the never-edited default instances.
        /// </summary>
        private static object DefRoot(int root)
        {
            return root == 0 ? (object)DefTune : (root == 1 ? (object)DefAnim : (object)DefFx);
        }

        private static string AutosavePath { get { return Path.Combine(LabPaths.Autosave, "buddy-tune.json"); } }

        /// <summary>
        /// Writes the live tune to the autosave file under the working name. Outside of quitting it
        /// needs the unsaved flag; in every case it needs the live body to differ from the working
        /// body, so a tune that is back at its preset writes nothing. Failures are logged and not
        /// thrown.
        /// </summary>
        internal void Autosave(bool quitting)
        {
            if (Stage == null) return;
            if (!_dirtyWorking && !quitting) return;
            if (Body(Tune, Anim, Fx) == _workingBody) return;   // back at the working preset: nothing live
            try
            {
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(AutosavePath, LabDisk.Utf8.GetBytes(Serialize(_workingName)));
            }
            catch (Exception e) { Debug.LogWarning("[LAB] autosave failed: " + LabText.Ascii(e.Message)); }
        }

        /// <summary>
        /// Offers recovery at start: an autosave that parses and differs from the freshly applied
        /// tune sets the restore document and a note with the file's write time to the minute and
        /// the preset name it was on. A missing, unreadable or equal file offers nothing.
        /// </summary>
        private void CheckAutosave()
        {
            try
            {
                if (!File.Exists(AutosavePath)) return;
                string body = LabDisk.Decode(File.ReadAllBytes(AutosavePath));
                BuddyTuneFile f = BuddyTuneFile.FromJson(body, new BuddyTune(), new BuddyAnim());
                if (Body(f.form, f.anim, f.fx) == Body(Tune, Anim, Fx)) return;   // it loaded back the same
                _restoreJson = body;
                _restoreNote = "unsaved work from " + File.GetLastWriteTime(AutosavePath).ToString("yyyy-MM-dd HH:mm") +
                               (f.name.Length > 0 ? " (on '" + f.name + "')" : "");
            }
            catch { }
        }

        /// <summary>
        /// Null unless a restore document is waiting; the header shows the restore row only then.
        /// </summary>
        internal string RestoreNote { get { return _restoreJson == null ? null : _restoreNote; } }

        /// <summary>
        /// Loads the autosave through Load (one undo step, the usual apply path), then puts the
        /// tune back on the preset it came from. The working body becomes that preset file's body
        /// when the file exists, the working body held before the restore when the name is
        /// unchanged or the file will not parse, and empty otherwise. The autosave file stays on
        /// disk until a SAVE or DISCARD removes it.
        /// </summary>
        internal void Restore()
        {
            if (_restoreJson == null) return;
            string name, order;
            // Only the name field of the autosave document is used here; the order value is read
            // and not used.
            LabDisk.Fields(_restoreJson, out name, out order);
            string why;
            string saveHere = _workingName;
            string bakedHere = _workingBody;
            string restoredName = name;
            if (Load(_restoreJson, name, out why))
            {
                // the recovered work stays on its preset: SAVE keeps writing there, dirty against that
                // preset's own body. A deleted preset restores dirty-against-nothing.
                _workingName = restoredName;
                string file = restoredName.Length > 0 ? LabPaths.PresetFile(Kind, restoredName) : null;
                if (file != null && File.Exists(file))
                {
                    try
                    {
                        BuddyTuneFile f2 = BuddyTuneFile.FromJson(LabDisk.Decode(File.ReadAllBytes(file)), new BuddyTune(), new BuddyAnim());
                        _workingBody = Body(f2.form, f2.anim, f2.fx);
                    }
                    catch { _workingBody = bakedHere; }
                }
                else if (restoredName == saveHere) _workingBody = bakedHere;
                else _workingBody = "";
                _needCheck = true;
                _app.Say("restored " + _restoreNote + " -- SAVE it to keep it", false);
            }
            else _app.Say("restore failed: " + why, true);
            // The offer ends after one try, whether it succeeded or failed.
            _restoreJson = null;
        }

        /// <summary>
        /// Discards the offer and deletes the autosave file; a failed delete is ignored.
        /// </summary>
        internal void DropRestore()
        {
            _restoreJson = null;
            try { File.Delete(AutosavePath); } catch { }
        }

        #endregion
        #region Verb play

        internal int PlayingVerb { get { return _verb; } }

        /// <summary>
        /// Acts as a toggle: the verb already playing, or an index outside ExprVerbs.ALL, stops
        /// play. A new verb restarts the clock and cycle count and starts its companion clip.
        /// </summary>
        internal void PlayVerb(int v)
        {
            if (v == _verb || v < 0 || v >= ExprVerbs.ALL.Length) { StopVerb(); _app.Say("verb stopped", false); return; }
            _verb = v;
            _verbT = 0;
            _verbCycle = 0;
            PlayCompanion(v);
            // the verb rides over a calm body: any other pose is set back to idle
            if (Stage.Pose != "idle" && Stage.Pose != "sleep") Stage.Pose = "idle";
            _app.Say("playing '" + ExprVerbs.ALL[v].Name + "' on the lab buddies (strength = all verbs x this verb's slider)", false);
        }

        /// <summary>
        /// Clears each creature's verb channels, cross-eyes and heart effect, and stops the actors'
        /// marker slot, where the companion clips play. _verb is cleared even before the stage
        /// exists.
        /// </summary>
        private void StopVerb()
        {
            _verb = -1;
            if (Stage == null) return;
            foreach (BuddyStage.Creature c in Stage.Creatures)
            {
                c.VerbCh = null;
                c.XEyes = 0;
                if (c.Fig != null) c.Fig.HeartFx = 0f;
                if (c.Actor != null) c.Actor.Player.Stop(ActSlot.Markers, 0.15f);
            }
        }

        /// <summary>
        /// Turns the verb clock into a sample time, samples the verb, scales it by the strength
        /// sliders, and hands the result to every creature on the stage.
        /// </summary>
        private void DriveVerb(float dt)
        {
            ExprVerbs.Verb v = ExprVerbs.ALL[_verb];
            _verbT += dt;
            // The duration is floored at 0.05 s so a verb with no length cannot divide by zero.
            double loopDur = Math.Max(0.05, v.Dur);
            double t;
            // A looping verb's t grows without bound: 1.0 per duration passed.
            if (v.Loop) t = _verbT / loopDur;
            else
            {
                // One-shot: a cycle is the duration plus a 0.7 s rest, and t holds at 1 during the
                // rest. Example with Dur 1.0: at 1.4 s, t = min(1, 1.4) = 1 (resting); at 2.0 s,
                // 2.0 % 1.7 = 0.3, so t = 0.3 in cycle 1, and the companion clip is played again.
                double cycle = loopDur + 0.7;                 // the one-shot rests, then plays through again
                t = Math.Min(1.0, (_verbT % cycle) / loopDur);
                int c = (int)(_verbT / cycle);
                if (c != _verbCycle) { _verbCycle = c; PlayCompanion(_verb); }   // the paired clip restarts too
            }
            // When Sample returns false, nothing is written this frame and the creatures keep the
            // channels they already hold.
            if (!Expr.Sample(v, t, _frame)) return;          // a pose verb: the lab's pose button drives that

            // One factor scales every channel and effect. Example: amount 0.8 and this verb's
            // slider 1.5 multiply each channel, the cross-eyes and the heart by 1.2.
            double gain = Anim.expr.amount * Anim.expr.Gain(_verb);   // the EXPRESSION tab's controls
            for (int i = 0; i < _frame.Ch.Length; i++) _frame.Ch[i] *= gain;
            double xeyes = FX_XEYES >= 0 ? _frame.Fx[FX_XEYES] * gain : 0;
            double heart = FX_HEART >= 0 ? _frame.Fx[FX_HEART] * gain : 0;
            // The same dictionary, refilled each tick, is handed to every creature, so all the lab
            // buddies play the same values.
            _frame.ToVerbCh(_verbCh);
            foreach (BuddyStage.Creature cr in Stage.Creatures)
            {
                cr.VerbCh = _verbCh;                         // keys are the buddy figure's own marker names
                cr.XEyes = xeyes;
                if (cr.Fig != null) cr.Fig.HeartFx = (float)heart;
            }
        }

        #endregion
        #region Tool bar (snapshot, reroll, pose, view)

        /// <summary>
        /// Draws the buddy toolbar (seeds, build, reroll, judge sheet, snapshot, species toggle,
        /// pose, night, view presets); the species viewer's toolbar replaces it while SpeciesOn is
        /// set.
        /// </summary>
        internal void DrawTool(Rect r)
        {
            if (Stage == null) return;
            if (SpeciesOn) { DrawSpeciesTool(r); return; }
            // Enter in the seeds box builds the stage
            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                if (GUI.GetNameOfFocusedControl() == "lab-seeds")
                {
                    GUIUtility.keyboardControl = 0;
                    Rebuild(true);
                    ev.Use();
                    LabGui.Relayout();
                }
            }
            GUILayout.BeginArea(new Rect(r.x + 10f, r.y + 5f, r.width - 20f, r.height - 8f));
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("SEEDS", "the buddies to draw, comma separated (a seed is used exactly as typed; up to 8)"), LabStyle.Head, GUILayout.Width(58f));
            GUI.SetNextControlName("lab-seeds");
            // The seeds text is stored as typed on every change; nothing is built until BUILD or
            // Enter.
            Seeds = GUILayout.TextField(Seeds, LabStyle.Field, GUILayout.MinWidth(220f), GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            if (GUILayout.Button(new GUIContent("BUILD", "draw these seeds (Enter in the box does the same)"), LabStyle.BtnPri, GUILayout.Width(70f), GUILayout.Height(26f)))
            {
                GUIUtility.keyboardControl = 0;
                Rebuild(true);
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("REROLL", "four new seeds (a new seed, never a changed derivation)"), LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(26f)))
            {
                Reroll();
                LabGui.Relayout();
            }
            GUILayout.Space(14f);
            // The judge sheet button toggles the app's compare run: close it when showing,
            // otherwise run it.
            if (GUILayout.Button(new GUIContent("JUDGE SHEET", "COMPARE: these seeds with the BAKED preset beside the WORKING tune -- front + 3/4, day + night -- saved as a PNG"),
                    _app.Compare.Showing ? LabStyle.BtnOn : LabStyle.BtnPri, GUILayout.Width(118f), GUILayout.Height(26f)))
            {
                if (_app.Compare.Showing) _app.Compare.Close();
                else _app.Compare.Run();
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("SNAPSHOT", "save the 3D view as a PNG in StyleLab\\snapshots"), LabStyle.Btn, GUILayout.Width(96f), GUILayout.Height(26f)))
                Snapshot3D();
            if (GUILayout.Button(new GUIContent("SPECIES", "B19 E4: view the new species' grown bodies (all eight forms, every angle, sculpted vs projected parts) " +
                    "-- the buddy viewer stays as it is"), LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(26f)))
                ToggleSpecies();
            GUILayout.EndHorizontal();

            GUILayout.Space(3f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("POSE", LabStyle.Head, GUILayout.Width(44f));
            // Picking a pose other than idle or sleep stops verb play, because PlayVerb only plays
            // over those two poses.
            foreach (string p in BuddyLabSchema.POSES)
            {
                if (LabGui.Pick(Stage.Pose == p, p, GUILayout.Width(56f), GUILayout.Height(26f)))
                {
                    Stage.Pose = p;
                    if (p != "idle" && p != "sleep") StopVerb();   // a verb would fight a walking / flinching body
                    LabGui.Relayout();
                }
            }
            GUILayout.Space(10f);
            // NIGHT needs a rebuild, because the lights and background are set in Rebuild from
            // Stage.Night.
            if (LabGui.Pick(Stage.Night, new GUIContent("NIGHT", "night lights; the buddies sleep (as the look gate's night renders)"), GUILayout.Width(66f), GUILayout.Height(26f)))
            {
                Stage.Night = !Stage.Night;
                Rebuild(false);
                LabGui.Relayout();
            }
            // IDLE LIFE is a stage flag only; it changes no tune value and needs no rebuild.
            if (LabGui.Pick(Stage.IdleLife, new GUIContent("IDLE LIFE", "glances, gaze and blinks (the ANIM tab) in the idle pose"), GUILayout.Width(86f), GUILayout.Height(26f)))
                Stage.IdleLife = !Stage.IdleLife;
            if (LabGui.Pick(AliveMotion, new GUIContent("ALIVE", "the vale's always-alive motion (sway, head tilt and bob, breath, ear flicks, eye tremor) -- the IDLE tab's knobs act on it. The portrait and the card do not wear it."), GUILayout.Width(62f), GUILayout.Height(26f)))
            {
                AliveMotion = !AliveMotion;
                Stage.LifeMotion = AliveMotion;
            }
            // The A/B label names the look on show; SetAB swaps the Fx the stage and view draw
            // with, never the tune.
            if (LabGui.Pick(_ab, new GUIContent(_ab ? "A/B: HTML-LAB LOOK" : "A/B: PHONE LOOK",
                    "view only: switch the phone's polish (bloom + contact shadow) off to see the HTML lab's look. The tune is not changed."), GUILayout.Width(156f), GUILayout.Height(26f)))
                SetAB(!_ab);

            GUILayout.Space(10f);
            GUILayout.Label("VIEW", LabStyle.Head, GUILayout.Width(42f));
            // Camera presets: front is theta 0 at phi pi/2 (level); 3/4 is theta 0.7 with phi 0.25
            // rad above level; side is theta pi/2. The radius and target stay as they are.
            if (GUILayout.Button("front", LabStyle.Btn, GUILayout.Width(52f), GUILayout.Height(26f))) { Stage.CamTheta = 0f; Stage.CamPhi = (float)(Math.PI / 2.0); }
            if (GUILayout.Button("3/4", LabStyle.Btn, GUILayout.Width(44f), GUILayout.Height(26f))) { Stage.CamTheta = 0.7f; Stage.CamPhi = (float)(Math.PI / 2.0) - 0.25f; }
            if (GUILayout.Button("side", LabStyle.Btn, GUILayout.Width(48f), GUILayout.Height(26f))) { Stage.CamTheta = (float)(Math.PI / 2.0); Stage.CamPhi = (float)(Math.PI / 2.0); }
            if (GUILayout.Button("fit", LabStyle.Btn, GUILayout.Width(40f), GUILayout.Height(26f))) Stage.FrameAll();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Picks four distinct word-number seeds from a clock-seeded generator, such as "moss-42",
        /// writes them into the seeds box, clears focus so the box shows the new text, and builds
        /// with framing.
        /// </summary>
        private void Reroll()
        {
            System.Random rng = new System.Random(Environment.TickCount);
            List<string> s = new List<string>();
            while (s.Count < 4)
            {
                string cand = WORDS[rng.Next(WORDS.Length)] + "-" + rng.Next(1, 100);
                if (!s.Contains(cand)) s.Add(cand);
            }
            Seeds = string.Join(", ", s.ToArray());
            GUIUtility.keyboardControl = 0;
            Rebuild(true);
            _app.Say("rerolled: " + Seeds, false);
        }

        /// <summary>
        /// Writes the view's PNG to the snapshots folder under a stamped file name; with no image
        /// yet, or on a write error, it only reports that.
        /// </summary>
        private void Snapshot3D()
        {
            byte[] png = _app.View.SnapshotPng();
            if (png == null) { _app.Say("nothing to snapshot yet", true); return; }
            try
            {
                Directory.CreateDirectory(LabPaths.Snapshots);
                string path = Path.Combine(LabPaths.Snapshots, "snapshot-" + LabDisk.Stamp() + ".png");
                File.WriteAllBytes(path, png);
                _app.Say("snapshot saved: " + path, false);
            }
            catch (Exception e) { _app.Say("snapshot failed: " + e.Message, true); }
        }
        #endregion
        #region Felt facts (over the stage)

        /// <summary>
        /// Bounds-checked name lookup: -1 or any index past the end gives "?".
        /// </summary>
        internal static string Nm(string[] names, int i) { return i >= 0 && i < names.Length ? names[i] : "?"; }

        /// <summary>
        /// The archetype's display name, or "?" for a null tree or an archetype index outside
        /// Archetypes.ARCH.
        /// </summary>
        internal static string ArchName(TraitTree t)
        {
            return t != null && t.archetype >= 0 && t.archetype < Archetypes.ARCH.Length ? Archetypes.ARCH[t.archetype].n : "?";
        }

        /// <summary>
        /// One line of a buddy's types, from the body spec its trait tree bridges to. Example: ear
        /// 2, horn 0, eyes 1, pupil 1 gives "bunny ears, no horns, 1 eye, slit pupils".
        /// </summary>
        internal static string TypesLine(TraitTree t)
        {
            BodySpec s = Bridge.Of(t);
            return Nm(EAR, s.ear) + ", " + Nm(HORN, s.horn) + ", " + s.eyes + (s.eyes == 1 ? " eye" : " eyes") + ", " + Nm(PUPIL, s.pupil);
        }

        /// <summary>
        /// Any exception from the motes lookup becomes "?", which MoteKind also shows as "?".
        /// </summary>
        internal static string BucketOf(string seed)
        {
            try { return BuddyMotes.BucketOf(seed); } catch { return "?"; }
        }

        /// <summary>
        /// PREVIEW AS counts as on when any of the four type overrides is set (each -1 means the
        /// buddy's own).
        /// </summary>
        internal bool PreviewOn { get { return Preview.horn >= 0 || Preview.ear >= 0 || Preview.eyes >= 0 || Preview.pupil >= 0; } }

        /// <summary>
        /// Lists only the overridden types, in the order horn, ears, eyes, pupils, joined by
        /// commas.
        /// </summary>
        internal string PreviewLine()
        {
            List<string> l = new List<string>();
            if (Preview.horn >= 0) l.Add(Nm(HORN, Preview.horn));
            if (Preview.ear >= 0) l.Add(Nm(EAR, Preview.ear));
            if (Preview.eyes >= 1) l.Add(Preview.eyes + (Preview.eyes == 1 ? " eye" : " eyes"));
            if (Preview.pupil >= 0) l.Add(Nm(PUPIL, Preview.pupil));
            return string.Join(", ", l.ToArray());
        }

        /// <summary>
        /// Label positions and visibility per creature, kept between frames and grown only when
        /// more creatures appear.
        /// </summary>
        private float[] _lx, _ly;
        private bool[] _lok;

        /// <summary>
        /// The view overlay goes in a fixed order: the species viewer takes it all; the print view
        /// shows only its banner; otherwise the preview, verb and rebuild banners, then name plates
        /// under each buddy, drawn only on Repaint.
        /// </summary>
        internal void DrawViewOverlay(Rect vr)
        {
            if (Stage == null) return;
            // the species viewer owns the overlay
            if (SpeciesOn) { DrawSpeciesOverlay(vr); return; }
            // the print view says what it is showing
            if (PrintOn)
            {
                GUI.Label(new Rect(vr.x + 12f, vr.y + 10f, Mathf.Min(620f, vr.width - 24f), 28f),
                    "PRINT VIEW: " + Print.Seed + " -- the solid the STL holds" + (Print.Busy ? "   (forging ...)" : ""),
                    LabStyle.Banner);
                return;
            }
            if (PreviewOn)
                GUI.Label(new Rect(vr.x + 12f, vr.y + 10f, Mathf.Min(620f, vr.width - 24f), 30f),
                    "PREVIEW AS: " + PreviewLine() + "  -- preview only, never baked", LabStyle.BannerWarn);
            if (_verb >= 0)
                GUI.Label(new Rect(vr.x + 12f, vr.y + (PreviewOn ? 46f : 10f), 360f, 28f),
                    "PLAYING VERB: " + ExprVerbs.ALL[_verb].Name + "  (EXPRESSION tab: press it again to stop)", LabStyle.Banner);
            if (RebuildPending) GUI.Label(new Rect(vr.xMax - LabelW, vr.y + 10f, 138f, 24f), "rebuilding ...", LabStyle.Banner);
            if (Event.current.type != EventType.Repaint) return;
            RenderTexture target = _app.View.Target;
            if (target == null) return;
            // Scale from render-texture pixels to the view rectangle, used to map projected points
            // into GUI space.
            float sx = vr.width / target.width;
            float sy = vr.height / target.height;
            int n = Stage.Creatures.Count;
            if (_lx == null || _lx.Length < n) { _lx = new float[n]; _ly = new float[n]; _lok = new bool[n]; }
            for (int i = 0; i < n; i++)
            {
                BuddyStage.Creature c = Stage.Creatures[i];
                _lok[i] = false;
                if (c.Fig == null || c.Fig.Space == null) continue;
                // The label anchor is the body's middle, at -Cx along the stage parent's x axis,
                // turned into world space.
                Vector3 lp = Stage.Parent.TransformPoint(new Vector3((float)-c.Cx, 0f, 0f));   // the body's own middle
                Vector3 sp = _app.Cam.WorldToScreenPoint(lp);
                // A point at or behind the camera plane (z <= 0) gets no label.
                if (sp.z <= 0f) continue;
                float px = vr.x + sp.x * sx;
                // Screen y counts from the bottom and GUI y from the top, hence target.height -
                // sp.y; the 14 px drop places the plate a little below the body's middle.
                float py = vr.y + (target.height - sp.y) * sy + 14f;   // a little below the body's middle
                // Labels more than 40 px off either side, or within 10 px of the bottom, are
                // skipped.
                if (px < vr.x - 40f || px > vr.xMax + 40f || py > vr.yMax - 10f) continue;
                _lx[i] = px;
                // The y is held at least 44 px above the bottom, so the two-line plate stays in
                // the view.
                _ly[i] = Mathf.Min(py, vr.yMax - 44f);
                _lok[i] = true;
            }
            // the labels' width: never wider than the gap to the nearest neighbour
            float ow = 320f;
            // The plate width is the smallest gap between any two visible labels minus 6 px, at
            // most 320 and at least 90. Example: labels at x 100, 250 and 420 give gaps 150, 170
            // and 320, so the width is 144.
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (_lok[i] && _lok[j]) ow = Mathf.Min(ow, Mathf.Abs(_lx[i] - _lx[j]) - 6f);
            ow = Mathf.Max(90f, ow);
            // All plates are drawn before any text, so a wide plate cannot cover a neighbour's
            // words.
            for (int i = 0; i < n; i++)                     // the plates first,
                if (_lok[i]) GUI.DrawTexture(new Rect(_lx[i] - ow * 0.5f, _ly[i] - 1f, ow, 36f), LabStyle.TexShade);
            for (int i = 0; i < n; i++)                     // the words fully over them
                if (_lok[i])
                {
                    BuddyStage.Creature c = Stage.Creatures[i];
                    // Seeds longer than 16 characters show their first 8 and "..."; the archetype
                    // amount is shown as a rounded percent.
                    string l1 = (c.Seed.Length > 16 ? c.Seed.Substring(0, 8) + "..." : c.Seed) + "  -  " + ArchName(c.T) +
                                " " + Mathf.RoundToInt((float)c.T.archAmt * 100f) + "%";
                    string l2 = TypesLine(c.T);
                    GUI.Label(new Rect(_lx[i] - ow * 0.5f, _ly[i], ow, 18f), l1, CenterValue);
                    GUI.Label(new Rect(_lx[i] - ow * 0.5f, _ly[i] + 17f, ow, 18f), l2, CenterSmall);
                }
        }

        /// <summary>
        /// Centered label styles, built once on first use from the lab's Value and Small styles.
        /// </summary>
        private static GUIStyle _cv, _cs;

        private static GUIStyle CenterValue
        {
            get
            {
                if (_cv == null) _cv = new GUIStyle(LabStyle.Value) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
                return _cv;
            }
        }

        private static GUIStyle CenterSmall
        {
            get
            {
                if (_cs == null) { _cs = new GUIStyle(LabStyle.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip }; _cs.normal.textColor = LabStyle.Dim; }
                return _cs;
            }
        }
        #endregion
        #region The acting surface (the lab buddies' mood face, the library's faces and clips)

        /// <summary>a compile-time name that is not in the shipped library never reaches the play call</summary>
        private static readonly string[] QUICK_MOODS = {
            "mood.content", "mood.happy", "mood.joyful", "mood.bonded", "mood.curious", "mood.tired",
            "mood.sleepy", "mood.bored", "mood.lonely", "mood.sad", "mood.afraid", "mood.hurting",
            "mood.sick", "mood.asleep", "mood.ended", "fight.mood.aggressive", "fight.mood.defensive",
            "fight.mood.lowhp", "fight.mood.ko"
        };

        /// <summary>
        /// Lazily yields the actor of each creature that has one; with no stage it yields nothing.
        /// </summary>
        private IEnumerable<StageActor> Actors()
        {
            if (Stage == null) yield break;
            foreach (BuddyStage.Creature c in Stage.Creatures) if (c.Actor != null) yield return c.Actor;
        }

        /// <summary>
        /// The first actor on the stage, or null; the acting panel reads the shown mood and last
        /// clip from it.
        /// </summary>
        private StageActor FirstActor()
        {
            foreach (StageActor a in Actors()) return a;
            return null;
        }

        /// <summary>
        /// Sets the same mood on every actor and reports it, even when no actor exists.
        /// </summary>
        private void FaceMood(string name)
        {
            foreach (StageActor a in Actors()) a.SetMood(name);
            _app.Say("mood: " + name, false);
        }

        /// <summary>
        /// Face-only clips play in the markers slot and others in the emote slot, on every actor.
        /// With no actor the message is shown as an error telling the user to switch the new face
        /// on.
        /// </summary>
        private void FacePlay(ActClip clip)
        {
            int n = 0;
            foreach (StageActor a in Actors()) { a.PlayClip(clip, clip.FaceOnly ? ActSlot.Markers : ActSlot.Emote); n++; }
            _app.Say(n > 0 ? "playing " + clip.Id + " (" + clip.Dur.ToString("0.0") + " s" +
                             (clip.End == ActEnd.Loop ? ", a loop" : "") + (clip.FaceOnly ? ", face only" : "") + ")" :
                             "the new face is OFF -- turn 'new face on' on (Face (v29.2), above) to see the acting", n == 0);
        }

        /// <summary>a body verb plays its companion clip on the actors too</summary>
        private void PlayCompanion(int verb)
        {
            // An out-of-range verb plays nothing. The companion clip id is "vale.v." plus the
            // verb's name, and it plays in the markers slot, which StopVerb stops.
            if (verb < 0 || verb >= ExprVerbs.ALL.Length) return;
            foreach (StageActor a in Actors()) a.Play("vale.v." + ExprVerbs.ALL[verb].Name, ActSlot.Markers);
        }

        /// <summary>
        /// The acting section: a help line, the first actor's mood and last clip, then three
        /// foldouts (quick moods, every face target, every clip group). The library is loaded
        /// before any of its lists are read.
        /// </summary>
        private void DrawFaceActing()
        {
            if (GUILayout.Button(new GUIContent((_openFace ? "v   " : ">   ") + "FACES + ACTING (v29.2)",
                    "the new face and the acting library on the lab buddies: set a mood, play any clip"), LabStyle.Group, GUILayout.Height(26f)))
            {
                _openFace = !_openFace;
                LabGui.Relayout();
            }
            if (!_openFace) return;
            Library.EnsureLoaded();
            GUILayout.Label(Anim.face == null || Anim.face.on
                ? "The lab buddies wear the new face and act with the game's own engine (their mood face + the life touches). Set a mood, play a clip; the Face knobs above act live."
                : "The new face is OFF (v29.1's face, exactly) -- the side-by-side. Turn 'new face on' on above to act.", LabStyle.Help);
            StageActor first = FirstActor();
            if (first != null)
                GUILayout.Label("mood " + (first.MoodName ?? "-") + "     last played " +
                                (string.IsNullOrEmpty(first.LastPlayed) ? "-" : first.LastPlayed), LabStyle.Head);

            if (GUILayout.Button(new GUIContent((_openFaceMoods ? "v   " : ">   ") + "SET A MOOD",
                    "hold a face target as the lab buddies' resting face"), LabStyle.Group, GUILayout.Height(24f)))
            {
                _openFaceMoods = !_openFaceMoods;
                LabGui.Relayout();
            }
            if (_openFaceMoods)
            {
                int shown = 0;
                GUILayout.BeginHorizontal();
                foreach (string m in QUICK_MOODS)
                {
                    // Quick moods missing from the face registry are skipped, so only names that
                    // exist reach FaceMood.
                    if (FaceRegistry.Get(m) == null) continue;
                    // Button labels drop "mood." and shorten "fight." to "f.", so "fight.mood.ko"
                    // reads "f.ko".
                    if (LabGui.Pick(first != null && first.MoodName == m, m.Replace("mood.", "").Replace("fight.", "f."), GUILayout.Height(22f)))
                        FaceMood(m);
                    // Five moods per row: after every fifth shown button the row is closed and a
                    // new one opened; skipped moods do not count.
                    if (++shown % 5 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            }

            if (GUILayout.Button(new GUIContent((_openFaceTargets ? "v   " : ">   ") + "FACE TARGETS (" + Library.Faces.Count + ")",
                    "every named face of the library -- SHOW holds it as the mood"), LabStyle.Group, GUILayout.Height(24f)))
            {
                _openFaceTargets = !_openFaceTargets;
                LabGui.Relayout();
            }
            if (_openFaceTargets)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("filter", GUILayout.Width(40f));
                _faceFilter = GUILayout.TextField(_faceFilter ?? "", GUILayout.Width(180f));
                GUILayout.EndHorizontal();
                int shown = 0;
                GUILayout.BeginHorizontal();
                foreach (Library.FaceDef face in Library.Faces)
                {
                    // The filter is a case-insensitive substring match on the face name.
                    if (!string.IsNullOrEmpty(_faceFilter) && face.Name.IndexOf(_faceFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (LabGui.Pick(first != null && first.MoodName == face.Name, face.Name, GUILayout.Height(22f)))
                        FaceMood(face.Name);
                    // Three face buttons per row, counted only over faces that pass the filter.
                    if (++shown % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            }

            if (GUILayout.Button(new GUIContent((_openFaceClips ? "v   " : ">   ") + "ACTING CLIPS (" + Library.Groups.Count + " groups)",
                    "every acting group of the library, each variant playable"), LabStyle.Group, GUILayout.Height(24f)))
            {
                _openFaceClips = !_openFaceClips;
                LabGui.Relayout();
            }
            if (_openFaceClips)
            {
                // Each group's prefix is its name up to the second dot. Example: "idle.look.left"
                // gives "idle.look"; "wave" and "a.b" have no second dot and stay whole.
                // Duplicates are skipped, and the list is built only once.
                if (_prefixes.Count == 0)
                {
                    foreach (Library.GroupDef sellenor in Library.Groups)
                    {
                        int dot = sellenor.Name.IndexOf('.');
                        int dot2 = dot >= 0 ? sellenor.Name.IndexOf('.', dot + 1) : -1;
                        string prefix = dot2 > 0 ? sellenor.Name.Substring(0, dot2) : sellenor.Name;
                        if (!_prefixes.Contains(prefix)) _prefixes.Add(prefix);
                    }
                }
                foreach (string prefix in _prefixes)
                {
                    bool open;
                    // A prefix not yet in the map reads as false, so every prefix starts closed.
                    _openPrefix.TryGetValue(prefix, out open);
                    if (GUILayout.Button((open ? "  v  " : "  >  ") + prefix, LabStyle.Btn, GUILayout.Height(20f)))
                    {
                        _openPrefix[prefix] = !open;
                        LabGui.Relayout();
                    }
                    if (!open) continue;
                    foreach (Library.GroupDef sellenor in Library.Groups)
                    {
                        // Groups are listed under each prefix their name starts with, compared
                        // ordinally.
                        if (!sellenor.Name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(sellenor.Name, GUILayout.Width(210f));
                        for (int i = 0; i < sellenor.Variants.Length; i++)
                        {
                            ActClip clip = sellenor.Variants[i];
                            // A variant is labelled by the part of its id after "group name.",
                            // else by a letter from its position (a, b, c, ...).
                            string label = clip.Id.StartsWith(sellenor.Name + ".", StringComparison.Ordinal)
                                ? clip.Id.Substring(sellenor.Name.Length + 1) : ((char)('a' + i)).ToString();
                            if (GUILayout.Button(new GUIContent(label, clip.Id + " -- " + clip.Dur.ToString("0.00") + " s"),
                                    LabStyle.Btn, GUILayout.Height(20f), GUILayout.MinWidth(26f)))
                                FacePlay(clip);
                        }
                        GUILayout.EndHorizontal();
                    }
                }
            }
            GUILayout.Space(6f);
        }

        #endregion
        #region Panel (header, tabs, controls)

        /// <summary>
        /// Opens the first group of each tab: HashSet.Add is true only the first time a tab name is
        /// seen.
        /// </summary>
        private static bool[] InitOpen()
        {
            bool[] open = new bool[BuddyLabSchema.GROUPS.Length];
            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < open.Length; i++)
                if (seen.Add(BuddyLabSchema.GROUPS[i].tab)) open[i] = true;   // each tab's first group starts open
            return open;
        }

        /// <summary>
        /// Counts, per tab, the values that differ from the code defaults (not from the baked
        /// tune). The expression arrays count each entry that is not 1, and polish counts once on
        /// the FX tab when it differs from the default.
        /// </summary>
        private void CountTabs()
        {
            for (int i = 0; i < _tabChanged.Length; i++) _tabChanged[i] = 0;
            foreach (BuddyLabSchema.Sellenor g in BuddyLabSchema.GROUPS)
            {
                int t = Array.IndexOf(BuddyLabSchema.TABS, g.tab);
                if (t >= 0) _tabChanged[t] += CountChanged(g);
            }
            int expr = Array.IndexOf(BuddyLabSchema.TABS, "EXPRESSION");
            if (expr >= 0) _tabChanged[expr] += CountArray(Anim.expr.gain) + CountArray(Anim.expr.idleW);
            int fx = Array.IndexOf(BuddyLabSchema.TABS, "FX");
            if (fx >= 0 && Fx.polish != DefFx.polish) _tabChanged[fx]++;
        }

        /// <summary>
        /// A control counts as changed when both the live and the default value can be read and
        /// they differ by more than 1e-6.
        /// </summary>
        private int CountChanged(BuddyLabSchema.Sellenor g)
        {
            int n = 0;
            object cur = Root(g.root);
            object def = DefRoot(g.root);
            foreach (BuddyLabSchema.Ctl c in g.c)
            {
                float have, want;
                if (BuddyLabSchema.TryGet(cur, c.p, out have) && BuddyLabSchema.TryGet(def, c.p, out want) && Mathf.Abs(have - want) > 1e-6f)
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Counts entries away from 1 (the neutral gain and weight); a null array counts 0.
        /// </summary>
        private static int CountArray(float[] values)
        {
            int n = 0;
            if (values != null)
                foreach (float v in values)
                    if (Mathf.Abs(v - 1f) > 1e-6f) n++;
            return n;
        }

        /// <summary>
        /// Jumps to a tab from outside the panel; an index out of range is ignored. The scroll
        /// resets and the edit fields are dropped, as a tab click does.
        /// </summary>
        internal void TourTab(int i)
        {
            if (i < 0 || i >= BuddyLabSchema.TABS.Length) return;
            _tab = i;
            _scroll = Vector2.zero;
            LabGui.ForgetEdits();
        }

        /// <summary>
        /// Draws the tuning panel: header, tabs, the tab's own sections and its schema groups in a
        /// scroll view, then a help strip with the pointed control's tooltip. Ctrl or Cmd+Z undoes
        /// only when no control has keyboard focus.
        /// </summary>
        internal void DrawPanel(Rect pr)
        {
            if (Stage == null) return;
            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Z && (ev.control || ev.command) && GUIUtility.keyboardControl == 0)
            {
                Undo();
                ev.Use();
            }
            else if ((ev.type == EventType.MouseDown && pr.Contains(ev.mousePosition)) || ev.type == EventType.KeyDown)
                BeginEdit();   // the gesture's undo snapshot

            // The layout area stops 58 px above the bottom, where the help strip is drawn.
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f - 58f));
            DrawHeader();
            DrawTabs();
            string tab = BuddyLabSchema.TABS[_tab];
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            // Tab-specific sections come before the schema groups: PREVIEW AS on SHAPES, polish on
            // FX, the ALIVE toggle on IDLE and the print panel on PRINT.
            if (tab == "SHAPES") DrawPreviewAs();
            if (tab == "FX") DrawPolish();
            if (tab == "IDLE") DrawIdleNote();
            if (tab == "PRINT" && Print != null) Print.DrawPanel();
            for (int i = 0; i < BuddyLabSchema.GROUPS.Length; i++)
            {
                BuddyLabSchema.Sellenor g = BuddyLabSchema.GROUPS[i];
                if (g.tab != tab) continue;
                // Each group header shows its own changed count, worked out again on every GUI
                // pass.
                int changed = CountChanged(g);
                if (GUILayout.Button(new GUIContent((_open[i] ? "v   " : ">   ") + g.g.ToUpperInvariant() + InView(g) +
                        (changed > 0 ? "      * " + changed + " changed" : ""), LabHelp.Group(g.g)), LabStyle.Group, GUILayout.Height(26f)))
                {
                    _open[i] = !_open[i];
                    LabGui.Relayout();
                }
                if (_open[i])
                {
                    foreach (BuddyLabSchema.Ctl c in g.c) DrawControl(g, c);
                    GUILayout.Space(4f);
                }
            }
            // The EXPRESSION tab adds the acting library, the per-verb strengths and the idle
            // weights after its schema groups.
            if (tab == "EXPRESSION")
            {
                DrawFaceActing();
                DrawVerbGains();
                DrawIdleWeights();
            }
            if (tab == "MOTES") DrawMotesNote();
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // the help strip: what the pointed control does
            Rect help = new Rect(pr.x + 10f, pr.yMax - 58f - 4f, pr.width - 20f, 58f);
            // GUI.tooltip holds the tooltip of the control under the pointer from this GUI pass;
            // with none, a fixed hint is shown.
            LabStyle.Fill(help, LabStyle.TexDeep);
            string tip = GUI.tooltip;
            GUI.Label(new Rect(help.x + 8f, help.y + 5f, help.width - 16f, help.height - 8f),
                string.IsNullOrEmpty(tip) ? "point at any control for what it does in plain words.   amber label = away from the code default (today's look); d = back to it" : tip,
                LabStyle.Help);
        }

        /// <summary>
        /// Header rows: title; working preset name with the baked and unsaved markers and the build
        /// time; SAVE, name box, SAVE AS and UNDO; and, when an autosave is waiting, the RESTORE
        /// and DISCARD row.
        /// </summary>
        private void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("BUDDY", LabStyle.Title, GUILayout.Width(90f));
            GUILayout.Label("the whole buddy, drawn by the phone's own code", LabStyle.Small, GUILayout.Height(28f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("working: " + (WorkingName.Length > 0 ? "'" + WorkingName + "'" : "(not saved yet)"),
                "the working preset SAVE writes to (PRESETS lists them all)"), LabStyle.Value, GUILayout.ExpandWidth(false));
            GUILayout.Space(8f);
            // The baked marker reads the flag from the last throttled check.
            if (_dirtyBaked)
                GUILayout.Label(new GUIContent("changed vs BAKED", "the tune differs from what the next APK ships (" + BakedSt.Label + ")"), LabStyle.LabelOn, GUILayout.ExpandWidth(false));
            else
                GUILayout.Label(new GUIContent("= BAKED", "the tune equals what the next APK ships (" + BakedSt.Label + ")"), Green, GUILayout.ExpandWidth(false));
            if (_dirtyWorking)
            {
                GUILayout.Space(8f);
                GUILayout.Label(new GUIContent("unsaved", "changes not in the working preset file yet -- SAVE keeps them"), LabStyle.LabelOn, GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();
            if (BuildMs > 0) GUILayout.Label("build " + BuildMs.ToString("0") + " ms", LabStyle.Small, GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("SAVE", WorkingName.Length > 0 ? "write the tune into the working preset '" + WorkingName + "'" : "type a name, then SAVE AS"),
                    LabStyle.BtnPri, GUILayout.Width(62f), GUILayout.Height(26f)))
            {
                // SAVE writes to the working preset when there is one, otherwise uses the typed
                // name, otherwise asks for a name; the disk then calls Saved.
                if (WorkingName.Length > 0) _app.Presets.Save(this, WorkingName);
                else if (_saveName.Trim().Length > 0) _app.Presets.Save(this, _saveName);
                else _app.Say("type a name in the box, then SAVE AS", true);
                LabGui.Relayout();
            }
            GUI.SetNextControlName("lab-savename");
            _saveName = GUILayout.TextField(_saveName, LabStyle.Field, GUILayout.MinWidth(110f), GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            if (GUILayout.Button(new GUIContent("SAVE AS", "save the tune as a NEW working preset (a-z, 0-9, '-'); the name goes inside the file"),
                    LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(26f)))
            {
                if (_saveName.Trim().Length == 0) _app.Say("type a name in the box first", true);
                else _app.Presets.Save(this, _saveName);
                LabGui.Relayout();
            }
            // The button shows the stack depth, and is drawn with the dimmed style when empty
            // (Undo then only says "nothing to undo").
            if (GUILayout.Button(new GUIContent("UNDO " + UndoCount, "take back the last change (ctrl+z) -- 64 steps"),
                    UndoCount > 0 ? LabStyle.Btn : LabStyle.BtnTinyOff, GUILayout.Width(74f), GUILayout.Height(26f)))
            {
                Undo();
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();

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
        }

        /// <summary>
        /// Label style in the lab's green, built once on first use, for the "= BAKED" marker.
        /// </summary>
        private static GUIStyle Green
        {
            get
            {
                if (_green == null) { _green = new GUIStyle(LabStyle.Label); _green.normal.textColor = LabStyle.Green; }
                return _green;
            }
        }

        /// <summary>
        /// Tabs are laid out five to a row. Example: 12 tabs give rows of 5, 5 and 2. Clicking the
        /// tab already on show does nothing. Below the tabs come its help line and, except on
        /// PRINT, the two reset buttons.
        /// </summary>
        private void DrawTabs()
        {
            GUILayout.Space(4f);
            string[] tabs = BuddyLabSchema.TABS;
            for (int row = 0; row * 5 < tabs.Length; row++)
            {
                GUILayout.BeginHorizontal();
                for (int i = row * 5; i < Math.Min(tabs.Length, (row + 1) * 5); i++)
                {
                    if (GUILayout.Button(new GUIContent(tabs[i] + (_tabChanged[i] > 0 ? " *" : ""),
                            LabHelp.Tab(tabs[i]) + (_tabChanged[i] > 0 ? "   (* " + _tabChanged[i] + " away from the code defaults)" : "")),
                            i == _tab ? LabStyle.TabOn : LabStyle.Tab, GUILayout.Height(26f)) && _tab != i)
                    {
                        _tab = i;
                        _scroll = Vector2.zero;
                        LabGui.ForgetEdits();
                        LabGui.Relayout();
                    }
                }
                GUILayout.EndHorizontal();
            }
            string tab = tabs[_tab];
            GUILayout.Label(LabHelp.Tab(tab), LabStyle.Help);
            if (tab == "PRINT") { GUILayout.Space(2f); return; }

            GUILayout.BeginHorizontal();
            // A reset is armed for 4 s. The key holds the tab name, so switching tabs or arming
            // the other button disarms it, and only a second click on the same button within the
            // window resets.
            bool armBaked = _confirmReset == tab + ":baked" && Time.unscaledTime < _confirmUntil;
            bool armDefaults = _confirmReset == tab + ":defaults" && Time.unscaledTime < _confirmUntil;
            if (GUILayout.Button(new GUIContent(armBaked ? "CLICK AGAIN: RESET " + tab + " TO BAKED" : "RESET TAB TO BAKED",
                    "every control on this tab back to the game's baked preset (read from disk) -- two clicks; UNDO brings it back"),
                    armBaked ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(24f)))
            {
                if (armBaked)
                {
                    _confirmReset = null;
                    // The baked document is read from disk again before the reset, so a reset to
                    // baked uses the file as it is now.
                    RefreshBaked();
                    ResetTab(tab, Baked, BakedSt.Ok ? "the baked '" + BakedSt.Name + "'" : "the code defaults (nothing baked)");
                    LabGui.Relayout();
                }
                else
                {
                    _confirmReset = tab + ":baked";
                    _confirmUntil = Time.unscaledTime + 4f;
                }
            }
            if (GUILayout.Button(new GUIContent(armDefaults ? "CLICK AGAIN: RESET " + tab + " TO DEFAULTS" : "RESET TAB TO DEFAULTS",
                    "every control on this tab back to the code defaults (= today's look on the phone) -- two clicks; UNDO brings it back"),
                    armDefaults ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(24f)))
            {
                if (armDefaults)
                {
                    _confirmReset = null;
                    // A fresh BuddyTuneFile is the source for a reset to defaults.
                    ResetTab(tab, new BuddyTuneFile(), "the code defaults");
                    LabGui.Relayout();
                }
                else
                {
                    _confirmReset = tab + ":defaults";
                    _confirmUntil = Time.unscaledTime + 4f;
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(2f);
        }

        /// <summary>which buddies on the stage a group acts on (archetype groups and shape types)</summary>
        private string InView(BuddyLabSchema.Sellenor g)
        {
            // For an archetype group, lists the stage buddies whose archetype index matches the
            // group's name in BuddyTune.Arches.NAMES, with their amount as a percent; a name not
            // found gives -1 and matches no buddy.
            if (g.tab == "ARCHETYPES")
            {
                int arch = Array.IndexOf(BuddyTune.Arches.NAMES, g.g);
                List<string> who = new List<string>();
                foreach (BuddyStage.Creature c in Stage.Creatures)
                    if (c.T != null && c.T.archetype == arch)
                        who.Add(c.Seed + " " + Mathf.RoundToInt((float)c.T.archAmt * 100f) + "%");
                return who.Count > 0 ? "   [" + string.Join(", ", who.ToArray()) + "]" : "";
            }
            // For SHAPES the type key comes from the group's first control path. Example:
            // "shapes.earBunny.size" strips "shapes." and everything from the next dot, giving
            // "earBunny", which is ear type 2.
            if (g.tab != "SHAPES" || g.c.Length == 0) return "";
            string path = g.c[0].p;
            string key = path.StartsWith("shapes.", StringComparison.Ordinal) ? path.Substring(7) : path;
            int dot = key.IndexOf('.');
            if (dot > 0) key = key.Substring(0, dot);
            int horn = -1, ear = -1, pupil = -1;
            bool loneEye = false;
            switch (key)
            {
                case "hornCurved": horn = 1; break;
                case "hornStraight": horn = 2; break;
                case "hornSpiral": horn = 3; break;
                case "earPointy": ear = 0; break;
                case "earWide": ear = 1; break;
                case "earBunny": ear = 2; break;
                case "earRound": ear = 3; break;
                case "pupilRound": pupil = 0; break;
                case "pupilSlit": pupil = 1; break;
                case "pupilWide": pupil = 2; break;
                case "loneEye": loneEye = true; break;
                // Any other key (or any other tab) adds nothing to the group header.
                default: return "";
            }
            List<string> seeds = new List<string>();
            foreach (BuddyStage.Creature c in Stage.Creatures)
            {
                if (c.T == null) continue;
                BodySpec s = Bridge.Of(c.T);
                // PREVIEW AS overrides apply here as well, so the list names the buddies that are
                // drawn with the type.
                int h = Preview.horn >= 0 ? Preview.horn : s.horn;
                int e = Preview.ear >= 0 ? Preview.ear : s.ear;
                int p = Preview.pupil >= 0 ? Preview.pupil : s.pupil;
                int eyes = Preview.eyes >= 1 ? Preview.eyes : s.eyes;
                // A buddy matches on the group's one type; for loneEye any eye count other than 2
                // matches.
                if ((horn >= 0 && h == horn) || (ear >= 0 && e == ear) || (pupil >= 0 && p == pupil) || (loneEye && eyes != 2))
                    seeds.Add(c.Seed);
            }
            return seeds.Count > 0 ? "   [" + string.Join(", ", seeds.ToArray()) + "]" : "   [none in view -- PREVIEW AS shows it]";
        }

        /// <summary>
        /// Draws one schema control by reading its path from the live and default roots. A path
        /// that cannot be read shows a "(no control ...)" note instead. The edit id "root:path"
        /// lets the lab's fields track which one is being typed in.
        /// </summary>
        private void DrawControl(BuddyLabSchema.Sellenor g, BuddyLabSchema.Ctl c)
        {
            object root = Root(g.root);
            object defRoot = DefRoot(g.root);
            float value;
            if (!BuddyLabSchema.TryGet(root, c.p, out value))
            {
                GUILayout.Label("(no control " + c.p + ")", LabStyle.Small);
                return;
            }
            float def;
            BuddyLabSchema.TryGet(defRoot, c.p, out def);
            string id = g.root + ":" + c.p;
            // Controls marked unused get "(unused)" appended; the tooltip also learns whether the
            // control needs a rebuild.
            GUIContent label = new GUIContent(LabHelp.IsDead(c.p) ? c.l + " (unused)" : c.l, LabHelp.Tip(c.p, c.l, c.rebuild));
            switch (c.kind)
            {
                case BuddyLabSchema.CtlKind.Float:
                {
                    float v = value;
                    if (LabGui.Float(id, label, ref v, c.min, c.max, def, LabelW))
                    {
                        BuddyLabSchema.TrySet(root, c.p, v);
                        Changed(c.rebuild);
                    }
                    break;
                }
                case BuddyLabSchema.CtlKind.Int:
                {
                    // Int and bool values live as floats in the schema: ints are rounded here and
                    // written back as whole numbers.
                    int v = Mathf.RoundToInt(value);
                    int d = Mathf.RoundToInt(def);
                    // motes.colour is shown as three named picks instead of a number field.
                    if (c.p == "motes.colour")
                    {
                        if (PickInt(label, ref v, d, new[] { "accent", "glow", "body" }, new[] { 0, 1, 2 }))
                        {
                            BuddyLabSchema.TrySet(root, c.p, v);
                            Changed(c.rebuild);
                        }
                        break;
                    }
                    if (LabGui.Int(id, label, ref v, Mathf.RoundToInt(c.min), Mathf.RoundToInt(c.max), d, LabelW))
                    {
                        BuddyLabSchema.TrySet(root, c.p, v);
                        Changed(c.rebuild);
                        LabGui.Relayout();
                    }
                    // coat.shells gets extra tier buttons; a tier pick always rebuilds
                    // (Changed(true)) whatever the control's own flag says.
                    if (c.p == "coat.shells")
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Space(154f);
                        GUILayout.Label("tiers:", LabStyle.Small, GUILayout.Width(40f));
                        foreach (int tier in new[] { 12, 16, 20 })
                        {
                            if (LabGui.Pick(v == tier, tier.ToString(), GUILayout.Width(44f)))
                            {
                                BuddyLabSchema.TrySet(root, c.p, tier);
                                Changed(true);
                            }
                        }
                        GUILayout.Label("(fewer = faster on low-end phones)", LabStyle.Small);
                        GUILayout.EndHorizontal();
                    }
                    break;
                }
                case BuddyLabSchema.CtlKind.Bool:
                {
                    // Bools are floats read as on at 0.5 and above, and written back as 1 or 0.
                    bool on = value >= 0.5f;
                    if (LabGui.Bool(id, label, ref on, def >= 0.5f, LabelW))
                    {
                        BuddyLabSchema.TrySet(root, c.p, on ? 1f : 0f);
                        Changed(c.rebuild);
                        LabGui.Relayout();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Draws a row of named picks with a "d" button for the default; the label is highlighted
        /// away from the default. It returns true, and writes v, only when the pick differs from
        /// the current value.
        /// </summary>
        private bool PickInt(GUIContent label, ref int v, int def, string[] names, int[] values)
        {
            int pick = v;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, v != def ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LabelW));
            for (int i = 0; i < names.Length; i++)
                if (LabGui.Pick(v == values[i], names[i])) pick = values[i];
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("d", "back to the code default"), v != def ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20f), GUILayout.Height(18f)))
                pick = def;
            GUILayout.EndHorizontal();
            if (pick == v) return false;
            v = pick;
            return true;
        }

        /// <summary>
        /// PREVIEW AS sets per-type overrides on the stage's drawing; they live only in Preview,
        /// never in the tune, so saving and baking never see them. Any change is pushed to the
        /// stage and rebuilt at once.
        /// </summary>
        private void DrawPreviewAs()
        {
            if (GUILayout.Button(new GUIContent((_openPreview ? "v   " : ">   ") + "PREVIEW AS" + (PreviewOn ? "   * " + PreviewLine() : ""),
                    "draw the buddies with any horn / ear / eye / pupil type to tune how that type looks. Preview only -- never baked; a buddy's types come from its seed."),
                    PreviewOn ? LabStyle.BtnWarn : LabStyle.Group, GUILayout.Height(26f)))
            {
                _openPreview = !_openPreview;
                LabGui.Relayout();
            }
            if (!_openPreview) return;
            GUILayout.Label("preview only -- never baked; a buddy's types come from its seed (BD-6). Use it to see a type none of your seeds has.", LabStyle.Help);
            bool changed = false;
            // "own" maps to -1 (the buddy's own type); other picks are the type numbers HORN, EAR
            // and PUPIL index with, and the eye count itself for eyes.
            changed |= TypeRow("horn", new[] { "own", "none", "curved", "straight", "spiral" }, new[] { -1, 0, 1, 2, 3 }, ref Preview.horn);
            changed |= TypeRow("ears", new[] { "own", "pointy", "wide", "bunny", "round", "none" }, new[] { -1, 0, 1, 2, 3, 4 }, ref Preview.ear);
            changed |= TypeRow("eyes", new[] { "own", "1", "2", "3" }, new[] { -1, 1, 2, 3 }, ref Preview.eyes);
            changed |= TypeRow("pupils", new[] { "own", "round", "slit", "wide" }, new[] { -1, 0, 1, 2 }, ref Preview.pupil);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("ALL BACK TO THE SEEDS' OWN", PreviewOn ? LabStyle.BtnPri : LabStyle.BtnTinyOff, GUILayout.Height(24f)))
            {
                // PreviewTypes.None puts every override back to the buddy's own.
                Preview = BuddyFigure.PreviewTypes.None;
                changed = true;
            }
            GUILayout.EndHorizontal();
            // Each buddy's own types are listed under the rows, from its seed's traits, whatever
            // is overridden.
            foreach (BuddyStage.Creature c in Stage.Creatures)
                if (c.T != null) GUILayout.Label(c.Seed + " (own):  " + TypesLine(c.T), LabStyle.Small);
            if (changed)
            {
                Stage.Preview = Preview;
                Rebuild(false);
            }
            GUILayout.Space(6f);
        }

        /// <summary>
        /// One row of override picks; the label is highlighted while an override (v &gt;= 0) is
        /// set. It returns true only when the pick changes v.
        /// </summary>
        private bool TypeRow(string label, string[] names, int[] values, ref int v)
        {
            int pick = v;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, v >= 0 ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(60f));
            for (int i = 0; i < names.Length; i++)
                if (LabGui.Pick(v == values[i], names[i], GUILayout.Height(24f))) pick = values[i];
            GUILayout.EndHorizontal();
            if (pick == v) return false;
            v = pick;
            return true;
        }

        /// <summary>
        /// Polish is not in the schema, so the FX tab draws its switch by hand; the change needs no
        /// rebuild.
        /// </summary>
        private void DrawPolish()
        {
            GUILayout.Label("polish = the phone's bloom on bright parts + the contact shadow. The phone draws what this says (the A/B button only changes the VIEW).", LabStyle.Help);
            bool polish = Fx.polish;
            if (LabGui.Bool("fx:polish", new GUIContent("polish", "bloom + contact shadow on the portrait / card (ON = today)"), ref polish, DefFx.polish, LabelW))
            {
                Fx.polish = polish;
                Changed(false);
            }
            GUILayout.Space(4f);
        }

        /// <summary>
        /// Per-verb strength sliders, range 0 to 2.5 with default 1, written straight into
        /// Anim.expr.gain. The row count is the smaller of the array and the verb table. Each row's
        /// play button toggles that verb on the lab buddies.
        /// </summary>
        private void DrawVerbGains()
        {
            float[] gain = Anim.expr.gain;
            int changed = CountArray(gain);
            if (GUILayout.Button(new GUIContent((_openGain ? "v   " : ">   ") + "VERB STRENGTH (40)" + (changed > 0 ? "      * " + changed + " changed" : ""),
                    "how strongly each of the parent's 40 body-language verbs moves the body (1 = the parent's own keyframes). > plays it on the lab buddies."),
                    LabStyle.Group, GUILayout.Height(26f)))
            {
                _openGain = !_openGain;
                LabGui.Relayout();
            }
            if (!_openGain || gain == null) return;
            GUILayout.Label("> plays the verb on the lab buddies over the idle pose (all verbs x its own slider). The vale plays verbs by itself; the PLAYER on your phone shows them there (FILES & BUILD > SHIP IT puts it on the phone).", LabStyle.Help);
            int n = Math.Min(gain.Length, ExprVerbs.ALL.Length);
            for (int i = 0; i < n; i++)
            {
                ExprVerbs.Verb v = ExprVerbs.ALL[i];
                GUILayout.BeginHorizontal();
                bool playing = _verb == i;
                if (GUILayout.Button(new GUIContent(playing ? "[]" : ">", playing ? "stop" : "play '" + v.Name + "' on the lab buddies"),
                        playing ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(30f), GUILayout.Height(20f)))
                    PlayVerb(i);
                float g = gain[i];
                if (LabGui.Float("vg:" + i, new GUIContent(v.Name, "'" + v.Name + "': " + v.Dur.ToString("0.0") + " s" + (v.Loop ? ", a loop" : ", once") +
                        " -- its strength (1 = the parent's keyframes, 0 = off)"), ref g, 0f, 2.5f, 1f, 116f))
                {
                    gain[i] = g;
                    Changed(false);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(4f);
        }

        /// <summary>
        /// Idle choice weights, range 0 to 4 with default 1, written straight into Anim.expr.idleW.
        /// An idle name is matched to a verb by name for its play button; a name not found in the
        /// verb table gets a button that does nothing.
        /// </summary>
        private void DrawIdleWeights()
        {
            float[] weights = Anim.expr.idleW;
            int changed = CountArray(weights);
            if (GUILayout.Button(new GUIContent((_openIdleW ? "v   " : ">   ") + "IDLE CHOICE (17)" + (changed > 0 ? "      * " + changed + " changed" : ""),
                    "how often the vale's idle selector picks each idle verb (1 = today; 0 = never; 4 = four times as likely)"),
                    LabStyle.Group, GUILayout.Height(26f)))
            {
                _openIdleW = !_openIdleW;
                LabGui.Relayout();
            }
            if (!_openIdleW || weights == null) return;
            int n = Math.Min(weights.Length, ResidentExpr.IDLE.Length);
            for (int i = 0; i < n; i++)
            {
                string name = ResidentExpr.IDLE[i];
                int verb = ExprVerbs.IndexOf(name);
                GUILayout.BeginHorizontal();
                bool playing = verb >= 0 && _verb == verb;
                if (GUILayout.Button(new GUIContent(playing ? "[]" : ">", "play '" + name + "' on the lab buddies"),
                        playing ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(30f), GUILayout.Height(20f)) && verb >= 0)
                    PlayVerb(verb);
                float w = weights[i];
                if (LabGui.Float("iw:" + i, new GUIContent(name, "how often the vale picks '" + name + "' when a buddy idles (1 = today)"), ref w, 0f, 4f, 1f, 116f))
                {
                    weights[i] = w;
                    Changed(false);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(4f);
        }

        /// <summary>
        /// The motes preview: "own" is a null bucket, and any bucket forces every buddy's motes
        /// into it. The change needs a rebuild because Rebuild hands MotesBucket to the stage. Each
        /// buddy's own bucket is listed, with the preview noted when it differs.
        /// </summary>
        private void DrawMotesNote()
        {
            GUILayout.Space(6f);
            GUILayout.Label("PREVIEW MATERIAL  (lab only, never baked -- each buddy's motes come from its own material, the war read)", LabStyle.Head);
            GUILayout.BeginHorizontal();
            bool changed = false;
            if (LabGui.Pick(MotesBucket == null, "own", GUILayout.Height(24f)) && MotesBucket != null)
            {
                MotesBucket = null;
                changed = true;
            }
            foreach (string bucket in BuddyMotes.BUCKETS)
            {
                if (LabGui.Pick(MotesBucket == bucket, bucket, GUILayout.Height(24f)) && MotesBucket != bucket)
                {
                    MotesBucket = bucket;
                    changed = true;
                }
            }
            GUILayout.EndHorizontal();
            if (changed) Rebuild(false);
            GUILayout.Label("The lab draws motes whenever 'motes on' is ON (whatever 'Where motes show' says); the phone shows them only where that group puts them.", LabStyle.Help);
            foreach (BuddyStage.Creature c in Stage.Creatures)
            {
                string bucket = BucketOf(c.Seed);
                GUILayout.Label(c.Seed + ":  " + bucket + "  -- " + MoteKind(bucket) +
                                (MotesBucket != null && MotesBucket != bucket ? "   (previewed as " + MotesBucket + ")" : ""), LabStyle.Small);
            }
            if (!Fx.motes.on)
                GUILayout.Label("motes are OFF (the game's default until you bake them on).", LabStyle.LabelDim);
        }

        /// <summary>
        /// The ALIVE toggle repeated on the IDLE tab; it writes the same flag as the toolbar button
        /// and the stage's LifeMotion.
        /// </summary>
        private void DrawIdleNote()
        {
            GUILayout.Label("These act on the vale's always-alive motion (residents, arena fighters at rest). The lab shows it while ALIVE is on:", LabStyle.Help);
            bool alive = AliveMotion;
            if (LabGui.Bool("lab:alive", new GUIContent("show alive motion", "lab view only: layer the vale's always-alive motion on the idle / sleep poses (the portrait and the card never wear it)"),
                    ref alive, true, LabelW))
            {
                AliveMotion = alive;
                Stage.LifeMotion = alive;
            }
            if (Stage.Pose != "idle" && Stage.Pose != "sleep")
                GUILayout.Label("(it shows on the idle and sleep poses; walk cadence shows on walk)", LabStyle.Small);
            GUILayout.Space(4f);
        }

        /// <summary>
        /// A short word for each motes bucket; an unknown bucket, including "?", gives "?".
        /// </summary>
        private static string MoteKind(string bucket)
        {
            switch (bucket)
            {
                case "plasma": return "wisps rising";
                case "crystalline": return "glints";
                case "organic": return "pollen motes";
                case "ceramic": return "dust";
                case "metallic": return "static sparks";
                default: return "?";
            }
        }

        #endregion
        #region The species viewer (state, pose, capture walk; SPECIES toggle in the tool bar above)

        /// <summary>the capture walk's hold on each view, in seconds</summary>
        private const float SP_VIEW_S = 1.5f;

        /// <summary>
        /// The launch arguments are read once, when the class is first used; each holds the
        /// argument after its flag, or null when the flag is absent or last.
        /// </summary>
        private static readonly string SpArg = ArgOf("-buddy-species");
        private static readonly string SpLooksArg = ArgOf("-buddy-species-looks");
        /// <summary>
        /// Six camera views as parallel arrays of names, theta and phi. The top and under views sit
        /// 0.16 rad off the poles. The capture walk uses the first five and replaces "under" with
        /// its flare view.
        /// </summary>
        private static readonly string[] SP_VIEW_NAMES = { "front", "side", "back", "3-4", "top", "under" };
        private static readonly float[] SP_VIEW_THETA = { 0, (float)(Math.PI / 2), (float)Math.PI, 0.7f, 0, 0 };
        private static readonly float[] SP_VIEW_PHI = {
            (float)(Math.PI / 2), (float)(Math.PI / 2), (float)(Math.PI / 2), (float)(Math.PI / 2) - 0.25f, 0.16f,
            (float)Math.PI - 0.16f
        };
        /// <summary>the capture walk's ways: "both", "projected", "printable" (default = the current way)</summary>
        private static readonly string SpWaysArg = ArgOf("-buddy-species-ways");
        /// <summary>
        /// This flag needs only to be present; it takes no value.
        /// </summary>
        private static readonly bool SpSummonArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-buddy-species-summon") >= 0;
        /// <summary>
        /// The local target point, (0, 0, 1), that every summon in the viewer is cast toward.
        /// </summary>
        private static readonly Vector3 SpTarget = new Vector3(0f, 0f, 1f);
        /// <summary>
        /// Summon walk step names by _smStep (0 hint, 1 offence, 2 defence), padded to the same
        /// width for the log.
        /// </summary>
        private static readonly string[] SM_KIND = { "hint   ", "offence", "defence" };

        /// <summary>one grown buddy of the viewer's list</summary>
        private sealed class SpEntry
        {
            /// <summary>
            /// Display name: a form name, "Kitchen sink", or "vale: " plus the resident's name.
            /// </summary>
            public string Name;
            public EvoPlan Plan;
            public TraitTree Tree;
            public FormReport Rep;
            public Sim Life;       // a LIVING resident of the open vale, else null
            public bool Live;      // re-read from Life every frame (it ages)
            /// <summary>
            /// Life fraction for entries that are not live; the demo forms all use 0.4.
            /// </summary>
            public float LifeF = 0.4f;
            public SpEntry() { }
        }

        /// <summary>
        /// The first _spBase entries are the demo forms; any entries after them are vale residents
        /// added by SpeciesAddVale.
        /// </summary>
        private readonly List<SpEntry> _spList = new List<SpEntry>();
        internal bool SpeciesOn;
        /// <summary>
        /// Selected entry; clamped into the list wherever it is used to index.
        /// </summary>
        private int _spSel;
        /// <summary>
        /// Number of demo entries; the form buttons, the capture walk and the summon walk cover
        /// only these.
        /// </summary>
        private int _spBase;
        private EvoFigure _spFig;
        private EvoPlan _spDraw;     // the DRAWN plan; the entry's plan stays clean
        private FormSummon _spAura;
        /// <summary>
        /// The viewer's own clock, in seconds; it drives the pose, blink, gaze and the vale shader
        /// time.
        /// </summary>
        private double _spT;
        /// <summary>
        /// Idle or walk pose; the capture walk sets walk on odd entries.
        /// </summary>
        private bool _spWalk;
        private double _spMs;
        private int _spRenderers;
        private float _spStart = -1f;
        /// <summary>
        /// Capture walk running; while it is, the user cannot orbit.
        /// </summary>
        private bool _spCapture;
        /// <summary>
        /// Set once the launch arguments have been acted on, so they run only once per session.
        /// </summary>
        private bool _spCapDone;
        /// <summary>
        /// Capture walk position: entry, view and way index.
        /// </summary>
        private int _spCapEntry;
        private int _spCapView;
        private int _spCapWay;
        /// <summary>
        /// Seconds spent on the current capture view; the line is logged at 1 s (0.3 s for the
        /// flare) and the walk moves on at SP_VIEW_S.
        /// </summary>
        private float _spCapAt;
        private bool _spCapLogged;
        private string _spNote = "";
        /// <summary>
        /// The ways the capture walk covers, chosen from the ways argument.
        /// </summary>
        private string[] _spWays;

        // the summon walk: the kind at each form's phase peak -> the budget line a human reads.
        private bool _smWalk;
        /// <summary>
        /// Summon walk state: the entry and step, the step clock, the time the peak was first seen
        /// (-1 before), and whether the step's line has been logged and the summon released.
        /// </summary>
        private bool _smLogged;
        private bool _smLet;
        private int _smEntry;
        private int _smStep;
        private float _smAt;
        private float _smPeakT;
        /// <summary>
        /// The coarsest the capture walk's print check allows: knobs finer than 0.25 mm are raised
        /// to it.
        /// </summary>
        private const float CHECK_MM = 0.25f;

        /// <summary>one forge at a time, real wall time, answer read from the frame</summary>
        private Thread _spPrJob;
        /// <summary>
        /// Written by the forge thread and read by the GUI thread, so it is volatile; a non-null
        /// value means a report is waiting for SpeciesPrintFinish.
        /// </summary>
        private volatile EvoPrintReport _spPrDone;
        /// <summary>
        /// The last finished report; the SOLID switch and the status text read it.
        /// </summary>
        private EvoPrintReport _spPrLast;
        private EvoFigure _spPrFig;          // the figure the last forge belongs to (a rebuild beside it drops the solid)
        private bool _spSolidOn;             // SHOW THE SOLID: the printed watertight model drawn in the figure's place
        private bool _spFigHid;              // the figure hidden while the solid copies its transform
        private GameObject _spSolidGo;
        private Mesh _spSolidMesh;
        private Material _spSolidMat;
        /// <summary>
        /// Form, way and STL path of the last forge; the STL path stays empty unless the report was
        /// proven and the file was written.
        /// </summary>
        private string _spPrForm = "", _spPrWay = "", _spPrStl = "";

        /// <summary>
        /// The capture walk's print check runs on this thread during the walk and logs one report
        /// line per form and way. The detail in use is logged once per session, and any failure is
        /// logged and not thrown.
        /// </summary>
        private void SpeciesPrintCheck(EvoFigure fig, string form, string way)
        {
            if (fig == null) return;
            try
            {
                if (!_spPrNoted)
                {
                    _spPrNoted = true;
                    Debug.Log("[EVO-PRINT] the walk's check forges at " +
                        SpeciesKnobs(true).voxelMm.ToString("0.00", CultureInfo.InvariantCulture) +
                        " mm detail (the PRINT button: the PRINT tab's own)");
                }
                EvoPrintReport d = EvoPrint.Check(EvoPrintCapture.Capture(fig, null), SpeciesKnobs(true));
                Debug.Log(LabText.Ascii(d.Line(form, way)));
            }
            catch (Exception e)
            {
                Debug.LogError("[EVO-PRINT] " + LabText.Ascii(form) + " " + way + " FAILED: capture " + LabText.Ascii(e.Message));
            }
        }

        /// <summary>the launch modifier's value (the argument after its name), else null</summary>
        private static string ArgOf(string name)
        {
            // A flag with nothing after it counts the same as an absent flag: null.
            string[] args = Environment.GetCommandLineArgs();
            int k = Array.IndexOf(args, name);
            if (k < 0 || k + 1 >= args.Length) return null;
            return args[k + 1];
        }

        /// <summary>
        /// The SPECIES toolbar button: leave when on, enter when off.
        /// </summary>
        internal void ToggleSpecies()
        {
            if (SpeciesOn) { SpeciesLeave(); return; }
            SpeciesEnter();
        }

        /// <summary>
        /// Entering makes sure the parts kit is loaded, builds the species list on first use (later
        /// entries reuse it), and hides the stage before the figure is built. Any failure,
        /// including an empty list, turns the viewer off again and shows the stage.
        /// </summary>
        private void SpeciesEnter()
        {
            if (Stage == null) return;
            try
            {
                EvoPartsKit.Ensure(Path.Combine(LabPaths.Lab, "evo"));
                if (_spList.Count == 0) SpeciesList();
                if (_spList.Count == 0) throw new Exception("no FORM founder could be grown");
                SpeciesOn = true;
                SpeciesHideStage();
                _spSel = Mathf.Clamp(_spSel, 0, _spList.Count - 1);
                SpeciesBuild(true);
                _app.Say("SPECIES viewer ON: one grown body, awake -- orbit all the way round (left-drag), pick a form, sculpted vs projected per part kind. Press SPECIES again for the buddy viewer.", false);
            }
            catch (Exception e)
            {
                SpeciesOn = false;
                _app.Say("SPECIES viewer failed: " + LabText.Ascii(e.Message), true);
                Debug.LogError("[EVO-VIEW] " + LabText.Ascii(e.ToString()));
                SpeciesShowStage();
            }
        }

        /// <summary>
        /// Leaving destroys the solid view, summon and figure, shows the stage, and rebuilds it
        /// with framing, so the buddy viewer comes back as it was.
        /// </summary>
        private void SpeciesLeave()
        {
            SpeciesOn = false;
            _spCapture = false;
            SpeciesSolidShow(null);
            if (_spAura != null) { _spAura.Destroy(); _spAura = null; }
            if (_spFig != null) { _spFig.Dispose(); _spFig = null; }
            SpeciesShowStage();
            Rebuild(true);
            LabGui.Relayout();
        }

        /// <summary>
        /// Hides each stage figure and its shadow; Rebuild calls this again while the viewer is on,
        /// because a build shows them.
        /// </summary>
        private void SpeciesHideStage()
        {
            if (Stage == null) return;
            foreach (BuddyStage.Creature c in Stage.Creatures)
            {
                if (c.Fig != null && c.Fig.Space != null) c.Fig.Space.gameObject.SetActive(false);
                if (c.Shadow != null) c.Shadow.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Shadows come back only when polish is on, since the contact shadow belongs to polish.
        /// </summary>
        private void SpeciesShowStage()
        {
            if (Stage == null) return;
            foreach (BuddyStage.Creature c in Stage.Creatures)
            {
                if (c.Fig != null && c.Fig.Space != null) c.Fig.Space.gameObject.SetActive(true);
                if (c.Shadow != null) c.Shadow.gameObject.SetActive(Fx.polish);
            }
        }

        /// <summary>
        /// Grows each demo seed as a founder and keeps the valid forms. The name and plan go by the
        /// seed's position, not the list count: positions 0 to 7 take their form's name, the rest
        /// are named "Kitchen sink", and position 8 gets the kitchen-sink plan. _spBase then marks
        /// the end of the demo part before the vale is appended.
        /// </summary>
        private void SpeciesList()
        {
            _spList.Clear();
            List<string> seeds = LabEvolution.FormDemoSeeds();
            for (int i = 0; i < seeds.Count; i++)
            {
                FormReport rep = Reports.FormOf(DiploidLife.NewSim(Founders.Build(seeds[i], false, true, true, true, true)));
                if (!rep.Valid) continue;
                TraitTree tree = FormAdapter.Live(rep.Traits);
                EvoPlan plan = FormAdapter.Plan(rep);
                // MassScale is set to 1 on every demo plan.
                plan.MassScale = 1f;
                string name = i < 8 ? EvoPlan.FORMS[rep.Form] : "Kitchen sink";
                if (i == 8) plan = LabEvolution.KitchenSinkPlan(tree);
                _spList.Add(new SpEntry { Name = name, Plan = plan, Tree = tree, Rep = rep, LifeF = 0.4f });
            }
            _spBase = _spList.Count;
            SpeciesAddVale();
        }

        /// <summary>the open EVOLUTION vale's living form buddies, listed after the demo forms (up to 64)</summary>
        private void SpeciesAddVale()
        {
            while (_spList.Count > _spBase) _spList.RemoveAt(_spList.Count - 1);
            // The list is first trimmed back to the demo entries, so a repeat VALE press replaces
            // the vale part instead of adding to it. With no open evolution vale nothing more is
            // added.
            LabEvolution lab = LabEvolution.Current;
            ValeShared vale = lab != null ? lab.Vale : null;
            if (vale == null) return;
            // At most 64 residents are listed; dead ones, ones without a form and ones whose
            // report is not valid are skipped.
            for (int i = 0; i < vale.Residents.Count && _spList.Count < _spBase + 64; i++)
            {
                Sim sim = vale.Residents[i];
                if (sim == null || sim.Form == null || !sim.Alive) continue;
                FormReport rep = Reports.FormOf(sim);
                if (!rep.Valid) continue;
                _spList.Add(new SpEntry
                {
                    Name = "vale: " + LabText.Ascii(lab.NameOfSeed(sim.GenomeSeed)),
                    Plan = FormAdapter.Plan(rep),
                    Tree = FormAdapter.Live(rep.Traits),
                    Rep = rep,
                    Life = sim,
                    Live = true,
                    LifeF = rep.LifeF
                });
            }
        }

        /// <summary>
        /// Rebuilds the figure for the selected entry. The old summon and figure are destroyed
        /// first, the draw plan is derived from the entry's plan, the pattern settings come from
        /// the entry's report, and a summon is made only in the projected way. The figure is posed
        /// once before renderers are counted and the camera fitted.
        /// </summary>
        private void SpeciesBuild(bool frame)
        {
            if (_spAura != null) { _spAura.Destroy(); _spAura = null; }
            if (_spFig != null) { _spFig.Dispose(); _spFig = null; }
            if (_spList.Count == 0) return;
            SpEntry e = _spList[Mathf.Clamp(_spSel, 0, _spList.Count - 1)];
            Stopwatch sw = Stopwatch.StartNew();
            _spDraw = FormAdapter.DrawPlan(e.Plan, e.Tree);
            _spFig = new EvoFigure(_app.Kit, Tune, _spDraw);
            if (e.Rep != null)
            {
                _spFig.PatKind = e.Rep.PatKind;
                _spFig.PatContrast = e.Rep.PatContrast;
                _spFig.PatHue = e.Rep.PatHue;
                _spFig.PatFeed = e.Rep.PatFeed;
                _spFig.PatKill = e.Rep.PatKill;
                _spFig.PatScale = e.Rep.PatScale;
            }
            _spFig.Build(e.Tree, Stage.Parent);
            if (!EvoFormLook.Printable)
                _spAura = new FormSummon(_spFig, _app.Kit, e.Plan.Form, e.Tree.cacheKey, e.Tree.hue, e.Tree.irisHue);
            _spMs = sw.Elapsed.TotalMilliseconds;
            SpeciesPose(0f);
            _spRenderers = _spFig.CountRenderers();
            if (frame) SpeciesFit();
        }

        /// <summary>
        /// Poses the figure for this frame. A live resident's report is re-read each frame, so its
        /// age, plan and scars follow the vale; other entries use their fixed LifeF. An idle pose
        /// can get the always-alive motion, the eyes blink, and the gaze sways.
        /// </summary>
        private void SpeciesPose(float dt)
        {
            if (_spFig == null) return;
            SpEntry e = _spList[Mathf.Clamp(_spSel, 0, _spList.Count - 1)];
            if (e.Live && e.Life != null && e.Life.Alive)
            {
                FormReport rep = Reports.FormOf(e.Life);
                if (rep.Valid)
                {
                    e.Rep = rep;
                    e.LifeF = rep.LifeF;
                    FormAdapter.Refresh(e.Plan, rep);
                    _spFig.SetBody(rep.LifeF, rep.Scars, rep.ScarCount);
                }
            }
            else _spFig.SetBody(e.LifeF, null, 0);

            // With no anim idle settings, a fresh default Idle supplies the cadence and the
            // alive-motion values.
            BuddyAnim.Idle idle = Anim != null ? Anim.idle : null;
            if (idle == null) idle = new BuddyAnim.Idle();
            PoseState ps = new PoseState
            {
                cx = 0, floorY = 0, Ht = 2.2f, walkP = 0, moving = _spWalk, yaw = 0,
                lifeF = Math.Max(0.02, e.LifeF), act = _spWalk ? 1 : 0, sleep = false, alive = true,
                t = _spT, face = 1, moodHue = 190
            };
            // Walk phase runs at twice the idle cadence and wraps at 1. Example: cadence 0.8 at t
            // = 1.0 gives 1.6 % 1 = 0.6.
            if (_spWalk) ps.walkP = _spT * 2 * idle.cadence % 1;
            ps.pose = EvoRig2D.PoseOf(ps);
            if (!_spWalk && AliveMotion) BuddyStage.AliveMotion(ps.pose, ps.t, 1, idle);

            // a blink every 4.2 s
            double blinkT = _spT % 4.2 - 3.9;
            // One blink per 4.2 s: blinkT lies in (0, 0.2) from 3.9 to 4.1 s of each period, and
            // the eye closes along a sine. Example: t = 4.0 gives blinkT 0.1, sin(pi/2) = 1, so
            // eyeOpen = 0, fully shut mid-blink.
            double eyeOpen = blinkT > 0 && blinkT < 0.2 ? 1 - Math.Sin(blinkT / 0.2 * Math.PI) : 1;
            EvoRig rig = EvoRig2D.RigOf(e.Tree, _spDraw ?? e.Plan, ps);
            BuddyState st = new BuddyState
            {
                dt = dt, t = ps.t, eyeOpen = eyeOpen, arousal = 0.18, act = ps.act, moving = _spWalk,
                walkP = ps.walkP, gazeX = Math.Sin(_spT * 0.7) * 0.3, gazeY = 0, gazeK = 0.6
            };
            // The camera position in the figure root's local space, handed to the figure and the
            // summon.
            if (_app.Cam != null && _spFig.Root != null)
                _spFig.EyeLocal = _spFig.Root.InverseTransformPoint(_app.Cam.transform.position);
            _spFig.Pose(rig, st);
            // The root is shifted by the rig's centre and floor so the body stands centred on the
            // stage origin with its floor at 0.
            _spFig.Root.localPosition = new Vector3((float)-rig.cxb, (float)-rig.floorY, 0f);
            if (_spAura != null)
                _spAura.Tick(dt, (float)_spT, rig, _spFig.EyeLocal, Mathf.Abs(_spFig.Root.lossyScale.y), 0f);
        }

        /// <summary>
        /// Aims the camera at the union of the figure's enabled renderers. The radius is the
        /// largest extent times 1.15 plus 1.8, held between 3 and 40. Example: a body 2.4 tall and
        /// widest that way gives 2.76 + 1.8 = 4.56. With no enabled renderer the camera is left
        /// alone.
        /// </summary>
        private void SpeciesFit()
        {
            if (_spFig == null || _spFig.Space == null) return;
            bool any = false;
            Bounds bounds = default(Bounds);
            foreach (Renderer r in _spFig.Space.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            if (!any) return;
            Stage.CamTarget = -Stage.Parent.InverseTransformPoint(bounds.center);
            Vector3 size = bounds.size;
            Stage.CamRadius = Mathf.Clamp(Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 1.15f + 1.8f, 3f, 40f);
        }

        /// <summary>
        /// Sets one of the six preset angles and refits, so every view frames the whole body.
        /// </summary>
        private void SpeciesView(int v)
        {
            Stage.CamTheta = SP_VIEW_THETA[v];
            Stage.CamPhi = SP_VIEW_PHI[v];
            SpeciesFit();
        }

        /// <summary>
        /// One viewer frame in a fixed order: clock, shader globals, capture walk, summon walk,
        /// pose, then orbit (only when no walk runs) and the camera placement.
        /// </summary>
        private void SpeciesFrame(float dt, bool input)
        {
            _spT += dt;
            SpeciesGlobals();
            SpeciesCapture(dt);
            SpeciesSummonWalk(dt);
            SpeciesPose(dt);
            if (input && !_spCapture && !_smWalk) Orbit();
            Stage.PlaceCamera(_app.Cam);
        }

        /// <summary>the vale shaders' globals the lab does not set otherwise: no fog, full glow, the viewer's clock</summary>
        private void SpeciesGlobals()
        {
            // Fog near and far are set to 10000 and 20000.
            Shader.SetGlobalVector("_ValeFogNF", new Vector4(10000f, 20000f, 0f, 0f));
            Shader.SetGlobalVector("_ValeGlowK", new Vector4(1f, 0f, 0f, 0f));
            Shader.SetGlobalFloat("_ValeTime", (float)_spT);
        }

        /// <summary>launch modifiers: "-buddy-species {all|name|index}", with "-buddy-species-summon" the summon
        /// walk, "-buddy-species-looks" and "-buddy-species-ways" -- once, 1.2 s after the lab starts</summary>
        private void SpeciesArgs(float dt)
        {
            // Nothing to do without the species argument, once it has been handled, or while a
            // walk already runs.
            if (SpArg == null || _spCapDone || (SpeciesOn && (_spCapture || _smWalk))) return;
            // The first call records the start; the argument waits 1.2 s from there.
            if (_spStart < 0f) _spStart = Time.unscaledTime;
            if (Time.unscaledTime - _spStart < 1.2f) return;
            // If the user has turned the viewer on by hand meanwhile, the argument waits:
            // _spCapDone is not yet set, so it fires after they leave.
            if (SpeciesOn) return;
            _spCapDone = true;
            // The looks argument sets every part kind: "projected" projects all, any other value
            // sculpts all.
            if (SpLooksArg != null) EvoFormLook.SetAll(SpLooksArg == "projected");
            SpeciesEnter();
            if (!SpeciesOn) return;

            // "all" with the summon flag walks each demo form's summons in way A, starting from
            // the first form at the front view, with the clock 0.6 s behind zero before the first
            // step counts.
            if (SpArg == "all" && SpSummonArg)
            {
                EvoFormLook.SetWay(false);
                _smWalk = true;
                _smEntry = 0;
                _smStep = 0;
                _smAt = -0.6f;
                _smLogged = false;
                Debug.Log("[EVO-SUMMON] walk: " + _spBase +
                          " forms x (hint front, offence peak 3-4, defence peak front), WAY A; budget per summon: quads <= " +
                          2400 + ", particles <= " + 420 + ", meshes <= 1 (+ the stone giant's renderers)");
                _spSel = 0;
                SpeciesBuild(false);
                SpeciesView(0);
                return;
            }
            if (SpArg == "all")
            {
                // Ways for the capture walk: "both" runs projected then printable, "projected" or
                // "printable" runs that one, and anything else runs the current way.
                _spWays = SpWaysArg == "both" ? new[] { "projected", "printable" }
                    : (SpWaysArg == "projected" || SpWaysArg == "printable") ? new[] { SpWaysArg }
                    : new[] { EvoFormLook.WayName };
                _spCapture = true;
                _spCapEntry = 0;
                _spCapView = 0;
                _spCapWay = 0;
                // A 0.6 s settle wait before the first view counts.
                _spCapWait = 0.6f;
                _spSel = 0;
                _spCapAt = -1f;
                Debug.Log("[EVO-VIEW] walk: " + _spBase + " forms x ways " + string.Join("+", _spWays) + " x " +
                          (SP_VIEW_NAMES.Length - 1) + " views (+ a FLARE in projected), awake; looks " + EvoFormLook.Summary());
                SpeciesCapEnter();
                return;
            }
            // Any other value picks a demo form: a number is taken as the index; otherwise the
            // first name starting with the value (ignoring case) is used, and no match means entry
            // 0. The pick is clamped into the list.
            int pick;
            if (!int.TryParse(SpArg, out pick))
            {
                pick = 0;
                for (int i = 0; i < _spBase; i++)
                {
                    if (_spList[i].Name.StartsWith(SpArg, StringComparison.OrdinalIgnoreCase)) { pick = i; break; }
                }
            }
            _spSel = Mathf.Clamp(pick, 0, _spList.Count - 1);
            SpeciesBuild(true);
        }

        /// <summary>
        /// Steps the capture walk: each view is held for SP_VIEW_S, with its line logged partway
        /// through. Views advance within a way, ways within an entry, and entries up to _spBase.
        /// Printable covers five views and projected six, the sixth being the flare. Example: both
        /// ways over 9 forms log 9 x (6 + 5) = 99 views.
        /// </summary>
        private void SpeciesCapture(float dt)
        {
            if (!_spCapture) return;
            // The settle wait counts down before the first view; when it runs out, the view clock
            // starts at 0.
            if (_spCapWait > 0f)
            {
                _spCapWait -= dt;
                if (_spCapWait > 0f) return;
                _spCapAt = 0f;
            }
            _spCapAt += dt;
            bool flare = _spCapView >= SP_VIEW_NAMES.Length - 1;
            if (!_spCapLogged && _spCapAt >= (flare ? 0.3f : 1f))
            {
                _spCapLogged = true;
                // The view is refitted before it is logged, except on the flare view.
                if (!flare) SpeciesFit();
                CultureInfo ic = CultureInfo.InvariantCulture;
                string summon = "";
                if (_spAura != null)
                    summon = "  summon " + EvoPlan.FORMS[_spAura.Form] + " " + _spAura.PhaseName + " quads " + _spAura.Quads +
                             " meshes " + _spAura.Meshes + " particles " + _spAura.Particles;
                Debug.Log("[EVO-VIEW] " + _spList[_spCapEntry].Name.PadRight(11) + " " + _spWays[_spCapWay] + " " +
                          (flare ? "flare" : SP_VIEW_NAMES[_spCapView]).PadRight(5) + " renderers " + _spFig.CountRenderers() +
                          "  build " + _spMs.ToString("0.0", ic) + " ms  light quads " + _spFig.ProjQuads + summon);
            }
            if (_spCapAt < SP_VIEW_S) return;
            _spCapAt = 0f;
            _spCapLogged = false;
            _spCapView++;
            // Past the last view of the way, the walk moves to the next way, and past the last way
            // to the next entry; odd entries walk and even ones idle.
            bool projected = _spWays[_spCapWay] == "projected";   // only the projected way has the flare view
            if (_spCapView >= (projected ? SP_VIEW_NAMES.Length : SP_VIEW_NAMES.Length - 1))
            {
                _spCapView = 0;
                _spCapWay++;
                if (_spCapWay >= _spWays.Length)
                {
                    _spCapWay = 0;
                    _spCapEntry++;
                    // After the last demo entry the walk ends and logs "done"; the viewer stays
                    // on.
                    if (_spCapEntry >= _spBase)
                    {
                        _spCapture = false;
                        Debug.Log("[EVO-VIEW] done");
                        return;
                    }
                    _spSel = _spCapEntry;
                    _spWalk = _spCapEntry % 2 == 1;
                }
                SpeciesCapEnter();
                return;
            }
            SpeciesCapStep();
        }

        /// <summary>
        /// Starts a way for the current entry: the look way is switched, the figure rebuilt, the
        /// print check run at once on this thread, and the first view set.
        /// </summary>
        private void SpeciesCapEnter()
        {
            EvoFormLook.SetWay(_spWays[_spCapWay] == "printable");
            _spSel = _spCapEntry;
            SpeciesBuild(false);
            SpeciesPrintCheck(_spFig, _spList[_spCapEntry].Name, _spWays[_spCapWay]);
            SpeciesCapStep();
        }

        /// <summary>
        /// Views 0 to 4 are plain camera presets. The last slot puts the camera at the 3/4 view and
        /// casts a full-strength offence summon, when the figure has one.
        /// </summary>
        private void SpeciesCapStep()
        {
            if (_spCapView < SP_VIEW_NAMES.Length - 1) { SpeciesView(_spCapView); return; }
            SpeciesView(3);
            if (_spAura != null) _spAura.SummonLocal(SummonKind.Offence, 1f, SpTarget);
        }

        /// <summary>
        /// Walks each demo form's summons. Step 0 (hint) logs at 1 s and moves to offence at 1.6 s.
        /// Offence and defence wait for the summon's peak (giving up after 7 s with a NEVER PEAKED
        /// line), log the budget 0.2 s after the peak, release it 2.2 s after the peak, and move on
        /// once it is inactive or 4.5 s after the peak.
        /// </summary>
        private void SpeciesSummonWalk(float dt)
        {
            if (!_smWalk) return;
            _smAt += dt;
            // The clock starts below zero after each entry change, so the first logs wait for the
            // new figure.
            if (_smAt < 0f || _spList.Count == 0) return;
            CultureInfo ic = CultureInfo.InvariantCulture;
            string name = _spList[Mathf.Clamp(_smEntry, 0, _spList.Count - 1)].Name.PadRight(11);
            FormSummon aura = _spAura;
            if (_smStep == 0)
            {
                if (!_smLogged && _smAt >= 1f)
                {
                    _smLogged = true;
                    Debug.Log("[EVO-SUMMON] " + name + " hint    quads " + (aura != null ? aura.Quads : 0) +
                              " particles " + (aura != null ? aura.Particles : 0) +
                              " ms " + (aura != null ? aura.Ms : 0f).ToString("0.00", ic) +
                              "  body renderers " + (_spFig != null ? _spFig.CountRenderers() : 0));
                }
                if (_smAt < 1.6f) return;
                SpeciesSummonStep(1);
                return;
            }
            // A form without a summon (none is made in the printable way) skips straight to the
            // next entry.
            if (aura == null) { SpeciesSummonNext(); return; }
            if (!_smLogged)
            {
                if (!aura.AtPeak)
                {
                    if (_smAt > 7f)
                    {
                        Debug.Log("[EVO-SUMMON] " + name + " " + SM_KIND[_smStep] + " NEVER PEAKED (phase " + aura.PhaseName + ")");
                        _smLogged = true;
                        _smPeakT = _smAt;
                    }
                    return;
                }
                // The peak time is stamped once, and the log waits 0.2 s past it.
                if (_smPeakT < 0f) _smPeakT = _smAt;
                if (_smAt - _smPeakT < 0.2f) return;
                SpeciesFit();
                bool giant = aura.Form == 6;   // the stone giant brings its own renderers
                // Budget per summon: at most 2400 quads and 420 particles, and 1 mesh; form 6 is
                // allowed 170 more meshes.
                bool ok = aura.Quads <= 2400 && aura.Particles <= 420 && aura.Meshes <= 1 + (giant ? 170 : 0);
                Debug.Log("[EVO-SUMMON] " + name + " " + SM_KIND[_smStep] + " peak quads " + aura.Quads + " meshes " + aura.Meshes +
                          " particles " + aura.Particles + " ms " + aura.Ms.ToString("0.00", ic) + "  (act max quads " + aura.PeakQuads +
                          ", " + aura.PeakMs.ToString("0.00", ic) + " ms)  budget " + (ok ? "ok" : "OVER") +
                          "  camera r " + Stage.CamRadius.ToString("0.0", ic));
                _smLogged = true;
                _smPeakT = _smAt;
                return;
            }
            if (!_smLet)
            {
                // 2.2 s after the peak the held peak is released and the summon dismissed, once
                // only.
                if (_smAt - _smPeakT < 2.2f) return;
                _smLet = true;
                aura.HoldPeak = false;
                aura.Dismiss();
                return;
            }
            if (aura.Active && _smAt - _smPeakT < 4.5f) return;
            if (_smStep == 1) { SpeciesSummonStep(2); return; }
            SpeciesSummonNext();
        }

        /// <summary>
        /// Resets the step clock and flags; offence is watched from the 3/4 view and defence from
        /// the front. The summon is cast with HoldPeak set, so the walk can measure the peak before
        /// it lets go.
        /// </summary>
        private void SpeciesSummonStep(int step)
        {
            _smStep = step;
            _smAt = 0f;
            _smLogged = false;
            _smLet = false;
            _smPeakT = -1f;
            SpeciesView(step == 1 ? 3 : 0);
            if (_spAura != null)
            {
                _spAura.HoldPeak = true;
                _spAura.SummonLocal(step == 1 ? SummonKind.Offence : SummonKind.Defence, 1f, SpTarget);
            }
        }

        /// <summary>
        /// Moves to the next demo entry at idle and the front view, or ends the walk after the last
        /// one.
        /// </summary>
        private void SpeciesSummonNext()
        {
            _smEntry++;
            if (_smEntry >= _spBase)
            {
                _smWalk = false;
                Debug.Log("[EVO-VIEW] done");
                return;
            }
            _spSel = _smEntry;
            _spWalk = false;
            SpeciesBuild(false);
            SpeciesView(0);
            _smStep = 0;
            _smAt = -0.3f;
            _smLogged = false;
            _smLet = false;
            _smPeakT = -1f;
        }

        /// <summary>
        /// The species toolbar: the SPECIES ON pick (which always shows as on; clicking it leaves),
        /// the demo form buttons, previous and next over the whole list, VALE, pose, camera views,
        /// the way, the summon buttons and the part looks.
        /// </summary>
        private void DrawSpeciesTool(Rect r)
        {
            GUILayout.BeginArea(new Rect(r.x + 10f, r.y + 5f, r.width - 20f, r.height - 8f));
            GUILayout.BeginHorizontal();
            if (LabGui.Pick(true, new GUIContent("SPECIES ON", "back to today's buddy viewer (presets, bake and save are the buddy viewer's; this mode never touches them)"),
                    GUILayout.Width(100f), GUILayout.Height(26f)))
            {
                // Leaving in the middle of the layout closes the open horizontal group and area
                // before returning, so the GUI layout stays balanced.
                SpeciesLeave();
                GUILayout.EndHorizontal();
                GUILayout.EndArea();
                return;
            }
            GUILayout.Label("FORM", LabStyle.Head, GUILayout.Width(44f));
            for (int i = 0; i < _spBase; i++)
            {
                // Only the demo entries get buttons, with names cut to 9 characters.
                string name = _spList[i].Name.Length > 9 ? _spList[i].Name.Substring(0, 9) : _spList[i].Name;
                if (LabGui.Pick(_spSel == i, name, GUILayout.Width(i == 8 ? 82f : 86f), GUILayout.Height(26f)))
                {
                    _spSel = i;
                    SpeciesBuild(true);
                }
            }
            GUILayout.Space(8f);
            if (GUILayout.Button(new GUIContent("<", "the previous buddy (the nine, then the open EVOLUTION vale's form lives)"), LabStyle.Btn, GUILayout.Width(30f), GUILayout.Height(26f)))
            {
                // Previous and next wrap over the whole list, vale entries included. Example: with
                // 12 entries, previous from 0 gives 11.
                _spSel = (_spSel + _spList.Count - 1) % _spList.Count;
                SpeciesBuild(true);
            }
            if (GUILayout.Button(">", LabStyle.Btn, GUILayout.Width(30f), GUILayout.Height(26f)))
            {
                _spSel = (_spSel + 1) % _spList.Count;
                SpeciesBuild(true);
            }
            // VALE re-reads the open vale's residents and does not rebuild; the selected entry is
            // left as it is.
            if (GUILayout.Button(new GUIContent("VALE", "re-list the open EVOLUTION vale's FORM buddies after the nine"), LabStyle.Btn, GUILayout.Width(52f), GUILayout.Height(26f)))
            {
                SpeciesAddVale();
                _app.Say("SPECIES: " + (_spList.Count - _spBase) + " form buddies of the open vale listed", false);
            }
            // Shows the one-based position and the selected entry's name.
            GUILayout.Label((_spSel + 1) + "/" + _spList.Count + "  " + _spList[Mathf.Clamp(_spSel, 0, _spList.Count - 1)].Name, LabStyle.Value, GUILayout.Width(190f));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(3f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("POSE", LabStyle.Head, GUILayout.Width(44f));
            if (LabGui.Pick(!_spWalk, "idle", GUILayout.Width(50f), GUILayout.Height(26f))) _spWalk = false;
            if (LabGui.Pick(_spWalk, "walk", GUILayout.Width(50f), GUILayout.Height(26f))) _spWalk = true;
            GUILayout.Space(8f);
            GUILayout.Label("VIEW", LabStyle.Head, GUILayout.Width(42f));
            for (int v = 0; v < SP_VIEW_NAMES.Length; v++)
                if (GUILayout.Button(SP_VIEW_NAMES[v], LabStyle.Btn, GUILayout.Width(v == 3 ? 42f : 50f), GUILayout.Height(26f)))
                    SpeciesView(v);
            if (GUILayout.Button("fit", LabStyle.Btn, GUILayout.Width(36f), GUILayout.Height(26f))) SpeciesFit();
            GUILayout.Space(8f);
            GUILayout.Label("WAY", LabStyle.Head, GUILayout.Width(36f));
            // Switching the way rebuilds the figure without reframing; a summon exists only in the
            // projected way.
            if (LabGui.Pick(!EvoFormLook.Printable, new GUIContent("A PROJECTED", "evo.form.way = projected: today's bipedal buddy, enhanced by its genes -- its FORM is a digital code projection from it"),
                    GUILayout.Width(100f), GUILayout.Height(26f)))
            {
                EvoFormLook.SetWay(false);
                SpeciesBuild(false);
            }
            if (LabGui.Pick(EvoFormLook.Printable, new GUIContent("B PRINTABLE", "evo.form.way = printable: the genes' plan built into the body (one piece for the print)"),
                    GUILayout.Width(100f), GUILayout.Height(26f)))
            {
                EvoFormLook.SetWay(true);
                SpeciesBuild(false);
            }
            // The summon buttons act only when the figure has a summon.
            if (GUILayout.Button(new GUIContent("OFFENCE", "WAY A: conjure the form's SUMMON for an attack at full strength (conjure 0.4 s -> the act toward the front -> dismiss 0.6 s)"),
                    LabStyle.Btn, GUILayout.Width(70f), GUILayout.Height(26f)) && _spAura != null)
                _spAura.SummonLocal(SummonKind.Offence, 1f, SpTarget);
            if (GUILayout.Button(new GUIContent("DEFENCE", "WAY A: conjure the form's SUMMON for a guard at full strength (round the buddy, against the front)"),
                    LabStyle.Btn, GUILayout.Width(70f), GUILayout.Height(26f)) && _spAura != null)
                _spAura.SummonLocal(SummonKind.Defence, 1f, SpTarget);
            GUILayout.Space(8f);
            GUILayout.Label("LOOKS", LabStyle.Head, GUILayout.Width(52f));
            // ALL S clears the all-projected switch and sets every part kind to sculpted.
            if (GUILayout.Button(new GUIContent("ALL S", "every part kind SCULPTED where B1's part exists (the kit's own for legs / segments)"), LabStyle.Btn, GUILayout.Width(52f), GUILayout.Height(26f)))
            {
                EvoFormLook.SetAll(false);
                for (int k = 0; k < EvoFormLook.KINDS.Length; k++) EvoFormLook.Set(EvoFormLook.KINDS[k], false);
                SpeciesBuild(false);
            }
            if (GUILayout.Button(new GUIContent("ALL P", "every part kind PROJECTED (glyph-light from the buddy)"), LabStyle.Btn, GUILayout.Width(52f), GUILayout.Height(26f)))
            {
                EvoFormLook.SetAll(true);
                SpeciesBuild(false);
            }
            // One toggle per part kind, labelled with up to 7 characters and P or S. A kind with
            // no sculpted part cannot be switched.
            for (int k = 0; k < EvoFormLook.KINDS.Length; k++)
            {
                string kind = EvoFormLook.KINDS[k];
                bool projected = EvoFormLook.Projected(kind);
                bool canSculpt = EvoFormLook.SculptedAvailable(kind);
                string label = (kind.Length > 7 ? kind.Substring(0, 7) : kind) + (projected ? " P" : " S");
                if (LabGui.Pick(!projected, new GUIContent(label, EvoFormLook.Knob(kind) + " = " + (projected ? "projected" : "sculpted") +
                        (canSculpt ? "" : "  (no sculpted part: always projected)")), GUILayout.Width(76f), GUILayout.Height(26f)) && canSculpt)
                {
                    if (EvoFormLook.AllProjected)
                    {
                        // leave the all-projected switch, keeping every kind projected one by one
                        EvoFormLook.SetAll(false);
                        // When all-projected is on, it is turned off and every kind is set
                        // projected one by one, so flipping one kind leaves the others projected.
                        for (int j = 0; j < EvoFormLook.KINDS.Length; j++) EvoFormLook.Set(EvoFormLook.KINDS[j], true);
                    }
                    EvoFormLook.Set(kind, !projected);
                    SpeciesBuild(false);
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Two banner lines (entry, plan description, way, walk state; then build stats, kit, looks
        /// and pattern) and then the print row.
        /// </summary>
        private void DrawSpeciesOverlay(Rect vr)
        {
            SpEntry e = _spList.Count > 0 ? _spList[Mathf.Clamp(_spSel, 0, _spList.Count - 1)] : null;
            EvoPartsKit kit = EvoPartsKit.Current;
            string kitLine = kit == null ? "evo-parts: not loaded" : kit.Ok ? "evo-parts.glb OK" : "evo-parts: " + LabText.Ascii(kit.Warning);
            GUI.Label(new Rect(vr.x + 12f, vr.y + 10f, Mathf.Min(760f, vr.width - 24f), 28f),
                "SPECIES: " + (e != null ? e.Name + "  -  " + (_spDraw ?? e.Plan).Describe() +
                    (EvoFormLook.Printable ? "" : "  (the form " + EvoPlan.FORMS[e.Plan.Form] + " is a SUMMON: OFFENCE / DEFENCE)") : "-") +
                "   WAY " + (EvoFormLook.Printable ? "B PRINTABLE" : "A PROJECTED") + (_spCapture ? "   [capture walk]" : ""),
                LabStyle.Banner);
            GUI.Label(new Rect(vr.x + 12f, vr.y + 40f, Mathf.Min(760f, vr.width - 24f), 24f),
                _spRenderers + " renderers, built in " + _spMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms, " +
                (_spFig != null ? _spFig.ProjQuads : 0) + " light quads   |   " + kitLine + "   |   " + EvoFormLook.Summary() +
                "   |   " + BuddyDetailKit.Summary() + "   pattern " + (_spFig != null && _spFig.PatternInfo != null ? _spFig.PatternInfo : "-") +
                "   detail parts " + (_spFig != null ? _spFig.DetailParts : 0),
                LabStyle.Banner);
            SpeciesPrintRow(new Rect(vr.x + 12f, vr.y + 70f, Mathf.Min(760f, vr.width - 24f), 30f), _spFig);
        }

        /// <summary>
        /// Destroys the summon and the figure; leaving the viewer and Dispose both go through this
        /// teardown.
        /// </summary>
        private void SpeciesDispose()
        {
            if (_spAura != null) { _spAura.Destroy(); _spAura = null; }
            if (_spFig != null) { _spFig.Dispose(); _spFig = null; }
        }

        /// <summary>the PRINT tab's knobs; the walk's check forges no finer than CHECK_MM</summary>
        private PrintKnobs SpeciesKnobs(bool check)
        {
            // The knobs are copied, so raising the detail for the check does not change the print
            // tab's own. Example: 0.1 mm becomes 0.25 mm for the check, and 0.4 mm stays.
            PrintKnobs k = (Print != null ? Print.K : new PrintKnobs()).Clone();
            if (check && k.voxelMm < CHECK_MM) k.voxelMm = CHECK_MM;
            return k;
        }

        /// <summary>
        /// The figure is captured on this thread; only the EvoPrint.Check call runs on the
        /// background thread, working on that captured input and a knob copy. A capture failure is
        /// reported and nothing starts. The report arrives in _spPrDone and is picked up on the
        /// next Repaint.
        /// </summary>
        private void SpeciesPrintStart(EvoFigure fig)
        {
            PrintInput input;
            try { input = EvoPrintCapture.Capture(fig, null); }
            catch (Exception e)
            {
                _app.Say("SPECIES PRINT: the capture failed -- " + e.Message, true);
                return;
            }
            _spPrFig = fig;
            _spPrForm = fig.Plan != null ? fig.Plan.FormName : "?";
            _spPrWay = EvoFormLook.WayName;
            // The old STL path is cleared, so the status shows no file until this forge writes
            // one.
            _spPrStl = "";
            PrintKnobs knobs = SpeciesKnobs(false);
            _spPrJob = new Thread(() => { _spPrDone = EvoPrint.Check(input, knobs); }) { IsBackground = true, Name = "evo-print-forge" };
            _spPrJob.Start();
        }

        /// <summary>
        /// Takes the waiting report and clears the job, so PRINT can be used again, then logs it.
        /// An error ends there. Otherwise the solid mesh is built even when not proven, so the
        /// solid can still be viewed, and it is shown only if the forged figure is still the one on
        /// show. An STL is written only for a proven report.
        /// </summary>
        private void SpeciesPrintFinish()
        {
            EvoPrintReport rep = _spPrDone;
            _spPrDone = null;
            _spPrJob = null;
            _spPrLast = rep;
            Debug.Log(LabText.Ascii(rep.Line(_spPrForm, _spPrWay)) + "  (PRINT button: " +
                      LabText.Ascii(rep.R != null ? PrintForge.Summary(rep.R) : "-") + ")");
            if (rep.R == null || rep.R.Error != null)
            {
                _app.Say("SPECIES PRINT failed: " + rep.Why, true);
                return;
            }
            SpeciesSolidMesh(rep.R);
            _spSolidOn = (object)_spPrFig == (object)_spFig;
            if (!rep.Proven)
            {
                _app.Say("SPECIES PRINT NOT PROVEN (no STL written): " + rep.Why, true);
                return;
            }
            try
            {
                Directory.CreateDirectory(LabPrint.Dir);
                // The file is named from the form, the way and a stamp, in the print folder; the
                // STL header notes the height knob in mm.
                string path = Path.Combine(LabPrint.Dir, "evo-" + _spPrForm + "-" + _spPrWay + "-" + LabDisk.Stamp() + ".stl");
                PrintForge.WriteStl(path, rep.R, "evo " + _spPrForm + " " + _spPrWay + " " +
                    SpeciesKnobs(false).heightMm.ToString("0.0", CultureInfo.InvariantCulture) + "mm");
                _spPrStl = path;
                _app.Say("SPECIES PRINT PROVEN -- one piece, every part kept; STL (" + LabText.Bytes(new FileInfo(path).Length) + "): " + path, false);
            }
            catch (Exception e)
            {
                _app.Say("STL not saved: " + e.Message, true);
            }
        }

        /// <summary>
        /// The solid's object, mesh and clay material are made on first use and reused; the mesh
        /// uses 32-bit indices so large solids fit. Model is a flat x, y, z float array, so n =
        /// length / 3 (9 floats give 3 vertices). The mesh is cleared before new data is set, and
        /// normals and bounds are recomputed from the triangles.
        /// </summary>
        private void SpeciesSolidMesh(PrintResult r)
        {
            if (_spSolidGo == null)
            {
                _spSolidGo = new GameObject("evo-print-model");
                _spSolidMesh = new Mesh { name = "evo-print", indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.DontSave };
                _spSolidGo.AddComponent<MeshFilter>().sharedMesh = _spSolidMesh;
                _spSolidMat = new Material(BuddyLook.Shader("Clay"));
                _spSolidMat.SetVector("_Color", new Vector4(0.42f, 0.43f, 0.45f, 1f));
                MeshRenderer mr = _spSolidGo.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _spSolidMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // The solid starts hidden; SpeciesSolidShow turns it on.
                _spSolidGo.SetActive(false);
            }
            int n = r.Model.Length / 3;
            Vector3[] verts = new Vector3[n];
            for (int i = 0; i < n; i++) verts[i] = new Vector3(r.Model[i * 3], r.Model[i * 3 + 1], r.Model[i * 3 + 2]);
            _spSolidMesh.Clear();
            _spSolidMesh.vertices = verts;
            _spSolidMesh.triangles = r.Tri;
            _spSolidMesh.RecalculateNormals();
            _spSolidMesh.RecalculateBounds();
        }

        private void SpeciesSolidShow(EvoFigure fig)
        {
            // The solid is shown only when it is switched on, exists, belongs to the given figure,
            // that figure has a space, and the viewer is on.
            bool show = _spSolidOn && _spSolidGo != null && fig != null && (object)fig == (object)_spPrFig &&
                        fig.Space != null && SpeciesOn;
            if (show)
            {
                Transform space = fig.Space;
                // The solid sits under the figure space's parent with the same local transform, so
                // it stands where the figure stands.
                if (_spSolidGo.transform.parent != space.parent) _spSolidGo.transform.SetParent(space.parent, false);
                _spSolidGo.transform.localPosition = space.localPosition;
                _spSolidGo.transform.localRotation = space.localRotation;
                _spSolidGo.transform.localScale = space.localScale;
                if (!_spSolidGo.activeSelf) _spSolidGo.SetActive(true);
                // The figure is hidden while the solid shows, and _spFigHid records that this code
                // hid it.
                if (space.gameObject.activeSelf)
                {
                    space.gameObject.SetActive(false);
                    _spFigHid = true;
                }
                return;
            }
            if (_spSolidGo != null && _spSolidGo.activeSelf) _spSolidGo.SetActive(false);
            // Only a figure hidden here is shown again, so a figure hidden by other code is left
            // as it is.
            if (_spFigHid)
            {
                _spFigHid = false;
                if (fig != null && fig.Space != null) fig.Space.gameObject.SetActive(true);
            }
        }

        #endregion
    }
}
