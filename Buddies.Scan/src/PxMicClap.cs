/*
 * Runs a strike-the-pulse phase. Tick spawns up to three pulses at random spots every 0.7 to 1.3
 * seconds, grows each ring at 24 units per second and drops it after 1.8 seconds. A mic onset
 * above 0.34 strikes the first pulse whose ring is within 17 of radius 20. A pointer down within
 * 26 units of a pulse centre strikes that pulse. Both routes go through Strike, which counts hits
 * toward Need. AutoPlay either fakes a clap or presses a pulse, remembering its last target in
 * _botLast so it doesn't aim at the same pulse twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>MIC — globe pulses must be struck with a clap/snap (or tapped).</summary>
    [ScanPhase("mic_clap")]
    public sealed class PxMicClap : Phase
    {
        private sealed class Pulse { public float x, y, r, life; }
        private readonly List<Pulse> _pulses = new List<Pulse>();
        private int _hits;
        private float _spawn;
        /// <summary>
        /// _armed makes the clap edge-triggered: it clears on a detected onset and resets only once
        /// onset falls below 0.16, so a loud clap lasting several ticks strikes at most once.
        /// </summary>
        private bool _armed = true;
        private Pulse _botLast;

        public override void Enter()
        {
            Need = 5f;
        }

        private static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public override void Tick(float dt)
        {
            var v = R.V;
            _spawn -= dt;
            if (_spawn <= 0f && _pulses.Count < 3)
            {
                float x = 50f + R.Rnd() * 200f, y = 54f + R.Rnd() * 150f;
                _pulses.Add(new Pulse { x = x, y = y, r = 0f, life = 1.8f });
                _spawn = 0.7f + R.Rnd() * 0.6f;
            }
            for (int i = 0; i < _pulses.Count; i++)
            {
                _pulses[i].r += dt * 24f;
                _pulses[i].life -= dt;
            }
            _pulses.RemoveAll(p => p.life <= 0f);

            if (v.onset > 0.34f && _armed)
            {
                _armed = false;
                // A ring reaches radius 20 about 0.83 seconds after spawning; the window accepts
                // radii 3..37, roughly ages 0.13 to 1.54 seconds. Only the first match in list
                // order is struck.
                var hit = _pulses.Find(p => Mathf.Abs(p.r - 20f) < 17f);
                if (hit != null)
                {
                    R.PushE("CLAP", (int)hit.x);
                    Strike(hit);
                }
            }
            if (v.onset < 0.16f) _armed = true;
        }

        private void Strike(Pulse p)
        {
            _pulses.Remove(p);
            _hits++;
            R.Buzz(22);
            R.Flash();
            R.Jackpot(p.x, p.y, new[] { Accent, "#ffd23f", "#fff" });
            // Progress is hits over Need; with Need 5, three strikes give 0.6.
            R.Progress = Mathf.Min(1f, _hits / Need);
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            var cAcc = Hex.C(Accent);
            foreach (var p in _pulses)
            {
                // The highlight drawn here uses a 13-unit window around radius 20, narrower than
                // the 17 used for mic strikes in Tick; taps ignore the radius.
                bool inWin = Mathf.Abs(p.r - 20f) < 13f;
                float a = Mathf.Max(0f, p.life / 1.8f);
                c.Save();
                if (inWin) c.Glow = 1.6f;
                float fa = c.Alpha;
                c.Alpha = fa * a;
                c.StrokeCircle(p.x, p.y, 20f, inWin ? Hex.C("#7cf0b0") : cAcc, inWin ? 3 : 2);
                if (inWin) c.FillCircle(p.x, p.y, 20f, Hex.C("#39d98a", 0.33f));
                c.Alpha = fa * a * 0.85f;
                c.StrokeCircle(p.x, p.y, p.r, inWin ? Color.white : Hex.Lighten(cAcc, 20f), 2f);
                c.Restore();
                c.FillCircle(p.x, p.y, 3.5f, inWin ? Hex.C("#7cf0b0") : cAcc);
            }
            c.Text(W / 2f, H - 12f, "CLAP / SNAP when a ring locks its target", 11f, Hex.C("#dff0ff"), Align.Center, true);
            c.Text(W / 2f, 22f, "STRIKES " + _hits + "/" + N(Need), 11f, cAcc, Align.Center, true);
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind != PtrKind.Down) return;
            var hit = _pulses.Find(q => Hypot(x - q.x, y - q.y) < 26f);
            if (hit != null)
            {
                R.PushE("TAP", (int)x);
                Strike(hit);
            }
        }

        private static float Hypot(float x, float y) => Mathf.Sqrt(x * x + y * y);

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // With a live mic: clap into the mic as a pulse reaches its ring.
            // Otherwise: tap the pulse.
            bool live = R.Mic.Live;
            Pulse aim = null;
            foreach (var q in _pulses)
            {
                // With a live mic the radius is projected one tick ahead (24 units per second
                // times dt); a pulse qualifies when that radius is in 20..24.
                float expectedR = live ? q.r + 24f * dt : q.r;
                if (expectedR >= 20f && expectedR < 24f && q != _botLast) { aim = q; break; }
            }
            if (live)
            {
                if (bot.Down) bot.Release();
                bot.V.onset = 0f;
                // Between claps onset is zeroed and the mic level decays by 0.7 each call, letting
                // _armed reset before the next faked clap.
                bot.V.mic *= 0.7f;
                if (aim != null && _armed)
                {
                    bot.V.onset = 1f;
                    bot.V.mic = 0.85f;
                    _botLast = aim;
                }
                return;
            }
            bot.V.onset = 0f;
            bot.V.mic = 0f;
            // Without a mic a press lasts one call: a held bot is released and returns before
            // aiming again, so presses alternate with releases.
            if (bot.Down) { bot.Release(); return; }
            if (aim != null)
            {
                bot.Press(aim.x, aim.y);
                _botLast = aim;
            }
        }
    }
}
