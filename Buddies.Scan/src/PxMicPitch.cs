/*
 * Runs a pitch-matching phase. A target drifts between 0.15 and 0.85 at 0.13 per second, bouncing
 * at the ends. A marker eases toward a wanted value, taken from detected pitch above 60 Hz or
 * otherwise from a held touch. Time with the marker within 0.09 of the target adds to progress
 * over Need and is never lost. YOf maps the 0..1 scale to screen y for drawing. Pointer and
 * AutoPlay use the same 32..276 range in reverse, so marker, band and touch line up.
 */
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>MIC — hum a tone to WHISTLE the orbital into the teal band and HOLD it.</summary>
    [ScanPhase("mic_pitch")]
    public sealed class PxMicPitch : Phase
    {
        private float _target = 0.5f, _dir = 1f, _marker = 0.5f, _inband;
        private float? _touch;

        public override void Enter()
        {
            Need = 3.4f;
        }

        // Pitch slider: 0 (very bottom) .. 1 (very top).
        private static float YOf(float v) => 32f + (1f - v) * 244f;

        public override void Tick(float dt)
        {
            var v = R.V;
            _target += _dir * 0.13f * dt;
            if (_target > 0.85f) { _target = 0.85f; _dir = -1f; }
            if (_target < 0.15f) { _target = 0.15f; _dir = 1f; }
            float want = _marker;
            if (v.pitch > 60f)
                want = Mathf.Max(0f, Mathf.Min(1f, Mathf.Log(v.pitch / 110f, 2f) / 3.2f));
            else if (_touch != null)
                want = (float)_touch;
            // Closes a dt times 8 share of the gap each tick, capped at the whole gap; e.g. dt
            // 0.05 closes 40 percent.
            _marker += (want - _marker) * Mathf.Min(1f, dt * 8f);
            if (Mathf.Abs(_marker - _target) < 0.09f)
            {
                _inband += dt;
                R.Progress = Mathf.Min(1f, _inband / Need);
                R.PushE((int)(_marker * 999f), (int)v.pitch);
                if (R.Rnd() < 0.25f)
                    R.Burst(150f, 32f + (1f - _marker) * 244f, new[] { "#39d98a", "#fff" }, 3, 1.6f);
            }
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            var v = R.V;
            var cAcc = Hex.C(Accent);
            float x0 = 44f, x1 = W - 44f, top = 32f, bot = H - 34f;
            bool onTarget = Mathf.Abs(_marker - _target) < 0.09f;
            // the pitch rail
            c.FillRoundRect(x0 - 8f, top, x1 - x0 + 16f, bot - top, 8f, Hex.C("#0c2138"));
            c.StrokeRoundRect(x0 - 8f, top, x1 - x0 + 16f, bot - top, 8f, Hex.C("#2a4564"), 2f);
            for (int i = 0; i <= 8; i++)
            {
                float yy = YOf(i / 8f);
                c.Line(x0 - 4f, yy, x1 + 4f, yy, Hex.C("#ffffff", 0.06f), 1f);
            }
            // The band is drawn from target plus 0.09 down through 0.18 of the 244-unit rail, the
            // same extent as the plus-or-minus 0.09 hit test.
            float tTop = YOf(_target + 0.09f);
            c.Save(); c.Glow = 1.0f;
            c.FillRect(x0, tTop, x1 - x0, 0.18f * (bot - top), Hex.C("#39d98a", 0.27f));
            c.Restore();
            c.StrokeRect(x0, tTop, x1 - x0, 0.18f * (bot - top), Hex.C("#39d98a"), 2f);
            float my = YOf(_marker);
            c.Save();
            if (onTarget) c.Glow = 1.6f;
            c.GradientRect(x0, my - 5f, x1 - x0, 10f,
                new[] { new Color(0f, 0f, 0f, 0f), onTarget ? Hex.C("#7cf0b0") : cAcc, new Color(0f, 0f, 0f, 0f) },
                new[] { 0f, 0.5f, 1f }, false);
            c.Restore();
            // mic meter
            float m = Mathf.Max(0f, Mathf.Min(1f, v.mic * 1.35f));
            const float mx = 16f;
            c.FillRoundRect(12f, top, mx, bot - top, 6f, Hex.C("#0c2138"));
            c.StrokeRoundRect(12f, top, mx, bot - top, 6f, Hex.C("#2a4564"), 2f);
            float fy = YOf(m);
            if (bot - fy > 0f)
            {
                c.Save();
                if (m > 0.06f) c.Glow = 1.0f;
                c.GradientRect(12f + 2f, fy, mx - 4f, bot - fy,
                    new[] { m > 0.75f ? Hex.C("#ffd23f") : Hex.C("#39d98a"), Hex.C("#39d98a", 0f) }, null, true);
                c.Restore();
            }
            c.Text(12f + mx / 2f, bot + 12f, "MIC", 8f, Hex.C("#9db8d9"), Align.Center, true);
            c.Text(W / 2f, H - 12f, "HUM / WHISTLE to raise pitch into the band", 11f,
                onTarget ? Hex.C("#7cf0b0") : Hex.C("#dff0ff"), Align.Center, true);
            c.Text(W / 2f, 22f, "PITCH " + (int)v.pitch + "Hz", 11f, cAcc, Align.Center, true);
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind == PtrKind.Down || kind == PtrKind.Drag)
                _touch = Mathf.Max(0f, Mathf.Min(1f, 1f - (y - 32f) / 244f));
            else if (kind == PtrKind.Up)
                _touch = null;
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // With a live mic: hum the pitch that maps onto the target,
            // pitch = 110*2^(target*3.2) Hz, with a slight wobble in level.
            // Otherwise: drag the marker onto the target.
            if (R.Mic.Live)
            {
                if (bot.Down) bot.Release();
                // Inverse of Tick's pitch mapping, so target 0.5 becomes 110 times 2 to the 1.6,
                // about 333 Hz.
                bot.V.pitch = 110f * Mathf.Pow(2f, _target * 3.2f);
                bot.V.mic = 0.32f + 0.05f * Mathf.Sin(t * 5.3f);
                return;
            }
            bot.V.pitch = 0f;
            bot.V.mic = 0f;
            float y = YOf(_target);
            // Without a mic the bot presses on the target's row once, then drags along it on every
            // later call, so the touch tracks the drifting target.
            if (!bot.Down) { bot.Press(150f, y); return; }
            bot.MoveTo(150f, y);
        }
    }
}
