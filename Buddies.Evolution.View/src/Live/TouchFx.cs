/*
 * Draws touch feedback for a scene: a hand light and selection ring that ease toward target
 * positions, outward-blooming pulse rings, floating heart and sparkle billboards, and up to eight
 * waypoint marks. The constructor builds every mesh, texture, material and pooled object up front,
 * all hidden and at zero opacity. The public calls only record targets or switch pool entries on
 * and stamp them with the last time passed to Update. Update then animates everything frame by
 * frame and retires expired entries back to their pools. Dispose releases the tracked assets and
 * the root object.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.View.Stage;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Habitat.Stage;

namespace Buddies.Evolution.View.Live
{
    /// TouchFx — the little glow language that answers the touch.
    ///
    /// Where your hand is: a shared hand light that spills over whatever it hovers,
    /// a soft ring that breathes under the thing you've picked out, and the hearts,
    /// sparkles and rings that answer you. Everything comes from small pools
    /// (mark rings, pulse rings and billboard sprites), all of it wiped on Dispose.
    public sealed class TouchFx : IDisposable
    {
        public static readonly Vector4 PINK = ThreeCol.Hex("#ff9fc0");
        public static readonly Vector4 GOLD = ThreeCol.Hex("#ffd23f");
        public static readonly Vector4 TEAL = ThreeCol.Hex("#53e6d0");
        public static readonly Vector4 AMBER = ThreeCol.Hex("#ffb14a");
        public static readonly Vector4 MINT = ThreeCol.Hex("#7cf0b0");
        public static readonly Vector4 SKY = ThreeCol.Hex("#9fd0ff");

        /// <summary>
        /// Starting pool sizes. Hearts, sparks and pulse rings grow past these when every entry is
        /// busy; marks stay fixed at this count.
        /// </summary>
        const int HEARTS = 18, SPARKS = 24, RINGS = 10, MARKS = 8;

        readonly Transform _root;
        /// <summary>
        /// Meshes, textures and materials that Dispose hands to ThreeToUnity.Kill; Keep adds to it
        /// and the material factory is given it too.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        Mesh _ring, _disc, _quad;
        Texture2D _heartTex, _sparkTex;

        // shared hand rings (tight + wide pool)
        GameObject _lightRing, _lightPool;
        Material _lightRingMat, _lightPoolMat;
        /// <summary>
        /// The K fields are current and wanted strength. Update eases the current value toward the
        /// wanted one and hides the light once it drops below 0.02.
        /// </summary>
        Vector3 _lightAt, _lightWant; float _lightK, _lightKWant = 0f;
        Vector4 _lightCol, _lightColWant;
        GameObject _selRing; Material _selRingMat; Vector3 _selAt, _selWant;
        float _selR = 1.25f; Vector4 _selCol = Vector4.one; float _selK, _selKWant;

        // pickups and popups
        readonly List<Bill> _hearts = new List<Bill>(HEARTS), _sparks = new List<Bill>(SPARKS);
        /// <summary>
        /// One pooled billboard sprite: On marks it as in use, P and V are position and velocity,
        /// T0 is the spawn time and Life the lifetime in seconds.
        /// </summary>
        sealed class Bill {
            public GameObject G; public Material M; public bool On;
            public Vector3 P, V; public float T0, Life, Size, Spin;
            public Vector4 Col;
        }
        readonly List<Ring> _rings = new List<Ring>(RINGS);
        sealed class Ring {
            public GameObject G; public Material M; public bool On;
            public Vector3 P; public float T0, Dur, R0, R1, Op;
            public Vector4 Col;
        }
        /// <summary>
        /// Only the first _markN beacons are shown and animated; the rest stay hidden until
        /// SetMarks raises the count.
        /// </summary>
        readonly Beacon[] _marks = new Beacon[MARKS]; int _markN;
        sealed class Beacon { public GameObject G; public Material M; public Vector3 P; public float Tour, Flash; }
        /// <summary>
        /// Last time passed to Update; spawns stamp it as T0, so effects started before any Update
        /// count their age from zero.
        /// </summary>
        float _t;

        public TouchFx(Transform parent)
        {
            _root = new GameObject("vale-hand-fx").transform;
            _root.SetParent(parent, false);
            // Both meshes have outer radius 1, so a localScale value works directly as the ring
            // radius; an inner radius of 0 gives a filled disc.
            _ring = Keep(RingMesh(0.78, 1, 48));
            _disc = Keep(RingMesh(0, 1, 40));
            _quad = Keep(Quad());
            // Render queues set the draw order of the effects: select ring and marks at 2711, hand
            // pool 2712, hand ring 2713, pulses 2714, and the textured sprites last at 2805.
            _lightPool = Go("hand-pool", _disc, _lightPoolMat = Glow("hand-pool", 2712));
            _lightRing = Go("hand-ring", _ring, _lightRingMat = Glow("hand-ring", 2713));
            _lightPool.SetActive(false); _lightRing.SetActive(false);
            _selRing = Go("select-ring", _ring, _selRingMat = Glow("select-ring", 2711));
            _selRing.SetActive(false);
            _heartTex = Keep(HeartTexture());
            _sparkTex = Keep(SparkTexture());
            for (int i = 0; i < HEARTS; i++) _hearts.Add(NewBill("heart", _heartTex, i));
            for (int i = 0; i < SPARKS; i++) _sparks.Add(NewBill("spark", _sparkTex, i));
            for (int i = 0; i < RINGS; i++) _rings.Add(NewRing(i));
            for (int i = 0; i < MARKS; i++)
            {
                var b = new Beacon();
                b.M = Glow("mark", 2711);
                b.G = Go("mark" + i, _ring, b.M); b.G.SetActive(false);
                _marks[i] = b;
            }
        }

        /// <summary>
        /// Adds an object to _owned so Dispose can release it, then returns it unchanged for inline
        /// use.
        /// </summary>
        T Keep<T>(T o) where T : UnityEngine.Object { _owned.Add(o); return o; }
        GameObject Go(string name, Mesh mesh, Material mat)
        {
            var g = new GameObject(name); g.transform.SetParent(_root, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = g.AddComponent<MeshRenderer>(); r.sharedMaterial = mat;
            // Effect meshes neither cast nor receive shadows.
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            return g;
        }
        Material Glow(string name, int queue)
        {
            var m = ValeMats.Make("ValeGlow", name, queue, ValeBlend.AddGlow, false, false, CullMode.Off, _owned);
            // New glow materials start white at zero opacity, so nothing shows until Update writes
            // real values.
            m.SetVector(ValeIds.Color, Vector4.one); m.SetFloat(ValeIds.Opacity, 0);
            return m;
        }
        Material Tex(string name, Texture2D tex)
        {
            var m = ValeMats.Make("ValeTex", name, 2805, ValeBlend.NormalGlow, false, false, CullMode.Off, _owned);
            m.SetTexture(ValeIds.MainTex, tex);
            m.SetVector(ValeIds.Color, Vector4.one); m.SetFloat(ValeIds.Opacity, 0);
            return m;
        }
        Bill NewBill(string kind, Texture2D tex, int i)
        {
            var b = new Bill(); b.M = Tex(kind, tex);
            b.G = Go(kind + i, _quad, b.M); b.G.SetActive(false);
            return b;
        }
        Ring NewRing(int i)
        {
            var r = new Ring();
            r.M = Glow("pulse", 2714);
            r.G = Go("pulse" + i, _ring, r.M); r.G.SetActive(false);
            return r;
        }

        static Mesh RingMesh(double inner, double outer, int segs)
        {
            var b = new ValeMeshBuilder("hand-ring", true);
            ValeGeo.Ring(b, inner, outer, segs, ThreeXform.Make(0, 0, 0, -Math.PI/2, 0, 0, 1, 1, 1), Color.white);
            return b.ToMesh(MeshTopology.Triangles);
        }
        static Mesh Quad()
        {
            var b = new ValeMeshBuilder("hand-quad");
            ValeGeo.PlaneQuad(b, 1, 1, ThreeXform.Identity(), Color.white, 1, 1, Vector4.zero);
            return b.ToMesh(MeshTopology.Triangles);
        }
        static Texture2D HeartTexture()
        {
            int S = 64; var px = new Color32[S*S];
            for (int y = 0; y < S; y++) for (int x = 0; x < S; x++)
            {
                // implicit heart curve
                float nx = ((x+0.5f)/64f*2-1)*1.32f, ny = ((y+0.5f)/64f*2-1)*1.32f + 0.12f;
                // The curve (x²+y²−1)³ − x²y³ is negative inside the heart. Unity puts row 0 at
                // the bottom, so the lobes face up; the 1.32 scale and 0.12 shift fit the shape to
                // the square.
                float f = Mathf.Pow(nx*nx + ny*ny - 1, 3) - nx*nx*ny*ny*ny;
                // Gives a soft edge: alpha is 0.5 on the curve, rises quickly to 1 inside and
                // falls to 0 just outside. The wider glow term adds a faint halo up to 0.55.
                float a = Mathf.Clamp01(0.5f - f*6f);
                float glow = Mathf.Clamp01(0.35f - f*0.9f)*0.55f;
                float gloss = Mathf.Clamp01(1 - ((nx+0.42f)*(nx+0.42f)+(ny-0.35f)*(ny-0.35f))*9);
                float alpha = Mathf.Max(a, glow), tint = Mathf.Clamp01(0.55f + gloss*0.45f);
                // The red term sums to 255 for any tint, so a lower tint only lowers green and
                // blue. The body therefore stays warm, and the gloss spot near the upper left
                // turns white.
                int k = y*S + x; px[k] = new Color32((byte)(255*tint + (255-255*tint)), (byte)(255*tint), (byte)(255*tint), (byte)(alpha*255));
            }
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false, true){ name = "vale-heart", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            tex.SetPixels32(px); tex.Apply(false, true); return tex;
        }
        static Texture2D SparkTexture()
        {
            int S = 64; var px = new Color32[S*S];
            for (int y = 0; y < S; y++) for (int x = 0; x < S; x++)
            {
                float nx = (x+0.5f)/64*2-1, ny = (y+0.5f)/64*2-1, ax = Mathf.Abs(nx), ay = Mathf.Abs(ny);
                // Two thin diamond bars, one along each axis, form a cross. The centre dot adds a
                // squared falloff, and the sum is clamped to 1.
                float cross = Mathf.Max(0, 1 - (ax*7 + ay)*1.05f) + Mathf.Max(0, 1 - (ay*7 + ax)*1.05f);
                float dot = Mathf.Max(0, 1 - Mathf.Sqrt(nx*nx + ny*ny)*2.6f);
                float a = Mathf.Clamp01(cross*0.9f + dot*dot);
                px[y*S + x] = new Color32(255, 255, 255, (byte)(a*255));
            }
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false, true){ name = "vale-spark", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            tex.SetPixels32(px); tex.Apply(false, true); return tex;
        }

        // ===================== API: state, set by the Live screen =====================

        public void HandLight(Vector3? at, bool blocked, float strength = 1)
        {
            if (at != null) { _lightWant = at.Value; _lightKWant = strength; _lightColWant = blocked ? AMBER : TEAL;
                // If the light has almost faded, it jumps straight to the new spot and colour
                // instead of sliding over from where it was last seen.
                if (_lightK < 0.01f) { _lightAt = at.Value; _lightCol = _lightColWant; } }
            else _lightKWant = 0;
        }
        public void SelectRing(Vector3? at, Vector4 col, float radius, float strength = 1)
        {
            // Colour and radius take effect at once; only position and strength are eased in
            // Update.
            if (at != null) { _selWant = at.Value; _selKWant = strength; _selCol = col; _selR = radius;
                if (_selK < 0.01f) _selAt = at.Value; }
            else _selKWant = 0;
        }

        public void Hearts(Vector3 at, int n)
        {
            for (int i = 0; i < n; i++)
            {
                var b = Free(_hearts, "heart", _heartTex);
                // Each heart's angle is spread by 2.1 radians per index and shifted by time. All
                // of its variation in life, size, start offset and spin comes from sines of this
                // angle.
                float th = (float)(_t*7.3 + i*2.1);
                b.On = true; b.T0 = _t; b.Life = 1.4f + 0.25f*Mathf.Sin(th*1.7f); b.Size = 0.62f + 0.14f*Mathf.Sin(th*2.3f);
                b.P = at + new Vector3(Mathf.Sin(th)*0.35f, 0.1f, Mathf.Cos(th)*0.35f);
                // Hearts rise at 1.45 and drift outward at 0.35 in the same direction as their
                // start offset.
                b.V = new Vector3(Mathf.Sin(th)*0.35f, 1.45f, Mathf.Cos(th)*0.35f);
                b.Col = PINK; b.Spin = Mathf.Sin(th*3.1f)*0.6f; b.G.SetActive(true);
            }
        }
        public void Sparkles(Vector3 at, Vector4 col, int n, float speed = 2.2f)
        {
            for (int i = 0; i < n; i++)
            {
                var b = Free(_sparks, "spark", _sparkTex);
                // The angles split the circle evenly and rotate with time. With n = 4 they sit at
                // 0°, 90°, 180° and 270° plus _t·1.3 radians. If n is zero, the loop never runs.
                float th = (float)i/n*Mathf.PI*2 + _t*1.3f, lift = 0.6f + 0.5f*Mathf.Sin(i*1.9f + _t);
                b.On = true; b.T0 = _t; b.Life = 0.75f + 0.2f*Mathf.Sin(i*2.7f); b.Size = 0.36f + 0.1f*Mathf.Sin(i*1.3f);
                b.P = at;
                b.V = new Vector3(Mathf.Cos(th)*speed, lift*speed, Mathf.Sin(th)*speed);
                b.Col = col; b.Spin = 1.5f; b.G.SetActive(true);
            }
        }
        /// A soft ring blooming outward and fading under a point.
        public void Pulse(Vector3 at, Vector4 col, float r0 = 0.6f, float r1 = 3.4f, float dur = 0.9f, float opacity = 0.75f)
        {
            // Reuses the first idle ring; if all are busy, a new one is appended, so the pool only
            // grows.
            Ring r = null; for (int i = 0; i < _rings.Count; i++) if (!_rings[i].On) { r = _rings[i]; break; }
            if (r == null) { r = NewRing(_rings.Count); _rings.Add(r); }
            // The ring is raised 0.08 above the given point.
            r.On = true; r.P = at + Vector3.up*0.08f; r.T0 = _t; r.Dur = dur; r.R0 = r0; r.R1 = r1;
            r.Col = col; r.Op = opacity; r.G.SetActive(true);
        }
        public void SetMarks(IList<Vector3> pts)
        {
            // A null list hides all marks; points past the eighth are ignored.
            _markN = Math.Min(MARKS, pts == null ? 0 : pts.Count);
            for (int i = 0; i < MARKS; i++)
            {
                var b = _marks[i];
                if (i < _markN) { b.P = pts[i] + Vector3.up*0.1f; b.Tour = 0f; b.Flash = 0f;
                    // Colour is set only here; Update changes only opacity and scale.
                    b.G.SetActive(true); b.M.SetVector(ValeIds.Color, MINT); }
                else b.G.SetActive(false);
            }
        }
        /// <summary>
        /// Keeps the larger value, so repeated calls never lower a mark's highlight. Update decays
        /// it by 1.2 per second.
        /// </summary>
        public void MarkTour(int i, float k) { if (i >= 0 && i < _markN) _marks[i].Tour = Mathf.Max(_marks[i].Tour, k); }
        public void MarkArrive(int i)
        {
            // Flash starts at 1 and decays by 0.8 per second, so it lasts 1.25 s. The pulse and
            // sparkles use the mark's raised position.
            if (i >= 0 && i < _markN) { _marks[i].Flash = 1f; Pulse(_marks[i].P, MINT, 1.2f, 5.5f, 1.4f, 0.6f);
                Sparkles(_marks[i].P + Vector3.up*1.2f, MINT, 8, 1.6f); }
        }

        /// <summary>
        /// Returns the first idle billboard without activating it; callers set On. When none is
        /// free, a new one is built and added.
        /// </summary>
        Bill Free(List<Bill> pool, string kind, Texture2D tex)
        {
            for (int i = 0; i < pool.Count; i++) if (!pool[i].On) return pool[i];
            var b = NewBill(kind, tex, pool.Count); pool.Add(b); return b;
        }

        // ===================== per-frame =====================

        public void Update(float dt, float t, Camera cam)
        {
            _t = t;
            // Exponential easing that closes a share of the gap each frame. At dt = 0.016 the
            // strength closes 16%. The Min keeps a long frame from overshooting: any dt of 0.1 or
            // more snaps straight to the target.
            _lightK += (_lightKWant - _lightK)*Mathf.Min(1, dt*10);
            _lightAt += (_lightWant - _lightAt)*Mathf.Min(1, dt*18);
            _lightCol = ThreeCol.Lerp(_lightCol, _lightColWant, Mathf.Min(1f, dt*8));
            bool show = _lightK > 0.02f; _lightRing.SetActive(show); _lightPool.SetActive(show);
            if (show)
            {
                // Breathes the ring radius by ±8%. The pool sits 0.01 below the ring and at a
                // fixed scale.
                float b = 1 + 0.08f*Mathf.Sin(t*5.2f);
                _lightRing.transform.localPosition = _lightAt + Vector3.up*0.1f; _lightRing.transform.localScale = Vector3.one*(1.25f*b);
                _lightPool.transform.localPosition = _lightAt + Vector3.up*0.09f; _lightPool.transform.localScale = Vector3.one*1.05f;
                _lightRingMat.SetVector(ValeIds.Color, _lightCol); _lightRingMat.SetFloat(ValeIds.Opacity, 0.85f*_lightK);
                _lightPoolMat.SetVector(ValeIds.Color, _lightCol); _lightPoolMat.SetFloat(ValeIds.Opacity, 0.22f*_lightK);
            }
            _selK += (_selKWant - _selK)*Mathf.Min(1, dt*6);
            _selAt += (_selWant - _selAt)*Mathf.Min(1, dt*14);
            bool showS = _selK > 0.02f; _selRing.SetActive(showS);
            if (showS)
            {
                float b = 1 + 0.05f*Mathf.Sin(t*2.4f);
                _selRing.transform.localPosition = _selAt + Vector3.up*0.07f; _selRing.transform.localScale = Vector3.one*(_selR*b);
                _selRingMat.SetVector(ValeIds.Color, _selCol); _selRingMat.SetFloat(ValeIds.Opacity, 0.55f*_selK);
            }
            // Billboards copy the camera rotation so they face it; without a camera they keep the
            // identity rotation.
            var face = cam != null ? cam.transform.rotation : Quaternion.identity;
            AnimBills(_hearts, dt, face, 0.55f);
            // A negative drag marks the pool that also gets gravity; its magnitude sets the
            // damping.
            AnimBills(_sparks, dt, face, -1.4f);
            for (int i = 0; i < _rings.Count; i++)
            {
                var r = _rings[i]; if (!r.On) continue;
                // Pulse progress runs from 0 to 1. An ease-out curve drives the radius and a
                // squared fade drives the opacity. At a = 0.5 with the defaults, the radius is
                // lerp(0.6, 3.4, 0.75) = 2.7 and the opacity is 0.75·0.25 ≈ 0.19.
                float a = (t - r.T0)/r.Dur;
                if (a >= 1) { r.On = false; r.G.SetActive(false); continue; }
                float ease = 1 - (1-a)*(1-a);
                r.G.transform.localPosition = r.P; r.G.transform.localScale = Vector3.one*Mathf.Lerp(r.R0, r.R1, ease);
                r.M.SetVector(ValeIds.Color, r.Col); r.M.SetFloat(ValeIds.Opacity, r.Op*(1 - a)*(1 - a));
            }
            for (int i = 0; i < _markN; i++)
            {
                var b = _marks[i];
                float k = Mathf.Max(0, b.Flash - dt*0.8f); b.Flash = k;
                // Opacity is an idle shimmer of 0.02 to 0.12, plus up to 0.28 from the tour
                // highlight and 0.5 from the arrival flash.
                float o = 0.07f + 0.05f*Mathf.Sin(t*1.3f + i*1.7f) + b.Tour*0.28f + k*0.5f;
                b.G.transform.localPosition = b.P;
                b.G.transform.localScale = Vector3.one*(2.6f + b.Tour*0.4f*Mathf.Sin(t*3) + k*0.8f);
                // The tour highlight decays after it is used, so a caller must keep calling
                // MarkTour to hold it up.
                b.M.SetFloat(ValeIds.Opacity, o); b.Tour = Mathf.Max(0, b.Tour - dt*1.2f);
            }
        }
        void AnimBills(List<Bill> pool, float dt, Quaternion face, float drag)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var b = pool[i]; if (!b.On) continue;
                // Age as a fraction of lifetime; a billboard reaching 1 is hidden and returned to
                // the pool.
                float a = (_t - b.T0)/b.Life;
                if (a >= 1) { b.On = false; b.G.SetActive(false); continue; }
                // Velocity shrinks by |drag|·dt each frame and stops completely if that share
                // reaches 1. Only negative drag adds the 2.2 per second² downward pull.
                b.V *= Mathf.Max(0, 1 - Mathf.Abs(drag)*dt);
                if (drag < 0) b.V += Vector3.down*2.2f*dt;
                b.P += b.V*dt;
                // Fades in over the first 15% of life and fades out linearly over the last 45%. At
                // a = 0.775, fo = 0.5.
                float fi = a < 0.15f ? a/0.15f : 1, fo = a > 0.55f ? 1 - (a-0.55f)/0.45f : 1;
                var t = b.G.transform; t.localPosition = b.P;
                // Adds a sway of up to 18° times Spin around the facing axis, on top of the
                // camera-facing rotation.
                t.rotation = face*Quaternion.AngleAxis(Mathf.Sin((_t-b.T0)*3)*18*b.Spin, Vector3.forward);
                t.localScale = Vector3.one*b.Size*(0.6f + 0.4f*fi)*(1 + 0.15f*Mathf.Sin((_t-b.T0)*9));
                b.M.SetVector(ValeIds.Color, b.Col); b.M.SetFloat(ValeIds.Opacity, 0.95f*fi*fo);
            }
        }

        public void Dispose()
        {
            // Owned assets go first, then the root, which takes every effect object parented under
            // it.
            foreach (var o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }
    }
}
