using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// THE GROUND: the vale's relief, its water and its landmarks, built once from the layout's
    /// <see cref="GroundSpec"/> (positions in unit space, heights and radii in units) into a
    /// <see cref="GroundState"/> of 64 x 64 cells over 65 x 65 corner heights.
    ///
    /// The relief is the authored height map when the layout carries one, else the base raised
    /// by its bumps and sunk by its basins; the channels are carved into it. Each basin holds a
    /// pool whose level rises with rain to its spill and falls back as it dries; a full pool
    /// feeds the channel that leaves it. Every cell knows its height, how it stands against its
    /// neighbours (steep, a lookout), what covers it (a canopy, a deck), what lies in it (water,
    /// lava, heat) and whether a made crossing (stones, a bridge) makes it walkable.
    /// </summary>
    public static partial class Ground
    {
        const int N = World2D.GN, NC = N + 1;
        /// <summary>Water deeper than this (units) cannot be walked.</summary>
        public const double WADE_DEEP = 0.9;
        /// <summary>A cell this steep (rise over run) is a cliff nobody climbs.</summary>
        public const double CLIFF_STEEP = 1.2;
        /// <summary>A lookout stands this far above the ground around it.</summary>
        public const double LOOKOUT_RISE = 1.5;
        /// <summary>A basin this small (cells) holds a puddle rather than a pool.</summary>
        const int PUDDLE_CELLS = 6;
        /// <summary>The heat of lava falls by this much (of 255) per cell.</summary>
        const int HEAT_FALL = 48;
        // Rain, drying and seepage per eco round, as depth over the pool's catchment (units).
        const double RAIN_PER_WET = 0.0009, DRY_PER_ROUND = 0.004, SEEP = 0.0015;

        // ------------------------------------------------------------------ building

        /// <summary>Builds the vale's ground from its spec (null: the vale has no ground). The
        /// water starts at each pool's usual level.</summary>
        public static void Build(ValeShared v, GroundSpec spec)
        {
            if (v == null) return;
            if (spec == null) { v.Ground = null; World2DFoot.Rebuild(v); return; }
            var g = new GroundState { Spec = spec };
            double span = v.Span;
            g.CellU = span / N;
            g.CellArea = g.CellU * g.CellU;
            BuildRelief(g, spec, span);
            BuildChannels(g, spec, span);
            CellHeights(g);
            BuildPools(g, spec, span);
            BuildGiants(g, spec, span);
            BuildDecks(g, spec, span);
            BuildDens(g, spec);
            BuildHeat(g);
            g.VolLive = new double[g.Pools.Length];
            for (int i = 0; i < g.Pools.Length; i++) g.VolLive[i] = g.Pools[i].VolUsual;
            g.FlowLive = new double[g.Chans.Length];
            for (int c = 0; c < g.Chans.Length; c++) g.FlowLive[c] = g.Chans[c].From < 0 ? 1.0 : 0.5;
            v.Ground = g;
            Flood(v, g);
            g.WaterStamp++; g.WayStamp++;
            World2DFoot.Rebuild(v);
        }

        static double CornerX(int k) { return (k % NC) / (double)N; }
        static double CornerY(int k) { return (k / NC) / (double)N; }
        static double CellCX(int c) { return (c % N + 0.5) / N; }
        static double CellCY(int c) { return (c / N + 0.5) / N; }
        static int CellOf(double x, double y) { return World2D.GridIndex(x, y); }

        // Smooth fall from 1 at the centre to 0 at d = 1.
        static double Fall(double d) { if (d >= 1) return 0; double f = 1 - d * d; return f * f; }

        static void BuildRelief(GroundState g, GroundSpec spec, double span)
        {
            bool authored = spec.Relief != null && spec.Relief.Length == GroundSpec.RELIEF_LEN;
            for (int k = 0; k < g.Hc.Length; k++)
            {
                double x = CornerX(k), y = CornerY(k), h = Js.IsFinite(spec.Base) ? spec.Base : 0;
                if (authored)
                {
                    double r = spec.Relief[k];
                    h += Js.IsFinite(r) ? Math.Max(-GroundSpec.RELIEF_MAX, Math.Min(GroundSpec.RELIEF_MAX, r)) : 0;
                }
                else
                {
                    // Bumps: x, y, r, height, steepness (a steeper bump is a mesa, not a mound).
                    for (int o = 0; o + GroundSpec.BUMP <= spec.Bumps.Length && o / GroundSpec.BUMP < GroundSpec.MAX_BUMPS; o += GroundSpec.BUMP)
                    {
                        double r = Math.Max(0.05, spec.Bumps[o + 2]);
                        double f = Fall(World2D.DistU(span, x, y, spec.Bumps[o], spec.Bumps[o + 1]) / r);
                        double steep = Math.Max(0, spec.Bumps[o + 4]);
                        if (f > 0 && Js.IsFinite(spec.Bumps[o + 3])) h += spec.Bumps[o + 3] * Math.Min(1, f * (1 + steep));
                    }
                    // Basins: x, y, rx, ry, depth (a bowl sunk into the base).
                    for (int o = 0; o + GroundSpec.BASIN <= spec.Basins.Length && o / GroundSpec.BASIN < GroundSpec.MAX_BASINS; o += GroundSpec.BASIN)
                    {
                        double e = Ellipse(span, x, y, spec.Basins, o);
                        if (e < 1 && Js.IsFinite(spec.Basins[o + 4])) h -= Math.Max(0, spec.Basins[o + 4]) * (1 - e * e);
                    }
                }
                g.Hc[k] = h;
            }
        }

        // The normalised ellipse distance of (x, y) from basin o (1 on its rim).
        static double Ellipse(double span, double x, double y, double[] b, int o)
        {
            double rx = Math.Max(0.05, b[o + 2]), ry = Math.Max(0.05, b[o + 3]);
            double dx = (x - b[o]) * span / rx, dy = (y - b[o + 1]) * span / ry;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        static double Bilinear(double[] hc, double x, double y)
        {
            double fx = Js.Clamp01(x) * N, fy = Js.Clamp01(y) * N;
            int ix = Math.Min(N - 1, (int)fx), iy = Math.Min(N - 1, (int)fy);
            double tx = fx - ix, ty = fy - iy;
            int k = iy * NC + ix;
            double a = hc[k] + (hc[k + 1] - hc[k]) * tx;
            double b = hc[k + NC] + (hc[k + NC + 1] - hc[k + NC]) * tx;
            return a + (b - a) * ty;
        }

        static void BuildChannels(GroundState g, GroundSpec spec, double span)
        {
            var chans = new List<GroundChan>();
            for (int c = 0; c < spec.Channels.Length && c < GroundSpec.MAX_CHANNELS; c++)
            {
                GroundChannelSpec cs = spec.Channels[c];
                var ch = new GroundChan();
                chans.Add(ch);
                if (cs == null) continue;
                int np = Math.Min(GroundSpec.MAX_PTS, cs.Pts.Length / 2);
                ch.W = Math.Max(0.2, Js.IsFinite(cs.W) ? cs.W : 1); ch.Depth = Math.Max(0.05, Js.IsFinite(cs.Depth) ? cs.Depth : 0.5);
                ch.FordRise = Math.Max(0, Js.IsFinite(cs.FordRise) ? cs.FordRise : 0);
                ch.Liq = cs.Liq >= 0 && cs.Liq < LiqKind.COUNT ? cs.Liq : LiqKind.WATER;
                ch.From = cs.From; ch.To = cs.To; ch.FordAt = cs.FordAt >= 0 && cs.FordAt < np ? cs.FordAt : -1;
                ch.X = new double[np]; ch.Y = new double[np]; ch.Arc = new double[np];
                for (int p = 0; p < np; p++)
                {
                    ch.X[p] = Js.Clamp01(cs.Pts[2 * p]); ch.Y[p] = Js.Clamp01(cs.Pts[2 * p + 1]);
                    if (p > 0) ch.Arc[p] = ch.Arc[p - 1] + World2D.DistU(span, ch.X[p - 1], ch.Y[p - 1], ch.X[p], ch.Y[p]);
                }
                ch.FordArc = ch.FordAt >= 0 ? ch.Arc[ch.FordAt] : -1;
            }
            g.Chans = chans.ToArray();
            for (int i = 0; i < N * N; i++) { g.ChanOf[i] = -1; g.ChanBed[i] = double.NaN; }
            // The channel's top follows the ground it crosses; its bed lies Depth below, lifted by
            // the ford near the ford point. Corners inside the band are carved down to the bed.
            var carved = new double[g.Hc.Length];
            Array.Copy(g.Hc, carved, carved.Length);
            var band = new List<int>();
            for (int c = 0; c < g.Chans.Length; c++)
            {
                GroundChan ch = g.Chans[c];
                if (ch.X.Length < 2) continue;
                band.Clear();
                double half = ch.W * 0.5;
                for (int k = 0; k < g.Hc.Length; k++)
                {
                    double d = NearestOnPath(ch, span, CornerX(k), CornerY(k), out double arc, out double px, out double py);
                    if (d > half) continue;
                    double bed = Bilinear(g.Hc, px, py) - BedDepth(ch, arc);
                    if (bed < carved[k]) carved[k] = bed;
                }
                for (int cell = 0; cell < N * N; cell++)
                {
                    double d = NearestOnPath(ch, span, CellCX(cell), CellCY(cell), out double arc, out double px, out double py);
                    if (d > half + g.CellU * 0.5) continue;
                    if (g.ChanOf[cell] < 0) { g.ChanOf[cell] = (sbyte)c; band.Add(cell); }
                    double bed = Bilinear(g.Hc, px, py) - BedDepth(ch, arc);
                    if (double.IsNaN(g.ChanBed[cell]) || bed < g.ChanBed[cell]) g.ChanBed[cell] = bed;
                }
                ch.Band = band.ToArray();
            }
            Array.Copy(carved, g.Hc, carved.Length);
        }

        static double BedDepth(GroundChan ch, double arc)
        {
            if (ch.FordArc < 0 || ch.FordRise <= 0) return ch.Depth;
            // The ford lifts the bed over a stretch two widths long, fading at its ends.
            double t = Math.Abs(arc - ch.FordArc) / Math.Max(0.5, ch.W);
            double lift = t >= 1 ? 0 : ch.FordRise * (1 - t);
            return Math.Max(0.02, ch.Depth - lift);
        }

        // Distance (units) from (x, y) to the channel's path, with the arc length and point there.
        static double NearestOnPath(GroundChan ch, double span, double x, double y, out double arc, out double px, out double py)
        {
            double best = double.MaxValue; arc = 0; px = ch.X[0]; py = ch.Y[0];
            for (int p = 0; p + 1 < ch.X.Length; p++)
            {
                double ax = ch.X[p], ay = ch.Y[p], bx = ch.X[p + 1], by = ch.Y[p + 1];
                double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
                double t = l2 > 0 ? ((x - ax) * dx + (y - ay) * dy) / l2 : 0;
                t = t < 0 ? 0 : t > 1 ? 1 : t;
                double qx = ax + dx * t, qy = ay + dy * t;
                double d = World2D.DistU(span, x, y, qx, qy);
                if (d < best) { best = d; arc = ch.Arc[p] + (ch.Arc[p + 1] - ch.Arc[p]) * t; px = qx; py = qy; }
            }
            return best;
        }

        // Cell heights, how each stands against its neighbours (its rise over the mean around it),
        // cliffs and lookouts.
        static void CellHeights(GroundState g)
        {
            for (int c = 0; c < N * N; c++)
            {
                int ix = c % N, iy = c / N, k = iy * NC + ix;
                g.Hs[c] = (g.Hc[k] + g.Hc[k + 1] + g.Hc[k + NC] + g.Hc[k + NC + 1]) * 0.25;
            }
            for (int c = 0; c < N * N; c++)
            {
                int ix = c % N, iy = c / N;
                double sum = 0; int n = 0, higher = 0;
                for (int dy = -3; dy <= 3; dy++)
                    for (int dx = -3; dx <= 3; dx++)
                    {
                        int x = ix + dx, y = iy + dy;
                        if (x < 0 || y < 0 || x >= N || y >= N || (dx == 0 && dy == 0)) continue;
                        double h = g.Hs[y * N + x];
                        sum += h; n++;
                        if (h > g.Hs[c] - LOOKOUT_RISE) higher++;
                    }
                g.Rel[c] = n > 0 ? g.Hs[c] - sum / n : 0;
                int k = iy * NC + ix;
                double lo = Math.Min(Math.Min(g.Hc[k], g.Hc[k + 1]), Math.Min(g.Hc[k + NC], g.Hc[k + NC + 1]));
                double hi = Math.Max(Math.Max(g.Hc[k], g.Hc[k + 1]), Math.Max(g.Hc[k + NC], g.Hc[k + NC + 1]));
                g.Cliff[c] = (byte)((hi - lo) / g.CellU >= CLIFF_STEEP ? 1 : 0);
                // A lookout: nothing within three cells stands as high, and the top is walkable.
                g.Look[c] = (byte)(n > 0 && higher == 0 && g.Cliff[c] == 0 ? 1 : 0);
            }
        }

        static void BuildPools(GroundState g, GroundSpec spec, double span)
        {
            var pools = new List<GroundPool>();
            for (int i = 0; i < N * N; i++) g.PoolOf[i] = -1;
            var cells = new List<int>();
            for (int o = 0; o + GroundSpec.BASIN <= spec.Basins.Length && pools.Count < GroundSpec.MAX_BASINS; o += GroundSpec.BASIN)
            {
                int bi = o / GroundSpec.BASIN;
                var p = new GroundPool { K = bi };
                pools.Add(p);
                double[] b = spec.Basins;
                p.X = Js.Clamp01(b[o]); p.Y = Js.Clamp01(b[o + 1]);
                p.Rx = Math.Max(0.05, b[o + 2]); p.Ry = Math.Max(0.05, b[o + 3]);
                p.Depth = Js.IsFinite(b[o + 4]) ? Math.Max(0, b[o + 4]) : 0;
                p.Liq = bi < spec.BasinLiq.Length && spec.BasinLiq[bi] >= 0 && spec.BasinLiq[bi] < LiqKind.COUNT ? spec.BasinLiq[bi] : LiqKind.WATER;
                cells.Clear();
                int catchN = 0;
                for (int c = 0; c < N * N; c++)
                {
                    double e = Ellipse(span, CellCX(c), CellCY(c), b, o);
                    if (e < 1.6) catchN++;
                    if (e < 1 && g.PoolOf[c] < 0) { cells.Add(c); g.PoolOf[c] = (sbyte)bi; }
                }
                if (cells.Count == 0) { int c0 = CellOf(p.X, p.Y); if (g.PoolOf[c0] < 0) { cells.Add(c0); g.PoolOf[c0] = (sbyte)bi; } }
                p.Cells = cells.ToArray();
                p.H = new double[p.Cells.Length];
                double lmin = double.MaxValue;
                for (int j = 0; j < p.Cells.Length; j++) { p.H[j] = g.Hs[p.Cells[j]]; if (p.H[j] < lmin) lmin = p.H[j]; }
                p.Lmin = lmin;
                p.Catch = Math.Max(catchN, p.Cells.Length);
                p.Puddle = p.Cells.Length <= PUDDLE_CELLS;
                // usual and spill are depths over the basin's floor; a missing one falls back to
                // three fifths of the bowl (usual) and the whole bowl (spill).
                double usual = Js.IsFinite(b[o + 5]) && b[o + 5] > 0 ? b[o + 5] : 0.6 * Math.Max(0.2, p.Depth);
                double spill = Js.IsFinite(b[o + 6]) && b[o + 6] > 0 ? b[o + 6] : Math.Max(0.2, p.Depth);
                p.Usual = lmin + usual;
                p.Spill = lmin + Math.Max(usual, spill);
                p.VolUsual = VolAt(g, p, p.Usual);
                p.VolSpill = VolAt(g, p, p.Spill);
                p.Level = p.Usual;
            }
            g.Pools = pools.ToArray();
            // A pool's outflow is the first channel leaving it.
            for (int i = 0; i < g.Pools.Length; i++)
                for (int c = 0; c < g.Chans.Length; c++)
                    if (g.Chans[c].From == i) { g.Pools[i].Out = c; break; }
            for (int i = 0; i < g.Pools.Length; i++) if (g.Pools[i].Liq == LiqKind.LAVA) g.LavaN++;
            for (int c = 0; c < g.Chans.Length; c++) if (g.Chans[c].Liq == LiqKind.LAVA && g.Chans[c].X.Length >= 2) g.LavaN++;
        }

        static double VolAt(GroundState g, GroundPool p, double level)
        {
            double vol = 0;
            for (int j = 0; j < p.H.Length; j++) if (level > p.H[j]) vol += (level - p.H[j]) * g.CellArea;
            return vol;
        }

        // The level that holds this volume (a bisection over the pool's floor).
        static double LevelOf(GroundState g, GroundPool p, double vol)
        {
            if (vol <= 0) return p.Lmin;
            double lo = p.Lmin, hi = p.Spill + 8;
            for (int it = 0; it < 40; it++)
            {
                double mid = (lo + hi) * 0.5;
                if (VolAt(g, p, mid) < vol) lo = mid; else hi = mid;
            }
            return (lo + hi) * 0.5;
        }

        static void BuildGiants(GroundState g, GroundSpec spec, double span)
        {
            var list = new List<GiantRead>();
            for (int o = 0; o + GroundSpec.GIANT <= spec.Giants.Length && list.Count < GroundSpec.MAX_GIANTS; o += GroundSpec.GIANT)
            {
                double[] t = spec.Giants;
                // kind, x, y, r, canopy, h, float, var, rot, span
                list.Add(new GiantRead
                {
                    Kind = (int)t[o], X = Js.Clamp01(t[o + 1]), Y = Js.Clamp01(t[o + 2]),
                    R = Math.Max(0, t[o + 3]), Canopy = Math.Max(0, t[o + 4]), H = t[o + 5],
                    Float = t[o + 6] != 0, Var = (int)t[o + 7], Rot = t[o + 8], Span = t[o + 9],
                });
            }
            g.Giants = list.ToArray();
            for (int c = 0; c < N * N; c++)
            {
                g.Canopy[c] = 0;
                for (int i = 0; i < g.Giants.Length; i++)
                {
                    GiantRead gi = g.Giants[i];
                    if (gi.Float || !(gi.Canopy > 0)) continue;
                    if (World2D.DistU(span, CellCX(c), CellCY(c), gi.X, gi.Y) <= gi.Canopy) { g.Canopy[c] = 1; break; }
                }
            }
        }

        static void BuildDecks(GroundState g, GroundSpec spec, double span)
        {
            var decks = new List<GroundDeck>();
            for (int i = 0; i < N * N; i++) g.DeckOf[i] = -1;
            var links = new List<int>();
            for (int o = 0; o + GroundSpec.DECK <= spec.Decks.Length && decks.Count < GroundSpec.MAX_DECKS; o += GroundSpec.DECK)
            {
                double[] d = spec.Decks;
                var k = new GroundDeck();
                decks.Add(k);
                if (d[o + 4] < 0) { k.CellA = k.CellB = -1; continue; }   // an empty slot keeps its index
                k.AX = Js.Clamp01(d[o]); k.AY = Js.Clamp01(d[o + 1]); k.BX = Js.Clamp01(d[o + 2]); k.BY = Js.Clamp01(d[o + 3]);
                k.W = Math.Max(0.1, d[o + 4]); k.ZA = d[o + 5]; k.ZB = d[o + 6]; k.Sag = d[o + 7]; k.Form = (int)d[o + 8];
                k.Len = World2D.DistU(span, k.AX, k.AY, k.BX, k.BY);
                if (!World2D.Unit(k.BX - k.AX, k.BY - k.AY, out k.DX, out k.DY)) { k.DX = 1; k.DY = 0; }
                // The ends step off a cell beyond the boards.
                double off = (g.CellU * 0.75) / span;
                k.CellA = CellOf(World2D.ClampWall(k.AX - k.DX * off), World2D.ClampWall(k.AY - k.DY * off));
                k.CellB = CellOf(World2D.ClampWall(k.BX + k.DX * off), World2D.ClampWall(k.BY + k.DY * off));
                k.Cost = Math.Max(1, (int)Math.Ceiling(k.Len / g.CellU));
                int di = decks.Count - 1;
                for (int c = 0; c < N * N; c++)
                    if (DeckDist(k, span, CellCX(c), CellCY(c), out _) <= k.W * 0.5 && g.DeckOf[c] < 0) g.DeckOf[c] = (sbyte)di;
                links.Add(k.CellA); links.Add(k.CellB); links.Add(k.Cost); links.Add(di);
                links.Add(k.CellB); links.Add(k.CellA); links.Add(k.Cost); links.Add(di);
            }
            g.Decks = decks.ToArray();
            g.Links = links.Count > 0 ? links.ToArray() : null;
        }

        // Distance (units) from a point to the deck's centre line, with the run along it from A.
        static double DeckDist(GroundDeck k, double span, double x, double y, out double along)
        {
            double px = (x - k.AX) * span, py = (y - k.AY) * span;
            along = px * k.DX + py * k.DY;
            double t = along < 0 ? 0 : along > k.Len ? k.Len : along;
            double qx = px - k.DX * t, qy = py - k.DY * t;
            return Math.Sqrt(qx * qx + qy * qy);
        }

        // The den sites: hollow landmarks (overhang, grotto, tube) and the den and cave marks.
        // Giants are numbered 0.., marks from 1000.
        static void BuildDens(GroundState g, GroundSpec spec)
        {
            var dens = new List<int>();
            for (int i = 0; i < g.Giants.Length; i++)
            {
                int k = g.Giants[i].Kind;
                if (!g.Giants[i].Float && (k == GiantKind.OVERHANG || k == GiantKind.GROTTO || k == GiantKind.TUBE)) dens.Add(i);
            }
            for (int o = 0, m = 0; o + GroundSpec.MARK <= spec.Marks.Length && m < GroundSpec.MAX_MARKS; o += GroundSpec.MARK, m++)
            {
                int kind = (int)spec.Marks[o];
                if (kind == MarkKind.DEN || kind == MarkKind.CAVE) dens.Add(1000 + m);
            }
            g.DenSites = dens.ToArray();
        }

        // Lava and hot water warm the ground around them; the warm cells are where the cold go.
        static void BuildHeat(GroundState g)
        {
            var src = new int[N * N];
            for (int c = 0; c < N * N; c++)
            {
                int p = g.PoolOf[c], ch = g.ChanOf[c];
                int liq = p >= 0 ? g.Pools[p].Liq : ch >= 0 ? g.Chans[ch].Liq : -1;
                g.Lava[c] = (byte)(liq == LiqKind.LAVA ? 1 : 0);
                src[c] = liq == LiqKind.LAVA ? 255 : liq == LiqKind.HOT || liq == LiqKind.SULFUR ? 150 : 0;
            }
            var warm = new List<int>();
            for (int c = 0; c < N * N; c++)
            {
                int best = 0, ix = c % N, iy = c / N;
                for (int dy = -5; dy <= 5; dy++)
                    for (int dx = -5; dx <= 5; dx++)
                    {
                        int x = ix + dx, y = iy + dy;
                        if (x < 0 || y < 0 || x >= N || y >= N) continue;
                        int s = src[y * N + x];
                        if (s == 0) continue;
                        int h = s - HEAT_FALL * Math.Max(Math.Abs(dx), Math.Abs(dy));
                        if (h > best) best = h;
                    }
                g.Heat[c] = (byte)Math.Max(0, Math.Min(255, best));
                if (g.Heat[c] > 0 && g.Lava[c] == 0 && g.PoolOf[c] < 0 && g.ChanOf[c] < 0 && g.Cliff[c] == 0) warm.Add(c);
            }
            g.WarmCells = warm.ToArray();
        }

        // ------------------------------------------------------------------ the water

        /// <summary>Lays each pool's and channel's water into the cells: wet (wadeable), deep,
        /// and high (under a pool's spill, dry now).</summary>
        static void Flood(ValeShared v, GroundState g)
        {
            for (int c = 0; c < N * N; c++) { g.Wet[c] = 0; g.High[c] = 0; }
            for (int i = 0; i < g.Pools.Length; i++)
            {
                GroundPool p = g.Pools[i];
                for (int j = 0; j < p.Cells.Length; j++)
                {
                    int c = p.Cells[j];
                    double d = p.Level - p.H[j];
                    if (d > WADE_DEEP) g.Wet[c] = 2;
                    else if (d > 0.02) g.Wet[c] = 1;
                    else if (p.Spill > p.H[j]) g.High[c] = 1;
                }
            }
            for (int ch = 0; ch < g.Chans.Length; ch++)
            {
                GroundChan k = g.Chans[ch];
                double water = WaterDepth(g, ch);
                for (int j = 0; j < k.Band.Length; j++)
                {
                    int c = k.Band[j];
                    if (g.PoolOf[c] >= 0 && g.Wet[c] != 0) continue;
                    double surf = ChanSurface(g, ch, c);
                    double d = surf - g.ChanBed[c];
                    byte wv = (byte)(d > WADE_DEEP ? 2 : d > 0.02 ? 1 : 0);
                    if (wv > g.Wet[c]) g.Wet[c] = wv;
                    if (wv == 0 && water < k.Depth) g.High[c] = 1;
                }
            }
        }

        // A channel's water depth over its bed, from the flow it carries (0..1 of its depth).
        static double WaterDepth(GroundState g, int c)
        {
            GroundChan ch = g.Chans[c];
            double f = c < g.FlowLive.Length ? g.FlowLive[c] : 0;
            return ch.Depth * Math.Max(0, Math.Min(1, f)) * 0.9;
        }

        // The water surface over a channel cell: the ground along the stream plus its water,
        // above the bed that lies lowest (the ford's lift makes it shallow, not higher).
        static double ChanSurface(GroundState g, int c, int cell)
        {
            GroundChan ch = g.Chans[c];
            double top = g.ChanBed[cell] + BedDepth(ch, ArcOf(g, c, cell));
            return Math.Max(g.ChanBed[cell], top - ch.Depth + WaterDepth(g, c));
        }

        static double ArcOf(GroundState g, int c, int cell)
        {
            GroundChan ch = g.Chans[c];
            NearestOnPath(ch, g.CellU * N, CellCX(cell), CellCY(cell), out double arc, out _, out _);
            return arc;
        }

        /// <summary>The water a vale's craft keeps (each pool's volume, each channel's flow), as
        /// the ground holds it now.</summary>
        public static WaterState FoundWater(ValeShared v)
        {
            GroundState g = v != null ? v.Ground : null;
            var ws = new WaterState();
            if (g == null) return ws;
            ws.Vol = (double[])g.VolLive.Clone();
            ws.Flow = (double[])g.FlowLive.Clone();
            return ws;
        }

        /// <summary>One eco round of water: rain fills each pool over its catchment, dry weather
        /// and heat take it back, a pool over its spill feeds the channel leaving it (and the pool
        /// that channel reaches), a stream with no pool behind it runs with the weather. The
        /// levels and the wet cells follow, and the main pool is mirrored into the wilds.</summary>
        public static void WaterRound(ValeShared v, WildsState w, WeatherNow now)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return;
            WaterState ws = v.Craft != null ? v.Craft.Water : null;
            double[] vol = ws != null && ws.Vol != null && ws.Vol.Length == g.Pools.Length ? ws.Vol : g.VolLive;
            double[] flow = ws != null && ws.Flow != null && ws.Flow.Length == g.Chans.Length ? ws.Flow : g.FlowLive;
            bool raining = now.Kind == 3 || now.Kind == 4;
            double rain = raining ? RAIN_PER_WET * now.Wet : 0;
            double dry = now.Kind == 0 || now.Kind == 7 ? DRY_PER_ROUND : now.Wet > 0 ? 0 : DRY_PER_ROUND * 0.5;
            if (ws != null)
            {
                // The last eco round's weather says whether the rain has just stopped.
                int was = w != null ? Weather.At(v, w.EcoTick).Kind : now.Kind;
                if (raining) ws.RainEnd = -1;
                else if (was == 3 || was == 4) ws.RainEnd = v.Tick;
            }
            var inflow = new double[g.Pools.Length];
            for (int i = 0; i < g.Pools.Length; i++)
            {
                GroundPool p = g.Pools[i];
                if (p.Liq == LiqKind.LAVA) { vol[i] = p.VolUsual; continue; }
                double add = rain * p.Catch * g.CellArea;
                double lose = (dry + SEEP) * p.Cells.Length * g.CellArea;
                vol[i] = Math.Max(0, vol[i] + add - lose);
                // Springs keep a pool from drying below half its usual water.
                if (vol[i] < p.VolUsual * 0.5 && !p.Puddle) vol[i] = Math.Max(vol[i], p.VolUsual * 0.5);
                double over = vol[i] - p.VolSpill;
                if (over > 0)
                {
                    vol[i] = p.VolSpill;
                    if (p.Out >= 0)
                    {
                        g.SpillIn[p.Out] += over;
                        int to = g.Chans[p.Out].To;
                        if (to >= 0 && to < inflow.Length && to != i) inflow[to] += over;
                        else g.Lost += over;
                    }
                    else g.Lost += over;
                }
            }
            for (int i = 0; i < g.Pools.Length; i++) vol[i] += inflow[i];
            for (int c = 0; c < g.Chans.Length; c++)
            {
                GroundChan ch = g.Chans[c];
                double target;
                if (ch.Liq == LiqKind.LAVA) target = 1;
                else if (ch.From >= 0 && ch.From < g.Pools.Length)
                {
                    GroundPool p = g.Pools[ch.From];
                    double fill = p.VolSpill > 0 ? vol[ch.From] / p.VolSpill : 0;
                    target = g.SpillIn[c] > 0 ? 1 : Math.Max(0, Math.Min(1, (fill - 0.5) * 2));
                }
                else target = raining ? 1 : now.Wet > 0 ? 0.7 : 0.45;
                flow[c] += (target - flow[c]) * 0.25;
                g.FlowIn[c] = g.SpillIn[c];
                g.SpillIn[c] = 0;
            }
            Settle(v, g, vol, flow);
            if (w != null && WaterPoolCount(v) > 0) Mirror(v, w);
        }

        // The levels follow the volumes; the cells follow the levels.
        static void Settle(ValeShared v, GroundState g, double[] vol, double[] flow)
        {
            bool moved = false;
            for (int i = 0; i < g.Pools.Length; i++)
            {
                GroundPool p = g.Pools[i];
                double lv = LevelOf(g, p, vol[i]);
                if (double.IsNaN(p.Level) || Math.Abs(lv - p.Level) > 0.01) moved = true;
                p.Level = lv;
            }
            if (!ReferenceEquals(vol, g.VolLive)) Array.Copy(vol, g.VolLive, Math.Min(vol.Length, g.VolLive.Length));
            for (int c = 0; c < g.FlowLive.Length && c < flow.Length; c++)
            {
                if (Math.Abs(flow[c] - g.FlowLive[c]) > 0.01) moved = true;
                g.FlowLive[c] = flow[c];
            }
            bool usual = true;
            for (int i = 0; i < g.Pools.Length; i++) if (Math.Abs(g.Pools[i].Level - g.Pools[i].Usual) > 0.05) usual = false;
            g.Usual = usual;
            if (!moved) return;
            byte[] before = (byte[])g.Wet.Clone();
            Flood(v, g);
            g.WaterStamp++;
            for (int c = 0; c < N * N; c++) if (before[c] != g.Wet[c]) { g.WayStamp++; World2DFoot.Rebuild(v); break; }
        }

        /// <summary>The wilds' pond is the ground's main water pool: its place, its reach and
        /// its level (120 dry to 1000 brimming).</summary>
        public static void Mirror(ValeShared v, WildsState w)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null || w == null) return;
            int main = MainPool(g);
            if (main < 0) return;
            GroundPool p = g.Pools[main];
            double rx = Math.Max(0.01, Math.Min(0.25, p.Rx / v.Span)), ry = Math.Max(0.01, Math.Min(0.25, p.Ry / v.Span));
            double fill = p.Spill > p.Lmin ? (p.Level - p.Lmin) / (p.Spill - p.Lmin) : 1;
            int level = (int)Math.Round(120 + 880 * Math.Max(0, Math.Min(1, fill)));
            if (w.Pond == null) w.Pond = new PondState();
            w.Pond.X = p.X; w.Pond.Y = p.Y; w.Pond.Rx = rx; w.Pond.Ry = ry; w.Pond.Level = level;
        }

        // The largest water pool (not a puddle, not lava); -1 when there is none.
        static int MainPool(GroundState g)
        {
            int best = -1;
            for (int i = 0; i < g.Pools.Length; i++)
            {
                GroundPool p = g.Pools[i];
                if (p.Puddle || p.Liq == LiqKind.LAVA) continue;
                if (best < 0 || p.Cells.Length > g.Pools[best].Cells.Length) best = i;
            }
            return best;
        }

        /// <summary>The developer's hand on the water: every pool set to a fill between its
        /// floor (0) and its spill (1).</summary>
        public static void DevLevel(ValeShared v, double frac)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null || !Js.IsFinite(frac)) return;
            frac = Math.Max(0, Math.Min(1, frac));
            var vol = new double[g.Pools.Length];
            for (int i = 0; i < g.Pools.Length; i++)
                vol[i] = VolAt(g, g.Pools[i], g.Pools[i].Lmin + (g.Pools[i].Spill - g.Pools[i].Lmin) * frac);
            if (v.Craft != null && v.Craft.Water != null && v.Craft.Water.Vol.Length == vol.Length) Array.Copy(vol, v.Craft.Water.Vol, vol.Length);
            double[] flow = (double[])g.FlowLive.Clone();
            for (int i = 0; i < g.Pools.Length; i++) g.Pools[i].Level = double.NaN;   // force the settle
            Settle(v, g, vol, flow);
            if (v.Wilds != null && WaterPoolCount(v) > 0) Mirror(v, v.Wilds);
        }

        // ------------------------------------------------------------------ reading the ground

        public static bool Has(ValeShared v) { return v != null && v.Ground != null; }

        /// <summary>A line for the log: what the ground holds.</summary>
        public static string Describe(ValeShared v)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return "ground: flat (the layout has none)";
            var sb = new StringBuilder("ground: ");
            sb.Append(g.Spec.Relief != null ? "authored relief" : "relief of " + g.Spec.Bumps.Length / GroundSpec.BUMP + " bump(s)");
            sb.Append(", ").Append(g.Pools.Length).Append(" pool(s) (").Append(WaterPoolCount(v)).Append(" water)");
            sb.Append(", ").Append(ChannelCount(v)).Append(" channel(s), ").Append(g.Giants.Length).Append(" giant(s), ")
              .Append(g.Decks.Length).Append(" deck(s), ").Append(g.DenSites.Length).Append(" den site(s), ")
              .Append(MarkCount(v)).Append(" mark(s)");
            if (g.LavaN > 0) sb.Append(", lava");
            if (g.Spec.Buddies > 0) sb.Append(", a frontier for ").Append(g.Spec.Buddies);
            return sb.ToString();
        }

        /// <summary>How many buddies the frontier is laid out for (0 elsewhere).</summary>
        public static int Buddies(ValeShared v) { return v != null && v.Ground != null ? v.Ground.Spec.Buddies : 0; }

        /// <summary>A frontier vale: its ground was laid out for a number of settlers.</summary>
        public static bool Frontier(ValeShared v) { return Buddies(v) > 0; }

        public static int WaterStamp(ValeShared v) { return v != null && v.Ground != null ? v.Ground.WaterStamp : 0; }
        public static int WayStamp(ValeShared v) { return v != null && v.Ground != null ? v.Ground.WayStamp : 0; }

        /// <summary>The ground's height at (x, y); 0 without a ground.</summary>
        public static double Y(ValeShared v, double x, double y)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null || !Js.IsFinite(x) || !Js.IsFinite(y)) return 0;
            return Bilinear(g.Hc, x, y);
        }

        /// <summary>The height a walker's feet stand at: its deck's boards while it is up on
        /// one, else the ground.</summary>
        public static double FeetY(World w)
        {
            ValeShared v = w != null ? w.Shared : null;
            if (v == null || v.Ground == null) return 0;
            if (w.Lv != 0)
            {
                int d = DeckUnder(v, w.X, w.Y);
                if (d >= 0) return DeckY(v, d, w.X, w.Y);
            }
            return Y(v, w.X, w.Y);
        }

        static int Cell(ValeShared v, double x, double y, out GroundState g)
        {
            g = v != null ? v.Ground : null;
            if (g == null || !Js.IsFinite(x) || !Js.IsFinite(y)) return -1;
            return CellOf(x, y);
        }

        /// <summary>How far the cell stands above the ground around it (units).</summary>
        public static double RelAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c < 0 ? 0 : g.Rel[c];
        }

        /// <summary>The slope at (x, y), rise over run (0 flat; a cliff from CLIFF_STEEP).</summary>
        public static double Steepness(ValeShared v, double x, double y)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return 0;
            double e = 0.5 / N;
            double dx = (Y(v, x + e, y) - Y(v, x - e, y)) / (2 * e * v.Span);
            double dy = (Y(v, x, y + e) - Y(v, x, y - e)) / (2 * e * v.Span);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>The rise over a step of <paramref name="stepU"/> units along (hx, hy), per
        /// unit walked (negative downhill).</summary>
        public static double Grade(ValeShared v, double x, double y, double hx, double hy, double stepU)
        {
            if (v == null || v.Ground == null || !(stepU > 0)) return 0;
            double s = stepU / v.Span;
            return (Y(v, x + hx * s, y + hy * s) - Y(v, x, y)) / stepU;
        }

        /// <summary>The way down: the unit direction of steepest fall, and the slope there.</summary>
        public static double FallLine(ValeShared v, double x, double y, out double fx, out double fy)
        {
            fx = 0; fy = 0;
            if (v == null || v.Ground == null) return 0;
            double e = 0.5 / N;
            double gx = (Y(v, x + e, y) - Y(v, x - e, y)) / (2 * e * v.Span);
            double gy = (Y(v, x, y + e) - Y(v, x, y - e)) / (2 * e * v.Span);
            if (!World2D.Unit(-gx, -gy, out fx, out fy)) return 0;
            return Math.Sqrt(gx * gx + gy * gy);
        }

        /// <summary>A walker's step on the ground: climbing shortens it (to half at a rise of
        /// one), a gentle descent lengthens it a little, wading slows it.</summary>
        public static double StepScale(Sim sim, World w, double ux, double uy, double sp)
        {
            ValeShared v = w != null ? w.Shared : null;
            if (v == null || v.Ground == null || w.Lv != 0) return sp;
            double grade = Grade(v, w.X, w.Y, ux, uy, Math.Max(0.2, sp * v.Span));
            double k = grade > 0 ? 1 / (1 + grade) : 1 + Math.Min(0.15, -grade * 0.3);
            if (WadeAt(v, w.X, w.Y) != 0 && !ExemptAt(v, w.X, w.Y)) k *= 0.6;
            return sp * k;
        }

        /// <summary>A high point with a view over the ground around it.</summary>
        public static bool Lookout(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c >= 0 && g.Look[c] != 0;
        }

        /// <summary>Under a landmark's canopy.</summary>
        public static bool CanopyAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c >= 0 && g.Canopy[c] != 0;
        }

        /// <summary>The water in the cell: 0 dry, 1 shallow (wadeable), 2 deep.</summary>
        public static int WetAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c < 0 || g.Lava[c] != 0 ? 0 : g.Wet[c];
        }

        /// <summary>What a walker stands in: 0 dry (or on a made crossing), 1 a pool or stream,
        /// 2 a puddle.</summary>
        public static int WadeAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            if (c < 0 || g.Wet[c] == 0 || g.Exempt[c] != 0 || g.Lava[c] != 0) return 0;
            int p = g.PoolOf[c];
            return p >= 0 && g.Pools[p].Puddle ? 2 : 1;
        }

        /// <summary>Deep water, out of a walker's depth (a made crossing over it is not).</summary>
        public static bool DeepAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c >= 0 && g.Wet[c] == 2 && g.Exempt[c] == 0 && g.Lava[c] == 0;
        }

        /// <summary>Ground nobody walks: deep water, lava or a cliff, unless a made crossing
        /// spans it.</summary>
        public static bool SolidAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            if (c < 0 || g.Exempt[c] != 0) return false;
            return g.Wet[c] == 2 || g.Lava[c] != 0 || g.Cliff[c] != 0;
        }

        /// <summary>Ground the water takes when a pool brims (dry now).</summary>
        public static bool HighAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c >= 0 && g.High[c] != 0;
        }

        /// <summary>Any high-water ground within r units.</summary>
        public static bool HighNear(ValeShared v, double x, double y, double r)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return false;
            int rc = (int)Math.Ceiling(r / g.CellU) + 1, cx = World2D.Idx(x, N), cy = World2D.Idx(y, N);
            for (int dy = -rc; dy <= rc; dy++)
                for (int dx = -rc; dx <= rc; dx++)
                {
                    int ix = cx + dx, iy = cy + dy;
                    if (ix < 0 || iy < 0 || ix >= N || iy >= N) continue;
                    int c = iy * N + ix;
                    if ((g.High[c] != 0 || g.Wet[c] != 0) && World2D.DistU(v.Span, x, y, CellCX(c), CellCY(c)) <= r) return true;
                }
            return false;
        }

        /// <summary>The water's surface at (x, y); NaN where the ground is dry.</summary>
        public static double SurfaceAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            if (c < 0 || g.Wet[c] == 0) return double.NaN;
            int p = g.PoolOf[c];
            if (p >= 0 && g.Pools[p].Level > g.Hs[c]) return g.Pools[p].Level;
            int ch = g.ChanOf[c];
            return ch >= 0 ? ChanSurface(g, ch, c) : double.NaN;
        }

        /// <summary>A cell a made crossing (a bridge's deck, stepping stones) makes walkable.</summary>
        public static bool ExemptAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c >= 0 && g.Exempt[c] != 0;
        }

        /// <summary>The craft's crossings, as a 64 x 64 mask of the cells they make walkable.</summary>
        public static void SetExempt(ValeShared v, byte[] mask)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return;
            bool changed = false;
            for (int c = 0; c < N * N; c++)
            {
                byte e = (byte)(mask != null && c < mask.Length && mask[c] != 0 ? 1 : 0);
                if (g.Exempt[c] != e) { g.Exempt[c] = e; changed = true; }
            }
            if (changed) { g.WayStamp++; World2DFoot.Rebuild(v); }
        }

        public static bool HasLava(ValeShared v) { return v != null && v.Ground != null && v.Ground.LavaN > 0; }

        public static bool LavaAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c >= 0 && g.Lava[c] != 0 && g.Exempt[c] == 0;
        }

        /// <summary>The ground's heat at (x, y): 0 cool to 1 molten.</summary>
        public static double HeatAt(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c < 0 ? 0 : g.Heat[c] / 255.0;
        }

        /// <summary>How the ground moves the air at (x, y) off the vale's own temperature: the
        /// heights are cooler, a hollow holds the cold at night, warm ground heats it.</summary>
        public static double AirOff(ValeShared v, WildsState w, WeatherNow now, double x, double y)
        {
            return AirOff(v, w, now, x, y, double.NaN);
        }

        /// <summary>As above, with the temperature felt there so far: the warmth of hot ground
        /// counts in full when it is cold, and only a quarter once it is already warm.</summary>
        public static double AirOff(ValeShared v, WildsState w, WeatherNow now, double x, double y, double temp)
        {
            GroundState g = v != null ? v.Ground : null;
            int c = Cell(v, x, y, out g);
            if (c < 0) return 0;
            double rise = g.Hs[c] - g.Spec.Base;
            double off = -0.8 * Math.Max(0, Math.Min(15, rise));
            bool night = w != null && w.Light < 40;
            if (night && g.Rel[c] < -1) off += Math.Max(-4, g.Rel[c]);
            double heat = g.Heat[c] / 255.0 * 40;
            if (heat > 0)
            {
                double k = double.IsNaN(temp) ? 1 : Math.Max(0.25, Math.Min(1, (180 - temp) / 60));
                off += heat * k;
            }
            return off;
        }

        /// <summary>The nearest warm cell (ground warmed by lava or hot water, not in it)
        /// within reach units.</summary>
        public static bool WarmSpot(ValeShared v, double x, double y, double reach, out double tx, out double ty)
        {
            tx = x; ty = y;
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return false;
            double best = reach;
            bool found = false;
            for (int i = 0; i < g.WarmCells.Length; i++)
            {
                int c = g.WarmCells[i];
                if (g.Heat[c] > 150) continue;   // near enough to scorch
                double d = World2D.DistU(v.Span, x, y, CellCX(c), CellCY(c));
                if (d <= best && World2DFoot.OpenFor(v, CellCX(c), CellCY(c))) { best = d; tx = CellCX(c); ty = CellCY(c); found = true; }
            }
            return found;
        }

        /// <summary>The nearest cool open cell (no heat) within reach units.</summary>
        public static bool CoolSpot(ValeShared v, double x, double y, double reach, out double tx, out double ty)
        {
            tx = x; ty = y;
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return false;
            int rc = (int)Math.Ceiling(reach / g.CellU), cx = World2D.Idx(x, N), cy = World2D.Idx(y, N);
            double best = reach;
            bool found = false;
            for (int dy = -rc; dy <= rc; dy++)
                for (int dx = -rc; dx <= rc; dx++)
                {
                    int ix = cx + dx, iy = cy + dy;
                    if (ix < 0 || iy < 0 || ix >= N || iy >= N) continue;
                    int c = iy * N + ix;
                    if (g.Heat[c] != 0 || g.Wet[c] == 2 || g.Cliff[c] != 0) continue;
                    double d = World2D.DistU(v.Span, x, y, CellCX(c), CellCY(c));
                    if (d < best && World2DFoot.OpenFor(v, CellCX(c), CellCY(c))) { best = d; tx = CellCX(c); ty = CellCY(c); found = true; }
                }
            return found;
        }

        // ------------------------------------------------------------------ pools and channels

        public static int PoolCount(ValeShared v) { return v != null && v.Ground != null ? v.Ground.Pools.Length : 0; }

        /// <summary>The pools that hold water (not lava).</summary>
        public static int WaterPoolCount(ValeShared v)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return 0;
            int n = 0;
            for (int i = 0; i < g.Pools.Length; i++) if (g.Pools[i].Liq != LiqKind.LAVA && !g.Pools[i].Puddle) n++;
            return n;
        }

        public static bool PoolAt(ValeShared v, int i, out PoolRead p)
        {
            p = default(PoolRead);
            GroundState g = v != null ? v.Ground : null;
            if (g == null || i < 0 || i >= g.Pools.Length) return false;
            GroundPool q = g.Pools[i];
            int wet = 0, deep = 0;
            for (int j = 0; j < q.Cells.Length; j++) { int c = q.Cells[j]; if (g.Wet[c] != 0) wet++; if (g.Wet[c] == 2) deep++; }
            p.Level = q.Level; p.Lmin = q.Lmin; p.Spill = q.Spill; p.Usual = q.Usual;
            p.X = q.X; p.Y = q.Y; p.Rx = q.Rx; p.Ry = q.Ry;
            p.Wet = wet; p.Deep = deep; p.Cells = q.Cells.Length; p.Puddle = q.Puddle;
            p.Liq = q.Liq; p.Lava = q.Liq == LiqKind.LAVA;
            return true;
        }

        public static int ChannelCount(ValeShared v) { return v != null && v.Ground != null ? v.Ground.Chans.Length : 0; }

        /// <summary>The channel whose band holds (x, y); -1 off every stream.</summary>
        public static int ChannelOf(ValeShared v, double x, double y)
        {
            int c = Cell(v, x, y, out GroundState g);
            return c < 0 ? -1 : g.ChanOf[c];
        }

        public static int ChannelPts(ValeShared v, int c)
        {
            GroundState g = v != null ? v.Ground : null;
            return g == null || c < 0 || c >= g.Chans.Length ? 0 : g.Chans[c].X.Length;
        }

        /// <summary>Point i of channel c: where it is, its bed, its water's surface, its width,
        /// and whether the stream sinks into the ground there (its last point, no pool below).</summary>
        public static bool ChannelAt(ValeShared v, int c, int i, out double x, out double y, out double bed, out double surf, out double w, out bool sink)
        {
            x = y = bed = surf = w = 0; sink = false;
            GroundState g = v != null ? v.Ground : null;
            if (g == null || c < 0 || c >= g.Chans.Length || i < 0 || i >= g.Chans[c].X.Length) return false;
            GroundChan ch = g.Chans[c];
            x = ch.X[i]; y = ch.Y[i]; w = ch.W;
            int cell = CellOf(x, y);
            double top = g.ChanOf[cell] == c && !double.IsNaN(g.ChanBed[cell]) ? g.ChanBed[cell] + BedDepth(ch, ch.Arc[i]) : Y(v, x, y);
            bed = top - BedDepth(ch, ch.Arc[i]);
            surf = Math.Max(bed, top - ch.Depth + WaterDepth(g, c));
            sink = i == ch.X.Length - 1 && (ch.To < 0 || ch.To >= g.Pools.Length);
            return true;
        }

        /// <summary>The depth of the water a channel carries now.</summary>
        public static double ChannelDepth(ValeShared v, int c)
        {
            GroundState g = v != null ? v.Ground : null;
            return g == null || c < 0 || c >= g.Chans.Length ? 0 : WaterDepth(g, c);
        }

        /// <summary>The water's depth over the ford (0 where the channel has none).</summary>
        public static double FordDepth(ValeShared v, int c)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null || c < 0 || c >= g.Chans.Length) return 0;
            GroundChan ch = g.Chans[c];
            if (ch.FordAt < 0) return WaterDepth(g, c);
            return Math.Max(0, WaterDepth(g, c) - Math.Min(ch.FordRise, ch.Depth - 0.02));
        }

        public static bool FordPoint(ValeShared v, int c, out double x, out double y)
        {
            x = y = 0;
            GroundState g = v != null ? v.Ground : null;
            if (g == null || c < 0 || c >= g.Chans.Length || g.Chans[c].FordAt < 0) return false;
            x = g.Chans[c].X[g.Chans[c].FordAt]; y = g.Chans[c].Y[g.Chans[c].FordAt];
            return true;
        }

        // ------------------------------------------------------------------ landmarks and marks

        public static int GiantCount(ValeShared v) { return v != null && v.Ground != null ? v.Ground.Giants.Length : 0; }

        public static bool GiantAt(ValeShared v, int i, out GiantRead g)
        {
            g = default(GiantRead);
            GroundState s = v != null ? v.Ground : null;
            if (s == null || i < 0 || i >= s.Giants.Length) return false;
            g = s.Giants[i];
            return true;
        }

        public static int MarkCount(ValeShared v)
        {
            GroundState g = v != null ? v.Ground : null;
            return g == null ? 0 : Math.Min(GroundSpec.MAX_MARKS, g.Spec.Marks.Length / GroundSpec.MARK);
        }

        /// <summary>Mark i: its kind (<see cref="MarkKind"/>), place and radius; false for an
        /// empty slot.</summary>
        public static bool MarkAt(ValeShared v, int i, out int kind, out double x, out double y, out double r)
        {
            kind = -1; x = y = r = 0;
            if (i < 0 || i >= MarkCount(v)) return false;
            double[] m = v.Ground.Spec.Marks;
            int o = i * GroundSpec.MARK;
            if (!(m[o] >= 0) || m[o] >= MarkKind.COUNT) return false;
            kind = (int)m[o]; x = Js.Clamp01(m[o + 1]); y = Js.Clamp01(m[o + 2]); r = Math.Max(0, m[o + 3]);
            return true;
        }

        public static int DenSiteCount(ValeShared v) { return v != null && v.Ground != null ? v.Ground.DenSites.Length : 0; }

        /// <summary>Den site i: the mouth a buddy settles at, its reach, and its den kind.</summary>
        internal static bool DenSite(ValeShared v, int i, out double x, out double y, out double r, out int den)
        {
            x = y = r = 0; den = DenKind.NONE;
            GroundState g = v != null ? v.Ground : null;
            if (g == null || i < 0 || i >= g.DenSites.Length) return false;
            int s = g.DenSites[i];
            if (s < 1000)
            {
                GiantRead gi = g.Giants[s];
                // The mouth: just outside the landmark's body, facing the way it is turned.
                double d = (gi.R + 0.8) / v.Span;
                x = World2D.ClampWall(gi.X + Math.Sin(gi.Rot) * d);
                y = World2D.ClampWall(gi.Y + Math.Cos(gi.Rot) * d);
                r = Math.Max(1.5, gi.R);
                den = gi.Kind == GiantKind.OVERHANG ? DenKind.OVERHANG : gi.Kind == GiantKind.GROTTO ? DenKind.GROTTO : DenKind.TUBE;
                return true;
            }
            if (!MarkAt(v, s - 1000, out int kind, out x, out y, out r)) return false;
            den = kind == MarkKind.CAVE ? DenKind.CAVE : DenKind.SHELTER;
            r = Math.Max(1.5, r);
            return true;
        }

        // ------------------------------------------------------------------ decks

        /// <summary>The deck whose boards are over (x, y); -1 for none.</summary>
        public static int DeckUnder(ValeShared v, double x, double y)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return -1;
            for (int i = 0; i < g.Decks.Length; i++) if (OnDeck(v, i, x, y)) return i;
            return -1;
        }

        public static void DeckAt(ValeShared v, int i, out DeckRead d)
        {
            d = default(DeckRead);
            d.CellA = d.CellB = -1;
            GroundState g = v != null ? v.Ground : null;
            if (g == null || i < 0 || i >= g.Decks.Length) return;
            GroundDeck k = g.Decks[i];
            d.AX = k.AX; d.AY = k.AY; d.BX = k.BX; d.BY = k.BY; d.W = k.W; d.ZA = k.ZA; d.ZB = k.ZB;
            d.Sag = k.Sag; d.Len = k.Len; d.Form = k.Form; d.CellA = k.CellA; d.CellB = k.CellB;
        }

        static GroundDeck DeckOf(ValeShared v, int deck)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null || deck < 0 || deck >= g.Decks.Length || g.Decks[deck].CellA < 0) return null;
            return g.Decks[deck];
        }

        /// <summary>Whether (x, y) lies on the deck's boards.</summary>
        public static bool OnDeck(ValeShared v, int deck, double x, double y)
        {
            GroundDeck k = DeckOf(v, deck);
            if (k == null || !Js.IsFinite(x) || !Js.IsFinite(y)) return false;
            double d = DeckDist(k, v.Span, x, y, out double along);
            return along >= 0 && along <= k.Len && d <= k.W * 0.5;
        }

        /// <summary>The boards' height at (x, y): from one end's height to the other's, sagging
        /// in the middle.</summary>
        public static double DeckY(ValeShared v, int deck, double x, double y)
        {
            GroundDeck k = DeckOf(v, deck);
            if (k == null) return Y(v, x, y);
            DeckDist(k, v.Span, x, y, out double along);
            double t = k.Len > 0 ? Math.Max(0, Math.Min(1, along / k.Len)) : 0;
            return k.ZA + (k.ZB - k.ZA) * t - k.Sag * 4 * t * (1 - t);
        }

        /// <summary>How far along the deck from its A end (units).</summary>
        public static double DeckAlong(ValeShared v, int deck, double x, double y)
        {
            GroundDeck k = DeckOf(v, deck);
            if (k == null) return 0;
            DeckDist(k, v.Span, x, y, out double along);
            return Math.Max(0, Math.Min(k.Len, along));
        }

        /// <summary>Which end of the deck (x, y) stands at: 0 the A end, 1 the B end, -1
        /// neither.</summary>
        public static int DeckEndOf(ValeShared v, int deck, double x, double y)
        {
            GroundDeck k = DeckOf(v, deck);
            if (k == null) return -1;
            double d = DeckDist(k, v.Span, x, y, out double along);
            if (d > k.W * 0.5 + 0.6) return -1;
            double reach = Math.Max(0.8, k.W * 0.5);
            if (along <= reach) return 0;
            if (along >= k.Len - reach) return 1;
            return -1;
        }

        /// <summary>Whether a step from (x0, y0) to (x1, y1) heads into the deck from its end.</summary>
        public static bool DeckInward(ValeShared v, int deck, double x0, double y0, double x1, double y1)
        {
            GroundDeck k = DeckOf(v, deck);
            if (k == null) return false;
            int end = DeckEndOf(v, deck, x0, y0);
            double s = (x1 - x0) * k.DX + (y1 - y0) * k.DY;
            return end == 0 ? s > 0 : end == 1 ? s < 0 : false;
        }

        /// <summary>Any deck's boards within r units.</summary>
        public static bool DeckNear(ValeShared v, double x, double y, double r)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return false;
            for (int i = 0; i < g.Decks.Length; i++)
            {
                GroundDeck k = g.Decks[i];
                if (k.CellA < 0) continue;
                double d = DeckDist(k, v.Span, x, y, out double along);
                double over = along < 0 ? -along : along > k.Len ? along - k.Len : 0;
                if (Math.Sqrt(d * d + over * over) <= r + k.W * 0.5) return true;
            }
            return false;
        }

        /// <summary>A thing let go up on a deck does not stay on the boards: it comes down off
        /// the nearer end.</summary>
        public static void DeckDrop(ValeShared v, World w, ref double x, ref double y)
        {
            int deck = DeckUnder(v, x, y);
            GroundDeck k = DeckOf(v, deck);
            if (k == null) return;
            DeckDist(k, v.Span, x, y, out double along);
            double off = (k.W * 0.5 + 0.6) / v.Span;
            if (along <= k.Len * 0.5) { x = World2D.ClampWall(k.AX - k.DX * off); y = World2D.ClampWall(k.AY - k.DY * off); }
            else { x = World2D.ClampWall(k.BX + k.DX * off); y = World2D.ClampWall(k.BY + k.DY * off); }
        }

        /// <summary>The decks as walking links: groups of four (from cell, to cell, tread cost
        /// in cells, deck index), each deck both ways; null when there are no decks.</summary>
        public static int[] LinksOf(ValeShared v) { return v != null && v.Ground != null ? v.Ground.Links : null; }

        // ------------------------------------------------------------------ the ways

        /// <summary>Whether a straight walk from (x0, y0) to (x1, y1) crosses no ground nobody
        /// walks (deep water, lava, a cliff).</summary>
        public static bool LineClear(ValeShared v, double x0, double y0, double x1, double y1)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null) return true;
            double ax = x1 - x0, ay = y1 - y0;
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(ax * ax + ay * ay) * N * 3));
            for (int i = 1; i <= steps; i++)
            {
                double t = (double)i / steps;
                if (SolidAt(v, x0 + ax * t, y0 + ay * t)) return false;
            }
            return true;
        }

        /// <summary>Marks the ground nobody walks into a 64 x 64 walking grid (non-zero is
        /// shut).</summary>
        public static void RasterInto(ValeShared v, byte[] grid)
        {
            GroundState g = v != null ? v.Ground : null;
            if (g == null || grid == null || grid.Length != N * N) return;
            for (int c = 0; c < N * N; c++)
                if (g.Exempt[c] == 0 && (g.Wet[c] == 2 || g.Lava[c] != 0 || g.Cliff[c] != 0) && grid[c] == 0) grid[c] = 1;
        }
    }
}
