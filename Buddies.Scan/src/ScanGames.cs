/*
 * Four motion games for a scan sequence, each driven by tilt or shake readings from R.V or by
 * touch, with each game registered under its ScanPhase key. In every class, Enter sets Need and
 * any starting layout, and Tick turns the current readings and fields into R.Progress and effects.
 * Draw renders only from those same fields, and Pointer feeds touch into the fields Tick reads.
 * AutoPlay drives a ScanBot in two ways: when R.Mot.Live it releases the pointer and writes
 * made-up sensor values into bot.V, and otherwise it zeroes those values and presses or drags the
 * bot pointer, so the touch path is exercised instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.UI;

namespace Buddies.Scan
{
    // ---- the motion games, with the touch screen standing in ----

    [ScanPhase("mot_orbit")] public sealed class PxMotOrbit : Phase
    {
        /// <summary>
        /// Grows only while _vel is above 1.2, and progress is _spin / Need, so with Need 5 the bar
        /// fills when this reaches 5.
        /// </summary>
        private float _spin;     // directed turns completed
        private float _vel;      // smoothed angular speed, rad/s
        /// <summary>
        /// Advances every Tick even with no input, at 1.5 rad/s plus 0.9 per unit of _vel, so the
        /// ring never stands still.
        /// </summary>
        private float _mote;     // orbiting mote's angle
        /// <summary>
        /// Zero means there is no previous sample; Feed then assumes a 16 ms gap, and Pointer Up
        /// resets it to zero.
        /// </summary>
        private float _ft;       // last feed time, ms
        private float _ang;      // last feed angle
        private bool _hasAng;
        private string[] _cMote; // [Accent, white]
        private float _bPh;      // bot phase
        /// <summary>
        /// An arrowhead pointing along +x, rotated onto the ring's tangent in Draw.
        /// </summary>
        private readonly Vector2[] _chev = { new Vector2(-5f, -5f), new Vector2(4f, 0f), new Vector2(-5f, 5f) };

        public override void Enter()
        {
            Need = 5;
            _cMote = new[] { Accent, "#fff" };
        }

        /// <summary>
        /// A NaN sensor reading becomes 0, so it cannot spread through the angle and speed maths.
        /// </summary>
        private static float Z(float v) { return float.IsNaN(v) ? 0f : v; }

        /// <summary>
        /// Turns successive angle samples into a smoothed angular speed: the step is wrapped into
        /// the range −π to π, divided by the elapsed time, capped at 9 and blended in at 0.3. For
        /// example, a 0.1 rad step over 16 ms is 6.25 rad/s, which moves _vel from 0 to about 1.9.
        /// The first sample after a reset only stores the angle.
        /// </summary>
        private void Feed(float a)
        {
            float now = R.Time * 1000;
            // The gap is clamped to 8–250 ms, so a stalled frame or a duplicate timestamp cannot
            // make the speed explode or vanish.
            float dt = Mathf.Max(0.008f, Mathf.Min(0.25f, (now - (_ft != 0 ? _ft : now - 16f)) / 1000f));
            _ft = now;
            if (_hasAng)
            {
                // The wrap makes a step from 3.1 to −3.1 rad count as about 0.08 rad across the
                // seam rather than 6.2 rad backwards.
                float da = a - _ang;
                while (da > Mathf.PI) da -= TAU;
                while (da < -Mathf.PI) da += TAU;
                // The absolute value means either direction of rotation counts, so there is no
                // right way round.
                float sp = Mathf.Abs(da) / dt;
                _vel += (Mathf.Min(9f, sp) - _vel) * 0.3f;
            }
            _ang = a; _hasAng = true;
        }

        public override void Tick(float dt)
        {
            // The ring drifts just now, so the mote turns at a pace rather than sitting still.
            _mote += dt * (1.5f + _vel * 0.9f);
            // Too little tilt reads a noisy angle, so a flat phone neither fakes nor cools the spin.
            float tx = Z(R.V.tiltX), ty = Z(R.V.tiltY);
            // The angle of the tilt vector is used as the stirring angle, and it is fed only when
            // the summed tilt exceeds 0.28.
            if (Mathf.Abs(tx) + Mathf.Abs(ty) > 0.28f) Feed(Mathf.Atan2(ty, tx));
            if (_vel > 1.2f)                                                 // a real spin keeps filling it
            {
                // The fill rate is _vel / 3, capped at 2.2 per second: at 6 rad/s it is 2 per
                // second, so Need 5 takes 2.5 s, and the fastest possible fill is about 2.3 s.
                _spin += dt * Mathf.Min(2.2f, _vel / 3f);
                R.Progress = Mathf.Min(1f, _spin / Need);
                // The burst is placed on the mote, using the same ring centre (150, 142.6) and
                // radius 54 that Draw uses.
                if (R.Rnd() < 0.25f) R.Burst(150f + Mathf.Cos(_mote) * 54f, 142.6f + Mathf.Sin(_mote) * 54f,
                    _cMote, 2f, 1.3f);
            }
            // The decay is applied per tick rather than per second; at 60 ticks a second the speed
            // halves in about 46 ticks with no input.
            _vel *= 0.985f;      // glides down
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            // cy works out to 142.6, which is the literal centre used in Tick, Pointer and
            // AutoPlay, so these values must change together.
            float cx = W / 2f, cy = H * 0.46f;
            bool lit = _vel > 1.2f;
            Color ring = Hex.C(Accent);
            c.StrokeCircle(cx, cy, 54f, Hex.C("#20406a"), 2f);
            c.Save();
            if (lit) c.Glow = 1.4f;
            // The lit arc runs 1.9 rad ahead of the mote, and the chevron sits just past its end,
            // at +2.5 rad.
            c.StrokeArc(cx, cy, 54f, _mote, _mote + 1.9f, lit ? Hex.C("#39d98a") : ring, 3f);
            c.Restore();
            // the chevron on the ring, pointing along the direction of travel
            float a = _mote + 2.5f;
            float mx = cx + Mathf.Cos(a) * 54f, my = cy + Mathf.Sin(a) * 54f;
            c.Save();
            c.Translate(mx, my);
            // Adding π/2 turns the arrowhead onto the tangent, and the extra 0.5 rad gives it a
            // slight lean.
            c.Rotate(a + Mathf.PI / 2f + 0.5f);
            c.Polyline(_chev, lit ? Hex.C("#7cf0b0") : Hex.C("#5c88c8"), 2.5f);
            c.Restore();
            float px = cx + Mathf.Cos(_mote) * 54f, py = cy + Mathf.Sin(_mote) * 54f;
            c.Save();
            c.Glow = 1.2f;
            c.FillCircle(px, py, 7f, lit ? Hex.C("#7cf0b0") : Color.white);
            c.Restore();

            // The speed bar is full at 3.2 rad/s.
            float speed = Mathf.Min(1f, _vel / 3.2f);
            c.FillRect(W / 2f - 62f, H - 36f, 124f, 7f, Hex.C("#14304e"));
            c.FillRect(W / 2f - 62f, H - 36f, 124f * speed, 7f, lit ? Hex.C("#39d98a") : Hex.C("#5c88c8"));
            // The tick mark sits at 0.375 of the bar, which is 1.2 / 3.2, the speed where the ring
            // lights and spin starts counting.
            float tick = W / 2f - 62f + 124f * 0.375f;
            c.Line(tick, H - 38f, tick, H - 27f, Hex.C("#7cf0b0"), 1f);
            Color dim = Hex.C("#dff0ff");
            c.Text(cx, H - 44f, "STIR the phone flat in steady circles", 11f, dim);
            c.Text(cx, H - 14f, "or DRAG your finger around the ring", 11f, dim);
            float resolvedSpin = Mathf.Min(1f, _spin / Need);
            // The percentage rounds half up, so a resolvedSpin of 0.456 reads 46%.
            c.Text(cx, 22f, "ORBIT " + (int)Mathf.Floor(resolvedSpin * 100 + 0.5f) + "%", 11f, ring);
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind == PtrKind.Hover) return;                               // only a pressed finger stirs the ring
            // Clearing the angle and time keeps the first point of the next press from being
            // compared with where the last drag ended.
            if (kind == PtrKind.Up) { _hasAng = false; _ft = 0; return; }   // a restart is a fresh sweep, not a spin
            // Any press or drag is measured as an angle around the ring centre, so the finger's
            // radius does not matter.
            Feed(Mathf.Atan2(y - 142.6f, x - 150f));
            R.PushE("ORB", (int)x);
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            SenseValues vv = bot.V;
            // The bot circles at 5.6 rad/s.
            _bPh += dt * 5.6f;
            if (R.Mot.Live)
            {
                if (bot.Down) bot.Release();
                // With an amplitude of 0.6 the summed tilt is always at least 0.6, above the 0.28
                // gate. Smoothing and decay then settle _vel near 5.3, well above 1.2.
                float tx = Mathf.Cos(_bPh) * 0.6f, ty = Mathf.Sin(_bPh) * 0.6f;
                vv.tiltX = tx; vv.tiltY = ty; vv.oriG = tx * 45f; vv.oriB = 30f + ty * 45f;
                return;
            }
            // Tilt is zeroed so the sensor path stays below its gate and only the drag feeds Feed.
            vv.tiltX = 0f; vv.tiltY = 0f; vv.oriG = 0f; vv.oriB = 0f;
            // The bot finger tracks the ring itself at radius 54, so Pointer sees the same angle
            // the bot phase holds.
            float px = 150f + Mathf.Cos(_bPh) * 54f, py = 142.6f + Mathf.Sin(_bPh) * 54f;
            if (!bot.Down) bot.Press(px, py); else bot.MoveTo(px, py);
        }
    }

    [ScanPhase("mot_shake")] public sealed class PxMotShake : Phase
    {
        /// <summary>
        /// Bursts while the charge holds in the green band.
        /// </summary>
        private static readonly string[] C_GOOD = { "#39d98a", "#fff" };
        /// <summary>
        /// Bursts for the overload discharge.
        /// </summary>
        private static readonly string[] C_OVER = { "#ff5a5a", "#ff9a3c" };
        private static readonly float[] STOPS01 = { 0f, 1f };

        private float _charge;
        /// <summary>
        /// Each press adds 0.5 (capped at 1) and the value drains at 2.5 per second, so only
        /// repeated taps keep it high.
        /// </summary>
        private float _touchS;   // a finger standing in for the shove
        private readonly Color[] _dg = new Color[2];   // reused so the dial draws without allocating
        private float _bShake;
        private float _bLastTap = -1e9f;   // the last shove's time, so the bot paces them

        public override void Enter() { Need = 3.4f; }

        private static float Z(float v) { return float.IsNaN(v) ? 0f : v; }

        public override void Tick(float dt)
        {
            float s = Mathf.Max(Z(R.V.shake), _touchS);
            _touchS = Mathf.Max(0f, _touchS - dt * 2.5f);
            // The charge rises at 1.25·s − 0.34 per second: it holds still at s = 0.272 and climbs
            // 0.91/s at s = 1. It is then clamped to 0–1.15.
            _charge += (s * 1.25f - 0.34f) * dt;
            _charge = Mathf.Max(0f, Mathf.Min(1.15f, _charge));
            // In the 0.9–1.0 band progress gains 0.55 per second, so a full bar needs about 1.8 s
            // of holding. Between 1.0 and 1.05 neither branch runs.
            if (_charge >= 0.9f && _charge <= 1f)
            {
                R.Progress = Mathf.Min(1f, R.Progress + dt * 0.55f);
                R.PushE((int)(s * 99f));
                if (R.Rnd() < 0.3f) R.Burst(150f, 155f, C_GOOD, 4f, 2.2f);
            }
            else if (_charge > 1.05f)                                      // overload: the discharge
            {
                // Past 1.05 the charge drops back to 0.7 instead of zero, so the player is not
                // sent back to the start.
                _charge = 0.7f;
                R.Flicker = 1;
                R.Burst(150f, 155f, C_OVER, 14f, 3.4f);
                R.Buzz(40);
            }
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            float cx = W / 2f, cy = H / 2f, r = 60f;
            Color ring = Hex.C(Accent);
            // The dial turns red from just above 1.0, before the discharge at 1.05, which gives a
            // warning.
            bool over = _charge > 1f;
            bool hot = _charge >= 0.9f && _charge <= 1f;
            c.StrokeCircle(cx, cy, r, Hex.C("#0c2138"), 13f);
            c.StrokeArc(cx, cy, r, TAU * 0.65f, TAU * 0.75f, Hex.A("#ffffff", 0f), 13f);
            c.Save();
            c.Glow = 1.4f;
            Color col = over ? Hex.C("#ff5a5a") : hot ? Hex.C("#7cf0b0") : ring;
            // The charge arc starts at the top and sweeps clockwise, capped at one full turn even
            // though the charge can reach 1.15.
            c.StrokeArc(cx, cy, r, -PI / 2f, -PI / 2f + TAU * Mathf.Min(1f, _charge), col, 13f);
            c.Restore();
            _dg[0] = over ? Hex.A("#ff9a3c", 55f / 255f) : hot ? Hex.A("#7cf0b0", 80f / 255f) : Hex.A("#5cc8ff", 55f / 255f);
            _dg[1] = Hex.C("rgba(0,0,0,0)");
            c.RadialGradient(cx, cy, 2f, r - 10f, _dg, STOPS01);
            // The label truncates and can read above 100, up to 115%.
            c.Text(cx, cy + 5f, ((int)(_charge * 100f)).ToString() + "%", 17f, Color.white);
            c.Text(W / 2f, H - 10f, over ? "OVERLOAD!" : "SHAKE — hold the green", 11f,
                over ? Hex.C("#ff7a7a") : Hex.C("#dff0ff"));
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            // Only Down counts, so holding or dragging a finger adds nothing, and charging needs
            // taps.
            if (kind == PtrKind.Down) _touchS = Mathf.Min(1f, _touchS + 0.5f);     // the thumb on the cell, shaking it on the bench
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            SenseValues vv = bot.V;
            if (R.Mot.Live)
            {
                if (bot.Down) bot.Release();
                // The target shake is 0.62 below 0.95 charge and 0.1 above it. That is +0.435/s
                // against −0.215/s, so the charge hovers near 0.95, inside the green band.
                float shake = _charge < 0.95f ? 0.62f : 0.1f;
                // The easing uses a time constant of about 0.12 s, so the synthetic shake ramps
                // rather than jumps.
                _bShake += (shake - _bShake) * Mathf.Min(1f, dt / 0.12f);
                vv.shake = _bShake;
                return;
            }
            vv.shake = 0f;
            // The bot releases on the tick after each press, so every press is a fresh Down that
            // Pointer counts.
            if (bot.Down) { bot.Release(); return; }
            // This allows at most one tap every 0.12 s. A tap adds 0.5 to _touchS, which is why
            // the bot stops at 0.935 rather than at 1.
            if (t - _bLastTap >= 0.12f && _charge < 0.935f)   // fire while the shove would still move it, not on the edge of overload
            {
                bot.Press(150f + 6f * Mathf.Sin(t * 7f), 155f + 5f * Mathf.Cos(t * 5f));
                _bLastTap = t;
            }
        }
    }

    [ScanPhase("mot_tilt")] public sealed class PxMotTilt : Phase
    {
        /// <summary>
        /// The core's position on the field, which is the point tilt or touch moves and the well
        /// test measures.
        /// </summary>
        private float _bx = 150f, _by = 155f;   // the core rolls from the middle
        private readonly List<Vector2> _trail = new List<Vector2>(11);
        private int _caps;
        /// <summary>
        /// Time spent inside the well, needing 0.5 s to count as a capture.
        /// </summary>
        private float _hold;
        private float _tx, _ty;
        private bool _touch;     // a finger standing in for the tilt, dragging the core on the bench
        private float _tchX, _tchY;
        private float _bTx, _bTy;   // the bot's held tilt, eased
        private readonly Color[] _ball = new Color[3];   // the core's glow: white / lit / mix(lit, core)
        private float _bStart = -1f;   // when the bot got here, so it reads the target before rolling to it

        private static readonly string[] C_JACK = { "#39d98a", "#7cf0b0", "#ffd23f" };
        private static readonly float[] BALL_STOPS = { 0f, 0.5416667f, 1f };

        public override void Enter()
        {
            // Need is 3 plus a floored multiple of R.Rnd, so it is a whole number and N prints it
            // without a decimal.
            Need = 3f + Mathf.Floor(R.Rnd() * 5f);
            Nt();
        }

        private void Nt()
        {
            // A new well centre is placed 50 px plus up to 200 times R.Rnd on each axis, keeping
            // it clear of the edges.
            _tx = 50f + R.Rnd() * 200f;
            _ty = 50f + R.Rnd() * 200f;
        }

        private static float Z(float v) { return float.IsNaN(v) ? 0f : v; }
        private static float Hyp(float dx, float dy) { return Mathf.Sqrt(dx * dx + dy * dy); }

        public override void Tick(float dt)
        {
            SenseValues v = R.V;
            const float W = 300f, H = 310f;
            // A finger pulls the core a fraction min(1, 10·dt) of the gap each tick, about a sixth
            // at 60 fps. Tilt instead rolls it at 170 px/s per unit of tilt.
            if (_touch) { _bx += (_tchX - _bx) * Mathf.Min(1f, dt * 10f); _by += (_tchY - _by) * Mathf.Min(1f, dt * 10f); }
            else { _bx += Z(v.tiltX) * 170f * dt; _by += Z(v.tiltY) * 170f * dt; }
            _bx = Mathf.Max(10f, Mathf.Min(W - 10f, _bx));
            // The bottom margin is 20 rather than 10, which keeps the core above the caption line.
            _by = Mathf.Max(10f, Mathf.Min(H - 20f, _by));
            _trail.Add(new Vector2(_bx, _by));
            if (_trail.Count > 10) _trail.RemoveAt(0);
            // The 30 px capture radius matches the well ring drawn in Draw.
            if (Hyp(_bx - _tx, _by - _ty) < 30f)
            {
                _hold += dt;
                if (_hold >= 0.5f)   // held for half a second: the core lands in the well
                {
                    _hold = 0f;
                    _caps++;
                    R.Progress = Mathf.Min(1f, _caps / Need);
                    R.PushE("CORE", (int)_bx);
                    R.Jackpot(_tx, _ty, C_JACK);
                    R.Buzz(20);
                    R.Flash();
                    // Only moves the well while caps remain, so after the last capture the well
                    // stays where it was.
                    if (_caps < Need) Nt();
                }
            }
            else _hold = Mathf.Max(0f, _hold - dt * 0.6f);
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            Color ring = Hex.C(Accent);
            bool inside = Hyp(_bx - _tx, _by - _ty) < 30f;
            // The well pulses: pulse = 0.5+0.5*sin(t*4).
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 4f);
            c.Save();
            // The glow breathes between 1.2 and 1.8 with the pulse.
            c.Glow = (12f + pulse * 6f) / 10f;
            c.StrokeCircle(_tx, _ty, 30f, Hex.A("#39d98a", 0.4f + pulse * 0.4f), 3f);
            c.StrokeCircle(_tx, _ty, 19f + pulse * 6f, Hex.A("#7cf0b0", 55f / 255f), 2f);
            c.Restore();
            c.FillCircle(_tx, _ty, 30f, Hex.A("#39d98a", 1f / 13f));
            Color cross = Hex.A("#39d98a", 110f / 255f);
            c.Line(_tx - 10f, _ty, _tx + 10f, _ty, cross, 1.5f);
            c.Line(_tx, _ty - 10f, _tx, _ty + 10f, cross, 1.5f);
            // The core is drawn with its own light (a radial gradient, glow 1.8), so the trail samples and
            // the gradient below are it.
            for (int i = 0; i < _trail.Count; i++)
            {
                // a runs from 0 for the oldest sample to (n−1)/n for the newest, so the trail
                // grows in size and opacity toward the core.
                float a = (float)i / _trail.Count;
                c.Save();
                c.Alpha *= a * 0.4f;
                c.FillCircle(_trail[i].x, _trail[i].y, 10f * a, ring);
                c.Restore();
            }
            c.Save();
            c.Glow = 1.8f;
            Color lit = inside ? Hex.C("#7cf0b0") : Hex.Lighten(ring, 30f);
            Color core = inside ? Hex.C("#39d98a") : ring;
            _ball[0] = Color.white; _ball[1] = lit; _ball[2] = Color.Lerp(lit, core, 0.84615385f);
            c.RadialGradient(_bx, _by, 1f, 13f, _ball, BALL_STOPS);
            c.Restore();
            // The dwell arc fills over the same 0.5 s that Tick needs for a capture.
            if (_hold > 0f) c.StrokeArc(_tx, _ty, 36f, -PI / 2f, -PI / 2f + TAU * Mathf.Min(1f, _hold / 0.5f), Hex.C("#7cf0b0"), 4f);
            c.Text(W / 2f, H - 10f, "TILT to roll the core into the well · " + _caps + "/" + N(Need), 11f, Hex.C("#dff0ff"));
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            // Down or Drag makes the finger steer the core, and Up hands control back to tilt;
            // Hover does neither.
            if (kind == PtrKind.Down || kind == PtrKind.Drag) { _touch = true; _tchX = x; _tchY = y; return; }
            if (kind == PtrKind.Up) _touch = false;
        }

        // 3 caps reads "3"; 3.5 reads "3.5".
        private static string N(float v)
        {
            float r = Mathf.Round(v);
            // Values within 1e-4 of a whole number print as integers. Others use the invariant
            // culture, so the decimal point is always a dot.
            return Mathf.Abs(v - r) < 1e-4f ? ((int)r).ToString() : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            SenseValues vv = bot.V;
            if (_bStart < 0f) _bStart = t;
            if (R.Mot.Live)
            {
                // Tilt toward the well, clamped and eased.
                if (bot.Down) bot.Release();
                // The tilt is proportional to the offset over 60 px, clamped at 0.8, so a core 60
                // px or more away rolls at about 136 px/s. It slows as the core nears the well, so
                // it does not overshoot.
                float gx = Mathf.Clamp((_tx - _bx) / 60f, -0.8f, 0.8f), gy = Mathf.Clamp((_ty - _by) / 60f, -0.8f, 0.8f);
                _bTx += (gx - _bTx) * Mathf.Min(1f, dt * 8f);
                _bTy += (gy - _bTy) * Mathf.Min(1f, dt * 8f);
                vv.tiltX = _bTx; vv.tiltY = _bTy;
                vv.oriG = _bTx * 45f; vv.oriB = 30f + _bTy * 45f;
                return;
            }
            vv.tiltX = 0f; vv.tiltY = 0f; vv.oriG = 0f; vv.oriB = 0f;
            // The bot reads the target before it grabs the core.
            if (!bot.Down) { if (t - _bStart >= 0.4f) bot.Press(_bx, _by); return; }
            // Drag the core onto the well: step straight at it, capped at the hand's speed so the glide shows.
            float dx = _tx - bot.X, dy = _ty - bot.Y, d = Hyp(dx, dy);
            float step = 420f * dt;
            // The bot moves at 420 px/s; the core then eases after the finger under Tick's touch
            // pull.
            if (d > step) bot.MoveTo(bot.X + dx / d * step, bot.Y + dy / d * step);
            else if (d > 0.01f) bot.MoveTo(_tx, _ty);
        }
    }

    [ScanPhase("sigil")] public sealed class PxSigil : Phase
    {
        /// <summary>
        /// Seven colours for five or six nodes, so each node in a constellation gets its own.
        /// </summary>
        private static readonly string[] NCOL = { "#ff5a6a", "#ffb454", "#39d98a", "#39d8e0", "#4f8bff", "#c77bff", "#ff5ad8" };
        private static readonly float[] STOPS01 = { 0f, 1f };

        private readonly List<Node> _nodes = new List<Node>(6);
        /// <summary>
        /// _next is the index of the node that must be hit next; tapping follows list order. _done
        /// counts finished constellations.
        /// </summary>
        private int _next, _done;
        /// <summary>
        /// −1 means no regeneration is pending; a positive value counts down to a Gen call.
        /// </summary>
        private float _genT = -1f;         // pause before the next constellation
        private readonly Color[] _g2 = new Color[2];
        private float _lastDrawT = -1f;   // for the frame interval
        private readonly List<Mote> _motes = new List<Mote>(16);   // the sparks trailing the rider
        private float _bWait = -1f;       // a beat after the fanfare before the next constellation
        private const float MID = 0.35f;   // the glow's common alpha factor

        private sealed class Node
        {
            /// <summary>
            /// fl is a flash level that decays at 2.5 per second; rip counts down to a found node's
            /// next ripple ring.
            /// </summary>
            public float x, y, fl, rip;
            public string col;
            /// <summary>
            /// Colours are parsed once in Gen, so Draw does no hex parsing per frame.
            /// </summary>
            public Color c, lite50, lite70, c66;
            public string[] cHit, cDone;
        }

        // A spark shed by the rider on the line to the next node.
        private struct Mote { public float x, y, vx, vy, life, sz; public Color col; }

        public override void Enter()
        {
            Need = 4f;
            Gen();
        }

        private void Gen()
        {
            _nodes.Clear();
            // Each constellation has 5 plus a floored multiple of R.Rnd nodes, placed within x
            // 40–260 and y 40–220.
            int n = 5 + Mathf.FloorToInt(R.Rnd() * 2f);
            for (int i = 0; i < n; i++)
            {
                float x = 40f + R.Rnd() * 220f, y = 40f + R.Rnd() * 180f;
                string col = NCOL[i % NCOL.Length];
                float rip = 0.6f + R.Rnd() * 0.9f;
                Color cc = Hex.C(col);
                _nodes.Add(new Node
                {
                    x = x, y = y, rip = rip, col = col, c = cc,
                    lite50 = Hex.Lighten(cc, 50f), lite70 = Hex.Lighten(cc, 70f), c66 = Hex.C(col + "66"),
                    cHit = new[] { col, "#fff", Hex.ToHex(Hex.Lighten(cc, 60f)) },
                    cDone = new[] { col, "#fff", "#ffd23f" }
                });
            }
            _next = 0;
        }

        private static float Hyp(float dx, float dy) { return Mathf.Sqrt(dx * dx + dy * dy); }

        public override void Tick(float dt)
        {
            // Gen runs only when the countdown crosses zero, and resetting to −1 first keeps it
            // from firing again.
            if (_genT > 0f) { _genT -= dt; if (_genT <= 0f) { _genT = -1f; Gen(); } }
            for (int i = 0; i < _nodes.Count; i++)
            {
                Node nd = _nodes[i];
                if (nd.fl > 0f) nd.fl = Mathf.Max(0f, nd.fl - dt * 2.5f);
                if (i < _next)
                {
                    nd.rip -= dt;
                    // Every found node sends out a ring every 1.1–1.9 s, so the completed path
                    // keeps pulsing.
                    if (nd.rip <= 0f) { nd.rip = 1.1f + R.Rnd() * 0.8f; R.Ring(nd.x, nd.y, nd.col, 85f); }
                }
            }
        }

        public override void Draw(StageCanvas c, float t)
        {
            if (_next > 0)   // the constellation fills in as you go: a lit path through the found nodes
            {
                float raw = 0.6f + 0.4f * Mathf.Sin(t * 3.4f);
                // Segments join each found node to the one before it, drawing the path in the
                // order the nodes were hit.
                for (int i = 1; i < _next && i < _nodes.Count; i++)
                {
                    Node a = _nodes[i - 1], b = _nodes[i];
                    c.Save();
                    c.Glow = (8f + raw * 6f) / 10f;
                    c.Line(a.x, a.y, b.x, b.y, b.c, 3f + raw * 0.8f);
                    c.Restore();
                }
                if (_next < _nodes.Count)   // a mote rider sweeps the line to the next node
                {
                    Node a = _nodes[_next - 1], b = _nodes[_next];
                    // The rider sweeps from the last found node to the target once every 1/1.3 s,
                    // about 0.77 s.
                    float rs = t * 1.3f % 1f;
                    float mx = a.x + (b.x - a.x) * rs, my = a.y + (b.y - a.y) * rs;
                    c.Save();
                    c.Glow = 1f;
                    c.Alpha *= 0.9f;
                    c.FillCircle(mx, my, 3.2f, Color.white);
                    c.Restore();
                    // Motes are spawned from Draw, so how many appear depends on the frame rate
                    // rather than on Tick.
                    if (R.Rnd() < 0.3f)   // a trail from the rider
                        _motes.Add(new Mote { x = mx, y = my, life = 0.5f, col = b.c,
                            vx = (R.Rnd() - 0.5f) * 1.2f, vy = (R.Rnd() - 0.5f) * 1.2f, sz = 1.4f + R.Rnd() * 1.6f });
                }
            }

            Color dim = Hex.C("#8fc0e8");
            for (int i = 0; i < _nodes.Count; i++)
            {
                Node nd = _nodes[i];
                bool fnd = i < _next, next = i == _next;
                float pv = 0.5f + 0.5f * Mathf.Sin(t * 4.5f + i * 0.7f);   // pulse breathes 0.5 + 0.5·sin(t·4.5 + i·0.7)
                if (next)   // the target wells around itself
                {
                    c.Save();
                    c.Alpha *= 0.25f + MID * pv;
                    c.FillCircle(nd.x, nd.y, 17f + pv * 9f, nd.c);
                    c.Restore();
                    StageDraw.GlowCircle(c, nd.x, nd.y, 13f + pv * 1.5f, Color.white, 10f);
                }
                if (nd.fl > 0f)   // the light burst
                {
                    c.Save();
                    c.Alpha *= nd.fl;
                    c.FillCircle(nd.x, nd.y, 14f + (1f - nd.fl) * 16f, Color.white);
                    c.Restore();
                }
                float rad = fnd ? 10f : (next ? 12f + pv * 1.5f : 9f);
                if (fnd) { _g2[0] = nd.lite50; _g2[1] = nd.c; }
                else if (next) { _g2[0] = nd.lite70; _g2[1] = nd.c66; }
                else { _g2[0] = Hex.C("#1a3a5a"); _g2[1] = Hex.C("#0e2238"); }
                c.RadialGradient(nd.x, nd.y, 1f, rad, _g2, STOPS01);
                c.StrokeCircle(nd.x, nd.y, rad, next ? Color.white : fnd ? nd.c : Hex.C("#3a5a82"), next ? 2.6f : 2f);
                c.Text(nd.x, nd.y + 0.5f + 11f * 0.35f, (i + 1).ToString(), 11f, fnd || next ? Color.white : dim);
            }

            // The sparks, aged in frames. The frame interval is clamped so a long frame does not throw them around.
            float dtFrame = _lastDrawT >= 0f ? Mathf.Clamp(t - _lastDrawT, 0f, 0.05f) : 1f / 60f;
            _lastDrawT = t;
            // Velocities and gravity are in per-frame units at 60 fps, so frames scales them to
            // the real interval.
            float frames = dtFrame * 60f;
            for (int i = _motes.Count - 1; i >= 0; i--)
            {
                Mote mo = _motes[i];
                // A life of 0.5 draining at 2.2 per second lasts about 0.23 s.
                mo.life -= dtFrame * 2.2f;
                if (mo.life <= 0f) { _motes.RemoveAt(i); continue; }
                mo.x += mo.vx * frames;
                mo.y += mo.vy * frames;
                mo.vy += 0.14f * frames;
                float a = Mathf.Max(0f, mo.life);                        // alpha and size leave with the life
                float half = mo.sz * Mathf.Max(0.4f, a) / 2f;            // the size floors at 0.4 of full
                c.Save();
                c.Alpha *= a;
                c.Glow = 0.6f;
                c.FillRect(mo.x - half, mo.y - half, half * 2f, half * 2f, mo.col);
                c.Restore();
                // Mote is a struct, so the modified copy must be stored back, or its motion and
                // ageing would be lost.
                _motes[i] = mo;
            }
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind == PtrKind.Hover) return;
            // After the last node is hit _next equals the count, so taps are ignored until Gen
            // resets it.
            if (_next >= _nodes.Count) return;
            Node nd = _nodes[_next];
            // Any press or drag within 20 px of the next node counts, so sweeping a finger through
            // the nodes in order works. Other nodes never react.
            if (Hyp(x - nd.x, y - nd.y) < 20f)
            {
                nd.fl = 1f;
                R.Burst(nd.x, nd.y, nd.cHit, 16f, 3.2f);
                R.Ring(nd.x, nd.y, nd.col, 150f);
                R.Spark(nd.x, nd.y, "#fff");
                _next++;
                R.PushE((int)x, (int)y);
                // The sound alternates by count: odd counts play "lock" and even counts play
                // "coin".
                R.Snd(_next % 2 != 0 ? "lock" : "coin");
                R.Buzz(18);
                R.Flash();
                if (_next >= _nodes.Count)
                {
                    for (int i = 0; i < _nodes.Count; i++)
                    {
                        Node nd2 = _nodes[i];
                        R.Burst(nd2.x, nd2.y, nd2.cDone, 10f, 2.8f);
                        R.Ring(nd2.x, nd2.y, nd2.col, 120f);
                    }
                    _done++;
                    // Need is 4, so four constellations fill the bar.
                    R.Progress = _done / Need;
                    R.Snd("reveal");
                    // After the final constellation no new one is scheduled, and the finished
                    // layout stays on screen.
                    if (_done < Need) _genT = 0.2f;
                }
            }
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // On the first call the bot waits 0.6 s before starting.
            if (_bWait < 0f) _bWait = t + 0.6f;   // read the targets, then start like a player would
            if (!bot.Down)
            {
                // The bot presses only on a fresh constellation with no pending regeneration; the
                // press lands on node 0 and hits it at once.
                if (_genT < 0f && _next == 0 && _nodes.Count > 0 && t >= _bWait) bot.Press(_nodes[0].x, _nodes[0].y);   // start
                return;
            }
            // After the last node it lifts the finger and waits 0.45 s, which outlasts the 0.2 s
            // regeneration delay.
            if (_next >= _nodes.Count) { bot.Release(); _bWait = t + 0.45f; return; }
            Node nd = _nodes[_next];
            // Drag to the target, at the hand's speed so the glide shows on the trail.
            float dx = nd.x - bot.X, dy = nd.y - bot.Y, d = Hyp(dx, dy);
            float step = 420f * dt;
            if (d > step) bot.MoveTo(bot.X + dx / d * step, bot.Y + dy / d * step);
            else if (d > 0.01f) bot.MoveTo(nd.x, nd.y);
            else bot.MoveTo(nd.x + 1f, nd.y);
        }
    }
}
