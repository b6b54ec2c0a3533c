/*
 * Builds three comps (the Cinder Fields, the Ember Vale and the Trench) and returns each one as a
 * Comp from ThemeStart. Each method jitters the heart and pool positions with c.J. It then sculpts
 * the heightfield R in this order: base, roughness, landforms, Flatten at the system spots, then
 * Paint. Next it places water, dens and pieces through the Frontier F and pairs them with Take
 * calls, then runs Fill, Hang and End. Last come the scatter, meadows, slots and named views on c.
 * Calls on R and most F calls use unshifted z, while calls on c, F.Land and F.C add c.W.Cz.
 */
using System;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Core;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Net;
using Buddies.UI;
using UnityEngine;
namespace Buddies.Habitat.Kit {
  public static partial class ValeDesign {
    // THE CINDER FIELDS: a crater floor ringed by seven cinder
    // cones, the vale's swell to the south with its travertine
    // terraces and three wading pools, the springs crater east.
    private static ValeDesign.Comp CinderFields(string seed) {
      var c = ThemeStart(seed, "volcanic", "THE CINDER FIELDS",
                         130, 100, -40, "rect", 0, 0, 0.30, 0.30);
      // m multiplies the designed x offsets of the heart, pool, craters, decks and pools, but no z
      // value in this method.
      double m = c.Mx;
      double cz = c.W.Cz;
      c.E.Grass.Coverage = 0.25; // hardpan: a sparse strike of tough lava
      c.E.Grass.BladeH = 0.8;    // turf, the floor's identity under its lavas
      // Heart and pool each draw two J values under one key: index 0 for x, which is added before
      // scaling by m, and index 1 for z.
      double hx = m * (-6 + c.J("fr.heart", 0, 2)),
             hz = 12 + c.J("fr.heart", 1, 2);
      double px = m * (14 + c.J("fr.pool", 0, 2)),
             pz = -4 + c.J("fr.pool", 1, 2);
      // DesignHeart and DesignWater take world z, hence hz + cz; the same spots are flattened and
      // claimed later in local z.
      c.DesignHeart(hx, hz + cz, 7.4);
      c.DesignWater(px, pz + cz, 4.4);
      var F = new ValeDesign.Frontier(c, "cinder", 3);
      var R = F.R;
      // Each row is {x, z, radius} for one of the seven cones; x is written before scaling by m.
      var ctr = new[]{new[]{-40.0, 22, 12}, new[]{-10.0, 32, 9}, new[]{26.0, 22, 13},
                      new[]{48.0, 33, 8}, new[]{-46.0, -18, 9}, new[]{40.0, -12, 10},
                      new[]{10.0, -32, 7}};
      // For x the jitter is added before scaling, so x moves by m times the J value, while z moves
      // by it directly and the radii stay fixed. Rows 0 to 4 are reused for basins, and row 2 is
      // reused for the springs view.
      for (int i = 0; i < ctr.Length; i++) {
        ctr[i][0] = m * (ctr[i][0] + c.J("fr.cr", i, 2));
        ctr[i][1] += c.J("fr.cz", i, 2);
      }
      // Base and Rough set the floor first so that the craters, swell, terraces and dunes build on
      // it. The Flatten calls come after all of these, so they level the final surface.
      R.Base(0);
      R.Rough(1.2, 16, 1, null, 4);
      for (int i = 0; i < ctr.Length; i++) {
        double rg = ctr[i][2];
        // Each crater draws its own notch from R.U keyed by index. The other profile arguments are
        // fractions of the radius, so a radius 12 cone passes 6, 4.8 and 12 * LawnH.
        double nt = R.U("notch", i);
        R.Crater(ctr[i][0], ctr[i][1], rg, rg * .5, rg * .4, rg * LawnH, nt,
                 .6);
      }
      // the vale's swell, smoothed to its rim.
      double vx = m * -6, vz = -38;
      // The loop walks a fixed 4225 samples of R.X, R.Z and R.H, so those arrays must hold at
      // least that many. Dividing by 30 and 24 makes q an elliptical distance from (vx, vz): a
      // sample 15 units off in x only gives q = 0.5. Samples with q >= 1 are skipped, so the bump
      // ends on the ellipse rim.
      for (int k = 0; k < 4225; k++) {
        double dx = (R.X[k] - vx) / 30, dz = (R.Z[k] - vz) / 24,
               q = Math.Sqrt(dx * dx + dz * dz);
        if (q >= 1) continue;
        // This adds to the existing height rather than setting it, so the swell rides on the
        // roughness and on any crater already shaped there; 11 scales the smoothed falloff of 1 -
        // q.
        R.H[k] += 11 * ValeRelief.PowQ(ValeRelief.Smooth(1 - q), 3);
      }
      // the terraces flanking the vale's inland mouth.
      var tow = ValeRelief.Ellipse(vx, vz + 4, 24, 18);
      // tow is kept because the same ellipse is painted with surface 14 below, so the terraced
      // area and its paint coincide. It is centred 4 higher in z than the swell.
      R.Terraces(tow, 1.1, 0);
      // the dune field across the floor's heart.
      var geo2 = new ReliefMask((x, z) => ValeRelief.Dist(x, z, 0, 0) < 32);
      R.Dunes(new ReliefWeight((x, z) => geo2(x, z) ? 1 : 0), 0.12, 7, 1.2,
              0.4, 4);
      // the comp flattens its system positions onto its own heart.
      R.Flatten(0, 0, 7, R.At(0, 0), 4);
      R.Flatten(hx, hz, 8.5, R.At(hx, hz), 4);
      R.Flatten(px, pz, 7, R.At(px, pz), 3);
      // There are three deck sites, each with jittered x and z; the second uses amplitude 1 for
      // its z. The same array feeds Flatten, Site and Meadow below.
      var deck = new[]{new[]{m * (-24 + c.J("fr.site", 0, 2)), 2 + c.J("fr.site", 1, 2)},
                       new[]{m * (10 + c.J("fr.site", 2, 2)), 37 + c.J("fr.site", 3, 1)},
                       new[]{m * (52 + c.J("fr.site", 4, 2)), 8 + c.J("fr.site", 5, 2)}};
      foreach (var d in deck) R.Flatten(d[0], d[1], 9, R.At(d[0], d[1]), 5);
      // Surface 2 covers everything first; the later calls target smaller masks: terraces 14,
      // dunes 3, and 13 on a disc at 0.8 of each crater's radius.
      R.Paint(2, ValeRelief.All);
      R.Paint(14, tow);
      R.Paint(3, geo2);
      foreach (var ck in ctr) R.Paint(13, ValeRelief.Circle(ck[0], ck[1], ck[2] * .8));
      // MainPond takes world z and returns the index that Liq receives; its radius of 4.4 matches
      // the DesignWater radius.
      int pond = F.Land.MainPond(px, pz + cz, 4.4);
      F.Liq(pond, 3);
      // Only the first five craters get a basin. The last argument is 3 for radii above 9 and 4
      // otherwise, so crater 0 (radius 12) gets 3 and crater 4 (radius 9) gets 4. Take covers 0.55
      // of the radius, slightly past the basin's 0.5.
      for (int i = 0; i < 5; i++) {
        F.Basin(ctr[i][0], ctr[i][1], ctr[i][2] * .5, ctr[i][2] * .5, 0.8, 0.6,
                ctr[i][2] > 9 ? 3 : 4);
        F.Take(ctr[i][0], ctr[i][1], ctr[i][2] * .55);
      }
      // three wading pools stepping down the vale's swell.
      for (int i = 0; i < 3; i++) {
        // The pools step 10 * m in x and drop 3 in z each time, so for i = 0, 1, 2 wz is -32, -35
        // and -38.
        double wx = vx + m * (-10 + 10 * i), wz = vz + 6 - 3 * i;
        F.Basin(wx, wz, ClimbTop, 2.6, 0.5, 0.7, 4);
        F.Take(wx, wz, 4);
      }
      foreach (var d in deck) F.Site(d[0], d[1], 6);
      double spx = vx + m * 26, spz = vz + 12;
      F.DenPiece(15, spx, spz, -m, 1, 0, 3, 1);
      // VENT SPIRES scattered over the floor, gated clear of the rest.
      for (int i = 0; i < 7; i++) {
        // Each of the seven candidate vents uses R.U at indices i, i + 9, i + 19 and i + 29, so
        // its x, z, height and turn come from separate draws. Subtracting .5 centres x and z on
        // the origin before scaling to a 110 by 80 spread.
        double sx2 = (R.U("vent", i) - .5) * 110, sz2 = (R.U("vent", i + 9) - .5) * 80;
        // A vent is dropped, not moved, if the world-z Allowed test or the local Clear test fails,
        // so fewer than seven may appear. Clear and the following Take use the same 2.4 radius.
        if (!F.C.Allowed("giant", sx2, sz2 + cz, 1, 99)) continue;
        if (!F.Clear(sx2, sz2, 2.4)) continue;
        F.Piece(21, sx2, sz2, 2 + 1.5 * R.U("vent", i + 19), i,
                R.U("vent", i + 29) * 6.28);
        F.Take(sx2, sz2, 2.4);
      }
      // These Take calls come before Fill. Each radius is at least the matching Flatten radius: 10
      // against 8.5 at the heart, 7 against 7 at the origin, and 8 against 7 at the pool.
      F.Take(hx, hz, 10); F.Take(0, 0, 7); F.Take(px, pz, 8); F.Take(0, 40, 5);
      // There are twelve batches. Each Fn receives x, z, s and i, and i also keys every R.U draw,
      // so rotations (a U value times 6.28, about a full turn in radians) and variant picks repeat
      // for the same seed.
      F.Fill("cinder",
        new ValeDesign.Frontier.Item{N = 16, Rad = 2.5, Where = 1, Slope = 2.0, S0 = 4,
                                     S1 = 9, Fn = (x, z, s, i) =>
            F.Piece(16, x, z, s, 2, R.U("lav", i) * 6.28)},
        new ValeDesign.Frontier.Item{N = 16, Rad = 3.0, Slope = 0.8, S0 = 4, S1 = 8,
                                     Fn = (x, z, s, i) =>
            F.Piece(17, x, z, s, (int)(R.U("dune", i) * 7),
                    R.U("dune", i + 8) * 6.28)},
        new ValeDesign.Frontier.Item{N = 34, Rad = 3.0, Clump = 14, Slope = 0.8, S0 = 6,
                                     S1 = 10, Fn = (x, z, s, i) => F.Spin(x, z, 20, s)},
        new ValeDesign.Frontier.Item{N = 10, Rad = 3.5, Slope = 0.8, S0 = 6, S1 = 11,
                                     Fn = (x, z, s, i) => F.Boulder(x, z, s)},
        new ValeDesign.Frontier.Item{N = 6, Rad = 5.0, Slope = 0.8, S0 = .8, S1 = 1.2,
                                     Fn = (x, z, s, i) => F.Tall(x, z, s, 7)},
        new ValeDesign.Frontier.Item{N = 10, Rad = 2.0, Slope = 0.9, S0 = 2, S1 = 5,
                                     Fn = (x, z, s, i) =>
            F.Piece(29, x, z, s, i, R.U("mast", i) * 6.28)},
        new ValeDesign.Frontier.Item{N = 90, Rad = 1.2, Slope = 0.8, S0 = .6, S1 = 1.3,
                                     Fn = (x, z, s, i) =>
            F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 60, Rad = 1.0, Where = 1, Slope = 1.2, S0 = 2,
                                     S1 = 4, Fn = (x, z, s, i) =>
            F.Flora(1, x, z, s, R.U("dru", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 50, Rad = 1.8, Slope = 0.9, S0 = .8, S1 = 2,
                                     Fn = (x, z, s, i) =>
            F.Flora(10, x, z, s, R.U("cact", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 60, Rad = 1.0, Slope = 1, S0 = .6, S1 = 1.3,
                                     Fn = (x, z, s, i) =>
            F.Flora(8, x, z, s, R.U("yuc", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 30, Rad = 1.5, Slope = 0.8, S0 = 2, S1 = 4,
                                     Fn = (x, z, s, i) =>
            F.Flora(11, x, z, s, R.U("mang", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 450, Slope = 1, S0 = .7, S1 = 1.3,
                                     Fn = (x, z, s, i) =>
            F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i)});
      F.Hang("cinder", 24, 2.5);
      F.End(4);
      // THE TWO SNAG TIERS: the glassy umber snag and the deep-hued
      // rock seam.
      var snagV = P("snag").Sz(1.6, 2.6).Ht(.9, 1.3).Br(.6, .9);
      var rockV = P("rock2").Sz(1.8, 3.0).Ht(.7, 1.2).Wd(1, 1.3).Tilt(.2)
                            .Tint(.06, .04, .12, .05).Br(.5, .75);
      c.Scatter(new[]{snagV, rockV}, new double[]{1, 2}, c.Pad(), 30, "fr.kit", 12);
      // A HUT STRETCH POCKET at the home bowl's open heart and at
      // each deck.
      c.Meadow(hx, hz + cz - 9, 7, 1);
      foreach (var d in deck) c.Meadow(d[0], d[1] + cz, 6, 0.9);
      c.Slot("shelter", hx + m * 9, hz + cz - 3);
      c.Slot("path", m * -4, cz + 34);
      // the named landmarks: the travertine terraces and the
      // springs crater.
      c.View("home", m * 0.4, 0.92, 104, 0, 4, cz - 4, true);
      c.View("the travertine", m * -0.2, 0.8, 36, vx,
             6 + c.GroundAt(vx, vz + cz + 8), vz + cz + 8);
      c.View("the springs", m * 0.4, 0.8, 34, ctr[2][0],
             2 + c.GroundAt(ctr[2][0], ctr[2][1] + cz), ctr[2][1] + cz);
      return c;
    }

    // THE EMBER VALE: a lava plateau with a cone to the east, a
    // caldera lake to the west and a channel joining them, terraced
    // toward the north.
    private static ValeDesign.Comp RoomyMagma(string seed) {
      var c = ThemeStart(seed, "volcanic", "THE EMBER VALE", 124, 92, -36, "rect",
                         .22, 0, 0.30, 0.34);
      double m = c.Mx;
      double cz = c.W.Cz;
      c.E.Grass.Coverage = 0.35; // the lava plateau: moss in the crust seams
      c.E.Grass.BladeH = 0.9;    // and warm turf in the old cooled beds
      double hx = m * (-8 + c.J("fr.heart", 0, 3)),
             hz = 14 + c.J("fr.heart", 1, 2);
      double px = m * (18 + c.J("fr.pool", 0, 3)),
             pz = 8 + c.J("fr.pool", 1, 2);
      c.DesignHeart(hx, hz + cz, 7.4);
      c.DesignWater(px, pz + cz, 6.5);
      var F = new ValeDesign.Frontier(c, "volcanic", 3);
      var R = F.R;
      // the ember vale's cone and caldera.
      double ccx = m * 36, ccz = -30, icx = m * -30, icz = -30;
      R.Base(0);
      R.Rough(1, 22, 1, null, 4);
      R.Cone(ccx, ccz, 20, 24, 5);
      R.Basin(icx, icz, 20, 10, 5);
      // chan3 is a flat list of four x,z pairs running from 4 * m short of the cone to 16 * m past
      // the caldera, with its middle pair at x = 0. The same array shapes both the groove in R and
      // the water channel in F.
      var chan3 = new[]{ccx - m * 4, ccz + 2, ccx - m * 14, ccz + 6, 0 + m * 0, ccz + 6,
                        icx + m * 16, icz + 2};
      R.Groove(chan3, 1.6, 3, 2, 2);
      // Terraces apply only where z > -16 and more than 9 from the origin, leaving the centre and
      // the z = -30 cone and caldera band untouched. The step of 1.4 is reused by the stripe
      // paint.
      R.Terraces(new ReliefMask((x, z) =>
        z > -16 && ValeRelief.Dist(x, z, 0, 0) > 9), 1.4, 0);
      R.Flatten(0, 0, 7, R.At(0, 0), 4);
      R.Flatten(hx, hz, 8.5, R.At(hx, hz), 4);
      R.Flatten(px, pz, 9, R.At(px, pz), 3);
      R.Paint(2, ValeRelief.All);
      // Stripes alternate by terrace step: where floor(height / 1.4) is odd the ground gets
      // surface 8. A height of 2.0 gives 1 and is painted; 3.0 gives 2 and is not. R.At is read
      // here, after the Flatten calls.
      R.Paint(8, new ReliefMask((x, z) =>
        z > -16 && ((int)Math.Floor(R.At(x, z) / 1.4) & 1) == 1));
      R.Paint(7, ValeRelief.Or(ValeRelief.Ellipse(icx, icz, 22, 12),
                              ValeRelief.Circle(ccx, ccz, 14)));
      var pond = F.Land.MainPond(px, pz + cz, 6.5);
      F.Liq(pond, 3);
      // bC keeps the caldera basin's return value so that Channel can be given it; the cone
      // basin's result is discarded.
      int bC = F.Basin(icx, icz, 17, 8.5, 1.2, .55, 1);
      F.Basin(ccx, ccz, 4.5, 4.5, 0.8, 0.6, 1);
      F.Channel(chan3, 2.2, 0.5, 1, bC);
      F.Take(icx, icz, 18); F.Take(ccx, ccz, 7);
      double spx = ccx - m * 4, spz = ccz + 16;
      F.DenPiece(17, spx, spz, -4, -m, 5, 0, 1);
      // the ember vale's hex columns along the caldera's north lip.
      for (int i = 0; i < 3; i++) {
        // The columns sit at -6, 6 and 18 times m from the caldera in x and 15 above it in z, with
        // the middle one 2 further. NatH is scaled by .55 + .3 * U. Extent of that height sets the
        // Take radius, so each claim matches its column.
        double hx2 = icx + m * (6 + (i - 1) * 12), hz2 = icz + 15 + (i == 1 ? 2 : 0);
        double h2 = ValeDesign.Frontier.NatH(22, i, .55 + .3 * R.U("hex", i + 9));
        F.Piece(22, hx2, hz2, h2, i, R.U("hex", i + 19) * 6.28);
        F.Take(hx2, hz2, ValeDesign.Frontier.Extent(22, i, h2));
      }
      // the comp's open graded decks, the first six of them stretch
      // pockets.
      var decks = new[]{new[]{m * -40, 16.0}, new[]{m * -38, -4.0}, new[]{m * -16, -6.0},
                        new[]{m * 42, 26.0}, new[]{m * 44, 0.0}, new[]{m * 14, 30.0},
                        new[]{m * -40, 36.0}, new[]{m * 22, -10.0}};
      // All eight decks are claimed with radius 7.5, but only decks 0 to 5 get meadows below.
      foreach (var d in decks)
        F.Take(d[0], d[1], 7.5);
      F.Take(hx, hz, 11); F.Take(0, 0, 7); F.Take(px, pz, 9); F.Take(0, 38, 5);
      // The Piece 23 batch multiplies s by 7, so s = 1 gives a size of 7 at the call. The Spike
      // batch is the only one here to set Salt.
      F.Fill("volcanic",
        new ValeDesign.Frontier.Item{N = 40, Rad = 3.0, Clump = 16, Slope = 0.8, S0 = 6,
                                     S1 = 11, Fn = (x, z, s, i) =>
            F.Piece(28, x, z, s, i, R.U("emb", i) * 6.28)},
        new ValeDesign.Frontier.Item{N = 50, Rad = 1.5, Clump = 10, Salt = 3, Slope = 0.9,
                                     S0 = 2, S1 = 5.5, Fn = (x, z, s, i) =>
            Spike(F, x, z, s, i)},
        new ValeDesign.Frontier.Item{N = 8, Rad = 3.5, Slope = 0.8, S0 = 5, S1 = 8,
                                     Fn = (x, z, s, i) =>
            F.Piece(19, x, z, s, i, R.U("hoo", i) * 6.28)},
        new ValeDesign.Frontier.Item{N = 4, Rad = 5.0, Slope = 0.8, S0 = .8, S1 = 1.2,
                                     Fn = (x, z, s, i) =>
            F.Piece(23, x, z, s * 7, i, R.U("bal", i) * 6.28)},
        new ValeDesign.Frontier.Item{N = 40, Rad = 1.5, Slope = 0.8, S0 = 2, S1 = 4,
                                     Fn = (x, z, s, i) =>
            F.Flora(4, x, z, s, R.U("blo", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 85, Rad = 1.2, Slope = 0.8, S0 = .6, S1 = 1.3,
                                     Fn = (x, z, s, i) =>
            F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 40, Rad = 1.0, Where = 1, Slope = 1.2, S0 = .6,
                                     S1 = 1.4, Fn = (x, z, s, i) =>
            F.Flora(1, x, z, s, R.U("dru", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 80, Rad = 1.5, Slope = 1.1, S0 = .6, S1 = 1.2,
                                     Fn = (x, z, s, i) =>
            F.Flora(9, x, z, s, R.U("scr", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 500, Slope = 1, S0 = .7, S1 = 1.4,
                                     Fn = (x, z, s, i) =>
            F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i)});
      F.Hang("volcanic", 24, 2.5);
      F.End(0);
      var snagV = P("snag").Sz(1.6, 2.6).Ht(.9, 1.3).Br(.6, .9);
      var rockV = P("rock2").Sz(2, 3.4).Ht(.8, 1.4).Wd(1, 1.3).Tilt(.2)
                            .Tint(0, .02, .08, .05).Br(.3, .5);
      c.Scatter(new[]{snagV, rockV}, new double[]{1, 2}, c.Pad(), 40, "fr.kit", 12);
      // Only the first six decks get a meadow, of radius 8 and strength 1.2.
      for (int i = 0; i < 6; i++)
        c.Meadow(decks[i][0], decks[i][1] + cz, 8, 1.2);
      c.Meadow(hx, hz + cz - 10, 8, 1.1);
      c.Slot("shelter", hx + m * 11, hz + cz - 2);
      c.Slot("path", m * -12, cz + 26);
      c.Slot("path", m * 15, cz + 20);
      // The lava lake view targets the caldera centre in x, reads the ground 14 past it in z, and
      // aims 6 past it. The spring view reads the ground 8 east of the pool in x.
      c.View("home", m * 0.34, 0.95, 86, 0, 3, cz - 6, true);
      c.View("the lava lake", m * -0.3, 0.8, 34, icx,
             2 + c.GroundAt(icx, icz + cz + 14), icz + cz + 6);
      c.View("the spring", m * 0.4, 0.9, 30, px,
             1 + c.GroundAt(px + 8, pz + cz), pz + cz);
      return c;
    }

    // THE TRENCH: a meandering channel cut across the floor between
    // two ridges, dens and vents along its banks and a deck across it.
    private static ValeDesign.Comp Trench(string seed) {
      var c = ThemeStart(seed, "abyssal", "THE TRENCH", 140, 100, -40, "rect",
                         0, 0, 0.30, 0.30);
      double m = c.Mx;
      double cz = c.W.Cz;
      c.E.Grass.Coverage = 0.30; // the trench floor: deep kelp turf, the
      c.E.Grass.BladeH = 1.0;    // bright blade the abyss is known by
      double hx = m * (-18 + c.J("fr.heart", 0, 3)),
             hz = 16 + c.J("fr.heart", 1, 2);
      double px = m * (14 + c.J("fr.pool", 0, 3)),
             pz = 20 + c.J("fr.pool", 1, 2);
      c.DesignHeart(hx, hz + cz, 7.4);
      c.DesignWater(px, pz + cz, 4.6);
      var F = new ValeDesign.Frontier(c, "trench", 1);
      var R = F.R;
      R.Base(0);
      R.Rough(1.4, 22, 1, null, 4);
      // the trench ridges along the north and south edges.
      R.Ridge(new[]{m * -70.0, 36.0, m * -20, 40, m * 30, 34, m * 70, 39},
              9, 15, 5, 0.3, 2);
      // Each ridge is four x,z pairs spanning x from -70 m to 70 m; the south ridge near z = -35
      // gets larger numeric arguments than the north one near z = 37.
      R.Ridge(new[]{m * -70.0, -38.0, m * -25, -33, m * 20, -39, m * 70, -32},
              15, 17, 5, 0.3, 3);
      R.Lift(4);
      // tr is the meander from x = -76 m to 76 m. It is reused for the cut, paint bands, spring,
      // dens, vents, deck and trench view, each located by a fraction passed to PathAt.
      var tr = R.Meander(m * -76, -12, m * 76, -16, 12, 6, 2, "trench");
      // The profile holds 4.6 for t < 0.05, then falls linearly to -16 at t = 0.42 and stays
      // there. At t = 0.235 the fraction is 0.185 / .37 = 0.5, giving 4.6 - 10.3 = -5.7.
      F.Cut(tr, t => t < 0.05 ? 4.6 : t < 0.42 ? 4.6 - 20.6 * (t - .05) / .37
                     : -16, 11, 2.4, 2.6, .4, 5);
      R.Flatten(0, 0, 7, R.At(0, 0), 4);
      R.Flatten(hx, hz, 8.5, R.At(hx, hz), 4);
      R.Flatten(px, pz, 7, R.At(px, pz), 3);
      double bfx = m * (36 + c.J("fr.site", 0, 4)), bfz = 14 + c.J("fr.site", 1, 3),
             rnx = m * (-26 + c.J("fr.site", 2, 5)), rnz = -32 + c.J("fr.site", 3, 2);
      // Both sites are levelled to their own current height over radius 9 before painting, then
      // get Site pieces and meadows.
      R.Flatten(bfx, bfz, 9, R.At(bfx, bfz), 6);
      R.Flatten(rnx, rnz, 9, R.At(rnx, rnz), 6);
      // Surface 10 covers within 5.5 of tr and surface 13 covers from 5.5 up to 9, so the two
      // bands meet without overlapping. Surface 9 marks ground above 7 beyond z 20 or -24, where
      // the ridges stand.
      R.Paint(10, ValeRelief.Band(tr, 5.5));
      R.Paint(9, new ReliefMask((x, z) =>
        (z > 20 || z < -24) && R.At(x, z) > 7));
      R.Paint(13, new ReliefMask((x, z) =>
        ValeRelief.PolyDist(tr, x, z) < 9 && ValeRelief.PolyDist(tr, x, z) >= 5.5));
      var pond = F.Land.MainPond(px, pz + cz, 4.6);
      F.Liq(pond, 2);
      double spx, spz;
      // The spring basin sits at fraction 0.86 along tr, beyond all the vents and dens.
      ValeDesign.Frontier.PathAt(tr, 0.86, out spx, out spz);
      F.Basin(spx, spz, 12, 3.8, 1.2, 0.7, 2);
      F.Take(spx, spz, 8);
      F.Site(bfx, bfz, 6); F.Site(rnx, rnz, 6);
      // Two AMMONITE DENS on opposite lips of the channel.
      for (int dI = 0; dI < 2; dI++) {
        // Dens sit at fractions 0.56 and 0.72. s flips sign, so den 0 sits 0.8 along the path
        // normal and den 1 sits 0.8 against it. Each is given the normal times -s, which points
        // back toward the path.
        double arc = dI == 0 ? 0.56 : 0.72;
        double cxp, cyp, txp, typ;
        ValeDesign.Frontier.PathAt(tr, arc, out cxp, out cyp);
        ValeDesign.Frontier.PathNormal(tr, arc, out txp, out typ);
        double s = dI == 0 ? 1 : -1;
        F.DenPiece(dI == 0 ? 16 : 15,
          cxp + txp * s * 0.8, cyp + typ * s * 0.8, -txp * s, -typ * s, 0,
          dI == 0 ? 2 : 3, 1);
      }
      for (int i = 0; i < 5; i++) {
        // Vent fractions step 0.48, 0.58 up to 0.88, each shifted by (U - .5) * 0.04, and then
        // each point is moved by (U - .5) * 2.4 in x and z.
        double arc = 0.48 + i * 0.1 + (R.U("vent", i) - 0.5) * 0.04;
        double cxp, cyp;
        ValeDesign.Frontier.PathAt(tr, arc, out cxp, out cyp);
        cxp += (R.U("vent", i + 9) - .5) * 2.4;
        cyp += (R.U("vent", i + 19) - .5) * 2.4;
        F.Piece(21, cxp, cyp, 3.5 + 2 * R.U("vent", i + 29), i,
                R.U("vent", i + 39) * 6.28);
        F.Take(cxp, cyp, 2.4);
      }
      // the cross-channel deck, its two ends on either bank.
      double d1x, d1y, d1r, d1lx, d1ly;
      ValeDesign.Frontier.PathAt(tr, 0.62, out d1x, out d1y);
      ValeDesign.Frontier.PathNormal(tr, 0.62, out d1lx, out d1ly);
      // The deck's ends lie 13 either side of the path point at 0.62 along its normal, 26 apart.
      // Each end's height is read from the terrain, so the deck spans from bank to bank.
      double d1xL = d1x + d1lx * 13, d1yL = d1y + d1ly * 13,
             d1xR = d1x - d1lx * 13, d1yR = d1y - d1ly * 13;
      F.Deck(d1xL, d1yL, d1xR, d1yR, 4.2, R.At(d1xL, d1yL), R.At(d1xR, d1yR), -6, 0);
      F.Take(d1xL, d1yL, 4); F.Take(d1xR, d1yR, 4);
      F.Take(hx, hz, 10); F.Take(0, 0, 7); F.Take(px, pz, 8); F.Take(0, 44, 5);
      // RadOf gives the fin batch a radius from Extent of the same shape and size that its Piece
      // uses. The second Flora 7 batch passes i + 50 so its indices stay apart from the first
      // batch's.
      F.Fill("trench",
        new ValeDesign.Frontier.Item{N = 110, Rad = 1.8, Clump = 14, Slope = 0.8, S0 = 9,
                                     S1 = 22, Fn = (x, z, s, i) =>
            F.Piece(30, x, z, s, i, R.U("kel", i) * 6.28)},
        new ValeDesign.Frontier.Item{N = 28, Rad = 2.5, Slope = 0.8, S0 = 5, S1 = 9,
                                     Fn = (x, z, s, i) =>
            F.Giant(6, x, z, s * .1, s * .2, s, i, R.U("cor", i) * 6.28, 0)},
        new ValeDesign.Frontier.Item{N = 6, Rad = 5.0, Slope = 0.9, S0 = 10, S1 = 16,
                                     Fn = (x, z, s, i) => F.Piece(24, x, z, s, i, 0)},
        new ValeDesign.Frontier.Item{N = 8, Rad = 5.0, Slope = 0.9, S0 = 4,
                                     S1 = LawnR, RadOf = (s, i) =>
            ValeDesign.Frontier.Extent(20, FinShape(i), s),
                                     Fn = (x, z, s, i) =>
            F.Piece(20, x, z, s, FinShape(i), R.U("fin", i) * 6.28)},
        new ValeDesign.Frontier.Item{N = 60, Rad = 1.2, Slope = 0.8, S0 = 2.5, S1 = 5,
                                     Fn = (x, z, s, i) =>
            F.Flora(6, x, z, s, R.U("fan", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 45, Rad = 2.0, Slope = 0.8, ZMax = -10,
                                     S0 = .8, S1 = 1.3, Fn = (x, z, s, i) =>
            F.Flora(7, x, z, s, 0, i)},
        new ValeDesign.Frontier.Item{N = 25, Rad = 2.0, Slope = 0.8, S0 = .8, S1 = 1.2,
                                     Fn = (x, z, s, i) =>
            F.Flora(7, x, z, s, 0, i + 50)},
        new ValeDesign.Frontier.Item{N = 45, Rad = 2.0, Slope = 0.8, S0 = 1, S1 = 2.4,
                                     Fn = (x, z, s, i) =>
            F.Flora(8, x, z, s, R.U("bra", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 55, Rad = 1.2, Slope = 0.8, S0 = .8, S1 = 1.6,
                                     Fn = (x, z, s, i) =>
            F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 18, Rad = 3.0, Where = 3, Slope = 9, S0 = 1.2,
                                     S1 = 2.2, Fn = (x, z, s, i) =>
            F.Flora(10, x, z, s, 0, i)},
        new ValeDesign.Frontier.Item{N = 600, Slope = 1, S0 = .8, S1 = 1.6,
                                     Fn = (x, z, s, i) =>
            F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i)},
        new ValeDesign.Frontier.Item{N = 30, Where = 1, Slope = 1, Rad = 1, S0 = 2,
                                     S1 = 3.5, Fn = (x, z, s, i) =>
            F.Flora(5, x, z, s, 0, i)});
      F.Hang("trench", 70, 3);
      F.End(4);
      // the trench's salt: lit crystal clusters and shrooms.
      var cryV = P("crystalcluster").Sz(1.6, 2.6).Ht(.8, 1.2)
                                   .Tint(.5, .12, .5, .2).Br(.9, 1.3).Ft(.9);
      var shroomV = P("shroom").Sz(1.4, 2.4).Ht(.9, 1.3)
                               .Tint(.55, .2, .45, .3).Br(.8, 1.2).Ft(1.4);
      // The weights {2, 1} pair with {cryV, shroomV} in order, the reverse of the volcanic comps.
      c.Scatter(new[]{cryV, shroomV}, new double[]{2, 1}, c.Pad(), 36, "fr.kit", 12);
      c.Meadow(hx, hz + cz - 10, 8, 1.4);
      c.Meadow(bfx, bfz + cz, 7, 1.2);
      c.Meadow(rnx, rnz + cz, 7, 1.2);
      c.Slot("shelter", hx + m * 10, hz + cz - 3);
      c.Slot("path", m * -4, cz + 36);
      // the named landmarks: the view down the channel and the ridge.
      c.View("home", m * 0.4, 0.92, 112, 0, 4, cz - 6, true);
      double bx, bz;
      // The trench view reuses fraction 0.62, the deck's crossing point, and gives a fixed target
      // height of -12 instead of reading GroundAt.
      ValeDesign.Frontier.PathAt(tr, 0.62, out bx, out bz);
      c.View("the trench", m * 0.25, 0.7, 34, bx,
             -12, bz + cz);
      c.View("the ridge", m * -0.5, 0.85, 40, rnx, 2 + c.GroundAt(rnx, rnz + cz),
             rnz + cz);
      return c;
    }
  }
}
