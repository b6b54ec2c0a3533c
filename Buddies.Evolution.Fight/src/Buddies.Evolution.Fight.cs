/*
 * Plays short two-resident fight moves in the vale. `Play` or `PlayWar` takes one of `MAXRUNS`
 * reusable run records and gets or builds a puppet body for each resident. `Tick` then moves each
 * run through its lead, charge, release, dodge, impact and strike moments, then a run and an eased
 * out phase. Detail is chosen per run: `BODY` drives only the puppets, `LIGHT` adds a small effect
 * burst at impact, and `FULL` (one run at a time) also drives a `MoveFx` on twin fighter views
 * with lighting, a guard globe and sounds. `Register` installs the single instance as
 * `ValeMoves.Impl` before scene load, and `Prepare` must build the effects hub before any run gets
 * more than `BODY` detail. Every effect call pushes the run's width and scales onto the static
 * `FxScale` and restores the width afterwards.
 */
namespace Buddies.Evolution.Fight
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using UnityEngine;
    using Buddies.Arena;
    using Buddies.Arena.Fx;
    using Buddies.Arena.Fighters;
    using Buddies.Arena.Kit;
    using Buddies.Arena.Moves;
    using Buddies.Arena.ValePlay;
    using Buddies.Body;
    using Buddies.Evolution.Pixels;
    using Buddies.Evolution.View.Form;
    using Buddies.Evolution.View.Live;
    using Buddies.Scan;
    using P3 = UnityEngine.Vector3;
    using Debug = UnityEngine.Debug;
    using IValeMoves = Buddies.Habitat.Live.IValeMoves;
    using ValeMoves = Buddies.Habitat.Live.ValeMoves;
    using ResidentView = Buddies.Habitat.Live.ResidentView;

    public sealed class EvoMovePlayer : IEvoMoves, IValeMoves
    {
        /// <summary>
        /// Indexed by the slot constants `S_BASIC` to `S_GUARD`, so the order must match them;
        /// `PlayCore` stores the entry as the run's slot name, which also picks the move and the
        /// clip.
        /// </summary>
        private static readonly string[] SlotName = new string[]
            { "basic", "heavy", "tactical", "ultimate", "guard" };
        /// <summary>
        /// Parallel to `SlotName` and indexed the same way; played by `Start` for `FULL` runs only.
        /// </summary>
        private static readonly string[] SlotSound = new string[]
            { "move_basic", "move_heavy", "move_tactic", "move_ult", "guard" };
        private static readonly float[] SlotGain = new float[]
            { 0.8f, 0.8f, 0.8f, 1.0f, 0.8f };
        /// <summary>
        /// Holds every name `Sound` is called with (the slot sounds plus the hit, swish and block
        /// sounds), so `PrewarmSounds` covers all of them.
        /// </summary>
        private static readonly string[] SfxNames = new string[]
        {
            "move_basic", "move_heavy", "move_tactic", "move_ult", "guard",
            "hit", "swish", "block",
        };

        /// <summary>
        /// Starts far in the past, so the first `RefreshTier` after `Prepare` is not held back by
        /// its four-second gap; `PrepareCore` stamps it anyway.
        /// </summary>
        private float _tierT = -99f;
        /// <summary>
        /// Effect width: 2.2 times the preset's `fxScale` once `EnsureData` runs. `_hubW` is the
        /// width used while ticking the hub and follows the latest `FULL` run.
        /// </summary>
        private float _baseW = 2.2f;
        private float _hubW = 2.2f;
        /// <summary>
        /// Side 0 is the shower and side 1 the receiver of the current `FULL` run. `_lit` holds
        /// their twins and is the same array handed to `Fx2.Fighters`; `_litEvo` holds the puppets
        /// whose figures mirror the twins' light.
        /// </summary>
        private readonly Arena.Fighters.FighterView[] _lit = new Arena.Fighters.FighterView[2];
        private readonly EvoFighterView[] _litEvo = new EvoFighterView[2];
        /// <summary>
        /// Run records are created lazily by `PlayCore` and reused, never removed, so every field
        /// is reset on each new play.
        /// </summary>
        private readonly PlayRun[] _runs = new PlayRun[MAXRUNS];
        /// <summary>
        /// One puppet per resident. `PurgeBodies` removes dead entries once it reaches 16, and
        /// `TrimTwins` limits how many carry a twin.
        /// </summary>
        private readonly Dictionary<ResidentView, PuppetBody> _bodies =
            new Dictionary<ResidentView, PuppetBody>(16);
        /// <summary>
        /// Reused by `FindLitMat`, so a renderer search allocates no new list.
        /// </summary>
        private readonly List<Renderer> _rtmp = new List<Renderer>(256);
        private static readonly int IdFxLitCol = Shader.PropertyToID("_FxLitCol");

        private static readonly int IdFxLitDir = Shader.PropertyToID("_FxLitDir");

        const int MAXRUNS = 4;

        /// <summary>
        /// Selectors for `MoveCall`; any value not listed there falls to `Tick`.
        /// </summary>
        const int CallBegin = 0;

        const int CallCharge = 1;

        const int CallRelease = 2;

        const int CallImpact = 3;

        const int CallTick = 4;

        /// <summary>
        /// A run stays in `ST_RUN` until its time reaches `EndAt`, then fades its puppet weight out
        /// in `ST_OUT` for 0.32 s before `Finish`.
        /// </summary>
        const int ST_RUN = 1;

        const int ST_OUT = 2;

        /// <summary>
        /// Length in seconds of a guard show's run phase before it fades out.
        /// </summary>
        const float GUARD_SHOW_S = 1.5f;

        /// <summary>
        /// Lower bound on the reach passed to both puppets. The same value also serves as the flop
        /// hurt clip's speed and the hit sound's gain.
        /// </summary>
        const float MIN_REACH = 0.8f;

        /// <summary>
        /// When a clip has no release cue, the strike is reported this many seconds before impact,
        /// but never before charge.
        /// </summary>
        const float STRIKE_LEAD = 0.18f;

        /// <summary>
        /// `TrimTwins` keeps the number of bodies with twins below this before creating a new twin,
        /// unless the twin-bearing bodies are busy.
        /// </summary>
        const int MAX_TWINS = 6;

        /// <summary>
        /// Slot numbers accepted by `Play`; any other value makes the play return false.
        /// </summary>
        public const int S_BASIC = 0;

        public const int S_HEAVY = 1;

        public const int S_TACTICAL = 2;

        public const int S_ULTIMATE = 3;

        public const int S_GUARD = 4;

        /// <summary>
        /// Reactions of the receiver; an out-of-range value is treated as `R_TUMBLE`.
        /// </summary>
        public const int R_TUMBLE = 0;

        public const int R_FLOP = 1;

        public const int R_DODGE = 2;

        public const int R_GUARD = 3;

        /// <summary>
        /// Detail levels; the requested value is clamped into this range, then lowered further by
        /// `ReduceMotion`, a missing hub, another `FULL` run or a failed twin.
        /// </summary>
        public const int BODY = 0;

        public const int LIGHT = 1;

        public const int FULL = 2;

        /// <summary>
        /// Once set it stays set, because `PrepareCore` only ORs the stored preference into it;
        /// while set, every play runs at `BODY` detail.
        /// </summary>
        public static bool ReduceMotion;

        /// <summary>
        /// Runs before the first scene loads, so `ValeMoves.Impl` points at this player before any
        /// resident can ask for a move.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() { Ensure(); }

        /// <summary>
        /// Returns the installed instance when `Impl` already is one; otherwise a new player
        /// replaces whatever `Impl` held.
        /// </summary>
        public static EvoMovePlayer Ensure()
        {
            var cur = ValeMoves.Impl as EvoMovePlayer;
            if (cur != null)
                return cur;
            cur = new EvoMovePlayer();
            ValeMoves.Impl = cur;
            return cur;
        }

        GameObject _root;
        FxKit _fx;
        Fx2 _x2;
        Camera _eye;
        MoveTune _moves;
        BuddyTuneFile _tune;
        BuddyTuneFile _twinTune;
        /// <summary>
        /// `_ready` is set only at the end of a full `PrepareCore`; `_dataReady` is set by
        /// `EnsureData`; `_litWarm` records whether a `FULL` run has started since the last
        /// `Prepare` or `Dispose`.
        /// </summary>
        bool _ready;
        bool _dataReady;
        bool _litWarm;
        int _tier;
        /// <summary>
        /// Seconds the hub keeps ticking after the last detailed run, so leftover effects can play
        /// out.
        /// </summary>
        float _hubT;
        int _nRuns;
        Transform _twinRoot;
        /// <summary>
        /// Key of the last logged fault; `Fault` skips the log when the same key repeats.
        /// </summary>
        string _lastFault;

        public Fx2 Hub { get { return _x2; } }

        public int ActiveRuns { get { return _nRuns; } }

        public bool Ready { get { return _ready; } }

        /// <summary>
        /// Counters that only grow: a started run adds one, a finished run one, an impact one and a
        /// strike moment one.
        /// </summary>
        public long StartedCount { get; private set; }

        public long FinishedCount { get; private set; }

        public long ImpactCount { get; private set; }

        public long StrikeCount { get; private set; }

        public string LastIdentity { get; private set; }

        public int LastDetail { get; private set; }

        /// <summary>
        /// Called at a run's strike moment, only for runs started with `summonAtStrike`; its
        /// arguments are the shower, the receiver, the slot, and whether it is a guard show.
        /// </summary>
        public Action<ResidentView, ResidentView, int, bool> Strike { get; set; }

        /// <summary>Seconds from the strike being reported until its play's impact (the peak) and
        /// its end; read inside the Strike hook, 0 outside it.</summary>
        public float StrikePeakIn { get; private set; }

        public float StrikeEndIn { get; private set; }

        /// <summary>
        /// The active `FULL` run's slot name, or null. `PlayCore` lowers any new `FULL` request to
        /// `LIGHT` while another is active, so at most one matches.
        /// </summary>
        public string FullMove
        {
            get
            {
                for (int i = 0; i < MAXRUNS; ++i)
                {
                    PlayRun p = _runs[i];
                    if (p != null && p.Active && p.Full)
                        return p.SlotName;
                }
                return null;
            }
        }

        public int Twins
        {
            get
            {
                int n = 0;
                foreach (PuppetBody b in _bodies.Values)
                    if (b.Fv != null && b.Fv.Twin != null)
                        ++n;
                return n;
            }
        }

        /// <summary>
        /// A failure is logged and leaves the player not ready, so later plays fall back to `BODY`
        /// detail instead of throwing.
        /// </summary>
        public void Prepare(Camera eye)
        {
            try { PrepareCore(eye); }
            catch (Exception e)
            {
                Fault("prepare", e);
                _ready = false;
            }
        }

        void PrepareCore(Camera eye)
        {
            // Already built: only the camera is swapped, and pools, bodies and twins are kept.
            if (_ready && _root != null && _fx != null && _x2 != null)
            {
                _eye = eye;
                _fx.Eye = eye;
                return;
            }
            // Rebuild path: runs are stopped before the hub is torn down, which also disposes
            // every body, so nothing keeps pointing into the old pools.
            StopAll();
            TearDownHub();
            Stopwatch sw = Stopwatch.StartNew();
            _eye = eye;
            EnsureData();
            ReduceMotion = ReduceMotion || ValePlayTune.ReadReduceMotion();
            _root = new GameObject("evo-vale-moves");
            // With no camera or no camera parent, the root stays at the top of the scene.
            if (eye != null && eye.transform.parent != null)
                _root.transform.SetParent(eye.transform.parent, false);
            _fx = new FxKit(_root.transform, 200);
            _fx.Eye = eye;
            // The colour ramp is refreshed from the preset's element palette before the `Fx2` hub
            // is built; `RebuildRamp` runs only if the palette changed.
            Fx2Ramp(_moves);
            _x2 = new Fx2(_fx, _root.transform, 1400);
            _fx.X2 = _x2;
            _tier = Fx2Tier();
            _tierT = Time.unscaledTime;
            // The preset gains include a distortion value, but the next line forces it to 0;
            // `RefreshTier` does the same after a tier change.
            Fx2Gains(_x2, _moves.global, _tier);
            _x2.Distortion = 0f;
            _x2.FloorY = 0f;
            // The same two-slot array that `SetLit` and `TickHub` write into, so the hub sees the
            // lit pair without being assigned again.
            _x2.Fighters = _lit;
            _hubT = 0f;
            _litWarm = false;
            GameObject tr = new GameObject("evo-fight-twins");
            tr.transform.SetParent(_root.transform, false);
            _twinRoot = tr.transform;
            PrewarmSounds();
            // `WarmFx` leaves `_hubT` at 0.6 s, so the next `Tick` steps the hub and the warm-up
            // particles die out.
            WarmFx();
            _ready = true;
            Debug.Log("[EVO-FIGHT] move player ready in " + sw.ElapsedMilliseconds
                + " ms: tier " + _tier + " (vale_tier), v2 pool " + _x2.P.Capacity
                + ", distortion off, sfx " + ValePlayTune.Sfx.ToString("0.00",
                CultureInfo.InvariantCulture)
                + (ReduceMotion ? ", REDUCE MOTION (body only)" : ""));
        }

        /// <summary>
        /// Loads once until `Dispose` clears `_dataReady`. The twin tune is a separate baked copy
        /// with face animation off. Each library touch below runs in its own try, so one failing
        /// library is logged under its name and the rest still load.
        /// </summary>
        void EnsureData()
        {
            if (_dataReady && _moves != null && _tune != null)
                return;
            _tune = EvoMoveHost.Tune ?? BuddyTuneFile.LoadBaked();
            _twinTune = BuddyTuneFile.LoadBaked();
            if (_twinTune.anim != null && _twinTune.anim.face != null)
                _twinTune.anim.face.on = false;
            _moves = LoadMoves();
            ArenaColors.Apply(_moves);
            FamilyStyle.Tune = _moves;
            FxScale.Reset();
            // For example, a preset `fxScale` of 1.5 gives a base width of 3.3; `StopAll` restores
            // `FxScale.W` to this value.
            _baseW = 2.2f * _moves.global.fxScale;
            _hubW = _baseW;
            FxScale.W = _baseW;
            try
            {
                int _p;
                ChoreoLib.Get("Bipedal", "stance", 0, out _p);
            }
            catch (Exception e)
            { Debug.LogError("[EVO-FIGHT] the clip library: " + e.Message); }
            try
            {
                MoveFxLib.Has("generic_basic");
                MoveCatalog.Of("Pulse Strike", "basic", "Plasma");
            }
            catch (Exception e)
            { Debug.LogError("[EVO-FIGHT] the move registry: " + e.Message); }
            try
            {
                new FightActor("evo-fight-warm", 1.0, null);
            }
            catch (Exception e)
            { Debug.LogError("[EVO-FIGHT] the acting library: " + e.Message); }
            _dataReady = true;
        }

        /// <summary>
        /// With no preset text the code defaults are used. A parse error is reported through
        /// `PresetStore.Fail`, but the parsed tune is still returned; an exception falls back to
        /// the defaults.
        /// </summary>
        static MoveTune LoadMoves()
        {
            try
            {
                string used;
                string text = PresetStore.Text("moves", out used);
                if (text == null)
                    return MoveTune.Defaults();
                string error;
                MoveTune t = MoveTune.FromJson(text, out error);
                if (error != null)
                    PresetStore.Fail("moves", used, error);
                return t;
            }
            catch (Exception e)
            {
                Debug.LogError("[EVO-FIGHT] the moves preset: " + e.Message
                    + " -- the code defaults");
                return MoveTune.Defaults();
            }
        }

        /// <summary>
        /// Three entries per element (core, main, deep), shared by all instances; compared to skip
        /// rebuilding an unchanged ramp.
        /// </summary>
        static int[] _rampPal;

        /// <summary>
        /// With four elements the cache holds 12 entries. A change in length or in any colour
        /// refills it and rebuilds the atlas ramp; otherwise nothing happens.
        /// </summary>
        static void Fx2Ramp(MoveTune m)
        {
            int n = m.elems.Length * 3;
            bool same = _rampPal != null && _rampPal.Length == n;
            for (int i = 0; same && i < m.elems.Length; ++i)
                same = _rampPal[i * 3] == m.elems[i].core
                    && _rampPal[i * 3 + 1] == m.elems[i].main
                    && _rampPal[i * 3 + 2] == m.elems[i].deep;
            if (same)
                return;
            if (_rampPal == null || _rampPal.Length != n)
                _rampPal = new int[n];
            for (int i = 0; i < m.elems.Length; ++i)
            {
                _rampPal[i * 3] = m.elems[i].core;
                _rampPal[i * 3 + 1] = m.elems[i].main;
                _rampPal[i * 3 + 2] = m.elems[i].deep;
            }
            Fx2Atlas.RebuildRamp();
        }

        /// <summary>
        /// "low" gives tier 2 and "mid" tier 1; "auto", a missing key, any other text or a
        /// `PlayerPrefs` failure gives tier 0.
        /// </summary>
        static int Fx2Tier()
        {
            string tier = "auto";
            try { tier = PlayerPrefs.GetString("vale_tier", "auto"); }
            catch (Exception) { }
            if (tier == "low")
                return 2;
            return tier == "mid" ? 1 : 0;
        }

        /// <summary>
        /// Tier 0 keeps full density, tier 1 keeps 0.75 and tier 2 or higher keeps 0.5; `Fx2Gains`
        /// multiplies this by the preset density, so tier 1 with a density of 0.8 gives 0.6.
        /// </summary>
        static float Fx2TierDensity(int tier)
        {
            return tier >= 2 ? 0.5f : (tier == 1 ? 0.75f : 1f);
        }

        static void Fx2Gains(Fx2 x, MoveTune.Glob g, int tier)
        {
            x.Tier = tier;
            x.Density = Fx2TierDensity(tier) * g.density;
            x.Glow = g.glow;
            x.Distortion = g.distort;
            x.Light = g.light;
            x.Ground = g.ground;
        }

        static void PrewarmSounds()
        {
            try { Sfx.Prewarm(SfxNames); }
            catch (Exception e) { Debug.Log("[EVO-FIGHT] sfx prewarm: " + e.Message); }
        }

        /// <summary>
        /// Emits one disc and one smoke flipbook for each blend mode, plus one star sigil, all tiny
        /// and a quarter second long, 500 units below the origin.
        /// </summary>
        void WarmFx()
        {
            try
            {
                Vector3 far = new Vector3(0, -500, 0);
                FxBlend[] bl = { FxBlend.Alpha, FxBlend.Add, FxBlend.Opaque };
                for (int i = 0; i < bl.Length; ++i)
                {
                    P2Spec a = P2Spec.Make(Spr2.Disc, bl[i], Color.white, Color.white,
                        0.02f, 0.02f, 0.25f, 0f);
                    _x2.P.Emit(far, Vector3.zero, ref a);
                    P2Spec f = P2Spec.Flipbook(Flip.Smoke, bl[i], -1, 0.02f, 0.02f, 0.25f, 0f);
                    _x2.P.Emit(far, Vector3.zero, ref f);
                }
                _x2.M.Sigil(far, Spr2.Star, Color.white, 0.05f, 0.25f, false);
                _hubT = 0.6f;
            }
            catch (Exception e) { Debug.Log("[EVO-FIGHT] warm-up: " + e.Message); }
        }

        /// <summary>
        /// Uses the shower's own war entity and never asks for the strike hook.
        /// </summary>
        public bool Play(ResidentView shower, ResidentView receiver, int playSlot,
            int react, int detail)
        {
            return PlayWar(shower, receiver, playSlot,
                shower != null ? shower.EvoWar : null, react, detail, false);
        }

        /// <summary>
        /// Refuses null residents, a resident fighting itself, and residents missing an anchor, act
        /// root or figure. Any exception while starting is logged and reported as false.
        /// </summary>
        public bool PlayWar(ResidentView shower, ResidentView receiver, int playSlot,
            Entity war, int react, int detail, bool summonAtStrike)
        {
            if (shower == null || receiver == null || shower == receiver)
                return false;
            if (shower.Anchor == null || receiver.Anchor == null
                || shower.ActRoot == null || receiver.ActRoot == null
                || shower.Fig == null || receiver.Fig == null)
                return false;
            try
            { return PlayCore(shower, receiver, playSlot, war, react, detail, summonAtStrike); }
            catch (Exception e)
            {
                Fault("play", e);
                return false;
            }
        }

        /// <summary>
        /// A resident counts as busy as the shower of any active run, but as receiver only when
        /// that run puppets the receiver, which guard shows do not.
        /// </summary>
        public bool Busy(ResidentView rv)
        {
            if (rv == null)
                return false;
            for (int i = 0; i < MAXRUNS; ++i)
            {
                PlayRun p = _runs[i];
                if (p != null && p.Active && (p.A.Rv == rv || (p.DPuppet && p.D.Rv == rv)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A frame is clamped to 0.05 s, scaled by the vale pace and split into equal steps of at
        /// most 0.05 s. With pace 3, a 0.05 s frame becomes three 0.05 s steps. A zero, negative or
        /// NaN `dt` is ignored.
        /// </summary>
        public void Tick(float dt)
        {
            if (_nRuns == 0 && _hubT <= 0f)
                return;
            if (!(dt > 0f))
                return;
            if (dt > 0.05f)
                dt = 0.05f;
            float sp = Pace();
            float d = dt * sp;
            // The small margin above 0.05 keeps a clamped frame at pace 1 as a single step despite
            // float rounding.
            int n = d > 0.0501f ? (int)Mathf.Ceil(d / 0.05f) : 1;
            float sub = d / n;
            for (int i = 0; i < n; ++i)
                Step(sub);
        }

        /// <summary>
        /// A run that throws is logged and finished while the other runs go on. The hub ticks while
        /// any run is above `BODY` or `_hubT` remains, and light mirroring happens every step.
        /// </summary>
        void Step(float dt)
        {
            if (_nRuns == 0 && _hubT <= 0f)
                return;
            bool detailed = false;
            for (int i = 0; i < MAXRUNS; ++i)
            {
                PlayRun p = _runs[i];
                if (p == null || !p.Active)
                    continue;
                if (p.Detail > BODY)
                    detailed = true;
                try { Advance(p, dt); }
                catch (Exception e)
                {
                    Fault("move " + (p.Spec != null ? p.Spec.Name : "?"), e);
                    Finish(p);
                }
            }
            if (_x2 != null && (detailed || _hubT > 0f))
                TickHub(dt, detailed);
            MirrorLight();
        }

        /// <summary>
        /// Each part is guarded so a failure is logged without skipping the rest. The run count and
        /// hub timer are forced to zero after `Finish`, which would otherwise re-arm the hub for
        /// three seconds.
        /// </summary>
        public void StopAll()
        {
            try
            {
                for (int i = 0; i < MAXRUNS; ++i)
                {
                    PlayRun p = _runs[i];
                    if (p != null && p.Active)
                        Finish(p);
                }
                _nRuns = 0;
                for (int side = 0; side < 2; ++side)
                    Guard.KillV2(side);
                if (_fx != null)
                {
                    try { _fx.Clear(); }
                    catch (Exception e) { Fault("clear", e); }
                }
                ClearLit();
                FxScale.Reset();
                FxScale.W = _baseW;
                _hubT = 0f;
            }
            catch (Exception e) { Fault("stop", e); }
        }

        /// <summary>
        /// Leaves the player unprepared with its data unloaded, so the next `Prepare` rebuilds
        /// everything and reloads the presets.
        /// </summary>
        public void Dispose()
        {
            try
            {
                StopAll();
                foreach (PuppetBody b in _bodies.Values)
                {
                    try { b.Fv.Dispose(); } catch (Exception) { }
                }
                _bodies.Clear();
                TearDownHub();
                FxScale.Reset();
                FxScale.W = 2.2f;
            }
            catch (Exception e) { Fault("dispose", e); }
            _ready = false;
            _dataReady = false;
            _litWarm = false;
        }

        bool PlayCore(ResidentView shower, ResidentView receiver, int playSlot,
            Entity war, int react, int detail, bool summonAtStrike)
        {
            // An out-of-range slot fails before any state changes.
            if (playSlot < 0 || playSlot > S_GUARD)
                return false;
            if (react < R_TUMBLE || react > R_GUARD)
                react = R_TUMBLE;
            EnsureData();
            // Clamped into `BODY`..`FULL`: a detail of 5 becomes `FULL` and -1 becomes `BODY`.
            int det = detail < BODY ? BODY : (detail > FULL ? FULL : detail);
            if (ReduceMotion)
                det = BODY;
            if (det > BODY && (!_ready || _x2 == null))
                det = BODY;
            // Any active run that drives either resident is finished first, so no resident is
            // puppeted by two runs at once.
            for (int i = 0; i < MAXRUNS; ++i)
            {
                PlayRun q = _runs[i];
                if (q != null && q.Active
                    && (q.A.Rv == shower || q.A.Rv == receiver
                        || (q.DPuppet && (q.D.Rv == shower || q.D.Rv == receiver))))
                    Finish(q);
            }
            // Only one `FULL` run at a time; a second request plays at `LIGHT` instead.
            if (det == FULL)
            {
                for (int i = 0; i < MAXRUNS; ++i)
                {
                    PlayRun q = _runs[i];
                    if (q != null && q.Active && q.Full)
                    {
                        det = LIGHT;
                        break;
                    }
                }
            }
            // Takes the first inactive record, creating records as needed; if all four are active
            // the play fails, after overlapping runs have already been finished.
            PlayRun p = null;
            for (int i = 0; i < MAXRUNS && p == null; ++i)
            {
                if (_runs[i] == null)
                    _runs[i] = new PlayRun();
                if (!_runs[i].Active)
                    p = _runs[i];
            }
            if (p == null)
                return false;
            // Re-reads the tier preference at most every four seconds.
            RefreshTier();
            PuppetBody a = BodyOf(shower);
            PuppetBody d = BodyOf(receiver);
            // Marks both bodies as the newest users before any twin is made, so `TrimTwins` inside
            // `EnsureTwin` ranks them last for removal.
            a.Used = d.Used = StartedCount + 1;
            // `FULL` needs a twin on both bodies; if either cannot get one, the run drops to
            // `LIGHT`.
            if (det == FULL && (!EnsureTwin(a) || !EnsureTwin(d)))
                det = LIGHT;
            // If twin setup left either body not alive, the run drops to `LIGHT` and fetches the
            // bodies again; `BodyOf` replaces dead entries.
            if (!a.Alive || !d.Alive)
            {
                det = LIGHT;
                a = BodyOf(shower);
                d = BodyOf(receiver);
            }
            a.Place();
            d.Place();
            // The shower takes side 0 and the receiver side 1, each given the other's view.
            a.Fv.Adopt(0, d.Fv, _eye, a.Fv.Home);
            d.Fv.Adopt(1, a.Fv, _eye, d.Fv.Home);
            a.Fv.SetStatus(shower.StatusCode);
            d.Fv.SetStatus(receiver.StatusCode);
            // Every field is reset because the record may still hold values from an earlier run.
            p.Active = true;
            p.Started = false;
            p.State = ST_RUN;
            p.T = 0f;
            p.OutT = 0f;
            p.Lead = 0f;
            p.A = a;
            p.D = d;
            // A guard show drives only the shower; the receiver's puppet is left alone and
            // released by nobody.
            p.DPuppet = playSlot != S_GUARD;
            p.War = war != null ? war : shower.EvoWar;
            p.Slot = playSlot;
            p.SlotName = SlotName[playSlot];
            p.React = react;
            p.Detail = det;
            p.Full = det == FULL;
            p.WantSummon = summonAtStrike;
            p.StrikeDone = false;
            p.Move = null;
            p.Ctx = null;
            p.Globe = null;
            p.Spec = null;
            p.FCharge = p.FRelease = p.FImpact = false;
            p.EvCharge = p.EvRelease = p.EvImpact = p.EvStrike = 0f;
            p.DodgeAt = -1f;
            p.EndAt = 0f;
            ++_nRuns;
            ++StartedCount;
            LastDetail = det;
            // Same value as before the increment above, now matching the started count.
            a.Used = d.Used = StartedCount;
            if (p.Full)
            {
                // The first `FULL` run since the last reset waits 0.09 s before `Start`, and
                // `Advance` only places the bodies at weight 0 meanwhile; later `FULL` runs start
                // at once.
                p.Lead = _litWarm ? 0f : 0.09f;
                _litWarm = true;
                SetLit(a.Fv, d.Fv);
                _x2.FloorY = 0.5f * (a.Fv.Home.y + d.Fv.Home.y);
                _hubT = 3f;
            }
            // Effect width scales with the pair's average figure scale, floored at 0.05. A base of
            // 2.2 with scales 1.0 and 1.4 gives 2.2 × 1.2 = 2.64.
            p.W = _baseW * Mathf.Max(0.05f, 0.5f * (a.Fv.FigureScale + d.Fv.FigureScale));
            if (p.Full)
                _hubW = p.W;
            // Without a lead the move starts now; a failing start frees the record and reports
            // false.
            if (p.Lead <= 0f)
            {
                try { Start(p); }
                catch (Exception e)
                {
                    Fault("move " + (p.Spec != null ? p.Spec.Name : "?"), e);
                    Finish(p);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An existing twin is hidden and reused. A new one needs the host kit and the twin root,
        /// and first makes room with `TrimTwins`.
        /// </summary>
        bool EnsureTwin(PuppetBody b)
        {
            if (b.Fv.Twin != null)
            {
                b.Fv.HideTwin();
                return true;
            }
            try
            {
                if (EvoMoveHost.Kit == null || _twinRoot == null)
                    return false;
                TrimTwins();
                b.Fv.MakeTwin(EvoMoveHost.Kit, _twinTune, _twinRoot);
                return b.Fv.Twin != null;
            }
            catch (Exception e)
            {
                Fault("twin", e);
                return false;
            }
        }

        /// <summary>
        /// While the twin count is at or above `MAX_TWINS`, the least recently used body whose
        /// resident is not busy is dropped entirely, not just its twin. The loop stops early when
        /// every twin-bearing body is busy.
        /// </summary>
        void TrimTwins()
        {
            int n = 0;
            foreach (PuppetBody b in _bodies.Values)
                if (b.Fv.Twin != null)
                    ++n;
            while (n >= MAX_TWINS)
            {
                PuppetBody best = null;
                foreach (PuppetBody b in _bodies.Values)
                {
                    if (b.Fv.Twin == null || Busy(b.Rv))
                        continue;
                    if (best == null || b.Used < best.Used)
                        best = b;
                }
                if (best == null)
                    return;
                DropBody(best.Rv, best);
                --n;
            }
        }

        void DropBody(ResidentView rv, PuppetBody b)
        {
            try { b.Fv.Dispose(); }
            catch (Exception) { }
            _bodies.Remove(rv);
        }

        /// <summary>
        /// Returns the cached body if it is alive; a dead one is disposed and rebuilt. At 16
        /// entries only dead bodies are purged, so the table can pass 16 when all are alive.
        /// </summary>
        PuppetBody BodyOf(ResidentView rv)
        {
            PuppetBody b;
            if (_bodies.TryGetValue(rv, out b))
            {
                if (b.Alive)
                    return b;
                try { b.Fv.Dispose(); }
                catch (Exception) { }
                _bodies.Remove(rv);
            }
            if (_bodies.Count >= 16)
                PurgeBodies();
            // The seed comes from the resident's seed string, or "?" without one, so the same
            // resident rebuilds with the same seed.
            b = new PuppetBody(rv, _tune, Hash(rv.R != null ? rv.R.Seed : "?"));
            _bodies[rv] = b;
            return b;
        }

        void PurgeBodies()
        {
            List<ResidentView> dead = null;
            foreach (KeyValuePair<ResidentView, PuppetBody> kv in _bodies)
            {
                if (kv.Value.Alive)
                    continue;
                if (dead == null)
                    dead = new List<ResidentView>();
                dead.Add(kv.Key);
            }
            if (dead != null)
                for (int i = 0; i < dead.Count; ++i)
                {
                    PuppetBody b = _bodies[dead[i]];
                    try { b.Fv.Dispose(); }
                    catch (Exception) { }
                    _bodies.Remove(dead[i]);
                }
        }

        /// <summary>
        /// A 32-bit FNV-1a hash of the characters, with the sign bit cleared, so the result is
        /// never negative.
        /// </summary>
        static int Hash(string s)
        {
            unchecked
            {
                uint h = 2166136261;
                for (int i = 0; i < s.Length; ++i)
                {
                    h ^= s[i];
                    h *= 16777619;
                }
                return (int)(h & 0x7fffffff);
            }
        }

        /// <summary>
        /// The run's war entity is checked first and the shower's own `War` second; both outputs
        /// stay null if neither has a move in the slot.
        /// </summary>
        static void MoveOf(PlayRun p, string slot, out string name, out string element)
        {
            name = null;
            element = null;
            if (p.War != null && p.War.Moves != null)
            {
                Move w = p.War.Moves.Get(slot);
                if (w != null)
                {
                    name = w.Name;
                    element = w.Element;
                    return;
                }
            }
            Buddies.Evolution.Pixels.Entity se = p.A.Rv.War;
            if (se != null && se.Moves != null)
            {
                Buddies.Evolution.Pixels.Move c = se.Moves.Get(slot);
                if (c != null)
                {
                    name = c.Name;
                    element = c.Element;
                }
            }
        }

        /// <summary>
        /// The preset palette is used only when its entry for this identity asks for recolouring;
        /// otherwise the element colours are returned.
        /// </summary>
        Pal PalOf(MoveSpec spec, Pal dflt)
        {
            MoveTune.MoveT t = _moves.Move(spec.Identity);
            if (t == null || !t.recolor)
                return dflt;
            return new Pal(t.core, t.main, t.deep);
        }

        /// <summary>
        /// Size and count are the move factor times the element factor, with 1 used when the move
        /// has no entry. Life comes from the move alone: a move size of 1.2 with an element size of
        /// 0.5 gives 0.6.
        /// </summary>
        void ScaleOf(MoveSpec spec, out float size, out float count, out float life)
        {
            MoveTune.ElemT e = _moves.Elem(spec.Element);
            MoveTune.MoveT m = _moves.Move(spec.Identity);
            size = (m != null ? m.size : 1f) * e.size;
            count = (m != null ? m.count : 1f) * e.count;
            life = m != null ? m.linger : 1f;
        }

        /// <summary>
        /// Resolves the move spec from the slot's named move and element, and records it as
        /// `LastIdentity` in the form "move|slot|element|identity|delivery". It then sets palette
        /// and scales, branches to a guard show or an attack, and plays the slot sound only for
        /// `FULL` runs.
        /// </summary>
        void Start(PlayRun p)
        {
            p.Started = true;
            EvoFighterView a = p.A.Fv;
            EvoFighterView d = p.D.Fv;
            string slot = p.SlotName;
            string move;
            string element;
            MoveOf(p, slot, out move, out element);
            p.Spec = MoveCatalog.Of(move, slot, element);
            LastIdentity = (move ?? "?") + "|" + slot + "|" + (element ?? "-") + "|"
                + p.Spec.Identity + "|" + p.Spec.Delivery;
            p.Pal = PalOf(p.Spec, ArenaColors.Of(p.Spec.Element));
            ScaleOf(p.Spec, out p.Size, out p.Count, out p.Life);
            MoveTune.SlotT feel = _moves.Slot(slot);
            if (p.Slot == S_GUARD)
                StartGuardShow(p, feel);
            else
                StartAttack(p, a, d, feel);
            if (p.Full)
                Sound(SlotSound[p.Slot], SlotGain[p.Slot]);
        }

        /// <summary>
        /// Clip cues are fractions of the clip, converted to seconds. With a 1.2 s clip, release at
        /// 0.4, no impact cue and travel 0.3: release is 0.48 s, impact 0.78 s and strike 0.48 s.
        /// Without either cue, impact falls at half the clip and strike at max(charge, impact −
        /// 0.18).
        /// </summary>
        void StartAttack(PlayRun p, EvoFighterView a, EvoFighterView d,
            MoveTune.SlotT feel)
        {
            string clip = MoveCatalog.Clip(p.SlotName, p.Spec.Delivery);
            float dur;
            Choreo ch = a.Play(clip, out dur, 1.0f);
            a.Cue(FightCue.Shake, 0);
            float cCue = ch.EventT("release", -1f);
            float iCue = ch.EventT("impact", -1f);
            // A clip without a charge cue charges at 2 % of its length.
            float chg = ch.EventT("charge", 0.020f);
            p.EvCharge = chg * dur;
            p.EvRelease = cCue >= 0f ? cCue * dur : -1f;
            float travel = p.Spec.Travel;
            p.EvImpact = iCue >= 0f ? iCue * dur
                : (p.EvRelease >= 0f ? p.EvRelease + travel : dur * 0.5f);
            p.EvStrike = p.EvRelease >= 0f
                ? p.EvRelease
                : Mathf.Max(p.EvCharge, p.EvImpact - STRIKE_LEAD);
            bool dodging = p.React == R_DODGE;
            // The receiver starts its dodge 0.14 s before impact, but never before the run starts.
            p.DodgeAt = dodging ? Mathf.Max(0f, p.EvImpact - 0.14f) : -1f;
            // The receiver holds a guard pose; in `FULL` detail a guard globe lasts until three
            // seconds past impact.
            if (p.React == R_GUARD)
            {
                d.SetBase("guard");
                if (p.Full)
                    RaiseGlobe(p, d, p.EvImpact + 3.0f);
            }
            // Only `FULL` runs drive a `MoveFx`, and its context points at the twins, not the
            // puppets. The outcome is "miss" when the receiver dodges.
            if (p.Full)
            {
                string outcome = dodging ? "miss" : "hit";
                p.Ctx = new MoveCtx
                {
                    Fx = _fx,
                    A = a.Twin,
                    D = d.Twin,
                    Spec = p.Spec,
                    Slot = p.SlotName,
                    Element = p.Spec.Element,
                    Pal = p.Pal,
                    Outcome = outcome,
                    Affinity = null,
                    Guarded = p.React == R_GUARD,
                    Damage = 0,
                    Travel = travel,
                    Power = feel.power,
                };
                p.Move = MoveFxLib.Create(p.Spec.Identity);
                p.Move.X = p.Ctx;
                MoveCall(p, CallBegin, 0f);
                a.EyeColor = p.Pal.Core;
            }
            // The run lasts until the latest of three times: impact plus linger plus 40 % of the
            // slot hold, the preset's attack hold, and the clip length. Impact 0.78, linger 0.35
            // and hold 0.5 give 1.33, which beats a 1.2 s clip and a 1.0 s hold.
            float linger = p.Move != null ? p.Move.Linger * p.Life : 0.35f;
            float tail = p.EvImpact + linger + feel.hold * 0.4f;
            p.EndAt = Mathf.Max(Mathf.Max(tail, _moves.react.holdAttack), dur);
        }

        /// <summary>
        /// A guard show lasts 1.5 s and reports its strike at 0.25 s. It has no charge, release or
        /// impact moments, so a `FULL` show calls `Begin` and `OnCharge` at once and raises a 2.5 s
        /// globe.
        /// </summary>
        void StartGuardShow(PlayRun p, MoveTune.SlotT feel)
        {
            EvoFighterView f = p.A.Fv;
            f.SetBase("guard");
            p.EndAt = GUARD_SHOW_S;
            p.EvStrike = 0.25f;
            if (!p.Full)
                return;
            RaiseGlobe(p, f, 2.5f);
            p.Ctx = new MoveCtx
            {
                Fx = _fx,
                A = f.Twin,
                D = p.D.Fv.Twin,
                Spec = p.Spec,
                Slot = "guard",
                Element = "Neutral",
                Pal = PalOf(p.Spec, ArenaColors.Neutral),
                Outcome = "",
                Power = feel.power,
            };
            p.Move = MoveFxLib.Create(p.Spec.Identity);
            p.Move.X = p.Ctx;
            MoveCall(p, CallBegin, 0f);
            MoveCall(p, CallCharge, 0f);
        }

        /// <summary>
        /// The run's width and the standard guard's scales are pushed around the globe creation and
        /// restored in `finally`, even if it throws. The twin's side is kept so `Finish` can drop
        /// the globe.
        /// </summary>
        void RaiseGlobe(PlayRun p, EvoFighterView f, float life)
        {
            MoveSpec gs = MoveCatalog.Of("Standard Guard", "guard", "Neutral");
            float sz, cnt, lf;
            ScaleOf(gs, out sz, out cnt, out lf);
            float prevW = FxScale.W;
            FxScale.W = p.W;
            FxScale.Push(sz, cnt, lf);
            try
            {
                p.Globe = Guard.RaiseV2(_x2, f.Twin, life);
                p.GlobeSide = f.Twin.Side;
            }
            finally
            {
                FxScale.Pop();
                FxScale.W = prevW;
            }
        }

        /// <summary>
        /// A run ends at once if either body stops being alive or either resident is `Held`. Homes
        /// are re-placed every step. `t` counts from `Start`, after the lead. The puppet weight
        /// eases in over 0.16 s, then out over 0.32 s in `ST_OUT`, after which the run finishes.
        /// </summary>
        void Advance(PlayRun p, float dt)
        {
            if (!p.A.Alive || !p.D.Alive)
            {
                Finish(p);
                return;
            }
            if (p.A.Rv.Held || p.D.Rv.Held)
            {
                Finish(p);
                return;
            }
            p.A.Place();
            p.D.Place();
            p.T += dt;
            if (!p.Started)
            {
                if (p.T < p.Lead)
                {
                    Bodies(p, dt, 0f);
                    return;
                }
                Start(p);
            }
            float t = p.T - p.Lead;
            if (p.State == ST_RUN)
            {
                Moments(p, t);
                if (p.Move != null)
                    MoveCall(p, CallTick, dt);
                if (t >= p.EndAt)
                {
                    p.State = ST_OUT;
                    p.OutT = 0f;
                }
            }
            float w;
            if (p.State == ST_RUN)
                w = Ease01(t / 0.16f);
            else
            {
                p.OutT += dt;
                w = 1f - Ease01(p.OutT / 0.32f);
            }
            Bodies(p, dt, w);
            if (p.State == ST_OUT && p.OutT >= 0.32f)
                Finish(p);
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0.25 gives 0.15625, and 0.5 gives 0.5.
        /// </summary>
        static float Ease01(float x)
        {
            x = x < 0f ? 0f : (x > 1f ? 1f : x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Each moment fires once, guarded by its flag or by `DodgeAt` being reset to -1. A long
        /// step can fire several moments in one call, in the order charge, release, dodge, impact,
        /// strike.
        /// </summary>
        void Moments(PlayRun p, float t)
        {
            if (p.Slot != S_GUARD)
            {
                if (!p.FCharge && t >= p.EvCharge)
                {
                    p.FCharge = true;
                    if (p.Move != null)
                        MoveCall(p, CallCharge, 0f);
                }
                if (!p.FRelease && p.EvRelease >= 0f && t >= p.EvRelease)
                {
                    p.FRelease = true;
                    if (p.Move != null)
                        MoveCall(p, CallRelease, 0f);
                }
                if (p.DodgeAt >= 0f && t >= p.DodgeAt)
                {
                    p.DodgeAt = -1f;
                    DodgeNow(p);
                }
                if (!p.FImpact && t >= p.EvImpact)
                {
                    p.FImpact = true;
                    Impact(p);
                }
            }
            if (!p.StrikeDone && t >= p.EvStrike)
            {
                p.StrikeDone = true;
                StrikeNow(p);
            }
        }

        void StrikeNow(PlayRun p)
        {
            // Every strike moment is counted, even when the hook is not wanted.
            ++StrikeCount;
            if (!p.WantSummon)
                return;
            Action<ResidentView, ResidentView, int, bool> h = Strike;
            if (h == null)
                return;
            // The play runs at the vale's pace, as Tick steps it, so its moments are that much
            // sooner on screen. A guard show has no impact, so no peak.
            float pace = Pace();
            // With impact at 0.78 s, strike at 0.48 s and pace 2, the peak is reported 0.15 s
            // ahead. The values are reset to 0 after the hook, even if it throws.
            StrikePeakIn = Mathf.Max(0f, p.EvImpact - p.EvStrike) / pace;
            StrikeEndIn = Mathf.Max(0f, p.EndAt - p.EvStrike) / pace;
            try { h(p.A.Rv, p.D.Rv, p.Slot, p.Slot == S_GUARD); }
            catch (Exception e) { Fault("strike hook", e); }
            StrikePeakIn = StrikeEndIn = 0f;
        }

        /// <summary>
        /// Speeds above 1.01 are capped at 4; slower or normal speeds all play at pace 1.
        /// </summary>
        static float Pace()
        {
            float sp = ResidentView.PlaySpeed;
            return sp > 1.01f ? (sp < 4f ? sp : 4f) : 1f;
        }

        /// <summary>
        /// Dodges away from the camera's side: if the camera lies to the receiver's right the dodge
        /// is -1, otherwise +1. Without a camera the vector points left, so the dodge is +1.
        /// </summary>
        void DodgeNow(PlayRun p)
        {
            EvoFighterView d = p.D.Fv;
            P3 right = P3.Cross(P3.up, d.Forward);
            P3 toEye = _eye != null ? _eye.transform.position - d.Home : -right;
            toEye.y = 0f;
            d.Dodge = P3.Dot(right, toEye) >= 0f ? -1f : 1f;
            float _l;
            d.Play("dodge", out _l, 1.0f);
        }

        /// <summary>
        /// A `FULL` run calls the move's impact and a `LIGHT` run emits a small burst; a `BODY` run
        /// gets only the reaction below.
        /// </summary>
        void Impact(PlayRun p)
        {
            EvoFighterView a = p.A.Fv;
            EvoFighterView d = p.D.Fv;
            MoveTune.SlotT feel = _moves.Slot(p.SlotName);
            MoveTune.React beat = _moves.react;
            float _l;
            ++ImpactCount;
            if (p.Move != null)
                MoveCall(p, CallImpact, 0f);
            else if (p.Detail == LIGHT)
                LightImpact(p);
            switch (p.React)
            {
                case R_DODGE:
                    d.Cue(FightCue.Thud, 0);
                    a.Cue(FightCue.SwingWoosh, 0);
                    if (p.Full)
                        Sound("swish", 0.9f);
                    break;
                case R_GUARD:
                    d.Knock(feel.knock * beat.guardKnock * 0.4f, 0f);
                    a.Cue(FightCue.DodgeWhoosh, 0);
                    if (p.Full)
                        Sound("block", 1.0f);
                    break;
                default:
                    // `R_FLOP` plays the heavy hurt clip at 0.8 speed with 1.8× knock and the
                    // preset lift; other reactions get 0.7× knock and no lift, with the heavy clip
                    // only for ultimates. Hit-stop is capped at 0.1 s.
                    bool tumble = p.React == R_FLOP;
                    bool heavy = tumble || p.Slot == S_ULTIMATE;
                    float freeze = Mathf.Min(feel.hitStop, 0.10f);
                    d.HitStop(freeze, true, beat.hitShake * 0.5f);
                    a.HitStop(freeze, false, beat.atkShake * 0.5f);
                    d.Play(heavy ? "hurt-heavy" : "hurt-light", out _l,
                        tumble ? MIN_REACH : 1.0f);
                    d.Knock(feel.knock * (tumble ? 1.8f : 0.7f),
                        tumble ? beat.ultLift : 0f);
                    d.Flash(Color.white, beat.bodyFlash * 0.4f, 0.06f);
                    d.Cue(FightCue.Thud, 0);
                    a.Cue(FightCue.FighterWhiff, 0);
                    if (p.Full)
                        Sound("hit", MIN_REACH);
                    break;
            }
        }

        /// <summary>
        /// The burst sits on the receiver's chest, pushed 0.6 of its radius toward the attacker on
        /// the ground plane; if the chests coincide there is no push. Count is halved, and width
        /// and scales are restored in `finally`.
        /// </summary>
        void LightImpact(PlayRun p)
        {
            if (_x2 == null)
                return;
            EvoFighterView a = p.A.Fv;
            EvoFighterView d = p.D.Fv;
            P3 dir = a.ChestWorld - d.ChestWorld;
            dir.y = 0f;
            P3 at = d.ChestWorld
                + (dir.sqrMagnitude > 1e-6f ? dir.normalized : P3.zero) * d.Radius * 0.6f;
            float prevW = FxScale.W;
            FxScale.W = p.W;
            FxScale.Push(p.Size, p.Count * 0.5f, p.Life);
            try
            {
                switch (p.React)
                {
                    case R_DODGE:
                        Fx2Kit.Swish(_x2, at + P3.down * 0.45f + dir.normalized * 0.3f,
                            a.Forward, p.Pal.Main, 4);
                        break;
                    case R_GUARD:
                        Fx2Kit.Glint(_x2, at, p.Pal.Core, 0.5f);
                        break;
                    default:
                        Fx2Kit.Impact(_x2, at, p.Spec.Element, p.Pal, 0.45f,
                            -a.Forward, (Arena.Fighters.FighterView)null);
                        break;
                }
            }
            finally
            {
                FxScale.Pop();
                FxScale.W = prevW;
            }
        }

        /// <summary>
        /// If the move throws, it is logged and dropped for the rest of the run, which carries on
        /// without it. The width is restored in every case.
        /// </summary>
        void MoveCall(PlayRun p, int what, float dt)
        {
            MoveFx mv = p.Move;
            if (mv == null)
                return;
            float prevW = FxScale.W;
            FxScale.W = p.W;
            FxScale.Push(p.Size, p.Count, p.Life);
            try
            {
                switch (what)
                {
                    case CallBegin:
                        mv.Begin();
                        break;
                    case CallCharge:
                        mv.OnCharge();
                        break;
                    case CallRelease:
                        mv.OnRelease();
                        break;
                    case CallImpact:
                        mv.OnImpact();
                        break;
                    default:
                        mv.Tick(dt);
                        break;
                }
            }
            catch (Exception e)
            {
                Fault("identity " + (p.Spec != null ? p.Spec.Identity : "?")
                    + " moment " + what, e);
                p.Move = null;
                p.Ctx = null;
            }
            finally
            {
                FxScale.Pop();
                FxScale.W = prevW;
            }
        }

        /// <summary>
        /// Reach is the horizontal gap minus twice the average figure scale, at least 0.8. Homes 4
        /// apart with scales of 1 give a reach of 2. The receiver is weighted and updated only when
        /// puppeted.
        /// </summary>
        void Bodies(PlayRun p, float dt, float weight)
        {
            EvoFighterView a = p.A.Fv;
            EvoFighterView d = p.D.Fv;
            P3 to = d.Home - a.Home;
            to.y = 0f;
            float avg = 0.5f * (a.FigureScale + d.FigureScale);
            float reach = Mathf.Max(MIN_REACH, to.magnitude - 2f * avg);
            a.Reach = reach;
            d.Reach = reach;
            a.PuppetWeight = weight;
            d.PuppetWeight = p.DPuppet ? weight : 0f;
            a.Update(dt, dt);
            if (p.DPuppet)
                d.Update(dt, dt);
            if (p.Full && _x2 != null)
                _x2.FloorY = 0.5f * (a.Home.y + d.Home.y);
        }

        /// <summary>
        /// Calling it again on a finished run does nothing. It releases the puppets, fades an alive
        /// globe over 0.25 s and stops twin effect jobs. A run above `BODY` re-arms the hub for
        /// three seconds so its effects finish.
        /// </summary>
        void Finish(PlayRun p)
        {
            if (p == null || !p.Active)
                return;
            p.Active = false;
            _nRuns--;
            if (_nRuns < 0)
                _nRuns = 0;
            ++FinishedCount;
            p.Move = null;
            p.Ctx = null;
            try
            {
                if (p.A != null && p.A.Alive)
                    p.A.Fv.Release();
                if (p.DPuppet && p.D != null && p.D.Alive)
                    p.D.Fv.Release();
                if (p.Globe != null)
                {
                    if (p.Globe.Alive)
                        Guard.DropV2(p.GlobeSide, 0.25f);
                    p.Globe = null;
                }
                if (p.A != null && p.A.Fv.Twin != null)
                    Fx2Kit.StopJobs(p.A.Fv.Twin);
                if (p.D != null && p.D.Fv.Twin != null)
                    Fx2Kit.StopJobs(p.D.Fv.Twin);
            }
            catch (Exception e) { Fault("finish", e); }
            if (p.Detail > BODY)
                _hubT = 3f;
        }

        /// <summary>
        /// While runs are detailed the timer stays at three seconds; otherwise it counts down. Lit
        /// entries whose twin lost its anchor or motion are dropped. While any pool still has live
        /// effects the timer is held at 0.5 s or more; only when it expires with nothing live are
        /// the lights cleared.
        /// </summary>
        void TickHub(float dt, bool playing)
        {
            if (playing)
                _hubT = 3f;
            else
                _hubT -= dt;
            for (int i = 0; i < 2; ++i)
                if (_lit[i] != null
                    && (_lit[i].Anchor == null || _lit[i].Motion == null))
                {
                    _lit[i] = null;
                    _litEvo[i] = null;
                }
            float prevW = FxScale.W;
            FxScale.W = _hubW;
            try { _fx.Tick(dt, dt); }
            catch (Exception e) { Fault("hub", e); }
            finally { FxScale.W = prevW; }
            if (playing)
                return;
            if (HubLive())
            {
                if (_hubT < 0.5f)
                    _hubT = 0.5f;
                return;
            }
            if (_hubT <= 0f)
            {
                ClearLit();
                _hubT = 0f;
            }
        }

        /// <summary>
        /// True while any particle, mark or light pool in either kit has a live entry.
        /// </summary>
        bool HubLive()
        {
            return _x2.P.Live > 0 || _x2.M.LiveCount > 0 || _x2.L.Live > 0
                || _fx.P.Live > 0 || _fx.M.LiveCount > 0;
        }

        /// <summary>
        /// Puppets lit before but not in the new pair are switched off. The cached materials are
        /// cleared so `MirrorLight` looks them up on the new twins.
        /// </summary>
        void SetLit(EvoFighterView a, EvoFighterView d)
        {
            for (int i = 0; i < 2; ++i)
            {
                EvoFighterView e = _litEvo[i];
                if (e != null && e != a && e != d)
                    SwitchOff(e);
            }
            _lit[0] = a.Twin;
            _lit[1] = d.Twin;
            _litEvo[0] = a;
            _litEvo[1] = d;
            _litMat0 = _litMat1 = null;
        }

        void SwitchOff(EvoFighterView f)
        {
            if (f == null)
                return;
            if (f.Twin != null && f.Twin.Anchor != null && f.Twin.Fig != null)
                f.Twin.Fig.SetFxLight(false, Vector4.zero, Vector4.zero);
            var fig = f.Alive ? f.Fig : null;
            if (fig != null)
                fig.SetFxLight(false, Vector4.zero, Vector4.zero);
        }

        void ClearLit()
        {
            for (int i = 0; i < 2; ++i)
            {
                SwitchOff(_litEvo[i]);
                _lit[i] = null;
                _litEvo[i] = null;
            }
            _litMat0 = _litMat1 = null;
        }

        Material _litMat0;
        Material _litMat1;
        const string KW_FXLIGHT = "_BL_FXLIGHT";

        /// <summary>
        /// Returns the first shared material, searching inactive children too, that exposes the
        /// effect-light colour; `MirrorLight` caches the result per side.
        /// </summary>
        Material FindLitMat(Arena.Fighters.FighterView tw)
        {
            if (tw == null || tw.Fig == null || tw.Fig.Space == null)
                return null;
            _rtmp.Clear();
            tw.Fig.Space.GetComponentsInChildren<Renderer>(true, _rtmp);
            for (int i = 0; i < _rtmp.Count; ++i)
            {
                Renderer r = _rtmp[i];
                if (r == null)
                    continue;
                Material m = r.sharedMaterial;
                if (m != null && m.HasProperty(IdFxLitCol))
                    return m;
            }
            return null;
        }

        /// <summary>
        /// Each step copies the twin material's effect-light state to the puppet: with the keyword
        /// on, its colour and direction vectors are copied; otherwise the light is switched off
        /// with zeros. A side without a material is retried on the next step.
        /// </summary>
        void MirrorLight()
        {
            if (_x2 == null)
                return;
            for (int i = 0; i < 2; ++i)
            {
                EvoFighterView f = _litEvo[i];
                Arena.Fighters.FighterView tw = _lit[i];
                if (f == null || tw == null || !f.Alive)
                    continue;
                Material m = i == 0 ? _litMat0 : _litMat1;
                if (m == null)
                {
                    m = FindLitMat(tw);
                    if (i == 0)
                        _litMat0 = m;
                    else
                        _litMat1 = m;
                    if (m == null)
                        continue;
                }
                bool on = m.IsKeywordEnabled(KW_FXLIGHT);
                f.Fig.SetFxLight(on,
                    on ? m.GetVector(IdFxLitCol) : Vector4.zero,
                    on ? m.GetVector(IdFxLitDir) : Vector4.zero);
            }
        }

        /// <summary>
        /// A tier change re-applies all gains and forces distortion back to 0, as `PrepareCore`
        /// does.
        /// </summary>
        void RefreshTier()
        {
            if (_x2 == null || Time.unscaledTime - _tierT < 4f)
                return;
            _tierT = Time.unscaledTime;
            int t = Fx2Tier();
            if (t == _tier)
                return;
            _tier = t;
            Fx2Gains(_x2, _moves.global, _tier);
            _x2.Distortion = 0f;
        }

        /// <summary>
        /// The final volume is the relative gain times the global sound level, clamped to 0..1: 0.8
        /// × 0.5 gives 0.4. A global level at or below 0.001 skips the call, and playback failures
        /// are ignored.
        /// </summary>
        void Sound(string name, float rel)
        {
            float vol = ValePlayTune.Sfx;
            if (vol <= 0.001f)
                return;
            try { Sfx.Play(name, Mathf.Clamp01(rel * vol)); }
            catch (Exception) { }
        }

        /// <summary>
        /// Disposes all bodies and effect kits and destroys the root even if part of the teardown
        /// throws, leaving the player unprepared.
        /// </summary>
        void TearDownHub()
        {
            try
            {
                ClearLit();
                if (_x2 != null)
                    _x2.Fighters = null;
                foreach (PuppetBody b in _bodies.Values)
                {
                    try { b.Fv.Dispose(); }
                    catch (Exception) { }
                }
                _bodies.Clear();
                if (_fx != null)
                    _fx.Dispose();
            }
            catch (Exception e) { Debug.Log("[EVO-FIGHT] teardown: " + e.Message); }
            _fx = null;
            _x2 = null;
            _twinRoot = null;
            if (_root != null)
                ArenaUtil.Kill(_root);
            _root = null;
            _ready = false;
        }

        /// <summary>
        /// Only consecutive repeats of the same place and exception type are skipped; any different
        /// fault in between lets the first one log again.
        /// </summary>
        void Fault(string what, Exception e)
        {
            string k = what + "|" + e.GetType().Name;
            if (k == _lastFault)
                return;
            _lastFault = k;
            Debug.LogError("[EVO-FIGHT] " + what + " failed: " + e);
        }

        /// <summary>
        /// Pairs a resident with its puppet view. The puppet's ground is the host ground plus
        /// `Off`, so the puppet stands at the resident's drawn height.
        /// </summary>
        sealed class PuppetBody
        {
            public readonly ResidentView Rv;
            public readonly EvoFighterView Fv;
            public float Off;
            public readonly Func<P3, float> Ground;
            public long Used;

            public PuppetBody(ResidentView rv, BuddyTuneFile tune, int seed)
            {
                Rv = rv;
                // The delegate is created once and the same instance is handed to the view.
                Ground = GroundAt;
                Fv = new EvoFighterView(rv, tune, seed);
                Fv.Ground = Ground;
            }

            float GroundAt(P3 p)
            {
                return EvoMoveHost.GroundAt(p) + Off;
            }

            public bool Alive
            {
                get
                {
                    return Rv != null && Rv.Anchor != null && Rv.ActRoot != null
                        && Fv != null && Fv.Alive;
                }
            }

            /// <summary>
            /// `Off` is the drawn height above the host ground at that spot: drawn y 1.3 over
            /// ground 1.0 gives 0.3.
            /// </summary>
            public void Place()
            {
                P3 pos = Rv.DrawnPos;
                Off = pos.y - EvoMoveHost.GroundAt(pos);
                Fv.Home = pos;
            }
        }

        /// <summary>
        /// Times are seconds since `Start`, after `Lead`. A negative `EvRelease` or `DodgeAt` means
        /// that moment does not happen. `W`, `Size`, `Count` and `Life` are pushed around every
        /// effect call of the run.
        /// </summary>
        sealed class PlayRun
        {
            public bool Active;
            public bool Started;
            public bool Full;
            public bool DPuppet;
            public bool WantSummon;
            public bool StrikeDone;
            public int State;
            public int Slot;
            public int React;
            public int Detail;
            public int GlobeSide;
            public string SlotName;
            public PuppetBody A;
            public PuppetBody D;
            public Entity War;
            public MoveSpec Spec;
            public MoveFx Move;
            public MoveCtx Ctx;
            public Pal Pal;
            public float T;
            public float Lead;
            public float EvCharge;
            public float EvRelease;
            public float EvImpact;
            public float EvStrike;
            public float DodgeAt;
            public float EndAt;
            public float OutT;
            public float W;
            public float Size;
            public float Count;
            public float Life;
            public bool FCharge;
            public bool FRelease;
            public bool FImpact;
            public Fx2Shape Globe;
        }
    }
}
