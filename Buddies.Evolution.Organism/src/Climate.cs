namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// What the sky is doing: the valley's climate table (the part of the year, the drift, and
    /// the event in progress).
    /// <para>
    /// Every value here is a <b>function</b> of (the valley's seed, tick) — never a
    /// snapshot: the drift is seeded knots, the events a hash of (seed, part). So a state file
    /// carries none of it, and a rewind refolds it.
    /// </para>
    /// <para>
    /// <see cref="Fold"/> lays the table over the world's own weather: the temperature offset,
    /// and for an event its weather kind, wetness and wind. <see cref="GrowAt"/> gives the
    /// growth rate it makes.
    /// </para>
    /// </summary>
    public static class Climate
    {
        /// <summary>Ticks per part of the year.</summary>
        public const int PART_TICKS = 1800;

        /// <summary>The year: twelve parts.</summary>
        public const int YEAR_TICKS = 21600;

        /// <summary>The drift's spread either way, in tenths of a degree.</summary>
        public const int DRIFT_MAX = 60;

        private const uint SALT_DRIFT = 0xC11A;
        private const uint SALT_EVENT = 0xC11B;

        /// <summary>The year and part a tick folds to (a negative tick folds to the first) — the
        /// first part is early spring (part 0).</summary>
        public static long YearOf(long tick) => tick >= 0 ? tick / YEAR_TICKS : 0;
        /// <summary>
        /// The tick is taken modulo the year before dividing; tick 23400 is year 1, part 1.
        /// </summary>
        public static int PartOf(long tick) => tick >= 0 ? (int)(tick % YEAR_TICKS / PART_TICKS) : 0;
        /// <summary>
        /// Three parts per season; part 9 is winter.
        /// </summary>
        public static int SeasonOf(long tick) => PartOf(tick) / 3;

        /// <summary>Where in the year's cycle a tick is — 0..255.</summary>
        public static int PhaseOf(long tick) =>
            tick >= 0 ? (int)(tick % YEAR_TICKS * 256L / YEAR_TICKS) : 0;

        /// <summary>Whether a phase sits in a window: <c>[start, start + len)</c> around
        /// the cycle. A full-width window always holds.</summary>
        public static bool InWindow(int phase, int start, int len) =>
            len >= 255 || ((phase - start) & 255) < len;

        /// <summary>One scale's knot at a knot index: a seeded stateless draw, uniform in
        /// <c>[-span, span]</c> (tenths).</summary>
        private static int Knot(ValeShared v, int scale, long k, int span) =>
            (int)(Wilds.H(v, SALT_DRIFT ^ (uint)scale, (uint)k) % (uint)(2 * span + 1)) - span;

        /// <summary>The drift at a tick (tenths of a degree): three scales of seeded knots,
        /// interpolated and clamped, plus any authored shift.</summary>
        public static int DriftAt(ValeShared v, long tick)
        {
            if (tick < 0) tick = 0;
            // The authored shift applies from ShiftTick on and is added even when the climate is
            // off.
            int flow = WildSwitch.ShiftT != 0 && tick >= WildSwitch.ShiftTick ? WildSwitch.ShiftT : 0;
            if (WildSwitch.NoClimate || v == null) return flow;
            int raw = 0;
            for (int s = 0; s < 3; s++)
            {
                long per = DRIFT_LEN[s];
                long k = tick / per;
                // Each scale interpolates in a straight line between knot k and knot k + 1.
                long into = tick % per;
                int a = Knot(v, s, k, DRIFT_SPAN[s]);
                int b = Knot(v, s, k + 1, DRIFT_SPAN[s]);
                // The spans 20, 25 and 15 add up to 60, so the clamp below only guards against
                // rounding.
                raw += (int)(a + (b - a) * into / per);   // |raw| ≤ 60
            }
            int d = raw < -DRIFT_MAX ? -DRIFT_MAX : raw > DRIFT_MAX ? DRIFT_MAX : raw;
            return d + flow;   // the authored shift, on the seeded drift
        }

        /// <summary>The event in progress at <paramref name="tick"/> — the table's row,
        /// suppressed when the previous part held the same kind (an event never doubles).</summary>
        public static int EventAt(ValeShared v, long tick)
        {
            if (v == null || tick < 0) return ClimateEvent.NONE;
            long idx = tick / PART_TICKS;
            int ev = Raw(v, idx);
            // An event the same as the previous part's is dropped, so no kind runs two parts in a
            // row.
            if (ev != ClimateEvent.NONE && idx > 0 && Raw(v, idx - 1) == ev) return ClimateEvent.NONE;
            return ev;
        }

        private static int Raw(ValeShared v, long partIdx)
        {
            int p = (int)(partIdx % 12);
            // The drift is sampled at the middle of the part, so the event odds are fixed for the
            // whole part.
            int d = DriftAt(v, partIdx * PART_TICKS + PART_TICKS / 2);
            uint u = Wilds.H(v, SALT_EVENT, (uint)partIdx) % 1000;
            int cum = 0;
            for (int ev = 1; ev < ClimateEvent.COUNT; ev++)
            {
                // Row p of EVENT_ODDS, column ev - 1.
                int odds = ClimateTable.EVENT_ODDS[p * (ClimateEvent.COUNT - 1) + (ev - 1)];
                // Only an event allowed in this part is shifted by the drift; a zero entry stays
                // impossible whatever the drift.
                if (odds > 0)
                {
                    // Warm drift makes droughts and heat waves likelier and cold snaps rarer.
                    if (ev == ClimateEvent.DROUGHT || ev == ClimateEvent.HEAT_WAVE) odds += d;
                    else if (ev == ClimateEvent.COLD_SNAP) odds -= d;
                    if (odds < 0) odds = 0;
                }
                cum += odds;
                // A single draw u in 0..999 walks the running total; with odds 40 and 50, u = 60
                // gives the second event.
                if (u < cum) return ev;
            }
            return ClimateEvent.NONE;
        }

        /// <summary>A weather kind's sampling weight at a tick — the part's weight for it.</summary>
        public static int KindWeight(long tick, int kind)
        {
            int part = PartOf(tick);
            switch (kind)
            {
                case 3:
                case 4:
                case 5:
                    return ClimateTable.RAIN[part];
                case 6:
                    return ClimateTable.SNOW[part];
                case 7:
                    return ClimateTable.HEAT[part];
                default:
                    // Any other kind, including an unknown one, gets 100.
                    return 100;   // the base kinds: no weight of their own
            }
        }

        /// <summary>The whole table at a tick: the part, the year, the phase, the drift and the
        /// event, folded over the world's own notion of the weather.</summary>
        public static void Fold(ValeShared v, long tick, ref WeatherNow o)
        {
            if (tick < 0) tick = 0;
            o.Year = YearOf(tick);
            o.Part = PartOf(tick);
            o.Phase = PhaseOf(tick);
            o.DriftT = DriftAt(v, tick);
            o.Event = EventAt(v, tick);
            // "Climate applies on top of weather": the part's temperature and the drift.
            o.TempOff += ClimateTable.TEMP[o.Part] + o.DriftT / 10.0;
            if (o.Event != ClimateEvent.NONE)
            {
                o.TempOff += ClimateTable.EVENT_TEMP[o.Event];
                if (ClimateTable.EVENT_KIND[o.Event] >= 0)
                {
                    // An event sets the weather kind, now and in the forecast alike.
                    o.Kind = ClimateTable.EVENT_KIND[o.Event];
                    o.Next = ClimateTable.EVENT_KIND[o.Event];
                }
                if (ClimateTable.EVENT_WET[o.Event] >= 0) o.Wet = ClimateTable.EVENT_WET[o.Event];
                // A storm raises the wind to at least 220 and never lowers a stronger one.
                if (o.Event == ClimateEvent.STORM && o.Wind < 220) o.Wind = 220;
            }
        }

        /// <summary>The world's growth rate at a folded table: the part's rate, halved in a
        /// drought. A <i>function</i> of the table, not a latch: rewind and reload refold it.</summary>
        public static int GrowAt(WeatherNow now)
        {
            // A part out of range reads as part 0 instead of throwing.
            int g = ClimateTable.GROW[now.Part < 0 || now.Part >= ClimateTable.PARTS ? 0 : now.Part];
            // Integer halving; 25 becomes 12.
            return now.Event == ClimateEvent.DROUGHT ? g / 2 : g;
        }

        /// <summary>The sense's sentence: the part's name, the year, and any event.</summary>
        public static string Text(WeatherNow now)
        {
            string s = ClimateTable.PART_NAMES[now.Part < 0 || now.Part >= ClimateTable.PARTS ? 0 : now.Part]
                       + ", year " + (now.Year + 1);
            if (now.Event != ClimateEvent.NONE) s += " -- a " + ClimateEvent.KEYS[now.Event];
            return s;
        }

        /// <summary>
        /// The spread of each scale in tenths; index matches DRIFT_LEN.
        /// </summary>
        private static readonly int[] DRIFT_SPAN = { 20, 25, 15 };
        /// <summary>
        /// One, four and sixteen years per knot.
        /// </summary>
        private static readonly long[] DRIFT_LEN = { 21600L, 86400L, 345600L };
    }
}
