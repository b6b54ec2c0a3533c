using System;
using System.Collections.Generic;
using System.Globalization;

namespace Buddies.Habitat.Stage
{
    /// <summary>
    /// The engine-neutral 2-D canvas the vale paints its textures on: a straight-alpha RGBA
    /// raster (top row first) with gradient rectangles, radial discs, stroked polylines and
    /// lettering in ValeFont, composited source-over or lighter (additive). ValePaint turns it
    /// into a Unity texture at the edge.
    /// </summary>
    public sealed class ValeCanvas
    {
        public enum Op { SourceOver, Lighter }

        /// <summary>A gradient stop: its position 0..1 and its colour, channels 0..1.</summary>
        public struct Stop
        {
            public double Pos, R, G, B, A;
            public Stop(double pos, double r, double g, double b, double a) { Pos = pos; R = r; G = g; B = b; A = a; }
        }

        public readonly int W, H;
        readonly float[] _px;   // r, g, b, a per pixel, straight alpha

        public ValeCanvas(int w, int h)
        {
            W = Math.Max(1, w); H = Math.Max(1, h);
            _px = new float[W * H * 4];
        }

        // ─── colours ────────────────────────────────────────────────────

        /// <summary>A '#rgb' / '#rrggbb' colour at a stop, opaque.</summary>
        public static Stop Hex(double pos, string hex)
        {
            int v = 0xffffff;
            if (!string.IsNullOrEmpty(hex))
            {
                string s = hex[0] == '#' ? hex.Substring(1) : hex;
                if (s.Length == 3) s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
                if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) v = 0xffffff;
            }
            return new Stop(pos, ((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0, 1);
        }

        /// <summary>Channels 0..255 and alpha 0..1, as CSS rgba().</summary>
        public static Stop Rgba(double pos, double r, double g, double b, double a)
        {
            return new Stop(pos, Clamp01(r / 255.0), Clamp01(g / 255.0), Clamp01(b / 255.0), Clamp01(a));
        }

        /// <summary>Hue in degrees, saturation and lightness in percent, alpha 0..1, as CSS hsla().</summary>
        public static Stop Hsla(double pos, double h, double s, double l, double a)
        {
            double hu = h / 360.0; hu -= Math.Floor(hu);
            double sa = Clamp01(s / 100.0), li = Clamp01(l / 100.0);
            double r, g, b;
            if (sa == 0) r = g = b = li;
            else
            {
                double q = li < 0.5 ? li * (1 + sa) : li + sa - li * sa, p = 2 * li - q;
                r = Hue(p, q, hu + 1.0 / 3); g = Hue(p, q, hu); b = Hue(p, q, hu - 1.0 / 3);
            }
            return new Stop(pos, r, g, b, Clamp01(a));
        }

        static double Hue(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        static double Clamp01(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }

        /// <summary>The colour a gradient gives at t (0..1), straight alpha.</summary>
        static Stop At(Stop[] stops, double t)
        {
            if (stops == null || stops.Length == 0) return new Stop(0, 0, 0, 0, 0);
            if (t <= stops[0].Pos) return stops[0];
            for (int i = 1; i < stops.Length; i++)
            {
                if (t <= stops[i].Pos)
                {
                    Stop a = stops[i - 1], b = stops[i];
                    double u = b.Pos > a.Pos ? (t - a.Pos) / (b.Pos - a.Pos) : 1;
                    return new Stop(t, a.R + (b.R - a.R) * u, a.G + (b.G - a.G) * u, a.B + (b.B - a.B) * u, a.A + (b.A - a.A) * u);
                }
            }
            return stops[stops.Length - 1];
        }

        // ─── compositing ────────────────────────────────────────────────

        void Blend(int x, int y, Stop c, double cover, Op op)
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            double a = c.A * cover;
            if (a <= 0) return;
            int i = (y * W + x) * 4;
            double dr = _px[i], dg = _px[i + 1], db = _px[i + 2], da = _px[i + 3];
            if (op == Op.Lighter)
            {
                // additive on premultiplied colour, then back to straight alpha
                double pr = Math.Min(1, dr * da + c.R * a), pg = Math.Min(1, dg * da + c.G * a), pb = Math.Min(1, db * da + c.B * a);
                double na = Math.Min(1, da + a);
                _px[i] = (float)(na > 0 ? Math.Min(1, pr / na) : 0); _px[i + 1] = (float)(na > 0 ? Math.Min(1, pg / na) : 0);
                _px[i + 2] = (float)(na > 0 ? Math.Min(1, pb / na) : 0); _px[i + 3] = (float)na;
            }
            else
            {
                double na = a + da * (1 - a);
                if (na <= 0) return;
                _px[i] = (float)((c.R * a + dr * da * (1 - a)) / na);
                _px[i + 1] = (float)((c.G * a + dg * da * (1 - a)) / na);
                _px[i + 2] = (float)((c.B * a + db * da * (1 - a)) / na);
                _px[i + 3] = (float)na;
            }
        }

        // ─── shapes ─────────────────────────────────────────────────────

        /// <summary>A rectangle filled with a vertical gradient running from y0 (t = 0) to y1 (t = 1).</summary>
        public void FillRectV(double x, double y, double w, double h, double y0, double y1, Stop[] stops, Op op = Op.SourceOver)
        {
            int ax = (int)Math.Max(0, Math.Floor(x)), bx = (int)Math.Min(W, Math.Ceiling(x + w));
            int ay = (int)Math.Max(0, Math.Floor(y)), by = (int)Math.Min(H, Math.Ceiling(y + h));
            double span = y1 - y0;
            for (int py = ay; py < by; py++)
            {
                double t = span != 0 ? Clamp01((py + 0.5 - y0) / span) : 0;
                Stop c = At(stops, t);
                for (int px = ax; px < bx; px++) Blend(px, py, c, 1, op);
            }
        }

        /// <summary>A disc filled with a radial gradient from its centre (t = 0) to its rim (t = 1).</summary>
        public void FillDiscRadial(double cx, double cy, double r, Stop[] stops, Op op = Op.SourceOver)
        {
            if (r <= 0) return;
            int ax = (int)Math.Max(0, Math.Floor(cx - r)), bx = (int)Math.Min(W, Math.Ceiling(cx + r));
            int ay = (int)Math.Max(0, Math.Floor(cy - r)), by = (int)Math.Min(H, Math.Ceiling(cy + r));
            for (int py = ay; py < by; py++)
                for (int px = ax; px < bx; px++)
                {
                    double dx = px + 0.5 - cx, dy = py + 0.5 - cy;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d > r) continue;
                    Blend(px, py, At(stops, d / r), Clamp01(r - d + 0.5), op);
                }
        }

        /// <summary>A polyline of [x, y] points stroked lw wide with round joins, one colour.</summary>
        public void StrokePolyline(List<double[]> pts, double lw, Stop stop, Op op = Op.SourceOver)
        {
            if (pts == null || pts.Count == 0 || lw <= 0) return;
            double hw = lw / 2;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in pts) { minX = Math.Min(minX, p[0]); maxX = Math.Max(maxX, p[0]); minY = Math.Min(minY, p[1]); maxY = Math.Max(maxY, p[1]); }
            int ax = (int)Math.Max(0, Math.Floor(minX - hw)), bx = (int)Math.Min(W, Math.Ceiling(maxX + hw));
            int ay = (int)Math.Max(0, Math.Floor(minY - hw)), by = (int)Math.Min(H, Math.Ceiling(maxY + hw));
            if (bx <= ax || by <= ay) return;
            // each segment writes its own coverage; a pixel takes the most any segment gives, so
            // the joins are not painted twice
            int cw = bx - ax;
            var cov = new float[cw * (by - ay)];
            for (int i = 0; i < pts.Count; i++)
            {
                double[] a = pts[i], b = i + 1 < pts.Count ? pts[i + 1] : pts[i];
                int sx0 = (int)Math.Max(ax, Math.Floor(Math.Min(a[0], b[0]) - hw - 1)), sx1 = (int)Math.Min(bx, Math.Ceiling(Math.Max(a[0], b[0]) + hw + 1));
                int sy0 = (int)Math.Max(ay, Math.Floor(Math.Min(a[1], b[1]) - hw - 1)), sy1 = (int)Math.Min(by, Math.Ceiling(Math.Max(a[1], b[1]) + hw + 1));
                for (int py = sy0; py < sy1; py++)
                    for (int px = sx0; px < sx1; px++)
                    {
                        double d = SegDist(px + 0.5, py + 0.5, a[0], a[1], b[0], b[1]);
                        float c = (float)Clamp01(hw - d + 0.5);
                        int k = (py - ay) * cw + (px - ax);
                        if (c > cov[k]) cov[k] = c;
                    }
            }
            for (int py = ay; py < by; py++)
                for (int px = ax; px < bx; px++)
                {
                    float c = cov[(py - ay) * cw + (px - ax)];
                    if (c > 0) Blend(px, py, stop, c, op);
                }
        }

        static double SegDist(double x, double y, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
            double t = l2 > 0 ? Clamp01(((x - ax) * dx + (y - ay) * dy) / l2) : 0;
            double qx = ax + dx * t - x, qy = ay + dy * t - y;
            return Math.Sqrt(qx * qx + qy * qy);
        }

        // ─── lettering ──────────────────────────────────────────────────

        /// <summary>The width a line takes at a font size (the 5×7 cell plus a column's gap).</summary>
        public static double MeasureText(string text, double size)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return text.Length * 6 * (size / 9.0) - size / 9.0;
        }

        /// <summary>
        /// A line of text centred on x with its baseline at y, size the cap height plus its
        /// descent. Bold letters widen each pixel; a glow stop lays a soft halo of the given
        /// blur under the letters first.
        /// </summary>
        public void FillText(string text, double x, double y, double size, bool bold, Stop fill, Stop? glow = null, double glowBlur = 0)
        {
            if (string.IsNullOrEmpty(text) || size <= 0) return;
            double px = size / 9.0;                       // one font pixel
            double w = MeasureText(text, size);
            double left = x - w / 2, top = y - 7 * px;
            if (glow.HasValue && glowBlur > 0)
            {
                var g = glow.Value;
                var halo = new[] { new Stop(0, g.R, g.G, g.B, g.A * 0.5), new Stop(1, g.R, g.G, g.B, 0) };
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == ' ') continue;
                    FillDiscRadial(left + (i * 6 + 2.5) * px, top + 3.5 * px, Math.Max(4 * px, glowBlur), halo, Op.Lighter);
                }
            }
            double grow = bold ? px * 0.35 : 0;
            for (int i = 0; i < text.Length; i++)
            {
                byte[] rows = ValeFont.Glyph(text[i]);
                double gx = left + i * 6 * px;
                for (int r = 0; r < rows.Length && r < 7; r++)
                    for (int c = 0; c < 5; c++)
                    {
                        if ((rows[r] & (1 << (4 - c))) == 0) continue;
                        double x0 = gx + c * px - grow, y0 = top + r * px - grow;
                        double x1 = gx + (c + 1) * px + grow, y1 = top + (r + 1) * px + grow;
                        for (int yy = (int)Math.Floor(y0); yy < (int)Math.Ceiling(y1); yy++)
                            for (int xx = (int)Math.Floor(x0); xx < (int)Math.Ceiling(x1); xx++)
                            {
                                double cov = Clamp01(Math.Min(xx + 1, x1) - Math.Max(xx, x0)) * Clamp01(Math.Min(yy + 1, y1) - Math.Max(yy, y0));
                                Blend(xx, yy, fill, cov, Op.SourceOver);
                            }
                    }
            }
        }

        // ─── out ────────────────────────────────────────────────────────

        /// <summary>The raster as RGBA32 bytes, bottom row first (Texture2D's order).</summary>
        public byte[] ToRgbaFlipped()
        {
            var b = new byte[W * H * 4];
            for (int y = 0; y < H; y++)
            {
                int src = y * W * 4, dst = (H - 1 - y) * W * 4;
                for (int k = 0; k < W * 4; k++) b[dst + k] = (byte)Math.Round(Clamp01(_px[src + k]) * 255);
            }
            return b;
        }
    }
}
