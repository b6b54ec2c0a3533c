/*
 * Draws one creature as a batch of camera-facing ribbons and billboards whose colours, glyph
 * family and flicker all come from a hash of its key. The constructor hashes the key, picks a
 * glyph family, derives three colours, and attaches a LifeBatch to a glyph atlas that is built
 * once per family and shared. Each frame, call Begin with the clock, eye, scale and fade, then the
 * drawing helpers, then End. Destroy releases the batch and every object it collected into _owned.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Buddies.Habitat.Live
{
    /// <summary>
    /// Pure display: one object whose every part is a lit ribbon / glyph / glint derived from
    /// the creature's key and colours. Nothing here decides behavior; it only draws.
    /// </summary>
    internal sealed class FormProjection
    {
        /// <summary>
        /// Captured in End just before the batch is closed, so it reports the quads of the last
        /// finished frame.
        /// </summary>
        public int LastQuads { get; private set; }
        const int QUEUE = 3101;
        readonly LifeBatch _b;
        /// <summary>
        /// Seeds the family choice, glyph picks and Rand, so the same key always draws the same
        /// way.
        /// </summary>
        readonly ulong _h;
        readonly Vector4 _main;    // the body colour
        readonly Vector4 _accent;  // the glyph/iris colour
        /// <summary>
        /// Each channel moves 65% of the way to 1; for example, 0.2 becomes 0.2 + 0.8 * 0.65 =
        /// 0.72.
        /// </summary>
        readonly Vector4 _core;    // the body colour lifted toward white

        float _t;
        readonly int _family;

        public FormProjection(Transform root, string key, int hue, int irisHue)
            : this(root, key, hue, irisHue, 192) { }

        /// <summary>
        /// Handed to LifeBatch to collect objects it creates; Destroy frees them after the batch
        /// itself.
        /// </summary>
        readonly List<Object> _owned = new List<Object>();

        public FormProjection(Transform root, string key, int hue, int irisHue, int cap)
        {
            // A null key is hashed the same as an empty one.
            _h = LifeHash.Of(key ?? "");
            _family = (int)(_h % (ulong)LifePal.FAMILIES.Length);
            _main = LifePal.Lin(hue, .80f, .62f);
            _accent = LifePal.Lin(irisHue, .78f, .64f);
            _core = Vector4.Lerp(_main, new Vector4(1f, 1f, 1f, 1f), .65f);
            // The static cache means the first instance of a family builds the atlas and later
            // instances reuse it.
            if (_atlas[_family] == null)
                _atlas[_family] = BuildAtlas(LifePal.FAMILIES[_family], "evo-form-glyphs-" + _family);
            _b = new LifeBatch(root, "evo-form-light", _atlas[_family], QUEUE, cap, _owned);
        }

        // 4x4 cells of the ValeFont; each cell holds the glyph of one character of the family
        // string, drawn into the lower-left 5x7 of its 8x8 cell.
        static readonly Texture2D[] _atlas = new Texture2D[8];
        static Texture2D BuildAtlas(string glyphs, string name)
        {
            Color32[] p = new Color32[32 * 32];
            // Starts as transparent white, so only alpha marks the glyph pixels.
            for (int i = 0; i < p.Length; i++) p[i] = new Color32(255, 255, 255, 0);
            for (int c = 0; c < 16; c++)
            {
                byte[] g = Stage.ValeFont.Glyph(c < glyphs.Length ? glyphs[c] : ' ');
                // Cell c sits at column c % 4 and row c / 4; for example, c = 6 gives x0 = 16 and
                // y0 = 8. Characters past the end of the string get a space.
                int x0 = (c % 4) * 8, y0 = (c / 4) * 8;
                for (int r = 0; r < 7; r++)
                    for (int cc = 0; cc < 5; cc++) // bit 4 = MSB = left col (ValeFont encoding)
                        if ((g[r] & (0x10 >> cc)) != 0)
                            p[(y0 + (6 - r)) * 32 + x0 + cc] = new Color32(255, 255, 255, 255);
            }
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false, true)
            { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Uploads without mipmaps and drops the CPU copy of the pixels.
            t.SetPixels32(p); t.Apply(false, true);
            return t;
        }

        /// <summary>t local seconds; eyeLocal the eye position in `root` local space;
        /// worldScale the transform scale; fade 0..1 presentation fade.</summary>
        public void Begin(float t, Vector3 eyeLocal, float worldScale, float fade)
        {
            _t = t;
            // A near-zero scale falls back to 1, since every billboard size is multiplied by _ws.
            _ws = worldScale > 1e-4f ? worldScale : 1f;
            _fade = Mathf.Clamp01(fade);
            // A near-zero eye is ignored, so the previous eye, or the default, stays in use.
            if (eyeLocal.sqrMagnitude > 1e-6f) _eye = eyeLocal;
            _b.Begin();
        }
        public void End() { LastQuads = _b.Count; _b.End(); }
        public void Hide() => _b.Hide();
        public void Destroy()
        {
            _b.Destroy();
            for (int i = 0; i < _owned.Count; i++) if (_owned[i] != null) Object.Destroy(_owned[i]);
            _owned.Clear();
        }

        /// <summary>
        /// Clamps to 0..1 and rounds; for example, 0.5 gives 0.5 * 255 + .5 = 128.
        /// </summary>
        static byte B8(float v) => (byte)(v <= 0 ? 0 : v >= 1 ? 255 : (int)(v * 255f + .5f));
        Color32 C(Vector4 c, float a) => new Color32(B8(c.x), B8(c.y), B8(c.z), B8(a * _fade));
        static Vector3 V(double x, double y, double z) => new Vector3((float)x, (float)y, (float)z);
        static float Frac(float x) => x - Mathf.Floor(x);
        float Flick(int i, float rate) => .62f + .38f * LifeHash.H01(_h, i * 7 + (int)(_t * rate));

        /// <summary>A camera-facing ribbon of constant half-width from a to b, alpha a0 to a1.</summary>
        internal void Line(Vector3 a, Vector3 b, float hw, Vector4 c, float a0, float a1)
        {
            // The cross product is perpendicular to both the segment and the view direction, so
            // the ribbon faces the eye. A zero-length segment, or one pointing at the eye, falls
            // back to the x axis.
            Vector3 to = _eye - (a + b) * .5f, right = Vector3.Cross(b - a, to);
            float m = right.magnitude; right = m > 1e-6f ? right * (hw / m) : new Vector3(hw, 0, 0);
            _b.Ribbon(a - right, b - right, b + right, a + right, C(c, a0), C(c, a1));
        }
        internal void Band(Vector3 a, Vector3 b, float hw0, float hw1, Vector4 c0, float a0, Vector4 c1, float a1)
        {
            Vector3 to = _eye - (a + b) * .5f, right = Vector3.Cross(b - a, to);
            // Normalised to unit length, so each end can take its own half-width and the band can
            // taper.
            float m = right.magnitude; right = m > 1e-6f ? right / m : new Vector3(1, 0, 0);
            _b.Ribbon(a - right * hw0, b - right * hw1, b + right * hw1, a + right * hw0, C(c0, a0), C(c1, a1));
        }
        internal int Count => _b.Count;
        internal Vector3 Eye => _eye;

        /// <summary>Billboard primitives; each skips drawing when nearly transparent.</summary>
        internal void Glow(Vector3 p, float size, Vector4 c, float a)
        {
            // The alpha test runs before fade is applied.
            if (a <= .004f) return;
            _b.Bill(p, size * _ws, 1, 0, C(c, a));
        }
        internal void Glyph(Vector3 p, float size, int salt, Vector4 c, float a)
        {
            // The time bucket advances at .6 per second, offset by salt * .37, so different salts
            // switch glyphs at different moments. Masking with 15 keeps the index within the 16
            // atlas cells.
            int glyph = (int)(LifeHash.H01(_h, salt * 13 + (int)(_t * .6f + salt * .37f)) * 16) & 15;
            if (a <= .004f) return;
            _b.Bill(p, size * _ws, 3, glyph, C(c, a));
        }
        internal void Glint(Vector3 p, float size, Vector4 c, float a, float off)
        {
            // Turns 2.3 rad/s into turns per second; at t = 0 and off = 0 the phase is .25.
            float ph = Frac(.25f - _t * 2.3f / (2 * Mathf.PI) + off);
            if (a <= .004f) return;
            _b.Bill(p, size * _ws, 4, ph, C(c, a));
        }
        internal void Pixel(Vector3 p, float size, Vector4 c, float a)
        {
            if (a <= .004f) return;
            _b.Bill(p, size * _ws, 0, 0, C(c, a));
        }
        /// <summary>
        /// For example, rH = 1.5 gives a half-width of .03.
        /// </summary>
        internal static float HW(float rH) => rH * 0.02f;

        float _ws = 1f, _fade = 1f;
        Vector3 _eye = new Vector3(0f, -2f, 6f);
        internal Vector4 Main => _main;
        internal Vector4 Accent => _accent;
        internal Vector4 Core => _core;
        /// <summary>
        /// Deterministic per key and index.
        /// </summary>
        internal float Rand(int i) => LifeHash.H01(_h, i);
        internal float Clock => _t;
    }
}
