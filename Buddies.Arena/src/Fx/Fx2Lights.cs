using System;
using Buddies.Arena.Fighters;
using Buddies.Habitat.Stage;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Arena.Fx
{
    /// <summary>
    /// Short-lived FX lights: up to four coloured point lights, each with an attack, a decay
    /// over its life, an optional fade and flicker, and an optional transform to follow.
    /// Every tick the live set lights each fighter, draws additive pools on the floor under
    /// the lights, casts soft shadows from the fighters onto the floor, and is published to
    /// shaders as global arrays (<c>_Fx2LightPos</c>, <c>_Fx2LightCol</c>, <c>_Fx2LightN</c>).
    /// A light is identified by a serial id, never by its slot, so a recycled slot cannot be
    /// killed through a stale id.
    /// </summary>
    public sealed class Fx2Lights : IDisposable
    {
        public const int MAX = 4;
        public const int MAX_LOW = 2;
        /// <summary>The attack ramp in seconds; shortened to 30 % of very short lives.</summary>
        public const float ATTACK = 0.05f;
        /// <summary>The share of a fighter's light that wraps around the body when the light
        /// comes from one direction.</summary>
        public const float WRAP = 0.35f;
        public const float RIM = 0.6f;
        /// <summary>Below this luminance a fighter is left unlit.</summary>
        public const float ON_LUM = 0.002f;
        /// <summary>The knee above which a fighter's light is compressed:
        /// <c>k + H·(1 − e^−(L−k)/H)</c> with H = 0.26.</summary>
        public const float KNEE = 0.24f;
        public const float CAP = 0.5f;
        /// <summary>The floor pool's half size, as a fraction of the light's radius.</summary>
        public const float POOL_R = 0.85f;
        public const float POOL_LIFT = 0.02f;
        public const float POOL_GAIN = 0.6f;
        /// <summary>The render queue of the floor pools.</summary>
        public const int QUEUE = 2995;
        /// <summary>The darkest a cast shadow gets.</summary>
        public const float SHADOW_MAX = 0.42f;
        /// <summary>The shadow quads' lift off the floor.</summary>
        public const float SHADOW_LIFT = 0.024f;
        public const float SHADOW_LEN_MIN = 0.35f;
        /// <summary>The longest shadow, in body heights.</summary>
        public const float SHADOW_LEN_MAX = 1.8f;
        /// <summary>How far behind the body a shadow starts, in body half-widths.</summary>
        public const float SHADOW_BACK = 0.45f;
        /// <summary>The render queue of the cast shadows, after the pools.</summary>
        public const int SHADOW_QUEUE = 2996;
        /// <summary>The cast-shadow quad budget.</summary>
        private const int SHADOWS = 8;
        public static int WarmFrames = 2;
        /// <summary>The cast shadows' colour.</summary>
        private static readonly Color ShadowCol = new Color(0.020f, 0.022f, 0.040f, 1f);

        private struct Lt
        {
            public int Id;
            public bool Alive;
            public bool Following;
            public Vector3 Pos;
            public Vector3 Offset;
            public Transform Follow;
            public Color Col;
            public float Intensity;
            public float FadeFrom;
            public float FadeTo;
            public float FadeT;
            public float FadeDur;
            public float Radius;
            public float Life;
            public float Age;
            public float Flicker;
            public float FlA;
            public float FlB;
            public float FlT;
            public float FlStep;
            public float Peak;
            public float Now;
        }

        private readonly Lt[] _l = new Lt[MAX];
        private readonly int[] _live = new int[MAX];
        /// <summary>
        /// The fixed seed makes the flicker sequence the same each time the arena is built.
        /// </summary>
        private readonly System.Random _r = new System.Random(59);
        private readonly Vector4[] _pubPos = new Vector4[MAX];
        private readonly Vector4[] _pubCol = new Vector4[MAX];
        private readonly Vector3[] _pv = new Vector3[MAX * 4];
        private readonly Color[] _pc = new Color[MAX * 4];
        private readonly Vector4[] _pu = new Vector4[MAX * 4];
        private readonly Vector3[] _sv = new Vector3[SHADOWS * 4];
        private readonly Color[] _sc = new Color[SHADOWS * 4];
        private readonly Vector4[] _su = new Vector4[SHADOWS * 4];
        private readonly Fx2 _owner;
        private int _n;
        private int _serial;
        private int _warm;
        private bool _published;
        private bool _shown;
        private static readonly int IdPos = Shader.PropertyToID("_Fx2LightPos");
        private static readonly int IdCol = Shader.PropertyToID("_Fx2LightCol");
        private static readonly int IdN = Shader.PropertyToID("_Fx2LightN");
        /// <summary>
        /// Unused shader entries sit 10000 units below the world with a tiny radius, so no surface
        /// falls within their reach.
        /// </summary>
        private static readonly Vector4 NoPos = new Vector4(0f, -10000f, 0f, 0.001f);
        private readonly GameObject _go;
        private readonly Mesh _mesh;
        private readonly Material _mat;
        private readonly GameObject _sgo;
        private readonly Mesh _smesh;
        private readonly Material _smat;
        private bool _sShown;
        private int _sWarm = 2;

        public Fx2Lights(Fx2 owner, Transform parent)
        {
            _owner = owner;
            _warm = Mathf.Max(0, WarmFrames);
            var sh = Resources.Load<Shader>("ArenaFx2Light");
            if (sh == null)
            {
                Debug.LogError("[FX2] shader ArenaFx2Light missing from Arena/Resources -- the FX lights draw no pools on the floor");
            }
            else
            {
                var tris = new int[MAX * 6];
                for (int i = 0; i < MAX; i++)
                {
                    int v = i * 4, t = i * 6;
                    tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                    tris[t + 3] = v; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
                }
                _mesh = new Mesh { name = "fx2-light-pools" };
                _mesh.MarkDynamic();
                _mesh.SetVertices(_pv);
                _mesh.SetColors(_pc);
                _mesh.SetUVs(0, _pu);
                _mesh.SetTriangles(tris, 0, false);
                // Huge fixed bounds keep the renderer from being culled, because the vertices move
                // every tick in the parent's local space.
                _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);
                _mat = new Material(sh) { name = "fx2-light-pools", renderQueue = QUEUE };
                ValeMats.SetBlend(_mat, ValeBlend.AddGlow);
                _go = new GameObject("fx2-light-pools");
                _go.transform.SetParent(parent, false);
                _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
                var rend = _go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = _mat;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = false;
                rend.lightProbeUsage = LightProbeUsage.Off;
                rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _go.SetActive(false);
            }
            var ss = Resources.Load<Shader>("ArenaFx2Shadow");
            if (ss == null)
            {
                Debug.LogError("[FX2] shader ArenaFx2Shadow missing from Arena/Resources -- the FX lights cast no shadows on the floor");
            }
            else
            {
                var tris = new int[SHADOWS * 6];
                for (int i = 0; i < SHADOWS; i++)
                {
                    int v = i * 4, t = i * 6;
                    tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                    tris[t + 3] = v; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
                }
                _smesh = new Mesh { name = "fx2-cast-shadows" };
                _smesh.MarkDynamic();
                _smesh.SetVertices(_sv);
                _smesh.SetColors(_sc);
                _smesh.SetUVs(0, _su);
                _smesh.SetTriangles(tris, 0, false);
                _smesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);
                _smat = new Material(ss) { name = "fx2-cast-shadows", renderQueue = SHADOW_QUEUE };
                ValeMats.SetBlend(_smat, ValeBlend.Normal);
                _sgo = new GameObject("fx2-cast-shadows");
                _sgo.transform.SetParent(parent, false);
                _sgo.AddComponent<MeshFilter>().sharedMesh = _smesh;
                var srend = _sgo.AddComponent<MeshRenderer>();
                srend.sharedMaterial = _smat;
                srend.shadowCastingMode = ShadowCastingMode.Off;
                srend.receiveShadows = false;
                srend.lightProbeUsage = LightProbeUsage.Off;
                srend.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _sgo.SetActive(false);
            }
            Publish();
        }

        private float R() { return (float)_r.NextDouble(); }

        private static float Smooth01(float x) { x = x < 0f ? 0f : x > 1f ? 1f : x; return x * x * (3f - 2f * x); }

        /// <summary>How many lights this tier allows; the cap is enforced by eviction, not by
        /// refusal.</summary>
        private int Cap { get { return _owner == null || _owner.Tier < 2 ? MAX : MAX_LOW; } }

        /// <summary>Adds a light and returns its id (-1 when the intensity or the scaled radius
        /// is zero). When the cap is reached the weakest light gives up its slot.
        /// <paramref name="follow"/> keeps the light at its offset from that transform;
        /// <paramref name="flicker"/> (0..1) is the depth of its random dimming, 0 is steady.</summary>
        public int Add(Vector3 at, Color col, float intensity, float radius, float life,
            float flicker = 0f, Transform follow = null)
        {
            float rad = radius * FxScale.W * FxScale.Size;
            // The negated tests also reject NaN intensity or radius.
            if (!(intensity > 0f) || !(rad > 0.0001f)) return -1;
            int i = Slot(Cap);
            // A light lives at least 20 ms.
            float fl = life * FxScale.Life;
            // A NaN or negative life also falls back to 20 ms.
            if (!(fl >= 0.02f)) fl = 0.02f;
            // Ids restart at 1 after the wrap. Zero and negatives are never issued, so Find can
            // reject them outright and -1 from Add never matches a light.
            if (_serial == int.MaxValue) _serial = 0;
            _l[i] = new Lt
            {
                Id = ++_serial,
                Alive = true,
                Pos = at,
                Follow = follow,
                Following = follow != null,
                Offset = follow != null ? at - follow.position : Vector3.zero,
                Col = col,
                Intensity = intensity,
                FadeFrom = intensity,
                FadeTo = intensity,
                Radius = rad,
                Life = fl,
                Age = 0f,
                Flicker = flicker > 0f ? (flicker < 1f ? flicker : 1f) : 0f,
                Peak = intensity,
                Now = 0f
            };
            // A flicker step lasts 40 to 100 ms, and the dimming eases between FlA and FlB across
            // it.
            if (_l[i].Flicker > 0f) { _l[i].FlA = R(); _l[i].FlB = R(); _l[i].FlT = 0f; _l[i].FlStep = 0.04f + 0.06f * R(); }
            return _l[i].Id;
        }

        /// <summary>Moves a follower or a still light (by id). A following light's offset re-anchors.</summary>
        public void Move(int id, Vector3 at)
        {
            int i = Find(id);
            if (i < 0) return;
            // The offset is re-anchored so the light stays at the new point relative to its target
            // on later ticks.
            if (_l[i].Following && _l[i].Follow != null) _l[i].Offset = at - _l[i].Follow.position;
            _l[i].Pos = at;
        }

        /// <summary>Fades a light to <paramref name="intensity"/> over <paramref name="seconds"/>;
        /// reaching 0 kills the light.</summary>
        public void Fade(int id, float intensity, float seconds = 0.12f)
        {
            int i = Find(id);
            if (i < 0) return;
            float to = intensity > 0f ? intensity : 0f;
            // With no fade time, the intensity jumps at once. A target of 0 kills the light
            // immediately.
            if (!(seconds > 0f)) { _l[i].Intensity = to; _l[i].FadeFrom = to; _l[i].FadeTo = to; _l[i].FadeDur = 0f; if (to <= 0f) Kill(i); }
            else { _l[i].FadeFrom = _l[i].Intensity; _l[i].FadeTo = to; _l[i].FadeT = 0f; _l[i].FadeDur = seconds; }
        }

        /// <summary>Whether this light is still alive.</summary>
        public bool Alive(int id) { return Find(id) >= 0; }

        public int Live
        {
            // This counts alive slots, including ones not yet aged this tick, unlike _n.
            get { int c = 0; for (int i = 0; i < MAX; i++) if (_l[i].Alive) c++; return c; }
        }

        private int Find(int id)
        {
            if (id <= 0) return -1;
            for (int i = 0; i < MAX; i++) if (_l[i].Alive && _l[i].Id == id) return i;
            return -1;
        }

        private void Kill(int i) { _l[i].Alive = false; _l[i].Follow = null; _l[i].Following = false; }

        /// <summary>The slot for a new light: a free one while the cap has room, else the
        /// weakest light's (<see cref="Weaker"/>).</summary>
        private int Slot(int cap)
        {
            int alive = 0, free = -1;
            for (int i = 0; i < MAX; i++)
            {
                if (_l[i].Alive) alive++;
                else if (free < 0) free = i;
            }
            if (alive < cap && free >= 0) return free;
            int j = Weakest();
            // With every slot taken and none alive this cannot happen, so slot 0 is only a
            // fallback.
            return j < 0 ? 0 : j;
        }

        private int Weakest()
        {
            int w = -1;
            for (int i = 0; i < MAX; i++)
            {
                if (!_l[i].Alive) continue;
                if (w < 0 || Weaker(i, w)) w = i;
            }
            return w;
        }

        private bool Weaker(int i, int j)
        {
            float a = _l[i].Peak, b = _l[j].Peak;
            if (a < b - 0.0001f) return true;
            if (a > b + 0.0001f) return false;
            // On equal peaks, the light further into its life goes first, then the lower id. This
            // keeps eviction deterministic when several lights share a strength.
            if (_l[i].Age != _l[j].Age) return _l[i].Age > _l[j].Age; // the more spent goes first
            return _l[i].Id < _l[j].Id;                              // then the older id
        }

        /// <summary>Advances every light by <paramref name="dt"/>: enforces the cap, ages and
        /// expires lights, runs fades, follows anchors and computes each light's current
        /// intensity; then lights the fighters, draws the floor pools and cast shadows, and
        /// publishes the live set to the shaders.</summary>
        public void Tick(float dt, UnityEngine.Camera eye)
        {
            // A negative or NaN dt is treated as no time passing.
            if (!(dt > 0f)) dt = 0f;
            int cap = Cap, live = Live;
            // When the tier drops, the cap shrinks while lights are still alive, so the surplus is
            // killed here, weakest first, before anything is aged or drawn. Add only evicts one
            // slot at a time.
            while (live > cap) { int w = Weakest(); if (w < 0) break; Kill(w); live--; }
            _n = 0;
            for (int i = 0; i < MAX; i++)
            {
                ref Lt lt = ref _l[i];
                if (!lt.Alive) continue;
                lt.Age += dt;
                // Expiry is checked before the fade, so a light past its life dies even mid-fade.
                if (lt.Age >= lt.Life) { Kill(i); continue; }
                // A run fade: the intensity walks from..to on its own line.
                if (lt.FadeDur > 0f)
                {
                    lt.FadeT += dt;
                    float f = lt.FadeT >= lt.FadeDur ? 1f : lt.FadeT / lt.FadeDur;
                    lt.Intensity = lt.FadeFrom + (lt.FadeTo - lt.FadeFrom) * f;
                    // A finished fade to 0 kills the light on the same tick.
                    if (f >= 1f) { lt.FadeDur = 0f; if (lt.FadeTo <= 0f) { Kill(i); continue; } }
                }
                if (lt.Following)
                {
                    // If the followed transform is gone, the light stops following and stays at
                    // its last position.
                    if (lt.Follow != null) lt.Pos = lt.Follow.position + lt.Offset;
                    else { lt.Following = false; lt.Follow = null; }
                }
                // The envelope: a smooth attack, then (1 − t)² × (1 + t) down to zero at the
                // end of the life.
                float attack = Mathf.Min(ATTACK, lt.Life * 0.3f);
                float att = lt.Age >= attack ? 1f : Smooth01(lt.Age / attack);
                // For a life no longer than the attack, t is pinned at 1, so Peak is 0 and the
                // light stays dark until it expires.
                float t = lt.Life > attack ? Mathf.Clamp01((lt.Age - attack) / (lt.Life - attack)) : 1f;
                float d = 1f - t;
                // Peak is the envelope-scaled intensity and is also the eviction key. For example,
                // halfway through the decay (t = 0.5) it is 0.25 × 1.5 = 0.375 of the intensity,
                // and at t = 1 it is 0.
                lt.Peak = lt.Intensity * d * d * (1f + t);
                // Flicker: smooth noise between random values at random steps.
                float neg = 1f;
                if (lt.Flicker > 0f)
                {
                    lt.FlT += dt / lt.FlStep;
                    // On each step the old target becomes the start and a new random target is
                    // drawn, so the noise stays continuous.
                    if (lt.FlT >= 1f) { lt.FlT = Mathf.Repeat(lt.FlT, 1f); lt.FlA = lt.FlB; lt.FlB = R(); lt.FlStep = 0.04f + 0.06f * R(); }
                    // At full flicker depth, the light can dim all the way to 0 but never above
                    // its envelope.
                    neg = 1f - lt.Flicker * (lt.FlA + (lt.FlB - lt.FlA) * Smooth01(lt.FlT));
                }
                lt.Now = lt.Peak * att * neg;
                _live[_n++] = i;
            }
            var fs = _owner != null ? _owner.Fighters : null;
            bool fighting = false;
            if (fs != null)
                for (int f = 0; f < fs.Length; f++)
                {
                    var fig = fs[f];
                    if (fig == null || fig.Fig == null) continue;
                    fighting = true;
                    LightFighter(fig);
                }
            // The warm count only runs down on ticks where at least one fighter with a Fig was
            // lit.
            if (_warm > 0 & fighting) _warm--;
            DrawPools();
            DrawShadows();
            // Publish while lights live, and once more after the last one to clear the arrays.
            if (_n > 0 || _published) { Publish(); _published = _n > 0; }
        }

        /// <summary>One fighter's light: every live light that reaches him, summed, with the
        /// summed direction, a wrap that grows as the light comes from all sides, and the
        /// brightest channel compressed above <see cref="KNEE"/>. Below <see cref="ON_LUM"/>
        /// the fighter is left unlit.</summary>
        private void LightFighter(FighterView f)
        {
            float sc = _owner.Light;
            float lr = 0f, lg = 0f, lb = 0f;
            float lumSum = 0f;
            Vector3 dirSum = Vector3.zero;
            if (_n > 0 && sc > 0f)
            {
                Vector3 c = f.CenterWorld;
                float soft = Mathf.Max(0.05f, f.Radius);
                for (int i = 0; i < _n; i++)
                {
                    int k = _live[i];
                    if (_l[k].Now <= 0f) continue;
                    Vector3 to = _l[k].Pos - c;
                    float d = to.magnitude;
                    float u = 1f - d / _l[k].Radius;
                    if (u <= 0f) continue;
                    // The falloff is quadratic in the remaining reach. A fighter at half the
                    // radius gets a quarter of the light's current intensity.
                    float w = _l[k].Now * u * u * sc;
                    Color fc = _l[k].Col;
                    float cr = fc.r * w, cg = fc.g * w, cb = fc.b * w;
                    lr += cr; lg += cg; lb += cb;
                    float lum = cr * 0.2126f + cg * 0.7152f + cb * 0.0722f;
                    if (lum <= 0f) continue;
                    lumSum += lum;
                    // A light inside the body's soft radius adds less to the direction, so a light
                    // at the fighter's centre does not swing the direction arbitrarily. The
                    // luminance still counts fully toward lumSum.
                    if (d > 0.0001f) dirSum += to * (lum * Mathf.Min(1f, d / soft) / d);
                }
            }
            // The negated test also leaves the fighter unlit when the sum is NaN.
            if (!(lr * 0.2126f + lg * 0.7152f + lb * 0.0722f > ON_LUM))
            {
                // During warm frames the fighter's light stays switched on with zero values rather
                // than off.
                f.Fig.SetFxLight(_warm > 0, Vector4.zero, Vector4.zero);
                return;
            }
            float magnitude = dirSum.magnitude;
            // Focus is near 1 when the lights agree in direction, and near 0 when they cancel. One
            // light from one side gives a wrap of 0.35, while two equal lights from opposite sides
            // give 0.35 + 0.65 = 1.
            float focus = lumSum > 1e-6f ? Mathf.Clamp01(magnitude / lumSum) : 0f;
            Vector3 dir = magnitude > 1e-6f ? dirSum / magnitude : Vector3.up;
            float wrap = WRAP + 0.65f * (1f - focus);
            float peak = Mathf.Max(lr, Mathf.Max(lg, lb));
            if (peak > KNEE)
            {
                // This is a soft knee that scales all three channels by the same factor, so the
                // hue is kept. For example, a peak of 0.5 gives 0.24 + 0.26 × (1 − e^−1) ≈ 0.404,
                // which is a factor of about 0.81. The result approaches but never exceeds 0.5.
                float k = (KNEE + 0.26f * (1f - Mathf.Exp(-(peak - KNEE) / 0.26f))) / peak;
                lr *= k; lg *= k; lb *= k;
            }
            f.Fig.SetFxLight(true, new Vector4(lr, lg, lb, wrap), new Vector4(dir.x, dir.y, dir.z, 0.6f));
        }

        /// <summary>The floor pools: one additive quad on the floor under each live light,
        /// larger and dimmer the higher the light is above the floor.</summary>
        private void DrawPools()
        {
            if (_go == null) return;
            float ground = _owner != null ? _owner.Ground : 1f;
            bool show = _n > 0 && ground > 0f;
            if (show != _shown) { _go.SetActive(show); _shown = show; }
            if (!show) return;
            float floorY = _owner != null ? _owner.FloorY : 0f;
            float pool = ground * POOL_GAIN;
            Matrix4x4 w2l = _go.transform.worldToLocalMatrix;
            for (int s = 0; s < MAX; s++)
            {
                int v = s * 4;
                bool on = false;
                if (s < _n)
                {
                    int i = _live[s];
                    // h is the light's height above the floor as a fraction of its radius. At the
                    // floor, the pool is 0.85 × 0.7 of the radius with full level. At one radius
                    // up or higher, the level is 0 and no quad is drawn.
                    float h = Mathf.Clamp01(Mathf.Max(0f, _l[i].Pos.y - floorY) / _l[i].Radius);
                    float u = 1f - h; float level = _l[i].Now * u * u * pool;
                    if (level > 0.0001f)
                    {
                        float rr = _l[i].Radius * POOL_R * (0.7f + 0.9f * h);
                        float x = _l[i].Pos.x, z = _l[i].Pos.z;
                        _pv[v] = w2l.MultiplyPoint3x4(new Vector3(x - rr, floorY + POOL_LIFT, z - rr));
                        _pv[v + 1] = w2l.MultiplyPoint3x4(new Vector3(x - rr, floorY + POOL_LIFT, z + rr));
                        _pv[v + 2] = w2l.MultiplyPoint3x4(new Vector3(x + rr, floorY + POOL_LIFT, z + rr));
                        _pv[v + 3] = w2l.MultiplyPoint3x4(new Vector3(x + rr, floorY + POOL_LIFT, z - rr));
                        Color col = _l[i].Col;
                        col.a = 1f;
                        _pc[v] = _pc[v + 1] = _pc[v + 2] = _pc[v + 3] = col;
                        _pu[v] = new Vector4(-1f, -1f, level, 0f); _pu[v + 1] = new Vector4(-1f, 1f, level, 0f);
                        _pu[v + 2] = new Vector4(1f, 1f, level, 0f); _pu[v + 3] = new Vector4(1f, -1f, level, 0f);
                        on = true;
                    }
                }
                // Unused quads collapse to a zero-area point with clear colour so they draw
                // nothing. The index buffer is fixed, so every slot must be written each tick.
                if (!on) { _pv[v] = _pv[v + 1] = _pv[v + 2] = _pv[v + 3] = Vector3.zero; _pc[v] = _pc[v + 1] = _pc[v + 2] = _pc[v + 3] = Color.clear; _pu[v] = _pu[v + 1] = _pu[v + 2] = _pu[v + 3] = Vector4.zero; }
            }
            _mesh.SetVertices(_pv); _mesh.SetColors(_pc); _mesh.SetUVs(0, _pu);
        }

        /// <summary>The cast shadows: for each fighter and each live light that reaches him, a
        /// dark quad on the floor thrown from the fighter's feet away from the light, longer the
        /// lower the light, up to <see cref="SHADOWS"/> quads.</summary>
        private void DrawShadows()
        {
            if (_sgo == null) return;
            var fs = _owner != null ? _owner.Fighters : null;
            float ground = _owner != null ? _owner.Ground : 1f;
            float sc = _owner != null ? _owner.Light : 1f;
            int q = 0;
            if (_n > 0 && ground > 0f && sc > 0f && fs != null)
            {
                float floorY = _owner.FloorY;
                float footBright = Mathf.Min(1f, ground);
                float lift = floorY + SHADOW_LIFT;
                Matrix4x4 w2l = _sgo.transform.worldToLocalMatrix;
                for (int f = 0; f < fs.Length; f++)
                {
                    var fig = fs[f];
                    if (fig == null || fig.Fig == null || fig.Motion == null) continue;
                    Vector3 c = fig.CenterWorld, adv = fig.Motion.position;
                    float bodyH = fig.StandHeight;
                    float bodyW = fig.HalfWidth;
                    // floorOff is taken as twice the centre's height above the floor, kept between
                    // 0.3 and 1 body height.
                    float floorOff = Mathf.Clamp(2f * (c.y - floorY), 0.3f * bodyH, bodyH);
                    // Once the quad budget is spent, remaining fighter and light pairs cast
                    // nothing.
                    for (int k = 0; k < _n && q < SHADOWS; k++)
                    {
                        int i = _live[k];
                        float intensity = _l[i].Now;
                        if (intensity <= 0f) continue;
                        Vector3 at = _l[i].Pos;
                        float over = 1f - (at - c).magnitude / _l[i].Radius;
                        if (over <= 0f) continue;
                        Vector3 to = adv - at; to.y = 0f;
                        float d = to.magnitude;
                        // The shadow fades in as the light moves out past half a body width from
                        // the feet, so a light directly overhead casts none.
                        float along = Smooth01((d - 0.5f * bodyW) / Mathf.Max(ATTACK, 0.9f * bodyW));
                        float dark = SHADOW_MAX * Mathf.Clamp01(intensity * over * over * sc * 2.2f)
                            * along * footBright;
                        if (dark < 0.008f || d < 0.0001f) continue;
                        float ux = to.x / d, uz = to.z / d;
                        float ht = Mathf.Max(ATTACK, at.y - floorY);
                        // This is similar triangles: the body height over the light's remaining
                        // height, times the distance. For example, d = 2, floorOff = 1 and a light
                        // 3 up give a length of 1. The divisor is kept at least a quarter of
                        // floorOff, so a light at or below body height still gives a finite
                        // length.
                        float len = d * floorOff / Mathf.Max(ht - floorOff, 0.25f * floorOff);
                        // The length is clamped between 0.35 and 1.8 body heights.
                        len = Mathf.Clamp(len, 0.35f * bodyH, SHADOW_LEN_MAX * bodyH);
                        float half = 0.9f * bodyW;
                        // The far end widens by up to half again as the shadow reaches two body
                        // heights.
                        float across = half * (1f + 0.5f * Mathf.Clamp01(len / (2f * bodyH)));
                        float back = SHADOW_BACK * bodyW;
                        // The quad runs from just behind the feet to the far end along the
                        // light→body direction, widening toward the far end.
                        float px = -uz, pz = ux;
                        float cx = adv.x - ux * back, cz = adv.z - uz * back;
                        float ex = adv.x + ux * len, ez = adv.z + uz * len;
                        int o = q * 4;
                        _sv[o] = w2l.MultiplyPoint3x4(new Vector3(cx - px * half, lift, cz - pz * half));
                        _sv[o + 1] = w2l.MultiplyPoint3x4(new Vector3(cx + px * half, lift, cz + pz * half));
                        _sv[o + 2] = w2l.MultiplyPoint3x4(new Vector3(ex + px * across, lift, ez + pz * across));
                        _sv[o + 3] = w2l.MultiplyPoint3x4(new Vector3(ex - px * across, lift, ez - pz * across));
                        _sc[o] = _sc[o + 1] = _sc[o + 2] = _sc[o + 3] = ShadowCol;
                        _su[o] = new Vector4(-1f, 0f, dark, 0f); _su[o + 1] = new Vector4(1f, 0f, dark, 0f);
                        _su[o + 2] = new Vector4(1f, 1f, dark, 0f); _su[o + 3] = new Vector4(-1f, 1f, dark, 0f);
                        q++;
                    }
                }
            }
            bool show = false;
            // For the first two ticks with fighters present, the shadow object is shown even
            // without quads.
            if (_sWarm > 0 && fs != null) { _sWarm--; show = true; }
            if (q > 0) show = true;
            if (show != _sShown) { _sgo.SetActive(show); _sShown = show; }
            if (!show) return;
            // Leftover quads from the previous tick are blanked before upload.
            for (int k = q; k < SHADOWS; k++)
            {
                int o = k * 4;
                _sv[o] = _sv[o + 1] = _sv[o + 2] = _sv[o + 3] = Vector3.zero;
                _sc[o] = _sc[o + 1] = _sc[o + 2] = _sc[o + 3] = Color.clear;
                _su[o] = _su[o + 1] = _su[o + 2] = _su[o + 3] = Vector4.zero;
            }
            _smesh.SetVertices(_sv); _smesh.SetColors(_sc); _smesh.SetUVs(0, _su);
        }

        /// <summary>Publishes the live set to the shaders: position and radius, and colour
        /// scaled by the current intensity and the owner's light scale; unused entries sit far
        /// below the world.</summary>
        private void Publish()
        {
            float sc = _owner != null ? _owner.Light : 1f;
            for (int k = 0; k < MAX; k++)
            {
                if (k < _n)
                {
                    int i = _live[k];
                    Vector3 p = _l[i].Pos;
                    _pubPos[k] = new Vector4(p.x, p.y, p.z, _l[i].Radius);
                    float e = _l[i].Now * sc;
                    Color c = _l[i].Col;
                    _pubCol[k] = new Vector4(c.r * e, c.g * e, c.b * e, 0f);
                }
                else
                {
                    _pubPos[k] = NoPos;
                    _pubCol[k] = Vector4.zero;
                }
            }
            Shader.SetGlobalVectorArray(IdPos, _pubPos);
            Shader.SetGlobalVectorArray(IdCol, _pubCol);
            Shader.SetGlobalFloat(IdN, _n);
        }

        /// <summary>Kills every light, hides the pools and shadows, and clears the fighters' light.</summary>
        public void Clear()
        {
            for (int i = 0; i < MAX; i++) Kill(i);
            _n = 0;
            Publish();
            // This goes after Publish so the next tick does not publish the empty set again.
            _published = false;
            if (_go != null && _shown) { _go.SetActive(false); _shown = false; }
            if (_sgo != null && _sShown) { _sgo.SetActive(false); _sShown = false; }
            var fs = _owner != null ? _owner.Fighters : null;
            if (fs != null) for (int i = 0; i < fs.Length; i++)
                    if (fs[i] != null && fs[i].Fig != null) fs[i].Fig.SetFxLight(false, Vector4.zero, Vector4.zero);
        }

        public void Dispose()
        {
            // Clear runs first so the shaders and fighters are blanked before the objects are
            // destroyed.
            Clear();
            if (_go != null) ArenaUtil.Kill(_go);
            if (_mesh != null) ArenaUtil.Kill(_mesh);
            if (_mat != null) ArenaUtil.Kill(_mat);
            if (_sgo != null) ArenaUtil.Kill(_sgo);
            if (_smesh != null) ArenaUtil.Kill(_smesh);
            if (_smat != null) ArenaUtil.Kill(_smat);
        }
    }
}
