using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using HabitatMath = Buddies.Habitat.Kit.ValeMath;
namespace Buddies.Arena.Kit
{
    /// <summary>The fight ground: the themed habitat world with a flat clearing carved out for the duel.
    /// The same theme carves the same site everywhere.</summary>
    public sealed class ArenaSite
    {
        public ValeLayout Layout;            // the site (layout: seed, patch, placed)
        public ValeWorld World;
        public string Theme, Name, WorldSeed;
        public double X, Z;           // the clearing's centre on the patch
        public double Y;                  // the flat height all arena geometry stands at
        public int Removed, Kept;
        public double RiverDist;      // nearest bank
    }

    /// <summary>Site selection and clearance. A separate type from ArenaSite so the
    /// site stays plain data.</summary>
    public static class ArenaVale
    {
        /// <summary>Clearance radii: every bending piece within R_ALL of the site centre goes, and every
        /// non-soft piece within R_SOLID.</summary>
        public const double R_ALL = 5.2, R_SOLID = 13.5;

        /// <summary>Site search range from the natural centre, in tiles.</summary>
        public const double SEARCH = 14.0;
        public const double RIVER_CLEAR = 4.5;  // keep-out from the river bank

        /// <summary>The fighting lane: bending pieces within LANE_R whose bearing lies in LANE_A0..LANE_A1 are cleared.</summary>
        public const double LANE_A0 = -60.0, LANE_A1 = 60.0, LANE_R = 36.0;
        /// <summary>
        /// Home spots lie HOME_HALF either side of the centre along x; the tilt scan spans
        /// LANE_HALF.
        /// </summary>
        public const double HOME_HALF = 2.9, LANE_HALF = 4.4;
        public const double HOMES_MAX = 0.08, TILT_W = 12.0;
        public const double FLAT_R = 6.6, FLAT_BLEND = 5.0;

        /// <summary>Height difference between the two home spots either side of (x, z).</summary>
        public static double HomesDiff(HabitatMath.Terrain t, double x, double z) => Math.Abs(t.Y(x - HOME_HALF, z) - t.Y(x + HOME_HALF, z));

        /// <summary>Largest height deviation along the lane through (x, z).</summary>
        public static double LaneTilt(HabitatMath.Terrain t, double x, double z)
        {
            double y0 = t.Y(x, z), tilt = 0.0;
            // 25 samples at i/12 of LANE_HALF, covering −4.4..+4.4 around x.
            for (int i = -12; i <= 12; i++)
                tilt = Math.Max(tilt, Math.Abs(t.Y(x + i / TILT_W * LANE_HALF, z) - y0));
            return tilt;
        }

        /// <summary>Bearing in degrees of an offset from the site centre.</summary>
        public static double Bearing(double dx, double dz) => Math.Atan2(-dx, dz) * 180.0 / Math.PI;

        public static ArenaSite Build(string theme)
        {

            // An unknown theme falls back to the first theme.
            string t = Array.IndexOf(Turf.Themes, theme) >= 0 ? theme : Turf.Themes[0];


            // The world: this session's theme.
            string worldSeed = Turf.WorldSeed(t);
            ValeLayout L = ValeGen.Classic(worldSeed, t);
            var world = HabitatMath.WorldOf(L);

            var site = new ArenaSite { Layout = L, World = world, Theme = t, Name = Turf.Names[Array.IndexOf(Turf.Themes, t)], WorldSeed = worldSeed };

            // sample the river path so the site search can keep off the bank
            var pts = new List<double[]>();
            if (L.Env != null && L.Env.TextRiver != null && L.Env.TextRiver.On && L.Env.TextRiver.Path != null) {
                var path = L.Env.TextRiver.Path;
                // Six samples per segment; the last path point itself is never added.
                for (int i = 0; i + 1 < path.Count; i++)
                    for (int s = 0; s < 6; s++) {
                        double f = s / 6.0;
                        pts.Add(new[] { path[i][0] + (path[i + 1][0] - path[i][0]) * f,
                                        path[i][1] + (path[i + 1][1] - path[i][1]) * f });
                    }
            }

            // Site search: pick the minimiser of |x|+|z| plus penalties for river proximity,
            // uneven homes and lane tilt.
            double bx = world.W / 2.0 - 8, bz = world.D / 2.0 - 8;
            var bestDiff = double.MaxValue;
            var bestX = 0.0; var bestZ = world.Cz; var bestRiver = 999.0;

            var terrain = new HabitatMath.Terrain(L.Seed, world, L.Env != null);
            // Unit steps; the 1e-9 keeps the upper bound in the loop despite rounding.
            for (double x = -Math.Min(SEARCH, bx); x <= Math.Min(SEARCH, bx) + 1e-9; x++)
                for (double z = -Math.Min(SEARCH, bz); z <= Math.Min(SEARCH, bz) + 1e-9; z++) {
                    // z is searched around world.Cz, while x is searched around zero.
                    double zz = world.Cz + z;
                    double river = 999;
                    foreach (var p in pts) { double dx = p[0] - x, dz = p[1] - zz; river = Math.Min(river, Math.Sqrt(dx * dx + dz * dz)); }
                    double hd = HomesDiff(terrain, x, zz);
                    // River and uneven-home penalties start at 1000 and 500, so any site that
                    // avoids them beats one that does not; tilt is always added at weight TILT_W.
                    double diff = Math.Abs(x) + Math.Abs(z) + (river < RIVER_CLEAR ? 1000.0 + (RIVER_CLEAR - river) * 100.0 : 0.0) + (hd > HOMES_MAX ? 500.0 + hd * 100.0 : 0.0) + TILT_W * LaneTilt(terrain, x, zz);
                    // Only a strictly smaller score replaces the best, so on ties the first site
                    // in scan order is kept.
                    if (diff < bestDiff - 1e-9) { bestDiff = diff; bestX = x; bestZ = zz; bestRiver = river; }
                }
            site.X = bestX; site.Z = bestZ; site.RiverDist = bestRiver;
            // the flat disc: radius 6.6, blend 5, at the mean raw height of the two home spots
            double eleven = (terrain.Raw(bestX - HOME_HALF, bestZ) + terrain.Raw(bestX + HOME_HALF, bestZ)) * 0.5;
            // The literals match FLAT_R and FLAT_BLEND.
            L.FlatDisc = new[] { bestX, bestZ, 6.6, 5, eleven };

            // carve: nothing moves, pieces are only kept or removed.
            var kept = new List<Placed>(L.Placed.Count);
            foreach (var p in L.Placed)
            {
                double pdx = p.X - bestX, pdz = p.Z - bestZ;
                double dist = Math.Sqrt(pdx * pdx + pdz * pdz);
                string cls = ValePhys.ClassOf(p.K, L.Phys);
                bool noBend = ValePhys.NoBend(p.K);
                double bearing = Bearing(pdx, pdz);
                // Bearing 0 is straight along +z; the lane is the 120° wedge from −60 to 60
                // degrees.
                bool inLane = dist < LANE_R && bearing >= LANE_A0 && bearing <= LANE_A1 && !noBend;

                // Pieces that are not bending stay inside R_ALL and in the lane unless they fall
                // under the non-soft rule.
                if ((dist < R_ALL && !noBend) || (dist < R_SOLID && cls != "soft") || inLane) site.Removed++;
                else kept.Add(p);
            }
            // The layout's placed list is replaced in place, so the returned Layout holds only the
            // kept pieces.
            L.Placed.Clear();
            L.Placed.AddRange(kept);
            site.Kept = kept.Count;

            // same composition the renderer runs — the flat makes this exactly the chosen height.
            site.Y = new HabitatMath.Terrain(L.Seed, world, L.Env != null) { Flat = L.FlatDisc }.Y(bestX, bestZ);


            return site;
        }
    }
}
