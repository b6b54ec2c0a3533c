/*
 * Procedurally draws and caches 64x64 glyph textures: a speech-bubble Word, a tinted gem for each
 * element key, and two shaded gold motifs. Each public getter builds its texture on the first call
 * and returns the cached one after that. Make and MakeShaded map each pixel centre into the square
 * from -1 to 1 and pass it to a shader function. Shaders join signed distances (negative inside)
 * with min, colour them with a lit gold ramp and a darker rim, and turn distance into alpha
 * through Cover.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The glyphs that give things in the vale a face: the Word, an element gem
    /// per element, the Garden and the Discovery (two shaded motifs).
    /// Gold glow, darker rim, smooth coverage. No sprites.
    /// </summary>
    public static class PlayGlyphs
    {
        /// <summary>
        /// Cached textures, null until first requested; a destroyed Unity texture also compares
        /// equal to null, so it gets rebuilt.
        /// </summary>
        static Texture2D _word, _garden, _found;
        static readonly Dictionary<string, Texture2D> _elem = new Dictionary<string, Texture2D>();

        // ---- the Word: a speech bubble with three dots ----------------------

        public static Texture2D Word()
        {
            if (_word != null) return _word;
            _word = Make("word", Color.white, word: true);
            return _word;
        }

        public static Texture2D Element(string element, Color col)
        {
            // A null element becomes the empty key, and case is folded, so "Fire" and "fire" share
            // one texture. Once a key is cached, any different colour passed for it later is
            // ignored.
            var key = (element ?? "").ToLowerInvariant();
            if (_elem.TryGetValue(key, out var t) && t != null) return t;
            t = Make("elem-" + key, col, word: false);
            _elem[key] = t;
            return t;
        }

        /// <summary>A leafy sprout rising from soil: the Garden's own face.</summary>
        public static Texture2D Garden()
        {
            if (_garden != null) return _garden;
            _garden = MakeShaded("garden", ShadeGarden);
            return _garden;
        }

        /// <summary>A shaded motif with a four-point sparkle, upper right: the Discovery.</summary>
        public static Texture2D Discovery()
        {
            if (_found != null) return _found;
            _found = MakeShaded("discovery", ShadeDiscovery);
            return _found;
        }

        /// <summary>Shared 64px rasteriser: same rhythm as every glyph here.</summary>
        static Texture2D MakeShaded(string name, System.Func<Vector2, Color32> shade)
        {
            const int N = 64;
            var px = new Color32[N * N];
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                    px[j * N + i] = shade(new Vector2((i + 0.5f) / N * 2f - 1f, (j + 0.5f) / N * 2f - 1f));
            var tx = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tx.name = "vale-glyph-wilds-" + name;
            tx.wrapMode = TextureWrapMode.Clamp;
            tx.filterMode = FilterMode.Bilinear;
            tx.SetPixels32(px);
            // No mipmaps, and the CPU copy is released, so these pixels cannot be read back
            // afterwards.
            tx.Apply(false, true);
            return tx;
        }

        /// <summary>
        /// Rotates the offset into the ellipse's own frame, then returns an approximate distance
        /// scaled by the shorter radius. Its sign is exact (zero on the outline), but its size is
        /// not exact away from it.
        /// </summary>
        static float Ellipse(Vector2 p, Vector2 c, Vector2 r, float ang)
        {
            var q = p - c;
            float co = Mathf.Cos(ang), si = Mathf.Sin(ang);
            q = new Vector2(q.x * co + q.y * si, -q.x * si + q.y * co);
            return (new Vector2(q.x / r.x, q.y / r.y).magnitude - 1f) * Mathf.Min(r.x, r.y);
        }

        static Color Gold(Vector2 p, float d)
        {
            // Brighter toward the upper left: at p=(-1,1), lit is clamp(0.7+0.3*0.95)=0.985.
            float lit = Mathf.Clamp01(0.7f + 0.3f * (-p.x * 0.35f + p.y * 0.6f));
            var c = new Color(1.0f * lit, 0.80f * lit + 0.04f, 0.26f * lit, 1f);
            // rim is 0 at d=-0.10 and 1 on the edge, so the last tenth inside each shape blends up
            // to 55% toward dark gold.
            float rim = Mathf.Clamp01((d + 0.10f) / 0.10f);
            return Color.Lerp(c, new Color(0.78f, 0.48f, 0.10f, 1f), rim * 0.55f);
        }

        static Color32 ShadeGarden(Vector2 p)
        {
            float d1 = RoundBox(p, new Vector2(0f, -0.70f), new Vector2(0.62f, 0.17f), 0.16f);   // soil mound
            float d2 = RoundBox(p, new Vector2(0.02f, -0.22f), new Vector2(0.065f, 0.46f), 0.06f); // stem
            float d3 = Ellipse(p, new Vector2(-0.30f, 0.12f), new Vector2(0.36f, 0.17f), 0.62f);  // leaf L
            float d4 = Ellipse(p, new Vector2(0.30f, 0.40f), new Vector2(0.34f, 0.16f), -0.55f);  // leaf R
            float d = Mathf.Min(Mathf.Min(d1, d2), Mathf.Min(d3, d4));
            var c = Gold(p, d);
            // vein: the leaves' long axes darken, leaf dips into dark gold
            float dv = Mathf.Min(Mathf.Abs(Ellipse(p, new Vector2(-0.30f, 0.12f), new Vector2(0.30f, 0.02f), 0.62f)),
                Mathf.Abs(Ellipse(p, new Vector2(0.30f, 0.40f), new Vector2(0.28f, 0.02f), -0.55f)));
            // Veins are only painted inside a leaf. dv is small along the outline of a thin inner
            // ellipse, so e.g. dv=0 gives Cover(-0.012)=0.77, a 46% darkening.
            if (Mathf.Min(d3, d4) < 0f) c = Color.Lerp(c, new Color(0.62f, 0.38f, 0.06f, 1f), Cover(dv - 0.012f) * 0.6f);
            // The soil mound is darkened wherever it is the nearest shape.
            if (d1 < d2 && d1 < Mathf.Min(d3, d4)) c = Color.Lerp(c, new Color(0.55f, 0.33f, 0.08f, 1f), 0.45f);
            return Out(c, Cover(d));
        }

        static Color32 ShadeDiscovery(Vector2 p)
        {
            float dV = Ellipse(p, new Vector2(-0.05f, -0.12f), new Vector2(0.13f, 0.40f), 0f); // vertical beam
            float dH = Circle(p, new Vector2(-0.05f, 0.36f), 0.13f);
            float dL = Tri(p, new Vector2(-0.10f, 0.10f), new Vector2(-0.78f, 0.42f), new Vector2(-0.62f, -0.30f));
            float dR = Tri(p, new Vector2(0.00f, 0.10f), new Vector2(0.68f, 0.42f), new Vector2(0.52f, -0.30f));
            float d = Mathf.Min(Mathf.Min(dV, dH), Mathf.Min(dL, dR));
            var c = Gold(p, d);
            // long arms catch the light
            if (Mathf.Min(dL, dR) < Mathf.Min(dV, dH)) c = Color.Lerp(c, new Color(1f, 0.93f, 0.62f, 1f), 0.35f);
            float cov = Cover(d);
            // four-point glow: bright diamond, upper right
            var q = p - new Vector2(0.56f, 0.62f);
            // Two thin diamonds make the star's arms. The first fades out once |q.x|*7+|q.y|
            // reaches 1/1.8, so it reaches 0.556 along x but only 0.079 along y; the second is the
            // same turned a quarter.
            float ax = Mathf.Max(0f, 1f - (Mathf.Abs(q.x) * 7f + Mathf.Abs(q.y)) * 1.8f) +
                       Mathf.Max(0f, 1f - (Mathf.Abs(q.y) * 7f + Mathf.Abs(q.x)) * 1.8f);
            // A round core that fades out at radius 1/6.
            float dist = Mathf.Max(0f, 1f - q.magnitude * 6f);
            float g = Mathf.Clamp01(ax * 0.9f + dist * dist);
            if (g > 0f)
            {
                c = Color.Lerp(c, Color.white, g);
                // Raising coverage lets the sparkle show even outside the motif's shapes.
                cov = Mathf.Max(cov, g);
            }
            return Out(c, cov);
        }

        static Texture2D Make(string name, Color col, bool word)
        {
            const int N = 64;
            var px = new Color32[N * N];
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    var p = new Vector2((i + 0.5f) / N * 2f - 1f, (j + 0.5f) / N * 2f - 1f);
                    // col only matters for gems; the Word always uses its own gold.
                    px[j * N + i] = word ? ShadeWord(p) : ShadeGem(p, col);
                }
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            t.name = "vale-glyph-play-" + name;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Anti-aliased edge: d=0 gives 0.5, d=-0.0225 gives 1, d=+0.0225 gives 0. The ramp is
        /// 0.045 wide, about 1.4 pixels, since one pixel is 2/64.
        /// </summary>
        static float Cover(float d) { return Mathf.Clamp01(0.5f - d / 0.045f); }
        static float Circle(Vector2 p, Vector2 c, float r)
        {
            return (p - c).magnitude - r;
        }

        static float RoundBox(Vector2 p, Vector2 c, Vector2 h, float r)
        {
            // Rounded-box distance, where h is the half-size including the corner radius r.
            var q = new Vector2(Mathf.Abs(p.x - c.x) - h.x + r, Mathf.Abs(p.y - c.y) - h.y + r);
            return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
        }

        static float Half(Vector2 p, Vector2 a, Vector2 b)
        {
            var e = b - a;
            // Signed distance to the line through a and b, positive on the right-hand side going
            // from a to b.
            return Vector2.Dot(p - a, new Vector2(e.y, -e.x).normalized);
        }

        // triangle sdf, any winding (flip the edge list instead of knotting)
        static float Tri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // A negative cross product means clockwise order. Swapping b and c makes it
            // counter-clockwise, so each half-plane is negative inside, and their max is negative
            // only inside the triangle.
            if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) < 0f)
            {
                var t = b; b = c; c = t;
            }
            return Mathf.Max(Half(p, a, b), Mathf.Max(Half(p, b, c), Half(p, c, a)));
        }

        static Color32 Out(Color c, float a)
        {
            // Only alpha is scaled; colour is not premultiplied.
            c.a = Mathf.Clamp01(a) * c.a;
            return c;
        }

        static Color32 ShadeWord(Vector2 p)
        {
            float dom = RoundBox(p, new Vector2(0, 0.12f), new Vector2(0.78f, 0.52f), 0.30f);
            float dLeg = Tri(p, new Vector2(-0.46f, -0.28f), new Vector2(-0.12f, -0.32f), new Vector2(-0.58f, -0.80f));
            float d = Mathf.Min(dom, dLeg);
            // lit gold, darker at the rim
            float lit = Mathf.Clamp01(0.7f + 0.3f * (-p.x * 0.35f + p.y * 0.6f));
            var c = new Color(1.00f * lit, 0.80f * lit + 0.04f, 0.26f * lit, 1f);
            // Same lit ramp and rim as Gold.
            float rim = Mathf.Clamp01((d + 0.10f) / 0.10f);
            c = Color.Lerp(c, new Color(0.78f, 0.48f, 0.10f, 1f), rim * 0.55f);
            // the three inner dots, as deeper gold so the bubble reads at chip size
            float inner = 0f;
            for (int k = -1; k <= 1; k++)
                inner = Mathf.Max(inner, Cover(Circle(p, new Vector2(k * 0.32f, 0.12f), 0.105f)));
            c = Color.Lerp(c, new Color(0.40f, 0.24f, 0.05f, 1f), inner);
            return Out(c, Cover(d));
        }

        static Color32 ShadeGem(Vector2 p, Color col)
        {
            // Diamond |x|*0.92+|y|*0.74=0.74, reaching x=±0.80 and y=±1.0, just past the outermost
            // pixel centres at the top and bottom.
            float d = Mathf.Abs(p.x) * 0.92f + Mathf.Abs(p.y) * 0.74f - 0.74f;
            // facets: shade by quadrant, then darken toward the rim
            Color c = col * (p.x < 0f ? (p.y > 0f ? 1.18f : 0.86f) : (p.y > 0f ? 1.00f : 0.68f));
            c.a = 1f;
            // Highlight bands along y=0.10 and x=0.
            if (Mathf.Abs(p.y - 0.10f) < 0.03f || Mathf.Abs(p.x) < 0.028f)
                c = Color.Lerp(c, Color.white, 0.42f);     // table edge highlight
            float rim = Mathf.Clamp01((d + 0.09f) / 0.09f);
            c = Color.Lerp(c, new Color(col.r * 0.35f, col.g * 0.35f, col.b * 0.35f, 1f), rim * 0.50f);
            // a single bright glint, upper right
            float cov = Cover(d);
            // The glint centre (0.52, 0.52) lies outside the diamond
            // (0.92*0.52+0.74*0.52=0.86>0.74), so it only shows because coverage is raised below.
            var g = p - new Vector2(0.52f, 0.52f);
            float ax = Mathf.Max(0f, 1f - (Mathf.Abs(g.x) * 7f + Mathf.Abs(g.y)) * 1.6f) +
                       Mathf.Max(0f, 1f - (Mathf.Abs(g.y) * 7f + Mathf.Abs(g.x)) * 1.6f);
            float glint = Mathf.Max(0f, 1f - g.magnitude * 5f);
            float gth = Mathf.Clamp01(ax * 0.9f + glint * glint);
            if (gth > 0f)
            {
                c = Color.Lerp(c, Color.white, gth);
                cov = Mathf.Max(cov, gth);
            }
            return Out(c, cov);
        }
    }
}
