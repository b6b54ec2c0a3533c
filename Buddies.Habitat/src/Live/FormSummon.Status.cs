/*
 * Draws the per-frame visuals for a summoned form: a looping particle effect for the current
 * status, and a faint hint figure chosen by `_form`. Both read shared frame state: time `_t`,
 * height scale `_Ht`, anchors `_O`, `_body` and `_head`, level of detail `_lod` and the renderer
 * `_p`. Small helpers supply stable per-index random values, directions on a sphere,
 * level-of-detail counts and easing curves. `Frame` must run before `P` or `D`, since those read
 * the basis it stores.
 */
using System;
using Buddies.Core;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    public sealed partial class FormSummon
    {
        private static readonly string[] PAT_NAMES = { "classic", "dart", "sweep", "pincer", "spiral", "rain", "erupt", "stream", "nova", "storm", "orbit", "palisade", "disc" };
        private static readonly byte[] VT = { 20,11,30,71, 50,41,81,90, 101,110,10,21, 40,31,60,51, 90,81,110,121, 10,41,30,21, 50,71,91,81, 121,100,10,31, 41,20,71,50, 91,81,101,110, 60,11,30,71, 50,41,90,81, 121,110,10,21, 30,41,60,51, 90,81,101,120, 10,61,50,21, 51,40,81,61, 111,100,10,21, 40,71,50,61, 81,90,100,121 };
        private static readonly float[] HEX_A = { 1f, 0.55f, -0.55f, -1f, -0.55f, 0.55f };
        private static readonly float[] HEX_S = { 0f, 1f, 1f, 0f, -1f, -1f };
        private static readonly string[] PHASES = { "hint", "conjure", "act", "dismiss" };
        /// <summary>
        /// `UP` is the negative y axis, so heights in this file are negative y offsets or multiples
        /// of `UP`.
        /// </summary>
        private static readonly Vector3 UP = new Vector3(0f, -1f, 0f);
        private static readonly Vector3 FWD = new Vector3(0f, 0f, 1f);
        private static readonly Vector3 RT = new Vector3(1f, 0f, 0f);
        /// <summary>
        /// Index matches the `_status` cases in `StatusFx`; 0, "none", has no case there and draws
        /// nothing.
        /// </summary>
        public static readonly string[] STATUS_NAMES = { "none", "burn", "freeze", "shock", "poison", "daze" };

        /// <summary>
        /// `_statusK` scales every alpha, so at 0 the effect vanishes. A `_status` outside 1..5
        /// falls through and draws nothing.
        /// </summary>
        void StatusFx()
        {
            float k = _statusK;
            switch (_status)
            {
                case 1: // burn
                    var wc = LifePal.Lin(24f, 0.95f, 0.58f);
                    var ec = LifePal.Lin(48f, 0.95f, 0.66f);
                    for (int i = N(18), j = 0; j < i; j++)
                    {
                        // `u` cycles 0..1 at a per-particle rate and phase. Random indices use
                        // only `j` plus a fixed offset, never `_t`, so each particle keeps its
                        // indices across frames. `sin(u·π)` fades it in at the bottom and out at
                        // the top of each rise.
                        float u = Frac(_t * (0.7f + 0.5f * R(j + 1700)) + R(j + 1710));
                        X(_O + new Vector3((R(j + 1720) - 0.5f) * _bw * 2.6f, -u * _Ht * 1.1f, (R(j + 1730) - 0.5f) * _bw * 2f), _Ht * 0.014f, (j & 1) == 0 ? wc : ec, k * Mathf.Sin(u * PI));
                    }
                    // Four layers step upward by 0.12·`_Ht` from 0.1·`_Ht`, each 0.06·`_Ht`
                    // smaller, wobbling with `Flick`.
                    for (int i = 0; i < 4; i++) G(_O + UP * (_Ht * (0.1f + 0.12f * i)), _Ht * (CONJURE - 0.06f * i) * (0.85f + CORE_WHITE * Flick(i + 1740)), wc, FADE_UPSET * k);
                    break;
                case 2: // freeze
                    var ic = LifePal.Lin(195f, DISMISS, 0.86f);
                    for (int i = 0; i < 8; i++)
                    {
                        // Indices don't involve time, so the eight points stay fixed around
                        // `_body` at radius 0.42·`_Ht`.
                        var p = _body + RandDir(i + 1750) * (_Ht * 0.42f);
                        Poly(p, RT, UP, _Ht * 0.05f, 6, i, _hw, ic, 0.85f * k); Tw(p, _Ht * 0.03f, _pure, k, i * 0.1f);
                    }
                    Poly(_O + UP * (_Ht * 0.01f), RT, FWD, _Ht * 0.5f, 6, 0, _hw * 1.5f, ic, 0.7f * k);
                    G(_body, _Ht * DISMISS, ic, 0.18f * k);
                    break;
                case 3: // shock
                    var lc = LifePal.Lin(56f, 1f, 0.72f);
                    // `seg` advances 14 times per second. Bolt endpoints and jitter hold still
                    // within a step and jump to new random spots at the next.
                    int seg = (int)(_t * 14f);
                    for (int c = 0; c < 4; c++)
                    {
                        var a = _body + RandDir(seg * 7 + c + 1760) * (_Ht * SLAM_L);
                        var bb = _body + RandDir(seg * 7 + c + 1770) * (_Ht * SLAM_L);
                        var prev = a;
                        for (int s = 1; s <= 5; s++)
                        {
                            // Interior points get a random sideways offset; the last point (s = 5)
                            // gets none, so each bolt ends exactly at `bb`.
                            var mid = Vector3.Lerp(a, bb, s / 5f) + (s < 5 ? RandDir(seg * 31 + c * 5 + s + 1780) * (_Ht * 0.06f) : Vector3.zero);
                            L(prev, mid, _hw * 1.3f, _pure, k);
                            L(prev, mid, _hw * 4f, lc, 0.3f * k);
                            prev = mid;
                        }
                    }
                    G(_body, _Ht * 0.5f, lc, 0.16f * k * Flick(1790));
                    break;
                case 4: // poison
                    var sc = LifePal.Lin(110f, 0.8f, 0.5f);
                    // `N` thins the droplet count as `_lod` rises; each droplet's size grows with
                    // `u` as it climbs 0.7·`_Ht`.
                    for (int i = N(P_DISC), j = 0; j < i; j++)
                    {
                        float u = Frac(_t * (CONJURE + 0.3f * R(j + 1800)) + R(j + 1810));
                        var p = _body + new Vector3((R(j + 1820) - 0.5f) * _bw * 2.4f, -u * _Ht * 0.7f, (R(j + 1830) - 0.5f) * _bw * 2f);
                        G(p, _Ht * (0.03f + 0.03f * u), sc, DISMISS * k * Mathf.Sin(u * PI)); X(p, _Ht * 0.01f, _pure, 0.5f * k * Mathf.Sin(u * PI));
                    }
                    break;
                case 5: // daze
                    var zc = LifePal.Lin(50f, 0.9f, 0.7f);
                    for (int i = 0; i < 5; i++)
                    {
                        // Five points spaced 2π/5 apart circle at 2.2 rad/s, 1.3·`_rH` out, at
                        // height 1.2·`_rH` above `_head`.
                        var f = _t * 2.2f + i * TAU / 5f;
                        Tw(_head + new Vector3(Mathf.Cos(f) * _rH * 1.3f, -_rH * 1.2f, Mathf.Sin(f) * _rH * 1.3f), _Ht * 0.04f, zc, k, i * 0.2f);
                    }
                    break;
            }
        }

        void Frame(Vector3 origin, Vector3 fwd)
        {
            // Flattening keeps the frame level. A forward pointing straight up or down becomes
            // zero-length here, so it falls back to `FWD` rather than normalizing zero.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-8f) fwd = FWD;
            fwd.Normalize();
            _fo = origin;
            _ff = fwd;
            _fu = UP;
            // With forward (0,0,1), `Cross(UP, fwd)` gives right = (−1,0,0).
            _fr = Vector3.Cross(_fu, _ff).normalized;
        }

        /// <summary>
        /// `P` maps frame coordinates to a world point; `D` does the same for a direction, without
        /// the origin.
        /// </summary>
        Vector3 P(float x, float y, float z) { return _fo + _fr * x + _fu * y + _ff * z; }
        Vector3 D(float x, float y, float z) { return _fr * x + _fu * y + _ff * z; }

        float R(int i) { return _p.Rand(i); }

        Vector3 RandDir(int i)
        {
            // Uniform z in [−1,1] with uniform angle gives evenly spread directions. `Max` keeps
            // rounding from feeding `Sqrt` a negative value. The second sample uses index `i +
            // 7919` so the two draws differ. Example: `R(i)` = 0.5 gives z = 0, a point on the
            // equator.
            float z = 2f * R(i) - 1f, th = TAU * R(i + 7919), s = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(s * Mathf.Cos(th), z, s * Mathf.Sin(th));
        }

        /// <summary>
        /// The hash key changes seven times per second, so the value steps rather than sliding.
        /// </summary>
        float Flick(int i) { return DISMISS + CONJURE * LifeHash.H01((ulong)i * 2654435761ul, (int)(_t * 7f)); }

        /// <summary>
        /// Example: n = 18 gives 18 at `_lod` 0 and (int)(8.1+0.5) = 8 at `_lod` 1. Any result is
        /// at least 1.
        /// </summary>
        int N(int n) { return Mathf.Max(1, (int)(n * (1f - 0.55f * _lod) + 0.5f)); }

        static float Frac(float x) { return x - Mathf.Floor(x); }
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Smoothstep ramp from `a` to `b`. The 1e-4 floor avoids dividing by zero when `a` equals
        /// `b`.
        /// </summary>
        static float Win(float x, float a, float b) { return Smooth((x - a) / Mathf.Max(1e-4f, b - a)); }
        static float Bump(float x, float a, float b)
        {
            // Half-sine arch, zero outside (a,b). Example: a = 0.2, b = 0.6, x = 0.4 gives
            // sin(π/2) = 1.
            return (x <= a || x >= b) ? 0f : Mathf.Sin((x - a) / (b - a) * PI);
        }

        void Hint(float k)
        {
            // `A` is the overall hint alpha, 0.55 of `k`. `_np` counts each `Pixel` and `Glint`
            // call below; `Glyph`, `Glow`, `Line` and `Poly` calls are not counted.
            float R0 = _Ht, A = 0.55f * k;
            switch (_form)
            {
                case 2:
                    // `h` takes only −1 and +1, mirroring five points to each side of the body.
                    // The outermost point (i = 4, u = 1) uses `_core`.
                    for (int h = -1; h <= 1; h += 2)
                        for (int i = 0; i < 5; i++)
                        {
                            float u = (i + 1) / 5f, a = 0.5f + u * 0.9f + Mathf.Sin(_t * 0.9f) * 0.12f;
                            var p = _body + new Vector3(h * (Mathf.Cos(a) * R0 * 0.42f * u + _bw * 0.6f), -Mathf.Sin(a) * R0 * 0.3f * u, -R0 * 0.12f);
                            _p.Pixel(p, R0 * 0.012f, i == 4 ? _core : _main, A * (0.5f + 0.5f * u));
                            _np++;
                        }
                    break;
                case 3:
                    for (int i = 0; i < P_ORBIT; i++)
                    {
                        // The spiral turns 1.4 times while descending from 0.1·R0 toward 0.8·R0
                        // and rotates slowly with `_t`.
                        float u = i / 9f, a = _t * 0.6f + u * TAU * 1.4f;
                        var p = _O + new Vector3(Mathf.Cos(a) * R0 * 0.42f, -R0 * (0.1f + 0.7f * u), Mathf.Sin(a) * R0 * 0.42f);
                        _p.Pixel(p, R0 * 0.012f, i == 9 ? _core : _main, A * (0.4f + 0.6f * u));
                        _np++;
                    }
                    break;
                case 1:
                    // Dims to 0.1 for the first 3% of each cycle of about 4.35 s (1/0.23), roughly
                    // 0.13 s.
                    float flick = Frac(_t * 0.23f) < 0.03f ? 0.1f : 1f;
                    var pr = _O + new Vector3(R0 * 0.55f, -R0 * 0.62f, -R0 * 0.1f);
                    _p.Glint(pr, R0 * 0.04f, _core, A * flick, 0.1f); _p.Glint(pr + new Vector3(R0 * 0.09f, 0f, 0.02f * R0), R0 * 0.04f, _core, A * flick, 0.3f); _np += 2;
                    // Four glyphs, ids 3 to 6, step back in z and zigzag in x, with alpha falling
                    // from A to 0.4·A.
                    for (int a = 0; a < 4; a++) _p.Glyph(_O + new Vector3(R0 * (0.42f + 0.12f * (a & 1)), -R0 * 0.01f, -R0 * (0.1f + 0.22f * a)), R0 * 0.03f, 3 + a, _main, A * (1f - a * 0.2f));
                    break;
                case 4:
                    for (int i = 0; i < 5; i++)
                    {
                        float a = i * TAU / 5f + 0.3f;
                        var p = _O + new Vector3(Mathf.Cos(a) * R0 * 0.55f, -R0 * 0.01f, Mathf.Sin(a) * R0 * 0.55f);
                        // Five lines run from `_body` to points on a 0.55·R0 circle, rotated 0.3
                        // rad.
                        _p.Line(_body, p, _hw * 0.5f, _main, A * 0.5f, A * 0.1f);
                    }
                    for (int i = 0; i < 4; i++) { _p.Glint(_head + new Vector3((i - 1.5f) * R0 * 0.05f, -R0 * (0.28f + 0.03f * (i & 1)), -R0 * 0.25f), R0 * 0.025f, _accent, A, i * 0.2f); _np++; }
                    break;
                case 5:
                    for (int a = 0; a < 4; a++)
                    {
                        float b = _t * 0.5f + a * TAU / 4f;
                        var c = _body + new Vector3(Mathf.Cos(b) * R0 * 0.45f, -R0 * 0.12f + Mathf.Sin(_t + a) * R0 * 0.05f, Mathf.Sin(b) * R0 * 0.45f);
                        // Top and bottom sit 0.06·R0 from `c`, sides 0.03·R0, so each diamond is
                        // twice as tall as wide; the four lines close it.
                        var pt = c + UP * (R0 * 0.06f);
                        var pb = c - UP * (R0 * 0.06f);
                        var px = c + new Vector3(R0 * 0.03f, 0f, 0f);
                        var py = c - new Vector3(R0 * 0.03f, 0f, 0f);
                        _p.Line(pt, px, _hw * 0.6f, _main, A, A);
                        _p.Line(px, pb, _hw * 0.6f, _main, A, A);
                        _p.Line(pb, py, _hw * 0.6f, _main, A, A);
                        _p.Line(py, pt, _hw * 0.6f, _main, A, A);
                    }
                    break;
                case 6:
                    for (int i = 0; i < 3; i++)
                    {
                        // Three points 0.34·R0 apart hover about 0.9·R0 up, each bobbing with its
                        // own phase.
                        var p = _O + new Vector3((i - 1) * R0 * 0.34f, -R0 * (0.9f + 0.06f * Mathf.Sin(_t * 0.7f + i)), -R0 * 0.3f);
                        _p.Glyph(p, R0 * 0.045f, 70 + i, _core, A); _p.Glow(p, R0 * 0.08f, _main, A * 0.4f);
                    }
                    break;
                case 7:
                    for (int i = 0; i < 8; i++)
                    {
                        // Each of the eight points has its own angular speed; z is squashed to
                        // 0.6, giving an ellipse. Every third point (i = 0, 3, 6) uses `_core`.
                        float a = _t * (0.4f + 0.1f * i) + i * 0.785f, rr = R0 * (0.35f + 0.05f * Mathf.Sin(_t * 1.7f + i));
                        _p.Pixel(_body + new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a * 0.7f) * R0 * 0.1f, Mathf.Sin(a) * rr * 0.6f), R0 * 0.012f, i % 3 == 0 ? _core : _accent, A); _np++;
                    }
                    // `b2` repeats every 2.5 s: radius grows from 0.25·R0 to 0.65·R0 while alpha
                    // falls to zero.
                    float b2 = Frac(_t * 0.4f), rmax = R0 * (0.25f + 0.4f * b2);
                    Poly(_O + new Vector3(0f, -R0 * 0.01f, 0f), RT, FWD, rmax, NSH, 0f, _hw * 0.6f, _main, A * (1f - b2));
                    break;
                default:
                    // Covers `_form` 0 and any unlisted value: three glyphs 120° apart circle the
                    // body on a slightly flattened path.
                    for (int i = 0; i < 3; i++)
                    {
                        float a = _t * 0.7f + i * TAU / 3f;
                        _p.Glyph(_body + new Vector3(Mathf.Cos(a) * R0 * 0.36f, -_bh * 0.6f, Mathf.Sin(a) * R0 * 0.3f), R0 * 0.035f, 20 + i, _core, A);
                    }
                    _p.Glint(_head + new Vector3(0f, -_rH * 1.5f, 0f), R0 * 0.03f, _core, A, 0.2f); _np++;
                    break;
            }
        }
    }
}
