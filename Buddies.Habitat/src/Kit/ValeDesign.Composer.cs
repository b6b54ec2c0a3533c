/*
 * Builds seeded landscape compositions. Pc holds the look of one prop kind: size, height and width
 * pairs, lean, tint, brightness and footing, set through chained calls. Comp carries the layout,
 * environment, terrain, world and a seeded draw sequence. It also holds keep-out zones, mark
 * circles and claimed circles that placements are tested against. Summit sculpts relief, paints
 * surfaces, lays a rising path, fills and scatters props, then adds slots and camera views;
 * FrontierComp picks such a builder by deed name.
 */
using UnityEngine;

namespace Buddies.Habitat.Kit
{
    public static partial class ValeDesign
    {
        /// <summary>
        /// Each setter writes its fields and returns the same instance, so a kind is described in
        /// one chained expression such as pPine in Summit; any field never set keeps its
        /// initializer.
        /// </summary>
        internal sealed class Pc
        {
            public string K; public double Lean, HueJ, Sat, SatJ;
            public bool NoTint;
            /// <summary>
            /// The size, height and width pairs all start at 1, so a Pc that skips Sz, Ht or Wd
            /// carries 1 for both values of that pair.
            /// </summary>
            public double S0 = 1, S1 = 1, H0 = 1, H1 = 1, W0 = 1, W1 = 1;
            public double Hue = 0.33, Br0 = 0.82, Br1 = 1.24, Foot = 1;
            public Pc(string k) { K = k; }
            public Pc Sz(double s0, double s1) { S0 = s0; S1 = s1; return this; }
            public Pc Ht(double h0, double h1) { H0 = h0; H1 = h1; return this; }
            public Pc Wd(double w0, double w1) { W0 = w0; W1 = w1; return this; }
            public Pc Tilt(double a) { Lean = a; return this; }
            public Pc Tint(double hue, double hueJ, double sat, double satJ)
            { Hue = hue; HueJ = hueJ; Sat = sat; SatJ = satJ; return this; }
            public Pc Br(double b0, double b1) { Br0 = b0; Br1 = b1; return this; }
            public Pc Ft(double f) { Foot = f; return this; }
        }

        internal sealed partial class Comp
        {
            public readonly ValeLayout L;
            public readonly ValeEnv E;
            public readonly TerrainEnv T;
            public readonly ValeWorld W;
            public readonly ValeGen.Seq S;
            public LandBuild Land;
            public double Mx = 1;
            /// <summary>
            /// Body and ground circles are stored as parallel x, z and radius arrays with _bn and
            /// _gn as their live counts; entries past the count are unused capacity.
            /// </summary>
            private double[] _bx = new double[2048], _bz = new double[2048], _br = new double[2048];
            private double[] _gx = new double[1024], _gz = new double[1024], _gr = new double[1024];
            private int _bn, _gn;
            /// <summary>
            /// Each zone is a disc or a capsule around a segment; it rejects a placement only when
            /// the placement's bulk exceeds MaxBulk, so a MaxBulk of -1 rejects any bulk of 0 or
            /// more.
            /// </summary>
            private readonly System.Collections.Generic.List<Zone> _zones = new System.Collections.Generic.List<Zone>();
            /// <summary>
            /// Each mark is an {x, z, radius} circle that keeps out only the kinds in MarkKinds,
            /// whatever their bulk.
            /// </summary>
            private readonly System.Collections.Generic.List<double[]> _marks = new System.Collections.Generic.List<double[]>();
            private static readonly System.Collections.Generic.HashSet<string> MarkKinds
                = new System.Collections.Generic.HashSet<string>{ "mushroom", "bulb", "small", "rose" };
            /// <summary>Challenge counters: why the composer bounced a placement.</summary>
            public readonly int[] Why = new int[5];
            public int Tries, Rejected;

            public Comp(string seed, ValeEnv env)
            {
                L = new ValeLayout { V = 4, Seed = ValeLayoutJson.CleanSeed(seed), Tod = "day",
                    Buddy = true, Env = env, Kit = "base" };
                E = env; T = env.Terrain; W = ValeMath.WorldOf(T);
                // The sequence is built from the cleaned L.Seed rather than the raw argument.
                S = new ValeGen.Seq(L.Seed);
            }
            public double U(string tag, int i) { return S.M(tag, "", i); }
            public double U(string tag, string sub, int i) { return S.M(tag, sub, i); }
            public double Lerp(double a, double b, double u) { return a + (b - a) * u; }
            /// <summary>
            /// Draws under sub key "j", apart from U(tag, i), and maps it around zero: a draw of
            /// 0.75 with amp 3 gives (1.5 - 1) * 3 = 1.5.
            /// </summary>
            public double J(string tag, int i, double amp) { return (U(tag, "j", i) * 2 - 1) * amp; }
            public bool InPad(double x, double z, double inset) { return ValeMath.InFoot(T, W, x, z, inset); }
            public static double Dist(double x0, double z0, double x1, double z1)
            { double dx = x1 - x0, dz = z1 - z0; return System.Math.Sqrt(dx * dx + dz * dz); }
            /// <summary>
            /// Projects p onto segment ab, clamps the fraction t to [0, 1] and measures to that
            /// point; a segment shorter than about 1e-6 uses t = 0, the distance to a. Example: a
            /// (0,0), b (10,0), p (12,3) gives t = 1.2, clamped to 1, so the distance is sqrt(4 +
            /// 9) ≈ 3.61.
            /// </summary>
            private static double SegDist(double px, double pz, double ax, double az, double bx, double bz)
            {
                double dx = bx - ax, dz = bz - az;
                double l2 = dx * dx + dz * dz;
                double t = l2 > 1e-12 ? ((px - ax) * dx + (pz - az) * dz) / l2 : 0;
                if (t < 0) t = 0; if (t > 1) t = 1;
                double ex = ax + dx * t - px, ez = az + dz * t - pz;
                return System.Math.Sqrt(ex * ex + ez * ez);
            }
            /// <summary>
            /// A disc is stored as a zero-length segment, which Allowed detects and measures with
            /// Dist.
            /// </summary>
            public void Keep(double x, double z, double r, int maxBulk = -1)
            { _zones.Add(new Zone { X0 = x, Z0 = z, X1 = x, Z1 = z, R = r, MaxBulk = maxBulk }); }
            public void KeepMarks(double x, double z, double r) { _marks.Add(new double[] { x, z, r }); }
            /// <summary>
            /// Registers rings around the heart: within 6.4 nothing may stand, within max(7.4,
            /// soft) only bulk up to 1, and mark kinds stay 10.6 away.
            /// </summary>
            public void DesignHeart(double x, double z, double soft)
            { Heart(x, z); Keep(x, z, 6.4, -1); Keep(x, z, System.Math.Max(7.4, soft), 1); KeepMarks(x, z, 10.6); }
            /// <summary>
            /// Rings widen as the allowed bulk grows; for r = 5 everything is kept out within 5.3,
            /// bulk above 1 within 5.5, above 2 within 7.2, above 3 within 8.4, and mark kinds
            /// within 9.5.
            /// </summary>
            public void DesignWater(double x, double z, double r)
            {
                Pond(x, z, r);
                Keep(x, z, r + 0.3, -1); Keep(x, z, r + 0.5, 1);
                Keep(x, z, r + 2.2, 2); Keep(x, z, r + 3.4, 3);
                KeepMarks(x, z, r + 1.0 + 2.5 + 1.0);
            }
            public static bool IsMarkKind(string k) { return k != null && MarkKinds.Contains(k); }
            public void KeepSeg(double x0, double z0, double x1, double z1, double r, int maxBulk)
            { _zones.Add(new Zone { X0 = x0, Z0 = z0, X1 = x1, Z1 = z1, R = r, MaxBulk = maxBulk }); }
            /// <summary>
            /// Adds one capsule per consecutive pair of points; a path with fewer than two points
            /// adds nothing.
            /// </summary>
            public void KeepPath(System.Collections.Generic.List<double[]> path, double r, int maxBulk = -1)
            {
                for (int i = 0; i + 1 < path.Count; i++) KeepSeg(path[i][0], path[i][1], path[i + 1][0], path[i + 1][1], r, maxBulk);
            }
            private void AddBody(double x, double z, double r)
            {
                // When full, all three arrays double together so they always keep the same length.
                if (_bn == _bx.Length)
                { System.Array.Resize(ref _bx, _bn * 2); System.Array.Resize(ref _bz, _bn * 2); System.Array.Resize(ref _br, _bn * 2); }
                _bx[_bn] = x; _bz[_bn] = z; _br[_bn] = r; _bn++;
            }
            private void AddGround(double x, double z, double r)
            {
                if (_gn == _gx.Length)
                { System.Array.Resize(ref _gx, _gn * 2); System.Array.Resize(ref _gz, _gn * 2); System.Array.Resize(ref _gr, _gn * 2); }
                _gx[_gn] = x; _gz[_gn] = z; _gr[_gn] = r; _gn++;
            }
            /// <summary>
            /// Two circles crowd when the centre distance is below the sum of the radii, compared
            /// squared to skip the root; circles that exactly touch are not crowded.
            /// </summary>
            private bool Crowded(double x, double z, double r, bool ground)
            {
                if (ground)
                    for (int i = 0; i < _gn; i++)
                    { double dx = _gx[i] - x, dz = _gz[i] - z, t = _gr[i] + r;
                        if (dx * dx + dz * dz < t * t) return true; }
                else
                    for (int i = 0; i < _bn; i++)
                    { double dx = _bx[i] - x, dz = _bz[i] - z, t = _br[i] + r;
                        if (dx * dx + dz * dz < t * t) return true; }
                return false;
            }
            /// <summary>The live placer's compositional rules: foot, tether, which zones keep out what.</summary>
            public bool Allowed(string k, double x, double z, double r, double top)
            {
                if (!InPad(x, z, 1.5)) { Why[0]++; return false; }
                int b = Bulk(k, top);
                // For bulk 3 and up, zones are widened by the piece's radius so the whole
                // footprint, not just its centre, stays outside.
                double guard = b >= 3 ? r : 0;
                // Keeps a strip clear where |x| < 1.7 and z > -3; for bulk 3 and up both limits
                // grow by r + 1.1, so r = 2 gives |x| < 4.8 and z > -6.1.
                if (System.Math.Abs(x) < 1.7 + (b >= 3 ? r + 1.1 : 0))
                    if (z > -3 - (b >= 3 ? r + 1.1 : 0)) { Why[1]++; return false; }
                for (int i = 0; i < _zones.Count; i++)
                {
                    Zone q = _zones[i];
                    // Zones that tolerate this bulk are skipped.
                    if (b <= q.MaxBulk) continue;
                    double d = q.X0 == q.X1 && q.Z0 == q.Z1
                        ? Dist(x, z, q.X0, q.Z0) : SegDist(x, z, q.X0, q.Z0, q.X1, q.Z1);
                    if (d < q.R + guard) { Why[2]++; return false; }
                }
                if (IsMarkKind(k))
                    for (int i = 0; i < _marks.Count; i++)
                        if (Dist(x, z, _marks[i][0], _marks[i][1]) < _marks[i][2]) { Why[3]++; return false; }
                return true;
            }
            /// <summary>
            /// Records a body circle; Allowed itself does not read these circles, Crowded does.
            /// </summary>
            public void Claim(double x, double z, double r) { AddBody(x, z, r); }
        }

        /// <summary>The Summit: a peak above a tarn, reached by a switchback path.</summary>
        private static Comp Summit(string seed)
        {
            var C = ThemeStart(seed, "crystal", "THE SUMMIT", 160, 160, -70, "round", 0, 0, 0.3, 0.3);
            double M = C.Mx;
            // Heart, water, meadows, slots and views use z shifted by oz, while relief, path and
            // fill calls use unshifted z.
            double oz = C.W.Cz;

            ValeEnv env = C.E; env.Grass.Coverage = 0.35; env.Grass.BladeH = 0.9;

            // Feature centres are fixed base positions jittered by J, with x scaled by M.
            double px = M * (14 + C.J("fr.peak", 0, 3)), pz = -26 + C.J("fr.peak", 1, 3);
            double tx = M * (44 + C.J("fr.tarn", 0, 2)), tz = 46 + C.J("fr.tarn", 1, 2);
            double hx = M * (22 + C.J("fr.heart", 0, 2)), hz = 58 + C.J("fr.heart", 1, 1.5);
            C.DesignHeart(hx, hz + oz, 7.4);
            C.DesignWater(tx, tz + oz, LawnR);

            var F = new Frontier(C, "summit", 0);
            var R = F.R;
            R.Base(0);
            R.Peak(px, pz, 52, 82, 5, C.U("fr.peak", 2), 5, 3);
            R.Rough(2.0, 22, 1, null, 4);
            R.Rough(0.8, 7, 2, null, 4);
            double[] icy = R.Meander(px + M * 6, pz + 10, tx - M * 4, tz - 8, 8, 5, 1, "ice");
            R.Groove(icy, 6, 8, 9, 2);
            R.Basin(tx, tz, 10, 8, 1.2);
            // Path points as x, z pairs; the eight points give segs = 8 and seven Way segments.
            double[] bk = new double[]{ M*-44, 40, M*-16, 44, M*-34, 22, M*-10, 22, M*-36, 6,
                M*-14, -6, M*-32, -18, M*-6, -26 };
            int segs = bk.Length / 2;
            double edge = R.At(bk[0], bk[1]);
            // The path climbs linearly from the ground height at its first point to 2 above the
            // ground at its last; point i sits at edge + (crest - edge) * i / 7.
            double crest = R.At(bk[2*segs-2], bk[2*segs-1]) + 2.0;
            for (int i = 0; i + 1 < segs; i++)
                F.Way(bk[2*i], bk[2*i+1], bk[2*i+2], bk[2*i+3], 7.0,
                      edge + (crest - edge) * i / (segs - 1), edge + (crest - edge) * (i + 1) / (segs - 1), 6.0);
            double endX = bk[2*segs-2], endZ = bk[2*segs-1];
            // The summit pad is flattened to the crest height the path ends at.
            R.Flatten(endX, endZ, 9, crest, 9);
            R.Flatten(0, 0, 7, R.At(0, 0), 10);
            R.Flatten(hx, hz, 8.5, R.At(hx, hz), 8);
            R.Flatten(tx, tz, 9, R.At(tx, tz), 6);

            R.Paint(9, ValeRelief.All);
            // Surface cells whose mean grade exceeds 0.9 get surface 13.
            for (int i = 0; i < 4096; i++) if (F.MeanGrade(i) > 0.9) R.Surface[i] = 13;
            // Height is offset by noise centred by subtracting 0.5 and scaled by 8 before the 30
            // threshold, so the boundary of surface 5 wavers instead of following one contour.
            R.Paint(5, new ReliefMask((x, z) => R.At(x, z) + 8 * (R.Noise(x, z, 28, 77) - 0.5) > 30));
            R.Paint(4, ValeRelief.Band(icy, 6));
            // Each crag is {x, z, radius}; the same circles are painted and then seeded with
            // pieces.
            double[][] bg = new double[][]
            {
                new double[]{ M*52, -34, 12 }, new double[]{ M*-50, -36, 9 }, new double[]{ M*-54, 30, 8 }
            };
            for (int i = 0; i < bg.Length; i++)
                R.Paint(12, ValeRelief.Circle(bg[i][0], bg[i][1], bg[i][2]));
            R.Paint(15, ValeRelief.Band(bk, 2.2));
            F.Land.MainPond(tx, tz + oz, LawnR, 1.0, 0.6, 1.2, 0, 1);
            F.Site(endX, endZ, 6);
            // Camps sit on path points 1, 3 and 5: s = 1 reads bk[2], bk[3]; s = 3 reads bk[10],
            // bk[11].
            for (int s = 1; s <= 3; s++) F.Camp(bk[4 * s - 2], bk[4 * s - 1]);
            double dx = M * -40, dz = -46;
            F.DenPiece(15, dx, dz, -M, 1, 0, 3, 1);
            // Five pieces per crag, each offset half the crag radius along a drawn direction; draw
            // indices b*8+i, +40 and +80 keep direction, size and rotation draws apart.
            for (int b = 0; b < bg.Length; b++)
                for (int i = 0; i < 5; i++)
                {
                    double lcx, lcz; Dir(R.U("crag", b * 8 + i), out lcx, out lcz);
                    double rr = bg[b][2];
                    F.Piece(19, bg[b][0] + lcx * rr * 0.5, bg[b][1] + lcz * rr * 0.5,
                        6 + 4 * R.U("crag", b * 8 + i + 40), i, R.U("crag", b * 8 + i + 80) * 6.28);
                }
            // Takes circles of radius 4.5 at one third and two thirds along each path segment.
            for (int s = 0; s + 1 < segs; s++)
                for (int i = 0; i < 2; i++)
                { double f = i == 0 ? 0.33 : 0.66; double wx = bk[2*s] + (bk[2*s+2]-bk[2*s]) * f;
                  double wz = bk[2*s+1] + (bk[2*s+3]-bk[2*s+1]) * f; F.Take(wx, wz, 4.5); }
            F.Take(hx, hz, 10); F.Take(0, 0, 7); F.Take(tx, tz, 9); F.Take(0, 72, 5);

            // Each item's Fn receives position, scale and index; multiplying a draw by 6.28 gives
            // a rotation of roughly a full turn.
            F.Fill("summit", new Frontier.Item[] {
                new Frontier.Item { N = 140, Rad = 2.2, Clump = 14, ZMax = 24, Slope = 0.9, S0 = 6, S1 = 12,
                    Fn = (x, z, s, i) => F.Piece(25, x, z, s, i, R.U("con", i) * 6.28) },
                new Frontier.Item { N = 40, Rad = 2.2, ZMin = 20, ZMax = 33, Slope = 0.9, S0 = 5, S1 = 9,
                    Fn = (x, z, s, i) => F.Piece(25, x, z, s, i + 8, R.U("cos", i) * 6.28) },
                new Frontier.Item { N = 36, Rad = 2, ZMin = 30, Slope = 1.1, S0 = 3, S1 = 8,
                    Fn = (x, z, s, i) => F.Giant(7, x, z, s * 0.18, 0, s, i, R.U("ser", i) * 6.28, 0) },
                new Frontier.Item { N = 5, Rad = 5, Slope = 0.8, S0 = 0.8, S1 = 1.2,
                    Fn = (x, z, s, i) => F.Piece(23, x, z, s * 7.0, i, R.U("bal", i) * 6.28) },
                new Frontier.Item { N = 100, Rad = 1.2, ZMax = 30, Slope = 0.9, S0 = 0.6, S1 = 1.3,
                    Fn = (x, z, s, i) => F.Flora(2, x, z, s, R.U("shr", i) * 6.28, i) },
                new Frontier.Item { N = 30, Rad = 1.5, ZMax = 28, Slope = 0.8, S0 = 1.5, S1 = 3,
                    Fn = (x, z, s, i) => F.Flora(4, x, z, s, R.U("blo", i) * 6.28, i) },
                new Frontier.Item { N = 110, Rad = 1.5, Slope = 1.2, S0 = 0.6, S1 = 1.3,
                    Fn = (x, z, s, i) => F.Flora(9, x, z, s, R.U("scr", i) * 6.28, i) },
                new Frontier.Item { N = 30, Rad = 1.0, Where = 1, Slope = 1.0, S0 = 2, S1 = 3.5,
                    Fn = (x, z, s, i) => F.Flora(5, x, z, s, 0, i) },
                new Frontier.Item { N = 550, ZMax = 34, Slope = 1, S0 = 0.7, S1 = 1.3,
                    Fn = (x, z, s, i) => F.Flora(0, x, z, s, R.U("tuf", i) * 6.28, i) }});
            F.Hang("summit", 40, 4);
            F.End(1);

            var pPine = P("pine").Sz(2.4, 3.6).Ht(1.0, 1.4).Tint(0.42, 0.06, 0.35, 0.10).Br(0.7, 1.0).Ft(0.8);
            var pRock = P("rock2").Sz(2.0, 3.4).Ht(0.8, 1.4).Wd(1.0, 1.3).Tilt(0.2).Tint(0.75, 0.04, 0.12, 0.05).Br(0.6, 0.85);
            // Pines and rocks are scattered with weights 2 to 1 over the pad.
            C.Scatter(new Pc[] { pPine, pRock }, new double[] { 2, 1 }, C.Pad(), 30, "fr.kit", 12);
            C.Meadow(hx, hz + oz - 9, 7, 1.2);
            C.Meadow(tx - M * 10, tz + oz + 6, 6, 1.1);

            C.Slot("shelter", hx - M * 10, hz + oz - 2);
            C.Slot("path", M * -4, oz + 60);
            C.View("home", M * 0.4, 0.82, 150, 0, 16, oz - 6, true);
            C.View("the summit", M * -0.4, 0.75, 46, endX, crest + 2, endZ + oz, false);
            C.View("the tarn", M * 0.3, 0.9, 34, tx, 2 + C.GroundAt(tx + 10, tz + oz), tz + oz, false);
            return C;
        }

        // ===================== FRONTIER =====================

        public static bool IsFrontier(string deed)
        { return deed != null && System.Array.IndexOf(FrontierDeeds, deed) >= 0; }

        /// <summary>
        /// Returns null for a deed without a builder; IsFrontier tests membership in FrontierDeeds.
        /// </summary>
        internal static Comp FrontierComp(string seed, string deed)
        {
            switch (deed)
            {
                case "trench": return Trench(seed);
                case "coral": return CoralShelves(seed);
                case "glass": return GlassCanyon(seed);
                case "geode": return Geode(seed);
                case "magma": return MagmaLake(seed);
                case "cinder": return CinderFields(seed);
                case "latency": return LatencyDesert(seed);
                case "fragments": return FragmentedSectors(seed);
                case "jungle": return FractalJungle(seed);
                case "summit": return Summit(seed);
            }
            return null;
        }
    }
}
