using System;
using System.Collections.Generic;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Arena.Fx
{
    /// <summary>
    /// The v2 motes: ticked, pooled quads drawn as six dynamic meshes. There is no ParticleSystem and
    /// nothing is allocated after setup. The pool size is clamped to MIN..MAX, and Density scales how
    /// many motes each emitter spawns.
    /// </summary>
    public sealed class Fx2Particles : IDisposable
    {
        // The pool's LIMITS, not its size. The budget passed in decides.
        public const int MIN = 400, MAX = 4000;
        /// <summary>
        /// Capacity is the clamped pool size; a budget of 100 still gives 400 slots.
        /// </summary>
        public int Capacity => _max; public int Live => _count;

        // Six draws = sprites / flipbooks × three blends. Each mesh has its own material and its own
        // renderQueue (QUEUE0 + mesh index, 3063..3068), so each layer is its own sorting boundary.
        const int QUEUE0 = 3063;
        const int MESHES = 6;

        // Floor impacts are queued and spawned in Flush after the sweep.
        const int FRAMES = 16, PEND = 48, MAX_BOUNCES = 2;
        const float REST = 0.30f;            // rest height over the floor, as a fraction of the mote's size
        const byte K_SPLASH = 0, K_SPARKS = 1, K_PUFF = 2;
        const byte NORMAL = 2;

        readonly Fx2 _owner;
        readonly System.Random _r = new System.Random(43);
        readonly P[] _p;
        readonly int _max;
        int _count, _free;

        // Six meshes = the draw boundaries. A particle joins the one for its (blend, book) and NOTHING
        // ELSE about the particle decides which; only the two Normal meshes are depth sorted.
        readonly Vector3[] _v;
        readonly Color32[] _c;
        readonly Vector4[] _uv0, _uv1, _uv2;
        readonly int[] _tri;
        readonly Mesh[] _mesh = new Mesh[MESHES];
        readonly Material[] _mat = new Material[MESHES];
        readonly GameObject[] _go = new GameObject[MESHES];
        readonly int[] _triN = new int[MESHES];

        // Built once: the per-mesh lists, the sort keys and the flipbook frame rects.
        readonly int[][] _list = new int[MESHES][];
        readonly int[] _n = new int[MESHES];
        readonly float[][] _dep = new float[2][];               // only the Normal pair is ever sorted
        readonly Vector4[] _fr = new Vector4[4 * FRAMES];       // Atlas.Frame per sheet × frame, resolved once

        // Floor impacts waiting for Flush.
        readonly Pend[] _pend = new Pend[PEND];
        int _np;
        // The floor height, read from the owner every tick.
        float _floorY;
        // The toggle's hide: the motes still tick, but nothing is drawn.
        public bool Hidden;

        public Fx2Particles(Fx2 owner, Transform parent, int budget)
        {
            _owner = owner;
            // The clamp makes 400 the smallest pool and 4000 the largest, whatever budget is
            // passed.
            _max = budget < MIN ? MIN : budget > MAX ? MAX : budget;
            _p = new P[_max];
            int nv = _max * 4;
            _v = new Vector3[nv]; _c = new Color32[nv];
            _uv0 = new Vector4[nv]; _uv1 = new Vector4[nv]; _uv2 = new Vector4[nv];
            _tri = new int[_max * 6];
            for (int i = 0; i < _max; i++)
            {
                int v = i * 4, t = i * 6;
                _tri[t] = v; _tri[t + 1] = v + 1; _tri[t + 2] = v + 2;
                _tri[t + 3] = v; _tri[t + 4] = v + 2; _tri[t + 5] = v + 3;
            }
            for (int m = 0; m < MESHES; m++)
            {
                _list[m] = new int[_max];
            }
            _dep[0] = new float[_max]; _dep[1] = new float[_max];
            for (int b = 0; b < 4; b++)
                for (int f = 0; f < FRAMES; f++)
                {
                    _fr[b * FRAMES + f] = Fx2Atlas.Frame((Flip)(b + 1), f);
                }

            var shader = Resources.Load<Shader>("ArenaFx2Particle");
            // A missing shader only logs an error; drawing continues with the error shader rather
            // than throwing.
            if (shader == null) Debug.LogError("[FX2] shader ArenaFx2Particle missing from Arena/Resources (the v2 particles draw with the error shader)");
            var sh = shader != null ? shader : Shader.Find("Hidden/InternalErrorShader");
            // Meshes 0-1 Normal · 2-3 NormalGlow · 4-5 AddGlow (with the _FX2_BOOK variant on odd draws).
            var glows = new[] { ValeBlend.Normal, ValeBlend.NormalGlow, ValeBlend.AddGlow };
            for (int m = 0; m < MESHES; m++)
            {
                bool book = (m & 1) == 1;
                var me = new Mesh { name = "arena-fx2-particles-" + m }; me.MarkDynamic();
                me.SetVertices(_v, 0, 4); me.SetColors(_c, 0, 4); me.SetUVs(0, _uv0, 0, 4); me.SetUVs(1, _uv1, 0, 4); me.SetUVs(2, _uv2, 0, 4);
                // Meshes start with their full vertex buffers but no triangles, so nothing draws
                // until the first Upload.
                me.SetTriangles(_tri, 0, 0, 0, false); // the all-gone state: no triangles
                me.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);      // large fixed bounds so the mesh is never culled
                _mesh[m] = me;

                // One material per mesh; renderQueue sets each layer's SORTING boundary.
                var mat = new Material(sh) { name = "arena-fx2-particles-" + m, renderQueue = QUEUE0 + m };
                mat.SetTexture("_MainTex", book ? Fx2Atlas.Flips : Fx2Atlas.Sprites);
                if (book) mat.EnableKeyword("_FX2_BOOK");
                mat.SetFloat("_FxLit", m < 2 ? 1f : 0f);      // only the Normal pair is lit
                ValeMats.SetBlend(mat, glows[m / 2]);
                _mat[m] = mat;

                var go = new GameObject("arena-fx2-particles-" + m);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = me;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false; mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // The objects start inactive; Upload turns each one on only while it has live
                // quads.
                go.SetActive(false);
                _go[m] = go;
            }
            Debug.Log("[FX2] particles: a pool of " + _max + " (6 draws: sprites / flipbooks x Normal / NormalGlow / AddGlow, queues " + QUEUE0 + ".." + (QUEUE0 + MESHES - 1) + ")");
        }

        float R() => (float)_r.NextDouble();
        float S() => (float)_r.NextDouble() * 2f - 1f;
        Vector3 RandDir()
        {
            // This is rejection sampling inside the unit ball, so the normalized direction is
            // uniform. The 0.01 floor avoids dividing by a near-zero length, and after eight
            // misses it falls back to straight up.
            for (int k = 0; k < 8; k++)
            {
                var d = new Vector3(S(), S(), S()); float m = d.sqrMagnitude;
                if (m > 0.01f && m <= 1f) return d / Mathf.Sqrt(m);
            }
            return Vector3.up;
        }

        int Alloc()
        {
            // _count is the fast full check; it only holds while every death goes through Die or
            // Clear.
            if (_count >= _max) return -1;
            for (int k = 0; k < _max; k++)
            {
                // The search starts just after the last slot handed out, so a steady churn finds a
                // free slot in a few steps instead of rescanning from slot 0.
                int i = (_free + k) % _max;
                if (!_p[i].Alive)
                {
                    _free = (i + 1) % _max;
                    _count++;  // decremented in Die
                    return i;
                }
            }
            return -1;
        }
        int Count(int n) => Mathf.Max(1, Mathf.RoundToInt(n * (_owner != null ? _owner.Density : 1f) * FxScale.Count));
        // The draw boundary one particle belongs to — blend × book, no other particle attribute.
        static int MeshOf(int blend, bool book) => ((blend == NORMAL ? 0 : blend == 1 ? 1 : 2) << 1) + (book ? 1 : 0);

        // ---- emitters: where an EVENT puts motes ----

        /// <summary>One mote.</summary>
        public int Emit(Vector3 at, Vector3 vel, in P2Spec s)
        {
            return Spawn(at, vel, s, FxScale.W * FxScale.Size, FxScale.Life, at, false);
        }

        /// <summary>An outward cone burst. speed + (0..spread)·speed is jittered per mote.</summary>
        public void Burst(Vector3 at, int n, in P2Spec s, Vector3 dir, float cone, float spread = 0f)
        {
            // Count applies Density and the global count scale with a floor of one, so a burst of
            // 10 at Density 0.5 and scale 1 gives 5, and even a tiny density still gives a single
            // mote.
            int count = Count(n); float w = FxScale.W * FxScale.Size, lf = FxScale.Life;
            var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            for (int k = 0; k < count; k++)
            {
                Vector3 dd = RandDir();
                // A cone of 2 or more leaves the direction uniform over the sphere; below that the
                // random direction is pulled toward `dir`, so cone 1 is a half-way slerp and cone
                // 0 is the axis itself.
                if (cone < 2f)
                {
                    dd = Vector3.Slerp(d, dd, Mathf.Clamp01(cone * 0.5f));
                    // Flipping to the forward hemisphere keeps any mote from leaving backwards off
                    // the cone axis.
                    if (Vector3.Dot(dd, d) < 0f) dd = -dd;       // no reflected scatter
                }
                float sp = s.Speed * (1f + S() * s.SpeedJit);
                var o = at + (spread > 0f ? RandDir() * spread * w * R() : Vector3.zero);
                // A full pool ends the burst early; every later Spawn would fail the same way.
                if (Spawn(o, dd * sp, s, w, lf, at, false) < 0) return;
            }
        }

        /// <summary>A ring of motes centred on `at`, flying outward in the plane normal to `normal`.</summary>
        public void RingBurst(Vector3 at, int n, in P2Spec s, Vector3 normal, float radius = 0f)
        {
            int count = Count(n); float w = FxScale.W * FxScale.Size, lf = FxScale.Life;
            var nrm = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            // The reference axis swaps to right when the normal is nearly vertical, so the cross
            // product never collapses toward zero length.
            var h = nrm; var ref0 = Mathf.Abs(h.y) < 0.9f ? Vector3.up : Vector3.right;
            var u = Vector3.Cross(h, ref0).normalized; var wgt = Vector3.Cross(nrm, u).normalized;
            for (int k = 0; k < count; k++)
            {
                // The jitter is at most 0.6 of one slot, so motes stay evenly spread and never
                // swap order around the ring. With 8 motes, mote 2 lands between 90 and 117
                // degrees.
                float a = (k + R() * 0.6f) / count * Mathf.PI * 2f;
                var dir = u * Mathf.Cos(a) + wgt * Mathf.Sin(a);
                if (Spawn(at + dir * radius * w, dir * s.Speed * (1f + S() * s.SpeedJit), s, w, lf, at, false) < 0) return;
            }
        }

        /// <summary>Motes aimed at a LIVE transform; each dies when it reaches it.</summary>
        public void Homing(Vector3 at, int n, in P2Spec s, Transform home, Vector3 offset, float k, float scatter)
        {
            int count = Count(n); float w = FxScale.W * FxScale.Size, lf = FxScale.Life;
            for (int j = 0; j < count; j++)
            {
                int i = Spawn(at + RandDir() * scatter * w * R(), RandDir() * s.Speed, s, w, lf, at, false);
                if (i < 0) return;
                ref var q = ref _p[i]; q.Home = home; q.HomeAt = offset; q.HomeK = k; q.Floor = (byte)FloorHit.None; q.Swirl = 0f;
            }
        }

        /// <summary>Standing motes circling EITHER a LIVE transform OR a fixed point. When a centre is
        /// given, `offset` is added to its position every tick; when none is, `offset` is the orbit
        /// centre itself, absolute.</summary>
        public void Orbiting(Transform centre, Vector3 offset, int n, in P2Spec s, float r, float w, float y = 0f)
        {
            // Density scales their count.
            float f = FxScale.Count * (_owner != null ? _owner.Density : 1f);
            // The density factor applies only when it isn't exactly 1; the phase step below uses
            // the adjusted n, so the ring stays evenly spaced.
            if (f != 1f) n = Mathf.Max(1, Mathf.RoundToInt(n * f));
            float wm = FxScale.W * FxScale.Size, lf = FxScale.Life;
            for (int k = 0; k < n; k++)
            {
                Vector3 o = centre != null ? centre.position + offset : offset;
                int i = Spawn(o, Vector3.zero, s, wm, lf, o, false);
                if (i < 0) return;
                ref var q = ref _p[i];
                q.Orbit = centre; q.OrbitAt = offset; q.OrbitR = r * wm; q.OrbitW = w; q.OrbitA = k * Mathf.PI * 2f / n; q.OrbitY = y * wm;
                q.Drag = 0f; q.Grav = 0f; q.Floor = (byte)FloorHit.None;
                q.Swirl = 0f;   // an orbiting mote doesn't swirl
            }
        }

        // A SUB mote never queues a floor splash — so a splash can't recurse.
        int Spawn(Vector3 at, Vector3 vel, in P2Spec s, float w, float lifeK, Vector3 origin, bool sub)
        {
            int i = Alloc();
            if (i < 0) return -1;
            // LifeJit spreads life symmetrically; a jitter of 0.5 gives a factor between 0.5 and
            // 1.5 of the spec life.
            float lf = 1f + (R() * 2f - 1f) * s.LifeJit;
            int kind = (int)s.Book;
            // Out-of-range enum values fall back to 0 here, so MeshOf, the frame table and Contact
            // only ever see indices they cover.
            if (kind < 0 || kind > 4) kind = 0;
            int blend = (int)s.Blend;
            if (blend < 0 || blend > 2) blend = 0;
            int fl = (int)s.Floor;
            if (fl < 0 || fl > 4) fl = 0;
            float a = (s.Upright ? S() * 12f : R() * 360f) * Mathf.Deg2Rad;
            // The spin sign is random and its magnitude varies from 0.5x to 1.5x the spec rate, so
            // neighbouring motes don't rotate in lockstep.
            float spin = s.Spin != 0f ? s.Spin * Mathf.Deg2Rad * (R() < 0.5f ? -1f : 1f) * (0.5f + R()) : 0f;
            bool erode = s.Erode0 > 0f || s.Erode1 > 0f;
            bool loop = kind != 0 && s.Loop;            // a looping book starts on a random frame
            _p[i] = new P
            {
                Pos = at, Vel = (vel + Vector3.up * s.Up) * w, Origin = origin, Age = 0f, Life = Mathf.Max(0.02f, s.Life * lf * lifeK),
                Size0 = s.Size0 * w * (0.8f + 0.4f * R()), Size1 = s.Size1 * w, Rc = Mathf.Cos(a), Rs = Mathf.Sin(a), Spin = spin,
                Drag = s.Drag, Grav = s.Gravity * w, Stretch = s.Stretch, Hot = s.Hot, FadeIn = s.FadeIn,
                C0 = s.C0, C1 = s.C1, Uv = Fx2Atlas.Uv(s.Sprite), Book = (byte)kind, Loop = loop,
                Fps = s.Fps > 0f ? s.Fps : 0f, Frame0 = loop ? R() * FRAMES : 0f,
                Erode0 = erode ? Mathf.Clamp01(s.Erode0) : 0f, Erode1 = erode ? Mathf.Clamp01(s.Erode1) : 0f,
                ESoft = erode ? (s.ErodeSoft > 0f ? s.ErodeSoft : 0.12f) : 1f,
                Edge = s.Edge, Swirl = s.Swirl, Flicker = s.Flicker, Bounce = s.Bounce,
                Floor = (byte)fl, Soft = s.Soft > 0f ? s.Soft * w : 0f,
                Ramp = s.Ramp < 0 ? -1 : s.Ramp, RampV = Fx2Atlas.RampV(s.Ramp),
                Seed = (uint)_r.Next(), Blend = (byte)blend, Mesh = (byte)MeshOf(blend, kind != 0), Upright = s.Upright, Sub = sub, Alive = true
            };
            return i;
        }

        /// <summary>Wipe every live mote, standing ones included.</summary>
        public void Clear()
        {
            // Listed is cleared too, or the persistent Normal lists would try to keep stale slots.
            for (int i = 0; i < _max; i++) { _p[i].Alive = false; _p[i].Listed = false; _p[i].Home = null; _p[i].Orbit = null; }
            _count = 0;
            _np = 0;
            for (int m = 0; m < MESHES; m++) _n[m] = 0;
        }

        // Keeps _count honest so Alloc's early exit is never wrong.
        void Die(ref P p) { p.Alive = false; p.Home = null; p.Orbit = null; _count--; }

        // ---- the integrator: every mote, every frame, in one array sweep ----

        public void Tick(float dt, Camera eye)
        {
            // With no camera the whole tick is skipped, so motes neither age nor move.
            if (eye == null) return;
            var ct = eye.transform;
            var cr = ct.right; var cu = ct.up; var cf = ct.forward; var cpos = ct.position;
            _floorY = _owner != null ? _owner.FloorY : 0f;

            float fade;
            Vector3 rr, rf, ref0;
            int d2;
            // The unsorted meshes are rebuilt every frame; the sorted Normal pair keeps its lists and
            // only appends motes that are not listed yet.
            for (int m = 2; m < MESHES; m++) _n[m] = 0;
            int na = _n[0], nv = _n[1];
            var la = _list[0]; var lv = _list[1];
            // Counting down the live motes lets the sweep stop at the last live slot instead of
            // walking the whole pool.
            int left = _count;
            for (int i = 0; i < _max && left > 0; i++)
            {
                if (!_p[i].Alive) continue; left--;
                ref var p = ref _p[i];
                p.Age += dt;
                // A mote dies before it moves, so the frame it expires in is never drawn.
                if (p.Age >= p.Life) { Die(ref p); continue; }

                if (p.Orbit != null || p.OrbitR > 0f)
                {
                    // Riding a live centre (or a fixed one): the position is set, not integrated.
                    p.OrbitA += p.OrbitW * dt;
                    var rc = p.Orbit;
                    Vector3 centre = (rc != null ? rc.position : Vector3.zero) + p.OrbitAt + new Vector3(Mathf.Cos(p.OrbitA) * p.OrbitR, p.OrbitY + 0.05f * Mathf.Sin(p.OrbitA * 2f), Mathf.Sin(p.OrbitA) * p.OrbitR);
                    // The orbit position is set directly, and this velocity is derived only so the
                    // stretched quad points along the path. At dt 0 the old velocity is kept,
                    // avoiding a divide by zero.
                    if (dt > 0f) p.Vel = (centre - p.Pos) / dt;   // the stretch reads the ride
                    p.Pos = centre;
                }
                else
                {
                    bool homing = p.Home != null || p.HomeK > 0f;
                    if (homing)
                    {
                        var to = (p.Home != null ? p.Home.position : Vector3.zero) + p.HomeAt - p.Pos;
                        float d = to.magnitude;
                        // Within 0.12 of the target the mote counts as arrived. Without this cut
                        // it would orbit the point while Lerp keeps steering it.
                        if (d < 0.12f) { Die(ref p); continue; }
                        // Turn toward the target, KEEPING speed (or at least 4 + k).
                        var want = to / d * Mathf.Max(p.Vel.magnitude, 4f + p.HomeK);
                        p.Vel = Vector3.Lerp(p.Vel, want, Mathf.Clamp01(p.HomeK * dt));
                    }
                    if (!p.Settled)
                    {
                        p.Vel *= Mathf.Max(0f, 1f - p.Drag * dt);
                        p.Vel.y -= p.Grav * dt;
                        if (p.Swirl != 0f && dt > 0f) Swirl(ref p, p.Swirl * dt);
                        p.Pos += p.Vel * dt;
                        // Homing motes and rising motes skip the floor test, so a mote launched
                        // upward from below the rest height isn't caught on its way up.
                        if (p.Floor != (byte)FloorHit.None && !homing && p.Vel.y <= 0f)
                        {
                            // Live size NOW.
                            float wp = p.Size0 + (p.Size1 - p.Size0) * (p.Age / p.Life);
                            float rest = _floorY + wp * REST;
                            // Contact returns false when the mote has died; continuing then keeps
                            // a dead slot out of every draw list this frame.
                            if (p.Pos.y < rest && !Contact(ref p, rest)) continue;
                        }
                    }
                }

                // Spin is COMPOSED, not integrated: the direction is kept as cos/sin and re-normalized.
                if (p.Spin != 0f && dt > 0f) Turn(ref p.Rc, ref p.Rs, p.Spin * dt);
                int md = p.Mesh;
                if (md < 2)
                {
                    // This is depth along the eye's forward axis, and the sort puts larger values
                    // first, which is far to near.
                    p.Depth = (p.Pos.x - cpos.x) * cf.x + (p.Pos.y - cpos.y) * cf.y + (p.Pos.z - cpos.z) * cf.z;
                    // The Normal lists persist across frames, so a mote is appended only once;
                    // Order later drops entries that died or whose slot was reused.
                    if (!p.Listed) { if (md == 0) la[na++] = i; else lv[nv++] = i; p.Listed = true; }
                }
                else _list[md][_n[md]++] = i;
            }
            // Impacts are spawned after the sweep so the loop never meets half-made motes, and
            // slots freed this frame can be reused.
            if (_np > 0) Flush();
            // Sorting runs even when hidden, so the carried lists stay nearly sorted for the frame
            // they show again.
            Order(0, na); Order(1, nv);

            if (Hidden)
            {
                for (int m = 0; m < MESHES; m++) _go[m].SetActive(false);
                return;
            }
            fade = _owner != null ? _owner.Glow : 1f;
            // Upright basis: the horizontal perpendicular to the eye's forward, else the eye's own right
            // when looking straight down.
            rr = Vector3.Cross(Vector3.up, cf); ref0 = rr.magnitude > 1e-3f ? rr / rr.magnitude : cr;
            rf = Vector3.Cross(cf, ref0);

            // Write every mesh's quads back to back into the shared vertex arrays, then upload its range.
            d2 = 0; for (int m = 0; m < MESHES; m++) { int n = _n[m]; var l = _list[m]; for (int k = 0; k < n; k++) Write((d2 + k) * 4, ref _p[l[k]], cr, cu, ref0, rf, cpos, cf, fade); Upload(m, d2, n); d2 += n; }
        }

        bool Contact(ref P p, float rest)
        {
            switch ((FloorHit)p.Floor)
            {
                case FloorHit.Die: Die(ref p); return false;
                case FloorHit.Splash: if (!p.Sub) Queue(ref p, K_SPLASH); Die(ref p); return false;
                case FloorHit.Bounce:
                    // Sub motes and motes already at the bounce limit settle instead of bouncing,
                    // so an impact's own motes never queue another impact.
                    if (p.Sub || p.Bounces >= MAX_BOUNCES) { Settle(ref p, rest); return true; }
                    p.Pos.y = rest; p.Vel.y = -p.Vel.y * Mathf.Clamp01(p.Bounce); p.Vel.x *= 0.7f; p.Vel.z *= 0.7f;
                    p.Bounces++;
                    // Only the first bounce queues an effect, so a mote makes at most one puff or
                    // spark pair.
                    if (p.Bounces == 1) Queue(ref p, p.Blend == NORMAL ? K_PUFF : K_SPARKS); // a soft puff vs hard sparks
                    // A rebound slower than 0.35 settles straight away, which ends endless
                    // micro-bounces.
                    if (p.Vel.y < 0.35f) Settle(ref p, rest);
                    return true;
                case FloorHit.Settle: Settle(ref p, rest); return true;
                default: return true;
            }
        }

        static void Settle(ref P p, float rest)
        {
            // SettleK records the life fraction at landing, so Write can fade the remaining life
            // from that point to zero.
            p.Pos.y = rest; p.Vel = Vector3.zero; p.Settled = true; p.SettleK = p.Age / p.Life; p.Spin = 0f; p.Swirl = 0f;
        }

        void Queue(ref P p, byte kind)
        {
            // When 48 impacts are already queued this frame, extra impacts are dropped rather than
            // growing the buffer.
            if (_np >= PEND) return;
            float k = p.Age / p.Life;
            ref var e = ref _pend[_np++];
            e.At = new Vector3(p.Pos.x, _floorY, p.Pos.z); e.Col = Color.Lerp(p.C0, p.C1, k); e.Col.a = 1f;
            e.Size = Mathf.Max(0.06f, p.Size0 + (p.Size1 - p.Size0) * k); e.Ramp = p.Ramp; e.Blend = p.Blend; e.Kind = kind;
        }

        // Up to 48 floor impacts this frame, spawned after the sweep so an impact's motes aren't ticked
        // in the frame that made them.
        void Flush()
        {
            // The count is reset before spawning. Sub motes cannot queue, so nothing appends to
            // _pend while this loop reads it.
            int m = _np; _np = 0;
            for (int k = 0; k < m; k++)
            {
                var e = _pend[k];
                float w = e.Size;
                // When a ramp supplies the colour, the tint is white so the ramp isn't darkened by
                // the source colour.
                var lit = e.Ramp >= 0 ? Color.white : e.Col;
                var lit0 = new Color(lit.r, lit.g, lit.b, 0f);
                if (e.Kind == K_SPLASH)
                {
                    var sheet = P2Spec.Flipbook(Flip.Fire, (FxBlend)e.Blend, e.Ramp, w * 1.3f, w * 2.1f, 0.34f, 0f);
                    sheet.C0 = lit; sheet.C1 = lit; sheet.Hot = 0.45f; sheet.Erode1 = 0.75f; sheet.Edge = 0.6f;
                    sheet.Gravity = -w * 2f;   // negative gravity: it rises
                    sheet.Drag = 3f; sheet.Fps = 24f; sheet.Soft = w * 0.25f; sheet.Floor = FloorHit.None;
                    // The splash sheet is spawned with w and lifeK of 1 because its sizes are
                    // already in world units taken from e.Size, and it is raised by 0.42 of its
                    // start size so it sits on the floor.
                    Spawn(new Vector3(e.At.x, e.At.y + w * 1.3f * 0.42f, e.At.z), Vector3.zero, sheet, 1f, 1f, e.At, true);
                    var sp = P2Spec.Make(Spr2.Ember, FxBlend.Add, lit, lit0, w * 0.22f, w * 0.06f, 0.5f, w * 5f);
                    sp.Ramp = e.Ramp; sp.Gravity = w * 9f; sp.Drag = 1f; sp.Hot = 0.9f; sp.Flicker = 0.5f; sp.LifeJit = 0.5f;
                    sp.Floor = FloorHit.Die;
                    for (int j = Count(3), k2 = 0; k2 < j; k2++)
                    {
                        // The vertical part is folded upward and lifted by 0.6, so embers always
                        // leave the floor upward.
                        var dd = RandDir(); dd.y = Mathf.Abs(dd.y) + 0.6f; dd.Normalize();
                        if (Spawn(e.At + Vector3.up * (w * 0.1f), dd * (sp.Speed * (1f + S() * 0.4f)), sp, 1f, 1f, e.At, true) < 0) break;
                    }
                }
                else if (e.Kind == K_SPARKS)
                {
                    var sp = P2Spec.Make(Spr2.Spark, FxBlend.Add, lit, lit0, w * 0.6f, w * 0.2f, 0.16f, w * 6f);
                    sp.Ramp = e.Ramp; sp.Stretch = 0.04f; sp.Hot = 0.8f; sp.Drag = 2.5f; sp.Gravity = w * 12f; sp.LifeJit = 0.4f; sp.Floor = FloorHit.Die;
                    for (int j = 0; j < 2; j++)
                    {
                        var dd = RandDir(); dd.y = Mathf.Abs(dd.y) * 0.8f + REST; dd.Normalize();
                        if (Spawn(e.At + Vector3.up * (w * 0.15f), dd * (sp.Speed * (1f + S() * 0.5f)), sp, 1f, 1f, e.At, true) < 0) break;
                    }
                }
                else
                {
                    var sp = P2Spec.Make(Spr2.Dust, FxBlend.Normal, new Color(e.Col.r, e.Col.g, e.Col.b, 0.35f), new Color(e.Col.r, e.Col.g, e.Col.b, 0f), w * 0.8f, w * 2.0f, 0.55f, 0f);
                    sp.Gravity = -w * 0.8f; sp.Drag = 2.5f; sp.Soft = w * 0.5f; sp.Floor = FloorHit.None;
                    Spawn(e.At + Vector3.up * (w * REST), Vector3.zero, sp, 1f, 1f, e.At, true);
                }
            }
        }

        // INSERTION-sorts one mesh's list back to front on a list carried from the previous frame:
        // camera motion is frame-to-frame coherent, so the keys are already nearly sorted and almost
        // every step is the fast exit.
        void Order(int m, int count)
        {
            var l = _list[m]; var d = _dep[m]; int c = 0;
            // This compaction removes dead motes, reused slots and motes now in another mesh,
            // keeping survivors in their old, nearly sorted order.
            for (int k = 0; k < count; k++) { int i = l[k]; if (_p[i].Alive && _p[i].Listed && _p[i].Mesh == m) { l[c] = i; d[c] = _p[i].Depth; c++; } }   // drop dead or reused slots
            _n[m] = c;
            // The swap budget caps the work in a frame with a large depth change. With 100 motes
            // it is 100 * 24 + 256 = 2656 shifts, and whatever is left unsorted settles over the
            // following frames.
            int swaps = 0, budget = c * 24 + 256;
            for (int k = 1; k < c; k++)
            {
                float key = d[k];
                // An element already no deeper than its predecessor is in place; this is the
                // common fast exit.
                if (d[k - 1] >= key) continue;
                int i = l[k]; int j = k - 1;
                while (j >= 0 && d[j] < key) { d[j + 1] = d[j]; l[j + 1] = l[j]; j--; swaps++; }
                d[j + 1] = key; l[j + 1] = i;
                if (swaps > budget) break;     // a huge change — finish nearly-sorted; settles next frame
            }
        }

        // One rotation step of a (cos, sin) pair: for a SMALL angle a 3-term series, exactly for
        // |angle| > 0.5, then re-normalized.
        static void Turn(ref float rc, ref float rs, float an)
        {
            float c, s, x, y, n;
            // Beyond half a radian the series error grows, so the exact cos and sin are used
            // instead.
            if (an > 0.5f || an < -0.5f) { c = Mathf.Cos(an); s = Mathf.Sin(an); }
            else { float u = an * an; c = 1f - u * 0.5f; s = an - u * an * (1f / 6f); }
            x = rc * c - rs * s; y = rs * c + rc * s;
            // (3 - r²) / 2 is one Newton step toward 1 / sqrt(r²), accurate when r² is near 1, so
            // the pair is pulled back onto the unit circle without a square root.
            n = (3f - (x * x + y * y)) * 0.5f; rc = x * n; rs = y * n;   // Newton, first-order — stays on the unit circle
        }

        // VORTEX: rotate the mote's position and velocity about the vertical axis through its OWN
        // origin. The velocity turns WITH the position so Vel keeps describing the motion. The turn
        // is the same form as the mote spin: small angle to 3 terms, exactly for a large one.
        static void Swirl(ref P p, float an)
        {
            float c, s, x, z, vx, vz;
            if (an > 0.5f || an < -0.5f) { c = Mathf.Cos(an); s = Mathf.Sin(an); }
            else { float u = an * an; c = 1f - u * 0.5f; s = an - u * an * (1f / 6f); }
            // The rotation is about the vertical axis through Origin, so a swirl with no
            // horizontal offset from its spawn point only turns the velocity.
            x = p.Pos.x - p.Origin.x; z = p.Pos.z - p.Origin.z;
            p.Pos.x = p.Origin.x + x * c - z * s; p.Pos.z = p.Origin.z + x * s + z * c;
            vx = p.Vel.x; vz = p.Vel.z; p.Vel.x = vx * c - vz * s; p.Vel.z = vx * s + vz * c;
        }

        // A cheap per-mote strobe: one integer hash of (age * 18 + seed) folded to a float. Deterministic
        // (Seed fixed at birth), so each mote flickers differently from its neighbour.
        static float Flick(ref P p)
        {
            // Age * 18 truncates, so the strobe value changes about 18 times a second and holds
            // steady in between.
            uint hash = (uint)(p.Age * 18f) + (p.Seed & 255u);
            uint mix = p.Seed ^ hash * 2654435769u;
            uint g = (mix ^ (mix >> 16)) * 2146121005u;
            uint f = (g ^ (g >> 15)) * 2221713035u;
            // The low 24 bits are scaled into [0, 1) because a float holds 24 bits exactly. The
            // result is then spread to 1 ± Flicker and floored at 0.
            float u = (float)((f ^ (f >> 16)) & 16777215u) * (1f / 16777216f);
            float v = 1f + p.Flicker * (u * 2f - 1f);
            return v < 0f ? 0f : v;
        }

        void Write(int v0, ref P p, Vector3 cr, Vector3 cu, Vector3 ur, Vector3 uu, Vector3 cpos, Vector3 cf, float glow)
        {
            float k = p.Age / p.Life;
            float w = p.Size0 + (p.Size1 - p.Size0) * k;
            // Fade-in is linear over the first FadeIn fraction of life, and fade-out is a
            // smoothstep over the last 45%. At k 0.775 the fade-out factor is 0.5.
            float vis = (p.FadeIn > 0f && k < p.FadeIn ? k / p.FadeIn : 1f) * (1f - Smooth(0.55f, 1f, k));
            // The Max keeps the divisor non-zero for a mote that settled at the very end of its
            // life.
            if (p.Settled) vis *= 1f - Mathf.Clamp01((k - p.SettleK) / Mathf.Max(0.001f, 1f - p.SettleK));   // fades out from the instant it lands
            Color32 col = new Color(p.C0.r + (p.C1.r - p.C0.r) * k, p.C0.g + (p.C1.g - p.C0.g) * k, p.C0.b + (p.C1.b - p.C0.b) * k, (p.C0.a + (p.C1.a - p.C0.a) * k) * vis);
            Vector3 a3 = default, b3 = default;
            // Velocity-aligned: the quad's length runs along the screen-projected velocity (half the size
            // plus speed × Stretch); its breadth stays w·0.32, perpendicular to it.
            if (p.Stretch > 0f && p.Vel.sqrMagnitude > 0.01f)
            {
                var vl = p.Vel; var tn = p.Pos - cpos; float tm = tn.magnitude; tn = tm > 1e-5f ? tn / tm : cf;
                // Removing the component along the view ray leaves the velocity as seen on screen;
                // a mote flying straight at the eye falls back to the eye's right.
                var vl2 = vl - tn * Vector3.Dot(vl, tn); float vl2m = vl2.magnitude; vl2 = vl2m > 1e-4f ? vl2 / vl2m : cr;
                a3 = vl2 * (w * 0.5f + vl2m * p.Stretch);
                b3 = Vector3.Cross(tn, vl2).normalized * w * 0.32f;
            }
            else
            {
                // A billboard w across, rotated by the (cos, sin) pair.
                float s = p.Rs; float m = w * 0.5f; float c = p.Rc * m; float q = s * m;
                if (p.Upright) { a3 = ur * c + uu * q; b3 = uu * c - ur * q; }   // upright motes use the horizontal basis
                else { a3 = cr * c + cu * q; b3 = cu * c - cr * q; }
            }

            Vector3 pc = p.Pos; int b = v0;
            _v[b] = pc - a3 - b3;
            _v[b + 1] = pc - a3 + b3;
            _v[b + 2] = pc + a3 + b3;
            _v[b + 3] = pc + a3 - b3;
            _c[b] = col; _c[b + 1] = col; _c[b + 2] = col; _c[b + 3] = col;

            // A looping book wraps mod 16 (at Fps when given, else across its life) from a random start
            // frame; a one-shot book runs 0..15 and holds the last frame. t blends the two frames.
            float t = 0f; Vector4 fr0, fr1;
            if (p.Book != 0)
            {
                int o = (p.Book - 1) * FRAMES, ph;
                if (p.Loop)
                {
                    // This wraps the frame position into 0..16. From start frame 10 at 24 fps
                    // after 0.3 s, x is 17.2 and the frame is 1.2: frame 1 blended 0.2 toward 2.
                    float x = p.Frame0 + (p.Fps > 0f ? p.Age * p.Fps : k * 16f), xw = x - Mathf.Floor(x * 0.0625f) * 16f;
                    ph = (int)xw; if (ph >= FRAMES) ph = FRAMES - 1; if (ph < 0) ph = 0; t = xw - ph; int q = (ph + 1) % FRAMES;
                    fr0 = _fr[o + ph]; fr1 = _fr[o + q];
                }
                else
                {
                    // A one-shot book clamps at 15 and blends frame 15 with itself, so it holds
                    // the last cell.
                    float x = p.Fps > 0f ? p.Age * p.Fps : k * 15f; if (x > 15f) x = 15f;
                    ph = (int)x; if (ph < 0) ph = 0; t = x - ph; int q = ph < 15 ? ph + 1 : ph;
                    fr0 = _fr[o + ph]; fr1 = _fr[o + q];
                }
            }
            else { fr0 = p.Uv; fr1 = fr0; }
            // uv0: the corner in this frame's cell (xy) and in the next frame's cell (zw).
            _uv0[b] = new Vector4(fr0.x, fr0.y, fr1.x, fr1.y);
            _uv0[b + 1] = new Vector4(fr0.x, fr0.y + fr0.w, fr1.x, fr1.y + fr1.w);
            _uv0[b + 2] = new Vector4(fr0.x + fr0.z, fr0.y + fr0.w, fr1.x + fr1.z, fr1.y + fr1.w);
            _uv0[b + 3] = new Vector4(fr0.x + fr0.z, fr0.y, fr1.x + fr1.z, fr1.y);

            var u1 = new Vector4(t, p.Erode0 + (p.Erode1 - p.Erode0) * k, p.Hot * glow, p.RampV);
            var u2 = new Vector4(p.Edge * glow, p.Soft, p.Flicker > 0f ? Flick(ref p) : 1f, p.ESoft);
            _uv1[b] = u1; _uv1[b + 1] = u1; _uv1[b + 2] = u1; _uv1[b + 3] = u1;
            _uv2[b] = u2; _uv2[b + 1] = u2; _uv2[b + 2] = u2; _uv2[b + 3] = u2;
        }

        // Upload ONE mesh's sorted quads: only its n*4 live vertices, with the triangle count cut to
        // what's live this frame.
        void Upload(int m, int off, int n)
        {
            // An empty mesh is deactivated rather than uploaded, so it costs no draw call.
            _go[m].SetActive(n > 0);
            if (n == 0) return;
            var me = _mesh[m];
            int iv = n * 4, off0 = off * 4;
            // When shrinking, triangles are cut before fewer vertices are uploaded, so no index
            // ever points past the vertex count. When growing, they are set after the vertices
            // below.
            if (iv < me.vertexCount) { me.SetTriangles(_tri, 0, n * 6, 0, false); _triN[m] = n; }
            me.SetVertices(_v, off0, iv); me.SetColors(_c, off0, iv);
            me.SetUVs(0, _uv0, off0, iv); me.SetUVs(1, _uv1, off0, iv); me.SetUVs(2, _uv2, off0, iv);
            if (_triN[m] != n) { me.SetTriangles(_tri, 0, n * 6, 0, false); _triN[m] = n; }
        }

        static float Smooth(float e0, float e1, float x) { float t = Mathf.Clamp01((x - e0) / (e1 - e0)); return t * t * (3f - 2f * t); }

        public void Dispose()
        {
            for (int m = 0; m < MESHES; m++)
            {
                if (_go[m] != null) ArenaUtil.Kill(_go[m]);
                if (_mesh[m] != null) ArenaUtil.Kill(_mesh[m]);
                if (_mat[m] != null) ArenaUtil.Kill(_mat[m]);      // our own material, not the asset — destroying it is safe
                _go[m] = null; _mesh[m] = null; _mat[m] = null;
            }
        }

        struct P
        {
            public Vector3 Pos, Vel, Origin;     // Origin: the spawn point — the swirl (vortex) pivot
            public float Age, Life, Size0, Size1, Rc, Rs, Spin, Drag, Grav, Stretch, Hot, FadeIn;
            public Color C0, C1;
            public Vector4 Uv;                    // (x,y,w,h) in the sprite sheet, resolved at spawn
            public float Fps, Frame0;             // Fps > 0 = the frame advances at ITS rate; Frame0 the looping start
            public float Erode0, Erode1, ESoft, Edge, Swirl, Flicker, Bounce, Soft, RampV, SettleK;
            public float OrbitR, OrbitW, OrbitA, OrbitY;
            public float Depth;                  // view-space depth scratch for the sort
            public Transform Home, Orbit;
            public Vector3 HomeAt, OrbitAt;       // offsets added to the target's position (absolute when there is none)
            public float HomeK;
            public uint Seed;
            public int Ramp;
            public byte Blend, Book, Floor, Bounces, Mesh;
            public bool Alive, Listed, Loop, Settled, Sub, Upright;
        }

        struct Pend
        {
            public Vector3 At; public Color Col; public float Size; public int Ramp; public byte Blend, Kind;
        }
    }
}
