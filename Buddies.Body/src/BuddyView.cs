using UnityEngine;

namespace Buddies.Body
{
    /// <summary>
    /// Draws the buddy with the app's lighting and its render size.
    /// The shadow belongs to Bench underneath; the glow is applied from the
    /// same shader to each card buffer, because a card-wide colour blur would
    /// draw over the profile chrome and the frames.
    /// </summary>
    public sealed class BuddyView : MonoBehaviour
    {
        /// <summary>The layer the buddy is drawn on and nothing else is.</summary>
        public const int PresentLayer = 31;
        public Camera Cam;
        /// <summary>What reaches the window: the buffer, stretched on a textured quad from a camera that nothing else draws to.</summary>
        Camera _present;
        Transform _quad;
        RenderTexture _rt;
        private RenderTexture _b1, _b2;
        private Material _decode, _fx;
        public BuddyFx Fx = new BuddyFx();
        public RenderTexture Target { get { return _rt; } }
        /// <summary>
        /// Where the bloom comes out.
        /// </summary>
        public RenderTexture BloomTarget { get { return _b1; } }
        public float BloomAmount { get { return Fx.polish ? Fx.bloomIntensity : 0f; } }

        /// <summary>
        /// Where the buffer goes, as a slice of the window. 1&#215;1 is the whole
        /// window; an inset card is a small corner of it. The world camera draws
        /// the whole screen either way, so the two lay over each other instead of
        /// cutting one into the other.
        /// </summary>
        public Rect Viewport = new Rect(0f, 0f, 1f, 1f);
        /// <summary>Multisampling on the buffer. Four-times is what a retina buffer wants: the skin edges then do not need a second sampling pass.</summary>
        public int Msaa = 4;
        /// <summary>
        /// Whether the buffer reaches the window. The Ice renders into another
        /// window's buffer, so its own window draws nothing up front: the desktop
        /// study the size is measured against must not appear while the headless
        /// render is on screen, and must not cost a capture either.
        /// </summary>
        public bool Present = true;

        public void Init(Camera buddyCam)
        {
            Cam = buddyCam;
            // The camera stays disabled so that it draws only when RenderNow calls Render, once
            // per frame and in a known order before the bloom passes.
            Cam.enabled = false;
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.cullingMask = int.MaxValue;
            Cam.allowHDR = false;
            Cam.allowMSAA = true;
            // The size the buffer draws at is not the engine's problem: the slice
            // goes on a quad, the camera at the world does not move inside a window.
            var rig = new GameObject("buddy-present");
            rig.transform.SetParent(transform, false);
            // The presenting rig sits far from the world. Its culling mask holds only bit 31,
            // PresentLayer, so it sees the quad and nothing else.
            rig.transform.position = new Vector3(0f, 5000f, 0f);
            _present = rig.AddComponent<Camera>();
            _present.orthographic = true;
            _present.orthographicSize = 1f;
            _present.clearFlags = CameraClearFlags.SolidColor;
            _present.backgroundColor = Color.black;
            // int.MinValue is the mask with only bit 31 set, which matches PresentLayer.
            _present.cullingMask = int.MinValue;
            _present.nearClipPlane = 0.1f;
            _present.farClipPlane = 10f;
            _decode = new Material(BuddyLook.Shader("Decode"));
            _fx = new Material(BuddyLook.Shader("Fx"));
            var g = new GameObject("buddy-present-quad");
            g.layer = PresentLayer;
            g.transform.SetParent(rig.transform, false);
            g.transform.localPosition = new Vector3(0f, 0f, 1f);
            g.AddComponent<MeshFilter>().sharedMesh = ThreeGeo.Plane();
            g.AddComponent<MeshRenderer>().sharedMaterial = _decode;
            _quad = g.transform;
        }

        /// <summary>
        /// The buffer's own colour, what the camera clears to and the backdrop of
        /// the tile. The lab's colour is one sRGB hex of slate and that is the one
        /// Scene.kt paints as <c>Color.srgb</c>, so each buffer keeps it as the
        /// gamma the swap chain despatches it in.
        /// </summary>
        public void SetBackground(Color labHex)
        {
            if (Cam != null)
            {
                // The buffer is linear. Storing the gamma value keeps the slate the same hex once
                // the bytes are shown unconverted.
                Cam.backgroundColor = labHex.gamma;
            }
        }

        void EnsureTargets()
        {
            float scale = Buddies.UI.PresentScale.Value;
            // Each side is at least 16 pixels. A viewport slice at zero width still gets a usable
            // buffer.
            int w = Mathf.Max(16, Mathf.RoundToInt(Screen.width * Viewport.width * scale));
            int h = Mathf.Max(16, Mathf.RoundToInt(Screen.height * Viewport.height * scale));
            _present.rect = Viewport;
            _present.enabled = Present;
            // The buffers are rebuilt only when the pixel size changes. The viewport and
            // presentation flag above are still applied every frame.
            if (_rt != null && _rt.width == w && _rt.height == h) { return; }
            Release();
            _rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "buddy-raw", antiAliasing = Msaa };
            _rt.Create();
            // The bloom runs at a quarter of the size, and no smaller than 8 pixels. A 1920×1080
            // buffer gives 480×270.
            _b1 = new RenderTexture(Mathf.Max(8, w / 4), Mathf.Max(8, h / 4), 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "buddy-bloom1", filterMode = FilterMode.Bilinear };
            _b2 = new RenderTexture(_b1.width, _b1.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "buddy-bloom2", filterMode = FilterMode.Bilinear };
            _b1.Create();
            _b2.Create();
            Cam.targetTexture = _rt;
            // Cam.aspect and the quad's width follow the buffer's w/h, so the image is not
            // stretched. A 1600×900 buffer gives a quad 3.56 wide and 2 tall, filling an
            // orthographic size of 1.
            Cam.aspect = (float)w / h;
            _decode.SetTexture("_MainTex", _rt);
            _decode.SetTexture("_Bloom", _b1);
            _quad.localScale = new Vector3(2f * w / h, 2f, 1f);
        }

        void LateUpdate()
        {
            RenderNow();
        }

        /// <summary>Renders one frame without waiting for Unity's camera pass, for callers that must see the frame they ask for.</summary>
        public void RenderNow()
        {
            if (Cam == null) { return; }
            EnsureTargets();
            BuddyLook.SetRaw(true);
            Cam.Render();
            // When the bloom is skipped, _BloomK is set to 0, so stale contents of _b1 from an
            // earlier frame never show.
            if (Fx.polish && Fx.bloomIntensity > 0f)
            {
                _fx.SetFloat("_Threshold", Fx.bloomThreshold);
                // Pass 0 keeps what is above the threshold, at a quarter of the size. Each later
                // round blurs horizontally and then vertically, and the second round reaches twice
                // as far.
                Graphics.Blit(_rt, _b1, _fx, 0);
                for (int i = 0; i < 2; i++)
                {
                    _fx.SetVector("_Dir", new Vector4(Fx.bloomRadius * (1 + i), 0f, 0f, 0f));
                    Graphics.Blit(_b1, _b2, _fx, 1);
                    _fx.SetVector("_Dir", new Vector4(0f, Fx.bloomRadius * (1 + i), 0f, 0f));
                    Graphics.Blit(_b2, _b1, _fx, 1);
                }
                _decode.SetFloat("_BloomK", Fx.bloomIntensity);
            }
            else
            {
                _decode.SetFloat("_BloomK", 0f);
            }
        }

        /// <summary>
        /// The frame the camera just drew, encoded. Done at the moment of the ask
        /// so a level that changes between one caller and the next cannot change
        /// what it was asked for.
        /// </summary>
        public byte[] SnapshotPng()
        {
            // Returns null before the first frame has built a buffer.
            if (_rt == null) { return null; }
            var before = RenderTexture.active;
            // The buffer is multisampled, and ReadPixels needs a resolved target. Blitting into a
            // plain temporary resolves it first.
            var temp = RenderTexture.GetTemporary(_rt.width, _rt.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(_rt, temp);
            RenderTexture.active = temp;
            var tex = new Texture2D(_rt.width, _rt.height, TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0f, 0f, _rt.width, _rt.height), 0, 0);
            tex.Apply();
            // The active target is restored so that whatever was rendering before carries on
            // unaffected.
            RenderTexture.active = before;
            RenderTexture.ReleaseTemporary(temp);
            byte[] png = tex.EncodeToPNG();
            Object.Destroy(tex);
            return png;
        }

        void Release()
        {
            if (Cam != null) { Cam.targetTexture = null; }
            if (_rt != null) { _rt.Release(); Destroy(_rt); _rt = null; }
            if (_b1 != null) { _b1.Release(); Destroy(_b1); _b1 = null; }
            if (_b2 != null) { _b2.Release(); Destroy(_b2); _b2 = null; }
        }

        void OnDestroy()
        {
            Release();
            if (_decode != null) { Destroy(_decode); }
            if (_fx != null) { Destroy(_fx); }
        }
    }
}
