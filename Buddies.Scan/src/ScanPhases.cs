using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// Hue-matching phase: the player must hold a saturated camera hue near a randomly chosen
    /// target for 0.8 seconds, or tap the matching swatch when the camera is off, Need times.
    /// </summary>
    [ScanPhase("cam_color")]
    public sealed class PxCamColor : Phase
    {
        /// <summary>
        /// Parallel tables indexed by _round: label, target hue in degrees, and the hex color used
        /// for swatches and effects.
        /// </summary>
        static readonly string[] HName = { "RED", "AMBER", "GREEN", "CYAN", "BLUE", "MAGENTA" };
        static readonly float[] HHue = { 0, 45, 120, 185, 225, 310 };
        static readonly string[] HCol = { "#ff5a5a", "#ffb454", "#39d98a", "#39d8e0", "#4f8bff", "#ff5ad8" };
        /// <summary>
        /// _round starts at -1 so the first Pick may choose any entry; _locked counts completed
        /// matches.
        /// </summary>
        int _round = -1, _locked;
        float _hold;
        readonly List<Tip> _tips = new List<Tip>();
        /// <summary>
        /// Negative until the first DrawTips call, which then uses a 1/60 s step.
        /// </summary>
        float _lastDrawT = -1f;

        /// <summary>
        /// Formats with up to three decimals in invariant culture, so Need 3.0 prints as "3".
        /// </summary>
        static string N(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds halves upward: 2.5 gives 3 and -2.5 gives -2.
        /// </summary>
        static float JsRound(float v) { return Mathf.Floor(v + 0.5f); }

        public override void Enter() { Need = 3.0f; Pick(); }
        /// <summary>
        /// Draws a new target index, rerolling until it differs from the previous round, and clears
        /// the hold timer.
        /// </summary>
        void Pick()
        {
            int prev = _round, r;
            do { r = (int)(R.Rnd() * HName.Length); } while (prev >= 0 && r == prev);
            _round = r; _hold = 0;
        }
        public override void Tick(float dt)
        {
            SenseValues d = R.V;
            // Hue distance on the 360-degree wheel: hue 350 against RED at 0 gives diff 350, so dd
            // is 10 and counts as close.
            float diff = Mathf.Abs(d.hue - HHue[_round]);
            float dd = Mathf.Min(diff, 360 - diff);
            // Grey or washed-out colors with saturation of 0.25 or less never count, whatever
            // their hue.
            if (d.sat > 0.25f && dd < 30)
            {
                _hold += dt;
                // Hold must exceed 0.8 s; losing the match drains it at the same rate instead of
                // resetting it.
                if (_hold > 0.8f)
                {
                    _locked++;
                    R.Snd("lock"); R.Buzz(20); R.Flash();
                    string col = HCol[_round];
                    R.Burst(150, 68, new[] { col, "#fff" }, 18, 3.4f); R.Ring(150, 68, col, 150); R.Num(150, 54, 0);
                    R.PushE("HUE" + ((int)d.hue).ToString());
                    R.Progress = Mathf.Min(1, _locked / Need);
                    // Pick resets _hold, so each new round needs a fresh 0.8 s hold.
                    if (_locked < Need) { Pick(); return; }
                }
            }
            else { _hold = Mathf.Max(0, _hold - dt); }
        }

        // Round rect fill with a vertical gradient.
        static readonly Color[] _g2 = new Color[2];
        static readonly Color[] _g3 = new Color[3];
        static readonly float[] _s3 = { 0f, 0.5f, 1f };
        /// <summary>
        /// Approximates a vertical three-stop gradient (a at top, b at mid height, e at bottom)
        /// inside a rounded rectangle, using four solid corner circles plus gradient strips.
        /// </summary>
        static void GradRRectV(StageCanvas c, float x, float y, float w, float h, float r, Color a, Color b, Color e)
        {
            // Radius is clamped to half the smaller side so corners never overlap.
            r = Mathf.Min(r, Mathf.Min(w, h) * 0.5f);
            float tR = r / h;
            // Each corner circle gets one flat color, sampled halfway through its corner band: tR
            // is sampled on the a-to-b half, giving the color at height r/2.
            Color rTop = Color.Lerp(a, b, tR), rBot = Color.Lerp(b, e, 1f - tR);
            c.FillCircle(x + r, y + r, r, rTop);
            c.FillCircle(x + w - r, y + r, r, rTop);
            c.FillCircle(x + r, y + h - r, r, rBot);
            c.FillCircle(x + w - r, y + h - r, r, rBot);
            // Colors at heights r and h - r. For the 84x44 swatch with r 9, tR is about 0.205, so
            // ymid is a lerped 41% toward b.
            Color ymid = Color.Lerp(a, b, 2f * tR), ymid2 = Color.Lerp(b, e, 1f - 2f * tR);
            _g2[0] = a; _g2[1] = ymid;
            c.GradientRect(x + r, y, w - 2 * r, r, _g2, null, true);
            _g2[0] = ymid2; _g2[1] = e;
            c.GradientRect(x + r, y + h - r, w - 2 * r, r, _g2, null, true);
            // The middle band is skipped when the radius fills the full height; its stops are
            // symmetric, so b lands exactly at mid height.
            if (h - 2 * r > 0) { _g3[0] = ymid; _g3[1] = b; _g3[2] = ymid2; c.GradientRect(x, y + r, w, h - 2 * r, _g3, _s3, true); }
        }

        /// <summary>
        /// Draws a color tile lighter at the top and darker at the bottom, with a white outline and
        /// a translucent highlight over the top 40%; hot adds glow and a thicker outline.
        /// </summary>
        static void Swatch(StageCanvas c, float x, float y, float w, float h, string col, bool hot)
        {
            c.Save();
            if (hot) c.Glow = 1.8f;
            GradRRectV(c, x, y, w, h, 9, Hex.Lighten(col, 60), Hex.C(col), Hex.Lighten(col, -30));
            c.Restore();
            c.StrokeRoundRect(x, y, w, h, 9, Color.white, hot ? 2.5f : 1.5f);
            c.FillRoundRect(x + 5, y + 4, w - 10, h * 0.4f, 5, new Color(1, 1, 1, 0.3f));
        }

        public override void Draw(StageCanvas c, float t)
        {
            float H = 300f, B = 310f, dy = Dy;
            SenseValues d = R.V;
            string active = HCol[_round];
            float swW = 84, swH = 44, swX = H / 2 - swW / 2, swY = 34;
            Swatch(c, swX, swY, swW, swH, active, true);
            if (_hold > 0)
            {
                float ccx = H / 2, ccy = swY + swH / 2, cR = swW / 2 + 8, a0 = -Mathf.PI / 2;
                // The ring sweeps clockwise from twelve o'clock and closes once the hold reaches
                // the 0.8 s lock threshold.
                float aEnd = a0 + 6.2832f * Mathf.Min(1, _hold / 0.8f);
                c.Save();
                c.Glow = 1;
                c.StrokeArc(ccx, ccy, cR, a0, aEnd, Color.white, 3);
                c.Restore();
                float tipX = ccx + Mathf.Cos(aEnd) * cR, tipY = ccy + Mathf.Sin(aEnd) * cR;
                // In about 65% of frames a spark spawns at the arc tip, moving roughly along the
                // tangent (angle plus about a quarter turn), with random spread and a slight
                // upward kick.
                if (R.Rnd() < 0.65f)
                {
                    float u1 = R.Rnd(), u2 = R.Rnd(), u3 = R.Rnd(), u4 = R.Rnd(), u5 = R.Rnd(), u6 = R.Rnd();
                    _tips.Add(new Tip
                    {
                        x = tipX,
                        y = tipY,
                        vx = Mathf.Cos(aEnd + 1.57f) * (1 + u1 * 1.6f) + (u2 - 0.5f) * 1.2f,
                        vy = Mathf.Sin(aEnd + 1.57f) * (1 + u3 * 1.6f) - 0.4f,
                        life = 0.8f,
                        dec = 1.6f + u4,
                        col = u5 < 0.5f ? active : "#fff",
                        sz = 1.6f + u6 * 2.6f
                    });
                }
                c.Save();
                c.Glow = 1.4f;
                c.FillCircle(tipX, tipY, 3, Color.white);
                c.Restore();
            }
            // Oscillates between 0 and 1 with a period of about 1.38 s. The prompt fades between
            // 55% and full alpha and switches to the target color on the bright half.
            float blink = (Mathf.Sin(t * 1000 / 220f) + 1) / 2;
            c.Save();
            c.Alpha *= 0.55f + 0.45f * blink;
            c.Glow = blink;
            c.Text(H / 2, swY + swH + 24, "POINT camera at " + HName[_round], 14, blink > 0.5f ? Hex.C(active) : Color.white, Align.Center, true);
            c.Restore();

            // Hue band with the detected hue marked by a pin.
            float sbY = JsRound(dy), sbW = 120, sbX2 = H / 2 - sbW / 2;
            // Round caps sit outside the gradient, which starts 6 units in, so the 120-unit band
            // maps hue 0..360 across its full width for the pin below.
            c.FillCircle(sbX2 + 6, sbY + 6, 6, HueCapL);
            c.FillCircle(sbX2 + sbW - 6, sbY + 6, 6, HueCapR);
            c.GradientRect(sbX2 + 6, sbY, sbW - 12, 12, HueBandC, HueBandS, false);
            c.StrokeRoundRect(sbX2, sbY, sbW, 12, 6, Hex.C("#2a4564"), 2.5f);
            // Pin x grows linearly with hue: hue 180 puts it at 90 + 60 = 150, the band center.
            float pinX = sbX2 + (d.hue / 360f) * sbW;
            c.FillTri(pinX, sbY - 4, pinX - 4, sbY - 10, pinX + 4, sbY - 10, Color.white);
            c.Text(H / 2, sbY + 24, "detected " + ((int)d.hue).ToString() + "deg  sat " + ((int)(d.sat * 100)).ToString() + "%", 9, Hex.C("#8fb0d4"), Align.Center, false);
            c.Text(H / 2, B - 10, "LOCKED " + _locked.ToString() + "/" + N(Need), 11, Hex.C(Accent), Align.Center, true);
            if (!R.CamActive)
            {
                c.Text(H / 2, sbY + 40, "camera off — tap the matching swatch", 9, Hex.C("#8fb0d4"), Align.Center, false);
                for (int j = 0; j < HName.Length; j++)
                {
                    int col = j % 3, row = j / 3;
                    // Fallback grid of 3 columns by 2 rows on a 68x34 pitch; the target swatch
                    // blinks at 3 Hz. Pointer hit-testing uses the same geometry.
                    Swatch(c, 58 + col * 68, sbY + 48 + row * 34, 52, 26, HCol[j], j == _round && (t * 3) % 1 > 0.5f);
                }
            }
            DrawTips(c, t);
        }

        // Hue band stops, trimmed to the 0.05..0.95 span of the full hue wheel.
        static readonly Color[] HueBandC = new Color[7];
        static readonly float[] HueBandS = new float[7];
        static readonly Color HueCapL, HueCapR;
        /// <summary>
        /// Builds the band stops from seven hues at 60-degree steps. The ends are trimmed to 5% and
        /// 95% of the wheel to leave room for the caps, and the cap colors are sampled at 2.5% and
        /// 97.5%, the middle of each cap's share.
        /// </summary>
        static PxCamColor()
        {
            var hc = new Color[7]; var hs = new float[7];
            for (int k = 0; k <= 6; k++) { hc[k] = Hex.Hsl(k * 60, 0.7f, 0.55f); hs[k] = k / 6f; }
            HueBandC[0] = GradAt(hc, hs, 0.05f); HueBandS[0] = 0f;
            // Inner stops are remapped into the trimmed span: hue 60 at 1/6 becomes (0.1667 -
            // 0.05) / 0.9, about 0.13.
            for (int i = 1; i <= 5; i++) { HueBandC[i] = hc[i]; HueBandS[i] = (hs[i] - 0.05f) / 0.9f; }
            HueBandC[6] = GradAt(hc, hs, 0.95f); HueBandS[6] = 1f;
            HueCapL = GradAt(hc, hs, 0.025f); HueCapR = GradAt(hc, hs, 0.975f);
        }
        /// <summary>
        /// Piecewise linear lookup that clamps to the end colors. For s 0.05 with stops 0 and 1/6,
        /// it returns a 30% blend of the first two colors. The minimum divisor guards against
        /// duplicate stops.
        /// </summary>
        static Color GradAt(Color[] cols, float[] stops, float s)
        {
            if (s <= stops[0]) return cols[0];
            for (int i = 1; i < stops.Length; i++)
                if (s <= stops[i]) return Color.Lerp(cols[i - 1], cols[i], (s - stops[i - 1]) / Mathf.Max(0.000001f, stops[i] - stops[i - 1]));
            return cols[cols.Length - 1];
        }

        /// <summary>
        /// Vertical offset of the hue band, 217, shared by Draw, Pointer and AutoPlay so the
        /// drawing and the hit tests agree.
        /// </summary>
        static float Dy => JsRound(217f);

        /// <summary>
        /// Advances and draws the tip sparks. Life decays with the real time between draws, but
        /// position and gravity advance a fixed amount per draw.
        /// </summary>
        void DrawTips(StageCanvas c, float t)
        {
            // The step is clamped to 0..0.05 s so a long pause or a backwards time value cannot
            // kill or revive sparks in one jump.
            float dt = _lastDrawT < 0 ? 1f / 60f : Mathf.Clamp(t - _lastDrawT, 0, 0.05f);
            _lastDrawT = t;
            // Iterates backwards so RemoveAt does not skip the next element.
            for (int i = _tips.Count - 1; i >= 0; i--)
            {
                // Tip is a class, so changes made through p persist in the list.
                Tip p = _tips[i];
                p.life -= dt * p.dec;
                if (p.life <= 0) { _tips.RemoveAt(i); continue; }
                float lf = Mathf.Max(0, p.life);
                p.x += p.vx; p.y += p.vy; p.vy += 0.14f;
                // Sparks shrink with remaining life but never below 40% of their size.
                float s = p.sz * Mathf.Max(0.4f, lf);
                c.Save();
                c.Alpha *= lf;
                c.Glow = 0.6f;
                c.FillRect(p.x - s / 2, p.y - s / 2, s, s, Hex.C(p.col));
                c.Restore();
            }
        }
        /// <summary>
        /// Touch fallback, used only on pointer-down while the camera is inactive.
        /// </summary>
        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind != PtrKind.Down || R.CamActive) return;
            float dy = Dy;
            // Row bands match the swatch rows: y 265..291 is row 0 and 299..325 is row 1; taps
            // between rows are ignored.
            int row = (y > dy + 48 && y < dy + 74) ? 0 : (y > dy + 82 && y < dy + 108) ? 1 : -1;
            if (row < 0) return;
            // Columns are 68-unit cells starting at x 58, so the 16-unit gap right of a swatch
            // counts as that swatch. For example, x 150 gives column 1.
            int col = Mathf.FloorToInt((x - 58) / 68f);
            int idx = row * 3 + col;
            if (col >= 0 && col < 3 && idx < HName.Length && idx == _round)
            {
                // Effects are centered on the tapped swatch (x + 26 is its middle), not on the
                // touch point.
                _locked++; R.Snd("lock"); R.Buzz(20); R.Flash(); R.Burst(58 + col * 68 + 26, dy + 62 + row * 34, new[] { HCol[idx], "#fff" }, 16, 3);
                R.Num(58 + col * 68 + 26, dy + 46 + row * 34, 0);
                R.Progress = Mathf.Min(1, _locked / Need);
                if (_locked < Need) { Pick(); return; }
            }
            else if (col >= 0 && col < 3 && idx < HName.Length) { R.Snd("sift"); R.Buzz(8); R.Burst(x, y, new[] { "#ff5a6a", "#fff" }, 8, 2.4f); }
        }
        int _botRound = -1;
        float _botSince;
        /// <summary>
        /// _botSince records when the current round started, so the bot waits 0.6 s before tapping.
        /// </summary>
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            if (_round != _botRound) { _botRound = _round; _botSince = t; }
            if (R.CamActive)
            {
                if (bot.Down) bot.Release();
                float goal = HHue[_round];
                float cur = bot.V.hue;
                // Signed shortest hue difference in [-180, 180): goal 310 from 0 gives -50, so the
                // hue turns down through 360.
                float diff = Mathf.Repeat(goal - cur + 180, 360) - 180;
                float st = 200 * dt;
                // Moves 200 degrees per second and snaps once within one step, so it never
                // overshoots.
                cur = Mathf.Abs(diff) <= st ? goal : cur + Mathf.Sign(diff) * st;
                bot.V.hue = Mathf.Repeat(cur, 360);
                // Saturation 0.55 clears the 0.25 threshold in Tick.
                bot.V.sat = 0.55f;
                bot.V.bright = 0.5f;
                bot.V.camLevel = 0.5f;
                return;
            }
            bot.V.hue = 0; bot.V.sat = 0; bot.V.bright = 0; bot.V.camLevel = 0;
            // A press is released on the next call, so each tap is a separate pointer-down.
            if (bot.Down) { bot.Release(); return; }
            if (t - _botSince >= 0.6f)
            {
                int col = _round % 3, row = _round / 3;
                float x = 58 + col * 68 + 26;
                float dy = Dy;
                // Row 1's center would be 312; it is clamped to 305, which still lies inside the
                // 299..325 hit band.
                float y = row == 0 ? dy + 48 + 13 : Mathf.Min(dy + 48 + 47, 305);
                bot.Press(x, y);
            }
        }

        sealed class Tip { public float x, y, vx, vy, life, dec, sz; public string col; }
    }

    /// <summary>
    /// Brightness-tracking phase: a target level bounces between 0.2 and 0.8, and time spent within
    /// 0.12 of it counts toward Need; touches add a decaying boost.
    /// </summary>
    [ScanPhase("cam_light")]
    public sealed class PxCamLight : Phase
    {
        float _target = 0.5f, _dir = 1f, _inband;
        float _touchB;
        public override void Enter() { Need = 3.4f; }
        public override void Tick(float dt)
        {
            SenseValues lv = R.V;
            // Target moves 0.1 per second, so one sweep from 0.2 to 0.8 takes 6 s.
            _target += _dir * 0.1f * dt;
            if (_target > 0.8f) { _target = 0.8f; _dir = -1; }
            if (_target < 0.2f) { _target = 0.2f; _dir = 1; }
            // The effective level is the larger of camera brightness and the touch boost, which
            // fades at 0.6 per second.
            float level = Mathf.Max(lv.bright, _touchB);
            _touchB = Mathf.Max(0, _touchB - dt * 0.6f);
            // Progress only accumulates; time out of the band never reduces it.
            if (Mathf.Abs(level - _target) < 0.12f)
            {
                _inband += dt; R.Progress = Mathf.Min(1, _inband / Need);
                R.PushE((int)(level * 99));
                if (R.Rnd() < 0.25f) R.Burst(150, 34 + (1 - level) * 238, new[] { "#c89cff", "#fff" }, 3, 1.6f);
            }
        }
        /// <summary>
        /// Maps a level of 0..1 to y 272..34, the bar's bottom and top (bar height 238).
        /// </summary>
        static float YOf(float v) { return 34 + (1 - v) * 238; }
        public override void Draw(StageCanvas c, float t)
        {
            float H = 300f, B = 310f, barH = B - 72, barX = H / 2 - 84 / 2;
            Color ac = Hex.C(Accent);
            float level = Mathf.Max(R.V.bright, _touchB);
            bool inband = Mathf.Abs(level - _target) < 0.12f;
            c.FillRoundRect(barX, 34, 84, barH, 8, Hex.C("#0c2138"));
            c.StrokeRoundRect(barX, 34, 84, barH, 8, Hex.C("#2a4564"), 2.5f);
            // The band's top is at target + 0.12, and its height 0.24 * barH spans the whole
            // window. Target 0.5 draws from y 124.4 to 181.6.
            float bt = YOf(_target + 0.12f);
            c.Save();
            c.Glow = 1;
            c.FillRect(barX + 2, bt, 84 - 4, 0.24f * barH, Hex.C("#aa44ff"));
            c.Restore();
            c.StrokeRect(barX + 2, bt, 84 - 4, 0.24f * barH, Hex.C("#aa44ff"), 2.5f);
            float ly = YOf(level);
            // gradient from ly to barY+barH (bar bottom)
            if ((34 + barH) - ly > 0)
                c.GradientRect(barX + 2, ly, 84 - 4, (34 + barH) - ly,
                    new[] { inband ? Hex.C("#d9b3ff") : ac, new Color(0, 0, 0, 0) }, null, true);
            c.Save();
            if (inband) c.Glow = 1.2f;
            c.FillRect(barX - 3, ly - 2, 84 + 6, 4, inband ? Hex.C("#e6ccff") : Color.white);
            c.Restore();
            Color c1 = inband ? Hex.C("#e6ccff") : Hex.Lighten(ac, 30), c2 = inband ? Hex.C("#aa44ff") : ac;
            c.Save();
            c.Glow = inband ? 1.8f : 1f;
            c.RadialGradient(H / 2, ly, 1, 12, new[] { Color.white, c1, Color.Lerp(c1, c2, 0.81481487f) }, new[] { 0f, 0.59999996f, 1f });
            c.StrokeCircle(H / 2, ly, 12, new Color(1, 1, 1, 0.6f), 1.5f);
            c.Restore();
            if (inband && R.Rnd() < 0.3f) R.Burst(H / 2, ly, new[] { "#c89cff", "#fff" }, 4, 2.2f);
            c.Text(H / 2, B - 12, R.CamActive ? "COVER / UNCOVER the camera" : "tap to pulse light", 10, Hex.C("#dff0ff"), Align.Center, true);
            c.Text(H / 2, 24, "LUX " + ((int)(level * 100)).ToString() + "%", 10, ac, Align.Center, true);
        }
        public override void Pointer(float x, float y, PtrKind kind)
        {
            // Each down or drag event adds 0.12 to the boost, capped at 1, regardless of camera
            // state or position.
            if (kind == PtrKind.Down || kind == PtrKind.Drag)
                _touchB = Mathf.Min(1, _touchB + 0.12f);
        }
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            if (R.CamActive)
            {
                if (bot.Down) bot.Release();
                float cur = bot.V.bright;
                // Eases brightness toward the target with a per-frame factor of 5 * dt, capped at
                // 1.
                cur += (_target - cur) * Mathf.Min(1, dt * 5);
                bot.V.bright = cur;
                bot.V.camLevel = cur;
                return;
            }
            bot.V.bright = 0; bot.V.camLevel = 0;
            if (bot.Down) { bot.Release(); return; }
            // Taps only while one more 0.12 step would land at or below target + 0.1, staying
            // inside the band's upper edge; decay then lets the boost fall back.
            if (_touchB + 0.12f <= _target + 0.1f)
                bot.Press(150, YOf(_touchB));
        }
    }

    /// <summary>
    /// Motion phase: movement above 0.16 from the camera or touch drags charges toward Need in
    /// proportion to its strength, and charge drains slowly when still.
    /// </summary>
    [ScanPhase("cam_motion")]
    public sealed class PxCamMotion : Phase
    {
        float _charge, _touchMo;
        public override void Enter() { Need = 3.4f; }
        public override void Tick(float dt)
        {
            float mo = Mathf.Max(R.V.motion, _touchMo);
            _touchMo = Mathf.Max(0, _touchMo - dt * 1.6f);
            // Charge rate is 1.8 * mo per second: at mo 0.5 it reaches Need 3.4 in about 3.8 s.
            // Progress is written only while charging.
            if (mo > 0.16f) { _charge += dt * mo * 1.8f; R.Progress = Mathf.Min(1, _charge / Need); R.PushE((int)(mo * 99)); }
            else _charge = Mathf.Max(0, _charge - dt * 0.3f);
        }
        public override void Draw(StageCanvas c, float t)
        {
            float H = 300f, B = 310f;
            Color ac = Hex.C(Accent);
            Color ac2 = Hex.Lighten(ac, 40);
            float mo = Mathf.Max(R.V.motion, _touchMo);
            float cx = H / 2, cy = B / 2 - 6, ms = t * 1000f;
            c.Save();
            c.Glow = 0.6f;
            float a0 = c.Alpha;
            for (int i = 0; i < 34; i++)
            {
                // The 34 particles are spread evenly around a circle that turns once every 2.2 *
                // 2π seconds; radius grows with motion and wobbles by up to 10 units.
                float a = (i / 34f) * 6.2832f + ms / 2200f;
                float rr = 30f + mo * 72f + Mathf.Sin(ms / 120f + i * 1.7f) * 10f;
                float x = cx + Mathf.Cos(a) * rr, y = cy + Mathf.Sin(a) * rr;
                // Alpha is set from the saved base each time rather than multiplied, so it does
                // not compound across particles.
                c.Alpha = a0 * (0.3f + mo * 0.6f);
                float s = 2 + mo * 3;
                c.FillRect(x - s / 2, y - s / 2, s, s, i % 3 == 0 ? ac2 : ac);
            }
            c.Restore();
            c.Save();
            c.Glow = (14 + mo * 16) / 10f;
            c.StrokeCircle(cx, cy, 16 + mo * 20, ac, 2.5f);
            c.Restore();
            c.Text(H / 2, B - 12, R.CamActive ? "WAVE a hand / sweep the phone" : "swipe rapidly to agitate", 10, Hex.C("#dff0ff"), Align.Center, true);
            c.Text(H / 2, 22, "FLUX " + ((int)(mo * 100)).ToString() + "%", 10, ac, Align.Center, true);
        }
        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind == PtrKind.Drag)
            {
                // Only drags count; each one adds 0.14, capped at 1, which fades at 1.6 per second
                // in Tick.
                _touchMo = Mathf.Min(1, _touchMo + 0.14f);
                if (R.Rnd() < 0.4f) R.Burst(x, y, new[] { Accent, "#fff" }, 3, 2);
            }
        }
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            if (R.CamActive)
            {
                if (bot.Down) bot.Release();
                // Motion oscillates between 0.3 and 0.8, always above the 0.16 threshold.
                bot.V.motion = 0.55f + 0.25f * Mathf.Sin(t * 9f);
                bot.V.bright = 0.45f; bot.V.camLevel = 0.45f;
                return;
            }
            bot.V.motion = 0; bot.V.bright = 0; bot.V.camLevel = 0;
            // Traces a figure path across x 60..240 and y 142.5..198.5; the first call presses and
            // later calls move, producing drags.
            float x = 150 + Mathf.Sin(t * 14) * 90;
            float y = 170.5f + Mathf.Sin(t * 7) * 28;
            if (!bot.Down) bot.Press(x, y);
            else bot.MoveTo(x, y);
        }
    }

    /// <summary>
    /// Shadow phase: the demand flips between dark and light at random intervals, and time spent
    /// matching it counts toward Need. Without a camera, holding the screen means covered.
    /// </summary>
    [ScanPhase("cam_shadow")]
    public sealed class PxCamShadow : Phase
    {
        bool _dark, _touchHold;
        float _swap = 2.2f;
        float _ok;
        bool _botDark;
        float _botSince = -9f;
        public override void Enter() { Need = 4.4f; }
        static float JsRound(float v) { return Mathf.Floor(v + 0.5f); }
        public override void Tick(float dt)
        {
            SenseValues d = R.V;
            _swap -= dt;
            // The first flip comes after 2.2 s, then every 1.6..3.0 s.
            if (_swap <= 0) { _dark = !_dark; _swap = 1.6f + R.Rnd() * 1.4f; R.Snd("toggle"); R.Buzz(10); }
            float b = d.bright;
            // With a camera, dark requires brightness below 0.34 and light requires above 0.55;
            // values in between meet neither.
            bool met = R.CamActive ? (_dark ? b < 0.34f : b > 0.55f)
                                   : (_touchHold ? _dark : !_dark);
            if (met)
            {
                _ok += dt; R.Progress = Mathf.Min(1, _ok / Need);
                R.PushE((int)(b * 99), _dark ? 1 : 0);
                if (R.Rnd() < 0.2f) R.Burst(150, 130.2f, new[] { _dark ? "#b06cff" : "#ffd23f", "#fff" }, 3, 1.4f);
            }
        }
        public override void Draw(StageCanvas c, float t)
        {
            float H = 300f, B = 310f;
            Color ac = Hex.C(Accent);
            float b = R.V.bright;
            c.Save();
            c.Glow = 1.6f;
            c.FillRoundRect(H * 0.14f, B * 0.16f, H * 0.72f, B * 0.3f, 14, _dark ? Hex.C("#181024") : Hex.C("#2b1d0a"));
            c.Restore();
            c.StrokeRoundRect(H * 0.14f, B * 0.16f, H * 0.72f, B * 0.3f, 14, _dark ? Hex.C("#b06cff") : Hex.C("#ffd23f"), 2.5f);
            c.Text(H / 2, B * 0.33f, _dark ? "COVER THE LENS" : "LET LIGHT IN", 17, _dark ? Hex.C("#d8b6ff") : Hex.C("#ffe08a"), Align.Center, true);
            c.FillRoundRect(H * 0.2f, B * 0.58f, H * 0.6f, 12, 6, Hex.C("#0c2138"));
            c.FillRoundRect(H * 0.2f, B * 0.58f, H * 0.6f * Mathf.Max(0.02f, Mathf.Min(1, b)), 12, 6, ac);
            c.Text(H / 2, B - 12, R.CamActive ? "match the demanded shadow state" : "no camera — HOLD the screen = cover", 11, Hex.C("#dff0ff"), Align.Center, true);
            c.Text(H / 2, 22, "SYNC " + ((int)JsRound(Mathf.Min(1, _ok / Need) * 100)).ToString() + "%", 11, ac, Align.Center, true);
        }
        public override void Pointer(float x, float y, PtrKind kind)
        {
            // Every pointer event, drags included, reports the current hold state.
            if (kind == PtrKind.Down) _touchHold = true;
            else if (kind == PtrKind.Up) _touchHold = false;
            R.PushE("SHD", _touchHold ? 1 : 0);
        }
        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            if (_dark != _botDark) { _botDark = _dark; _botSince = t; }
            // For 0.25 s after each flip the bot keeps following the old demand. _botSince
            // starting at -9 removes this delay at the start.
            bool wantDark = t - _botSince >= 0.25f ? _botDark : !_botDark;
            if (R.CamActive)
            {
                if (bot.Down) bot.Release();
                float cur = bot.V.bright;
                float target = wantDark ? 0.1f : 0.72f;
                cur += (target - cur) * Mathf.Min(1, dt * 12f);
                bot.V.bright = cur;
                bot.V.camLevel = cur;
                return;
            }
            bot.V.bright = 0; bot.V.camLevel = 0;
            // Holds the pointer down for as long as dark is wanted and releases it for light.
            if (wantDark && !bot.Down) bot.Press(150, 96.1f);
            else if (!wantDark && bot.Down) bot.Release();
        }
    }

    /// <summary>
    /// Timed phase with no input: progress is elapsed time over Need, with _pn evenly spaced pulse
    /// effects while shards stream inward.
    /// </summary>
    [ScanPhase("cryst")]
    public sealed class PxCryst : Phase
    {
        float _t;
        int _pulses, _pn;
        Shard[] _sh;
        struct Shard { public float a, r, sp; }
        public override void Enter()
        {
            // 5..7 pulses, each adding 1.4 s: Need becomes 8.4, 9.8 or 11.2.
            _pn = 5 + Mathf.FloorToInt(R.Rnd() * 3);
            Need = 8.4f + (_pn - 5) * 1.4f;
            _sh = new Shard[28];
            for (int i = 0; i < _sh.Length; i++) _sh[i] = new Shard { a = R.Rnd() * 6.28f, r = 80 + R.Rnd() * 48, sp = 0.7f + R.Rnd() * 0.9f };
        }
        public override void Tick(float dt)
        {
            _t += dt; R.Progress = Mathf.Min(1, _t / Need);
            for (int i = 0; i < _sh.Length; i++)
            {
                // Each shard falls inward at 24 * sp units per second and respawns at a random
                // angle and radius 80..128 once it reaches 2.
                _sh[i].r -= dt * 24 * _sh[i].sp;
                if (_sh[i].r <= 2) { _sh[i].r = 80 + R.Rnd() * 48; _sh[i].a = R.Rnd() * 6.28f; }
            }
            // With 5 pulses and Need 8.4, pulses fire at every 1.68 s. A tick that skips several
            // intervals fires only once, and the cap stops firing after the last one.
            int pulse = Mathf.FloorToInt(_t / (Need / _pn));
            if (pulse > _pulses && _pulses < _pn)
            {
                _pulses = pulse;
                float pcx = 150, pcy = 155;
                R.Ring(pcx, pcy, Accent, 160);
                R.Ring(pcx, pcy, "#fff", 96);
                R.Burst(pcx, pcy, new[] { Accent, "#fff", "#b9acff", "#9d8cff" }, 22, 3.4f);
                R.Spark(pcx, pcy, "#fff");
                R.Snd("lock"); R.Buzz(16); R.Flash();
            }
        }
        public override void Draw(StageCanvas c, float t)
        {
            float cx = 150, cy = 155, ms = t * 1000f;
            float p = R.Progress;
            float pu = 0.5f + 0.5f * Mathf.Sin(ms / 1000f * 6);
            Color ac = Hex.C(Accent);
            foreach (var sh in _sh)
            {
                c.Save();
                // Shards fade in as they approach the center, fully transparent from radius 130
                // outward.
                c.Alpha *= Mathf.Max(0, 1 - sh.r / 130);
                c.Glow = 0.6f;
                c.FillRect(cx + Mathf.Cos(sh.a) * sh.r - 3, cy + Mathf.Sin(sh.a) * sh.r - 3, 6, 6, ac);
                c.Restore();
            }
            c.Save();
            c.Translate(cx, cy);
            c.Rotate(ms / 1000f * 0.5f);
            c.Save();
            c.Alpha *= Mathf.Max(0.25f, p);
            c.Glow = 1.4f + pu * 1.4f;
            c.StrokeNgon(0, 0, 20 + p * 9 + pu * 3, 6, 0, ac, 2.6f);
            c.Restore();
            c.Save();
            c.Alpha *= p * (0.4f + pu * 0.3f);
            c.FillRect(-7, -7, 14, 14, ac);
            c.Restore();
            c.Restore();
            // The pass label counts the pass in progress, capped at _pn.
            int shown = Mathf.Min(_pn, _pulses + 1);
            c.Text(cx, 298, "CRYSTALLIZING LATTICE - PASS " + shown.ToString() + "/" + _pn.ToString(), 10, Hex.C("#cfe6ff"), Align.Center, false);
        }
        /// <summary>
        /// Cluster hint uses the same 150,155 center as the drawing.
        /// </summary>
        public override ClusterHint Cluster { get { return ClusterHint.At(150, 155, 24f, 0.9f); } }

        /// <summary>
        /// No input is needed; the phase completes on time alone.
        /// </summary>
        public override void AutoPlay(ScanBot bot, float t, float dt) { }
    }
}
