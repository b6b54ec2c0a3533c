using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Body
{
    /// <summary>global light + texture baking for the Body's shading.
    ///
    /// One lab light rig (key/rim/ambient, day or night) is pushed as
    /// shader globals, so every lit mesh shades on the same parameters
    /// and the night/raw switch re-blends all of them at once.
    ///
    /// Texture maps are CPU-baked (deterministic; no asset files to
    /// ship).
    /// </summary>
    public static class BuddyLook
    {
        /// <summary>Shaders are loaded from Resources as "View" + name
        /// and cached by name; a missing shader is logged.</summary>
        private static readonly Dictionary<string, Shader> _sh = new Dictionary<string, Shader>();
        public static Shader Shader(string name)
        {
            // A cached null is not trusted, so a shader that failed to load is retried on the next
            // call.
            if (_sh.TryGetValue(name, out var sh) && sh != null) return sh;
            sh = Resources.Load<Shader>("View" + name);
            if (sh == null) Debug.LogError($"[BODY] shader View{name} missing from Body/Resources");
            // A failed load is still cached, so the next call reloads and logs again rather than
            // staying silent.
            _sh[name] = sh;
            return sh;
        }

        /// <summary>Blend-layer setup: layer 0 is the opaque trunk
        /// (`One/Zero`, depth write on, queue 2000); any other layer is
        /// alpha-over (`SrcAlpha/OneMinusSrcAlpha`, no depth write),
        /// queued on top in layer order.</summary>
        public static void SetLayer(Material m, int layer)
        {
            if (layer == 0)
            {
                // The floats are UnityEngine.Rendering.BlendMode values the shader reads for its
                // blend state: 1 is One and 0 is Zero.
                m.SetFloat("_SrcBlend", 1f);   // One — opaque
                m.SetFloat("_DstBlend", 0f);   // Zero
                m.SetFloat("_ZWrite", 1f);
                m.renderQueue = 2000;          // opaque trunk
            }
            else
            {
                // 5 is SrcAlpha and 10 is OneMinusSrcAlpha in BlendMode, so alpha-over layers need
                // a shader alpha for coverage.
                m.SetFloat("_SrcBlend", 5f);   // SrcAlpha — over the board
                m.SetFloat("_DstBlend", 10f);  // OneMinusSrcAlpha
                m.SetFloat("_ZWrite", 0f);
                // Queue 3000 is Unity's transparent range, so layer 2 draws at 3002 after layer 1
                // at 3001. A negative layer would sort below 3000 and under the earlier
                // over-layers.
                m.renderQueue = 3000 + layer;  // over-layers: on top, in layer order
            }
        }

        /// <summary>day/night switch for the shared light rig, pushed as
        /// the globals the lit shaders read. An optional shade tuning
        /// scales key, rim and ambient per day/night.</summary>
        public static void SetLights(bool night, bool rawTarget) => SetLights(night, rawTarget, null);
        public static void SetLights(bool night, bool rawTarget, BuddyTune.Shade sh)
        {
            // The shade tuning multiplies the rig's colours and leaves the directions untouched.
            LabLights(night, out var keyDir, out var rimDir,
                      out var key, out var rim, out var amb);
            if (sh != null)
            {
                // brightness tuning, axis by axis
                key *= night ? sh.keyNight : sh.keyDay;
                rim *= night ? sh.rimNight : sh.rimDay;
                amb *= night ? sh.ambNight : sh.ambDay;
            }
            UnityEngine.Shader.SetGlobalVector("_BL_KeyDir", keyDir);
            UnityEngine.Shader.SetGlobalVector("_BL_RimDir", rimDir);
            UnityEngine.Shader.SetGlobalVector("_BL_KeyCol", key);
            UnityEngine.Shader.SetGlobalVector("_BL_RimCol", rim);
            UnityEngine.Shader.SetGlobalVector("_BL_Amb", amb);
            // The raw switch is written on every call, so SetLights also overrides an earlier
            // SetRaw.
            UnityEngine.Shader.SetGlobalFloat("_BL_Raw", rawTarget ? 1f : 0f);
        }

        /// <summary>The lab rig's global block: key/rim direction, colour
        /// and ambient. Night dims the key and rim and uses a dark blue
        /// ambient; day uses the full key+rim and a light ambient.</summary>
        public static void LabLights(bool night, out Vector3 keyDir, out Vector3 rimDir,
                                    out Vector3 key, out Vector3 rim, out Vector3 amb)
        {
            // The key colour is scaled past 1, to 2 by day and 1.1 by night, so the shader
            // receives HDR-range colour and not a clamped one.
            key = ThreeGeo.Hex(0xfff2df) * (night ? 1.1f : 2f);
            rim = ThreeGeo.Hex(0x9fc0ff) * (night ? 0.5f : 1f);
            amb = night ? ThreeGeo.Hex(0x2a3c58) * 0.55f : ThreeGeo.Hex(0xcfd8e6) * 0.9f;
            // directions are negated here; the shader negates again.
            keyDir = -new Vector3(-0.5f, -0.8f, 1f).normalized;
            rimDir = -new Vector3(0.65f, -0.25f, -1f).normalized;
        }

        /// <summary>the View UI design scale (UIKit.Scale).</summary>
        public static float UiScale => Buddies.UI.UIKit.Scale;

        /// <summary>Sets only the global raw/real switch.</summary>
        public static void SetRaw(bool rawTarget)
            => UnityEngine.Shader.SetGlobalFloat("_BL_Raw", rawTarget ? 1f : 0f);

        /// <summary>Sets the material's cull mode: Off when two-sided,
        /// otherwise Back. Null materials are ignored.</summary>
        private static readonly int IdCull = UnityEngine.Shader.PropertyToID("_Cull");
        public static void FrontSide(Material m, bool twoSided = false)
        {
            // 0 and 2 are UnityEngine.Rendering.CullMode Off and Back.
            if (m != null) m.SetFloat(IdCull, twoSided ? 0f : 2f);
        }

        /// <summary>Soft anti-aliased heart silhouette: two lobes + point, evaluated
        /// as cubic Beziers, rasterized to 64×64, blurred. Pixel row 0 = lobes.
        /// Non-readable so it stays on the GPU.</summary>
        private static Texture2D _heart;
        public static Texture2D HeartTexture()
        {
            // The texture is built once and shared; callers must not destroy it.
            if (_heart != null) return _heart;
            const int N = 64;
            var ctrl = new List<Vector2>();
            // The two cubics meet at (32,22) and (32,54), so the sampled points close one loop.
            // The first point of each curve is emitted and the end point is not, so no vertex is
            // duplicated.
            AddCubic(ctrl, new Vector2(32, 54), new Vector2(6, 34), new Vector2(10, 12), new Vector2(32, 22));
            AddCubic(ctrl, new Vector2(32, 22), new Vector2(54, 12), new Vector2(58, 34), new Vector2(32, 54));
            var fill = new float[N * N]; var line = new float[N * N];
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
            {
                // exact distance to the outline + an even-odd crossing
                // test for the inside
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float best = float.MaxValue; bool inside = false;
                // j trails i by one and starts at the last point, so the closing edge from the
                // last sample back to the first is tested too.
                for (int i = 0, j = ctrl.Count - 1; i < ctrl.Count; j = i++)
                {
                    var a = ctrl[j]; var b = ctrl[i]; var ab = b - a;
                    // The projection is clamped to the segment, and the length floor of 1e-6 stops
                    // a zero-length edge from dividing by zero.
                    best = Mathf.Min(best, (a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude)) - p).magnitude);
                    if ((a.y > p.y) != (b.y > p.y) &&
                        p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                }
                // The outline is full strength within 1.75 px of the curve and fades to zero at
                // 2.75 px.
                line[y * N + x] = Mathf.Clamp01(2.75f - best);
                // The fill is capped at 0.42 alpha. Outside pixels within half a pixel of the edge
                // get a partial value, which anti-aliases the rim.
                fill[y * N + x] = (inside ? 1f : Mathf.Clamp01(0.5f - best)) * 0.42f;
            }
            // blurred copies of the fill and the outline
            var wide = Blur(fill, 4f); var core = Blur(line, 4f);
            var px = new Color32[N * N];
            for (int i = 0; i < px.Length; i++)
            {
                // the over-chain (haze under, core over)
                float a = 0f;
                // Each step is the "over" alpha a + b(1-a). Stacking layers this way keeps the
                // result at or below 1 for inputs in [0,1], with the clamp as a guard.
                a = Over(a, wide[i]);
                a = Over(a, fill[i]);
                a = Over(a, core[i]);
                a = Over(a, line[i]);
                a = Over(a, core[i]);
                a = Over(a, line[i]);
                a = Mathf.Clamp01(a);
                px[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
            }
            // Linear, non-sRGB data with mipmaps. Apply(true, true) builds the mips and then frees
            // the CPU copy, so SetPixels cannot be called afterwards.
            _heart = new Texture2D(N, N, TextureFormat.RGBA32, true, true)
            { name = "heart-glyph", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            _heart.SetPixels32(px);
            _heart.Apply(true, true);
            return _heart;
        }
        private static float Over(float dst, float src)
        {
            return src + dst * (1f - src);
        }
        private static float[] Blur(float[] src, float sigma)
        {
            // The kernel radius is 3 sigma, so sigma 4 gives k 12 and 25 taps. N is fixed at 64
            // and must match the buffers passed in.
            int N = 64, k = Mathf.CeilToInt(sigma * 3f);
            var w = new float[2 * k + 1];
            float sum = 0;
            for (int i = -k; i <= k; i++) { w[i + k] = Mathf.Exp(-(i * i) / (2f * sigma * sigma)); sum += w[i + k]; }
            for (int i = 0; i < w.Length; i++) w[i] /= sum;
            // separable: horizontal pass, then vertical
            var tmp = new float[N * N]; var dst = new float[N * N];
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
            {
                float s = 0f;
                for (int dx = -k; dx <= k; dx++)
                {
                    int sx = x + dx;
                    // Out-of-range taps are dropped rather than renormalized, so values darken
                    // near the borders.
                    if (sx >= 0 && sx < N) s += src[y * N + sx] * w[dx + k];
                }
                tmp[y * N + x] = s;
            }
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
            {
                float s = 0f;
                for (int dy = -k; dy <= k; dy++)
                {
                    int sy = y + dy;
                    if (sy >= 0 && sy < N) s += tmp[sy * N + x] * w[dy + k];
                }
                dst[y * N + x] = s;
            }
            return dst;
        }
        private static void AddCubic(List<Vector2> pts, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            const int seg = 24;
            for (int i = 0; i < seg; i++)
            {
                float t = i / (float)seg, u = 1f - t;
                pts.Add(u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3);
            }
        }
    }
}
