/*
 * Holds fixed size tables for large and mini scenery pieces and picks one entry for each placed
 * piece. Frame uses the kind as a row index into Frames and asks Variant for the entry within that
 * row. Variant chooses the entry from GroundGiant's Family and Shape of var. Frame falls back to
 * entry 0 when the variant is out of range, or returns null when no row applies. MiniOf picks from
 * Minis by shape alone, and FamilyLight gives each family a light colour.
 */
using Buddies.Cards;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// Mutable record of one piece's measurements; which fields get set depends on whether Hf, Wf
    /// or Arch built it, and unset fields stay at their defaults.
    /// </summary>
    public sealed class GiantFrame
    {
        public string Name = "";
        public bool ByWidth;
        public double W, H, D, X0, X1, Trunk, Canopy, Z0, Z1, Top;
        public double FootDx, FootR, Span, GapH, BaseR;
    }

    public static class ValeGiants
    {
        /// <summary>
        /// Height layout: Top always equals h and Z1 is capped at h, so giant_tree_v0 keeps .993,
        /// while an upper value of 1.2 with h = 1 would be stored as 1.
        /// </summary>
        static GiantFrame Hf(string name, double w, double h, double d, double x0, double x1, double trunk, double canopy, double z0, double z1)
            => new GiantFrame { Name = name, W = w, H = h, D = d, X0 = x0, X1 = x1, Trunk = trunk, Canopy = canopy, Z0 = z0, Z1 = z1 < h ? z1 : h, Top = h };

        /// <summary>
        /// Width layout: W is fixed at 1, and the Z0..Z1 band exists only when canopy is positive,
        /// running from 0.017 up to top; giant_leaf_v1 (canopy .350) gets 0.017..0.193, while
        /// giant_leaf_v0 gets 0..0.
        /// </summary>
        static GiantFrame Wf(string name, double h, double d, double x0, double x1, double top, double trunk, double canopy, double baseR)
            => new GiantFrame { Name = name, ByWidth = true, W = 1, H = h, D = d, X0 = x0, X1 = x1, Top = top, Trunk = trunk, Canopy = canopy, Z0 = canopy > 0 ? 0.017 : 0, Z1 = canopy > 0 ? top : 0, BaseR = baseR };

        /// <summary>
        /// Arch layout: the foot radius fr is written to both Trunk and FootR, and Top equals h.
        /// </summary>
        static GiantFrame Arch(string name, double w, double h, double d, double x0, double x1, double fdx, double fr, double span, double gap)
            => new GiantFrame { Name = name, W = w, H = h, D = d, X0 = x0, X1 = x1, Trunk = fr, FootDx = fdx, FootR = fr, Span = span, GapH = gap, Top = h };

        /// <summary>
        /// The outer index is the kind passed to Frame and Variant, and the inner index is the
        /// variant; slot 11 is empty, so Frame returns null for that kind.
        /// </summary>
        public static readonly GiantFrame[][] Frames =
        {
            new[] { Hf("giant_tree_v0", .696, 1.011, .704, -.323, .373, .110, .346, .625, .993), Hf("giant_tree_v1", .784, 1.001, .556, -.402, .383, .068, .355, .649, .999), Hf("giant_tree_v2", .686, 1.018, .690, -.337, .349, .118, .385, .562, .989) },
            new[] { Hf("giant_bloom_v0", 1.131, 1, 1.082, -.514, .617, .128, .577, .247, .709), Hf("giant_bloom_v1", 1.117, 1, 1.111, -.629, .488, .127, .574, .245, .706), Hf("giant_bloom_v2", 1.128, 1, 1.110, -.530, .598, .128, .579, .247, .709) },
            new[] { Hf("giant_blade_v0", 1.490, 1.001, .399, -.845, .646, .083, .553, .691, 1), Hf("giant_blade_v1", 1.036, 1, .968, -.599, .437, .048, .500, .670, 1) },
            new[] { Wf("giant_boulder_v0", .602, .882, -.485, .515, .592, 0, 0, .505), Wf("giant_boulder_v1", .580, .914, -.534, .466, .573, 0, 0, .414) },
            new[] { Wf("giant_leaf_v0", .106, .715, -.068, .932, .080, 0, 0, 0), Wf("giant_leaf_v1", .214, .715, -.068, .932, .193, 0, .350, 0) },
            new[] { Wf("giant_shell_v0", .631, .910, -.455, .545, .631, .274, 0, 0), Wf("giant_shell_v1", .526, .417, -.500, .500, .521, .104, 0, 0) },
            new[] { Hf("giant_coral_v0", .621, 1, .637, -.294, .326, .125, .272, .384, .918), Hf("giant_coral_v1", 1.288, 1.004, .419, -.602, .686, .081, .626, .268, .984) },
            new[] { Hf("giant_crystal_v0", .683, 1.075, .518, -.350, .333, .157, 0, 0, 0), Hf("giant_crystal_v1", .679, 1.010, .432, -.333, .345, .148, 0, 0, 0) },
            new[] { Hf("giant_spire_v0", .351, 1.023, .331, -.166, .185, .117, 0, 0, 0), Hf("giant_spire_v1", .395, 1, .406, -.187, .208, .097, 0, 0, 0) },
            new[] { Arch("giant_arch_v0", 1.844, 1.056, .432, -.919, .925, .671, .268, 1.341, .610) },
            new[] { Arch("giant_ring_v0", .938, 1, .314, -.473, .465, .215, .130, .431, .170) },
            new GiantFrame[0],
            new[] { Wf("giant_float_v0", .513, .579, -.491, .509, .450, 0, 0, 0), Wf("giant_float_v1", .665, .826, -.468, .532, .665, 0, 0, 0), Wf("giant_float_v2", 2.278, 1, -.500, .500, 1.844, 0, 0, 0) },
            new[] { Hf("giant_upfall_v0", .288, 1.001, .352, -.145, .143, .132, 0, 0, 0) },
            new[] { Wf("giant_rim_v0", .504, .859, -.511, .489, .537, 0, 0, 0) },
        };

        public static readonly GiantFrame[] Minis =
        {
            Hf("mini_tree_v0", .820, 1.018, .463, -.395, .425, .086, .343, .514, .943),
            Hf("mini_tree_v1", .791, 1.017, .638, -.387, .404, .091, .407, .508, 1.000),
            Hf("mini_tree_v2", .467, 1.000, .444, -.234, .234, .053, .246, .263, .877),
            Hf("mini_mountain_v0", 1.072, 1.026, 1.099, -.509, .564, .455, 0, 0, 0),
            Wf("mini_lake_v0", .177, .780, -.510, .490, .176, 0, 0, 0),
        };

        public static readonly string[] Twins = { "_glow", "_hue", "_seam" };

        /// <summary>
        /// Returns an index within Frames[kind]; kinds without a case get 0, which matches the
        /// one-entry rows, and Frame guards any result that falls outside its row.
        /// </summary>
        public static int Variant(int kind, int var, double canopy)
        {
            int fam = GroundGiant.Family(var), sh = GroundGiant.Shape(var);
            switch (kind)
            {
                case 0: return fam == 4 ? 1 : fam == 1 ? 2 : 0;
                case 1: return fam == 3 ? 1 : fam == 1 ? 2 : 0;
                // For family 0 the low bit of the shape picks between the two blades; families 1
                // and 2 always take the second one.
                case 2: return fam == 1 || fam == 2 ? 1 : fam == 0 ? sh & 1 : 0;
                case 3: return fam == 3 ? 1 : 0;
                // Only kind 4 looks at canopy, choosing the leaf entry that has a canopy band.
                case 4: return canopy > 0 ? 1 : 0;
                case 5: case 6: case 8: return sh & 1;
                case 7: return fam == 4 ? 1 : fam == 2 ? sh & 1 : 0;
                // sh % 3 spreads shapes over the three float entries, so shape 7 gives 1; a
                // negative shape gives a negative remainder, which Frame turns into 0.
                case 12: return sh % 3;
                default: return 0;
            }
        }

        public static GiantFrame Frame(int kind, int var, double canopy)
        {
            // Kinds outside the table and the empty row both give null, so callers must handle a
            // missing frame.
            if (kind < 0 || kind >= Frames.Length) return null;
            var arr = Frames[kind];
            if (arr.Length == 0) return null;
            int v = Variant(kind, var, canopy);
            // Any variant outside the row falls back to the row's first entry instead of throwing.
            if (v < 0 || v >= arr.Length) v = 0;
            return arr[v];
        }

        public static GiantFrame MiniOf(int var)
        {
            int sh = GroundGiant.Shape(var);
            // Shapes 0 to 2 pick the three mini trees, 3 and 4 the mini mountain, and 5 and 6 the
            // mini lake; anything larger reuses giant_bloom_v0.
            return sh <= 2 ? Minis[sh] : sh <= 4 ? Minis[3] : sh <= 6 ? Minis[4] : Frames[1][0];
        }

        // family -> light colour
        public static void FamilyLight(int family, out double r, out double g, out double b)
        {
            // Channels lie in the 0 to 1 range; families 2 and 4 share one colour, and family 0 or
            // any other unlisted family gets the default.
            switch (family)
            {
                case 1: r = 0.4; g = 0.9019607843137255; b = 1.00; return;
                case 2: case 4: r = 0.6823529411764706; g = 0.9568627450980393; b = 1.00; return;
                case 3: r = 1.00; g = 0.6039215686274509; b = 0.25098039215686274; return;
                default: r = 0.611764705882353; g = 1.00; b = 0.8470588235294118; return;
            }
        }
    }
}
