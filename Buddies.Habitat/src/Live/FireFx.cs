/*
 * Builds a hearth fire from three flame meshes, a spark mesh, an ember mesh and a light mesh that
 * share one glow material, all parented under a root that starts inactive. Update runs each frame.
 * It eases a level toward 1 or 0 depending on whether the commons site exists and is lit, and
 * feeds that level to the ambient sound. It moves the root only when the site index changes, then
 * animates the material's opacity and the scale and rotation of each part. Every mesh and the
 * material are recorded in _owned, so Dispose can destroy them with the root.
 */
using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using WildsLook = Buddies.Evolution.View.Live.WildsLook;
namespace Buddies.Habitat.Live
{
    public sealed class FireFx : IDisposable
    {
        /// <summary>
        /// Parent of every part; its active flag is the only visibility switch Update and Show
        /// toggle.
        /// </summary>
        readonly Transform _root;
        readonly Material _mat;
        readonly Transform _sparks;
        readonly Transform _embers;
        readonly Transform _light;
        readonly ValeWorld _W;
        readonly ValeMath.Terrain _T;
        /// <summary>
        /// Fade value in 0..1, stepped by MoveTowards in Update.
        /// </summary>
        float _level;
        /// <summary>
        /// True only when the first flame mesh baked; without it the fire never wants to show.
        /// </summary>
        bool _built;
        /// <summary>
        /// Meshes and the material created here, destroyed in Dispose.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        readonly Transform[] _flames = new Transform[3];
        bool _shown = true;
        /// <summary>
        /// Starts at -1 so the first valid site always triggers placement.
        /// </summary>
        int _site = -1;
        public float Level => _level;
        /// <summary>
        /// Reports a fixed six renderers (three flames, sparks, embers, light) whenever the root is
        /// active.
        /// </summary>
        public int Draws => _root != null && _root.gameObject.activeSelf ? 6 : 0;
        public FireFx(Transform world, ValeWorld W, ValeMath.Terrain T)
        {
            _W = W;
            _T = T;
            _root = new GameObject("meeting-hearth-fire").transform;
            _root.SetParent(world, false);
            _mat = ValeMats.Make("ValeHearthGlow", "hearth-fire", 2714, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mat.SetVector(ValeIds.Color, Vector4.one);
            _mat.SetFloat(ValeIds.SeeThrough, 1f);
            // Opacity starts at zero, so nothing glows until Update sets it.
            _mat.SetFloat(ValeIds.Opacity, 0f);
            float l = HomeLook.Code(0, 0, 5), s = HomeLook.Code(0, 0, 6);
            for (int i = 0; i < _flames.Length; i++)
                _flames[i] = Part("flame" + (i + 1), HomeLook.Piece("fire_flame_" + (i + 1) + "_glow"), l, 0.17f * i);
            _sparks = Part("sparks", HomeLook.Piece("fire_spark_glow"), s, 0.5f);
            _embers = Part("embers", HomeLook.Piece("fire_embers_glow"), l, 0.8f);
            // Light is a ground pool plus a warm glow around the fire.
            ValeMeshBuilder q = new ValeMeshBuilder("hearth-fire-light", false, true, 1);
            HomeLook.Pool(q, new Vector3(0, 0.06f, 0), 6f, new Color(0.42f, 0.23519999f, 0.0924f, 0.42f), l, 24, null);
            HomeLook.Blob(q, new Vector3(0, 1.3f, 0), 2.6f, new Color(0.5f, 0.31f, 0.15f, 0.5f), l, 12);
            Mesh lm = q.ToMesh(MeshTopology.Triangles, 1f, false);
            _owned.Add(lm);
            _light = WildsLook.Renderer(_root, "light", lm, _mat).transform;
            // Only the first flame is checked; other parts are null-checked individually in
            // Update.
            _built = _flames[0] != null;
            _root.gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns null when baking yields no mesh, so every caller must tolerate a missing part.
        /// </summary>
        Transform Part(string name, KitMeshData k, float code, float phase)
        {
            Mesh m = HomeBake.ToMesh(k, "hearth-" + name, code, phase);
            if (m == null)
                return null;
            _owned.Add(m);
            return WildsLook.Renderer(_root, name, m, _mat).transform;
        }
        /// <summary>
        /// Hiding is immediate; showing again waits for Update to activate the root once the level
        /// rises.
        /// </summary>
        public void Show(bool on) { _shown = on; if (!on && _root != null) _root.gameObject.SetActive(false); }
        public void Update(float dt, float t, ValeShared v, bool shed, float night)
        {
            int site = Hearth.CommonsSite(v);
            bool want = _shown && _built && site >= 0 && Hearth.CommonsLit(v) && HomeLook.KFire > 0.001f;
            // A full fade in takes 2.2 s and a fade out 3.2 s; with dt = 0.1 a rising level steps
            // by about 0.045.
            _level = Mathf.MoveTowards(_level, want ? 1f : 0f, dt / (want ? 2.2f : 3.2f));
            // The same fire you see gets its sound.
            HearthSounds.Ambient(0, _level);
            // A lost site hides the fire at once even if the level is still above zero.
            if (_level <= 0.001f || site < 0)
            {
                if (_root.gameObject.activeSelf)
                    _root.gameObject.SetActive(false);
                return;
            }
            if (!_root.gameObject.activeSelf)
                _root.gameObject.SetActive(true);
            Structure s = v.Structures[site];
            if (site != _site)
            {
                _site = site;
                _root.localPosition = ResidentView.UnitToUnity(_W, _T, s.X, s.Y);
                // Yaw from StructuresView is converted from radians to degrees and negated for
                // Unity's rotation.
                _root.localRotation = Quaternion.Euler(0f, (float)(-StructuresView.YawOf(s.X, s.Y) * 57.295780181884766), 0f);
            }
            float gain = UnityEngine.Mathf.Clamp(HomeLook.KFire, 0f, 2f);
            float inten = _level * gain;
            // Flicker multiplies intensity by 0.84 to 1.0, capped at 1.4. At level 1 and gain 2,
            // 1.68 to 2.0 clamps to 1.4. At level 0.5 and gain 1, the result is 0.42 to 0.5.
            _mat.SetFloat(ValeIds.Opacity, Mathf.Min(1.4f, inten * (0.92f + 0.08f * Mathf.Sin(t * 9.1f))));
            // Parts grow from 0.55 of full size at level 0 to full size at level 1.
            float scale = 0.55f + 0.45f * _level;
            for (int i = 0; i < 3; i++)
            {
                Transform f = _flames[i];
                if (f == null)
                    continue;
                // Vertical jitter reaches ±0.16, so height swings 0.84 to 1.16 of scale while
                // width and depth wobble ±5%.
                float j = 0.10f * Mathf.Sin(t * (7.3f + 1.7f * i) + i * 1.9f)
                    + 0.06f * Mathf.Sin(t * (13.1f + 2.3f * i) + i);
                f.localScale = new Vector3(scale * (1f + 0.05f * Mathf.Sin(t * 5.3f + i)),
                    scale * (1f + j), scale * (1f + 0.05f * Mathf.Cos(t * 4.7f + i)));
                // Flames spin at 14, 23 and 32 degrees per second, tilting up to 2.5 degrees.
                f.localRotation = Quaternion.Euler(2.5f * Mathf.Sin(t * 3.1f + i), t * (14f + 9f * i), 2.5f * Mathf.Cos(t * 2.7f + i));
            }
            if (_sparks != null)
            {
                // Sparks fly only while the fire is not shedding.
                bool sparks = !shed;
                if (_sparks.gameObject.activeSelf != sparks)
                    _sparks.gameObject.SetActive(sparks);
                if (sparks)
                {
                    // Sparks spin at 34 degrees per second, and their height runs 0.75 to 1.05
                    // times scale.
                    _sparks.localRotation = Quaternion.Euler(0, t * 34f, 0);
                    _sparks.localScale = new Vector3(1f, (0.9f + 0.15f * Mathf.Sin(t * 2.1f)) * scale, 1f);
                }
            }
            if (_embers != null)
                _embers.localScale = Vector3.one * (0.92f + 0.08f * Mathf.Sin(t * 3.7f));
            if (_light != null)
                _light.localScale = Vector3.one * (0.9f + 0.1f * _level + 0.03f * Mathf.Sin(t * 6.3f));
        }
        public void Dispose()
        {
            foreach (UnityEngine.Object o in _owned)
                ThreeToUnity.Kill(o);
            // Clearing means a second Dispose finds nothing left in the list.
            _owned.Clear();
            if (_root != null)
                ThreeToUnity.Kill(_root.gameObject);
        }
    }
}
