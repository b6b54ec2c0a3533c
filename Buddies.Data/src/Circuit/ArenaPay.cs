using System;
using Buddies.Data.Market;

namespace Buddies.Data.Circuit
{
    /// <summary>What a finished battle pays from the ante: a win pays the pot (twice the ante), a
    /// draw hands the ante back, a loss or forfeit pays nothing. A SURVIVAL cash-out grows with
    /// every foe down, and a win on the featured turf pays 25% more.</summary>
    public static class ArenaPay
    {
        const double FeaturedBonus = 1.25;

        public static int Payout(string result, int ante)
        {
            ante = Math.Max(0, ante);
            return result == "won" ? 2 * ante : result == "draw" ? ante : 0;
        }

        public static int Payout(string mode, string result, int ante, int pwins)
        {
            // A survival run is won by cashing out after pwins foes: the pot starts at twice the
            // ante for the first foe and grows by half the ante for every further one.
            if (mode == "survival" && result == "won")
                return MarketRules.JsRound(Math.Max(0, ante) * (1.5 + 0.5 * Math.Max(1, pwins)));
            return Payout(result, ante);
        }

        public static int Payout(string mode, string result, int ante, int pwins, bool featured)
        {
            int pay = Payout(mode, result, ante, pwins);
            return featured && result == "won" ? MarketRules.JsRound(pay * FeaturedBonus) : pay;
        }
    }
}
