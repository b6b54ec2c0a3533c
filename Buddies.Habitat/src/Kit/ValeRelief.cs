using System;
using System.Collections.Generic;
using Buddies.Body;
using UnityEngine;

namespace Buddies.Habitat.Kit
{
    // ---
    // ValeRelief - the valley's FORM, as a 64x64 height field.
    //
    // The field is N x N cells with N1 x N1 corner heights. Corner heights are
    // the truth; cell values (height, grade, surface) are derived from them.
    //
    // Everything here is built from the declared sequence (via U), so the
    // same sequence and the same calls always give the same heights.
    //
    // Noise: value noise on a lattice whose node values are drawn from the
    // sequence, one stream per (salt, scale). There is no hash function and no
    // RNG here.
    // ---
    public sealed class ValeRelief
    {
        public const int N = 64;                 // cells per axis
        public const int N1 = N + 1;             // corners per axis
        public const int CORNERS = N1 * N1;
        public const int CELLS = N * N;

        public readonly double Span;             // world width the field covers = max(W, D)
        public readonly double W;                // valley footprint width  (x extent)
        public readonly double D;                // valley footprint depth  (z extent)
        public readonly double Cz;               // valley centre z
        public readonly double[] H = new double[CORNERS];      // corner heights
        public readonly double[] X = new double[CORNERS];      // world x per corner   (precomputed - hot loops read these)
        public readonly double[] Z = new double[CORNERS];      // world z per corner
        public readonly double[] CX = new double[CELLS];       // cell centre x (for paint masks)
        public readonly double[] CZ = new double[CELLS];       // cell centre z
        public readonly byte[] Surface = new byte[CELLS];      // surface category per cell

        readonly ValeGen.Seq _s;
        readonly string _tag;                    // sequence-stream prefix: "fr.<tag>"

        // Lattice cache: (salt, scale) -> per-node values. Its contents are a
        // pure function of the key, so it only saves work.
        readonly Dictionary<long, double[]> _lat = new Dictionary<long, double[]>();

        internal ValeRelief(ValeGen.Seq s, string tag, double w, double d, double cz)
        {
            _s = s;
            _tag = "fr." + tag;
            W = w; D = d; Cz = cz;
            Span = Math.Max(w, d);

            // Precompute the sample coordinates ONCE, in one place, in one order.
            for (int j = 0; j < N1; j++)
                for (int i = 0; i < N1; i++)
                {
                    int k = j * N1 + i;
                    // Corner i sits at (i/N - 0.5)*Span, so corners run from -Span/2 to +Span/2
                    // centred on x=0 and z=0; with Span 128, corner 0 is at -64 and corner 64 at
                    // +64, two units apart.
                    X[k] = (i / (double)N - 0.5) * Span;
                    Z[k] = (j / (double)N - 0.5) * Span;
                }
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    int k = j * N + i;
                    // Cell centres sit half a cell in from the corners; with Span 128, cell 0 is
                    // centred at -63.
                    CX[k] = ((i + 0.5) / (double)N - 0.5) * Span;
                    CZ[k] = ((j + 0.5) / (double)N - 0.5) * Span;
                }
        }

        // =====================================================================
        // Declared randomness - values read from the declared sequence.
        // =====================================================================
        public double U(string sub, int i) { return _s.M(_tag, sub, i); }
        public double In(double lo, double hi, string sub, int i)
            { return lo + (hi - lo) * U(sub, i); }

        public static double Clamp01(double t) { return t < 0 ? 0 : (t > 1 ? 1 : t); }
        public static double Smooth(double t) { t = Clamp01(t); return t * t * (3 - 2 * t); }

        // Quarter powers of t (clamped to [0,1]): q/4 for q 1..7, t^2 otherwise.
        // Built from two square roots rather than Math.Pow.
        public static double PowQ(double t, int q)
        {
            t = Clamp01(t);
            double r = Math.Sqrt(t), r2 = Math.Sqrt(r);
            switch (q)
            {
                case 1: return r2;
                case 2: return r;
                case 3: return r * r2;
                case 4: return t;
                case 5: return t * r2;
                case 6: return t * r;
                case 7: return t * r * r2;
                default: return t * t;
            }
        }

        // 2D distance between two points.
        public static double Dist(double x0, double z0, double x1, double z1)
        {
            double dx = x1 - x0, dz = z1 - z0;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        // 2D distance from a point to a polyline, plus the arc length to the
        // nearest point.
        public static double PolyDist(double[] p, double x, double z, out double along)
        {
            double best = double.MaxValue; double walk = 0; along = 0;
            // Points come as x,z pairs; a polyline with fewer than two points runs no segment,
            // leaving the distance at double.MaxValue and along at 0.
            for (int k = 0; k + 3 < p.Length; k += 2)
            {
                double ax = p[k], az = p[k + 1], bx = p[k + 2], bz = p[k + 3];
                double abx = bx - ax, abz = bz - az;
                double l2 = abx * abx + abz * abz;
                double seg = Math.Sqrt(l2);
                // A degenerate segment with near-zero length projects to its start point instead
                // of dividing by zero.
                double u = l2 > 1e-12 ? ((x - ax) * abx + (z - az) * abz) / l2 : 0;
                u = Clamp01(u);
                double d = Dist(x, z, ax + u * abx, az + u * abz);
                if (d < best) { best = d; along = walk + u * seg; }
                walk += seg;
            }
            return best;
        }
        public static double PolyDist(double[] p, double x, double z) { double a; return PolyDist(p, x, z, out a); }

        public static double PolyLen(double[] p)
        {
            double len = 0;
            for (int k = 0; k + 3 < p.Length; k += 2) len += Dist(p[k], p[k + 1], p[k + 2], p[k + 3]);
            return len;
        }

        // A deterministic meander between two points: n+1 points evenly along
        // the line, each nudged PERPENDICULAR by a sine of its arc parameter
        // plus a declared lateral wobble.
        public double[] Meander(double x0, double z0, double x1, double z1, int n, double amp, double waves, string sub)
        {
            double dx = x1 - x0, dz = z1 - z0;
            double len = Math.Sqrt(dx * dx + dz * dz);
            if (len < 1e-9) len = 1;
            double nx = -dz / len, nz = dx / len;          // unit perpendicular
            double ph = U(sub, 0) * Math.PI * 2;
            double[] p = new double[(n + 1) * 2];
            for (int k = 0; k <= n; k++)
            {
                // n must be at least 1, since t divides by n.
                double t = k / (double)n;
                double env = ValeDesign.DSin(t * Math.PI);                  // 0 at both ends, 1 mid
                double off = amp * ValeDesign.DSin(t * Math.PI * waves + ph) * env
                           + amp * 0.35 * (U(sub, k + 1) - 0.5);
                p[2 * k] = x0 + dx * t + nx * off;
                p[2 * k + 1] = z0 + dz * t + nz * off;
            }
            return p;
        }

        // =====================================================================
        // Value noise on a lattice. Node values come from the declared
        // sequence, one stream per (salt, scale).
        // =====================================================================
        double[] Lattice(double scale, int salt, out int nx)
        {
            // The extent adds three nodes beyond Span/scale so the node at ix+1 still exists at
            // the far edge; with Span 128 and scale 16 that gives a 11x11 lattice.
            nx = (int)Math.Floor(Span / scale) + 3;   // lattice extent + margin
            // The key keeps scale only to a thousandth, so scales differing by less than 0.001
            // share one lattice and one sequence stream.
            long key = ((long)salt << 20) ^ (long)Math.Floor(scale * 1000.0);
            double[] got;
            if (_lat.TryGetValue(key, out got)) return got;
            got = new double[nx * nx];
            // The stream name carries salt and scale, so each (salt, scale) pair draws its own
            // node values from the sequence.
            string sub = "n" + salt + "." + (int)Math.Floor(scale * 1000.0);
            for (int k = 0; k < got.Length; k++) got[k] = U(sub, k);
            _lat[key] = got;
            return got;
        }

        // Bilinear interp of the lattice with a smooth (C1) blend, so the
        // field has no hard crease. Sample at world (x,z).
        public double Noise(double x, double z, double scale, int salt)
        {
            int nx;
            double[] L = Lattice(scale, salt, out nx);
            // lattice coordinate in cell units, offset so it is non-negative.
            double gx = (x + Span / 2.0) / scale, gz = (z + Span / 2.0) / scale;
            // Points left of or below the field are pinned to the first lattice node instead of
            // indexing negatively.
            if (gx < 0) gx = 0; if (gz < 0) gz = 0;
            int ix = (int)Math.Floor(gx), iz = (int)Math.Floor(gz);
            // Clamping ix and iz to nx-2 keeps ix+1 and iz+1 inside the lattice.
            if (ix > nx - 2) ix = nx - 2; if (iz > nx - 2) iz = nx - 2;
            double fx = Smooth(gx - ix), fz = Smooth(gz - iz);
            double a = L[iz * nx + ix],         b = L[iz * nx + ix + 1];
            double c = L[(iz + 1) * nx + ix],   d = L[(iz + 1) * nx + ix + 1];
            double v0 = a + (b - a) * fx;
            double v1 = c + (d - c) * fx;
            return v0 + (v1 - v0) * fz;
        }

        // Fractal sum of `octaves` halving scales, each on its own lattice,
        // re-centred to ~[-1,1].
        public double Fbm(double x, double z, double scale, int salt, int octaves = 4)
        {
            double sum = 0, amp = 1, norm = 0, s = scale;
            for (int o = 0; o < octaves; o++)
            {
                // Each octave adds 101 to the salt so it reads its own lattice even at a shared
                // scale; node values in [0,1] are shifted by -0.5 to centre them.
                sum += amp * (Noise(x, z, s, salt + 101 * o) - 0.5);
                norm += amp; amp *= 0.5; s *= 0.5;
            }
            // The weights sum to norm, so dividing by it and doubling maps the centred sum back to
            // about [-1,1]; four octaves give norm 1.875.
            return sum / norm * 2.0;   // -> roughly [-1,1]
        }

        // =====================================================================
        // Point sampling + the derived fields.
        // =====================================================================
        // Bilinear sample of the corner field at world (x,z). Clamped flat
        // beyond the field.
        public double At(double x, double z)
        {
            double gx = (x / Span + 0.5) * N, gz = (z / Span + 0.5) * N;
            // Positions are clamped to the field edge, so any point outside returns the nearest
            // edge height.
            if (gx < 0) gx = 0; if (gx > N) gx = N;
            if (gz < 0) gz = 0; if (gz > N) gz = N;
            int i = (int)Math.Floor(gx), k = (int)Math.Floor(gz);
            // At the far edge gx equals N, so the cell index drops to N-1 with fx at 1, reading
            // the last corner rather than past the row.
            if (i >= N) i = N - 1; if (k >= N) k = N - 1;
            double fx = gx - i, fz = gz - k;
            int r0 = (k) * N1 + i;
            double a = H[r0], b = H[r0 + 1], c = H[r0 + N1], d = H[r0 + N1 + 1];
            double v0 = a + (b - a) * fx, v1 = c + (d - c) * fx;
            return v0 + (v1 - v0) * fz;
        }

        // Cell height = mean of its four corners.
        public double CellH(int c)
        {
            int i = c % N, j = c / N, r0 = j * N1 + i;
            return (H[r0] + H[r0 + 1] + H[r0 + N1] + H[r0 + N1 + 1]) * 0.25;
        }

        // Steepest height difference along a cell's edges, per unit of cell size.
        public double CellGrade(int c)
        {
            int i = c % N, j = c / N, r0 = j * N1 + i;
            // Grade is rise over run, with run as one cell width; with Span 128 a one-unit drop
            // across an edge gives grade 0.5.
            double h = Span / N;
            double dx = Math.Max(Math.Abs(H[r0 + 1] - H[r0]), Math.Abs(H[r0 + N1 + 1] - H[r0 + N1]));
            double dz = Math.Max(Math.Abs(H[r0 + N1] - H[r0]), Math.Abs(H[r0 + N1 + 1] - H[r0 + 1]));
            return Math.Max(dx, dz) / h;
        }

        // The cell a world point sits over, or -1 if it is off the field.
        public int CellOf(double x, double z)
        {
            int i = (int)Math.Floor((x / Span + 0.5) * N), k = (int)Math.Floor((z / Span + 0.5) * N);
            return i >= 0 && k >= 0 && i < N && k < N ? k * N + i : -1;
        }

        // Is a world point inside the valley rectangle, padded by `inset`.
        public bool InFoot(double x, double z, double inset)
        {
            return x >= -W / 2 + inset && x <= W / 2 - inset && z >= -D / 2 + inset && z <= D / 2 - inset;
        }

        public double Min() { double m = double.MaxValue; for (int k = 0; k < CORNERS; k++) if (H[k] < m) m = H[k]; return m; }
        public double Max() { double m = double.MinValue; for (int k = 0; k < CORNERS; k++) if (H[k] > m) m = H[k]; return m; }

        // =====================================================================
        // Masks - which world points an operation applies to.
        // =====================================================================
        public static readonly ReliefMask All = delegate(double x, double z) { return true; };

        public static ReliefMask Circle(double cx, double cz, double r)
        { return delegate(double x, double z) { return Dist(x, z, cx, cz) < r; }; }
        public static ReliefMask Ellipse(double cx, double cz, double rx, double rz)
        { return delegate(double x, double z) { double a = (x - cx) / rx, b = (z - cz) / rz; return a * a + b * b < 1; }; }
        public static ReliefMask Band(double[] p, double w)   // a polyline widened to a walkway
        { return delegate(double x, double z) { return PolyDist(p, x, z) < w; }; }
        public static ReliefMask Not(ReliefMask m) { return delegate(double x, double z) { return !m(x, z); }; }
        public static ReliefMask And(ReliefMask a, ReliefMask b) { return delegate(double x, double z) { return a(x, z) && b(x, z); }; }
        public static ReliefMask Or(params ReliefMask[] ms)
        { return delegate(double x, double z) { for (int k = 0; k < ms.Length; k++) if (ms[k](x, z)) return true; return false; }; }

        // =====================================================================
        // Ops. Each is a pure function of (field so far, declared params).
        // =====================================================================

        // Lay the whole field to one base height.
        public void Base(double h) { for (int k = 0; k < CORNERS; k++) H[k] = h; }

        // Fractal displacement, optionally shaped by a weight mask.
        public void Rough(double amp, double scale, int salt, ReliefWeight w = null, int octaves = 4)
        {
            for (int k = 0; k < CORNERS; k++)
            {
                double wt = w == null ? 1.0 : w(X[k], Z[k]);
                if (wt > 0) H[k] += amp * wt * Fbm(X[k], Z[k], scale, salt, octaves);
            }
        }

        // A ridge raised along the polyline, falling off over width w.
        public void Ridge(double[] p, double h, double w, int q, double jag, int salt)
        {
            for (int k = 0; k < CORNERS; k++)
            {
                double d = PolyDist(p, X[k], Z[k]);
                if (d >= w) continue;
                H[k] += h * PowQ(1 - d / w, q) * (1 + jag * Fbm(X[k], Z[k], w * 1.2, salt, 3));
            }
        }

        // A summit falling off over radius r. `spurs` weights the height by a
        // Chebyshev term of the direction, giving finger ridges instead of a
        // clean radial cone.
        public void Peak(double cx, double cz, double h, double r, int spurs, double turn, int q, int salt)
        {
            double ux, uz; ValeDesign.Dir(turn, out ux, out uz);
            for (int k = 0; k < CORNERS; k++)
            {
                double dx = X[k] - cx, dz = Z[k] - cz;
                double d = Math.Sqrt(dx * dx + dz * dz);
                if (d >= r) continue;
                // A corner at the peak centre has no direction, so it takes ring 1, the full spur
                // weight.
                double ring = d > 1e-9 ? (dx * ux + dz * uz) / d : 1;
                // cos(spurs * acos(ring)) via the Chebyshev recurrence.
                double c0 = 1, c1 = ring, cs = spurs == 0 ? 1 : ring, acc;
                for (int n = 2; n <= spurs; n++) { cs = 2 * ring * c1 - c0; c0 = c1; c1 = cs; }
                // acc maps the Chebyshev term from [-1,1] to [0,1], so the height varies only
                // between 78% and 100% of h around the peak.
                acc = 0.5 + 0.5 * cs;
                double f = PowQ(1 - d / r, q);
                H[k] += h * f * (0.78 + 0.22 * acc) + h * 0.12 * f * Fbm(X[k], Z[k], r * 0.35, salt, 3);
            }
        }

        // A cone falling off over radius r, optionally with a crown dip.
        public void Cone(double cx, double cz, double h, double r, int q, double cr = 0, double cd = 0)
        {
            for (int k = 0; k < CORNERS; k++)
            {
                double d = Dist(X[k], Z[k], cx, cz);
                if (d >= r) continue;
                // The crown dip applies only inside cr and is subtracted even where the cone rise
                // is small.
                H[k] += h * PowQ(1 - d / r, q) - (cr > 0 ? cd * Smooth(1 - d / cr) : 0);
            }
        }

        // Cut down to a floor height along a polyline, walled to the
        // surrounding ground over wallW, optionally stepped into strata.
        public void Carve(double[] p, double floor, double floorW, double wallW, double strata, double jag, int salt)
        {
            for (int k = 0; k < CORNERS; k++)
            {
                double d = PolyDist(p, X[k], Z[k]);
                // The noise shifts the measured distance, so the floor and wall edges wander by up
                // to about jag.
                if (jag > 0) d += jag * Fbm(X[k], Z[k], 9.0, salt, 2);
                double e = (d - floorW / 2) / wallW;
                if (e >= 1) continue;
                double t = PowQ(Clamp01(e), 2);
                double hv = floor + (H[k] - floor) * t;
                // Strata round down to whole steps above the floor; only the walled band with t
                // below 1 is stepped.
                if (strata > 0 && t < 1) hv = floor + Math.Floor((hv - floor) / strata) * strata;
                // Carve only lowers ground and never raises any corner.
                if (hv < H[k]) H[k] = hv;
            }
        }

        // A shallow groove of the given depth along a polyline.
        public void Groove(double[] p, double depth, double w, double wallW, int q)
        {
            for (int k = 0; k < CORNERS; k++)
            {
                double e = (PolyDist(p, X[k], Z[k]) - w / 2) / wallW;
                if (e >= 1) continue;
                H[k] -= depth * (1 - PowQ(Clamp01(e), q));
            }
        }

        // A flat-topped plateau; returns its ellipse as a MASK. `warp` noises
        // the rim so it is not a perfect ellipse.
        public ReliefMask Mesa(double cx, double cz, double rx, double rz, double top, double edge, double warp, int salt)
        {
            double span = Math.Max(rx, rz);
            for (int k = 0; k < CORNERS; k++)
            {
                double dx = (X[k] - cx) / rx, dz = (Z[k] - cz) / rz;
                double r = Math.Sqrt(dx * dx + dz * dz) + warp * Fbm(X[k], Z[k], span * 0.6, salt, 3);
                // m reaches 1 at a rim distance of edge/span in normalised radius, so the top is
                // flat inside and eases down over about edge world units.
                double m = Smooth((1 - r) * span / edge);
                if (m <= 0) continue;
                double hv = H[k] * (1 - m) + top * m;
                // A mesa only raises ground; lower ground outside the rim is left as it is.
                if (hv > H[k]) H[k] = hv;
            }
            // The mask returned is the clean ellipse, not the warped rim.
            return Ellipse(cx, cz, rx, rz);
        }

        // A ramp from (x0,z0) at h0 to (x1,z1) at h1, over width w.
        public void Ramp(double x0, double z0, double x1, double z1, double w, double h0, double h1)
        {
            double[] seg = new double[] { x0, z0, x1, z1 };
            double len = Dist(x0, z0, x1, z1);
            if (len < 1e-9) return;
            for (int k = 0; k < CORNERS; k++)
            {
                double along;
                double d = PolyDist(seg, X[k], Z[k], out along);
                // The blend is full within w/2 of the line and fades over a fixed 1.5-unit
                // shoulder beyond that.
                double m = Smooth((w / 2 + 1.5 - d) / 1.5);
                if (m <= 0) continue;
                // Height follows arc length along the segment, clamped so the sides of the ends
                // take h0 or h1.
                double hv = h0 + (h1 - h0) * Clamp01(along / len);
                H[k] = H[k] * (1 - m) + hv * m;
            }
        }

        // A crater: a raised lip (rim) around a bowl. notchTurn/notchW cut a
        // notch into the rim. `sheer` makes the bowl a flat floor with a
        // vertical wall instead of a smooth dip.
        public void Crater(double cx, double cz, double r, double rimH, double depth, double rimW,
                           double notchTurn, double notchW, bool sheer = false)
        {
            double nx = 0, nz = 0;
            if (notchW > 0) ValeDesign.Dir(notchTurn, out nx, out nz);
            for (int k = 0; k < CORNERS; k++)
            {
                double dx = X[k] - cx, dz = Z[k] - cz;
                double rad = Math.Sqrt(dx * dx + dz * dz);
                double rim = 1 - Math.Abs(rad - r) / rimW;
                // A sheer crater uses a blunter lip profile (power 2/4) than a smooth one (power
                // 5/4).
                double lip = rim > 0 ? rimH * PowQ(rim, sheer ? 2 : 5) : 0;
                if (notchW > 0 && rad > 1e-9 && lip > 0)
                {
                    // ang is 1 minus the cosine to the notch direction: 0 facing it, 2 opposite,
                    // so notchW is measured in that cosine space.
                    double ang = 1 - (dx * nx + dz * nz) / rad;      // 0 at notch centre
                    // The notch keeps at least 15% of the lip.
                    lip *= 1 - 0.85 * Smooth(1 - ang / notchW);
                }
                double bowl = sheer ? (rad < r - rimW * 0.3 ? -depth : 0)
                                    : -depth * Smooth(1 - rad / r);
                H[k] += lip + bowl;
            }
        }

        // Directional dune waves across the turn axis, with a gentle rise and
        // a steep lee side, broken up by noise (`warp`) and modulated in
        // amplitude by a second noise.
        public void Dunes(ReliefWeight w, double turn, double wl, double amp, double warp, int salt)
        {
            double ux, uz; ValeDesign.Dir(turn, out ux, out uz);
            for (int k = 0; k < CORNERS; k++)
            {
                double wt = w(X[k], Z[k]);
                if (wt <= 0) continue;
                double proj = (X[k] * ux + Z[k] * uz) / wl + warp * Fbm(X[k], Z[k], wl * 2.2, salt, 3);
                double f = proj - Math.Floor(proj);                       // 0..1 along crest cycle
                // The crest cycle rises over the first 78% and falls over the last 22%, giving the
                // steep lee side.
                double s = f < 0.78 ? f / 0.78 : (1 - f) / 0.22;
                double mod = 0.7 + 0.3 * Fbm(X[k], Z[k], wl * 3.0, salt + 2, 2);
                H[k] += amp * PowQ(s, 5) * mod * wt;
            }
        }

        // Quantise the masked terrain into steps: every corner under the mask
        // is rounded to the nearest step multiple from `basis`. Run it AFTER
        // the form it shapes has been raised.
        public void Terraces(ReliefMask m, double step, double basis)
        {
            for (int k = 0; k < CORNERS; k++)
                if (m(X[k], Z[k]))
                    H[k] = basis + Math.Floor((H[k] - basis) / step + 0.5) * step;
        }

        // Block displacement on a declared grid: ADDS a per-block step on top
        // of the height. `levels` distinct steps of `step`, `cell` world units
        // per block.
        public void Blocks(ReliefMask m, double cell, double step, int levels, int salt)
        {
            for (int k = 0; k < CORNERS; k++)
            {
                if (!m(X[k], Z[k])) continue;
                // Offsetting by a full Span keeps block indices non-negative across the field.
                int bx = (int)Math.Floor((X[k] + Span) / cell);
                int bz = (int)Math.Floor((Z[k] + Span) / cell);
                // A block's level is drawn from the sequence by its index.
                double v = U("blk" + salt, bz * 997 + bx);
                int lv = (int)Math.Floor(v * levels);
                // This guards against v equal to 1 picking a level one past the last.
                if (lv >= levels) lv = levels - 1;
                H[k] += lv * step;
            }
        }

        // Push a mask's corners DOWN by `depth`.
        public void Chasm(ReliefMask m, double depth)
        {
            for (int k = 0; k < CORNERS; k++)
                if (m(X[k], Z[k])) H[k] -= depth;
        }

        // A shallow elliptical bowl, deepest at its centre.
        public void Basin(double cx, double cz, double rx, double rz, double depth)
        {
            for (int k = 0; k < CORNERS; k++)
            {
                double dx = (X[k] - cx) / rx, dz = (Z[k] - cz) / rz;
                double e = Math.Sqrt(dx * dx + dz * dz);
                if (e >= 1) continue;
                H[k] -= depth * PowQ(1 - e, 2);
            }
        }

        // Flatten a pad to one level over a radius with a smooth shoulder.
        public void Flatten(double cx, double cz, double r, double level, double fall)
        {
            for (int k = 0; k < CORNERS; k++)
            {
                double m = Smooth((r + fall - Dist(X[k], Z[k], cx, cz)) / fall);
                if (m <= 0) continue;
                H[k] = H[k] * (1 - m) + level * m;
            }
        }

        // Uniform lift of the whole field.
        public void Lift(double dh)
        {
            for (int k = 0; k < CORNERS; k++) H[k] += dh;
        }

        // =====================================================================
        // Surface categories - one byte per cell.
        // =====================================================================
        public void Paint(byte surface, ReliefMask m)
        {
            // Later paints overwrite earlier ones, so paint order decides the surface where masks
            // overlap.
            for (int k = 0; k < CELLS; k++) if (m(CX[k], CZ[k])) Surface[k] = surface;
        }

        // Paint every cell whose height is above `over` and whose grade is at
        // most `maxGrade`.
        public void PaintAbove(byte surface, double over, double maxGrade)
        {
            for (int k = 0; k < CELLS; k++)
                if (CellH(k) > over && CellGrade(k) <= maxGrade) Surface[k] = surface;
        }

        // Corner heights clamped to [-64, 64] and rounded to two decimals.
        public double[] ToRelief()
        {
            double[] rel = new double[CORNERS];
            for (int k = 0; k < CORNERS; k++)
            {
                double v = H[k];
                if (v > 64) v = 64;
                if (v < -64) v = -64;
                // Rounding is half-up to hundredths after clamping; 12.345 becomes 12.35.
                rel[k] = Math.Floor(v * 100 + 0.5) / 100;
            }
            return rel;
        }
    }

    // Per-point weight for Rough and Dunes.
    public delegate double ReliefWeight(double x, double z);
    /// <summary>
    /// True marks a world point the operation applies to.
    /// </summary>
    public delegate bool ReliefMask(double x, double z);
}
