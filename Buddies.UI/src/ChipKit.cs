/*
 * Turns a chip id into a baked chip texture. Skin reads the id's style number and centre colour
 * from LookData.Chips on its first call. Baked returns a texture from the slot cache, or frees a
 * slot and calls Bake. Bake renders through Pixels into the shared _px buffer and uploads the
 * result. Flush destroys every cached texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    // Drawn piece chips. Each chip is built here from its style's parameters: an outer
    // glow, an inner glow, fangs along the inside of the outline, an inset glow, a rim
    // halo or a lit edge. A chip is baked from a rounded-rectangle signed distance field
    // and kept in a small set of slots, reused least recently used first.
    internal static class ChipKit
    {
        // The styles and centre colours, keyed by chip id and read once from LookData.Chips.
        private static Dictionary<string, int> _style;
        private static Dictionary<string, Color> _main;   // the centre colour
        // Baked textures live in a few slots; the least recently used one is replaced.
        private const int SLOTS = 8;
        private static int _tick;

        /// <summary>
        /// Returns false with style -1 and white for a null, empty or unknown id. The lookup tables
        /// are filled on the first call that has a non-empty id.
        /// </summary>
        public static bool Skin(string id, out int style, out Color m)
        {
            style = -1; m = Color.white;
            if (string.IsNullOrEmpty(id)) return false;
            if (_style == null)
            {
                _style = new Dictionary<string, int>(StringComparer.Ordinal);
                _main  = new Dictionary<string, Color>(StringComparer.Ordinal);
                // The list is flat triples of id, style number and hex colour. A trailing
                // incomplete triple is skipped, and a repeated id keeps its last entry.
                string[] k = LookData.Chips;
                for (int i = 0; i + 2 < k.Length; i += 3)
                {
                    _style[k[i]] = int.Parse(k[i + 1]);
                    _main[k[i]]  = PageLooks.Hex(k[i + 2]);
                }
            }
            if (!_style.TryGetValue(id, out style)) { style = -1; return false; }
            m = _main[id];
            return true;
        }

        /// <summary>
        /// A cache hit needs the same id, width and height, and a scale within 0.001. On a hit the
        /// slot's use stamp is refreshed, and the pad stored with it is returned.
        /// </summary>
        public static Texture2D Baked(string id, int style, Color m, int w, int h, float s, out int pad)
        {
            _tick++;
            for (int i = 0; i < SLOTS; i++)
                if (_ctex[i] != null && _cw[i] == w && _ch[i] == h
                    && Mathf.Abs(_cs[i] - s) < 1e-3f && string.Equals(_cid[i], id, StringComparison.Ordinal))
                { _cuse[i] = _tick; pad = _cpad[i]; return _ctex[i]; }
            // The last empty slot found wins. With no empty slot, the one with the smallest use
            // stamp wins. The old texture is destroyed before the slot is refilled.
            int slot = 0;
            for (int i = 1; i < SLOTS; i++)
                if (_ctex[i] == null || (_ctex[slot] != null && _cuse[i] < _cuse[slot])) slot = i;
            if (_ctex[slot] != null) { UnityEngine.Object.Destroy(_ctex[slot]); _ctex[slot] = null; }
            Texture2D t = Bake(style, m, w, h, s, out pad);
            _cid[slot] = id; _cw[slot] = w; _ch[slot] = h; _cs[slot] = s; _cpad[slot] = pad; _ctex[slot] = t; _cuse[slot] = _tick;
            return t;
        }

        /// <summary>
        /// Clearing the ids as well keeps a freed slot from matching a later lookup.
        /// </summary>
        public static void Flush()
        {
            for (int i = 0; i < SLOTS; i++)
            {
                if (_ctex[i] != null) UnityEngine.Object.Destroy(_ctex[i]);
                _ctex[i] = null; _cid[i] = null;
            }
        }

        private static readonly string[] _cid = new string[SLOTS];
        private static readonly int[] _cw = new int[SLOTS];
        private static readonly int[] _ch = new int[SLOTS];
        private static readonly int[] _cpad = new int[SLOTS];
        private static readonly float[] _cs = new float[SLOTS];
        private static readonly Texture2D[] _ctex = new Texture2D[SLOTS];
        private static readonly int[] _cuse = new int[SLOTS];

        // The fill of a plain chip, and the colour of the inset glow.
        private static readonly Color BODY = new Color(0.07058824f, 0.22745098f, 0.3764706f, 1f);
        private static readonly Color BASE_BORDER = new Color(0.43529412f, 0.78431374f, 1f, 1f);

        // erfc for x >= 0, from the closed-form erf approximation with a = 0.147.
        private static float Erfc(float x)
        {
            if (x <= 0f) return 1f;
            float z = x * x;
            const float a = 0.147f;
            return 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Exp(-z * (1.2732395f + a * z) / (1f + a * z))));
        }
        /// <summary>
        /// Gives the signed distance to a rounded rectangle centred at the origin, negative inside.
        /// For example, with half sizes 50 and 20 and radius 6, the centre gives qx = -44 and qy =
        /// -14, so d = -14 - 6 = -20.
        /// </summary>
        private static float Sd(float px, float py, float hx, float hy, float r)
        {
            float qx = Mathf.Abs(px) - hx + r;
            float qy = Mathf.Abs(py) - hy + r;
            return Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f))
                 + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }
        /// <summary>
        /// Composites the source over straight, non-premultiplied colour and keeps the result
        /// straight. When the combined alpha is near zero the pixel is cleared.
        /// </summary>
        private static void Over(ref float r, ref float g, ref float b, ref float a, float sr, float sg, float sb, float sa)
        {
            if (sa <= 0f) return;
            float q = sa + a * (1f - sa);
            if (q < 1e-5f) { r = g = b = a = 0f; return; }
            r = (sr * sa + r * a * (1f - sa)) / q; g = (sg * sa + g * a * (1f - sa)) / q;
            b = (sb * sa + b * a * (1f - sa)) / q; a = q;
        }

        private static Color32[] _px;

        private static Texture2D Bake(int style, Color m, int w, int h, float s, out int pad)
        {
            int W, H;
            // Pixels writes into the shared _px, which can be longer than W*H because it only
            // grows.
            Pixels(style, m, w, h, s, ArchiveTheme.P.Outline, out pad, out W, out H);
            Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; t.name = "ui-chip-skin";
            // When the buffer is larger, only its first W*H pixels are copied into an exactly
            // sized array.
            if (_px.Length == W * H) t.SetPixels32(_px);
            else { Color32[] junk = new Color32[W * H]; Array.Copy(_px, junk, W * H); t.SetPixels32(junk); }
            // No mipmaps are built, and the texture is made unreadable once it is uploaded.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Returns the shared buffer, which is overwritten by the next call. Rows run bottom to
        /// top, W wide, and only the first W*H entries belong to this chip. An unlisted style
        /// leaves every effect off, with the inside drawn at full opacity.
        /// </summary>
        internal static Color32[] Pixels(int style, Color m, int w, int h, float s, Color outlineCol,
            out int pad, out int W, out int H)
        {
            // Parameters are in design px, scaled to this chip's own resolution.
            float glow = 0, ring = 0, ringW = 0, ringA = 0, fang = 0, fin = 0, halo = 0, hali = 0, fil = 1f;
            bool inset = false, edge = false;
            switch (style)
            {
                case 0: glow = 10f; ring = 0.40f; break;
                case 2: glow = 14f; ring = 0.5333333f; ringW = 6f; ringA = 0.2666667f; break;
                case 3: fang = 1.5f; fin = 0.3333333f; break;
                case 4: inset = true; halo = 1.5f; hali = 0.2666667f; break;
                case 5: inset = true; edge = true; break;
                case 1: inset = true; break;
                case 6: glow = 8f; ring = 0.2666667f; ringW = 8f; ringA = 0.20f; break;
                case 7: glow = 16f; ring = 0.20f; fil = 0.4f; break;
                case 8: glow = 8f; ring = 0.3333333f; fang = 1f; fin = 0.4f; break;
            }
            // th is how far the fill sits inside the edge, rr is the corner radius, g1 is the
            // outline width and infAmp is the reach of the inset glow.
            float th = 2f * s, rr = 6f * s, g1 = 1.5f * s, infAmp = 8f * s;
            // The pad must cover the farthest effect outside the chip. For style 0 at s = 1,
            // max(12.5, 0) + 1.5 + 2 = 16, so a 100x40 chip bakes at 132x72.
            float reach = Mathf.Max(glow * 1.25f * s, Mathf.Max(inset ? infAmp : 0f, halo > 0 ? 3f * s : 0f))
                + g1 + 2f;
            pad = Mathf.CeilToInt(reach);
            W = w + 2 * pad; H = h + 2 * pad;
            if (_px == null || _px.Length < W * H) _px = new Color32[W * H];

            float hx = w * 0.5f, hy = h * 0.5f, cx = W * 0.5f, cy = H * 0.5f;
            Color base_ = outlineCol;
            // The floors keep the divisors of the glow curves above zero.
            float sh = Mathf.Max(glow * 0.5f * s, 0.001f), dh = Mathf.Max(ringW * 0.5f * s, 0.001f);
            // The lit edge takes its light from 160 degrees.
            const float lit = 160f * Mathf.Deg2Rad;
            // span is the chip's extent along the light direction, so that t in the lit edge runs
            // from 0 to 1 across the chip.
            float lc = Mathf.Sin(lit), ls = -Mathf.Cos(lit);
            float span = Mathf.Abs(w * lc) + Mathf.Abs(h * ls);

            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // The vertical axis is mirrored from the row index. Only the lit edge depends
                    // on this, because the distance is symmetric.
                    float px = x + 0.5f - cx, py = H - 1 - y + 0.5f - cy;
                    float d = Sd(px, py, hx, hy, rr);
                    float R = 0, G = 0, B = 0, A = 0;
                    // body rises from 0 at d = -0.5 to 1 at d = 0.5, so the effects outside the
                    // chip fade out across its edge.
                    float body = Mathf.Clamp01(d + 0.5f);
                    if (inset && d > 0f)
                    {
                        // The inset glow falls off quadratically, reaching zero infAmp px outside
                        // the edge.
                        float a = Mathf.Clamp01(1f - d / infAmp);
                        Over(ref R, ref G, ref B, ref A, BASE_BORDER.r, BASE_BORDER.g, BASE_BORDER.b, a * a * 0.55f * body);
                    }
                    // At the edge, erfc gives 1, so style 0 starts at 0.40 * 0.5 = 0.2 opacity and
                    // fades outward with spread sh.
                    if (ring > 0f && d > 0f) Over(ref R, ref G, ref B, ref A, m.r, m.g, m.b, ring * 0.5f * Erfc(d / (sh * 1.4142137f)) * body);
                    if (halo > 0f)
                    {
                        // The rim halo: starts 1.5 px outside the piece, halo wide, at hali opacity.
                        float c = 1.5f * s, e = c + halo * s;
                        // The product is 1 only for d between c and e, with half-pixel ramps at
                        // both ends.
                        float r2 = Mathf.Clamp01(d - c + 0.5f) * Mathf.Clamp01(e - d + 0.5f);
                        Over(ref R, ref G, ref B, ref A, m.r, m.g, m.b, hali * r2);
                    }
                    // The outline covers the g1-wide band just outside the edge.
                    float line = Mathf.Clamp01(g1 - d + 0.5f) * body;
                    Over(ref R, ref G, ref B, ref A, base_.r, base_.g, base_.b, line);
                    // Full coverage starts th px inside the edge. The ring between that point and
                    // the edge is drawn by the inside pass.
                    float fill = Mathf.Clamp01(-(d + th) + 0.5f);
                    if (fill > 0f)
                    {
                        if (edge)
                        {
                            // The lift is strongest where t is 0 and fades out over the first 60%
                            // of the span.
                            float t = (px * lc + py * ls + span * 0.5f) / Mathf.Max(span, 0.001f);
                            float lift = 0.1333333f * Mathf.Clamp01(1f - t / 0.6f);
                            Over(ref R, ref G, ref B, ref A, m.r, m.g, m.b, lift * fill);
                        }
                        else Over(ref R, ref G, ref B, ref A, BODY.r, BODY.g, BODY.b, fill);
                        // dd is the depth inside the fill boundary, used by the inner glow and the
                        // fangs.
                        float dd = -(d + th);
                        if (ringA > 0f) Over(ref R, ref G, ref B, ref A, m.r, m.g, m.b, ringA * 0.5f * Erfc(Mathf.Max(dd, 0f) / (dh * 1.4142137f)) * fill);
                        // The fangs are a band fang*s px deep just inside the fill boundary, at
                        // fin opacity.
                        if (fin > 0f) Over(ref R, ref G, ref B, ref A, m.r, m.g, m.b, fin * Mathf.Clamp01(fang * s - dd + 0.5f) * fill);
                    }
                    // The inside the fill leaves gets the chip's own colour at fil opacity.
                    float inside = Mathf.Clamp01(0.5f - d) * (1f - fill);
                    if (inside > 0f) Over(ref R, ref G, ref B, ref A, m.r, m.g, m.b, fil * inside);
                    // Each channel is clamped to 0..1 and rounded to a byte.
                    _px[y * W + x] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(R) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(G) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(B) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(A) * 255f));
                }
            return _px;
        }
    }
}
