/*
 * Paints a music item's icon on a 100-by-100 canvas in drawing order: a rounded dark background, a
 * dark record on the right with faint grooves and a label in the item colour, then a rounded
 * sleeve box on the left that overlaps the record. The style string val picks one emblem branch
 * from a switch, and each branch draws inside the sleeve, mostly around its centre (41, 50). Every
 * emblem colour comes from the item colour col, either directly through b or through the two tints
 * d and e, so changing col recolours the whole icon. Some styles share a case and branch again on
 * val, and any string not listed falls to a seeded set of equalizer bars.
 */
using System;

namespace Buddies.UI
{
    public static partial class MarketPaint
    {
        // Record-sleeve art for music items: a record peeking out from behind
        // a cover box, with a per-style emblem painted on the cover.
        private static void PaintMusic(Cv c, string val, string col)
        {
            // Pi is kept as a float so the angle maths below stays in float without a cast at each
            // use.
            const float Pi = (float)Math.PI;
            // b is the base colour from col; the label, sleeve gradient, sleeve outline and both
            // emblem tints are all derived from it.
            Cl b = Hx(col, 1f);
            // The background spans 1 to 99 on both axes with corner radius 18, and its gradient
            // runs vertically from y 0 to 100.
            c.RRect(1f, 1f, 98f, 98f, 18f, VLin(Hx("#0e1c32", 1f), Hx("#060c18", 1f), 0f, 100f));

            // the record behind the sleeve
            c.Circle(66f, 50f, 32f, Hx("#0a0a10", 1f));
            // Four grooves at radii 12, 17, 22 and 27 fill the band between the label (radius 8)
            // and the disc edge (radius 32).
            for (int f = 0; f < 4; f++)
                c.Ring(66f, 50f, 12 + f * 5, 0.5f, WHITE.Al(0.12f));
            // The label uses b directly; the small dark circle drawn after it marks the spindle
            // hole.
            c.Circle(66f, 50f, 8f, b);
            c.Circle(66f, 50f, 1.6f, Hx("#0a0a10", 1f));

            // the sleeve
            c.RRect(8f, 16f, 66f, 68f, 6f, VLin(b.Mul(0.75f), b.Mul(0.25f), 16f, 84f));
            c.RRectLine(8f, 16f, 66f, 68f, 6f, 1.2f, b.Lift(0.4f));

            // d is the main emblem tint and e the darker detail tint used for cut-outs, eyes and
            // outlines; both are derived from b.
            Cl d = b.Lift(0.7f);
            Cl e = b.Mul(0.15f);
            // x and y are the sleeve centre, used by the emblems that are centred on the cover.
            float x = 41f;
            float y = 50f;

            // Matching is exact and case-sensitive; a style spelled any other way reaches the
            // default branch.
            switch (val)
            {
                case "sunrise":
                    // The lambda is negative only in the upper half of a radius-16 disc centred at
                    // (41, 58). For example, (41, 50) gives max(-8, -8) = -8, while (41, 62) gives
                    // max(-12, 4) = 4, which is below the horizon.
                    c.Fill(19f, 34f, 63f, 60f, VLin(Hx("#fff0a0", 1f), Hx("#ff9a3a", 1f), 36f, 58f), (px, py) =>
                        Math.Max((float)Math.Sqrt((px - x) * (px - x) + (py - 58f) * (py - 58f)) - 16f, py - 58f));
                    // Seven rays are spread over angles π to 2π. The half-step offset keeps them
                    // off the horizon: i = 0 gives π + π/14 and i = 6 gives 2π − π/14.
                    for (int i = 0; i < 7; i++)
                    {
                        float k = Pi + (i + 0.5f) * Pi / 7f;
                        float cos = (float)Math.Cos(k);
                        // Sine is negative over this range, so each ray points towards smaller y,
                        // the same side that the half-disc occupies.
                        float sin = (float)Math.Sin(k);
                        // Each ray runs from radius 19 to 25, leaving a 3-unit gap beyond the
                        // sun's radius of 16.
                        c.Line(x + cos * 19f, 58f + sin * 19f, x + cos * 25f, 58f + sin * 25f, 1.6f, d);
                    }
                    c.Line(14f, 60f, 68f, 60f, 1.6f, d);
                    break;

                case "arcade":
                {
                    // This is an 8-row by 10-column bitmap, and each '1' becomes a 4-unit square.
                    // The grid spans x 21 to 61 and y 34 to 66, so it is centred on x 41. Every
                    // row must hold at least 10 characters, or the inner loop indexes past the end
                    // of the string and throws.
                    string[] rows =
                    {
                        "0010000100", "0001001000", "0011111100", "0110110110",
                        "1111111111", "1011111101", "1010000101", "0001101100"
                    };
                    for (int m = 0; m < rows.Length; m++)
                        for (int n = 0; n < 10; n++)
                            if (rows[m][n] == '1')
                                c.Rect(21 + n * 4, 34 + m * 4, 4f, 4f, d);
                    break;
                }

                case "tropic":
                    // Path coordinates are flat x, y pairs; this trunk curves up from (38, 74) to
                    // its top at (46, 38).
                    c.Path(2.4f, Hx("#a87a4a", 1f), new float[] { 38f, 74f, 40f, 60f, 44f, 46f, 46f, 38f });
                    for (int o = 0; o < 5; o++)
                    {
                        // The five leaf angles run from −0.95π to −0.05π in steps of 0.225π. Their
                        // centres lie on a 9-by-6 ellipse around the trunk top, and each leaf is
                        // rotated by its own angle so it fans outward.
                        float p = -Pi * 0.95f + o * Pi * 0.225f;
                        c.Ellipse(46f + (float)Math.Cos(p) * 9f, 38f + (float)Math.Sin(p) * 6f, 10f, 3f, Hx("#5ad06a", 1f), p);
                    }
                    c.Circle(28f, 32f, 5f, Hx("#fff0a0", 1f));
                    // The water line zigzags between y 72 and 74 across the bottom of the sleeve.
                    c.Path(1.4f, d.Al(0.7f), new float[] { 16f, 74f, 24f, 72f, 32f, 74f, 40f, 72f, 48f, 74f, 56f, 72f, 66f, 74f });
                    break;

                case "pfunk":
                case "subsonic":
                    // Circles are drawn from largest to smallest so each smaller one stays visible
                    // on top. The radii are 24, 18, 12 and 6; the even q values (radii 18 and 6)
                    // use d, and radii 24 and 12 use the alternate tint.
                    for (int q = 3; q >= 0; q--)
                        c.Circle(x, y, 6 + q * 6, q % 2 == 0 ? d : e.Lift(0.2f));
                    c.Circle(x, y, 4f, e);
                    if (val == "subsonic")
                    {
                        // Subsonic adds two arcs at radius 30, outside the outer ring. One is
                        // centred on angle 0 and one on π, and each spans 1.2 radians.
                        c.Arc(x, y, 30f, -0.6f, 0.6f, 1.4f, d.Al(0.6f));
                        c.Arc(x, y, 30f, Pi - 0.6f, Pi + 0.6f, 1.4f, d.Al(0.6f));
                    }
                    break;

                case "discof":
                    c.Circle(x, y, 18f, d);
                    // r runs from −3 to 3, giving grid lines at offsets −15 to 15 in steps of 5.
                    // Each line spans the full 36-unit width of the ball's bounding square.
                    for (int r = -3; r <= 3; r++)
                    {
                        c.Line(x - 18f, y + r * 5, x + 18f, y + r * 5, 0.7f, e.Al(0.6f));
                        c.Line(x + r * 5, y - 18f, x + r * 5, y + 18f, 0.7f, e.Al(0.6f));
                    }
                    c.Ring(x, y, 18f, 1f, e);
                    // The hanging line ends at y 32, which is the top of the ball (50 − 18).
                    c.Line(x, 18f, x, 32f, 1f, d);
                    c.Sparkle(60f, 30f, 4f, WHITE);
                    c.Sparkle(22f, 66f, 3f, WHITE);
                    break;

                case "acidf":
                    c.Path(2.4f, d, new float[] { 16f, 50f, 22f, 40f, 28f, 58f, 34f, 38f, 40f, 60f, 46f, 40f, 52f, 58f, 58f, 42f, 66f, 50f });
                    c.Circle(30f, 70f, 2.4f, d);
                    c.Circle(52f, 30f, 2f, d);
                    break;

                case "slowjam":
                case "lullbyte":
                    // The lambda is negative inside the radius-16 disc at (40, 50) but outside the
                    // radius-14 disc at (47, 45). Negating the second distance turns that disc
                    // into its complement, which leaves a crescent.
                    c.Fill(23f, 30f, 59f, 70f, d, (px, py) =>
                        Math.Max((float)Math.Sqrt((px - 40f) * (px - 40f) + (py - 50f) * (py - 50f)) - 16f,
                                 -((float)Math.Sqrt((px - 47f) * (px - 47f) + (py - 45f) * (py - 45f)) - 14f)));
                    c.Sparkle(60f, 30f, 3f, WHITE);
                    c.Sparkle(56f, 62f, 2f, WHITE);
                    if (val == "lullbyte")
                        c.Path(1.4f, d, new float[] { 54f, 40f, 60f, 40f, 54f, 46f, 60f, 46f });
                    break;

                case "electrof":
                    // The head spans x 26 to 56 and y 34 to 60. Below it sits the neck, and above
                    // it the antenna rises from y 34 to 26 with a red tip at y 25.
                    c.RRect(26f, 34f, 30f, 26f, 4f, d);
                    c.Rect(36f, 60f, 10f, 6f, d);
                    c.Line(41f, 34f, 41f, 26f, 1.4f, d);
                    c.Circle(41f, 25f, 2.4f, Hx("#ff4a5a", 1f));
                    c.Circle(34f, 44f, 3.4f, e);
                    c.Circle(48f, 44f, 3.4f, e);
                    c.Rect(33f, 52f, 16f, 3f, e);
                    break;

                case "galaxy":
                    // Two spiral arms are offset by π. Along each arm, u goes from 0 to 1 over 26
                    // dots, the angle sweeps 5 radians and the radius grows from 2 to 22. The y
                    // offset is scaled by 0.6 to flatten the spiral. At the last dot (t = 25), the
                    // size is 0.8 and the alpha is 0.4.
                    for (int s = 0; s < 2; s++)
                    {
                        for (int t = 0; t < 26; t++)
                        {
                            float u = t / 25f;
                            float v = s * Pi + u * 5f;
                            float w = 2f + u * 20f;
                            c.Circle(x + (float)Math.Cos(v) * w, y + (float)Math.Sin(v) * w * 0.6f, 2.4f - u * 1.6f, d.Al(1f - u * 0.6f));
                        }
                    }
                    c.Glow(x, y, 12f, WHITE, 0.7f);
                    break;

                case "funk":
                    // The ten points alternate between outer tips and inner corners, which forms a
                    // five-pointed star with its top tip at (41, 26).
                    c.Poly(d, new float[] { 41f, 26f, 46f, 42f, 62f, 42f, 49f, 52f, 54f, 68f, 41f, 58f, 28f, 68f, 33f, 52f, 20f, 42f, 36f, 42f });
                    c.Circle(41f, 49f, 4f, e);
                    break;

                case "crystal":
                    // Three crystals share the baseline y 72; the middle one is the widest and
                    // tallest.
                    Crystal(c, 30f, 72f, 5f, 30f, d, b.Lift(0.3f));
                    Crystal(c, 42f, 72f, 7f, 42f, d, b.Lift(0.3f));
                    Crystal(c, 54f, 72f, 5f, 26f, d, b.Lift(0.3f));
                    break;

                case "retro":
                    // The sun is the upper half of a radius-18 disc at (41, 54).
                    c.Fill(23f, 30f, 59f, 56f, VLin(Hx("#ffe060", 1f), Hx("#ff4a9a", 1f), 32f, 56f), (px, py) =>
                    {
                        float sun = Math.Max((float)Math.Sqrt((px - 41f) * (px - 41f) + (py - 54f) * (py - 54f)) - 18f, py - 54f);
                        // Below y 42, rows where py mod 4 exceeds 2.6 are forced to a positive
                        // value and drop out of the shape, which cuts horizontal slits into the
                        // lower sun. For example, py 43 gives 3 and is cut, while py 44 gives 0
                        // and stays.
                        if (py > 42f && py % 4f > 2.6f)
                            sun = Math.Max(sun, 0.6f);
                        return sun;
                    });
                    // a runs from −4 to 4. Each line starts at x 41 + 3a on the horizon and ends
                    // at 41 + 8a at y 80, so the grid fans outward; a = −4 runs from x 29 to x 9.
                    for (int a = -4; a <= 4; a++)
                        c.Line(41 + a * 3, 56f, 41 + a * 8, 80f, 0.7f, d.Al(0.7f));
                    c.Line(10f, 56f, 72f, 56f, 1f, d);
                    c.Line(10f, 64f, 72f, 64f, 0.6f, d.Al(0.5f));
                    break;

                case "bounce":
                    c.Circle(52f, 34f, 8f, d);
                    c.Ellipse(52f, 72f, 8f, 2f, e.Lift(0.2f), 0f);
                    c.Arc(36f, 66f, 18f, Pi * 1.15f, Pi * 1.85f, 1.4f, d.Al(0.6f));
                    c.Arc(20f, 66f, 10f, Pi * 1.1f, Pi * 1.9f, 1.2f, d.Al(0.4f));
                    break;

                case "aurora":
                    for (int h = 0; h < 3; h++)
                    {
                        // The three bands are drawn with widths 4, 3 and 2, and each band is
                        // shifted 8 units lower than the one before.
                        Cl band = h == 0 ? Hx("#7af0c0", 1f) : h == 1 ? Hx("#9fd0ff", 1f) : Hx("#c08aff", 1f);
                        c.Path(4f - h, band.Al(0.8f), new float[] { 14f, 40 + h * 8, 26f, 30 + h * 8, 40f, 44 + h * 8, 54f, 30 + h * 8, 68f, 42 + h * 8 });
                    }
                    SleeveStars(c, Seed(val), 8, 20f, 30f);
                    break;

                case "cosmic":
                    // The planet is drawn first, then the two tilted ring ellipses over it.
                    c.Circle(x, y, 13f, d);
                    c.Ellipse(x, y, 24f, 6f, e.Lift(0.5f), -0.3f);
                    c.Ellipse(x, y, 20f, 3.5f, d.Mul(0.9f), -0.3f);
                    // This redraws the planet's upper part over the rings. The lambda is negative
                    // inside the radius-13 disc only on the smaller-y side of a line through the
                    // centre with slope −0.3, so the rings appear to pass behind the planet there.
                    c.Fill(28f, 37f, 54f, 50f, d, (px, py) =>
                        Math.Max((float)Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y)) - 13f, py - y + (px - x) * 0.3f));
                    c.Sparkle(62f, 26f, 3f, WHITE);
                    break;

                case "midnight":
                    c.Circle(56f, 30f, 7f, d);
                    for (int z = 0; z < 7; z++)
                    {
                        // Buildings are 8 wide, placed every 9 units from x 12, and stand on y 76.
                        // Their heights come from Hash with second argument 7.
                        float tall = 10f + Hash(z, 7) * 22f;
                        c.Rect(12 + z * 9, 76f - tall, 8f, tall, e.Lift(0.15f));
                        // Only buildings taller than 16 get a lit window, placed 4 units below the
                        // roof.
                        if (tall > 16f)
                            c.Rect(14 + z * 9, 76f - tall + 4f, 2f, 2f, Hx("#ffe080", 1f));
                    }
                    break;

                case "circuit":
                case "palegrid":
                    if (val == "palegrid")
                    {
                        // Palegrid draws seven vertical lines (x 14 to 68) and seven horizontal
                        // lines (y 24 to 78), then breaks before the circuit drawing.
                        for (int g = 0; g < 7; g++)
                        {
                            c.Line(14 + g * 9, 24f, 14 + g * 9, 78f, 0.8f, d.Al(0.6f));
                            c.Line(12f, 24 + g * 9, 70f, 24 + g * 9, 0.8f, d.Al(0.6f));
                        }
                        break;
                    }
                    // The two traces are mirrored vertically. The pads drawn next sit on trace
                    // corners: (30, 36) and (52, 44) lie on the first trace and (48, 54) on the
                    // second.
                    c.Path(1.8f, d, new float[] { 16f, 36f, 30f, 36f, 36f, 44f, 52f, 44f, 58f, 34f, 68f, 34f });
                    c.Path(1.8f, d, new float[] { 16f, 62f, 26f, 62f, 32f, 54f, 48f, 54f, 54f, 66f, 68f, 66f });
                    c.Circle(30f, 36f, 2.6f, d);
                    c.Circle(52f, 44f, 2.6f, d);
                    c.Circle(48f, 54f, 2.6f, d);
                    c.RRect(34f, 46f, 12f, 6f, 1f, d);
                    break;

                case "meadow":
                case "mistvale":
                    if (val == "meadow")
                    {
                        // The meadow draws two green hills, four flowers alternating yellow and
                        // pink on stems from y 76 to 68, and a sun.
                        Hill(c, 26f, 78f, 26f, 14f, Hx("#4ab05a", 1f));
                        Hill(c, 58f, 80f, 24f, 12f, Hx("#6ad06a", 1f));
                        for (int fl = 0; fl < 4; fl++)
                        {
                            float fx = 20 + fl * 12;
                            c.Line(fx, 76f, fx, 68f, 1f, Hx("#2a7a3a", 1f));
                            c.Circle(fx, 67f, 2.6f, fl % 2 == 0 ? Hx("#ffd23f", 1f) : Hx("#ff8ad0", 1f));
                        }
                        c.Circle(58f, 32f, 6f, Hx("#fff0a0", 1f));
                        break;
                    }
                    // Mistvale instead uses two translucent hills with two faint white strips
                    // across them.
                    Hill(c, 24f, 70f, 24f, 16f, d.Al(0.45f));
                    Hill(c, 56f, 74f, 26f, 14f, d.Al(0.65f));
                    c.Rect(10f, 46f, 62f, 4f, WHITE.Al(0.25f));
                    c.Rect(10f, 58f, 62f, 3f, WHITE.Al(0.2f));
                    break;

                case "vandal":
                    // A rounded box holds two speakers, each made of an e-coloured disc with a
                    // d-coloured centre; the path above it forms a handle.
                    c.RRect(20f, 36f, 42f, 28f, 4f, d);
                    c.Circle(30f, 50f, 7f, e);
                    c.Circle(52f, 50f, 7f, e);
                    c.Circle(30f, 50f, 3f, d);
                    c.Circle(52f, 50f, 3f, d);
                    c.Path(1.6f, d, new float[] { 26f, 36f, 32f, 28f, 50f, 28f, 56f, 36f });
                    break;

                case "cathedral":
                    c.Fill(26f, 22f, 56f, 76f, d, (px, py) =>
                    {
                        // body is a rectangle spanning x 27 to 55 and y 40 to 74.
                        float body = Math.Max(Math.Abs(px - 41f) - 14f, Math.Max(40f - py, py - 74f));
                        // arch is the intersection of two radius-28 discs centred at x 27 and x 55
                        // on y 40, which gives a pointed arch meeting at x 41.
                        float arch = Math.Max((float)Math.Sqrt((px - 27f) * (px - 27f) + (py - 40f) * (py - 40f)) - 28f,
                                              (float)Math.Sqrt((px - 55f) * (px - 55f) + (py - 40f) * (py - 40f)) - 28f);
                        // The arch is kept only above y 40; Math.Min then joins it to the body so
                        // the two form one outline.
                        arch = Math.Max(arch, py - 40f);
                        return Math.Min(body, arch);
                    });
                    c.Circle(41f, 38f, 5f, e);
                    c.Line(41f, 46f, 41f, 74f, 1.2f, e);
                    c.Line(28f, 58f, 54f, 58f, 1.2f, e);
                    break;

                case "tide":
                case "lowtide":
                case "undertow":
                    if (val == "undertow")
                    {
                        // The undertow spiral has 30 dots. The angle reaches 9 radians (about 1.4
                        // turns), the radius grows from 2 to 20, and the alpha rises from 0.4 to
                        // 1.
                        for (int sp = 0; sp < 30; sp++)
                        {
                            float frac = sp / 29f;
                            float ang = frac * 9f;
                            float rad = 2f + frac * 18f;
                            c.Circle(x + (float)Math.Cos(ang) * rad, y + (float)Math.Sin(ang) * rad, 1.6f, d.Al(0.4f + frac * 0.6f));
                        }
                        break;
                    }
                    for (int wv = 0; wv < 3; wv++)
                    {
                        // Tide starts its waves at y 40 and lowtide at y 56. Each wave is 9 lower
                        // than the last and fades, with alpha 1, 0.75 and 0.5. Each zigzag peak
                        // rises 5 above its wave's base line.
                        float wy = (val == "tide" ? 40 : 56) + wv * 9;
                        c.Path(2.2f, d.Al(1f - wv * 0.25f), new float[] { 14f, wy, 22f, wy - 5f, 30f, wy, 38f, wy - 5f, 46f, wy, 54f, wy - 5f, 62f, wy, 70f, wy - 5f });
                    }
                    if (val == "lowtide")
                    {
                        c.Circle(52f, 32f, 6f, d);
                        c.Rect(48f, 66f, 8f, 2f, d.Al(0.6f));
                    }
                    break;

                case "ronin":
                    c.Circle(52f, 34f, 9f, Hx("#ff5a5a", 1f));
                    c.Poly(d, new float[] { 14f, 76f, 36f, 44f, 46f, 56f, 54f, 48f, 70f, 76f });
                    // The white cap shares the mountain peak at (36, 44) and dips to y 50 on both
                    // sides.
                    c.Poly(WHITE.Al(0.85f), new float[] { 36f, 44f, 40f, 50f, 36f, 49f, 32f, 50f });
                    break;

                case "parade":
                    // Four triangles hang from the string at y 28, alternating red and yellow.
                    // Each is 12 wide and 14 apart, with its tip at y 40.
                    for (int fg = 0; fg < 4; fg++)
                        c.Poly(fg % 2 == 0 ? Hx("#ff5a6a", 1f) : Hx("#ffd23f", 1f), new float[] { 14 + fg * 14, 28f, 26 + fg * 14, 28f, 20 + fg * 14, 40f });
                    c.Path(1f, d, new float[] { 12f, 28f, 70f, 28f });
                    c.RRect(28f, 50f, 26f, 22f, 4f, d);
                    c.Path(1.4f, e, new float[] { 28f, 54f, 41f, 66f, 54f, 54f });
                    c.Line(24f, 42f, 34f, 50f, 1.6f, d);
                    c.Line(58f, 42f, 48f, 50f, 1.6f, d);
                    // Six confetti squares take x from Hash with second argument 9 and y from Hash
                    // with second argument 10, scaled by 50 and 30 from the corner (16, 44).
                    for (int cf = 0; cf < 6; cf++)
                        c.Rect(16f + Hash(cf, 9) * 50f, 44f + Hash(cf, 10) * 30f, 2f, 2f, cf % 2 == 0 ? Hx("#7af0ff", 1f) : Hx("#ff8ad0", 1f));
                    break;

                case "hollow":
                    c.Circle(x, y, 18f, e);
                    c.Ring(x, y, 18f, 2f, d.Al(0.7f));
                    c.Ring(x, y, 11f, 1f, d.Al(0.4f));
                    SleeveStars(c, Seed(val), 6, 36f, 64f);
                    break;

                case "comet2":
                    // The wider, fainter tail is drawn first, then the narrower, brighter one. The
                    // head and its glow are drawn last so they sit over both tails.
                    c.Poly(d.Al(0.4f), new float[] { 56f, 30f, 18f, 60f, 20f, 66f });
                    c.Poly(d.Al(0.7f), new float[] { 56f, 30f, 26f, 58f, 28f, 62f });
                    c.Circle(56f, 30f, 6f, d);
                    c.Glow(56f, 30f, 14f, WHITE, 0.5f);
                    break;

                case "nightjazz":
                    // The keyboard spans x 14 to 70. Six divider lines at 8-unit steps split it
                    // into seven white keys.
                    c.RRect(14f, 52f, 56f, 22f, 2f, d);
                    for (int key = 1; key < 7; key++)
                        c.Line(14 + key * 8, 52f, 14 + key * 8, 74f, 0.8f, e);
                    // The black keys are 4.6 wide and start at 19 + 8·bk, near each divider.
                    // Skipping bk 2 leaves a group of two and a group of three.
                    for (int bk = 0; bk < 6; bk++)
                        if (bk != 2)
                            c.Rect(19 + bk * 8, 52f, 4.6f, 13f, e);
                    // Each note is a head circle with a stem at head x + 3.6. The thicker line
                    // joins the two stem tops as a beam.
                    c.Circle(30f, 34f, 4f, d);
                    c.Line(33.6f, 34f, 33.6f, 22f, 1.4f, d);
                    c.Circle(48f, 30f, 4f, d);
                    c.Line(51.6f, 30f, 51.6f, 18f, 1.4f, d);
                    c.Line(33.6f, 22f, 51.6f, 18f, 2f, d);
                    break;

                case "voidamb":
                    // The glow and a flat ellipse go down first, then the black disc over them.
                    // The thin ellipse drawn last crosses in front of the disc, slightly above its
                    // centre.
                    c.Glow(x, y, 26f, b, 0.7f);
                    c.Ellipse(x, y, 24f, 7f, d, -0.2f);
                    c.Circle(x, y, 11f, Hx("#000000", 1f));
                    c.Ellipse(x, y - 1f, 24f, 2.4f, d.Al(0.7f), -0.2f);
                    break;

                case "anthem":
                    // The lambda keeps points inside the radius-22 disc at (41, 28) and within 15
                    // of x 41 below y 28, which forms a cup bowl. The two arcs drawn next sit on
                    // the left and right sides as handles.
                    c.Fill(26f, 26f, 56f, 52f, d, (px, py) =>
                        Math.Max(Math.Max(Math.Abs(px - 41f) - 15f, 28f - py),
                                 (float)Math.Sqrt((px - 41f) * (px - 41f) + (py - 28f) * (py - 28f)) - 22f));
                    c.Arc(26f, 34f, 7f, Pi * 0.5f, Pi * 1.5f, 2f, d);
                    c.Arc(56f, 34f, 7f, -Pi * 0.5f, Pi * 0.5f, 2f, d);
                    c.Rect(38f, 50f, 6f, 12f, d);
                    c.RRect(30f, 62f, 22f, 6f, 2f, d);
                    c.Sparkle(41f, 38f, 5f, e.Lift(0.1f));
                    break;

                case "tribal":
                    c.Poly(d, new float[] { 26f, 30f, 56f, 30f, 50f, 74f, 32f, 74f });
                    c.Ellipse(41f, 30f, 15f, 4f, d.Lift(0.3f), 0f);
                    // Four zigzag bands are spaced 8 apart. Their ends move in by 0.5 per row to
                    // follow the drum's inward-sloping sides.
                    for (int zz = 0; zz < 4; zz++)
                        c.Path(1.2f, e, new float[] { 28f + zz * 0.5f, 40 + zz * 8, 34f, 44 + zz * 8, 41f, 40 + zz * 8, 48f, 44 + zz * 8, 54f - zz * 0.5f, 40 + zz * 8 });
                    break;

                case "metal":
                case "ironworks":
                    // This polygon is the anvil; the thick line and rounded box above it form a
                    // hammer. Metal adds a red-orange bolt, and ironworks adds an amber sparkle
                    // instead.
                    c.Poly(d, new float[] { 18f, 44f, 64f, 44f, 58f, 52f, 50f, 52f, 50f, 64f, 58f, 70f, 24f, 70f, 32f, 64f, 32f, 52f, 24f, 52f });
                    c.Line(52f, 22f, 40f, 40f, 3f, d.Lift(0.3f));
                    c.RRect(46f, 16f, 16f, 8f, 2f, d.Lift(0.3f));
                    if (val == "metal")
                        c.Poly(Hx("#ff6a4a", 1f), new float[] { 64f, 24f, 58f, 34f, 62f, 34f, 58f, 42f, 68f, 30f, 64f, 30f });
                    else
                        c.Sparkle(26f, 34f, 4f, Hx("#ffb040", 1f));
                    break;

                case "doom":
                    c.Rect(32f, 22f, 18f, 54f, VLin(Hx("#1a1a22", 1f), Hx("#000000", 1f), 22f, 76f));
                    c.Path(0.8f, d, new float[] { 32f, 22f, 50f, 22f, 50f, 76f });
                    c.Circle(60f, 28f, 5f, d);
                    c.Line(14f, 76f, 68f, 76f, 1f, d);
                    break;

                case "classical":
                    // The five staff lines run from y 34 to 58 in steps of 6. Each note's stem
                    // sits 3.5 right of its head, and the notes climb from left to right.
                    for (int st = 0; st < 5; st++)
                        c.Line(14f, 34 + st * 6, 68f, 34 + st * 6, 0.7f, d.Al(0.7f));
                    c.Ellipse(26f, 52f, 4f, 3f, d, -0.4f);
                    c.Line(29.5f, 52f, 29.5f, 32f, 1.2f, d);
                    c.Ellipse(44f, 46f, 4f, 3f, d, -0.4f);
                    c.Line(47.5f, 46f, 47.5f, 26f, 1.2f, d);
                    c.Ellipse(58f, 40f, 4f, 3f, d, -0.4f);
                    c.Line(61.5f, 40f, 61.5f, 22f, 1.2f, d);
                    break;

                case "baroque":
                case "gearfunk":
                    // Baroque centres the gear on the sleeve centre. Gearfunk shifts it to (36,
                    // 54) to leave room for the flagged note at the upper right.
                    Gear(c, val == "gearfunk" ? 36f : x, val == "gearfunk" ? 54f : y, 15f, d, e);
                    if (val == "gearfunk")
                    {
                        c.Ellipse(58f, 36f, 4f, 3f, d, -0.4f);
                        c.Line(61.5f, 36f, 61.5f, 22f, 1.6f, d);
                        c.Line(61.5f, 22f, 66f, 26f, 1.6f, d);
                    }
                    break;

                case "glasswork":
                    c.Poly(d.Al(0.8f), new float[] { 22f, 30f, 40f, 26f, 34f, 50f });
                    c.Poly(d.Al(0.6f), new float[] { 42f, 30f, 60f, 34f, 48f, 56f });
                    c.Poly(d.Al(0.7f), new float[] { 24f, 56f, 40f, 52f, 36f, 74f });
                    c.Poly(d.Al(0.5f), new float[] { 44f, 60f, 62f, 56f, 58f, 76f });
                    // Only the first shard gets a white outline; the path repeats its first point
                    // so the outline closes.
                    c.Path(0.6f, WHITE.Al(0.8f), new float[] { 22f, 30f, 40f, 26f, 34f, 50f, 22f, 30f });
                    break;

                case "neonrush":
                    // Three chevrons point right, spaced 12 apart and fading in alpha; four short
                    // speed lines sit to their left.
                    for (int ch = 0; ch < 3; ch++)
                        c.Path(3f, d.Al(1f - ch * 0.25f), new float[] { 24 + ch * 12, 34f, 36 + ch * 12, 50f, 24 + ch * 12, 66f });
                    for (int sl = 0; sl < 4; sl++)
                        c.Line(12f, 30 + sl * 12, 22f, 30 + sl * 12, 1.2f, d.Al(0.5f));
                    break;

                case "clocktower":
                    c.Rect(30f, 34f, 22f, 44f, d.Mul(0.8f));
                    c.Poly(d, new float[] { 28f, 34f, 41f, 18f, 54f, 34f });
                    c.Circle(41f, 46f, 8f, d.Lift(0.3f));
                    // The clock hands start at the face centre (41, 46): one points straight up by
                    // 6 units, the other towards (45, 48).
                    c.Line(41f, 46f, 41f, 40f, 1.4f, e);
                    c.Line(41f, 46f, 45f, 48f, 1.4f, e);
                    c.RRect(37f, 64f, 8f, 14f, 3f, e);
                    break;

                case "static9":
                    // The screen fill is drawn first, then the noise dots. The outline is drawn
                    // after the dots so it covers any dots that land on the edge.
                    c.RRect(16f, 30f, 50f, 40f, 6f, e.Lift(0.1f));
                    for (int dot = 0; dot < 90; dot++)
                        c.Rect(20f + Hash(dot, 91) * 42f, 34f + Hash(dot, 92) * 32f, 2f, 2f, d.Al(0.3f + Hash(dot, 93) * 0.7f));
                    c.RRectLine(16f, 30f, 50f, 40f, 6f, 1.6f, d);
                    c.Line(32f, 30f, 26f, 22f, 1.2f, d);
                    c.Line(50f, 30f, 56f, 22f, 1.2f, d);
                    break;

                case "driftline":
                    for (int dr = 0; dr < 3; dr++)
                    {
                        // Three hooks are stacked 14 apart. Each runs straight to x 40, then curls
                        // up and back over a 14-unit rise.
                        float ly = 34 + dr * 14;
                        c.Path(2f, d.Al(1f - dr * 0.2f), new float[] { 14f, ly, 40f, ly, 54f, ly - 4f, 58f, ly - 10f, 52f, ly - 14f, 46f, ly - 10f });
                    }
                    break;

                case "sunspire":
                    c.Circle(41f, 40f, 16f, Hx("#ffd23f", 0.85f));
                    c.Poly(d, new float[] { 36f, 78f, 39f, 24f, 41f, 16f, 43f, 24f, 46f, 78f });
                    c.Line(14f, 78f, 68f, 78f, 1.2f, d);
                    break;

                case "depthgate":
                    c.Fill(24f, 24f, 58f, 78f, d, (px, py) =>
                    {
                        // outer is a slab within 17 of x 41 below y 40, joined to a radius-17 disc
                        // at (41, 40) and cut off at y 78, which forms a round-topped gate.
                        float outer = Math.Max(Math.Min(Math.Max(Math.Abs(px - 41f) - 17f, 40f - py),
                                                        (float)Math.Sqrt((px - 41f) * (px - 41f) + (py - 40f) * (py - 40f)) - 17f), py - 78f);
                        // inner is the same shape with radius and half-width 10, topped at y 42.
                        float inner = Math.Max(Math.Abs(px - 41f) - 10f, 42f - py);
                        inner = Math.Min(inner, (float)Math.Sqrt((px - 41f) * (px - 41f) + (py - 42f) * (py - 42f)) - 10f);
                        inner = Math.Max(inner, py - 78f);
                        // Max(outer, −inner) keeps the part inside the gate but outside the
                        // opening, so only the frame fills; the glow then lights the opening.
                        return Math.Max(outer, -inner);
                    });
                    c.Glow(41f, 56f, 14f, b.Lift(0.5f), 0.9f);
                    break;

                case "warcall":
                    c.Fill(14f, 30f, 64f, 66f, d, (px, py) =>
                    {
                        // The fraction (px − 16) / 46 is 0 at x 16 and 1 at x 62.
                        float along = Sat((px - 16f) / 46f);
                        // The horn's centre line curves from y 58 up to 40, and its half-thickness
                        // grows from 2 to 11. For example, at x 39, along is 0.5, so mid is 53.5
                        // and half is 6.5.
                        float mid = 58f - 18f * along * along;
                        float half = 2f + 9f * along;
                        return Math.Max(Math.Abs(py - mid) - half, Math.Max(16f - px, px - 62f));
                    });
                    // The mouth ellipse sits at (62, 40), where the centre line ends. The two
                    // short strokes beyond it mark sound.
                    c.Ellipse(62f, 40f, 3f, 10f, e, 0f);
                    c.Path(1.4f, d.Al(0.6f), new float[] { 66f, 28f, 70f, 24f });
                    c.Path(1.4f, d.Al(0.6f), new float[] { 68f, 40f, 72f, 40f });
                    break;

                case "arclight":
                    // Two pylons stand at x 16 and 61, and a zigzag bolt joins their inner edges
                    // at x 21 and 61.
                    c.Rect(16f, 40f, 5f, 36f, d);
                    c.Rect(61f, 40f, 5f, 36f, d);
                    c.Path(2f, Hx("#e8ffff", 1f), new float[] { 21f, 44f, 30f, 36f, 36f, 48f, 44f, 34f, 50f, 46f, 61f, 40f });
                    c.Glow(41f, 42f, 22f, b.Lift(0.5f), 0.7f);
                    break;

                case "gilded":
                    // The pediment and lintel sit above four columns at x 21, 33, 45 and 57, each
                    // 5 wide, with a base slab at y 70.
                    c.Poly(d, new float[] { 18f, 36f, 41f, 24f, 64f, 36f });
                    c.Rect(18f, 36f, 46f, 4f, d);
                    for (int col2 = 0; col2 < 4; col2++)
                        c.Rect(21 + col2 * 12, 42f, 5f, 28f, d);
                    c.Rect(16f, 70f, 50f, 5f, d);
                    break;

                case "rustbelt":
                    // A sawtooth-roofed building sits next to a chimney at x 54 to 61, with two
                    // fading smoke puffs rising above it.
                    c.Poly(d.Mul(0.8f), new float[] { 14f, 76f, 14f, 52f, 26f, 44f, 26f, 52f, 38f, 44f, 38f, 52f, 50f, 44f, 50f, 76f });
                    c.Rect(54f, 30f, 7f, 46f, d);
                    c.Ellipse(58f, 24f, 6f, 4f, WHITE.Al(0.35f), 0f);
                    c.Ellipse(62f, 16f, 8f, 5f, WHITE.Al(0.25f), 0f);
                    break;

                case "polaris":
                    c.Sparkle(41f, 46f, 18f, d);
                    c.Sparkle(20f, 28f, 4f, WHITE);
                    c.Sparkle(62f, 68f, 3f, WHITE);
                    c.Sparkle(60f, 26f, 2.4f, WHITE);
                    break;

                case "finalboss":
                    // The lambda takes Math.Min to join a radius-15 disc at (41, 46) with a jaw
                    // rectangle within 8 of x 41 from y 52 to 68. The eyes, the nose triangle and
                    // a yellow crown are drawn over it.
                    c.Fill(24f, 28f, 58f, 70f, d, (px, py) =>
                        Math.Min((float)Math.Sqrt((px - 41f) * (px - 41f) + (py - 46f) * (py - 46f)) - 15f,
                                 Math.Max(Math.Abs(px - 41f) - 8f, Math.Max(52f - py, py - 68f))));
                    c.Circle(35f, 46f, 4.4f, e);
                    c.Circle(47f, 46f, 4.4f, e);
                    c.Poly(e, new float[] { 41f, 52f, 44f, 58f, 38f, 58f });
                    c.Poly(Hx("#ffd23f", 1f), new float[] { 27f, 32f, 29f, 20f, 35f, 27f, 41f, 18f, 47f, 27f, 53f, 20f, 55f, 32f });
                    break;

                default:
                {
                    // unknown style: seeded equalizer bars with a note
                    int seed = Seed(val);
                    for (int bar = 0; bar < 7; bar++)
                    {
                        // The seven bars are 8 apart from x 15 and stand on the baseline y 72.
                        // Each height is 10 plus Hash of the bar index and seed, scaled by 34.
                        float tall = 10f + Hash(bar, seed) * 34f;
                        c.RRect(15 + bar * 8, 72f - tall, 5f, tall, 2f, d);
                    }
                    // A note head with a stem at head x + 3.5 sits above the bars at the upper
                    // right.
                    c.Ellipse(56f, 30f, 4f, 3f, d, -0.4f);
                    c.Line(59.5f, 30f, 59.5f, 18f, 1.4f, d);
                    break;
                }
            }
        }
    }
}
