using System;
using System.Globalization;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;

namespace Buddies.Cards.Consoles
{
    /// <summary>The body's organs drawn as a map: each present organ with its efficiency, its
    /// lifeforce ring and a tick at its ceiling, an amber dot when it was paid short, germs
    /// circling the infected ones, signals running out from organ 5 to the others, and a red
    /// wash over the whole while there is fever.</summary>
    public sealed class OrganMap
    {
        public const float W = 480f;
        public const float H = 300f;

        public const int N = 17;
        const float R = 18f;
        const float PI2 = (float)(Math.PI * 2);

        /// <summary>
        /// Fixed positions for organ ids 0 to 16; entry k is where organ k is drawn, so both arrays
        /// must keep length N.
        /// </summary>
        static readonly float[] X = new float[] { 240f, 410f, 70f, 155f, 70f, 240f, 155f, 240f,
                                  112.5f, 197.5f, 325f, 367.5f, 282.5f, 410f, 325f, 325f,     155f     };
        static readonly float[] Y = new float[] { 52f, 182f, 117f, 182f, 182f, 117f, 117f, 182f,
                                  247f, 247f, 117f, 247f, 247f, 117f, 182f,  52f,              52f     };

        readonly float[] _eff = new float[N], _stl = new float[N], _ltl = new float[N];
        readonly float[] _paid = new float[N], _inf = new float[N];
        readonly byte[] _st = new byte[N];
        readonly string[] _pct = new string[N];
        string _hudL = "", _hudR = "";
        bool _have;
        float _fever;

        /// <summary>True once a body has been read; false while the server has not got one yet.</summary>
        public bool HasRead { get { return _have; } }

        /// <summary>Read the body's organ report and immune report into what is drawn.</summary>
        public void Read(Sim sim)
        {
            if (sim == null) { _have = false; return; }
            System.Collections.Generic.List<OrganRow> rows = Reports.OrganReport(sim);
            // Every slot is reset each read so that organs missing from this report show as absent
            // rather than stale.
            for (int i = 0; i < N; i++) { _st[i] = 0; _eff[i] = _stl[i] = _ltl[i] = _paid[i] = _inf[i] = 0f; _pct[i] = ""; }
            int absent = 0, damaged = 0, dead = 0, intact = 0;
            for (int k = 0; k < rows.Count; k++)
            {
                OrganRow r = rows[k];
                // Out-of-range ids and absent organs are ignored; their state stays 0.
                if (r.Id < 0 || r.Id >= N || !r.Present) continue;
                int x = r.Id;
                _st[x] = (byte)(r.Dead ? 2 : 1);
                _eff[x]  = Mathf.Clamp01((float)r.Eff);
                _stl[x]  = Mathf.Clamp01((float)(r.Stl / 255.0));
                _ltl[x]  = Mathf.Clamp01((float)(r.Ltl / 255.0));
                _paid[x] = Mathf.Clamp01((float)(r.PaidPct / 100.0));
                // blank once dead: the mark already says it is gone
                _pct[x] = r.Dead ? "" : Mathf.RoundToInt(_eff[x] * 100f).ToString();
                if (r.Dead) dead++;
                else { intact++; if (_eff[x] < 0.999f || r.Stl < r.Ltl - 0.5) damaged++; }
            }
            // organs that are not there still count toward the total
            for (int x = 0; x < N; x++) if (_st[x] == 0) absent++;
            // germs loaded on each organ, sized by how heavily, and at least a trace for any
            ImmuneReport im = Reports.ImmuneReport(sim);
            _fever = 0f;
            if (im != null)
            {
                _fever = (float)Math.Max(0.0, im.Fever);
                for (int i = 0; i < im.Infections.Count; i++)
                {
                    var inf = im.Infections[i];
                    if (inf.Organ >= 0 && inf.Organ < N)
                    {
                        // Square root lifts small loads: 10000 of 1000000 gives 0.1, and a full
                        // million gives 1. Several infections on one organ keep the largest.
                        _inf[inf.Organ] = Mathf.Max(_inf[inf.Organ], Mathf.Sqrt(Mathf.Clamp01(inf.Load / 1000000f)));
                        // Any infection shows at least 0.05, so a trace still draws the halo and
                        // one germ.
                        if (_inf[inf.Organ] < 0.05f) _inf[inf.Organ] = 0.05f;
                    }
                }
            }
            // The total includes dead and absent organs, so it is always N whenever every row id
            // is in range.
            _hudL = (intact - damaged).ToString() + " of " + (intact + dead + absent).ToString() + " at full health";
            _hudR = dead > 0 ? dead.ToString() + " dead"
                  : _fever >= 2f ? "fever +" + _fever.ToString("0", CultureInfo.InvariantCulture) : "no fever";
            _have = true;
        }

        /// <summary>
        /// Efficiency is scaled by 1.15 before clamping, so anything from about 87% up is already
        /// full green (hue 142).
        /// </summary>
        static Color Hue(float eff, float l, float a) =>
            Canvas2D.Hsla(Mathf.Lerp(2f, 142f, Mathf.Clamp01(eff * 1.15f)), 82f, l, a);

        public void Draw(Canvas2D c, float T)
        {
            if (c == null) return;
            c.Alpha = 1f;
            c.SetBlend(Canvas2D.Blend.Over);
            c.FillRect(0, 0, W, H, NorvanorCss.LiveCanvas);
            if (!_have) { ConsoleKit.Dim(c, W, H, "reading the body ..."); return; }
            if (_fever > 1f)
                c.FillRect(0, 0, W, H, Canvas2D.Hsla(2f, 80f, 50f, ConsoleKit.Q3(Mathf.Min(0.14f, _fever / 24f * 0.16f))));

            // signals leaving organ 5 along a faint rail to every other organ that is there
            float bx = X[5], by = Y[5];
            float spd = 0.35f + 0.5f * _eff[5];
            for (int i = 0; i < N; i++)
            {
                if (i == 5 || _st[i] == 0) continue;
                c.Line(bx, by, X[i], Y[i], Canvas2D.Hsla(2f, 70f, 55f, 0.1f), 1f);               // faint "info rail" feeder
                // Rails are drawn whenever organ 5 has a position, but pulses only run while organ
                // 5 is present and alive.
                if (_st[5] != 1) continue;
                // Each target gets its own phase offset of i * 0.137, so pulses do not leave
                // together.
                float u = (T * spd + i * 0.137f) % 1f;
                c.FillCircle(Mathf.Lerp(bx, X[i], u), Mathf.Lerp(by, Y[i], u), 1.5f,
                    Canvas2D.Hsla(2f, 85f, 64f, 0.65f * (1f - 0.5f * u)));
            }

            // a soft glow behind each live organ
            c.SetBlend(Canvas2D.Blend.Lighter);
            for (int i = 0; i < N; i++)
                if (_st[i] == 1) c.FillCircle(X[i], Y[i], R + 16.2f, Hue(_eff[i], 55f, 0.05f + 0.1f * _eff[i]));
            c.SetBlend(Canvas2D.Blend.Over);

            for (int i = 0; i < N; i++)
            {
                float x = X[i], y = Y[i];
                if (_st[i] == 0)
                {
                    c.StrokeCircle(x, y, R, Canvas2D.Hsla(210f, 25f, 60f, 0.28f), 1.2f, 3f, 4f);
                    c.Text(ORG.Name(i), x, y + R + 12f, 9f, Canvas2D.Hsla(210f, 25f, 65f, 0.35f), TextAnchor.MiddleCenter);
                    continue;
                }
                if (_st[i] == 2)
                {
                    c.FillCircle(x, y, R, Canvas2D.Hsla(220f, 10f, 20f, 0.95f));
                    c.StrokeCircle(x, y, R, Canvas2D.Hsla(2f, 80f, 55f, 0.8f), 1.6f);
                    c.Line(x - 7f, y - 7f, x + 7f, y + 7f, Canvas2D.Hsla(2f, 85f, 60f, 0.9f), 2f);
                    c.Line(x - 7f, y + 7f, x + 7f, y - 7f, Canvas2D.Hsla(2f, 85f, 60f, 0.9f), 2f);
                    c.Text(ORG.Name(i), x, y + R + 12f, 9f, Canvas2D.Hsla(2f, 85f, 70f, 0.9f), TextAnchor.MiddleCenter);
                    continue;
                }
                float effn = _eff[i], rr = R;
                // Organ 5's beat is a sine raised to the fifth power and clipped at zero, giving
                // short spikes whose rate rises with efficiency.
                if (i == 5) rr *= 1f + 0.14f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(T * PI2 * (0.9f + 0.5f * effn))), 5f);
                else if (i == 6) rr *= 1f + 0.08f * Mathf.Sin(T * 1.7f);
                else if (i == 0) rr *= 1f + 0.035f * Mathf.Sin(T * 9f + 1.3f) + 0.02f * Mathf.Sin(T * 3.1f);
                else rr *= 1f + 0.025f * Mathf.Sin(T * 1.1f + i);
                c.FillCircle(x, y, rr, Hue(effn, 26f, 0.92f));
                c.FillCircle(x, y, rr * 0.62f, Hue(effn, 56f, 0.3f + 0.5f * effn));
                // the ring is lifeforce, and the tick across it is the ceiling lifeforce is set at
                c.StrokeCircle(x, y, 22f, Canvas2D.Hsla(210f, 40f, 55f, 0.22f), 2f);
                // Arcs start at the top (-quarter turn) and run clockwise by the lifeforce
                // fraction; the ceiling tick uses the same start point.
                if (_stl[i] > 0.005f) c.StrokeArc(x, y, 22f, -PI2 / 4f, -PI2 / 4f + PI2 * _stl[i], Hue(effn, 62f, 0.95f), 2.4f);
                float ca = -PI2 / 4f + PI2 * _ltl[i];
                c.Line(x + Mathf.Cos(ca) * 19f, y + Mathf.Sin(ca) * 19f,
                       x + Mathf.Cos(ca) * 26f, y + Mathf.Sin(ca) * 26f, Canvas2D.Rgba(255f, 255f, 255f, 0.75f), 1.2f);
                // an amber dot when it was paid short of what it needed
                if (_paid[i] < 0.97f) c.FillCircle(x + 15.3f, y - 15.3f, 2.8f, Canvas2D.Hsla(38f, 95f, 60f, 0.95f));
                c.Text(_pct[i], x, y, 9f, Canvas2D.Rgba(255f, 255f, 255f, 0.92f), TextAnchor.MiddleCenter);
                c.Text(ORG.Name(i), x, y + R + 12f, 9f,
                    ORG.IsVital(i) ? Canvas2D.Rgba(228f, 238f, 252f, 0.95f) : Canvas2D.Rgba(159f, 187f, 230f, 0.85f), TextAnchor.MiddleCenter);
                // germs: a soft halo with the germs circling it
                if (_inf[i] > 0f)
                {
                    c.StrokeCircle(x, y, R + 9f + 1.5f * Mathf.Sin(T * 5f + i), Canvas2D.Hsla(2f, 90f, 60f, 0.35f + 0.25f * _inf[i]), 1.4f);
                    // The germ count runs from 1 to 5: load 0.05 gives 1, and load 1 gives 5.
                    int ng = 1 + (int)(_inf[i] * 4f);
                    for (int d = 0; d < ng; d++)
                    {
                        float ga = T * 1.8f + d * PI2 / ng + i;
                        c.FillCircle(x + Mathf.Cos(ga) * (R + 9f), y + Mathf.Sin(ga) * (R + 9f), 2.3f, Canvas2D.Hsla(2f, 92f, 62f, 0.95f));
                    }
                }
            }

            c.Text(_hudL, 10f, 12f, 9.5f, Canvas2D.Hsla(190f, 80f, 72f, 0.8f), TextAnchor.MiddleLeft);
            c.Text(_hudR, 470f, 12f, 9.5f, _fever >= 2f ? Canvas2D.Hsla(2f, 90f, 70f, 0.95f) : Canvas2D.Hsla(45f, 90f, 70f, 0.8f), TextAnchor.MiddleRight);
            c.Text("ring = lifeforce  |  tick = its ceiling  |  amber dot = underfed  |  red dots = germs",
                240f, 293f, 8f, Canvas2D.Rgba(150f, 180f, 220f, 0.5f), TextAnchor.MiddleCenter);
        }
    }
}
