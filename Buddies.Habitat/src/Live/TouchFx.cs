/*
 * Draws transient feedback effects in the scene: a hand light, a selection ring, a night halo with
 * a floor pool, heart and spark billboards, expanding pulse rings and up to eight marker rings.
 * The constructor builds every mesh, texture, material and GameObject once under a single root,
 * all hidden. The public effect methods only set targets or claim idle pool slots. Update(dt, t,
 * cam) must run every frame: it eases the continuous effects toward their targets, ages and
 * retires the bursts, and writes transforms, color and opacity. Burst requests are dropped when a
 * pool has no free slot, and Dispose releases everything created here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Habitat.Stage;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Live
{
    public sealed class TouchFx : IDisposable
    {
        /// <summary>
        /// Shared palette. HandLight uses TEAL and AMBER, Hearts uses PINK, and the marks and
        /// MarkArrive use MINT; callers pass colors to the other effects.
        /// </summary>
        static public readonly Vector4 PINK = ThreeCol.Hex("#ff9fc0"), GOLD = ThreeCol.Hex("#ffd23f"), TEAL = ThreeCol.Hex("#53e6d0"),
                                       AMBER = ThreeCol.Hex("#ffb14a"), MINT = ThreeCol.Hex("#7cf0b0"),  SKY = ThreeCol.Hex("#9fd0ff");

        /// <summary>
        /// Fixed pool sizes. Nothing grows at runtime, so hearts, sparks or pulses requested beyond
        /// these counts are silently skipped.
        /// </summary>
        const int HEARTS = 18, SPARKS = 24, RINGS = 10, MARKS = 8;

        readonly Transform _root;
        /// <summary>
        /// Every mesh and texture wrapped in Keep is recorded here, and the list is handed to
        /// ValeMats.Make for materials, so that Dispose can release them.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// _ring is an annulus with inner radius 0.78 of outer 1, _disc is a solid disc, and _quad
        /// is a unit quad. Each is shared by many objects.
        /// </summary>
        Mesh _ring, _disc, _quad;
        GameObject _lightRing, _lightPool;
        Material _lightRingMat, _lightPoolMat;

        GameObject _selRing;
        Material _selRingMat;
        /// <summary>
        /// Current and target position. Only position and strength ease; color and radius take the
        /// latest call's values immediately.
        /// </summary>
        Vector3 _selAt, _selWant;
        float _selK, _selKWant, _selR = 1.25f;
        Vector4 _selCol = Vector4.one;

        Vector3 _lightAt, _lightWant;
        float _lightK, _lightKWant;
        /// <summary>
        /// The hand light also eases its color, so switching between blocked and free fades between
        /// amber and teal.
        /// </summary>
        Vector4 _lightCol, _lightColWant;

        GameObject _ngHalo, _ngPool;
        Material _ngHaloMat, _ngPoolMat;
        Vector3 _ngAt, _ngWant;
        /// <summary>
        /// _ngH is the glow height, never below 0.8 after NightGlow, and it sizes both halo and
        /// pool. _ngA scales their opacity.
        /// </summary>
        float _ngK, _ngKWant, _ngH = 2.4f, _ngA;
        Vector4 _ngCol = Vector4.one;

        /// <summary>
        /// Billboard particle. On marks a claimed slot. T0 is the spawn time on the _t clock, Life
        /// is its duration in seconds, and Spin scales the wobble angle.
        /// </summary>
        sealed class Bill { public GameObject G; public Material M; public bool On; public Vector3 P, V; public float T0, Life, Size, Spin; public Vector4 Col; }
        /// <summary>
        /// Pulse ring that grows from R0 to R1 over Dur seconds while fading from opacity Op.
        /// </summary>
        sealed class Ring { public GameObject G; public Material M; public bool On; public Vector3 P; public float T0, Dur, R0, R1, Op; public Vector4 Col; }
        /// <summary>
        /// Marker ring. Tour and Flash are highlight levels that Update decays toward 0.
        /// </summary>
        sealed class Beacon { public GameObject G; public Material M; public Vector3 P; public float Tour, Flash; }

        readonly Bill[] _hearts = new Bill[HEARTS], _sparks = new Bill[SPARKS];
        readonly Ring[] _rings = new Ring[RINGS];
        readonly Beacon[] _marks = new Beacon[MARKS];
        /// <summary>
        /// Count of marks currently shown, from 0 to MARKS. MarkTour and MarkArrive ignore indexes
        /// at or beyond it.
        /// </summary>
        int _markN;
        /// <summary>
        /// Last t passed to Update. Bursts stamp their T0 with it, so bursts spawned before the
        /// first Update start at time 0.
        /// </summary>
        float _t;

        public TouchFx(Transform parent)
        {
            // The root is attached without keeping its world pose. All effect positions are then
            // written as local positions under it.
            _root = new GameObject("vale-hand-fx").transform; _root.SetParent(parent, false);
            _ring = Keep(RingMesh(0.78, 1, 48));
            _disc = Keep(RingMesh(0, 1, 40));
            _quad = Keep(Quad());
            // Queue values give a fixed layering: select ring and marks 2711, pool 2712, hand ring
            // 2713, pulses 2714, textured billboards 2805.
            _lightPool = Go("hand-pool", _disc, _lightPoolMat = Glow("hand-pool", 2712));
            _lightRing = Go("hand-ring", _ring, _lightRingMat = Glow("hand-ring", 2713));
            // Effects start hidden. Update shows them once their eased strength passes its
            // threshold.
            _lightPool.SetActive(false); _lightRing.SetActive(false);

            _selRing = Go("select-ring", _ring, _selRingMat = Glow("select-ring", 2711));
            _selRing.SetActive(false);
            // Night illumination. Two soft-glow planes: a standing halo and a flat floor pool.
            // Both ride a single round soft texture.
            Texture2D softTex = Keep(SoftTexture());
            _ngHalo = Go("night-halo", _quad, _ngHaloMat = Tex("night-halo", softTex)); _ngHalo.SetActive(false);
            _ngPool = Go("night-pool", _quad, _ngPoolMat = Tex("night-pool", softTex)); _ngPool.SetActive(false);

            Texture2D heartTex = Keep(HeartTexture()), sparkTex = Keep(SparkTexture());
            // Each billboard gets its own material so its color and opacity can change
            // independently, while the texture and quad stay shared.
            for (int i = 0; i < HEARTS; i++) { _hearts[i] = new Bill { M = Tex("heart", heartTex) }; _hearts[i].G = Go("heart" + i, _quad, _hearts[i].M); _hearts[i].G.SetActive(false); }
            for (int i = 0; i < SPARKS; i++) { _sparks[i] = new Bill { M = Tex("spark", sparkTex) }; _sparks[i].G = Go("spark" + i, _quad, _sparks[i].M); _sparks[i].G.SetActive(false); }
            for (int i = 0; i < RINGS; i++) { _rings[i] = new Ring { M = Glow("pulse", 2714) }; _rings[i].G = Go("pulse" + i, _ring, _rings[i].M); _rings[i].G.SetActive(false); }
            for (int i = 0; i < MARKS; i++) { _marks[i] = new Beacon { M = Glow("mark", 2711) }; _marks[i].G = Go("mark" + i, _ring, _marks[i].M); _marks[i].G.SetActive(false); }
        }

        /// <summary>
        /// Records an object for Dispose and returns it unchanged, so creation and registration
        /// happen in one expression.
        /// </summary>
        T Keep<T>(T o) where T : UnityEngine.Object { _owned.Add(o); return o; }

        /// <summary>
        /// Creates a child of the root with the given mesh and material, with shadow casting and
        /// receiving turned off.
        /// </summary>
        GameObject Go(string name, Mesh mesh, Material mat)
        {
            var g = new GameObject(name); g.transform.SetParent(_root, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = g.AddComponent<MeshRenderer>(); r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            return g;
        }

        Material Glow(string name, int queue)
        {
            // New glow materials start white at opacity 0, so nothing shows before Update writes
            // real values.
            var m = ValeMats.Make("ValeGlow", name, queue, ValeBlend.AddGlow, false, false, UnityEngine.Rendering.CullMode.Off, _owned);
            m.SetVector(ValeIds.Color, Vector4.one); m.SetFloat(ValeIds.Opacity, 0); return m;
        }
        Material Tex(string name, Texture2D tex)
        {
            var m = ValeMats.Make("ValeTex", name, 2805, ValeBlend.NormalGlow, false, false, UnityEngine.Rendering.CullMode.Off, _owned);
            m.SetTexture(ValeIds.MainTex, tex); m.SetVector(ValeIds.Color, Vector4.one); m.SetFloat(ValeIds.Opacity, 0); return m;
        }

        /// <summary>
        /// The ring is built with a quarter-turn transform, so the ring-based effects need no
        /// runtime rotation. The quad-based night pool, by contrast, is rotated in Update.
        /// </summary>
        static Mesh RingMesh(double inner, double outer, int segs)
        {
            var b = new ValeMeshBuilder("hand-ring", normals: true, uvSets: 1);
            ValeGeo.Ring(b, inner, outer, segs, ThreeXform.Make(0, 0, 0, -Math.PI / 2, 0, 0, 1, 1, 1), Color.white);
            return b.ToMesh();
        }
        /// <summary>
        /// Unit quad with identity transform. Billboards get their facing from the rotation set in
        /// AnimBills.
        /// </summary>
        static Mesh Quad()
        {
            var b = new ValeMeshBuilder("hand-quad", normals: true, uvSets: 1);
            ValeGeo.PlaneQuad(b, 1, 1, ThreeXform.Identity(), Color.white, 1, 1, Vector4.zero);
            return b.ToMesh();
        }
        static Texture2D HeartTexture()
        {
            const int n = 64; var px = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // Pixel centres are mapped to about ±1.32, with y shifted by 0.12 to centre the
                // shape. f is the classic heart curve (x²+y²−1)³ − x²y³, which is negative inside.
                float px_ = ((x + 0.5f) / n * 2 - 1) * 1.32f, py_ = ((y + 0.5f) / n * 2 - 1) * 1.32f + 0.12f;
                float f = Mathf.Pow(px_ * px_ + py_ * py_ - 1, 3) - px_ * px_ * py_ * py_ * py_;
                // Alpha is 0.5 exactly on the curve and reaches 1 where f ≤ −1/12, which gives a
                // soft edge. The rim term adds a faint wider halo, at most 0.19 alpha.
                float body = Mathf.Clamp01(0.5f - f * 6);
                float rim = Mathf.Clamp01(0.35f - f * 0.9f) * 0.55f;
                // A gloss blob is centred at (−0.42, 0.35) with radius 1/3. whi therefore runs
                // from 0.55 to 1.
                float gloss = Mathf.Clamp01(1 - ((px_ + 0.42f) * (px_ + 0.42f) + (py_ - 0.35f) * (py_ - 0.35f)) * 9);
                float a = Mathf.Max(body, rim), whi = Mathf.Clamp01(0.55f + gloss * 0.45f);
                // The red channel always works out to 255, while green and blue follow whi. With
                // no gloss, whi = 0.55 gives (255, 140, 140), a pink; the highlight goes to white.
                px[y * n + x] = new Color32((byte)(255 * whi + (255 - 255 * whi)), (byte)(255 * whi), (byte)(255 * whi), (byte)(a * 255));
            }
            // 64×64 linear texture with no mipmaps. Apply(false, true) uploads it and marks it no
            // longer readable.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
            tex.name = "vale-heart"; tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px); tex.Apply(false, true);
            return tex;
        }
        static Texture2D SoftTexture()
        {
            const int n = 64; var px = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float dx = (x + 0.5f) / n * 2 - 1, dy = (y + 0.5f) / n * 2 - 1;
                // Radial falloff passed through smoothstep d²(3−2d). Halfway out, d = 0.5 stays
                // 0.5; three-quarters out, d = 0.25 becomes about 0.16.
                float d = Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy));
                d = d * d * (3 - 2 * d);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(d * 255));
            }
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
            tex.name = "vale-soft"; tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px); tex.Apply(false, true);
            return tex;
        }
        static Texture2D SparkTexture()
        {
            const int n = 64; var px = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float dx = (x + 0.5f) / n * 2 - 1, dy = (y + 0.5f) / n * 2 - 1;
                float ax = Mathf.Abs(dx), ay = Mathf.Abs(dy);
                // Two thin bars form a plus sign. Each term is nonzero only within about 0.14 of
                // its axis and fades along the bar's length.
                float cross = Mathf.Max(0, 1 - (ax * 7 + ay) * 1.05f) + Mathf.Max(0, 1 - (ay * 7 + ax) * 1.05f);
                float core = Mathf.Max(0, 1 - Mathf.Sqrt(dx * dx + dy * dy) * 2.6f);
                // The centre sums to 1.8 + 1 and is clamped to 1. The core alone ends at radius
                // 1/2.6, about 0.38.
                float a = Mathf.Clamp01(cross * 0.9f + core * core);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
            tex.name = "vale-spark"; tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px); tex.Apply(false, true);
            return tex;
        }

        // ---- hand presence ----
        public void HandLight(Vector3? at, bool blocked, float strength = 1f)
        {
            // A null position fades the light out while it stays where it was. If the light is
            // nearly invisible (_lightK < 0.01), position and color snap, so it appears at the new
            // spot instead of sliding in from the old one.
            if (at.HasValue) { _lightWant = at.Value; _lightKWant = strength; _lightColWant = blocked ? AMBER : TEAL; if (_lightK < 0.01f) { _lightAt = at.Value; _lightCol = _lightColWant; } }
            else _lightKWant = 0;
        }

        // The loudest "your hand is here" mark, reused as the selection / target / hover glow.
        // A wide flat floor ring; lerps smoothly between targets so a target shift reads as a
        // glance, not a pop.
        public void SelectRing(Vector3? at, Vector4 col, float radius, float strength = 1f)
        {
            // The same snap rule applies when hidden. Color and radius always apply at once.
            if (at.HasValue) { _selWant = at.Value; _selKWant = strength; _selCol = col; _selR = radius; if (_selK < 0.01f) _selAt = at.Value; }
            else _selKWant = 0;
        }

        /// <summary>Standing night illumination — a soft standing halo + a floor pool. Lerps to
        /// targets so a target shift reads as a glance, not a pop. Strength closes onto 1 when a
        /// node arrives at night.</summary>
        public void NightGlow(Vector3? at, Vector4 col, float h, float a)
        {
            // Target strength is always 1, so the caller cannot dim it through this call; the a
            // argument controls brightness instead.
            if (at.HasValue) { _ngWant = at.Value; _ngKWant = 1; _ngCol = col; _ngH = Mathf.Max(0.8f, h); _ngA = a; if (_ngK < 0.01f) _ngAt = at.Value; }
            else _ngKWant = 0;
        }

        // ---- burst animations ----
        public void Hearts(Vector3 at, int n)
        {
            // Spawns up to n hearts and stops early when the pool is full. Seeds come only from _t
            // and k, so two calls in the same frame produce identical hearts.
            for (int k = 0; k < n; k++)
            {
                var b = Free(_hearts); if (b == null) return;
                float seed = (float)(_t * 7.3 + k * 2.1);
                b.On = true; b.T0 = _t; b.Life = 1.4f + 0.25f * Mathf.Sin(seed * 1.7f); b.Size = 0.62f + 0.14f * Mathf.Sin(seed * 2.3f);
                // Hearts start on a 0.35 circle around at, 0.1 up, and drift outward at 0.35 while
                // rising at 1.45. Life runs 1.15–1.65 s and size 0.48–0.76.
                b.P = at + new Vector3(Mathf.Sin(seed) * 0.35f, 0.1f, Mathf.Cos(seed) * 0.35f);
                b.V = new Vector3(Mathf.Sin(seed) * 0.35f, 1.45f, Mathf.Cos(seed) * 0.35f);
                b.Col = PINK; b.Spin = Mathf.Sin(seed * 3.1f) * 0.6f; b.G.SetActive(true);
            }
        }
        public void Sparkles(Vector3 at, Vector4 col, int n, float speed = 2.2f)
        {
            for (int k = 0; k < n; k++)
            {
                var b = Free(_sparks); if (b == null) return;
                // Directions are spaced evenly around the circle, for example 45° apart when n =
                // 8, with the whole set rotated over time. The vertical factor th ranges from 0.1
                // to 1.1 of speed. n ≤ 0 spawns nothing.
                float phi = (float)k / n * Mathf.PI * 2 + _t * 1.3f, th = 0.6f + 0.5f * Mathf.Sin(k * 1.9f + _t);
                b.On = true; b.T0 = _t; b.Life = 0.75f + 0.2f * Mathf.Sin(k * 2.7f); b.Size = 0.36f + 0.1f * Mathf.Sin(k * 1.3f);
                b.P = at; b.V = new Vector3(Mathf.Cos(phi) * speed, th * speed, Mathf.Sin(phi) * speed);
                b.Col = col; b.Spin = 1.5f; b.G.SetActive(true);
            }
        }
        public void Pulse(Vector3 at, Vector4 col, float r0 = 0.6f, float r1 = 3.4f, float dur = 0.9f, float opacity = 0.75f)
        {
            // Takes the first idle ring. If all ten are busy the pulse is dropped.
            Ring r = null;
            foreach (var c in _rings) if (!c.On) { r = c; break; }
            if (r == null) return;
            r.On = true; r.P = at + Vector3.up * 0.08f; r.T0 = _t; r.Dur = dur; r.R0 = r0; r.R1 = r1; r.Col = col; r.Op = opacity; r.G.SetActive(true);
        }

        public void SetMarks(IList<Vector3> pts)
        {
            // A null or empty list hides every mark. Lists longer than MARKS keep only their first
            // eight points.
            _markN = Math.Min(MARKS, pts != null ? pts.Count : 0);
            for (int i = 0; i < MARKS; i++)
            {
                var m = _marks[i];
                // Showing a mark resets its highlights and sets its color to MINT, lifted 0.1
                // above the point.
                if (i < _markN) { m.P = pts[i] + Vector3.up * 0.1f; m.Tour = 0; m.Flash = 0; m.G.SetActive(true); m.M.SetVector(ValeIds.Color, MINT); }
                else m.G.SetActive(false);
            }
        }
        /// <summary>
        /// Keeps the largest level requested this frame. Update then decays it at 1.2 per second,
        /// so holding a highlight needs repeated calls.
        /// </summary>
        public void MarkTour(int i, float k) { if (i >= 0 && i < _markN) _marks[i].Tour = Mathf.Max(_marks[i].Tour, k); }
        public void MarkArrive(int i)
        {
            if (i < 0 || i >= _markN) return;
            // Flash 1 decays at 0.8 per second, lasting 1.25 s. The extra pulse and sparkles can
            // be dropped if their pools are full.
            _marks[i].Flash = 1f; Pulse(_marks[i].P, MINT, 1.2f, 5.5f, 1.4f, 0.6f); Sparkles(_marks[i].P + Vector3.up * 1.2f, MINT, 8, 1.6f);
        }

        /// <summary>
        /// Linear scan for the first unclaimed slot, returning null when every slot is On.
        /// </summary>
        static Bill Free(Bill[] pool) { foreach (var c in pool) if (!c.On) return c; return null; }

        /// <summary>
        /// t is absolute time in seconds and dt is the frame step. Each ease factor is capped at 1,
        /// so a long frame lands exactly on the target instead of overshooting. At dt = 0.016, the
        /// hand light strength closes 16% of its gap per frame.
        /// </summary>
        public void Update(float dt, float t, Camera cam)
        {
            _t = t;
            // hand light
            _lightK += (_lightKWant - _lightK) * Mathf.Min(1, dt * 10); _lightAt += (_lightWant - _lightAt) * Mathf.Min(1, dt * 18);
            _lightCol = ThreeCol.Lerp(_lightCol, _lightColWant, Mathf.Min(1, dt * 8));
            // The show threshold (0.02) sits above the snap threshold (0.01), so a fading light
            // snaps to a new target only once it is already hidden.
            bool hl = _lightK > 0.02f;
            _lightRing.SetActive(hl); _lightPool.SetActive(hl);
            if (hl)
            {
                // The ring radius breathes ±8% at about 0.83 Hz, for example 1.25 ± 0.1.
                float rr = 1 + 0.08f * Mathf.Sin(t * 5.2f);
                // Small, different heights (0.1, 0.09, 0.07, 0.08, 0.06) keep the stacked floor
                // effects from overlapping each other and the ground.
                _lightRing.transform.localPosition = _lightAt + Vector3.up * 0.1f; _lightRing.transform.localScale = Vector3.one * (1.25f * rr);
                _lightPool.transform.localPosition = _lightAt + Vector3.up * 0.09f; _lightPool.transform.localScale = Vector3.one * 1.05f;
                _lightRingMat.SetVector(ValeIds.Color, _lightCol); _lightRingMat.SetFloat(ValeIds.Opacity, 0.85f * _lightK);
                _lightPoolMat.SetVector(ValeIds.Color, _lightCol); _lightPoolMat.SetFloat(ValeIds.Opacity, 0.22f * _lightK);
            }

            // selection / target ring — same lerp as the hand light, but wide.
            _selK += (_selKWant - _selK) * Mathf.Min(1, dt * 6); _selAt += (_selWant - _selAt) * Mathf.Min(1, dt * 14);
            bool sl = _selK > 0.02f;
            _selRing.SetActive(sl);
            if (sl)
            {
                float rr = 1 + 0.05f * Mathf.Sin(t * 2.4f);
                _selRing.transform.localPosition = _selAt + Vector3.up * 0.07f;
                _selRing.transform.localScale = Vector3.one * (_selR * rr);
                _selRingMat.SetVector(ValeIds.Color, _selCol); _selRingMat.SetFloat(ValeIds.Opacity, 0.55f * _selK);
            }

            // Night illumination. The halo takes the camera's rotation so it faces the eye from
            // any angle. Floor pool lies flat under the node. Both fade on _ngK.
            Quaternion bbRot = cam != null ? cam.transform.rotation : Quaternion.identity;
            // Night strength eases at only 2.5 per second, so it fades in and out more slowly than
            // the hand and selection rings.
            _ngK += (_ngKWant - _ngK) * Mathf.Min(1, dt * 2.5f); _ngAt += (_ngWant - _ngAt) * Mathf.Min(1, dt * 14);
            // Without a camera the halo cannot face the viewer, so both night planes stay hidden.
            bool nl = _ngK > 0.01f && cam != null;
            _ngHalo.SetActive(nl); _ngPool.SetActive(nl);
            if (nl)
            {
                float breathe = 1 + 0.04f * Mathf.Sin(t * 1.6f);
                Vector3 center = _ngAt + Vector3.up * (_ngH * 0.5f);
                // Horizontal direction from the camera to the glow centre. It is normalised unless
                // the camera is almost directly above.
                Vector3 toCam = center - cam.transform.position; toCam.y = 0;
                if (toCam.sqrMagnitude > 1e-4f) toCam.Normalize();
                _ngHalo.transform.localPosition = center + toCam * (_ngH * 0.35f);   // set back, away from the camera
                // The halo copies the camera's world rotation, so the quad lies parallel to the
                // view plane.
                _ngHalo.transform.rotation = bbRot;
                // For example, h = 2.4 gives a halo about 3.72 wide, breathing ±4%.
                _ngHalo.transform.localScale = Vector3.one * (_ngH * 1.55f * breathe);
                _ngHaloMat.SetVector(ValeIds.Color, _ngCol); _ngHaloMat.SetFloat(ValeIds.Opacity, _ngA * _ngK);

                _ngPool.transform.localPosition = _ngAt + Vector3.up * 0.06f;
                // The quad is turned onto the floor, where the ring meshes already lie by
                // construction.
                _ngPool.transform.rotation = Quaternion.Euler(90, 0, 0);
                _ngPool.transform.localScale = Vector3.one * (_ngH * 1.3f);
                _ngPoolMat.SetVector(ValeIds.Color, _ngCol); _ngPoolMat.SetFloat(ValeIds.Opacity, _ngA * 0.8f * _ngK);
            }

            // The drag sign selects the behaviour. Hearts (0.55) only slow down, while sparks
            // (−1.4) slow down more and also fall under gravity.
            AnimBills(_hearts, dt, bbRot, 0.55f);
            AnimBills(_sparks, dt, bbRot, -1.4f);
            foreach (var r in _rings) if (r.On)
            {
                // k is normalised age. At k ≥ 1 the ring is hidden and its slot freed. With
                // ease-out e = 1−(1−k)², at k = 0.5 the radius is 75% of the way to R1 and opacity
                // is 0.25·Op.
                float k = (t - r.T0) / r.Dur;
                if (k >= 1) { r.On = false; r.G.SetActive(false); continue; }
                float e = 1 - (1 - k) * (1 - k);
                r.G.transform.localPosition = r.P; r.G.transform.localScale = Vector3.one * Mathf.Lerp(r.R0, r.R1, e);
                r.M.SetVector(ValeIds.Color, r.Col); r.M.SetFloat(ValeIds.Opacity, r.Op * (1 - k) * (1 - k));
            }
            for (int i = 0; i < _markN; i++)
            {
                var m = _marks[i];
                m.Flash = Mathf.Max(0, m.Flash - dt * 0.8f);
                // Base opacity breathes between 0.02 and 0.12 with a per-mark phase. Tour adds up
                // to 0.28 and Flash up to 0.5.
                float op = 0.07f + 0.05f * Mathf.Sin(t * 1.3f + i * 1.7f) + m.Tour * 0.28f + m.Flash * 0.5f;
                m.G.transform.localPosition = m.P; m.G.transform.localScale = Vector3.one * (2.6f + m.Tour * 0.4f * Mathf.Sin(t * 3) + m.Flash * 0.8f);
                m.M.SetFloat(ValeIds.Opacity, op);
                // Tour decays after it has been drawn, so a level set before this frame still
                // shows at full strength once.
                m.Tour = Mathf.Max(0, m.Tour - dt * 1.2f);
            }
        }

        void AnimBills(Bill[] pool, float dt, Quaternion face, float drag)
        {
            foreach (var b in pool)
            {
                if (!b.On) continue;
                float k = (_t - b.T0) / b.Life;
                if (k >= 1) { b.On = false; b.G.SetActive(false); continue; }
                // Speed is damped by 1−|drag|·dt per frame, never below 0, and sparks also gain
                // 2.2 units/s² of downward speed.
                b.V *= Mathf.Max(0f, 1 - Mathf.Abs(drag) * dt);
                if (drag < 0) b.V += Vector3.down * 2.2f * dt;   // sparks fall
                b.P += b.V * dt;
                // grow0 ramps from 0 to 1 over the first 15% of life, and fade falls from 1 to 0
                // over the last 45%. At k = 0.775, fade is 0.5.
                float grow0 = k < 0.15f ? k / 0.15f : 1, fade = k > 0.55f ? 1 - (k - 0.55f) / 0.45f : 1;
                var tr = b.G.transform;
                tr.localPosition = b.P;
                // face the camera, with a wobble scaled by spin
                tr.rotation = face * Quaternion.AngleAxis(Mathf.Sin((_t - b.T0) * 3f) * 18f * b.Spin, Vector3.forward);
                // Size grows from 60% to 100% with a ±15% shimmer.
                tr.localScale = Vector3.one * b.Size * (0.6f + 0.4f * grow0) * (1 + 0.15f * Mathf.Sin((_t - b.T0) * 9));
                b.M.SetVector(ValeIds.Color, b.Col); b.M.SetFloat(ValeIds.Opacity, 0.95f * grow0 * fade);
            }
        }

        /// <summary>
        /// Releases every recorded asset, then the root object under which all effect objects were
        /// created.
        /// </summary>
        public void Dispose()
        {
            foreach (var o in _owned) ThreeToUnity.Kill(o); _owned.Clear();
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }
    }
}
