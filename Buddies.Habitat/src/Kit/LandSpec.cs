/*
 * Holds a theme's land recipe as plain data: each drawn quantity is a LandRange, and LandBuild
 * draws between its bounds. Knobs describes every range once, with its file key, label, tip,
 * group, bounds, count flag and a getter and setter. A theme file can therefore be read, written
 * and checked by looping over that one table instead of naming fields. Natural returns the
 * defaults, and the other four family factories start from those defaults and override only a few
 * fields. LandStats is the separate record of what one build actually made and refused.
 */
using System;

namespace Buddies.Habitat.Kit
{
    /// <summary>A drawn quantity's range: LandBuild draws between Lo and Hi (counts round to
    /// whole numbers inside it).</summary>
    public struct LandRange
    {
        /// <summary>
        /// A value type: reading a range out of a LandSpec gives a copy, so changing that copy's Lo
        /// or Hi leaves the spec untouched until the range is assigned back, which is what Knob.Set
        /// does.
        /// </summary>
        public double Lo, Hi;
        public LandRange(double lo, double hi) { Lo = lo; Hi = hi; }
    }

    /// <summary>
    /// A theme's land recipe: how many hills, hollows, ridges, terraces, swells, puddles and
    /// giants a vale grows and how big, the odds of a stream and a rim pond, the nine giant
    /// weights and the giant family. Knobs lists every range with its bounds (the theme file
    /// writes and checks them through it).
    /// </summary>
    public sealed class LandSpec
    {
        /// <summary>
        /// Field initializers run for every new instance, so each LandSpec starts from these
        /// natural values and the factories below change only what they name. A count such as Hills
        /// (2..3) sits beside the size of one such thing: HillTop is its height and HillR its foot
        /// radius.
        /// </summary>
        public LandRange Hills = new LandRange(2, 3), HillTop = new LandRange(2.5, 5), HillR = new LandRange(7, 11);
        public LandRange Steep = new LandRange(0.3, 0.5);
        public LandRange Hollows = new LandRange(0, 1), HollowR = new LandRange(4, 7), HollowD = new LandRange(0.6, 1.4);
        public LandRange Ridges = new LandRange(0, 1), RidgeH = new LandRange(1.5, 3);
        public LandRange Terraces = new LandRange(0, 1), TerraceH = new LandRange(1.2, 2.4);
        public LandRange Swells = new LandRange(1, 2), SwellH = new LandRange(0.6, 1.4);
        public LandRange Puddles = new LandRange(0, 2), PuddleR = new LandRange(1.2, 2.2);
        public LandRange Landmarks = new LandRange(1, 2), Groves = new LandRange(1, 2), GroveSize = new LandRange(3, 5);
        public LandRange Mixed = new LandRange(0.6, 1.0), Minis = new LandRange(0.8, 1.4);
        /// <summary>
        /// Floaters, Spires and Upfalls default to 0..0, so the natural recipe grows none of them.
        /// Only the family factories raise them: Floaters in Abyssal, Spires in Crystal, Volcanic
        /// and Digital, and Upfalls in Digital.
        /// </summary>
        public LandRange Floaters = new LandRange(0, 0), Arches = new LandRange(0, 1), Spires = new LandRange(0, 0);
        public LandRange Upfalls = new LandRange(0, 0);
        public LandRange GiantScale = new LandRange(0.8, 1.1);
        /// <summary>
        /// PondUsual and FordWade (below) are fractions, and their knobs bound them to 0..1, while
        /// the radii and depths around them are lengths with wider bounds.
        /// </summary>
        public LandRange PondR = new LandRange(6, 9), PondDepth = new LandRange(1.2, 2.0), PondUsual = new LandRange(0.5, 0.7);
        public LandRange Coves = new LandRange(0, 2);
        public LandRange StreamW = new LandRange(2.6, 3.6), StreamDepth = new LandRange(1.0, 1.6), FordWade = new LandRange(0.1, 0.3);
        /// <summary>
        /// Plain probabilities rather than ranges. Like Weights and Family they have no Knob entry,
        /// so a loop over Knobs neither writes nor checks them.
        /// </summary>
        public double StreamOdds = 0.6, RimPondOdds = 0.3;
        /// <summary>How often each giant kind is drawn: tree, bloom, blade, boulder, leaf, shell,
        /// coral, crystal, spire.</summary>
        public double[] Weights = { 4, 1, 1, 2, 0.5, 0, 0, 0, 0 };
        /// <summary>The giants' family: 0 natural, 1 abyssal, 2 crystal, 3 volcanic, 4 digital.</summary>
        public int Family;

        /// <summary>
        /// Indexed by Family: entries 0..4 line up with the family numbers in the Family doc and
        /// with the Family value each factory sets (Natural leaves it at 0).
        /// </summary>
        public static readonly string[] FamilyNames = { "natural", "abyssal", "crystal", "volcanic", "digital" };
        /// <summary>
        /// In the same order as Weights: name i labels Weights[i], so every Weights array must stay
        /// nine long and in this order.
        /// </summary>
        public static readonly string[] WeightNames = { "trees", "blooms", "blades", "boulders", "leaves", "shells", "corals", "crystals", "spires" };

        /// <summary>One range of the recipe, with its file key, its label, its bounds and whether
        /// it counts whole things.</summary>
        public sealed class Knob
        {
            /// <summary>
            /// Key is the theme file's name for the range; Group is "relief", "water" or "giants"
            /// in the table below.
            /// </summary>
            public string Key, Label, Tip, Group;
            /// <summary>
            /// The bounds a knob's Lo and Hi may take. Example: steep allows 0..1 and hillR allows
            /// 1..30.
            /// </summary>
            public double Min, Max;
            /// <summary>
            /// True for ranges that count whole things (hills, puddles, grove size); false for
            /// heights, radii, depths and the per-area densities mixed and minis.
            /// </summary>
            public bool Count;
            /// <summary>
            /// Get and Set each close over one field, so any range can be edited through the table
            /// without naming the field. Both delegates of one knob must name the same field.
            /// </summary>
            public Func<LandSpec, LandRange> Get;
            public Action<LandSpec, LandRange> Set;
        }

        /// <summary>
        /// Shorthand that keeps each table row on one line; it only copies its arguments into a new
        /// Knob.
        /// </summary>
        static Knob K(string group, string key, string label, string tip, double min, double max, bool count,
                      Func<LandSpec, LandRange> get, Action<LandSpec, LandRange> set)
            => new Knob { Group = group, Key = key, Label = label, Tip = tip, Min = min, Max = max, Count = count, Get = get, Set = set };

        /// <summary>
        /// Built once and shared by every spec. Rows hold no spec of their own, so a knob acts on
        /// whichever LandSpec is passed to its Get or Set. Rows run relief first, then water, then
        /// giants.
        /// </summary>
        public static readonly Knob[] Knobs =
        {
            K("relief", "hills", "hills", "how many hills rise", 0, 12, true, s => s.Hills, (s, r) => s.Hills = r),
            K("relief", "hillTop", "hill top", "a hill's height", 0, 14, false, s => s.HillTop, (s, r) => s.HillTop = r),
            K("relief", "hillR", "hill radius", "a hill's foot radius", 1, 30, false, s => s.HillR, (s, r) => s.HillR = r),
            K("relief", "steep", "steepness", "how sharply slopes rise", 0, 1, false, s => s.Steep, (s, r) => s.Steep = r),
            K("relief", "hollows", "hollows", "how many hollows sink", 0, 12, true, s => s.Hollows, (s, r) => s.Hollows = r),
            K("relief", "hollowR", "hollow radius", "a hollow's radius", 1, 30, false, s => s.HollowR, (s, r) => s.HollowR = r),
            K("relief", "hollowD", "hollow depth", "a hollow's depth", 0, 6, false, s => s.HollowD, (s, r) => s.HollowD = r),
            K("relief", "ridges", "ridges", "how many ridges run", 0, 12, true, s => s.Ridges, (s, r) => s.Ridges = r),
            K("relief", "ridgeH", "ridge height", "a ridge's height", 0, 10, false, s => s.RidgeH, (s, r) => s.RidgeH = r),
            K("relief", "terraces", "terraces", "how many terraces step", 0, 12, true, s => s.Terraces, (s, r) => s.Terraces = r),
            K("relief", "terraceH", "terrace height", "a terrace's step", 0, 10, false, s => s.TerraceH, (s, r) => s.TerraceH = r),
            K("relief", "swells", "swells", "how many low swells", 0, 12, true, s => s.Swells, (s, r) => s.Swells = r),
            K("relief", "swellH", "swell height", "a swell's height", 0, 6, false, s => s.SwellH, (s, r) => s.SwellH = r),
            K("water", "puddles", "puddles", "how many puddles", 0, 12, true, s => s.Puddles, (s, r) => s.Puddles = r),
            K("water", "puddleR", "puddle radius", "a puddle's radius", 0.5, 6, false, s => s.PuddleR, (s, r) => s.PuddleR = r),
            K("water", "pondR", "pond radius", "the main pond's radius", 1, 30, false, s => s.PondR, (s, r) => s.PondR = r),
            K("water", "pondDepth", "pond depth", "the main pond's depth", 0, 6, false, s => s.PondDepth, (s, r) => s.PondDepth = r),
            K("water", "pondUsual", "pond level", "how full the pond usually stands", 0, 1, false, s => s.PondUsual, (s, r) => s.PondUsual = r),
            K("water", "coves", "coves", "how many coves bite the pond", 0, 8, true, s => s.Coves, (s, r) => s.Coves = r),
            K("water", "streamW", "stream width", "the stream's width", 0.5, 10, false, s => s.StreamW, (s, r) => s.StreamW = r),
            K("water", "streamDepth", "stream depth", "the stream's depth", 0, 6, false, s => s.StreamDepth, (s, r) => s.StreamDepth = r),
            K("water", "fordWade", "ford", "how shallow the fords are", 0, 1, false, s => s.FordWade, (s, r) => s.FordWade = r),
            K("giants", "landmarks", "landmarks", "how many landmark giants", 0, 12, true, s => s.Landmarks, (s, r) => s.Landmarks = r),
            K("giants", "groves", "groves", "how many groves", 0, 12, true, s => s.Groves, (s, r) => s.Groves = r),
            K("giants", "groveSize", "grove size", "giants in a grove", 0, 12, true, s => s.GroveSize, (s, r) => s.GroveSize = r),
            K("giants", "mixed", "mixed", "scattered giants per 1000 square units", 0, 10, false, s => s.Mixed, (s, r) => s.Mixed = r),
            K("giants", "minis", "minis", "little giants per 1000 square units", 0, 10, false, s => s.Minis, (s, r) => s.Minis = r),
            K("giants", "floaters", "floaters", "how many float in the air", 0, 12, true, s => s.Floaters, (s, r) => s.Floaters = r),
            K("giants", "arches", "arches", "how many arches", 0, 12, true, s => s.Arches, (s, r) => s.Arches = r),
            K("giants", "spires", "spires", "how many spires", 0, 12, true, s => s.Spires, (s, r) => s.Spires = r),
            K("giants", "upfalls", "upfalls", "how many upfalls", 0, 12, true, s => s.Upfalls, (s, r) => s.Upfalls = r),
            K("giants", "giantScale", "giant scale", "how big the giants stand", 0.2, 3, false, s => s.GiantScale, (s, r) => s.GiantScale = r),
        };

        /// <summary>The green vale's land.</summary>
        public static LandSpec Natural() { return new LandSpec(); }

        /// <summary>
        /// Starts from the natural defaults and changes the family, the hill, hollow and ridge
        /// counts, puddles, floaters, arches, the weights and both odds; every other range keeps
        /// its natural value.
        /// </summary>
        public static LandSpec Abyssal()
        {
            // Object-initializer values are assigned after the field initializers, so these
            // replace the defaults. The new Weights array is this spec's own and must keep nine
            // entries in WeightNames order.
            return new LandSpec
            {
                Family = 1, Hills = new LandRange(1, 2), Hollows = new LandRange(1, 3), Ridges = new LandRange(1, 2),
                Puddles = new LandRange(1, 3), Floaters = new LandRange(1, 3), Arches = new LandRange(1, 2),
                Weights = new double[] { 0, 2, 1, 1, 1, 3, 4, 0, 0 }, StreamOdds = 0.4, RimPondOdds = 0.5,
            };
        }

        /// <summary>
        /// Leans the weights toward crystals (5) and spires (2) and gives trees none. Arches is set
        /// to 0..1, the same as the default.
        /// </summary>
        public static LandSpec Crystal()
        {
            return new LandSpec
            {
                Family = 2, Hills = new LandRange(2, 4), Ridges = new LandRange(1, 2), Terraces = new LandRange(1, 2),
                Spires = new LandRange(1, 3), Arches = new LandRange(0, 1),
                Weights = new double[] { 0, 1, 1, 2, 0, 0, 0, 5, 2 }, StreamOdds = 0.5, RimPondOdds = 0.3,
            };
        }

        /// <summary>
        /// Raises the hill count and hill height (4..8) and weights boulders highest (5). It has
        /// the lowest stream and rim-pond odds of the five families.
        /// </summary>
        public static LandSpec Volcanic()
        {
            return new LandSpec
            {
                Family = 3, Hills = new LandRange(3, 5), HillTop = new LandRange(4, 8), Hollows = new LandRange(1, 2),
                Ridges = new LandRange(1, 3), Puddles = new LandRange(0, 1), Spires = new LandRange(1, 2),
                Weights = new double[] { 1, 0, 2, 5, 0, 0, 0, 1, 2 }, StreamOdds = 0.3, RimPondOdds = 0.2,
            };
        }

        /// <summary>
        /// The only recipe with upfalls. It weights spires highest (4) and lowers swells to 0..1
        /// from the natural 1..2.
        /// </summary>
        public static LandSpec Digital()
        {
            return new LandSpec
            {
                Family = 4, Hills = new LandRange(1, 3), Terraces = new LandRange(2, 4), Swells = new LandRange(0, 1),
                Spires = new LandRange(2, 4), Upfalls = new LandRange(1, 2),
                Weights = new double[] { 1, 1, 2, 1, 0, 0, 0, 3, 4 }, StreamOdds = 0.5, RimPondOdds = 0.3,
            };
        }
    }

    /// <summary>What one land build grew, and what it refused.</summary>
    public sealed class LandStats
    {
        public int Hills, Hollows, Ridges, Terraces, Swells, Puddles;
        public int Landmarks, Groves, GroveGiants, Mixed, Minis, Floaters, Arches, Spires, Upfalls;
        public int RimPonds, Coves, Lookouts, Climbable, Refused;
        /// <summary>The lowest hill prominence and the steepest ramp grade built.</summary>
        public double MinProminence = double.MaxValue, MaxRampGrade;
        /// <summary>Giants placed per kind (every kind up to 14 has a slot).</summary>
        public readonly int[] ByKind = new int[16];
    }
}
