/*
 * Paints an animated two-strand helix into an off-screen Canvas2D at about 40 frames per second,
 * then presents it into any rect. Tick redraws the canvas in three passes: additive glows, then
 * rungs, then node discs with highlights. Strands and rungs share one phase formula, so each pass
 * lines up with the others. Present blits the last painted frame, and Release frees the canvas.
 */
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>The title's rotating double helix, drawn through the shared canvas kit: glow
    /// nodes, rung lines and highlighted node discs.</summary>
    public sealed class DnaHelix
    {
        readonly Canvas2D _c = new Canvas2D();
        /// <summary>
        /// _acc starts at 99, so the first Tick paints at once instead of waiting one interval.
        /// </summary>
        float _t0 = -1f, _acc = 99f;

        public DnaHelix() { }

        /// <summary>keep: leave the canvas readable after End.</summary>
        public DnaHelix(bool keep) { _c.Keep = keep; }

        static Color Hex(string h) { ColorUtility.TryParseHtmlString(h, out var c); return c; }
        static Color A(Color c, float a) => new Color(c.r, c.g, c.b, a);

        static readonly Color RungFront = Hex("#9fd0ff"), RungBack = Hex("#5a78d8");
        static readonly Color Glow = Hex("#5cc0ff"), Glow2 = Hex("#9d8cff");
        static readonly Color NodeA = Hex("#bfe0ff"), HiA = Hex("#eaf6ff");
        static readonly Color NodeB = Hex("#b9acff"), HiB = Hex("#e6e0ff");

        /// <summary>Repaints the canvas (time gated at ~40Hz). px: the target's pixel edge over the
        /// nominal 150.</summary>
        public void Tick(int px)
        {
            float now = Time.unscaledTime;
            if (_t0 < 0f)
                _t0 = now;
            _acc += Time.unscaledDeltaTime;
            if (_acc < 0.025f)
                return;
            _acc = 0f;
            // The canvas keeps a nominal 150×150 coordinate space rendered at px×px pixels,
            // cleared to transparent. A false return skips the frame.
            if (!_c.Begin(150f, 150f, px, px, new Color(0f, 0f, 0f, 0f)))
                return;

            float t = now - _t0;
            _c.SetBlend(Canvas2D.Blend.Lighter);
            for (int i = 0; i < 18; i++)
            {
                // There are 18 rows spaced 8 apart from y = 6, so the last sits at 142 inside the
                // 150 canvas.
                float y = i * 8 + 6;
                float ang = t * 2f + i * 0.5f;
                float a = Mathf.Sin(ang);
                float cos = Mathf.Cos(ang);
                // The two strands mirror each other around x = 75 with amplitude 44. Positive
                // cosine puts the left node in front, so it gets the larger radius, 6 against 4.5.
                float lx = 75f + a * 44f, rx = 75f - a * 44f;
                float rL = cos > 0 ? 6f : 4.5f, rR = cos > 0 ? 4.5f : 6f;
                _c.RadialFill(lx, y, rL * 2.6f, A(Glow, 0.34f), A(Glow, 0));
                _c.RadialFill(rx, y, rR * 2.6f, A(Glow2, 0.30f), A(Glow2, 0));
            }
            _c.SetBlend(Canvas2D.Blend.Over);

            for (int i = 0; i < 18; i++)
            {
                float y = i * 8 + 6;
                float ang = t * 2f + i * 0.5f;
                float a = Mathf.Sin(ang);
                float lx = 75f + a * 44f, rx = 75f - a * 44f;
                bool front = Mathf.Cos(ang) > 0;
                float alpha = 0.35f + 0.4f * Mathf.Abs(Mathf.Cos(ang));
                // Rung alpha runs from 0.35 when the row is edge-on to 0.75 when it faces front or
                // back. The color switches with the front/back side.
                _c.Line(lx, y, rx, y, A(front ? RungFront : RungBack, alpha), 3f, false);
            }
            for (int i = 0; i < 18; i++)
            {
                float y = i * 8 + 6;
                float ang = t * 2f + i * 0.5f;
                float a = Mathf.Sin(ang), cos = Mathf.Cos(ang);
                float lx = 75f + a * 44f, rx = 75f - a * 44f;
                float rL = cos > 0 ? 6f : 4.5f, rR = cos > 0 ? 4.5f : 6f;
                _c.FillCircle(lx, y, rL, NodeA);
                // The highlight is a disc at 40% radius, offset up and left by 30% of the node
                // radius.
                _c.FillCircle(lx - rL * 0.3f, y - rL * 0.3f, rL * 0.4f, HiA);
                _c.FillCircle(rx, y, rR, NodeB);
                _c.FillCircle(rx - rR * 0.3f, y - rR * 0.3f, rR * 0.4f, HiB);
            }
            _c.End();
        }

        public void Present(Rect r) => _c.Present(r, 1f);
        public void Present(Rect r, float alpha) => _c.Present(r, alpha);
        public void Release() => _c.Release();
    }
}
