/*
 * Chooses and draws the product picture for a market item key. PaintGood switches on the key
 * string and issues a fixed sequence of shape calls on the supplied c, with every position laid
 * out in a 0 to 100 square. Most branches start with Plate, which lays down a rounded background
 * with a glow and a rim, and then add the item's shapes. Blueprint keys start with Blueprint
 * instead, and the silhouette key draws its own backdrop. Pod, Blob and Box are sub-pictures
 * shared by several keys, which pass them different positions, sizes or flags. Nothing is stored
 * between calls, so each picture depends only on the key and the c it is drawn onto, and an
 * unknown key falls through to a generic diamond.
 */
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>Painted product art for the market — one picture per item key, built from shapes,
    /// gradients, glows and strokes rather than drawn from bitmaps.</summary>
    public static partial class MarketPaint
    {
        /// <summary>
        /// Background shared by most items. It draws a rounded square covering 1 to 99 on both axes
        /// with radius 18, filled by a VLin of top to bottom across the full 0 to 100 height. A
        /// Glow of the glow argument follows, centred at (50, 46), four units off the square's
        /// middle, with radius 52. The rim reuses the glow argument through Al(0.55f), so one
        /// argument sets both the glow and the edge.
        /// </summary>
        static void Plate(MarketPaint.Cv c, MarketPaint.Cl glow, MarketPaint.Cl top, MarketPaint.Cl bottom)
        {
            c.RRect(1f, 1f, 98f, 98f, 18f, MarketPaint.VLin(top, bottom, 0f, 100f));
            c.Glow(50f, 46f, 52f, glow, 0.38f);
            // The rim is inset by one unit and its corner radius drops by one (18 to 17), so it
            // follows the fill's curve just inside the filled edge.
            c.RRectLine(2f, 2f, 96f, 96f, 17f, 1.4f, glow.Al(0.55f));
        }

        /// <summary>
        /// Short form used by almost every item: it passes a fixed pair of Hx values as the
        /// gradient's top and bottom. Of the keys here, only cache:black calls the four-argument
        /// form with its own pair.
        /// </summary>
        static void Plate(MarketPaint.Cv c, MarketPaint.Cl glow)
        {
            MarketPaint.Plate(c, glow, MarketPaint.Hx("#10233f", 1f), MarketPaint.Hx("#071222", 1f));
        }

        /// <summary>
        /// Draws the picture for key onto c. Each case returns right after its last call, so
        /// control reaches the code after the switch only when no case matched. A C# switch on a
        /// string treats null as matching no case, so a null key also gets the fallback. Keys are
        /// compared exactly and case-sensitively, so a different spelling or an extra space lands
        /// on the fallback too.
        /// </summary>
        static void PaintGood(MarketPaint.Cv c, string key)
        {
            switch (key)
            {
                case "slots:1":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#39d8e0", 1f));
                    // A single wide pod: width 26 and height 54, centred at (50, 52).
                    MarketPaint.Pod(c, 50f, 52f, 26f, 54f);
                    return;
                }
                case "slots:5":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#39d8e0", 1f));
                    // Five narrow pods in one row. x = 18 + i·16 gives centres 18, 34, 50, 66 and
                    // 82; with width 12, neighbours keep a 4-unit gap.
                    for (int i = 0; i < 5; i++)
                    {
                        MarketPaint.Pod(c, (float)(18 + i * 16), 54f, 12f, 40f);
                    }
                    return;
                }
                case "slots:10":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#39d8e0", 1f));
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten pods in two rows of five. i % 5 picks the column (x 18 to 82, as in
                        // slots:5) and i / 5 picks the row, so i = 0..4 sit at y 34 and i = 5..9
                        // at y 68. Height drops to 28 so the rows, spanning 20–48 and 54–82, don't
                        // overlap.
                        MarketPaint.Pod(c, (float)(18 + i % 5 * 16), (float)(34 + i / 5 * 34), 12f, 28f);
                    }
                    return;
                }
                case "prov:meal":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#ffae5a", 1f));
                    for (int i = 0; i < 3; i++)
                    {
                        // Three steam strands at x 38, 50 and 62. Each is a four-point zigzag
                        // offset from steamX, running from y 38 to y 20, and all three are issued
                        // before the food and the bowl.
                        float steamX = (float)(38 + i * 12);
                        c.Path(2f, MarketPaint.WHITE.Al(0.55f), new float[]
                        {
                            steamX,
                            38f,
                            steamX + 3f,
                            32f,
                            steamX - 2f,
                            26f,
                            steamX + 2f,
                            20f
                        });
                    }
                    c.Circle(50f, 52f, 18f, MarketPaint.Hx("#ffd26a", 1f));
                    c.Circle(43f, 48f, 4f, MarketPaint.Hx("#6ad06a", 1f));
                    c.Circle(56f, 46f, 3.4f, MarketPaint.Hx("#ff6a5a", 1f));
                    c.Circle(52f, 54f, 3f, MarketPaint.Hx("#8a5a2a", 1f));
                    // The bowl's shape comes from the lambda. Its first term is the distance from
                    // (50, 52) minus 28, which is negative only inside a radius-28 circle; its
                    // second, 52 - y, is negative only where y exceeds 52. Taking the larger
                    // leaves a negative result only where both hold: the half of that disc with y
                    // above 52, spanning x 22 to 78 and y 52 to 80, which matches the four bounds
                    // passed first. For example, (50, 70) gives max(-10, -18) = -10, while (50,
                    // 40) gives max(-16, 12) = 12.
                    c.Fill(22f, 52f, 78f, 80f, MarketPaint.VLin(MarketPaint.Hx("#e07a3a", 1f), MarketPaint.Hx("#9a4a22", 1f), 52f, 80f), (float x, float y) => Mathf.Max(Mathf.Sqrt((x - 50f) * (x - 50f) + (y - 52f) * (y - 52f)) - 28f, 52f - y));
                    c.Ellipse(50f, 53f, 28f, 5f, MarketPaint.Hx("#ffb070", 1f), 0f);
                    c.Ellipse(50f, 80f, 14f, 3f, MarketPaint.Hx("#7a3a1a", 1f), 0f);
                    return;
                }
                case "prov:berry":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#ff5a8a", 1f));
                    // Both stems start at (50, 22) and fork, one left to (40, 44) and one right to
                    // (62, 40), ending near the tops of the two berries drawn below.
                    c.Path(2.4f, MarketPaint.Hx("#4a8a3a", 1f), new float[]
                    {
                        50f,
                        22f,
                        46f,
                        34f,
                        40f,
                        44f
                    });
                    c.Path(2.4f, MarketPaint.Hx("#4a8a3a", 1f), new float[]
                    {
                        50f,
                        22f,
                        56f,
                        34f,
                        62f,
                        40f
                    });
                    c.Ellipse(58f, 22f, 12f, 5f, MarketPaint.Hx("#5ac05a", 1f), -0.4f);
                    // Each berry's Rad is centred up and left of its circle's centre: (34, 52)
                    // against (40, 58), and (57, 46) against (62, 52). The highlight dots are
                    // placed on those same two points.
                    c.Circle(40f, 58f, 17f, MarketPaint.Rad(MarketPaint.Hx("#ff6a9a", 1f), MarketPaint.Hx("#a01a4a", 1f), 34f, 52f, 22f));
                    c.Circle(62f, 52f, 15f, MarketPaint.Rad(MarketPaint.Hx("#c06aff", 1f), MarketPaint.Hx("#5a1a8a", 1f), 57f, 46f, 20f));
                    c.Circle(34f, 52f, 4f, MarketPaint.WHITE.Al(0.6f));
                    c.Circle(57f, 46f, 3.4f, MarketPaint.WHITE.Al(0.6f));
                    return;
                }
                case "prov:herb":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#6ae08a", 1f));
                    c.Path(2.6f, MarketPaint.Hx("#3a8a3a", 1f), new float[]
                    {
                        50f,
                        86f,
                        50f,
                        60f,
                        48f,
                        40f,
                        52f,
                        18f
                    });
                    // Four leaves alternate up the stem. leafY = 70 - i·13 gives 70, 57, 44 and
                    // 31, and side is +1 for even i and -1 for odd i, so leaves sit at x 61 and 39
                    // in turn. The tilt side · -0.55 flips with the side. Each leaf's VLin spans
                    // leafY - 8 to leafY + 2, so its gradient follows that leaf rather than the
                    // whole picture.
                    for (int i = 0; i < 4; i++)
                    {
                        float leafY = (float)(70 - i * 13);
                        float side = (i % 2 == 0) ? 1f : -1f;
                        c.Ellipse(50f + side * 11f, leafY - 3f, 11f, 4.6f, MarketPaint.VLin(MarketPaint.Hx("#8af08a", 1f), MarketPaint.Hx("#3aa04a", 1f), leafY - 8f, leafY + 2f), side * -0.55f);
                    }
                    c.Ellipse(52f, 16f, 6f, 3.4f, MarketPaint.Hx("#aaf6a0", 1f), -1.2f);
                    return;
                }
                case "prov:toy":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#ff6a7a", 1f));
                    // Two faint Arc strokes about (50, 56) at radii 34 and 40, issued before the
                    // ball, which has radius 24.
                    c.Arc(50f, 56f, 34f, 3.455752f, 4.5553093f, 2f, MarketPaint.WHITE.Al(0.4f));
                    c.Arc(50f, 56f, 40f, 3.5185838f, 4.3982296f, 1.6f, MarketPaint.WHITE.Al(0.25f));
                    c.Ellipse(50f, 86f, 18f, 4f, MarketPaint.BLACK.Al(0.35f), 0f);
                    c.Circle(52f, 52f, 24f, MarketPaint.Rad(MarketPaint.Hx("#ff8a8a", 1f), MarketPaint.Hx("#c02a3a", 1f), 44f, 42f, 34f));
                    // The band is a wider ellipse and a thinner one on the ball's centre, sharing
                    // its 24 half-width and the same -0.5 tilt.
                    c.Ellipse(52f, 52f, 24f, 7f, MarketPaint.Hx("#ffd23f", 1f), -0.5f);
                    c.Ellipse(52f, 52f, 24f, 3f, MarketPaint.Hx("#ffffff", 0.5f), -0.5f);
                    c.Circle(43f, 42f, 5f, MarketPaint.WHITE.Al(0.55f));
                    return;
                }
                case "prov:blossom":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#ff8ad0", 1f));
                    c.Path(2.4f, MarketPaint.Hx("#3a8a4a", 1f), new float[]
                    {
                        50f,
                        88f,
                        52f,
                        70f,
                        50f,
                        56f
                    });
                    c.Ellipse(60f, 76f, 9f, 4f, MarketPaint.Hx("#5ac06a", 1f), -0.6f);
                    for (int i = 0; i < 5; i++)
                    {
                        // Petal angles step by 2π/5 starting at -π/2. With radius 14 about (50,
                        // 44), petal i = 0 lands at (50, 30), straight in line with the centre,
                        // and the other four follow 72° apart.
                        float ang = (float)((double)i * 3.141592653589793 * 2.0 / 5.0 - 1.5707963267948966);
                        // Every petal is given the same Rad arguments (50, 44, 26), centred on the
                        // flower's middle rather than on the petal.
                        c.Circle(50f + Mathf.Cos(ang) * 14f, 44f + Mathf.Sin(ang) * 14f, 11f, MarketPaint.Rad(MarketPaint.Hx("#ffc0e8", 1f), MarketPaint.Hx("#ff5aa8", 1f), 50f, 44f, 26f));
                    }
                    c.Circle(50f, 44f, 7f, MarketPaint.Hx("#ffd23f", 1f));
                    c.Circle(48f, 42f, 2.4f, MarketPaint.WHITE.Al(0.6f));
                    return;
                }
                case "prov:geode":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#b07af0", 1f));
                    // A seven-point rock outline whose y values run from 20 to 84, the same span
                    // given to its VLin.
                    c.Poly(MarketPaint.VLin(MarketPaint.Hx("#8a7a7a", 1f), MarketPaint.Hx("#4a3e40", 1f), 20f, 84f), new float[]
                    {
                        18f,
                        58f,
                        26f,
                        30f,
                        50f,
                        20f,
                        76f,
                        28f,
                        84f,
                        56f,
                        72f,
                        82f,
                        30f,
                        84f
                    });
                    // A rim ellipse (22 by 20) with a smaller one (18 by 16) on the same centre
                    // leaves a band 4 units wide on each side.
                    c.Ellipse(52f, 54f, 22f, 20f, MarketPaint.Hx("#e8e0f0", 1f), 0f);
                    c.Ellipse(52f, 54f, 18f, 16f, MarketPaint.Hx("#4a1a7a", 1f), 0f);
                    // Twelve crystals point into the cavity. Angle a steps by 30°; the outer end
                    // lies on a 17 by 15 ellipse and the tip on a 6 by 5 ellipse about (52, 54).
                    // (offX, offY) is the direction (cos a, sin a) turned a quarter turn and
                    // scaled by 3, so each base is 6 wide and square to the crystal's axis. For i
                    // = 0: outer (69, 54), inner (58, 54), offset (0, 3), giving the triangle (69,
                    // 51), (58, 54), (69, 57). Even and odd i alternate between the two Hx values.
                    for (int i = 0; i < 12; i++)
                    {
                        float a = (float)((double)i * 3.141592653589793 * 2.0 / 12.0);
                        float outerX = 52f + Mathf.Cos(a) * 17f;
                        float outerY = 54f + Mathf.Sin(a) * 15f;
                        float innerX = 52f + Mathf.Cos(a) * 6f;
                        float innerY = 54f + Mathf.Sin(a) * 5f;
                        float offX = -Mathf.Sin(a) * 3f;
                        float offY = Mathf.Cos(a) * 3f;
                        c.Poly((i % 2 == 0) ? MarketPaint.Hx("#c08aff", 1f) : MarketPaint.Hx("#e0b8ff", 1f), new float[]
                        {
                            outerX - offX,
                            outerY - offY,
                            innerX,
                            innerY,
                            outerX + offX,
                            outerY + offY
                        });
                    }
                    c.Sparkle(60f, 46f, 5f, MarketPaint.WHITE);
                    return;
                }
                case "stim:overclock":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#ff5a4a", 1f));
                    // A dark body spanning x 34 to 66 and y 22 to 84. An inner fill runs from y 40
                    // to 81 (its VLin covers 40 to 82), and a wider cap at y 16 to 25 overlaps the
                    // body's top.
                    c.RRect(34f, 22f, 32f, 62f, 10f, MarketPaint.Hx("#2a1a24", 1f));
                    c.RRect(37f, 40f, 26f, 41f, 8f, MarketPaint.VLin(MarketPaint.Hx("#ff8a5a", 1f), MarketPaint.Hx("#d0201a", 1f), 40f, 82f));
                    c.RRect(31f, 16f, 38f, 9f, 3f, MarketPaint.Hx("#c0c8d8", 1f));
                    // Seven-point polygon between y 44 and 66, inside the inner fill's span.
                    c.Poly(MarketPaint.Hx("#ffe060", 1f), new float[]
                    {
                        50f,
                        44f,
                        60f,
                        56f,
                        54f,
                        56f,
                        54f,
                        66f,
                        46f,
                        66f,
                        46f,
                        56f,
                        40f,
                        56f
                    });
                    // Faint vertical stroke at x 40, from y 30 to 76, inside the body's left side.
                    c.Line(40f, 30f, 40f, 76f, 2f, MarketPaint.WHITE.Al(0.35f));
                    return;
                }
                case "stim:plating":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#6aa8ff", 1f));
                    // The shield is two six-point outlines. The outer one spans y 14 to 88, and
                    // the inner one, at 22 to 80, has each point moved toward the middle. Each
                    // gets a VLin over roughly its own height (16 to 88, then 22 to 82).
                    c.Poly(MarketPaint.VLin(MarketPaint.Hx("#c8dcff", 1f), MarketPaint.Hx("#4a6aa8", 1f), 16f, 88f), new float[]
                    {
                        50f,
                        14f,
                        82f,
                        26f,
                        78f,
                        58f,
                        50f,
                        88f,
                        22f,
                        58f,
                        18f,
                        26f
                    });
                    c.Poly(MarketPaint.VLin(MarketPaint.Hx("#8aa8dc", 1f), MarketPaint.Hx("#2a4a80", 1f), 22f, 82f), new float[]
                    {
                        50f,
                        22f,
                        74f,
                        31f,
                        71f,
                        56f,
                        50f,
                        80f,
                        29f,
                        56f,
                        26f,
                        31f
                    });
                    c.Circle(32f, 32f, 2.2f, MarketPaint.Hx("#e8f0ff", 1f));
                    c.Circle(68f, 32f, 2.2f, MarketPaint.Hx("#e8f0ff", 1f));
                    c.Circle(50f, 72f, 2.2f, MarketPaint.Hx("#e8f0ff", 1f));
                    // Seven-point shape: a point at (50, 34), shoulders at y 50 reaching x 38 and
                    // 62, and a shaft from x 45 to 55 down to y 62.
                    c.Poly(MarketPaint.Hx("#e8f4ff", 1f), new float[]
                    {
                        50f,
                        34f,
                        62f,
                        50f,
                        55f,
                        50f,
                        55f,
                        62f,
                        45f,
                        62f,
                        45f,
                        50f,
                        38f,
                        50f
                    });
                    return;
                }
                case "stim:focus":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#ffd23f", 1f));
                    // Two rings on (50, 52) at radii 30 and 20 use the same Hx colour at alpha 1
                    // and 0.75, with a radius-26 Glow between them. The four Line ticks each run
                    // from 26 to 38 units out from that centre, so every tick crosses the outer
                    // ring.
                    c.Ring(50f, 52f, 30f, 3f, MarketPaint.Hx("#ffd23f", 1f));
                    c.Ring(50f, 52f, 20f, 3f, MarketPaint.Hx("#ffd23f", 0.75f));
                    c.Glow(50f, 52f, 26f, MarketPaint.Hx("#ffe080", 1f), 0.5f);
                    c.Line(50f, 14f, 50f, 26f, 2.4f, MarketPaint.Hx("#ffd23f", 1f));
                    c.Line(50f, 78f, 50f, 90f, 2.4f, MarketPaint.Hx("#ffd23f", 1f));
                    c.Line(12f, 52f, 24f, 52f, 2.4f, MarketPaint.Hx("#ffd23f", 1f));
                    c.Line(76f, 52f, 88f, 52f, 2.4f, MarketPaint.Hx("#ffd23f", 1f));
                    // Six-point zigzag between y 36 and 68, within the inner ring's 32 to 72
                    // reach.
                    c.Poly(MarketPaint.Hx("#fff6c0", 1f), new float[]
                    {
                        54f,
                        36f,
                        42f,
                        55f,
                        50f,
                        55f,
                        46f,
                        68f,
                        58f,
                        49f,
                        50f,
                        49f
                    });
                    return;
                }
                case "blueprint:wall":
                {
                    MarketPaint.Blueprint(c);
                    // Staggered brick courses. row % 2 · 8 shifts odd rows by half a brick, so row
                    // 0 starts bricks at x 18, 34, 50 and 66, and row 1 at 26, 42, 58 and 74.
                    // brickY = 64 - row·11 puts rows at 64, 53, 42 and 31, 11 apart for bricks 9
                    // tall.
                    for (int row = 0; row < 4; row++)
                    {
                        for (int col = 0; col < 4; col++)
                        {
                            float brickX = (float)(18 + col * 16 + row % 2 * 8);
                            float brickY = (float)(64 - row * 11);
                            if (brickX <= 76f)
                            {
                                c.RRectLine(brickX, brickY, 14f, 9f, 3f, 1.6f, MarketPaint.WHITE);
                            }
                        }
                    }
                    // Ground line at y 75, just under the bottom row's lower edge at 64 + 9 = 73.
                    c.Line(14f, 75f, 86f, 75f, 1.6f, MarketPaint.WHITE);
                    return;
                }
                case "blueprint:arch":
                {
                    MarketPaint.Blueprint(c);
                    c.RRectLine(22f, 44f, 14f, 34f, 2f, 1.6f, MarketPaint.WHITE);
                    c.RRectLine(64f, 44f, 14f, 34f, 2f, 1.6f, MarketPaint.WHITE);
                    // Both arcs run from π to 2π, half a turn, on (50, 44), the pillars' top edge.
                    // Radius 28 reaches x 22 and 78, the pillars' outer sides, and radius 14
                    // reaches x 36 and 64, their inner sides.
                    c.Arc(50f, 44f, 28f, Mathf.PI, 6.2831855f, 1.6f, MarketPaint.WHITE);
                    c.Arc(50f, 44f, 14f, Mathf.PI, 6.2831855f, 1.6f, MarketPaint.WHITE);
                    // Five spokes join the two arcs at angles π + n·π/6 for n = 1..5, 30° apart
                    // and strictly between the arc ends. n = 3 gives 3π/2, a vertical spoke from
                    // (50, 30) to (50, 16).
                    for (int n = 1; n < 6; n++)
                    {
                        float angle = (float)(3.141592653589793 + (double)n * 3.141592653589793 / 6.0);
                        c.Line(50f + Mathf.Cos(angle) * 14f, 44f + Mathf.Sin(angle) * 14f, 50f + Mathf.Cos(angle) * 28f, 44f + Mathf.Sin(angle) * 28f, 1.2f, MarketPaint.WHITE);
                    }
                    // Ground line at y 79, one unit past the pillars' bottom at 78.
                    c.Line(14f, 79f, 86f, 79f, 1.6f, MarketPaint.WHITE);
                    return;
                }
                case "blueprint:lantern":
                {
                    MarketPaint.Blueprint(c);
                    // The Glow is centred on the lamp frame's middle (41 + 9, 22 + 10) = (50, 32),
                    // where the small circle is drawn last.
                    c.Glow(50f, 32f, 26f, MarketPaint.Hx("#ffd27a", 1f), 0.7f);
                    c.Line(50f, 44f, 50f, 82f, 2f, MarketPaint.WHITE);
                    c.Line(38f, 82f, 62f, 82f, 2f, MarketPaint.WHITE);
                    // Roof triangle from (40, 22) to (60, 22), peaking at (50, 14), resting on the
                    // top edge of the frame below.
                    c.Poly(MarketPaint.WHITE, new float[]
                    {
                        40f,
                        22f,
                        60f,
                        22f,
                        50f,
                        14f
                    });
                    c.RRectLine(41f, 22f, 18f, 20f, 2f, 1.6f, MarketPaint.WHITE);
                    c.Circle(50f, 32f, 4f, MarketPaint.Hx("#ffe6a0", 1f));
                    return;
                }
                case "blueprint:shrine":
                {
                    MarketPaint.Blueprint(c);
                    // Roof line through five points, peaking at (50, 22) and ending at y 40 on
                    // both sides. The calls that follow add the eave at y 40, a second roof line
                    // rising from y 56 to 50, pillars at x 32 and 68, a door frame and a ground
                    // line at y 80.
                    c.Path(1.8f, MarketPaint.WHITE, new float[]
                    {
                        16f,
                        40f,
                        30f,
                        32f,
                        50f,
                        22f,
                        70f,
                        32f,
                        84f,
                        40f
                    });
                    c.Path(1.6f, MarketPaint.WHITE, new float[]
                    {
                        24f,
                        40f,
                        76f,
                        40f
                    });
                    c.Path(1.6f, MarketPaint.WHITE, new float[]
                    {
                        26f,
                        56f,
                        36f,
                        50f,
                        64f,
                        50f,
                        74f,
                        56f
                    });
                    c.Line(30f, 56f, 70f, 56f, 1.6f, MarketPaint.WHITE);
                    c.Line(32f, 40f, 32f, 80f, 1.6f, MarketPaint.WHITE);
                    c.Line(68f, 40f, 68f, 80f, 1.6f, MarketPaint.WHITE);
                    c.RRectLine(44f, 62f, 12f, 18f, 2f, 1.4f, MarketPaint.WHITE);
                    c.Line(20f, 80f, 80f, 80f, 1.6f, MarketPaint.WHITE);
                    c.Circle(50f, 18f, 2.4f, MarketPaint.WHITE);
                    return;
                }
                case "pack:triad":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#7af0c0", 1f));
                    // Two thin rings about (50, 54) at radii 34 and 26, the inner one with lower
                    // alpha. Then come three Blob figures: radius 11 at x 30 and 70 on y 62, and
                    // radius 13 at (50, 40).
                    c.Ring(50f, 54f, 34f, 1.2f, MarketPaint.Hx("#7af0c0", 0.4f));
                    c.Ring(50f, 54f, 26f, 1.2f, MarketPaint.Hx("#7af0c0", 0.3f));
                    MarketPaint.Blob(c, 30f, 62f, 11f, MarketPaint.Hx("#9fd0ff", 1f));
                    MarketPaint.Blob(c, 70f, 62f, 11f, MarketPaint.Hx("#8ae84e", 1f));
                    MarketPaint.Blob(c, 50f, 40f, 13f, MarketPaint.Hx("#ffce4a", 1f));
                    c.Sparkle(76f, 30f, 4f, MarketPaint.WHITE);
                    return;
                }
                case "pack:crate":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#c8a060", 1f));
                    // The crate is three faces sharing the vertex (50, 48): a top rhombus, plus
                    // left and right faces reaching down to (50, 84), each in its own Hx value.
                    // The Path along y 54, 66, 54 and the lines at x 36 and 64 are laid across the
                    // side faces.
                    c.Poly(MarketPaint.Hx("#a87a40", 1f), new float[]
                    {
                        22f,
                        36f,
                        50f,
                        24f,
                        78f,
                        36f,
                        50f,
                        48f
                    });
                    c.Poly(MarketPaint.Hx("#7a5228", 1f), new float[]
                    {
                        22f,
                        36f,
                        50f,
                        48f,
                        50f,
                        84f,
                        22f,
                        72f
                    });
                    c.Poly(MarketPaint.Hx("#946634", 1f), new float[]
                    {
                        78f,
                        36f,
                        50f,
                        48f,
                        50f,
                        84f,
                        78f,
                        72f
                    });
                    c.Path(1.4f, MarketPaint.Hx("#5a3a1a", 1f), new float[]
                    {
                        22f,
                        54f,
                        50f,
                        66f,
                        78f,
                        54f
                    });
                    c.Line(36f, 42f, 36f, 78f, 1.2f, MarketPaint.Hx("#5a3a1a", 1f));
                    c.Line(64f, 42f, 64f, 78f, 1.2f, MarketPaint.Hx("#5a3a1a", 1f));
                    // An Arc of radius 6 on (50, 30) and a short line to (50, 40), sharing one Hx
                    // value and width, placed on the top face.
                    c.Arc(50f, 30f, 6f, 3.2986722f, 7.382743f, 2.2f, MarketPaint.Hx("#ffe6a0", 1f));
                    c.Line(52f, 36f, 50f, 40f, 2.2f, MarketPaint.Hx("#ffe6a0", 1f));
                    return;
                }
                case "pack:trove":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#ffce4a", 1f));
                    c.Glow(50f, 44f, 30f, MarketPaint.Hx("#ffe080", 1f), 0.8f);
                    c.RRect(20f, 48f, 60f, 34f, 4f, MarketPaint.VLin(MarketPaint.Hx("#a86a2a", 1f), MarketPaint.Hx("#6a3a14", 1f), 48f, 82f));
                    // The lid's shape comes from the lambda, whose max is negative only where all
                    // three terms are. |x - 50| - 30 keeps x within 20 to 80. (x - 50)²/900·400
                    // equals ((x - 50)·2/3)², so the square-root term is negative inside an
                    // ellipse on (50, 50) with half-width 30 and half-height 20. y - 50 keeps only
                    // y below 50. The result, x 20 to 80 and y 30 to 50, fits inside the bounds
                    // passed first. At (80, 50), the ellipse term is √400 - 20 = 0.
                    c.Fill(20f, 28f, 80f, 50f, MarketPaint.VLin(MarketPaint.Hx("#c07a32", 1f), MarketPaint.Hx("#8a4a1a", 1f), 28f, 50f), (float x, float y) => Mathf.Max(Mathf.Max(Mathf.Abs(x - 50f) - 30f, Mathf.Sqrt((x - 50f) * (x - 50f) / 900f * 400f + (y - 50f) * (y - 50f)) - 20f), y - 50f));
                    // A band from y 47 to 51 covers the seam where the lid's edge at 50 meets the
                    // base top at 48. A strap from x 46 to 54 then runs over both lid and base.
                    c.Rect(20f, 47f, 60f, 4f, MarketPaint.Hx("#ffd23f", 1f));
                    c.Rect(46f, 30f, 8f, 52f, MarketPaint.Hx("#ffd23f", 1f));
                    c.RRect(45f, 50f, 10f, 10f, 2f, MarketPaint.Hx("#fff0a0", 1f));
                    c.Circle(30f, 46f, 3f, MarketPaint.Hx("#ff4a6a", 1f));
                    c.Circle(70f, 46f, 3f, MarketPaint.Hx("#4ad0ff", 1f));
                    c.Sparkle(72f, 24f, 5f, MarketPaint.WHITE);
                    c.Sparkle(28f, 26f, 3.4f, MarketPaint.WHITE);
                    return;
                }
                case "cache:surplus":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#8ab0d8", 1f));
                    // Both flags are false, so Box takes its last branch: no glow, a small front
                    // plate and edges from lit.Lift(0.4f).
                    MarketPaint.Box(c, MarketPaint.Hx("#6a88a8", 1f), MarketPaint.Hx("#3a5070", 1f), false, false);
                    return;
                }
                case "cache:sealed":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#ff7a6a", 1f));
                    // seal is true and trim false, so Box adds the straps and the round seal and
                    // keeps the lit-derived edge.
                    MarketPaint.Box(c, MarketPaint.Hx("#8a6a9a", 1f), MarketPaint.Hx("#4a3a5a", 1f), true, false);
                    return;
                }
                case "cache:black":
                {
                    // The only key that passes its own gradient pair to Plate. With trim set, Box
                    // issues its glow before the faces, uses the fixed edge value and adds two
                    // Sparkle calls.
                    MarketPaint.Plate(c, MarketPaint.Hx("#c08aff", 1f), MarketPaint.Hx("#120a1e", 1f), MarketPaint.Hx("#05030a", 1f));
                    MarketPaint.Box(c, MarketPaint.Hx("#24202c", 1f), MarketPaint.Hx("#0c0a10", 1f), false, true);
                    return;
                }
                case "wall":
                {
                    MarketPaint.Plate(c, MarketPaint.Hx("#39d8e0", 1f));
                    // Nine cells on a 3 by 3 grid: i % 3 picks the column and i / 3 the row, both
                    // stepping 21 from 20, so 18-wide cells start at 20, 41 and 62 with 3-unit
                    // gaps. Blobs go only into cells 0, 2, 4, 5 and 7. Even i (0, 2, 4) gets the
                    // first Hx value and odd i (5, 7) the second. Each Blob sits at its cell's
                    // horizontal middle, one unit below the vertical middle.
                    for (int i = 0; i < 9; i++)
                    {
                        float cellX = (float)(20 + i % 3 * 21);
                        float cellY = (float)(20 + i / 3 * 21);
                        c.RRect(cellX, cellY, 18f, 18f, 3f, MarketPaint.Hx("#0a1a2c", 1f));
                        c.RRectLine(cellX, cellY, 18f, 18f, 3f, 1.2f, MarketPaint.Hx("#39d8e0", 0.7f));
                        if (i == 0 || i == 2 || i == 4 || i == 5 || i == 7)
                        {
                            MarketPaint.Blob(c, cellX + 9f, cellY + 10f, 5.5f, (i % 2 == 0) ? MarketPaint.Hx("#ffce4a", 1f) : MarketPaint.Hx("#9fd0ff", 1f));
                        }
                    }
                    return;
                }
                case "silhouette":
                {
                    // Draws its own backdrop instead of calling Plate: radius 16 rather than 18, a
                    // different VLin pair, no rim stroke, and a weaker Glow centred at (50, 50)
                    // with radius 46 and 0.25.
                    c.RRect(1f, 1f, 98f, 98f, 16f, MarketPaint.VLin(MarketPaint.Hx("#14304e", 1f), MarketPaint.Hx("#0a1a2e", 1f), 0f, 100f));
                    c.Glow(50f, 50f, 46f, MarketPaint.Hx("#39d8e0", 1f), 0.25f);
                    c.Ellipse(50f, 84f, 22f, 4f, MarketPaint.BLACK.Al(0.3f), 0f);
                    // The figure is a body ellipse, a radius-15 head at (50, 34), two ellipses at
                    // x 38 and 62 tilted ±0.4 as mirror images, and two small dots on the head.
                    c.Ellipse(50f, 60f, 22f, 22f, MarketPaint.Hx("#2a5070", 1f), 0f);
                    c.Circle(50f, 34f, 15f, MarketPaint.Hx("#2a5070", 1f));
                    c.Ellipse(38f, 22f, 4f, 8f, MarketPaint.Hx("#2a5070", 1f), -0.4f);
                    c.Ellipse(62f, 22f, 4f, 8f, MarketPaint.Hx("#2a5070", 1f), 0.4f);
                    c.Circle(44f, 34f, 2f, MarketPaint.Hx("#5a90b8", 1f));
                    c.Circle(56f, 34f, 2f, MarketPaint.Hx("#5a90b8", 1f));
                    return;
                }
            }
            // Fallback for any key not listed above, including null: the standard plate and two
            // diamonds on (50, 50). The outer diamond reaches 24 across and 26 up and down; the
            // inner reaches 14 and 16.
            MarketPaint.Plate(c, MarketPaint.Hx("#39d8e0", 1f));
            c.Poly(MarketPaint.Hx("#39d8e0", 1f), new float[]
            {
                50f,
                24f,
                74f,
                50f,
                50f,
                76f,
                26f,
                50f
            });
            c.Poly(MarketPaint.Hx("#bff6ff", 1f), new float[]
            {
                50f,
                34f,
                64f,
                50f,
                50f,
                66f,
                36f,
                50f
            });
        }

        /// <summary>
        /// Capsule-shaped pod centred on (x, y) with width w and height h. Every part scales from w
        /// and h, so one routine serves the 26 by 54, 12 by 40 and 12 by 28 sizes used above. A
        /// corner radius of w/2 fully rounds the outer shell's ends.
        /// </summary>
        static void Pod(MarketPaint.Cv c, float x, float y, float w, float h)
        {
            c.RRect(x - w / 2f, y - h / 2f, w, h, w / 2f, MarketPaint.Hx("#0c2a3a", 1f));
            // The inner fill is inset 1.6 on each side (hence w - 3.2) and w·0.35 at each end
            // (hence h - w·0.7), with radius (w - 3.2)/2 so it is fully rounded too. For w = 12, h
            // = 40 at (18, 54), it spans x 13.6 to 22.4 and y 38.2 to 69.8. Its VLin covers the
            // pod's whole height.
            c.RRect(x - w / 2f + 1.6f, y - h / 2f + w * 0.35f, w - 3.2f, h - w * 0.7f, (w - 3.2f) / 2f, MarketPaint.VLin(MarketPaint.Hx("#7af0f0", 0.85f), MarketPaint.Hx("#1a8aa0", 0.85f), y - h / 2f, y + h / 2f));
            c.Circle(x, y + h * 0.08f, w * 0.18f, MarketPaint.Hx("#e8ffff", 0.8f));
            c.Glow(x, y, w * 0.9f, MarketPaint.Hx("#7af0f0", 1f), 0.35f);
            // End caps are w·0.32 tall, just under the inner fill's w·0.35 inset, so a thin strip
            // of shell stays between each cap and the fill.
            c.RRect(x - w / 2f, y - h / 2f, w, w * 0.32f, w * 0.14f, MarketPaint.Hx("#bfeff4", 1f));
            c.RRect(x - w / 2f, y + h / 2f - w * 0.32f, w, w * 0.32f, w * 0.14f, MarketPaint.Hx("#5a8a9a", 1f));
            // Highlight stroke at x - w·0.22, from h/4 above the centre to h/5 below it. Its width
            // is w·0.1 but never under 0.8, so w = 12 gives 1.2 and w = 26 gives 2.6.
            c.Line(x - w * 0.22f, y - h * 0.25f, x - w * 0.22f, y + h * 0.2f, Mathf.Max(0.8f, w * 0.1f), MarketPaint.WHITE.Al(0.45f));
        }

        /// <summary>
        /// Backdrop for the blueprint keys, used in place of Plate: a rounded square with the same
        /// 1 to 99 extent and radius 18 but its own VLin, then a faint grid and an inset frame.
        /// </summary>
        static void Blueprint(MarketPaint.Cv c)
        {
            c.RRect(1f, 1f, 98f, 98f, 18f, MarketPaint.VLin(MarketPaint.Hx("#2a6ac0", 1f), MarketPaint.Hx("#123a7a", 1f), 0f, 100f));
            // i runs from 1 to 9, giving nine vertical and nine horizontal lines at 10, 20 … 90.
            // The edges at 0 and 100 get no line, and each line runs only from 4 to 96.
            for (int i = 1; i < 10; i++)
            {
                c.Line((float)(i * 10), 4f, (float)(i * 10), 96f, 0.5f, MarketPaint.WHITE.Al(0.14f));
                c.Line(4f, (float)(i * 10), 96f, (float)(i * 10), 0.5f, MarketPaint.WHITE.Al(0.14f));
            }
            c.RRectLine(6f, 6f, 88f, 88f, 12f, 0.8f, MarketPaint.WHITE.Al(0.35f));
        }

        /// <summary>
        /// Round figure with two dots, used by pack:triad and wall. It draws a Glow of radius 2r,
        /// an ellipse r wide and 0.92r tall, and two dots of radius 0.14r at x ± 0.35r, y - 0.1r.
        /// For r = 11 at (30, 62), the dots sit at x 26.15 and 33.85, y 60.9, radius 1.54.
        /// </summary>
        static void Blob(MarketPaint.Cv c, float x, float y, float r, MarketPaint.Cl col)
        {
            c.Glow(x, y, r * 2f, col, 0.35f);
            // The Rad takes two values derived from col through Lift(0.35f) and Mul(0.6f), centred
            // at (x - 0.3r, y - 0.4r) with radius 1.4r, so a single col argument supplies all the
            // shading.
            c.Ellipse(x, y, r, r * 0.92f, MarketPaint.Rad(col.Lift(0.35f), col.Mul(0.6f), x - r * 0.3f, y - r * 0.4f, r * 1.4f), 0f);
            c.Circle(x - r * 0.35f, y - r * 0.1f, r * 0.14f, MarketPaint.Hx("#0a1420", 1f));
            c.Circle(x + r * 0.35f, y - r * 0.1f, r * 0.14f, MarketPaint.Hx("#0a1420", 1f));
        }

        /// <summary>
        /// Box shared by the three cache keys, always drawn at the same place. Its top face is (20,
        /// 38), (50, 26), (80, 38), (50, 50), and the side faces reach down to (50, 84). lit sets
        /// the top face through Lift(0.15f) and the right face through Mul(0.8f); dark fills the
        /// left face. seal and trim pick the decoration, and seal wins if both are set, though no
        /// caller here sets both.
        /// </summary>
        static void Box(MarketPaint.Cv c, MarketPaint.Cl lit, MarketPaint.Cl dark, bool seal, bool trim)
        {
            // The trim glow is issued before any face, so the faces come after it in call order.
            if (trim)
            {
                c.Glow(50f, 54f, 40f, MarketPaint.Hx("#b07aff", 1f), 0.7f);
            }
            c.Poly(lit.Lift(0.15f), new float[]
            {
                20f,
                38f,
                50f,
                26f,
                80f,
                38f,
                50f,
                50f
            });
            c.Poly(dark, new float[]
            {
                20f,
                38f,
                50f,
                50f,
                50f,
                84f,
                20f,
                72f
            });
            c.Poly(lit.Mul(0.8f), new float[]
            {
                80f,
                38f,
                50f,
                50f,
                50f,
                84f,
                80f,
                72f
            });
            // One edge value serves every outline: the fixed Hx value when trim is set, otherwise
            // lit.Lift(0.4f).
            MarketPaint.Cl edge = trim ? MarketPaint.Hx("#ffd23f", 1f) : lit.Lift(0.4f);
            // The first path traces the top face and returns to (20, 38) to close it. The second
            // runs down the left side, through the bottom corner (50, 84) and up the right side.
            // The Line adds the front edge from the shared vertex (50, 50).
            c.Path(1.4f, edge, new float[]
            {
                20f,
                38f,
                50f,
                26f,
                80f,
                38f,
                50f,
                50f,
                20f,
                38f
            });
            c.Path(1.4f, edge, new float[]
            {
                20f,
                38f,
                20f,
                72f,
                50f,
                84f,
                80f,
                72f,
                80f,
                38f
            });
            c.Line(50f, 50f, 50f, 84f, 1.4f, edge);
            // seal adds two thick straps at x 35 and 65, from y 44 to 78, and a two-circle seal at
            // (50, 64) on the front edge.
            if (seal)
            {
                c.Path(3f, MarketPaint.Hx("#ff5a4a", 1f), new float[]
                {
                    35f,
                    44f,
                    35f,
                    78f
                });
                c.Path(3f, MarketPaint.Hx("#ff5a4a", 1f), new float[]
                {
                    65f,
                    44f,
                    65f,
                    78f
                });
                c.Circle(50f, 64f, 8f, MarketPaint.Hx("#d02a2a", 1f));
                c.Circle(50f, 64f, 4.4f, MarketPaint.Hx("#ff7a6a", 1f));
            }
            else if (trim)
            {
                // Trim without seal: a large Sparkle on the front edge at (50, 62) and a small one
                // at (74, 24), beyond the top face's upper corner at y 26.
                c.Sparkle(50f, 62f, 7f, MarketPaint.Hx("#ffe6a0", 1f));
                c.Sparkle(74f, 24f, 4f, MarketPaint.WHITE);
            }
            else
            {
                // Neither flag: a small rounded plate at x 46 to 54, y 52 to 62, with a dot at y
                // 58, just below the plate's middle at 57.
                c.RRect(46f, 52f, 8f, 10f, 2f, MarketPaint.Hx("#c8d8e8", 1f));
                c.Circle(50f, 58f, 1.4f, MarketPaint.Hx("#2a3a4a", 1f));
            }
        }
    }
}
