/*
 * Six scan phases, each registered under a string key by its ScanPhase attribute, turn live sensor
 * levels or a pointer hold into progress. Each phase sets its goal Need in Enter. Tick then
 * advances timers and counters from R.V readings, writes Prog in 0..1 and sets Done once the goal
 * is met, while Draw renders gauges from the same fields. Most Ticks set SwapTo and return early
 * when a sensor reports Dead or stays unseen too long; dawnchorus names another phase key this
 * way. Boost grants progress from outside, and AutoPlay writes synthetic readings into a ScanBot
 * so each phase can finish unattended.
 */
using System.Collections.Generic;
using UnityEngine;
using Buddies.UI;
using Buddies.Data;

namespace Buddies.Scan
{
    /// <summary>
    /// Needs the mic level inside a drifting band and the camera level between 0.2 and 0.93
    /// together; with both, credit accrues one second per second, so Need 10 takes ten seconds, or
    /// forty with only one in range.
    /// </summary>
    [ScanPhase("dawnchorus")]
    public sealed class PbDawnChorus : Phase
    {
        const float W = 300, H = 310;
        /// <summary>
        /// _got is credit in seconds, _t is time since entry, and _deadT is how long a sensor has
        /// stayed unseen.
        /// </summary>
        float _got, _t, _deadT;
        /// <summary>
        /// _fxSet and _fx limit the hint message to one every 2.4 seconds.
        /// </summary>
        bool _fxSet;
        float _fx;
        float _bt;
        /// <summary>
        /// Reused by Draw for wave points; x from 48 to 252 in steps of 6 gives 35 points, within
        /// the capacity of 40.
        /// </summary>
        readonly List<Vector2> _pts = new List<Vector2>(40);

        public override void Enter() { Need = 10; }

        /// <summary>
        /// mid swings over 0.03..0.17 with a period of about 18 s (2π/0.35). At t=0, mid is 0.1, so
        /// lo=0.03 and hi=0.22; at the trough lo clamps to 0.015. Tick, Draw and AutoPlay all pass
        /// phase time, so they agree on the band.
        /// </summary>
        void Band(float t, out float lo, out float hi)
        {
            float mid = 0.1f + 0.07f * Mathf.Sin(t * 0.35f);
            lo = Mathf.Max(0.015f, mid - 0.07f);
            hi = mid + 0.12f;
        }

        public override void Tick(float dt)
        {
            _t += dt;
            SenseStatus mic = R.Mic, cam = R.Cam;
            // Each swap targets the phase that needs only the sensor that still works.
            if (mic.Dead) { SwapTo = !cam.Dead ? "sunbeam" : "pulse"; return; }
            if (cam.Dead) { SwapTo = !mic.Dead ? "lullaby" : "pulse"; return; }
            // After a 6 s grace period, time accrues while either sensor is unseen; any tick with
            // both seen resets it, so a swap needs 5 continuous seconds.
            if (_t > 6f && (!mic.Seen || !cam.Seen)) _deadT += dt;
            else _deadT = 0;
            if (_deadT > 5f)
            {
                // Prefers the single-sensor phase of whichever sensor is seen, and falls back to
                // pulse when neither is.
                SwapTo = mic.Seen ? "lullaby" : cam.Seen ? "sunbeam" : "pulse";
                return;
            }
            Band(_t, out float lo, out float hi);
            float voice = R.V.micLevel, light = R.V.camLevel;
            bool voiceOk = voice > lo && voice < hi;
            bool lightOk = light > 0.2f && light < 0.93f;
            if (voiceOk & lightOk)
            {
                _got += dt;
                // Sends a raw sample once per quarter second of credit: (int)(_got*4) changes
                // whenever _got crosses a multiple of 0.25, e.g. 0.24→0.26 gives 0 vs 1. Time is
                // reduced modulo 100000 ms.
                if ((int)(_got * 4f) != (int)((_got - dt) * 4f))
                    R.PushRaw((int)(voice * 1000f), (int)(light * 1000f), (int)(R.Time * 1000f) % 100000);
            }
            else if (voiceOk | lightOk)
            {
                // With one sensor in range, credit accrues at a quarter of the rate.
                _got += dt * 0.25f;
                if (_t > 4f && (!_fxSet || _t - _fx > 2.4f))
                {
                    _fxSet = true; _fx = _t;
                    // The hint names the sensor that is out of range: voiceOk here means the light
                    // failed.
                    R.FlashMsg(voiceOk ? "the light dips — let the sun back in" : "the song fades — hum with it");
                }
            }
            // Boost may raise _got between ticks; the next Tick turns that into Prog and Done.
            Prog = Mathf.Clamp01(_got / Need);
            if (Prog >= 1f) Done = true;
        }

        /// <summary>
        /// Both scales map onto the same span, from y 241.8 at zero up to 51.8 at full (voice 0.5,
        /// light 1); e.g. voice 0.25 gives 146.8.
        /// </summary>
        static float YOfV(float v) => 241.79999f - Mathf.Clamp(v, 0f, 0.5f) * 380f;
        static float YOfL(float v) => 241.79999f - Mathf.Clamp(v, 0f, 1f) * 190f;

        public override void Draw(StageCanvas c, float t)
        {
            // Recomputes the band and flags exactly as Tick does, so the highlights match what
            // earns credit.
            Band(_t, out float lo, out float hi);
            float voice = R.V.micLevel, light = R.V.camLevel;
            bool voiceOk = voice > lo && voice < hi;
            bool lightOk = light > 0.2f && light < 0.93f;
            bool both = voiceOk & lightOk;

            // left: the voice gauge
            float vx = 34;
            // Rectangle runs from YOfV(hi) down to YOfV(lo); its height is positive because y
            // falls as the value rises.
            c.FillRect(vx - 9, YOfV(hi), 18, YOfV(lo) - YOfV(hi), Hex.C(""));
            c.StrokeRect(vx - 9, YOfV(hi), 18, YOfV(lo) - YOfV(hi), Hex.C(""), 1.5f);
            // Save and Restore confine Glow to the marker alone.
            c.Save();
            if (voiceOk) c.Glow = 0.7f;
            c.FillCircle(vx, YOfV(voice), 5, Hex.C(voiceOk ? "#9fe8c0" : "#8fb8ff"));
            c.Restore();

            // right: the light gauge
            float lx = 266;
            c.FillRect(lx - 9, YOfL(0.93f), 18, YOfL(0.2f) - YOfL(0.93f), Hex.C(""));
            c.StrokeRect(lx - 9, YOfL(0.93f), 18, YOfL(0.2f) - YOfL(0.93f), Hex.C(""), 1.5f);
            c.Save();
            if (lightOk) c.Glow = 0.7f;
            c.FillCircle(lx, YOfL(light), 5, Hex.C(lightOk ? "#9fe8c0" : "#ffd9a0"));
            c.Restore();
            c.Text(vx, 263.5f, "voice", 9, Hex.C(""), Align.Center, false);
            c.Text(lx, 263.5f, "light", 9, Hex.C(""), Align.Center, false);

            // middle: two waves, song and sun
            float cy = 124;
            for (int w = 0; w < 2; w++)
            {
                _pts.Clear();
                for (int x = 48; x <= 252f; x += 6)
                {
                    // The second wave is offset by π so the two lines run in opposition.
                    float ph = x / 34f + t * 1.6f + (w == 1 ? Mathf.PI : 0f);
                    // The base amplitude of 12 wobbles by ±4 only while both sensors are in range.
                    float y = cy + Mathf.Sin(ph) * (12f + (both ? 4f * Mathf.Sin(t * 3f) : 0f));
                    _pts.Add(new Vector2(x, y));
                }
                bool on = w == 1 ? lightOk : voiceOk;
                Color col = w == 1
                    ? new Color(1f, 0.8392157f, 0.627451f, on ? 0.75f : 0.3f)
                    : new Color(0.56078434f, 0.72156864f, 1f, on ? 0.75f : 0.3f);
                c.Save();
                if (on) c.Glow = 0.6f;
                c.Polyline(_pts, col, 2f, false);
                c.Restore();
            }
            // About a 22% chance per Draw call of a glint while both are in range.
            if (both && R.Rnd() < 0.22f)
                R.VGlint(70f + R.Rnd() * 160f, cy - 20f + R.Rnd() * 40f, R.Rnd() < 0.5f ? "#ffe2b0" : "#9fd0ff");

            R.Cluster(150, cy, 32, 0.3f + Prog * 0.7f, 0.25f + Prog * 0.3f, t);
            c.Text(150, 288.3f, both ? "the chorus holds — two fragments waking" : "bring song and sun together",
                10, Hex.C(both ? "#9fe8c0" : "#cfe2ff"), Align.Center, false);
        }

        public override int FxCount => (int)_got;
        public override bool Boost(float frac)
        {
            if (Done || _got >= Need) return false;
            // Adds a fraction of the whole goal, capped at Need: with Need 10, frac 0.25 and _got
            // 3, the result is 5.5. Returns false once full, so the caller can tell nothing was
            // granted.
            _got = Mathf.Min(Need, _got + Need * frac);
            return true;
        }
        /// <summary>
        /// Matches the cluster Draw places at (150, cy=124) with radius 32.
        /// </summary>
        public override ClusterHint Cluster => ClusterHint.At(150, 124, 32, 0.8f);

        /// Hum in the middle of the band, with a steady mid light.
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            _bt += dt;
            if (bot.Down) bot.Release();
            // Uses _t + dt because Tick advances _t before computing its band, so the bot aims at
            // the band Tick will test next. Mic sits at mid-band ±0.012, well inside the band
            // width; camera 0.5±0.03 sits inside 0.2..0.93.
            Band(_t + dt, out float lo, out float hi);
            bot.V.micLevel = (lo + hi) * 0.5f + 0.012f * Mathf.Sin(_bt * 2.1f);
            bot.V.camLevel = 0.5f + 0.03f * Mathf.Sin(_bt * 0.9f);
            bot.V.hue = 42;
            bot.V.sat = 0.35f;
        }
    }

    /// <summary>
    /// Camera level must climb a ladder of thresholds, holding each for 1.2 s; a rise faster than
    /// 1.4 per second clears the hold and warns.
    /// </summary>
    [ScanPhase("firstlight")]
    public sealed class PbFirstLight : Phase
    {
        const float W = 300, H = 310;
        /// <summary>
        /// Fixed thresholds used only when there are exactly four steps.
        /// </summary>
        static readonly float[] STEPS4 = { 0.16f, 0.32f, 0.5f, 0.68f };
        float[] _steps;
        int _si;
        float _holdT, _t, _deadT, _lastLv;
        bool _fxSet;
        float _fx;
        string _label;
        int _labelSi = -1, _labelN = -1;
        float _bt, _bLv;
        readonly Color[] _wash = new Color[2];

        public override void Enter() { Need = 4; }

        /// <summary>
        /// n=4 reads the table; n=3 gives 0.16, 0.42 and 0.68; n=1 returns 0.5 and avoids dividing
        /// by n−1 = 0.
        /// </summary>
        static float StepOf(int i, int n)
        {
            if (n == 4) return STEPS4[i];
            if (n != 1) return 0.16f + 0.52f * i / (n - 1);
            return 0.5f;
        }

        float[] Steps
        {
            get
            {
                // Rebuilt whenever the rounded Need changes, with at least one step.
                int n = Mathf.Max(1, Mathf.RoundToInt(Need));
                if (_steps == null || _steps.Length != n)
                {
                    _steps = new float[n];
                    for (int i = 0; i < n; i++) _steps[i] = StepOf(i, n);
                }
                return _steps;
            }
        }

        public override void Tick(float dt)
        {
            _t += dt;
            SenseStatus cam = R.Cam;
            if (cam.Dead) { SwapTo = ""; return; }
            if (_t > 6f && !cam.Seen) _deadT += dt;
            else _deadT = 0;
            if (_deadT > 5f) { SwapTo = ""; return; }

            float[] steps = Steps;
            int n = steps.Length;
            float lv = R.V.camLevel;
            // Change per second since the last tick, with dt floored at 0.001 to avoid dividing by
            // zero. E.g. a rise of 0.03 in a 0.016 s frame gives 1.875, over the 1.4 limit.
            float rate = (lv - _lastLv) / Mathf.Max(dt, 0.001f);
            _lastLv = lv;
            if (_si < n)
            {
                // Judged only once the level is already past the current step, and not in the
                // first 1.5 s.
                if (rate > 1.4f && lv > steps[_si] && _t > 1.5f)
                {
                    _holdT = 0;
                    if (!_fxSet || _t - _fx > 2.2f)
                    {
                        _fxSet = true; _fx = _t;
                        R.SoftWarn("too sudden — dawn comes slowly");
                    }
                }
                else if (lv >= steps[_si])
                {
                    // A 1.2 s hold at or above the step advances _si with one raw sample and a
                    // buzz. Below the step the hold decays at half speed instead of resetting: 1.0
                    // s held, then 0.4 s below, leaves 0.8.
                    _holdT += dt;
                    if (_holdT >= 1.2f)
                    {
                        _si++; _holdT = 0;
                        R.PushRaw((int)(lv * 1000f), (int)(R.Time * 1000f) % 100000);
                        R.Buzz(10);
                    }
                }
                else _holdT = Mathf.Max(0f, _holdT - dt * 0.5f);
            }
            // A partial hold counts as a fraction of a step: _si 2, _holdT 0.6 and n 4 give
            // (2+0.5)/4 = 0.625.
            Prog = Mathf.Clamp01((_si + (_si < n ? Mathf.Clamp01(_holdT / 1.2f) : 0f)) / n);
            if (_si >= n) Done = true;
        }

        /// <summary>
        /// Maps 0 to y 266.6 and 1 to 74.4; the 192.2 span matches the gauge background height.
        /// </summary>
        static float YOf(float v) => 266.6f - Mathf.Clamp(v, 0f, 1f) * 192.2f;

        public override void Draw(StageCanvas c, float t)
        {
            float[] steps = Steps;
            int n = steps.Length;
            float lv = R.V.camLevel;
            // _holdT is cleared on each advance, so once all steps pass, dawn reads exactly 1.
            float dawn = Mathf.Clamp01((_si + Mathf.Clamp01(_holdT / 1.2f)) / n);
            if (dawn > 0.001f)
            {
                c.Save(); c.Additive = true;
                // Vertical wash from a warm colour at alpha dawn down to transparent, drawn
                // additively.
                _wash[0] = new Color(0.3529412f, 0.24313726f, 0.13333334f, dawn);
                _wash[1] = new Color(0.3529412f, 0.24313726f, 0.13333334f, 0f);
                c.GradientRect(0, 0, W, H, _wash, null, true);
                c.Restore();
            }
            // horizon and the rising sun
            float hy = 192.2f;
            c.Line(20, hy, 280, hy, Hex.C(""), 1.4f);
            // The sun sits 26 below the horizon at dawn 0 (y 218.2) and rises to 140.2 at dawn 1.
            float sy = hy + 26f - dawn * 78f;
            c.Save();
            c.Glow = (14f + dawn * 16f) / 10f;
            c.FillCircle(216.00002f, sy, 13f + dawn * 6f, new Color(1f, 0.8627451f, 0.627451f, 0.35f + dawn * 0.6f));
            c.Restore();

            // the light gauge with its steps
            float gx = 274;
            c.FillRect(gx - 6, YOf(1f), 12, 192.2f, Hex.C(""));
            c.FillRect(gx - 4, YOf(lv), 8, YOf(0f) - YOf(lv), Hex.C(""));
            for (int i = 0; i < n; i++)
            {
                // Passed, current and future steps are coloured differently, and the current line
                // is drawn thicker.
                Color k = i < _si ? Hex.C("#7cf0b0") : i == _si ? Hex.C("#ffd9a0") : Hex.C("");
                c.Save();
                if (i < _si) c.Glow = 0.5f;
                c.Line(gx - 9, YOf(steps[i]), gx + 9, YOf(steps[i]), k, i == _si ? 2 : 1);
                c.Restore();
            }
            if (_si < n && _holdT > 0)
            {
                c.Save();
                c.Glow = 0.6f;
                // Arc starts at the top and sweeps in proportion to the hold: 0.6 s of 1.2 s draws
                // half a circle.
                c.StrokeArc(gx, YOf(steps[_si]), 8, -Mathf.PI / 2,
                    -Mathf.PI / 2 + Mathf.PI * 2 * Mathf.Clamp01(_holdT / 1.2f), Hex.C("#7cf0b0"), 2.4f);
                c.Restore();
            }

            R.Cluster(120, hy - 34, 32, 0.2f + dawn * 0.8f, 0.25f + Prog * 0.25f, t);
            // The label string is rebuilt only when the step or the step count changes.
            if (_label == null || _labelSi != _si || _labelN != n)
            {
                _labelSi = _si; _labelN = n;
                _label = "dawn " + _si.ToString() + " / " + n.ToString();
            }
            c.Text(150, 291.4f, _label, 10, Hex.C("#cfe2ff"), Align.Center, false);
        }

        public override int FxCount => _si;
        public override bool Boost(float frac)
        {
            int n = Steps.Length;
            if (Done || _si >= n) return false;
            // Skips a whole step regardless of frac and clears the partial hold.
            _si++; _holdT = 0;
            return true;
        }
        /// <summary>
        /// 158.2 is hy − 34, the centre of the drawn cluster.
        /// </summary>
        public override ClusterHint Cluster => ClusterHint.At(120, 158.2f, 32, 0.8f);

        /// Raise the light slowly just past each step in turn.
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            _bt += dt;
            if (bot.Down) bot.Release();
            int n = Mathf.Max(1, Mathf.RoundToInt(Need));
            // Aims 0.035 above the current step and moves at 0.2 per second, far below the 1.4
            // limit, so no warning fires; after the last step it holds its level.
            float target = _si < n ? StepOf(_si, n) + 0.035f : _bLv;
            _bLv = Mathf.MoveTowards(_bLv, target, 0.2f * dt);
            bot.V.camLevel = _bLv;
            bot.V.hue = 34;
            bot.V.sat = 0.3f;
        }
    }

    /// <summary>
    /// Counts rounds made of a mic swell above HI followed by a hush below LO; each half must come
    /// at least 0.9 s after the previous change.
    /// </summary>
    [ScanPhase("hush")]
    public sealed class PbHush : Phase
    {
        const float W = 300, H = 310;
        /// <summary>
        /// On YOf these thresholds fall at y 192.4 and 224.7.
        /// </summary>
        const float HI = 0.13f, LO = 0.045f;
        /// <summary>
        /// _state 0 waits for a swell and 1 waits for a hush; _halfT is the time since the last
        /// change of state.
        /// </summary>
        int _rounds, _state;
        float _halfT, _t, _deadT;
        bool _fxSet;
        float _fx;
        float _bt;

        public override void Enter() { Need = 3; }
        /// <summary>
        /// Rounded goal for the pips, never below 1.
        /// </summary>
        int NeedN => Mathf.Max(1, Mathf.RoundToInt(Need));

        public override void Tick(float dt)
        {
            _t += dt;
            // _halfT runs in both states, so a swell is refused only if it comes within 0.9 s of
            // the last hush.
            _halfT += dt;
            SenseStatus mic = R.Mic;
            if (mic.Dead) { SwapTo = ""; return; }
            if (_t > 6f && !mic.Seen) _deadT += dt;
            else _deadT = 0;
            if (_deadT > 5f) { SwapTo = ""; return; }

            float lv = R.V.micLevel;
            if (_state == 0 && lv > HI)
            {
                if (_halfT >= 0.9f)
                {
                    _state = 1; _halfT = 0;
                    R.PushRaw((int)(lv * 1000f), (int)(R.Time * 1000f) % 100000);
                }
                else if (!_fxSet || _t - _fx > 2f)
                {
                    // An early swell warns at most every 2 s and leaves the state unchanged; the
                    // same swell counts once 0.9 s has passed.
                    _fxSet = true; _fx = _t;
                    R.SoftWarn("slower — let the sound breathe");
                }
            }
            else if (_state == 1 && lv < LO && _halfT >= 0.9f)
            {
                // A hush that comes too early changes nothing, and the test repeats each tick.
                _state = 0; _halfT = 0;
                _rounds++;
                R.PushRaw((int)(lv * 1000f), (int)(R.Time * 1000f) % 100000);
                R.Buzz(10);
            }
            // Shows half a round while in state 1: rounds 1, state 1 and Need 3 give 0.5.
            Prog = Mathf.Clamp01((_rounds + (_state == 1 ? 0.5f : 0f)) / Need);
            if (_rounds >= Need) Done = true;
        }

        static float YOf(float v) => 241.79999f - Mathf.Clamp(v, 0f, 0.5f) * 380f;

        public override void Draw(StageCanvas c, float t)
        {
            float lv = R.V.micLevel;
            float hiY = YOf(HI), loY = YOf(LO);
            c.DashedLine(44, hiY, 256, hiY, Hex.C(""), 1.6f, 5, 6, 0);
            c.DashedLine(44, loY, 256, loY, Hex.C(""), 1.6f, 5, 6, 0);
            c.Text(46, hiY - 4, "swell", 9, Hex.C(""), Align.Left, false);
            c.Text(46, loY + 11, "hush", 9, Hex.C(""), Align.Left, false);
            float y = YOf(lv);
            c.Save();
            c.Glow = 0.5f;
            c.Line(46, y, 254, y, Hex.C(_state == 0 ? "#ffd9a0" : "#8fb8ff"), 2.5f);
            c.Restore();
            // Cluster radius grows with level, capped at 0.4, so it ranges over 30..40.4.
            R.Cluster(150, 111.600006f, 30f + Mathf.Clamp(lv, 0f, 0.4f) * 26f, 0.3f + Prog * 0.6f, Prog * 0.25f, t);
            c.Text(150, 266.6f, _state == 0 ? "let it swell…" : "now hush…", 10, Hex.C("#cfe2ff"), Align.Center, false);
            StageDraw.Pips(c, _rounds, NeedN, 285.2f);
        }

        public override int FxCount => _rounds;
        public override bool Boost(float frac)
        {
            if (Done || _rounds >= Need) return false;
            // Adds a round but leaves _state, so a half-finished round stays half-finished.
            _rounds++;
            return true;
        }
        public override ClusterHint Cluster =>
            ClusterHint.At(150, 111.600006f, 30f + Mathf.Clamp(R != null ? R.V.micLevel : 0f, 0f, 0.4f) * 26f, 0.8f);

        /// A slow swell and hush, four seconds a round.
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            _bt += dt;
            if (bot.Down) bot.Release();
            // 0.11 − 0.09·cos(2πt/4) starts at 0.02, below LO, peaks at 0.2 at 2 s and repeats
            // every 4 s, so each half lasts 2 s, beyond the 0.9 s minimum.
            bot.V.micLevel = 0.11f - 0.09f * Mathf.Cos(_bt * Mathf.PI * 2f / 4f);
        }
    }

    /// <summary>
    /// Mic-only version of the dawnchorus voice test: credit accrues only while the level sits in
    /// the same drifting band, so Need 9 means 9 seconds in band.
    /// </summary>
    [ScanPhase("lullaby")]
    public sealed class PbLullaby : Phase
    {
        const float W = 300, H = 310;
        float _got, _t, _deadT;
        float _bt;

        public override void Enter() { Need = 9; }

        void Band(float t, out float lo, out float hi)
        {
            float mid = 0.1f + 0.07f * Mathf.Sin(t * 0.35f);
            lo = Mathf.Max(0.015f, mid - 0.07f);
            hi = mid + 0.12f;
        }

        public override void Tick(float dt)
        {
            _t += dt;
            SenseStatus mic = R.Mic;
            if (mic.Dead) { SwapTo = ""; return; }
            if (_t > 6f && !mic.Seen) _deadT += dt;
            else _deadT = 0;
            if (_deadT > 5f) { SwapTo = ""; return; }

            Band(_t, out float lo, out float hi);
            float lv = R.V.micLevel;
            // No partial credit: out of band, _got simply pauses.
            if (lv > lo && lv < hi)
            {
                _got += dt;
                if ((int)(_got * 4f) != (int)((_got - dt) * 4f))
                    R.PushRaw((int)(lv * 1000f), (int)(R.Time * 1000f) % 100000);
            }
            Prog = Mathf.Clamp01(_got / Need);
            if (Prog >= 1f) Done = true;
        }

        public override void Draw(StageCanvas c, float t)
        {
            Band(_t, out float lo, out float hi);
            float lv = R.V.micLevel;
            // 320 px per unit from y 223.2: hi 0.22 gives 152.8, lo 0.03 gives 213.6.
            float top = 223.20001f - hi * 320f;
            float bot = 223.20001f - lo * 320f;
            c.FillRect(40, top, 220, bot - top, Hex.C(""));
            c.StrokeRect(40, top, 220, bot - top, Hex.C(""), 2);
            // The level is clamped to 0..0.6, which maps to y 223.2..31.2.
            float y = 223.20001f - Mathf.Clamp(lv, 0f, 0.6f) * 320f;
            bool inBand = lv > lo && lv < hi;
            c.Save();
            if (inBand) c.Glow = 0.6f;
            c.Line(46, y, 254, y, Hex.C(inBand ? "#9fe8c0" : "#ffd9a0"), 2.5f);
            c.Restore();
            if (inBand && R.Rnd() < 0.14f)
                R.VGlint(60f + R.Rnd() * 180f, y, "#9fe8c0");
            R.Cluster(150, 117.799995f, 34, 0.4f + Prog * 0.6f, Prog * 0.25f, t);
            c.Text(150, y - 8, "your voice", 10, Hex.C("#cfe2ff"), Align.Center, false);
        }

        public override int FxCount => (int)_got;
        public override bool Boost(float frac)
        {
            if (Done || _got >= Need) return false;
            _got = Mathf.Min(Need, _got + Need * frac);
            return true;
        }
        public override ClusterHint Cluster => ClusterHint.At(150, 117.799995f, 34, 0.8f);

        /// Hum in the middle of the drifting band.
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            _bt += dt;
            if (bot.Down) bot.Release();
            // Looks one tick ahead, as in PbDawnChorus.AutoPlay.
            Band(_t + dt, out float lo, out float hi);
            bot.V.micLevel = (lo + hi) * 0.5f + 0.012f * Mathf.Sin(_bt * 2.1f);
        }
    }

    /// <summary>
    /// Touch phase that reads no sensor: the pointer is held inside a breathing ring, and a cycle
    /// counts at a 4.2 s breath boundary once the hold exceeds 2.5 s.
    /// </summary>
    [ScanPhase("pulse")]
    public sealed class PbPulse : Phase
    {
        const float TAU = 6.2831855f;
        int _cycles;
        float _holdT, _jx, _t;
        int _lastPhase;

        public override void Enter() { Need = 3; }

        /// <summary>
        /// 0 at t=0, 1 at 2.1 s and back to 0 at 4.2 s, matching the length of one phase.
        /// </summary>
        float Breath => 0.5f + 0.5f * Mathf.Sin(_t * (TAU / 4.2f) - Mathf.PI / 2);

        bool InRing(float x, float y, float breath)
        {
            // Hit area is the ring radius plus 26 px of slack: 72 px from (150,155) at breath 0
            // and 98 at breath 1.
            float r = 46f + breath * 26f;
            return Mathf.Sqrt((x - 150f) * (x - 150f) + (y - 155f) * (y - 155f)) < r + 26f;
        }

        public override void Tick(float dt)
        {
            _t += dt;
            float breath = Breath;
            // phase increments every 4.2 s; comparing it with _lastPhase finds the tick on which a
            // boundary passes.
            int phase = Mathf.FloorToInt(_t / 4.2f);
            PointerState p = R.Ptr;
            if (p.down && InRing(p.x, p.y, breath))
            {
                _holdT += dt;
                _jx = _jx * 0.9f + (Mathf.Abs(p.dx) + Mathf.Abs(p.dy)) * 0.1f;
                // A boundary counts only if the pointer is down in the ring on that tick and
                // _holdT exceeds 2.5; _holdT is not cleared here, so later boundaries count while
                // the finger stays.
                if (phase != _lastPhase && _holdT > 2.5f)
                {
                    _cycles++;
                    _holdT = Mathf.Max(_holdT, 0f);
                    R.PushRaw((int)(p.x * 10f), (int)(p.y * 10f), (int)(R.Time * 1000f) % 100000);
                    R.Buzz(10);
                }
            }
            // Updated on every tick, so a boundary passed while the finger is lifted is never
            // counted.
            _lastPhase = phase;
            Prog = Mathf.Clamp01(_cycles / Need);
            if (_cycles >= Need) Done = true;
        }

        public override void Draw(StageCanvas c, float t)
        {
            float breath = Breath;
            float r = 46f + breath * 26f;
            c.Save();
            c.Glow = 1.8f;
            c.StrokeCircle(150, 155, r, new Color(0.627451f, 0.78431374f, 1f, 0.5f + breath * 0.4f), 5);
            c.Restore();
            R.Cluster(150, 155, 26, 0.3f + Prog * 0.7f, Prog * 0.25f, t);
            // Text above the ring reads "in..." while breath is above 0.5.
            c.Text(150, 155 - r - 10, breath > 0.5f ? "in..." : "out...", 10, Hex.C("#cfe2ff"), Align.Center, false);
            StageDraw.Pips(c, _cycles, (int)Need, 272.8f);
        }

        public override int FxCount => _cycles;
        public override bool Boost(float frac)
        {
            // Checks only the count, not Done.
            if (_cycles >= Need) return false;
            _cycles++;
            return true;
        }
        public override ClusterHint Cluster => ClusterHint.At(150, 155, 26, 0.8f);

        /// Hold a finger in the ring.
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // (154,158) is about 5 px from the centre, inside the ring at any breath; the bot
            // presses once and keeps holding.
            if (!bot.Down) bot.Press(154, 158);
        }
    }

    /// <summary>
    /// A damped spring angle follows device tilt. A swing counts when zero-crossings come 0.55–2.6
    /// s apart with a peak between 0.16 and 0.78. Shakes, jerks, overshoots and quick crossings
    /// startle instead.
    /// </summary>
    [ScanPhase("rock")]
    public sealed class PbRock : Phase
    {
        const float W = 300, H = 310;
        /// <summary>
        /// _ang and _vel are the spring state, and _ang also rotates the cradle in Draw; _target is
        /// the scaled tilt.
        /// </summary>
        float _ang, _vel, _target;
        /// <summary>
        /// _lastCross is the time of the last crossing, and _peak the largest |_ang| since then.
        /// </summary>
        float _lastCross, _peak;
        float _t, _deadT;
        int _swings, _lastSign;
        bool _stSet;
        float _st;
        float _bt;

        public override void Enter() { Need = 6; }
        int NeedN => Mathf.Max(1, Mathf.RoundToInt(Need));

        public override void Tick(float dt)
        {
            _t += dt;
            SenseStatus mot = R.Mot;
            if (mot.Dead) { SwapTo = ""; return; }
            if (_t > 5f && !mot.Seen) _deadT += dt;
            else _deadT = 0;
            if (_deadT > 3f) { SwapTo = ""; return; }

            // pbShake decays at 0.8 per second; above 0.6 it keeps calling Startle each tick,
            // which limits itself, until it decays.
            R.V.pbShake = Mathf.Max(0f, R.V.pbShake - dt * 0.8f);
            if (R.V.pbShake > 0.6f) Startle();
            // Full tilt gives a target of ±0.65.
            _target = Mathf.Clamp(R.V.pbTilt, -1f, 1f) * 0.65f;
            // Spring with stiffness 6 and damping 1.6. A tilt step from rest, 0 to 1, gives acc
            // 3.9; acc beyond ±14 startles and is clamped.
            float acc = (_target - _ang) * 6f - _vel * 1.6f;
            if (Mathf.Abs(acc) > 14f)
            {
                Startle();
                acc = Mathf.Clamp(acc, -14f, 14f);
            }
            // Velocity is updated first, and the angle then moves with the new velocity.
            _vel += acc * dt;
            _ang += _vel * dt;
            _peak = Mathf.Max(_peak, Mathf.Abs(_ang));
            // A dead band of ±0.02 counts as no side; _lastSign keeps the last real side, so a
            // crossing registers once the angle clears the band on the far side.
            int sign = _ang > 0.02f ? 1 : _ang < -0.02f ? -1 : 0;
            if (sign != 0 && _lastSign != 0 && sign != _lastSign)
            {
                float now = R.Time;
                float gap = now - _lastCross;
                // The first crossing, with _lastCross at 0, only starts the timer. E.g. gap 1.25
                // and peak 0.3 counts. Only peak ≥ 0.78 or gap ≤ 0.4 startles; other misses simply
                // don't count.
                if (_lastCross > 0 && gap > 0.55f && gap < 2.6f && _peak > 0.16f && _peak < 0.78f)
                {
                    _swings++;
                    R.PushRaw((int)(gap * 1000f), (int)(_peak * 100f));
                    R.Buzz(8);
                }
                else if (_lastCross > 0 && (_peak >= 0.78f || gap <= 0.4f))
                    Startle();
                _lastCross = now;
                // Peak is reset so each half-swing is judged on its own.
                _peak = 0;
            }
            if (sign != 0) _lastSign = sign;
            Prog = Mathf.Clamp01(_swings / Need);
            if (_swings >= Need) Done = true;
        }

        void Startle()
        {
            float now = R.Time * 1000f;
            // At most one startle per 900 ms; each removes a swing, never going below 0, and
            // warns.
            if (_stSet && now - _st < 900f) return;
            _stSet = true; _st = now;
            _swings = Mathf.Max(0, _swings - 1);
            R.SoftWarn("too rough — the fragments scatter… slower");
        }

        public override void Draw(StageCanvas c, float t)
        {
            // top: the tilt gauge
            float tilt = Mathf.Clamp(R.V.pbTilt, -1f, 1f);
            Color edge = Hex.C("");
            c.FillRect(60, 18, 180, 8, Hex.C(""));
            c.StrokeRect(60, 18, 180, 8, edge, 1);
            c.Line(150, 14, 150, 30, edge, 1);
            c.Save();
            c.Glow = 0.6f;
            // The dot spans x 66..234, inside the bar's 60..240.
            c.FillCircle(150 + tilt * 84f, 22, 5, Hex.C("#9fd0ff"));
            c.Restore();

            // the cradle, swinging
            float px = 150, py = 111.600006f;
            c.Save();
            // Translate then Rotate pivot the cradle about (150,111.6).
            c.Translate(px, py);
            c.Rotate(_ang);
            c.StrokeArc(0, 30, 74, 0.35f, Mathf.PI - 0.35f, Hex.C(""), 2);
            c.Glow = 0.5f;
            c.StrokeArc(0, 30, 66, 0.5f, Mathf.PI - 0.5f, Hex.C(""), 6);
            c.Restore();
            // Cluster sits 66 below the pivot, rotated by _ang, the same point the Cluster hint
            // returns.
            R.Cluster(px - 66f * Mathf.Sin(_ang), py + 66f * Mathf.Cos(_ang), 26, 0.3f + Prog * 0.5f, 0.25f + Prog * 0.25f, t);
            c.Text(150, 248, "tip the device — long slow arcs", 10, Hex.C("#cfe2ff"), Align.Center, false);
            StageDraw.Pips(c, _swings, NeedN, 272.8f);
        }

        public override int FxCount => _swings;
        public override bool Boost(float frac)
        {
            if (Done || _swings >= Need) return false;
            _swings++;
            return true;
        }
        public override ClusterHint Cluster =>
            ClusterHint.At(150 - 66f * Mathf.Sin(_ang), 111.600006f + 66f * Mathf.Cos(_ang), 26, 0.8f);

        /// Tip the device in slow arcs that grow in over the first moments.
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            _bt += dt;
            if (bot.Down) bot.Release();
            // Amplitude ramps to 0.4 over 1.5 s; at 0.4 Hz, crossings come every 1.25 s, inside
            // the gap window. Shake is zeroed so no startle fires.
            float amp = 0.4f * Mathf.Min(1f, _bt / 1.5f);
            bot.V.pbTilt = amp * Mathf.Sin(_bt * Mathf.PI * 2f * 0.4f);
            bot.V.beta = 35;
            bot.V.pbShake = 0;
        }
    }
}
