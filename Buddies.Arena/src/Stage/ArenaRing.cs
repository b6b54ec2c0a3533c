/*
 * Builds the arena stage as meshes under one root transform: a thin band, a wider glow band, an
 * upright curtain, a hex floor disc, a slightly larger pool disc and 12 octahedral node shards.
 * Every mesh follows the stage ground height through ArenaStage.GroundY. Pulse and Ignite only set
 * state. Tick must run each frame to advance the ignite sweep, decay the pulse, recolor all five
 * materials and scale and bob the nodes. Every mesh and material created here is recorded in
 * _owned so that Dispose can release them along with the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Habitat.Stage;

namespace Buddies.Arena.Stage
{
    /// <summary>The hero stage (design C1): the hex holo-ring + glowing floor + a curtain of boundary light the two machines share.</summary>
    public sealed class ArenaRing : IDisposable
    {
        /// <summary>
        /// One material per layer; nodes share _nodeMat, and both ring bands share _ringMat.
        /// </summary>
        readonly Material _ringMat, _floorMat, _curtainMat, _nodeMat, _poolMat;
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Kept in step with the 12-iteration loops in the constructor and Tick.
        /// </summary>
        readonly Transform[] _nodes = new Transform[12];
        readonly Transform _root;
        readonly Color _c;
        float _pulse;
        /// <summary>
        /// _igniteT below zero means no sweep is running. _ignite is the brightness factor passed
        /// to SetColors, where 1 means fully lit.
        /// </summary>
        float _ignite = 1f, _igniteT = -1f, _igniteDur = 0.6f;

        public ArenaRing(Transform parent, ArenaStage st)
        {
            _c = st.Accent;
            _root = new GameObject("arena-ring").transform; _root.SetParent(parent, false);

            var sh = Resources.Load<Shader>("ArenaFxMesh");
            // The render queues order the layers: pool 3041, floor 3042, rings 3043, curtain 3044,
            // nodes 3045. A lower queue is drawn earlier.
            _ringMat = Mat(sh, "ring", 3043, ValeBlend.Add, 0);          // terrain ring
            _floorMat = Mat(sh, "floor", 3042, ValeBlend.Opaque, 4);            // hex floor
            _curtainMat = Mat(sh, "curtain", 3044, ValeBlend.Add, 2);    // boundary curtain
            _nodeMat = Mat(sh, "node", 3045, ValeBlend.Add, 1);          // holo nodes
            _floorMat.SetFloat("_Hex", 3.2f);
            _floorMat.SetVector("_Ring", new Vector4(0f, 0f, 0f, 0f));   // whole disc
            _floorMat.SetFloat("_Noise", POOL);                               // in-arena hex floor surface, kept visible
            _curtainMat.SetVector("_Scroll", new Vector4(0f, 0.35f, 0f, 0f));
            _curtainMat.SetFloat("_Noise", 0.8f);
            // The arena effect surface as its own mesh, reaching just past the ring.
            _poolMat = Mat(sh, "pool", 3041, ValeBlend.Add, 4);
            _poolMat.SetVector("_Ring", Vector4.zero); _poolMat.SetFloat("_Noise", 0.12f);

            // The band is 0.18 units wide, centred near radius 5.2. The glow band spans 0.9 units
            // and is lifted slightly less, so the two overlap as a bright core with a halo.
            Add("ring-band", TerrainRing(st, 5.11f, 5.29f, 0.04f, 96), _ringMat);
            Add("ring-glow", TerrainRing(st, 4.75f, 5.65f, 0.03f, 96), _ringMat);
            Add("ring-curtain", Curtain(st, 5.2f, 1.1f, 96), _curtainMat);
            Add("ring-floor", FloorDisc(st, 5f, 48, 12), _floorMat);
            // The pool disc is larger than the floor (5.8 against 5), so it shows as a rim just
            // past the ring.
            Add("ring-pool", FloorDisc(st, 5.8f, 48, 12, true), _poolMat);

            // 12 holo node shards around the band.
            var mesh = NodeMesh(); _owned.Add(mesh);
            for (int i = 0; i < 12; i++)
            {
                // Nodes are spaced evenly by angle; for example, i = 3 gives π/2, the +Z side of
                // the ring at radius 5.2.
                float ang = i / 12f * Mathf.PI * 2f;
                Vector3 p = st.Spot + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 5.2f;
                p.y = st.GroundY(p) + 0.12f;
                var go = new GameObject("ring-node" + i.ToString());
                go.transform.SetParent(_root, false); go.transform.position = p;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = _nodeMat; Quiet(r);
                _nodes[i] = go.transform;
            }
            // The materials start fully lit here, so the ring is visible even before the first
            // Tick.
            SetColors(1f);
        }

        /// <summary>
        /// Base opacity of the pool when fully lit; it is also used as the floor's _Noise value.
        /// </summary>
        public const float POOL = 0.2f;

        /// <summary>
        /// Creates a material on the shared shader and records it in _owned. Culling and depth
        /// writes are turned off, so both faces draw and the layers rely on render queue order
        /// instead of occluding each other.
        /// </summary>
        Material Mat(Shader sh, string name, int q, ValeBlend b, int mode)
        {
            var m = new Material(sh) { name = "arena-" + name, renderQueue = q };
            ValeMats.SetBlend(m, b);
            m.SetFloat("_Mode", mode); m.SetFloat("_Cull", 0f); m.SetFloat("_ZWrite", 0f);
            _owned.Add(m); return m;
        }
        void Add(string name, Mesh mesh, Material mat)
        {
            _owned.Add(mesh);
            var go = new GameObject(name); go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = mat; Quiet(r);
        }
        static void Quiet(MeshRenderer mr)
        { mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false; mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off; }

        // ---- API (ArenaStage ring surface) -------------------------------
        public void Pulse(float k) { _pulse = Mathf.Max(_pulse, k); }
        /// <summary>
        /// Restarts the sweep from dark. The 0.05 s floor keeps the division in Tick away from
        /// zero.
        /// </summary>
        public void Ignite(float seconds) { _igniteT = 0f; _ignite = 0f; _igniteDur = Mathf.Max(0.05f, seconds); }
        public void Tick(float dt, float t)
        {
            // With a duration of 0.6 s, after 0.3 s _ignite is 0.5. Once it reaches 1, _igniteT
            // goes back to -1 and the ring stays lit.
            if (_igniteT >= 0f)
            { _igniteT += dt; _ignite = Mathf.Clamp01(_igniteT / _igniteDur); if (_ignite >= 1f) _igniteT = -1f; }
            // The pulse decays at 2.4 per second, so a pulse of 1 fades out in about 0.42 s. Pulse
            // keeps the larger of the current and new values, so overlapping pulses do not stack.
            _pulse = Mathf.Max(0f, _pulse - dt * 2.4f);
            SetColors(_ignite);
            for (int i = 0; i < 12; i++)
            {
                // Nodes light one after another as the sweep advances. At _ignite = 0.5, nodes 0
                // to 5 are at full scale, and node 6 onward are scaled to zero.
                float lit = Mathf.Clamp01(_ignite * 12f - i);
                float bob = 0.04f * Mathf.Sin(t * 2.1f + i);
                _nodes[i].localScale = Vector3.one * (0.16f + 0.1f * _pulse) * lit;
                // The sine value is added scaled by dt each frame, so it acts as a small vertical
                // velocity rather than an absolute offset.
                var p = _nodes[i].position; p.y += bob * dt; _nodes[i].position = p;
            }
        }
        void SetColors(float on)
        {
            // Glow factor: with on = 1 it is 0.55 at rest and 1.0 at full pulse.
            float g = on * (0.55f + 0.45f * _pulse);
            _ringMat.SetColor("_Color", _c * 1.0f); _ringMat.SetColor("_Color2", Color.white);
            _ringMat.SetFloat("_Opacity", 0.85f * g);
            _floorMat.SetColor("_Color", _c * 0.8f); _floorMat.SetColor("_Color2", _c);
            // At rest the floor opacity is 0.16; a full pulse adds 0.22, giving 0.38.
            _floorMat.SetFloat("_Opacity", 0.16f * on + 0.22f * _pulse);
            _curtainMat.SetColor("_Color", _c); _curtainMat.SetColor("_Color2", Color.white);
            _curtainMat.SetFloat("_Opacity", 0.10f * on + 0.35f * _pulse);
            _nodeMat.SetColor("_Color", _c); _nodeMat.SetColor("_Color2", Color.white);
            _nodeMat.SetFloat("_Opacity", g); _nodeMat.SetFloat("_Power", 1.2f); _nodeMat.SetFloat("_Core", 0.8f);
            var pool = Color.Lerp(_c, Color.white, 0.35f);
            _poolMat.SetColor("_Color", pool); _poolMat.SetColor("_Color2", pool);
            // The pool sits at POOL when lit; a pulse adds on top.
            _poolMat.SetFloat("_Opacity", POOL * on + 0.18f * _pulse);
        }

        // ---- generated meshes (C1) ---------------------------------------
        static Mesh TerrainRing(ArenaStage st, float r0, float r1, float lift, int seg)
        {
            // Builds a flat strip of seg + 1 inner/outer vertex pairs. The first and last pairs
            // sit at the same angle but carry u = 0 and u = 1, so the texture wraps without a
            // seam.
            var m = new Mesh { name = "arena-ring" };
            var v = new Vector3[(seg + 1) * 2]; var uv = new Vector2[v.Length]; var col = new Color[v.Length]; var n = new Vector3[v.Length];
            var tris = new int[seg * 6];
            for (int i = 0; i <= seg; i++)
            {
                float ang = i / (float)seg * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                Vector3 a = st.Spot + dir * r0, b = st.Spot + dir * r1;
                a.y = st.GroundY(a) + lift; b.y = st.GroundY(b) + lift;
                v[i * 2] = a; v[i * 2 + 1] = b;
                uv[i * 2] = new Vector2(i / (float)seg, 0f); uv[i * 2 + 1] = new Vector2(i / (float)seg, 1f);
                col[i * 2] = col[i * 2 + 1] = Color.white; n[i * 2] = n[i * 2 + 1] = Vector3.up;
            }
            for (int i = 0; i < seg; i++)
            {
                int k = i * 2, t = i * 6;
                // Each segment is a quad made of two triangles joining pair i to pair i + 1.
                tris[t + 0] = k; tris[t + 1] = k + 2; tris[t + 2] = k + 1;
                tris[t + 3] = k + 1; tris[t + 4] = k + 2; tris[t + 5] = k + 3;
            }
            m.vertices = v; m.uv = uv; m.colors = col; m.normals = n; m.triangles = tris; m.RecalculateBounds();
            return m;
        }

        static Mesh Curtain(ArenaStage st, float r, float h, int seg)
        {
            // Builds an upright wall: the bottom vertices sit on the ground, and the top vertices
            // are h higher with alpha 0, so the wall fades upward. Normals point outward, and v
            // repeats six times around the circle.
            var m = new Mesh { name = "arena-curtain" };
            var v = new Vector3[(seg + 1) * 2]; var uv = new Vector2[v.Length]; var col = new Color[v.Length]; var n = new Vector3[v.Length];
            var tris = new int[seg * 6];
            for (int i = 0; i <= seg; i++)
            {
                float ang = i / (float)seg * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                Vector3 b = st.Spot + dir * r; b.y = st.GroundY(b);
                v[i * 2] = b; v[i * 2 + 1] = b + Vector3.up * h;
                uv[i * 2] = new Vector2(0f, i / (float)seg * 6f); uv[i * 2 + 1] = new Vector2(1f, i / (float)seg * 6f);
                col[i * 2] = Color.white; col[i * 2 + 1] = new Color(1, 1, 1, 0); n[i * 2] = n[i * 2 + 1] = dir;
            }
            for (int i = 0; i < seg; i++)
            {
                int k = i * 2, t = i * 6;
                tris[t + 0] = k; tris[t + 1] = k + 1; tris[t + 2] = k + 2;
                tris[t + 3] = k + 2; tris[t + 4] = k + 1; tris[t + 5] = k + 3;
            }
            m.vertices = v; m.uv = uv; m.colors = col; m.normals = n; m.triangles = tris; m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Builds seg + 1 vertices on each of rings + 1 concentric circles. At rr = 0 every vertex
        /// collapses onto the centre, so the inner triangles are degenerate. UVs map the disc onto
        /// the 0..1 square.
        /// </summary>
        static Mesh FloorDisc(ArenaStage st, float r, int seg, int rings, bool pool = false)
        {
            var m = new Mesh { name = "arena-floor" };
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var cols = new List<Color>(); var nrm = new List<Vector3>();
            var tris = new List<int>();
            for (int rr = 0; rr <= rings; rr++)
                for (int i = 0; i <= seg; i++)
                {
                    float rad = r * rr / rings, ang = i / (float)seg * Mathf.PI * 2f;
                    Vector3 p = st.Spot + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * rad;
                    // The pool is lifted 0.01 above the floor so the two surfaces do not sit at
                    // the same height.
                    p.y = st.GroundY(p) + (pool ? 0.03f : 0.02f);
                    verts.Add(p);
                    uvs.Add(new Vector2(0.5f + Mathf.Cos(ang) * 0.5f * rr / rings, 0.5f + Mathf.Sin(ang) * 0.5f * rr / rings));
                    // Floor alpha ramps outward and saturates at rr / rings ≥ 1/1.3. With 12
                    // rings, rings 10 to 12 are at full alpha. The pool is opaque throughout.
                    cols.Add(new Color(1, 1, 1, pool ? 1f : Mathf.Clamp01(rr / (float)rings * 1.3f)));
                    nrm.Add(Vector3.up);
                }
            for (int rr = 0; rr < rings; rr++)
                for (int i = 0; i < seg; i++)
                {
                    // a indexes a vertex on circle rr and b the same angle on circle rr + 1, with
                    // seg + 1 vertices per circle.
                    int a = rr * (seg + 1) + i, b = (rr + 1) * (seg + 1) + i;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetColors(cols); m.SetNormals(nrm);
            m.SetTriangles(tris, 0); m.RecalculateBounds(); return m;
        }

        /// <summary>
        /// Builds an octahedron from the six unit axis points. Its 8 faces use unshared vertices,
        /// so each face gets a flat normal, and the shape is stretched 1.6 times along Y.
        /// </summary>
        static Mesh NodeMesh()
        {
            var m = new Mesh { name = "arena-node" };
            var v = new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            var idx = new[] { 0, 4, 3, 0, 3, 5, 0, 5, 2, 0, 2, 4, 1, 3, 4, 1, 5, 3, 1, 2, 5, 1, 4, 2 };
            var vv = new Vector3[idx.Length]; var nn = new Vector3[idx.Length]; var cc = new Color[idx.Length]; var uu = new Vector2[idx.Length]; var tt = new int[idx.Length];
            for (int i = 0; i < idx.Length; i += 3)
            {
                var a = v[idx[i]]; var b = v[idx[i + 1]]; var c = v[idx[i + 2]];
                var n = Vector3.Cross(b - a, c - a).normalized;
                // For a convex shape centred on the origin, the face centroid points outward;
                // flipping n when it faces the other way keeps every normal outward.
                if (Vector3.Dot(n, a + b + c) < 0) n = -n;
                for (int k = 0; k < 3; k++) { vv[i + k] = new Vector3(v[idx[i + k]].x, v[idx[i + k]].y * 1.6f, v[idx[i + k]].z); nn[i + k] = n; cc[i + k] = Color.white; uu[i + k] = new Vector2(0.5f, 0.5f); tt[i + k] = i + k; }
            }
            m.vertices = vv; m.normals = nn; m.colors = cc; m.uv = uu; m.triangles = tt; m.RecalculateBounds(); return m;
        }

        /// <summary>
        /// Every owned mesh and material is passed to ArenaUtil.Kill, then the root and its child
        /// objects are.
        /// </summary>
        public void Dispose()
        {
            foreach (var o in _owned) if (o != null) ArenaUtil.Kill(o);
            if (_root != null) ArenaUtil.Kill(_root.gameObject);
        }
    }
}
