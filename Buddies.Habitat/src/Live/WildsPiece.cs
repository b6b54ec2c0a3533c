using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Habitat.Live
{
        /// <summary>
        /// One piece of kit geometry, converted into Unity's space.
        ///
        /// Z is negated and the triangle winding swapped, so the shape stays
        /// exact and keeps facing outward.
        /// </summary>
        public sealed class WildsPiece
        {
                public string Name;
                public Vector3[] P, N;
                public Color32[] C;
                public int[] T;
                public float Top;                 // highest y, at least 0.05
                public float MinY, Radius;        // lowest y and widest horizontal reach
                public int Tris { get { return T == null ? 0 : T.Length / 3; } }
                public int Verts { get { return P == null ? 0 : P.Length; } }

                /// Normals and colours are taken from the kit data when present;
                /// otherwise each vertex faces up and is white.
                public static WildsPiece Of(KitMeshData k)
                {
                        // Returns null when positions or triangles are missing.
                        if (k == null || k.Pos == null || k.Tri == null) return null;
                        int n = k.VertexCount;
                        var w = new WildsPiece { Name = k.Name, P = new Vector3[n],
                                N = new Vector3[n], C = new Color32[n], T = new int[k.Tri.Length] };
                        // Normal and colour arrays are used only if they hold at least 3 or 4
                        // floats for every vertex; otherwise defaults fill in.
                        bool hn = k.Nrm != null && k.Nrm.Length >= n * 3;
                        bool hc = k.Col != null && k.Col.Length >= n * 4;
                        float top = -1e9f, low = 1e9f, radius = 0f;
                        for (int i = 0; i < n; i++)
                        {
                                float x = k.Pos[i * 3], y = k.Pos[i * 3 + 1], z = k.Pos[i * 3 + 2];
                                w.P[i] = new Vector3(x, y, -z);
                                w.N[i] = hn ? new Vector3(k.Nrm[i * 3], k.Nrm[i * 3 + 1], -k.Nrm[i * 3 + 2]) : Vector3.up;
                                w.C[i] = hc ? new Color(k.Col[i * 4], k.Col[i * 4 + 1],
                                        k.Col[i * 4 + 2], k.Col[i * 4 + 3]) : Color.white;
                                if (y > top) top = y;
                                if (y < low) low = y;
                                // Reach is measured from the vertical axis, ignoring height.
                                float reach = Mathf.Sqrt(x * x + z * z);
                                if (reach > radius) radius = reach;
                        }
                        for (int i = 0; i + 2 < k.Tri.Length; i += 3)
                        {
                                // Swapping the second and third index of every triangle undoes the
                                // reversal caused by negating Z.
                                w.T[i] = k.Tri[i]; w.T[i + 1] = k.Tri[i + 2]; w.T[i + 2] = k.Tri[i + 1];
                        }
                        // Top has a floor of 0.05, so a flat piece, or one entirely below zero,
                        // still gets a small positive height.
                        w.Top = Mathf.Max(0.05f, top);
                        w.MinY = low;
                        w.Radius = radius;
                        return w;
                }
        }
}
