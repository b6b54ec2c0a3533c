/*
 * Builds and drives the wilds' four visual parts (flora, pond, sky and ground marks) as one unit
 * around the static `WildsLook` state. The constructor binds `WildsLook` first, then builds the
 * parts and sets `Active`. `Tick` collects buddy positions and updates the sky before the pond,
 * because the pond's rain comes from the sky's current weather; the flora then receives the pond.
 * Dispose releases the sky and marks, disposes every part, destroys owned textures and unbinds the
 * shared state.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.View.Stage;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using UnityEngine;
using Buddies.Habitat.Live;
using ValeStage = Buddies.Habitat.Stage.ValeStage;

namespace Buddies.Evolution.View.Live
{
    // Owns the wilds' flora, pond, sky and ground marks and toggles them as a set.
    public sealed class WildsScene : IDisposable
    {
        public readonly WildsView Flora;
        public readonly PondScene Pond;
        public readonly SkyFx Sky;
        public readonly GroundMarks Marks;
        /// <summary>
        /// Padded buffer of buddy positions with w = 1 for live entries; it grows when the party
        /// outgrows it.
        /// </summary>
        private Vector4[] _buddies = new Vector4[64];
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Starts true to match the constructor, which shows the marks immediately.
        /// </summary>
        private bool _shown = true;

        public bool Shown { get { return _shown; } }

        public WildsScene(Transform world, KitSet kit, ValeShared v, ValeLayout L, ValeWorld W,
                          ValeMath.Terrain T, ValeStage stage)
        {
            // Bind runs first so WildsLook's vale, kit and find tables are set before the parts
            // are built.
            WildsLook.Bind(v, kit);
            Pond = new PondScene(world, v, L, W, T);
            Flora = new WildsView(world, kit, v, W, T);
            // The glyph atlas is registered in _owned and destroyed in Dispose.
            Sky = new SkyFx(world, W, WildsLook.GlyphAtlas(_owned));
            Marks = new GroundMarks(W);
            Marks.Show(true, stage);
            // Bind cleared Active, so it is set only once every part exists.
            WildsLook.Active = true;
        }

        public void Show(bool on, ValeStage stage)
        {
            // Repeated calls with the same state do nothing.
            if (on == _shown) return;
            _shown = on;
            Flora.Show(on);
            Pond.Show(on);
            Sky.Show(on);
            Marks.Show(on, stage);
            if (!on) Sky.Release(stage);
            WildsLook.Active = on;
        }

        public void Tick(float dt, float t, ValeShared v, ValeStage stage, Camera cam, List<ResidentView> views)
        {
            if (!_shown || v == null || v.Wilds == null) return;
            WildsLook.Active = true;
            var au = stage != null && stage.WildsShed;
            // The party's positions.
            int n = 0;
            if (views != null)
            {
                // Grows to at least double the current size; null views are skipped and not
                // counted in n.
                if (views.Count > _buddies.Length) _buddies = new Vector4[Math.Max(views.Count, _buddies.Length * 2)];
                for (int i = 0; i < views.Count && n < _buddies.Length; i++)
                {
                    var rv = views[i];
                    if (rv == null) continue;
                    var p = rv.DrawnPos;
                    _buddies[n++] = new Vector4(p.x, p.y, p.z, 1f);
                }
            }
            // The tail is zeroed so entries past n have w = 0 and read as absent.
            for (int i = n; i < _buddies.Length; i++) _buddies[i] = Vector4.zero;
            Sky.Update(dt, t, v, stage, cam, WildsLook.Theme, au);
            // Only weather kinds 3 and 4 wet the pond; any other weather passes 0.
            float rain = Sky.Now.Kind == 3 || Sky.Now.Kind == 4 ? Sky.Wet01 : 0f;
            // Rain wetness drives the pond's puddles, scaled by the weather
            // knob (capped at 2).
            Pond.Update(dt, t, v, stage, views, rain * Mathf.Min(2f, WildsLook.KWeather), au);
            Flora.Update(dt, t, v, stage, cam, _buddies, n, Pond, au);
            Marks.Update(t, v, stage);
        }

        public int Draws { get { return !_shown ? 0 : Flora.Draws + Pond.Draws + Sky.Draws; } }
        public int TrisMesh { get { return !_shown ? 0 : Flora.TrisMesh + Pond.Tris + (Sky.Draws > 0 ? Sky.Tris : 0); } }
        public int TrisOnScreen
        {
            get
            {
                if (!_shown) return 0;
                // Sky particles count as two triangles each, and each part counts only while it
                // has draws.
                return Flora.TrisOnScreen + (Pond.Draws > 0 ? Pond.Tris : 0) + (Sky.Draws > 0 ? Sky.Particles * 2 : 0);
            }
        }

        /// <summary>
        /// The sky and marks are released from the stage before the parts are disposed; stage may
        /// be null.
        /// </summary>
        public void Dispose(ValeStage stage)
        {
            Sky.Release(stage);
            Marks.Show(false, stage);
            Flora.Dispose(); Pond.Dispose(); Sky.Dispose(); Marks.Dispose();
            foreach (var o in _owned) Buddies.Evolution.View.Stage.ThreeToUnity.Kill(o);
            _owned.Clear();
            WildsLook.Unbind();
        }

        /// <summary>
        /// Passes a null stage to the stage-taking overload.
        /// </summary>
        public void Dispose() { Dispose(null); }
    }
}
