/* Is this LAYOUT worth drawing before you draw it? Nothing here writes
   a file: the check only reports. */

using System;
using System.Collections.Generic;
using System.Globalization;

namespace Buddies.Habitat.Kit {
    /// <summary>
    /// Grades a layout into a SceneReport of pass, warn and fail lines in a fixed order: piece
    /// count, the layout reader's limits, kinds, the walkable grid, the walk strip, triangles, the
    /// text river and the terrain. A frontier account is added only when the ground has relief. A
    /// failed step adds its line and the remaining steps still run, except when the layout is null.
    /// </summary>
    public static class SceneCheck {
        /// <summary>
        /// A walkable share of the 64 x 64 grid below this makes the "open" line fail.
        /// </summary>
        public const double OpenFloor = 0.7;       // open share of the pad
        /// <summary>
        /// Only warns: a layout whose open cells are split into regions can still pass the open
        /// check.
        /// </summary>
        public const double ConnectedFloor = 0.95;
        /// <summary>
        /// Appears only in the triangle message; neither threshold is computed from it.
        /// </summary>
        public const int TrisGrand = 31475;
        public const int TrisShipped = 97908;
        /// <summary>
        /// TrisWarn and TrisFail scale TrisShipped, giving a warning above 97908 triangles and a
        /// failure above 146862 (97908 x 1.5).
        /// </summary>
        public const double TrisWarn = 1.0;
        public const double TrisFail = 1.5;
        /// <summary>
        /// Terrain narrower than SmallW warns. The depth test uses the literal 32.0, which equals
        /// SmallD.
        /// </summary>
        public const double SmallW = 44, SmallD = 32;
        /// <summary>
        /// Cells per side of the walk grid, 4096 cells in all. Cell (row i, column j) sits at index
        /// i * GridN + j.
        /// </summary>
        public const int GridN = 64;
        /// <summary>
        /// Target edge of a relief sub-cell. Each relief cell is cut into ceil(cell size / 1.3)
        /// parts per side.
        /// </summary>
        public const double RELIEF_CELL_U = 1.3;
        /// <summary>
        /// Flora positions are binned into square world tiles this many units wide, so the report
        /// can count the tiles flora occupies.
        /// </summary>
        public const double FLORA_TILE_U = 32.0;
        /// <summary>
        /// Above this total the frontier line warns. It never fails.
        /// </summary>
        public const int FrontierWarn = 195816;

        /// <summary>
        /// Any exception inside RunInto becomes one Fail line named "fault" at the end of the
        /// report. Lines added before the fault stay, and the caller always gets a report back.
        /// </summary>
        public static SceneReport Run(ValeLayout L, ValeKits K) {
            SceneReport R = new SceneReport();
            try { RunInto(R, L, K); }
            catch (Exception e) {
                R.Add(CheckLevel.Fail, "fault",
                     "the check itself faulted (" + e.GetType().Name +
                     ") -- the layout is not sound");
            }
            return R;
        }

        static string N(double v) { return KitJson.NumText(v); }
        /// <summary>
        /// Rounds to one decimal of a percent. For 0.12345: 123.45 rounds to 123, then 123 / 10 =
        /// 12.3, giving "12.3 %". For 0.7 the result is "70.0 %".
        /// </summary>
        static string Pct(double f) {
            return (Math.Round(f * 1000.0) / 10.0).ToString("0.0",
                CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>
        /// A null layout gives a single Fail and returns, since every later step reads L. A null
        /// kit set is allowed: the kinds check becomes a warning and the triangle step is skipped.
        /// </summary>
        static void RunInto(SceneReport R, ValeLayout L, ValeKits K) {
            if (L == null) { R.Add(CheckLevel.Fail, "layout", "no layout"); return; }
            // Counts every list entry, null entries included. Above 4000 the check fails.
            R.Placed = L.Placed.Count;
            R.Add(R.Placed > 4000 ? CheckLevel.Fail : CheckLevel.Pass, "placed",
                  R.Placed + " placed pieces (the limit is " + 4000 + ")");

            /* 0 -- the layout reader's own limits */
            string why;
            // Failing the reader's limits adds a Fail, but the remaining checks still run.
            if (ValeLayoutJson.IsLegal(L, out why))
                R.Add(CheckLevel.Pass, "legal", "every field inside the layout reader's limits");
            else R.Add(CheckLevel.Fail, "legal", "outside the layout reader's limits: " + why);

            /* 1 -- every kind a kit piece (an unknown kind draws nothing
               and never blocks: say what is invisible) */
            SortedDictionary<string, int> kinds = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Tallies pieces per kind and skips null pieces and null kinds. The ordinal sorted map
            // keeps the kind lists in a stable order. For example, three "rock" and one "tree"
            // give {rock:3, tree:1} and Kinds = 2.
            foreach (Placed p in L.Placed)
                if (p != null && p.K != null)
                    kinds[p.K] = kinds.TryGetValue(p.K, out int c) ? c + 1 : 1;
            R.Kinds = kinds.Count;
            if (K == null)
                R.Add(CheckLevel.Warn, "kits", "no kits loaded: the grid sees no obstacle and no triangle is counted");
            else {
                List<string> missing = new List<string>(), glowOnly = new List<string>();
                foreach (string kind in kinds.Keys) {
                    // A kind passes if either the vale kit or the extra kit holds it. A kind that
                    // has only a "<kind>_glow" piece still passes but is listed as glow only. A
                    // kind with neither is listed as missing, which warns.
                    if (K.Scenery(kind) == null) {
                        if (K.Scenery(kind + "_glow") == null) missing.Add(kind);
                        else glowOnly.Add(kind);
                    }
                }
                if (missing.Count > 0) R.Add(CheckLevel.Warn, "kinds",
                    R.Kinds + " kinds; no kit piece for " + Join(missing) +
                    " (they draw nothing and never block)");
                else R.Add(CheckLevel.Pass, "kinds", R.Kinds + " kinds, every one a kit piece" +
                    (glowOnly.Count > 0 ? " (glow only: " + Join(glowOnly) + ")" : ""));
            }

            /* 2 -- the grid: walkable share, and is it one region */
            byte[] grid = ValeGridBuilder.Build(L, K, GridN);
            // In the grid, cell value 1 marks a blocked cell and 2 marks a cell off the pad. The
            // stats give the open and connected fractions used below.
            ValeGridStats st = ValeGridBuilder.Stats(grid);
            R.OpenShare = st.OpenFraction;
            R.Add(st.OpenFraction < OpenFloor ? CheckLevel.Fail : CheckLevel.Pass, "open",
                  "walkable " + Pct(st.OpenFraction) + " of the pad (" + st.Open +
                  " open, " + st.Blocked + " blocked cells; the floor is " + Pct(OpenFloor) + ")");
            R.Add(st.ConnectedFraction < ConnectedFloor ? CheckLevel.Warn : CheckLevel.Pass, "connected",
                  Pct(st.ConnectedFraction) + " of the open cells in one region (warn under " + Pct(ConnectedFloor) + ")");

            /* the walk strip: x = 0 from z = -3 down to the front */
            ValeWorld w = ValeMath.WorldOf(L);
            // With GridN = 64, j = 31. Columns 31 and 32 straddle the grid centre and are checked
            // together as the strip at x = 0.
            int j = GridN / 2 - 1;
            int touched = 0, touchBlocked = 0;
            for (int i = 0; i < GridN; i++) {
                // Only the z of the cell centre is used. Rows whose centre lies at or behind z =
                // -3 are left out of the strip.
                ValeGridBuilder.Centre(w, GridN, j, i, out double cx, out double cz);
                if (cz <= -3.0) continue;
                // Both strip columns are tested in each row. Off-pad cells do not count toward the
                // touched total.
                for (int jj = j; jj <= j + 1; jj++) {
                    byte g = grid[i * GridN + jj];
                    if (g == 2) continue;          // off the pad
                    touched++;
                    if (g == 1) touchBlocked++;    // blocked
                }
            }
            // No touched cell means the pad misses the strip, which warns. Any blocked cell also
            // warns and reports its count. Otherwise the strip passes.
            if (touched == 0) R.Add(CheckLevel.Warn, "strip",
                "the pad does not reach the walk strip (x = 0, z > " + N(-3.0) + ")");
            else if (touchBlocked > 0) R.Add(CheckLevel.Warn, "strip",
                "the walk strip (x = 0, z > " + N(-3.0) + ") has " + touchBlocked + " of " + touched + " cells blocked");
            else R.Add(CheckLevel.Pass, "strip", "the walk strip is open (" + touched +
                " cells, x = 0 from z " + N(-3.0) + " to the front)");

            /* 3 -- the placed pieces' triangles, each piece and its glow */
            if (K != null) {
                // Summed as a long so that many heavy pieces cannot overflow an int. Each piece
                // adds its own mesh and its glow mesh when present. A kind with no kit piece adds
                // nothing.
                long held = 0;
                foreach (Placed p in L.Placed) {
                    if (p == null || p.K == null) continue;
                    KitMeshData piece = K.Scenery(p.K);
                    KitMeshData pg = K.Scenery(p.K + "_glow");
                    if (piece != null) held += piece.TriCount;
                    if (pg != null) held += pg.TriCount;
                }
                // The report field is clamped to int.MaxValue, while the verdict and the message
                // use the full long sum.
                R.Tris = (int)Math.Min((long)int.MaxValue, held);
                // With these constants warnAt = 97908 and failAt = 146862. A sum of 120000 warns;
                // a sum of 150000 fails.
                double warnAt = TrisShipped * TrisWarn, failAt = TrisShipped * TrisFail;
                R.Add(held > failAt ? CheckLevel.Fail : (held > warnAt ? CheckLevel.Warn : CheckLevel.Pass),
                      "tris", held + " triangles (the heaviest vale the game ships draws " +
                      TrisShipped + ", the grand vale " + TrisGrand + "; warn over " + (long)warnAt +
                      ", fail over " + (long)failAt + ")");
            }

            /* 4 -- the text river's crossing of the walk strip: noted only */
            ValeEnv env = L.Env;
            // No river is reported when the river is missing, off, has no path, or has fewer than
            // two points.
            if (env == null || env.TextRiver == null || !env.TextRiver.On || env.TextRiver.Path == null || env.TextRiver.Path.Count < 2) {
                R.Add(CheckLevel.Pass, "river", "no text river");
            } else {
                // A sample counts as near when |x| < 1.7 + half the width and z > -3 - half the
                // width. With the default width 1.6 this is |x| < 2.5 and z > -3.8. Both outcomes
                // are Pass.
                double half = env.TextRiver.Width / 2.0;
                int near = 0;
                List<double[]> samples = ValeGen.RiverSamples(env.TextRiver.Path);
                foreach (double[] q in samples)
                    if (Math.Abs(q[0]) < 1.7 + half && q[1] > -3.0 - half) near++;
                if (near > 0)
                    R.Add(CheckLevel.Pass, "river", "the text river crosses the walk strip (" + near + " of " +
                          samples.Count + " samples -- as the generator runs every river: noted, not a fault)");
                else
                    R.Add(CheckLevel.Pass, "river", "the text river is clear of the walk strip");
            }

            /* 5 -- the terrain floor */
            ValeEnv e2 = env;
            // With no environment or no terrain, the line names the default 124 x 72 size and
            // passes.
            if (e2 == null || e2.Terrain == null)
                R.Add(CheckLevel.Pass, "terrain", "the no-env path (124 x 72)");
            else if (e2.Terrain.W < SmallW || e2.Terrain.D < 32.0)
                R.Add(CheckLevel.Warn, "terrain", "the terrain " + N(e2.Terrain.W) + " x " + N(e2.Terrain.D) +
                      " is smaller than the small vale's " + N(SmallW) + " x " + N(32.0));
            else R.Add(CheckLevel.Pass, "terrain", "terrain " + N(e2.Terrain.W) + " x " + N(e2.Terrain.D) +
                      " (" + e2.Terrain.Shape + ")");

            /* 6 -- the frontier ground's own triangle account */
            if (L.Ground != null && L.Ground.Relief != null)
                Frontier(R, L, L.Ground, w);
        }

        /* The relief mesh, the frontier giants, the flora and the placed
           pieces, summed against the provisional budget. */
        static void Frontier(SceneReport R, ValeLayout L, ValeGround G, ValeWorld W) {
            // Span / 64 gives the size of one relief cell. For a span of 128: rel = 2.0, per =
            // ceil(2 / 1.3) = 2, and relTris = 2 x 2 x 2 x 64 x 64 = 32768.
            double span = W.Span;
            double rel = span / (ValeGround.ReliefN - 1);
            int per = (int)Math.Ceiling(rel / RELIEF_CELL_U);
            // A zero span gives per = 0, so it is raised to 1 and keeps the relief count from
            // dropping to zero.
            if (per < 1) per = 1;
            long relTris = 2L * per * per * (ValeGround.ReliefN - 1) * (ValeGround.ReliefN - 1);
            long frontTris = 0;
            int frontiers = 0, oldKind = 0, bareFrontier = 0;
            foreach (double[] gi in G.Giants) {
                // Rows need at least eight cells, because GVAR is index 7. Kinds below 15 are only
                // counted as old. A kind with no frontier frame is counted as bare, and neither
                // adds triangles.
                if (gi == null || gi.Length < 8) continue;
                int kind = (int)gi[0];
                if (kind < 15) { oldKind++; continue; }
                FrontierGiant g = FrontierFrames.Giant(kind, GroundGiant.Shape((int)gi[ValeGround.GVAR]));
                if (g == null) { bareFrontier++; continue; }
                frontiers++;
                frontTris += g.LitTris + g.GlowTris;
            }
            /* flora, and the world tiles it falls on */
            long floraTris = 0;
            int floras = 0;
            HashSet<long> tiles = new HashSet<long>();
            foreach (double[] f in G.Flora) {
                // Rows need at least six cells, because FVAR is index 5.
                if (f == null || f.Length < 6) continue;
                FrontierFlora fl = FrontierFrames.Flora((int)f[0], GroundGiant.Shape((int)f[ValeGround.FVAR]));
                if (fl == null) continue;
                floras++;
                floraTris += fl.LitTris + fl.GlowTris;
                // Shifts x by half the world width and z by the world centre and half its depth,
                // then floors. For W = 124 and x = 0: 62 / 32 = 1.94, so tx = 1.
                long tx = (long)Math.Floor((f[1] + W.W / 2.0) / FLORA_TILE_U);
                long tz = (long)Math.Floor((f[2] - W.Cz + W.D / 2.0) / FLORA_TILE_U);
                // Packs both tile indices into one long key, so the set counts distinct tiles.
                tiles.Add((tx << 20) ^ tz);
            }
            // R.Tris is the placed-piece total from step 3, already clamped there.
            long all = relTris + frontTris + floraTris + R.Tris;
            R.Add(all > FrontierWarn ? CheckLevel.Warn : CheckLevel.Pass, "frontier",
                all + " triangles in all (PROVISIONAL budget: warn over " + FrontierWarn +
                " -- the phone sets the real one): the relief mesh " + relTris +
                " (64 x 64 cells of " + N(Math.Round(rel * 100) / 100) + " u, cut " + per + " x " + per +
                "), " + frontiers + " frontier giants " + frontTris +
                (bareFrontier > 0 ? " (+ " + bareFrontier + " with no frame)" : "") +
                ", " + floras + " flora " + floraTris + " in " + tiles.Count +
                " tiles of " + N(FLORA_TILE_U) + " u, the placed pieces " + R.Tris +
                "; " + oldKind + " giants of the old kinds (the craft kit's, not weighed here)");
        }

        /// <summary>
        /// Lists at most eight names and then the remainder. Eleven names print the first eight
        /// followed by " +3".
        /// </summary>
        static string Join(List<string> l) {
            return l.Count <= 8 ? string.Join(", ", l.ToArray())
                                : string.Join(", ", l.GetRange(0, 8).ToArray()) + " +" + (l.Count - 8);
        }
    }
}
