using System;
using UnityEngine;
using Buddies.Core;

namespace Buddies.Habitat.Kit
{
    /// The named giant vars. The integer is persisted, so this list never reorders, only grows.
    /// 0 TREE, 1 BLOOM, 2 BLADE, 3 BOULDER, 4 LEAF, 5 SHELL, 6 CORAL, 7 CRYSTAL,
    /// 8 SPIRE, 9 ARCH, 10 RING, 11 MINI, 12 FLOAT, 13 UPFALL, 14 RIM, 15 OVERHANG, 16 GROTTO,
    /// 17 TUBE, 18 PILLAR, 19 HOODOO, 20 FIN, 21 TUFA, 22 COLUMNS, 23 BALANCED, 24 TWIST,
    /// 25 CONIFER, 26 PALM, 27 FRACTAL, 28 EMBER, 29 DATATREE, 30 KELP, 31 CACTUS.
    public static class GroundGiant
    {
        /// <summary>
        /// Each value packs a family in the bits above 3 and a shape in the low 3 bits, so 0..7 are
        /// natural, 8..15 abyssal, and so on, with eight shapes per family.
        /// </summary>
        public const int TREE = 0, BLOOM = 1, BLADE = 2, BOULDER = 3, LEAF = 4;
        public const int SHELL = 5, CORAL = 6, CRYSTAL = 7, SPIRE = 8, ARCH = 9;
        public const int RING = 10, MINI = 11, FLOAT = 12, UPFALL = 13, RIM = 14;
        public const int OVERHANG = 15, GROTTO = 16, TUBE = 17, PILLAR = 18, HOODOO = 19;
        public const int FIN = 20, TUFA = 21, COLUMNS = 22, BALANCED = 23, TWIST = 24;
        public const int CONIFER = 25, PALM = 26, FRACTAL = 27, EMBER = 28, DATATREE = 29;
        public const int KELP = 30, CACTUS = 31;
        /// <summary>
        /// COUNT is FAM_COUNT families times eight shapes, minus eight: the digital family holds
        /// shapes 0..7 as values 32..39, which fall outside COUNT and KEYS.
        /// </summary>
        public const int COUNT = 32;
        /// <summary>
        /// Indexed by the kind value, so a new kind appends its key here in the same position as
        /// its constant.
        /// </summary>
        public static readonly string[] KEYS = {
            "tree", "bloom", "blade", "boulder", "leaf", "shell", "coral", "crystal", "spire", "arch",
            "ring", "mini", "float", "upfall", "rim", "overhang", "grotto", "tube", "pillar", "hoodoo",
            "fin", "tufa", "columns", "balanced", "twist", "conifer", "palm", "fractal", "ember",
            "datatree", "kelp", "cactus"
        };

        public const int FAM_NATURAL = 0, FAM_ABYSSAL = 1, FAM_CRYSTAL = 2, FAM_VOLCANIC = 3, FAM_DIGITAL = 4;
        public const int FAM_COUNT = 5;
        /// <summary>
        /// Example: CORAL is 6, so its family is 0 and its shape is 6; PALM is 26, so its family is
        /// 3 and its shape is 2.
        /// </summary>
        public static int Family(int @var) { return @var >> 3; }
        public static int Shape(int @var) { return @var & 7; }
        /// <summary>
        /// Only the low three bits of shape are kept, so a shape of 9 wraps to 1; family is not
        /// masked and can push the result past COUNT.
        /// </summary>
        public static int Var(int family, int shape) { return (family << 3) | (shape & 7); }

        /// True for the kinds that read off a single point.
        public static bool OneDisc(int kind)
        {
            // PILLAR through CACTUS (18..31) all count as single-point kinds; any kind appended
            // below COUNT joins them unless this range changes.
            return kind == TREE || kind == BLOOM || kind == BLADE || kind == SHELL
                 || kind == CORAL || kind == CRYSTAL || kind == SPIRE || kind == OVERHANG
                 || kind == GROTTO || (kind >= PILLAR && kind < COUNT);
        }
        /// <summary>
        /// True for the kinds that span two points.
        /// </summary>
        public static bool TwoFeet(int kind)
        {
            return kind == ARCH || kind == RING || kind == TUBE;
        }
        /// <summary>
        /// True for the kinds that have no footing.
        /// </summary>
        public static bool ViewOnly(int kind) { return kind == MINI || kind == FLOAT || kind == UPFALL || kind == RIM; }
    }

    /// The stage a biome is built over.
    public sealed class ValeWorld
    {
        /// <summary>
        /// Width in X and depth in Z; Span takes the larger one.
        /// </summary>
        public double W = 124d, D = 72d;
        public double Cz = -22d;
        public double Height = 1d;
        public double Rough = 1d;
        /// Where the objects may stand in X.
        public double X0 = -60d, X1 = 60d;
        /// The objects' band back to front: back is negative.
        public double ObjZ0 = -26d, ObjZ1 = 10d;
        /// Where the Live plane is centred.
        public double LiveZ = 1d;
        public bool Custom;
        /// The longer side.
        public double Span { get { return Math.Max(W, D); } }
    }

    /// The light and the scatter.
    public sealed class ValeLook
    {
        public string SkyTop, SkyMid, Horiz;
        public SkyEnv Sky;
        public string Key; public double KeyI;
        public string Amb; public double AmbI;
        public string Rim; public double RimI;
        public double Glow;
        public double Grid;
        public string Ground;
        public double Win;
        /// Brightness and tint on the sky dome.
        public double DomeBright = 1d; public int DomeC = 0xffffff;
        /// The nebula wash and the twinkle over it.
        public double Neb = 1d;
        public double Star = 1d;
        /// The depth fog's hue and its distance falloff.
        public int Fog = 6;
        public double FogN = 34d;
        public double FogF = 190d;
        /// A tint for the scatter's flat colour. White is the neutral.
        public int Flora = 0xffffff;
    }

    /// A default camera aim for a place in the editor.
    public sealed class LayoutView
    {
        public string Name = "";
        public double Theta = 0.42;
        public double Phi = 1.0;
        public double Radius = 40d;
        public double Ty = 1.5;         // height of the point looked at
        public double Tx, Tz;           // where it looks
    }

    /// A placement hint: a point in the room.
    public sealed class SlotHint
    {
        public string Bp = "";
        public double X, Z;
    }

    /// The prose a room carries from the maker.
    public sealed class LayoutMeta
    {
        public string Lab = "";
        public string Made = "";
    }
}
