using System;
using Buddies.Data.Market;

namespace Buddies.Data.Circuit
{
    /// <summary>THE SEASONS: the calendar turns every 28 days (UTC) from a fixed start. Each season
    /// favours one land family: new buddies come more often from its lands (Match) and its
    /// catalyst is the season's special.</summary>
    public static class Seasons
    {
        public const int Days = 28;
        static readonly DateTime Start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // One row per land family, in the turf order (abyssal, crystal, volcanic, digital).
        static readonly string[] Fams = { "ABYSSAL", "CRYSTAL", "VOLCANIC", "DIGITAL" };
        static readonly string[] Titles = { "THE DEEP TIDE", "THE GLASS BLOOM", "THE EMBER RISE", "THE SIGNAL STORM" };
        static readonly string[] Cols = { "#2fe0d0", "#b58cff", "#ff8a3c", "#39d8ff" };
        static readonly string[] Catalysts = { "Aetheric Wave", "Cryo-Shard", "Solar Burst", "Digital Glitch" };

        /// <summary>The season at a moment: its running number, days left, title, colour, catalyst
        /// and land family.</summary>
        public sealed class Now
        {
            public int Idx;
            public int DaysLeft;
            public string Title;
            public string Col;
            public string Catalyst;
            internal int Family;   // the turf family index
        }

        static long DayOf(DateTime utc)
        {
            // Days since the start, floored, so the hours before it count as season -1.
            return (long)Math.Floor((utc.ToUniversalTime() - Start).TotalDays);
        }

        public static Now At(DateTime utc)
        {
            long day = DayOf(utc);
            long idx = day >= 0 ? day / Days : (day - Days + 1) / Days;
            int f = (int)(((idx % Fams.Length) + Fams.Length) % Fams.Length);
            return new Now
            {
                Idx = (int)idx, DaysLeft = (int)((idx + 1) * Days - day),
                Title = Titles[f], Col = Cols[f], Catalyst = Catalysts[f], Family = f,
            };
        }

        /// <summary>Does a biome lie in the lands the season favours?</summary>
        public static bool Match(string biome, DateTime utc)
        {
            return !string.IsNullOrEmpty(biome) && Array.IndexOf(Fams, WallRules.Fam(biome)) == At(utc).Family;
        }
    }

    /// <summary>The featured arena: one turf family a week pays +25% on a win.</summary>
    public static class SeasonPay
    {
        /// <summary>The turf names by family, the arena's order (Turf.FamilyOf).</summary>
        public static readonly string[] TurfNames = { "THE ABYSSAL DEEP", "THE CRYSTAL REACHES", "THE EMBER WASTES", "THE DIGITAL VOID" };

        public static int FeaturedFamily(DateTime utc)
        {
            var s = Seasons.At(utc);
            // The season's own family is featured in its first week, then the others in turn.
            int week = (Seasons.Days - s.DaysLeft) / 7;
            return (s.Family + week) % TurfNames.Length;
        }
    }
}
