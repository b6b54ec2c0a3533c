/*
 * Adds two canvas operations: a four-pointed sparkle drawn as a polygon plus a glow, and export of
 * the float pixel buffer _p to bytes with rows reversed and alpha divided out.
 */
using UnityEngine;

namespace Buddies.UI
{
    public static partial class MarketPaint
    {
        // ============== canvas ==============
        internal sealed partial class Cv
        {
            public void Sparkle(float x, float y, float r, Cl c)
            {
                // Inner vertices sit at (±t, ±t) from the centre, so r = 10 gives waist points 2.2
                // units out on each axis.
                float t = r * 0.22f;
                Poly(c, new float[] { x, y - r, x + t, y - t, x + r, y, x + t, y + t, x, y + r, x - t, y + t, x - r, y, x - t, y - t });
                Glow(x, y, r * 1.6f, c, 0.5f);
            }

            public byte[] Export()
            {
                var bgra = new byte[W * H * 4];
                for (int yy = 0; yy < H; yy++)
                {
                    int src = yy * W * 4;
                    int dst = ((H - 1 - yy) * W) * 4;   // flip rows: BMP/PNG order -> bottom-up
                    for (int xx = 0; xx < W; xx++, src += 4, dst += 4)
                    {
                        float a = Sat(_p[src + 3]);
                        // A zero-alpha pixel gets k = 0, so its colour bytes become 0 rather than
                        // dividing by zero.
                        float k = a > 0.00001f ? 1f / a : 0f;
                        // Adding 0.5 before the cast rounds, so a channel of 0.5 becomes 128.
                        bgra[dst] = (byte)(Sat(_p[src] * k) * 255f + 0.5f);
                        bgra[dst + 1] = (byte)(Sat(_p[src + 1] * k) * 255f + 0.5f);
                        bgra[dst + 2] = (byte)(Sat(_p[src + 2] * k) * 255f + 0.5f);
                        bgra[dst + 3] = (byte)(a * 255f + 0.5f);
                    }
                }
                return bgra;
            }
        }
    }
}
