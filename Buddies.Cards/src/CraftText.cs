/*
 * Turns the facts about one buddy's crafting life into the text sections of its card: the place it
 * lives or is hunting for, its camps, the things and yard pieces it made, its trinkets, its
 * know-how, its life tallies and its firsts. A caller fills one Facts object with the report, the
 * life log, a name lookup, items, trinkets, and hunt and camp details, then calls each Part method
 * on it. Each Part method only reads Facts and returns a titled, hued HomeText.Part, or null when
 * it has nothing to show, so the calls can come in any order. The sections share small formatters
 * such as ThingLine, NeatWord, NameOr and And. They read fixed word tables indexed by recipe,
 * place, spot reason, design, goal, verb and noun ids. When Facts.Sheet is set, the camp,
 * know-how, life and firsts sections are dropped, and so are the tally and for-you rows of the
 * trinkets section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
namespace Buddies.Cards
{
    public static class CraftText
    {
        /// <summary>
        /// Each public Part method tags the section it builds with one of these hues, so every
        /// section carries a colour id of its own.
        /// </summary>
        public const int HUE_SPOT = 7, HUE_MADE = 8, HUE_YARD = 9, HUE_TRINKETS = 10, HUE_KNOW = 11, HUE_LIFE = 12, HUE_FIRSTS = 13, HUE_CAMP = 14;
   /// <summary>
   /// SpotPart uses this prose both while the buddy is still hunting and after it has chosen a
   /// place by hunting.
   /// </summary>
   private const string HUNT_PROSE =
            "before it builds, a buddy goes looking: it walks to a few places across the vale, looks each one over -- " +
            "the water, the shelter, the sun, the quiet, its friends, the view, the food, the lie of the ground -- " +
            "and chooses the one its own taste for a place likes best, even if it found it last.";
        /// <summary>
        /// These index the shown tables: GOAL[1] is looking for a place to live, VERB[3] is look
        /// over, and NOUN[1] is a spot.
        /// </summary>
        private const int GOAL_HUNT = 1, VERB_LOOK = 3, NOUN_SPOT = 1;
        /// <summary>
        /// Furniture places run from 0 up to PLACE_OUTSIDE and index FURN_WHERE directly. Yard
        /// places are shifted down by PLACE_OUTSIDE to index YARD_WHERE. RECIPE_COUNT bounds every
        /// loop over recipe bit masks.
        /// </summary>
        private const int CAT_CARRIED = 3, STAGE_WELL_BUILT = 3, RECIPE_COUNT = 23, HEARTH = 22, PLACE_OUTSIDE = 6;
        /// <summary>
        /// LARDER, LANTERN and FEEDER are recipe ids that NowWords checks. The BIT_ values are
        /// flags in Item.State.
        /// </summary>
        private const int LARDER = 3, LANTERN = 5, FEEDER = 19, LARDER_MAX = 3, BIT_LIT = 1, BIT_FULL = 2, BIT_OCC = 4;
        /// <summary>
        /// A raw neatness runs from NEAT_LOW to NEAT_HIGH and is rescaled to 0..255 before it is
        /// compared with NEAT_NEAT and NEAT_FINE. KNOW_AT is the glimpse count that means 100%
        /// learned.
        /// </summary>
        private const int NEAT_LOW = 40, NEAT_HIGH = 255, NEAT_NEAT = 85, NEAT_FINE = 170, PCT_FULL = 100, KNOW_AT = 100;
        /// <summary>
        /// BIT_FIRST_MADE equals 1 &lt;&lt; 1, the Firsts bit that FIRST_BITS pairs with the "made
        /// its first " prefix. FirstLine needs it to tell a first thing apart from a first trinket.
        /// </summary>
        private const int WHY_PLANTS = 7, FAM_COUNT = 4, MAT_CHOICE = 3, BY_GIVEN = 1, BY_MADE = 2, BIT_FIRST_MADE = 2;
        /// <summary>
        /// NameOr shows any seed equal to this as "YOU" instead of looking up a name.
        /// </summary>
        private const string CURATOR_SEED = "curator";
        /// <summary>
        /// Builds the home-place section. It has two shapes: progress of a hunt that is still
        /// running when there is no home, or the chosen place and its reason once a home exists.
        /// </summary>
        public static HomeText.Part SpotPart(Facts f)
        {
            // When SpotKnown is false the section is hidden entirely, even if a home exists.
            if (f == null || !f.SpotKnown) return null;
            CraftReport r = f.R;
            if (!f.HasHome)
            {
                // A homeless buddy shows the section only if it has live hunt facts or its current
                // plan's goal is the hunt.
                if (f.Hunt == null && r.PlanGoal != GOAL_HUNT) return null;
                HomeText.Part p = new HomeText.Part { Title = "LOOKING FOR A PLACE TO LIVE", Hue = HUE_SPOT };
                if (f.Hunt != null && f.Hunt.N > 0)
                {
                    HuntFacts h = f.Hunt;
                    int seen = 0;
                    // A spot counts as seen only when it was scored and kept a valid reason. For
                    // example, Score {3,-2,0,-1} with Why {4,0,0,0} gives "1 of 4": the taken
                    // spot, the passed-by spot and the unvisited spot do not count.
                    for (int k = 0; k < h.N; k++) if (k < h.Score.Length && k < h.Why.Length && h.Score[k] >= 0 && h.Why[k] > 0) seen++;
                    p.Row("SEEN", seen + " of " + h.N + (h.N == 1 ? " place" : " places")
                        + (h.FromLookout ? " - chosen from a lookout, across the whole vale" : " - round its corner of the vale"));
                    // Adds one numbered row per spot, starting from 1; HuntSpot words each one by
                    // its state.
                    for (int k = 0; k < h.N; k++) p.Row((k + 1).ToString(CultureInfo.InvariantCulture), HuntSpot(h, k, f.FavFam));
                }
                else if (r.PlanN > 0)
                {
                    // Not out looking: the step and how many it aims to look over.
                    int total = 0;
                    // With no hunt facts, the total is the number of look-over steps in the
                    // current plan.
                    for (int k = 0; k < r.PlanN && k < r.PlanSteps.Length; k++)
                        if (Plans.VerbOf(r.PlanSteps[k]) == VERB_LOOK) total++;
                    // PlanStep is clamped into 0..total, so a plan with 3 look steps at step 5
                    // reads "3 of 3", and a negative step reads "0 of 3".
                    int n = Math.Max(0, Math.Min(total, r.PlanStep));
                    p.Row("SEEN", n + " of " + total + (total == 1 ? " place" : " places"));
                }
                p.Prose(HUNT_PROSE);
                return p;
            }
            HomeText.Part sp = new HomeText.Part { Title = "WHERE IT CHOSE TO LIVE", Hue = HUE_SPOT };
            // Only a reason that indexes SPOT gives the chose/why rows; a reason of zero or out of
            // range falls back to the no-hunt prose.
            if (r.SpotWhy > 0 && r.SpotWhy < SPOT.Length)
            {
                sp.Row("CHOSE", SpotWords(r.SpotWhy, f.FavFam));
                sp.Row("WHY", SpotReason(r.SpotWhy));
                // A single hunt is implied by the rows above, so the count row appears only for
                // repeat hunts.
                if (r.Hunted > 1) sp.Row("HUNTS", "chose a place to live " + HomeText.Times(r.Hunted));
                sp.Prose(HUNT_PROSE);
            }
            else
                sp.Prose("it took the nearest clear ground to its corner of the vale -- it chose its place without a home hunt "
                    + "(before buddies went looking, or when no spot it walked to was free).");
            return sp;
        }
        /// <summary>
        /// Builds the camps section from Facts.Camps. It is skipped on a sheet, and when there is
        /// no current camp, no camp count and no remembered camp.
        /// </summary>
        public static HomeText.Part CampPart(Facts f)
        {
            CampFacts c = f != null && !f.Sheet ? f.Camps : null;
            if (c == null || (!c.Has && c.Camped <= 0 && c.Remembered.Count == 0)) return null;
            HomeText.Part p = new HomeText.Part { Title = "ITS CAMPS", Hue = HUE_CAMP };
            if (c.Has)
            {
                string where = Craft.CampWords(c.Why);
                // Three states: not Set means still walking there; Set and At means at the camp
                // now; Set but not At means the camp stands while the buddy is away.
                p.Row("NOW", !c.Set ? "on its way to camp " + where
                        : c.At ? "camped " + where + " - its bedroll out and a little fire lit"
                        : "its camp is set up " + where + " - it is off somewhere for now");
            }
            if (c.Camped > 0) p.Row("CAMPED", HomeText.Times(c.Camped));
            if (c.Remembered.Count > 0)
            {
                var names = new System.Collections.Generic.List<string>(c.Remembered.Count);
                // Walks the list backwards, so the last entry in Remembered is named first.
                for (int i = c.Remembered.Count - 1; i >= 0; i--) names.Add(Craft.CampWords(c.Remembered[i]));
                p.Row("REMEMBERS", "camped " + And(names));
            }
            p.Prose("a buddy that loves to wander sets up camp in different places -- a bedroll and a little fire by the lava, "
                + "on a lookout, by the water. it stays a while, sleeps there, then packs up and moves on. "
                + "even a buddy with a home goes camping.");
            return p;
        }
   /// <summary>
   /// Words one hunt spot from its score. A score of -2 means taken. A score of 0 or more with a
   /// valid reason means looked over, and without one it means passed by. Any other score means not
   /// reached, and the index equal to At reads as on its way. An index past the end of either array
   /// counts as score -1 and reason 0.
   /// </summary>
   private static string HuntSpot(HuntFacts h, int k, int favFam)
        {
            int s = k < h.Score.Length ? h.Score[k] : -1;
            int why = k < h.Why.Length ? h.Why[k] : 0;
            if (s == -2) return "taken by another home before it chose";
            if (s >= 0)
            {
                if (why <= 0 || why >= SPOT.Length) return "no longer free when it got there - passed by";
                return "looked over - " + SpotWords(why, favFam);
            }
            return k == h.At ? "on its way there now" : "still to see";
        }
        /// <summary>
        /// Lists the non-yard things of a home-owning buddy in two passes, so all furniture rows
        /// come before any carried things while keeping list order within each group. Yard pieces
        /// are left to YardPart.
        /// </summary>
        public static HomeText.Part ThingsPart(Facts f)
        {
            if (f == null || !f.HasHome) return null;
            HomeText.Part p = new HomeText.Part { Title = "ITS THINGS", Hue = HUE_MADE };
            int made = 0;
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < f.Things.Count; i++)
                {
                    Item t = f.Things[i];
                    if (t == null || !CraftRecipes.IsThing(t.Recipe) || CraftRecipes.IsYard(t.Place)) continue;
                    // A thing counts as carried if its recipe category is the carried one or it
                    // has no place (a negative Place).
                    bool carried = CraftRecipes.Of(t.Recipe).Cat == CAT_CARRIED || t.Place < 0;
                    if ((pass == 1) != carried) continue;   //furniture first, then the things it carries
                    p.Row(Upper(ThingName(t.Recipe)), ThingLine(t, f.NameOf));
                    made++;
                }
            // made counts the rows written; zero rows switches the prose to the nothing-made-yet
            // text.
            if (made == 0)
                p.Prose("nothing made for its home yet -- a buddy that knows a thing makes it for its own home: "
                    + "a seat, a lamp, a table, a rug, a basket; the leaf-cup, the sled and the kite it makes in its "
                    + "paws, from what it finds at hand.");
            else
                p.Prose("each part keeps the neatness of the paws that set it: a young maker's things stand WONKY "
                    + "and a skilled one's FINE -- the seat it made as a youngster stays as it was made.");
            return p;
        }
        /// <summary>
        /// Lists the yard pieces of a home-owning buddy. homeStage comes from the caller and
        /// decides whether an empty yard is worth a section.
        /// </summary>
        public static HomeText.Part YardPart(Facts f, int homeStage)
        {
            if (f == null || !f.HasHome) return null;
            // The count comes first so the section can be dropped before a Part is built.
            int wear = 0;
            for (int i = 0; i < f.Things.Count; i++)
                if (f.Things[i] != null && CraftRecipes.IsThing(f.Things[i].Recipe) && CraftRecipes.IsYard(f.Things[i].Place)) wear++;
            // A bare yard is shown only from STAGE_WELL_BUILT (3) upward; with a lower stage and
            // no yard pieces the result is null.
            if (wear == 0 && homeStage < STAGE_WELL_BUILT) return null;
            HomeText.Part p = new HomeText.Part { Title = "ITS YARD", Hue = HUE_YARD };
            for (int i = 0; i < f.Things.Count; i++)
            {
                Item t = f.Things[i];
                if (t != null && CraftRecipes.IsThing(t.Recipe) && CraftRecipes.IsYard(t.Place))
                    p.Row(Upper(ThingName(t.Recipe)), ThingLine(t, f.NameOf));
            }
            if (wear == 0)
                p.Prose("its yard is bare so far -- with its home finished it adds what it knows, one thing at a time: "
                    + "a porch with a seat under it, a stone path, a signpost, a wind chime, a lamp by the door, "
                    + "a garden bed and its fence, a bug hotel, a bird perch, a blossom feeder, a window box.");
            return p;
        }
        /// <summary>
        /// Builds the trinkets section: a tally of trinkets made and given, one row per valid
        /// trinket it holds with its look, place and origin, and then the ones made for the player.
        /// </summary>
        public static HomeText.Part TrinketsPart(Facts f)
        {
            if (f == null) return null;
            CraftReport r = f.R;
            // Returns null only when nothing was made, given or held, and in addition either this
            // is a sheet or nothing was made for the player.
            if (r.Trinkets == 0 && r.Given == 0 && f.Trinkets.Count == 0) if (f.Sheet || r.MadeForYou.Count == 0) return null;
            HomeText.Part p = new HomeText.Part { Title = "ITS TRINKETS", Hue = HUE_TRINKETS };
            if (!f.Sheet) if (r.Trinkets > 0 || r.Given > 0)
                    p.Row("MADE", HomeText.Many(r.Trinkets, "trinket", "trinkets")
                        + (r.Given > 0 ? " - " + r.Given + " given away" : " - every one kept"));
            for (int i = 0; i < f.Trinkets.Count; i++)
            {
                DecorItem x = f.Trinkets[i];
                if (x == null || !TrinketDesign.Valid(x.Craft)) continue;
                // The placement phrase is added only when Form is 0 or more; Form -1 leaves it
                // out.
                p.Row(Upper(DesignName(x.Craft)), TrinketPhrase(x.Craft, x.Mats, x.Hue)
                    + (f.Form >= 0 ? " - " + HomeText.Place(f.Form, x.Slot) : "")
                    + " - " + TrinketWhose(x, f.Owner, f.NameOf));
            }
            // Walks MadeForYou backwards, so the last keepsake in the list is listed first. A Day
            // of 0 reads as its first day.
            if (!f.Sheet) for (int i = r.MadeForYou.Count - 1; i >= 0; i--)
                {
                    Keepsake z = r.MadeForYou[i];
                    if (z == null || !TrinketDesign.Valid(z.Craft)) continue;
                    p.Row("FOR YOU", TrinketPhrase(z.Craft, z.Mats, z.Hue) + " - made for you "
                        + (z.Day > 0 ? "on day " + z.Day : "on its first day"));
                }
            p.Prose("a trinket is two or three different treasures it loves, made into one thing of its own design and "
                + "colour -- no two alike. it keeps one on its shelves, takes one to a close friend, or makes one for you while your hand is near.");
            return p;
        }
        /// <summary>
        /// Builds the know-how section: a count of known recipes, one row per known recipe saying
        /// how it was learned, one row per half-learned recipe, the hands and climb gauges with
        /// their words, the teachers, and the current plan.
        /// </summary>
        public static HomeText.Part KnowPart(Facts f)
        {
            if (f == null || f.Sheet) return null;
            CraftReport r = f.R;
            HomeText.Part p = new HomeText.Part { Title = "ITS KNOW-HOW", Hue = HUE_KNOW };
            int n = 0;
            // Known is a bit mask by recipe id. Only learnable ids below RECIPE_COUNT are counted,
            // so the hearth bit never adds to n.
            for (int k = 0; k < RECIPE_COUNT; k++) if (Learnable(k) && (r.Known & (1 << k)) != 0) n++;
            p.Row("KNOWS", n == 0 ? "nothing to make yet"
                : HomeText.Many(n, "thing", "things") + " of the " + LearnableCount() + " a buddy can make");
            // The known rows and the learning rows follow the order of CraftRecipes.ALL rather
            // than id order.
            for (int k = 0; k < CraftRecipes.ALL.Length; k++)
            {
                int id = CraftRecipes.ALL[k].Id;
                if (!Learnable(id) || (r.Known & (1 << id)) == 0) continue;
                p.Row(Upper(ThingName(id)), HowWords(r, id, f.Log, f.NameOf));
            }
            for (int k = 0; k < CraftRecipes.ALL.Length; k++)
            {
                int id = CraftRecipes.ALL[k].Id;
                if (!Learnable(id) || (r.Known & (1 << id)) != 0) continue;
                // A recipe not yet known gets a learning row only if it has a positive glimpse
                // count within the Glimpse array.
                if (id >= r.Glimpse.Length || r.Glimpse[id] <= 0) continue;
                p.Row(Upper(ThingName(id)), LearningWords(r, id));
            }
            // Skill and Climb are on a 0..255 scale, so dividing by 255.0 gives the gauge fill;
            // the raw value is shown as its label.
            p.Gauge("HANDS", r.Skill / 255.0, r.Skill.ToString(CultureInfo.InvariantCulture));
            p.Prose(HandsWords(r.Skill));
            p.Gauge("CLIMB", r.Climb / 255.0, r.Climb.ToString(CultureInfo.InvariantCulture));
            p.Prose(ClimbWords(r.Climb));
            if (r.Teachers.Count > 0)
            {
                p.Row("LEARNED FROM", r.Teachers.Count == 1 ? "one buddy" : r.Teachers.Count + " buddies, in the order they first showed it");
                for (int k = 0; k < r.Teachers.Count; k++) p.Row("", TeacherLine(r.Teachers[k], f.NameOf));
            }
            if (r.PlanN > 0) p.Row("PLANNING", PlanWords(r));
            p.Prose(n == 0 && r.Teachers.Count == 0
                ? "it knows nothing to make yet. a buddy learns a thing four ways: it STUMBLES on an easy one with the "
                + "right stuff at hand, SEES one being made, STUDIES one someone left standing, or is TAUGHT by an older maker. "
                + "what it learns, it carries to any vale."
                : "a buddy learns a thing four ways: it STUMBLES on an easy one with the right stuff at hand, SEES one "
                + "being made, STUDIES one someone left standing, or is TAUGHT by an older maker. a hard thing needs what "
                + "comes before it -- and now and then a creative grown buddy is INSPIRED. what it knows goes with it to "
                + "any vale.");
            return p;
        }
        /// <summary>
        /// Adds one row for each life tally above zero and folds the slide, swing and kite counts
        /// into one PLAY row joined by " - ". Returns null when no tally is above zero.
        /// </summary>
        public static HomeText.Part LifePart(Facts f)
        {
            if (f == null || f.Sheet) return null;
            CraftReport r = f.R;
            HomeText.Part p = new HomeText.Part { Title = "LIFE IN THE CRAFT", Hue = HUE_LIFE };
            if (r.Made > 0) p.Row("MADE", HomeText.Many(r.Made, "thing", "things") + " finished");
            if (r.Studied > 0) p.Row("STUDIED", "turned over " + HomeText.Many(r.Studied, "thing", "things") + " others made");
            if (r.Taught > 0) p.Row("TAUGHT", "showed a young one how " + HomeText.Times(r.Taught));
            if (r.Helped > 0) p.Row("HELPED", "brought a piece to a friend's making " + HomeText.Times(r.Helped));
            if (r.Visited > 0) p.Row("HUNG OUT", "at friends' homes " + HomeText.Times(r.Visited));
            if (r.Watered > 0) p.Row("WATERED", "its garden in a dry spell " + HomeText.Times(r.Watered));
            var play = new List<string>(3);
            if (r.Slides > 0) play.Add("slid down a wet slope " + HomeText.Times(r.Slides));
            if (r.Swings > 0) play.Add("swung " + HomeText.Times(r.Swings));
            if (r.Kites > 0) play.Add("flew its kite " + HomeText.Times(r.Kites));
            if (play.Count > 0) p.Row("PLAY", string.Join(" - ", play.ToArray()));
            return p.Lines.Count > 0 ? p : null;
        }
        /// <summary>
        /// Shows each first whose bit is set in R.Firsts. Firsts with a matching log entry come
        /// first, newest time first and labelled "t &lt;time&gt;", using the logged note. The rest
        /// follow in table order with their plain wording.
        /// </summary>
        public static HomeText.Part FirstsPart(Facts f)
        {
            if (f == null || f.Sheet || f.R.Firsts == 0) return null;
            HomeText.Part p = new HomeText.Part { Title = "FIRSTS IN THE CRAFT", Hue = HUE_FIRSTS };
            var stamped = new List<KeyValuePair<long, int>>();
            var plain = new List<int>();
            // lines is indexed by position in FIRST_BITS, not by bit value, and that position also
            // selects FIRST_PRE, FIRST_POST and FIRST_PLAIN.
            var lines = new string[FIRST_BITS.Length];
            for (int b = 0; b < FIRST_BITS.Length; b++)
            {
                if ((f.R.Firsts & FIRST_BITS[b]) == 0) continue;
                LifeLogEntry e = FirstLine(f.Log, b);
                if (e != null) { stamped.Add(new KeyValuePair<long, int>(e.T, b)); lines[b] = Buddies.UI.Words.Shown(e.Note); }
                else { plain.Add(b); lines[b] = FIRST_PLAIN[b]; }
            }
            stamped.Sort(delegate(KeyValuePair<long, int> x, KeyValuePair<long, int> y)
            {
                // Sorts by time descending and breaks ties by table position ascending. For
                // example, table entry 0 at T=50 and entry 3 at T=120 list entry 3 first.
                return x.Key == y.Key ? x.Value.CompareTo(y.Value) : y.Key.CompareTo(x.Key);
            });
            for (int k = 0; k < stamped.Count; k++) p.Row("t " + stamped[k].Key, lines[stamped[k].Value]);
            for (int k = 0; k < plain.Count; k++) p.Row("", lines[plain[k]]);
            return p.Lines.Count > 0 ? p : null;
        }
        /// <summary>
        /// Finds the earliest log entry that records first number b, or null. FIRST_PRE[b] may hold
        /// several prefixes split by '|', each paired by position with a suffix from FIRST_POST[b].
        /// </summary>
        private static LifeLogEntry FirstLine(IList<LifeLogEntry> log, int b)
        {
            if (log == null) return null;
            string[] pre = FIRST_PRE[b].Split('|'), post = FIRST_POST[b] != null ? FIRST_POST[b].Split('|') : null;
            for (int i = 0; i < log.Count; i++)
            {
                LifeLogEntry e = log[i];
                if (e == null || e.Kind != "milestone" || e.Note == null) continue;
                for (int v = 0; v < pre.Length; v++)
                {
                    string pr = pre[v];
                    string suf = post != null && v < post.Length ? post[v] : null;
                    if (!e.Note.StartsWith(pr, StringComparison.Ordinal)) continue;
                    if (suf != null && !e.Note.EndsWith(suf, StringComparison.Ordinal)) continue;
                    // The "made its first " prefix also matches first-trinket notes, so notes for
                    // the first-made bit that begin with the trinket wording are skipped.
                    if (FIRST_BITS[b] == BIT_FIRST_MADE && e.Note.StartsWith("made its first trinket", StringComparison.Ordinal)) continue;
                    // A prefix with no trailing space and no suffix has to be the whole note. So
                    // "crossed the stream" matches only that exact note, while "set up camp "
                    // matches anything that follows it.
                    if (suf == null && !pr.EndsWith(" ", StringComparison.Ordinal) && e.Note.Length != pr.Length) continue;
                    return e;
                }
            }
            return null;
        }
/// <summary>
/// Returns the recipe spec's name, or "thing" when CraftRecipes.Of gives null.
/// </summary>
public static string ThingName(int recipe)
        {
            RecipeSpec s = CraftRecipes.Of(recipe);
            return s != null ? s.Name : "thing";
        }
        /// <summary>
        /// The hearth recipe is never counted or listed as something a buddy learns, even though it
        /// is a valid recipe.
        /// </summary>
        public static bool Learnable(int recipe) { return Recipe.Valid(recipe) && recipe != HEARTH; }
        /// <summary>
        /// Counts the learnable ids below RECIPE_COUNT; KnowPart uses it as the "of the N a buddy
        /// can make" total.
        /// </summary>
        public static int LearnableCount()
        {
            int n = 0;
            for (int k = 0; k < RECIPE_COUNT; k++) if (Learnable(k)) n++;
            return n;
        }
        /// <summary>
        /// Returns the DOES entry for the recipe id, and an empty string for an id outside the
        /// table.
        /// </summary>
        public static string Does(int recipe) { return recipe >= 0 && recipe < DOES.Length ? DOES[recipe] : ""; }
  /// <summary>
  /// A carried recipe wins over any place. Places 0..5 read from FURN_WHERE, yard places from
  /// YARD_WHERE shifted by PLACE_OUTSIDE, and any other place, negative ones included, reads "in
  /// the vale".
  /// </summary>
  public static string Where(int recipe, int place)
        {
            RecipeSpec s = CraftRecipes.Of(recipe);
            if (s != null && s.Cat == CAT_CARRIED) return "it carries it";
            if (place >= 0 && place < PLACE_OUTSIDE) return FURN_WHERE[place];
            if (CraftRecipes.IsYard(place)) return YARD_WHERE[place - PLACE_OUTSIDE];
            return "in the vale";
        }
        public static string NeatWord(int neat)
        {
            if (neat <= 0) return "not set";
            // Rescales the raw 40..255 range onto 0..255 with integer division. For example, neat
            // 120 gives 80*255/215 = 94, which is "neat", and neat 200 gives 189, which is "fine".
            // A neat from 1 to 39 goes negative and reads "wonky".
            int s = (neat - NEAT_LOW) * 255 / (NEAT_HIGH - NEAT_LOW);
            return s >= NEAT_NEAT ? (s >= NEAT_FINE ? "fine" : "neat") : "wonky";
        }
        /// <summary>
        /// Joins the build state, where the thing stands, what it is doing now (only for Live
        /// things), what it does and who made it, with " - " between the parts.
        /// </summary>
        public static string ThingLine(Item t, Func<string, string> nameOf)
        {
            // Stage 0 is only a plan, stage 1 is part-built and shows its part count, and stage 2
            // and up shows how neatly it was made.
            string state;
            if (t.Stage <= 0) state = "a plan in wire - nothing set yet";
            else if (t.Stage < 2) state = "being made - " + t.PartsSet + " of " + t.Parts + " parts";
            else state = NeatWord(t.Neat);
            string doing = t.Live ? NowWords(t) : "";
            return state + " - " + Where(t.Recipe, t.Place) + (doing.Length > 0 ? " - " + doing : "")
                + " - " + Does(t.Recipe) + " - " + Paws(t, nameOf);
        }
   /// <summary>
   /// Describes what a finished thing is doing now. The checks run in order, so a lit lantern reads
   /// "lit now" even when its occupied bit is set. An empty larder reads "empty now"; any other
   /// thing with no flag set gives an empty string.
   /// </summary>
   private static string NowWords(Item t)
        {
            if (t.Stage < 2) return "";
            if (t.Recipe == LANTERN && (t.State & BIT_LIT) != 0) return "lit now";
            if ((t.State & BIT_OCC) != 0) return "in its paws now";
            if (t.Recipe == FEEDER && (t.State & BIT_FULL) != 0) return "full now";
            if (t.Recipe == LARDER)
            {
                // Only the low 8 bits of Contents hold the larder's food count, so Contents 258
                // gives 2.
                int c = t.Contents & 255;
                return c > 0 ? "holds " + HomeText.Many(c, "wild food", "wild foods") + " of " + LARDER_MAX : "empty now";
            }
            return "";
        }
        /// <summary>
        /// Names the maker, or "its own paws" when Maker is empty. Named helpers are listed when
        /// there are any; otherwise HelperN is used as a bare count of friends.
        /// </summary>
        private static string Paws(Item t, Func<string, string> nameOf)
        {
            string who = string.IsNullOrEmpty(t.Maker) ? "its own paws" : "made by " + NameOr(t.Maker, nameOf, "a friend");
            if (t.Helpers.Count > 0)
            {
                var names = new List<string>(t.Helpers.Count);
                for (int k = 0; k < t.Helpers.Count; k++) names.Add(NameOr(t.Helpers[k], nameOf, "a friend"));
                return who + ", helped by " + And(names);
            }
            if (t.HelperN > 0) return who + ", helped by " + HomeText.Many(t.HelperN, "friend", "friends");
            return who;
        }
   /// <summary>
   /// A reason outside 1..SPOT.Length-1 gives the generic SPOT[0]. The plants reason adds the
   /// favourite plant family in plural form, but only when favFam is valid for FloraFam.NAMES and
   /// below FAM_COUNT.
   /// </summary>
   public static string SpotWords(int why, int favFam)
        {
            if (why <= 0 || why >= SPOT.Length) return SPOT[0];
            if (why == WHY_PLANTS && favFam >= 0 && favFam < FloraFam.NAMES.Length && favFam < FAM_COUNT)
                return SPOT[why] + ", the " + FamMany(FloraFam.NAMES[favFam]);
            return SPOT[why];
        }
        public static string SpotReason(int why)
        {
            // Gives an empty string for an invalid reason, so callers can test the result's
            // length.
            return why > 0 && why < SPOT_WHY.Length ? SPOT_WHY[why] + " -- the place it liked best of the ones it walked to" : "";
        }
        private static string FamMany(string n)
        {
            // Adds "es" after a final sh or ch and "s" after anything else, so "bush" becomes
            // "bushes".
            return n.EndsWith("sh", StringComparison.Ordinal) || n.EndsWith("ch", StringComparison.Ordinal) ? n + "es" : n + "s";
        }
        public static string DesignName(int design)
        {
            // An out-of-range design falls back to DESIGN[0], "trinket".
            return design >= 0 && design < DESIGN.Length ? DESIGN[design] : DESIGN[0];
        }
        /// <summary>
        /// Gives text such as "a &lt;hue&gt; &lt;design&gt; of &lt;materials&gt;", and leaves out
        /// the "of" part when no material slot is filled.
        /// </summary>
        public static string TrinketPhrase(int design, int mats, int hue)
        {
            string m = MatsWords(mats);
            return "a " + HomeText.HueWord(hue) + " " + DesignName(design) + (m.Length > 0 ? " of " + m : "");
        }
        /// <summary>
        /// Reads up to MAT_CHOICE material slots packed into mats, skips any slot whose kind is
        /// negative, and puts "a" or "an" before each name according to its first letter.
        /// </summary>
        public static string MatsWords(int mats)
        {
            var parts = new List<string>(MAT_CHOICE);
            for (int k = 0; k < MAT_CHOICE; k++)
            {
                int kind = Craft.MatKind(mats, k);
                if (kind < 0) continue;
                string n = HomeText.ItemName(kind, Craft.MatVar(mats, k));
                parts.Add((StartsVowel(n) ? "an " : "a ") + n);
            }
            return And(parts);
        }
        /// <summary>
        /// Says where a held trinket came from. It counts as made by the buddy when Maker is empty
        /// or equals the owner. For a gift, the giver is By when that string is 64 characters long,
        /// otherwise the maker when someone else made it, otherwise "a friend".
        /// </summary>
        private static string TrinketWhose(DecorItem x, string owner, Func<string, string> nameOf)
        {
            bool made = string.IsNullOrEmpty(x.Maker) || x.Maker == owner;
            int by = HomeText.ByKind(x.By);
            if (by == BY_GIVEN)
            {
                string giver = x.By != null && x.By.Length == 64 ? x.By : (made ? null : x.Maker);
                string n = NameOr(giver, nameOf, "a friend");
                return string.IsNullOrEmpty(x.Maker) ? "a gift from " + n
                    : giver != x.Maker ? "a gift from " + n + ", made by " + NameOr(x.Maker, nameOf, "a friend") : "a gift from " + n + ", who made it";
            }
            if (by == BY_MADE) return "from you";
            return made ? "its own, kept" : "made by " + NameOr(x.Maker, nameOf, "a friend");
        }
        public static string HowWords(CraftReport r, int k, IList<LifeLogEntry> log, Func<string, string> nameOf)
        {
            string name = ThingName(k);
            // An invented recipe is told apart from an inspired one only by the inspiration note
            // in the log.
            if ((r.Invented & (1 << k)) != 0)
            {
                if (!HasNote(log, "was inspired to make a " + name, null)) return "invented it -- its own idea";
                return "was inspired to make it -- nobody alive there knew it";
            }
            string from = null;
            // Credits the first teacher whose bit mask includes this recipe; with no such teacher
            // it reads as learned by watching.
            for (int i = 0; i < r.Teachers.Count; i++)
            {
                CraftTeacher t = r.Teachers[i];
                if (t != null && (t.Bits & (1 << k)) != 0) { from = NameOr(t.Seed, nameOf, "a buddy"); break; }
            }
            if (from == null) return "learned it by watching";
            string stem = "learned to make a " + name;
            // The log notes are checked in a fixed order, taught then studied then seen, and the
            // first one found decides the wording.
            if (HasNote(log, stem + " (taught)", null)) return "taught by " + from;
            if (HasNote(log, stem + " (studied)", null)) return "studied one " + from + " made";
            if (HasNote(log, stem + " (seen)", null)) return "watched " + from + " make one";
            return "learned it from " + from;
        }
        public static string LearningWords(CraftReport r, int k)
        {
            int g = k < r.Glimpse.Length ? r.Glimpse[k] : 0;
            // g*100/KNOW_AT capped at 100: a glimpse of 45 reads 45%, and 130 reads 100%.
            int pct = Math.Min(PCT_FULL, g * PCT_FULL / Math.Max(1, KNOW_AT));
            string s = "learning it - " + pct + "% of the way to knowing it";
            RecipeSpec sp = CraftRecipes.Of(k);
            // Any prerequisites still unknown are named. At 100% the wording says it has seen
            // enough but is still blocked by them.
            string miss = sp != null ? NeedsWords(sp.Needs & ~r.Known) : "";
            if (miss.Length > 0) s += (pct >= PCT_FULL ? " - it has seen enough, but must know " : " - it must know ") + miss + " first";
            return s;
        }
        /// <summary>
        /// Names every set bit below RECIPE_COUNT in ascending recipe id order, each as "the
        /// &lt;name&gt;", joined by And.
        /// </summary>
        public static string NeedsWords(int bits)
        {
            var names = new List<string>(2);
            for (int k = 0; k < RECIPE_COUNT; k++)
                if ((bits & (1 << k)) != 0) names.Add("the " + ThingName(k));
            return And(names);
        }
        public static string TeacherLine(CraftTeacher t, Func<string, string> nameOf)
        {
            if (t == null) return "";
            var taught = new List<string>();
            for (int k = 0; k < RECIPE_COUNT; k++)
                if ((t.Bits & (1 << k)) != 0) taught.Add("the " + ThingName(k));
            // A teacher with N of zero or less still reads as having shown it once.
            return NameOr(t.Seed, nameOf, "a buddy") + " - showed it " + HomeText.Times(Math.Max(1, t.N))
                + (taught.Count > 0 ? " - it learned " + And(taught) : " - nothing learned from it yet");
        }
        public static string HandsWords(int skill)
        {
            // Clamps the skill to 0..255 and maps it onto the raw neatness range, so NeatWord
            // gives the word a new piece would get. For example, skill 128 gives 40+107 = 147,
            // which NeatWord rescales to 126 and reads "neat".
            int v = skill < 0 ? 0 : skill > 255 ? 255 : skill;
            int s = NEAT_LOW + v * (NEAT_HIGH - NEAT_LOW) / 255;
            return "what it makes now comes out " + NeatWord(s) + ". one skill for building and making: every part it sets "
                + "teaches its hands, and every thing keeps the neatness it was made with.";
        }
        public static string ClimbWords(int climb)
        {
            int c = climb < 0 ? 0 : climb > 255 ? 255 : climb;
            // Splits 0..255 into quarters: 0–63 is band 0, 64–127 band 1, 128–191 band 2 and
            // 192–255 band 3.
            int q = c * 4 / 256;
            string band = q == 0 ? "a careful climber -- steep ground slows it right down"
                : q == 1 ? "getting surer on the slopes" : q == 2 ? "a steady climber" : "sure-footed on any slope";
            return band + ". a buddy gets better at climbing by climbing, and by watching another climb.";
        }
        /// <summary>
        /// Writes the goal, then each step as verb plus noun joined by " &gt; ", then the current
        /// step. Unknown verbs and nouns fall back to "do" and "it".
        /// </summary>
        public static string PlanWords(CraftReport r)
        {
            string goal = r.PlanGoal > 0 && r.PlanGoal < GOAL.Length ? GOAL[r.PlanGoal] : "a plan";
            var steps = new List<string>(r.PlanN);
            for (int k = 0; k < r.PlanN && k < r.PlanSteps.Length; k++)
            {
                int s = r.PlanSteps[k];
                int v = Plans.VerbOf(s), n = Plans.NounOf(s);
                string line = (v > 0 && v < VERB.Length ? VERB[v] : "do") + " " + (n > 0 && n < NOUN.Length ? NOUN[n] : "it");
                // A step aimed at a spot is written as a numbered spot instead, counting from 1,
                // so hunt steps read like "look over spot 2".
                if (n == NOUN_SPOT) line = (v > 0 && v < VERB.Length ? VERB[v] : "look over") + " spot " + (Plans.IndexOf(s) + 1);
                steps.Add(line);
            }
            // PlanStep is clamped into 0..PlanN-1 before it is shown as a 1-based step number.
            int at = Math.Max(0, Math.Min(r.PlanStep, Math.Max(0, r.PlanN - 1)));
            return goal + (steps.Count > 0 ? ": " + string.Join(" > ", steps.ToArray()) + " (step " + (at + 1) + " of " + steps.Count + ")" : "")
                + (r.PlanPaused ? " - paused for a need" : "");
        }
        public static string BridgeName(int form)
        {
            // Gives the BridgeForm name for the form id, or "bridge" when the id is outside that
            // table.
            return form >= 0 && form < BridgeForm.NAMES.Length ? BridgeForm.NAMES[form] : "bridge";
        }
        private static string Upper(string s) { return (s ?? "").ToUpperInvariant(); }
        private static bool StartsVowel(string s) { return !string.IsNullOrEmpty(s) && "aeiou".IndexOf(s[0]) >= 0; }
        /// <summary>
        /// Joins the list in the form "a, b and c" with no serial comma. A single item is returned
        /// as it is, and an empty or null list gives an empty string.
        /// </summary>
        public static string And(IList<string> items)
        {
            if (items == null || items.Count == 0) return "";
            if (items.Count == 1) return items[0];
            var all = new string[items.Count - 1];
            for (int k = 0; k < all.Length; k++) all[k] = items[k];
            return string.Join(", ", all) + " and " + items[items.Count - 1];
        }
        /// <summary>
        /// An empty seed gives the fallback, and the curator seed gives "YOU". Otherwise the name
        /// comes from nameOf, and the fallback is used when there is no lookup or the lookup
        /// returns null or empty.
        /// </summary>
        private static string NameOr(string seed, Func<string, string> nameOf, string or)
        {
            if (string.IsNullOrEmpty(seed)) return or;
            if (seed == CURATOR_SEED) return "YOU";
            string n = nameOf != null ? nameOf(seed) : null;
            return !string.IsNullOrEmpty(n) ? n : or;
        }
        /// <summary>
        /// Checks only milestone entries. A note matches if it is exactly equal to note, or, when
        /// post is given, if it starts with note and ends with post.
        /// </summary>
        private static bool HasNote(IList<LifeLogEntry> log, string note, string post)
        {
            if (log == null) return false;
            for (int i = 0; i < log.Count; i++)
            {
                LifeLogEntry e = log[i];
                if (e == null || e.Kind != "milestone" || e.Note == null) continue;
                if (string.Equals(e.Note, note, StringComparison.Ordinal)) return true;
                if (post != null && e.Note.StartsWith(note, StringComparison.Ordinal) && e.Note.EndsWith(post, StringComparison.Ordinal)) return true;
            }
            return false;
        }
        /// <summary>
        /// One Firsts bit per first. Position in this table is the display order for unstamped
        /// firsts and the tie-break for stamped ones. FIRST_PRE, FIRST_POST and FIRST_PLAIN are
        /// indexed by the same position, so all four tables must keep 24 aligned entries.
        /// </summary>
        private static readonly int[] FIRST_BITS =
        {
            1 << 6, 1 << 0, 1 << 5, 1 << 1, 1 << 17,
            1 << 4, 1 << 16, 1 << 2, 1 << 3, 1 << 21,
            1 << 15, 1 << 11, 1 << 19, 1 << 12,
            1 << 7, 1 << 14, 1 << 8, 1 << 9, 1 << 20, 1 << 10,
            1 << 13, 1 << 18, 1 << 22, 1 << 23
        };
        /// <summary>
        /// Log prefixes for each first; '|' separates alternative note openings. A trailing space
        /// means more text may follow the prefix.
        /// </summary>
        private static readonly string[] FIRST_PRE =
        {
            "chose where to live -- ", "invented the ", "learned to make a ", "made its first ", "studied a ",
            "showed a young one how to make a ", "helped a friend make a ", "made its first trinket -- a ",
            "gave its friend a |made a ", "was given a ", "hung out at a friend's home",
            "watered its garden in a dry spell", "harvested its own garden", "made its garden bed",
            "climbed a steep slope", "climbed a lookout and looked out over the vale", "slid down a wet slope", "swung on a swing",
            "pushed a friend on the swing", "flew its kite on a windy hill", "crossed the stream",
            "waded the shallows", "set up camp ", "warmed itself by the lava"
        };
        /// <summary>
        /// Suffixes that pair by position with the '|' alternatives in FIRST_PRE. Null means the
        /// note's ending is not checked.
        /// </summary>
        private static readonly string[] FIRST_POST =
        {
            null, null, null, null, null, null, null, null, " it made| for you", " by a friend", null,
            null, null, null, null, null, null, null, null, null, null, null, null, null
        };
        /// <summary>
        /// The wording used when no log entry can be found for a first.
        /// </summary>
        private static readonly string[] FIRST_PLAIN =
        {
            "chose where to live", "invented a thing", "learned to make a thing", "made its first thing", "studied a thing someone made",
            "showed a young one how", "helped a friend make a thing", "made its first trinket", "gave a trinket it made",
            "was given a trinket by a friend", "hung out at a friend's home",
            "watered its garden in a dry spell", "harvested its own garden", "made its garden bed",
            "climbed a steep slope", "climbed a lookout and looked out over the vale", "slid down a wet slope", "swung on a swing",
            "pushed a friend on the swing", "flew its kite on a windy hill", "crossed the stream", "waded the shallows", "set up its first camp", "warmed itself by the lava"
        };
        /// <summary>
        /// Camp state read by CampPart. Why and each Remembered entry are camp reason ids passed to
        /// Craft.CampWords, and Why starts at -1 until set.
        /// </summary>
        public sealed class CampFacts
        {
            public bool Has, Set, At;
            public int Why = -1, Camped;
            public readonly List<int> Remembered = new List<int>();
        }

        /// <summary>
        /// One made thing. Place defaults to -1 (no place) and Stage to 2 (finished). State holds
        /// the lit, full and occupied flags, and the low byte of Contents holds the larder's count.
        /// </summary>
        public sealed class Item
        {
            public int Recipe, Place = -1, Stage = 2, Neat, Variant, PartsSet, Parts;
            public readonly List<string> Helpers = new List<string>();
            public int HelperN, State, Contents;
            public string Maker;
            public bool Live;
        }
        /// <summary>
        /// Indexed by recipe id through Does; the 23 entries match RECIPE_COUNT.
        /// </summary>
        private static readonly string[] DOES =
   {
            "carries water to its plants in a dry spell",
            "it sits and rests on it, awake",
            "a dry way across the ford -- until a storm runs over them",
            "its larder: the wild food it harvests, kept for a hungry hour",
            "friends sit at it and share a meal from its larder",
            "lit at night while it is home and awake",
            "its garden bed: what it plants grows in richer soil",
            "posts round its bed, so nothing tramples its garden",
            "a home for the circuit beetles",
            "an awning over its door, with room for a seat beneath",
            "a box of blossoms under its window",
            "stones from its door: dry feet in the wet",
            "its floor made soft",
            "hung between two giant stems: it swings, and a friend pushes",
            "slides it faster down a wet slope",
            "flown from a hilltop on a windy day",
            "its glyph at its path: its home marked",
            "swings and glints in the wind at its eave",
            "a perch for the shard birds",
            "blossoms set out by day for the small fliers",
            "two or three treasures made into one",
            "the dry crossing when the stream runs high",
            "its home's crooked parts set again, neater"
        };
        /// <summary>
        /// Indexed directly by furniture places 0..5.
        /// </summary>
        private static readonly string[] FURN_WHERE =
        {
            "by the door", "toward the window", "at the table", "across the table", "under the hooks", "the middle of the room"
        };
        /// <summary>
        /// Indexed by yard place minus PLACE_OUTSIDE.
        /// </summary>
        private static readonly string[] YARD_WHERE =
        {
            "over its door", "on its porch", "from its door", "beside its path", "at its eave", "outside its door", "beside its home",
            "round its garden bed", "at the back of its home", "behind its home", "out in its yard", "under its window"
        };
        /// <summary>
        /// Indexed by spot reason. Entry 0 is the fallback wording for a reason that is missing or
        /// out of range.
        /// </summary>
        private static readonly string[] SPOT =
        {
            "a place of its own", "by the water", "under a giant canopy", "on a sunny rise",
            "in the quiet hollow", "beside a friend", "on the lookout hill", "near its favourite plants", "a level meadow"
        };
        /// <summary>
        /// Parallel to SPOT; entry 0 is empty because reason 0 never gets a why row.
        /// </summary>
        private static readonly string[] SPOT_WHY =
        {
            "", "it loves to live near water", "it wants a roof of leaves against the rain",
            "it likes the sun and keeps out of the cold", "it likes the quiet and few neighbours", "it wants its friends close by",
            "it likes to see far", "it likes food close to hand", "it likes level ground to build on"
        };
        private static readonly string[] DESIGN = { "trinket", "mobile", "charm", "garland", "pebble figure", "seed string", "leaf star", "shell bowl" };
        /// <summary>
        /// GOAL, VERB and NOUN leave index 0 blank. PlanWords treats 0 as unknown and uses its own
        /// fallback words.
        /// </summary>
        private static readonly string[] GOAL = { "", "looking for a place to live", "raising its home", "making a thing", "making something in its paws", "planting its bed",
            "watering its garden", "taking a gift to a friend", "helping a friend", "showing a young one how" };
        private static readonly string[] VERB = { "", "go to", "fetch", "look over", "choose", "make", "set", "plant", "water", "give", "sit with" };
        private static readonly string[] NOUN = { "", "a spot", "a stick", "a leaf", "a pebble", "a crystal", "a shell", "a feather", "a blossom", "a seed", "water", "its home", "its bed", "a friend", "it" };
        /// <summary>
        /// Everything the Part methods read about one buddy. Form -1 hides trinket placement, and
        /// FavFam -1 leaves out the plant family. SpotKnown false hides the home-place section, and
        /// Sheet drops the sections and rows that a sheet omits.
        /// </summary>
        public sealed class Facts
        {
            public bool HasHome;
            public int StageIdx;
            public CraftReport R = new CraftReport();
            public IList<LifeLogEntry> Log;
            public Func<string, string> NameOf;
            public string Owner;
            public HuntFacts Hunt;
            public bool Sheet;
            public CampFacts Camps;
            public bool Alive = true;
            public int FavFam = -1;
            public readonly List<Item> Things = new List<Item>();
            public readonly List<DecorItem> Trinkets = new List<DecorItem>();
            public int Form = -1;
            public bool SpotKnown = true;
        }
        /// <summary>
        /// State of a home hunt. Score and Why are parallel arrays over N spots and may be shorter
        /// than N, and At is the index of the spot being walked to.
        /// </summary>
        public sealed class HuntFacts
        {
            public int N, At;
            public bool FromLookout;
            public int[] Score = new int[0], Why = new int[0];
        }
    }
}
