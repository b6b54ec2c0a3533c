using System;
using Buddies.Body.Kit;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Habitat.Live
{
    /// The acts carried into the body: on a new row of the act view the
    /// actor starts that act's clip on the action slot, and the cue gives
    /// the room's answer around it: the eyes on the thing, the aim point,
    /// the body's held reach toward the work.
    public sealed class HearthCues
    {
        private readonly ValeActor _a;
        private readonly VarPick _pick;
        private ActClip _mine;
        private int _act = 0;
        private double _now, _t0;
        private double _lastX, _lastY; // where the eyes settle once the thing has been done

        public bool GazeOn;
        public double GazeX, GazeY, GazeH;
        /// Hold offsets (forward of, lift above, the body) for the hands
        /// while she works.
        public float HoldFwd, HoldUp;

        /// Where she is doing the thing: the world position and the height
        /// of the work point. It survives a missed round for AIM_KEEP seconds.
        public double AimX, AimY, AimH;

        /// Seconds the aim survives a one-round miss of the event's row.
        public const double AIM_KEEP = 1.5;

        /// A warm round that lapses for a tick or two must not drop the
        /// warm stance.
        private const double WARM_GRACE = 0.7;
        /// How long to look at one piece of decor before turning to the
        /// next. Fast enough that two or three Buddies admiring the same
        /// room aren't synchronized; slow enough that a still camera reads
        /// "taking it in," not "scanning."
        private const double ADMIRE_LOOK_S = 0.9;
        /// How far forward the hands reach toward a part, and how much of
        /// the part's height they follow.
        private const float REACH_FWD = 0.42f;
        private const float REACH_UP_K = 0.5f;

        // stance-group ids — resolved once, by NAME: the groups live in the
        // package.
        private static int _gFumble, _gBed, _gArrange, _gAdmire;
        private static int _gStretch, _gPractice, _gWarm, _gTend, _gGift;
        // The duty cycle: the carried kind picks the set-in variant; a round
        // where nothing is carried plays the generic settle and holds no kind.
        private static int _gSetIn = -1;
        // One lock for the statics: a double Cache would run the library's
        // by-name search twice instead of once.
        private static readonly object _lock = new object();

        private int _kind = -1; // 0 dish 1 sheet 2 book — the carried kind, re-derived each round
        private long _round = -1; // the act round the clip was started for
        private double _dur = 1.0; // seconds the act's rounds last at the current speed
        private double _graceUntil = -1;
        private double _yieldUntil = -1; // a managed card holds the slot
        private double _aimUntil = -1;

        public HearthCues(ValeActor actor, string seed)
        {
            _a = actor;
            // This actor's OWN draws — one stream, keyed by the actor's
            // seed, that no other consumer reads. The body's streams
            // belong to the expressive wobble and the breath: routing
            // MY draws there would shift every body decision that ran
            // afterwards.
            uint h = 2166136261u;
            string s = "hearth-cues-v1|" + seed;
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619u;
            }
            h ^= h >> 16;
            h *= 0x85ebca6bu;
            h ^= h >> 13;
            h *= 0xc2b2ae35u;
            h ^= h >> 16;
            // A zero hash is replaced so the stream is never seeded with zero.
            _pick = new VarPick(h == 0 ? 0x9e3779b9u : h, 512);
            Cache();
        }

        private static void Cache()
        {
            // Checked without the lock first, so that after the first resolve the constructor
            // never takes the lock.
            if (_gSetIn >= 0) return;
            lock (_lock)
            {
                if (_gSetIn >= 0) return;
                // The act library must be loaded before groups resolve by name.
                Library.EnsureLoaded();
                _gFumble = ActRegistry.IdOf("hearth.fumble");
                _gBed = ActRegistry.IdOf("hearth.makebed");
                _gArrange = ActRegistry.IdOf("hearth.arrange");
                _gAdmire = ActRegistry.IdOf("hearth.admire");
                _gStretch = ActRegistry.IdOf("hearth.stretch");
                _gPractice = ActRegistry.IdOf("hearth.practice");
                _gWarm = ActRegistry.IdOf("hearth.warm");
                _gTend = ActRegistry.IdOf("hearth.tend");
                _gGift = ActRegistry.IdOf("hearth.gifthome");
                int sg = ActRegistry.IdOf("hearth.setin");
                // _gSetIn is written last and doubles as the "resolved" flag, so the early return
                // only trips after every group has been looked up. int.MaxValue marks a missing
                // set-in group: it is non-negative, so the lookup is not retried, and Pick and
                // Variant treat it as no clip.
                _gSetIn = sg >= 0 ? sg : int.MaxValue; // max if missing: no clip, never resolved again
            }
        }
        public int Act
        {
            get { return _act; }
        }
        public ActClip Playing
        {
            get
            {
                // Returns null once any other clip has replaced ours on the action slot, even if
                // _mine has not been cleared yet.
                return _mine != null && _a.Player.Current(ActSlot.Action) == _mine ? _mine : null;
            }
        }
        /// Whether the aim point is still the event's own — within the grace
        /// that holds it through one missed round.
        public bool AimValid(double now)
        {
            return now <= _aimUntil;
        }

        /// Rounds each act's world lasts (not the clip's), at 12 rounds
        /// per second of full speed.
        public static int RoundsOf(int act)
        {
            switch (act)
            {
                case HearthAct.SETIN: return 8;
                case HearthAct.FUMBLE: return 6;
                case HearthAct.MAKE_BED: return 10;
                case HearthAct.ARRANGE: return 10;
                case HearthAct.ADMIRE: return 24;
                case HearthAct.STRETCH: return 12;
                case HearthAct.PRACTICE: return 8;
                case HearthAct.WARM: return 36;
                case HearthAct.TEND: return 10;
                case HearthAct.GIFT_HOME: return 8;
                default: return 12;
            }
        }
        /// Each pose's own ceiling decides how FAST it may play to fit the
        /// act's span; a slow gesture stays slow.
        private static float MaxTempo(int act)
        {
            switch (act)
            {
                case HearthAct.STRETCH: return 1.0f;
                case HearthAct.ADMIRE: return 1.5f;
                case HearthAct.MAKE_BED: return 2.0f;
                default: return 2.5f;
            }
        }
        /// A managed card has spoken, and the card's response owns the body
        /// for its span. The act yields the slot and resumes on its own once
        /// the grace has passed.
        public void Yield()
        {
            if (Playing != null) _a.Player.Stop(ActSlot.Action, 0.12f);
            _mine = null;
            // The yield window reuses AIM_KEEP, so a card holds the slot for 1.5 s from the moment
            // it speaks.
            _yieldUntil = _now + AIM_KEEP;
        }

        /// <summary>
        /// Called once per frame. The gaze and hold outputs are cleared first, so any path that
        /// returns early leaves the hands at rest and the gaze off.
        /// </summary>
        public void Tick(double now, Sim sim, ActorView v, bool any, HearthActView a, float speed)
        {
            _now = now;
            GazeOn = false;
            HoldFwd = 0;
            HoldUp = 0;
            ActPlayer pl = _a.Player;
            // The player may have put another clip on the action slot since the last tick. The
            // clip counts as ours only while it is still the current one, and otherwise the
            // reference is dropped.
            bool mineNow = _mine != null && pl.Current(ActSlot.Action) == _mine;
            if (!mineNow) _mine = null;
            // She is unavailable when dead, asleep, held, in a bout,
            // puppeted or carried, or when there is no world to act in.
            bool gone = v.Dead || v.Asleep || v.Held || v.Play.InBout
                        || v.Play.Puppet || sim == null || sim.World == null
                        || sim.World.Carried;
            // Zero means no act. It covers no act view, an act this cue does not own, and an actor
            // who is unavailable, and every such case takes the stop path below.
            int wanted = (!gone && any && HearthAct.Owned(a.Act)) ? a.Act : 0;

            if (wanted == 0)
            {
                if (mineNow)
                {
                    // The world event ended (or she became unavailable):
                    // a held warm settle keeps its grace first, then the
                    // clip is stopped; unavailable stops it quickly.
                    if (gone || _mine.End == ActEnd.Hold)
                    {
                        // This grace is refreshed by every WARM tick, so it runs out WARM_GRACE
                        // (0.7 s) after the last one. A lapse of a tick or two keeps the warm pose
                        // and looks where the last act was.
                        if (!gone && now < _graceUntil)
                        {
                            GazeOn = true;
                            GazeX = _lastX;
                            GazeY = _lastY;
                            GazeH = 0.8;
                            return;
                        }
                        // An unavailable actor drops out in 0.12 s. The normal end of a held
                        // settle eases out over 0.35 s.
                        pl.Stop(ActSlot.Action, gone ? 0.12f : 0.35f);
                        _mine = null;
                    }
                }
                _act = 0;
                _round = -1;
                return;
            }

            // A new round of the same act restarts the clip as well, so each world round gets a
            // fresh clip fitted to its span.
            if (wanted != _act || a.ActRound != _round)
            {
                _act = wanted;
                _round = a.ActRound;
                _t0 = now;
                // The world runs 12 rounds per second at speed 1, and speed is floored at 0.25.
                // For example, WARM has 36 rounds: at speed 1 that is 3 s, and at speed 0.1 it is
                // treated as 0.25, giving 12 s.
                _dur = RoundsOf(wanted) / (12.0 * Math.Max(0.25, speed));
                // A warm hold that is still playing is left running across
                // new rounds rather than restarted.
                if (!(wanted == HearthAct.WARM && mineNow && _mine.End == ActEnd.Hold)
                    && now >= _yieldUntil) // a card owns the slot
                    Start(sim, a, speed);
            }
            // This is stamped after any restart, so the grace always counts from the latest WARM
            // tick.
            if (wanted == HearthAct.WARM) _graceUntil = now + WARM_GRACE;

            // Start may have just set or failed to set _mine, so ownership is read again before
            // the outputs use the phase.
            mineNow = _mine != null && pl.Current(ActSlot.Action) == _mine;
            Outputs(sim, a, mineNow);
        }

        private void Start(Sim sim, HearthActView a, float speed)
        {
            ActClip c = ClipFor(sim, a);
            if (c == null) return;
            float tempo, settle = 0.12f;
            if (a.Act == HearthAct.WARM)
            {
                // Held, unhurried: her own tempo and a slower drift INTO
                // the posture.
                tempo = _a.Temper.Tempo * (1f + _pick.Jitter(0.06f))
                        * (speed > 1.5f ? 1.6f : 1f);
                settle = 0.40f;
            }
            else
            {
                float hi = MaxTempo(a.Act) * (speed > 1.5f ? 1.6f : 1f);
                // The tempo fits the clip's length to the act's span, clamped between 0.6 and the
                // pose's ceiling. For example, a 1.2 s clip for ARRANGING (8 rounds, 0.667 s at
                // speed 1) gives 1.8, which is under the 2.5 cap. STRETCH is capped at 1.0
                // whatever the span, and above speed 1.5 the ceiling is raised by 1.6.
                tempo = Clamp((float)(c.Dur / Math.Max(0.05, _dur)), 0.6f, hi);
            }
            float exp = _a.Temper.Expressive * (1f + _pick.Jitter(0.08f));
            _a.Player.Play(ActSlot.Action, c, tempo, exp,
                    _pick.Chance(0.5f), settle);
            _mine = c;
        }

        /// Which clip IS this act — the selection by name. The duty cycle
        /// derives its variant from the CARRIED ITEM.
        private ActClip ClipFor(Sim sim, HearthActView a)
        {
            // _kind is reset on every start, so a kind from an earlier round never shapes the
            // ARRANGING motion in Outputs.
            _kind = -1;
            switch (a.Act)
            {
                case HearthAct.SETIN:
                    switch (Reports.CarryKind(sim))
                    {
                        case ItemKind.Dish: _kind = 0; break;
                        case ItemKind.Sheet: _kind = 1; break;
                        case ItemKind.Book: _kind = 2; break;
                    }
                    // With nothing carried, the generic set-in pick plays. A dish, sheet or book
                    // selects variants 0, 1 or 2.
                    return _kind < 0 ? Pick(_gSetIn) : Variant(_gSetIn, _kind);
                case HearthAct.FUMBLE: return Pick(_gFumble);
                case HearthAct.MAKE_BED: return Pick(_gBed);
                case HearthAct.ARRANGE:
                    Dwelling h = HomeById(sim, a.Home);
                    if (h == null || a.Slot < 0
                        || a.Slot >= Hearth.SlotCount(h.Form)) return Pick(_gArrange);
                    // The variant by the slot's height: low, middle or high.
                    double sh = Hearth.SLOTS[h.Form][a.Slot].H;
                    // Slot height picks the variant: below 0.6 is low (0), below 1.6 is middle
                    // (1), otherwise high (2). For example, a slot at height 1.0 gives variant 1.
                    return Variant(_gArrange, sh < 0.6 ? 0 : (sh < 1.6 ? 1 : 2));
                case HearthAct.GIFT_HOME: return Pick(_gGift);
                case HearthAct.ADMIRE: return Pick(_gAdmire);
                case HearthAct.STRETCH: return Pick(_gStretch);
                case HearthAct.PRACTICE: return Pick(_gPractice);
                case HearthAct.WARM: return Pick(_gWarm);
                case HearthAct.TEND: return Pick(_gTend);
                default: return null;
            }
        }

        private void Outputs(Sim sim, HearthActView a, bool mineNow)
        {
            Dwelling h = HomeById(sim, a.Home);
            // The clip's own phase while it plays; otherwise the act's
            // elapsed share of its span.
            double u = mineNow && _mine.End != ActEnd.Hold
                ? _a.Player.Phase(ActSlot.Action)
                : Clamp01((_now - _t0) / Math.Max(0.05, _dur)); // never negative: a straddled swap reads as the clip's start, not undefined
            // The reach is 0 at the start, full by u = 0.25, held until 0.78, and eased back to 0
            // at u = 1.
            float reach = Reach((float)u);
            // Default: the act's own position at head height. Replaced per
            // case with the thing's own position when there is one.
            GazeOn = true;
            GazeX = a.X;
            GazeY = a.Y;
            GazeH = 1.0;
            // This stored point is where the eyes go during the warm grace, after the act view has
            // gone.
            _lastX = a.X;
            _lastY = a.Y;
            switch (a.Act)
            {
                case HearthAct.FUMBLE:
                    // Down at the feet: the work is down here.
                    GazeH = 0.15;
                    return;
                case HearthAct.MAKE_BED:
                    // At the bed's height.
                    GazeH = 0.3;
                    return;
                case HearthAct.SETIN:
                    // The duty cycle: the hands reach to the part's height,
                    // and the carried kind shapes the motion.
                    double ph = PartH(h, a.Part);
                    GazeH = ph;
                    SetAim(a.X, a.Y, ph);
                    HoldFwd = REACH_FWD * reach;
                    // Reach above her 1.0 height is halved and clamped to between -0.3 and 0.9.
                    // For example, a part at 2.3 gives 0.65 times the reach.
                    HoldUp = Clamp((float)(ph - 1.0) * 0.5f, -0.3f, 0.9f) * reach;
                    float g = (float)u;
                    if (_kind == 0)
                    {
                        // two dips: setting the dishes down
                        HoldUp -= 0.13f * (Bump(g, 0.53f, 0.07f) + Bump(g, 0.73f, 0.07f));
                        return;
                    }
                    if (_kind == 1)
                    {
                        // a sheet shaken out
                        HoldFwd += 0.14f * reach * (float)Math.Sin(6.2831853 * (g - 0.25f) * 1.6);
                        return;
                    }
                    if (_kind == 2)
                    {
                        // a book lowered to read, then raised again
                        HoldUp -= 0.16f * Smooth((g - 0.35f) / 0.2f) * (1f - Smooth((g - 0.75f) / 0.15f));
                        return;
                    }
                    return;
                case HearthAct.ARRANGE:
                case HearthAct.GIFT_HOME:
                    double oh = SlotH(h, a.Slot);
                    GazeH = oh;
                    SetAim(a.X, a.Y, oh);
                    HoldFwd = 0.36f * reach;
                    // Heights are taken relative to 1.05, scaled by 0.6 and clamped to between
                    // -0.7 and 0.9, so low slots pull the hands further down than high ones lift
                    // them.
                    HoldUp = Clamp((float)(oh - 1.05) * 0.6f, -0.7f, 0.9f) * reach;
                    // The gaze only switches to the owner after 55% of the act. An owner who is
                    // not found among the residents leaves the gaze on the slot.
                    if (a.Act == HearthAct.GIFT_HOME && u > 0.55 && h != null)
                    {
                        // The gift given: the eyes go to the home's owner.
                        ValeShared shg = sim.World.Shared;
                        Sim watcher = null;
                        for (int i = 0; shg != null && i < shg.Residents.Count; i++)
                        {
                            Sim r = shg.Residents[i];
                            if (r == null || r.GenomeSeed != h.Owner) continue;
                            watcher = r;
                            break;
                        }
                        if (watcher != null && watcher.World != null)
                        {
                            GazeX = watcher.World.X;
                            GazeY = watcher.World.Y;
                            GazeH = 1.9;
                        }
                    }
                    return;
                case HearthAct.ADMIRE:
                    // Name the thing she's taking in: the chosen slot's
                    // own height.
                    GazeH = a.Slot >= 0 ? SlotH(h, a.Slot) : 1.0;
                    if (h != null)
                    {
                        // Several admirers no longer stand staring at one
                        // object: one shared clock, offset by the slot she
                        // chose, fans them out over the decor.
                        ValeShared sh2 = sim.World.Shared;
                        // nd counts the decor that is not a bed. mine is her own slot's position
                        // in that count, and it stays 0 if her slot is a bed or is absent.
                        int nd = 0, mine = 0;
                        // The BED is left out of the rotation.
                        for (int di = 0; di < h.Decor.Count; di++)
                        {
                            int ds = h.Decor[di].Slot;
                            if (IsBed(h, ds)) continue;
                            if (ds == a.Slot) mine = nd;
                            nd++;
                        }
                        if (sh2 != null && nd > 1)
                        {
                            // All admirers share the elapsed-time clock and start from their own
                            // index, so they look at different pieces. For example, with nd = 4,
                            // mine = 1 and 2.0 s elapsed, the count is 2.0 / 0.9, which is 2 whole
                            // steps, and look = 3.
                            int look = (mine + (int)((_now - _t0) / ADMIRE_LOOK_S)) % nd;
                            int tgt = -1;
                            for (int di = 0; di < h.Decor.Count && tgt < 0; di++)
                            {
                                int ds = h.Decor[di].Slot;
                                if (IsBed(h, ds)) continue;
                                // This walk skips beds in the same way as the count, so look
                                // indexes the same non-bed order.
                                if (look-- == 0) tgt = ds;
                            }
                            // A decor slot outside the form's slot table leaves the gaze on the
                            // default.
                            if (tgt >= 0 && tgt < Hearth.SlotCount(h.Form))
                            {
                                double tx, ty;
                                Hearth.SlotPos(sh2, h, tgt, out tx, out ty);
                                GazeX = tx;
                                GazeY = ty;
                                GazeH = SlotH(h, tgt);
                            }
                        }
                    }
                    return;
                case HearthAct.STRETCH:
                    // Upward, out into the open.
                    GazeH = 3.0;
                    return;
                case HearthAct.PRACTICE:
                    // At the work held in her hands.
                    GazeH = 0.4;
                    SetAim(a.X, a.Y, 0.3);
                    HoldFwd = 0.30f * reach;
                    HoldUp = -0.25f * reach;
                    return;
                case HearthAct.WARM:
                    // At her own hands, over the hearth.
                    GazeH = 0.8;
                    return;
                case HearthAct.TEND:
                    // Out and down, at the wood she tends.
                    GazeH = 0.5;
                    HoldFwd = 0.30f * reach;
                    HoldUp = -0.40f * reach;
                    return;
            }
        }

        private void SetAim(double x, double y, double hgt)
        {
            AimX = x;
            AimY = y;
            AimH = hgt;
            // The aim only stays valid while an aiming act keeps calling this. Acts without an aim
            // let it lapse after 1.5 s.
            _aimUntil = _now + AIM_KEEP;
        }

        private static Dwelling HomeById(Sim sim, int id)
        {
            HearthState hs = sim == null || sim.World == null || sim.World.Shared == null
                ? null : sim.World.Shared.Hearth;
            if (hs == null || id < 0) return null;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                if (hs.Homes[i].Id == id) return hs.Homes[i];
            }
            return null;
        }

        /// An object's standing height, from the slot that names it.
        private static double SlotH(Dwelling h, int s)
        {
            // A missing home or an out-of-range slot falls back to her standing height of 1.0.
            if (h == null || s < 0 || s >= Hearth.SlotCount(h.Form)) return 1.0;
            return Hearth.SLOTS[h.Form][s].H;
        }
        /// Whether a decor slot is a BED cell — left out of ADMIRE's rotation.
        private static bool IsBed(Dwelling h, int s)
        {
            // No null check is made on h here. The only caller reaches it inside an h != null
            // branch.
            return s >= 0 && s < Hearth.SlotCount(h.Form)
                && Hearth.SLOTS[h.Form][s].Kind == SlotKind.BED;
        }
        /// A part's working height, by the kind of part.
        private static double PartH(Dwelling h, int p)
        {
            if (h == null || p < 0 || p >= Hearth.PartCount(h.Form)) return 1.0;
            int kind, tier, row, col;
            Hearth.PartInfo(h.Form, p, out kind, out tier, out row, out col);
            switch (kind)
            {
                // Kind 0 starts at 0.45 and rises 0.65 per row, so row 2 is 1.75. Kind 2 starts at
                // 0.9 and rises 0.5 per row.
                case 0: return 0.45 + 0.65 * row;        // rises with the part's row
                case 1: return 2.3;
                case 2: return 0.9 + 0.5 * row;          // rises with the part's row
                case 3: return 1.5;
                case 4: return 2.8;
                default: return 1.0;                     // every other part: her own standing height
            }
        }

        /// A clip from the group, drawn from this actor's own stream.
        private ActClip Pick(int group)
        {
            if (group < 0 || group == int.MaxValue) return null;
            ActGroup g = ActRegistry.Get(group);
            return g == null ? null : g.Pick(_pick, _a.Temper);
        }
        private static ActClip Variant(int group, int i)
        {
            ActGroup g = group < 0 || group == int.MaxValue ? null : ActRegistry.Get(group);
            // A variant index past the group's list falls back to variant 0. An empty group gives
            // no clip.
            return g == null || g.Variants.Length == 0 ? null : g.Variants[i < g.Variants.Length ? i : 0];
        }

        // Habitat's own small math.
        private static float Clamp(float x, float lo, float hi)
        {
            return x < lo ? lo : (x > hi ? hi : x);
        }
        private static double Clamp01(double x)
        {
            return x < 0 ? 0 : (x > 1 ? 1 : x);
        }
        private static float Smooth(float x)
        {
            x = x < 0 ? 0 : (x > 1 ? 1 : x);
            // The smoothstep clamps its input, so it can be fed raw offsets that run outside [0,
            // 1].
            return x * x * (3.0f - 2.0f * x);
        }
        private static float Bump(float u, float c, float w)
        {
            float d = u - c;
            if (d < 0) d = -d;
            // This is a triangle of half-width w around c, equal to 1 at c and 0 at and beyond c ±
            // w.
            return d < w ? 1.0f - d / w : 0.0f;
        }
        private static float Reach(float u)
        {
            return Smooth(u / 0.25f) * (1.0f - Smooth((u - 0.78f) / 0.22f));
        }
    }

    /// The room's sounds: each cue is counted when fired and its level
    /// kept in [0, 1].
    public static class HearthSounds
    {
        public const int FIRE = 0, DOOR = 1, BED = 2, COUNT = 3;

        /// <summary>
        /// Names are indexed by the id constants and must stay in FIRE, DOOR, BED order.
        /// </summary>
        public static readonly string[] NAMES = { "hearth.fire", "hearth.door", "hearth.bed" };

        /// How often each cue fired, and its last level.
        public static readonly int[] Fired = new int[COUNT];
        public static readonly float[] Level = new float[COUNT];

        /// A cue fired at (x, z): counted, and its level kept.
        public static void Hook(int id, float x, float z, float level)
        {
            // Ids outside [0, COUNT) are ignored, not counted. The position is accepted but not
            // used here.
            if (id < 0 || id >= COUNT) return;
            Fired[id]++;
            // The level is clamped to [0, 1]. For example, 1.4 is stored as 1 and -0.2 as 0.
            Level[id] = level < 0 ? 0 : (level > 1 ? 1 : level);
        }

        /// An ambient cue's level update: the level only, not counted as fired.
        public static void Ambient(int id, float level)
        {
            if (id < 0 || id >= COUNT) return;
            // Only the level changes here, so Fired counts fired cues alone and ambient updates
            // never raise it.
            Level[id] = level < 0 ? 0 : (level > 1 ? 1 : level);
        }
    }
}
