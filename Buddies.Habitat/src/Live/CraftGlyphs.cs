/*
 * Builds and caches the small square icons a craft queue shows: numbered plan glyphs and four
 * control glyphs. Plan and the four control accessors each create their texture on first request
 * through Make, then keep it in a static field or in the _tex slot for that glyph. Make samples
 * Shade once per pixel over a 64x64 grid mapped to the square from -1 to 1. Shade layers shapes
 * given by signed distance helpers, turns each distance into soft coverage with Cover and blends
 * them in order with Over, so later layers sit on top. Three plan numbers come from ValeGlyphs
 * instead of being drawn.
 */
using System;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    // Generated icons for the craft queue: each planned unlock drawn as a lit
    // shape, plus the few control glyphs the queue needs. Every icon is made once
    // at 64x64 and cached.
    public static class CraftGlyphs
    {
        /// <summary>
        /// Control glyph caches, each null until its accessor first runs; Make ids -1 to -4 fill
        /// them.
        /// </summary>
        static Texture2D _invent;
        static Texture2D _tick;
        static Texture2D _pause;
        static Texture2D _arrow;
        /// <summary>
        /// Indexed directly by plan glyph number, so 17 slots cover 1 to 16; slot 0 and the
        /// delegated slots 10, 14 and 16 stay null.
        /// </summary>
        static readonly Texture2D[] _tex = new Texture2D[17];

        // 14 and 10 come from the shared vale glyphs, 16 follows the kind; the
        // other glyphs from 1 to 16 are drawn here.
        public static Texture2D Plan(int glyph, int kind)
        {
            // The delegated glyphs are checked before the range test, so they never reach Make or
            // the cache; kind matters only for glyph 16.
            if (glyph == 14) return ValeGlyphs.Get("berry");
            if (glyph == 10) return ValeGlyphs.Get("blossom");
            if (glyph == 16) return ValeGlyphs.ForKind(kind, false);
            // Numbers such as 0 or 17 return null rather than indexing past the array.
            if (glyph < 1 || glyph > 16) return null;
            // Every remaining number, 1 to 9, 11 to 13 and 15, has a case in Shade, so no cached
            // plan texture comes out blank.
            if (_tex[glyph] == null) _tex[glyph] = Make("plan-" + glyph, glyph);
            return _tex[glyph];
        }

        // A plan you are shaping yourself.
        public static Texture2D Invent() { if (_invent == null) _invent = Make("invent", -1); return _invent; }
        // Done: a tick for each thing made.
        public static Texture2D Tick() { if (_tick == null) _tick = Make("tick", -2); return _tick; }
        // The queue is paused.
        public static Texture2D Pause() { if (_pause == null) _pause = Make("pause", -3); return _pause; }
        public static Texture2D Arrow() { if (_arrow == null) _arrow = Make("arrow", -4); return _arrow; }

        static Texture2D Make(string name, int id)
        {
            const int s = 64;
            var px = new Color32[s * s];
            // Each pixel is sampled at its centre: column 0 maps to (0.5/64)*2-1 = -0.984 and
            // column 63 to 0.984. Row 0 is the bottom row in SetPixels32 order, so positive y in
            // Shade points up.
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                    px[y * s + x] = Shade(id, new Vector2((x + 0.5f) / s * 2f - 1f, (y + 0.5f) / s * 2f - 1f));
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            t.name = "vale-glyph-craft-" + name;
            // Clamp stops bilinear sampling from bleeding the opposite border into an edge.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // Passing makeNoLongerReadable as true uploads the pixels and frees the CPU copy, so
            // the texture cannot be read or repainted later; no mipmaps are built, matching the
            // creation flag.
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }

        // ---- shared drawing ----
        static float Cover(float d) { return Mathf.Clamp01(0.5f - d / 0.045f); }
        /// <summary>
        /// Every shape helper returns a signed distance: negative inside, zero on the edge,
        /// positive outside. Cover turns it into coverage: full at -0.0225 or less, 0.5 on the
        /// edge, none from 0.0225, an edge about 1.4 pixels wide since a pixel spans 2/64 = 0.031.
        /// </summary>
        static float Circle(Vector2 p, Vector2 c, float r)
        { return (p - c).magnitude - r; }
        /// <summary>
        /// Approximate ellipse distance: zero exactly on the outline, negative inside, scaled by
        /// the smaller radius so the soft edge keeps roughly the width Cover expects.
        /// </summary>
        static float Ell(Vector2 p, Vector2 c, float rx, float ry)
        { var q = p - c; return (new Vector2(q.x / rx, q.y / ry).magnitude - 1f) * Mathf.Min(rx, ry); }
        /// <summary>
        /// Exact distance to an axis-aligned box with half sizes hx and hy; subtracting a small
        /// constant at a call site rounds the corners.
        /// </summary>
        static float Box(Vector2 p, Vector2 c, float hx, float hy)
        { var q = new Vector2(Mathf.Abs(p.x - c.x) - hx, Mathf.Abs(p.y - c.y) - hy);
          return new Vector2(Mathf.Max(q.x, 0), Mathf.Max(q.y, 0)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0); }
        /// <summary>
        /// t projects p onto the segment, clamped to 0..1 so the ends are round; the 1e-6 floor
        /// keeps a zero-length segment from dividing by zero and leaves a circle of radius r.
        /// </summary>
        static float Seg(Vector2 p, Vector2 a, Vector2 b, float r)
        { var ab = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
          return (a + ab * t - p).magnitude - r; }
        /// <summary>
        /// The normal (ab.y, -ab.x) points to the right of a→b, so points left of the line come out
        /// negative.
        /// </summary>
        static float Half(Vector2 p, Vector2 a, Vector2 b)
        { var ab = b - a; return Vector2.Dot(p - a, new Vector2(ab.y, -ab.x).normalized); }
        static float Tri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // A negative cross product means the corners run clockwise; swapping b and c makes
            // them counter-clockwise so the inside lies left of every edge and all three Half
            // values are negative there.
            if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) < 0f)
            { var w = b; b = c; c = w; }
            return Mathf.Max(Half(p, a, b), Mathf.Max(Half(p, b, c), Half(p, c, a)));
        }
        static void Over(ref Color c, ref float a, Color col, float k)
        {
            if (k <= 0f) return;
            // The first painted layer replaces the clear start outright; later ones mix toward
            // their colour by coverage k, so an edge pixel at k = 0.5 lands halfway. Alpha keeps
            // the largest coverage, never a sum.
            c = a > 0f ? Color.Lerp(c, col, k) : col;
            a = Mathf.Max(a, k);
        }
        // directional lit body with a fixed top-left specular
        static Color Lit(Color c, Vector2 p, Vector2 c0, float r)
        {
            // Offset over radius acts as a surface normal; the 0.01 floor guards a zero radius.
            // Brightness is 0.62 at the centre, 0.886 at the top edge and 0.354 at the bottom; the
            // highlight peaks at n = (-0.35, 0.4), fades out 1/2.2 ≈ 0.45 away and whitens by up
            // to 60 percent.
            var n = (p - c0) / Mathf.Max(0.01f, r);
            float lit = Mathf.Clamp01(0.62f + 0.38f * (-n.x * 0.5f + n.y * 0.7f));
            float spec = Mathf.Pow(Mathf.Clamp01(1f - (n - new Vector2(-0.35f, 0.4f)).magnitude * 2.2f), 3f);
            return Color.Lerp(c * lit, Color.white, spec * 0.6f);
        }
        // straight alpha
        static Color32 Out(Color c, float a) { c.a = Mathf.Clamp01(a) * c.a; return c; }

        /// <summary>
        /// An id with no case keeps the clear start and comes out fully transparent. Final alpha is
        /// coverage times the colour's own alpha, not premultiplied.
        /// </summary>
        static Color32 Shade(int id, Vector2 p)
        {
            float a = 0f;
            Color c = Color.clear;
            switch (id)
            {
                case 1: // lantern: glass ring, glowing heart
                {
                    // Absolute distance minus 0.08 gives a ring 0.16 wide, from radius 0.50 to
                    // 0.66.
                    float body = Cover(Mathf.Abs(Circle(p, Vector2.zero, 0.58f)) - 0.08f);
                    Over(ref c, ref a, new Color(0.45f, 0.95f, 0.9f), body);
                    Over(ref c, ref a, new Color(0.75f, 1f, 0.95f), Cover(Circle(p, Vector2.zero, 0.13f)));
                    break;
                }
                case 2: // crown: lit body, blue shade, socket
                {
                    // The 0.04 rounding lifts the box top to y = 0.14, above the roof base at
                    // 0.08, so body and roof overlap without a gap; the socket is drawn last to
                    // sit on both.
                    Over(ref c, ref a, Lit(new Color(0.82f, 0.86f, 0.95f), p, new Vector2(0f, -0.2f), 0.7f),
                         Cover(Box(p, new Vector2(0f, -0.3f), 0.52f, 0.4f) - 0.04f));
                    Over(ref c, ref a, Lit(new Color(0.55f, 0.6f, 0.85f), p, new Vector2(0f, 0.35f), 0.7f),
                         Cover(Tri(p, new Vector2(-0.74f, 0.08f), new Vector2(0.74f, 0.08f), new Vector2(0f, 0.74f))));
                    Over(ref c, ref a, new Color(0.25f, 0.28f, 0.42f), Cover(Box(p, new Vector2(0f, -0.48f), 0.13f, 0.22f) - 0.02f));
                    break;
                }
                case 3: // banner: staff and lit cloth blade
                {
                    Over(ref c, ref a, new Color(0.78f, 0.56f, 0.34f), Cover(Seg(p, new Vector2(-0.62f, -0.66f), new Vector2(0.34f, 0.3f), 0.1f)));
                    var q = p - new Vector2(0.34f, 0.36f);
                    float s = 0.7071f; // rotate 45 to vertical
                    // The point is turned by -45 degrees about the staff tip: an offset of (0.3,
                    // 0.3) maps to (0.424, 0), so the box's long 0.42 half size runs along the
                    // staff's diagonal.
                    var rp = new Vector2(q.x * s + q.y * s, -q.x * s + q.y * s);
                    Over(ref c, ref a, Lit(new Color(0.7f, 0.74f, 0.8f), p, new Vector2(0.34f, 0.36f), 0.4f),
                         Cover(Box(rp, Vector2.zero, 0.42f, 0.18f) - 0.04f));
                    break;
                }
                case 4: // ribbon: two lobes sharing a knot, two tails
                {
                    // Min of distances is a union, so each big lobe and its two small circles
                    // merge into one shape; the teal group is drawn second and covers the pink
                    // where they meet.
                    Over(ref c, ref a, Lit(new Color(1f, 0.6f, 0.8f), p, new Vector2(0.28f, -0.05f), 0.4f),
                         Cover(Mathf.Min(Circle(p, new Vector2(0.28f, -0.05f), 0.36f),
                             Mathf.Min(Circle(p, new Vector2(0.08f, 0.3f), 0.11f), Circle(p, new Vector2(0.5f, 0.3f), 0.11f)))));
                    Over(ref c, ref a, Lit(new Color(0.45f, 0.9f, 0.85f), p, new Vector2(-0.3f, -0.12f), 0.4f),
                         Cover(Mathf.Min(Circle(p, new Vector2(-0.3f, -0.12f), 0.38f),
                             Mathf.Min(Circle(p, new Vector2(-0.52f, 0.25f), 0.11f), Circle(p, new Vector2(-0.08f, 0.25f), 0.11f)))));
                    break;
                }
                case 5: // cube: face with a ribbon cross and bow
                {
                    Over(ref c, ref a, Lit(new Color(1f, 0.82f, 0.32f), p, new Vector2(0f, -0.25f), 0.6f), Cover(Box(p, new Vector2(0f, -0.28f), 0.56f, 0.42f) - 0.03f));
                    // The cross joins a vertical strip the cube's full height with a horizontal
                    // one at y = -0.08.
                    Over(ref c, ref a, new Color(1f, 0.45f, 0.7f), Cover(Mathf.Min(Box(p, new Vector2(0f, -0.28f), 0.09f, 0.42f), Box(p, new Vector2(0f, -0.08f), 0.56f, 0.07f))));
                    Over(ref c, ref a, new Color(1f, 0.55f, 0.78f), Cover(Mathf.Min(Ell(p, new Vector2(-0.2f, 0.3f), 0.2f, 0.14f), Ell(p, new Vector2(0.2f, 0.3f), 0.2f, 0.14f))));
                    break;
                }
                case 6: // halo: teal bell with a point
                {
                    // A disc united with a triangle whose base lies inside it, giving a round
                    // bottom rising to a tip at y = 0.8.
                    Over(ref c, ref a, Lit(new Color(0.45f, 0.85f, 1f), p, new Vector2(0f, -0.2f), 0.5f),
                         Cover(Mathf.Min(Circle(p, new Vector2(0f, -0.22f), 0.46f),
                             Tri(p, new Vector2(-0.4f, -0.02f), new Vector2(0.4f, -0.02f), new Vector2(0f, 0.8f)))));
                    break;
                }
                case 7: // star: soil, sprout, blossom
                {
                    Over(ref c, ref a, new Color(0.55f, 0.36f, 0.2f), Cover(Ell(p, new Vector2(0f, -0.66f), 0.62f, 0.18f)));
                    Over(ref c, ref a, new Color(0.36f, 0.8f, 0.4f), Cover(Mathf.Min(Seg(p, new Vector2(0f, -0.6f), new Vector2(0f, -0.05f), 0.06f),
                        Mathf.Min(Ell(p, new Vector2(-0.24f, -0.12f), 0.24f, 0.1f), Ell(p, new Vector2(0.24f, -0.02f), 0.24f, 0.1f)))));
                    Over(ref c, ref a, new Color(0.5f, 0.88f, 1f), Cover(Mathf.Min(Circle(p, new Vector2(0.1f, 0.48f), 0.18f),
                        Tri(p, new Vector2(-0.05f, 0.52f), new Vector2(0.25f, 0.52f), new Vector2(0.1f, 0.86f)))));
                    break;
                }
                case 8: // cloud: three stacked lit puffs
                {
                    // Puffs go bottom to top, each lit about its own centre and a little lighter,
                    // so each higher puff overlaps the one below.
                    Over(ref c, ref a, Lit(new Color(0.62f, 0.66f, 0.74f), p, new Vector2(0f, -0.5f), 0.6f), Cover(Ell(p, new Vector2(0f, -0.5f), 0.66f, 0.2f)));
                    Over(ref c, ref a, Lit(new Color(0.7f, 0.74f, 0.82f), p, new Vector2(0.03f, -0.1f), 0.5f), Cover(Ell(p, new Vector2(0.03f, -0.1f), 0.54f, 0.18f)));
                    Over(ref c, ref a, Lit(new Color(0.78f, 0.82f, 0.9f), p, new Vector2(-0.02f, 0.27f), 0.45f), Cover(Ell(p, new Vector2(-0.02f, 0.27f), 0.44f, 0.16f)));
                    break;
                }
                case 9: // stream: wavy cyan bands
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // i = 0, 1, 2 puts band centres at y = 0.4, 0 and -0.4; each waves 0.12
                        // with phase shifted by i and is 0.14 thick. Max with |x| - 0.74 cuts it
                        // off at x = ±0.74.
                        float y0 = 0.4f - i * 0.4f;
                        float band = Mathf.Abs(p.y - (y0 + 0.12f * Mathf.Sin(p.x * 5.5f + i))) - 0.07f;
                        Over(ref c, ref a, new Color(0.45f, 0.88f, 1f), Cover(Mathf.Max(band, Mathf.Abs(p.x) - 0.74f)));
                    }
                    break;
                }
                case 11: // spark: gold ray ring with a lit core
                {
                    // Intersecting the ring with |sin 4θ| < 0.4 keeps only angles near multiples
                    // of 45 degrees, where sin 4θ is zero, leaving eight short arcs.
                    Over(ref c, ref a, new Color(1f, 0.78f, 0.3f),
                         Cover(Mathf.Max(Mathf.Abs(Circle(p, Vector2.zero, 0.62f)) - 0.07f,
                             Mathf.Abs(Mathf.Sin(Mathf.Atan2(p.y, p.x) * 4f)) - 0.4f)));
                    Over(ref c, ref a, Lit(new Color(1f, 0.86f, 0.36f), p, Vector2.zero, 0.42f), Cover(Circle(p, Vector2.zero, 0.38f)));
                    break;
                }
                case 12: // shell: pale lit bowl with a rim
                {
                    // Max with p.y - 0.04 keeps only the ellipse below y = 0.04; the flat rim
                    // ellipse is centred on that cut.
                    Over(ref c, ref a, Lit(new Color(0.88f, 0.92f, 1f), p, new Vector2(0f, -0.2f), 0.7f), Cover(Mathf.Max(Ell(p, new Vector2(0f, -0.02f), 0.72f, 0.55f), p.y - 0.04f)));
                    Over(ref c, ref a, new Color(0.55f, 0.62f, 0.78f), Cover(Ell(p, new Vector2(0f, 0.04f), 0.72f, 0.1f)));
                    break;
                }
                case 13: // peak with a flag on a pole
                {
                    Over(ref c, ref a, Lit(new Color(0.42f, 0.78f, 0.45f), p, new Vector2(0f, -0.3f), 0.8f),
                         Cover(Tri(p, new Vector2(-0.82f, -0.66f), new Vector2(0.82f, -0.66f), new Vector2(0f, 0.36f))));
                    // The pole starts at 0.3, below the peak tip at 0.36, so it rises from inside
                    // the mountain.
                    Over(ref c, ref a, new Color(0.9f, 0.92f, 0.96f), Cover(Seg(p, new Vector2(0f, 0.3f), new Vector2(0f, 0.8f), 0.035f)));
                    Over(ref c, ref a, new Color(1f, 0.55f, 0.7f),
                         Cover(Tri(p, new Vector2(0.03f, 0.8f), new Vector2(0.03f, 0.56f), new Vector2(0.36f, 0.68f))));
                    break;
                }
                case 15: // flower box: soil with rising stems
                {
                    Over(ref c, ref a, new Color(0.5f, 0.7f, 0.36f), Cover(Box(p, new Vector2(0f, -0.52f), 0.76f, 0.07f)));
                    // Stems rise from x = -0.42, 0, 0.42 to ends at x = i·0.54, with y = 0.25 for
                    // the middle and 0.05 for the sides, so outer stems lean out and are shorter.
                    for (int i = -1; i <= 1; i++)
                        Over(ref c, ref a, new Color(0.45f, 0.86f, 0.45f),
                             Cover(Seg(p, new Vector2(i * 0.42f, -0.45f), new Vector2(i * 0.42f + 0.12f * i, 0.25f - Mathf.Abs(i) * 0.2f), 0.06f)));
                    break;
                }
                // ---- control glyphs ----
                case -1: // invent: a wand with a warm spark
                {
                    Over(ref c, ref a, new Color(0.78f, 0.56f, 0.34f), Cover(Seg(p, new Vector2(-0.6f, -0.72f), new Vector2(-0.12f, -0.24f), 0.08f)));
                    // a four-pointed spark: |x|*|y| product gives pointed arms
                    var q = p - new Vector2(0.18f, 0.22f);
                    // On the axes the product is zero, so arms reach 0.42/0.9 ≈ 0.47; on a
                    // diagonal it grows fast and the edge falls to about 0.25 from the centre,
                    // giving pointed arms.
                    float spark = Mathf.Abs(q.x) * Mathf.Abs(q.y) * 6f + q.magnitude * 0.9f - 0.42f;
                    // Two thin bars, 0.07 half wide and 0.7 half long, united with the spark to
                    // stretch its arms into fine rays.
                    float sparkBox = Mathf.Min(Mathf.Max(Mathf.Abs(q.x) - 0.07f, Mathf.Abs(q.y) - 0.7f),
                                               Mathf.Max(Mathf.Abs(q.y) - 0.07f, Mathf.Abs(q.x) - 0.7f));
                    var gold = Lit(new Color(1f, 0.82f, 0.28f), p, new Vector2(0.18f, 0.22f), 0.5f);
                    Over(ref c, ref a, gold, Cover(Mathf.Min(spark, sparkBox)));
                    // Circle is called on q, so the white dot centres on the spark, not the icon.
                    Over(ref c, ref a, Color.white, Cover(Circle(q, Vector2.zero, 0.12f)));
                    break;
                }
                case -2: // tick: for the line done
                {
                    Over(ref c, ref a, new Color(0.28f, 0.82f, 0.72f), Cover(Circle(p, Vector2.zero, 0.86f)));
                    // Both strokes share the corner (-0.1, -0.32), so their round caps join
                    // without a notch.
                    Over(ref c, ref a, Color.white,
                         Cover(Mathf.Min(Seg(p, new Vector2(-0.42f, 0.02f), new Vector2(-0.1f, -0.32f), 0.11f),
                                         Seg(p, new Vector2(-0.1f, -0.32f), new Vector2(0.46f, 0.36f), 0.11f))));
                    break;
                }
                case -3: // pause
                {
                    // The backdrop's 0.92 alpha leaves the disc slightly see-through; inside the
                    // bars Over mixes toward their full alpha.
                    Over(ref c, ref a, new Color(0.1f, 0.12f, 0.18f, 0.92f), Cover(Circle(p, Vector2.zero, 0.86f)));
                    Over(ref c, ref a, new Color(1f, 0.72f, 0.3f),
                         Cover(Mathf.Min(Box(p, new Vector2(-0.22f, 0f), 0.11f, 0.42f), Box(p, new Vector2(0.22f, 0f), 0.11f, 0.42f))));
                    break;
                }
                case -4: // arrow: next
                {
                    // Two capsules meet at (0.3, 0), forming a chevron that points right.
                    Over(ref c, ref a, new Color(0.7f, 0.85f, 0.95f),
                         Cover(Mathf.Min(Seg(p, new Vector2(-0.3f, 0.5f), new Vector2(0.3f, 0f), 0.12f),
                                         Seg(p, new Vector2(0.3f, 0f), new Vector2(-0.3f, -0.5f), 0.12f))));
                    break;
                }
            }
            return Out(c, a);
        }
    }
}
