/*
 * Chooses cosmetic pieces that can be handed out as grants. Grantable filters the catalogue to
 * paid, visible pieces that are neither free wardrobe pieces nor base doctrines. Cheapest, Pool
 * and Pick apply that filter and skip whatever the caller's owns function reports as owned, and
 * Pick turns a roll supplied by the caller into a list index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Buddies.Data.Market
{
    // Deterministic pick of grantable cosmetic pieces.
    public static class PieceGrants
    {
        public static readonly string[] BaseDoctrines = { "doctrine:balanced", "doctrine:ironclad", "doctrine:berserk", "doctrine:warden", "doctrine:tempo", "doctrine:overch" };
        public static readonly string[] BaseDoctrineModes = { "squad", "trio", "survival", "gauntlet", "blitz", "war" };

        public static bool IsBaseDoctrine(string pieceId) => pieceId != null && Array.IndexOf(BaseDoctrines, pieceId) >= 0;

        /// <summary>
        /// BaseDoctrines and BaseDoctrineModes are parallel arrays: winning the mode at index i
        /// earns the doctrine at index i, yielded once each in BaseDoctrines order.
        /// </summary>
        public static IEnumerable<string> EarnedDoctrines(IEnumerable<string> wonModes)
        {
            if (wonModes == null) yield break;
            var won = new HashSet<string>(wonModes, StringComparer.Ordinal);
            for (int i = 0; i < BaseDoctrines.Length; i++) if (won.Contains(BaseDoctrineModes[i])) yield return BaseDoctrines[i];
        }

        public static bool Grantable(CosItem it) => it != null && it.Cost > 0 && !it.Hidden && !Wardrobe.IsFree(it.Id) && !IsBaseDoctrine(it.Id);

        public static CosItem Cheapest(Func<string, bool> owns)
        {
            CosItem best = null;
            foreach (var it in Cosmetics.All)
            {
                if (!Grantable(it)) continue;
                if (owns != null && owns(it.Id)) continue;
                // Strict less-than keeps the earliest catalogue item among equal costs; the result
                // is null when nothing qualifies.
                if (best == null || it.Cost < best.Cost) best = it;
            }
            return best;
        }

        // Full unowned pool in catalogue order.
        public static List<CosItem> Pool(Func<string, bool> owns)
        {
            var pool = new List<CosItem>();
            foreach (var it in Cosmetics.All)
            {
                if (!Grantable(it)) continue;
                if (owns != null && owns(it.Id)) continue;
                pool.Add(it);
            }
            return pool;
        }

        // A deterministic pick from the pool by roll.
        public static CosItem Pick(IList<CosItem> pool, double roll)
        {
            if (pool == null || pool.Count == 0) return null;
            // The roll is floored, then clamped: with 4 items a roll of 0.5 picks index 2, while
            // 1.0 or more clamps to 3 and a negative roll to 0.
            int n = (int)Math.Floor(roll * pool.Count);
            return pool[Math.Max(0, Math.Min(pool.Count - 1, n))];
        }
    }
}
