using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Arena.Fx
{
    /// <summary>
    /// The heat-haze / distortion system of the FX2 pass. ONE RGHalf render texture -- a quarter of
    /// the camera's size, cleared to (0,0,0,0) every frame -- holds a fixed set of distortion records
    /// (rings, hazes, lenses, bulges). Every record is drawn as a quad with the camera's view and
    /// projection matrices, and the whole pass is recorded onto ONE reused CommandBuffer
    /// (SetRenderTarget -> ClearRenderTarget -> SetViewProjectionMatrices -> SetGlobalMatrix ->
    /// DrawMesh per record -> ExecuteCommandBuffer).
    ///
    /// HARD BUDGET: at most MAX live records, counted by LiveCount.
    ///
    /// SCALE: record sizes are multiplied by FxScale.W * FxScale.Size at spawn, and lifetimes by
    /// FxScale.Life.
    /// </summary>
    public sealed class Fx2Distort : IDisposable
    {
        public const int MAX = 16;

        const int KRing = 0, KHaze = 1, KLens = 2, KBulge = 3;

        // orientation of a ring lying flat on the ground
        static readonly Quaternion Flat = Quaternion.AngleAxis(90f, Vector3.right);

        // shader property ids
        static readonly int IdMode = Shader.PropertyToID("_DMode"), IdP0 = Shader.PropertyToID("_DP0"),
            IdP1 = Shader.PropertyToID("_DP1"), IdCentre = Shader.PropertyToID("_DCentre");
        static readonly int IdVP = Shader.PropertyToID("_Fx2DistortVP"), IdCamR = Shader.PropertyToID("_Fx2DistortCamR"),
            IdCamU = Shader.PropertyToID("_Fx2DistortCamU"), IdScr = Shader.PropertyToID("_Fx2DistortScr");

        readonly Fx2 _owner;
        readonly Shader _sh;
        readonly Mesh _quad;            // the one shared full-size unit quad, re-oriented per record
        readonly CommandBuffer _cmd;
        readonly bool _formatOk, _blendOk;   // RGHalf rendertarget + blend on it -- HW checks

        RenderTexture _rt;
        Material[] _mat = new Material[MAX];
        string _logged;                 // the one "why it is off" line per transition, never per frame
        bool _disposed, _createFailed;

        struct Item
        {
            public bool Alive;
            public bool Ground;        // the ring lies flat on the ground instead of facing the camera
            public int Kind;           // KRing / KHaze / KLens / KBulge
            public int Gen;            // wrapping spawn counter -- the external handle's generation
            public Vector3 At;         // world centre
            public float A, B;         // radii, WORLD scale (ring: r0/r1; haze/lens/bulge: radius in A)
            public float W;            // the scale factor taken at spawn
            public float Strength;     // displacement at age 0
            public float Life, Age;    // seconds
            public float Rise;         // haze: rise factor
            public float Seed;         // per-record noise phase offset, so wisps never beat in unison
        }
        readonly Item[] _it = new Item[MAX];
        int _next;                      // round-robin slot hint
        readonly System.Random _r = new System.Random(53);

        public RenderTexture Target { get { return OffReason() == null ? _rt : null; } }
        public bool Drawn { get; private set; }
        public int LiveCount { get { int n = 0; for (int i = 0; i < MAX; i++) if (_it[i].Alive) n++; return n; } }

        public Fx2Distort(Fx2 owner, Transform parent)
        {
            _owner = owner;
            _sh = Resources.Load<Shader>("ArenaFx2Distort");
            if (_sh == null) Debug.LogError("[FX2] shader ArenaFx2Distort missing from Arena/Resources -- the distortion stays off");
            _formatOk = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGHalf);
            _blendOk = _formatOk && SystemInfo.SupportsBlendingOnRenderTextureFormat(RenderTextureFormat.RGHalf);
            _cmd = new CommandBuffer { name = "arena-fx2-distort" };
            // the shared quad: unit, centred, facing +Z -- re-oriented per record by the draw matrix
            _quad = new Mesh { name = "fx2-distort-quad" };
            _quad.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f,  0.5f, 0f),
                new Vector3( 0.5f,  0.5f, 0f), new Vector3( 0.5f, -0.5f, 0f)
            };
            _quad.uv = new Vector2[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            _quad.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
            _quad.RecalculateBounds();
        }

        /// <summary>Why the distortion is off right now, or null when it can draw. The one place that
        /// decides -- every Spawn refusal and every Render skip goes through this.</summary>
        string OffReason()
        {
            if (_disposed) return "disposed";
            if (_sh == null) return "shader ArenaFx2Distort missing";
            if (!_formatOk) return "RGHalf render textures unsupported";
            if (!_blendOk) return "no blending on RGHalf render textures";
            if (_createFailed) return "the RGHalf target could not be created";
            if (_owner != null && _owner.Tier >= 2) return "LOW tier";
            if (_owner != null && _owner.Distortion <= 0f) return "distortion gain 0";
            return null;
        }

        // ---- spawn helpers ----
        // A refused record returns -1 (invalid), so a caller that holds the handle stays correct
        // without knowing why.

        /// <summary>A HEAT RING around "at" that starts at r0 and expands to r1 (world metres) while
        /// its displacement fades.</summary>
        public int Ring(Vector3 at, float r0, float r1, float strength, float life, bool ground = false)
        {
            int i = Slot(KRing, at, strength, life);
            if (i < 0) return -1;
            // Radii become world size here using the spawn-time scale W. A later FxScale change
            // does not resize live records.
            _it[i].A = Mathf.Max(0f, r0) * _it[i].W;
            // The outer radius is never below r0, so the ring only grows. With r0 = 2 and r1 = 1,
            // both A and B end up at 2 * W.
            _it[i].B = Mathf.Max(r0, r1) * _it[i].W;
            _it[i].Ground = ground;
            // The handle packs generation and slot as Gen * MAX + i; Gen is masked to 22 bits, so
            // the largest handle is 0x3FFFFF * 16 + 15, which still fits in a positive int.
            // Index() decodes it with % and / MAX.
            return _it[i].Gen * MAX + i;
        }

        /// <summary>A RISING HEAT-HAZE WISP: a soft patch of displacement; "rise" scales how far it
        /// drifts up.</summary>
        public int Haze(Vector3 at, float size, float strength, float life, float rise = 1f)
        {
            int i = Slot(KHaze, at, strength, life);
            if (i < 0) return -1;
            _it[i].A = Mathf.Max(0.01f, size) * _it[i].W;
            _it[i].Rise = rise;
            return _it[i].Gen * MAX + i;
        }

        /// <summary>An IMPACT FLICKER of the given radius around "at".</summary>
        public int Lens(Vector3 at, float radius, float strength, float life)
        {
            int i = Slot(KLens, at, strength, life);
            if (i < 0) return -1;
            _it[i].A = Mathf.Max(0.01f, radius) * _it[i].W;
            return _it[i].Gen * MAX + i;
        }

        /// <summary>An OUTWARD PULSE of the given radius that decays over its life.</summary>
        public int Bulge(Vector3 at, float radius, float strength, float life)
        {
            int i = Slot(KBulge, at, strength, life);
            if (i < 0) return -1;
            _it[i].A = Mathf.Max(0.01f, radius) * _it[i].W;
            return _it[i].Gen * MAX + i;
        }

        /// <summary>Slide a live record's centre with its source. An invalid / dead external id is a
        /// silent no-op.</summary>
        public void Move(int id, Vector3 at)
        {
            int i = Index(id);
            if (i >= 0) _it[i].At = at;
        }

        /// <summary>End a record NOW. A STALE id (already expired and re-spawned) is left well alone.</summary>
        public void Kill(int id)
        {
            int i = Index(id);
            if (i >= 0) _it[i].Alive = false;
        }

        int Index(int id)
        {
            if (id < 0) return -1;
            int i = id % MAX;
            // A handle matches only while the slot is alive and its generation equals id / MAX. An
            // expired or recycled slot therefore rejects old ids. A negative id never reaches the
            // modulo.
            return (_it[i].Alive && _it[i].Gen == id / MAX) ? i : -1;
        }

        /// <summary>Claim a record slot: a dead slot first, else the live one nearest its end; either
        /// way the generation counter is bumped so old handles go stale.</summary>
        int Slot(int kind, Vector3 at, float strength, float life)
        {
            if (OffReason() != null) return -1;
            // dead slot first
            int pick = -1;
            // The search starts at _next, so dead slots are reused round-robin rather than always
            // taking slot 0.
            for (int t = 0; t < MAX; t++) { int i = (_next + t) % MAX; if (!_it[i].Alive) { pick = i; break; } }
            // With every slot live, the record with the highest Age/Life ratio is replaced. For
            // example, Age 0.9 of Life 1.0 (0.9) loses before Age 1 of Life 2 (0.5). The 0.0001
            // floor only guards the division.
            if (pick < 0)  // all live: recycle the slot nearest its end
            {
                float worst = -1f;
                for (int i = 0; i < MAX; i++)
                {
                    float m = _it[i].Age / Mathf.Max(0.0001f, _it[i].Life);
                    if (m > worst) { worst = m; pick = i; }
                }
            }
            _next = (pick + 1) % MAX;
            _it[pick].Alive = true;
            _it[pick].Kind = kind;
            _it[pick].At = at;
            _it[pick].Strength = strength;
            // Life is floored at 0.02 s after scaling, so Render's Age / Life never divides by
            // zero and a record lasts at least one short tick.
            _it[pick].Life = Mathf.Max(0.02f, life * FxScale.Life);
            _it[pick].Age = 0f;
            // Ground and Rise are reset here because slots are reused. Without this a Haze or Lens
            // would inherit a previous ring's flat flag or rise factor.
            _it[pick].Ground = false;
            _it[pick].Rise = 1f;
            _it[pick].W = FxScale.W * FxScale.Size;
            _it[pick].Seed = (float)_r.NextDouble() * 10f;
            // The generation wraps at 22 bits so Gen * MAX stays below int.MaxValue. Bumping it on
            // every claim makes any handle from the slot's previous record fail the Gen check in
            // Index().
            _it[pick].Gen = (_it[pick].Gen + 1) & 0x3FFFFF;
            return pick;
        }

        /// <summary>Advance the live records by dt; a record ends when its age reaches its life. The
        /// camera is not needed by the kinematics, which is why the param stays unused.</summary>
        public void Tick(float dt, Camera eye)
        {
            for (int i = 0; i < MAX; i++)
            {
                if (!_it[i].Alive) continue;
                _it[i].Age += dt;
                // A record dies on the tick where Age reaches Life, so Render never sees age above
                // 1 for it.
                if (_it[i].Age >= _it[i].Life) _it[i].Alive = false;
            }
        }

        /// <summary>Drop every record (scene rebuild): the next frame starts from a transparent texture.</summary>
        public void Clear()
        {
            for (int i = 0; i < MAX; i++) _it[i].Alive = false;
            Drawn = false;
        }

        // ---- the renderer ----

        /// <summary>THE RENDERER: clear the target and draw every live record with the camera's view +
        /// projection. After this returns Target holds the frame's distortion until the next call.</summary>
        public void Render(Camera eye)
        {
            Drawn = false;
            string why = OffReason();
            if (why != null)
            {
                // The reason is logged only when it changes, giving one line per on/off
                // transition. A disposed instance stays silent.
                if (!_disposed && why != _logged) { _logged = why; Debug.Log("[FX2] distortion off: " + why); }
                // When the pass turns off mid-run, for example after a tier change, the texture is
                // released. Ensure recreates it once the pass is on again.
                if (_rt != null) ReleaseTarget();    // gone off mid-run (tier flip): give the texture back
                return;
            }
            _logged = null;
            if (eye == null) return;
            int live = 0; for (int i = 0; i < MAX; i++) if (_it[i].Alive) live++;
            // With no live records the texture is neither cleared nor drawn, and Drawn stays
            // false, so Target holds stale content.
            if (live == 0) return;                   // nothing to draw
            // 1/4 of the camera's target texture (or of the screen when it has none), floored so a
            // sliver viewport still gets a usable target
            RenderTexture cam = eye.targetTexture;
            int camW = cam != null ? cam.width  : Screen.width,
                camH = cam != null ? cam.height : Screen.height;
            if (camW <= 0 || camH <= 0) return;      // a zero dimension -- nothing to view
            // Quarter size with an 8-pixel floor. For example, 1920 x 1080 gives 480 x 270, and a
            // 20 x 20 viewport still gets 8 x 8.
            if (!Ensure(Mathf.Max(8, camW / 4), Mathf.Max(8, camH / 4))) return;

            Matrix4x4 view = eye.worldToCameraMatrix, proj = eye.projectionMatrix;
            // GL.GetGPUProjectionMatrix with renderIntoTexture true flips Y where the platform
            // needs it for texture targets. The shader reads this form through _Fx2DistortVP,
            // while SetViewProjectionMatrices still receives the raw matrices.
            Matrix4x4 vp = GL.GetGPUProjectionMatrix(proj, true) * view;   // render-target convention
            Transform cf = eye.transform;
            Vector3 cp = cf.position, cr = cf.right, cu = cf.up;
            float gain = _owner != null ? Mathf.Max(0f, _owner.Distortion) : 1f;

            _cmd.Clear();
            _cmd.SetRenderTarget(_rt);
            // Cleared to zero displacement, so every pixel no record covers leaves the scene
            // undistorted.
            _cmd.ClearRenderTarget(false, true, Color.clear);          // colour only: every record draws displacement
            _cmd.SetViewProjectionMatrices(view, proj);                // the camera's REAL matrices
            _cmd.SetGlobalMatrix(IdVP, vp);                            // ...and their shader form for world->clip
            _cmd.SetGlobalVector(IdCamR, new Vector4(cr.x, cr.y, cr.z, 0f));
            _cmd.SetGlobalVector(IdCamU, new Vector4(cu.x, cu.y, cu.z, 0f));
            // The camera aspect ratio is width / height, e.g. 1920 / 1080 ≈ 1.78. camH is known to
            // be positive from the check above.
            _cmd.SetGlobalVector(IdScr, new Vector4((float)camW / camH, 0f, 0f, 0f));

            for (int i = 0; i < MAX; i++)
            {
                if (!_it[i].Alive) continue;
                Material m = Mat(i);
                if (m == null) continue;
                float age = Mathf.Clamp01(_it[i].Age / _it[i].Life);
                Vector3 at = _it[i].At;
                Matrix4x4 mtx;
                Vector4 p0, p1 = new Vector4(_it[i].Seed, 0f, 0f, 0f);
                int kind = _it[i].Kind;
                switch (kind)
                {
                    case KRing:
                    {
                        // expands from its inner to its full radius over the lifetime, eased so the
                        // radius move reads as a decelerating push; the displacement fades over the same life
                        float e = 1f - (1f - age) * (1f - age) * (1f - age);
                        float innerW = Mathf.Lerp(_it[i].A, _it[i].B, e);
                        // The tube width is 14% of the radius span, floored at 0.18 * W. With A =
                        // 1, B = 5 and W = 1, the tube is 0.56.
                        float tube = Mathf.Max((_it[i].B - _it[i].A) * 0.14f, 0.18f * _it[i].W);
                        // The quad extends 1.5 tubes past B so the soft edge at full radius is not
                        // cut off by the quad border.
                        float outer = Mathf.Max(_it[i].B + tube * 1.5f, 0.01f);
                        // The 0.06 ramp fades the ring in over the first 6% of its life so it does
                        // not pop on. The power curve then fades it to zero at age 1.
                        float fade = Mathf.Pow(1f - age, 1.4f) * Mathf.Clamp01(age / 0.06f);
                        if (_it[i].Ground)
                        {
                            // lies FLAT on the ground, lifted slightly above it
                            at += Vector3.up * 0.02f;
                            mtx = Matrix4x4.TRS(at, Flat, new Vector3(outer * 2f, outer * 2f, 1f));
                        }
                        else
                        {
                            mtx = Matrix4x4.TRS(at, Facing(at, cp, cu), new Vector3(outer * 2f, outer * 2f, 1f));
                        }
                        // The radii are passed as fractions of the outer radius, so the shader
                        // works in quad-local 0..1 space.
                        p0 = new Vector4(innerW / outer, tube / outer, _it[i].Strength * fade * gain, 0f);
                        break;
                    }
                    case KHaze:
                    {
                        float size = _it[i].A;
                        // born quickly, lingers, gone before Life does
                        float fade = Mathf.Clamp01(age / 0.15f) * (1f - Mathf.Clamp01((age - 0.65f) / 0.35f));
                        // The centre is raised by a bit over half the height so the rising patch
                        // does not sink into the surface it starts from.
                        at += Vector3.up * size * 0.55f;                 // lower edge pinned for the rise
                        mtx = Matrix4x4.TRS(at, Facing(at, cp, cu), new Vector3(size, size * 1.6f, 1f));
                        p0 = new Vector4(_it[i].Strength * fade * gain, 0.45f * _it[i].Rise, 0f, 0f);
                        break;
                    }
                    case KLens:
                    {
                        // The drawn size is three times the radius, and 1/3 is passed in p0.z.
                        float size = _it[i].A * 3f;
                        float fade = Mathf.Clamp01(age / 0.12f) * (1f - Mathf.Clamp01((age - 0.75f) / 0.25f));
                        mtx = Matrix4x4.TRS(at, Facing(at, cp, cu), new Vector3(size * 2f, size * 2f, 1f));
                        p0 = new Vector4(_it[i].Strength * fade * gain, 0.14999999f, 1f / 3f, 0f);
                        break;
                    }
                    default:  // KBulge
                    {
                        float size = _it[i].A;
                        float fade = Mathf.Clamp01(age / 0.10f) * (1f - Mathf.Clamp01((age - 0.70f) / 0.30f));
                        mtx = Matrix4x4.TRS(at, Facing(at, cp, cu), new Vector3(size * 2f, size * 2f, 1f));
                        p0 = new Vector4(_it[i].Strength * fade * gain, 0f, 0f, 0f);
                        break;
                    }
                }
                // Each slot has its own Material because the command buffer records the material
                // by reference. A single shared material would make every DrawMesh use the last
                // record's properties.
                m.SetFloat(IdMode, _it[i].Kind);
                m.SetVector(IdP0, p0);
                m.SetVector(IdP1, p1);
                m.SetVector(IdCentre, new Vector4(at.x, at.y, at.z, 0f));
                _cmd.DrawMesh(_quad, mtx, m, 0, 0);                        // one reused command buffer
            }

            // executing the buffer changes the ACTIVE RenderTexture -- restore it afterwards
            RenderTexture prevRT = RenderTexture.active;
            Graphics.ExecuteCommandBuffer(_cmd);
            // Restoring the active RenderTexture keeps later immediate-mode rendering targeting
            // what it expected.
            RenderTexture.active = prevRT;
            Drawn = true;
        }

        /// <summary>A world-space orientation that looks from the camera position toward "at", with
        /// the camera's up as up.</summary>
        static Quaternion Facing(Vector3 at, Vector3 cpos, Vector3 cup)
        {
            Vector3 view = at - cpos;
            // When the camera sits on the centre, LookRotation has no direction, so identity is
            // used instead.
            return view.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(view, cup) : Quaternion.identity;
        }

        Material Mat(int i)
        {
            if (_mat[i] == null && _sh != null) { _mat[i] = new Material(_sh) { name = "fx2-distort-" + i }; }
            return _mat[i];
        }

        /// <summary>The distortion texture, 1/4 of the camera's size: RGHalf (the .xy screen displacement),
        /// bilinear filter, clamped, no mips, no MSAA. Re-created only when the size changes.</summary>
        bool Ensure(int w, int h)
        {
            // The texture is reused while its size matches and it is still created. IsCreated
            // catches a texture lost underneath, for example after a device reset.
            if (_rt != null && _rt.width == w && _rt.height == h && _rt.IsCreated()) return true;
            ReleaseTarget();
            _rt = new RenderTexture(w, h, 0, RenderTextureFormat.RGHalf, RenderTextureReadWrite.Linear)
            {
                name = "arena-fx2-distort",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                antiAliasing = 1,
            };
            if (!_rt.Create())
            {
                Debug.LogError("[FX2] the distortion target (RGHalf " + w + " x " + h + ") could not be created -- the distortion stays off");
                // _createFailed is never cleared, so after one failed creation the distortion
                // stays off for this instance's lifetime.
                ArenaUtil.Kill(_rt); _rt = null; _createFailed = true; return false;
            }
            return true;
        }

        void ReleaseTarget()
        {
            if (_rt == null) return;
            _rt.Release();
            ArenaUtil.Kill(_rt);
            _rt = null;
        }

        public void Dispose()
        {
            // A second Dispose call does nothing. Without this guard the command buffer would be
            // released twice.
            if (_disposed) return;
            _disposed = true;
            Drawn = false;
            ReleaseTarget();
            for (int i = 0; i < MAX; i++)
            {
                if (_mat[i] != null) ArenaUtil.Kill(_mat[i]);
                _mat[i] = null;
                _it[i].Alive = false;
            }
            if (_quad != null) ArenaUtil.Kill(_quad);
            _cmd.Release();
        }
    }
}
