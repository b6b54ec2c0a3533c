/*
 * Builds three habitat compositions, the fragmented and roomy sector layouts and the magma lake,
 * plus a helper that picks a spike piece by size. Each builder follows the same order: ThemeStart
 * makes the composition, c.J jitters landmark positions per seed, and a Frontier's relief R is
 * shaped, flattened and painted before water, pieces, Take reservations and the Fill pass run.
 * Hang and End follow, then composition-level scatter, meadows, slots and views, and the
 * composition is returned. Relief masks and R calls work in local z, while composition calls
 * (DesignHeart, MainPond, Meadow, Slot, View, Scatter output) add Cz.
 */
#nullable disable
using System;
using UnityEngine;

namespace Buddies.Habitat.Kit
{
    /// <summary>Constructed-habitat designs composed over the Relief substrate:
    /// each shapes its ground, places its water and fills it with props.</summary>
    public static partial class ValeDesign
    {
        /// <summary>THE FRAGMENTED SECTORS (v1.4.0.13): the digital Vale as
        /// land masses over one void, joined by bridge spans and data-decks.</summary>
        private static Comp FragmentedSectors(string seed)
        {
            var c = ThemeStart(seed, "digital", "THE FRAGMENTED SECTORS", 130, 100, -40, "rect",
                               0, 0, 0.3, 0.3);
            // Every x offset in the layout is multiplied by M, while z offsets are used as
            // written.
            double M = c.Mx, Cz = c.W.Cz;
            var E = c.E;
            E.Grass.Coverage = 0.2; E.Grass.BladeH = 0.8;

            // The masses: axis-aligned rectangles (x, z, half-width, half-depth).
            double[][] si = new double[][] {
                new double[] { 0, 6, 22, 15 },            // the spine (hub)
                new double[] { -42 * M, 26, 18, 14 },
                new double[] { 34 * M, 32, 20, 11 },
                new double[] { 44 * M, -12, 15, 17 },
                new double[] { -32 * M, -26, 22, 14 },
                new double[] { 14 * M, -38, 13, 8 },      // south apron
            };
            // Jitter starts at index 1, so the hub stays at (0, 6). The x and z draws use keys i
            // and i + 9 so they differ. Spans are built after this loop, so they join the jittered
            // centres.
            for (int i = 1; i < si.Length; i++) { si[i][0] += c.J("fr.isl", i, 2); si[i][1] += c.J("fr.isl", i + 9, 2); }

            // Bridge spans: hub spokes to four islands, plus island 3 on to the south apron.
            double[][] sp = new double[][] {
                new double[] { si[0][0], si[0][1], si[1][0], si[1][1] },
                new double[] { si[0][0], si[0][1], si[2][0], si[2][1] },
                new double[] { si[0][0], si[0][1], si[3][0], si[3][1] },
                new double[] { si[0][0], si[0][1], si[4][0], si[4][1] },
                new double[] { si[3][0], si[3][1], si[5][0], si[5][1] },
            };
            // land is the rectangles plus the spans at width 14. isles is the rectangles alone,
            // with no spans and width 0. Their difference below is the span ground only.
            var land = Sectors(si, sp, 14);
            var isles = Sectors(si, new double[0][], 0);
            var shelf = new ReliefMask((x, z) => land(x, z) && !isles(x, z));

            // Per-seed computed landmarks (varying step, still anchored).
            double hx = M * (-8 + c.J("fr.heart", 0, 2));
            double hz = 12 + c.J("fr.heart", 1, 1.5);
            double px = M * (11 + c.J("fr.pool", 0, 2));
            double pz = 3 + c.J("fr.pool", 1, 1);
            c.DesignHeart(hx, hz + Cz, 7.4);
            c.DesignWater(px, pz + Cz, 4.4);

            var F = new Frontier(c, "fragments", 4);
            var R = F.R;
            R.Base(6);
            R.Blocks(isles, 7.5, 2, 3, 24);
            // Walks the first 4225 relief samples after Blocks has raised the isles. Every sample
            // whose X, Z falls on a span outside the rectangles gains 2.
            for (int i = 0; i < 4225; i++)
                if (shelf(R.X[i], R.Z[i])) R.H[i] += 2;   // the shelf lifts for the parent masses
            // The void between the masses: deep and cliffed.
            R.Chasm(ValeRelief.Not(land), 18);
            // Approach ramps: one up onto the hub, one into island 4.
            F.Spur(0, si[0][1] + si[0][3] - 3, R.At(0, si[0][1] + si[0][3] - 3), (M * -8), 46, -12, 7, 0.8);
            double q4x = si[4][0] + 8 * M;
            // This is 3 inside island 4's south edge. Unjittered, that is -26 - 14 + 3 = -37.
            double q4z = si[4][1] - si[4][3] + 3;
            F.Spur(q4x, q4z, R.At(q4x, q4z), q4x + 24 * M, -48, -12, 7, 0.8);
            // Each Flatten targets the height already read at its own centre, so a site levels to
            // its local ground without a jump. Running after the spurs means those heights include
            // them.
            R.Flatten(0, 0, 7, R.At(0, 0), 3);         // OWN bed / NEUTRAL core
            R.Flatten(hx, hz, 8.5, R.At(hx, hz), 3);
            R.Flatten(px, pz, LawnR, R.At(px, pz), 2.5);
            double sx, sz, rx, rz;
            sx = si[1][0];
            sz = si[1][1];
            rx = si[3][0];
            rz = si[3][1] + 4;
            R.Flatten(sx, sz, 9, R.At(sx, sz), 3);
            R.Flatten(rx, rz, 9, R.At(rx, rz), 3);
            R.Paint(11, land);
            R.Paint(7, ValeRelief.Not(land));
            // Reads heights after all shaping. A height of 10.5 gives floor(5.25) = 5, which is
            // odd, so it is painted; 12.5 gives 6, which is not. The result is alternating bands 2
            // units thick, only above 9.
            R.Paint(12, new ReliefMask((x, z) => land(x, z) && ((int)Math.Floor(R.At(x, z) / 2) & 1) == 1 && R.At(x, z) > 9)); // banded rings on the high ground

            // One central pool on the plateau.
            F.Land.MainPond(px, pz + Cz, 4.4, 1, 0.55, 1, 0, 0);
            F.Site(sx, sz, 6); F.Site(rx, rz, 6);
            double dx = si[2][0] + 6 * M, dz = si[2][1] - 2;
            F.DenPiece(16, dx, dz, -M, -1, 0, 2, 3);
            // Data-decks between island pairs that the bridge spans leave apart.
            int[][] pairs = new int[][] { new[] { 1, 4 }, new[] { 2, 3 }, new[] { 4, 5 } };
            for (int p = 0; p < pairs.Length; p++)
            {
                double[] A = si[pairs[p][0]], B = si[pairs[p][1]];
                // The direction from A's centre to B's is normalised to unit length, so ma and mb
                // below are distances along it.
                double ux = B[0] - A[0], uz = B[1] - A[1], ul = Math.Sqrt(ux * ux + uz * uz);
                ux /= ul; uz /= ul;
                // The inset is 70% of the smaller half-extent. Island 1 at 18 by 14 gives 0.7 × 14
                // = 9.8.
                double ma = Math.Min(A[2], A[3]) * 0.7, mb = Math.Min(B[2], B[3]) * 0.7;
                double ax = A[0] + ux * ma, az = A[1] + uz * ma;       // A's edge toward B
                double bx = B[0] - ux * mb, bz = B[1] - uz * mb;       // B's edge toward A
                // Both ends ONE height at the span's higher edge+gap (uniform gradient).
                double g = Math.Max(R.At(ax, az), R.At(bx, bz)) + 0.2;
                F.Deck(ax, az, bx, bz, 2.6, g, g, 0, 2);
                // Reserves a radius of 3 at each deck foot.
                F.Take(ax, az, 3); F.Take(bx, bz, 3);
            }

            // A grid of low data-pillars on island 4.
            double nx = si[4][0] - 8 * M, nz = si[4][1];
            for (int i = 0; i < 15; i++)
            {
                // i % 5 picks one of five columns 3·M apart, and i / 5 picks one of three rows 3.4
                // apart. For example, i = 7 lands at nx + 6M, nz - 0.6.
                double gx = nx + M * (i % 5) * 3, gz = nz - 4 + i / 5 * 3.4;
                F.Piece(18, gx, gz, 1.6 + 0.6 * R.U("tab", i), i, 0);
            }
            // nx + 6M is the middle column of the grid, and radius 9 reserves the ground around
            // it.
            F.Take(nx + M * 6, nz, 9);

            // Floating data scraps over the void.
            for (int i = 0, k = 0; i < 60 && k < 24; i++)
            {
                // Offsets of 99, 199, 299 and 399 on the same "flo" key give each candidate
                // separate draws for position, height, size and angle.
                double u = R.U("flo", i) - .5, v = R.U("flo", i + 99) - .5;
                double x = u * 120, z = v * 90;
                if (!land(x, z))
                {
                    F.Floater(x, z, 8 + 22 * R.U("flo", i + 199), 1.4 + 2.2 * R.U("flo", i + 299), k, R.U("flo", i + 399) * 6.28);
                    k++;
                }
            }
            // These reservations come just before Fill, around the heart, the core and the pool.
            F.Take(hx, hz, 10); F.Take(0, 0, 7); F.Take(px, pz, 7);

            // Items run with their counts, radii and size ranges. Most are limited by ZMin = -6,
            // while the vine flora uses ZMax = -8. The second item shifts its piece index by 16.
            F.Fill("fragments", new[]
            {
                new Frontier.Item{ N = 65, Rad = 2.5, Clump = 12, ZMin = -6, Slope = .8, S0 = 5, S1 = 10,
                    Fn = (x, z, s, i) => F.Piece(29, x, z, s, i, R.U("dtr", i) * 6.28) },
                new Frontier.Item{ N = 30, Rad = 2.0, ZMin = -6, Slope = .8, S0 = 2, S1 = 6,
                    Fn = (x, z, s, i) => F.Piece(18, x, z, s, i + 16, R.U("mon", i) * 6.28) },
                new Frontier.Item{ N = 6, Rad = 5, ZMin = -6, Slope = .8, S0 = 10, S1 = 16,
                    Fn = (x, z, s, i) => F.Piece(24, x, z, s, i, 0) },
                // RINGS on the big islands: the sectors read as a structured site, not a sprinkling.
                new Frontier.Item{ N = 2, Rad = 6, ZMin = -6, Slope = .8, S0 = 4, S1 = 6,
                    Fn = (x, z, s, i) => Ring(F, x, z, s, 6, i) },
                new Frontier.Item{ N = 60, Rad = 1.2, ZMin = -6, Slope = .8, S0 = .6, S1 = 1.2,
                    Fn = (x, z, s, i) => F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i) },
                new Frontier.Item{ N = 40, Rad = 1.5, ZMax = -8, Slope = .8, S0 = .6, S1 = 1.4,
                    Fn = (x, z, s, i) => F.Flora(11, x, z, s, R.U("vcr", i) * 6.28, i) },
                new Frontier.Item{ N = 550, ZMin = -6, Slope = 1, S0 = .7, S1 = 1.3,
                    Fn = (x, z, s, i) => F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i) },
            });
            F.Hang("fragments", 70, 6);
            F.End(3);

            // A taller kit on the masses: data-nodes and monoliths.
            var dob = P("datanode").Sz(2.0, 2.8).Tint(0.55, 0.06, 0.4, 0.2).Br(0.9, 1.25).Ft(1.4);
            var mono = P("monolith").Sz(1.6, 2.4).Ht(0.9, 1.3).Br(0.8, 1.1);
            c.Scatter(new[] { dob, mono }, new double[] { 2, 1 }, (u, v) =>
            {
                double x = (u - .5) * 120, z = (v - .5) * 90;     // local; the land mask gates it
                // Off-land samples map to (999, 999), far outside the 120 by 90 span the generator
                // covers. On-land samples get Cz added to z.
                return land(x, z) ? new[] { x, z + Cz } : new[] { 999.0, 999.0 };
            }, 30, "fr.kit", 12);

            // The meadows sit on the heart and on the two flattened sites. They are placed in
            // world z, so Cz is added.
            c.Meadow(hx, hz + Cz - 8, 6); c.Meadow(sx, sz + Cz, 6); c.Meadow(rx, rz + Cz, 6);
            c.Slot("shelter", hx + M * 9, hz + Cz - 2);
            c.Slot("path", -M * 4, Cz + 18);
            c.View("home", M * .4, .92, 108, 0, 2, Cz - 4, true);
            c.View("the void", -M * .3, .7, 40, si[4][0], -4, si[4][1] + Cz);
            // The camera height here is 4 above the ground at the second site.
            c.View("the sectors", M * .5, .8, 36, rx, 4 + c.GroundAt(rx, rz + Cz), rz + Cz);
            return c;
        }

        /// <summary>THE ROOMY SECTORS variant: the same structural law (islands and
        /// bridges over one void), with more room — bigger islands, pool and den.</summary>
        private static Comp RoomySectors(string seed)
        {
            // Compared with the fragmented layout, this has five masses, four hub spokes, a wider
            // span width of 16, and gentler relief offsets.
            var c = ThemeStart(seed, "digital", "THE DIGITAL VALE", 124, 92, -36, "rect",
                               .06, 0, 0, .36);
            double M = c.Mx, Cz = c.W.Cz;
            var E = c.E;
            E.Grass.Coverage = 0.4; E.Grass.BladeH = 1;

            double[][] si = new double[][] {
                new double[]{0, 6, 24, 17},
                new double[]{-38*M, 22, 16, 16},
                new double[]{38*M, 22, 16, 16},
                new double[]{-36*M, -24, 18, 14},
                new double[]{36*M, -24, 18, 14},
            };
            // The same jitter scheme as the fragmented layout, with the same keys, so the outer
            // masses get the same per-seed offsets.
            for (int i = 1; i < si.Length; i++) { si[i][0] += c.J("fr.isl", i, 2); si[i][1] += c.J("fr.isl", i + 9, 2); }
            double[][] sp = new double[][] { new[]{si[0][0],si[0][1],si[1][0],si[1][1]}, new[]{si[0][0],si[0][1],si[2][0],si[2][1]}, new[]{si[0][0],si[0][1],si[3][0],si[3][1]}, new[]{si[0][0],si[0][1],si[4][0],si[4][1]} };
            var land = Sectors(si, sp, 16);
            var isles = Sectors(si, new double[0][], 0);
            // As before, shelf is span ground lying outside the rectangles.
            var shelf = new ReliefMask((x, z) => land(x, z) && !isles(x, z));

            double hx = M * (-8 + c.J("fr.heart", 0, 2)), hz = 12 + c.J("fr.heart", 1, 1.5);
            double px = M * (12 + c.J("fr.pool", 0, 2)), pz = 2 + c.J("fr.pool", 1, 1);
            c.DesignHeart(hx, hz + Cz, 7.4);
            c.DesignWater(px, pz + Cz, 5.0);

            var F = new Frontier(c, "digital", 4);
            var R = F.R;
            R.Base(3);
            R.Blocks(isles, 8, 1.4, 3, 26);
            // Raises the span samples by 1.4 over the blocks.
            for (int i = 0; i < 4225; i++) if (shelf(R.X[i], R.Z[i])) R.H[i] += 1.4;
            R.Chasm(ValeRelief.Not(land), 8);
            // Two ramps leave the hub. One starts 3 inside its south edge, 6 - 17 + 3 = -8. The
            // other starts 3 inside its north edge, 6 + 17 - 3 = 20.
            F.Spur(0, si[0][1] - si[0][3] + 3, R.At(0, si[0][1] - si[0][3] + 3), M * 2, -44, -5, 8, .7);
            F.Spur(0, si[0][1] + si[0][3] - 3, R.At(0, si[0][1] + si[0][3] - 3), M * -6, 44, -5, 8, .7);
            R.Flatten(0, 0, 7, R.At(0, 0), 3);
            R.Flatten(hx, hz, 8.5, R.At(hx, hz), 3);
            R.Flatten(px, pz, 7.5, R.At(px, pz), 2.5);
            // Bed two sites on each outer island.
            double[][] sb = new double[][] { new[]{si[1][0],si[1][1]+4},new[]{si[1][0]+M*6,si[1][1]-10},new[]{si[2][0],si[2][1]+4},new[]{si[2][0]-M*6,si[2][1]-10},new[]{si[3][0]-M*6,si[3][1]},new[]{si[3][0]+M*9,si[3][1]-4},new[]{si[4][0]+M*6,si[4][1]},new[]{si[4][0]-M*9,si[4][1]-4}};
            // Each bed levels to its own centre height with radius 5.5.
            for (int i = 0; i < sb.Length; i++) R.Flatten(sb[i][0], sb[i][1], 5.5, R.At(sb[i][0], sb[i][1]), 2.5);
            R.Paint(11, land);
            R.Paint(7, ValeRelief.Not(land));
            // Paints ground within 2.5 of any span's polyline, checking every span in turn.
            R.Paint(15, new ReliefMask((x, z) => { for (int j = 0; j < sp.Length; j++) if (ValeRelief.PolyDist(sp[j], x, z) < 2.5) return true; return false; }));
            F.Land.MainPond(px, pz + Cz, 5, 1, 0.55, 1, 0, 0);
            // Decks are placed only for these two pairs, each running between two outer islands.
            int[][] pr = new int[][] { new[] { 2, 4 }, new[] { 3, 4 } };
            for (int p = 0; p < pr.Length; p++)
            {
                double[] A = si[pr[p][0]], B = si[pr[p][1]];
                double ux = B[0] - A[0], uz = B[1] - A[1], ul = Math.Sqrt(ux * ux + uz * uz);
                ux /= ul; uz /= ul;
                double ma = Math.Min(A[2], A[3]) * .7, mb = Math.Min(B[2], B[3]) * .7;
                // Ends are inset 70% of the smaller half-extent from each centre along the A-to-B
                // direction. Islands 2 and 4 give 11.2 and 9.8.
                double ax = A[0] + ux * ma, az = A[1] + uz * ma, bx = B[0] - ux * mb, bz = B[1] - uz * mb;
                double g = Math.Max(R.At(ax, az), R.At(bx, bz)) + 0.2;
                F.Deck(ax, az, bx, bz, 2.6, g, g, 0, 2);
                F.Take(ax, az, 3);
                F.Take(bx, bz, 3);
            }
            // The den sits 10·M across and 6 in from island 3's centre.
            double nx = si[3][0] + 10 * M, nz = si[3][1] + 6;
            F.DenPiece(15, nx, nz, -M, -1, 0, 3, 1);
            // Uses the same draw scheme as the fragmented floaters but caps placements at 18, over
            // a 116 by 84 span.
            for (int i = 0, k = 0; i < 60 && k < 18; i++)
            {
                double u = R.U("flo", i) - .5, v = R.U("flo", i + 99) - .5, x = u * 116, z = v * 84;
                if (!land(x, z)) { F.Floater(x, z, 6 + 14 * R.U("flo", i + 199), 1.2 + 2.0 * R.U("flo", i + 299), k, R.U("flo", i + 399) * 6.28); k++; }
            }
            // Every bed site keeps a radius of 7 reserved, taken before Fill runs.
            for (int i = 0; i < sb.Length; i++) F.Take(sb[i][0], sb[i][1], 7);
            F.Take(hx, hz, 11); F.Take(0, 0, 7); F.Take(px, pz, 8);

            // The final tuft item has no ZMin, so it is not limited by it.
            F.Fill("digital", new[]
            {
                new Frontier.Item{ N = 55, Rad = 2.5, Clump = 12, ZMin = -1, Slope = .8, S0 = 5, S1 = 10, Fn = (x, z, s, i) => F.Piece(29, x, z, s, i, R.U("dtr", i) * 6.28) },
                new Frontier.Item{ N = 24, Rad = 2.0, ZMin = -1, Slope = .8, S0 = 2, S1 = 5, Fn = (x, z, s, i) => F.Piece(18, x, z, s, i + 16, R.U("mon", i) * 6.28) },
                new Frontier.Item{ N = 4, Rad = 5, ZMin = -1, Slope = .8, S0 = 9, S1 = 14, Fn = (x, z, s, i) => F.Piece(24, x, z, s, i, 0) },
                new Frontier.Item{ N = 70, Rad = 1.2, ZMin = -1, Slope = .8, S0 = .6, S1 = 1.2, Fn = (x, z, s, i) => F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i) },
                new Frontier.Item{ N = 40, Rad = 1.5, ZMax = -3, Slope = .8, S0 = .6, S1 = 1.4, Fn = (x, z, s, i) => F.Flora(11, x, z, s, R.U("vcr", i) * 6.28, i) },
                new Frontier.Item{ N = 600, Slope = 1, S0 = .7, S1 = 1.3, Fn = (x, z, s, i) => F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i) },
            });
            F.Hang("digital", 50, 4);
            F.End(0);

            var tree = P("datatree").Sz(2.4, 3.4).Ht(1, 1.3).Tint(0.55, 0.06, 0.5, 0.2).Br(0.9, 1.2);
            var dob2 = P("datanode").Sz(2.0, 2.8).Tint(0.55, 0.06, 0.4, 0.2).Br(0.9, 1.25).Ft(1.4);
            c.Scatter(new[] { tree, dob2 }, new double[] { 1, 2 }, (u, v) =>
            {
                // The generator spans 116 by 84 and matches the floater span.
                double x = (u - .5) * 116, z = (v - .5) * 84;     // local; the land mask gates it
                return land(x, z) ? new[] { x, z + Cz } : new[] { 999.0, 999.0 };
            }, 40, "fr.kit", 12);

            // Only the first six bed sites get meadows, those on islands 1 to 3. Island 4's two
            // beds get none.
            for (int i = 0; i < 6; i++) c.Meadow(sb[i][0], sb[i][1] + Cz, 7, 1.2);
            c.Meadow(hx, hz + Cz - 9, 7, 1.1);
            c.Slot("shelter", hx + M * 10, hz + Cz - 2);
            c.Slot("path", -M * 12, Cz + 18);
            c.Slot("path", M * 15, Cz + 16);
            c.View("home", M * .34, .95, 86, 0, 3, Cz - 6, true);
            // The camera height comes from ground 7 to one side of the pool, plus 1.
            c.View("the pool", -M * .3, .9, 28, px, 1 + c.GroundAt(px + 7, pz + Cz), pz + Cz);
            c.View("the void", M * .5, .75, 36, 0, -2, Cz - 30);
            return c;
        }

        /// <summary>THE MAGMA LAKE (v1.4.0.11) — a volcanic system: extinct cone,
        /// basin lake and lava channel, ash dunes, terraces, a hex colonnade by the
        /// obsidian table, and chimneys.</summary>
        private static Comp MagmaLake(string seed)
        {
            // The state object holds M, F, R, the cone and table positions and the ash mask. Its
            // fields are assigned below before its methods are bound as the mask, the dune weight
            // and the Place callbacks.
            var st = new MagmaState();
            var c = ThemeStart(seed, "volcanic", "THE MAGMA LAKE", 140, 110, -45, "rect",
                               0, 0, .3, .3);
            st.M = c.Mx;
            double Cz = c.W.Cz;
            var E = c.E;
            E.Grass.Coverage = 0.2; E.Grass.BladeH = 0.8;        // ash country: sparse

            // Landmarks, jittered per seed.
            double hx = st.M * (10 + c.J("fr.heart", 0, 3));
            double hz = 16 + c.J("fr.heart", 1, 2);
            double px = st.M * (-14 + c.J("fr.pool", 0, 3));
            double pz = 30 + c.J("fr.pool", 1, 2);
            c.DesignHeart(hx, hz + Cz, 7.4);
            c.DesignWater(px, pz + Cz, 4.6);

            // The cone, the lake basin and the lava channel between them carve
            // one contiguous bottom.
            st.F = new Frontier(c, "magma", 3);
            // Every later relief call goes through this shared R on the state.
            st.R = st.F.R;
            st.kx = st.M * (24 + c.J("fr.cone", 0, 3));
            st.kz = -28 + c.J("fr.cone", 1, 2);
            double lx = st.M * (-28 + c.J("fr.lake", 0, 3));
            double lz = -16 + c.J("fr.lake", 1, 2);
            st.R.Base(0);
            st.R.Rough(1.3, 18, 1, null, 4); // broken-substrate chaos out on the plain
            // The cone stands at the jittered kx, kz set just above.
            st.R.Cone(st.kx, st.kz, 32, 36, 5, 9, 10);         // extinct: dome and crater
            st.R.Basin(lx, lz, 26, 18, 7);
            // Lava channel points: vent → the lake.
            double[] sl = { st.kx - st.M * 6, st.kz + 3, st.kx - st.M * 14, st.kz + 7, st.kx - st.M * 22, st.kz + 9, lx + st.M * 20, lz + 1 };
            // Carving along the same point list that the channel later uses keeps the cone-to-lake
            // bottom as one contiguous groove.
            st.R.Groove(sl, 2.2, 3.5, 2, 2);     // ONE contiguous bottom: cone→lake
            double[] rb = { st.kx - st.M * 4, st.kz - 6, st.kx - st.M * 30, st.kz - 22 }; // escarpment spurs
            double[] rd = { st.kx + st.M * 6, st.kz + 2, st.kx + st.M * 40, st.kz + 22 };
            // Ridged spurs off the cone.
            st.R.Ridge(rb, 3, 4, 4, 0.2, 2);
            st.R.Ridge(rd, 3, 4, 4, 0.2, 3);
            // The ash mask is built here, after the cone, grooves and ridges are in place. The
            // same mask later paints layer 1.
            st.ash = new ReliefMask(st.AshMask);
            st.R.Dunes(new ReliefWeight(st.DuneWeight), 0.05, 10, 1.4, 0.4, 4);
            // The obsidian table on a terraced flank above the lake.
            st.tx = lx + st.M * 4; st.tz = lz + 22;
            // The table position sits 22 z beyond the lake centre and is reused for the colonnade
            // and a camera.
            st.R.Terraces(ValeRelief.Ellipse(st.tx, st.tz, 16, 9), 1.2, 0);
            st.R.Flatten(0, 0, 7, st.R.At(0, 0), 4);    // OWN bed / NEUTRAL core
            st.R.Flatten(hx, hz, 8.5, st.R.At(hx, hz), 4);
            st.R.Flatten(px, pz, 7, st.R.At(px, pz), 3);
            double sx = st.M * (-48 + c.J("fr.site", 0, 3)), sz = 24 + c.J("fr.site", 1, 3);
            double qx = st.M * (46 + c.J("fr.site", 2, 3)), qz = 34 + c.J("fr.site", 3, 3);
            st.R.Flatten(sx, sz, 9, st.R.At(sx, sz), 4);
            st.R.Flatten(qx, qz, 9, st.R.At(qx, qz), 4);
            // Paints layer 2 everywhere first. The following paints are done in order over it.
            st.R.Paint(2, ValeRelief.All);                   // earthfire under the rock
            st.R.Paint(8, new ReliefMask(st.OuterMask));
            st.R.Paint(7, ValeRelief.Or(ValeRelief.Band(rb, 4), ValeRelief.Band(rd, 4), ValeRelief.Ellipse(lx, lz, 28, 20))); // basalt flows down
            st.R.Paint(1, st.ash);                           // ash on the dunes
            // This local int M is the pond id returned by MainPond and is distinct from the double
            // st.M. Liq takes the id.
            int M = st.F.Land.MainPond(px, pz + Cz, 4.6, 1, 0.55, 1, 0, 1);   // THE basalt lake (one pool)
            st.F.Liq(M, 3);                                   // frozen abyss: STILL
            // Channel receives L, the id of this lake, over the same point list carved earlier.
            int L = st.F.Basin(lx, lz, 22, 15, 1.5, 0.55, 1);    // the magma LAKE
            st.F.Basin(st.kx, st.kz, 8, 8, 1, 0.8, 1);  // vent cap
            st.F.Channel(sl, 2.6, 0.6, 1, L);                 // live: walk its paint, fall in
            st.F.Take(lx, lz, 24); st.F.Take(st.kx, st.kz, 9);
            double dx = st.kx + st.M * 18, dz = st.kz + 18;   // the tube
            st.F.DenPiece(17, dx, dz, -1, st.M, 5.5, 0, 1);
            st.F.Site(sx, sz, 6); st.F.Site(qx, qz, 6);

            // CENTERPIECES: a hex colonnade by the obsidian table + chimneys.
            for (int i = 0; i < 3; i++)
            {
                // Three columns sit at tx - 12M, tx and tx + 12M. The middle one is set 3 toward
                // lower z, the outer two 2 toward higher.
                double hx2 = st.tx + st.M * (i - 1) * 12, hz2 = st.tz + (i == 1 ? -3 : 2);
                double h = Frontier.NatH(22, i, .6 + .3 * st.R.U("hex", i + 9));
                st.F.Piece(22, hx2, hz2, h, i, st.R.U("hex", i + 19) * 6.28);
                // Each column reserves the extent Frontier.Extent gives for its own height h.
                st.F.Take(hx2, hz2, Frontier.Extent(22, i, h));
            }
            for (int i = 0; i < 4; i++)
            {
                // i = 0..3 gives x = -50M, -40M, 60M, 70M. Even indices sit at z = -40 and odd
                // ones at z = 4.
                double cx = st.M * (i < 2 ? -50 + 10 * i : 40 + 10 * i), cz = i % 2 == 0 ? -40 : 4;
                st.F.Piece(18, cx, cz, 6 + 2 * st.R.U("chim", i), i, st.R.U("chim", i + 9) * 6.28);
                st.F.Take(cx, cz, 3);
            }
            st.F.Take(hx, hz, 10); st.F.Take(0, 0, 7); st.F.Take(px, pz, 8);     // OWN bed kept clear
            // 0.44 × 100 = 44, so this reserves a radius of 5 at (0, 44).
            st.F.Take(0, .44 * 100, 5);       // South start lane off the home centreline

            // The first item sizes its radius through Frontier.NatRad instead of a fixed Rad. The
            // sixth sets Where = 1. Every callback is a method of the shared state.
            st.F.Fill("magma", new[]
            {
                new Frontier.Item{ N = 5, Slope = .6, S0 = .6, S1 = .95, RadOf = Frontier.NatRad,
                    Fn = st.Place0 },
                new Frontier.Item{ N = 48, Rad = 3, Clump = 16, Slope = .8, S0 = 6, S1 = 12, Fn = st.Place1 },
                new Frontier.Item{ N = 65, Rad = 1.5, Clump = 10, Salt = 3, Slope = .9, S0 = 2, S1 = 6, Fn = st.Place2 },
                new Frontier.Item{ N = 40, Rad = 1.5, Slope = .8, S0 = 2, S1 = 4, Fn = st.Place3 },
                new Frontier.Item{ N = 85, Rad = 1.2, Slope = .8, S0 = .6, S1 = 1.3, Fn = st.Place4 },
                new Frontier.Item{ N = 45, Rad = 1, Where = 1, Slope = 1.2, S0 = .6, S1 = 1.4, Fn = st.Place5 },
                new Frontier.Item{ N = 12, Rad = 3.5, Slope = .8, S0 = 5, S1 = 9, Fn = st.Place6 },
                new Frontier.Item{ N = 5, Rad = 5, Slope = .8, S0 = .8, S1 = 1.3, Fn = st.Place7 },
                new Frontier.Item{ N = 90, Rad = 1.5, Slope = 1.1, S0 = .6, S1 = 1.2, Fn = st.Place8 },
                new Frontier.Item{ N = 450, Slope = 1, S0 = .7, S1 = 1.4, Fn = st.Place9 },
            });
            st.F.Hang("magma", 30, 3);
            st.F.End(3);

            // Snags and rocks around the home core.
            var snag = P("snag").Sz(1.6, 2.6).Ht(.9, 1.3).Br(.6, .9);
            var rock = P("rock2").Sz(2.0, 3.4).Ht(.8, 1.4).Wd(1, 1.3).Tilt(.2).Tint(0, .02, .08, .05).Br(.3, .5);
            // The positions come from c.Pad() instead of a land-gated generator. The rock has
            // weight 2 against the snag's 1.
            c.Scatter(new[] { snag, rock }, new double[] { 1, 2 }, c.Pad(), 30, "fr.kit", 12);

            c.Meadow(hx, hz + Cz - 10, 7, 1); c.Meadow(sx, sz + Cz, 6, .9); c.Meadow(qx, qz + Cz, 6, .9);
            c.Slot("shelter", hx + st.M * 10, hz + Cz - 3);
            c.Slot("path", st.M * -4, Cz + 36);                       // OPEN approach
            c.View("home", st.M * .4, .86, 112, 0, 6, Cz - 6, true);
            // The camera height is taken at the obsidian table's ground, not at the lake's.
            c.View("the lava lake", st.M * -.25, .7, 40, lx, 2 + c.GroundAt(st.tx, st.tz + Cz), lz + Cz + 8);
            c.View("the tube", st.M * .5, .75, 30, dx, 2 + c.GroundAt(dx, dz + Cz), dz + Cz);
            return c;
        }

        /// <summary>A spike: above 3.6 a giant piece, below it a flora piece.</summary>
        private static void Spike(Frontier F, double x, double z, double s, int i)
        {
            // For s above 3.6 the giant is scaled by s × 0.18, so s = 5 gives 0.9. Otherwise the
            // same "spk" angle places flora 12 at size s.
            if (s > 3.6) { F.Giant(8, x, z, s * .18, 0, s, i, F.R.U("spk", i) * 6.28, 0); return; }
            F.Flora(12, x, z, s, F.R.U("spk", i) * 6.28, i);
        }
    }
}
