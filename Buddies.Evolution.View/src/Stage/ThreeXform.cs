using System;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Evolution.View.Stage
{
    // 4x4 TRS in the three.js manner: Euler 'XYZ' rotation, then scale,
    // then translate. Stores the composed rotation M in doubles so the
    // batch transforms verts without trig.
    public struct ThreeXform
    {
        public double Px, Py, Pz, Sx, Sy, Sz;
        public double M00, M01, M02, M10, M11, M12, M20, M21, M22;

        public static ThreeXform Make(double px, double py, double pz,
                                      double rx, double ry, double rz,
                                      double sx, double sy, double sz)
        {
            var t = new ThreeXform { Px = px, Py = py, Pz = pz, Sx = sx, Sy = sy, Sz = sz };
            // Entries equal Rx * Ry * Rz, the product three.js builds for 'XYZ' order; a, b are x
            // cos/sin, c, d y, e, f z.
            double a = Math.Cos(rx), b = Math.Sin(rx), c = Math.Cos(ry), d = Math.Sin(ry), e = Math.Cos(rz), f = Math.Sin(rz);
            var h = a * e; var i = a * f; var j = b * e; var k = b * f;
            t.M00 = c * e; t.M01 = -c * f; t.M02 = d;
            t.M10 = i + j * d; t.M11 = h - k * d; t.M12 = -b * c;
            t.M20 = k - h * d; t.M21 = j + i * d; t.M22 = a * c;
            return t;
        }

        public static ThreeXform Identity() => Make(0, 0, 0, 0, 0, 0, 1, 1, 1);

        // v' = M(v .* s) + p (points).
        public void Point(double x, double y, double z,
                          out double ox, out double oy, out double oz)
        {
            // Scale is applied before rotation, so non-uniform scale stretches along the object's
            // own axes.
            x *= Sx; y *= Sy; z *= Sz;
            ox = M00 * x + M01 * y + M02 * z + Px;
            oy = M10 * x + M11 * y + M12 * z + Py;
            oz = M20 * x + M21 * y + M22 * z + Pz;
        }

        // Normal: M(n ./ s), normalized; a zero-scale axis divides by
        // 1e-9, and a degenerate result falls back to +Y.
        public void Normal(double x, double y, double z,
                           out double ox, out double oy, out double oz)
        {
            // Dividing by scale is the inverse-transpose for a rotation times diagonal scale; a
            // zero axis becomes 1e-9 so that component dominates rather than producing infinity.
            x /= (Sx == 0 ? 1e-9 : Sx); y /= (Sy == 0 ? 1e-9 : Sy); z /= (Sz == 0 ? 1e-9 : Sz);
            ox = M00 * x + M01 * y + M02 * z;
            oy = M10 * x + M11 * y + M12 * z;
            oz = M20 * x + M21 * y + M22 * z;
            double l = Math.Sqrt(ox * ox + oy * oy + oz * oz);
            // Below 1e-12 the direction is meaningless, so +Y is returned instead of NaN from
            // dividing by zero.
            if (l > 1e-12) { ox /= l; oy /= l; oz /= l; }
            else { ox = 0; oy = 1; oz = 0; }
        }

        // Linear part only (no scale, no translate).
        public void Dir(double x, double y, double z,
                        out double ox, out double oy, out double oz)
        {
            // Unlike Normal, the result is not normalized; its length equals the input's because M
            // is a pure rotation.
            ox = M00 * x + M01 * y + M02 * z;
            oy = M10 * x + M11 * y + M12 * z;
            oz = M20 * x + M21 * y + M22 * z;
        }
    }

    // Colour helpers: text/int/HSL colours to linear floats, linear to
    // display (sRGB), and simple component math.
    public static class ThreeCol
    {
        // '#rrggbb' CSS text to linear floats.
        public static Vector4 Hex(string hex)
        {
            double r, g, b;
            ValeMath.HexToLinear(hex, out r, out g, out b);
            return new Vector4((float)r, (float)g, (float)b, 1f);
        }

        // 0xrrggbb int to linear floats.
        public static Vector4 Int(int v)
        {
            double r, g, b;
            ValeMath.IntToLinear(v, out r, out g, out b);
            return new Vector4((float)r, (float)g, (float)b, 1f);
        }

        // HSL components 0..1 to floats.
        public static Vector4 Hsl(double h, double s, double l)
        {
            double r, g, b;
            ValeMath.Hsl(h, s, l, out r, out g, out b);
            return new Vector4((float)r, (float)g, (float)b, 1f);
        }

        /// <summary>
        /// Negative linear values are clamped to 0 before conversion; alpha passes through
        /// unchanged.
        /// </summary>
        public static Vector4 Display(Vector4 lin) => new Vector4(
            (float)ValeMath.LinearToSrgb(Math.Max(0, lin.x)),
            (float)ValeMath.LinearToSrgb(Math.Max(0, lin.y)),
            (float)ValeMath.LinearToSrgb(Math.Max(0, lin.z)), lin.w);

        /// <summary>
        /// t is not clamped, so values outside 0..1 extrapolate, alpha included.
        /// </summary>
        public static Vector4 Lerp(Vector4 a, Vector4 b, float t) => a + (b - a) * t;
        public static Vector4 Scale(Vector4 c, double k)
            => new Vector4((float)(c.x * k), (float)(c.y * k), (float)(c.z * k), c.w);

        // CSS hsl(): hue in degrees, saturation and lightness clamped to
        // 0..1, converted with the standard hue-to-rgb walk.
        public static void CssHsl(double hDeg, double s, double l,
                                  out double r, out double g, out double b)
        {
            double hu = hDeg / 360.0;
            // Wraps hue into 0..1, so -90 degrees becomes 0.75 and 450 becomes 0.25.
            hu -= Math.Floor(hu);
            s = s < 0 ? 0 : s > 1 ? 1 : s;
            l = l < 0 ? 0 : l > 1 ? 1 : l;
            // Zero saturation is grey: all channels equal lightness.
            if (s == 0) { r = g = b = l; return; }
            // q is the channel maximum and p the minimum; e.g. l 0.5, s 1 gives q 1, p 0.
            double q = l < 0.5 ? l * (1.0 + s) : l + s - l * s;
            double p = 2.0 * l - q;
            r = H2(p, q, hu + 1.0 / 3.0);
            g = H2(p, q, hu);
            b = H2(p, q, hu - 1.0 / 3.0);
        }

        static double H2(double p, double q, double t)
        {
            // Shifted hues of +1/3 and -1/3 land in -1/3..4/3, so one wrap each way returns them
            // to 0..1.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }
    }

    // Unity object disposal that works both in play mode and in edit
    // mode.
    public static class ThreeToUnity
    {
        public static void Kill(UnityEngine.Object o)
        {
            if (o == null) return;
            // Destroy is deferred and not allowed outside play mode, where DestroyImmediate is
            // required.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }
    }
}
