using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;

namespace Buddies.Evolution.View
{
    // The life burst's sigils: one flat quad per sigil, drawn by the ArenaFx2Mesh shader
    // in its sprite mode (4). Every sigil has its own material, so its sheet cell, colours,
    // reveal and opacity are set per draw.
    internal sealed class LifeSigils
    {
        // the sprite sheet's 16x16 grid and its size in pixels
        private const int SpriteGrid = 16;
        /// <summary>
        /// With a 16x16 grid on a 2048 sheet each cell is 128 pixels, so half a pixel is 1/4096 of
        /// the sheet.
        /// </summary>
        private const int AtlasSize = 2048;

        private readonly Transform _root;
        private readonly List<Object> _owned;
        private readonly Mesh _quad;
        private readonly Texture2D _sprites;
        private readonly int _queue;
        public readonly bool Ok;
        public readonly string Problem;

        private readonly List<LifeSigil> _all = new List<LifeSigil>();

        public LifeSigils(Transform parent, int queue, List<Object> owned)
        {
            _owned = owned;
            _queue = queue;
            _root = new GameObject("life-fx-sigils").transform;
            _root.SetParent(parent, false);

            _sprites = Resources.Load<Texture2D>("Fx2/fx2-sprites");
            Shader shader = Resources.Load<Shader>("ArenaFx2Mesh");
            if (_sprites == null)
                Problem = "the battle's sigil sprites (Resources Fx2/fx2-sprites) are missing";
            else if (shader == null)
                Problem = "the battle's FX shader (Resources ArenaFx2Mesh) is missing";
            // Ok is false when either resource failed to load; Get then hands out null and no quad
            // mesh is made.
            Ok = Problem == null;
            if (!Ok)
            {
                Debug.LogError("[EVO-FX] the sigils are OFF: " + Problem);
                return;
            }

            // The one quad mesh is shared by every sigil and goes into the owned list with the
            // materials, so whoever holds that list frees it.
            _quad = QuadXY();
            owned.Add(_quad);
        }

        // one grid cell's share of the sheet, and half a pixel of it
        private const float UvScale = 1f / SpriteGrid;
        private const float UvHalfPad = 0.5f / AtlasSize;

        public static Vector4 Uv(int cell)
        {
            // (u, v, width, height) of the cell, counted from the top of the sheet and inset
            // by half a pixel on each side so the bilinear sample stays inside the cell
            int i = cell % SpriteGrid;
            int j = cell / SpriteGrid;
            // Cell 17 gives i = 1, j = 1: u = 0.0625 + 0.000244, v = 1 - 0.125 + 0.000244, and
            // width and height 0.0625 - 0.000488. Cells past 255 give a v below zero.
            return new Vector4(i * UvScale + UvHalfPad, 1f - (j + 1) * UvScale + UvHalfPad, UvScale - 2f * UvHalfPad, UvScale - 2f * UvHalfPad);
        }

        // a free sprite, or a new one when all are busy
        public LifeSigil Get()
        {
            if (!Ok) return null;
            // A linear scan reuses the first free sigil; the pool only grows, and sigils are never
            // destroyed one by one.
            for (int k = 0; k < _all.Count; k++)
                if (!_all[k].Busy) { _all[k].Busy = true; return _all[k]; }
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
            // Each sigil gets its own material instead of a shared one, so the per-sigil values
            // set in Place don't leak into other sigils.
            s.Mat = ValeMats.Make("ArenaFx2Mesh", "life-sigil", _queue, ValeBlend.AddGlow, false, false, CullMode.Off, _owned);
            // mode 4 = sprites, style 0, layer 0
            s.Mat.SetFloat(IdMode, 4f);
            s.Mat.SetFloat(IdStyle, 0f);
            s.Mat.SetFloat(IdLayer, 0f);
            s.Mat.SetTexture(IdSprTex, _sprites);
            // These values stay fixed for the sigil's life; Place sets only the cell, colours, _P0
            // and opacity.
            s.Mat.SetFloat(IdRamp, -1f);
            s.Mat.SetFloat(IdSeed, 0f);
            s.Mat.SetVector(IdCol3, Vector4.one);
            s.Mat.SetVector(IdP1, Vector4.zero);
            mr.sharedMaterial = s.Mat;
            // A new sigil comes back busy and shown, the same state a reused one is in after Get.
            s.Busy = true;
            s.Shown = true;
            _all.Add(s);
            return s;
        }

        public void Release(LifeSigil s)
        {
            if (s == null) return;
            // Release only hides and frees the sigil; its object and material stay for the next
            // Get.
            s.Busy = false;
            s.Show(false);
        }

        // One sigil on a surface: `at` and `normal` in world space, `size` the quad's edge,
        // `angleDeg` its turn about the normal, `cell` its sheet cell, `colDisp`/`col2Disp`
        // its two colours, `reveal`, `ringTurn` and `flicker` the shader's _P0, `opacity`
        // its fade. A sigil too faint to see is hidden.
        private static readonly Quaternion QFlat = Quaternion.AngleAxis(90f, Vector3.right);

        public void Place(LifeSigil s, Vector3 at, Vector3 normal, float size, float angleDeg, int cell,
            Vector4 colDisp, Vector4 col2Disp, float reveal, float ringTurn, float flicker, float opacity)
        {
            if (s == null) return;
            // Written as a negated comparison so a NaN opacity hides the sigil too.
            if (!(opacity > 0.003f)) { s.Show(false); return; }
            s.Show(true);
            // the quad lies flat; tilt its up onto the surface normal, then turn the art
            // about its own axis
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.AngleAxis(angleDeg, Vector3.up) * QFlat;
            // Lifting the quad 0.05 along the normal keeps it from z-fighting with the surface it
            // lies on.
            s.Tr.SetPositionAndRotation(at + normal * 0.05f, rot);
            // The size is floored at 0.001 so a zero or negative size never gives a zero or
            // mirrored scale.
            float sc = Mathf.Max(0.001f, size);
            s.Tr.localScale = new Vector3(sc, sc, sc);
            s.Mat.SetVector(IdUvA, Uv(cell));
            s.Mat.SetVector(IdCol, new Vector4(colDisp.x, colDisp.y, colDisp.z, 1f));
            s.Mat.SetVector(IdCol2, new Vector4(col2Disp.x, col2Disp.y, col2Disp.z, 1f));
            // The third component of _P0 is always 1; reveal and flicker are clamped to 0..1, the
            // ring turn is not.
            s.Mat.SetVector(IdP0, new Vector4(Mathf.Clamp01(reveal), ringTurn, 1f, Mathf.Clamp01(flicker)));
            s.Mat.SetFloat(IdOpacity, Mathf.Clamp01(opacity));
        }

        public void HideAll()
        {
            // HideAll returns every sigil to the pool, so handles held by callers become free for
            // reuse by Get.
            for (int k = 0; k < _all.Count; k++) { _all[k].Busy = false; _all[k].Show(false); }
        }

        public void Destroy()
        {
            // Only the root and its child sigils are destroyed here; the mesh and materials are in
            // the owned list.
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        private static Mesh QuadXY()
        {
            Mesh m = new Mesh();
            m.name = "life-sigil-quad";
            m.SetVertices(new List<Vector3> {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) });
            m.SetNormals(new List<Vector3> { Vector3.back, Vector3.back, Vector3.back, Vector3.back });
            m.SetColors(new List<Color32> { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) });
            // uv0: the quad's corners
            m.SetUVs(0, new List<Vector4> {
                new Vector4(0f, 0f, 0f, 0f), new Vector4(0f, 1f, 0f, 0f),
                new Vector4(1f, 1f, 0f, 0f), new Vector4(1f, 0f, 0f, 0f) });
            // uv1: zero
            m.SetUVs(1, new List<Vector4> { Vector4.zero, Vector4.zero, Vector4.zero, Vector4.zero });
            // The two triangles 0-1-2 and 0-2-3 cover the quad; culling is off in the material, so
            // either winding is drawn.
            m.SetIndices(new[] { 0, 1, 2, 0, 2, 3 }, MeshTopology.Triangles, 0, true);
            return m;
        }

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
    }
}
