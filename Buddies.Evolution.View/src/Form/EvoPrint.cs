/*
 * Checks whether a figure's print input forges into a printable solid and gathers every reason it
 * does not. Check runs PrintForge, then turns each failed condition (forge error, leaks, several
 * pieces, struts, parts lost from the mesh) into a reason, and the report is proven only when
 * there are none. Kept finds each part's centre and tests it against the forged mesh through
 * Bucket. Bucket is a grid over the mesh's x-y extent that answers ray-parity inside tests and
 * near-surface tests using TriDist. InputOf builds a PrintInput from a body layout and shares the
 * cached mesh from UnitSphere among all of its sphere parts.
 */
using System;
using System.Collections.Generic;
using Buddies.Body.Print;
using UnityEngine;

namespace Buddies.Evolution.View.Form {

public static class EvoPrint {
    /// Run the forge and say PRINTED or WHY STILL NOT. Never throws - a
    /// refusal is returned as a result.
    public static EvoPrintReport Check(PrintInput inp, PrintKnobs knobs) {
        var rep = new EvoPrintReport();
        try {
            var R = PrintForge.Run(inp, knobs ?? new PrintKnobs());
            // The cast to long happens before the multiply, so a large grid cannot overflow int.
            rep.R = R; rep.Cells = (long)R.Nx * R.Ny * R.Nz;
            var why = new List<string>();
            // A forge error is then the only reason; the kept-part, watertight and piece checks
            // run only on a forged result.
            if (R.Error != null) why.Add(R.Error);
            else {
                Kept(inp, R, rep);
                if (!R.Watertight) why.Add("not watertight (shells " + R.Shells + ", open edges "
                    + R.OpenEdges + ", bad edges " + R.BadEdges + ")");
                if (R.Pieces != 1) why.Add(R.Pieces + " pieces");
                if (R.Struts > 0) {
                    var sb = new System.Text.StringBuilder(); int n = 0;
                    // n counts only strut notes, because && skips n++ when StartsWith fails; the
                    // first three are joined by '; ', each cut to 70 characters.
                    foreach (string s in R.Notes)
                        if (s.StartsWith("strut", StringComparison.Ordinal) && n++ < 3)
                        { sb.Append(n > 1 ? "; " : "").Append(s.Length > 70 ? s.Substring(0, 70) : s); }
                    why.Add(R.Struts + " strut(s) tied loose parts on -- " + sb);
                }
                // At most five dropped names are listed.
                if (rep.Kept < rep.Parts) why.Add("dropped " + string.Join(",", rep.Dropped.GetRange(0, Math.Min(5, rep.Dropped.Count)).ToArray()));
            }
            rep.Proven = why.Count == 0;
            rep.Why = string.Join(" | ", why.ToArray());
        } catch (Exception ex) {
            rep.Proven = false;
            rep.Why = ex.GetType().Name + ": " + ex.Message;
        }
        return rep;
    }

    /// Counts the parts whose centre lies inside the forged mesh or within one
    /// slack distance of it; every other part is listed as dropped.
    static void Kept(PrintInput inp, PrintResult R, EvoPrintReport rep) {
        var M = R.Model;
        var Tri = R.Tri;
        // With no model or faces, Parts and Kept stay zero and nothing is dropped, so Check adds
        // no dropped reason.
        if (M == null || Tri == null || Tri.Length == 0) return;
        double minX = 1e18, maxX = -1e18, minZ = 1e18, maxZ = -1e18;
        // Takes the range of Model's second coordinate and of Mm's third coordinate, and slack is
        // the inverse of their ratio: an Mm span of 200 against a Model span of 2 gives pitch 100
        // and slack 0.01. The 1e-9 floors keep a flat range from dividing by zero.
        for (int i = 1; i < M.Length; i += 3) { minX = Math.Min(minX, M[i]); maxX = Math.Max(maxX, M[i]); }
        for (int i = 2; i < R.Mm.Length; i += 3) { minZ = Math.Min(minZ, R.Mm[i]); maxZ = Math.Max(maxZ, R.Mm[i]); }
        double pitch = (maxZ - minZ) / Math.Max(1e-9, maxX - minX);
        double slack = 1.0 / Math.Max(1e-9, pitch);
        var bk = new Bucket(M, Tri, 48);
        foreach (var p in inp.Parts) {
            // Carve parts are not counted at all, neither kept nor dropped.
            if (p.Role == PrintRole.Carve) continue;
            rep.Parts++;
            V3 c;
            // A sphere part's centre is the translation of its map, and any other part uses the
            // mean of its mapped vertices. A part with no vertices gets the origin, since the sums
            // stay 0 and the divisor is at least 1.
            if (p.UnitSphere) c = p.M.T;
            else { double cx = 0, cy = 0, cz = 0; int n = p.V.Length / 3;
                for (int i = 0; i < n; i++) { var t = p.M.P(new V3(p.V[i*3], p.V[i*3+1], p.V[i*3+2]));
                    cx += t.x; cy += t.y; cz += t.z; }
                c = new V3(cx / Math.Max(1, n), cy / Math.Max(1, n), cz / Math.Max(1, n)); }
            // Near runs only for centres that are not inside the solid.
            if (bk.Inside(c) || bk.Near(c, slack)) rep.Kept++;
            else rep.Dropped.Add(p.Name);
        }
    }

    /// Distance from a point to a triangle.
    public static double TriDist(V3 p, V3 a, V3 b, V3 c) {
        // Picks the region of the triangle nearest p from dot products of the edges with the
        // vectors to p, in the order vertex A, vertex B, edge AB, vertex C, edge AC, edge BC, then
        // the interior. It returns the distance to that vertex, edge point or face point.
        var ab = b - a; var ac = c - a; var ap = p - a;
        double d1 = V3.Dot(ab, ap), d2 = V3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return ap.Len;
        var bp = p - b; double d3 = V3.Dot(ab, bp), d4 = V3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return bp.Len;
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
        { double v = d1 / (d1 - d3); return (p - (a + ab * v)).Len; }
        var cp = p - c; double d5 = V3.Dot(ab, cp), d6 = V3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return cp.Len;
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
        { double v = d2 / (d2 - d6); return (p - (a + ac * v)).Len; }
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
        { double v = (d4 - d3) / ((d4 - d3) + (d5 - d6)); return (p - (b + (c - b) * v)).Len; }
        // In the interior case, vb and vc divided by the sum of the three values are the
        // barycentric weights on B and C.
        double den = 1.0 / (va + vb + vc); double vv = vb * den, w = vc * den;
        return (p - (a + ab * vv + ac * w)).Len;
    }

    // the mesh's own faces, kept per cell
    sealed class Bucket {
        /// <summary>
        /// A face is stored as its starting index f into T, so its vertices are T[f], T[f+1] and
        /// T[f+2].
        /// </summary>
        readonly float[] M; readonly int[] T; readonly int n;
        readonly double x0, y0, cw, ch; readonly List<int>[] cells;
        public Bucket(float[] m, int[] t, int res) {
            M = m; T = t; n = res;
            double ax = 1e18, bx = -1e18, ay = 1e18, by = -1e18;
            for (int i = 0; i + 2 < m.Length; i += 3) {
                ax = Math.Min(ax, m[i]); bx = Math.Max(bx, m[i]);
                ay = Math.Min(ay, m[i + 1]); by = Math.Max(by, m[i + 1]); }
            // The grid is res by res cells over the x-y bounding box of all vertices; cw and ch
            // are floored at 1e-9 so a mesh flat in x or y still divides.
            x0 = ax; y0 = ay; cw = Math.Max(1e-9, (bx - ax) / n); ch = Math.Max(1e-9, (by - ay) / n);
            cells = new List<int>[n * n];
            for (int f = 0; f + 2 < t.Length; f += 3) {
                double x1 = Math.Min(m[t[f]*3], Math.Min(m[t[f+1]*3], m[t[f+2]*3]));
                double x2 = Math.Max(m[t[f]*3], Math.Max(m[t[f+1]*3], m[t[f+2]*3]));
                double y1 = Math.Min(m[t[f]*3+1], Math.Min(m[t[f+1]*3+1], m[t[f+2]*3+1]));
                double y2 = Math.Max(m[t[f]*3+1], Math.Max(m[t[f+1]*3+1], m[t[f+2]*3+1]));
                // A face goes into every cell its x-y bounding box overlaps, so one face can sit
                // in several cells.
                for (int j = Cy(y1); j <= Cy(y2); j++)
                    for (int i = Cx(x1); i <= Cx(x2); i++) {
                        int k = j * n + i;
                        if (cells[k] == null) cells[k] = new List<int>(8);
                        cells[k].Add(f);
                    }
            }
        }
        /// <summary>
        /// Coordinates outside the box are clamped to the edge cells.
        /// </summary>
        int Cx(double x) { int i = (int)Math.Floor((x - x0) / cw); return i < 0 ? 0 : (i >= n ? n - 1 : i); }
        int Cy(double y) { int i = (int)Math.Floor((y - y0) / ch); return i < 0 ? 0 : (i >= n ? n - 1 : i); }
        V3 P(int i) { return new V3(M[i * 3], M[i * 3 + 1], M[i * 3 + 2]); }
        public bool Inside(V3 q) {
            // nudged off axis-aligned planes
            double qx = q.x + cw * 0.000137, qy = q.y + ch * 0.000211;
            // Only the cell holding the nudged point is scanned; it lists every face whose box
            // covers that point.
            var cell = cells[Cy(qy) * n + Cx(qx)];
            if (cell == null) return false;
            int hits = 0;
            foreach (int f in cell) {
                V3 a = P(T[f]), b = P(T[f + 1]), c = P(T[f + 2]);
                // den is twice the signed x-y area of the face, so a face seen edge-on from above
                // has none and cannot be crossed by a vertical ray.
                double den = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
                if (Math.Abs(den) < 1e-18) continue;
                double u = ((b.x - qx) * (c.y - qy) - (c.x - qx) * (b.y - qy)) / den;
                double v = ((c.x - qx) * (a.y - qy) - (a.x - qx) * (c.y - qy)) / den;
                double w = 1 - u - v;
                if (u < 0 || v < 0 || w < 0) continue;
                // A hit is a face whose height at the point lies above q.z, which is one crossing
                // of a ray cast up the z axis; an odd count means q is enclosed.
                if (u * a.z + v * b.z + w * c.z > q.z) hits++;
            }
            return (hits & 1) == 1;
        }
        public bool Near(V3 q, double r) {
            // Scans the cells under the square of half-width r around q and stops at the first
            // face within r; a face held in several cells may be measured more than once.
            for (int j = Cy(q.y - r); j <= Cy(q.y + r); j++)
                for (int i = Cx(q.x - r); i <= Cx(q.x + r); i++) {
                    var cell = cells[j * n + i]; if (cell == null) continue;
                    foreach (int f in cell)
                        if (TriDist(q, P(T[f]), P(T[f + 1]), P(T[f + 2])) <= r) return true;
                }
            return false;
        }
    }
    static float[] _sv; static int[] _st;
    /// <summary>
    /// Builds once and then caches a 14-ring by 20-segment latitude-longitude sphere of radius 1.
    /// Every caller gets the same arrays, so a change made through one caller shows in all.
    /// </summary>
    public static void UnitSphere(out float[] V, out int[] T) {
        if (_sv == null) {
            var v = new List<float>(); var t = new List<int>();
            int rr = 14, ss = 20;
            var idx = new int[rr + 1, ss + 1];
            int k = 0;
            // There are 15 x 21 = 315 vertices. Column j = ss repeats column 0 to close the seam,
            // ring 0 is the pole at y = 1, and ring rr is the pole at y = -1.
            for (int i = 0; i <= rr; i++) for (int j = 0; j <= ss; j++) {
                double u = j / (double)ss * Math.PI * 2, vv = i / (double)rr * Math.PI;
                v.Add((float)(-Math.Cos(u) * Math.Sin(vv)));
                v.Add((float)(Math.Cos(vv)));
                v.Add((float)(Math.Sin(u) * Math.Sin(vv)));
                idx[i, j] = k++;
            }
            for (int i = 0; i < rr; i++) for (int j = 0; j < ss; j++) {
                int a = idx[i, j + 1], b = idx[i, j], c = idx[i + 1, j], d = idx[i + 1, j + 1];
                // Each quad splits into two triangles, and at a pole ring one of them has zero
                // area. The top ring drops a-b-d and the bottom ring drops b-c-d, leaving 14*20*2
                // - 40 = 520 triangles.
                if (i != 0) { t.Add(a); t.Add(b); t.Add(d); }
                if (i != rr - 1) { t.Add(b); t.Add(c); t.Add(d); }
            }
            _sv = v.ToArray(); _st = t.ToArray();
        }
        V = _sv; T = _st;
    }
    /// <summary>
    /// The head becomes a sphere part scaled and placed by the layout's head fields, given as three
    /// affine rows. Each prim except shape 5 follows: shape 0 reuses the shared sphere, and other
    /// shapes are meshed from their seed.
    /// </summary>
    public static PrintInput InputOf(EvoBodyLayout L, string seed) {
        var inp = new PrintInput { Seed = seed };
        UnitSphere(out var V, out var T);
        inp.Parts.Add(new PrintPart { Name = "head.0", Role = PrintRole.Head, Furred = true,
            UnitSphere = true, V = V, Tri = T,
            M = Aff.Of(new double[] { L.HeadSx, 0, 0, L.Head.x, 0, L.HeadSy, 0, L.Head.y, 0, 0, L.HeadSz, L.Head.z }) });
        foreach (var pr in L.Prims) {
            if (pr.Shape == 5) continue;
            var pp = new PrintPart { Name = pr.Fur > 0 ? pr.Name + ".0" : pr.Name,
                M = Aff.Of(pr.Map()) };
            if (pr.Shape == 0) { pp.V = V; pp.Tri = T; pp.UnitSphere = true; }
            else { EvoBodyLayout.MeshOf(pr.Shape, pr.Seed, out var vv, out var tt); pp.V = vv; pp.Tri = tt; }
            // Furred prims become furred body parts and carry the '.0' name suffix; unfurred
            // 'pbBody' prims are body parts, and all others are solid.
            if (pr.Fur > 0) { pp.Role = PrintRole.Body; pp.Furred = true; }
            else if (pr.Name.StartsWith("pbBody", StringComparison.Ordinal)) pp.Role = PrintRole.Body;
            else pp.Role = PrintRole.Solid;
            inp.Parts.Add(pp);
        }
        // Fur amounts and seed are fixed constants here; only the head and body centres come from
        // the layout.
        inp.Fur = new PrintFur { fur = 0.5, dens = 0.5, spike = 0.3, droop = 0.2, mane = 0.2, seed = 12345,
            HeadC = L.Head, BodyC = L.BodyC, FaceDir = new V3(0, 0, 1), HeadUp = new V3(0, -1, 0) };
        return inp;
    }
}
}
