/*
 * Builds two regions and returns each as a Comp: the fixed grand vale and a themed lagoon driven
 * by a seed. Both methods run the same sequence. They set up the environment and layout fields,
 * mark the heart, water and kept areas, and then shape the land between LandBegin and LandEnd.
 * After that they scatter and place dressing, and they end with slots and views. LongWalk uses
 * only literal numbers and makes no A.J or A.U calls, so its layout never changes. TidalLagoon
 * takes many offsets from those seeded calls and multiplies its x coordinates by A.Mx, which
 * ThemeStart sets to -1 or 1. Cluster is the disc-scatter shorthand the lagoon groves use.
 */
using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    // The grand vale and the themed regions.
    public static partial class ValeDesign
    {
        static Comp LongWalk()
        {
            // Home is kept in a local because its Grass and TextRiver fields are changed further
            // down, after the Comp has been built from it.
            ValeEnv Home = HomeEnv(128.0, 80.0, -30.0, "rect", 0.1, 0.8, LawnH, "#8abb80");
            Home.Grass = new GrassEnv { Coverage = 0.56, Density = 1.0, BladeH = 1.05,
                BladeW = 1.1, Variance = 1.0, Color = "#ffffff" };
            // The Comp is built from the fixed SeedGrand rather than a caller's seed, which
            // matches the method taking no seed parameter.
            var A = new Comp(SeedGrand, Home);
            var L = A.L;
            L.Name = "THE GRAND VALE"; L.Theme = "authored"; L.Origin = "grand"; L.Dens = 0.55;
            L.Meta = new LayoutMeta { Lab = LabName, Made = MadeDay };

            // The heart at (-12, -38) and the water at (36, -44, 12.5) are anchors for later
            // steps. MainPond, the reed, willow and lakefoot rings, the totem and the views all
            // reuse the pond centre. StoneRing reuses the heart centre.
            A.DesignHeart(-12.0, -38.0, 7.4);
            A.DesignWater(36.0, -44.0, 12.5);
            A.Keep(0.0, -30.0, 3.5);
            // The flat array holds x, z pairs, giving seven control points that run west to east
            // from x -46.5 to x 23. Each element of the smoothed result is read later as a
            // double[] with x at index 0.
            var main = Smooth(2.5, new[] { -46.5, -58.5, -40.0, -53.5, -27.0, -60.0, -13.0, -55.0, -1.0, -48.5, 10.0, -50.5, 23.0, -51.4 });
            Home.TextRiver.On = true; Home.TextRiver.Path = main;
            Home.TextRiver.Width = 2.2; Home.TextRiver.Color = "#7fe8ff"; Home.TextRiver.Speed = 0.7;
            // The river path is passed to KeepPath twice: once with 1.45 and once with 2.9 plus an
            // extra argument of 2.
            A.KeepPath(main, 1.45);
            A.KeepPath(main, 2.9, 2);
            A.Keep(-36.0, -20.0, 15.0);
            A.Keep(8.0, -14.0, 14.0);
            A.Keep(40.0, -18.0, 9.0);
            A.Keep(-14.0, -24.0, 8.0);
            A.Meadow(-37.0, -20.0, 20.0, 2.1);
            A.Meadow(8.0, -13.0, 18.0, 2.3);
            A.Meadow(42.0, -17.0, 13.0, 1.9);
            A.Meadow(-49.0, -40.0, 9.0, 1.7);
            A.Meadow(-30.0, -66.0, 7.0, 1.5);

            // -- landscaping: dressing carried by the land ----------------
            LandSpec Park = LandSpec.Natural();
            Park.Ridges = new LandRange(0.0, 1.0);
            Park.Terraces = new LandRange(0.0, 0.0);
            Park.Hills = new LandRange(3.0, 4.0);
            Park.Landmarks = new LandRange(2.0, 3.0);
            Park.Groves = new LandRange(1.0, 2.0);
            Park.Mixed = new LandRange(0.7, 1.2);
            LandBuild Land = A.LandBegin(Park);
            // KeepMeadows reads the meadows already added to L by the A.Meadow calls above, so
            // those calls must come first.
            KeepMeadows(Land, L, 0.7);
            KeepFront(Land, A.W, 11.0);

            // -- relief ---------------------------------------------------
            Land.Terrace(52.0, -64.5, 11.0, 2.4, LawnH);
            Land.Hill(-52.0, -61.5, LawnR, 10.0, 0.5, 0.3, "source");
            Land.Hill(-57.0, -14.0, 5.5, 10.0, 0.0, 0.3, "west");
            Land.MainPond(36.0, -44.0, 12.5, 3.0, 0.56, 1.25, 0.10, 3);
            // IntoPond gets the same pond centre as DesignWater and MainPond, so the stream path
            // ends at that pond.
            Land.Stream(IntoPond(main, 36.0, -44.0, 5.0), 3.4, 1.6, 0.2, -10.0, -44.0, 0);
            for (int i = 0; i < 4; i++)
                A.Put(Slab().Sz(6.0, 6.0).Wd(2.2, 2.2).Ht(1.3, 1.3),
                    41.0 + i * 6.0, -63.5 + (i % 2 == 0 ? 0.6 : -0.8), "pl", i, i * 37 % 360);
            // Plat uses 6.0 and 1.3, the size and height of the first slab row, so the second row
            // is lifted to sit on the first. For example, it is 6.0*1.3*0.8 = 6.24 times
            // KitTop("rock2").
            double Plat = KitTop("rock2") * 6.0 * 1.3 * 0.8;
            for (int i = 0; i < 3; i++)
                A.Put(Slab().Sz(4.8, 4.8).Wd(1.8, 1.8).Ht(1.2, 1.2),
                    44.0 + i * 6.0, -63.8, "pl2", i, 60 + i * 50, Plat + A.GroundAt(44.0 + i * 6.0, -63.8));
            // Crown adds the second row's own 4.8*1.2*0.8 = 4.608 KitTop units to Plat, which
            // gives the top of the two-tier stack.
            double Crown = Plat + KitTop("rock2") * 4.8 * 1.2 * 0.8;
            A.Claim(50.0, -63.5, 11.5);
            for (int i = 0; i < 5; i++)
                A.Put(P("monolith").Sz(ClimbTop, ClimbTop).Ht(2.0, 2.2).Wd(1.1, 1.1).Br(0.9, 1.0),
                    42.5 + i * 3.8, -64.0, "mono", i, 90, Crown + A.GroundAt(42.5 + i * 3.8, -64.0));
            // Each landmark Put is followed by a Claim at the same x and z. The landmark tags use
            // indices 0 to 4 with no repeats.
            A.Put(P("tower").Sz(4.2, 4.2).Ht(2.3, 2.3).Br(1.0, 1.0), 60.0, -58.5, "lm", 0, 200);
            A.Claim(60.0, -58.5, 1.8);
            A.Put(P("monolith").Sz(3.8, 3.8).Ht(1.9, 1.9).Wd(1.15, 1.15).Br(0.95, 0.95), 33.5, -63.5, "lm", 4, 70);
            A.Claim(33.5, -63.5, 1.4);
            A.Put(P("arch").Sz(4.4, 4.4), -55.5, -36.0, "lm", 1, FaceDeg(43.5, -2.0));
            A.Claim(-55.5, -36.0, 2.6);
            // the totem stands off the main pond, facing it.
            Dir(0.3, out double gx, out double gz);
            // The totem is 17.5 from the pond centre, which is 5 past the 12.5 water radius set
            // above.
            A.Put(P("totem").Sz(3.8, 3.8), 36.0 + gx * 17.5, -44.0 + gz * 17.5, "lm", 2, FaceDeg(-gx, -gz));
            A.Put(P("beacon").Sz(5.4, 5.4), 58.5, -6.0, "lm", 3, 0.0);

            // The second point passed here, (0, -30), is the spot kept by A.Keep at the start.
            StoneRing(A, -12.0, -38.0, 0.0, -30.0);

            // -- relief: paint the built relief and the wild raised --------
            Land.DrawRelief();
            Land.DrawGiants();
            Land.DrawSurreal();
            Land.DrawMinis();
            A.LandEnd();

            // -- the plateau wears a different stone ----------------------
            A.Scatter(new Pc[] { Stone(), Boulder() }, new[] { 1.0, 0.6 },
                A.Rect(37.0, -68.0, 62.0, -57.0), 10, "plrock");

            // -- woodland to the north ------------------------------------
            A.Scatter(new[] { Pine(), Pine2() }, new[] { 2.0, 1.0 },
                A.Rect(-62.5, -68.5, -30.0, -59.0), 34, "wood");
            A.Scatter(new[] { Pine(), Pine2(), Oak() }, new[] { 2.0, 1.0, 0.4 },
                A.Rect(-30.0, -68.5, 30.0, -65.5), 12, "north");
            A.Scatter(new[] { Fern(), Shroom(), Moss() }, new[] { 2.0, 1.4, 1.2 },
                A.Rect(-62.0, -68.0, -26.0, -56.0), 34, "woodfloor");

            // willows where the land holds and where it meets the lake
            var Trim = new List<double[]>();
            // Trim keeps only smoothed river points with x strictly between -2 and 16. Of the raw
            // control points, only (-1, -48.5) and (10, -50.5) fall in that range.
            foreach (var P2 in main)
                if (P2[0] > -2.0 && P2[0] < 16.0)
                    Trim.Add(P2);
            // At least two points are needed before a band along the trimmed stretch is asked for.
            // With fewer, the willow grove is skipped.
            if (Trim.Count >= 2)
                A.Scatter(Willow(), A.Band(Trim, 3.8, 2.2), 6, "wgrove", 24);
            // The willow ring runs from 18.7 to 21.1 around the pond, well beyond the reed ring at
            // 13.1 to 14.7 that hugs the 12.5 water edge.
            A.Scatter(Willow(), A.Ring(36.0, -44.0, 18.7, 21.1, 0.62, 1.02), 7, "wlake", 24);

            // -- the pond: reeds at the waterline, bank along the river -----
            A.Scatter(Reed(), A.Ring(36.0, -44.0, 13.1, 14.7, 0.0, 1.0), 60, "reed", 10);
            A.Scatter(new[] { Reed(), Fern() }, new[] { 1.4, 1.0 },
                A.Band(main, 1.6, 1.8), 46, "bank", 12);
            // Lakefoot radii of 14.9 to 21.5 start just outside the reeds and overlap the willow
            // ring. The angle range is limited to 0.25 to 0.65.
            A.Scatter(new[] { Fern(), Shroom(), Flower() }, new[] { 1.2, 1.0, 1.0 },
                A.Ring(36.0, -44.0, 14.9, 21.5, 0.25, 0.65), 20, "lakefoot");

            // -- the old oaks, each in its own open meadow ----------------
            var Oaks = new[] { new[] { -58.0, -18.0 }, new[] { -20.0, -4.0 },
                new[] { 26.0, -30.0 }, new[] { 56.0, -32.0 },
                new[] { -36.0, -42.0 }, new[] { 24.0, 2.0 } };
            // The six oak positions are fixed x, z pairs. The Put index i keeps each oak's tag
            // entry distinct.
            for (int i = 0; i < Oaks.Length; i++)
                A.Put(Oak().Sz(3.6, 4.6), Oaks[i][0], Oaks[i][1], "oak", i, -1.0, null, false);

            // -- flowers through the open meadows -------------------------
            A.Scatter(Flower(), A.Disc(-37.0, -20.0, 18.0), 40, "fl1");
            A.Scatter(Flower(), A.Disc(8.0, -13.0, 16.0), 40, "fl2");
            A.Scatter(Flower(), A.Disc(42.0, -17.0, 12.0), 22, "fl3");

            // -- woodland at the west and east edges ----------------------
            A.Scatter(new[] { Pine(), Oak(), Bush() }, new[] { 1.2, 1.0, 1.0 },
                A.Rect(-62.5, -52.0, -56.0, 8.5), 12, "westedge");
            A.Scatter(new[] { Pine(), Oak(), Bush() }, new[] { 1.2, 1.0, 1.0 },
                A.Rect(56.0, -50.0, 62.5, 8.5), 10, "eastedge");

            // -- the front edge -------------------------------------------
            A.Scatter(new[] { Fern(), Bush(), Shroom(), Stone() }, new[] { 1.0, 0.8, 0.8, 0.4 },
                A.Rect(-62.0, 3.0, 62.0, 8.5), 34, "front");

            // -- pebbles across the pad -----------------------------------
            A.Scatter(Pebbles(), A.Pad(), 24, "dec");

            A.Slot("shelter", -38.0, -30.0);
            A.Slot("path", 16.0, -36.0);
            A.Slot("path", -6.0, -14.0);
            // Each view after home sets its height as an offset above GroundAt sampled near its
            // target, so the camera follows the relief drawn above.
            A.View("home", 0.28, 1.02, 80.0, -2.0, 1.5, -33.0, true);
            A.View("the heart", 0.55, 0.92, 26.0, -12.0, 1.2 + A.GroundAt(-12.0, -38.0), -38.0);
            A.View("the lake", -0.35, 0.95, 36.0, 36.0, 1.0 + A.GroundAt(50.0, -44.0), -44.0);
            A.View("the plateau", -0.2, 1.05, 34.0, 50.0, 3.0 + A.GroundAt(50.0, -62.0), -62.0);
            A.View("the river", 0.9, 1.0, 44.0, -30.0, 1.0 + A.GroundAt(-30.0, -50.0), -54.0);
            return A;
        }

        // ----- introduced regions -----------------------------------------

        static Comp ThemeStart(string seed, string theme, string name, double w, double d, double cz,
            string shape = "rect", double cornerR = 0.1, double height = 0, double rough = 0.3, double dens = 0.36)
        {
            // A new Seq built from the same seed string is handed to ThemeEnv. The environment is
            // therefore rebuilt identically whenever the seed repeats.
            ValeEnv E = ThemeEnv(new Buddies.Habitat.Kit.ValeGen.Seq(seed), theme, w, d, cz, shape, cornerR, height, rough);
            // The nested initializer sets Theme, Origin, Name and Dens on the L that the Comp
            // already holds. It does not assign a new L.
            var A = new Comp(seed, E) { L = { Theme = theme, Origin = theme, Name = name, Dens = dens } };
            // Mx is either -1 or 1. Callers multiply x coordinates by it to mirror the whole
            // layout.
            A.Mx = A.U("mirror", 0) < 0.5 ? -1 : 1;          // the layout swings out east or west
            return A;
        }

        // a clump of mixed pieces scattered over a disc.
        static int Cluster(Comp C, Pc[] Mix, double[] Wts, double X, double Z, double R, int N, string Tag)
            => C.Scatter(Mix, Wts, C.Disc(X, Z, R), N, Tag, 14);

        static Comp TidalLagoon(string seed)
        {
            // The numbers here fill ThemeStart's parameters: width 100, depth 72, cz -26, corner
            // radius 0, height 0.6, roughness 0.5 and density 0.42.
            var A = ThemeStart(seed, "abyssal", "THE ABYSSAL VALE", 100, 72, -26, "oval", 0, 0.6, 0.5, 0.42);
            ValeEnv E = A.E;
            double Mx = A.Mx;
            E.Grass.Coverage = 0.48; E.Grass.BladeH = 1.15; E.Grass.Density = 1.0;
            // The lagoon centre shifts with the mirror sign. For example, J returning 1.0 gives WX
            // = 4.0 when Mx is 1 and -4.0 when Mx is -1. A U of 0.5 gives WR = 12.25.
            double WX = Mx * (3.0 + A.J("lag", 0, 2.0)), WZ = -45.0 + A.J("lag", 1, 1.5), WR = 11.5 + A.U("lag", 2) * 1.5;
            double Open = 0.42 + A.J("spit", 0, 0.03);   // the open side,
            // Folding keeps the spit's direction matched to the mirrored side. For example, Open =
            // 0.42 becomes 0.08.
            if (Mx < 0) Open = 0.50 - Open;        // folded over when mirrored
            Dir(Open, out double oox, out double ooz);
            // The 0.6 passed to UsualK matches the height handed to ThemeStart. Out then scales
            // with WR, so the spit heart, the stream end and the lagoon view all move with the
            // lagoon's size.
            double Out = WR * 0.791 / ValeLand.UsualK(0.6);
            // The spit heart sits Out + 8.2 from the lagoon centre along the open direction.
            double KX = WX + oox * (Out + 8.2), KZ = WZ + ooz * (Out + 8.2);
            A.DesignHeart(KX, KZ, 7.4);
            A.DesignWater(WX, WZ, WR);
            A.Keep(0.0, -26.0, 3.5);
            Dir(Mx > 0 ? 0.97 : 0.53, out double rx, out double rz);
            // The river has three control points. It starts at x Mx*27, bends at Mx*22.5, and ends
            // WR + 2.6 from the lagoon centre along the direction chosen just above, just outside
            // the water.
            var Run = Smooth(2.5, new[] { Mx * 27.0, -48.5 + A.J("tide", 0, 0.6), Mx * 22.5, -47.0 + A.J("tide", 1, 0.8),
                WX + rx * (WR + 2.6), WZ + rz * (WR + 2.6) });
            E.TextRiver.On = true; E.TextRiver.Path = Run;
            E.TextRiver.Width = 2.0;
            A.KeepPath(Run, 1.35);
            A.KeepPath(Run, 2.6, 2);
            // The 13.5 margin here is repeated in the KeepDisc call below, so both keep the same
            // lagoon surround.
            A.Keep(WX, WZ, WR + 13.5);
            for (int i = 0; i < 2; i++)
            {
                // Each mirror side has its own pair of direction values for the two buoys. Both
                // buoys sit WR + 5.0 from the centre.
                Dir(Mx > 0 ? (i == 0 ? 0.62 : 0.98) : (i == 0 ? 0.88 : 0.52), out double bbx, out double bbz);
                A.Put(P("beacon").Sz(4.6, 5.4), WX + bbx * (WR + 5.0), WZ + bbz * (WR + 5.0), "buoy", i, 0.0);
            }
            A.Put(P("crystaltree").Sz(4.6, 4.6).Ht(1.7, 1.7).Wd(1.2, 1.2).Tint(0.5, 0, 0.5, 0).Br(1.1, 1.1),
                Mx * -41.0 + A.J("old", 0, 1.5), -24.0 + A.J("old", 1, 2.0), "lm", 0);

            // -- landscaping: dressing the lagoon's own ground -------------
            LandSpec Lg = ValeThemes.LandOf("abyssal");
            Lg.Puddles = new LandRange(2.0, 2.0);
            Lg.Mixed = new LandRange(0.4, 0.8);
            Lg.Landmarks = new LandRange(1.0, 2.0);
            Lg.Weights[5] = 2.0;     // bigger sunken isles
            LandBuild Land = A.LandBegin(Lg);
            KeepFront(Land, A.W, 9.0);
            // The three discs after this one match the A.Meadow centres further down, at 60
            // percent of 16 and at 8. The KeepDisc centres leave out the J jitter that those
            // meadows add to z.
            Land.KeepDisc(WX, WZ, WR + 13.5, 5);
            Land.KeepDisc(Mx * -26.0, -22.0, 16.0 * 0.60, 13);
            Land.KeepDisc(Mx * 25.0, -22.0, 16.0 * 0.60, 13);
            Land.KeepDisc(WX * 0.3, -12.0, 8.0, 13);
            Land.Hill(Mx * 30.5, -51.0, 5.5, 8.5, 0.25, 0.3, "spring");
            Land.Hill(Mx * -41.0, -38.0, 5.5, 9.0, Mx > 0 ? 0.0 : 0.5, 0.3, "kelp");
            Land.Ridge(Mx * 30.0, -60.0, Mx * 44.0, -49.0, 2.0, 5.5, 0.2);
            // The last argument is 2 plus a truncated U times 2. For example, a U of 0.7 gives 2 +
            // 1 = 3.
            Land.MainPond(WX, WZ, WR, 3.0, 0.6, 1.0, 0.0, 2 + (int)(A.U("lagcove", 0) * 2));
            // The stream's end distance from the lagoon is Out times LawnH, not the 5.0 that
            // LongWalk uses.
            Land.Stream(IntoPond(Run, WX, WZ, Out * LawnH), ClimbTop, 1.5, 0.2, Mx * 21.0, -46.0, 0);
            Land.DrawRelief();
            Land.DrawGiants();
            Land.DrawSurreal();
            Land.DrawMinis();
            A.LandEnd();

            // -- the spit -------------------------------------------------
            var Lozenge = P("rock2").Sz(2.6, 3.4).Ht(0.22, 0.32).Wd(1.3, 1.6).Tint(0.11, 0.03, 0.30, 0.08)
                .Br(1.3, 1.55).Ft(0.6);
            var Speck = P("pebbles").Sz(1.4, 2.4).Tint(0.11, 0.04, 0.30, 0.1).Br(1.2, 1.5);
            // HillA is the turn from the spit heart toward the lagoon. The two rings below cover
            // ±0.2 and ±0.16 around it, which lays the spit stones along the line joining them.
            double HillA = TurnOf(WX - KX, WZ - KZ);
            A.Scatter(new Pc[] { Lozenge, Speck }, new[] { 1.0, 1.4 },
                A.Ring(KX, KZ, 7.4, 11.5, HillA - 0.2, HillA + 0.2), 14, "spit", 16);
            A.Scatter(Speck.Sz(1.6, 2.8), A.Ring(KX, KZ, LawnR, 9.5, HillA - 0.16, HillA + 0.16), 18, "spitsand", 16);
            // This ring reverses the direction and takes the turn from the lagoon toward the spit,
            // so a narrow ±0.07 sector of the near shore gets sand where the spit meets the water.
            A.Scatter(Speck.Sz(1.4, 2.4),
                A.Ring(WX, WZ, WR + 0.4, WR + 3.0,
                    TurnOf(KX - WX, KZ - WZ) - 0.07, TurnOf(KX - WX, KZ - WZ) + 0.07),
                14, "spitshore", 16);

            // -- the lagoon foot ------------------------------------------
            var R1 = P("reed").Sz(1.5, 2.4).Ht(0.9, 1.3).Tilt(0.25).Tint(0.52, 0.10, 0.48, 0.35).Br(0.85, 1.25).Ft(1.6);
            var Fun = P("shroom").Sz(1.6, 2.8).Ht(0.9, 1.4).Tint(0.55, 0.20, 0.45, 0.30)
                .Br(0.8, 1.2).Ft(1.4);
            var Glo = P("wireshroom").Sz(1.8, 3.2).Ht(0.9, 1.4).Br(0.8, 1.2).Ft(1.4);
            var Crs = P("datanode").Sz(2.4, 3.2).Tint(0.5, 0.06, 0.4, 0.2).Br(0.9, 1.25).Ft(1.6);
            var Flo = P("flower").Sz(1.3, 2.0).Tint(0.5, 0.3, 0.4, 0.3).Br(0.9, 1.25).Ft(1.8);
            A.Scatter(R1, A.Ring(WX, WZ, WR + 0.6, WR + 2.2, 0.0, 1.0), 56, "reed", 10);
            A.Scatter(new Pc[] { Fun, Glo }, new[] { 1.0, 1.0 },
                A.Ring(WX, WZ, WR + 0.6, WR + 2.4, 0.0, 1.0), 24, "shoreglow", 10);
            for (int i = 0; i < 4; i++)
            {
                // The four lures spread around Open, and Mx mirrors the offsets. For example, with
                // Mx = 1 they fall at Open − 0.12, −0.22, +0.14 and +0.26, all WR + 5.8 from the
                // centre.
                Dir(Open + Mx * (i < 2 ? (-0.12 - i * 0.10) : (0.14 + (i - 2) * 0.12)),
                    out double lx, out double lz);
                A.Put(P("lantern").Sz(2.2, 2.6), WX + lx * (WR + 5.8), WZ + lz * (WR + 5.8), "lure", i, -1.0, null, false);
            }
            A.Scatter(new Pc[] { Flo, Fun, Glo, Crs }, new[] { 2.0, 1.2, 1.2, 0.6 },
                A.Ring(WX, WZ, WR + 2.4, WR + 14.0, 0.0, 1.0), 90, "shore");

            // -- the crystal groves ---------------------------------------
            var HGrow = P("crystaltree").Sz(2.8, 4.2).Ht(1.0, 1.5).Wd(0.9, 1.2).Tilt(0.12)
                .Tint(0.50, 0.14, 0.45, 0.30).Br(0.75, 1.15).Ft(0.85);
            var GGrow = P("crystaltree").Sz(2.6, 3.8).Ht(1.0, 1.4).Wd(0.9, 1.2).Tilt(0.12)
                .Tint(0.86, 0.06, 0.45, 0.20).Br(0.80, 1.15).Ft(0.85);
            var Clu = P("crystalcluster").Sz(1.8, 2.6).Ht(0.8, 1.1).Tint(0.5, 0.2, 0.5, 0.3).Br(0.9, 1.3).Ft(0.9);
            var Wlw = P("willow").Sz(3.8, 5.4).Ht(1.0, 1.25).Tilt(0.1).Tint(0.48, 0.08, 0.12, 0.08)
                .Br(0.28, 0.45).Ft(0.8);
            var Fer = P("fern").Sz(1.4, 2.4).Tint(0.5, 0.14, 0.4, 0.3).Br(0.75, 1.15);
            // Each row is x, z and radius. The foot cluster for a grove uses the same centre with
            // a radius 3.5 larger.
            var Fence = new[] { new[] { Mx * 34.0, -55.0, 8.0 }, new[] { Mx * -40.0, -38.0, 7.0 },
                new[] { Mx * 38.0, -16.0, 8.0 }, new[] { Mx * -30.0, -9.0, 7.5 },
                new[] { Mx * 14.0, -2.0, 6.0 }, new[] { Mx * -22.0, -57.0, 6.0 } };
            for (int i = 0; i < Fence.Length; i++)
            {
                double[] S = Fence[i];
                // jitter each grove's centre so the groves do not repeat one formation.
                double SX = S[0] + A.J("gv", i, 2.0), SZ = S[1] + A.J("gw", i, 2.0);
                Cluster(A, new[] { HGrow, GGrow, Clu }, new[] { 2.0, 0.8, 1.6 },
                    SX, SZ, S[2], 14, "grove" + i);
                Cluster(A, new[] { Fun, Glo, Fer }, new[] { 1.0, 1.0, 1.0 },
                    SX, SZ, S[2] + 3.5, 12, "grovefoot" + i);
            }
            // The west and east kelp rectangles use literal x values with no Mx, so they stay put
            // when the layout is mirrored. The south and north ones move with Mx.
            A.Scatter(Wlw, A.Rect(-50.0, -62.0, -30.0, -46.0), 8, "kelpW", 16);
            A.Scatter(Wlw, A.Rect(30.0, -62.0, 50.0, -46.0), 8, "kelpE", 16);
            A.Scatter(Wlw, A.Rect(Mx * 42.0 - 7.0, -34.0, Mx * 42.0 + 7.0, -22.0), 4, "kelpS", 16);
            A.Scatter(Wlw, A.Rect(Mx * -44.0 - 5.0, -26.0, Mx * -44.0 + 5.0, -14.0), 3, "kelpN", 16);

            // -- great crystals -------------------------------------------
            A.Put(P("bigcrystal").Sz(3.6, 4.2).Ht(1.4, 1.8).Tint(0.5, 0.06, 0.55, 0.0)
                .Br(1.0, 1.3),
                Mx * 24.0, -57.5, "lm", 1, -1.0, null, false);
            // and a second one
            A.Put(P("bigcrystal").Sz(3.4, 4.0).Ht(1.4, 1.8).Tint(0.5, 0.06, 0.55, 0.0)
                .Br(1.0, 1.3),
                Mx * -12.0, -58.5, "lm", 2, -1.0, null, false);

            // -- meadows over the open ground -----------------------------
            A.Meadow(Mx * -26.0, -22.0 + A.J("md", 0, 2.0), 12.0, 1.9);
            A.Meadow(Mx * 25.0, -22.0 + A.J("md", 1, 2.0), 12.0, 2.0);
            A.Meadow(WX * 0.3, -12.0, 10.0, 1.7);

            // -- floor ----------------------------------------------------
            A.Scatter(new Pc[] { P("mosspatch").Sz(2.2, 3.4).Tint(0.50, 0.06, 0.30, 0.10).Br(0.55, 0.8),
                P("pebbles").Sz(1.4, 2.6).Tint(0.58, 0.06, 0.15, 0.10).Br(0.45, 0.7) },
                new[] { 1.0, 1.4 }, A.Pad(), 30, "floor");
            A.Scatter(new Pc[] { Fun, Glo, R1, Crs },
                new[] { 1.0, 1.0, 0.6, 0.4 }, A.Pad(), 40, "drift");
            A.Scatter(P("rock2").Sz(2.4, 4.0).Ht(0.8, 1.6).Wd(1.0, 1.4).Tilt(0.25)
                .Tint(0.58, 0.06, 0.15, 0.10).Br(0.45, 0.7),
                A.Pad(), 16, "stones");

            // The shelter slot is rotated 0.36 from the open direction and placed WR + 10 from the
            // lagoon centre.
            Dir(Open + 0.36, out double hx, out double hz);
            A.Slot("shelter", WX + hx * (WR + 10.0), WZ + hz * (WR + 10.0));
            A.Slot("path", Mx * -12.0, -11.0);
            A.Slot("path", Mx * 15.0, -14.0);
            A.View("home", Mx * 0.32, 0.98, 64, WX * 0.4, 1.0, -37.0, true);
            A.View("the spit", Mx * 0.55, 0.92, 24, KX, 1.0 + A.GroundAt(KX, KZ), KZ);
            // The ground sample is taken at Out + 2.0 east of the centre, which is beyond the
            // water, rather than at the centre itself.
            A.View("the lagoon", Mx * -0.3, 0.9, 36, WX, 0.8 + A.GroundAt(WX + Out + 2.0, WZ), WZ);

            return A;
        }
    }
}
