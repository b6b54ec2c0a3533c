/*
 * Builds a seeded cloud of motes around a buddy figure and keeps its material in step with a live
 * config. Attach checks the config, the figure and the shader, and only then runs the constructor.
 * The constructor measures the figure's resting bounds from its rig and builds one quad per mote
 * from a hash of the figure key and bucket. It then sets the material's blend state, parents the
 * renderer under the figure root and calls Apply. Tick re-runs Apply whenever the shared config
 * object has changed and passes the time in. Release destroys the object, mesh and material once.
 */
using System;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Body.Kit;

namespace Buddies.Body
{
    /// <summary>a seeded field of drifting motes around the buddy's
    /// figure. Each materiality bucket runs its own motion and look
    /// tuning; the colour is taken from the figure's own palette.
    /// </summary>
    public sealed class BuddyMotes : IDisposable
    {
        /// <summary>
        /// Used as the name of both the GameObject and the mesh; IsMotes recognises a motes
        /// renderer only by this name.
        /// </summary>
        public const string NAME = "buddy-motes";
        public const int QUEUE = 3040;
        /// <summary>
        /// Bounds on the configured count: a count of 100 becomes 40, and 0 becomes 4.
        /// </summary>
        public const int MIN_COUNT = 4;
        public const int MAX_COUNT = 40;
        /// <summary>
        /// Bucket names the constructor accepts; any other name becomes "metallic", which StyleOf
        /// serves from its default case.
        /// </summary>
        public static readonly string[] BUCKETS = { "plasma", "crystalline", "organic", "ceramic", "metallic" };

        /// <summary>
        /// Set once in the constructor; Tick never compares cfg.count, so a later count change does
        /// not rebuild the mesh.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>which bucket's behaviour this field runs (fallback:
        /// metallic).</summary>
        public readonly string Bucket;

        /// <summary>which target the field belongs to (fixed at Attach).</summary>
        public readonly MotesTarget Target;
        private readonly BuddyFigure _fig;
        /// <summary>
        /// Shared config object that is read again on every Tick, so edits made in place to it take
        /// effect.
        /// </summary>
        private readonly BuddyFx.Motes _cfg;
        private readonly Style _st;

        private const int Q = QUEUE;
        private GameObject _go;
        private MeshRenderer _mr;
        private Mesh _mesh;
        private Material _mat;
        /// <summary>
        /// These three are measured once from the rest pose and never updated, so later pose
        /// changes do not move the cloud.
        /// </summary>
        private Vector3 _c0;     // rest centre
        private Vector3 _e0;     // rest half extents
        private float _floor;

        // -- per-bucket behaviour table -------------------------------------
        private struct Style
        {
            public float life;       // lifespan at rate 1
            public float rise;       // rise/sec at rate 1
            public float drift;      // peak drift
            public float driftHz;
            public float size;       // base half-size
            public float stretch;    // axis stretch
            public float star;       // star mark amount
            public float flicker;
            public float fadeIn;
            public float fadeOut;
            public float twinkle;
            /// <summary>
            /// Scaled by max(0, cfg.bright) before it reaches the material.
            /// </summary>
            public float alpha;
            public float shell;
            public float yBias;      // rise offset
            public float hot;
            public float duty;       // pulse on-time
            /// <summary>
            /// Multiplies all three rest half extents; yK then scales only the vertical one.
            /// </summary>
            public float spreadK;    // extent multiplier
            public float yK;         // vertical extent factor
            /// <summary>
            /// Colour applies desat first and then whiten.
            /// </summary>
            public float whiten;     // lift toward white
            public float desat;      // pull toward luma
            /// <summary>
            /// Only the ceramic style sets this.
            /// </summary>
            public bool normal;      // plain alpha blending instead of additive
        }

        /// <summary>
        /// The NaN and -1 starting values differ from any real config value, so the first
        /// comparison in Tick would always see a change. A NaN cfg.size never equals itself, so it
        /// makes Tick re-apply on every call.
        /// </summary>
        private float _size = float.NaN, _rise, _drift,
                      _life, _bright, _spread;
        private int _colour = -1;

        private static Style StyleOf(string bucket)
        {
            switch (bucket)
            {
                case "plasma":      return new Style { life = 1.50f, rise = 0.60f, drift = 0.035f, driftHz = 0.9f,  size = 0.028f, stretch = 1.4f, star = 0.0f,
                                                       flicker = 0f, fadeIn = 0.15f, fadeOut = 0.50f, twinkle = 0f, alpha = 0.90f, shell = 0.35f,
                                                       yBias = 0.12f, hot = 0.55f, duty = 0.62f, spreadK = 1.00f, yK = 0.60f, whiten = 0.15f, desat = 0f };
                case "crystalline": return new Style { life = 2.60f, rise = 0.06f, drift = 0.010f, driftHz = 0.3f,  size = 0.045f, stretch = 0f,   star = 1.0f,
                                                       flicker = 0f, fadeIn = 0.30f, fadeOut = 0.30f, twinkle = 1.0f, alpha = 1.00f, shell = 0.8f,
                                                       yBias = 0f,   hot = 0.60f, duty = 0.62f, spreadK = 1.05f, yK = 1.00f, whiten = 0.35f, desat = 0f };
                case "organic":     return new Style { life = 4.50f, rise = 0.32f, drift = 0.090f, driftHz = 0.22f, size = 0.024f, stretch = 0f,   star = 0.0f,
                                                       flicker = 0f, fadeIn = 0.25f, fadeOut = 0.35f, twinkle = 0f, alpha = 0.70f, shell = 0.10f,
                                                       yBias = 0.05f, hot = 0.25f, duty = 0.62f, spreadK = 1.25f, yK = 0.90f, whiten = 0.10f, desat = 0f };
                // Ceramic is the only style with a negative rise and yBias, and the only one that
                // desaturates.
                case "ceramic":     return new Style { life = 5.50f, rise = -0.40f, drift = 0.050f, driftHz = 0.15f, size = 0.014f, stretch = 0f,   star = 0.0f,
                                                       flicker = 0f, fadeIn = 0.20f, fadeOut = 0.30f, twinkle = 0f, alpha = 0.45f, shell = 0f,
                                                       yBias = -0.25f, hot = 0.00f, duty = 0.62f, spreadK = 1.20f, yK = 0.70f, whiten = 0.20f, desat = 0.5f, normal = true };
                // Serves "metallic" and every unmatched name; it has the shortest life and the
                // only duty below 0.62.
                default:            return new Style { life = 1.10f, rise = 0.03f, drift = 0.012f, driftHz = 2.5f,  size = 0.016f, stretch = 0.6f, star = 0.6f,
                                                       flicker = 1f, fadeIn = 0.05f, fadeOut = 0.25f, twinkle = 0f, alpha = 1.00f, shell = 1f,
                                                       yBias = 0f,   hot = 0.80f, duty = 0.55f, spreadK = 0.92f, yK = 0.95f, whiten = 0.50f, desat = 0f };
            }
        }

        public float Fade
        {
            get => _fade;
            // Pushes to the material only on a change; after Release the value is still stored but
            // reaches no material.
            set { if (value != _fade) { _fade = value; if (_mat != null) _mat.SetFloat(IdFade, value); } }
        }
        private float _fade = 1f;

        /// <summary>null unless the config is on, the figure is built,
        /// and the shader is available. `bucket` is a materiality bucket
        /// name; unknown names fall back to metallic.</summary>
        public static BuddyMotes Attach(BuddyFigure fig, string bucket, BuddyFx.Motes cfg, MotesTarget target)
        {
            // Returns null when the config is missing or off, or the figure, its Root or its T is
            // missing, so callers must null-check.
            if (cfg == null || !cfg.on || fig == null || fig.Root == null || fig.T == null) return null;
            var sh = BuddyLook.Shader("Motes");
            if (sh == null) return null;
            return new BuddyMotes(fig, bucket, cfg, target, sh);
        }

        /// <summary>The materiality bucket of a generated seed's entity.
        /// Falls back to metallic for an empty seed or a failed
        /// generation.</summary>
        public static string BucketOf(string seed)
        {
            if (string.IsNullOrEmpty(seed)) return "metallic";
            try
            {
                // The result is not checked against BUCKETS here; the constructor maps any unknown
                // name to metallic.
                return WarDressRecipe.Bucket(Entity
                    .GenerateComplexEntity(seed).Materiality);
            }
            catch (Exception e)
            {
                // Logs the seed and error message and returns the fallback, so a bad seed never
                // throws to the caller.
                Debug.LogError($"[MOTES] the war read of {seed} failed: {e.Message}");
                return "metallic";
            }
        }

        public static bool IsMotes(Renderer r)
        {
            return r != null && r.gameObject.name == NAME;
        }

        public void Tick(float time)
        {
            // After Release, _mat is null, so Tick does nothing.
            if (_mat == null) return;
            // cfg mutates in place on slider drags: re-apply on change
            if (_cfg.size != _size || _cfg.rise != _rise || _cfg.drift != _drift ||
                _cfg.life != _life || _cfg.bright != _bright || _cfg.spread != _spread ||
                _cfg.colour != _colour) Apply();
            // Sent on every call, even when nothing else changed.
            _mat.SetFloat(IdT, time);
        }

        public bool Visible
        {
            get => _visible;
            set { if (value != _visible) { _visible = value; if (_mr != null) _mr.enabled = value; } }
        }
        private bool _visible = true;

        public void Dispose()
        {
            // Outside play mode it destroys immediately, because Unity's deferred Destroy cannot
            // be used in edit mode.
            Release(!Application.isPlaying);
        }

        public void DisposeImmediate()
        {
            Release(true);
        }

        private void Release(bool immediate)
        {
            // Makes both disposal paths safe to call more than once.
            if (_disposed) return;
            _disposed = true;
            // The mesh and material are created with new and assigned as shared assets, so
            // destroying the GameObject does not free them; each is destroyed here on its own.
            Kill(_go, immediate);
            Kill(_mesh, immediate);
            Kill(_mat, immediate);
            _go = null; _mr = null; _mesh = null; _mat = null;
        }

        private static void Kill(UnityEngine.Object o, bool immediate)
        {
            if (o == null) return;
            if (immediate) UnityEngine.Object.DestroyImmediate(o);
            else UnityEngine.Object.Destroy(o);
        }

        private bool _disposed;

        private BuddyMotes(BuddyFigure fig, string bucket, BuddyFx.Motes cfg, MotesTarget target, Shader sh)
        {
            _fig = fig; _cfg = cfg; Target = target;
            // Validates the bucket before the style lookup, so Bucket always holds one of BUCKETS.
            Bucket = System.Array.IndexOf(BUCKETS, bucket) >= 0 ? bucket : "metallic";
            _st = StyleOf(Bucket);
            Count = Mathf.Clamp(cfg.count, MIN_COUNT, MAX_COUNT);

            // resting-pose figure bounds: rig extents at the neutral
            // lifeF 0.5; floor = rig.floorY.
            var nu = new PoseState { cx = 0, floorY = 0d, Ht = 2.2f,
                                      lifeF = 0.5, t = 0d, face = 1d, alive = true,
                                      moodHue = 190d };
            var rig = Rig2D.RigOf(fig.T, nu);
            // The centre sits midway between the head top and the floor, and the half height is
            // half of that span.
            double top = rig.headCy - rig.rH, bot = rig.floorY;
            // Half width is the wider of the body and the head, padded 15%: bodyW 0.5 and rH 0.4
            // give max(0.5, 0.42) × 1.15 = 0.575.
            double ex = Math.Max(rig.bodyW, rig.rH * 1.05) * 1.15;
            _c0 = new Vector3((float)rig.cxb, (float)((top + bot) * 0.5), 0f);
            // Depth uses 85% of the half width.
            _e0 = new Vector3((float)ex, (float)((bot - top) * 0.5), (float)(ex * 0.85));
            _floor = (float)bot;

            // The seed comes only from the figure's cacheKey and the bucket, so the same figure
            // and bucket always get the same layout.
            _mesh = BuildMesh(Count, Seed(fig.T.cacheKey, Bucket));

            bool normal = _st.normal;   // plain alpha blending instead of additive
            _mat = new Material(sh) { name = "buddy-motes-" + Bucket, renderQueue = Q, hideFlags = HideFlags.DontSave };
            _mat.SetFloat(IdSrc, (float)BlendMode.SrcAlpha);
            // Normal styles use SrcAlpha/OneMinusSrcAlpha over the scene; every other style is
            // additive (SrcAlpha/One).
            _mat.SetFloat(IdDst, normal ? (float)BlendMode.OneMinusSrcAlpha : (float)BlendMode.One);
            _mat.SetFloat(IdSrcA, normal ? (float)BlendMode.One : (float)BlendMode.Zero);
            // For additive styles the alpha channel uses Zero/One, which leaves the target's alpha
            // untouched, except on the Vale target, where OneMinusSrcAlpha lowers it by the motes'
            // coverage.
            _mat.SetFloat(IdDstA, normal
                ? (float)BlendMode.OneMinusSrcAlpha
                : (target == MotesTarget.Vale ? (float)BlendMode.OneMinusSrcAlpha : (float)BlendMode.One));
            _mat.SetFloat(IdFade, 1f);
            _mat.SetFloat(IdT, 0f);

            _go = new GameObject(NAME);
            // Matches the root's layer so the same cameras and layer masks see the motes.
            _go.layer = fig.Root.gameObject.layer;
            // Passing false keeps the local transform, so the rig-space centre and extents are
            // read in the root's local space.
            _go.transform.SetParent(fig.Root, false);
            var mf = _go.AddComponent<MeshFilter>(); mf.sharedMesh = _mesh;
            _mr = _go.AddComponent<MeshRenderer>(); _mr.sharedMaterial = _mat;
            _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _mr.receiveShadows = false;
            _mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // Runs last because it writes to both _mesh and _mat.
            Apply();
        }

        private void Apply()
        {
            // Caches the values Tick compares, so Apply runs only when a value changes.
            _size = _cfg.size; _rise = _cfg.rise; _drift = _cfg.drift; _life = _cfg.life;
            _bright = _cfg.bright; _spread = _cfg.spread; _colour = _cfg.colour;
            // Matches the rest pose's Ht of 2.2, turning per-style ratios into figure units.
            const float L = 2.2f;      // body-ratio scale
            // A spread of 0 or less is held at 0.05 × spreadK of the rest extents, so the cloud
            // never collapses to a point.
            var ext = _e0 * (Mathf.Max(0.05f, _spread) * _st.spreadK);
            ext.y *= _st.yK;
            float life = Mathf.Max(0.05f, _st.life * _life);
            // With every config value at 1, plasma gets rise 0.6 × 2.2 = 1.32 and drift 0.035 ×
            // 2.2 = 0.077.
            float rise = _st.rise * L * _rise, drift = _st.drift * L * _drift;
            float size = _st.size * L * _size, yBias = _st.yBias * L;
            _mat.SetColor(IdColor, Colour());
            _mat.SetVector(IdCenter, new Vector4(_c0.x, _c0.y, _c0.z, _floor));
            _mat.SetVector(IdExtent, new Vector4(ext.x, ext.y, ext.z, 0f));
            _mat.SetVector(IdMotion, new Vector4(life, rise, drift, _st.driftHz));
            _mat.SetVector(IdLook, new Vector4(size, _st.stretch, _st.star, _st.flicker));
            // A negative bright is clamped to 0, giving zero alpha rather than a negative one.
            _mat.SetVector(IdEnv, new Vector4(_st.fadeIn, _st.fadeOut, _st.twinkle, _st.alpha * Mathf.Max(0f, _bright)));
            _mat.SetVector(IdHome, new Vector4(_st.shell, yBias, _st.hot, _st.duty));
            // bounds grow by the rise, drift and mote size so moving
            // motes are not culled.
            float reach = Mathf.Abs(rise) + 2f * Mathf.Abs(drift) + size * 1.35f * (2f + _st.stretch);
            // The Bounds size is the full width, so the half extents are doubled. The centre is
            // shifted by yBias and half the rise to follow the drift direction.
            _mesh.bounds = new Bounds(new Vector3(_c0.x, _c0.y + yBias - rise * 0.5f, _c0.z),
                new Vector3(ext.x * 2f + reach, ext.y * 2f + reach, ext.z * 2f + reach));
        }

        /// <summary>The motes' colour: the figure's glow, body or accent
        /// colour as configured; a black colour falls back to one derived
        /// from the buddy's hue. Then desaturated and whitened per
        /// bucket.</summary>
        private Vector4 Colour()
        {
            // A colour of 1 selects the glow colour, 2 the body colour, and any other value the
            // accent colour.
            Vector3 c = _colour == 1 ? _fig.ColGlow
                      : _colour == 2 ? _fig.ColBody : _fig.ColAccent;
            // Only a near-black pick with the buddy's B present falls back to a colour from its
            // hue plus 152.
            if (c.x + c.y + c.z <= 1e-5f && _fig.B != null)
                c = ThreeGeo.Col(_fig.B.hue + 152, 0.85, 0.6);
            float luma = (c.x + c.y + c.z) / 3f;
            // With red (1,0,0) and ceramic, luma is 0.333 and desat 0.5 gives (0.667, 0.167,
            // 0.167); whiten 0.2 then gives (0.733, 0.333, 0.333).
            c = Vector3.Lerp(c, new Vector3(luma, luma, luma), _st.desat);
            c = Vector3.Lerp(c, Vector3.one, _st.whiten);
            return new Vector4(c.x, c.y, c.z, 1f);
        }

        // -- seeded mesh: one quad per mote, all four corners at the
        // mote's home point, with per-mote random parameters in uv1 ---------

        private static uint Seed(string key, string bucket)
        {
            // FNV-1a over "key|motes|bucket"
            uint h = 2166136261u;
            // A null key hashes as "k", so keyless figures share one layout per bucket.
            string s = (key ?? "k") + "|motes|" + bucket;
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            // A xorshift state of 0 would stay 0 forever, so 0 is replaced by 1.
            return h == 0u ? 1u : h;
        }

        private static float Next(ref uint x)
        {
            // A 13/17/5 xorshift step; the top 24 bits are scaled to a float in [0, 1).
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            return (x >> 8) * (1f / 16777216f);
        }

        private static Mesh BuildMesh(int n, uint seed)
        {
            var verts = new Vector3[n * 4];
            var uvs = new Vector2[n * 4];
            var p1s = new System.Collections.Generic.List<Vector4>(n * 4);
            var tris = new int[n * 6];
            uint x = seed;
            for (int i = 0; i < n; i++)
            {
                Vector3 home;
                do
                {
                    // Rejection sampling: points outside the unit ball are redrawn, which keeps
                    // about 52% of draws.
                    home = new Vector3(Next(ref x) * 2f - 1f, Next(ref x) * 2f - 1f, Next(ref x) * 2f - 1f);
                } while (home.sqrMagnitude > 1f);   // uniform in the unit ball
                // Four independent uniforms per mote; the shader decides what they mean.
                var p1 = new Vector4(Next(ref x), Next(ref x), Next(ref x), Next(ref x));
                int b = i * 4;
                // All four corners share one position and differ only in their uv0 of ±1, so any
                // visible quad size must come from the shader.
                verts[b + 0] = verts[b + 1] = verts[b + 2] = verts[b + 3] = home;
                uvs[b + 0] = new Vector2(-1, -1); uvs[b + 1] = new Vector2(1, -1);
                uvs[b + 2] = new Vector2(1, 1); uvs[b + 3] = new Vector2(-1, 1);
                p1s.Add(p1); p1s.Add(p1); p1s.Add(p1); p1s.Add(p1);
                int t = i * 6;
                // Two triangles, (b, b+1, b+2) and (b, b+2, b+3), cover the corners in uv order.
                tris[t + 0] = b; tris[t + 1] = b + 1; tris[t + 2] = b + 2;
                tris[t + 3] = b; tris[t + 4] = b + 2; tris[t + 5] = b + 3;
            }
            var m = new Mesh { name = NAME, hideFlags = HideFlags.DontSave };
            // SetUVs on channel 1 keeps all four components of each Vector4; the uv property would
            // hold only two.
            m.vertices = verts; m.uv = uvs; m.SetUVs(1, p1s); m.triangles = tris;
            return m;
        }

        // -- property ids --------------------------------------------------
        private static readonly int IdT = Shader.PropertyToID("_MoteT");
        private static readonly int IdFade = Shader.PropertyToID("_Fade");
        private static readonly int IdColor = Shader.PropertyToID("_Color");
        private static readonly int IdCenter = Shader.PropertyToID("_Center");
        private static readonly int IdExtent = Shader.PropertyToID("_Extent");
        private static readonly int IdMotion = Shader.PropertyToID("_Motion");
        private static readonly int IdLook = Shader.PropertyToID("_Look");
        private static readonly int IdEnv = Shader.PropertyToID("_Env");
        private static readonly int IdHome = Shader.PropertyToID("_Home");
        private static readonly int IdSrc = Shader.PropertyToID("_SrcBlend");
        private static readonly int IdDst = Shader.PropertyToID("_DstBlend");
        /// <summary>
        /// The separate alpha-channel blend factors are set once in the constructor and never
        /// changed by Apply.
        /// </summary>
        private static readonly int IdSrcA = Shader.PropertyToID("_SrcBlendA");
        private static readonly int IdDstA = Shader.PropertyToID("_DstBlendA");
    }
}
