/*
 * Shows a campfire and a bedroll at each living resident's camp. The constructor bakes three
 * meshes and two materials once, and everything it creates is tracked in _owned. Camp builds one
 * child object per slot on first use and reuses it afterwards. Each Update walks the residents in
 * order and fills slots 0, 1, 2 and so on with the camps it finds. It also flickers each used
 * slot's flame and hides every slot past the last one used.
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
    /// <summary>
    /// The wanderers' camps: where a resident has set up camp (Reports.CampOf, Set), a bedroll and
    /// a little fire stand at the camp's spot. One pooled camp per camping resident, up to MAX;
    /// meshes and materials in _owned are destroyed on Dispose.
    /// </summary>
    public sealed class CampsView : IDisposable
    {
        const int MAX = 12;
        readonly Transform _root;
        readonly Material _glow, _lit;
        readonly Mesh _embers, _flame, _roll;
        readonly ValeWorld _W;
        readonly ValeMath.Terrain _T;
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        readonly Transform[] _camps = new Transform[MAX];
        readonly Transform[] _flames = new Transform[MAX];
        /// <summary>
        /// How many of the three meshes baked. Every camp draws that many renderers, and 0 makes
        /// Update show nothing.
        /// </summary>
        int _parts;
        bool _shown = true;

        /// <summary>Renderers drawn this frame.</summary>
        public int Draws { get; private set; }

        public CampsView(Transform world, ValeWorld W, ValeMath.Terrain T)
        {
            _W = W;
            _T = T;
            _root = new GameObject("vale-camps").transform;
            _root.SetParent(world, false);
            _glow = ValeMats.Make("ValeHearthGlow", "camp-fire", 2714, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _glow.SetVector(ValeIds.Color, Vector4.one);
            _glow.SetFloat(ValeIds.Opacity, 0.85f);
            _lit = ValeMats.Make("ValeLit", "camp-bedroll", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _lit.SetVector(ValeIds.Color, Vector4.one);
            // A null mesh is not added to _owned, and Camp leaves that part out of every camp.
            float l = HomeLook.Code(0, 0, 5);
            _embers = Own(HomeBake.ToMesh(HomeLook.Piece("fire_embers_glow"), "camp-embers", l, 0.8f));
            _flame = Own(HomeBake.ToMesh(HomeLook.Piece("fire_flame_1_glow"), "camp-flame", l, 0f));
            _roll = Own(HomeBake.ToMesh(HomeLook.Piece("bed_nest_bare"), "camp-bedroll", HomeLook.Code(0, 0, 0), 0f));
            _parts = (_embers != null ? 1 : 0) + (_flame != null ? 1 : 0) + (_roll != null ? 1 : 0);
        }

        Mesh Own(Mesh m)
        {
            if (m != null) _owned.Add(m);
            return m;
        }

        public void Show(bool on)
        {
            _shown = on;
            // Hiding happens at once. Update also hides every slot while _shown is false, so the
            // two agree.
            if (!on) for (int i = 0; i < MAX; i++) if (_camps[i] != null) _camps[i].gameObject.SetActive(false);
            if (!on) Draws = 0;
        }

        public void Update(float t, ValeShared v)
        {
            int n = 0;
            if (_shown && v != null && _parts > 0)
            {
                // Slots follow encounter order, so when an earlier camp disappears the later camps
                // shift down a slot. Positions are rewritten every frame, so the shift leaves
                // nothing misplaced. Camps past the twelfth are not shown.
                for (int i = 0; i < v.Residents.Count && n < MAX; i++)
                {
                    Sim sim = v.Residents[i];
                    if (sim == null || !sim.Alive || !Reports.CampOf(sim, out CampRead c) || !c.Set) continue;
                    Transform cp = Camp(n);
                    cp.localPosition = ResidentView.UnitToUnity(_W, _T, c.X, c.Y);
                    if (!cp.gameObject.activeSelf) cp.gameObject.SetActive(true);
                    // A small fire flickers a little; each camp keeps its own beat.
                    Transform f = _flames[n];
                    if (f != null)
                    {
                        // Each slot flickers at its own rate of 7.3 + n radians per second, offset
                        // by 1.9·n, by at most 10 % of its height. Slot 0's flame height scale
                        // stays between 0.405 and 0.495.
                        float j = 0.1f * Mathf.Sin(t * (7.3f + n) + n * 1.9f);
                        f.localScale = new Vector3(0.45f, 0.45f * (1f + j), 0.45f);
                    }
                    n++;
                }
            }
            for (int i = n; i < MAX; i++)
                if (_camps[i] != null && _camps[i].gameObject.activeSelf) _camps[i].gameObject.SetActive(false);
            // Example: five camps with all three meshes baked give 15 draws.
            Draws = n * _parts;
        }

        /// <summary>
        /// Slots are built lazily and are only destroyed when Dispose kills the root. The flame's
        /// transform is stored beside the slot, so Update can scale it without a lookup.
        /// </summary>
        Transform Camp(int i)
        {
            if (_camps[i] != null) return _camps[i];
            var cp = new GameObject("camp-" + i).transform;
            cp.SetParent(_root, false);
            // The fire sits on the spot; the bedroll lies a step beside it, turned to it.
            if (_embers != null) WildsLook.Renderer(cp, "embers", _embers, _glow).transform.localScale = Vector3.one * 0.5f;
            if (_flame != null) _flames[i] = WildsLook.Renderer(cp, "flame", _flame, _glow).transform;
            if (_roll != null)
            {
                Transform r = WildsLook.Renderer(cp, "bedroll", _roll, _lit).transform;
                r.localPosition = new Vector3(1.1f, 0f, 0f);
                r.localRotation = Quaternion.Euler(0f, 90f, 0f);
                r.localScale = Vector3.one * 0.7f;
            }
            _camps[i] = cp;
            return cp;
        }

        public void Dispose()
        {
            // Owned meshes and materials are killed first, then the root, which takes every camp
            // slot with it.
            foreach (UnityEngine.Object o in _owned)
                ThreeToUnity.Kill(o);
            _owned.Clear();
            if (_root != null)
                ThreeToUnity.Kill(_root.gameObject);
        }
    }
}
