using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// Lettering burnt into a pixel sheet (the judge sheet's PNG): the vale's 5x7 alphabet, each pixel
    /// a scale x scale square, one blank column between letters. Positions count from the sheet's top
    /// left; the sheet's row 0 is its bottom, as Texture2D keeps it.
    /// </summary>
    internal static class LabFont
    {
        const int GW = 5, GH = 7;

        /// <summary>The width in pixels of the text at this scale.</summary>
        public static int Width(string text, int scale)
        {
            int n = string.IsNullOrEmpty(text) ? 0 : text.Length;
            return n == 0 ? 0 : (n * (GW + 1) - 1) * scale;
        }

        public static void Draw(Color32[] px, int w, int h, int x, int yTop, string text, Color32 c, int scale)
        {
            if (string.IsNullOrEmpty(text)) return;
            for (int i = 0; i < text.Length; i++)
            {
                byte[] g = ValeFont.Glyph(text[i]);
                int gx = x + i * (GW + 1) * scale;
                for (int row = 0; row < GH; row++)
                    for (int col = 0; col < GW; col++)
                        if ((g[row] & (1 << (GW - 1 - col))) != 0)
                            Block(px, w, h, gx + col * scale, yTop + row * scale, scale, scale, c);
            }
        }

        /// <summary>The text on a box of its own, a scale's margin round it.</summary>
        public static void Tag(Color32[] px, int w, int h, int x, int yTop, string text, Color32 ink, Color32 box, int scale)
        {
            Block(px, w, h, x, yTop, Width(text, scale) + 2 * scale, GH * scale + 2 * scale, box);
            Draw(px, w, h, x + scale, yTop + scale, text, ink, scale);
        }

        /// <summary>A filled rectangle, blended by the colour's alpha, clipped to the sheet.</summary>
        public static void Block(Color32[] px, int w, int h, int x, int yTop, int bw, int bh, Color32 c)
        {
            for (int yy = yTop; yy < yTop + bh; yy++)
            {
                int gy = h - 1 - yy;
                if (gy < 0 || gy >= h) continue;
                for (int xx = x; xx < x + bw; xx++)
                {
                    if (xx < 0 || xx >= w) continue;
                    int k = gy * w + xx;
                    px[k] = c.a == 255 ? c : Color32.Lerp(px[k], new Color32(c.r, c.g, c.b, 255), c.a / 255f);
                }
            }
        }
    }
}
