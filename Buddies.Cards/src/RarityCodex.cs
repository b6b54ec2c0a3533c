/*
 * Builds the codex's rarity page: a hook run before the first scene registers Rows under "rarity",
 * and Rows turns the frozen rarity model's tier cuts and the tier names into one row per tier with
 * its score band and expected 1-in-N odds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Cards.Codex;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using UnityEngine;

namespace Buddies.Cards
{
    // Rarity's teaching rows for the codex: one row per tier with its
    // score band and its expected odds.
    internal static class RarityCodex
    {
        public const int STEP = 4;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            CodexLists.Register("rarity", Rows);
        }

        /// <summary>
        /// Expected 1-in-N for a tier:
        /// N = 4/3 * (1 - 4^-tiers) * 4^k. Display-only double, never
        /// feeds a cut.
        /// </summary>
        public static double OneIn(int k, int tiers)
        {
            // Example with 5 tiers: k = 0 gives 4/3 * 1023/1024 ≈ 1.33, k = 1 ≈ 5.33, k = 4 ≈
            // 341.0; each tier up multiplies N by STEP.
            return (4.0 / 3.0) *
                   (1.0 - Math.Pow(STEP, -tiers)) *
                   Math.Pow(STEP, k);
        }

        private static string Bits(long q)
        {
            // One decimal in invariant culture, so band text doesn't vary with locale.
            return ExactBoundary.ToDouble(q).ToString(
                "0.0", CultureInfo.InvariantCulture);
        }

        private static List<CodexRow> Rows()
        {
            string[] names = Reports.RARITY_TIER_NAMES;
            RarityModel m = RarityModel.Frozen;
            // Names must number one more than the cuts; otherwise the list is empty rather than
            // misaligned.
            if (m == null || names == null ||
                m.TierCuts == null ||
                names.Length != m.TierCuts.Length + 1)
            {
                return new List<CodexRow>();
            }
            long[] cuts = m.TierCuts;
            var rows = new List<CodexRow>(names.Length);
            for (int k = 0; k < names.Length; k++)
            {
                // Tier 0 is bounded only above, the last tier only below, and middle tier k by
                // cuts[k-1] and cuts[k].
                string band =
                    k == 0
                        ? "a score of " + Bits(cuts[0]) + " or less"
                        : k == names.Length - 1
                            ? "a score above " + Bits(cuts[k - 1])
                            : "a score above " + Bits(cuts[k - 1]) + ", up to " +
                              Bits(cuts[k]);
                // Only tier 0 can fall below 2 (about 1.33), shown as 3 IN 4 instead of rounding
                // to 1 IN 1.
                double n = OneIn(k, names.Length);
                rows.Add(new CodexRow
                {
                    Title = names[k],
                    Text = band,
                    Right = n < 2.0 ? "3 IN 4" : "1 IN " + Math.Round(n).ToString(
                        "N0", CultureInfo.InvariantCulture)
                });
            }
            return rows;
        }
    }
}
