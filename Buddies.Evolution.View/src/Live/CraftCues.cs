/*
 * Picks and plays one actor's craft-related expression clips and publishes the cue fields that
 * other code reads: gaze point, hold offsets, prop, pouring amount and the swing, seat, slide and
 * fly flags. Tick takes the current time and the actor's sim state. It clears the cues and checks
 * whether the clip it started is still the slot's current clip. It then records new inventions and
 * sets the state flags. After that it either follows the owned craft act, or it winds down and
 * plays a pending invent clip or an ambient ground or label loop. Group ids are looked up once
 * into statics shared by every instance. CraftSounds is a static table that Hooks updates when a
 * new act or round starts.
 */
using System;
using Buddies.Body.Kit;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;

namespace Buddies.Evolution.View.Live
{
    public sealed class CraftCues
    {
        /// <summary>
        /// Time, in the units of the `now` passed to Tick, that an aim set by SetAim stays valid;
        /// Yield reuses it as the window in which new clips are held back.
        /// </summary>
        public const double AIM_KEEP = 1.5;
        /// <summary>
        /// How long a looping craft clip keeps playing after its act stops being desired; Tick
        /// renews it on every call while a loop act is desired.
        /// </summary>
        const double LOOP_GRACE = 0.7;
        /// <summary>
        /// Scales for MAKE hold offsets; REACH_UP_K turns the work height above 1 into upward hold.
        /// </summary>
        const float REACH_FWD = 0.42f, REACH_UP_K = 0.5f;
        /// <summary>
        /// Window after an invention during which its clip may still be started.
        /// </summary>
        const double INVENT_WAIT = 4.0;
        /// <summary>
        /// How long a climb or wade label sticks after the ground last called for it; WorkH also
        /// returns this value as its default height.
        /// </summary>
        const double GROUND_KEEP = 0.8;
        /// <summary>
        /// Greatest DistU distance from the actor at which a SEATED act sets Seat.
        /// </summary>
        const double SEAT_AT_U = 1.2;

        ValeActor _a;
        VarPick _pick;
        /// <summary>
        /// Clip this instance last started; it counts as playing only while it is the Expression
        /// slot's current clip.
        /// </summary>
        ActClip _mine;
        /// <summary>
        /// _act and _round identify the act being followed, _kind picks the MAKE variant, _learner
        /// is a resident index or -1, and _tk0/_tk1 are tinker part kinds.
        /// </summary>
        int _mineGroup = -1, _act, _kind = -1, _learner = -1, _tk0 = -1, _tk1 = -1;
        long _round = -1;
        /// <summary>
        /// _t0 is when the current act started; _dur is its expected length, used to stretch
        /// one-shot clips and to drive progress.
        /// </summary>
        double _now, _t0, _dur = 1;
        double _graceUntil = -1, _yieldUntil = -1, _aimUntil = -1;
        double _inventUntil = -1, _hookAt = -1;
        /// <summary>
        /// _invSeen is the last Invented bitmask (-1 until first sampled); _invPending is an
        /// invented bit still waiting for its clip.
        /// </summary>
        int _invSeen = -1, _invPending = -1;
        int _groundLoop = -1;
        double _groundKeep = -1;

        /// <summary>
        /// Cues reset at the top of every Tick; the positions, aim, swing and seat coordinates,
        /// design, hue and tinker kinds keep old values, so read them only while their flag is set.
        /// </summary>
        public bool GazeOn;
        public int PropRecipe = -1, PropThing = -1, TinkerKind0 = -1, TinkerKind1 = -1;
        public int SwingThing = -1, InventedNow = -1;
        public bool TinkerOn, Slide, Swing, Seat, Fly;
        public double GazeX, GazeY, GazeH;
        public float HoldFwd, HoldUp;
        public double AimX, AimY, AimH;
        public int PropDesign, PropHue;
        public bool PropFull;
        public float Pouring;
        public double SwingX, SwingY, SeatX, SeatY;

        /// <summary>
        /// Group ids shared by all instances; _gMake of -1 means not yet cached, and Pick and
        /// Variant treat negative or int.MaxValue ids as having no clip.
        /// </summary>
        static int _gMake = -1, _gTeach, _gTinker, _gStudy, _gSurvey, _gWater;
        static int _gWeed, _gHarvest, _gSit, _gSeated, _gSlide, _gSwing, _gPush;
        static int _gFly, _gLook, _gHunt, _gClimb, _gWade, _gGive, _gInvent;

        static readonly object _lock = new object();

        /// <summary>
        /// Hashes the seed so the same seed always yields the same VarPick sequence; a zero hash is
        /// swapped for a fixed nonzero seed.
        /// </summary>
        public CraftCues(ValeActor actor, string seed)
        {
            _a = actor;
            uint h = 2166136261u;
            string ss = "craft-cues-v1|" + seed;
            // 32-bit FNV-1a over the characters; the fixed prefix makes the result differ from a
            // hash of the bare seed.
            for (int i = 0; i < ss.Length; i++) { h ^= ss[i]; h *= 16777619u; }
            // Murmur3-style finalizer that spreads the hash bits.
            h ^= h >> 16; h *= 0x85ebca6bu; h ^= h >> 13; h *= 0xc2b2ae35u; h ^= h >> 16;
            _pick = new VarPick(h == 0 ? 0x9e3779b9u : h, 512);
            Cache();
        }

        /// <summary>
        /// Double-checked: the outer test skips the lock once cached, and the inner test stops a
        /// second thread from loading again.
        /// </summary>
        static void Cache()
        {
            if (_gMake >= 0) return;
            lock (_lock)
            {
                if (_gMake >= 0) return;
                Library.EnsureLoaded();
                _gTeach = ActRegistry.IdOf("craft.teach"); _gTinker = ActRegistry.IdOf("craft.tinker");
                _gStudy = ActRegistry.IdOf("craft.study"); _gSurvey = ActRegistry.IdOf("craft.survey");
                _gWater = ActRegistry.IdOf("craft.water"); _gWeed = ActRegistry.IdOf("craft.weed");
                _gHarvest = ActRegistry.IdOf("craft.harvest"); _gSit = ActRegistry.IdOf("craft.sit");
                _gSeated = ActRegistry.IdOf("craft.seated"); _gSlide = ActRegistry.IdOf("craft.slide");
                _gSwing = ActRegistry.IdOf("craft.swing"); _gPush = ActRegistry.IdOf("craft.push");
                _gFly = ActRegistry.IdOf("craft.fly"); _gLook = ActRegistry.IdOf("craft.look");
                _gHunt = ActRegistry.IdOf("craft.hunt"); _gClimb = ActRegistry.IdOf("craft.climb");
                _gWade = ActRegistry.IdOf("craft.wade"); _gGive = ActRegistry.IdOf("craft.give");
                _gInvent = ActRegistry.IdOf("craft.invent");
                int mk = ActRegistry.IdOf("craft.make");
                // _gMake is written last, so a nonnegative value means the rest are set; a missing
                // make group becomes int.MaxValue, which still counts as cached but yields no
                // clip.
                _gMake = mk >= 0 ? mk : int.MaxValue;
            }
        }

        public int Act { get { return _act; } }
        /// <summary>
        /// Null once another clip has taken the Expression slot or ours has ended.
        /// </summary>
        public ActClip Playing { get { return _mine != null && _a.Player.Current(ActSlot.Expression) == _mine ? _mine : null; } }
        /// <summary>
        /// True for AIM_KEEP after the last SetAim, which only the MAKE branch of Outputs calls.
        /// </summary>
        public bool AimValid(double now) { return now <= _aimUntil; }

        /// <summary>
        /// Upper tempo bound for one-shot clips stretched to fit an act's duration.
        /// </summary>
        static float MaxTempo(int act)
        {
            if (act == CraftAct.TINKER || act == CraftAct.STUDY) return 2f;
            if (act == CraftAct.SURVEY || act == CraftAct.LOOK) return 1.6f;
            return 2.5f;
        }
        /// <summary>
        /// Acts whose looping clip is kept across rounds and given LOOP_GRACE when the act ends.
        /// </summary>
        static bool LoopAct(int act) { return act == CraftAct.SIT || act == CraftAct.SLIDE || act == CraftAct.SWING || act == CraftAct.PUSH || act == CraftAct.FLY; }

        /// <summary>
        /// Uses _now from the last Tick, so new clips are held back for AIM_KEEP after that time.
        /// </summary>
        public void Yield()
        {
            if (Playing != null) _a.Player.Stop(ActSlot.Expression, 0.12f);
            _mine = null; _mineGroup = -1; _yieldUntil = _now + AIM_KEEP;
        }

        public void Tick(double now, Sim sim, ActorView v, bool any, CraftActView a,
                         GroundRead g, bool others, bool acts, bool held, float speed)
        {
            _now = now; GazeOn = false; HoldFwd = 0; HoldUp = 0; Pouring = 0;
            PropRecipe = -1; PropThing = -1; PropFull = false;
            TinkerOn = false; Slide = false; Swing = false; Seat = false; Fly = false;
            InventedNow = -1;

            ActPlayer player = _a.Player;
            // Forget our clip if it ended or was replaced, so later steps don't stop a clip we
            // don't own.
            bool minePlaying = _mine != null && player.Current(ActSlot.Expression) == _mine;
            if (!minePlaying) { _mine = null; _mineGroup = -1; }

            // Any of these blocks every clip and state cue this tick.
            bool hard = v.Dead || v.Asleep || v.Held || v.Play.InBout || v.Play.Puppet
                        || sim == null || sim.World == null || sim.World.Carried;
            var vs = sim != null && sim.World != null ? sim.World.Shared : null;
            bool inApp = vs != null && vs.Craft != null;
            CraftLife L = inApp ? sim.Craft : null;

            // An act is followed only when not hard, acts are allowed, `any` is set and
            // CraftAct.Owned accepts it.
            int desired = !hard && acts && any && CraftAct.Owned(a.Act) ? a.Act : CraftAct.NONE;
            // Invent runs first and may stop or start a clip, so minePlaying is read again.
            if (inApp) { Invent(L, hard, acts, desired != CraftAct.NONE, minePlaying); minePlaying = _mine != null && player.Current(ActSlot.Expression) == _mine; }

            // States sets Seat and Slide before LabelLoop reads them below.
            if (!hard && L != null) States(sim, vs, L, any, a, held);

            if (desired != CraftAct.NONE)
            {
                // A new act or a new round of the same act restarts timing, sounds and the clip.
                if (desired != _act || a.ActRound != _round)
                {
                    _act = desired; _round = a.ActRound; _t0 = now;
                    // Example: ActRound 100 and ActEnd 124 give 24 rounds; at speed 1 _dur is
                    // 24/12 = 2.0, and speed 0.1 is raised to 0.25 for 8.0. Without a later end,
                    // 12 rounds are assumed.
                    long rounds = a.ActEnd > a.ActRound ? a.ActEnd - a.ActRound : 12;
                    _dur = rounds / (12.0 * Math.Max(0.25, speed));
                    int group = GroupOfAct(desired, rounds);
                    // Only a long MAKE, which GroupOfAct maps to the teach group, looks up a
                    // learner.
                    _learner = desired == CraftAct.MAKE && rounds > 9 ? Reports.LearnerOf(sim) : -1;
                    if (desired == CraftAct.TINKER) TinkerKinds(sim, vs, a);
                    Hooks(desired, a);
                    // A loop clip of the same group keeps playing across rounds; otherwise a new
                    // clip starts unless Yield's window is still open.
                    if (!(LoopAct(desired) && minePlaying && _mine.End == ActEnd.Loop && _mineGroup == group))
                        if (now >= _yieldUntil) Start(sim, a, group, rounds, speed);
                }
                // Renewed while the loop act is desired, so a short gap between acts doesn't cut
                // the loop.
                if (LoopAct(desired)) _graceUntil = now + LOOP_GRACE;
                minePlaying = _mine != null && player.Current(ActSlot.Expression) == _mine;
                Outputs(sim, vs, a, minePlaying);
                return;
            }

            if (minePlaying && hard) { player.Stop(ActSlot.Expression, 0.12f); _mine = null; _mineGroup = -1; minePlaying = false; }
            if (_act != CraftAct.NONE)
            {
                // The loop outlives its act until the grace ends; returning here also skips invent
                // and label handling meanwhile.
                if (minePlaying && _mine.End == ActEnd.Loop && LoopAct(_act))
                {
                    if (now < _graceUntil) return;
                    player.Stop(ActSlot.Expression, 0.35f); _mine = null; _mineGroup = -1; minePlaying = false;
                }
                _act = CraftAct.NONE; _round = -1;
            }
            if (hard || L == null) return;

            // A pending invent clip plays once acts are allowed, the yield window is over and its
            // deadline hasn't passed; it is dropped after the deadline or when acts are off.
            if (_invPending >= 0)
            {
                if (acts && now <= _inventUntil && now >= _yieldUntil)
                {
                    if (minePlaying) { player.Stop(ActSlot.Expression, 0.1f); _mine = null; _mineGroup = -1; }
                    StartGroup(_gInvent, -1, 1f, 0.1f);
                    _invPending = -1; return;
                }
                if (now > _inventUntil || !acts) _invPending = -1;
            }
            // A playing invent clip is never interrupted by label loops.
            if (minePlaying && _mineGroup == _gInvent) return;

            // Label and ground loops run only when acts are allowed and `others` is false.
            int loop = acts && !others ? LabelLoop(sim, vs, L, any, a, g, v) : -1;
            if (loop < 0)
            {
                if (minePlaying && _mine.End == ActEnd.Loop)
                { player.Stop(ActSlot.Expression, 0.35f); _mine = null; _mineGroup = -1; }
                return;
            }
            // The wanted loop is already ours, so let it continue.
            if (minePlaying && _mineGroup == loop) return;
            if (minePlaying && _mine.End == ActEnd.Loop)
            { player.Stop(ActSlot.Expression, 0.3f); _mine = null; _mineGroup = -1; minePlaying = false; }
            // Never start over a clip someone else holds on the slot, or during Yield's window.
            if (minePlaying || player.Busy(ActSlot.Expression) || now < _yieldUntil) return;
            // Wading picks variant 1 or 0 from the actor's nature; other loops pick by weight.
            int variant = loop == _gWade ? (Nature.Of(sim).LovesPond ? 1 : 0) : -1;
            StartGroup(loop, variant, -1f, 0.4f);
        }

        /// <summary>
        /// MAKE of up to 9 rounds maps to make and longer to teach; unlisted acts give -1, so Start
        /// finds no clip.
        /// </summary>
        int GroupOfAct(int act, long rounds)
        {
            switch (act)
            {
                case CraftAct.MAKE: return rounds <= 9 ? _gMake : _gTeach;
                case CraftAct.TINKER: return _gTinker;
                case CraftAct.STUDY: return _gStudy;
                case CraftAct.SURVEY: return _gSurvey;
                case CraftAct.WATER: return _gWater;
                case CraftAct.WEED: return _gWeed;
                case CraftAct.HARVEST: return _gHarvest;
                case CraftAct.SIT: return _gSit;
                case CraftAct.SLIDE: return _gSlide;
                case CraftAct.SWING: return _gSwing;
                case CraftAct.PUSH: return _gPush;
                case CraftAct.FLY: return _gFly;
                case CraftAct.LOOK: return _gLook;
                default: return -1;
            }
        }

        void Start(Sim sim, CraftActView a, int sellenor, long rounds, float speed)
        {
            _kind = -1;
            ActClip clip;
            if (sellenor == _gMake)
            {
                int kindOf = Reports.CarryKind(sim);
                // Carry kinds 15, 14 and 13 pick variants 0, 1 and 2; any other kind picks 3.
                // Outputs shapes the hold by the same index.
                _kind = kindOf == 15 ? 0 : kindOf == 14 ? 1 : kindOf == 13 ? 2 : 3;
                clip = Variant(sellenor, _kind);
            }
            else clip = Pick(sellenor);
            if (clip == null) return;
            float tempo, xf = 0.12f;
            if (clip.End == ActEnd.Loop)
            {
                // Swing and push loop at tempo 1; other loops take the temper tempo with a little
                // jitter. Above speed 1.5 all of them run 1.6 times faster.
                tempo = (sellenor == _gSwing || sellenor == _gPush ? 1f : _a.Temper.Tempo * (1f + _pick.Jitter(0.06f))) * (speed > 1.5f ? 1.6f : 1f);
                xf = 0.35f;
            }
            else
            {
                float max = MaxTempo(a.Act) * (speed > 1.5f ? 1.6f : 1f);
                // Stretches the clip to _dur: a 3.0 clip over 2.0 plays at 1.5, inside [0.6, 2.5]
                // for MAKE. The cap comes from a.Act, not from the group.
                tempo = Clamp((float)(clip.Dur / Math.Max(0.05, _dur)), 0.6f, max);
            }
            float exp = _a.Temper.Expressive * (1f + _pick.Jitter(0.08f));
            _a.Player.Play(ActSlot.Expression, clip, tempo, exp, _pick.Chance(0.5f), xf);
            _mine = clip; _mineGroup = sellenor;
        }

        /// <summary>
        /// A tempo of zero or less means the temper tempo with jitter.
        /// </summary>
        void StartGroup(int sellenor, int variant, float tempo, float xf)
        {
            ActClip clip = variant >= 0 ? Variant(sellenor, variant) : Pick(sellenor);
            if (clip == null) return;
            float t = tempo > 0 ? tempo : _a.Temper.Tempo * (1f + _pick.Jitter(0.06f));
            float exp = _a.Temper.Expressive * (1f + _pick.Jitter(0.08f));
            _a.Player.Play(ActSlot.Expression, clip, t, exp, _pick.Chance(0.5f), xf);
            _mine = clip; _mineGroup = sellenor;
        }

        /// <summary>
        /// Priority: give (gift held, standing still), seated, hunt (walking), climb (walking on a
        /// grade of at least 0.45), wade (not sliding). A ground label sticks for GROUND_KEEP, but
        /// not while sliding.
        /// </summary>
        int LabelLoop(Sim sim, ValeShared vs, CraftLife L, bool any, CraftActView a, GroundRead g, ActorView v)
        {
            if (any && a.Act == CraftAct.GIVING && L.Gift != null && !v.Walking) return _gGive;
            if (Seat) return _gSeated;
            if (any && a.Act == CraftAct.HUNTING && v.Walking) return _gHunt;
            int want = -1;
            if (g.Has && v.Walking && g.Grade >= 0.45) want = _gClimb;
            else if (g.Has && g.Wading && !Slide) want = _gWade;
            if (want >= 0) { _groundLoop = want; _groundKeep = _now + GROUND_KEEP; return want; }
            if (_groundLoop >= 0 && _now < _groundKeep && !Slide) return _groundLoop;
            _groundLoop = -1; return -1;
        }

        /// <summary>
        /// The first call only records a baseline, so earlier inventions never fire. Example: seen
        /// 0b0101 and now 0b0111 give fresh 0b0010 and bit 1. Only the lowest fresh bit below 23 is
        /// reported; the baseline is updated even when hard.
        /// </summary>
        void Invent(CraftLife L, bool hard, bool acts, bool owned, bool mineNow)
        {
            int now = L != null ? L.Invented : 0;
            if (_invSeen < 0) { _invSeen = now; return; }
            int fresh = now & ~_invSeen; _invSeen = now;
            if (fresh == 0 || hard) return;
            int bit = 0;
            while (bit < 23 && (fresh & (1 << bit)) == 0) bit++;
            if (bit >= 23) return;
            InventedNow = bit;
            // InventedNow is reported even when no invent clip can play.
            if (!acts || _gInvent < 0 || _gInvent == int.MaxValue) return;
            _invPending = bit; _inventUntil = _now + INVENT_WAIT;
            // With no owned act the clip plays now; otherwise it waits in _invPending until Tick's
            // idle path.
            if (!owned && _now >= _yieldUntil)
            {
                if (mineNow) { _a.Player.Stop(ActSlot.Expression, 0.1f); _mine = null; _mineGroup = -1; }
                StartGroup(_gInvent, -1, 1f, 0.1f);
                _invPending = -1;
            }
        }

        void States(Sim sim, ValeShared vs, CraftLife L, bool any, CraftActView a, bool held)
        {
            int act = any ? a.Act : CraftAct.NONE;
            Slide = act == CraftAct.SLIDE && a.Owned; Fly = act == CraftAct.FLY && a.Owned;
            if (act == CraftAct.SWING && a.Owned)
            { Swing = true; SwingThing = a.Thing; SwingX = a.X; SwingY = a.Y; }
            // Seat is set only when the seat is within SEAT_AT_U of the actor's world position.
            if (act == CraftAct.SEATED && sim.World != null && Dist(vs, sim.World.X, sim.World.Y, a.X, a.Y) <= SEAT_AT_U)
            { Seat = true; SeatX = a.X; SeatY = a.Y; }
            if (!held) return;
            PropRecipe = PropOf(sim, any, a, out PropThing, out PropFull, out PropDesign, out PropHue);
            // A held trinket is lifted higher while giving.
            if (PropRecipe == Recipe.TRINKET)
            {
                HoldUp = act == CraftAct.GIVING ? 0.22f : 0.08f; HoldFwd = 0.08f;
            }
        }

        /// <summary>
        /// Returns the carried prop's recipe, or -1. A gift takes priority as a trinket with its
        /// design and hue; thing and full come from the craft life.
        /// </summary>
        public static int PropOf(Sim sim, bool any, CraftActView a, out int thing, out bool full, out int design, out int hue)
        {
            thing = -1; full = false; design = 0; hue = 0;
            var L = sim != null ? sim.Craft : null;
            var vs = sim != null && sim.World != null ? sim.World.Shared : null;
            if (L == null || vs == null || vs.Craft == null) return -1;
            if (L.Gift != null) { design = L.Gift.Craft; hue = L.Gift.Hue; return Recipe.TRINKET; }
            bool owned = any && a.Owned;
            // No prop while nothing is carried or while flying, and none while sliding unless the
            // carried kind is 14.
            if (a.Carrying < 0 || (owned && a.Act == CraftAct.FLY) || (owned && a.Act == CraftAct.SLIDE && a.Carrying != 14)) return -1;
            thing = L.Holding; full = L.CupFull;
            return a.Carrying;
        }

        void Outputs(Sim sim, ValeShared vs, CraftActView a, bool mineNow)
        {
            // Progress u is our one-shot clip's phase, else the elapsed share of _dur; example:
            // _t0 10, _dur 2 and now 11 give 0.5.
            double u = mineNow && _mine.End != ActEnd.Loop ? _a.Player.Phase(ActSlot.Expression)
                     : Clamp01((_now - _t0) / Math.Max(0.05, _dur));
            // Reach eases from 0 to 1 over u 0 to 0.25, holds, and falls back to 0 from 0.78 to 1.
            float climb = Reach((float)u);
            switch (a.Act)
            {
                case CraftAct.MAKE:
                {
                    double h = WorkH(a.Recipe, a.Thing, vs);
                    Gaze(a.X, a.Y, h); SetAim(a.X, a.Y, h);
                    // Between 22% and 62% of a teach, the gaze turns to the learner at height 1.4.
                    if (_learner >= 0 && _learner < vs.Residents.Count && u > 0.22 && u < 0.62)
                    {
                        var lo = vs.Residents[_learner];
                        if (lo != null && lo.World != null) { GazeX = lo.World.X; GazeY = lo.World.Y; GazeH = 1.4; }
                    }
                    // Example: work height 1.3 gives 0.3 * 0.5 = 0.15 up at full reach; height 0.3
                    // gives -0.35, clamped to -0.3.
                    HoldFwd = REACH_FWD * climb; HoldUp = Clamp((float)(h - 1) * REACH_UP_K, -0.3f, 0.9f) * climb;
                    float w = (float)u;
                    // The learner case takes precedence over the _kind shapes; each case breaks
                    // after its one extra motion.
                    if (_learner >= 0) { HoldUp += 0.25f * Bump(w, 0.4f, 0.22f); break; }
                    if (_kind == 0) { HoldUp -= 0.13f * (Bump(w, 0.53f, 0.07f) + Bump(w, 0.73f, 0.07f)); break; }
                    if (_kind == 1) { HoldFwd += 0.14f * climb * (float)Math.Sin(6.2831853 * (w - 0.25f) * 1.6); break; }
                    if (_kind == 2) { HoldUp += 0.06f * Smooth((w - 0.3f) / 0.15f) * (1 - Smooth((w - 0.8f) / 0.15f)); break; }
                    if (_kind == 3) { HoldUp -= 0.08f * Smooth((w - 0.35f) / 0.2f) * (1 - Smooth((w - 0.75f) / 0.15f)); break; }
                    break;
                }
                case CraftAct.STUDY: Gaze(a.X, a.Y, WorkH(a.Recipe, a.Thing, vs)); break;
                case CraftAct.WATER:
                    Gaze(a.X, a.Y, 0.2); HoldFwd = 0.38f * climb; HoldUp = -0.3f * climb;
                    // Pouring rises from u 0.25 to 0.5 and falls from 0.82 to 0.97.
                    Pouring = Smooth(((float)u - 0.25f) / 0.25f) * (1 - Smooth(((float)u - 0.82f) / 0.15f));
                    break;
                case CraftAct.WEED: Gaze(a.X, a.Y, 0.15); break;
                case CraftAct.HARVEST: Gaze(a.X, a.Y, 0.7); break;
                case CraftAct.SIT:
                {
                    // For SIT and PUSH a.Recipe holds a resident index; if it is invalid, the gaze
                    // falls back to the act position.
                    int o = a.Recipe;
                    var f = o >= 0 && vs != null && o < vs.Residents.Count ? vs.Residents[o] : null;
                    if (f != null && f.World != null) Gaze(f.World.X, f.World.Y, 1.7); else Gaze(a.X, a.Y, 1.7);
                    break;
                }
                case CraftAct.PUSH:
                {
                    int o = a.Recipe;
                    var f = o >= 0 && vs != null && o < vs.Residents.Count ? vs.Residents[o] : null;
                    if (f != null && f.World != null) Gaze(f.World.X, f.World.Y, 1.3); else Gaze(a.X, a.Y, 1.3);
                    break;
                }
                // TINKER only publishes the part kinds that TinkerKinds picked when the act
                // started.
                case CraftAct.TINKER: TinkerOn = _tk0 >= 0; TinkerKind0 = _tk0; TinkerKind1 = _tk1; break;
            }
        }

        void Gaze(double x, double y, double h) { GazeOn = true; GazeX = x; GazeY = y; GazeH = h; }
        void SetAim(double x, double y, double h) { AimX = x; AimY = y; AimH = h; _aimUntil = _now + AIM_KEEP; }

        /// <summary>
        /// Maps a recipe to a work height; unlisted recipes fall back to 0.8 through GROUND_KEEP.
        /// </summary>
        static double WorkH(int recipe, int thing, ValeShared vs)
        {
            switch (recipe)
            {
                case 0:
                case 2:
                case 6:
                case 11:
                case 12:
                case 14: return 0.3;
                case 1:
                case 3:
                case 7:
                case 8: return 0.6;
                case 4:
                case 9:
                case 13:
                case 15:
                case 22: return 0.9;
                case 5:
                case 10:
                case 16:
                case 17:
                case 18:
                case 19: return 1.3;
                default: return GROUND_KEEP;
            }
        }

        /// <summary>
        /// Trinkets take their kinds from Reports. Otherwise the first part and the first differing
        /// part are used, the first kind twice if all match; example: parts {3, 3, 5} give 3 and 5.
        /// </summary>
        void TinkerKinds(Sim sim, ValeShared vs, CraftActView a)
        {
            _tk0 = -1; _tk1 = -1;
            var spec = CraftRecipes.Of(a.Recipe);
            if (a.Recipe == Recipe.TRINKET)
            {
                int p0, p1;
                if (Reports.TrinketPawsOf(sim, out p0, out p1)) { _tk0 = p0; _tk1 = p1; }
                return;
            }
            if (spec == null || spec.Parts.Length == 0) return;
            _tk0 = spec.Parts[0];
            for (int i = 1; i < spec.Parts.Length; i++) if (spec.Parts[i] != _tk0)
            { _tk1 = spec.Parts[i]; break; }
            if (_tk1 < 0) _tk1 = _tk0;
        }

        /// <summary>
        /// Called once per new act or round, so each sound is counted once per start.
        /// </summary>
        void Hooks(int act, CraftActView a)
        {
            switch (act)
            {
                case CraftAct.MAKE: CraftSounds.Hook(CraftSounds.MAKE, a.X, a.Y, 0.6f); break;
                case CraftAct.SLIDE: CraftSounds.Hook(CraftSounds.SLIDE, a.X, a.Y, 0.8f); break;
                case CraftAct.SWING: case CraftAct.PUSH: CraftSounds.Hook(CraftSounds.SWING, a.X, a.Y, 0.5f); break;
                case CraftAct.FLY: CraftSounds.Hook(CraftSounds.KITE, a.X, a.Y, 0.5f); break;
            }
        }

        static double Dist(ValeShared vs, double x0, double y0, double x1, double y1)
        {
            // Wrapped distance across the shared span; 0 when no shared world exists.
            return vs != null ? World2D.DistU(vs.Span, x0, y0, x1, y1) : 0;
        }

        ActClip Pick(int group)
        {
            if (group < 0 || group == int.MaxValue) return null;
            var g = ActRegistry.Get(group);
            if (g == null) return null;
            return g.Pick(_pick, _a.Temper);
        }
        static ActClip Variant(int group, int i)
        {
            var g = group >= 0 && group != int.MaxValue ? ActRegistry.Get(group) : null;
            if (g == null || g.Variants.Length == 0) return null;
            // An out-of-range variant index falls back to variant 0.
            return g.Variants[i >= 0 && i < g.Variants.Length ? i : 0];
        }
        static float Clamp(float x, float lo, float hi) { return x < lo ? lo : x > hi ? hi : x; }
        static double Clamp01(double x) { return x < 0 ? 0 : x > 1 ? 1 : x; }
        /// <summary>
        /// Smoothstep after clamping to [0, 1].
        /// </summary>
        static float Smooth(float x) { x = x < 0 ? 0 : x > 1 ? 1 : x; return x * x * (3 - 2 * x); }
        /// <summary>
        /// Triangle peaking at c with half-width w; example: u 0.45, c 0.4, w 0.22 gives 1 -
        /// 0.05/0.22, about 0.77.
        /// </summary>
        static float Bump(float u, float c, float w) { float d = u - c; if (d < 0) d = -d; return d < w ? 1 - d / w : 0; }
        static float Reach(float u) { return Smooth(u / 0.25f) * (1 - Smooth((u - 0.78f) / 0.22f)); }
    }

    /// <summary>
    /// Sounds are indexed by the constants below, which match the NAMES order. Fired counts the
    /// hooks for each sound and Level keeps the latest level, clamped to [0, 1].
    /// </summary>
    public static class CraftSounds
    {
        public static readonly string[] NAMES = {
            "craft.chime", "craft.splash", "craft.slide", "craft.swing", "craft.kite", "craft.make"
        };
        public const int CHIME = 0, SPLASH = 1, SLIDE = 2, SWING = 3, KITE = 4, MAKE = 5;
        public const int COUNT = 6;
        public static readonly int[] Fired = new int[COUNT];
        public static readonly float[] Level = new float[COUNT];

        public static void Hook(int id, double ux, double uy, float level)
        {
            if (id < 0 || id >= COUNT) return;
            Fired[id]++;
            Level[id] = level < 0 ? 0 : level > 1 ? 1 : level;
        }
        /// <summary>
        /// Sets a level without counting a fire.
        /// </summary>
        public static void Ambient(int id, float level)
        {
            if (id < 0 || id >= COUNT) return;
            Level[id] = level < 0 ? 0 : level > 1 ? 1 : level;
        }
    }
}
