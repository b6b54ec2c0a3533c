/*
 * Builds the outdoor scene from four parts (pond, flora, sky and ground marks) and drives them
 * from the shared vale state each frame. The constructor binds WildsLook to the shared state and
 * kit before it creates any part. Dispose releases and disposes the parts, then unbinds WildsLook
 * last. Each Tick packs the residents' drawn positions into a reusable Vector4 buffer. It then
 * updates the sky first, because the sky's rain wetness feeds the pond. Next come the flora, which
 * gets the buffer and the pond, and finally the marks. Show switches every part together and
 * mirrors the state into WildsLook.Active, and the counters read zero while the scene is hidden.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using static Buddies.Habitat.Kit.ValeMath;
using Buddies.Habitat.Stage;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using WildsLook = Buddies.Evolution.View.Live.WildsLook;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The orchestration of the outdoor scene: flora, pond, sky and ground
    /// marks. Composites the residents into one vector array for the flora's
    /// reactions and reports draw/triangle counts.
    /// </summary>
    public sealed class WildsScene : IDisposable
    {
        public readonly WildsView Flora;
        public readonly PondScene Pond;
        public readonly SkyFx Sky;
        public readonly GroundMarks Marks;

        public bool Shown => _shown;

        private bool _shown = true;
        /// <summary>
        /// Starts with 64 entries, grows in Tick and is never shrunk. A live entry has w = 1, and
        /// every slot past the live count is zeroed each tick.
        /// </summary>
        private Vector4[] _buddies = new Vector4[64];

        /// <summary>
        /// Holds objects created for the sky's glyph atlas; Dispose destroys them with
        /// ThreeToUnity.Kill.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        public WildsScene(Transform world, KitSet kit, ValeShared v, ValeLayout L, ValeWorld W,
                          Terrain T, ValeStage stage)
        {
            WildsLook.Bind(v, kit);
            Pond = new PondScene(world, v, L, W, T);
            Flora = new WildsView(world, kit, v, W, T);
            Sky = new SkyFx(world, W, WildsLook.GlyphAtlas(_owned));
            Marks = new GroundMarks(W);
            Marks.Show(true, stage);
            WildsLook.Active = true;
        }

        /// <summary>Residency. Hiding releases the sky's particles back to the stage.</summary>
        public void Show(bool on, ValeStage stage)
        {
            // A repeated call with the same state returns here, so the sky releases its particles
            // once per hide rather than on every call.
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
            // A hidden scene, or a vale with no wilds, skips the whole update, including the
            // buffer refill.
            if (!_shown || v == null || v.Wilds == null) return;
            WildsLook.Active = true;

            bool shed = stage != null && stage.WildsShed;

            // Composite the residents into the vector array the flora reacts to.
            int nb = 0;
            // Grows to the larger of the view count and double the current size. For example, 100
            // views with 64 slots gives 128, so the nb bound below never drops a resident.
            if (views != null && views.Count > _buddies.Length)
                _buddies = new Vector4[Math.Max(views.Count, _buddies.Length * 2)];
            if (views != null)
                for (int i = 0; i < views.Count && nb < _buddies.Length; i++)
                {
                    var r = views[i];
                    if (r == null) continue;
                    var p = r.DrawnPos;
                    _buddies[nb++] = new Vector4(p.x, p.y, p.z, 1f);
                }
            // The unused rest must load no reaction.
            for (int i = nb; i < _buddies.Length; i++) _buddies[i] = Vector4.zero;

            Sky.Update(dt, t, v, stage, cam, WildsLook.Theme, shed);
            // Only Rain and Storm make the ground wet. The pond gets that wetness scaled by
            // KWeather, with the scale capped at 2.
            float rain = Sky.Now.Kind == StormKind.Rain || Sky.Now.Kind == StormKind.Storm ? Sky.Wet01 : 0f;
            Pond.Update(dt, t, v, stage, views, rain * Mathf.Min(2f, WildsLook.KWeather), shed);
            Flora.Update(dt, t, v, stage, cam, _buddies, nb, Pond, shed);
            Marks.Update(t, v, stage);
        }

        public int Draws => _shown ? Flora.Draws + Pond.Draws + Sky.Draws : 0;
        /// <summary>
        /// The sky's triangles count only while it actually issues a draw.
        /// </summary>
        public int TrisMesh => _shown ? Flora.TrisMesh + Pond.Tris + (Sky.Draws > 0 ? Sky.Tris : 0) : 0;
        public int TrisOnScreen => _shown
            ? Flora.TrisOnScreen + (Pond.Draws > 0 ? Pond.Tris : 0) + (Sky.Draws > 0 ? Sky.Particles * 2 : 0)
            : 0;

        public void Dispose(ValeStage stage)
        {
            Sky.Release(stage);
            Marks.Show(false, stage);
            Flora.Dispose();
            Pond.Dispose();
            Sky.Dispose();
            Marks.Dispose();
            foreach (var o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            WildsLook.Unbind();
        }

        /// <summary>
        /// A parameterless Dispose passes a null stage to the sky release and the marks hide.
        /// </summary>
        public void Dispose() => Dispose(null);
    }
}
