using Buddies.Arena.Fx;
using Buddies.Habitat.Stage;
using UnityEngine;
using Rendering=UnityEngine.Rendering;

namespace Buddies.Arena.Stage
{
    // The camera between the fighters and the room: ONE fullscreen quad on its own top layer,
    // drawn once by its own top-rank camera, blitting the battle RT with effects on top. Nothing
    // judges the contest elsewhere; every effect here is timing, never an outcome.
    [DefaultExecutionOrder(200)]
    public sealed class ArenaPresent : MonoBehaviour
    {
        public const int Layer = 28;

        public ValeView View;
        public bool ReduceMotion;
        public const float MAX_FLASH = 0.45f;
        public bool Muted;
        // ONE hit rule (the ladder's ceiling is what this was calibrated against): a single
        // strike may peak this hard and nothing outside a shunt piles any more on top.
        public float MaxFlash = 0.45f;
        // What Juice built the flash constants against; a chip that tunes an amount hard (0.22)
        // trims its flash by G = peak<=0.22 ? 1 : 0.22/peak - never boosted, so it lands exactly
        // where the verified chip said it would.
        public float FlashGain = 1f;
        public float AberrationGain = 1f;

        private UnityEngine.Color _flashC = UnityEngine.Color.white, _linesCol = UnityEngine.Color.white;
        private float _flashDecay = 5.5f, _caDecay = 8f;
        private Vector2 _zoomAt = new Vector2(0.5f, 0.5f);
        private float _zoomDecay = 7f;
        private UnityEngine.Color _vigC = UnityEngine.Color.black;
        private Vector2 _linesAt = new Vector2(0.5f,0.5f);
        private float _linesDecay = 3f;
        private readonly float[] _flashTimes = new[] { -9f, -9f, -9f, -9f };
        private float _lastImpact = -9f;
        private float _flash, _ca, _zoom, _vig, _vigWant, _vigPulse, _impact, _desat, _desatWant, _lines, _lt;
        private int _impactFrames;
        public float Clock { get; private set; }
        public int FlashesDropped { get; private set; }

        private static readonly int IdMain = Shader.PropertyToID("_MainTex"),
            IdBloom = Shader.PropertyToID("_Bloom"), IdBloomK = Shader.PropertyToID("_BloomK"),
            IdFlash = Shader.PropertyToID("_Flash"), IdCA = Shader.PropertyToID("_CA"),
            IdZoom = Shader.PropertyToID("_Zoom"), IdVig = Shader.PropertyToID("_Vig"),
            IdImpact = Shader.PropertyToID("_Impact"), IdDesat = Shader.PropertyToID("_Desat"),
            IdLines = Shader.PropertyToID("_Lines"), IdLTime = Shader.PropertyToID("_LTime"),
            IdFx2Distort = Shader.PropertyToID("_Fx2Distort"),
            IdFx2DistortK = Shader.PropertyToID("_Fx2DistortK"),
            IdLinesCol = Shader.PropertyToID("_LinesCol");
        private const string KwFx2 = "_FX2";
        // [Fx2On] toggles the _FX2 keyword plus the three grading lines; Distort is the
        // source of the distort input (null = neutral).
        public bool Fx2On; public Fx2Distort Distort;
        bool _fx2Kw;

        private Camera _cam; private Transform _quad;
        // ONE material for the present: the composite IS the screen paint, only the grading
        // lines ride on it. The _FX2 keyword is the whole behaviour delta.
        private Material _mat;

        // ------------------------------------------------------------------ build
        public void Init(ValeView view)
        {
            View = view; view.Present = false;
            // The room camera stops drawing layer 28, so it never renders the present quad into
            // the battle RT.
            if (view.Cam != null) view.Cam.cullingMask &= ~(1 << Layer);
            var host = new GameObject("arena-present"); host.transform.SetParent(transform, false);
            // Kept far below the world so that nothing else falls in this camera's 0.1 to 10 clip
            // range; its mask already limits it to layer 28.
            host.transform.position = new Vector3(0, -7000, 0);
            _cam = host.AddComponent<Camera>();
            _cam.orthographic = true; _cam.orthographicSize = 1f; _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Color.black; _cam.cullingMask = 1 << Layer; _cam.nearClipPlane = 0.1f;
            // Depth 10 draws after the lower-depth room camera.
            _cam.farClipPlane = 10f; _cam.depth = 10f;

            var shader = Resources.Load<Shader>("ArenaComposite");
            if (shader == null) Debug.LogError("[ARENA] shader ArenaComposite missing from Arena/Resources");
            _mat = new Material(shader) { name = "arena-composite" };

            var q = new GameObject("arena-present-quad") { layer = Layer };
            q.transform.SetParent(host.transform, false); q.transform.localPosition = new Vector3(0, 0, 1f);
            var mesh = new Mesh { name = "arena-present-quad",
                vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                    new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) },
                uv = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 } };
            q.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = q.AddComponent<MeshRenderer>(); mr.sharedMaterial = _mat;
            mr.shadowCastingMode = Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            _quad = q.transform;
        }

        // Each caller says how hard a hit hits. Two strong flashes can pile the same instant -
        // a third need not add a whole-screen whiteout - so strong flashes inside 1s of TWO
        // others are dropped and counted; a weak chip still stands out.
        public bool Flash(Color c, float amount, float decay = 5.5f)
        {
            // Reduce-motion drops the flash entirely and returns false, so no time slot is taken.
            // Gain is applied before the strength test, so a trimmed chip can fall under the 0.12
            // threshold and pass.
            if (ReduceMotion) return false; amount *= FlashGain;
            float now = Clock; int recent = 0;
            // The ring holds four timestamps seeded at -9, so no slot counts as recent until a
            // flash has been recorded.
            for (int i = 0; i < _flashTimes.Length; i++) if (now - _flashTimes[i] < 1f) recent++;
            // Only strong flashes are refused once two landed within the last second; one of 0.12
            // or less always passes and still takes a slot.
            if (recent >= 2 && amount > 0.12f) { FlashesDropped++; return false; }
            _flashTimes[_flashIdx] = now; _flashIdx = (_flashIdx + 1) % _flashTimes.Length;
            // Max, not sum: a weaker flash never dims one already showing, but the newest colour
            // and decay always win.
            _flashC = c; _flash = Mathf.Max(_flash, Mathf.Clamp(amount, 0, MaxFlash)); _flashDecay = decay; return true;
        }
        int _flashIdx;
        /// <summary>
        /// The decay is a rate, so the kick fades linearly to zero over the given seconds; for
        /// example 0.3 over 0.15s decays at 2 per second. The 0.02 floor keeps seconds of zero from
        /// dividing by zero.
        /// </summary>
        public void Aberration(float amount, float seconds) { amount *= AberrationGain; _ca = Mathf.Max(_ca, amount); _caDecay = amount / Mathf.Max(0.02f, seconds); }
        /// <summary>
        /// The larger magnitude wins whichever its sign. The centre and the rate always follow the
        /// latest call, even when its amount loses.
        /// </summary>
        public void Zoom(Vector2 uv, float amount, float seconds) { if (ReduceMotion) return; _zoomAt = uv; _zoom = Mathf.Abs(amount) > Mathf.Abs(_zoom) ? amount : _zoom; _zoomDecay = Mathf.Abs(amount) / Mathf.Max(0.02f, seconds); }
        public void Vignette(Color c, float amount) { _vigC = c; _vigWant = Mathf.Clamp01(amount); }
        public void VignettePulse(float k) { _vigPulse = Mathf.Max(_vigPulse, k); }
        // >=1s between frames: two freezes two beats apart would read as dead air
        public bool ImpactFrame(int frames)
        { if (ReduceMotion || Clock - _lastImpact < 1f) return false; _lastImpact = Clock; _impactFrames = Mathf.Max(_impactFrames, frames); return true; }
        public void Desaturate(float amount) { _desatWant = Mathf.Clamp01(amount); }
        /// <summary>
        /// The 0.05s floor caps the rate: 1.0 over 0s fades at 20 per second. This overload resets
        /// the colour to white.
        /// </summary>
        public void SpeedLines(Vector2 uv, float amount, float seconds) { _linesAt = uv; _lines = Mathf.Max(_lines, amount); _linesDecay = amount / Mathf.Max(0.05f, seconds); _linesCol = Color.white; }
        public void SpeedLines(Vector2 uv, float amount, float seconds, Color col) { SpeedLines(uv, amount, seconds); _linesCol = col; }
        // end of a contest: the next one starts from paint, not from its ghost
        public void Clear() { _flash = _ca = _zoom = _vig = _vigWant = _impact = _desat = _desatWant = _lines = 0f; _impactFrames = 0; }

        // ------------------------------------------------------------------ tick
        public void Advance(float real)
        {
            // The step is capped at 0.05s, so after a hitch effects fade by at most one 20fps step
            // instead of vanishing. Clock, which the flash and freeze spacing read, advances by
            // the same capped step.
            float dt = Mathf.Min(0.05f, real); Clock += dt; _lt += dt;
            // The fade scales with the current level, with a floor of 0.3. A bright flash drops
            // fast at first, then fades linearly at decay*0.3 per second, so it still reaches
            // zero.
            _flash = Mathf.Max(0, _flash - _flashDecay * dt * Mathf.Max(0.3f, _flash));
            _ca = Mathf.Max(0, _ca - _caDecay * dt);
            _zoom = Mathf.MoveTowards(_zoom, 0, _zoomDecay * dt);
            // Eases toward the target, covering about 4*dt of the gap per frame. Min(1) stops it
            // overshooting on a long step.
            _vig += (_vigWant - _vig) * Mathf.Min(1f, dt * 4f);
            _vigPulse = Mathf.Max(0, _vigPulse - dt * 2.2f);
            _desat += (_desatWant - _desat) * Mathf.Min(1f, dt * 6f);
            _lines = Mathf.Max(0, _lines - _linesDecay * dt);
            // An impact lasts a whole number of Advance calls, not a stretch of seconds. Frames
            // counts ticks.
            if (_impactFrames > 0) { _impact = 1f; _impactFrames--; } else _impact = 0f;
        }

        private void LateUpdate() { Apply(); }

        // The battle setter: uniforms, quad and camera rect from the RT, plus the _FX2 keyword.
        void Apply()
        {
            if (View == null || _mat == null) return;
            var rt = View.Target; if (rt == null) return;
            _cam.rect = View.Viewport;
            // The quad is 2 units tall to fill the ortho size-1 camera. Its width follows the RT
            // aspect, so a 1920x1080 target gives 3.56x2 and the image is never stretched.
            _quad.localScale = new Vector3(2f * rt.width / rt.height, 2f, 1f);
            _mat.SetTexture(IdMain, rt);
            var bt = View.BloomTarget; float bk = View.BloomAmount;
            // The strength is zeroed but the old bloom texture stays bound. The 0.001 cut treats a
            // near-zero amount as off.
            if (bt != null && bk > 0.001f) { _mat.SetTexture(IdBloom, bt); _mat.SetFloat(IdBloomK, bk); }
            else _mat.SetFloat(IdBloomK, 0f);
            // The _FX2 behaviour flips in place - the keyword is the only delta from the
            // composite surface, so toggling it IS the mode switch
            if (Fx2On != _fx2Kw) { _fx2Kw = Fx2On; if (Fx2On) _mat.EnableKeyword(KwFx2); else _mat.DisableKeyword(KwFx2); }
            if (Fx2On) ApplyFx2(rt);
            if (Muted)
            {
                // Muted writes neutral values but leaves the effect state running, so unmuting
                // shows whatever is still decaying. The zoom and line centres stay at mid-screen.
                _mat.SetVector(IdFlash, Vector4.zero); _mat.SetFloat(IdCA, 0); _mat.SetVector(IdZoom, new Vector4(0.5f, 0.5f, 0, 0));
                _mat.SetVector(IdVig, Vector4.zero); _mat.SetFloat(IdImpact, 0); _mat.SetFloat(IdDesat, 0);
                _mat.SetVector(IdLines, new Vector4(0.5f, 0.5f, 0, 0));
                // The line clock still runs while muted, so its time does not jump on unmute.
                _mat.SetFloat(IdLTime, _lt); return;
            }
            _mat.SetVector(IdFlash, new Vector4(_flashC.r, _flashC.g, _flashC.b, _flash));
            _mat.SetFloat(IdCA, _ca);
            _mat.SetVector(IdZoom, new Vector4(_zoomAt.x, _zoomAt.y, _zoom, 0));
            // A pulse adds up to 0.35 on top of the eased level; the sum is clamped to 1.
            _mat.SetVector(IdVig, new Vector4(_vigC.r, _vigC.g, _vigC.b, Mathf.Clamp01(_vig + _vigPulse * 0.35f)));
            _mat.SetFloat(IdImpact, _impact); _mat.SetFloat(IdDesat, _desat);
            _mat.SetVector(IdLines, new Vector4(_linesAt.x, _linesAt.y, _lines, 0));
            _mat.SetFloat(IdLTime, _lt);
        }

        // The distort input for THIS frame (null = neutral; the displacement math then samples
        // the current with no offset - never a stale earlier map) + the single grading line.
        void ApplyFx2(RenderTexture rt)
        {
            RenderTexture map = null;
            // reduce-motion asks exactly one thing of the effect rank: it stops moving - no wave
            // map, no offset. Grading still shows
            if (Distort != null && !Muted && !ReduceMotion) { Distort.Render(View.Cam); if (Distort.Drawn) map = Distort.Target; }
            // A black texture with factor 0 stands in when there is no map, so the shader always
            // has a bound texture.
            _mat.SetTexture(IdFx2Distort, map != null ? map : Texture2D.blackTexture);
            _mat.SetFloat(IdFx2DistortK, map != null ? 1f : 0f);
            _mat.SetVector(IdLinesCol, new Vector4(_linesCol.r, _linesCol.g, _linesCol.b,
                rt.height > 0 ? rt.width / (float)rt.height : 1f));
        }

        // ------------------------------------------------------------------ proof frame
        // The same final frame the present camera paints, composite and all, read back as PNG.
        public byte[] SnapshotPng()
        {
            var rt = View != null ? View.Target : null; if (rt == null) return null;
            // Apply runs first, so the snapshot carries this instant's uniforms even if LateUpdate
            // has not run this frame.
            Apply();
            var prev = RenderTexture.active;
            var copy = RenderTexture.GetTemporary(rt.width, rt.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // The blit uses pass 1 of the composite material.
            Graphics.Blit(rt, copy, _mat, 1);
            RenderTexture.active = copy;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0); tex.Apply();
            // The active target is restored before release, so the caller's render state is
            // unchanged.
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(copy);
            var png = tex.EncodeToPNG();
            if (Application.isPlaying) Destroy(tex); else DestroyImmediate(tex);
            return png;
        }

        private void OnDestroy()
        {
            ArenaUtil.Kill(_mat);
            if (_quad != null) { var f = _quad.GetComponent<MeshFilter>(); if (f != null) ArenaUtil.Kill(f.sharedMesh); }
            if (_cam != null) ArenaUtil.Kill(_cam.gameObject);
        }
    }
}
