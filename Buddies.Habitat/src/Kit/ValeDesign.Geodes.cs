/*
 * Lays out three themed vale terrains on a Comp returned by ThemeStart, plus two helpers for
 * matching angles and building region masks. Each builder works in the same order: mark heart and
 * water, shape relief through the Frontier's R (base, noise, crater or dunes, per-sample height
 * loops, notches, flattened sites), paint ground codes, add the pond, place fixed pieces and Take
 * areas, run F.Fill with item tables, then Hang, End and the c-level scatter, meadows, slots and
 * views. R and F take local z, while c-level calls and F.C.Allowed receive z shifted by oz. Every
 * x offset is multiplied by S, so a negative S mirrors the layout. Angles are fractions of a turn
 * passed to Dir and compared with wrap-around, as in Near.
 */
using System;
using Buddies.Core;

namespace Buddies.Habitat.Kit
{
    public static partial class ValeDesign
    {
        /// <summary>
        /// Builds a round bowl of radius 50 with one lowered back section, a ring of rim pieces
        /// with door and canopy gaps, and a crater-wide fill.
        /// </summary>
        static Comp Geode(string seed)
        {
            var c = ThemeStart(seed, "crystal", "THE GEODE",
                140, 140, -60, "round", 0, 0, 0.30, 0.30);
            // The sign of S also flips the door angles further down, so mirrored layouts keep
            // their doors on the mirrored side.
            double S = c.Mx, oz = c.W.Cz; ValeEnv env = c.E;
            env.Grass.Coverage = 0.25; env.Grass.BladeH = 0.9;

            // Each base position is shifted by c.J with its own key and index: heart at x=-18,
            // lake at 16, pool at -4, all before scaling by S.
            double hx = S * (-18 + c.J("fr.heart", 0, 3)), hz = 12 + c.J("fr.heart", 1, 3);
            double ax = S * (16 + c.J("fr.lake", 0, 3)), az = -18 + c.J("fr.lake", 1, 3);
            double px = S * (-4 + c.J("fr.pool", 0, 2)), pz = 24 + c.J("fr.pool", 1, 2);
            c.DesignHeart(hx, hz + oz, 7.4);
            c.DesignWater(px, pz + oz, 4.6);

            var F = new Frontier(c, "geode", 2); ValeRelief R = F.R;
            // The same backU angle drives the crater's lowered side, the wall loop, the notch, the
            // rock paint wedge and the gap in the rim ring, so all of them stay aligned.
            double backU = 0.25 + S * (0.03 + c.U("fr.notch", 0) * 0.05);
            double bx, bz; Dir(backU, out bx, out bz);

            // Crater gets radius 50, height 22, backU and width 0.35, the same values the loop
            // below uses to carry the rim outward.
            R.Base(0); R.Rough(1.0, 20, 1, null, 4); R.Crater(0, 0, 50, 22, 4, 3.6, backU, 0.35, true);
            // Only samples beyond radius 50 are touched. Each gets a wall that starts at 22 and
            // falls 0.9 per unit of distance (at d=60 the drop is 9), reduced by MeadowStep near
            // the back direction. The max comparison only raises heights.
            for (int i = 0; i < 4225; i++)
            {
                double d = ValeRelief.Dist(R.X[i], R.Z[i], 0, 0); if (d <= 50) continue;
                // (x·bx+z·bz)/d is the cosine of the angle to the back direction when (bx,bz) has
                // unit length. At cosine 1 the Smooth argument is 1, and once 1−cosine reaches
                // 0.35 it is 0 or below.
                double wall = 22 * (1 - MeadowStep * ValeRelief.Smooth(1 - (1 - (R.X[i] * bx + R.Z[i] * bz) / d) / 0.35)) - (d - 50) * 0.9;
                if (wall > R.H[i]) R.H[i] = wall;
            }
            // The lake basin is cut first, then terraces are limited to radius 47.4, just inside
            // the 50 rim.
            R.Basin(ax, az, 15, 12, 2.5);
            R.Terraces(ValeRelief.Circle(0, 0, 47.4), 1.6, -4);

            // The notch runs along the back direction from radius 43.4 to 67 with width 10, toward
            // the ground height sampled at 68, just past its outer end.
            F.Notch(bx * 43.4, bz * 43.4, bx * 67, bz * 67, 10, R.At(bx * 68, bz * 68));
            // Each Flatten targets the height already at its centre, so a site keeps the elevation
            // left by the steps above and only loses its bumps.
            R.Flatten(0, 0, 7, R.At(0, 0), 4);
            R.Flatten(hx, hz, 8.5, R.At(hx, hz), 4);
            R.Flatten(px, pz, 7, R.At(px, pz), 3);
            double g2x = S * (-26 + c.J("fr.site", 0, 3)), g2z = -16 + c.J("fr.site", 1, 3);
            double dsx = S * (28 + c.J("fr.site", 2, 2)), dsz = 6 + c.J("fr.site", 3, 3);
            R.Flatten(g2x, g2z, 9, R.At(g2x, g2z), 4); R.Flatten(dsx, dsz, 9, R.At(dsx, dsz), 4);

            // Paint codes by distance: 12 inside 49.4, 7 beyond 53.6, and 13 on the rim beyond
            // 46.4 where the direction is within about 14 degrees of the back direction (cosine
            // above 0.97).
            R.Paint(12, ValeRelief.Circle(0, 0, 49.4));
            R.Paint((byte)7, new ReliefMask((x, z) => ValeRelief.Dist(x, z, 0, 0) > 53.6));
            R.Paint(13, new ReliefMask((x, z) => { double d = ValeRelief.Dist(x, z, 0, 0); return d > 46.4 && x * bx + z * bz > d * 0.97; }));
            F.Land.MainPond(px, pz + oz, 4.6, 1, 0.55, 1, 0, 1);

            F.Take(px, pz, 8);
            F.Basin(ax, az, 13, 10, 1, 0.6, 0);

            // S*0f is zero for finite S, so acc is 0.14. With negative S the door angles become
            // acc 0.36 and lit 0.88, and nar switches from 0.42 to 0.08. S equal to 0 keeps the
            // positive-side doors but gets nar 0.08.
            double acc = 0.14 + S * 0f;
            double lit = 0.62;
            if (S < 0) { acc = 0.5 - acc; lit = 1.0 - (lit - 0.5); }
            double nar = S > 0 ? 0.42 : 0.08;
            // Sixteen rim slots sit at u = i/16 + 0.02. A slot within 0.06 of backU, measured
            // across the wrap, stays empty for the notch: with backU=0.29, i=4 gives u=0.27, a gap
            // of 0.02, so it is skipped.
            for (int i = 0; i < 16; i++)
            {
                double u = i / 16.0 + 0.02; if (Math.Abs(u - backU - Math.Floor(u - backU + 0.5)) < 0.06) continue;
                double dx, dz; Dir(u, out dx, out dz);

                const double mouth = 45.8;
                // With S=1, slot 2 (u=0.145) is near acc 0.14, slot 10 (u=0.645) is near lit 0.62
                // and slot 6 (u=0.395) is near nar 0.42, each within the 1/32 of Near.
                bool doorOpen = Near(u, acc) || Near(u, lit);
                bool canopyOpen = Near(u, nar);
                // Odd slots are dropped unless they hold a door or canopy, so the plain rim uses
                // every other slot.
                if ((i & 1) == 1 && !doorOpen && !canopyOpen) continue;

                // Door and canopy pieces sit 4 and 4.6 units inside the mouth radius and face the
                // centre through (-dx,-dz). Their flags are 2 or 3 combined with bit 4 of i.
                // Unlike plain pieces, they get no Take here.
                if (doorOpen) { F.DenPiece(16, dx * (mouth - 4), dz * (mouth - 4), -dx, -dz, 0, (byte)(2 | (i & 4)), 3); continue; }
                if (canopyOpen) { F.DenPiece(15, dx * (mouth - 4.6), dz * (mouth - 4.6), -dx, -dz, 0, (byte)(3 | (i & 4)), 1); continue; }
                // Plain rim pieces face inward through RotOf(-dx,-dz), have size 6 plus 3·R.U, and
                // each takes a radius-3 area at its base.
                F.Piece(15, dx * mouth, dz * mouth, 6.0 + 3 * R.U("lip", i), (byte)i, RotOf(-dx, -dz));
                F.Take(dx * mouth, dz * mouth, 3);
            }
            // These Site and Take calls, including the notch's middle at radius 56, all run before
            // F.Fill below.
            F.Site(g2x, g2z, 6); F.Site(dsx, dsz, 6);
            F.Take(hx, hz, 10); F.Take(0, 0, 7);
            F.Take(bx * 56, bz * 56, 8);

            // Each Item gives a count N, spacing and a size range S0..S1. Its Fn receives
            // position, size and index, and the rotation terms multiply R.U by 6.28, roughly 2π.
            // The two Giant items share kind 7 and differ in count, size range and the s factor
            // (0.14 versus 0.2).
            F.Fill("geode",
                new Frontier.Item
                {
                    N = 10, Rad = 5, Slope = 0.8, S0 = 12, S1 = 18,
                    Fn = (x, z, s, i) => F.Giant(7, x, z, s * 0.14, 0, s, i, R.U("big", i) * 6.28, 0),
                },
                new Frontier.Item
                {
                    N = 85, Rad = 2.0, Clump = 12, Slope = 0.8, S0 = 3, S1 = 9,
                    Fn = (x, z, s, i) => F.Giant(7, x, z, s * 0.2, 0, s, i, R.U("cry", i) * 6.28, 0),
                },
                new Frontier.Item
                {
                    N = 40, Rad = 1.5, Slope = 0.8, S0 = 2.5, S1 = 5,
                    Fn = (x, z, s, i) => F.Flora(4, x, z, s, R.U("blo", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 50, Rad = 1.2, Slope = 0.8, S0 = 0.7, S1 = 1.4,
                    Fn = (x, z, s, i) => F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 30, Rad = 1.0, Where = 1, Slope = 1.0, S0 = 2, S1 = 3.5,
                    Fn = (x, z, s, i) => F.Flora(5, x, z, s, 0, i),
                },
                new Frontier.Item
                {
                    N = 500, Slope = 1.0, S0 = 0.4, S1 = 1.0,
                    Fn = (x, z, s, i) => F.Flora(1, x, z, s, R.U("dru", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 300, Slope = 1.0, S0 = 0.7, S1 = 1.3,
                    Fn = (x, z, s, i) => F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 16, Rad = 3.0, Where = 3, Slope = 9, S0 = 0.6, S1 = 1.2,
                    Fn = (x, z, s, i) => F.Flora(10, x, z, s, 0, i),
                });

            F.Hang("geode", 70, 6); F.End(3);
            // cc1 and cbig are scattered at weights 3 to 1 inside a disc of radius 44.4 at z=oz,
            // which is the crater centre in c's coordinates.
            var cc1 = P("crystalcluster").Sz(1.8, 2.8).Ht(0.8, 1.2).Tint(0.76, 0.08, 0.5, 0.20).Br(0.9, 1.3).Ft(0.9);
            var cbig = P("bigcrystal").Sz(3.4, 4.4).Ht(1.3, 1.8).Tint(0.74, 0.08, 0.55, 0).Br(1.0, 1.3);
            c.Scatter(new[] { cc1, cbig }, new[] { 3d, 1d }, c.Disc(0, oz, 44.4), 36, "fr.kit", 12);
            // Meadow centres add oz to z. The heart meadow sits 10 units toward -z from the heart.
            c.Meadow(hx, hz + oz - 10, 7, 1.2); c.Meadow(g2x, g2z + oz, 6, 1.1); c.Meadow(dsx, dsz + oz, 6, 1.1);
            c.Slot("shelter", hx + S * 10, hz + oz - 3);
            c.Slot("path", S * -4, oz + 30);
            c.View("home", S * 0.4, 0.98, 116, 0, 4, oz - 2, true);
            c.View("the lake", S * -0.3, 0.8, 34, ax, 2 + c.GroundAt(ax + 12, az + oz), az + oz, false);
            // The cave view aims at radius 42.4 along acc, beside the door piece at 41.8, with its
            // target 2 above the ground there.
            Dir(acc, out double cx, out double cz);
            c.View("the cave", S * 0.2, 0.7, 30, cx * 42.4, 2 + c.GroundAt(cx * 42.4, cz * 42.4 + oz), cz * 42.4 + oz, false);
            return c;
        }

        /// <summary>
        /// Folds a−b into [-0.5, 0.5) with the floor term, so angles are compared around the wrap:
        /// 0.97 and 0.0 differ by 0.03, under 1/32, and count as near.
        /// </summary>
        static bool Near(double a, double b) => Math.Abs(a - b - Math.Floor(a - b + 0.5)) < 1.0 / 32;

        /// <summary>
        /// A wider, shallower variant: rim radius 46 and height 12, three fixed notches instead of
        /// one, banded rock paint, and spots that are both taken and later reused as meadows.
        /// </summary>
        static Comp RoomyGeode(string seed)
        {
            var c = ThemeStart(seed, "crystal", "THE CRYSTAL VALE",
                124, 124, -52, "round", 0, 0, 0.30, 0.36);
            double S = c.Mx, oz = c.W.Cz; ValeEnv env = c.E;
            env.Grass.Coverage = 0.4; env.Grass.BladeH = 1.0;

            double hx = S * (-14 + c.J("fr.heart", 0, 3)), hz = 12 + c.J("fr.heart", 1, 2);
            double px = S * (18 + c.J("fr.pool", 0, 3)), pz = -8 + c.J("fr.pool", 1, 2);
            c.DesignHeart(hx, hz + oz, 7.4);
            c.DesignWater(px, pz + oz, 8);

            var F = new Frontier(c, "crystal", 2);
            var R = F.R;
            R.Base(0);
            R.Rough(0.8, 22, 1, null, 4);
            R.Crater(0, 0, 46, 12, 2, 4, 0, 0, true);
            // Beyond radius 46 heights are raised to a shelf of 12 falling 0.72 per unit: at d=56
            // it is 4.8. The comparison only raises heights.
            for (int i = 0; i < 4225; i++)
            {
                double d = ValeRelief.Dist(R.X[i], R.Z[i], 0, 0); if (d <= 46) continue;
                double shelf = 12 - (d - 46) * 0.72;
                if (shelf > R.H[i]) R.H[i] = shelf;
            }
            R.Terraces(ValeRelief.Circle(0, 0, 43), 1.2, -2);

            // Notch angles mirror with S: S=1 gives 0.27, 0.65 and 0.85. Each notch runs from
            // radius 39 to 60, toward the height sampled at 61.
            double[] notch = { 0.25 + S * 0.02, 0.62 + S * 0.03, 0.88 - S * 0.03 };
            foreach (double u in notch)
            { Dir(u, out double nx, out double nz); F.Notch(nx * 39, nz * 39, nx * 60, nz * 60, 10, R.At(nx * 61, nz * 61)); }

            R.Flatten(0, 0, 7, R.At(0, 0), 4);
            R.Flatten(hx, hz, 8.5, R.At(hx, hz), 4);
            R.Flatten(px, pz, 10, R.At(px, pz), 3);

            R.Paint(12, ValeRelief.Circle(0, 0, 44));
            // The band index floor((h+2)/1.2) changes every 1.2 height units, the same step given
            // to Terraces: h=0 gives 1 (odd, painted), h=1 gives 2 (not painted).
            R.Paint((byte)6, new ReliefMask(delegate(double x, double z) { double d = ValeRelief.Dist(x, z, 0, 0); return d <= 44 && ((int)Math.Floor((R.At(x, z) + 2) / 1.2) & 1) == 1; })); // strata: banded rock streaks
            R.Paint((byte)7, new ReliefMask((double x, double z) => ValeRelief.Dist(x, z, 0, 0) > 49));
            F.Land.MainPond(px, pz + oz, 8, 1, 0.6, 1, 0, 2);
            // Fourteen slots sit at u = i/14 + 0.03 and are skipped within 0.06 of any notch. For
            // S of 1 or -1, slot 6 (u≈0.459) and slot 1 (u≈0.101) clear every notch, so the mono
            // and arch pieces are placed, with flags 6 and 3.
            for (int i = 0; i < 14; i++)
            {
                double u = i / 14.0 + 0.03; bool clash = false;
                for (int k = 0; k < notch.Length; k++) { double a = u - notch[k]; if (Math.Abs(a - Math.Floor(a + 0.5)) < 0.06) clash = true; }
                if (clash) continue; Dir(u, out double dx, out double dz); double mouth = 41.4;
                bool mono = i == 6;
                bool arch = i == 1;
                if (mono)
                { F.DenPiece(16, dx * (mouth - 4), dz * (mouth - 4), -dx, -dz, 0, (byte)(2 | (i & 4)), 3); }
                else if (arch)
                { F.DenPiece(15, dx * (mouth - 4.6), dz * (mouth - 4.6), -dx, -dz, 0, (byte)(3 | (i & 4)), 1); }
                else
                { F.Piece(15, dx * mouth, dz * mouth, 5.0 + 2 * R.U("lip", i), (byte)i, RotOf(-dx, -dz)); F.Take(dx * mouth, dz * mouth, 3); }
            }
            // Eight x-mirrored spots each take radius 7.5. Only the first six are reused as
            // meadows near the end.
            double[][] old = { new[] { S * -30, -10 }, new[] { S * -24, -28 }, new[] { S * -4, -30 }, new[] { S * 26, -28 }, new[] { S * 32, 10 }, new[] { S * 16, 28 }, new[] { S * -32, 24 }, new[] { S * -4, 30 } };
            foreach (var o in old) F.Take(o[0], o[1], 7.5);
            F.Take(hx, hz, 11); F.Take(0, 0, 7); F.Take(px, pz, 10);

            // The fin item's RadOf calls Frontier.Extent with the same kind 20 and FinShape(i) as
            // its Piece call, so changing one needs the other changed too.
            F.Fill("crystal",
                new Frontier.Item
                {
                    N = 8, Rad = 5, Slope = 0.8, S0 = 10, S1 = 15,
                    Fn = (x, z, s, i) => F.Giant(7, x, z, s * 0.14, 0, s, i, R.U("big", i) * 6.28, 0),
                },
                new Frontier.Item
                {
                    N = 70, Rad = 2.0, Clump = 12, Slope = 0.8, S0 = 3, S1 = 8,
                    Fn = (x, z, s, i) => F.Giant(7, x, z, s * 0.2, 0, s, i, R.U("cry", i) * 6.28, 0),
                },
                new Frontier.Item
                {
                    N = 14, Rad = 3, Slope = 0.8, S0 = 6, S1 = 10,
                    Fn = (x, z, s, i) => F.Piece(27, x, z, s, (byte)i, R.U("tre", i) * 6.28),
                },
                new Frontier.Item
                {
                    N = 6, Rad = 4, Slope = 0.8, S0 = 4, S1 = LawnR,
                    RadOf = (s, i) => Frontier.Extent(20, FinShape(i), s),
                    Fn = (x, z, s, i) => F.Piece(20, x, z, s, FinShape(i), R.U("fin", i) * 6.28),
                },
                new Frontier.Item
                {
                    N = 40, Rad = 1.5, Slope = 0.8, S0 = 2.5, S1 = 5,
                    Fn = (x, z, s, i) => F.Flora(4, x, z, s, R.U("blo", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 60, Rad = 1.2, Slope = 0.8, S0 = 0.7, S1 = 1.4,
                    Fn = (x, z, s, i) => F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 30, Rad = 1.0, Where = 1, Slope = 1.0, S0 = 2, S1 = 3.5,
                    Fn = (x, z, s, i) => F.Flora(5, x, z, s, 0, i),
                },
                new Frontier.Item
                {
                    N = 450, Slope = 1.0, S0 = 0.4, S1 = 1.0,
                    Fn = (x, z, s, i) => F.Flora(1, x, z, s, R.U("dru", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 350, Slope = 1.0, S0 = 0.7, S1 = 1.3,
                    Fn = (x, z, s, i) => F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 14, Rad = 3.0, Where = 3, Slope = 9, S0 = 0.6, S1 = 1.2,
                    Fn = (x, z, s, i) => F.Flora(10, x, z, s, 0, i),
                });

            F.Hang("crystal", 50, 3); F.End(0);
            var cc1 = P("crystalcluster").Sz(1.8, 2.8).Ht(0.8, 1.2).Tint(0.72, 0.12, 0.5, 0.20).Br(0.9, 1.3).Ft(0.9);
            var cbig = P("bigcrystal").Sz(3.4, 4.4).Ht(1.3, 1.8).Tint(0.62, 0.1, 0.55, 0).Br(1.0, 1.3);
            // The two crystal prefabs are scattered 3 to 1 over c.Pad() rather than a fixed disc.
            c.Scatter(new[] { cc1, cbig }, new[] { 3d, 1d }, c.Pad(), 44, "fr.kit", 12);

            // i < 6 covers only the first six of old's eight entries.
            for (int i = 0; i < 6; i++) c.Meadow(old[i][0], old[i][1] + oz, 8, 1.5);
            c.Meadow(hx, hz + oz - 10, 8, 1.3);
            c.Slot("shelter", hx + S * 11, hz + oz - 2);
            c.Slot("path", S * -12, oz + 24);
            c.Slot("path", S * 15, oz + 18);
            c.View("home", S * 0.34, 0.98, 100, 0, 3, oz - 2, true);
            c.View("the pool", S * -0.3, 0.9, 30, px, 1 + c.GroundAt(px + 9, pz + oz), pz + oz, false);
            c.View("the rim", S * 0.6, 0.75, 40, 0, 6, oz - 30, false);
            return c;
        }

        /// <summary>
        /// Builds a 160 by 120 rectangle: dunes around a low elliptic valley, a mesa with a ramp to
        /// the spawn point, a grooved channel with spikes, and scattered monoliths.
        /// </summary>
        static Comp LatencyDesert(string seed)
        {
            var c = ThemeStart(seed, "digital", "THE LATENCY DESERT",
                160, 120, -50, "rect", 0, 0, 0.30, 0.30);
            double S = c.Mx, oz = c.W.Cz; ValeEnv env = c.E;
            env.Grass.Coverage = 0.15; env.Grass.BladeH = 0.8;

            double fdx = S * 10, fdz = 4; // the valley axis
            double hx = S * (-16 + c.J("fr.heart", 0, 3)), hz = 30 + c.J("fr.heart", 1, 2);
            double ox = S * (-38 + c.J("fr.oasis", 0, 3)), oy = 42 + c.J("fr.oasis", 1, 2);
            c.DesignHeart(hx, hz + oz, 7.4);
            c.DesignWater(ox, oy + oz, 5.2);

            var F = new Frontier(c, "latency", 4); ValeRelief R = F.R;
            double bx = S * (-52 + c.J("fr.butte", 0, 3)), bz = -32 + c.J("fr.butte", 1, 2);

            // The dune weight uses the normalized elliptical radius r about (fdx,fdz) with
            // semi-axes 30 and 20, the same ellipse as insideValley. The Smooth argument 1.3−r
            // reaches 0 at r=1.3.
            R.Base(1); R.Dunes(new ReliefWeight((x, z) => { double ex = (x - fdx) / 30, ez = (z - fdz) / 20; return 1 - ValeRelief.Smooth(1.3 - Math.Sqrt(ex * ex + ez * ez)); }), 0.1, 30, 6.4, 0.25, 3);
            R.Rough(0.5, 40, 1, null, 4);
            ReliefMask insideValley = ValeRelief.Ellipse(fdx, fdz, 30, 20);
            // Every sample inside the valley ellipse is capped at 0.6, so the floor stays low
            // whatever Dunes and Rough added.
            for (int i = 0; i < 4225; i++) if (insideValley(R.X[i], R.Z[i]) && R.H[i] > 0.6) R.H[i] = 0.6;

            // chan is a flat list of x,z pairs, three vertices from (14S,-56) to (78S,-30). Groove
            // and the paint Band both read it.
            double[] chan = { S * 14, -56, S * 44, -40, S * 78, -30 };
            R.Groove(chan, 3, 16, 10, 4);

            // The mesa height 22 matches the Spur start height and the later Flatten target at the
            // butte, so the ramp meets a level top.
            R.Mesa(bx, bz, 16, 12, 22, 1.8, 0.15, 5);

            // The Spur starts 3 units in x and 10 in z off the butte centre and ends at the spawn
            // point (-72S, 6), at the ground height there.
            double fxt = bx - S * 3, fzt = bz + 10;
            double spawnX = S * -72, spawnZ = 6;
            F.Spur(fxt, fzt, 22, spawnX, spawnZ, R.At(spawnX, spawnZ), 8, 0.8);

            R.Flatten(bx, bz, 8.5, 22, 2.5);
            R.Flatten(0, 0, 7, R.At(0, 0), 4);
            R.Flatten(hx, hz, 8.5, R.At(hx, hz), 6);
            R.Flatten(ox, oy, 9, R.At(ox, oy), 5);

            // Paint codes in call order: 1 everywhere, 3 in the valley, 13 on samples within 18 of
            // the butte and above height 5, 11 along chan with 7, and 9 within 12 of the oasis.
            R.Paint((byte)1, ValeRelief.All);
            R.Paint((byte)3, insideValley);
            R.Paint((byte)13, new ReliefMask(delegate(double x, double z) { return ValeRelief.Dist(x, z, bx, bz) < 18 && R.At(x, z) > 5; }));
            R.Paint((byte)11, ValeRelief.Band(chan, 7));
            R.Paint((byte)9, ValeRelief.Circle(ox, oy, 12));
            F.Land.MainPond(ox, oy + oz, 5.2, 1, 0.55, 1, 0, 1);

            F.Site(bx, bz, 6);
            F.Camp(S * 24, -4); F.Camp(S * 34, -30); F.Camp(S * 44, 30);

            // There are 26 spike tries. Their R.U indices are offset by 0, 40, 80 and 120, and
            // since i stays below 26 these ranges never overlap. A try is dropped when F.C.Allowed
            // rejects the shifted z or F.Clear fails at the local point. The Giant's width term
            // grows with hh: hh=10 gives 0.9.
            for (int i = 0; i < 26; i++)
            {
                double px = S * (40 + (R.U("spk", i) - 0.4) * 58);
                double pz = -42 + (R.U("spk", i + 40) - LawnH) * 30;
                if (!F.C.Allowed("giant", px, pz + oz, 1, 99) || !F.Clear(px, pz, 1.5)) continue;
                double hh = 6 + 14 * R.U("spk", i + 80);
                F.Giant(8, px, pz, 0.5 + hh * 0.04, 0, hh, i, R.U("spk", i + 120) * 6.28, 0);
            }
            // Monolith positions come from (R.U − 0.5)·140 and ·100 around the origin. Index
            // offsets 0, 9, 19 and 29 keep the R.U indices separate for i < 5. Points inside the
            // valley are rejected too, and each placed piece takes radius 3.
            for (int i = 0; i < 5; i++)
            {
                double px = (R.U("mono", i) - 0.5) * 140, pz = (R.U("mono", i + 9) - 0.5) * 100;
                if (!F.C.Allowed("giant", px, pz + oz, 1.2, 99) || insideValley(px, pz) || !F.Clear(px, pz, 2)) continue;
                F.Piece(18, px, pz, 4.0 + 3 * R.U("mono", i + 19), (byte)i, R.U("mono", i + 29) * 6.28); F.Take(px, pz, 3);
            }

            F.Take(hx, hz, 10); F.Take(0, 0, 7); F.Take(ox, oy, 7); F.Take(0, 52, 5); F.Take(spawnX, spawnZ, 5);

            var OasisM = ValeRelief.Circle(ox, oy, 13);
            // The first item is confined to OasisM, radius 13 around the oasis, and the second is
            // kept out of the valley. The second divides s by 4.79 in both RadOf and Fn, and its
            // flags are 3 or 7 by the low bit of i. The kind-23 item scales s by 7, so 0.8..1.3
            // becomes 5.6..9.1.
            F.Fill("latency",
                new Frontier.Item
                {
                    N = 12, Rad = 2.5, Mask = OasisM, Slope = 0.8, S0 = 7, S1 = 11,
                    Fn = (x, z, s, i) => F.Piece(26, x, z, s, (byte)i, R.U("pal", i) * 6.28),
                },
                new Frontier.Item
                {
                    N = 3, Slope = 0.7, S0 = 11, S1 = 14, Mask = ValeRelief.Not(insideValley),
                    RadOf = (s, i) => Frontier.Extent(20, 3, s / 4.79),
                    Fn = (x, z, s, i) => F.Piece(20, x, z, s / 4.79, (byte)(3 | ((i & 1) << 2)), R.U("yar", i) * 6.28),
                },
                new Frontier.Item
                {
                    N = 85, Rad = 2.0, Clump = 14, Slope = 0.8, S0 = 3, S1 = 7,
                    Fn = (x, z, s, i) => F.Piece(31, x, z, s, (byte)i, R.U("cac", i) * 6.28),
                },
                new Frontier.Item
                {
                    N = 14, Rad = 3.5, Slope = 0.8, S0 = 6, S1 = 12,
                    Fn = (x, z, s, i) => F.Piece(19, x, z, s, (byte)i, R.U("hoo", i) * 6.28),
                },
                new Frontier.Item
                {
                    N = 6, Rad = 4, Slope = 0.8, S0 = 4, S1 = LawnR,
                    RadOf = (s, i) => Frontier.Extent(20, FinShape(i), s),
                    Fn = (x, z, s, i) => F.Piece(20, x, z, s, FinShape(i), R.U("fin", i) * 6.28),
                },
                new Frontier.Item
                {
                    N = 8, Rad = 5, Slope = 0.8, S0 = 0.8, S1 = 1.3,
                    Fn = (x, z, s, i) => F.Piece(23, x, z, s * 7.0, (byte)i, R.U("bal", i) * 6.28),
                },
                new Frontier.Item
                {
                    N = 5, Rad = 5, Slope = 0.8, S0 = 10, S1 = 16,
                    Fn = (x, z, s, i) => F.Piece(24, x, z, s, (byte)i, 0),
                },
                new Frontier.Item
                {
                    N = 2, Rad = 7, Slope = 0.8, S0 = 5, S1 = 8,
                    Fn = (x, z, s, i) => Ring(F, x, z, s, 7, i),
                },
                new Frontier.Item
                {
                    N = 60, Rad = 1.2, Slope = 0.8, S0 = 0.6, S1 = 1.1,
                    Fn = (x, z, s, i) => F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 60, Rad = 1.5, Slope = 1.0, S0 = 0.6, S1 = 1.2,
                    Fn = (x, z, s, i) => F.Flora(9, x, z, s, R.U("scr", i) * 6.28, i),
                },
                new Frontier.Item
                {
                    N = 30, Rad = 1.0, Where = 1, Slope = 1.0, S0 = 2, S1 = 3.5,
                    Fn = (x, z, s, i) => F.Flora(5, x, z, s, 0, i),
                },
                new Frontier.Item
                {
                    N = 500, Slope = 1.0, S0 = 0.7, S1 = 1.4,
                    Fn = (x, z, s, i) => F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i),
                });

            F.Hang("latency", 30, 4); F.End(1);
            // dn and mo are scattered 2 to 1 over c.Pad().
            var dn = P("datanode").Sz(2, 2.8).Tint(0.5, 0.06, 0.4, 0.2).Br(0.9, 1.25).Ft(1.4);
            var mo = P("monolith").Sz(1.6, 2.4).Ht(0.9, 1.3).Br(0.8, 1.1);
            c.Scatter(new[] { dn, mo }, new[] { 2d, 1d }, c.Pad(), 30, "fr.kit", 12);
            c.Meadow(ox + S * 8, oy + oz - 6, 6, 1.2);
            c.Meadow(hx, hz + oz - 9, 7, 1);
            c.Slot("shelter", hx + S * 10, hz + oz - 3);
            c.Slot("path", S * -4, oz + 42);
            c.View("home", S * 0.4, 0.9, 130, 0, 4, oz - 4, true);
            // The butte view targets height 18 over the butte. The spikes view aims at (44S, -40),
            // the channel's middle vertex.
            c.View("the butte", S * -0.55, 0.8, 44, bx, 18, bz + oz, false);
            c.View("the spikes", S * 0.25, 0.7, 40, S * 44, 6 + c.GroundAt(S * 44, -40 + oz), -40 + oz, false);
            return c;
        }

        /// <summary>
        /// Returns a mask that is true inside any ellipse of isl, each given as centre x, centre z,
        /// x radius and z radius, or within bw/2 of any polyline in br via PolyDist. Example:
        /// ellipse {0,0,10,5} holds (6,3) since 0.36+0.36=0.72&lt;1. With both arrays empty the
        /// mask is always false. The arrays are captured by reference, so later edits to them
        /// change the mask.
        /// </summary>
        static ReliefMask Sectors(double[][] isl, double[][] br, double bw)
        {
            return delegate(double x, double z)
            {
                foreach (double[] e in isl) { double ex = (x - e[0]) / e[2], ez = (z - e[1]) / e[3]; if (ex * ex + ez * ez < 1) return true; }
                foreach (double[] g in br) if (ValeRelief.PolyDist(g, x, z) < bw / 2) return true;
                return false;
            };
        }
    }
}
