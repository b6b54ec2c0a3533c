using System;
using System.Globalization;
using UnityEngine;
using Buddies.UI;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Cards.Consoles
{
    /// <summary>Shared drawing/format helpers for device consoles.</summary>
    internal static class ConsoleKit
    {
        public const float PI2 = (float)(2.0 * Math.PI);
        public const float BASE_MID = 0.32f;
        private static readonly Vector2[] Q = new Vector2[4]; // reusable quad corners for the stroke emulations

        /// <summary>Clamp to lo..hi.</summary>
        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }
        /// <summary>Clamp 0..1.</summary>
        public static float Clamp01(float v) { return v < 0 ? 0f : v > 1 ? 1f : v; }
        /// <summary>JS Math.round — floor(x+.5), not Mathf.Round (which rounds half to even).</summary>
        public static float JsRound(float v) { return Mathf.Floor(v + 0.5f); }
        /// <summary>toFixed(3) — round half-up to 3 decimals.</summary>
        public static float Q3(float v) { return Mathf.Floor(v * 1000f + 0.5f) / 1000f; }
        /// <summary>toFixed(2) — round half-up to 2 decimals.</summary>
        public static float Q2(float v) { return Mathf.Floor(v * 100f + 0.5f) / 100f; }
        /// <summary>chem[i], or 0 when the array is missing, the index is out of range or the value is NaN.</summary>
        public static float Ch(float[] chem, int i) { return chem != null && i >= 0 && i < chem.Length ? (float.IsNaN(chem[i]) ? 0f : chem[i]) : 0f; }
        /// <summary>NaN reads as 0.</summary>
        public static double Nz(double v) { return double.IsNaN(v) ? 0 : v; }

        private static string[] _num; // cached strings for 0..255
        /// <summary>JS Math.round, then the string form; 0..255 come from a cache.</summary>
        public static string Num(double v)
        {
            if (double.IsNaN(v)) return "NaN";
            double r = JsNum.MathRound(v);
            // The cache is built on first use; r is a whole number in 0..255 here, so the cast is
            // an exact index.
            if (r >= 0 && r <= 255) return _num != null ? _num[(int)r] : (_num = BuildNum())[(int)r];
            return Str(r);
        }
        private static string[] BuildNum() { string[] a = new string[256]; for (int n = 0; n < 256; n++) a[n] = n.ToString(CultureInfo.InvariantCulture); return a; }
        public static string Str(double v)
        {
            if (double.IsNaN(v)) return "NaN";
            if (double.IsInfinity(v)) return v > 0 ? "Infinity" : "-Infinity";
            // Whole values under 9e15 fit a long exactly and print without a decimal point,
            // matching JS number formatting.
            if (v == Math.Floor(v) && Math.Abs(v) < 9e15) return JsNum.IntStr((long)v);
            return v.ToString("R", CultureInfo.InvariantCulture);
        }
        /// <summary>JS Math.round(n)+"" — half rounds UP.</summary>
        public static string RoundStr(double v) { return Num(v); } // Num already applies JS Math.round + the cache
        /// <summary>Integer to string; 0..255 come from the cache.</summary>
        public static string IntStr(int v) { return v < 0 || v > 255 ? v.ToString(CultureInfo.InvariantCulture) : Num(v); }

        private static float PxPerUnit(Canvas2D c)
        {
            RenderTexture tex = c.Texture;
            // Falls back to 2 pixels per unit when the canvas has no texture or no size.
            if (tex == null || c.W <= 0 || c.H <= 0) return 2f;
            return Mathf.Max(tex.width / c.W, tex.height / c.H);
        }
        private static int Segs(Canvas2D c, float r, float sweep)
        {
            // Segment count follows the on-screen radius, between 12 and 96 for a full circle;
            // partial sweeps get a share, at least 2.
            int N = Mathf.Clamp(Mathf.CeilToInt(r * PxPerUnit(c) * 0.9f) + 6, 12, 96);
            return Mathf.Max(2, Mathf.CeilToInt(N * sweep / PI2));
        }
        public static void Ring(Canvas2D c, float x, float y, float rx, float ry, float a0, float a1, Color col, float w)
        {
            if (col.a <= 0f || w <= 0f || rx <= 0f || ry <= 0f) return;
            float sweep = a1 - a0;
            // Also rejects NaN; sweeps longer than a full turn are clamped to one turn.
            if (!(sweep > 0f)) return;
            if (sweep > PI2) sweep = PI2;
            int n = Segs(c, Mathf.Max(rx, ry), sweep);
            // The outer edge goes out a full half-width, but the inner edge never crosses the
            // centre, so a thick stroke on a small ring does not fold over.
            float hw = w * 0.5f, cap = Mathf.Min(hw, Mathf.Min(rx, ry)); // inner offset clamped to the radius
            float o0x = 0, o0y = 0, i0x = 0, i0y = 0;
            for (int k = 0; k <= n; k++)
            {
                float a = a0 + sweep * k / n;
                float dx = Mathf.Cos(a), dy = Mathf.Sin(a);
                // unit normal of the ellipse boundary at angle a
                float px = ry * dx, py = rx * dy, pl = Mathf.Sqrt(px * px + py * py); px /= pl; py /= pl;
                float ex = x + dx * rx, ey = y + dy * ry;
                float ox = ex + px * hw, oy = ey + py * hw, ix = ex - px * cap, iy = ey - py * cap;
                if (k > 0)
                {
                    // Each step fills the quad between the previous and current outer/inner
                    // points; step 0 only seeds them.
                    Q[0].x = o0x; Q[0].y = o0y; Q[1].x = ox; Q[1].y = oy;
                    Q[2].x = ix; Q[2].y = iy; Q[3].x = i0x; Q[3].y = i0y;
                    c.FillPoly(Q, 4, col);
                }
                o0x = ox; o0y = oy; i0x = ix; i0y = iy;
            }
        }
        /// <summary>Full circle stroke.</summary>
        public static void Circle(Canvas2D c, float x, float y, float r, Color col, float w) { Ring(c, x, y, r, r, 0f, PI2, col, w); }

        /// <summary>Rounded-rect stroke centred on the path: flat rects draw four edge bars, rounded ones
        /// draw shortened edges plus a quarter ring at each corner.
        /// </summary>
        public static void StrokeRRect(Canvas2D c, float x, float y, float w, float h, float r, Color col, float lw)
        {
            if (w <= 0f || h <= 0f || col.a <= 0f || lw <= 0f) return;
            // The radius is capped at half the shorter side so the edge bars never get a negative
            // length.
            r = Mathf.Min(r, Mathf.Min(w, h) * 0.5f);
            float hw = lw * 0.5f;
            if (r <= 0f)
            {
                c.FillRect(x - hw, y - hw, w + lw, lw, col);
                c.FillRect(x - hw, y + h - hw, w + lw, lw, col);
                // The side bars start and end inside the top and bottom bars so corner pixels are
                // not painted twice, which would darken translucent colours.
                c.FillRect(x - hw, y + hw, lw, h - lw, col);
                c.FillRect(x + w - hw, y + hw, lw, h - lw, col);
                return;
            }
            c.FillRect(x + r, y - hw, w - 2f * r, lw, col);
            c.FillRect(x + r, y + h - hw, w - 2f * r, lw, col);
            c.FillRect(x - hw, y + r, lw, h - 2f * r, col);
            c.FillRect(x + w - hw, y + r, lw, h - 2f * r, col);
            Ring(c, x + r, y + r, r, r, Mathf.PI, Mathf.PI * 1.5f, col, lw);
            Ring(c, x + w - r, y + r, r, r, Mathf.PI * 1.5f, PI2, col, lw);
            Ring(c, x + w - r, y + h - r, r, r, 0f, Mathf.PI * 0.5f, col, lw);
            Ring(c, x + r, y + h - r, r, r, Mathf.PI * 0.5f, Mathf.PI, col, lw);
        }

        // Per-vertex miter offsets, reused across shapes — grown to the largest shape's n, never shrunk.
        private static Vector2[] _mit = new Vector2[64];
        // Closed polyline stroke: fill each edge quad using miter-offset vertices so corners are closed.
        public static void StrokePolyMiter(Canvas2D c, Vector2[] p, int n, Color col, float w)
        {
            if (p == null || n < 3 || col.a <= 0f || w <= 0f) return;
            // Doubling past n leaves headroom for slightly larger later shapes.
            if (_mit.Length < n) _mit = new Vector2[n * 2];
            float hw = w * 0.5f;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = p[(i + n - 1) % n], b = p[i], d = p[(i + 1) % n];
                Vector2 pn = Perp(b - a), na = Perp(d - b);
                Vector2 m = pn + na; float ml = m.magnitude;
                // A zero sum means the path turns back on itself; the next edge's normal still
                // closes the joint.
                if (ml < 1e-6f) { _mit[i] = na * hw; continue; } // 180° reversal — any perpendicular seals the cap
                m /= ml;
                float dot = Vector2.Dot(m, na); // = cos(halfturn)
                // Miter length is hw / cos of the half-turn; below 0.1 it is capped at ten
                // half-widths so sharp corners do not throw long spikes.
                _mit[i] = dot > 0.1f ? m * (hw / dot) : m * (hw * 10f); // spike guard
            }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Q[0] = p[i] + _mit[i]; Q[1] = p[j] + _mit[j];
                Q[2] = p[j] - _mit[j]; Q[3] = p[i] - _mit[i];
                c.FillPoly(Q, 4, col);
            }
        }
        private static Vector2 Perp(Vector2 v) { float l = v.magnitude; return l < 1e-6f ? Vector2.zero : new Vector2(-v.y / l, v.x / l); }

        // ---- text: "middle" baseline mode (text drawn BASE_MID em above the given y) ----
        public static void TextAlpha(Canvas2D c, string s, float x, float y, float size, Color col, bool center)
        {
            // TextAnchor middle is shifted up by BASE_MID em so y acts as the text's middle
            // baseline.
            c.Text(s, x, y - BASE_MID * size, size, col, center ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft);
        }
        public static void Dim(Canvas2D c, float W, float H, string msg) { TextAlpha(c, msg, W / 2f, H / 2f, 12f, Canvas2D.Rgba(150, 180, 220, 0.42f), true); }

        private const float CHAR_EM = 0.575f, SPACE_EM = 0.2f, GLYPH_EM = 0.6f;
        private const float ASCENT_EM = 0.92f;
        private const float CAP_MID_EM = 0.33f; // glyph centre above the text's middle line.

        public static void Glyph(Canvas2D c, float cx, float cy, float size, bool down, Color col)
        {
            float hx = 0.30f * size, hy = 0.27f * size;
            if (down)
            {
                Q[0].x = cx - hx; Q[0].y = cy - hy; Q[1].x = cx + hx; Q[1].y = cy - hy; Q[2].x = cx; Q[2].y = cy + hy;
            }
            else
            {
                Q[0].x = cx; Q[0].y = cy - hy; Q[1].x = cx + hx; Q[1].y = cy + hy; Q[2].x = cx - hx; Q[2].y = cy + hy;
            }
            c.FillPoly(Q, 3, col);
        }
        /// <summary>Glyph+word pair centred on x: glyph .60 em, gap .20 em, word .575 em per char;
        /// the glyph goes before or after the word.
        /// </summary>
        public static void GlyphText(Canvas2D c, string word, bool glyphFirst, bool down, float x, float y, float size, Color glyphCol, Color textCol, bool topBaseline)
        {
            // Width is estimated from character count at 0.575 em each, so the pair is centred by
            // estimate, not measured text.
            float glE = GLYPH_EM * size, gap = SPACE_EM * size, wordW = word.Length * CHAR_EM * size;
            float total = glE + gap + wordW;
            float left = x - total * 0.5f;
            float tx = glyphFirst ? left + glE + gap : left;
            float gx = glyphFirst ? left + glE * 0.5f : left + wordW + gap + glE * 0.5f;
            // Top-baseline text places the glyph 0.59 em below y; otherwise it sits CAP_MID_EM
            // above the middle line to line up with capitals.
            float cy = topBaseline ? y + 0.59f * size : y - CAP_MID_EM * size;
            Glyph(c, gx, cy, size, down, glyphCol);
            if (topBaseline) c.Text(word, tx, y, size, textCol, TextAnchor.UpperLeft);
            else TextAlpha(c, word, tx, y, size, textCol, false); // the word paints after the glyph
        }
    }

    /// <summary>Shared console CSS color palette reused by every header-pack console.</summary>
    public static class NorvanorCss
    {
        public static readonly Color Bg = Canvas2D.Rgba(12, 32, 56, 1f), Panel = Canvas2D.Rgba(22, 49, 79, 1f);
        public static readonly Color Panel2 = Canvas2D.Rgba(29, 63, 99, 1f), Border = Canvas2D.Rgba(47, 106, 168, 1f);
        public static readonly Color Line = Canvas2D.Rgba(43, 90, 146, 1f), Ink = Canvas2D.Rgba(228, 238, 252, 1f);
        public static readonly Color Muted = Canvas2D.Rgba(159, 187, 230, 1f), Dim = Canvas2D.Rgba(119, 149, 196, 1f);
        public static readonly Color Accent = Canvas2D.Rgba(47, 160, 242, 1f), Accent2 = Canvas2D.Rgba(138, 125, 255, 1f);
        public static readonly Color Warn = Canvas2D.Rgba(255, 206, 74, 1f), Bad = Canvas2D.Rgba(255, 93, 108, 1f);
        public static readonly Color Good = Canvas2D.Rgba(70, 224, 138, 1f), LiveCanvas = Canvas2D.Rgba(15, 32.5f, 54.5f, 1f);
    }
}
