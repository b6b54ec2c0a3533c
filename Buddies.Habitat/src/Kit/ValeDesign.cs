/*
 * Builds two authored home layouts, each returned as a Comp seeded by a fixed layout seed. Each
 * builder follows the same order: it sets the environment and layout metadata, marks the heart,
 * water, kept areas and meadows, and puts landmarks. Next it opens a LandBuild from a tuned
 * LandSpec, shapes hills, pond and stream, draws the land and closes it with LandEnd. Only then
 * does it scatter planting, set guide slots and add camera views whose heights read GroundAt. The
 * preset factories, StoneRing, IntoPond and the two Keep helpers are shared by both builders.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// Authored home layouts. Each layout shapes its land through the shared land builder, then places
    /// landmarks, planting, guide stations and named camera views.
    /// </summary>
    public static partial class ValeDesign
    {
        /// <summary>
        /// Copied into Meta.Lab of each layout built here.
        /// </summary>
        public const string LabName = "valedesign v44";
        public const string MadeDay = "2026-10-20";

        // Real layout seeds, not lab labels. Never change once a home is saved.
        public const string SeedVale = "meadow-44.382";
        /// <summary>
        /// Seeds the Comp built by PocketCrater, as SeedVale does for HomeMeadow.
        /// </summary>
        public const string SeedSmall = "crater-44.1028";
        public const string SeedGrand = "longwalk-44.7281";

        /// <summary>Generated georgic deeds. Deeds are histories (stable id + trigger), not landscape shapes.</summary>
        public static readonly string[] Deeds = new string[]
        {
            "georgic:vale-pond-dawn",
            "georgic:threshold-breath",
            "georgic:cliff-face-glint",
            "georgic:spring-after-rain",
            "georgic:north-wind-turn",
            "georgic:grove-attention",
            "georgic:ridge-afternoon",
            "georgic:narrow-bridge-breath",
            "georgic:fernbed-memory",
            "georgic:hollow-room",
            "georgic:twin-reflection",
            "georgic:milestone-return",
            "georgic:bracken-watch",
        };

        internal static readonly Dictionary<string, double[]> KitSize;
        const double ClimbTop = 3.2;
        static readonly double[] DX;
        static readonly double[] DZ;
        public const double MeadowStep = 0.85;
        public const int GrassCap = 42000;
        public const double LawnR = 6.5;
        public const double LawnBlend = 3.0;
        public const double LawnH = 0.45;
        public static readonly string[] FrontierDeeds;
        public static bool FrontierOldKinds;

        /// <summary>
        /// Each preset starts from P with a kind name and chains paired ranges, lower value first
        /// in every call shown. Callers often chain a second Sz or Ht on top, as the ridge scatter
        /// does with Pine().Sz(4.2, 5.2).
        /// </summary>
        static Pc Pine() { return P("pine").Sz(3.3,4.6).Ht(1.25,1.85).Wd(0.85,1.1).Tilt(0.06).Br(0.8,1.15).Ft(0.8); }
        static Pc Pine2() { return P("pine2").Sz(3.0,4.2).Ht(1.2,1.7).Wd(0.85,1.1).Tilt(0.06).Br(0.8,1.15).Ft(0.8); }
        static Pc Oak() { return P("tree").Sz(3.2,4.2).Ht(1.05,1.35).Wd(0.95,1.2).Tilt(0.04).Br(0.85,1.15).Ft(0.85); }
        static Pc Willow() { return P("willow").Sz(4.2,5.4).Ht(0.95,1.15).Wd(0.95,1.1).Tilt(0.05).Tint(0.25,0.05,0.12,0.08).Br(0.95,1.2).Ft(0.8); }
        static Pc Bush() { return P("bush").Sz(2.2,3.4).Ht(0.8,1.2).Wd(0.9,1.2).Br(0.8,1.15).Ft(0.9); }
        static Pc Fern() { return P("fern").Sz(1.5,2.6).Ht(0.9,1.25).Wd(0.85,1.1).Tilt(0.20).Br(0.82,1.2).Ft(0.9); }
        static Pc Reed() { return P("reed").Sz(1.6,2.5).Ht(0.95,1.35).Wd(0.8,1.1).Tilt(0.25).Br(0.85,1.2).Ft(1.6); }
        static Pc Flower() { return P("flower").Sz(1.3,2.1).Ht(0.85,1.25).Tint(0.5,1.0,0.42,0.30).Br(0.9,1.25).Ft(1.8); }
        static Pc Shroom() { return P("shroom").Sz(1.5,2.6).Ht(0.85,1.3).Br(0.85,1.2).Ft(1.4); }
        static Pc Moss() { return P("mosspatch").Sz(2.2,3.4).Wd(0.9,1.3).Tint(0.3,0.06,0.4,0.15).Br(1.15,1.45).Ft(0.8); }
        static Pc Pebbles() { return P("pebbles").Sz(1.6,3.2).Ht(0.8,1.3).Wd(0.9,1.3).Br(0.85,1.15).Ft(0.9); }
        static Pc Boulder() { return P("rock").Sz(4.2,5.6).Ht(2.1,2.9).Wd(1.2,1.6).Tilt(0.20).Br(0.8,1.1).Ft(0.75); }
        static Pc Crag() { return P("rock2").Sz(3.0,3.8).Ht(3.4,4.6).Wd(0.95,1.2).Tilt(0.12).Br(0.82,1.05).Ft(0.7); }
        /// <summary>
        /// Same "rock" kind as Boulder, but with smaller size and height ranges and a larger tilt,
        /// so it serves as low ground litter.
        /// </summary>
        static Pc Stone() { return P("rock").Sz(2.0,3.4).Ht(0.9,1.6).Wd(1.0,1.4).Tilt(0.25).Br(0.8,1.12).Ft(0.85); }
        static Pc Slab() { return P("rock2").Sz(4.6,6.0).Ht(0.75,1.05).Wd(1.7,2.3).Tilt(0.06).Br(0.78,1.00).Ft(0.75); }
        static Pc Runestone() { return P("runestone").Sz(2.45,2.85).Ht(1.00,1.15).Wd(0.95,1.10).Tilt(0.05).Br(0.9,1.1).Ft(1.0); }
        static Pc Lantern() { return P("lantern").Sz(2.4,2.7).Br(0.95,1.1).Ft(1.2); }

        // One authored stone ring around the heart, with two lanterns pointing home.
        static void StoneRing(Comp c, double hx, double hz, double padX, double padZ)
        {
            // Face toward the pad so the push into the meadow is legible at touch range.
            double face0 = TurnOf(padX - hx, padZ - hz);
            // Ten runestones on a circle of 8.4 around the heart, offset by 0.05 from the
            // direction that faces the pad. Dir elsewhere takes fractions of a full circle (i /
            // rimN), so these offsets are in turns.
            c.Circle(Runestone(), hx, hz, 8.4, 10, face0 + 0.05, "rs", 0.25, -1, 0, true, true);
            // The two lanterns straddle the pad direction at 0.05 turn on each side, at radius
            // 10.6, just outside the runestone circle. They are indexed 0 and 1 under the "hl"
            // tag.
            double lx, lz; Dir(face0 + 0.05, out lx, out lz);
            c.Put(Lantern(), hx + lx * 10.6, hz + lz * 10.6, "hl", 0, -1, null, true);
            Dir(face0 - 0.05, out lx, out lz);
            c.Put(Lantern(), hx + lx * 10.6, hz + lz * 10.6, "hl", 1, -1, null, true);
        }

        /// <summary>
        /// Returns the river with at most one extra point, placed reach short of the pond centre
        /// along the line from the river's last point. An empty river throws on pts[pts.Count - 1].
        /// </summary>
        static List<double[]> IntoPond(List<double[]> river, double px, double pz, double reach)
        {
            // Copies the list (the point arrays are shared), so the caller's river stays without
            // the extra point for TextRiver and KeepPath.
            List<double[]> pts = new List<double[]>(river);
            double[] last = pts[pts.Count - 1];
            double dx = px - last[0];
            double dz = pz - last[1];
            double len = Math.Sqrt(dx * dx + dz * dz);
            // Adds nothing when the last point is already within reach + 0.5 of the centre, and
            // that includes len of zero. Example: last (29.4, -37.4), pond (26, -27) and reach 3.5
            // give len ≈ 10.94, so the point (27.09, -30.33) is added.
            if (len > reach + 0.5)
            {
                pts.Add(new double[] { px - (dx / len) * reach, pz - (dz / len) * reach });
            }
            return pts;
        }

        // Home protection: the spoken sentence wins over ridges/hills in named meadows.
        static void KeepMeadows(LandBuild land, ValeLayout L, double k)
        {
            foreach (double[] ms in L.Meadows)
            {
                // Reads each entry's first three values as x, z and a radius scaled by k. With k
                // 0.70, an entry holding 17 keeps a disc of 11.9.
                land.KeepDisc(ms[0], ms[1], ms[2] * k, 5);
            }
        }

        // Low standing terrain must stay out of the frame where life lives.
        static void KeepFront(LandBuild land, ValeWorld W, double band)
        {
            // The kept segment runs along the front edge, z = Cz + D/2, and reaches 4 past each
            // side of the width.
            double z = W.Cz + W.D / 2.0;
            land.KeepSeg(-W.W / 2.0 - 4.0, z, W.W / 2.0 + 4.0, z, band, 9);
            // Tall-terrain limits are set as fractions of the world size: 10% of depth in front of
            // Cz, and 36% of width to each side.
            land.TallFrontZ = W.Cz + W.D * 0.10;
            land.TallSideX = W.W * 0.36;
        }

        // One readable curved meadow: pond, monument, gateway, spring, ridge, lookout.
        static Comp HomeMeadow()
        {
            ValeEnv env = HomeEnv(96, 66, -22, "rect", 0.12, 0.75, 0.45, "#86b67e");
            env.Grass = new GrassEnv { Coverage = 0.55, Density = 1.0, BladeH = 1.0, BladeW = 1.1, Variance = 1.0, Color = "#ffffff" };
            Comp c = new Comp(SeedVale, env);
            ValeLayout L = c.L;
            L.Name = "THE VALE"; L.Theme = "authored"; L.Origin = "vale"; L.Dens = 0.45;
            L.Meta = new LayoutMeta { Lab = ValeDesign.LabName, Made = MadeDay };
            // The heart (-13, -35) and water (26, -27) coordinates recur below in StoneRing, the
            // totem, MainPond, IntoPond, the pond planting rings and the camera targets, so they
            // must move together.
            c.DesignHeart(-13, -35, 7.4);
            c.DesignWater(26, -27, 7.5);
            c.Keep(0, -22, 3.5, 1);

            // The river: one curve feeds both the generated stream and the text river.
            List<double[]> river = Smooth(2.5, new[] { 36.5, -46.5, 33.5, -42.5, 31.0, -39.5, 29.4, -37.4 });
            env.TextRiver.On = true; env.TextRiver.Path = river; env.TextRiver.Width = 1.8; env.TextRiver.Color = "#7fe8ff"; env.TextRiver.Speed = 0.8;
            c.KeepPath(river, 1.25, -1);
            c.KeepPath(river, 2.6, 2);
            c.Keep(-25, -19, 13, 1);
            c.Keep(8, -8, 12.5, 1);
            c.Keep(5, -41, 8.5, 1);
            c.Keep(31, -10, 7.0, 1);
            c.Keep(-3, -30, 6.5, 1);

            // Prominent and populated, not two pixels in a far corner.
            c.Meadow(-25, -19, 17, 2.0);
            c.Meadow(8, -8, 16, 2.2);
            c.Meadow(5, -41, 11.5, 1.7);
            c.Meadow(31, -10, 10.0, 1.8);

            // FaceDeg gets the offset from the arch to the heart, (17.5, -33), so the arch faces
            // the heart.
            c.Put(P("arch").Sz(4.3, 4.3), -30.5, -2, "lm", 0, FaceDeg(-13 - (-30.5), -35 - -2), null, true);
            Dir(0.14, out var ox, out var oz);
            // The totem stands 12.8 from the pond centre at turn 0.14 and faces back along (-ox,
            // -oz) toward the pond.
            c.Put(P("totem").Sz(3.7, 3.7).Br(1, 1), 26 + ox * 12.8, -27 + oz * 12.8, "lm", 1, FaceDeg(-ox, -oz), null, true);
            c.Put(P("monolith").Sz(4.1, 4.1).Ht(2.0, 2.0).Wd(1.15, 1.15).Br(0.95, 0.95), -31.5, -44, "lm", 2, 25, null, true);
            c.Put(P("beacon").Sz(5.2, 5.2).Br(1, 1), 21, -46.5, "lm", 3, 0, null, true);
            // Only the arch, monolith and beacon spots are claimed; the totem spot is not.
            c.Claim(-30.5, -2, 2.6);
            c.Claim(-31.5, -44, 1.6);
            c.Claim(21, -46.5, 1.2);

            // Named standing stones around the heart, with two lanterns.
            StoneRing(c, -13, -35, 0, -22);

            c.Put(P("rock").Sz(5.2, 5.2).Ht(1.9, 1.9).Wd(1.9, 1.9).Br(0.95, 0.95), -37.5, -6, "lk", 0, 40, null, true);
            c.Claim(-37.5, -6, 3.6);
            // Six spots ring the lookout rock at (-37.5, -6). Even indices get boulders and odd
            // ones crags, indexed 1 to 6 under "lk", and the pine takes index 9.
            double[][] lump = new double[][] { new[] { -43.0, -11.0 }, new[] { -42.5, 0.5 }, new[] { -32.5, -11.5 }, new[] { -44.5, -5.5 }, new[] { -38.0, 1.5 }, new[] { -38.5, -12.5 } };
            for (int i = 0; i < lump.Length; i++) c.Put(i % 2 == 0 ? Boulder().Sz(4.4, 5.6) : Crag(), lump[i][0], lump[i][1], "lk", 1 + i, -1, null, true);
            c.Put(P("pine2").Sz(4.0, 4.0).Ht(1.7, 1.7), -45.5, 4.5, "lk", 9, -1, null, true);

            LandSpec spec = LandSpec.Natural();
            spec.Ridges = new LandRange(0, 0);
            spec.Terraces = new LandRange(0, 1);
            spec.Hills = new LandRange(2, 3);
            spec.Landmarks = new LandRange(2, 3);
            spec.Groves = new LandRange(1, 2);
            spec.GroveSize = new LandRange(3, 4);
            spec.GiantScale = new LandRange(0.75, 0.95);
            // Every land edit below runs between LandBegin and LandEnd. The Keep calls go first,
            // before any hill, ridge, pond or stream.
            LandBuild land = c.LandBegin(spec);
            KeepMeadows(land, L, 0.70);
            KeepFront(land, c.W, 10);
            land.Hill(40, -50, 6.0, 10, 0.55, 0.30, "spring");
            // The "lookout" hill sits at (-38, -6), under the lookout rock and its boulders.
            land.Hill(-38, -6, 5.5, 12, 0.00, 0.30, "lookout");
            // The ridge runs along z = -51.5 from x -44 to 16, inside the ridge0 to ridge2 scatter
            // rectangles (z -54.5 to -43).
            land.Ridge(-44, -51.5, 16, -51.5, 2.4, 7.0, 0.2);

            // The main pond in the valley floor.
            land.MainPond(26, -27, 7.5, 2.6, 0.55, 1.12, 0.20, 2);

            // The river's last reach is extended to the pond, so the stream has one visible mouth.
            land.Stream(IntoPond(river, 26, -27, 3.5), 3.0, 1.5, 0.20, 31.5, -39.5, 0);
            land.DrawRelief();
            land.DrawGiants();
            land.DrawSurreal();
            land.DrawMinis();
            c.LandEnd();

            // Each preset array is matched by position with the number array after it. The
            // rectangles step from the back ridge toward the valley, with smaller pines further
            // forward.
            c.Scatter(new[] { Pine().Sz(4.2, 5.2).Ht(1.8, 2.3), Pine2().Sz(4.0, 4.8).Ht(1.7, 2.1) }, new[] { 2.0, 1.0 }, c.Rect(-46.5, -54.5, 30, -50.5), 30, "ridge0", 16);
            c.Scatter(new[] { Pine().Sz(3.6, 4.6).Ht(1.5, 1.9), Pine2() }, new[] { 2.0, 1.0 }, c.Rect(-46, -51, 28, -46.5), 26, "ridge1", 16);
            c.Scatter(new[] { Pine().Sz(3.0, 3.8).Ht(1.2, 1.5), Bush(), Oak() }, new[] { 1.6, 1.0, 0.5 }, c.Rect(-46, -47, 26, -43.5), 16, "ridge2", 12);
            c.Scatter(Boulder().Sz(3.6, 5.0).Ht(2.4, 3.2), c.Rect(-44, -54, 26, -48), 6, "crag", 16);
            c.Scatter(new[] { Pine(), Pine2(), Oak() }, new[] { 2.0, 1.0, 0.6 }, c.Rect(-46.5, -45.5, -39.5, -16), 12, "west", 12);
            c.Scatter(new[] { Fern(), Shroom(), Bush() }, new[] { 2.0, 1.4, 0.8 }, c.Rect(-46, -47, 28, -42.5), 40, "ridgefoot", 12);
            c.Scatter(Moss(), c.Rect(-46, -54, 30, -42), 10, "ridgemoss", 12);
            c.Scatter(Stone(), c.Rect(-44, -50, 26, -43), 8, "ridgestone", 12);
            // The willow, reed, pondfoot and beach rings all centre on the water at (26, -27).
            // Reed and beach share radii 8.1 to 9.7 and differ only in their last two values.
            c.Scatter(Willow(), c.Ring(26, -27, 13.7, 16, 0.7, 1.1), 7, "willow", 24);
            c.Scatter(Reed(), c.Ring(26, -27, 8.1, 9.7, 0.56, 1.18), 44, "reed", 10);
            c.Scatter(new[] { Fern(), Shroom(), Flower() }, new[] { 1.4, 1.0, 1.0 }, c.Ring(26, -27, 9.9, 16.5, 0.62, 1.12), 26, "pondfoot", 12);
            c.Scatter(Pebbles(), c.Ring(26, -27, 8.1, 9.7, 0.12, 0.62), 7, "beach", 12);
            c.Scatter(new[] { Reed(), Fern() }, new[] { 1.0, 1.0 }, c.Band(river, 1.5, 1.8), 18, "bank", 12);
            c.Scatter(new[] { Pine(), Oak(), Bush() }, new[] { 1.0, 1.0, 1.0 }, c.Rect(40, -45, 46.5, 6), 10, "east", 12);
            c.Scatter(new[] { Bush(), Fern(), Stone(), Pebbles() }, new[] { 1.2, 1.4, 0.6, 0.6 }, c.Disc(-37, -4.5, 13), 24, "lkfoot", 12);

            // Unlike the landmarks, these oaks are put with false as their last argument.
            c.Put(Oak(), -42, -27, "oak", 0, -1, null, false);
            c.Put(Oak(), 20.5, -16.5, "oak", 1, -1, null, false);
            c.Put(Oak(), -9, -48, "oak", 2, -1, null, false);
            c.Put(Oak(), 40, -30, "oak", 3, -1, null, false);

            // Flowers in bounded discs over the meadows.
            c.Scatter(Flower(), c.Disc(-25, -19, 15), 40, "fl1", 12);
            c.Scatter(Flower(), c.Disc(8, -8, 14), 38, "fl2", 12);
            c.Scatter(Flower(), c.Disc(5, -41, 10), 18, "fl3", 12);
            c.Scatter(Flower(), c.Disc(31, -10, 9), 16, "fl4", 12);
            c.Scatter(Pebbles(), c.Pad(), 16, "dec", 12);

            // Contract: the front of the view is never tall standing visual cover.
            c.Scatter(new[] { Fern(), Bush(), Shroom() }, new[] { 1.0, 0.8, 0.8 }, c.Rect(-46, 2, 46, 9.5), 22, "front", 12);

            // Guide stations: one shelter and two paths.
            c.Slot("shelter", -29, -29);
            c.Slot("path", 12, -36);
            c.Slot("path", -4, -9);
            // Named home camera views.
            c.View("home", 0.30, 1.0, 62, -3, 1.5, -25, true);
            c.View("the heart", 0.55, 0.92, 26, -13, 1.2 + c.GroundAt(-13, -35), -35, false);
            c.View("the pond", -0.35, 0.95, 30, 26, 1.0 + c.GroundAt(35, -27), -27, false);
            c.View("the lookout", 1.05, 0.95, 26, -36, 2.0 + c.GroundAt(-36, -4), -4, false);
            c.View("the ridge", 0.05, 1.12, 44, -4, 3.0 + c.GroundAt(-4, -46), -46, false);
            return c;
        }

        static Comp PocketCrater()
        {
            ValeEnv env = HomeEnv(88, 88, -34, "round", 0.0, 0.55, 0.6, "#5f8c60");
            env.Grass = new GrassEnv { Coverage = 0.46, Density = 1.0, BladeH = 0.9, BladeW = 1.1, Variance = 1.1, Color = "#e8ffe8" };
            Comp c = new Comp(SeedSmall, env);
            ValeLayout L = c.L;
            L.Name = "THE CLOSE VALE"; L.Theme = "authored"; L.Origin = "small"; L.Dens = 0.42;
            L.Meta = new LayoutMeta { Lab = ValeDesign.LabName, Made = MadeDay };
            c.DesignHeart(-12, -46, 7.4);
            c.DesignWater(11, -55, 6.5);
            c.Keep(0, -34, 3.5, 1);
            // Keeps a 25.5 disc around the crater centre (0, -34), the same centre that the rim,
            // lanterns, moss and floor scatters use.
            c.Keep(0, -34, 25.5, 1);
            c.Meadow(4, -22, 13, 1.8);
            c.Meadow(-23, -30, 11, 1.6);
            c.Meadow(22, -38, 10, 1.6);

            // The crater rim: 44 stones around the floor, with one low notch of smaller stones set slightly wider.
            int rimN = 44;
            for (int i = 0; i < rimN; i++)
            {
                // s is the stone's fraction of a full circle plus a small jitter from J.
                double s = (double)i / rimN + c.J("rimA", i, 0.004);
                // This wraps s - 0.25 into about -0.5 to 0.5, so the notch is every stone within
                // 0.075 turn of 0.25. Before jitter, that means i = 8 to 14 (s 0.182 to 0.318).
                bool notch = Math.Abs(s - 0.25 - Math.Floor(s - 0.25 + 0.5)) < 0.075;
                double rr = (notch ? 40.0 : 39.0) + c.J("rimR", i, 1.2);
                double ddx, ddz; Dir(s, out ddx, out ddz);
                // Notch stones use the low Stone preset at radius 40. The rest alternate: i % 3 ==
                // 1 gets a large boulder, and the others get tall rock2 at radius 39.
                Pc rim = notch ? Stone() : (i % 3 == 1 ? Boulder().Sz(4.6, 6).Ht(2.4, 3.4).Wd(1.3, 1.7) : P("rock2").Sz(3.8, 5).Ht(3.6, 4.8).Wd(1.1, 1.5).Tilt(0.10).Br(0.78, 1.02).Ft(0.65));
                c.Put(rim, 0 + ddx * rr, -34 + ddz * rr, "rim", i, -1, null, false);
            }

            // FaceDeg gets (11.5, -34.5), the offset from the arch to the crater centre.
            c.Put(P("arch").Sz(4.0, 4.0), -11.5, 0.5, "lm", 0, FaceDeg(11.5, -34.5), null, true);
            c.Claim(-11.5, 0.5, 2.4);
            Dir(0.93, out var sax, out var saz);
            // Same pattern as the vale totem: 11.8 from the spring pond at turn 0.93, facing back
            // toward it.
            c.Put(P("totem").Sz(3.6, 3.6), 11 + sax * 11.8, -55 + saz * 11.8, "lm", 1, FaceDeg(-sax, -saz), null, true);
            c.Put(P("bigcrystal").Sz(4.0, 4.0).Ht(1.7, 1.7).Wd(1.2, 1.2).Tint(0.52, 0.0, 0.35, 0.0).Br(1.05, 1.05), -6, -68.5, "lm", 2, 30, null, true);
            c.Claim(-6, -68.5, 2.2);
            c.Put(P("beacon").Sz(5.0, 5.0), 33, -31, "lm", 3, 0, null, true);

            LandSpec spec = LandSpec.Natural();
            spec.Ridges = new LandRange(0, 0);
            spec.Terraces = new LandRange(0, 0);
            spec.Hills = new LandRange(2, 3);
            spec.Landmarks = new LandRange(1, 2);
            spec.Groves = new LandRange(1, 1);
            spec.GroveSize = new LandRange(3, 4);
            spec.Swells = new LandRange(2, 4);
            spec.Hollows = new LandRange(2, 3);
            spec.GiantScale = new LandRange(0.75, 0.95);
            LandBuild land = c.LandBegin(spec);
            KeepMeadows(land, L, 0.75);
            KeepFront(land, c.W, 9);
            land.Hill(-11, -66.5, 6.0, 9, 0.33, 0.30, "spring");
            land.Hill(26.5, -9.5, 5.5, 9, 0.62, 0.30, "eastrim");
            for (int i = 0; i < 12; i++)
            {
                double s = (i + 0.5) / 12;
                // Skips spots within 0.09 turn of 0.25, so the bumps leave the notch low. Of the
                // twelve spots, s 0.208 and 0.292 (i = 2, 3) are skipped.
                if (Math.Abs(s - 0.25 - Math.Floor(s - 0.25 + 0.5)) < 0.09) continue;
                Dir(s, out var dx, out var dz);
                double x = 0 + dx * 38.5;
                double z = -34.0 + dz * 38.5;
                // Each remaining spot at radius 38.5 is bumped only where land.Ok accepts it.
                if (land.Ok(x, z, 4, 1, -20)) land.Bump(x, z, 8.5, 2.6, 0.20);
            }
            // Counts the bump ring as one ridge in land.Stats, although spec.Ridges is 0 to 0.
            land.Stats.Ridges++;
            land.MainPond(11, -55, 6.5, 2.4, 0.55, 1.1, 0.7, 2);
            // Here TextRiver and KeepPath are set after the stream is laid. IntoPond copies the
            // list, so they still get the river without the pond point.
            List<double[]> river = Smooth(2.0, new[] { -7.0, -63.5, -3.0, -61.0, 0.0, -59.8, 2.4, -58.8 });
            land.Stream(IntoPond(river, 11, -55, 3.0), 2.8, 1.45, 0.20, 0.5, -59.5, 0);
            env.TextRiver.On = true; env.TextRiver.Path = river; env.TextRiver.Width = 1.6; env.TextRiver.Color = "#7fe8ff"; env.TextRiver.Speed = 0.8;
            c.KeepPath(river, 1.15, -1);
            c.KeepPath(river, 2.5, 2);
            land.DrawRelief();
            land.DrawGiants();
            land.DrawSurreal();
            land.DrawMinis();
            c.LandEnd();

            // A SHELTERED GLEN, not a prairie: trees owning the inner rim frame the open floor so the sightlines
            // read as threshold -> trees -> meadow.
            c.Scatter(new[] { Boulder().Sz(3.6, 4.8).Ht(1.8, 2.6), Crag(), Stone() }, new[] { 1.0, 1.2, 0.8 }, c.Ring(0, -34, 34, 36.8, 0.36, 1.14), 26, "rim2", 16);
            c.Scatter(new[] { Pine2(), Pine() }, new[] { 1.0, 1.0 }, c.Ring(0, -34, 33.5, 41.5, 0.38, 1.12), 20, "rimpine", 16);
            c.Scatter(Reed(), c.Ring(11, -55, 7.1, 8.7, 0.55, 1.15), 30, "reed", 10);
            c.Scatter(new[] { Fern(), Shroom() }, new[] { 1.4, 1.0 }, c.Ring(11, -55, 8.9, 14.5, 0.55, 1.15), 22, "springfoot", 12);
            c.Scatter(Pebbles(), c.Ring(11, -55, 7.1, 8.7, 0.12, 0.55), 6, "beach", 12);

            // Rim lanterns: the threshold reads as a place.
            for (int i = 0; i < 9; i++)
            {
                // Nine lanterns at radius 30.5 from turn 0.33 to 1.05 in steps of 0.09, a
                // 0.72-turn arc.
                Dir(0.33 + i * 0.09, out var dx, out var dz);
                c.Put(Lantern(), 0 + dx * 30.5, -34 + dz * 30.5, "lan", i, -1, null, false);
            }

            // Radii 26.5 to 35 run from the 25.5 kept floor disc out past the lantern line.
            c.Scatter(new[] { Fern(), Shroom(), Bush() }, new[] { 2.0, 1.6, 1.0 }, c.Ring(0, -34, 26.5, 35, 0, 1.0), 76, "rimfoot", 12);
            c.Scatter(Moss(), c.Disc(0, -34, 36), 40, "moss", 12);
            c.Scatter(Shroom().Sz(1.4, 2.2), c.Disc(0, -34, 26), 34, "floorshroom", 12);
            c.Scatter(Flower(), c.Disc(4, -22, 12), 24, "fl1", 12);
            c.Scatter(Flower(), c.Disc(-23, -30, 10), 16, "fl2", 12);
            c.Scatter(Flower(), c.Disc(22, -38, 9), 14, "fl3", 12);
            c.Slot("shelter", -26, -40);
            c.Slot("path", 16, -27);
            c.Slot("path", -2, -18);
            c.View("home", 0.30, 0.98, 58, 0, 1.5, -37, true);
            c.View("the heart", 0.50, 0.92, 24, -12, 1.2 + c.GroundAt(-12, -46), -46, false);
            c.View("the spring", -0.30, 0.95, 26, 11, 1.0 + c.GroundAt(18, -55), -55, false);
            // "the pass" looks from the crater centre x toward the arch side at z -2, 2.0 above
            // the ground there.
            c.View("the pass", 0.0, 1.15, 30, 0, 2.0 + c.GroundAt(0, -2), -2, false);
            return c;
        }
    }
}
