/*
 * Rasterizes scenes on the CPU into a float RGBA buffer by evaluating a signed distance per pixel
 * and turning it into fractional coverage. Cl does the color arithmetic. Ink picks a solid, linear
 * or radial color per sample point. Cv owns the pixel buffer and a local-to-canvas transform, and
 * every shape method builds a distance function and hands it to Fill, which blends through Put.
 * The static painters below compose those shapes into skies, ridges, huts, deep-sea and crater
 * props. The transform set by Xf persists and applies to every later Fill and Glow, but not to
 * Ridge or to the x range Stars scatters across.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// CPU painter: signed-distance shapes composed into an RGBA float buffer.
    /// </summary>
    public static partial class MarketPaint
    {
        // ── color ─────────────────────────────────────────────────────────

        internal struct Cl
        {
            /// <summary>
            /// Channels are unclamped floats; Put weights them by alpha, so the buffer ends up
            /// holding premultiplied color.
            /// </summary>
            public float R, G, B, A;
            public Cl(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
            public Cl Al(float a) { return new Cl(R, G, B, A * a); }
            public Cl Mul(float k) { return new Cl(R * k, G * k, B * k, A); }
            /// <summary>
            /// Linear interpolation of all four channels: t = 0 returns this color, t = 1 returns
            /// o, and values outside 0..1 extrapolate.
            /// </summary>
            public Cl Mix(Cl o, float t) { return new Cl(R + (o.R - R) * t, G + (o.G - G) * t, B + (o.B - B) * t, A + (o.A - A) * t); }
            /// <summary>
            /// The white target reuses this alpha, so only RGB moves; e.g. R = 0.2 lifted by 0.45
            /// gives 0.2 + 0.8 * 0.45 = 0.56.
            /// </summary>
            public Cl Lift(float t) { return Mix(new Cl(1f, 1f, 1f, A), t); }
        }

        // ── ink: color or a linear gradient across the fill ───────────────

        internal struct Ink
        {
            /// <summary>
            /// A is the color at t = 0 and B the color at t = 1; in radial mode X0,Y0 is the center
            /// and X1 the radius, and Y1 is unused.
            /// </summary>
            public Cl A, B;
            public float X0, Y0, X1, Y1;
            /// <summary>0 solid, 1 linear: project onto axis, otherwise radial: distance from point over X1.</summary>
            public int Mode;
            /// <summary>
            /// Mode keeps its default of 0, so a plain color converts to a solid ink that ignores
            /// position.
            /// </summary>
            public static implicit operator Ink(Cl c) { return new Ink { A = c, B = c }; }
            public Cl At(float x, float y)
            {
                if (Mode == 0) return A;
                float t;
                if (Mode == 1)
                {
                    // Linear t is the projection of the point onto the X0,Y0→X1,Y1 axis divided by
                    // the squared axis length, so t is 0 at the start point and 1 at the end
                    // point; a near-zero axis yields t = 0 and therefore color A.
                    float dx = X1 - X0, dy = Y1 - Y0, l2 = dx * dx + dy * dy;
                    t = l2 > 1e-6f ? ((x - X0) * dx + (y - Y0) * dy) / l2 : 0f;
                }
                else
                {
                    float dx = x - X0, dy = y - Y0;
                    // Radial t is distance over radius, floored at 1e-4 to avoid dividing by zero;
                    // a point at half the radius from the center gets t = 0.5.
                    t = (float)Math.Sqrt(dx * dx + dy * dy) / Math.Max(1e-4f, X1);
                }
                return A.Mix(B, Sat(t));
            }
        }

        // ── canvas ────────────────────────────────────────────────────────

        internal sealed partial class Cv
        {
            /// <summary>
            /// W and H are pixel sizes; S converts design units to pixels, so a 400-pixel canvas
            /// built with designW 200 has S = 2 and DW = 200.
            /// </summary>
            public readonly int W, H;
            public readonly float S;           // px per design unit
            /// <summary>
            /// Row-major RGBA, four floats per pixel at (j * W + i) * 4, starting zeroed as
            /// transparent black.
            /// </summary>
            readonly float[] _p;

            /// <summary>
            /// Local point p maps to canvas design space as p * _k + (_tx, _ty), then to pixels by
            /// multiplying by S; the identity transform is the starting state.
            /// </summary>
            float _k = 1f, _tx, _ty;
            /// <summary>
            /// Design→texture transform: drawing runs in local design space and this maps it
            /// into the target slot.
            /// </summary>
            public void Xf(float k, float tx, float ty) { _k = k; _tx = tx; _ty = ty; }

            public Cv(int w, int h, float designW)
            {
                W = w; H = h; S = w / designW;
                _p = new float[w * h * 4];
            }
            public float DW { get { return W / S; } }
            public float DH { get { return H / S; } }

            /// <summary>
            /// Source-over blend: the effective alpha is color alpha times coverage, and zero or
            /// negative alpha leaves the pixel untouched.
            /// </summary>
            void Put(int i, Cl c, float cov)
            {
                float a = c.A * cov;
                if (a <= 0f) return;
                int p = i * 4;
                _p[p + 0] = c.R * a + _p[p + 0] * (1f - a);
                _p[p + 1] = c.G * a + _p[p + 1] * (1f - a);
                _p[p + 2] = c.B * a + _p[p + 2] * (1f - a);
                // Alpha composites as a + dst(1 - a), so painting 0.5 over 0.5 gives 0.75.
                _p[p + 3] = a + _p[p + 3] * (1f - a);
            }

            /// <summary>
            /// Core rasterizer: the box x0,y0..x1,y1 is in local design units and must enclose the
            /// whole shape, because sd is never evaluated outside it.
            /// </summary>
            public void Fill(float x0, float y0, float x1, float y1, Ink ink, Func<float, float, float> sd)
            {
                // Pixels per local unit, which turns the distance returned by sd into pixels for
                // anti-aliasing.
                float aa = _k * S;
                // The box is transformed to pixels, widened by two pixels on each side so the soft
                // edge is not cut, and clamped to the canvas.
                int i0 = Math.Max(0, (int)Math.Floor(((x0 * _k + _tx) * S)) - 2), j0 = Math.Max(0, (int)Math.Floor(((y0 * _k + _ty) * S)) - 2);
                int i1 = Math.Min(W - 1, (int)Math.Ceiling(((x1 * _k + _tx) * S)) + 2), j1 = Math.Min(H - 1, (int)Math.Ceiling(((y1 * _k + _ty) * S)) + 2);
                for (int j = j0; j <= j1; j++)
                {
                    // Pixel centers are mapped back through the inverse transform, so sd always
                    // receives local coordinates.
                    float y = ((j + 0.5f) / S - _ty) / _k;
                    for (int i = i0; i <= i1; i++)
                    {
                        float x = ((i + 0.5f) / S - _tx) / _k;
                        // Coverage is 0.5 minus the distance in pixels: exactly on the edge it is
                        // 0.5, and half a pixel inside it reaches 1; negative sd means inside.
                        float cov = Sat(0.5f - sd(x, y) * aa);
                        if (cov > 0f) Put(j * W + i, ink.At(x, y), cov);
                    }
                }
            }

            /// <summary>
            /// A constant distance of -1 makes every pixel of the design area fully inside, giving
            /// a full-canvas fill under the current transform.
            /// </summary>
            public void All(Ink ink) { Fill(0, 0, DW, DH, ink, delegate { return -1f; }); }

            public void Rect(float x, float y, float w, float h, Ink ink) { RRect(x, y, w, h, 0f, ink); }

            public void RRect(float x, float y, float w, float h, float r, Ink ink)
            {
                float cx = x + w / 2, cy = y + h / 2, hx = w / 2, hy = h / 2;
                // The corner radius is capped at half the shorter side, so w = 10, h = 4, r = 5
                // becomes r = 2 and draws a pill.
                r = Math.Min(r, Math.Min(hx, hy));
                Fill(x, y, x + w, y + h, ink, delegate (float px, float py)
                {
                    // Standard rounded-box distance: q is the fold into one quadrant minus the
                    // inner box, the length of its positive part covers outside points, and the
                    // min term gives negative depth inside.
                    float qx = Math.Abs(px - cx) - (hx - r), qy = Math.Abs(py - cy) - (hy - r);
                    float ox = Math.Max(qx, 0), oy = Math.Max(qy, 0);
                    return (float)Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0f) - r;
                });
            }

            /// <summary>Outline of a rounded rect, stroke centered on the edge.</summary>
            public void RRectLine(float x, float y, float w, float h, float r, float t, Ink ink)
            {
                float cx = x + w / 2, cy = y + h / 2, hx = w / 2, hy = h / 2;
                r = Math.Min(r, Math.Min(hx, hy));
                Fill(x - t, y - t, x + w + t, y + h + t, ink, delegate (float px, float py)
                {
                    float qx = Math.Abs(px - cx) - (hx - r), qy = Math.Abs(py - cy) - (hy - r);
                    float ox = Math.Max(qx, 0), oy = Math.Max(qy, 0);
                    // The absolute value turns the filled shape into a band, and subtracting t / 2
                    // makes the stroke t wide, centered on the edge; the fill box is grown by t to
                    // hold the outer half.
                    return Math.Abs((float)Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0f) - r) - t / 2;
                });
            }

            public void Circle(float cx, float cy, float r, Ink ink)
            {
                // Exact circle distance; the box is the bounding square.
                Fill(cx - r, cy - r, cx + r, cy + r, ink, delegate (float x, float y) { return (float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r; });
            }

            public void Ring(float cx, float cy, float r, float t, Ink ink)
            {
                // Ring of width t centered on radius r, so its inner edge is at r - t/2 and its
                // outer edge at r + t/2.
                Fill(cx - r - t, cy - r - t, cx + r + t, cy + r + t, ink, delegate (float x, float y) { return Math.Abs((float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) - t / 2; });
            }

            public void Ellipse(float cx, float cy, float rx, float ry, Ink ink, float ang = 0f)
            {
                // The box is a square of the larger radius, which encloses the ellipse at any
                // rotation angle.
                float ca = (float)Math.Cos(ang), sa = (float)Math.Sin(ang), R = Math.Max(rx, ry), k = Math.Min(rx, ry);
                Fill(cx - R, cy - R, cx + R, cy + R, ink, delegate (float x, float y)
                {
                    float dx = x - cx, dy = y - cy, px = dx * ca + dy * sa, py = -dx * sa + dy * ca;
                    // Approximate distance: normalized radius minus one, scaled by the smaller
                    // radius; it is exact along the minor axis, while along the major axis it
                    // shrinks the distance and softens the edge.
                    return ((float)Math.Sqrt(px / rx * (px / rx) + py / ry * (py / ry)) - 1f) * k;
                });
            }

            public void EllipseRing(float cx, float cy, float rx, float ry, float t, Ink ink, float ang = 0f)
            {
                float ca = (float)Math.Cos(ang), sa = (float)Math.Sin(ang), R = Math.Max(rx, ry) + t;
                Fill(cx - R, cy - R, cx + R, cy + R, ink, delegate (float x, float y)
                {
                    float dx = x - cx, dy = y - cy, px = dx * ca + dy * sa, py = -dx * sa + dy * ca;
                    // k is the normalized radius, 1 exactly on the ellipse.
                    float k = (float)Math.Sqrt(px / rx * (px / rx) + py / ry * (py / ry));
                    // At the center the gradient vanishes, so a fixed positive distance is
                    // returned instead; with t under twice the minor radius the center stays
                    // unpainted.
                    if (k < 1e-4f) return Math.Min(rx, ry) - t / 2;
                    float gx = px / (rx * rx), gy = py / (ry * ry), gl = (float)Math.Sqrt(gx * gx + gy * gy);
                    // First-order distance estimate: (k - 1) divided by the gradient length of k,
                    // which is gl / k, gives a stroke of nearly even width around the ellipse.
                    return Math.Abs((k - 1f) / Math.Max(1e-4f, gl / k)) - t / 2;
                });
            }

            public void Line(float x0, float y0, float x1, float y1, float t, Ink ink)
            {
                // The squared length is floored so a zero-length segment yields u = 0 and draws a
                // dot of diameter t at x0,y0.
                float dx = x1 - x0, dy = y1 - y0, l2 = Math.Max(1e-6f, dx * dx + dy * dy);
                Fill(Math.Min(x0, x1) - t, Math.Min(y0, y1) - t, Math.Max(x0, x1) + t, Math.Max(y0, y1) + t, ink, delegate (float x, float y)
                {
                    // The projection parameter is passed through Sat; inside the segment the
                    // distance is perpendicular, and near the ends it reaches the endpoint,
                    // producing round caps.
                    float u = Sat(((x - x0) * dx + (y - y0) * dy) / l2);
                    float px = x - x0 - dx * u, py = y - y0 - dy * u;
                    return (float)Math.Sqrt(px * px + py * py) - t / 2;
                });
            }

            public void Path(float t, Ink ink, params float[] p)
            {
                // Values are read as x,y pairs, and each consecutive pair of points draws one
                // segment; fewer than four values draws nothing. Segments overlap at joints, so
                // translucent ink is blended twice there.
                for (int i = 0; i + 3 < p.Length; i += 2) Line(p[i], p[i + 1], p[i + 2], p[i + 3], t, ink);
            }

            public void Arc(float cx, float cy, float r, float a0, float a1, float t, Ink ink)
            {
                // The arc is described by its middle angle and half span, so the containment test
                // becomes a single comparison.
                float mid = (a0 + a1) / 2, half = Math.Abs(a1 - a0) / 2;
                float ex0 = cx + r * (float)Math.Cos(a0), ey0 = cy + r * (float)Math.Sin(a0);
                float ex1 = cx + r * (float)Math.Cos(a1), ey1 = cy + r * (float)Math.Sin(a1);
                Fill(cx - r - t, cy - r - t, cx + r + t, cy + r + t, ink, delegate (float x, float y)
                {
                    float dx = x - cx, dy = y - cy;
                    // The pixel angle is taken relative to mid and wrapped into -π..π; e.g. a0 = π
                    // and a1 = 2π give mid = 1.5π and half = π/2.
                    float a = (float)Math.Atan2(dy, dx) - mid;
                    while (a > Math.PI) a -= (float)(2 * Math.PI);
                    while (a < -Math.PI) a += (float)(2 * Math.PI);
                    // Within the span the distance is that of a ring; outside it, the distance to
                    // the nearer endpoint gives round caps.
                    if (Math.Abs(a) <= half) return Math.Abs((float)Math.Sqrt(dx * dx + dy * dy) - r) - t / 2;
                    float d0 = (float)Math.Sqrt((x - ex0) * (x - ex0) + (y - ey0) * (y - ey0));
                    float d1 = (float)Math.Sqrt((x - ex1) * (x - ex1) + (y - ey1) * (y - ey1));
                    return Math.Min(d0, d1) - t / 2;
                });
            }

            public void Poly(Ink ink, params float[] p)
            {
                // The bounding box of the vertices is used without padding, relying on Fill's
                // two-pixel margin for the soft edge.
                float bx = float.MaxValue, by = float.MaxValue, bX = float.MinValue, bY = float.MinValue;
                for (int i = 0; i + 1 < p.Length; i += 2) { bx = Math.Min(bx, p[i]); bX = Math.Max(bX, p[i]); by = Math.Min(by, p[i + 1]); bY = Math.Max(bY, p[i + 1]); }
                int n = p.Length / 2;
                Fill(bx, by, bX, bY, ink, delegate (float x, float y)
                {
                    float dmin = float.MaxValue;
                    bool inside = false;
                    // The usual previous-vertex loop: j starts at the last vertex, so the closing
                    // edge back to the first vertex is included.
                    for (int i = 0, j = n - 1; i < n; j = i++)
                    {
                        float jx = p[j * 2], jy = p[j * 2 + 1], ix = p[i * 2], iy = p[i * 2 + 1];
                        float dx = ix - jx, dy = iy - jy;
                        float l2 = Math.Max(1e-6f, dx * dx + dy * dy);
                        // Clamped projection onto each edge; the minimum squared distance over all
                        // edges is kept.
                        float u = Sat(((x - jx) * dx + (y - jy) * dy) / l2);
                        float ex = x - jx - dx * u, ey = y - jy - dy * u;
                        dmin = Math.Min(dmin, ex * ex + ey * ey);
                        // Even-odd crossing test on a ray toward +x; the differing-sides condition
                        // excludes horizontal edges, so the division by iy - jy never sees zero.
                        if ((jy > y) != (iy > y) && x < (ix - jx) * (y - jy) / (iy - jy) + jx) inside = !inside;
                    }
                    dmin = (float)Math.Sqrt(dmin);
                    // The distance is negated inside, matching the sign convention Fill expects.
                    return inside ? -dmin : dmin;
                });
            }

            /// <summary>Additive haze with a quadratic falloff reaching zero at r.</summary>
            public void Glow(float cx, float cy, float r, Cl c, float k)
            {
                // The center and radius are mapped through the transform into canvas design units,
                // then scaled by S below.
                cx = cx * _k + _tx; cy = cy * _k + _ty; r *= _k;
                // The pixel bounds use integer truncation and are clamped to the canvas.
                int a = Math.Max(0, (int)((cx - r) * S)), b = Math.Min(W - 1, (int)((cx + r) * S) + 1);
                int d = Math.Max(0, (int)((cy - r) * S)), e = Math.Min(H - 1, (int)((cy + r) * S) + 1);
                for (int j = d; j <= e; j++)
                    for (int i = a; i <= b; i++)
                    {
                        float dx = (i + 0.5f) / S - cx, dy = (j + 0.5f) / S - cy;
                        // f is the distance as a fraction of r; pixels at or beyond r are skipped.
                        float f = (float)Math.Sqrt(dx * dx + dy * dy) / r;
                        if (f >= 1f) continue;
                        // Quadratic falloff: f = 0.5 gives 0.25 * k * alpha.
                        float v = (1f - f) * (1f - f) * k * c.A;
                        int p = (j * W + i) * 4;
                        // Color is added rather than blended, so overlapping glows brighten and
                        // nothing here caps a channel at 1.
                        _p[p + 0] += c.R * v; _p[p + 1] += c.G * v; _p[p + 2] += c.B * v;
                        // Alpha still composites as over, so it never goes past 1 when it starts
                        // at or below 1.
                        _p[p + 3] = _p[p + 3] + v * (1f - _p[p + 3]);
                    }
            }

            /// <summary>fBm terrain silhouette: sky above, ink below, anti-aliased exactly on the surface.</summary>
            public void Ridge(float baseY, float amp, float f, int seed, Ink ink, int oct = 3, float sharp = 0f)
            {
                for (int i = 0; i < W; i++)
                {
                    // Works directly in canvas design units, one column per pixel; the Xf
                    // transform is not applied.
                    float x = (i + 0.5f) / S;
                    float n = MarketPaint.Fbm(x * f, seed, oct);
                    // Blends the noise toward 1 - |2n - 1| by sharp, folding the value into peaks:
                    // n = 0.25 folds to 0.5 and n = 0.5 folds to 1.
                    if (sharp > 0f) n = MarketPaint.Lerp(n, 1f - Math.Abs(n * 2f - 1f), sharp);
                    // The surface height in pixels: n = 0.5 sits at baseY, and each 0.5 above that
                    // raises the surface by amp.
                    float surf = (baseY - amp * (n - 0.5f) * 2f) * S; // px
                    // Starts one row above the surface row and fills down to the bottom, so the
                    // ink below is solid.
                    for (int j = Math.Max(0, (int)surf - 1); j < H; j++)
                    {
                        // The raw value is j + 1 - surf: a surface passing through a pixel center
                        // gives 0.5, and rows wholly above the surface are negative and skipped.
                        float f2 = Sat(j + 0.5f - surf + 0.5f);
                        if (f2 <= 0f) continue;
                        Put(j * W + i, ink.At(x, (j + 0.5f) / S), f2);
                    }
                }
            }

            public void Stars(int seed, int n, float y0, float y1, Cl c)
            {
                for (int i = 0; i < n; i++)
                {
                    // Three hash slots per star pick x across the full design width, y within
                    // y0..y1, and a radius of 0.35 plus 0.6 times a hash value.
                    float u = Hash(i * 3, seed) * DW, v = y0 + Hash(i * 3 + 1, seed) * (y1 - y0), r = 0.35f + Hash(i * 3 + 2, seed) * 0.6f;
                    Circle(u, v, r, c.Al(0.55f + 0.45f * Hash(i * 7, seed)));
                    // Only the larger stars get a halo, four times their radius.
                    if (r > 0.8f) Glow(u, v, r * 4f, c, 0.35f);
                }
            }
        }

        static readonly Cl WHITE = new Cl(1, 1, 1, 1), BLACK = new Cl(0, 0, 0, 1);

        /// <summary>The sky. A vertical gradient with a horizon.</summary>
        static void PubVale(Cv c, string key, string tint)
        {
            // The same key and tint always reproduce the same scene, since every random choice
            // comes from Hash with this seed.
            int seed = Seed(key);
            Cl hot = Hx(string.IsNullOrEmpty(tint) ? "#5ab0f0" : tint);
            // deep keeps a quarter of each channel, and lit moves 45% toward white; both keep the
            // tint's alpha.
            Cl deep = hot.Mul(0.25f), lit = hot.Lift(0.45f);

            // The colors are rebuilt with alpha 1, so the base fill is opaque whatever alpha the
            // tint carried.
            c.All(VLin(new Cl(deep.R, deep.G, deep.B, 1f), new Cl(lit.R, lit.G, lit.B, 1f), 0, 70));
            // Stars appear on roughly half of the seeds.
            if (Hash(1, seed) > 0.5f) c.Stars(seed, 18, 2, 40f, WHITE);

            // The moon's x position is 30 plus up to 140 units, chosen by hash slot 2.
            float ox = 30 + Hash(2, seed) * 140;
            c.Circle(ox, 24, 7, WHITE.Al(0.9f));
            c.Glow(ox, 24, 28, lit.Lift(0.6f), 0.5f);

            // Three ridges, darker toward the front.
            c.Ridge(58, 12, 0.025f, seed + 1, hot.Mul(0.55f), 3, Hash(3, seed));
            // Ridges are painted back to front, so each nearer and darker one covers the lower
            // part of the one before; only the rear ridge gets hashed sharpness.
            c.Ridge(74, 7, 0.04f, seed + 2, hot.Mul(0.4f), 3);
            c.Ridge(92, 4, 0.06f, seed + 3, hot.Mul(0.25f), 3);

            // Tree silhouettes.
            for (int i = 0; i < 5; i++)
            {
                // Hash slots 10–14, 20–24 and 30–34 give each tree its own x, y and size without
                // reusing slots 1–3 used above.
                float tx = 15 + Hash(i + 10, seed) * 170, tr = 3 + Hash(i + 30, seed) * 3;
                Tree(c, tx, 80 + Hash(i + 20, seed) * 16, tr, hot.Mul(0.3f));
            }
        }

        static void Tree(Cv c, float x, float y, float r, Cl col)
        {
            // The trunk is drawn first, so the canopy disks painted after it cover its top.
            c.Line(x, y, x, y + r * 1.1f, r * 0.32f, Hx("#5a3e28"));
            // Two overlapping disks, the smaller one offset up and left and lightened, form the
            // crown.
            c.Circle(x, y - r * 0.3f, r, col);
            c.Circle(x - r * 0.3f, y - r * 0.6f, r * 0.55f, col.Lift(0.18f));
        }

        static void Hut(Cv c, float x, float y, float r, Cl wall, Cl light)
        {
            // Dome: the upper half-disk in one fill.
            c.Fill(x - r, y - r, x + r, y, wall,
                delegate (float X, float Y)
                {
                    // Intersects the disk with the half-plane above y, keeping the upper
                    // half-dome; the fill box also stops at y.
                    float dx = X - x;
                    return Math.Max((float)Math.Sqrt(dx * dx + (Y - y) * (Y - y)) - r, Y - y);
                });
            // With y pointing down, angles π..2π trace the top half, outlining the dome in a
            // darker shade.
            c.Arc(x, y, r, (float)Math.PI, (float)(2 * Math.PI), 1.2f, wall.Mul(0.7f));
            // The door is 0.44r wide and 0.5r tall, with its bottom resting on the dome's base
            // line.
            c.RRect(x - r * 0.22f, y - r * 0.5f, r * 0.44f, r * 0.5f, r * 0.2f, light);
            c.Glow(x, y - r * 0.25f, r * 1.2f, light, 0.5f);
        }

        static void SnowCaps(Cv c, int seed, float baseY, float amp, float f)
        {
            for (int i = 0; i < c.W; i++)
            {
                float x = (i + 0.5f) / c.S;
                // Repeats Ridge's height formula with sharpness 0.7, so the caps line up with a
                // Ridge drawn with the same seed, baseY, amp, f and sharpness.
                float n = MarketPaint.Fbm(x * f, seed, 3);
                n = MarketPaint.Lerp(n, 1f - Math.Abs(n * 2f - 1f), 0.7f);
                float y = baseY - amp * (n - 0.5f) * 2f;
                // Only peaks above baseY - 0.35 amp get snow; each cap runs down 60% of the way
                // toward that line.
                if (y < baseY - amp * 0.35f)
                    c.Rect(x - 0.5f / c.S, y, 1f / c.S, (baseY - amp * 0.35f - y) * 0.6f, WHITE.Al(0.85f));
            }
        }

        // ── deep ──

        static void Jelly(Cv c, float x, float y, float r, Cl col)
        {
            // The halo is drawn before the bell, so the bell sits on top of it.
            c.Glow(x, y, r * 3.5f, col, 0.55f);
            c.Fill(x - r, y - r, x + r, y + 0.5f, col.Al(0.85f),
                delegate (float X, float Y)
                {
                    float dx = X - x;
                    // Same upper-half-disk test as the hut dome; the box extends half a unit below
                    // y so the flat underside gets its anti-aliased edge.
                    return Math.Max((float)Math.Sqrt(dx * dx + (Y - y) * (Y - y)) - r, Y - y);
                });
            for (int i = 0; i < 4; i++)
            {
                // Four tentacles spaced 0.4r apart, from x - 0.6r to x + 0.6r, each a
                // three-segment zigzag.
                float tx = x - r * 0.6f + i * r * 0.4f;
                c.Path(0.6f, col.Al(0.7f), tx, y, tx + 1, y + r * 0.8f, tx - 0.5f, y + r * 1.6f, tx + 0.5f, y + r * 2.2f);
            }
        }

        static void Crystal(Cv c, float x, float baseY, float hw, float h, Cl light, Cl dark)
        {
            float tip = baseY - h;
            c.Glow(x, baseY - 4, hw * 3, light, 0.45f);
            // Two quads split at x: the dark left face and the light right face share the tip, and
            // both shoulders sit 1.2 hw below the tip.
            c.Poly(dark, x - hw, baseY, x - hw, tip + hw * 1.2f, x, tip, x, baseY);
            c.Poly(light, x, baseY, x, tip, x + hw, tip + hw * 1.2f, x + hw, baseY);
            c.Line(x, tip, x, baseY, 0.6f, WHITE.Al(0.6f));
        }

        static void WireCube(Cv c, float x, float y, float s, Cl col)
        {
            float d = s * 0.45f, w = 0.7f;
            c.Glow(x + s / 2, y + s / 2, s * 1.6f, col, 0.3f);
            // The front face is a closed five-point path, so four segments are drawn.
            c.Path(w, col, x, y, x + s, y, x + s, y + s, x, y + s, x, y);
            // The back face is offset up and right by 0.45s; only its top and right edges are
            // drawn, and three of the four depth connectors follow.
            c.Path(w, col.Al(0.7f), x + d, y - d, x + s + d, y - d, x + s + d, y + s - d);
            c.Line(x, y, x + d, y - d, w, col.Al(0.7f));
            c.Line(x + s, y, x + s + d, y - d, w, col.Al(0.7f));
            c.Line(x + s, y + s, x + s + d, y + s - d, w, col.Al(0.7f));
        }

        static void Vent(Cv c, float x, float baseY, Cl col)
        {
            // Chimney trapezoid, 8 units wide at the base, 4 at the top and 12 tall, with its glow
            // centered on the mouth.
            c.Poly(Hx("#0e1a24"), x - 4, baseY, x - 2, baseY - 12, x + 2, baseY - 12, x + 4, baseY);
            c.Glow(x, baseY - 12, 10, col, 0.9f);
            // Four puffs rise 6 units apart, grow in size, fade from alpha 0.25 down to 0.13 and
            // sway sideways by up to 2 units.
            for (int i = 0; i < 4; i++)
                c.Ellipse(x + (float)Math.Sin(i * 1.7f) * 2, baseY - 16 - i * 6, 2.5f + i, 2 + i * 0.6f, col.Al(0.25f - i * 0.04f));
        }

        static void Coral(Cv c, float x, float y, Cl col)
        {
            c.Glow(x, y - 4, 10, col, 0.35f);
            // The circles below cap the ends of the first two branches, at (x - 3, y - 10) and (x
            // + 3, y - 12).
            c.Path(1.4f, col, x, y, x, y - 6, x - 3, y - 10);
            c.Path(1.2f, col, x, y - 5, x + 3, y - 9, x + 3, y - 12);
            c.Path(1.0f, col, x - 1, y - 8, x - 5, y - 9);
            c.Circle(x - 3, y - 10, 1.3f, col.Lift(0.4f));
            c.Circle(x + 3, y - 12, 1.2f, col.Lift(0.4f));
        }

        static void Fish(Cv c, float x, float y, float r, Cl col)
        {
            // The body is an ellipse of half-height 0.55r.
            c.Ellipse(x, y, r, r * 0.55f, col);
            // The tail triangle starts inside the body at 0.8r and fans out at 1.6r on the +x
            // side, so the head points toward -x.
            c.Poly(col, x + r * 0.8f, y, x + r * 1.6f, y - r * 0.5f, x + r * 1.6f, y + r * 0.5f);
        }

        static void Pane(Cv c, float x, float y, float w, float h)
        {
            // A quad skewed by 3 units, translucent; the outline path repeats the first point to
            // close it.
            c.Poly(Hx("#bff6ff", 0.32f), x, y + 3, x + w, y, x + w, y + h - 3, x, y + h);
            c.Path(0.6f, WHITE.Al(0.85f), x, y + 3, x + w, y, x + w, y + h - 3, x, y + h, x, y + 3);
            c.Line(x + w * 0.2f, y + h * 0.3f, x + w * 0.45f, y + h * 0.15f, 0.5f, WHITE.Al(0.7f));
        }

        // ── bite ──

        static void Crater(Cv c, float x, float y, float rx, float ry)
        {
            // Dark rim ellipse first, then an inner pool shifted down 12% of ry with a gradient
            // spanning the rim's vertical extent.
            c.Ellipse(x, y, rx, ry, Hx("#3a2e2c"));
            c.Ellipse(x, y + ry * 0.12f, rx * 0.78f, ry * 0.66f, VLin(Hx("#8af0e0"), Hx("#2aa0a0"), y - ry, y + ry));
            c.Glow(x, y, rx, Hx("#6ae0d0"), 0.25f);
            // Three faint vapor puffs rise above the rim, each higher and larger than the last.
            for (int i = 0; i < 3; i++)
                c.Ellipse(x - rx * 0.4f + i * rx * 0.4f, y - ry - 4 - i * 2, 2.5f + i * 0.6f, 4 + i, WHITE.Al(0.28f));
        }

        static void Spike(Cv c, float x, float baseY, float hw, float h)
        {
            // Dark triangle with a thin highlight from the tip to a point 0.3 hw left of the base
            // center.
            c.Poly(Hx("#2a0a24"), x - hw, baseY, x, baseY - h, x + hw, baseY);
            c.Line(x, baseY - h, x - hw * 0.3f, baseY, 0.4f, Hx("#ff6a9a", 0.5f));
        }

        static void Island(Cv c, float x, float y, float r, Cl grass)
        {
            // The underside is a five-point outline tapering to a point 1.6r below the top, shaded
            // over that same vertical range.
            c.Poly(VLin(Hx("#6a5a7a"), Hx("#2a2236"), y, y + r * 1.6f),
                x - r, y, x + r, y, x + r * 0.3f, y + r * 0.9f, x, y + r * 1.6f, x - r * 0.4f, y + r * 0.8f);
            // A flattened grass ellipse covers the top edge; only islands wider than radius 10 get
            // a tree.
            c.Ellipse(x, y, r, r * 0.28f, grass);
            if (r > 10) Tree(c, x - r * 0.3f, y - 3, r * 0.22f, Hx("#2f8a4a"));
        }

        // ── the emblem roster ──

        static readonly Dictionary<string, string> BADGE_EMB = Map(new string[]{"core","reactor","skull","skull","crown","crown","bolt","bolt","star","star5","flame","flame","snow","snowflake","nucleus","nucleus","balance","yinyang","flowerb","flower","sigma","sigma","omega","omega","delta","deltawing","aegis","shieldcross","maltese","maltese","anchor","anchor","comet","comet","yin","scales","knight","knight","jove","planet","bolted","plug","eye","eyerays","gxb0","tower","gxb1","portcullis","gxb2","book","gxb3","compass","gxb4","chevrons","gxb5","orb","gxb6","ghost","gxb7","horn","gxb8","lantern","gxb9","tent","gxb10","lock","gxb11","antenna","gxb12","lighthouse","gxb13","anchorring","gxb14","claw","gxb15","shieldstar","gxb16","bulb","gxb17","arrow","gxb18","bird","gxb19","globe","gxb20","peaksun","gxb21","valley","gxb22","quasar","gxb23","pulsar","gxb24","nexus","gxb25","conduit","gxb26","castle","gxb27","fulcrum","gxb28","mountain","gxb29","play","gxb30","ripples","gxb31","trail","gxb32","shard","gxb33","ember","gxb34","icehex","gxb35","wave","gxb36","cloud","gxb37","trident","gxb38","blackhole","gxb39","sun","gxhwall","wallstar","gxhfull","coat","gxhcur","heart","gxhera","trophy"});
        /// <summary>
        /// Built through Map from a flat literal array, in the same way as BADGE_EMB above.
        /// </summary>
        static readonly Dictionary<string, string> TOKEN_EMB = Map(new string[]{"cube","cube","prism","diamond","gear","gear8","atom","atom","eye","eye","hex","hexchip","nova","star8","bloom","lotus","moon","crescent","charge","boltring","die","die5","swords","swords","note","notes","leaf","clover","king","king","florette","rosette","spool","tapespool","benzene","benzene","sol","sol","crescent","crescentstar","dice","dice2","key","key","moth","moth","core","coreshard","crownt","crowncrack","gxt0","geode","gxt1","urn","gxt2","fuse","gxt3","coresample","gxt4","prismtri","gxt5","beads","gxt6","signet","gxt7","gear6","gxt8","vial","gxt9","lens","gxt10","threadspool","gxt11","keystone","gxt12","resistor","gxt13","diode","gxt14","pill","gxt15","ingot","gxt16","runestone","gxt17","orbit","gxt18","battery","gxt19","filament","gxt20","sprocket","gxt21","bobbin","gxt22","horseshoe","gxt23","totem","gxt24","marble","gxt25","dieiso","gxt26","compassrose","gxt27","hourglass","gxt28","fork","gxt29","magnet","gxt30","quill","gxt31","anvil","gxt32","kettlebell","gxt33","gyro","gxt34","pendulum","gxt35","sundial","gxt36","astrolabe","gxt37","sextant","gxt38","gauge","gxt39","metronome"});
        /// <summary>
        /// Eight names.
        /// </summary>
        static readonly string[] FALLBACK_EMB = new string[]{"star5","reactor","diamond","sun","shard","orb","chevrons","heart"};
        /// <summary>
        /// Nine names.
        /// </summary>
        static readonly string[] CHIP_STYLES = new string[] { "lume", "band", "glowc", "etch", "dual", "mirror", "circ", "ghost", "regal" };
        /// <summary>
        /// Seventeen names across the two lines.
        /// </summary>
        static readonly string[] DOC_STYLES = new string[] { "bulwark", "surge", "skirmish", "phalanx", "raider", "aegisfx", "tempest",
                                                             "siege", "phantom", "bastion", "vanguardfx", "ironclad", "overch", "berserk", "warden", "tempo", "balanced" };
        // ── the title card ──
        static readonly Cl[] TITLE_COL = new Cl[]{Hx("#ffce4a"),Hx("#ff6a6a"),Hx("#c8a0ff"),Hx("#6ae08a"),Hx("#ffe6a0"),Hx("#7fd0ff"),Hx("#39e0d0"),Hx("#ff8ad0")};
        /// <summary>
        /// Seven word groups.
        /// </summary>
        static readonly string[][] TITLE_WORDS = new string[][]{new string[]{"LORD", "KING", "SOVEREIGN", "MONARCH", "BARON", "VISCOUNT", "MAGNATE", "PROVOST", "OCTARCH", "ARCHIVE-CLASS", "MASTER"},new string[]{"WARLORD", "CENTURION", "SLAYER", "BREAKER", "RAIDER", "HUNTER", "SENTINEL", "SHERIFF", "MARSHAL", "RANGER", "PALADIN", "TEMPLAR", "HERO", "CLUTCH", "WARDEN"},new string[]{"SCRIBE", "POET", "CARTOGRAPHER", "AUDITOR", "ARCHIVIST", "SAGE"},new string[]{"GARDENER", "FARMER", "SHEPHERD", "WHISPERER", "SEED"},new string[]{"MONK", "HERMIT", "ASCETIC", "SAINT", "DEACON", "VICAR", "PILGRIM"},new string[]{"WALKER", "RUNNER", "COURIER", "TOURIST", "DIVER", "DANCER", "WEAVER", "GRADUATE"},new string[]{"KERNEL", "STACK", "HEAP", "MUTEX", "ASYNC", "THREAD", "NULL", "ROOT", "SUDO", "BUFFER", "PING", "LAG", "FRAME", "OVERCLOCK", "UNDERVOLT", "BOOT", "RESTART", "CACHE", "PACKET", "PIXEL", "SPRITE", "VOXEL", "MESH", "SHADER", "RASTER", "VECTOR", "POLYGON", "TEXEL", "LATTICE", "GRID", "SIGNAL", "VAULT", "VESSEL", "STATIC", "FLUX", "PHOTON", "VOLTAGE", "CIRCUIT", "DARK-MODE", "QUANTUM", "TACHYON", "GRAVITON", "HOTFIX", "WAVE", "ENTROPY", "SUBSTRATE"}};
        /// <summary>
        /// Seven indices, holding each value 0..6 once, with only the first two swapped from
        /// natural order.
        /// </summary>
        static readonly int[] EMBLEM_ORDER = new int[]{1,0,2,3,4,5,6};
    }
}
