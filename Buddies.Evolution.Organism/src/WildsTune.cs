namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The wilds' tuning: the critter caps, the weather each theme deals and what each weather
    /// kind brings, the plants' footprints and growth, the act lengths, and the bounds of the
    /// ground. The Norvanor values tune a species vivarium (ValeShared.Vivarium), whose staple
    /// family 1 feeds its buddies.
    /// </summary>
    public static class WildsTune
    {
        /// <summary>Critter slots per species 0..8; Critters lays its flat slots out from these.</summary>
        public static readonly int[] POP_CAP = { 6, 6, 4, 6, 12, 4, 4, 3, 4 };

        /// <summary>
        /// Each theme's weights for the weather kinds 0..7 (clear, wind, clouds, rain, storm,
        /// mist, snow, heat): meadow, abyssal, crystal, volcanic, digital.
        /// </summary>
        public static readonly int[][] THEME_W =
        {
            new[] { 30, 12, 14, 14,  5,  8,  6,  8 },
            new[] { 16,  8, 18, 20,  6, 22,  3,  4 },
            new[] { 24, 14, 12,  8,  4, 10, 20,  4 },
            new[] { 22, 10, 14,  6,  8,  8, 12, 20 },
            new[] { 26, 12, 12, 16, 10, 10,  6,  6 },
        };

        /// <summary>
        /// Each weather kind's wetness (0..255; 100 or more is rain to a buddy), wind (0..255)
        /// and temperature offset in degrees.
        /// </summary>
        public static readonly int[] KIND_WET  = {  0,   0,  0, 180, 255, 40,  90,  0 };
        public static readonly int[] KIND_WIND = { 20, 180, 60,  80, 230, 10,  60, 30 };
        public static readonly int[] KIND_TEMP = {  0,  -3, -2,  -4,  -6, -1, -12, 12 };

        /// <summary>
        /// A plant's footprint radius in units per family (tree, pod bush, halo ring, lantern
        /// patch), while growing (stage 2) and grown (stages 3..5). A grown tree plus a buddy's
        /// radius stays inside the 2.4 units of its shelter.
        /// </summary>
        public static readonly double[] FOOT_GROWING = { 0.6, 0.45, 0.35, 0.3 };
        public static readonly double[] FOOT_GROWN = { 1.2, 0.8, 0.6, 0.5 };

        /// <summary>Growth per eco round per family, before water, sun, soil and crowding.</summary>
        public static readonly double[] GROW_W = { 8.0, 12.0, 10.0, 10.0 };

        /// <summary>
        /// How many rounds an owned act lasts, by act 0..17 (bury, dig, pounce, splash, shake
        /// off, hold, shake a plant, give, search, fake); labels own nothing and last 0.
        /// </summary>
        public static readonly int[] ACT_ROUNDS = { 0, 24, 30, 0, 12, 36, 10, 0, 0, 0, 16, 0, 16, 12, 20, 0, 0, 18 };

        /// <summary>One chase per this many rounds, by life stage 0..7: the young chase most.</summary>
        public static readonly int[] CHASE_ODDS = { 6, 4, 6, 8, 12, 16, 24, 32 };

        /// <summary>Rounds from one drop to the next while fruiting, per family.</summary>
        private static readonly int[] FRUIT_ECO = { 180, 120, 160, 140 };

        // ---- the vivarium (Norvanor) ----
        /// <summary>The staple family 1 bears all year round.</summary>
        public const bool NorvanorStapleAllYear = true;
        /// <summary>The staple's energy store, in pod years.</summary>
        public const int NorvanorStapleStore = 4;
        /// <summary>The staple pod costs its plant this much less to make.</summary>
        public const int NorvanorPodCostDiv = 2;
        /// <summary>The share of an eaten thing's N returned as dung, in percent.</summary>
        public const int NorvanorDungPct = 30;
        /// <summary>In a cold part of the year, things rot one round in this many.</summary>
        public const int NorvanorColdRot = 3;
        /// <summary>The founding and seed-bank family weights.</summary>
        public static readonly int[] NorvanorFamW = { 2, 6, 1, 2 };
        /// <summary>Growth multiplier.</summary>
        public const double NorvanorGrow = 1.5;
        /// <summary>One eaten staple in this many passes a seed.</summary>
        public const int NorvanorPassOdds = 4;
        /// <summary>Below this percent of the flora cap, rich wet soil sprouts on its own.</summary>
        public const int NorvanorSeedBelow = 50;
        /// <summary>Per cell and round, one in this many sprouts from the seed bank.</summary>
        public const int NorvanorSeedOdds = 400;
        /// <summary>At founding, at least the flora cap over this many plants.</summary>
        public const int NorvanorStartShare = 3;
        /// <summary>Walkway room a grown plant leaves beyond a buddy's width, in units.</summary>
        public const double NorvanorWayU = 0.5;

        /// <summary>The most plants the ground holds.</summary>
        public static int MaxFlora(ValeShared v) { return v != null && v.Vivarium ? 120 : 48; }
        /// <summary>The most caches the ground holds.</summary>
        public static int MaxCaches(ValeShared v) { return v != null && v.Vivarium ? 96 : 40; }
        /// <summary>The most wild things lying about.</summary>
        public static int MaxWild(ValeShared v) { return v != null && v.Vivarium ? 160 : 24; }
        /// <summary>A plant stops dropping while this many of its products lie near it.</summary>
        public static int HangOf(ValeShared v) { return v != null && v.Vivarium ? 6 : 3; }
        /// <summary>Rounds between drops of a fruiting plant; the vivarium's staple bears twice as fast.</summary>
        public static int FruitEco(ValeShared v, int fam)
        {
            int f = fam < 0 || fam >= FRUIT_ECO.Length ? 0 : fam;
            int n = FRUIT_ECO[f];
            return v != null && v.Vivarium && f == 1 && NorvanorStapleAllYear ? n / 2 : n;
        }
    }
}
