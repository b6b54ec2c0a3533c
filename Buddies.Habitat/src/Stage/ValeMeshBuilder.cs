/*
 * Collects vertex attributes and indices in CPU lists, then copies them into a new
 * UnityEngine.Mesh. Callers add vertices with V, which returns each vertex's index, and pass those
 * indices to Tri, TriThree, Line or Quad. ToMesh reads every list once at the end. Optional
 * streams exist only when the constructor enables them, and V keeps every enabled stream the same
 * length as P so ToMesh can hand them over side by side.
 */
using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Habitat.Stage
{
    // ------------------------- mesh builder → UnityEngine.Mesh
    public sealed class ValeMeshBuilder
    {
        public readonly List<Vector3> P = new List<Vector3>();
        /// <summary>
        /// Null when normals are disabled; the null checks in V and ToMesh are what switch this
        /// stream off.
        /// </summary>
        public readonly List<Vector3> N;
        public readonly List<Color> C;
        public readonly List<Vector4> U0, U1, U2;
        public readonly List<int> I = new List<int>();
        public string Name;

        /// <summary>
        /// uvSets enables the first uvSets UV channels, up to three: 0 or below leaves all null,
        /// and 5 behaves like 3.
        /// </summary>
        public ValeMeshBuilder(string name, bool normals = true, bool colors = true, int uvSets = 0)
        {
            Name = name;
            if (normals) N = new List<Vector3>();
            if (colors) C = new List<Color>();
            if (uvSets > 0) U0 = new List<Vector4>();
            if (uvSets > 1) U1 = new List<Vector4>();
            if (uvSets > 2) U2 = new List<Vector4>();
        }

        public int Count { get { return P.Count; } }
        public int IndexCount { get { return I.Count; } }

        /// <summary>True when there is nothing to build.</summary>
        public bool Empty { get { return P.Count == 0 || I.Count == 0; } }

        /// <summary>
        /// Appends one entry to each enabled stream and drops values for disabled ones. It returns
        /// the new vertex's index in P, so the first vertex gets 0.
        /// </summary>
        public int V(Vector3 p, Vector3 n, Color c, Vector4 u0, Vector4 u1, Vector4 u2)
        {
            P.Add(p);
            if (N != null) N.Add(n);
            if (C != null) C.Add(c);
            if (U0 != null) U0.Add(u0);
            if (U1 != null) U1.Add(u1);
            if (U2 != null) U2.Add(u2);
            return P.Count - 1;
        }

        public int V(Vector3 p, Vector3 n, Color c) { return V(p, n, c, Vector4.zero, Vector4.zero, Vector4.zero); }
        public int V(Vector3 p, Vector3 n, Color c, Vector4 u0, Vector4 u1) { return V(p, n, c, u0, u1, Vector4.zero); }
        /// <summary>
        /// These overloads write Vector3.up as the normal, which only reaches the mesh when normals
        /// were enabled.
        /// </summary>
        public int V(Vector3 p, Color c) { return V(p, Vector3.up, c, Vector4.zero, Vector4.zero, Vector4.zero); }
        public int V(Vector3 p, Color c, Vector4 u0) { return V(p, Vector3.up, c, u0, Vector4.zero, Vector4.zero); }
        public int V(Vector3 p, Color c, Vector4 u0, Vector4 u1) { return V(p, Vector3.up, c, u0, u1, Vector4.zero); }

        /// <summary>Triangle with the last two indices swapped, turning CCW-authored faces into Unity's CW front.</summary>
        public void TriThree(int a, int b, int c)
        {
            // Example: TriThree(0,1,2) stores 0,2,1, the reverse winding of Tri(0,1,2).
            I.Add(a); I.Add(c); I.Add(b);
        }

        /// <summary>Plain tri: indices added in the given order.</summary>
        public void Tri(int a, int b, int c)
        {
            I.Add(a); I.Add(b); I.Add(c);
        }

        /// <summary>Line-topology segment (edge lines, wireframes, grid rings).</summary>
        public void Line(int a, int b)
        {
            I.Add(a); I.Add(b);
        }

        /// <summary>A four-vertex quad whose first vertex is b: indices {b,b+1,b+2,b,b+2,b+3}.</summary>
        public void Quad(int b)
        {
            // The two triangles share the diagonal from b to b+2, so the four vertices must have
            // been added consecutively; b=4 gives 4,5,6 and 4,6,7.
            I.Add(b); I.Add(b + 1); I.Add(b + 2);
            I.Add(b); I.Add(b + 2); I.Add(b + 3);
        }

        /// <summary>Upload as a Unity mesh. keepReadable=false → UploadMeshData(true) (frees CPU copy). margin expands the bounds.</summary>
        public Mesh ToMesh(MeshTopology topo = MeshTopology.Triangles, float margin = 0f, bool keepReadable = true)
        {
            return ToMesh(topo, margin, keepReadable, null);
        }

        /// <summary>As <see cref="ToMesh(MeshTopology, float, bool)"/> but with optional fixed bounds that replace the computed ones.</summary>
        public Mesh ToMesh(MeshTopology topo, float margin, bool keepReadable, Bounds? fixedBounds)
        {
            var m = new Mesh { name = Name };
            // UInt16 indices reach only 65535, so a mesh with 65536 or more vertices switches to
            // 32-bit indices before SetIndices runs.
            m.indexFormat = P.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            m.SetVertices(P);
            if (N != null) m.SetNormals(N);
            if (C != null) m.SetColors(C);
            if (U0 != null) m.SetUVs(0, U0);
            if (U1 != null) m.SetUVs(1, U1);
            if (U2 != null) m.SetUVs(2, U2);
            // Submesh 0, with bounds recalculated from the vertices; a fixed bounds value or a
            // margin below then replaces or widens that result.
            m.SetIndices(I, topo, 0, true, 0);
            if (fixedBounds.HasValue) m.bounds = fixedBounds.Value;
            else if (margin > 0f)
            {
                var b = m.bounds;
                // Bounds.Expand grows the total size, so doubling the margin widens each side by
                // margin: a 4-unit box with margin 1 becomes 6 units.
                b.Expand(margin * 2f);
                m.bounds = b;
            }
            // Drops the CPU-side copy after upload, so the returned mesh can no longer be read or
            // edited from script.
            if (!keepReadable) m.UploadMeshData(true);
            return m;
        }

        public int Triangles(MeshTopology topo)
        {
            // Only triangle topology is counted: 12 indices give 4, and Lines gives 0.
            return topo == MeshTopology.Triangles ? I.Count / 3 : 0;
        }
    }
}
