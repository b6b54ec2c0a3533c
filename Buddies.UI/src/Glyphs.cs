/*
 * Builds alpha-only textures for 16 badge marks and draws them tinted through GUI.color. Each mark
 * is a point-in-shape test on unit coordinates, using discs, polygons, lenses, implicit curves and
 * flames. Tex samples that test 3×3 per pixel to get anti-aliased coverage. The result is cached
 * by glyph and size class, so each texture is built once and reused.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>Badge marks as vector textures: each mark's coverage is 3x3-supersampled into a
    /// texture sized to the caller's size class and cached per glyph and size.</summary>
    public static class Glyphs
    {
        /// <summary>
        /// This value is both the number of marks and the size step used in Tex.
        /// </summary>
        public const int Count = 16;

        static readonly Dictionary<int, Texture2D> _tex = new Dictionary<int, Texture2D>();

        // Unit coords (x right, y up, fit [-1,1]).
        static readonly float[] Tri = { 0, 0.86f, 0.9f, -0.7f, -0.9f, -0.7f };
        static readonly float[] Bolt = { 0.2f, 0.95f, -0.6f, -0.08f, -0.06f, -0.08f, -0.26f, -0.95f, 0.6f, 0.12f, 0.06f, 0.12f };
        static float[] _star;

        /// <summary>Draws mark g tinted with c, centered as a square in r.</summary>
        public static void Draw(Rect r, int g, Color c)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            float px = Mathf.Min(r.width, r.height);
            if (px < 4f) return;
            // Masking with 15 maps any index into the 16 marks.
            var t = Tex(g & 15, px);
            var prev = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            GUI.DrawTexture(new Rect(r.x + (r.width - px) / 2f, r.y + (r.height - px) / 2f, px, px), t, ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }
        static Texture2D Tex(int g, float px)
        {
            // Size rounds px up to a multiple of 16, clamped to 32–192. For example, px 40 gives
            // 48, px 10 gives 32, and px 300 gives 192.
            int size = Mathf.Clamp(Mathf.CeilToInt(px / 16f) * Count, 32, 192);
            // Size never reaches 1000, so glyph·1000 + size gives a different key for each glyph
            // and size pair.
            int key = g * 1000 + size;
            // A cached texture that Unity has destroyed compares as null and is rebuilt.
            if (_tex.TryGetValue(key, out var done) && done != null) return done;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
                name = "glyph-" + g + "-" + size
            };
            var px8 = new Color32[size * size];
            float step = 1f / (size * 3);
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float u = ((col * 3 + sx + 0.5f) * step) * 2f - 1f;
                            // Subsample centers are mapped into [-1, 1]. Row 0 is v = -1, which
                            // matches the bottom-up row order of Texture2D pixels and the y-up
                            // unit coordinates.
                            float v = ((row * 3 + sy + 0.5f) * step) * 2f - 1f;
                            // The mark is sampled 8% wider, leaving a margin inside the texture.
                            if (Inside(g, u * 1.08f, v * 1.08f)) hits++;
                        }
                    // Coverage becomes alpha: 9 hits give 255, and 4 hits give 113.
                    var k = (byte)(hits * 255 / 9);
                    px8[row * size + col] = new Color32(255, 255, 255, k);
                }
            t.SetPixels32(px8);
            // No mipmaps are built, and the CPU copy is released after upload.
            t.Apply(false, true);
            _tex[key] = t;
            return t;
        }

        static bool Disc(float u, float v, float cx, float cy, float r) { float dx = u - cx, dy = v - cy; return dx * dx + dy * dy < r * r; }
        static bool Poly(float u, float v, float[] p)
        {
            bool inside = false;
            for (int i = 0, j = p.Length - 2; i < p.Length; j = i, i += 2)
            {
                float xi = p[i], yi = p[i + 1], xj = p[j], yj = p[j + 1];
                // This is an even-odd crossing test. j starts at the last vertex, so the closing
                // edge is included.
                if ((yi > v) != (yj > v) && u < (xj - xi) * (v - yi) / ((yj - yi)) + xi) inside = !inside;
            }
            return inside;
        }
        static float[] Star()
        {
            if (_star != null) return _star;
            var p = new float[20];
            for (int i = 0; i < 10; i++)
            {
                // Ten vertices alternate between an outer radius of 0.95 and an inner radius of
                // 0.4, starting straight up. The whole star is shifted down 0.06.
                float a = Mathf.PI / 2f + i * Mathf.PI / 5f, rr = ((i & 1) == 0) ? 0.95f : 0.4f;
                p[2 * i] = Mathf.Cos(a) * rr;
                p[2 * i + 1] = Mathf.Sin(a) * rr - 0.06f;
            }
            return _star = p;
        }
        /// <summary>
        /// The lens is the overlap of two discs centered at (0, ±d).
        /// </summary>
        static bool Lens(float u, float v, float d, float r) => Disc(u, v, 0f, d, r) && Disc(u, v, 0f, -d, r);

        static bool Inside(int g, float u, float v)
        {
            // ang holds the distance from the origin, which the ring and eye cases use.
            float ang = Mathf.Sqrt(u * u + v * v);
            switch (g)
            {
                case 0: return Disc(u, v, 0, 0, 0.82f); // dot
                case 1: return Mathf.Abs(u) < 0.72f && Mathf.Abs(v) < 0.72f; // square
                case 2: return Poly(u, v, Tri); // triangle
                case 3: return Mathf.Abs(u) / 0.68f + Mathf.Abs(v) / 0.95f < 1f; // diamond
                case 4: return Poly(u, v, Star()); // star
                case 5: return (Mathf.Abs(u) < 0.24f && Mathf.Abs(v) < 0.85f) || (Mathf.Abs(v) < 0.24f && Mathf.Abs(u) < 0.85f); // plus
                case 6: return Disc(u, v, -0.08f, 0f, 0.82f) && !Disc(u, v, 0.32f, 0.22f, 0.7f); // crescent
                case 7: return Poly(u, v, Bolt); // bolt
                case 8: // heart: implicit curve
                    {
                        float x = u * 1.3f, y = v * 1.3f + 0.12f, q = x * x + y * y - 1f;
                        return q * q * q - x * x * y * y * y < 0f;
                    }
                case 9: return ang < 0.86f && ang > 0.52f; // ring
                case 10: // two wavy bands
                    {
                        if (Mathf.Abs(u) > 0.88f) return false;
                        float dip = 0.2f * Mathf.Sin(u * Mathf.PI * 1.35f);
                        return Mathf.Abs(v - 0.3f - dip) < 0.14f || Mathf.Abs(v + 0.3f - dip) < 0.14f;
                    }
                case 11: // a diagonal lens split by a slit, with a short tail
                    {
                        // The coordinates are rotated 45° so the lens and slit lie along the
                        // diagonal.
                        float a = (u + v) * 0.7071f, b = (v - u) * 0.7071f;
                        if (Mathf.Abs(b) < 0.045f && Mathf.Abs(a) < 0.62f) return false;
                        return Lens(a, b, 0.62f, 1.08f) || (Mathf.Abs(b) < 0.05f && a < -0.7f && a > -1f);
                    }
                case 12: // eye: a lens outline around a center dot
                    {
                        bool lens = Lens(u, v, 0.72f, 1.14f);
                        // Removing a lens shrunk to 84% by 70% leaves only a rim of the outer
                        // lens.
                        bool lid = Lens(u / 0.84f, v / 0.7f, 0.72f, 1.14f);
                        return (lens && !lid) || ang < 0.2f;
                    }
                case 13: // a ring on the left, a bar to the right and two steps below it
                    {
                        bool lens = Disc(u, v, -0.48f, 0f, 0.38f) && !Disc(u, v, -0.48f, 0f, 0.16f);
                        bool barrel = u > -0.16f && u < 0.9f && Mathf.Abs(v) < 0.1f;
                        bool steps = v < 0f && v > -0.34f && ((u > 0.5f && u < 0.62f) || (u > 0.74f && u < 0.9f));
                        return lens || barrel || steps;
                    }
                case 14: // hollow flame
                    return Flame(u, v, 0f, -0.30f, 0.52f, 1.22f, 0.14f) && !Flame(u, v, 0.02f, -0.5f, 0.24f, 0.62f, 0.06f);
                case 15: // solid flame
                    return Flame(u, v, 0f, -0.26f, 0.56f, 1.14f, 0f);
                default: return false;
            }
        }

        // A teardrop flame with a round foot at (cx, cy), tapering to a point at cy+h.
        static bool Flame(float u, float v, float cx, float cy, float r, float h, float sway)
        {
            if (v <= cy) return Disc(u, v, cx, cy, r);
            float dy = (v - cy) / h;
            if (dy >= 1f) return false;
            // The half-width narrows from r at the foot to zero at cy + h. The sway term bends the
            // centerline sideways along the height.
            float w = r * Mathf.Pow(1f - dy, 0.85f);
            float cxo = cx + sway * Mathf.Sin(dy * 3.2f);
            return Mathf.Abs(u - cxo) < w;
        }
    }
}
