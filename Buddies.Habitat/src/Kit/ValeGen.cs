// The deterministic habitat generator: environment recipe → river path →
// grammar fill passes → cover passes → assembled layout.
//
// Every draw comes from the seeded FNV-1a sequence (Seq); nothing else in this
// file produces randomness, so the same seed and theme always give the same
// layout.
using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    public static class ValeGen
    {
        public const double FootInset = 1.5;
        /// <summary>
        /// Put rejects any point with |x| &lt; StripX and z &gt; StripZ, which is a band 3.4 wide
        /// that runs from z = -3 toward larger z.
        /// </summary>
        public const double StripX = 1.7;
        public const double StripZ = -3.0;
        /// <summary>
        /// This clearance is added beyond the river's half width. Bank samples block a radius of
        /// halfW + RiverClear, and BankPos sets pieces at least 0.55 beyond that band.
        /// </summary>
        public const double RiverClear = 0.35;
        /// <summary>
        /// This is the target span length when the trimmed river is resampled. For example, a
        /// 40-unit path becomes round(40 / 2.5) = 16 spans, which is 17 points.
        /// </summary>
        public const double RiverPathStep = 2.5;
        public const double RiverSampleStep = 0.5;
        /// <summary>
        /// River knots start and end this far inside the near and far edges, because the 4.4 in
        /// RiverPath is twice this value. The pull-in loop also uses it as the InFoot inset.
        /// </summary>
        public const double RiverInset = 2.2;
        public const int MaxPasses = 24;
        // Upper bound for a category's base count, centre count and the
        // attempts a runnable recipe may launch per pass.
        private const double MaxAttemptsPerPass = 100000.0;

        /// <summary>The world for a named theme.</summary>
        public static ValeLayout Generate(string worldSeedHex, string theme)
            => ValeDesign.Themed(worldSeedHex, theme);

        /// <summary>The world for a named theme, with empty stats.</summary>
        public static ValeLayout Generate(string worldSeedHex, string theme, out ValeGenStats stats)
        {
            // This themed path fills none of the counters, so callers get a ValeGenStats with
            // every field at its default.
            stats = new ValeGenStats();
            return ValeDesign.Themed(worldSeedHex, theme);
        }

        /// <summary>The classic lane — always a named theme: an unknown name
        /// falls back to abyssal before the fill runs.</summary>
        public static ValeLayout Classic(string worldSeedHex, string theme)
        {
            ValeGenStats _;
            return Classic(worldSeedHex, theme, out _);
        }

        /// <summary>
        /// ValeThemes.Get yields a ThemeSpec here, so this lane runs the grammar fill through
        /// Generate(seed, spec) rather than ValeDesign.Themed.
        /// </summary>
        public static ValeLayout Classic(string worldSeedHex, string theme, out ValeGenStats stats)
            => Generate(worldSeedHex, ValeThemes.Get(ValeThemes.IsTheme(theme) ? theme : "abyssal"), out stats);

        /// <summary>The world a theme spec renders: same seed and spec give
        /// the same world.</summary>
        public static ValeLayout Generate(string worldSeedHex, ThemeSpec spec)
        { ValeGenStats _; return Generate(worldSeedHex, spec, out _); }

        public static ValeLayout Generate(string worldSeedHex, ThemeSpec spec, out ValeGenStats stats)
        {
            // stats is only written after every pass has run, from the Filler's counters and the
            // targets computed below.
            stats = new ValeGenStats();
            // The cleaned seed is stored on the layout and also keys Seq and ValeLand.Grow, so the
            // stored Seed reproduces the same world.
            var seed = ValeLayoutJson.CleanSeed(worldSeedHex);
            // A spec the grammar cannot run renders as abyssal, and the
            // layout describes abyssal — the spec actually used.
            if (!Runnable(spec)) spec = ValeThemes.Get("abyssal");
            // The layout starts as v3 at day. The kit block at the end raises it to v4 for
            // non-base recipes.
            var l = new ValeLayout { V = 3, Seed = seed, Tod = "day",
                Dens = spec.GrassDens, Buddy = true, Origin = ValeLayoutJson.CleanOrigin(spec.Name) };
            // Seq holds no mutable state, because each draw depends only on seed, label and index.
            // So BuildEnv, the river and the fill can draw in any order without shifting each
            // other's values.
            var s = new Seq(seed);
            l.Env = BuildEnv(s, spec);
            var t = l.Env.Terrain;
            var W = ValeMath.WorldOf(t);
            // A themed (non-base or custom) row with a Land recipe grows its
            // landmark first; its free test then gates every placement.
            var land = (spec.Kit != "base" || !ValeThemes.IsBuiltIn(spec)) && spec.Land != null
                ? ValeLand.Grow(seed, spec.Land, l)
                : null;
            // Cap is checked in Put against the shared Out list. Front, fill and cover together
            // stop at 4000 pieces.
            var F = new Filler(s, t, W) { Cap = 4000 };
            if (land != null) F.Free = land.PieceFree;
            List<double[]> bank = null;
            double halfW = 0;
            if (l.Env.TextRiver.On)
            {
                halfW = l.Env.TextRiver.Width / 2.0;
                // When the landmark carries a stream (StreamIdx ≥ 0), the path already on
                // TextRiver is kept and not regenerated.
                if (land == null || land.StreamIdx < 0)
                    l.Env.TextRiver.Path = RiverPath(s, t, W);
                // Fewer than two points cannot form a bank line, so such a path is treated as no
                // river.
                if (l.Env.TextRiver.Path.Count >= 2)
                {
                    bank = RiverSamples(l.Env.TextRiver.Path);
                    // Each bank sample becomes a blocking circle, so no piece lands in the water.
                    // These circles count in TooClose but are never added to Out.
                    foreach (var bp in bank) F.AddPoint(bp[0], bp[1], halfW + RiverClear);
                }
                else
                { // degenerate path: switch the river off
                    // The path is also cleared so the layout carries no stale points. bank stays
                    // null, so Run ignores halfW.
                    l.Env.TextRiver.On = false;
                    l.Env.TextRiver.Path = new List<double[]>();
                    bank = null;
                }
            }
            stats.PadArea = PadArea(t, W);
            // Scale is terrain area over usable pad area. For example, a 64×44 terrain (2816) over
            // a pad of 1408 gives 2, which doubles every per-pass attempt count. A pad of 1 or
            // less leaves the scale at 1 and avoids dividing by a tiny area.
            stats.Scale = stats.PadArea > 1 ? t.W * t.D / stats.PadArea : 1;
            stats.Target = spec.TargetMin +
                (int)Math.Floor(s.H(":vcount") * (spec.TargetMax - spec.TargetMin + 1));
            // Once-landmarks are placed first, so their footprints block the fill and cover that
            // follow. RunFront is not limited by any target.
            if (spec.Cover != null) F.RunFront(spec); // the landmark is fixed first
            int frontN = F.Out.Count;
            // The fill's target counts only the fill's own placements. It runs with the scaled
            // density and at most 24 passes.
            F.Run(spec, spec.D * stats.Scale, bank, halfW, stats.Target, 24);
            int fillN = F.Out.Count;
            if (spec.Cover != null && spec.Cover.Length > 0)
            {
                // Cover density is interpolated by one draw. For example, min 0.02, max 0.04 and h
                // = 0.5 give 0.03, and over a pad of 1000 that yields a cover target of 30.
                double densTarget = spec.CoverDensMin
                    + s.H(":vcover") * (spec.CoverDensMax - spec.CoverDensMin);
                stats.CoverTarget = JsRound(densTarget * stats.PadArea);
                F.RunCover(spec, spec.D * stats.Scale, stats.CoverTarget, 24);
            }
            // Out holds front pieces, then fill, then cover, which is why the counts taken between
            // phases give each phase's share.
            l.Placed.AddRange(F.Out);
            stats.Attempts = F.Attempts; stats.Placed = F.Out.Count;
            stats.RejFoot = F.RejFoot; stats.RejStrip = F.RejStrip;
            stats.RejClose = F.RejClose; stats.Passes = F.Passes;
            stats.FrontPlaced = frontN; stats.CoverPlaced = F.Out.Count - fillN;
            stats.CoverPasses = F.CoverPasses; stats.ScatterPlaced = F.ScatterPlaced;
            stats.RiverSamples = bank != null ? bank.Count : 0;
            // The base abyssal recipe stays a v3 layout with no theme or kit
            // keys; every other recipe is stamped as v4 with its identity.
            if (spec.Kit != "base" || !ValeThemes.IsBuiltIn(spec))
            {
                l.V = 4;
                // A name that fails IsThemeRef becomes an empty theme, and a kit that fails
                // IsKitRef becomes "base".
                l.Theme = ValeLayoutJson.IsThemeRef(spec.Name) ? spec.Name : "";
                l.Kit = ValeLayoutJson.IsKitRef(spec.Kit) ? spec.Kit : "base";
                l.Name = ValeLayoutJson.CleanText(spec.Label, 48);
            }
            return l;
        }

        /// <summary>True when the grammar can bind this record: shapes,
        /// grounds, the three looks, and runnable fill (and cover)
        /// categories.</summary>
        private static bool Runnable(ThemeSpec T)
        {
            // An empty shape or ground list, or any missing look, makes the spec unrunnable, and
            // Generate then swaps in abyssal.
            if (T == null || T.Cats == null || T.Shapes == null || T.Shapes.Length == 0 ||
                T.Grounds == null || T.Grounds.Length == 0 ||
                T.Night == null || T.Golden == null || T.Day == null) return false;
            // Categories are checked against the unscaled density T.D, not the D·Scale that Run
            // later uses.
            return RunnableCats(T.Cats, T.D)
                && (T.Cover == null || RunnableCats(T.Cover, T.D));
        }

        private static bool RunnableCats(FillCat[] cats, double d)
        {
            // This sums the attempts all categories would launch in one pass.
            double launchedAttempts = 0;
            for (int i = 0; i < cats.Length; i++)
            {
                var c = cats[i];
                // Each category needs a non-empty kind list, and its Base and Centres must each be
                // at most 100000.
                if (c == null || c.Kinds == null || c.Kinds.Length == 0 ||
                    c.Base > MaxAttemptsPerPass || c.Centres > MaxAttemptsPerPass) return false;
                for (int k = 0; k < c.Kinds.Length; k++) if (c.Kinds[k] == null) return false;
                // A non-positive Base adds nothing here, and Run also gives such a category zero
                // attempts through Math.Max(0, …).
                if (c.Base > 0) launchedAttempts += c.Base * d;
            }
            // For example, Bases 0.5 and 2 at d = 20 launch 10 + 40 = 50 attempts, far under the
            // limit. More than 1024 categories fail regardless.
            return cats.Length <= 1024 && !(launchedAttempts > MaxAttemptsPerPass);
        }

        /// <summary>A single fill pass over a given terrain with the lab
        /// recipe (or a given one). Non-positive density or an unrunnable
        /// recipe places nothing.</summary>
        public static List<Placed> FillLab(string seed, TerrainEnv terrain, double dens)
            => FillLab(seed, terrain, dens, ValeThemes.Get("lab"));

        public static List<Placed> FillLab(string seed, TerrainEnv terrain, double dens, ThemeSpec recipe)
        {
            // A NaN density also fails the > test. Passing d = 0 leaves only the per-category
            // bounds and the category count, because the attempt total stays 0.
            if (!(dens > 0.001) || terrain == null || recipe == null || recipe.Cats == null ||
                !RunnableCats(recipe.Cats, 0)) return new List<Placed>();
            // A null seed hashes as the empty string.
            var f = new Filler(new Seq(seed ?? ""), terrain, ValeMath.WorldOf(terrain));
            // This is one pass with no river bank and no target. Cap stays at int.MaxValue, so
            // every accepted attempt is kept.
            f.Run(recipe, dens, null, 0, int.MaxValue, 1);
            return f.Out;
        }

        /// <summary>The usable pad's area inside the foot inset, by shape;
        /// an unknown shape counts as a rect with rounded corners.</summary>
        public static double PadArea(TerrainEnv t, ValeWorld W)
        {
            // The half extents lose the same FootInset that Put passes to InFoot, so the area
            // matches the region where pieces may land.
            var hw = W.W / 2.0 - FootInset;
            var hd = W.D / 2.0 - FootInset;
            // A pad no wider or deeper than twice the inset has no usable area, and Generate then
            // keeps Scale at 1.
            if (hw <= 0 || hd <= 0) return 0;
            var shape = t?.Shape ?? "rect";
            if (shape == "round")
            {
                // A round pad uses the smaller half extent, so the circle fits both directions.
                var r = Math.Min(hw, hd);
                return Math.PI * r * r;
            }
            if (shape == "oval")
                return Math.PI * hw * hd;
            if (shape == "hex")
                return 3.0 * hw * hd;
            // CornerR is clamped to [0,1] as a fraction of the smaller half extent. Each corner
            // loses (1 − π/4)·CR², so (4 − π)·CR² in total. For example, hw 30, hd 20 and CornerR
            // 0.25 give CR 5 and an area of 2400 − 21.5 ≈ 2378.5.
            var CR = Math.Max(0, Math.Min(t?.CornerR ?? 0, 1)) * Math.Min(hw, hd);
            return 4 * hw * hd - (4 - Math.PI) * CR * CR;
        }

        // ─── rounding helpers ────────────────────────────────────────────
        // Round half up, as JS Math.round does.
        private static int JsRound(double x)
        {
            // This is floor-based, so halves go up on both signs: 2.5 → 3 and -2.5 → -2.
            // Math.Round's default to-even rounding would give 2 for 2.5.
            double f = Math.Floor(x);
            return (int)(x - f >= 0.5 ? f + 1 : f);
        }

        private static double Wrap01(double h)
        {
            // This maps any value into [0,1), so 1.25 → 0.25 and -0.25 → 0.75. The guard covers a
            // tiny negative input such as -1e-20, where h - floor(h) rounds to exactly 1.0.
            var r = h - Math.Floor(h);
            return r >= 1 ? 0 : r;
        }

        private static double Hue360(double h)
        {
            // This maps a hue into [0,360), so -30 → 330 and 400 → 40. The guard handles rounding
            // to exactly 360.
            var r = h - 360.0 * Math.Floor(h / 360.0);
            return r >= 360 ? 0 : r;
        }

        // ─── the river ───────────────────────────────────────────────────
        // Seven knots run front to back; x alternates about the centre line.
        // The knots are smoothed by three Chaikin passes, each point is pulled
        // toward the centre until it sits inside the pad, the ends outside
        // the pad are trimmed, and the result is resampled to ~2.5u spans.
        private static List<double[]> RiverPath(Seq S, TerrainEnv t, ValeWorld W)
        {
            // s mirrors the whole river to one side of the centre line.
            double s = S.H(":rvs") < 0.5 ? -1 : 1;
            var p = new List<double[]>();
            for (int i = 0; i < 7; i++)
            {
                // v spaces the seven knots evenly from near to far. j is each knot's own jitter,
                // keyed by its index.
                double v = i / 6.0, j = S.H(":rvx", i), m;
                switch (i)
                {
                    // m is the knot's offset as a fraction of world width. Knot 0 gets half the
                    // range of knots 1 and 2, and knots 3 to 6 stay within a few percent of the
                    // centre line.
                    case 0: m = (0.1 + j * 0.2) * 0.5; break;
                    case 1: case 2: m = 0.1 + j * 0.2; break;
                    case 3: m = 0.01 + j * 0.02; break;
                    case 4: m = 0.02 + j * 0.03; break;
                    case 5: m = 0.03 + j * 0.05; break;
                    default: m = 0.02 + j * 0.04; break;
                }
                // Before s, the side signs for knots 0 to 6 come out +, −, +, −, −, +, −. The
                // first four alternate, and knots 3 and 4 share a side.
                var u = ((i <= 3 ? i : 6 - i) & 1) == 0 ? 1 : -1;
                // z runs from RiverInset inside one edge to RiverInset inside the other. For
                // example, i = 1 with j = 0.5 gives m = 0.2, so on a 60-wide world |x| = 12.
                p.Add(new[] { u * s * (i <= 3 ? 1 : -1) * m * W.W,
                              W.Cz - W.D / 2.0 + RiverInset + v * (W.D - 4.4) });
            }
            var c = p;
            // Each pass doubles the count, so 7 → 14 → 28 → 56 points, and each pass keeps the
            // ends.
            for (int pass = 0; pass < 3; pass++) c = Chaikin(c);
            for (int n = 0; n < c.Count; n++)
            {
                var pt = c[n];
                // Chaikin built fresh arrays, so this in-place pull-in leaves the knot list
                // untouched. x shrinks 8% per try (to about 0.08 of its start after 30). After 30
                // tries z is also pulled 3% toward Cz. A point still outside after 60 tries stays
                // put and may be trimmed next.
                for (int a = 0; a < 60 && !ValeMath.InFoot(t, W, pt[0], pt[1], RiverInset); a++)
                {
                    pt[0] *= 0.92;
                    if (a >= 30) pt[1] = W.Cz + (pt[1] - W.Cz) * 0.97;
                }
            }
            // Trimming uses a looser inset of 1.2 and only drops outside runs at the two ends; an
            // outside point in the middle stays. If every point is outside, lo passes hi and
            // nothing is kept.
            int lo = 0, hi = c.Count - 1;
            while (lo < c.Count && !ValeMath.InFoot(t, W, c[lo][0], c[lo][1], 1.2)) lo++;
            while (hi >= 0 && !ValeMath.InFoot(t, W, c[hi][0], c[hi][1], 1.2)) hi--;
            var keep = new List<double[]>();
            for (int i = lo; i <= hi; i++) keep.Add(c[i]);
            if (keep.Count < 2) return new List<double[]>();
            double len = Length(keep);
            // A path under 1 unit returns empty, and Generate then switches the river off.
            return len < 1 ? new List<double[]>() : Resample(keep, Math.Max(1, JsRound(len / RiverPathStep)));
        }

        /// <summary>Bank samples along the built polyline: each edge is cut
        /// into steps of at most RiverSampleStep, and the last point is always
        /// included.</summary>
        public static List<double[]> RiverSamples(List<double[]> path)
        {
            var out_ = new List<double[]>();
            if (path == null || path.Count < 2) return out_;
            // Each edge contributes samples from its start up to, but excluding, its end. The next
            // edge supplies that end as its own start.
            for (int i = 0; i + 1 < path.Count; i++)
            {
                double cx = path[i][0], cz = path[i][1],
                       bx = path[i + 1][0], bz = path[i + 1][1];
                double len = Math.Sqrt((bx - cx) * (bx - cx) + (bz - cz) * (bz - cz));
                // For example, an edge of length 1.2 gives n = 3 and samples at 0, 0.4 and 0.8
                // along it. A zero-length edge still yields its start.
                int n = Math.Max(1, (int)Math.Ceiling(len / RiverSampleStep));
                for (int k = 0; k < n; k++)
                {
                    double f = (double)k / n;
                    out_.Add(new[] { cx + (bx - cx) * f, cz + (bz - cz) * f });
                }
            }
            // The final endpoint is appended because no edge emitted its own end.
            var end = path[path.Count - 1];
            out_.Add(new[] { end[0], end[1] });
            return out_;
        }

        // ─── polylines ───────────────────────────────────────────────────
        // One Chaikin corner-cutting pass; both endpoints are kept.
        internal static List<double[]> Chaikin(List<double[]> p)
        {
            // The output is exactly 2n points: both ends plus two per edge. The input needs at
            // least one point.
            var out_ = new List<double[]>(p.Count * 2);
            out_.Add(new[] { p[0][0], p[0][1] });
            for (int i = 0; i < p.Count - 1; i++)
            {
                var a = p[i]; var b = p[i + 1];
                // The quarter and three-quarter points of each edge replace its corner.
                out_.Add(new[] { a[0] * 0.75 + b[0] * 0.25, a[1] * 0.75 + b[1] * 0.25 });
                out_.Add(new[] { a[0] * 0.25 + b[0] * 0.75, a[1] * 0.25 + b[1] * 0.75 });
            }
            out_.Add(new[] { p[p.Count - 1][0], p[p.Count - 1][1] });
            return out_;
        }

        private static double Length(List<double[]> p)
        {
            double L = 0;
            for (int i = 0; i < p.Count - 1; i++)
            {
                double dx = p[i + 1][0] - p[i][0], dz = p[i + 1][1] - p[i][1];
                L += Math.Sqrt(dx * dx + dz * dz);
            }
            return L;
        }

        /// Resamples the polyline into nSeg equal-length spans.
        internal static List<double[]> Resample(List<double[]> p, int nSeg)
        {
            var out_ = new List<double[]>(nSeg + 1);
            // seg is the equal span length. The input needs at least two points and nSeg ≥ 1.
            double seg = Length(p) / nSeg;
            int i = 0; double walked = 0; double segLen = SegLen(p, 0);
            out_.Add(new[] { p[0][0], p[0][1] });
            for (int k = 1; k < nSeg; k++)
            {
                double target = k * seg;
                // i stops at Count − 2, so i + 1 stays a valid index. walked is the path length
                // before segment i.
                while (i < p.Count - 2 && walked + segLen < target) { walked += segLen; i++; segLen = SegLen(p, i); }
                // A zero-length segment yields its start. The clamp absorbs rounding when target
                // falls just past the last segment.
                var ff = segLen > 0 ? (target - walked) / segLen : 0;
                if (ff < 0) ff = 0; if (ff > 1) ff = 1;
                out_.Add(new[] { p[i][0] + (p[i + 1][0] - p[i][0]) * ff,
                                  p[i][1] + (p[i + 1][1] - p[i][1]) * ff });
            }
            // The end is copied exactly, not interpolated, so the output has nSeg + 1 points and
            // ends on the original endpoint.
            out_.Add(new[] { p[p.Count - 1][0], p[p.Count - 1][1] });
            return out_;
        }

        private static double SegLen(List<double[]> p, int i)
        {
            double dx = p[i + 1][0] - p[i][0], dz = p[i + 1][1] - p[i][1];
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Distance from (x,z) to the polyline; infinity for a
        /// missing or empty path.</summary>
        public static double DistToPath(List<double[]> p, double x, double z)
        {
            double best = double.PositiveInfinity;
            if (p == null) return best;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                double ax = p[i][0], az = p[i][1], bx = p[i + 1][0], bz = p[i + 1][1];
                double dx = bx - ax, dz = bz - az;
                double len2 = dx * dx + dz * dz;
                // This is the projection parameter onto the segment, clamped to its ends. A
                // zero-length segment uses its start point.
                double tt = len2 > 0 ? ((x - ax) * dx + (z - az) * dz) / len2 : 0;
                if (tt < 0) tt = 0; if (tt > 1) tt = 1;
                double cx = ax + dx * tt - x, cz = az + dz * tt - z;
                double dd = Math.Sqrt(cx * cx + cz * cz);
                if (dd < best) best = dd;
            }
            // With a single point the segment loop never runs, so the point distance is taken
            // directly. An empty list stays infinite.
            if (p.Count == 1)
            {
                double cx = p[0][0] - x, cz = p[0][1] - z;
                best = Math.Sqrt(cx * cx + cz * cz);
            }
            return best;
        }

        /// <summary>The environment recipe: terrain, sky and light per time
        /// of day, field, grass, circuit, river and weather.</summary>
        internal static ValeEnv BuildEnv(Seq S, ThemeSpec T)
        {
            var env = new ValeEnv();
            // H is below 1, so the floor is at most length − 1. The Min only bounds the index.
            var shape = T.Shapes[Math.Min(T.Shapes.Length - 1, (int)Math.Floor(S.H(":vshape") * T.Shapes.Length))];
            var round = shape == "round" || shape == "oval";
            // Width lies in 64..80. Depth lies in 50..56 for round and oval pads and 44..56
            // otherwise.
            var wd = 64 + Math.Floor(S.H(":vw") * 17);   // ranges + floor are engine
            var dd = round ? 50 + Math.Floor(S.H(":vd") * 7) : 44 + Math.Floor(S.H(":vd") * 13);
            env.Terrain = new TerrainEnv
            {
                W = wd, D = dd, Cz = -22, Shape = shape,
                CornerR = shape == "rect" ? 0.25 : 0,  // only rects get rounded corners
                Height = 0.6 + S.H(":vh") * 0.6, Roughness = 0.8 + S.H(":vr") * 0.6,
                Ground = T.Grounds[Math.Min(T.Grounds.Length - 1, (int)Math.Floor(S.H(":vg") * T.Grounds.Length))],
                Material = "matte", Edge = "slab",
            };
            // One hue shift in [-12, 12) is shared by all three cycles and the deep field.
            double dh = (S.H(":vnh") - 0.5) * 24;                 // nebula hue shift
            int nebSeed = (int)Math.Floor(S.H(":vns") * 1000);
            // dn is −1, 0 or 1. Added to each look's nebula count, it is floored at 0.
            int dn = (int)Math.Floor(S.H(":vnc") * 3) - 1;
            double starK = 0.85 + S.H(":vsc") * 0.3;
            // Each call builds a new SkyEnv. The looks differ, but they share the same hue shift,
            // nebula seed, count change and star factor.
            Func<ThemeLook, SkyEnv> sk = lk => new SkyEnv
            {
                Top = lk.Top, Mid = lk.Mid, Horiz = lk.Horiz, DomeBright = lk.Dome,
                Pattern = T.Pattern,
                Neb = new NebEnv
                {
                    Count = Math.Max(0, lk.NebCount + dn), Density = lk.NebDensity,
                    Softness = lk.NebSoft,
                    HueA = Hue360(T.NebHueA + dh), HueB = Hue360(T.NebHueB + dh),
                    HueC = Hue360(T.NebHueC + dh), Seed = nebSeed,
                },
                Stars = new StarsEnv
                {
                    Count = JsRound(lk.StarCount * starK), Brightness = lk.StarBright,
                    Size = lk.StarSize, Twinkle = 0,
                },
            };
            Func<ThemeLook, LightEnv> lt = lk => new LightEnv
            {
                KeyColor = lk.Key, KeyI = lk.KeyI, AmbColor = lk.Amb,
                AmbI = lk.AmbI, RimColor = lk.Rim, RimI = lk.RimI,
            };
            env.Cycles["night"] = new CycleLook { Sky = sk(T.Night), Light = lt(T.Night), Glow = T.Night.Glow };
            env.Cycles["golden"] = new CycleLook { Sky = sk(T.Golden), Light = lt(T.Golden), Glow = T.Golden.Glow };
            env.Cycles["day"] = new CycleLook { Sky = sk(T.Day), Light = lt(T.Day), Glow = T.Day.Glow };
            // env.Sky is a separate instance from Cycles["day"].Sky, so City, Atmos and DeepField
            // set below appear only on env.Sky.
            env.Sky = sk(T.Day);
            env.Sky.City = T.City;
            env.Sky.Atmos = new AtmosEnv { Stars = T.AtmosStars, Planets = T.AtmosPlanets, CodeRain = T.AtmosCodeRain };
            env.Sky.DeepField = new DeepFieldEnv
            {
                Density = T.DfDensity, Clustering = T.DfClustering, Brightness = T.DfBrightness,
                Size = T.DfSize, NebCount = T.DfNebCount,
                NebHueA = Hue360(T.DfHueA + dh), NebHueB = Hue360(T.DfHueB + dh),
                NebHueC = Hue360(T.DfHueC + dh), NebBright = T.DfBright,
            };
            // The top-level light and glow repeat the day look, matching the layout's Tod of
            // "day".
            env.Light = lt(T.Day);
            env.Glow = T.Day.Glow;
            env.TodT = 1;
            env.Field = new FieldEnv
            {
                Style = T.FieldStyle,
                CornerR = T.FieldCornerR,
                Height = T.FieldHeight, Color = T.FieldColor, Opacity = T.FieldOpacity,
                Pulse = T.FieldPulse, Grid = T.FieldGrid,
                Pad = new PadEnv { Color = T.Pad, Cap = true },
            };
            // Coverage moves by at most ±0.03 and is clamped. For example, a theme value of 0.99
            // can reach 1 but not beyond.
            env.Grass = new GrassEnv
            {
                // Coverage = clamp(T.GrassCoverage + (:vgc-0.5)*0.06, 0, 1).
                Coverage = Math.Max(0, Math.Min(1, T.GrassCoverage + (S.H(":vgc") - 0.5) * 0.06)), Density = 1,
                BladeH = T.GrassBladeH, BladeW = T.GrassBladeW,
                Variance = T.GrassVariance, Color = T.GrassColor,
            };
            // Circuit density is scaled by a factor in 0.85..1.15.
            env.Circuit = new CircuitEnv
            {
                On = T.CircuitOn, Density = T.CircuitDensity * (0.85 + S.H(":vcd") * 0.3),
                Color = T.CircuitColor, Speed = T.CircuitSpeed, Style = "traces",
            };
            // Width = W0 + :vrw*WR
            env.TextRiver = new TextRiverEnv
            {
                On = T.RiverOn, Color = T.RiverColor,
                Speed = T.RiverSpeed,
                Width = T.RiverW0 + S.H(":vrw") * T.RiverWR,
            };
            env.Weather = new WeatherEnv { Mode = "sim", Wind = T.Wind };
            return env;
        }

        /// <summary>The seed sequence: FNV-1a-32 over the seed, then the
        /// label bytes, then the decimal digits of the index.</summary>
        internal sealed class Seq
        {
            public readonly string Seed;
            private readonly uint _h0;
            /// <summary>
            /// The seed is hashed once. Every draw continues FNV-1a from this state.
            /// </summary>
            public Seq(string seed) { Seed = seed ?? ""; _h0 = ValeMath.Fnv1a(Seed); }
            private static uint Feed(uint h, string s)
            {
                // Each UTF-16 char is XORed in and then multiplied by the FNV prime. Labels join
                // with no separator, so feeding "ab" then "c" equals feeding "abc".
                if (s != null) for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
                return h;
            }
            private static uint FeedInt(uint h, int i)
            {
                // The index is fed as the characters of its decimal digits, with a minus sign
                // first when it is negative.
                if (i < 0) { h ^= 45; h *= 16777619; i = -i; }
                // div becomes the highest power of ten ≤ i: 305 → 100 feeds 3, 0, 5. For 0, div
                // stays 1 and one digit is fed.
                int div = 1; while (i / div >= 10) div *= 10;
                for (; div > 0; div /= 10) { int digit = (i / div) % 10; h ^= (uint)(48 + digit); h *= 16777619; }
                return h;
            }
            /// <summary>
            /// Dividing by 2^32 maps the 32-bit state into [0,1).
            /// </summary>
            public double H(string a) => Feed(_h0, a) / 4294967296.0;
            public double H(string a, int i) => FeedInt(Feed(_h0, a), i) / 4294967296.0;
            public double H(string a, string b, int i) => FeedInt(Feed(Feed(_h0, a), b), i) / 4294967296.0;
            // The Murmur3 fmix32 finalizer over H's state.
            public double M(string a, string b, int i) => Fmix(FeedInt(Feed(Feed(_h0, a), b), i)) / 4294967296.0;
            /// <summary>
            /// M feeds the same key as the three-argument H but mixes the bits afterward, so M and
            /// H over one key give different values.
            /// </summary>
            private static uint Fmix(uint h)
            {
                h ^= h >> 16; h *= 0x85ebca6b;
                h ^= h >> 13; h *= 0xc2b2ae35;
                h ^= h >> 16;
                return h;
            }
        }

        // ─── the fill ────────────────────────────────────────────────────
        private sealed class Filler
        {
            private readonly Seq _s;
            private readonly TerrainEnv _t;
            private readonly ValeWorld _w;
            /// <summary>
            /// _n counts the live footprints in the three parallel arrays.
            /// </summary>
            private int _n;
            /// <summary>
            /// These counters accumulate across every Run, RunCover and RunFront on this instance.
            /// </summary>
            public int Attempts, RejFoot, RejStrip, RejClose;
            public readonly List<Placed> Out = new List<Placed>();
            /// <summary>
            /// The arrays start at 512 entries and double in AddPoint.
            /// </summary>
            private double[] _px = new double[512];
            private double[] _pz = new double[512];
            private double[] _pr = new double[512];
            // Optional landmark freedom test: a rejected attempt still counts.
            public Func<double, double, double, bool> Free;
            public int RejLand;
            public int Passes, CoverPasses;
            /// <summary>
            /// When Cap is reached, Put returns without counting a rejection.
            /// </summary>
            public int Cap = int.MaxValue;
            // Index offset for the cover scatter draws.
            private const int ScatterBase = 1000000;
            public int ScatterPlaced;
            public Filler(Seq s, TerrainEnv t, ValeWorld w) { _s = s; _t = t; _w = w; }
            /// <summary>
            /// River bank samples and placed pieces register the same way, and each one blocks all
            /// later placements.
            /// </summary>
            public void AddPoint(double x, double z, double r)
            {
                if (_n == _px.Length)
                {
                    Array.Resize(ref _px, _n * 2);
                    Array.Resize(ref _pz, _n * 2);
                    Array.Resize(ref _pr, _n * 2);
                }
                _px[_n] = x; _pz[_n] = z; _pr[_n] = r; _n++;
            }

            // Circle overlap against every registered footprint.
            private bool TooClose(double x, double z, double r)
            {
                for (int i = 0; i < _n; i++)
                {
                    var dx = _px[i] - x; var dz = _pz[i] - z;
                    var m = _pr[i] + r;
                    // The strict < lets circles touch. For example, radii 0.5 and 0.5 at distance
                    // 1.0 pass.
                    if (dx * dx + dz * dz < m * m) return true;
                }
                return false;
            }

            public void Run(ThemeSpec T, double D, List<double[]> bank, double halfW, int target, int maxPasses)
            {
                var budget = new int[T.Cats.Length];
                int placedBefore = Out.Count;
                for (int c = 0; c < T.Cats.Length; c++)
                    budget[c] = Math.Max(0, JsRound(T.Cats[c].Base * D));
                // Passes are the outer loop, so every category gets its share in pass 0 before any
                // category starts pass 1.
                for (int pass = 0; pass < maxPasses; pass++)
                    for (int c = 0; c < T.Cats.Length; c++)
                    {
                        var cat = T.Cats[c];
                        int perPass = budget[c];
                        // Passes records the deepest pass entered, even for a category with no
                        // budget.
                        if (Passes < pass + 1) Passes = pass + 1;
                        // Indices continue across passes: with 6 per pass, pass 2 uses 12..17, so
                        // each attempt gets fresh draws.
                        for (int i = pass * perPass; i < (pass + 1) * perPass; i++)
                        {
                            // The target counts only placements made by this call.
                            if (Out.Count - placedBefore >= target) return;
                            // An attempt counts before its outcome. Bank categories use BankPos
                            // when a bank exists; the rest draw uniformly over 98% of the terrain
                            // around x = 0, z = Cz.
                            Attempts++;
                            (double x, double z) = cat.Bank && bank != null && bank.Count >= 2
                                ? BankPos(cat, i, bank, halfW)
                                : ((_s.H(cat.Pos, "X", i) - 0.5) * _t.W * 0.98,
                                   _t.Cz + (_s.H(cat.Pos, "Z", i) - 0.5) * _t.D * 0.98);
                            // The kind is chosen first because its FootR sizes the spacing test in
                            // Put.
                            var k = Pick(cat, i);
                            Put(cat, k, i, x, z);
                        }
                    }
            }

            // ─── cover pass ──────────────────────────────────────────────
            // Each non-once cover category draws Base*D attempts per pass
            // around its centres until the cover target is reached; if the
            // passes run out first, a uniform scatter over the pad continues
            // with the same budget, indexed from ScatterBase.
            public void RunCover(ThemeSpec T, double D, int target, int maxPasses)
            {
                var cats = T.Cover;
                int placedBefore = Out.Count;
                // Centres are computed once per category, against the footprints present at this
                // moment, and reused by every pass.
                var cx = new double[cats.Length][]; var cz = new double[cats.Length][];
                var sp = new double[cats.Length][]; var dom = new FillKind[cats.Length][];
                for (int c = 0; c < cats.Length; c++) Centres(cats[c], out cx[c], out cz[c], out sp[c], out dom[c]);
                var perPassOf = new int[cats.Length];
                for (int ci = 0; ci < cats.Length; ci++)
                    perPassOf[ci] = cats[ci].Once ? 0 : Math.Max(0, JsRound(cats[ci].Base * D));
                for (int pass = 0; pass < maxPasses; pass++)
                {
                    for (int ci = 0; ci < cats.Length; ci++)
                    {
                        int perPass = perPassOf[ci];
                        if (perPass == 0) continue;          // CoverOnce, drawn by RunFront
                        if (CoverPasses < pass + 1) CoverPasses = pass + 1;
                        for (int i = pass * perPass; i < (pass + 1) * perPass; i++)
                        {
                            // The target counts only this call's placements.
                            if (Out.Count - placedBefore >= target) return;
                            Attempts++;
                            CoverAttempt(cats[ci], i, cx[ci], cz[ci], sp[ci], dom[ci]);
                        }
                    }
                }
                // The scatter is reached only when the centred passes ran out before the target.
                // It uses the same per-pass budget and pass limit.
                for (int pass = 0; pass < maxPasses; pass++)
                {
                    for (int ci = 0; ci < cats.Length; ci++)
                    {
                        int perPass = perPassOf[ci];
                        if (perPass == 0) continue;
                        for (int i = 0; i < perPass; i++)
                        {
                            if (Out.Count - placedBefore >= target) return;
                            // For example, pass 1 with 6 per pass and i = 2 gives idx 1000008.
                            int idx = ScatterBase + pass * perPass + i;
                            Attempts++;
                            double x = (_s.M(cats[ci].Pos, "sx", idx) - 0.5) * _t.W * 0.98;
                            double z = _t.Cz + (_s.M(cats[ci].Pos, "sz", idx) - 0.5) * _t.D * 0.98;
                            int before = Out.Count;
                            Put(cats[ci], Pick(cats[ci], idx), idx, x, z);
                            // ScatterPlaced counts only attempts that actually added a piece.
                            if (Out.Count > before) ScatterPlaced++;
                        }
                    }
                }
            }

            // The CoverOnce landmarks: each draws Base attempts around its
            // own centres, before any fill.
            public void RunFront(ThemeSpec T)
            {
                // T.Cover must be non-null here; Generate calls this only in that case.
                var cats = T.Cover;
                for (int ci = 0; ci < cats.Length; ci++)
                    if (cats[ci].Once)
                    {
                        Centres(cats[ci], out var fcx, out var fcz, out var fsp, out var fdom);
                        // Base is compared as a double, so Base 2.5 gives 3 attempts. No target
                        // applies, but Cap still does through Put.
                        for (int i = 0; i < cats[ci].Base; i++)
                        { Attempts++; CoverAttempt(cats[ci], i, fcx, fcz, fsp, fdom); }
                    }
            }

            // Chapter centres of a cover category, each with its spread and
            // its dominant kind.
            private void Centres(FillCat cat, out double[] cx, out double[] cz, out double[] sp, out FillKind[] dom)
            {
                // At least one centre exists even when Centres ≤ 0.
                int nc = Math.Max(1, cat.Centres);
                cx = new double[nc]; cz = new double[nc]; sp = new double[nc]; dom = new FillKind[nc];
                for (int c = 0; c < nc; c++)
                {
                    double x = 0, z = _w.Cz; bool ok = false;
                    // Index c·32 + tries gives each try of each centre its own draws.
                    for (int tries = 0; tries < 32 && !ok; tries++)
                    {
                        if (cat.Front)
                        {
                            // Near the front edge, 2.6..8.0 to either side of
                            // the centre line and 3..11 back from the edge.
                            double fx = _s.M(cat.Pos, "fx", c * 32 + tries);
                            // The side comes from fx < 0.5, and the distance is 2.6..8.0. For
                            // example, fx 0.75 gives +5.3, and fx 0.1 gives −6.92.
                            x = (fx < 0.5 ? -1 : 1) * (2.6 + Math.Abs(fx - 0.5) * 2 * 5.4);
                            // z is measured back from the front edge less FootInset, by 3 plus up
                            // to 8 more.
                            z = _w.Cz + _w.D / 2 - FootInset - 3 - _s.M(cat.Pos, "fz", c * 32 + tries) * 8;
                        }
                        else
                        {
                            x = (_s.M(cat.Pos, "cx", c * 32 + tries) - 0.5) * _w.W * 0.92;
                            z = _w.Cz + (_s.M(cat.Pos, "cz", c * 32 + tries) - 0.5) * _w.D * 0.92;
                        }
                        // A try is accepted inside the pad with inset 2, outside the box |x| <
                        // 2.5, z > −3.8, and clear of footprints at radius 1 for front centres or
                        // 0.3 otherwise.
                        if (ValeMath.InFoot(_t, _w, x, z, 2)
                            && !(Math.Abs(x) < 2.5 && z > -3.8)
                            && !TooClose(x, z, cat.Front ? 1 : 0.3)) ok = true;
                    }
                    if (!ok && cat.Front)
                    {
                        // The front fallback alternates x = ±3.2 by centre index. z steps back 0.5
                        // at a time until it is inside or reaches Cz, and the centre is then
                        // accepted without a spacing check.
                        x = c % 2 == 0 ? 3.2 : -3.2;
                        for (z = _w.Cz + _w.D / 2 - FootInset - 3;
                             z > _w.Cz && !ValeMath.InFoot(_t, _w, x, z, 2); z -= 0.5) { }
                        ok = true;
                    }
                    // A non-front centre that found no spot sits at the pad centre.
                    if (!ok) { x = 0; z = _w.Cz; }
                    cx[c] = x; cz[c] = z;
                    // The spread is the category's Spread times a factor in 0.6..1.4.
                    sp[c] = cat.Spread * (0.6 + 0.8 * _s.M(cat.Pos, "cs", c));
                    // The dominant kind uses the same cumulative Upto thresholds as Pick, but
                    // draws through M.
                    double dr = _s.M(cat.Pos, "ck", c);
                    var cd = cat.Kinds[cat.Kinds.Length - 1];
                    for (int k = 0; k < cat.Kinds.Length - 1; k++)
                        if (dr < cat.Kinds[k].Upto) { cd = cat.Kinds[k]; break; }
                    dom[c] = cd;
                }
            }

            // Same (seed,label,i) draw indexing; anchored to the chapter centres.
            private void CoverAttempt(FillCat cat, int i, double[] cx, double[] cz, double[] sp, FillKind[] dom)
            {
                int nc = cx.Length;
                // A centre is picked uniformly; the clamp guards the top index.
                int c = (int)Math.Floor(_s.M(cat.Pos, "c", i) * nc); if (c >= nc) c = nc - 1;
                double spread = sp[c];
                // Three draws minus 1.5 lie in [−1.5, 1.5) and cluster near 0. Times 0.8·spread,
                // that reaches at most ±1.2·spread, for example ±4.8 for spread 4.
                double dx = (_s.M(cat.Pos, "x1", i) + _s.M(cat.Pos, "x2", i) + _s.M(cat.Pos, "x3", i) - FootInset) * 0.8 * spread;
                double dz = (_s.M(cat.Pos, "z1", i) + _s.M(cat.Pos, "z2", i) + _s.M(cat.Pos, "z3", i) - FootInset) * 0.8 * spread;
                // With probability Coherence the piece takes its centre's dominant kind, and
                // otherwise an ordinary pick.
                var k = _s.M(cat.Pos, "k", i) < cat.Coherence ? dom[c] : Pick(cat, i);
                Put(cat, k, i, cx[c] + dx, cz[c] + dz);
            }

            private FillKind Pick(FillCat cat, int i)
            {
                // A single kind or no KTag gives the first kind without a draw.
                if (cat.Kinds.Length == 1 || cat.KTag == null) return cat.Kinds[0];
                double r = _s.H(cat.KTag, i);
                // Upto values are cumulative thresholds and the last kind catches the rest. For
                // example, thresholds 0.6 and 0.9 with r = 0.7 give the second kind.
                for (int k = 0; k < cat.Kinds.Length - 1; k++)
                    if (r < cat.Kinds[k].Upto) return cat.Kinds[k];
                return cat.Kinds[cat.Kinds.Length - 1];
            }

            private double Ev(Draw d, string tag, FillCat cat, int i, double dflt)
            {
                switch (d.Mode)
                {
                    case 1: return d.A; // Const
                    case 2: return d.A + _s.H(tag, i) * d.B; // Range
                    // Spread mode gives [−A/2, A/2). Modes 0 or unknown return dflt.
                    case 3: return (_s.H(tag, i) - 0.5) * d.A; // Spread
                    case 4: return 0.82 + _s.H(cat.TV, "V", i) * 0.42; // Bright
                    default: return dflt;
                }
            }

            /// <summary>
            /// This differs from Ev in three ways: mode 0 gives 1, range mode draws from the TV/"V"
            /// label, and every mode other than 0, 1, 2 and 4 is treated as a spread.
            /// </summary>
            private double EvBright(Draw d, FillCat cat, int i)
            {
                switch (d.Mode)
                {
                    case 0: return 1;
                    case 1: return d.A;
                    case 2: return d.A + _s.H(cat.TV, "V", i) * d.B;
                    case 4: return 0.82 + _s.H(cat.TV, "V", i) * 0.42;
                    default: return (_s.H(cat.TV, "V", i) - 0.5) * d.A;
                }
            }

            private void Put(FillCat cat, FillKind k, int i, double x, double z)
            {
                if (Out.Count >= Cap) return;
                // Checks run cheap-first, and a rejected attempt bumps only its first failing
                // counter. Free is consulted only for points that pass all the others.
                if (!ValeMath.InFoot(_t, _w, x, z, FootInset)) { RejFoot++; return; }
                // No placement on the entry strip in front of the door.
                if (Math.Abs(x) < StripX && z > StripZ)
                { RejStrip++; return; }
                if (TooClose(x, z, k.FootR)) { RejClose++; return; }
                if (Free != null && !Free(x, z, k.FootR)) { RejLand++; return; }
                // Every draw here is keyed by the category's tags and the attempt index i, so the
                // same index reproduces the same piece.
                double sc = Ev(k.S, cat.TS, cat, i, 1);
                double hb = Ev(k.H, cat.TH, cat, i, 1);
                double wd = Ev(k.W, cat.TW, cat, i, 1);
                double tx = Ev(k.Tx, cat.TX, cat, i, 0);
                double tz = Ev(k.Tz, cat.TZ, cat, i, 0);
                // Rotation is a draw in [0, 360).
                double ry = _s.H(cat.TR, "R", i) * 360;
                // A zero height or width becomes 1. Hue mode 0 gives 0.33, and the hue is wrapped
                // into [0,1).
                var kd = new Placed
                {
                    K = k.K, X = x, Z = z, S = sc,
                    H = hb != 0 ? hb : 1, W = wd != 0 ? wd : 1,
                    Ry = ry, Tx = tx, Tz = tz,
                    Hue = Wrap01(k.Hue.Mode == 0 ? 0.33 : Ev(k.Hue, cat.THue, cat, i, 0.33)),
                    Sat = Ev(k.Sat, cat.TSat, cat, i, 0),
                    Bright = EvBright(k.Br, cat, i),
                };
                Out.Add(kd);
                // The footprint is registered at once, so every later attempt in any pass or
                // category must clear it.
                AddPoint(x, z, k.FootR);
            }

            private (double x, double z) BankPos(FillCat cat, int i, List<double[]> S, double halfW)
            {
                int n = S.Count;
                // A sample is picked uniformly; the clamp guards the last index.
                int si = (int)Math.Floor(_s.H(cat.Pos, "B", i) * n);
                if (si >= n) si = n - 1;
                // The tangent uses the neighbours on both sides, and is one-sided at the path's
                // ends.
                int a = Math.Max(0, si - 1), b = Math.Min(n - 1, si + 1);
                double tx = S[b][0] - S[a][0], tz = S[b][1] - S[a][1];
                double len = Math.Sqrt(tx * tx + tz * tz);
                // Coincident neighbours fall back to the x axis, so the normal stays defined.
                if (len < 1e-9) { tx = 1; tz = 0; len = 1; }
                // This is the unit normal to the tangent; side then picks which bank.
                double nx = -tz / len, nz = tx / len;
                double side = _s.H(cat.Pos, "S", i) < 0.5 ? -1 : 1;
                // The offset from the centre line runs from halfW + RiverClear + 0.55 up to 2.6
                // beyond that.
                double off = halfW + RiverClear + 0.55 + _s.H(cat.Pos, "O", i) * 2.6;
                return (S[si][0] + side * nx * off, S[si][1] + side * nz * off);
            }
        }
    }
}
