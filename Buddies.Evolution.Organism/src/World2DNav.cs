/*
 * Steers an organism toward a target over a coarse passability grid by following breadth-first
 * distance fields that count cell steps to the goal. Steer2D sends organisms standing on a deck to
 * SteerDeck and all others to SteerGround. SteerGround goes straight when the line is clear;
 * otherwise it fetches a field for the goal cell from FieldFor, boards a deck when a link beats
 * walking, and else walks downhill, aiming at the farthest cell ahead that is in sight. Fields
 * live in a per-thread cache of CACHE slots, reused least-recently-used first. FieldFrom and
 * WayCells expose a field built toward the organism itself for distance queries.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>Steering over the whole-map passability field.</summary>
    public static class World2DNav
    {
        /// <summary>
        /// Samples taken per cell width along a line in LineOpen, so thin walls are not stepped
        /// over between samples.
        /// </summary>
        public const int LOS_PER_CELL = 3;
        /// <summary>
        /// Upper bound on downhill steps SteerGround looks ahead when picking a visible aim point.
        /// </summary>
        public const int PULL_CELLS = 8;
        /// <summary>
        /// How many Chebyshev rings the field builders search outward from a walled goal for open
        /// cells to seed from.
        /// </summary>
        public const int SEED_RINGS = 16;
        /// <summary>
        /// One cached distance field. Grid, Stamp, Cell and Links together form its key, and Used
        /// holds the clock value of its last use for eviction. Dist is indexed y*N+x and holds cell
        /// steps to the goal, with NO_WAY for walls and unreached cells.
        /// </summary>
        private sealed class Field
        {
            public byte[] Grid;
            public long Stamp;
            public long Used;
            public int[] Links;
            /// <summary>
            /// -1 never equals a grid index, so a fresh slot cannot produce a cache hit.
            /// </summary>
            public int Cell = -1;
            public ushort[] Dist = new ushort[Passability.COARSE_N * Passability.COARSE_N];
        }

        private const int CACHE = 12;
        private const ushort FAR = ushort.MaxValue;
        /// <summary>
        /// Thread-static, so each thread keeps its own cache, queue and clock, and a rebuild on one
        /// thread never touches another thread's arrays.
        /// </summary>
        [ThreadStatic] private static Field[] _cache;
        [ThreadStatic] private static int[] _queue;
        [ThreadStatic] private static long _clock;
        public const int ESCAPE_RINGS = 4;
        /// <summary>
        /// Equal to ushort.MaxValue, the largest Dist value, so searches that start their best at
        /// NO_WAY and need a strictly lower value never pick an unreachable cell.
        /// </summary>
        public const int NO_WAY = 65535;

        /// <summary>
        /// Paired with OY: the first four offsets are straight steps and the last four are
        /// diagonals.
        /// </summary>
        private static readonly int[] OX = { 1, -1, 0, 0, 1, -1, 1, -1 };
        private static readonly int[] OY = { 0, 0, 1, -1, 1, 1, -1, -1 };

        /// <summary>Whether a straight line crosses no wall cell of the grid, sampled LOS_PER_CELL times per
        /// cell; true where there is no full grid.</summary>
        public static bool LineOpen(byte[] grid, double x0, double y0, double x1, double y1)
        {
            if (grid == null || grid.Length != Passability.COARSE_N * Passability.COARSE_N) return true;
            double ax = x1 - x0, ay = y1 - y0;
            // Samples scale with the line's length in cells. For example, a line spanning 2.4
            // cells gives ceil(2.4*3) = 8 samples; a zero-length line still gets one.
            int steps = (int)Math.Ceiling(Math.Sqrt(ax * ax + ay * ay) * Passability.COARSE_N * LOS_PER_CELL);
            if (steps < 1) steps = 1;
            // Starting at 1 skips the start point itself, while t reaches 1 so the end point is
            // tested.
            for (int i = 1; i <= steps; i++)
            {
                double t = (double)i / steps;
                if (grid[World2D.GridIndex(x0 + ax * t, y0 + ay * t)] != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Same steering with the deck move discarded.
        /// </summary>
        public static bool Steer2D(World w, double tx, double ty, out double dx, out double dy)
        {
            int deck;
            return Steer2D(w, tx, ty, out dx, out dy, out deck);
        }

        /// <summary>Direction toward the target. <paramref name="deckMove"/> is -(deck+1) when stepping off a
        /// deck and deck+1 when boarding one, otherwise 0.</summary>
        public static bool Steer2D(World w, double tx, double ty, out double dx, out double dy, out int deckMove)
        {
            deckMove = 0;
            ValeShared v = w.Shared;
            int[] links = v != null && v.Ground != null ? Ground.LinksOf(v) : null;
            // Deck handling only applies off level 0 and when links exist; otherwise deck is -1
            // and ground steering runs.
            bool gateway = w.Lv != 0 && links != null;
            int deck = gateway ? Ground.DeckUnder(v, w.X, w.Y) : -1;
            return deck >= 0
                ? SteerDeck(w, v, deck, tx, ty, links, out dx, out dy, out deckMove)
                : SteerGround(w, tx, ty, links, out dx, out dy, out deckMove);
        }

        /// <summary>Steering while on a deck: head for whichever end leads to the target more cheaply.</summary>
        private static bool SteerDeck(World w, ValeShared v, int deck, double tx, double ty, int[] links,
            out double dx, out double dy, out int deckMove)
        {
            deckMove = 0;
            DeckRead d;
            Ground.DeckAt(v, deck, out d);
            // The target is THIS deck, on the same level - walk it like any open ground.
            bool own = Ground.OnDeck(v, deck, tx, ty)
                       && Math.Abs(Ground.DeckY(v, deck, tx, ty) - Ground.Y(v, tx, ty)) <= 1.5;
            if (own) return World2D.Unit(tx - w.X, ty - w.Y, out dx, out dy);

            byte[] grid = World2D.GridOf(w);
            // Distance along the deck measured from end A, since walking back to A costs D and
            // walking on to B costs Len - D.
            double D = Ground.DeckAlong(v, deck, w.X, w.Y);
            double costA = int.MaxValue, costB = int.MaxValue;
            if (grid != null && grid.Length == Passability.COARSE_N * Passability.COARSE_N)
            {
                Field f = FieldFor(World2DFoot.NavGrid(v, grid, out long stamp), stamp, World2D.GridIndex(tx, ty), links);
                // Turns deck length into cell steps so it can be added to field values. For
                // example, D = 3*df adds 3 to end A's field value.
                double df = v.Span / 64.0;
                // NO_WAY ends stay at int.MaxValue, so an unreachable end loses to any reachable
                // one.
                if (d.CellA >= 0 && f.Dist[d.CellA] != NO_WAY) costA = f.Dist[d.CellA] + D / df;
                if (d.CellB >= 0 && f.Dist[d.CellB] != NO_WAY) costB = f.Dist[d.CellB] + (d.Len - D) / df;
            }
            // With no field reading for either end, head for the nearer one.
            if (costA == int.MaxValue && costB == int.MaxValue)
            {
                costA = D;
                costB = d.Len - D;
            }
            // A tie goes to end A.
            bool endA = costA <= costB;
            double ex = endA ? d.AX : d.BX, ey = endA ? d.AY : d.BY;

            // Already at the chosen end: step off when the ground leads on without boarding another deck.
            if (Ground.DeckEndOf(v, deck, w.X, w.Y) == (endA ? 0 : 1)
                && SteerGround(w, tx, ty, links, out double gx, out double gy, out int m) && m == 0)
            {
                // Negative deck-plus-one encodes stepping off, so deck 0 still gives a nonzero
                // move of -1.
                deckMove = -(deck + 1);
                dx = gx; dy = gy;
                return true;
            }
            // Not yet at the chosen end, or the ground route would board another deck: keep
            // walking toward the end's coordinates.
            return World2D.Unit(ex - w.X, ey - w.Y, out dx, out dy);
        }

        private static bool SteerGround(World w, double tx, double ty, int[] links, out double dx, out double dy,
            out int deckMove)
        {
            deckMove = 0;
            byte[] grid = World2D.GridOf(w);
            ValeShared v = w.Shared;

            // DoorWay may rewrite the target first, so every later check and the straight-line
            // fallbacks use the adjusted target.
            if (v != null && v.Hearth != null) Hearth.DoorWay(v, w, ref tx, ref ty);
            if (grid == null || grid.Length != Passability.COARSE_N * Passability.COARSE_N
                || World2DFoot.LineClear(v, grid, w.X, w.Y, tx, ty))
                return World2D.Unit(tx - w.X, ty - w.Y, out dx, out dy);

            byte[] nav = World2DFoot.NavGrid(v, grid, out long stamp);
            int N = Passability.COARSE_N;
            int me = World2D.GridIndex(w.X, w.Y);
            int goal = World2D.GridIndex(tx, ty);
            // Same coarse cell: the field cannot say more, so head straight for the exact target.
            if (me == goal)
                return World2D.Unit(tx - w.X, ty - w.Y, out dx, out dy);

            Field field = FieldFor(nav, stamp, goal, links);

            // A deck link that beats walking on takes precedence.
            int board = links != null && field.Dist[me] != NO_WAY ? Board(nav, field.Dist, links, me, N) : -1;
            if (board >= 0)
            {
                Ground.DeckAt(v, board, out DeckRead d);
                // Boarding aims at the deck's opposite end from the cell the organism stands on.
                bool nearA = me == d.CellA;
                deckMove = board + 1;
                return World2D.Unit((nearA ? d.BX : d.AX) - w.X, (nearA ? d.BY : d.AY) - w.Y, out dx, out dy);
            }

            int here = me;
            // The organism's own cell has no field value, so a reachable starting cell must be
            // found nearby.
            if (field.Dist[me] == NO_WAY)
            {
                here = -1;
                ushort best = NO_WAY;
                for (int k = 0; k < 8; k++)
                {
                    int ox = me % N + OX[k], oy = me / N + OY[k];
                    if (ox < 0 || oy < 0 || ox >= N || oy >= N) continue;
                    int o = oy * N + ox;
                    // The neighbour must be open, lower than the best so far, and visible from the
                    // exact position, since no corner rule is applied here.
                    if (nav[o] == 0 && field.Dist[o] < best
                        && World2DFoot.LineClear(v, grid, w.X, w.Y, (ox + 0.5) / N, (oy + 0.5) / N))
                    {
                        best = field.Dist[o];
                        here = o;
                    }
                }
                // The wider ring search runs only when a Hearth exists; without one the organism
                // heads straight for the target.
                if (here < 0 && v != null && v.Hearth != null)
                    here = Escape(v, grid, nav, field.Dist, w, me, N);
                if (here < 0)
                    return World2D.Unit(tx - w.X, ty - w.Y, out dx, out dy);
            }

            // -1 means no aim point in sight yet. A neighbour chosen above is already known to be
            // visible.
            int point = here == me ? -1 : here;
            // Walks strictly downhill from the start for at most PULL_CELLS steps, stopping at the
            // goal. Each visible cell replaces the aim point; the first hidden cell after a
            // visible one ends the walk. For example, if cells at steps 1 to 3 are visible and
            // step 4 is not, the aim is step 3.
            for (int i = 0; i < PULL_CELLS; i++)
            {
                if (field.Dist[here] == 0) break;
                int down = Down(nav, field.Dist, here, N);
                if (down < 0 || field.Dist[down] >= field.Dist[here]) break;
                here = down;
                double gx = (here % N + 0.5) / N, gy = (here / N + 0.5) / N;
                if (World2DFoot.LineClear(v, grid, w.X, w.Y, gx, gy)) point = here;
                else if (point >= 0) break;
            }
            // Nothing ahead was in sight: fall back to the lowest neighbour of the organism's own
            // cell, visible or not.
            if (point < 0)
            {
                point = Down(nav, field.Dist, me, N);
                if (point < 0)
                {
                    // No reachable neighbour at all: head straight for the target.
                    dx = tx - w.X; dy = ty - w.Y;
                    return World2D.Unit(dx, dy, out dx, out dy);
                }
            }
            // Reached the goal's own cell: aim straight there rather than at its centre.
            if (field.Dist[point] == 0 && World2DFoot.LineClear(v, grid, w.X, w.Y, tx, ty))
                return World2D.Unit(tx - w.X, ty - w.Y, out dx, out dy);
            // Cell centres are (index + 0.5)/N, so positions are in map units where one cell spans
            // 1/N.
            return World2D.Unit((point % N + 0.5) / N - w.X, (point / N + 0.5) / N - w.Y, out dx, out dy);
        }

        /// <summary>The deck whose link from this cell is cheaper than walking on, or -1.</summary>
        private static int Board(byte[] nav, ushort[] dist, int[] links, int me, int N)
        {
            // Cheapest walking option: a reachable open neighbour's value plus one step, or NO_WAY
            // when there is none.
            int walk = NO_WAY;
            int mx = me % N, my = me / N;
            for (int k = 0; k < 8; k++)
            {
                int ox = OX[k], oy = OY[k], gx = mx + ox, gy = my + oy;
                if (gx < 0 || gy < 0 || gx >= N || gy >= N) continue;
                // A diagonal counts only when both orthogonal cells beside it are open.
                if (ox != 0 && oy != 0 && (nav[my * N + gx] != 0 || nav[gy * N + mx] != 0)) continue;
                int n = gy * N + gx;
                if (nav[n] == 0 && dist[n] != NO_WAY && dist[n] + 1 < walk) walk = dist[n] + 1;
            }
            // A link counts only when its far end plus its tread cost beats the cheapest walking step.
            int best = -1, bestCost = walk;
            // Links are flat groups of four: from-cell, to-cell, tread cost, deck index. Trailing
            // entries short of a full group are ignored.
            for (int k = 0; k + 3 < links.Length; k += 4)
            {
                if (links[k] != me) continue;
                int o = links[k + 1];
                if (dist[o] == NO_WAY) continue;
                int c = dist[o] + links[k + 2];
                // Must strictly beat the best so far. For example, with walk = 21, a link to a
                // cell valued 5 with cost 10 gives 15 and wins.
                if (c >= bestCost) continue;
                bestCost = c;
                // The fourth slot is the deck index, which the caller turns into the boarding
                // move.
                best = links[k + 3];
            }
            return best;
        }

        /// <summary>When no neighbour leads anywhere, the cheapest open cell in visible line on the nearest ring
        /// (from 2 up to ESCAPE_RINGS) around this cell, or -1.</summary>
        private static int Escape(ValeShared v, byte[] grid, byte[] nav, ushort[] dist, World w, int me, int N)
        {
            int gx = me % N, gy = me / N;
            // Starts at ring 2 because the caller has already tried the eight neighbours of ring
            // 1.
            for (int r = 2; r <= ESCAPE_RINGS; r++)
            {
                int best = -1; ushort bestCost = NO_WAY;
                for (int oy = gy - r; oy <= gy + r; oy++)
                    for (int ox = gx - r; ox <= gx + r; ox++)
                    {
                        if (ox < 0 || oy < 0 || ox >= N || oy >= N) continue;
                        // Keeps only cells on the square ring at Chebyshev distance r.
                        if (Math.Max(Math.Abs(ox - gx), Math.Abs(oy - gy)) != r) continue;
                        int c = oy * N + ox;
                        if (nav[c] != 0 || dist[c] >= bestCost) continue;
                        if (!World2DFoot.LineClear(v, grid, w.X, w.Y, (ox + .5) / N, (oy + .5) / N)) continue;
                        bestCost = dist[c];
                        best = c;
                    }
                // The nearest ring with any visible reachable cell wins, even if a farther ring
                // holds a lower value.
                if (best >= 0) return best;
            }
            return -1;
        }

        /// <summary>Lowest open neighbour; a diagonal does not cut past a wall.</summary>
        private static int Down(byte[] grid, ushort[] dist, int c, int N)
        {
            int x = c % N, y = c / N;
            int best = -1; ushort bestD = ushort.MaxValue;
            for (int k = 0; k < 8; k++)
            {
                int ox = OX[k], oy = OY[k];
                int nx = x + ox, ny = y + oy;
                if (nx < 0 || ny < 0 || nx >= N || ny >= N) continue;
                if (ox != 0 && oy != 0 && (grid[y * N + nx] != 0 || grid[ny * N + x] != 0)) continue;
                int n = ny * N + nx;
                // bestD starts at NO_WAY, so unreachable neighbours are never chosen and -1 means
                // none is reachable.
                if (grid[n] == 0 && dist[n] < bestD) { bestD = dist[n]; best = n; }
            }
            return best;
        }

        /// <summary>The distance field toward where the organism now stands, or null without a full grid.</summary>
        public static ushort[] FieldFrom(World w)
        {
            byte[] grid = World2D.GridOf(w);
            if (grid == null || grid.Length != Passability.COARSE_N * Passability.COARSE_N) return null;
            byte[] nav = World2DFoot.NavGrid(w.Shared, grid, out long stamp);
            // The array belongs to a cache slot and is refilled in place once a later FieldFor on
            // this thread evicts that slot.
            return FieldFor(nav, stamp, World2D.GridIndex(w.X, w.Y),
                w.Shared != null && w.Shared.Ground != null ? Ground.LinksOf(w.Shared) : null).Dist;
        }

        /// <summary>Cells of walking from a point to the goal of a field in hand (FieldFrom): the lowest value
        /// in the point's cell and its neighbours, NO_WAY when there is no way, 0 without a field.</summary>
        public static int WayCells(ushort[] dist, double x, double y)
        {
            if (dist == null) return 0;
            int N = Passability.COARSE_N, me = World2D.GridIndex(x, y), mx = me % N, my = me / N;
            // Scans the 3x3 block including the point's own cell without the corner rule; wall
            // cells hold NO_WAY, so only reachable open cells can lower the result.
            int best = NO_WAY;
            for (int oy = -1; oy <= 1; oy++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    int cx = mx + ox, cy = my + oy;
                    if (cx < 0 || cy < 0 || cx >= N || cy >= N) continue;
                    int d = dist[cy * N + cx];
                    if (d < best) best = d;
                }
            return best;
        }

        /// <summary>
        /// Pending link arrivals for BfsLinks: cell in _pc and cost in _pd, with a fixed capacity
        /// of 64 per thread.
        /// </summary>
        [ThreadStatic] private static int[] _pc, _pd;

        /// <summary>
        /// Looks up or builds a field without deck links.
        /// </summary>
        private static Field FieldFor(byte[] grid, long stamp, int goal)
        {
            return FieldFor(grid, stamp, goal, null);
        }

        /// <summary>The shared field for a goal cell. Keyed by grid reference AND stamp: the stamp is a version
        /// and only means it for one grid, so it joins the key rather than standing for it. Links joins too -
        /// a field is built with them or without them.</summary>
        private static Field FieldFor(byte[] grid, long stamp, int goal, int[] links)
        {
            // First use on a thread allocates every slot and the queue, sized for one entry per
            // grid cell.
            if (_cache == null)
            {
                _cache = new Field[CACHE];
                for (int i = 0; i < CACHE; i++) _cache[i] = new Field();
                _queue = new int[Passability.COARSE_N * Passability.COARSE_N];
            }
            // Every call advances the clock, so Used values order slots by how recently they were
            // hit or built.
            _clock++;
            Field f = _cache[0];
            for (int i = 0; i < CACHE; i++)
            {
                Field c = _cache[i];
                // Grid and links match by reference, not by content.
                if (c.Cell == goal && c.Stamp == stamp && c.Grid == grid && c.Links == links) { c.Used = _clock; return c; }
                // Tracks the least recently used slot. Fresh slots have Used 0 and are filled
                // before any built one is evicted.
                if (c.Used < f.Used) f = c;
            }
            // The rebuild writes into the evicted slot's own Dist array.
            if (links == null) Bfs(grid, goal, f.Dist);
            else BfsLinks(grid, goal, f.Dist, links);
            f.Grid = grid; f.Stamp = stamp; f.Cell = goal; f.Used = _clock; f.Links = links;
            return f;
        }

        /// <summary>Distance to goal with link tread costs: a breadth-first wave over open cells, with arrivals
        /// over links held in a small pending set and settled in cost order.</summary>
        private static void BfsLinks(byte[] grid, int goal, ushort[] dist, int[] links)
        {
            int N = Passability.COARSE_N;
            int head = 0, tail = 0, np = 0;
            int[] q = _queue;
            if (_pc == null) { _pc = new int[64]; _pd = new int[64]; }
            for (int i = 0; i < dist.Length; i++) dist[i] = NO_WAY;
            // Same seeding as Bfs: an open goal costs 0, else the nearest ring with open cells is
            // seeded at 0.
            if (grid[goal] == 0) { dist[goal] = 0; q[tail++] = goal; }
            else
            {
                int gx = goal % N, gy = goal / N;
                // The tail == 0 condition stops after the first ring that seeds anything. With no
                // open cell within SEED_RINGS, every value stays NO_WAY.
                for (int R = 1; R <= SEED_RINGS && tail == 0; R++)
                    for (int oy = gy - R; oy <= gy + R; oy++)
                        for (int ox = gx - R; ox <= gx + R; ox++)
                        {
                            if (ox < 0 || oy < 0 || ox >= N || oy >= N) continue;
                            if (Math.Max(Math.Abs(ox - gx), Math.Abs(oy - gy)) != R) continue;
                            int c = oy * N + ox;
                            if (grid[c] == 0) { dist[c] = 0; q[tail++] = c; }
                        }
            }
            // Merges two sources in cost order: the queue, whose values rise in unit steps, and
            // the unordered pending set, scanned for its cheapest entry each turn.
            while (true)
            {
                int b = -1;
                for (int i = 0; i < np; i++) if (b < 0 || _pd[i] < _pd[b]) b = i;
                // A pending arrival is settled first when the queue is empty or its cost does not
                // exceed the queue head's value.
                if (b >= 0 && (head >= tail || _pd[b] <= dist[q[head]]))
                {
                    int c = _pc[b], d = _pd[b];
                    // Removes the entry by moving the last one into its place.
                    np--; _pc[b] = _pc[np]; _pd[b] = _pd[np];
                    // A cheaper value was already set since this arrival was recorded, so it is
                    // dropped.
                    if (dist[c] <= d) continue;
                    dist[c] = (ushort)d;
                    // Link-settled cells are expanded at once rather than queued, so the queue
                    // still holds each cell at most once.
                    ExpandL(grid, dist, c, q, ref tail, links, ref np);
                    continue;
                }
                if (head >= tail) break;
                ExpandL(grid, dist, q[head++], q, ref tail, links, ref np);
            }
        }

        private static void ExpandL(byte[] grid, ushort[] dist, int c, int[] q, ref int tail,
            int[] links, ref int np)
        {
            int N = Passability.COARSE_N;
            int cx = c % N, cy = c / N;
            // Every neighbour, diagonal or straight, costs one step more than this cell.
            ushort d = (ushort)(dist[c] + 1);
            for (int k = 0; k < 8; k++)
            {
                int ox = OX[k], oy = OY[k], nx = cx + ox, ny = cy + oy;
                if (nx < 0 || ny < 0 || nx >= N || ny >= N) continue;
                if (ox != 0 && oy != 0 && (grid[cy * N + nx] != 0 || grid[ny * N + cx] != 0)) continue;
                int n = ny * N + nx;
                // Only unvisited open cells are queued, which keeps the queue within N*N entries.
                if (grid[n] != 0 || dist[n] != NO_WAY) continue;
                dist[n] = d;
                q[tail++] = n;
            }
            for (int k = 0; k + 3 < links.Length; k += 4)
            {
                if (links[k] != c) continue;
                int to = links[k + 1], nd = dist[c] + links[k + 2];
                // An arrival is recorded only if its far cell is open, its cost fits below NO_WAY,
                // and it improves that cell. Once 64 arrivals are pending, further ones are not
                // recorded.
                if (grid[to] != 0 || nd >= NO_WAY || dist[to] <= nd || np >= _pc.Length) continue;
                _pc[np] = to; _pd[np] = nd; np++;
            }
        }

        /// <summary>
        /// Plain breadth-first version of BfsLinks: unit steps over the eight neighbours, no links.
        /// </summary>
        private static void Bfs(byte[] grid, int goal, ushort[] dist)
        {
            int N = Passability.COARSE_N;
            int head = 0, tail = 0;
            int[] q = _queue;
            for (int i = 0; i < dist.Length; i++) dist[i] = NO_WAY;
            // A goal inside a wall: seed the nearest ring that has open cells (0 cost) and let the field run
            // outward from there.
            if (grid[goal] == 0) { dist[goal] = 0; q[tail++] = goal; }
            else
            {
                int gx = goal % N, gy = goal / N;
                for (int R = 1; R <= SEED_RINGS; R++)
                {
                    for (int oy = gy - R; oy <= gy + R; oy++)
                        for (int ox = gx - R; ox <= gx + R; ox++)
                        {
                            if (ox < 0 || oy < 0 || ox >= N || oy >= N) continue;
                            if (Math.Max(Math.Abs(ox - gx), Math.Abs(oy - gy)) != R) continue;
                            int c = oy * N + ox;
                            // The != 0 test keeps a cell from being seeded twice.
                            if (grid[c] == 0 && dist[c] != 0) { dist[c] = 0; q[tail++] = c; }
                        }
                    if (tail > 0) break;
                }
            }
            // Cells leave the queue in non-decreasing order of value, so the first value set on a
            // cell is its step count.
            while (head < tail)
            {
                int c = q[head++];
                int cx = c % N, cy = c / N;
                // Diagonals cost one step like straight moves, so values count Chebyshev-style
                // steps.
                ushort d = (ushort)(dist[c] + 1);
                for (int k = 0; k < 8; k++)
                {
                    int ox = OX[k], oy = OY[k];
                    int nx = cx + ox, ny = cy + oy;
                    if (nx < 0 || ny < 0 || nx >= N || ny >= N) continue;
                    // No diagonal past a walled corner.
                    if (ox != 0 && oy != 0 && (grid[cy * N + nx] != 0 || grid[ny * N + cx] != 0)) continue;
                    int n = ny * N + nx;
                    if (grid[n] != 0 || dist[n] != NO_WAY) continue;
                    dist[n] = d;
                    q[tail++] = n;
                }
            }
        }
    }
}
