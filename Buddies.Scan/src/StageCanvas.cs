/*
 * Records a 2D vector drawing as a vertex list, a triangle index list and a list of text runs,
 * through a canvas-style API. Drawing calls map their points through the current affine transform.
 * Geometry calls also pack colour (scaled by Alpha) and an intensity (from Glow, Hdr and the
 * Additive sign) into each vertex. Discs, rings, glows, stars and round rects become one padded
 * quad carrying a kind code and shape parameters in uv0/uv1, while flat fills emit plain SOLID
 * geometry. Strokes funnel into Polyline and filled outlines into FillPoly's ear clipping, with
 * helpers refilling the shared scratch list _poly before handing it on. Save/Restore stack the
 * transform and drawing flags, and Clear empties all output and resets that state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// One renderer's 2D vector context. Shapes are authored in a 300 × 310 unit space.
    /// </summary>
    public sealed class StageCanvas
    {
        public const float W = 300f, H = 310f;

        /// <summary>
        /// Verts holds emitted vertices already in output space, Tris holds indices into Verts in
        /// groups of three, and Texts holds text runs. The capacities only presize the lists, which
        /// grow as needed.
        /// </summary>
        public readonly List<StageVert> Verts = new List<StageVert>(8192);
        public readonly List<int> Tris = new List<int>(16384);
        public readonly List<StageText> Texts = new List<StageText>(64);

        /// <summary>Device pixels per unit; drives edge padding and curve tessellation.</summary>
        public float PxPerUnit = 3.4f;

        /// <summary>Intensity multiplier applied to every emitted vertex.</summary>
        public float Hdr = 1f;

        // Affine transform (MC): x' = a·x + c·y + e, y' = b·x + d·y + f
        private float _a = 1f, _d = 1f;
        /// <summary>
        /// _b and _c default to zero, so a new canvas starts at the identity transform.
        /// </summary>
        private float _b, _c, _e, _f;
        /// <summary>
        /// Multiplies each colour's alpha in Col. Most geometry calls skip a shape outright when
        /// c.a * Alpha is at most 0.002.
        /// </summary>
        public float Alpha = 1f;

        /// <summary>
        /// Snapshot of what Save/Restore preserve. PxPerUnit and Hdr are not included, so changes
        /// to them survive a Restore.
        /// </summary>
        private struct State { public float a, b, c, d, e, f, alpha, glow; public bool add, unclip; }
        /// <summary>
        /// Restore on an empty stack does nothing.
        /// </summary>
        private readonly Stack<State> _stack = new Stack<State>(16);

        public float Glow;          // scales vertex intensity by (1+glow)
        public bool Additive;       // encoded as negative intensity
        public bool Unclipped;      // offsets the kind channel by 16 on every vertex
        /// <summary>
        /// Resets the transform, Alpha, Glow, Additive and Unclipped and drops all saved states,
        /// but leaves PxPerUnit and Hdr as they were.
        /// </summary>
        public void Clear()
        {
            Verts.Clear(); Tris.Clear(); Texts.Clear(); _stack.Clear();
            _a = 1; _b = 0; _c = 0; _d = 1; _e = 0; _f = 0;
            Alpha = 1f; Glow = 0; Additive = false; Unclipped = false;
        }

        /// <summary>
        /// Pushes a copy of the current state. Pair each Save with a Restore, because later calls
        /// keep composing onto whatever transform is current.
        /// </summary>
        public void Save() { _stack.Push(new State { a = _a, b = _b, c = _c, d = _d, e = _e, f = _f, alpha = Alpha, glow = Glow, add = Additive, unclip = Unclipped }); }
        public void Restore()
        {
            // An unmatched Restore is silently ignored rather than throwing.
            if (_stack.Count == 0) return;
            var s = _stack.Pop();
            _a = s.a; _b = s.b; _c = s.c; _d = s.d; _e = s.e; _f = s.f; Alpha = s.alpha; Glow = s.glow; Additive = s.add; Unclipped = s.unclip;
        }
        public void ResetTransform() { _a = 1; _b = 0; _c = 0; _d = 1; _e = 0; _f = 0; }
        /// <summary>
        /// The offset is run through the current linear part, so it moves along the local axes.
        /// After Scale(2,2), Translate(5,0) adds 10 to _e.
        /// </summary>
        public void Translate(float x, float y) { _e += _a * x + _c * y; _f += _b * x + _d * y; }
        /// <summary>
        /// Scales the local x axis (a,b) by sx and the local y axis (c,d) by sy, so the scale
        /// applies before any earlier transform.
        /// </summary>
        public void Scale(float sx, float sy) { _a *= sx; _b *= sx; _c *= sy; _d *= sy; }
        public void Rotate(float rad)
        {
            float cs = Mathf.Cos(rad), sn = Mathf.Sin(rad);
            // Right-multiplies by a rotation. Starting from identity, Rotate(PI/2) gives a=0, b=1,
            // c=-1, d=0, so T(1,0) lands at (0,1).
            float na = _a * cs + _c * sn, nb = _b * cs + _d * sn;
            float nc = -_a * sn + _c * cs, nd = -_b * sn + _d * cs;
            _a = na; _b = nb; _c = nc; _d = nd;
        }
        public Vector2 T(float x, float y) => new Vector2(_a * x + _c * y + _e, _b * x + _d * y + _f);
        /// <summary>
        /// Square root of the absolute determinant, the mean linear scale of the transform.
        /// Scale(2,2) and Scale(4,1) both give 2. It converts local lengths into output units and,
        /// with PxPerUnit, into device pixels.
        /// </summary>
        private float ScaleK => Mathf.Sqrt(Mathf.Abs(_a * _d - _b * _c));

        // Quads carry ~1.6px device padding so the SDF has somewhere to go past the shape edge.
        private float Pad => 1.6f / Mathf.Max(0.25f, PxPerUnit * ScaleK);

        /// <summary>
        /// Channels are clamped to 0..1 and rounded to bytes, with alpha first multiplied by Alpha.
        /// For example, c.a = 0.5 with Alpha = 0.5 gives 0.25 * 255 + 0.5 = 64.25, stored as 64.
        /// </summary>
        private Color32 Col(Color c)
        {
            float a = Mathf.Clamp01(c.a * Alpha);
            return new Color32((byte)(Mathf.Clamp01(c.r) * 255f + 0.5f), (byte)(Mathf.Clamp01(c.g) * 255f + 0.5f), (byte)(Mathf.Clamp01(c.b) * 255f + 0.5f), (byte)(a * 255f + 0.5f));
        }

        /// <summary>
        /// A negative Glow counts as zero. With Glow = 1 and Hdr = 1.5 the value is 3, and with
        /// Additive set it is -3.
        /// </summary>
        private float Inten { get { float i = (1f + Mathf.Max(0f, Glow)) * Hdr; return Additive ? -i : i; } }

        /// <summary>
        /// Kind codes written into uv1.x. Flat fills use SOLID. SdfQuad writes the SDF kinds with
        /// their shape parameters, and Polyline writes STROKE.
        /// </summary>
        public const int SOLID = 0, DISC = 1, RING = 2, GLOW = 3, STROKE = 4, STAR = 5, RRECT = 6, RRECTLINE = 7;

        /// <summary>
        /// Appends one vertex and returns its index. With Unclipped set, a DISC vertex carries kind
        /// 17 instead of 1.
        /// </summary>
        private int V(Vector2 p, Color32 c, Vector4 uv0, Vector4 uv1)
        {
            if (Unclipped) uv1.x += 16f;
            Verts.Add(new StageVert { x = p.x, y = p.y, c = c, uv0 = uv0, uv1 = uv1 });
            return Verts.Count - 1;
        }
        /// <summary>
        /// Emits triangles (i0,i1,i2) and (i0,i2,i3), so the four corners must be given in order
        /// around the quad, and the winding follows that order.
        /// </summary>
        private void Quad(int i0, int i1, int i2, int i3) { Tris.Add(i0); Tris.Add(i1); Tris.Add(i2); Tris.Add(i0); Tris.Add(i2); Tris.Add(i3); }

        /// <summary>
        /// Emits a quad centred at (x,y) with half-extents hx,hy in local space, then transformed.
        /// uv0.xy holds each corner's local offset from the centre, uv0.zw holds p0,p1, and uv1
        /// holds kind, intensity, p2 and p3.
        /// </summary>
        private void SdfQuad(float x, float y, float hx, float hy, Color c, int kind, float p0, float p1, float p2 = 0, float p3 = 0)
        {
            if (c.a * Alpha <= 0.002f) return;
            var cc = Col(c); float it = Inten;
            int a = V(T(x - hx, y - hy), cc, new Vector4(-hx, -hy, p0, p1), new Vector4(kind, it, p2, p3));
            int b = V(T(x + hx, y - hy), cc, new Vector4(hx, -hy, p0, p1), new Vector4(kind, it, p2, p3));
            int d = V(T(x + hx, y + hy), cc, new Vector4(hx, hy, p0, p1), new Vector4(kind, it, p2, p3));
            int e = V(T(x - hx, y + hy), cc, new Vector4(-hx, hy, p0, p1), new Vector4(kind, it, p2, p3));
            Quad(a, b, d, e);
        }

        public void FillCircle(float x, float y, float r, Color c)
        {
            if (r <= 0) return;
            // The quad reaches Pad beyond the radius so the edge has room to fade. At PxPerUnit
            // 3.4 with identity scale, Pad is 1.6 / 3.4 ≈ 0.47, so r = 10 gives half-size 10.47.
            float p = r + Pad;
            SdfQuad(x, y, p, p, c, DISC, r, 0f);
        }
        public void StrokeCircle(float x, float y, float r, Color c, float lw)
        {
            if (r <= 0f || lw <= 0) return;
            // The ring extends half the line width outside r, so the quad covers r + lw/2 plus
            // Pad. p1 carries that half width.
            float p = r + lw * 0.5f + Pad;
            SdfQuad(x, y, p, p, c, RING, r, lw * 0.5f);
        }
        public void GlowDisc(float x, float y, float r, Color c, float exponent = 2f)
        {
            if (r <= 0f) return;
            // No Pad here: the quad is exactly r on each side, with the radius and falloff
            // exponent as parameters.
            SdfQuad(x, y, r, r, c, GLOW, r, exponent);
        }
        public void Star4(float x, float y, float size, float rot, Color c, float th = 1.2f)
        {
            if (size <= 0f) return;
            // The star is drawn at the local origin after Translate and Rotate, so its quad turns
            // with it. Save/Restore hand the caller's transform back unchanged.
            Save(); Translate(x, y); Rotate(rot);
            float p = size + Pad;
            // Thickness is floored at 0.3.
            SdfQuad(0, 0, p, p, c, STAR, size, Mathf.Max(0.3f, th));
            Restore();
        }

        public void FillRect(float x, float y, float w, float h, Color c)
        {
            // Only zero sizes are rejected. A negative w or h mirrors the corners and reverses the
            // winding.
            if (c.a * Alpha <= 0.002f || w == 0 || h == 0) return;
            var cc = Col(c); var it = new Vector4(0, Inten, 0, 0);
            int a = V(T(x, y), cc, Vector4.zero, it), b = V(T(x + w, y), cc, Vector4.zero, it);
            int d = V(T(x + w, y + h), cc, Vector4.zero, it), e = V(T(x, y + h), cc, Vector4.zero, it);
            Quad(a, b, d, e);
        }

        public void StrokeRect(float x, float y, float w, float h, Color c, float lw)
        {
            // Builds the four corners in _poly as a closed loop. Polyline performs the width and
            // alpha checks.
            _poly.Clear();
            _poly.Add(new Vector2(x, y)); _poly.Add(new Vector2(x + w, y));
            _poly.Add(new Vector2(x + w, y + h)); _poly.Add(new Vector2(x, y + h));
            Polyline(_poly, c, lw, true);
        }
        public void FillRoundRect(float x, float y, float w, float h, float r, Color c)
        {
            if (w <= 0 || h <= 0) return;
            float hx = w * 0.5f, hy = h * 0.5f;
            // The radius is clamped to the smaller half-extent, so a 40 × 20 rect with r = 15 uses
            // r = 10. The quad is positioned by its centre, not its corner.
            r = Mathf.Min(r, Mathf.Min(hx, hy));
            SdfQuad(x + hx, y + hy, hx + Pad, hy + Pad, c, RRECT, hx, hy, r, 0f);
        }
        public void StrokeRoundRect(float x, float y, float w, float h, float r, Color c, float lw)
        {
            if (w <= 0 || h <= 0 || lw <= 0) return;
            float hx = w * 0.5f, hy = h * 0.5f;
            r = Mathf.Min(r, Mathf.Min(hx, hy));
            // As with StrokeCircle, the quad grows by half the line width plus Pad, and p3 carries
            // the half width.
            float pd = lw * 0.5f + Pad;
            SdfQuad(x + hx, y + hy, hx + pd, hy + pd, c, RRECTLINE, hx, hy, r, lw * 0.5f);
        }

        // Multi-stop linear gradient: one quad per adjacent pair of stops.
        public void GradientRect(float x, float y, float w, float h, Color[] cols, float[] stops, bool vertical = true)
        {
            if (cols == null || cols.Length == 0) return;
            // A single colour has no pair of stops to span, so it becomes a plain FillRect.
            if (cols.Length == 1) { FillRect(x, y, w, h, cols[0]); return; }
            // Every gradient vertex is SOLID with the current intensity in uv1.y.
            var flatIt = new Vector4(0, Inten, 0, 0);
            int pa = -1, pb = -1;
            for (int i = 0; i < cols.Length; i++)
            {
                // Uses stops[i] clamped to 0..1 when present, otherwise even spacing, so three
                // colours without stops sit at t = 0, 0.5 and 1. Positions are taken in the given
                // order, not sorted.
                float t = stops != null && i < stops.Length ? Mathf.Clamp01(stops[i]) : (float)i / (cols.Length - 1);
                var cc = Col(cols[i]);
                Vector2 p, q;
                // Each stop emits a pair of vertices across the gradient direction: a row at y +
                // h·t when vertical, a column at x + w·t otherwise.
                if (vertical) { p = T(x, y + h * t); q = T(x + w, y + h * t); }
                else { p = T(x + w * t, y); q = T(x + w * t, y + h); }
                int ia = V(p, cc, Vector4.zero, flatIt), ib = V(q, cc, Vector4.zero, flatIt);
                // From the second stop on, a quad joins the previous pair to this one. Both index
                // orders walk the corners in the same rotational order as FillRect.
                if (pa >= 0)
                {
                    if (vertical) Quad(pa, pb, ib, ia);
                    else Quad(pa, ia, ib, pb);
                }
                pa = ia; pb = ib;
            }
        }
        // Radial gradient with stops in normalised 0..1 radius between r0 and r1; rings are joined
        // by quads, with a fan where the inner ring collapses to a point. Edge count follows the draw radius.
        public void RadialGradient(float x, float y, float r0, float r1, Color[] cols, float[] stops)
        {
            if (cols == null || cols.Length == 0 || r1 <= 0f) return;
            // Ring segment count follows the outer radius in device pixels divided by 4, clamped
            // to 20..72. For example, r1 = 50 at 3.4 px per unit gives 42.5, rounded up to 43. All
            // rings share n, so index i is the same angle on every ring.
            int n = Mathf.Clamp(Mathf.CeilToInt(r1 * PxPerUnit * ScaleK * 0.25f), 20, 72);
            var flatIt = new Vector4(0, Inten, 0, 0);
            float prevR = -1f; int prevBase = -1;
            // Inside r0 the first colour is filled as an SDF disc, because the rings start at r0.
            if (r0 > 0f) FillCircle(x, y, r0, cols[0]);
            for (int k = 0; k < cols.Length; k++)
            {
                // Max(1, …) keeps a single-colour call from dividing by zero; that colour gets s =
                // 0.
                float s = stops != null && k < stops.Length ? Mathf.Clamp01(stops[k]) : (float)k / Mathf.Max(1, cols.Length - 1);
                float rr = Mathf.Lerp(r0, r1, s);
                var cc = Col(cols[k]);
                int baseIdx = Verts.Count;
                // A ring whose radius is essentially zero is stored as one centre vertex.
                if (rr <= 1e-4f) V(T(x, y), cc, Vector4.zero, flatIt);
                else for (int i = 0; i < n; i++)
                {
                    float a = i / (float)n * Mathf.PI * 2f;
                    V(T(x + Mathf.Cos(a) * rr, y + Mathf.Sin(a) * rr), cc, Vector4.zero, flatIt);
                }
                if (prevBase >= 0)
                {
                    // A centre point joins the next ring with a triangle fan, and two full rings
                    // are joined with quads.
                    bool innerPoint = prevR <= 1e-4f, outerPoint = rr <= 1e-4f;
                    for (int i = 0; i < n; i++)
                    {
                        int i2 = (i + 1) % n;
                        if (innerPoint && !outerPoint) { Tris.Add(prevBase); Tris.Add(baseIdx + i); Tris.Add(baseIdx + i2); }
                        else if (!innerPoint && !outerPoint) Quad(prevBase + i, prevBase + i2, baseIdx + i2, baseIdx + i);
                    }
                }
                prevBase = baseIdx; prevR = rr;
            }
        }
        // Radial gradient that fills everything OUTSIDE the last radius with the last colour too
        public void RadialGradientFill(float x, float y, float r0, float r1, Color[] cols, float[] stops)
        {
            // r1 <= 0 makes RadialGradient draw nothing, but the outer band below is still emitted
            // from r1.
            if (cols == null || cols.Length == 0) return;
            RadialGradient(x, y, r0, r1, cols, stops);
            var last = cols[cols.Length - 1];
            if (last.a * Alpha <= 0.002f) return;
            // The band uses 48 fixed segments and reaches out to 1200 units, far beyond the 300 ×
            // 310 authoring space at identity scale.
            const int n = 48;
            var cc = Col(last); var it = new Vector4(0, Inten, 0, 0);
            // Vertices are interleaved: even offsets lie on radius r1 and odd offsets on radius
            // 1200 at the same angle.
            int baseIdx = Verts.Count;
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                V(T(x + Mathf.Cos(a) * r1, y + Mathf.Sin(a) * r1), cc, Vector4.zero, it);
                V(T(x + Mathf.Cos(a) * 1200f, y + Mathf.Sin(a) * 1200f), cc, Vector4.zero, it);
            }
            for (int i = 0; i < n; i++)
            {
                int i2 = (i + 1) % n;
                Quad(baseIdx + i * 2, baseIdx + i2 * 2, baseIdx + i2 * 2 + 1, baseIdx + i * 2 + 1);
            }
        }

        // ── Stroked polylines. Each segment is a quad offset by the joined normal; per vertex
        // uv0 = (0, ±halfDist, halfW, 0), uv1 = (kind 4, intensity, 0, 0).
        private readonly List<Vector2> _poly = new List<Vector2>(256);
        /// <summary>
        /// Transformed, de-duplicated points. Keeping this list separate from _poly lets helpers
        /// pass _poly in as the input.
        /// </summary>
        private readonly List<Vector2> _tp = new List<Vector2>(256);
        public void Polyline(IList<Vector2> pts, Color c, float lw, bool closed = false)
        {
            if (pts == null || pts.Count < 2 || lw <= 0f || c.a * Alpha <= 0.002f) return;
            _tp.Clear();
            for (int i = 0; i < pts.Count; i++)
            {
                var p = T(pts[i].x, pts[i].y);
                // Consecutive points closer than 1e-4 after transforming are dropped, so segment
                // directions never normalise a zero vector.
                if (_tp.Count > 0 && (p - _tp[_tp.Count - 1]).sqrMagnitude < 1e-8f) continue;
                _tp.Add(p);
            }
            // A closed loop that repeats its first point at the end drops the repeat, because
            // closing already adds that segment.
            if (closed && _tp.Count > 2 && (_tp[0] - _tp[_tp.Count - 1]).sqrMagnitude < 1e-8f) _tp.RemoveAt(_tp.Count - 1);
            int n = _tp.Count;
            if (n < 2) return;
            // lw is a local width, so it is scaled by ScaleK into output units. For example, lw =
            // 2 at identity with PxPerUnit 3.4 gives halfW 1, pad ≈ 0.47 and halfDist ≈ 1.47.
            float sk = ScaleK, halfW = lw * 0.5f * sk;
            float pad = 1.6f / Mathf.Max(0.25f, PxPerUnit);   // device px — independent of the transform scale
            float halfDist = halfW + pad;
            var col = Col(c); float it = Inten;
            int baseIdx = Verts.Count;
            // joined offsets with miter scaling
            for (int i = 0; i < n; i++)
            {
                Vector2 p = _tp[i];
                // Open ends have only one neighbour, while closed loops wrap around with modulo
                // indexing.
                bool prev = closed || i > 0, next = closed || i < n - 1;
                Vector2 d0 = prev ? (p - _tp[(i - 1 + n) % n]).normalized : Vector2.zero;
                Vector2 d1 = next ? (_tp[(i + 1) % n] - p).normalized : Vector2.zero;
                Vector2 nrm; float miter = 1f;
                if (prev && next)
                {
                    // d0 + d1 points along the corner's bisector. A full reversal makes it vanish,
                    // so the outgoing direction is used instead.
                    Vector2 m = d0 + d1;
                    if (m.sqrMagnitude < 1e-6f) m = d1;
                    m.Normalize();
                    nrm = new Vector2(-m.y, m.x);
                    // cosHalf is the cosine of half the turn angle, and miter stretches the offset
                    // to keep the width across the corner. A 90° turn gives ≈ 0.707, so miter ≈
                    // 1.414. The 0.25 floor caps the stretch at 4.
                    float cosHalf = Vector2.Dot(nrm, new Vector2(-d1.y, d1.x));
                    miter = 1f / Mathf.Max(0.25f, cosHalf);
                }
                else { Vector2 d = next ? d1 : d0; nrm = new Vector2(-d.y, d.x); }
                var off = nrm * halfDist * miter;
                // Two vertices per point, on either side of the line. uv0.y runs from +halfDist to
                // -halfDist across the stroke, with halfW in uv0.z.
                V(p + off, col, new Vector4(0, halfDist, halfW, 0), new Vector4(STROKE, it, 0, 0));
                V(p - off, col, new Vector4(0, -halfDist, halfW, 0), new Vector4(STROKE, it, 0, 0));
            }
            // A closed stroke adds one more segment, which wraps from the last point back to the
            // first.
            int segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                // Point i owns vertices baseIdx + 2i (the + offset side) and baseIdx + 2i + 1 (the
                // − offset side).
                int a0 = baseIdx + i * 2, b0 = baseIdx + ((i + 1) % n) * 2;
                Quad(a0, b0, b0 + 1, a0 + 1);
            }
        }

        /// <summary>
        /// Reuses _poly as a two-point open polyline.
        /// </summary>
        public void Line(float x0, float y0, float x1, float y1, Color c, float lw)
        { _poly.Clear(); _poly.Add(new Vector2(x0, y0)); _poly.Add(new Vector2(x1, y1)); Polyline(_poly, c, lw, false); }

        /// <summary>
        /// Targets roughly one segment per 5 device pixels of arc, clamped to 6..160. For example,
        /// r = 20 over PI at 3.4 px per unit gives ≈ 213.6 px, which becomes 43 segments.
        /// </summary>
        private int ArcSeg(float r, float span)
        {
            float dev = Mathf.Abs(span) * r * PxPerUnit * ScaleK;
            return Mathf.Clamp(Mathf.CeilToInt(dev / 5f), 6, 160);
        }

        public void StrokeArc(float x, float y, float r, float a0, float a1, Color c, float lw)
        {
            if (r <= 0) return;
            float span = a1 - a0;
            // A span of a full turn or more is drawn as an SDF ring instead.
            if (Mathf.Abs(span) >= Mathf.PI * 2f - 1e-4f) { StrokeCircle(x, y, r, c, lw); return; }
            int n = ArcSeg(r, span);
            _poly.Clear();
            // n + 1 samples include both endpoints. A negative span runs the arc in decreasing
            // angle.
            for (int i = 0; i <= n; i++)
            {
                float a = a0 + span * i / n;
                _poly.Add(new Vector2(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r));
            }
            Polyline(_poly, c, lw, false);
        }
        public void FillWedge(float x, float y, float r, float a0, float a1, Color c)
        { FillWedge(x, y, r, a0, a1, c, c); }
        /// <summary>
        /// Triangle fan from a centre vertex in the centre colour to rim vertices in the rim
        /// colour, so colour blends across each triangle.
        /// </summary>
        public void FillWedge(float x, float y, float r, float a0, float a1, Color centre, Color rim)
        {
            if (r <= 0) return;
            float span = a1 - a0;
            int n = ArcSeg(r, span);
            var it = new Vector4(0, Inten, 0, 0);
            int centreIdx = V(T(x, y), Col(centre), Vector4.zero, it);
            var rc = Col(rim);
            int first = -1;
            for (int i = 0; i <= n; i++)
            {
                float a = a0 + span * i / n;
                int ri = V(T(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r), rc, Vector4.zero, it);
                // Each rim vertex after the first closes a triangle with the centre and the
                // previous rim vertex.
                if (first >= 0) { Tris.Add(centreIdx); Tris.Add(first); Tris.Add(ri); }
                first = ri;
            }
        }
        public void StrokeEllipse(float x, float y, float rx, float ry, float rot, Color c, float lw)
        {
            // Sample count comes from the larger radius over a full turn. Points use the
            // parametric angle, rotated by rot about the centre.
            int n = ArcSeg(Mathf.Max(rx, ry), Mathf.PI * 2f);
            float cr = Mathf.Cos(rot), sr = Mathf.Sin(rot);
            _poly.Clear();
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                float ex = Mathf.Cos(a) * rx, ey = Mathf.Sin(a) * ry;
                _poly.Add(new Vector2(x + ex * cr - ey * sr, y + ex * sr + ey * cr));
            }
            Polyline(_poly, c, lw, true);
        }
        public void FillEllipse(float x, float y, float rx, float ry, float rot, Color c)
        {
            int n = ArcSeg(Mathf.Max(rx, ry), Mathf.PI * 2f);
            float cr = Mathf.Cos(rot), sr = Mathf.Sin(rot);
            _poly.Clear();
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                float ex = Mathf.Cos(a) * rx, ey = Mathf.Sin(a) * ry;
                _poly.Add(new Vector2(x + ex * cr - ey * sr, y + ex * sr + ey * cr));
            }
            FillPoly(_poly, c);
        }
        /// <summary>
        /// Dashes are measured as distances along the circumference, starting at angle 0. The
        /// offset is wrapped into [0, p) and shifts the pattern backwards: dash 4, gap 2, offset 1
        /// give start -1, so the first dash covers 0..3.
        /// </summary>
        public void DashedCircle(float x, float y, float r, Color c, float lw, float dash, float gap, float offset = 0f)
        {
            if (r <= 0 || dash <= 0) return;
            float C = Mathf.PI * 2f * r, p = dash + gap;
            float start = -(((offset % p) + p) % p);
            for (float s = start; s < C; s += p)
            {
                // Dashes are clipped to [0, C], so the last may be shorter. Arc lengths become
                // angles by dividing by r.
                float a0 = Mathf.Max(0f, s), a1 = Mathf.Min(C, s + dash);
                if (a1 > a0) StrokeArc(x, y, r, a0 / r, a1 / r, c, lw);
            }
        }
        /// <summary>
        /// Same dash pattern as DashedCircle, measured along the line. Each dash is its own Line
        /// call with separate quads.
        /// </summary>
        public void DashedLine(float x0, float y0, float x1, float y1, Color c, float lw, float dash, float gap, float offset = 0f)
        {
            float dx = x1 - x0, dy = y1 - y0, L = Mathf.Sqrt(dx * dx + dy * dy);
            if (L < 1e-4f || dash <= 0) return;
            float ux = dx / L, uy = dy / L, p = dash + gap;
            float start = -(((offset % p) + p) % p);
            for (float s = start; s < L; s += p)
            {
                float a0 = Mathf.Max(0f, s), a1 = Mathf.Min(L, s + dash);
                if (a1 > a0) Line(x0 + ux * a0, y0 + uy * a0, x0 + ux * a1, y0 + uy * a1, c, lw);
            }
        }
        /// <summary>
        /// Samples the quadratic Bézier at n + 1 evenly spaced parameter values. The count is fixed
        /// and does not depend on the drawn size.
        /// </summary>
        public void QuadCurve(float x0, float y0, float cx, float cy, float x1, float y1, Color c, float lw, int n = 14)
        {
            _poly.Clear();
            for (int i = 0; i <= n; i++)
            {
                float u = i / (float)n, v = 1f - u;
                _poly.Add(new Vector2(v * v * x0 + 2f * v * u * cx + u * u * x1, v * v * y0 + 2f * v * u * cy + u * u * y1));
            }
            Polyline(_poly, c, lw, false);
        }
        public void BezierCurve(float x0, float y0, float c1x, float c1y, float c2x, float c2y, float x1, float y1, Color c, float lw, int n = 18)
        {
            _poly.Clear();
            for (int i = 0; i <= n; i++)
            {
                float u = i / (float)n, v = 1f - u;
                // Cubic Bernstein weights, which sum to 1 for every u.
                float A = v * v * v, B = 3f * v * v * u, C = 3f * v * u * u, D = u * u * u;
                _poly.Add(new Vector2(A * x0 + B * c1x + C * c2x + D * x1, A * y0 + B * c1y + C * c2y + D * y1));
            }
            Polyline(_poly, c, lw, false);
        }

        // Ear-clipping triangulation; falls back to a fan over the remaining vertices if clipping stalls.
        private readonly List<int> _idx = new List<int>(256);
        public void FillPoly(IList<Vector2> pts, Color c)
        {
            if (pts == null || pts.Count < 3 || c.a * Alpha <= 0.002f) return;
            var col = Col(c); var it = new Vector4(0, Inten, 0, 0);

            int baseIdx = Verts.Count, n = pts.Count;
            // All input points are emitted first in input order, and the triangles then index them
            // from baseIdx.
            for (int i = 0; i < n; i++) V(T(pts[i].x, pts[i].y), col, Vector4.zero, it);

            float area = 0f;
            // Shoelace sum: twice the signed area, whose sign gives the winding, so the ear test
            // works for either direction.
            for (int i = 0; i < n; i++) { var pi = pts[i]; var pj = pts[(i + 1) % n]; area += pi.x * pj.y - pj.x * pi.y; }
            if (n == 3) { Tris.Add(baseIdx); Tris.Add(baseIdx + 1); Tris.Add(baseIdx + 2); return; }

            _idx.Clear();
            for (int i = 0; i < n; i++) _idx.Add(i);
            int guard = 0;
            // Each successful pass clips one ear, and the guard caps the loop at 4n passes.
            while (_idx.Count > 3 && guard++ < 4 * n)
            {
                bool clipped = false;
                for (int el = 0; el < _idx.Count; el++)
                {
                    int i0 = _idx[(el - 1 + _idx.Count) % _idx.Count], i1 = _idx[el], i2 = _idx[(el + 1) % _idx.Count];
                    var a = pts[i0]; var b = pts[i1]; var cP = pts[i2];
                    float cross = (b.x - a.x) * (cP.y - a.y) - (b.y - a.y) * (cP.x - a.x);
                    // A convex corner has a cross product with the same sign as the area.
                    // Collinear corners give zero and are rejected.
                    if (cross * area <= 0f) continue;
                    bool contains = false;
                    // The ear is rejected if any other remaining vertex lies inside it or on its
                    // boundary.
                    for (int k = 0; k < _idx.Count; k++)
                    {
                        int qi = _idx[k]; if (qi == i0 || qi == i1 || qi == i2) continue;
                        if (InTri(pts[qi], a, b, cP)) { contains = true; break; }
                    }
                    if (contains) continue;
                    Tris.Add(baseIdx + i0); Tris.Add(baseIdx + i1); Tris.Add(baseIdx + i2);
                    // Removes the ear tip and rescans from the start.
                    _idx.RemoveAt(el);
                    clipped = true;
                    break;
                }
                // If no ear is found, the leftover vertices fall through to the fan below.
                if (!clipped) break;
            }
            if (_idx.Count == 3) { Tris.Add(baseIdx + _idx[0]); Tris.Add(baseIdx + _idx[1]); Tris.Add(baseIdx + _idx[2]); }
            else if (_idx.Count > 3)
            {
                for (int i = 1; i < _idx.Count - 1; i++) { Tris.Add(baseIdx + _idx[0]); Tris.Add(baseIdx + _idx[i]); Tris.Add(baseIdx + _idx[i + 1]); }
            }
        }
        private static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // The point is inside or on the triangle when the three edge cross products do not
            // have mixed signs, whatever the triangle's winding.
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0, hasPos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNeg && hasPos);
        }
        public void FillTri(float x0, float y0, float x1, float y1, float x2, float y2, Color c)
        { _poly.Clear(); _poly.Add(new Vector2(x0, y0)); _poly.Add(new Vector2(x1, y1)); _poly.Add(new Vector2(x2, y2)); FillPoly(_poly, c); }
        /// <summary>
        /// Regular n-gon with its first vertex at angle a0. FillPoly rejects n &lt; 3.
        /// </summary>
        public void FillNgon(float x, float y, float r, int n, float a0, Color c)
        {
            _poly.Clear();
            for (int i = 0; i < n; i++) { float a = a0 + i / (float)n * Mathf.PI * 2f; _poly.Add(new Vector2(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r)); }
            FillPoly(_poly, c);
        }
        public void StrokeNgon(float x, float y, float r, int n, float a0, Color c, float lw)
        {
            _poly.Clear();
            for (int i = 0; i < n; i++) { float a = a0 + i / (float)n * Mathf.PI * 2f; _poly.Add(new Vector2(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r)); }
            Polyline(_poly, c, lw, true);
        }

        /// <summary>
        /// Text is not tessellated. Only the transformed anchor is stored, with size scaled by
        /// ScaleK, the raw colour, a separate clamped alpha, and the current Glow. Rotation of the
        /// transform is not carried, and the alpha threshold here is 0.01.
        /// </summary>
        public void Text(float x, float y, string s, float size, Color c, Align align = Align.Left, bool bold = false)
        {
            if (string.IsNullOrEmpty(s) || c.a * Alpha <= 0.01f) return;
            var p = T(x, y);
            Texts.Add(new StageText { x = p.x, y = p.y, size = size * ScaleK, s = s, c = c, alpha = Mathf.Clamp01(c.a * Alpha), align = align, bold = bold, glow = Glow });
        }
    }
}
