using UnityEngine;
using Buddies.UI;

namespace Buddies.Cards.Art
{
    /// <summary>
    /// Card art onto a <see cref="Canvas2D"/>: the markup is read by <see cref="SvgMini"/> and
    /// each triangle it makes lands on the canvas as a vertex-coloured triangle.
    /// </summary>
    public static class CardArtCanvas
    {
        /// <summary>Draw the markup into the box; the number of triangles drawn.</summary>
        public static int Draw(Canvas2D c, string svg, float x, float y, float w, float h)
        {
            if (c == null || string.IsNullOrEmpty(svg)) return 0;
            Sink sink = _sink ?? (_sink = new Sink());
            sink.C = c;
            try { return SvgMini.Draw(svg, sink, x, y, w, h); }
            finally { sink.C = null; }
        }

        [System.ThreadStatic] static Sink _sink;

        sealed class Sink : ITriSink
        {
            public Canvas2D C;

            public void Tri(
                float x0, float y0, float r0, float g0, float b0, float a0,
                float x1, float y1, float r1, float g1, float b1, float a1,
                float x2, float y2, float r2, float g2, float b2, float a2)
            {
                C.Triangle(x0, y0, new Color(r0, g0, b0, a0), x1, y1, new Color(r1, g1, b1, a1), x2, y2, new Color(r2, g2, b2, a2));
            }
        }
    }
}
