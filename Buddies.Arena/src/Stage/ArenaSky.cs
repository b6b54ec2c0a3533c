using Buddies.UI;
using UnityEngine;
using Rendering=UnityEngine.Rendering;

namespace Buddies.Arena.Stage
{
    // The duel's sky: one parameter shader, one PIECE. It fills the room camera's own view at a
    // fixed depth, BEHIND the valley (which writes depth, so terrain and fighters occlude it) and
    // in front of the clear colour. Fit runs in LateUpdate, so the frame shown is always the
    // current view.
    [DefaultExecutionOrder(-50)]
    public sealed class ArenaSky : MonoBehaviour
    {
        // a shade above the opaque world queues yet comfortably below transparency, so opaque
        // geometry draws over the sky and any translucent world material still sorts after it -
        // the piece is the room's furthest backdrop
        public const int Queue = 2605;

        // the box fills the camera view at a depth a hair inside the projection far plane
        private Camera _cam;
        private Material _mat;
        private Mesh _mesh;
        private MeshRenderer _mr;
        private string _key; int _ver=int.MinValue, _n;
        private float _t;

        // The wear channel: the backdrop piece read from and mirrored into the page looks;
        // each theme is its own piece
        public static string Piece
        { get => PageLooks.Backdrop;
          set => PageLooks.Mirror("backdrop", value); }

        // Nothing is created for a missing camera or a missing asset, and the sky stays hidden
        // until a piece draws.
        public static ArenaSky Attach(Camera cam)
        {
            if (cam == null) return null;
            var sh = Resources.Load<Shader>("ArenaBackdrop");
            if (sh == null) { Debug.LogError("[ARENA] shader ArenaBackdrop missing from Arena/Stage/Resources"); return null; }
            var go = new GameObject("arena-sky") { layer = 0 };
            // Parented to the camera: it follows the room camera's world pose every frame
            go.transform.SetParent(cam.transform, false);
            var s = go.AddComponent<ArenaSky>();
            s._cam = cam;
            s._mat = new Material(sh) { name = "arena-sky", renderQueue = Queue };
            s._mesh = new Mesh { name = "arena-sky-quad",
                vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                    new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) },
                uv = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 } };
            // Frustum culling needs a real size; the box is huge on purpose
            s._mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            go.AddComponent<MeshFilter>().sharedMesh = s._mesh;
            s._mr = go.AddComponent<MeshRenderer>();
            s._mr.sharedMaterial = s._mat;
            s._mr.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            s._mr.receiveShadows = false;
            s._mr.lightProbeUsage = Rendering.LightProbeUsage.Off;
            s._mr.reflectionProbeUsage = Rendering.ReflectionProbeUsage.Off;
            s.Frame(0f);
            Debug.Log("[ARENA] backdrop " + ArenaSky.Piece + " (" + s._n + " layers)");
            return s;
        }

        // Safe to call any time: recomposes the layered grade looks only when the piece changed.
        public void Frame(float t) { _t = t; Fit(); }

        private void LateUpdate() { Fit(); }
        private static readonly int IdBox = Shader.PropertyToID("_LyBox");

        private void Fit()
        {
            if (_cam == null || _mat == null) return;
            // One Apply builds the channel: the piece with the layered grade stack over it
            string key = Piece;
            // Reference comparison on the string plus the looks version: Apply, which rebuilds the
            // layers, runs only when the piece object or the looks change.
            if (!ReferenceEquals(key, _key) || _ver != PageLooks.Version) { _key = key; _ver = PageLooks.Version; _n = PageLooks.Apply(_mat, key); }
            _mr.enabled = _n > 0;
            // With no layers the renderer is disabled and the transform and box are left
            // untouched.
            if (_n == 0) return; // nothing wears the backdrop channel: the room keeps its sky
            // At 94% of the far plane the box stays inside the clip range while sitting behind
            // everything nearer.
            float z = _cam.farClipPlane * 0.94f;
            float hh = _cam.orthographic ? _cam.orthographicSize * 2f
                : 2f * z * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float hw = hh * _cam.aspect;
            var tf = transform;
            tf.localPosition = new Vector3(0, 0, z); tf.localRotation = Quaternion.identity;
            tf.localScale = new Vector3(hw, hh, 1f);
            // The shader's box: canvas size in canvas pixels, canvas pixel SIZE in render pixels.
            // Both from the single shared source (UIKit), so this sky and the page behind the
            // canvas agree on the cell by construction.
            float ph = Mathf.Max(1f, _cam.pixelHeight), pw = Mathf.Max(1f, _cam.pixelWidth);
            // The canvas pixel size is UIKit.Scale rescaled from the screen to this camera's pixel
            // height, with a floor of 0.25 so the 1/cp term stays bounded.
            float cp = Mathf.Max(0.25f, UIKit.Scale * ph / Mathf.Max(1f, Screen.height));
            _mat.SetVector(IdBox, new Vector4(pw / cp, ph / cp, 1f / cp, _t));
        }

        private void OnDestroy()
        {
            if (_mat != null) { if (Application.isPlaying) Destroy(_mat); else DestroyImmediate(_mat); }
            if (_mesh != null) { if (Application.isPlaying) Destroy(_mesh); else DestroyImmediate(_mesh); }
        }
    }
}
