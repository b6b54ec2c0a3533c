/*
 * Runs an alignment phase. Enter picks a random target angle and turning direction, and Tick
 * rotates the target at 18 degrees per second. The current angle comes from touch while a finger
 * is down and otherwise from the device heading. Within 22 degrees of the target, lock time grows;
 * outside it decays at half speed. Each tick with a flip reading over 0.5 adds 0.12 to both the
 * stored boost and the shown progress. Draw reads _dial, which Tick sets. AutoPlay steers the
 * heading at a capped rate with live motion, or otherwise drags along the target arc.
 */
using System;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>MOT — rotate the device (heading) to bring the gimbal ring over your
    /// target; FLIP it for a progress boost.</summary>
    [ScanPhase("mot_flip")]
    public sealed class PxMotFlip : Phase
    {
        private float _inlock;
        private float _boost;   // the flips' share of the progress, kept beside the lock time
        private float _target;
        private float _dir;
        private float _dial;
        private bool _touch;
        private float _touchA;
        private static readonly string[] C_LOCK = { "#39d98a", "#fff" };
        private string[] _cFlip;

        public override void Enter()
        {
            Need = 3f;
            _target = R.Rnd() * 360f;
            _dir = R.Rnd() < 0.5f ? 1f : -1f;
            _cFlip = new[] { Accent, "#fff" };
        }

        /// <summary>
        /// NaN sensor values become 0 so they don't carry into the angle and comparison math.
        /// </summary>
        private static float Z(float v) => float.IsNaN(v) ? 0f : v;

        public override void Tick(float dt)
        {
            var v = R.V;
            const float W = 300f, H = 310f;
            _target = (_target + _dir * 18f * dt + 360f) % 360f;
            float cur = _touch ? _touchA : Z(v.heading);
            _dial = cur;
            // Shortest angular distance, 0..180: cur 10 and target 350 give (10 - 350 + 540) % 360
            // = 200, minus 180 = 20, which is within lock.
            float d = Mathf.Abs(((cur - _target + 540f) % 360f) - 180f);
            if (d < 22f)
            {
                _inlock += dt;
                // Lock time over Need plus the flip boost, capped at 1; 1.5 s of lock and two
                // flips give 0.5 + 0.24 = 0.74.
                R.Progress = Mathf.Min(1f, _inlock / Need + _boost);
                R.PushE((int)cur);
                if (R.Rnd() < 0.2f)
                    R.Burst(W / 2f + Mathf.Cos((_target - 90f) * Mathf.PI / 180f) * 68f,
                            H / 2f + Mathf.Sin((_target - 90f) * Mathf.PI / 180f) * 68f,
                            C_LOCK, 3, 1.8f);
            }
            else _inlock = Mathf.Max(0f, _inlock - dt * 0.5f);
            // This check runs every tick, so a flip reading that stays above 0.5 for several ticks
            // adds the boost each time.
            if (Z(v.flip) > 0.5f)
            {
                _boost += 0.12f;
                R.Progress = Mathf.Min(1f, R.Progress + 0.12f);
                R.Buzz(30);
                R.Flash();
                R.Burst(W / 2f, H / 2f, _cFlip, 14, 3f);
            }
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            float cx = W / 2f, cy = H / 2f, R0 = 68f;
            var cAcc = Hex.C(Accent);
            float d = Mathf.Abs(((_dial - _target + 540f) % 360f) - 180f);
            bool ok = d < 22f;
            c.StrokeCircle(cx, cy, R0, Hex.C("#0c2138"), 10f);
            // compass ticks
            for (int i = 0; i < 24; i++)
            {
                float a = i / 24f * 6.2832f;
                c.Line(cx + Mathf.Cos(a) * (R0 - 6f), cy + Mathf.Sin(a) * (R0 - 6f),
                       cx + Mathf.Cos(a) * (R0 + 6f), cy + Mathf.Sin(a) * (R0 + 6f), Hex.C("#ffffff", 0.07f), 1f);
            }
            // lockable arc for target
            float sT = (_target - 90f) * Mathf.PI / 180f;
            c.Save();
            c.Glow = 1.2f;
            // The arc spans 0.34 radians, about 19.5 degrees, on each side of the target, slightly
            // inside the 22-degree lock.
            c.StrokeArc(cx, cy, R0, sT - 0.34f, sT + 0.34f, Hex.C("#39d98a"), 6f);
            c.Restore();
            float sC = (_dial - 90f) * Mathf.PI / 180f;
            c.Save();
            c.Glow = 1.0f;
            c.Line(cx, cy, cx + Mathf.Cos(sC) * (R0 - 4f), cy + Mathf.Sin(sC) * (R0 - 4f), ok ? Hex.C("#7cf0b0") : cAcc, 3.5f);
            c.Restore();
            c.FillCircle(cx, cy, 5f, ok ? Hex.C("#7cf0b0") : cAcc);
            c.Text(W / 2f, H - 10f, "ROTATE / FLIP to align the gimbal", 10f, Hex.C("#dff0ff"), Align.Center, true);
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind == PtrKind.Down || kind == PtrKind.Drag)
            {
                _touch = true;
                // Same convention as drawing: a touch straight above the centre (150,155) gives 0
                // and one to its right gives 90.
                _touchA = (Mathf.Atan2(y - 155f, x - 150f) * 180f / Mathf.PI + 90f + 360f) % 360f;
            }
            else if (kind == PtrKind.Up) _touch = false;
        }

        /// <summary>
        /// _bStart is the time of the first AutoPlay call (-1 until then), and _bHead is the bot's
        /// simulated heading, seeded from the current heading.
        /// </summary>
        private float _bStart = -1f;
        private float _bHead;

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // With live motion sensing: turn the heading toward the target at a limited rate.
            // Otherwise: after a short delay, drag along the target arc on screen.
            var v = bot.V;
            if (_bStart < 0f)
            {
                _bStart = t;
                _bHead = (v.heading % 360f + 360f) % 360f;
            }
            // Flip is forced to 0, so the bot never takes the flip boost.
            v.flip = 0f;
            if (R.Mot.Live)
            {
                if (bot.Down) bot.Release();
                // Signed shortest turn in -180..180, clamped to 110 degrees per second.
                float mdiff = ((_target - _bHead + 540f) % 360f) - 180f;
                _bHead = (_bHead + Mathf.Clamp(mdiff, -110f * dt, 110f * dt) + 360f) % 360f;
                v.heading = _bHead;
                v.oriA = _bHead;
                return;
            }
            v.heading = 0f;
            v.oriA = 0f;
            // Without motion the bot waits 0.4 s from its first call, then presses toward the
            // target at radius 60 and keeps dragging there as the target turns.
            float a = (_target - 90f) * Mathf.PI / 180f;
            float px = 150f + Mathf.Cos(a) * 60f, py = 155f + Mathf.Sin(a) * 60f;
            if (!bot.Down)
            {
                if (t - _bStart >= 0.4f) bot.Press(px, py);
                return;
            }
            bot.MoveTo(px, py);
        }
    }
}
