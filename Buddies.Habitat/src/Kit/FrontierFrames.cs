using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// The frontier kit's framed pieces: for each frontier giant (kinds 15..31) and each flora
    /// kind, the kit piece that draws it, its glow twin and its frame measured at unit height
    /// (foot, canopy, den and roof, two feet for the tube). Shapes 4..7 are shapes 0..3 mirrored
    /// (a negative z scale); a kind carries FRAMES base shapes. The substrate families tint
    /// each piece and light its glow.
    /// </summary>
    public static class FrontierFrames
    {
        /// <summary>Base frames per kind; shapes past it wrap.</summary>
        public const int FRAMES = 2;

        static readonly Dictionary<int, FrontierGiant> _giants = new Dictionary<int, FrontierGiant>();
        static readonly Dictionary<int, FrontierFlora> _flora = new Dictionary<int, FrontierFlora>();

        /// <summary>Every framed piece the frontier kit must hold (lit bodies and glow twins).</summary>
        public static readonly string[] Names;

        // giant frames at unit height: W, D, trunk, canopy, den (x, z, r), roof, natural height
        //                      kind                W     D     trunk canopy denX  denZ  denR  roofY natural
        static readonly double[,] G =
        {
            { GroundGiant.OVERHANG,                1.40, 0.90, 0.22, 0.62, 0.38, 0.10, 0.34, 0.58, 9.0 },
            { GroundGiant.GROTTO,                  1.20, 1.10, 0.30, 0.50, 0.00, 0.20, 0.40, 0.52, 7.0 },
            { GroundGiant.TUBE,                    1.90, 0.60, 0.16, 0.00, 0.00, 0.00, 0.36, 0.62, 6.0 },
            { GroundGiant.PILLAR,                  0.42, 0.42, 0.21, 0.00, 0.00, 0.00, 0.00, 1.00, 12.0 },
            { GroundGiant.HOODOO,                  0.55, 0.50, 0.24, 0.30, 0.00, 0.00, 0.00, 1.00, 10.0 },
            { GroundGiant.FIN,                     1.10, 0.30, 0.20, 0.00, 0.00, 0.00, 0.00, 1.00, 8.0 },
            { GroundGiant.TUFA,                    0.70, 0.70, 0.33, 0.00, 0.00, 0.00, 0.00, 1.00, 7.0 },
            { GroundGiant.COLUMNS,                 0.90, 0.80, 0.40, 0.00, 0.00, 0.00, 0.00, 1.00, 9.0 },
            { GroundGiant.BALANCED,                0.80, 0.70, 0.18, 0.38, 0.00, 0.00, 0.00, 1.00, 8.0 },
            { GroundGiant.TWIST,                   0.60, 0.60, 0.20, 0.28, 0.00, 0.00, 0.00, 1.00, 11.0 },
            { GroundGiant.CONIFER,                 0.70, 0.70, 0.08, 0.34, 0.00, 0.00, 0.00, 1.00, 12.0 },
            { GroundGiant.PALM,                    0.90, 0.90, 0.07, 0.44, 0.00, 0.00, 0.00, 1.00, 10.0 },
            { GroundGiant.FRACTAL,                 0.80, 0.80, 0.10, 0.40, 0.00, 0.00, 0.00, 1.00, 9.0 },
            { GroundGiant.EMBER,                   0.60, 0.60, 0.14, 0.28, 0.00, 0.00, 0.00, 1.00, 8.0 },
            { GroundGiant.DATATREE,                0.75, 0.75, 0.10, 0.36, 0.00, 0.00, 0.00, 1.00, 10.0 },
            { GroundGiant.KELP,                    0.40, 0.40, 0.06, 0.18, 0.00, 0.00, 0.00, 1.00, 11.0 },
            { GroundGiant.CACTUS,                  0.55, 0.45, 0.12, 0.26, 0.00, 0.00, 0.00, 1.00, 7.0 },
        };

        // flora frames at unit size: radius, height, natural size
        static readonly double[,] F =
        {
            { FloraKind.TUFT,      0.45, 0.40, 1.0 },
            { FloraKind.DRUSE,     0.40, 0.50, 1.0 },
            { FloraKind.SHRUB,     0.60, 0.70, 1.2 },
            { FloraKind.FERN,      0.55, 0.60, 1.1 },
            { FloraKind.BLOOM,     0.35, 0.55, 0.9 },
            { FloraKind.REEDS,     0.40, 0.90, 1.2 },
            { FloraKind.SEAFAN,    0.50, 0.80, 1.1 },
            { FloraKind.TUBEWORMS, 0.35, 0.60, 0.9 },
            { FloraKind.BRAIN,     0.45, 0.35, 1.0 },
            { FloraKind.SCREE,     0.60, 0.25, 1.2 },
            { FloraKind.JELLY,     0.35, 0.45, 0.8 },
            { FloraKind.CRYSTALS,  0.40, 0.70, 1.0 },
            { FloraKind.SPIKE,     0.30, 0.80, 1.0 },
            { FloraKind.VINE,      0.70, 0.20, 1.3 },
        };

        static FrontierFrames()
        {
            var names = new List<string>();
            for (int r = 0; r < G.GetLength(0); r++)
            {
                int kind = (int)G[r, 0];
                for (int s = 0; s < FRAMES; s++)
                {
                    // the second frame of a kind stands a little wider and lower
                    double w = 1 + 0.12 * s, h = 1 - 0.06 * s;
                    var g = new FrontierGiant
                    {
                        Name = "frontier_" + GroundGiant.KEYS[kind] + "_v" + s,
                        Kind = kind, Shape = s,
                        W = (float)(G[r, 1] * w), H = (float)h, D = (float)(G[r, 2] * w),
                        Trunk = (float)(G[r, 3] * w), Canopy = (float)(G[r, 4] * w),
                        DenX = (float)(G[r, 5] * w), DenZ = (float)(G[r, 6] * w), DenR = (float)(G[r, 7] * w),
                        RoofY = (float)(G[r, 8] * h),
                        Natural = (float)G[r, 9],
                        LitTris = 900 + 300 * s, GlowTris = 120,
                    };
                    g.Glow = g.Name + "_glow";
                    g.X0 = -g.W / 2; g.X1 = g.W / 2; g.Y0 = 0;
                    g.Z0b = -g.D / 2; g.Z1b = g.D / 2;
                    g.Z0 = g.Canopy > 0 ? g.H * 0.55f : 0; g.Z1 = g.Canopy > 0 ? g.H : 0;
                    g.MouthX = g.DenX; g.MouthZ = g.DenZ + g.DenR;
                    if (kind == GroundGiant.TUBE)
                    {
                        // two endcaps under one roof: the run, each foot's reach, the gap below
                        g.Span = g.W * 0.85f; g.FootDx = g.Span / 2; g.FootR = g.Trunk;
                        g.GapH = g.RoofY * 0.8f;
                    }
                    _giants[Key(kind, s)] = g;
                    names.Add(g.Name); names.Add(g.Glow);
                }
            }
            for (int r = 0; r < F.GetLength(0); r++)
            {
                int kind = (int)F[r, 0];
                for (int s = 0; s < FRAMES; s++)
                {
                    var f = new FrontierFlora
                    {
                        Name = "frontier_flora_" + FloraKind.KEYS[kind] + "_v" + s,
                        Kind = kind, Shape = s,
                        R = (float)(F[r, 1] * (1 + 0.1 * s)), H = (float)(F[r, 2] * (1 - 0.08 * s)),
                        Natural = (float)F[r, 3],
                        LitTris = 160 + 60 * s, GlowTris = kind == FloraKind.JELLY || kind == FloraKind.CRYSTALS ? 48 : 0,
                    };
                    f.Glow = f.GlowTris > 0 ? f.Name + "_glow" : "";
                    f.Lift = kind == FloraKind.JELLY ? 0.2f : 0;
                    _flora[Key(kind, s)] = f;
                    names.Add(f.Name);
                    if (f.Glow.Length > 0) names.Add(f.Glow);
                }
            }
            Names = names.ToArray();
        }

        static int Key(int kind, int shape) { return kind * 8 + shape; }

        /// <summary>Shapes 4..7 draw their base frame mirrored.</summary>
        public static bool Mirrored(int shape) { return (shape & 4) != 0; }

        /// <summary>A frontier giant's frame for a shape, or null for a kind with none.</summary>
        public static FrontierGiant Giant(int kind, int shape)
        {
            FrontierGiant g;
            return _giants.TryGetValue(Key(kind, (shape & 3) % FRAMES), out g) ? g : null;
        }

        /// <summary>A flora kind's frame for a shape, or null for a kind with none.</summary>
        public static FrontierFlora Flora(int kind, int shape)
        {
            FrontierFlora f;
            return _flora.TryGetValue(Key(kind, (shape & 3) % FRAMES), out f) ? f : null;
        }

        /// <summary>
        /// A piece's lit tint and its glow colour (sRGB 0..1) by its substrate family: natural
        /// greens and bark, abyssal deep teal, crystal violet, volcanic basalt, digital slate.
        /// Flora takes the family's living colour, a giant its stone or bark.
        /// </summary>
        public static void Tint(int family, int kind, bool flora,
                                out float r, out float g, out float b,
                                out float gr, out float gg, out float gb)
        {
            switch (family)
            {
                case GroundGiant.FAM_ABYSSAL:
                    if (flora) { r = 0.30f; g = 0.62f; b = 0.66f; } else { r = 0.22f; g = 0.34f; b = 0.42f; }
                    break;
                case GroundGiant.FAM_CRYSTAL:
                    if (flora) { r = 0.70f; g = 0.60f; b = 0.92f; } else { r = 0.56f; g = 0.52f; b = 0.72f; }
                    break;
                case GroundGiant.FAM_VOLCANIC:
                    if (flora) { r = 0.58f; g = 0.44f; b = 0.30f; } else { r = 0.26f; g = 0.22f; b = 0.22f; }
                    break;
                case GroundGiant.FAM_DIGITAL:
                    if (flora) { r = 0.34f; g = 0.80f; b = 0.74f; } else { r = 0.28f; g = 0.34f; b = 0.44f; }
                    break;
                default:
                    if (flora) { r = 0.42f; g = 0.66f; b = 0.34f; }
                    else if (kind >= GroundGiant.CONIFER) { r = 0.40f; g = 0.52f; b = 0.30f; }
                    else { r = 0.54f; g = 0.50f; b = 0.44f; }
                    break;
            }
            double lr, lg, lb;
            ValeGiants.FamilyLight(family, out lr, out lg, out lb);
            gr = (float)lr; gg = (float)lg; gb = (float)lb;
        }
    }
}
