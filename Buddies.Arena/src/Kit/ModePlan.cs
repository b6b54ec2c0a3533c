/*
 * Runs one arena session across its rounds, matches or clashes, and picks the cards that enter it.
 * ModePlan holds both line-ups, the scores and one pending outcome. Begin builds the first
 * BattleState, and OnEnd scores a finished battle and stores a Next. One follow-up call consumes
 * that Next: Advance for Round, Match or Deploy, Deploy for Choose, and NextFoe or CashOut for
 * Survival, each throwing when the pending kind does not fit it. Every new BattleState goes
 * through Make, which applies doctrine, stim, scaling and carried participants, and TagIn can swap
 * a card mid-battle without an OnEnd. TeamPick chooses the player's seeds before a plan is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;

namespace Buddies.Arena.Kit
{
    /// <summary>
    /// One seat in a line-up. Bank holds HP saved when the card was tagged out, with -1 meaning
    /// none. Match holds the card's own match outcome in multi-match modes: -2 until decided, then
    /// -1 draw, 0 won or 1 lost, as Cmp returns.
    /// </summary>
    public sealed class Card
    {
        public string Seed;
        public Entity E;
        public bool Ally;
        /// <summary>
        /// Set when the card loses a clash or a survival bout. Alive, Bench, CanTag, NextLiving,
        /// Deploy and AutoDeploy all skip downed cards.
        /// </summary>
        public bool Down;
        /// <summary>
        /// Set by Make whenever the card enters a battle, including carried cards; PerCard uses it
        /// to decide which cards get an outcome.
        /// </summary>
        public bool Fought;
        public int Bank = -1;
        public int Match = -2;
    }

    /// <summary>
    /// Session state for one mode, where side 0 is the player (mine, Doct, Stim) and side 1 the
    /// rival in every two-slot array.
    /// </summary>
    public sealed class ModePlan
    {
        public readonly ModeDef Def;
        public readonly List<Card>[] Team = new List<Card>[] { new List<Card>(8), new List<Card>(8) };
        /// <summary>
        /// Index into Team of the card each side currently fields; only Make writes it.
        /// </summary>
        public readonly int[] Active = new int[2];

        /// <summary>
        /// Round counts from 1 within a match. Clash counts follow-up battles started by Advance's
        /// Deploy case, Deploy and NextFoe, and feeds StateTag. MoveCount is compared to
        /// Def.MoveCap and is zeroed by Begin, Advance, Deploy, NextFoe and FreeTag tag-ins. Streak
        /// counts survival foes downed.
        /// </summary>
        public int Round = 1, MatchIdx, Clash, MoveCount, Streak;
        public readonly int[] RoundWins = new int[2];
        public readonly int[] MatchWins = new int[2];
        /// <summary>
        /// Per-round tag allowance for RoundTag modes; cleared at each new round or match.
        /// </summary>
        public readonly bool[] SwapUsed = new bool[2];
        /// <summary>
        /// -2 while playing, then 0 for a player win, 1 for a rival win, -1 for a draw; Playing and
        /// ResultWord read it.
        /// </summary>
        public int Result = -2; 
        public bool CashedOut;
        /// <summary>
        /// HP added by the most recent survival heal, kept after EndSurvival so callers can read
        /// it.
        /// </summary>
        public int LastHeal;

        public readonly string Soul;
        public readonly string BattleId;
        public readonly BattleRules Rules;
        public Doctrine Doct;     
        public Doctrine RivalDoct;  
        public string Stim;  
        /// <summary>
        /// Participants carried into the next battle so their damage persists; an entry is null
        /// when that side sends a fresh card.
        /// </summary>
        private readonly Participant[] _carry = new Participant[2];
        /// <summary>
        /// Separate counters for player and rival tag-ins, giving each tag battle its own state
        /// tag.
        /// </summary>
        private int _tags;
        private int _rtags;
        /// <summary>
        /// Outcome of the last OnEnd. _hasLast gates the follow-up call and is cleared by whichever
        /// call consumes it, so each outcome is acted on once.
        /// </summary>
        private Next _last;
        private bool _hasLast;

        /// <summary>
        /// Same as the full constructor with no resolver, so every card entity is generated from
        /// its seed.
        /// </summary>
        public ModePlan(ModeDef def, IList<string> mine, IList<bool> ally,
            IList<string> rival, string soul, string battleId, BattleRules rules = BattleRules.Colosseum)
            : this(def, mine, ally, rival, soul, battleId, rules, null) { }

        /// <summary>
        /// mine, ally and rival are read by position. ally may be null or shorter than mine, and
        /// missing entries count as not an ally. Throws when either side is empty, because Begin
        /// and Make index card 0 on both sides.
        /// </summary>
        public ModePlan(ModeDef def, IList<string> mine, IList<bool> ally,
            IList<string> rival, string soul, string battleId, BattleRules rules,
            CardResolver resolve)
        {
            Def = def ?? ModeDef.Of(Modes.Single);
            Soul = soul ?? "ARENA";
            BattleId = battleId ?? "A0";
            Rules = rules;
            _resolve = resolve;
            for (int i = 0; i < mine.Count; i++)
            {
                var ai = ally != null && i < ally.Count && ally[i];
                Team[0].Add(new Card { Seed = mine[i], E = Resolve(mine[i], 0, ai), Ally = ai });
            }
            for (int i = 0; i < rival.Count; i++)
                Team[1].Add(new Card { Seed = rival[i], E = Resolve(rival[i], 1, false) });
            if (Team[0].Count == 0 || Team[1].Count == 0)
                throw new ArgumentException("a plan needs a card on each side");
        }

        private readonly CardResolver _resolve;
        /// <summary>
        /// The resolver, when given, may supply an entity per seed; a null result falls back to
        /// generating one from the seed.
        /// </summary>
        private Buddies.Evolution.Pixels.Entity Resolve(string seed, int side, bool ally)
        {
            var e = _resolve != null ? _resolve(seed, side, ally) : null;
            return e ?? Buddies.Evolution.Pixels.Entity.GenerateComplexEntity(seed);
        }

        public bool Training { get { return Def.Key == Modes.Training; } }
        /// <summary>
        /// Relies on Active[side] being a valid index into Team[side]; both start at 0, and after
        /// that only Make changes them.
        /// </summary>
        public Card Cur(int side) { return Team[side][Active[side]]; }
        public int Alive(int side) { int n = 0; foreach (var c in Team[side]) if (!c.Down) n++; return n; }
        public bool Playing { get { return Result == -2; } }
        public bool CapReached { get { return MoveCount >= Def.MoveCap; } }
        public int SurvivalPay(int ante) { return SurvivalMath.Pay(ante, Streak); }

        /// <summary>
        /// Resets scores, flags, tag counters and carries, then fields card 0 against card 0 in
        /// round 1. Per-card fields such as Down, Bank and Fought are not reset here.
        /// </summary>
        public BattleState Begin()
        {
            Round = 1; MatchIdx = 0; Clash = 0; MoveCount = 0; Streak = 0;
            Result = -2; CashedOut = false; _tags = _rtags = 0;
            RoundWins[0] = RoundWins[1] = MatchWins[0] = MatchWins[1] = 0;
            SwapUsed[0] = SwapUsed[1] = false;
            _carry[0] = _carry[1] = null;
            _hasLast = false;
            return Make(0, 0, null, null, 1, StateTag());
        }

        /// <summary>
        /// Builds the tag passed to the battle initialiser. Single, Blitz and Squad reuse BattleId,
        /// multi-match modes append the match index, and the rest append the clash count; for
        /// example, BattleId A0 at Clash 2 gives A0:C2.
        /// </summary>
        private string StateTag()
        {
            if (Def.Key == Modes.Single || Def.Key == Modes.Blitz || Def.Key == Modes.Squad)
                return BattleId;
            if (Def.Matches > 1) return BattleId + ":M" + MatchIdx.ToString(CultureInfo.InvariantCulture);
            return BattleId + ":C" + Clash.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Entity that actually enters battle: the base entity, replaced by a copy carrying the
        /// side's doctrine when Rules is 4 or higher and that side's doctrine is set.
        /// </summary>
        public Entity BattleEntity(int side, int idx)
        {
            var e = BaseEntity(side, idx);
            if ((int)Rules >= 4)  
            {
                var dd = side == 0 ? Doct : RivalDoct;
                if (dd != null) e = DoctrinePlan.Copy(e, dd);
            }
            return e;
        }

        /// <summary>
        /// Applies at most one variant, checked in this order: a stimmed copy of the player's card
        /// 0 for overclock or plating, a survival foe past index 0 scaled by its index, a training
        /// rival echoing the player's card 0, and otherwise the stored entity.
        /// </summary>
        private Entity BaseEntity(int side, int idx)
        {
            var c = Team[side][idx];
            if (side == 0 && idx == 0 && (Stim == "overclock" || Stim == "plating"))
                return Stims.Copy(c.E, Stim);
            if (side == 1 && Def.Survival && idx > 0)
                return SurvivalMath.Scaled(c.E, idx);
            if (side == 1 && Def.Key == Modes.Training)
                return TrainingEcho.Copy(c.E, Team[0][0].E);
            return c.E;
        }

        /// <summary>
        /// Every new battle state is built here. pi and ri are card indexes. A non-null carry
        /// replaces that side's initial participant with a clone; otherwise Fresh sets the
        /// participant up. first sets who acts, except when evo rules build an initial state, and
        /// turn is applied only when positive.
        /// </summary>
        private BattleState Make(int pi, int ri, Participant carryP, Participant carryR,
            int round, string tag, int first = 0, int turn = 0, bool init = true)
        {
            var rules = (int)Rules >= 4
                ? Battle.InitEvo(BattleEntity(0, pi), BattleEntity(1, ri), Soul, round, tag)
                : Battle.InitBattle(BattleEntity(0, pi), BattleEntity(1, ri), Soul, round, tag, Rules);
            if (carryP != null) rules.Participants[0] = carryP.Clone();
            else Fresh(0, pi, rules.Participants[0]);
            if (carryR != null) rules.Participants[1] = carryR.Clone();
            else Fresh(1, ri, rules.Participants[1]);
            if (!((int)Rules >= 4 && init)) rules.CurrentActorIndex = first;
            if (turn > 0) rules.Turn = turn;
            Active[0] = pi;
            Active[1] = ri;
            Team[0][pi].Fought = true;
            Team[1][ri].Fought = true;
            return rules;
        }

        /// <summary>
        /// Rival participants get only the rival doctrine. Player participants get the doctrine,
        /// then the focus stim on card 0, then any banked HP clamped to 1..MaxHp; for example, Bank
        /// 0 gives 1, and Bank 250 with MaxHp 200 gives 200.
        /// </summary>
        private void Fresh(int side, int idx, Participant p)
        {
            if (side != 0) { Doctrines.Apply(RivalDoct, p); return; }
            Doctrines.Apply(Doct, p);
            // Runs on every fresh start of card 0, so each new round reapplies it; 90 energy
            // becomes 100, not 105.
            if (idx == 0 && Stim == "focus") p.Energy = Math.Min(100, p.Energy + 15);
            var c = Team[0][idx];
            if (c.Bank >= 0) p.CurrentHp = Math.Max(1, Math.Min(p.MaxHp, c.Bank));
        }

        /// <summary>
        /// HP share used by CapByHp decisions. Zero or negative HP counts as 0, and a MaxHp below 1
        /// is treated as 1 to avoid dividing by zero.
        /// </summary>
        private static double Frac(BattleState s, int i)
        {
            var p = s.Participants[i];
            return p.CurrentHp <= 0 ? 0 : (double)p.CurrentHp / Math.Max(1, p.MaxHp);
        }

        /// <summary>
        /// Leader of a two-side tally: 0 or 1 for whichever count is higher, -1 on a tie.
        /// </summary>
        private static int Cmp(int[] w) { return w[0] > w[1] ? 0 : (w[1] > w[0] ? 1 : -1); }
        private static string N(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Scores a finished battle, where winner is 0, 1, or negative for no winner. In CapByHp
        /// modes, no winner is resolved by HP share with ties going to the player, so 0.40 against
        /// 0.40 gives 0. The outcome is stored for the single follow-up call.
        /// </summary>
        public Next OnEnd(int winner, BattleState end)
        {
            if (!Playing) throw new InvalidOperationException("the plan is over");
            if (winner < 0 && Def.CapByHp) winner = Frac(end, 0) >= Frac(end, 1) ? 0 : 1;
            var nx = new Next { Winner = winner, Side = -1 };
            if (Def.Survival) EndSurvival(winner, end, ref nx);
            else if (Def.Elimination) EndClash(winner, end, ref nx);
            else EndRound(winner, ref nx);
            _last = nx;
            _hasLast = true;
            return nx;
        }

        /// <summary>
        /// Round-based scoring. A match ends when a side reaches RoundTarget or after MaxRounds;
        /// for example, Single at 1-1 with a drawn round 3 ends as a draw, because Round is 3 and
        /// Cmp ties.
        /// </summary>
        private void EndRound(int winner, ref Next nx)
        {
            if (winner >= 0) RoundWins[winner]++;
            bool over = RoundWins[0] >= Def.RoundTarget || RoundWins[1] >= Def.RoundTarget || Round >= Def.MaxRounds;
            nx.Label = winner < 0 ? "ROUND DRAW" : (winner == 0 ? "ROUND WON" : "ROUND LOST");
            nx.Sub = N(RoundWins[0]) + " - " + N(RoundWins[1]);
            if (!over) { nx.Kind = NextKind.Round; return; }
            var m = Cmp(RoundWins);
            // With a single match, the match result is the plan result.
            if (Def.Matches <= 1) { Result = m; nx.Kind = NextKind.Over; return; }
            // Records the match outcome on the player's card for this match, which PerCard
            // reports.
            Team[0][MatchIdx].Match = m;
            if (m >= 0) MatchWins[m]++;
            // The plan ends once a side reaches MatchTarget or every match has been played; for
            // example, Trio ends at 2-0 without a third match.
            bool full = MatchWins[0] >= Def.MatchTarget || MatchWins[1] >= Def.MatchTarget
                        || MatchIdx + 1 >= Def.Matches;
            nx.Label = m < 0 ? "MATCH DRAW" : (m == 0 ? "MATCH WON" : "MATCH LOST");
            nx.Sub = "MATCHES " + N(MatchWins[0]) + " - " + N(MatchWins[1]);
            if (full) { Result = Cmp(MatchWins); nx.Kind = NextKind.Over; return; }
            nx.Kind = NextKind.Match;
        }

        /// <summary>
        /// Elimination scoring. The loser's card is out and loses any bank, while the winner's end
        /// participant is kept as carry so its damage continues into the next clash.
        /// </summary>
        private void EndClash(int winner, BattleState end, ref Next nx)
        {
            var loser = 1 - winner;
            var downed = Cur(loser);
            downed.Down = true;
            downed.Bank = -1;
            _carry[winner] = end.Participants[winner].Clone();
            _carry[loser] = null;
            int mine = Alive(0), rival = Alive(1);
            nx.Side = loser;
            nx.Label = winner == 0 ? "ENEMY DOWN" : "CARD DOWN";
            nx.Sub = "YOU " + N(mine) + " - " + N(rival) + " RIVAL";
            // The side that still has cards wins.
            if (mine == 0 || rival == 0) { Result = mine > rival ? 0 : 1; nx.Kind = NextKind.Over; return; }
            // In FreeTag modes a fallen player card lets the player choose the replacement through
            // Deploy; otherwise Advance picks the next living card.
            nx.Kind = (loser == 0 && Def.FreeTag) ? NextKind.Choose : NextKind.Deploy;
        }

        /// <summary>
        /// A survival loss ends the plan at once. A win raises Streak, downs the foe and carries
        /// the player's participant forward healed, with negative HP treated as 0 and the total
        /// capped at MaxHp.
        /// </summary>
        private void EndSurvival(int winner, BattleState end, ref Next nx)
        {
            if (winner != 0)
            {
                Result = 1;
                Cur(0).Down = true;
                nx.Kind = NextKind.Over;
                nx.Label = "THE CHAIN TAKES YOU";
                nx.Sub = "STREAK " + N(Streak);
                return;
            }
            Streak++;
            Cur(1).Down = true;
            var carry = end.Participants[0].Clone();
            LastHeal = SurvivalMath.Heal(carry.MaxHp);
            carry.CurrentHp = Math.Min(carry.MaxHp, Math.Max(0, carry.CurrentHp) + LastHeal);
            _carry[0] = carry;
            _carry[1] = null;
            nx.Kind = NextKind.Survival;
            nx.Side = 1;
            nx.Label = "FOE " + N(Streak) + " DOWN";
            nx.Sub = "+" + N(LastHeal) + " HP";
        }

        public Participant Carried(int side) { return _carry[side]; }

        /// <summary>
        /// Starts the battle that a Round, Match or Deploy outcome calls for. The pending outcome
        /// is cleared before dispatch, so a kind this method rejects cannot be retried here.
        /// </summary>
        public BattleState Advance()
        {
            if (!_hasLast) throw new InvalidOperationException("Advance before OnEnd");
            var k = _last.Kind;
            _hasLast = false;
            switch (k)
            {
                case NextKind.Round:
                {
                    Round++;
                    MoveCount = 0;
                    SwapUsed[0] = SwapUsed[1] = false;
                    // Rotate fields rival card Round-1, held at the last card: five rival cards in
                    // round 3 give index 2, and two cards give 1. The player keeps its card, and
                    // both sides start fresh.
                    var ri = Def.Rotate ? Math.Min(Round - 1, Team[1].Count - 1) : Active[1];
                    return Make(Active[0], ri, null, null, Round, StateTag());
                }
                case NextKind.Match:
                {
                    MatchIdx++;
                    Round = 1;
                    RoundWins[0] = RoundWins[1] = 0;
                    MoveCount = 0;
                    SwapUsed[0] = SwapUsed[1] = false;
                    // Match n pairs player card n with rival card n, so both teams need at least
                    // Def.Matches cards.
                    return Make(MatchIdx, MatchIdx, null, null, 1, StateTag());
                }
                case NextKind.Deploy:
                {
                    Clash++;
                    MoveCount = 0;
                    // Side holds the side whose card fell. That side deploys its next living card
                    // fresh, while the other side continues from its carry.
                    int served = _last.Side;
                    int next = NextLiving(served);
                    return served != 0
                        ? Make(Active[0], next, _carry[0], null, 1, StateTag())
                        : Make(next, Active[1], null, _carry[1], 1, StateTag());
                }
                default:
                    throw new InvalidOperationException("Advance cannot follow " + k);
            }
        }

        /// <summary>
        /// Searches after the active card first, then wraps from 0; for example, active 2 with
        /// cards 3 and 4 down returns 0 if card 0 lives. Throws when no card lives.
        /// </summary>
        private int NextLiving(int side)
        {
            var t = Team[side];
            for (int i = Active[side] + 1; i < t.Count; i++) if (!t[i].Down) return i;
            for (int i = 0; i < t.Count; i++) if (!t[i].Down) return i;
            throw new InvalidOperationException("no living card on side " + side);
        }

        /// <summary>
        /// Valid only after a Choose outcome: the player's chosen living card enters fresh against
        /// the rival's carried participant.
        /// </summary>
        public BattleState Deploy(int idx)
        {
            if (!_hasLast || _last.Kind != NextKind.Choose)
                throw new InvalidOperationException("Deploy is WAR's choice after a fall");
            if (idx < 0 || idx >= Team[0].Count || Team[0][idx].Down)
                throw new ArgumentException("not a living card: " + idx);
            _hasLast = false;
            Clash++;
            MoveCount = 0;
            return Make(idx, Active[1], null, _carry[1], 1, StateTag());
        }

        /// <summary>
        /// Valid only after a Survival outcome. Appends a new foe derived from BattleId and Streak
        /// and sets it against the player's card 0 carried from the last bout; the foe's growing
        /// index in Team[1] is what BaseEntity scales by.
        /// </summary>
        public BattleState NextFoe()
        {
            if (!_hasLast || _last.Kind != NextKind.Survival)
                throw new InvalidOperationException("NextFoe follows a foe down");
            _hasLast = false;
            Clash++;
            MoveCount = 0;
            var seed = SurvivalMath.FoeSeed(BattleId, Streak);
            Team[1].Add(new Card { Seed = seed, E = Resolve(seed, 1, false) });
            return Make(0, Team[1].Count - 1, _carry[0], null, 1, StateTag());
        }

        /// <summary>
        /// Ends a survival run as a player win at the point where NextFoe would otherwise follow;
        /// SurvivalPay then works from the current Streak.
        /// </summary>
        public void CashOut()
        {
            if (!_hasLast || _last.Kind != NextKind.Survival)
                throw new InvalidOperationException("CashOut follows a foe down");
            _hasLast = false;
            Result = 0;
            CashedOut = true;
        }

        /// <summary>
        /// Living cards of a side other than its active one, in team order.
        /// </summary>
        public List<int> Bench(int side)
        {
            var b = new List<int>(8);
            for (int i = 0; i < Team[side].Count; i++)
                if (i != Active[side] && !Team[side][i].Down) b.Add(i);
            return b;
        }

        /// <summary>
        /// RoundTag lets each side tag once per round, and FreeTag lets the player tag with no
        /// limit. In either case a living bench card must exist.
        /// </summary>
        public bool CanTag(int side)
        {
            if (!Playing) return false;
            var allowed = Def.RoundTag && !SwapUsed[side] || Def.FreeTag && side == 0;
            if (!allowed) return false;
            for (int i = 0; i < Team[side].Count; i++)
                if (i != Active[side] && !Team[side][i].Down) return true;
            return false;
        }

        /// <summary>
        /// Swaps a card into the running battle without an OnEnd, carrying the other side's current
        /// participant so its HP and state continue.
        /// </summary>
        public BattleState TagIn(int side, int idx, BattleState cur)
        {
            if (!CanTag(side)) throw new InvalidOperationException("side " + side + " cannot tag in now");
            if (idx < 0 || idx >= Team[side].Count || idx == Active[side] || Team[side][idx].Down)
                throw new ArgumentException("not a bench card: " + idx);
            // FreeTag swap. Banks the outgoing card's HP when it is above zero, so Fresh and
            // AutoDeploy can use it later, and restarts at round 1 with the move count zeroed and
            // side 0 to act.
            if (Def.FreeTag)
            {
                var me = Cur(0);
                if (cur.Participants[0].CurrentHp > 0) me.Bank = cur.Participants[0].CurrentHp;
                MoveCount = 0;
                _tags++;
                return Make(idx, Active[1], null, cur.Participants[1], 1,
                    BattleId + ":T" + N(_tags), 0, 0, false);
            }
            // RoundTag swap. Spends the side's swap for this round and keeps Round and Turn; the
            // side that did not swap acts next, which is index 1 after a player tag and 0 after a
            // rival tag.
            SwapUsed[side] = true;
            if (side == 0)
            {
                _tags++;
                return Make(idx, Active[1], null, cur.Participants[1], Round,
                    BattleId + ":T" + N(_tags), 1, cur.Turn, false);
            }
            _rtags++;
            return Make(Active[0], idx, cur.Participants[0], null, Round,
                BattleId + ":U" + N(_rtags), 0, cur.Turn, false);
        }

        /// <summary>
        /// Picks an automatic tag for a side in RoundTag modes, only when the active card is alive
        /// and below 30% of max HP; with MaxHp 200 it tags at 59 but not at 60. Returns the bench
        /// card with the highest Hp plus Atk, keeping the earlier card on ties, or -1.
        /// </summary>
        public int TagChoice(int side, BattleState cur)
        {
            if (!Def.RoundTag || !CanTag(side)) return -1;
            var p = cur.Participants[side];
            if (p.CurrentHp <= 0 || p.CurrentHp >= p.MaxHp * 0.3) return -1; 
            int best = -1, bestScore = int.MinValue;
            for (int i = 0; i < Team[side].Count; i++)
            {
                if (i == Active[side] || Team[side][i].Down) continue;
                var s = Team[side][i].E.Stats;
                int sc = s.Hp + s.Atk;
                if (sc > bestScore) { bestScore = sc; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Returns the first living card with no bank. Failing that, it returns the living card
        /// with the highest bank, so banks 40 and 70 pick the 70 card, or -1 when no card lives.
        /// </summary>
        public int AutoDeploy()
        {
            int best = -1, hi = -1;
            for (int i = 0; i < Team[0].Count; i++)
            {
                var c = Team[0][i];
                if (c.Down) continue;
                if (c.Bank < 0) return i;
                if (c.Bank > hi) { hi = c.Bank; best = i; }
            }
            return best;
        }

        public string ResultWord
        {
            get { return Result == 0 ? "won" : Result == 1 ? "lost" : Result == -1 ? "draw" : "playing"; }
        }

        /// <summary>
        /// Score per mode: survival streak, cards alive in elimination, match wins in multi-match
        /// modes, and otherwise round wins; Survival is checked before Elimination.
        /// </summary>
        public int ScoreMine
        {
            get { return Def.Survival ? Streak : (Def.Elimination ? Alive(0) : (Def.Matches > 1 ? MatchWins[0] : RoundWins[0])); }
        }
        public int ScoreRival
        {
            get { return Def.Survival ? 0 : (Def.Elimination ? Alive(1) : (Def.Matches > 1 ? MatchWins[1] : RoundWins[1])); }
        }

        public string Detail()
        {
            if (Def.Survival) return "streak " + N(Streak) + (CashedOut ? " cashed out" : "");
            if (Def.Elimination) return "alive " + N(Alive(0)) + "-" + N(Alive(1));
            if (Def.Matches > 1) return "matches " + N(MatchWins[0]) + "-" + N(MatchWins[1]);
            return "rounds " + N(RoundWins[0]) + "-" + N(RoundWins[1]);
        }

        /// <summary>
        /// Outcome word per non-ally player card, keyed by seed. The side argument is the word to
        /// assign, and Training returns an empty list.
        /// </summary>
        public List<KeyValuePair<string, string>> PerCard(string side)
        {
            var o = new List<KeyValuePair<string, string>>(8);
            if (Def.Key == Modes.Training) return o;
            var a = Team[0];
            for (int i = 0; i < a.Count; i++)
            {
                var c = a[i];
                if (c.Ally) continue;
                string of = null;
                // One-card modes credit only card 0. Multi-match modes use each card's own match
                // result and mark the current card forfeit only when side is forfeit and the card
                // already fought. Other modes credit every card that fought.
                if (Def.Cap <= 1) of = i == 0 ? side : null;
                else if (Def.Matches > 1)
                    of = c.Match == 0 ? "won" : c.Match == 1 ? "lost" : c.Match == -1 ? "draw"
                        : (side == "forfeit" && i == MatchIdx && c.Fought ? "forfeit" : null);
                else of = c.Fought ? side : null;
                if (of != null) o.Add(new KeyValuePair<string, string>(c.Seed, of));
            }
            return o;
        }

        /// <summary>
        /// Comma-joined seeds in team order, with allies marked by a leading ~, for example a,~b.
        /// </summary>
        public string TeamLine(int side)
        {
            var b = new StringBuilder();
            foreach (var c in Team[side])
            {
                if (b.Length > 0) b.Append(',');
                if (c.Ally) b.Append('~');
                b.Append(c.Seed);
            }
            return b.ToString();
        }
    }

    /// <summary>
    /// Chooses the player's seeds for a mode up to def.Cap in three stages: the deck in order, then
    /// the archive, then generated allies.
    /// </summary>
    public static class TeamPick
    {
        /// <summary>
        /// Resting is the first chosen deck seed that the resting check reports true; Missing is
        /// how many slots stayed empty.
        /// </summary>
        public struct Result
        {
            public List<string> Seeds;
            public List<bool> Ally;
            public string Resting;  
            public int Missing;  
        }

        public static Result Pick(ModeDef def, IList<string> deck, IList<string> archive,
            Func<string, bool> resting, Func<string, string> formOf, string soul)
        {
            var r = new Result { Seeds = new List<string>(8), Ally = new List<bool>(8) };
            var inPen = new HashSet<string>(archive);
            // Deck seeds count only when present in the archive, once each, and under
            // OneOfEachForm only with a form not already taken. Resting deck seeds are still
            // picked, and only the first one is reported.
            foreach (var s in deck)
            {
                if (r.Seeds.Count >= def.Cap) break;
                if (!inPen.Contains(s)) continue;
                if (r.Seeds.Contains(s)) continue;
                if (def.OneOfEachForm && FormTaken(r.Seeds, formOf(s), formOf)) continue;
                if (resting(s) && r.Resting == null) r.Resting = s;
                r.Seeds.Add(s);
                r.Ally.Add(false);
            }
            if (r.Seeds.Count < def.Cap)
            {
                // Archive fill skips chosen and resting seeds. With OneOfEachForm, pass 0 keeps
                // forms distinct and pass 1 drops that rule; otherwise only pass 1 runs.
                for (int pass = def.OneOfEachForm ? 0 : 1; pass < 2 && r.Seeds.Count < def.Cap; pass++)
                {
                    foreach (var s in archive)
                    {
                        if (r.Seeds.Count >= def.Cap) break;
                        if (r.Seeds.Contains(s) || resting(s)) continue;
                        if (pass == 0 && FormTaken(r.Seeds, formOf(s), formOf)) continue;
                        r.Seeds.Add(s);
                        r.Ally.Add(false);
                    }
                }
            }
            if (r.Seeds.Count < def.Cap)
            {
                // Allies fill the gap only when the archive itself is smaller than Cap; for
                // example, Cap 5 with three archive seeds picked adds allies numbered 3 and 4. An
                // archive of at least Cap that still falls short reports Missing instead.
                if (archive.Count < def.Cap)
                {
                    var anchor = r.Seeds.Count > 0 ? r.Seeds[0] : "x";
                    int n = r.Seeds.Count;
                    while (r.Seeds.Count < def.Cap) { r.Seeds.Add(Allies.Seed(soul, n, anchor)); r.Ally.Add(true); n++; }
                }
                else r.Missing = def.Cap - r.Seeds.Count;
            }
            return r;
        }

        /// <summary>
        /// Linear scan comparing the form of each chosen seed with the given form.
        /// </summary>
        private static bool FormTaken(List<string> seeds, string form, Func<string, string> formOf)
        {
            foreach (var q in seeds) if (formOf(q) == form) return true;
            return false;
        }
    }
}
