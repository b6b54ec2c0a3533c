using System;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Arena.Fx;

public struct PSpec
{
    public Spr Sprite;
    public FxBlend Blend;
    public Color C0, C1;
    public float Size0, Size1;
    public float Life, LifeJit;
    public float Speed, SpeedJit;
    public float Drag;           // linear velocity loss per second
    public float Gravity;
    public float Spin;
    public float Stretch;        // speed-stretch anisotropy
    public float Hot;
    public float FadeIn;
    public float Up;

    public static PSpec Make(Spr s, FxBlend b, Color c0, Color c1, float size0, float size1, float life, float speed = 0f) =>
        new()
        {
            Sprite = s, Blend = b, C0 = c0, C1 = c1, Size0 = size0, Size1 = size1,
            Life = life, LifeJit = 0.30f, Speed = speed, SpeedJit = 0.40f, Drag = 1.5f
        };
}

/// <summary>
/// CPU particle pool for the Arena FX.
///
/// The vertices are computed on the CPU and uploaded once per frame through SetVertices / SetColors / SetUVs, so
/// the whole pool is one Renderer and one Material per blend, with no GameObject per particle.
///
/// Quads are camera-facing; a particle with Stretch turns into a billboard stretched along its velocity. Three draw
/// calls per pool, one per blend, each with its own render queue.
/// </summary>
public sealed class FxParticles : IDisposable
{
    public const int MAX = 1400;

    private struct P
    {
        public Vector3 Pos;
        public Vector3 Vel;
        public float Age, Life;
        public float Size0, Size1, Rot, Spin;
        public float Drag, Grav, Stretch, Hot, FadeIn;
        public Color C0, C1;
        public Vector4 Uv;
        public byte Blend;           // cached for the draw-order bucket pass
        public bool Alive;
        // Optional steering: a homing target, or an orbit around a transform the pool doesn't own.
        // Pos stays absolute world.
        public Transform Home;
        public Vector3 HomeAt;       // offset from Home (world)
        public float HomeK;          // >0 => pull velocity toward Home each tick
        public Transform Orbit;
        public Vector3 OrbitAt;
        public float OrbitR, OrbitW, OrbitA, OrbitY;
    }

    private readonly P[] _p;
    private readonly int _max;
    private int _count, _free;
    private readonly int[] _tri;     // fixed 6 indices per slot, identical for every pool — built once
    private readonly System.Random _r;

    // Scales the particle count of Burst, RingBurst and Homing.
    public float Density = 1f;

    /// <summary>Hide every draw. The simulation still runs.</summary>
    public bool Hidden;
    public int Live => _count;
    public int Capacity => _max;

    /// <summary>Default capacity.</summary>
    public FxParticles(Transform parent, int seed) : this(parent, seed, MAX) { }

    public FxParticles(Transform parent, int seed, int budget)
    {
        // Budget is clamped to 200..4000 slots; every buffer below is sized from the clamped
        // value, so Capacity can differ from the argument.
        _max = budget < 200 ? 200 : budget > 4000 ? 4000 : budget;
        _p = new P[_max];
        _r = new System.Random(seed);
        _tri = new int[_max * 6];
        for (int i = 0; i < _max; i++)
        {
            // Slot i owns vertices 4i..4i+3 and indices 6i..6i+5, two triangles 0-1-2 and 0-2-3
            // sharing the 0-2 diagonal. Slot 10 uses vertices 40..43 and indices 60..65.
            int v = i * 4, t = i * 6;
            _tri[t + 0] = v + 0; _tri[t + 1] = v + 1; _tri[t + 2] = v + 2;
            _tri[t + 3] = v + 0; _tri[t + 4] = v + 2; _tri[t + 5] = v + 3;
        }
        var shader = Resources.Load<Shader>("ArenaFxParticle");
        if (shader == null) Debug.LogError("[ARENA] shader ArenaFxParticle missing from Arena/Resources");

        var blends = new[] { ValeBlend.Add, ValeBlend.NormalGlow, ValeBlend.Normal };
        // Queues run Additive 3062, AlphaBlend 3061, Inky 3060, so Inky draws first and Additive
        // last. The index k must match the FxBlend value cast to byte in Emit, since Tick buckets
        // by that byte.
        var queues = new[] { 3062, 3061, 3060 };
        for (int k = 0; k < 3; k++)
        {
            _v[k] = new Vector3[_max * 4];
            _c[k] = new Color[_max * 4];
            _uv[k] = new Vector2[_max * 4];
            _uv1[k] = new Vector2[_max * 4];
            _mesh[k] = new Mesh { name = "arena-particles-" + k };
            _mesh[k].MarkDynamic();
            _mesh[k].vertices = _v[k];
            _mesh[k].colors = _c[k];
            _mesh[k].uv = _uv[k];
            _mesh[k].uv2 = _uv1[k];
            _mesh[k].SetTriangles(_tri, 0, 0, 0, calculateBounds: false);
            // Vertices are world-space, so a large fixed bounds keeps the pool from being culled.
            _mesh[k].bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);

            _mat[k] = new Material(shader) { name = "arena-particles-" + k, renderQueue = queues[k] };
            _mat[k].SetTexture("_MainTex", FxAtlas.Tex);
            ValeMats.SetBlend(_mat[k], blends[k]);

            var go = new GameObject("arena-particles-" + k);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _mesh[k];
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat[k];
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            _go[k] = go;
        }
    }

    private readonly Mesh[] _mesh = new Mesh[3];
    private readonly Material[] _mat = new Material[3];
    private readonly GameObject[] _go = new GameObject[3];
    private readonly Vector3[][] _v = new Vector3[3][];
    private readonly Color[][] _c = new Color[3][];
    private readonly Vector2[][] _uv = new Vector2[3][];   // atlas rect
    private readonly Vector2[][] _uv1 = new Vector2[3][];  // Hot in x
    private readonly int[] _n = new int[3];

    private float R() => (float)_r.NextDouble();
    private float S() => (float)_r.NextDouble() * 2f - 1f;
    /// <summary>
    /// Rejection sampling inside the unit ball gives a uniform direction; lengths with square 0.01
    /// or less are dropped to avoid dividing by near zero. After 8 misses it returns up.
    /// </summary>
    private Vector3 RandDir()
    {
        for (int guard = 0; guard < 8; guard++)
        {
            var v = new Vector3(S(), S(), S());
            float m2 = v.sqrMagnitude;
            if (m2 > 0.01f && m2 <= 1f) return v / Mathf.Sqrt(m2);
        }
        return Vector3.up;
    }

    /// <summary>
    /// Scans round-robin from _free, so slots just freed are reused last. The _count check makes a
    /// full pool return -1 without scanning.
    /// </summary>
    private int Alloc()
    {
        if (_count >= _max) return -1;
        for (int n = 0; n < _max; n++)
        {
            int i = (_free + n) % _max;
            if (!_p[i].Alive) { _free = (i + 1) % _max; _count++; return i; }
        }
        return -1;
    }

    /// <summary>Spawns one particle and returns its slot, or -1 when the pool is full.</summary>
    public int Emit(Vector3 at, Vector3 vel, in PSpec s)
    {
        int i = Alloc();
        if (i < 0) return -1;
        ref P p = ref _p[i];
        // With LifeJit 0.30 the life factor is uniform in 0.7..1.3; a 1 s spec lives 0.7..1.3 s
        // before FxScale.Life.
        float jl = 1f + (R() * 2f - 1f) * s.LifeJit;
        // With W 2.2 and Size 1, sc is 2.2; velocity, both sizes and gravity scale by it, but drag
        // does not.
        float sc = FxScale.W * FxScale.Size;   // a particle is born at the scale knob's value; an in-flight one keeps its own
        p = new P
        {
            Pos = at,
            Vel = (vel + Vector3.up * s.Up) * sc,
            Age = 0f,
            Life = Mathf.Max(0.02f, s.Life * jl * FxScale.Life),
            Size0 = s.Size0 * sc * (0.8f + 0.4f * R()),
            Size1 = s.Size1 * sc,
            Rot = R() * 360f,
            Spin = s.Spin * (R() < 0.5f ? -1 : 1) * (0.5f + R()),
            Drag = s.Drag,
            Grav = s.Gravity * sc,
            Stretch = s.Stretch,
            Hot = s.Hot,
            FadeIn = s.FadeIn,
            C0 = s.C0,
            C1 = s.C1,
            Uv = FxAtlas.Uv(s.Sprite),
            Blend = (byte)s.Blend,
            Alive = true,
        };
        return i;
    }

    /// <summary>Directional burst around dir; cone 0 fires along the axis, 2 or more in every direction. n is scaled
    /// by Density and FxScale.Count.</summary>
    public void Burst(Vector3 at, int n, in PSpec s, Vector3 dir, float cone, float spread = 0f)
    {
        // At least one particle is always emitted, even when n or the scales round to zero. n 10
        // with Density 0.5 and Count 1 gives 5.
        int count = Mathf.Max(1, Mathf.RoundToInt(n * Density * FxScale.Count));
        float sc = FxScale.W * FxScale.Size;
        Vector3 axis = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
        for (int k = 0; k < count; k++)
        {
            Vector3 d = RandDir();
            // Cone 1 slerps halfway from the axis to a random direction, and a result behind the
            // axis is mirrored forward. From cone 2 on, directions are untouched and cover the
            // full sphere.
            if (cone < 2f)
            {
                d = Vector3.Slerp(axis, d, Mathf.Clamp01(cone * 0.5f));
                if (Vector3.Dot(d, axis) < 0f) d = -d;
            }
            float sp = s.Speed * (1f + S() * s.SpeedJit);
            Vector3 pos = at + (spread > 0f ? RandDir() * spread * sc * R() : Vector3.zero);
            Emit(pos, d * sp, s);
        }
    }

    /// <summary>Flat ring in the plane orthogonal to nrm; particles are launched radially outward.</summary>
    public void RingBurst(Vector3 at, int n, in PSpec s, Vector3 nrm, float radius = 0f)
    {
        int count = Mathf.Max(1, Mathf.RoundToInt(n * Density * FxScale.Count));
        float rSpawn = FxScale.W * FxScale.Size;
        // The helper vector switches to right when nrm is near vertical, so the cross product
        // never collapses to zero. A zero nrm still gives a zero basis.
        Vector3 u = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(nrm, u).normalized;
        for (int k = 0; k < count; k++)
        {
            // Angles are evenly spaced with up to 0.6 of a step of jitter, so neighbours never
            // cross; count 4 starts near 0, 90, 180 and 270 degrees.
            float ang = (k + R() * 0.6f) / count * Mathf.PI * 2f;
            Vector3 dir = (u * Mathf.Cos(ang) + v * Mathf.Sin(ang));
            float sp = s.Speed * (1f + S() * s.SpeedJit);
            Emit(at + dir * radius * rSpawn, dir * sp, s);
        }
    }

    /// <summary>Scatters particles around <paramref name="at"/> with random velocities; each is pulled toward
    /// <paramref name="home"/> + <paramref name="homeOffset"/> with strength <paramref name="k"/> and dies on arrival.</summary>
    public void Homing(Vector3 at, int n, in PSpec s, Transform home, Vector3 homeOffset, float k, float scatter)
    {
        int count = Mathf.Max(1, Mathf.RoundToInt(n * Density * FxScale.Count));
        float rSpawn = FxScale.W * FxScale.Size;
        for (int i = 0; i < count; i++)
        {
            int h = Emit(at + RandDir() * scatter * rSpawn * R(), RandDir() * s.Speed, s);
            // Stops at the first full-pool failure, so later particles are not attempted.
            if (h < 0) return;
            _p[h].Home = home;
            _p[h].HomeAt = homeOffset;
            _p[h].HomeK = k;
        }
    }

    /// <summary>Particles that circle <paramref name="center"/> at <paramref name="r"/> in the horizontal plane,
    /// raised by <paramref name="y"/>. Pos is reassembled from the transform each tick, so the cloud stays glued to a
    /// moving emitter. O(1) state: one radius/speed/phase per particle.</summary>
    public void Orbiting(Transform center, Vector3 offset, int n, in PSpec s, float r, float w, float y = 0f)
    {
        // Orbit counts ignore Density; only FxScale.Count scales them.
        if (FxScale.Count != 1f) n = Mathf.Max(1, Mathf.RoundToInt(n * FxScale.Count));
        float rS = FxScale.W * FxScale.Size;
        for (int k = 0; k < n; k++)
        {
            // With a null center, offset is taken as a world position, matching the zero center
            // Tick uses.
            int i = Emit(center != null ? center.position + offset : offset, Vector3.zero, s);
            if (i < 0) return;
            _p[i].Orbit = center;
            _p[i].OrbitAt = offset;
            _p[i].OrbitR = r * rS;
            _p[i].OrbitW = w;
            // Phases are evenly spaced, so n 4 places particles at 0, 90, 180 and 270 degrees.
            _p[i].OrbitA = k * Mathf.PI * 2f / n;
            _p[i].OrbitY = y * rS;
            // Drag and gravity are zeroed because Tick overwrites the position from the orbit
            // anyway.
            _p[i].Drag = 0; _p[i].Grav = 0;
        }
    }

    /// <summary>Ends the live particles Orbiting put around <paramref name="center"/> at <paramref name="offset"/>.</summary>
    public void KillOrbit(Transform center, Vector3 offset)
    {
        for (int i = 0; i < _max; i++)
            if (_p[i].Alive && _p[i].Orbit == center && _p[i].OrbitAt == offset) { _p[i].Alive = false; _count--; }
    }

    /// <summary>
    /// Slots keep their old fields; Emit overwrites the whole struct when a slot is reused.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < _max; i++) _p[i].Alive = false;
        _count = 0;
    }

    public void Tick(float dt, Camera cam)
    {
        if (cam == null) return;
        Vector3 cr = cam.transform.right, cu = cam.transform.up, cp = cam.transform.position;
        _n[0] = _n[1] = _n[2] = 0;

        for (int i = 0; i < _max; i++)
        {
            if (!_p[i].Alive) continue;
            ref P p = ref _p[i];
            p.Age += dt;
            // The counter drops here, on homing arrival and in KillOrbit, the only places a live
            // particle dies, which keeps _count matching the live flags.
            if (p.Age >= p.Life) { p.Alive = false; _count--; continue; }
            float t = p.Age / p.Life;

            // Orbiting takes priority over homing; a particle with either set skips drag and
            // gravity.
            if (p.Orbit != null || p.OrbitR > 0f)
            {
                // Orbiting. Position is reassembled each tick from the transform + a phase that advances by angular
                // velocity * dt — state per particle is one radius, one speed, one phase, no derivative built up.
                p.OrbitA += p.OrbitW * dt;
                Vector3 c = p.Orbit != null ? p.Orbit.position : Vector3.zero;
                Vector3 q = c + p.OrbitAt + new Vector3(Mathf.Cos(p.OrbitA) * p.OrbitR,
                                                       p.OrbitY + 0.05f * Mathf.Sin(p.OrbitA * 2f),
                                                       Mathf.Sin(p.OrbitA) * p.OrbitR);
                // Velocity is derived from the displacement only so stretched quads can orient;
                // the clamp on dt avoids dividing by zero on a zero-length frame.
                p.Vel = (q - p.Pos) / Mathf.Max(dt, 1e-4f);
                p.Pos = q;
            }
            else
            {
                if (p.Home != null || p.HomeK > 0f)
                {
                    // Pull velocity toward the home each tick; a particle that arrives dies. Without a Home
                    // transform the target is HomeAt in world space.
                    Vector3 to = (p.Home != null ? p.Home.position : Vector3.zero) + p.HomeAt - p.Pos;
                    float d = to.magnitude;
                    // Arrival inside 0.12 world units kills the particle.
                    if (d < 0.12f) { p.Alive = false; _count--; continue; }
                    // The desired speed never drops below 4 plus HomeK, so a slow particle still
                    // reaches its target.
                    Vector3 want = to / d * Mathf.Max(p.Vel.magnitude, 4f + p.HomeK);
                    p.Vel = Vector3.Lerp(p.Vel, want, Mathf.Clamp01(p.HomeK * dt));
                }
                // Linear drag, gravity, Euler integration.
                p.Vel *= Mathf.Max(0f, 1f - p.Drag * dt);
                p.Vel.y -= p.Grav * dt;
                p.Pos += p.Vel * dt;
            }
            p.Rot += p.Spin * dt;

            // The bucket check is a guard; buckets hold at most _max quads since there are only
            // _max slots.
            int bi = p.Blend; int n = _n[bi]; if (n >= _max) continue;
            float size = Mathf.Lerp(p.Size0, p.Size1, t);
            // Ramp in over FadeIn, fade out over the last 45% of life.
            float alpha = (p.FadeIn > 0f && t < p.FadeIn ? t / p.FadeIn : 1f)
                        * (1f - Smooth(0.55f, 1f, t));
            Color col = Color.Lerp(p.C0, p.C1, t);
            col.a *= alpha;

            Vector3 a, b;
            if (p.Stretch > 0f && p.Vel.sqrMagnitude > 0.01f)
            {
                Vector3 v = p.Vel;
                // Stretch the quad along its travel direction. Derive right/up around the view-space perpendicular
                // to the axis, falling back to the camera right when the trajectory is nearly aligned with the view
                // (otherwise the quad degenerates).
                Vector3 axis = (p.Pos - cp).normalized;
                Vector3 perp = v - axis * Vector3.Dot(v, axis);
                float plen = perp.magnitude;
                perp = plen > 1e-4f ? perp / plen : cr;
                // The long half-axis grows by the screen-perpendicular speed times Stretch, and
                // the short half-axis is 0.32 of size.
                a = perp * (size * 0.5f + plen * p.Stretch);
                Vector3 up = Vector3.Cross(axis, perp);
                b = up.normalized * size * 0.32f;
            }
            else
            {
                float ang = p.Rot * Mathf.Deg2Rad;
                // Rot is in degrees; a and b are the rotated half-extents along camera right and
                // up.
                float ca = Mathf.Cos(ang) * size * 0.5f, sa = Mathf.Sin(ang) * size * 0.5f;
                a = cr * ca + cu * sa;
                b = cu * ca - cr * sa;
            }

            int vi = n * 4;
            var vert = _v[bi]; var cols = _c[bi]; var uv = _uv[bi]; var uv1 = _uv1[bi];
            vert[vi + 0] = p.Pos - a - b;
            vert[vi + 1] = p.Pos - a + b;
            vert[vi + 2] = p.Pos + a + b;
            vert[vi + 3] = p.Pos + a - b;
            cols[vi + 0] = cols[vi + 1] = cols[vi + 2] = cols[vi + 3] = col;
            var s = p.Uv;
            uv[vi + 0] = new Vector2(s.x, s.y);
            uv[vi + 1] = new Vector2(s.x, s.y + s.w);
            uv[vi + 2] = new Vector2(s.x + s.z, s.y + s.w);
            uv[vi + 3] = new Vector2(s.x + s.z, s.y);
            var hot = new Vector2(p.Hot, 0f);
            uv1[vi + 0] = uv1[vi + 1] = uv1[vi + 2] = uv1[vi + 3] = hot;
            _n[bi] = n + 1;
        }

        // Upload only the live vertices. When the mesh holds more vertices than are live, the triangles are cut
        // first so no index points past the new vertex range; otherwise they are set after the vertices.
        for (int k = 0; k < 3; k++)
        {
            var mesh = _mesh[k];
            int n = _n[k];
            // A hidden pool, or an empty bucket, deactivates its renderer, so nothing from last
            // frame is drawn.
            _go[k].SetActive(n > 0 && !Hidden);
            if (n == 0 || Hidden) continue;
            int verts = n * 4;
            // The name is inverted: this is true when the mesh is shrinking. Index buffer then
            // shrinks before vertices so no index exceeds the vertex count.
            bool growing = verts < mesh.vertexCount;
            if (growing) mesh.SetTriangles(_tri, 0, n * 6, 0, calculateBounds: false); // keep topology ahead of arrays
            mesh.SetVertices(_v[k], 0, verts);
            mesh.SetColors(_c[k], 0, verts);
            mesh.SetUVs(0, _uv[k], 0, verts);
            mesh.SetUVs(1, _uv1[k], 0, verts);
            if (!growing) mesh.SetTriangles(_tri, 0, n * 6, 0, calculateBounds: false);
        }
    }

    private static float Smooth(float e0, float e1, float x)
    {
        // Hermite smoothstep: x clamped to 0..1 between e0 and e1, then 3u² - 2u³; at the midpoint
        // it gives 0.5.
        float u = Mathf.Clamp01((x - e0) / (e1 - e0)); return u * u * (3 - 2 * u);
    }

    public void Dispose()
    {
        for (int k = 0; k < 3; k++)
        {
            if (_go[k] != null) ArenaUtil.Kill(_go[k]);
            if (_mesh[k] != null) ArenaUtil.Kill(_mesh[k]);
            if (_mat[k] != null) ArenaUtil.Kill(_mat[k]);
        }
    }
}
