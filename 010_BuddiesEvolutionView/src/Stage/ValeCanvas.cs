using System;
using System.Collections.Generic;
using System.Globalization;

namespace Buddies.Habitat.Stage
{
    /// <summary>
    /// The vale's engine-neutral paint surface: a W x H RGBA raster (top row first) drawn on the
    /// CPU with gradient stops, source-over or lighter (additive) compositing, and the ValeFont
    /// lettering; ValePaint turns it into a Unity texture at the edge. Pixels are held
    /// premultiplied; a pixel is covered when its centre is.
    /// </summary>
    public sealed class ValeCanvas
    {
        /// <summary>One gradient stop: its place T (0..1) and colour, channels 0..1.</summary>
        public struct Stop
        {
            public double T, R, G, B, A;
            public Stop(double t, double r, double g, double b, double a) { T = t; R = r; G = g; B = b; A = a; }
        }

        public enum Op { SourceOver, Lighter }

        public readonly int W, H;
        readonly float[] _p;

        public ValeCanvas(int w, int h)
        {
            W = Math.Max(1, w);
            H = Math.Max(1, h);
            _p = new float[W * H * 4];
        }

        // ---- stops -------------------------------------------------------------------

        /// <summary>A stop from hue in degrees, saturation and lightness in percent, alpha 0..1.</summary>
        public static Stop Hsla(double t, double h, double s, double l, double a)
        {
            h = ((h % 360) + 360) % 360 / 360.0;
            s = Clamp01(s / 100.0); l = Clamp01(l / 100.0);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            return new Stop(t, Hue(p, q, h + 1 / 3.0), Hue(p, q, h), Hue(p, q, h - 1 / 3.0), Clamp01(a));
        }

        static double Hue(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1 / 6.0) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2 / 3.0) return p + (q - p) * (2 / 3.0 - t) * 6;
            return p;
        }

        /// <summary>A stop from 0..255 channels and alpha 0..1.</summary>
        public static Stop Rgba(double t, double r, double g, double b, double a)
        {
            return new Stop(t, Clamp01(r / 255.0), Clamp01(g / 255.0), Clamp01(b / 255.0), Clamp01(a));
        }

        /// <summary>A stop from "#rgb", "#rrggbb" or "#rrggbbaa"; anything unreadable is opaque black.</summary>
        public static Stop Hex(double t, string hex)
        {
            string s = (hex ?? "").Trim().TrimStart('#');
            if (s.Length == 3) s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
            uint v;
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                return new Stop(t, 0, 0, 0, 1);
            if (s.Length == 6) v = (v << 8) | 0xFF;
            return new Stop(t, (v >> 24 & 0xFF) / 255.0, (v >> 16 & 0xFF) / 255.0, (v >> 8 & 0xFF) / 255.0, (v & 0xFF) / 255.0);
        }

        /// <summary>The colour at u along the stops (sorted by T); past either end the end stop holds.</summary>
        static Stop At(Stop[] stops, double u)
        {
            if (stops == null || stops.Length == 0) return new Stop(u, 0, 0, 0, 0);
            if (u <= stops[0].T) return stops[0];
            for (int i = 1; i < stops.Length; i++)
            {
                if (u > stops[i].T) continue;
                Stop a = stops[i - 1], b = stops[i];
                double k = b.T > a.T ? (u - a.T) / (b.T - a.T) : 1;
                return new Stop(u, a.R + (b.R - a.R) * k, a.G + (b.G - a.G) * k, a.B + (b.B - a.B) * k, a.A + (b.A - a.A) * k);
            }
            return stops[stops.Length - 1];
        }

        // ---- pixels ------------------------------------------------------------------

        void Put(int x, int y, Stop c, double cover, Op op)
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            float a = (float)(Clamp01(c.A) * cover);
            if (a <= 0f) return;
            int i = (y * W + x) * 4;
            float r = (float)c.R * a, g = (float)c.G * a, b = (float)c.B * a;
            if (op == Op.Lighter)
            {
                _p[i] = Math.Min(1f, _p[i] + r); _p[i + 1] = Math.Min(1f, _p[i + 1] + g);
                _p[i + 2] = Math.Min(1f, _p[i + 2] + b); _p[i + 3] = Math.Min(1f, _p[i + 3] + a);
            }
            else
            {
                float k = 1f - a;
                _p[i] = r + _p[i] * k; _p[i + 1] = g + _p[i + 1] * k;
                _p[i + 2] = b + _p[i + 2] * k; _p[i + 3] = a + _p[i + 3] * k;
            }
        }

        /// <summary>The raster as RGBA32 bytes with the bottom row first (Texture2D order), unpremultiplied.</summary>
        public byte[] ToRgbaFlipped()
        {
            var o = new byte[W * H * 4];
            for (int y = 0; y < H; y++)
            {
                int src = y * W * 4, dst = (H - 1 - y) * W * 4;
                for (int x = 0; x < W * 4; x += 4)
                {
                    float a = _p[src + x + 3];
                    float inv = a > 1e-6f ? 1f / a : 0f;
                    o[dst + x] = Byte(_p[src + x] * inv);
                    o[dst + x + 1] = Byte(_p[src + x + 1] * inv);
                    o[dst + x + 2] = Byte(_p[src + x + 2] * inv);
                    o[dst + x + 3] = Byte(a);
                }
            }
            return o;
        }

        static byte Byte(float v) { return (byte)Math.Round(v <= 0f ? 0f : v >= 1f ? 255f : v * 255f); }
        static double Clamp01(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }

        // ---- shapes ------------------------------------------------------------------

        /// <summary>The rect x,y,w,h, its colour taken down the stops from y0 (0) to y1 (1).</summary>
        public void FillRectV(double x, double y, double w, double h, double y0, double y1, Stop[] stops, Op op = Op.SourceOver)
        {
            int xa = Math.Max(0, (int)Math.Ceiling(x - 0.5)), xb = Math.Min(W - 1, (int)Math.Ceiling(x + w - 0.5) - 1);
            int ya = Math.Max(0, (int)Math.Ceiling(y - 0.5)), yb = Math.Min(H - 1, (int)Math.Ceiling(y + h - 0.5) - 1);
            double span = y1 - y0;
            for (int py = ya; py <= yb; py++)
            {
                Stop c = At(stops, Math.Abs(span) > 1e-9 ? (py + 0.5 - y0) / span : 0);
                for (int px = xa; px <= xb; px++) Put(px, py, c, 1, op);
            }
        }

        /// <summary>A disc of radius r, its colour taken out along the stops from the centre (0) to the rim (1).</summary>
        public void FillDiscRadial(double x, double y, double r, Stop[] stops, Op op = Op.SourceOver)
        {
            if (!(r > 0)) return;
            int xa = Math.Max(0, (int)Math.Floor(x - r)), xb = Math.Min(W - 1, (int)Math.Ceiling(x + r));
            int ya = Math.Max(0, (int)Math.Floor(y - r)), yb = Math.Min(H - 1, (int)Math.Ceiling(y + r));
            for (int py = ya; py <= yb; py++)
                for (int px = xa; px <= xb; px++)
                {
                    double dx = px + 0.5 - x, dy = py + 0.5 - y, d = Math.Sqrt(dx * dx + dy * dy);
                    if (d > r) continue;
                    Put(px, py, At(stops, d / r), 1, op);
                }
        }

        /// <summary>A line of the given width through the points, each covered pixel painted once.</summary>
        public void StrokePolyline(List<double[]> pts, double width, Stop stop, Op op = Op.SourceOver)
        {
            if (pts == null || pts.Count == 0) return;
            double hw = Math.Max(0.5, width * 0.5);
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in pts)
            {
                minX = Math.Min(minX, p[0]); maxX = Math.Max(maxX, p[0]);
                minY = Math.Min(minY, p[1]); maxY = Math.Max(maxY, p[1]);
            }
            int xa = Math.Max(0, (int)Math.Floor(minX - hw)), xb = Math.Min(W - 1, (int)Math.Ceiling(maxX + hw));
            int ya = Math.Max(0, (int)Math.Floor(minY - hw)), yb = Math.Min(H - 1, (int)Math.Ceiling(maxY + hw));
            for (int py = ya; py <= yb; py++)
                for (int px = xa; px <= xb; px++)
                {
                    double qx = px + 0.5, qy = py + 0.5;
                    bool hit = pts.Count == 1 && Dist2(qx, qy, pts[0][0], pts[0][1]) <= hw * hw;
                    for (int i = 1; !hit && i < pts.Count; i++)
                        hit = SegDist2(qx, qy, pts[i - 1][0], pts[i - 1][1], pts[i][0], pts[i][1]) <= hw * hw;
                    if (hit) Put(px, py, stop, 1, op);
                }
        }

        static double Dist2(double x, double y, double ax, double ay) { return (x - ax) * (x - ax) + (y - ay) * (y - ay); }

        static double SegDist2(double x, double y, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
            double t = l2 > 1e-12 ? Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / l2)) : 0;
            return Dist2(x, y, ax + dx * t, ay + dy * t);
        }

        // ---- lettering ---------------------------------------------------------------

        /// <summary>One ValeFont cell is 6 x 9 units (5 x 7 glyph, a column and two rows of air) of size/9 pixels.</summary>
        static double Unit(double size) { return size / 9.0; }

        /// <summary>The width FillText gives the line at this size.</summary>
        public static double MeasureText(string s, double size)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            return (s.Length * 6 - 1) * Unit(size);
        }

        /// <summary>
        /// The line centred on x with its baseline on y, in ValeFont cells; bold widens each lit
        /// cell by half a unit. A glow stop, when given, is laid under it first as soft discs of
        /// radius blur round every lit cell.
        /// </summary>
        public void FillText(string s, double x, double y, double size, bool bold, Stop fill, Stop? glow = null, double blur = 0)
        {
            if (string.IsNullOrEmpty(s) || !(size > 0)) return;
            double u = Unit(size), x0 = x - MeasureText(s, size) / 2, top = y - 7 * u;
            if (glow.HasValue && blur > 0)
            {
                Stop g = glow.Value;
                var ring = new[] { new Stop(0, g.R, g.G, g.B, g.A * 0.35), new Stop(1, g.R, g.G, g.B, 0) };
                Cells(s, x0, top, u, (cx, cy) => FillDiscRadial(cx + u / 2, cy + u / 2, u / 2 + blur, ring, Op.Lighter));
            }
            double w = bold ? u * 1.5 : u;
            Cells(s, x0, top, u, (cx, cy) => FillRectV(cx, cy, w, u, cy, cy + u, new[] { fill }));
        }

        static void Cells(string s, double x0, double top, double u, Action<double, double> cell)
        {
            for (int i = 0; i < s.Length; i++)
            {
                byte[] rows = ValeFont.Glyph(s[i]);
                double gx = x0 + i * 6 * u;
                for (int r = 0; r < rows.Length; r++)
                    for (int b = 0; b < 5; b++)
                        if ((rows[r] >> (4 - b) & 1) != 0) cell(gx + b * u, top + r * u);
            }
        }
    }
}
