/*
 * Copies the ground's wear and soil byte maps into two small single-channel textures and publishes
 * them, with a world-to-texture mapping vector, as global shader values. The constructor creates
 * and binds the textures once, Show switches drawing on or off and keeps the stage's mark flag in
 * step, and Update re-uploads only when the ground's marks stamp changes, at most once per GAP
 * seconds. Dispose releases the textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using ValeStage = Buddies.Habitat.Stage.ValeStage;

namespace Buddies.Evolution.View.Live {
    // Two small maps the ground keeps (wear and soil) are drawn into two
    // fields the grass material reads. Turned ground lifts the soil field.
    public sealed class GroundMarks : IDisposable {
        /// <summary>
        /// Minimum seconds between uploads; _lastT starts at -99, so the first update is never held
        /// back by it.
        /// </summary>
        private const float GAP = 0.5f;
        private readonly Texture2D _wear, _soil;
        private bool _on;
        private int _stamp = int.MinValue;
        private float _lastT = -99f;
        private readonly byte[] _soilBuf = new byte[16 * 16];
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        public int Uploads { get; private set; }

        public GroundMarks(ValeWorld W) {
            _wear = Tex(32, "wilds-wear");
            _soil = Tex(16, "wilds-soil");
            double span = W.Span;
            // Holds a 1/span scale with offset 0.5 for one axis and a negated scale with offset
            // 0.5 - Cz/span for the other; span 100, Cz 20 gives (0.01, 0.5, -0.01, 0.3).
            Shader.SetGlobalVector(WildsLook.IdMarkK,
                new Vector4((float)(1d / span), 0.5f, (float)(-1d / span),
                    (float)(-W.Cz / span + 0.5)));
            Shader.SetGlobalTexture(WildsLook.IdWear, _wear);
            Shader.SetGlobalTexture(WildsLook.IdSoil, _soil);
        }

        private Texture2D Tex(int n, string name) {
            Texture2D t = new Texture2D(n, n, TextureFormat.R8, false, true) { name = name };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            byte[] z = new byte[n * n];
            // Zero-filled, so the shader reads zero until the first upload.
            t.SetPixelData(z, 0);
            t.Apply(false, false);
            _owned.Add(t);
            return t;
        }

        public void Show(bool on, ValeStage stage) {
            // Pushes to the stage only when the on state flips or the stage's flag disagrees with
            // the request.
            if (stage != null && (on != _on || stage.MarksOn != on))
                stage.SetMarks(on);
            if (on && !_on)
                _stamp = int.MinValue; // first frame paints whatever the ground holds
            _on = on;
        }

        public void Update(float t, ValeShared v, ValeStage stage) {
            if (!_on || v == null || v.Wilds == null) return;
            if (stage != null && !stage.MarksOn) stage.SetMarks(true);
            int stamp = Wilds.MarksStamp(v);
            // A new stamp arriving inside the gap is not lost: _stamp keeps its old value, so a
            // later frame uploads it.
            if (stamp == _stamp || t - _lastT < GAP) return;
            _stamp = stamp;
            _lastT = t;
            byte[] wear = Wilds.WearRO(v), soil = Wilds.SoilRO(v), turned = Wilds.TurnedRO(v);
            // A wrong-sized array is skipped and the texture keeps its previous contents.
            if (wear != null && wear.Length == 32 * 32) { _wear.SetPixelData(wear, 0); _wear.Apply(false, false); }
            if (soil != null && soil.Length == _soilBuf.Length) {
                for (int i = 0; i < _soilBuf.Length; i++) {
                    // Turned cells add 28 and are clamped, so 240 becomes 255 and 100 becomes 128.
                    int s = soil[i] + (turned != null && i < turned.Length && turned[i] > 0 ? 28 : 0);
                    _soilBuf[i] = (byte)(s > 255 ? 255 : s);
                }
                _soil.SetPixelData(_soilBuf, 0); _soil.Apply(false, false);
            }
            // Counts every pass through here, even when both arrays were skipped.
            Uploads++;
        }

        public void Dispose() {
            foreach (UnityEngine.Object o in _owned)
                Buddies.Evolution.View.Stage.ThreeToUnity.Kill(o);
            _owned.Clear();
        }
    }
}
