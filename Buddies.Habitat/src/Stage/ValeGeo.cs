/*
 * Appends primitive solids to a ValeMeshBuilder: a capped cylinder or cone, a UV sphere, a flat
 * ring, a unit box and a flat quad. Each shape first adds its vertices through Vtx, which maps
 * position and normal through a ThreeXform and negates z. It then joins them with TriThree, using
 * indices that it either records from Vtx or computes from b.Count taken at its start. Those
 * computed indices assume nothing else adds vertices to the builder in between.
 */
using System;
using UnityEngine;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Stage
{
    // Solids built vertex by vertex into the mesh builder. Positions and
    // normals pass through the transform, and z is flipped on the way in.
    public static class ValeGeo
    {
        /// <summary>
        /// Returns the builder index of the new vertex. The z negation is applied to both the
        /// transformed point and the transformed normal, which keeps the two consistent. The third
        /// data vector is always zero.
        /// </summary>
        static int Vtx(ValeMeshBuilder b, ThreeXform xf,
            double x, double y, double z, double nx, double ny, double nz,
            Color c, Vector4 u0, Vector4 u1)
        {
            xf.Point(x, y, z, out double wx, out double wy, out double wz);
            xf.Normal(nx, ny, nz, out double unx, out double uny, out double unz);
            return b.V(new Vector3((float)wx, (float)wy, (float)(-wz)),
                new Vector3((float)unx, (float)uny, (float)(-unz)), c, u0, u1,
                Vector4.zero);
        }

        public static void Cylinder(ValeMeshBuilder b, double rt, double rb,
            double h, int rs, ThreeXform xf, Color c)
        {
            // slope is the y part of the unnormalised side normal, so h must be nonzero, and rs
            // must be at least 1 for the angle step. For a cone with rt 0, rb 1 and h 2, slope is
            // 0.5 and each side normal is (sinθ, 0.5, cosθ) / 1.118, with a y component of about
            // 0.447.
            double hh = h / 2.0, slope = (rb - rt) / h;
            var ring = new int[2, rs + 1];
            for(int row = 0; row <= 1; row++)
            {
                // Row 0 is the top ring (y = +h/2, radius rt) and row 1 the bottom ring (y = -h/2,
                // radius rb). Each ring has rs + 1 vertices, because the last one repeats the
                // first at θ = 2π to close the seam with its own index.
                double r = row * (rb - rt) + rt;
                for(int i = 0; i <= rs; i++)
                {
                    double th = (double)i / rs * Math.PI * 2;
                    double dx = Math.Sin(th), dz = Math.Cos(th);
                    double len = Math.Sqrt(dx * dx + slope * slope + dz * dz);
                    ring[row, i] = Vtx(b, xf,
                        r * dx, -row * h + hh, r * dz,
                        dx / len, slope / len, dz / len,
                        c, Vector4.zero, Vector4.zero);
                }
            }
            for(int j = 0; j < rs; j++)
            {
                // Skips the side triangle that would collapse at a zero-radius end, so a cone with
                // rt 0 gets one triangle per segment instead of two.
                if(rt > 0)
                    b.TriThree(ring[0, j], ring[1, j], ring[0, j + 1]);
                if(rb > 0)
                    b.TriThree(ring[1, j], ring[1, j + 1], ring[0, j + 1]);
            }
            // caps: centres then rim, top (+y) first, then bottom (-y)
            for(int end = 1; end >= 0; end--)
            {
                double r = end == 1 ? rt : rb;
                if(r <= 0) continue;
                double dir = end == 1 ? 1 : -1;
                // Cap vertices are new copies with a flat normal (0, ±1, 0), so the cap meets the
                // side at a hard edge. The centre is added rs times, one copy per triangle, before
                // the rs + 1 rim vertices, so centre j and rim j share offset j.
                int cc = b.Count;
                for(int i = 1; i <= rs; i++)
                    Vtx(b, xf, 0, hh * dir, 0, 0, dir, 0, c,
                        Vector4.zero, Vector4.zero);
                int rm = b.Count;
                for(int i = 0; i <= rs; i++)
                {
                    double th = (double)i / rs * Math.PI * 2;
                    Vtx(b, xf, r * Math.Sin(th), hh * dir, r * Math.Cos(th),
                        0, dir, 0, c, Vector4.zero, Vector4.zero);
                }
                for(int j = 0; j < rs; j++)
                {
                    int u = cc + j, v = rm + j;
                    // The bottom cap swaps the two rim indices, so its winding mirrors the top
                    // cap's.
                    if(end == 1) b.TriThree(v, v + 1, u);
                    else b.TriThree(v + 1, v, u);
                }
            }
        }

        public static void Sphere(ValeMeshBuilder b, double r, int ws, int hs,
            ThreeXform xf, Color c, Vector4? u0Const = null)
        {
            int[,] g = new int[hs + 1, ws + 1];
            for(int iy = 0; iy <= hs; iy++)
            {
                double v = (double)iy / hs;
                // Pole rows shift u by half a column: +0.5/ws on top and -0.5/ws at the bottom.
                // With ws = 8, the top vertex of column 0 gets u = 0.0625. Each column keeps its
                // own pole vertex.
                double seam = iy == 0 ? 0.5 / ws : iy == hs ? -0.5 / ws : 0;
                for(int ix = 0; ix <= ws; ix++)
                {
                    double u = (double)ix / ws;
                    double th = u * Math.PI * 2, ph = v * Math.PI;
                    // ph runs from 0 at iy = 0 to π at iy = hs, so row 0 sits at the +y pole. The
                    // normal is the unit direction, and the position is that direction scaled by
                    // r.
                    double nx = -Math.Cos(th) * Math.Sin(ph), ny = Math.Cos(ph),
                        nz = Math.Sin(th) * Math.Sin(ph);
                    g[iy, ix] = Vtx(b, xf, nx * r, ny * r, nz * r, nx, ny, nz, c,
                        u0Const ?? new Vector4((float)(u + seam), (float)(1 - v), 0, 0),
                        Vector4.zero);
                }
            }
            for(int iy = 0; iy < hs; iy++)
            {
                for(int ix = 0; ix < ws; ix++)
                {
                    int a = g[iy, ix + 1], bb = g[iy, ix], cc = g[iy + 1, ix], dd = g[iy + 1, ix + 1];
                    // All vertices in a pole row share one position, so the first row keeps only
                    // the bb-cc-dd triangle and the last row only a-bb-dd.
                    if(iy != 0) b.TriThree(a, bb, dd);
                    if(iy != hs - 1) b.TriThree(bb, cc, dd);
                }
            }
        }

        public static void Ring(ValeMeshBuilder b, double inner, double outer,
            int segs, ThreeXform xf, Color c)
        {
            // Fewer than three segments are raised to three. The vertices go in two loops of segs
            // + 1 at z = 0, inner loop first, all with normal +z before the transform.
            segs = Math.Max(3, segs);
            int start = b.Count;
            double rr = inner;
            double dr = (outer - inner);
            for(int k = 0; k <= 1; k++)
            {
                for(int j = 0; j <= segs; j++)
                {
                    double ph = (double)j / segs * Math.PI * 2;
                    Vtx(b, xf, rr * Math.Cos(ph), rr * Math.Sin(ph), 0, 0, 0, 1,
                        c, Vector4.zero, Vector4.zero);
                }
                rr += dr;
            }
            for(int j = 0; j < segs; j++)
            {
                // With segs 3 and start 0, the inner indices are 0–3 and the outer 4–7, so j = 0
                // gives triangles (0, 4, 1) and (4, 5, 1).
                int a = start + j, bidx = start + segs + 1 + j, cidx = bidx + 1, d = a + 1;
                b.TriThree(a, bidx, d);
                b.TriThree(bidx, cidx, d);
            }
        }

        public static void Box(ValeMeshBuilder b, ThreeXform xf, Color c,
            Vector4 u0, Vector4 u1)
        {
            // Six faces of a unit cube centred on the origin, each lying at ±0.5 on one axis. Size
            // and placement come only from xf, and every vertex carries the same u0 and u1.
            Plane(b, xf, c, u0, u1, 2, 1, 0, -1, -1, 1);
            Plane(b, xf, c, u0, u1, 2, 1, 0, 1, -1, -1);
            Plane(b, xf, c, u0, u1, 0, 2, 1, 1, 1, 1);
            Plane(b, xf, c, u0, u1, 0, 2, 1, 1, -1, -1);
            Plane(b, xf, c, u0, u1, 0, 1, 2, 1, -1, 1);
            Plane(b, xf, c, u0, u1, 0, 1, 2, -1, -1, -1);
        }

        static void Plane(ValeMeshBuilder b, ThreeXform xf, Color c,
            Vector4 u0, Vector4 u1, int ui, int vi, int wi,
            int udir, int vdir, int wsign)
        {
            int start = b.Count;
            for(int vv = 0; vv <= 1; vv++)
            {
                for(int uu = 0; uu <= 1; uu++)
                {
                    double[] p = new double[3];
                    double[] nn = new double[3];
                    // ui and vi are the in-face axes and wi is the normal axis; udir and vdir
                    // reverse a direction to set the face's winding. For the first Box face,
                    // vertex start sits at (0.5, 0.5, 0.5) with normal +x.
                    p[ui] = (uu - 0.5) * udir;
                    p[vi] = (vv - 0.5) * vdir;
                    p[wi] = 0.5 * wsign;
                    nn[wi] = wsign;
                    Vtx(b, xf, p[0], p[1], p[2], nn[0], nn[1], nn[2], c,
                        u0, u1);
                }
            }
            // The vertices were added in the order (0,0), (1,0), (0,1), (1,1) of (uu, vv), so a1_
            // is (0,1), a2_ is (1,1) and a3 is (1,0).
            int a0 = start, a1_ = start + 2, a2_ = start + 3, a3 = start + 1;
            b.TriThree(a0, a1_, a3);
            b.TriThree(a1_, a2_, a3);
        }

        public static void PlaneQuad(ValeMeshBuilder b, double w, double h,
            ThreeXform xf, Color c, double repU = 1, double repV = 1, Vector4 u1 = default)
        {
            int start = b.Count;
            for(int row = 0; row <= 1; row++)
            {
                for(int col = 0; col <= 1; col++)
                {
                    // Row 0 is the top edge (y = +h/2) and gets v = repV, while row 1 gets v = 0.
                    // u runs from 0 to repU across the columns, so repU and repV scale the texture
                    // coordinate range. u1 is copied to all four vertices.
                    double x = col * w - w / 2, y = -(row * h - h / 2);
                    Vtx(b, xf, x, y, 0, 0, 0, 1, c,
                        new Vector4((float)(col * repU), (float)((1 - row) * repV), 0, 0),
                        u1);
                }
            }
            int a = start, bb = start + 2, cc = start + 3, d = start + 1;
            b.TriThree(a, bb, d);
            b.TriThree(bb, cc, d);
        }
    }
}
