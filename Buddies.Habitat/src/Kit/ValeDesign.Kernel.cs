/*
 * Builds the finished ValeLayout for each deed and supplies the deterministic arithmetic the world
 * builders share. Of sends the authored deed names to fixed layout builders and anything else to
 * Themed. Themed cleans the hex seed, tries a frontier composition and otherwise picks a roomy
 * builder by theme. Every route that returns a layout ends in Finish, which rounds coordinates,
 * colours and ground records to a fixed grid and rebuilds the layout through JSON. CircuitCity
 * composes one themed layout on the Comp from ThemeStart, and the kernel (Dir, TurnOf, FaceDeg,
 * DSin, GroundY) draws directions from the 72-entry DX/DZ tables and a polynomial sine, which
 * MeadowPoints and GrassLift build on.
 */
using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Habitat.Kit
{
    /// The authored worlds: three hand-set layouts (Vale, Pocket Crater, Long Walk), the
    /// themed worlds, and the deterministic kernel both are built with.
    public static partial class ValeDesign
    {
        /// <summary>
        /// Composes the digital layout in a fixed order. It fixes the Heart and pool positions,
        /// lays the paired streets and spokes, and reserves their ground with Keep calls. It then
        /// places props by key and index, shapes the relief between LandBegin and LandEnd, and ends
        /// with lawns, scatter, slots and views.
        /// </summary>
        private static Comp CircuitCity(string seed)
        {
            var home = ThemeStart(seed, "digital", "THE DIGITAL VALE", 100, 72, -26, "rect", 0.06, 0, 0, 0.36);
            var E = home.E;
            var X = home.Mx;
            E.Grass.Coverage = 0.42; E.Grass.BladeH = 0.9;
            // Finish walks TextRiver.Path whenever Env is set, so the disabled river still gets a
            // list, here an empty one.
            E.TextRiver.On = false; E.TextRiver.Path = new List<double[]>();

            // The Heart sits on the centre line (x1 = 0) near z = -42, nudged by home.J with a
            // jitter scale of 1.0.
            double z1 = -42.0 + home.J("hrt", 0, 1.0);
            double x1 = 0;
            double x2 = 25 + home.J("av", 0, 2.0), z2 = -56.5;
            double z3 = -26, z4 = -9;
            // Only the pool's x is multiplied by X, so the sign of X decides which side of the
            // avenue x2 it lies on; the street coordinates below are symmetric about x = 0.
            double poolX = X * (x2 + 12 + home.J("pnd", 0, 1.5));
            double poolZ = -40 + home.J("pnd", 1, 2.0);
            double poolR = 6.0;

            home.DesignHeart(x1, z1, 7.4);
            home.DesignWater(poolX, poolZ, poolR);
            home.Keep(0, -26, 3.5, 1);

            // The street network: paired straights, one either side of each line.
            var paths = E.Circuit.Paths;
            // Pair and the spoke loop only append, so the list is cleared first; anything already
            // in it would otherwise stay in the network and be kept as well.
            paths.Clear();
            // Each street becomes two copies offset 0.6 to either side, so the lines run 1.2
            // apart. A segment whose ends share x (within 1e-9) is shifted in x, any other in z.
            // For example, Pair(0, -42, 0, 9.5) adds runs at x = -0.6 and x = 0.6.
            void Pair(double x0, double z0, double xx1, double zz1)
            {
                bool vert = Math.Abs(xx1 - x0) < 1e-9;
                for (int s = -1; s <= 1; s += 2)
                {
                    double off = 0.6 * s;
                    paths.Add(vert ? Line(x0 + off, z0, xx1 + off, zz1) : Line(x0, z0 + off, xx1, zz1 + off));
                }
            }
            // This run goes from the Heart to z 9.5. The horizontals span x ±48.5 at z1, z3, z4
            // and z2, and the avenues at ±x2 run from z2 to 9.5.
            Pair(0, z1, 0, 9.5);
            Pair(-48.5, z1, 48.5, z1);
            Pair(-x2, z2, -x2, 9.5);
            Pair(x2, z2, x2, 9.5);
            Pair(-48.5, z3, 48.5, z3);
            Pair(-48.5, z4, 48.5, z4);
            Pair(-48.5, z2, 48.5, z2);
            // Four diagonal spokes out from the Heart's lawn.
            for (int q = 0; q < 4; q++)
            {
                // Bit 0 of q picks the x sign and bit 1 the z sign, so q = 0..3 visits (-,-),
                // (+,-), (-,+) and (+,+) once each.
                double qx = ((q & 1) == 0) ? -1 : 1, qz = ((q & 2) == 0) ? -1 : 1;
                // Each spoke starts LawnR out on both axes from the Heart and ends 15 out, leaving
                // the Heart's centre unpaved.
                paths.Add(Line(x1 + qx * LawnR, z1 + qz * LawnR, x1 + qx * 15, z1 + qz * 15));
            }

            E.Circuit.On = true; E.Circuit.Density = 1.2;
            // Every line is kept only after the whole network is built, so the spokes are included
            // too.
            foreach (var p in paths) home.KeepPath(p, 0.9, 1);
            home.Keep(x1, z1, 13, 1);
            // Junction centres are held unmirrored; their x is multiplied by X at each use, in the
            // Keep, node and relief calls below.
            double[][] junctions = {
                new[] {-x2 * 0.5, -17.5}, new[] {x2 * 0.5, -17.5}, new[] {-x2 - 11.5, -17.5},
                new[] {-x2 * 0.5, -0.5}, new[] {x2 * 0.5, -0.5}, new[] {-x2 - 11.5, -0.5}, new[] {x2 + 11.5, -0.5}};
            foreach (var j in junctions) home.Keep(X * j[0], j[1], LawnR, 1);
             for (int c = 0; c < 4; c++)            // the shell beacons, two per arm
            {
                // With z1 near -42, the four beacon pairs sit at about z -28, -17, -6 and 5, 3.4
                // either side of the centre line.
                double cz2 = z1 + 14 + c * 11.0;
                // The index c * 2 + (s + 1) / 2 numbers the eight beacons 0..7 without repeats;
                // for example, c = 1 and s = 1 give 3.
                for (int s = -1; s <= 1; s += 2)
                    home.Put(P("beacon").Sz(ClimbTop, 3.6).Br(0.95, 1.15),
                        s * 3.4, cz2, "lamp", c * 2 + (s + 1) / 2, 0);
            }

            // Interchange trees: a 3x3 block of alternating tall and medium trees at each site.
            var tall = P("datatree").Sz(3, 3.8).Ht(1.3, 1.75).Wd(0.95, 1.2).Tint(0.51, 0.04, LawnH, 0.3).Br(0.6, 0.9).Ft(0.75);
            var med = P("cybertree").Sz(2.8, 3.4).Ht(1.15, 1.45).Tint(0.5, 0.04, 0.4, 0.3).Br(0.55, MeadowStep).Ft(0.8);
            // There are five interchange sites, with x multiplied by X when used.
            double[][] trees = {
                new[] {-x2 * 0.5, -49.5}, new[] {-x2 - 11.5, -49.5}, new[] {-x2 - 11.5, -34},
                new[] {x2 * 0.5, -49.5}, new[] {x2 + 11.5, -17.5}};
            for (int t = 0; t < trees.Length; t++)
            {
                double cx = X * trees[t][0], cz2 = trees[t][1];
                for (int i = -1; i <= 1; i++)
                    for (int j = -1; j <= 1; j++)
                    {
                        // ii maps the 3x3 offsets to 0..8. (i + j) % 2 == 0 holds at the four
                        // corners and the centre, so each block gets five tall and four medium
                        // trees.
                        int ii = (i + 1) * 3 + j + 1;
                        // Trees step 4.6 in x and 3.8 in z, and each is nudged by home.J under
                        // keys that include the block number, so blocks get different nudges.
                        home.Put(((i + j) % 2 == 0) ? tall : med,
                            cx + i * 4.6 + home.J("dt" + t, ii, 0.4),
                            cz2 + j * 3.8 + home.J("du" + t, ii, 0.4),
                            "blk" + t, ii, -1);
                    }
            }

            // The platform ring round the Heart, and a ring of data nodes outside it.
            var platform = P("platform").Sz(2.6, ClimbTop).Ht(0.8, 1).Tint(0.52, 0, 0.2, 0.05).Br(0.6, 0.8).Ft(0.55);
            home.Circle(platform, x1, z1, 9.5, 12, 0, "plz", 0.2, -1, 0, false, true);
            var node = P("datanode").Sz(2.6, 3.4).Tint(0.5, 0.04, 0.3, 0).Br(MeadowStep, 1.2).Ft(1.2);
            // Both rings centre on the Heart; the node ring at radius 12.2 lies outside the
            // platform ring at 9.5.
            home.Circle(node, x1, z1, 12.2, 8, 0.0625, "plzn", 0.3, -1, 0, false, true);

            // Four data nodes round every junction.
            for (int j = 0; j < junctions.Length; j++)
                for (int n = 0; n < 4; n++)
                {
                    // Turns 0.125, 0.375, 0.625 and 0.875 go through Dir, and each node is placed
                    // 6.6 along the returned unit direction.
                    Dir(0.125 + n * 0.25, out double dx, out double dz);
                    double lx = X * junctions[j][0], lz = junctions[j][1];
                    home.Put(node, lx + dx * 6.6, lz + dz * 6.6, "pn" + j, n, -1);
                }

            // The pool corners: four pillars on the diagonals of its halo.
            double haloR = poolR + 3.6;
            for (int q = 0; q < 4; q++)
            {
                double qx = ((q & 1) == 0) ? -1 : 1, qz = ((q & 2) == 0) ? -1 : 1;
                // With poolR 6 the halo radius is 9.6, so each pillar sits 10.8 out on both axes
                // from the pool centre.
                home.Put(P("pillar").Sz(2.6, 2.6).Ht(1.3, 1.3).Tint(0.52, 0, 0.2, 0).Br(0.7, 0.7), poolX + qx * (haloR + 1.2), poolZ + qz * (haloR + 1.2), "pcorner", q, 45, null, true);
            }
            // A square frame of low platforms round the pool, five to a side.
            for (int side = 0; side < 4; side++)
                for (int i = -2; i <= 2; i++)
                {
                    // Sides 0 and 1 are the x = -haloR and x = +haloR edges; sides 2 and 3 are the
                    // z edges. i steps along an edge by 0.42 haloR, reaching ±0.84 haloR, so no
                    // two sides share a corner platform. For example, side 2 with i = -1 gives an
                    // offset of (-4.032, -9.6).
                    double sx = side < 2 ? (side == 0 ? -haloR : haloR) : i * haloR * 0.42;
                    double sz = side < 2 ? i * haloR * 0.42 : (side == 2 ? -haloR : haloR);
                    // side * 5 + i + 2 numbers the twenty frame platforms 0..19.
                    home.Put(P("platform").Sz(1.9, 1.9)
                        .Ht(0.6, 0.6).Tint(0.52, 0, 0.25, 0).Br(0.75, 0.75),
                        poolX + sx, poolZ + sz, "pframe", side * 5 + i + 2, 0, null, true);
                }

            // The relief: kept clearings, the pool basin, two hills and the stream into the pool.
            var L = home.LandBegin(ValeThemes.LandOf("digital"));
            // All clearings, bumps, hills, the pond and the stream are registered before the four
            // Draw calls, and LandEnd follows the last of them.
            KeepFront(L, home.W, 9);
            L.KeepDisc(x1, z1, 13.0, 5);
            foreach (var j in junctions) L.KeepDisc(X * j[0], j[1], 7.5, 13);
            L.Bump(poolX, poolZ, 16, -1.1, 1);
            // The terrace and both hills take an x scaled by X, and their 0 or 0.5 argument flips
            // with the sign of X.
            L.Terrace(X * (-x2 - 11.5), -34, 8, 1.5, (X > 0) ? 0 : 0.5);
            L.Hill(X * (x2 + 18.5), -58.5, 5.0, 8.0, (X > 0) ? 0.5 : 0, 0.5, "spring");
            L.Hill(X * -43, -55, 5.0, 8.0, (X > 0) ? 0 : 0.5, 0.5, "mound");
            L.MainPond(poolX, poolZ, poolR, 2.0, 0.6, 1.0, 0, 0);
            // The bed runs along z -55.8 from x2 + 16 to x2 + 12 (times X), turns to z -49, and
            // ends at poolZ - 0.8 poolR. That endpoint is 4.8 from the centre, inside the 6-radius
            // water.
            var stream = Line(X * (x2 + 16), -55.8, X * (x2 + 12), -55.8, X * (x2 + 12), -49, poolX, poolZ - poolR * 0.8);
            L.Stream(stream, 2.8, 1.45, 0.2, X * (x2 + 12), -52, 0);
            L.DrawRelief();
            L.DrawGiants();
            L.DrawSurreal();
            L.DrawMinis();
            home.LandEnd();

            // The city skyline beyond the north wall: towers, with a beacon every third slot.
            for (int s = 0; s < 10; s++)
            {
                // Slot s sits near x = -45 + 10s, so the ten slots span -45..45. The skyline is
                // not multiplied by X.
                double sx = -45 + s * 10 + home.J("sky", s, 1.5);
                double sz = -59.5 + home.J("skz", s, 0.6);
                // s % 3 == 1 picks slots 1, 4 and 7 for beacons; the other seven slots are towers.
                if (s % 3 == 1)
                    home.Put(P("beacon").Sz(5, 6.2).Br(0.9, 1.2), sx, sz, "bcn", s, -1);
                else
                    home.Put(P("tower").Sz(3.6, 4.6).Ht(2.2, 3.4).Wd(0.95, 1.15).Tint(0.52, 0, 0.22, 0.1).Br(LawnH, 0.75).Ft(0.8), sx, sz, "twr", s, -1);
            }
            home.E.Sky.City = true;

            // Lawns at the junctions.
            home.Meadow(X * -x2 * 0.5, -17.5, 7.5, 1.6);
            home.Meadow(X * x2 * 0.5, -17.5, 7.5, 1.6);
            home.Meadow(X * (-x2 - 11.5), -17.5, 7, 1.5);
            home.Meadow(X * -x2 * 0.5, -0.5, 7, 1.5);
            home.Meadow(X * x2 * 0.5, -0.5, 7, 1.5);
            home.Meadow(X * (x2 + 11.5), -0.5, ValeDesign.LawnR, 1.5);
            // Scattered furnishing: shrooms, ferns and reeds; moss and pebbles; data nodes.
            var high = P("wireshroom").Sz(1.8, 3).Br(0.8, 1.2).Ft(1.3);
            // The weight array has one entry per prop, in the same order as the props.
            home.Scatter(new[] { high,
                P("fern").Sz(1.4, 2.2).Tint(0.5, 0.04, 0.35, 0.2).Br(0.65, 1f),
                P("reed").Sz(1.4, 2.2).Tint(0.5, 0.04, 0.4, 0.2).Br(0.8, 1.15) }, new[] { 1.4, 1.0, 0.6 }, home.Pad(), 46, "wire", 12);
            home.Scatter(new[] {
                P("mosspatch").Sz(2.4, 3.6).Tint(0.51, 0.02, 0.35, 0.15).Br(0.5, 0.8),
                P("pebbles").Sz(1.4, 2.4).Tint(0.58, 0, 0.12, 0.06).Br(0.4, 0.6) }, new[] { 1.4, 1.0 }, home.Pad(), 26, "floor", 12);
            home.Scatter(node, home.Pad(), 18, "nodes", 12);

            // All three slots sit on junction centres from the list above, mirrored by X like
            // them.
            home.Slot("shelter", X * (-x2 - 11.5), -0.5);
            home.Slot("path", X * x2 * 0.5, -17.5);
            home.Slot("path", X * -x2 * 0.5, -0.5);
            home.View("home", X * 0.3, 0.98, 62, 0, 1.5, -33, true);
            // The heart and pool views look at a point 1.0 above home.GroundAt. The pool view
            // samples the ground 9 units short of the pool centre in z.
            home.View("the heart",  X * 0.5, 0.9, 26, x1, 1.0 + home.GroundAt(x1, z1), z1, false);
            home.View("the pool",   X * -0.35, 0.95, 26, poolX, 1.0 + home.GroundAt(poolX, poolZ - 9), poolZ, false);
            home.View("the skyline", 0, 1.2, 46, 0, 4, -50, false);
            return home;
        }

        // ----- the deeds ----------------------------------------------------

        public static bool IsAuthored(string deed) { return deed == "vale" || deed == "small" || deed == "grand"; }

        /// The seed an authored deed is built from, else null.
        public static string AuthoredSeed(string deed)
        {
            // "close" shares the small deed's seed.
            switch (deed)
            {
                case "vale": return SeedVale;
                case "small": case "close": return SeedSmall;
                case "grand": return SeedGrand;
                default: return null;
            }
        }

        /// <summary>
        /// Returns null for a deed with no authored layout. Every call runs its builder afresh and
        /// finishes the result.
        /// </summary>
        public static ValeLayout Authored(string deed)
        {
            switch (deed)
            {
                case "vale": return Finish(HomeMeadow());
                case "small": case "close": return Finish(PocketCrater());
                case "grand": return Finish(LongWalk());
                default: return null;
            }
        }

        /// The themed deed: the same world under a theme's dressing.
        public static ValeLayout Themed(string worldSeedHex, string theme)
        {
            string cs = ValeLayoutJson.CleanSeed(worldSeedHex);
            // A frontier theme gets its own composition first; when FrontierComp returns null,
            // control drops to the theme switch.
            if (IsFrontier(theme)) { Comp fw = FrontierComp(cs, theme); if (fw != null) return Finish(fw); }
            // Unrecognised theme names become "abyssal", which the default branch builds with
            // RoomyTrench.
            string th = ValeThemes.IsTheme(theme) ? theme : "abyssal";
            switch (th)
            {
                case "crystal": return Finish(RoomyGeode(cs));
                case "volcanic": return Finish(RoomyMagma(cs));
                case "digital": return Finish(RoomySectors(cs));
                default: return Finish(RoomyTrench(cs));
            }
        }

        /// <summary>
        /// Only the names IsAuthored accepts take the authored route. Any other string is treated
        /// as a theme for the given seed.
        /// </summary>
        public static ValeLayout Of(string deed, string worldSeedHex)
        {
            return IsAuthored(deed) ? Authored(deed) : Themed(worldSeedHex, deed);
        }

        /// Values are rounded to cross-runtime-stable precision before anything is used.
        private static double R3(double v) { return Math.Round(v * 1000.0) / 1000.0; }
        /// <summary>
        /// R1 rounds to tenths and is used only for the facing Ry; for example, 37.46 becomes 37.5.
        /// </summary>
        private static double R1(double v) { return Math.Round(v * 10.0) / 10.0; }

        /// <summary>
        /// Rounds the layout in place, then serialises and reparses it. The caller therefore
        /// receives the layout as read back from its own JSON, and the parse message is discarded.
        /// </summary>
        private static ValeLayout Finish(Comp c)
        {
            var L = c.L;
            foreach (var p in L.Placed)
            {
                p.X = R3(p.X); p.Z = R3(p.Z);
                if (p.Y != null) p.Y = R3(p.Y.Value);
                p.S = R3(p.S); p.H = R3(p.H); p.W = R3(p.W);
                p.Ry = R1(p.Ry);
                p.Tx = R3(p.Tx); p.Tz = R3(p.Tz);
                // A hue that rounds to 1.0 or more is stored as 0.0, so 0.9996 ends as 0.0 and
                // every stored hue stays below 1.
                if (p.Hue != null) p.Hue = R3(p.Hue.Value) >= 1.0 ? 0.0 : R3(p.Hue.Value);
                p.Sat = R3(p.Sat); p.Bright = R3(p.Bright);
            }
            // Heart and Pond are rebuilt as new arrays, so only their first two and three values
            // survive.
            if (L.Heart != null) L.Heart = new[] { R3(L.Heart[0]), R3(L.Heart[1]) };
            if (L.Pond != null) L.Pond = new[] { R3(L.Pond[0]), R3(L.Pond[1]), R3(L.Pond[2]) };
            for (int i = 0; i < L.Meadows.Count; i++)
            {
                var m = L.Meadows[i];
                // Each meadow needs at least four values; anything past the fourth is dropped.
                L.Meadows[i] = new[] { R3(m[0]), R3(m[1]), R3(m[2]), R3(m[3]) };
            }
            foreach (var s in L.Slots) { s.X = R3(s.X); s.Z = R3(s.Z); }

            // Paths and ground records snap to the same 0.001 grid as the placements.
            if (L.Env != null)
            {
                // Path points are rounded in place, and only their first two coordinates are
                // touched.
                foreach (var q in L.Env.TextRiver.Path) { q[0] = R3(q[0]); q[1] = R3(q[1]); }
                foreach (var path in L.Env.Circuit.Paths)
                    foreach (var q in path) { q[0] = R3(q[0]); q[1] = R3(q[1]); }
            }
            if (L.Ground != null)
            {
                var G = L.Ground;
                G.Base = R3(G.Base);
                foreach (var mo in G.Bumps) for (int i = 0; i < mo.Length; i++) mo[i] = R3(mo[i]);
                foreach (var bs in G.Basins) for (int i = 0; i < bs.Length; i++) bs[i] = R3(bs[i]);
                foreach (var ch in G.Channels)
                {
                    for (int i = 0; i < ch.Pts.Length; i++) ch.Pts[i] = R3(ch.Pts[i]);
                    ch.W = R3(ch.W); ch.Depth = R3(ch.Depth); ch.FordRise = R3(ch.FordRise);
                }
                foreach (var g in G.Giants)
                {
                    for (int i = 0; i < g.Length; i++) g[i] = R3(g[i]);
                    // The clamp runs after rounding, so a facing of 3.1416 rounds to 3.142 and is
                    // clamped to 3.141. Each giant needs at least nine values.
                    g[8] = Math.Max(-3.141, Math.Min(3.141, g[8]));    // the facing stays inside (-pi, pi)
                }
            }

            return ValeLayoutJson.Parse(ValeLayoutJson.ToJson(L), out string _);
        }

        // ----- the deterministic float kernel --------------------------------

        internal static double KitR(string k) { return k == null || !KitSize.TryGetValue(k, out var d) ? 0.3 : d[0]; }
        /// <summary>
        /// A null or missing kit key falls back to 0.3 for KitR and 1.0 for KitTop; otherwise they
        /// read KitSize entries at [0] and [1].
        /// </summary>
        internal static double KitTop(string k) { return k == null || !KitSize.TryGetValue(k, out var d) ? 1.0 : d[1]; }
        /// <summary>
        /// Ranks a kit key into bands 0 to 4. Rocks, platforms and crystal clusters move from 3 to
        /// 4 only when top exceeds ClimbTop, and any unlisted key gets 4.
        /// </summary>
        internal static int Bulk(string k, double top)
        {
            switch (k)
            {
                case "mosspatch": case "pebbles": case "footpath": case "stream": return 0;
                case "flower": case "grasswedge": case "succulent": case "shroom": case "wireshroom": case "datanode": return 1;
                case "fern": case "bush": case "reed": return 2;
                case "rock": case "rock2": case "platform": case "crystalcluster": return top > ClimbTop ? 4 : 3;  // circleable, else climbable
                default: return 4;
            }
        }

        /// <summary>
        /// Turns a turn fraction into a direction by interpolating between neighbouring DX/DZ
        /// entries, then rescales it to unit length.
        /// </summary>
        internal static void Dir(double turn, out double dx, out double dz)
        {
            // The fraction part of turn is scaled onto 72 steps: turn 1.3 gives h = 21.6, so i =
            // 21 and f = 0.6, while turn 0.125 gives exactly entry 9.
            double h = (turn - Math.Floor(turn)) * 72.0;
            // A fraction part that rounds up to 1 could make h reach 72, so i is held at 71.
            int i = (int)Math.Floor(h); if (i >= 72) i = 71;
            // j wraps entry 71 to entry 0, so turns near 1 blend back towards turn 0.
            double f = h - i; int j = (i + 1) % 72;
            dx = DX[i] + (DX[j] - DX[i]) * f; dz = DZ[i] + (DZ[j] - DZ[i]) * f;
            double l = Math.Sqrt(dx * dx + dz * dz);
            // A near-zero blend falls back to (1, 0), so the caller always gets a unit vector.
            if (l > 1e-12) { dx /= l; dz /= l; } else { dx = 1; dz = 0; }
        }

        /// <summary>
        /// Returns the winning index times 5, so results run 0..355 in steps of 5. The dot product
        /// pairs dx with DZ and dz with DX, unlike TurnOf. A zero vector scores 0 everywhere and
        /// returns 0, and ties keep the lowest index.
        /// </summary>
        internal static double FaceDeg(double dx, double dz)
        {
            int best = 0; double bd = -2;
            for (int i = 0; i < 72; i++) { double d = DZ[i] * dx + DX[i] * dz; if (d > bd) { bd = d; best = i; } }
            return best * 5.0;
        }

        /// <summary>
        /// Snaps a direction to the table entry with the largest dot product and returns its index
        /// over 72, giving values 0 to 71/72. A near-zero vector returns 0.
        /// </summary>
        internal static double TurnOf(double dx, double dz)
        {
            int best = 0; double bd = -2; double l = Math.Sqrt(dx * dx + dz * dz);
            if (l < 1e-12) return 0; dx /= l; dz /= l;
            for (int i = 0; i < 72; i++) { double d = DX[i] * dx + DZ[i] * dz; if (d > bd) { bd = d; best = i; } }
            return best / 72.0;
        }

        /// <summary>
        /// Computes a sine using only arithmetic and Floor, without Math.Sin.
        /// </summary>
        internal static double DSin(double x)
        {
            const double T = Math.PI * 2.0;
            // Shifts x by whole multiples of 2π into [-π, π).
            x -= T * Math.Floor((x + Math.PI) / T);
            // Reflecting about ±π/2 keeps the sine value unchanged and leaves x in [-π/2, π/2],
            // where the polynomial is used.
            if (x > Math.PI / 2.0) x = Math.PI - x;
            else if (x < -Math.PI / 2.0) x = -Math.PI - x;
            double z = x * x;
            // This is an odd polynomial evaluated Horner-style in z = x².
            return x * (1 + z * (-0.16666666666666666 + z * (0.008333333333333333 + z * (-0.0001984126984126984 + z * (2.7557319223985893e-06 + z * -2.505210838544172e-08)))));
        }

        /// <summary>
        /// Two DSin waves with weights 0.55 and 0.45 are scaled by W.Rough and W.Height and by a
        /// ramp over z.
        /// </summary>
        internal static double GroundY(string seed, ValeWorld W, double x, double z)
        {
            // The seed sets the wave phases, scaled by 9 and 7.
            double gx = ValeMath.H01(seed + ":gx") * 9, gz = ValeMath.H01(seed + ":gz") * 7;
            // The ramp is 0 at and beyond z = Cz + D/2.6 and reaches 1 five units the other way.
            // For example, Cz = -26 and D = 72 give 0 at z ≈ 1.69 and 1 at z ≈ -3.31.
            return (DSin(x * 0.35 + gx) * 0.55 + DSin(z * 0.5 + x * 0.18 + gz) * 0.45) * W.Rough
                * Math.Min(1, Math.Max(0, (-z + W.Cz + W.D / 2.6) / 5)) * W.Height;
        }

        /// <summary>
        /// Returns the largest height difference between GroundY at the centre and 24 points around
        /// it. Flat ground returns 0.
        /// </summary>
        public static double Unlevel(string seed, ValeWorld W, double x, double z, double r)
        {
            double a = GroundY(seed, W, x, z); double b = 0;
            for (int ring = 1; ring <= 2; ring++)
            {
                // Ring 1 has 8 points at r/2 and ring 2 has 16 points at r.
                int nn = ring * 8; double rr = r * ring / 2.0;
                for (int i = 0; i < nn; i++) { Dir(i / (double)nn, out double dx, out double dz); b = Math.Max(b, Math.Abs(GroundY(seed, W, x + dx * rr, z + dz * rr) - a)); }
            }
            return b;
        }

        /// <summary>
        /// Appends jittered grid points for each meadow to gx/gz and stops once gx holds GrassCap
        /// entries, counting any points already in the list. Null or empty meadows, or no Env, add
        /// nothing.
        /// </summary>
        public static void MeadowPoints(ValeLayout L, ValeWorld W, List<double> gx, List<double> gz)
        {
            if (L == null || L.Meadows == null || L.Meadows.Count == 0 || L.Env == null) return;
            var ter = L.Env.Terrain;
            // A null seed hashes as the empty string.
            var S = new ValeGen.Seq(L.Seed ?? "");
            for (int mi = 0; mi < L.Meadows.Count && gx.Count < GrassCap; mi++)
            {
                var m = L.Meadows[mi];
                if (m == null || m.Length < 4) continue;
                double mx = m[0], mz = m[1], r = m[2];
                // The grid spans ±cells steps; for example, a radius of 2.5 steps gives cells = 3,
                // a 7 by 7 grid.
                int cells = (int)Math.Ceiling(r / MeadowStep);
                for (int i = -cells; i <= cells && gx.Count < GrassCap; i++)
                    for (int j = -cells; j <= cells && gx.Count < GrassCap; j++)
                    {
                        // c gives each (meadow, i, j) its own hash inputs. Offsets of 2048 and
                        // base 4099 keep i and j apart while |i| and |j| stay within 2048.
                        int c = (mi * 4099 + i + 2048) * 4099 + j + 2048;
                        // Each point is moved at most 0.45 of a step from its cell centre.
                        double x = mx + (i + (S.M("mw", "x", c) - 0.5) * 0.9) * MeadowStep;
                        double z = mz + (j + (S.M("mw", "z", c) - 0.5) * 0.9) * MeadowStep;
                        double d = Math.Sqrt((x - mx) * (x - mx) + (z - mz) * (z - mz));
                        if (d > r) continue;
                        // Every point within 0.7 r is kept, then the keep chance falls linearly to
                        // 0 at the rim; for example, at d = 0.85 r, keep is 0.5.
                        double keep = d < r * 0.7 ? 1 : 1 - (d - r * 0.7) / (r * 0.3);
                        if (S.M("mw", "e", c) > keep) continue;
                        // This strip is |x| < 1.4 for z above -2.6.
                        if (Math.Abs(x) < 1.4 && z > -2.6) continue;              // path centrelines stay bare
                        if (!ValeMath.InFoot(ter, W, x, z, 1.0)) continue;       // inside the terrain footprint
                        if (L.Heart != null && L.Heart.Length >= 2)                 // Heart platform footprint
                        {
                            double hx = x - L.Heart[0], hz = z - L.Heart[1];
                            if (hx * hx + hz * hz < LawnR * LawnR) continue;
                        }
                        if (L.Pond != null && L.Pond.Length >= 3)                   // pond water disc + banks
                        {
                            double cx = L.Pond[0] - x, cz = L.Pond[1] - z;
                            // The pond rejects points within its radius plus 0.5.
                            if ((cx * cx + cz * cz) < (L.Pond[2] + 0.5) * (L.Pond[2] + 0.5)) continue;
                        }
                        if (OverlapsEarlier(L, mi, x, z)) continue;               // no doubled tufts
                        gx.Add(x); gz.Add(z);
                    }
            }
        }

        /// <summary>
        /// True when the point lies within 0.7 of the radius (0.49 = 0.7²) of any earlier meadow,
        /// so overlapping meadows don't seed the same core twice.
        /// </summary>
        private static bool OverlapsEarlier(ValeLayout L, int mi, double x, double z)
        {
            for (int p = 0; p < mi; p++)
            {
                var o = L.Meadows[p];
                if (o == null || o.Length < 4) continue;
                double dx = x - o[0], dz = z - o[1];
                if (dx * dx + dz * dz < o[2] * o[2] * 0.49) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the grass height factor at a point, starting from 1; a null layout returns 1.
        /// </summary>
        public static double GrassLift(ValeLayout L, double x, double z)
        {
            if (L == null) return 1;
            double k = 1;
            if (L.Meadows != null)
                for (int i = 0; i < L.Meadows.Count; i++)
                {
                    var m = L.Meadows[i];
                    if (m == null || m.Length < 4) continue;
                    double dx = x - m[0], dz = z - m[1];
                    double d = Math.Sqrt(dx * dx + dz * dz), r = m[2];
                    if (d >= r) continue;
                    // kk is 1 inside 0.7 r and eases to 0 at the rim. For example, with m[3] = 1.6
                    // at d = 0.85 r, kk = 0.5 and l = 1.3.
                    double kk = d < r * 0.7 ? 1 : Smooth(1 - (d - r * 0.7) / (r * 0.3));
                    double l = 1 + (m[3] - 1) * kk;
                    // Among overlapping meadows, the factor farthest from 1 wins, whether it
                    // raises or lowers the grass.
                    if (Math.Abs(l - 1) > Math.Abs(k - 1)) k = l;
                }
            if (L.Heart != null && L.Heart.Length >= 2)
            {
                double dx = x - L.Heart[0], dz = z - L.Heart[1];
                double d = Math.Sqrt(dx * dx + dz * dz);
                if (d < ValeDesign.LawnR+3f)
                {
                    // Inside LawnR the cap is LawnH; it then rises smoothly to LawnH + 0.55 at
                    // LawnR + 3.
                    double h = d <= ValeDesign.LawnR  ? ValeDesign.LawnH : ValeDesign.LawnH + 0.55 * Smooth((d - ValeDesign.LawnR) / 3.0);
                    if (h < k) k = h;    // the platform of uncut lawn, raked to a skirt, only ever lowers the cap
                }
            }
            return k;
        }

        /// Grass width grows with the lift factor at a quarter of its rate.
        public static double GrassWiden(double f) { return 1.0 + (f - 1.0) * 0.25; }
        /// <summary>
        /// Clamps t to 0..1, then applies 3t² - 2t³; for example, 0.25 gives 0.15625 and 0.5 gives
        /// 0.5.
        /// </summary>
        private static double Smooth(double t) { t = t < 0 ? 0 : (t > 1 ? 1 : t); return t * t * (3 - 2 * t); }

        // ----- design-pass helpers ------------------------------------------

        private static Pc P(string k) { return new Pc(k); }

        /// <summary>
        /// Sums the Comp.Dist lengths of consecutive points; fewer than two points give 0.
        /// </summary>
        internal static double Len(List<double[]> p) { double L = 0; for (int i = 0; i + 1 < p.Count; i++) L += Comp.Dist(p[i][0], p[i][1], p[i + 1][0], p[i + 1][1]); return L; }
        /// <summary>
        /// Walks the segments, subtracting each length from s until s falls inside one. It then
        /// returns the point there and the segment's unit normal, (-dz, dx) / d. The list needs at
        /// least one point.
        /// </summary>
        internal static void At(List<double[]> p, double s, out double x, out double z, out double nx, out double nz)
        {
            // One point, or a zero-length segment, leaves the normal at (0, 1).
            x = p[0][0]; z = p[0][1]; nx = 0; nz = 1;
            if (p.Count < 2) return;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                double d = Comp.Dist(p[i][0], p[i][1], p[i + 1][0], p[i + 1][1]);
                // The last segment takes any s past the end, and f then clamps to 1, so the end
                // point is returned.
                if (s <= d || i + 2 == p.Count)
                {
                    // Negative s clamps to the segment start.
                    double f = d > 1e-12 ? Math.Max(0, Math.Min(1, s / d)) : 0;
                    x = p[i][0] + (p[i + 1][0] - p[i][0]) * f; z = p[i][1] + (p[i + 1][1] - p[i][1]) * f;
                    if (d > 1e-12) { nx = -(p[i + 1][1] - p[i][1]) / d; nz = (p[i + 1][0] - p[i][0]) / d; }
                    return;
                }
                s -= d;
            }
        }

        /// <summary>
        /// Pairs the values into points (a trailing odd value is ignored), applies three Chaikin
        /// passes, and resamples to about one point per step.
        /// </summary>
        internal static List<double[]> Smooth(double step, params double[] xz)
        {
            var c0 = new List<double[]>();
            for (int i = 0; i + 1 < xz.Length; i += 2) c0.Add(new[] { xz[i], xz[i + 1] });
            var c = c0; for (int k = 0; k < 3; k++) c = ValeGen.Chaikin(c);
            double L = Len(c);
            // For example, a smoothed length of 10 at step 0.8 gives 12.5, which Math.Round takes
            // to 12; any length gives n of at least 1.
            int n = Math.Max(1, (int)Math.Round(L / step));
            return ValeGen.Resample(c, n);
        }

        /// <summary>
        /// Pairs the flat values into [x, z] points, dropping a trailing odd value.
        /// </summary>
        internal static List<double[]> Line(params double[] xz)
        {
            var p = new List<double[]>();
            for (int i = 0; i + 1 < xz.Length; i += 2) p.Add(new[] { xz[i], xz[i + 1] });
            return p;
        }

        /// <summary>
        /// Returns the fraction part in [0, 1). If rounding makes it come out as 1, it returns 0
        /// instead.
        /// </summary>
        private static double Wrap(double h) { double r = h - Math.Floor(h); return r >= 1 ? 0 : r; }
        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        // ----- the cycle environments ---------------------------------------

        internal static ValeEnv HomeEnv(double w, double d, double cz, string shape, double cornerR, double height, double rough, string ground)
        {
            // Builds a fixed environment in which only the terrain comes from the arguments. The
            // "day" cycle repeats the base sky and light values, so selecting day reproduces the
            // starting look.
            var E = new ValeEnv();
            E.Glow = 0.35;
            E.TodT = 1.0;
            E.Sky = HomeSky("#7fb0d4", "#a8cbe4", "#d8ecf2", 1.0, 7, 0.2, 200, 0.15, 1.0f);
            E.Sky.City = false;
            // Atmos is set after HomeSky returns, so it applies to the base sky only, not to the
            // cycle skies.
            E.Sky.Atmos = new AtmosEnv { Stars = 2.5, Planets = 6, CodeRain = 0 };
            E.Terrain = new TerrainEnv { W = w, D = d, Cz = cz, Shape = shape, CornerR = cornerR, Roughness = rough, Height = height, Ground = ground, Material = "lambert", Edge = "slab" };
            E.Field = new FieldEnv { Style = "energy", CornerR = 0, Height = 6, Color = "#58a8fe", Opacity = 0.1, Pulse = 0, Grid = 0.3, Pad = new PadEnv { Color = "#1e2a33", Cap = true } };
            E.Light = new LightEnv { KeyColor = "#fff4e0", KeyI = 1.5f, AmbColor = "#bfd0e0", AmbI = MeadowStep, RimColor = "#bfe0ff", RimI = 0 };
            E.Circuit = new CircuitEnv { On = false, Density = 0.2, Color = "#516fe6", Speed = 0, Style = "traces" };
            E.TextRiver = new TextRiverEnv { On = false, Color = "#7fe8ff", Speed = 1.0, Width = 1.6 };
            E.Weather = new WeatherEnv { Mode = "sim", Wind = 0.25 };
            E.Cycles["night"] = new CycleLook { Sky = HomeSky("#000633", "#00010a", "#000485", 0.3, 19, 0.16, 500, 0.38, 0.4), Light = new LightEnv { KeyColor = "#9fb8dd", KeyI = MeadowStep, AmbColor = "#2a3c58", AmbI = 0.6, RimColor = "#4a6a95", RimI = 0 }, Glow = 1 };
            E.Cycles["golden"] = new CycleLook { Sky = HomeSky("#7a5f9e", "#c98d5e", "#f2d9a8", 1.0, 7, LawnH, 200, 0.35, 1.0f), Light = new LightEnv { KeyColor = "#ffd9a0", KeyI = 1.7, AmbColor = "#b08a68", AmbI = 0.7, RimColor = "#ffcf9a", RimI = 0 }, Glow = 0.55 };
            E.Cycles["day"] = new CycleLook { Sky = HomeSky("#7fb0d4", "#a8cbe4", "#d8ecf2", 1.0, 7, 0.2, 200, 0.15, 1.0f), Light = new LightEnv { KeyColor = "#fff4e0", KeyI = 1.5f, AmbColor = "#bfd0e0", AmbI = MeadowStep, RimColor = "#bfe0ff", RimI = 0 }, Glow = 0.35 };
            return E;
        }
        /// <summary>
        /// Every sky from this method uses the gradient pattern, the same nebula hues and softness,
        /// seed 0 and no twinkle. Only the colours, dome brightness, nebula count and density, and
        /// star count, brightness and size vary.
        /// </summary>
        private static SkyEnv HomeSky(string top, string mid, string horiz, double dome, int neb, double nebD, int stars, double starB, double starS)
        {
            return new SkyEnv
            {
                Top = top, Mid = mid, Horiz = horiz, DomeBright = dome, Pattern = "gradient",
                Neb = new NebEnv { Count = neb, Density = nebD, Softness = 0.55, HueA = 286, HueB = 196, HueC = 320, Seed = 0 },
                Stars = new StarsEnv { Count = stars, Brightness = starB, Size = starS, Twinkle = 0 }
            };
        }
        internal static ValeEnv ThemeEnv(ValeGen.Seq S, string theme, double w, double d, double cz, string shape, double cornerR, double height, double rough)
        {
            var spec = ValeThemes.Get(theme);
            var E = ValeGen.BuildEnv(S, spec);
            var T = E.Terrain;
            // Only these seven terrain fields are replaced; the rest of the environment stays as
            // BuildEnv built it from the theme.
            T.W = w; T.D = d; T.Cz = cz; T.Shape = shape; T.CornerR = cornerR; T.Height = height; T.Roughness = rough;
            return E;
        }
    }
}
