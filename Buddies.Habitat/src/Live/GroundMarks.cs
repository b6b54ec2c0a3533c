/*
 * Copies an organism's wear and soil grids into two single-channel linear textures, and publishes
 * them as shader globals with a vector that maps world positions onto them. Update uploads only
 * while shown, only when the grid stamp has changed, and only when at least half a second has
 * passed since the last upload. Dispose passes every texture it created to ThreeToUnity.Kill.
 */
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using WildsLook = Buddies.Evolution.View.Live.WildsLook;

namespace Buddies.Habitat.Live
{
    // The organism's Wear/Soil fields are poured into ground-space textures
    // that the ground shader reads as per-pixel multiplies. Turned cells
    // raise the soil value.
    public sealed class GroundMarks : System.IDisposable
    {
        const float GAP = 0.5f;                 // half a second between uploads

        readonly Texture2D _wear, _soil;
        readonly List<Object> _owned = new List<Object>();
        readonly byte[] _soilBuf = new byte[16 * 16];
        /// <summary>
        /// A start of -99 lets the first Update pass the gap check for any t of at least -98.5.
        /// </summary>
        int _stamp = int.MinValue; float _lastT = -99f; bool _on;

        public int Uploads { get; private set; }

        public GroundMarks(ValeWorld W)
        {
            _wear = Tex(32, "wilds-wear"); _soil = Tex(16, "wilds-soil");
            double s = W.Span;
            // With Span 10 and Cz 2 this packs (0.1, 0.5, -0.1, 0.3).
            Shader.SetGlobalVector(WildsLook.IdMarkK,   new Vector4((float)(1.0 / s), 0.5f, (float)(-1.0 / s),
                                                                    (float)(-W.Cz / s + 0.5)));
            Shader.SetGlobalTexture(WildsLook.IdWear, _wear);
            Shader.SetGlobalTexture(WildsLook.IdSoil, _soil);
        }

        Texture2D Tex(int n, string name)
        {
            var t = new Texture2D(n, n, TextureFormat.R8, false, true) { name = name,
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // The zero-filled upload keeps the textures blank until the first stamp arrives, and
            // _owned records each one for Dispose.
            var b = new byte[n * n]; t.SetPixelData(b, 0); t.Apply(false, false); _owned.Add(t); return t;
        }

        // Turns the stage's mark geometry on or off; switching on forces a fresh upload.
        public void Show(bool on, ValeStage stage)
        {
            if (stage != null && (on != _on || stage.MarksOn != on)) stage.SetMarks(on);
            if (on && !_on) _stamp = int.MinValue; _on = on;
        }

        public void Update(float t, ValeShared v, ValeStage stage)
        {
            if (!_on || v == null || v.Wilds == null) return;
            if (stage != null && !stage.MarksOn) stage.SetMarks(true);
            int stampNow = Wilds.MarksStamp(v);
            // A change skipped by the time gate is not lost, because _stamp stays old and a later
            // call still sees the difference.
            if (stampNow == _stamp || t - _lastT < GAP) return;
            _stamp = stampNow; _lastT = t;

            var w = Wilds.WearRO(v);
            var so = Wilds.SoilRO(v); var tn = Wilds.TurnedRO(v);
            // Grids of any other size leave the wear texture unchanged, although Uploads still
            // increments.
            if (w != null && w.Length == 32 * 32) { _wear.SetPixelData(w, 0); _wear.Apply(false, false); }

            if (so != null && so.Length == _soilBuf.Length)
            {
                for (int i = 0; i < _soilBuf.Length; i++)
                {
                    // turned cells add a fixed lift, capped at 255
                    int px = so[i] + (tn != null && i < tn.Length && tn[i] > 0 ? 28 : 0);
                    _soilBuf[i] = (byte)(px > 255 ? 255 : px);
                }
                _soil.SetPixelData(_soilBuf, 0); _soil.Apply(false, false);
            }
            Uploads++;
        }

        public void Dispose()
        {
            foreach (var o in _owned) ThreeToUnity.Kill(o); _owned.Clear();
        }
    }
}
