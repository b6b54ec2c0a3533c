/*
 * Draws a vale's residents in 3-D and keeps them in step with the vale's sims, one frame at a
 * time. Build loads the kits and makes the stage, one ResidentView per sim, and the wilds, homes,
 * craft and critter scenes. Update runs Frame, which patches the roster, moves the bodies, runs
 * the cue passes (watch, echoes, link life, drinking, grooming, contests, moves, illness), then
 * ticks the stage and scenes and finally the camera and labels. Each cue pass keeps its per-buddy
 * state in arrays indexed by roster slot, resets a slot when a different view lands in it, and
 * switches itself off after three throws in a row. The bench plays a FormWar duel between two
 * ghost copies of residents, and the sims are never touched. Clear tears a build down, and Build
 * calls it first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Buddies.Body;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using ValeCue = Buddies.Habitat.Live.ValeCue;
using ResidentView = Buddies.Habitat.Live.ResidentView;
using ValeRunner = Buddies.Habitat.Live.ValeRunner;
using HomeLook = Buddies.Habitat.Live.HomeLook;
using PondScene = Buddies.Habitat.Live.PondScene;
using IValeMoves = Buddies.Habitat.Live.IValeMoves;
using ValeMoves = Buddies.Habitat.Live.ValeMoves;
using SummonKind = Buddies.Habitat.Live.SummonKind;
using CritterKit = Buddies.Habitat.Live.CritterKit;
using CritterView = Buddies.Habitat.Live.CritterView;
using BodyTraces = Buddies.Habitat.Live.BodyTraces;
using ValeView = Buddies.Habitat.Stage.ValeView;
using ValeOrbit = Buddies.Habitat.Stage.ValeOrbit;
using ValeFx = Buddies.Habitat.Stage.ValeFx;
using ValeStage = Buddies.Habitat.Stage.ValeStage;
using TouchFx = Buddies.Habitat.Live.TouchFx;
using ResidentExpr = Buddies.Habitat.Live.ResidentExpr;
using LifeHash = Buddies.Habitat.Live.LifeHash;

namespace Buddies.Evolution.View
{
    /// <summary>
    /// The whole vale in 3-D: the residents drawn from the vale's sims, their bodies
    /// playing their clips, the drinking, grooming, illness and contest cues read off
    /// the sims, and the match moves playing over them when a move player is registered.
    ///
    /// The bench stages one duel of two residents' genome-only war reads beside them:
    /// the bodies are view-only ghosts, every strike draws the striker's summon, and
    /// the lives are not changed.
    /// </summary>
    public sealed class EvoValeView : IDisposable
    {
        /// <summary>
        /// Bench timing and spacing: a turn waits BENCH_TURN_S after the previous one and the first
        /// waits BENCH_START_S after staging. Each ghost stands BENCH_SPACE from the bench middle,
        /// so the two stand 4.6 apart.
        /// </summary>
        const float BENCH_TURN_S = 0.8f;
        const float BENCH_START_S = 1.6f;
        const float BENCH_SPACE = 2.3f;
        /// <summary>
        /// A buddy that dies stays at full look for ECHO_LINGER seconds, then Vanish ramps from 0
        /// to 1 over ECHO_FADE. An echo time of ECHO_LINGER + ECHO_FADE (26.6) means fully faded,
        /// and views made for sims that are already dead start at that value, so they never pulse.
        /// </summary>
        const float ECHO_LINGER = 24f;
        const float ECHO_FADE = 2.6f;
        /// <summary>
        /// FOLLOW_UP lifts the follow target above the buddy's drawn position, and LABEL_UP lifts
        /// the label spot above its head.
        /// </summary>
        const float FOLLOW_UP = 1.6f;
        const float LABEL_UP = 0.55f;
        /// <summary>
        /// GLANCE_S is the default glance hold in seconds. SPARK_GAP is the least time between two
        /// friend-meet sparkles for the same pair. GLYPH_MIN is the lesson value size below which a
        /// lesson cues as watched instead of good or bad.
        /// </summary>
        const float GLANCE_S = 1.4f;
        const float SPARK_GAP = 25f;
        const double GLYPH_MIN = 0.2;
        /// <summary>
        /// The contest-turn queue holds CS_Q turns, and when it is full the oldest is shed. CS_GAP
        /// is the least time in seconds between two played contest turns.
        /// </summary>
        const int CS_Q = 4;
        const float CS_GAP = 0.25f;
        /// <summary>
        /// Grooming keeps showing this long after the sim's grooming read drops, so a single missed
        /// frame does not restart the lean.
        /// </summary>
        const float GROOM_HOLD_S = 0.45f;

        /// <summary>
        /// Appended to the fight log line written when a bench is staged.
        /// </summary>
        public const string BENCH_COPY = "genome-only war reads (FormWar.EntityOf(FormPhen.Of(sim), sim.Genome, ..): a prime adult of each genome) fight; the bodies are view-only ghosts over the buddies' own reads - no Sim is copied or stepped, the lives are never written";

        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// These outlive every build: the root, its camera and the ValeView are made once in the
        /// constructor, while Clear destroys only _world and what hangs off it.
        /// </summary>
        readonly Transform _root; readonly Camera _cam;
        readonly ValeView _view; readonly PartsKit _kit; readonly BuddyTuneFile _tune;

        /// <summary>
        /// Parent of everything a Build creates. Clear destroys it, and null means no build.
        /// </summary>
        Transform _world;
        Live.EvoAssets _assets;
        ValeShared _v;
        EvoHome _home;
        ValeRunner _run;
        ValeLayout _layout;
        ValeWorld _W;
        ValeMath.Terrain _terrain;
        ValeStage _stage;
        Live.ObjectsView _objects;
        TouchFx _fx;
        Live.StructuresView _structures;
        Live.WildsScene _wilds;
        Live.HomesScene _homes;
        Live.CraftScene _craft;
        CritterView _critters;
        Func<string, string> _nameOf;
        Func<string, string> _cwNames;

        readonly ValeOrbit _orbit = new ValeOrbit();
        /// <summary>
        /// _views, _echoT, _wasAlive and _labelVp are parallel lists indexed by roster position.
        /// AddView, SyncRoster and Clear grow, rebuild or empty them together so their lengths
        /// always match.
        /// </summary>
        readonly List<ResidentView> _views = new List<ResidentView>();
        readonly List<float> _echoT = new List<float>();
        readonly List<bool> _wasAlive = new List<bool>();
        readonly List<Vector3> _labelVp = new List<Vector3>();
        readonly List<Vector3> _markPts = new List<Vector3>();
        /// <summary>
        /// Up to eight shader slots: xyz is a buddy's drawn position and w is fixed at 1.1.
        /// ShaderSlots fills them and passes the count to the stage.
        /// </summary>
        readonly Vector4[] _resPos = new Vector4[8];
        /// <summary>
        /// Marks which view indices hold a shader slot. It is grown by ShaderSlots when the roster
        /// outgrows it.
        /// </summary>
        bool[] _taken = new bool[0];
        /// <summary>
        /// _t is the view's own clock. _dayT counts toward the next time-of-day read, and Build
        /// sets it to 99 so the first frame reads at once. _motesT counts toward the next motes
        /// pick.
        /// </summary>
        float _t, _dayT = 99f, _motesT;
        int _motesN = -1;
        /// <summary>
        /// _todT is the stage's time of day, with -1 for none yet. _speed is the latest sim speed
        /// passed to Update.
        /// </summary>
        double _todT = -1, _speed = 1;
        /// <summary>
        /// _sel is the selected view index, or -1. _pick holds a click pick until TakePick drains
        /// it.
        /// </summary>
        int _sel = -1, _pick = -1;
        bool _follow;
        /// <summary>
        /// Eased camera goals read by Camera. A negative value means no goal, and a user wheel or
        /// drag clears them.
        /// </summary>
        float _radWant = -1, _phWant = -1;
        /// <summary>
        /// Forces PickSlots on the next ShaderSlots call. It is set whenever the selection or
        /// roster changes.
        /// </summary>
        bool _slotDirty = true;
        int _selSlot = -1;
        float _slotT;
        string _wildsOff, _homesOff, _craftOff;
        /// <summary>
        /// Counts throws out of Frame since the last Build. The third clears the whole build.
        /// </summary>
        int _faults;
        string _fault;

        /// <summary>
        /// Pointer gesture state: _down is where the press began, _last is the previous frame's
        /// pointer, and _movedFar latches once the pointer strays more than 4 pixels.
        /// </summary>
        Gest _g;
        Vector2 _down, _last;
        bool _movedFar;

        /// <summary>
        /// _seen holds each view's last-read counters for Watch. _stageSeen maps a structure id to
        /// its last seen stage for WatchBuilders.
        /// </summary>
        readonly List<Seen> _seen = new List<Seen>();
        readonly Dictionary<int, int> _stageSeen = new Dictionary<int, int>();
        /// <summary>
        /// The last sparkle time per buddy pair, stored as a flat _sparkN by _sparkN table keyed by
        /// lower index times _sparkN plus higher index.
        /// </summary>
        float[] _sparkT = new float[0];
        int _sparkN;
        float _markT;

        /// <summary>
        /// Shares the live _views list and looks seeds up through SeedAt, so its indices follow the
        /// roster.
        /// </summary>
        public readonly EvoLifeFx Life;

        // bench
        bool _bnOn;
        /// <summary>
        /// Ghost views of the two benched residents. They are not in _views and are updated only by
        /// BenchFxPass.
        /// </summary>
        ResidentView _bnA, _bnB;
        /// <summary>
        /// The war entities built from the two genomes. _bnSt is the battle state, replaced by the
        /// state FormWar.Turn returns after each turn.
        /// </summary>
        Pixels.Entity _bnEA, _bnEB;
        Pixels.BattleState _bnSt;
        float _bnNext;
        int _bnTurns, _bnCount;
        Vector3 _bnMid, _bnPa, _bnPb;
        readonly List<ResidentView> _bnViews = new List<ResidentView>(2);
        string _bnNameA = "", _bnNameB = "";
        /// <summary>
        /// BenchTurnsPlayed as it stood when the current bench was staged.
        /// </summary>
        long BenchTurnsPlayedAtStage;
        public int BenchHpA, BenchMaxA, BenchHpB, BenchMaxB;
        public int BenchTurn, BenchLogN;
        /// <summary>
        /// The last eight bench turn lines, newest at index 0. BenchLogActor keeps who acted on
        /// each line (0 or 1).
        /// </summary>
        public readonly string[] BenchLog = new string[8];
        public readonly int[] BenchLogActor = new int[8];
        public string BenchEnd = "";
        public string BenchReadA = "";
        public string BenchReadB = "";

        // drinking
        int _bfFaults;
        bool _bfOff;
        /// <summary>
        /// Drinking state per roster slot. _bfK is the eased lean from 0 to 1. _bfAskT counts down
        /// to the next water query. _bfRip times the ripples and _bfSip is a decaying pulse after a
        /// draught. _bfDir is the last water direction. _bfDrinks is the body's Drinks count last
        /// seen.
        /// </summary>
        ResidentView[] _bfWho = new ResidentView[16];
        float[] _bfK = new float[16];
        float[] _bfAskT = new float[16];
        float[] _bfRip = new float[16];
        float[] _bfSip = new float[16];
        Vector3[] _bfDir = new Vector3[16];
        bool[] _bfAtWater = new bool[16];
        int[] _bfDrinks = new int[16];

        // contest summons
        ValeShared _cfVale;
        /// <summary>
        /// The contest feed cursor: _cfVale is the vale it belongs to, and _cfSeen is how many feed
        /// events have been read.
        /// </summary>
        long _cfSeen;
        int _cfFaults;
        bool _cfOff;
        /// <summary>
        /// When set, a followed buddy in a contest has the camera centred between it and its
        /// opponent.
        /// </summary>
        public bool FrameContestPair;

        // move player
        bool _mvOff;
        int _mvFaults;
        /// <summary>
        /// Gates every [EVO-FIGHT] line written through FightLogLine.
        /// </summary>
        public static bool FightLog;
        bool _mvPrepTried;
        long _strikeSummons;
        /// <summary>
        /// Per roster slot: the view last seen there, and the bout round and show round it last
        /// started a move for.
        /// </summary>
        ResidentView[] _psWho;
        long[] _psBout;
        long[] _psRound;

        // contest shows
        readonly CsTurn[] _csQ = new CsTurn[CS_Q];
        int _csHead, _csCount;
        float _csLast = -99f;
        /// <summary>
        /// _csTuss says whether each view was in a tussle phase last frame. _csStat is the status
        /// code last set on it by ContestStatusPass.
        /// </summary>
        bool[] _csTuss = new bool[16];
        int[] _csStat = new int[16];
        /// <summary>
        /// Scratch arrays kept between frames so the contest passes do not allocate each frame.
        /// </summary>
        bool[] _csTussNow;
        bool[] _csSeenNow;

        // grooming
        int _gmFaults;
        bool _gmOff;
        public bool FrameGroomPair;
        /// <summary>
        /// Grooming state per roster slot. _gmK is the eased lean, _gmHold the remaining hold time
        /// and _gmPart the partner's view index. _gmH is the LifeHash of the buddy's genome seed.
        /// </summary>
        ResidentView[] _gmWho = new ResidentView[16];
        float[] _gmK = new float[16];
        float[] _gmHold = new float[16];
        int[] _gmPart = new int[16];
        ulong[] _gmH = new ulong[16];

        // illness
        int _ilFaults;
        bool _ilOff;
        ResidentView[] _ilWho = new ResidentView[16];
        /// <summary>
        /// Illness state per roster slot. _ilAsk counts down to the next immune read. _ilTL, _ilTF
        /// and _ilTT are the level, fever and tiredness targets that _ilLvl, _ilFev and _ilTir ease
        /// toward. _ilPat and _ilHue come from the worst infection.
        /// </summary>
        float[] _ilAsk = new float[16];
        float[] _ilLvl = new float[16];
        float[] _ilFev = new float[16];
        float[] _ilTir = new float[16];
        float[] _ilHue = new float[16];
        float[] _ilTL = new float[16];
        float[] _ilTF = new float[16];
        float[] _ilTT = new float[16];
        ulong[] _ilPat = new ulong[16];

        // ground pick
        public bool GroundPickArmed;
        bool _gpHave;
        double _gpX, _gpY;

        public bool Built { get; private set; }
        /// <summary>
        /// Follows the root object's active state, which Show switches.
        /// </summary>
        public bool Shown { get { return _root != null && _root.gameObject.activeSelf; } }
        public string Problem { get; private set; }
        public string Info { get; private set; }
        public int Count { get { return _views.Count; } }
        public int Selected { get { return _sel; } }
        public bool Following { get { return _follow; } }

        /// <summary>
        /// Makes the root, its camera and the ValeView, and starts hidden with no build. Build must
        /// follow before Update does anything.
        /// </summary>
        public EvoValeView(PartsKit kit)
        {
            _kit = kit;
            _tune = BuddyTuneFile.LoadBaked();
            _root = new GameObject("evo-vale-view").transform;
            var cg = new GameObject("evo-vale-eye"); cg.transform.SetParent(_root, false);
            _cam = cg.AddComponent<Camera>();
            _view = _root.gameObject.AddComponent<ValeView>();
            _view.Init(_cam);
            // Life gets the same list object as _views, so later roster edits are visible to it
            // without rebinding.
            Life = new EvoLifeFx(_root, _views, i => SeedAt(i));
            _root.gameObject.SetActive(false);
        }

        /// <summary>Reap the link, compile and boot events off the newest reads.</summary>
        void SimLife()
        {
            var v = _v;
            if (v == null || !v.Vivarium || Life == null) return;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                LinkView lv = Link.ViewOf(v, i);
                // Only the asking side reports a link to Life.
                if (lv.Partner >= 0 && lv.Asker) Life.Link(i, lv.Partner, lv.LinkT);
                if (lv.Compiling)
                {
                    var sim = v.Residents[i];
                    LinkLife L = sim.Link;
                    // The fraction of the compile reached when it fails, or -1 for no failure. For
                    // example, start 100, end 300 and fail 250 give 0.75. The End > Start check
                    // keeps the division away from zero.
                    double frac = -1;
                    if (L != null && L.CompileFail >= 0 && L.CompileEnd > L.CompileStart)
                        frac = (double)(L.CompileFail - L.CompileStart) / (L.CompileEnd - L.CompileStart);
                    Life.Compile(i, lv.CompileT, lv.ChildSeed, (float)frac);
                }
                if (lv.BootT >= 0) Life.FirstExecution(i, v.Residents[i].GenomeSeed, lv.BootT);
            }
        }
        string SeedAt(int i)
        {
            // Null for any index outside the current vale's residents, or when no build is loaded.
            var v = _v; if (v == null || v.Residents == null || i < 0 || i >= v.Residents.Count) return null;
            var s = v.Residents[i]; return s != null ? s.GenomeSeed : null;
        }

        // ------------------------------------------------------------ lifecycle

        /// <summary>Ease the orbit toward a radius and, if given, a pitch.</summary>
        public void ZoomTo(float radius, float phi = -1f)
        {
            // The radius is clamped to 4..110 and the pitch to 0.2..1.52. A phi of zero or less
            // leaves the pitch goal alone, and Camera eases toward both goals.
            _radWant = Mathf.Clamp(radius, 4f, 110f);
            if (phi > 0f) _phWant = Mathf.Clamp(phi, 0.2f, 1.52f);
        }

        public void Show(bool on)
        {
            if (_root == null) return;
            // Hiding always closes the wilds scene and drops any gesture in progress. Only a later
            // Show or Build reopens the wilds.
            if (!on)
            {
                if (_wilds != null) CloseWilds();
                if (_root.gameObject.activeSelf) { _root.gameObject.SetActive(false); _g = Gest.None; }
                return;
            }
            if (_root.gameObject.activeSelf) return;
            _root.gameObject.SetActive(true);
            if (Built)
            {
                // The stage may have missed time-of-day updates while hidden, because Update
                // returns early when not shown.
                if (_stage != null && _todT >= 0) _stage.SetTod(_todT);
                // Showing the 3-D view opens the wilds.
                if (_wilds == null && _wildsOff == null) OpenWilds();
            }
            _g = Gest.None;
        }

        void CloseWilds()
        {
            // WildsLook is unbound even when no scene was open.
            if (_wilds != null)
            {
                try { _wilds.Dispose(_stage); }
                catch (Exception e) { Debug.LogError("[EVO-VIEW] wilds close: " + e.Message); }
                _wilds = null;
            }
            Live.WildsLook.Unbind();
        }

        /// <summary>Build the vale for this home (3-D). Idempotent: clears any old build.</summary>
        public bool Build(ValeShared v, EvoHome home, string contentFolder,
                          Func<string, string> nameOf, out string why)
        {
            why = null;
            // Clearing first means a failed Build never leaves a half-made vale behind, and every
            // early return below leaves Built false.
            Clear();
            if (v == null || home == null || home.L == null) { why = "no vale"; Problem = why; return false; }
            if (_kit == null || !_kit.Ok) { why = "the buddy parts kit is not loaded"; Problem = why; return false; }

            float t0 = Time.realtimeSinceStartup;
            _assets = Live.EvoAssets.Load(contentFolder);
            if (!_assets.Ok) { why = "the vale kits did not load" + (_assets.Warnings.Count > 0 ? ": " + _assets.Warnings[0] : ""); Problem = why; return false; }

            try
            {
                _v = v; _home = home; _nameOf = nameOf;
                _layout = home.L;
                _W = ValeMath.WorldOf(_layout);
                // The terrain is seeded from the layout, and the last flag says whether the layout
                // carries an environment.
                _terrain = new ValeMath.Terrain(_layout.Seed, _W, _layout.Env != null);
                // When the vale carries its own ground, the 3-D terrain takes its height from it.
                if (v.Ground != null)
                {
                    // Locals are captured so the height function keeps reading this build's vale
                    // and world even after the fields change.
                    var gv = v; var gw = _W;
                    _terrain.Height = (x, z) => { double ux, uy; ValeSpace.WorldToUnit(gw, x, z, out ux, out uy); return Ground.Y(gv, ux, uy); };
                }
                _run = new ValeRunner(v);
                // Every sim is registered with the runner in roster order, with the shown name
                // from the caller's callback.
                for (int i = 0; i < v.Residents.Count; i++) _run.Add(v.Residents[i], NameOf(v.Residents[i].GenomeSeed));

                _world = new GameObject("evo-vale-world").transform;
                _world.SetParent(_root, false);
                _stage = new ValeStage(_world, _assets.Kits);
                _stage.SetFamily(null);
                _stage.Fx = ValeFx.Detail();
                // The smaller deeds hide the footpaths and streams when the wilds tidy knob is on.
                var dealB = home.Deed ?? "";
                // The hide set applies only for the three listed deeds, a vale with wilds, and the
                // tidy knob on. Otherwise nothing is hidden.
                _stage.HideKinds = ((dealB == "small" || dealB == "vale" || dealB == "grand") && v.Wilds != null && UiLayout.KB(UiSchema.ValeWildsTidy))
                    ? new HashSet<string> { "footpath", "stream" } : null;
                // Read before stage.Build so the stage is first built under the world's current
                // light.
                _todT = TodOfLight(v);
                _stage.GroundHeight = _terrain.Height;
                _stage.GiantKit = _assets.Craft;
                _stage.Build(_layout, _todT);
                _stage.SetTier("high");
                _view.Stage = _stage;
                _objects = new Live.ObjectsView(_world, _assets.Kits);
                _fx = new TouchFx(_world);
                _markPts.Clear();
                // The mark points keep the home's mark order, so the MarkIn index that Watch reads
                // can index _markPts and the marks given to _fx directly.
                if (home.Marks != null)
                    foreach (WorldMark m in home.Marks)
                        _markPts.Add(ResidentView.UnitToUnity(_W, _terrain, m.X, m.Y));
                _fx.SetMarks(_markPts);

                // Residents in roster order.
                for (int i = 0; i < _run.Residents.Count; i++) AddView(i);
                // Forces MotesPick to re-pick on the next frame.
                _motesN = -1;

                _structures = new Live.StructuresView(_world, _assets.Kits);
                _wildsOff = null;
                // The wilds open only when the view is showing, and Show opens them later
                // otherwise. Hearth, craft and critters always open here.
                if (Shown) OpenWilds();
                OpenHearth();
                OpenCraft();
                OpenCritters();

                // The selection, gesture and clocks start fresh, and _dayT = 99 makes the first
                // frame read the light at once.
                _sel = -1; _follow = false; _pick = -1; _g = Gest.None; _t = 0f; _dayT = 99f;
                _faults = 0; _fault = null;
                // PrimeWatch must run after the views exist so _seen holds one entry per view.
                // PlayOpen resets the move player state, and HomeView frames the camera.
                PrimeWatch();
                PlayOpen();
                HomeView();
                Built = true;
                Problem = null;
                // The status line lists the three scenes that failed to open, with their reasons.
                string wildsNote = (_wildsOff != null ? "  WILDS OFF (" + _wildsOff + ")" : "")
                                 + (_homesOff != null ? "  HOMES OFF (" + _homesOff + ")" : "")
                                 + (_craftOff != null ? "  CRAFT OFF (" + _craftOff + ")" : "");
                Info = _views.Count + " residents, " + _stage.DrawCalls + " draws, "
                     + _stage.Triangles + " tris, built in "
                     + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms" + wildsNote;
                Debug.Log("[EVO-VIEW] built " + dealB + ": " + Info);
                return true;
            }
            catch (Exception ex)
            {
                // A throw anywhere after the kits load undoes the partial build with a second
                // Clear, so Built stays false and Problem holds the reason.
                why = "the 3-D vale did not build: " + ex.GetType().Name + ": " + ex.Message;
                Debug.LogError("[EVO-VIEW] " + why + "\n" + ex);
                Clear();
                Problem = why;
                return false;
            }
        }

        string NameOf(string seed)
        {
            string n = null;
            // A throw from the caller's name callback is swallowed and the name comes back null.
            if (_nameOf != null) try { n = _nameOf(seed); } catch { n = null; }
            return n;
        }

        void AddView(int i)
        {
            // Keeps the four parallel lists in step for a new roster slot.
            var r = _run.Residents[i];
            var rv = new ResidentView(r, i, _kit, _tune, _world);
            rv.UseKits(_assets.Kits);
            _views.Add(rv);
            bool alive = r.Sim.Alive;
            _wasAlive.Add(alive);
            // A sim already dead at build time is drawn fully vanished and starts with its echo
            // time at the end, so Echoes never pulses it.
            _echoT.Add(alive ? -1f : ECHO_LINGER + ECHO_FADE);
            if (!alive) rv.Vanish = 1f;
            _labelVp.Add(Vector3.zero);
        }

        void OpenWilds()
        {
            // _wildsOff holds the reason the wilds are off. Success leaves it null, which lets
            // Show reopen the wilds later.
            _wildsOff = null;
            if (_assets.Wilds == null)
                { _wildsOff = _assets.WildsProblem ?? "the wilds kit did not load"; Debug.LogError("[EVO-VIEW] the wilds view is OFF: " + _wildsOff); return; }
            if (_v.Wilds == null) { _wildsOff = "this vale has no wilds"; return; }
            try { _wilds = new Live.WildsScene(_world, _assets.Wilds, _v, _layout, _W, _terrain, _stage); }
            catch (Exception e)
            {
                _wildsOff = "failed to open: " + e.GetType().Name;
                Debug.LogError("[EVO-VIEW] the wilds view failed to open: " + e);
                // A failed constructor leaves _wilds null, so the dispose here only runs if the
                // scene had been assigned.
                if (_wilds != null) { try { _wilds.Dispose(_stage); } catch { } ; _wilds = null; }
            }
        }

        /// <summary>The homes stand in the vale off the hearth kit. Opened once with the build;
        /// the homes knob switches them.</summary>
        void OpenHearth()
        {
            _homesOff = null;
            if (_assets.Hearth == null)
            { _homesOff = _assets.HearthProblem ?? "the hearth kit did not load"; Debug.LogError("[EVO-VIEW] the homes view is OFF: " + _homesOff); return; }
            // HomeLook is bound even for a vale without a hearth, and Clear unbinds it.
            HomeLook.Bind(_v, _assets.Hearth);
            if (_v.Hearth == null) { _homesOff = "this vale has no hearth"; return; }
            try { _homes = new Live.HomesScene(_world, _assets.Hearth, _assets.Kits, _assets.Wilds, _v, _W, _terrain); }
            catch (Exception e)
            {
                _homesOff = "failed to open: " + e.GetType().Name;
                Debug.LogError("[EVO-VIEW] the homes view failed to open: " + e);
                if (_homes != null) { try { _homes.Dispose(_stage); } catch { } ; _homes = null; }
            }
        }

        /// <summary>The buddies' own objects stand in the vale off the craft kit. Opened once
        /// with the build; the Things knob switches them.</summary>
        void OpenCraft()
        {
            _craftOff = null;
            if (_assets.Craft == null)
            { _craftOff = _assets.CraftProblem ?? "the craft kit did not load"; Debug.LogError("[EVO-VIEW] the craft view is OFF: " + _craftOff); return; }
            try { _craft = new Live.CraftScene(_world, _assets.Craft, _assets.CraftInfo, _W, _terrain); }
            catch (Exception e)
            {
                _craftOff = "failed to open: " + e.GetType().Name;
                Debug.LogError("[EVO-VIEW] the craft view failed to open: " + e);
                if (_craft != null) { try { _craft.Dispose(); } catch { } ; _craft = null; }
            }
        }

        /// <summary>The critters, and the names their thought words use. Opened once with the build.</summary>
        void OpenCritters()
        {
            // CritterKit is loaded, or refused with a reason, only once across builds. A kit
            // already ready, loading or refused is left as it is.
            if (!CritterKit.Ready && !CritterKit.Loading && CritterKit.Problem == null)
            {
                if (_assets.Wilds != null) CritterKit.Use(_assets.Wilds);
                else CritterKit.Refuse(_assets.WildsProblem ?? "the wilds kit did not load");
            }
            _critters = new CritterView(_world);
            // The delegate is cached so Clear can tell by reference whether ThoughtWords still
            // uses this view's lookup before clearing it.
            if (_cwNames == null) _cwNames = CritterName;
            Live.ThoughtWords.NameOf = _cwNames;
            // The snow tint follows the wilds theme.
            int theme = _v.Wilds != null ? _v.Wilds.Theme : 0;
            // Wilds theme 3 and theme 2 get their own snow tints, and every other theme uses the
            // default one.
            BodyTraces.SnowColour = theme == 3 ? new Vector4(0.36f, 0.34f, 0.35f, 1f)
                                       : theme == 2 ? new Vector4(0.8f, 0.94f, 1f, 1f)
                                       :              new Vector4(0.92f, 0.96f, 1f, 1f);
        }

        /// <summary>A resident's shown name by seed, for a critter's body line.</summary>
        string CritterName(string seed)
        {
            // A linear ordinal seed search over the runner's residents that returns the first
            // match's shown name, or null.
            if (_run == null || seed == null) return null;
            for (int i = 0; i < _run.Residents.Count; i++)
                if (string.Equals(_run.Residents[i].Seed, seed, StringComparison.Ordinal))
                    return _run.Residents[i].Shown;
            return null;
        }

        /// <summary>Destroy the current vale, keep the controller.</summary>
        public void Clear()
        {
            Built = false;
            // PlayClose runs first, so the bench ghosts and the move player stop before the views
            // they act on are disposed.
            PlayClose();
            if (Life != null) { try { Life.Clear(); } catch (Exception e) { Debug.LogError("[EVO-VIEW] life fx clear: " + e.Message); } }
            foreach (var v in _views) { try { v.Dispose(); } catch (Exception e) { Debug.LogError("[EVO-VIEW] resident dispose: " + e.Message); } }
            _views.Clear(); _echoT.Clear(); _wasAlive.Clear(); _labelVp.Clear();
            _seen.Clear();
            _stageSeen.Clear();
            if (_critters != null) { try { _critters.Dispose(); } catch { } _critters = null; }
            // The shared name hook is cleared only if it still points at this view's delegate, so
            // a hook set by someone else is kept.
            if (_cwNames != null && ReferenceEquals(Live.ThoughtWords.NameOf, _cwNames)) Live.ThoughtWords.NameOf = null;
            // These are static, so a cleared build must put back their defaults for any other
            // ResidentView user.
            ResidentView.WildsWeather = -1;                       // no weather outside a build
            ResidentView.PlaySpeed = 1f;
            if (_craft != null) { try { _craft.Dispose(); } catch { } _craft = null; }
            Live.ThingLook.Unbind();
            if (_homes != null) { try { _homes.Dispose(_stage); } catch { } _homes = null; }
            HomeLook.Unbind();
            CloseWilds();
            if (_structures != null) { try { _structures.Dispose(); } catch { } _structures = null; }
            if (_objects != null) { try { _objects.Dispose(); } catch { } _objects = null; }
            if (_fx != null) { try { _fx.Dispose(); } catch { } _fx = null; }
            if (_stage != null) { try { _stage.Dispose(); } catch { } _stage = null; }
            if (_view != null) _view.Stage = null;
            // Destroying the world object removes every scene object parented to it, including any
            // a dispose above failed to release.
            if (_world != null) { UnityEngine.Object.Destroy(_world.gameObject); _world = null; }
            _v = null; _home = null; _run = null; _layout = null; _terrain = null;
            _sel = -1; _follow = false; _pick = -1; _g = Gest.None;
            // The next build's first frame re-picks the shader slots.
            _slotDirty = true;
        }

        public void Dispose()
        {
            // Clear is followed by the parts Clear keeps: the life effects, the ValeView and the
            // root.
            Clear();
            if (Life != null) { try { Life.Dispose(); } catch { } }
            if (_view != null) { try { _view.Shutdown(); } catch { } }
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        // ------------------------------------------------------------ selection

        public ResidentView ViewOf(int i)
        {
            // Null for an index outside the roster.
            if (i < 0 || i >= _views.Count) return null;
            return _views[i];
        }

        /// <summary>Choosing a buddy does not pull the camera in on it: follow only moves
        /// the view when asked.</summary>
        public void SetSelected(int i, bool follow)
        {
            // Choosing the index already selected does nothing, even with follow set. An index out
            // of range clears both the selection and follow.
            if (i == _sel) return;
            if (i < 0 || i >= _views.Count) { _sel = -1; _follow = false; return; }
            if (follow) { Follow(i); return; }
            _sel = i; _follow = false;
            _slotDirty = true;
        }

        void Follow(int i)
        {
            // Follow always moves the slot picks, because the selection always holds a slot.
            _sel = i; _follow = true;
            _slotDirty = true;
            // Close enough that the label can tell a buddy from its neighbours.
            if (_orbit.Radius > 20f) _radWant = 17f;
            if (_orbit.Phi > 1.02f) _phWant = 0.95f;
            _views[i].Cue(ValeCue.Noticed);
        }

        /// <summary>The pick made in the view, sent to the buddies panel (drains).</summary>
        public int TakePick() { int p = _pick; _pick = -1; return p; }

        /// <summary>A label's screen place (top-left origin), or false if it is off screen.</summary>
        public bool LabelVp(int i, out Vector2 p)
        {
            // In Labels, z is 1 for an on-screen label and 0 otherwise.
            p = Vector2.zero;
            if (i < 0 || i >= _labelVp.Count) return false;
            Vector3 v = _labelVp[i];
            if (v.z <= 0f) return false;
            p = new Vector2(v.x, v.y);
            return true;
        }

        /// <summary>
        /// Stops following, then snaps the camera to the home framing at once, without easing.
        /// </summary>
        public void FrameHome() { _follow = false; HomeView(); }

        
        // ------------------------------------------------------------ frame

        /// <summary>One frame inside the viewport slot.</summary>
        public void Update(float dt, Rect viewPx, double speed, bool input)
        {
            // Nothing runs until a build exists and the view is shown.
            if (!Built || !Shown || _v == null) return;
            try { Frame(dt, viewPx, speed, input); }
            catch (Exception ex)
            {
                // The first throw is logged in full and later ones only update _fault. The third
                // since the build sets Problem and clears the whole vale.
                _faults++;
                if (_faults == 1) Debug.LogError("[EVO-VIEW] the 3-D view threw: " + ex);
                _fault = ex.GetType().Name + ": " + ex.Message;
                if (_faults >= 3) { Problem = "the 3-D view stopped: " + _fault; Debug.LogError("[EVO-VIEW] " + Problem); Clear(); }
            }
        }

        void Frame(float dt, Rect vr, double speed, bool input)
        {
            _t += dt;
            _speed = speed;
            // The viewport in screen-fraction space.
            float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height);
            // Turns the slot rect, given in top-left screen pixels, into Unity's bottom-left
            // viewport fractions. For example, on a 1000×800 screen a rect at (100, 50) sized
            // 400×300 gives x 0.1, y (800−350)/800 = 0.5625, w 0.4 and h 0.375.
            _view.Viewport = new Rect(vr.x / sw, (sh - vr.yMax) / sh, Mathf.Max(1f, vr.width) / sw, Mathf.Max(1f, vr.height) / sh);

            SyncRoster();   // buddies added, killed or removed show here too

            _dayT += dt;
            // The light is read every 1.2 s, and the stage only changes when the time moves by
            // more than 0.002.
            if (_dayT > 1.2f)
            {
                _dayT = 0f;
                double tod = TodOfLight(_v);
                if (Math.Abs(tod - _todT) > 0.002) { _todT = tod; _stage.SetTod(_todT); }
            }

            HandleInput(dt, vr, input);

            _run.Speed = speed;
            // Play speed never goes below 1, so slowed sims do not slow the clips.
            ResidentView.PlaySpeed = (float)Math.Max(1, speed);  // faster viewing animates up
            MotesPick(dt);
            // Night is a time of day from 0 up to, but not including, 0.25. An unknown time (-1)
            // is never night.
            bool night = _todT >= 0 && _todT < 0.25;
            for (int i = 0; i < _views.Count; i++)
            {
                var v = _views[i];
                // A view whose sim has no world position is not moved this frame.
                if (v.R.Sim.World != null)
                {
                    v.Night = night;
                    v.Update(dt, _t, _W, _terrain, _cam, null, _views);
                    // JustLanded gets a ground pulse in the buddy's hue.
                    if (v.JustLanded) _fx.Pulse(v.Pos, Stage.ThreeCol.Hsl(v.R.T.hue / 360.0, 0.78, 0.62), 0.5f, 3.2f, 0.85f, 0.8f);
                }
            }
            Watch(dt);          // the cues read the round that just landed
            Echoes(dt);
            SimLife();          // link, compile and boot
            BodyFx(dt);         // the drinking cue
            GroomFx(dt);        // the buddies grooming each other
            ContestFx(dt);      // the contest summons
            PlayFx(dt);         // the match moves play over the running clips
            IllnessFx(dt);      // the illness look, off the buddies' own reads
            Life.Tick(dt, _t, _cam, _terrain);

            // The slots are picked after every body moved, so the stage gets this frame's drawn
            // positions.
            int slots = ShaderSlots(dt);
            Ring();
            _stage.SetResidents(_resPos, slots);
            _fx.Update(dt, _t, _cam);

            _stage.OrbitRadius = _orbit.Radius;
            // The camera-cut feather follows its knob.
            _stage.GiantCutR = Buddies.UI.UiLayout.KB(Buddies.UI.Kit.UiSchema.ValeCamCut) ? 3.2f : 0f;
            _stage.SeeReveal = true;
            // The see hole follows the selection's slot only while following within radius 21.
            // Otherwise -1 turns it off.
            _stage.SeeFollow = (_follow && _sel >= 0 && _orbit.Radius <= 21f) ? _selSlot : -1;
            // The viewer's tuning drives the see hole.
            _stage.SeeStrength = UiLayout.K(UiSchema.ValeSeeStrength);
            _stage.SeeSeconds = UiLayout.K(UiSchema.ValeSeeSecs);
            _stage.Tick(dt, _t, _cam);
            _objects.Update(dt, _t, _run, _W, _terrain, _views);
            _structures.Update(dt, _t, _run, _W, _terrain, _stage, _fx);
            TickWilds(dt);
            TickHearth(dt);
            TickCraft(dt);
            TickCritters(dt);
            _stage.ApplyBuddyLights();
            // The camera is placed after every scene ticked, and Labels comes last so labels
            // project with the camera as it now stands.
            Camera(dt);
            Labels();
        }

        // ------------------------------------------------------------ roster edits

        /// <summary>
        /// Follow the sim list every frame and patch the views to it: buddies the world
        /// added since the build appear, buddies it removed are disposed, and the kept
        /// views carry their echoes along. No-op while nothing changed.
        /// </summary>
        void SyncRoster()
        {
            // The fast path compares sims by reference slot by slot. Any change in count or order
            // rebuilds the lists.
            var sims = _v.Residents;
            bool same = sims.Count == _views.Count;
            for (int i = 0; same && i < sims.Count; i++)
                if (!ReferenceEquals(sims[i], _views[i].R.Sim)) same = false;
            if (same) return;

            // Old views are found by sim. The kept flags make sure a sim listed twice reuses its
            // old view only once.
            var at = new Dictionary<Sim, int>();
            for (int i = 0; i < _views.Count; i++) at[_views[i].R.Sim] = i;
            var views = new List<ResidentView>(sims.Count);
            var echo = new List<float>(sims.Count);
            var alive = new List<bool>(sims.Count);
            // A fresh runner collects kept residents and newly added ones in the new order, and
            // replaces _run at the end.
            var run = new ValeRunner(_v);
            var kept = new bool[_views.Count];
            // The selection is carried by sim, so it survives reordering and is dropped if its sim
            // left.
            Sim selSim = _sel >= 0 && _sel < _views.Count ? _views[_sel].R.Sim : null;
            for (int i = 0; i < sims.Count; i++)
            {
                int k;
                if (at.TryGetValue(sims[i], out k) && !kept[k])
                {
                    kept[k] = true;
                    views.Add(_views[k]);
                    echo.Add(_echoT[k]);
                    alive.Add(_wasAlive[k]);
                    run.Residents.Add(_views[k].R);
                }
                else
                {
                    // A new view takes its new roster index, and a sim that is already dead is
                    // drawn vanished with a spent echo, as in AddView.
                    var rv = new ResidentView(run.Add(sims[i], NameOf(sims[i].GenomeSeed)), i, _kit, _tune, _world);
                    rv.UseKits(_assets.Kits);
                    views.Add(rv);
                    echo.Add(sims[i].Alive ? -1f : ECHO_LINGER + ECHO_FADE);
                    alive.Add(sims[i].Alive);
                    if (!sims[i].Alive) rv.Vanish = 1f;
                }
            }
            // Views whose sims are gone are disposed, and a throw there is ignored.
            for (int i = 0; i < _views.Count; i++)
                if (!kept[i]) { try { _views[i].Dispose(); } catch { } }

            _views.Clear(); _views.AddRange(views);
            _echoT.Clear(); _echoT.AddRange(echo);
            _wasAlive.Clear(); _wasAlive.AddRange(alive);
            _labelVp.Clear();
            for (int i = 0; i < _views.Count; i++) _labelVp.Add(Vector3.zero);
            _run = run;
            _motesN = -1;
            _slotDirty = true;
            // Re-priming resets every watch counter, the pair sparkle timers and the seen
            // structure stages to the current reads, so no cue fires for the rebuild itself.
            PrimeWatch();
            _sel = -1;
            for (int i = 0; i < _views.Count; i++)
                if (ReferenceEquals(_views[i].R.Sim, selSim)) _sel = i;
            if (_sel < 0) _follow = false;
            Debug.Log("[EVO-VIEW] the roster changed: " + _views.Count + " residents drawn");
        }

        /// <summary>Read the wilds light back as a time of day, so the sky keeps matching the world.</summary>
        static double TodOfLight(ValeShared v)
        {
            // The wilds Light (0..255, taken as 200 without wilds) is turned into morning hours
            // through arcsine: k = Light/255 maps to 6 + 12/π·asin(k) o'clock. Light 255 gives
            // noon, and Light 200 gives k≈0.784 and about 9.44 h, which is 0.393 of the day before
            // TodTFromClock.
            double k = (v != null && v.Wilds != null ? v.Wilds.Light : 200) / 255.0;
            // The negated test also sends NaN to 0.
            if (!(k > 0.001)) return 0.0;
            if (k > 1.0) k = 1.0;
            return ValeMath.TodTFromClock((6.0 + 12.0 / Math.PI * Math.Asin(k)) / 24.0);
        }

        // ------------------------------------------------------------ echoes

        /// <summary>A buddy that died lingers as an echo, then fades out.</summary>
        void Echoes(float dt)
        {
            // The echo time is -1 while alive. It goes to 0 on the frame a death is first seen,
            // and grows until it reaches ECHO_LINGER + ECHO_FADE.
            for (int i = 0; i < _views.Count; i++)
            {
                var v = _views[i];
                if (v.R.Sim.Alive)
                {
                    // A buddy seen alive again drops its echo and shows fully.
                    _wasAlive[i] = true;
                    if (_echoT[i] >= 0f) { _echoT[i] = -1f; v.Vanish = 0f; }
                    continue;
                }
                if (_wasAlive[i])
                {
                    _wasAlive[i] = false;
                    _echoT[i] = 0f;
                    _fx.Pulse(v.Pos, Stage.ThreeCol.Hsl(v.R.T.hue / 360.0, 0.45, 0.55), 0.4f, 6.5f, 3.2f, 0.75f);
                }
                float t = _echoT[i];
                // A time of -1 means alive, and one at the end means fully faded. Both skip the
                // update.
                if (t < 0f || t >= ECHO_LINGER + ECHO_FADE) continue;
                t += dt;
                _echoT[i] = t;
                if (t >= ECHO_LINGER)
                {
                    // The second pulse fires on the frame the linger ends, while Vanish is still
                    // 0. Once Vanish rises above 0 it does not repeat.
                    if (v.Vanish <= 0f) _fx.Pulse(v.Pos, Stage.ThreeCol.Hsl(v.R.T.hue / 360.0, 0.45, 0.82), 0.3f, 4.2f, 1.6f, 0.9f);
                    v.Vanish = Mathf.Clamp01((t - ECHO_LINGER) / ECHO_FADE);
                }
            }
        }

        bool Gone(int i)
        {
            // Out-of-range indices, fully faded echoes and sims without a world all count as gone
            // for picking, slots, labels and the camera.
            return i < 0 || i >= _views.Count || _views[i].Vanish >= 1f || _views[i].R.Sim.World == null;
        }

        // ------------------------------------------------------------ scenes

        void TickWilds(float dt)
        {
            // Any throw while showing or ticking disposes the wilds and records why. The scene
            // stays off until the next Build resets _wildsOff.
            if (_wilds == null) return;
            bool on = Live.WildsLook.KnobOn;
            try
            {
                _wilds.Show(on, _stage);
                // The pond is handed the critter view on every tick.
                _wilds.Pond.Strokes = _critters;
                if (on) _wilds.Tick(dt, _t, _v, _stage, _cam, _views);
            }
            catch (Exception e)
            {
                Debug.LogError("[EVO-VIEW] the wilds view stopped: " + e);
                try { _wilds.Dispose(_stage); } catch { }
                _wilds = null;
                _wildsOff = "stopped: " + e.GetType().Name;
            }
        }

        void TickHearth(float dt)
        {
            if (_homes == null) return;
            // The knob is read every frame. Show toggles visibility, and the scene is ticked only
            // while on.
            bool on = HomeLook.KnobOn;
            try
            {
                _homes.Show(on, _stage);
                if (on) _homes.Tick(dt, _t, _v, _stage, _cam, CutFocus(), _fx);
            }
            catch (Exception e)
            {
                Debug.LogError("[EVO-VIEW] the homes view stopped: " + e);
                try { _homes.Dispose(_stage); } catch { }
                _homes = null;
                _homesOff = "stopped: " + e.GetType().Name;
            }
        }

        /// <summary>The home the followed buddy is inside, or -1.</summary>
        int CutFocus()
        {
            // -1 unless following a valid selection whose sim stands in this same vale.
            if (!_follow || _sel < 0 || _sel >= _views.Count) return -1;
            var w = _views[_sel].R.Sim.World;
            if (w == null || !ReferenceEquals(w.Shared, _v)) return -1;
            return Organism.Hearth.InsideHome(_v, w.X, w.Y);
        }

        void TickCraft(float dt)
        {
            if (_craft == null) return;
            bool on = Live.ThingLook.KnobOn;
            try
            {
                _craft.Show(on);
                if (on) _craft.Tick(dt, _t, _v, _stage, _views, _fx);
            }
            catch (Exception e)
            {
                Debug.LogError("[EVO-VIEW] the craft view stopped: " + e);
                try { _craft.Dispose(); } catch { }
                _craft = null;
                _craftOff = "stopped: " + e.GetType().Name;
            }
        }

        void TickCritters(float dt)
        {
            if (_critters == null) return;
            var wilds = _v.Wilds;
            // Resident views read the weather kind through a static, and -1 means no weather.
            ResidentView.WildsWeather = wilds != null ? Organism.Weather.At(_v, _v.Tick).Kind : -1;
            // Critters draw only when both the critters knob and the wilds knob are on.
            bool on = UiLayout.KB(UiSchema.ValeWildsCritters) && UiLayout.KB(UiSchema.ValeWilds);
            _critters.Tick(dt, _t, _v, _views, _cam, _W, _terrain, _speed, on, _stage.WildsShed, _stage.Nightness);
            Live.WildWebView.Frame(dt, _v, _W, _terrain, _cam, on);
            if (wilds == null) return;
            for (int i = 0; i < _views.Count; i++)
            {
                var rv = _views[i];
                if (!rv.WildsAny) continue;
                var act = rv.WildsNow;
                switch (act.Act)
                {
                    case 3:
                    case 4:
                    case 8:
                    case 9:
                        Vector3 at;
                        if (act.S >= 0 && _critters.WorldOf(act.S, act.I, out at)) rv.GlanceAt(at, 0.3f);
                        break;
                    case 1:
                    case 2:
                    case 14:
                    case 17:
                        rv.GlanceAt(ResidentView.UnitToUnity(_W, _terrain, act.X, act.Y), 0.3f);
                        break;
                    case 12:
                        rv.GlanceAt(ResidentView.UnitToUnity(_W, _terrain, act.X, act.Y) + Vector3.up * 1.8f, 0.3f);
                        break;
                    case 11:
                        rv.GlanceAt(ResidentView.UnitToUnity(_W, _terrain, act.X, act.Y) + Vector3.up * 1.4f, 0.3f);
                        break;
                    case 13:
                        rv.GlanceAt(_cam.transform.position, 0.3f);
                        break;
                }
            }
        }

        // ------------------------------------------------------------ camera

        void Camera(float dt)
        {
            // The follow target is chosen in steps, each later one overriding: the buddy, then its
            // bout pair's middle, then a Life focus, then the groom pair, then the contest pair.
            if (_follow && _sel >= 0 && !Gone(_sel))
            {
                Vector3 want = _views[_sel].DrawnPos + Vector3.up * FOLLOW_UP;
                BoutView bout = default(BoutView);
                if (Organism.Reports.BoutOf(_views[_sel].R.Sim, out bout) && bout.Partner >= 0 && bout.Partner < _views.Count
                    && bout.Partner != _sel && ReferenceEquals(_v.Residents[bout.Partner], _views[bout.Partner].R.Sim))
                {
                    Vector3 pa = _views[_sel].Pos, pb = _views[bout.Partner].Pos;
                    want = (pa + pb) * 0.5f + Vector3.up * 1.4f;
                    // The pair radius grows with their spacing: partners 5 apart want 9 + 5·1.6 =
                    // 17. The radius is only eased outward, and only while no ZoomTo goal is
                    // pending.
                    float r = 9f + Vector3.Distance(pa, pb) * 1.6f;
                    if (_orbit.Radius < r && _radWant < 0f) _orbit.Radius += (r - _orbit.Radius) * Mathf.Min(1f, dt * 1.5f);
                }
                Vector3 focus; float focusR;
                if (Life.Focus(_sel, out focus, out focusR))
                {
                    want = focus;
                    if (_orbit.Radius < focusR && _radWant < 0f) _orbit.Radius += (focusR - _orbit.Radius) * Mathf.Min(1f, dt * 1.5f);
                }
                Vector3 pair;
                if (GroomPairMid(_sel, out pair)) want = pair;
                if (ContestPairMid(_sel, out pair)) want = pair;
                _orbit.Target += (want - _orbit.Target) * Mathf.Min(1f, dt * 2.5f);
            }
            Vector3 bench;
            // A staged bench takes the camera over and ends following.
            if (BenchMid(out bench))
            {
                _orbit.Target += (bench - _orbit.Target) * Mathf.Min(1f, dt * 2.5f);
                _follow = false;
            }
            if (_radWant > 0f)
            {
                _orbit.Radius += (_radWant - _orbit.Radius) * Mathf.Min(1f, dt * 3f);
                // The goal is dropped once within 0.05, so user input is not fought forever.
                if (Mathf.Abs(_orbit.Radius - _radWant) < 0.05f) _radWant = -1f;
            }
            if (_phWant > 0f)
            {
                _orbit.Phi += (_phWant - _orbit.Phi) * Mathf.Min(1f, dt * 3f);
                if (Mathf.Abs(_orbit.Phi - _phWant) < 0.005f) _phWant = -1f;
            }
            // Any non-finite orbit value from the easing above resets the camera to the home view.
            if (!Finite(_orbit.Target) || !float.IsFinite(_orbit.Radius) || !float.IsFinite(_orbit.Theta) || !float.IsFinite(_orbit.Phi))
                HomeView();
            _orbit.Apply(_cam);
        }

        /// <summary>Frame the vale: the layout's home view if it has one, else the residents' middle.</summary>
        void HomeView()
        {
            // The default target is the average ground position of residents with a world. With
            // none, it is the world's centre line at -Cz, or the origin before a build.
            Vector3 sum = Vector3.zero;
            int n = 0;
            if (_run != null)
                foreach (var r in _run.Residents)
                {
                    var w = r.Sim.World;
                    if (w == null) continue;
                    sum += ResidentView.UnitToUnity(_W, _terrain, w.X, w.Y);
                    n++;
                }
            Vector3 c = n > 0 ? sum / n : new Vector3(0f, 0f, _W != null ? -(float)_W.Cz : 0f);
            _orbit.Target = new Vector3(c.x, 1.5f, c.z);
            _orbit.Radius = 26f;
            _orbit.Theta = 0.35f;
            _orbit.Phi = 1.1f;
            _radWant = -1f;
            _phWant = -1f;
            LayoutView home = _layout != null ? _layout.Home : null;
            // The layout's own home view replaces the default only when all six of its numbers are
            // finite. Its radius and pitch are clamped.
            if (home != null && IsFinite(home.Theta) && IsFinite(home.Phi) && IsFinite(home.Radius)
                && IsFinite(home.Tx) && IsFinite(home.Ty) && IsFinite(home.Tz))
            {
                _orbit.Target = ValeStage.ToUnity(home.Tx, home.Ty, home.Tz);
                _orbit.Radius = Mathf.Clamp((float)home.Radius, 4f, 110f);
                _orbit.Theta = (float)home.Theta;
                _orbit.Phi = Mathf.Clamp((float)home.Phi, 0.22f, 1.5f);
            }
            _orbit.Clamp();
            if (_cam != null) _orbit.Apply(_cam);
        }

        static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        static bool Finite(Vector3 v) { return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z); }

        void Labels()
        {
            for (int i = 0; i < _views.Count; i++)
            {
                if (Gone(i)) { _labelVp[i] = Vector3.zero; continue; }
                // Each label sits LABEL_UP above the head and is kept with a 2% margin past each
                // screen edge. Gone buddies get a zero spot.
                Vector3 p = _cam.WorldToViewportPoint(_views[i].Head + Vector3.up * LABEL_UP);
                bool on = p.z > 0f && p.x >= -0.02f && p.x <= 1.02f && p.y >= -0.02f && p.y <= 1.02f;
                // The viewport y is flipped so callers get a top-left origin.
                _labelVp[i] = on ? new Vector3(p.x, 1f - p.y, 1f) : Vector3.zero;
            }
        }

        // ------------------------------------------------------------ input

        void HandleInput(float dt, Rect vr, bool input)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            var keys = UnityEngine.InputSystem.Keyboard.current;
            if (mouse == null) return;
            Vector2 mp = mouse.position.ReadValue();
            bool inView = input && InView(mp, vr);
            // Keyboard shortcuts are ignored while an IMGUI control has keyboard focus.
            bool typing = GUIUtility.keyboardControl != 0;
            if (keys != null && inView && !typing)
            {
                if (keys.fKey.wasPressedThisFrame) FrameHome();
                else if (keys.escapeKey.wasPressedThisFrame) _follow = false;
            }

            // With no gesture active, only wheel zoom and a new press are handled, and only over
            // the viewport.
            if (_g == Gest.None)
            {
                if (!inView) return;
                float wheel = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(wheel) > 0.01f)
                {
                    // Each wheel notch scales the radius by 12%: 20 scrolled back becomes 22.4 and
                    // scrolled forward becomes 17.6. Any pending zoom goal is dropped.
                    _orbit.Radius = Mathf.Clamp(_orbit.Radius * (wheel < 0f ? 1.12f : 0.88f), 4f, 110f);
                    _radWant = -1f;
                }
                bool shift = keys != null && (keys.leftShiftKey.isPressed || keys.rightShiftKey.isPressed);
                bool left = mouse.leftButton.wasPressedThisFrame;
                bool other = mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame;
                if (left || other)
                {
                    _down = _last = mp;
                    _movedFar = false;
                    // A right or middle press, or a shift with the left button, pans. A plain left
                    // press stays Down until it moves or is released.
                    _g = other || shift ? Gest.Pan : Gest.Down;
                }
                return;
            }

            bool held = mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed;
            Vector2 d = mp - _last;
            // The 4-pixel test is a Manhattan distance from the press point, and once passed it
            // stays latched for the gesture.
            if (Mathf.Abs(mp.x - _down.x) + Mathf.Abs(mp.y - _down.y) > 4f) _movedFar = true;
            if (_g == Gest.Down || _g == Gest.Orbit)
            {
                if (_movedFar)
                {
                    _g = Gest.Orbit;
                    // Dragging turns 0.008 rad of yaw per pixel and 0.006 rad of pitch, clamped to
                    // 0.2..1.52.
                    _orbit.Theta -= d.x * 0.008f;
                    _orbit.Phi = Mathf.Clamp(_orbit.Phi + d.y * 0.006f, 0.2f, 1.52f);
                    _phWant = -1f;
                }
            }
            else if (_g == Gest.Pan && d.sqrMagnitude > 0f)
            {
                // The pan speed scales with the radius, so a drag moves the target about the same
                // screen distance at any zoom. A real drag ends follow.
                float k = _orbit.Radius * 0.0016f;
                _orbit.Target += _cam.transform.right * (d.x * k) + _cam.transform.up * (-d.y * k);
                if (_movedFar) _follow = false;
            }
            _last = mp;
            // The gesture ends on the first frame with every button up.
            if (held) return;

            Gest was = _g;
            _g = Gest.None;
            // Only a left press released without moving far counts as a click. A click on nothing
            // ends follow.
            if (was == Gest.Down && !_movedFar && InView(mp, vr))
            {
                if (GroundPickArmed && TryGroundPick(mp, vr)) return;
                int hit = Pick(mp, vr);
                if (hit >= 0) { Follow(hit); _pick = hit; return; }
                _follow = false;
            }
        }

        static bool InView(Vector2 mp, Rect vr)
        {
            // Turns the bottom-left mouse y into the top-left space of the slot rect.
            float y = Screen.height - mp.y;
            return mp.x >= vr.x && mp.x <= vr.xMax && y >= vr.y && y <= vr.yMax;
        }

        /// <summary>The buddy under the pointer: a body hit first, else the nearest label spot.</summary>
        int Pick(Vector2 mp, Rect vr)
        {
            // The mouse is mapped to this viewport's 0..1 fractions before casting, so the pick
            // honours the slot the view is drawn in.
            float sh = Screen.height;
            float u = (mp.x - vr.x) / Mathf.Max(1f, vr.width);
            float w = (mp.y - (sh - vr.yMax)) / Mathf.Max(1f, vr.height);
            Ray ray = _cam.ViewportPointToRay(new Vector3(u, w, 0f));
            int best = -1;
            float bd = float.MaxValue;
            for (int i = 0; i < _views.Count; i++)
            {
                float d;
                if (!Gone(i) && _views[i].Hit(ray, out d) && d < bd) { bd = d; best = i; }
            }
            if (best >= 0) return best;
            // The fallback takes the buddy whose label spot, 1.08 above its drawn position, is
            // within 26 pixels (676 = 26²) of the pointer.
            float near = 676f;
            for (int i = 0; i < _views.Count; i++)
            {
                if (Gone(i)) continue;
                Vector3 p = _cam.WorldToViewportPoint(_views[i].DrawnPos + Vector3.up * 1.08f);
                if (p.z <= 0f) continue;
                float sx = vr.x + p.x * vr.width;
                float sy = sh - vr.yMax + p.y * vr.height;
                float dx = sx - mp.x, dy = sy - mp.y;
                float d2 = dx * dx + dy * dy;
                if (d2 < near) { near = d2; best = i; }
            }
            return best;
        }

        /// <summary>The ground place last picked while the ground pick was armed (drains).</summary>
        public bool TakeGroundPick(out double ux, out double uy)
        {
            ux = _gpX;
            uy = _gpY;
            bool had = _gpHave;
            _gpHave = false;
            return had;
        }

        bool TryGroundPick(Vector2 mp, Rect vr)
        {
            if (_terrain == null || _W == null) return false;
            float sh = Screen.height;
            float u = (mp.x - vr.x) / Mathf.Max(1f, vr.width);
            float w = (mp.y - (sh - vr.yMax)) / Mathf.Max(1f, vr.height);
            Ray ray = _cam.ViewportPointToRay(new Vector3(u, w, 0f));
            float prev = 0f;
            // The ray is marched from 0.5 to 220 units in 0.4 steps until it dips under the
            // terrain, then bisected 8 times, which narrows the hit to 0.4/256 ≈ 0.0016 units.
            for (float t = 0.5f; t < 220f; t += 0.4f)
            {
                Vector3 p = ray.origin + ray.direction * t;
                // The terrain is sampled at (x, −z), the z flip this view uses between Unity and
                // vale space.
                if (p.y <= (float)_terrain.Y(p.x, -p.z))
                {
                    float lo = prev, hi = t;
                    for (int k = 0; k < 8; k++)
                    {
                        float mid = 0.5f * (lo + hi);
                        Vector3 q = ray.origin + ray.direction * mid;
                        if (q.y <= (float)_terrain.Y(q.x, -q.z)) hi = mid; else lo = mid;
                    }
                    Vector3 at = ray.origin + ray.direction * hi;
                    double ux, uy;
                    ResidentView.UnityToUnit(_W, at, out ux, out uy);
                    // Hits outside the unit square, or NaN, are refused, and nothing is stored.
                    if (!(ux >= 0.0) || !(ux <= 1.0) || !(uy >= 0.0) || !(uy <= 1.0)) return false;
                    _gpX = ux;
                    _gpY = uy;
                    _gpHave = true;
                    return true;
                }
                prev = t;
            }
            return false;
        }

        // ------------------------------------------------------------ watch

        void PrimeWatch()
        {
            // Builds one Seen per view from current reads, so cues fire only for changes after
            // this point.
            _seen.Clear();
            for (int i = 0; i < _views.Count; i++)
            {
                var w = new Seen();
                Prime(w, _views[i].R.Sim);
                _seen.Add(w);
            }
            int n = Math.Max(1, _views.Count);
            // The sparkle table is remade only when the roster size changes, but every pair is
            // reset to -99, so any friend pair can sparkle on its next meet.
            if (_sparkN != n) { _sparkN = n; _sparkT = new float[n * n]; }
            for (int i = 0; i < _sparkT.Length; i++) _sparkT[i] = -99f;
            _stageSeen.Clear();
            if (_v != null && _v.Structures != null)
                foreach (var st in _v.Structures)
                    if (st != null) _stageSeen[st.Id] = st.Stage;
        }

        static void Prime(Seen w, Sim s)
        {
            // Baselines are taken from the sim as it stands. PendTo -1 clears any pending ask.
            w.Of = s;
            var soc = s.Soc;
            w.Lessons = soc != null ? soc.Lessons : 0;
            var ps = s.Play;
            w.Ask = ps != null ? ps.AskRound : -1;
            w.Talks = ps != null ? ps.Talks : 0;
            w.Words = ps != null ? ps.WordsLearned : 0;
            w.SeenN = ps != null ? ps.Seen : 0;
            w.Disc = ps != null ? ps.Discoveries : 0;
            w.PendTo = -1;
        }

        static bool Awake(ResidentView v)
        {
            // Asleep, dead or held buddies take no glance or answer cues.
            return v != null && v.R.Sim.Alive && !Organism.Reports.IsAsleep(v.R.Sim) && !v.Held;
        }

        int RosterOf(string seed)
        {
            // The first view whose genome seed matches, or -1.
            if (seed == null) return -1;
            for (int i = 0; i < _views.Count; i++)
                if (_views[i].R.Sim.GenomeSeed == seed) return i;
            return -1;
        }

        /// <summary>
        /// Each buddy's reads since the last frame, turned into cues: a mark reached, a
        /// friend met, a lesson landed, an ask made, a sentence heard, a word learned, a
        /// move seen; then the unanswered asks, the builders and the mark tours.
        /// </summary>
        void Watch(float dt)
        {
            // A count mismatch re-primes every entry rather than patching.
            if (_seen.Count != _views.Count) PrimeWatch();
            float now = UnityEngine.Time.unscaledTime;
            for (int i = 0; i < _views.Count; i++)
            {
                var rv = _views[i];
                var sim = rv.R.Sim;
                var w = _seen[i];
                // A different sim in this slot is re-primed and gets no cues this frame.
                if (!ReferenceEquals(w.Of, sim)) { Prime(w, sim); continue; }
                if (!sim.Alive) continue;
                // LastFired is a bitmask of body cues fired this frame, tested by bit position.
                int fired = rv.Expr.LastFired;
                if (fired != 0)                       // the body speaks: a mark in reach
                {
                    if ((fired & (1 << ResidentExpr.R_MARK)) != 0 && sim.MarkIn >= 0 && sim.MarkIn < _markPts.Count)
                        _fx.MarkArrive(sim.MarkIn);
                    if ((fired & (1 << ResidentExpr.R_MEET)) != 0) OnMeet(i, rv, sim, now);
                }
                var soc = sim.Soc;                    // the culture: a lesson just landed
                if (soc != null)
                {
                    // Only a rise in the lesson count cues, and the baseline follows the read
                    // either way.
                    if (soc.Lessons > w.Lessons) OnLesson(i, rv, soc);
                    w.Lessons = soc.Lessons;
                }
                var ps = sim.Play;
                if (ps != null)
                {
                    // Each new ask round cues once on the asker by kind. The asked buddy only
                    // reacts if it is a different, awake buddy not already in a bout.
                    if (ps.AskRound >= 0 && ps.AskRound != w.Ask)      // an ask on the wire
                    {
                        w.Ask = ps.AskRound;
                        int target = RosterOf(ps.AskTo);
                        rv.Cue(ps.AskKind == PlaySlot.BASIC ? ValeCue.AskPounce :
                               ps.AskKind == PlaySlot.HEAVY ? ValeCue.AskSide : ValeCue.AskToy);
                        if (target >= 0 && target != i && Awake(_views[target]) && !_views[target].InBout)
                        {
                            _views[target].GlanceAt(rv.Head, 1.3f);            // the asker's head
                            _views[target].Cue(ValeCue.Asked);
                            // Recorded so ResolveAsks can turn silence into a no.
                            w.PendTo = target; w.PendRound = ps.AskRound; w.PendT = now;
                        }
                    }
                    if (ps.Talks != w.Talks) { w.Talks = ps.Talks; OnTalk(i, rv, sim); }
                    if (ps.WordsLearned != w.Words)                    // a word heard enough
                    {
                        // A falling count only moves the baseline.
                        if (ps.WordsLearned > w.Words) OnWordLearned(i, rv);
                        w.Words = ps.WordsLearned;
                    }
                    if (ps.Seen != w.SeenN)                           // another move seen
                    {
                        // Fresh means the discovery count rose along with the seen count.
                        bool fresh = ps.Discoveries > w.Disc;
                        if (ps.Seen > w.SeenN) OnMoveSeen(i, rv, ps, fresh);
                        w.SeenN = ps.Seen; w.Disc = ps.Discoveries;
                    }
                }
            }
            ResolveAsks(now);   // a round with no answer is a pass, seen by the asker
            WatchBuilders();
            // Mark tours are checked every 0.5 s for living buddies whose last action is the mark
            // action and who have a pull toward a mark.
            _markT -= dt;
            if (_markT <= 0f)
            {
                _markT = 0.5f;
                for (int i = 0; i < _views.Count; i++)       // the mark tours
                {
                    var sim = _views[i].R.Sim;
                    double tu, tv;
                    if (sim.Alive && sim.LastAction == Buddies.Evolution.Organism.WorldTrack.ACT_MARK
                        && Buddies.Evolution.Organism.World2DStep.MarkPull2D(sim, out tu, out tv))
                    {
                        var near = Buddies.Evolution.Organism.World2DStep.MarkTarget2D(sim);
                        if (near != null) _fx.MarkTour(near.Idx, 0.7f);
                    }
                }
            }
        }

        void OnLesson(int i, ResidentView v, SocState so)
        {
            // A teacher index within the roster and not self draws a glance at the teacher.
            int t = so.LastTeacher;
            if (t >= 0 && t < _views.Count && t != i) v.GlanceAt(_views[t].Head, GLANCE_S);
            else if (t == -1 && _v.CuratorEv != null)                    // warned off by the curator: look at its place
            {
                var ev = _v.CuratorEv;
                v.GlanceAt(ResidentView.UnitToUnity(_W, _terrain, ev.X, ev.Y) + Vector3.up * (ev.Kind == 7 ? 2.4f : 0.6f), GLANCE_S);
            }
            // The lesson value picks the cue: −0.3 gives LessonBad, 0.3 gives LessonGood, and 0.1
            // (under GLYPH_MIN) gives LessonWatch.
            v.Cue(Math.Abs(so.LastVs) >= GLYPH_MIN ? (so.LastVs < 0 ? ValeCue.LessonBad : ValeCue.LessonGood)
                                                   : ValeCue.LessonWatch);
        }

        /// <summary>An ask the asked buddy stayed out of reads as a no - but only once a newer
        /// round has landed and no bout with the asker came of it. An answer cancels it.</summary>
        void ResolveAsks(float now)
        {
            // A pending ask is dropped after 3 s or once a bout with the asked buddy appears. It
            // reads as a no only after a later round and at least 0.6 s.
            long round = _v.Round;
            for (int i = 0; i < _seen.Count && i < _views.Count; i++)
            {
                var w = _seen[i];
                int t = w.PendTo;
                if (t < 0) continue;
                if (t >= _views.Count || now - w.PendT > 3f) { w.PendTo = -1; continue; }
                BoutView bouts;
                if (Buddies.Evolution.Organism.Reports.BoutOf(_views[i].R.Sim, out bouts) && bouts.Partner == t)
                    { w.PendTo = -1; continue; }
                if (round >= w.PendRound + 1 && now - w.PendT >= 0.6f)
                {
                    w.PendTo = -1;
                    if (Awake(_views[t]) && !_views[t].InBout) _views[t].Cue(ValeCue.AnswerNo);
                }
            }
        }

        /// <summary>A sentence heard turns the hearer and the speaker toward each other.</summary>
        void OnTalk(int i, ResidentView v, Sim s)
        {
            // Silence from TalkOf, or an empty word, skips it. Both turn only when the speaker is
            // a different, awake buddy.
            long round; int addr; string word;
            if (!Buddies.Evolution.Organism.Reports.TalkOf(s, out round, out addr, out word) || string.IsNullOrEmpty(word)) return;
            var spk = addr >= 0 && addr < _views.Count && addr != i ? _views[addr] : null;
            if (spk != null && Awake(spk))
            {
                spk.GlanceAt(v.Head, GLANCE_S);
                v.GlanceAt(spk.Head, 1.2f);                // the hearer's ear back
            }
        }

        /// <summary>A word learned: cue the learner, and turn it toward the buddy whose
        /// recent sentence it heard, if there is one.</summary>
        void OnWordLearned(int i, ResidentView v)
        {
            v.Cue(ValeCue.WordLearned);
            // Looks for the first other buddy whose last sentence went to this one within 16
            // rounds.
            long round = _v.Round;
            for (int j = 0; j < _views.Count; j++)
            {
                if (j == i) continue;
                long r;
                int addr;
                string word;
                if (Buddies.Evolution.Organism.Reports.TalkOf(_views[j].R.Sim, out r, out addr, out word)
                    && addr == i && round - r <= 16)
                { v.GlanceAt(_views[j].Head, GLANCE_S); return; }
            }
        }

        /// <summary>A move seen: turn the buddy toward the one it came from, if in view;
        /// a fresh discovery also cues it.</summary>
        void OnMoveSeen(int i, ResidentView v, PlayState ps, bool fresh)
        {
            // The source is the move source with the highest Last value. The learner glances at it
            // only if it is another roster buddy.
            Buddies.Evolution.Organism.MoveSource src = null;
            for (int k = 0; k < ps.Moves.Count; k++)
                if (src == null || ps.Moves[k].Last > src.Last) src = ps.Moves[k];
            if (src == null) return;
            int at = RosterOf(src.Seed);
            var kin = at >= 0 && at != i ? _views[at] : null;
            if (kin != null && Awake(v)) v.GlanceAt(kin.Head, fresh ? 1.5f : 0.9f);
            if (fresh && kin != null) v.Cue(ValeCue.LessonGood);
        }

        void OnMeet(int i, ResidentView v, Sim s, float now)
        {
            // The nearest other buddy within 7 units on the ground plane (49 = 7²). It must be a
            // friend by seed for any sparkle.
            int near = -1; float best = 49f;
            for (int j = 0; j < _views.Count; j++)
            {
                if (j == i) continue;
                Vector3 dv = _views[j].Pos - v.Pos; dv.y = 0;
                float d2 = dv.sqrMagnitude;
                if (d2 < best) { best = d2; near = j; }
            }
            if (near < 0 || !Buddies.Evolution.Organism.World2DKin.IsFriend(s, _views[near].R.Sim.GenomeSeed)) return;
            // The pair key is order-free: with buddies 3 and 1 in a roster of 5 it is 1·5 + 3 = 8.
            int key = Math.Min(i, near) * _sparkN + Math.Max(i, near);
            // The key is range-checked because the table is only remade when PrimeWatch runs.
            if (key < 0 || key >= _sparkT.Length || now - _sparkT[key] < SPARK_GAP) return;
            _sparkT[key] = now;
            _fx.Sparkles((v.Head + _views[near].Head) * 0.5f + Vector3.up * 0.2f, TouchFx.GOLD, 6, 1.4f);
            v.Cue(ValeCue.FriendMeet);
        }

        void WatchBuilders()
        {
            // Structures seen for the first time are only recorded. A later stage rise cheers each
            // living buddy listed as a builder, and a fall only updates the record.
            var sts = _v.Structures;
            if (sts == null) return;
            for (int i = 0; i < sts.Count; i++)
            {
                var st = sts[i];
                if (st == null) continue;
                int prev;
                if (!_stageSeen.TryGetValue(st.Id, out prev)) { _stageSeen[st.Id] = st.Stage; continue; }
                if (st.Stage == prev) continue;
                _stageSeen[st.Id] = st.Stage;
                if (st.Stage < prev || st.By == null) continue;          // decay, not a step onward
                for (int k = 0; k < _views.Count; k++)
                {
                    var rv = _views[k];
                    if (rv.R.Sim == null || !rv.R.Sim.Alive) continue;
                    for (int b = 0; b < st.By.Count; b++)
                    {
                        var s = st.By[b];
                        if (s != null && s.Seed == rv.R.Seed) { rv.Cue(ValeCue.BuildCheer); break; }
                    }
                }
            }
        }

        // ------------------------------------------------------------ the shader slots

        /// <summary>
        /// The nearest eight buddies get shader slots: the selection always, the rest
        /// by distance to the orbit centre, re-picked four times a second.
        /// </summary>
        int ShaderSlots(float dt)
        {
            // The flag table grows to twice the roster (at least 16) and forces a re-pick. Picks
            // refresh every 0.25 s or when marked dirty.
            if (_taken.Length < _views.Count) { _taken = new bool[Math.Max(16, _views.Count * 2)]; _slotDirty = true; }
            _slotT -= dt;
            if (_slotT <= 0f || _slotDirty)
            {
                _slotT = 0.25f;
                _slotDirty = false;
                PickSlots();
            }
            int n = 0;
            _selSlot = -1;
            // Slots are filled in roster order from the taken flags, skipping gone buddies, and
            // _selSlot records where the selection landed.
            for (int i = 0; i < _views.Count && n < _resPos.Length; i++)
            {
                if (!_taken[i] || Gone(i)) continue;
                if (i == _sel) _selSlot = n;
                Vector3 p = _views[i].DrawnPos;
                _resPos[n++] = new Vector4(p.x, p.y, p.z, 1.1f);
            }
            return n;
        }

        void PickSlots()
        {
            // A greedy pick: the selection first, then repeatedly the nearest untaken buddy to the
            // orbit target, until eight are taken or none remain.
            for (int i = 0; i < _taken.Length; i++) _taken[i] = false;
            int n = 0;
            if (_sel >= 0 && !Gone(_sel)) { _taken[_sel] = true; n++; }
            Vector3 target = _orbit.Target;
            for (; n < _resPos.Length; n++)
            {
                int best = -1;
                float bd = float.MaxValue;
                for (int i = 0; i < _views.Count; i++)
                {
                    if (_taken[i] || Gone(i)) continue;
                    float d2 = (_views[i].Pos - target).sqrMagnitude;
                    if (d2 < bd) { bd = d2; best = i; }
                }
                if (best < 0) break;
                _taken[best] = true;
            }
        }

        void Ring()
        {
            // The ring shows in the selection's hue and at the knob's radius. Otherwise it is
            // hidden with a null position.
            if (_sel >= 0 && !Gone(_sel) && Buddies.UI.UiLayout.KB(Buddies.UI.Kit.UiSchema.ValeRing))
            {
                var c = Stage.ThreeCol.Hsl(_views[_sel].R.T.hue / 360.0, 0.78, 0.62);
                _fx.SelectRing(_views[_sel].DrawnPos, new Vector4(c.x, c.y, c.z, 1f),
                               Buddies.UI.UiLayout.K(Buddies.UI.Kit.UiSchema.ValeRingR), 1f);
            }
            else _fx.SelectRing(null, Vector4.one, 1f, 1f);
        }

        /// <summary>Re-pick the residents nearest the camera as the motes' participants,
        /// four times a second.</summary>
        void MotesPick(float dt)
        {
            // Motes need the tune's motes on and enabled for the vale. A roster size change forces
            // an immediate re-pick.
            var m = _tune != null && _tune.fx != null ? _tune.fx.motes : null;
            if (m == null || !m.on || !m.vale || _views.Count == 0) return;
            if (_views.Count != _motesN) { _motesN = _views.Count; _motesT = 0f; }
            _motesT -= dt;
            if (_motesT > 0f) return;
            _motesT = 0.25f;
            ResidentView.PickMotes(_views, _cam.transform.position, m.valeNearest);
        }

        // ------------------------------------------------------------ bench

        public bool BenchOn { get { return _bnOn; } }
        public bool BenchLive { get { return _bnOn && _bnSt != null && _bnSt.IsActive; } }
        public string BenchNameA { get { return _bnNameA; } }
        public string BenchNameB { get { return _bnNameB; } }
        public string BenchWhy { get; private set; }
        public long BenchTurnsPlayed { get; private set; }

        /// <summary>
        /// Only a living FORM genome can be benched, and the reason comes back for the caller.
        /// </summary>
        bool BenchAble(int i, out string why)
        {
            why = null;
            if (i < 0 || i >= _views.Count) { why = "no such buddy"; return false; }
            var sim = _views[i].R.Sim;
            if (sim == null || !sim.Alive) { why = "that buddy has ended"; return false; }
            if (!FormGenome.Is(sim)) { why = "only FORM lives fight with the species' war read"; return false; }
            return true;
        }

        /// <summary>Stage a duel of two residents' war reads beside the vale.</summary>
        public bool BenchStage(int ia, int ib)
        {
            BenchWhy = null;
            // A throw anywhere in staging clears the bench and leaves the reason in BenchWhy.
            try { return BenchStageCore(ia, ib); }
            catch (Exception ex)
            {
                BenchWhy = "the bench failed: " + ex.GetType().Name + ": " + ex.Message;
                Debug.LogError("[EVO-FIGHT] " + BenchWhy + "\n" + ex);
                BenchClear();
                return false;
            }
        }

        bool BenchStageCore(int ia, int ib)
        {
            // The checks come before BenchClear, so a refused request leaves a running bench
            // alone.
            if (!Built || _v == null) { BenchWhy = "no 3-D vale"; return false; }
            if (ia == ib) { BenchWhy = "pick two different buddies"; return false; }
            string why;
            if (!BenchAble(ia, out why)) { BenchWhy = why; return false; }
            if (!BenchAble(ib, out why)) { BenchWhy = why; return false; }
            if (Moves == null) { BenchWhy = "no move player is registered (the fight assembly is missing)"; return false; }
            BenchClear();

            var a = _views[ia].R.Sim;
            var b = _views[ib].R.Sim;
            string na = _views[ia].R.Shown ?? "?";
            string nb = _views[ib].R.Shown ?? "?";
            _bnEA = FormWar.EntityOf(FormPhen.Of(a), a.Genome, a.GenomeSeed, na);
            _bnEB = FormWar.EntityOf(FormPhen.Of(b), b.Genome, b.GenomeSeed, nb);
            // The staging count, the vale seed and a tag go to FormWar.Start.
            _bnCount++;
            string sa = a.GenomeSeed ?? "", sb = b.GenomeSeed ?? "";
            // The tag uses up to eight characters of each seed: seeds "abcdef1234" and "xyz" give
            // "bench:abcdef12.xyz".
            string tag = "bench:" + sa.Substring(0, Math.Min(8, sa.Length)) + "." + sb.Substring(0, Math.Min(8, sb.Length));
            _bnSt = FormWar.Start(_bnEA, _bnEB, _v.Seed ?? "", _bnCount, tag);
            BenchSpot(out _bnPa, out _bnPb);
            // The ghosts share the real views' resident data but take view indices 1000 and 1001,
            // outside the roster.
            _bnA = MakeGhost(_views[ia], _bnPa, 1000);
            _bnB = MakeGhost(_views[ib], _bnPb, 1001);
            _bnViews.Clear();
            _bnViews.Add(_bnA);
            _bnViews.Add(_bnB);
            _bnNameA = na;
            _bnNameB = nb;
            _bnTurns = 0;
            BenchTurn = 0;
            BenchLogN = 0;
            BenchEnd = "";
            BenchTurnsPlayedAtStage = BenchTurnsPlayed;
            BenchHpA = _bnSt.Participants[0].CurrentHp;
            BenchMaxA = _bnSt.Participants[0].MaxHp;
            BenchHpB = _bnSt.Participants[1].CurrentHp;
            BenchMaxB = _bnSt.Participants[1].MaxHp;
            BenchReadA = "A  " + ReadOf(_bnEA);
            BenchReadB = "B  " + ReadOf(_bnEB);
            _bnMid = (_bnPa + _bnPb) * 0.5f;
            // The first turn waits BENCH_START_S of unscaled time, so it runs at any sim speed.
            _bnNext = Time.unscaledTime + BENCH_START_S;
            _bnOn = true;
            ZoomTo(10.5f, 0.95f);
            // The aura form is clamped to 0..7 before indexing the form names.
            FightLogLine("bench: " + na + " (" + FormGenes.FORM_NAMES[Mathf.Clamp(_views[ia].AuraForm, 0, 7)] + ") vs "
                       + nb + " (" + FormGenes.FORM_NAMES[Mathf.Clamp(_views[ib].AuraForm, 0, 7)] + ") staged; first strike: "
                       + (_bnSt.CurrentActorIndex == 0 ? na : nb) + "; " + BENCH_COPY);
            FightLogLine("bench: " + na + " " + BenchReadA);
            FightLogLine("bench: " + nb + " " + BenchReadB);
            return true;
        }

        static string ReadOf(Pixels.Entity e)
        {
            // One line: the four stats, then the move name and element for each of the five war
            // slots, with ? for an empty slot.
            var sb = new StringBuilder(160);
            sb.Append("HP ").Append(e.Stats.Hp).Append(" ATK ").Append(e.Stats.Atk).Append(" DEF ").Append(e.Stats.Def)
              .Append(" SPD ").Append(e.Stats.Spd).Append(" | ");
            for (int i = 0; i < 5; i++)
            {
                Pixels.Move m = e.Moves.Get(FormWar.SLOTS[i]);
                sb.Append(i == 0 ? "" : ", ").Append(FormWar.SLOTS[i]).Append(' ')
                  .Append(m != null ? m.Name + "(" + m.Element + ")" : "?");
            }
            return sb.ToString();
        }

        ResidentView MakeGhost(ResidentView of, Vector3 at, int index)
        {
            // A ghost is a new view over the same resident data, drawn at a fixed place. The real
            // view is left as it is.
            var g = new ResidentView(of.R, index, _kit, _tune, _world);
            g.UseKits(_assets.Kits);
            g.Ghost = true;
            g.GhostAt = at;
            return g;
        }

        /// <summary>Two open places a bench width apart, searched in rings around the orbit centre.</summary>
        void BenchSpot(out Vector3 pa, out Vector3 pb)
        {
            // Searches on the ground plane around the orbit centre, with axes from the camera's
            // right and its horizontal perpendicular.
            Vector3 c = _orbit.Target;
            c.y = 0f;
            Vector3 right = _cam != null ? _cam.transform.right : Vector3.right;
            right.y = 0f;
            right = right.sqrMagnitude > 0.0001f ? right.normalized : Vector3.right;
            Vector3 fwd = new Vector3(-right.z, 0f, right.x);
            // Ring 0 tries only the centre. Rings 1..5 sit 2.5 units apart, in 8 directions 45°
            // apart. Each spot tries 4 pair axes from 0° to 135°, and the first pair with both
            // ends open wins.
            for (int ring = 0; ring < 6; ring++)
            {
                for (int k = 0; k < 8; k++)
                {
                    float a = k * 0.7853982f;
                    Vector3 off = ring == 0 ? Vector3.zero : (right * Mathf.Cos(a) + fwd * Mathf.Sin(a)) * (ring * 2.5f);
                    for (int j = 0; j < 4; j++)
                    {
                        float b = j * 0.7853982f;
                        Vector3 axis = right * Mathf.Cos(b) + fwd * Mathf.Sin(b);
                        Vector3 m = c + off - axis * BENCH_SPACE;
                        Vector3 n = c + off + axis * BENCH_SPACE;
                        if (OpenAt(m) && OpenAt(n)) { pa = OnGround(m); pb = OnGround(n); return; }
                    }
                    if (ring == 0) break;
                }
            }
            // Fallback when no open pair is found: side by side across the camera's right at the
            // centre, open or not.
            pa = OnGround(c - right * BENCH_SPACE);
            pb = OnGround(c + right * BENCH_SPACE);
        }

        bool OpenAt(Vector3 p)
        {
            double ux, uy;
            ResidentView.UnityToUnit(_W, p, out ux, out uy);
            // Places within 2% of the vale's edge are never open.
            if (ux <= 0.02 || ux >= 0.98 || uy <= 0.02 || uy >= 0.98) return false;
            return World2DFoot.OpenFor(_v, ux, uy);
        }

        Vector3 OnGround(Vector3 p)
        {
            // Without a stage the height falls back to 0.
            p.y = _stage != null ? _stage.GroundY(p.x, p.z) : 0f;
            return p;
        }

        public void BenchClear()
        {
            // Returns at once when nothing is staged.
            if (!_bnOn && _bnA == null && _bnB == null) return;
            var mv = ValeMoves.Impl;
            // StopAll stops every move the player runs, not only the bench's.
            if (mv != null && (_bnA != null || _bnB != null)) { try { mv.StopAll(); } catch (Exception) { } }
            if (_bnA != null)
            {
                // The status look is cleared before disposal.
                try { _bnA.SetStatus(0, 0f); _bnA.Dispose(); }
                catch (Exception e) { Debug.LogError("[EVO-FIGHT] ghost dispose: " + e.Message); }
                _bnA = null;
            }
            if (_bnB != null)
            {
                try { _bnB.SetStatus(0, 0f); _bnB.Dispose(); }
                catch (Exception e) { Debug.LogError("[EVO-FIGHT] ghost dispose: " + e.Message); }
                _bnB = null;
            }
            _bnViews.Clear();
            _bnOn = false;
            _bnSt = null;
            _bnEA = _bnEB = null;
        }

        bool BenchMid(out Vector3 at)
        {
            at = Vector3.zero;
            if (!_bnOn || _bnA == null || _bnB == null) return false;
            // The middle of the two ghosts, 1.5 up, which Camera eases toward.
            at = (_bnA.DrawnPos + _bnB.DrawnPos) * 0.5f + Vector3.up * 1.5f;
            return true;
        }

        /// <summary>
        /// The yaw that turns a body to face along d, measured from −z.
        /// </summary>
        static float YawToward(Vector3 d) { return Mathf.Atan2(-d.x, -d.z); }

        void BenchFxPass(float dt)
        {
            if (!_bnOn || _bnA == null || _bnB == null) return;
            try
            {
                // The ghosts face each other each frame before updating, and each is updated with
                // only the two bench views as company.
                Vector3 d = _bnB.Pos - _bnA.Pos;
                d.y = 0f;
                if (d.sqrMagnitude > 1e-06f)
                {
                    _bnA.FxYaw = YawToward(d); _bnA.FxYawK = 1f;
                    _bnB.FxYaw = YawToward(-d); _bnB.FxYawK = 1f;
                }
                _bnA.Update(dt, _t, _W, _terrain, _cam, null, _bnViews);
                _bnB.Update(dt, _t, _W, _terrain, _cam, null, _bnViews);
                BenchStep();
            }
            catch (Exception e)
            {
                // Any throw here ends the bench rather than counting toward the move player's
                // fault limit.
                Debug.LogError("[EVO-FIGHT] the bench threw and is cleared: " + e);
                BenchWhy = "the bench threw: " + e.GetType().Name;
                BenchClear();
            }
        }

        /// <summary>One bench turn, when the strikers are free and the turn time has come.</summary>
        void BenchStep()
        {
            var mv = Moves;
            if (mv == null || _bnSt == null || !_bnSt.IsActive) return;
            float now = Time.unscaledTime;
            // A turn waits for its time and for both ghosts to finish any running move.
            if (now < _bnNext || mv.Busy(_bnA) || mv.Busy(_bnB)) return;

            var before = _bnSt;
            int actor = before.CurrentActorIndex;
            // An actor index outside 0..1 is treated as A.
            if (actor < 0 || actor > 1) actor = 0;
            string moveName;
            var after = FormWar.Turn(before, out moveName);
            _bnSt = after;
            _bnTurns++;
            BenchTurn = after.Turn;
            BenchTurnsPlayed++;
            // A move name not among the war slots gives -1. It is labelled catalyst and shown as a
            // guard.
            int slot = Array.IndexOf(FormWar.SLOTS, moveName);
            int other = 1 - actor;
            int dmg = Math.Max(0, FormWar.HpLost(before, after, other));
            Pixels.Entity war = actor == 0 ? _bnEA : _bnEB;
            string label = slot >= 0 && war.Evo != null ? war.Evo.Labels[slot] : "catalyst";
            bool guard = slot < 0 || slot == 4;
            // The reaction is judged on the state before the turn: whether the receiver was
            // guarding, and its max HP.
            int react = ReactOf(slot < 0 ? 4 : slot, dmg, before.Participants[other].Guarding, before.Participants[other].MaxHp);
            BenchHpA = after.Participants[0].CurrentHp;
            BenchMaxA = after.Participants[0].MaxHp;
            BenchHpB = after.Participants[1].CurrentHp;
            BenchMaxB = after.Participants[1].MaxHp;
            var shower = actor == 0 ? _bnA : _bnB;
            var receiver = actor == 0 ? _bnB : _bnA;
            string name = actor == 0 ? _bnNameA : _bnNameB;

            // The log lines shift down one place, dropping the oldest once all eight are full.
            for (int s = Math.Min(BenchLogN, BenchLog.Length - 1); s > 0; s--)
            {
                BenchLog[s] = BenchLog[s - 1];
                BenchLogActor[s] = BenchLogActor[s - 1];
            }
            BenchLog[0] = "turn " + after.Turn + "   " + name + "   " + label
                        + (guard ? "  (guards)" : dmg > 0 ? "  -" + dmg : "  (no damage)")
                        + "      HP " + BenchHpA + "/" + BenchMaxA + "  vs  " + BenchHpB + "/" + BenchMaxB;
            BenchLogActor[0] = actor;
            if (BenchLogN < BenchLog.Length) BenchLogN++;

            shower.SetStatus(StatusCodeOf(after.Participants[actor]), 1f);
            receiver.SetStatus(StatusCodeOf(after.Participants[other]), 1f);
            bool played = false;
            // The player draws the strike when it can. If it declines or throws, the summon fires
            // straight away through OnStrike.
            try { played = mv.PlayWar(shower, receiver, guard ? 4 : slot, war, react, 2, true); }
            catch (Exception e) { MovesFailed("PlayWar (bench)", e); }
            if (!played) OnStrike(shower, receiver, guard ? 4 : slot, guard);
            FightLogLine("bench turn " + after.Turn + " " + name + " " + label + (guard ? " (guard)" : " -" + dmg)
                       + " HP " + BenchHpA + "/" + BenchMaxA + " vs " + BenchHpB + "/" + BenchMaxB
                       + " | move " + (played ? mv.LastIdentity : "(none)")
                       + " | detail " + (played ? mv.LastDetail : -1)
                       + " | react " + (guard ? "-" : BoutReact.NAMES[Mathf.Clamp(react, 0, 3)])
                       + " | status " + EvoSummonStatus(shower) + "/" + EvoSummonStatus(receiver) + " | summon at the strike");
            _bnNext = now + BENCH_TURN_S;

            // The bench ends when the battle does, or at 50 turns, which counts as a draw.
            if (!after.IsActive || _bnTurns >= 50)
            {
                string how = after.IsActive ? "draw" : FormWar.EndKind(after);
                int winner = after.Winner.HasValue ? after.Winner.Value : -1;
                // For example, "ended: knocked out - A won  (after 12 turns; the lives were not
                // changed)".
                BenchEnd = (how == "draw" ? "ended: draw at the move cap" : "ended: " + (how == "yield" ? "yielded" : "knocked out"))
                         + (winner == 0 ? " - " + _bnNameA + " won" : winner == 1 ? " - " + _bnNameB + " won" : "")
                         + "  (after " + _bnTurns + " turns; the lives were not changed)";
                FightLogLine("bench end: " + BenchEnd);
                // A bench that has ended takes no further steps until it is staged again.
                _bnNext = float.MaxValue;
            }
        }

        static string EvoSummonStatus(ResidentView v)
        {
            if (v != null) return v.StatusCode.ToString(Invariant);
            return "-";
        }

        // ------------------------------------------------------------ drinking

        public int DrinkersNow { get; private set; }
        public int DraughtsSeen { get; private set; }

        public bool IsDrinkingView(int i)
        {
            // Counts as drinking once the eased lean passes 0.3.
            return i >= 0 && i < _bfK.Length && i < _views.Count && _bfK[i] > 0.3f;
        }

        void BodyFx(float dt)
        {
            if (_bfOff) return;
            // A clean pass resets the count, so only three throws in a row switch the cue off for
            // the rest of this object's life.
            try { BodyFxPass(dt); _bfFaults = 0; }
            catch (Exception e)
            {
                _bfFaults++;
                if (_bfFaults == 1) Debug.LogError("[EVO-VIEW] the drinking cue threw: " + e);
                if (_bfFaults >= 3) { _bfOff = true; Debug.LogError("[EVO-VIEW] the drinking cue is OFF (three throws in a row)"); }
            }
        }

        void BodyFxPass(float dt)
        {
            var v = _v;
            // Without a vivarium vale nothing is drawn and the drinker count reads 0.
            if (v == null || !v.Vivarium || Life == null) { DrinkersNow = 0; return; }
            int n = _views.Count;
            if (n > _bfK.Length) GrowBodySlots(Math.Max(n, _bfK.Length * 2));
            PondScene pond = _wilds != null ? _wilds.Pond : null;
            int drinkers = 0;
            // Frame-rate independent easing. At 60 fps (dt ≈ 0.0167) each frame closes about 6.4%
            // of the gap.
            float ease = 1f - Mathf.Exp(-dt * 4f);
            for (int i = 0; i < n; i++)
            {
                var rv = _views[i];
                if (rv == null || rv.R == null || rv.R.Sim == null) continue;
                // A slot that now holds a different view starts fresh, taking the current draught
                // count as its baseline so it does not count as a new draught.
                if (!ReferenceEquals(_bfWho[i], rv))
                {
                    _bfWho[i] = rv;
                    _bfK[i] = 0f;
                    _bfAskT[i] = 0f;
                    _bfRip[i] = 0f;
                    _bfSip[i] = 0f;
                    _bfAtWater[i] = false;
                    _bfDrinks[i] = rv.R.Sim.Body != null ? rv.R.Sim.Body.Drinks : 0;
                }
                var sim = rv.R.Sim;
                var body = sim.Body;
                var w = sim.World;
                bool drinking = false;
                // The water check only runs for a living, free, awake body-vale buddy whose last
                // action is 8.
                if (sim.Alive && w != null && body != null && !w.Carried && !rv.Held && Organism.Body.IsBody(sim)
                    && sim.LastAction == 8 && !Organism.Mind.IsAsleep(sim))
                {
                    // The water edge and direction are re-read 4 times a second rather than every
                    // frame.
                    _bfAskT[i] -= dt;
                    if (_bfAskT[i] <= 0f)
                    {
                        _bfAskT[i] = 0.25f;
                        _bfAtWater[i] = AtWaterEdge(v, sim, body);
                        Vector3 dir;
                        if (_bfAtWater[i] && WaterDirOf(v, sim, body, out dir)) _bfDir[i] = dir;
                    }
                    // Drinking also needs a known direction, so a buddy by the water with no way
                    // found does not lean.
                    drinking = _bfAtWater[i] && _bfDir[i].sqrMagnitude > 1e-06f;
                }
                else
                {
                    _bfAskT[i] = 0f;
                    _bfAtWater[i] = false;
                }
                _bfK[i] += ((drinking ? 1f : 0f) - _bfK[i]) * ease;
                // Every change in the body's draught count is counted, but only one made while
                // drinking sets the sip pulse and a pond ripple.
                if (body != null && body.Drinks != _bfDrinks[i])
                {
                    _bfDrinks[i] = body.Drinks;
                    DraughtsSeen++;
                    if (drinking)
                    {
                        _bfSip[i] = 1f;
                        if (pond != null) pond.QueueDrink(rv.DrawnPos + _bfDir[i] * 0.9f, 1f);
                    }
                }
                _bfSip[i] *= Mathf.Exp(-dt * 2.2f);
                if (_bfK[i] > 0.01f)
                {
                    if (drinking) drinkers++;
                    // The lean swells up to 18% with a fresh sip and wobbles 4% with a per-buddy
                    // phase, capped at 1.
                    float k = Mathf.Min(1f, _bfK[i] * (0.82f + 0.18f * _bfSip[i] + 0.04f * Mathf.Sin(_t * 2.6f + i)));
                    Life.Drink(i, k, _bfDir[i]);
                    _bfRip[i] -= dt;
                    // While drinking, a small ripple is queued every 0.8 s.
                    if (drinking && _bfRip[i] <= 0f)
                    {
                        _bfRip[i] = 0.8f;
                        if (pond != null) pond.QueueDrink(rv.DrawnPos + _bfDir[i] * 0.9f, 0.4f);
                    }
                }
            }
            DrinkersNow = drinkers;
        }

        /// <summary>
        /// All eight drinking arrays are resized together so they share one length.
        /// </summary>
        void GrowBodySlots(int m)
        {
            Array.Resize(ref _bfWho, m);
            Array.Resize(ref _bfK, m);
            Array.Resize(ref _bfAskT, m);
            Array.Resize(ref _bfRip, m);
            Array.Resize(ref _bfSip, m);
            Array.Resize(ref _bfDir, m);
            Array.Resize(ref _bfAtWater, m);
            Array.Resize(ref _bfDrinks, m);
        }

        static bool AtWaterEdge(ValeShared v, Sim sim, BodyLife b)
        {
            var w = sim.World;
            // At the edge within one ground cell (Span/64) of a waterway, or within 1.6 of the
            // remembered water.
            double cell = v.Span / 64.0;
            if (Organism.Body.WaterWayU(v, w.X, w.Y) <= cell * 1.01) return true;
            return b.WaterOk && World2D.DistU(v.Span, w.X, w.Y, b.WaterX, b.WaterY) <= 1.6;
        }

        /// <summary>The way to the water: the remembered water, else the nearest wet ground, else the pond.</summary>
        static bool WaterDirOf(ValeShared v, Sim sim, BodyLife b, out Vector3 dir)
        {
            dir = Vector3.zero;
            var w = sim.World;
            double dx = 0, dy = 0;
            bool found = false;
            // The remembered water is used only within 6. The rings then probe 16 directions 22.5°
            // apart at radii (0.7, 1.6, 2.5, 3.4, 4.3)/Span, and the pond is the last resort.
            if (b.WaterOk && World2D.DistU(v.Span, w.X, w.Y, b.WaterX, b.WaterY) <= 6.0)
            {
                dx = b.WaterX - w.X;
                dy = b.WaterY - w.Y;
                found = dx * dx + dy * dy > 1e-12;
            }
            if (!found && v.Ground != null)
            {
                for (int ring = 0; ring < 5 && !found; ring++)
                {
                    double r = (0.7 + 0.9 * ring) / v.Span;
                    for (int k = 0; k < 16; k++)
                    {
                        double a = k * (Math.PI / 8);
                        double cx = Math.Cos(a), cy = Math.Sin(a);
                        if (Organism.Ground.WetAt(v, w.X + cx * r, w.Y + cy * r) == 1)
                        {
                            dx = cx; dy = cy; found = true;
                            break;
                        }
                    }
                }
            }
            if (!found)
            {
                PondState pond = v.Wilds != null ? v.Wilds.Pond : null;
                if (pond != null)
                {
                    dx = pond.X - w.X;
                    dy = pond.Y - w.Y;
                    found = dx * dx + dy * dy > 1e-12;
                }
            }
            if (!found) return false;
            // Vale y maps to Unity −z, and the length is normalised.
            dir = new Vector3((float)dx, 0f, (float)(-dy)).normalized;
            return true;
        }

        // ------------------------------------------------------------ contest summons

        public long ContestSummonsFired { get; private set; }
        public int LastContestSummonView { get; private set; } = -1;
        public int LastContestSummonSlot { get; private set; } = -1;
        public float LastContestSummonStrength { get; private set; }
        public bool LastContestSummonDefence { get; private set; }

        /// <summary>
        /// Offence summon strength by war slot: 3 is full, 1 is 0.8, 2 is 0.6, and any other slot
        /// is 0.35.
        /// </summary>
        public static float SummonStrengthOf(int slot)
        {
            switch (slot)
            {
                case 3: return 1f;
                case 2: return 0.6f;
                case 1: return 0.8f;
                default: return 0.35f;
            }
        }

        void ContestFx(float dt)
        {
            if (_cfOff) return;
            // Like the drinking cue, three throws in a row switch the contest summons off.
            try { ContestFxPass(); _cfFaults = 0; }
            catch (Exception e)
            {
                _cfFaults++;
                if (_cfFaults == 1) Debug.LogError("[EVO-VIEW] the contest summons threw: " + e);
                if (_cfFaults >= 3) { _cfOff = true; Debug.LogError("[EVO-VIEW] the contest summons are OFF (three throws in a row)"); }
            }
        }

        /// <summary>Read the contest feed's new turn events since the last frame.</summary>
        void ContestFxPass()
        {
            var v = _v;
            if (v == null) return;
            var feed = v.ContestFeed;
            // On a new vale the cursor jumps to the feed's current count, so old events are never
            // replayed.
            if (!ReferenceEquals(_cfVale, v))
            {
                _cfVale = v;
                _cfSeen = feed != null ? feed.Written : 0L;
                return;
            }
            if (feed == null) { _cfSeen = 0L; return; }
            long written = feed.Written;
            // A count that went backwards means a fresh feed, so it is read from the start.
            if (written < _cfSeen) _cfSeen = 0L;
            if (written == _cfSeen) return;
            // The feed is a 32-slot ring, so at most the last 32 events can be read. With 10 seen
            // and 50 written, events 18..49 are read.
            long from = Math.Max(_cfSeen, written - 32L);
            _cfSeen = written;
            for (long k = from; k < written; k++)
            {
                var ev = feed.Ring[(int)(k % 32L)];
                // Only kind 2 events are fired.
                if (ev != null && ev.Kind == 2) FireTurn(ev);
            }
        }

        void FireTurn(ContestEvent ev)
        {
            if (ev.Actor < 0 || ev.Actor > 1) return;
            // With a working move player, turns are queued for ContestShowPass. Otherwise the
            // actor's summon fires at once.
            if (Moves != null && !_mvOff) { CsEnqueue(ev); return; }
            string actorSeed = ev.Actor == 0 ? ev.ASeed : ev.BSeed;
            string otherSeed = ev.Actor == 0 ? ev.BSeed : ev.ASeed;
            int ai = RosterOf(actorSeed);
            if (ai < 0) return;
            int oi = RosterOf(otherSeed);
            var rv = _views[ai];
            if (rv == null || rv.R == null || rv.R.Sim == null || !rv.R.Sim.Alive) return;
            Vector3 toward = Vector3.zero;
            if (oi >= 0 && _views[oi] != null)
            {
                toward = _views[oi].Pos - rv.Pos;
                toward.y = 0f;
            }
            bool defence = ev.Slot == 4;
            // A defence slot always fires at 0.8, and offence takes its strength from the slot.
            float strength = defence ? 0.8f : SummonStrengthOf(ev.Slot);
            rv.Summon(defence ? SummonKind.Defence : SummonKind.Offence, strength, toward);
            ContestSummonsFired++;
            LastContestSummonView = ai;
            LastContestSummonSlot = ev.Slot;
            LastContestSummonStrength = strength;
            LastContestSummonDefence = defence;
        }

        bool ContestPairMid(int sel, out Vector3 at)
        {
            at = Vector3.zero;
            // The first contest holding the selected seed decides. If its partner is not in the
            // roster, the search stops with false.
            if (!FrameContestPair || _v == null || _v.Contests == null || sel < 0 || sel >= _views.Count) return false;
            string seed = _views[sel].R.Sim.GenomeSeed;
            for (int i = 0; i < _v.Contests.Count; i++)
            {
                var bout = _v.Contests[i];
                if (bout == null) continue;
                string other = string.Equals(bout.A, seed, StringComparison.Ordinal) ? bout.B
                             : string.Equals(bout.B, seed, StringComparison.Ordinal) ? bout.A : null;
                if (other == null) continue;
                int oi = RosterOf(other);
                if (oi < 0 || oi == sel || _views[oi] == null) return false;
                at = (_views[sel].DrawnPos + _views[oi].DrawnPos) * 0.5f + Vector3.up * 1.5f;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------ move player

        Live.IEvoMoves Moves { get { return ValeMoves.Impl as Live.IEvoMoves; } }

        public bool MovesRegistered { get { return Moves != null; } }
        public bool MovesOff { get { return _mvOff; } }

        public long FightMovesStarted
        {
            get { var mv = Moves; return mv == null ? 0L : mv.StartedCount; }
        }

        public long FightMovesFinished
        {
            get { var mv = Moves; return mv == null ? 0L : mv.FinishedCount; }
        }

        public long FightStrikes
        {
            get { var mv = Moves; return mv == null ? 0L : mv.StrikeCount; }
        }

        public string FightLastIdentity
        {
            get { var mv = Moves; return mv == null ? null : mv.LastIdentity; }
        }

        public long StrikeSummons { get { return _strikeSummons; } }

        float GroundAtV(Vector3 p)
        {
            // The ground height the move host samples, with 0 when there is no stage.
            if (_stage == null) return 0f;
            return _stage.GroundY(p.x, p.z);
        }

        void FightLogLine(string s)
        {
            if (FightLog) Debug.Log("[EVO-FIGHT] " + s);
        }

        void PlayOpen()
        {
            // Build calls this to reset the move state, queue and bench, and to hand the move host
            // the kit, tune, camera and ground lookup.
            _mvOff = false;
            _mvFaults = 0;
            _csHead = 0;
            _csCount = 0;
            _csLast = -99f;
            _psWho = null;
            _bnOn = false;
            Live.EvoMoveHost.Kit = _kit;
            Live.EvoMoveHost.Tune = _tune;
            Live.EvoMoveHost.Eye = _cam;
            Live.EvoMoveHost.Ground = GroundAtV;
            Live.EvoMoveHost.Prepared = false;
            _mvPrepTried = false;
            if (ValeMoves.Impl == null)
                Debug.Log("[EVO-FIGHT] no move player registered - the bodies play their own clips and the summons fire at once");
        }

        void PrepareNow()
        {
            // The player is prepared once per build, on the first PlayFx, and also gets the strike
            // hook so its strikes fire summons.
            if (_mvPrepTried) return;
            _mvPrepTried = true;
            var mv = ValeMoves.Impl;
            if (mv == null) return;
            try
            {
                mv.Prepare(_cam);
                Live.EvoMoveHost.Prepared = true;
                var evo = mv as Live.IEvoMoves;
                if (evo != null) evo.Strike = OnStrike;
                Debug.Log("[EVO-FIGHT] the move player is prepared for this vale (" + mv.GetType().Name + ")");
            }
            catch (Exception e) { MovesFailed("Prepare", e); }
        }

        void PlayClose()
        {
            // Stops the bench and every move, unhooks the strike callback and disposes the player,
            // then empties the contest queue and tussle flags.
            BenchClear();
            var mv = ValeMoves.Impl;
            if (mv != null)
            {
                try
                {
                    mv.StopAll();
                    var evo = mv as Live.IEvoMoves;
                    if (evo != null) evo.Strike = null;
                    mv.Dispose();
                }
                catch (Exception e)
                {
                    Debug.LogError("[EVO-FIGHT] the move player's close failed: " + e.GetType().Name + ": " + e.Message);
                }
            }
            Live.EvoMoveHost.Prepared = false;
            Live.EvoMoveHost.Ground = null;
            Live.EvoMoveHost.Eye = null;
            _csCount = 0;
            _csHead = 0;
            for (int i = 0; i < _csTuss.Length; i++) _csTuss[i] = false;
        }

        void MovesFailed(string what, Exception ex)
        {
            // Only the first failure is logged. The player stays off until the next PlayOpen.
            if (_mvOff) return;
            _mvOff = true;
            Debug.LogError("[EVO-FIGHT] THE MOVE PLAYER FAILED (" + what + ") and is off for this vale: "
                         + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
        }

        void PlayFx(float dt)
        {
            if (_mvOff) return;
            if (!_mvPrepTried) PrepareNow();
            try
            {
                // Order: the bench, then bout shows, then contest turns, then the player's own
                // tick, and the tick only after a successful Prepare.
                BenchFxPass(dt);
                BoutShows();
                ContestShowPass(dt);
                var mv = ValeMoves.Impl;
                if (mv != null && Live.EvoMoveHost.Prepared) mv.Tick(dt);
                _mvFaults = 0;
            }
            catch (Exception e)
            {
                _mvFaults++;
                if (_mvFaults == 1) Debug.LogError("[EVO-FIGHT] the fight pass threw: " + e);
                // The third throw in a row shuts the player off for this vale and stops all its
                // moves.
                if (_mvFaults >= 3)
                {
                    MovesFailed("pass", e);
                    var mv = ValeMoves.Impl;
                    if (mv != null) { try { mv.StopAll(); } catch (Exception) { } }
                }
            }
        }

        /// <summary>A strike lands: the striker conjures its summon toward the receiver.</summary>
        void OnStrike(ResidentView shower, ResidentView receiver, int slot, bool guardShow)
        {
            // Used both as the player's strike hook and as the fallback when a move does not play.
            // A guard show or slot 4 fires the defence summon at 0.8.
            if (shower == null) return;
            Vector3 toward = Vector3.zero;
            if (receiver != null)
            {
                toward = receiver.Pos - shower.Pos;
                toward.y = 0f;
            }
            bool defence = guardShow || slot == 4;
            float strength = defence ? 0.8f : SummonStrengthOf(slot);
            shower.Summon(defence ? SummonKind.Defence : SummonKind.Offence, strength, toward);
            _strikeSummons++;
            ContestSummonsFired++;
            LastContestSummonSlot = slot;
            LastContestSummonStrength = strength;
            LastContestSummonDefence = defence;
            // Only roster views are searched, so a bench ghost's strike leaves the last summon
            // view unchanged.
            for (int i = 0; i < _views.Count; i++)
                if (ReferenceEquals(_views[i], shower)) { LastContestSummonView = i; break; }
            FightLogLine("  strike: " + (shower.R.Shown ?? "?") + " conjures its " + (defence ? "defence" : "offence")
                       + " summon (" + FormGenes.FORM_NAMES[Mathf.Clamp(shower.AuraForm, 0, 7)]
                       + ", strength " + strength.ToString("0.00", Invariant) + ")");
        }

        /// <summary>A bout round a buddy shows for the first time starts its move.</summary>
        void BoutShows()
        {
            var mv = ValeMoves.Impl;
            if (mv == null) return;
            int n = _views.Count;
            // The arrays grow to twice the roster (at least 16) and keep existing entries.
            if (_psWho == null || _psWho.Length < n)
            {
                int size = Math.Max(16, n * 2);
                var who = new ResidentView[size];
                var bouts = new long[size];
                var rounds = new long[size];
                if (_psWho != null)
                {
                    Array.Copy(_psWho, who, _psWho.Length);
                    Array.Copy(_psBout, bouts, _psBout.Length);
                    Array.Copy(_psRound, rounds, _psRound.Length);
                }
                _psWho = who;
                _psBout = bouts;
                _psRound = rounds;
            }
            for (int i = 0; i < n; i++)
            {
                var rv = _views[i];
                if (rv == null || rv.R == null || rv.R.Sim == null) continue;
                var sim = rv.R.Sim;
                BoutView bout = default(BoutView);
                bool has = sim.Alive && Organism.Reports.BoutOf(sim, out bout);
                // A view new to its slot only records where its bout stands, so a show already
                // running is not started again.
                if (!ReferenceEquals(_psWho[i], rv))
                {
                    _psWho[i] = rv;
                    _psBout[i] = has ? bout.BoutRound : -1L;
                    _psRound[i] = has ? bout.ShowRound : -1L;
                }
                else if (!has)
                {
                    _psBout[i] = -1L;
                    _psRound[i] = -1L;
                }
                else
                {
                    // A move starts when this buddy owns the show and the bout round or show round
                    // changed since the last start.
                    if (bout.ShowMine && bout.ShowRound >= 0L && (bout.BoutRound != _psBout[i] || bout.ShowRound != _psRound[i]))
                    {
                        _psBout[i] = bout.BoutRound;
                        _psRound[i] = bout.ShowRound;
                        StartShow(i, rv, bout, mv);
                        continue;
                    }
                    _psBout[i] = bout.BoutRound;
                    // Without a start, the bout round is tracked. The show round is only cleared
                    // when the bout has none.
                    if (bout.ShowRound < 0L) _psRound[i] = bout.ShowRound;
                }
            }
        }

        void StartShow(int i, ResidentView v, BoutView b, IValeMoves mv)
        {
            // The partner must still hold the same sim in the roster, neither body may be held,
            // and at least one of the two must be on screen.
            if (b.Partner < 0 || b.Partner >= _views.Count || b.Partner == i || _mvOff) return;
            var partner = _views[b.Partner];
            if (!ReferenceEquals(_v.Residents[b.Partner], partner.R.Sim) || v.Held || partner.Held) return;
            if (!OnScreenView(v) && !OnScreenView(partner)) return;
            int detail = FightDetailFor(v, partner);
            bool played;
            try { played = mv.Play(v, partner, b.ShowSlot, b.React, detail); }
            catch (Exception e) { MovesFailed("Play", e); return; }
            if (played)
            {
                v.ShowMovesRound = b.ShowRound;
                partner.ShowMovesRound = b.ShowRound;
            }
            FightLogLine("play-show " + (v.R.Shown ?? "?") + " -> " + (partner.R.Shown ?? "?") + " slot " + b.ShowSlot
                       + " react " + b.React + " detail " + detail + " moves " + played
                       + (played ? " [" + FightLastIdentity + "]" : ""));
        }

        /// <summary>How much of a move to play: none at fast speed, full near the orbit centre.</summary>
        int FightDetailFor(ResidentView a, ResidentView b)
        {
            // At sim speeds above 1.5 the detail is 0. Otherwise it is 2 when the pair's midpoint
            // is within 18 units of the orbit target on the ground plane (324 = 18²), else 1.
            if (_speed > 1.5) return 0;
            Vector3 mid = (a.Pos + b.Pos) * 0.5f;
            mid.y = _orbit.Target.y;
            return (mid - _orbit.Target).sqrMagnitude < 324f ? 2 : 1;
        }

        bool OnScreenView(ResidentView v)
        {
            // Allows 15% past each screen edge. Without a camera everything counts as on screen.
            if (_cam == null) return true;
            Vector3 p = _cam.WorldToViewportPoint(v.Head);
            return p.z > 0f && p.x > -0.15f && p.x < 1.15f && p.y > -0.15f && p.y < 1.15f;
        }

        // ------------------------------------------------------------ contest shows

        public long ContestTurnsShed { get; private set; }
        public long ContestTurnsQueued { get; private set; }
        public long ContestTurnsPlayed { get; private set; }

        /// <summary>
        /// Slot 4 (guard) gets 0. No damage gives 3 if the receiver guarded, else 2. For slots 1
        /// and up, a hit of at least a fifth of max HP gives 1: 20 of 100 gives 1, 19 gives 0. Slot
        /// 0 always gives 0.
        /// </summary>
        public static int ReactOf(int slot, int damage, bool receiverGuarding, int maxHp)
        {
            if (slot == 4) return 0;
            if (damage <= 0) return receiverGuarding ? 3 : 2;
            return slot >= 1 && maxHp > 0 && damage * 5 >= maxHp ? 1 : 0;
        }

        void CsEnqueue(ContestEvent ev)
        {
            string actorSeed = ev.Actor == 0 ? ev.ASeed : ev.BSeed;
            // Turns whose actor is not in the roster are dropped.
            var actor = RosterOfView(actorSeed);
            if (actor == null) return;
            ContestBout bout = null;
            if (_v.Contests != null)
            {
                for (int i = 0; i < _v.Contests.Count; i++)
                {
                    var c = _v.Contests[i];
                    if (c != null && string.Equals(c.A, ev.ASeed, StringComparison.Ordinal) && string.Equals(c.B, ev.BSeed, StringComparison.Ordinal))
                    { bout = c; break; }
                }
            }
            // The war entity comes from the matching contest (same A and B seeds), else from the
            // actor view's own war read.
            Pixels.Entity war = bout != null ? (ev.Actor == 0 ? bout.EA : bout.EB) : null;
            if (war == null) war = actor.EvoWar;
            bool guarding = false;
            // The max HP and guard state belong to the receiving side.
            int maxHp = ev.Actor == 0 ? ev.MaxHpB : ev.MaxHpA;
            if (bout != null && bout.Battle != null && bout.Battle.Participants != null)
                guarding = bout.Battle.Participants[1 - ev.Actor].Guarding;
            // A full queue sheds its oldest turn to make room.
            if (_csCount == CS_Q)
            {
                _csHead = (_csHead + 1) % CS_Q;
                _csCount--;
                ContestTurnsShed++;
            }
            int at = (_csHead + _csCount) % CS_Q;
            _csQ[at] = new CsTurn
            {
                Actor = ev.Actor,
                Slot = ev.Slot,
                Damage = ev.Damage,
                React = ReactOf(ev.Slot, ev.Damage, guarding, maxHp),
                ASeed = ev.ASeed,
                BSeed = ev.BSeed,
                Move = ev.Move,
                War = war,
                Turn = ev.Turn
            };
            _csCount++;
            ContestTurnsQueued++;
        }

        ResidentView RosterOfView(string seed)
        {
            int i = RosterOf(seed);
            if (i < 0 || i >= _views.Count) return null;
            return _views[i];
        }

        void ContestShowPass(float dt)
        {
            var v = _v;
            // Only FORM vales show contests. The stance and status passes run every frame, even
            // when no turn is queued.
            if (v == null || !v.FormVale) return;
            ContestStagePass(dt);
            ContestStatusPass();
            if (_csCount == 0) return;
            var mv = Moves;
            float now = Time.unscaledTime;
            CsTurn turn = _csQ[_csHead];
            var a = RosterOfView(turn.Actor == 0 ? turn.ASeed : turn.BSeed);
            var b = RosterOfView(turn.Actor == 0 ? turn.BSeed : turn.ASeed);
            // A turn whose buddies left the roster, or whose actor died, is discarded.
            if (a == null || b == null || a.R.Sim == null || !a.R.Sim.Alive)
            {
                _csHead = (_csHead + 1) % CS_Q;
                _csCount--;
                return;
            }
            // The head turn waits for both bodies to be free of moves and for CS_GAP since the
            // last turn.
            if (mv != null && (mv.Busy(a) || mv.Busy(b))) return;
            if (now - _csLast < CS_GAP) return;
            _csHead = (_csHead + 1) % CS_Q;
            _csCount--;
            _csLast = now;
            PlayTurn(mv, a, b, turn.Slot, turn.Damage, turn.React, turn.War, turn.Move, turn.Turn, FightDetailFor(a, b));
            ContestTurnsPlayed++;
        }

        void PlayTurn(Live.IEvoMoves mv, ResidentView a, ResidentView b, int slot, int damage, int react,
                      Pixels.Entity war, string label, int turn, int detail)
        {
            // A negative slot or slot 4 is shown as a guard.
            bool guard = slot < 0 || slot == 4;
            int s = guard ? 4 : slot;
            bool played = false;
            if (mv != null && !_mvOff)
            {
                try { played = mv.PlayWar(a, b, s, war, react, detail, true); }
                catch (Exception e) { MovesFailed("PlayWar", e); }
            }
            if (!played) OnStrike(a, b, s, guard);
            FightLogLine("turn " + turn + " " + (a.R.Shown ?? "?") + " " + (label ?? "?") + (guard ? " (guard)" : " -" + damage)
                       + " -> " + (b.R.Shown ?? "?") + " | move " + (played ? FightLastIdentity : "(none)")
                       + " | detail " + (played ? mv.LastDetail : -1)
                       + " | react " + (guard ? "-" : BoutReact.NAMES[Mathf.Clamp(react, 0, 3)]) + " | summon at the strike");
        }

        /// <summary>The contest pairs' stances by phase: the approach, the squaring up, the tussle, the match.</summary>
        void ContestStagePass(float dt)
        {
            // Phases 0..3 set stance offset, weight, puff and summon stir per pair. Unknown phases
            // are skipped. Only phase 2 marks the pair as tussling.
            int n = _views.Count;
            if (_csTuss.Length < n)
            {
                int size = Math.Max(16, n * 2);
                Array.Resize(ref _csTuss, size);
                Array.Resize(ref _csStat, size);
            }
            bool[] now = _csTussNow;
            if (now == null || now.Length < _csTuss.Length) now = _csTussNow = new bool[_csTuss.Length];
            for (int i = 0; i < now.Length; i++) now[i] = false;
            var bouts = _v.Contests;
            if (bouts != null)
            {
                for (int k = 0; k < bouts.Count; k++)
                {
                    var bout = bouts[k];
                    if (bout == null) continue;
                    int ia = RosterOf(bout.A);
                    int ib = RosterOf(bout.B);
                    if (ia < 0 || ib < 0 || ia == ib) continue;
                    var a = _views[ia];
                    var b = _views[ib];
                    Vector3 d = b.DrawnPos - a.DrawnPos;
                    d.y = 0f;
                    float dist = d.magnitude;
                    if (dist < 0.001f) continue;
                    Vector3 dir = d / dist;
                    float offset, weight, puff, stir;
                    switch (bout.Phase)
                    {
                        case 0: offset = -6f; weight = 1f; puff = 1f; stir = 0.7f; break;
                        case 1: offset = -2f; weight = 0.9f; puff = 0.5f; stir = 0.4f; break;
                        case 2: offset = 5f; weight = 0.7f; puff = 0f; stir = 0f; break;
                        case 3: offset = 0f; weight = 1f; puff = 0f; stir = 0f; break;
                        default: continue;
                    }
                    if (Life != null)
                    {
                        Life.Stance(ia, dir, weight, offset);
                        Life.Stance(ib, -dir, weight, offset);
                    }
                    if (puff > 0f) { Puff(a, puff); Puff(b, puff); }
                    if (stir > 0f)
                    {
                        if (a.SummonView != null) a.SummonView.Stir(stir);
                        if (b.SummonView != null) b.SummonView.Stir(stir);
                    }
                    if (bout.Phase == 2)
                    {
                        now[ia] = now[ib] = true;
                        // The lead alternates with the parity of the tussle count: even means A
                        // leads.
                        bool aLeads = (bout.Tussles & 1) == 0;
                        a.ContestTussle = b.ContestTussle = true;
                        a.ContestLeads = aLeads;
                        b.ContestLeads = !aLeads;
                        a.ContestBoutRound = b.ContestBoutRound = bout.R0;
                        a.ContestDist = b.ContestDist = dist;
                    }
                }
            }
            // Views that were tussling last frame but are not now have the tussle flag cleared.
            for (int i = 0; i < n && i < _csTuss.Length; i++)
            {
                if (_csTuss[i] && !now[i]) _views[i].ContestTussle = false;
                _csTuss[i] = now[i];
            }
        }

        static void Puff(ResidentView v, float k)
        {
            if (v == null || v.Puppet || v.Actor == null) return;
            Transform t = v.ActRoot;
            if (t == null) return;
            // Scales the actor root by 1 + 0.07k across and 1 + 0.03k in height. At phase 0 (k =
            // 1) that is ×1.07 and ×1.03, and puppets or views without an actor are skipped.
            float wide = 1f + 0.07f * k;
            float tall = 1f + 0.03f * k;
            t.localScale = new Vector3(t.localScale.x * wide, t.localScale.y * tall, t.localScale.z * wide);
        }

        /// <summary>The status looks of buddies in a running match; cleared when they leave it.</summary>
        void ContestStatusPass()
        {
            int n = _views.Count;
            if (_csStat.Length < n) Array.Resize(ref _csStat, Math.Max(16, n * 2));
            bool[] seen = _csSeenNow;
            if (seen == null || seen.Length < _csStat.Length) seen = _csSeenNow = new bool[_csStat.Length];
            for (int i = 0; i < seen.Length; i++) seen[i] = false;
            var bouts = _v.Contests;
            if (bouts != null)
            {
                for (int k = 0; k < bouts.Count; k++)
                {
                    var bout = bouts[k];
                    // Only contests in phase 3 with a battle set status looks. A view's status is
                    // set only when its code changes.
                    if (bout == null || bout.Battle == null || bout.Phase != 3 || bout.Battle.Participants == null) continue;
                    for (int side = 0; side < 2; side++)
                    {
                        int i = RosterOf(side == 0 ? bout.A : bout.B);
                        if (i < 0 || i >= seen.Length) continue;
                        int code = StatusCodeOf(bout.Battle.Participants[side]);
                        seen[i] = true;
                        if (code != _csStat[i])
                        {
                            _csStat[i] = code;
                            _views[i].SetStatus(code, 1f);
                        }
                    }
                }
            }
            // Views not in any running match have a shown status cleared to 0.
            for (int i = 0; i < n && i < _csStat.Length; i++)
            {
                if (!seen[i] && _csStat[i] != 0)
                {
                    _csStat[i] = 0;
                    _views[i].SetStatus(0, 0f);
                }
            }
        }

        /// <summary>The status a participant shows: burn first, then freeze, shock, poison, stun.</summary>
        public static int StatusCodeOf(Pixels.Participant p)
        {
            if (p == null || p.Statuses == null) return 0;
            int code = 0;
            for (int i = 0; i < p.Statuses.Count; i++)
            {
                string kind = p.Statuses[i].Kind;
                if (kind == "burn") return 1;
                if (kind == "freeze") code = 2;
                else if (kind == "shock" && code != 2) code = 3;
                else if (kind == "poison" && code == 0) code = 4;
                else if (kind == "stun" && code == 0) code = 5;
            }
            return code;
        }

        // ------------------------------------------------------------ grooming

        public int GroomersNow { get; private set; }

        public long GroomFramesDrawn
        {
            get { return Life == null ? 0L : Life.GroomFrames; }
        }

        public bool IsGroomingView(int i)
        {
            // Counts as grooming once the eased lean passes 0.3.
            return i >= 0 && i < _gmK.Length && i < _views.Count && _gmK[i] > 0.3f;
        }

        public float GroomLeanOf(int i)
        {
            if (i < 0 || i >= _gmK.Length || i >= _views.Count) return 0f;
            return _gmK[i];
        }

        public int GroomPartnerView(int i)
        {
            if (i < 0 || i >= _gmK.Length || i >= _views.Count || !(_gmK[i] > 0.01f)) return -1;
            return _gmPart[i];
        }

        void GroomFx(float dt)
        {
            if (_gmOff) return;
            // Like the other cues, three throws in a row switch grooming off.
            try { GroomFxPass(dt); _gmFaults = 0; }
            catch (Exception e)
            {
                _gmFaults++;
                if (_gmFaults == 1) Debug.LogError("[EVO-VIEW] the groom cue threw: " + e);
                if (_gmFaults >= 3) { _gmOff = true; Debug.LogError("[EVO-VIEW] the groom cue is OFF (three throws in a row)"); }
            }
        }

        void GroomFxPass(float dt)
        {
            var v = _v;
            if (v == null || !v.Vivarium || Life == null) { GroomersNow = 0; return; }
            int n = _views.Count;
            if (n > _gmK.Length) GrowGroomSlots(Math.Max(n, _gmK.Length * 2));
            int groomers = 0;
            // The first loop resets every changed slot, so a partner's hash is ready before the
            // second loop reads it.
            for (int i = 0; i < n; i++)
            {
                var rv = _views[i];
                if (rv != null && rv.R != null && rv.R.Sim != null && !ReferenceEquals(_gmWho[i], rv))
                {
                    _gmWho[i] = rv;
                    _gmK[i] = 0f;
                    _gmHold[i] = 0f;
                    _gmPart[i] = -1;
                    _gmH[i] = LifeHash.Of(rv.R.Sim.GenomeSeed);
                }
            }
            for (int i = 0; i < n; i++)
            {
                var rv = _views[i];
                if (rv == null || rv.R == null || rv.R.Sim == null) continue;
                var sim = rv.R.Sim;
                var w = sim.World;
                int with = sim.GroomWith;
                // A partner counts only if it is another living roster buddy whose seed matches
                // the groom seed, while this buddy is free, awake and its last action is 9.
                if (sim.Alive && w != null && !w.Carried && !rv.Held && with >= 0 && with < n && with != i
                    && sim.LastAction == 9 && !Organism.Mind.IsAsleep(sim)
                    && _views[with] != null && _views[with].R != null && _views[with].R.Sim != null && _views[with].R.Sim.Alive
                    && string.Equals(_views[with].R.Sim.GenomeSeed, sim.GroomSeed, StringComparison.Ordinal))
                {
                    _gmHold[i] = GROOM_HOLD_S;
                    _gmPart[i] = with;
                }
                else _gmHold[i] -= dt;
                bool on = _gmHold[i] > 0f && _gmPart[i] >= 0 && _gmPart[i] < n;
                // The lean eases in at rate 4.5 and out at rate 3.2, so it fades a little slower
                // than it rises.
                _gmK[i] += ((on ? 1f : 0f) - _gmK[i]) * (1f - Mathf.Exp(-dt * (on ? 4.5f : 3.2f)));
                if (_gmK[i] > 0.01f && _gmPart[i] >= 0 && _gmPart[i] < n)
                {
                    groomers++;
                    // Multiplication binds tighter than XOR, so only the partner's hash is
                    // multiplied before mixing, and the two orders give different values.
                    ulong pairHash = _gmH[i] ^ _gmH[_gmPart[i]] * 11400714819323198485ul;
                    Life.Groom(i, _gmPart[i], _gmK[i], rv.R.T != null ? rv.R.T.hue : 200, pairHash);
                }
            }
            GroomersNow = groomers;
        }

        bool GroomPairMid(int sel, out Vector3 at)
        {
            at = Vector3.zero;
            // The selection's own partner is used if its lean passes 0.15. Otherwise it is the
            // first buddy grooming the selection.
            if (!FrameGroomPair || sel < 0 || sel >= _views.Count || sel >= _gmK.Length) return false;
            int other = -1;
            if (_gmK[sel] > 0.15f && _gmPart[sel] >= 0 && _gmPart[sel] < _views.Count) other = _gmPart[sel];
            else
            {
                for (int i = 0; i < _views.Count && i < _gmK.Length; i++)
                    if (i != sel && _gmK[i] > 0.15f && _gmPart[i] == sel) { other = i; break; }
            }
            if (other < 0 || _views[other] == null) return false;
            at = (_views[sel].DrawnPos + _views[other].DrawnPos) * 0.5f + Vector3.up * 1.5f;
            return true;
        }

        void GrowGroomSlots(int m)
        {
            Array.Resize(ref _gmWho, m);
            Array.Resize(ref _gmK, m);
            Array.Resize(ref _gmHold, m);
            Array.Resize(ref _gmPart, m);
            Array.Resize(ref _gmH, m);
        }

        // ------------------------------------------------------------ illness

        public int SickDrawn
        {
            get { return Life == null ? 0 : Life.IllNow; }
        }

        void IllnessFx(float dt)
        {
            if (_ilOff) return;
            try { IllnessPass(dt); _ilFaults = 0; }
            catch (Exception e)
            {
                _ilFaults++;
                if (_ilFaults == 1) Debug.LogError("[EVO-VIEW] the illness look threw: " + e);
                if (_ilFaults >= 3) { _ilOff = true; Debug.LogError("[EVO-VIEW] the illness look is OFF (three throws in a row)"); }
            }
        }

        void IllnessPass(float dt)
        {
            var v = _v;
            // Runs only in body vales of a vivarium.
            if (v == null || !v.Vivarium || !v.BodyVale || Life == null) return;
            int n = _views.Count;
            if (n > _ilLvl.Length) GrowIllSlots(Math.Max(n, _ilLvl.Length * 2));
            float ease = 1f - Mathf.Exp(-dt * 3f);
            for (int i = 0; i < n; i++)
            {
                var rv = _views[i];
                if (rv == null || rv.R == null || rv.R.Sim == null) continue;
                if (!ReferenceEquals(_ilWho[i], rv))
                {
                    _ilWho[i] = rv;
                    _ilAsk[i] = 0f;
                    _ilLvl[i] = _ilFev[i] = _ilTir[i] = 0f;
                    _ilTL[i] = _ilTF[i] = _ilTT[i] = 0f;
                    _ilPat[i] = 0ul;
                    _ilHue[i] = 200f;
                }
                var sim = rv.R.Sim;
                var immune = Organism.Immune.Of(sim);
                if (immune == null || !sim.Alive)
                {
                    // Dead or immune-less buddies aim every look at 0, so the shown look eases
                    // out.
                    _ilTL[i] = _ilTF[i] = _ilTT[i] = 0f;
                }
                else
                {
                    _ilAsk[i] -= dt;
                    if (_ilAsk[i] <= 0f)
                    {
                        // The reads are staggered a little by slot (0.25 to 0.289 s), so not every
                        // buddy reads in the same frame.
                        _ilAsk[i] = 0.25f + (i & 3) * 0.013f;
                        float signal = immune.Signal;
                        // For example, signal 104 gives level (104−4)/200 = 0.5 and tiredness
                        // 104/255·1.3 ≈ 0.53. A set point of 134 gives fever (134−128)/12 = 0.5.
                        _ilTL[i] = Mathf.Clamp01((signal - 4f) / 200f);
                        _ilTT[i] = Mathf.Clamp01(signal / 255f * 1.3f);
                        _ilTF[i] = Mathf.Clamp01((float)(Organism.Immune.SetPoint(sim) - 128.0) / 12f);
                        // The pattern and hue come from the infection with the highest load. With
                        // no infection they keep their last values.
                        Infection worst = null;
                        for (int k = 0; k < immune.Inf.Length; k++)
                        {
                            var inf = immune.Inf[k];
                            if (inf != null && (worst == null || inf.Load > worst.Load)) worst = inf;
                        }
                        if (worst != null)
                        {
                            _ilPat[i] = StrainLook.Pattern(worst.G);
                            _ilHue[i] = StrainLook.HueDeg(worst.G);
                        }
                    }
                }
                _ilLvl[i] += (_ilTL[i] - _ilLvl[i]) * ease;
                _ilFev[i] += (_ilTF[i] - _ilFev[i]) * ease;
                _ilTir[i] += (_ilTT[i] - _ilTir[i]) * ease;
                // Life only gets a buddy whose look passes 0.02 on any channel.
                if (_ilLvl[i] > 0.02f || _ilFev[i] > 0.02f || _ilTir[i] > 0.02f)
                    Life.Ill(i, _ilLvl[i], _ilFev[i], _ilTir[i], _ilPat[i], _ilHue[i]);
            }
        }

        void GrowIllSlots(int m)
        {
            Array.Resize(ref _ilWho, m);
            Array.Resize(ref _ilAsk, m);
            Array.Resize(ref _ilLvl, m);
            Array.Resize(ref _ilFev, m);
            Array.Resize(ref _ilTir, m);
            Array.Resize(ref _ilHue, m);
            Array.Resize(ref _ilTL, m);
            Array.Resize(ref _ilTF, m);
            Array.Resize(ref _ilTT, m);
            Array.Resize(ref _ilPat, m);
        }

        // ------------------------------------------------------------ types

        sealed class Seen
        {
            public Sim Of;
            public int Lessons;
            public int Talks;
            public int Words;
            public int SeenN;
            public int Disc;
            public long PendRound;
            public float PendT;
            public long Ask = -1;
            public int PendTo = -1;
        }

        /// <summary>
        /// One queued contest turn: the actor side, the war slot, the damage, the chosen reaction,
        /// both seeds, the move label, the actor's war entity and the turn number.
        /// </summary>
        struct CsTurn
        {
            public int Actor;
            public int Slot;
            public int Damage;
            public int React;
            public string ASeed;
            public string BSeed;
            public string Move;
            public Pixels.Entity War;
            public int Turn;
        }

        /// <summary>
        /// None is idle. Down is a left press not yet moved. Orbit is a left drag. Pan is a right,
        /// middle or shift drag.
        /// </summary>
        enum Gest { None, Down, Orbit, Pan }
    }
}
