/*
 * Runs a hold-the-level phase. Each Tick turns a finger hold, or a mic level above 0.06, into a
 * push. The level rises at 1.6 per second while pushed and falls at 1.4 per second otherwise. Time
 * spent with the level between BandLo and BandHi accumulates. Progress is that time over Need, and
 * it never drops when the level leaves the band. Pointer only sets the held flag that Tick reads,
 * Draw renders the wave and meter from the same level, and AutoPlay alternates a fixed mic value
 * with silence to keep the level inside the band.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>MIC — blow into the mic (or hold a finger down) to keep the level inside the band.</summary>
    [ScanPhase("hold")]
    public sealed class PxHold : Phase
    {
        private const float BandLo = 0.5f, BandHi = 0.78f;
        /// <summary>
        /// _lvl stays in 0..1 after clamping; _inband is seconds spent in the band and is never
        /// reset, so progress only grows.
        /// </summary>
        private float _lvl, _inband;
        private bool _held;

        public override void Enter()
        {
            Need = 4.5f;
        }

        public override void Tick(float dt)
        {
            var v = R.V;
            float push = _held ? 1f : 0f;
            // Mic values at or below 0.06 are ignored; above it the push is mic times 1.2, capped
            // at 1 (0.5 gives 0.6). Only whether push is above zero matters below, so any push
            // rises at the same rate.
            if (v.mic > 0.06f)
                push = Mathf.Max(push, Mathf.Min(1f, v.mic * 1.2f));
            _lvl += (push > 0f ? 1.6f : -1.4f) * dt;
            _lvl = Mathf.Clamp01(_lvl);
            if (_lvl >= BandLo && _lvl <= BandHi)
            {
                _inband += dt;
                // With Need 4.5, 2.25 seconds in the band gives progress 0.5.
                R.Progress = Mathf.Min(1f, _inband / Need);
                R.PushE((int)(_lvl * 100f));
                if (R.Rnd() < 0.25f)
                    R.Burst(269f, 20f + (1f - _lvl) * 244f, new[] { "#39d98a", "#fff" }, 3, 1.6f);
            }
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float W = 300f, H = 310f;
            float ms = t * 1000f;
            var cAcc = Hex.C(Accent);
            bool active = _lvl > 0.05f;
            bool inBand = _lvl >= BandLo && _lvl <= BandHi;
            // the wave
            c.Save();
            c.Glow = active ? 1f : 0.3f;
            var pts = new List<Vector2>(102);
            // Two passes draw a main wave and a fainter, lighter, taller and faster second wave;
            // amplitude scales with 0.25 plus the level, so the wave still moves when the level is
            // zero.
            for (int q = 0; q < 2; q++)
            {
                pts.Clear();
                for (int x = 0; x <= W; x += 3)
                {
                    float amp = (34 + q * 10) * (0.25f + _lvl);
                    float y = H / 2f + Mathf.Sin(x * 0.1f + ms / (120 - q * 30)) * amp * Mathf.Sin(x * 0.013f + ms / 600f);
                    pts.Add(new Vector2(x, y));
                }
                c.Save();
                c.Alpha *= q == 1 ? 0.4f : 0.9f;
                c.Polyline(pts, q == 1 ? Hex.Lighten(cAcc, 30f) : cAcc, 2f, false);
                c.Restore();
            }
            c.Restore();
            // the level meter
            float mx = W - 46f, mw = 30f, my = 20f, mh = H - 66f;
            c.FillRoundRect(mx, my, mw, mh, 6f, Hex.C("#0c2138"));
            c.StrokeRoundRect(mx, my, mw, mh, 6f, Hex.C("#2a4564"), 1f);
            // The meter maps level 1 to its top edge and 0 to its bottom, so the band's top edge
            // comes from BandHi and its height from the band's width.
            float bandTop = my + (1f - BandHi) * mh;
            float bandH = (BandHi - BandLo) * mh;
            c.FillRect(mx + 2f, bandTop, mw - 4f, bandH, Hex.C(""));
            c.StrokeRect(mx + 2f, bandTop, mw - 4f, bandH, Hex.C("#39d98a"), 2f);
            float ly = my + (1f - _lvl) * mh;
            c.GradientRect(mx + 2f, ly, mw - 4f, my + mh - ly,
                new[] { inBand ? Hex.C("#7cf0b0") : cAcc, new Color(0f, 0f, 0f, 0f) }, null, true);
            c.Save();
            if (inBand) c.Glow = 1.2f;
            c.FillRect(mx - 3f, ly - 2.5f, mw + 6f, 5f, inBand ? Hex.C("#7cf0b0") : Color.white);
            c.Restore();
            c.Text(W / 2f - 12f, 28f,
                inBand ? "* RESONATING" : active ? "KEEP IN BAND" : "BLOW INTO MIC / HOLD", 11f,
                inBand ? Hex.C("#7cf0b0") : active ? cAcc : Hex.C("#7c93b4"), Align.Center, true);
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind == PtrKind.Down) _held = true;
            else if (kind == PtrKind.Up) _held = false;
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // A mic value of 0.55 pushes until the level reaches 0.64, then silence lets it fall
            // back, keeping it near the middle of the 0.5..0.78 band.
            bot.V.mic = _lvl < 0.64f ? 0.55f : 0f;
        }
    }
}
