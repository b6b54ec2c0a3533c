namespace Buddies.Evolution.Organism
{
    /// <summary>The climate events a part of the year may hold.</summary>
    public static class ClimateEvent
    {
        public const int NONE = 0;
        public const int DROUGHT = 1;
        public const int COLD_SNAP = 2;
        public const int FLOOD = 3;
        public const int STORM = 4;
        public const int HEAT_WAVE = 5;
        /// <summary>
        /// COUNT is one past the last event; the odds table has COUNT - 1 columns, since NONE has
        /// none.
        /// </summary>
        public const int COUNT = 6;
        public static readonly string[] KEYS = { "none", "drought", "cold snap", "flood", "storm", "heat wave" };
    }

    /// <summary>The climate's table: one row per part of the year, and one per event.</summary>
    public static class ClimateTable
    {
        /// <summary>
        /// PARTS must match the length of every per-part table below.
        /// </summary>
        public const int PARTS = 12;

        public static readonly string[] PART_NAMES =
        {
            "early spring", "mid spring", "late spring", "early summer", "midsummer", "late summer",
            "early autumn", "mid autumn", "late autumn", "early winter", "midwinter", "late winter",
        };

        public static readonly string[] SEASON_NAMES = { "spring", "summer", "autumn", "winter" };

        /// <summary>Each part's temperature offset.</summary>
        public static readonly int[] TEMP = { -3, 0, 3, 5, 8, 6, 2, -1, -4, -8, -11, -8 };

        /// <summary>Each part's weight for the wet weather kinds.</summary>
        public static readonly int[] RAIN = { 140, 150, 120, 80, 60, 75, 110, 140, 150, 100, 90, 110 };

        /// <summary>Each part's weight for snow.</summary>
        public static readonly int[] SNOW = { 20, 0, 0, 0, 0, 0, 0, 10, 60, 160, 220, 150 };

        /// <summary>Each part's weight for heat.</summary>
        public static readonly int[] HEAT = { 0, 20, 60, 120, 180, 140, 40, 0, 0, 0, 0, 0 };

        /// <summary>Each part's growth rate.</summary>
        public static readonly int[] GROW = { 110, 140, 150, 140, 120, 110, 90, 70, 50, 25, 20, 40 };

        /// <summary>Per part, the odds out of 1000 of each event but <see cref="ClimateEvent.NONE"/>.</summary>
        public static readonly int[] EVENT_ODDS =
        {
            0, 40, 50, 30, 0,
            0, 10, 70, 40, 0,
            10, 0, 40, 50, 10,
            40, 0, 10, 60, 40,
            80, 0, 0, 70, 80,
            70, 0, 10, 60, 50,
            20, 0, 30, 60, 10,
            0, 10, 60, 70, 0,
            0, 40, 50, 60, 0,
            0, 70, 10, 40, 0,
            0, 90, 0, 30, 0,
            0, 70, 30, 30, 0,
        };

        /// <summary>Each event's temperature offset.</summary>
        public static readonly int[] EVENT_TEMP = { 0, 6, -14, -2, -4, 12 };

        /// <summary>Each event's wetness, or -1 to leave the weather's own.</summary>
        public static readonly int[] EVENT_WET = { -1, 0, -1, 255, -1, 0 };

        /// <summary>Each event's weather kind, or -1 to leave the weather's own.</summary>
        public static readonly int[] EVENT_KIND = { -1, 0, 6, 3, 4, 7 };
    }
}
