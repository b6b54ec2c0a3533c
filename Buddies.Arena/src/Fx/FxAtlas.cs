/*
 * Bakes a table of small procedural FX shapes into one RGBA atlas texture on first access and maps
 * each shape to its UV rectangle. Build walks 32 cells, and for every pixel turns its centre into
 * cell-local coordinates, asks Shape for coverage and a grey level, and packs them into one pixel
 * array uploaded once. Shape gets its outlines from the helpers Sm, Line, Noise, HexDist and the
 * two glyph functions. Tex and Uv share the same cell grid: index i sits at column i % 8 and row i
 * / 8, with row 0 at the top.
 */
using UnityEngine;

namespace Buddies.Arena.Fx
{
    // FxAtlas - the little shapes the FX sprites need (rings, shards, glyphs,
    // hearts, chevrons...), baked once into one 512x512 atlas, 8x8 cells of
    // 64 px. Shapes are computed per pixel from distance functions with
    // smoothstep edges.
    //
    // Alpha is the shape's coverage; rgb carries a grey value cue that some
    // cells use for shading.
    public static class FxAtlas
    {
        public const int N = 8;
        public const int Cell = 64;
        public const int Size = 512;

        private static Texture2D _tex;
        public static Texture2D Tex
        {
            get
            {
                // Unity's overloaded null test also reports a destroyed texture as null, so Build
                // runs again whenever _tex is missing or was destroyed.
                if (_tex == null) Build();
                return _tex;
            }
        }

        // Cell rect in uv, inset by half a texel. uv = (x, y, w, h),
        // row = cell/8, row 0 at the top of the texture.
        public static Vector4 Uv(Spr s)
        {
            int i = (int)s;
            // Example: index 9 gives col 1 and row 1, so x = 0.125 + 1/1024 and y = 1 - 0.25 +
            // 1/1024 = 0.7509765625, with w = h = 0.125 - 1/512.
            int col = i % N, row = i / N;
            float px = 1f / Size;
            // The half-texel inset on each side keeps bilinear sampling from reading into the
            // neighbouring cell.
            float inset = px * 0.5f;
            return new Vector4(col / (float)N + inset,
                1f - (row + 1) / (float)N + inset,
                1f / N - px, 1f / N - px);
        }

        // ------------------------------------------------------------ build
        private static void Build()
        {
            var pix = new Color32[Size * Size];
            // Only indices 0..31 are baked, which fills the top four rows; the lower half of the
            // array keeps default Color32 values (all zero).
            for (int i = 0; i < 32; i++)
            {
                int col = i % N, row = i / N;
                var s = (Spr)i;
                for (int y = 0; y < Cell; y++)
                    for (int x = 0; x < Cell; x++)
                    {
                        // fragment CENTRE in [-1..1] per axis
                        float u = (x + 0.5f) / Cell * 2f - 1f;
                        // Pixel 0 maps to -0.984375 and pixel 63 to +0.984375, so u and v never
                        // quite reach the cell border.
                        float v = (y + 0.5f) / Cell * 2f - 1f;
                        Shape(s, u, v, out float a, out float m);
                        // Several shapes return alpha above 1 (for example Streak, Bubble, Star4),
                        // so this clamp is what bounds them before the byte conversion.
                        a = Mathf.Clamp01(a);
                        m = Mathf.Clamp01(m);
                        // The cast truncates: 1.0 gives 255, but 0.999 gives 254.
                        byte mb = (byte)(m * 255f);
                        // Texture rows run bottom-up, so cell row r is written at pixel rows (7 -
                        // r) * 64 onward; row 1 starts at 384, which matches Uv's y of 0.75.
                        int px = col * Cell + x, py = (7 - row) * Cell + y;
                        pix[py * Size + px] = new Color32(mb, mb, mb, (byte)(a * 255f));
                    }
            }

            // The fourth argument requests a mip chain and the fifth marks the data as linear, so
            // the grey values are not sRGB-converted.
            _tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true)
            {
                name = "arena-fx-atlas",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 0                 // sprites face the camera; aniso is waste
            };
            _tex.SetPixels32(pix);
            // Mipmaps are generated from the base level, then the CPU copy is released, so pixel
            // reads from script fail on this texture afterwards.
            _tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        }

        // smoothstep helper
        private static float Sm(float e0, float e1, float x)
        {
            // Example: Sm(0.72, 0.92, 0.82) gives t = 0.5 and returns 0.5; values below e0 give 0
            // and above e1 give 1.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }
        // distance from point to segment
        private static float Line(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            // t is the projection of p onto the segment, clamped so the nearest point stays
            // between a and b; the 1e-6 keeps a zero-length segment from dividing by zero and then
            // gives the distance to a.
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy + 1e-6f));
            float ex = ax + dx * t - px, ey = ay + dy * t - py;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }
        // cheap value noise (0..1)
        private static float Hash(float x, float y)
        {
            float v = Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.5453f;
            return v - Mathf.Floor(v);
        }
        private static float Noise(float x, float y)
        {
            float ix = Mathf.Floor(x), iy = Mathf.Floor(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(ix, iy), b = Hash(ix + 1, iy), c = Hash(ix, iy + 1), d = Hash(ix + 1, iy + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        private static void Shape(Spr s, float u, float v, out float a, out float l)
        {
            // r and ang are the polar form of the pixel centre; r is 0 at the cell middle and
            // about 1.39 in its corners.
            float r = Mathf.Sqrt(u * u + v * v);
            float ang = Mathf.Atan2(v, u);
            // Defaults mean any index without a case comes out fully transparent, with white grey.
            l = 1f; a = 0f;
            switch (s)
            {
                // ---- light / star
                case Spr.Soft: a = Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f); l = 1f; break;
                case Spr.Dot: a = 1f - Sm(0.72f, 0.92f, r); l = 1f - 0.35f * r; break;
                case Spr.Streak: { // horizontal comet tail: thin, tapered both ends
                    // The divisor is the tail half-width 0.3 * (1 - u²), floored at 0.02 so the
                    // ends do not divide by nearly zero; at u = 0, v = 0.15 this gives t = 0.5 and
                    // a = 0.8.
                    float t = Mathf.Abs(v) / Mathf.Max(0.02f, 0.3f * (1f - u * u));
                    a = Mathf.Clamp01(1f - t) * Mathf.Clamp01(1f - Mathf.Abs(u)) * 1.6f;
                    l = Mathf.Clamp01(1.2f - t);
                    break;
                }
                case Spr.Star4: { // long cross + small round heart
                    float cross = Mathf.Min(Mathf.Abs(u), Mathf.Abs(v)) + 0.02f;
                    float beam = Mathf.Clamp01(1f - cross * 7f) * Mathf.Clamp01(1f - r);
                    a = Mathf.Max(beam * 1.4f, Mathf.Pow(Mathf.Clamp01(1f - r * 2.2f), 2f));
                    l = Mathf.Clamp01(1.3f - r * 1.5f);
                    break;
                }
                // ---- rings & honeycomb (shockwave rings, pips, link nodes)
                case Spr.Ring: // thin soft ring (shockwave ring)
                    // Alpha peaks at r = 0.78 and falls linearly to zero 0.12 either side; the Sm
                    // term fades anything reaching the cell edge.
                    a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.78f) / 0.12f) * (1f - Sm(0.92f, 1f, r));
                    break;
                case Spr.Hex: { // honeycomb outline (HP pips, hex node)
                    float dh = HexDist(u, v);
                    a = Mathf.Clamp01(1f - Mathf.Abs(dh - 0.8f) / 0.1f);
                    break;
                }
                // Opaque inside hex distance 0.78 and faded by 0.9; the second factor keeps the
                // centre at 0.45 and ramps it to full toward the rim.
                case Spr.HexFill:   a = (1f - Sm(0.78f, 0.9f, HexDist(u, v))) * (0.45f + 0.55f * Sm(0.55f, 0.85f, HexDist(u, v))); break;
                case Spr.Shard: { // spark splinter, elongated vertically
                    // A diamond-shaped norm with half-width 0.35 across and 1.0 along v, so d = 1
                    // on its outline.
                    float d = Mathf.Abs(u) / 0.35f + Mathf.Abs(v) / 1.0f;
                    a = 1f - Sm(0.86f, 1f, d);
                    l = 1f - 0.5f * Mathf.Abs(u) / 0.35f;
                    break;
                }
                case Spr.Diamond: { // confetti, hot tip through the center
                    float d = Mathf.Abs(u) + Mathf.Abs(v);
                    a = 1f - Sm(0.8f, 0.95f, d);
                    l = 1.1f - d;
                    break;
                }
                case Spr.Flame: { // teardrop, fat base, pointed tip (v up), wobbling wick
                    float t = (v + 1f) * 0.5f; // 0 base, 1 tip
                    // Half-width shrinks toward the tip through the square root; the +0.02 keeps
                    // the divisor on the next lines above zero at t = 1.
                    float halfW = 0.62f * Mathf.Sqrt(Mathf.Clamp01(1f - t)) * (0.35f + t * 0.9f) + 0.02f;
                    float wob = 0.08f * Mathf.Sin(t * 9f);
                    float du = Mathf.Abs(u - wob) / halfW;
                    // The two Sm factors fade the shape in over the bottom 18% of height and out
                    // over the top 15%.
                    a = Mathf.Clamp01(1f - du) * Sm(0f, 0.18f, t) * (1f - Sm(0.85f, 1f, t));
                    l = Mathf.Clamp01(1.2f - du * 0.8f - t * 0.5f);
                    break;
                }
                case Spr.Bubble: // ring + faint fill + glint
                    // Sum of a ring at r = 0.8, a 0.18 inner fill and a glint spot of radius 0.18
                    // centred at (-0.35, 0.35); the total can exceed 1 and is clamped in Build.
                    a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.1f) * 0.9f +
                        (r < 0.8f ? 0.18f : 0f) +
                        Mathf.Clamp01(1f - Vector2.Distance(new Vector2(u, v), new Vector2(-0.35f, 0.35f)) / 0.18f);
                    a *= (1f - Sm(0.92f, 1f, r));
                    break;
                case Spr.Snow: { // 6-fold crystal
                    float best = 1f;
                    for (int k = 0; k < 6; k++)
                    {
                        float th = k * Mathf.PI / 3f;
                        // Six arms of length 0.9, 60 degrees apart.
                        best = Mathf.Min(best, Line(u, v, 0f, 0f, Mathf.Cos(th) * 0.9f, Mathf.Sin(th) * 0.9f));
                    }
                    // little barbs off each arm core
                    for (int k = 0; k < 6; k++)
                    {
                        float th = k * Mathf.PI / 3f;
                        float bx = Mathf.Cos(th) * 0.5f, by = Mathf.Sin(th) * 0.5f;
                        // Each arm gets two barbs 0.25 long, branching at radius 0.5 and angled
                        // 0.8 rad to either side of the arm.
                        best = Mathf.Min(best, Line(u, v, bx, by, bx + Mathf.Cos(th + 0.8f) * 0.25f, by + Mathf.Sin(th + 0.8f) * 0.25f));
                        best = Mathf.Min(best, Line(u, v, bx, by, bx + Mathf.Cos(th - 0.8f) * 0.25f, by + Mathf.Sin(th - 0.8f) * 0.25f));
                    }
                    a = 1f - Sm(0.05f, 0.1f, best);
                    break;
                }
                case Spr.Smoke: { // shaggy noise blob
                    // Two noise octaves weighted 0.6 and 0.4; the +3 and +7 offsets shift the
                    // first octave so the two samples do not line up.
                    float n = Noise(u * 2.6f + 3f, v * 2.6f + 7f) * 0.6f + Noise(u * 5.1f, v * 5.1f) * 0.4f;
                    a = Mathf.Clamp01(((1f - r) * 1.6f) * (0.55f + 0.7f * n) - 0.2f);
                    l = 0.75f + 0.25f * n;
                    break;
                }
                case Spr.Leaf: { // pointed oval with a stem line
                    // Ellipse with half-axis 0.4 along u and about 0.95 along v; dd = 1 on its
                    // outline.
                    float dd = (u * u) / (0.4f * 0.4f) + (v * v) / 0.9f;
                    a = 1f - Sm(0.85f, 1f, dd);
                    if (Mathf.Abs(u) < 0.03f && v < 0.8f) a *= 0.5f; // center vein
                    break;
                }
                // ---- readout glyphs
                case Spr.Code0: a = Glyph0(u, v); break;
                case Spr.Code1: a = Glyph1(u, v); break;
                case Spr.Omega: {
                    float ring = Mathf.Abs(Mathf.Sqrt(u * u + (v - 0.1f) * (v - 0.1f)) - 0.6f);
                    // Inside this region the ring distance is ignored, cutting the opening at the
                    // bottom of the omega.
                    bool loopUnder = v < -0.25f && Mathf.Abs(u) < 0.42f; // through the opening
                    // The two horizontal feet at v = -0.72 sit on either side of the opening.
                    float bar = Mathf.Min(Line(u, v, -0.75f, -0.72f, -0.3f, -0.72f), Line(u, v, 0.3f, -0.72f, 0.75f, -0.72f));
                    float d = Mathf.Min(loopUnder ? 1f : ring, bar);
                    a = 1f - Sm(0.08f, 0.14f, d);
                    break;
                }
                // ---- UI marks
                case Spr.Gear: { // 8-tooth cog with a hole
                    // Sign of sin(8 * ang) alternates ±1 eight times around, so the outer edge
                    // jumps between radius 0.86 and 0.58.
                    float teeth = 0.72f + 0.14f * Mathf.Sign(Mathf.Sin(ang * 8f));
                    // The second factor removes the centre hole inside radius about 0.3.
                    a = (1f - Sm(teeth - 0.04f, teeth + 0.02f, r)) * Sm(0.26f, 0.32f, r);
                    break;
                }
                case Spr.ArrowUp: case Spr.ArrowDown: {
                    // ArrowDown reuses the same test with v mirrored.
                    float up = s == Spr.ArrowDown ? -v : v; // 0 base .. 1 tip
                    // At up = 0.1 the head is 0.765 wide on each side and narrows to a point at up
                    // = 0.95; the stem range overlaps it slightly, so no gap appears between them.
                    float head = up > 0.1f && Mathf.Abs(u) < (0.95f - up) * 0.9f ? 1 : 0;
                    float stem = up <= 0.12f && up > -0.9f && Mathf.Abs(u) < 0.25f ? 1 : 0;
                    a = Mathf.Max(head, stem);
                    break;
                }
                case Spr.Shield: { // heater shield, point down
                    // Above v = 0 the half-width is 0.75; below it tapers to 0.75 * 0.145 at v =
                    // -0.9.
                    bool body = v > -0.9f && v < 0.8f && Mathf.Abs(u) < 0.75f * (v > 0f ? 1f : (1f + v) / 1f * 0.95f + 0.05f);
                    a = body ? 1 : 0;
                    if (body)
                    {
                        // edge measures how far u is from a slightly narrower taper; pixels within
                        // 0.14 of it get full alpha, the inside stays at 0.55.
                        float edge = Mathf.Abs(u) - 0.75f * (v > 0f ? 1f : (1f + v));
                        a *= 0.55f + 0.45f * (edge > -0.14f ? 1 : 0); // dimmer inside, full edge
                    }
                    break;
                }
                case Spr.Cracked: // shield with a forked crack
                    // Reuses the Shield result, then cuts a three-segment crack 0.07 wide out of
                    // it.
                    Shape(Spr.Shield, u, v, out a, out l);
                    if (Mathf.Min(Line(u, v, -0.1f, 0.8f, 0.12f, 0.2f), Mathf.Min(Line(u, v, 0.12f, 0.2f, -0.15f, -0.3f), Line(u, v, -0.15f, -0.3f, 0.05f, -0.9f))) < 0.07f) a = 0f;
                    break;
                case Spr.Cross: {
                    float d = Mathf.Min(Line(u, v, -0.7f, -0.7f, 0.7f, 0.7f), Line(u, v, -0.7f, 0.7f, 0.7f, -0.7f));
                    a = 1f - Sm(0.12f, 0.2f, d);
                    break;
                }
                case Spr.Plus: {
                    float d = Mathf.Min(Line(u, v, -0.75f, 0f, 0.75f, 0f), Line(u, v, 0f, -0.75f, 0f, 0.75f));
                    a = 1f - Sm(0.15f, 0.24f, d);
                    break;
                }
                case Spr.StarPt: {
                    // The cosine peaks at ang = -π/2 + k * 2π/5, giving five points; cubing p in
                    // the next line sharpens them between radius 0.42 and 0.95.
                    float p = Mathf.Cos(5f * (ang + 1.5707963f)) * 0.5f + 0.5f;
                    float rr = Mathf.Lerp(0.42f, 0.95f, Mathf.Pow(p, 3f));
                    a = 1f - Sm(rr - 0.06f, rr, r);
                    l = 1.2f - r;
                    break;
                }
                case Spr.Heart: {
                    float x = u * 1.2f, y = v * 1.25f + 0.25f; // heart points down
                    float w = x * x + y * y - 0.6f;
                    // Inside the implicit heart curve f is negative; alpha is binary, with no
                    // smoothing.
                    float f = w * w * w - x * x * y * y * y;
                    a = f < 0f ? 1 : 0;
                    break;
                }
                case Spr.Bolt: {
                    float d = Mathf.Min(Line(u, v, 0.25f, 0.95f, -0.25f, 0.05f), Mathf.Min(Line(u, v, -0.25f, 0.05f, 0.2f, 0.05f), Line(u, v, 0.2f, 0.05f, -0.3f, -0.95f)));
                    a = 1f - Sm(0.08f, 0.16f, d);
                    // Grey is brightest on the stroke centreline and darkens with distance from
                    // it.
                    l = 1.2f - d * 4f;
                    break;
                }
                case Spr.Spiral: {
                    // Angle in turns plus r * 1.6, repeated with period 0.5, gives two interleaved
                    // spiral arms; t = 0.5 marks an arm's centre.
                    float t = Mathf.Repeat(ang / (Mathf.PI * 2f) + r * 1.6f, 0.5f) / 0.5f;
                    a = Mathf.Clamp01(1f - Mathf.Abs(t - 0.5f) * 5f) * Mathf.Clamp01(1f - r) * Sm(0.05f, 0.2f, r);
                    break;
                }
                case Spr.Drop: { // teardrop with a round bottom, point up
                    float vv = v + 0.3f;
                    // Below vv = 0 the width follows a circle of radius 0.6; above it tapers
                    // linearly to zero at vv = 1.2, i.e. v = 0.9.
                    float width = vv < 0f ? Mathf.Sqrt(Mathf.Max(0f, 0.36f - vv * vv)) : 0.6f * (1f - vv / 1.2f);
                    a = Mathf.Abs(u) < width && vv > -0.6f && vv < 1.2f ? 1 : 0;
                    l = 1f - 0.4f * Mathf.Abs(u);
                    break;
                }
                case Spr.Sigil: { // triangle + two rings
                    // Two rings, at radius 0.85 and 0.6, with widths 0.06 and 0.04.
                    float hg = Mathf.Clamp01(1f - Mathf.Abs(r - 0.85f) / 0.06f) + Mathf.Clamp01(1f - Mathf.Abs(r - 0.6f) / 0.04f);
                    float tri = 1f;
                    for (int k = 0; k < 3; k++)
                    {
                        float a0 = k * 2.094f + 1.5708f;
                        float a1 = a0 + 2.094f;
                        // Vertices sit on radius 0.6, so the triangle is inscribed in the inner
                        // ring.
                        tri = Mathf.Min(tri, Line(u, v, Mathf.Cos(a0) * 0.6f, Mathf.Sin(a0) * 0.6f, Mathf.Cos(a1) * 0.6f, Mathf.Sin(a1) * 0.6f));
                    }
                    a = Mathf.Clamp01(hg + (1f - Sm(0.03f, 0.07f, tri)));
                    break;
                }
                case Spr.Chevron: {
                    float d = Mathf.Min(Line(u, v, -0.7f, -0.3f, 0f, 0.4f), Line(u, v, 0f, 0.4f, 0.7f, -0.3f));
                    a = 1f - Sm(0.14f, 0.22f, d);
                    break;
                }
                case Spr.Rune: { // vertical with two diagonal ticks
                    float d = Mathf.Min(Line(u, v, 0f, -0.85f, 0f, 0.85f), Mathf.Min(Line(u, v, 0f, 0.3f, 0.55f, 0.75f), Line(u, v, 0f, -0.1f, -0.5f, 0.35f)));
                    a = 1f - Sm(0.08f, 0.14f, d);
                    break;
                }
            }
        }

        private static float HexDist(float u, float v)
        {
            u = Mathf.Abs(u); v = Mathf.Abs(v);
            // Max of the vertical extent and a projection 60 degrees off it gives a hexagon with
            // flat top and bottom; at (0.8, 0) the value is 0.6928.
            return Mathf.Max(u * 0.866f + v * 0.5f, v);
        }

        // glyph "0": elliptic ring shaped like a tall zero
        private static float Glyph0(float u, float v)
        {
            // Normalised radius of an ellipse with half-axes 0.5 and about 0.85; d is how far that
            // radius is from 1, so the stroke follows the ellipse.
            float d = Mathf.Abs(Mathf.Sqrt((u * u) / 0.25f + (v * v) / 0.72f) - 1f);
            return 1f - Sm(0.18f, 0.3f, d);
        }
        // glyph "1": stem, flag and base
        private static float Glyph1(float u, float v)
        {
            float d = Mathf.Min(
                Line(u, v, 0.05f, -0.85f, 0.05f, 0.85f),          // stem
                Mathf.Min(Line(u, v, 0.05f, 0.85f, -0.35f, 0.5f), // flag
                          Line(u, v, -0.35f, -0.85f, 0.45f, -0.85f))); // base
            return 1f - Sm(0.09f, 0.15f, d);
        }
    }
}
