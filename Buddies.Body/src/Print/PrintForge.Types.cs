/*
 * Builds and edits a voxel grid from printed parts, and holds the private data types that the rest
 * of PrintForge passes around. Grid keeps per-voxel bits, where bit 1 marks solid, and a float
 * field F in cell units: positive values lie inside solid and negative values outside. MeshSolid
 * turns a triangle mesh into solid columns plus a measured band near its surface. Seat and
 * SeatSphere grow extra solid from a part toward the head or body centre until it meets existing
 * solid. Ctx carries the grid, settings and progress timing through these steps.
 */
namespace Buddies.Body.Print {
    using System;
    using System.Text;
    using System.Collections.Generic;
    using UnityEngine;

    #pragma warning disable CS1573
    #pragma warning disable CA1861
    public static partial class PrintForge {
        sealed class Strand {
            public V3[] P;
            public double[] R;
            public byte W;
            public int TipFrom;
        }

        sealed class Mass {
            public PrintPart Part;
            public Aff Inv;
            public int Kind;
            public V3 C, E;
            public double Len;
            public double Droop, Skirt;
            public bool Face;
        }

        sealed class Look {
            public double sleek;
            public double lift;
            public double bend;
            public double curl;
            public double grav;
            public double lenK;
            public double wRel;
            public double spaceK;
            public double split;
            public double ruff;
            public double clumpK;
            public double kE;
            public double wave;
        }

        sealed class EyeRule {
            public V3 cw, ci, cp, a;
            public Aff ii, pi;
            public int IrisRgb, PupilRgb;
        }

        sealed class ColourPlan {
            public PrintPattern Pat;
            public double PatK;
            public int N;
            /// <summary>
            /// The 256-entry arrays are indexed by a writer byte, so every possible byte value has
            /// a slot.
            /// </summary>
            public readonly byte[] ZoneOfW = new byte[256];
            public readonly int[] RgbOfW = new int[256];
            public readonly int[] EyeOfW = new int[256];
            public readonly PrintPart[] MassOfW = new PrintPart[256];
            public readonly Aff[] MassInv = new Aff[256];
            public EyeRule[] Eyes = new EyeRule[0];
            public int PatRgb = -1;
            public bool Ring, Dimple;
            /// <summary>
            /// The 16-entry arrays are indexed by zone; FilOf below reads Fil through the Z_LETTERS
            /// mask.
            /// </summary>
            public readonly double[] Faces = new double[16];
            public readonly double[] SL = new double[16], SA = new double[16], SB = new double[16], SW = new double[16];
            public readonly int[] Rgb = new int[16];
            public readonly int[] Into = new int[16];
            public readonly byte[] Fil = new byte[16];
            public readonly List<int> Kept = new List<int>();
            public readonly int[] Small = new int[16];
            /// <summary>
            /// A zero Fil entry means unset and falls back to Fil[1], or to 1 if that is also zero.
            /// For example, Fil[zone] = 0 and Fil[1] = 3 give 3.
            /// </summary>
            public byte FilOf(int zone) {
                byte v = Fil[zone & Z_LETTERS];
                return v == 0 ? (byte)(Fil[1] != 0 ? Fil[1] : 1) : v;
            }
        }

        sealed class FlowPlan {
            public Look L;
            public V3 Face, Lat, Up, Whorl;
            public double Spin, HeadR, FieldF, Hem;
            public uint NSeed;
            public List<V3[]> Feet;
            public List<V3> Cows = new List<V3>();
            public List<double> CowA = new List<double>();
        }

        // Growable FIFO of ints over a power-of-two ring buffer.
        sealed class IntRing {
            /// <summary>
            /// The length must stay a power of two, because every index is wrapped with mask rather
            /// than with a modulo.
            /// </summary>
            int[] buf = new int[65536];
            int mask = 65535;
            int head, count;
            public int Count { get { return count; } }
            public void Clear() { head = 0; count = 0; }
            /// <summary>
            /// When the buffer is full, the queue is unrolled from head into a buffer twice the
            /// size starting at 0, which keeps FIFO order. For example, a full 65536 buffer with
            /// head = 100 copies items 100..65535 and then 0..99 into slots 0..65535 of a 131072
            /// buffer.
            /// </summary>
            public void Push(int v) {
                if (count == buf.Length) {
                    var nb = new int[buf.Length * 2];
                    for (int i = 0; i < count; i++) nb[i] = buf[(head + i) & mask];
                    buf = nb; head = 0; mask = buf.Length - 1;
                }
                buf[(head + count) & mask] = v;
                count++;
            }
            /// <summary>
            /// Pop does not check Count, so callers test Count before popping.
            /// </summary>
            public int Pop() {
                int v = buf[head];
                head = (head + 1) & mask;
                count--;
                return v;
            }
        }

        sealed class PlateBox {
            public double X0, X1, Back, Front, T, Face, TextDepth, H1, H2;
        }

        /// <summary>
        /// Builds the solid in two passes. First, parity fill: each triangle is projected onto xy
        /// in grid units and records the z where it crosses each column's sample point, and paired
        /// crossings fill voxels with bits|1 and a placeholder field of 2. Second, every voxel
        /// within bandCells of any triangle gets its true distance, so the field is exact near the
        /// surface and stays 2 deeper inside.
        /// </summary>
        static void MeshSolid(Grid G, V3[] w, int[] tri, byte bits, double bandCells) {
            var cols = new Dictionary<int, List<double>>();
            for (int t = 0; t + 2 < tri.Length; t += 3) {
                V3 a = Gc(G, w[tri[t]]), b = Gc(G, w[tri[t + 1]]), d = Gc(G, w[tri[t + 2]]);
                // den is twice the signed xy area of the triangle; a near-zero value means the
                // triangle is edge-on to z and crosses no column.
                double den = (b.x - a.x) * (d.y - a.y) - (d.x - a.x) * (b.y - a.y);
                if (Math.Abs(den) < 1e-14) continue;
                // The column bounds and the sample points below apply the same small x and y
                // offsets, so the loop visits exactly the columns whose shifted centres can fall
                // in the triangle.
                int x0 = Math.Max(0, (int)Math.Ceiling(Math.Min(a.x, Math.Min(b.x, d.x)) - 0.5 - 1.337e-2));
                int x1 = Math.Min(G.nx - 1, (int)Math.Floor(Math.Max(a.x, Math.Max(b.x, d.x)) - 0.5 - 1.337e-2));
                int y0 = Math.Max(0, (int)Math.Ceiling(Math.Min(a.y, Math.Min(b.y, d.y)) - 0.5 - 2.113e-2));
                int y1 = Math.Min(G.ny - 1, (int)Math.Floor(Math.Max(a.y, Math.Max(b.y, d.y)) - 0.5 - 2.113e-2));
                for (int j = y0; j <= y1; j++) for (int i = x0; i <= x1; i++) {
                    double px = i + 0.5 + 1.337e-2, py = j + 0.5 + 2.113e-2;
                    // u, v and k are barycentric weights of the shifted column point for a, b and
                    // d; all three must be non-negative for the point to lie inside.
                    double u = ((b.x - px) * (d.y - py) - (d.x - px) * (b.y - py)) / den;
                    double v = ((d.x - px) * (a.y - py) - (a.x - px) * (d.y - py)) / den;
                    double k = 1 - u - v;
                    if (u < 0 || v < 0 || k < 0) continue;
                    int id = j * G.nx + i;
                    List<double> l;
                    if (!cols.TryGetValue(id, out l)) cols[id] = l = new List<double>(4);
                    // The crossing depth is the barycentric blend of the corners' z, still in grid
                    // units.
                    l.Add(u * a.z + v * b.z + k * d.z);
                }
            }
            foreach (var kv in cols) {
                var zs = kv.Value; zs.Sort();
                if (zs.Count < 2) continue;          // one crossing is a grazing tangent, or uncut
                int ci = kv.Key, ct = ci % G.nx, cj = ci / G.nx;
                // Sorted crossings pair up as enter and leave. Voxel k, centred at k + 0.5, is
                // filled when its centre lies between the pair, which is why 0.5 is subtracted
                // before ceil and floor. An odd last crossing is left unpaired.
                for (int s = 0; s + 1 < zs.Count; s += 2) {
                    int iz0 = Math.Max(0, (int)Math.Ceiling(zs[s] - 0.5));
                    int iz1 = Math.Min(G.nz - 1, (int)Math.Floor(zs[s + 1] - 0.5));
                    for (int k = iz0; k <= iz1; k++) { int id = G.I(ct, cj, k); G.g[id] |= (byte)(bits | 1); if (G.F[id] < 2f) { G.F[id] = 2f; if (G.Z != null) G.Z[id] = G.cur; } }
                }
            }

            // Measure only voxels near the part; all other solid voxels stay +2.
            var reach = new Dictionary<int, double>();
            // The band is converted from cells to world units, because TriDist works on world
            // coordinates.
            double band = bandCells * G.h;
            for (int t = 0; t + 2 < tri.Length; t += 3) {
                V3 a = w[tri[t]], b = w[tri[t + 1]], d = w[tri[t + 2]];
                int mnx = Math.Max(0, G.Vx(Math.Min(a.x, Math.Min(b.x, d.x)) - band));
                int mxx = Math.Min(G.nx - 1, G.Vx(Math.Max(a.x, Math.Max(b.x, d.x)) + band));
                int mny = Math.Max(0, G.Vy(Math.Min(a.y, Math.Min(b.y, d.y)) - band));
                int mxy = Math.Min(G.ny - 1, G.Vy(Math.Max(a.y, Math.Max(b.y, d.y)) + band));
                int mnz = Math.Max(0, G.Vz(Math.Min(a.z, Math.Min(b.z, d.z)) - band));
                int mxz = Math.Min(G.nz - 1, G.Vz(Math.Max(a.z, Math.Max(b.z, d.z)) + band));
                for (int k = mnz; k <= mxz; k++) for (int j = mny; j <= mxy; j++) for (int i = mnx; i <= mxx; i++) {
                    double dist = TriDist(G.C(i, j, k), a, b, d);
                    if (dist > band) continue;
                    int id = G.I(i, j, k);
                    double cur;
                    // A voxel near several triangles keeps its smallest distance.
                    if (!reach.TryGetValue(id, out cur) || dist < cur) reach[id] = dist;
                }
            }
            foreach (var kv in reach) {
                // The id is split back into x, y and z using the layout of Grid.I, with x varying
                // fastest.
                int id = kv.Key, i = id % G.nx, j = id / G.nx % G.ny, k = id / (G.nx * G.ny);
                // The column parity test uses k + .5, which is the voxel centre in the same grid
                // units as the recorded crossings.
                if (InsideCols(cols, G.nx, i, j, k + .5)) {
                    // Inside voxels get distance / h clamped to 0.02..3. The placeholder 2 is
                    // always replaced, even by a smaller distance, while other values only ever
                    // rise.
                    float f = (float)Math.Max(0.02, Math.Min(3, kv.Value / G.h));
                    if (G.Z != null && f > G.F[id]) G.Z[id] = G.cur;
                    if (G.F[id] == 2f || f > G.F[id]) G.F[id] = f;
                    G.g[id] |= (byte)(bits | 1);
                } else G.Add(id, -kv.Value, bits);
            }
        }

        /// <summary>
        /// Counts crossings below zc over an even number of entries, dropping an odd last one; an
        /// odd count means inside. For example, zs = {3.2, 7.9} and zc = 5.5 give v = 1, so the
        /// point is inside.
        /// </summary>
        static bool InsideCols(Dictionary<int, List<double>> cols, int nx, int x, int y, double zc) {
            List<double> zs;
            if (!cols.TryGetValue(y * nx + x, out zs) || zs.Count < 2) return false;
            int v = 0;
            for (int m = zs.Count - (zs.Count & 1), i = 0; i < m; i++) if (zs[i] < zc) ++v;
            return (v & 1) == 1;
        }

        /// <summary>
        /// Maps a world point into grid units with o at 0, so voxel x is centred at x + 0.5.
        /// </summary>
        static V3 Gc(Grid G, V3 p) { return new V3((p.x - G.o.x) / G.h, (p.y - G.o.y) / G.h, (p.z - G.o.z) / G.h); }

        /// <summary>
        /// Returns the Euclidean distance from p to the closest point of triangle abc. It tests, in
        /// order, the regions of vertex a, vertex b, edge ab, vertex c, edge ac and edge bc using
        /// dot products. If none applies, p projects inside the face and the barycentric point
        /// gives the distance.
        /// </summary>
        internal static double TriDist(V3 p, V3 a, V3 b, V3 c) {
            V3 ab = b - a, ac = c - a, ap = p - a;
            double d1 = V3.Dot(ab, ap), d2 = V3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return ap.Len;
            V3 bp = p - b;
            double d3 = V3.Dot(ab, bp), d4 = V3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return bp.Len;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return (p - (a + ab * (d1 / (d1 - d3)))).Len;
            V3 cpp = p - c;
            double d5 = V3.Dot(ab, cpp), d6 = V3.Dot(ac, cpp);
            if (d6 >= 0 && d5 <= d6) return cpp.Len;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return (p - (a + ac * (d2 / (d2 - d6)))).Len;
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { double t = (d4 - d3) / ((d4 - d3) + (d5 - d6)); return (p - (b + (c - b) * t)).Len; }
            double inv = 1 / (va + vb + vc), vv = vb * inv, ww = vc * inv;
            return (p - (a + ab * vv + ac * ww)).Len;
        }

        /// <summary>
        /// Emits a barycentric lattice with nt steps along both b-a and d-a, where nt comes from
        /// the longest edge, so the spacing is at most step along those edges. It includes all
        /// three corners and (nt+1)(nt+2)/2 points in total. For example, a longest edge of 2.1
        /// with step 1 gives nt = 3 and 10 points.
        /// </summary>
        static void Sample(V3 a, V3 b, V3 d, double step, Action<V3> f) {
            double span = Math.Max((b - a).Len, Math.Max((d - b).Len, (a - d).Len));
            int nt = Math.Max(1, (int)Math.Ceiling(span / step));
            for (int i = 0; i <= nt; i++) for (int j = 0; j <= nt - i; j++) {
                double u = i / (double)nt, v = j / (double)nt;
                f(a + (b - a) * u + (d - a) * v);
            }
        }

        /// <summary>
        /// Each triangle is sampled on its own, so points on shared edges are emitted once per
        /// triangle.
        /// </summary>
        static void Surface(PrintPart p, double step, Action<V3> f) {
            V3[] w = World(p);
            for (int t = 0; t + 2 < p.Tri.Length; t += 3)
                Sample(w[p.Tri[t]], w[p.Tri[t + 1]], w[p.Tri[t + 2]], step, f);
        }

        static void SeatSphere(Ctx c, PrintPart p) {
            Grid G = c.G;
            // Target bit 4 goes with Sink == 1 and the head centre; bit 2 goes with any other Sink
            // value and the body centre.
            byte target = p.Sink == 1 ? (byte)4 : (byte)2;
            V3 ctr = p.Sink == 1 ? c.In.Fur.HeadC : c.In.Fur.BodyC;
            double reach = c.U(c.K.seatMm) + FurLen0(c.In.Fur);
            Aff inv = p.M.Inverse();
            V3 pc = p.M.T;
            V3 half = p.M.SphereHalf();
            double rad = (half.x + half.y + half.z) / 3;
            V3 dir = (pc == ctr) ? (ctr - pc).Norm : (ctr - pc).Norm;

            // March from the sphere toward its sink and measure the gap to the first solid.
            double gap = -1, start = 0;
            bool outside = false;
            // Steps are half a cell. The loop may run to reach plus the sphere's diameter, because
            // reach is counted only from the first sample outside the ellipsoid.
            for (double t = 0; t <= reach + rad * 2; t += G.h * .5) {
                V3 q = pc + dir * t;
                int id = G.At(q);
                if (id < 0) break;
                if (!outside) {
                    if (EllD(inv, q) < 0) { outside = true; start = t; }
                } else {
                    // Because bit 1 appears on both sides of the test, any voxel with the solid
                    // bit set ends the march.
                    if ((G.g[id] & (target | 1)) != 0 && (G.g[id] & 1) != 0) { gap = t - start; break; }
                    if (t - start > reach) break;
                }
            }
            // If no solid was met before leaving the grid or passing reach, the sphere is left as
            // it is.
            if (gap < 0) return;

            // sink is the gap plus 1.5 cells, so the added stalk runs a little into the solid it
            // meets.
            double sink = gap + 1.5 * G.h;
            V3 tip = pc + dir * (gap + rad);
            // The box covers the ellipsoid's half extents and a sphere of radius rad around the
            // point gap + rad along dir, padded by 1.5 cells.
            V3 lo = new V3(Math.Min(pc.x - half.x, tip.x - rad), Math.Min(pc.y - half.y, tip.y - rad), Math.Min(pc.z - half.z, tip.z - rad));
            V3 hi = new V3(Math.Max(pc.x + half.x, tip.x + rad), Math.Max(pc.y + half.y, tip.y + rad), Math.Max(pc.z + half.z, tip.z + rad));
            double pad = 1.5 * G.h;
            for (int z = Math.Max(0, G.Vz(lo.z - pad)); z <= Math.Min(G.nz - 1, G.Vz(hi.z + pad)); z++)
                for (int y = Math.Max(0, G.Vy(lo.y - pad)); y <= Math.Min(G.ny - 1, G.Vy(hi.y + pad)); y++)
                    for (int x = Math.Max(0, G.Vx(lo.x - pad)); x <= Math.Min(G.nx - 1, G.Vx(hi.x + pad)); x++) {
                        int id = G.I(x, y, z);
                        if ((G.g[id] & target) != 0) continue;
                        V3 v = G.C(x, y, z);
                        V3 ray = (v - ctr).Norm;
                        // Mapping into the sphere's local frame turns the ellipsoid into the unit
                        // sphere, so the intersection becomes the quadratic |lp + t·ld|² = 1. Here
                        // t is in world units, because ray is unit length in world space.
                        V3 lp = inv.P(v), ld = inv.D(ray);
                        double qa = V3.Dot(ld, ld), qb = 2 * V3.Dot(lp, ld), qc = V3.Dot(lp, lp) - 1;
                        if (qa < 1e-18) continue;
                        // miss is the local distance from the sphere centre to the voxel's ray
                        // line. inside is positive when the line passes through the sphere, scaled
                        // by the mean radius.
                        double miss = V3.Cross(lp, ld).Len / Math.Sqrt(qa);
                        double inside = (1 - miss) * rad;
                        if (inside < -pad) continue;
                        double disc = qb * qb - 4 * qa * qc;
                        // Without a real root, both t0 and t1 fall back to the parameter of
                        // closest approach.
                        double t0 = disc >= 0 ? (-qb - Math.Sqrt(disc)) / (2 * qa) : -qb / (2 * qa);
                        double t1 = disc >= 0 ? (-qb + Math.Sqrt(disc)) / (2 * qa) : t0;
                        // Both roots must lie ahead of the voxel, away from the centre. Voxels
                        // inside the sphere or beyond it are skipped.
                        if (t1 < 0 || t0 < 0) continue;
                        // A voxel closer to the sphere than sink gets a positive value. For
                        // example, h = 0.5 and gap = 2 give sink = 2.75, so t0 = 1 gives -depth =
                        // 1.75, capped by inside.
                        double depth = Math.Max(0, t0) - sink;
                        G.Add(id, Math.Min(inside, -depth), ZONES);
                    }
        }

        static void Seat(Ctx c, PrintPart p) {
            Grid G = c.G;
            byte target = p.Sink == 1 ? (byte)4 : (byte)2;
            // Setting cur before any rastering makes every voxel this part raises record the
            // part's writer.
            if (G.Z != null) G.cur = WriterOf(c, p);
            if (c.K.coat == 3) {
                if (p.UnitSphere && p.Sink == 1) SeatSphere(c, p);
                else SeatMesh(c, p);
                return;
            }
            V3 ctr = p.Sink == 1 ? c.In.Fur.HeadC : c.In.Fur.BodyC;
            double reach = c.U(c.K.seatMm) + FurLen0(c.In.Fur);
            double step = G.h * .7, r = G.h * .8, skip = G.h * 1.5;
            var path = new List<V3>(64);
            // For each surface sample taken every 0.8 cells, the loop marches toward the centre in
            // steps of 0.7 cells. It counts a hit on a target-bit voxel, or on solid met again
            // after a non-solid gap. Only on a hit is a strut of balls with radius 0.8 cells
            // stamped along the path.
            Surface(p, G.h * .8, s => {
                V3 dir = (ctr - s).Norm;
                // path is shared by every sample and must be reset, or points from earlier samples
                // would be stamped too.
                path.Clear();
                bool hit = false, gap = false;
                for (double t = 0; t <= reach; t += step) {
                    V3 q = s + dir * t;
                    int id = G.At(q);
                    if (id < 0) break;
                    if ((G.g[id] & target) != 0) { hit = true; break; }
                    if ((G.g[id] & 1) == 0) gap = true;
                    else if (gap) { hit = true; break; }
                    // Points within 1.5 cells of the surface are not stamped, so the strut starts
                    // just off the part.
                    if (t >= skip) path.Add(q);
                }
                if (!hit) return;
                foreach (V3 k in path) G.Ball(k, r, ZONES);
            });
        }

        struct Rng {
            uint s;
            /// <summary>
            /// A zero state would make the xorshift sequence stay zero forever, so seed 0 is
            /// replaced.
            /// </summary>
            public Rng(uint seed) { s = seed == 0 ? 0x9E3779B9u : seed; }
            /// <summary>
            /// The low 24 bits of the state are divided by 2^24, which gives a value in [0, 1).
            /// </summary>
            public double Next() { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (s & 0xFFFFFF) / 16777216.0; }
        }

        sealed class Grid {
            public int nx, ny, nz;
            public double h;
            public V3 o;
            public byte[] g;
            public float[] F;
            public byte[] Z;           // writer zone per voxel
            public byte cur;           // writer zone currently being rastered

            /// <summary>
            /// The layout puts x fastest and z slowest; Ci and MeshSolid invert it the same way.
            /// </summary>
            public int I(int x, int y, int z) { return (z * ny + y) * nx + x; }
            public bool In(int x, int y, int z) { return x >= 0 && y >= 0 && z >= 0 && x < nx && y < ny && z < nz; }
            public V3 C(int x, int y, int z) { return new V3(o.x + (x + .5) * h, o.y + (y + .5) * h, o.z + (z + .5) * h); }
            public V3 Ci(int i) { int x = i % nx, y = (i / nx) % ny, z = i / (nx * ny); return C(x, y, z); }
            public int Vx(double v) { return (int)Math.Floor((v - o.x) / h); }
            public int Vy(double v) { return (int)Math.Floor((v - o.y) / h); }
            public int Vz(double v) { return (int)Math.Floor((v - o.z) / h); }
            public int At(V3 p) { int x = Vx(p.x), y = Vy(p.y), z = Vz(p.z); return In(x, y, z) ? I(x, y, z) : -1; }

            /// <summary>
            /// Combines by maximum, clamped to 3 cells above. A voxel becomes solid with the given
            /// bits only when the new value is positive, and its writer changes only when F rises.
            /// </summary>
            public void Add(int i, double d, byte bits) {
                float v = (float)Math.Min(3, d / h);
                if (v > F[i]) { F[i] = v; if (Z != null) Z[i] = cur; }
                if (v > 0) g[i] |= (byte)(bits | 1);
            }

            /// <summary>
            /// Combines by minimum, clamped to -3 cells below; the solid bit is cleared once F is 0
            /// or less, and Z is not changed.
            /// </summary>
            public void Sub(int i, double d) {
                float v = (float)Math.Max(-3, -d / h);
                if (v < F[i]) { F[i] = v; if (v <= 0) g[i] = (byte)(g[i] & ~1); }
            }

            /// <summary>
            /// Fill and Clear force the sign of F: an existing value of the right sign is kept, and
            /// otherwise it is set to ±0.5.
            /// </summary>
            public void Fill(int i) { g[i] |= 1; if (F[i] <= 0) F[i] = .5f; }
            public void Clear(int i) { g[i] = (byte)(g[i] & ~1); if (F[i] > 0) F[i] = -.5f; }

            /// <summary>
            /// Adds r minus the distance from p for voxels within r + 1.5 cells, so the field ramps
            /// off around the ball.
            /// </summary>
            public void Ball(V3 p, double r, byte bits) {
                double reach = r + 1.5 * h;
                int x0 = Vx(p.x - reach), x1 = Vx(p.x + reach), y0 = Vy(p.y - reach), y1 = Vy(p.y + reach);
                int z0 = Vz(p.z - reach), z1 = Vz(p.z + reach);
                for (int zz = Math.Max(0, z0); zz <= Math.Min(nz - 1, z1); zz++) {
                    double dz = o.z + (zz + .5) * h - p.z;
                    for (int yy = Math.Max(0, y0); yy <= Math.Min(ny - 1, y1); yy++) {
                        double dy = o.y + (yy + .5) * h - p.y;
                        for (int xx = Math.Max(0, x0); xx <= Math.Min(nx - 1, x1); xx++) {
                            double dx = o.x + (xx + .5) * h - p.x;
                            Add(I(xx, yy, zz), r - Math.Sqrt(dx * dx + dy * dy + dz * dz), bits);
                        }
                    }
                }
                // A ball smaller than the cell spacing can miss every voxel centre, so the voxel
                // holding p is forced solid at 0.25. For example, with r = 0.3h, p can lie 0.8h
                // from its voxel centre.
                int pv = At(p);
                if (pv >= 0) { g[pv] |= (byte)(bits | 1); if (F[pv] <= 0) { F[pv] = .25f; if (Z != null) Z[pv] = cur; } }
            }

            /// <summary>
            /// Only ORs bits into the box; F is not changed.
            /// </summary>
            public void Mark(V3 lo, V3 hi, byte bits) {
                for (int zz = Math.Max(0, Vz(lo.z)); zz <= Math.Min(nz - 1, Vz(hi.z)); zz++)
                    for (int yy = Math.Max(0, Vy(lo.y)); yy <= Math.Min(ny - 1, Vy(hi.y)); yy++)
                        for (int xx = Math.Max(0, Vx(lo.x)); xx <= Math.Min(nx - 1, Vx(hi.x)); xx++)
                            g[I(xx, yy, zz)] |= bits;
            }
        }

        sealed class Ctx {
            public PrintInput In; public PrintKnobs K; public PrintResult R; public Grid G;
            public double scale;
            public Action<float> Progress;
            /// <summary>
            /// float[] keys compare by reference, so each array instance is its own entry.
            /// </summary>
            public readonly Dictionary<float[], bool> Closed = new Dictionary<float[], bool>();
            public FlowPlan Flow;
            public bool Fil, Colour;
            public ColourPlan Plan;
            public Dictionary<PrintPart, byte> Writers;
            public byte LockW;
            long _last;
            /// <summary>
            /// Converts millimetres to grid units by dividing by scale.
            /// </summary>
            public double U(double mm) { return mm / scale; }
            public void At(float f) {
                // Any exception from the progress callback is swallowed, so reporting cannot stop
                // the build.
                if (Progress != null) try { Progress(f); } catch { }
                Lap(f);
            }
            /// <summary>
            /// Appends the rung name, or f with two decimals, and the milliseconds since the
            /// previous lap; _last starts at 0, so the first lap counts from the Ctx's creation.
            /// For example, At(.25f) after 120 ms appends "solid 120" followed by two spaces. No
            /// spacing follows the final rung.
            /// </summary>
            void Lap(float f) {
                long n = _sw.ElapsedMilliseconds;
                // IndexOf uses exact float equality, so only values equal to an entry in RUNG_AT
                // get a name.
                int ri = Array.IndexOf(RUNG_AT, f);
                St.Append(ri >= 0 ? RUNG_NAME[ri] : f.ToString("0.00")).Append(' ').Append(n - _last).Append(ri == RUNG_AT.Length - 1 ? "" : "  ");
                _last = n;
            }
            static readonly float[] RUNG_AT = { .05f, .25f, .3f, .45f, .6f, .68f, .78f, .86f, .96f, 1 };
            static readonly string[] RUNG_NAME = { "plan", "solid", "seat", "coat", "bridge", "cuts", "stand", "manifold", "mesh", "prove" };
            readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();
            public readonly StringBuilder St = new StringBuilder();
        }
    }
    #pragma warning restore CS1573
    #pragma warning restore CA1861
}
