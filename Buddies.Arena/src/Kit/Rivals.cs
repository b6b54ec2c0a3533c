using System;
using System.Globalization;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Arena.Kit
{
    /// <summary>The rival seed schedule: every seed is a SHA-256 hex over a fixed prefix and its inputs.</summary>
    public static class Rivals
    {
        /// <summary>The three rival flavours.</summary>
        public const string Daily = "daily", Random = "random", Mirror = "mirror";

        /// <summary>DAILY mode — the fight of the day. Anyone who opens this day's arena
        /// faces the same rival. Local-time day so "today" means yours.</summary>
        public static string DailySeed(string soul, DateTime localDay, int i = 0) =>
            JsNum.Sha256Hex("RIVAL_DAILY|" + (soul ?? "x") + "|" + localDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + i.ToString(CultureInfo.InvariantCulture));

        /// <summary>RANDOM mode — each rival rolls a fresh private seed from the clock and a nonce.</summary>
        public static string RandomSeed(long unixMs, uint nonce, int i = 0) =>
            JsNum.Sha256Hex("RIVAL|" + unixMs.ToString(CultureInfo.InvariantCulture) + "|" + nonce.ToString("x8", CultureInfo.InvariantCulture) + "|" + i.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Derives the n-th further seed from a rival seed; a null rival seed hashes as "x".
        /// </summary>
        public static string PadSeed(string rivalSeed, int n) =>
            JsNum.Sha256Hex("RIVALX|" + (rivalSeed ?? "x") + "|" + n.ToString(CultureInfo.InvariantCulture));
    }
}
