using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// Everything one decoration bake needs, handed to HomeBake so the bake
    /// never has to reach past its own arguments: the target builders, the
    /// frame, the terrain, a cached ground grid and the decoration's state.
    /// </summary>
    public sealed class BakeCtx
    {
        public ValeMeshBuilder Lit, Glow, Wire;
        public HomeFrame F;
        public Kit.ValeMath.Terrain T;

        // Ground heights relative to the frame's ground, sampled on a
        // GRID x GRID lattice around the frame centre and bilinearly
        // interpolated; outside the lattice the terrain is asked directly.
        public const int GRID = 9;
        public float GroundX0, GroundZ0, GroundStep;
        public bool GroundSet;

        public ValeShared V;
        /// <summary>
        /// Stored row-major: index j * GRID + i, where i steps along x and j steps along z.
        /// </summary>
        public readonly float[] Ground = new float[GRID * GRID];
        public void SampleGround(double half)
        {
            // Cleared first so that a missing terrain leaves GroundAt querying directly, not
            // reading a stale lattice.
            GroundSet = false;
            if (T == null) return;
            // The lattice spans 2*half with GRID-1 steps. With half = 4, GroundStep = 1 and
            // samples run from Cx-4 to Cx+4.
            GroundStep = (float)(2.0 * half / (GRID - 1));
            GroundX0 = (float)(F.Cx - half);
            GroundZ0 = (float)(F.Cz - half);
            for (int j = 0; j < GRID; j++)
                for (int i = 0; i < GRID; i++)
                    Ground[j * GRID + i] = (float)(T.Y(
                        GroundX0 + i * GroundStep,
                        GroundZ0 + j * GroundStep) - F.Gy);
            GroundSet = true;
        }
        public float GroundAt(double x3, double z3)
        {
            // Before sampling, or with no terrain, ground relative to the frame is 0 and nothing
            // drapes.
            if (!GroundSet) return T != null ? (float)(T.Y(x3, z3) - F.Gy) : 0f;
            float u = (float)((x3 - GroundX0) / GroundStep);
            float v = (float)((z3 - GroundZ0) / GroundStep);
            if (u < 0 || v < 0 || u > GRID - 1 || v > GRID - 1)
                return (float)(T.Y(x3, z3) - F.Gy);
            // Clamping to GRID-2 keeps i+1 and j+1 in range on the far edge, where u = 8 gives i =
            // 7 and fu = 1.
            int i = System.Math.Min(GRID - 2, (int)u), j = System.Math.Min(GRID - 2, (int)v);
            float fu = u - i, fv = v - j;
            float a = Ground[j * GRID + i], b = Ground[j * GRID + i + 1];
            float c = Ground[(j + 1) * GRID + i], d = Ground[(j + 1) * GRID + i + 1];
            return (a + (b - a) * fu) * (1 - fv) + (c + (d - c) * fu) * fv;
        }

        /// <summary>Grows Box to hold w, starting it on the first point.</summary>
        public void Enc(Vector3 w)
        {
            if (Boxed)
            {
                Box.Encapsulate(w);
                return;
            }
            // A zero-size box at the first point; Encapsulating from a default Bounds would
            // wrongly include the origin.
            Box = new Bounds(w, Vector3.zero);
            Boxed = true;
        }

        public readonly double[] Face = new double[11];
        public int Index, Id, Slot, Form, Group, Hue, Door, Window, Stage;
        public int Softness, WinSeg, Blossoms;
        public bool Plus, Memorial, Away, Tidy, Hung, Decor, Den;

        public string Owner;
        public Color OwnerLight;
        public Color GroupLight;

        public Rect PaintUv;

        // Extent of everything baked for this decoration (see Enc).
        public Bounds Box;
        public bool Boxed;
        public float WinBottom;
        public float DoorTop;
        public float DoorFaceZ;
        public float FloorTop;
        public Vector3 LampKit;

        public int ThingsDrawn;
    }

    /// <summary>
    /// Bakes decoration meshes and wires into the context's lit, glow and
    /// wire builders, draping each vertex onto the ground beneath it.
    /// </summary>
    public static class HomeBake
    {
        // How a lit vertex's colour combines with the tint colour.
        public const int C_MUL = 0;
        public const int C_TINT = 1;
        public const int C_GREY = 2;

        // Draping: a vertex up to DRAPE_FULL above the frame's ground follows
        // the ground fully, one above DRAPE_NONE not at all, with a smooth
        // fade between.
        public const float DRAPE_FULL = 0.6f;
        public const float DRAPE_NONE = 2.2f;

        public static void Drape(BakeCtx x, ref Vector3 w, out float d0)
        {
            d0 = 0;
            if (x.T == null) return;
            // The terrain is queried at -w.z, the opposite Z sense from the frame's output
            // vertices (ToMesh mirrors Z the same way).
            d0 = x.GroundAt(w.x, -w.z);
            float lift = w.y - (float)x.F.Gy;
            // With lift 1.4 and a 0.6 to 2.2 band, the fraction is 0.5 and SmoothStep gives 0.5,
            // so half the ground offset is added. High parts such as roofs stay flat.
            float raw = lift <= DRAPE_FULL ? 1f
                : lift >= DRAPE_NONE ? 0f
                : 1f - Mathf.SmoothStep(0f, 1f, (lift - DRAPE_FULL) / (DRAPE_NONE - DRAPE_FULL));
            // d0 goes out unweighted, so shaders see the full ground offset even where the vertex
            // was not lifted.
            w.y += d0 * raw;
        }

        /// <summary>A LIT thing: vertex colour combined with c per colMode.
        /// `code` and `lampW` go to the vertex data; `doorD`/`doorHalf` is the
        /// door slide to apply (0 = none). `keep`, when given, selects which
        /// triangles are emitted.</summary>
        public static void Lit(BakeCtx x, KitMeshData k, M34 m, bool rw, float code, float lampW, int colMode, Color c, float tintK = 0f, double doorD = 0, double doorHalf = 1, bool[] keep = null)
        {
            if (k == null || k.Pos == null || k.Tri == null) return;
            ValeMeshBuilder b = x.Lit;
            // v0 is taken before any vertices are added, so the mesh's local triangle indices are
            // offset into the shared builder.
            int v0 = b.Count, n = k.VertexCount;
            float[] pos = k.Pos, nrm = k.Nrm, col = k.Col;
            bool hasN = nrm != null && nrm.Length >= n * 3;
            bool hasC = col != null && col.Length >= n * 4;
            for (int i = 0; i < n; i++)
            {
                float px = pos[i * 3];
                // The door slide bends only the local x before the transform, so doorD <= 0 leaves
                // geometry unchanged.
                if (doorD > 0) px = HomeLook.DoorX(px, doorD, doorHalf);
                m.P(px, pos[i * 3 + 1], pos[i * 3 + 2], out double px2, out double py, out double pz)
                ;
                Vector3 w = rw ? x.F.Kit(px2, py, pz) : x.F.Local(px2, py, pz);
                float d0;
                Drape(x, ref w, out d0);
                double nx = 0, ny = 1, nz = 0;
                // Without usable normals every vertex points straight up.
                if (hasN) m.N(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2], out nx, out ny, out nz);
                Color g = hasC ? new Color(col[i * 4], col[i * 4 + 1], col[i * 4 + 2], col[i * 4 + 3]) : Color.white;
                Color vt;
                switch (colMode)
                {
                    case C_GREY: vt = HomeLook.Grey(g * c); break;
                    case C_TINT: vt = HomeLook.Tint(g, c, tintK); break;
                    default: vt = g * c; break;
                }
                b.V(w, x.F.Dir(nx, ny, nz), vt, new Vector4(code, lampW, 0, d0), Vector4.zero, Vector4.zero);
                x.Enc(w);
            }
            int[] tri = k.Tri;
            for (int i = 0; i + 2 < tri.Length; i += 3)
                if (keep == null || (i / 3) < keep.Length && keep[i / 3])
                    b.TriThree(v0 + tri[i], v0 + tri[i + 1], v0 + tri[i + 2]);
        }

        /// <summary>The glow voice: vertex colour multiplied by `light`, with
        /// `code` and `phase` in the vertex data.</summary>
        public static void Glow(BakeCtx x, KitMeshData k, M34 m, bool rw, float code, Color light, float phase, double doorD = 0, double doorHalf = 1, bool[] keep = null)
        {
            if (k == null || k.Pos == null || k.Tri == null) return;
            ValeMeshBuilder b = x.Glow;
            int v0 = b.Count, n = k.VertexCount;
            float[] pos = k.Pos, col = k.Col;
            bool hasC = col != null && col.Length >= n * 4;
            for (int i = 0; i < n; i++)
            {
                float px = pos[i * 3];
                if (doorD > 0) px = HomeLook.DoorX(px, doorD, doorHalf);
                m.P(px, pos[i * 3 + 1], pos[i * 3 + 2], out double px2, out double py, out double pz)
                ;
                Vector3 w = rw ? x.F.Kit(px2, py, pz) : x.F.Local(px2, py, pz);
                float d0;
                Drape(x, ref w, out d0);
                Color g = hasC ? new Color(col[i * 4], col[i * 4 + 1], col[i * 4 + 2], col[i * 4 + 3]) : Color.white;
                // The colour is multiplied per channel, alpha included. Glow normals are always
                // up.
                b.V(w, Vector3.up, new Color(g.r * light.r, g.g * light.g, g.b * light.b, g.a * light.a), new Vector4(code, phase, d0, 0), Vector4.zero, Vector4.zero);
                x.Enc(w);
            }
            int[] tri = k.Tri;
            for (int i = 0; i + 2 < tri.Length; i += 3)
                if (keep == null || (i / 3) < keep.Length && keep[i / 3])
                    b.TriThree(v0 + tri[i], v0 + tri[i + 1], v0 + tri[i + 2]);
        }

        public static void Wire(BakeCtx x, HoloWire w, M34 m, bool rw, float code, Color col, WireLanes lanes)
        {
            if (w == null || x.Wire == null) return;
            for (int c = 0; c < w.Chains; c++)
            {
                int p0 = w.First[c], ct = w.Count[c];
                if (ct < 2) continue;
                // Buffers grow by at least double and are shared statics, so Wire and Lane are not
                // reentrant.
                if (_pts.Length < ct) _pts = new Vector3[System.Math.Max(ct, _pts.Length * 2)];
                float len = 0;
                for (int i = 0; i < ct; i++)
                {
                    Vector3 w0 = w.P[p0 + i];
                    m.P(w0.x, w0.y, w0.z, out double px, out double py, out double pz);
                    Vector3 w1 = rw ? x.F.Kit(px, py, pz) : x.F.Local(px, py, pz);
                    // Each point rides the ground it stands on, like the meshes.
                    if (_dr.Length < _pts.Length) _dr = new float[_pts.Length];
                    Drape(x, ref w1, out float d0);
                    _pts[i] = w1;
                    _dr[i] = d0;
                    if (i > 0) len += (_pts[i] - _pts[i - 1]).magnitude;
                }
                // len is measured after draping, so lane speed and arc length match the lifted
                // path.
                Lane(x.Wire, _pts, ct, len, code, col, lanes, _dr);
                for (int i = 0; i < ct; i++) x.Enc(_pts[i]);
            }
        }

        public static void Lane(ValeMeshBuilder b, Vector3[] pts, int n, float L, float code, Color col, WireLanes lanes, float[] drape = null)
        {
            float speed = -1e6f;
            // Without lanes, lanesLen is -1 and speed stays at the -1e6 sentinel, which is passed
            // through to the vertex data.
            int lanesLen = lanes != null ? lanes.Take(L, out speed) : -1;
            int v0 = b.Count;
            float a = 0f;
            for (int i = 0; i < n; i++)
            {
                // a accumulates arc length from the chain start, giving each vertex its distance
                // along the wire.
                if (i > 0) a += (pts[i] - pts[i - 1]).magnitude;
                b.V(pts[i], Vector3.up, col,
                    new Vector4(a, speed, lanesLen < 0 ? -1f : 0f, lanesLen < 0 ? 0f : lanesLen / 3f),
                    new Vector4(code, L, drape != null ? drape[i] : 0f, 0),
                    Vector4.zero);
            }
            // Chains become line segments joining consecutive points; chains with fewer than two
            // points were skipped earlier.
            for (int i = 0; i + 1 < n; i++) b.Line(v0 + i, v0 + i + 1);
        }

        public static void BoundsOf(KitMeshData k, M34 m, out Vector3 lo, out Vector3 hi)
        {
            // Starting at plus and minus 1e9 means the first transformed corner sets both
            // extremes. A null mesh yields a zero box at the origin.
            lo = new Vector3(1e9f, 1e9f, 1e9f);
            hi = -lo;
            if (k == null) { lo = hi = Vector3.zero; return; }
            // All eight corners of the local box are transformed, so rotation still gives an
            // enclosing axis-aligned box, though it may be loose.
            for (int c = 0; c < 8; c++)
            {
                m.P((c & 1) == 0 ? k.MinX : k.MaxX, (c & 2) == 0 ? k.MinY : k.MaxY,
                    (c & 4) == 0 ? k.MinZ : k.MaxZ, out double px, out double py, out double pz);
                Vector3 p = new Vector3((float)px, (float)py, (float)pz);
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
        }

        /// <summary>A decoration as its own Unity mesh: Z mirrored (with the
        /// triangle winding flipped to match), vertex colours kept, and
        /// `code`/`phase` in the first UV channel.</summary>
        public static Mesh ToMesh(KitMeshData k, string name, float code, float phase)
        {
            if (k == null || k.Pos == null || k.Tri == null) return null;
            int n = k.VertexCount;
            float[] pos = k.Pos, col = k.Col;
            bool hasC = col != null && col.Length >= n * 4;
            var p = new Vector3[n]; var c = new Color[n]; var uv = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                // Negating Z flips handedness, so swapping the second and third index of each
                // triangle keeps faces outward.
                p[i] = new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]);
                c[i] = hasC ? new Color(col[i * 4], col[i * 4 + 1], col[i * 4 + 2], col[i * 4 + 3]) : Color.white;
                uv[i] = new Vector4(code, phase, 0, 0);
            }
            int[] tri = k.Tri;
            var o = new int[tri.Length];
            for (int i = 0; i + 2 < tri.Length; i += 3) { o[i] = tri[i]; o[i + 1] = tri[i + 2]; o[i + 2] = tri[i + 1]; }
            var m = new Mesh { name = name, vertices = p, colors = c, triangles = o };
            m.SetUVs(0, new System.Collections.Generic.List<Vector4>(uv));
            m.RecalculateBounds();
            return m;
        }

        static Vector3[] _pts = new Vector3[64];
        static float[] _dr = new float[64];
    }
}
