/*
 * Converts a kit mesh's flat float arrays into Unity arrays. It flips z and reverses each
 * triangle's winding, so faces keep their facing after the flip. It also records height range and
 * horizontal radius for later placement.
 */
using Buddies.Evolution.View.Stage;

namespace Buddies.Evolution.View.Live
{
    /// <summary>Mesh data converted from a kit mesh: z flipped, winding reversed, with its
    /// height range and horizontal radius.</summary>
    public sealed class WildsPiece
    {
        public string Name;
        public UnityEngine.Vector3[] P, N;
        public UnityEngine.Color32[] C;
        public int[] T;
        public float Top;
        public float MinY;
        public float Radius;
        public int Tris { get { return T == null ? 0 : T.Length / 3; } }
        public int Verts { get { return P == null ? 0 : P.Length; } }

        public static WildsPiece Of(Habitat.Kit.KitMeshData k)
        {
            // Returns null when positions or triangles are missing.
            if (k == null || k.Pos == null || k.Tri == null) return null;
            int n = k.VertexCount;
            WildsPiece p = new WildsPiece { Name = k.Name, P = new UnityEngine.Vector3[n],
                N = new UnityEngine.Vector3[n], C = new UnityEngine.Color32[n], T = new int[k.Tri.Length] };
            // Normals and colours are used only when their arrays cover every vertex; otherwise up
            // normals and white are used.
            bool nr = k.Nrm != null && k.Nrm.Length >= n * 3, co = k.Col != null && k.Col.Length >= n * 4;
            float top = -1e9f, bot = 1e9f, rad = 0;
            for (int i = 0; i < n; i++)
            {
                float x = k.Pos[i * 3], y = k.Pos[i * 3 + 1], z = k.Pos[i * 3 + 2];
                p.P[i] = new UnityEngine.Vector3(x, y, -z);
                p.N[i] = nr ? new UnityEngine.Vector3(k.Nrm[i * 3], k.Nrm[i * 3 + 1], -k.Nrm[i * 3 + 2])
                    : UnityEngine.Vector3.up;
                p.C[i] = co ? (UnityEngine.Color32)new UnityEngine.Color(k.Col[i * 4], k.Col[i * 4 + 1],
                    k.Col[i * 4 + 2], k.Col[i * 4 + 3]) : (UnityEngine.Color32)UnityEngine.Color.white;
                if (y > top) top = y;
                if (y < bot) bot = y;
                // Radius is measured in the horizontal plane from the mesh origin.
                float r = UnityEngine.Mathf.Sqrt(x * x + z * z);
                if (r > rad) rad = r;
            }
            // Second and third indices are swapped.
            for (int i = 0; i + 2 < k.Tri.Length; i += 3) { p.T[i] = k.Tri[i]; p.T[i + 1] = k.Tri[i + 2]; p.T[i + 2] = k.Tri[i + 1]; }
            // Top is at least 0.05, even for flat or sunken meshes.
            p.Top = UnityEngine.Mathf.Max(0.05f, top);
            p.MinY = bot;
            p.Radius = rad;
            return p;
        }
    }
}
