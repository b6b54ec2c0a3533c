using System;

namespace Buddies.UI
{
    public static partial class MarketPaint
    {
        /// <summary>
        /// Paints one market picture of a kind (<see cref="Vale"/> .. <see cref="Token"/>) at a
        /// density of 1 or 2: a vale scene is VALE_W x VALE_H over 200 design units, every other
        /// kind an ICON square over 100. Returns RGBA32 rows, bottom row first, for
        /// Texture2D.LoadRawTextureData.
        /// </summary>
        public static byte[] Paint(int kind, string val, string col, string name, int d, out int w, out int h)
        {
            d = d < 1 ? 1 : d > 2 ? 2 : d;
            bool vale = kind == Vale;
            w = (vale ? VALE_W : ICON) * d;
            h = (vale ? VALE_H : ICON) * d;
            var c = new Cv(w, h, vale ? 200f : 100f);
            val = val ?? "";
            switch (kind)
            {
                case Vale: PaintVale(c, val, col); break;
                case Good: PaintGood(c, val); break;
                case Chip: PaintChip(c, val, col); break;
                case Doctrine: PaintDoctrine(c, val); break;
                case Music: PaintMusic(c, val, col); break;
                case Title: PaintTitle(c, val, name); break;
                case Badge: PaintBadge(c, val, col); break;
                case Token: PaintToken(c, val, col); break;
                default: throw new ArgumentOutOfRangeException("kind", "no market picture of kind " + kind);
            }
            return c.Export();
        }

        // The title card: the plate and an emblem in the colour of the title's word group; the
        // name itself is printed under it by the caller.
        static void PaintTitle(Cv c, string val, string name)
        {
            string said = " " + (string.IsNullOrEmpty(name) ? val : name).ToUpperInvariant().Replace('_', ' ') + " ";
            int g = TITLE_WORDS.Length;
            for (int i = 0; i < TITLE_WORDS.Length && g == TITLE_WORDS.Length; i++)
                foreach (var word in TITLE_WORDS[i])
                    if (said.IndexOf(" " + word + " ", StringComparison.Ordinal) >= 0) { g = i; break; }
            Cl a = TITLE_COL[Math.Min(g, TITLE_COL.Length - 1)];
            string e = FALLBACK_EMB[g < EMBLEM_ORDER.Length ? EMBLEM_ORDER[g] : FALLBACK_EMB.Length - 1];
            Plate(c, a, Hx("#0e1c32"), Hx("#060c18"));
            c.Xf(0.62f, 19f + 1f, 6f + 1.4f); Emblem(c, e, BLACK.Al(0.5f), BLACK.Al(0.5f));
            c.Xf(0.62f, 19f, 6f); Emblem(c, e, a.Lift(0.25f), a.Mul(0.3f));
            c.Xf(1, 0, 0);
        }

        // ── the painter's helpers ────────────────────────────────────────

        /// <summary>"#rgb", "#rrggbb" or "#rrggbbaa" to a colour, its alpha scaled by a; an empty or bad hex is the archive blue.</summary>
        internal static Cl Hx(string hex, float a = 1f)
        {
            var k = PageLooks.Hex(string.IsNullOrEmpty(hex) ? "#7fd0ff" : hex);
            return new Cl(k.r, k.g, k.b, k.a * a);
        }

        /// <summary>A linear ink from a at (x0, y0) to b at (x1, y1).</summary>
        internal static Ink Lin(Cl a, Cl b, float x0, float y0, float x1, float y1)
        { return new Ink { A = a, B = b, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Mode = 1 }; }

        /// <summary>A vertical ink from a at y0 to b at y1.</summary>
        internal static Ink VLin(Cl a, Cl b, float y0, float y1) { return Lin(a, b, 0f, y0, 0f, y1); }

        /// <summary>A radial ink from a at (cx, cy) to b at radius r.</summary>
        internal static Ink Rad(Cl a, Cl b, float cx, float cy, float r)
        { return new Ink { A = a, B = b, X0 = cx, Y0 = cy, X1 = r, Mode = 2 }; }

        internal static float Sat(float x) { return x < 0f ? 0f : x > 1f ? 1f : x; }
        internal static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        /// <summary>A stable seed from a text (FNV-1a), never negative.</summary>
        internal static int Seed(string s)
        {
            uint h = 2166136261u;
            if (s != null) foreach (char ch in s) { h ^= ch; h *= 16777619u; }
            return (int)(h & 0x7fffffffu);
        }

        /// <summary>A stable value in [0, 1) for an index under a seed.</summary>
        internal static float Hash(int i, int seed)
        {
            uint x = (uint)i * 374761393u + (uint)seed * 668265263u;
            x = (x ^ (x >> 13)) * 1274126177u;
            x ^= x >> 16;
            return (x & 0xffffffu) / 16777216f;
        }

        /// <summary>Smooth value noise along x, summed over octaves (each twice the frequency, half the weight); 0..1.</summary>
        internal static float Fbm(float x, int seed, int oct)
        {
            float sum = 0f, amp = 1f, tot = 0f;
            for (int o = 0; o < Math.Max(1, oct); o++)
            {
                int i = (int)Math.Floor(x);
                float f = x - i, u = f * f * (3f - 2f * f);
                sum += amp * Lerp(Hash(i, seed + o * 1013), Hash(i + 1, seed + o * 1013), u);
                tot += amp; amp *= 0.5f; x *= 2f;
            }
            return sum / tot;
        }

        /// <summary>A rounded hill: the top half of an ellipse standing on baseY.</summary>
        static void Hill(Cv c, float cx, float baseY, float hw, float h, Ink ink)
        {
            c.Fill(cx - hw, baseY - h, cx + hw, baseY, ink, (x, y) =>
                Math.Max(((float)Math.Sqrt((x - cx) * (x - cx) / (hw * hw) + (y - baseY) * (y - baseY) / (h * h)) - 1f) * Math.Min(hw, h),
                    y - baseY));
        }

        /// <summary>A few seeded stars across the sleeve (x 12..70) between y0 and y1.</summary>
        static void SleeveStars(Cv c, int seed, int n, float y0, float y1)
        {
            for (int i = 0; i < n; i++)
            {
                float x = 12f + Hash(i * 3, seed) * 58f, y = y0 + Hash(i * 3 + 1, seed) * (y1 - y0);
                float r = 0.5f + Hash(i * 3 + 2, seed) * 0.9f;
                if (r > 1.1f) c.Sparkle(x, y, r * 2.2f, WHITE.Al(0.8f));
                else c.Circle(x, y, r, WHITE.Al(0.7f));
            }
        }

        /// <summary>A cog of radius r: eight teeth and a hub in d, the axle hole in e.</summary>
        static void Gear(Cv c, float x, float y, float r, Cl d, Cl e)
        {
            for (int i = 0; i < 8; i++)
            {
                float a = (float)(i * Math.PI / 4);
                c.Line(x + (float)Math.Cos(a) * r * 0.6f, y + (float)Math.Sin(a) * r * 0.6f,
                       x + (float)Math.Cos(a) * r, y + (float)Math.Sin(a) * r, r * 0.32f, d);
            }
            c.Circle(x, y, r * 0.74f, d);
            c.Circle(x, y, r * 0.3f, e);
        }
    }
}
