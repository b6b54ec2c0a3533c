using System;
using Buddies.Body;
using UnityEngine;

namespace Buddies.Habitat.Kit
{
    // ---
    // ValeSpace - the seam placement meets the field through.
    //
    // ValeSpace decides nothing about the field. It names:
    //   - where a cell is          (cell-centre arithmetic, in ONE place)
    //   - where a point is         (unit <-> world, in ONE place)
    //   - how big a cell is        (Span / n)
    // ---
    public static class ValeSpace
    {
        public const int GridN = 64;   // mirrors ValeRelief.N

        // Footprint width of the field (the unit square is this wide).
        public static double Span(ValeWorld W)
        {
            // Without a world, the span falls back to 124.
            return W != null ? Math.Max(W.W, W.D) : 124.0;
        }

        // Unit [0,1]^2 -> world.
        public static void UnitToWorld(ValeWorld W, double ux, double uy, out double x, out double z)
        {
            // Without a world, the centre z falls back to -22, the same fallback WorldToUnit uses,
            // so both stay inverses.
            double cz = W == null ? -22.0 : W.Cz;
            x = (ux - 0.5) * Span(W);
            z = cz + (uy - 0.5) * Span(W);
        }

        public static void WorldToUnit(ValeWorld W, double x, double z, out double ux, out double uy)
        {
            double cz = W == null ? -22.0 : W.Cz;
            ux = x / Span(W) + 0.5;
            uy = (z - cz) / Span(W) + 0.5;
        }

        // =====================================================================
        // Grid addressing. Cells are index = j*n + i.
        // =====================================================================
        public static void CellCentre(int n, int col, int row, out double ux, out double uy)
        {
            ux = (col + 0.5) / n;
            uy = (row + 0.5) / n;
        }

        // Cell a unit point sits in (clamped to the grid).
        public static int CellOf(int n, double ux, double uy)
        {
            // Unlike ValeRelief.CellOf, points off the grid are clamped to the nearest edge cell
            // instead of returning -1.
            int i = (int)Math.Floor(ux * n); if (i < 0) i = 0; if (i >= n) i = n - 1;
            int j = (int)Math.Floor(uy * n); if (j < 0) j = 0; if (j >= n) j = n - 1;
            return j * n + i;
        }

        // World size of one cell (horizontal).
        public static double CellSize(ValeWorld W, int n) { return Span(W) / n; }
    }
}
