using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// How much of a wall is actually there. The room is an octagon; each of
    /// its eight segments is a face. For a point on a face this casts a small
    /// grid of short rays across the wall, either from inside the room or from
    /// outside, and reports the median depth at which they hit wall geometry.
    /// Too few hits means nothing usable is there and the face reads empty.
    /// </summary>
    public static class FaceProbe
    {
        /// Corner k of the unit octagon (wraps for any k, negative too).
        public static void Vertex(int k, out double x, out double z)
        {
            // Corner 0 sits at 67.5 degrees, so each segment straddles an axis; segment 0 runs
            // from 67.5 to 112.5 degrees and its midpoint lies on +Z. The double modulo keeps k =
            // -1 on corner 7.
            double a = (67.5 + 45.0 * ((k % 8 + 8) % 8)) * Math.PI / 180.0;
            x = Math.Cos(a);
            z = Math.Sin(a);
        }

        /// Segment seg runs from corner seg to corner seg + 1; (nx, nz) is
        /// its unit normal pointing into the room.
        public static void Seg(int seg, out double ax, out double az, out double bx, out double bz,
                               out double nx, out double nz)
        {
            Vertex(seg, out ax, out az);
            Vertex(seg + 1, out bx, out bz);
            double mx = (ax + bx) * 0.5;
            double mz = (az + bz) * 0.5;
            // The midpoint lies inside the unit circle (cos 22.5, about 0.924), so it is
            // normalised before being negated into the inward normal.
            double len = Math.Sqrt(mx * mx + mz * mz);
            nx = -mx / len;
            nz = -mz / len;
        }

        /// Median depth into the wall at parameter t along segment seg and
        /// height h (scaled by rw). Returns false when fewer than eight of
        /// the rays found the wall.
        public static bool Face(List<KitMeshData> walls, int seg, double t, double h,
                                double rw, bool outside, out double inFace)
        {
            inFace = 0;
            double ax, az, bx, bz, nx, nz;
            Seg(seg, out ax, out az, out bx, out bz, out nx, out nz);
            int n = 0;
            for (int j = 0; j < RAY_DT.Length; j++)
            {
                // t is a fraction of the segment; offsets of plus or minus 0.04 can push dt
                // slightly past 0 or 1, which is allowed and samples just beyond the corner.
                double dt = t + RAY_DT[j];
                double x2 = ax + (bx - ax) * dt;
                double z2 = az + (bz - az) * dt;
                for (int k = 0; k < RAY_DZ.Length; k++)
                {
                    // Heights are given in world scale and divided by rw into the unit room the
                    // wall meshes use; the ray offsets themselves are not rescaled.
                    double y = (h + RAY_DZ[k]) / rw;
                    // Outside rays start 1.0 beyond the face and point inward; inside rays start
                    // 0.8 in from the face and point outward. Both are 1.9 long, so either one
                    // reaches past the face.
                    if (outside
                        ? Ray(walls, x2 - nx * 1.0, y, z2 - nz * 1.0,
                              nx, 0, nz, out double o)
                        : Ray(walls, x2 + nx * 0.8, y, z2 + nz * 0.8,
                              -nx, 0, -nz, out o))
                    {
                        // Subtracting the start offset turns hit distance into depth past the face
                        // line. An outside ray hitting at 1.1 gives into = 0.1.
                        double into = outside
                            ? o - 1.0 : 0.8 - o;
                        // Hits too far before or behind the face belong to other geometry and are
                        // dropped; the window is asymmetric and differs for each side.
                        if (outside ? (into < -0.5 || into > 0.3) : (into < -0.4 || into > 0.6)) continue;
                        // _got holds 25 slots, exactly RAY_DT.Length times RAY_DZ.Length. Being
                        // static, it makes Face unsafe to call from more than one thread at once.
                        _got[n++] = into;
                    }
                }
            }
            // At least eight of the 25 rays must land in the window. The median then resists stray
            // hits, and for even n it takes the upper middle value.
            if (n < 8) return false;
            Array.Sort(_got, 0, n);
            inFace = _got[n / 2];
            return true;
        }

        /// Nearest hit of one ray (length 1.9) against every wall mesh whose
        /// bounds it can reach.
        static bool Ray(List<KitMeshData> walls,
                        double ox, double oy, double oz,
                        double dx, double dy, double dz, out double best)
        {
            best = double.MaxValue;
            bool hit = false;
            // This is the XZ box swept by the ray, used to skip whole meshes. The ray is
            // horizontal, so only the single height oy is tested against Y.
            double rx0 = Math.Min(ox, ox + dx * 1.9), rx1 = Math.Max(ox, ox + dx * 1.9);
            double rz0 = Math.Min(oz, oz + dz * 1.9), rz1 = Math.Max(oz, oz + dz * 1.9);
            for (int w = 0; w < walls.Count; w++)
            {
                KitMeshData kd = walls[w];
                if (kd == null || kd.Pos == null || kd.Tri == null) continue;
                if (oy < kd.MinY - 0.01 || oy > kd.MaxY + 0.01
                    || rx1 < kd.MinX - 0.01 || rx0 > kd.MaxX + 0.01
                    || rz1 < kd.MinZ - 0.01 || rz0 > kd.MaxZ + 0.01) continue;
                float[] pos = kd.Pos;
                int[] tri = kd.Tri;
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    // Möller–Trumbore intersection. Triangles are hit from either face because det
                    // may have either sign; only near-parallel rays (det near 0) are skipped.
                    int a = tri[i] * 3, b = tri[i + 1] * 3, c = tri[i + 2] * 3;
                    double e1x = pos[b] - pos[a], e1y = pos[b + 1] - pos[a + 1], e1z = pos[b + 2] - pos[a + 2];
                    double e2x = pos[c] - pos[a], e2y = pos[c + 1] - pos[a + 1], e2z = pos[c + 2] - pos[a + 2];
                    double px = dy * e2z - dz * e2y;
                    double py = dz * e2x - dx * e2z;
                    double pz = dx * e2y - dy * e2x;
                    double det = e1x * px + e1y * py + e1z * pz;
                    if (Math.Abs(det) < 1e-12) continue;
                    double ox2 = ox - pos[a], oy2 = oy - pos[a + 1], oz2 = oz - pos[a + 2];
                    double u = (ox2 * px + oy2 * py + oz2 * pz) / det;
                    if (u < 0 || u > 1) continue;
                    double qx = oy2 * e1z - oz2 * e1y;
                    double qy = oz2 * e1x - ox2 * e1z;
                    double qz = ox2 * e1y - oy2 * e1x;
                    double v = (dx * qx + dy * qy + dz * qz) / det;
                    if (v < 0 || u + v > 1) continue;
                    double t2 = (e2x * qx + e2y * qy + e2z * qz) / det;
                    // t2 is in units of the direction vector. The direction is unit length, so t2
                    // is distance. Hits at the origin are ignored, and because the length is never
                    // capped at 1.9, only the culling box bounds it.
                    if (t2 <= 1e-6 || t2 >= best) continue;
                    best = t2;
                    hit = true;
                }
            }
            return hit;
        }

        // Probe offsets: five steps along the segment and five heights
        // around the asked height.
        static readonly double[] RAY_DT = { -0.04, -0.02, 0, 0.02, 0.04 };
        static readonly double[] RAY_DZ = { -0.18, -0.09, 0, 0.09, 0.18 };
        static readonly double[] _got = new double[25];
    }
}
