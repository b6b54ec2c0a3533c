/*
 * Builds two scene compositions from a seed string, one for a terraced crystal valley and one for
 * a volcanic crater valley, and returns each as a Comp. Both methods follow the same sequence:
 * ThemeStart creates c, heart and pond positions are offset by values from c.J and c.U, and keeps
 * are registered around a river path and the main features. Prop rings are placed before the
 * terrain is shaped. A land builder from c.LandBegin is then used for terrain until c.LandEnd
 * closes it, and scatters, meadows, named slots and hero views follow. Each c.J, c.U and Put call
 * carries its own string key and index.
 */
using System;

namespace Buddies.Habitat.Kit
{
    // The two deeper vale builds: the terraced Crystal Vale and the cratered Ember Vale.
    public static partial class ValeDesign
    {
        // ====================================================================== the Crystal Vale
        // Terraced valley around a heart clearing ringed by crystal stones. A stream runs
        // into the pond, two rings of spires, crystals and cliffs wall the terraces, and
        // groves, meadows and flowers fill the land.
        private static Comp FacetTerraces(string seed)
        {
            // The third number, -26.0, is the same z used below for the point (0, -26), which gets
            // a small keep and serves as the reference direction from the heart.
            var c = ThemeStart(seed, "crystal", "THE CRYSTAL VALE",
                               100.0, 72.0, -26.0, "hex", 0.0, 0.50, 0.60, 0.38);
            var env = c.E; double mx = c.Mx;
            env.Grass.Coverage = 0.44; env.Grass.BladeH = 0.95;

            // Heart and pond centres are fixed base points plus c.J offsets, with every x
            // multiplied by mx. The pond radius is 6.2 plus c.U times 0.6, so a c.U value of 0.5
            // gives pr = 6.5.
            double hx = mx * (0.0 + c.J("hrt", 0, 2.5));
            double hz = -41.0 + c.J("hrt", 1, 1.5);
            double pcx = mx * (23.5 + c.J("pnd", 0, 1.0));
            double pcz = -44.5 + c.J("pnd", 1, 1.0);
            double pr = 6.2 + c.U("pnd", 2) * 0.6;
            c.DesignHeart(hx, hz, 7.4);
            c.DesignWater(pcx, pcz, pr);
            c.Keep(0.0, -26.0, 3.5, 1);
            // The final two points are derived from the pond so the stream always ends beside it.
            // With mx = 1, pcx = 23.5, pcz = -44.5 and pr = 6.5 they come to (13.5, -52.0) and
            // about (16.04, -49.78).
            var stream = Smooth(2.5, new[] { mx * -27.0, -51.5 + c.J("rv", 0, 0.8),
                                             mx * -18.0, -56.5 + c.J("rv", 1, 0.8),
                                             mx *  -5.0, -58.0,
                                             mx *   8.0, -57.0 + c.J("rv", 2, 1.0),
                                             pcx - mx * (pr + 3.5), pcz - (pr + 1.0),
                                             pcx - mx * (pr + 2.6) * 0.82, pcz - (pr + 2.6) * 0.58 });
            env.TextRiver.On = true; env.TextRiver.Path = stream;
            // Two keep bands follow the same path: a narrow one at half the river width plus 0.35
            // and a wider one at plus 1.6, each with a different final argument.
            c.KeepPath(stream, env.TextRiver.Width / 2 + 0.35, -1);
            c.KeepPath(stream, env.TextRiver.Width / 2 + 1.6, 2);  // the stream mouth reaches the pool, trodden

            // Keeps: heart clearing; the major features each sit clear of their props.
            c.Keep(hx, hz, 19.5, 1);
            // This cave point (mx * -25, -23) is repeated in b.KeepDisc and c.Meadow below. The
            // plaza point (mx * 6, -10) is repeated the same way, so each point must be moved in
            // all three places together.
            c.Keep(mx * -25.0, -23.0, 5.5, 1);     // cave mouth
            c.Keep(mx * 6.0, -10.0, 5.5, 1);       // plaza

            // A ring of crystal stones around the heart.
            var ringStone = P("crystalcluster").Sz(1.8, 2.2).Ht(0.85, 1.1).Wd(0.9, 1.1).Tint(0.6, 0.30, 0.5, 0.30).Br(1.0, 1.35).Ft(0.8);
            // This is the direction from the heart toward the point (0, -26), not toward the pond
            // centre. The wall loop below measures its gaps from it.
            double pondTurn = TurnOf(0.0 - hx, -26.0 - hz);
            // Sixteen stones sit at radius 7.6, just outside the 7.4 heart radius. Their start
            // phase adds half of one sixteenth to pondTurn.
            c.Circle(ringStone, hx, hz, 7.6, 16, pondTurn + 0.5d / 16, "rim", 0.15, pondTurn, 0.04, false, true);

            // Landmarks.
            var spire  = P("spire").Sz(3.8, 5.4).Ht(1.1, 1.6).Wd(0.9, 1.2).Tilt(0.10).Tint(0.72, 0.18, 0.40, 0.30).Br(0.95, 1.3).Ft(0.8);
            var spire2 = P("spire").Sz(2.4, 3.4).Ht(0.9, 1.3).Wd(0.9, 1.1).Tilt(0.14).Tint(0.66, 0.20, 0.45, 0.30).Br(0.95, 1.3).Ft(0.8);
            var ring   = P("bigcrystal").Sz(3.3, 4.2).Ht(1.5, 2.0).Wd(0.95, 1.2).Tilt(0.10).Tint(0.62, 0.30, 0.50, 0.25).Br(1.0, 1.35).Ft(0.8);
            var cliff  = P("rock2").Sz(2.2, 3.2).Ht(1.4, 2.4).Wd(0.8, 1.1).Tilt(0.20).Tint(0.67, 0.04, 0.08, 0.06).Br(1.15, 1.55).Ft(0.75);
            var spar   = P("crystalcluster").Sz(2.3, 3.0).Ht(1.0, 1.5).Wd(0.95, 1.2).Tilt(0.10).Tint(0.62, 0.22, 0.45, 0.30).Br(0.95, 1.35).Ft(0.55);
            // The first pass runs 64 slots at radius 24.5 and the second runs 98 slots at radius
            // 37.5. Both radii lie inside the 18 to 44 terrace ring shaped later.
            double[] oR = { 24.5, 37.5 }; int[] oN = { 64, 98 };
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < oN[pass]; i++)
                {
                    // With N = 64, i = 10 and a c.U value of 0.5, u = (10 + 0.2) / 64 ≈ 0.159, so
                    // each slot is pushed forward by less than half a slot.
                    double u = (i + c.U("ra" + pass, i) * 0.4) / oN[pass];
                    double uu = u - pondTurn;
                    // Subtracting Math.Floor(uu + 0.5) wraps the difference into [-0.5, 0.5). For
                    // example, u = 0.9 with pondTurn = 0.1 gives 0.8, and 0.8 - 1 = -0.2.
                    uu -= Math.Floor(uu + 0.5);   // skip the slab edges
                    // Slots are dropped within 0.045 of the reference direction and within 0.035
                    // of one third of a turn on either side, which leaves three gaps in each ring.
                    if (Math.Abs(uu) < 0.045 || Math.Abs(Math.Abs(uu) - 1.0 / 3) < 0.035) continue;
                    double nx, nz; Dir(u, out nx, out nz);
                    double r = oR[pass] + c.J("rr" + pass, i, 0.8);
                    double bx = hx + nx * r, bz = hz + nz * r;
                    // Every fifth slot first tries a tall piece, and a non-null result from Put
                    // ends that slot. In the outer pass, slots where i % 15 == 0 try the big
                    // crystal first, then a spire (the larger one when i % 10 == 0), and only when
                    // both return null do they fall through to the cliff or spar below.
                    if (i % 5 == 0)
                    {
                        if (pass == 1 && i % 15 == 0) { if (c.Put(ring, bx, bz, "r3c", i, -1, null, false) != null) continue; }
                        if (c.Put(i % 10 == 0 ? spire : spire2, bx, bz, "rsp" + pass, i, -1, null, false) != null) continue;
                    }
                    c.Put(i % 7 == 3 ? cliff : spar, bx, bz, "rle" + pass, i, -1, null, false);
                    // Odd slots in the inner pass add a second spar 1.6 inward, which gives up to
                    // 32 extra placements.
                    if (pass == 0 && (i % 2) == 1) c.Put(spar, hx + nx * (r - 1.6), hz + nz * (r - 1.6), "rli", i, -1, null, false);   // fills the wall's throat
                }
            }

            // Land: heart, cave and plaza kept near-flat.
            var spec = ValeThemes.LandOf("crystal");
            // These two land ranges replace whatever LandOf("crystal") supplied.
            spec.Groves = new LandRange(0.0, 1.0);
            spec.Mixed = new LandRange(0.4, 0.9);
            // b is used only between this call and c.LandEnd.
            var b = c.LandBegin(spec);
            KeepFront(b, c.W, 9.0);
            // The heart disc repeats the 19.5 radius of the keep above, and the cave and plaza
            // discs both use LawnR.
            b.KeepDisc(hx, hz, 19.5, 5); b.KeepDisc(mx * -25.0, -23.0, LawnR, 13); b.KeepDisc(mx * 6.0, -10.0, LawnR, 13);

            b.TerraceRing(hx, hz, 18.0, 44.0, 1.7);
            // The d suffix makes the conditional a double. The choice between 0.08 and 0.42
            // depends only on the sign of mx.
            b.Hill(mx * -29.5, -47.5, 6, 8.5, mx > 0 ? 0.08d : 0.42, 0.4, "spring");
            b.Hill(mx *  32, -12, 5.5, 8.5, mx > 0 ? 0.50d : 0.0, 0.4, "front");
            // The pond bed takes the same pcx, pcz and pr given to DesignWater, so the water and
            // its bed stay aligned.
            b.MainPond(pcx, pcz, pr, 2.4, 0.55, 1, 0, 2);
            // IntoPond extends the same stream path that the river text and keep bands use, with
            // 2.8 passed as its last argument.
            b.Stream(IntoPond(stream, pcx, pcz, 2.8), 3.0, 1.5, 0.20, mx * 2.0, -52.0);   // the stream runs on into the pond

            // The four Draw calls come after every shaping call, and c.LandEnd closes the builder.
            b.DrawRelief();
            b.DrawGiants();
            b.DrawSurreal();
            b.DrawMinis();
            c.LandEnd();

            // Crystal clusters ring the pond.
            c.Circle(P("crystalcluster").Sz(2.0, 2.6).Ht(0.85, 1.15).Tint(0.55, 0.15, 0.50, 0.20).Br(1.0, 1.35).Ft(0.8),
                     pcx, pcz, pr + 2.6 + 1.2, 16, c.U("pr", 0), "pondrim", 0.30, -1);

            // These flower and succulent props are defined once and reused for the pond border and
            // the terrace wildflowers.
            var vFlow = P("flower").Sz(1.2, 2.0).Tint(0.72, 0.35, 0.45, 0.30).Br(0.9, 1.25).Ft(1.8);
            var vNub  = P("succulent").Sz(1.6, 2.8).Tint(0.78, 0.2, 0.45, 0.30).Br(0.8, 1.2).Ft(1.2);
            var vDeco = P("fern").Sz(1.4, 2.2).Tint(0.72, 0.15, 0.40, 0.30).Br(0.8, 1.2);
            // The band from pr + 4.5 to pr + 10 starts just outside the pond crystals at pr + 3.8
            // (for example 10.3 when pr = 6.5).
            c.Scatter(new[] { vNub, vFlow, vDeco }, new double[] { 1.0, 1.4, 0.8 },
                      c.Ring(pcx, pcz, pr + 4.5, pr + 10, 0, 1), 22, "pondfoot", 12);   // pond wears flower borders

            // Tree groves in the corners.
            var vTree  = P("crystaltree").Sz(2.8, 3.8).Ht(1.0, 1.35).Wd(0.9, 1.2).Tilt(0.10).Tint(0.6, 0.35, 0.50, 0.30).Br(0.95, 1.3).Ft(MeadowStep);
            var vCyber = P("cybertree").Sz(2.8, 3.8).Ht(1.0, 1.35).Tilt(0.10).Tint(0.74, 0.08, 0.30, 0.20).Br(0.50, 0.75).Ft(MeadowStep);
            // These rectangles use raw x values, unlike the mx-scaled side corner, and form pairs
            // mirrored about x = 0.
            c.Scatter(new[] { vTree, vCyber }, new double[] { 2, 1 }, c.Rect(-30, -60, -18, -50), 6, "cornerW", 16);
            c.Scatter(new[] { vTree, vCyber }, new double[] { 2, 1 }, c.Rect(18, -60, 30, -50), 6, "cornerE", 16);
            c.Scatter(new[] { vTree, vCyber }, new double[] { 2, 1 }, c.Rect(-30, -4, -16, 8), 6, "cornerSW", 16);
            c.Scatter(new[] { vTree, vCyber }, new double[] { 2, 1 }, c.Rect(16, -4, 30, 8), 6, "cornerSE", 16);
            // Side corner.
            c.Scatter(new[] { vTree, vCyber, spire2 }, new double[] { 1.0, 0.6, 1.0 }, c.Rect(mx * -48, -34, mx * -38, -18), 5, "sideF", 16);
            c.Scatter(P("crystalcluster").Sz(2.0, 2.6).Ht(0.9, 1.2).Tint(0.6, 0.35, 0.50, 0.20).Br(1.05, 1.4), c.Rect(-10, -2, 10, 8), 6, "jewels", 16);

            // Meadows on the terraces.
            c.Meadow(mx * -25.0, -23.0, LawnR, 1.7);     // cave terrace
            c.Meadow(mx * 6.0, -10.0, LawnR, 1.8);       // plaza
            // Both terrace shelves are placed relative to the heart, so they move with its offset.
            c.Meadow(hx + mx * -13, hz + 3, 7.0, 1.6);   // western terrace shelf
            c.Meadow(hx + mx * 12, hz + 5, LawnR, 1.5); // eastern terrace shelf

            // Wildflowers riding the terraces ringing the heart.
            c.Scatter(new[] { vFlow, vNub }, new double[] { 2.0, 1.0 }, c.Ring(hx, hz, 9, 21, 0, 1), 46, "terrace", 12);
            // Two sets of wildflowers are drawn: one from the ring 9 to 21 around the heart and
            // one from c.Pad().
            c.Scatter(new[] { vFlow, vNub }, new double[] { 2.0, 1.0 }, c.Pad(), 30, "terrace2", 12);

            // Mossy floor and pebbles.
            c.Scatter(new[] { P("mosspatch").Sz(2.4, 3.6).Tint(0.76, 0.10, 0.40, 0.20).Br(0.55, MeadowStep),
                              P("pebbles").Sz(1.4, 2.6).Tint(0.66, 0.06, 0.08, 0.06).Br(1.0, 1.4) },
                      new double[] { 1.0, 1.4 }, c.Pad(), 30, "floor", 12);
            // Data nodes.
            c.Scatter(P("datanode").Sz(2.6, 3.4).Tint(0.52, 0.0, 0.30, 0.0).Br(0.9, 1.2), c.Pad(), 12, "nodes", 12);

            // Named slots.
            c.Slot("shelter", mx * -30, -30);
            // Both path slots share the name "path".
            c.Slot("path", mx * 15, -16);
            c.Slot("path", mx * -14, -12);

            // Hero views.
            c.View("home", mx * 0.30, 0.98, 62, hx * 0.5, 1.5, -35, true);
            // The view target height adds an offset to c.GroundAt at the heart, so it follows the
            // shaped ground there.
            c.View("the geode", mx * 0.50, 0.90, 24, hx, 1.2 + c.GroundAt(hx, hz), hz, false);
            // Ground height is sampled at pr + 4 from the pond centre along x, which is past the
            // pond radius, rather than at the carved centre.
            c.View("the pond", mx * -0.35, 0.95, 28, pcx, 1.0 + c.GroundAt(pcx + mx * (pr + 4.0), pcz), pcz, false);

            return c;
        }

        // ======================================================================= the Ember Vale
        // A heart crater ringed by bedrock slabs and tall columns, a river of lava, a volcanic
        // pond with a torii and a ring of lanterns, obsidian walls, fissure vents capped by
        // flames or embershrooms, bleached snags, a scorched ash field and jumbled rubble.
        private static Comp EmberFields(string seed)
        {
            // This build uses "rect" where the crystal one uses "hex", and the fifth argument is
            // 0.22 instead of 0.0.
            var c = ThemeStart(seed, "volcanic", "THE EMBER VALE",
                               100.0, 72.0, -26.0, "rect", 0.22, 0.60, 0.55, 0.34);
            var env = c.E; double mx = c.Mx;
            env.Grass.Coverage = 0.40; env.Grass.BladeH = 0.9;

            // Before scaling by mx, the heart sits at x = 13 and the pond at x = -25, on opposite
            // sides of x = 0. The pond radius is 6.0 plus c.U, so 6.5 for a c.U value of 0.5.
            double hx = mx * (13.0 + c.J("hrt", 0, 2.5));
            double hz = -41.0 + c.J("hrt", 1, 1.5);
            double pcx = mx * (-25.0 + c.J("pnd", 0, 2.5));
            double pcz = -37.0 + c.J("pnd", 1, 2.5);
            double pr = 6.0 + c.U("pnd", 2) * 1.0;
            c.DesignHeart(hx, hz, 7.4);
            c.DesignWater(pcx, pcz, pr);
            c.Keep(0.0, -26.0, 3.5, 1);
            // Every lava x lies between 33 and 40 times mx, so the flow runs down one edge from z
            // = -61 to z = -2.
            var lava = Smooth(2.5, new[] { mx * 38.0, -61.0, mx * 33.0, -52.0 + c.J("lv", 0, 2.0),
                                           mx * 40.0, -40.0 + c.J("lv", 1, 2.0), mx * 34.0, -26.0,
                                           mx * 40.0, -12.0 + c.J("lv", 2, 2.0), mx * 36.0, -2.0 });
            env.TextRiver.On = true; env.TextRiver.Path = lava;
            c.KeepPath(lava, env.TextRiver.Width / 2 + 0.35, -1);
            c.KeepPath(lava, env.TextRiver.Width / 2 + 1.6, 2);

            // Keeps, centred on the main props.
            c.Keep(hx, hz, 19.0, 1);
            c.Keep(mx * -6, -16, 12, 1);    // lavafall lobe terrace
            c.Keep(mx * -27, -18, 8, 1);    // shrine terrace
            // The pond keep of pr + 12 (18.5 when pr = 6.5) encloses the lanterns at pr + 5.5 and
            // the torii at pr + 6.4.
            c.Keep(pcx, pcz, pr + 12.0, 1);   // volcanic pond

            // Crater rim ring: mounded bedrock slabs.
            var slab = P("rock2").Sz(3.0, 3.8).Ht(LawnH, 0.65).Wd(1.4, 1.8).Tint(0.95, 0.03, 0.06, 0.04).Br(0.22, 0.34).Ft(0.7);
            // This is the same heart-to-(0, -26) direction as in the crystal build. The terrace
            // call below computes it again.
            double plateauTurn = TurnOf(0.0 - hx, -26.0 - hz);
            // Eleven slabs sit at radius 9, and nine columns sit further out at radius 14. The
            // 17.0 terrace radius below covers both.
            c.Circle(slab, hx, hz, 9.0, 11, plateauTurn + 0.045, "slab", 0.6, plateauTurn, 0.04, false, true);
            // Inner crater wall: tall columns.
            var column = P("rock2").Sz(2.6, 3.2).Ht(4.8, 5.8).Wd(0.6, 0.8).Tilt(0.05).Tint(0.95, 0.03, 0.06, 0.04).Br(0.2, 0.3).Ft(0.7);
            c.Circle(column, hx, hz, 14.0, 9, plateauTurn + 0.5d / 9, "col", 0.8, plateauTurn, 0.09, false, true);

            // Landmarks.
            double td1, td2; Dir(c.U("tor", 0) * 0.3 + (mx > 0 ? 0.62 : 0.88), out td1, out td2);
            // The torii angle starts from 0.62 or 0.88 by the sign of mx, plus up to c.U times
            // 0.3.
            double tcRad = pr + 6.4;
            // FaceDeg receives the reversed direction, the one from the torii back toward the pond
            // centre. c.Claim then marks a 2.6 radius at the same point.
            c.Put(P("torii").Sz(4.4, 4.4).Tint(0.03, 0.0, 0.70, 0.0).Br(MeadowStep, MeadowStep),
                  pcx + td1 * tcRad, pcz + td2 * tcRad, "tor", 0, FaceDeg(-td1, -td2), null, true);
            c.Claim(pcx + td1 * tcRad, pcz + td2 * tcRad, 2.6);
            // The torii is placed before the land builder opens, and all terrain calls go through
            // vLn until c.LandEnd.
            var vLn = c.LandBegin(ValeThemes.LandOf("volcanic"));
            KeepFront(vLn, c.W, 9.0);
            // The lavafall disc uses 9.6 against its 12 keep radius, while the shrine disc matches
            // its keep at 8.
            vLn.KeepDisc(mx * -6, -16, 9.6, 13); vLn.KeepDisc(mx * -27, -18, 8, 13);

            // The crater floor, dead flat.
            vLn.Terrace(hx, hz, 17.0, 1.4, TurnOf(0.0 - hx, -26.0 - hz));

            vLn.Hill(mx * -38, -55, 7, 9.5, mx > 0 ? 0.08d : 0.42, LawnH, "spring");
            // This hill swaps the two values used by the spring hill, so for either sign of mx one
            // gets 0.08 and the other 0.42.
            vLn.Hill(mx *  37, -55.5, 7.5, 9, mx > 0 ? 0.42d : 0.08, 0.50, "cone");

            // The pond's bed.
            vLn.MainPond(pcx, pcz, pr, 2.4, 0.55, 1, 0, 2);
            // Spring chain into the pond.
            var lavaChain = Smooth(2.0, new[] { mx * -35.0, -50.5, mx * -32.0, -46.0, mx * -28.5, -42.0 });
            // The three-point chain ends toward the pond and is extended by IntoPond with 2.6.
            vLn.Stream(IntoPond(lavaChain, pcx, pcz, 2.6), 2.8, 1.45, 0.20, mx * -20, -44);   // into the volcanic pond, pond-to-pond

            vLn.DrawRelief();
            vLn.DrawGiants();
            vLn.DrawSurreal();
            vLn.DrawMinis();
            c.LandEnd();

            // Firebushes + wildflowers riding the pond bank.
            var vlFlow = P("flower").Sz(1.2, 1.9).Tint(0.04, 0.06, 0.60, 0.30).Br(0.9, 1.2).Ft(1.6);
            var vlShroom = P("shroom").Sz(1.4, 2.4).Tint(0.04, 0.05, 0.55, 0.30).Br(0.8, 1.15).Ft(1.4);
            var vlBush = P("succulent").Sz(1.4, 2.4).Tint(0.05, 0.05, 0.60, 0.40).Br(0.6, 1.0).Ft(1.2);
            c.Scatter(new[] { vlBush, vlFlow }, new double[] { 1.4, 1.0 }, c.Ring(pcx, pcz, pr + 0.6, pr + 4.0, 0, 1), 18, "springfoot", 12);

            // A guard of lanterns around the pond.
            for (int i = 0; i < 5; i++) { double lx, lz; Dir((c.U("sl", i)), out lx, out lz); c.Put(P("lantern").Sz(2.3, 2.6), pcx + lx * (pr + 5.5), pcz + lz * (pr + 5.5), "slan", i); }

            // Obsidian walls: basalt piles.
            var vObs = P("rock2").Sz(2.6, 3.8).Ht(ClimbTop, 5.0).Wd(0.6, 0.85).Tilt(0.16).Tint(0.95, 0.04, 0.05, 0.04).Br(0.16, 0.28).Ft(0.75);
            // vObs2 is shorter and more tilted than vObs, and both keep the same tint.
            var vObs2 = P("rock2").Sz(2.2, 3.2).Ht(1.8, 3.0).Wd(0.6, 0.9).Tilt(0.22).Tint(0.95, 0.04, 0.05, 0.04).Br(0.18, 0.3).Ft(0.75);
            // vRim also serves as the vent rim chunks and in the rubble mix.
            var vRim = P("rock").Sz(1.4, 2.2).Ht(0.6, 1.0).Wd(1.0, 1.3).Tilt(0.3).Tint(0.05, 0.03, 0.85, 0.10).Br(1.25, 1.6).Ft(0.8);
            // The back wall rectangle spans the full -46 to 46 without mx, and the side cliff uses
            // mx-scaled x.
            c.Scatter(new[] { vObs, vObs2 }, new double[] { 1.4, 1.0 }, c.Rect(-46, -60, 46, -53), 30, "obsBack", 16);    // a wide back wall
            c.Scatter(new[] { vObs, vObs2 }, new double[] { 1.4, 1.0 }, c.Rect(mx * -48, -50, mx * -39, -6), 14, "obsSide", 16);   // the west cliff

            // Fissure vents across the vale.
            var vVent = P("mosspatch").Sz(2.0, 3.0).Tint(0.05, 0.04, 0.80, 0.10).Br(0.95, 1.3).Ft(0.6);
            // There are twelve base vent points, each later shifted by up to two units of c.J
            // offset on both axes.
            double[][] vents = { new[] { mx * -14.0, -52.0 }, new[] { mx * -40.0, -26.0 }, new[] { mx * 27.0, -18.0 },
                                  new[] { mx * -16.0, -4.0 }, new[] { mx * 2.0, -57.0 }, new[] { mx * 25.0, -56.0 },
                                  new[] { mx * -36.0, -54.0 }, new[] { mx * 10.0, 5.0 }, new[] { mx * -42.0, -8.0 },
                                  new[] { mx * 28.0, 2.0 }, new[] { mx * -24.0, -50.0 }, new[] { mx * 40.0, -50.0 } };
            for (int i = 0; i < vents.Length; i++)
            {
                double vx = vents[i][0] + c.J("vx", i, 2.0), vz = vents[i][1] + c.J("vz", i, 2.0);
                // The rim chunks and cap are added only when Put returns non-null for the vent
                // itself.
                if (c.Put(vVent, vx, vz, "vent", i) != null)
                {
                    // Five chunks sit at radius 2.3 around the vent, and each vent gets its own
                    // key "ventr" plus its index.
                    c.Circle(vRim, vx, vz, 2.3, 5, c.U("vr", i), "ventr" + i, 0.3);   // charred rim chunks
                    // A c.U value below 0.5 picks the flower, otherwise the shroom.
                    c.Put(c.U("vf", i) < 0.5 ? vlFlow : vlShroom, vx, vz, "vfl", i); // a tall flame or an embershroom caps the vent
                }
            }

            // Bleached snags.
            var vSnag = P("snag").Sz(3.0, 4.6).Ht(0.9, 1.2).Tilt(0.15).Tint(0.05, 0.03, 0.12, 0.08).Br(0.22, 0.38).Ft(0.8);
            // The west and front snag areas scale x by mx, and the third set draws from c.Pad().
            c.Scatter(vSnag, c.Rect(mx * -47, -60, mx * -30, -44), 7, "snagW", 16);
            c.Scatter(vSnag, c.Rect(mx * 18, -16, mx * 30, 6), 5, "snagF", 16);
            c.Scatter(vSnag, c.Pad(), 8, "snagX", 16);

            // Meadows on the terraces and the cooled hollow.
            c.Meadow(mx * -6, -16, 12.0, 1.5);   // lavafall lobe
            // The shrine meadow of 8.5 slightly exceeds its 8 keep and disc radius.
            c.Meadow(mx * -27, -18, 8.5, 1.4);   // shrine
            // The hollow is offset from the heart, so it moves with the crater.
            c.Meadow(hx + mx * 6, hz + 14, 7.0, 1.3);           // cooled hollow

            // Scorched field: cinder pavers, thin charred tufts and firebushes,
            // a sprinkle of ember rock.
            var vTuft  = P("grasswedge").Sz(1.8, 2.8).Tint(0.07, 0.04, 0.10, 0.08).Br(0.3, 0.55).Ft(1.2);
            var vPav   = P("pebbles").Sz(1.4, 2.6).Tint(0.95, 0.03, 0.05, 0.0).Br(0.25, 0.45);
            // The ash field reuses the pond-bank bush and flower props alongside the tufts and
            // pavers.
            c.Scatter(new[] { vTuft, vPav, vlBush, vlFlow }, new double[] { 1.0, 1.4, 1.0, 0.5 },
                      c.Pad(), 70, "ashfield", 12);
            var vEmber = P("pebbles").Sz(1.2, 2.2).Ht(0.8, 1.2).Tint(0.05, 0.04, 0.85, 0.10).Br(1.2, 1.6).Ft(0.8);
            c.Scatter(vEmber, c.Pad(), 70, "embers", 12);
            // Embers are scattered in a band between 2.6 and 4.0 around the lava path, in addition
            // to the 70 from c.Pad().
            c.Scatter(vEmber, c.Band(lava, 2.6, 4.0), 30, "riverembers", 12);   // warm accents along the lava
            c.Scatter(new[] { vRim, P("rock").Sz(1.8, 3.2).Ht(0.8, 1.4).Wd(1.0, 1.4).Tilt(0.3).Tint(0.95, 0.04, 0.06, 0.04).Br(0.2, 0.36) },
                      new double[] { 0.8, 1.4 }, c.Pad(), 24, "rubble", 12);

            // Named slots.
            c.Slot("shelter", mx * -34, -50);
            c.Slot("path", mx * -8, -34);
            // As in the crystal build, two slots share the name "path".
            c.Slot("path", mx * 16, -14);

            // Hero views.
            c.View("home", mx * 0.30, 0.98, 62, mx * -2.0, 1.5, -35, true);
            // Like the geode view, this one targets the heart at its sampled ground height.
            c.View("the plateau", mx * 0.50, 0.90, 26, hx, 1.2 + c.GroundAt(hx, hz), hz, false);
            // The ground sample here adds a raw 9 to pcx, without mx.
            c.View("the spring", mx * -0.40, 0.95, 26, pcx, 1.0 + c.GroundAt(pcx + 9, pcz), pcz, false);

            // The returned Comp holds everything added through c since ThemeStart.
            return c;
        }
    }
}
