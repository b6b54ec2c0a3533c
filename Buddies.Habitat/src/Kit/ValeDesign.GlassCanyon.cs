using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    public static partial class ValeDesign
    {
        static ValeDesign()
        {
            // The compass: 72 headings 5 degrees apart, turn i/72 pointing along (DX, DZ) =
            // (cos, sin) of its angle, worked with the design's own sine so every runtime lays
            // the same land.
            DX = new double[72]; DZ = new double[72];
            for (int i = 0; i < 72; i++)
            {
                double a = i * Math.PI / 36.0;
                DX[i] = DSin(a + Math.PI / 2.0);
                DZ[i] = DSin(a);
            }
            // The kit pieces' measured reach and top by kind. The kit art is not in this tree:
            // no kind is measured, and every piece is laid at the design's own default reach and
            // top (KitR, KitTop).
            KitSize = new Dictionary<string, double[]>(StringComparer.Ordinal);
            // The frontier deeds (FrontierComp's): their land is composed here, not themed.
            FrontierDeeds = new[] { "trench", "coral", "glass", "geode", "magma", "cinder", "latency", "fragments", "jungle", "summit" };
        }

        internal sealed partial class Frontier
        {
            /// <summary>A tall pillar's reach at a natural-height scale k (a fill item's radius).</summary>
            public static double NatRad(double k, int i)
            {
                int shape = i & 7;
                return Extent(GroundGiant.PILLAR, shape, NatH(GroundGiant.PILLAR, shape, k));
            }

            /// <summary>A frontier piece of a kind at height h, turned any way and of any shape.</summary>
            public void Spin(double x, double z, int kind, double h)
            {
                int k = (int)(R.U("spin", (int)(x * 31 + z * 17)) * 8);
                Piece(kind, x, z, h, k, R.U("spin.r", (int)(x * 13 - z * 29)) * 6.28);
            }

            /// <summary>A boulder standing s tall on its own foot.</summary>
            public void Boulder(double x, double z, double s)
            {
                int k = (int)(x * 7 + z * 11);
                Giant(GroundGiant.BOULDER, x, z, s * 0.45, 0, s, (int)(R.U("bld", k) * 8), R.U("bld.r", k) * 6.28, 0);
            }

            /// <summary>A piece of a kind at its natural height times k.</summary>
            public void Tall(double x, double z, double k, int kind)
            {
                int n = (int)(x * 5 - z * 3);
                int shape = (int)(R.U("tall", n) * 8);
                Piece(kind, x, z, NatH(kind, shape, k), shape, R.U("tall.r", n) * 6.28);
            }
        }

        /// <summary>
        /// The magma lake's working state: the mirror, the frontier and its relief, the cone and
        /// the obsidian table, and the masks, dune weight and fill placements that read them.
        /// </summary>
        private sealed class MagmaState
        {
            public double M;
            public Frontier F;
            public ValeRelief R;
            public double kx, kz;           // the extinct cone
            public double tx, tz;           // the obsidian table
            public ReliefMask ash;

            /// <summary>The ash lies on the plain: off the cone's flanks and off the table.</summary>
            public bool AshMask(double x, double z)
            {
                return ValeRelief.Dist(x, z, kx, kz) > 30 && ValeRelief.Dist(x, z, tx, tz) > 18 && R.At(x, z) < 6;
            }

            /// <summary>The outer plain past the basalt: far from the centre.</summary>
            public bool OuterMask(double x, double z)
            {
                return ValeRelief.Dist(x, z, 0, 0) > 52;
            }

            /// <summary>Dunes build on the ash and fade toward the cone.</summary>
            public double DuneWeight(double x, double z)
            {
                if (!AshMask(x, z)) return 0;
                double d = ValeRelief.Dist(x, z, kx, kz);
                return ValeRelief.Smooth((d - 30) / 20);
            }

            // the fill: natural pillars, spun hoodoos, boulders, chimneys, embers, lava-fed
            // druse, fins, a few tall twists, scrub and the ash tufts
            public void Place0(double x, double z, double s, int i)
            { F.Piece(GroundGiant.PILLAR, x, z, Frontier.NatH(GroundGiant.PILLAR, i & 7, s), i & 7, R.U("mg.p0", i) * 6.28); }
            public void Place1(double x, double z, double s, int i) { F.Spin(x, z, GroundGiant.HOODOO, s); }
            public void Place2(double x, double z, double s, int i) { F.Boulder(x, z, s); }
            public void Place3(double x, double z, double s, int i)
            { F.Piece(GroundGiant.PILLAR, x, z, s, i, R.U("mg.p3", i) * 6.28); }
            public void Place4(double x, double z, double s, int i)
            { F.Flora(FloraKind.SHRUB, x, z, s, R.U("mg.p4", i) * 6.28, i); }
            public void Place5(double x, double z, double s, int i)
            { F.Flora(FloraKind.DRUSE, x, z, s, R.U("mg.p5", i) * 6.28, i); }
            public void Place6(double x, double z, double s, int i)
            { F.Piece(GroundGiant.EMBER, x, z, s, i, R.U("mg.p6", i) * 6.28); }
            public void Place7(double x, double z, double s, int i) { F.Tall(x, z, s, GroundGiant.TWIST); }
            public void Place8(double x, double z, double s, int i)
            { F.Flora(FloraKind.SCREE, x, z, s, R.U("mg.p8", i) * 6.28, i); }
            public void Place9(double x, double z, double s, int i)
            { F.Flora(FloraKind.TUFT, x, z, s, R.U("mg.p9", i) * 6.28, i); }
        }

        /// <summary>THE GLASS CANYON: a crystal rift cut through a high plateau, its floor a
        /// chain of glassy pools, fins and columns on the rims and crystals down the walls.</summary>
        private static Comp GlassCanyon(string seed)
        {
            var c = ThemeStart(seed, "crystal", "THE GLASS CANYON", 150, 100, -42, "rect", 0.1, 0, 0.3, 0.3);
            double M = c.Mx, Cz = c.W.Cz;
            var E = c.E;
            E.Grass.Coverage = 0.15; E.Grass.BladeH = 0.8;

            double hx = M * (-14 + c.J("fr.heart", 0, 3)), hz = 20 + c.J("fr.heart", 1, 2);
            double px = M * (10 + c.J("fr.pool", 0, 3)), pz = 30 + c.J("fr.pool", 1, 2);
            c.DesignHeart(hx, hz + Cz, 7.4);
            c.DesignWater(px, pz + Cz, 4.6);

            var F = new Frontier(c, "glass", 2);
            ValeRelief R = F.R;
            // The plateau stands high; the canyon cuts through it from the back left to the
            // front right, its floor one contiguous bottom.
            R.Base(0);
            R.Rough(1.0, 20, 1, null, 4);
            double[] rift = { M * -70, -30, M * -36, -14 + c.J("fr.rift", 0, 4), M * 0, -8, M * 34, -18 + c.J("fr.rift", 1, 4), M * 70, -36 };
            for (int i = 0; i < R.H.Length; i++)
            {
                double d = ValeRelief.PolyDist(rift, R.X[i], R.Z[i]);
                // The walls rise over 6..14 units from the rift's line to the plateau's 12.
                R.H[i] += 12 * ValeRelief.Smooth((d - 6) / 8);
            }
            R.Groove(rift, 4, 2.5, 2, 2);
            R.Terraces(ValeRelief.Band(rift, 16), 1.4, 0);
            R.Flatten(0, 0, 7, R.At(0, 0), 4);
            R.Flatten(hx, hz, 8.5, R.At(hx, hz), 4);
            R.Flatten(px, pz, 7, R.At(px, pz), 3);
            double sx = M * (-44 + c.J("fr.site", 0, 3)), sz = 26 + c.J("fr.site", 1, 3);
            double qx = M * (44 + c.J("fr.site", 2, 3)), qz = 24 + c.J("fr.site", 3, 3);
            R.Flatten(sx, sz, 9, R.At(sx, sz), 4);
            R.Flatten(qx, qz, 9, R.At(qx, qz), 4);
            R.Paint(6, ValeRelief.Band(rift, 7));                                  // glass down the rift
            R.Paint(12, new ReliefMask((x, z) => ValeRelief.PolyDist(rift, x, z) < 16 && R.At(x, z) > 3));
            R.Paint(13, new ReliefMask((x, z) => R.At(x, z) > 10));                 // scree on the plateau

            int pond = F.Land.MainPond(px, pz + Cz, 4.6, 1, 0.55, 1, 0, 1);
            F.Liq(pond, 0);
            // the pools along the rift's floor
            for (int i = 0; i < 3; i++)
            {
                double t = 0.2 + 0.3 * i, bx, bz;
                Frontier.PathAt(rift, t, out bx, out bz);
                F.Basin(bx, bz, 7, 4, 1, 0.6, 0);
                F.Take(bx, bz, 8);
            }
            F.Take(hx, hz, 10); F.Take(0, 0, 7); F.Take(px, pz, 8);
            F.Take(0, .44 * 100, 5);
            F.Site(sx, sz, 6); F.Site(qx, qz, 6);
            // columns on the rims, a crystal den down the wall
            for (int i = 0; i < 6; i++)
            {
                double t = (i + 0.5) / 6, rx, rz, nx, nz;
                Frontier.PathAt(rift, t, out rx, out rz);
                Frontier.PathNormal(rift, t, out nx, out nz);
                double side = (i & 1) == 0 ? 1 : -1;
                double cx = rx + nx * 15 * side, cz = rz + nz * 15 * side;
                double h = Frontier.NatH(GroundGiant.COLUMNS, i, .7 + .3 * R.U("col", i));
                F.Piece(GroundGiant.COLUMNS, cx, cz, h, i, R.U("col", i + 9) * 6.28);
                F.Take(cx, cz, Frontier.Extent(GroundGiant.COLUMNS, i, h));
            }
            double gx, gz, gnx, gnz;
            Frontier.PathAt(rift, 0.7, out gx, out gz);
            Frontier.PathNormal(rift, 0.7, out gnx, out gnz);
            F.DenPiece(GroundGiant.GROTTO, gx + gnx * 9, gz + gnz * 9, -gnx, -gnz, 4.5, 1, 3);

            F.Fill("glass", new[]
            {
                new Frontier.Item{ N = 12, Rad = 3.5, Slope = .8, S0 = 5, S1 = 10,
                    Fn = (x, z, s, i) => F.Piece(GroundGiant.FIN, x, z, s, i, R.U("gl.fin", i) * 6.28) },
                new Frontier.Item{ N = 40, Rad = 2.0, Clump = 12, Slope = .9, S0 = 3, S1 = 8,
                    Fn = (x, z, s, i) => F.Giant(7, x, z, s * 0.2, 0, s, i, R.U("gl.cry", i) * 6.28, 0) },
                new Frontier.Item{ N = 30, Rad = 1.5, Slope = .8, S0 = 2, S1 = 4,
                    Fn = (x, z, s, i) => F.Flora(FloraKind.CRYSTALS, x, z, s, R.U("gl.cs", i) * 6.28, i) },
                new Frontier.Item{ N = 30, Rad = 1.0, Where = 1, Slope = 1.2, S0 = .6, S1 = 1.4,
                    Fn = (x, z, s, i) => F.Flora(FloraKind.DRUSE, x, z, s, R.U("gl.dr", i) * 6.28, i) },
                new Frontier.Item{ N = 60, Rad = 1.2, Slope = .8, S0 = .6, S1 = 1.3,
                    Fn = (x, z, s, i) => F.Flora(FloraKind.SHRUB, x, z, s, R.U("gl.sh", i) * 6.28, i) },
                new Frontier.Item{ N = 400, Slope = 1, S0 = .6, S1 = 1.2,
                    Fn = (x, z, s, i) => F.Flora(FloraKind.TUFT, x, z, s, R.U("gl.tf", i) * 6.28, i) },
            });
            F.Hang("glass", 40, 4);
            F.End(3);

            var cc1 = P("crystalcluster").Sz(1.8, 2.8).Ht(0.8, 1.2).Tint(0.76, 0.08, 0.5, 0.20).Br(0.9, 1.3).Ft(0.9);
            c.Scatter(new[] { cc1 }, new[] { 1d }, c.Pad(), 24, "fr.kit", 12);
            c.Meadow(hx, hz + Cz - 10, 7, 1); c.Meadow(sx, sz + Cz, 6, .9); c.Meadow(qx, qz + Cz, 6, .9);
            c.Slot("shelter", hx + M * 10, hz + Cz - 3);
            c.Slot("path", M * -4, Cz + 36);
            c.View("home", M * .4, .9, 110, 0, 6, Cz - 6, true);
            c.View("the rift", M * -.3, .72, 40, gx, 2 + c.GroundAt(gx, gz + Cz), gz + Cz);
            return c;
        }
    }
}
