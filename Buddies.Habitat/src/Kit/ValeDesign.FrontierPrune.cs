/*
 * Prunes giant features whose footprints cut walkable foot cells off from a central hub, and
 * places hanging ledges below steep walls. End stores the finished relief and surface on G, runs
 * Prune, then calls C.LandEnd. Prune turns the relief into 64×64 cells and marks each one as
 * protected (inside the foot) or wade (too steep or under water). It then repeats a
 * footprint-and-flood pass until a pass removes nothing, for at most six passes, before rebuilding
 * G.Giants. Hang finds flat-to-steep edges and draws placements with R.U keyed by its tag. The
 * counters Pruned and Filled add up results across calls.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    public static partial class ValeDesign
    {
        internal sealed partial class Frontier
        {
            public sealed class Item
            {
                public int N; public ReliefMask Mask;
                public Action<double, double, double, int> Fn; public Func<double, int, double> RadOf;
                public double Rad; public double Slope = 0.7; public double ZMin = -1e9, ZMax = 1e9;
                public double S0 = 0.8, S1 = 1.2; public double Clump; public int Salt; public int Where;
            }

            // Removes giants whose feet cut dry cells inside the foot off from the walkable hub at its centre.
            private void Prune()
            {
                // reachU shortens REACH_U by half a cell diagonal (0.70711·cellU), the farthest a
                // cell centre lies from its corners. r is that length in whole cells and bounds
                // the search for reached cells below. For example, span 128 gives cellU 2, which
                // trims about 1.41.
                double span = R.Span, cellU = span / 64.0;
                double reachU = REACH_U - cellU * 0.70711;
                int r = (int)Math.Ceiling(reachU / cellU);
                // Holds the 65×65 corner heights (4225 entries), sampled at R.X/R.Z with the Z
                // offset Cz added to reach world space.
                var grid = new double[65 * 65];
                for (int q = 0; q < 4225; q++)
                    grid[q] = ValeLand.Height(G, R.X[q], R.Z[q] + Cz);
                // Each cell height is the mean of its four corners: a, a+1 to the right, a+65
                // below and a+66 diagonally.
                var band5 = new double[4096];
                for (int v = 0; v < 64; v++) for (int u = 0; u < 64; u++)
                {
                    int a = v * 65 + u;
                    band5[v * 64 + u] = (grid[a] + grid[a + 1] + grid[a + 65] + grid[a + 66]) * 0.25;
                }
                var wade = new bool[4096];
                var protect = new bool[4096];
                var m = ValeLand.Levels.Of(G);
                for (int i = 0; i < 4096; i++)
                {
                    int u = i % 64, v = i / 64;
                    double cx = R.CX[i], cz = R.CZ[i] + Cz;
                    // A cell is protected when its centre lies inside the foot described by C.T
                    // and C.W, with margin 1.5.
                    protect[i] =
                        ValeMath.InFoot(C.T, C.W, cx, cz, 1.5);
                    bool own = false;
                    // A cell is wade when it stands above any of its eight neighbours with slope ≥
                    // 1.2. Diagonal neighbours are cellU·√2 away. For example, with cellU 2, an
                    // orthogonal neighbour 2.5 lower gives 1.25. The !wade[i] test in the outer
                    // condition ends both loops after the inner break.
                    for (int dv = -1; dv <= 1 && !wade[i]; dv++)
                        for (int du = -1; du <= 1; du++)
                        {
                            if (du == 0 && dv == 0) continue;
                            int uu = u + du;
                            int vv = v + dv;
                            if (uu < 0 || vv < 0 || uu >= 64 || vv >= 64) continue;
                            int b = vv * 64 + uu;
                            double dist = du != 0 && dv != 0 ? cellU * 1.41421356 : cellU;
                            double slope = (band5[i] - band5[b]) / dist;
                            if (slope >= 1.2) { wade[i] = true; break; }
                        }
                    if (wade[i]) continue;
                    // Only the first basin whose ellipse holds the cell decides. The ellipse has
                    // its centre at bas[0],bas[1] and radii bas[2],bas[3]. The cell wades when the
                    // usual level is above it and the basin is liquid, or when bas[4] and the drop
                    // both reach WADE_U. A cell inside any basin skips the channel test, even when
                    // it stays dry.
                    for (int b = 0; b < G.Basins.Count; b++)
                    {
                        double[] bas = G.Basins[b];
                        double dx = (cx - bas[0]) / bas[2], dz = (cz - bas[1]) / bas[3];
                        if (dx * dx + dz * dz < 1) { own = true; double drop = m.Usual[b] - band5[i]; if (drop > 0 && (ValeGround.BasinLiq(bas) == 1 || (bas[4] > WADE_U && drop >= WADE_U))) wade[i] = true; break; }
                    }
                    if (own) continue;
                    // Only the first channel whose half width covers the cell counts, and channels
                    // with fewer than four points are ignored. Its water level is the ground
                    // height at the nearest centreline point plus 55% of the channel depth.
                    for (int e = 0; e < G.Channels.Count; e++)
                    {
                        GroundChannel ch = G.Channels[e];
                        if (ch == null || ch.Pts == null || ch.Pts.Length < 4) continue;
                        double half = ch.W * 0.5;
                        if (ValeLand.Dist2ToPoly(ch.Pts, cx, cz) >= half * half) continue;
                        ValeLand.NearestOnPoly(ch.Pts, cx, cz, out double nx, out double nz);
                        double drop = ValeLand.Height(G, nx, nz) + ch.Depth * 0.55 - band5[i];
                        if (drop > 0 && (ch.Liq == 1 || drop >= WADE_U)) wade[i] = true;
                        break;
                    }
                }
                // Both arrays are indexed like G.Giants. Only giants listed in _fillG may be
                // pruned, and indices past the list end are ignored.
                var pruned = new bool[G.Giants.Count];
                var coverCell = new bool[G.Giants.Count];
                foreach (int gi in _fillG)
                    if (gi < coverCell.Length) coverCell[gi] = true;
                var foot = new List<double[]>();
                var hit = new bool[4096];
                var reach = new bool[4096];
                var bfs = new int[4096];
                // Removing giants can open paths and move the hub, so footprints, hub and flood
                // are all rebuilt each pass.
                for (int guard = 0; guard < 6; guard++)
                {
                    foot.Clear();
                    // Giants with positive g[3] and zero g[6] count, with radius g[3]+1. Each
                    // gives one disc at g[1],g[2], or two discs g[9] apart along direction g[8].
                    // Slot 3 of each entry keeps the giant index.
                    for (int gi = 0; gi < G.Giants.Count; gi++)
                    {
                        double[] g = G.Giants[gi];
                        int shape = (int)g[0];
                        if (pruned[gi] || !(g[3] > 0) || g[6] != 0) continue;
                        double fr = g[3] + 1;
                        if (GroundGiant.OneDisc(shape)) foot.Add(new double[] { g[1], g[2], fr, gi });
                        else if (GroundGiant.TwoFeet(shape)) { ValeLand.RotDir(g[8], out double ddx, out double ddz); double half = g[9] * 0.5; foot.Add(new double[] { g[1] + ddx * half, g[2] + ddz * half, fr, gi }); foot.Add(new double[] { g[1] - ddx * half, g[2] - ddz * half, fr, gi }); }
                    }
                    for (int i = 0; i < 4096; i++) { hit[i] = false; reach[i] = false; }
                    foreach (double[] d in foot)
                    {
                        // Maps the disc centre to a cell: (x/span + 0.5)·64, so with span 128, x =
                        // 0 lands in column 32. err pads the scan box by the radius in cells plus
                        // one.
                        int du0 = (int)Math.Floor((d[0] / span + 0.5) * 64), dv0 = (int)Math.Floor(((d[1] - Cz) / span + 0.5) * 64), err = (int)Math.Ceiling(d[2] / cellU) + 1;
                        for (int v = Math.Max(0, dv0 - err); v <= Math.Min(63, dv0 + err); v++)
                            for (int u = Math.Max(0, du0 - err); u <= Math.Min(63, du0 + err); u++)
                            {
                                int i = v * 64 + u;
                                double dx = R.CX[i] - d[0], dz = R.CZ[i] + Cz - d[1];
                                if (dx * dx + dz * dz < d[2] * d[2]) hit[i] = true;
                            }
                    }
                    // The hub is cell (32,32), index 2080, when it is usable. Otherwise rings at
                    // Chebyshev distance 1 to 6 are scanned, and the first free cell in row order
                    // on the nearest ring is taken.
                    int mid = 32 * 64 + 32;
                    if (!protect[mid] || wade[mid] || hit[mid])
                    {
                        int mu = mid % 64, mv = mid / 64;
                        mid = -1;
                        for (int ring = 1; ring <= 6 && mid < 0; ring++)
                            for (int v = mv - ring; v <= mv + ring && mid < 0; v++)
                                for (int u = mu - ring; u <= mu + ring && mid < 0; u++)
                                {
                                    if (u < 0 || v < 0 || u >= 64 || v >= 64) continue;
                                    if (Math.Max(Math.Abs(u - mu), Math.Abs(v - mv)) != ring) continue;
                                    int i = v * 64 + u;
                                    if (protect[i] && !wade[i] && !hit[i]) mid = i;
                                }
                        if (mid < 0) return;  // nowhere to park the hub
                    }
                    // bfs serves as the queue. reach is set when a cell is queued, so each cell
                    // enters at most once and count never passes 4096.
                    int count = 0;
                    reach[mid] = true;
                    bfs[count++] = mid;
                    for (int qi = 0; qi < count; qi++)
                    {
                        int cur = bfs[qi], u = cur % 64, v = cur / 64;
                        for (int dv = -1; dv <= 1; dv++)
                            for (int du = -1; du <= 1; du++)
                            {
                                if (du == 0 && dv == 0) continue;
                                int uu = u + du, vv = v + dv;
                                if (uu < 0 || vv < 0 || uu >= 64 || vv >= 64) continue;
                                int ni = vv * 64 + uu;
                                if (du != 0 && dv != 0 && !(protect[v * 64 + uu] && !hit[v * 64 + uu] && !wade[v * 64 + uu]
                                    && protect[vv * 64 + u] && !hit[vv * 64 + u] && !wade[vv * 64 + u])) continue;  // no cutting a hub down a diagonal
                                if (!reach[ni] && protect[ni] && !hit[ni] && !wade[ni]) { reach[ni] = true; bfs[count++] = ni; }
                            }
                    }
                    // Each protected, dry cell that the flood missed is checked. An uncovered cell
                    // is a cut-off pocket: prunable giants whose disc, widened by 1.6 cells,
                    // covers it are removed. A covered cell is excused when a reached cell lies
                    // within reachU. Otherwise the giants whose plain disc holds its centre are
                    // removed.
                    int newHit = 0;
                    for (int i = 0; i < 4096; i++)
                        if (protect[i] && !reach[i] && !wade[i])
                        {
                            bool near = !hit[i];
                            if (!near)
                            {
                                int sour = i % 64, sz = i / 64;
                                for (int dz = Math.Max(0, sz - r); dz <= Math.Min(63, sz + r) && !near; dz++)
                                    for (int du = Math.Max(0, sour - r); du <= Math.Min(63, sour + r) && !near; du++)
                                    {
                                        if (!reach[dz * 64 + du]) continue;
                                        double ddx = (du - sour) * cellU, ddz = (dz - sz) * cellU;
                                        if (ddx * ddx + ddz * ddz <= reachU * reachU) near = true;
                                    }
                                if (near) continue;
                            }
                            double fx = R.CX[i], fz = R.CZ[i] + Cz, widen = near ? cellU * 1.6 : 0;
                            foreach (double[] d in foot)
                            {
                                int dGi = (int)d[3];
                                if (pruned[dGi] || !coverCell[dGi]) continue;
                                double ddx = fx - d[0], ddz = fz - d[1], rr = d[2] + widen;
                                // Each giant is counted once, because its second foot is skipped
                                // once pruned is set.
                                if (ddx * ddx + ddz * ddz < rr * rr) { pruned[dGi] = true; newHit += 1; }
                            }
                        }
                    if (newHit == 0) break;
                    Pruned += newHit;
                }
                // Survivors keep their order. The existing G.Giants list is cleared and refilled
                // rather than replaced.
                if (Pruned == 0) return;
                var rebuilt = new List<double[]>();
                for (int i = 0; i < G.Giants.Count; i++)
                    if (!pruned[i]) rebuilt.Add(G.Giants[i]);
                G.Giants.Clear();
                G.Giants.AddRange(rebuilt);
            }

            public void End(int buddies)
            {
                // Relief and Surface are stored on G before Prune samples heights through
                // ValeLand.Height(G, …).
                G.Relief = R.ToRelief();
                G.Surface = (byte[])R.Surface.Clone();
                Prune();
                C.LandEnd();
                C.L.Buddies = buddies;
            }

            // Hang: ledges under a wall beside the foot's flat cells.
            public void Hang(string tag, int n, double minDrop)
            {
                // Only interior cells 1–62 are scanned, so the first step toward a neighbour stays
                // inside the grid.
                var found = new List<double[]>();
                double cellU = R.Span / 64.0;
                int[] ddu = { 1, -1, 0, 0 }, ddv = { 0, 0, 1, -1 };  // direction of descent
                double[] rot = { 0, Math.PI, -Math.PI / 2, Math.PI / 2 };
                for (int v = 1; v < 63; v++) for (int u = 1; u < 63; u++)
                    {
                        int i = v * 64 + u;
                        if (R.CellGrade(i) > WADE_U) continue;               // the foot's own ground: flat
                        if (!R.InFoot(R.CX[i], R.CZ[i], 3.0)) continue;
                        for (int d = 0; d < 4; d++)
                        {
                            int ou = u + ddu[d], ov = v + ddv[d];
                            // A wall starts where the neighbour in direction d has grade over 1.2.
                            // The walk goes down it for up to seven cells and stops at the first
                            // cell with grade ≤ 0.9. It also stops one cell past the interior,
                            // keeping that border cell as the bottom.
                            if (R.CellGrade(ov * 64 + ou) <= 1.2) continue;
                            int bu = u, bv = v;
                            for (int k = 1; k < 8; k++)
                            {
                                bu = u + ddu[d] * k; bv = v + ddv[d] * k;
                                if (bu < 1 || bv < 1 || bu >= 63 || bv >= 63) break;
                                if (R.CellGrade(bv * 64 + bu) <= 0.9) break;
                            }
                            if (bu < 0) bu = 0; if (bv < 0) bv = 0;
                            if (bu > 63) bu = 63; if (bv > 63) bv = 63;
                            // The drop runs from the flat cell to the bottom cell. A kept
                            // candidate sits on the shared edge, half a cell toward the descent,
                            // and carries that direction's angle from rot.
                            double drop = R.CellH(i) - R.CellH(bv * 64 + bu);
                            if (drop < minDrop) continue;
                            found.Add(new double[] { R.CX[i] + ddu[d] * cellU * 0.5,
                                                     R.CZ[i] + ddv[d] * cellU * 0.5, drop, rot[d] });
                        }
                    }
                if (found.Count == 0) return;
                int filled = 0;
                string path = "hang." + tag;
                // Up to n·4 draws are made to place n ledges, and draws whose size falls below
                // 0.05 are skipped. The size is the drop times (0.35 + 0.40·draw), capped at 32.
                // For example, drop 4 with draw 0.5 gives 2.2. Position is jittered by (draw −
                // 0.5) cells on each axis.
                for (int k = 0; k < n * 4 && filled < n; k++)
                {
                    // The modulo keeps the index inside the list even when the product reaches
                    // found.Count.
                    double[] c = found[(int)Math.Floor(R.U(path, k) * found.Count) % found.Count];
                    double s = c[2] * (0.35 + 0.40 * R.U(path + "s", k));
                    if (s < 0.05) continue;
                    Flora(13, c[0] + (R.U(path + "j", k) - 0.5) * cellU,
                              c[1] + (R.U(path + "k", k) - 0.5) * cellU,
                              Math.Min(32.0, s), c[3], k);
                    filled++;
                }
                // Filled adds this call's placements to the running total.
                Filled += filled;
            }
        }
        struct Zone
        {
            public double X0, Z0, X1, Z1, R; public int MaxBulk;
        }
    }

    // What the designer did.
    public sealed class ValeGenStats
    {
        public int Attempts, Placed, RejFoot, RejStrip, RejClose, RiverSamples, Target, Passes;
        public int CoverTarget, CoverPlaced, CoverPasses;
        public int FrontPlaced, ScatterPlaced;
        public double PadArea, Scale;
    }
}
