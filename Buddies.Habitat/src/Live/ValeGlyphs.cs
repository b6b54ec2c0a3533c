/*
 * Builds small icon textures procedurally and caches them. Get and ForKind are the entry points:
 * ForKind turns a kind index into a glyph name through KIND_GLYPH, and both call Make when the
 * cache misses. Make evaluates Shade at the centre of each pixel in a [-1, 1] square, can pass the
 * result through Slashed, and uploads the pixels to a texture. Shade draws each figure from
 * distance helpers (Circle, Ell, Box, Seg, Tri, Poly), which are negative inside a shape. Cover
 * turns those distances into coverage, Over or Color.Lerp layers the parts, and the returned color
 * carries coverage as alpha.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Buddies.Habitat.Live
{
    // The vale's figures as sprite art: drawn once per kind as a 64x64 soft-edged RGBA
    // texture and cached. `Get` serves a glyph by name; `ForKind` serves it by kind index,
    // optionally with a slash over it.
    public static class ValeGlyphs
    {
        /// <summary>
        /// Plain glyph cache keyed by name. A null key makes TryGetValue throw. Any name is
        /// accepted, so names with no case in Shade are cached too, as fully transparent textures.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();

        /// <summary>
        /// The index into this array is the kind number, so reordering it changes which figure
        /// every kind shows. Its length also sizes _kindNo. "lock" and "word" have cases in Shade
        /// but are not listed here, so only Get can reach them.
        /// </summary>
        static readonly string[] KIND_GLYPH =
        {
            "pod", "orb", "seed", "rock", "thorn", "herb", "fungus", "dispenser", "blossom", "geode",
            "berry", "plush", "canvas", "stick", "leaf", "pebble", "cairn", "shell", "feather", "crystal",
        };
        /// <summary>
        /// Struck-through cache, parallel to KIND_GLYPH by index. It is kept apart from _tex so the
        /// plain and "no" textures of a name never share a slot.
        /// </summary>
        static readonly Texture2D[] _kindNo = new Texture2D[KIND_GLYPH.Length];

        /// <summary>
        /// Rock outline vertices, listed counterclockwise. Poly's half-plane test depends on that
        /// order and on the outline staying convex.
        /// </summary>
        static readonly Vector2[] ROCK =
        {
            new Vector2(-0.80f, -0.52f), new Vector2(0.70f, -0.58f), new Vector2(0.86f, -0.08f),
            new Vector2(0.44f, 0.50f), new Vector2(-0.20f, 0.62f), new Vector2(-0.76f, 0.18f),
        };

        public static Texture2D Get(string name)
        {
            // The null check uses Unity's object equality, so a cached texture that has since been
            // destroyed counts as missing and gets rebuilt.
            if (_tex.TryGetValue(name, out var t) && t != null) return t;
            t = Make(name, false);
            _tex[name] = t;
            return t;
        }

        // The per-kind glyphs, plus a struck-through "no" variant, each cached once made.
        public static Texture2D ForKind(int kind, bool no)
        {
            // An out-of-range kind returns null rather than throwing, so callers must handle a
            // null texture.
            if (kind < 0 || kind >= KIND_GLYPH.Length) return null;
            // Goes through Get, so ForKind(k, false) and Get with the same name return one shared
            // texture.
            if (!no) return Get(KIND_GLYPH[kind]);
            // The Unity null test also rebuilds a struck texture that was destroyed.
            if (_kindNo[kind] == null)
            {
                _kindNo[kind] = Make(KIND_GLYPH[kind], true);
            }
            return _kindNo[kind];
        }

        // Renders the named shape over the square, each pixel in its own color with the
        // mark's soft silhouette as alpha. Clamped, bilinear, no mipmaps.
        static Texture2D Make(string name, bool no)
        {
            // HALF maps the 64-pixel side onto the two units of the [-1, 1] drawing space, so one
            // pixel is 0.03125 units wide.
            const int N = 64;
            const float HALF = N / 2f;
            var px = new Color32[N * N];
            for (var y = 0; y < N; y++)
                for (var x = 0; x < N; x++)
                {
                    // Samples pixel centres. x = 0 maps to -0.984 and x = 63 to 0.984. The pixel
                    // array starts at the texture's bottom row, so +y points up, which is why
                    // Lit's up-left light uses positive n.y.
                    var p = new Vector2((x + 0.5f) / HALF - 1f, (y + 0.5f) / HALF - 1f);
                    var c = Shade(name, p);
                    // Row-major index, one row of N pixels per y.
                    px[y * N + x] = no ? Slashed(c, p) : c;
                }
            // Built without mipmaps, which matches the Apply call that does not generate them.
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false)
            {
                name = "vale-glyph-" + name + (no ? "-no" : ""),
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            t.SetPixels32(px);
            // Uploads the pixels and drops the CPU-side copy. After this the texture cannot be
            // read or edited from script.
            t.Apply(false, true);
            return t;
        }

        // The "no" variant: the figure washed to a faint gray-blue, then a diagonal slash
        // made of a dark band with a light band inside it.
        const float SLASH_AA = 0.045f;

        /// <summary>
        /// Works on a finished pixel from Shade, so it can only recolor the figure and add the
        /// slash over it.
        /// </summary>
        static Color32 Slashed(Color32 src, Vector2 p)
        {
            var c = (Color)src;
            // Weighted luma: 0.3 R, 0.59 G, 0.11 B.
            var lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            var gray = 0.30f + lum * 0.42f; // light mark -> mid gray, dark mark -> dark gray
            // For white, lum = 1 gives gray 0.72 tinted to (0.72, 0.74, 0.78). Alpha drops to 85%,
            // and a transparent background pixel stays transparent outside the slash.
            var col = new Color(gray, gray * 1.03f, gray * 1.08f, c.a * 0.85f);
            const float SLOPE = 0.7071f; // the slash runs at 45 degrees
            // across is the distance from the line y = x, which is the position along the slash.
            // along is the distance from the line y = -x, so the band runs from top-left to
            // bottom-right.
            var across = Mathf.Abs(p.x - p.y) * SLOPE;
            var along = Mathf.Abs(p.x + p.y) * SLOPE;
            // Ends the slash: win is 1 up to across = 0.795 and fades to 0 at 0.84.
            var win = Mathf.Clamp01((0.84f - across) / 0.045f);
            // The dark band has a half-width of 0.15 and the light band 0.095, leaving a dark rim
            // about 0.055 wide on each side.
            var dark = Cover(along - 0.15f) * win;
            var bright = Cover(along - 0.095f) * win; // inner band sits inside the dark one
            if (dark > 0f)
            {
                // Dark is applied first so the light band is painted over it.
                col = Color.Lerp(col, new Color(0.08f, 0.1f, 0.13f, 1f), dark);
                // Raising alpha to the band's cover keeps the slash opaque even where the figure
                // underneath is transparent.
                col.a = Mathf.Max(col.a, dark);
            }
            if (bright > 0f)
            {
                col = Color.Lerp(col, new Color(0.84f, 0.87f, 0.91f, 1f), bright);
                col.a = Mathf.Max(col.a, bright);
            }
            return col;
        }

        // ---------------- the marks themselves ----------------

        static float Circle(Vector2 p, Vector2 center, float r)
        {
            // Exact signed distance: negative inside, zero on the rim.
            return (p - center).magnitude - r;
        }

        static float Cover(float d, float aa = SLASH_AA)
        {
            // Antialiasing ramp: d = -0.0225 gives 1, d = 0 gives 0.5, d = 0.0225 gives 0. That is
            // about 1.4 pixels wide. Every shape uses the SLASH_AA default.
            return Mathf.Clamp01(0.5f - d / aa);
        }

        // Shading for a round shape lit from up-left, with a small glint.
        static Color Lit(Color c, Vector2 p, Vector2 c0, float r)
        {
            // The offset from the centre is normalised by the radius, so n has length 1 at the
            // rim. The Max guards against a zero radius.
            var n = (p - c0) / Mathf.Max(0.01f, r);
            // Brightest toward the upper left. The centre gets 0.62; n = (-1, 0) gets 0.81; n =
            // (1, -1) drops to 0.164.
            var diffuse = Mathf.Clamp01(0.62f + 0.38f * (-n.x * 0.5f + n.y * 0.7f));
            // The glint peaks at n = (-0.35, 0.4) and vanishes beyond 1/2.2 ≈ 0.45 from it. The
            // cube sharpens the falloff.
            var glint = Mathf.Pow(Mathf.Clamp01(1f - (n - new Vector2(-0.35f, 0.4f)).magnitude * 2.2f), 3f);
            var shaded = c * diffuse;
            // Multiplying a Color by a float also scales alpha, so alpha is reset here.
            shaded.a = 1f;
            return Color.Lerp(shaded, Color.white, glint * 0.7f);
        }

        // An approximate ellipse distance, scaled by the smaller radius.
        static float Ell(Vector2 p, Vector2 c, float rx, float ry)
        {
            var q = p - c;
            // Not an exact distance. Scaling by the smaller radius keeps the Cover edge roughly as
            // wide as on other shapes. The value is 0 on the ellipse, for example at (rx, 0).
            return (new Vector2(q.x / rx, q.y / ry).magnitude - 1f) * Mathf.Min(rx, ry);
        }

        static float Box(Vector2 p, Vector2 c, float hx, float hy)
        {
            var dx = Mathf.Abs(p.x - c.x) - hx;
            var dy = Mathf.Abs(p.y - c.y) - hy;
            // hx and hy are half-extents. Outside, this is the distance to the nearest edge or
            // corner; inside, it is the negative distance to the nearest side. Callers subtract a
            // constant from it to round the corners.
            return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f);
        }

        static float Seg(Vector2 p, Vector2 a, Vector2 b, float r)
        {
            var ab = b - a;
            // Projects p onto the segment, clamped to its ends. The Max avoids dividing by zero
            // when a equals b, which turns the shape into a circle around a.
            var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            // Capsule: distance to the segment minus the radius r.
            return (a + ab * t - p).magnitude - r;
        }

        // A rotation of the point by -a, for the diagonal marks.
        static Vector2 Rot(Vector2 p, float a)
        {
            var c = Mathf.Cos(a);
            var s = Mathf.Sin(a);
            // Callers define shapes upright in the rotated frame q, so the drawn figure appears
            // tilted.
            return new Vector2(p.x * c + p.y * s, -p.x * s + p.y * c);
        }

        static float Tri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // A negative cross product means a clockwise triangle. Swapping b and c makes it
            // counterclockwise, which Half's outward normal needs.
            if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) < 0f)
            {
                var s = b; b = c; c = s;
            }
            // The intersection of three half-planes: negative inside, positive outside.
            return Mathf.Max(Half(p, a, b), Mathf.Max(Half(p, b, c), Half(p, c, a)));
        }

        static float Half(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // (ab.y, -ab.x) is the right-hand normal. For counterclockwise edges that points
            // outward, and normalising makes the result a true distance to the edge line.
            return Vector2.Dot(p - a, new Vector2(ab.y, -ab.x).normalized);
        }

        static float Poly(Vector2 p, Vector2[] v)
        {
            var d = -1000f;
            // Same half-plane intersection as Tri, for any convex counterclockwise polygon. The
            // -1000 start is below any real value.
            for (var i = 0; i < v.Length; i++) d = Mathf.Max(d, Half(p, v[i], v[(i + 1) % v.Length]));
            return d;
        }

        // Alpha-over composite of a shape onto (c, a): the color lerps with the shape's cover
        // where something is already there, exactly where two shapes overlap.
        static void Over(ref Color c, ref float a, Color col, float k)
        {
            // Zero cover leaves the pixel untouched, so shapes drawn later do not affect empty
            // areas.
            if (k <= 0f) return;
            // The first shape to land takes its color outright instead of lerping from clear, so
            // its edge pixels keep full color and transparency lives only in a.
            c = a > 0f ? Color.Lerp(c, col, k) : col;
            // A max rather than a sum, so overlapping parts never exceed the larger coverage.
            a = Mathf.Max(a, k);
        }

        // Scales the color's own alpha by the shape's coverage.
        static Color32 Out(Color c, float a)
        {
            // The implicit conversion to Color32 clamps channels to 0..1, so over-bright colors
            // such as the geode's 1.15 blue end up at 255.
            c.a = Mathf.Clamp01(a) * c.a;
            return c;
        }

        /// <summary>
        /// Picks the figure by name. Every case returns its color with alpha multiplied by
        /// coverage.
        /// </summary>
        static Color32 Shade(string name, Vector2 p)
        {
            switch (name)
            {
                // A supply pod: a lit orange ball with a dark band across its middle.
                case "pod":
                    {
                        var d = Circle(p, Vector2.zero, 0.74f);
                        var c = Lit(new Color(1f, 0.7f, 0.26f), p, Vector2.zero, 0.74f);
                        // Darkens a horizontal strip where y is between -0.14 and 0.04.
                        if (Mathf.Abs(p.y + 0.05f) < 0.09f) c = Color.Lerp(c, new Color(0.45f, 0.25f, 0.1f), 0.6f);
                        return Out(c, Cover(d));
                    }

                // Berry: three pips over a leaf stem.
                case "berry":
                    {
                        // Here d holds coverage, not distance, and grows by max as each part
                        // lands.
                        float d = 0f; var c = Color.clear;
                        var pips = new[] { new Vector2(-0.28f, -0.22f), new Vector2(0.28f, -0.22f), new Vector2(0f, 0.2f) };
                        foreach (var pc in pips)
                        {
                            // Each pip is lit around its own centre and lerped over earlier pips,
                            // so the top pip, drawn last, sits in front.
                            var k = Cover(Circle(p, pc, 0.38f));
                            if (k > 0f) { c = Color.Lerp(c, Lit(new Color(0.78f, 0.16f, 0.42f), p, pc, 0.38f), k); d = Mathf.Max(d, k); }
                        }
                        // The max of two circle distances is their intersection, which gives a
                        // lens-shaped leaf.
                        var leaf = Cover(Mathf.Max(Circle(p, new Vector2(0.25f, 0.62f), 0.3f), Circle(p, new Vector2(0.45f, 0.42f), 0.3f)));
                        if (leaf > 0f) { c = Color.Lerp(c, new Color(0.35f, 0.8f, 0.45f), leaf); d = Mathf.Max(d, leaf); }
                        return Out(c, d);
                    }

                // Herb: a stem with three alternating leaves.
                case "herb":
                    {
                        // The stem is a strip of half-width 0.07 that slants slightly, leaning
                        // right as y rises. It is cut to |y| < 0.82 by multiplying with a second
                        // cover. c starts as stem green so the leaves lerp from it.
                        float d = Cover(Mathf.Abs(p.x - p.y * 0.12f) - 0.07f) * Cover(Mathf.Abs(p.y) - 0.82f); var c = new Color(0.3f, 0.62f, 0.32f);
                        for (var i = 0; i < 3; i++)
                        {
                            // Leaves sit at y = 0.45, 0.03 and -0.39, on the right, left and right
                            // sides.
                            var y = 0.45f - i * 0.42f;
                            var side = (i % 2 == 0) ? 1f : -1f;
                            var lc = new Vector2(side * 0.3f, y);
                            // Dividing the x offset by 1.7 stretches the circle into an oval with
                            // a half-width of 0.34 and a half-height of 0.2.
                            var q = new Vector2((p.x - lc.x) / 1.7f, p.y - lc.y);
                            var k = Cover(q.magnitude - 0.2f);
                            if (k > 0f) { c = Color.Lerp(c, Lit(new Color(0.45f, 0.9f, 0.5f), p, lc, 0.3f), k); d = Mathf.Max(d, k); }
                        }
                        return Out(c, d);
                    }

                // Orb: a lit mint ball with a bright diagonal band.
                case "orb":
                    {
                        var d = Circle(p, Vector2.zero, 0.72f);
                        var c = Lit(new Color(0.33f, 0.9f, 0.72f), p, Vector2.zero, 0.72f);
                        // A strip of half-width 0.11 through the centre, perpendicular to (0.6,
                        // 0.8).
                        if (Mathf.Abs(p.x * 0.6f + p.y * 0.8f) < 0.11f) c = Color.Lerp(c, Color.white, 0.55f);
                        return Out(c, Cover(d));
                    }

                // Blossom: five pink petals around a golden middle.
                case "blossom":
                    {
                        float d = 0f; var c = Color.clear;
                        for (var i = 0; i < 5; i++)
                        {
                            // Adding π/2 puts the first petal straight up; the others follow 72°
                            // apart, 0.42 from the middle.
                            var ang = i * Mathf.PI * 2f / 5f + Mathf.PI / 2f;
                            var mc = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.42f;
                            var k = Cover(Circle(p, mc, 0.34f));
                            if (k > 0f) { c = Color.Lerp(c, Lit(new Color(1f, 0.62f, 0.78f), p, mc, 0.34f), k); d = Mathf.Max(d, k); }
                        }
                        var u = Cover(Circle(p, Vector2.zero, 0.2f));
                        if (u > 0f) { c = Color.Lerp(c, new Color(1f, 0.83f, 0.3f), u); d = Mathf.Max(d, u); }
                        return Out(c, d);
                    }

                // Geode: a violet shard split by a lit rift.
                case "geode":
                    {
                        // A diamond reaching |x| = 0.758, clipped by |y| < 0.62 into a flat-topped
                        // shard.
                        var d = Mathf.Max(Mathf.Abs(p.x) * 0.95f + Mathf.Abs(p.y) * 0.72f - 0.72f, Mathf.Abs(p.y) - 0.62f);
                        // Each quadrant gets its own brightness, upper left brightest, to fake
                        // facets.
                        var c = new Color(0.62f, 0.45f, 1f) * (p.x < 0f ? (p.y > 0f ? 1.15f : 0.8f) : (p.y > 0f ? 0.95f : 0.65f));
                        if (Mathf.Abs(p.y - 0.18f) < 0.035f || Mathf.Abs(p.x) < 0.03f) c = Color.Lerp(c, Color.white, 0.4f);
                        // The quadrant factor also scaled alpha, so it is reset before Out.
                        c.a = 1f;
                        return Out(c, Cover(d));
                    }

                // Padlock: a ring over a field.
                case "lock":
                    {
                        var body = Mathf.Max(Mathf.Abs(p.x) - 0.5f, Mathf.Abs(p.y + 0.22f) - 0.4f);
                        // A ring of radius 0.32 and half-thickness 0.09 around (0, 0.22).
                        var ring = Mathf.Abs(Circle(p, new Vector2(0f, 0.22f), 0.32f)) - 0.09f;
                        if (p.y < 0.22f) ring = 1f; // the shackle stops at the crown
                        // Taking the min joins the body and the shackle.
                        var d = Mathf.Min(body, ring);
                        return Out(new Color(0.85f, 0.9f, 1f), Cover(d));
                    }

                // Word seal: an arrowhead over an opening.
                case "word":
                    {
                        var head = Mathf.Max(Mathf.Abs(p.x) * 0.8f - 0.62f, Mathf.Abs(p.y - 0.1f) - 0.5f);
                        // Each part is an intersection of slabs, taken with max; the two parts are
                        // joined by the min below.
                        var opening = Mathf.Max(Mathf.Max(-(p.y + 0.35f), p.y + 0.8f), Mathf.Abs(p.x + 0.25f + (p.y + 0.4f) * 0.5f) - 0.12f);
                        return Out(new Color(0.62f, 0.82f, 1f), Cover(Mathf.Min(head, opening)));
                    }

                // Seed: a tilted oval with a dark seam.
                case "seed":
                    {
                        // Seam and outline are tested in the rotated frame q. Lighting uses p, so
                        // the highlight stays up-left.
                        var q = Rot(p, 0.55f);
                        var c = Lit(new Color(0.86f, 0.66f, 0.38f), p, Vector2.zero, 0.66f);
                        if (Mathf.Abs(q.x) < 0.045f && Mathf.Abs(q.y) < 0.52f) c = Color.Lerp(c, new Color(0.52f, 0.34f, 0.18f), 0.65f);
                        return Out(c, Cover(Ell(q, Vector2.zero, 0.4f, 0.66f)));
                    }

                // Rock: a six-sided convex blob, shaded differently per face.
                case "rock":
                    {
                        var c = new Color(0.64f, 0.66f, 0.7f);
                        // The two lines are tested in order: a pixel above the first line gets the
                        // light top face, and only the rest can get the dark right face.
                        if (p.y > 0.28f * p.x + 0.12f) c = new Color(0.80f, 0.82f, 0.86f);
                        else if (p.x > 0.30f - 0.40f * p.y) c = new Color(0.46f, 0.48f, 0.53f);
                        return Out(c, Cover(Poly(p, ROCK)));
                    }

                // Thornling: three red blades along a brown diagonal bar.
                case "thorn":
                    {
                        // bp is close to the unit direction of the bar from (-0.84, -0.76) to
                        // (0.84, 0.76); br is bp turned 90° counterclockwise.
                        var bp = new Vector2(0.743f, 0.669f);
                        var br = new Vector2(-0.669f, 0.743f);
                        var d = 1000f;
                        for (var i = 0; i < 3; i++)
                        {
                            var at = bp * (-0.52f + i * 0.52f);
                            var side = br * ((i % 2 == 0) ? 1f : -1f);
                            // Blade bases are centred at -0.52, 0 and 0.52 along the bar and are
                            // 0.34 long. Each tip lies 0.5 to alternating sides and is pulled back
                            // 0.12 along the bar.
                            d = Mathf.Min(d, Tri(p, at - bp * 0.17f, at + bp * 0.17f, at + side * 0.5f - bp * 0.12f));
                        }
                        float k = 0f; var cl = Color.clear;
                        Over(ref cl, ref k, new Color(0.8f, 0.22f, 0.24f), Cover(d));
                        // The bar is drawn after the blades, so it covers their bases.
                        Over(ref cl, ref k, new Color(0.5f, 0.4f, 0.24f), Cover(Seg(p, new Vector2(-0.84f, -0.76f), new Vector2(0.84f, 0.76f), 0.1f)));
                        return Out(cl, k);
                    }

                // Fungus: a red cap with three pale spots on a cream stem.
                case "fungus":
                    // Stem first, then the cap drawn over its top.
                    {
                        float k = 0f; var c = Color.clear;
                        // The stem box spans y from -0.84 to 0, plus a 0.04 rounding, so the cap
                        // drawn next hides its top.
                        Over(ref c, ref k, Lit(new Color(0.95f, 0.9f, 0.78f), p, new Vector2(0f, -0.4f), 0.5f), Cover(Box(p, new Vector2(0f, -0.42f), 0.2f, 0.42f) - 0.04f));
                        var cap = Lit(new Color(0.9f, 0.3f, 0.24f), p, new Vector2(0f, 0.25f), 0.8f);
                        var spots = Mathf.Min(Circle(p, new Vector2(-0.36f, 0.22f), 0.11f),
                                       Mathf.Min(Circle(p, new Vector2(0.12f, 0.42f), 0.1f), Circle(p, new Vector2(0.42f, 0.16f), 0.09f)));
                        // The spots are blended into the cap color before compositing, so they
                        // appear only where the cap covers.
                        cap = Color.Lerp(cap, new Color(1f, 0.97f, 0.92f), Cover(spots));
                        // The max with -(p.y - 0.02) keeps only the half of the ellipse above y =
                        // 0.02.
                        Over(ref c, ref k, cap, Cover(Mathf.Max(Ell(p, new Vector2(0f, 0.02f), 0.82f, 0.62f), -(p.y - 0.02f))));
                        return Out(c, k);
                    }

                // Dispenser: a tower with a slot and a glinting cyan window above it.
                case "dispenser":
                    {
                        float k = 0f; var c = Color.clear;
                        Over(ref c, ref k, Lit(new Color(0.24f, 0.31f, 0.4f), p, Vector2.zero, 0.9f), Cover(Box(p, new Vector2(0f, -0.02f), 0.56f, 0.8f) - 0.06f));
                        Over(ref c, ref k, new Color(0.08f, 0.1f, 0.14f), Cover(Box(p, new Vector2(0f, -0.5f), 0.3f, 0.13f)));
                        var win = new Color(0.3f, 0.88f, 0.95f);
                        var pale = Color.white;
                        var glint = 0.35f;
                        var g = p - new Vector2(-0.12f, 0.36f);
                        // The white mix is 0.35 at (-0.12, 0.36) and falls to 0 at 0.35 away.
                        var face = Color.Lerp(win, pale, Mathf.Clamp01(glint - g.magnitude));
                        Over(ref c, ref k, face, Cover(Box(p, new Vector2(0f, 0.28f), 0.36f, 0.25f) - 0.03f));
                        return Out(c, k);
                    }

                // Friend plush: two ears into one head, a lighter spot, a dark face.
                case "plush":
                    {
                        float k = 0f; var c = Color.clear;
                        // The union of both ears is drawn first, so the head circle covers their
                        // inner halves.
                        Over(ref c, ref k, Lit(new Color(0.84f, 0.55f, 0.7f), p, new Vector2(0f, 0.44f), 0.6f), Cover(Mathf.Min(Circle(p, new Vector2(-0.46f, 0.44f), 0.24f), Circle(p, new Vector2(0.46f, 0.44f), 0.24f))));
                        Over(ref c, ref k, Lit(new Color(0.9f, 0.6f, 0.76f), p, new Vector2(0f, -0.06f), 0.6f), Cover(Circle(p, new Vector2(0f, -0.06f), 0.6f)));
                        // A lighter muzzle oval below the head's centre, under the eyes and nose
                        // drawn next.
                        Over(ref c, ref k, new Color(1f, 0.86f, 0.9f), Cover(Ell(p, new Vector2(0f, -0.26f), 0.28f, 0.2f)));
                        var face = Mathf.Min(Circle(p, new Vector2(-0.22f, 0.04f), 0.075f), Mathf.Min(Circle(p, new Vector2(0.22f, 0.04f), 0.075f), Ell(p, new Vector2(0f, -0.2f), 0.08f, 0.055f)));
                        Over(ref c, ref k, new Color(0.18f, 0.12f, 0.16f), Cover(face));
                        return Out(c, k);
                    }

                // Crayon canvas: a cream panel with three crayon disks and a stand.
                case "canvas":
                    {
                        float k = 0f; var c = Color.clear;
                        // The legs go first, so the frame covers their upper ends.
                        Over(ref c, ref k, new Color(0.46f, 0.3f, 0.17f), Cover(Mathf.Min(Seg(p, new Vector2(-0.2f, -0.2f), new Vector2(-0.55f, -0.92f), 0.06f), Seg(p, new Vector2(0.2f, -0.2f), new Vector2(0.55f, -0.92f), 0.06f))));
                        Over(ref c, ref k, new Color(0.5f, 0.33f, 0.18f), Cover(Box(p, new Vector2(0f, 0.14f), 0.66f, 0.52f)));
                        // The inner panel is 0.1 smaller on each side than the brown frame,
                        // leaving a 0.1 border.
                        Over(ref c, ref k, new Color(0.95f, 0.92f, 0.85f), Cover(Box(p, new Vector2(0f, 0.14f), 0.56f, 0.42f)));
                        Over(ref c, ref k, new Color(0.95f, 0.3f, 0.35f), Cover(Circle(p, new Vector2(-0.26f, 0.26f), 0.15f)));
                        Over(ref c, ref k, new Color(0.3f, 0.62f, 1f), Cover(Circle(p, new Vector2(0.18f, 0.32f), 0.13f)));
                        Over(ref c, ref k, new Color(1f, 0.82f, 0.25f), Cover(Circle(p, new Vector2(0.02f, -0.04f), 0.14f)));
                        return Out(c, k);
                    }

                // Crafted stick: a diagonal bar with a side twig.
                case "stick":
                    {
                        var d = Mathf.Min(Seg(p, new Vector2(-0.76f, -0.58f), new Vector2(0.78f, 0.52f), 0.13f), Seg(p, new Vector2(0.1f, 0.06f), new Vector2(0.2f, 0.66f), 0.08f));
                        // The half-plane with normal (-0.577, 0.816), offset 0.04, splits the bar
                        // lengthwise into a light upper strip and a darker lower one.
                        var lit = p.x * -0.577f + p.y * 0.816f > 0.04f;
                        return Out(lit ? new Color(0.86f, 0.64f, 0.4f) : new Color(0.68f, 0.46f, 0.26f), Cover(d));
                    }

                // Crafted leaf: two tapered halves on a stalk.
                case "leaf":
                    {
                        var q = Rot(p, -0.7f);
                        // Two circles of radius 0.86 offset by ±0.46 intersect in a lens 0.8 wide
                        // and about 1.45 tall. A thin capsule stalk below it is joined by min, all
                        // in the frame rotated by -0.7.
                        var d = Mathf.Min(Mathf.Max(Circle(q, new Vector2(-0.46f, 0f), 0.86f), Circle(q, new Vector2(0.46f, 0f), 0.86f)), Seg(q, new Vector2(0f, -0.7f), new Vector2(0f, -0.95f), 0.045f));
                        var c = q.x < 0f ? new Color(0.5f, 0.88f, 0.42f) : new Color(0.36f, 0.72f, 0.32f);
                        if (Mathf.Abs(q.x) < 0.03f && q.y > -0.72f && q.y < 0.6f) c = Color.Lerp(c, new Color(0.8f, 0.95f, 0.6f), 0.6f);
                        return Out(c, Cover(d));
                    }

                // Pebble: a smooth lit oval.
                case "pebble":
                    {
                        return Out(Lit(new Color(0.68f, 0.76f, 0.86f), p, new Vector2(0f, -0.06f), 0.74f), Cover(Ell(p, new Vector2(0f, -0.06f), 0.74f, 0.5f)));
                    }

                // Cairn: four pale stones of shrinking size, inside cyan corner brackets.
                case "cairn":
                    {
                        float k = 0f; var c = Color.clear;
                        var stone = new Color(0.74f, 0.68f, 0.6f);
                        var d = 1000f;
                        for (var i = 0; i < 4; i++)
                        {
                            // The low two bits of i pick the corner: 0 is bottom-left, 1
                            // bottom-right, 2 top-left, 3 top-right.
                            var x = ((i & 1) == 0) ? -1f : 1f;
                            var y = ((i & 2) == 0) ? -1f : 1f;
                            var corner = new Vector2(x * 0.86f, y * 0.86f);
                            // Two capsule arms of length 0.3 run from each corner inward along x
                            // and along y.
                            d = Mathf.Min(d, Mathf.Min(Seg(p, corner, corner + new Vector2(-x * 0.3f, 0f), 0.035f), Seg(p, corner, corner + new Vector2(0f, -y * 0.3f), 0.035f)));
                        }
                        Over(ref c, ref k, new Color(0.35f, 0.9f, 1f), Cover(d));
                        // Stones go from the bottom up, so each smaller stone is drawn over the
                        // one below. Lit resets the alpha that scaling the color changed.
                        Over(ref c, ref k, Lit(stone * 0.88f, p, new Vector2(0f, -0.52f), 0.62f), Cover(Ell(p, new Vector2(0f, -0.52f), 0.62f, 0.22f)));
                        Over(ref c, ref k, Lit(stone, p, new Vector2(0.04f, -0.14f), 0.46f), Cover(Ell(p, new Vector2(0.04f, -0.14f), 0.46f, 0.19f)));
                        Over(ref c, ref k, Lit(stone * 1.06f, p, new Vector2(-0.03f, 0.2f), 0.32f), Cover(Ell(p, new Vector2(-0.03f, 0.2f), 0.32f, 0.16f)));
                        Over(ref c, ref k, Lit(stone * 1.1f, p, new Vector2(0.02f, 0.46f), 0.18f), Cover(Ell(p, new Vector2(0.02f, 0.46f), 0.18f, 0.11f)));
                        return Out(c, k);
                    }

                // Seashell: a ribbed fan rising from a flat hinge at the bottom.
                case "shell":
                    {
                        var q = p - new Vector2(0f, -0.62f);
                        var r = q.magnitude;
                        // The arguments are passed as (x, y), so phi is the angle from straight up
                        // at the hinge point (0, -0.62).
                        var phi = Mathf.Atan2(q.x, q.y);
                        // band is zero every π/9, or 20°, giving the ribs.
                        var band = Mathf.Abs(Mathf.Sin(phi * 9f));
                        // The outer edge is scalloped by up to 0.07. The angle limit of 0.85 rad
                        // is multiplied by r to make it distance-like, and -q.y drops everything
                        // below the hinge.
                        var d = Mathf.Max(Mathf.Max(r - (1.2f - 0.07f * band), (Mathf.Abs(phi) - 0.85f) * r), -q.y);
                        var c = Lit(new Color(1f, 0.76f, 0.6f), p, Vector2.zero, 0.9f);
                        if (band < 0.16f && r > 0.18f) c = Color.Lerp(c, new Color(0.82f, 0.5f, 0.4f), 0.5f);
                        // The hinge box covers y from -0.76 to -0.56.
                        return Out(c, Cover(Mathf.Min(d, Box(p, new Vector2(0f, -0.66f), 0.24f, 0.1f))));
                    }

                // Feather: a vane/shaft split (the line down the middle, both sides soft).
                case "feather":
                    {
                        var q = Rot(p, 0.6f);
                        float k = 0f; var c = Color.clear;
                        var tone = q.x < 0f ? new Color(0.9f, 0.95f, 1f) : new Color(0.74f, 0.84f, 0.98f);
                        // Chevron barb lines where sin((q.y - 0.8|q.x|) * 18) is near zero. The
                        // |q.x| > 0.06 test keeps them off the shaft.
                        if (Mathf.Abs(Mathf.Sin((q.y - Mathf.Abs(q.x) * 0.8f) * 18f)) < 0.12f && Mathf.Abs(q.x) > 0.06f) tone = Color.Lerp(tone, new Color(0.6f, 0.72f, 0.92f), 0.35f);
                        Over(ref c, ref k, tone, Cover(Ell(q, new Vector2(0f, 0.1f), 0.28f, 0.78f)));
                        // The shaft is drawn last, over the vane.
                        Over(ref c, ref k, new Color(0.95f, 0.93f, 0.85f), Cover(Seg(q, new Vector2(0f, -0.92f), new Vector2(0f, 0.8f), 0.035f)));
                        return Out(c, k);
                    }

                // Crystal: a diamond faceted down its middle, like the geode's rift.
                case "crystal":
                    {
                        // A vertical slab |x| < 0.36 intersected with a diamond gives points at y
                        // = ±0.86 and flat sides, where |y| stays below 0.518.
                        var d = Mathf.Max(Mathf.Abs(p.x) - 0.36f, Mathf.Abs(p.x) * 0.95f + Mathf.Abs(p.y) - 0.86f);
                        var c = new Color(0.45f, 0.92f, 0.95f) * (p.x < 0f ? 1.08f : 0.72f);
                        if (Mathf.Abs(p.x) < 0.03f) c = Color.Lerp(c, Color.white, 0.45f);
                        // The side factor also scaled alpha, so it is reset before Out.
                        c.a = 1f;
                        return Out(c, Cover(d));
                    }

                default:
                    // Any other name gives a fully transparent pixel, so Make returns an empty
                    // texture instead of failing.
                    return new Color32(0, 0, 0, 0);
            }
        }
    }
}
