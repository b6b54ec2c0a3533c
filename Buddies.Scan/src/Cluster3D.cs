/*
 * Builds and animates a small 3D cluster of shards around a glowing core, with everything parented
 * under one root so the whole group can be shown or hidden at once. The constructor creates a
 * sphere renderer, twelve shard renderers, twenty-four ghost renderers and one dynamic glow mesh.
 * Update reads the public tuning fields and places the shards through ShardPos. It sets
 * per-renderer colours through a shared property block, then rebuilds the glow mesh from
 * camera-facing quads and curved ribbons. The ribbon pass reads the shard positions that the shard
 * pass stored in _pts, so that order must hold. Dispose hands the root, materials and meshes to
 * StageRenderer.Kill.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Scan
{
    public sealed class Cluster3D
    {
        /// <summary>
        /// Every object the cluster creates goes on layer 29, so a camera or culling mask can
        /// include or exclude the cluster as a whole.
        /// </summary>
        public const int Layer = 29;
        /// <summary>
        /// Base angle in radians for each of the twelve shards. The first seven step around the
        /// ring and the last five fall between them. ShardPos indexes this array by shard number.
        /// </summary>
        static readonly float[] SHARD_A = {0f, .9f, 1.8f, 2.65f, 3.6f, 4.5f, 5.4f, .45f, 1.35f, 2.2f, 3.1f, 4.05f};
        /// <summary>
        /// Per-shard depth factor. It scales the ring radius and offsets the shard along local z by
        /// (d - 1) * s * 1.6, so 1 keeps a shard on the main ring. Update also dims shards whose
        /// value is not 1.
        /// </summary>
        static readonly float[] SHARD_D = {1f, 1f, 1f, 1f, 1f, 1f, 1f, .72f, 1.28f, .72f, 1.28f, .72f};

        /// <summary>
        /// T is only read here and never advanced, so the caller must drive time. Pulse decays
        /// inside Update. Flare pushes coherence toward 1 and brightens, Spin is in radians, and a
        /// Dim at or below .01 hides the cluster.
        /// </summary>
        public float Cx = 150f, Cy = 142.6f, S = 30f, Glow = .5f, Coh = .3f, Dim = 1f, T, Pulse, Flare, Spin;
        public bool Visible = true;
        public Color Accent = Color.cyan, Accent2 = Color.magenta;
        /// <summary>
        /// Tier 2 or higher gives 12 shards, 2 ghost trails and 6 motes. Tier 1 gives 9, 1 and 4.
        /// Any lower tier gives 7, 0 and 2.
        /// </summary>
        public int Tier = 2;

        Transform _root; GameObject _core; Material _coreMat, _shardMat, _ghostMat, _glowMat;
        Mesh _shardMesh, _sphere, _glowMesh;
        List<MeshRenderer> _shards = new();
        List<MeshRenderer> _ghosts = new();
        /// <summary>
        /// One property block is shared by every renderer and cleared before each use, so values
        /// set for one shard never carry over to the next.
        /// </summary>
        MaterialPropertyBlock _mpb = new();
        /// <summary>
        /// Scratch buffers for the glow mesh; they are emptied and refilled on every Update.
        /// </summary>
        readonly List<Vector3> _gv = new(1024); readonly List<Color> _gc = new(1024);
        readonly List<Vector4> _gu = new(1024); readonly List<int> _gi = new(2048);
        /// <summary>
        /// World positions of the active shards from the latest Update, read by the ribbon pass.
        /// </summary>
        readonly Vector3[] _pts = new Vector3[12];

        public Cluster3D(Transform parent)
        {
            // With worldPositionStays false, the root adopts the parent's local frame.
            _root = new GameObject("fragment-cluster").transform; _root.SetParent(parent, false);
            // Shaders are loaded from Resources by name. Each material is created and owned here
            // and is passed to StageRenderer.Kill in Dispose.
            _coreMat = new Material(Resources.Load<Shader>("ScanCore"));
            _shardMat = new Material(Resources.Load<Shader>("ScanShard"));
            _ghostMat = new Material(Resources.Load<Shader>("ScanShardGhost"));
            _glowMat = new Material(Resources.Load<Shader>("ScanGlow3D"));
            _shardMesh = ShardMesh(); _sphere = Icosphere(3);
            _core = Make("core", _sphere, _coreMat).gameObject;
            // All shard and ghost renderers are created up front, two ghosts per shard; Update
            // only toggles, moves and recolours them.
            for (int i = 0; i < 12; i++) _shards.Add(Make("shard" + i, _shardMesh, _shardMat));
            for (int i = 0; i < 24; i++) _ghosts.Add(Make("ghost" + i, _shardMesh, _ghostMat));
            // The glow mesh is rewritten every frame, so it is marked dynamic.
            _glowMesh = new Mesh { name = "cluster-glow" }; _glowMesh.MarkDynamic();
            _glowGo = new GameObject("cluster-glow") { layer = Layer };
            _glowGo.transform.SetParent(_root, false);
            _glowGo.AddComponent<MeshFilter>().sharedMesh = _glowMesh;
            var gr = _glowGo.AddComponent<MeshRenderer>();
            gr.sharedMaterial = _glowMat; gr.shadowCastingMode = ShadowCastingMode.Off; gr.receiveShadows = false;
        }

        /// <summary>
        /// Creates a child on Layer with a shared mesh and material and shadows off. Per-instance
        /// differences come only through property blocks.
        /// </summary>
        MeshRenderer Make(string name, Mesh m, Material mat)
        {
            var go = new GameObject(name) { layer = Layer };
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            return r;
        }

        /// <summary>
        /// Converts a gamma-space colour to linear before it is handed to the shaders.
        /// </summary>
        static Color Lin(Color c) => c.linear;

        /// <summary>
        /// worldAt maps (Cx, Cy) to the world-space centre, unit converts S units into world units,
        /// and cam orients the billboards and the key light.
        /// </summary>
        public void Update(float dt, System.Func<float, float, Vector3> worldAt, float unit, Camera cam)
        {
            // Pulse falls by 2.2 per second and stops at 0; a Pulse of 1 fades out in about .45 s.
            Pulse = Mathf.Max(0, Pulse - dt * 2.2f);
            // When hidden, the root is deactivated and all remaining work is skipped.
            bool vis = Visible && Dim > .01f;
            _root.gameObject.SetActive(vis);
            if (!vis) return;

            int shardCount = Tier >= 2 ? 12 : (Tier == 1 ? 9 : 7);
            int maxGhost = Tier >= 2 ? 2 : (Tier == 1 ? 1 : 0);
            int motes = Tier >= 2 ? 6 : (Tier == 1 ? 4 : 2);
            // Example: Coh .3 with Flare .5 gives coh .65; Flare 1 always gives 1.
            float coh = Mathf.Clamp01(Mathf.Lerp(Coh, 1f, Flare));
            float t = T, s = S;
            var center = worldAt(Cx, Cy);
            // The same rotation is used for shards, ghosts and motes, so they sway together. It
            // combines Spin about the view axis, a tilt of -18 ± 6 degrees about X and a yaw of
            // ±22 degrees about Y.
            var rot = Quaternion.AngleAxis(-Spin * Mathf.Rad2Deg, cam.transform.forward)
                      * Quaternion.AngleAxis(-18f + Mathf.Sin(t * .21f) * 6f, Vector3.right)
                      * Quaternion.AngleAxis(Mathf.Sin(t * .13f) * 22f, Vector3.up);
            var cv = Lin(Accent); var c2 = Lin(Accent2);
            float bright = Mathf.Lerp(.35f, 1f, Dim);

            // The breathing term vanishes as coh nears 1. Example: s 30, unit 1, coh 1 and Flare 0
            // give 30 * .62 * .62 ≈ 11.5.
            float coreR = s * .62f * unit * (.62f + .12f * Mathf.Sin(t * 2.2f) * (1f - coh) + .35f * Flare);
            _core.transform.position = center;
            _core.transform.localScale = Vector3.one * coreR;
            _coreMat.SetColor("_Inner", new Color(223f / 255f, 233f / 255f, 247f / 255f).linear * (.85f + 2.5f * Flare));
            _coreMat.SetColor("_Outer", new Color(150f / 255f, 180f / 255f, 220f / 255f).linear * .7f);
            _coreMat.SetColor("_Accent", cv * (.8f + Glow));
            _coreMat.SetFloat("_T", t); _coreMat.SetFloat("_Coh", coh); _coreMat.SetFloat("_Pulse", Mathf.Max(Pulse, Flare));
            _coreMat.SetFloat("_Bright", bright * (.72f + .35f * Mathf.Clamp01(Glow)));
            // This is a global shader vector, so any shader that reads _ScanKeyDir sees it, not
            // only these materials.
            Shader.SetGlobalVector("_ScanKeyDir", (cam.transform.rotation * new Vector3(-.5f, .8f, -1f)).normalized);

            for (int i = 0; i < 12; i++)
            {
                var r = _shards[i];
                // Shards at or beyond shardCount are switched off, so lower tiers use only the
                // first 7 or 9 table entries.
                bool act = i < shardCount;
                r.gameObject.SetActive(act);
                if (!act) continue;
                ShardPos(i, s, coh, t, out var p, out var a, out var d);
                // The 2D ring offset has its y flipped and gets depth from d. It is then scaled by
                // unit, rotated by rot and added to the centre.
                var wp = center + rot * (new Vector3(p.x, -p.y, (d - 1f) * s * 1.6f) * unit);
                _pts[i] = wp;
                // i * 37 % 3 cycles 0, 1, 2, giving base factors .2, .25 and .3. The depth term is
                // 1.056 for d .72 and .944 for d 1.28. Ghosts use the same formula without the
                // 1.35 factor.
                float sz = s * (.2f + .05f * (i * 37 % 3)) * (.8f + .2f * (2f - d)) * unit * 1.35f;
                // At full coherence the roll is fixed at the shard angle plus about π/2. Below
                // that it also turns with time.
                float rz = a + coh * 1.57f + (1f - coh) * t * .4f;
                // Each shard faces the camera, rolls by rz, then tilts 12 degrees about X plus a
                // wobble of up to 35 degrees that fades with coherence.
                r.transform.SetPositionAndRotation(wp, cam.transform.rotation * Quaternion.AngleAxis(-rz * Mathf.Rad2Deg, Vector3.forward)
                    * Quaternion.AngleAxis(Mathf.Sin(t * .6f + i) * 35f * (1f - coh) + 12f, Vector3.right));
                r.transform.localScale = Vector3.one * sz;
                // Shards pulled inward are dimmed to .55 and shards pushed outward to .8.
                float db = d < 1f ? .55f : (d > 1f ? .8f : 1f);
                // Both seeds depend only on the index, so they stay the same every frame; Frac
                // keeps them in [0, 1).
                float sd1 = Frac(Mathf.Sin(i * 12.9898f) * 43758.5453f);
                float sd2 = Frac(Mathf.Sin(i * 78.233f) * 43758.5453f);
                _mpb.Clear();
                _mpb.SetColor("_Base", (i % 2 == 1 ? new Color(184f / 255f, 203f / 255f, 230f / 255f).linear : new Color(223f / 255f, 233f / 255f, 247f / 255f).linear));
                _mpb.SetColor("_Accent", cv * 1.4f);
                _mpb.SetColor("_Glyph", Color.Lerp(new Color(50f / 255f, 92f / 255f, 146f / 255f), Accent, .55f).linear * (1.5f + 2.5f * coh));
                _mpb.SetColor("_CoreCol", Color.Lerp(cv, Color.white, .35f) * (1f + .9f * Mathf.Clamp01(Glow) + 1.2f * Pulse));
                // The w component holds the reciprocal of .8 * (s * unit)². The 1e-4 floor keeps a
                // zero size from dividing by zero.
                _mpb.SetVector("_CorePos", new Vector4(center.x, center.y, center.z, 1f / Mathf.Max(1e-4f, (s * unit) * (s * unit) * .8f)));
                _mpb.SetFloat("_Coh", coh); _mpb.SetFloat("_Bright", bright * (.5f + .5f * coh) * db + .25f);
                _mpb.SetFloat("_Seed1", sd1); _mpb.SetFloat("_Seed2", sd2);
                r.SetPropertyBlock(_mpb);
            }

            // gi walks all 24 ghosts: k 1 uses entries 0 to 11 and k 2 uses 12 to 23, each paired
            // with shard i.
            int gi = 0;
            for (int k = 1; k <= 2; k++)
                for (int i = 0; i < 12; i++, gi++)
                {
                    var r = _ghosts[gi];
                    // A trail level is drawn only up to maxGhost and only for active shards.
                    bool on = k <= maxGhost && i < shardCount;
                    // Trail k samples the motion k * .07 s in the past, so it lags behind its
                    // shard.
                    float ft = t - k * .07f;
                    // Example: k 1 with coh .5 gives .14 * .7 = .098, and the alpha becomes .098 *
                    // 2.2 * bright. The second trail starts at half that.
                    float fa = .14f / k * (1f - coh * .6f);
                    if (on && fa < .02f) on = false;
                    r.gameObject.SetActive(on);
                    if (!on) continue;
                    ShardPos(i, s, coh, ft, out var p, out var a, out var d);
                    var wp = center + rot * (new Vector3(p.x, -p.y, (d - 1f) * s * 1.6f) * unit);
                    float sz = s * (.2f + .05f * (i * 37 % 3)) * (.8f + .2f * (2f - d)) * unit;
                    float rz = a + coh * 1.57f + (1f - coh) * ft * .4f;
                    r.transform.SetPositionAndRotation(wp, cam.transform.rotation * Quaternion.AngleAxis(-rz * Mathf.Rad2Deg, Vector3.forward));
                    r.transform.localScale = Vector3.one * sz;
                    _mpb.Clear();
                    _mpb.SetColor("_Accent", cv * 1.6f);
                    _mpb.SetFloat("_Alpha", fa * 2.2f * bright);
                    r.SetPropertyBlock(_mpb);
                }

            // glow
            _gv.Clear(); _gc.Clear(); _gu.Clear(); _gi.Clear();
            // The glow geometry is built in world space from the camera's right and up vectors, so
            // every quad faces the camera.
            var right = cam.transform.right; var up = cam.transform.up;
            float u = s * unit;
            // The kind and w arguments go into the third and fourth UV components, where the glow
            // shader can read them.
            Sprite3(center, u * (2.1f + 1.4f * Flare), cv * (.28f + .3f * Mathf.Clamp01(Glow) + 1.5f * Flare) * bright, 0, 0, right, up);
            Sprite3(center, u * .9f, Color.Lerp(cv, Color.white, .6f) * (.18f + .45f * Pulse + 2f * Flare) * bright, 0, 0, right, up);
            // pf sweeps 0 to 1 every 2.4 s. The ring grows from .5u to 1.45u while its colour
            // fades to zero, then restarts.
            float pf = (t % 2.4f) / 2.4f;
            Sprite3(center, u * (.5f + pf * 0.95f), cv * ((1f - pf) * .9f) * bright, 1, .06f, right, up);
            // Each mote circles a slightly flattened ellipse at speed .6 + .13m with phase 2.4m,
            // plus a depth wobble. Odd motes use Accent2.
            for (int m = 0; m < motes; m++)
            {
                float tt = t * (.6f + m * .13f) + m * 2.4f;
                float rr = s * (1.05f + .18f * Mathf.Sin(t * .9f + m * 1.3f));
                var wp = center + rot * (new Vector3(Mathf.Cos(tt) * rr * .95f, -Mathf.Sin(tt) * rr, Mathf.Sin(tt * 1.3f) * s * .4f) * unit);
                float br = .45f + .3f * Mathf.Sin(t * 2f + m);
                Sprite3(wp, u * .16f, (m % 2 == 1 ? c2 : cv) * (1.6f * br) * bright, 0, 0, right, up);
            }
            // Ribbons appear only above coh .3. Their strength rises from 0 at .3 to .63 at 1.
            if (coh > .3f)
            {
                float lines = (coh - .3f) * .9f;
                for (int i = 0; i < shardCount; i++)
                {
                    if (Tier == 0 && i % 2 == 1) continue;
                    // Each shard links to the next, and the last links back to the first. At Tier
                    // 0 only links starting at even indices are drawn.
                    var wp = _pts[i]; var wn = _pts[(i + 1) % shardCount];
                    // Dividing by unit turns the distance back into S units, so the 1.7 * s cutoff
                    // does not depend on scale. Example: s 30 gives a cutoff of 51, and a distance
                    // of 25.5 halves the alpha.
                    float dist = (wp - wn).magnitude / Mathf.Max(1e-4f, unit);
                    if (dist >= s * 1.7f) continue;
                    float a = lines * (1f - dist / (s * 1.7f));
                    var mid = Vector3.Lerp(wp, wn, .5f);
                    // Pulling the Bézier control point 28% toward the centre makes each ribbon bow
                    // inward.
                    mid = Vector3.Lerp(mid, center, .28f);
                    Ribbon(wp, mid, wn, u * .05f, new Color(139f / 255f, 196f / 255f, 1f).linear * (1.4f * a) * bright, t * 6f + i, cam);
                }
            }
            // Above coh .55 a ring at .86u fades in with strength (coh - .55) * 1.28.
            if (coh > .55f)
                Sprite3(center, u * .86f, new Color(159f / 255f, 208f / 255f, 1f).linear * ((coh - .55f) * 1.6f * .8f) * bright, 1, .04f, right, up);
            _glowMesh.Clear();
            _glowMesh.SetVertices(_gv); _glowMesh.SetColors(_gc); _glowMesh.SetUVs(0, _gu); _glowMesh.SetTriangles(_gi, 0);
            // Vertices are in world space and move every frame, so very large bounds keep the mesh
            // from being culled.
            _glowMesh.bounds = new Bounds(center, Vector3.one * 10000f);
            // world-space vertices
            _glowGo.transform.position = Vector3.zero;
            // The transform is reset every frame so the world-space vertices are not offset or
            // rotated by the parent.
            _glowGo.transform.rotation = Quaternion.identity;
        }

        /// <summary>
        /// Returns a shard's 2D ring position p, its angle a and its depth factor d. At coh 1 the
        /// wobble term is 0, so with s 30 shard 0 sits at (19.44, 0). Lower coherence adds drift,
        /// sway and up to about .73 * s of extra radius.
        /// </summary>
        static void ShardPos(int i, float s, float coh, float t, out Vector2 p, out float a, out float d)
        {
            float wob = (1f - coh);
            d = SHARD_D[i];
            float base_a = SHARD_A[i];
            float ang = base_a + wob * Mathf.Sin(t * (.7f + i * .13f) + i * 2.1f) * .35f + wob * t * .12f;
            float rr = s * (.72f + wob * (.55f + .18f * Mathf.Sin(t * .9f + i))) * d;
            p = new Vector2(Mathf.Cos(ang) * rr * .9f, Mathf.Sin(ang) * rr);
            a = ang;
        }

        /// <summary>
        /// Fractional part in [0, 1); negative inputs also land in that range.
        /// </summary>
        static float Frac(float x) => x - Mathf.Floor(x);

        /// <summary>
        /// Appends one quad of four vertices and two triangles with corners at c ± (right ± up) * r
        /// and UV xy from -1 to 1. Indices start at the current vertex count, so many sprites can
        /// share the same buffers.
        /// </summary>
        void Sprite3(Vector3 c, float r, Color col, float kind, float w, Vector3 right, Vector3 up)
        {
            int b = _gv.Count;
            _gv.Add(c + (-right - up) * r); _gv.Add(c + (right - up) * r); _gv.Add(c + (right + up) * r); _gv.Add(c + (-right + up) * r);
            for (int i = 0; i < 4; i++) _gc.Add(col);
            _gu.Add(new Vector4(-1, -1, kind, w)); _gu.Add(new Vector4(1, -1, kind, w)); _gu.Add(new Vector4(1, 1, kind, w)); _gu.Add(new Vector4(-1, 1, kind, w));
            _gi.Add(b); _gi.Add(b + 1); _gi.Add(b + 2); _gi.Add(b); _gi.Add(b + 2); _gi.Add(b + 3);
        }

        /// <summary>
        /// Samples a quadratic Bézier from a through c to b at 11 points. Each point is pushed by
        /// hw to both sides along the cross of the tangent and the view direction, which yields 22
        /// vertices and 10 quads. UV x runs from -1 to 1 along the ribbon, y is -1 or 1 across it,
        /// z is 2, and w carries the phase.
        /// </summary>
        void Ribbon(Vector3 a, Vector3 c, Vector3 b, float hw, Color col, float phase, Camera cam)
        {
            int baseV = _gv.Count;
            for (int i = 0; i <= 10; i++)
            {
                float tt = i / 10f, u = 1f - tt;
                var zz = u * u * a + 2f * u * tt * c + tt * tt * b;
                var tang = 2f * u * (c - a) + 2f * tt * (b - c);
                var n = Vector3.Cross(tang, cam.transform.forward).normalized * hw;
                _gv.Add(zz - n); _gv.Add(zz + n);
                _gc.Add(col); _gc.Add(col);
                _gu.Add(new Vector4(tt * 2f - 1f, -1, 2, phase)); _gu.Add(new Vector4(tt * 2f - 1f, 1, 2, phase));
                if (i > 0)
                {
                    // bb is the first vertex of the previous pair; the two triangles join that
                    // pair to the pair just added.
                    int bb = baseV + (i - 1) * 2;
                    _gi.Add(bb); _gi.Add(bb + 1); _gi.Add(bb + 3); _gi.Add(bb); _gi.Add(bb + 3); _gi.Add(bb + 2);
                }
            }
        }

        // --- meshes ---
        static Mesh ShardMesh()
        {
            // Builds a beveled triangular shard. The outer rim lies at z 0, and two inset faces
            // scaled by .82 about the centroid sit at ±.16. Three bevel quads per side join the
            // rim to each face, for 14 triangles in total. Vertices are not shared, so normals
            // stay flat. Broad faces get white vertex colour and bevels get black.
            var pts = new Vector2[] { new Vector2(-1f, .5f), new Vector2(0f, -.9f), new Vector2(1f, .34f) };
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var cols = new List<Color>(); var tris = new List<int>();
            void Tri(Vector3 p0, Vector3 p1, Vector3 p2, bool broad, Vector2 u0, Vector2 u1, Vector2 u2)
            {
                var n = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                int b = verts.Count;
                verts.Add(p0); verts.Add(p1); verts.Add(p2);
                norms.Add(n); norms.Add(n); norms.Add(n);
                uvs.Add(u0); uvs.Add(u1); uvs.Add(u2);
                var c = broad ? Color.white : Color.black; cols.Add(c); cols.Add(c); cols.Add(c);
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
            }
            // Flips y, sets z and scales xy by k.
            System.Func<Vector2, float, float, Vector3> P = (q, z, k) => new Vector3(q.x * k, -q.y * k, z);
            Vector2 ctr = (pts[0] + pts[1] + pts[2]) / 3f;
            const float th = .16f, sc = .82f;
            for (int side = -1; side <= 1; side += 2)
            {
                var a = P(ctr + (pts[0] - ctr) * sc, side * th, 1f);
                var b = P(ctr + (pts[1] - ctr) * sc, side * th, 1f);
                var c = P(ctr + (pts[2] - ctr) * sc, side * th, 1f);
                var uA = ctr + (pts[0] - ctr) * sc; var uB = ctr + (pts[1] - ctr) * sc; var uC = ctr + (pts[2] - ctr) * sc;
                // Winding is reversed on the positive side, so Tri's cross product gives the two
                // faces opposite normals.
                if (side > 0) Tri(a, c, b, true, uA, uC, uB); else Tri(a, b, c, true, uA, uB, uC);
                for (int i = 0; i < 3; i++)
                {
                    var p = pts[i]; var q = pts[(i + 1) % 3];
                    var a0 = P(p, 0, 1); var b0 = P(q, 0, 1);
                    var a1 = P(ctr + (p - ctr) * sc, side * th, 1f); var b1 = P(ctr + (q - ctr) * sc, side * th, 1f);
                    if (side > 0) { Tri(a0, a1, b1, false, p, p, q); Tri(a0, b1, b0, false, p, q, q); }
                    else { Tri(a0, b1, a1, false, p, q, p); Tri(a0, b0, b1, false, p, q, q); }
                }
            }
            var m = new Mesh { name = "code-shard" };
            m.SetVertices(verts); m.SetNormals(norms); m.SetUVs(0, uvs); m.SetColors(cols); m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        static Mesh Icosphere(int subdiv)
        {
            // t is the golden ratio. The twelve icosahedron corners are normalized onto the unit
            // sphere.
            float t = (1f + Mathf.Sqrt(5f)) / 2f;
            var verts = new List<Vector3>
            {
                new Vector3(-1,t,0).normalized, new Vector3(1,t,0).normalized, new Vector3(-1,-t,0).normalized, new Vector3(1,-t,0).normalized,
                new Vector3(0,-1,t).normalized, new Vector3(0,1,t).normalized, new Vector3(0,-1,-t).normalized, new Vector3(0,1,-t).normalized,
                new Vector3(t,0,-1).normalized, new Vector3(t,0,1).normalized, new Vector3(-t,0,-1).normalized, new Vector3(-t,0,1).normalized
            };
            var idx = new List<int> { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8, 3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            var cache = new Dictionary<long, int>();
            // Returns the index of the normalized midpoint of an edge. The cache is keyed by the
            // unordered index pair with the smaller index in the high 32 bits, so an edge shared
            // by two triangles reuses one vertex.
            System.Func<int, int, int> mid = (a, b) =>
            {
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (cache.TryGetValue(key, out int v)) return v;
                verts.Add(((verts[a] + verts[b]) * .5f).normalized);
                v = verts.Count - 1; cache[key] = v;
                return v;
            };
            // Each pass splits every triangle into four. With subdiv 3 this goes 20, 80, 320, 1280
            // triangles and 12, 42, 162, 642 vertices.
            for (int i = 0; i < subdiv; i++)
            {
                var nt = new List<int>(idx.Count * 4);
                for (int k = 0; k < idx.Count; k += 3)
                {
                    int a = idx[k], b = idx[k + 1], c = idx[k + 2];
                    int ab = mid(a, b), bc = mid(b, c), ca = mid(c, a);
                    nt.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                idx = nt;
            }
            // Swaps the second and third index of every triangle, reversing the winding of all
            // faces.
            for (int i = 0; i < idx.Count; i += 3) { int tmp = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = tmp; }
            var m = new Mesh { name = "core-sphere" };
            // Every vertex lies on the unit sphere, so its position doubles as its normal.
            m.SetVertices(verts); m.SetNormals(verts); m.SetTriangles(idx, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Passes the root to StageRenderer.Kill, then each non-null material and mesh created in
        /// the constructor. The meshes and materials are not children of the root, so they are
        /// handled separately.
        /// </summary>
        public void Dispose()
        {
            if (_root != null) StageRenderer.Kill(_root.gameObject);
#pragma warning disable CS0618
            foreach (var o in new Object[] { _coreMat, _shardMat, _ghostMat, _glowMat, _shardMesh, _sphere, _glowMesh })
                if (o != null) StageRenderer.Kill(o);
#pragma warning restore CS0618
        }

        /// <summary>
        /// The glow child created in the constructor; Update resets its transform every frame.
        /// </summary>
        GameObject _glowGo;
    }
}
