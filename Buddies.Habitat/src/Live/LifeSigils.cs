/*
 * Draws sprite sigils flat on surfaces by handing out pooled quads, each with its own
 * additive-glow material that samples one cell of a sprite sheet. The constructor loads the sheet
 * and shader and builds one shared quad mesh. Callers take a sigil with Get, position and tint it
 * each frame with Place, and return it with Release or HideAll. If a resource is missing, Ok stays
 * false and Get returns null, so callers must handle null sigils.
 */
using System.Collections.Generic;
using Buddies.Habitat.Stage;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// Sigils on the surface: sprites from a 16x16 sheet, each drawn on a pooled quad with its
    /// own material. The quad is unit size in XY and is laid flat against the surface normal.
    /// </summary>
    internal sealed class LifeSigils
    {
        private const int SpriteGrid = 16;   // 16x16 sigils in the sheet
        private const int AtlasSize = 2048;

        // Lays the XY quad flat over the floor.
        private static readonly Quaternion QFlat = Quaternion.AngleAxis(90f, Vector3.right);

        private static readonly int IdMode = Shader.PropertyToID("_Mode");
        private static readonly int IdStyle = Shader.PropertyToID("_Style");
        private static readonly int IdLayer = Shader.PropertyToID("_Layer");
        private static readonly int IdSprTex = Shader.PropertyToID("_SprTex");
        private static readonly int IdUvA = Shader.PropertyToID("_UvA");
        private static readonly int IdP0 = Shader.PropertyToID("_P0");
        private static readonly int IdP1 = Shader.PropertyToID("_P1");
        private static readonly int IdCol = Shader.PropertyToID("_Col");
        private static readonly int IdCol2 = Shader.PropertyToID("_Col2");
        private static readonly int IdCol3 = Shader.PropertyToID("_Col3");
        private static readonly int IdOpacity = Shader.PropertyToID("_Opacity");
        private static readonly int IdRamp = Shader.PropertyToID("_Ramp");
        private static readonly int IdSeed = Shader.PropertyToID("_Seed");

        private readonly Transform _root;
        private readonly List<Object> _owned;
        /// <summary>
        /// The pool only grows; released sigils stay here with Busy false and are reused in list
        /// order.
        /// </summary>
        private readonly List<LifeSigil> _all = new List<LifeSigil>();
        private readonly Mesh _quad;
        private readonly Texture2D _sprites;
        private readonly int _queue;
        public readonly bool Ok;
        public readonly string Problem;

        public LifeSigils(Transform parent, int queue, List<Object> owned)
        {
            _owned = owned;
            _queue = queue;
            _root = new GameObject("life-fx-sigils").transform;
            _root.SetParent(parent, false);

            _sprites = Resources.Load<Texture2D>("Fx2/fx2-sprites");
            Shader fx = Resources.Load<Shader>("ArenaFx2Mesh");
            // The sprite check comes first, so when both resources are missing only the sprites
            // are reported.
            if (_sprites == null)
                Problem = "the battle's sigil sprites (Resources Fx2/fx2-sprites) are missing";
            else if (fx == null)
                Problem = "the battle's FX shader (Resources ArenaFx2Mesh) is missing";
            Ok = Problem == null;
            if (!Ok)
            {
                Debug.LogError("[EVO-FX] the sigils are OFF: " + Problem);
                return;
            }
            // Reached only when Ok is true, so _quad stays null on failure, and Get's early return
            // keeps it from being used.
            _quad = QuadXY();
            owned.Add(_quad);
        }

        /// <summary>The UV rect for one cell of the 16x16 sheet.</summary>
        public static Vector4 Uv(int cell)
        {
            // Rows count down from the top of the sheet; only cells 0 to 255 fall inside it.
            int col = cell % SpriteGrid, row = cell / SpriteGrid;
            const float pad = 0.5f / AtlasSize;
            float cell01 = (float)(AtlasSize / SpriteGrid) / AtlasSize;
            // Each 128-texel cell is inset half a texel on every side, giving a 127-texel rect;
            // for example, cell 17 is col 1, row 1, giving origin (0.0627, 0.8752) and a size of
            // 0.0620.
            return new Vector4(col * cell01 + pad, 1f - (row + 1) * cell01 + pad,
                (AtlasSize / SpriteGrid - 1f) / AtlasSize, (AtlasSize / SpriteGrid - 1f) / AtlasSize);
        }

        public LifeSigil Get()
        {
            if (!Ok) return null;
            // A free sigil is reused with its existing material; only Busy changes here, and it
            // stays hidden until Place shows it.
            for (int i = 0; i < _all.Count; i++)
                if (!_all[i].Busy) { _all[i].Busy = true; return _all[i]; }
            LifeSigil s = new LifeSigil();
            s.Go = new GameObject("life-sigil-" + _all.Count);
            s.Tr = s.Go.transform;
            s.Tr.SetParent(_root, false);
            s.Go.AddComponent<MeshFilter>().sharedMesh = _quad;
            MeshRenderer mr = s.Go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.allowOcclusionWhenDynamic = false;
            // Each sigil gets its own material, so per-sigil colours and UVs set in Place don't
            // affect other sigils.
            s.Mat = ValeMats.Make("ArenaFx2Mesh", "life-sigil", _queue, ValeBlend.AddGlow, false, false, CullMode.Off, _owned);
            // These values are fixed for the sigil's whole life; Place sets only _UvA, _Col,
            // _Col2, _P0 and _Opacity.
            s.Mat.SetFloat(IdMode, 4f);
            s.Mat.SetFloat(IdStyle, 0f);
            s.Mat.SetFloat(IdLayer, 0f);
            s.Mat.SetTexture(IdSprTex, _sprites);
            s.Mat.SetFloat(IdRamp, -1f);
            s.Mat.SetFloat(IdSeed, 0f);
            s.Mat.SetVector(IdCol3, Vector4.one);
            s.Mat.SetVector(IdP1, Vector4.zero);
            mr.sharedMaterial = s.Mat;
            s.Busy = true;
            s.Shown = true;
            _all.Add(s);
            return s;
        }

        public void Release(LifeSigil s)
        {
            // Only clears the flag and hides the sigil; the object stays in the pool for the next
            // Get.
            if (s == null) return;
            s.Busy = false;
            s.Show(false);
        }

        /// <summary>Place a held sigil; normal = the surface's outward face.</summary>
        public void Place(LifeSigil s, Vector3 at, Vector3 normal, float size, float angleDeg,
            int cell, Vector4 colDisp, Vector4 col2Disp, float reveal, float ringTurn, float flicker, float opacity)
        {
            if (s == null) return;
            // Written as a negated comparison so a NaN opacity also hides the sigil.
            if (!(opacity > 0.003f)) { s.Show(false); return; }
            s.Show(true);
            // Applied right to left: QFlat turns the quad's back-facing normal to +Y, the sigil
            // spins about that up axis, then the result tilts from up onto the surface normal.
            Quaternion n = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.AngleAxis(angleDeg, Vector3.up) * QFlat;
            // Lifts the quad 0.05 along the normal so it sits just off the surface; the offset
            // scales with the normal's length.
            s.Tr.SetPositionAndRotation(at + normal * 0.05f, n);
            // Size is floored at 0.001, so zero or negative sizes give a tiny quad rather than a
            // flipped or collapsed one.
            float k = Mathf.Max(0.001f, size);
            s.Tr.localScale = new Vector3(k, k, k);
            s.Mat.SetVector(IdUvA, Uv(cell));
            s.Mat.SetVector(IdCol, new Vector4(colDisp.x, colDisp.y, colDisp.z, 1f));
            s.Mat.SetVector(IdCol2, new Vector4(col2Disp.x, col2Disp.y, col2Disp.z, 1f));
            // The third component is always 1; reveal and flicker are clamped to 0..1, but
            // ringTurn is passed through unclamped.
            s.Mat.SetVector(IdP0, new Vector4(Mathf.Clamp01(reveal), ringTurn, 1f, Mathf.Clamp01(flicker)));
            s.Mat.SetFloat(IdOpacity, Mathf.Clamp01(opacity));
        }

        public void HideAll()
        {
            // Frees every sigil at once, so any sigil a caller still holds can be handed out again
            // by Get.
            for (int i = 0; i < _all.Count; i++) { _all[i].Busy = false; _all[i].Show(false); }
        }

        public void Destroy()
        {
            // Destroying the root also removes every pooled sigil object; the quad was added to
            // the caller's owned list and is not destroyed here.
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        private static Mesh QuadXY()
        {
            Color32 white = new Color32(255, 255, 255, 255);
            Mesh m = new Mesh { name = "life-sigil-quad" };
            // A unit quad centred on the origin in the XY plane, with corners ordered bottom-left,
            // top-left, top-right, bottom-right.
            m.SetVertices(new List<Vector3>
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            });
            m.SetNormals(new List<Vector3> { Vector3.back, Vector3.back, Vector3.back, Vector3.back });
            m.SetColors(new List<Color32> { white, white, white, white });
            // UV0 maps the corners to 0..1, which the shader presumably combines with _UvA to
            // select the cell; UV1 is zeroed.
            m.SetUVs(0, new List<Vector4> { new Vector4(0, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(1, 1, 0, 0), new Vector4(1, 0, 0, 0) });
            m.SetUVs(1, new List<Vector4> { Vector4.zero, Vector4.zero, Vector4.zero, Vector4.zero });
            // Two triangles share the 0–2 diagonal; the material's Cull Off draws them from both
            // sides.
            m.SetIndices(new[] { 0, 1, 2, 0, 2, 3 }, MeshTopology.Triangles, 0, true);
            return m;
        }
    }
}
