/*
 * Computes the colour of a linear, radial or conic gradient at points inside a box of a given
 * width and height. The builder methods record centre, size and colour stops, and each one sets
 * _tw to -1 so the next Prepare recomputes. Prepare turns the stops into absolute positions along
 * the gradient line and into premultiplied colours. At then maps a point to a position t, and Eval
 * interpolates the colour at t. Ramp samples Eval evenly into a texel array. Prepare must run
 * before At, because At reads the geometry that Prepare caches.
 */
using System;
using System.Collections.Generic;
using Buddies.UI;

namespace Buddies.Cards.Looks
{
    /// <summary>
    /// A CSS-like gradient:
    /// colour components are interpolated premultiplied by alpha;
    /// repeating-* repeats the stop layout cyclically; outside the stop range the end colour carries.
    ///
    ///   LookGrad.Lin(angle).S(c1).S(c2)         && linear-gradient(angle, c1, c2)
    ///   LookGrad.Lin(angle, repeating:true)     && repeating-linear-gradient(...)
    ///   LookGrad.Rad().S(c1).S(c2)              && radial-gradient(circle, c1, c2)
    ///   LookGrad.Con(from).S(c1).S(c2)          && conic-gradient(from a, c1, c2)
    ///
    /// Defaults: size = farthest-corner (as a circle),
    /// position = centre (50% 50%), angle 0 = to top.
    /// Evaluation reuses cached buffers, so it allocates nothing per frame.
    /// </summary>
    public sealed class LookGrad
    {
        public const int Linear = 0;
        public const int Radial = 1;
        public const int Conic = 2;

        /// <summary>
        /// Prepare returns early while the size is unchanged, so changing Type, Rep or Angle
        /// directly only takes effect after a builder call or a new size.
        /// </summary>
        public int Type;
        public bool Rep;
        public float Angle;

        /// <summary>
        /// Centre coordinates: when the matching flag is true the value is a fraction of the width
        /// or height, otherwise it is pixels.
        /// </summary>
        private float _cxv = 0.5f;
        private float _cyv = 0.5f;
        private bool _cxf = true;
        private bool _cyf = true;
        /// <summary>
        /// 0 selects the farthest-corner circle; 1 uses the explicit radii in _rxv/_ryv, which also
        /// carry fraction flags.
        /// </summary>
        private int _size;
        private float _rxv;
        private float _ryv;
        private bool _rxf;
        private bool _ryf;
        private bool _circle;

        /// <summary>
        /// These three lists run in parallel, one entry per stop; a NaN position means the stop is
        /// placed automatically.
        /// </summary>
        private readonly List<float> _pos = new List<float>(8);
        private readonly List<bool> _pct = new List<bool>(8);
        private readonly List<LC> _col = new List<LC>(8);

        /// <summary>
        /// The size used by the last Prepare; -1 marks the cached data as stale.
        /// </summary>
        private float _tw = -1f, _th = -1f;
        /// <summary>
        /// Resolved stop positions and four premultiplied floats per stop; the arrays only grow,
        /// never shrink.
        /// </summary>
        private float[] _p = new float[8];
        private float[] _c = new float[32];
        private float _len;
        private float _dx, _dy;
        private float _cx, _cy, _rx, _ry;
        private int _n;

        public static LookGrad Lin(float angleDeg, bool repeating = false)
        {
            return new LookGrad { Type = Linear, Angle = angleDeg, Rep = repeating };
        }

        public static LookGrad Rad(bool repeating = false)
        {
            return new LookGrad { Type = Radial, Rep = repeating };
        }

        public static LookGrad Con(float fromDeg = 0f)
        {
            return new LookGrad { Type = Conic, Angle = fromDeg };
        }

        /// <summary>Centre position. Px absolute, Pct 0–100. Chainable.</summary>
        public LookGrad AtPx(float x, float y) { _cxv = x; _cyv = y; _cxf = _cyf = false; _tw = -1f; return this; }
        public LookGrad AtPct(float x, float y) { _cxv = x / 100f; _cyv = y / 100f; _cxf = _cyf = true; _tw = -1f; return this; }
        public LookGrad AtPctPx(float xPct, float yPx) { _cxv = xPct / 100f; _cxf = true; _cyv = yPx; _cyf = false; _tw = -1f; return this; }

        public LookGrad CirclePx(float r) { _size = 1; _circle = true; _rxv = _ryv = r; _rxf = _ryf = false; _tw = -1f; return this; }
        public LookGrad EllipsePx(float rx, float ry) { _size = 1; _circle = false; _rxv = rx; _ryv = ry; _rxf = _ryf = false; _tw = -1f; return this; }
        public LookGrad EllipsePct(float rx, float ry) { _size = 1; _circle = false; _rxv = rx / 100f; _ryv = ry / 100f; _rxf = _ryf = true; _tw = -1f; return this; }
        public LookGrad CircleFar() { _size = 0; _circle = true; _tw = -1f; return this; }

        public LookGrad S(LC c) { _col.Add(c); _pos.Add(float.NaN); _pct.Add(false); _tw = -1f; return this; }
        public LookGrad S(LC c, float px) { _col.Add(c); _pos.Add(px); _pct.Add(false); _tw = -1f; return this; }
        public LookGrad S(LC c, float a, float b) { S(c, a); return S(c, b); }
        public LookGrad P(LC c, float pct) { _col.Add(c); _pos.Add(pct / 100f); _pct.Add(true); _tw = -1f; return this; }
        public LookGrad P(LC c, float a, float b) { P(c, a); return P(c, b); }

        public void Prepare(float tw, float th)
        {
            if (tw == _tw && th == _th) return;
            _tw = tw;
            _th = th;
            if (Type == Linear)
            {
                double rad = Angle * Math.PI / 180.0;
                _dx = (float)Math.Sin(rad);
                _dy = (float)-Math.Cos(rad);
                // The length of the gradient line is the box projected on the direction: at 90° in
                // a 100×50 box it is 100, and at 45° in a 100×100 box it is about 141.4.
                _len = Math.Abs(tw * _dx) + Math.Abs(th * _dy);
            }
            else
            {
                _cx = _cxf ? _cxv * tw : _cxv;
                _cy = _cyf ? _cyv * th : _cyv;
                if (Type == Radial)
                {
                    if (_size == 1)
                    {
                        _rx = _rxf ? _rxv * tw : _rxv;
                        _ry = _circle ? _rx : (_ryf ? _ryv * th : _ryv);
                    }
                    else
                    {
                        // Uses the distance to the farthest corner: a centre at (25,50) in a
                        // 100×100 box gives dl=75, dt=50 and r≈90.1.
                        float dl = Math.Max(_cx, tw - _cx);
                        float dt = Math.Max(_cy, th - _cy);
                        _rx = _ry = (float)Math.Sqrt(dl * dl + dt * dt);
                    }
                    // The floor keeps percentage stops and the ellipse scaling away from a zero
                    // length.
                    _len = Math.Max(0.0001f, _rx);
                }
                else
                {
                    // Conic positions are in degrees, so a 100% stop maps to 360.
                    _len = 360f;
                }
            }

            int n = _col.Count;
            _n = n;
            if (_p.Length < n)
            {
                _p = new float[n];
                _c = new float[n * 4];
            }
            for (int i = 0; i < n; i++)
            {
                float v = _pos[i];
                // Percentage stops are scaled by the line length; pixel stops are kept as given.
                _p[i] = float.IsNaN(v) ? float.NaN : (_pct[i] ? v * _len : v);
                LC c = _col[i];
                _c[i * 4] = c.R * c.A;
                _c[i * 4 + 1] = c.G * c.A;
                _c[i * 4 + 2] = c.B * c.A;
                _c[i * 4 + 3] = c.A;
            }
            if (n == 0) return;
            if (float.IsNaN(_p[0])) _p[0] = 0f;
            // A last stop without a position ends the line, but never before the first stop.
            if (float.IsNaN(_p[n - 1])) _p[n - 1] = Math.Max(_len, _p[0]);
            // Forces explicit positions to be non-decreasing: stops at 0, 50, 30 become 0, 50, 50.
            float run = _p[0];
            for (int i = 1; i < n; i++)
            {
                if (!float.IsNaN(_p[i]))
                {
                    if (_p[i] < run) _p[i] = run;
                    run = _p[i];
                }
            }
            // Spreads each run of automatic stops evenly between its neighbours: 0, NaN, NaN, 90
            // becomes 0, 30, 60, 90. The inner scan stops because the last position is never NaN.
            for (int i = 1; i < n; i++)
            {
                if (!float.IsNaN(_p[i])) continue;
                int j = i;
                while (float.IsNaN(_p[j])) j++;
                float a0 = _p[i - 1];
                float a1 = _p[j];
                for (int k = i; k < j; k++) _p[k] = a0 + (a1 - a0) * (k - i + 1) / (j - i + 1);
                i = j;
            }
        }

        public void At(float x, float y, out float r, out float g, out float b, out float a)
        {
            float t;
            if (Type == Linear)
            {
                // Projects the point onto the direction so that the box centre lands at len/2: at
                // 90° with tw=100, x=0 gives t=0 and x=100 gives t=100.
                t = (x - _tw * 0.5f) * _dx + (y - _th * 0.5f) * _dy + _len * 0.5f;
            }
            else if (Type == Radial)
            {
                float dx = x - _cx;
                // Scales y by rx/ry so the ellipse becomes a circle of radius rx, and t is
                // measured in x-radius units.
                float dy = (y - _cy) * (_rx / Math.Max(0.0001f, _ry));
                t = (float)Math.Sqrt(dx * dx + dy * dy);
            }
            else
            {
                // The arguments are ordered so that 0° points up and angles grow clockwise with y
                // pointing down: a point to the right gives 90.
                double ang = Math.Atan2(x - _cx, -(y - _cy)) * 180.0 / Math.PI;
                // Subtracts the start angle and wraps the result into [0,360); a point to the left
                // (-90) with Angle 0 gives 270.
                t = (float)(((ang - Angle) % 360.0 + 360.0) % 360.0);
            }
            Eval(t, out r, out g, out b, out a);
        }

        private void Eval(float t, out float r, out float g, out float b, out float a)
        {
            int n = _n;
            if (n == 0) { r = g = b = a = 0f; return; }
            // Repeating folds t into one period between the first and last stops: with stops 10
            // and 30, t=55 becomes 15.
            if (Rep && n > 1)
            {
                float first = _p[0];
                float span = _p[n - 1] - first;
                if (span > 0.0001f)
                {
                    t = (t - first) % span;
                    if (t < 0f) t += span;
                    t += first;
                }
            }
            // Outside the stop range the end colour carries.
            if (t <= _p[0]) { r = _c[0]; g = _c[1]; b = _c[2]; a = _c[3]; return; }
            if (t >= _p[n - 1])
            {
                int e = (n - 1) * 4;
                r = _c[e]; g = _c[e + 1]; b = _c[e + 2]; a = _c[e + 3];
                return;
            }
            int i = 0;
            while (i < n - 2 && t >= _p[i + 1]) i++;
            float seg = _p[i + 1] - _p[i];
            // Coincident stops form a hard edge, and the later colour wins.
            float f = seg > 0.000001f ? (t - _p[i]) / seg : 1f;
            int o = i * 4;
            int p = o + 4;
            // The output stays premultiplied by alpha.
            r = _c[o] + (_c[p] - _c[o]) * f;
            g = _c[o + 1] + (_c[p + 1] - _c[o + 1]) * f;
            b = _c[o + 2] + (_c[p + 2] - _c[o + 2]) * f;
            a = _c[o + 3] + (_c[p + 3] - _c[o + 3]) * f;
        }

        /// <summary>
        /// Bakes the gradient along its own axis/radius into n premultiplied RGBA texels (for a 1-D ramp texture)
        /// so the GPU interpolates per pixel instead of per vertex. The length the ramp spans is returned.
        /// </summary>
        public void Ramp(float tw, float th, float[] rgba, int n, out float length)
        {
            Prepare(tw, th);
            // A repeating ramp covers one period starting at the first stop; any other ramp covers
            // 0 to the line length.
            float from = _n > 0 ? _p[0] : 0f;
            float span = (Rep && _n > 1) ? _p[_n - 1] - from : _len;
            if (!Rep) from = 0f;
            length = span;
            for (int i = 0; i < n; i++)
            {
                // Samples at texel centres: n=4 over length 100 gives t = 12.5, 37.5, 62.5 and
                // 87.5. rgba must hold at least 4n floats.
                float t = from + span * (i + 0.5f) / n;
                float r, g, b, a;
                Eval(t, out r, out g, out b, out a);
                rgba[i * 4] = r;
                rgba[i * 4 + 1] = g;
                rgba[i * 4 + 2] = b;
                rgba[i * 4 + 3] = a;
            }
        }

        /// <summary>
        /// The first resolved stop position, or 0 when there are no stops.
        /// </summary>
        public float Origin { get { return _n > 0 ? _p[0] : 0f; } }
        public float Length { get { return _len; } }
    }
}
