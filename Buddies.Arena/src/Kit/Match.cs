using Buddies.Core.Pixels;  // BattleRules
using Buddies.Evolution.Pixels;

namespace Buddies.Arena.Kit
{
    /// <summary>The rules a match is played under.</summary>
    public sealed class MatchRules
    {
        public string Mode = "single";   // single | duel | series
        public int RoundTarget = 2;     // duel default
        public int MaxRounds = 3;     // series bound
        public int  MoveCap    = 50;   // the turn cap
        /// <summary>
        /// The default ruleset used when none is given.
        /// </summary>
        public BattleRules Rules = BattleRules.Glitch;
        public static MatchRules Single() => new MatchRules();
    }
    /// <summary>On-device arena economy: ante defaults, floor, payout and level.</summary>
    public static class ArenaEconomy
    {
        public const int AnteDefault = 10, AnteFloor = 5, AnteStep = 10;

        /// <summary>Broke/low handling: the ante floor is 5 shiny, capped at balance; balance 0 means no wager phase.</summary>
        public static int Floor(int balance) => balance <= 0 ? 0 : System.Math.Min(AnteFloor, balance);
        /// <summary>
        /// For example ante 100 at balance 30 gives 30, ante 1 at balance 30 gives 5, and ante 1 at
        /// balance 3 gives 3.
        /// </summary>
        public static int Clamp(int ante, int balance) => System.Math.Max(Floor(balance), System.Math.Min(System.Math.Max(0, balance), ante));

        /// <summary>Shiny settlement for the finished match: 0 pays double the ante, -1 returns the ante, anything else pays nothing.</summary>
        public static int Payout(int ante, int matchResult)
            => matchResult == 0 ? 2 * ante : matchResult == -1 ? ante : 0;

        /// <summary>Level from wins: one level per three wins, starting at 1.</summary>
        public static int Level(int wins) => wins / 3 + 1;
    }
}
