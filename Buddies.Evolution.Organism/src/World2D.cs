using System;

namespace Buddies.Evolution.Organism
{
    // The 2-D world: the GN×GN grid, the 16×16 cell field, wall distances and field
    // propagation. Everything rides normalised [0,1] coordinates.
    public static class World2D
    {
        // ---- state versions ----
        public const int STATE_VERSION_HEARTH = 44, STATE_VERSION = 45;

        // ---- the grid & the field ----
        public const int GN = 64, CN = 16, N_CELLS = CN * CN;
        public const byte OPEN = 0, BLOCKED = 1, VOID = 2;

        // ---- the arena span ----
        public const double SPAN_DEFAULT = 64, SPAN_MIN = 8, SPAN_MAX = 1024;

        // ---- walls, steps, senses ----
        public const double WALL = 0.02;
        public const double STEP_U = 0.44;
        public const double SENSE_U = 35.0;
        public const double BRAIN_PER_U = 0.015714285714285715;
        public const double REACH_U = 4.454545454545454;
        public const double SOCIAL_U = 20.0;
        public const double MEET_U = 3.4;
        public const double PERSONAL_U = 2.0;
        public const int LANDING_CELLS = 3;

        // ---- the body's socket and hand ----
        public const double HAND_SENSE_U = 20.0;
        public const double HAND_AT_U = 2.6;
        public const double MARK_AT_U = 2.6;
        public const double CAIRN_REACH_U = 2.6;
        public const double CAIRN_PRESENCE_U = 3.4;
        public const double NEST_REACH_U = 2.6;
        public const double NEST_PRESENCE_U = 3.4;
        public const double PUSH_V_U = 0.26, HAND_V_SCALE_U = 12.571428571428573,
                            DISPENSE_GAP_U = 5.727272727272727;

        // ---- company / greeting / threat ----
        public const double COMPANY_CONTACT = 4.0;
        public const int MEET_COOLDOWN = 120;
        public const double MEET_GREET = 160.0;
        public const double HEARD_CALL_CONTACT = 6.0;
        public const double SOCIAL_WANT = 60.0, SOCIAL_SHY = 110.0;
        /// <summary>
        /// Cosine of 45°: a bearing within 45° of the heading counts as facing.
        /// </summary>
        public const double FACE_COS = 0.7071067811865476;                // = Math.SQRT1_2

        // ---- the gift/offer latch ----
        public const int OFFER_TTL = 8;

        // ---- the lift: when a handheld organ may be set down ----
        public const double LIFT_STARTLE = 200.0, LIFT_GREET = 160.0,
                            LIFT_CONTACT = 20.0, SETDOWN_REST = 12.0;

        // ---- the settling latch ----
        public const uint VALE_SALT = 795600081;
        public const int FOUND_TRIES = 16, RESPAWN_TRIES = 8;

        // ---- the pantry ----
        public const int PANTRY_PER_RESIDENT = 4, PANTRY_ROOM = 6;

        public const int ROSTER_BOUND = 1 << 20;
        public const int RECORD_BOUND = 1024;

        // scratch buffer for Propagate2D, reused per thread.
        [System.ThreadStatic]
        private static float[] _scratch;

        // ---- the cast's size ----
        public static readonly int[] FOUND_EXTRA = { 0, 0, 10, 7 };
        public static readonly int[] PANTRY_KINDS = { 0, 0, 10 };
        /// <summary>
        /// FOUND_EXTRA contributes its length (4), not the sum of its entries.
        /// </summary>
        public static readonly int FOUNDERS = Norvanor.LAYOUT.Length + FOUND_EXTRA.Length;

        /// The founder count of the given world: the layout alone when the world has no
        /// shared environment, otherwise FOUNDERS.
        public static int FoundersOf(World w)
        {
            // Without a shared environment the FOUND_EXTRA founders are not counted.
            if (w == null || w.Shared == null)
                return Norvanor.LAYOUT.Length;
            return FOUNDERS;
        }

        // ===================================================================
        // the grid

        /// `floor(v * n)`, clamped to [0, n-1].
        internal static int Idx(double v, int n)
        {
            double c = v * n;
            // Written as !(c >= n - 1) so a NaN coordinate falls through to the first branch and
            // yields index 0 rather than an out-of-range cast. Example: v = 0.999, n = 64 gives c
            // = 63.94, clamped to 63.
            if (!(c >= n - 1))
                return (c >= 0) ? (int)c : 0;
            return n - 1;
        }

        /// Index of the grid cell holding (x, y) — 2-D only (64² hardcoded).
        public static int GridIndex(double x, double y) => Idx(y, GN) * GN + Idx(x, GN);

        /// True when there is no valid grid, or the cell holding (x, y) is OPEN.
        public static bool IsOpen(byte[] grid, double x, double y)
            => grid == null || grid.Length != GN * GN || grid[GridIndex(x, y)] == OPEN;

        /// The grid of a world's shared environment, or null when there is none.
        public static byte[] GridOf(World w)
            => w == null ? null : (w.Shared == null ? null : w.Shared.Grid);

        /// Moves (x, y) to the nearest open cell centre (normalised) when it is not open.
        public static bool SnapOpen(byte[] grid, ref double x, ref double y)
        {
            if (!Js.IsFinite(x) || !Js.IsFinite(y))
                return false;
            if (IsOpen(grid, x, y))
                return true;
            // The search covers only interior cells, so the outer ring of the grid is never
            // chosen. This path is reached only with a valid 64×64 grid, because IsOpen already
            // returned true for a null or wrongly sized one.
            int best = -1;
            double bestD = double.MaxValue;
            for (int iy = 1; iy < GN - 1; iy++)
                for (int ix = 1; ix < GN - 1; ix++)
                    if (grid[iy * GN + ix] == OPEN)
                    {
                        double dx = ((ix + 0.5) / GN) - x, dy = ((iy + 0.5) / GN) - y;
                        double d = dx * dx + dy * dy;
                        // Strict < keeps the first cell found at equal distance, so ties go to the
                        // lowest row, then the lowest column.
                        if (d < bestD)
                        {
                            bestD = d;
                            best = iy * GN + ix;
                        }
                    }
            // No open interior cell exists: x and y are left unchanged.
            if (best < 0)
                return false;
            x = ((best % GN) + 0.5) / GN;
            y = ((best / GN) + 0.5) / GN;
            return true;
        }

        /// Moves (x, y) to the nearest non-void cell centre (normalised) when it lies in a void cell.
        public static bool SnapPad(byte[] grid, ref double x, ref double y)
        {
            if (!Js.IsFinite(x) || !Js.IsFinite(y))
                return false;
            // A missing or wrongly sized grid counts as already padded, matching IsOpen.
            if (grid == null || grid.Length != GN * GN || grid[GridIndex(x, y)] != VOID)
                return true;
            int best = -1;
            double bestD = double.MaxValue;
            for (int iy = 1; iy < GN - 1; iy++)
                for (int ix = 1; ix < GN - 1; ix++)
                    if (grid[iy * GN + ix] != VOID)
                    {
                        double dx = ((ix + 0.5) / GN) - x, dy = ((iy + 0.5) / GN) - y;
                        double d = dx * dx + dy * dy;
                        if (d < bestD)
                        {
                            bestD = d;
                            best = iy * GN + ix;
                        }
                    }
            // No non-void interior cell exists: x and y are left unchanged.
            if (best < 0)
                return false;
            x = ((best % GN) + 0.5) / GN;
            y = ((best / GN) + 0.5) / GN;
            return true;
        }

        /// Clamps a normalised coordinate to [WALL, 1 - WALL].
        public static double ClampWall(double v)
            => (v < WALL) ? WALL : ((v > 1 - WALL) ? (1 - WALL) : v);

        // ===================================================================
        // the field

        /// Index of the field cell holding (x, y).
        public static int Cell(double x, double y) => Idx(y, CN) * CN + Idx(x, CN);

        /// The normalised centre of a field cell.
        public static double CellX(int cell) => ((cell % CN) + 0.5) / CN;
        public static double CellY(int cell) => ((cell / CN) + 0.5) / CN;

        /// <summary>
        /// A field is valid only at exactly CN×CN entries; any other length turns every field call
        /// into a no-op.
        /// </summary>
        private static bool Field(float[] ca) => ca != null && ca.Length == N_CELLS;

        /// Adds `emit` to the cell holding (x, y), capped at 255.
        public static void EmitAt2D(float[] ca, double x, double y, double emit)
        {
            if (!Field(ca))
                return;
            int i = Cell(x, y);
            double v = ca[i] + emit;
            // Only the upper end is capped; a negative emit can lower a cell below 0, and FieldAt
            // clamps on reading.
            ca[i] = (float)((v > 255) ? 255 : v);
        }

        /// One propagation pass: each cell takes the largest of its own decayed value and its
        /// neighbours' decayed, diffused values. The field is copied first (`_scratch`), so
        /// every cell reads the previous pass.
        public static void Propagate2D(float[] ca, double decay, double diff)
        {
            if (!Field(ca))
                return;
            // The scratch copy is per thread, so concurrent passes on different threads never
            // share it; allocated once, on the first call in each thread.
            float[] r = _scratch;
            if (r == null)
                _scratch = r = new float[N_CELLS];
            // Cells are read only from the copy, so a cell already updated this pass never feeds
            // its neighbours; the result does not depend on scan order.
            Array.Copy(ca, r, N_CELLS);
            for (int iy = 0; iy < CN; iy++)
                for (int ix = 0; ix < CN; ix++)
                {
                    int i = iy * CN + ix;
                    double best = r[i] * decay;
                    // A neighbour pays both decay and diff, so with diff < 1 a peak spreads as a
                    // falling ridge. Example: decay 0.9, diff 0.5, a lone 100 leaves 90 at its own
                    // cell and 45 beside it.
                    if (ix > 0) { double v = r[i - 1] * decay * diff; if (v > best) best = v; }
                    if (ix < CN - 1) { double v = r[i + 1] * decay * diff; if (v > best) best = v; }
                    if (iy > 0) { double v = r[i - CN] * decay * diff; if (v > best) best = v; }
                    if (iy < CN - 1) { double v = r[i + CN] * decay * diff; if (v > best) best = v; }
                    // The cap keeps values within [0,255] when decay or diff exceeds 1.
                    ca[i] = (float)((best > 255) ? 255 : best);
                }
        }

        /// The unit gradient of the field at a cell, in the 16×16 field's own cell units.
        public static bool Grad2D(float[] ca, int cell, out double gx, out double gy)
        {
            gx = 0; gy = 0;
            if (!Field(ca) || cell < 0 || cell >= N_CELLS)
                return false;
            int ix = cell % CN, iy = cell / CN;
            double here = ca[cell];
            // Edge cells reuse their own value for the missing neighbour, so the gradient there is
            // a one-sided difference and never reads past the field.
            double l = (ix > 0) ? ca[cell - 1] : here, r = (ix < CN - 1) ? ca[cell + 1] : here;
            double n = (iy > 0) ? ca[cell - CN] : here, s = (iy < CN - 1) ? ca[cell + CN] : here;
            // A flat neighbourhood gives a zero vector, so Unit returns false and the outputs stay
            // 0.
            return Unit(r - l, s - n, out gx, out gy);
        }

        /// The field value at (x, y), or 0 without a field.
        public static double FieldAt(float[] ca, double x, double y)
            => Field(ca) ? Js.Clamp255(ca[Cell(x, y)]) : 0;

        /// Normalises (dx, dy); false for a zero or non-finite length.
        public static bool Unit(double dx, double dy, out double ux, out double uy)
        {
            double m = Math.Sqrt(dx * dx + dy * dy);
            // Written as !(m > 0) so a NaN length is rejected along with zero; an infinite length
            // is rejected as well.
            if (!(m > 0) || double.IsInfinity(m))
            {
                ux = 0; uy = 0;
                return false;
            }
            ux = dx / m;
            uy = dy / m;
            return true;
        }

        /// Distance between two normalised points, in span units.
        public static double DistU(double span, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            // Coordinates are normalised, so the span scales to world units. Example: points 0.1
            // apart with span 64 are 6.4 units apart.
            return Math.Sqrt(dx * dx + dy * dy) * span;
        }

        /// Which side of the world's heading (dx, dy) lies on: 1 or -1.
        public static int SideOf(World w, double dx, double dy)
            => (w.Hx * dy - w.Hy * dx) >= 0 ? 1 : -1;
    }
}
