/*
 * Holds the crafting catalogue and the integer codes around it. It has the table of recipe specs
 * indexed by recipe id, the inside and yard place ids, the geometry that turns a place into a
 * point and facing around a dwelling, tuning constants, and plain holders for made things, first
 * makings, commands and water. To place a thing, PlacePoint asks CatAt whether the place is a yard
 * place and hands off to YardPoint or FurnPoint. Both start from the dwelling's door and window,
 * push outward by a distance scaled by 1/v.Span, and return a direction code as rot. A thing's
 * stage is not stored on its own; StageOf derives it from the thing's part-occupancy bytes.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One recipe: its parts, what must be known first, and how it is placed.</summary>
    public sealed class RecipeSpec
    {
        /// <summary>
        /// Equals the recipe's index in CraftRecipes.ALL, because Of looks recipes up by position
        /// and that only works while the two agree.
        /// </summary>
        public readonly int Id;
        public readonly string Key;
        public readonly string Name;
        public readonly int Cat;
        /// <summary>
        /// Part kind codes, one entry per part needed, so a repeated code means that many of the
        /// same kind; BRIDGE and REBUILD use an empty array.
        /// </summary>
        public readonly int[] Parts;
        public readonly int Ease;
        /// <summary>
        /// Bit mask of recipes built with Bit(recipe); in ALL each recipe lists at most one
        /// prerequisite, for example FENCE needs PLANTER, which in turn needs STONES.
        /// </summary>
        public readonly int Needs;
        /// <summary>
        /// In ALL every nonzero value here equals one of the single NEEDS_ bits declared below, for
        /// example 2 on PLANTER and 16 on PORCH.
        /// </summary>
        public readonly int NeedsMore;
        public readonly int MinStage;
        public readonly int Variants;
        public readonly double FootR;

        public RecipeSpec(int id, string key, string name, int cat, int[] parts, int ease, int needs,
            int more, int minStage, int variants, double footR)
        {
            Id = id; Key = key; Name = name; Cat = cat; Parts = parts; Ease = ease; Needs = needs;
            NeedsMore = more; MinStage = minStage; Variants = variants; FootR = footR;
        }

        /// <summary>
        /// Counts the entries of Parts equal to kind by a linear scan; for TABLE, with parts
        /// {S,S,S,S,P}, Count(13) is 4 and Count(15) is 1, and an empty Parts gives 0.
        /// </summary>
        public int Count(int kind)
        {
            int n = 0;
            for (int i = 0; i < Parts.Length; i++) if (Parts[i] == kind) n++;
            return n;
        }
    }

    /// <summary>
    /// The things a buddy makes out of what the valley gave: each recipe's parts, what must be known
    /// first, and where the made thing stands inside the home or out in the yard.
    /// </summary>
    public static class CraftRecipes
    {
        /// <summary>
        /// Part kind codes used in the recipe table; these numbers are the ones PlanNoun.OfKind
        /// turns into STICK, LEAF, PEBBLE, CRYSTAL, SHELL, FEATHER and BLOSSOM.
        /// </summary>
        const int S = 13, L = 14, P = 15,
            C = 19, H = 17, F = 18, B = 8;
        /// <summary>
        /// Kind 2, which PlanNoun.OfKind maps to SEED; in the table only the window box uses it.
        /// </summary>
        const int D = 2;

        /// <summary>
        /// Each flag is a distinct bit, so several can be ORed into one int and tested with a mask.
        /// </summary>
        public const int NEEDS_BUILD = 1 << 0;
        public const int NEEDS_GARDEN = 1 << 1;
        public const int NEEDS_BEETLE = 1 << 2;
        public const int NEEDS_BIRD = 1 << 3;
        public const int NEEDS_FINISHED = 1 << 4;

        public const int CONTENTS_MAX = 65535;

        /// <summary>Where a thing stands inside.</summary>
        public const int FURN_LAMP = 0;
        /// <summary>
        /// Inside place ids run from 0 to 5, so they double as indexes into FURN_KEYS.
        /// </summary>
        public const int FURN_TABLE = 1;
        public const int FURN_SEAT_A = 2;
        public const int FURN_SEAT_B = 3;
        public const int FURN_BASKET = 4;
        public const int FURN_RUG = 5;
        /// <summary>
        /// Six inside places; the yard ids continue straight after, starting at 6.
        /// </summary>
        public const int N_FURN = 6;

        /// <summary>Yard places, outside the home.</summary>
        public const int YARD_PORCH = 6;
        /// <summary>
        /// Yard ids 6 through 17 are contiguous, and place - YARD_PORCH indexes YARD_KEYS, YARD_DIR
        /// and YARD_OUT.
        /// </summary>
        public const int YARD_PORCH_SEAT = 7;
        public const int YARD_PATH = 8;
        public const int YARD_SIGN = 9;
        public const int YARD_CHIME = 10;
        public const int YARD_LAMP = 11;
        public const int YARD_BED = 12;
        public const int YARD_FENCE = 13;
        public const int YARD_HOTEL = 14;
        public const int YARD_PERCH = 15;
        public const int YARD_FEEDER = 16;
        public const int YARD_WINDOWBOX = 17;
        /// <summary>
        /// Twelve yard places, YARD_PORCH through YARD_WINDOWBOX, which matches the twelve entries
        /// in each yard table.
        /// </summary>
        public const int N_YARD = 12;
        // The full place count, inside and yard.
        public const int N_PLACES = YARD_WINDOWBOX + 1;

        /// <summary>
        /// Turns a recipe id into its mask bit, so Bit(Recipe.SEAT) is 2 and Bit(Recipe.STONES) is
        /// 4; Recipe.ALL_BITS has one such bit for each of the 23 recipes.
        /// </summary>
        static int Bit(int r) => 1 << r;

        /// <summary>
        /// Entries must stay in Recipe id order, LEAFCUP at 0 up to REBUILD at 22, since Of returns
        /// ALL[r] without searching.
        /// </summary>
        public static readonly RecipeSpec[] ALL = {
            //  id, key,           name,                      cat,  parts,                                     ease, needs,                  more, min, variants, foot
            new RecipeSpec(Recipe.LEAFCUP, "leafcup",     "leaf-cup",       CraftCat.CARRIED,new[]{L},                    0, 0,                      0,  1, 3, 0),
            new RecipeSpec(Recipe.SEAT,    "seat",        "seat",           CraftCat.INSIDE, new[]{P,P,P},                0, 0,                      0,  1, 4, 0),
            new RecipeSpec(Recipe.STONES,  "stones",      "stepping stones",CraftCat.WAY,    new[]{P,P,P,P,P},            0, 0,                      0,  1, 3, 0),
            new RecipeSpec(Recipe.BASKET,  "basket",      "basket",         CraftCat.INSIDE, new[]{S,L,L,S},              0, 0,                      0,  1, 3, 0),
            new RecipeSpec(Recipe.TABLE,   "table",       "table",          CraftCat.INSIDE, new[]{S,S,S,S,P},            1, Bit(Recipe.SEAT),       0,  2, 4, 0),
            new RecipeSpec(Recipe.LAMP,    "lamp",        "lamp",           CraftCat.INSIDE, new[]{S,S,S,C},              1, Bit(Recipe.SEAT),       0,  2, 4, 0),
            new RecipeSpec(Recipe.PLANTER, "planter",     "planter",        CraftCat.YARD,   new[]{P,P,P,P,P,P},          1, Bit(Recipe.STONES),     2,  2, 3, 0),
            new RecipeSpec(Recipe.FENCE,   "fence",       "fence",          CraftCat.YARD,   new[]{S,S,S,S,S,S,S,S},      1, Bit(Recipe.PLANTER),    0,  2, 3, 0),
            new RecipeSpec(Recipe.HOTEL,   "hotel",       "bug hotel",      CraftCat.YARD,   new[]{S,S,S,L,L,P,P},        1, Bit(Recipe.BASKET),     4,  2, 3, 0.6),
            new RecipeSpec(Recipe.PORCH,   "porch",       "porch",          CraftCat.YARD,   new[]{S,S,S,L,L,L},          1, Bit(Recipe.SEAT),       16, 2, 3, 0),
            new RecipeSpec(Recipe.WINDOWBOX,"windowbox",  "window box",     CraftCat.YARD,   new[]{P,P,P,D},              1, Bit(Recipe.PLANTER),    0,  2, 3, 0),
            new RecipeSpec(Recipe.PATH,    "path",        "stone path",     CraftCat.YARD,   new[]{P,P,P,P,P},            0, Bit(Recipe.STONES),     0,  1, 3, 0),
            new RecipeSpec(Recipe.RUG,     "rug",         "rug",            CraftCat.INSIDE, new[]{L,L,L,L},              0, 0,                      0,  1, 4, 0),
            new RecipeSpec(Recipe.SWING,   "swing",       "swing",          CraftCat.WAY,    new[]{S,S,L,L},              1, Bit(Recipe.BASKET),     0,  2, 3, 0),
            new RecipeSpec(Recipe.SLED,    "sled",        "sled",           CraftCat.CARRIED,new[]{L,S},                  0, 0,                      0,  1, 3, 0),
            new RecipeSpec(Recipe.KITE,    "kite",        "kite",           CraftCat.CARRIED,new[]{L,S,L},                0, 0,                      0,  1, 4, 0),
            new RecipeSpec(Recipe.SIGN,    "sign",        "signpost",       CraftCat.YARD,   new[]{S,S,P},                1, Bit(Recipe.PATH),       0,  2, 4, 0.15),
            new RecipeSpec(Recipe.CHIME,   "chime",       "wind chime",     CraftCat.YARD,   new[]{S,H,H},                1, Bit(Recipe.TRINKET),    0,  2, 4, 0),
            new RecipeSpec(Recipe.PERCH,   "perch",       "bird perch",     CraftCat.YARD,   new[]{S,S,F},                0, 0,                      8,  1, 3, 0.15),
            new RecipeSpec(Recipe.FEEDER,  "feeder",      "blossom feeder", CraftCat.YARD,   new[]{S,B,B},                1, Bit(Recipe.LEAFCUP),    0,  2, 3, 0.15),
            new RecipeSpec(Recipe.TRINKET, "trinket",     "trinket",        CraftCat.TRINKET,new[]{H},                    0, 0,                      0,  1, 1, 0),
            new RecipeSpec(Recipe.BRIDGE,  "bridge",      "bridge",         CraftCat.SHARED, new int[0],                  1, Bit(Recipe.STONES),     1,  2, 1, 0),
            new RecipeSpec(Recipe.REBUILD, "rebuild",     "rebuilt neater", CraftCat.ACT,    new int[0],                  1, 0,                      1,  2, 1, 0),
        };

        /// <summary>
        /// Indexed by the inside place ids 0 to 5, so FURN_KEYS[FURN_BASKET] is "basket".
        /// </summary>
        public static readonly string[] FURN_KEYS = {"lamp","table","seat-a","seat-b","basket","rug"};

        /// <summary>Yard place keys, in place order from the porch.</summary>
        public static readonly string[] YARD_KEYS = {"porch","porch-seat","path","sign","chime","lamp-out","bed",
            "fence","hotel","perch","feeder","windowbox"};

        /// <summary>Each yard place's direction from the door, in sixteenths of a turn.</summary>
        static readonly int[] YARD_DIR = {0, 2, 0, -1, -2, 1, -6, -6, 8, 6, 7, 0};
        /// <summary>Each yard place's distance past the home's wall, in metres.</summary>
        static readonly double[]  YARD_OUT = {1d, 1.2, 2.5, 3.5, 0.8, 2d, 3.8, 3.8, 1.4, 2.5, 4d, 0.35};

        /// <summary>
        /// Bounds-checked lookup; Of(-1) and Of(23) return null instead of throwing.
        /// </summary>
        public static RecipeSpec Of(int r) => r >= 0 && r < ALL.Length ? ALL[r] : null;

        /// <summary>
        /// True for the INSIDE, YARD, WAY and CARRIED categories; trinkets, the shared bridge, the
        /// rebuild act and unknown ids all give false.
        /// </summary>
        public static bool IsThing(int r)
        {
            var s = Of(r);
            return s != null && (s.Cat == CraftCat.INSIDE || s.Cat == CraftCat.YARD
                || s.Cat == CraftCat.WAY || s.Cat == CraftCat.CARRIED);
        }

        /// <summary>
        /// A null or empty array counts as DONE, so a thing with no parts is finished at once;
        /// otherwise any nonzero byte counts as set, and {1,0,3} gives 2 of 3 set, which is RISING.
        /// </summary>
        public static int StageOf(byte[] part)
        {
            if (part == null || part.Length == 0) return ThingStage.DONE;
            int set = 0;
            for (int i = 0; i < part.Length; i++) if (part[i] != 0) set++;
            return set == 0 ? ThingStage.PLAN : (set == part.Length ? ThingStage.DONE : ThingStage.RISING);
        }

        /// <summary>
        /// Same count as StageOf uses, but a null array gives 0 here, not a stage.
        /// </summary>
        public static int PartsSet(byte[] part)
        {
            int set = 0;
            if (part != null) for (int i = 0; i < part.Length; i++) if (part[i] != 0) set++;
            return set;
        }

        /// <summary>
        /// Accepts places 6 to 17 inclusive; inside places and -1 return false.
        /// </summary>
        public static bool IsYard(int place) => place >= YARD_PORCH && place < YARD_WINDOWBOX + 1;

        /// <summary>
        /// INSIDE and YARD recipes both get the full 18 places, because CatAt lets their category
        /// follow the place; every other category gets 0.
        /// </summary>
        public static int PlaceCount(int cat)
            => cat == CraftCat.INSIDE || cat == CraftCat.YARD ? N_PLACES : 0;

        /// <summary>
        /// Where a recipe's thing stands; alt picks the second seat or the outdoor lamp. -1 when the
        /// recipe has no place.
        /// </summary>
        public static int PlaceOf(int recipe, int alt)
        {
            // LEAFCUP, STONES, SWING, SLED, KITE, TRINKET, BRIDGE and REBUILD have no case here,
            // so they fall through to -1.
            switch (recipe)
            {
                case Recipe.TABLE: return FURN_TABLE;
                // Any nonzero alt sends the lamp to YARD_LAMP, and from there CatAt treats it as a
                // yard thing.
                case Recipe.LAMP: return alt == 0 ? FURN_LAMP : YARD_LAMP;
                case Recipe.BASKET: return FURN_BASKET;
                case Recipe.RUG: return FURN_RUG;
                // Any nonzero alt picks the second seat, so only two seats can be placed by this
                // method.
                case Recipe.SEAT: return alt == 0 ? FURN_SEAT_A : FURN_SEAT_B;
                case Recipe.PLANTER: return YARD_BED;
                case Recipe.FENCE: return YARD_FENCE;
                case Recipe.HOTEL: return YARD_HOTEL;
                case Recipe.PORCH: return YARD_PORCH;
                case Recipe.WINDOWBOX: return YARD_WINDOWBOX;
                case Recipe.PATH: return YARD_PATH;
                case Recipe.SIGN: return YARD_SIGN;
                case Recipe.CHIME: return YARD_CHIME;
                case Recipe.PERCH: return YARD_PERCH;
                case Recipe.FEEDER: return YARD_FEEDER;
            }
            return -1;
        }

        /// <summary>The category a thing has at a place: inside and yard things follow the place,
        /// all others keep their recipe's.</summary>
        public static int CatAt(int recipe, int place)
        {
            // For example, LAMP at YARD_LAMP gives YARD and at FURN_LAMP gives INSIDE, while
            // SWING, a WAY recipe, keeps WAY at any place; an unknown recipe gives -1.
            var s = Of(recipe);
            if (s == null) return -1;
            return (s.Cat == CraftCat.YARD || s.Cat == CraftCat.INSIDE)
                ? (IsYard(place) ? CraftCat.YARD : CraftCat.INSIDE) : s.Cat;
        }

        /// <summary>Where an indoor thing goes: a point inside the wall, in the place's direction from
        /// the door or the window, or the home's centre. Points face outward; the centre faces the door.</summary>
        public static void FurnPoint(ValeShared v, Dwelling h, int place,
            out double x, out double y, out int rot)
        {
            int door = h.Door;
            // turn is 1 only when Hearth.Dir(window - door) is exactly 4; any other gap gives -1,
            // which mirrors the lamp's offset to the other side of the door.
            int turn = Hearth.Dir(h.Window - door) == 4 ? 1 : -1;
            int d; double frac;
            switch (place)
            {
                // The lamp is the only inside offset multiplied by turn; the seats and basket
                // below use fixed offsets.
                case FURN_LAMP:  d = door - 3 * turn; frac = 0.62; break;
                case FURN_TABLE: d = h.Window;        frac = 0.45; break; // by the window
                // The two seats sit two direction steps either side of the window, so their pair
                // looks the same whichever side the window is on.
                case FURN_SEAT_A:  d = h.Window + 2;    frac = 0.6;  break;
                case FURN_SEAT_B:  d = h.Window - 2;    frac = 0.6;  break;
                case FURN_BASKET:  d = door + 6;    frac = 0.7;  break;
                // The rug and any other place take frac 0, so reach is 0 and the thing sits on the
                // home's centre.
                default:           d = door; frac = 0d; break;
            }
            // The direction is passed through Hearth.Dir before it indexes DX16 and DY16, because
            // the offsets above can go below 0 or past the table.
            d = Hearth.Dir(d);
            // Worked example: with Rw 3, frac 0.6 and Span 1, reach is 3 × 0.9238795… × 0.6 ≈
            // 1.66; a larger Span shrinks every offset in proportion.
            double reach = h.Rw * 0.9238795325112867 * frac / v.Span;
            x = h.X + Hearth.DX16[d] * reach;
            y = h.Y + Hearth.DY16[d] * reach;
            // Outward facing is d + 8, half of the sixteen steps, that is the reverse of the
            // direction from the centre; the centre spot instead takes the door's direction.
            rot = frac == 0 ? h.Door : Hearth.Dir(d + 8);
        }

        /// <summary>Where a yard thing sits: in its direction from the door, the window box under the
        /// window and the hotel behind the home, each its own distance past the wall. The porch and
        /// the path face the door's way; the rest face outward.</summary>
        public static void YardPoint(ValeShared v, Dwelling h, int place,
            out double x, out double y, out int rot)
        {
            int door = h.Door;
            int turn = Hearth.Dir(h.Window - door) == 4 ? 1 : -1;
            // A place that is not a yard place falls back to the path's key, 2, so it gets the
            // path's direction, distance and facing.
            int key = IsYard(place) ? place - YARD_PORCH : YARD_PATH - YARD_PORCH;
            // The window box goes straight out from the window and the hotel to door + 8, opposite
            // the door; every other place uses door + YARD_DIR[key] × turn, so the feeder (key 10,
            // 7) with turn -1 lands at door − 7.
            int d = key == YARD_WINDOWBOX - YARD_PORCH ? h.Window
                : (key == YARD_HOTEL - YARD_PORCH ? door + 8 : door + YARD_DIR[key] * turn);
            d = Hearth.Dir(d);
            // For the feeder, reach is (Rw + 4) / Span, and for the window box it is (Rw + 0.35) /
            // Span.
            double reach = (h.Rw + YARD_OUT[key]) / v.Span;
            x = h.X + Hearth.DX16[d] * reach;
            y = h.Y + Hearth.DY16[d] * reach;
            // The porch (key 0) and the path (key 2) face the door's direction; everything else
            // faces d + 8.
            rot = key == 0 || key == YARD_PATH - YARD_PORCH ? door : Hearth.Dir(d + 8);
        }

        public static void PlacePoint(ValeShared v, Dwelling h, int recipe, int place,
            out double x, out double y, out int rot)
        {
            // Only the category at this place decides the routing, so one LAMP recipe reaches
            // YardPoint for YARD_LAMP and FurnPoint for FURN_LAMP; an unknown recipe gives -1 and
            // goes to FurnPoint.
            if (CatAt(recipe, place) == CraftCat.YARD) YardPoint(v, h, place, out x, out y, out rot);
            else FurnPoint(v, h, place, out x, out y, out rot);
        }
    }

    /// <summary>Where a made thing belongs.</summary>
    public static class CraftCat
    {
        /// <summary>
        /// The codes run 0 to 6 and index KEYS; COUNT is 7, one past the last.
        /// </summary>
        public const int INSIDE = 0, YARD = 1, WAY = 2, CARRIED = 3, TRINKET = 4,
            SHARED = 5, ACT = 6, COUNT = 7;
        public static readonly string[] KEYS = { "inside", "yard", "way", "carried", "trinket",
            "shared", "act" };
    }
    public static class Recipe
    {
        /// <summary>
        /// Each id is also the recipe's index in CraftRecipes.ALL and its bit position for
        /// CraftRecipes' Bit.
        /// </summary>
        public const int LEAFCUP = 0, SEAT = 1, STONES = 2, BASKET = 3, TABLE = 4, LAMP = 5,
            PLANTER = 6, FENCE = 7, HOTEL = 8, PORCH = 9, WINDOWBOX = 10, PATH = 11, RUG = 12,
            SWING = 13, SLED = 14, KITE = 15, SIGN = 16, CHIME = 17, PERCH = 18, FEEDER = 19,
            TRINKET = 20, BRIDGE = 21, REBUILD = 22, COUNT = 23;
        /// <summary>
        /// The low 23 bits, one per recipe from LEAFCUP up to REBUILD.
        /// </summary>
        public const int ALL_BITS = (1 << 23) - 1;
        public static bool Valid(int r) => r >= 0 && r < COUNT;
    }
    public static class ThingStage
    {
        /// <summary>
        /// CraftRecipes.StageOf returns these codes, and they index KEYS.
        /// </summary>
        public const int PLAN = 0, RISING = 1, DONE = 2;
        public static readonly string[] KEYS = { "plan", "rising", "done" };
    }

    /// <summary>Trinket designs.</summary>
    public static class TrinketDesign
    {
        public const int NONE = 0, MOBILE = 1, CHARM = 2, GARLAND = 3, FIGURE = 4,
            STRING = 5, STAR = 6, BOWL = 7, COUNT = 8;
        /// <summary>
        /// NONE is excluded, so only designs 1 to 7 pass.
        /// </summary>
        public static bool Valid(int d) => d > NONE && d < COUNT;
        public static readonly string[] KEYS = { "none", "mobile", "charm", "garland",
            "figure", "string", "star", "bowl" };
    }

    /// <summary>Bridge forms, with their keys and display names.</summary>
    public static class BridgeForm
    {
        /// <summary>
        /// KEYS and NAMES each have nine entries indexed by these codes.
        /// </summary>
        public const int PIER = 0, ARC = 1, WOVEN = 2, ROOT = 3, PADS = 4, CRYSTAL = 5,
            CORAL = 6, BASALT = 7, DATA = 8, COUNT = 9;
        public static readonly string[] KEYS = { "pier", "arc", "woven", "root", "pads",
            "crystal", "coral", "basalt", "data" };
        public static readonly string[] NAMES = { "pier deck", "floating arc",
            "woven span", "root bridge", "leaf-pad causeway", "crystal span",
            "coral arch", "basalt slabs", "beam of data" };
    }

    /// <summary>What a body is doing right now: the owned acts, then the labels shown on the way.</summary>
    public static class CraftAct
    {
        /// <summary>
        /// Owned acts run 1 to 15 and index KEYS; COUNT_OWNED is one past the last.
        /// </summary>
        public const int NONE = 0, MAKE = 1, TINKER = 2, STUDY = 3, SURVEY = 4, WATER = 5,
            WEED = 6, SIT = 7, SLIDE = 8, SWING = 9, PUSH = 10, FLY = 11, LOOK = 12, HARVEST = 13,
            CAMP = 14, PACK = 15, COUNT_OWNED = 16;
        /// <summary>
        /// Labels sit in a separate range, 32 to 45, and LABEL_KEYS is indexed by code − HUNTING,
        /// so HUNTING is entry 0 and CAMPED is entry 13.
        /// </summary>
        public const int HUNTING = 32, FETCHING = 33, TO_THING = 34, HANGING_OUT = 35,
            HELPING = 36, CLIMBING = 37, PAUSED = 38, GIVING = 39, TO_WATER = 40, TO_SLIDE = 41,
            TO_LOOKOUT = 42, SEATED = 43, TO_CAMP = 44, CAMPED = 45, LAST_LABEL = CAMPED;
        public static bool Owned(int a) => a > NONE && a < COUNT_OWNED;
        /// <summary>
        /// Codes 16 to 31 fall between the two ranges and are rejected, as is anything above
        /// CAMPED; NONE is valid but not owned.
        /// </summary>
        public static bool Valid(int a) => (a >= NONE && a < COUNT_OWNED) || (a >= HUNTING && a <= LAST_LABEL);
        /// <summary>
        /// True only for SIT, PUSH and HANGING_OUT.
        /// </summary>
        public static bool HoldsResident(int a) => a == SIT || a == PUSH || a == HANGING_OUT;
        public static readonly string[] KEYS = { "none", "make", "tinker", "study", "survey",
            "water", "weed", "sit", "slide", "swing", "push", "fly", "look", "harvest", "camp",
            "pack" };
        public static readonly string[] LABEL_KEYS = { "hunting", "fetching", "tothing",
            "hangingout", "helping", "climbing", "paused", "giving", "towater", "toslide",
            "tolookout", "seated", "tocamp", "camped" };
    }
    public static class PlanGoal
    {
        public const int NONE = 0, HUNT = 1, HOME = 2, MAKE = 3, TINKER = 4, PLANT = 5,
            WATER = 6, GIVE = 7, HELP = 8, TEACH = 9, CAMP = 10, COUNT = 11;
        public static readonly string[] KEYS = { "none", "hunt", "home", "make", "tinker",
            "plant", "water", "give", "help", "teach", "camp" };
    }
    /// <summary>The verbs are the persisted step codes.</summary>
    public static class PlanVerb
    {
        /// <summary>
        /// The codes index KEYS, which has one entry per code.
        /// </summary>
        public const int NONE = 0, GO = 1, FETCH = 2, SURVEY = 3, CHOOSE = 4, MAKE = 5, SET = 6,
            PLANT = 7, WATER = 8, GIVE = 9, SIT = 10, COUNT = 11;
        public static readonly string[] KEYS = { "none", "go", "fetch", "survey", "choose",
            "make", "set", "plant", "water", "give", "sit" };
    }
    public static class PlanNoun
    {
        /// <summary>
        /// The codes index KEYS, whose fifteen entries run from "none" to "thing".
        /// </summary>
        public const int NONE = 0, SPOT = 1, STICK = 2, LEAF = 3, PEBBLE = 4, CRYSTAL = 5, SHELL = 6,
            FEATHER = 7, BLOSSOM = 8, SEED = 9, WATER = 10, HOME = 11, BED = 12, FRIEND = 13, THING = 14, COUNT = 15;
        /// <summary>
        /// Turns the part kind codes of the recipe table into nouns, so 17 gives SHELL and 2 gives
        /// SEED; any other kind, including 0, gives NONE.
        /// </summary>
        public static int OfKind(int kind)
            => kind == 13 ? STICK : kind == 14 ? LEAF : kind == 15 ? PEBBLE
            : kind == 19 ? CRYSTAL : kind == 17 ? SHELL : kind == 18 ? FEATHER
            : kind == 8 ? BLOSSOM : kind == 2 ? SEED : NONE;
        public static readonly string[] KEYS = { "none", "spot", "stick", "leaf", "pebble", "crystal",
            "shell", "feather", "blossom", "seed", "water", "home", "bed", "friend", "thing" };
    }
    public static class SpotWhy
    {
        /// <summary>
        /// The codes 0 to 8 index KEYS.
        /// </summary>
        public const int NONE = 0, WATER = 1, SHELTER = 2, WARM = 3, QUIET = 4, SOCIAL = 5, VIEW = 6, FOOD = 7, FLAT = 8, COUNT = 9;
        public static readonly string[] KEYS = { "none", "water", "shelter", "warm", "quiet", "social",
            "view", "food", "flat" };
    }
    public static class LearnHow
    {
        /// <summary>
        /// The codes 0 to 4 index KEYS.
        /// </summary>
        public const int INVENTED = 0, INSPIRED = 1, SEEN = 2, STUDIED = 3, TAUGHT = 4;
        public static readonly string[] KEYS = { "invented", "inspired", "seen", "studied", "taught" };
    }

    /// <summary>The giant kinds of the valley.</summary>
    public static class GiantKind
    {
        /// <summary>
        /// The codes 0 to 31 index KEYS, which has 32 entries.
        /// </summary>
        public const int TREE = 0, BLOOM = 1, BLADE = 2, BOULDER = 3,
            LEAF = 4, SHELL = 5, CORAL = 6, CRYSTAL = 7, SPIRE = 8, ARCH = 9, RING = 10,
            MINI = 11, FLOAT = 12, UPFALL = 13, RIM = 14, OVERHANG = 15, GROTTO = 16,
            TUBE = 17, PILLAR = 18, HOODOO = 19, FIN = 20, TUFA = 21, COLUMNS = 22, BALANCED = 23;
        public const int TWIST = 24, CONIFER = 25, PALM = 26, FRACTAL = 27, EMBER = 28,
            DATATREE = 29, KELP = 30, CACTUS = 31, COUNT = 32;
        /// <summary>
        /// True only for TREE, BLOOM and BLADE.
        /// </summary>
        public static bool Stem(int k) => k == TREE || k == BLOOM || k == BLADE;
        /// <summary>Whether the sim's own table carries this kind (MINI through RIM do not).</summary>
        public static bool InSim(int k) => (k >= TREE && k < MINI) || (k >= OVERHANG && k < COUNT);
        public static readonly string[] KEYS = { "tree", "bloom", "blade", "boulder",
            "leaf", "shell", "coral", "crystal", "spire", "arch", "ring", "mini", "float",
            "upfall", "rim", "overhang", "grotto", "tube", "pillar", "hoodoo", "fin",
            "tufa", "columns", "balanced", "twist", "conifer", "palm", "fractal", "ember",
            "datatree", "kelp", "cactus" };
    }

    /// <summary>
    /// Tuning for making, planning, water, climbing, lava and camping.
    /// </summary>
    public static class CraftTune
    {
        public const int CRAFT_TICKS = 9;
        public const int CRAFT_PHASE = 2;
        public const int MAX_THINGS = 64;
        /// <summary>
        /// This sets only the starting capacity of the List in Thing.Helpers; a List still grows
        /// past it.
        /// </summary>
        public const int MAX_HELPERS = 4;  // helpers remembered on a thing
        public const int MAX_PENDING = 16;
        public const int MAX_TEACHERS = 8;
        public const int HUNT_MAX = 5;
        public const int PLAN_STEPS = 6;    // the longest sentence
        public const int MEM_BOUND = 4096;
        public const int SEED_OFFSET = 40;
        public const uint SALT = 0x7F4A7C15;
        public const int CRAFT_SRC = -4000;
        public const int LABEL_ROUNDS = 24;

        public const double ACT_HUNGRY = 190, ACT_FEAR = 110;
        public const int GROUND_N = 64;
        public const double GRAIN_U = 0.12;
        public const double CHAN_BANK = 1.5, FORD_HALF = 2.5;
        public const double WADE_DEPTH = 0.6, STONE_DEPTH = 0.9;
        public const double RAIN_K = 0.004;
        public const double EVAP_K = 0.0011;
        public const double SEEP_K = 0.00025;
        public const double SPRING_FLOW = 0.35;
        public const double CHAN_FULL = 0.64;
        public const double FLOW_KEEP = 0.85;
        public const double CATCH_K = 2.5;

        public const double CLIMB_K = 0.9, CLIMB_MIN = 0.30;
        public const double DESCEND_K = 0.5, DESCEND_MAX = 1.25;
        public const double CLIMB_YOUNG = 0.8;
        public const double STEEP_G = 0.45;
        public const double CLIFF_G = 1.2;
        public const double WADE_SLOW = 0.75;
        public const int CLIMB_PRACTICE = 1;
        public const int CLIMB_SEE = 1;
        public const double LOOKOUT_H = 2.5, LOOK_U = 8;
        public const double CALM_WIND = 60;
        public const double FROST_K = 3.0, FROST_MAX = 8;
        public const double EXPOSE_K = 1.5;
        public const double SHADE_K = 6;
        public const int GIANT_FALL_ECO = 90;
        public const int PEBBLE_ODDS = 2;
        public const double SWING_SPAN_MIN = 3, SWING_SPAN_MAX = 6;

        public const int HUNT_N = 4;
        public const int SURVEY_ROUNDS = 24;
        public const int HUNT_MAX_ROUNDS = 4000;
        public const int GOOD_SPOT = 14;
        public const double HUNT_HUNGRY = 140, HUNT_U = 40;
        public const double LOOK_REACH_K = 2;
        public const double SPOT_AT_U = 1.5;
        public const double YARD_U = 6;
        public const int GLIMPSE_KNOWN = 100, GLIMPSE_SEE = 35, GLIMPSE_STUDY = 30, GLIMPSE_TAUGHT = 60;
        public const int STUDY_ROUNDS = 16;
        public const int STUDY_COOL = 2400;
        public const int TEACH_ROUNDS = 6;
        public const int HANDOVER_ODDS = 3;
        public const double WATCH_U = 20;
        public const double STUDY_HUNGRY = 130, STUDY_U = 3, TEACH_U = 6;
        public const int INVENT_DEN = 1000, INVENT_BASE = 20;
        public const int INSPIRE_ODDS = 2400;
        public const double INSPIRE_CRAFT = 120, KITE_WIND = 120, MAKE_HUNGRY = 150;
        public const int MAKE_ODDS = 4, MAKE_ROUNDS = 8;
        public const double TINKER_HUNGRY = 130, TINKER_CRAFT = 80;
        public const int TINKER_ROUNDS = 16;
        public const int REBUILD_SKILL = 160;
        public const double GIFT_BOND = 120;
        public const int GIFT_ODDS = 3;
        public const int HELP_ODDS = 3;
        public const double DRY_WATER = 120.0, CUP_WATER = 200.0;
        public const double CROWD_U = 2.2, POST_R = 0.18, FENCE_R = 2.2, BED_R = 1.6;
        public const int BED_SOIL = 2, LARDER_MAX = 3;
        public const double SLIDE_G = 0.30, SLIDE_SP = 2.5;
        public const double SLED_K = 1.6;
        public const double PLAY_HUNGRY = 130, SEAT_U = 6, SEAT_REST = 2;
        public const int WET_ROUNDS = 600;
        public const int BRIDGE_WEAR = 160;
        public const int ROUNDS_PER_MINUTE = 720;

        public const double LAVA_CHAN_FILL = 0.8;
        public const double HEAT_U = 10;
        public const double LAVA_SHARE = 0.5;
        public const double LAVA_AIR = 190;
        public const double LAVA_WALK_K = 4;
        public const double LAVA_SEEK_U = 30;
        public const double LAVA_COOL_U = 16;
        public const double LAVA_HUNGRY = 160;
        public const double LAVA_AT_U = 1.2;
        public const double DEN_ROCK_GAP = 1.4;
        public const double DEN_BED_U = 0.7;
        public const int DEN_SHELTER = 4;
        public const int DEN_QUIET = 2;
        public const double SITE_SLACK_U = 2;
        public const double MARK_WALK_U = 16;
        public const double DECK_END_U = 1.2;
        public const double DECK_GOAL_DZ = 1.5;
        public const double CAMP_CURIOUS = 80;
        public const double CAMP_HUNGRY = 110;
        public const double CAMP_TIRED = 120;
        public const double HERMIT_U = 28, HERMIT_REACH_K = 1.5;
        public const double CAMP_U = 48, CAMP_AWAY_U = 12, CAMP_GAP_U = 6;
        public const double CAMP_NEW_U = 8, CAMP_NEAR_U = 4;
        public const double CAMP_BED_U = 0.9;
        public const double CAMP_REST = 3;
        public const double CAMP_FIRE_U = 3.5;
        public const double CAMP_AT_U = 1.2;
        public const double CAMP_SEEK_U = 40;
        public const int CAMP_ODDS = 3;
        public const int CAMP_COOL = 3600;
        public const int CAMP_SETUP_ROUNDS = 36;
        public const int CAMP_STAY = 2160;
        public const int CAMP_PACK_ROUNDS = 24;
        public const int CAMP_GRACE = 1440;
        public const int CAMPS_MAX = 4;
        public const int CAMP_DRAWS = 12;
        public const int CROWD_QUIET = 2;
        public const int SHY_QUIET = 2;

        // A vivarium's room for things grows with its residents.
        public static int MaxThings(ValeShared v)
            => v == null || !v.Vivarium ? MAX_THINGS : MAX_THINGS + 4 * v.Residents.Count;
    }

    /// <summary>A made thing or a buddy's trinket.</summary>
    public sealed class Thing
    {
        /// <summary>
        /// The plain fields here are written and read elsewhere; the class has no behaviour of its
        /// own.
        /// </summary>
        public int Id;
        public int Recipe;
        public string Maker;                      // the buddy who started it
        public double X, Y;
        public int Rot;
        public int Stage;                         // ThingStage
        public long Born;
        public int Hue;
        public int Group;
        public int State;
        public int Contents;
        /// <summary>
        /// Starts with room for CraftTune.MAX_HELPERS names, but the List itself does not refuse
        /// more.
        /// </summary>
        public readonly List<string> Helpers = new List<string>(CraftTune.MAX_HELPERS);
        /// <summary>
        /// -1 is the starting value, meaning no home is set yet.
        /// </summary>
        public int Home = -1;
        /// <summary>
        /// -1 is the same value that CraftRecipes.PlaceOf gives for a recipe with no place.
        /// </summary>
        public int Place = -1;
        /// <summary>
        /// Starts empty, and CraftRecipes.StageOf reads an empty array as DONE, so Part must be
        /// sized before the stage means anything.
        /// </summary>
        public byte[] Part = new byte[0];       // part occupancy; the stage is derived from it
        /// <summary>
        /// -1 is the starting value before any tick is recorded.
        /// </summary>
        public long Done = -1;
    }

    public sealed class FirstMade
    {
        public int Recipe;
        public string Maker;
        public long Tick;
        public int How;
    }

    public sealed class CraftCmd
    {
        public int Kind;
        public int Flora;
        public int Amount;
        public string By;
    }

    /// <summary>Standing water and flow per ground cell.</summary>
    public sealed class WaterState
    {
        /// <summary>
        /// Both arrays start empty and are indexed by ground cell, so they must be sized to the
        /// ground before use.
        /// </summary>
        public double[] Vol = new double[0];
        public double[] Flow = new double[0];
        /// <summary>
        /// Starts at -1, before any rain end is set.
        /// </summary>
        public long RainEnd = -1;
    }
}
