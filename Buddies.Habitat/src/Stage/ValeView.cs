/*
 * Init turns off the scene camera's automatic rendering and builds the present camera and its
 * quad, so it must run before RenderNow; it also creates the materials that EnsureTargets and the
 * bloom pass use. Each LateUpdate, RenderNow calls EnsureTargets, which recomputes the size and
 * reallocates the raw and bloom targets only when the size or level count changed. It then renders
 * the camera, optionally builds and probes the frost chain, and runs bloom into the decode
 * material that the quad displays. The snapshot, thumbnail and mask methods read the last raw
 * frame back to the CPU. Release frees every target, and OnDestroy also removes the materials, the
 * mesh and the present object.
 */
using System;
using Buddies.UI;
using UnityEngine;
using U = UnityEngine;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;

namespace Buddies.Habitat.Stage
{
    /// <summary>The vale's presentation chain. The scene camera renders manually
    /// into an offscreen linear target. That target is shown through the decode
    /// material on a quad, which an orthographic present camera draws. When
    /// requested, a three-level frost chain (with a luminance probe) is built.
    /// A down/up bloom chain, scaled by the stage's BloomAmount, feeds the
    /// decode pass.</summary>
    public sealed class ValeView : MonoBehaviour
    {
        /// <summary>Layer of the present quad; the scene camera excludes it
        /// and the present camera sees only it.</summary>
        public static int PresentLayer = 30;

        /// <summary>The scene camera, rendered manually into <see cref="Target"/>.</summary>
        public Camera Cam;

        /// <summary>The stage this view renders for. Null → ValeStage.Current.</summary>
        public ValeStage Stage;

        /// <summary>Explicit render size; when unset the size follows the screen,
        /// the viewport and the resolution scales.</summary>
        public Vector2Int RenderSize;

        /// <summary>
        /// Normalised screen rect; it becomes the present camera's rect and scales the
        /// screen-derived render size.
        /// </summary>
        public Rect Viewport = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// MSAA sample count for the raw target; values below 1 are raised to 1.
        /// </summary>
        public int Msaa = 4;
        /// <summary>
        /// Copied to the present camera's enabled flag on every EnsureTargets, so turning it off
        /// hides the display while offscreen rendering continues.
        /// </summary>
        public bool Present = true;
        public bool BuddyLights = true;

        private Camera _present;
        private Transform _quad;
        private RenderTexture _rt;
        /// <summary>
        /// Empty arrays rather than null, so Release's loops and RenderNow's Length check work
        /// before the first allocation.
        /// </summary>
        private RenderTexture[] _down = new RenderTexture[0];
        private RenderTexture[] _up = new RenderTexture[0];
        private Texture _bloomTex;
        private Material _decode, _post;
        /// <summary>
        /// Property IDs cached once for the post and decode parameters that are set every frame.
        /// </summary>
        private static readonly int IdThreshold = Shader.PropertyToID("_Threshold"),
            IdKnee = Shader.PropertyToID("_Knee"), IdScatter = Shader.PropertyToID("_Scatter"),
            IdClip = Shader.PropertyToID("_Clip"), IdRadius = Shader.PropertyToID("_Radius"),
            IdGain = Shader.PropertyToID("_Gain"), IdBase = Shader.PropertyToID("_Base"),
            IdBloom = Shader.PropertyToID("_Bloom"), IdBloomK = Shader.PropertyToID("_BloomK");
        /// <summary>
        /// Level count of the current bloom chain; -1 means nothing is allocated, which forces
        /// EnsureTargets to rebuild.
        /// </summary>
        private int _levels = -1;

        public RenderTexture Target { get { return _rt; } }
        public Texture BloomTarget { get { return _bloomTex; } }
        /// <summary>
        /// Zero when no stage is live, which turns off the bloom pass in RenderNow.
        /// </summary>
        public float BloomAmount { get { var e = Live; return e != null ? e.BloomAmount : 0; } }
        private ValeStage Live { get { return Stage ?? ValeStage.Current; } }

        // frost chain: three successive half-size blurs of the raw frame
        public bool WantFrost;
        /// <summary>
        /// Three fixed slots, each reallocated on its own when its size changes.
        /// </summary>
        private readonly RenderTexture[] _frost = new RenderTexture[3];
        public RenderTexture Frost { get; private set; }

        // Frost measurement: twice a second the FrostProbe rect of the last frost
        // level is blitted into a 16×16 target and read back asynchronously;
        // FrostLuma is the 80th-percentile bin of a 32-bin luminance histogram.
        public Rect FrostProbe = new Rect(0, 0, 1, 1);
        /// <summary>
        /// Stays -1 until the first probe readback completes.
        /// </summary>
        public float FrostLuma { get; private set; } = -1f;
        private RenderTexture _probe;
        private readonly int[] _hist = new int[32];
        private float _probeT;
        /// <summary>
        /// Set while a readback is in flight, so only one request is outstanding at a time.
        /// </summary>
        private bool _probeBusy;
        /// <summary>
        /// Cached delegate, so every request reuses one instance instead of converting the method
        /// group again.
        /// </summary>
        private Action<U.Rendering.AsyncGPUReadbackRequest> _onProbe;

        private void ProbeFrost()
        {
            // Skips when a readback is pending, when no frost level exists or when the platform
            // lacks async readback.
            if (_probeBusy || Frost == null || !SystemInfo.supportsAsyncGPUReadback) return;
            // Countdown on unscaled time, so probing keeps its rate when the time scale changes;
            // it is reset to 0.5 s after each probe.
            _probeT -= Time.unscaledDeltaTime;
            if (_probeT > 0) return;
            _probeT = 0.5f;
            if (_probe == null)
                _probe = NewBloomRt(16, 16, "vale-frost-probe");
            var p = FrostProbe;
            // Blit scale and offset take only the FrostProbe rect, in UV units, of the frost image
            // and stretch it over the 16×16 probe.
            Graphics.Blit(Frost, _probe, new Vector2(p.width, p.height), new Vector2(p.x, p.y));
            if (_onProbe == null) _onProbe = OnProbe;
            _probeBusy = true;
            // The callback arrives on a later frame; until then _probeBusy blocks new requests.
            U.Rendering.AsyncGPUReadback.Request(_probe, 0, U.TextureFormat.RGBA32, _onProbe);
        }

        private void OnProbe(U.Rendering.AsyncGPUReadbackRequest req)
        {
            // Cleared first, so that after an error the next probe can still run.
            _probeBusy = false;
            if (req.hasError) return;
            // RGBA32 bytes, four per pixel; for the 16×16 probe n is 256.
            var px = req.GetData<byte>(0);
            System.Array.Clear(_hist, 0, _hist.Length);
            int n = px.Length / 4;
            if (n == 0) return;
            for (int i = 0; i < n; i++)
            {
                // Rec. 709 luma weights applied to the 0–255 channels and normalised to 0..1.
                float l = (0.2126f * px[i * 4] + 0.7152f * px[i * 4 + 1] + 0.0722f * px[i * 4 + 2]) / 255f;
                // Bins are 1/32 wide; a luma of exactly 1 would give index 32, so it is clamped
                // into the last bin.
                _hist[U.Mathf.Min(31, (int)(l * 32))]++;
            }
            // CEIL, Q=0.8: upper sample is the FIRST bin where cumulative/n >= 0.8.
            int target = U.Mathf.CeilToInt(n * 0.8f), acc = 0;
            // Example: with n = 256 the target is ceil(204.8) = 205; if the cumulative count first
            // reaches 205 in bin 20, FrostLuma is the bin centre 20.5/32 ≈ 0.64.
            for (int b = 0; b < 32; b++) { acc += _hist[b]; if (acc >= target) { FrostLuma = (b + 0.5f) / 32f; break; } }
        }

        public void Init(Camera cam)
        {
            Cam = cam;
            // Disabled so Unity does not render it on its own; RenderNow calls Render explicitly.
            Cam.enabled = false;
            Cam.clearFlags = CameraClearFlags.SolidColor;
            // Color.gamma converts the near-black blue from linear to gamma space.
            Cam.backgroundColor = new Color(0f, 0f, 0x06 / 255f, 1f).gamma;
            // Leaves out the present layer, so the quad never shows up in the scene render.
            Cam.cullingMask = ~(1 << PresentLayer);
            // HDR off matches the 8-bit ARGB32 target that EnsureTargets allocates.
            Cam.allowHDR = false;
            Cam.allowMSAA = true;
            Cam.fieldOfView = 42;
            Cam.nearClipPlane = 0.1f;
            Cam.farClipPlane = 320f;

            var pgo = new GameObject("vale-present");
            pgo.transform.SetParent(transform, false);
            // Placed far from the scene; because its culling mask is limited to the present layer,
            // it draws only the quad.
            pgo.transform.position = new Vector3(0, -6000, 0);
            _present = pgo.AddComponent<Camera>();
            _present.orthographic = true;
            // A half-height of 1 spans 2 units vertically, which EnsureTargets matches by scaling
            // the quad to height 2.
            _present.orthographicSize = 1f;
            _present.clearFlags = CameraClearFlags.SolidColor;
            _present.backgroundColor = Color.black;
            _present.cullingMask = 1 << PresentLayer;
            _present.nearClipPlane = 0.1f;
            _present.farClipPlane = 10f;
            _decode = new Material(ValeMats.Shader("ValeDecode")) { name = "vale-decode" };

            _post = new Material(ValeMats.Shader("ValePost")) { name = "vale-post" };

            // the one quad: a unit quad in front of the present camera,
            // scaled to the target's aspect in EnsureTargets.
            var qgo = new GameObject("vale-present-quad");
            // This layer is what lets the present camera see the quad while the scene camera skips
            // it.
            qgo.layer = PresentLayer;
            qgo.transform.SetParent(pgo.transform, false);
            qgo.transform.localPosition = new Vector3(0, 0, 1f);
            var mesh = new Mesh();
            mesh.name = "vale-present-quad";
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
            };
            mesh.uv = new[]
            {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1)
            };
            // Triangles 0-2-1 and 0-3-2 wind clockwise when seen from the present camera looking
            // down +Z, so they face it.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            qgo.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = qgo.AddComponent<MeshRenderer>();
            // Shares _decode, so the textures and bloom values set on it in EnsureTargets and
            // RenderNow appear on screen directly.
            mr.sharedMaterial = _decode;
            mr.shadowCastingMode = U.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _quad = qgo.transform;
        }

        private void EnsureTargets()
        {
            int w, h;
            if (RenderSize.x > 0 && RenderSize.y > 0)
            {
                // an explicit render size wins over the screen-derived one
                w = RenderSize.x;
                h = RenderSize.y;
            }
            else
            {
                // Example: a 1920×1080 screen, viewport width 0.5 and a combined scale of 1 give
                // 960×1080; neither side drops below 16.
                float res = (Live != null ? Live.ResolutionScale : 1f) * PresentScale.Value;
                w = Mathf.Max(16, Mathf.RoundToInt(Screen.width * Viewport.width * res));
                h = Mathf.Max(16, Mathf.RoundToInt(Screen.height * Viewport.height * res));
            }
            if (_present != null)
            {
                _present.rect = Viewport;              // the viewport IS the slot rect
                _present.enabled = Present;
            }
            // The stage's bloomLevels is clamped to 1..6; the count is 4 when no stage is live.
            int levels = Live != null ? Mathf.Clamp(Live.Fx.bloomLevels, 1, 6) : 4;
            // Fast path: nothing is rebuilt while the size and level count stay the same.
            if (_rt != null && _rt.width == w && _rt.height == h && levels == _levels) return;
            // Release also drops the frost and probe targets, so RenderNow and ProbeFrost recreate
            // them at the new size.
            Release();
            // Colour buffer: 8-bit LINEAR with depth and MSAA.
            _rt = new RenderTexture(w, h, 24,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                { antiAliasing = Mathf.Max(1, Msaa), name = "vale-raw" };
            _rt.Create();

            _levels = levels;
            _down = new RenderTexture[levels];
            _up = new RenderTexture[levels];
            // Bloom starts at quarter resolution and halves at each level, with floors of 8 and
            // then 4. Example: 960×540 gives 240×135, 120×67, 60×33 and 30×16 for four levels.
            int bw = Mathf.Max(8, w / 4), bh = Mathf.Max(8, h / 4);
            for (int i = 0; i < levels; i++)
            {
                _down[i] = NewBloomRt(bw, bh, "vale-bloom-down" + i);
                _up[i] = NewBloomRt(bw, bh, "vale-bloom-up" + i);
                bw = Mathf.Max(4, bw / 2); bh = Mathf.Max(4, bh / 2);
            }
            // Aspect is set explicitly because the camera renders into a texture whose shape can
            // differ from the screen's.
            if (Cam != null) { Cam.targetTexture = _rt; Cam.aspect = (float)w / h; }
            _decode.SetTexture(ValeIds.MainTex, _rt);
            if (_quad != null)
                _quad.localScale = new Vector3(2f * w / h, 2f, 1f);  // fills the orthographic view (half-height = 1)
        }

        /// <summary>
        /// Shared factory for the bloom, frost and probe targets: 8-bit linear with no depth,
        /// bilinear and clamped so that blurs and offset blits don't wrap at the edges.
        /// </summary>
        private static RenderTexture NewBloomRt(int w, int h, string name)
        {
            var t = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            t.name = name;
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.Create();
            return t;
        }

        /// <summary>
        /// Runs after every Update, so the render reflects this frame's movement.
        /// </summary>
        private void LateUpdate()
        {
            RenderNow();
        }

        /// <summary>Renders the scene camera into the target, then builds the
        /// frost chain (when wanted) and the bloom chain for the decode pass.</summary>
        public void RenderNow()
        {
            // Does nothing until a scene camera is assigned.
            if (Cam == null) return;
            EnsureTargets();
            // Global pixel scale relative to a longest side of 960: a 1920×1080 target gives 2.
            Shader.SetGlobalFloat(ValeIds.PxScale, Mathf.Max(_rt.width, _rt.height) / 960f);
            var ev = Live;
            // Lights are applied before Cam.Render so they affect this frame.
            if (BuddyLights && ev != null) ev.ApplyBuddyLights();
            Shader.SetGlobalFloat(ValeIds.BL_Raw, 1f);
            Cam.Render();

            if (WantFrost)
            {
                // Each level halves the one before, with a floor of 8: a 960×540 frame gives
                // 480×270, 240×135 and 120×67.
                int fw = _rt.width, fh = _rt.height;
                for (int i = 0; i < 3; i++)
                {
                    fw = Mathf.Max(8, fw / 2); fh = Mathf.Max(8, fh / 2);
                    if (_frost[i] == null || _frost[i].width != fw || _frost[i].height != fh)
                    {
                        if (_frost[i] != null) { _frost[i].Release(); ThreeToUnity.Kill(_frost[i]); }
                        _frost[i] = NewBloomRt(fw, fh, "vale-frost" + i);
                    }
                    // Post pass 1, the same pass bloom uses for downsampling; level 0 reads the
                    // raw frame and each later level reads the one before it.
                    Graphics.Blit(i == 0 ? _rt : _frost[i - 1], _frost[i], _post, 1);
                }
                // Only the smallest level is exposed.
                Frost = _frost[2];
                // Probing happens only while frost is wanted, because it reads Frost.
                ProbeFrost();
            }
            else { Frost = null; }

            // ---- BLOOM: prefilter → down ×L → up ×(L-1)
            float k = BloomAmount;
            // Skipped when the amount is negligible; k above zero implies a live stage, so ev is
            // non-null inside.
            if (k > 0.001f && _down.Length > 0)
            {
                _post.SetFloat(IdThreshold, 0.06f);
                _post.SetFloat(IdKnee, 0.04f * 2.0f);
                _post.SetFloat(IdGain,   1.0f);
                _post.SetFloat(IdClip,   0.6f);
                // Scatter is clamped to 0..1; the radius is passed through unclamped.
                _post.SetFloat(IdScatter, Mathf.Clamp01(ev.BloomScatter));
                _post.SetFloat(IdRadius, ev.BloomRadius);

                // Pass 0 prefilters the raw frame into level 0; pass 1 then downsamples each level
                // into the next.
                Graphics.Blit(_rt, _down[0], _post, 0);
                for (int i = 1; i < _down.Length; i++)
                    Graphics.Blit(_down[i - 1], _down[i], _post, 1);
                // Upsampling starts from the smallest level; pass 2 reads the current result with
                // _down[i] bound as _Base and writes _up[i] at level i's size.
                Texture up = _down[_down.Length - 1];
                for (int i = _down.Length - 2; i >= 0; i--)
                {
                    _post.SetTexture(IdBase, _down[i]);
                    Graphics.Blit(up, _up[i], _post, 2);
                    up = _up[i];
                }
                // With a single level the up loop never runs, and the bloom texture is _down[0]
                // itself.
                _bloomTex = up;
                _decode.SetTexture(IdBloom, _bloomTex);
                _decode.SetFloat(IdBloomK, k);
            }
            else
            {
                _bloomTex = null;
                // Zero weight is written because the decode material still holds the last _Bloom
                // texture.
                _decode.SetFloat(IdBloomK, 0f);
            }
        }

        /// <summary>PNG of the last finished frame: decode pass into a temporary
        /// LDR target, then a full-size Texture2D read.</summary>
        public byte[] SnapshotPng()
        {
            // Null until EnsureTargets has allocated the raw target.
            if (_rt == null) return null;
            var prev = RenderTexture.active;
            var ldr = RenderTexture.GetTemporary(_rt.width, _rt.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // Decode shader pass 1 writes the raw frame into the temporary target.
            Graphics.Blit(_rt, ldr, _decode, 1);
            // ReadPixels reads from the active render texture, so ldr is swapped in and the
            // previous one is restored afterwards.
            RenderTexture.active = ldr;
            var tex = new Texture2D(_rt.width, _rt.height, U.TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0, 0, _rt.width, _rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(ldr);
            var png = tex.EncodeToPNG();
            ThreeToUnity.Kill(tex);
            return png;
        }

        public byte[] ThumbJpg(int w, int h)
        {
            if (_rt == null) return null;
            var prev = RenderTexture.active;
            var ldr = RenderTexture.GetTemporary(_rt.width, _rt.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(_rt, ldr, _decode, 1);
            // centred crop of the frame to the thumbnail's aspect
            float scale = (float)w / h;
            float aspect = (float)_rt.width / _rt.height;
            // Example: a 1920×1080 frame (aspect ≈ 1.78) and a 256×256 thumbnail (scale 1) give
            // size (0.5625, 1) and offset (0.219, 0), trimming equal strips from the left and
            // right.
            Vector2 size = aspect > scale ? new Vector2(scale / aspect, 1) : new Vector2(1, aspect / scale);
            Vector2 off = new Vector2((1 - size.x) * 0.5f, (1 - size.y) * 0.5f);
            // 2×2 supersample, then downscale to the requested size.
            var hi = RenderTexture.GetTemporary(w * 2, h * 2, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            hi.filterMode = FilterMode.Bilinear;
            ldr.filterMode = FilterMode.Bilinear;
            // Blit scale and offset pick the crop rect in UV space.
            Graphics.Blit(ldr, hi, size, off);
            var lo = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // Halving with bilinear filtering samples between texels, averaging each 2×2 block.
            Graphics.Blit(hi, lo);
            RenderTexture.active = lo;
            // RGB24 drops alpha, which JPEG cannot store anyway.
            var tex = new Texture2D(w, h, U.TextureFormat.RGB24, false, true);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(ldr);
            RenderTexture.ReleaseTemporary(hi);
            RenderTexture.ReleaseTemporary(lo);
            var jpg = tex.EncodeToJPG(84);
            ThreeToUnity.Kill(tex);
            return jpg;
        }

        /// <summary>Fractions of pixels with alpha below 250 and below 128.</summary>
        public Vector2 MaskStats()
        {
            if (_rt == null) return Vector2.zero;
            var prev = RenderTexture.active;
            var ldr = RenderTexture.GetTemporary(_rt.width, _rt.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // Plain copy without the decode material, so alpha comes straight from the raw frame.
            Graphics.Blit(_rt, ldr);
            RenderTexture.active = ldr;
            var tex = new Texture2D(_rt.width, _rt.height, U.TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0, 0, _rt.width, _rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(ldr);
            var px = tex.GetPixels32();
            ThreeToUnity.Kill(tex);
            int a250 = 0, a128 = 0;
            for (int i = 0; i < px.Length; i++)
            {
                if (px[i].a < 250) a250++;
                if (px[i].a < 128) a128++;
            }
            // Example: a 100-pixel frame with 30 pixels below alpha 250 and 10 below 128 returns
            // (0.3, 0.1).
            return new Vector2((float)a250 / px.Length, (float)a128 / px.Length);
        }

        // ---- teardown ----
        private void Release()
        {
            // Detaches the target from the camera before it is destroyed.
            if (Cam != null) Cam.targetTexture = null;
            if (_rt != null) { _rt.Release(); ThreeToUnity.Kill(_rt); }
            foreach (var t in _down) if (t != null) { t.Release(); ThreeToUnity.Kill(t); }
            foreach (var t in _up) if (t != null) { t.Release(); ThreeToUnity.Kill(t); }
            // Reset to empty arrays and -1, so the next EnsureTargets reallocates everything.
            _rt = null; _down = new RenderTexture[0]; _up = new RenderTexture[0];
            _bloomTex = null; _levels = -1;
            for (int i = 0; i < _frost.Length; i++) if (_frost[i] != null) { _frost[i].Release(); ThreeToUnity.Kill(_frost[i]); _frost[i] = null; }
            Frost = null;
            if (_probe != null) { _probe.Release(); ThreeToUnity.Kill(_probe); _probe = null; }
        }

        private void OnDestroy()
        {
            Release();
            // Materials, the quad mesh and the present object are created by Init, so they are
            // removed here rather than in Release.
            if (_decode != null) ThreeToUnity.Kill(_decode);
            if (_post != null) ThreeToUnity.Kill(_post);
            if (_quad != null)
            {
                var mf = _quad.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) ThreeToUnity.Kill(mf.sharedMesh);
            }
            if (_present != null) ThreeToUnity.Kill(_present.gameObject);
        }

        /// <summary>
        /// Manual teardown: runs the same cleanup as OnDestroy, then disables the component so
        /// LateUpdate stops rendering.
        /// </summary>
        public void Shutdown() { OnDestroy(); enabled = false; }
    }
}
