/*
 * Draws a full-screen backdrop quad with a shared shader material. The quad sits either under its
 * own orthographic camera, placed far below the scene, or in front of a host camera. Ensure
 * creates the single instance and passes the host and layer to Awake through static pending
 * fields. Each LateUpdate re-bakes a text-log texture when it is missing or the UI scale has
 * changed, sizes the quad, and calls Apply to push theme colour stops, grid, log and wall settings
 * into the material. DrawImmediate uses the same Apply to draw into a GUI rect, and a theme change
 * drops the baked log so it is rebuilt.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
namespace Buddies.UI
{
public sealed class BackdropView : MonoBehaviour
{
    /// <summary>
    /// Awake sets this, and OnDestroy clears it only if it still points to that instance, so Ensure
    /// returns the existing view instead of making a second one.
    /// </summary>
    public static BackdropView Active { get; private set; }
    Camera _cam;
    MeshRenderer _quad;
    const int LINES = 46;
    /// <summary>
    /// Opacity the shader gets for the log overlay; Apply sends 0 instead while no log texture
    /// exists.
    /// </summary>
    public static float LogAlpha = 0.26f;
    static readonly string[] PHRASES = new[] {
        "SEED-TO-SOUL LINK STABLE",
        "ENTROPY POOL NOMINAL",
        "PARITY LOCKED",
        "SUBSTRATE SCAN",
        "VESSEL BIND OK",
        "HEX MAP VERIFIED",
        "LATTICE COHERENT",
        "DERIVATION KERNEL GEN2",
        "MULBERRY32 SEEDED",
        "SHA256 DIGEST OK",
        "SOUL UUID BOUND",
        "GEN2 KERNEL ARMED",
        "OFFLINE SUBSTRATE",
        "VOXEL MESH WATERTIGHT",
    };
    static Material _mat;
    /// <summary>
    /// Made once from the "Backdrop" resource shader and shared by every instance and by
    /// DrawImmediate; when the shader can't be loaded it logs an error and returns null, and every
    /// caller then draws nothing.
    /// </summary>
    static Material Mat
    {
        get
        {
            if (_mat == null)
            {
                var sh = Resources.Load<Shader>("Backdrop");
                if (sh == null) { Debug.LogError("[UI] Backdrop shader missing"); return null; }
                _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            return _mat;
        }
    }
    /// <summary>
    /// Baked texture of text lines; _logScale is the UI scale it was baked at (-1 forces the first
    /// bake) and _logW/_logH its size in screen pixels.
    /// </summary>
    static Canvas2D _log;
    static float _logScale = -1f;
    static float _logW, _logH;
    public static BackdropView Ensure(bool quietMain = false, Camera host = null, int layer = 30)
    {
        // With quietMain, every on-screen camera tagged MainCamera is disabled except this view's
        // own camera, even when a view already exists.
        if (quietMain)
        {
            var cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                var c = cams[i];
                if (c != null && c.targetTexture == null && c.CompareTag("MainCamera"))
                {
                    if (Active == null || c != Active._cam) c.enabled = false;
                }
            }
        }
        if (Active != null) return Active;
        // AddComponent runs Awake at once, so host and layer must be in these statics before the
        // component is added.
        _pendingHost = host;
        _pendingLayer = layer;
        var go = new GameObject("backdrop");
        if (host != null) go.transform.SetParent(host.transform, false);
        return go.AddComponent<BackdropView>();
    }
    static Camera _pendingHost;
    static int _pendingLayer = 30;
    Camera _host;
    void Awake()
    {
        Active = this;
        _host = _pendingHost;
        int layer = _pendingLayer;
        _pendingHost = null;
        // Without a host the view owns a camera: orthographic size 1 makes it two units tall,
        // depth -100 draws it before higher-depth cameras, and the one-layer culling mask limits
        // it to that layer, where the quad is put.
        if (_host == null)
        {
            _cam = gameObject.AddComponent<Camera>();
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Color.black;
            _cam.orthographic = true;
            _cam.orthographicSize = 1f;
            _cam.depth = -100f;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 10f;
            _cam.cullingMask = 1 << layer;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            transform.position = new Vector3(0f, -6000f, 0f);
        }
        var mat = Mat;
        // With no material the component disables itself, so LateUpdate never runs and no quad or
        // theme subscription is made.
        if (mat == null) { enabled = false; return; }
        var go = Prims.Quad("backdrop-quad");
        go.layer = layer;
        go.transform.SetParent(transform, false);
        // z = 1 puts the quad inside the own camera's 0.1–10 clip range; in host mode LateUpdate
        // moves it.
        go.transform.localPosition = new Vector3(0f, 0f, 1f);
        _quad = go.GetComponent<MeshRenderer>();
        _quad.sharedMaterial = mat;
        _quad.shadowCastingMode = ShadowCastingMode.Off;
        _quad.receiveShadows = false;
        ArchiveTheme.Changed += Restyle;
    }
    /// <summary>
    /// Dropping the baked log makes the next LateUpdate bake it again with the new theme.
    /// </summary>
    static void Restyle() { if (_log != null) { _log.Release(); _log = null; } }
    static void BakeLog()
    {
        float s = UIKit.Scale;
        float fsBase = 13.5f;
        // Rows are 2.9 times the font size: at scale 1 a row is 39.15 px and 46 rows make the log
        // 1800.9 px tall; width is 380 px times scale, capped at the screen width.
        float rowH = fsBase * 2.9f;
        _logW = Mathf.Min(Screen.width, 380f * s);
        _logH = LINES * rowH * s;
        _logScale = s;
        // The texture is baked at half resolution, clamped to 64..2048 per side: 380 × 1800.9
        // becomes 190 × 900.
        float bs = 0.5f;
        int tw = Mathf.Clamp(Mathf.RoundToInt(_logW * bs), 64, 2048), th = Mathf.Clamp(Mathf.RoundToInt(_logH * bs), 64, 2048);
        if (_log == null) _log = new Canvas2D { Msaa = 1 };
        // If Begin fails, nothing is drawn and End is not called.
        if (!_log.Begin(_logW, _logH, tw, th, new Color(0f, 0f, 0f, 0f))) return;
        for (int i = 0; i < LINES; i++)
        {
            string hex = ((i * 7919) % 0xFFFFFF).ToString("x6");
            string lead = i % 3 == 0 ? ">>" : "OK";
            string line = PHRASES[i % PHRASES.Length] + "   0x" + hex + "   " + lead;
            _log.FillText(line, _logW * 0.5f, (i + 0.5f) * rowH * s, fsBase * s, Color.white, TextAnchor.MiddleCenter, FontStyle.Normal, 0f, 1f);
        }
        _log.End();
    }
    /// <summary>
    /// Fixed eight-slot buffers, reused on every Apply call.
    /// </summary>
    static readonly Vector4[] _stops = new Vector4[8];
    static readonly Color[] _sc = new Color[8];
    static readonly float[] _sp = new float[8];
    static readonly int IdLyO = Shader.PropertyToID("_LyO");
    /// <summary>
    /// Last wall string (compared by reference), PageLooks version and material id, so
    /// PageLooks.Apply runs only when one of them changes.
    /// </summary>
    static string _wallKey; static int _wallVer = int.MinValue; static int _wallMat;
    public const float WallOpacity = 0.22f;
    static void Apply(Material m, Rect part)
    {
        var P = ArchiveTheme.P;
        int n = ArchiveTheme.Stops(P, _sc, _sp);
        // Pads the shader's eight slots by repeating the last stop: with n = 3, slots 3–7 copy
        // stop 2.
        for (int i = 0; i < 8; i++)
        {
            int idx = Mathf.Min(i, n - 1);
            var c = _sc[idx];
            _stops[i] = new Vector4(c.r, c.g, c.b, _sp[idx]);
        }
        m.SetVectorArray("_Stops", _stops);
        m.SetFloat("_NStops", n);
        var grid = ArchiveTheme.BackdropGrid(P);
        m.SetVector("_GridCol", new Vector4(grid.r, grid.g, grid.b, 1f));
        m.SetVector("_LogCol", new Vector4(P.Scene.r, P.Scene.g, P.Scene.b, 1f));
        m.SetVector("_Screen", new Vector4(Screen.width, Screen.height, UIKit.Scale, Time.unscaledTime));
        bool hasLog = _log != null && _log.Texture != null;
        m.SetVector("_Log", new Vector4(_logW, _logH, hasLog ? LogAlpha : 0f, 96f));
        if (hasLog) m.SetTexture("_LogTex", _log.Texture);
        m.SetVector("_Part", new Vector4(part.x, part.y, part.width, part.height));
        string wall = PageLooks.Wall;
        if (!ReferenceEquals(wall, _wallKey) || _wallVer != PageLooks.Version || _wallMat != m.GetInstanceID())
        {
            _wallKey = wall; _wallVer = PageLooks.Version; _wallMat = m.GetInstanceID();
            PageLooks.Apply(m, wall, 8);
        }
        m.SetFloat(IdLyO, WallOpacity);
    }
    public static void DrawImmediate(Rect part)
    {
        if (Event.current == null || Event.current.type != EventType.Repaint) return;
        if (part.width <= 0f || part.height <= 0f) return;
        var m = Mat; if (m == null) return;
        Apply(m, part);
        Graphics.DrawTexture(part, Texture2D.whiteTexture, m);
    }
    void LateUpdate()
    {
        var m = Mat; if (m == null) return;
        // Bakes when there is no texture or the UI scale has moved more than 0.001 since the last
        // bake.
        if (_log == null || _log.Texture == null || Mathf.Abs(_logScale - UIKit.Scale) > 0.001f) BakeLog();
        if (_host == null)
        {
            // The quad is two units tall to match orthographic size 1, and its width follows the
            // aspect: 1920×1080 gives 3.56 × 2.
            _quad.transform.localScale = new Vector3(2f * Screen.width / Mathf.Max(1f, Screen.height), 2f, 1f);
        }
        else
        {
            // The quad sits at half the host's far plane (at most 60000) and is sized to the
            // frustum height there plus 2%: fov 60 and far 1000 give dist 500 and height ≈ 577.4.
            float dist = Mathf.Min(_host.farClipPlane * 0.5f, 60000f);
            float hh = _host.orthographic ? _host.orthographicSize * 2f : 2f * dist * Mathf.Tan(_host.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _quad.transform.localPosition = new Vector3(0f, 0f, dist);
            _quad.transform.localRotation = Quaternion.identity;
            _quad.transform.localScale = new Vector3(hh * _host.aspect * 1.02f, hh * 1.02f, 1f);
        }
        Apply(m, new Rect(0f, 0f, Screen.width, Screen.height));
    }
    void OnDestroy()
    {
        if (Active == this) Active = null;
        ArchiveTheme.Changed -= Restyle;
    }
}
}
