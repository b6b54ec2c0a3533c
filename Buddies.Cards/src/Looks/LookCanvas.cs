using System;
using Buddies.Cards.Art;

namespace Buddies.Cards.Looks
{
    /// <summary>
    /// The looks' own CPU canvas: a premultiplied RGBA float buffer painted the way a style
    /// sheet paints a box (backgrounds, borders, rings, outlines, outer and inset shadows, a drop
    /// shadow round whatever is drawn, vector border art), in layout units mapped to pixels by k.
    /// No Unity types, so a bake can run on a worker thread; each thread keeps its own canvas.
    ///
    /// State that shapes every later paint until it is reset: the clip (a rounded box, less a cut
    /// box, within an elliptical ring), the opacity <see cref="Op"/>, a saturation filter and a
    /// rotation.
    /// </summary>
    public sealed class LookCanvas
    {
        float[] _px = new float[0];          // premultiplied r, g, b, a per pixel, rows top down
        float[] _layer;                       // the capture under ShadowBegin
        float[] _saved;
        int _w, _h;
        float _k = 1f, _ox, _oy;

        /// <summary>Opacity of everything painted from here on.</summary>
        public float Op = 1f;

        bool _clip, _cut, _ell;
        RR _clipR, _cutR;
        float _eCx, _eCy, _eRx, _eRy, _eIx, _eIy;
        float _sat = 1f;
        bool _rot;
        float _rc = 1f, _rs, _rcx, _rcy;

        /// <summary>Start a fresh W x H pixel canvas showing the layout area from (x, y) at k pixels a unit.</summary>
        public void Reset(int W, int H, float k, float x, float y)
        {
            _w = Math.Max(1, W); _h = Math.Max(1, H);
            _k = k > 0f ? k : 1f; _ox = x; _oy = y;
            int n = _w * _h * 4;
            if (_px.Length != n) _px = new float[n]; else Array.Clear(_px, 0, n);
            _layer = null; _saved = null;
            NoClip(); NoFilter(); ResetXf(); Op = 1f;
        }

        /// <summary>How many pixels carry any paint.</summary>
        public int Painted()
        {
            int n = 0;
            for (int i = 3; i < _px.Length; i += 4) if (_px[i] > 0.5f / 255f) n++;
            return n;
        }

        /// <summary>The pixels as RGBA bytes, bottom row first (as a texture takes them), premultiplied or straight.</summary>
        public byte[] Bytes(bool premul)
        {
            var b = new byte[_w * _h * 4];
            for (int y = 0; y < _h; y++)
            {
                int src = y * _w * 4, dst = (_h - 1 - y) * _w * 4;
                for (int i = 0; i < _w * 4; i += 4)
                {
                    float a = _px[src + i + 3];
                    float d = premul || a <= 0f ? 1f : 1f / a;
                    b[dst + i] = B(_px[src + i] * d);
                    b[dst + i + 1] = B(_px[src + i + 1] * d);
                    b[dst + i + 2] = B(_px[src + i + 2] * d);
                    b[dst + i + 3] = B(a);
                }
            }
            return b;
        }

        static byte B(float v) { v = v * 255f + 0.5f; return (byte)(v < 0f ? 0f : v > 255f ? 255f : v); }

        // ---------------------------------------------------------------- state

        public void Clip(RR r) { _clip = true; _clipR = r; }
        /// <summary>Take a box out of the clip: paint lands only outside it.</summary>
        public void Cut(RR r) { _cut = true; _cutR = r; }
        /// <summary>Keep paint to the ring between two ellipses round one centre.</summary>
        public void EllipseMask(float cx, float cy, float rx, float ry, float ix, float iy)
        { _ell = true; _eCx = cx; _eCy = cy; _eRx = rx; _eRy = ry; _eIx = ix; _eIy = iy; }
        public void NoClip() { _clip = _cut = _ell = false; }
        /// <summary>Saturate what is painted from here on (1 leaves colours as they are).</summary>
        public void Filter(float saturate) { _sat = saturate; }
        public void NoFilter() { _sat = 1f; }
        /// <summary>Turn what is painted from here on by deg degrees (clockwise) about (cx, cy).</summary>
        public void Rotate(float deg, float cx, float cy)
        {
            double a = deg * Math.PI / 180.0;
            _rot = true; _rc = (float)Math.Cos(a); _rs = (float)Math.Sin(a); _rcx = cx; _rcy = cy;
        }
        public void ResetXf() { _rot = false; _rc = 1f; _rs = 0f; }

        // ---------------------------------------------------------------- paint

        public void Fill(RR r, LC c)
        {
            Shape(r.Grow(1f), c, (x, y) => Cov(r, x, y));
        }

        /// <summary>The region inside outer and outside inner.</summary>
        public void Ring(RR outer, RR inner, LC c)
        {
            Shape(outer.Grow(1f), c, (x, y) => Cov(outer, x, y) * (1f - Cov(inner, x, y)));
        }

        /// <summary>A border of width w laid inside the box.</summary>
        public void Border(RR b, float w, LC c) { Ring(b, b.Grow(-w), c); }

        /// <summary>An outline of width w standing off the box by off.</summary>
        public void Outline(RR b, float w, float off, LC c) { Ring(b.Grow(off + w), b.Grow(off), c); }

        /// <summary>Punch the box out of what is painted.</summary>
        public void Hole(RR r)
        {
            Bounds(r.Grow(1f), out int x0, out int y0, out int x1, out int y1);
            for (int py = y0; py < y1; py++)
                for (int px = x0; px < x1; px++)
                {
                    float ux = _ox + (px + 0.5f) / _k, uy = _oy + (py + 0.5f) / _k;
                    float keep = 1f - Cov(r, ux, uy);
                    if (keep >= 1f) continue;
                    int o = (py * _w + px) * 4;
                    _px[o] *= keep; _px[o + 1] *= keep; _px[o + 2] *= keep; _px[o + 3] *= keep;
                }
        }

        /// <summary>Fade the paint out toward the canvas edges over d units.</summary>
        public void EdgeFade(float d)
        {
            if (!(d > 0f)) return;
            float dp = d * _k;
            for (int py = 0; py < _h; py++)
                for (int px = 0; px < _w; px++)
                {
                    float e = Math.Min(Math.Min(px + 0.5f, _w - px - 0.5f), Math.Min(py + 0.5f, _h - py - 0.5f));
                    if (e >= dp) continue;
                    float f = e / dp; f = f * f * (3f - 2f * f);
                    int o = (py * _w + px) * 4;
                    _px[o] *= f; _px[o + 1] *= f; _px[o + 2] *= f; _px[o + 3] *= f;
                }
        }

        /// <summary>
        /// A background: the gradient laid out in the box (x, y, w, h), repeated across or down
        /// when asked, painted over the area (ax0, ay0)-(ax1, ay1). ss samples each pixel four times
        /// (for hard stripes).
        /// </summary>
        public void Bg(LookGrad g, float x, float y, float w, float h, bool repX, bool repY,
                       float ax0, float ay0, float ax1, float ay1, bool ss = false)
        {
            if (g == null || !(w > 0f) || !(h > 0f) || !(ax1 > ax0) || !(ay1 > ay0)) return;
            g.Prepare(w, h);
            int x0 = Px(ax0), x1 = Px(ax1) + 1, y0 = Py(ay0), y1 = Py(ay1) + 1;
            if (_rot) { x0 = 0; y0 = 0; x1 = _w; y1 = _h; }
            Clamp(ref x0, ref y0, ref x1, ref y1);
            int n = ss ? 2 : 1;
            float inv = 1f / (n * n);
            for (int py = y0; py < y1; py++)
                for (int px = x0; px < x1; px++)
                {
                    float sr = 0f, sg = 0f, sb = 0f, sa = 0f, cov = 0f;
                    for (int j = 0; j < n; j++)
                        for (int i = 0; i < n; i++)
                        {
                            float ux = _ox + (px + (i + 0.5f) / n) / _k, uy = _oy + (py + (j + 0.5f) / n) / _k;
                            Local(ref ux, ref uy);
                            if (ux < ax0 || ux >= ax1 || uy < ay0 || uy >= ay1) continue;
                            float lx = ux - x, ly = uy - y;
                            if (repX) lx = Mod(lx, w); else if (lx < 0f || lx > w) continue;
                            if (repY) ly = Mod(ly, h); else if (ly < 0f || ly > h) continue;
                            g.At(lx, ly, out float r, out float gg, out float b, out float a);
                            sr += r; sg += gg; sb += b; sa += a; cov += 1f;
                        }
                    if (cov <= 0f) continue;
                    float ux0 = _ox + (px + 0.5f) / _k, uy0 = _oy + (py + 0.5f) / _k;
                    float m = Mask(ux0, uy0);
                    if (m <= 0f) continue;
                    Put(px, py, sr * inv, sg * inv, sb * inv, sa * inv, m);
                }
        }

        /// <summary>An outer box shadow: the box spread, shifted and blurred, shown outside the box only.</summary>
        public void ShadowOut(RR b, float dx, float dy, float blur, float spread, LC c)
        {
            RR s = b.Spread(spread).Shift(dx, dy);
            float sig = blur * 0.5f;
            Shape(s.Grow(sig * 3f + 1f), c, (x, y) => Soft(s, x, y, sig) * (1f - Cov(b, x, y)));
        }

        /// <summary>An inset box shadow: inside the box, outside the box shrunk by spread, shifted and blurred.</summary>
        public void ShadowIn(RR b, float dx, float dy, float blur, float spread, LC c)
        {
            RR s = b.Grow(-spread).Shift(dx, dy);
            float sig = blur * 0.5f;
            Shape(b.Grow(1f), c, (x, y) => Cov(b, x, y) * (1f - Soft(s, x, y, sig)));
        }

        /// <summary>Paint from here on goes to a capture; ShadowEnd turns its shape into a blurred shadow.</summary>
        public void ShadowBegin()
        {
            if (_layer != null) return;
            _saved = _px;
            _layer = new float[_px.Length];
            _px = _layer;
        }

        /// <summary>The capture's shape, blurred and tinted, laid on the canvas; the capture itself is dropped.</summary>
        public void ShadowEnd(float blur, LC c)
        {
            if (_layer == null) return;
            float[] cap = _layer;
            _px = _saved; _layer = null; _saved = null;
            var a = new float[_w * _h];
            for (int i = 0; i < a.Length; i++) a[i] = cap[i * 4 + 3];
            BlurAlpha(a, blur * 0.5f * _k);
            float op = Op;
            for (int py = 0; py < _h; py++)
                for (int px = 0; px < _w; px++)
                {
                    float m = a[py * _w + px];
                    if (m <= 0f) continue;
                    Put(px, py, c.R * c.A, c.G * c.A, c.B * c.A, c.A, m);
                }
            Op = op;
        }

        /// <summary>
        /// Vector border art as a border image: the art's corners (slice units in from each edge)
        /// fill the w-wide corners of the box, its edges run along the sides (stretched, or in whole
        /// repeats when round), and its middle is left out.
        /// </summary>
        public void SvgBorder(SvgMini.Parsed p, float x, float y, float bw, float bh, float slice, float w, bool round)
        {
            if (p == null || !(w > 0f) || !(slice > 0f)) return;
            float vw = (float)(p.HasVb ? p.VbW : (p.DocW > 0 ? p.DocW : 100));
            float vh = (float)(p.HasVb ? p.VbH : (p.DocH > 0 ? p.DocH : 100));
            float sx = w / slice, sy = w / slice;                 // corner scale
            float midW = bw - 2f * w, midH = bh - 2f * w;
            float artMidW = (vw - 2f * slice) * sx, artMidH = (vh - 2f * slice) * sy;
            // corners
            Piece(p, x, y, vw * sx, vh * sy, x, y, w, w);
            Piece(p, x + bw - vw * sx, y, vw * sx, vh * sy, x + bw - w, y, w, w);
            Piece(p, x, y + bh - vh * sy, vw * sx, vh * sy, x, y + bh - w, w, w);
            Piece(p, x + bw - vw * sx, y + bh - vh * sy, vw * sx, vh * sy, x + bw - w, y + bh - w, w, w);
            // top and bottom edges
            if (midW > 0f && artMidW > 0f)
            {
                int n = round ? Math.Max(1, (int)Math.Round(midW / artMidW)) : 1;
                float tw = midW / n, ex = tw / (vw - 2f * slice);
                for (int i = 0; i < n; i++)
                {
                    float ox = x + w + i * tw - slice * ex;
                    Piece(p, ox, y, vw * ex, vh * sy, x + w + i * tw, y, tw, w);
                    Piece(p, ox, y + bh - vh * sy, vw * ex, vh * sy, x + w + i * tw, y + bh - w, tw, w);
                }
            }
            // left and right edges
            if (midH > 0f && artMidH > 0f)
            {
                int n = round ? Math.Max(1, (int)Math.Round(midH / artMidH)) : 1;
                float th = midH / n, ey = th / (vh - 2f * slice);
                for (int i = 0; i < n; i++)
                {
                    float oy = y + w + i * th - slice * ey;
                    Piece(p, x, oy, vw * sx, vh * ey, x, y + w + i * th, w, th);
                    Piece(p, x + bw - vw * sx, oy, vw * sx, vh * ey, x + bw - w, y + w + i * th, w, th);
                }
            }
        }

        // ---------------------------------------------------------------- inner workings

        /// <summary>The art drawn into (dx, dy, dw, dh), kept to the window (cx, cy, cw, ch).</summary>
        void Piece(SvgMini.Parsed p, float dx, float dy, float dw, float dh, float cx, float cy, float cw, float ch)
        {
            var sink = new TriSink(this, cx, cy, cx + cw, cy + ch);
            SvgMini.Draw(p, sink, dx, dy, dw, dh, _k);
        }

        sealed class TriSink : ITriSink
        {
            readonly LookCanvas _c;
            readonly float _x0, _y0, _x1, _y1;
            public TriSink(LookCanvas c, float x0, float y0, float x1, float y1) { _c = c; _x0 = x0; _y0 = y0; _x1 = x1; _y1 = y1; }
            public void Tri(float x0, float y0, float r0, float g0, float b0, float a0,
                            float x1, float y1, float r1, float g1, float b1, float a1,
                            float x2, float y2, float r2, float g2, float b2, float a2)
            {
                _c.Triangle(x0, y0, r0, g0, b0, a0, x1, y1, r1, g1, b1, a1, x2, y2, r2, g2, b2, a2, _x0, _y0, _x1, _y1);
            }
        }

        /// <summary>One vertex-coloured triangle (straight colours), sampled at pixel centres, within a window.</summary>
        void Triangle(float x0, float y0, float r0, float g0, float b0, float a0,
                      float x1, float y1, float r1, float g1, float b1, float a1,
                      float x2, float y2, float r2, float g2, float b2, float a2,
                      float wx0, float wy0, float wx1, float wy1)
        {
            float area = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
            if (Math.Abs(area) < 1e-9f) return;
            float minX = Math.Max(Math.Min(x0, Math.Min(x1, x2)), wx0), maxX = Math.Min(Math.Max(x0, Math.Max(x1, x2)), wx1);
            float minY = Math.Max(Math.Min(y0, Math.Min(y1, y2)), wy0), maxY = Math.Min(Math.Max(y0, Math.Max(y1, y2)), wy1);
            if (maxX <= minX || maxY <= minY) return;
            int px0 = Px(minX), px1 = Px(maxX) + 1, py0 = Py(minY), py1 = Py(maxY) + 1;
            if (_rot) { px0 = 0; py0 = 0; px1 = _w; py1 = _h; }
            Clamp(ref px0, ref py0, ref px1, ref py1);
            float inv = 1f / area;
            for (int py = py0; py < py1; py++)
                for (int px = px0; px < px1; px++)
                {
                    float ux = _ox + (px + 0.5f) / _k, uy = _oy + (py + 0.5f) / _k;
                    float lx = ux, ly = uy;
                    Local(ref lx, ref ly);
                    if (lx < wx0 || lx >= wx1 || ly < wy0 || ly >= wy1) continue;
                    float w0 = ((x1 - lx) * (y2 - ly) - (x2 - lx) * (y1 - ly)) * inv;
                    float w1 = ((x2 - lx) * (y0 - ly) - (x0 - lx) * (y2 - ly)) * inv;
                    float w2 = 1f - w0 - w1;
                    if (w0 < 0f || w1 < 0f || w2 < 0f) continue;
                    float m = Mask(ux, uy);
                    if (m <= 0f) continue;
                    float a = w0 * a0 + w1 * a1 + w2 * a2;
                    Put(px, py, (w0 * r0 + w1 * r1 + w2 * r2) * a, (w0 * g0 + w1 * g1 + w2 * g2) * a, (w0 * b0 + w1 * b1 + w2 * b2) * a, a, m);
                }
        }

        /// <summary>Paint one colour through a coverage function over the box's pixels.</summary>
        void Shape(RR box, LC c, Func<float, float, float> cov)
        {
            if (c.A <= 0f) return;
            Bounds(box, out int x0, out int y0, out int x1, out int y1);
            float pr = c.R * c.A, pg = c.G * c.A, pb = c.B * c.A;
            for (int py = y0; py < y1; py++)
                for (int px = x0; px < x1; px++)
                {
                    float ux = _ox + (px + 0.5f) / _k, uy = _oy + (py + 0.5f) / _k;
                    float m = Mask(ux, uy);
                    if (m <= 0f) continue;
                    float lx = ux, ly = uy;
                    Local(ref lx, ref ly);
                    float v = cov(lx, ly);
                    if (v <= 0f) continue;
                    Put(px, py, pr, pg, pb, c.A, m * v);
                }
        }

        /// <summary>Source-over one premultiplied colour at a pixel, through coverage m, the filter and the opacity.</summary>
        void Put(int px, int py, float r, float g, float b, float a, float m)
        {
            float k = m * Op;
            if (k <= 0f || a <= 0f) return;
            if (_sat != 1f)
            {
                float l = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                r = Sat(l + (r - l) * _sat, a); g = Sat(l + (g - l) * _sat, a); b = Sat(l + (b - l) * _sat, a);
            }
            int o = (py * _w + px) * 4;
            float sa = a * k, keep = 1f - sa;
            _px[o] = r * k + _px[o] * keep;
            _px[o + 1] = g * k + _px[o + 1] * keep;
            _px[o + 2] = b * k + _px[o + 2] * keep;
            _px[o + 3] = sa + _px[o + 3] * keep;
        }

        static float Sat(float v, float a) { return v < 0f ? 0f : v > a ? a : v; }

        /// <summary>The clip at a canvas point (layout units, untransformed).</summary>
        float Mask(float x, float y)
        {
            float m = 1f;
            if (_clip) { m *= Cov(_clipR, x, y); if (m <= 0f) return 0f; }
            if (_cut) { m *= 1f - Cov(_cutR, x, y); if (m <= 0f) return 0f; }
            if (_ell)
            {
                m *= EllCov(x, y, _eRx, _eRy) * (1f - EllCov(x, y, _eIx, _eIy));
            }
            return m;
        }

        float EllCov(float x, float y, float rx, float ry)
        {
            if (!(rx > 0f) || !(ry > 0f)) return 0f;
            float nx = (x - _eCx) / rx, ny = (y - _eCy) / ry;
            float d = ((float)Math.Sqrt(nx * nx + ny * ny) - 1f) * Math.Min(rx, ry);
            return Edge(d);
        }

        /// <summary>Antialiased coverage of a rounded box at a point: one pixel of soft edge.</summary>
        float Cov(RR r, float x, float y) { return Edge(Sd(r, x, y)); }

        float Edge(float d)
        {
            float v = 0.5f - d * _k;
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        /// <summary>Coverage of a rounded box blurred by a Gaussian of sigma units.</summary>
        float Soft(RR r, float x, float y, float sig)
        {
            float d = Sd(r, x, y);
            if (sig * _k < 0.5f) return Edge(d);
            // The normal tail past a straight edge, by the logistic form of the normal CDF.
            return 1f / (1f + (float)Math.Exp(1.702f * d / sig));
        }

        /// <summary>Signed distance to a rounded box: negative inside.</summary>
        static float Sd(RR r, float x, float y)
        {
            float qx = Math.Abs(x - r.Cx) - (r.Hx - r.R), qy = Math.Abs(y - r.Cy) - (r.Hy - r.R);
            float ox = Math.Max(qx, 0f), oy = Math.Max(qy, 0f);
            return (float)Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0f) - r.R;
        }

        /// <summary>Undo the rotation: the point in the unrotated space shapes are laid out in.</summary>
        void Local(ref float x, ref float y)
        {
            if (!_rot) return;
            float dx = x - _rcx, dy = y - _rcy;
            x = _rcx + dx * _rc + dy * _rs;
            y = _rcy - dx * _rs + dy * _rc;
        }

        /// <summary>A separable Gaussian (three box passes) over the alpha plane, sigma in pixels.</summary>
        void BlurAlpha(float[] a, float sig)
        {
            if (sig < 0.5f) return;
            // Three box passes of this width approximate the Gaussian.
            int r = Math.Max(1, (int)Math.Round(Math.Sqrt(12.0 * sig * sig / 3.0 + 1.0) / 2.0));
            var t = new float[a.Length];
            for (int pass = 0; pass < 3; pass++)
            {
                BoxH(a, t, r);
                BoxV(t, a, r);
            }
        }

        void BoxH(float[] src, float[] dst, int r)
        {
            float inv = 1f / (2 * r + 1);
            for (int y = 0; y < _h; y++)
            {
                int row = y * _w;
                float acc = 0f;
                for (int x = -r; x <= r; x++) acc += At(src, row, x, _w);
                for (int x = 0; x < _w; x++)
                {
                    dst[row + x] = acc * inv;
                    acc += At(src, row, x + r + 1, _w) - At(src, row, x - r, _w);
                }
            }
        }

        void BoxV(float[] src, float[] dst, int r)
        {
            float inv = 1f / (2 * r + 1);
            for (int x = 0; x < _w; x++)
            {
                float acc = 0f;
                for (int y = -r; y <= r; y++) acc += y >= 0 && y < _h ? src[y * _w + x] : 0f;
                for (int y = 0; y < _h; y++)
                {
                    dst[y * _w + x] = acc * inv;
                    int a = y + r + 1, b = y - r;
                    acc += (a < _h ? src[a * _w + x] : 0f) - (b >= 0 ? src[b * _w + x] : 0f);
                }
            }
        }

        static float At(float[] s, int row, int x, int w) { return x >= 0 && x < w ? s[row + x] : 0f; }

        static float Mod(float v, float m) { v %= m; return v < 0f ? v + m : v; }

        int Px(float ux) { return (int)Math.Floor((ux - _ox) * _k); }
        int Py(float uy) { return (int)Math.Floor((uy - _oy) * _k); }

        void Bounds(RR r, out int x0, out int y0, out int x1, out int y1)
        {
            if (_rot) { x0 = 0; y0 = 0; x1 = _w; y1 = _h; return; }
            x0 = Px(r.X); y0 = Py(r.Y); x1 = Px(r.XMax) + 1; y1 = Py(r.YMax) + 1;
            Clamp(ref x0, ref y0, ref x1, ref y1);
        }

        void Clamp(ref int x0, ref int y0, ref int x1, ref int y1)
        {
            if (x0 < 0) x0 = 0; if (y0 < 0) y0 = 0;
            if (x1 > _w) x1 = _w; if (y1 > _h) y1 = _h;
        }
    }
}
