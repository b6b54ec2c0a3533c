using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    /// <summary>What a layout's walk grid holds: the open and blocked cells of the pad, and how
    /// much of the open floor is one region.</summary>
    public struct ValeGridStats
    {
        public int Open, Blocked;
        /// <summary>Open cells over the pad's cells (open + blocked); 0 with no pad.</summary>
        public double OpenFraction;
        /// <summary>The largest 4-connected open region over all open cells; 0 with none open.</summary>
        public double ConnectedFraction;
    }

    /// <summary>
    /// The walk grid a vale is founded on, from its layout and kits: n x n cells over the unit
    /// square (row-major, the row is the unit y), each 0 open, 1 blocked by a scenery piece's
    /// footprint, or 2 off the pad. The footprints are the pieces' discs by physical class:
    /// solids block their reach (PhysTune.SolidFactor, at least SolidMinR), climbables only when
    /// taller than ClimbMaxTop, soft pieces never; a kind with no kit piece draws nothing and
    /// never blocks.
    /// </summary>
    public static class ValeGridBuilder
    {
        public const byte OPEN = 0, BLOCKED = 1, OFF = 2;

        public static byte[] Build(ValeLayout L, ValeKits K, int n)
        {
            var grid = new byte[n * n];
            ValeWorld W = ValeMath.WorldOf(L);
            TerrainEnv t = L != null && L.Env != null ? L.Env.Terrain : null;
            var discs = Discs(L, K, W, null);
            for (int row = 0; row < n; row++)
                for (int col = 0; col < n; col++)
                {
                    Centre(W, n, col, row, out double x, out double z);
                    byte g = OPEN;
                    if (!ValeMath.InFoot(t, W, x, z)) g = OFF;
                    else
                        foreach (double[] d in discs)
                        {
                            double dx = x - d[0], dz = z - d[1];
                            if (dx * dx + dz * dz < d[2] * d[2]) { g = BLOCKED; break; }
                        }
                    grid[row * n + col] = g;
                }
            return grid;
        }

        /// <summary>A cell's centre in world x / z.</summary>
        public static void Centre(ValeWorld W, int n, int col, int row, out double cx, out double cz)
        {
            ValeSpace.CellCentre(n, col, row, out double ux, out double uy);
            ValeSpace.UnitToWorld(W, ux, uy, out cx, out cz);
        }

        public static ValeGridStats Stats(byte[] grid)
        {
            var st = new ValeGridStats();
            if (grid == null || grid.Length == 0) return st;
            int n = (int)Math.Round(Math.Sqrt(grid.Length));
            for (int i = 0; i < grid.Length; i++)
            {
                if (grid[i] == OPEN) st.Open++;
                else if (grid[i] == BLOCKED) st.Blocked++;
            }
            int pad = st.Open + st.Blocked;
            st.OpenFraction = pad > 0 ? (double)st.Open / pad : 0;
            if (st.Open == 0 || n * n != grid.Length) return st;
            // The largest region by a flood over the 4 neighbours.
            var seen = new bool[grid.Length];
            var stack = new Stack<int>();
            int best = 0;
            for (int s = 0; s < grid.Length; s++)
            {
                if (grid[s] != OPEN || seen[s]) continue;
                int size = 0;
                seen[s] = true; stack.Push(s);
                while (stack.Count > 0)
                {
                    int c = stack.Pop(); size++;
                    int r = c / n, q = c % n;
                    if (q > 0) Visit(grid, seen, stack, c - 1);
                    if (q < n - 1) Visit(grid, seen, stack, c + 1);
                    if (r > 0) Visit(grid, seen, stack, c - n);
                    if (r < n - 1) Visit(grid, seen, stack, c + n);
                }
                if (size > best) best = size;
            }
            st.ConnectedFraction = (double)best / st.Open;
            return st;
        }

        static void Visit(byte[] grid, bool[] seen, Stack<int> stack, int c)
        {
            if (grid[c] != OPEN || seen[c]) return;
            seen[c] = true; stack.Push(c);
        }

        /// <summary>The scenery's footprint for the vale's feet: one [ux, uy, r] per blocking piece
        /// (the centre on the unit square, the radius in world units), its kind added to
        /// <paramref name="names"/> in the same order.</summary>
        public static List<double[]> FootDiscs(ValeLayout L, ValeKits K, List<string> names)
        {
            ValeWorld W = ValeMath.WorldOf(L);
            var world = Discs(L, K, W, names);
            var unit = new List<double[]>(world.Count);
            foreach (double[] d in world)
            {
                ValeSpace.WorldToUnit(W, d[0], d[1], out double ux, out double uy);
                unit.Add(new[] { ux, uy, d[2] });
            }
            return unit;
        }

        // [x, z, r] in world units for every placed piece that blocks.
        static List<double[]> Discs(ValeLayout L, ValeKits K, ValeWorld W, List<string> names)
        {
            var discs = new List<double[]>();
            if (L == null || K == null || L.Placed == null) return discs;
            PhysTune ph = L.Phys ?? new PhysTune();
            foreach (Placed p in L.Placed)
            {
                if (p == null || string.IsNullOrEmpty(p.K)) continue;
                KitMeshData geo = K.Scenery(p.K);
                if (geo == null) continue;
                double reach = geo.RadiusXZ * p.S * (p.W == 0 ? 1 : p.W);
                double top = geo.MaxY * p.S * (p.H == 0 ? 1 : p.H);
                double r;
                switch (ValePhys.ClassOf(p.K, L.Phys))
                {
                    case "soft": continue;
                    case "climb":
                        if (top <= ph.ClimbMaxTop) continue;
                        r = reach * ph.ClimbFactor;
                        break;
                    default:
                        r = Math.Max(ph.SolidMinR, reach * ph.SolidFactor);
                        break;
                }
                if (!(r > 0)) continue;
                discs.Add(new[] { p.X, p.Z, r });
                if (names != null) names.Add(p.K);
            }
            return discs;
        }
    }
}
