/*
 * Builds the ground layout for one pad: hills, hollows, ridges, terraces, swells, puddles, a main
 * pond, a stream and many kinds of giants are written into G, and every random choice is drawn
 * through U from the seeded sequence, keyed by a name, a sub-key and an index. Placement runs
 * against a growing list of keep-out zones (discs and segments), each tagged with a bit mask. Ok
 * rejects a candidate that leaves the footprint or comes within reach of any zone sharing a bit
 * with the asked mask, and each placed feature adds zones of its own, so anything placed later
 * avoids it. The optional callbacks FreeFor, KeepOut, KeepSegOut and Claim let an outside
 * reservation veto or record placements as they happen. Finish must come last: it publishes Stats,
 * fits the first basin's usual level and trims bumps to 64, basins to 12 and giants to 256.
 */
namespace Buddies.Habitat.Kit
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Holds the keep-out zones plus three spacing lists of its own (_hills, _lows, _solids);
    /// features only see each other through these and through G, so the order of the Draw and
    /// placement calls decides who yields to whom.
    /// </summary>
    public sealed class LandBuild
    {
        public readonly LandSpec Spec;
        public readonly TerrainEnv T;
        public readonly ValeWorld W;
        private readonly ValeGen.Seq _s;
        /// <summary>
        /// Mask bits for keep-out zones: a zone blocks a candidate only when the zone's mask and
        /// the asked mask share a bit, so a HILL-only zone rejects hills but lets a puddle through.
        /// </summary>
        public const int HILL = 1;
        public const int LOW = 2;
        public const int WATER = 4;
        public const int SOLID = 8;
        public const int VIEW = 16;
        public const int ALL = HILL + LOW + WATER + SOLID + VIEW; // 31
        /// <summary>
        /// HEART lies outside ALL, so a zone stamped ALL does not answer a HEART-only check; only
        /// the disc from Heart (stamped ALL + HEART) does, which lets DrawRelief test heart
        /// clearance on its own.
        /// </summary>
        public const int HEART = 32;

        /// <summary>
        /// The shared reservation claims nothing when this is null.
        /// </summary>
        public Func<double, double, double, bool> FreeFor;

        /// <summary>
        /// Called through Out with centre, radius and a bulk code (0 for puddles, HILL for hills
        /// and solid giants, -1 for flat-footed giants and rim ponds); skipped when null.
        /// </summary>
        public Action<double, double, double, int> KeepOut;

        /// <summary>
        /// Segment version of KeepOut: Stream passes -1 and HILL for each channel segment, while
        /// Hill and Terrace pass 2 for their ramp.
        /// </summary>
        public Action<double, double, double, double, double, int> KeepSegOut;

        /// <summary>
        /// Told about footprints after solid giants and arch pillars are placed, with the radius
        /// slightly padded (r + 0.3, or 0.9 r for kind 3).
        /// </summary>
        public Action<double, double, double> Claim;

        /// <summary>
        /// Set by Heart; StreamPath pushes its points to 12 units from this spot, hills and
        /// terraces turn their ramps toward it, and PieceFree keeps 7.4 + r away from it.
        /// </summary>
        public bool HasHeart;
        public double HeartX;
        public double HeartZ;

        /// <summary>
        /// Serves both as the height above which PutGiant applies the front-zone rule and as the
        /// height spread of kind 0 giants and floaters.
        /// </summary>
        public const double TALL_H = 14;
        /// <summary>
        /// One copy per thread, filled by Finish, so builds on separate threads do not overwrite
        /// each other's last stats.
        /// </summary>
        [ThreadStatic]
        public static LandStats LastStats;
        /// <summary>
        /// Radius of the disc Heart stamps with every mask bit.
        /// </summary>
        public const double HEART_KEEP = 8;
        public const double HEART_LEVEL = 6.6;

        // Pad size relative to a 64 unit pad, capped at 1.
        public readonly double RScale;
        /// <summary>
        /// MainPond scales the asked pond radius down by this to get rMax, and PondHint divides by
        /// it to recover the asked radius.
        /// </summary>
        public const double POND_WATER_K = 0.791;
        /// <summary>
        /// Zero until MainPond runs; PondHint and FitUsual read it, and FitUsual does nothing while
        /// it is not positive.
        /// </summary>
        private double _pondWant;
        /// <summary>
        /// Used by Stream for ford depth, by Ridge as the bump spacing factor, and as the size
        /// factor of kind 3 mixed giants.
        /// </summary>
        public const double STREAM_USUAL_K = 0.55;
        /// <summary>
        /// Stream's ford threshold; the same 0.8 also serves as a shrink factor for many keep and
        /// spacing radii below.
        /// </summary>
        public const double FORD_DEEP = 0.8;
        /// <summary>
        /// Bit sets over kinds 0 to 8, read by PickKind: bit k lets kind k be drawn for landmarks,
        /// grove members or mixed giants.
        /// </summary>
        private const int LANDMARK_KINDS = 459;
        private const int GROVE_KINDS = 199;
        private const int MIXED_KINDS = 511;
        public readonly ValeGround G = new ValeGround();
        public readonly LandStats Stats = new LandStats();
        /// <summary>
        /// Every zone Ok tests; zones are only ever added, never removed.
        /// </summary>
        private readonly List<Keep> _keeps = new List<Keep>();
        /// <summary>
        /// Entries are {x, z, baseR, topX, topZ, rampTurn}; Hill and Terrace both add here, and the
        /// top is stored equal to the centre.
        /// </summary>
        private readonly List<double[]> _hills = new List<double[]>();
        /// <summary>
        /// Entries {x, z, r} that hollows, swells and puddles keep a gap from through Spaced.
        /// </summary>
        private readonly List<double[]> _lows = new List<double[]>();
        /// <summary>
        /// Entries {x, z, r} for placed giant footprints; GiantOk spaces new giants from them and
        /// PieceFree tests against them.
        /// </summary>
        private readonly List<double[]> _solids = new List<double[]>();
        /// <summary>
        /// At double.MaxValue the front-zone rule in PutGiant can never fire; it takes effect only
        /// once a caller lowers both.
        /// </summary>
        public double TallFrontZ = double.MaxValue;
        public double TallSideX = double.MaxValue;
        /// <summary>
        /// Index of the last channel Stream added, -1 before any.
        /// </summary>
        public int StreamIdx = -1;

        /// <summary>
        /// A null spec is replaced by a default LandSpec. RScale example: a 48 by 80 pad gives
        /// min(48, 80) / 64 = 0.75, while any pad at least 64 on both sides gives 1.
        /// </summary>
        internal LandBuild(ValeGen.Seq s, LandSpec spec, TerrainEnv t, ValeWorld w)
        {
            this._s = s;
            this.Spec = spec ?? new LandSpec();
            this.T = t;
            this.W = w;
            this.RScale = Math.Min(1.0, Math.Min(w.W, w.D) / 64.0);
        }

        /// <summary>
        /// Every random draw here passes through this method; callers vary sub and i to get
        /// separate draws for one feature, e.g. PadPoint uses "x" and "z" with the same index.
        /// </summary>
        public double U(string name, string sub, int i) { return this._s.M("land." + name, sub, i); }

        /// <summary>
        /// Linear map of the draw onto the range: a draw of 0.25 with Lo 2 and Hi 10 gives 4.
        /// </summary>
        public double In(LandRange r, string name, string sub, int i) { return r.Lo + (r.Hi - r.Lo) * this.U(name, sub, i); }

        /// <summary>
        /// Picks an integer count inside the range. Example: Lo 1.5, Hi 4 gives lo 2 and hi 4, then
        /// n = 2 + floor(u × 3), so u 0.99 gives 4. Reversed ranges work through Min and Max,
        /// negative bounds are raised to 0, the 1e-9 slack lets 3.0000000001 count as 3, and the
        /// final clamp covers a draw of exactly 1.
        /// </summary>
        public int Count(LandRange r, string name)
        {
            int lo = (int)Math.Ceiling(Math.Min(r.Lo, r.Hi) - 1e-9);
            int hi = (int)Math.Floor(Math.Max(r.Lo, r.Hi) + 1e-9);
            if (lo < 0) lo = 0;
            if (hi < lo) hi = lo;
            int n = lo + (int)Math.Floor(this.U(name, "n", 0) * (hi - lo + 1));
            if (n > hi) n = hi;
            return n;
        }

        /// <summary>
        /// Density is read per 1000 units of pad area, and the "frac" draw dithers the fraction:
        /// dens 2.5 on area 1800 gives 4.5, so a frac of 0.6 yields 5 and a frac of 0.3 yields 4.
        /// </summary>
        private int Dens(LandRange r, string name)
        {
            return (int)Math.Floor(this.In(r, name, "dens", 0) * ValeGen.PadArea(this.T, this.W) / 1000.0
                + this.U(name, "frac", 0));
        }

        /// <summary>
        /// A disc is stored as a zero-length segment; Ok tells the two apart by comparing the ends.
        /// </summary>
        public void KeepDisc(double x, double z, double r, int mask)
        { this._keeps.Add(new Keep { X0 = x, Z0 = z, X1 = x, Z1 = z, R = r, Mask = mask }); }

        public void KeepSeg(double x0, double z0, double x1, double z1, double r, int mask)
        { this._keeps.Add(new Keep { X0 = x0, Z0 = z0, X1 = x1, Z1 = z1, R = r, Mask = mask }); }

        /// <summary>
        /// One segment per consecutive pair of points; a path of fewer than two points adds
        /// nothing.
        /// </summary>
        public void KeepPath(List<double[]> p, double r, int mask)
        {
            for (int a = 0; a + 1 < p.Count; a++)
                this.KeepSeg(p[a][0], p[a][1], p[a + 1][0], p[a + 1][1], r, mask);
        }

        /// <summary>
        /// Segment along x = 0 from z = -3 to 4 past the far edge Cz + D/2, radius 2.9, keeping
        /// hills, water and solids off it while lows and views may still cross.
        /// </summary>
        public void KeepStrip()
        { this.KeepSeg(0, -3, 0, this.W.Cz + this.W.D / 2.0 + 4, 2.9, LandBuild.HILL + LandBuild.WATER + LandBuild.SOLID); }

        /// <summary>
        /// Radius-6 disc at (0, Cz) that blocks hills, water and solids.
        /// </summary>
        public void KeepArrival()
        { this.KeepDisc(0, this.W.Cz, 6.0, LandBuild.HILL + LandBuild.WATER + LandBuild.SOLID); }

        /// <summary>
        /// Fails first on the footprint test with the given inset, then on any zone sharing a mask
        /// bit whose distance is below the zone radius plus r. Example: a radius-6 disc and a
        /// candidate of r 2 at distance 7.5 fail because 7.5 &lt; 8. A mask of 0 only checks the
        /// footprint.
        /// </summary>
        public bool Ok(double x, double z, double r, int mask, double inset)
        {
            if (!ValeMath.InFoot(this.T, this.W, x, z, inset)) return false;
            for (int i = 0; i < this._keeps.Count; i++)
            {
                Keep k = this._keeps[i];
                if ((k.Mask & mask) == 0) continue;
                double d = (k.X0 == k.X1 && k.Z0 == k.Z1)
                    ? ValeLand.Dist(x, z, k.X0, k.Z0)
                    : ValeLand.SegDist(x, z, k.X0, k.Z0, k.X1, k.Z1);
                if (d < k.R + r) return false;
            }
            return true;
        }

        /// <summary>
        /// Entries are {x, z, r}; a candidate passes only if every centre distance is at least the
        /// entry radius + r + gap.
        /// </summary>
        private bool Spaced(List<double[]> l, double x, double z, double r, double gap)
        {
            foreach (double[] b in l) if (ValeLand.Dist(x, z, b[0], b[1]) < b[2] + r + gap) return false;
            return true;
        }

        private void Out(double x, double z, double r, int bulk)
        { if (this.KeepOut != null) this.KeepOut(x, z, r, bulk); }

        /// <summary>
        /// Calling it again moves the heart position but the earlier disc stays in _keeps.
        /// </summary>
        public void Heart(double x, double z)
        {
            this.HasHeart = true;
            this.HeartX = x;
            this.HeartZ = z;
            this.KeepDisc(x, z, LandBuild.HEART_KEEP, ALL + HEART);
        }

        /// <summary>
        /// Returns null without basins, otherwise {x, z, r} from the first basin. After MainPond, r
        /// is rMax / 0.791, the asked radius (rPond 10 gives rMax 7.91 and back 10); otherwise it
        /// is derived from the smaller basin radius and its usual level. r is clamped to 2..40.
        /// </summary>
        public double[] PondHint()
        {
            if (this.G.Basins.Count == 0) return null;
            double[] b = this.G.Basins[0];
            double r = this._pondWant > 0
                ? this._pondWant / LandBuild.POND_WATER_K
                : Math.Min(b[2], b[3]) * ValeLand.UsualK(b[5]) / LandBuild.POND_WATER_K;
            if (r < 2.0) r = 2.0;
            if (r > 40.0) r = 40.0;
            return new double[] { b[0], b[1], r };
        }

        /// <summary>
        /// The stored basin radii are rMax divided by the usual factor, so the water at the usual
        /// level comes out near rMax. Aspect is clamped to 0.5..2 and turn below 0.5 puts the
        /// stretch on x. Example with aspect 2 and base B = rMax / ua: rt = 1.414, so rx = 1.414 B
        /// and rz = 0.707 B; the rescale below multiplies both by 1.414, giving 2 B and B. Returns
        /// the basin index.
        /// </summary>
        public int MainPond(double x, double z, double rPond, double depth = 1, double usual = 0.55,
            double aspect = 1, double turn = 0, int coves = 1)
        {
            double rMax = rPond * LandBuild.POND_WATER_K;
            this._pondWant = rMax;
            double ua = ValeLand.UsualK(usual);
            double rt = Math.Sqrt(Math.Max(0.5, Math.Min(2.0, aspect)));
            double rxMax = rMax / ua * (turn < 0.5 ? rt : 1 / rt);
            double rzMax = rMax / ua * (turn < 0.5 ? 1 / rt : rt);
            double base0 = Math.Min(rxMax, rzMax);
            // Raises the shorter axis back to the full base radius so the aspect only ever
            // lengthens the pond.
            if (base0 < rMax / ua) { double f = (rMax / ua) / base0; rxMax *= f; rzMax *= f; }
            int bi = this.G.Basins.Count;
            // Basin layout is {x, z, rx, rz, depth, usual, -1}, the same as Puddle and the rim
            // pond use.
            this.G.Basins.Add(new double[] { x, z, rxMax, rzMax, depth, usual, -1 });
            double rMax2 = Math.Max(rxMax, rzMax);
            // The ALL mask leaves out HEART, so a HEART-only check does not see the pond.
            this.KeepDisc(x, z, rMax2 + 1.5, ALL);
            for (int c = 0; c < coves; c++)
            {
                double dx, dz;
                // Spreads cove directions evenly by c / coves, with a random shift added.
                ValeDesign.Dir(this.U("cove", "a", c) + (double)c / Math.Max(1, coves), out dx, out dz);
                double f2 = 0.78 + this.U("cove", "f", c) * 0.10;
                double cr = Math.Min(rxMax, rzMax) * (0.20 + this.U("cove", "r", c) * 0.08);
                double bx = x + dx * rxMax * f2;
                double bz = z + dz * rzMax * f2;
                // Cove depth is the gap between the basin profile at fraction f2 of the radius and
                // the usual water depth. Example: f2 0.8 gives SmPub(0.36) = 0.2955, so with depth
                // 1 and usual 0.55 the gap is 0.45 - 0.2955 = 0.1545, scaled by 0.75 to 0.116.
                double fl1 = depth * LandBuild.SmPub(1 - f2 * f2);
                double fh1 = depth * (1 - usual);
                double rhh = Math.Max(0.05, Math.Min(0.6, (fh1 - fl1) * 0.75));
                // A cove whose gap clamps to the 0.05 floor adds no bump and no count.
                if (rhh <= 0.05) continue;
                this.G.Bumps.Add(new double[] { bx, bz, cr, -rhh, 0 });
                this.Stats.Coves++;
            }
            return bi;
        }

        /// <summary>
        /// Smoothstep: 0, 0.5 and 1 map to 0, 0.5 and 1, with inputs clamped to 0..1 first.
        /// </summary>
        private static double SmPub(double t)
        {
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Sets the basin's usual level from the ground actually built: it averages heights at
        /// _pondWant on both sides along the shorter axis, then takes where that rim sits between
        /// floor and spill. Example: floor 0, spill 2, rim 1.2 gives 0.6. The result is clamped to
        /// 0.3..0.9 and rounded to three decimals, and nothing changes when spill is not at least
        /// 0.05 above the floor.
        /// </summary>
        private void FitUsual(int bi)
        {
            if (!(this._pondWant > 0) || bi >= this.G.Basins.Count) return;
            double[] b = this.G.Basins[bi];
            bool alongX = b[2] <= b[3];
            double ax = alongX ? 1 : 0, az = alongX ? 0 : 1;
            double rim = 0;
            for (int s = -1; s <= 1; s += 2)
                rim += ValeLand.Height(this.G, b[0] + ax * this._pondWant * s, b[1] + az * this._pondWant * s);
            rim *= 0.5;
            double floor = ValeLand.Floor(this.G, bi);
            double spill = ValeLand.Spill(this.G, bi);
            if (!(spill > floor + 0.05)) return;
            double u = (rim - floor) / (spill - floor);
            if (u < 0.3) u = 0.3;
            if (u > 0.9) u = 0.9;
            b[5] = Math.Round(u * 1000) / 1000;
        }

        /// <summary>
        /// Builds a stream line from (sx, sz) toward (px, pz), starting skip along it and ending
        /// into short of the target (a negative into counts as 0). Six raw points are laid along
        /// it; the four inner ones shift sideways by (U − 0.5) × min(10, 0.18 × span), e.g. a
        /// factor of 7.2 for span 40. Any point, ends included, within 12 of the heart is pushed
        /// out to 12. The line is smoothed twice, then resampled to round(length / 3) points kept
        /// within 2..31, so a 60-unit line gets 20 points.
        /// </summary>
        public List<double[]> StreamPath(double sx, double sz, double px, double pz,
            double skip, double into)
        {
            double dx0 = px - sx, dz0 = pz - sz, span = Math.Sqrt(dx0 * dx0 + dz0 * dz0);
            // Guards the divide for coincident endpoints; the direction is then meaningless but
            // finite.
            if (span < 1e-6) span = 1e-6;
            double ux = dx0 / span, uz0 = dz0 / span, wx = -uz0, wz = ux;
            var raw = new List<double[]>();
            const int progN = 5;
            for (int k = 0; k <= progN; k++)
            {
                double mid = (double)k / progN;
                double len = skip + (span - skip - Math.Max(0.0, into)) * mid;
                double off = k == 0 || k == progN ? 0 : (this.U("meander", "o", k) - 0.5) * Math.Min(10, span * 0.18);
                double rx = sx + ux * len + wx * off, rz = sz + uz0 * len + wz * off;
                if (this.HasHeart)
                {
                    double hd = ValeLand.Dist(rx, rz, this.HeartX, this.HeartZ);
                    if (hd < 12.0)
                    {
                        double ox2 = (rx - this.HeartX) / Math.Max(1e-6, hd);
                        double oz2 = (rz - this.HeartZ) / Math.Max(1e-6, hd);
                        rx = this.HeartX + ox2 * 12.0;
                        rz = this.HeartZ + oz2 * 12.0;
                    }
                }
                raw.Add(new double[] { rx, rz });
            }
            var cur = raw;
            // Two Chaikin passes.
            for (int r = 0; r < 2; r++) cur = ValeGen.Chaikin(cur);
            int keep = Math.Max(2, Math.Min(LandBuild.ALL,
                (int)Math.Round(ValeDesign.Len(cur) / 3.0)));
            return ValeGen.Resample(cur, keep);
        }

        /// <summary>
        /// Adds the channel and returns its index, or -1 for a path under two points (depth is
        /// raised before that check). Depth is raised to (0.8 − wade) / 0.45, so wade 0.35 forces
        /// depth at least 1. FordRise is then 0.55 × depth − wade, floored at 0: depth 1 with wade
        /// 0.35 gives 0.2.
        /// </summary>
        public int Stream(List<double[]> path, double w, double depth, double wade,
            double fx, double fz, int to = 0)
        {
            if (depth < (LandBuild.FORD_DEEP - wade) / (1 - LandBuild.STREAM_USUAL_K))
                depth = (LandBuild.FORD_DEEP - wade) / (1 - LandBuild.STREAM_USUAL_K);
            if (path == null || path.Count < 2) return -1;
            // The ford is the inner point closest to (fx, fz).
            List<double[]> dp = path;
            // Paths over 32 points are resampled to 31 before storing; the keep zones below follow
            // this resampled line.
            if (dp.Count > LandBuild.HEART) dp = ValeGen.Resample(dp, LandBuild.ALL);
            double[] p = new double[dp.Count * 2];
            for (int k = 0; k < dp.Count; k++) { p[2 * k] = dp[k][0]; p[2 * k + 1] = dp[k][1]; }
            int from = -1;
            double best = double.MaxValue;
            // The ford is searched only from the third point to the third-from-last, so it never
            // sits at an end.
            for (int kk = 2; kk < dp.Count - 2; kk++)
            {
                double d = ValeLand.Dist(dp[kk][0], dp[kk][1], fx, fz);
                if (d < best) { best = d; from = kk; }
            }
            // With four points no index qualifies and the middle (index 2) is used; a two-point
            // path keeps FordAt at -1.
            if (from < 0 && dp.Count >= 3) from = dp.Count / 2;
            var ch = new GroundChannel
            {
                Pts = p, W = w, Depth = depth, From = -1, To = to, FordAt = from,
                FordRise = Math.Max(0.0, LandBuild.STREAM_USUAL_K * depth - wade)
            };
            int ci = this.G.Channels.Count;
            this.G.Channels.Add(ch);
            this.StreamIdx = ci;
            // Each segment gets two zones: radius w/2 + 2.5 against lows, water, solids and views,
            // and a wider w/2 + 3.5 against hills.
            double keepR = w * 0.5 + 1.5;
            for (int k = 0; k + 1 < dp.Count; k++)
            {
                this.KeepSeg(dp[k][0], dp[k][1], dp[k + 1][0], dp[k + 1][1], keepR + 1.0, LOW + WATER + SOLID + VIEW);
                this.KeepSeg(dp[k][0], dp[k][1], dp[k + 1][0], dp[k + 1][1], keepR + 2.0, HILL);
                if (this.KeepSegOut != null)
                {
                    this.KeepSegOut(dp[k][0], dp[k][1], dp[k + 1][0], dp[k + 1][1], keepR * 0.7, -1);
                    this.KeepSegOut(dp[k][0], dp[k][1], dp[k + 1][0], dp[k + 1][1], keepR, HILL);
                }
            }
            return ci;
        }

        /// <summary>
        /// Refuses once 12 basins exist and returns -1. The basin is stretched on z by 0.8 to 1.2
        /// times r, depth is capped at 0.6, and its keep disc blocks water, solids and views but
        /// not hills or lows.
        /// </summary>
        public int Puddle(double x, double z, double r, double depth, double usual)
        {
            int bi = this.G.Basins.Count;
            if (bi >= 12) return -1;
            this.G.Basins.Add(new double[] { x, z, r, r * (LandBuild.FORD_DEEP + this.U("puddle", "a", bi) * 0.4),
                Math.Min(0.6, depth), usual, -1 });
            this._lows.Add(new double[] { x, z, r });
            this.KeepDisc(x, z, r + 0.5, WATER + SOLID + VIEW);
            this.Out(x, z, r, 0);
            this.Stats.Puddles++;
            return bi;
        }

        /// <summary>
        /// Searches 6 peak fractions × 4 shoulder factors × 3 ramp turn offsets (0 and ±0.083 of a
        /// turn) for the best shape. Score 0 when grade ≤ 0.95 and prominence ≥ 2.9, which ends the
        /// search at once; 1 + grade when prominence ≥ 2.5; else 10 + grade + (2.5 − prominence).
        /// Example: prominence 2.7 with grade 1.1 scores 2.1, prominence 2.0 with grade 0.5 scores
        /// 11. Returns the index into _hills.
        /// </summary>
        public int Hill(double x, double z, double top, double baseR, double rampTurn, double steep, string tag)
        {
            int b0 = this.G.Bumps.Count;
            // Peak radius is 0.45 × baseR kept within 4.5..7.5, so baseR 20 gives 7.5.
            double rp = Math.Max(4.5, Math.Min(7.5, baseR * 0.45));
            double[] pkG = { 0.60, 0.66, 0.54, 0.72, 0.48, 0.78 };
            double[] rkG = { 0.62, 0.72, 0.82, 0.90 };
            double[] turnOff = { 0, 0.083, -0.083 };
            double best = double.MaxValue;
            double bPk = pkG[0], bRk = rkG[0], bOff = 0, bProm = 0, bGrade = 9;
            for (int to = 0; to < turnOff.Length && best > 0; to++)
            for (int j = 0; j < pkG.Length && best > 0; j++)
            for (int q = 0; q < rkG.Length && best > 0; q++)
            {
                double prom, grade;
                Shape(b0, x, z, top, baseR, rp, pkG[j], rkG[q], rampTurn + turnOff[to], steep, out prom, out grade);
                double s = grade <= 0.95 && prom >= 2.9 ? 0
                    : prom >= 2.5 ? 1 + grade : 10 + grade + (2.5 - prom);
                if (s < best) { best = s; bPk = pkG[j]; bRk = rkG[q]; bOff = turnOff[to]; bProm = prom; bGrade = grade; }
            }
            // Shape replaces the bumps on every try, so the winner is rebuilt to leave its bumps
            // in G and its exact prominence and grade in the stats.
            Shape(b0, x, z, top, baseR, rp, bPk, bRk, rampTurn + bOff, steep, out bProm, out bGrade);
            rampTurn += bOff;
            double ddx0, ddz; ValeDesign.Dir(rampTurn, out ddx0, out ddz);
            this.Stats.Hills++;
            if (bProm >= 2.5) this.Stats.Lookouts++;
            if (bGrade < 1.2) this.Stats.Climbable++;
            if (bProm < this.Stats.MinProminence) this.Stats.MinProminence = bProm;
            if (bGrade > this.Stats.MaxRampGrade) this.Stats.MaxRampGrade = bGrade;
            int ri = this._hills.Count;
            this._hills.Add(new[] { x, z, baseR, x, z, rampTurn });
            // Other hills keep off 0.8 × baseR; lows and water keep off the peak; solids keep off
            // a 2.5 disc on top and a 1.8-wide band along the ramp out to baseR + 2.
            this.KeepDisc(x, z, baseR * FORD_DEEP, HILL);
            this.KeepDisc(x, z, rp + 1.0, LOW + WATER);
            this.KeepDisc(x, z, 2.5, SOLID);
            this.KeepSeg(x, z, x + ddx0 * (baseR + 2), z + ddz * (baseR + 2), 1.8, SOLID);
            this.Out(x, z, 2.5, HILL);
            if (this.KeepSegOut != null)
                this.KeepSegOut(x, z, x + ddx0 * (baseR + 2), z + ddz * (baseR + 2), 1.6, 2);
            return ri;
        }

        /// <summary>
        /// First cuts G.Bumps back to b0, so each try replaces the last one's three bumps. Example:
        /// top 6 with pk 0.6 gives a 2.4 base bump plus a 3.6 peak bump. Shoulder width runs from
        /// 1.2 rp at rk 0.62 to 1.424 rp at rk 0.90. Prominence is measured at the centre, grade
        /// along the ramp from baseR + 2 out to the centre.
        /// </summary>
        private void Shape(int b0, double x, double z, double top, double baseR, double rp,
            double pk, double rk, double turn, double steep, out double prom, out double grade)
        {
            while (this.G.Bumps.Count > b0) this.G.Bumps.RemoveAt(this.G.Bumps.Count - 1);
            double ddx, ddz; ValeDesign.Dir(turn, out ddx, out ddz);
            double pkh = top * pk, rbase = top - pkh;
            double rwid = rp * (1.2 + (rk - 0.62) * 0.8);
            double shoulder = rp * 0.78 + rwid * 0.78;
            this.G.Bumps.Add(new[] { x, z, baseR, rbase, 0.0 });
            this.G.Bumps.Add(new[] { x, z, rp, pkh, steep * 0.4 });
            this.G.Bumps.Add(new[] { x + ddx * shoulder, z + ddz * shoulder, rwid, pkh * rk, 0.0 });
            prom = ValeLand.Prominence(this.G, x, z);
            grade = ValeLand.MaxGrade(this.G, x + ddx * (baseR + 2), z + ddz * (baseR + 2), x, z);
        }

        public int HillCount { get { return this._hills.Count; } }
        /// <summary>
        /// The top is stored equal to the centre, so this returns the hill's centre.
        /// </summary>
        public void HillTopOf(int i, out double x, out double z) { x = this._hills[i][3]; z = this._hills[i][4]; }

        /// <summary>
        /// Dropped without notice once 64 bumps exist.
        /// </summary>
        public void Bump(double x, double z, double r, double h, double steep)
        {
            if (this.G.Bumps.Count >= 64) return;
            this.G.Bumps.Add(new[] { x, z, r, h, steep });
            this.KeepDisc(x, z, r * 0.7, HILL);
        }

        /// <summary>
        /// The depth sign is ignored, so the bump always digs down. There is no bump cap here, and
        /// Finish later drops the newest bumps past 64.
        /// </summary>
        public void Hollow(double x, double z, double r, double depth)
        {
            this.G.Bumps.Add(new[] { x, z, r, -Math.Abs(depth), 0.0 });
            this._lows.Add(new[] { x, z, r });
            this.KeepDisc(x, z, r * 0.6, WATER);
            this.Stats.Hollows++;
        }

        /// <summary>
        /// Adds a lows entry at 0.6 r but no keep zone, so only Spaced checks see a swell.
        /// </summary>
        public void Swell(double x, double z, double r, double h)
        {
            this.G.Bumps.Add(new[] { x, z, r, Math.Abs(h), 0.0 });
            this._lows.Add(new[] { x, z, r * 0.6 });
            this.Stats.Swells++;
        }

        /// <summary>
        /// Lays n + 1 overlapping bumps at most 0.55 r apart: length 22 with r 5 gives ceil(8) = 8,
        /// so 9 bumps. Heights fade from 0.75 at the ends to 1 in the middle and are divided by 1.6
        /// because the bumps overlap. Placement stops at 60 bumps.
        /// </summary>
        public void Ridge(double x0, double z0, double x1, double z1, double h, double r, double steep)
        {
            double len = ValeLand.Dist(x0, z0, x1, z1);
            int n = Math.Max(2, (int)Math.Ceiling(len / (r * LandBuild.STREAM_USUAL_K)));
            for (int i = 0; i <= n; i++)
            {
                double t = (double)i / n;
                double fade = 0.75 + 0.25 * (1 - Math.Abs(t - 0.5) * 2);
                if (this.G.Bumps.Count >= 60) break;
                this.G.Bumps.Add(new[] { x0 + (x1 - x0) * t, z0 + (z1 - z0) * t, r, h * fade / 1.6, steep });
            }
            this.KeepSeg(x0, z0, x1, z1, r * FORD_DEEP, HILL + WATER);
            this.Stats.Ridges++;
        }

        /// <summary>
        /// Adds a raised disc of radius rOut and an equal negative disc of radius rIn at the same
        /// centre; the guard at 62 leaves room for both under 64.
        /// </summary>
        public void TerraceRing(double x, double z, double rIn, double rOut, double h)
        {
            if (this.G.Bumps.Count > 62) return;
            this.G.Bumps.Add(new[] { x, z, rOut, h, 1.0 });
            this.G.Bumps.Add(new[] { x, z, rIn, -h, 1.0 });
            this.KeepDisc(x, z, rOut * 0.7, HILL);
            this.Stats.Terraces++;
        }

        /// <summary>
        /// A flat-topped disc (steep 1.0) plus a ramp bump 0.7 r wide and 0.55 h high at 0.95 r
        /// along the ramp turn. It is recorded in _hills, so it counts toward the hill total and
        /// can host rim ponds and upfalls, but it is tallied under Terraces.
        /// </summary>
        public void Terrace(double x, double z, double r, double h, double rampTurn)
        {
            double dx, dz; ValeDesign.Dir(rampTurn, out dx, out dz);
            this.G.Bumps.Add(new[] { x, z, r, h, 1.0 });
            double ramp = r * 0.7;
            this.G.Bumps.Add(new[] { x + dx * r * 0.95, z + dz * r * 0.95, ramp, h * 0.55, 0.0 });
            this.KeepDisc(x, z, r * 0.85, HILL + WATER);
            this.KeepSeg(x, z, x + dx * (r + 2), z + dz * (r + 2), 1.8, SOLID);
            if (this.KeepSegOut != null)
                this.KeepSegOut(x, z, x + dx * (r + 2), z + dz * (r + 2), 1.6, 2);
            this._hills.Add(new[] { x, z, r, x, z, rampTurn });
            this.Stats.Terraces++;
        }

        /// <summary>
        /// Record layout is {kind, x, z, r, canopy, h, floats, var, rot wrapped, span}; returns its
        /// index, or -1 at 256 giants.
        /// </summary>
        public int Giant(int kind, double x, double z, double r, double canopy, double h, bool floats,
            int var, double rot, double span)
        {
            if (this.G.Giants.Count >= 256) return -1;
            this.G.Giants.Add(new[] { (double)kind, x, z, r, canopy, h, floats ? 1.0 : 0.0,
                (double)var, ValeLayoutJson.WrapPi(rot), span });
            this.Stats.ByKind[kind]++;
            return this.G.Giants.Count - 1;
        }

        private int Fam(int shape)
        {
            return GroundGiant.Var(this.Spec.Family, shape);
        }

        /// <summary>
        /// Maps the draw to (U − 0.5) × 2π, then wraps.
        /// </summary>
        private double Rot(string name, int i)
        {
            return ValeLayoutJson.WrapPi((this.U(name, "rot", i) - 0.5) * 2 * Math.PI);
        }

        /// <summary>
        /// Sizes a giant of the given kind. Most kinds draw a height hh, e.g. kind 0 with sz 0.5
        /// and k 1.3 gives (26 + 7) × 1.3 = 42.9, then take trunk radius, canopy and height from
        /// the frame's proportions. Kind 3 sizes from r with h at 0.65 to 0.9 r. Kind 4 gets canopy
        /// and height from its frame only when the buckle draw falls below 0.4. Kind 9 derives
        /// height from span and kind 10 derives span from height. Unknown kinds return h 1 and zero
        /// sizes.
        /// </summary>
        private void Size(int kind, string name, int i, double k, int var,
            out double r, out double canopy, out double h, out double span)
        {
            double sz = this.U(name, "sz", i), sv = this.U(name, "sv", i);
            span = 0; canopy = 0; r = 0;
            double hh;
            switch (kind)
            {
                case 0: hh = (26.0 + TALL_H * sz) * k; break;
                case 1: hh = (11.0 + 4.0 * sz) * k; break;
                case 2: hh = (16.0 + 8.0 * sz) * k; break;
                case 5: hh = (6.0 + 6.0 * sz) * k; break;
                case 6: hh = (10.0 + 8.0 * sz) * k; break;
                case 7: hh = (8.0 + 9.0 * sz) * k; break;
                case 8: hh = (15.0 + 16.0 * sz) * k; break;
                case 3: r = (6.0 + 4.0 * sz) * k; h = r * (0.65 + 0.25 * sv); return;
                case 4:
                    r = (10.0 + 4.0 * sz) * k;
                    bool buckles = this.U(name, "buckle", i) < 0.4;
                    { GiantFrame f = ValeGiants.Frame(kind, var, buckles ? 1 : 0);
                      canopy = buckles ? f.Canopy * 2 * r : 0; h = buckles ? f.Top * 2 * r : 1 + 0.6 * sv; }
                    return;
                case 9:
                    GiantFrame f3 = ValeGiants.Frame(kind, var, 0);
                    span = 8 + 6 * sz; hh = span / f3.Span; h = hh; r = f3.FootR * hh; return;
                case 10:
                    GiantFrame f4 = ValeGiants.Frame(kind, var, 0);
                    hh = 16 + 6 * sz; span = f4.Span * hh; r = f4.FootR * hh; h = hh; return;
                default: h = 1; return;
            }
            GiantFrame f0 = ValeGiants.Frame(kind, var, 0);
            h = f0.ByWidth ? f0.H * hh : hh;
            r = f0.Trunk * hh;
            canopy = f0.Canopy * hh;
        }

        /// <summary>
        /// Weighted pick over kinds 0..8 that are allowed by the bit set and have positive weight.
        /// Example: weights {2, 0, 1} with all allowed gives sum 3; a draw of 2.4 skips kind 0 (2.4
        /// ≥ 2), subtracts to 0.4 and returns kind 2. Null weights or no eligible kind give -1.
        /// </summary>
        private int PickKind(string name, int i, int allow)
        {
            double[] w = this.Spec.Weights ?? new double[9];
            double sum = 0;
            for (int k = 0; k < 9 && k < w.Length; k++)
                if ((allow & (1 << k)) != 0 && w[k] > 0) sum += w[k];
            if (sum <= 0) return -1;
            double r = this.U(name, "kind", i) * sum;
            for (int k = 0; k < 9 && k < w.Length; k++)
            {
                if ((allow & (1 << k)) == 0 || w[k] <= 0) continue;
                if (r < w[k]) return k;
                r -= w[k];
            }
            // Falls back to the highest eligible kind when the draw runs past every weight, as
            // with a draw of exactly 1.
            for (int k = 8; k >= 0; k--)
                if ((allow & (1 << k)) != 0 && k < w.Length && w[k] > 0) return k;
            return -1;
        }

        /// <summary>
        /// Kinds 3 and 4 also keep off hill and water zones, use a smaller inset (0.6 × reach +
        /// 1.5) and space from solids by 0.8 × reach; other kinds use inset reach + 1.5 and radius
        /// r. All kinds keep a 4.5 gap from earlier solids and must pass FreeFor when it is set.
        /// </summary>
        private bool GiantOk(int kind, double x, double z, double r, double reach)
        {
            bool post = kind == 3 || kind == 4;
            int maskNeed = SOLID | (post ? HILL + WATER : 0);
            double inset = Math.Max(1.5, reach * (post ? 0.6 : 1) + 1.5);
            if (!this.Ok(x, z, reach, maskNeed, inset)) return false;
            if (!this.Spaced(this._solids, x, z, post ? reach * FORD_DEEP : r, 4.5)) return false;
            if (this.FreeFor != null && !this.FreeFor(x, z, post ? reach * FORD_DEEP : r + 0.4)) return false;
            return true;
        }

        /// <summary>
        /// Sizes with k times a GiantScale draw, then checks the front-zone rule, GiantOk and the
        /// caps in that order. Kind 3 reaches 1.9 r and needs two bump slots; kind 4 needs one slot
        /// and makes no Claim. Returns false when anything refuses, so callers retry elsewhere.
        /// </summary>
        private bool PutGiant(int kind, double x, double z, string name, int i, double k)
        {
            int var = this.Fam((int)(this.U(name, "shape", i) * 8));
            double r, canopy, h, span;
            this.Size(kind, name, i, k * this.In(this.Spec.GiantScale, name, "scale", i), var,
                out r, out canopy, out h, out span);
            double inst = kind == 3 ? r * 1.9 : r;
            // tall giants stay out of the front zone
            if (h > TALL_H && z > this.TallFrontZ && Math.Abs(x) < this.TallSideX) return false;
            if (!this.GiantOk(kind, x, z, r, inst)) return false;
            if (this.G.Giants.Count >= 256) return false;
            double rot = this.Rot(name, i);
            if (kind == 3)
            {
                if (this.G.Bumps.Count > 62) return false;
                double ddx, ddz; RotDirTable(rot, out ddx, out ddz);
                // Kind 3 lays a main bump and a lower, wider apron at 1.05 r along its facing,
                // then records a 1.52 r solid (0.8 × 1.9 r).
                this.G.Bumps.Add(new[] { x, z, r, h, 0.85 });
                this.G.Bumps.Add(new[] { x + ddx * r * 1.05, z + ddz * r * 1.05, r * 1.15, h * 0.62, 0.0 });
                this.Giant(kind, x, z, r, 0, h, false, var, rot, 0);
                this._solids.Add(new[] { x, z, inst * FORD_DEEP });
                this.Out(x, z, r * 0.95, HILL);
                if (this.Claim != null) this.Claim(x, z, r * 0.9);
                return true;
            }
            if (kind == 4)
            {
                if (this.G.Bumps.Count > 63) return false;
                // A kind 4 with a canopy sits on a 0.4-high bump, otherwise on a bump of its own
                // height.
                this.G.Bumps.Add(new[] { x, z, r, canopy > 0 ? 0.4 : h, 0.0 });
                this.Giant(kind, x, z, r, canopy, h, false, var, rot, 0);
                this._solids.Add(new[] { x, z, r * 0.6 });
                this.Out(x, z, r * 0.75, -1);
                return true;
            }
            this.Giant(kind, x, z, r, canopy, h, false, var, rot, span);
            this._solids.Add(new[] { x, z, r });
            this.Out(x, z, r + FORD_DEEP, HILL);
            if (this.Claim != null) this.Claim(x, z, r + 0.3);
            return true;
        }

        /// <summary>
        /// Turns an angle into turns with the sign flipped; DrawSurreal builds upfall rotations the
        /// reverse way, as −turn × 2π.
        /// </summary>
        private static void RotDirTable(double rot, out double dx, out double dz)
        { ValeDesign.Dir(-rot / (2 * Math.PI), out dx, out dz); }

        /// <summary>
        /// Samples within 94% of the pad's width and depth around (0, Cz): on a 64-wide pad x stays
        /// within ±30.08.
        /// </summary>
        private void PadPoint(string name, int i, out double x, out double z)
        {
            x = (this.U(name, "x", i) - 0.5) * this.W.W * 0.94;
            z = this.W.Cz + (this.U(name, "z", i) - 0.5) * this.W.D * 0.94;
        }

        /// <summary>
        /// Places landmarks, then groves, then mixed giants, so later groups must fit around
        /// earlier ones. Retry indices (i × 128 + t, i × 64 + t) give each try its own draws, and a
        /// kind of -1 from PickKind ends the whole group.
        /// </summary>
        public void DrawGiants()
        {
            int nl = this.Count(this.Spec.Landmarks, "landmarks");
            for (int i = 0; i < nl; i++)
            {
                int kind = this.PickKind("landmark", i, LANDMARK_KINDS);
                if (kind < 0) break;
                bool done = false;
                for (int t = 0; t < 80 && !done; t++)
                {
                    // Landmarks are scaled by 1.3 and get up to 80 positions each.
                    double x, z; this.PadPoint("landmark", i * 128 + t, out x, out z);
                    done = this.PutGiant(kind, x, z, "landmark", i * 128 + t, 1.3);
                }
                if (done) this.Stats.Landmarks++; else this.Stats.Refused += 1;
            }
            int ng = this.Count(this.Spec.Groves, "groves");
            for (int i = 0; i < ng; i++)
            {
                // A grove size that rounds to 0 runs no tries and counts as refused.
                int n = (int)Math.Round(this.In(this.Spec.GroveSize, "grove", "n", i));
                int got = 0, all = 0;
                // Groves keep trying centres until one yields at least 2 giants, or the whole grove
                // when it is smaller; got is reset per centre, and all counts every giant placed.
                for (int t = 0; t < 60 && got < Math.Min(2, n); t++)
                {
                    double x, z; this.PadPoint("grove", i * 64 + t, out x, out z);
                    // A centre needs 6 of inset and 4 of clearance from solid zones before members
                    // are tried around it.
                    if (!this.Ok(x, z, 4.0, SOLID, 6.0)) continue;
                    got = 0;
                    for (int j = 0; j < n * 8 && got < n; j++)
                    {
                        int iq = (i * 64 + t) * 97 + j;
                        int kind = this.PickKind("grovekind", iq, GROVE_KINDS);
                        if (kind < 0) break;
                        double dx, dz; ValeDesign.Dir(this.U("grove", "a", iq), out dx, out dz);
                        // Members land 3 to 13 units from the centre.
                        double d = 3.0 + 10.0 * this.U("grove", "d", iq);
                        if (this.PutGiant(kind, x + dx * d, z + dz * d, "grovegiant", iq, 1.0)) { got++; all++; }
                    }
                }
                if (all > 0) { this.Stats.Groves++; this.Stats.GroveGiants += all; }
                else this.Stats.Refused += 1;
            }
            int nm = this.Dens(this.Spec.Mixed, "mixed");
            for (int i = 0; i < nm; i++)
            {
                int kind = this.PickKind("mixed", i, MIXED_KINDS);
                if (kind < 0) break;
                bool done = false;
                // Up to 32 tries per mixed giant; kind 3 is scaled by 0.55 and others by 0.9.
                for (int t = 0; t < HEART && !done; t++)
                {
                    double x, z; this.PadPoint("mixed", i * 64 + t, out x, out z);
                    done = this.PutGiant(kind, x, z, "mixedgiant", i * 64 + t,
                        kind == 3 ? STREAM_USUAL_K : 0.9);
                }
                if (done) this.Stats.Mixed++; else this.Stats.Refused += 1;
            }
        }

        /// <summary>
        /// Places floaters, arches, spires, an optional rim pond and upfalls in that order.
        /// Floaters and upfalls add no keep zones or solids, so they never block later features.
        /// </summary>
        public void DrawSurreal()
        {
            int nf = this.Count(this.Spec.Floaters, "floaters");
            for (int i = 0; i < nf; i++)
            {
                double x, z; this.PadPoint("floater", i, out x, out z);
                // Floaters get one try each and only view zones stop them.
                if (!this.Ok(x, z, 2.0, VIEW, 4.0)) { this.Stats.Refused += 1; continue; }
                this.Giant(12, x, z, 0, 0, 6 + TALL_H * this.U("floater", "h", i), true,
                    this.Fam((int)(this.U("floater", "shape", i) * 8)),
                    this.Rot("floater", i), 2 + 4 * this.U("floater", "s", i));
                this.Stats.Floaters++;
            }
            int na = this.Count(this.Spec.Arches, "arches");
            for (int i = 0; i < na; i++)
            {
                // A coin draw picks kind 9 or 10; the shape variant stays fixed per arch while
                // size and rotation are redrawn on every try.
                int kind = this.U("arch", "ring", i) < 0.5 ? 9 : 10;
                bool done = false;
                for (int t = 0; t < 30 && !done; t++)
                {
                    double x, z; this.PadPoint("arch", i * 64 + t, out x, out z);
                    int var = this.Fam((int)(this.U("arch", "shape", i) * 8));
                    double fr, c, lh, span;
                    // Size before the check so pillars and span match.
                    this.Size(kind, "arch", i * 64 + t, 1, var, out fr, out c, out lh, out span);
                    double rot = this.Rot("arch", i * 64 + t);
                    double dx, dz; ValeLand.RotDir(rot, out dx, out dz);
                    double ax = x + dx * span * 0.5, az = z + dz * span * 0.5;
                    double bx = x - dx * span * 0.5, bz = z - dz * span * 0.5;
                    // Each pillar at ±span/2 must pass GiantOk, and the midpoint must clear solid
                    // zones over half the span with inset span/2 + 2, keeping the whole arch
                    // inside the footprint.
                    if (this.GiantOk(kind, ax, az, fr, fr) && this.GiantOk(kind, bx, bz, fr, fr)
                        && this.Ok(x, z, span * 0.5, SOLID, span * 0.5 + 2))
                    {
                        this.Giant(kind, x, z, fr, 0, lh, false, var, rot, span);
                        this._solids.Add(new[] { ax, az, fr });
                        this._solids.Add(new[] { bx, bz, fr });
                        this.Out(ax, az, fr + FORD_DEEP, HILL);
                        this.Out(bx, bz, fr + FORD_DEEP, HILL);
                        if (this.Claim != null) { this.Claim(ax, az, fr + 0.3); this.Claim(bx, bz, fr + 0.3); }
                        done = true;
                    }
                }
                if (done) this.Stats.Arches++; else this.Stats.Refused += 1;
            }
            int ns = this.Count(this.Spec.Spires, "spires");
            for (int i = 0; i < ns; i++)
            {
                bool done = false;
                for (int t = 0; t < 30 && !done; t++)
                {
                    double x, z; this.PadPoint("spire", i * 64 + t, out x, out z);
                    done = this.PutGiant(8, x, z, "spire", i * 64 + t, 1.0);
                }
                if (done) this.Stats.Spires++; else this.Stats.Refused += 1;
            }
            // The rim pond sits on a random hill, half a turn from its ramp with ±0.15 jitter, at
            // 0.42 × baseR from the centre, with radius 2.6 to 3.8 and fixed depth 0.9 and usual
            // 0.6.
            if (this.U("rimpond", "on", 0) < this.Spec.RimPondOdds && this._hills.Count > 0 && this.G.Basins.Count < 12)
            {
                int h = (int)Math.Floor(this.U("rimpond", "hill", 0) * this._hills.Count);
                if (h >= this._hills.Count) h = this._hills.Count - 1;
                double[] hl = this._hills[h];
                double dx, dz; ValeDesign.Dir(hl[5] + 0.5 + (this.U("rimpond", "a", 0) - 0.5) * 0.3, out dx, out dz);
                double x = hl[0] + dx * hl[2] * 0.42, z = hl[1] + dz * hl[2] * 0.42;
                double r = 2.6 + 1.2 * this.U("rimpond", "r", 0);
                if (!this.Ok(x, z, r, WATER + SOLID, r + 2)) { this.Stats.Refused += 1; }
                else
                {
                    this.G.Basins.Add(new[] { x, z, r, r, 0.9, 0.6, -1 });
                    this.Giant(14, x, z, 0, 0, 1.2 + this.U("rimpond", "h", 0), false,
                        this.Fam((int)(this.U("rimpond", "shape", 0) * 8)), 0, r);
                    this.KeepDisc(x, z, r + 1, WATER + SOLID + VIEW);
                    this.Out(x, z, r + 0.6, -1);
                    this.Stats.RimPonds++;
                }
            }
            int nf2 = this.Count(this.Spec.Upfalls, "upfalls");
            for (int i = 0; i < nf2; i++)
            {
                // Upfalls sit on the back side of a hill at 0.35 × baseR with ±0.2 turn jitter;
                // they skip Ok entirely and face along that direction.
                if (this._hills.Count == 0) break;
                int h = (int)Math.Floor(this.U("upfall", "hill", i) * this._hills.Count);
                if (h >= this._hills.Count) h = this._hills.Count - 1;
                double[] hl = this._hills[h];
                double dx, dz; ValeDesign.Dir(hl[5] + 0.5 + (this.U("upfall", "a", i) - 0.5) * 0.4, out dx, out dz);
                double x = hl[0] + dx * hl[2] * 0.35, z = hl[1] + dz * hl[2] * 0.35;
                this.Giant(13, x, z, 0, 0, 4 + 6 * this.U("upfall", "h", i), false,
                    this.Fam((int)(this.U("upfall", "shape", i) * 8)),
                    ValeLayoutJson.WrapPi(-ValeDesign.TurnOf(dx, dz) * 2 * Math.PI),
                    1.5 + 1.5 * this.U("upfall", "w", i));
                this.Stats.Upfalls++;
            }
        }

        /// <summary>
        /// Each mini gets up to 12 tries, may not land on view or water zones, and stamps a view
        /// disc of its own radius, so minis spread apart and block only view checks. A failed mini
        /// is not counted as refused.
        /// </summary>
        public void DrawMinis()
        {
            int dens = this.Dens(this.Spec.Minis, "minis");
            for (int i = 0; i < dens; i++)
            {
                bool done = false;
                for (int t = 0; t < 12 && !done; t++)
                {
                    double x, z; this.PadPoint("mini", i * 64 + t, out x, out z);
                    double r = 1.2 + 2.2 * this.U("mini", "s", i * 64 + t);
                    if (!this.Ok(x, z, r, VIEW + WATER, r + 1.5)) continue;
                    this.Giant(11, x, z, 0, 0, 0.7 + 0.5 * this.U("mini", "h", i * 64 + t), false,
                        this.Fam((int)(this.U("mini", "shape", i * 64 + t) * 8)),
                        this.Rot("mini", i * 64 + t), r);
                    this.KeepDisc(x, z, r, VIEW);
                    done = true;
                }
                if (done) this.Stats.Minis++;
            }
        }

        /// <summary>
        /// Places hills, hollows, ridges, terraces, swells and puddles in that order, each loop
        /// capping its candidate tries (80, 60 or 120) so a crowded pad ends with fewer features
        /// rather than looping.
        /// </summary>
        public void DrawRelief()
        {
            int nh = this.Count(this.Spec.Hills, "hills");
            // Hills placed earlier count toward the total.
            for (int i = this._hills.Count, k = 0; i < nh && k < 80; k++)
            {
                double x, z; this.PadPoint("hillat", k, out x, out z);
                double top = this.In(this.Spec.HillTop, "hilltop", "h", k);
                double r = this.In(this.Spec.HillR, "hillr", "r", k) * RScale;
                // A hill needs 0.7 r of clearance from other hill zones but only 0.45 r from lows
                // and water, and its full r from the heart disc.
                if (!this.Ok(x, z, r * 0.7, HILL, r * 0.35)) continue;
                if (!this.Ok(x, z, r * 0.45, LOW + WATER, 2)) continue;
                if (!this.Ok(x, z, r, HEART, 0)) continue;
                // Ramps face the heart, or the pad centre (0, Cz) when there is none, with up to
                // ±0.1 turn of jitter.
                double faceTurn = this.HasHeart ? ValeLand.TurnOf(this.HeartX - x, this.HeartZ - z)
                    : ValeLand.TurnOf(-x, this.W.Cz - z);
                this.Hill(x, z, top, r,
                    faceTurn + (this.U("hillramp", "j", k) - 0.5) * 0.2,
                    this.In(this.Spec.Steep, "hillsteep", "s", k), "hill" + i);
                i++;
            }
            int nw = this.Count(this.Spec.Hollows, "hollows");
            for (int i = 0, k = 0; i < nw && k < 60; k++)
            {
                double x, z; this.PadPoint("hollow", k, out x, out z);
                double r = this.In(this.Spec.HollowR, "hollow", "r", k) * RScale;
                // LOW + HEART keeps hollows off streams, other lows-tagged zones and the heart;
                // the hill check at 0.6 r and the gap from _lows follow.
                if (!this.Ok(x, z, r, LOW + HEART, r * 0.5 + 1)) continue;
                if (!this.Ok(x, z, r * 0.6, HILL, 0)) continue;
                if (!this.Spaced(this._lows, x, z, r, 2)) continue;
                this.Hollow(x, z, r, this.In(this.Spec.HollowD, "hollow", "d", k));
                i++;
            }
            int nrg = this.Count(this.Spec.Ridges, "ridges");
            int nte = this.Count(this.Spec.Terraces, "terraces");
            // Only the count is forced; the single ridge or terrace can still fail all 80 tries.
            if (nrg + nte == 0)
            {
                // At least one ridge or terrace.
                if (this.U("ridgeor", "t", 0) < 0.5) nrg = 1; else nte = 1;
            }
            for (int i = 0, k = 0; i < nrg && k < 80; k++)
            {
                double x, z; this.PadPoint("ridge", k, out x, out z);
                double dx, dz; ValeDesign.Dir(this.U("ridge", "a", k), out dx, out dz);
                double len = 14 + 14 * this.U("ridge", "l", k);
                double rw = 5.0 + 3.0 * this.U("ridge", "r", k);
                double x0 = x - dx * len * 0.5, z0 = z - dz * len * 0.5;
                double x1 = x + dx * len * 0.5, z1 = z + dz * len * 0.5;
                // Both ends and the midpoint must clear hill, water and heart zones, since a ridge
                // can be up to 28 long.
                if (!this.Ok(x0, z0, rw, HILL + WATER + HEART, rw * 0.3)) continue;
                if (!this.Ok(x1, z1, rw, HILL + WATER + HEART, rw * 0.3)) continue;
                if (!this.Ok(x, z, rw, HILL + WATER + HEART, rw * 0.3)) continue;
                this.Ridge(x0, z0, x1, z1, this.In(this.Spec.RidgeH, "ridge", "h", k),
                    rw, this.In(this.Spec.Steep, "ridge", "s", k));
                i++;
            }
            for (int i = 0, k = 0; i < nte && k < 80; k++)
            {
                double x, z; this.PadPoint("terrace", k, out x, out z);
                double r = (7.0 + 5.0 * this.U("terrace", "r", k)) * RScale;
                if (!this.Ok(x, z, r * 1.1, HILL + LOW + WATER + HEART, r * 0.4)) continue;
                double faceTurn = this.HasHeart ? ValeLand.TurnOf(this.HeartX - x, this.HeartZ - z)
                    : ValeLand.TurnOf(-x, this.W.Cz - z);
                this.Terrace(x, z, r, this.In(this.Spec.TerraceH, "terrace", "h", k), faceTurn);
                i++;
            }
            int nie = this.Count(this.Spec.Swells, "swells");
            for (int i = 0, k = 0; i < nie && k < 60; k++)
            {
                double x, z; this.PadPoint("swell", k, out x, out z);
                double r = 7.0 + 6.0 * this.U("swell", "r", k);
                if (!this.Ok(x, z, r * 0.6, HILL + WATER, 2)) continue;
                if (!this.Ok(x, z, r, HEART, 0)) continue;
                if (!this.Spaced(this._lows, x, z, r * 0.6, 1)) continue;
                this.Swell(x, z, r, this.In(this.Spec.SwellH, "swell", "h", k));
                i++;
            }
            int np = this.Count(this.Spec.Puddles, "puddles");
            // Stops early once 12 basins exist. Puddle depth runs 0.35 to 0.6 and the usual level
            // 0 to 0.1.
            for (int i = 0, k = 0; i < np && k < 120 && this.G.Basins.Count < 12; k++)
            {
                double x, z; this.PadPoint("puddle", k, out x, out z);
                double r = this.In(this.Spec.PuddleR, "puddle", "r", k);
                if (!this.Ok(x, z, r, WATER + SOLID + HEART, r + 2)) continue;
                if (!this.Spaced(this._lows, x, z, r, 1.5)) continue;
                this.Puddle(x, z, r, 0.35 + 0.25 * this.U("puddle", "d", k), 0.1 * this.U("puddle", "u", k));
                i++;
            }
        }

        /// <summary>
        /// The trims drop the newest entries, so features placed last are the ones lost. FitUsual
        /// only ever adjusts basin 0.
        /// </summary>
        public void Finish()
        {
            LandBuild.LastStats = this.Stats;
            this.FitUsual(0);
            while (this.G.Bumps.Count > 64) this.G.Bumps.RemoveAt(this.G.Bumps.Count - 1);
            while (this.G.Basins.Count > 12) this.G.Basins.RemoveAt(this.G.Basins.Count - 1);
            while (this.G.Giants.Count > 256) this.G.Giants.RemoveAt(this.G.Giants.Count - 1);
        }

        /// <summary>
        /// Tests G and the solids directly rather than the keep zones. A basin blocks when (dx /
        /// (rx + r))² + (dz / (rz + r))² &lt; 1: for rx 10, rz 5 and r 1, the point (8, 0) gives
        /// 0.53 and is blocked, while (0, 7) gives 1.36 and is free. Channels block within w/2 +
        /// 1.5 + r of their polyline, and solids within their radius + r + 0.5.
        /// </summary>
        public bool PieceFree(double x, double z, double r)
        {
            if (this.HasHeart && ValeLand.Dist(x, z, this.HeartX, this.HeartZ) < 7.4 + r)
                return false;
            for (int i = 0; i < this.G.Basins.Count; i++)
            {
                double[] b = this.G.Basins[i];
                double a = (x - b[0]) / (b[2] + r), c = (z - b[1]) / (b[3] + r);
                if (a * a + c * c < 1) return false;
            }
            for (int i = 0; i < this.G.Channels.Count; i++)
            {
                GroundChannel ch = this.G.Channels[i];
                double cr = ch.W * 0.5 + 1.5 + r;
                if (ValeLand.Dist2ToPoly(ch.Pts, x, z) < cr * cr) return false;
            }
            for (int i = 0; i < this._solids.Count; i++)
            {
                double[] b = this._solids[i];
                if (ValeLand.Dist(x, z, b[0], b[1]) < b[2] + r + 0.5) return false;
            }
            return true;
        }

        /// <summary>
        /// A disc when both ends coincide, otherwise a capsule of radius R around the segment; Mask
        /// holds the bits it blocks.
        /// </summary>
        private struct Keep { public double X0; public double Z0; public double X1; public double Z1; public double R; public int Mask; }
    }
}
