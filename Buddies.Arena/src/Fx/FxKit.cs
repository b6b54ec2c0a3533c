using System;
using Buddies.Arena.Stage;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Arena.Fx
{
    /// <summary>
    /// The arena's spectacle kit: pooled in-world particles and mesh shapes, pulse lights, world
    /// text and the screen consequence layer, with an optional richer tier (<see cref="X2"/>) that
    /// takes over every primitive when it is present.
    /// </summary>
    public sealed class FxKit : IDisposable
    {
        /// <summary>Desktop tuning: 1400 particles in the shared pool.</summary>
        public FxKit(Transform parent) : this(parent, 1400) { }
        public FxKit(Transform parent, int budget)
        {
            _parent = parent;
            P = new FxParticles(parent, 17, budget);
            M = new FxMeshes(parent, 23);
        }

        public FxParticles P { get; private set; }
        public readonly FxMeshes M;
        public readonly FxLight L = new FxLight();
        public readonly FxText Text = new FxText();
        public ArenaPresent Screen;
        public ArenaCamera Cam;
        public ArenaRing Ring; // the ground the bursts meet
        public Camera Eye;     // viewport mapping for the screen layer (camera is not ours to own)

        /// <summary>Rebuilds the shared particle pool at a new count, keeping its density and
        /// hidden state; does nothing when the clamped count is unchanged.</summary>
        public void SetBudget(int budget)
        {
            // The early return compares against the clamped count. This assumes FxParticles clamps
            // to 200..4000 in the same way, otherwise the rebuild would run on every call.
            if (P != null && P.Capacity == Mathf.Clamp(budget, 200, 4000)) return;
            // Density and Hidden are read before the old pool is disposed, because the new pool
            // must start in the same state.
            float d = P != null ? P.Density : 1f; bool h = P != null && P.Hidden;
            P?.Dispose();
            // Every live particle is dropped, because the new pool starts empty.
            P = new FxParticles(_parent, 17, budget) { Density = d, Hidden = h };
        }

        /// <summary>Passes the budget on to the richer tier, if there is one.</summary>
        public void SetBudget2(int budget2) { if (X2 != null) X2.SetBudget(budget2); }
        public bool V2 => X2 != null;
        /// <summary>The richer effects tier; null when not in use.</summary>
        public Fx2 X2;
        private readonly Transform _parent;
        private float _t;
        public float Time => _t;

        /// <summary>One frame. Effects advance on arena time; world text also receives real
        /// seconds. The accumulated time is published to shaders.</summary>
        public void Tick(float arenaDt, float realDt)
        {
            // The time is accumulated before it is published, so shaders see the time at the end
            // of this frame.
            Shader.SetGlobalFloat("_ArenaTime", _t += arenaDt);
            P.Tick(arenaDt, Eye);
            M.Tick(arenaDt, Eye);
            Text.Tick(arenaDt, realDt);
            // The static per-tier step runs before the tier's own Tick. Clear and Dispose keep the
            // same order: the static step first, then the instance.
            if (X2 != null) Fx2Kit.Tick(X2, arenaDt);
            X2?.Tick(arenaDt, realDt);
        }

        /// <summary>Match end and scenario boundaries: the frame goes clean.</summary>
        public void Clear()
        {
            P.Clear(); M.Clear(); L.Clear(); Text.Clear();
            if (Screen != null) Screen.Clear();
            if (X2 != null) Fx2Kit.Clear(X2);
            X2?.Clear();
        }

        // ---------------- expressive primitives ----------------

        /// <summary>Radial streak sparks leaving a hit point.</summary>
        public void Sparks(Vector3 at, Color c, int n, float speed, Vector3 dir, float cone,
                           float size = 0.10f, float life = 0.35f)
        {
            if (X2 != null) { Fx2Kit.SparksV2(X2, at, c, n, speed, dir, cone, size, life); return; }
            PSpec p = PSpec.Make(Spr.Streak, FxBlend.Add, c, c * 0.8f, size, size * 0.4f, life, speed);
            p.Stretch = 0.045f; p.Hot = 0.8f; p.Drag = 2.2f; p.Gravity = 6f; p.SpeedJit = 0.5f;
            P.Burst(at, n, in p, dir, cone);
        }

        public void Motes(Vector3 at, Color c, int n, float speed, float up = 0.4f,
                          float size = 0.12f, float life = 0.9f, float spread = 0.3f)
        {
            if (X2 != null) { Fx2Kit.MotesV2(X2, at, c, n, speed, up, size, life, spread); return; }
            PSpec p = PSpec.Make(Spr.Soft, FxBlend.Add, c, new Color(c.r, c.g, c.b, 0f), size, size * 0.5f, life, speed);
            p.Up = up; p.Drag = 1.6f; p.Gravity = -0.6f; p.Hot = 0.4f;
            P.Burst(at, n, in p, Vector3.up, 2f, spread);
        }

        /// <summary>The two-layer ImpactStar: a spinning 4-point core flash + a soft white bloom.</summary>
        public void ImpactStar(Vector3 at, Color c, float size, float life = 0.18f)
        {
            if (X2 != null) { Fx2Kit.ImpactStarV2(X2, at, c, size, life); return; }
            var core = M.Glyph(at, Spr.Star4, c, size * 0.2f, life, false, FxBlend.Add);
            core.R0 = size * 0.25f; core.R1 = size; core.GrowEase = Grow.OutCubic; core.Spin = 120f; core.Fade = 0.5f;
            var bloom = M.Glyph(at, Spr.Soft, Color.white, size * 0.2f, life * 0.8f, false, FxBlend.Add);
            bloom.R0 = size * 0.4f; bloom.R1 = size * 0.9f; bloom.Fade = 0.6f;
        }

        public FxShape Shock(Vector3 at, Color c, float r1, float life, bool ground = true, float r0 = 0.15f)
        {
            if (X2 != null) return Fx2Kit.ShockV2(X2, at, c, r1, life, ground, r0);
            // Ground rings face straight up. Air rings face the camera, and fall back to world
            // back when there is no camera.
            Vector3 nrm = ground ? Vector3.up
                        : (Eye != null ? (Eye.transform.position - at).normalized : Vector3.back);
            // Ground rings are lifted 0.05 so they sit just above the floor instead of
            // intersecting it.
            var o = M.Ring(ground ? at + Vector3.up * 0.05f : at, nrm, c, r0, r1, life, FxBlend.Add, 0.16f);
            o.GrowEase = Grow.OutCubic; o.Fade = 0.7f;
            return o;
        }

        public void Dust(Vector3 at, int n, Color c, float speed = 2.2f, float size = 0.55f)
        {
            if (X2 != null) { Fx2Kit.DustV2(X2, at, n, c, speed, size); return; }
            PSpec p = PSpec.Make(Spr.Smoke, FxBlend.Normal, new Color(c.r, c.g, c.b, 0.55f),
                                 new Color(c.r, c.g, c.b, 0f), size * 0.5f, size * 1.4f, 0.8f, speed);
            p.Drag = 3f; p.Gravity = -0.4f; p.Spin = 40f; p.Up = 0.6f;
            P.RingBurst(at + Vector3.up * 0.1f, n, in p, Vector3.up, 0.25f);
        }

        public void Debris(Vector3 at, Color c, int n, float speed, Spr spr = Spr.Shard, float size = 0.16f)
        {
            if (X2 != null) { Fx2Kit.DebrisV2(X2, at, c, n, speed, spr, size); return; }
            PSpec p = PSpec.Make(spr, FxBlend.Normal, c, c, size, size * 0.8f, 0.9f, speed);
            p.Gravity = 11f; p.Drag = 0.6f; p.Spin = 540f; p.Up = speed * 0.4f;
            P.Burst(at, n, in p, Vector3.up, 1.4f);
        }

        public void Smoke(Vector3 at, Color c, int n, float size = 0.8f, float life = 1.1f)
        {
            if (X2 != null) { Fx2Kit.SmokeV2(X2, at, c, n, size, life); return; }
            PSpec p = PSpec.Make(Spr.Smoke, FxBlend.Normal, new Color(c.r, c.g, c.b, 0.45f),
                                 new Color(c.r, c.g, c.b, 0f), size * 0.6f, size * 1.6f, life, 0.9f);
            p.Drag = 2f; p.Gravity = -0.5f; p.Spin = 30f;
            P.Burst(at, n, in p, Vector3.up, 2f, 0.3f);
        }

        public void Flames(Vector3 at, Pal pal, int n, float speed, float size = 0.35f,
                           float life = 0.55f, float spread = 0.25f, Vector3? dir = null, float cone = 2f)
        {
            if (X2 != null) { Fx2Kit.FlamesV2(X2, at, pal, n, speed, size, life, spread, dir, cone); return; }
            PSpec p = PSpec.Make(Spr.Flame, FxBlend.Add, pal.Core,
                                 new Color(pal.Deep.r, pal.Deep.g, pal.Deep.b, 0f), size, size * 1.3f, life, speed);
            p.Drag = 2.4f; p.Gravity = -3.5f; p.Hot = 0.55f;
            P.Burst(at, n, in p, dir ?? Vector3.up, cone, spread);
        }

        public void Embers(Vector3 at, Pal pal, int n, float spread = 0.6f)
        {
            if (X2 != null) { Fx2Kit.EmbersV2(X2, at, pal, n, spread); return; }
            PSpec p = PSpec.Make(Spr.Dot, FxBlend.Add, pal.Core, pal.Main, 0.07f, 0.02f, 1.3f, 1.2f);
            p.Gravity = -1.3f; p.Drag = 1.0f; p.Hot = 0.9f; p.LifeJit = 0.5f;
            P.Burst(at, n, in p, Vector3.up, 1.6f, spread);
        }

        public void Shatter(Vector3 at, Pal pal, int n, float speed)
        {
            if (X2 != null) { Fx2Kit.ShatterV2(X2, at, pal, n, speed); return; }
            Debris(at, new Color(pal.Core.r, pal.Core.g, pal.Core.b, 0.9f), n, speed, Spr.Shard, 0.14f);
            PSpec p = PSpec.Make(Spr.Snow, FxBlend.Add, pal.Core,
                                 new Color(pal.Main.r, pal.Main.g, pal.Main.b, 0f), 0.14f, 0.08f, 1.1f, speed * 0.4f);
            p.Gravity = 0.6f; p.Drag = 1.5f; p.Spin = 90f;
            // The snow count is half the shard count plus 2. For example, n = 5 gives 4, and n = 0
            // still gives 2.
            P.Burst(at, n / 2 + 2, in p, Vector3.up, 2f, 0.3f);
        }

        /// <summary>Standing lightning arcs: short mesh bolts snapping around a focus, with
        /// per-bolt lifetimes staggered so they never reseed together.</summary>
        public void Arcs(Vector3 at, Pal pal, int n, float radius, float life = 0.18f, float width = 0.06f)
        {
            if (X2 != null) { Fx2Kit.ArcsV2(X2, at, pal, n, radius, life, width); return; }
            // The count is rounded after scaling, so a small scale can take it to zero and spawn
            // no bolts at all.
            if (FxScale.Count != 1f) { n = Mathf.RoundToInt(n * FxScale.Count); }
            for (int i = 0; i < n; i++)
            {
                // The vertical axis is squashed to 0.8 before normalising, which biases the bolt
                // directions toward the horizontal.
                Vector3 off = new Vector3(S(), S() * 0.8f, S()).normalized * radius;
                // Each bolt runs from 20% of the radius out to the full radius. Its life varies by
                // ×0.7 to ×1.3, so with a life of 0.18 each bolt lasts between 0.126 and 0.234 s.
                M.Bolt(at + off * 0.2f, at + off, pal.Main, pal.Core, width, life * (0.7f + R() * 0.6f),
                       0, 0.5f, 0.04f);
            }
        }

        /// <summary>The screen consequence ladder: flash and aberration on the screen layer,
        /// trauma and punch on the camera.</summary>
        public void ScreenHit(Color flash, float flashK, float ca, float trauma, float punch)
        {
            if (Screen != null)
            {
                // Flash and aberration fire only for positive strengths. Trauma is passed to the
                // camera as it is, even when it is zero.
                if (flashK > 0f) Screen.Flash(flash, flashK, 5.5f);
                if (ca > 0f) Screen.Aberration(ca, 0.12f);
            }
            if (Cam != null)
            {
                Cam.Trauma(trauma);
                if (punch > 0f) Cam.Punch(punch);
            }
        }

        public Vector2 Uv(Vector3 world)
        {
            // Without a camera this returns the viewport centre. Otherwise the result is clamped
            // to 0..1, so off-screen points pin to the edge.
            if (Eye == null) return new Vector2(0.5f, 0.5f);
            Vector3 v = Eye.WorldToViewportPoint(world);
            return new Vector2(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y));
        }

        public float R() => (float)_r.NextDouble();
        public float S() => (float)_r.NextDouble() * 2f - 1f;
        /// <summary>
        /// The seed is fixed, so the sequence of jitter values is the same every run. It is shared
        /// across all primitives, so their call order shapes it.
        /// </summary>
        private readonly System.Random _r = new System.Random(11);

        public void Dispose()
        {
            // After Dispose the tier is nulled, so any later primitive call takes the base path.
            // Because P and M are disposed, a second Dispose or any later use depends on how they
            // handle that.
            P.Dispose(); M.Dispose();
            if (X2 != null) Fx2Kit.Clear(X2);
            X2?.Dispose();
            X2 = null;
        }
    }

    /// <summary>
    /// Up to six pooled pulse lights. Each frame their weighted average colour is blended toward
    /// the global key, ambient and vale light colours.
    /// </summary>
    public sealed class FxLight
    {
        private struct Pulse
        {
            public Color C;        // linear
            public float K;        // peak intensity [0,1]
            public float Age, Life;
        }
        private readonly Pulse[] _p = new Pulse[6];
        private static readonly int VKey = Shader.PropertyToID("_ValeKeyCol");
        private static readonly int VAmb = Shader.PropertyToID("_ValeAmb");

        /// <summary>Steal the slot closest to dying (class priority is the caller's call).</summary>
        public void Add(Color c, float k, float life)
        {
            int slot = 0; float oldest = float.MaxValue;
            for (int i = 0; i < _p.Length; i++)
            {
                float rem = _p[i].Life - _p[i].Age;
                if (rem < oldest) { oldest = rem; slot = i; }
            }
            // Takes the slot with the least remaining life. Free slots have Life 0 and an age at
            // or past it, so they win over live pulses. On a tie the lowest index wins, because
            // the comparison is strict. Life is floored at 0.05 s, so a zero or negative life
            // still makes a pulse that exists for a few frames.
            _p[slot] = new Pulse { C = c.linear, K = Mathf.Clamp01(k), Age = 0f, Life = Mathf.Max(0.05f, life) };
        }

        /// <summary>
        /// Zeroing Life both frees the slot for Add and makes Apply skip it.
        /// </summary>
        public void Clear() { for (int i = 0; i < _p.Length; i++) _p[i].Life = 0f; }

        /// <summary>One frame: blend the weighted pulse colour toward the global lights.</summary>
        public void Apply(float dt)
        {
            Color sum = Color.black; float w = 0f;
            for (int i = 0; i < _p.Length; i++)
            {
                if (_p[i].Life <= 0f) continue;
                _p[i].Age += dt;
                if (_p[i].Age >= _p[i].Life) { _p[i].Life = 0f; continue; }
                // quick attack, then a linear decay over the rest of the life
                float f = _p[i].Age < 0.06f ? _p[i].Age / 0.06f
                        : 1f - (_p[i].Age - 0.06f) / Mathf.Max(0.01f, _p[i].Life - 0.06f);
                // The weight is K·f², so the envelope dominates. At half the decay, f is 0.5 and a
                // pulse of K 1 weighs 0.25.
                float g = _p[i].K * f * f; sum += _p[i].C * g;  // a weighted AVERAGE,
                w += g;                                         // not a sum
            }
            // When no pulse is live the globals are left untouched. They are never pulled back to
            // a base colour here, so whatever the last blend wrote stays in place.
            if (w <= 0.001f) return;
            // Dividing by the weight keeps the hue of several stacked pulses at a brightness no
            // greater than the brightest one. Only the blend strength below grows with the count.
            Color pc = sum / w;
            // This saturates toward 1 as the total weight grows. For example, w = 1 gives k ≈ 0.70
            // and w = 3 gives k ≈ 0.97.
            float k = 1f - Mathf.Exp(-1.2f * w);
            // Each global is eased a fraction of the way toward the pulse colour every frame
            // instead of being set outright. The fraction is not scaled by dt, so how fast the
            // colours converge depends on the frame rate.
            Lerp(ValeIds.BL_KeyCol, pc * 1.6f, k * 0.45f);
            Lerp(ValeIds.BL_Amb,    pc * 0.7f, k * 0.25f);
            Lerp(VKey,              pc * 1.4f, k * 0.3f);
            Lerp(VAmb,              pc * 0.5f, k * 0.12f);
        }

        private static void Lerp(int id, Color toward, float k)
        {
            Vector4 cur = Shader.GetGlobalVector(id);
            // Only RGB is blended. The W component is carried over from the current value so that
            // whatever the shaders store there is left unchanged.
            Vector4 tgt = new Vector4(toward.r, toward.g, toward.b, cur.w); // W rides along
            Shader.SetGlobalVector(id, Vector4.Lerp(cur, tgt, Mathf.Clamp01(k)));
        }
    }

    /// <summary>
    /// One pooled mesh-space emission: the GameObject+MeshFilter+MeshRenderer+Material a primitive
    /// owns while alive, plus the optional shape knobs whose defaults leave the look unchanged.
    /// </summary>
    public sealed class FxShape
    {
        public Shape Kind;
        public GameObject Go; public MeshFilter Mf; public MeshRenderer Mr;
        public Material Mat; public Mesh Dyn;
        public bool Alive;
        public float Age, Life;
        public Vector3 Pos;
        public float A1;
        public float RiseSpeed;
        public bool CameraFacing;      // billboard toward the camera every tick
        public Transform Follow;       // world-space follow target
        public Vector3 FollowOffset;
        // Geometry endpoints.
        public Vector3 A, B; public float ReseedT;
        public int Forks; public Func<Vector3> Track;
        public int TrailN; public float TrailAcc;  // live trail points / trail clock
        public Spr Glyph; public float Spin, Angle; // glyph only
        public Action<FxShape, float> OnTick;          // kind-specific per-frame hook
        /// <summary>
        /// This is normalised age in 0..1. A shape with no life reads as 0.
        /// </summary>
        public float K => Life > 0f ? Mathf.Clamp01(Age / Life) : 0f;

        public void Kill()
        {
            Alive = false;
            // Shapes are hidden rather than destroyed, so the pool can reuse them.
            if (Go != null) Go.SetActive(false);
            // The delegates and the follow target are dropped, so a reused shape never runs a
            // stale hook or follows a stale transform.
            OnTick = null; Track = null; Follow = null;
        }

        // Optional knobs (identity defaults).
        public Vector3 Up = Vector3.up;
        public float R0 = 1f, R1 = 1f, H0 = 1f, H1 = 1f, A0 = 1f;
        public float Fade = 0.6f;
        public Grow GrowEase = Grow.OutCubic;
        /// <summary>
        /// A negative grow time presumably means growth spans the whole life. That is not shown
        /// here, so keep the sign convention.
        /// </summary>
        public float GrowTime = -1f;
        public float Stretch = 1f, SizeK = 1f;
        public Color Col = Color.white, Col2 = Color.white;
        public float Width = 0.3f, Jag = 0.35f, Reseed = 0.05f;
        /// <summary>Trail point buffer, capacity 24.</summary>
        public readonly Vector3[] TrailPts = new Vector3[24];
        public float TrailStep = 0.02f;
    }
}
