/*
 * Works out the reward for a daily check-in. Next compares the last claim day with today,
 * yesterday, two-days-ago and month keys supplied by the caller, updates the streak, and prices
 * the result through RewardOf. A single missed day can be bridged once per month, which is tracked
 * by a splice month that the caller stores and passes back in. The free-piece helpers stand apart
 * and take the streak plus a random roll made by the caller.
 */
using System;

namespace Buddies.Data.Circuit
{
    // Day and month keys formatted from a local date.
    public static class LocalDays
    {
        /// <summary>
        /// Invariant culture keeps the digits and dashes fixed whatever the thread culture, so keys
        /// compare as plain strings.
        /// </summary>
        public static string Of(DateTime local) => local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        public static string Month(DateTime local) => local.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static class DailySignal
    {
        public const int Base = 15, TokenEach = 5, TokenMax = 50, BadgeBonus = 5, ServerCap = 600;

        public static DailyResult Next(string last, int streak, string spliceUsed,
                                       string today, string yesterday, string twoAgo, string month, out string newSplice)
        {
            return Next(last, streak, spliceUsed, today, yesterday, twoAgo, month, 0, false, out newSplice);
        }
        public static DailyResult Next(string last, int streak, string spliceUsed,
                                       string today, string yesterday, string twoAgo, string month,
                                       int ownedTokens, bool badgeEquipped, out string newSplice)
        {
            newSplice = spliceUsed;
            var d = default(DailyResult);
            // A second claim on the same day returns an all-default result: Paid false, zero
            // streak and reward, and the splice unchanged.
            if (last == today) return d;
            d.Paid = true;
            // A claim on the day after the last claim extends the streak; any other gap, or a null
            // last, falls through to a restart at 1.
            if (last == yesterday) d.Streak = streak + 1;
            else if (last == twoAgo && streak >= 2)
            {
                // A gap of exactly one missed day with a streak of 2 or more carries on if this
                // month's splice is unused. For example, streak 5, last claim two days ago and a
                // splice from an earlier month give streak 6, with newSplice set to month.
                if (spliceUsed != month) { newSplice = month; d.Streak = streak + 1; d.Spliced = true; }
                else d.Streak = 1;
            }
            else d.Streak = 1;
            d.IsMilestone = d.Streak > 0 && d.Streak % 7 == 0;
            d.Reward = RewardOf(d.Streak, ownedTokens, badgeEquipped, out d.StreakBonus, out d.Milestone, out d.TokenBonus, out d.BadgeBonus);
            d.Base = Base;
            return d;
        }

        // STREAK = min(60, max(0,s-1)x5);
        // MILESTONE = s>0 && s%7==0 ? min(400, 20x s) : 0.
        public static int RewardOf(int streak, out int streakBonus, out int milestone)
        {
            // The streak bonus caps at 60 from streak 13, and the milestone caps at 400 from
            // streak 21 (20 x 21 = 420). Streak 7 pays 15 + 30 + 140 = 185.
            streakBonus = Math.Min(60, Math.Max(0, streak - 1) * 5);
            milestone = (streak > 0 && streak % 7 == 0) ? Math.Min(400, 20 * streak) : 0;
            return Base + streakBonus + milestone;
        }

        /// <summary>
        /// Five per token, capped at 50 from ten tokens; a negative count counts as zero.
        /// </summary>
        public static int TokenBonusOf(int ownedTokens) => Math.Min(TokenMax, Math.Max(0, ownedTokens) * 5);

        public static int RewardOf(int streak, int ownedTokens, bool badgeEquipped,
                                   out int streakBonus, out int milestone, out int tokenBonus, out int badgeBonus)
        {
            int r = RewardOf(streak, out streakBonus, out milestone);
            tokenBonus = TokenBonusOf(ownedTokens);
            badgeBonus = badgeEquipped ? BadgeBonus : 0;
            return r + tokenBonus + badgeBonus;
        }

        // The roll is injected by the caller.
        public static double FreePieceChance(int streak) => Math.Min(0.5, 0.10 + streak * 0.03);
        /// <summary>
        /// A milestone day always grants a piece. Otherwise the roll must fall below a chance that
        /// starts at 0.10 and grows by 0.03 per streak day, for example 0.25 at streak 5, reaching
        /// the 0.5 cap at streak 14.
        /// </summary>
        public static bool FreePieceDue(int streak, bool milestone, double roll)
        {
            return milestone || roll < FreePieceChance(streak);
        }
    }
}
