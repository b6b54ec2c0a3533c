using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Evolution.Organism;
using JsMath = Buddies.Evolution.Pixels.JsMath;

namespace Buddies.Data.Circuit
{
    /// <summary>A sortie's debrief: the tier it came home with, the bits it earned, how many of the
    /// squad belonged to the band, and its log lines.</summary>
    public struct SortieDebrief
    {
        public string Tier;           // FLAWLESS | STANDARD | SCARRED
        public int Bits;
        public int Aff;               // squad members of the band's own family, 0..3
        public List<string> Log;
    }

    /// <summary>DEEP SIGNAL SORTIES: three buddies go out into one land band for 4, 8 or 12 hours.
    /// The outcome is a pure function of the sortie (its seeds, start, band and hours), so a preview
    /// and the claim always agree. Affinity (members of the band's family) raises the FLAWLESS odds
    /// and the pay and lowers the SCARRED odds.</summary>
    public static class Sorties
    {
        public static readonly string[] Fams = { "ABYSSAL", "CRYSTAL", "VOLCANIC", "DIGITAL" };
        public static readonly string[] FamCol = { "#2fe0d0", "#b58cff", "#ff8a3c", "#39d8ff" };
        public static readonly int[] Hours = { 4, 8, 12 };

        /// <summary>A duration as "2h 05m" (minutes rounded up), "45m" under an hour.</summary>
        public static string HM(long ms)
        {
            long min = (Math.Max(0L, ms) + 59999L) / 60000L;
            return min >= 60 ? (min / 60) + "h " + (min % 60).ToString("00", CultureInfo.InvariantCulture) + "m" : min + "m";
        }

        public static SortieDebrief Resolve(string[] seeds, long t0, string fam, int hrs, Func<string, string> famOf)
        {
            var d = new SortieDebrief { Log = new List<string>() };
            seeds = seeds ?? new string[0];
            foreach (var s in seeds) if (famOf != null && fam != null && famOf(s) == fam) d.Aff++;
            // The same odds the dispatch panel shows: FLAWLESS 18% + 14 per affinity, SCARRED 25% -
            // 6 per affinity (at least 6%), else STANDARD.
            double flawless = 0.18 + 0.14 * d.Aff, scarred = Math.Max(0.06, 0.25 - 0.06 * d.Aff);
            int std = Math.Max(5, JsMath.RoundInt(hrs * 9 * (1 + 0.15 * d.Aff)));
            var rng = new Mulberry32(Rng.Fnv1a("SORTIE|" + string.Join(",", seeds) + "|" + t0.ToString(CultureInfo.InvariantCulture) + "|" + fam + "|" + hrs));
            double roll = rng.Next();
            if (roll < flawless) { d.Tier = "FLAWLESS"; d.Bits = JsMath.RoundInt(std * 1.6); }
            else if (roll >= 1 - scarred) { d.Tier = "SCARRED"; d.Bits = Math.Max(1, JsMath.RoundInt(std * 0.55)); }
            else { d.Tier = "STANDARD"; d.Bits = std; }
            d.Log.Add("the squad held the " + fam + " band for " + hrs + "h");
            d.Log.Add("affinity " + d.Aff + " / 3" + (d.Aff > 0 ? " - the band knew them" : ""));
            d.Log.Add(d.Tier == "FLAWLESS" ? "nobody was touched - the haul came home whole"
                : d.Tier == "SCARRED" ? "the deep bit back - only part of the haul came home"
                : "a steady run - the haul came home");
            return d;
        }
    }
}
