/*
 * Decides, on each Tick, which action clip the actor's ActPlayer runs in the Act slot, and fills
 * the public fields that the bridge reads afterwards. A craft act the actor owns comes first: a
 * new act or round starts a clip timed to the act's length, and Outputs then sets gaze, hold and
 * aim. With no owned act, a pending invent clip plays first, otherwise a loop chosen by LabelLoop.
 * _mine records the clip this instance started; every stop checks that the slot still holds it.
 * Group ids are looked up once per process by Cache into static fields.
 */
using System;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Body.Kit;

namespace Buddies.Habitat.Live {
    public sealed class CraftCues {
        /// <summary>
        /// -1 means not yet loaded. Cache sets this field last, to int.MaxValue when craft.make is
        /// missing, so the fast check still passes and Pick and Variant treat it as no group.
        /// </summary>
        private static int _gMake = -1;      // derived from library in Cache()
        private static int _gTeach, _gTinker, _gStudy, _gSurvey, _gWater, _gWeed, _gHarvest;
        private static int _gSit, _gSeated, _gSlide, _gSwing, _gPush, _gFly, _gLook;
        private static int _gHunt, _gClimb, _gWade, _gGive, _gInvent;
        private static readonly object _lock = new object();
        private readonly ValeActor _a;
        private readonly VarPick _pick;
        /// <summary>
        /// The clip this instance started and its group id; cleared to null and -1 once the
        /// player's Act slot holds anything else.
        /// </summary>
        private ActClip _mine;
        private int _mineGroup = -1;
        /// <summary>
        /// _kind is the make variant 0 to 3 chosen in Start, _learner a resident index or -1, and
        /// _tk0 and _tk1 the part kinds found by TinkerKinds.
        /// </summary>
        private int _act, _kind = -1, _learner = -1, _tk0 = -1, _tk1 = -1;
        /// <summary>
        /// An owned act with the same act number but a different ActRound counts as new and
        /// restarts the clip.
        /// </summary>
        private long _round = -1;
        private double _now, _t0, _dur = 1.0, _graceUntil = -1, _yieldUntil = -1, _aimUntil = -1, _inventUntil = -1, _hookAt = -1;
        /// <summary>
        /// _invSeen is the last Invented bitmask, -1 before the first read; _invPending is an
        /// invent index waiting for a chance to play.
        /// </summary>
        private int _invSeen = -1, _invPending = -1;
        /// <summary>
        /// A climb or wade loop and the time it is held after the ground stops reporting it.
        /// </summary>
        private int _groundLoop = -1;
        private double _groundKeep = -1;
        public const double AIM_KEEP = 1.5;
        private const double LOOP_GRACE = 0.7;
        private const float REACH_FWD = 0.42f, REACH_UP_K = 0.5f;
        private const double INVENT_WAIT = 4.0;
        private const double SEAT_AT_U = 1.2;
        private const double GROUND_KEEP = 0.8;

        // outputs for the bridge
        public bool GazeOn; public double GazeX, GazeY, GazeH;
        public float HoldFwd, HoldUp;
        public double AimX, AimY, AimH;
        public int PropRecipe = -1, PropDesign, PropHue, PropThing = -1;
        public bool PropFull;
        public float Pouring;
        public int TinkerKind0 = -1, TinkerKind1 = -1; public bool TinkerOn;
        public bool Slide, Swing, Seat, Fly;
        public int SwingThing = -1;
        public double SwingX, SwingY, SeatX, SeatY;
        public int InventedNow = -1;

        public CraftCues(ValeActor actor, string seed) {
            _a = actor;
            uint h = 2166136261u;
            string s = "craft-cues-v1|" + seed;
            // Hashes the prefixed seed character by character, then mixes the bits, so the same
            // seed always gives VarPick the same start.
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            h ^= h >> 16; h *= 0x85ebca6bu; h ^= h >> 13; h *= 0xc2b2ae35u; h ^= h >> 16;
            // A zero hash is replaced by a fixed nonzero seed.
            _pick = new VarPick(h == 0 ? 0x9E3779B9u : h, 512);
            Cache();
        }
        private static void Cache() {
            if (_gMake >= 0) return;
            lock (_lock) {
                // Checked again under the lock so only one thread performs the lookups.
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
                int m = ActRegistry.IdOf("craft.make");
                _gMake = m >= 0 ? m : int.MaxValue;
            }
        }
        public int Act { get { return _act; } }
        /// <summary>
        /// Null whenever the Act slot no longer holds the clip this instance started, even if _mine
        /// is still set.
        /// </summary>
        public ActClip Playing { get { return _mine != null && _a.Player.Current(ActSlot.Act) == _mine ? _mine : null; } }
        /// <summary>
        /// True for AIM_KEEP after the last SetAim, which only act 1 calls.
        /// </summary>
        public bool AimValid(double now) { return now <= _aimUntil; }

        // ---- core mapping ---------------------------------------------------

        private static float MaxTempo(int act) {
            if (act == 2 || act == 3) return 2.0f;
            if (act == 4 || act == 12) return 1.6f;
            return 2.5f;
        }
        /// <summary>
        /// These acts keep their loop clip across rounds and get LOOP_GRACE after they end.
        /// </summary>
        private static bool LoopAct(int act) {
            return act == 7 || act == 8 || act == 9 || act == 10 || act == 11;
        }
        /// <summary>
        /// Uses the _now of the last Tick: yielding at 10.0 blocks Start and StartGroup until 11.5.
        /// </summary>
        public void Yield() {
            if (Playing != null) _a.Player.Stop(ActSlot.Act, 0.12f);
            _mine = null; _mineGroup = -1;
            _yieldUntil = _now + AIM_KEEP;
        }

        public void Tick(double now, Sim sim, ActorView v, bool any, CraftActView a, GroundRead g,
                         bool others, bool acts, bool held, float speed) {
            _now = now;
            // Per-tick outputs are reset here, so they are valid only after Tick returns;
            // positions such as GazeX and SwingX keep old values.
            GazeOn = false; HoldFwd = 0; HoldUp = 0; Pouring = 0; PropRecipe = -1; PropThing = -1;
            PropFull = false; TinkerOn = false; Slide = false; Swing = false; Seat = false; Fly = false;
            InventedNow = -1;
            ActPlayer p = _a.Player;
            // Forgets the clip if the player has replaced or finished it.
            bool mine = _mine != null && p.Current(ActSlot.Act) == _mine;
            if (!mine) { _mine = null; _mineGroup = -1; }

            bool hard = v.Dead || v.Asleep || v.Held || v.Play.InBout || v.Play.Puppet
                        || sim == null || sim.World == null || sim.World.Carried;
            ValeShared vs = sim != null && sim.World != null ? sim.World.Shared : null;
            bool live = vs != null && vs.Craft != null;
            CraftLife L = live ? sim.Craft : null;
            // 0 means no owned act this tick, which sends control to the idle path below.
            int act = !hard && acts && any && CraftAct.Owned(a.Act) ? a.Act : 0;

            if (live) {
                // Runs before the act logic because it may start the invent clip, so mine is read
                // again.
                Invent(L, hard, acts, act != 0, mine);
                mine = _mine != null && p.Current(ActSlot.Act) == _mine;
            }
            // Must come before LabelLoop, which reads the Seat and Slide flags set here.
            if (!hard && L != null) States(sim, vs, L, any, a, held);

            if (act != 0) {
                if (act != _act || a.ActRound != _round) {
                    _act = act; _round = a.ActRound; _t0 = now;
                    // With no usable end, 12 rounds are assumed.
                    long rounds = a.ActEnd > a.ActRound ? a.ActEnd - a.ActRound : 12;
                    // For example, 24 rounds at speed 1 give 2.0; speed is floored at 0.25, so 12
                    // rounds at speed 0.1 give 4.0.
                    _dur = rounds / (12.0 * Math.Max(0.25, speed));
                    int sellenor = GroupOfAct(act, rounds);
                    // Only act 1 longer than 9 rounds, which GroupOfAct maps to the teach group,
                    // looks for a learner.
                    _learner = act == 1 && rounds > 9 ? Reports.LearnerOf(sim) : -1;
                    if (act == 2) TinkerKinds(sim, vs, a);
                    Hooks(act, a);
                    // Switch when the actor is not already in a fitting looping clip for this act.
                    if (!(LoopAct(act) && mine && _mine.End == ActEnd.Loop && _mineGroup == sellenor)) {
                        // Inside the yield window the act is still recorded, so no clip starts
                        // until the next act or round.
                        if (now >= _yieldUntil) Start(sim, a, sellenor, rounds, speed);
                    }
                }
                // Refreshed on every owned tick, so the grace runs from the last owned tick.
                if (LoopAct(act)) _graceUntil = now + LOOP_GRACE;
                mine = _mine != null && p.Current(ActSlot.Act) == _mine;
                // Returns here so the idle loops below never compete with an owned act.
                Outputs(sim, vs, a, mine);
                return;
            }

            // Any hard condition ends this instance's own clip at once.
            if (mine && hard) { p.Stop(ActSlot.Act, 0.12f); _mine = null; _mineGroup = -1; mine = false; }
            if (_act != 0) {
                // A looping clip of a loop act stays on through the grace window; returning keeps
                // _act set, so the next tick checks again.
                if (mine && _mine.End == ActEnd.Loop && LoopAct(_act)) {
                    if (now < _graceUntil) return;
                    p.Stop(ActSlot.Act, 0.35f); _mine = null; _mineGroup = -1; mine = false;
                }
                _act = 0; _round = -1;
            }
            if (hard || L == null) return;

            if (_invPending >= 0) {
                // The pending invent plays once acts are allowed and the yield window has passed,
                // within INVENT_WAIT of the invention.
                if (acts && now <= _inventUntil && now >= _yieldUntil) {
                    if (mine) { p.Stop(ActSlot.Act, 0.10f); _mine = null; _mineGroup = -1; }
                    StartGroup(_gInvent, -1, 1f, 0.10f); _invPending = -1; return;
                }
                // Dropped once the window lapses or acts are disallowed.
                if (now > _inventUntil || !acts) _invPending = -1;
            }
            // An invent clip is left to finish without being replaced by a loop.
            if (mine && _mineGroup == _gInvent) return;

            // Idle loops are chosen only when acts are allowed and others is false.
            int tag = acts && !others ? LabelLoop(sim, vs, L, any, a, g, v) : -1;
            if (tag < 0) {
                // With no loop wanted, only a looping clip is stopped; a one-shot plays out.
                if (mine && _mine.End == ActEnd.Loop) { p.Stop(ActSlot.Act, 0.35f); _mine = null; _mineGroup = -1; }
                return;
            }
            if (mine && _mineGroup == tag) return;
            if (mine && _mine.End == ActEnd.Loop) { p.Stop(ActSlot.Act, 0.3f); _mine = null; _mineGroup = -1; mine = false; }
            // Does not start over a clip owned elsewhere or during the yield window.
            if (mine || p.Busy(ActSlot.Act) || now < _yieldUntil) return;
            // Wade takes variant 1 if the nature loves ponds, otherwise 0; every other tag lets
            // VarPick choose.
            int variant = tag == _gWade ? (Nature.Of(sim).LovesPond ? 1 : 0) : -1;
            StartGroup(tag, variant, -1f, 0.4f);
        }

        /// <summary>
        /// Act 1 splits by length: 9 rounds or fewer make, more teach. Unknown acts give -1, which
        /// Pick treats as no group.
        /// </summary>
        private int GroupOfAct(int act, long rounds) {
            switch (act) {
                case 1:  return rounds <= 9 ? _gMake : _gTeach;
                case 2:  return _gTinker;
                case 3:  return _gStudy;
                case 4:  return _gSurvey;
                case 5:  return _gWater;
                case 6:  return _gWeed;
                case 13: return _gHarvest;
                case 7:  return _gSit;
                case 8:  return _gSlide;
                case 9:  return _gSwing;
                case 10: return _gPush;
                case 11: return _gFly;
                case 12: return _gLook;
                default: return -1;
            }
        }

        private void Start(Sim sim, CraftActView a, int sellenor, long rounds, float speed) {
            _kind = -1;
            ActClip clip;
            float tempo, xf;
            // The cap is raised 1.6 times at speeds above 1.5, for example 2.5 to 4.0.
            float max = MaxTempo(a.Act) * (speed > 1.5f ? 1.6f : 1f);
            if (sellenor == _gMake) {
                int s = Reports.CarryKind(sim);
                // Carry kinds 15, 14 and 13 choose make variants 0, 1 and 2; anything else chooses
                // 3, and Outputs shapes the motion by this _kind.
                _kind = s == 15 ? 0 : s == 14 ? 1 : s == 13 ? 2 : 3;
                clip = Variant(sellenor, _kind);
            } else clip = Pick(sellenor);
            if (clip == null) return;
            xf = 0.12f;
            // Looping clips take a jittered temper tempo, with swing and push fixed at 1, since a
            // loop has no act length to fit.
            if (clip.End == ActEnd.Loop) {
                tempo = (sellenor == _gSwing || sellenor == _gPush ? 1f : _a.Temper.Tempo * (1f + _pick.Jitter(0.06f)))
                        * (speed > 1.5f ? 1.6f : 1f);
                xf = 0.35f;
            } else {
                // One-shots are stretched to the act length: a clip of Dur 2.0 with _dur 0.5 gives
                // 4.0, capped by max; Dur 0.5 with _dur 2.0 gives 0.25, raised to 0.6.
                tempo = Clamp((float)(clip.Dur / Math.Max(0.05, _dur)), 0.6f, max);
            }
            float ampl = _a.Temper.Expressive * (1f + _pick.Jitter(0.08f));
            _a.Player.Play(ActSlot.Act, clip, tempo, ampl, _pick.Chance(0.5f), xf);
            _mine = clip; _mineGroup = sellenor;
        }

        /// <summary>
        /// A positive tempo is used as given; otherwise the jittered temper tempo. Unlike Start, it
        /// does no fitting to a duration.
        /// </summary>
        private void StartGroup(int sellenor, int variant, float tempo, float xf) {
            ActClip clip = variant >= 0 ? Variant(sellenor, variant) : Pick(sellenor);
            if (clip == null) return;
            float t = tempo > 0f ? tempo : _a.Temper.Tempo * (1f + _pick.Jitter(0.06f));
            float ampl = _a.Temper.Expressive * (1f + _pick.Jitter(0.08f));
            _a.Player.Play(ActSlot.Act, clip, t, ampl, _pick.Chance(0.5f), xf);
            _mine = clip; _mineGroup = sellenor;
        }

        /// <summary>
        /// Priority order: give (act 39 with a gift, not walking), seated, hunt (act 32 while
        /// walking), climb on a grade of 0.45 or more while walking, then wade unless sliding.
        /// </summary>
        private int LabelLoop(Sim sim, ValeShared vs, CraftLife L, bool any, CraftActView a,
                              GroundRead g, ActorView v) {
            if (any && a.Act == 39 && L.Gift != null && !v.Walking) return _gGive;
            if (Seat) return _gSeated;
            if (any && a.Act == 32 && v.Walking) return _gHunt;
            int tag = -1;
            if (g.Has && v.Walking && g.Grade >= 0.45) tag = _gClimb;
            else if (g.Has && g.Wading && !Slide) tag = _gWade;
            // A ground tag is held GROUND_KEEP after the ground stops reporting it, so short gaps
            // do not break the loop; sliding cancels it.
            if (tag >= 0) { _groundLoop = tag; _groundKeep = _now + GROUND_KEEP; return tag; }
            if (_groundLoop >= 0 && _now < _groundKeep && !Slide) return _groundLoop;
            _groundLoop = -1;
            return -1;
        }

        private void Invent(CraftLife L, bool hard, bool acts, bool owned, bool mineNow) {
            int now = L != null ? L.Invented : 0;
            // The first reading only sets a baseline, so inventions that exist before then are
            // never reported.
            if (_invSeen < 0) { _invSeen = now; return; }
            // Keeps only bits newly set since the last tick; bits that appear while hard are
            // consumed without a report.
            int bit = now & ~_invSeen; _invSeen = now;
            if (bit == 0 || hard) return;
            // The lowest new bit index from 0 to 22: old 0b0101 and new 0b1101 give bit 0b1000 and
            // k = 3; higher bits are ignored.
            int k = 0; while (k < 23 && (bit & (1 << k)) == 0) k++;
            if (k >= 23) return;
            // Reported even when the clip cannot be played.
            InventedNow = k;
            if (!acts || _gInvent < 0 || _gInvent == int.MaxValue) return;
            _invPending = k; _inventUntil = _now + INVENT_WAIT;
            // Plays at once if no act is owned and no yield is active; otherwise Tick plays it
            // later from _invPending.
            if (!owned && _now >= _yieldUntil) {
                if (mineNow) { _a.Player.Stop(ActSlot.Act, 0.10f); _mine = null; _mineGroup = -1; }
                StartGroup(_gInvent, -1, 1f, 0.10f);
                _invPending = -1;
            }
        }

        /// <summary>
        /// The flags hold only while the act is owned; swing and seat positions persist after their
        /// flag clears.
        /// </summary>
        private void States(Sim sim, ValeShared vs, CraftLife L, bool any, CraftActView a, bool held) {
            int act = any ? a.Act : 0;
            Slide = act == 8 && a.Owned;
            Fly = act == 11 && a.Owned;
            if (act == 9 && a.Owned) { Swing = true; SwingThing = a.Thing; SwingX = a.X; SwingY = a.Y; }
            // Act 43 seats the actor only within SEAT_AT_U of the act point, measured by
            // World2D.DistU over the shared span.
            if (act == 43 && sim.World != null
                && Dist(vs, sim.World.X, sim.World.Y, a.X, a.Y) <= SEAT_AT_U) {
                Seat = true; SeatX = a.X; SeatY = a.Y;
            }
            if (!held) return;
            PropRecipe = PropOf(sim, any, a, out PropThing, out PropFull, out PropDesign, out PropHue);
            // A held gift is lifted higher during act 39.
            if (PropRecipe == 20) { HoldUp = act == 39 ? 0.22f : 0.08f; HoldFwd = 0.08f; }
        }

        /// <summary>
        /// Returns 20 for a gift, with its design and hue. Returns -1 without craft state, with
        /// nothing carried, while owning act 11, or while owning act 8 with a carry other than 14.
        /// Otherwise returns the carry kind, with the held thing and cup state.
        /// </summary>
        public static int PropOf(Sim sim, bool any, CraftActView a, out int thing, out bool full,
                                 out int design, out int hue) {
            thing = -1; full = false; design = 0; hue = 0;
            CraftLife L = sim != null ? sim.Craft : null;
            ValeShared vs = sim != null && sim.World != null ? sim.World.Shared : null;
            if (L == null || vs == null || vs.Craft == null) return -1;
            if (L.Gift != null) { design = L.Gift.Craft; hue = L.Gift.Hue; return 20; }
            bool mid = any && a.Owned;
            if (a.Carrying < 0 || (mid && a.Act == 11) || (mid && a.Act == 8 && a.Carrying != 14)) return -1;
            thing = L.Holding; full = L.CupFull;
            return a.Carrying;
        }

        private void Outputs(Sim sim, ValeShared vs, CraftActView a, bool mineNow) {
            // Progress u: the player's phase for this instance's one-shot clip, otherwise elapsed
            // time over _dur, so t0 5, _dur 2 and now 6 give 0.5.
            double u = mineNow && _mine.End != ActEnd.Loop
                ? _a.Player.Phase(ActSlot.Act)
                : Clamp01((_now - _t0) / Math.Max(0.05, _dur));
            float reach = Reach((float)u);
            switch (a.Act) {
                case 1: {
                    double h = WorkH(a.Recipe, a.Thing, vs);
                    Gaze(a.X, a.Y, h); SetAim(a.X, a.Y, h);
                    // Looks at the learner only in the middle of the act, for u between 0.22 and
                    // 0.62.
                    if (_learner >= 0 && _learner < vs.Residents.Count && u > 0.22 && u < 0.62) {
                        Sim learner = vs.Residents[_learner];
                        if (learner != null && learner.World != null) {
                            GazeX = learner.World.X; GazeY = learner.World.Y; GazeH = 1.4;
                        }
                    }
                    HoldFwd = REACH_FWD * reach;
                    // Work height 1.3 gives 0.15 up and 0.3 gives -0.35, clamped to -0.30, both
                    // scaled by reach.
                    HoldUp = Clamp((float)(h - 1.0) * REACH_UP_K, -0.30f, 0.90f) * reach;
                    float f = (float)u;
                    // Each make variant adds its own motion on top of the reach: dips, a forward
                    // wobble, or a raised or lowered middle section.
                    if (_learner >= 0) { HoldUp += 0.25f * Bump(f, 0.40f, 0.22f); }
                    else if (_kind == 0) HoldUp -= 0.13f * (Bump(f, 0.53f, 0.07f) + Bump(f, 0.73f, 0.07f));
                    else if (_kind == 1) HoldFwd += 0.14f * reach * (float)Math.Sin(2 * Math.PI * (f - 0.25f) * 1.6);
                    else if (_kind == 2) HoldUp += 0.06f * Smooth((f - 0.30f) / 0.15f) * (1f - Smooth((f - 0.80f) / 0.15f));
                    else if (_kind == 3) HoldUp -= 0.08f * Smooth((f - 0.35f) / 0.20f) * (1f - Smooth((f - 0.75f) / 0.15f));
                    break;
                }
                case 3:  Gaze(a.X, a.Y, WorkH(a.Recipe, a.Thing, vs)); break;
                case 5: {
                    Gaze(a.X, a.Y, 0.2);
                    HoldFwd = 0.38f * reach; HoldUp = -0.30f * reach;
                    // The pour rises over u 0.25 to 0.5 and fades over u 0.82 to 0.97.
                    Pouring = Smooth(((float)u - 0.25f) / 0.25f) * (1f - Smooth(((float)u - 0.82f) / 0.15f));
                    break;
                }
                case 6:  Gaze(a.X, a.Y, 0.15); break;
                case 13: Gaze(a.X, a.Y, 0.7); break;
                case 7: {
                    int res = a.Recipe;
                    // For this act a.Recipe holds a resident index; if it is out of range, the
                    // gaze falls back to the act point.
                    Sim target = res >= 0 && vs != null && res < vs.Residents.Count ? vs.Residents[res] : null;
                    if (target != null && target.World != null) Gaze(target.World.X, target.World.Y, 1.7);
                    else Gaze(a.X, a.Y, 1.7);
                    break;
                }
                case 10: {
                    int res = a.Recipe;
                    Sim other = res >= 0 && vs != null && res < vs.Residents.Count ? vs.Residents[res] : null;
                    if (other != null && other.World != null) Gaze(other.World.X, other.World.Y, 1.3);
                    else Gaze(a.X, a.Y, 1.3);
                    break;
                }
                case 2: {
                    // The kinds come from TinkerKinds, called only when the act starts.
                    TinkerOn = _tk0 >= 0; TinkerKind0 = _tk0; TinkerKind1 = _tk1;
                    break;
                }
            }
        }
        private void Gaze(double x, double y, double h) { GazeOn = true; GazeX = x; GazeY = y; GazeH = h; }
        private void SetAim(double x, double y, double h) { AimX = x; AimY = y; AimH = h; _aimUntil = _now + AIM_KEEP; }

        /// <summary>
        /// Work heights by recipe; unlisted recipes use 0.8.
        /// </summary>
        private static double WorkH(int recipe, int thing, ValeShared vs) {
            switch (recipe) {
                case 0:  case 2:  case 6:
                case 11: case 12: case 14: return 0.3;
                case 1:  case 3:  case 7:
                case 8:  return 0.6;
                case 4:  case 9:  case 13:
                case 15: case 22: return 0.9;
                case 5:  case 10: case 16:
                case 17: case 18: case 19: return 1.3;
                default: return 0.8;
            }
        }

        private void TinkerKinds(Sim sim, ValeShared vs, CraftActView a) {
            _tk0 = -1; _tk1 = -1;
            RecipeSpec spec = CraftRecipes.Of(a.Recipe);
            // Recipe 20 takes its two kinds from Reports and leaves both at -1 if none are found.
            if (a.Recipe == 20) {
                int p0, p1;
                if (Reports.TrinketPawsOf(sim, out p0, out p1)) { _tk0 = p0; _tk1 = p1; }
                return;
            }
            if (spec == null || spec.Parts.Length == 0) return;
            _tk0 = spec.Parts[0];
            // The second kind is the first part that differs from the first, or the first kind
            // again if all parts match.
            for (int i = 1; i < spec.Parts.Length; i++) if (spec.Parts[i] != _tk0) { _tk1 = spec.Parts[i]; break; }
            if (_tk1 < 0) _tk1 = _tk0;
        }

        /// <summary>
        /// Fires one sound cue per act start; acts 9 and 10 share the swing sound.
        /// </summary>
        private void Hooks(int act, CraftActView a) {
            switch (act) {
                case 1:  CraftSounds.Hook(CraftSounds.MAKE,   a.X, a.Y, 0.6f); break;
                case 8:  CraftSounds.Hook(CraftSounds.SLIDE,  a.X, a.Y, 0.8f); break;
                case 9:
                case 10: CraftSounds.Hook(CraftSounds.SWING,  a.X, a.Y, 0.5f); break;
                case 11: CraftSounds.Hook(CraftSounds.KITE,   a.X, a.Y, 0.5f); break;
            }
        }
        private static double Dist(ValeShared vs, double x0, double y0, double x1, double y1) {
            return vs == null ? 0 : World2D.DistU(vs.Span, x0, y0, x1, y1);
        }
        private ActClip Pick(int group) {
            // -1 and int.MaxValue both mean no group.
            if (group < 0 || group == int.MaxValue) return null;
            ActGroup g = ActRegistry.Get(group);
            return g == null ? null : g.Pick(_pick, _a.Temper);
        }
        private static ActClip Variant(int group, int i) {
            ActGroup g = group >= 0 && group != int.MaxValue ? ActRegistry.Get(group) : null;
            // An out-of-range index falls back to variant 0.
            return g == null || g.Variants.Length == 0 ? null : g.Variants[i >= 0 && i < g.Variants.Length ? i : 0];
        }
        private static float Clamp(float x, float lo, float hi) { return x < lo ? lo : x > hi ? hi : x; }
        private static double Clamp01(double x) { return x < 0 ? 0 : x > 1 ? 1 : x; }
        /// <summary>
        /// Smoothstep on x clamped to 0 to 1.
        /// </summary>
        private static float Smooth(float x) { x = x < 0 ? 0 : x > 1 ? 1 : x; return x * x * (3f - 2f * x); }
        /// <summary>
        /// A triangle that peaks at 1 when u equals c and is 0 at a distance of w or more.
        /// </summary>
        private static float Bump(float u, float c, float w) { float d = Math.Abs(u - c); return d >= w ? 0f : 1f - d / w; }
        // Reads the piece: arm rises, holds the thing out, sets it back down.
        private static float Reach(float u) { return Smooth(u / 0.25f) * (1f - Smooth((u - 0.78f) / 0.22f)); }
    }
}
