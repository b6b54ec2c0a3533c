/*
 * Runs contests between living forms in a vale. Each Round first has every form Notice the nearest
 * form within sight as its rival, then advances every open bout one step and drops the finished
 * ones. A bout opens through Display, when the displayer is within reach of its rival, or through
 * DevStart. It spends a fixed number of rounds in display and in sizing up, then plays one FormWar
 * turn per round. Act and RetreatFrom let a form in a bout mark its side as withdrawing, and
 * StepBout turns that into an ending on its next step. End applies an Elo step to standing,
 * updates rival records, fear, injury and stimuli, and writes the feed and log.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Pixels;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Contests between the forms of a vale. A form notices its nearest rival (RivalSig); a
    /// display toward a rival in reach opens a bout; a bout is displayed, sized up and then
    /// fought as a form battle (FormWar, a turn a round) until a knock-out, a yield, a
    /// withdrawal or the tussle cap; the aftermath books wins, losses, fear and standing, and the
    /// feed and log carry every step to the screens.
    /// </summary>
    public static class Contest
    {
        /// <summary>
        /// These are the action id that Display answers to, the chemical slot of the dominance
        /// drive, the stimuli fired on losing and on winning, and the first genome slot of the
        /// contest genes.
        /// </summary>
        public const int ACT_DISPLAY = 10;
        public const int CHEM_DOMINANCE = 35;
        public const int STIM_LOST = 33, STIM_WON = 34;
        public const int SLOT_CONTEST = 530;
        /// <summary>Feed record kinds.</summary>
        public const int EV_START = 0, EV_PHASE = 1, EV_MOVE = 2, EV_END = 3;
        /// <summary>
        /// Distances in world units: RIVAL_U is how far a form notices a rival or flees a feared
        /// one, and REACH_U is how close it must be for a display to open a bout.
        /// </summary>
        const double RIVAL_U = 24, REACH_U = 4;
        /// <summary>
        /// Standing runs from 0 to 2000 and moves by at most STATUS_K per bout under the Elo step
        /// in End.
        /// </summary>
        const int STATUS_MIN = 0, STATUS_MAX = 2000, STATUS_K = 32;
        /// <summary>
        /// The display and sizing phases each last this many rounds before the next phase;
        /// MAX_TURNS caps a battle, which then ends as a draw.
        /// </summary>
        const int DISPLAY_ROUNDS = 2, SIZING_ROUNDS = 2, MAX_TURNS = 40;
        /// <summary>
        /// After any bout, both forms wait this many rounds before Display may open another.
        /// </summary>
        const int COOL_ROUNDS = 60;

        // ---------------------------------------------------------------- the genes

        /// <summary>A form's contest genes: the dominance drive and its half-life, the display
        /// act, and what winning and losing feel like.</summary>
        public static void FounderBlock(FounderBlock b)
        {
            // Every gene's header uses the wildcard. Slots are taken one after another from
            // SLOT_CONTEST, so the order of the Add calls fixes each gene's slot.
            string[] all = { "*" };
            int s = SLOT_CONTEST;
            // The dominance chemical decays with a half-life of 600 plus b.D(0, 200).
            b.Add(s++, 2, new Gene { Type = GeneType.HalfLife, Chem = CHEM_DOMINANCE, HalfLife = 600 + b.D(0, 200), Header = GeneHeader.Mk(all, 0) }, false);
            b.Add(s++, 2, new Gene { Type = GeneType.Drive, Chem = CHEM_DOMINANCE, Gain = 96 + b.D(0, 64), Header = GeneHeader.Mk(all, 0) }, false);
            b.Add(s++, 6, new Gene { Type = GeneType.Act, Action = ACT_DISPLAY, Gain = 128, Header = GeneHeader.Mk(all, 0) }, false);
            // Winning reduces the dominance chemical by 200, damping the drive that led to the
            // win; the next gene adds 60 plus b.D(0, 30) to chemical 12.
            b.Add(s++, 8, new Gene { Type = GeneType.Stimulus, Stim = STIM_WON, Chem = CHEM_DOMINANCE, Amount = 200, Reduces = true, Verdict = 200, Header = GeneHeader.Mk(all, 0) }, false);
            b.Add(s++, 8, new Gene { Type = GeneType.Stimulus, Stim = STIM_WON, Chem = 12, Amount = 60 + b.D(0, 30), Reduces = false, Verdict = 200, Header = GeneHeader.Mk(all, 0) }, false);
            // Losing raises Norvanor.CORTISOL and fear, each by a randomised amount.
            b.Add(s++, 8, new Gene { Type = GeneType.Stimulus, Stim = STIM_LOST, Chem = Norvanor.CORTISOL, Amount = 60 + b.D(0, 30), Reduces = false, Verdict = 40, Header = GeneHeader.Mk(all, 0) }, false);
            b.Add(s++, 8, new Gene { Type = GeneType.Stimulus, Stim = STIM_LOST, Chem = Chem.FEAR, Amount = 40 + b.D(0, 20), Reduces = false, Verdict = 40, Header = GeneHeader.Mk(all, 0) }, false);
        }

        // ---------------------------------------------------------------- reads

        public static int IndexOf(ValeShared v, string seed)
        {
            // A linear scan that returns -1 for a null vale, list or seed. Start never lets a seed
            // into two bouts, so the first match is its only one.
            if (v == null || v.Contests == null || seed == null) return -1;
            for (int i = 0; i < v.Contests.Count; i++)
            {
                ContestBout b = v.Contests[i];
                if (b != null && (b.A == seed || b.B == seed)) return i;
            }
            return -1;
        }

        public static bool InContest(ValeShared v, string seed) { return IndexOf(v, seed) >= 0; }

        /// <summary>The rival it fears most (the highest fear above 0), or null.</summary>
        public static RivalRecord MostFeared(Sim sim)
        {
            // A sim without a form has no contest life and fears nothing.
            ContestLife c = sim != null && sim.Form != null ? sim.Form.Contest : null;
            if (c == null) return null;
            RivalRecord best = null;
            // Only positive fear counts; on a tie the earlier record in Rivals is kept, because
            // the comparison is strict.
            foreach (RivalRecord r in c.Rivals) if (r.Fear > 0 && (best == null || r.Fear > best.Fear)) best = r;
            return best;
        }

        public static double RivalSig(Sim sim)
        {
            return sim != null && sim.Form != null ? sim.Form.Contest.RivalSig : 0;
        }

        public static bool HasRival(Sim sim)
        {
            // This needs both a named rival and a positive signal; Notice sets the signal to 0
            // when no form is within RIVAL_U.
            return sim != null && sim.Form != null && sim.Form.Contest.RivalSeed != null && sim.Form.Contest.RivalSig > 0;
        }

        /// <summary>Standing as 0..1.</summary>
        public static double Status01(int status)
        {
            // Example: status 500 gives 500 / 2000 = 0.25; values outside 0..2000 are clamped.
            return Math.Max(0, Math.Min(1, (status - STATUS_MIN) / (double)(STATUS_MAX - STATUS_MIN)));
        }

        /// <summary>What a candidate's standing adds to a chooser's regard (of 1000).</summary>
        public static int StatusK(Sim chooser, Sim cand)
        {
            // A candidate without a form adds nothing.
            if (cand == null || cand.Form == null) return 0;
            // When the chooser has no form, it counts as standing 1000.
            int mine = chooser != null && chooser.Form != null ? chooser.Form.Contest.Status : 1000;
            // The result is a quarter of the standing gap, clamped to ±150: a candidate at 1400
            // against a chooser at 1000 adds 100, while 2000 against 1000 would add 250 and is
            // clamped to 150.
            return Math.Max(-150, Math.Min(150, (cand.Form.Contest.Status - mine) / 4));
        }

        // ---------------------------------------------------------------- acts

        static ValeShared ValeOf(Sim sim) { return sim != null && sim.World != null ? sim.World.Shared : null; }

        /// <summary>A form in a bout gives its action to the bout: it holds its ground (display
        /// and stand) or backs off (retreat); any other act is taken while it lasts.</summary>
        public static bool Act(Sim sim, int action, double sp)
        {
            ValeShared v = ValeOf(sim);
            // A form that is not in any bout returns false and leaves the act to the caller.
            int i = IndexOf(v, sim.GenomeSeed);
            if (i < 0) return false;
            ContestBout b = v.Contests[i];
            // Side 0 is the form that started the bout (A), and side 1 is the other.
            int side = b.A == sim.GenomeSeed ? 0 : 1;
            // Action 2 marks this side as withdrawing, but only before the aftermath and only if
            // no side has withdrawn yet; StepBout ends the bout on its next step.
            if (action == 2 && b.Phase < ContestPhase.AFTERMATH && b.Withdrawer < 0) b.Withdrawer = side;
            // Every act taken in a bout, whatever it is, adds its sp to this side's spending.
            b.Spent[side] += sp;
            return true;
        }

        /// <summary>Display: toward its rival, and in reach a bout opens over what is near.</summary>
        public static void Display(Sim sim, double sp)
        {
            ValeShared v = ValeOf(sim);
            ContestLife c = sim.Form != null ? sim.Form.Contest : null;
            // A display does nothing when there is no contests list, when contests are disabled,
            // or when no rival has been noticed; Notice refreshes RivalSeed every round.
            if (v == null || v.Contests == null || v.ContestsDisabled || c == null || c.RivalSeed == null) return;
            // This is the cooldown set by End: a negative Cool means none is set, and otherwise
            // the form must wait until the round reaches it.
            if (c.Cool >= 0 && v.Round < c.Cool) return;
            int ri = ResidentIndex(v, c.RivalSeed);
            // The rival is looked up by seed, because resident indices can shift between rounds.
            if (ri < 0) return;
            Sim rival = v.Residents[ri];
            World w = sim.World;
            double du = World2D.DistU(w.Span, w.X, w.Y, rival.World.X, rival.World.Y);
            // Out of reach, the form walks toward its rival this step and no bout opens. Within
            // REACH_U a bout is attempted, and the reason for any refusal is dropped.
            if (du > REACH_U) { World2DStep.SteerToward(sim, w, rival.World.X, rival.World.Y, sp); return; }
            string why = null;
            Start(v, sim, rival, CauseOf(v, sim, rival), ref why);
        }

        /// <summary>Retreat from a feared rival near it; in a bout, a retreat is a withdrawal.</summary>
        public static bool RetreatFrom(Sim sim, double sp)
        {
            ValeShared v = ValeOf(sim);
            if (v == null || sim.Form == null) return false;
            int bi = IndexOf(v, sim.GenomeSeed);
            // In a bout, a retreat becomes a withdrawal for this side if none is set yet, and no
            // steering happens here.
            if (bi >= 0)
            {
                ContestBout b = v.Contests[bi];
                if (b.Withdrawer < 0 && b.Phase < ContestPhase.AFTERMATH) b.Withdrawer = b.A == sim.GenomeSeed ? 0 : 1;
                return true;
            }
            // Outside a bout, the form flees only its most feared rival, and only while that rival
            // is within RIVAL_U.
            RivalRecord f = MostFeared(sim);
            int ri = f != null ? ResidentIndex(v, f.Seed) : -1;
            if (ri < 0) return false;
            World w = sim.World, o = v.Residents[ri].World;
            if (World2D.DistU(w.Span, w.X, w.Y, o.X, o.Y) > RIVAL_U) return false;
            // This counts each step spent retreating.
            sim.Form.Contest.RetreatRun++;
            // The form steers toward its own position mirrored away from the rival: standing at
            // (10,10) with the rival at (12,10), the target is (8,10).
            World2DStep.SteerToward(sim, w, w.X + (w.X - o.X), w.Y + (w.Y - o.Y), sp);
            return true;
        }

        static int ResidentIndex(ValeShared v, string seed)
        {
            // Returns the index of the first resident with this seed, or -1.
            for (int i = 0; i < v.Residents.Count; i++) if (v.Residents[i] != null && v.Residents[i].GenomeSeed == seed) return i;
            return -1;
        }

        /// <summary>What they would fight over: a shared partner, a home, food near, else space.</summary>
        static int CauseOf(ValeShared v, Sim a, Sim b)
        {
            // The causes are checked in order, so a shared partner outranks a home and a home
            // outranks food; a's partner seed must be non-null and equal to b's.
            if (a.PartnerSeed != null && a.PartnerSeed == b.PartnerSeed) return ContestCause.MATE;
            // If either form is at its home, the fight is over home.
            if (WorldStep.AtHome(a) || WorldStep.AtHome(b)) return ContestCause.HOME;
            Target food = WorldStep.NearestIngestible(a.World);
            // Food counts only if the nearest ingestible's Dist times Span is at most twice
            // REACH_U, which is 8.
            if (food != null && food.Dist * a.World.Span <= REACH_U * 2) return ContestCause.FOOD;
            return ContestCause.SPACE;
        }

        /// <summary>The lab's start: a bout between two residents now.</summary>
        public static bool DevStart(ValeShared v, string a, string b, int cause, ref string why)
        {
            // A failure leaves its reason in why and opens nothing.
            if (v == null) { why = "no vale"; return false; }
            int ia = ResidentIndex(v, a), ib = ResidentIndex(v, b);
            if (ia < 0 || ib < 0) { why = "not residents"; return false; }
            // Creating the list here matters, because Display and Round do nothing while it is
            // null.
            if (v.Contests == null) v.Contests = new List<ContestBout>();
            // The cause is clamped into 0..ContestCause.N - 1 before it indexes ByCause.
            return Start(v, v.Residents[ia], v.Residents[ib], Math.Max(0, Math.Min(ContestCause.N - 1, cause)), ref why);
        }

        static bool Start(ValeShared v, Sim a, Sim b, int cause, ref string why)
        {
            // A form cannot fight itself, both sides need a form and must be alive, and neither
            // may already be in a bout, which keeps each seed in at most one bout.
            if (a == b || a.Form == null || b.Form == null) { why = "both must be forms"; return false; }
            if (!a.Alive || !b.Alive) { why = "both must be alive"; return false; }
            if (InContest(v, a.GenomeSeed) || InContest(v, b.GenomeSeed)) { why = "already in a bout"; return false; }
            // The bout starts in display, with both phase-start rounds set to now. MaxTussles is 2
            // for a fight over a mate and 1 otherwise, and each battle entity is built with that
            // side's contest Uses.
            var bout = new ContestBout
            {
                A = a.GenomeSeed, B = b.GenomeSeed, Ia = ResidentIndex(v, a.GenomeSeed), Ib = ResidentIndex(v, b.GenomeSeed),
                Cause = cause, Phase = ContestPhase.DISPLAY, R0 = v.Round, Rp = v.Round, T0 = v.Tick,
                MaxTussles = 1 + (cause == ContestCause.MATE ? 1 : 0),
                EA = FormWar.EntityOf(a, null, null, a.Form.Contest.Uses), EB = FormWar.EntityOf(b, null, null, b.Form.Contest.Uses),
            };
            v.Contests.Add(bout);
            if (v.ContestTotals == null) v.ContestTotals = new ContestTotals();
            v.ContestTotals.Started++;
            v.ContestTotals.ByCause[cause]++;
            // Only the starter records the challenge; End clears ChallengeTo for both sides.
            a.Form.Contest.ChallengeTo = b.GenomeSeed; a.Form.Contest.ChallengeRound = v.Round; a.Form.Contest.ChallengeCause = cause;
            Feed(v, bout, EV_START);
            return true;
        }

        // ---------------------------------------------------------------- the round

        /// <summary>
        /// One vale round of contests: every form notices its rival, and every bout moves on a
        /// step (display, sizing up, a battle turn, the aftermath).
        /// </summary>
        public static void Round(ValeShared v)
        {
            // Until a contests list exists, no form notices rivals either.
            if (v == null || v.Contests == null) return;
            foreach (Sim s in v.Residents) if (s != null && s.Alive && s.Form != null) Notice(v, s);
            // The loop walks backwards so that RemoveAt on a finished bout does not skip the next
            // one.
            for (int i = v.Contests.Count - 1; i >= 0; i--)
            {
                ContestBout b = v.Contests[i];
                if (b == null || StepBout(v, b)) v.Contests.RemoveAt(i);
            }
        }

        /// <summary>The nearest other form in sight is its rival; the signal grows as it nears
        /// and with its dominance drive.</summary>
        static void Notice(ValeShared v, Sim s)
        {
            ContestLife c = s.Form.Contest;
            World w = s.World;
            // The search starts at RIVAL_U, so only forms strictly nearer than that can be chosen;
            // the nearest wins, and on a tie the earliest index is kept.
            string best = null; double bd = RIVAL_U; int bi = -1;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim o = v.Residents[i];
                if (o == null || o == s || !o.Alive || o.Form == null || o.World == null) continue;
                double d = World2D.DistU(w.Span, w.X, w.Y, o.World.X, o.World.Y);
                if (d < bd) { bd = d; best = o.GenomeSeed; bi = i; }
            }
            c.RivalSeed = best; c.RivalD = best != null ? bd : 0; c.RivalIdx = bi;
            // The drive runs from 0.5 when the dominance chemical is 0 up to 1.0 when it is 255.
            double drive = 0.5 + 0.5 * s.Chem[CHEM_DOMINANCE] / 255.0;
            // Example: a rival 6 units away with dominance 255 gives 255 × 0.75 × 1 = 191.25,
            // rounded to 191; with dominance 0 it gives about 95.6, rounded to 96.
            c.RivalSig = best == null ? 0 : (int)Math.Round(255 * (1 - bd / RIVAL_U) * drive);
            RivalRecord f = MostFeared(s);
            c.FearIdx = f != null ? ResidentIndex(v, f.Seed) : -1;
            // A signal above 128 cues a display, so 191 cues one and 96 does not.
            c.Cue = c.RivalSig > 128 ? ContestPhase.DISPLAY : -1;
        }

        /// <summary>One step of a bout; true when it is over.</summary>
        static bool StepBout(ValeShared v, ContestBout b)
        {
            // Residents are found by seed on every step and the cached indices refreshed, because
            // their positions in the list can change.
            int ia = ResidentIndex(v, b.A), ib = ResidentIndex(v, b.B);
            Sim a = ia >= 0 ? v.Residents[ia] : null, c = ib >= 0 ? v.Residents[ib] : null;
            // If a fighter is missing or dead, the bout is broken; End records it without changing
            // standing or rival records.
            if (a == null || c == null || !a.Alive || !c.Alive) { b.Outcome = ContestOutcome.BROKEN; End(v, b, a, c); return true; }
            b.Ia = ia; b.Ib = ib;
            // A withdrawal set by Act or RetreatFrom ends the bout before any phase work, and the
            // other side wins.
            if (b.Withdrawer >= 0 && b.Phase < ContestPhase.AFTERMATH)
            {
                // Withdrawing before the battle counts as WITHDREW, and withdrawing during it
                // counts as RETREAT.
                b.Outcome = b.Phase < ContestPhase.BATTLE ? ContestOutcome.WITHDREW : ContestOutcome.RETREAT;
                b.Winner = 1 - b.Withdrawer;
                End(v, b, a, c); return true;
            }
            // This counts rounds since the current phase began; Phase resets Rp.
            long since = v.Round - b.Rp;
            switch (b.Phase)
            {
                case ContestPhase.DISPLAY:
                    // Display lasts two rounds: a bout started at round 10 moves to sizing at
                    // round 12.
                    if (since >= DISPLAY_ROUNDS) Phase(v, b, ContestPhase.SIZING);
                    return false;
                case ContestPhase.SIZING:
                    if (since < SIZING_ROUNDS) return false;
                    // The one far below in standing and fearing the other may yield here.
                    int gap = a.Form.Contest.Status - c.Form.Contest.Status;
                    // gap is a's standing minus c's, and only a gap over 400 allows a yield.
                    // Example: a at 1500 and c at 1000 give a gap of 500, so c (side 1) is the
                    // weaker.
                    if (Math.Abs(gap) > 400)
                    {
                        int weak = gap > 0 ? 1 : 0;
                        Sim ws = weak == 0 ? a : c;
                        // The weaker side yields if its fear chemical is over 100 or it has lost
                        // at least two bouts in a row; otherwise the battle starts whatever the
                        // gap.
                        if (ws.Chem[Chem.FEAR] > 100 || ws.Form.Contest.DefeatsInRow >= 2)
                        {
                            b.Outcome = ContestOutcome.YIELD; b.Winner = 1 - weak; b.Concede = weak;
                            End(v, b, a, c); return true;
                        }
                    }
                    b.Battle = FormWar.Start(b.EA, b.EB, "VALE_CONTEST", (int)Math.Min(int.MaxValue, v.Round), b.A + "|" + b.B);
                    Phase(v, b, ContestPhase.BATTLE);
                    return false;
                case ContestPhase.BATTLE:
                    {
                        // One FormWar turn is played per round. The actor and the damage are read
                        // from the state before the turn, the damage being the HP the other side
                        // lost.
                        BattleState before = b.Battle;
                        string move;
                        BattleState after = FormWar.Turn(before, out move);
                        int actor = before.CurrentActorIndex;
                        int dmg = FormWar.HpLost(before, after, 1 - actor);
                        b.Battle = after; b.Turn++;
                        // The move's position in FormWar.SLOTS indexes the actor's Uses and the
                        // watcher's Watched counters; an unknown move gives slot -1, which is fed
                        // but counted nowhere.
                        int slot = Array.IndexOf(FormWar.SLOTS, move);
                        ContestLife cl = (actor == 0 ? a : c).Form.Contest;
                        if (slot >= 0 && slot < cl.Uses.Uses.Length) cl.Uses.Uses[slot]++;
                        ContestLife watcher = (actor == 0 ? c : a).Form.Contest;
                        if (slot >= 0 && slot < watcher.Uses.Watched.Length) watcher.Uses.Watched[slot]++;
                        ContestEvent e = Feed(v, b, EV_MOVE);
                        e.Turn = b.Turn; e.Actor = actor; e.Slot = slot; e.Move = move; e.Damage = dmg;
                        // The battle ends when it goes inactive, names a winner, or reaches 40
                        // turns. Only a named winner gives KO or YIELD; any other ending is a draw
                        // with Winner -1.
                        if (!after.IsActive || after.Winner.HasValue || b.Turn >= MAX_TURNS)
                        {
                            if (v.ContestTotals != null) v.ContestTotals.Battles++;
                            if (after.Winner.HasValue)
                            {
                                b.Winner = after.Winner.Value;
                                b.Outcome = FormWar.EndKind(after) == "yield" ? ContestOutcome.YIELD : ContestOutcome.KO;
                            }
                            else
                            {
                                b.Outcome = ContestOutcome.DRAW;
                                b.Winner = -1;
                            }
                            // The fraction of HP each side lost, which End uses for injury.
                            b.La = Lost(after, 0); b.Lb = Lost(after, 1);
                            End(v, b, a, c);
                            return true;
                        }
                        return false;
                    }
                default:
                    // A bout already in the aftermath is removed.
                    return true;
            }
        }

        static double Lost(BattleState st, int side)
        {
            Participant p = st.Participants[side];
            // Example: 25 of 100 HP left gives 0.75; a MaxHp of 0 counts as nothing lost.
            return p.MaxHp > 0 ? 1 - (double)p.CurrentHp / p.MaxHp : 0;
        }

        static void Phase(ValeShared v, ContestBout b, int phase)
        {
            // This restarts the phase clock, so the new phase counts its rounds from now.
            b.Phase = phase; b.Rp = v.Round;
            Feed(v, b, EV_PHASE);
        }

        static ContestEvent Feed(ValeShared v, ContestBout b, int kind)
        {
            if (v.ContestFeed == null) v.ContestFeed = new ContestFeed();
            // Next hands back an event record to fill, and the caller may add to it, as the battle
            // turn does.
            ContestEvent e = v.ContestFeed.Next();
            e.Kind = kind; e.A = b.Ia; e.B = b.Ib; e.ASeed = b.A; e.BSeed = b.B;
            e.Cause = b.Cause; e.Phase = b.Phase; e.Round = v.Round; e.Tick = v.Tick;
            // HP is copied only once a battle exists, so display and sizing events carry no HP.
            if (b.Battle != null)
            {
                e.HpA = b.Battle.Participants[0].CurrentHp; e.HpB = b.Battle.Participants[1].CurrentHp;
                e.MaxHpA = b.Battle.Participants[0].MaxHp; e.MaxHpB = b.Battle.Participants[1].MaxHp;
            }
            e.Outcome = b.Outcome; e.Winner = b.Winner;
            return e;
        }

        /// <summary>The aftermath: both records, their standing (an Elo step), the loser's fear
        /// of the winner, the feelings, the log and the totals.</summary>
        static void End(ValeShared v, ContestBout b, Sim a, Sim c)
        {
            b.Phase = ContestPhase.AFTERMATH;
            if (v.ContestTotals == null) v.ContestTotals = new ContestTotals();
            // Every ending, broken ones included, is counted, fed and logged.
            v.ContestTotals.ByOutcome[b.Outcome]++;
            if (b.Outcome == ContestOutcome.KO) v.ContestTotals.Kos++;
            Feed(v, b, EV_END);
            if (v.ContestLog == null) v.ContestLog = new ContestLog();
            ContestLogEntry le = v.ContestLog.Next();
            le.Tick = v.Tick; le.ASeed = b.A; le.BSeed = b.B; le.Cause = b.Cause; le.Outcome = b.Outcome; le.Winner = b.Winner; le.Turns = b.Turn;
            // A broken bout stops here, so standing, records, fear and stimuli stay unchanged.
            if (b.Outcome == ContestOutcome.BROKEN || a == null || c == null) return;
            Sim[] side = { a, c };
            // This is the Elo expectation for a: equal standing gives 0.5, and a at 1400 against c
            // at 1000 gives about 0.909.
            double ea = 1.0 / (1 + Math.Pow(10, (c.Form.Contest.Status - a.Form.Contest.Status) / 400.0));
            // a's score is 1 for a win, 0 for a loss and 0.5 for a draw.
            double sa = b.Winner == 0 ? 1 : b.Winner == 1 ? 0 : 0.5;
            // a's change, with c taking its negative. At equal standing a win gives +16 and -16; a
            // at 1400 beating c at 1000 gains only 3, and a draw there moves 13 from a to c.
            int da = (int)Math.Round(STATUS_K * (sa - ea));
            for (int s = 0; s < 2; s++)
            {
                Sim me = side[s], them = side[1 - s];
                ContestLife L = me.Form.Contest;
                L.Contests++;
                // Standing is clamped to 0..2000, so near the ends of the range the two changes
                // need not cancel.
                L.Status = Math.Max(STATUS_MIN, Math.Min(STATUS_MAX, L.Status + (s == 0 ? da : -da)));
                // Both sides enter the cooldown that Display checks.
                L.Cool = v.Round + COOL_ROUNDS;
                L.ChallengeTo = null;
                RivalRecord r = null;
                foreach (RivalRecord x in L.Rivals) if (x.Seed == them.GenomeSeed) { r = x; break; }
                // The record for this opponent is created on their first meeting.
                if (r == null) { r = new RivalRecord { Seed = them.GenomeSeed }; L.Rivals.Add(r); }
                r.Contests++; r.Cause = b.Cause; r.LastTick = v.Tick;
                if (b.Winner == s)
                {
                    L.Wins++; r.Wins++; L.DefeatsInRow = 0;
                    if (b.Outcome == ContestOutcome.KO) L.Kos++;
                    // A win lowers fear of that rival by 20, but not below 0.
                    r.Fear = Math.Max(0, r.Fear - 20);
                    BiochemStep.FireStim(me, STIM_WON, 128, 0);
                }
                else if (b.Winner == 1 - s)
                {
                    L.Losses++; r.Losses++; L.DefeatsInRow++;
                    if (b.Outcome == ContestOutcome.YIELD) { L.Yields++; r.Yields++; }
                    if (b.Outcome == ContestOutcome.WITHDREW || b.Outcome == ContestOutcome.RETREAT) L.Withdrew++;
                    // A loss raises fear of the winner by 80 after a knock-out and by 40
                    // otherwise, capped at 255; MostFeared reads this value.
                    r.Fear = Math.Min(255, r.Fear + (b.Outcome == ContestOutcome.KO ? 80 : 40));
                    BiochemStep.FireStim(me, STIM_LOST, 128, 0);
                }
                else L.Draws++;
                // At most 8 rival records are kept. The one with the oldest LastTick is dropped,
                // and the opponent just updated to now is the newest.
                if (L.Rivals.Count > 8)
                {
                    int weak = 0;
                    for (int k = 1; k < L.Rivals.Count; k++) if (L.Rivals[k].LastTick < L.Rivals[weak].LastTick) weak = k;
                    L.Rivals.RemoveAt(weak);
                }
                if (b.Outcome == ContestOutcome.KO && b.Winner == 1 - s)
                {
                    // Only a knocked-out loser is wounded: its injury grows by 40 times its lost
                    // HP fraction, so losing 0.75 adds 30, capped at 255, and the same amount
                    // scars the form.
                    double hurt = (s == 0 ? b.La : b.Lb) * 40;
                    me.Injury = Math.Min(255, me.Injury + hurt);
                    if (v.ContestTotals != null) v.ContestTotals.Wounds++;
                    if (me.Form != null) FormScars.Wound(me, hurt, -1);
                }
            }
        }
    }
}
