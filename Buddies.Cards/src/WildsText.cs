/*
 * Builds the wording of a printable's wilds sections as plain data that a renderer only lays out.
 * Parts gathers up to four titled Part objects, each a list of Line rows, from a WildsReport, a
 * Nature, taste valences and the saved life log. Each row helper turns counts or bitmasks into a
 * short phrase, falling back to text such as "none yet" on zero or out-of-range input. Doings
 * passes one shared clause list through Clause, which writes a row and then clears it. Firsts
 * pairs each set first bit with its earliest matching milestone in the log, placing those newest
 * first and unmatched ones after.
 */
using System.Collections.Generic;
using System.Globalization;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>
    /// The words the printable keeps for the Wilds -- "THE WILDS" (what
    /// THIS baby prefers), "IN THE WILDS" (what it has been seen doing
    /// while unattended), "KEEPSAKES" (what it brought you) and "FIRSTS
    /// IN THE WILDS" (its firsts, placed from the saved life log). One
    /// home, so structure and text cannot drift -- the renderer only lays
    /// these out. Everything is plain ASCII.
    /// </summary>
    public static class WildsText
    {
        /// <summary>
        /// Each Part carries one of these as its Hue; Parts gives THE WILDS the nature hue, and
        /// Doings, Keeps and Firsts set the other three.
        /// </summary>
        public const int HUE_NATURE = 0;
        public const int HUE_DOINGS = 1;
        public const int HUE_KEEPSAKES = 2;
        public const int HUE_FIRSTS = 3;

        /// <summary>One row: a label in the header column, a value after it.</summary>
        public sealed class Line
        {
            /// <summary>
            /// Both default to empty, and Row and Prose swap null for "", so a Line never holds a
            /// null string; a prose Line keeps Label empty.
            /// </summary>
            public string Label = "";
            public string Value = "";
            /// <summary>A sentence of its own rather than a labelled row.</summary>
            public bool Prose;
        }

        /// <summary>One titled section of rows.</summary>
        public sealed class Part
        {
            public string Title = "";
            public int Hue;
            /// <summary>
            /// The list itself can't be replaced, only appended to; Parts checks its Count to leave
            /// out a section that gathered no rows.
            /// </summary>
            public readonly List<Line> Lines = new List<Line>();

            public Part Row(string label, string value)
            {
                // Returns the same Part so rows chain, as Parts does for THE WILDS.
                Lines.Add(new Line { Label = label ?? "", Value = value ?? "" });
                return this;
            }

            public Part Prose(string text)
            {
                Lines.Add(new Line { Value = text ?? "", Prose = true });
                return this;
            }
        }

        // fruit kinds in taste-ranking order: berries, herbs, blossoms, seeds
        private static readonly int[] FRUIT = { 10, 5, 8, 2 };
        /// <summary>
        /// Indexed in parallel with FRUIT: Tastes finds a kind's position in FRUIT and prints the
        /// word at that same index, so both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] FRUIT_MANY = { "berries", "herbs", "blossoms", "seeds" };

        /// <summary>All sections to print, in order; sections with nothing
        /// to say are left out.</summary>
        public static List<Part> Parts(WildsReport r, Nature n, IList<ValenceRow> valence, IList<LifeLogEntry> log, int theme)
        {
            // A null report gives an empty list; a null nature is swapped for a default Nature so
            // the first section still prints.
            List<Part> parts = new List<Part>();
            if (r == null) return parts;
            if (n == null) n = new Nature();
            Part wilds = new Part { Title = "THE WILDS", Hue = HUE_NATURE };
            // These four rows are written whether or not the baby has met the wilds.
            wilds.Row("NATURE", n.Words(theme)).Row("WEATHER", Weathers(n, theme))
                .Row("FAVOURITES", Favourites(r.FavFam, r.FavSpecies)).Row("TASTES", Tastes(valence));
            // When Met is false, one prose sentence stands in for the GARDEN, COMPANION and KNOWN
            // rows.
            if (!Met(r))
                wilds.Prose("not out in the wilds yet -- its nature is its own, read from its key. what it does among a vale's plants, weather and small creatures is kept here.");
            else
                wilds.Row("GARDEN", Garden(r.Garden, r.SproutsSeen)).Row("COMPANION", Companion(r.CompanionS))
                    .Row("KNOWN CREATURES", Known(r.KnownSpecies, Species.NAMES, 9))
                    .Row("KNOWN PLANTS", Known(r.KnownFlora, FloraFam.NAMES, 4));
            parts.Add(wilds);
            Part doings = Doings(r);
            // Doings can come back with no rows when every behaviour count is zero or less.
            if (doings.Lines.Count > 0) parts.Add(doings);
            // Either a recorded total or a non-empty live list is enough to print the section.
            if (r.Gifts > 0 || (r.Keepsakes != null && r.Keepsakes.Count > 0)) parts.Add(Keeps(r));
            // Firsts is a bitmask; any set bit earns the section.
            if (r.Firsts != 0) parts.Add(Firsts(r, log));
            return parts;
        }

        // keepsake kind -> printed name
        public static string FindName(int kind)
        {
            // Kinds 17 to 19 have their own names here; anything else is looked up in
            // Norvanor.KIND_INFO, and an index outside that table, such as -1, prints "find".
            switch (kind)
            {
                case 17: return "relic shell";
                case 18: return "shard feather";
                case 19: return "data shard";
                default:
                    return kind >= 0 && kind < Norvanor.KIND_INFO.Length
                        ? Norvanor.KIND_INFO[kind].Name : "find";
            }
        }

        // ticks -> a short spoken duration; a negative count reads as zero.
        public static string Time(long ticks)
        {
            if (ticks < 0) ticks = 0;
            // Worked example: 5400 ticks is 30 minutes and prints "30 min"; 16200 ticks is exactly
            // 90 minutes, fails the test below and prints "1.5 h".
            double m = ticks / 3.0 / 60.0;    // 3 ticks/sec; invariant culture, so a comma locale still draws a point
            if (m < 90) return m.ToString("0", CultureInfo.InvariantCulture) + " min";
            return (m / 60.0).ToString("0.0", CultureInfo.InvariantCulture) + " h";
        }

        /// <summary>False for a baby whose life in the wilds has given it
        /// nothing to print yet.</summary>
        public static bool Met(WildsReport r)
        {
            // True as soon as any mask, counter or keepsake is present; a negative CompanionS
            // counts as no companion.
            return r != null
                && (r.KnownSpecies != 0 || r.KnownFlora != 0 || r.Firsts != 0
                    || r.Garden > 0 || r.CompanionS >= 0
                    || (r.Keepsakes != null && r.Keepsakes.Count > 0)
                    || r.Buried > 0 || r.Dug > 0 || r.Forgot > 0
                    || r.Faked > 0 || r.Raided > 0 || r.Shared > 0
                    || r.SproutsSeen > 0 || r.Planted > 0
                    || r.Chases > 0 || r.Pounces > 0 || r.Studies > 0
                    || r.Catches > 0 || r.Splashes > 0 || r.Sheltered > 0
                    || r.Huddles > 0 || r.Shakes > 0 || r.Finds > 0
                    || r.Gifts > 0);
        }

        // ---------------------------------------------------------------
        // THE WILDS rows
        // ---------------------------------------------------------------
        public static string Weathers(Nature n, int theme)
        {
            if (n == null) return "";
            List<string> like = new List<string>();
            List<string> dis = new List<string>();
            // Bits 0 to 7 of Loves and Dislikes each name one weather through Weather.Word; a bit
            // set in both masks shows up in both lists.
            for (int w = 0; w < 8; ++w)
            {
                if ((n.Loves & (1 << w)) != 0) like.Add(Weather.Word(theme, w));
                if ((n.Dislikes & (1 << w)) != 0) dis.Add(Weather.Word(theme, w));
            }
            // water is said only when it is loved
            if (n.LovesPond) like.Add("the pond");
            if (n.LovesStream) like.Add("the stream");
            // The " - " separator is added only when a loves part came first, so a nature with
            // dislikes alone reads "dislikes: ...".
            string s = like.Count > 0 ? "loves: " + string.Join(", ", like.ToArray()) : "";
            if (dis.Count > 0)
                s += (s.Length > 0 ? " - " : "") + "dislikes: " + string.Join(", ", dis.ToArray());
            return s.Length > 0 ? s : "takes the weather as it comes";
        }

        public static string Favourites(int fam, int species)
        {
            // Both the fixed limit and the table length are checked, so a short names table can't
            // be overrun.
            string f = fam >= 0 && fam < 4 && fam < FloraFam.NAMES.Length ? "the " + FloraFam.NAMES[fam] : "none";
            string s = species >= 0 && species < 9 && species < Species.NAMES.Length ? "the " + Species.NAMES[species] : "none";
            return "plant: " + f + " - creature: " + s;
        }

        public static string Tastes(IList<ValenceRow> rows)
        {
            const int NF = 4;
            double[] v = new double[NF];
            if (rows != null)
                for (int i = 0; i < rows.Count; ++i)
                {
                    ValenceRow r = rows[i];
                    if (r == null || double.IsNaN(r.V) || double.IsInfinity(r.V)) continue;
                    // Rows whose kind is not in FRUIT are skipped, and a later row for a kind
                    // overwrites an earlier one; a kind with no row stays 0 and is neither liked
                    // nor avoided.
                    int k = System.Array.IndexOf(FRUIT, r.Kind);
                    if (k >= 0) v[k] = r.V;
                }
            int first = -1, second = -1, worst = -1;
            for (int i = 0; i < NF; ++i)
            {
                if (v[i] > 0)
                {
                    // Keeps the two highest positives, with strict comparisons so a tie goes to
                    // the earlier FRUIT index. Example: v = {0.5, 0, 0.9, -0.2} gives first 2,
                    // second 0, worst 3, printing "likes blossoms and berries most - avoids
                    // seeds".
                    if (first < 0 || v[i] > v[first]) { second = first; first = i; }
                    else if (second < 0 || v[i] > v[second]) second = i;
                }
                if (v[i] < 0 && (worst < 0 || v[i] < v[worst])) worst = i;
            }
            if (first < 0 && worst < 0) return "none yet - a taste grows from what a wild fruit does for it";
            string s = first >= 0 ? "likes " + FRUIT_MANY[first]
                + (second >= 0 ? " and " + FRUIT_MANY[second] : "") + " most" : "no favourite yet";
            if (worst >= 0) s += " - avoids " + FRUIT_MANY[worst];
            return s;
        }

        public static string Garden(int g, int seen)
        {
            // Thresholds are checked from the top down: 120 or more, then 40 or more, then any
            // positive value; zero or less reads "none yet".
            if (g >= 120) return "a gardener - it plants on purpose round its home";
            if (g >= 40) return seen > 0 ? "learning - it has seen what it buried come up" : "learning - it has watched planting";
            if (g > 0) return "curious - it has watched planting";
            return "none yet";
        }

        public static string Companion(int s)
        {
            return s >= 0 && s < 9 && s < Species.NAMES.Length ? "a " + Species.NAMES[s] : "none yet";
        }

        /// <summary>
        /// Scans at most count bits, the table length and 31 bits. Example: mask 5 with count 4
        /// sets bits 0 and 2, giving "2 of 4 - " and those two names; all four bits give "all 4 -
        /// ".
        /// </summary>
        public static string Known(int mask, string[] names, int count)
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < count && i < names.Length && i < 31; ++i)
                if ((mask & (1 << i)) != 0) parts.Add(names[i]);
            return parts.Count == 0 ? "none yet"
                : (parts.Count == count ? "all " + count + " - " : parts.Count + " of " + count + " - ")
                  + string.Join(", ", parts.ToArray());
        }

        // ---------------------------------------------------------------
        // IN THE WILDS clauses -- one row per non-zero behaviour, clauses
        // sharing a label joined " - "
        // ---------------------------------------------------------------
        private static Part Doings(WildsReport r)
        {
            Part p = new Part { Title = "IN THE WILDS", Hue = HUE_DOINGS };
            // One list is reused for every label; each Clause call flushes it into a row and
            // empties it before the next group is filled.
            List<string> c = new List<string>();
            if (r.Buried > 0) c.Add("buried " + Many(r.Buried, "thing", "things") + " for later");
            if (r.Dug > 0) c.Add("dug " + r.Dug + " up again");
            if (r.Forgot > 0) c.Add("forgot " + Many(r.Forgot, "spot", "spots"));
            Clause(p, "CACHES", c);
            if (r.Faked > 0) c.Add("pretended to bury " + Times(r.Faked) + " while watched");
            if (r.Raided > 0) c.Add("dug up " + Many(r.Raided, "cache", "caches") + " it watched another bury");
            Clause(p, "MISCHIEF", c);
            if (r.Shared > 0) c.Add("its stash with its best friend " + Times(r.Shared));
            Clause(p, "SHARED", c);
            if (r.SproutsSeen > 0)
                c.Add(r.SproutsSeen == 1 ? "saw one thing it buried come up" : "saw " + r.SproutsSeen + " things it buried come up");
            if (r.Planted > 0) c.Add("planted " + r.Planted + " on purpose round its home");
            Clause(p, "GARDENING", c);
            // Worked out before the CREATURES row is flushed, so the reassurance sentence lands
            // right after that row and only when some creature behaviour happened.
            bool hunter = r.Chases > 0 || r.Pounces > 0 || r.Catches > 0 || r.Studies > 0;
            if (r.Chases > 0) c.Add("went after " + Many(r.Chases, "creature", "creatures"));
            if (r.Pounces > 0) c.Add("pounced " + Times(r.Pounces));
            if (r.Catches > 0) c.Add("held " + r.Catches + " gently and let " + (r.Catches == 1 ? "it" : "them") + " go");
            if (r.Studies > 0) c.Add("sat and studied " + Many(r.Studies, "creature", "creatures"));
            Clause(p, "CREATURES", c);
            if (hunter) p.Prose("nothing in the wilds is ever harmed: a pounce only sends a little creature dashing off, and a catch is a gentle hold, then a release.");
            if (r.Sheltered > 0) c.Add("waited out the weather under cover " + Times(r.Sheltered));
            if (r.Huddles > 0) c.Add("huddled with a friend for warmth " + Times(r.Huddles));
            Clause(p, "SHELTER", c);
            if (r.Splashes > 0) c.Add("splashed in the water " + Times(r.Splashes));
            Clause(p, "WATER", c);
            if (r.Shakes > 0) c.Add("shook down ripe fruit " + Times(r.Shakes));
            Clause(p, "FRUIT", c);
            if (r.Finds > 0) c.Add("found " + Many(r.Finds, "find", "finds"));
            Clause(p, "FINDS", c);
            return p;
        }

        private static void Clause(Part p, string label, List<string> clauses)
        {
            // Cleared even when no row was written, so clauses never leak into the next label.
            if (clauses.Count > 0) p.Row(label, string.Join(" - ", clauses.ToArray()));
            clauses.Clear();
        }

        // ---------------------------------------------------------------
        // KEEPSAKES -- what it brought you. The total keeps the print
        // honest even for anything the bounded live list missed.
        // ---------------------------------------------------------------
        private static Part Keeps(WildsReport r)
        {
            Part p = new Part { Title = "KEEPSAKES", Hue = HUE_KEEPSAKES };
            int listed = r.Keepsakes != null ? r.Keepsakes.Count : 0;
            // The printed total never falls below the number of listed entries. Example: Gifts 12
            // with 5 listed reads "12 keepsakes to you - the latest 5 kept here".
            int gifts = System.Math.Max(r.Gifts, listed);
            p.Row("GIVEN", Many(gifts, "keepsake", "keepsakes") + " to you"
                          + (gifts > listed && listed > 0 ? " - the latest " + listed + " kept here" : ""));
            // Walks the list backwards so its last entry prints first, each on an unlabelled row.
            for (int i = listed - 1; i >= 0; --i) p.Row("", Keepsake(r.Keepsakes[i]));
            return p;
        }

        public static string Keepsake(Keepsake k)
        {
            // A null keepsake reads "a find", and a Day of zero or less reads "on its first day".
            return k != null
                ? "brought you a " + (k.Rare ? "rare " : "") + FindName(k.Kind) + " - " + (k.Day > 0 ? "day " + k.Day : "on its first day")
                : "a find";
        }

        // ---------------------------------------------------------------
        // FIRSTS IN THE WILDS
        // ---------------------------------------------------------------
        // Each first bit with the milestone text the life log holds for it.
        // A first with a logged line is placed by that line's tick, newest
        // first; one with no line is printed after them, without a time.
        private static readonly int[] FIRST_BITS =
        {
            1, 2, 4,
            8, 16, 32,
            64, 128, 256,
            512, 1024, 2048,
            4096, 8192, 16384,
            32768
        };

        /// <summary>
        /// Parallel to FIRST_BITS: the note at index i is the milestone text for bit i, and a "{0}"
        /// marks a species word that Matches accepts and Unplaced fills in.
        /// </summary>
        private static readonly string[] FIRST_NOTES =
        {
            "buried something for later", "saw its seed grow", "chased a little creature",
            "felt its first rain", "saw its first snow", "watched the fireflies",
            "splashed in the water", "planted a seed on purpose", "a {0} became its companion",
            "gave you a keepsake", "huddled with a friend for warmth", "made its first find",
            "discovered a new creature", "a {0} landed on it", "shared its stash with a friend",
            "learned to garden"
        };

        /// <summary>
        /// Equals the FIRST_BITS entry that sits at the index of the "a {0} became its companion"
        /// note.
        /// </summary>
        private const int FIRST_COMPANION = 256;

        private static Part Firsts(WildsReport r, IList<LifeLogEntry> log)
        {
            Part p = new Part { Title = "FIRSTS IN THE WILDS", Hue = HUE_FIRSTS };
            List<KeyValuePair<long, int>> timed = new List<KeyValuePair<long, int>>();
            List<int> untimed = new List<int>();
            // Indexed by first position, not by bit value, so the timed and untimed lists can
            // carry just the index.
            string[] words = new string[FIRST_BITS.Length];
            for (int i = 0; i < FIRST_BITS.Length; ++i)
            {
                if ((r.Firsts & FIRST_BITS[i]) == 0) continue;
                LifeLogEntry e = FirstLine(log, FIRST_NOTES[i]);
                if (e != null)
                {
                    timed.Add(new KeyValuePair<long, int>(e.T, i));
                    // The printed text comes from the logged note through UI.Words.Shown, so a
                    // hole already holds the species that was logged.
                    words[i] = UI.Words.Shown(e.Note);
                }
                else { untimed.Add(i); words[i] = Unplaced(i, r); }
            }
            // Newest tick first; equal ticks fall back to first order so their sequence stays
            // fixed.
            timed.Sort(delegate(KeyValuePair<long, int> x, KeyValuePair<long, int> y)
            {
                if (x.Key != y.Key) return y.Key.CompareTo(x.Key);
                return x.Value.CompareTo(y.Value);
            });
            for (int i = 0; i < timed.Count; ++i)
                p.Row("t " + timed[i].Key, words[timed[i].Value]);
            for (int i = 0; i < untimed.Count; ++i) p.Row("", words[untimed[i]]);
            return p;
        }

        // the first ever such line in the log -- entries appended in tick
        // order, so the first hit is the earliest
        private static LifeLogEntry FirstLine(IList<LifeLogEntry> log, string pattern)
        {
            if (log == null) return null;
            for (int i = 0; i < log.Count; ++i)
            {
                LifeLogEntry e = log[i];
                // Only entries of kind "milestone" with a note are tested, and the first hit is
                // returned.
                if (e != null && e.Kind == "milestone" && e.Note != null && Matches(e.Note, pattern)) return e;
            }
            return null;
        }

        // literal text, except a "{0}" hole takes exactly one known
        // species word; ordinal comparison throughout
        private static bool Matches(string note, string pattern)
        {
            int h = pattern.IndexOf("{0}", System.StringComparison.Ordinal);
            if (h < 0) return string.Equals(note, pattern, System.StringComparison.Ordinal);
            string pre = pattern.Substring(0, h);
            string post = pattern.Substring(h + 3);
            // The hole must take at least one character; this also keeps the prefix and suffix
            // from overlapping when the note is too short to hold both.
            if (note.Length <= pre.Length + post.Length) return false;
            if (!note.StartsWith(pre, System.StringComparison.Ordinal)
                || !note.EndsWith(post, System.StringComparison.Ordinal)) return false;
            string mid = note.Substring(pre.Length, note.Length - pre.Length - post.Length);
            // The text between prefix and suffix has to equal a whole entry of Species.NAMES, not
            // just contain one.
            return System.Array.IndexOf(Species.NAMES, mid) >= 0;
        }

        // a first with no logged line: the companion first names the
        // companion when it is known; any other hole reads "creature".
        private static string Unplaced(int b, WildsReport r)
        {
            string note = FIRST_NOTES[b];
            if (note.IndexOf("{0}", System.StringComparison.Ordinal) < 0) return note;
            // Only the companion first uses CompanionS, and only when it indexes Species.NAMES;
            // the other hole, or a missing companion, reads "creature".
            string s = FIRST_BITS[b] == FIRST_COMPANION && r.CompanionS >= 0 && r.CompanionS < Species.NAMES.Length
                ? Species.NAMES[r.CompanionS] : "creature";
            return note.Replace("{0}", s);
        }

        // ---------------------------------------------------------------
        // small verbs
        // ---------------------------------------------------------------
        /// <summary>Count then a noun, pluralised when it is not 1.</summary>
        public static string Many(int n, string one, string many)
        {
            // Zero takes the plural too, for example "0 things".
            return n + " " + (n == 1 ? one : many);
        }

        public static string Times(int n)
        {
            // Only 1 and 2 have words; 3 reads "3 times" and 0 reads "0 times".
            return n == 2 ? "twice" : n == 1 ? "once" : n + " times";
        }
    }
}
