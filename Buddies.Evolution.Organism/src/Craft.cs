/*
 * Runs the crafting layer of a shared vale: making things, hunting for a home, learning recipes,
 * gardening, camping, play and gifts. Step calls Round on every ninth tick; Round walks each
 * resident through hunt, learning, climbing, plan and camp upkeep, then ages things, empties
 * baskets, may place a bridge and rebuilds the exempt mask. Between rounds, per-sim behaviour
 * calls Approach, Act, Rest, Arrive and StepCarry; Approach either steers with Go or opens a timed
 * act with StartAct, which Act holds until ActEnd and then passes to Finish, which runs the
 * matching Finish method. Shared state is ValeShared.Craft (Things, Pending commands, counters)
 * plus each sim's CraftLife, and Touch bumps ThingsStamp when things change. Choices come from H
 * and HS, which hash the vale seed with round-based inputs, so they repeat for the same seed and
 * round; an exception in Step, EcoRound or RainEnded sets Disabled and reports through FaultCraft.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>Crafting, home-hunting, gardening, camping and play for the
    /// residents of a shared vale. Runs every ninth tick as one craft round.</summary>
    public static class Craft
    {
        /// <summary>
        /// Rounds a sim may go without getting more than GO_GAIN units closer to the same target
        /// before Go gives up on it; Go compares it against v.Round - L.GoSince.
        /// </summary>
        private const int GO_STUCK = 240;
        /// <summary>
        /// How many rounds a given-up target stays in the sim's skip zone; Go stores v.Round +
        /// GO_SKIP in L.SkipUntil.
        /// </summary>
        private const int GO_SKIP = 1200;
        /// <summary>
        /// Distance in units by which Go must beat its best distance so far before the step counts
        /// as progress and resets the stall timer.
        /// </summary>
        private const double GO_GAIN = 1d;
        /// <summary>
        /// Radius in units around L.SkipX/SkipY inside which Skipped treats any point as part of
        /// the given-up target.
        /// </summary>
        private const double GO_SKIP_U = 2d;

        /// <summary>
        /// Per-thread 64x64 mask buffer reused by Exempt; ThreadStatic gives each thread its own
        /// array, and it starts null on every thread, so Exempt allocates it on first use there.
        /// </summary>
        [ThreadStatic]
        private static byte[] _exempt;

        /// <summary>
        /// Blueprint key marking a structure as the vale's bridge; BridgeIndex, Exempt and
        /// TryBridge compare Structure.Bp against it.
        /// </summary>
        public const string BRIDGE_KEY = "bridge";
        /// <summary>
        /// Half-width in units of the strip Exempt marks along a finished bridge deck.
        /// </summary>
        public const double BRIDGE_DECK_U = 1d;
        /// <summary>
        /// Camp reason code for a lava-warmed spot. CampScore picks it outside the 1..8 taste
        /// terms, and CampWords maps it to its own phrase.
        /// </summary>
        public const int CAMP_LAVA = 9;
        /// <summary>
        /// Flat score bonus CampScore adds to a camp candidate that comes from a ground mark of
        /// kind 2.
        /// </summary>
        private const int CAMP_MARK = 4;
        /// <summary>
        /// Lengths in rounds of the watering, weeding and harvest acts that ApproachGarden opens
        /// through StartAct.
        /// </summary>
        private const int WATER_ROUNDS = 10;
        private const int WEED_ROUNDS = 8;
        private const int HARVEST_ROUNDS = 10;
        /// <summary>
        /// Hunger (Chem[16]) at or above which LarderRound spills one item from a basket as food
        /// for its maker, if the maker is inside the home that owns the basket.
        /// </summary>
        private const int LARDER_EAT = 120;
        /// <summary>
        /// Search radius in units for shallows when filling a cup to water a plant.
        /// </summary>
        private const double WATER_SEEK_U = 30d;
        /// <summary>
        /// Radius in units within which a dry plant, a weed or a ripe crop is worth walking to.
        /// </summary>
        private const double GARDEN_SEEK_U = 24d;
        /// <summary>
        /// Radius in units within which ApproachStudy looks for a made thing of a recipe the sim
        /// does not know.
        /// </summary>
        private const double STUDY_SEEK_U = 12d;
        /// <summary>
        /// Sentinel stored in CraftLife.CarryThing: the carried object is for rebuilding a home
        /// part, not for a Thing. It is negative, so ThingById never matches it, and it differs
        /// from the -1 that means nothing is being carried.
        /// </summary>
        internal const int CARRY_REBUILD = -2;
        private const int ABANDON_ROUNDS = 7200;

        /// <summary>
        /// Thread-static CraftLife that FreeNearFor sets for the length of one FreeNear call, so
        /// FreeNear can leave out objects in that sim's skip zone; it is null at all other times.
        /// </summary>
        [ThreadStatic]
        private static CraftLife _skipL;

        /// <summary>
        /// Wild wear a ford must reach before WayStones starts stepping stones there; TryBridge
        /// needs a higher wear of 160 for a bridge.
        /// </summary>
        private const int STONES_WEAR = 90;
        /// <summary>
        /// Length of the slide act, also copied into L.SlideUntil; Hold ends the slide sooner when
        /// SlideStep cannot move.
        /// </summary>
        private const int SLIDE_ROUNDS = 36;
        /// <summary>
        /// Lengths in rounds of the swing ride, the push, the kite flight, the lookout and the sit
        /// with a friend.
        /// </summary>
        private const int SWING_ROUNDS = 36;
        private const int PUSH_ROUNDS = 24;
        private const int FLY_ROUNDS = 48;
        private const int LOOK_ROUNDS = 24;
        private const int SIT_ROUNDS = 48;
        /// <summary>
        /// Cooldown in rounds after swinging, pushing, flying or looking out before Playful or
        /// ApproachLookout let the sim play again; a slide sets a shorter cooldown of 60.
        /// </summary>
        private const int PLAY_COOL = 240;
        /// <summary>
        /// Slide distance in units per Hold call along the fall line; SlideStep multiplies it by
        /// 1.6 when the sim owns a finished sled (recipe 14).
        /// </summary>
        private const double SLIDE_STEP = 0.55;
        /// <summary>
        /// Search radii in units for a slide start, a swing, and a rise or lookout; LOOK_SEEK_U
        /// serves both kite flying and ApproachLookout.
        /// </summary>
        private const double SLIDE_SEEK_U = 14d;
        private const double SWING_SEEK_U = 16d;
        private const double LOOK_SEEK_U = 25d;
        private const double HOST_SEEK_U = 30d;

        /// <summary>
        /// Public wrapper over ThingById: a null vale, missing craft state, negative id or unknown
        /// id all give null.
        /// </summary>
        public static Thing ThingByIdPublic(ValeShared v, int id)
        {
            return ThingById(v, id);
        }

        /// <summary>
        /// Index of the first structure whose blueprint key equals BRIDGE_KEY; -1 when there is
        /// none or the vale or its structure list is null.
        /// </summary>
        public static int BridgeIndex(ValeShared v)
        {
            if (v == null || v.Structures == null) return -1;
            for (int i = 0; i < v.Structures.Count; i++)
            {
                if (v.Structures[i].Bp == BRIDGE_KEY) return i;
            }
            return -1;
        }

        /// <summary>
        /// Tells whether the finished things of home h still match the saved record R, comparing
        /// entry by entry in Things-list order. It walks with the same filter FillThings uses (same
        /// home, stage 2 or more), so a record filled from an unchanged home matches. Any
        /// difference in recipe, place, neatness or helper count, or in the number of entries,
        /// gives false; Variant, Maker and Done are stored but not compared.
        /// </summary>
        internal static bool SameThings(ValeShared v, Dwelling h, HomeRec R)
        {
            CraftState cs = v.Craft;
            int matched = 0;
            if (cs != null)
            {
                for (int i = 0; i < cs.Things.Count; i++)
                {
                    Thing t = cs.Things[i];
                    // Unfinished things never enter a record, so they are skipped here as well.
                    if (t.Home != h.Id || t.Stage < 2) continue;
                    // A live finished thing beyond the recorded count means the home gained
                    // something; checking before indexing also keeps R.Things[matched] in range.
                    if (matched >= R.Things.Count) return false;
                    ThingRec rec = R.Things[matched];
                    if (rec.Recipe != t.Recipe || rec.Place != t.Place || rec.Neat != NeatOf(t) || rec.Helpers != t.Helpers.Count)
                        return false;
                    matched++;
                }
            }
            // Also fails when the record holds more entries than the home now has. FillThings
            // keeps at most 24 entries, so a home with more than 24 finished things never matches
            // its record.
            return matched == R.Things.Count;
        }

        /// <summary>
        /// Rebuilds R.Things from scratch from the home's finished things, in Things-list order,
        /// stopping at 24 entries. A null craft state leaves the record empty.
        /// </summary>
        internal static void FillThings(ValeShared v, Dwelling h, HomeRec R, string owner)
        {
            R.Things.Clear();
            CraftState cs = v.Craft;
            if (cs == null) return;
            for (int i = 0; i < cs.Things.Count && R.Things.Count < 24; i++)
            {
                Thing t = cs.Things[i];
                if (t.Home == h.Id && t.Stage >= 2)
                {
                    // Maker is stored as null when it is the owner, so only things made by someone
                    // else carry a seed; Variant comes from VariantOf and is fixed for a maker and
                    // recipe.
                    R.Things.Add(new ThingRec
                    {
                        Recipe = t.Recipe,
                        Place = t.Place,
                        Neat = NeatOf(t),
                        Variant = VariantOf(v, t),
                        Helpers = t.Helpers.Count,
                        Maker = t.Maker == owner ? null : t.Maker,
                        Done = t.Done
                    });
                }
            }
        }

        /// <summary>
        /// Deterministic 32-bit hash of a and b mixed with the vale's base seed; every choice in
        /// this class that must repeat for the same seed and inputs goes through it. The base is
        /// Rng.SeedInt over the vale seed (null read as an empty string), cached in CraftState on
        /// first use; with no craft state it is recomputed on every call.
        /// </summary>
        public static uint H(ValeShared v, uint a, uint b)
        {
            CraftState cs = v.Craft;
            uint seed;
            if (cs != null && cs.BaseSet)
            {
                seed = cs.Base;
            }
            else
            {
                seed = Rng.SeedInt(v.Seed ?? "", 40);
                if (cs != null)
                {
                    cs.Base = seed;
                    cs.BaseSet = true;
                }
            }
            // a is spread by a large odd multiplier before b is added, Fmix32 scrambles that sum,
            // and the result is XORed with the seed and a fixed constant and scrambled again, so
            // neighbouring inputs such as consecutive rounds give unrelated outputs.
            return Rng.Fmix32(seed ^ 2135587861u ^ Rng.Fmix32(a * 2654435761u + b));
        }

        /// <summary>
        /// The casts keep only the low 32 bits of each long, so very large values wrap before
        /// hashing.
        /// </summary>
        public static uint H(ValeShared v, long a, long b)
        {
            return H(v, (uint)a, (uint)b);
        }

        /// <summary>
        /// Per-sim form of H: XORs a with the FNV hash of the sim's genome seed, so two sims
        /// drawing on the same inputs get different values. Callers often pass a time bucket such
        /// as v.Round / 24 as a and a fixed salt as b, so the answer stays the same for a whole
        /// 24-round window; a test like HS(...) % 3 == 0 then opens about one window in three. A
        /// null sim or seed uses one fixed salt.
        /// </summary>
        internal static uint HS(ValeShared v, Sim sim, long a, long b)
        {
            uint salt = SeedFnv(sim != null ? sim.GenomeSeed : null);
            return H(v, (uint)a ^ salt, (uint)b);
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 code units: each char is XORed into the hash,
        /// which is then multiplied by the FNV prime with wrapping arithmetic. A null string
        /// returns the starting offset unchanged.
        /// </summary>
        internal static uint SeedFnv(string s)
        {
            uint hash = 2166136261u;
            if (s != null)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    hash ^= s[i];
                    hash *= 16777619u;
                }
            }
            return hash;
        }

        /// <summary>
        /// True once Ensure has created craft state for the vale.
        /// </summary>
        public static bool Has(ValeShared v)
        {
            return v != null && v.Craft != null;
        }

        /// <summary>
        /// True after Step, EcoRound or RainEnded caught an exception and disabled crafting;
        /// nothing in this class clears the flag.
        /// </summary>
        public static bool Faulted(ValeShared v)
        {
            return v != null && v.Craft != null && v.Craft.Disabled;
        }

        /// <summary>
        /// Returns the sim's craft life, creating and attaching an empty one on first use, so
        /// callers never see null from it.
        /// </summary>
        internal static CraftLife LifeOf(Sim sim)
        {
            return sim.Craft ?? (sim.Craft = new CraftLife());
        }

        /// <summary>
        /// Logs a one-time milestone: each bit of L.Firsts stands for one kind of first, and the
        /// note is logged only the first time that bit is passed. Bit 64, used when a home is
        /// chosen, logs once however many homes the sim later chooses.
        /// </summary>
        internal static void First(Sim sim, CraftLife L, int bit, string note)
        {
            if ((L.Firsts & bit) != 0) return;
            L.Firsts |= bit;
            WorldStep.LogLife(sim, "milestone", note);
        }

        /// <summary>
        /// Positions in this class are vale fractions in 0..1 and distances are in units, one
        /// fraction step being v.Span units; the code converts units back to fractions by dividing
        /// by v.Span.
        /// </summary>
        internal static double DistU(ValeShared v, double x0, double y0, double x1, double y1)
        {
            return World2D.DistU(v.Span, x0, y0, x1, y1);
        }

        /// <summary>
        /// A resident is up in this vale only when alive, placed in this very vale, not being
        /// carried, awake and not faulted; Round needs it for learning and climbing, TryBridge for
        /// choosing a builder.
        /// </summary>
        internal static bool Up(ValeShared v, Sim r)
        {
            return r != null && r.Alive && r.World != null && ReferenceEquals(r.World.Shared, v)
                && !r.World.Carried && !Mind.IsAsleep(r) && !v.IsFaulted(r);
        }

        /// <summary>
        /// Gate for Approach: craft state must exist and be enabled, the sim must be up, and it
        /// must not be in a play bout. The out parameters are set even when the result is false.
        /// </summary>
        private static bool Ready(Sim sim, out ValeShared v, out CraftState cs)
        {
            v = sim != null && sim.World != null ? sim.World.Shared : null;
            cs = v != null ? v.Craft : null;
            return cs != null && !cs.Disabled && Up(v, sim) && !World2DPlay.InBout(sim);
        }

        /// <summary>
        /// True when Chem[16], the value Approach reads as hunger, is at or above the given line.
        /// </summary>
        internal static bool Hungry(Sim s, double line)
        {
            return s.Chem[16] >= line;
        }

        /// <summary>
        /// Bumps ThingsStamp, the change counter readers get through ThingsStamp; code that adds,
        /// removes or visibly changes a thing calls this.
        /// </summary>
        internal static void Touch(CraftState cs)
        {
            cs.ThingsStamp++;
        }

        /// <summary>
        /// Turns the body toward (x, y), storing the unit heading and a left/right facing sign.
        /// When the target coincides with the body, World2D.Unit fails and the heading is left as
        /// it was.
        /// </summary>
        internal static void Face(World w0, double x, double y)
        {
            if (World2D.Unit(x - w0.X, y - w0.Y, out double ux, out double uy))
            {
                w0.Hx = ux;
                w0.Hy = uy;
                w0.Facing = ux >= 0d ? 1 : -1;
            }
        }

        /// <summary>
        /// Sets the shown activity without a timer: ActEnd of -1 keeps Act from treating it as a
        /// timed act. ActRound records when the label was set, which ApproachGive uses to time its
        /// wait at a door.
        /// </summary>
        internal static void Label(ValeShared v, CraftLife L, int act, int thing, int recipe, double x, double y)
        {
            L.Act = act;
            L.ActThing = thing;
            L.ActRecipe = recipe;
            L.ActX = x;
            L.ActY = y;
            L.ActRound = v.Round;
            L.ActEnd = -1L;
        }

        /// <summary>
        /// Opens a timed act that Act holds until v.Round reaches ActEnd and then hands to Finish;
        /// 36 rounds opened at round 1000 finishes at round 1036.
        /// </summary>
        internal static void StartAct(ValeShared v, CraftLife L, int act, int rounds, int thing, int recipe, double x, double y)
        {
            L.Act = act;
            L.ActThing = thing;
            L.ActRecipe = recipe;
            L.ActX = x;
            L.ActY = y;
            L.ActRound = v.Round;
            L.ActEnd = v.Round + rounds;
        }

        /// <summary>Steers toward a target; gives up and skips the target for a
        /// while when no progress has been made for too long.</summary>
        internal static bool Go(ValeShared v, Sim sim, CraftLife L, double tx, double ty, double sp)
        {
            // A target inside the current skip zone is refused at once, without steering, so the
            // caller falls through to other pursuits.
            if (Skipped(v, L, tx, ty)) return false;
            World w0 = sim.World;
            double dist = DistU(v, w0.X, w0.Y, tx, ty);
            // A new target, or one that moved more than 0.75 units, restarts tracking from the
            // present distance; GoX below zero means nothing is being tracked.
            if (L.GoX < 0d || DistU(v, L.GoX, L.GoY, tx, ty) > 0.75)
            {
                L.GoX = tx;
                L.GoY = ty;
                L.GoBest = dist;
                L.GoSince = v.Round;
            }
            else if (dist < L.GoBest - GO_GAIN)
            {
                // Progress counts only when the distance falls more than GO_GAIN below the best so
                // far: with GoBest 20, reaching 18.9 resets the timer but 19.5 does not.
                L.GoBest = dist;
                L.GoSince = v.Round;
            }
            else if (v.Round - L.GoSince > GO_STUCK)
            {
                // No progress for more than GO_STUCK rounds: the target becomes a skip zone for
                // GO_SKIP rounds, the tracker is cleared so the next call starts afresh, and false
                // tells the caller to give up.
                L.SkipX = tx;
                L.SkipY = ty;
                L.SkipUntil = v.Round + GO_SKIP;
                L.GoX = L.GoY = L.GoBest = -1d;
                L.GoSince = -1L;
                return false;
            }
            // Steering happens only after the stall checks pass, so a true result means the sim
            // was steered one step toward the target.
            World2DStep.SteerToward(sim, w0, tx, ty, sp);
            return true;
        }

        /// <summary>
        /// True while the skip window set by Go is open and the point lies within GO_SKIP_U units
        /// of the given-up target; a SkipUntil below zero means no skip zone was ever set.
        /// </summary>
        internal static bool Skipped(ValeShared v, CraftLife L, double x, double y)
        {
            return L.SkipUntil >= 0L && v.Round < L.SkipUntil && DistU(v, x, y, L.SkipX, L.SkipY) <= GO_SKIP_U;
        }

        /// <summary>
        /// Finds the n-th (from 0) finished thing of a recipe completed before asOf, in Things-list
        /// order, optionally only those with State bit 1 set, and returns its position. HostCount
        /// applies the same filter, so any n from 0 to HostCount - 1 succeeds; a negative n or no
        /// match returns false with (0, 0).
        /// </summary>
        internal static bool HostAt(ValeShared v, int recipe, int n, long asOf, bool lit, out double x, out double y)
        {
            x = y = 0d;
            CraftState cs = v.Craft;
            if (cs == null || n < 0) return false;
            int seen = 0;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Recipe == recipe && t.Stage >= 2 && t.Done >= 0L && t.Done < asOf)
                {
                    if (!lit || (t.State & 1) != 0)
                    {
                        if (seen++ == n)
                        {
                            x = t.X;
                            y = t.Y;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the things HostAt can reach, using the same recipe, completed-before-asOf and lit
        /// filters.
        /// </summary>
        internal static int HostCount(ValeShared v, int recipe, long asOf, bool lit)
        {
            CraftState cs = v.Craft;
            if (cs == null) return 0;
            int count = 0;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Recipe == recipe && t.Stage >= 2 && t.Done >= 0L && t.Done < asOf)
                {
                    if (!lit || (t.State & 1) != 0) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// First resident whose genome seed equals seed, or null; things, homes and teachers refer
        /// to sims by these seeds.
        /// </summary>
        internal static Sim ResidentOf(ValeShared v, string seed)
        {
            if (seed == null) return null;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r != null && r.GenomeSeed == seed) return r;
            }
            return null;
        }

        /// <summary>
        /// Public count of made things; 0 when there is no craft state.
        /// </summary>
        public static int ThingCount(ValeShared v)
        {
            if (v == null || v.Craft == null) return 0;
            return v.Craft.Things.Count;
        }

        /// <summary>
        /// Public change counter; 0 with no craft state. Comparing it between reads shows whether
        /// Things changed.
        /// </summary>
        public static int ThingsStamp(ValeShared v)
        {
            if (v == null || v.Craft == null) return 0;
            return v.Craft.ThingsStamp;
        }

        /// <summary>
        /// Linear search by id; negative ids, including CARRY_REBUILD and the -1 used for none,
        /// always give null.
        /// </summary>
        internal static Thing ThingById(ValeShared v, int id)
        {
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || id < 0) return null;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                if (cs.Things[i].Id == id) return cs.Things[i];
            }
            return null;
        }

        /// <summary>
        /// Same search as ThingById but returns the list position, or -1.
        /// </summary>
        internal static int ThingIndex(ValeShared v, int id)
        {
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || id < 0) return -1;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                if (cs.Things[i].Id == id) return i;
            }
            return -1;
        }

        /// <summary>
        /// First thing of any stage that a home has at the given place slot; ApproachMake uses it
        /// to keep one thing per place.
        /// </summary>
        internal static Thing ThingAtPlace(ValeShared v, int home, int place)
        {
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || home < 0 || place < 0) return null;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Home == home && t.Place == place) return t;
            }
            return null;
        }

        /// <summary>
        /// The maker's finished thing of a recipe at stage exactly 2 and of recipe category 3, the
        /// category FinishTinker makes; FinishTinker and ApproachTinker use it to keep one such
        /// thing per maker and recipe.
        /// </summary>
        internal static Thing CarriedOf(ValeShared v, string maker, int recipe)
        {
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || maker == null) return null;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Recipe == recipe && t.Maker == maker && t.Stage == 2 && CraftRecipes.Of(t.Recipe).Cat == 3)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// True when the home has a thing of the recipe at stage exactly 2.
        /// </summary>
        internal static bool HomeHas(ValeShared v, int home, int recipe)
        {
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || home < 0) return false;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Home == home && t.Recipe == recipe && t.Stage == 2) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a look variant from a hash of the maker's seed and the recipe, so every thing one
        /// maker builds of one recipe shows the same variant; recipes with one or no variant, and a
        /// null thing or vale, give 0.
        /// </summary>
        public static int VariantOf(ValeShared v, Thing t)
        {
            RecipeSpec spec = t != null ? CraftRecipes.Of(t.Recipe) : null;
            if (spec == null || spec.Variants <= 1 || v == null) return 0;
            return (int)(H(v, SeedFnv(t.Maker) ^ (uint)(t.Recipe * -2048144789), 31265u) % (uint)spec.Variants);
        }

        /// <summary>
        /// Neatness is the integer mean of the parts that are set, ignoring empty zero slots: parts
        /// 200, 100 and 0 give (200 + 100) / 2 = 150, and no parts set gives 0.
        /// </summary>
        public static int NeatOf(Thing t)
        {
            if (t == null || t.Part == null) return 0;
            int set = 0;
            int sum = 0;
            for (int i = 0; i < t.Part.Length; i++)
            {
                if (t.Part[i] != 0)
                {
                    set++;
                    sum += t.Part[i];
                }
            }
            return set != 0 ? sum / set : 0;
        }

        /// <summary>
        /// Copies the thing at list position i into a view, working out parts set, variant and
        /// neatness now; false with a default view when i is out of range.
        /// </summary>
        public static bool ThingAt(ValeShared v, int i, out ThingView tv)
        {
            tv = default(ThingView);
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || i < 0 || i >= cs.Things.Count) return false;
            Thing t = cs.Things[i];
            tv.Id = t.Id;
            tv.Index = i;
            tv.Recipe = t.Recipe;
            tv.Home = t.Home;
            tv.Place = t.Place;
            tv.Rot = t.Rot;
            tv.Stage = t.Stage;
            tv.Parts = t.Part.Length;
            tv.PartsSet = CraftRecipes.PartsSet(t.Part);
            tv.Hue = t.Hue;
            tv.Group = t.Group;
            tv.State = t.State;
            tv.Contents = t.Contents;
            tv.Variant = VariantOf(v, t);
            tv.Neat = NeatOf(t);
            tv.X = t.X;
            tv.Y = t.Y;
            tv.Maker = t.Maker;
            tv.Done = t.Done;
            return true;
        }

        /// <summary>
        /// Neatness byte of part p of the thing at position i; any out-of-range index gives 0, the
        /// same value an empty part holds.
        /// </summary>
        public static int PartOf(ValeShared v, int i, int p)
        {
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || i < 0 || i >= cs.Things.Count) return 0;
            Thing t = cs.Things[i];
            if (p < 0 || p >= t.Part.Length) return 0;
            return t.Part[p];
        }

        /// <summary>Packs up to three material kinds (5 bits each) and their
        /// variants (2 bits each) into one int.</summary>
        public static int PackMats(int k0, int k1, int k2, int v0, int v1, int v2)
        {
            // Each kind is stored plus one in its 5-bit field so that 0 marks an empty slot, and
            // kinds outside 0..19 leave the slot empty. PackMats(2, 14, -1, 1, 0, 0) = 3 | (15 <<
            // 5) | (1 << 15) = 33251.
            int mats = 0;
            if (k0 >= 0 && k0 < 20) mats |= k0 + 1;
            if (k1 >= 0 && k1 < 20) mats |= (k1 + 1) << 5;
            if (k2 >= 0 && k2 < 20) mats |= (k2 + 1) << 10;
            // Variants take two bits each at bits 15, 17 and 19, masked so larger values wrap into
            // 0..3.
            mats |= (v0 & 3) << 15;
            mats |= (v1 & 3) << 17;
            mats |= (v2 & 3) << 19;
            return mats;
        }

        /// <summary>
        /// Reads slot i (0..2) back as a kind, or -1 for an empty slot or a stored value above 20;
        /// MatKind(33251, 1) = ((33251 &gt;&gt; 5) &amp; 31) - 1 = 15 - 1 = 14.
        /// </summary>
        public static int MatKind(int mats, int i)
        {
            int kind = (mats >> (5 * i)) & 31;
            if (kind != 0 && kind <= 20) return kind - 1;
            return -1;
        }

        /// <summary>
        /// Two-bit variant of slot i, read from bit 15 + 2i.
        /// </summary>
        public static int MatVar(int mats, int i)
        {
            return (mats >> (15 + 2 * i)) & 3;
        }

        /// <summary>
        /// Number of filled material slots, 0 to 3.
        /// </summary>
        public static int MatCount(int mats)
        {
            int count = 0;
            for (int i = 0; i < 3; i++)
            {
                if (MatKind(mats, i) >= 0) count++;
            }
            return count;
        }

        /// <summary>
        /// Repacks mats keeping only treasure kinds, moved forward in their old order along with
        /// their variants: slots holding kinds 3, 14 and 2 become 14, 2 and empty, since 3 is not a
        /// treasure kind.
        /// </summary>
        internal static int SanMats(int mats)
        {
            int k0 = -1, k1 = -1, k2 = -1;
            int v0 = 0, v1 = 0, v2 = 0;
            int n = 0;
            for (int i = 0; i < 3; i++)
            {
                int kind = MatKind(mats, i);
                if (kind >= 0 && Treasure(kind))
                {
                    int var = MatVar(mats, i);
                    if (n == 0) { k0 = kind; v0 = var; }
                    else if (n == 1) { k1 = kind; v1 = var; }
                    else { k2 = kind; v2 = var; }
                    n++;
                }
            }
            return PackMats(k0, k1, k2, v0, v1, v2);
        }

        /// <summary>
        /// Creates craft state for a vale that has none, setting Born, the cached hash base and
        /// water from the ground, and returns true only then. For existing state that lacks water
        /// while ground exists, it fills the water, rebuilds the ground from its spec and returns
        /// false.
        /// </summary>
        public static bool Ensure(ValeShared v)
        {
            if (v == null) return false;
            if (v.Craft != null)
            {
                if (v.Ground != null && v.Craft.Water == null)
                {
                    v.Craft.Water = Ground.FoundWater(v);
                    Ground.Build(v, v.Ground.Spec);
                }
                return false;
            }
            v.Craft = new CraftState { Born = v.Tick };
            v.Craft.Base = Rng.SeedInt(v.Seed ?? "", 40);
            v.Craft.BaseSet = true;
            if (v.Ground != null) v.Craft.Water = Ground.FoundWater(v);
            return true;
        }

        /// <summary>
        /// Per-tick entry: a craft round runs on ticks 2, 11, 20 and so on (Tick % 9 == 2). An
        /// exception disables crafting for the vale and is reported through FaultCraft, so later
        /// ticks return at the Disabled check instead of failing again.
        /// </summary>
        public static void Step(ValeShared v)
        {
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || cs.Disabled) return;
            try
            {
                if (v.Tick % 9L == 2L) Round(v, cs);
            }
            catch (Exception ex)
            {
                cs.Disabled = true;
                v.FaultCraft(ex);
            }
        }

        /// <summary>
        /// One craft round. round is Tick / 9, so tick 20 gives round 2; it feeds the hunt,
        /// learning and climbing hashes and the bridge timing.
        /// </summary>
        private static void Round(ValeShared v, CraftState cs)
        {
            long round = v.Tick / 9L;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                // Residents that are dead, elsewhere or faulted are skipped. Hunt, plan and camp
                // upkeep still run for a sleeping or carried resident, while learning and climbing
                // need it to be up.
                if (r == null || !r.Alive || r.World == null || !ReferenceEquals(r.World.Shared, v) || v.IsFaulted(r)) continue;
                CraftLife L = r.Craft;
                if (L != null && L.Hunt != null) HuntRound(v, r, L, round);
                if (Up(v, r))
                {
                    LearnRound(v, r, round);
                    ClimbRound(v, r, round);
                }
                if (L != null && L.Plan != null) PlanRound(v, r, L);
                if (L != null && L.CampX >= 0d) CampRound(v, r, L);
                // A held tool whose thing has been removed is let go, so Holding never names a
                // missing id in later steps.
                if (L != null && L.Holding >= 0 && ThingById(v, L.Holding) == null)
                {
                    L.Holding = -1;
                    L.CupFull = false;
                }
            }
            // World steps run after all residents: stale things are removed and lit states
            // updated, baskets feed hungry owners, a bridge may be placed, and the exempt mask is
            // rebuilt from the current stones and bridges.
            ThingsRound(v, cs, round);
            LarderRound(v, cs);
            TryBridge(v, cs, round);
            Exempt(v, cs);
        }

        /// <summary>
        /// Keeps the sim's plan in step with the world each round. A plan pauses while the sim
        /// sleeps or its hunger reaches PlanLine for the goal, and act 38 is labelled when the
        /// pause begins. Plans whose backing state has gone are cleared: goal 3 with its target
        /// thing removed, goal 7 with no gift, goal 1 with no hunt, goal 10 with no camp.
        /// </summary>
        private static void PlanRound(ValeShared v, Sim r, CraftLife L)
        {
            Plan plan = L.Plan;
            double line = PlanLine(plan.Goal);
            bool pause = Mind.IsAsleep(r) || r.Chem[16] >= line;
            if (pause != plan.Paused)
            {
                plan.Paused = pause;
                if (pause) Label(v, L, 38, L.ActThing, L.ActRecipe, r.World.X, r.World.Y);
            }
            if (plan.Goal == 3 && plan.Target >= 0 && ThingById(v, plan.Target) == null)
            {
                Plans.Clear(L);
                return;
            }
            if (plan.Goal == 7 && L.Gift == null)
            {
                Plans.Clear(L);
                return;
            }
            if (plan.Goal == 1 && L.Hunt == null)
            {
                Plans.Clear(L);
                return;
            }
            if (plan.Goal == 10 && L.CampX < 0d)
            {
                Plans.Clear(L);
                return;
            }
            // A goal-6 plan with nothing held expires after 2880 rounds; the else below covers
            // every other plan, including a goal-6 plan that holds its tool, with an 8640-round
            // limit.
            if (plan.Goal == 6 && L.Holding < 0)
            {
                if (v.Round - plan.Since > 2880L)
                {
                    Plans.Clear(L);
                    return;
                }
            }
            else if (v.Round - plan.Since > 8640L)
            {
                Plans.Clear(L);
            }
        }

        /// <summary>
        /// Hunger at which a plan of each goal pauses: goals 2 and 3 hold out to 150, goals 1, 5
        /// and 6 to 140, a camp plan (goal 10) pauses soonest at 110, and others at 130.
        /// </summary>
        internal static double PlanLine(int goal)
        {
            switch (goal)
            {
                case 1:
                    return 140d;
                case 2:
                case 3:
                    return 150d;
                case 5:
                case 6:
                    return 140d;
                case 10:
                    return 110d;
                default:
                    return 130d;
            }
        }

        /// <summary>
        /// Per-step driver of a timed act; false when the sim holds no act this class owns. The act
        /// is aborted without reward if crafting is off, or the sim is carried, asleep, or at
        /// Chem[16] 190 or Chem[19] 110. Once v.Round reaches ActEnd the act is finished, and true
        /// is returned only if the finish opened a different owned act; before that Hold keeps the
        /// sim at it and true means it stays busy.
        /// </summary>
        public static bool Act(Sim sim, int action, double sp)
        {
            World w0 = sim.World;
            ValeShared v = w0 != null ? w0.Shared : null;
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null) return false;
            CraftLife L = sim.Craft;
            if (L == null || !CraftAct.Owned(L.Act)) return false;
            if (cs.Disabled || w0.Carried || sim.Chem[16] >= 190d || sim.Chem[19] >= 110d || Mind.IsAsleep(sim))
            {
                Abort(v, sim, L);
                return false;
            }
            if (v.Round >= L.ActEnd)
            {
                int was = L.Act;
                Finish(v, sim, L);
                // Finish clears L.Act before dispatching, so a changed owned act here can only
                // come from a finish method that started a new one.
                return CraftAct.Owned(L.Act) && L.Act != was;
            }
            Hold(v, sim, L, sp);
            return true;
        }

        /// <summary>
        /// The slide act moves the sim on each call and ends early when SlideStep cannot move;
        /// every other act just keeps the sim facing its act point.
        /// </summary>
        private static void Hold(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (L.Act == 8)
            {
                if (!SlideStep(v, sim, L)) Finish(v, sim, L);
                return;
            }
            Face(sim.World, L.ActX, L.ActY);
        }

        /// <summary>
        /// Drops the act without calling Finish, so no reward, counter or milestone follows.
        /// </summary>
        private static void Abort(ValeShared v, Sim sim, CraftLife L)
        {
            L.Act = 0;
            L.ActEnd = -1L;
        }

        /// <summary>
        /// Clears the act first so a finish method can start another, then dispatches by act code;
        /// codes 9 and 10 share FinishSwing and pass the code on, and unknown codes do nothing.
        /// </summary>
        private static void Finish(ValeShared v, Sim sim, CraftLife L)
        {
            int act = L.Act;
            L.Act = 0;
            L.ActEnd = -1L;
            switch (act)
            {
                case 1:
                    FinishMake(v, sim, L);
                    return;
                case 2:
                    FinishTinker(v, sim, L);
                    return;
                case 3:
                    FinishStudy(v, sim, L);
                    return;
                case 4:
                    FinishSurvey(v, sim, L);
                    return;
                case 5:
                    FinishWater(v, sim, L);
                    return;
                case 6:
                    FinishWeed(v, sim, L);
                    return;
                case 13:
                    FinishHarvest(v, sim, L);
                    return;
                case 7:
                    FinishSit(v, sim, L);
                    return;
                case 8:
                    FinishSlide(v, sim, L);
                    return;
                case 9:
                case 10:
                    FinishSwing(v, sim, L, act);
                    return;
                case 11:
                    FinishFly(v, sim, L);
                    return;
                case 12:
                    FinishLook(v, sim, L);
                    return;
                case 14:
                    FinishCamp(v, sim, L);
                    return;
                case 15:
                    FinishPack(v, sim, L);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Picks at most one craft pursuit for the sim this step, in priority order, and returns
        /// true when it is now busy with it. It refuses when not Ready or already carrying an
        /// object. Hunger (Chem[16]) shapes the order: at 150 or more nothing runs; hunting and
        /// gardening need hunger under 140; making is tried up to 150; from 130 the sim puts away
        /// any held tool and stops before giving, study, tinkering, play, visits, camping and
        /// lookouts.
        /// </summary>
        public static bool Approach(Sim sim, Target tgt, double sp)
        {
            // DiagApproach slot 0 counts every call, 1 and 2 the refusals, 6 the hunger stop, 13
            // nothing chosen, and the other slots each pursuit in the order tried.
            DiagApproach[0]++;
            if (!Ready(sim, out ValeShared v, out CraftState cs) || sim.Soc.CarryIdx >= 0)
            {
                DiagApproach[1]++;
                return false;
            }
            double hunger = sim.Chem[16];
            if (hunger >= 150d)
            {
                DiagApproach[2]++;
                return false;
            }
            CraftLife L = LifeOf(sim);
            // A hunt comes first so a homeless sim surveys spots before anything else; reaching
            // 140 hunger skips it for this step without ending it.
            if (hunger < 140d && L.Hunt != null && ApproachHunt(v, sim, L, sp))
            {
                DiagApproach[3]++;
                return true;
            }
            if (ApproachMake(v, sim, L, sp))
            {
                DiagApproach[4]++;
                return true;
            }
            if (hunger < 140d && ApproachGarden(v, sim, L, sp))
            {
                DiagApproach[5]++;
                return true;
            }
            // From 130 hunger the sim stops here; putting away clears the tool's in-hand bit and
            // frees Holding.
            if (hunger >= 130d)
            {
                if (L.Holding >= 0) PutAway(v, sim, L);
                DiagApproach[6]++;
                return false;
            }
            if (ApproachGive(v, sim, L, sp))
            {
                DiagApproach[7]++;
                return true;
            }
            if (ApproachStudy(v, sim, L, sp))
            {
                DiagApproach[8]++;
                return true;
            }
            if (ApproachTinker(v, sim, L, sp))
            {
                DiagApproach[9]++;
                return true;
            }
            if (ApproachPlay(v, sim, L, sp))
            {
                DiagApproach[10]++;
                return true;
            }
            if (ApproachHangOut(v, sim, L, sp))
            {
                DiagApproach[11]++;
                return true;
            }
            if (ApproachCamp(v, sim, L, sp))
            {
                DiagApproach[14]++;
                return true;
            }
            if (ApproachLookout(v, sim, L, sp))
            {
                DiagApproach[12]++;
                return true;
            }
            DiagApproach[13]++;
            return false;
        }

        /// <summary>
        /// Adds collision discs for made things to a foot layer. A fence (recipe 7) gets one
        /// 0.18-radius disc per set post; other things need a footprint radius, a finished stage
        /// and category 1 at their place. Each source id encodes the thing's list index as -4000 -
        /// i * 8, minus the post number masked to 0..7 for posts, which FootWhat reverses; only the
        /// first 400 things are added.
        /// </summary>
        internal static void FootDiscs(ValeShared v, FootLayer f)
        {
            CraftState cs = v.Craft;
            if (cs == null) return;
            for (int i = 0; i < cs.Things.Count && i < 400; i++)
            {
                Thing t = cs.Things[i];
                RecipeSpec spec = CraftRecipes.Of(t.Recipe);
                if (spec == null) continue;
                if (t.Recipe == 7)
                {
                    int posts = t.Part.Length;
                    for (int p = 0; p < posts; p++)
                    {
                        if (t.Part[p] != 0)
                        {
                            FencePost(v, t, p, posts, out double px, out double py);
                            // Post 9 of the thing at index 3 gets -4000 - 24 - 1 = -4025, and
                            // FootWhat gives (-4000 + 4025) / 8 = 3.
                            World2DFoot.AddDisc(f, px, py, 0.18, -4000 - i * 8 - (p & 7));
                        }
                    }
                }
                else if (spec.FootR > 0d && t.Stage >= 2 && CraftRecipes.CatAt(t.Recipe, t.Place) == 1)
                {
                    World2DFoot.AddDisc(f, t.X, t.Y, spec.FootR, -4000 - i * 8);
                }
            }
        }

        /// <summary>
        /// Places fence post p of n around the thing: posts spread over 10 of the 16 compass steps
        /// starting at Rot + 3, 2.2 units out. For n = 6, step = floor(p * 10 / 5 + 0.5) gives 0,
        /// 2, 4, 6, 8 and 10; a single post uses step 0.
        /// </summary>
        public static void FencePost(ValeShared v, Thing t, int p, int n, out double x, out double y)
        {
            int step = n <= 1 ? 0 : (int)Math.Floor(p * 10d / (n - 1) + 0.5);
            int dir = Hearth.Dir(t.Rot + 3 + step);
            double radius = 2.2 / v.Span;
            x = t.X + Hearth.DX16[dir] * radius;
            y = t.Y + Hearth.DY16[dir] * radius;
        }

        /// <summary>
        /// Names what a foot disc source belongs to by undoing the index encoding from FootDiscs;
        /// indices outside the list, and unknown recipes, get a generic phrase.
        /// </summary>
        internal static string FootWhat(ValeShared v, int src)
        {
            int index = (-4000 - src) / 8;
            CraftState cs = v.Craft;
            if (cs != null && index >= 0 && index < cs.Things.Count)
            {
                RecipeSpec spec = CraftRecipes.Of(cs.Things[index].Recipe);
                if (spec == null) return "a made thing";
                return "a " + spec.Name;
            }
            return "a made thing";
        }

        /// <summary>
        /// Rebuilds the exempt mask at once, outside the round, when craft state exists.
        /// </summary>
        internal static void ExemptNow(ValeShared v)
        {
            if (v != null && v.Craft != null) Exempt(v, v.Craft);
        }

        /// <summary>
        /// Builds a 64x64 cell mask marking strips along finished bridges and finished stepping
        /// stones (recipe 2) and hands it to Ground.SetExempt. Stones count unless their ford depth
        /// is 0.9 or more, and stones off every channel get depth 0 and count. The buffer is reused
        /// per thread and cleared first, so cells from removed stones or bridges do not linger.
        /// </summary>
        private static void Exempt(ValeShared v, CraftState cs)
        {
            if (v.Ground == null) return;
            const int cells = 64;
            byte[] mask = _exempt;
            if (mask == null || mask.Length != cells * cells)
            {
                _exempt = mask = new byte[cells * cells];
            }
            else
            {
                Array.Clear(mask, 0, mask.Length);
            }
            if (v.Structures != null)
            {
                for (int i = 0; i < v.Structures.Count; i++)
                {
                    Structure st = v.Structures[i];
                    if (st.Bp == BRIDGE_KEY && st.Stage >= 2)
                    {
                        BridgeEnds(v, st, out double ax, out double ay, out double bx, out double by);
                        MarkLine(v, mask, ax, ay, bx, by, BRIDGE_DECK_U);
                    }
                }
            }
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Recipe == 2 && t.Stage >= 2)
                {
                    int channel = Ground.ChannelOf(v, t.X, t.Y);
                    double depth = channel >= 0 ? Ground.FordDepth(v, channel) : 0d;
                    // Written as !(depth >= 0.9), so a NaN depth also marks the stones.
                    if (!(depth >= 0.9))
                    {
                        StonesEnds(v, t, out double ax, out double ay, out double bx, out double by);
                        MarkLine(v, mask, ax, ay, bx, by, 1d);
                    }
                }
            }
            Ground.SetExempt(v, mask);
        }

        /// <summary>
        /// Marks every mask cell whose centre lies within halfU plus half a cell of the segment
        /// a-b. Points are multiplied by span so the test runs in units; the cell box is widened by
        /// halfU and one cell each side, then clamped to the grid. For span 64 a cell is 1 unit,
        /// and halfU 1 gives a reach of 1.5 units.
        /// </summary>
        private static void MarkLine(ValeShared v, byte[] m, double ax, double ay, double bx, double by, double halfU)
        {
            const int cells = 64;
            double span = v.Span;
            double cellU = span / cells;
            double minX = Math.Min(ax, bx) - halfU / span - 1d / cells;
            double maxX = Math.Max(ax, bx) + halfU / span + 1d / cells;
            double minY = Math.Min(ay, by) - halfU / span - 1d / cells;
            double maxY = Math.Max(ay, by) + halfU / span + 1d / cells;
            int x0 = Math.Max(0, World2D.Idx(minX, cells));
            int x1 = Math.Min(cells - 1, World2D.Idx(maxX, cells));
            int y0 = Math.Max(0, World2D.Idx(minY, cells));
            int y1 = Math.Min(cells - 1, World2D.Idx(maxY, cells));
            double lineX = (bx - ax) * span;
            double lineY = (by - ay) * span;
            double lenSq = lineX * lineX + lineY * lineY;
            double reach = halfU + cellU * 0.5;
            for (int gy = y0; gy <= y1; gy++)
            {
                for (int gx = x0; gx <= x1; gx++)
                {
                    double px = ((gx + 0.5) / cells - ax) * span;
                    double py = ((gy + 0.5) / cells - ay) * span;
                    // The projection t is clamped to 0..1, giving the strip rounded ends; a
                    // zero-length segment takes t = 0 and the test becomes distance from a.
                    double t = lenSq > 0d ? (px * lineX + py * lineY) / lenSq : 0d;
                    if (t < 0d) t = 0d;
                    else if (t > 1d) t = 1d;
                    double dx = px - lineX * t;
                    double dy = py - lineY * t;
                    if (dx * dx + dy * dy <= reach * reach) m[gy * cells + gx] = 1;
                }
            }
        }

        /// <summary>
        /// Picks a bridge form 0..8 by weighted draw from the theme's row of FORM_W, seeded by the
        /// structure id and its first builder's seed, so one bridge always shows the same form; an
        /// out-of-range theme uses row 0. With row 0 (total 22), a draw of 9 subtracts 4, 4 and 4
        /// and goes negative at index 2.
        /// </summary>
        public static int BridgeFormOf(ValeShared v, Structure st)
        {
            if (v == null || st == null) return 0;
            string seed = st.By != null && st.By.Count > 0 ? st.By[0].Seed : null;
            int theme = v.Wilds != null ? v.Wilds.Theme : 0;
            int[] weights = FORM_W[theme < 0 || theme >= FORM_W.Length ? 0 : theme];
            int total = 0;
            for (int i = 0; i < weights.Length; i++) total += weights[i];
            int pick = (int)(H(v, (uint)(st.Id * 668265263), SeedFnv(seed)) % (uint)total);
            for (int i = 0; i < weights.Length; i++)
            {
                pick -= weights[i];
                if (pick < 0) return i;
            }
            return 0;
        }

        /// <summary>
        /// Deck ends lie half the bridge span either side of the centre along the direction of Rot,
        /// in vale fractions.
        /// </summary>
        public static void BridgeEnds(ValeShared v, Structure st, out double ax, out double ay, out double bx, out double by)
        {
            int dir = Hearth.Dir(st.Rot);
            double half = BridgeSpanOf(st) * 0.5 / v.Span;
            ax = st.X - Hearth.DX16[dir] * half;
            ay = st.Y - Hearth.DY16[dir] * half;
            bx = st.X + Hearth.DX16[dir] * half;
            by = st.Y + Hearth.DY16[dir] * half;
        }

        /// <summary>
        /// Bridge span in units: twice the blueprint radius plus 1.5, so the fallback radius 4.5
        /// gives 10.5 units.
        /// </summary>
        public static double BridgeSpanOf(Structure st)
        {
            BlueprintSpec spec = World2DBuild.Of(BRIDGE_KEY);
            return (spec != null ? spec.R : 4.5) * 2d + 1.5;
        }

        /// <summary>
        /// Stepping stone ends lie 3 units either side of the centre along Rot, a 6-unit line.
        /// </summary>
        public static void StonesEnds(ValeShared v, Thing t, out double ax, out double ay, out double bx, out double by)
        {
            int dir = Hearth.Dir(t.Rot);
            double half = 3d / v.Span;
            ax = t.X - Hearth.DX16[dir] * half;
            ay = t.Y - Hearth.DY16[dir] * half;
            bx = t.X + Hearth.DX16[dir] * half;
            by = t.Y + Hearth.DY16[dir] * half;
        }

        /// <summary>
        /// Places at most one bridge per vale. It runs only on rounds where round % 8 == 3, when
        /// channels exist, no bridge stands yet, fewer than 8 structures exist and there is room.
        /// The builder is the first up resident who knows recipe 21 and building. Channels are
        /// tried in order, and the first ford with wild wear of 160 or more and a usable site gets
        /// the bridge; Crossings counts it and the foot layer is rebuilt so the deck takes effect.
        /// </summary>
        private static void TryBridge(ValeShared v, CraftState cs, long round)
        {
            if (v.Ground == null || v.Structures == null || Ground.ChannelCount(v) == 0 || round % 8L != 3L) return;
            for (int i = 0; i < v.Structures.Count; i++)
            {
                if (v.Structures[i].Bp == BRIDGE_KEY) return;
            }
            if (v.Structures.Count >= 8 || World2DBuild.RoomFor(v) < 1) return;
            Sim builder = null;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (Up(v, r) && Knows(r, 21) && World2DBuild.KnowsBuilding(r))
                {
                    builder = r;
                    break;
                }
            }
            if (builder == null) return;
            for (int ch = 0; ch < Ground.ChannelCount(v); ch++)
            {
                if (Ground.FordPoint(v, ch, out double fx, out double fy) && v.Wilds != null && WearAt(v, fx, fy) >= 160
                    && BridgeSite(v, ch, fx, fy, out double sx, out double sy, out int rot)
                    && World2DBuild.AddBridge(v, sx, sy, rot, builder.GenomeSeed) >= 0)
                {
                    cs.Crossings++;
                    World2DFoot.Rebuild(v);
                    return;
                }
            }
        }

        /// <summary>
        /// Reads the wild-wear grid at a point on a 32x32 layout; a missing grid or an index
        /// outside it reads as 0.
        /// </summary>
        private static int WearAt(ValeShared v, double x, double y)
        {
            WildsState wilds = v.Wilds;
            if (wilds == null || wilds.Wear == null) return 0;
            const int cells = 32;
            int gx = World2D.Idx(x, cells);
            int index = World2D.Idx(y, cells) * cells + gx;
            if (index < 0 || index >= wilds.Wear.Length) return 0;
            return wilds.Wear[index];
        }

        /// <summary>
        /// Checks whether a bridge can cross channel c at the ford. Of the 16 compass directions it
        /// takes the one with the largest cross product against the channel's unit direction, which
        /// favours directions across the flow, and returns it as rot. The site fails when either
        /// deck end is in high water or on a closed grid cell.
        /// </summary>
        private static bool BridgeSite(ValeShared v, int c, double fx, double fy, out double sx, out double sy, out int rot)
        {
            sx = fx;
            sy = fy;
            rot = 0;
            if (!ChannelDir(v, c, fx, fy, out double dx, out double dy)) return false;
            int best = -1;
            double bestCross = -2d;
            for (int i = 0; i < 16; i++)
            {
                double cross = Hearth.DX16[i] * dy - Hearth.DY16[i] * dx;
                if (cross > bestCross)
                {
                    bestCross = cross;
                    best = i;
                }
            }
            rot = best;
            BlueprintSpec spec = World2DBuild.Of(BRIDGE_KEY);
            // The same span as BridgeSpanOf, halved and turned into a vale fraction.
            double half = ((spec != null ? spec.R : 4.5) * 2d + 1.5) * 0.5 / v.Span;
            double ax = fx - Hearth.DX16[rot] * half;
            double ay = fy - Hearth.DY16[rot] * half;
            double bx = fx + Hearth.DX16[rot] * half;
            double by = fy + Hearth.DY16[rot] * half;
            if (Ground.HighAt(v, ax, ay) || Ground.HighAt(v, bx, by)) return false;
            if (!World2D.IsOpen(v.Grid, ax, ay) || !World2D.IsOpen(v.Grid, bx, by)) return false;
            return true;
        }

        /// <summary>
        /// Direction of channel c near a point, taken from the segment whose midpoint is closest
        /// and normalised to unit length. Fewer than two points, or a zero-length nearest segment,
        /// returns false; the !(len &gt; 0) form also rejects NaN.
        /// </summary>
        private static bool ChannelDir(ValeShared v, int c, double x, double y, out double dx, out double dy)
        {
            dx = dy = 0d;
            int points = Ground.ChannelPts(v, c);
            if (points < 2) return false;
            double bestSq = double.MaxValue;
            for (int i = 0; i + 1 < points; i++)
            {
                Ground.ChannelAt(v, c, i, out double x0, out double y0, out _, out _, out _, out _);
                Ground.ChannelAt(v, c, i + 1, out double x1, out double y1, out _, out _, out _, out _);
                double mx = (x0 + x1) * 0.5 - x;
                double my = (y0 + y1) * 0.5 - y;
                double distSq = mx * mx + my * my;
                if (distSq < bestSq)
                {
                    bestSq = distSq;
                    dx = x1 - x0;
                    dy = y1 - y0;
                }
            }
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (!(len > 0d)) return false;
            dx = dx / len;
            dy = dy / len;
            return true;
        }

        /// <summary>
        /// True only once a camp is set up (CampUntil set by FinishCamp), not while the sim is
        /// still walking to a chosen spot.
        /// </summary>
        public static bool Camping(Sim sim)
        {
            CraftLife L = sim != null ? sim.Craft : null;
            return L != null && L.CampX >= 0d && L.CampUntil >= 0L;
        }

        /// <summary>
        /// Phrase for a camp reason: 1 to 8 are taste terms from CampScore and 9 is CAMP_LAVA.
        /// </summary>
        public static string CampWords(int why)
        {
            switch (why)
            {
                case 9:
                    return "by the lava";
                case 1:
                    return "by the water";
                case 2:
                    return "under the rock";
                case 3:
                    return "on a sunny rise";
                case 4:
                    return "somewhere quiet";
                case 6:
                    return "on the lookout";
                case 7:
                    return "near food";
                default:
                    return "out in the open";
            }
        }

        /// <summary>
        /// Runs a camp through its stages: CampX set with CampUntil below zero means walking to the
        /// spot, CampUntil set means camped until that round, and no CampX means a new camp may be
        /// chosen. All of it needs Ground.Frontier, and a paused plan stops an existing camp from
        /// moving on.
        /// </summary>
        private static bool ApproachCamp(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (!Ground.Frontier(v)) return false;
            World w0 = sim.World;
            if (L.CampX >= 0d)
            {
                if (L.Plan != null && L.Plan.Paused) return false;
                double dist = DistU(v, w0.X, w0.Y, L.CampX, L.CampY);
                if (L.CampUntil < 0L)
                {
                    // On arrival the spot is re-checked, without the fresh-only tests, since
                    // others may have taken or blocked it since it was chosen; a failed check
                    // drops the camp with a 900-round cooldown, otherwise a 36-round act 14 starts
                    // that ends in FinishCamp.
                    if (dist <= 1.2)
                    {
                        if (CampWhyNot(v, sim, L, L.CampX, L.CampY, false) != null)
                        {
                            DropCamp(v, L, 900);
                            return false;
                        }
                        StartAct(v, L, 14, 36, -1, -1, L.CampX, L.CampY);
                        return true;
                    }
                    // Go giving up also drops the camp, with the short cooldown.
                    if (!Go(v, sim, L, L.CampX, L.CampY, sp))
                    {
                        DropCamp(v, L, 900);
                        return false;
                    }
                    Label(v, L, 44, -1, -1, L.CampX, L.CampY);
                    return true;
                }
                // Camp time is over: within 4 units the sim packs up with a 24-round act 15 ending
                // in FinishPack; further off it walks back, and if it cannot get there the camp is
                // remembered and dropped with the longer 3600-round cooldown.
                if (v.Round >= L.CampUntil)
                {
                    if (dist <= 4d)
                    {
                        StartAct(v, L, 15, 24, -1, -1, L.CampX, L.CampY);
                        return true;
                    }
                    if (!Go(v, sim, L, L.CampX, L.CampY, sp))
                    {
                        Remember(L);
                        DropCamp(v, L, 3600);
                        return false;
                    }
                    Label(v, L, 44, -1, -1, L.CampX, L.CampY);
                    return true;
                }
                // While camped the sim walks back when more than 4 units away; close by it only
                // labels itself as resting and returns false so other behaviour can run.
                if (dist > 4d)
                {
                    if (!Go(v, sim, L, L.CampX, L.CampY, sp)) return false;
                    Label(v, L, 44, -1, -1, L.CampX, L.CampY);
                    return true;
                }
                Label(v, L, 45, -1, -1, L.CampX, L.CampY);
                return false;
            }
            // A new camp needs no plan of any kind, life stage 2 or more and the cooldown passed;
            // chemistry lines and a curiosity-or-shyness test follow.
            if (L.Plan != null || sim.LifeStageIdx < 2 || v.Round < L.CampCool) return false;
            float[] chem = sim.Chem;
            if (chem[16] >= 110d || chem[17] >= 120d || chem[19] >= 110d) return false;
            if (chem[22] < 80d && !Shy(sim)) return false;
            // Only about one 48-round window in three lets a sim try to choose a camp.
            if (HS(v, sim, v.Round / 48L, 51771L) % 3u != 0u) return false;
            // No usable spot: wait 900 rounds before trying again.
            if (!PickCamp(v, sim, L, out double cx, out double cy, out int why))
            {
                L.CampCool = v.Round + 900L;
                return false;
            }
            L.CampX = cx;
            L.CampY = cy;
            L.CampWhy = why;
            // CampSince and CampUntil stay -1 until FinishCamp, which is how the rest of the code
            // tells walking from camped.
            L.CampSince = -1L;
            L.CampUntil = -1L;
            // Steps are added only when Plans.Begin accepts the camp plan; without that plan,
            // CampRound drops the camp on the next round, as it does for any walk with no camp
            // plan.
            if (Plans.Begin(sim, L, 10, -1, v.Round))
            {
                Plans.Add(sim, L, Plans.Step(1, 1));
                Plans.Add(sim, L, Plans.Step(6, 12));
                Plans.Add(sim, L, Plans.Step(10, 1));
            }
            if (!Go(v, sim, L, cx, cy, sp))
            {
                DropCamp(v, L, 900);
                return false;
            }
            Label(v, L, 44, -1, -1, cx, cy);
            return true;
        }

        /// <summary>
        /// Turns the walk into a camp: stamps CampSince, keeps the camp for 2160 rounds, counts it
        /// and marks plan steps 1 and 6 done. It does nothing with no camp or one already set up,
        /// so a repeated finish cannot extend a camp.
        /// </summary>
        private static void FinishCamp(ValeShared v, Sim sim, CraftLife L)
        {
            if (L.CampX < 0d || L.CampUntil >= 0L) return;
            L.CampSince = v.Round;
            L.CampUntil = v.Round + 2160L;
            L.Camped++;
            if (Plans.Is(L, 10, -2))
            {
                Plans.Done(L, 1);
                Plans.Done(L, 6);
            }
            First(sim, L, 4194304, "set up camp " + CampWords(L.CampWhy));
            BiochemStep.FireStim(sim, 1, 18d, 0);
        }

        /// <summary>
        /// Packing up: the camp is remembered so later picks avoid it, dropped with a 3600-round
        /// cooldown, and a small stim fires.
        /// </summary>
        private static void FinishPack(ValeShared v, Sim sim, CraftLife L)
        {
            if (L.CampX < 0d) return;
            Remember(L);
            DropCamp(v, L, 3600);
            BiochemStep.FireStim(sim, 1, 8d, 0);
        }

        /// <summary>
        /// Keeps the last four camps that were actually set up (CampSince set); a camp only walked
        /// to is not stored. When full, entries 1..3 move to 0..2 and the new one goes in slot 3,
        /// so the oldest drops out; a negative reason is stored as 0.
        /// </summary>
        private static void Remember(CraftLife L)
        {
            if (L.CampX < 0d || L.CampSince < 0L) return;
            if (L.CampsN >= 4)
            {
                for (int i = 1; i < 4; i++)
                {
                    L.CampsX[i - 1] = L.CampsX[i];
                    L.CampsY[i - 1] = L.CampsY[i];
                    L.CampsWhy[i - 1] = L.CampsWhy[i];
                }
                L.CampsN = 3;
            }
            L.CampsX[L.CampsN] = L.CampX;
            L.CampsY[L.CampsN] = L.CampY;
            L.CampsWhy[L.CampsN] = L.CampWhy < 0 ? 0 : L.CampWhy;
            L.CampsN++;
        }

        /// <summary>
        /// Clears every camp field and sets the cooldown before another camp; the plan is cleared
        /// only when Plans.Is reports it as a camp plan, so an unrelated plan survives.
        /// </summary>
        private static void DropCamp(ValeShared v, CraftLife L, int cool)
        {
            L.CampX = L.CampY = -1d;
            L.CampSince = L.CampUntil = -1L;
            L.CampWhy = -1;
            L.CampCool = v.Round + cool;
            if (Plans.Is(L, 10, -2)) Plans.Clear(L);
        }

        /// <summary>
        /// Round-time camp upkeep. A camp kept more than 1440 rounds past CampUntil is packed up
        /// even if the sim never walked back. A sim still walking to a spot loses it once its camp
        /// plan is gone, for example after PlanRound timed the plan out.
        /// </summary>
        private static void CampRound(ValeShared v, Sim r, CraftLife L)
        {
            if (L.CampUntil >= 0L)
            {
                if (v.Round > L.CampUntil + 1440L)
                {
                    Remember(L);
                    DropCamp(v, L, 3600);
                }
                return;
            }
            if (!Plans.Is(L, 10, -2)) DropCamp(v, L, 900);
        }

        /// <summary>
        /// Why a spot cannot be a camp, or null if it can: within 0.02 of the vale edge, no
        /// footing, high water or a deck within 1 unit, inside a room, within 12 units of its own
        /// home, or within 6 units of another resident's camp. Fresh picks also reject spots within
        /// 8 units of the sim's remembered camps and spots in its skip zone.
        /// </summary>
        private static string CampWhyNot(ValeShared v, Sim sim, CraftLife L, double x, double y, bool fresh)
        {
            if (x < 0.02 || x > 0.98 || y < 0.02 || y > 0.98) return "edge";
            if (Ground.SolidAt(v, x, y) || !World2DFoot.OpenFor(v, x, y)) return "footing";
            if (Ground.HighNear(v, x, y, 1d)) return "high-water";
            if (Ground.DeckNear(v, x, y, 1d)) return "deck";
            if (v.Hearth != null && Hearth.InsideIndex(v, x, y) >= 0) return "room";
            Dwelling home = v.Hearth != null ? Hearth.HomeOfSim(sim) : null;
            if (home != null && DistU(v, x, y, home.X, home.Y) < 12d) return "home";
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim other = v.Residents[i];
                if (other != null && !ReferenceEquals(other, sim) && other.Craft != null && other.Craft.CampX >= 0d
                    && DistU(v, x, y, other.Craft.CampX, other.Craft.CampY) < 6d)
                    return "taken";
            }
            if (fresh)
            {
                for (int i = 0; i < L.CampsN; i++)
                {
                    if (DistU(v, x, y, L.CampsX[i], L.CampsY[i]) < 8d) return "again";
                }
                if (Skipped(v, L, x, y)) return "skipped";
            }
            return null;
        }

        /// <summary>
        /// Camp score: the taste-weighted place terms as in SpotScore but without term 5, with term
        /// 4 weighted 2 more in a crowded vale; why is the term with the largest part. A heated
        /// spot adds taste.W[3] times 4 (heat 0.5 or more) or times 2, unless the weather kind is
        /// 7, and a tie goes to lava. Mark spots add CAMP_MARK, and one point is lost per full 12
        /// units of distance, so 30 units costs 2.
        /// </summary>
        private static int CampScore(ValeShared v, Sim sim, double x, double y, double d, bool mark, out int why)
        {
            PlaceTaste taste = PlaceOf(sim);
            bool crowded = Crowded(v);
            int best = -1;
            int total = 0;
            why = 8;
            for (int term = 1; term < 9; term++)
            {
                if (term == 5) continue;
                int weight = taste.W[term];
                if (crowded && term == 4) weight += 2;
                int part = weight * Term(v, sim, x, y, term, false);
                total += part;
                if (part > best)
                {
                    best = part;
                    why = term;
                }
            }
            double heat = Ground.HeatAt(v, x, y);
            if (heat > 0d)
            {
                if (v.Wilds == null || Wilds.Now(v, v.Wilds).Kind != 7)
                {
                    int lava = taste.W[3] * (heat >= 0.5 ? 4 : 2);
                    total += lava;
                    if (lava >= best)
                    {
                        best = lava;
                        why = CAMP_LAVA;
                    }
                }
            }
            if (mark) total += CAMP_MARK;
            total -= (int)Math.Floor(d / 12d);
            return total;
        }

        /// <summary>
        /// Chooses a camp from three sources in turn: ground marks of kind 2 within 96 units, one
        /// warm spot within 48 units, and 12 hashed points 8 to 48 units away. The foot layer is
        /// rebuilt first so open-ground checks see current things; false when no candidate passes,
        /// which leaves why at -1.
        /// </summary>
        private static bool PickCamp(ValeShared v, Sim sim, CraftLife L, out double tx, out double ty, out int why)
        {
            tx = ty = 0d;
            why = -1;
            World w0 = sim.World;
            World2DFoot.Rebuild(v);
            ushort[] nav = World2DNav.FieldFrom(w0);
            int bestScore = int.MinValue;
            int marks = Ground.MarkCount(v);
            for (int i = 0; i < marks; i++)
            {
                if (Ground.MarkAt(v, i, out int kind, out double mx, out double my, out _) && kind == 2)
                {
                    double dist = DistU(v, w0.X, w0.Y, mx, my);
                    if (!(dist > 96d))
                        Consider(v, sim, L, nav, mx, my, dist, true, ref bestScore, ref tx, ref ty, ref why);
                }
            }
            if (Ground.WarmSpot(v, w0.X, w0.Y, 48d, out double wx, out double wy))
            {
                Consider(v, sim, L, nav, wx, wy, DistU(v, w0.X, w0.Y, wx, wy), false, ref bestScore, ref tx, ref ty, ref why);
            }
            for (int n = 0; n < 12; n++)
            {
                uint h1 = HS(v, sim, v.Round + n, 51824L);
                uint h2 = Rng.Fmix32(h1 ^ 1013904242u);
                int dir = (int)((h1 >> 8) % 16u);
                // (h2 >> 8) / 2^24 is a fraction in [0, 1), so reach runs from 8 to just under 48
                // units; a fraction of 0.5 gives 28 units.
                double reach = (8d + (h2 >> 8) / 16777216d * 40d) / v.Span;
                double px = World2D.ClampWall(w0.X + Hearth.DX16[dir] * reach);
                double py = World2D.ClampWall(w0.Y + Hearth.DY16[dir] * reach);
                Consider(v, sim, L, nav, px, py, DistU(v, w0.X, w0.Y, px, py), false, ref bestScore, ref tx, ref ty, ref why);
            }
            return why >= 0;
        }

        /// <summary>
        /// Scores a candidate only if it passes the fresh camp checks and, when a nav field exists,
        /// WayCells reports less than 65535 for it; only a strictly higher score replaces the best,
        /// so the earlier candidate wins ties.
        /// </summary>
        private static void Consider(ValeShared v, Sim sim, CraftLife L, ushort[] nav, double x, double y, double d, bool mark, ref int bestS, ref double tx, ref double ty, ref int why)
        {
            if (CampWhyNot(v, sim, L, x, y, true) != null) return;
            if (nav != null && World2DNav.WayCells(nav, x, y) >= 65535) return;
            int score = CampScore(v, sim, x, y, d, mark, out int reason);
            if (score <= bestS) return;
            bestS = score;
            tx = x;
            ty = y;
            why = reason;
        }

        /// <summary>
        /// Rest at a set-up camp within 40 units: the sim walks until within 0.9 units, then fires
        /// stim 6, labels itself as resting and returns false.
        /// </summary>
        internal static bool CampRest(ValeShared v, Sim sim, double sp)
        {
            CraftLife L = sim.Craft;
            if (L == null || L.CampX < 0d || L.CampUntil < 0L) return false;
            World w0 = sim.World;
            double dist = DistU(v, w0.X, w0.Y, L.CampX, L.CampY);
            if (dist > 40d) return false;
            if (dist > 0.9)
            {
                World2DStep.SteerToward(sim, w0, L.CampX, L.CampY, sp);
                Label(v, L, 44, -1, -1, L.CampX, L.CampY);
                return true;
            }
            BiochemStep.FireStim(sim, 6, 3d, 0);
            Label(v, L, 45, -1, -1, L.CampX, L.CampY);
            return false;
        }

        /// <summary>
        /// Extra warmth for a sim within 3.5 units of any living resident's set-up camp: 0.35 of
        /// the gap between its set point and the ambient temperature at its x plus t. A set point
        /// of 37 with ambient 20 gives 5.95; only the first camp found counts, and with none near
        /// it returns 0.
        /// </summary>
        internal static double CampWarmth(Sim sim, ValeShared v, double t)
        {
            World w0 = sim.World;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                CraftLife L = r != null ? r.Craft : null;
                if (L != null && L.CampX >= 0d && L.CampUntil >= 0L && r.Alive && !(DistU(v, w0.X, w0.Y, L.CampX, L.CampY) > 3.5))
                {
                    double ambient = WorldStep.AmbTempOf(w0.X) + t;
                    return 0.35 * (Immune.SetPoint(sim) - ambient);
                }
            }
            return 0d;
        }

        /// <summary>
        /// Records the one-time lava-warmth milestone.
        /// </summary>
        internal static void WarmedByLava(Sim sim)
        {
            CraftLife L = LifeOf(sim);
            First(sim, L, 8388608, "warmed itself by the lava");
        }

        /// <summary>
        /// These wrappers expose private helpers to other classes in the assembly without changing
        /// their behaviour.
        /// </summary>
        internal static Sim ResidentOfPublic(ValeShared v, string seed)
        {
            return ResidentOf(v, seed);
        }

        internal static Thing ThingAtPlacePublic(ValeShared v, int home, int place)
        {
            return ThingAtPlace(v, home, place);
        }

        internal static Thing CarriedOfPublic(ValeShared v, string maker, int recipe)
        {
            return CarriedOf(v, maker, recipe);
        }

        internal static void TouchPublic(CraftState cs)
        {
            Touch(cs);
        }

        /// <summary>
        /// Adds a thing for a home at a given place without any checks, taking hue and group from
        /// the owner or, with no owner, from the home owner's seed. Stage is left at its initial
        /// value and every part empty, and Touch is not called.
        /// </summary>
        internal static Thing DevThing(ValeShared v, Sim owner, Dwelling h, int recipe, int place, double x, double y, int rot)
        {
            CraftState cs = v.Craft;
            RecipeSpec spec = CraftRecipes.Of(recipe);
            Taste taste = owner != null ? Taste.Of(owner) : Taste.OfSeed(h.Owner);
            Nature nature = owner != null ? Nature.Of(owner) : Nature.OfSeed(h.Owner);
            Thing t = new Thing
            {
                Id = cs.NextId++,
                Recipe = recipe,
                Maker = h.Owner,
                Home = h.Id,
                Place = place,
                X = x,
                Y = y,
                Rot = rot & 15,
                Part = new byte[spec.Parts.Length],
                Born = v.Tick,
                Hue = taste.Hue,
                Group = nature.Group
            };
            cs.Things.Add(t);
            return t;
        }

        /// <summary>
        /// Seeds ready-made ways: a finished stepping-stone line at each ford that has a channel
        /// direction, turned across the channel, then at most one finished swing between the first
        /// pair of standing stem giants 3 to 6 units apart edge to edge. Nothing is added past 64
        /// things or when the first resident has no seed; returns how many were made, without
        /// calling Touch.
        /// </summary>
        internal static int DevWays(ValeShared v)
        {
            if (v.Ground == null) return 0;
            CraftState cs = v.Craft;
            int made = 0;
            string maker = v.Residents.Count > 0 && v.Residents[0] != null ? v.Residents[0].GenomeSeed : null;
            if (maker == null) return 0;
            for (int ch = 0; ch < Ground.ChannelCount(v) && cs.Things.Count < 64; ch++)
            {
                if (Ground.FordPoint(v, ch, out double fx, out double fy) && ChannelDir(v, ch, fx, fy, out double dx, out double dy))
                {
                    int rot = 0;
                    double bestCross = -2d;
                    for (int i = 0; i < 16; i++)
                    {
                        double cross = Hearth.DX16[i] * dy - Hearth.DY16[i] * dx;
                        if (cross > bestCross)
                        {
                            bestCross = cross;
                            rot = i;
                        }
                    }
                    Thing stones = new Thing
                    {
                        Id = cs.NextId++,
                        Recipe = 2,
                        Maker = maker,
                        Home = -1,
                        Place = -1,
                        X = fx,
                        Y = fy,
                        Rot = rot,
                        Part = new byte[5],
                        Born = v.Tick,
                        Stage = 2,
                        Done = v.Tick
                    };
                    for (int p = 0; p < 5; p++) stones.Part[p] = 200;
                    cs.Things.Add(stones);
                    made++;
                }
            }
            int giants = Ground.GiantCount(v);
            for (int q = 0; q < giants && cs.Things.Count < 64; q++)
            {
                // Giants that float or are not stem kinds are passed over as swing posts.
                if (!Ground.GiantAt(v, q, out GiantRead first) || first.Float || !GiantKind.Stem(first.Kind)) continue;
                for (int s = q + 1; s < giants; s++)
                {
                    if (!Ground.GiantAt(v, s, out GiantRead second) || second.Float || !GiantKind.Stem(second.Kind)) continue;
                    // The gap is the centre distance less both radii, so two trunks of radius 1
                    // with centres 6 units apart leave a gap of 4 and qualify.
                    double gap = DistU(v, first.X, first.Y, second.X, second.Y) - first.R - second.R;
                    if (gap >= 3d && gap <= 6d)
                    {
                        Thing swing = new Thing
                        {
                            Id = cs.NextId++,
                            Recipe = 13,
                            Maker = maker,
                            Home = -1,
                            Place = -1,
                            X = (first.X + second.X) * 0.5,
                            Y = (first.Y + second.Y) * 0.5,
                            Rot = 0,
                            Part = new byte[4],
                            Born = v.Tick,
                            Stage = 2,
                            Done = v.Tick
                        };
                        for (int p = 0; p < 4; p++) swing.Part[p] = 200;
                        cs.Things.Add(swing);
                        return made + 1;
                    }
                }
            }
            return made;
        }

        /// <summary>
        /// Places a ready-made trinket in home h: design 1 + hi % 7 picks a fixed set of material
        /// kinds and the hue follows the owner's taste. For hi 0 a copy also goes into the second
        /// home, when its owner is a resident and the home is at stage 3 or more; returns whether
        /// the owner's own copy was kept.
        /// </summary>
        internal static bool DevTrinket(ValeShared v, Sim owner, Dwelling h, int hi)
        {
            int design = 1 + hi % 7;
            int[] kinds = new int[][]
            {
                new int[] { 18, 17, -1 },
                new int[] { 19, 15, -1 },
                new int[] { 8, 14, 2 },
                new int[] { 15, 19, -1 },
                new int[] { 18, 2, -1 },
                new int[] { 14, 8, -1 },
                new int[] { 17, 15, 19 }
            }[design - 1];
            DecorItem item = new DecorItem
            {
                Kind = kinds[0],
                Hue = TrinketHue(v, owner),
                Tick = v.Tick,
                By = "",
                Craft = design,
                Mats = PackMats(kinds[0], kinds[1], kinds[2], 0, 0, 0),
                Maker = owner.GenomeSeed
            };
            bool kept = Keep(v, owner, h, item);
            if (hi == 0 && v.Hearth.Homes.Count > 1)
            {
                Dwelling other = v.Hearth.Homes[1];
                Sim otherOwner = ResidentOf(v, other.Owner);
                if (otherOwner != null && other.Stage >= 3)
                {
                    int at = Hearth.Choose(v, otherOwner, other, item.Kind, item.Hue, owner.GenomeSeed, out int slot, false);
                    if (at >= 0 && Hearth.PlaceAt(v, other, item.Kind, 0, item.Hue, owner.GenomeSeed, at, slot))
                    {
                        // The newly placed item is read as the last Decor entry, and the craft
                        // fields are copied onto it.
                        DecorItem placed = other.Decor[other.Decor.Count - 1];
                        placed.Craft = item.Craft;
                        placed.Mats = item.Mats;
                        placed.Maker = item.Maker;
                        Hearth.Touch(v, other);
                    }
                }
            }
            return kept;
        }

        /// <summary>
        /// Adds a bridge at the first ford with a usable site, ignoring wear and structure limits,
        /// credited to the first resident's seed.
        /// </summary>
        internal static bool DevBridge(ValeShared v)
        {
            string seed = v.Residents.Count > 0 && v.Residents[0] != null ? v.Residents[0].GenomeSeed : null;
            for (int ch = 0; ch < Ground.ChannelCount(v); ch++)
            {
                if (Ground.FordPoint(v, ch, out double fx, out double fy)
                    && BridgeSite(v, ch, fx, fy, out double sx, out double sy, out int rot)
                    && World2DBuild.AddBridge(v, sx, sy, rot, seed) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The home's first finished recipe-6 thing, or null when the sim has no home or there is
        /// no craft state.
        /// </summary>
        internal static Thing BedOf(ValeShared v, Sim sim)
        {
            CraftState cs = v != null ? v.Craft : null;
            Dwelling home = Hearth.HomeOfSim(sim);
            if (cs == null || home == null) return null;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Home == home.Id && t.Recipe == 6 && t.Stage >= 2) return t;
            }
            return null;
        }

        /// <summary>
        /// A spot near the bed: direction from the low 4 hash bits, distance 1.6 times 0.25 to 0.70
        /// units from the next 8 bits, drawn afresh each round; a byte of 255 gives 1.12 units.
        /// </summary>
        internal static bool BedSpot(ValeShared v, Sim sim, out double x, out double y)
        {
            x = y = 0d;
            Thing bed = BedOf(v, sim);
            if (bed == null) return false;
            uint h = HS(v, sim, v.Round, 48853L);
            int dir = (int)h & 15;
            double reach = 1.6 * (0.25 + 0.45 * ((h >> 4) & 255u) / 255d) / v.Span;
            x = World2D.ClampWall(bed.X + Hearth.DX16[dir] * reach);
            y = World2D.ClampWall(bed.Y + Hearth.DY16[dir] * reach);
            return true;
        }

        /// <summary>
        /// True when a fence (recipe 7) with at least four posts set stands within 2.2 units of the
        /// point.
        /// </summary>
        internal static bool InFencedBed(ValeShared v, double x, double y)
        {
            CraftState cs = v.Craft;
            if (cs == null) return false;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Recipe == 7 && CraftRecipes.PartsSet(t.Part) >= 4 && DistU(v, x, y, t.X, t.Y) <= 2.2) return true;
            }
            return false;
        }

        /// <summary>
        /// With a bed the sim tends any plant within 1.9 units of it; without one, only plants it
        /// planted itself.
        /// </summary>
        private static bool Tends(ValeShared v, Sim sim, Thing bed, Flora f)
        {
            if (bed != null) return DistU(v, f.X, f.Y, bed.X, bed.Y) <= 1.9000000000000001;
            return f.By == sim.GenomeSeed;
        }

        /// <summary>
        /// Garden chores for a sim with garden skill 120 and life stage 1 or more: watering a dry
        /// plant, then weeding by its bed, then harvesting ripe crops. It runs only with no plan or
        /// a garden plan (goal 6). Each chore needs its own hashed 24-round window, except that
        /// watering runs every step while a plan is active.
        /// </summary>
        private static bool ApproachGarden(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            WildsState wilds = v.Wilds;
            if (wilds == null || sim.Wilds == null || sim.Wilds.Garden < 120 || sim.LifeStageIdx < 1) return false;
            if (L.Plan != null && L.Plan.Goal != 6) return false;
            Thing bed = BedOf(v, sim);
            World w0 = sim.World;
            if (L.Plan != null || HS(v, sim, v.Round / 24L, 27262L) % 3u == 0u)
            {
                // Finds the nearest dry plant (Dry over 120, stage 1 to 4) the sim tends, within
                // GARDEN_SEEK_U.
                int dryIdx = -1;
                double dryDist = GARDEN_SEEK_U;
                for (int i = 0; i < wilds.Flora.Count; i++)
                {
                    Flora plant = wilds.Flora[i];
                    if (plant.Stage >= 1 && plant.Stage <= 4 && plant.Dry > 120 && Tends(v, sim, bed, plant))
                    {
                        double dist = DistU(v, w0.X, w0.Y, plant.X, plant.Y);
                        if (dist < dryDist)
                        {
                            dryDist = dist;
                            dryIdx = i;
                        }
                    }
                }
                // Watering needs recipe 0 known, the sim's finished recipe-0 thing and free hands;
                // TakeUp then puts that thing in hand.
                if (dryIdx >= 0 && Knows(sim, 0) && CarriedOf(v, sim.GenomeSeed, 0) != null && sim.Soc.CarryIdx < 0)
                {
                    if (!TakeUp(v, sim, L, 0)) return false;
                    if (L.Plan == null && Plans.Begin(sim, L, 6, wilds.Flora[dryIdx].Id, v.Round))
                    {
                        Plans.Add(sim, L, Plans.Step(2, 10));
                        Plans.Add(sim, L, Plans.Step(8, 12));
                    }
                    // Two legs: fill the cup at the nearest shallows, where coming within 1.2
                    // units marks it full, then walk to the plant and water it from within 1.6
                    // units.
                    if (!L.CupFull)
                    {
                        if (!Shallows(v, w0.X, w0.Y, WATER_SEEK_U, out double sx, out double sy)) return false;
                        if (DistU(v, w0.X, w0.Y, sx, sy) <= 1.2)
                        {
                            L.CupFull = true;
                            Plans.Done(L, 2);
                            Touch(v.Craft);
                            return true;
                        }
                        if (!Go(v, sim, L, sx, sy, sp)) return false;
                        Label(v, L, 40, L.Holding, 0, sx, sy);
                        return true;
                    }
                    Flora dry = wilds.Flora[dryIdx];
                    if (dryDist <= 1.6)
                    {
                        StartAct(v, L, 5, WATER_ROUNDS, L.Holding, dry.Id, dry.X, dry.Y);
                        return true;
                    }
                    if (!Go(v, sim, L, dry.X, dry.Y, sp)) return false;
                    Label(v, L, 40, L.Holding, dry.Id, dry.X, dry.Y);
                    return true;
                }
                // No plant to water, or no way to water it, ends the plan; only a garden plan can
                // be active here.
                if (L.Plan != null) Plans.Clear(L);
            }
            // Weeding and harvesting both need the bed.
            if (bed == null) return false;
            if (HS(v, sim, v.Round / 24L, 16109L) % 4u == 0u)
            {
                for (int i = 0; i < wilds.Flora.Count; i++)
                {
                    Flora weed = wilds.Flora[i];
                    // A weed is a stage-1 plant the sim did not plant, within 3.8 units of its bed
                    // and within 2.2 units of a plant it did plant.
                    if (weed.Stage == 1 && weed.By != sim.GenomeSeed && !(DistU(v, weed.X, weed.Y, bed.X, bed.Y) > 3.8000000000000003) && CropNear(v, wilds, sim, weed))
                    {
                        double dist = DistU(v, w0.X, w0.Y, weed.X, weed.Y);
                        if (dist <= 1.4)
                        {
                            StartAct(v, L, 6, WEED_ROUNDS, bed.Id, weed.Id, weed.X, weed.Y);
                            return true;
                        }
                        if (dist <= GARDEN_SEEK_U)
                        {
                            if (!Go(v, sim, L, weed.X, weed.Y, sp)) return false;
                            Label(v, L, 34, bed.Id, 6, weed.X, weed.Y);
                            return true;
                        }
                    }
                }
            }
            if (HS(v, sim, v.Round / 24L, 18991L) % 3u == 0u)
            {
                for (int i = 0; i < wilds.Flora.Count; i++)
                {
                    Flora crop = wilds.Flora[i];
                    // A crop is ready once at stage 4 with fruit time at least half of FruitEco
                    // for its family; harvesting starts within the plant's radius plus the body
                    // radius plus 0.8 units.
                    if (crop.Stage == 4 && crop.FruitT >= WildsTune.FruitEco(v, crop.Fam) / 2 && Tends(v, sim, bed, crop))
                    {
                        double dist = DistU(v, w0.X, w0.Y, crop.X, crop.Y);
                        if (dist <= Wilds.FloraR(crop) + World2DFoot.BuddyROf(v) + 0.8)
                        {
                            StartAct(v, L, 13, HARVEST_ROUNDS, bed.Id, crop.Id, crop.X, crop.Y);
                            return true;
                        }
                        if (dist <= GARDEN_SEEK_U)
                        {
                            if (!Go(v, sim, L, crop.X, crop.Y, sp)) return false;
                            Label(v, L, 34, bed.Id, 6, crop.X, crop.Y);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when another plant the sim planted grows within 2.2 units of the sprout.
        /// </summary>
        private static bool CropNear(ValeShared v, WildsState w, Sim sim, Flora sprout)
        {
            for (int i = 0; i < w.Flora.Count; i++)
            {
                Flora f = w.Flora[i];
                if (!ReferenceEquals(f, sprout) && f.By == sim.GenomeSeed && DistU(v, f.X, f.Y, sprout.X, sprout.Y) <= 2.2) return true;
            }
            return false;
        }

        /// <summary>
        /// Nearest standing spot at shallow water within maxU units. With ground, centres of the
        /// 64x64 cells in a box around the point are tested, leaving out the outer ring; a cell
        /// needs WetAt 1, no solid ground and open footing. Without ground it tries 16 points on
        /// the pond's edge, with the radii scaled by how full the pond is.
        /// </summary>
        internal static bool Shallows(ValeShared v, double x, double y, double maxU, out double sx, out double sy)
        {
            sx = sy = 0d;
            const int cells = 64;
            double best = maxU;
            bool found = false;
            if (v.Ground != null)
            {
                int x0 = Math.Max(1, World2D.Idx(x - maxU / v.Span, cells));
                int x1 = Math.Min(cells - 2, World2D.Idx(x + maxU / v.Span, cells));
                int y0 = Math.Max(1, World2D.Idx(y - maxU / v.Span, cells));
                int y1 = Math.Min(cells - 2, World2D.Idx(y + maxU / v.Span, cells));
                for (int gy = y0; gy <= y1; gy++)
                {
                    for (int gx = x0; gx <= x1; gx++)
                    {
                        double cx = (gx + 0.5) / cells;
                        double cy = (gy + 0.5) / cells;
                        if (Ground.WetAt(v, cx, cy) == 1 && !Ground.SolidAt(v, cx, cy) && World2DFoot.OpenFor(v, cx, cy))
                        {
                            double dist = DistU(v, x, y, cx, cy);
                            if (dist < best)
                            {
                                best = dist;
                                sx = cx;
                                sy = cy;
                                found = true;
                            }
                        }
                    }
                }
                return found;
            }
            PondState pond = v.Wilds != null ? v.Wilds.Pond : null;
            if (pond == null) return false;
            double frac = Wilds.WaterFrac(pond);
            double rx = pond.Rx * frac;
            double ry = pond.Ry * frac;
            for (int i = 0; i < 16; i++)
            {
                double px = pond.X + Hearth.DX16[i] * rx;
                double py = pond.Y + Hearth.DY16[i] * ry;
                if (World2DFoot.OpenFor(v, px, py))
                {
                    double dist = DistU(v, x, y, px, py);
                    if (dist < best)
                    {
                        best = dist;
                        sx = px;
                        sy = py;
                        found = true;
                    }
                }
            }
            return found;
        }

        private static Flora FloraById(WildsState w, int id)
        {
            for (int i = 0; i < w.Flora.Count; i++)
            {
                if (w.Flora[i].Id == id) return w.Flora[i];
            }
            return null;
        }

        /// <summary>
        /// Ends a watering act; ActRecipe holds the plant id, since ApproachGarden passed it in the
        /// recipe slot. The water is queued as a command that EcoRound applies, and with 16 already
        /// pending it is not queued, though the counts and rewards below still run. The cup
        /// empties, the plan ends and the tool is put away.
        /// </summary>
        private static void FinishWater(ValeShared v, Sim sim, CraftLife L)
        {
            WildsState wilds = v.Wilds;
            CraftState cs = v.Craft;
            if (wilds == null || !L.CupFull) return;
            Flora plant = FloraById(wilds, L.ActRecipe);
            if (plant == null) return;
            if (cs.Pending.Count < 16)
                cs.Pending.Add(new CraftCmd { Kind = 1, Flora = plant.Id, Amount = 200, By = sim.GenomeSeed });
            L.CupFull = false;
            L.Watered++;
            cs.Waterings++;
            First(sim, L, 2048, "watered its garden in a dry spell");
            BiochemStep.FireStim(sim, 1, 10d, 0);
            Plans.Clear(L);
            PutAway(v, sim, L);
        }

        /// <summary>
        /// Ends a weeding act by queueing a pull for EcoRound; a weed that grew past stage 1 during
        /// the act is left alone and nothing is counted.
        /// </summary>
        private static void FinishWeed(ValeShared v, Sim sim, CraftLife L)
        {
            WildsState wilds = v.Wilds;
            CraftState cs = v.Craft;
            if (wilds == null) return;
            Flora weed = FloraById(wilds, L.ActRecipe);
            if (weed == null || weed.Stage != 1) return;
            if (cs.Pending.Count < 16)
                cs.Pending.Add(new CraftCmd { Kind = 2, Flora = weed.Id, Amount = 10, By = sim.GenomeSeed });
            cs.Weedings++;
            BiochemStep.FireStim(sim, 1, 6d, 0);
        }

        /// <summary>
        /// Ends a harvest: HarvestShake yields a fruit object index or a negative value. If the
        /// home basket holds fewer than 3, hands are free and no tool is held, the sim picks the
        /// fruit up and aims its carry at the basket, so Arrive and FinishMake later store it.
        /// </summary>
        private static void FinishHarvest(ValeShared v, Sim sim, CraftLife L)
        {
            if (v.Wilds == null) return;
            int fruit = Wilds.HarvestShake(v, sim, L.ActRecipe);
            if (fruit < 0) return;
            v.Craft.Harvests++;
            First(sim, L, 524288, "harvested its own garden");
            BiochemStep.FireStim(sim, 1, 14d, 0);
            Thing basket = BasketOf(v, sim);
            if (basket != null && (basket.Contents & 255) < 3 && sim.Soc.CarryIdx < 0 && L.Holding < 0 && World2DCarry.PickUp(sim, fruit, 8, null))
            {
                L.CarryThing = basket.Id;
                Label(v, L, 34, basket.Id, 3, basket.X, basket.Y);
            }
        }

        /// <summary>
        /// The home's first finished basket (recipe 3), or null.
        /// </summary>
        private static Thing BasketOf(ValeShared v, Sim sim)
        {
            CraftState cs = v.Craft;
            Dwelling home = Hearth.HomeOfSim(sim);
            if (cs == null || home == null) return null;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Home == home.Id && t.Recipe == 3 && t.Stage >= 2) return t;
            }
            return null;
        }

        /// <summary>
        /// Puts the carried object into the basket if it is a wild ingestible kind and the basket
        /// holds fewer than 3. Contents keeps the count in the low byte and the last stored kind
        /// above it, so only one kind is remembered: storing kind 7 into 2 | (5 &lt;&lt; 8) gives 3
        /// | (7 &lt;&lt; 8).
        /// </summary>
        internal static bool Store(ValeShared v, Sim sim, Thing basket)
        {
            int carry = sim.Soc.CarryIdx;
            if (carry < 0 || carry >= v.Objects.Count) return false;
            WorldObject obj = v.Objects[carry];
            if (obj.Kind < 0 || obj.Kind >= Norvanor.KIND_INFO.Length || !Norvanor.KIND_INFO[obj.Kind].Ingestible || !Wilds.IsWild(v, carry)) return false;
            int count = basket.Contents & 255;
            if (count >= 3) return false;
            basket.Contents = (count + 1) | (obj.Kind << 8);
            UseCarried(v, sim);
            Touch(v.Craft);
            return true;
        }

        /// <summary>
        /// Ecology-time step. Queued garden commands are applied by flora id, raising water up to
        /// 255 and resetting dryness, or pulling a weed only if it is still at stage 1, and the
        /// queue is emptied even for plants that have gone. Finished beds enrich the soil around
        /// them, and when room allows, standing giants of kind 0 or 1 drop a wild object of kind 14
        /// or 8 on their own turn. Exceptions disable crafting as in Step.
        /// </summary>
        internal static void EcoRound(ValeShared v, WildsState w, WeatherNow now)
        {
            CraftState cs = v.Craft;
            if (cs == null || cs.Disabled) return;
            try
            {
                for (int i = 0; i < cs.Pending.Count; i++)
                {
                    CraftCmd cmd = cs.Pending[i];
                    int index = -1;
                    for (int f = 0; f < w.Flora.Count; f++)
                    {
                        if (w.Flora[f].Id == cmd.Flora)
                        {
                            index = f;
                            break;
                        }
                    }
                    if (index < 0) continue;
                    Flora plant = w.Flora[index];
                    if (cmd.Kind == 1)
                    {
                        plant.Water = Math.Min(255, plant.Water + cmd.Amount);
                        plant.Dry = 0;
                    }
                    else if (cmd.Kind == 2 && plant.Stage == 1)
                    {
                        Wilds.Pull(v, w, index);
                    }
                }
                cs.Pending.Clear();
                for (int i = 0; i < cs.Things.Count; i++)
                {
                    Thing t = cs.Things[i];
                    if (t.Recipe == 6 && t.Stage >= 2) Wilds.Enrich(v, w, t.X, t.Y, 2);
                }
                if (v.Ground != null && World2DBuild.RoomFor(v) >= 8)
                {
                    for (int i = 0; i < Ground.GiantCount(v); i++)
                    {
                        if (!Ground.GiantAt(v, i, out GiantRead giant) || giant.Float) continue;
                        if (giant.Kind != 0 && giant.Kind != 1) continue;
                        // (Eco + i * 17) % 90 == 0 gives each giant one turn every 90 eco steps,
                        // staggered by index: with Eco 73, giant 1 qualifies because 73 + 17 = 90.
                        if ((w.Eco + i * 17) % 90L != 0L) continue;
                        uint h = H(v, (uint)(i * 40503), (uint)w.Eco);
                        int dir = (int)h & 15;
                        // The drop lies the giant's radius plus 1.5 plus 0 to 3 units out, in a
                        // hashed compass direction.
                        double reach = (giant.R + 1.5 + ((h >> 4) & 3u)) / v.Span;
                        double px = World2D.ClampWall(giant.X + Hearth.DX16[dir] * reach);
                        double py = World2D.ClampWall(giant.Y + Hearth.DY16[dir] * reach);
                        if (World2DFoot.ThingFits(v, 14, -1, px, py))
                            Wilds.MakeWild(v, w, giant.Kind == 0 ? 14 : 8, px, py, 400);
                    }
                }
            }
            catch (Exception ex)
            {
                cs.Disabled = true;
                v.FaultCraft(ex);
            }
        }

        /// <summary>
        /// When rain ends, each giant of kind 3 has a hash-drawn one-in-two chance to place a wild
        /// kind-15 object just past its radius (taken as at least 2), if room remains and the spot
        /// fits. Exceptions disable crafting.
        /// </summary>
        internal static void RainEnded(ValeShared v, WildsState w)
        {
            CraftState cs = v.Craft;
            if (cs == null || cs.Disabled || v.Ground == null) return;
            try
            {
                for (int i = 0; i < Ground.GiantCount(v); i++)
                {
                    if (!Ground.GiantAt(v, i, out GiantRead giant) || giant.Kind != 3) continue;
                    uint h = H(v, (uint)(i * 34283), (uint)w.Eco);
                    if (h % 2u == 0u && World2DBuild.RoomFor(v) >= 8)
                    {
                        int dir = (int)((h >> 3) & 15u);
                        double reach = (Math.Max(giant.R, 2d) + 1d) / v.Span;
                        double px = World2D.ClampWall(giant.X + Hearth.DX16[dir] * reach);
                        double py = World2D.ClampWall(giant.Y + Hearth.DY16[dir] * reach);
                        if (World2DFoot.ThingFits(v, 15, -1, px, py)) Wilds.MakeWild(v, w, 15, px, py, -1);
                    }
                }
            }
            catch (Exception ex)
            {
                cs.Disabled = true;
                v.FaultCraft(ex);
            }
        }

        /// <summary>
        /// Larder: a basket with items feeds its maker when the maker is alive, at or above
        /// LARDER_EAT hunger and inside the home the basket belongs to. One stored item becomes a
        /// wild object at a free spot by the basket; the count drops by one and Contents resets to
        /// 0 when empty.
        /// </summary>
        private static void LarderRound(ValeShared v, CraftState cs)
        {
            WildsState wilds = v.Wilds;
            if (wilds == null) return;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing basket = cs.Things[i];
                if (basket.Recipe != 3 || (basket.Contents & 255) == 0) continue;
                Sim owner = ResidentOf(v, basket.Maker);
                if (owner == null || !owner.Alive || owner.Chem[16] < LARDER_EAT) continue;
                Dwelling home = Hearth.HomeOfSim(owner);
                if (home == null || home.Id != basket.Home || owner.World == null || !Hearth.Inside(v, home, owner.World.X, owner.World.Y)) continue;
                int kind = (basket.Contents >> 8) & 255;
                if (kind >= 0 && kind < Norvanor.KIND_INFO.Length && Norvanor.KIND_INFO[kind].Ingestible && World2DBuild.RoomFor(v) >= 1)
                {
                    double px = basket.X;
                    double py = basket.Y;
                    World2DFoot.ThingAt(v, kind, -1, ref px, ref py);
                    if (Wilds.MakeWild(v, wilds, kind, px, py, 400) >= 0)
                    {
                        int left = (basket.Contents & 255) - 1;
                        basket.Contents = left > 0 ? left | (kind << 8) : 0;
                        Touch(cs);
                    }
                }
            }
        }

        /// <summary>
        /// Builds and caches a sim's place-taste weights for terms 1 to 8 from its nature and hash
        /// bits of its seed, each capped at 4; index 0 stays unused. A null sim gets fresh default
        /// weights that are not cached.
        /// </summary>
        public static PlaceTaste PlaceOf(Sim sim)
        {
            if (sim == null) return new PlaceTaste();
            if (sim.PlaceCache != null) return sim.PlaceCache;
            PlaceTaste taste = new PlaceTaste();
            Nature nature = Nature.Of(sim);
            uint h = Rng.Fmix32(SeedFnv(sim.GenomeSeed) ^ 39454u);
            taste.W[1] = (nature.LovesStream ? 3 : 0) + (nature.LovesPond ? 2 : 0) + ((nature.Loves & 8) != 0 ? 1 : 0);
            taste.W[2] = (nature.Dislikes & 72) != 0 ? 3 : 1;
            taste.W[3] = (nature.Dislikes & 64) != 0 || (nature.Loves & 128) != 0 ? 3 : 1;
            taste.W[4] = nature.Personality == "DEFENSIVE" ? 3 : nature.Personality == "TACTICAL" ? 2 : 0;
            taste.W[5] = nature.Personality == "AGGRESSIVE" || nature.Personality == "BALANCED" ? 3 : 1;
            taste.W[6] = (int)(nature.Personality == "TACTICAL" ? 3u : (h >> 3) % 3u);
            taste.W[7] = (int)(nature.Cache == 1 ? 2u : 1u + (h >> 7) % 2u);
            taste.W[8] = (int)((h >> 11) % 3u);
            for (int i = 1; i < 9; i++)
            {
                if (taste.W[i] > 4) taste.W[i] = 4;
            }
            sim.PlaceCache = taste;
            return taste;
        }

        /// <summary>
        /// Home-spot score: the sum over terms 1 to 8 of weight times term value, with term 4
        /// weighted 2 more in a crowded vale, floored at 0. why is the term with the largest part,
        /// the first winning ties: weights 3 and 2 on term values 4 and 1 add 12 + 2 = 14, and why
        /// is the first of those terms.
        /// </summary>
        private static int SpotScore(ValeShared v, Sim sim, double x, double y, bool now, out int why)
        {
            PlaceTaste taste = PlaceOf(sim);
            int best = -1;
            int total = 0;
            why = 8;
            bool crowded = Crowded(v);
            for (int term = 1; term < 9; term++)
            {
                int weight = taste.W[term];
                if (crowded && term == 4) weight += 2;
                int part = weight * Term(v, sim, x, y, term, now);
                total += part;
                if (part > best)
                {
                    best = part;
                    why = term;
                }
            }
            return total >= 0 ? total : 0;
        }

        /// <summary>
        /// Value 0 to 4 of one place term at (x, y); now adds the live parts (current wet weather
        /// for shade, loose food for term 7) that surveys use and early scoring leaves out.
        /// </summary>
        private static int Term(ValeShared v, Sim sim, double x, double y, int term, bool now)
        {
            switch (term)
            {
                // Water within 10 units scores 4, within 16 scores 2.
                case 1:
                    if (WaterNear(v, x, y, 10d)) return 4;
                    if (WaterNear(v, x, y, 16d)) return 2;
                    return 0;
                // Canopy at or around the spot scores 3, or 4 in wet weather when now is set.
                case 2:
                    {
                        bool shade = v.Ground != null && (Ground.CanopyAt(v, x, y) || CanopyNear(v, x, y, 4d));
                        if (!shade) return 0;
                        bool wet = now && v.Wilds != null && Wilds.Now(v, v.Wilds).Wet > 0;
                        return wet ? 4 : 3;
                    }
                // Relative height above 1 scores 3, below -1 scores 0, else 1.
                case 3:
                    {
                        double rel = Ground.RelAt(v, x, y);
                        if (rel > 1d) return 3;
                        if (rel < -1d) return 0;
                        return 1;
                    }
                // Few homes nearby and low ground each add 2; a shy sim in a crowded vale counts
                // homes and bodies within 28 units instead of homes within 16.
                case 4:
                    {
                        if (Crowded(v) && Shy(sim))
                        {
                            int near = HomesNear(v, x, y, 28d) + BodiesNear(v, sim, x, y, 28d);
                            double low = Ground.RelAt(v, x, y);
                            return (near <= 1 ? 2 : 0) + (low < -0.5 ? 2 : 0);
                        }
                        int homes = HomesNear(v, x, y, 16d);
                        double rel = Ground.RelAt(v, x, y);
                        return (homes <= 1 ? 2 : 0) + (rel < -0.5 ? 2 : 0);
                    }
                // A friend's home within 16 units scores 4, otherwise the commons within 16 scores
                // 2, otherwise any home within 16 scores 1.
                case 5:
                    {
                        string friend = World2DKin.BestFriend(sim);
                        int score = 0;
                        if (friend != null && v.Hearth != null)
                        {
                            for (int i = 0; i < v.Hearth.Homes.Count; i++)
                            {
                                Dwelling home = v.Hearth.Homes[i];
                                if (!home.Memorial && home.Owner == friend && !(DistU(v, x, y, home.X, home.Y) > 16d)) score = 4;
                            }
                        }
                        if (score == 0)
                        {
                            if (v.Hearth != null && Hearth.CommonsGround(v, out double cx, out double cy) && DistU(v, x, y, cx, cy) <= 16d)
                                score = 2;
                            else if (HomesNear(v, x, y, 16d) > 0)
                                score = 1;
                        }
                        return score;
                    }
                // A lookout within 6 units scores 4; otherwise relative height above 2 scores 2.
                case 6:
                    if (v.Ground == null) return 0;
                    if (LookoutNear(v, x, y, 6d)) return 4;
                    return Ground.RelAt(v, x, y) > 2d ? 2 : 0;
                // The favourite plant family within 8 units gives 3, and when now is set a loose
                // edible object within 8 adds 1, so the most is 4.
                case 7:
                    {
                        int food = 0;
                        Nature nature = Nature.Of(sim);
                        if (v.Wilds != null)
                        {
                            for (int i = 0; i < v.Wilds.Flora.Count; i++)
                            {
                                Flora f = v.Wilds.Flora[i];
                                if (f.Fam == nature.FavFam && f.Stage >= 2 && DistU(v, x, y, f.X, f.Y) <= 8d)
                                {
                                    food = 3;
                                    break;
                                }
                            }
                        }
                        if (now && food < 4)
                        {
                            for (int i = 0; i < v.Objects.Count; i++)
                            {
                                WorldObject obj = v.Objects[i];
                                if (obj != null && obj.Present && !obj.Carried && obj.Kind >= 0 && obj.Kind < Norvanor.KIND_INFO.Length
                                    && Norvanor.KIND_INFO[obj.Kind].Ingestible && DistU(v, x, y, obj.X, obj.Y) <= 8d)
                                {
                                    food++;
                                    break;
                                }
                            }
                        }
                        return food;
                    }
                // Steepness under 0.1 scores 3 and under 0.25 scores 1; with no ground the spot is
                // taken as flat and scores 3.
                case 8:
                    {
                        if (v.Ground == null) return 3;
                        double steep = Ground.Steepness(v, x, y);
                        if (steep < 0.1) return 3;
                        if (steep < 0.25) return 1;
                        return 0;
                    }
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Samples 8 of the 16 compass points u units out.
        /// </summary>
        private static bool CanopyNear(ValeShared v, double x, double y, double u)
        {
            double reach = u / v.Span;
            for (int i = 0; i < 16; i += 2)
            {
                if (Ground.CanopyAt(v, x + Hearth.DX16[i] * reach, y + Hearth.DY16[i] * reach)) return true;
            }
            return false;
        }

        /// <summary>
        /// Tests the point itself, then 8 compass points at half of u and at u.
        /// </summary>
        private static bool LookoutNear(ValeShared v, double x, double y, double u)
        {
            if (Ground.Lookout(v, x, y)) return true;
            for (int ring = 1; ring <= 2; ring++)
            {
                double reach = u * ring / 2d / v.Span;
                for (int i = 0; i < 16; i += 2)
                {
                    if (Ground.Lookout(v, x + Hearth.DX16[i] * reach, y + Hearth.DY16[i] * reach)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts non-memorial homes within u units.
        /// </summary>
        private static int HomesNear(ValeShared v, double x, double y, double u)
        {
            int count = 0;
            if (v.Hearth != null)
            {
                for (int i = 0; i < v.Hearth.Homes.Count; i++)
                {
                    Dwelling home = v.Hearth.Homes[i];
                    if (!home.Memorial && DistU(v, x, y, home.X, home.Y) <= u) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts other living residents of this vale within u units of the point.
        /// </summary>
        private static int BodiesNear(ValeShared v, Sim self, double x, double y, double u)
        {
            int count = 0;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r != null && !ReferenceEquals(r, self) && r.Alive && r.World != null && ReferenceEquals(r.World.Shared, v)
                    && DistU(v, x, y, r.World.X, r.World.Y) <= u)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Crowded when more residents are present than Ground.Buddies allows; a limit of 0 or less
        /// never counts as crowded.
        /// </summary>
        public static bool Crowded(ValeShared v)
        {
            int room = Ground.Buddies(v);
            if (room <= 0) return false;
            int present = 0;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r != null && r.Alive && r.World != null && ReferenceEquals(r.World.Shared, v)) present++;
            }
            return present > room;
        }

        /// <summary>
        /// Shy sims are those with a quiet weight of 2 or more, which PlaceOf gives to DEFENSIVE
        /// (3) and TACTICAL (2) natures.
        /// </summary>
        public static bool Shy(Sim sim)
        {
            return PlaceOf(sim).W[4] >= 2;
        }

        /// <summary>
        /// Den score: the spot score plus taste.W[2] times the shade shortfall (4 minus the shade
        /// term) plus twice the quiet weight; with W[2] 3 and shade term 1 the shade bonus is 9.
        /// why switches to shade when full shade would match or beat the winning term's part.
        /// </summary>
        private static int DenScore(ValeShared v, Sim sim, double x, double y, bool now, out int why)
        {
            int score = SpotScore(v, sim, x, y, now, out why);
            PlaceTaste taste = PlaceOf(sim);
            int shade = Term(v, sim, x, y, 2, now);
            if (shade < 4) score += taste.W[2] * (4 - shade);
            score += taste.W[4] * 2;
            if (taste.W[2] * 4 >= taste.W[why] * Term(v, sim, x, y, why, now)) why = 2;
            return score;
        }

        /// <summary>
        /// Why a home site cannot be used, or null: Hearth's own checks, lying within 9 units of
        /// another home's edge, high water within rw + 2, or fewer than 10 of 16 points on a ring
        /// rw + 3.5 units out being inside the vale margin and open.
        /// </summary>
        public static string SiteWhy(ValeShared v, double x, double y, double rw)
        {
            string why = Hearth.DevWhyNot(v, x, y, rw);
            if (why != null) return why;
            if (v.Hearth != null)
            {
                for (int i = 0; i < v.Hearth.Homes.Count; i++)
                {
                    Dwelling home = v.Hearth.Homes[i];
                    if (DistU(v, x, y, home.X, home.Y) < rw + home.Rw + 9d) return "yard";
                }
            }
            if (v.Ground != null && Ground.HighNear(v, x, y, rw + 2d)) return "high-water";
            int open = 0;
            double ring = (rw + 3.5) / v.Span;
            for (int i = 0; i < 16; i++)
            {
                double px = x + Hearth.DX16[i] * ring;
                double py = y + Hearth.DY16[i] * ring;
                if (px > 0.02 && px < 0.98 && py > 0.02 && py < 0.98 && World2DFoot.OpenFor(v, px, py)) open++;
            }
            if (open < 10) return "yard-ground";
            return null;
        }

        /// <summary>
        /// Home radius for a hunter: 3.1 units plus up to 0.6 more by stature, so stature 255 gives
        /// 3.7.
        /// </summary>
        private static double HunterRw(Sim r)
        {
            Taste taste = Taste.Of(r);
            return 3.1 + 0.6000000000000001 * taste.Stature / 255d;
        }

        /// <summary>
        /// Called for a homeless resident: true if a hunt is running, was just started, or a home
        /// was founded or claimed instead. Builders hunt every spot kind, non-builders with den
        /// sites hunt dens only, and neither starts at the home limit or past the chemistry lines.
        /// About one round in six starts a hunt; when no candidate is found the resident claims the
        /// nearest den or founds the nearest home at once.
        /// </summary>
        internal static bool HuntOrFound(ValeShared v, HearthState hs, Sim r, long round)
        {
            CraftLife L = r.Craft;
            if (L != null && L.Hunt != null) return true;
            bool builds = r.LifeStageIdx >= 2 && World2DBuild.KnowsBuilding(r);
            bool dens = r.LifeStageIdx >= 2 && !builds && Ground.DenSiteCount(v) > 0;
            if ((!builds && !dens) || hs.Homes.Count >= HearthTune.MaxHomes(v)) return false;
            float[] chem = r.Chem;
            if (chem[16] >= 150d || chem[17] >= 160d || chem[19] >= 110d) return false;
            if (Hearth.HS(v, r, round, 1025L) % 6u != 0u) return false;
            Hearth.ReserveOnce(v, hs);
            L = LifeOf(r);
            if (!BeginHunt(v, r, L, !builds))
            {
                if (!builds) return Hearth.ClaimNearestDen(v, hs, r);
                return Hearth.FoundNearest(v, hs, r, round);
            }
            return true;
        }

        /// <summary>
        /// Overload that hunts every spot kind.
        /// </summary>
        private static bool BeginHunt(ValeShared v, Sim r, CraftLife L)
        {
            return BeginHunt(v, r, L, false);
        }

        /// <summary>Collects up to four candidate home spots (dens, marks, random
        /// spots), orders them as a nearest-neighbour tour and starts the hunt.</summary>
        private static bool BeginHunt(ValeShared v, Sim r, CraftLife L, bool densOnly)
        {
            World w0 = r.World;
            double rw = HunterRw(r);
            bool fromLookout = v.Ground != null && Ground.Lookout(v, w0.X, w0.Y);
            // From a lookout the search reaches twice the vale span, in effect the whole vale;
            // otherwise 40 units, stretched by half again for a shy sim in a crowded vale.
            double reach = fromLookout ? v.Span * 2d : 40d;
            if (!fromLookout && Crowded(v) && Shy(r)) reach *= 1.5;
            Hunt hunt = new Hunt { N = 0, At = 0, Since = v.Round, FromLookout = fromLookout };
            const int slots = 4;
            double[] candX = new double[slots];
            double[] candY = new double[slots];
            int[] candScore = new int[slots];
            int[] candDen = new int[slots];
            int n = 0;
            World2DFoot.Rebuild(v);
            int dens = Ground.DenSiteCount(v);
            for (int i = 0; i < dens; i++)
            {
                if (Hearth.DenSpot(v, i, rw, out double sx, out double sy, out _, out int den))
                {
                    // Dens are scored with DenScore less one point per full 16 units away, so a
                    // den 40 units off loses 2.
                    int score = DenScore(v, r, sx, sy, false, out _) - (int)Math.Floor(DistU(v, w0.X, w0.Y, sx, sy) / 16d);
                    Offer(v, rw, candX, candY, candScore, candDen, ref n, sx, sy, score, den);
                }
            }
            // Ground marks of kind 0 that pass SiteWhy come next, unless only dens are wanted.
            int marks = densOnly ? 0 : Ground.MarkCount(v);
            for (int i = 0; i < marks; i++)
            {
                if (Ground.MarkAt(v, i, out int kind, out double mx, out double my, out _) && kind == 0 && SiteWhy(v, mx, my, rw) == null)
                {
                    int score = SpotScore(v, r, mx, my, false, out _) - (int)Math.Floor(DistU(v, w0.X, w0.Y, mx, my) / 16d);
                    Offer(v, rw, candX, candY, candScore, candDen, ref n, mx, my, score, 0);
                }
            }
            // Random spots: up to 48 hashed tries between 6 units and reach, each needing SiteWhy
            // and spacing. Once all four slots are full the loop stops after its 16th try, and
            // these spots carry no distance penalty.
            for (int i = 0; !densOnly && i < slots * 12 && i < 64; i++)
            {
                uint h1 = HS(v, r, v.Round + i, 19322L);
                uint h2 = Rng.Fmix32(h1 ^ 5369127u);
                double u1 = (h1 >> 8) / 16777216d;
                double u2 = (h2 >> 8) / 16777216d;
                int dir = (int)(u1 * 16d) & 15;
                // With reach 40 and u2 0.5 the distance is 6 + 0.5 * 34 = 23 units.
                double dist = (6d + u2 * (reach - 6d)) / v.Span;
                double px = World2D.ClampWall(w0.X + Hearth.DX16[dir] * dist);
                double py = World2D.ClampWall(w0.Y + Hearth.DY16[dir] * dist);
                if (SiteWhy(v, px, py, rw) != null) continue;
                bool tooClose = false;
                for (int j = 0; j < n; j++)
                {
                    if (DistU(v, px, py, candX[j], candY[j]) < rw * 2d + 6d)
                    {
                        tooClose = true;
                        break;
                    }
                }
                if (tooClose) continue;
                int score = SpotScore(v, r, px, py, false, out _);
                if (n < slots)
                {
                    candX[n] = px;
                    candY[n] = py;
                    candScore[n] = score;
                    candDen[n] = 0;
                    n++;
                }
                else
                {
                    int worst = 0;
                    for (int j = 1; j < n; j++)
                    {
                        if (candScore[j] < candScore[worst]) worst = j;
                    }
                    if (score > candScore[worst])
                    {
                        candX[worst] = px;
                        candY[worst] = py;
                        candScore[worst] = score;
                        candDen[worst] = 0;
                    }
                }
                if (n >= slots && i >= slots * 4) break;
            }
            // No candidate at all leaves the caller to claim or found the nearest home.
            if (n == 0) return false;
            bool[] used = new bool[n];
            double fromX = w0.X;
            double fromY = w0.Y;
            // Orders the kept candidates as a greedy nearest-neighbour tour from the sim's
            // position, each next stop being the nearest unvisited one; scores start at -1 to mark
            // stops not yet surveyed.
            for (int k = 0; k < n; k++)
            {
                int next = -1;
                double nextDist = double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (used[j]) continue;
                    double dist = DistU(v, fromX, fromY, candX[j], candY[j]);
                    if (dist < nextDist)
                    {
                        nextDist = dist;
                        next = j;
                    }
                }
                used[next] = true;
                hunt.X[k] = candX[next];
                hunt.Y[k] = candY[next];
                hunt.Score[k] = -1;
                hunt.Why[k] = 0;
                hunt.Den[k] = candDen[next];
                fromX = candX[next];
                fromY = candY[next];
            }
            hunt.N = n;
            L.Hunt = hunt;
            // Plan steps are one survey per stop (at most five) and a closing step; the hunt
            // stands even if the plan is refused.
            if (Plans.Begin(r, L, 1, -1, v.Round))
            {
                for (int k = 0; k < n && k < 5; k++) Plans.Add(r, L, Plans.Step(3, 1, k));
                Plans.Add(r, L, Plans.Step(4, 11));
            }
            Label(v, L, 32, -1, -1, hunt.X[0], hunt.Y[0]);
            return true;
        }

        /// <summary>
        /// Adds a candidate unless it lies within twice the home radius plus 6 units of one already
        /// kept. A free slot takes it directly; when full it replaces the lowest score only if
        /// strictly higher.
        /// </summary>
        private static void Offer(ValeShared v, double rw, double[] cx, double[] cy, int[] cs, int[] cd, ref int n, double x, double y, int sc, int den)
        {
            for (int i = 0; i < n; i++)
            {
                if (DistU(v, x, y, cx[i], cy[i]) < rw * 2d + 6d) return;
            }
            if (n < cx.Length)
            {
                cx[n] = x;
                cy[n] = y;
                cs[n] = sc;
                cd[n] = den;
                n = n + 1;
                return;
            }
            int worst = 0;
            for (int i = 1; i < n; i++)
            {
                if (cs[i] < cs[worst]) worst = i;
            }
            if (sc > cs[worst])
            {
                cx[worst] = x;
                cy[worst] = y;
                cs[worst] = sc;
                cd[worst] = den;
            }
        }

        /// <summary>
        /// Rechecks a stop: open-ground stops (Den 0) use SiteWhy, den stops use Hearth.DenWhy,
        /// with den types 1 to 3 passed as sheltered.
        /// </summary>
        private static bool SpotFits(ValeShared v, Hunt H, int k, double rw)
        {
            if (H.Den[k] == 0) return SiteWhy(v, H.X[k], H.Y[k], rw) == null;
            bool sheltered = H.Den[k] == 1 || H.Den[k] == 2 || H.Den[k] == 3;
            return Hearth.DenWhy(v, H.X[k], H.Y[k], rw, sheltered) == null;
        }

        /// <summary>
        /// Round-time hunt upkeep: the hunt ends once the sim has a home or dies. Unsurveyed stops
        /// that no longer fit are passed over with score 0, as is the current stop when it lies in
        /// a skip zone. After 16000 rounds every stop counts as visited, so ApproachHunt must
        /// choose.
        /// </summary>
        private static void HuntRound(ValeShared v, Sim r, CraftLife L, long round)
        {
            Hunt hunt = L.Hunt;
            if (hunt == null) return;
            if (Hearth.HomeOfSim(r) != null)
            {
                L.Hunt = null;
                if (Plans.Is(L, 1, -2)) Plans.Clear(L);
                return;
            }
            if (!r.Alive)
            {
                L.Hunt = null;
                return;
            }
            double rw = HunterRw(r);
            while (hunt.At < hunt.N && hunt.Score[hunt.At] < 0 && !SpotFits(v, hunt, hunt.At, rw))
            {
                hunt.Score[hunt.At] = 0;
                hunt.Why[hunt.At] = 0;
                hunt.At++;
            }
            if (hunt.At < hunt.N && Skipped(v, L, hunt.X[hunt.At], hunt.Y[hunt.At]))
            {
                hunt.Score[hunt.At] = 0;
                hunt.Why[hunt.At] = 0;
                hunt.At++;
            }
            if (v.Round - hunt.Since > 16000L) hunt.At = hunt.N;
        }

        /// <summary>
        /// Index of the highest score, or -1 when all are negative: -1 marks an unsurveyed stop and
        /// -2 a rejected one, while a passed-over stop scores 0 and can still win if nothing scored
        /// higher.
        /// </summary>
        private static int BestSpot(Hunt H)
        {
            int best = -1;
            int bestScore = -1;
            for (int i = 0; i < H.N; i++)
            {
                if (H.Score[i] > bestScore)
                {
                    bestScore = H.Score[i];
                    best = i;
                }
            }
            return bestScore < 0 ? -1 : best;
        }

        /// <summary>
        /// Walks the tour: within 1.5 units of the current stop a 24-round survey act (4) starts,
        /// ending in FinishSurvey. With every stop done the sim walks to the best one and settles
        /// through ChooseHere; with none usable the hunt and plan end.
        /// </summary>
        private static bool ApproachHunt(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            Hunt hunt = L.Hunt;
            if (hunt == null || (L.Plan != null && L.Plan.Paused)) return false;
            World w0 = sim.World;
            if (hunt.At < hunt.N)
            {
                double x = hunt.X[hunt.At];
                double y = hunt.Y[hunt.At];
                if (DistU(v, w0.X, w0.Y, x, y) <= 1.5)
                {
                    StartAct(v, L, 4, 24, -1, -1, x, y);
                    return true;
                }
                if (!Go(v, sim, L, x, y, sp)) return false;
                Label(v, L, 32, -1, hunt.At, x, y);
                return true;
            }
            int best = BestSpot(hunt);
            if (best < 0)
            {
                L.Hunt = null;
                Plans.Clear(L);
                return false;
            }
            double bx = hunt.X[best];
            double by = hunt.Y[best];
            if (DistU(v, w0.X, w0.Y, bx, by) > 1.5)
            {
                if (!Go(v, sim, L, bx, by, sp)) return false;
                Label(v, L, 32, -1, best, bx, by);
                return true;
            }
            ChooseHere(v, sim, L, best);
            return true;
        }

        /// <summary>
        /// Scores the current stop with live terms, dens through DenScore and others through
        /// SpotScore, plus 0 to 3 points of hash noise, records the reason and moves on. A score of
        /// 28 or more ends the survey at once, leaving later stops unvisited.
        /// </summary>
        private static void FinishSurvey(ValeShared v, Sim sim, CraftLife L)
        {
            Hunt hunt = L.Hunt;
            if (hunt == null || hunt.At >= hunt.N) return;
            int why;
            int score = (hunt.Den[hunt.At] != 0
                    ? DenScore(v, sim, hunt.X[hunt.At], hunt.Y[hunt.At], true, out why)
                    : SpotScore(v, sim, hunt.X[hunt.At], hunt.Y[hunt.At], true, out why))
                + (int)(HS(v, sim, v.Round, 23567L) % 4u);
            hunt.Score[hunt.At] = score;
            hunt.Why[hunt.At] = why;
            if (Plans.Is(L, 1, -2)) Plans.Done(L, 3);
            BiochemStep.FireStim(sim, 1, 6d, 0);
            hunt.At++;
            if (score >= 28) hunt.At = hunt.N;
        }

        /// <summary>
        /// Settles on stop b after rechecking it. A stop that no longer fits is marked -2, and if
        /// no stop remains the hunt ends and the sim founds the nearest home (builders, or when no
        /// den sites exist) or claims the nearest den. Den stops are claimed with ClaimDenAt, open
        /// stops founded with FoundAt; success records reason and place, counts the hunt, logs the
        /// milestone and clears hunt and plan, while failure marks the stop -2 for another try.
        /// </summary>
        private static void ChooseHere(ValeShared v, Sim sim, CraftLife L, int b)
        {
            Hunt hunt = L.Hunt;
            HearthState hs = v.Hearth;
            if (hs == null)
            {
                L.Hunt = null;
                Plans.Clear(L);
                return;
            }
            double rw = HunterRw(sim);
            if (!SpotFits(v, hunt, b, rw))
            {
                hunt.Score[b] = -2;
                if (BestSpot(hunt) < 0)
                {
                    L.Hunt = null;
                    Plans.Clear(L);
                    if (Ground.DenSiteCount(v) == 0 || World2DBuild.KnowsBuilding(sim))
                    {
                        Hearth.FoundNearest(v, hs, sim, v.Tick / 9L);
                        return;
                    }
                    Hearth.ClaimNearestDen(v, hs, sim);
                }
                return;
            }
            if (hunt.Den[b] != 0)
            {
                if (!Hearth.ClaimDenAt(v, hs, sim, hunt.X[b], hunt.Y[b], rw, hunt.Den[b]))
                {
                    hunt.Score[b] = -2;
                    return;
                }
                L.SpotWhy = hunt.Why[b];
                L.SpotX = hunt.X[b];
                L.SpotY = hunt.Y[b];
                L.Hunted++;
                v.Craft.Hunts++;
                First(sim, L, 64, "chose where to live -- a den " + Hearth.DenWords(hunt.Den[b]));
                L.Hunt = null;
                Plans.Clear(L);
                BiochemStep.FireStim(sim, 1, 20d, 0);
                return;
            }
            if (!Hearth.FoundAt(v, hs, sim, hunt.X[b], hunt.Y[b], rw))
            {
                hunt.Score[b] = -2;
                return;
            }
            L.SpotWhy = hunt.Why[b];
            L.SpotX = hunt.X[b];
            L.SpotY = hunt.Y[b];
            L.Hunted++;
            v.Craft.Hunts++;
            First(sim, L, 64, "chose where to live -- " + SpotWords(v, sim, hunt.Why[b], hunt.X[b], hunt.Y[b]));
            L.Hunt = null;
            Plans.Clear(L);
            BiochemStep.FireStim(sim, 1, 20d, 0);
        }

        /// <summary>
        /// Phrase for a home reason; shade names the first giant whose canopy covers the spot, and
        /// food names the sim's favourite plant family.
        /// </summary>
        public static string SpotWords(ValeShared v, Sim sim, int why, double x, double y)
        {
            switch (why)
            {
                case 1:
                    return "by the water";
                case 2:
                    if (v != null && v.Ground != null)
                    {
                        for (int i = 0; i < Ground.GiantCount(v); i++)
                        {
                            if (Ground.GiantAt(v, i, out GiantRead giant) && giant.Canopy > 0d && DistU(v, x, y, giant.X, giant.Y) <= giant.Canopy)
                                return "under the giant " + GiantKind.KEYS[giant.Kind];
                        }
                    }
                    return "under a canopy";
                case 3:
                    return "on a sunny rise";
                case 4:
                    return "in the quiet hollow";
                case 5:
                    return "beside a friend";
                case 6:
                    return "on the lookout hill";
                case 7:
                    if (sim == null) return "near food";
                    return "near the " + FloraFam.NAMES[Nature.Of(sim).FavFam] + "s";
                default:
                    return "a level meadow";
            }
        }

        /// <summary>
        /// Recipes 0 to 22 are bits of CraftLife.Known; any other value counts as unknown.
        /// </summary>
        public static bool Knows(Sim sim, int r)
        {
            CraftLife L = sim != null ? sim.Craft : null;
            return L != null && r >= 0 && r < 23 && (L.Known & (1 << r)) != 0;
        }

        /// <summary>
        /// Prerequisites: every recipe in Needs must be known, NeedsMore bit 1 needs building
        /// knowledge, and bit 2 a garden skill of 120.
        /// </summary>
        private static bool NeedsKnown(Sim sim, RecipeSpec s)
        {
            int known = sim.Craft != null ? sim.Craft.Known : 0;
            if ((s.Needs & ~known) != 0) return false;
            if ((s.NeedsMore & 1) != 0 && !World2DBuild.KnowsBuilding(sim)) return false;
            if ((s.NeedsMore & 2) != 0)
            {
                if (sim.Wilds == null || sim.Wilds.Garden < 120) return false;
            }
            return true;
        }

        /// <summary>
        /// True if any living resident knows recipe r; LearnRound uses it so a hard recipe is
        /// invented only while nobody alive knows it.
        /// </summary>
        private static bool AnyoneKnows(ValeShared v, int r)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim other = v.Residents[i];
                if (other != null && other.Alive && Knows(other, r)) return true;
            }
            return false;
        }

        /// <summary>
        /// Fixed per-sim aptitude from its seed hash, in 41 steps from 0 to 1.
        /// </summary>
        private static double Aptitude(Sim sim)
        {
            return SeedFnv(sim.GenomeSeed) % 41u / 40d;
        }

        /// <summary>
        /// Marks recipe r known, once. how 0 is inventing and 1 being inspired, both counted as
        /// inventions; 2 seen, 3 studied and 4 taught count as learning. A teacher seed other than
        /// the sim's own is credited, and the vale's first-maker record is noted.
        /// </summary>
        internal static void Learn(ValeShared v, Sim sim, CraftLife L, int r, int how, string from)
        {
            if (r < 0 || r >= 23 || (L.Known & (1 << r)) != 0) return;
            L.Known |= 1 << r;
            CraftState cs = v.Craft;
            RecipeSpec spec = CraftRecipes.Of(r);
            if (how == 0 || how == 1)
            {
                L.Invented |= 1 << r;
                cs.Inventions++;
                First(sim, L, 1, "invented the " + spec.Name + "!");
                WorldStep.LogLife(sim, "milestone", (how == 1 ? "was inspired to make a " : "invented the ") + spec.Name);
                BiochemStep.FireStim(sim, 1, 40d, 0);
            }
            else
            {
                First(sim, L, 32, "learned to make a " + spec.Name);
                WorldStep.LogLife(sim, "milestone", "learned to make a " + spec.Name + (how == 4 ? " (taught)" : how == 3 ? " (studied)" : " (seen)"));
            }
            if (from != null && from != sim.GenomeSeed) Teach(L, from, r, true);
            NoteFirst(v, r, sim.GenomeSeed, how);
        }

        /// <summary>
        /// Tracks up to 8 teachers per sim with a contact count and the recipes they taught;
        /// contacts with a ninth new teacher are not recorded.
        /// </summary>
        private static void Teach(CraftLife L, string from, int r, bool learned)
        {
            for (int i = 0; i < L.Teachers.Count; i++)
            {
                CraftTeacher teacher = L.Teachers[i];
                if (teacher.Seed == from)
                {
                    teacher.N++;
                    if (learned) teacher.Bits |= 1 << r;
                    return;
                }
            }
            if (L.Teachers.Count >= 8) return;
            L.Teachers.Add(new CraftTeacher { Seed = from, Bits = learned ? 1 << r : 0, N = 1 });
        }

        /// <summary>
        /// Records the first sim to make or know each recipe, once per recipe and at most 23
        /// entries.
        /// </summary>
        internal static void NoteFirst(ValeShared v, int r, string maker, int how)
        {
            CraftState cs = v.Craft;
            if (cs == null || maker == null) return;
            for (int i = 0; i < cs.Firsts.Count; i++)
            {
                if (cs.Firsts[i].Recipe == r) return;
            }
            if (cs.Firsts.Count >= 23) return;
            cs.Firsts.Add(new FirstMade { Recipe = r, Maker = maker, Tick = v.Tick, How = how });
        }

        /// <summary>
        /// Adds partial knowledge of a recipe from seeing or being shown it, with gains shrinking
        /// as it grows: gain = max(1, amount * (255 - seen) / 255). From 0, glimpses of 35 give 35,
        /// 65, 91 and 113, and at 100 or more the recipe is learned if its prerequisites are met.
        /// </summary>
        internal static void Glimpse(ValeShared v, Sim r, int recipe, int amount, string from, int how)
        {
            if (r == null || recipe < 0 || recipe >= 23) return;
            CraftLife L = LifeOf(r);
            if ((L.Known & (1 << recipe)) != 0) return;
            int seen = L.Glimpse[recipe];
            int gain = Math.Max(1, amount * (255 - seen) / 255);
            seen = Math.Min(255, seen + gain);
            L.Glimpse[recipe] = (byte)seen;
            v.Craft.Glimpses++;
            if (from != null && from != r.GenomeSeed) Teach(L, from, recipe, false);
            if (seen >= 100 && NeedsKnown(r, CraftRecipes.Of(recipe))) Learn(v, r, L, recipe, how, from);
        }

        /// <summary>
        /// Lets residents who see the maker glimpse the recipe; v.Snap runs parallel to Residents,
        /// and a watcher must be alive, awake, not carried, within 20 units and pass
        /// World2DSoc.Sees.
        /// </summary>
        internal static void Watchers(ValeShared v, Sim maker, int recipe)
        {
            if (v.Snap == null) return;
            World w0 = maker.World;
            for (int i = 0; i < v.Residents.Count && i < v.Snap.Length; i++)
            {
                Sim r = v.Residents[i];
                NeighbourSnap snap = v.Snap[i];
                if (r != null && !ReferenceEquals(r, maker) && snap != null && snap.Alive && !snap.Asleep && !snap.Carried && r.Alive
                    && !(DistU(v, w0.X, w0.Y, snap.X, snap.Y) > 20d) && World2DSoc.Sees(v.Span, snap, w0.X, w0.Y))
                {
                    Glimpse(v, r, recipe, 35, maker.GenomeSeed, 2);
                }
            }
        }

        /// <summary>
        /// Per-round invention. An easy recipe whose context fits is invented with chance 20 * (1 +
        /// curiosity + aptitude) in 1000, doubled for recipe 3 at a home of form 1; curiosity 0.5
        /// and aptitude 0.5 give 40 in 1000. Hard recipes need life stage 2, Chem[29] of 120 and
        /// nobody alive knowing them, then come with a 1 in 2400 chance.
        /// </summary>
        private static void LearnRound(ValeShared v, Sim r, long round)
        {
            if (r.LifeStageIdx < 1) return;
            float[] chem = r.Chem;
            double curiosity = chem[22] / 255d;
            double aptitude = Aptitude(r);
            for (int i = 0; i < EASY.Length; i++)
            {
                int recipe = EASY[i];
                if (Knows(r, recipe)) continue;
                RecipeSpec spec = CraftRecipes.Of(recipe);
                if (r.LifeStageIdx >= spec.MinStage && NeedsKnown(r, spec) && Context(v, r, recipe))
                {
                    double chance = 20d * (1d + curiosity + aptitude) * (recipe == 3 && DomeHome(r) ? 2 : 1);
                    if (HS(v, r, round, 7680 + recipe) % 1000u < chance) Learn(v, r, LifeOf(r), recipe, 0, null);
                }
            }
            if (r.LifeStageIdx >= 2 && chem[29] >= 120d)
            {
                for (int i = 0; i < HARD.Length; i++)
                {
                    int recipe = HARD[i];
                    if (Knows(r, recipe)) continue;
                    RecipeSpec spec = CraftRecipes.Of(recipe);
                    if (NeedsKnown(r, spec) && !AnyoneKnows(v, recipe) && HS(v, r, round, 5600 + recipe) % 2400u == 0u)
                        Learn(v, r, LifeOf(r), recipe, 1, null);
                }
            }
        }

        /// <summary>
        /// True when the sim's home has form 1.
        /// </summary>
        private static bool DomeHome(Sim r)
        {
            Dwelling home = Hearth.HomeOfSim(r);
            return home != null && home.Form == 1;
        }

        /// <summary>
        /// Kind of the object the sim carries, or -1.
        /// </summary>
        private static int CarriedKind(ValeShared v, Sim r)
        {
            int carry = r.Soc.CarryIdx;
            if (carry < 0 || carry >= v.Objects.Count || v.Objects[carry] == null) return -1;
            return v.Objects[carry].Kind;
        }

        /// <summary>
        /// Counts loose, present objects of a kind within u units.
        /// </summary>
        private static int CountNear(ValeShared v, int kind, double x, double y, double u)
        {
            int count = 0;
            for (int i = 0; i < v.Objects.Count; i++)
            {
                WorldObject obj = v.Objects[i];
                if (obj != null && obj.Present && !obj.Carried && obj.Kind == kind && DistU(v, x, y, obj.X, obj.Y) <= u) count++;
            }
            return count;
        }

        /// <summary>
        /// With ground: water at the point or at 8 compass points u units out. Without ground the
        /// pond is asked.
        /// </summary>
        internal static bool WaterNear(ValeShared v, double x, double y, double u)
        {
            if (v.Ground != null)
            {
                if (Ground.WetAt(v, x, y) != 0) return true;
                double reach = u / v.Span;
                for (int i = 0; i < 16; i += 2)
                {
                    if (Ground.WetAt(v, x + Hearth.DX16[i] * reach, y + Hearth.DY16[i] * reach) != 0) return true;
                }
                return false;
            }
            return v.Wilds != null && v.Wilds.Pond != null && Wilds.InWater(v, v.Wilds.Pond, x, y, u);
        }

        /// <summary>
        /// True when the sim carries the kind or one lies loose within u units.
        /// </summary>
        private static bool AtHand(ValeShared v, Sim r, int kind, double u)
        {
            if (CarriedKind(v, r) == kind) return true;
            World w0 = r.World;
            return CountNear(v, kind, w0.X, w0.Y, u) > 0;
        }

        /// <summary>Whether the surroundings suggest inventing the given easy recipe.</summary>
        internal static bool Context(ValeShared v, Sim r, int e)
        {
            World w0 = r.World;
            double x = w0.X;
            double y = w0.Y;
            // Triggers by recipe: 0 a kind-14 object near water; 2 a kind-15 object near a ford,
            // wading or water; 1 a kind-15 object near while LastAction is 0; 3 kinds 13 and 14
            // together, three objects unless one is carried; 12 kind 14 inside its home; 11 kind
            // 15 by its door; 14 kind 14 on a steep slope; 15 kind 14 on a windy rise; 18 kinds 13
            // and 18; 20 a stage-3 home with two treasure kinds and Chem[21] or Chem[29] of 60.
            switch (e)
            {
                case 0:
                    return AtHand(v, r, 14, 2.5) && WaterNear(v, x, y, 4d);
                case 2:
                    if (!AtHand(v, r, 15, 2.5) || v.Ground == null) return false;
                    for (int ch = 0; ch < Ground.ChannelCount(v); ch++)
                    {
                        if (Ground.FordPoint(v, ch, out double fx, out double fy) && DistU(v, x, y, fx, fy) <= 5d) return true;
                    }
                    return Ground.WadeAt(v, x, y) != 0 || WaterNear(v, x, y, 2.5);
                case 1:
                    if (r.LastAction == 0)
                        return CountNear(v, 15, x, y, 3d) + (CarriedKind(v, r) == 15 ? 1 : 0) >= 1;
                    return false;
                case 3:
                    {
                        int carried = CarriedKind(v, r);
                        int a = CountNear(v, 13, x, y, 3d) + (carried == 13 ? 1 : 0);
                        int b = CountNear(v, 14, x, y, 3d) + (carried == 14 ? 1 : 0);
                        return a >= 1 && b >= 1 && (carried == 13 || carried == 14 || a + b >= 3);
                    }
                case 12:
                    {
                        Dwelling home = Hearth.HomeOfSim(r);
                        return home != null && Hearth.Inside(v, home, x, y) && AtHand(v, r, 14, 2.5);
                    }
                case 11:
                    {
                        Dwelling home = Hearth.HomeOfSim(r);
                        if (home == null || !AtHand(v, r, 15, 2.5)) return false;
                        Hearth.DoorPoints(v, home, out double dx, out double dy, out _, out _);
                        return DistU(v, x, y, dx, dy) <= 4d;
                    }
                case 14:
                    return v.Ground != null && AtHand(v, r, 14, 2.5) && Ground.Steepness(v, x, y) >= 0.3;
                case 15:
                    if (v.Ground != null && v.Wilds != null && AtHand(v, r, 14, 2.5))
                    {
                        if (Ground.Lookout(v, x, y) || Ground.RelAt(v, x, y) > 1d)
                            return Wilds.Now(v, v.Wilds).Wind >= 120d;
                    }
                    return false;
                case 18:
                    return AtHand(v, r, 13, 2.5) && AtHand(v, r, 18, 3d);
                case 20:
                    {
                        Dwelling home = Hearth.HomeOfSim(r);
                        if (home == null || home.Stage < 3 || !Hearth.Inside(v, home, x, y)) return false;
                        return TrinketKinds(r, home) >= 2 && (r.Chem[21] >= 60d || r.Chem[29] >= 60f);
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Study: the nearest finished thing of an unknown recipe within 12 units that is not in
        /// someone's hand (State bit 4), skipping the last studied thing while its 2400-round
        /// cooldown runs; within 3 units a 16-round study act begins.
        /// </summary>
        private static bool ApproachStudy(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            float[] chem = sim.Chem;
            if (chem[16] >= 130d || chem[22] < 70f || sim.LifeStageIdx < 1 || L.Plan != null) return false;
            if (HS(v, sim, v.Round / 24L, 22481L) % 3u != 0u) return false;
            CraftState cs = v.Craft;
            World w0 = sim.World;
            Thing nearest = null;
            double nearestDist = STUDY_SEEK_U;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Stage >= 2 && !Knows(sim, t.Recipe) && (t.State & 4) == 0)
                {
                    if (t.Id != L.StudyThing || v.Round >= L.StudyCool)
                    {
                        double dist = DistU(v, w0.X, w0.Y, t.X, t.Y);
                        if (dist < nearestDist)
                        {
                            nearestDist = dist;
                            nearest = t;
                        }
                    }
                }
            }
            if (nearest == null) return false;
            if (nearestDist <= 3d)
            {
                StartAct(v, L, 3, 16, nearest.Id, nearest.Recipe, nearest.X, nearest.Y);
                return true;
            }
            if (!Go(v, sim, L, nearest.X, nearest.Y, sp)) return false;
            Label(v, L, 34, nearest.Id, nearest.Recipe, nearest.X, nearest.Y);
            return true;
        }

        /// <summary>
        /// Finishes a study: puts that thing on cooldown and gives a glimpse of 30 credited to its
        /// maker.
        /// </summary>
        private static void FinishStudy(ValeShared v, Sim sim, CraftLife L)
        {
            Thing t = ThingById(v, L.ActThing);
            if (t == null) return;
            L.Studied++;
            v.Craft.Studies++;
            L.StudyThing = t.Id;
            L.StudyCool = v.Round + 2400L;
            First(sim, L, 131072, "studied a " + CraftRecipes.Of(t.Recipe).Name + " someone made");
            Glimpse(v, sim, t.Recipe, 30, t.Maker, 3);
            BiochemStep.FireStim(sim, 1, 12d, 0);
        }

        /// <summary>
        /// Runs FreeNear with the sim's skip zone applied through _skipL; the finally clears it
        /// even on an exception, so plain FreeNear calls never inherit it.
        /// </summary>
        internal static int FreeNearFor(ValeShared v, Sim sim, int kind, double x, double y, double maxU)
        {
            _skipL = sim.Craft;
            try
            {
                return FreeNear(v, sim.World, kind, x, y, maxU);
            }
            finally
            {
                _skipL = null;
            }
        }

        /// <summary>
        /// Nearest free object of a kind within maxU units, or -1. Objects missing, carried,
        /// locked, held, fresh, on solid ground or in the skip zone are skipped, and objects inside
        /// a room count only for kinds 13, 14 and 15.
        /// </summary>
        internal static int FreeNear(ValeShared v, World w0, int kind, double x, double y, double maxU)
        {
            int best = -1;
            double bestDist = maxU;
            int held = World2DStep.HeldRaw(w0);
            for (int i = 0; i < v.Objects.Count; i++)
            {
                WorldObject obj = v.Objects[i];
                if (obj == null || !obj.Present || obj.Carried || obj.Locked || i == held || obj.Fresh > 0 || obj.Kind != kind) continue;
                if (v.Hearth != null && Hearth.InsideIndex(v, obj.X, obj.Y) >= 0 && kind != 14 && kind != 13 && kind != 15) continue;
                if (v.Ground != null && Ground.SolidAt(v, obj.X, obj.Y)) continue;
                if (_skipL != null && Skipped(v, _skipL, obj.X, obj.Y)) continue;
                double dist = DistU(v, x, y, obj.X, obj.Y);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Takes the carried object out of the world: clears the carry fields and the thing it was
        /// for, consumes the object and returns its kind, or -1 with nothing carried.
        /// </summary>
        private static int UseCarried(ValeShared v, Sim sim)
        {
            int carry = sim.Soc.CarryIdx;
            if (carry < 0 || carry >= v.Objects.Count) return -1;
            WorldObject obj = v.Objects[carry];
            int kind = obj.Kind;
            obj.Carried = false;
            sim.Soc.CarryIdx = -1;
            sim.Play.CarryWhy = 0;
            sim.Play.CarryFor = null;
            World2DStep.Consume2D(sim.World, carry);
            CraftLife L = sim.Craft;
            if (L != null) L.CarryThing = -1;
            return kind;
        }

        /// <summary>
        /// First empty part slot whose recipe kind matches, or -1.
        /// </summary>
        private static int PartFor(Thing t, int kind)
        {
            RecipeSpec spec = CraftRecipes.Of(t.Recipe);
            if (spec == null) return -1;
            for (int i = 0; i < t.Part.Length && i < spec.Parts.Length; i++)
            {
                if (t.Part[i] == 0 && spec.Parts[i] == kind) return i;
            }
            return -1;
        }

        /// <summary>
        /// Neatness the sim builds at: 40 plus skill scaled to 215, so 40 to 255; skill 128 gives
        /// 40 + 107 = 147.
        /// </summary>
        private static byte NeatOfLife(Sim sim)
        {
            int skill = sim.Hearth != null ? sim.Hearth.Skill : 0;
            return (byte)Math.Max(1, 40 + skill * 215 / 255);
        }

        /// <summary>
        /// Raises hearth skill by 6 * (255 - skill) / 255, at least 1, capped at 255: skill 0 gains
        /// 6, skill 200 gains 1.
        /// </summary>
        private static void SkillUp(Sim sim)
        {
            HearthLife life = Hearth.LifeOf(sim);
            life.Skill = Math.Min(255, life.Skill + Math.Max(1, 6 * (255 - life.Skill) / 255));
        }

        /// <summary>
        /// True while on an unpaused make plan, or labelled act 33 for recipe 22 (fetching for a
        /// rebuild) within the last 24 rounds.
        /// </summary>
        public static bool MakesNow(Sim sim)
        {
            CraftLife L = sim != null ? sim.Craft : null;
            if (L == null) return false;
            if (L.Plan != null && L.Plan.Goal == 3 && !L.Plan.Paused) return true;
            ValeShared v = sim.World != null ? sim.World.Shared : null;
            return v != null && L.Act == 33 && L.ActRecipe == 22 && !(v.Round - L.ActRound > 24L);
        }

        /// <summary>
        /// True when the unpaused make plan's unfinished target has a missing part with a free
        /// matching object within 40 units; of several empty slots of one kind in a row, only the
        /// first is checked.
        /// </summary>
        public static bool MakingStarted(Sim sim)
        {
            CraftLife L = sim != null ? sim.Craft : null;
            Plan plan = L != null ? L.Plan : null;
            if (plan == null || plan.Goal != 3 || plan.Paused) return false;
            ValeShared v = sim.World != null ? sim.World.Shared : null;
            if (v == null || v.Craft == null) return false;
            Thing t = ThingById(v, plan.Target);
            RecipeSpec spec = t != null ? CraftRecipes.Of(t.Recipe) : null;
            if (spec == null || t.Stage >= 2) return false;
            World w0 = sim.World;
            for (int i = 0; i < t.Part.Length && i < spec.Parts.Length; i++)
            {
                if (t.Part[i] != 0) continue;
                int kind = spec.Parts[i];
                if (i > 0 && spec.Parts[i - 1] == kind && t.Part[i - 1] == 0) continue;
                if (FreeNearFor(v, sim, kind, w0.X, w0.Y, 40d) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the sim is making now and, with a plan, the kind fills an empty part of its
        /// target.
        /// </summary>
        public static bool WantsKind(Sim sim, int kind)
        {
            if (!MakesNow(sim)) return false;
            CraftLife L = sim.Craft;
            ValeShared v = sim.World.Shared;
            if (L.Plan == null) return true;
            Thing t = ThingById(v, L.Plan.Target);
            return t != null && PartFor(t, kind) >= 0;
        }

        /// <summary>
        /// Making, in order: carry on a make plan; resume one of its own unfinished things; rebuild
        /// a crooked home part; help a friend's thing; start a new home thing from WANT_ORDER; lay
        /// stepping stones at a worn ford; hang a swing. Each option after the first has its own
        /// hashed window.
        /// </summary>
        private static bool ApproachMake(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            float[] chem = sim.Chem;
            if (chem[16] >= 150d || chem[17] >= 160d) return false;
            if (L.Plan != null)
            {
                if (L.Plan.Goal != 3 || L.Plan.Paused) return false;
                Thing target = ThingById(v, L.Plan.Target);
                if (target == null || target.Stage >= 2)
                {
                    Plans.Clear(L);
                    return false;
                }
                return Fetch(v, sim, L, target, sp);
            }
            if (sim.LifeStageIdx < 1) return false;
            Dwelling home = Hearth.HomeOfSim(sim);
            if (HS(v, sim, v.Round / 24L, 20058L) % 2u == 0u)
            {
                CraftState cs = v.Craft;
                for (int i = 0; i < cs.Things.Count; i++)
                {
                    Thing t = cs.Things[i];
                    // Category-3 things are skipped here; FinishTinker makes those instead.
                    if (t.Maker == sim.GenomeSeed && t.Stage < 2 && CraftRecipes.Of(t.Recipe).Cat != 3)
                    {
                        BeginMakePlan(v, sim, L, t);
                        return Fetch(v, sim, L, t, sp);
                    }
                }
            }
            // A rebuild needs a stage-3 home, skill 160, Chem[21] of 60, being inside and a
            // one-in-six 96-round window.
            if (home != null && home.Stage >= 3 && sim.Hearth != null && sim.Hearth.Skill >= 160 && chem[21] >= 60d
                && Hearth.Inside(v, home, sim.World.X, sim.World.Y) && HS(v, sim, v.Round / 96L, 20145L) % 6u == 0u
                && Rebuild(v, sim, L, home, sp))
                return true;
            if (HS(v, sim, v.Round / 48L, 19999L) % 3u == 0u)
            {
                Thing help = FriendThingToHelp(v, sim);
                if (help != null && Fetch(v, sim, L, help, sp)) return true;
            }
            // A new thing needs a home of stage 1 or more that is not a memorial, some known
            // recipe, a one-in-four window and the thing cap not reached.
            if (home == null || home.Memorial || home.Stage < 1 || L.Known == 0) return false;
            if (HS(v, sim, v.Round / 48L, 14926L) % 4u != 0u) return false;
            if (v.Craft.Things.Count >= CraftTune.MaxThings(v)) return false;
            for (int i = 0; i < WANT_ORDER.Length; i++)
            {
                int recipe = WANT_ORDER[i];
                int place = WANT_PLACE[i];
                RecipeSpec spec = CraftRecipes.Of(recipe);
                if (!Knows(sim, recipe) || sim.LifeStageIdx < spec.MinStage) continue;
                if (CraftRecipes.IsYard(place) && home.Stage < 3) continue;
                // The first wanted recipe the sim knows, whose place is still empty, whose needs
                // are met and whose materials lie around gets a new thing at its place point.
                if (ThingAtPlace(v, home.Id, place) == null && NeedsMet(v, sim, home, spec, place) && MaterialsAround(v, sim.World, spec))
                {
                    CraftRecipes.PlacePoint(v, home, recipe, place, out double px, out double py, out int rot);
                    if (PlaceOk(v, home, recipe, place, px, py))
                    {
                        Thing t = NewThing(v, sim, recipe, home.Id, place, px, py, rot);
                        BeginMakePlan(v, sim, L, t);
                        return Fetch(v, sim, L, t, sp);
                    }
                }
            }
            if (sim.LifeStageIdx >= 1 && Knows(sim, 2) && WayStones(v, sim, L, sp)) return true;
            if (sim.LifeStageIdx >= 2 && Knows(sim, 13) && WaySwing(v, sim, L, sp)) return true;
            return false;
        }

        /// <summary>
        /// True when each distinct part kind from 0 to 30 has a free object within 40 units; kinds
        /// outside that range are not checked.
        /// </summary>
        private static bool MaterialsAround(ValeShared v, World w0, RecipeSpec spec)
        {
            int checkedKinds = 0;
            for (int i = 0; i < spec.Parts.Length; i++)
            {
                int kind = spec.Parts[i];
                if (kind >= 0 && kind < 31 && (checkedKinds & (1 << kind)) == 0)
                {
                    checkedKinds |= 1 << kind;
                    if (FreeNear(v, w0, kind, w0.X, w0.Y, 40d) < 0) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Extra needs from NeedsMore: bit 16 a home of stage 3, bit 2 garden skill 120, bits 4 and
        /// 8 known species bits 4 and 128. Recipes 7 and 10 also need a recipe-6 thing at home, and
        /// place 7 needs recipe 9.
        /// </summary>
        private static bool NeedsMet(ValeShared v, Sim sim, Dwelling own, RecipeSpec spec, int place)
        {
            int needs = spec.NeedsMore;
            if ((needs & 16) != 0 && own.Stage < 3) return false;
            if ((needs & 2) != 0)
            {
                if (sim.Wilds == null || sim.Wilds.Garden < 120) return false;
            }
            if ((needs & 4) != 0)
            {
                if (sim.Wilds == null || (sim.Wilds.KnownSpecies & 4) == 0) return false;
            }
            if ((needs & 8) != 0)
            {
                if (sim.Wilds == null || (sim.Wilds.KnownSpecies & 128) == 0) return false;
            }
            if (spec.Id == 7 || spec.Id == 10)
            {
                if (!HomeHas(v, own.Id, 6)) return false;
            }
            if (place == 7 && !HomeHas(v, own.Id, 9)) return false;
            return true;
        }

        /// <summary>
        /// A place point must lie inside the vale margin. Yard places must also be open, clear of
        /// high water, solid ground and rooms, and, except for recipes 11 and 9, outside every
        /// other footprint.
        /// </summary>
        private static bool PlaceOk(ValeShared v, Dwelling own, int recipe, int place, double x, double y)
        {
            if (x < 0.02 || x > 0.98 || y < 0.02 || y > 0.98) return false;
            if (!CraftRecipes.IsYard(place)) return true;
            if (!World2D.IsOpen(v.Grid, x, y)) return false;
            if (v.Ground != null)
            {
                if (Ground.HighAt(v, x, y) || Ground.SolidAt(v, x, y)) return false;
            }
            if (v.Hearth != null && Hearth.InsideIndex(v, x, y) >= 0) return false;
            if (recipe == 11 || recipe == 9) return true;
            return !World2DFoot.InsideAny(v, x, y);
        }

        /// <summary>
        /// Creates a thing for the sim, unfinished with empty parts, or finished at once when the
        /// recipe has no parts; Touch marks the change.
        /// </summary>
        private static Thing NewThing(ValeShared v, Sim sim, int recipe, int home, int place, double x, double y, int rot)
        {
            CraftState cs = v.Craft;
            RecipeSpec spec = CraftRecipes.Of(recipe);
            Taste taste = Taste.Of(sim);
            Nature nature = Nature.Of(sim);
            Thing t = new Thing
            {
                Id = cs.NextId++,
                Recipe = recipe,
                Maker = sim.GenomeSeed,
                Home = home,
                Place = place,
                X = x,
                Y = y,
                Rot = rot & 15,
                Part = new byte[spec.Parts.Length],
                Stage = spec.Parts.Length == 0 ? 2 : 0,
                Born = v.Tick,
                Hue = taste.Hue,
                Group = nature.Group
            };
            cs.Things.Add(t);
            Touch(cs);
            return t;
        }

        /// <summary>
        /// Begins a make plan with one gather step per distinct plan noun among the parts and a
        /// closing step; nothing is added if Plans.Begin refuses.
        /// </summary>
        private static void BeginMakePlan(ValeShared v, Sim sim, CraftLife L, Thing t)
        {
            if (!Plans.Begin(sim, L, 3, t.Id, v.Round)) return;
            RecipeSpec spec = CraftRecipes.Of(t.Recipe);
            int nouns = 0;
            for (int i = 0; i < spec.Parts.Length; i++)
            {
                int noun = PlanNoun.OfKind(spec.Parts[i]);
                if (noun != 0 && (nouns & (1 << noun)) == 0)
                {
                    nouns |= 1 << noun;
                    Plans.Add(sim, L, Plans.Step(2, noun));
                }
            }
            Plans.Add(sim, L, Plans.Step(5, 14));
        }

        /// <summary>
        /// Goes for the nearest free object matching a missing part, looking only at the first
        /// empty slot in a run of same-kind slots. Within 4.4545 units it picks the object up and
        /// sets CarryThing, which StepCarry, DeliverPull and Arrive then follow; further off it
        /// walks there. False when nothing is found, pickup fails or Go gives up.
        /// </summary>
        private static bool Fetch(ValeShared v, Sim sim, CraftLife L, Thing t, double sp)
        {
            World w0 = sim.World;
            RecipeSpec spec = CraftRecipes.Of(t.Recipe);
            int bestIdx = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < t.Part.Length && i < spec.Parts.Length; i++)
            {
                if (t.Part[i] != 0) continue;
                int kind = spec.Parts[i];
                if (i > 0 && spec.Parts[i - 1] == kind && t.Part[i - 1] == 0) continue;
                int idx = FreeNearFor(v, sim, kind, w0.X, w0.Y, 40d);
                if (idx >= 0)
                {
                    double dist = DistU(v, w0.X, w0.Y, v.Objects[idx].X, v.Objects[idx].Y);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestIdx = idx;
                    }
                }
            }
            if (bestIdx < 0) return false;
            WorldObject obj = v.Objects[bestIdx];
            if (bestDist <= 4.454545454545454)
            {
                if (!World2DCarry.PickUp(sim, bestIdx, 8, t.Maker == sim.GenomeSeed ? null : t.Maker)) return false;
                L.CarryThing = t.Id;
                Label(v, L, 34, t.Id, t.Recipe, t.X, t.Y);
                if (Plans.Is(L, 3, t.Id)) Plans.Done(L, 2);
                return true;
            }
            if (!Go(v, sim, L, obj.X, obj.Y, sp)) return false;
            Label(v, L, 33, t.Id, t.Recipe, obj.X, obj.Y);
            return true;
        }

        /// <summary>
        /// Nearest unfinished thing within 20 units made by a friend, category 3 left out.
        /// </summary>
        private static Thing FriendThingToHelp(ValeShared v, Sim sim)
        {
            CraftState cs = v.Craft;
            Thing nearest = null;
            double nearestDist = 20d;
            World w0 = sim.World;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Stage < 2 && t.Maker != sim.GenomeSeed && World2DKin.IsFriend(sim, t.Maker) && CraftRecipes.Of(t.Recipe).Cat != 3)
                {
                    double dist = DistU(v, w0.X, w0.Y, t.X, t.Y);
                    if (dist < nearestDist)
                    {
                        nearestDist = dist;
                        nearest = t;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Where the carried object should go: for a rebuild, the stand point of the worst home
        /// part of its material; otherwise the thing named by CarryThing.
        /// </summary>
        internal static bool DeliverPull(Sim sim, out double tx, out double ty)
        {
            tx = ty = 0d;
            World w0 = sim.World;
            ValeShared v = w0 != null ? w0.Shared : null;
            CraftLife L = sim.Craft;
            if (v == null || v.Craft == null || L == null) return false;
            if (L.CarryThing == CARRY_REBUILD)
            {
                Dwelling home = Hearth.HomeOfSim(sim);
                int carry = sim.Soc.CarryIdx;
                if (home == null || carry < 0 || carry >= v.Objects.Count) return false;
                int part = CrookedPart(home, v.Objects[carry].Kind);
                if (part < 0) return false;
                Hearth.PartStand(v, home, part, out tx, out ty);
                return true;
            }
            Thing t = ThingById(v, L.CarryThing);
            if (t == null) return false;
            tx = t.X;
            ty = t.Y;
            return true;
        }

        /// <summary>
        /// Keeps a carried object on the sim each step, dropping it when the sim sleeps, hunger
        /// reaches 150, crafting is off, or the target no longer takes it: for a rebuild, no home
        /// part of its kind; for a finished thing, anything but a basket with room; for an
        /// unfinished thing, no empty part of that kind.
        /// </summary>
        internal static void StepCarry(Sim sim)
        {
            World w0 = sim.World;
            int carry = sim.Soc.CarryIdx;
            ValeShared v = w0 != null ? w0.Shared : null;
            if (carry < 0 || v == null || carry >= v.Objects.Count || v.Objects[carry] == null || !v.Objects[carry].Carried)
            {
                sim.Soc.CarryIdx = -1;
                sim.Play.CarryWhy = 0;
                sim.Play.CarryFor = null;
                return;
            }
            WorldObject obj = v.Objects[carry];
            obj.X = w0.X;
            obj.Y = w0.Y;
            CraftLife L = sim.Craft;
            bool drop = Mind.IsAsleep(sim) || sim.Chem[16] >= 150d || v.Craft == null || v.Craft.Disabled || L == null;
            if (!drop)
            {
                if (L.CarryThing == CARRY_REBUILD)
                {
                    Dwelling home = Hearth.HomeOfSim(sim);
                    drop = home == null || CrookedPart(home, obj.Kind) < 0;
                }
                else
                {
                    Thing t = ThingById(v, L.CarryThing);
                    drop = t == null || (t.Stage >= 2 ? t.Recipe != 3 || (t.Contents & 255) >= 3 : PartFor(t, obj.Kind) < 0);
                }
            }
            if (drop)
            {
                World2DBuild.Drop(sim);
                if (L != null) L.CarryThing = -1;
            }
        }

        /// <summary>
        /// When an idle sim carrying for a target comes within 1.6 units of it, a make act (1)
        /// starts: 8 rounds, or 14 with a young watcher to teach. ActRecipe becomes 22 when there
        /// is no thing, as in a rebuild.
        /// </summary>
        internal static void Arrive(Sim sim)
        {
            World w0 = sim.World;
            ValeShared v = w0.Shared;
            CraftLife L = sim.Craft;
            if (v == null || v.Craft == null || v.Craft.Disabled || L == null || CraftAct.Owned(L.Act)) return;
            if (!DeliverPull(sim, out double tx, out double ty)) return;
            if (DistU(v, w0.X, w0.Y, tx, ty) > 1.6) return;
            int rounds = 8;
            if (YoungWatcher(v, sim) >= 0) rounds += 6;
            Thing t = L.CarryThing >= 0 ? ThingById(v, L.CarryThing) : null;
            StartAct(v, L, 1, rounds, t != null ? t.Id : -1, t != null ? t.Recipe : 22, tx, ty);
        }

        /// <summary>
        /// Index of the first resident at least two life stages younger, awake, not carried and
        /// within 6 units who does not know the recipe being made; with no thing any such resident
        /// counts. -1 otherwise.
        /// </summary>
        internal static int YoungWatcher(ValeShared v, Sim maker)
        {
            if (v.Snap == null) return -1;
            World w0 = maker.World;
            CraftLife L = maker.Craft;
            Thing t = L != null && L.CarryThing >= 0 ? ThingById(v, L.CarryThing) : null;
            int recipe = t != null ? t.Recipe : -1;
            for (int i = 0; i < v.Residents.Count && i < v.Snap.Length; i++)
            {
                Sim r = v.Residents[i];
                NeighbourSnap snap = v.Snap[i];
                if (r != null && !ReferenceEquals(r, maker) && snap != null && snap.Alive && !snap.Asleep && !snap.Carried
                    && maker.LifeStageIdx - r.LifeStageIdx >= 2 && !(DistU(v, w0.X, w0.Y, snap.X, snap.Y) > 6d))
                {
                    if (recipe < 0 || !Knows(r, recipe)) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Ends a make act. A rebuild carry goes to FinishRebuild, a basket stores the carry, and a
        /// missing or finished thing or an unneeded kind drops it. Otherwise a young watcher may
        /// get a lesson and the skill check may drop the object; on success the part and further
        /// same-kind parts take the sim's neatness, helpers and bonds are recorded, the stage is
        /// recomputed and Done runs when the thing first reaches stage 2.
        /// </summary>
        private static void FinishMake(ValeShared v, Sim sim, CraftLife L)
        {
            int carry = sim.Soc.CarryIdx;
            if (carry < 0 || carry >= v.Objects.Count) return;
            if (L.CarryThing == CARRY_REBUILD)
            {
                FinishRebuild(v, sim, L);
                return;
            }
            Thing t = ThingById(v, L.CarryThing);
            if (t != null && t.Recipe == 3 && t.Stage >= 2)
            {
                if (!Store(v, sim, t)) World2DBuild.Drop(sim);
                L.CarryThing = -1;
                return;
            }
            if (t == null || t.Stage >= 2)
            {
                World2DBuild.Drop(sim);
                L.CarryThing = -1;
                return;
            }
            int kind = v.Objects[carry].Kind;
            int part = PartFor(t, kind);
            if (part < 0)
            {
                World2DBuild.Drop(sim);
                L.CarryThing = -1;
                return;
            }
            CraftState cs = v.Craft;
            int watcher = YoungWatcher(v, sim);
            if (watcher >= 0)
            {
                Sim young = v.Residents[watcher];
                Glimpse(v, young, t.Recipe, 60, sim.GenomeSeed, 4);
                L.Taught++;
                cs.Lessons++;
                First(sim, L, 16, "showed a young one how to make a " + CraftRecipes.Of(t.Recipe).Name);
                // In one case of three the lesson hands the object over: it is dropped beside the
                // watcher and the part stays empty.
                if (HS(v, sim, v.Round, 18957L) % 3u == 0u)
                {
                    WorldObject obj = v.Objects[carry];
                    World2DBuild.Drop(sim);
                    double hx = v.Snap[watcher].X;
                    double hy = v.Snap[watcher].Y;
                    World2DFoot.ThingAt(v, obj.Kind, carry, ref hx, ref hy);
                    obj.X = hx;
                    obj.Y = hy;
                    L.CarryThing = -1;
                    return;
                }
            }
            int skill = sim.Hearth != null ? sim.Hearth.Skill : 0;
            // Failure chance in 1000 is 300 * (255 - skill) / 255, from 300 at skill 0 to none at
            // 255; the object is only dropped and CarryThing is kept.
            if (HS(v, sim, v.Round, 61618L) % 1000u < (uint)(300 * (255 - skill) / 255))
            {
                World2DBuild.Drop(sim);
                return;
            }
            byte neat = NeatOfLife(sim);
            t.Part[part] = neat;
            UseCarried(v, sim);
            // The one delivered object fills up to three more empty slots of the same kind at the
            // same neatness.
            for (int n = 1; n < 4; n++)
            {
                int more = PartFor(t, kind);
                if (more < 0) break;
                t.Part[more] = neat;
            }
            SkillUp(sim);
            if (t.Maker != sim.GenomeSeed)
            {
                AddHelper(t, sim.GenomeSeed);
                World2DKin.Bump(sim, t.Maker, 2d);
                Sim maker = ResidentOf(v, t.Maker);
                if (maker != null) World2DKin.Bump(maker, sim.GenomeSeed, 2d);
                L.Helped++;
                First(sim, L, 65536, "helped a friend make a " + CraftRecipes.Of(t.Recipe).Name);
            }
            // Stage before placing is kept so Done runs only on the step that reaches stage 2.
            int stageBefore = t.Stage;
            t.Stage = CraftRecipes.StageOf(t.Part);
            Touch(cs);
            BiochemStep.FireStim(sim, 1, 24d, 0);
            BiochemStep.FireStim(sim, 17, 90d, 0);
            BiochemStep.FireStim(sim, 19, 120d, 0);
            World2DSoc.Credit(sim, kind, 0.5, 1);
            Watchers(v, sim, t.Recipe);
            if (t.Stage >= 2 && stageBefore < 2) Done(v, sim, t);
            World2DFoot.Rebuild(v);
        }

        /// <summary>
        /// Up to four distinct helper seeds per thing, never the maker.
        /// </summary>
        private static void AddHelper(Thing t, string seed)
        {
            if (seed == null || seed == t.Maker || t.Helpers.Contains(seed) || t.Helpers.Count >= 4) return;
            t.Helpers.Add(seed);
        }

        /// <summary>
        /// Stamps completion and credits the maker, who need not be the sim that set the last part:
        /// counts, milestone, a strong stim, a value update and clearing its make plan for this
        /// thing.
        /// </summary>
        private static void Done(ValeShared v, Sim setter, Thing t)
        {
            CraftState cs = v.Craft;
            t.Done = v.Tick;
            cs.Made++;
            Sim maker = ResidentOf(v, t.Maker);
            if (maker != null && maker.Alive)
            {
                CraftLife L = LifeOf(maker);
                L.Made++;
                First(maker, L, 2, "made its first " + CraftRecipes.Of(t.Recipe).Name);
                if (Plans.Is(L, 3, t.Id)) Plans.Clear(L);
                BiochemStep.FireStim(maker, 21, 255d, 0);
                MindEye.Value(maker, CraftMaterials.FeaturesOf(t), 0.3);
            }
            NoteFirst(v, t.Recipe, t.Maker, 2);
        }

        /// <summary>
        /// Finds the worst home part whose neatness is more than 40 below what the sim builds now
        /// and fetches a free object of its material, carrying with CARRY_REBUILD. With build
        /// neatness 180, a part at 120 qualifies (120 + 40 &lt; 180) but one at 150 does not.
        /// </summary>
        private static bool Rebuild(ValeShared v, Sim sim, CraftLife L, Dwelling own, double sp)
        {
            byte neat = NeatOfLife(sim);
            int worst = -1;
            byte worstNeat = 255;
            PartDef[] parts = Hearth.PARTS[own.Form];
            for (int i = 0; i < own.Part.Length && i < parts.Length; i++)
            {
                if (own.Part[i] != 0 && own.Part[i] + 40 < neat && own.Part[i] < worstNeat)
                {
                    worstNeat = own.Part[i];
                    worst = i;
                }
            }
            if (worst < 0) return false;
            int mat = parts[worst].Mat;
            World w0 = sim.World;
            int idx = FreeNearFor(v, sim, mat, w0.X, w0.Y, 40d);
            if (idx < 0) return false;
            WorldObject obj = v.Objects[idx];
            if (DistU(v, w0.X, w0.Y, obj.X, obj.Y) <= 4.454545454545454)
            {
                if (!World2DCarry.PickUp(sim, idx, 8, null)) return false;
                L.CarryThing = CARRY_REBUILD;
                Label(v, L, 34, -1, 22, own.X, own.Y);
                return true;
            }
            if (!Go(v, sim, L, obj.X, obj.Y, sp)) return false;
            Label(v, L, 33, -1, 22, obj.X, obj.Y);
            return true;
        }

        /// <summary>
        /// Worst set home part of a material, with no margin test; FinishRebuild makes that test
        /// again on arrival.
        /// </summary>
        private static int CrookedPart(Dwelling own, int kind)
        {
            PartDef[] parts = Hearth.PARTS[own.Form];
            int worst = -1;
            byte worstNeat = 255;
            for (int i = 0; i < own.Part.Length && i < parts.Length; i++)
            {
                if (own.Part[i] != 0 && parts[i].Mat == kind && own.Part[i] < worstNeat)
                {
                    worstNeat = own.Part[i];
                    worst = i;
                }
            }
            return worst;
        }

        /// <summary>
        /// Replaces the worst matching home part with the sim's neatness if that still improves it
        /// by more than 40; otherwise the object is dropped.
        /// </summary>
        private static void FinishRebuild(ValeShared v, Sim sim, CraftLife L)
        {
            Dwelling home = Hearth.HomeOfSim(sim);
            int carry = sim.Soc.CarryIdx;
            if (home == null || carry < 0)
            {
                World2DBuild.Drop(sim);
                L.CarryThing = -1;
                return;
            }
            int part = CrookedPart(home, v.Objects[carry].Kind);
            byte neat = NeatOfLife(sim);
            if (part < 0 || home.Part[part] + 40 >= neat)
            {
                World2DBuild.Drop(sim);
                L.CarryThing = -1;
                return;
            }
            home.Part[part] = neat;
            UseCarried(v, sim);
            Hearth.LifeOf(sim).Built++;
            SkillUp(sim);
            Hearth.Touch(v, home);
            BiochemStep.FireStim(sim, 1, 12d, 0);
            BiochemStep.FireStim(sim, 17, 90d, 0);
            WorldStep.LogLife(sim, "milestone", "rebuilt a crooked part of its home, neater");
        }

        /// <summary>
        /// Starts stepping stones at the first ford with wear of STONES_WEAR or more and no stones
        /// within 4 units, turned across the channel as in BridgeSite; one 96-round window in four
        /// allows it.
        /// </summary>
        private static bool WayStones(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (v.Ground == null || v.Wilds == null || HS(v, sim, v.Round / 96L, 22286L) % 4u != 0u) return false;
            for (int ch = 0; ch < Ground.ChannelCount(v); ch++)
            {
                if (!Ground.FordPoint(v, ch, out double fx, out double fy) || WearAt(v, fx, fy) < STONES_WEAR) continue;
                bool already = false;
                CraftState cs = v.Craft;
                for (int i = 0; i < cs.Things.Count; i++)
                {
                    Thing t = cs.Things[i];
                    if (t.Recipe == 2 && DistU(v, t.X, t.Y, fx, fy) < 4d)
                    {
                        already = true;
                        break;
                    }
                }
                if (!already && cs.Things.Count < CraftTune.MaxThings(v) && ChannelDir(v, ch, fx, fy, out double dx, out double dy))
                {
                    int rot = 0;
                    double bestCross = -2d;
                    for (int i = 0; i < 16; i++)
                    {
                        double cross = Hearth.DX16[i] * dy - Hearth.DY16[i] * dx;
                        if (cross > bestCross)
                        {
                            bestCross = cross;
                            rot = i;
                        }
                    }
                    Thing stones = NewThing(v, sim, 2, -1, -1, fx, fy, rot);
                    BeginMakePlan(v, sim, L, stones);
                    return Fetch(v, sim, L, stones, sp);
                }
            }
            return false;
        }

        /// <summary>
        /// Starts a swing between the first pair of standing stem giants within 30 units whose edge
        /// gap is 3 to 6 units, at their midpoint when that is open, free of high water and not
        /// within 2 units of another swing. Rot is the compass direction with the largest dot
        /// product against the trunk-to-trunk line, so it follows that line.
        /// </summary>
        private static bool WaySwing(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (v.Ground == null || HS(v, sim, v.Round / 96L, 21271L) % 6u != 0u) return false;
            int giants = Ground.GiantCount(v);
            World w0 = sim.World;
            CraftState cs = v.Craft;
            if (cs.Things.Count >= CraftTune.MaxThings(v)) return false;
            for (int q = 0; q < giants; q++)
            {
                if (!Ground.GiantAt(v, q, out GiantRead first) || first.Float || !GiantKind.Stem(first.Kind)
                    || DistU(v, w0.X, w0.Y, first.X, first.Y) > 30d)
                    continue;
                for (int s = q + 1; s < giants; s++)
                {
                    if (!Ground.GiantAt(v, s, out GiantRead second) || second.Float || !GiantKind.Stem(second.Kind)) continue;
                    double gap = DistU(v, first.X, first.Y, second.X, second.Y) - first.R - second.R;
                    if (gap < 3d || gap > 6d) continue;
                    double mx = (first.X + second.X) * 0.5;
                    double my = (first.Y + second.Y) * 0.5;
                    bool already = false;
                    for (int i = 0; i < cs.Things.Count; i++)
                    {
                        Thing t = cs.Things[i];
                        if (t.Recipe == 13 && DistU(v, t.X, t.Y, mx, my) < 2d)
                        {
                            already = true;
                            break;
                        }
                    }
                    if (already || !World2DFoot.OpenFor(v, mx, my)) continue;
                    if (v.Ground != null && Ground.HighAt(v, mx, my)) continue;
                    World2D.Unit(second.X - first.X, second.Y - first.Y, out double ux, out double uy);
                    int rot = 0;
                    double bestDot = -2d;
                    for (int i = 0; i < 16; i++)
                    {
                        double dot = Hearth.DX16[i] * ux + Hearth.DY16[i] * uy;
                        if (dot > bestDot)
                        {
                            bestDot = dot;
                            rot = i;
                        }
                    }
                    Thing swing = NewThing(v, sim, 13, -1, -1, mx, my, rot);
                    BeginMakePlan(v, sim, L, swing);
                    return Fetch(v, sim, L, swing, sp);
                }
            }
            return false;
        }

        /// <summary>
        /// Tinkering: with a stage-3 home and recipe 20 known, a trinket act may start while inside
        /// the home if it holds two treasure kinds. Otherwise one 48-round window in four lets it
        /// make a missing thing of recipe 0, 14 or 15 from materials lying together by the nearest
        /// first-part object.
        /// </summary>
        private static bool ApproachTinker(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (L.Plan != null || L.Holding >= 0 || sim.LifeStageIdx < 1) return false;
            float[] chem = sim.Chem;
            if (chem[16] >= 130d) return false;
            Dwelling home = Hearth.HomeOfSim(sim);
            if (home != null && home.Stage >= 3 && Knows(sim, 20))
            {
                if (sim.Chem[29] >= 80d || chem[21] >= 60d)
                {
                    if (L.Gift == null && Hearth.Inside(v, home, sim.World.X, sim.World.Y)
                        && HS(v, sim, v.Round / 96L, 28993L) % 5u == 0u && TrinketKinds(sim, home) >= 2)
                    {
                        StartAct(v, L, 2, 16, -1, 20, home.X, home.Y);
                        return true;
                    }
                }
            }
            if (HS(v, sim, v.Round / 48L, 28994L) % 4u != 0u) return false;
            foreach (int recipe in new int[] { 0, 14, 15 })
            {
                if (!Knows(sim, recipe) || CarriedOf(v, sim.GenomeSeed, recipe) != null) continue;
                // Recipe 0 also needs garden skill 40 or Chem[22] of 80; the other recipes pass.
                if (recipe != 0 || (sim.Wilds != null && sim.Wilds.Garden >= 40) || sim.Chem[22] >= 80f)
                {
                    RecipeSpec spec = CraftRecipes.Of(recipe);
                    World w0 = sim.World;
                    int idx = FreeNearFor(v, sim, spec.Parts[0], w0.X, w0.Y, 24d);
                    if (idx < 0) continue;
                    WorldObject obj = v.Objects[idx];
                    if (!MatsAt(v, w0, spec, obj.X, obj.Y)) continue;
                    if (DistU(v, w0.X, w0.Y, obj.X, obj.Y) <= 4.454545454545454)
                    {
                        StartAct(v, L, 2, 16, -1, recipe, obj.X, obj.Y);
                        return true;
                    }
                    if (!Go(v, sim, L, obj.X, obj.Y, sp)) return false;
                    Label(v, L, 33, -1, recipe, obj.X, obj.Y);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when each part slot finds a matching free object within 3 units of (x, y), not
        /// reusing the objects held in first and second; nothing is taken.
        /// </summary>
        private static bool MatsAt(ValeShared v, World w0, RecipeSpec spec, double x, double y)
        {
            int first = -1;
            int second = -1;
            for (int p = 0; p < spec.Parts.Length; p++)
            {
                int found = -1;
                double bestDist = 3d;
                int held = World2DStep.HeldRaw(w0);
                for (int i = 0; i < v.Objects.Count; i++)
                {
                    WorldObject obj = v.Objects[i];
                    if (obj != null && obj.Present && !obj.Carried && !obj.Locked && i != held && obj.Fresh <= 0
                        && obj.Kind == spec.Parts[p] && i != first && i != second)
                    {
                        double dist = DistU(v, x, y, obj.X, obj.Y);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            found = i;
                        }
                    }
                }
                if (found < 0) return false;
                if (first < 0) first = found;
                else second = found;
            }
            return true;
        }

        /// <summary>
        /// Same search as MatsAt, then consumes up to three found objects; when any slot fails
        /// nothing is consumed.
        /// </summary>
        private static bool UseMats(ValeShared v, World w0, RecipeSpec spec, double x, double y)
        {
            int first = -1;
            int second = -1;
            int third = -1;
            for (int p = 0; p < spec.Parts.Length; p++)
            {
                int found = -1;
                double bestDist = 3d;
                int held = World2DStep.HeldRaw(w0);
                for (int i = 0; i < v.Objects.Count; i++)
                {
                    WorldObject obj = v.Objects[i];
                    if (obj != null && obj.Present && !obj.Carried && !obj.Locked && i != held && obj.Fresh <= 0
                        && obj.Kind == spec.Parts[p] && i != first && i != second)
                    {
                        double dist = DistU(v, x, y, obj.X, obj.Y);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            found = i;
                        }
                    }
                }
                if (found < 0) return false;
                if (p == 0) first = found;
                else if (p == 1) second = found;
                else third = found;
            }
            if (first >= 0) World2DStep.Consume2D(w0, first);
            if (second >= 0) World2DStep.Consume2D(w0, second);
            if (third >= 0) World2DStep.Consume2D(w0, third);
            return true;
        }

        /// <summary>
        /// Ends tinkering: recipe 20 makes a trinket; otherwise, if the sim has no such thing yet
        /// and the cap allows, the materials are used up and a finished thing appears in its hand
        /// (State bit 4 and Holding set).
        /// </summary>
        private static void FinishTinker(ValeShared v, Sim sim, CraftLife L)
        {
            if (L.ActRecipe == 20)
            {
                MakeTrinket(v, sim, L);
                return;
            }
            int recipe = L.ActRecipe;
            RecipeSpec spec = CraftRecipes.Of(recipe);
            if (spec == null || spec.Cat != 3 || CarriedOf(v, sim.GenomeSeed, recipe) != null) return;
            CraftState cs = v.Craft;
            if (cs.Things.Count >= CraftTune.MaxThings(v)) return;
            if (!UseMats(v, sim.World, spec, L.ActX, L.ActY)) return;
            Dwelling home = Hearth.HomeOfSim(sim);
            byte neat = NeatOfLife(sim);
            Thing tool = NewThing(v, sim, recipe, home != null ? home.Id : -1, -1, sim.World.X, sim.World.Y, 0);
            for (int i = 0; i < tool.Part.Length; i++) tool.Part[i] = neat;
            tool.Stage = 2;
            tool.Done = v.Tick;
            tool.State |= 4;
            L.Holding = tool.Id;
            L.CupFull = false;
            L.Made++;
            cs.Made++;
            SkillUp(sim);
            First(sim, L, 2, "made its first " + spec.Name);
            BiochemStep.FireStim(sim, 1, 12d, 0);
            Watchers(v, sim, recipe);
            NoteFirst(v, recipe, sim.GenomeSeed, 2);
            Touch(cs);
        }

        /// <summary>
        /// Puts the held thing down by clearing its in-hand bit; it stays a finished thing of its
        /// maker.
        /// </summary>
        internal static void PutAway(ValeShared v, Sim sim, CraftLife L)
        {
            Thing t = ThingById(v, L.Holding);
            if (t != null)
            {
                t.State &= ~4;
                Touch(v.Craft);
            }
            L.Holding = -1;
            L.CupFull = false;
        }

        /// <summary>
        /// Puts the maker's finished thing of a recipe in hand, keeping it if already held and
        /// putting away a different one first; fails while carrying an object or with no such
        /// thing.
        /// </summary>
        internal static bool TakeUp(ValeShared v, Sim sim, CraftLife L, int recipe)
        {
            if (L.Holding >= 0)
            {
                Thing held = ThingById(v, L.Holding);
                if (held != null && held.Recipe == recipe) return true;
                PutAway(v, sim, L);
            }
            if (sim.Soc.CarryIdx >= 0) return false;
            Thing tool = CarriedOf(v, sim.GenomeSeed, recipe);
            if (tool == null) return false;
            tool.State |= 4;
            L.Holding = tool.Id;
            L.CupFull = false;
            Touch(v.Craft);
            return true;
        }

        /// <summary>
        /// Material kinds that count as treasures for trinkets.
        /// </summary>
        private static bool Treasure(int kind)
        {
            return kind == 17 || kind == 18 || kind == 19 || kind == 8 || kind == 15 || kind == 2 || kind == 14 || kind == 9;
        }

        /// <summary>
        /// Number of distinct treasure kinds among the home's plain decor (Craft 0).
        /// </summary>
        private static int TrinketKinds(Sim sim, Dwelling h)
        {
            int seen = 0;
            int count = 0;
            for (int i = 0; i < h.Decor.Count; i++)
            {
                DecorItem item = h.Decor[i];
                if (item.Craft == 0 && Treasure(item.Kind) && (seen & (1 << item.Kind)) == 0)
                {
                    seen |= 1 << item.Kind;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Index of the plain treasure decor the sim values most, by its kind's valence plus hash
        /// jitter under 0.01 that breaks ties, skipping the given indices and kinds; -1 if none.
        /// </summary>
        internal static int BestTreasure(ValeShared v, Sim sim, Dwelling own, int i0, int i1, int k0, int k1)
        {
            float[] valence = sim.KindValence;
            int best = -1;
            double bestValue = double.MinValue;
            for (int i = 0; i < own.Decor.Count; i++)
            {
                DecorItem item = own.Decor[i];
                if (item.Craft != 0 || !Treasure(item.Kind) || i == i0 || i == i1 || item.Kind == k0 || item.Kind == k1) continue;
                double value = valence != null && item.Kind < valence.Length && Js.IsFinite(valence[item.Kind]) ? valence[item.Kind] : 0f;
                value += (HS(v, sim, own.Id * 31 + i, 28995L) & 255u) / 25600d;
                if (value > bestValue)
                {
                    bestValue = value;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Makes a trinket from two or three of the home's treasures, stopping at two in half the
        /// draws, with a loose kind-2 or kind-14 object within 3 units as a third material when
        /// needed. The chosen decor is removed, then the trinket goes to the keepsakes (one in
        /// three, when sim.HandT is within 1800 bio ticks), else to the best friend as a planned
        /// gift (one in three, bond 120 and a friend home), else to its own home.
        /// </summary>
        private static void MakeTrinket(ValeShared v, Sim sim, CraftLife L)
        {
            Dwelling home = Hearth.HomeOfSim(sim);
            if (home == null) return;
            int k0 = -1, k1 = -1, k2 = -1;
            int i0 = -1, i1 = -1, i2 = -1;
            for (int s = 0; s < 3; s++)
            {
                int pick = BestTreasure(v, sim, home, i0, i1, k0, k1);
                if (pick < 0) break;
                if (s == 0)
                {
                    i0 = pick;
                    k0 = home.Decor[pick].Kind;
                }
                else if (s == 1)
                {
                    i1 = pick;
                    k1 = home.Decor[pick].Kind;
                }
                else
                {
                    i2 = pick;
                    k2 = home.Decor[pick].Kind;
                }
                if (s == 1 && HS(v, sim, v.Round, 28996L) % 2u == 0u) break;
            }
            // Fewer than two treasures: no trinket, and nothing is removed.
            if (k1 < 0) return;
            int v0 = i0 >= 0 ? home.Decor[i0].Var : 0;
            int v1 = i1 >= 0 ? home.Decor[i1].Var : 0;
            int v2 = i2 >= 0 ? home.Decor[i2].Var : 0;
            int loose = -1;
            if (k2 < 0)
            {
                World w0 = sim.World;
                loose = FreeNear(v, w0, 2, w0.X, w0.Y, 3d);
                if (loose < 0) loose = FreeNear(v, w0, 14, w0.X, w0.Y, 3d);
                if (loose >= 0 && v.Objects[loose].Kind != k0 && v.Objects[loose].Kind != k1)
                    k2 = v.Objects[loose].Kind;
                else
                    loose = -1;
            }
            int design = DesignOf(v, sim, k0, k1, k2);
            int mats = PackMats(k0, k1, k2, v0, v1, v2);
            int hue = TrinketHue(v, sim);
            RemoveDesc(home, i0, i1, i2);
            if (loose >= 0) World2DStep.Consume2D(sim.World, loose);
            Hearth.Touch(v, home);
            DecorItem item = new DecorItem
            {
                Kind = k0,
                Var = 0,
                Hue = hue,
                Slot = 0,
                Tick = v.Tick,
                By = "",
                Craft = design,
                Mats = mats,
                Maker = sim.GenomeSeed
            };
            CraftState cs = v.Craft;
            L.Trinkets++;
            cs.Trinkets++;
            First(sim, L, 4, "made its first trinket -- a " + TrinketDesign.KEYS[design]);
            BiochemStep.FireStim(sim, 1, 24d, 0);
            Watchers(v, sim, 20);
            NoteFirst(v, 20, sim.GenomeSeed, 2);
            if (sim.Wilds != null && sim.HandT.HasValue && sim.Clocks.Bio - sim.HandT.Value <= 1800L && HS(v, sim, v.Round, 28997L) % 3u == 0u)
            {
                // Keepsakes hold at most 12, the oldest dropped first.
                WildsLife wl = sim.Wilds;
                while (wl.Keepsakes.Count >= 12) wl.Keepsakes.RemoveAt(0);
                wl.Keepsakes.Add(new Keepsake
                {
                    Kind = k0,
                    Rare = false,
                    Tick = v.Tick,
                    ObjId = 0,
                    Day = sim.Days,
                    Craft = design,
                    Mats = mats,
                    Hue = hue
                });
                L.Given++;
                cs.Gifts++;
                First(sim, L, 8, "made a " + TrinketDesign.KEYS[design] + " for you");
                BiochemStep.FireStim(sim, 13, 70d, 0);
                return;
            }
            string friendSeed = World2DKin.BestFriend(sim);
            Sim friend = friendSeed != null ? ResidentOf(v, friendSeed) : null;
            if (friend != null && friend.Alive && World2DKin.BondOf(sim, friendSeed) >= 120d && Hearth.HomeOfSim(friend) != null
                && HS(v, sim, v.Round, 28998L) % 3u == 0u)
            {
                L.Gift = item;
                L.GiftFor = v.Residents.IndexOf(friend);
                if (Plans.Begin(sim, L, 7, L.GiftFor, v.Round))
                {
                    Plans.Add(sim, L, Plans.Step(1, 13));
                    Plans.Add(sim, L, Plans.Step(9, 14));
                }
                return;
            }
            Keep(v, sim, home, item);
        }

        /// <summary>
        /// Places an item in the sim's own home and copies the craft fields onto the new entry,
        /// read as the last Decor item; false when no spot is found or placement fails.
        /// </summary>
        private static bool Keep(ValeShared v, Sim sim, Dwelling own, DecorItem item)
        {
            int at = Hearth.Choose(v, sim, own, item.Kind, item.Hue, "", out int slot, true);
            if (at < 0) return false;
            if (!Hearth.PlaceAt(v, own, item.Kind, 0, item.Hue, "", at, slot)) return false;
            DecorItem placed = own.Decor[own.Decor.Count - 1];
            placed.Craft = item.Craft;
            placed.Mats = item.Mats;
            placed.Maker = item.Maker;
            placed.Tick = item.Tick;
            Hearth.Touch(v, own);
            return true;
        }

        /// <summary>
        /// Designs that fit the material mix are gathered in order, up to seven, and one is drawn
        /// by hashing the kinds; with no fit it falls back to 1 for kind 18, else 7 for kind 17,
        /// else 2.
        /// </summary>
        private static int DesignOf(ValeShared v, Sim sim, int k0, int k1, int k2)
        {
            int count = 0;
            int c0 = 0, c1 = 0, c2 = 0, c3 = 0, c4 = 0, c5 = 0, c6 = 0;
            if (Has3(k0, k1, k2, 18) && Has3(k0, k1, k2, 17)) Cand(ref count, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, 1);
            if (Has3(k0, k1, k2, 19)) Cand(ref count, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, 2);
            if (Has3(k0, k1, k2, 8)) Cand(ref count, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, 3);
            if (Has3(k0, k1, k2, 15) && !Has3(k0, k1, k2, 17)) Cand(ref count, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, 4);
            if (Has3(k0, k1, k2, 2)) Cand(ref count, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, 5);
            if (Has3(k0, k1, k2, 14)) Cand(ref count, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, 6);
            if (Has3(k0, k1, k2, 17) && Has3(k0, k1, k2, 15)) Cand(ref count, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, 7);
            if (count == 0)
            {
                if (Has3(k0, k1, k2, 18)) return 1;
                if (Has3(k0, k1, k2, 17)) return 7;
                return 2;
            }
            switch ((int)(HS(v, sim, k0 * 41 + k1 * 7 + k2, 28999L) % (uint)count))
            {
                case 0:
                    return c0;
                case 1:
                    return c1;
                case 2:
                    return c2;
                case 3:
                    return c3;
                case 4:
                    return c4;
                case 5:
                    return c5;
                default:
                    return c6;
            }
        }

        private static bool Has3(int k0, int k1, int k2, int k)
        {
            return k0 == k || k1 == k || k2 == k;
        }

        /// <summary>
        /// Stores design d in the next of seven slots and counts it.
        /// </summary>
        private static void Cand(ref int n, ref int c0, ref int c1, ref int c2, ref int c3, ref int c4, ref int c5, ref int c6, int d)
        {
            switch (n)
            {
                case 0:
                    c0 = d;
                    break;
                case 1:
                    c1 = d;
                    break;
                case 2:
                    c2 = d;
                    break;
                case 3:
                    c3 = d;
                    break;
                case 4:
                    c4 = d;
                    break;
                case 5:
                    c5 = d;
                    break;
                default:
                    c6 = d;
                    break;
            }
            n = n + 1;
        }

        /// <summary>
        /// Removes up to three decor entries, highest index first, so no removal shifts an entry
        /// still to go; negative indices are ignored. With 2 and 5, entry 5 goes first, then 2.
        /// </summary>
        private static void RemoveDesc(Dwelling h, int a, int b, int c)
        {
            for (int n = 0; n < 3; n++)
            {
                int highest = Math.Max(a, Math.Max(b, c));
                if (highest < 0) return;
                if (highest < h.Decor.Count) h.Decor.RemoveAt(highest);
                if (a == highest) a = -1;
                else if (b == highest) b = -1;
                else c = -1;
            }
        }

        /// <summary>
        /// Hue from taste: colour 0 stays within 20 degrees of the sim's hue, colour 1 within 15 of
        /// the opposite hue, any other value is random. Hue 350, colour 0 and a draw of 30 give
        /// (350 + 30 - 20 + 360) % 360 = 0.
        /// </summary>
        private static int TrinketHue(ValeShared v, Sim sim)
        {
            Taste taste = Taste.Of(sim);
            uint h = HS(v, sim, v.Round, 29000L);
            if (taste.Colour == 0) return (taste.Hue + (int)(h % 41u) - 20 + 360) % 360;
            if (taste.Colour == 1) return (taste.Hue + 180 + (int)(h % 31u) - 15 + 360) % 360;
            return (int)(h % 360u);
        }

        /// <summary>
        /// Delivers a planned gift: walk to the friend's door, wait there until the friend is
        /// inside, then place it in the friend's home. With no friend home, after more than 720
        /// rounds of waiting, or when placing fails, the gift is kept at home instead.
        /// </summary>
        private static bool ApproachGive(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (L.Gift == null) return false;
            Sim friend = L.GiftFor >= 0 && L.GiftFor < v.Residents.Count ? v.Residents[L.GiftFor] : null;
            Dwelling friendHome = friend != null && friend.Alive ? Hearth.HomeOfSim(friend) : null;
            Dwelling ownHome = Hearth.HomeOfSim(sim);
            if (friendHome == null)
            {
                if (ownHome != null) Keep(v, sim, ownHome, L.Gift);
                L.Gift = null;
                L.GiftFor = -1;
                Plans.Clear(L);
                return false;
            }
            Hearth.DoorPoints(v, friendHome, out double doorX, out double doorY, out _, out _);
            World w0 = sim.World;
            if (DistU(v, w0.X, w0.Y, doorX, doorY) > 2d)
            {
                if (!Go(v, sim, L, doorX, doorY, sp)) return false;
                Label(v, L, 39, -1, 20, doorX, doorY);
                return true;
            }
            bool friendIn = friend.World != null && Hearth.Inside(v, friendHome, friend.World.X, friend.World.Y);
            if (!friendIn)
            {
                if (L.ActRound >= 0L && L.Act == 39 && v.Round - L.ActRound > 720L && ownHome != null)
                {
                    Keep(v, sim, ownHome, L.Gift);
                    L.Gift = null;
                    L.GiftFor = -1;
                    Plans.Clear(L);
                    return false;
                }
                Face(w0, friendHome.X, friendHome.Y);
                // Labelling only on a change of act keeps ActRound at the start of the wait that
                // the 720-round test measures.
                if (L.Act != 39) Label(v, L, 39, -1, 20, doorX, doorY);
                return true;
            }
            DecorItem gift = L.Gift;
            int at = Hearth.Choose(v, friend, friendHome, gift.Kind, gift.Hue, sim.GenomeSeed, out int slot, false);
            if (at >= 0 && Hearth.PlaceAt(v, friendHome, gift.Kind, 0, gift.Hue, sim.GenomeSeed, at, slot))
            {
                DecorItem placed = friendHome.Decor[friendHome.Decor.Count - 1];
                placed.Craft = gift.Craft;
                placed.Mats = gift.Mats;
                placed.Maker = gift.Maker;
                placed.Tick = v.Tick;
                Hearth.Touch(v, friendHome);
                World2DKin.Bump(sim, friend.GenomeSeed, 8d);
                World2DKin.Bump(friend, sim.GenomeSeed, 8d);
                L.Given++;
                v.Craft.Gifts++;
                First(sim, L, 8, "gave its friend a " + TrinketDesign.KEYS[gift.Craft] + " it made");
                CraftLife friendLife = LifeOf(friend);
                First(friend, friendLife, 2097152, "was given a " + TrinketDesign.KEYS[gift.Craft] + " by a friend");
                BiochemStep.FireStim(sim, 13, 70d, 0);
                BiochemStep.FireStim(friend, 1, 20d, 0);
            }
            else if (ownHome != null)
            {
                Keep(v, sim, ownHome, gift);
            }
            L.Gift = null;
            L.GiftFor = -1;
            Plans.Clear(L);
            return true;
        }

        /// <summary>
        /// Per-round upkeep of things, walked back to front so RemoveAt does not skip entries.
        /// Recipe 5 things get State bit 1 at night when the owner is awake and within 10 units
        /// (yard places) or inside its home (others); recipe 19 sets bit 2 by day. Stage-0 things
        /// older than 1800 ticks are removed unless their maker has a make plan for them.
        /// </summary>
        private static void ThingsRound(ValeShared v, CraftState cs, long round)
        {
            bool night = v.Wilds != null && Wilds.Night(v);
            bool changed = false;
            for (int i = cs.Things.Count - 1; i >= 0; i--)
            {
                Thing t = cs.Things[i];
                int before = t.State;
                if (t.Recipe == 5 && t.Stage >= 2)
                {
                    bool lit = false;
                    if (night)
                    {
                        Sim owner = ResidentOf(v, t.Maker);
                        if (owner != null && owner.Alive && !Mind.IsAsleep(owner) && owner.World != null)
                        {
                            Dwelling home = Hearth.HomeOfSim(owner);
                            lit = CraftRecipes.IsYard(t.Place)
                                ? DistU(v, owner.World.X, owner.World.Y, t.X, t.Y) <= 10d
                                : home != null && home.Id == t.Home && Hearth.Inside(v, home, owner.World.X, owner.World.Y);
                        }
                    }
                    t.State = lit ? t.State | 1 : t.State & ~1;
                }
                else if (t.Recipe == 19 && t.Stage >= 2)
                {
                    t.State = !night ? t.State | 2 : t.State & ~2;
                }
                if (t.State != before) changed = true;
                if (t.Stage == 0 && v.Tick - t.Born > 1800L)
                {
                    Sim maker = ResidentOf(v, t.Maker);
                    CraftLife makerLife = maker != null ? maker.Craft : null;
                    if (makerLife == null || !Plans.Is(makerLife, 3, t.Id))
                    {
                        cs.Things.RemoveAt(i);
                        changed = true;
                    }
                }
            }
            if (changed) Touch(cs);
        }

        /// <summary>
        /// Climbing: while moving (LastAction 1) on ground graded 0.45 or more ahead, climb skill
        /// rises by one up to 255 and a milestone is logged. Every resident who sees it within 20
        /// units and climbs worse gains one point as well.
        /// </summary>
        private static void ClimbRound(ValeShared v, Sim r, long round)
        {
            if (v.Ground == null || r.LastAction != 1 || r.World.Carried) return;
            World w0 = r.World;
            if (Ground.Grade(v, w0.X, w0.Y, w0.Hx, w0.Hy, 0.44) < 0.45) return;
            CraftLife L = LifeOf(r);
            L.Climb = Math.Min(255, L.Climb + Math.Max(1, (255 - L.Climb) / 255));
            if (L.Act == 0 || !CraftAct.Owned(L.Act)) Label(v, L, 37, -1, -1, w0.X, w0.Y);
            First(r, L, 128, "climbed a steep slope");
            if (v.Snap == null) return;
            for (int i = 0; i < v.Residents.Count && i < v.Snap.Length; i++)
            {
                Sim other = v.Residents[i];
                NeighbourSnap snap = v.Snap[i];
                if (other != null && !ReferenceEquals(other, r) && snap != null && snap.Alive && !snap.Asleep && other.Alive
                    && !(DistU(v, w0.X, w0.Y, snap.X, snap.Y) > 20d) && World2DSoc.Sees(v.Span, snap, w0.X, w0.Y))
                {
                    CraftLife otherLife = LifeOf(other);
                    if (otherLife.Climb < L.Climb) otherLife.Climb = Math.Min(255, otherLife.Climb + 1);
                }
            }
        }

        /// <summary>
        /// Play mood: past the play cooldown, under 130 hunger and Chem[17] 160, and in mood as
        /// World2DPlay decides.
        /// </summary>
        private static bool Playful(Sim sim, CraftLife L, ValeShared v)
        {
            return v.Round >= L.PlayCool && sim.Chem[16] < 130d && sim.Chem[17] < 160d && World2DPlay.InMood(sim, 0d);
        }

        /// <summary>
        /// Play, in order: sliding down a wet slope soon after rain, swinging or pushing a friend
        /// on a swing, and flying a kite on a windy rise.
        /// </summary>
        private static bool ApproachPlay(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (L.Plan != null || sim.LifeStageIdx < 1 || !Playful(sim, L, v)) return false;
            World w0 = sim.World;
            // Sliding needs rain to have ended within 150 ticks ((Tick - RainEnd) * 4 <= 600) and
            // one window in two.
            if (v.Ground != null && v.Craft.Water != null && v.Craft.Water.RainEnd >= 0L && (v.Tick - v.Craft.Water.RainEnd) * 4L <= 600L
                && HS(v, sim, v.Round / 24L, 20765L) % 2u == 0u && SlopeTop(v, w0.X, w0.Y, SLIDE_SEEK_U, out double topX, out double topY))
            {
                if (DistU(v, w0.X, w0.Y, topX, topY) <= 1d)
                {
                    TakeUp(v, sim, L, 14);
                    StartAct(v, L, 8, SLIDE_ROUNDS, -1, -1, topX, topY);
                    L.SlideUntil = v.Round + SLIDE_ROUNDS;
                    return true;
                }
                if (!Go(v, sim, L, topX, topY, sp)) return false;
                Label(v, L, 41, -1, -1, topX, topY);
                return true;
            }
            if (HS(v, sim, v.Round / 24L, 21271L) % 3u == 0u)
            {
                CraftState cs = v.Craft;
                Thing swing = null;
                double swingDist = SWING_SEEK_U;
                for (int i = 0; i < cs.Things.Count; i++)
                {
                    Thing t = cs.Things[i];
                    if (t.Recipe == 13 && t.Stage >= 2)
                    {
                        double dist = DistU(v, w0.X, w0.Y, t.X, t.Y);
                        if (dist < swingDist)
                        {
                            swingDist = dist;
                            swing = t;
                        }
                    }
                }
                if (swing != null)
                {
                    // When someone already swings, the sim stands 1.6 units from them on its own
                    // side and pushes only if they are a friend; with a stranger on the swing it
                    // does nothing.
                    int swinger = Swinger(v, swing, sim);
                    double goX = swing.X;
                    double goY = swing.Y;
                    if (swinger >= 0)
                    {
                        NeighbourSnap snap = v.Snap[swinger];
                        if (!World2D.Unit(w0.X - snap.X, w0.Y - snap.Y, out double ux, out double uy))
                        {
                            ux = 1d;
                            uy = 0d;
                        }
                        goX = snap.X + ux * 1.6 / v.Span;
                        goY = snap.Y + uy * 1.6 / v.Span;
                    }
                    if (DistU(v, w0.X, w0.Y, goX, goY) <= 1d)
                    {
                        if (swinger >= 0 && World2DKin.IsFriend(sim, v.Residents[swinger].GenomeSeed))
                        {
                            StartAct(v, L, 10, PUSH_ROUNDS, swing.Id, swinger, swing.X, swing.Y);
                            return true;
                        }
                        if (swinger < 0)
                        {
                            StartAct(v, L, 9, SWING_ROUNDS, swing.Id, -1, swing.X, swing.Y);
                            return true;
                        }
                    }
                    else
                    {
                        if (!Go(v, sim, L, goX, goY, sp)) return false;
                        Label(v, L, 34, swing.Id, 13, goX, goY);
                        return true;
                    }
                }
            }
            if (v.Ground != null && v.Wilds != null && Knows(sim, 15) && CarriedOf(v, sim.GenomeSeed, 15) != null
                && Wilds.Now(v, v.Wilds).Wind >= 120d && sim.Soc.CarryIdx < 0 && RiseNear(v, w0.X, w0.Y, LOOK_SEEK_U, out double riseX, out double riseY))
            {
                if (!TakeUp(v, sim, L, 15)) return false;
                if (DistU(v, w0.X, w0.Y, riseX, riseY) <= 1.2)
                {
                    StartAct(v, L, 11, FLY_ROUNDS, L.Holding, 15, riseX, riseY);
                    return true;
                }
                if (!Go(v, sim, L, riseX, riseY, sp)) return false;
                Label(v, L, 42, L.Holding, 15, riseX, riseY);
                return true;
            }
            return false;
        }

        /// <summary>
        /// First other resident on a swing act (9) on this swing who has a snapshot; its index or
        /// -1.
        /// </summary>
        private static int Swinger(ValeShared v, Thing swing, Sim exclude)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r != null && !ReferenceEquals(r, exclude) && r.Craft != null && r.Craft.Act == 9 && r.Craft.ActThing == swing.Id
                    && v.Snap != null && i < v.Snap.Length)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Nearest slide start within maxU, checking every second cell: steepness 0.3 to under 1.2,
        /// open footing and no wading, and the ground 1.5 units against the fall direction no more
        /// than 0.6 higher, so the spot sits near the top.
        /// </summary>
        private static bool SlopeTop(ValeShared v, double x, double y, double maxU, out double tx, out double ty)
        {
            tx = ty = 0d;
            const int cells = 64;
            double best = maxU;
            bool found = false;
            int x0 = Math.Max(1, World2D.Idx(x - maxU / v.Span, cells));
            int x1 = Math.Min(cells - 2, World2D.Idx(x + maxU / v.Span, cells));
            int y0 = Math.Max(1, World2D.Idx(y - maxU / v.Span, cells));
            int y1 = Math.Min(cells - 2, World2D.Idx(y + maxU / v.Span, cells));
            for (int gy = y0; gy <= y1; gy += 2)
            {
                for (int gx = x0; gx <= x1; gx += 2)
                {
                    double cx = (gx + 0.5) / cells;
                    double cy = (gy + 0.5) / cells;
                    double steep = Ground.FallLine(v, cx, cy, out double fx, out double fy);
                    if (steep >= 0.3 && steep < 1.2 && World2DFoot.OpenFor(v, cx, cy) && Ground.WadeAt(v, cx, cy) == 0
                        && !(Ground.Y(v, cx - fx * 1.5 / v.Span, cy - fy * 1.5 / v.Span) - Ground.Y(v, cx, cy) > 0.6))
                    {
                        double dist = DistU(v, x, y, cx, cy);
                        if (dist < best)
                        {
                            best = dist;
                            tx = cx;
                            ty = cy;
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Nearest open cell within maxU that is a lookout or rises more than 1.2.
        /// </summary>
        private static bool RiseNear(ValeShared v, double x, double y, double maxU, out double tx, out double ty)
        {
            tx = ty = 0d;
            const int cells = 64;
            double best = maxU;
            bool found = false;
            int x0 = Math.Max(1, World2D.Idx(x - maxU / v.Span, cells));
            int x1 = Math.Min(cells - 2, World2D.Idx(x + maxU / v.Span, cells));
            int y0 = Math.Max(1, World2D.Idx(y - maxU / v.Span, cells));
            int y1 = Math.Min(cells - 2, World2D.Idx(y + maxU / v.Span, cells));
            for (int gy = y0; gy <= y1; gy++)
            {
                for (int gx = x0; gx <= x1; gx++)
                {
                    double cx = (gx + 0.5) / cells;
                    double cy = (gy + 0.5) / cells;
                    if ((Ground.Lookout(v, cx, cy) || Ground.RelAt(v, cx, cy) > 1.2) && World2DFoot.OpenFor(v, cx, cy))
                    {
                        double dist = DistU(v, x, y, cx, cy);
                        if (dist < best)
                        {
                            best = dist;
                            tx = cx;
                            ty = cy;
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Moves the sliding sim one step down the fall line, 0.55 units or 0.88 with a sled; false
        /// when not on level 0, the slope is under 0.15 or the step is blocked, which ends the
        /// slide.
        /// </summary>
        private static bool SlideStep(ValeShared v, Sim sim, CraftLife L)
        {
            World w0 = sim.World;
            if (w0.Lv != 0) return false;
            if (Ground.FallLine(v, w0.X, w0.Y, out double fx, out double fy) < 0.15) return false;
            bool sled = CarriedOf(v, sim.GenomeSeed, 14) != null;
            double step = SLIDE_STEP * (sled ? 1.6 : 1d) / v.Span;
            double nx = World2D.ClampWall(w0.X + fx * step);
            double ny = World2D.ClampWall(w0.Y + fy * step);
            byte[] grid = World2D.GridOf(w0);
            int self = v.Residents.IndexOf(sim);
            if (!World2D.IsOpen(grid, nx, ny) || !World2DFoot.StepOk(v, w0.X, w0.Y, nx, ny) || !World2DStep.PersonalOk(w0, self, nx, ny)) return false;
            w0.X = nx;
            w0.Y = ny;
            w0.Hx = fx;
            w0.Hy = fy;
            w0.Facing = fx >= 0d ? 1 : -1;
            return true;
        }

        /// <summary>
        /// Slide finish: counts the slide, puts a held sled away and sets a 60-round cooldown.
        /// </summary>
        private static void FinishSlide(ValeShared v, Sim sim, CraftLife L)
        {
            L.Act = 0;
            L.ActEnd = -1L;
            L.Slides++;
            v.Craft.Slides++;
            if (L.Holding >= 0)
            {
                Thing held = ThingById(v, L.Holding);
                if (held != null && held.Recipe == 14) PutAway(v, sim, L);
            }
            First(sim, L, 256, "slid down a wet slope");
            BiochemStep.FireStim(sim, 1, 30d, 0);
            L.PlayCool = v.Round + 60L;
        }

        /// <summary>
        /// A swing ride gives stim 26 and counts a swing; a push gives 18, and the sim and the
        /// friend whose index is in ActRecipe gain bond and the friend a stim.
        /// </summary>
        private static void FinishSwing(ValeShared v, Sim sim, CraftLife L, int act)
        {
            BiochemStep.FireStim(sim, 1, act == 10 ? 18 : 26, 0);
            if (act == 9)
            {
                L.Swings++;
                v.Craft.Swings++;
                First(sim, L, 512, "swung on a swing");
            }
            else
            {
                int index = L.ActRecipe;
                Sim friend = index >= 0 && index < v.Residents.Count ? v.Residents[index] : null;
                if (friend != null && friend.Alive)
                {
                    World2DKin.Bump(sim, friend.GenomeSeed, 1d);
                    World2DKin.Bump(friend, sim.GenomeSeed, 1d);
                    BiochemStep.FireStim(friend, 1, 10d, 0);
                }
                First(sim, L, 1048576, "pushed a friend on the swing");
            }
            L.PlayCool = v.Round + PLAY_COOL;
        }

        /// <summary>
        /// Kite finish: counts, milestone, cooldown, and the kite is put away.
        /// </summary>
        private static void FinishFly(ValeShared v, Sim sim, CraftLife L)
        {
            L.Kites++;
            v.Craft.Kites++;
            First(sim, L, 1024, "flew its kite on a windy hill");
            BiochemStep.FireStim(sim, 1, 30d, 0);
            L.PlayCool = v.Round + PLAY_COOL;
            PutAway(v, sim, L);
        }

        /// <summary>
        /// Looks for the nearest open lookout cell within 25 units in one 48-round window of four;
        /// within 1 unit a 24-round look act starts facing ahead.
        /// </summary>
        private static bool ApproachLookout(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (v.Ground == null || L.Plan != null || sim.LifeStageIdx < 1 || sim.Chem[22] < 90f || v.Round < L.PlayCool) return false;
            if (HS(v, sim, v.Round / 48L, 4108L) % 4u != 0u) return false;
            World w0 = sim.World;
            const int cells = 64;
            double best = LOOK_SEEK_U;
            double tx = 0d;
            double ty = 0d;
            bool found = false;
            int x0 = Math.Max(1, World2D.Idx(w0.X - best / v.Span, cells));
            int x1 = Math.Min(cells - 2, World2D.Idx(w0.X + best / v.Span, cells));
            int y0 = Math.Max(1, World2D.Idx(w0.Y - best / v.Span, cells));
            int y1 = Math.Min(cells - 2, World2D.Idx(w0.Y + best / v.Span, cells));
            for (int gy = y0; gy <= y1; gy++)
            {
                for (int gx = x0; gx <= x1; gx++)
                {
                    double cx = (gx + 0.5) / cells;
                    double cy = (gy + 0.5) / cells;
                    if (Ground.Lookout(v, cx, cy) && World2DFoot.OpenFor(v, cx, cy))
                    {
                        double dist = DistU(v, w0.X, w0.Y, cx, cy);
                        if (dist < best)
                        {
                            best = dist;
                            tx = cx;
                            ty = cy;
                            found = true;
                        }
                    }
                }
            }
            if (!found) return false;
            if (best <= 1d)
            {
                StartAct(v, L, 12, LOOK_ROUNDS, -1, -1, w0.X + w0.Hx, w0.Y + w0.Hy);
                return true;
            }
            if (!Go(v, sim, L, tx, ty, sp)) return false;
            Label(v, L, 42, -1, -1, tx, ty);
            return true;
        }

        /// <summary>
        /// Milestone, stim and play cooldown after a look.
        /// </summary>
        private static void FinishLook(ValeShared v, Sim sim, CraftLife L)
        {
            First(sim, L, 16384, "climbed a lookout and looked out over the vale");
            BiochemStep.FireStim(sim, 1, 16d, 0);
            L.PlayCool = v.Round + PLAY_COOL;
        }

        /// <summary>
        /// Rest: camp rest comes first, and a camper away from camp uses no seats. Otherwise the
        /// nearest finished seat (recipe 1) of its own home within 6 units: walk to within 0.8,
        /// then fire stim 6 and return false.
        /// </summary>
        public static bool Rest(Sim sim, double sp)
        {
            World w0 = sim.World;
            ValeShared v = w0 != null ? w0.Shared : null;
            CraftState cs = v != null ? v.Craft : null;
            if (cs == null || cs.Disabled || w0.Carried || World2DPlay.InBout(sim) || !sim.Alive || Mind.IsAsleep(sim)) return false;
            if (sim.Chem[16] >= 200f) return false;
            if (CampRest(v, sim, sp)) return true;
            if (Camping(sim)) return false;
            Dwelling home = Hearth.HomeOfSim(sim);
            if (home == null) return false;
            Thing seat = null;
            double seatDist = 6d;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Recipe == 1 && t.Home == home.Id && t.Stage >= 2)
                {
                    double dist = DistU(v, w0.X, w0.Y, t.X, t.Y);
                    if (dist < seatDist)
                    {
                        seatDist = dist;
                        seat = t;
                    }
                }
            }
            if (seat == null) return false;
            CraftLife L = LifeOf(sim);
            if (seatDist > 0.8)
            {
                if (!Go(v, sim, L, seat.X, seat.Y, sp)) return false;
                Label(v, L, 43, seat.Id, 1, seat.X, seat.Y);
                return true;
            }
            BiochemStep.FireStim(sim, 6, 2d, 0);
            Label(v, L, 43, seat.Id, 1, seat.X, seat.Y);
            return false;
        }

        /// <summary>
        /// Visit: a friend within its stage-3 home's radius plus 3 units, the home within 30 units,
        /// with a recipe-4 thing or a recipe-1 thing at place 7 there, the latter winning. The sim
        /// stands 1.2 units to one side of the seat, at right angles to the line from the home
        /// centre, and sits for SIT_ROUNDS with the friend's index in ActRecipe.
        /// </summary>
        private static bool ApproachHangOut(ValeShared v, Sim sim, CraftLife L, double sp)
        {
            if (L.Plan != null || sim.LifeStageIdx < 1 || sim.Chem[20] < 48d || HS(v, sim, v.Round / 48L, 19051L) % 3u != 0u) return false;
            World w0 = sim.World;
            CraftState cs = v.Craft;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim friend = v.Residents[i];
                if (friend == null || ReferenceEquals(friend, sim) || !friend.Alive || friend.World == null || !World2DKin.IsFriend(sim, friend.GenomeSeed)) continue;
                Dwelling home = Hearth.HomeOfSim(friend);
                if (home == null || home.Stage < 3 || DistU(v, w0.X, w0.Y, home.X, home.Y) > 30d
                    || DistU(v, friend.World.X, friend.World.Y, home.X, home.Y) > home.Rw + 3d)
                    continue;
                Thing seat = null;
                for (int j = 0; j < cs.Things.Count; j++)
                {
                    Thing t = cs.Things[j];
                    if (t.Home == home.Id && t.Stage >= 2 && (t.Recipe == 4 || (t.Recipe == 1 && t.Place == 7)))
                    {
                        seat = t;
                        if (t.Recipe == 1) break;
                    }
                }
                if (seat == null) continue;
                if (!World2D.Unit(seat.X - home.X, seat.Y - home.Y, out double ux, out double uy))
                {
                    ux = 1d;
                    uy = 0d;
                }
                double sx = seat.X + uy * 1.2 / v.Span;
                double sy = seat.Y - ux * 1.2 / v.Span;
                if (DistU(v, w0.X, w0.Y, sx, sy) <= 1.2)
                {
                    StartAct(v, L, 7, SIT_ROUNDS, seat.Id, i, friend.World.X, friend.World.Y);
                    return true;
                }
                if (!Go(v, sim, L, sx, sy, sp)) return false;
                Label(v, L, 35, seat.Id, i, sx, sy);
                return true;
            }
            return false;
        }

        /// <summary>
        /// After a visit both gain bond and stims; a basket with two or more items shares two with
        /// both, and other finished things of unknown recipes may each give a glimpse of 15 in half
        /// the draws.
        /// </summary>
        private static void FinishSit(ValeShared v, Sim sim, CraftLife L)
        {
            int index = L.ActRecipe;
            Sim friend = index >= 0 && index < v.Residents.Count ? v.Residents[index] : null;
            if (friend == null || !friend.Alive) return;
            World2DKin.Bump(sim, friend.GenomeSeed, 2d);
            World2DKin.Bump(friend, sim.GenomeSeed, 2d);
            L.Visited++;
            v.Craft.Visits++;
            First(sim, L, 32768, "hung out at a friend's home");
            BiochemStep.FireStim(sim, 1, 14d, 0);
            BiochemStep.FireStim(friend, 1, 10d, 0);
            Dwelling home = Hearth.HomeOfSim(friend);
            CraftState cs = v.Craft;
            if (home == null) return;
            for (int i = 0; i < cs.Things.Count; i++)
            {
                Thing t = cs.Things[i];
                if (t.Home != home.Id) continue;
                if (t.Recipe == 3 && (t.Contents & 255) >= 2)
                {
                    int left = (t.Contents & 255) - 2;
                    int kind = (t.Contents >> 8) & 255;
                    t.Contents = left > 0 ? left | (kind << 8) : 0;
                    Touch(cs);
                    BiochemStep.FireStim(sim, 0, 40d, 0);
                    BiochemStep.FireStim(friend, 0, 40d, 0);
                }
                else if (t.Stage >= 2 && !Knows(sim, t.Recipe) && HS(v, sim, v.Round, 22295L) % 2u == 0u)
                {
                    Glimpse(v, sim, t.Recipe, 15, friend.GenomeSeed, 3);
                }
            }
        }

        /// <summary>
        /// Counters of Approach outcomes, one static array shared by every vale and thread.
        /// </summary>
        public static readonly long[] DiagApproach = new long[16];

        /// <summary>
        /// Bridge form weights, one row per theme, nine forms per row.
        /// </summary>
        private static readonly int[][] FORM_W = new int[][]
        {
            new int[] { 4, 4, 4, 3, 3, 1, 1, 1, 1 },
            new int[] { 2, 3, 2, 1, 4, 1, 6, 1, 1 },
            new int[] { 2, 4, 1, 1, 1, 6, 1, 1, 1 },
            new int[] { 2, 2, 1, 2, 1, 1, 1, 6, 1 },
            new int[] { 2, 4, 1, 1, 1, 2, 1, 1, 6 }
        };

        /// <summary>
        /// Easy recipes are invented from context each round; hard ones only while no living
        /// resident knows them.
        /// </summary>
        private static readonly int[] EASY = new int[] { 0, 2, 1, 3, 12, 11, 14, 15, 18, 20 };
        private static readonly int[] HARD = new int[] { 4, 5, 6, 7, 8, 9, 10, 13, 16, 17, 19, 21 };
        /// <summary>
        /// Paired with WANT_PLACE: ApproachMake tries recipe WANT_ORDER[i] at home place
        /// WANT_PLACE[i] in this order, so recipe 1 is wanted at places 2, 3 and 7 and recipe 5 at
        /// 0 and 11.
        /// </summary>
        private static readonly int[] WANT_ORDER = new int[] { 1, 5, 4, 12, 3, 1, 9, 11, 16, 17, 5, 6, 7, 8, 18, 19, 10, 1 };
        private static readonly int[] WANT_PLACE = new int[] { 2, 0, 1, 5, 4, 3, 6, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 7 };
    }
}
