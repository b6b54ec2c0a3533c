/*
 * Runs a clap-on-the-beat phase on a 1.05 second cycle. Tick advances the clock and opens a window
 * during the middle of each beat (phase 0.36 to 0.64), playing a cue as it opens. It also calls
 * Tap on an edge-triggered mic onset. Tap is reached from both the mic and any pointer down; it
 * scores a hit if the window is open, and otherwise plays a miss and starts a 0.3 second red
 * flash. Draw computes the orb height and stores it in _orbY, so Tap's burst uses the last drawn
 * height. AutoPlay acts at most once per beat index.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>MIC — clap on the beat. The orb sweeps up and down every beat;
    /// a clap while it's in the window scores an echo. Tap anywhere counts too.</summary>
    [ScanPhase("mic_echo")]
    public sealed class PxMicEcho : Phase
    {
        private const float Beat = 1.05f;
        private int _hits;
        private float _t;
        private float _missT;
        private float _orbY;
        private bool _win;
        private bool _armed = true;
        /// <summary>
        /// Index of the last beat the bot acted on; -1 means none yet, so beat 0 can still be used.
        /// </summary>
        private int _botBeat = -1;

        public override void Enter()
        {
            Need = 6f;
        }

        private static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public override void Tick(float dt)
        {
            var v = R.V;
            _t += dt;
            if (_missT > 0f) _missT -= dt;
            // Phase within the current beat, e.g. _t 2.5 gives 2.5 % 1.05 = 0.4, phase about
            // 0.381, inside the window.
            float ph = (_t % Beat) / Beat;
            bool inWin = ph > 0.36f && ph < 0.64f;
            if (inWin && !_win) R.Snd("target");
            _win = inWin;
            if (v.onset > 0.34f && _armed)
            {
                _armed = false;
                Tap();
            }
            // Onset must drop below 0.16 before another clap counts, so a sustained onset taps
            // only once.
            if (v.onset < 0.16f) _armed = true;
        }

        private void Tap()
        {
            const float W = 300f, H = 310f;
            if (_win)
            {
                _hits++;
                R.Snd("lock");
                R.Snd("coin");
                R.Buzz(18);
                // Before Draw has run, _orbY is 0 and the burst falls back to 72 percent of the
                // height.
                float oy = _orbY != 0f ? _orbY : H * 0.72f;
                R.Burst(W / 2f, oy, new[] { Accent, "#fff", "#ffd23f" }, 16, 3.4f);
                R.Ring(W / 2f, oy, "#fff", 150f);
                R.Progress = Mathf.Min(1f, _hits / Need);
                R.PushE("ECHO", _hits);
            }
            else
            {
                R.Snd("back");
                R.Buzz(6);
                _missT = 0.3f;
                R.Burst(W / 2f, H * 0.73f, new[] { "#ff5a6a", "#fff" }, 7, 2.2f);
            }
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            var cAcc = Hex.C(Accent);
            float ph = (_t % Beat) / Beat;
            // Phase 0 puts the orb at 0.18 H (55.8) and phase 0.5 at its lowest point, 0.68 H
            // (210.8), inside the band drawn from 0.66 H to 0.80 H.
            float y = H * 0.18f + Mathf.Abs(Mathf.Sin(ph * Mathf.PI)) * (H * 0.5f);
            _orbY = y;
            c.Line(W * 0.2f, H * 0.74f, W * 0.8f, H * 0.74f, Hex.C("#20406a"), 2f);
            if (_win)
            {
                c.Save(); c.Glow = 1.8f;
                c.FillRoundRect(W * 0.2f, H * 0.66f, W * 0.6f, H * 0.14f, 9f, Hex.C("#39d98a", 0.22f));
                c.Restore();
            }
            if (_missT > 0f)
            {
                c.Save(); c.Glow = 1.4f;
                c.StrokeRoundRect(W * 0.2f, H * 0.66f, W * 0.6f, H * 0.14f, 9f, Hex.C("#ff5a6a"), 3f);
                c.Restore();
            }
            c.StrokeRoundRect(W * 0.2f, H * 0.66f, W * 0.6f, H * 0.14f, 9f, _win ? Hex.C("#39d98a") : Hex.C("#2a4564"), 2f);
            c.Save(); c.Glow = 1.2f;
            c.FillCircle(W / 2f, y, 9f, _win ? Hex.C("#7cf0b0") : cAcc);
            c.Restore();
            c.Text(W / 2f, H - 12f, "CLAP — or just TAP anywhere — as the orb lands", 11f, Hex.C("#dff0ff"), Align.Center, true);
            c.Text(W / 2f, 22f, "ECHOES " + _hits + "/" + N(Need), 11f, cAcc, Align.Center, true);
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind == PtrKind.Down)
            {
                // Any pointer down counts wherever it lands, and is logged with its x.
                R.PushE("TAP", (int)x);
                Tap();
            }
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // With a live mic: clap into the mic once per beat while the orb is in the band.
            // Otherwise: tap the band once per beat.
            bool live = R.Mic.Live;
            if (live)
            {
                if (bot.Down) bot.Release();
                bot.V.onset = 0f;
                bot.V.mic *= 0.7f;
                // Projects the clock one tick ahead and fires in the 0.50..0.62 part of the
                // window, once per beat index and only while armed.
                float te = _t + dt;
                int be = (int)(te / Beat);
                float pe = (te % Beat) / Beat;
                if (pe >= 0.50f && pe < 0.62f && be != _botBeat && _armed)
                {
                    _botBeat = be;
                    bot.V.onset = 1f;
                    bot.V.mic = 0.85f;
                }
                return;
            }
            bot.V.onset = 0f;
            bot.V.mic = 0f;
            if (bot.Down) { bot.Release(); return; }
            int beat = (int)(_t / Beat);
            float ph = (_t % Beat) / Beat;
            // Without a mic the bot presses the band centre once per beat, after the midpoint
            // while the window is open; a held bot is released on the next call.
            if (_win && ph >= 0.50f && beat != _botBeat)
            {
                _botBeat = beat;
                bot.Press(150f, 310f * 0.73f);
            }
        }
    }
}
