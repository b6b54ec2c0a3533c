using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Data;
using Buddies.UI;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Buddies.Scan
{
    // Draws one screen into a PRIVATE camera: the scene (float HDR), then a post graph
    // (downsample/blur/upsample), then a composite that does exposure + CA + vignette + grain +
    // flash + glitch. Positions are expressed in 300-unit STAGE space; StageToWorld places a 3-D
    // point exactly where those units land on this particular screen.
    public sealed class StageRenderer : MonoBehaviour
    {
        /// <summary>
        /// Layer the present camera alone culls; anything else put on it would be drawn over the
        /// final composite.
        /// </summary>
        public const int PresentLayer = 30;

        // ── geometry: a private camera whose view is exactly screen pixels
        public Camera Cam;
        public Cluster3D Cluster;
        public int ScreenW, ScreenH;
        public readonly StageCanvas Canvas = new StageCanvas();
        public Rect Stage = new Rect(0f, 0f, 300f, 310f);

        static readonly int IdLyBox = Shader.PropertyToID("_LyBox");
        public static string Lens { get => PageLooks.Lens; set => PageLooks.Mirror("lens", value); }
        string _lensKey;
        int _lensN;
        int _lensVer = int.MinValue;

        // ── tier knobs, written by the owner before each render
        public int Tier = 2;
        public float BloomK = 0.75f, Threshold = 1.05f, Knee = 0.30f, Scatter = 0.72f;
        public float Exposure = 1.0f, Vig = 0.32f, Grain = 0.010f;
        public float Flash;
        public Color FlashCol = Color.white;
        public float CA;
        public float GlitchT, GlitchSeed;
        public float Breach;

        public void Init(int screenW, int screenH, bool present = true)
        {
            ScreenW = screenW; ScreenH = screenH;
            // Prefers packed 11/11/10 float, then half float, and finally 8-bit UNorm, which clips
            // everything above 1 so threshold and bloom lose their HDR headroom.
            _fmt = SystemInfo.IsFormatSupported(GraphicsFormat.B10G11R11_UFloatPack32, GraphicsFormatUsage.Render)
                ? GraphicsFormat.B10G11R11_UFloatPack32
                : SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormatUsage.Render)
                    ? GraphicsFormat.R16G16B16A16_SFloat
                    : GraphicsFormat.R8G8B8A8_UNorm;

            var go = new GameObject("stage-camera");
            go.transform.SetParent(transform, false);
            // The stage camera only sees layer 29, so this offset keeps its own objects apart from
            // the scene rather than deciding what it culls.
            go.transform.position = new Vector3(0f, 1000f, 0f); // well away from anything
            Cam = go.AddComponent<Camera>();
            Cam.enabled = false; // rendered by hand
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.backgroundColor = Color.black;
            // Only layer 29 reaches the HDR target; the sky quad is put on that layer below.
            Cam.cullingMask = 1 << 29; // its own layer
            Cam.fieldOfView = 40f;
            Cam.nearClipPlane = 0.1f;
            Cam.farClipPlane = 200f;
            Cam.allowHDR = true;
            Cam.allowMSAA = true;

            _shapeMat = new Material(Resources.Load<Shader>("ScanShape"));
            _postMat = new Material(Resources.Load<Shader>("ScanPost"));
            _compMat = new Material(Resources.Load<Shader>("ScanComposite"));
            _skyMat = new Material(Resources.Load<Shader>("ScanSky"));
            _shapeMesh = new Mesh { name = "stage-canvas", indexFormat = IndexFormat.UInt32 };
            _shapeMesh.MarkDynamic();
            _skyMesh = Quad();

            // The gradient field is a plane the camera sits inside. It is the same quad every
            // frame because it only has to cover the view.
            var skyGo = new GameObject("stage-sky") { layer = 29 };
            skyGo.transform.SetParent(go.transform, false);
            skyGo.AddComponent<MeshFilter>().sharedMesh = _skyMesh;
            var skyMr = skyGo.AddComponent<MeshRenderer>();
            skyMr.sharedMaterial = _skyMat;
            skyMr.shadowCastingMode = ShadowCastingMode.Off;
            skyMr.receiveShadows = false;
            _sky = skyGo.transform;
            Cluster = new Cluster3D(transform);

            // A second, orthographic camera presents the composite's output on a full-screen quad.
            if (present)
            {
                var pg = new GameObject("stage-present");
                pg.transform.SetParent(transform, false);
                pg.transform.position = new Vector3(0f, -5000f, 0f);
                _present = pg.AddComponent<Camera>();
                _present.orthographic = true;
                _present.orthographicSize = 1f;
                _present.clearFlags = CameraClearFlags.SolidColor;
                _present.backgroundColor = Color.black;
                _present.cullingMask = 1 << PresentLayer; // see PresentLayer: nothing else may draw here
                _present.nearClipPlane = 0.1f;
                _present.farClipPlane = 10f;
                // Higher depth makes this camera draw after the game cameras, so the composite
                // lands on top.
                _present.depth = 10f; // after the game cameras
                _present.allowHDR = false;
                _present.allowMSAA = false;

                var pq = new GameObject("stage-present-quad") { layer = PresentLayer };
                pq.transform.SetParent(pg.transform, false);
                // One unit in front of the camera, inside the 0.1 to 10 clip range.
                pq.transform.localPosition = new Vector3(0f, 0f, 1f);
                pq.AddComponent<MeshFilter>().sharedMesh = _skyMesh;
                pq.AddComponent<MeshRenderer>().sharedMaterial = _compMat;
                _presentQuad = pq.transform;
            }

            // Gives every colour an initial value, so the first RenderFrame has nothing to ease in
            // from.
            SetPalette(new ScenePal("#0e2742", "#06101f", "#2fa0f2", "#9d7cff", "#9fd0ff"), immediate: true);
            _ready = true;
        }

        static Mesh Quad()
        {
            return new Mesh
            {
                name = "stage-quad",
                vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) },
                uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
                bounds = new Bounds(Vector3.zero, Vector3.one * 1e5f)
            };
        }

        // ── palette: eased toward its target every render, so a palette change reads as a light
        //    changing color rather than a cut
        Color _bg0, _bg1, _a1, _a2, _star;
        Color _tbg0, _tbg1, _ta1, _ta2, _tstar;

        public void SetPalette(ScenePal pal, bool immediate = false)
        {
            _tbg0 = Hex.C(pal.bg0); _tbg1 = Hex.C(pal.bg1);
            _ta1 = Hex.C(pal.a1); _ta2 = Hex.C(pal.a2);
            _tstar = Hex.C(pal.star);
            // Without immediate, only the targets change and RenderFrame eases the live colours
            // toward them.
            if (immediate) { _bg0 = _tbg0; _bg1 = _tbg1; _a1 = _ta1; _a2 = _ta2; _star = _tstar; }
        }

        /// <summary>Screen pixels per Stage unit: the 300-unit-wide stage folded onto the screen.</summary>
        public float PxPerUnit => Stage.width / 300f;

        public Vector3 StageToWorld(float x, float y)
        {
            // Stage units scale uniformly by PxPerUnit on both axes; Stage.height does not stretch
            // y.
            float px = Stage.x + x * PxPerUnit;
            float py = Stage.y + y * PxPerUnit;
            // Y is flipped because stage and screen space run Y down while viewport runs Y up;
            // depth 10 is the scene plane that WorldPerUnit assumes.
            return Cam.ViewportToWorldPoint(new Vector3(px / ScreenW, 1f - py / ScreenH, 10f));
        }

        /// <summary>World units per Stage unit at the scene plane. Node radii are authored in Stage
        /// units, so they must pass through this before they reach the 3-D side.</summary>
        public float WorldPerUnit => 2f * 10f * Mathf.Tan(Cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / ScreenH * PxPerUnit;

        void EnsureTargets()
        {
            // Tier picks the HDR scale; a 1920x1080 screen at tier 2 gives 1536x864 and at tier 0
            // gives 960x540, never below 64 on either side.
            float res = Tier >= 2 ? 0.8f : Tier == 1 ? 0.66f : 0.5f; // HDR intermediate scale
            int w = Mathf.Max(64, Mathf.RoundToInt(ScreenW * res));
            int h = Mathf.Max(64, Mathf.RoundToInt(ScreenH * res));
            // Targets are rebuilt only when the size changes; Tier or screen changes between
            // frames reach here and trigger Release.
            if (_hdr != null && _hdr.width == w && _hdr.height == h) return;
            Release();

            _hdr = new RenderTexture(new RenderTextureDescriptor(w, h, _fmt, GraphicsFormat.D24_UNorm_S8_UInt) { msaaSamples = Tier >= 1 ? 4 : 1 })
            { name = "stage-hdr" };
            _hdr.Create();

            // Tier 0 makes no bloom levels, which RenderFrame reads as bloom off.
            int levels = Tier >= 2 ? 5 : Tier == 1 ? 4 : 0;
            int bw = w / 2, bh = h / 2;
            for (int i = 0; i < levels; i++)
            {
                // Each level halves the previous one and is floored at 4 pixels; at 1536x864 the
                // five levels run from 768x432 down to 48x27.
                var d = new RenderTexture(new RenderTextureDescriptor(Mathf.Max(4, bw), Mathf.Max(4, bh), _fmt, 0))
                { name = "stage-bloom-down" + i, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                var u = new RenderTexture(new RenderTextureDescriptor(Mathf.Max(4, bw), Mathf.Max(4, bh), _fmt, 0))
                { name = "stage-bloom-up" + i, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                d.Create(); u.Create();
                _down.Add(d); _up.Add(u);
                bw /= 2; bh /= 2;
            }

            Cam.targetTexture = _hdr;
            Cam.aspect = (float)ScreenW / ScreenH;

            // The gradient field fills the whole view at its depth.
            const float gz = 150f;
            // View height at depth gz; the 2% overscale on the sky hides its edges.
            float fh = 2f * gz * Mathf.Tan(Cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _sky.localPosition = new Vector3(0, 0, gz);
            _sky.localRotation = Quaternion.identity;
            _sky.localScale = new Vector3(fh * Cam.aspect * 1.02f, fh * 1.02f, 1f);

            // The present camera sees 2 units high at orthographic size 1, so this quad fills the
            // view at the screen aspect.
            if (_presentQuad != null) _presentQuad.localScale = new Vector3(2f * ScreenW / ScreenH, 2f, 1f);
        }

        void Release()
        {
            // Unbinds the target before it is destroyed so the camera never holds a freed texture.
            if (Cam != null) Cam.targetTexture = null;
            if (_hdr != null) { _hdr.Release(); Kill(_hdr); _hdr = null; }
            foreach (var t in _down) { if (t != null) { t.Release(); Kill(t); } }
            foreach (var t in _up) { if (t != null) { t.Release(); Kill(t); } }
            _down.Clear(); _up.Clear();
        }

        static Color Ease(Color a, Color b, float k) => Color.Lerp(a, b, k);

        // ── the frame: scene -> post -> composite, all blitted by hand so nothing is globally hooked
        public float Energy, T;
        public Vector2 Shake;
        public Buddies.Body.BuddyView Vessel;
        public Rect VesselRect;       // screen space, Y down, like everything else here
        public Color VesselEdge = new Color(0.45f, 1f, 0.75f);
        public float Reveal;
        public bool VesselOn;

        public void RenderFrame(float dt)
        {
            if (!_ready) return;
            EnsureTargets();

            // Frame-rate independent easing: at 60 fps k is about 0.052, and after 0.35 s about
            // two thirds of the gap has closed.
            float k = 1f - Mathf.Exp(-dt * 3.2f); // ~0.35s settle
            _bg0 = Ease(_bg0, _tbg0, k); _bg1 = Ease(_bg1, _tbg1, k);
            _a1 = Ease(_a1, _ta1, k); _a2 = Ease(_a2, _ta2, k); _star = Ease(_star, _tstar, k);
            // Linear, because the scene target is linear.
            _skyMat.SetColor("_Bg0", _bg0.linear); _skyMat.SetColor("_Bg1", _bg1.linear);
            _skyMat.SetColor("_A1", _a1.linear); _skyMat.SetColor("_A2", _a2.linear); _skyMat.SetColor("_Star", _star.linear);
            // The stage rectangle in normalized screen space, handed to the field.
            _skyMat.SetVector("_Stage", new Vector4(Stage.x / ScreenW, Stage.y / ScreenH, Stage.width / ScreenW, Stage.height / ScreenH));
            _skyMat.SetFloat("_T", T);
            _skyMat.SetFloat("_Aspect", (float)ScreenW / ScreenH);
            _skyMat.SetFloat("_Q", Tier >= 1 ? 1f : 0f);
            _skyMat.SetFloat("_Energy", Energy);
            _skyMat.SetFloat("_Vig", 0.12f);
            _skyMat.SetFloat("_Grid", 0.025f);

            Cluster.Tier = Tier; Cluster.T = T;
            Cluster.Update(dt, StageToWorld, WorldPerUnit, Cam);

            // Must come after Cluster.Update, which places the 3-D nodes for this frame.
            Cam.Render();

            // ── the stage canvas, drawn into the same HDR target after the camera
            DrawCanvas();

            // With no bloom chain a black bloom texture is bound and _BloomK is set to 0.
            var bright = Texture2D.blackTexture as Texture;
            if (_down.Count > 0)
            {
                _postMat.SetFloat("_Threshold", Threshold);
                _postMat.SetFloat("_Knee", Knee);
                _postMat.SetFloat("_Scatter", Scatter);

                // prefilter + downsample chain
                Graphics.Blit(_hdr, _down[0], _postMat, 0);
                // The first pass also prefilters with threshold and knee; later passes only
                // downsample.
                for (int i = 1; i < _down.Count; i++) Graphics.Blit(_down[i - 1], _down[i], _postMat, 1);

                // tent upsample accumulate back to full bloom res
                var up = _down[_down.Count - 1];
                // The deepest level seeds the upsample, and each step blends in the next larger
                // down level as _Base; the result sits in _up[0] at half HDR size, while the
                // deepest _up entry stays unused.
                for (int i = _down.Count - 2; i >= 0; i--)
                {
                    _postMat.SetTexture("_Base", _down[i]);
                    Graphics.Blit(up, _up[i], _postMat, 2);
                    up = _up[i];
                }
                bright = up;
            }

            _compMat.SetTexture("_Scene", _hdr);
            _compMat.SetTexture("_Bloom", bright);
            _compMat.SetFloat("_BloomK", _down.Count > 0 ? BloomK : 0f);
            _compMat.SetFloat("_Flash", Flash);
            _compMat.SetColor("_FlashCol", FlashCol.linear);
            _compMat.SetFloat("_CA", CA);
            _compMat.SetFloat("_Vig", Vig);
            _compMat.SetFloat("_Grain", Tier >= 1 ? Grain : 0f);
            _compMat.SetFloat("_T", T);
            _compMat.SetFloat("_Breach", Breach);
            _compMat.SetFloat("_GlitchT", GlitchT);
            _compMat.SetFloat("_GlitchSeed", GlitchSeed);
            _compMat.SetFloat("_Exposure", Exposure);
            // Y is negated because Shake is in Y-down screen pixels and UV space runs Y up.
            _compMat.SetVector("_Shake", new Vector4(Shake.x / ScreenW, -Shake.y / ScreenH, 0f, 0f));
            // The chosen lens is re-resolved only when the choice or the published looks change,
            // never per frame.
            string lens = Lens;
            // Reference comparison on the lens string is enough because a new string assignment
            // counts as a change; PageLooks.Version catches edited looks.
            if (!ReferenceEquals(lens, _lensKey) || _lensVer != PageLooks.Version)
            { _lensKey = lens; _lensVer = PageLooks.Version; _lensN = PageLooks.Apply(_compMat, lens, 8); }
            if (_lensN > 0)
            {
                // UI scale is floored at 0.5 so the box size cannot grow more than twofold or
                // divide by zero.
                float sc = Mathf.Max(0.5f, UI.UIKit.Scale);
                _compMat.SetVector(IdLyBox, new Vector4(ScreenW / sc, ScreenH / sc, 1f / sc, T));
            }
            // Without a vessel target the overlay is switched off and its other parameters keep
            // their last values.
            bool veOn = VesselOn && Vessel != null && Vessel.Target != null;
            _compMat.SetFloat("_VesselOn", veOn ? 1 : 0);
            if (veOn)
            {
                _compMat.SetTexture("_Buddy", Vessel.Target);
                _compMat.SetTexture("_BuddyBloom", Vessel.BloomTarget != null ? (Texture)Vessel.BloomTarget : Texture2D.blackTexture);
                _compMat.SetFloat("_BuddyBloomK", Vessel.BloomAmount);
                // Packs xMin, yMin, xMax, yMax in Y-up UVs, so the rect's bottom (yMax) becomes
                // the lower v.
                _compMat.SetVector("_Vessel", new Vector4(VesselRect.x / ScreenW, 1f - VesselRect.yMax / ScreenH, VesselRect.xMax / ScreenW, 1f - VesselRect.y / ScreenH));
                _compMat.SetFloat("_Reveal", Reveal);
                _compMat.SetColor("_VesselEdge", VesselEdge.linear * 3f);
            }
        }

        readonly List<Vector3> _v = new List<Vector3>(8192);
        readonly List<Color32> _c = new List<Color32>(8192);
        readonly List<Vector4> _u0 = new List<Vector4>(8192);
        readonly List<Vector4> _u1 = new List<Vector4>(8192);

        void DrawCanvas()
        {
            var cv = Canvas;
            // With no vertices the mesh keeps last frame's contents but is not drawn.
            if (cv.Verts.Count == 0) return;
            _v.Clear(); _c.Clear(); _u0.Clear(); _u1.Clear();
            for (int i = 0; i < cv.Verts.Count; i++)
            {
                var v = cv.Verts[i];
                _v.Add(new Vector3(v.x, v.y, 0f)); _c.Add(v.c); _u0.Add(v.uv0); _u1.Add(v.uv1);
            }
            _shapeMesh.Clear();
            _shapeMesh.SetVertices(_v); _shapeMesh.SetColors(_c);
            _shapeMesh.SetUVs(0, _u0); _shapeMesh.SetUVs(1, _u1);
            // Bounds are skipped during SetTriangles; they are set on the next line.
            _shapeMesh.SetTriangles(cv.Tris, 0, false);
            _shapeMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e5f);

            // Stage units to clip space through a projection built entirely from numbers;
            // GetGPUProjectionMatrix then fixes up the graphics API differences.
            float W = ScreenW, H = ScreenH, d = PxPerUnit;
            var m = Matrix4x4.identity;
            // Maps stage x to clip x: stage 0 becomes Stage.x on screen, and d times 300 units
            // spans Stage.width pixels.
            m.m00 = 2f * d / W; m.m03 = 2f * Stage.x / W - 1f;
            // Negative scale flips Y, because stage space runs down while clip space runs up.
            m.m11 = -2f * d / H; m.m13 = 1f - 2f * Stage.y / H;
            // True because the canvas draws into a render texture, which flips Y on some graphics
            // APIs.
            var proj = GL.GetGPUProjectionMatrix(m, true);
            _shapeMat.SetMatrix("_StageToClip", proj);
            _shapeMat.SetFloat("_HdrMul", 1f);
            var prev = RenderTexture.active;
            // Previous active target is restored below so callers see no change.
            RenderTexture.active = _hdr; // viewport = the HDR target, independent of the game camera
            GL.PushMatrix();
            GL.LoadIdentity();
            _shapeMat.SetPass(0);
            Graphics.DrawMeshNow(_shapeMesh, Matrix4x4.identity);
            GL.PopMatrix();
            RenderTexture.active = prev;
        }

        /// <summary>The frame as an image at screen size: the composite's own output is read
        /// back, so it matches what the pipeline produced.</summary>
        public Texture2D Snapshot()
        {
            var mid = RenderTexture.GetTemporary(ScreenW, ScreenH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Runs the composite with its current parameters, so it reflects the most recent
            // RenderFrame.
            Graphics.Blit(null, mid, _compMat, 0);
            var prev = RenderTexture.active;
            RenderTexture.active = mid;
            var tex = new Texture2D(ScreenW, ScreenH, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, ScreenW, ScreenH), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(mid);
            return tex;
        }

        // ── small helpers ──────────────────────────────────────────────
        public static void Kill(UnityEngine.Object o)
        {
            if (o == null) return;
            // Destroy is deferred and only valid while playing; in the editor the object must go
            // immediately.
            if (Application.isPlaying) Destroy(o); else DestroyImmediate(o);
        }

        void OnDestroy()
        {
            Release();
            if (Cluster != null) Cluster.Dispose();
            // Buffers first, then the materials and meshes this component created.
            foreach (var o in new UnityEngine.Object[] { _shapeMat, _postMat, _compMat, _skyMat, _shapeMesh, _skyMesh })
                if (o != null) Kill(o);
        }

        Material _shapeMat, _postMat, _compMat, _skyMat;
        Mesh _shapeMesh, _skyMesh;
        Transform _sky;
        RenderTexture _hdr;
        Camera _present;
        Transform _presentQuad;
        readonly List<RenderTexture> _down = new List<RenderTexture>(), _up = new List<RenderTexture>();
        GraphicsFormat _fmt;
        bool _ready;
    }
}
