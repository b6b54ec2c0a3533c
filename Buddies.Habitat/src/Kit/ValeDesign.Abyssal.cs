/*
 * Builds three abyssal-theme vales from a seed, each in the same order. ThemeStart opens a Comp,
 * and the heart and water are registered on it. The Frontier's relief R is shaped with height
 * passes, cuts or terraces, then pads are flattened at their current level and ground layers
 * painted. Water, sites, dens, decks and Take clearings go onto the Frontier before Fill populates
 * the rest, and Hang and End follow. Kit scatter, meadows, slots and views are added on the Comp
 * last. Comp calls and F.Land.MainPond add oz to z while R and F take z as is; x offsets are
 * scaled by m.
 */
#nullable disable

using System;

namespace Buddies.Habitat.Kit
{
    public static partial class ValeDesign
    {
        // The coral shelves: terraced ground around a lake basin, with the
        // heart on its own flattened pad.
        static Comp CoralShelves(string seed)
        {
            Comp c = ThemeStart(seed, "abyssal", "THE CORAL SHELVES", 120, 90, -35);
            double m = c.Mx, oz = c.W.Cz;
            var env = c.E;
            env.Grass.Coverage = 0.30; env.Grass.BladeH = 1.0;
            // The height cone below is centred on (lax, laz); the basin is dug at the jittered
            // (gx, gz), which before jitter lies 14·m along x and 12 along z from that centre.
            double lax = m * -52.0, laz = -38.0;
            double gx = m * (-38.0 + c.J("fr.lake", 0, 2.0)), gz = -26.0 + c.J("fr.lake", 1, 2.0);
            double webx = m * (-10.0 + c.J("fr.heart", 0, 3.0)), webz = 12.0 + c.J("fr.heart", 1, 2.0);
            double px = m * (8.0 + c.J("fr.pool", 0, 2.0)), pz = 27.0 + c.J("fr.pool", 1, 1.5);
            c.DesignHeart(webx, webz + oz, 7.4);
            c.DesignWater(px, pz + oz, 4.6);
            var F = new Frontier(c, "coral", 1);
            var R = F.R;
            // Raw height is a cone plus noise: a sample 50 units from (lax, laz) starts at 0.24 ×
            // 50 = 12 before the 0.6-weighted Fbm term, so ground climbs away from the lake.
            for (int t = 0; t < 4225; t++)
                R.H[t] = 0.24 * ValeRelief.Dist(R.X[t], R.Z[t], lax, laz) + 0.6 * R.Fbm(R.X[t], R.Z[t], 30, 8, 4);
            var laneA = new[] { m * -32.0, -24.0, 0.0, 0.0, m * 56.0, 40.0 };
            var laneB = new[] { m * -28.0, -12.0, m * -24.0, 20.0, m * -40.0, 44.0 };
            var laneC = new[] { m * -22.0, -30.0, m * 20.0, -26.0, m * 58.0, -12.0 };
            var siteA = new[] { m * (26.0 + c.J("fr.site", 0, 3.0)), 2.0 + c.J("fr.site", 1, 2.0) };
            var siteB = new[] { m * (-10.0 + c.J("fr.site", 2, 3.0)), 34.0 + c.J("fr.site", 3, 2.0) };
            var siteC = new[] { m * (44.0 + c.J("fr.site", 4, 3.0)), 24.0 + c.J("fr.site", 5, 2.0) };
            double dnx = m * 30.0, dnz = 29.0;
            // Terraces everywhere except near the lanes and the pads.
            var pads = new[]
            {
                new[]{ 0.0, 0.0, 12.0 }, new[]{ webx, webz, 14.0 }, new[]{ px, pz, 11.0 },
                new[]{ siteA[0], siteA[1], 14.0 }, new[]{ siteB[0], siteB[1], 14.0 },
                new[]{ siteC[0], siteC[1], 14.0 }, new[]{ dnx, dnz, 6.0 },
            };
            // True within 5 units of any lane polyline or inside any pad's radius; the band paint
            // below reuses it, so editing it moves both terraces and bands.
            var smooth = new ReliefMask((x, z) =>
            {
                if (ValeRelief.PolyDist(laneA, x, z) < 5.0 || ValeRelief.PolyDist(laneB, x, z) < 5.0
                    || ValeRelief.PolyDist(laneC, x, z) < 5.0) return true;
                for (int i = 0; i < pads.Length; i++)
                    if (ValeRelief.Dist(x, z, pads[i][0], pads[i][1]) < pads[i][2])
                        return true;
                return false;
            });
            // Only ground outside smooth is stepped into 2.8-high terraces, so lanes and pads stay
            // on the unstepped slope.
            R.Terraces(ValeRelief.Not(smooth), 2.8, 0);
            // Carved after terracing, so the basin hollow is not re-stepped.
            R.Basin(gx, gz, 26, 20, 6);
            // Each Flatten levels a disc to what R.At reads at its centre now, after terraces and
            // basin, so a pad keeps its local height rather than a fixed one.
            R.Flatten(0, 0, 6, R.At(0, 0), 4);
            R.Flatten(webx, webz, 8.5, R.At(webx, webz), 4.5);
            // Entries 3 to 5 of pads are the three sites; reordering pads would flatten different
            // discs.
            for (int i = 3; i < 6; i++)
                R.Flatten(pads[i][0], pads[i][1], 9, R.At(pads[i][0], pads[i][1]), 4);
            R.Flatten(px, pz, 7, R.At(px, pz), 3);
            // Paints run widest first: a base layer everywhere, then terrace bands, then lane
            // strips.
            R.Paint(10, ValeRelief.All);
            R.Paint(12, new ReliefMask((x, z) =>
            {
                double d = 0.24 * ValeRelief.Dist(x, z, lax, laz);
                // Marks the lowest 0.9 of each 2.8 step of the cone term, matching the terrace
                // step: 15 units out gives d = 3.6, remainder 0.8, painted; 20 units out gives
                // 4.8, remainder 2.0, unpainted. Noise is ignored, so bands are rings around (lax,
                // laz), and smooth ground is never banded.
                return !smooth(x, z) && d - 2.8 * Math.Floor(d / 2.8) < 0.9;
            }));
            // Lane paint reaches 3 units, inside the 5-unit unterraced strip, so painted lanes lie
            // on unstepped ground.
            R.Paint(15, new ReliefMask((x, z) =>
                ValeRelief.PolyDist(laneA, x, z) < 3.0 || ValeRelief.PolyDist(laneB, x, z) < 3.0
                || ValeRelief.PolyDist(laneC, x, z) < 3.0));
            // MainPond returns the pond index that F.Liq needs to fill it.
            int pnd = F.Land.MainPond(px, pz + oz, 4.6, 1, 0.55, 1.0, 0, 1);
            F.Liq(pnd, 2);
            F.Basin(gx, gz, 18, 14, 1.5, 0.6, 2);
            // Take discs reserved before Fill are kept free of fill growth.
            F.Take(px, pz, 8);
            F.Site(siteA[0], siteA[1], 6);
            F.Site(siteB[0], siteB[1], 6);
            F.Site(siteC[0], siteC[1], 6);
            // The fourth and fifth arguments give the den a direction, here a fixed (3.6·m, -5);
            // RoomyTrench passes its trench normal instead.
            F.DenPiece(16, dnx, dnz, m * 3.6, -5, 0, 2, 1);
            // Each Arch call also reserves both feet, here with radius 1 + 1.5 = 2.5.
            Arch(F, m * -12.0, -18.0, m * -22.0, -6.0, 1.0, 2.6, 7, 0);
            Arch(F, m * 16.0, 20.0, m * 30.0, 14.0, 1.0, 2.4, 6, 1);
            F.Take(webx, webz, 10);
            F.Take(0, 0, 7);
            F.Take(0, 40, 5);
            F.Lane(laneA, 4);
            F.Lane(laneB, 4);
            F.Lane(laneC, 4);
            // Each item hands Fn a position, a size s and an index i; Giant items take proportions
            // from s, so s = 10 gives radius 1, canopy 2 and height 10, and Ring items use s as
            // ring radius and i as salt.
            F.Fill("coral", new[]
            {
                new Frontier.Item{ N=12, Rad=3, Where=1, Slope=9, S0=5, S1=11, Fn=(x,z,s,i)=>F.Piece(21,x,z,s,i,R.U("tuf",i)*6.28)},
                new Frontier.Item{ N=85, Rad=2, Clump=12, Slope=0.8, S0=5, S1=10, Fn=(x,z,s,i)=>F.Giant(6,x,z,s*0.1,s*0.2,s,i,R.U("cor",i)*6.28,0)},
                new Frontier.Item{ N=16, Rad=3, Slope=0.8, S0=8, S1=12, Fn=(x,z,s,i)=>F.Piece(26,x,z,s,i,R.U("pal",i)*6.28)},
                new Frontier.Item{ N=2, Rad=6, Slope=0.8, S0=5, S1=7, Fn=(x,z,s,i)=>Ring(F,x,z,s,6,i)},
                new Frontier.Item{ N=50, Rad=1.8, Slope=0.8, S0=1, S1=2.2, Fn=(x,z,s,i)=>F.Flora(8,x,z,s,R.U("bra",i)*6.28,i)},
                new Frontier.Item{ N=70, Rad=1, Slope=0.8, S0=2.5, S1=5.5, Fn=(x,z,s,i)=>F.Flora(6,x,z,s,R.U("fan",i)*6.28,i)},
                new Frontier.Item{ N=30, Rad=2, Slope=0.8, S0=0.7, S1=1.2, Fn=(x,z,s,i)=>F.Flora(7,x,z,s,0,i)},
                new Frontier.Item{ N=55, Rad=1, Where=1, Slope=1, S0=2, S1=4, Fn=(x,z,s,i)=>F.Flora(5,x,z,s,0,i)},
                new Frontier.Item{ N=12, Rad=3, Where=3, Slope=9, S0=1, S1=1.8, Fn=(x,z,s,i)=>F.Flora(10,x,z,s,0,i)},
                new Frontier.Item{ N=550, Slope=1, S0=0.8, S1=1.5, Fn=(x,z,s,i)=>F.Flora(0,x,z,s,R.U("tft",i)*6.28,i)},
            });
            F.Hang("coral", 60, 2.4);
            F.End(5);
            var cwebby = P("crystaltree").Sz(2.4, 3.6).Ht(1.0, 1.4).Wd(0.9, 1.2).Tilt(0.12)
                .Tint(0.86, 0.06, 0.45, 0.2).Br(0.8, 1.15).Ft(0.85);
            var crockd = P("crystalcluster").Sz(1.6, 2.4).Ht(0.8, 1.1).Tint(0.5, 0.2, 0.5, 0.3).Br(0.9, 1.3).Ft(0.9);
            // The two kit props are weighted 1 to 2 in favour of the crystal cluster.
            c.Scatter(new[] { cwebby, crockd }, new double[] { 1, 2 }, c.Pad(), 30, "fr.kit", 12);
            c.Meadow(webx, webz + oz - 9, 7, 1.3);
            c.Meadow(siteA[0], siteA[1] + oz, 6, 1.2);
            c.Meadow(siteB[0], siteB[1] + oz, 6, 1.2);
            c.Meadow(siteC[0], siteC[1] + oz, 6, 1.2);
            c.Slot("shelter", webx + m * 9, webz + oz - 3);
            c.Slot("path", m * -4, oz + 32);
            c.View("home", m * 0.36, 0.9, 98, 0, 8, oz - 4, true);
            // View height is 2 above ground sampled 19 units along x from the basin centre rather
            // than at the centre.
            c.View("the lake", m * -0.3, 0.75, 34, gx, 2 + c.GroundAt(gx + 19, gz + oz), gz + oz, false);
            c.View("the shelves", m * 0.5, 0.8, 36, siteC[0], 2 + c.GroundAt(siteC[0], siteC[1] + oz), siteC[1] + oz, false);
            return c;
        }
        /// <summary>
        /// Stands one kind-9 Giant on the midpoint of two feet, turned along the foot-to-foot
        /// direction by RotOf and given the foot distance as its last argument, then reserves r +
        /// 1.5 around each foot. For feet (-12, -18) and (-22, -6) with m = 1: dx = -10, dz = 12,
        /// length √244 ≈ 15.6.
        /// </summary>
        static void Arch(Frontier F, double ax, double az, double bx, double bz, double r, double canopy, double h, int shape)
        {
            double dx = bx - ax, dz = bz - az;
            double len = Math.Sqrt(dx * dx + dz * dz);
            F.Giant(9, (ax + bx) / 2, (az + bz) / 2, r, canopy, h, shape, RotOf(dx, dz), len);
            F.Take(ax, az, r + 1.5);
            F.Take(bx, bz, r + 1.5);
        }
        /// <summary>
        /// Scales TurnOf's result by -2π, so 0.25 becomes -π/2; Arch and Ring both orient pieces
        /// with it.
        /// </summary>
        static double RotOf(double dx, double dz) => -2 * Math.PI * TurnOf(dx, dz);
        /// <summary>
        /// The low bits cycle 0, 1, 2 and bit 2 flips every three indices, so i = 0..6 gives 0, 1,
        /// 2, 4, 5, 6, 0; RoomyTrench feeds it to both a fin's shape and its fill radius, keeping
        /// the two in step.
        /// </summary>
        static int FinShape(int i) => (i % 3) | (((i / 3) & 1) << 2);

        // Ruin ring: one piece per segment around the centre.
        static void Ring(Frontier F, double x, double z, double r, int n, int salt)
        {
            // All pieces share one angular offset, U("ring", salt) × 0.2, so they stay evenly
            // spaced at i/n of a turn and only the ring as a whole rotates.
            for (int i = 0; i < n; i++)
            {
                Dir((double)i / n + F.R.U("ring", salt) * 0.2, out double dx, out double dz);
                // Each piece sits r out along its direction, faces that direction, and draws its
                // scale from key salt·16 + i + 1; with salt 1 and n = 6, pieces take indices 8 to
                // 13 and keys 17 to 22.
                F.Piece(18, x + dx * r, z + dz * r, 2.2 + 1.2 * F.R.U("ring", salt * 16 + i + 1),
                    salt * 8 + i, RotOf(dx, dz));
            }
        }

        // The abyssal vale: a wide trench cut across terraced ground and a
        // lagoon pond. No stream at all.
        static Comp RoomyTrench(string seed)
        {
            Comp c = ThemeStart(seed, "abyssal", "THE ABYSSAL VALE", 124, 92, -36, "rect", 0.1, 0, 0.3, 0.36);
            double m = c.Mx, oz = c.W.Cz;
            var env = c.E;
            env.Grass.Coverage = 0.45; env.Grass.BladeH = 1.1;
            double webx = m * (-10.0 + c.J("fr.heart", 0, 3.0)), webz = 14.0 + c.J("fr.heart", 1, 2.0);
            double lgx = m * (20.0 + c.J("fr.lag", 0, 3.0)), lgz = 4.0 + c.J("fr.lag", 1, 2.0);
            c.DesignHeart(webx, webz + oz, 7.4);
            c.DesignWater(lgx, lgz + oz, 8.5);
            var F = new Frontier(c, "abyssal", 1);
            var R = F.R;
            // Relief is layered in order: flat base, broad roughness, a ridge along z ≈ -40, then
            // 1.5-high terraces where z > -12 outside 9 units of the origin.
            R.Base(0);
            R.Rough(1, 26, 1, null);
            R.Ridge(new[] { m * -62.0, -41.0, m * -20.0, -38.0, m * 25.0, -42.0, m * 62.0, -37.0 }, 10, 12, 5, 0.30, 2);
            R.Terraces(new ReliefMask((x, z) => z > -12 && ValeRelief.Dist(x, z, 0, 0) > 9), 1.5, 0);
            // The trench path crosses the full width near z = -25; later PathAt and PathNormal
            // calls place features on it by fraction.
            var path = R.Meander(m * -66.0, -24.0, m * 66.0, -27.0, 10, 4, 2, "trench");
            // The level is 1.2 until t = 0.06, falls linearly to -10 at t = 0.38 and stays there;
            // at t = 0.22 it is 1.2 - 11.2 × 0.16 / 0.32 = -4.4, and both joins are continuous.
            F.Cut(path, t => t < 0.06 ? 1.2 : t < 0.38 ? 1.2 - 11.2 * (t - 0.06) / 0.32 : -10, 10, 2.4, 2.4, 0.4, 5);
            Frontier.PathAt(path, 0.72, out double scx, out double scz);
            // The notch leaves the trench at fraction 0.72 toward +z; its level is read 2 units
            // beyond its far end.
            F.Notch(scx, scz + 3, scx + m * 10, scz + 24, 9, R.At(scx + m * 10, scz + 26));
            // Flattened after the cut and notch so pads keep their post-cut height.
            R.Flatten(0, 0, 7, R.At(0, 0), 4);
            R.Flatten(webx, webz, 8.5, R.At(webx, webz), 4);
            R.Flatten(lgx, lgz, 11, R.At(lgx, lgz), 4);
            // z > -14 gets layer 10, the trench 13 within 8.5 and 1 within 5, and z < -32 gets 9.
            R.Paint(10, new ReliefMask((x, z) => z > -14));
            R.Paint(13, ValeRelief.Band(path, 8.5));
            R.Paint(1, ValeRelief.Band(path, 5));
            R.Paint(9, new ReliefMask((x, z) => z < -32));
            int pnd = F.Land.MainPond(lgx, lgz + oz, 8.5, 1, 0.6, 1.2, 0, 2);
            F.Liq(pnd, 2);
            Frontier.PathAt(path, 0.9, out double bax, out double baz);
            F.Basin(bax, baz, 9, 4, 1, 0.7, 2);
            F.Take(bax, baz, 7);
            // Four vents at jittered spots along the trench.
            for (int i = 0; i < 4; i++)
            {
                // Vent fractions are 0.46, 0.54, 0.74 and 0.86.
                double u = i < 2 ? 0.46 + i * 0.08 : 0.74 + (i - 2) * 0.12;
                Frontier.PathAt(path, u, out double vx, out double vz);
                // Position nudges, scale and turn draw on keys i, i + 9, i + 19 and i + 29, which
                // never collide for i < 4.
                F.Piece(21, vx + (R.U("vent", i) - 0.5) * 2, vz + (R.U("vent", i + 9) - 0.5) * 2,
                    3 + 2 * R.U("vent", i + 19), i, R.U("vent", i + 29) * 6.28);
                // The reserved disc is centred on the unshifted path point.
                F.Take(vx, vz, 2.4);
            }
            Frontier.PathAt(path, 0.6, out double genex, out double genez);
            Frontier.PathNormal(path, 0.6, out double gnx, out double gnz);
            // The den sits half a unit back along the normal at fraction 0.6 and takes that normal
            // as its direction.
            F.DenPiece(16, genex - gnx * 0.5, genez - gnz * 0.5, gnx, gnz, 0, 2, 1);
            // Deck across the trench.
            Frontier.PathAt(path, 0.45, out double deckx, out double deckz);
            Frontier.PathNormal(path, 0.45, out double ndx, out double ndz);
            // The deck spans 22 units across the trench at fraction 0.45, each end at ±11 along
            // the normal and given the relief height there.
            F.Deck(deckx + ndx * 11, deckz + ndz * 11, deckx - ndx * 11, deckz - ndz * 11, 4.2,
                R.At(deckx + ndx * 11, deckz + ndz * 11), R.At(deckx - ndx * 11, deckz - ndz * 11), -5, 0);
            double[][] sites = { new[] { m * -40.0, 18.0 }, new[] { m * -36.0, -2.0 }, new[] { m * -14.0, -6.0 },
                new[] { m * 44.0, 22.0 }, new[] { m * 46.0, -6.0 }, new[] { m * 14.0, 30.0 }, new[] { m * -42.0, 36.0 },
                new[] { m * 30.0, -12.0 } };
            // All eight sites are reserved, but the meadow loop below covers only the first six.
            for (int i = 0; i < sites.Length; i++) F.Take(sites[i][0], sites[i][1], 7.5);
            // Nothing grows on the heart rim.
            F.Take(webx, webz, 11);
            F.Take(0, 0, 7);
            F.Take(lgx, lgz, 10);
            F.Take(0, 38, 5);
            F.Fill("abyssal", new[]
            {
                new Frontier.Item{ N=60, Rad=2, Clump=14, Slope=0.8, S0=8, S1=18, Fn=(x,z,s,i)=>F.Piece(30,x,z,s,i,R.U("kel",i)*6.28)},
                new Frontier.Item{ N=40, Rad=2.5, Clump=12, Slope=0.8, S0=5, S1=9, Fn=(x,z,s,i)=>F.Giant(6,x,z,s*0.1,s*0.2,s,i,R.U("cor",i)*6.28,0)},
                new Frontier.Item{ N=10, Rad=3, Where=1, Slope=9, S0=4, S1=8, Fn=(x,z,s,i)=>F.Piece(21,x,z,s,i,R.U("tuf",i)*6.28)},
                new Frontier.Item{ N=4, Rad=5, Slope=0.9, S0=9, S1=14, Fn=(x,z,s,i)=>F.Piece(24,x,z,s,i,0)},
                new Frontier.Item{ N=6, Rad=5, Slope=0.9, S0=4, S1=LawnR, RadOf=(s,i)=>Frontier.Extent(20,FinShape(i),s), Fn=(x,z,s,i)=>F.Piece(20,x,z,s,FinShape(i),R.U("fin",i)*6.28)},
                new Frontier.Item{ N=60, Rad=1.2, Slope=0.8, S0=2.5, S1=5, Fn=(x,z,s,i)=>F.Flora(6,x,z,s,R.U("fan",i)*6.28,i)},
                new Frontier.Item{ N=50, Rad=2, Slope=0.8, S0=0.8, S1=1.3, Fn=(x,z,s,i)=>F.Flora(7,x,z,s,0,i)},
                new Frontier.Item{ N=45, Rad=2, Slope=0.8, S0=1, S1=2.4, Fn=(x,z,s,i)=>F.Flora(8,x,z,s,R.U("bra",i)*6.28,i)},
                new Frontier.Item{ N=60, Rad=1.2, Slope=0.8, S0=0.8, S1=1.6, Fn=(x,z,s,i)=>F.Flora(2,x,z,s,R.U("shr",i)*6.28,i)},
                new Frontier.Item{ N=45, Rad=1, Where=1, Slope=1, S0=2, S1=3.5, Fn=(x,z,s,i)=>F.Flora(5,x,z,s,0,i)},
                new Frontier.Item{ N=14, Rad=3, Where=3, Slope=9, S0=1, S1=2, Fn=(x,z,s,i)=>F.Flora(10,x,z,s,0,i)},
                new Frontier.Item{ N=600, Slope=1, S0=0.8, S1=1.6, Fn=(x,z,s,i)=>F.Flora(0,x,z,s,R.U("tuf",i)*6.28,i)},
            });
            F.Hang("abyssal", 50, 2.5);
            F.End(0);
            var crnd = P("crystalcluster").Sz(1.6, 2.6).Ht(0.8, 1.2).Tint(0.5, 0.12, 0.5, 0.2).Br(0.9, 1.3).Ft(0.9);
            var shrm = P("shroom").Sz(1.4, 2.4).Ht(0.9, 1.3).Tint(0.55, 0.2, 0.45, 0.3).Br(0.8, 1.2).Ft(1.4);
            var cane = P("reed").Sz(1.5, 2.4).Ht(0.9, 1.3).Tilt(0.25)
                .Tint(0.52, 0.10, 0.48, 0.35).Br(0.85, 1.25).Ft(1.6);
            c.Scatter(new[] { crnd, shrm }, new double[] { 2, 1 }, c.Pad(), 40, "fr.kit", 12);
            // Reeds ring the lagoon from 8.9 to 10.6, just outside its 8.5 pond radius.
            c.Scatter(cane, c.Ring(lgx, lgz + oz, 8.9, 10.6, 0, 1), 24, "fr.reed", 10);
            for (int i = 0; i < 6; i++)
                c.Meadow(sites[i][0], sites[i][1] + oz, 8, 1.6);
            c.Meadow(webx, webz + oz - 10, 8, 1.4);
            c.Slot("shelter", webx + m * 11, webz + oz - 2);
            c.Slot("path", m * -12, oz + 26);
            c.Slot("path", m * 15, oz + 20);
            c.View("home", m * 0.34, 0.95, 86, 0, 3, oz - 6, true);
            Frontier.PathAt(path, 0.6, out double tcx, out double tcz);
            c.View("the trench", m * 0.2, 0.75, 30, tcx, -6, tcz + oz, false);
            c.View("the lagoon", m * -0.3, 0.9, 32, lgx, 1 + c.GroundAt(lgx + 10, lgz + oz), lgz + oz, false);
            return c;
        }

        // The jungle: lifted uplands cut by a ravine and its tributary,
        // three sites, two hollow trees and two decks across the ravine.
        static Comp FractalJungle(string seed)
        {
            Comp c = ThemeStart(seed, "abyssal", "THE FRACTAL JUNGLE", 130, 100, -40);
            double m = c.Mx, oz = c.W.Cz;
            var env = c.E;
            env.Grass.Coverage = 0.60; env.Grass.BladeH = 1.3;
            double webx = m * (-14.0 + c.J("fr.heart", 0, 3.0)), webz = 16.0 + c.J("fr.heart", 1, 2.0);
            double pdx = m * (14.0 + c.J("fr.pool", 0, 3.0)), pdz = 22.0 + c.J("fr.pool", 1, 2.0);
            c.DesignHeart(webx, webz + oz, 7.4);
            c.DesignWater(pdx, pdz + oz, 4.8);
            var F = new Frontier(c, "jungle", 0);
            var R = F.R;
            R.Base(0);
            R.Rough(5, 40, 1, null);
            R.Rough(2, 14, 2, null);
            // Lifted uplands; the ravine cuts back down.
            R.Lift(10);
            // The ravine runs diagonally from (-68·m, -44) to (68·m, 6) across the lifted ground.
            var ravine = R.Meander(m * -68.0, -44.0, m * 68.0, 6.0, 10, 6, 2, "ravine");
            // The level holds 11 until t = 0.06, drops 17 over the next 0.30 to -6 and stays; at t
            // = 0.21 it is 11 - 17 × 0.5 = 2.5.
            F.Cut(ravine, t => t < 0.06 ? 11 : t < 0.36 ? 11 - 17.0 * (t - 0.06) / 0.30 : -6, 6, 3.5, ClimbTop, 0.6, 5);
            Frontier.PathAt(ravine, 0.62, out double rjx, out double rjz);
            // The tributary ends on the ravine point at fraction 0.62, so the two cuts meet there.
            var trib = R.Meander(m * 30.0, -46.0, rjx, rjz, 6, 4, 1, "trib");
            // Falls from 11 at t = 0.10 to -4 at t = 0.55, 2 above the ravine floor; at t = 0.325
            // it is 11 - 15 × 0.5 = 3.5.
            F.Cut(trib, t => t < 0.10 ? 11 : t < 0.55 ? 11 - 15.0 * (t - 0.10) / 0.45 : -4, 4, ClimbTop, ClimbTop, 0.0, 6);
            R.Flatten(0, 0, 7, R.At(0, 0), 5);
            R.Flatten(webx, webz, 8.5, R.At(webx, webz), 5);
            R.Flatten(pdx, pdz, 7, R.At(pdx, pdz), 4);
            double[][] sites = { new[] { m * (-26.0 + c.J("fr.site", 0, 3.0)), 34.0 + c.J("fr.site", 1, 2.0) },
                new[] { m * (34.0 + c.J("fr.site", 2, 3.0)), 34.0 + c.J("fr.site", 3, 2.0) },
                new[] { m * (-42.0 + c.J("fr.site", 4, 3.0)), -6.0 + c.J("fr.site", 5, 2.0) } };
            // Sites are flattened after both cuts, at their current height.
            for (int i = 0; i < sites.Length; i++)
                R.Flatten(sites[i][0], sites[i][1], LawnR, R.At(sites[i][0], sites[i][1]), 4);
            R.Paint(9, ValeRelief.All);
            // Both cuts get a wide layer-13 band and, next, a narrow layer-1 band over the layer-9
            // base.
            R.Paint(13, ValeRelief.Or(ValeRelief.Band(ravine, 9), ValeRelief.Band(trib, 7)));
            R.Paint(1, ValeRelief.Or(ValeRelief.Band(ravine, 3.5), ValeRelief.Band(trib, 2.5)));
            F.Land.MainPond(pdx, pdz + oz, 4.8, 1, 0.55, 1.0, 0, 1);
            // The channel begins four values into the ravine array, skipping its head; fewer than
            // four values would give a negative length and the allocation would throw.
            var runFull = new double[ravine.Length - 4];
            System.Array.Copy(ravine, 4, runFull, 0, runFull.Length);
            F.Channel(runFull, 2.6, 0.8, 0, -1);
            for (int i = 0; i < sites.Length; i++) F.Site(sites[i][0], sites[i][1], 6);
            // Two hollow trees, each with a den beside it.
            var hol = new[] { new[] { m * -44.0, 24.0 }, new[] { m * 36.0, -20.0 } };
            for (int i = 0; i < hol.Length; i++)
            {
                // Keys i and i + 5 keep x and z jitter draws apart for both trees.
                double hx = hol[i][0] + c.J("fr.hol", i, 2.0), hz = hol[i][1] + c.J("fr.hol", i + 5, 2.0);
                F.Piece(27, hx, hz, 26 + 4 * R.U("hol", i), i, R.U("hol", i + 9) * 6.28);
                // Each den sits 5.6·m along -x from its tree.
                F.Den(hx - m * 5.6, hz, 3);
                F.Take(hx, hz, 6.0);
            }
            // Two decks across the ravine, their ends kept clear.
            for (int i = 0; i < 2; i++)
            {
                // Decks at fractions 0.45 and 0.78, each spanning 24 units across the ravine with
                // 3-unit Takes clearing both ends.
                double u = i == 0 ? 0.45 : 0.78;
                Frontier.PathAt(ravine, u, out double pcx, out double pcz);
                Frontier.PathNormal(ravine, u, out double pnx, out double pnz);
                double ax = pcx + pnx * 12, az = pcz + pnz * 12, bx = pcx - pnx * 12, bz = pcz - pnz * 12;
                F.Deck(ax, az, bx, bz, 2.4, R.At(ax, az), R.At(bx, bz), 3, 1);
                F.Take(ax, az, 3); F.Take(bx, bz, 3);
            }
            F.Take(webx, webz, 10);
            F.Take(0, 0, 7);
            F.Take(pdx, pdz, 8);
            F.Take(0, 40, 5);
            F.Fill("jungle", new[]
            {
                new Frontier.Item{ N=8, Rad=8, Slope=2.5, S0=24, S1=34, Fn=(x,z,s,i)=>F.Piece(18,x,z,s,i,R.U("sky",i)*6.28)},
                new Frontier.Item{ N=9, Rad=5, Slope=0.8, S0=22, S1=30, Fn=(x,z,s,i)=>F.Piece(27,x,z,s,i+8,R.U("big",i)*6.28)},
                new Frontier.Item{ N=34, Rad=3, Clump=12, Slope=0.8, S0=8, S1=14, Fn=(x,z,s,i)=>F.Piece(27,x,z,s,i,R.U("tre",i)*6.28)},
                new Frontier.Item{ N=22, Rad=3, Slope=0.8, S0=8, S1=14, Fn=(x,z,s,i)=>F.Piece(26,x,z,s,i,R.U("pal",i)*6.28)},
                new Frontier.Item{ N=20, Rad=2, Slope=0.8, S0=8, S1=14, Fn=(x,z,s,i)=>F.Piece(30,x,z,s,i,R.U("kel",i)*6.28)},
                new Frontier.Item{ N=14, Rad=2.5, Slope=0.8, S0=5, S1=7, Fn=(x,z,s,i)=>F.Giant(1,x,z,s*0.08,s*0.25,s,i,R.U("gbl",i)*6.28,0)},
                new Frontier.Item{ N=130, Rad=1.6, Clump=10, Salt=2, Slope=0.9, S0=1.5, S1=3.5, Fn=(x,z,s,i)=>F.Flora(3,x,z,s,R.U("fer",i)*6.28,i)},
                new Frontier.Item{ N=40, Rad=2, Slope=0.8, S0=2.0, S1=4.5, Fn=(x,z,s,i)=>F.Flora(4,x,z,s,R.U("blo",i)*6.28,i)},
                new Frontier.Item{ N=150, Rad=1, Slope=0.9, S0=0.7, S1=1.5, Fn=(x,z,s,i)=>F.Flora(2,x,z,s,R.U("shr",i)*6.28,i)},
                new Frontier.Item{ N=60, Rad=0.8, Where=1, Slope=1.4, S0=2, S1=4, Fn=(x,z,s,i)=>F.Flora(5,x,z,s,0,i)},
                new Frontier.Item{ N=650, Slope=1, S0=0.8, S1=1.6, Fn=(x,z,s,i)=>F.Flora(0,x,z,s,R.U("tuf",i)*6.28,i)},
            });
            F.Hang("jungle", 150, 4);
            F.End(5);
            var fern = P("fern").Sz(1.4, 2.4).Tint(0.38, 0.10, 0.45, 0.2).Br(0.8, 1.15);
            var trun = P("tree").Sz(2.4, 3.4).Ht(1.0, 1.4).Tint(0.40, 0.08, 0.5, 0.2).Br(0.8, 1.1).Ft(0.8);
            // Kit ferns and trees are scattered 3 to 1.
            c.Scatter(new[] { fern, trun }, new double[] { 3, 1 }, c.Pad(), 36, "fr.kit", 12);
            c.Meadow(webx, webz + oz - 9, 7, 1.8);
            for (int i = 0; i < sites.Length; i++)
                c.Meadow(sites[i][0], sites[i][1] + oz, 6, 1.6);
            c.Slot("shelter", webx + m * 9, webz + oz - 3);
            c.Slot("path", m * -4, oz + 34);
            c.View("home", m * 0.4, 0.95, 106, 0, 12, oz - 4, true);
            Frontier.PathAt(ravine, 0.45, out double vx, out double vz);
            c.View("the ravine", m * 0.25, 0.75, 32, vx, 0, vz + oz, false);
            // Aims 12 above the ground at the listed first hollow-tree spot, without the tree's
            // jitter.
            c.View("the hollow tree", m * -0.4, 0.8, 34, hol[0][0], 12 + c.GroundAt(hol[0][0], hol[0][1] + oz), hol[0][1] + oz, false);
            return c;
        }
    }
}
