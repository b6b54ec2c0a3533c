using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Stage;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// Every structure blueprint as data: positions, rotations and scales of each
    /// structure's parts, keyed by the same names the blueprints carry.
    /// Ground parts follow the terrain in KitBake.PartY.
    /// </summary>
    public static class StructureParts
    {
        /// <summary>
        /// Stick lengths are divided by this, so a target length L becomes a scale of L / 0.94
        /// along the stick's axis.
        /// </summary>
        private const double STICK = 0.94;

        private static readonly Dictionary<string, StructurePart[]> _cache
            = new Dictionary<string, StructurePart[]>();

        private static readonly StructurePart[] None = new StructurePart[0];

        /// <summary>All the model's parts for a structure, or an empty set when no
        /// such structure exists. Deterministic and cached.</summary>
        public static StructurePart[] Of(string key)
        {
            if (key == null) return None;
            StructurePart[] hit;
            if (_cache.TryGetValue(key, out hit)) return hit;
            StructurePart[] parts;
            switch (key)
            {
                case "path": parts = Path(); break;
                case "shelter": parts = Shelter(); break;
                case "wall": parts = Wall(); break;
                case "arch": parts = Arch(); break;
                case "lantern": parts = Lantern(); break;
                case "shrine": parts = Shrine(); break;
                case "hearth": parts = MeetingHearth(); break;
                case "bridge": parts = BridgeLook.Placeholder(); break;
                default: parts = None; break;
            }
            // Unknown keys are cached as the shared empty array too, so callers must never write
            // into a returned array.
            _cache[key] = parts;
            return parts;
        }

        /// <summary>How many parts a structure has.</summary>
        public static int Count(string key) => Of(key).Length;

        /// <summary>How many parts of a structure are built after a given number of
        /// pieces: the built fraction of the final stage's need, rounded. A bridge
        /// past its second stage shows at least its first 16 parts.</summary>
        public static int Solid(string key, int pieces)
        {
            BlueprintSpec b = World2DBuild.Of(key);
            int all = Count(key);
            if (b == null || all == 0) return 0;
            // Need[2] is read unguarded, so every blueprint with parts must carry at least three
            // stage needs.
            int total = b.Need[2];
            if (total <= 0) return all;                 // nothing needed: all visible
            // The piece count is clamped to 0..Need[2] before dividing. Negative counts show
            // nothing and extra pieces show everything. For example, 7 of 20 pieces for a 12-part
            // model gives 0.35 × 12 + 0.5 = 4.7, so 4 parts show.
            double f = Math.Max(0, Math.Min(total, pieces)) / (double)total;
            int n = Math.Min(all, (int)Math.Floor(f * all + 0.5));
            // At or past the second stage's need, a bridge keeps at least its first 16 parts
            // visible, whatever the rounded fraction says, capped at the part count.
            if (key == "bridge" && b.Need.Length > 1 && pieces >= b.Need[1])
                n = Math.Min(all, Math.Max(n, 16));
            return n;
        }

        private static StructurePart P(string kit, bool scenery,
            double x, double y, double z,
            double rx, double ry, double rz,
            double sx, double sy, double sz, bool ground = false)
        {
            return new StructurePart
            {
                Kit = kit, Scenery = scenery,
                X = (float)x, Y = (float)y, Z = (float)z,
                Rx = (float)rx, Ry = (float)ry, Rz = (float)rz,
                Sx = (float)sx, Sy = (float)sy, Sz = (float)sz,
                Ground = ground
            };
        }

        // A seeded jitter in -1..1: same index and salt, same value, every build.
        private static double J(int i, int salt)
        {
            // Integer hash with wrap-around multiplies. Only the low 16 bits feed the result, so
            // the output is quantized to 65536 steps across -1..1.
            int h = unchecked(((i + 1) * -1640531535) ^ ((salt + 7) * 40503));
            // The unsigned shifts keep the sign bit from smearing into the mixed value.
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1540483477);
            h = unchecked(h ^ (int)((uint)h >> 15));
            double u01 = (uint)(h & 0xFFFF) / 65535.0;
            return u01 * 2.0 - 1.0;
        }

        // The rotation that maps a stick's local +Y onto the given direction.
        private static void Along(double dx, double dy, double dz, out double ry, out double rz)
        {
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A zero-length direction leaves the stick unrotated, which avoids dividing by zero.
            if (len < 1e-9) { ry = 0; rz = 0; return; }
            dx /= len; dy /= len; dz /= len;
            // Clamping guards Asin against dy drifting just past ±1 after normalizing.
            rz = Math.Asin(Math.Max(-1.0, Math.Min(1.0, dy)));
            // The yaw is taken in the XZ plane, with -dz because positive ry turns +X toward -Z.
            // Together with rz as the pitch, this turns local +Y onto (dx, dy, dz).
            ry = Math.Atan2(-dz, dx);
        }

        public static StructurePart[] Stakes(double R, int id)
        {
            double a = R + 0.35;
            // Aims for about one stake per 1.4 units of circumference, clamped to 8..14. For
            // example, R = 2 gives a = 2.35, a circumference of about 14.8, and 11 stakes.
            int n = Math.Max(8, Math.Min(14, (int)Math.Round(2 * Math.PI * a / 1.4)));
            // The golden-ratio fraction spreads the start angles of neighbouring ids around the
            // ring.
            double start = (id * 0.61803398875) % 1.0 * 2 * Math.PI;   // id-seeded start angle
            var r = new StructurePart[n];
            for (int j = 0; j < n; j++)
            {
                double ang = start + j * 2 * Math.PI / n;
                double t = 0.10 + 0.04 * Math.Sin(j * 2.7 + id);       // natural lean, same each build
                r[j] = P("stick", false,
                    Math.Cos(ang) * a, 0.395, Math.Sin(ang) * a,
                    t * Math.Sin(ang), j * 1.3, Math.PI / 2 - t * Math.Cos(ang),
                    0.95 / STICK, 4.5, 1.6, true);
            }
            return r;
        }

        /// <summary>Path: twelve pebbles laid alternately either side of a gentle
        /// curve, every size jittered, following the ground.</summary>
        private static StructurePart[] Path()
        {
            var r = new List<StructurePart>();
            string[] K = { "pebble_b", "pebble", "pebble_a" };
            double[][] SZ = { new[] { 1.0, 0.9, 0.95 }, new[] { 1.1, 0.4, 1.2 }, new[] { 1.15, 0.38, 1.3 } };
            const int N = 12;
            for (int t = 0; t < N; t += 1)
            {
                // u runs evenly from -3.1 to 3.1 along the path. The curve's x offset is a sine of
                // u, and dx is its slope.
                double u = -3.1 + 6.2 * t / (N - 1);
                double y = 0.8 * Math.Sin(Math.PI * u / 3.1);
                double dx = 0.8 * (Math.PI / 3.1) * Math.Cos(Math.PI * u / 3.1);
                // inv normalizes the perpendicular (1, -dx), so each pebble sits 0.42 units off
                // the curve wherever it bends.
                double inv = 1.0 / Math.Sqrt(1.0 + dx * dx);
                double off = (t % 2 == 0 ? 1 : -1) * 0.42;
                int k = t % 3;
                double base0 = 0.9 * (1.0 + 0.10 * J(t, 1));
                r.Add(P(K[k], false,
                    y + off * inv + 0.06 * J(t, 2),
                    0.02,
                    u - off * dx * inv + 0.06 * J(t, 3),
                    0.05 * J(t, 4), Math.Atan(dx) + 0.5 * J(t, 5), 0.05 * J(t, 6),
                    SZ[k][0] * base0, SZ[k][1], SZ[k][2] * base0, true));
            }
            return r.ToArray();
        }

        /// <summary>Shelter: platform, four corner uprights, two beams, sloped side
        /// sticks, then a seeded cover of leaves along the slope.</summary>
        private static StructurePart[] Shelter()
        {
            var r = new List<StructurePart>();
            r.Add(P("platform", true,
                0, 0.0, 0, 0, 0, 0,
                3.8, 2.4, 3.4, false));
            // four corner uprights, the front pair taller
            double[] ex = { -1.7, 1.7, -1.7, 1.7 }, ez = { 1.25, 1.25, -1.25, -1.25 };
            double[] hs = { 3.0, 3.0, 1.9, 1.9 };
            for (int i = 0; i < 4; i += 1)
            {
                r.Add(P("stick", false,
                    ex[i], 0.24 + hs[i] / 2.0, ez[i], 0, 0.3 * J(i, 11), Math.PI / 2 + 0.03 * J(i, 12),
                    hs[i] / STICK, 8, 2.8, false));
            }
            // front and back beams
            r.Add(P("stick", false,
                0, 3.0 + 0.24, 1.25,
                0, 0.02 * J(20, 13), 0,
                3.9 / STICK, 7.0, 2.6, false));
            r.Add(P("stick", false,
                0, 1.9 + 0.24, -1.25,
                0, 0.02 * J(21, 13), 0,
                3.9 / STICK, 7.0, 2.6, false));
            // sloped side sticks on both sides
            double R2 = 1.10, rise = 2.5, pitch = Math.Atan2(R2, rise);
            // The extra 0.3 lets the sloped side sticks run past the slope's ends.
            double len = Math.Sqrt(R2 * R2 + rise * rise) + 0.3;
            double hb = 2.81;
            foreach (int side in new[] { -1, 1 })
            {
                r.Add(P("stick", false,
                    side * 1.7, hb, 0,
                    -pitch, -Math.PI / 2, 0,
                    len / STICK, 7.0, 2.6, false));
            }
            // seeded leaf cover along the slope
            {
                double[] rows = { -1.2, -0.6, 0.0, 0.6, 1.2 };   // across the slope
                double[] cols = { -1.55, -0.93, -0.31, 0.31, 0.93, 1.55 }; // along x
                int li = 0;
                for (int rw = 0; rw < rows.Length; rw += 1)
                {
                    for (int cl = 0; cl < cols.Length; cl += 1)
                    {
                        double across = rows[rw];
                        // li % 5 is checked first, so leaf_a wins wherever both patterns match.
                        // Most of the 30 leaves stay "leaf".
                        string leaf = (li % 5 == 2) ? "leaf_a" : ((li % 7 == 4) ? "leaf_b" : "leaf");
                        r.Add(P(leaf, false,
                            cols[cl] + 0.08 * J(li, 31),
                            hb + 0.16 + across * Math.Sin(pitch) + 0.015 * (cl % 2) + 0.012 * rw,
                            across * Math.Cos(pitch),
                            -pitch, 0.12 * J(li, 32), 0.04 * J(li, 33),
                            2.3, 2.6, 3.3, false));
                        li += 1;
                    }
                }
            }
            return r.ToArray();
        }

        private static StructurePart WallStone(string kit, double x, double y,
            double sx, double sy, double sz, int n)
        {
            // The wall bows as a parabola in z, and each stone yaws by the arc's slope so it lies
            // along the curve.
            double a = -0.4 + 0.1 * x * x;
            double slope = Math.Atan(0.2 * x);
            return P(kit, false, x, y, a,
                0.07 * J(n, 43), -slope + 0.22 * J(n, 44), 0.07 * J(n, 45), sx, sy, sz);
        }

        /// <summary>Wall (low dry wall): stones along a gentle arc, three courses
        /// of slightly shrinking stones, plus a coping row. Mesh instances only.</summary>
        private static StructurePart[] Wall()
        {
            var r = new List<StructurePart>();
            string[] K = { "pebble", "pebble_a", "pebble_b" };
            double[][] CELL = { new[] { -2.5, -1.5, -0.5, 0.5, 1.5, 2.5 }, new[] { -2.8, -2.0, -1.0, 0.0, 1.0, 2.0, 2.8 }, new[] { -2.5, -1.5, -0.5, 0.5, 1.5, 2.5 } };
            double[] YB = { 0.24, 0.74, 1.22 };
            int n = 0;
            for (int tier = 0; tier < 3; tier += 1)
            {
                for (int ci = 0; ci < CELL[tier].Length; ci += 1)
                {
                    double x = CELL[tier][ci];
                    // Only the ±2.8 cells of the middle course count as ends and get the 0.72 size
                    // factor.
                    bool end = Math.Abs(x) > 2.7;
                    string kit = K[(n * 2 + tier) % 3];
                    double k1 = (end ? 0.72 : 1.0) * (1.0 - 0.05 * tier) * (1 + 0.08 * J(n, 41));
                    double sx = kit == "pebble_b" ? 1.15 : kit == "pebble" ? 1.25 : 1.30;
                    double sy = kit == "pebble_b" ? 2.0 : 0.95;
                    double sz = kit == "pebble_b" ? 0.85 : 1.10;
                    r.Add(WallStone(kit, x, YB[tier] + 0.03 * J(n, 42),
                        sx * k1, sy * k1, sz * k1, n));
                    n += 1;
                }
            }
            for (int ci = 0; ci < 5; ci += 1)
            {
                double x = -2.0 + ci;
                r.Add(WallStone("pebble_b", x, 1.62,
                    1.20, 0.90, 1.00, n));
                n += 1;
            }
            return r.ToArray();
        }

        /// <summary>Arch: two seeded pebbles at each pillar's foot, twin pillars
        /// turned slightly inward, the arch piece across, a keystone and two
        /// sticks along the top.</summary>
        private static StructurePart[] Arch()
        {
            var r = new List<StructurePart>();
            int n = 0;
            for (int side = -1; side <= 1; side += 2)
            {
                for (int j = 0; j < 2; j += 1)
                {
                    r.Add(P(n % 2 == 0 ? "pebble" : "pebble_a", false,
                        side * (1.75 + (j == 0 ? 0.12 : 0.05)), 0.2,
                        j == 0 ? 0.46 : -0.46,
                        0.06 * J(n, 51), 0.5 * J(n, 52), 0.06 * J(n, 53),
                        1.15, 0.9, 1.10));
                    n += 1;
                }
            }
            r.Add(P("pillar", true,
                -1.75, 0.0, 0,
                0, 0.2, 0, 3.2, 2.6, 3.2));
            r.Add(P("pillar", true,
                1.75, 0.0, 0,
                0, -0.2, 0, 3.2, 2.6, 3.2));
            r.Add(P("arch", true,
                0, 2.6, 0,
                0, 0, 0, 25.0 / 6.0, 2.0, 5.0));
            // keystone, then two sticks either side of the middle
            r.Add(P("pebble_b", false,
                0, 4.4, 0,
                0, 0.3, 0, 1.10, 1.0, 1.0));
            for (int zz = -1; zz <= 1; zz += 2)
            {
                r.Add(P("stick", false,
                    0, 4.26, zz * 0.28,
                    0, 0.03 * zz, 0,
                    4.2 / STICK, 6.0, 2.2));
            }
            return r.ToArray();
        }

        /// <summary>Lantern: three leaning stilts meeting under a collar of three
        /// crossed sticks, a top stick, and the lantern on top.</summary>
        private static StructurePart[] Lantern()
        {
            // Three stilts: foot on the ground ring, tops on a small shared circle.
            var r = new List<StructurePart>();
            for (int i = 0; i < 3; i += 1)
            {
                double ang = i * 2 * Math.PI / 3.0 + 0.4;
                double x0 = Math.Cos(ang) * 0.8, z0 = Math.Sin(ang) * 0.8;
                double tx = Math.Cos(ang) * 0.14, tz = Math.Sin(ang) * 0.14;
                double ty = 1.25;
                double ry, rz;
                Along(tx - x0, ty, tz - z0, out ry, out rz);
                // Sizes the stilt to the full distance from its foot to its top. The stick is
                // centred at the midpoint, so it spans both ends.
                double ln = Math.Sqrt((tx - x0) * (tx - x0) + ty * ty + (tz - z0) * (tz - z0));
                r.Add(P("stick", false,
                    (x0 + tx) / 2, ty / 2, (z0 + tz) / 2,
                    0, ry, rz, ln / STICK, 7.0, 2.6));
            }
            for (int d = 0; d < 3; d += 1)
            {
                double ang = d * 2 * Math.PI / 3.0 + 1.20;
                r.Add(P("stick", false,
                    Math.Cos(ang) * 0.1, 1.6, Math.Sin(ang) * 0.1,
                    0, 0.70 * d, Math.PI / 2 + 0.015 * (d - 1),
                    3.2 / STICK, 8, 2.8));
            }
            r.Add(P("stick", false,
                0, 1.92, 0,
                0, 0.70, 0,
                0.9 / STICK, 7.0, 2.6));
            r.Add(P("lantern", true,
                0, 2.0, 0,
                0, 0.4, 0,
                2.4, 1.6, 2.4));
            return r.ToArray();
        }

        /// <summary>Shrine: a plinth with a pebble at each corner, the runestone
        /// at its back, two lanterns, the torii in front, a few leaves and two
        /// sticks on the plinth.</summary>
        private static StructurePart[] Shrine()
        {
            var r = new List<StructurePart>();
            r.Add(P("platform", true,
                0, 0.0, 0,
                0, 0, 0, 3.0, 2.6, 2.6));
            string[] PK = { "pebble", "pebble_a", "pebble_b", "pebble" };
            double[] PX = { -1.45, 1.45, -1.45, 1.45 }, PZ = { 1.05, 1.05, -1.05, -1.05 };
            for (int c = 0; c < 4; c += 1)
            {
                r.Add(P(PK[c], false, PX[c], 0.16, PZ[c],
                    0.08 * J(c, 61), 0.6 * J(c, 62), 0.08 * J(c, 63),
                    0.85, PK[c] == "pebble_b" ? 1.6 : 0.8, 0.85));
            }
            r.Add(P("runestone", true,
                0, 0.26, -0.55,
                0, Math.PI, 0, 1.9, 1.9, 1.9));
            r.Add(P("lantern", true,
                -1.1, 0.26, 0.55, 0, 0, 0, 1.25, 1.25, 1.25));
            r.Add(P("lantern", true,
                1.1, 0.26, 0.55, 0, 0, 0, 1.25, 1.25, 1.25));
            r.Add(P("torii", true,
                0, 0.0, 1.75, 0, 0, 0, 2.7, 2.9, 2.7));
            // a few mixed leaves on the plinth
            string[] DK = { "leaf_a", "leaf", "leaf_b" };
            for (int d = 0; d < 3; d += 1)
            {
                r.Add(P(DK[d], false,
                    -0.35 + 0.35 * d, 0.28, 0.02 + 0.06 * J(d, 64),
                    0, 0.5 * J(d, 65), 0,
                    3.0 / 4.0, 1.2, 3.0 / 4.0));
            }
            for (int s = -1; s <= 1; s += 2)
            {
                r.Add(P("stick", false, s * 0.55, 0.26 + 0.35, -0.2,
                    0.08 * s, 0, Math.PI / 2, 0.7 / STICK, 3.0, 1.2));
            }
            return r.ToArray();
        }

        /// <summary>Meeting hearth: the fire ring, then the fire sticks.</summary>
        private static StructurePart[] MeetingHearth()
        {
            return new[]
            {
                new StructurePart { Kit = "fire_ring", HearthKit = true, Sx = 1f, Sy = 1f, Sz = 1f },
                new StructurePart { Kit = "fire_sticks", HearthKit = true, Sx = 1f, Sy = 1f, Sz = 1f }
            };
        }
    }

    /// <summary>Hologram materials (pulsing fill, glowing edges) and their colours.</summary>
    public static class HoloKit
    {
        /// <summary>The fill's dimming factor when the pulse setting is on.</summary>
        public const float PULSE_FILL = 0.45f;

        /// <summary>
        /// This is the edge counterpart of PULSE_FILL, but EdgeOpacity never applies it.
        /// </summary>
        public const float PULSE_EDGE = 0.55f;

        /// <summary>Device-local pulse setting.</summary>
        public static bool Pulse { get { return HomeLook.HoloPulse; } }

        /// <summary>The instant's fill: the raw cycle, or 0.45 of it when the pulse is on.</summary>
        public static float FillOpacity(float t)
        {
            float raw = FillRaw(t);
            // With the pulse setting on, the fill is dimmed to 0.45 of its raw value, about
            // 0.077..0.117.
            return Pulse ? raw * PULSE_FILL : raw;
        }

        /// <summary>The pulse's undimmed fill shape.</summary>
        public static float FillRaw(float t)
        {
            // Cycles between 0.17 and 0.26 with a period of about 3 seconds (2π/2.1).
            return 0.17f + 0.09f * (0.5f + 0.5f * Mathf.Sin(t * 2.1f));
        }

        /// <summary>The edge frames' instantaneous alpha: 0.50..0.75, never off.</summary>
        public static float EdgeOpacity(float t)
        {
            // Shares the fill's rate but leads it by 0.7 rad, so the edges peak slightly before
            // the fill.
            return 0.5f + 0.25f * (0.5f + 0.5f * Mathf.Sin(t * 2.1f + 0.7f));
        }

        /// <summary>The translucent mesh hologram, back faces culled, own material.</summary>
        public static Material Fill(string name, List<UnityEngine.Object> owned)
        {
            Material m = ValeMats.Make("ValeGlow", name,
                2715, ValeBlend.NormalGlow, true, false,
                CullMode.Back, owned);
            // The starting opacity uses t = 0. Callers are expected to update it each frame for
            // the pulse.
            m.SetVector(ValeIds.Color, FILL);
            m.SetFloat(ValeIds.Opacity, FillOpacity(0f));
            return m;
        }

        /// <summary>The glowing edge-frame line, two-sided.</summary>
        public static Material Edge(string name, List<UnityEngine.Object> owned)
        {
            Material m = ValeMats.Make("ValeLine", name,
                2716, ValeBlend.NormalGlow, true, false,
                CullMode.Off, owned);
            m.SetVector(ValeIds.Color, EDGE);
            m.SetFloat(ValeIds.Opacity, EdgeOpacity(0f));
            return m;
        }

        public static readonly Vector4 FILL = new Vector4(0.10f, 0.62f, 1.00f, 1);
        public static readonly Vector4 EDGE = new Vector4(0.42f, 0.95f, 1.00f, 1);
        public static readonly Vector4 BLOCKED = ThreeCol.Hex("#ffb14a");
        public static readonly Vector4 SPARK = ThreeCol.Hex("#7fe8ff");
    }

    /// <summary>Turns a part's kit mesh into world triangles for one terrain-bound
    /// composition: the composition's yaw and base point bake the transform, with
    /// the hologram phase packed in uv1.</summary>
    public static class KitBake
    {
        public struct Frame { public double X, Z, BaseY, C, S; public Kit.ValeMath.Terrain T; public static Frame At(double x, double z, double baseY, double yaw, Kit.ValeMath.Terrain t) { return new Frame { X = x, Z = z, BaseY = baseY, C = Math.Cos(yaw), S = Math.Sin(yaw), T = t }; } }

        /// <summary>A part's base height: the terrain under it for a ground part,
        /// otherwise the composition's flat base.</summary>
        public static double PartY(ref Frame f, StructurePart p)
        {
            if (!p.Ground || f.T == null) return f.BaseY;
            // This is the same yaw mapping as World. The part's local offset is turned into world
            // XZ before sampling the terrain, so ground parts rest on the height under their own
            // foot.
            double px = f.X + p.X * f.C + p.Z * f.S;
            double pz = f.Z - p.X * f.S + p.Z * f.C;
            return f.T.Y(px, pz);
        }

        public static ThreeXform Xf(StructurePart p)
        {
            return ThreeXform.Make(p.X, 0, p.Z, p.Rx, p.Ry, p.Rz, p.Sx, p.Sy, p.Sz);
        }

        private static UnityEngine.Vector3 World(ref Frame f, double lx, double ly, double lz, double y0)
        {
            double wx = f.X + lx * f.C + lz * f.S;
            double wz = f.Z - lx * f.S + lz * f.C;
            // World Z is negated on output, so the composition's Z axis runs opposite to Unity's.
            return new UnityEngine.Vector3((float)wx, (float)(y0 + ly), (float)(-wz));
        }

        /// <summary>Light direction for the diffuse-only grade.</summary>
        private static readonly UnityEngine.Vector3 Light = new UnityEngine.Vector3(-0.35f, 0.85f, 0.4f).normalized;

        /// <summary>Appends one part's triangles. mode 1 = diffuse-only light grade;
        /// any other mode = kit per-vertex colour modulated by tint (or the tint
        /// alone). yOff lifts the part in the composition's own frame.</summary>
        public static void Tris(Stage.ValeMeshBuilder b, Kit.KitMeshData k,
            ThreeXform xf, ref Frame f, double y0, double yOff, int mode,
            UnityEngine.Color tint, float phase,
            ref UnityEngine.Bounds box, ref bool boxed)
        {
            if (k == null || k.Pos == null) return;
            int baseV = b.Count;
            int n = k.VertexCount;
            float[] P = k.Pos, N = k.Nrm, C = k.Col;
            bool hasN = N != null && N.Length >= n * 3;
            bool hasC = C != null && C.Length >= n * 4;
            UnityEngine.Vector4 uv1 = new UnityEngine.Vector4(0f, 0f, 0f, phase);
            for (int v = 0; v < n; v += 1)
            {
                double lx, ly, lz; xf.Point(P[v * 3], P[v * 3 + 1], P[v * 3 + 2], out lx, out ly, out lz);
                double nx = 0, ny = 1, nz = 0;
                if (hasN) xf.Normal(N[v * 3], N[v * 3 + 1], N[v * 3 + 2], out nx, out ny, out nz);
                UnityEngine.Vector3 pos = World(ref f, lx, ly + yOff, lz, y0);
                // normal: re-yawed the same way (no scale, so it only turns)
                double wnx = nx * f.C + nz * f.S, wnz = -nx * f.S + nz * f.C;
                UnityEngine.Vector3 wn = new UnityEngine.Vector3((float)wnx, (float)ny, (float)-wnz);
                UnityEngine.Color col;
                if (mode == 1)
                {
                    // Abs lights both faces alike, and the 0.42 floor keeps faces turned away from
                    // the light visible.
                    float d = 0.42f + 0.58f * Mathf.Abs(UnityEngine.Vector3.Dot(wn, Light));
                    col = new UnityEngine.Color(d, d, d, 1f);
                }
                else if (hasC)
                {
                    col = new UnityEngine.Color(C[v * 4] * tint.r, C[v * 4 + 1] * tint.g,
                        C[v * 4 + 2] * tint.b, C[v * 4 + 3] * tint.a);
                }
                else col = tint;
                b.V(pos, wn, col, uv1, UnityEngine.Vector4.zero, UnityEngine.Vector4.zero);
                // The first vertex starts the bounds at its own point, so an empty box never pulls
                // the bounds toward the origin.
                if (boxed) box.Encapsulate(pos);
                else { box = new UnityEngine.Bounds(pos, UnityEngine.Vector3.zero); boxed = true; }
            }
            int[] T = k.Tri;
            if (T != null)
            {
                // A trailing partial triangle is ignored. Indices are offset by the builder's
                // count before this part was appended.
                for (int q = 0; q + 2 < T.Length; q += 3)
                    b.TriThree(baseV + T[q], baseV + T[q + 1], baseV + T[q + 2]);
            }
        }

        /// <summary>Appends one part's outline edges (boundary, crease and
        /// non-manifold edges of the welded mesh) as line segments.</summary>
        public static void Edges(Stage.ValeMeshBuilder b, Kit.KitMeshData k,
            ThreeXform xf, ref Frame f, double y0, double yOff)
        {
            int[] pairs = EdgesOf(k);
            if (pairs == null || pairs.Length == 0) return;
            int baseV = b.Count;
            int n = k.VertexCount;
            float[] P = k.Pos;
            for (int v = 0; v < n; v += 1)
            {
                double lx, ly, lz; xf.Point(P[v * 3], P[v * 3 + 1], P[v * 3 + 2], out lx, out ly, out lz);
                // Every kit vertex is appended, even ones no outline edge uses, so the pair
                // indices can be offset by baseV directly.
                b.V(World(ref f, lx, ly + yOff, lz, y0), UnityEngine.Color.white);
            }
            for (int i = 0; i + 1 < pairs.Length; i += 2) b.Line(baseV + pairs[i], baseV + pairs[i + 1]);
        }

        /// <summary>A dashed ring of segments following the ground, lifted by lift.</summary>
        public static void Circle(Stage.ValeMeshBuilder b, ref Frame f,
            double r, int segs, float lift)
        {
            // Steps by two so only every other segment is drawn, which gives the dashes. An odd
            // segs leaves a gap where the ring closes.
            for (int i = 0; i < segs; i += 2)
            {
                double a0 = i * 2 * Math.PI / segs, a1 = (i + 1) * 2 * Math.PI / segs;
                int p0 = b.V(Ground(ref f, Math.Cos(a0) * r, Math.Sin(a0) * r, lift), UnityEngine.Color.white);
                int p1 = b.V(Ground(ref f, Math.Cos(a1) * r, Math.Sin(a1) * r, lift), UnityEngine.Color.white);
                b.Line(p0, p1);
            }
        }

        private static UnityEngine.Vector3 Ground(ref Frame f, double lx, double lz, float lift)
        {
            double wx = f.X + lx * f.C + lz * f.S;
            double wz = f.Z - lx * f.S + lz * f.C;
            // Without terrain, the ring lies on the composition's flat base.
            double gy = f.T != null ? f.T.Y(wx, wz) : f.BaseY;
            return new UnityEngine.Vector3((float)wx, (float)(gy + lift), (float)(-wz));
        }

        // Minimum cosine between adjacent face normals below which an edge is a crease
        private const float CREASE = 0.88f;

        // Edge sets cached per kit mesh, computed once.
        private static readonly Dictionary<Kit.KitMeshData, int[]> _edges
            = new Dictionary<Kit.KitMeshData, int[]>();

        /// <summary>Vertex index pairs, one per outline edge.</summary>
        public static int[] EdgesOf(Kit.KitMeshData k)
        {
            // The result is cached per mesh instance and never invalidated, so a KitMeshData must
            // not have its positions or triangles changed after its first outline is computed.
            if (k == null || k.Pos == null || k.Tri == null) return null;
            int[] hit;
            if (_edges.TryGetValue(k, out hit)) return hit;
            int n = k.VertexCount;
            float[] P = k.Pos;
            int[] T = k.Tri;
            int[] weld = new int[n];
            // weld coincident vertices through the quantized position key
            Dictionary<long, int> cells = new Dictionary<long, int>(n);
            for (int v = 0; v < n; v += 1)
            {
                // Packs the three quantized coordinates into one key, 21 bits each, so x sits at
                // bits 42..62 and the key stays non-negative. Vertices that land in the same
                // 1/4096 cell share a key and weld to the first vertex index seen there.
                long key = (Q(P[v * 3]) << 42) | (Q(P[v * 3 + 1]) << 21) | Q(P[v * 3 + 2]);
                int first;
                if (!cells.TryGetValue(key, out first)) { first = v; cells[key] = v; }
                weld[v] = first;
            }
            // per welded pair: the first two incident face normals
            Dictionary<long, EdgeAcc> acc = new Dictionary<long, EdgeAcc>();
            List<long> order = new List<long>();
            for (int q = 0; q + 2 < T.Length; q += 3)
            {
                int i0 = T[q], i1 = T[q + 1], i2 = T[q + 2];
                // Triangles with an index past the vertex count are skipped, not read, so a bad
                // index cannot overrun the position array.
                if (i0 >= n || i1 >= n || i2 >= n) continue;
                UnityEngine.Vector3 a = V(P, i0), c = V(P, i1), d = V(P, i2);
                UnityEngine.Vector3 fn = UnityEngine.Vector3.Cross(c - a, d - a);
                // Zero-area triangles have no usable normal. They are skipped entirely, so their
                // edges add neither a face count nor a normal.
                if (fn.sqrMagnitude < 1e-14f) continue;
                fn.Normalize();
                Add(acc, order, weld, i0, i1, fn);
                Add(acc, order, weld, i1, i2, fn);
                Add(acc, order, weld, i2, i0, fn);
            }
            List<int> seg = new List<int>();
            foreach (long key in order)
            {
                EdgeAcc e = acc[key];
                bool boundary = e.N == 1;                       // open border: always keep
                // Compares only the two stored normals. A cosine below 0.88, roughly a 28° bend,
                // counts as a crease, while flatter shared edges are dropped from the outline.
                bool crease = !boundary && e.N <= 2 && UnityEngine.Vector3.Dot(e.N1, e.N2) < CREASE;
                bool nonManifold = e.N > 2;
                if (boundary || crease || nonManifold)
                {
                    seg.Add(e.A); seg.Add(e.B);
                }
            }
            hit = seg.ToArray();
            _edges[k] = hit;
            return hit;
        }

        private static UnityEngine.Vector3 V(float[] P, int i)
        {
            return new UnityEngine.Vector3(P[i * 3], P[i * 3 + 1], P[i * 3 + 2]);
        }

        // 1/4096-unit lattice, clamped to 21 bits
        private static long Q(float v)
        {
            // Offsets by 2^20 so negative coordinates map into 0..2^21-1. For example, -1.0
            // becomes -4096 + 1048576 = 1044480. Values beyond about ±256 units clamp to the
            // lattice edge, and distinct far-out points may then weld together.
            long u = (long)Math.Round(v * 4096.0) + (long)(1 << 20);
            return u < 0 ? 0 : (u > (1L << 21) - 1 ? (1L << 21) - 1 : u);
        }

        private static void Add(Dictionary<long, EdgeAcc> acc, List<long> order,
            int[] weld, int ia, int ib, UnityEngine.Vector3 fn)
        {
            int wa = weld[ia], wb = weld[ib];
            if (wa == wb) return;                               // degenerate after welding
            // The smaller welded index goes in the high 32 bits, so both windings of a shared edge
            // (a→b and b→a) hit the same entry.
            long key = ((long)Math.Min(wa, wb) << 32) | (uint)Math.Max(wa, wb);
            EdgeAcc e;
            if (!acc.TryGetValue(key, out e))
            {
                // The entry keeps the unwelded indices from the first triangle that touched the
                // edge, so the emitted segment refers to real vertices of the kit mesh. Edges then
                // reach the output in the order first seen, which keeps results stable from build
                // to build.
                acc[key] = new EdgeAcc { A = ia, B = ib, N = 1, N1 = fn };
                order.Add(key);
            }
            else
            {
                // Only the first two incident normals are kept. A third or later face only raises
                // the count, which marks the edge non-manifold.
                if (e.N == 1) e.N2 = fn;
                e.N += 1;
            }
        }

        private sealed class EdgeAcc
        {
            public int A, B, N;
            public UnityEngine.Vector3 N1, N2;
        }

        /// <summary>A builder for a hologram mesh that is rebuilt as it grows.</summary>
        public static Stage.ValeMeshBuilder Stream(string name, bool normals)
        {
            // Only builders with normals get the extra uv channels.
            return new Stage.ValeMeshBuilder(name, normals, true, normals ? 2 : 0);
        }

        public static void Reset(Stage.ValeMeshBuilder b)
        {
            // Clears the lists in place and keeps their capacity for the next rebuild. U2 is
            // cleared but Into never uploads it.
            b.P.Clear(); b.I.Clear();
            if (b.N != null) b.N.Clear();
            if (b.C != null) b.C.Clear();
            if (b.U0 != null) b.U0.Clear();
            if (b.U1 != null) b.U1.Clear();
            if (b.U2 != null) b.U2.Clear();
        }

        /// <summary>Pushes a builder into a cleared mesh, with 32-bit indices when
        /// the vertex count needs them.</summary>
        public static void Into(UnityEngine.Mesh m, Stage.ValeMeshBuilder b, UnityEngine.MeshTopology topo = UnityEngine.MeshTopology.Triangles)
        {
            m.Clear();
            if (b.Empty) return;
            // Switches to 32-bit indices only past 65535 vertices. Smaller meshes stay 16-bit.
            m.indexFormat = b.Count > 65535
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(b.P);
            if (b.N != null) m.SetNormals(b.N);
            if (b.C != null) m.SetColors(b.C);
            if (b.U0 != null) m.SetUVs(0, b.U0);
            if (b.U1 != null) m.SetUVs(1, b.U1);
            // Bounds are recalculated from the new vertices, so culling stays correct as the mesh
            // grows.
            m.SetIndices(b.I, topo, 0, true, 0);
        }
    }
}
