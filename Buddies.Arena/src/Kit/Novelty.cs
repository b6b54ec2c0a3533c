/*
 * Watches a match action by action and turns what it saw into a comma-separated list of outcome
 * keys. The caller resets it, feeds Turn the state before and after each resolved action, calls
 * RoundEnd once a round is decided, and finally asks Flags for the keys. Side 0 is treated as the
 * player and side 1 as the opponent throughout. Damage totals and the low-health mark build up
 * across rounds, while the action count restarts each round.
 */
namespace Buddies.Arena.Kit
{
    using System;
    using System.Collections.Generic;
    using Buddies.Core.Pixels;
    using Buddies.Evolution.Pixels;

    /// <summary>The single keys reported with a match.</summary>
    public sealed class Novelty
    {
        public const string OneHitWonder = "oneHitWonder";
        public const string OneHitWorry = "oneHitWorry";
        public const string Flawless = "flawless";
        public const string SweptAside = "sweptAside";
        public const string Comeback = "comeback";
        public const string LastStand = "lastStand";
        public const string Underdog = "underdog";
        public const string Swift = "swift";
        public const string AllInLoss = "allInLoss";
        public const string SawDraw = "sawDraw";

        /// <summary>Every key, once, in the order <see cref="Flags"/> reports them.</summary>
        public static readonly string[] Keys = { OneHitWonder, OneHitWorry, Flawless, SweptAside,
            Comeback, LastStand, Underdog, Swift, AllInLoss, SawDraw };

        /// <summary>
        /// Dealt and Taken only ever grow. They add up the HP drops of side 1 and of side 0
        /// respectively, so healing never takes anything off them.
        /// </summary>
        public int Dealt { get; private set; }
        public int Taken { get; private set; }
        public bool Low { get; private set; }
        public bool OneHitWin { get; private set; }
        public bool OneHitLoss { get; private set; }
        public bool LastStandSeen { get; private set; }
        public bool SwiftSeen { get; private set; }
        /// <summary>
        /// Side 0's actions in the current round; RoundEnd reads it and then zeroes it.
        /// </summary>
        private int _acts;

        /// <summary>Forgets everything seen so far.</summary>
        public void Reset()
        {
            Dealt = Taken = 0;
            _acts = 0;
            OneHitWin = OneHitLoss = LastStandSeen = SwiftSeen = Low = false;
        }

        /// <summary>One resolved action, observed from the state before and after it.</summary>
        public void Turn(BattleState prev, BattleState next)
        {
            int actor = prev.CurrentActorIndex;
            Participant them = prev.Participants[0], them2 = next.Participants[0],
                        foe = prev.Participants[1], foe2 = next.Participants[1];
            if (foe.CurrentHp > foe2.CurrentHp) { Dealt += foe.CurrentHp - foe2.CurrentHp; }
            if (them.CurrentHp > them2.CurrentHp) { Taken += them.CurrentHp - them2.CurrentHp; }
            if (actor == 0) { _acts++; }
            // Low is set when side 0 is alive at no more than a tenth of its max. With MaxHp 80,
            // HP 8 gives 80 ≤ 80 and counts, while HP 9 gives 90 and does not. Once set, it stays
            // set until Reset.
            if (them2.CurrentHp > 0 && them2.CurrentHp * 10 <= them2.MaxHp) { Low = true; }
            // A one-hit win needs side 0 to be acting on a foe at full HP that ends at zero or
            // below after that single action. The next line mirrors this for a loss.
            if (actor == 0 && foe.CurrentHp >= foe.MaxHp && foe2.CurrentHp <= 0) { OneHitWin = true; }
            if (actor == 1 && them.CurrentHp >= them.MaxHp && them2.CurrentHp <= 0) { OneHitLoss = true; }
        }

        /// <summary>The round has decided — this round's last-stand/swift are kept.</summary>
        public void RoundEnd(int winner, BattleState st)
        {
            if (winner == 0)
            {
                if (st.Participants[0].CurrentHp == 1) { LastStandSeen = true; }
                // Swift means side 0 won the round within one or two of its own actions; a round
                // won with none of its own actions does not count.
                if (_acts >= 1 && _acts <= 2) { SwiftSeen = true; }
            }
            // Zeroed after every decided round, whoever won it.
            _acts = 0;
        }

        /// <summary>The comma-joined keys this match earned, in <see cref="Keys"/> order.</summary>
        public string Flags(string result, int ante, int balanceBefore,
                            string myLeadRarity, string rivalLeadRarity)
        {
            bool won = result == "won", lost = result == "lost";
            var r = new List<string>(6);
            if (OneHitWin) { r.Add(OneHitWonder); }
            if (OneHitLoss) { r.Add(OneHitWorry); }
            if (won && Taken == 0) { r.Add(Flawless); }
            if (lost && Dealt == 0) { r.Add(SweptAside); }
            if (won && Low) { r.Add(Comeback); }
            if (LastStandSeen) { r.Add(LastStand); }
            // Underdog compares positions in the rarity table. It needs a win, my lead's rarity
            // found in the table (b ≥ 0), and the rival's rarity later in that table. A rival
            // rarity missing from the table gives -1 and never qualifies.
            int a = Array.IndexOf(Tables.RARITIES_GEN2, rivalLeadRarity);
            int b = Array.IndexOf(Tables.RARITIES_GEN2, myLeadRarity);
            if (won && a > b && b >= 0) { r.Add(Underdog); }
            if (SwiftSeen) { r.Add(Swift); }
            // An all-in loss is a loss or forfeit where a positive ante was at least the balance
            // held before the match.
            if ((lost || result == "forfeit") && ante > 0 && ante >= balanceBefore) { r.Add(AllInLoss); }
            if (result == "draw") { r.Add(SawDraw); }
            // Keys are added in Keys order; with nothing earned the result is an empty string.
            return string.Join(",", r.ToArray());
        }
    }
}
