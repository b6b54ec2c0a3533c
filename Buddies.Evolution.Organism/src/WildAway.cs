using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// What the wild did while nobody was looking.
    ///
    /// The time owed runs one tick at a time, in bounded chunks between checks, with a stop the
    /// player can ask for.
    ///
    /// The report compares a snapshot of the wild's counters taken before the catch-up with the
    /// live state afterwards, together with the events the loop caught on the way.
    ///
    /// The mode switch: off means frozen, nothing is owed.
    /// </summary>
    public static class WildAway
    {
        public const int LIVE_ON = 0;           // the wild carries on while the view is shut
        public const int ONLY_WHILE_OPEN = 1;   // it stops until the view is open again

        public static readonly string[] MODE_NAMES = { "LIVE ON", "ONLY WHILE OPEN" };
        public const int DEFAULT_MODE = LIVE_ON;

        /// <summary>One bounded slice of ticks, run between two checks of the stop.</summary>
        public const int CHUNK = 300;

        public static long Owed(int mode, long secondsAway, int ticksPerSecond, long cap)
        {
            // Nothing is owed in ONLY_WHILE_OPEN mode, for a clock that ran backwards, or at a
            // zero tick rate. The product is taken before the cap, so a long absence at a high
            // rate can pass the cap first and is then cut to it; a cap of zero or less means no
            // limit.
            if (mode != LIVE_ON || secondsAway <= 0 || ticksPerSecond <= 0) return 0L;
            long owed = secondsAway * ticksPerSecond;
            return cap > 0 && owed > cap ? cap : owed;
        }

        /// <summary>Catch up in slices. <paramref name="stop"/> says a real key asked to be let in;
        /// the return is how many ticks actually ran before that — the rest are still owed.</summary>
        public static long CatchUp(ValeShared v, long ticks, Func<bool> stop)
        {
            // A null vale or nothing owed runs nothing and reports zero ticks done.
            if (v == null || ticks <= 0) return 0L;
            long done = 0;
            while (done < ticks)
            {
                // The stop is checked only between slices, so a request waits for at most CHUNK
                // ticks. Whatever is left after a break is the caller's to carry forward as still
                // owed.
                if (stop != null && stop()) break;
                // The last slice is the remainder, e.g. 700 owed runs 300, 300, 100.
                int n = (int)Math.Min(CHUNK, ticks - done);
                ValeShared.Step(v, n);
                done += n;
            }
            return done;
        }

        // --- the report ---------------------------------------------------- //

        /// <summary>A copy of the counters the report reads out of — taken before a catch-up, so the
        /// delta between this and the live state is exactly what happened.</summary>
        public sealed class Before
        {
            public long Tick;
            public int Part;
            public int Year;
            public long Kills, BuddyBites, BuddyHunts, Mobbings, Alarms;
            public int[] WildBirths = new int[64];
            public int[] WildDeaths = new int[64];
        }

        public static Before Snap(ValeShared v)
        {
            // A null vale still gives an all-zero snapshot, so Report never meets a null before.
            var b = new Before();
            if (v == null) return b;
            b.Tick = v.Tick;
            b.Part = Climate.PartOf(v.Tick);
            b.Year = (int)Climate.YearOf(v.Tick);
            var w = v.Wilds != null ? v.Wilds.Web : null;
            if (w != null)
            {
                // The arrays are copied rather than referenced, so later births and deaths cannot
                // change the snapshot.
                Array.Copy(w.Births, b.WildBirths, 64);
                Array.Copy(w.Deaths, b.WildDeaths, 64);
                b.Kills = w.Kills;
                b.BuddyBites = w.BuddyBites;
                b.BuddyHunts = w.BuddyHunts;
                b.Mobbings = w.Mobbings;
                b.Alarms = w.Alarms;
            }
            return b;
        }

        /// <summary>The lines the chime shows. <paramref name="events"/> is what the loop caught
        /// during the catch-up; the counters say the rest — the events carry the kind and the sim,
        /// never the text, so the words are made here.</summary>
        public static List<string> Report(ValeShared v, Before before, IList<ValeEvent> events,
                                          Func<Sim, string> nameOf)
        {
            var lines = new List<string>();
            if (v == null || before == null) return lines;

            if (events != null)
                for (int i = 0; i < events.Count; i++)
                {
                    var e = events[i];
                    // Events carry only the kind and the sim; the line's words are built here.
                    string who = Name(e.Sim, e.Id, nameOf);
                    switch (e.Kind)
                    {
                        case ValeEvent.BORN: lines.Add(who + " first executed."); break;
                        case ValeEvent.DIED: lines.Add(who + " died."); break;
                        case ValeEvent.ARRIVED: lines.Add(who + " arrived."); break;
                        case ValeEvent.MOVED:
                            // Event kinds with no case here add no line.
                            lines.Add(who + " moved out" + (e.To == "archive" ? " to the archive." : ".")); break;
                    }
                }

            // Seasons are counted as boundaries crossed, not as elapsed time divided out. With
            // 5400 ticks a season, going from tick 5399 to 5400 counts one season.
            long seasons = v.Tick / 5400L - before.Tick / 5400L;
            if (seasons > 0)
                lines.Add(seasons == 1
                    ? "The season turned: it is " + ClimateTable.SEASON_NAMES[Climate.SeasonOf(v.Tick)] + " now."
                    : seasons + " seasons passed: it is " + ClimateTable.SEASON_NAMES[Climate.SeasonOf(v.Tick)] + " now.");

            // Each kind of weather that came through is noted once.
            var stormed = new bool[6];
            // Every 1800-tick part from the one holding the old tick through the current one is
            // checked, both ends included. This lets weather in the part already under way at the
            // snapshot show up again.
            for (long part = before.Tick / 1800L; part <= v.Tick / 1800L; part++)
            {
                int k = Climate.EventAt(v, part * 1800L);
                // The flag array is indexed by weather kind, so each kind is reported once however
                // many parts it covered.
                if (k != ClimateEvent.NONE && !stormed[k])
                {
                    stormed[k] = true;
                    lines.Add("A " + ClimateEvent.KEYS[k] + " came through.");
                }
            }

            foreach (var l in v.Residents)
            {
                var wl = (l != null && l.Wilds != null) ? l.Wilds.Web : null;
                if (wl == null) continue;
                string who = Name(l, l.GenomeSeed, nameOf);
                // Only one line per resident is written, chosen in this order: bitten over escaped
                // over stalked. Each counts only if it happened after the snapshot tick.
                if (wl.BittenTick > before.Tick) lines.Add(who + " was bitten by a prowler" + (l.Alive ? " and is healing." : "."));
                else if (wl.SafeTick > before.Tick) lines.Add(who + " got away from a prowler.");
                else if (wl.HuntedTick > before.Tick) lines.Add(who + " was stalked by a prowler.");
            }

            var w = v.Wilds != null ? v.Wilds.Web : null;
            if (w != null)
            {
                long mobbed = w.Mobbings - before.Mobbings;
                if (mobbed > 0) lines.Add("The buddies drove a prowler off together" + (mobbed > 1 ? " (" + mobbed + " times)." : "."));
                int born = 0, died = 0;
                for (int k = 0; k < 64; k++)
                {
                    // The births and deaths are summed over all 64 slots as differences from the
                    // snapshot.
                    born += w.Births[k] - before.WildBirths[k];
                    died += w.Deaths[k] - before.WildDeaths[k];
                }
                if (born > 0 || died > 0)
                    lines.Add("In the wild: " + born + " new lives, " + died + " ended.");
            }

            // An empty report still gets one line, so the chime always has something to show.
            if (lines.Count == 0) lines.Add("A quiet time in the vale.");
            return lines;
        }

        private static string Name(Sim s, string seed, Func<Sim, string> nameOf)
        {
            if (s != null && nameOf != null)
            {
                string n = nameOf(s);
                if (!string.IsNullOrEmpty(n)) return n;
            }
            // Without a usable name, the first six characters of the seed are shown. A seed
            // shorter than six gives a generic name instead.
            return (seed != null && seed.Length >= 6) ? "Buddy " + seed.Substring(0, 6) : "A buddy";
        }
    }
}
