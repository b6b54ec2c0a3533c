using Buddies.Core;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    public sealed partial class FormSummon
    {
        // ------------------------------------------------------------------
        // GRAVITY
        //   Planted: ring cage and particle swirl around a point just above the body.
        //   Departing: the centre moves out to a point ahead and above, where a twisted
        //   grid sheet lifts along the flight vector.
        //   Throughout: tumbling shards orbit the centre, and ghost echoes and a rune ring
        //   trail the body.
        // ------------------------------------------------------------------
        private void Gravity()
        {
            float s = _Ht * _sz * 0.90f;
            float ap = BodyAp();
            bool off = BodyOff();
            Frame(_O, _tgt);
            // Departure runs in phases of BodyAp: hold tightens the cage between 0.10 and 0.42,
            // then far moves the centre out between 0.44 and 0.56. While arriving or planted, both
            // stay 0.
            float hold = off ? Win(ap, 0.10f, 0.42f) : 0f;
            float far = off ? Win(ap, 0.44f, 0.56f) : 0f;
            // p fades the ground cage out exactly as the centre leaves, so cage and grid sheet
            // cross-fade rather than overlap.
            float p = 1f - far;
            // `groundc` sits just above the body; `nearc` is the far point ahead and above.
            Vector3 groundc = _body + UP * (0.10f * s), nearc = _O + _tgt * (2.30f * s) + UP * (0.90f * s);
            // gL and gV span the plane across the flight vector, and the grid sheet and its swirl
            // are drawn in that plane. Cross(UP, tg) is zero if _tgt is vertical, so this assumes
            // a horizontal flight vector.
            Vector3 tg = _tgt, gL = Vector3.Cross(UP, tg).normalized, gV = Vector3.Cross(tg, gL).normalized;
            // _muzzle stays at the low centre even while _centre travels, so anything anchored to
            // the muzzle does not follow the departure.
            _centre = off ? Vector3.Lerp(groundc, nearc, far) : groundc; _muzzle = groundc;

            // --- Ring cage around the low centre, with arcing meridians, glows and a particle swirl.
            if (p > 0.02f && E(801, groundc))
            {
                // hold shrinks the cage radius as the form prepares to leave; a small time wobble
                // makes it breathe.
                float rad = 0.95f * s * (1f - FADE_UPSET * hold) * (1f + 0.04f * Mathf.Sin(_t * 3f));
                float rot = _t * 0.8f + hold * 3f; float Pp = p;
                for (int ri = 0; ri < 6; ri++)
                {
                    float rz = Mathf.Lerp(-.95f, .95f, ri / 5f), zc = Mathf.Cos(rz), zs = Mathf.Sin(rz);
                    // Spin fades toward the top and bottom rings (|sin rz| near 1), so the cage
                    // turns mostly at its equator.
                    float spin = rot * (1f - Mathf.Abs(zs)); Vector3 prev = default;
                    for (int i = 0; i <= 20; i++)
                    {
                        float th = i * TAU / 20f + spin;
                        // The per-vertex wobble phase includes i and rz, so each ring ripples
                        // instead of scaling uniformly.
                        Vector3 c = groundc + new Vector3(zc * Mathf.Cos(th), -zs, zc * Mathf.Sin(th)) * (rad * (1f + .05f * Mathf.Sin(_t * 3f + rz * 4f + i)));
                        if (i > 0)
                            L(prev, c, _hw * .9f, ((ri & 1) == 0 ? _core : _main), .55f * Pp);
                        prev = c;
                    }
                }
                for (int aa = 0; aa < 8; aa++)
                {
                    Vector3 prev = default; float a0 = aa * TAU / 8f;
                    for (int ii = 0; ii <= P_DISC; ii++)
                    {
                        // Meridian arcs run from latitude -1.4 to +1.4 rad and twist by sa·1.2,
                        // which gives them a spiral look.
                        float a = -1.4f + 2.8f * ii / 12f, ca = Mathf.Cos(a), sa = Mathf.Sin(a), th = a0 + rot * (1f - Mathf.Abs(sa)) + sa * 1.2f;
                        Vector3 c = groundc + new Vector3(ca * Mathf.Cos(th), -sa, ca * Mathf.Sin(th)) * rad;
                        if (ii > 0)
                            L(prev, c, _hw * .8f, _accent, .45f * Pp);
                        prev = c;
                    }
                }
                G(groundc, rad * 1.1f, _main, (0.12f + 0.12f * hold) * Pp);
                G(groundc, rad * 0.50f, _ghost, (0.08f + 0.20f * hold) * Pp);
                int n = N(22);
                for (int k = 0; k < 3; k++)
                    for (int i = 0; i < n; i++)
                    {
                        // The particle phase t runs 0..1 and wraps, while its radius shrinks from
                        // 1.30s to 0.35s, so particles spiral inward and restart at the rim. R
                        // seeds keep each particle stable between frames.
                        float t = Frac(R(k * 50 + i + 830) + _t * (0.35f + 0.5f * hold)); float ri = s * (1.30f - 0.95f * t);
                        float ph = k * TAU / 3f + t * 4.8f + _t * (1.8f + 2f * hold);
                        Vector3 pos = _O + UP * (0.45f * s) + new Vector3(Mathf.Cos(ph) * ri, Mathf.Sin(ph * 2f) * 0.04f * s, Mathf.Sin(ph) * ri);
                        if (i % 3 == 0)
                            G(pos, s * .05f, _main, .5f * t * Pp);
                        else
                            X(pos, _Ht * .012f, (i & 1) == 0 ? _core : _accent, (.4f + DISMISS * t) * Pp);
                    }
                Poly(_O + UP * (.45f * s), RT, FWD, .55f * s, 24, _t * 1.2f, _hw * 1.3f, _core, .7f * Pp);
                Poly(_O + UP * (.45f * s), RT, FWD, 1.32f * s, 30, -_t * DISMISS, _hw, _main, .5f * Pp);
            }

            // Departing: a twisted grid sheet at the far point rises along the flight vector,
            // with a particle swirl and a bright tip.
            if (off && far > 0.01f)
            {
                if (far < 0.99f && E(806, _centre))
                {
                    G(_centre, s * CONJURE, _white, DISMISS); G(_centre, s * .8f, _main, .30f);
                    L(groundc, _centre, _hw * 3f, _core, .10f, .8f); // the closing filament back to the low centre
                }
                // rise grows from 0 to 1.3s between ap 0.50 and 0.72, with a flicker laid over the
                // later part of the departure.
                float rise = 1.3f * s * Win(ap, 0.50f, 0.72f) * (1f + CORE_WHITE * Mathf.Sin(_t * 9f) * Win(ap, DISMISS, 0.8f));
                if (E(802, nearc))
                {
                    float hw0 = 1.80f * s, a = 0.5f * s; Vector3 tip;
                    for (int ring = 0; ring < 2; ring++)
                        for (int j = 0; j < P_WALL; j++)
                        {
                            float bo = (j / 10f * 2f - 1f) * hw0;
                            Vector3 pr = default;
                            for (int i = 0; i <= 14; i++)
                            {
                                float u = (i / 14f * 2f - 1f) * hw0;
                                // Pass 0 draws lines of constant v and pass 1 lines of constant u.
                                // Both passes use the same twist, so the two families cross on one
                                // warped grid.
                                float du = ring == 0 ? u : bo, dv = ring == 0 ? bo : u, rr = Mathf.Sqrt(du * du + dv * dv);
                                // Falloff 1/(1+(r/a)^2) is 1 at the sheet centre and 0.2 at r = 2a
                                // (a = 0.5s, so r = s), so the twist and the lift both concentrate
                                // in the middle of the sheet and the edges stay nearly flat.
                                float Fac = 1f / (1f + rr / a * (rr / a));
                                // The twist angle grows with time only through Fac, so the centre
                                // keeps winding while the rim barely turns. The rotation is in the
                                // (gL, gV) plane across the flight vector.
                                float dr = 1.4f * Fac + _t * .3f * Fac, x = du * Mathf.Cos(dr) - dv * Mathf.Sin(dr);
                                float y = du * Mathf.Sin(dr) + dv * Mathf.Cos(dr);
                                Vector3 c = nearc + gL * x + gV * y + tg * (rise * Fac);
                                float fc = Mathf.Clamp01(1f - rr / (hw0 * 1.15f));
                                if (i > 0)
                                    L(pr, c, _hw * (0.8f + DISMISS * Fac), Fac > 0.5f ? _core : _main, (DISMISS * fc * fc + .2f * Fac) * far);
                                pr = c;
                            }
                        }
                    tip = nearc + tg * rise;
                    int st = N(20);
                    for (int k = 0; k < 3; k++)
                        for (int i = 0; i < st; i++)
                        {
                            float t = Frac(R(k * 50 + i + 1830) + _t * .5f), ri = s * (1.10f - t), th = k * TAU / 3f + t * 4.8f + _t * 2.2f;
                            // The particle lift uses the same 1/(1+(r/a)^2) falloff as the sheet,
                            // so particles ride on its surface. A particle at r = s sits at 0.2 of
                            // the full rise.
                            Vector3 pos = nearc + (gL * Mathf.Cos(th) + gV * Mathf.Sin(th)) * ri + tg * (rise / (1f + ri / a * (ri / a)));
                            X(pos, _Ht * .013f, (i & 1) == 0 ? _core : _accent, (.4f + DISMISS * t) * far);
                        }
                    Poly(tip, gL, gV, .18f * s, NSH, 0f, _hw * 2.2f, _white, .95f * far);
                    Poly(nearc + tg * (rise * 0.7f), gL, gV, .45f * s, 20, _t * 1.2f, _hw * 1.2f, _main, .7f * far); // lift aura
                    G(tip, .28f * s, _core, .55f * far);
                    if (ap > 0.78f && ap < 0.95f)
                    { // closing flash at the tip
                        // o runs 0..1 over ap 0.78..0.95. The ring collapses to the tip while its
                        // opacity rises.
                        float o = (ap - 0.78f) / 0.17f;
                        Poly(tip, gL, gV, s * (1.4f * (1f - o)), 24, 0f, _hw * 2.5f, _white, .9f * o);
                        G(tip, s * (0.3f + 0.8f * Bump(o, DISMISS, 1f)), _white, .7f * Bump(o, 0.5f, 1f));
                    }
                }
            }

            // Tumbling shards orbiting the centre; their orbits tighten and speed up as the form vanishes.
            float vanish = off ? Win(ap, 0.55f, 0.85f) : 0f;
            for (int bi = 0; bi < 14; bi++)
            {
                // Shard orbit radius shrinks by up to 90% as vanish reaches 1, and angular speed
                // triples, so shards collapse into the centre. az tilts each orbit plane by at
                // most ±0.8 rad.
                float rr = s * (.70f + .8f * R(bi + 850)) * (1f - 0.25f * hold) * (1f - 0.9f * vanish), dd = DISMISS + .8f * R(bi + 860), az = (R(bi + 870) - .5f) * 1.6f, th = _t * dd * (1f + 2f * hold + 2f * vanish) + bi * .71f;
                // The orbit centre follows the same far blend as _centre, ending 0.3s beyond the
                // far point along the flight vector.
                Vector3 c = Vector3.Lerp(groundc, nearc + tg * (.3f * s), far) + (RT * Mathf.Cos(th) + (FWD * Mathf.Cos(az) + UP * Mathf.Sin(az)) * Mathf.Sin(th)) * rr;
                // Each shard is tested on its own with its own seed, so some shards can be skipped
                // while others draw.
                if (!E(880 + bi, c)) continue;
                float bs = s * (.05f + .06f * R(bi + 890)) * (1f - .5f * vanish); Quaternion q = Quaternion.AngleAxis(_t * (60f + 90f * R(bi + 900)) + bi * 40f, RandDir(bi + 910));
                // These four corners of a cube form a regular tetrahedron, and the six lines below
                // are its edges.
                Vector3 a = c + q * new Vector3(1, 1, 1) * bs, b = c + q * new Vector3(-1, -1, 1) * bs, d = c + q * new Vector3(-1, 1, -1) * bs, e = c + q * new Vector3(1, -1, -1) * bs;
                L(a, b, _hw * .8f, _core, .8f); L(a, d, _hw * .8f, _core, .8f); L(a, e, _hw * .8f, _main, .7f); L(b, d, _hw * .8f, _main, .7f); L(b, e, _hw * .8f, _main, .7f); L(d, e, _hw * .8f, _accent, DISMISS);
                G(c, bs * 2, _main, .2f);
            }

            // --- Around the body: ground ripples, swaying ghost echoes, a rune ring with two hands, sparks.
            if (E(804, _body))
            {
                float ring = _Ht * 0.42f;
                for (int k = 0; k < 3; k++)
                {
                    // Three ground ripples are staggered by a third of a period. Each grows from
                    // 0.30 to 1.50 of _Ht while fading out.
                    float u = Frac(_t * .5f + k / 3f), r = _Ht * (.30f + 1.20f * u);
                    Poly(_O + UP * (_Ht * .02f), RT, FWD, r, 22, 0f, _hw, _main, DISMISS * (1f - u));
                }
                for (int k = 1; k <= 3; k++)
                {
                    // Echo k sways k times as far and trails k·0.06·_Ht behind, so outer echoes
                    // lag and spread. Alpha drops by 0.11 for each echo.
                    float sway = Mathf.Sin(_t * 1.4f - k * DISMISS) * 0.18f * _Ht * k;
                    Vector3 o = RT * sway - FWD * (0.06f * _Ht * k);
                    float gal = (0.42f - 0.11f * k);
                    G(_head + o, _rH * 2f, _ghost, gal);
                    G(_body + o, _bw * 2.4f, _ghost, gal);
                }
                Vector3 rc = _O + UP * (_Ht * 1.25f) - FWD * (CORE_WHITE * _Ht);
                RuneRing(rc, RT, UP, ring, P_DISC, _t * .25f, _Ht * .03f, 820, 0.7f * p);
                L(rc, rc + (RT * Mathf.Cos(-_t * 2.2f) + UP * Mathf.Sin(-_t * 2.2f)) * (_Ht * .32f), _hw * 1.3f, _core, .9f * p);
                L(rc, rc + (RT * Mathf.Cos(-_t * CONJURE) + UP * Mathf.Sin(-_t * CONJURE)) * (_Ht * FADE_UPSET), _hw * 1.6f, _accent, .9f * p);
                for (int i = 0; i < P_DISC; i++)
                {
                    Vector3 center = _body + RandDir(i + 840) * (_Ht * 0.8f);
                    Vector3 axis = RandDir(i + 845) * (_Ht * FADE_UPSET);
                    X(center + axis * Mathf.Sin(_t * .9f + i), _Ht * .012f, (i & 1) == 0 ? _core : _accent, 0.8f);
                }
            }

            // --- Arrival: streaks growing along the flight line, bent around the low centre.
            if (!off && E(805, _body))
            {
                float Lc = 0.95f * s, drip = Win(ap, 0.05f, 0.30f);
                Vector3 lat = Vector3.Cross(UP, _tgt).normalized;
                for (int j = 0; j < 7; j++)
                {
                    float f0 = (j / 6f * 2f - 1f) * (0.9f * s), rel = (0.30f + 0.20f * (j % 3)) * s, u = Frac(_t * .55f + j * .17f);
                    Vector3 prev = default;
                    for (int i = 0; i <= 14; i++)
                    {
                        float w = i / 14f;
                        if (w > u) break; // this streak has not grown this far yet
                        // Each streak runs along _tgt from +1.5s ahead (w = 0) to -1.5s behind (w
                        // = 1) the low centre. It is offset sideways by f0 and vertically by rel -
                        // 0.3s.
                        Vector3 c = groundc + _tgt * ((1f - w) * 3f * s - 1.5f * s) + lat * f0 + UP * (rel - 0.3f * s), rr = c - groundc; float rl = rr.magnitude;
                        // Points closer than 1.6·Lc are pushed outward so the streak bends around
                        // the cage instead of passing through it. At rl = 0.2·Lc they land at
                        // 1.12·Lc, and from rl = 1.6·Lc on they keep their own distance. The rl >
                        // 0.0001 test avoids dividing by zero for a point exactly on the centre.
                        if (rl < Lc * 1.6f && rl > 0.0001f)
                            c = groundc + rr / rl * Mathf.Lerp(Lc * 1.12f, rl, Mathf.Clamp01((rl - Lc * 0.2f) / (Lc * 1.4f)));
                        if (i > 0)
                            L(prev, c, _hw * 1.1f, _core, (w / Mathf.Max(u, .001f)) * .85f * drip);
                        prev = c;
                    }
                }
            }
        }
        // ------------------------------------------------------------------
        // WINGED GULL
        //   A flattened body hovering above the origin with a keel line, glows, claws and two
        //   forward prongs; two pairs of flapping wings; eight trailing strands underneath.
        //   Planting lowers the hover and folds the wings down; dissolving speeds the flap,
        //   pulls some strands ahead and, in the standard render, sends rings out along the path.
        // ------------------------------------------------------------------
        private void Winged()
        {
            float s = _Ht * _sz * 0.90f;
            float ap = BodyAp(); bool dissolve = BodyOff();
            Frame(_O, _tgt);
            // planted and gone never both apply: one is zero whenever the other is active, so the
            // body offset below uses only one of them.
            float planted = dissolve ? 0f : Win(ap, 0.05f, 0.32f); // ease from hover to grounded
            float gone = dissolve ? Bump(ap, 0.25f, 0.95f) : 0f;   // rises and falls over the ride-off
            float bob = Mathf.Sin(_t * 1.3f) * 0.05f * s;
            // The flap rate rises while dissolving, and flap stays in 0..1 so it can scale the
            // blob sizes directly.
            float wf = dissolve ? 5f : 2.4f, flap = 0.5f + 0.5f * Mathf.Sin(_t * wf);
            // hover height eases down as it plants; drawn back while aloft, pushed forward on the ride-off.
            Vector3 body = _O + UP * (Mathf.Lerp(1.65f, 1.35f, planted) * s + bob) - _tgt * (Mathf.Lerp(.35f, 0f, planted) * s) + _tgt * (0.7f * s * gone);
            _centre = body - UP * (.3f * s);
            _muzzle = body - UP * (.2f * s) + _tgt * (.3f * s);
            Vector3 rt0 = _fr, up0 = _fu, ft0 = _ff;          // body frame (forward = the flown forward)
            // The blob widens and lengthens as flap drops and thickens as it rises, so the body
            // squashes out of phase with the wings.
            Blob(body, rt0 * (0.55f * s * (1f - .1f * flap)), up0 * (0.13f * s * (1f + .2f * flap)), ft0 * (0.42f * s * (1f - .1f * flap)), 18, 1f, 0.24f, NSH, 501);
            if (E(502, body))
            {
                Vector3 o0 = body + up0 * (.12f * s) + ft0 * (.38f * s);
                // The keel runs back from the front point in six steps of 0.14s, with a small sine
                // height change. o0 carries the previous point.
                for (int j = 1; j <= 6; j++)
                {
                    Vector3 c = body + up0 * ((.13f + .04f * Mathf.Sin(j * 1.2f)) * s) + ft0 * ((.38f - .14f * j) * s);
                    Rim(o0, c, _hw, .8f); G(c, s * .05f, _accent, CONJURE); o0 = c;
                }
                G(body - up0 * (.12f * s), s * (SLAM_L + .1f * flap), _ghost, .28f);
                G(body - up0 * (.18f * s), s * FADE_UPSET, _white, .30f * flap);
                for (int f = 0; f < 5; f++) { Vector3 D = body + ft0 * (CONJURE * s) + rt0 * ((f - 2) * .09f * s) + up0 * (.03f * s); Tw(D, s * (f == 2 ? .06f : .04f), _accent, 1f, f * CORE_WHITE); G(D, s * .05f, _accent, SLAM_L); }
                for (int sd = -1; sd <= 1; sd += 2)
                {
                    Vector3 a = body + ft0 * (.36f * s) + rt0 * (sd * .3f * s), b = a + ft0 * (FADE_UPSET * s) + rt0 * (sd * .06f * s) - up0 * (.05f * s), e = b - rt0 * (sd * .1f * s) - up0 * (.1f * s);
                    Bd(a, b, .04f * s, .025f * s, _core, .9f, _core, .8f); Bd(b, e, .025f * s, .004f * s, _core, .8f, _accent, DISMISS);
                    Tw(e, s * .03f, _white, .8f, sd * .2f);
                }
            }
            for (int pair = 0; pair < 2; pair++)
                for (int side = -1; side <= 1; side += 2)
                {   // port (-1) / starboard (+1), front pair then rear pair
                    Sail(body + rt0 * (side * (pair == 0 ? SLAM_L : .36f) * s) + ft0 * ((pair == 0 ? .08f : -.24f) * s), side, pair, (pair == 0 ? 1.25f : .85f) * s, (dissolve ? .4f : .26f) * s, dissolve ? 3.6f : 2f, planted, s);
                }
            // Eight trailing strands hang below the body; while dissolving, every third one is
            // drawn toward a point ahead of the form.
            Vector3 alt = _O + _tgt * (2f * s) + UP * (DISMISS * s);
            // The strands pull ahead between ap 0.42 and 0.58 and release again toward the end, so
            // pull is a plateau that falls back to 0.
            float pull = dissolve ? Win(ap, 0.42f, 0.58f) * (1f - Win(ap, 0.78f, 1f)) : 0f;
            for (int ok = 0; ok < 8; ok++)
            {
                float a0 = ok * TAU / 8f + 0.2f;
                Vector3 dir = rt0 * Mathf.Cos(a0) + ft0 * Mathf.Sin(a0);
                Vector3 prev = body - up0 * (.12f * s) + dir * (.24f * s);
                bool tie = dissolve && ok % 3 == 0;
                // Skipping the strand here skips its whole chain and its end glow.
                if (!E(540 + ok, prev)) continue;
                Vector3 tip = prev; float drag = 1.35f * s;
                for (int i = 1; i <= 9; i++)
                {
                    float u = i / 9f;
                    Vector3 a = prev - up0 * (u * drag) + (rt0 * Mathf.Sin(_t * 1.6f + i * .5f + ok) + ft0 * Mathf.Cos(_t * 1.3f + i * CONJURE + ok * 1.7f)) * (.09f * s * u);
                    // The fan-out grows along the strand as u^1.2 and widens when the form is
                    // planted.
                    a += dir * (Mathf.Pow(u, 1.2f) * (CORE_WHITE + DISMISS * planted) * s);   // the strands fan outward
                    // u·u weighting keeps the root attached while the strand tip is drawn toward
                    // alt.
                    if (tie) a = Vector3.Lerp(a, Vector3.Lerp(prev, alt, u), u * u * pull);
                    float w = (1.6f - 1.2f * u) * _hw;
                    L(tip, a, w * 2.6f, _main, .25f * (1f - .5f * u));
                    L(tip, a, w, _ghost, .85f * (1f - DISMISS * u));
                    if ((i & 1) == 0) G(a, s * .035f, _accent, .5f);
                    tip = a;
                }
                G(tip, s * .07f, _accent, .65f); Tw(tip, s * .035f, _white, .9f, ok * .1f);
            }
            // Standard render while dissolving: rings travel out ahead along the flight path.
            if (dissolve && Std)
            {
                // The ring sweep uses _al for _ea; the sweep is drawn only in the standard render.
                _ea = _al;
                Vector3 lat = Vector3.Cross(UP, _tgt).normalized;
                for (int k = 0; k < 3; k++)
                {
                    float u = Frac(_t * .9f + k / 3f);
                    // Each ring fades as it travels out, and the sweep fades in at the start of
                    // the ride-off and out at its end.
                    float fade = (1f - u) * .85f * Win(ap, .05f, .2f) * (1f - Win(ap, .85f, 1f));
                    if (fade < 0.02f) continue;
                    Vector3 rc = body - UP * (.2f * s) + _tgt * ((.3f + 2.4f * u) * s);
                    float rr = (.3f + .9f * u) * s;
                    Poly(rc, lat, UP, rr, 22, u * 3f, _hw * 2f, _core, fade);
                    Poly(rc, lat, UP, rr * 1.05f, 22, 0f, _hw * 6f, _main, fade * .2f);
                    for (int i = 0; i < 5; i++)
                        X(rc + (lat * Mathf.Cos(i * 1.25f + k) + UP * Mathf.Sin(i * 1.25f + k)) * rr, _Ht * .014f, _white, fade);
                }
            }
        }

        // One wing: six spars fanning from the root, flapping in a travelling wave and folding
        // down as the form plants, with edge arcs and glows between neighbouring spars.
        private void Sail(Vector3 root, int side, int pair, float span, float amp, float hz, float planted, float S)
        {
            // Each of the four wings gets its own seed, one per pair and side, so E can cull wings
            // separately and their flecks differ.
            int seed = 560 + pair * 20 + (side > 0 ? P_ORBIT : 0);
            if (!E(seed, root)) return;
            Vector3 prev = default, inner = default;
            for (int i = 0; i < 6; i++)
            {
                // Spar angles run from 0.62 rad forward to -0.95 rad back. side mirrors the right
                // axis so both wings sweep the same way.
                float v = Mathf.Lerp(.62f, -.95f, i / 5f);    // leading edge sweeping back to the trailing tip
                float lv = span * (.62f + .38f * Mathf.Cos(v * .8f));    // trailing spars shorter
                Vector3 hv = _fr * (side * Mathf.Cos(v)) + _ff * Mathf.Sin(v), hub = root, hub2 = root;
                for (int k = 1; k <= 4; k++)
                {
                    // The phase lag along u, by pair and by spar index makes the flap travel
                    // outward and back across the wing as a wave. Amplitude grows as u^1.4, so the
                    // root barely moves.
                    float u = k / 4f, dip = amp * Mathf.Pow(u, 1.4f) * Mathf.Sin(_t * hz - u * 2.6f - pair * 1.3f - i * FADE_UPSET);
                    // Planting shortens each spar by 35% and droops its outer part by up to 0.95·S
                    // at the tip, which folds the wing down.
                    Vector3 c = root + hv * (lv * u * (1f - .35f * planted)) + UP * dip - UP * (planted * u * u * .95f * S) - hv * (planted * u * u * .15f * S);
                    if (i == 0) Rim(hub, c, _hw, .95f);     // the leading spar
                    else L(hub, c, _hw * (1.1f - .15f * k), _core, .75f);    // the other spars, narrowing outward
                    // hub2 keeps the mid-spar point so that neighbouring spars can share inner
                    // glows.
                    if (k == 2) hub2 = c;
                    hub = c;
                }
                G(Vector3.Lerp(root, hub, .55f), lv * .3f, _main, .16f);  // a glow along each spar
                if ((i & 1) == 1) Y(hub2, S * .04f, seed + i, _core, .8f);    // and a fleck at mid-spar
                if (i > 0)
                {
                    Vector3 scap = (prev + hub) * .5f, wt = scap + (root - scap) * .12f;      // the edge between neighbouring spars, pulled slightly toward the root
                    Rim(prev, wt, _hw * .9f, .8f); Rim(wt, hub, _hw * .9f, .8f);
                    G((inner + hub2) * .5f, lv * .24f, _ghost, .14f); G((prev + hub + root) / 3f, lv * .28f, _main, .12f);
                }
                Tw(hub, S * .03f, _white, .75f, i * CORE_WHITE + side);
                float sp = Frac(_t * DISMISS + i * .17f + pair * CONJURE); X(hub - _ff * (sp * .5f * S) - UP * (sp * .2f * S), _Ht * .011f, (i & 1) == 0 ? _core : _accent, .8f * Mathf.Sin(sp * PI));
                prev = hub;
                inner = hub2;
            }
            // a pale sweep line running out across the wing, fading as it plants
            float wp = Frac(_t * .5f + pair * .3f);
            // The sweep line's ends use the same 0.62 and -0.95 angles as the first and last
            // spars, so it spans the wing.
            Vector3 wA = root + (_fr * (side * Mathf.Cos(.62f)) + _ff * Mathf.Sin(.62f)) * (span * wp * .8f);
            Vector3 wB    = root + (_fr * (side * Mathf.Cos(-.95f)) + _ff * Mathf.Sin(-.95f)) * (span * wp * .7f);
            L(wA, wB, _hw * 1.4f, _white, .5f * (1f - planted));
        }


        /// <summary>The `u`-th point (0..1) along a rising coil below the origin: the defender's
        /// coil is tighter and winds more turns than the attacker's.</summary>
        private Vector3 CoilAt(float u, bool def)
        {
            float r = _Ht * _sz * 0.85f;
            // The time phase winds the coil, and u adds 2.3 or 1.8 turns over its length.
            float turns = def ? 2.3f : 1.8f, th = _t * (def ? 1.5f : SLAM_L) + CONJURE + u * TAU * turns;
            float rad = r * (def ? 0.78f - .08f * u : 0.98f - .18f * u);
            // Height rises with u and has a small ripple. It is negated below, so the coil
            // descends from the origin.
            float alt = r * (def ? .12f + 1.6f * u : .20f + 1.8f * u) + Mathf.Sin(_t * 1.6f + u * 6f) * .07f * r;
            return _O + new Vector3(Mathf.Cos(th) * rad, -alt, Mathf.Sin(th) * rad * .92f);
        }
    }
}
