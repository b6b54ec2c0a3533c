using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism {
    // The moves a creature has seen from one source.
    public sealed class MoveSource {
        public string Seed;
        public int Slots;   // bitmask of PlaySlot
        public int N;
        public long First;
        public long Last;
    }

    // A played-with friend (v3.2.13).
    public sealed class Friend {
        public string Seed;
        public double Bond;
        public int Bouts;
        public int Talks;
        public int Lessons;
        public long Last;
        public float[] Usual;   // last-seen chem, for the review
        public int Seen;
        public int Scent;
        public int Status;
        public float Kin = -1f;  // the bond component alone (old saves: unknown)
    }

    public static class PlaySlot {
        public const int BASIC = 0, HEAVY = 1, TACTICAL = 2, ULTIMATE = 3, GUARD = 4, COUNT = 5;
        public static readonly string[] NAMES =
            { "basic", "heavy", "tactical", "ultimate", "guard" };
    }

    public static class BoutPhase {
        public const int TUSSLE = 1, SHOW = 2, PAUSE = 3, CHASE = 4;
        public static readonly string[] NAMES = { "open", "tussle", "show", "pause", "chase" };
    }

    // The defender's one-round read of the shown move (v3.2.11).
    public static class BoutReact {
        public const int TUMBLE = 0, FLOP = 1, DODGE = 2, GUARD = 3;
        public static readonly string[] NAMES = { "tumble", "flop", "dodge", "guard" };
    }

    // One playfight (v3.2.8; v3.2.11: turn-taking). One show at a time; the phase
    // is the conversation's shape.
    public sealed class Bout {
        public string A;             // the asker
        public string B;
        public int Lead;             // who shows the next move (swaps)
        public int Phase = 1;
        public long R0;              // when the bout began
        public long Rp;              // when the current phase began
        public int ShowBy = -1;      // who threw the shown move
        public int ShowSlot = -1;
        public int React = -1;
        public long ShowRound = -1L; // the round a move was thrown (for the seen-pass)
        public int Shows;
        public int Swaps;
        public double Fun;
        public bool Natural;
        public bool Ult;
        // Runtime only, rebuilt each round (v3.2.11):
        public int Ia = -1;
        public int Ib = -1;
        public int ForceSlot = -1;   // forced by the dev knobs
        public int ForceReact = -1;
    }

    // Play (v3.2.7-8): a two-creature ASK, agreeing IN ONE ROUND, then an
    // extended BOUT of turn-taking traded shows (v3.2.11). Carried, asleep or
    // frightened buddies are not asked, and a bout ends hard when either one
    // goes under a fault.
    public static class World2DPlay {
        public const double PLAY_HUNGRY = 185, PLAY_TIRED = 160, PLAY_PAIN = 60;
        public const double FRIEND_EASE = 20, TOY_EASE = 20;
        public const double PLAY_END_HUNGRY = 205, PLAY_END_TIRED = 200;
        public const double INVITE_U = 8.0;
        public const double TUSSLE_U = 3.4, SHOW_U = 5.8, TAG_U = 2.6;
        public const double PLAY_RUN = 1.4;
        public const double RUNNER_K = 0.92;
        public const int ASK_COOL = 120, NO_COOL = 180, PLAY_COOL = 360;
        public const int INTENT_ROUNDS = 240;
        public const double PARTNER_U = 16;
        public const int TUSSLE_ROUNDS = 72, PAUSE_ROUNDS = 24, CHASE_MAX = 72, CHASE_MIN = 18;
        public const int BOUT_MAX = 900, SWAP_EVERY = 12;
        public const int LEAVE_RESTS = 30, SHOW_MAX = 8, MAX_BOUTS = 4, LEAVE_MIN = 120;
        public const int MAX_MOVE_SOURCES = 16;
        public static readonly int[] SHOW_ROUNDS = { 24, 30, 30, 42, 24 };
        public static int MaxBouts(ValeShared v) {
            int n = v != null ? v.Residents.Count : 0;
            return Math.Max(MAX_BOUTS, n / 4);
        }
        public static int MaxMoveSources(Sim s) {
            ValeShared v = s != null && s.World != null ? s.World.Shared : null;
            int n = v != null ? v.Residents.Count : 0;
            return Math.Max(MAX_MOVE_SOURCES, n);
        }
        public static readonly int[] ASK_ODDS = { 2, 2, 3, 5, 7, 10, 16, 1000 };
        const uint ASK_SALT = 1782325141u, SHOW_SALT = 731729431u, SWAP_SALT = 1372038121u,
                   WEAVE_SALT = 244280611u;
        public const double YES_GREET = 120, YES_AMUSE = 40, SHOW_AMUSE = 30, DISCOVER_AMUSE = 50,
                            TAG_AMUSE = 20, PART_GREET = 100, PART_AMUSE = 30;
        public const double FUN_SHOW = 1.0, FUN_TAG = 0.5, FUN_TUSSLE = 0.5, FUN_FULL = 4.0;
        public const double PLAY_ACT = 0.5;

        // show_slot weights (v3.2.11): the ulti is RARE — a peak, not a habit.
        static readonly int[][] SLOT_W = {
            new int[] { 40, 20, 20,  8, 12 }, new int[] { 35, 21, 21, 10, 13 },
            new int[] { 30, 22, 22, 12, 14 }, new int[] { 26, 22, 22, 14, 16 },
            new int[] { 24, 22, 22, 15, 17 }, new int[] { 25, 22, 22, 12, 19 },
            new int[] { 30, 20, 20,  8, 22 }, new int[] {  1, 0, 0, 0, 0 } };
        static readonly int[][] REACT_W = {
            new int[] { 60, 25, 15,  0 }, new int[] { 45, 20, 30,  5 },
            new int[] { 35, 15, 30, 20 }, new int[] { 30, 10, 30, 30 },
            new int[] { 30, 10, 30, 30 }, new int[] { 40, 10, 25, 25 },
            new int[] { 50, 20, 15, 15 }, new int[] {  1, 0, 0, 0 } };

        #region moods

        static uint Fnv(string s, uint h) {
            if (s != null) for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            return h;
        }
        static uint Mix(uint h, long r) {
            unchecked {
                ulong z = (ulong)(r + unchecked((long)0x9E3779B97F4A7C15ul)) + h;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
                z ^= z >> 31;
                return (uint)z ^ (uint)(z >> 32);
            }
        }
        static uint Roll(ValeShared v, long round, string seed, uint salt) {
            return Mix(Fnv(seed, Fnv(v.Seed, 2166136261u ^ salt)), round);
        }
        static int Pick(int[] w, uint h) {
            int tot = 0;
            for (int i = 0; i < w.Length; i++) tot += w[i];
            if (tot <= 0) return 0;
            int r = (int)(h % (uint)tot);
            for (int i = 0; i < w.Length; i++) {
                r -= w[i];
                if (r < 0) return i;
            }
            return w.Length - 1;
        }
        static int Stage(Sim s) {
            int g = s != null ? s.LifeStageIdx : 0;
            return Math.Max(0, Math.Min(g, SLOT_W.Length - 1));
        }

        static int IndexOf(ValeShared v, string seed) {
            if (seed == null) return -1;
            for (int i = 0; i < v.Residents.Count; i++) {
                Sim t = v.Residents[i];
                if (t != null && t.GenomeSeed == seed) return i;
            }
            return -1;
        }

        // Which active bout holds this creature (-1 when none).
        public static int BoutIndex(ValeShared v, string seed) {
            if (v == null || v.Bouts == null || seed == null) return -1;
            for (int i = 0; i < v.Bouts.Count; i++) {
                Bout b = v.Bouts[i];
                if (b != null && (b.A == seed || b.B == seed)) return i;
            }
            return -1;
        }
        // In a bout, or in a link.
        public static bool InBout(Sim sim) {
            World w = sim != null ? sim.World : null;
            return w != null && w.Shared != null &&
                (BoutIndex(w.Shared, sim.GenomeSeed) >= 0 ||
                 (w.Shared.Links != null && Link.LinkIndex(w.Shared, sim.GenomeSeed) >= 0));
        }

        static bool Up(ValeShared v, int j) {
            if (j < 0 || j >= v.Snap.Length || j >= v.Residents.Count) return false;
            NeighbourSnap op = v.Snap[j];
            Sim t = v.Residents[j];
            return op != null && t != null && op.Alive && !op.Asleep && !op.Carried &&
                   !v.IsFaulted(t);
        }

        // The broad mood: awake, body calm, not starving (so asleep and carried
        // buddies are not asked).
        public static bool InMood(Sim s, double ease) {
            if (s == null || !s.Alive || s.World == null || s.World.Carried || Mind.IsAsleep(s))
                return false;
            float[] c = s.Chem;
            return c[16] < PLAY_HUNGRY + ease && c[17] < PLAY_TIRED + ease &&
                   c[19] < 110 && c[18] < PLAY_PAIN;
        }

        // Willing to KEEP playing (wider than asking): the hysteresis gap.
        public static bool Willing(Sim s, double ease) {
            if (s == null || !s.Alive || s.World == null || s.World.Carried || Mind.IsAsleep(s))
                return false;
            float[] c = s.Chem;
            return c[16] < 195 + ease && c[17] < 190 + ease && c[19] < 110 && c[18] < PLAY_PAIN;
        }
        static bool Needs(Sim s, bool leaveCounts) {
            float[] c = s.Chem;
            return c[16] >= PLAY_END_HUNGRY || c[17] >= PLAY_END_TIRED ||
                   (leaveCounts && s.Play.RestRun >= LEAVE_RESTS);
        }
        static int HardWhy(ValeShared v, Sim s, int i) {
            if (s == null || s.World == null) return 0;
            if (!s.Alive || v.IsFaulted(s)) return 4;
            if (s.World.Carried) return 2;
            if (Mind.IsAsleep(s)) return 1;
            if (s.Chem[19] >= 110) return 3;
            if (!Up(v, i)) return 1;
            return -1;
        }
        static int NeedWhy(Sim s) {
            float[] c = s.Chem;
            return c[16] >= PLAY_END_HUNGRY ? 5 : c[17] >= PLAY_END_TIRED ? 6 : 7;
        }
        static bool Hard(ValeShared v, Sim s, int i) {
            return s == null || !s.Alive || s.World == null || s.World.Carried ||
                   Mind.IsAsleep(s) || s.Chem[19] >= 110 || v.IsFaulted(s) || !Up(v, i);
        }
        #endregion

        #region approach (v3.2.7)

        // Called from the survey/behaviour: a willing buddy walks to its chosen
        // partner, or signals the ask when already beside one. Asking OPENS the
        // intent for 240 rounds: further rounds follow this one. Returns true
        // while handled.
        public static bool Approach(Sim sim, double sp) {
            return Ask(sim, sp, true);
        }
        // Hop's eligibility probe: the same roll and the same intent, but it
        // never walks.
        public static void Call(Sim sim) {
            Ask(sim, 0, false);
        }
        static bool Ask(Sim sim, double sp, bool walk) {
            World w = sim.World;
            ValeShared v = w != null ? w.Shared : null;
            if (v == null || v.Snap == null) return false;
            PlayState ps = sim.Play;
            if (sim.Soc.CarryIdx >= 0) return false;
            int i = v.Residents.IndexOf(sim);
            if (i < 0 || !Up(v, i)) return false;
            if (!InMood(sim, 0) || v.Round < ps.Cool ||
                (v.Bouts != null && v.Bouts.Count >= MaxBouts(v))) {
                if (ps.Intent >= 0) { ps.Intent = -1; ps.AskTo = null; }
                return false;
            }
            int j;
            if (ps.Intent >= 0 && ps.AskTo != null) {
                // An open intent re-finds its partner by seed each round, since resident indices
                // can shift between rounds.
                j = IndexOf(v, ps.AskTo);   // walk the SAME ask, no re-roll
                // The intent is dropped with the longer NO_COOL when the partner is gone, down,
                // already playing, or the walk has run past INTENT_ROUNDS.
                if (j < 0 || j == i || !Up(v, j) || BoutIndex(v, ps.AskTo) >= 0 ||
                    v.Round - ps.Intent > INTENT_ROUNDS) {
                    ps.Intent = -1; ps.AskTo = null; ps.Cool = v.Round + NO_COOL;
                    return false;
                }
            } else {
                // First ask of an intent: a stage-scaled odds roll, 1 in ASK_ODDS[stage]. The last
                // stage's 1000 makes asking all but never happen; a failed roll opens no intent
                // and sets no cooldown.
                if (Roll(v, v.Round, sim.GenomeSeed, ASK_SALT) %
                    (uint)ASK_ODDS[Stage(sim)] != 0) return false;
                j = Partner(v, i, sim);
                if (j < 0) return false;
                ps.AskTo = v.Residents[j].GenomeSeed;
                ps.Intent = v.Round;
            }
            NeighbourSnap b = v.Snap[j];
            NeighbourSnap me = v.Snap[i];
            // Within INVITE_U the ask is signalled at once; the low bit of a separate SHOW_SALT
            // roll picks AskKind 0 or 1, so only the toy knob produces TACTICAL.
            if (World2D.DistU(v.Span, me.X, me.Y, b.X, b.Y) <= INVITE_U) {
                Signal(v, sim, j, (int)(Roll(v, v.Round, sim.GenomeSeed, SHOW_SALT) & 1));
                return true;
            }
            // The probe never steers, so a far partner keeps the intent open without any movement.
            if (!walk) return false;   // eligibility probe only
            World2DStep.SteerToward(sim, w, b.X, b.Y, sp);
            return true;
        }

        // A visible, open, conspecific partner: friends first, then the nearest.
        static int Partner(ValeShared v, int i, Sim sim) {
            NeighbourSnap me = v.Snap[i];
            int best = -1, near = -1;
            // Only a bond above just under 60 makes a creature the preferred friend; otherwise the
            // nearest eligible partner wins.
            double bb = 59.999999999, nd = 0;
            for (int j = 0; j < v.Snap.Length && j < v.Residents.Count; j++) {
                if (j == i || !Up(v, j)) continue;
                NeighbourSnap op = v.Snap[j];
                Sim t = v.Residents[j];
                if (BoutIndex(v, t.GenomeSeed) >= 0) continue;   // already playing
                if (v.Links != null && Link.LinkIndex(v, t.GenomeSeed) >= 0) continue;  // in a link
                if (v.Contests != null && Contest.InContest(v, t.GenomeSeed)) continue; // not in a fight
                // Partners must be on the same level, visible, within PARTNER_U and free of any
                // bout, link or contest.
                if (op.Lv != me.Lv) continue;
                if (!World2DSoc.Sees(v.Span, me, op.X, op.Y)) continue;
                if (World2D.DistU(v.Span, me.X, me.Y, op.X, op.Y) > PARTNER_U) continue;
                double bond = World2DKin.BondOf(sim, t.GenomeSeed);
                if (bond > bb) { bb = bond; best = j; }
                double d = World2D.DistU(v.Span, me.X, me.Y, op.X, op.Y);
                if (near < 0 || d < nd) { nd = d; near = j; }
            }
            return best >= 0 ? best : near;
        }

        // A signalled ask: store it on the asker's sidecar and announce it (the
        // partner sees Play.AskRound), turning head & body TO the partner.
        // Only the one named in AskTo pairs.
        static void Signal(ValeShared v, Sim sim, int j, int kind) {
            PlayState ps = sim.Play;
            World w = sim.World;
            ps.AskRound = v.Round;
            ps.AskTo = v.Residents[j].GenomeSeed;
            ps.AskKind = kind;
            // The ask CONSUMES the open intent.
            ps.Intent = -1;
            ps.Cool = v.Round + ASK_COOL;
            NeighbourSnap op = v.Snap[j];
            double hx, hy;
            if (World2D.Unit(op.X - w.X, op.Y - w.Y, out hx, out hy)) {
                w.Hx = hx; w.Hy = hy; w.Facing = hx < 0 ? -1 : 1;
            }
        }

        // dev knob: an ask that brings a toy along.
        public static void SignalWithToy(Sim sim, string toSeed) {
            World w = sim != null ? sim.World : null;
            ValeShared v = w != null ? w.Shared : null;
            if (v == null) return;
            int j = IndexOf(v, toSeed);
            if (j < 0 || BoutIndex(v, sim.GenomeSeed) >= 0) return;
            Signal(v, sim, j, PlaySlot.TACTICAL);
        }
        #endregion

        #region the bout lifecycle (once per round, after the behaviour)

        // Refresh the bouts' indices, accept last round's asks, let last round's
        // shows be seen, run the social pass, then advance every bout.
        public static void StepRound(ValeShared v) {
            // The snapshot must line up one-to-one with the residents; a mismatched round is
            // skipped whole, because every index below reads both arrays.
            if (v == null || v.Snap == null || v.Snap.Length != v.Residents.Count) return;
            if (v.Bouts != null) {
                // Backwards, because End removes the bout from the list.
                for (int k = v.Bouts.Count - 1; k >= 0; k--) {
                    Bout b = v.Bouts[k];
                    b.Ia = IndexOf(v, b.A);
                    b.Ib = IndexOf(v, b.B);
                    if (b.Ia < 0 || b.Ib < 0) End(v, b, true);
                }
            }
            // Accept pending asks whose signal landed last round.
            for (int i = 0; i < v.Residents.Count; i++) {
                Sim s = v.Residents[i];
                if (s == null || s.Play == null || v.IsFaulted(s)) continue;
                PlayState ps = s.Play;
                // Only asks signalled exactly last round are answered, giving the partner one
                // round to see AskRound; an older ask simply lapses.
                if (ps.AskRound != v.Round - 1 || ps.AskTo == null) continue;
                int j = IndexOf(v, ps.AskTo);
                Sim t = j >= 0 ? v.Residents[j] : null;
                // Busy covers any reason the pair cannot start now, including the partner's
                // PLAY_COOL after its last parting.
                bool busy = t == null || j == i || !Up(v, i) || !Up(v, j) ||
                    BoutIndex(v, s.GenomeSeed) >= 0 || BoutIndex(v, t.GenomeSeed) >= 0 ||
                    InBout(s) || InBout(t) ||
                    (v.Contests != null && (Contest.InContest(v, s.GenomeSeed) ||
                                            Contest.InContest(v, t.GenomeSeed))) ||
                    (v.Bouts != null && v.Bouts.Count >= MaxBouts(v)) || !InMood(s, 0) ||
                    (t.Play.Parted >= 0 && v.Round - t.Play.Parted < PLAY_COOL);
                // Agreement uses the wider Willing band, loosened by FRIEND_EASE for a friend and
                // TOY_EASE for a toy ask; e.g. a friend with a toy accepts hunger up to 195+40.
                bool agree = !busy &&
                    Willing(t, (World2DKin.IsFriend(t, s.GenomeSeed) ? FRIEND_EASE : 0) +
                               (ps.AskKind == PlaySlot.TACTICAL ? TOY_EASE : 0));
                if (agree) Found(v, i, j);
                else ps.Cool = Math.Max(ps.Cool, v.Round + NO_COOL);
            }
            // Shows thrown last round are seen before the social pass.
            if (v.Bouts != null)
                for (int b = 0; b < v.Bouts.Count; b++) {
                    Bout bo = v.Bouts[b];
                    // Shows are seen the round after they are thrown, and before
                    // World2DKin.Deliver, so the social pass sees fresh discoveries.
                    if (bo.ShowRound == v.Round - 1 && bo.Ia >= 0 && bo.Ib >= 0) Seen(v, bo);
                }
            World2DKin.Deliver(v);
            if (v.Bouts != null)
                for (int k = v.Bouts.Count - 1; k >= 0; k--)
                    if (k < v.Bouts.Count) Advance(v, v.Bouts[k]);
            // An empty list goes back to null; every reader checks for null first.
            if (v.Bouts != null && v.Bouts.Count == 0) v.Bouts = null;
        }

        static void Found(ValeShared v, int i, int j) {
            Sim a = v.Residents[i], b = v.Residents[j];
            if (v.Bouts == null) v.Bouts = new List<Bout>();
            // A new bout opens in TUSSLE with the asker leading, and takes the indices found this
            // round.
            v.Bouts.Add(new Bout { A = a.GenomeSeed, B = b.GenomeSeed, Phase = BoutPhase.TUSSLE,
                Lead = 0, R0 = v.Round, Rp = v.Round, Ia = i, Ib = j });
            Sim[] both = { a, b };
            for (int k = 0; k < 2; k++) {
                Sim K = both[k];
                PlayState ps = K.Play;
                ps.RestRun = 0;
                ps.Intent = -1;   // the agreement CONSUMES the open ask
                BiochemStep.FireStim(K, 13, YES_GREET, 0);
                BiochemStep.FireStim(K, 1, YES_AMUSE, 0);
            }
        }
        static void Advance(ValeShared v, Bout b) {
            Sim a = v.Residents[b.Ia], c = v.Residents[b.Ib];
            // A hard fault on either side ends the bout with no parting greeting; the first
            // partner's reason is logged when it has one, otherwise the second's.
            if (Hard(v, a, b.Ia) || Hard(v, c, b.Ib)) {
                Diag[HardWhy(v, a, b.Ia) >= 0 ? HardWhy(v, a, b.Ia) : HardWhy(v, c, b.Ib)]++;
                End(v, b, true);
                return;
            }
            // Resting only counts toward leaving once the bout is LEAVE_MIN rounds old.
            bool leaveCounts = v.Round - b.R0 >= LEAVE_MIN;
            bool need = Needs(a, leaveCounts), nc = Needs(c, leaveCounts);
            // Need or the BOUT_MAX age turns the bout into a final chase once; Natural stops this
            // from firing again.
            if (!b.Natural && (need || nc || v.Round - b.R0 >= BOUT_MAX)) {
                Diag[need ? NeedWhy(a) : nc ? NeedWhy(c) : 8]++;
                b.Natural = true;
                b.Phase = BoutPhase.CHASE;
                b.Rp = v.Round;
                // Lead 1 makes creature A the runner (runner is the non-lead); when both need, A
                // leads and B runs.
                b.Lead = need && !nc ? 1 : 0;   // the needy one runs; the other chases
                b.ShowBy = -1;
                b.ShowSlot = -1;
                b.React = -1;
                b.ShowRound = -1;
                return;
            }
            long t = v.Round - b.Rp;
            switch (b.Phase) {
                case BoutPhase.TUSSLE:
                    // Every SWAP_EVERY rounds the lead may pass: 1 in 3, or 2 in 3 when the leader
                    // is at least two stages older than its partner.
                    if (t > 0 && t % SWAP_EVERY == 0) {
                        Sim L = b.Lead == 0 ? a : c, P = b.Lead == 0 ? c : a;
                        uint rh = Roll(v, v.Round, L.GenomeSeed, SWAP_SALT);
                        bool offer = Stage(L) >= Stage(P) + 2;
                        if ((rh % 3) < (offer ? 2u : 1u)) {
                            b.Lead ^= 1;
                            b.Swaps++;
                            b.Fun += FUN_TUSSLE;
                        }
                    }
                    if (t >= TUSSLE_ROUNDS) {
                        b.Fun += FUN_TUSSLE;
                        // A tussle of TUSSLE_ROUNDS turns into a show by the lead, or, once
                        // SHOW_MAX shows are spent, the closing chase.
                        if (b.Shows < SHOW_MAX) StartShow(v, b, b.Lead);
                        else { Diag[9]++; Ending(v, b); }
                    }
                    break;
                case BoutPhase.SHOW:
                    if (t >= SHOW_ROUNDS[b.ShowSlot < 0 ? 0 : b.ShowSlot]) {
                        Sim T = b.ShowBy == 0 ? a : c;
                        // A lead's show is answered by the partner 7 times in 10 while shows
                        // remain; an answer or a skipped answer falls to a pause or a tussle by
                        // one roll bit.
                        if (b.ShowBy == b.Lead && b.Shows < SHOW_MAX &&
                            (Roll(v, v.Round, T.GenomeSeed, SWAP_SALT) % 10) < 7) {
                            StartShow(v, b, 1 - b.Lead);   // the answering move
                        } else {
                            b.Phase = (Roll(v, v.Round, T.GenomeSeed, WEAVE_SALT) & 1) == 0
                                ? BoutPhase.PAUSE : BoutPhase.TUSSLE;
                            b.Rp = v.Round;
                            b.ShowBy = -1;
                            b.ShowSlot = -1;
                            b.React = -1;
                        }
                    }
                    break;
                case BoutPhase.PAUSE:
                    if (t >= PAUSE_ROUNDS) { b.Phase = BoutPhase.TUSSLE; b.Rp = v.Round; }
                    break;
                case BoutPhase.CHASE: {
                    NeighbourSnap ca = v.Snap[b.Ia], cb = v.Snap[b.Ib];
                    bool tagged = t >= CHASE_MIN &&
                        World2D.DistU(v.Span, ca.X, ca.Y, cb.X, cb.Y) < TAG_U;
                    if (tagged) {
                        Sim run = b.Lead == 0 ? a : c;
                        BiochemStep.FireStim(run, 1, TAG_AMUSE, 0);
                        b.Fun += FUN_TAG;
                    }
                    if (t >= CHASE_MAX || tagged) {
                        // A natural chase ends the bout gently; a non-natural one falls back to
                        // tussle, though only a natural bout ever enters a chase here.
                        if (b.Natural) End(v, b, false);
                        else { b.Phase = BoutPhase.TUSSLE; b.Rp = v.Round; }
                    }
                    break;
                }
                default:
                    // Phase 0 ("open") or any unknown value restarts at tussle.
                    b.Phase = BoutPhase.TUSSLE;
                    b.Rp = v.Round;
                    break;
            }
        }
        // The pair is spent: the closing chase ENDS the bout (no fresh natural roll
        // can extend a maxed show forever).
        static void Ending(ValeShared v, Bout b) {
            b.Natural = true;
            b.Phase = BoutPhase.CHASE;
            b.Rp = v.Round;
            b.Lead = 1;
            b.ShowBy = -1;
            b.ShowSlot = -1;
            b.React = -1;
            b.ShowRound = -1;
        }

        // A SHOW: the mover picks a slot, the partner picks a react; the amusement
        // lands now, the discovery when the show is seen next round.
        static void StartShow(ValeShared v, Bout b, int by) {
            Sim mover = by == 0 ? v.Residents[b.Ia] : v.Residents[b.Ib];
            Sim reactor = by == 0 ? v.Residents[b.Ib] : v.Residents[b.Ia];
            uint h = Roll(v, v.Round, mover.GenomeSeed, SHOW_SALT);
            int slot = b.ForceSlot >= 0 ? b.ForceSlot : Pick(SLOT_W[Stage(mover)], h);
            // Only one ultimate per bout unless forced; a second roll for it falls back to basic.
            if (slot == PlaySlot.ULTIMATE && b.Ult && b.ForceSlot < 0) slot = PlaySlot.BASIC;
            // The react uses higher bits of the same roll so it is not tied to the slot choice.
            int react = b.ForceReact >= 0 ? b.ForceReact : Pick(REACT_W[Stage(reactor)], h >> 9);
            // A LATER creature plays along with a flop (v3.2.11 balance).
            if (b.ForceReact < 0 && Stage(reactor) >= Stage(mover) + 2)
                react = BoutReact.FLOP;
            // A forced slot or react applies to one show only.
            b.ForceSlot = -1;
            b.ForceReact = -1;
            if (slot == PlaySlot.ULTIMATE) b.Ult = true;
            b.Phase = BoutPhase.SHOW;
            b.Rp = v.Round;
            b.ShowBy = by;
            b.ShowSlot = slot;
            b.React = react;
            b.ShowRound = v.Round;   // seen next round
            b.Shows++;
            b.Fun += FUN_SHOW;
            mover.Play.Shows++;
            BiochemStep.FireStim(mover, 1, SHOW_AMUSE, 0);
            BiochemStep.FireStim(reactor, 1, SHOW_AMUSE, 0);
        }

        // The partner plus the AUDIENCE see a settled show: discovery only, derived
        // from (mover, slot). Runs in StepRound BEFORE the social pass.
        static void Seen(ValeShared v, Bout b) {
            int mov = b.ShowBy == 0 ? b.Ia : b.Ib;
            int rea = b.ShowBy == 0 ? b.Ib : b.Ia;
            if (mov < 0 || rea < 0 || b.ShowSlot < 0) return;
            Sim moverSim = v.Residents[mov];
            NeighbourSnap op = v.Snap[mov];
            for (int k = 0; k < v.Residents.Count && k < v.Snap.Length; k++) {
                // The mover does not record its own move; the reactor records it even without
                // sight, while others must be up and see the mover.
                if (k == mov) continue;
                Sim w = v.Residents[k];
                if (w == null || v.IsFaulted(w)) continue;
                if (k != rea) {
                    if (!Up(v, k)) continue;
                    if (!World2DSoc.Sees(v.Span, v.Snap[k], op.X, op.Y)) continue;
                } else if (!w.Alive) continue;
                Record(w, moverSim.GenomeSeed, b.ShowSlot);
            }
        }
        static void Record(Sim K, string seed, int slot) {
            PlayState ps = K.Play;
            long now = K.Clocks.Bio;
            MoveSource m = null;
            for (int i = 0; i < ps.Moves.Count; i++)
                if (ps.Moves[i].Seed == seed) { m = ps.Moves[i]; break; }
            if (m == null) {
                // Memory is capped at the larger of MAX_MOVE_SOURCES and the resident count; when
                // full, the source with the oldest Last is dropped.
                if (ps.Moves.Count >= MaxMoveSources(K)) {
                    int old = 0;
                    for (int i = 1; i < ps.Moves.Count; i++)
                        if (ps.Moves[i].Last < ps.Moves[old].Last) old = i;
                    ps.Moves.RemoveAt(old);   // bounded: drop the stalest source
                }
                m = new MoveSource { Seed = seed, First = now };
                ps.Moves.Add(m);
            }
            int bit = 1 << slot;
            // Only the first sighting of a slot from a source counts as a discovery and amuses;
            // repeats only bump N and Seen.
            bool fresh = (m.Slots & bit) == 0;
            m.Slots |= bit;
            m.N++;
            m.Last = now;
            ps.Seen++;
            if (fresh) {
                ps.Discoveries++;
                BiochemStep.FireStim(K, 1, DISCOVER_AMUSE, 0);
                if (!ps.DidSee) {
                    ps.DidSee = true;
                    WorldStep.LogLife(K, "milestone", "saw another buddy's move");
                }
            }
        }

        // The bout ends: the lasting rewards (bond, tiny learning, the "played
        // together" memory) land on BOTH residents; a hard end skips the parting
        // greeting.
        static void End(ValeShared v, Bout b, bool hard) {
            // Fun is scaled against FUN_FULL: e.g. Fun 2 gives strength 0.5, a bond bump of
            // 24*0.75 = 18; Fun 4 or more gives the full 24.
            double strength = Math.Min(1.0, b.Fun / FUN_FULL);
            for (int k = 0; k < 2; k++) {
                int idx = k == 0 ? b.Ia : b.Ib;
                Sim s = idx >= 0 && idx < v.Residents.Count ? v.Residents[idx] : null;
                // Gone, dead or faulted residents get no rewards, but the bout is still removed
                // below.
                if (s == null || !s.Alive || s.Play == null || v.IsFaulted(s)) continue;
                PlayState ps = s.Play;
                ps.Bouts++;
                // Both take the long PLAY_COOL, and Parted blocks new agreements for the same
                // span.
                ps.Cool = v.Round + PLAY_COOL;
                ps.RestRun = 0;
                ps.Intent = -1;                // the round ENDS its approach intent
                ps.Parted = v.Round;
                if (!ps.DidSpar) {
                    ps.DidSpar = true;
                    WorldStep.LogLife(s, "milestone", "first playfight");
                }
                string other = k == 0 ? b.B : b.A;
                Friend fr = World2DKin.Bump(s, other, 24.0 * (0.5 + 0.5 * strength));
                if (fr != null) fr.Bouts++;
                if (!hard) {
                    BiochemStep.FireStim(s, 13, PART_GREET, 0);
                    BiochemStep.FireStim(s, 1, 30, 0);
                }
                if (strength > 0) {
                    // half the kin rate, scaled by the bout's fun and the
                    // creature's learning environment.
                    double step = 0.06 * World2DSoc.LearnEnv(s) * 0.5 * strength;
                    World2DSoc.NudgeDecision(s, 4, step);
                    // Decision 1 is only nudged for creature A, the asker.
                    if (k == 0)
                        World2DSoc.NudgeDecision(s, 1, step);
                }
            }
            v.Bouts.Remove(b);
        }

        #endregion

        #region per-round locomotion (after the chosen action)

        // Where each partner moves this round: tussling circles a short way out,
        // the shower steps back, and in a chase the lead runs at the other while
        // the runner bolts away on a slanted path.

        // Runs this round if sim is PLAYING a bout.
        public static bool Act(Sim sim, int action, double sp) {
            World w = sim.World;
            ValeShared v = w != null ? w.Shared : null;
            if (v == null || v.Bouts == null || v.Snap == null) return false;
            int bi = BoutIndex(v, sim.GenomeSeed);
            if (bi < 0) return false;
            Bout b = v.Bouts[bi];
            PlayState ps = sim.Play;
            if (action == 0) ps.RestRun++;
            else ps.RestRun = 0;
            // A chase action taken while hungry forces RestRun to the leave threshold, so Needs
            // ends the bout once LEAVE_MIN has passed.
            if (action == 3 && sim.Chem[16] >= PLAY_HUNGRY)
                ps.RestRun = LEAVE_RESTS;   // ran until it crashed
            int me = b.A == sim.GenomeSeed ? 0 : 1;
            int j = me == 0 ? b.Ib : b.Ia;
            // Without a partner snapshot the creature still counts as playing but does not move.
            if (j < 0 || j >= v.Snap.Length || v.Snap[j] == null) return true;
            NeighbourSnap op = v.Snap[j];
            double d = World2D.DistU(v.Span, w.X, w.Y, op.X, op.Y);
            double ux, uy;
            // On zero distance the current heading stands in for the direction to the partner.
            if (!World2D.Unit(op.X - w.X, op.Y - w.Y, out ux, out uy)) { ux = w.Hx; uy = w.Hy; }
            switch (b.Phase) {
                case BoutPhase.TUSSLE:
                    // The tussle keeps the pair between 2.2 and TUSSLE_U apart, circling in
                    // opposite senses depending on side.
                    if (d > TUSSLE_U)
                        World2DStep.Move2D(sim, w, ux, uy, sp);       // at the chest
                    else if (d < 2.2)
                        World2DStep.Move2D(sim, w, -ux, -uy, sp * 0.5); // ease off, don't collide
                    else
                        World2DStep.Move2D(sim, w, me == 0 ? -uy : uy, me == 0 ? ux : -ux,
                            sp * 0.6);                                   // circle the partner
                    Face(w, op);
                    break;
                case BoutPhase.SHOW:
                    if (b.ShowBy == me && d < SHOW_U - 0.4)
                        World2DStep.Move2D(sim, w, -ux, -uy, sp);     // the shower's step back
                    Face(w, op);
                    break;
                case BoutPhase.PAUSE:
                    Face(w, op);
                    break;
                case BoutPhase.CHASE:
                    if (b.Lead == me) {
                        World2DStep.SteerToward(sim, w, op.X, op.Y, sp * PLAY_RUN);
                    } else {
                        // the runner bolts away at 35 degrees, its side switching
                        // every 24 rounds.
                        double y = ((Roll(v, v.Round / 24, sim.GenomeSeed, WEAVE_SALT) & 1) == 0
                            ? 1 : -1) * 0.6108652381980153;
                        double cs = Math.Cos(y), sn = Math.Sin(y);
                        // Rotates the away vector by plus or minus that angle.
                        double dx = -ux * cs + uy * sn, dy = -ux * sn - uy * cs;
                        // The runner moves at RUNNER_K of the chaser's speed, so the chaser closes
                        // in and a tag becomes possible.
                        World2DStep.Move2D(sim, w, dx, dy, sp * PLAY_RUN * RUNNER_K);
                    }
                    break;
            }
            return true;
        }

        static void Face(World w, NeighbourSnap op) {
            double ux, uy;
            if (World2D.Unit(op.X - w.X, op.Y - w.Y, out ux, out uy)) {
                w.Hx = ux; w.Hy = uy; w.Facing = ux < 0 ? -1 : 1;
            }
        }
        #endregion

        #region dev (v3.2.11)

        // Found a bout between two named buddies, optionally forcing the move and
        // react of its first show. False when either is busy.
        public static bool DevForce(ValeShared v, int a, int b, int slot = -1, int react = -1) {
            if (v == null || a < 0 || b < 0 || a == b ||
                a >= v.Residents.Count || b >= v.Residents.Count) return false;
            if (BoutIndex(v, v.Residents[a].GenomeSeed) >= 0 ||
                BoutIndex(v, v.Residents[b].GenomeSeed) >= 0) return false;
            Found(v, a, b);
            Bout bo = v.Bouts[v.Bouts.Count - 1];
            // Forced values are clamped to the top slot or react; negatives mean no force.
            bo.ForceSlot = slot < 0 ? -1 : Math.Min(slot, PlaySlot.COUNT - 1);
            bo.ForceReact = react < 0 ? -1 : Math.Min(react, BoutReact.GUARD);
            return true;
        }
        // Arrange the NEXT show of a's bout to carry a move (or just a react).
        public static bool DevNextShow(ValeShared v, int a, int slot, int react) {
            if (v == null || a < 0 || a >= v.Residents.Count) return false;
            int bi = BoutIndex(v, v.Residents[a].GenomeSeed);
            if (bi < 0) return false;
            Bout bo = v.Bouts[bi];
            bo.ForceSlot = slot < 0 ? -1 : Math.Min(slot, PlaySlot.COUNT - 1);
            bo.ForceReact = react < 0 ? -1 : Math.Min(react, BoutReact.GUARD);
            return true;
        }
        #endregion

        /// <summary>
        /// Indexed by the HardWhy codes 0-4, NeedWhy 5-7, 8 for BOUT_MAX age and 9 for spent shows.
        /// </summary>
        public static readonly int[] Diag = new int[10];   // why a bout ended
    }
}
