/*
 * Turns a voxel grid, with its filled bits and signed field F, into a printable triangle mesh,
 * then checks it, reports on it and writes it out. Mesh places one vertex in each cell whose eight
 * corners disagree on the filled bit, and joins the vertices of the four cells around each
 * sign-changing voxel edge into quads. It then pulls those vertices onto the zero level of F with
 * Project, which samples F through Tri, and smooths them with Taubin while pinning vertices near
 * bit 8, before filling a PrintResult in model and millimetre coordinates. Prove measures edges,
 * shells and volume of that millimetre mesh, WriteStl saves it as binary STL, and Summary formats
 * a one-line report. SeatMesh, Plate and EngraveLine write material into the grid rather than into
 * the mesh: connecting cones, a rounded name plate and stroked lettering.
 */
using System;
using System.Collections.Generic;
namespace Buddies.Body.Print
{
    public static partial class PrintForge
    {
        /// <summary>
        /// For each point s that Surface hands to the delegate, spaced by b, marches from s toward
        /// the head centre (Sink 1) or the body centre. If the ray crosses unfilled voxels before
        /// reaching target voxels or filled voxels again, it adds a RoundCone of radius r across
        /// that gap.
        /// </summary>
        static void SeatMesh(Ctx c, PrintPart p)
        {
            Grid G = c.G;
            // Bit 4 is the target when Sink is 1, and bit 2 otherwise; bit 1 is the filled bit
            // tested during the march.
            byte target = (byte)(p.Sink == 1 ? 4 : 2);
            V3 ctr = p.Sink == 1 ? c.In.Fur.HeadC : c.In.Fur.BodyC;
            // The march ends after reach, so gaps farther away than the seat distance plus FurLen0
            // are left open.
            double reach = c.U(c.K.seatMm) + FurLen0(c.In.Fur);
            double step = G.h * 0.7;
            double b = Math.Max(G.h * 0.8, c.U(0.32));
            double r = Math.Max(G.h * 0.8, b * 0.75);
            // With G.h = 1 the step is 0.7, skip is 1.5 and r is at least 0.8.
            double skip = G.h * 1.5;

            Surface(p, b, delegate(V3 s) {
                V3 a = (ctr - s).Norm;
                bool inside = false;
                double enter = -1, exit = -1, t = 0;
                for (; t <= reach; t += step)
                {
                    V3 q = s + a * t;
                    int i = G.At(q);
                    // A ray that leaves the grid adds nothing for this point.
                    if (i < 0) return;
                    bool filled = (G.g[i] & target) != 0;
                    // Hitting the target ends the march; exit is set, but enter stays -1 unless an
                    // unfilled stretch was crossed first.
                    if (filled) { exit = t; break; }
                    if ((G.g[i] & 1) == 0)
                    {
                        // enter backs off by r from the first unfilled sample so the cone overlaps
                        // the filled side, but it never comes nearer s than skip; e.g. a first gap
                        // at t = 2.1 with r = 0.8 gives enter = max(1.5, 1.3) = 1.5.
                        if (!inside) enter = Math.Max(skip, t - r);
                        inside = true;
                    }
                    else if (inside) { exit = t; break; }
                }
                // Nothing is added if no gap was entered, if no end was found within reach, or if
                // clamping by skip left an empty span.
                if (exit < 0 || enter < 0 || exit <= enter) return;
                RoundCone(G, s + a * enter, s + a * exit, r, r, ZONES);
            });
        }

        // --- the surface: an isosurface of the distance field ---

        static void Mesh(Ctx c)
        {
            // Builds the surface in one sweep over z, keeping cell vertex indices only for the
            // current and previous z slab. Triangles are oriented by which side of each voxel face
            // is filled. R receives both the raw model coordinates and a rotated, scaled
            // millimetre copy.
            Grid G = c.G;
            byte[] g = G.g;
            int nx = G.nx, ny = G.ny, nz = G.nz;

            // The field's sign must agree with the filled voxels.
            float[] F0 = G.F;
            // After this loop every filled voxel has F > 0 and every unfilled one F <= 0, so edge
            // crossings fall between the right samples. An unfilled sample left at exactly 0 makes
            // the product below zero, and that edge falls back to its midpoint.
            for (int i = 0; i < g.Length; i++)
            {
                bool filled = (g[i] & 1) != 0;
                if (filled && F0[i] <= 0f) F0[i] = 0.02f;
                else if (!filled && F0[i] > 0f) F0[i] = -0.02f;
            }

            // One flag per vertex, in vertex order, true when any corner of the cell carries bit
            // 8; Taubin leaves these vertices where Project put them.
            var crisp = new List<bool>(65536);

            var P = new List<double>(65536);
            var T = new List<int>(131072);
            int nxy = nx * ny;
            // rows[z & 1] maps y * nx + x to the vertex index of cell (x, y, z), or to -1 for a
            // cell with no vertex; the two arrays alternate between slabs.
            int[][] rows = { new int[nxy], new int[nxy] };

            // Offsets from a cell's base voxel to its eight corners; corner k has x in bit 0, y in
            // bit 1 and z in bit 2, which the dx, dy, dz sums below rely on.
            int[] own = { 0, 1, nx, nx + 1, nxy, nxy + 1, nxy + nx, nxy + nx + 1 };

            for (int z = 0; z < nz - 1; z++)
            {
                int[] row = rows[z & 1];
                for (int i = 0; i < nxy; i++) row[i] = -1;
                for (int y = 0; y < ny - 1; y++)
                {
                    for (int x = 0; x < nx - 1; x++)
                    {
                        int a = G.I(x, y, z);
                        int mask = 0;
                        for (int k = 0; k < 8; k++)
                            if ((g[a + own[k]] & 1) != 0) mask |= 1 << k;
                        // The surface does not cross cells that are all filled or all empty, so
                        // they get no vertex.
                        if (mask == 0 || mask == 255) continue;

                        double dx = 0, dy = 0, dz = 0;
                        int n = 0;
                        // The vertex is the average of the crossing points on the cell's
                        // sign-changing edges, in local 0..1 cell coordinates, with each edge's
                        // corners taken from E0 and E1.
                        for (int e = 0; e < 12; e++)
                        {
                            int p0 = E0[e], p1 = E1[e];
                            bool i0 = (mask & (1 << p0)) != 0, i1 = (mask & (1 << p1)) != 0;
                            if (i0 == i1) continue;
                            double f0 = F0[a + own[p0]], f1 = F0[a + own[p1]];
                            double t = 0.5;
                            // t comes from linear interpolation of F and is clamped to 0.02..0.98;
                            // e.g. f0 = 0.3 and f1 = -0.1 give t = 0.3 / 0.4 = 0.75, three
                            // quarters of the way toward corner p1.
                            if (f0 * f1 < 0) { t = f0 / (f0 - f1); t = t < 0.02 ? 0.02 : (t > 0.98 ? 0.98 : t); }
                            dx += (p0 & 1) + (((p1 & 1) - (p0 & 1)) * t);
                            dy += ((p0 >> 1) & 1) + ((((p1 >> 1) & 1) - ((p0 >> 1) & 1)) * t);
                            dz += ((p0 >> 2) & 1) + ((((p1 >> 2) & 1) - ((p0 >> 2) & 1)) * t);
                            n++;
                        }
                        bool crease = false;
                        for (int k = 0; k < 8 && !crease; k++)
                            if ((g[a + own[k]] & 8) != 0) crease = true;
                        crisp.Add(crease);
                        // The vertex index is the current length of P divided by three, recorded
                        // before its coordinates are appended.
                        row[y * nx + x] = P.Count / 3;

                        double x0 = dx / n, y0 = dy / n, z0 = dz / n;
                        // The extra 0.5 places cell corners at voxel centres, matching the -0.5
                        // offset Tri uses when sampling F.
                        P.Add(G.o.x + (x + x0 + 0.5) * G.h);
                        P.Add(G.o.y + (y + y0 + 0.5) * G.h);
                        P.Add(G.o.z + (z + z0 + 0.5) * G.h);
                    }
                }

                // Quads need the previous slab, so they start at z = 1. Each voxel (x, y, z) whose
                // filled bit differs from its +x, +y or +z neighbour gets one quad, built from the
                // four cells sharing that voxel edge: two in slab z - 1 and two in slab z.
                if (z >= 1)
                {
                    int[] prev = rows[(z - 1) & 1];
                    // x and y start at 1 because the quads index cells at x - 1 and y - 1.
                    for (int y = 1; y < ny - 1; y++)
                        for (int x = 1; x < nx - 1; x++)
                        {
                            int a = G.I(x, y, z);
                            bool f = (g[a] & 1) != 0;
                            if (f != ((g[a + 1] & 1) != 0))
                                Quad(T, P, f, prev[(y - 1) * nx + x], prev[y * nx + x], row[y * nx + x], row[(y - 1) * nx + x]);
                            if (f != ((g[a + nx] & 1) != 0))
                                Quad(T, P, f, prev[y * nx + x - 1], row[y * nx + x - 1], row[y * nx + x], prev[y * nx + x]);
                            if (f != ((g[a + nxy] & 1) != 0))
                                Quad(T, P, f, row[(y - 1) * nx + x - 1], row[(y - 1) * nx + x], row[y * nx + x], row[y * nx + x - 1]);
                        }
                }
            }

            int[] tri = T.ToArray();
            double[] p = P.ToArray();
            bool[] cr = crisp.ToArray();

            // Pull every vertex onto the isosurface of the distance field.
            Project(G, p, cr, 3);

            // Taubin smoothing; the crisp vertices stay pinned.
            Taubin(p, tri, c.K.smooth, cr);

            // --- orient it and scale it ---
            int V = p.Length / 3;
            // Bounding box of the projected, smoothed vertices; its y extent is what heightMm is
            // matched to.
            double x0b = 1e9, x1 = -1e9, y0b = 1e9, y1 = -1e9, z0b = 1e9, z1 = -1e9;
            for (int i = 0; i < V; i++)
            {
                x0b = Math.Min(x0b, p[i * 3]); x1 = Math.Max(x1, p[i * 3]);
                y0b = Math.Min(y0b, p[i * 3 + 1]); y1 = Math.Max(y1, p[i * 3 + 1]);
                z0b = Math.Min(z0b, p[i * 3 + 2]); z1 = Math.Max(z1, p[i * 3 + 2]);
            }
            // E.g. a y extent of 2 with heightMm 50 gives scale 25; the 1e-9 floor avoids a
            // division by zero for a flat result.
            double scale = c.K.heightMm / Math.Max(1e-9, y1 - y0b);
            double cx0 = (x0b + x1) * 0.5, cz0 = (z0b + z1) * 0.5;

            // Model keeps the unscaled coordinates. Mm centres x and z on the box and maps (x, y,
            // z) to (x, z, y1 - y), so the smallest model y becomes the top. This is a rotation,
            // so triangle winding and outward normals are unchanged.
            PrintResult R = c.R;
            R.Model = new float[p.Length];
            R.Mm = new float[p.Length];
            R.Tri = tri;
            for (int i = 0; i < V; i++)
            {
                R.Model[i * 3] = (float)p[i * 3];
                R.Model[i * 3 + 1] = (float)p[i * 3 + 1];
                R.Model[i * 3 + 2] = (float)p[i * 3 + 2];
                R.Mm[i * 3] = (float)((p[i * 3] - cx0) * scale);
                R.Mm[i * 3 + 1] = (float)((p[i * 3 + 2] - cz0) * scale);
                R.Mm[i * 3 + 2] = (float)((y1 - p[i * 3 + 1]) * scale);
            }
            // SizeZ comes out equal to heightMm whenever the y extent is above the floor.
            R.SizeX = (x1 - x0b) * scale; R.SizeY = (z1 - z0b) * scale; R.SizeZ = (y1 - y0b) * scale;
            // One grid step expressed in millimetres.
            R.VoxelMm = G.h * scale;
        }

        // --- project the mesh back onto the distance field ---

        // Every vertex back onto the isosurface of the distance field, along its
        // own gradient, a few times.
        static void Project(Grid G, double[] p, bool[] crisp, int iters)
        {
            // Passes a null skip array, so no vertex is held back.
            Project(G, p, crisp, iters, null);
        }

        // `skip` marks the vertices that stay where they are.
        static void Project(Grid G, double[] p, bool[] crisp, int iters, bool[] skip)
        {
            // Each vertex takes up to iters Newton steps toward F = 0, moving f / |grad|^2 along
            // -grad; for a linear field a single step lands exactly on the zero level.
            int V = p.Length / 3;
            double h = G.h, lim = 0.5 * h;
            for (int i = 0; i < V; i++)
            {
                if (skip != null && skip[i]) continue;
                double x0 = p[i * 3], y0 = p[i * 3 + 1], z0 = p[i * 3 + 2];
                double x = x0, y = y0, z = z0;
                for (int k = 0; k < iters; k++)
                {
                    double f, gx, gy, gz;
                    // If the sampling cube leaves the grid or the gradient vanishes, the point
                    // stays where its last step put it.
                    if (!Tri(G, x, y, z, out f, out gx, out gy, out gz)) break;
                    double d2 = gx * gx + gy * gy + gz * gz;
                    if (d2 < 1e-12) break;
                    double s = f / d2;
                    x -= s * gx; y -= s * gy; z -= s * gz;
                    // never farther than half a voxel from where it started
                    double mx = x - x0, my = y - y0, mz = z - z0;
                    double m = Math.Sqrt(mx * mx + my * my + mz * mz);
                    // Clamping scales the whole offset from the start point, not the single step,
                    // so a total move of 0.8 G.h ends at 0.5 G.h in the same direction.
                    if (m > lim) { double q = lim / m; x = x0 + mx * q; y = y0 + my * q; z = z0 + mz * q; }
                    // f is the value before this step, so the step is still taken, and then the
                    // loop stops.
                    if (Math.Abs(f) < 0.01) break;
                }
                p[i * 3] = x; p[i * 3 + 1] = y; p[i * 3 + 2] = z;
            }
        }

        /// <summary>
        /// Trilinearly interpolates F at a point and returns the analytic gradient of that
        /// interpolant. Samples sit at voxel centres, so a point at the centre of voxel (x, y, z)
        /// gives u = v = w = 0 and f equal to that voxel's F.
        /// </summary>
        static bool Tri(Grid G, double px, double py, double pz, out double f, out double gx, out double gy, out double gz)
        {
            f = gx = gy = gz = 0;
            double fx = (px - G.o.x) / G.h - 0.5, fy = (py - G.o.y) / G.h - 0.5, fz = (pz - G.o.z) / G.h - 0.5;
            int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy), z = (int)Math.Floor(fz);
            // Returns false, with f and the gradient left at 0, when the 2 by 2 by 2 block of
            // samples around the point does not fit in the grid.
            if (x < 0 || y < 0 || z < 0 || x + 1 >= G.nx || y + 1 >= G.ny || z + 1 >= G.nz) return false;
            double u = fx - x, v = fy - y, w = fz - z;
            float[] F = G.F;
            double c000 = F[G.I(x, y, z)], c100 = F[G.I(x + 1, y, z)], c010 = F[G.I(x, y + 1, z)], c110 = F[G.I(x + 1, y + 1, z)];
            double c001 = F[G.I(x, y, z + 1)], c101 = F[G.I(x + 1, y, z + 1)], c011 = F[G.I(x, y + 1, z + 1)], c111 = F[G.I(x + 1, y + 1, z + 1)];
            double c00 = c000 + (c100 - c000) * u, c10 = c010 + (c110 - c010) * u;
            double c01 = c001 + (c101 - c001) * u, c11 = c011 + (c111 - c011) * u;
            double c0 = c00 + (c10 - c00) * v, c1 = c01 + (c11 - c01) * v;
            f = c0 + (c1 - c0) * w;
            // Each component differences the samples along one axis, weighted by the other two
            // fractions, and divides by G.h to give a slope per unit length; gz reuses c0 and c1
            // from the interpolation.
            gx = ((c100 - c000) * (1 - v) * (1 - w) + (c110 - c010) * v * (1 - w) + (c101 - c001) * (1 - v) * w + (c111 - c011) * v * w) / G.h;
            gy = ((c010 - c000) * (1 - u) * (1 - w) + (c110 - c100) * u * (1 - w) + (c011 - c001) * (1 - u) * w + (c111 - c101) * u * w) / G.h;
            gz = (c1 - c0) / G.h;
            return true;
        }

        /// <summary>
        /// Appends the two triangles of a quad whose corners a, b, c, d are cell vertex indices
        /// taken in order around the voxel edge.
        /// </summary>
        static void Quad(List<int> T, List<double> P, bool s0, int a, int b, int c, int d)
        {
            // A corner of -1 is a cell with no vertex, and the quad is dropped.
            if (a < 0 || b < 0 || c < 0 || d < 0) return;
            // For an unfilled voxel, swapping b and d reverses the order, so triangles face the
            // same way relative to the filled side.
            if (!s0) { int t = b; b = d; d = t; }
            // Splits along the shorter diagonal, a to c when d1 <= d2 and b to d otherwise; both
            // triangles keep the quad's winding.
            double d1 = D2(P, a, c), d2 = D2(P, b, d);
            if (d1 <= d2) { T.Add(a); T.Add(b); T.Add(c); T.Add(a); T.Add(c); T.Add(d); }
            else { T.Add(a); T.Add(b); T.Add(d); T.Add(b); T.Add(c); T.Add(d); }
        }

        /// <summary>
        /// Squared distance between vertices a and b, stored as x, y, z triples in P.
        /// </summary>
        static double D2(List<double> P, int a, int b)
        {
            double dx = P[a * 3] - P[b * 3], dy = P[a * 3 + 1] - P[b * 3 + 1], dz = P[a * 3 + 2] - P[b * 3 + 2];
            return dx * dx + dy * dy + dz * dz;
        }

        // --- smoothing the distance field ---

        // A 1-2-1 average along each axis in turn.
        static void Blur3(float[] f, int nx, int ny, int nz)
        {
            // The passes run along x, then y, then z, on a layout where x varies fastest; line is
            // sized for the longest axis and reused by every call.
            var line = new float[Math.Max(nx, Math.Max(ny, nz))];
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    Line(f, line, (z * ny + y) * nx, 1, nx);
            for (int z = 0; z < nz; z++)
                for (int x = 0; x < nx; x++)
                    Line(f, line, z * ny * nx + x, nx, ny);
            for (int y = 0; y < ny; y++)
                for (int x = 0; x < nx; x++)
                    Line(f, line, y * nx + x, nx * ny, nz);
        }

        /// <summary>
        /// Smooths in place the n values starting at b with stride st; they are copied to line
        /// first, so each output reads unmodified neighbours.
        /// </summary>
        static void Line(float[] f, float[] line, int b, int st, int n)
        {
            for (int i = 0; i < n; i++) line[i] = f[b + i * st];
            for (int i = 0; i < n; i++)
            {
                // Neighbours outside the line count as 0, which pulls the ends toward 0: a
                // constant 1 becomes 0.75 at both ends and stays 1 inside.
                float a = (i > 0 ? line[i - 1] : 0f), c = (i < n - 1 ? line[i + 1] : 0f);
                f[b + i * st] = (a + 2f * line[i] + c) * 0.25f;
            }
        }

        /// <summary>
        /// Each pass moves every free vertex by 0.5 toward its neighbour average, then by -0.53,
        /// slightly farther back away, which smooths without the steady shrinkage of plain
        /// averaging.
        /// </summary>
        static void Taubin(double[] p, int[] tri, int iters, bool[] frozen)
        {
            if (iters <= 0) return;
            int V = p.Length / 3;
            // neighbour lists
            var deg = new int[V + 1];
            // Neighbour lists in compressed form: each triangle corner adds two entries for its
            // vertex, one per incident edge, so start[i] to start[i + 1] holds vertex i's
            // neighbours.
            for (int i = 0; i < tri.Length; i++) deg[tri[i]] += 2;
            var start = new int[V + 1];
            for (int i = 0; i < V; i++) start[i + 1] = start[i] + deg[i];
            var nb = new int[start[V]];
            var fill = new int[V];
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = tri[t + k], b = tri[t + (k + 1) % 3];
                    // On a closed mesh where every edge has two triangles, each neighbour appears
                    // exactly twice, so the average stays uniform.
                    nb[start[a] + fill[a]++] = b; nb[start[b] + fill[b]++] = a;
                }
            }
            var np = new double[p.Length];
            for (int pass = 0; pass < iters; pass++)
            {
                for (int sgn = 0; sgn < 2; sgn++)
                {
                    // k is the step factor: 0.5 for the shrink step and -0.53 for the inflate
                    // step.
                    double k = sgn == 0 ? 0.5 : -0.53;
                    for (int i = 0; i < V; i++)
                    {
                        int s = start[i], e = start[i + 1];
                        // Vertices that no triangle uses, and frozen vertices, are copied
                        // unchanged.
                        if (e == s || (frozen != null && frozen[i]))
                        { np[i * 3] = p[i * 3]; np[i * 3 + 1] = p[i * 3 + 1]; np[i * 3 + 2] = p[i * 3 + 2]; continue; }
                        double ax = 0, ay = 0, az = 0;
                        for (int j = s; j < e; j++) { int n = nb[j]; ax += p[n * 3]; ay += p[n * 3 + 1]; az += p[n * 3 + 2]; }
                        double inv = 1.0 / (e - s);
                        np[i * 3] = p[i * 3] + k * (ax * inv - p[i * 3]);
                        np[i * 3 + 1] = p[i * 3 + 1] + k * (ay * inv - p[i * 3 + 1]);
                        np[i * 3 + 2] = p[i * 3 + 2] + k * (az * inv - p[i * 3 + 2]);
                    }
                    // All new positions are computed in np from the old ones and copied back
                    // afterwards, so the result does not depend on vertex order.
                    Array.Copy(np, p, p.Length);
                }
            }
        }

        // --- prove + write ---

        public static void Prove(PrintResult R)
        {
            // Checks the millimetre mesh, not Model, and stores the counts on R.
            int bad, open, shells; double vol;
            ProveMesh(R.Tri, R.Mm, out bad, out open, out shells, out vol);
            R.BadEdges = bad; R.OpenEdges = open; R.Shells = shells; R.VolumeMm3 = vol;
        }

        /// <summary>
        /// bad counts repeated directed edges and edges from a vertex to itself. open counts
        /// directed edges whose reverse is missing. shells counts connected groups of vertices used
        /// by triangles, and volume is the signed enclosed volume. A closed, consistently wound
        /// mesh gives bad = 0 and open = 0.
        /// </summary>
        static void ProveMesh(int[] t, float[] v, out int bad, out int open, out int shells, out double volume)
        {
            int tris = t.Length / 3, verts = v.Length / 3;
            // every directed edge, counted against its reverse
            var e = new long[t.Length];
            for (int i = 0; i < tris; i++)
                for (int k = 0; k < 3; k++)
                {
                    int a = t[i * 3 + k], b = t[i * 3 + (k + 1) % 3];
                    // Packs the edge a to b into one long with a in the high half, so sorting
                    // groups equal edges and BinarySearch can look up the reverse b to a.
                    e[i * 3 + k] = ((long)a << 32) | (uint)b;
                }
            Array.Sort(e);
            bad = 0; open = 0;
            for (int i = 0; i < e.Length; i++)
            {
                // Only the first of a run of equal edges is checked for its reverse; each later
                // copy counts as bad.
                if (i > 0 && e[i] == e[i - 1]) { bad++; continue; }
                long rev = ((e[i] & 0xffffffffL) << 32) | (e[i] >> 32);
                if ((e[i] >> 32) == (e[i] & 0xffffffff)) { bad++; continue; }
                // E.g. triangles (0,1,2) and (0,2,3) share 2 to 0 and 0 to 2, which match, while 0
                // to 1, 1 to 2, 2 to 3 and 3 to 0 have no reverse, giving open = 4.
                if (Array.BinarySearch(e, rev) < 0) open++;
            }
            // shells: union-find over the edges
            var par = new int[verts];
            for (int i = 0; i < verts; i++) par[i] = i;
            for (int i = 0; i < t.Length; i += 3)
            {
                Union(par, t[i], t[i + 1]); Union(par, t[i], t[i + 2]);
            }
            var seen = new bool[verts];
            // Vertices that no triangle uses are left out of the shell count.
            foreach (int i in t) seen[i] = true;
            shells = 0;
            for (int i = 0; i < verts; i++) if (seen[i] && Find(par, i) == i) shells++;
            // signed volume
            double vol = 0;
            for (int i = 0; i < t.Length; i += 3)
            {
                int a = t[i] * 3, b = t[i + 1] * 3, c = t[i + 2] * 3;
                // Each term is the triple product a · (b × c), six times the signed volume of the
                // tetrahedron from the origin to the triangle. For a closed mesh the sum is
                // independent of the origin, and it is positive when triangles wind
                // counter-clockwise seen from outside.
                vol += v[a] * (v[b + 1] * v[c + 2] - v[b + 2] * v[c + 1])
                     - v[a + 1] * (v[b] * v[c + 2] - v[b + 2] * v[c])
                     + v[a + 2] * (v[b] * v[c + 1] - v[b + 1] * v[c]);
            }
            volume = vol / 6.0;
        }

        /// <summary>
        /// Find halves the path as it walks, pointing each visited entry at its grandparent; Union
        /// links the first root under the second.
        /// </summary>
        static int Find(int[] p, int i) { while (p[i] != i) { p[i] = p[p[i]]; i = p[i]; } return i; }
        static void Union(int[] p, int a, int b) { a = Find(p, a); b = Find(p, b); if (a != b) p[a] = b; }

        /// <summary>
        /// Writes binary STL: an 80-byte header, a uint32 triangle count, then for each triangle a
        /// unit normal, three vertices from R.Mm and a zero uint16, all little-endian as
        /// BinaryWriter writes them.
        /// </summary>
        public static void WriteStl(string path, PrintResult R, string what)
        {
            string tmp = path + ".tmp";
            using (var fs = new System.IO.FileStream(tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            using (var w = new System.IO.BinaryWriter(fs))
            {
                var head = new byte[80];
                byte[] h = System.Text.Encoding.ASCII.GetBytes("A.R.C.H.I.V.E pixels print: " + what);
                // At most 79 bytes are copied, so the last header byte stays zero.
                Array.Copy(h, head, Math.Min(79, h.Length));
                w.Write(head);
                int tris = R.Tri.Length / 3;
                w.Write((uint)tris);
                float[] v = R.Mm;
                for (int i = 0; i < tris; i++)
                {
                    int a = R.Tri[i * 3] * 3, b = R.Tri[i * 3 + 1] * 3, c = R.Tri[i * 3 + 2] * 3;
                    double ux = v[b] - v[a], uy = v[b + 1] - v[a + 1], uz = v[b + 2] - v[a + 2];
                    double vx = v[c] - v[a], vy = v[c + 1] - v[a + 1], vz = v[c + 2] - v[a + 2];
                    double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                    double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    // The normal is the normalised cross product of b - a and c - a, so it follows
                    // the winding; a degenerate triangle gets a zero normal.
                    if (len > 0) { nx /= len; ny /= len; nz /= len; }
                    w.Write((float)nx); w.Write((float)ny); w.Write((float)nz);
                    w.Write(v[a]); w.Write(v[a + 1]); w.Write(v[a + 2]);
                    w.Write(v[b]); w.Write(v[b + 1]); w.Write(v[b + 2]);
                    w.Write(v[c]); w.Write(v[c + 1]); w.Write(v[c + 2]);
                    w.Write((ushort)0);
                }
            }
            // The file is written under a .tmp name and moved onto path only after both writers
            // are closed, so an existing file at path is replaced only by a complete one and is
            // left in place if writing throws.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }

        public static string Summary(PrintResult R)
        {
            // When Error is set, it replaces the whole report.
            if (R.Error != null) return "FAILED: " + R.Error;
            // Volume is shown in millilitres (mm3 / 1000) and sizes to 0.1 mm; the Stand text
            // appears only when it is non-empty.
            return (R.Watertight ? "WATERTIGHT" : "NOT WATERTIGHT")
                + "  open " + R.OpenEdges + "  bad " + R.BadEdges + "  shells " + R.Shells
                + "  |  " + (R.Tri.Length / 3) + " tris  "
                + R.SizeX.ToString("0.0") + " x " + R.SizeY.ToString("0.0") + " x " + R.SizeZ.ToString("0.0") + " mm  "
                + (R.VolumeMm3 / 1000.0).ToString("0.00") + " ml"
                + "  |  clumps " + R.Clumps + "  struts " + R.Struts + "  specks " + R.Specks
                + "  fixes " + R.Fixes + "  voids " + R.Voids
                + (R.Stand.Length > 0 ? "  |  " + R.Stand : "")
                + "  |  voxel " + R.VoxelMm.ToString("0.000") + " mm  grid " + R.Nx + "x" + R.Ny + "x" + R.Nz + "  " + R.Ms.ToString("0") + " ms";
        }


        // The plate: the foot's footprint (or the figure's) with a margin, and
        // room in front of it for the engraved lines.
        static PlateBox PlateOf(Ctx c, V3 figLo, V3 figHi)
        {
            // Returns the plate outline in plan (x and z) and its thickness T; z runs from Back to
            // Front, with Front on the side FaceDir.z points to, or +z when there is no fur.
            PrintKnobs K = c.K; PrintFur F = c.In.Fur;
            // The plate follows the FOOT when there is one, otherwise the whole figure.
            V3 bl = new V3(1e9, 1e9, 1e9), bh = new V3(-1e9, -1e9, -1e9); bool foot = false;
            // Foot parts are merged into one box; figLo and figHi are used only when there is no
            // foot, but they always set the lower bound on the width.
            foreach (PrintPart p in c.In.Parts) if (Is(p, "foot")) { Box(p, ref bl, ref bh); foot = true; }
            if (!foot) { bl = figLo; bh = figHi; }
            // s rescales millimetre knobs for figures other than 50 mm tall; e.g. heightMm 100
            // gives s = 2, doubling the margin, text heights and gaps.
            double s = K.heightMm / 50.0;
            double m = c.U(K.baseMarginMm * s);
            var b = new PlateBox(); b.Face = (F != null && F.FaceDir.z < 0 ? -1 : 1);
            // Room for two engraved lines.
            b.H1 = c.U(K.plateTextMm * s);
            b.H2 = b.H1 * 0.62;
            // TextDepth is the strip added in front: both line heights, the 1.3 s gap between
            // them, and a 1.4 s pad on each side.
            b.TextDepth = b.H1 + b.H2 + c.U(1.3 * s) + c.U(1.4 * s) * 2;
            // The width also covers most of the figure's own footprint, not only the foot's pad.
            double hw = Math.Max((bh.x - bl.x) * 0.5 + m, ((figHi.x - figLo.x) * 0.5) * 0.92);
            double cx1 = (bl.x + bh.x) * 0.5;
            b.X0 = cx1 - hw; b.X1 = cx1 + hw;
            // The margin applies at both ends, and TextDepth only at the Front end.
            if (b.Face > 0) { b.Back = bl.z - m; b.Front = bh.z + m + b.TextDepth; }
            else { b.Back = bh.z + m; b.Front = bl.z - m - b.TextDepth; }
            // Thickness is baseMm, but never less than 2.5 s.
            b.T = c.U(Math.Max((double)K.baseMm, 2.5 * s));
            return b;
        }

        /// <summary>
        /// Adds the plate to the grid through G.Add as a value that is positive inside a slab
        /// between z0 and z1 along y, with the PlateOf outline rounded in plan, and then engraves
        /// the sub line and the title.
        /// </summary>
        static void Plate(Ctx c, double cut)
        {
            Grid G = c.G;
            PrintKnobs K = c.K;
            // The figure bounds given here are the whole grid box, so the width floor in PlateOf
            // is 92% of the grid's half-width.
            PlateBox b = PlateOf(c, G.o, new V3(G.o.x + G.nx * G.h, G.o.y + G.ny * G.h, G.o.z + G.nz * G.h));
            double z0 = cut - c.U(0.5), z1 = cut + b.T;
            // ROUND THE EDGES, in PLAN; the radius is clamped to a fraction of the
            // plate's width.
            double filletz = Math.Min(c.U(4.0 * K.heightMm / 50.0), (b.X1 - b.X0) * 0.3);
            // filletz is at most 30% of the width, so each straight side along x keeps at least
            // 40% of it.
            double fz0 = Math.Min(b.Back, b.Front), fz1 = Math.Max(b.Back, b.Front);
            // The loops run two voxels past the box on every axis, clamped to the grid, so the
            // falloff just outside the edges is written too.
            for (int y = Math.Max(0, G.Vy(z0) - 2); y <= Math.Min(G.ny - 1, G.Vy(z1) + 2); y++)
            {
                double surf = G.o.y + (y + 0.5) * G.h;
                // ceiling is the distance to the nearer of the slab's bottom and top at this
                // layer, positive between them.
                double ceiling = Math.Min(surf - z0, z1 - surf);
                for (int z = Math.Max(0, G.Vz(fz0) - 2); z <= Math.Min(G.nz - 1, G.Vz(fz1) + 2); z++)
                for (int x = Math.Max(0, G.Vx(b.X0) - 2); x <= Math.Min(G.nx - 1, G.Vx(b.X1) + 2); x++)
                {
                    V3 q = G.C(x, y, z);
                    double qx = Math.Abs(q.x - (b.X0 + b.X1) * 0.5) - ((b.X1 - b.X0) * 0.5 - filletz);
                    double qz = Math.Abs(q.z - (fz0 + fz1) * 0.5) - ((fz1 - fz0) * 0.5 - filletz);
                    // e is the signed distance to the rounded rectangle in plan, negative inside:
                    // the box shrunk by filletz, then offset outward by filletz.
                    double e = Math.Sqrt(Math.Max(qx, 0.0) * Math.Max(qx, 0.0) + Math.Max(qz, 0.0) * Math.Max(qz, 0.0))
                               + Math.Min(Math.Max(qx, qz), 0.0) - filletz;
                    // The minimum of the two is positive only inside the plate; values down to -2
                    // G.h are still added, and lower ones are skipped.
                    double s = Math.Min(ceiling, -e);
                    if (s > -2.0 * G.h) G.Add(G.I(x, y, z), s, ZONES);
                }
            }
            c.R.BaseAdded = true;
            c.R.Stand = "on its NAME PLATE (" + ((b.X1 - b.X0) * c.scale).ToString("0") + " x " + ((fz1 - fz0) * c.scale).ToString("0") + " mm)";

            // The sub line at the front edge, the title behind it.
            double pad = c.U(1.4 * K.heightMm / 50.0);
            double width = (b.X1 - b.X0) - 2 * pad - 2.0 * filletz * 0.3;
            // With Face = 1, right points to -x and up to -z, so the text runs toward -x and the
            // glyph tops point toward Back, away from the front edge.
            V3 right = new V3(-b.Face, 0, 0), up = new V3(0, 0, -b.Face);
            double gy = b.Front;
            double depth = c.U(K.plateDepthMm);
            double usub = EngraveLine(c, c.In.Sub, b.H2, width, gy - b.Face * pad, right, up, (b.X0 + b.X1) * 0.5, z0, depth, b.Face);
            // The title's baseline sits behind the sub line by the height EngraveLine actually
            // used for it (at least half of H2), plus a 1.3 s gap.
            EngraveLine(c, c.In.Title, b.H1, width, gy - b.Face * (pad + Math.Max(usub, b.H2 * 0.5) + c.U(1.3 * K.heightMm / 50.0)), right, up, (b.X0 + b.X1) * 0.5, z0, depth, b.Face);
        }

        /// <summary>
        /// Draws one line of text as strokes and returns the height actually used, or 0 when
        /// nothing is drawn. Each GLYPH entry is a set of polylines in cell units: strokes
        /// separated by '|', points by spaces, coordinates by a comma.
        /// </summary>
        static double EngraveLine(Ctx c, string text, double h, double width, double baseZ, V3 right, V3 upL, double cx, double cut, double depth, double face)
        {
            Grid G = c.G;
            // A cell is a sixth of the line's height; a line too wide for the
            // plate is shrunk to fit.
            if (string.IsNullOrEmpty(text)) return 0;
            text = text.ToUpperInvariant();
            // The text is upper-cased and cut to 40 characters before its width is measured.
            if (text.Length > 40) text = text.Substring(0, 40);
            double sizeCell = h / 6.0;
            // Each character takes ADV cells, except the last, which is ADV - 4 cells shorter. If
            // the line is wider than width, the cell shrinks to fit; e.g. a natural width of 120
            // against a width of 60 halves the cell.
            double natural = (text.Length * ADV - (ADV - 4.0)) * sizeCell;
            if (natural > width) { sizeCell = sizeCell * (width / natural); natural = width; }
            // In filament mode, a cell under 0.75 of the groove width drops the line and adds a
            // note instead.
            if (c.Fil && sizeCell < c.U(c.K.fdmGrooveMm) * 0.75)
            {
                c.R.Notes.Add("the plate's line \"" + text + "\" is too small to print in filament at this size: left out");
                return 0;
            }
            // r is half the largest of the groove width, 2.4 G.h and 0.95 of a cell.
            double r = Math.Max(c.U(c.Fil ? c.K.fdmGrooveMm : 0.42), Math.Max(2.4 * G.h, 0.95 * sizeCell)) * 0.5;
            // When G.Z exists, strokes go to Letter around the cut height; otherwise they go to
            // Groove at height zTop.
            bool post = G.Z != null;
            double zTop = cut + (depth - r);
            // The start point lies half the natural width from cx, against the right direction,
            // which centres the line on cx.
            double x0 = cx - right.x * natural * 0.5;
            for (int i = 0; i < text.Length; i++)
            {
                // Each glyph: its polylines in cell units, scaled to the line's height.
                string glyph;
                // Characters without a glyph are skipped but still take their advance, since
                // positions come from the index i.
                if (!GLYPH.TryGetValue(text[i], out glyph)) continue;
                foreach (string stroke in glyph.Split('|'))
                {
                    var pts = stroke.Trim().Split(' ');
                    V3 prev = default(V3); bool have = false;
                    foreach (string pt in pts)
                    {
                        string[] v = pt.Split(',');
                        // Tokens that are not an x,y pair are ignored; numbers parse with the
                        // invariant culture, so a decimal point works in any locale.
                        if (v.Length != 2) continue;
                        double gx = (i * ADV + double.Parse(v[0], System.Globalization.CultureInfo.InvariantCulture)) * sizeCell;
                        double gz = double.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture) * sizeCell;
                        V3 cur = new V3(x0 + right.x * gx, zTop, baseZ + upL.z * gz);
                        // The first point of a stroke is drawn as a zero-length segment, and each
                        // later point as a segment from the previous one.
                        if (post) Letter(G, have ? prev : cur, cur, r, cut);
                        else if (have) Groove(G, prev, cur, r, 0, true);
                        else Groove(G, cur, cur, r, 0, true);
                        prev = cur; have = true;
                    }
                }
            }
            // Equals six times the final cell size, which is h when no shrinking happened; e.g. h
            // = 6 with the cell halved returns 3.
            return h * (sizeCell / (h / 6.0));
        }

        // Mark every column within `r` of the stroke, in plan, a few voxels
        // around `top`.
        static void Letter(Grid G, V3 a, V3 b, double r, double top)
        {
            // The search box is the segment's plan bounds padded by r plus one voxel, over six y
            // layers from two below top's voxel to three above it.
            double cpad = r + G.h;
            int x0 = Math.Max(0, G.Vx(Math.Min(a.x, b.x) - cpad)), x1 = Math.Min(G.nx - 1, G.Vx(Math.Max(a.x, b.x) + cpad));
            int z0 = Math.Max(0, G.Vz(Math.Min(a.z, b.z) - cpad)), z1 = Math.Min(G.nz - 1, G.Vz(Math.Max(a.z, b.z) + cpad));
            int y0 = Math.Max(0, G.Vy(top) - 2), y1 = Math.Min(G.ny - 1, G.Vy(top) + 3);
            V3 a2 = new V3(a.x, 0, a.z), b2 = new V3(b.x, 0, b.z);
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    V3 q = G.C(x, 0, z);
                    // Distance is measured in plan, with y set to 0 on both the segment and the
                    // column, so every marked column lies within r of the stroke at every height
                    // in the band.
                    if (SegDist(a2, b2, new V3(q.x, 0, q.z)) > r) continue;
                    for (int y = y0; y <= y1; y++) G.Z[G.I(x, y, z)] = 246;
                }
        }

        /// <summary>
        /// Capped at 0.55; e.g. fur = 1 with mane = 0 gives 0.52, while fur = 1 with mane = 1 gives
        /// 0.667 and is capped.
        /// </summary>
        internal static double FurLen0(PrintFur F)
        {
            return Math.Min(0.55, 0.1 + 0.42 * F.fur * (1.0 + 0.35 * F.mane));
        }
    }
}
