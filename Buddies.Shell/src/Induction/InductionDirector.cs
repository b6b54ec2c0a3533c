/*
 * Runs the player's guided induction as one persistent MonoBehaviour. Install creates it, keeps it
 * across scene loads, and wires it to scene changes, the system sheet's replay button and a host
 * GUI pass. Each frame, Update drains the game's notes from Guide into Heard, which sets flags and
 * completes the current step when a note matches its until conditions; other steps complete by
 * polling screens or when the player presses NEXT. Go walks InductionSteps.All and skips steps
 * whose skip condition already holds, while SaveState writes state, protocol and seed to the
 * ArchiveStore so that DueCheck can resume, wait or stay quiet on a later Archive visit. OnGUI or
 * HostPass paints the strip, ring, tag, menu and full-screen panels, and TakeInput hit-tests the
 * rects that painting left behind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Arena;
using Buddies.Cards;
using Buddies.Cards.Codex;
using Buddies.Habitat;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Shell.Induction
{
    /// <summary>The player's induction: a guided path of steps shown ONE at a
    /// time. Each step's words sit in a strip, a ring and a tag point at the
    /// game's own button the words are about, and the step completes on what
    /// the game really reports (or on NEXT for a step that only reads). The
    /// progress is stored in the archive, so it can be paused, resumed, or
    /// replayed in a practice archive.</summary>
    public sealed class InductionDirector : MonoBehaviour
    {
        /// <summary>
        /// The single director, set by Install and cleared by OnDestroy; every static hook Install
        /// registers checks it for null before calling in.
        /// </summary>
        public static InductionDirector One => _one;
        static InductionDirector _one;

        // ---------------------------------------------------------------
        //  text
        // ---------------------------------------------------------------

        /// <summary>The argument string for card button i, or "?" out of range.</summary>
        public static string CardButtonArg(int i) =>
            i >= 0 && i < CardButtonArgs.Length ? CardButtonArgs[i] : "?";

        /// <summary>The authored rows, read once (and again on a text preset).</summary>
        InductionText Text
        {
            get
            {
                // The parse is cached and redone only when nothing is cached yet or
                // TextPreset.Version has moved, so switching presets re-speaks the whole script on
                // the next read; _textVer starts at int.MinValue so that it differs from any real
                // version.
                if (_text == null || _textVer != TextPreset.Version)
                {
                    _textVer = TextPreset.Version;
                    // When the asset is missing, authored stays null and is still handed to
                    // Tutorial and Parse.
                    var ta = Resources.Load<TextAsset>("Induction/induction");
                    string authored = ta != null ? ta.text : null;
                    // The induction speaks the current words: every token re-spoken through
                    // the active preset, and cached under its Version.
                    //
                    // The rewritten rows must parse as cleanly as the authored rows do. A row
                    // that breaks would drop steps out of the script, so the run falls back
                    // to the authored text instead.
                    String tuned = TextPreset.Tutorial(authored);
                    InductionText tunedParse = InductionText.Parse(tuned);
                    // The fallback is weighed only when the preset returned a different string
                    // object and that string parsed with problems; if the authored text has
                    // problems too, the tuned parse is kept and reported below.
                    if (!ReferenceEquals(tuned, authored) && tunedParse.Problems.Count > 0)
                    {
                        InductionText authoredParse = InductionText.Parse(authored);
                        if (authoredParse.Problems.Count == 0)
                        {
                            Debug.LogError("[TEXT] the text preset breaks the induction's script ("
                                          + tunedParse.Problems[0] + ") -- the game's own words");
                            tunedParse = authoredParse;
                        }
                    }
                    // Whichever parse wins, its first problem is logged, and the strip is marked
                    // dirty so the next paint rebuilds its rows from the new rows.
                    _text = tunedParse;
                    if (_text.Problems.Count > 0) Debug.LogError("[INDUCTION] the script has "
                                          + _text.Problems.Count + " problem(s): " + _text.Problems[0]);
                    _linesDirty = true;
                }
                return _text;
            }
        }

        InductionText _text;

        // ---------------------------------------------------------------
        //  progress
        // ---------------------------------------------------------------

        const int Protocols = 8;              // the protocols the script holds

        bool _running, _paused;
        /// <summary>
        /// Index into InductionSteps.All; S turns -1 or any out-of-range value into null, which
        /// every frame path checks.
        /// </summary>
        int _step = -1;                       // -1 = not running
        /// <summary>
        /// _variantUntil is the unscaled time at which the flashed variant expires; -1 means no
        /// flash is pending.
        /// </summary>
        float _stepT, _variantUntil = -1f;    // seconds in the step; a flashed variant
        string _variant;                      // a variant that holds until cleared
        string _flash;                        // a variant shown until _variantUntil
        bool _shown;                          // the step's own words have appeared
        /// <summary>
        /// Set only by StartPractice and cleared by EndPractice or when OnScene finds the slot no
        /// longer practice.
        /// </summary>
        bool _practice;                       // the replay: NOTHING stored, nothing granted
        string _slotHome;                     // the real slot the replay put aside
        /// <summary>
        /// Captured from SysSheet.CardFlip at each Go; PolledDone uses it to pick between tab
        /// memory and back panels for the card steps.
        /// </summary>
        bool _opensFlip;                      // THIS install's Card tap opens the flip
        bool _dueChecked;
        string _scene = "";
        /// <summary>
        /// Persisted by SaveState; it is the protocol a paused or resumed run restarts from, so
        /// resuming re-enters a protocol's first step, not the exact step left.
        /// </summary>
        int _proto = -1;                       // the last protocol begun or stood in
        string _seed;                         // the buddy
        string _name = "IT", _rarity = "", _form = "";
        string _echo = "THE ECHO";             // the rival's chosen name
        /// <summary>
        /// -1 means the balance has not been read; the bits token then says SOME instead of a
        /// number.
        /// </summary>
        int _bits = -1;
        string _result = "won";                    // the result this leg earned
        string _marketTab = "", _circuitTab = "";  // the tab that opened, as it announced it
        float _askedAt = -1f;                      // when the Archive was last entered
        /// <summary>
        /// Flags fed by Heard; Cond and Show read them to skip steps or to choose the words a step
        /// opens with.
        /// </summary>
        bool _lifted, _liftFright, _petFirst, _spoke, _spokeFirst, _placed;
        bool _lanternBought, _stimBought;
        bool _turned, _zoomed, _bound;
        int _locks;
        int _textVer = int.MinValue;
        // A held tap flashes its own words for a few seconds after the finger
        // leaves. Presentation only -- never gate opening.
        float _heldUntil = -1f;
        string _heldVariant;
        /// <summary>
        /// Moves the arena coaching has already named; Show clears it for each coach-arena step, so
        /// within one fight a move is picked once and then the next one is chosen.
        /// </summary>
        readonly HashSet<string> _taught = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Index into CoachTargets and SlotTags, set by Coach through SlotOf; -1 means no move,
        /// which leaves the ring off and the step's own tag in place.
        /// </summary>
        int _coachSlot = -1;   // the move the words are about (press / turn)
        int _weakSlot = -1;    // the move showing WEAK, for its own chapter
        CardDeck _deck;
        int _deckFrame = -1;

        // the helix painted beside the words
        readonly DnaHelix _helix = new DnaHelix();

        // ---------------------------------------------------------------
        //  styles (rebuilt on a scale or layout change, like every panel)
        // ---------------------------------------------------------------

        GUIStyle _stLine, _stTag, _stChip, _stTrans, _stKey, _stKeyPri, _stDim;
        /// <summary>
        /// The scale product and layout version the styles were built for; Styles rebuilds them
        /// only when either moves.
        /// </summary>
        float _styledFor = -1f;
        int _styledVer = int.MinValue;
        bool _linesDirty = true;
        readonly List<string> _rows = new List<string>();     // wrapped, finished lines
        readonly List<float> _rowW = new List<float>();       // each line's wrapped width
        /// <summary>
        /// The character offset where each row begins: rows HELLO THERE and FRIEND start at 0 and
        /// 11, and _chars ends at 17, because the space dropped at a wrap is not counted.
        /// </summary>
        readonly List<int> _rowStart = new List<int>();       // running character count per line
        int _chars;                                          // the step's total, to type
        /// <summary>
        /// Grows at the typing rate each frame; the painters reveal a row by how far this has
        /// passed the row's start.
        /// </summary>
        float _typed;                                        // characters shown so far
        /// <summary>
        /// The text width the rows were wrapped for; a width change of more than half a pixel
        /// forces MakeLines again.
        /// </summary>
        float _rowsFor = -1f;
        string _tagText;                                     // the tag beside the ring
        string _tagWFor;
        float _tagW;
        int _tagWFs = -1;
        bool _hintShown;
        readonly List<string> _hintList = new List<string>();
        readonly GUIContent _gc = new GUIContent();
        /// <summary>
        /// The card's expand button link; when a flip variant is on and the step targets this link,
        /// the tag reads FLIP instead.
        /// </summary>
        const string FifthKey = "c:card.btn.expand";
        static readonly string[] CardButtonArgs =
            { "0", "1", "2", "3", "4", "5" };
        static readonly string[] ScanKeys =
            { "tuck", "rock", "cradle", "lullaby", "pulse", "sunbeam", "soothe", "compile" };
        static readonly string[] MoveTargets =
            { "arena.move.basic", "arena.move.heavy", "arena.move.tactical",
              "arena.move.ultimate", "arena.move.guard", "arena.move.catalyst" };
        static readonly string[] SlotTags =
            { "BASIC", "HEAVY", "TACTICAL", "ULTIMATE", "GUARD", "CATALYST" };
        /// <summary>
        /// Indexed by _coachSlot in the same order as SlotTags and SlotOf: basic, heavy, tactical,
        /// ultimate, guard, catalyst.
        /// </summary>
        static readonly string[] CoachTargets =
            { "i:arena.move.basic", "i:arena.move.heavy", "i:arena.move.tactical",
              "i:arena.move.ultimate", "i:arena.move.guard", "i:arena.move.catalyst" };
        /// <summary>
        /// One-link chains for the scan coaching, chosen in ChainNow by the variant in force.
        /// </summary>
        static readonly string[] ScanChips = { "p:recovery.chips" };
        static readonly string[] ScanStage = { "i:scan.stage" };
        static readonly string[] ScanInstr = { "p:recovery.instr" };
        static readonly string[] NoChain = Array.Empty<string>();
        /// <summary>
        /// A link's position in this array is the button index passed to CardPainter.ButtonRect;
        /// index 2 is the only button Computed resolves while the deck is inspecting.
        /// </summary>
        static readonly string[] CardBtnIds =
            { "card.btn.archive", "card.btn.wake", "card.btn.inspect",
              "card.btn.battle", "card.btn.expand", "card.btn.manage" };
        // the strip's rim and its pulsing glow
        static readonly Color HaloRim = new Color(1f, 0.80f, 0.22f);
        static readonly Color HaloGlow = new Color(1.00f, 0.72f, 0.12f);
        StepDef _chainFor;
        string _chainKey;
        int _chainK;
        /// <summary>
        /// Caches each split target so ChainOf returns the same array object for the same target;
        /// ResolveTarget relies on that reference to tell when the chain changed.
        /// </summary>
        readonly Dictionary<string, string[]> _chains = new Dictionary<string, string[]>(StringComparer.Ordinal);
        string[] _chain = NoChain;       // the links named, in order
        /// <summary>
        /// The link asked of the guide this frame; ReadLink then reads the rect for this same link.
        /// </summary>
        int _probe = -1;                 // the current rotation step
        readonly Rect[] _linkRect = new Rect[4];
        /// <summary>
        /// Frames at which each link's rect was last read; -99 marks a link not seen, which is far
        /// older than any freshness window.
        /// </summary>
        readonly int[] _linkFrame = { -99, -99, -99, -99 }; // rotation caps at four links
        Rect _ring;                      // the resolved ring
        bool _ringOk, _ringRound;        // true = a ball or chip, not a panel
        Rect _strip, _tagRect, _menuRect, _nextRect, _skipRect, _menuKeyRect, _chipRect;
        Rect _finishRect, _tskipRect, _mLater, _mSkip, _mEnd, _mClose;
        bool _menuOpen;
        /// <summary>
        /// Unscaled time of the first END tap; TickView disarms it after three seconds.
        /// </summary>
        float _endArmed = -1f;           // first tap arms End, second ends
        /// <summary>
        /// The HitButton id under the finger at MouseDown; a button fires only if MouseUp lands on
        /// the same id.
        /// </summary>
        int _press = -1;                 // the button under the finger
        float _bindT;                    // the seconds held toward the bind
        float _beatT;                    // the pacing between bind beats
        float _boundAt = -1f;            // when the link bound
        bool _holding;
        Texture2D _dot;                  // the ring's cell, built once

        /// <summary>
        /// Ids returned by HitButton and handled by Fire; -1 means no button.
        /// </summary>
        const int B_NEXT = 1, B_SKIP = 2, B_MENU = 3, B_LATER = 4,
                  B_SKIPSTEP = 5, B_END = 6, B_CLOSE = 7, B_FINISH = 8, B_CHIP = 9,
                  B_TSKIP = 10;

        // ---------------------------------------------------------------
        //  lifecycle
        // ---------------------------------------------------------------

        string _wander;                  // the sanctioned wandering target

        /// <summary>The step the induction is on RIGHT NOW, or null when there
        /// is none.</summary>
        StepDef S => _step < 0 || _step >= InductionSteps.All.Length ? null : InductionSteps.All[_step];

        /// <summary>Creates the one director, keeps it across scene loads, and
        /// binds the game's replay button and the host pass to it.</summary>
        public static void Install()
        {
            // A second Install is a no-op, so the hooks below are registered once.
            if (_one != null) return;

            var go = new GameObject("induction-director");
            // Kept across scene loads so the run's state and the store's view survive every scene
            // change.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _one = go.AddComponent<InductionDirector>();

            // The lambda reads the static rather than capturing the component, so a destroyed
            // director is skipped instead of called.
            SceneManager.sceneLoaded += (s, m) =>
            { if (_one != null) _one.OnScene(s.name); };

            // The game's own replay button only asks; the director decides
            // whether the real slot is put aside.
            SysSheet.ReplayInduction = () => { if (_one != null) _one.StartPractice(); };
            // Reports a held replay only while this director is in practice and the slot still
            // reads as practice; both must agree.
            SysSheet.PracticeHeld = () =>
                _one != null && _one._practice && ArchiveSlot.IsPractice;

            // A host that draws the guide inside its own GUI pass calls it here.
            Guide.HostPass = pass => { if (_one != null) _one.HostPass(pass); };

            // The scene already active at Install raised its load before the handler was added, so
            // its name is taken directly.
            _one._scene = SceneManager.GetActiveScene().name;
        }

        /// <summary>
        /// With GUILayout off, Unity does not send OnGUI its Layout events, so OnGUI only sees
        /// Repaint and input events.
        /// </summary>
        void Awake() { useGUILayout = false; }

        void OnDestroy()
        {
            // Only the registered director clears the guide's hooks; the helix texture is released
            // either way.
            if (_one == this)
            {
                Guide.On = false;
                Guide.Gate = null;
                _one = null;
            }
            _helix.Release();
        }

        void OnScene(string name)
        {
            // Null becomes an empty string so scene comparisons elsewhere need no null check.
            _scene = name ?? "";

            // The replay owns the practice slot. The instant the slot is no longer
            // "practice" while a replay is in flight, the replay STOPS -- and
            // nothing is granted to the archive it left behind.
            if (_practice && !ArchiveSlot.IsPractice)
            {
                // Stop ends the run and clears the step; the practice fields are then cleared
                // directly rather than through EndPractice, so nothing is saved, no slot is
                // restored and no Archive reload follows.
                Debug.LogWarning("[INDUCTION] the practice archive was let go under the replay (now "
                               + ArchiveSlot.Active + ") -- the replay stops; the real archive was never touched");
                Stop();
                _practice = false;
                _paused = false;
                _slotHome = null;
                return;
            }

            if (_running)
            {
                // a step that ends in a scene is done the moment that scene opens
                var s = S;
                // Applies only once the words have appeared; an unseen step whose until names this
                // scene is completed instead by SceneOk in Update when it belongs to another
                // scene.
                if (s != null && _shown && UntilHasScene(s, _scene)) { Complete(); return; }

                // re-entering the Scan during protocol 1 goes back to the chamber step
                if (s != null && _scene == "Scan" && s.Protocol == 1 && s.Scene == "Scan"
                    && _step > InductionSteps.IndexOf("p1.chamber"))
                { Go(InductionSteps.IndexOf("p1.chamber")); return; }
                // re-entering the Arena during protocol 3 asks for the trainer again
                // and returns to the lobby step
                if (s != null && _scene == "Arena" && s.Protocol == 3
                    && _step > InductionSteps.IndexOf("p3.lobby"))
                {
                    // The trainer request and the lead buddy are set again before returning to the
                    // lobby, because Stop and the coaching step are the other places that set
                    // them.
                    ArenaTraining.Asked = true;
                    ArenaTraining.Lead = _seed;
                    Go(InductionSteps.IndexOf("p3.lobby"));
                    return;
                }
                // Any other scene change while running leaves the step alone; Update then either
                // continues or shows the way back.
                return;
            }

            // not running: the Archive checks again whether it is due
            if (_scene == "Archive") { _dueChecked = false; _askedAt = Time.unscaledTime; }
        }

        static bool UntilHasScene(StepDef s, string scene)
        {
            // A condition scene:Arena matches only the scene named Arena exactly; the prefix is
            // six characters, hence Substring(6).
            foreach (var c in InductionSteps.UntilOf(s))
                if (c.StartsWith("scene:", StringComparison.Ordinal) && string.Equals(c.Substring(6), scene,
                    StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>On the Archive, decide ONCE from the store whether the game should
        /// start the guide: a fresh archive begins it, a paused one waits for its
        /// chip, a running one is re-entered, and a done or ended one stays quiet.</summary>
        void DueCheck()
        {
            // Runs at most once per Archive visit and never while a run is active.
            if (_dueChecked || _running || _scene != "Archive") return;

            // the app home is never judged
            if (ArchiveStore.AtHomeApp) { _dueChecked = true; return; }

            // An online archive waits for its first sync, but only for a short while.
            if (ArchiveSlot.IsOnline && Nexus.LastSync == default)
            {
                // Returning without setting _dueChecked makes Update retry every frame; once
                // thirty seconds have passed since _askedAt with no sync, the visit is given up.
                if (Time.unscaledTime - _askedAt > 30f)
                {
                    _dueChecked = true;
                    Debug.Log("[INDUCTION] online archive not synced in 30 s -- not judged this visit");
                }
                return;
            }
            // Marked before the store is opened, so a throwing read is not retried every frame;
            // the catch below then returns with nothing begun.
            _dueChecked = true;

            int count;
            string state, startP, seed;
            try
            {
                using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active))
                {
                    count = st.Count;
                    state = st.Pref(PFstate, "");
                    startP = st.Pref(PFproto, "");
                    seed = st.Pref(PFseed, "");
                }
            }
            catch (Exception e) { Debug.LogWarning("[INDUCTION] due check: " + e.GetType().Name + " " + e.Message); return; }

            // A paused state only arms the resume chip; Update paints it and Resume begins the run
            // when it is tapped.
            _paused = state == "paused";
            // Both finished states return before anything else is set, so _paused stays false and
            // no chip appears.
            if (state == "done" || state == "ended") return;  // done: never again
            if (_paused)
            {
                // The planned identity survives the pause.
                _seed = string.IsNullOrEmpty(seed) ? null : seed;
                // TryParse writes 0 on an empty or bad string, so a missing protocol resumes at
                // the first protocol.
                int.TryParse(startP, out _proto);
                return;
            }
            // A run the app left mid-way begins again at its stored protocol, with the same seed
            // restored so the buddy's name comes back.
            if (state == "running") { _seed = string.IsNullOrEmpty(seed) ? null : seed; int p; int.TryParse(startP, out p); Begin(p, "resumed"); return; }

            // Only an archive with no entries starts fresh; any other state string, including
            // none, with entries present leaves the guide quiet.
            if (count == 0) Begin(0, "fresh"); // a return to a populated archive stays quiet
        }

        // the persistent state
        const string PFstate = "induction:state";   // running | paused | done | ended
        const string PFproto = "induction:proto";   // the protocol to stand in
        const string PFseed = "induction:seed";     // the buddy the run began with

        /// <summary>
        /// Every start and resume goes through here: the guide is switched on, its gate installed
        /// and its marks cleared before the first step is entered.
        /// </summary>
        void Begin(int protocol, string why)
        {
            _running = true;
            _paused = false;
            Guide.On = true;
            Guide.Gate = Gate;
            Guide.ClearMarks();
            // The lock count and the card's turn and zoom flags restart with each run, so
            // PolledDone cannot complete those steps from an earlier run.
            _locks = 0;
            // the card's turn and zoom are learned anew each run
            _turned = _zoomed = false;

            // a buddy already known to this run is read again
            if (_seed != null) LearnBuddy(_seed);

            // The clamp keeps a stored protocol inside the eight the script holds: 9 becomes 7 and
            // -1 becomes 0.
            int first = InductionSteps.FirstOf(Mathf.Clamp(protocol, 0, Protocols - 1));

            // protocol 1 with a known buddy goes straight on to protocol 2
            if (protocol == 1 && _seed != null) first = InductionSteps.FirstOf(2);

            Debug.Log("[INDUCTION] begin (" + why + ") protocol " + protocol + " in " + ArchiveSlot.Active
                     + (_practice ? " (PRACTICE)" : "") + " -- " + Text.Blocks.Count + " blocks");
            Go(first);
        }

        /// <summary>"CONTINUE LATER": the lesson waits, everything it already
        /// did survives, and the chip brings it back at the stored protocol.</summary>
        public void Pause()
        {
            if (!_running) return;
            // The state is saved first, while _proto and _seed still describe the run; Stop then
            // clears the step and the guide's hooks.
            SaveState("paused");
            Stop();
            _paused = true;
            Debug.Log("[INDUCTION] paused at protocol " + _proto);
        }

        public void Resume()
        {
            // Max(0) turns an unknown protocol of -1 into the first protocol.
            if (_paused && !_running) Begin(Mathf.Max(0, _proto), "continue");
        }

        /// <summary>Ends the induction: a finished run is marked done (and the
        /// archive earns its feat), an ended one is marked ended. A replay then
        /// returns to the real archive.</summary>
        public void End(bool done)
        {
            // Ending is allowed from a paused run as well as a running one; anything else is a
            // no-op.
            if (!_running && !_paused) return;

            // The feat is granted only on a finished run and before the final state is stored;
            // WithStore logs and swallows any store failure.
            if (done) WithStore(st => st.AddFeat("inducted", 1));
            SaveState(done ? "done" : "ended");
            Stop();
            _paused = false;
            Debug.Log("[INDUCTION] " + (done ? "complete" : "ended by the operator"));

            // A replay's exit puts the real slot back and reloads the Archive over it.
            if (_practice) EndPractice();
        }

        void Stop()
        {
            _running = false;
            // Clearing the gate lets every holdable control work again; WantNone drops the target.
            Guide.On = false;
            Guide.Gate = null;
            Guide.WantNone();
            Guide.ClearMarks();
            Rect none = default;
            // The chrome rects are cleared so the guide no longer treats any screen region as the
            // director's.
            Guide.Chrome3 = Guide.Chrome2 = Guide.Chrome = none;
            // the plan and the trainer request stop too
            InductionPlan.Want = false;
            ArenaTraining.Asked = false;
            // S is null from here on, so Update and the painters do nothing step-related.
            _step = -1;
        }

        void SaveState(string state)
        {
            // An unknown protocol is stored as 0.
            int proto = _proto < 0 ? 0 : _proto;
            WithStore(st =>
            {
                st.SetPref(PFstate, state);
                st.SetPref(PFproto, proto.ToString());
                // The seed is written only when known, so a stored seed from earlier stays in
                // place when this run has none.
                if (_seed != null) st.SetPref(PFseed, _seed);
            });
        }

        static void WithStore(Action<ArchiveStore> a)
        {
            // Each call opens and disposes its own store; a failure is logged and the callback's
            // results are simply not set, so callers keep their defaults.
            try { using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active)) a(st); }
            catch (Exception e) { Debug.LogWarning("[INDUCTION] store: " + e.GetType().Name + " " + e.Message); }
        }

        // ---------------------------------------------------------------
        //  the replay archive (Replay induction)
        // ---------------------------------------------------------------

        /// <summary>START the replay. The practice archive is emptied, the real
        /// slot is put aside, and the Archive reloads so the run begins fresh
        /// there.</summary>
        public void StartPractice()
        {
            // A replay cannot start while a run is active; a paused run may be replaced.
            if (_running) return;     // no mid-run replay: the chip owns its own state

            string a = Application.persistentDataPath;
            try
            {
                // The practice files are deleted before the slot moves, so a busy file stops the
                // replay with a toast and the real slot untouched.
                foreach (var f in ArchiveStore.PracticeFiles(a))
                    if (System.IO.File.Exists(f)) System.IO.File.Delete(f);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[INDUCTION] the practice archive could not be emptied: " + e.Message);
                NavRadial.Toast("THE PRACTICE ARCHIVE IS BUSY -- TRY AGAIN");
                return;
            }

            _slotHome = ArchiveSlot.Active;
            // Reading Active back confirms the change took effect; when it did not, the replay
            // does not begin.
            ArchiveSlot.Active = "practice";
            if (ArchiveSlot.Active != "practice")
            {
                // the replay must not play in any slot but its own
                Debug.LogWarning("[INDUCTION] the slot did not move to practice (latched?)");
                return;
            }
            _practice = true;
            // The identity is cleared so the empty practice archive starts from nothing instead of
            // reusing the real run's buddy.
            _seed = null;
            _proto = -1;
            _paused = false;

            SysSheet.Hide();
            NavRadial.Close();
            Debug.Log("[INDUCTION] REPLAY in the practice archive (home: " + _slotHome + ")");

            // The Archive reload calls OnScene and then DueCheck, which finds zero entries in the
            // emptied slot and begins a fresh run.
            _dueChecked = false;
            _askedAt = Time.unscaledTime;
            SceneManager.LoadScene("Archive");
        }

        void EndPractice()
        {
            _practice = false;
            // A missing home falls back to offline; when the store rejects the slot, Active is
            // left unchanged.
            string home = _slotHome ?? "offline";
            _slotHome = null;
            if (ArchiveStore.ValidSlot(home)) ArchiveSlot.Active = home;
            Debug.Log("[INDUCTION] the practice archive is let go -- back to " + ArchiveSlot.Active);

            SysSheet.Hide();
            NavRadial.Close();
            // The Archive reloads over the restored slot, and OnScene then arms a due check for
            // it.
            SceneManager.LoadScene("Archive");
        }

        /// <summary>True only in a replay archive; for the views' own wording.</summary>
        public bool Practice => _practice;

        // ---------------------------------------------------------------
        //  stepping
        // ---------------------------------------------------------------

        void Go(int i)
        {
            // A step whose condition holds before it is entered is skipped without
            // ever appearing: the player does not complete a scan they already have.
            // The wandering steps (r.*) are never walked into: reaching one ends the run.
            while (i >= 0 && i < InductionSteps.All.Length)
            {
                var st = InductionSteps.All[i];
                // The r.* steps serve only as the way back for Wander; walking into one sets i to
                // -1, which ends the run as done below.
                if (st.Id.StartsWith("r.", StringComparison.Ordinal)) { i = -1; break; }
                // A skip condition is checked at entry; for example, a step skipped on
                // scan.nopending is passed over when no recovery is waiting, and the loop then
                // tries the next index.
                if (st.Skip != null && Cond(st.Skip))
                { Debug.Log("[INDUCTION] skip " + st.Id + " (" + st.Skip + ")"); i++; continue; }
                break;
            }
            // Running past the last step, or hitting an r.* step, finishes the run as done.
            if (i < 0 || i >= InductionSteps.All.Length) { End(true); return; }
            _step = i;
            // Per-step state restarts here: timer, shown flag, variants, flash, the unused chain
            // counter and the way back.
            _stepT = 0f;
            _shown = false;
            _variant = null;
            _flash = null;
            _variantUntil = -1f;
            _chainK = 0;
            _wander = null;

            var s = S;

            // a step that declares flip opens on it when this install's card tap flips
            _opensFlip = SysSheet.CardFlip;
            // A step that declares flip opens with the flip words only on installs where the card
            // tap flips.
            if (InductionSteps.Declares(s, "flip")) _variant = _opensFlip ? "flip" : null;

            // Steps with a negative protocol leave the stored protocol alone; crossing into a new
            // protocol saves running so a relaunch resumes there.
            if (s.Protocol >= 0 && s.Protocol != _proto)
            {
                _proto = s.Protocol;
                SaveState("running");
            }
            Enter(s);
            Debug.Log("[INDUCTION] step " + s.Id + " (" + s.Kind
                      + (s.Target != null ? ", " + s.Target : "") + ")");
        }

        void Next()
        {
            // Go performs the skip walk, so Next may land several steps further on or end the run.
            if (_step >= 0) Go(_step + 1);
        }

        void Complete()
        {
            var s = S;
            if (s == null) return;
            // Exit runs before the buzz and the move to the next step, so the bind's flag is set
            // before Go resets state.
            Exit(s);
            Haptics.Buzz(new[] { 6 });            // the one-pulse cue: a step of it completed
            Snd.Play("guide.step");
            Next();
        }

        void Enter(StepDef s)
        {
            // a few kinds start cold: the bind times from the moment it appears
            if (s.Id == "p0.bind") { _bound = false; _bindT = 0f; _boundAt = -1f; _holding = false; }
            // the capture step asks the scan for the planned figure
            if (s.Id == "p1.begin") InductionPlan.Want = true;

            // the coaching step delivers its chapters through the REAL trainer
            if (s.Id == "p2.battle") { ArenaTraining.Asked = true; ArenaTraining.Lead = _seed; }
            if (s.Id == "p4.lift") _lifted = false;
            if (s.Id == "p4.speak") _spoke = false;

            // the scan coaching counts its locks from the moment it is entered
            if (s.Kind == "coach-scan") _locks = 0;
            // These steps show the bits token, so the balance is read fresh on entry.
            if (s.Id == "p1.ritual" || s.Id == "p1.cost" || s.Id == "p5.buy" || s.Id == "p5.stim")
                ReadBits();
        }

        void Exit(StepDef s)
        {
            // Only the bind step records anything on exit.
            if (s.Id == "p0.bind") _bound = true;
        }

        // ---------------------------------------------------------------
        //  the game's words, heard
        // ---------------------------------------------------------------

        void Drain()
        {
            Guide.Note n;
            while (Guide.Next(out n)) Heard(n);
        }

        void Heard(Guide.Note n)
        {
            var e = n.Evt;
            var arg = n.Arg;

            switch (e)
            {
                case "scan.name":
                    // identifying (not committing) already names the figure
                    if (arg != null && arg.Length == 64) LearnBuddy(arg);
                    break;
                case "scan.committed":
                    if (arg != null && arg.Length == 64)
                    {
                        LearnBuddy(arg);
                        // A committed capture also saves running, which stores the seed so a
                        // relaunch remembers the buddy.
                        SaveState("running");
                    }
                    break;
                case "scan.witness":
                    // A held variant (zero seconds), shown only on the execution step.
                    if (S != null && S.Id == "p1.exec") SetVariant("witness", 0f);
                    break;
                case "scan.lock":
                    _locks++;
                    // The first lock flashes lock1 for 5 seconds and the second lock2 for 7; later
                    // locks still count but change no words.
                    if (S != null && S.Kind == "coach-scan") { if (_locks == 1) SetVariant("lock1", 5f); else if (_locks == 2) SetVariant("lock2", 7f); }
                    break;
                case "card.turn": _turned = true; break;
                case "card.zoom": _zoomed = true; break;

                // ── the map --------------------------------------------------
                case "vale.lift.ok":
                    _lifted = true;
                    // The fright is kept for p4.lifted's words; setting down can also set it, but
                    // only a new lift clears it.
                    _liftFright = arg == "fright";
                    break;
                case "vale.setdown.ok":
                    if (arg == "fright") _liftFright = true;
                    break;
                case "vale.milestone":
                    // Milestones are matched by substring, so the text only has to contain the
                    // phrase.
                    if (arg != null && arg.IndexOf("touched kindly", StringComparison.Ordinal) >= 0) _petFirst = true;
                    if (arg != null && arg.IndexOf("first word heard", StringComparison.Ordinal) >= 0) _spokeFirst = true;
                    break;
                case "vale.say.ok": _spoke = true; break;
                case "vale.blueprint.placed": _placed = true; break;
                case "market.bought":
                    if (arg == "blueprint:lantern") _lanternBought = true;
                    if (arg == "stim:focus") _stimBought = true;
                    // Any purchase re-reads the balance, so the purchase conditions and the bits
                    // token see the new value.
                    ReadBits();
                    break;
                // EVERY tab change, not the first: Shop -> Stims -> back to Shop
                // must still be read by the later purchase steps.
                case "market.open":
                // Both the opening of the sheet and every tab change record the tab, so the shop
                // condition follows the last tab shown.
                case "market.tab": _marketTab = arg ?? ""; break;
                case "circuit.open":
                case "circuit.tab": _circuitTab = arg ?? ""; break;
                case "circuit.claimed": ReadBits(); break;
                case "arena.result":
                    // Anything other than lost or draw, including null, counts as won; Show later
                    // uses this for p3.result's words.
                    _result = arg == "lost" ? "lost" : arg == "draw" ? "draw" : "won";
                    break;
                case "arena.fight":
                    var live = ArenaScreen.Live;
                    // The rival's name is taken from the live arena at the start of the fight and
                    // used by the echo token.
                    if (live != null && !string.IsNullOrEmpty(live.RivalName)) _echo = live.RivalName;
                    break;
                // A held tap only changes the words; it returns before any step matching.
                case "held": Held(arg); return;
            }

            var s = S;
            if (s == null) return;

            // While a coach-scan step is shown, each phase note re-picks its words as a held
            // variant.
            if (_shown && s.Kind == "coach-scan" && n.Evt == "scan.phase")
                SetVariant(ScanVariant(n.Arg), 0f);

            if (_shown && s.Kind == "coach-arena")
                Coach(n.Evt, n.Arg, n.N);

            // A matching note completes the step only after its words have appeared, except for
            // the kinds below.
            if (_shown && Matches(s, n.Evt, n.Arg))
            {
                Complete();
                return;
            }

            if (!_shown)
            {
                // a waiting step may complete before its words have appeared
                if (s.Kind == "wait" || s.Kind == "coach-scan")
                {
                    if (Matches(s, n.Evt, n.Arg)) Complete();
                }
            }
        }

        /// <summary>True when the event (and its argument, for "evt=arg" and
        /// "evt=*") is one of the step's until conditions; scenes are not events.</summary>
        static bool Matches(StepDef s, string evt, string arg)
        {
            // A bare condition matches the event name with any argument; market.bought=stim:focus
            // matches that event only with that argument, and market.bought=* with any argument,
            // null included.
            foreach (var c in InductionSteps.UntilOf(s))
            {
                if (c.StartsWith("scene:", StringComparison.Ordinal)) continue;
                int eq = c.IndexOf('=');
                if (eq < 0)
                {
                    if (string.Equals(c, evt, StringComparison.Ordinal)) return true;
                }
                else if (evt.Length == eq && string.CompareOrdinal(c, 0, evt, 0, eq) == 0)
                {
                    // The event must be exactly as long as the text before the equals sign, so a
                    // longer event sharing that prefix does not match.
                    string want = c.Substring(eq + 1);
                    if (want == "*" || string.Equals(want, arg, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the eight known phase keys pass through; a null or unknown key becomes other.
        /// </summary>
        static string ScanVariant(string key) =>
            key == null || Array.IndexOf(ScanKeys, key) < 0 ? "other" : key;

        /// <summary>A tap the gate held back: say which kind it was for a few seconds.</summary>
        void Held(string id)
        {
            // These ids, and a null id, produce no held words.
            if (id == null || id == "archive.daily" || id == "archive.codex") return;
            // Tests run in this order, so an id starting with nav. reads as nav even when it ends
            // in .back, and any other arena.lobby id reads as lobby.
            _heldVariant = id.StartsWith("nav.", StringComparison.Ordinal) ? "nav"
                : id == "card.manage" ? "manage"
                : id == "arena.auto" ? "auto"
                : id.StartsWith("arena.lobby", StringComparison.Ordinal) ? "lobby"
                : id.EndsWith(".back", StringComparison.Ordinal) || id == "card.archive" || id == "vale.back" ? "back"
                : "other";
            // The words show for 3.2 seconds; Update clears them and marks the strip dirty.
            _heldUntil = Time.unscaledTime + 3.2f;
            _linesDirty = true;
            Haptics.Buzz(new[] { 4, 40, 4 });
            Snd.Play("guide.hold");
        }

        /// <summary>The arena coaching: each turn names the next move worth
        /// teaching, and the fight's feel flashes its own words.</summary>
        void Coach(string evt, string arg, int side)
        {
            // Runs only while a coach-arena step is shown, through Heard.
            var arena = ArenaScreen.Live;
            if (evt == "arena.turn" && arena != null)
            {
                string pick = null;
                // Each turn names the first move not yet taught in this order: basic, ultimate if
                // slot 3 is affordable, guard, heavy if slot 1 is, catalyst, tactical if slot 2
                // is, then a move showing WEAK, and otherwise full.
                if (!_taught.Contains("basic")) pick = "basic";
                else if (arena.Affordable(3) && !_taught.Contains("ultimate")) pick = "ultimate";
                else if (!_taught.Contains("guard")) pick = "guard";
                else if (arena.Affordable(1) && !_taught.Contains("heavy")) pick = "heavy";
                else if (!_taught.Contains("catalyst")) pick = "catalyst";
                else if (arena.Affordable(2) && !_taught.Contains("tactical")) pick = "tactical";
                else if (!_taught.Contains("weak"))
                {
                    // The first slot whose effect chip reads WEAK is kept for SlotOf, and the weak
                    // chapter is taught once.
                    for (int k = 0; k < 6; k++)
                        if (arena.EffChip(k) == "WEAK") { pick = "weak"; _weakSlot = k; break; }
                }
                // Once every chapter is taught, each turn shows full; adding it to the set again
                // has no effect.
                if (pick == null) pick = "full";
                _taught.Add(pick);
                // The slot steers both the tag in MakeLines and the ring's target in ChainNow;
                // full gives -1 and so neither.
                _coachSlot = SlotOf(pick);
                SetVariant(pick, 0f);
                return;
            }
            if (evt == "arena.feel" && arg != null)
            {
                // Crit and miss flash for 2.4 seconds and ko for 3, over whichever move's words
                // hold.
                if (arg == "crit") SetVariant("crit", 2.4f);
                if (arg == "miss") SetVariant("miss", 2.4f);
                if (arg == "ko") SetVariant("ko", 3f);
            }
        }

        /// <summary>
        /// The slot indices match CoachTargets and SlotTags; weak returns the slot Coach found, and
        /// anything else returns -1.
        /// </summary>
        int SlotOf(string pick)
        {
            switch (pick)
            {
                case "basic": return 0;
                case "heavy": return 1;
                case "tactical": return 2;
                case "ultimate": return 3;
                case "guard": return 4;
                case "catalyst": return 5;
                case "weak": return _weakSlot;
                default: return -1;
            }
        }

        /// <summary>A variant with seconds flashes until they run out; without, it holds.</summary>
        void SetVariant(string tag, float seconds)
        {
            // A positive duration sets the flash and leaves _variant intact, so the held words
            // return once Update clears the flash.
            if (seconds > 0f)
            {
                _flash = tag;
                _variantUntil = Time.unscaledTime + seconds;
            }
            else _variant = tag;
            _linesDirty = true;
        }

        /// <summary>
        /// A live flash wins over the held variant.
        /// </summary>
        string VariantNow => _flash ?? _variant;

        // ---------------------------------------------------------------
        //  the frame
        // ---------------------------------------------------------------

        void Update()
        {
            // The overlay stays on while paused or in practice, so the resume chip and the
            // practice badge keep painting.
            Guide.Overlay = _running || _paused || _practice;
            if (!_running)
            {
                // Without a run, the Archive's due check is made here, and a paused run only
                // animates its chip helix.
                if (!_dueChecked && _scene == "Archive") DueCheck();
                if (_paused) TickChip();
                return;
            }

            // Notes are drained before the step is read, because a note can complete the step and
            // change S.
            Drain();
            var s = S;
            if (s == null) return;

            // Expired flashes and held words are cleared here, and the strip is rebuilt without
            // them.
            if (_variantUntil > 0f && Time.unscaledTime > _variantUntil)
            { _variantUntil = -1f; _flash = null; _linesDirty = true; }
            if (_heldUntil > 0f && Time.unscaledTime > _heldUntil)
            { _heldUntil = -1f; _heldVariant = null; _linesDirty = true; }

            // Away from the step's scene, the way-back words and target take over; TickView keeps
            // the typing and helix moving.
            if (!SceneOk(s)) { Wander(s); TickView(); return; }
            // Back in the right scene, the way-back words are dropped and the step's own are
            // rebuilt.
            if (_wander != null) { _wander = null; _linesDirty = true; }

            if (!_shown)
            {
                // a step waits unseen until its condition holds
                if (s.When != null && (s.Kind != "do" || s.Until != null) && !Cond(s.When))
                {
                    // An unseen step points at nothing.
                    Guide.WantNone();
                    TickView();
                    return;
                }
                Show();
            }

            _stepT += Time.unscaledDeltaTime;
            // This is the completion path for a do step that uses When and has no until.
            if (s.Kind == "do" && s.Until == null && s.When != null && Cond(s.When)) { Complete(); return; }
            if (PolledDone(s)) { Complete(); return; }
            if (s.Kind == "bind") TickBind();
            // The target is resolved only after the completion checks, so a step that just
            // completed is never probed.
            ResolveTarget(s);
            TickView();
        }

        void Show()
        {
            // The step timer restarts when the words appear, so the hint and skip thresholds count
            // from here, not from entry.
            _shown = true;
            _stepT = 0f;
            _linesDirty = true;
            var s = S;
            switch (s.Id)
            {
                // These steps pick their opening words from flags that Heard gathered earlier;
                // p4.feed, for example, reads hungry at a hunger need of 1 or more.
                case "p4.petted": _variant = _petFirst ? "first" : "plain"; break;
                case "p4.lifted": _variant = _liftFright ? "fright" : "calm"; break;
                case "p4.spoke": _variant = _spokeFirst ? "first" : "plain"; break;
                case "p4.feed": _variant = NeedHunger() >= 1 ? "hungry" : "full"; break;
                case "p3.result": _variant = _result; break;
            }
            // Each coaching step clears the moves taught and opens on full until the first
            // arena.turn picks a move.
            if (s.Kind == "coach-arena") { _taught.Clear(); _variant = "full"; }
            if (s.Kind == "coach-scan")
            {
                var scan = ScanScreen.Live;
                // Scan coaching opens on the scan's current phase, or on tuck when no scan or
                // phase is live.
                _variant = scan != null && !string.IsNullOrEmpty(scan.PhaseKey) ? ScanVariant(scan.PhaseKey) : "tuck";
            }
        }

        /// <summary>The steps whose completion is read from the screens each frame.</summary>
        bool PolledDone(StepDef s)
        {
            switch (s.Id)
            {
                // Each deck case returns false off the Card scene, because Deck is null there.
                case "p2.inspect": { var d = Deck; return d != null && d.Inspect; }
                case "p2.done": { var d = Deck; return d != null && !d.Inspect; }
                case "p2.turn": return _turned;
                case "p2.zoom": return _zoomed;
                case "p2.expand":
                // Expanding counts either as the front expanding or the back landing, which covers
                // installs where the tap flips the card.
                case "p6.expand": { var d = Deck; return d != null && (d.Expanded || d.BackLanded); }
                case "p2.close": { var d = Deck; return d != null && !d.Expanded && !d.Flipped; }
                case "p2.origin":
                    // On installs that expand, the tab memory and expanded front decide; on
                    // installs that flip, the landed back panel does.
                    if (!_opensFlip) return CardView.TabMem == 6 && Deck != null && Deck.Expanded;
                    return OnPanel(7);
                case "p2.vitals":
                    if (!_opensFlip) return CardView.TabMem == 1 && Deck != null && Deck.Expanded;
                    return OnPanel(2);
                case "p2.rail": return OnPanel(1);
                case "p5.commend": return _circuitTab == "commend";
                // The sheet must be closed and the step shown for at least 0.3 seconds, so it
                // cannot complete in its first frames.
                case "p6.closedec": return !DecorateSheet.Visible && _stepT > 0.3f;
                case "p6.closesys": return !SysSheet.Visible && _stepT > 0.3f;
                default: return false;
            }
        }

        bool SceneOk(StepDef s)
        {
            // When the current scene is one the step's until names, the step also completes here;
            // the check still returns false for this frame.
            if (s.Scene == _scene) return true;
            if (UntilHasScene(s, _scene)) Complete();
            return false;
        }

        /// <summary>The player is away from the step's scene: point the way back.</summary>
        void Wander(StepDef s)
        {
            // The player is sent to the r.* step for the step's scene.
            string target = s.Scene == "Scan" ? "r.scan"
                : s.Scene == "Card" ? "r.card"
                : s.Scene == "Habitat" ? "r.habitat"
                : s.Scene == "Arena" ? "r.arena"
                : "r.archive";
            // anywhere but the Archive, the way back leads through the Archive
            if (_scene != "Archive" && target != "r.archive") target = "r.archive";
            if (_wander != target) { _wander = target; _linesDirty = true; }
            // IndexOf must find every r.* id listed above, because the result is used directly as
            // an index.
            var step = InductionSteps.All[InductionSteps.IndexOf(target)];
            // Heading to the arena also asks for the trainer, so it is ready on arrival.
            if (target == "r.arena") ArenaTraining.Asked = true;
            ResolveTarget(step);
        }

        /// <summary>The guide's gate: a holdable control works only when the step
        /// (or the way back) allows it.</summary>
        bool Gate(string id)
        {
            // Nothing is held when no run is active or the control is not holdable; otherwise the
            // step or the way-back step must allow the id.
            if (!_running) return true;
            if (!InductionSteps.IsHoldable(id)) return true;
            var s = S;
            if (s != null && InductionSteps.Allows(s, id)) return true;
            if (_wander != null && InductionSteps.Allows(InductionSteps.All[InductionSteps.IndexOf(_wander)], id)) return true;
            return false;
        }

        bool Cond(string name)
        {
            switch (name)
            {
                // Each condition reads the live screen and is false when that screen is absent,
                // except vale.awake, which is true without a habitat.
                case "scan.chamber": { var scan = ScanScreen.Live; return scan != null && scan.ActName == "Chamber"; }
                case "scan.nopending": return !PendingRecovery();
                case "scan.sensed": { var scan = ScanScreen.Live; return scan != null && scan.MicOn && scan.CamOn; }
                case "card.ready": { var d = Deck; return d != null && d.LiveReady; }
                case "arena.lobby": { var arena = ArenaScreen.Live; return arena != null && arena.ModeName == "Lobby"; }
                case "vale.ready": { var hab = HabitatScreen.Live; return hab != null && hab.Ready; }
                case "vale.lived": { var hab = HabitatScreen.Live; return hab != null && hab.ResidentCount > 0; }
                case "vale.awake": { var hab = HabitatScreen.Live; return hab == null || !hab.FollowedAsleep; }
                case "vale.asleep": { var hab = HabitatScreen.Live; return hab != null && hab.FollowedAsleep; }
                case "vale.notlifted": return !_lifted;
                case "vale.notspoken": return !_spoke;
                // True only in an online archive with a habitat whose satchel holds no berry.
                case "vale.nofood": { var hab = HabitatScreen.Live; return ArchiveSlot.IsOnline && hab != null && !hab.SatchelHas("berry"); }
                // The lantern counts as missing only when none was bought this run and the store
                // holds none.
                case "vale.nolantern": return !_lanternBought && !(LanternsHeld() > 0);
                case "vale.notplaced": return !_placed;
                case "circuit.hidden": return !CircuitSheet.Visible;
                case "circuit.noclaim": return !AnyClaim();
                case "market.visible": return MarketSheet.Visible;
                case "market.onshop": return _marketTab == "shop";
                case "market.nolantern":
                    ReadBits();
                    // True when a lantern is already bought or the balance is under 120; for
                    // example, 100 bits gives true, and 150 with no lantern gives false.
                    return _lanternBought || _bits < 120;
                case "market.nostim":
                    ReadBits();
                    // The same pattern with a 50-bit floor, and a lantern bought this run also
                    // makes it true.
                    return _lanternBought || _stimBought || _bits < 50;
                case "opens=flip": return SysSheet.CardFlip;
                case "opens=expand": return !SysSheet.CardFlip;
                // An unknown name logs a warning and reads false, so a Skip with it never skips
                // and a When with it keeps the step unseen.
                default:
                    Debug.LogWarning("[INDUCTION] an unknown condition '" + name + "'");
                    return false;
            }
        }

        bool OnPanel(int k)
        {
            var d = Deck;
            // A panel counts only once the back has landed and remembers panel k.
            return d != null && d.BackLanded && CardBack.PanelMem == k;
        }

        /// <summary>True while a recovery is pending whose buddy is not yet in the archive.</summary>
        bool PendingRecovery()
        {
            // A pref that is not a 64-character seed counts as pending; a 64-character seed counts
            // only while the archive has no row for it; a store failure reads as false.
            bool pending = false;
            WithStore(st =>
            {
                string p = st.Pref("pending_recovery", "");
                if (!string.IsNullOrEmpty(p))
                {
                    string seed = p.Length == 64 ? p : null;
                    pending = seed == null || st.Get(seed) == null;
                }
            });
            return pending;
        }

        int LanternsHeld()
        {
            int n = 0;
            WithStore(st =>
            {
                int held;
                // A bad or missing count parses as 0.
                int.TryParse(st.Pref("bp:lantern", "0"), out held);
                n = held;
            });
            return n;
        }

        bool AnyClaim()
        {
            bool any = false;
            WithStore(st =>
            {
                // A failure inside AnyReady reads as no claim instead of reaching WithStore's
                // warning.
                try { any = CircuitSheet.AnyReady(st); }
                catch { any = false; }
            });
            return any;
        }

        void ReadBits()
        {
            int bits = -1;
            WithStore(st => { bits = st.Bits; });
            // The -1 sentinel keeps the previous balance when the store cannot be read.
            if (bits >= 0) _bits = bits;
        }

        int NeedHunger()
        {
            var hab = HabitatScreen.Live;
            // Without a habitat the need reads 0, which gives the full and comfortable words.
            return hab != null ? hab.NeedHunger : 0;
        }

        /// <summary>The card deck, only on the Card scene; looked up at most every 15 frames.</summary>
        CardDeck Deck
        {
            get
            {
                // Unity's null check treats a destroyed deck as null, so returning to the Card
                // scene searches again; searches are at least 16 frames apart.
                if (_scene != "Card") return null;
                if (_deck == null && Time.frameCount - _deckFrame > 15)
                {
                    _deckFrame = Time.frameCount;
                    _deck = UnityEngine.Object.FindAnyObjectByType<CardDeck>();
                }
                return _deck;
            }
        }

        /// <summary>Reads the buddy's name, rarity and form for the words.</summary>
        void LearnBuddy(string seed)
        {
            // Anything but a 64-character seed is ignored, and the current identity stays.
            if (seed == null || seed.Length != 64) return;
            _seed = seed;
            try
            {
                // The name, rarity and form are derived from the seed itself.
                var ent = Entity.GenerateComplexEntity(seed);
                _name = BuddyName.Upper(ent);
                _rarity = (ent.Rarity ?? "").ToUpperInvariant();
                _form = (ent.FormFactor ?? "").ToUpperInvariant();
                // In a species archive, a stored row that has provenance and a rarity overrides
                // the derived rarity and form.
                if (ArchiveSlot.IsSpecies)
                    WithStore(st =>
                    {
                        var row = st.Get(seed);
                        if (row != null && row.Provenance != null && !string.IsNullOrEmpty(row.Rarity))
                        {
                            _rarity = row.Rarity.ToUpperInvariant();
                            _form = (row.FormFactor ?? "").ToUpperInvariant();
                        }
                    });
            }
            catch (Exception ex)
            {
                // On failure the earlier name, rarity and form remain, and _seed is already set.
                Debug.LogWarning("[INDUCTION] the buddy could not be read: " + ex.GetType().Name);
            }
            _linesDirty = true;
        }

        /// <summary>The value of a %token in the step's words, or null when unknown.</summary>
        string Token(string key)
        {
            // A null result is passed back to InductionText.Fill for any unknown key.
            switch (key)
            {
                case "name": return _name;
                case "rarity": return Said(_rarity);
                case "form": return Said(_form);
                case "bits": return _bits < 0 ? Said("SOME") : _bits.ToString();
                // A fixed figure, not read from the store.
                case "cost": return "25";
                case "need":
                    // Hunger 3, 2 and 1 have their own phrases; 0 or any other value reads
                    // comfortable.
                    switch (NeedHunger())
                    {
                        case 3: return Said("IS VERY HUNGRY");
                        case 2: return Said("IS GETTING HUNGRY");
                        case 1: return Said("COULD EAT");
                        default: return Said("IS COMFORTABLE");
                    }
                case "thought":
                    var hab = HabitatScreen.Live;
                    string thought = hab != null ? hab.FollowedThought : null;
                    // The habitat's current thought, upper-cased, with a looking-around line when
                    // there is none.
                    return Said(string.IsNullOrEmpty(thought) ? "IT IS LOOKING AROUND" : thought.ToUpperInvariant());
                case "echo": return _echo;
                case "word": return Said("HELLO");
                default: return null;
            }
        }

        static string Said(string s)
        {
            var preset = TextPreset.Current;
            // Fixed phrases go through the active preset's SwapTut so they match the re-spoken
            // script; with no preset they pass through unchanged.
            return preset == null ? s : preset.SwapTut(s);
        }

        // ---------------------------------------------------------------
        //  the words, laid out
        // ---------------------------------------------------------------

        void Styles()
        {
            float k = UIKit.Scale;
            // Rebuilds only when the scale times the text scale has moved by more than 0.001 or
            // the layout version has changed.
            if (_stLine != null && Mathf.Abs(_styledFor - k * UIKit.TextScale) < 0.001f
                && _styledVer == UiLayout.Version) return;
            _styledFor = k * UIKit.TextScale;
            _styledVer = UiLayout.Version;
            // Resetting the wrap width forces the next paint to rewrap with the new fonts.
            _rowsFor = -1f;
            var P = ArchiveTheme.P;

            // Wrapping and rich text are off here because Wrap splits the rows itself and measures
            // each word with this style.
            _stLine = new GUIStyle(UIKit.Body)
            {
                fontSize = UIKit.Fs(14f), fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft,
                wordWrap = false, richText = false, clipping = TextClipping.Overflow
            };
            _stLine.normal.textColor = P.Ink;
            _stTrans = new GUIStyle(_stLine) { fontSize = UIKit.Fs(17f), alignment = TextAnchor.UpperCenter };
            _stTag = new GUIStyle(UIKit.Small)
            {
                fontSize = UIKit.Fs(11.5f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                wordWrap = false, richText = false, clipping = TextClipping.Clip
            };
            _stTag.normal.textColor = new Color(0.06f, 0.08f, 0.13f);
            _stChip = new GUIStyle(UIKit.Small)
            {
                fontSize = UIKit.Fs(10f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                wordWrap = false, richText = false, clipping = TextClipping.Clip
            };
            _stChip.normal.textColor = P.Dim;
            _stDim = new GUIStyle(_stChip) { alignment = TextAnchor.MiddleCenter, fontSize = UIKit.Fs(11.5f) };
            // The key styles are UIKit's shared button styles, not copies.
            _stKey = UIKit.Btn;
            _stKeyPri = UIKit.BtnPri;
        }

        /// <summary>Builds the wrapped rows and the tag for the current words.</summary>
        void MakeLines(float width, GUIStyle st)
        {
            var s = S;
            // Without a step, the first step's id supplies the words.
            string id = _wander ?? (s != null ? s.Id : "p0.hello");
            List<string> lines;
            // Precedence runs held words first, then the bound flash, then the hint, then the
            // step's variant words.
            if (_heldVariant != null) lines = Text.LinesOf("held", _heldVariant);
            else if (s != null && s.Kind == "bind" && _boundAt > 0f) lines = Text.LinesOf("p0.bind", "bound");
            else if (HintNow(s))
            {
                _hintList.Clear();
                // The hint replaces the whole body with one line.
                _hintList.Add(Text.HintOf(id));
                lines = _hintList;
            }
            else lines = Text.LinesOf(id, VariantNow);

            _rows.Clear();
            _rowW.Clear();
            _rowStart.Clear();
            _chars = 0;
            foreach (var line in lines)
                Wrap(InductionText.Fill(line, Token), width, st);

            string tag = Text.TagOf(id);
            // In coaching, the tag names the move slot being taught; a flip variant on the expand
            // button reads FLIP.
            if (s != null && s.Kind == "coach-arena" && _wander == null && _coachSlot >= 0)
                tag = Txt.Say(TagOfSlot(_coachSlot));
            if (s != null && _wander == null && _variant == "flip" && s.Target == FifthKey)
                tag = Txt.Say("FLIP");
            _tagText = tag != null ? InductionText.Fill(tag, Token) : null;

            // The typing restarts from nothing whenever the rows are rebuilt, including when a
            // flash starts or ends.
            _typed = 0f;
            _linesDirty = false;
            _rowsFor = width;
        }

        float RawW(string t, GUIStyle st)
        {
            // A shared GUIContent is reused for every measurement.
            _gc.text = t;
            return st.CalcSize(_gc).x;
        }

        float TagW()
        {
            // The cache compares the tag's string object and the font size, so a new tag or a
            // style rebuild remeasures it.
            if (!ReferenceEquals(_tagWFor, _tagText) || _tagWFs != _stTag.fontSize)
            {
                _tagWFor = _tagText;
                _tagWFs = _stTag.fontSize;
                _tagW = RawW(_tagText ?? "", _stTag);
            }
            return _tagW;
        }

        static string TagOfSlot(int k) => k < 0 || k >= SlotTags.Length ? null : SlotTags[k];

        /// <summary>A "do" step that has waited long enough alternates its words
        /// with its hint every five seconds.</summary>
        bool HintNow(StepDef s)
        {
            // Only do steps in their own scene can hint, and only when the script gives a hint.
            if (s == null || s.Kind != "do" || _wander != null) return false;
            if (string.IsNullOrEmpty(Text.HintOf(s.Id))) return false;
            float at = UiLayout.K(UiSchema.InductionHintAt);
            // With a threshold of 8 seconds, step times 8 to 13 show the hint, 13 to 18 the words,
            // 18 to 23 the hint again, and so on.
            return _stepT > at && (int)((_stepT - at) / 5f) % 2 == 0;
        }

        void Wrap(string line, float width, GUIStyle st)
        {
            string row = "";
            float w = 0f;
            float space = RawW(" ", st);
            // A greedy wrap on single spaces; the empty pieces made by double spaces are dropped.
            foreach (var word in line.Split(' '))
            {
                if (word.Length == 0) continue;
                float ww = RawW(word, st);
                // A word that does not fit starts a new row, but a word wider than the whole width
                // still sits alone on its own row.
                if (row.Length > 0 && w + space + ww > width)
                {
                    AddRow(row, w);
                    row = word;
                    w = ww;
                }
                else
                {
                    row = row.Length == 0 ? word : row + " " + word;
                    // The first word of a row contributes only its width; later words add a space
                    // width as well.
                    w = row.Length == word.Length ? ww : w + space + ww;
                }
            }
            if (row.Length > 0) AddRow(row, w);
        }

        void AddRow(string text, float w)
        {
            // The row's start is taken before _chars grows, so the first row starts at 0.
            _rowStart.Add(_chars);
            _rows.Add(text);
            _rowW.Add(w);
            _chars += text.Length;
        }

        void TickView()
        {
            var s = S;
            // Full-screen transmit and end panels drive a larger helix than the strip does.
            bool full = s != null && (s.Kind == "transmit" || s.Kind == "end");
            _helix.Tick(Mathf.RoundToInt((full ? 150f : 40f) * UIKit.Scale));
            float rate = UiLayout.K(UiSchema.InductionTypeRate);
            // A rate of 0 or less shows everything at once; at 40 characters per second and 60
            // frames, each frame reveals about two thirds of a character.
            _typed = rate <= 0f ? _chars : Mathf.Min(_chars, _typed + rate * Time.unscaledDeltaTime);
            bool hint = HintNow(s);
            // When the hint phase flips, the rows are rebuilt, which switches between the words
            // and the hint.
            if (hint != _hintShown) { _hintShown = hint; _linesDirty = true; }
            // An armed END lapses after three seconds, so the second tap must come within that
            // time.
            if (_endArmed > 0f && Time.unscaledTime - _endArmed > 3f) _endArmed = -1f;
        }

        /// <summary>The bind: holding the button fills the ring; letting go drains it.</summary>
        void TickBind()
        {
            // The hold needs at least 0.3 seconds, whatever the layout asks for.
            float need = Mathf.Max(0.3f, UiLayout.K(UiSchema.InductionBindSeconds));
            if (_boundAt > 0f)
            {
                // After binding, the bound words show for 1.6 seconds before the step completes.
                if (Time.unscaledTime - _boundAt > 1.6f) { _boundAt = -1f; Complete(); }
                return;
            }
            if (_holding)
            {
                _bindT = Mathf.Min(need, _bindT + Time.unscaledDeltaTime);
                _beatT += Time.unscaledDeltaTime;
                // A haptic beat comes every 0.75 seconds while held; the press sets the beat timer
                // to 0.7, so the first beat follows almost at once.
                if (_beatT > 0.75f)
                {
                    _beatT = 0f;
                    Haptics.Buzz(new[] { 12, 120, 8 });
                    Snd.Play("guide.beat");
                }
                if (_bindT >= need)
                {
                    // Reaching the need ends the hold and starts the bound flash; the bound words
                    // appear through the dirty strip.
                    _holding = false;
                    _boundAt = Time.unscaledTime;
                    _linesDirty = true;
                    Haptics.Buzz(new[] { 20, 60, 30, 60, 40 });
                    Snd.Play("guide.bound");
                    Debug.Log("[INDUCTION] the uplink is bound");
                }
            }
            else _bindT = Mathf.Max(0f, _bindT - Time.unscaledDeltaTime * 2f);
        }

        void TickChip()
        {
            _helix.Tick(Mathf.RoundToInt(24f * UIKit.Scale));
        }

        // ---------------------------------------------------------------
        //  the target
        // ---------------------------------------------------------------

        string[] ChainNow(StepDef s)
        {
            if (s.Kind == "coach-arena")
            {
                var arena = ArenaScreen.Live;
                if (arena == null || !arena.PlayerTurn || _coachSlot < 0 || _coachSlot >= CoachTargets.Length)
                    return NoChain;
                return ChainOf(CoachTargets[_coachSlot]);
            }
            if (s.Kind == "coach-scan")
            {
                string v = VariantNow;
                // A lock points at the chips, compile points at the stage, and any other phase
                // points at the instructions.
                if (v == "lock1" || v == "lock2") return ScanChips;
                if (v == "compile") return ScanStage;
                return ScanInstr;
            }
            return ChainOf(s.Target);
        }

        string[] ChainOf(string target)
        {
            if (string.IsNullOrEmpty(target)) return NoChain;
            string[] links;
            if (!_chains.TryGetValue(target, out links))
            {
                // Links are separated by >, and a later link is deeper; ReadLink rings the deepest
                // one seen recently.
                links = target.Split('>');
                _chains[target] = links;
            }
            return links;
        }

        /// <summary>Asks the guide for one link of the chain per frame, in rotation.</summary>
        void ResolveTarget(StepDef s)
        {
            var chain = ChainNow(s);
            // A reference comparison is enough because chains come from the cache or from static
            // arrays; a new chain forgets every link's rect.
            if (chain != _chain)
            {
                _chain = chain;
                _probe = -1;
                for (int k = 0; k < _linkFrame.Length; k++) _linkFrame[k] = -99;
                _ringOk = false;
            }
            if (_chain.Length == 0)
            {
                Guide.WantNone();
                _probe = -1;
                return;
            }
            // The probe cycles over at most four links: with three links it runs 0, 1, 2, 0, and a
            // longer chain only ever probes its first four.
            _probe = (_probe + 1) % Mathf.Min(_chain.Length, _linkRect.Length);
            WantLink(_chain[_probe]);
        }

        void WantLink(string t)
        {
            if (t.StartsWith("p:", StringComparison.Ordinal))
            {
                string key = t.Substring(2);
                int index = -1;
                int hash = key.IndexOf('#');
                // A p:key#n link names a panel and an element index; a # in first position is not
                // split off, and a bad number parses as 0.
                if (hash > 0)
                {
                    int.TryParse(key.Substring(hash + 1), out index);
                    key = key.Substring(0, hash);
                }
                var panel = UiSchema.PanelOf(key);
                if (panel == null) { Guide.WantNone(); return; }
                Guide.WantPanel(panel, index);
                return;
            }
            if (t.StartsWith("i:", StringComparison.Ordinal))
            {
                Guide.WantId(t.Substring(2));
                return;
            }
            if (t.StartsWith("nav:", StringComparison.Ordinal))
            {
                int slot;
                int.TryParse(t.Substring(4), out slot);
                // A nav link is asked of the guide only while the radial is open; when it is
                // closed, ReadLink rings the nav button itself.
                if (NavRadial.IsOpen) Guide.WantPanel(UiSchema.NavKey, slot);
                else Guide.WantNone();
                return;
            }
            // Computed links and unknown prefixes ask the guide for nothing.
            Guide.WantNone();
        }

        /// <summary>Reads the probed link's rect; the ring sits on the deepest link
        /// seen recently.</summary>
        void ReadLink()
        {
            if (_probe < 0 || _probe >= _chain.Length) { _ringOk = false; return; }
            var deck = Deck;
            // While the card is turning, every link is forgotten so the ring does not stay on a
            // rect that is moving.
            if (deck != null && deck.Flipped && !deck.BackLanded)
            {
                // mid-turn: nothing on the card stands still
                _ringOk = false;
                for (int k = 0; k < _linkFrame.Length; k++) _linkFrame[k] = -99;
                return;
            }
            string link = _chain[_probe];
            Rect r;
            bool ok;
            // Computed links are measured here; other links read the rect the guide saw for the
            // request made this frame.
            if (link.StartsWith("c:", StringComparison.Ordinal)) ok = Computed(link.Substring(2), out r);
            else if (link.StartsWith("nav:", StringComparison.Ordinal) && !NavRadial.IsOpen) ok = Computed("nav.fab", out r);
            else ok = Guide.Seen(out r, 1);
            // Degenerate rects of a pixel or less are not recorded.
            if (ok && r.width > 1f && r.height > 1f)
            {
                _linkRect[_probe] = r;
                _linkFrame[_probe] = Time.frameCount;
            }
            // A rect stays usable for three probe cycles plus three frames: with two links, nine
            // frames.
            int fresh = _chain.Length * 3 + 3;
            _ringOk = false;
            // Scanning from the deepest link down puts the ring on the innermost target still
            // fresh.
            for (int k = Mathf.Min(_chain.Length, _linkRect.Length) - 1; k >= 0; k--)
            {
                if (Time.frameCount - _linkFrame[k] <= fresh)
                {
                    _ring = _linkRect[k];
                    _ringOk = true;
                    _ringRound = RoundLink(_chain[k]);
                    return;
                }
            }
        }

        /// <summary>
        /// Nav slots, the nav button, the card's buttons and the vale keys get a round ring;
        /// everything else gets a rounded panel.
        /// </summary>
        static bool RoundLink(string t) =>
            t.StartsWith("nav:", StringComparison.Ordinal) || t == "c:nav.fab"
            || t.StartsWith("c:card.btn", StringComparison.Ordinal)
            || t.StartsWith("i:vale.key", StringComparison.Ordinal);

        /// <summary>The rects the director computes itself: the nav button and the card's.</summary>
        bool Computed(string id, out Rect r)
        {
            r = default;
            // The nav button is measured even off the Card scene.
            if (id == "nav.fab") { r = NavRadial.Fab(Screen.safeArea); return true; }
            var deck = Deck;
            if (deck == null) return false;
            // With the card flipped, only the expand link resolves, through the back's flip rect
            // once it has landed.
            if (deck.Flipped)
            {
                if (id != "card.btn.expand" || !CardBack.Landed) return false;
                r = CardBack.FlipRect;
                return r.width > 1f && r.height > 1f;
            }
            if (!deck.LiveReady) return false;
            if (id == "card.window") { r = deck.ScreenRectOf(deck.LiveWin); return true; }
            int button = Array.IndexOf(CardBtnIds, id);
            if (button >= 0)
            {
                // While inspecting, only button 2 is ringed.
                if (deck.Inspect && button != 2) return false;
                r = deck.ScreenRectOf(CardPainter.ButtonRect(button, deck.Expanded));
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        //  input
        // ---------------------------------------------------------------

        void OnGUI()
        {
            // A lower GUI.depth draws this OnGUI above the other scripts' OnGUI.
            GUI.depth = -2000;
            // When a host draws the guide, it does so through HostPass instead, so the two never
            // both run.
            if (!Guide.Overlay || Guide.Hosted) return;
            Styles();
            var e = Event.current;
            if (e.type == EventType.Repaint) { Paint(); return; }
            TakeInput(e);
        }

        /// <summary>Pass 0 takes input, any other pass paints, inside a host's GUI.</summary>
        void HostPass(int pass)
        {
            Styles();
            var e = Event.current;
            // The host's GUI color, matrix, enabled flag and depth are saved and restored even if
            // painting throws, so the host's own drawing is unaffected.
            Color color = GUI.color;
            Matrix4x4 matrix = GUI.matrix;
            bool enabled = GUI.enabled;
            int depth = GUI.depth;
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            GUI.enabled = true;
            try
            {
                if (pass == 0)
                {
                    // Layout events carry no input and are left out of pass 0.
                    if (e.type != EventType.Repaint && e.type != EventType.Layout) TakeInput(e);
                }
                else if (e.type == EventType.Repaint) Paint();
            }
            finally
            {
                GUI.color = color;
                GUI.matrix = matrix;
                GUI.enabled = enabled;
                GUI.depth = depth;
            }
        }

        /// <summary>
        /// Rects that Paint cleared have zero width and never hit, so stale buttons cannot fire.
        /// </summary>
        bool Inside(Rect r, Vector2 p) => r.width > 0f && r.Contains(p);

        void TakeInput(Event e)
        {
            var s = S;
            // Transmit, bind and end steps take the whole screen, but only outside a way-back.
            bool modal = _running && s != null
                         && (s.Kind == "transmit" || s.Kind == "bind" || s.Kind == "end") && _wander == null;

            if (e.type == EventType.MouseDown)
            {
                Vector2 p = e.mousePosition;
                _press = HitButton(p);
                // During the bind, every press off the buttons is consumed; it starts the hold
                // only within the nav button's radius plus a margin, and only before binding.
                if (_running && s != null && s.Kind == "bind" && _wander == null && _press < 0)
                {
                    Rect fab = NavRadial.Fab(Screen.safeArea);
                    if (Vector2.Distance(p, fab.center) <= fab.width * 0.5f + 14f * UIKit.Scale && _boundAt < 0f)
                    {
                        _holding = true;
                        _beatT = 0.7f;
                    }
                    e.Use();
                    return;
                }
                // Presses on buttons, on the strip or the menu, or anywhere while modal or the
                // menu is open are consumed so the game does not see them.
                if (_press >= 0 || modal || Inside(_strip, p) || Inside(_menuRect, p) || _menuOpen) e.Use();
                return;
            }

            if (e.type == EventType.MouseUp)
            {
                _holding = false;
                int pressed = _press;
                _press = -1;
                // A button fires only when the finger lifts over the same button it pressed.
                if (pressed >= 0 && HitButton(e.mousePosition) == pressed)
                {
                    Fire(pressed);
                    e.Use();
                    return;
                }
                // On a transmission, a tap anywhere advances.
                if (modal && s.Kind == "transmit")
                {
                    Advance();
                    e.Use();
                    return;
                }
                // A tap outside an open menu closes it and goes no further.
                if (_menuOpen && !Inside(_menuRect, e.mousePosition))
                {
                    _menuOpen = false;
                    e.Use();
                    return;
                }
                if (modal || Inside(_strip, e.mousePosition)) e.Use();
                return;
            }

            if (e.type == EventType.MouseDrag && (modal || _press >= 0)) e.Use();
        }

        int HitButton(Vector2 p)
        {
            // Menu keys are tested first because the menu may sit over the strip's own keys.
            if (_menuOpen)
            {
                if (Inside(_mLater, p)) return B_LATER;
                if (Inside(_mSkip, p)) return B_SKIPSTEP;
                if (Inside(_mEnd, p)) return B_END;
                if (Inside(_mClose, p)) return B_CLOSE;
            }
            if (Inside(_nextRect, p)) return B_NEXT;
            if (Inside(_skipRect, p)) return B_SKIP;
            if (Inside(_menuKeyRect, p)) return B_MENU;
            if (Inside(_finishRect, p)) return B_FINISH;
            if (Inside(_chipRect, p)) return B_CHIP;
            if (Inside(_tskipRect, p)) return B_TSKIP;
            return -1;
        }

        void Fire(int button)
        {
            Haptics.Buzz(new[] { 8 });
            Snd.Play("click");
            switch (button)
            {
                case B_NEXT:
                    Advance();
                    return;
                case B_SKIP:
                case B_SKIPSTEP:
                    // Both skip buttons clear the way back and complete the step through the
                    // normal path, so Go's skip walk still applies.
                    _menuOpen = false;
                    Debug.Log("[INDUCTION] the operator skipped " + (S != null ? S.Id : "?"));
                    _wander = null;
                    Complete();
                    return;
                case B_MENU:
                    _menuOpen = !_menuOpen;
                    _endArmed = -1f;
                    return;
                case B_LATER:
                    _menuOpen = false;
                    Pause();
                    return;
                case B_END:
                    // END needs two taps; TickView disarms it after three seconds, and opening the
                    // menu disarms it too.
                    if (_endArmed > 0f)
                    {
                        _menuOpen = false;
                        _endArmed = -1f;
                        End(false);
                        return;
                    }
                    _endArmed = Time.unscaledTime;
                    return;
                case B_CLOSE:
                    _menuOpen = false;
                    return;
                case B_FINISH:
                    End(true);
                    return;
                case B_CHIP:
                    Resume();
                    return;
                case B_TSKIP:
                    Debug.Log("[INDUCTION] the operator skipped the lore");
                    // Skipping the lore jumps straight to the bind step.
                    Go(InductionSteps.IndexOf("p0.bind"));
                    return;
            }
        }

        /// <summary>The first tap finishes the typing; the next moves on where the step allows.</summary>
        void Advance()
        {
            // A first tap while typing only finishes the typing; the half-character slack covers
            // float rounding.
            if (_typed < _chars - 0.5f) { _typed = _chars; return; }
            var s = S;
            if (s == null) return;
            // Do steps without NEXT are not completed by a tap.
            if (s.Kind == "transmit" || s.Kind == "read" || s.Next || s.Kind == "end") Complete();
        }

        // ---------------------------------------------------------------
        //  painting
        // ---------------------------------------------------------------

        void Paint()
        {
            // Every button rect is cleared at the start of each repaint, so only what is painted
            // this frame can be hit.
            _nextRect = _skipRect = _menuKeyRect = _finishRect = _chipRect = _tskipRect = default;
            _strip = _menuRect = default;
            Rect none = default;
            Guide.Chrome3 = Guide.Chrome2 = Guide.Chrome = none;

            var P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Rect sa = Screen.safeArea;
            // Screen.safeArea counts from the bottom and GUI from the top: a 2000-pixel screen
            // whose safe area spans 50 to 1900 gives top 100 and bottom 1950.
            float top = Screen.height - sa.yMax;
            float bottom = Screen.height - sa.y;

            if (_practice) PaintPracticeChip(sa, top, s, P);
            if (!_running)
            {
                if (_paused && _scene == "Archive") PaintResumeChip(sa, bottom, s, P);
                return;
            }

            var st = S;
            if (st == null) return;
            if (_wander == null && st.Kind == "transmit") { PaintTransmission(st, sa, top, bottom, s, P); return; }
            if (_wander == null && st.Kind == "end") { PaintEnd(sa, top, bottom, s, P); return; }

            // The link is read before the strip is placed, because the strip moves away from the
            // ring.
            ReadLink();
            if (_wander == null && st.Kind == "bind") PaintBind(s, P);
            if (_ringOk && st.Kind != "bind") PaintRing(s, P);
            PaintStrip(st, sa, top, bottom, s, P);
            if (_ringOk && st.Kind != "bind" && !string.IsNullOrEmpty(_tagText)) PaintTag(sa, top, bottom, s, P);
            if (_menuOpen) PaintMenu(s, P);
        }

        /// <summary>The strip of words: at the top, or at the bottom when the ring
        /// would sit under it.</summary>
        void PaintStrip(StepDef st, Rect sa, float top, float bottom, float s, Palette P)
        {
            float w = Mathf.Min(sa.width - 20f * s, UiLayout.K(UiSchema.InductionStripMaxW) * s);
            float pad = 12f * s;
            float icon = 40f * s;
            float keyH = 34f * s;
            float textW = w - pad * 2f - icon - 10f * s;
            // The rows are rebuilt when dirty or when the text width has changed by more than half
            // a pixel.
            if (_linesDirty || Mathf.Abs(_rowsFor - textW) > 0.5f) MakeLines(textW, _stLine);

            float lineH = UIKit.LineH(_stLine);
            bool next = (st.Kind == "read" || st.Next) && _wander == null;
            // SKIP STEP appears only on do steps that have been shown longer than the layout's
            // threshold.
            bool skip = st.Kind == "do" && _wander == null && _stepT > UiLayout.K(UiSchema.InductionSkipAt);
            float chipH = UIKit.LineH(_stChip) + 2f * s;
            // The body is at least the helix's height, even with few rows.
            float body = Mathf.Max(icon, chipH + _rows.Count * lineH);
            float h = pad + body + (next || skip ? keyH + 8f * s : 0f) + pad;

            // The arena and habitat reserve more room at the top, and the Archive and Card scenes
            // reserve room at the bottom.
            float gapTop = _scene == "Arena" ? 66f * s : _scene == "Habitat" ? 46f * s : 6f * s;
            if (Guide.SceneTop > 0f) gapTop = Mathf.Max(gapTop, Guide.SceneTop - top + 6f * s);
            float gapBottom = _scene == "Archive" || _scene == "Card" ? 96f * s : 10f * s;
            if (OsChrome.Live)
            {
                float bandTop, bandBottom;
                OsChrome.BandTarget(out bandTop, out bandBottom);
                // When OS chrome is live, the bottom gap grows to clear its band.
                gapBottom = Mathf.Max(gapBottom, bottom - bandBottom);
            }

            var high = new Rect(sa.x + (sa.width - w) * 0.5f, top + gapTop, w, h);
            var low = new Rect(high.x, bottom - gapBottom - h, w, h);
            // The strip drops to the bottom only when the ring overlaps the top position and not
            // the bottom one.
            bool below = _ringOk && Overlaps(high, _ring, 8f * s) && !Overlaps(low, _ring, 8f * s);
            if (st.Kind == "coach-scan") below = true;
            Rect r = UiLayout.Place(UiSchema.InductionStrip, below ? low : high,
                below ? UiAnchor.BottomCenter : UiAnchor.TopCenter);
            _strip = r;
            // The strip's rect is reported to the guide as chrome.
            Guide.Chrome = r;

            PaintHalo(r, 14f, s);
            UIKit.DrawPanel(r, new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.96f), HaloRim,
                UiSchema.InductionStrip, 14f, 2.5f, 10f, 3f);

            var helix = new Rect(r.x + pad, r.y + pad, icon, icon);
            _helix.Present(helix);
            float x = helix.xMax + 10f * s;

            int proto = st.Protocol;
            if (proto >= 0)
                UIKit.Fit(new Rect(x, r.y + pad - 2f * s, textW - 36f * s, chipH),
                    (proto + 1) + " / " + Protocols + "  -  " + InductionSteps.ProtocolNames[proto], _stChip, 0.6f);

            _menuKeyRect = UiLayout.Place(UiSchema.InductionMenuKey,
                new Rect(r.xMax - pad - 30f * s, r.y + pad - 6f * s, 30f * s, 24f * s), UiAnchor.TopRight);
            UIKit.DrawPanel(_menuKeyRect, new Color(P.Surface.r, P.Surface.g, P.Surface.b, 0.9f), P.Border,
                UiSchema.InductionMenuKey, 8f, 1.5f, 0f, 0f);
            UIKit.Label(_menuKeyRect, "...", _stDim);

            float y = r.y + pad + chipH;
            for (int k = 0; k < _rows.Count; k++)
            {
                float start = _rowStart[k];
                float len = _rows[k].Length;
                // A row starting at character 11 with 6 characters shows half its width when
                // _typed is 14, clipped by the group below.
                float part = len <= 0f ? 1f : Mathf.Clamp01((_typed - start) / len);
                // Rows not yet reached stop the loop, so later rows stay hidden.
                if (part <= 0f) break;
                var line = new Rect(x, y, _rowW[k] + 4f * s, lineH);
                if (part < 1f)
                {
                    GUI.BeginGroup(new Rect(line.x, line.y, line.width * part, line.height));
                    UIKit.LabelRaw(new Rect(0f, 0f, line.width, line.height), _rows[k], _stLine);
                    GUI.EndGroup();
                }
                else UIKit.LabelRaw(line, _rows[k], _stLine);
                y += lineH;
            }

            float keyY = r.yMax - pad - keyH;
            if (next)
            {
                _nextRect = UiLayout.Place(UiSchema.InductionNext,
                    new Rect(r.xMax - pad - 110f * s, keyY, 110f * s, keyH), UiAnchor.BottomRight);
                // Do steps that offer NEXT show it without the arrow.
                UIKit.FitButton(_nextRect, st.Kind == "do" ? "NEXT" : "NEXT  >", _stKeyPri);
            }
            if (skip)
            {
                _skipRect = new Rect(r.x + pad + icon + 10f * s, keyY, 120f * s, keyH);
                UIKit.FitButton(_skipRect, "SKIP STEP", _stKey);
            }
        }

        /// <summary>A breathing glow and an expanding ring around the rect.</summary>
        static void PaintHalo(Rect r, float radius, float s)
        {
            if (Event.current.type != EventType.Repaint) return;
            float t = Time.unscaledTime;
            // The glow breathes once every 1.1 seconds.
            float breath = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f / 1.1f);
            Color was = GUI.color;

            float glow = (3f + 4f * breath) * s;
            GUI.color = new Color(was.r, was.g, was.b, was.a * (0.55f + 0.45f * breath));
            UIKit.DrawPanel(new Rect(r.x - glow, r.y - glow, r.width + 2f * glow, r.height + 2f * glow),
                new Color(0f, 0f, 0f, 0f), HaloGlow, radius + 3f, 2f, 22f, 0f);

            // An outer ring expands every 1.6 seconds, fading with the square of its progress.
            float wave = Mathf.Repeat(t / 1.6f, 1f);
            float spread = (4f + 18f * wave) * s;
            GUI.color = new Color(was.r, was.g, was.b, was.a * 0.85f * (1f - wave) * (1f - wave));
            UIKit.DrawPanel(new Rect(r.x - spread, r.y - spread, r.width + 2f * spread, r.height + 2f * spread),
                new Color(0f, 0f, 0f, 0f), HaloRim, radius + 4f, 2.5f, 6f, 0f);

            GUI.color = was;
        }

        static bool Overlaps(Rect a, Rect b, float m) =>
            a.xMin - m < b.xMax && a.xMax + m > b.xMin && a.yMin - m < b.yMax && a.yMax + m > b.yMin;

        void PaintRing(float s, Palette P)
        {
            float rate = UiLayout.K(UiSchema.InductionRingPulse);
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * Mathf.Max(0.01f, rate));
            float grow = (6f + 3f * pulse) * s;
            var r = new Rect(_ring.x - grow, _ring.y - grow, _ring.width + grow * 2f, _ring.height + grow * 2f);
            // A round ring's radius is divided by the scale, because DrawPanel's radius is in
            // unscaled units; otherwise it uses a 12-unit corner.
            float radius = _ringRound ? Mathf.Min(r.width, r.height) * 0.5f / Mathf.Max(0.01f, s) : 12f;
            Color rim = Color.Lerp(P.Teal, P.Gold, 0.35f);
            rim.a = 0.55f + 0.45f * pulse;
            r = UiLayout.Place(UiSchema.InductionRing, r, UiAnchor.Center);
            UIKit.DrawPanel(r, new Color(0f, 0f, 0f, 0f), rim, UiSchema.InductionRing,
                radius, 3f, 12f * (0.6f + 0.4f * pulse), 0f);
        }

        /// <summary>The tag beside the ring: below it, else above, else to its side.</summary>
        void PaintTag(Rect sa, float top, float bottom, float s, Palette P)
        {
            float w = Mathf.Min(sa.width - 24f * s, TagW() + 22f * s);
            float h = UIKit.LineH(_stTag) + 10f * s;
            float cx = _ring.center.x;
            var under = new Rect(cx - w * 0.5f, _ring.yMax + 12f * s, w, h);
            var over = new Rect(cx - w * 0.5f, _ring.yMin - 12f * s - h, w, h);
            Rect r = under;
            // Below the ring first, then above when that falls off screen or hits the strip, then
            // beside it on the side toward the screen's middle.
            if (under.yMax > bottom - 4f * s || Overlaps(under, _strip, 4f * s)) r = over;
            if (r.yMin < top + 4f * s || Overlaps(r, _strip, 4f * s))
            {
                bool left = _ring.center.x < sa.center.x;
                r = new Rect(left ? _ring.xMax + 12f * s : _ring.xMin - 12f * s - w,
                    _ring.center.y - h * 0.5f, w, h);
            }
            // The tag is then clamped inside the safe area with small margins.
            r.x = Mathf.Clamp(r.x, sa.x + 6f * s, sa.xMax - 6f * s - r.width);
            r.y = Mathf.Clamp(r.y, top + 4f * s, bottom - 4f * s - r.height);
            r = UiLayout.Place(UiSchema.InductionTag, r, UiAnchor.Center);
            _tagRect = r;
            // The tag's rect is reported as the second chrome region.
            Guide.Chrome2 = r;

            PaintHalo(r, 9f, s);
            UIKit.DrawPanel(r, P.Gold, new Color(0.06f, 0.08f, 0.13f, 0.6f), UiSchema.InductionTag, 9f, 1.5f, 6f, 2f);
            UIKit.LabelRaw(r, _tagText, _stTag);
        }

        void PaintMenu(float s, Palette P)
        {
            float w = 230f * s;
            float keyH = 40f * s;
            float gap = 6f * s;
            float pad = 10f * s;
            // Room for four keys, three gaps and padding.
            float h = pad * 2f + keyH * 4f + gap * 3f;
            float x = Mathf.Clamp(_menuKeyRect.xMax - w, 6f * s, Screen.width - w - 6f * s);
            // The menu opens below a strip in the upper half and above one in the lower half.
            float y = _strip.y < Screen.height * 0.5f ? _strip.yMax + 6f * s : _strip.y - h - 6f * s;
            Rect r = UiLayout.Place(UiSchema.InductionMenu, new Rect(x, y, w, h), UiAnchor.TopRight);
            _menuRect = r;
            Guide.Chrome3 = r;
            UIKit.DrawPanel(r, P.Surface, P.Border, UiSchema.InductionMenu, 12f, 2f, 10f, 3f);

            float ky = r.y + pad;
            _mLater = new Rect(r.x + pad, ky, r.width - pad * 2f, keyH);
            ky += keyH + gap;
            _mSkip = new Rect(r.x + pad, ky, r.width - pad * 2f, keyH);
            ky += keyH + gap;
            _mEnd = new Rect(r.x + pad, ky, r.width - pad * 2f, keyH);
            ky += keyH + gap;
            _mClose = new Rect(r.x + pad, ky, r.width - pad * 2f, keyH);

            UIKit.FitButton(_mLater, "CONTINUE LATER", _stKey);
            UIKit.FitButton(_mSkip, "SKIP THIS STEP", _stKey);
            UIKit.FitButton(_mEnd, _endArmed > 0f ? "TAP AGAIN TO END" : "END THE INDUCTION", _stKey);
            UIKit.FitButton(_mClose, "CLOSE", _stKey);
        }

        /// <summary>A full-screen transmission: the helix, the typed lines, a count and SKIP.</summary>
        void PaintTransmission(StepDef st, Rect sa, float top, float bottom, float s, Palette P)
        {
            var screen = new Rect(0f, 0f, Screen.width, Screen.height);
            // The whole screen becomes chrome during a transmission.
            Guide.Chrome = screen;
            Rect frame = UiLayout.Place(UiSchema.InductionTransmission, screen, UiAnchor.Center);
            Color was = GUI.color;
            GUI.color = new Color(0.01f, 0.03f, 0.07f, 0.96f);
            GUI.DrawTexture(screen, Texture2D.whiteTexture);
            GUI.color = was;
            UIKit.DrawPanel(new Rect(frame.x + 10f * s, top + 10f * s, frame.width - 20f * s, bottom - top - 20f * s),
                new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.35f), new Color(P.Teal.r, P.Teal.g, P.Teal.b, 0.35f),
                UiSchema.InductionTransmission, 18f, 1.5f, 14f, 0f);

            float size = 150f * s;
            var helix = new Rect(sa.center.x - size * 0.5f, top + (bottom - top) * 0.1f, size, size);
            _helix.Present(helix);
            // Only the signal transmission draws the trace, and its text starts lower to clear it.
            if (st.Id == "p0.signal")
                PaintTrace(new Rect(sa.x + 16f * s, helix.yMax + 6f * s, sa.width - 32f * s, 64f * s), s, P);

            float textW = Mathf.Min(sa.width - 48f * s, 520f * s);
            if (_linesDirty || Mathf.Abs(_rowsFor - textW) > 0.5f) MakeLines(textW, _stTrans);
            float lineH = UIKit.LineH(_stTrans) * 1.12f;
            float y = helix.yMax + (st.Id == "p0.signal" ? 80f : 26f) * s;
            for (int k = 0; k < _rows.Count; k++)
            {
                float start = _rowStart[k];
                float len = _rows[k].Length;
                float part = len <= 0f ? 1f : Mathf.Clamp01((_typed - start) / len);
                if (part <= 0f) break;
                float w = _rowW[k] + 6f * s;
                float x = sa.center.x - w * 0.5f;
                if (part < 1f)
                {
                    GUI.BeginGroup(new Rect(x, y, w * part, lineH));
                    UIKit.LabelRaw(new Rect(0f, 0f, w, lineH), _rows[k], _stTrans);
                    GUI.EndGroup();
                }
                else UIKit.LabelRaw(new Rect(x, y, w, lineH), _rows[k], _stTrans);
                y += lineH;
            }

            // Transmissions are numbered from the first step of protocol 0.
            int index = Mathf.Max(0, InductionSteps.IndexOf(st.Id) - InductionSteps.FirstOf(0));
            float blink = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 3f);
            var prompt = new Rect(sa.x, bottom - 92f * s, sa.width, 24f * s);
            Color dim = _stDim.normal.textColor;
            _stDim.normal.textColor = new Color(dim.r, dim.g, dim.b, blink);
            // The continue prompt blinks only after all the words are typed.
            UIKit.Label(prompt, _typed < _chars - 0.5f ? "" : "TAP TO CONTINUE", _stDim);
            _stDim.normal.textColor = dim;

            UIKit.Label(new Rect(sa.x + 20f * s, bottom - 50f * s, 160f * s, 30f * s),
                "TRANSMISSION " + (index + 1) + " / " + InductionSteps.Transmissions, _stChip);
            _tskipRect = new Rect(sa.xMax - 20f * s - 150f * s, bottom - 56f * s, 150f * s, 38f * s);
            UIKit.FitButton(_tskipRect, "SKIP", _stKey);

            if (_menuOpen) PaintMenu(s, P);
        }

        /// <summary>The signal's trace: 56 bars of layered sines.</summary>
        void PaintTrace(Rect r, float s, Palette P)
        {
            float t = Time.unscaledTime;
            // 56 bars, each drawn at 60 percent of its slot's width, with a sine envelope that
            // tapers both ends.
            float bar = r.width / 56f;
            Color was = GUI.color;
            for (int k = 0; k < 56; k++)
            {
                float u = k / 56f;
                float wave = Mathf.Sin(u * 17f + t * 3.1f) * 0.45f
                           + Mathf.Sin(u * 41f - t * 5.3f) * 0.3f
                           + Mathf.Sin(u * 7f + t * 1.3f) * 0.25f;
                float env = Mathf.Sin(u * Mathf.PI);
                // Each bar is at least two scaled pixels tall, even where the wave is near zero.
                float h = Mathf.Max(2f * s, Mathf.Abs(wave) * env * r.height);
                GUI.color = new Color(P.Teal.r, P.Teal.g, P.Teal.b, 0.35f + 0.5f * env);
                GUI.DrawTexture(new Rect(r.x + k * bar + bar * 0.2f, r.center.y - h * 0.5f, bar * 0.6f, h),
                    Texture2D.whiteTexture);
            }
            GUI.color = was;
        }

        /// <summary>The bind: everything dims but the nav button, ringed by 40 cells
        /// that fill as it is held, with a flash once bound.</summary>
        void PaintBind(float s, Palette P)
        {
            Rect fab = NavRadial.Fab(Screen.safeArea);
            float radius = fab.width * 0.5f + 16f * s;
            Vector2 c = fab.center;
            Color was = GUI.color;

            GUI.color = new Color(0.01f, 0.03f, 0.07f, 0.72f);
            float left = c.x - radius - 8f * s;
            float right = c.x + radius + 8f * s;
            float upper = c.y - radius - 8f * s;
            float lower = c.y + radius + 8f * s;
            // Four rects dim everything but a square hole around the nav button.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, upper), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0f, lower, Screen.width, Screen.height - lower), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0f, upper, left, lower - upper), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(right, upper, Screen.width - right, lower - upper), Texture2D.whiteTexture);
            GUI.color = was;
            // The whole screen is reported as chrome while binding.
            Guide.Chrome3 = new Rect(0f, 0f, Screen.width, Screen.height);

            float need = Mathf.Max(0.3f, UiLayout.K(UiSchema.InductionBindSeconds));
            float filled = _boundAt > 0f ? 1f : _bindT / need;
            float cell = 6f * s;
            for (int k = 0; k < 40; k++)
            {
                float angle = -Mathf.PI * 0.5f + k / 40f * Mathf.PI * 2f;
                var p = new Vector2(c.x + Mathf.Cos(angle) * radius, c.y + Mathf.Sin(angle) * radius);
                // Cells light clockwise from the top: half filled lights cells 0 to 19, shading
                // from teal toward gold.
                Color tint = k < filled * 40f
                    ? Color.Lerp(P.Teal, P.Gold, k / 40f)
                    : new Color(P.Line.r, P.Line.g, P.Line.b, 0.5f);
                // The dot texture is built once, on first paint.
                if (_dot == null) _dot = UIKit.Disc(Color.white, Color.white, 0f);
                GUI.color = tint;
                GUI.DrawTexture(new Rect(p.x - cell * 0.5f, p.y - cell * 0.5f, cell, cell), _dot);
                GUI.color = was;
            }

            if (_boundAt > 0f)
            {
                // Once bound, a gold burst doubles in size and fades over 0.6 seconds.
                float t = Mathf.Clamp01((Time.unscaledTime - _boundAt) / 0.6f);
                GUI.color = new Color(P.Gold.r, P.Gold.g, P.Gold.b, 0.5f * (1f - t));
                GUI.DrawTexture(new Rect(c.x - radius * (1f + t), c.y - radius * (1f + t),
                    radius * 2f * (1f + t), radius * 2f * (1f + t)), NavRadial.Soft());
                GUI.color = was;
            }
        }

        /// <summary>The closing panel: the helix, the typed lines and FINISH.</summary>
        void PaintEnd(Rect sa, float top, float bottom, float s, Palette P)
        {
            var screen = new Rect(0f, 0f, Screen.width, Screen.height);
            Guide.Chrome = screen;
            Color was = GUI.color;
            GUI.color = new Color(0.01f, 0.03f, 0.07f, 0.55f);
            GUI.DrawTexture(screen, Texture2D.whiteTexture);
            GUI.color = was;

            float w = Mathf.Min(sa.width - 32f * s, 460f * s);
            if (_linesDirty || Mathf.Abs(_rowsFor - (w - 40f * s)) > 0.5f) MakeLines(w - 40f * s, _stTrans);
            float lineH = UIKit.LineH(_stTrans) * 1.1f;
            float icon = 110f * s;
            // The height stacks padding, helix, rows, a gap, the FINISH key and bottom padding.
            float h = 24f * s + icon + 16f * s + _rows.Count * lineH + 20f * s + 48f * s + 24f * s;
            Rect r = UiLayout.Place(UiSchema.InductionEnd,
                new Rect(sa.center.x - w * 0.5f, top + (bottom - top - h) * 0.45f, w, h), UiAnchor.Center);
            UIKit.DrawPanel(r, new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.96f), P.Gold,
                UiSchema.InductionEnd, 18f, 2.5f, 18f, 3f);
            _helix.Present(new Rect(r.center.x - icon * 0.5f, r.y + 24f * s, icon, icon));

            float y = r.y + 24f * s + icon + 16f * s;
            for (int k = 0; k < _rows.Count; k++)
            {
                float start = _rowStart[k];
                float len = _rows[k].Length;
                float part = len <= 0f ? 1f : Mathf.Clamp01((_typed - start) / len);
                if (part <= 0f) break;
                float rw = _rowW[k] + 6f * s;
                float x = r.center.x - rw * 0.5f;
                if (part < 1f)
                {
                    GUI.BeginGroup(new Rect(x, y, rw * part, lineH));
                    UIKit.LabelRaw(new Rect(0f, 0f, rw, lineH), _rows[k], _stTrans);
                    GUI.EndGroup();
                }
                else UIKit.LabelRaw(new Rect(x, y, rw, lineH), _rows[k], _stTrans);
                y += lineH;
            }

            _finishRect = new Rect(r.center.x - 120f * s, r.yMax - 24f * s - 48f * s, 240f * s, 48f * s);
            // In a replay, FINISH names the return to the real archive, which End performs through
            // EndPractice.
            UIKit.FitButton(_finishRect, _practice ? "RETURN TO YOUR ARCHIVE" : "> FINISH <", _stKeyPri);
        }

        /// <summary>The paused induction's chip above the nav button, on a clear Archive.</summary>
        void PaintResumeChip(Rect sa, float bottom, float s, Palette P)
        {
            // The chip hides while any sheet or the radial is open.
            if (SysSheet.Visible || MarketSheet.Visible || CircuitSheet.Visible || CodexSheet.Visible || NavRadial.IsOpen)
                return;
            // The protocol is clamped for display, so an unknown protocol reads 1 / 8.
            int proto = Mathf.Clamp(_proto, 0, Protocols - 1);
            string label = "INDUCTION " + (proto + 1) + " / " + Protocols + "  -  CONTINUE";
            float w = Mathf.Min(sa.width - 40f * s, UIKit.Width(label, _stTag) + 56f * s);
            float h = 34f * s;
            Rect fab = NavRadial.Fab(sa);
            Rect r = UiLayout.Place(UiSchema.InductionChip,
                new Rect(sa.center.x - w * 0.5f, fab.y - h - 12f * s, w, h), UiAnchor.BottomCenter);
            _chipRect = r;
            UIKit.DrawPanel(r, P.Gold, new Color(0.06f, 0.08f, 0.13f, 0.6f), UiSchema.InductionChip, 10f, 1.5f, 8f, 2f);
            _helix.Present(new Rect(r.x + 6f * s, r.y + 5f * s, h - 10f * s, h - 10f * s));
            UIKit.Label(new Rect(r.x + h, r.y, r.width - h - 6f * s, r.height), label, _stTag);
        }

        void PaintPracticeChip(Rect sa, float top, float s, Palette P)
        {
            // The practice badge sits at the safe area's top-left whenever a replay is active,
            // paused or running.
            float w = UIKit.Width("PRACTICE ARCHIVE", _stTag) + 18f * s;
            float h = 22f * s;
            var r = new Rect(sa.x + 8f * s, top + 4f * s, w, h);
            Color was = GUI.color;
            GUI.color = new Color(1f, 0.72f, 0.2f, 0.9f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
            UIKit.Label(r, "PRACTICE ARCHIVE", _stTag);
        }
    }
}
