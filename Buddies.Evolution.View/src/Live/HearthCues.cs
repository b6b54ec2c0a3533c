/*
 * Drives a buddy's body cues during hearth acts. Each Tick reads the sim and the act view and
 * decides whether the body is free to show an act. When the act or its round changes, it starts a
 * clip from that act's group on the action slot. It then sets the gaze, the hand offsets and an
 * aim point for the act. Clip group ids are shared by all instances and resolved once under a
 * lock, with _gSetIn marking the lookup as done; per-instance variety comes from a VarPick seeded
 * from the seed string. HearthSounds separately tallies sound onsets and clamped levels per id.
 */
using System;
using UnityEngine;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;

namespace Buddies.Evolution.View.Live
{
    /// <summary>
    /// There is one instance per actor. Callers read the public gaze, hold and aim fields after
    /// each Tick, because Tick clears GazeOn and the holds before setting them again.
    /// </summary>
    public sealed class HearthCues
    {
        private readonly ValeActor _a;
        private readonly VarPick _pick;
        /// <summary>
        /// This is the clip this instance started. It is compared by reference with the slot's
        /// current clip to tell whether the instance still owns the action slot.
        /// </summary>
        private ActClip _mine;
        /// <summary>
        /// _kind is set only by ClipFor for act 1, as variant 0 to 2 or -1 for none, and Outputs
        /// uses it to choose that act's extra hand motion.
        /// </summary>
        private int _act, _kind = -1;
        /// <summary>
        /// Starting at -1 makes the first real round always differ, so the first act always
        /// triggers Start.
        /// </summary>
        private long _round = -1;
        /// <summary>
        /// _dur is the expected round length in seconds; the two deadlines start at -1 so they are
        /// already past.
        /// </summary>
        private double _now, _t0, _dur = 1, _graceUntil = -1, _yieldUntil = -1;
        /// <summary>
        /// The last gaze target, reused while the warming grace keeps looking.
        /// </summary>
        private double _lastX, _lastY;

        public bool GazeOn;
        public double GazeX, GazeY, GazeH;
        /// <summary>
        /// Forward and up hand offsets. They are reset to zero each Tick and scaled by the Reach
        /// envelope.
        /// </summary>
        public float HoldFwd, HoldUp;
        public double AimX, AimY, AimH;                                // point and height the hands follow
        /// <summary>
        /// The number of seconds an aim stays valid, and also how long Yield blocks new clips.
        /// </summary>
        public const double AIM_KEEP = 1.5;
        private const double WARM_GRACE = 0.7;
        private const double ADMIRE_LOOK_S = 0.9;
        private const float REACH_FWD = 0.42f;
        private const float REACH_UP_K = 0.5f;
        /// <summary>
        /// Registry ids of the clip groups. Pick and Variant treat a negative id as an absent
        /// group.
        /// </summary>
        private static int _gFumble, _gBed, _gArrange, _gAdmire, _gStretch, _gPractice, _gWarm, _gTend, _gGift;

        public HearthCues(ValeActor actor, string seed)
        {
            _a = actor;
            uint s = 2166136261; string k = "hearth-cues-v1|" + seed;
            // FNV-1a over the prefixed seed; the finalizer on the next line spreads the bits
            // further.
            for (int i = 0; i < k.Length; i++) { s ^= k[i]; s *= 16777619u; }
            s ^= s >> 16; s *= 2246822507u; s ^= s >> 13; s *= 3266489909u; s ^= s >> 16;    // murmur3 finalizer
            // A zero hash is replaced by a fixed nonzero seed.
            _pick = new VarPick(s == 0 ? 0x9E3779B9u : s, 512);
            Cache(); // before any tick
        }

        // resolves the clip groups once for all instances
        private static void Cache()
        {
            // The first check skips the lock once setup is done. _gSetIn is assigned last inside
            // the lock, so the check in the lock stops a second load.
            if (_gSetIn >= 0) return;
            lock (_lock)
            {
                if (_gSetIn >= 0) return;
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
                int s = ActRegistry.IdOf("hearth.setin");
                _gSetIn = s >= 0 ? s : int.MaxValue;                   // marks the lookup as done even when the group is absent
            }
        }

        public int Act => _act;                                        // last seen act
        /// <summary>
        /// Returns null once another layer has put a different clip on the action slot.
        /// </summary>
        public ActClip Playing => _mine != null && _a.Player.Current(ActSlot.Action) == _mine ? _mine : null;
        public bool AimValid(double now) => now <= _aimUntil;          // true while the last aim is still fresh
        /// <summary>
        /// Rounds per act. Tick divides these by 12 times the speed to get the round length; act 8
        /// at speed 1 lasts 36 / 12 = 3 s.
        /// </summary>
        public static int RoundsOf(int act) { switch (act) { case 1: return 8; case 2: return 6; case 3: return 10; case 4: return 10; case 5: return 24; case 6: return 12; case 7: return 8; case 8: return 36; case 9: return 10; case 10: return 8; default: return 12; } }
        /// <summary>
        /// Tempo ceilings: act 6 gets 1, act 5 gets 1.5, act 3 gets 2 and every other act 2.5.
        /// </summary>
        private static float MaxTempo(int act) => act == 6 ? 1f : act == 5 ? 1.5f : act == 3 ? 2f : 2.5f;

        // releases the action slot and holds off new clips for a moment
        public void Yield()
        {
            // The slot is stopped only if our clip is still playing on it, so a clip from another
            // layer is not cut.
            if (Playing != null) _a.Player.Stop(ActSlot.Action, 0.12f);
            _mine = null;
            _yieldUntil = _now + AIM_KEEP;                             // a round that began while yielded must not play once the view returns
        }

        public void Tick(double now, Sim sim, ActorView v, bool any, HearthActView a, float speed)
        {
            _now = now;
            GazeOn = false; HoldFwd = 0; HoldUp = 0;
            var p = _a.Player;
            bool mine = _mine != null && p.Current(ActSlot.Action) == _mine;
            if (!mine) _mine = null;                                   // another layer replaced our clip; adopt nothing, resume nothing
            // Any of these states makes the body busy and forces act 0 for this tick.
            bool body = v.Dead || v.Asleep || v.Held || v.Play.InBout || v.Play.Puppet || sim == null || sim.World == null || sim.World.Carried;
            int act = (!body && any && HearthAct.Owned(a.Act)) ? a.Act : 0;
            // With no act, a held clip, or any clip while the body is busy, is stopped: quickly at
            // 0.12 when busy and softly at 0.35 otherwise. A clip that ends by itself is left to
            // finish. Inside the warm grace, with the body free, a held clip keeps playing and the
            // gaze stays on the last point.
            if (act == 0) { if (mine) { if (body || _mine.End == ActEnd.Hold) { if (!body && now < _graceUntil) { GazeOn = true; GazeX = _lastX; GazeY = _lastY; GazeH = 0.8; return; } p.Stop(ActSlot.Action, body ? 0.12f : 0.35f); _mine = null; } } _act = 0; _round = -1; return; }
            // Speed is floored at 0.25, so act 1 at speed 0.1 gets 8 / 3 ≈ 2.67 s. The round is
            // still tracked while yielded, but its clip is never started later.
            if (act != _act || a.ActRound != _round) { _act = act; _round = a.ActRound; _t0 = now; _dur = RoundsOf(act) / (12.0 * Math.Max(0.25, speed)); if (!(act == 8 && mine && _mine.End == ActEnd.Hold) && now >= _yieldUntil) Start(sim, a, speed); } // a hold in progress is not upgraded out of
            // This is refreshed on every tick of act 8, so the grace counts from the last warming
            // tick.
            if (act == 8) _graceUntil = now + WARM_GRACE;              // warming keeps a short grace after it ends
            // Ownership is recomputed because Start may just have replaced _mine.
            mine = _mine != null && p.Current(ActSlot.Action) == _mine;
            Outputs(sim, a, mine);
        }

        private double _aimUntil = -1;
        private void Start(Sim sim, HearthActView a, float speed)
        {
            ActClip c = ClipFor(sim, a);
            if (c == null) return;
            // For acts other than warming, tempo is clip length over round length; a 2 s clip in a
            // 1 s round gives 2, which is clamped to 0.6 and the act's ceiling, so act 6 plays it
            // at 1.
            float tempo, fade = 0.12f;
            // Warming uses the actor's temper tempo with jitter instead of fitting the round, and
            // fades in over 0.4 s.
            if (a.Act == 8) { tempo = _a.Temper.Tempo * (1f + _pick.Jitter(0.06f)) * (speed > 1.5f ? 1.6f : 1f); fade = 0.4f; }
            else { float max = MaxTempo(a.Act) * (speed > 1.5f ? 1.6f : 1f); tempo = Clamp((float)(c.Dur / Math.Max(0.05, _dur)), 0.6f, max); } // clip fits the round, within tempo limits
            float expr = _a.Temper.Expressive * (1f + _pick.Jitter(0.08f));
            _a.Player.Play(ActSlot.Action, c, tempo, expr, _pick.Chance(0.5f), fade);
            _mine = c;
        }

        private ActClip ClipFor(Sim sim, HearthActView a)
        {
            // This is reset first so a previous act-1 kind cannot shape another act's hands.
            _kind = -1;
            switch (a.Act)
            {
                // Carry kinds 15, 13 and 14 map to set-in variants 0, 1 and 2; any other kind lets
                // the group pick freely.
                case 1: { int k = Reports.CarryKind(sim); _kind = k == 15 ? 0 : k == 13 ? 1 : k == 14 ? 2 : -1; return _kind < 0 ? Pick(_gSetIn) : Variant(_gSetIn, _kind); }
                case 2: return Pick(_gFumble);
                case 3: return Pick(_gBed);
                // The arrange variant follows the slot height: below 0.6 gives 0, below 1.6 gives
                // 1, otherwise 2, so a slot at 1.2 gets variant 1. A missing home or an
                // out-of-range slot falls back to a free pick.
                case 4: { var d = HomeById(sim, a.Home); if (d == null || a.Slot < 0 || a.Slot >= Hearth.SlotCount(d.Form)) return Pick(_gArrange); double h = Hearth.SLOTS[d.Form][a.Slot].H; return Variant(_gArrange, h < 0.6 ? 0 : h < 1.6 ? 1 : 2); }
                case 10: return Pick(_gGift);
                case 5: return Pick(_gAdmire);
                case 6: return Pick(_gStretch);
                case 7: return Pick(_gPractice);
                case 8: return Pick(_gWarm);
                case 9: return Pick(_gTend);
            }
            // Act numbers with no case give null, and Start then plays nothing.
            return null;
        }

        private void Outputs(Sim sim, HearthActView a, bool mineNow)
        {
            var ho = HomeById(sim, a.Home);
            // Phase comes from the clip itself when our non-held clip is playing. Otherwise it is
            // the elapsed fraction of the round: 0.5 s into a 2 s round gives 0.25.
            double ph = mineNow && _mine.End != ActEnd.Hold ? _a.Player.Phase(ActSlot.Action) : Clamp01((_now - _t0) / Math.Max(0.05, _dur));
            // Reach(0.25) is 1 and Reach(0.89) is 0.5, so the hands are fully out mid-round and
            // halfway back near the end.
            float g = Reach((float)ph);
            GazeOn = true; GazeX = a.X; GazeY = a.Y; GazeH = 1; _lastX = a.X; _lastY = a.Y;
            switch (a.Act)
            {
                case 1:
                    {
                        double th = PartH(ho, a.Part); GazeH = th;             // a raised thing is watched where it is
                        // Lift follows the part height around 1: a part at 2.3 gives 0.65 times g,
                        // and a part at 0.45 gives -0.275 times g.
                        SetAim(a.X, a.Y, th); HoldFwd = REACH_FWD * g; HoldUp = Clamp((float)(th - 1) * REACH_UP_K, -0.3f, 0.9f) * g; float u = (float)ph;
                        // Kind 0 makes two dips centred at phase 0.53 and 0.73. Kind 1 adds a
                        // forward sway. Kind 2 lowers the hands from 0.35 to 0.55 and raises them
                        // again from 0.75 to 0.90.
                        if (_kind == 0) HoldUp -= 0.13f * (Bump(u, 0.53f, 0.07f) + Bump(u, 0.73f, 0.07f));
                        else if (_kind == 1) HoldFwd += 0.14f * g * (float)Math.Sin(6.2831853 * (u - 0.25f) * 1.6);
                        else if (_kind == 2) HoldUp -= 0.16f * Smooth((u - 0.35f) / 0.20f) * (1f - Smooth((u - 0.75f) / 0.15f));
                        break;
                    }
                case 2: GazeH = 0.15; break;
                case 3: GazeH = 0.3; break;
                case 4:
                case 10:
                    {
                        double h = SlotH(ho, a.Slot); GazeH = h; SetAim(a.X, a.Y, h);
                        // A slot at height 1.05 gives no lift; the clamp keeps the lift between
                        // -0.7 and 0.9 before the reach envelope scales it.
                        HoldFwd = 0.36f * g; HoldUp = Clamp((float)(h - 1.05) * 0.6f, -0.7f, 0.9f) * g;
                        if (a.Act == 10 && ph > 0.55 && ho != null)
                        {
                            var w = sim.World.Shared; Sim other = null;        // late in a gift, look to the home's owner
                            // The first resident whose GenomeSeed equals the home's Owner is taken
                            // as the owner.
                            for (int i = 0; w != null && i < w.Residents.Count; i++) if (w.Residents[i] != null && w.Residents[i].GenomeSeed == ho.Owner) { other = w.Residents[i]; break; }
                            if (other != null && other.World != null) { GazeX = other.World.X; GazeY = other.World.Y; GazeH = 1.9; }
                        }
                        break;
                    }
                case 5:
                    {                                                          // looks around the decorations in turn, starting at its own slot
                        GazeH = a.Slot >= 0 ? SlotH(ho, a.Slot) : 1;
                        if (ho != null)
                        {
                            var w = sim.World.Shared;
                            int P = 0, me = 0;
                            // P counts the non-bed decorations and me is the position of this
                            // act's slot among them; it stays 0 if the slot is not decorated.
                            for (int i = 0; i < ho.Decor.Count; i++) { int s = ho.Decor[i].Slot; if (IsBed(ho, s)) continue; if (s == a.Slot) me = P; P++; }
                            if (w != null && P > 1)
                            {
                                // The gaze steps once every 0.9 s and wraps around P: with P = 3
                                // and me = 1, after 2.0 s t = (1 + 2) % 3 = 0, the first non-bed
                                // decoration.
                                int t = (me + (int)((_now - _t0) / ADMIRE_LOOK_S)) % P, n = -1;
                                for (int i = 0; i < ho.Decor.Count && n < 0; i++) { int s = ho.Decor[i].Slot; if (IsBed(ho, s)) continue; if (t-- == 0) n = s; }
                                if (n >= 0 && n < Hearth.SlotCount(ho.Form)) { double dx, dy; Hearth.SlotPos(w, ho, n, out dx, out dy); GazeX = dx; GazeY = dy; GazeH = SlotH(ho, n); }
                            }
                        }
                        break;
                    }
                case 6: GazeH = 3; break;                                      // eyes follow the palms up
                case 7:
                    GazeH = 0.4; SetAim(a.X, a.Y, 0.3); HoldFwd = 0.3f * g; HoldUp = -0.25f * g;
                    break;
                case 8:
                    GazeH = 0.8; break;
                case 9:
                    GazeH = 0.5; HoldFwd = 0.3f * g; HoldUp = -0.4f * g; break;
            }
        }
        /// <summary>
        /// Every call renews the AIM_KEEP deadline that AimValid checks.
        /// </summary>
        private void SetAim(double x, double y, double hgt) { AimX = x; AimY = y; AimH = hgt; _aimUntil = _now + AIM_KEEP; }
        /// <summary>
        /// A null at any level, or a negative id, gives null; otherwise the first home with a
        /// matching Id is returned.
        /// </summary>
        private static Dwelling HomeById(Sim sim, int id) { World w = sim != null ? sim.World : null; ValeShared sh = w != null ? w.Shared : null; HearthState hs = sh != null ? sh.Hearth : null; if (hs == null || id < 0) return null; for (int i = 0; i < hs.Homes.Count; i++) if (hs.Homes[i].Id == id) return hs.Homes[i]; return null; }
        /// <summary>
        /// A missing home or an out-of-range slot defaults to height 1.
        /// </summary>
        private static double SlotH(Dwelling h, int s) => h == null || s < 0 || s >= Hearth.SlotCount(h.Form) ? 1 : Hearth.SLOTS[h.Form][s].H;
        /// <summary>
        /// Slots of kind 4 count as beds. Callers must pass a non-null home.
        /// </summary>
        private static bool IsBed(Dwelling h, int s) => s >= 0 && s < Hearth.SlotCount(h.Form) && Hearth.SLOTS[h.Form][s].Kind == 4;
        // height to look at for a part of the home, by part kind
        private static double PartH(Dwelling h, int p) { int n; if (h == null || p < 0 || p >= Hearth.PartCount(h.Form)) return 1; int kind, attr, x, sx; Hearth.PartInfo(h.Form, p, out kind, out attr, out x, out sx); switch (kind) { case 0: n = 0; break; case 1: n = 1; break; case 2: n = 2; break; case 3: n = 3; break; case 4: n = 4; break; default: return 1; } return n == 0 ? 0.45 + 0.65 * x : n == 1 ? 2.3 : n == 2 ? 0.9 + 0.5 * x : n == 3 ? 1.5 : 2.8; }

        private ActClip Pick(int group)
        {
            // int.MaxValue is the marker for a set-in group that the registry does not have.
            if (group < 0 || group == int.MaxValue) return null;
            var g = ActRegistry.Get(group);
            return g == null ? null : g.Pick(_pick, _a.Temper);
        }
        private static ActClip Variant(int group, int i)
        {
            var g = group >= 0 && group != int.MaxValue ? ActRegistry.Get(group) : null;
            // An index past the end falls back to variant 0; an empty group gives null.
            return g == null || g.Variants.Length == 0 ? null : g.Variants[i < g.Variants.Length ? i : 0];
        }
        private static float Clamp(float x, float lo, float hi) { return x < lo ? lo : x > hi ? hi : x; }
        private static double Clamp01(double x) { return x < 0 ? 0 : x > 1 ? 1 : x; }
        /// <summary>
        /// Smoothstep on the clamped input, so Smooth(0.5) = 0.5.
        /// </summary>
        private static float Smooth(float x) { x = x < 0 ? 0 : x > 1 ? 1 : x; return x * x * (3f - 2f * x); }
        /// <summary>
        /// A triangle of half-width w: Bump(0.56, 0.53, 0.07) = 1 - 0.03 / 0.07 ≈ 0.57.
        /// </summary>
        private static float Bump(float u, float c, float w) { float d = u - c; if (d < 0f) d = -d; return d >= w ? 0f : 1f - d / w; }
        // reach:   ramps out over the first quarter and back home over the last 22%
        private static float Reach(float u) { return Smooth(u / 0.25f) * (1f - Smooth((u - 0.78f) / 0.22f)); }

        /// <summary>
        /// This is -1 until Cache has run, and that is how Cache tells the lookup is still pending.
        /// </summary>
        private static int _gSetIn = -1;
        private static readonly object _lock = new object();
    }

    /// <summary>
    /// Static counters shared by every caller, keyed by the ids below.
    /// </summary>
    public static class HearthSounds
    {
        public const int FIRE = 0, DOOR = 1, BED = 2, COUNT = 3;
        /// <summary>
        /// The order of the names matches the FIRE, DOOR and BED indices.
        /// </summary>
        public static readonly string[] NAMES = { "hearth.fire", "hearth.door", "hearth.bed" };
        public static readonly int[] Fired = new int[COUNT];                           // cumulative; a reader counts deltas
        public static readonly float[] Level = new float[COUNT];                       // 0..1 this frame
        public static void Hook(int id, float x, float z, float level)                  // id from NAMES; anything else is ignored rather than growing the arrays
        {
            if (id < 0 || id >= COUNT) return;
            Fired[id]++;
            // Levels are clamped, so 1.4 is stored as 1.
            Level[id] = level < 0f ? 0f : level > 1f ? 1f : level;
        }
        public static void Ambient(int id, float level)                                 // a sustained level with no discrete onset
        {
            if (id < 0 || id >= COUNT) return;
            // This updates only the level and leaves the onset count unchanged.
            Level[id] = level < 0f ? 0f : level > 1f ? 1f : level;
        }
    }
}
