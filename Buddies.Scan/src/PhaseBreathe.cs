/*
 * Gesture and sensor mini-games, each registered under a ScanPhase key and driven frame by frame.
 * Enter sets the goal Need, and Tick turns pointer input or sensor readings from R into a running
 * count. Tick then converts that count to Prog and raises Done once the goal is met, while Draw
 * renders the same count. Boost and FxCount expose the count to outside callers, and AutoPlay
 * steers a ScanBot, writing simulated inputs into bot.V so a phase can finish unattended. The
 * sensor phases write another phase's key, or an empty string, into SwapTo when a sense reports
 * dead or stays unseen too long.
 */
using System;
using UnityEngine;

namespace Buddies.Scan
{
    // ---- breath ------------------------------------------------------------------
    // Circle the breathing orb with the finger, in either direction. Only a moderate pace counts toward the goal.
    [ScanPhase("soothe")]
    public sealed class PbSoothe : Phase
    {
        /// <summary>
        /// TAU is one full turn in radians, used both for unwrapping angle steps and for sizing the
        /// goal.
        /// </summary>
        const float W = 300f, H = 310f, TAU = Mathf.PI * 2f;

        /// <summary>
        /// _acc is the total angle swept by counted moves, _lastA the pointer angle on the previous
        /// frame, and _fx the time in milliseconds of the last "gently" flash.
        /// </summary>
        float _acc, _t, _lastA, _fx;
        bool _hasLastA, _fxSet;
        float _bt, _ba;

        /// <summary>
        /// The goal is two and a half turns, about 15.71 rad of counted circling.
        /// </summary>
        public override void Enter() { Need = TAU * 2.5f; }

        public override void Tick(float dt)
        {
            _t += dt;
            PointerState p = R.Ptr;
            if (p.down)
            {
                // The angle is measured around (150, 142.6), the same centre Draw uses for the orb
                // and its progress ring.
                float a = Mathf.Atan2(p.y - 142.6f, p.x - 150f);
                if (_hasLastA)
                {
                    float da = a - _lastA;
                    // Unwrapping keeps a crossing of the ±π seam small: going from 3.1 to -3.1
                    // gives -6.2, which becomes +0.083 rad instead of nearly a full turn.
                    if (da > Mathf.PI) da -= TAU;
                    if (da < -Mathf.PI) da += TAU;
                    // The floor on dt keeps a zero-length frame from dividing by zero.
                    float rate = Mathf.Abs(da) / Mathf.Max(dt, 0.001f);           // rad / s
                    // Only 0.5–4.2 rad/s counts; for example 0.05 rad in 0.016 s is about 3.1
                    // rad/s and is added. Rates below 0.5, or between 4.2 and 6.5, neither count
                    // nor warn.
                    if (rate > 0.5f && rate < 4.2f)
                    {
                        _acc += Mathf.Abs(da);
                        // About one counted frame in ten reports the angle and rate, scaled by
                        // 100, as integers.
                        if (R.Rnd() < 0.1f) R.PushRaw((int)(a * 100f), (int)(rate * 100f));
                    }
                    else if (rate >= 6.5f)                                         // sweeping too fast — settle quietly
                    {
                        // R.Time is converted to milliseconds so the flash can be throttled to one
                        // every 900 ms; _fxSet lets the very first fast sweep flash at once.
                        float rms = R.Time * 1000f;
                        if (!_fxSet || rms - _fx > 900f) { _fxSet = true; _fx = rms; R.FlashMsg("gently…"); }
                    }
                }
                _lastA = a;
                _hasLastA = true;
            }
            else _hasLastA = false;
            Prog = Mathf.Clamp01(_acc / Need);
            if (Prog >= 1f) Done = true;
        }

        static void DashedArc(StageCanvas c, float x, float y, float r, float a0, float a1, Color col, float lw,
                              float dash, float gap, float offset)
        {
            // The dash pattern is laid out along arc length, and each dash is converted back to
            // angles by dividing by r.
            float arc = r * (a1 - a0);
            if (arc <= 0f || dash <= 0f) return;
            float period = dash + gap;
            // `offset` scrolls the pattern.
            float d = -((offset % period + period) % period);
            while (d < arc)
            {
                // Each dash is clipped to [0, arc], so partial dashes at either end still draw.
                float s = Mathf.Max(0f, d), e = Mathf.Min(arc, d + dash);
                if (e > s) c.StrokeArc(x, y, r, a0 + s / r, a0 + e / r, col, lw);
                d += period;
            }
        }

        public override void Draw(StageCanvas c, float t)
        {
            R.Cluster(150f, 142.6f, 34f, 0.3f + Prog * 0.7f, 0.5f + Prog * 0.25f, t);
            if (Prog > 0f)
            {
                c.Save();
                c.Glow = 0.6f;
                // The ring grows from angle 0 to TAU·Prog at the same 62 radius the bot circles.
                // The offset -t·30 scrolls the dashes at 30 units per second.
                DashedArc(c, 150f, 142.6f, 62f, 0f, TAU * Prog, new Color(1f, 0.8392157f, 0.627451f, 0.25f + Prog * 0.5f), 3f, 6f, 10f, -t * 30f);
                c.Restore();
            }
            PointerState p = R.Ptr;
            if (p.down)
            {
                c.Save();
                c.Glow = 0.8f;
                c.FillCircle(p.x, p.y, 5f, Hex.C("#ffe7c8"));
                c.Restore();
                if (R.Rnd() < 0.2f) R.VGlint(p.x + (R.Rnd() - 0.5f) * 14f, p.y + (R.Rnd() - 0.5f) * 14f, "#ffe2b0");
            }
        }

        /// <summary>
        /// With Need ≈ 15.71 each fifth is about 3.14 rad, so _acc = 7.0 yields 2 sparks.
        /// </summary>
        public override int FxCount => (int)(_acc / (Need / 5f));               // a spark per fifth of the goal

        public override bool Boost(float frac)
        {
            // Returns false once the goal is reached, so the caller can tell whether the boost was
            // applied.
            if (Done || _acc >= Need) return false;
            // The clamp caps the credit at Need, so the next Tick sets Prog to exactly 1 and marks
            // the phase done.
            _acc = Mathf.Min(Need, _acc + Need * frac);                          // adds a share of the goal
            return true;
        }

        public override ClusterHint Cluster => ClusterHint.At(150f, 142.6f, 34f, 0.8f);

        public override void AutoPlay(ScanBot bot, float t, float dt)           // a steady ~2 rad/s round
        {
            _bt += dt;
            // When not pressed, the bot presses at the top of the 62-radius circle (angle -π/2)
            // and waits for the next call before moving.
            if (!bot.Down) { _ba = -Mathf.PI / 2f; bot.Press(150f + Mathf.Cos(_ba) * 62f, 142.6f + Mathf.Sin(_ba) * 62f); return; }
            // 2 rad/s sits inside the counted band at any frame rate, because the per-frame step
            // scales with dt.
            _ba += 2f * dt;                                                     // 2 rad/s — comfortably inside the 0.5–4.2 band
            bot.MoveTo(150f + Mathf.Cos(_ba) * 62f, 142.6f + Mathf.Sin(_ba) * 62f);
        }
    }

    // ---- still -------------------------------------------------------------------
    // Keep the phone still for ~8 s while motion is sensed. A shake sets the count back a little.
    [ScanPhase("still")]
    public sealed class PbStill : Phase
    {
        const float W = 300f, H = 310f;

        /// <summary>
        /// _got holds seconds of still time, _deadT the time without motion readings, _rippleT the
        /// remaining life of the ripple drawing, and _fx the time of the last warning.
        /// </summary>
        float _got, _t, _deadT, _rippleT, _fx;
        bool _fxSet;
        float _bt;

        /// <summary>
        /// The goal is eight seconds of gathered stillness.
        /// </summary>
        public override void Enter() { Need = 8f; }

        public override void Tick(float dt)
        {
            _t += dt;
            _rippleT = Mathf.Max(0f, _rippleT - dt);
            SenseStatus m = R.Mot;
            // With motion sensing reported dead, the phase hands over to "cradle" and stops the
            // tick there.
            if (m.Dead) { SwapTo = "cradle"; return; }                        // no motion sense
            // After a 5 s grace period, time without motion readings accumulates; a single seen
            // reading resets it.
            if (_t > 5f && !m.Seen) _deadT += dt; else _deadT = 0f;
            // More than 3 s unseen sets SwapTo to an empty string and skips the rest of the tick.
            if (_deadT > 3f) { SwapTo = ""; return; }
            // The shake value is read before it is damped, so this frame is judged on the undamped
            // level. The decay is 0.8 per second, so 0.45 drops below 0.1 in about 0.44 s.
            float shake = R.V.pbShake;
            R.V.pbShake = Mathf.Max(0f, R.V.pbShake - dt * 0.8f);             // damps on its own
            // Shake between 0.1 and 0.45 neither adds nor removes time.
            if (shake > 0.45f)                                                // a ripple: sets the count back
            {
                // The 1.2 s penalty applies on every tick the shake stays above 0.45, so a
                // sustained shake drains the count quickly; the floor stops it at zero.
                _got = Mathf.Max(0f, _got - 1.2f);
                _rippleT = 1.1f;
                // The ripple warning is throttled to one every 1.6 s of phase time.
                if (!_fxSet || _t - _fx > 1.6f) { _fxSet = true; _fx = _t; R.SoftWarn("a ripple — be still…"); }
            }
            else if (m.Seen && shake < 0.1f)                                  // gathering stillness
            {
                _got += dt;
                // A report fires each time _got crosses a half-second mark: going from 1.49 to
                // 1.51 turns the doubled value's integer part from 2 to 3.
                if ((int)(_got * 2f) != (int)((_got - dt) * 2f)) R.PushRaw((int)(shake * 1000f), (int)(R.Time * 1000f) % 100000);
            }
            Prog = Mathf.Clamp01(_got / Need);
            if (Prog >= 1f) Done = true;
        }

        public override void Draw(StageCanvas c, float t)                      // bridge + cluster + ring build + ripple ring + text
        {
            // The bridge sits at 58% of the height, y ≈ 179.8, and the cluster, its reflection and
            // the progress ring are placed relative to it.
            float bridgeY = H * 0.58f;
            c.Line(24f, bridgeY, W - 24f, bridgeY, Hex.C("#c9dcf5"), 1.4f);                          // the bridge
            R.Cluster(150f, bridgeY - 44f, 30f, 0.3f + Prog * 0.6f, 0.25f + Prog * 0.25f, t);        // the cluster, resting
            c.Save();
            c.Alpha *= 0.16f;
            c.GlowDisc(150f, bridgeY + 44f, 27f, Hex.C("#dfe9f7"), 2f);                              // …reflected beneath it
            c.Restore();
            if (_rippleT > 0f)                                                                        // disturbance, spreading and fading
            {
                // rp grows from 0 to 1.1 as the ripple ages, so the ellipse widens from 20×5 while
                // its alpha falls with _rippleT.
                float rp = 1.1f - _rippleT;
                c.StrokeEllipse(150f, bridgeY, 20f + rp * 120f, 5f + rp * 26f, 0f, new Color(0.4862745f, 0.8392157f, 0.8156863f, _rippleT * 0.6f), 1.6f);
            }
            if (Prog > 0f)                                                          // stillness gathering
            {
                c.Save();
                c.Glow = 0.7f;
                // The progress ring starts at the top (-π/2) and sweeps Prog of a full turn.
                c.StrokeArc(150f, bridgeY + 60f, 26f, -Mathf.PI / 2f, -Mathf.PI / 2f + Mathf.PI * 2f * Prog,
                            Hex.C("#7cd6d0"), 3f);
                c.Restore();
            }
            c.Text(150f, bridgeY + 100f, _rippleT > 0f ? "shhh…" : "stillness gathers", 10f, Hex.C("#cfe2ff"), Align.Center, false);
        }

        /// <summary>
        /// FxCount is the whole seconds gathered so far.
        /// </summary>
        public override int FxCount => (int)_got;

        public override bool Boost(float frac)
        {
            if (Done || _got >= Need) return false;
            _got = Mathf.Min(Need, _got + Need * frac);
            return true;
        }

        public override ClusterHint Cluster => ClusterHint.At(150f, H * 0.58f - 44f, 30f, 0.8f);

        /// <summary>
        /// The bot releases the pointer and feeds a shake of 0.02, under the 0.1 limit, so every
        /// tick with motion seen adds time.
        /// </summary>
        public override void AutoPlay(ScanBot bot, float t, float dt) { _bt += dt; if (bot.Down) bot.Release(); bot.V.pbShake = 0.02f; bot.V.pbTilt = 0f; bot.V.beta = 2f; }
    }

    // ---- catch the sunbeam --------------------------------------------------------
    // Hold the camera's light level inside a slowly drifting band for ~9 s. Stay out of it too long and a hint
    // says whether it is too bright or too dark.
    [ScanPhase("sunbeam")]
    public sealed class PbSunbeam : Phase
    {
        const float W = 300f, H = 310f;

        /// <summary>
        /// _stress is time spent out of the band and drives the too-bright or too-dark hint.
        /// </summary>
        float _got, _t, _deadT, _stress;
        float _bt;

        public override void Enter() { Need = 9f; }

        /// <summary>
        /// The band centre swings between 0.24 and 0.56 with a period of 2π/0.28 ≈ 22.4 s, and the
        /// band is ±0.15 wide; at t = 0 it is 0.25–0.55.
        /// </summary>
        void Band(float t, out float lo, out float hi)       // the drifting target band
        {
            float bc = 0.40f + 0.16f * Mathf.Sin(t * 0.28f); // clamped to 0.06–0.95
            lo = Mathf.Max(0.06f, bc - 0.15f); hi = Mathf.Min(0.95f, bc + 0.15f);
        }

        public override void Tick(float dt)
        {
            _t += dt;
            SenseStatus c = R.Cam;
            // With the camera reported dead, the phase hands over to "sunlitdrift".
            if (c.Dead) { SwapTo = "sunlitdrift"; return; }
            // After a 6 s grace period, 5 s without camera readings sets SwapTo to an empty
            // string.
            if (_t > 6f && !c.Seen) _deadT += dt; else _deadT = 0f;
            if (_deadT > 5f) { SwapTo = ""; return; }
            Band(_t, out float lo, out float hi);
            float lv = R.V.camLevel;
            // The bounds are strict, so a level exactly on lo or hi counts as outside.
            if (lv > lo && lv < hi)
            {
                // Time in the band also drains stress at the same rate it built up.
                _got += dt; _stress = Mathf.Max(0f, _stress - dt);
                // The same integer-crossing test as in the still phase, scaled by four, reports
                // about four times per second of held time.
                if ((int)(_got * 4f) != (int)((_got - dt) * 4f)) R.PushRaw((int)(lv * 1000f), (int)(R.Time * 1000f) % 100000);
            }
            else if (c.Seen && _t > 2f) { _stress += dt; if (_stress > 2.2f) { _stress = 0f; R.FlashMsg(lv >= hi ? "too bright — it flinches from the flood" : "too dark — the signal starves"); } }
            Prog = Mathf.Clamp01(_got / Need);
            if (Prog >= 1f) Done = true;
        }

        void Beam(StageCanvas c, float warm, float yEnd)      // a widening beam down from the ceiling
        {
            // The beam is drawn relative to the current origin, so the caller translates x to the
            // centre first.
            if (warm <= 0f) return;
            float edge = H * 0.50f;
            int n = 16;
            for (int i = 0; i < n; i++)
            {
                // The beam is cut into 16 horizontal slices from 0 to yEnd. Each slice is a
                // trapezoid whose half-width grows linearly from 14 to 44.
                float y0 = yEnd * (i / (float)n), y1 = yEnd * ((i + 1) / (float)n);
                float w0 = 14f + 30f * (y0 / yEnd), w1 = 14f + 30f * (y1 / yEnd);
                float aMid = (y0 + y1) * 0.5f;
                // Alpha falls linearly toward edge = 155: with yEnd = 130.2 the last slice's
                // midpoint is about 126, giving 0.25·warm·0.19.
                float a = 0.25f * warm * (1f - aMid / edge);                       // fades toward the edge
                // The single _q buffer is refilled for every slice before it is drawn.
                _q[0] = new Vector2(-w0, y0); _q[1] = new Vector2(w0, y0);
                _q[2] = new Vector2(w1, y1);  _q[3] = new Vector2(-w1, y1);
                c.FillPoly(_q, new Color(1f, 0.9254902f, 0.74509805f, a));
            }
        }

        public override void Draw(StageCanvas c, float t)
        {
            Band(_t, out float lo, out float hi);
            float lv = R.V.camLevel;
            // Levels 0..1 map to y 248..8, so a band of 0.25–0.55 draws from y 116 with height 72.
            float tY = 248f - hi * 240f, tH = 248f - lo * 240f - tY;
            c.FillRect(40f, tY, 220f, tH, Hex.C("#395948"));
            c.StrokeRect(40f, tY, 220f, tH, Hex.C("#9fe8c0"), 2f);
            // The indicator is clamped to the meter, so out-of-range readings pin it to the top or
            // bottom.
            float iy = 248f - Mathf.Clamp(lv, 0f, 1f) * 240f;
            bool on = lv > lo && lv < hi;
            c.Save();
            if (on) c.Glow = 0.6f;
            c.Line(46f, iy, W - 46f, iy, Hex.C(on ? "#9fe8c0" : "#ffd9a0"), 2.5f);
            c.Restore();
            // warm is 0 at a level of 0.05 or below and reaches 1 at about 0.764.
            float warm = Mathf.Clamp01((lv - 0.05f) * 1.4f);
            c.Save(); c.Translate(W / 2f, 0f); Beam(c, warm, H * 0.42f); c.Restore();     // the live beam from the ceiling
            if (on && R.Rnd() < 0.12f) R.VGlint(W / 2f + (R.Rnd() - 0.5f) * 70f, H * (0.2f + R.Rnd() * 0.2f), "#ffe2b0");
            R.Cluster(150f, H * 0.36f, 34f, 0.3f + Prog * 0.7f, 0.25f + Prog * 0.25f, t);
            c.Text(150f, iy - 8f, "the light", 10f, Hex.C("#cfe2ff"), Align.Center, false);
        }

        public override int FxCount => (int)_got;

        public override bool Boost(float frac)                                 // caught in the sunlight, it counts
        {
            if (Done || _got >= Need) return false;
            _got = Mathf.Min(Need, _got + Need * frac);
            return true;
        }

        public override ClusterHint Cluster => ClusterHint.At(150f, H * 0.36f, 34f, 0.8f);

        /// <summary>
        /// The bot evaluates the band at _t + dt, one step ahead of _t, and holds the centre with a
        /// ±0.01 wobble, far inside the ±0.15 half-width.
        /// </summary>
        public override void AutoPlay(ScanBot bot, float t, float dt) { _bt += dt; if (bot.Down) bot.Release(); Band(_t + dt, out float lo, out float hi); bot.V.camLevel = (lo + hi) * 0.5f + 0.01f * Mathf.Sin(_bt * 1.7f); bot.V.hue = 42f; bot.V.sat = 0.35f; }

        readonly Vector2[] _q = new Vector2[4];
    }

    // ---- sunlit drift -------------------------------------------------------------
    // Tilt the phone back and forth in a gentle swing while the light is in range; each calm half-swing in the
    // light counts. Swinging too hard or too fast, or a shake, startles it and costs a swing.
    [ScanPhase("sunlitdrift")]
    public sealed class PbSunlitDrift : Phase
    {
        const float W = 300f, H = 310f;

        /// <summary>
        /// _ang, _vel and _target describe a simulated pendulum driven by tilt, not the raw sensor.
        /// </summary>
        float _ang, _vel, _target;                    // radians
        /// <summary>
        /// _lastCross is the R.Time of the previous zero crossing, and _peak the largest |angle|
        /// seen since then.
        /// </summary>
        float _lastCross, _peak;
        float _t, _deadT, _litT, _st, _fx, _bt;       // litT: the light is held for 1.5 s after leaving the band
        /// <summary>
        /// _swings counts accepted half-swings, and _lastSign remembers which side the pendulum was
        /// last on.
        /// </summary>
        int _swings, _lastSign;
        bool _stSet, _fxSet;

        public override void Enter() { Need = 5f; }

        /// <summary>
        /// NeedN is the pip count: Need rounded, and never less than one.
        /// </summary>
        int NeedN => Mathf.Max(1, Mathf.RoundToInt(Need));

        public override void Tick(float dt)
        {
            _t += dt;
            SenseStatus c = R.Cam, m = R.Mot;
            // A dead camera sends play to "rock" if motion still works, otherwise to "cradle".
            if (c.Dead) { SwapTo = m.Dead ? "cradle" : "rock"; return; }          // no light sense
            if (m.Dead) { SwapTo = c.Dead ? "cradle" : "sunbeam"; return; }       // no motion sense
            // After a 6 s grace period, if either sense stays unseen for over 3.5 s, the phase
            // moves to one that uses whichever sense is still seen.
            if (_t > 6f && (!m.Seen || !c.Seen)) _deadT += dt; else _deadT = 0f;
            if (_deadT > 3.5f) { SwapTo = c.Seen ? "sunbeam" : m.Seen ? "rock" : "cradle"; return; }

            float lv = R.V.camLevel;
            // A level in 0.22–0.95 keeps the light held for 1.5 s; outside that range the hold
            // counts down.
            if (lv > 0.22f && lv < 0.95f) _litT = 1.5f; else _litT = Mathf.Max(0f, _litT - dt);

            // The shake is damped here at 0.8 per second before testing, so a single jolt above
            // 0.6 startles only briefly.
            R.V.pbShake = Mathf.Max(0f, R.V.pbShake - dt * 0.8f);
            if (R.V.pbShake > 0.6f) Startle();                                    // a shake startles

            // Tilt is clamped to ±1 and scaled to a target of ±0.65 rad.
            _target = Mathf.Clamp(R.V.pbTilt, -1f, 1f) * 0.65f;                   // target angle from the tilt
            // This is a damped spring with stiffness 6 and damping 1.6, giving a natural frequency
            // of about 2.45 rad/s. A velocity near 9 rad/s alone already pushes the acceleration
            // past the 14 limit.
            float acc = (_target - _ang) * 6f - _vel * 1.6f;                      // spring pull
            if (Mathf.Abs(acc) > 14f) { Startle(); acc = Mathf.Clamp(acc, -14f, 14f); }   // a sharp change startles, too
            // Velocity is updated before angle, so the angle step uses the new velocity.
            _vel += acc * dt;
            _ang += _vel * dt;
            _peak = Mathf.Max(_peak, Mathf.Abs(_ang));

            // A ±0.02 rad dead zone keeps jitter near the centre from counting as crossings;
            // inside it, _lastSign keeps the previous side.
            int sign = (_ang > 0.02f) ? 1 : (_ang < -0.02f) ? -1 : 0;
            if (sign != 0 && _lastSign != 0 && sign != _lastSign)
            {
                float rms = R.Time;
                float halfPeriod = rms - _lastCross;
                // A half-swing counts only when there is an earlier crossing, the half-period is
                // 0.55–2.6 s and the peak is 0.16–0.78 rad. The bot's 0.4 Hz swing gives a
                // half-period of 1.25 s.
                if (_lastCross > 0f && halfPeriod > 0.55f && halfPeriod < 2.6f && _peak > 0.16f && _peak < 0.78f)
                {
                    // A valid swing scores only while the light hold is active. Otherwise a
                    // dark-swing message is shown at most every 2.2 s.
                    if (_litT > 0f)
                    {
                        _swings++;
                        R.PushRaw((int)(halfPeriod * 1000f), (int)(lv * 1000f));
                        R.Buzz(8);
                    }
                    else if (!_fxSet || _t - _fx > 2.2f) { _fxSet = true; _fx = _t; R.FlashMsg("they sway in the dark… find the light"); }
                }
                else if (_lastCross > 0f)
                {
                    // Out-of-window swings startle only when too big (≥ 0.78) or too quick (≤ 0.4
                    // s); one at 0.5 s with a modest peak is simply ignored.
                    if (_peak >= 0.78f || halfPeriod <= 0.4f) Startle();           // swung too hard or too fast: scattered
                }
                // Every crossing resets the reference time and peak, whether or not it counted.
                _lastCross = rms;
                _peak = 0f;
            }
            if (sign != 0) _lastSign = sign;

            Prog = Mathf.Clamp01(_swings / Need);
            if (_swings >= Need) Done = true;
        }

        /// <summary>
        /// Startle is throttled to one per 900 ms. Each one removes a swing, stopping at zero, and
        /// shows a warning.
        /// </summary>
        void Startle()                                                            // throttled: one flinch at a time
        {
            float ms = R.Time * 1000f;
            if (_stSet && ms - _st < 900f) return;
            _stSet = true; _st = ms; _swings = Mathf.Max(0, _swings - 1);
            R.SoftWarn("too rough — the fragments scatter… slower");
        }

        void Beam(StageCanvas c, float warm, float yEnd)                          // a widening beam down from the ceiling
        {
            if (warm <= 0f) return;
            float edge = H * 0.50f;
            int n = 16;
            for (int i = 0; i < n; i++)
            {
                float y0 = yEnd * (i / (float)n), y1 = yEnd * ((i + 1) / (float)n);
                float w0 = 14f + 30f * (y0 / yEnd), w1 = 14f + 30f * (y1 / yEnd);
                float aMid = (y0 + y1) * 0.5f;
                float a = 0.25f * warm * (1f - aMid / edge);                       // fades toward the edge
                _q[0] = new Vector2(-w0, y0); _q[1] = new Vector2(w0, y0);
                _q[2] = new Vector2(w1, y1);  _q[3] = new Vector2(-w1, y1);
                c.FillPoly(_q, new Color(1f, 0.9254902f, 0.74509805f, a));
            }
        }

        public override void Draw(StageCanvas c, float t)                          // the beam from the ceiling, the swinging arc, the light meter
        {
            float lv = R.V.camLevel;
            bool lit = _litT > 0f;
            float cx = W / 2f, cy = H * 0.36f;                  // the pivot
            float warm = Mathf.Clamp01((lv - 0.05f) * 1.4f);
            c.Save();
            c.Translate(cx, 0f);
            // The beam pivots at the top centre and turns by half the pendulum angle, in the
            // opposite sense.
            c.Rotate(-_ang * 0.5f);                             // the beam sways half as much
            Beam(c, warm, H * 0.44f);                           // the light itself, from the ceiling
            c.Restore();
            c.Save();
            c.Translate(cx, cy);
            c.Rotate(_ang);                                     // swings on its pivot
            c.StrokeArc(0f, 30f, 74f, 0.35f, Mathf.PI - 0.35f, Hex.C("#c9b8dc"), 2f);   // the hanger holding it
            c.Glow = 0.5f;
            c.StrokeArc(0f, 30f, W * 0.22f, 0.5f, Mathf.PI - 0.5f, Hex.C("#e3dcff"), 6f);
            c.Restore();
            // The cluster rides the pendulum at radius W·0.22 = 66 from the pivot: at angle 0 it
            // sits at (150, 177.6), matching the Cluster hint below.
            R.Cluster(cx - W * 0.22f * Mathf.Sin(_ang), cy + W * 0.22f * Mathf.Cos(_ang), 26f, 0.3f + Prog * 0.5f, 0.25f + Prog * 0.3f, t);
            if (lit && R.Rnd() < 0.16f) R.VGlint(cx + (R.Rnd() - 0.5f) * 90f, cy + R.Rnd() * 60f, "#ffe2b0");
            c.FillRect(60f, H * 0.78f, 180f, 7f, Hex.C("#2a2230"));
            // The meter fill is proportional to the clamped light level over a 180-wide track.
            float fw = Mathf.Clamp01(lv) * 180f;
            c.Save();
            if (lit) c.Glow = 0.5f;
            if (fw > 0f) c.FillRect(60f, H * 0.78f, fw, 7f, Hex.C(lit ? "#9fe8c0" : "#ffd9a0"));
            c.Restore();
            c.Text(150f, H * 0.75f, lit ? "sunlit — the drift counts" : "find the light…", 10f, Hex.C("#cfe2ff"), Align.Center, false);
            StageDraw.Pips(c, _swings, NeedN, H * 0.90f);
        }

        public override int FxCount => _swings;

        /// <summary>
        /// frac is ignored; each accepted boost adds exactly one swing.
        /// </summary>
        public override bool Boost(float frac)                                // a clear sunlit swing counts outright
        {
            if (Done || _swings >= Need) return false;
            _swings++;
            return true;
        }

        public override ClusterHint Cluster => ClusterHint.At(150f - 66f * Mathf.Sin(_ang), H * 0.36f + 66f * Mathf.Cos(_ang), 26f, 0.8f);

        public override void AutoPlay(ScanBot bot, float t, float dt)           // a gentle swing, comfortably inside the band
        {
            _bt += dt;
            if (bot.Down) bot.Release();
            // The amplitude ramps to 0.40 over 1.5 s, giving a target of 0.26 rad. At 0.4 Hz that
            // produces peaks and half-periods inside the scoring window, with the light held at
            // 0.5 ± 0.03.
            float amp = 0.40f * Mathf.Min(1f, _bt / 1.5f);                       // ramps in: no startle
            bot.V.pbTilt = amp * Mathf.Sin(_bt * Mathf.PI * 2f * 0.4f);
            bot.V.beta = 35f; bot.V.pbShake = 0f;
            bot.V.camLevel = 0.5f + 0.03f * Mathf.Sin(_bt * 0.9f);               // the light level
            bot.V.hue = 42f; bot.V.sat = 0.35f;
        }

        readonly Vector2[] _q = new Vector2[4];
    }

    // ---- tuck ---------------------------------------------------------------------
    // Five slow drags down the screen, like smoothing a blanket; each one adds a fold. A drag that is too quick,
    // too short or too sideways doesn't count.
    [ScanPhase("tuck")]
    public sealed class PbTuck : Phase
    {
        const float W = 300f, H = 310f;

        /// <summary>
        /// Stroke records where and when a drag began, the last position seen while down, and the
        /// path length.
        /// </summary>
        sealed class Stroke { public float x0, y0, t0, lx, ly, len; }

        int _strokes;
        /// <summary>
        /// _sd is null between drags; a new Stroke starts on the first frame the pointer is down.
        /// </summary>
        Stroke _sd;
        /// <summary>
        /// The fields prefixed with b are bot state: the drag start time, the last release time and
        /// the start point.
        /// </summary>
        float _t, _fx, _bt, _bT0, _bUp, _bx, _by0;
        bool _fxSet;
        int _bs;

        public override void Enter() { Need = 5f; }

        int NeedN => Mathf.Max(1, Mathf.RoundToInt(Need));

        public override void Tick(float dt)
        {
            _t += dt;
            PointerState p = R.Ptr;
            if (p.down)
            {
                if (_sd == null) _sd = new Stroke { x0 = p.x, y0 = p.y, t0 = _t, lx = p.x, ly = p.y, len = 0f };
                else { float dx = p.x - _sd.lx, dy = p.y - _sd.ly; _sd.len += Mathf.Sqrt(dx * dx + dy * dy); _sd.lx = p.x; _sd.ly = p.y; }
            }
            else if (_sd != null)
            {
                // Drop and sideways travel use the last position seen while down, because the
                // release frame does not read the pointer.
                float drop = _sd.ly - _sd.y0;                             // + = down
                float hz = Mathf.Abs(_sd.lx - _sd.x0);
                float dur = _t - _sd.t0;
                // A fold needs a downward drop of at least 64, sideways travel under 80% of the
                // drop, and 0.4–2.8 s of time. The bot's 110 drop with no net sideways travel over
                // 1.2 s passes.
                if (drop >= 64f && hz < drop * 0.8f && dur >= 0.4f && dur <= 2.8f)
                {
                    _strokes++;
                    R.PushRaw((int)(drop * 10f), (int)(dur * 100f), (int)(R.Time * 1000f) % 100000);
                    R.Buzz(10);
                }
                else if (drop >= 64f && dur < 0.4f)               // too quick: not counted
                {
                    if (!_fxSet || _t - _fx > 1.6f) { _fxSet = true; _fx = _t; R.SoftWarn("slower — like smoothing a blanket"); }
                }
                _sd = null;
            }
            Prog = Mathf.Clamp01(_strokes / Need);
            if (_strokes >= Need) Done = true;
        }

        public override void Draw(StageCanvas c, float t)                      // one fold crease per counted fold + ghost arrows + live stroke
        {
            R.Cluster(150f, H * 0.42f, 32f, 0.3f + Prog * 0.6f, 0.4f + Prog * 0.25f, t);
            // The folds stack 12 apart from y ≈ 173.6, each a horizontal gradient that fades in to
            // 0.35 alpha at the centre and out again.
            for (int i = 0; i < _strokes; i++) { float y = H * 0.56f + i * 12; c.GradientRect(56f, y - 4f, 188f, 8f, _fold, _foldStops, true); }
            PointerState p = R.Ptr;
            if (_sd != null && p.down)
            {
                Color glow = Hex.C("#bfd7ff");
                c.Save();
                c.Glow = 0.5f;
                c.Line(_sd.x0, _sd.y0, p.x, p.y, glow, 3f);
                // The end caps are half-disc wedges facing away from the line; a near-zero-length
                // line falls back to a dot.
                float sdx = p.x - _sd.x0, sdy = p.y - _sd.y0;          // round caps at both ends
                if (sdx * sdx + sdy * sdy > 1e-4f)
                {
                    float ang = Mathf.Atan2(sdy, sdx);
                    c.FillWedge(p.x, p.y, 1.5f, ang - Mathf.PI / 2f, ang + Mathf.PI / 2f, glow);
                    c.FillWedge(_sd.x0, _sd.y0, 1.5f, ang + Mathf.PI / 2f, ang + Mathf.PI * 1.5f, glow);
                }
                else c.FillCircle(p.x, p.y, 1.5f, glow);
                c.Restore();
            }
            float pulse = 0.4f + 0.3f * Mathf.Sin(t * 1.8f);
            Color ac = new Color(0.627451f, 0.78431374f, 1f, pulse);              // pulsing chevrons pointing down
            Chevron(c, W * 0.20f, H * 0.60f, ac);
            Chevron(c, W * 0.80f, H * 0.60f, ac);
            StageDraw.Pips(c, _strokes, NeedN, H * 0.90f);
        }

        /// <summary>
        /// The chevron is a downward triangle 7.6 wide whose tip sits 2.5 above baseY; _tri is
        /// reused for every chevron.
        /// </summary>
        void Chevron(StageCanvas c, float x, float baseY, Color col)
        {
            _tri[0] = new Vector2(x - 3.8f, baseY - 8.5f);
            _tri[1] = new Vector2(x + 3.8f, baseY - 8.5f);
            _tri[2] = new Vector2(x, baseY - 2.5f);
            c.FillPoly(_tri, col);
        }

        public override int FxCount => _strokes;       // one fold crease per counted stroke

        /// <summary>
        /// frac is ignored; a boost adds exactly one stroke.
        /// </summary>
        public override bool Boost(float frac)         // a boost counts one stroke
        {
            if (Done || _strokes >= Need) return false;
            _strokes++;
            return true;
        }

        public override ClusterHint Cluster => ClusterHint.At(150f, H * 0.42f, 32f, 0.8f);

        public override void AutoPlay(ScanBot bot, float t, float dt)         // a deliberate ~1.2 s drag down, then resting
        {
            _bt += dt;
            if (Done) { if (bot.Down) bot.Release(); return; }
            // _bs is a two-state machine: 0 waits released, 1 is mid-drag.
            if (_bs == 0)
            {
                if (bot.Down) { bot.Release(); _bUp = _bt; return; }
                // The bot waits 0.45 s after each release before pressing again.
                if (_bt - _bUp >= 0.45f)
                {
                    // Start x alternates 26 either side of centre by stroke parity, and start y is
                    // H·0.28 ≈ 86.8.
                    _bx = W / 2f + (_strokes % 2 == 0 ? -26 : 26); _by0 = H * 0.28f;
                    bot.Press(_bx, _by0);
                    _bs = 1; _bT0 = _bt;
                }
            }
            else
            {
                float f = (_bt - _bT0) / 1.2f;
                if (f >= 1f) { bot.Release(); _bs = 0; _bUp = _bt; return; }
                // Smoothstep eases the drag from 0 to 1, so the bot moves down 110 in total. The
                // 3-wide sideways wobble returns to zero at the end.
                float s = f * f * (3f - 2f * f);
                bot.MoveTo(_bx + 3f * Mathf.Sin(f * Mathf.PI), _by0 + 110f * s);
            }
        }

        readonly Vector2[] _tri = new Vector2[3];
        static readonly Color[] _fold = { new Color(0.72156864f, 0.79607844f, 0.9019608f, 0f), new Color(0.72156864f, 0.79607844f, 0.9019608f, 0.35f), new Color(0.72156864f, 0.79607844f, 0.9019608f, 0f) };
        static readonly float[] _foldStops = { 0f, 0.5f, 1f };
    }

    // ---- breach ----------------------------------------------------------------------
    // Tap fast to contain a pulsing breach ring around a glowing core; every tap pushes it back. Red targets pop up
    // briefly around it and count when tapped.
    [ScanPhase("breach")]
    public sealed class PxBreach : Phase
    {
        struct Tgt { public float x, y, life; }

        /// <summary>
        /// _t holds the live pop-up targets, each with remaining life in seconds.
        /// </summary>
        readonly System.Collections.Generic.List<Tgt> _t = new System.Collections.Generic.List<Tgt>(5);
        /// <summary>
        /// _ring and _core are buffers refilled on every Draw.
        /// </summary>
        readonly System.Collections.Generic.List<Vector2> _ring = new System.Collections.Generic.List<Vector2>(17);
        readonly Color[] _core = new Color[3];
        /// <summary>
        /// _contain runs 0..1, and higher values draw a smaller ring; _spawn counts down to the
        /// next target.
        /// </summary>
        float _spawn, _contain = 0.35f;
        int _hits;
        float _bNext = -1f;

        static readonly string[] C_HIT = { "#ff5a4a", "#ffd23f", "#fff" };
        static readonly float[] CORE_STOPS = { 0f, 0.5f, 1f };

        public override void Enter() { Need = 22f; }

        static float Hyp(float dx, float dy) { return Mathf.Sqrt(dx * dx + dy * dy); }

        public override void Tick(float dt)
        {
            // Containment recovers at 0.42 per second, while each tap removes 0.08, so about 5.25
            // taps a second are needed to hold it level.
            _contain = Mathf.Min(1f, _contain + 0.07f * dt * 6f);
            _spawn -= dt;
            // At most four targets live at once. A new one appears every 0.3–0.6 s within x
            // 34–266, y 46–226, and lasts 1.1 s.
            if (_spawn <= 0f && _t.Count < 4)
            {
                float a = 34f + R.Rnd() * 232f, b = 46f + R.Rnd() * 180f;
                _t.Add(new Tgt { x = a, y = b, life = 1.1f });
                _spawn = 0.3f + R.Rnd() * 0.3f;
            }
            // Tgt is a struct, so each entry is copied out, changed and written back.
            for (int i = 0; i < _t.Count; i++) { Tgt tg = _t[i]; tg.life -= dt; _t[i] = tg; }
            // Removing from the end keeps the remaining indices valid.
            for (int i = _t.Count - 1; i >= 0; i--) if (_t[i].life <= 0f) _t.RemoveAt(i);
            if (R.Rnd() < 0.25f) R.Flicker = 1;
            R.Rnd();
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            float cx = W / 2, cy = H / 2;
            // Pulse and wobble are driven by milliseconds: the alpha pulse has a period of about
            // 0.25 s.
            float now = t * 1000;
            float pulse = Mathf.Abs(Mathf.Sin(now / 80f));
            c.Save();
            c.Glow = 0.8f; c.Alpha *= (0.4f + 0.5f * pulse);
            // The ring's radius is 30 at full containment and 110 at none, with a ±5·(1 − contain)
            // wobble.
            float baseR = 30f + (1f - _contain) * 80f;
            _ring.Clear();
            // Seventeen points, with the last at about 2π, close the ring.
            for (int i = 0; i <= 16; i++) { float a = (i / 16f) * 6.2832f; float rr = baseR + Mathf.Sin(now / 40f + i) * 5f * (1f - _contain); _ring.Add(new Vector2(cx + Mathf.Cos(a) * rr, cy + Mathf.Sin(a) * rr)); }
            c.Polyline(_ring, Hex.C("#ff4444"), 3f, true);
            c.Restore();
            _core[0] = Color.white; _core[1] = Hex.C("#ff6a4a"); _core[2] = Hex.C("#7a1010");
            c.RadialGradient(cx, cy, 2f, 16f, _core, CORE_STOPS);
            Color fx = Hex.C("#ff5a4a");
            for (int i = 0; i < _t.Count; i++) StageDraw.FxTarget(c, _t[i].x, _t[i].y, _t[i].life, fx, t);
            c.Text(W / 2, H - 12, "TAP RAPIDLY to contain the breach!", 11f, Hex.C("#ffd0d0"), Align.Center, true);
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            // Only presses and drags are handled; a drag affects containment only when it hits a
            // target.
            if (kind != PtrKind.Down && kind != PtrKind.Drag) return;
            bool hit = false;
            // Reverse iteration allows removal, and one touch within 22 of overlapping targets
            // hits all of them.
            for (int i = _t.Count - 1; i >= 0; i--)
            {
                Tgt tg = _t[i];
                if (Hyp(x - tg.x, y - tg.y) < 22f) { _t.RemoveAt(i); _hits++; hit = true; R.Burst(tg.x, tg.y, C_HIT, 16f, 3.6f); R.Ring(tg.x, tg.y, "#ff5a4a", 160f); }
            }
            if (hit || kind == PtrKind.Down)
            {
                _contain = Mathf.Max(0f, _contain - 0.08f);
                R.PushE((int)x, (int)y);
                // Progress is hits over Need: 11 hits gives 0.5.
                R.Progress = Mathf.Min(1f, _hits / Need);
                R.Snd("hit"); R.Buzz(14); R.Flash();
            }
        }

        // Bot: tap the target with the least life left, offset slightly, else tap near the core.
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // The first call schedules the first tap 0.3 s ahead.
            if (_bNext < 0f) _bNext = t + 0.3f;
            // A held press is released and nothing else happens on that call, so each tap is a
            // fresh Down.
            if (bot.Down) { bot.Release(); return; }                          // release between taps
            if (t < _bNext) return;
            // The bot taps at most once every 0.11 s.
            _bNext = t + 0.11f;
            int pick = -1;                                                    // the target with the least life left
            // Only targets at least 0.2 s old (life ≤ 0.9) are eligible, and the one closest to
            // expiring wins.
            for (int k = 0; k < _t.Count; k++) if (_t[k].life <= 0.9f) if (pick < 0 || _t[k].life < _t[pick].life) pick = k;
            if (pick >= 0) { bot.Press(_t[pick].x + 2f, _t[pick].y - 1f); return; }
            // With no eligible target, the bot taps near the core; a Down still pushes containment
            // back.
            bot.Press(150f + 8f * Mathf.Sin(t * 9f), 155f + 8f * Mathf.Cos(t * 7f));
        }
    }
}
