/*
 * Draws one emblem chosen by a string key, testing e against a fixed chain of names and issuing
 * canvas calls on c, plus the helpers Rays, StarPoly, HalfDisc, Crescent and Hexagon for some
 * keys. Branches usually lay down the main silhouette in f first and then put detail shapes in b
 * after it, sometimes finishing with more f accents. Some glyphs are built with Fill and a
 * per-point function that combines circle and box distances through Max and Min. A key that
 * matches no branch, a null key included, falls to the final else and gets a six-pointed star.
 */
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// Each glyph is painted procedurally on a tiny normalized canvas
    /// so it stays crisp at every size and hue.
    /// </summary>
    public static partial class MarketPaint
    {
        /// <summary>
        /// The chain of == tests uses C# string equality, which is ordinal and case-sensitive, so
        /// "Skull" would not match "skull" and would end in the default star. Only the first
        /// matching branch runs, so a key listed twice would only ever reach its first branch. f is
        /// passed to most shapes and b to shapes drawn after them; several branches pass variants
        /// of f built with f.Al, f.Lift or f.Mul. Most glyphs are centered near (50, 50).
        /// </summary>
        private static void Emblem(Cv c, string e, Cl f, Cl b)
        {
            if (e == "reactor")
            {
                // Outer ring and solid core in f; Rays then gets the count 3 and the start angle
                // -π/2 for the three arms.
                c.Ring(50f, 50f, 18f, 4f, f);
                c.Circle(50f, 50f, 8f, f);
                Rays(c, 50f, 50f, 10f, 15f, 3, 3f, f, -Mathf.PI / 2f);
            }
            else if (e == "skull")
            {
                // Cranium circle and jaw shape are in f; the eyes, nose triangle and tooth lines
                // after them are all in b.
                c.Circle(50f, 45f, 17f, f);
                c.RRect(40f, 52f, 20f, 14f, 4f, f);
                c.Circle(43f, 45f, 5f, b);
                c.Circle(57f, 45f, 5f, b);
                c.Poly(b, 50f, 52f, 53f, 57f, 47f, 57f);
                // Tooth lines sit at x 44, 50 and 56 (44 + i*6), each running from y 60 to 66.
                for (int i = 0; i < 3; i++) c.Line(44 + i * 6, 60f, 44 + i * 6, 66f, 1.6f, b);
            }
            else if (e == "crown")
            {
                // Fourteen numbers read as seven x,y pairs: two base corners at y 64, with points
                // at y 36, 30 and 36 separated by two points at y 48.
                c.Poly(f, 30f, 64f, 28f, 36f, 40f, 48f, 50f, 30f, 60f, 48f, 72f, 36f, 70f, 64f);
                c.Rect(30f, 62f, 40f, 6f, f);
                // Three b jewels: a larger one at (50, 50) and two smaller ones at y 56.
                c.Circle(50f, 50f, 3.4f, b);
                c.Circle(38f, 56f, 2.4f, b);
                c.Circle(62f, 56f, 2.4f, b);
            }
            else if (e == "bolt") c.Poly(f, 56f, 26f, 34f, 54f, 48f, 54f, 42f, 76f, 66f, 44f, 52f, 44f);
            else if (e == "star5") { StarPoly(c, 50f, 52f, 24f, 10f, 5, f, -Mathf.PI / 2f); c.Circle(50f, 52f, 4f, b); }
            else if (e == "flame")
            {
                // Nine-point outer flame in f, then a six-point inner tongue in b inside it.
                c.Poly(f, 50f, 26f, 62f, 42f, 66f, 56f, 60f, 68f, 50f, 74f, 40f, 68f,
                    34f, 56f, 40f, 44f, 44f, 50f);
                c.Poly(b, 50f, 46f, 56f, 58f, 54f, 66f, 50f, 70f, 46f, 66f, 44f, 58f);
            }
            else if (e == "snowflake")
            {
                // First pass draws three full arms through the center at angles 0, π/3 and 2π/3;
                // each spans ±22 around (50, 50), so the six arm ends lie 60 degrees apart.
                for (int i = 0; i < 3; i++)
                {
                    float a = i * Mathf.PI / 3f;
                    float dx = Mathf.Cos(a) * 22f, dy = Mathf.Sin(a) * 22f;
                    c.Line(50 - dx, 50 - dy, 50 + dx, 50 + dy, 3f, f);
                }
                // Second pass puts a V of two 6-unit strokes at 15 units out along each of the six
                // arm directions, splayed ±0.8 radians from the arm; for i = 0 the V starts at
                // (65, 50).
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3f;
                    float mx = 50 + Mathf.Cos(a) * 15f, my = 50 + Mathf.Sin(a) * 15f;
                    c.Line(mx, my, mx + Mathf.Cos(a + .8f) * 6f, my + Mathf.Sin(a + .8f) * 6f, 2f, f);
                    c.Line(mx, my, mx + Mathf.Cos(a - .8f) * 6f, my + Mathf.Sin(a - .8f) * 6f, 2f, f);
                }
            }
            else if (e == "nucleus")
            {
                // Two ellipse rings with the same size and width that differ only in the sign of
                // the last argument (+0.5 and -0.5); three overlapping circles then form the core.
                c.EllipseRing(50f, 50f, 22f, 8f, 2.2f, f, 0.5f);
                c.EllipseRing(50f, 50f, 22f, 8f, 2.2f, f, -0.5f);
                c.Circle(46f, 48f, 5f, f); c.Circle(54f, 48f, 5f, f); c.Circle(50f, 55f, 5f, f);
            }
            else if (e == "yinyang")
            {
                // A full disc of radius 22 in f comes first; Fill then applies b over the bounds
                // 28..72 with the per-point function below.
                c.Circle(50f, 50f, 22f, f);
                c.Fill(28f, 28f, 72f, 72f, b, (px, py) =>
                {
                    // d combines the radius-20 circle with the half-plane px >= 50: Max of two
                    // values is negative only where both are, so d is negative only inside the
                    // circle and to the right of x 50.
                    float d = Mathf.Max(Mathf.Sqrt((px - 50) * (px - 50) + (py - 50) * (py - 50)) - 20f, 50 - px);
                    // d1 and d2 are radius-10 circles centered on the vertical line x 50, at y 40
                    // and y 60.
                    float d1 = Mathf.Sqrt((px - 50) * (px - 50) + (py - 40) * (py - 40)) - 10f;
                    float d2 = Mathf.Sqrt((px - 50) * (px - 50) + (py - 60) * (py - 60)) - 10f;
                    // Min joins d with the y-60 circle, and Max with -d1 removes the y-40 circle.
                    // At (50, 40): d = max(-10, 0) = 0, d2 = 10, min = 0, and -d1 = 10, so the
                    // result is 10, positive, and the point is excluded.
                    return Mathf.Max(Mathf.Min(d, d2), -d1);
                });
                // Two small dots of opposite paint at the two small-circle centers, b at (50, 40)
                // and f at (50, 60).
                c.Circle(50f, 40f, 3.4f, b); c.Circle(50f, 60f, 3.4f, f);
            }
            else if (e == "flower")
            {
                // Five petals at 72-degree steps starting from -π/2.
                for (int i = 0; i < 5; i++)
                {
                    // For i = 0, a = -π/2, so the petal center is (50, 38), 12 units from the
                    // middle.
                    float a = i * Mathf.PI * 2f / 5f - Mathf.PI / 2f;
                    c.Circle(50 + Mathf.Cos(a) * 12f, 50 + Mathf.Sin(a) * 12f, 9f, f);
                }
                // A b disc and then a smaller f disc, both drawn after all petals over the middle
                // where the petals overlap.
                c.Circle(50f, 50f, 6f, b); c.Circle(50f, 50f, 3f, f);
            }
            else if (e == "sigma") c.Path(5f, f, 66f, 30f, 34f, 30f, 52f, 50f, 34f, 70f, 66f, 70f);
            else if (e == "omega")
            {
                // Arc around (50, 46) with radius 16 and stroke 5; the start and end angles are in
                // radians, as Mathf.PI is used for Arc angles elsewhere.
                c.Arc(50f, 46f, 16f, 2.261947f, 7.1628313f, 5f, f);
                // Two feet at y 68, spanning x 30–42 and 58–70.
                c.Line(30f, 68f, 42f, 68f, 5f, f); c.Line(58f, 68f, 70f, 68f, 5f, f);
            }
            else if (e == "deltawing")
            {
                // Four-point arrowhead with an inner notch at (50, 60); the b polygon repeats the
                // same layout at a smaller size inside it.
                c.Poly(f, 50f, 26f, 74f, 70f, 50f, 60f, 26f, 70f);
                c.Poly(b, 50f, 40f, 58f, 58f, 50f, 54f, 42f, 58f);
            }
            else if (e == "shieldcross")
            {
                // Six-point shield outline, the same one used by the shieldstar branch.
                c.Poly(f, 50f, 26f, 70f, 33f, 68f, 54f, 50f, 74f, 32f, 54f, 30f, 33f);
                // The two b rectangles, one upright and one crosswise, cross near (50, 47) over
                // the shield.
                c.Rect(47f, 32f, 6f, 36f, b);
                c.Rect(35f, 44f, 30f, 6f, b);
            }
            else if (e == "maltese")
            {
                // Four arms at 90-degree steps, each a four-point polygon built in the arm's own
                // rotated frame.
                for (int i = 0; i < 4; i++)
                {
                    // cos and sin give the arm direction, and (-sin, cos) gives its perpendicular,
                    // used for the corner offsets below.
                    float a = i * Mathf.PI / 2f, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                    // Inner tip sits 4 units out from the center, so the arms do not meet; for i =
                    // 0 it is (54, 50).
                    float x = 50 + cos * 4, y = 50 + sin * 4;
                    // First outer corner: 24 units along the arm and 10 units to one side along
                    // the perpendicular; for i = 0 it is (74, 60).
                    float tx = 50 + cos * 24 - sin * 10, ty = 50 + sin * 24 + cos * 10;
                    // Second outer corner on the other side of the arm; for i = 0 it is (74, 40).
                    float uz = 50 + cos * 24 + sin * 10, vz = 50 + sin * 24 - cos * 10;
                    // Notch point 19 units along the arm axis, 5 short of the corners, which pulls
                    // the outer edge inward; for i = 0 it is (69, 50).
                    float px = 50 + cos * 19, py = 50 + sin * 19;
                    // Point order tip, corner, notch, corner goes around the arm outline without
                    // crossing itself.
                    c.Poly(f, x, y, tx, ty, px, py, uz, vz);
                }
            }
            else if (e == "anchor" || e == "anchorring")
            {
                // Shared by both anchor keys: shank from y 32 to 70 and a small ring above it at y
                // 28.
                c.Line(50f, 32f, 50f, 70f, 4f, f); c.Ring(50f, 28f, 4.4f, 3f, f);
                // Crossbar at y 40 and a lower arc of radius 18 around (50, 52) for the arms.
                c.Line(39f, 40f, 61f, 40f, 4f, f); c.Arc(50f, 52f, 18f, 0.37699112f, 2.7646017f, 4f, f);
                // Two flukes: mirrored triangles near x 66–72 and 28–34.
                c.Poly(f, 66f, 56f, 72f, 54f, 70f, 62f); c.Poly(f, 34f, 56f, 28f, 54f, 30f, 62f);
                // Only anchorring adds this outer ring of radius 26, painted with f.Al(f.A * .8f).
                if (e == "anchorring") c.Ring(50f, 50f, 26f, 2f, f.Al(f.A * .8f));
            }
            else if (e == "comet")
            {
                // Two tail polygons use f.Al with factors .55 and .8 of f.A, and both come before
                // the head.
                c.Poly(f.Al(f.A * .55f), 60f, 36f, 26f, 66f, 30f, 70f, 64f, 46f);
                c.Poly(f.Al(f.A * .8f), 60f, 38f, 32f, 60f, 36f, 64f, 62f, 44f);
                // Head disc at (60, 40), with a small b spot offset up-left inside it.
                c.Circle(60f, 40f, 10f, f); c.Circle(57f, 37f, 3f, b);
            }
            else if (e == "scales")
            {
                // Post, beam at y 36 and base in f.
                c.Line(50f, 28f, 50f, 66f, 3f, f); c.Line(28f, 36f, 72f, 36f, 3f, f); c.Rect(40f, 66f, 20f, 5f, f);
                // Two half discs of radius 9 at x 32 and 68, level with y 48.
                HalfDisc(c, 32f, 48f, 9f, f, false); HalfDisc(c, 68f, 48f, 9f, f, false);
                // Thin cords join the beam ends at y 36 to the pans at y 48; a disc caps the post
                // top.
                c.Line(32f, 36f, 32f, 48f, 1.4f, f); c.Line(68f, 36f, 68f, 48f, 1.4f, f); c.Circle(50f, 28f, 3f, f);
            }
            else if (e == "knight")
            {
                // Fourteen-point piece outline; the base rectangle below overlaps its bottom edge
                // at y 72.
                c.Poly(f, 36f, 72f, 64f, 72f, 62f, 62f, 58f, 58f, 64f, 46f, 60f, 34f, 52f, 28f, 46f, 30f, 34f, 44f, 36f, 50f, 44f, 48f, 46f, 52f, 40f, 62f);
                c.Circle(52f, 38f, 2.4f, b);
                c.Rect(34f, 68f, 32f, 6f, f);
            }
            else if (e == "planet")
            {
                // Disc of radius 12 first, then the same tilted ellipse ring twice.
                c.Circle(50f, 50f, 12f, f);
                // First pass in b with width argument 6, then a second pass in f with 2.8 on the
                // same ellipse; the order matters, since the f ring is the one drawn last.
                c.EllipseRing(50f, 50f, 24f, 7f, 6f, b, -.25f);
                c.EllipseRing(50f, 50f, 24f, 7f, 2.8f, f, -.25f);
            }
            else if (e == "plug")
            {
                // Plug body, two prongs at x 42 and 54, and a cord line down to y 74.
                c.RRect(38f, 40f, 24f, 22f, 5f, f); c.Rect(42f, 28f, 4f, 14f, f); c.Rect(54f, 28f, 4f, 14f, f);
                // b polygon drawn over the body.
                c.Line(50f, 62f, 50f, 74f, 4f, f); c.Poly(b, 52f, 44f, 44f, 53f, 49f, 53f, 47f, 60f, 56f, 50f, 51f, 50f);
            }
            else if (e == "eye" || e == "eyerays")
            {
                // The value is the Max of the distances to two radius-30 circles centered at y 72
                // and y 28, so it is negative only inside both: a lens that spans about x
                // 29.6–70.4 and y 42–58, within the Fill bounds. At (50, 50) both terms are 22 -
                // 30 = -8.
                c.Fill(26f, 36f, 74f, 64f, f, (x, y) => Mathf.Max(Mathf.Sqrt((x - 50) * (x - 50) + (y - 72) * (y - 72)) - 30f,
                    Mathf.Sqrt((x - 50) * (x - 50) + (y - 28) * (y - 28)) - 30f));
                // Iris in b and pupil in f, both centered on the lens.
                c.Circle(50f, 50f, 8f, b); c.Circle(50f, 50f, 4f, f);
                // Only the eyerays key adds this Rays call; the plain eye ends at the pupil.
                if (e == "eyerays") Rays(c, 50f, 50f, 26, 32, 8, 2.4f, f, -Mathf.PI / 2);
            }
            else if (e == "tower")
            {
                // Tapered shaft from y 72 up to y 40, topped by a parapet rectangle.
                c.Poly(f, 42f, 72f, 44f, 40f, 56f, 40f, 58f, 72f); c.Rect(40f, 32f, 20f, 8f, f);
                // Roof triangle peaking at (50, 22), and a b window at (50, 50) with an f dot
                // inside.
                c.Poly(f, 40f, 32f, 50f, 22f, 60f, 32f); c.Circle(50f, 50f, 4f, b); c.Circle(50f, 50f, 2f, f);
                // Two separate short arcs of radius 18 around (50, 36), one on each side of the
                // roof.
                c.Arc(50f, 36f, 18f, 3.4557521f, 4.3982296f, 1.8f, f); c.Arc(50f, 36f, 18f, 5.0265484f, 5.969026f, 1.8f, f);
            }
            else if (e == "portcullis")
            {
                // Rounded frame in f; Fill then applies b inside it.
                c.RRect(30f, 30f, 40f, 42f, 4f, f);
                // The value joins a vertical strip |px-50| <= 14 below y 46 with a radius-14 disc
                // at (50, 46), then clips to py <= 72. At (50, 60): strip max(-14, -14) = -14,
                // disc 0, Min gives -14, and the clip Max with -12 leaves -12, so the point is
                // inside.
                c.Fill(34f, 34f, 66f, 72f, b, (px, py) => Mathf.Max(Mathf.Min(Mathf.Max(Mathf.Abs(px - 50) - 14f, 46 - py),
                    Mathf.Sqrt((px - 50) * (px - 50) + (py - 46) * (py - 46)) - 14f), py - 72f));
                // Four bars at x 40, 46.6, 53.2 and 59.8, from y 36 to 72, drawn after the b
                // opening.
                for (int i = 0; i < 4; i++) c.Line(40f + i * 6.6f, 36f, 40f + i * 6.6f, 72f, 2f, f);
                // One crossbar at y 56 ties the bars together.
                c.Line(36f, 56f, 64f, 56f, 2f, f);
            }
            else if (e == "book")
            {
                // Two page polygons with a spine gap between x 48 and 52.
                c.Poly(f, 28f, 34f, 48f, 30f, 48f, 70f, 28f, 72f); c.Poly(f, 72f, 34f, 52f, 30f, 52f, 70f, 72f, 72f);
                // Three lines per page, stepping by 8 in y; on the left page each line runs from y
                // 40+8i at x 32 to 38+8i at x 44.
                for (int i = 0; i < 3; i++) c.Line(32f, 40 + i * 8, 44f, 38 + i * 8, 1.4f, b);
                // Right-page lines use the opposite slope, from 38+8i at x 56 to 40+8i at x 68, so
                // the two pages mirror each other.
                for (int i = 0; i < 3; i++) c.Line(56f, 38 + i * 8, 68f, 40 + i * 8, 1.4f, b);
            }
            else if (e == "compass")
            {
                // Ring of radius 20 and the needle half from the center out to y 32.
                c.Ring(50f, 50f, 20f, 3f, f); c.Poly(f, 50f, 32f, 55f, 50f, 45f, 50f);
                // Opposite needle half to y 68 in f.Al(f.A * .55f), so the two halves are painted
                // differently; a b pivot dot follows.
                c.Poly(f.Al(f.A * .55f), 50f, 68f, 55f, 50f, 45f, 50f); c.Circle(50f, 50f, 2.4f, b);
                // Four ticks at 0, 90, 180 and 270 degrees, placed just outside the ring.
                for (int i = 0; i < 4; i++)
                {
                    float ang = i * Mathf.PI / 2f;
                    // Each tick runs from radius 20 to 25; for i = 0 it goes from (70, 50) to (75,
                    // 50).
                    c.Line(50 + Mathf.Cos(ang) * 20f, 50 + Mathf.Sin(ang) * 20f, 50 + Mathf.Cos(ang) * 25f, 50 + Mathf.Sin(ang) * 25f, 2.4f, f);
                }
            }
            else if (e == "chevrons")
                for (int i = 0; i < 3; i++)
                {
                    // The for loop is this branch's whole body, with no braces; the else if after
                    // it still belongs to the chain. Chevrons sit at y 32, 44 and 56.
                    float y = 32 + i * 12;
                    // Each chevron is a two-segment path from (30, y+12) to (50, y) to (70, y+12);
                    // the f.A factor falls by .22 per step: 1, .78, .56.
                    c.Path(5f, f.Al(f.A * (1 - i * .22f)), 30f, y + 12f, 50f, y, 70f, y + 12f);
                }
            else if (e == "orb" || e == "ghost")
            {
                // orb and ghost share this branch: orb gets a plain disc, ghost a Fill shape, and
                // the second test picks each one's details.
                if (e == "orb") c.Circle(50f, 46f, 17f, f);
                else
                    c.Fill(32f, 26f, 68f, 72f, f, (px, py) =>
                    {
                        // d1 is the head, a radius-17 disc at (50, 44).
                        float d1 = Mathf.Sqrt((px - 50) * (px - 50) + (py - 44) * (py - 44)) - 17f;
                        // d2 is a body box |px-50| <= 17 from y 44 down to a wavy hem: py <= 68 -
                        // 3.5*sin((px-33)*.55) moves the bottom edge between y 64.5 and 71.5,
                        // within the Fill bound of 72.
                        float d2 = Mathf.Max(Mathf.Abs(px - 50) - 17f,
                            Mathf.Max(44 - py, py - 68f + 3.5f * Mathf.Sin((px - 33f) * .55f)));
                        // Min joins head and body into one silhouette.
                        return Mathf.Min(d1, d2);
                    });
                if (e == "orb")
                {
                    // Orb highlight: a b spot with a small f dot inside it.
                    c.Circle(44f, 40f, 5f, b); c.Circle(43f, 39f, 2f, f);
                    // Stand polygon under the orb, from y 62 to 72.
                    c.Poly(f, 36f, 72f, 40f, 62f, 60f, 62f, 64f, 72f);
                }
                else
                {
                    // Ghost eyes: two upright b ellipses at y 44.
                    c.Ellipse(44f, 44f, 3.4f, 5f, b, 0f); c.Ellipse(56f, 44f, 3.4f, 5f, b, 0f);
                }
            }
            else if (e == "horn")
            {
                c.Fill(26f, 30f, 74f, 70f, f, (px, py) =>
                {
                    // (px-28)/44 is 0 at x 28 and 1 at x 72. Using that t, boreY moves from 56 to
                    // 42 along 14*t*t and half grows from 2.5 to 13.5.
                    float t = Sat((px - 28f) / 44f), boreY = 56f - 14f * t * t, half = 2.5f + 11f * t;
                    // Negative within half of boreY vertically and between x 28 and 72. At x 50, t
                    // = 0.5, so boreY = 52.5 and half = 8.
                    return Mathf.Max(Mathf.Abs(py - boreY) - half, Mathf.Max(28 - px, px - 72));
                });
                // The b ellipse ring at x 71 sits at the wide end, where boreY is near 42; the f
                // disc at (30, 56) caps the narrow end.
                c.EllipseRing(71f, 42f, 4f, 13f, 2f, b, 0f); c.Circle(30f, 56f, 4f, f);
            }
            else if (e == "lantern")
            {
                // Handle as the π-to-2π arc around (50, 32), then a cap rectangle from y 32.
                c.Arc(50f, 32f, 7f, Mathf.PI, 2f * Mathf.PI, 2.4f, f); c.Rect(40f, 32f, 20f, 5f, f);
                // Body in f, a rounded b window inside it, then an f dot at the center.
                c.RRect(41f, 37f, 18f, 26f, 4f, f); c.RRect(45f, 41f, 10f, 18f, 3f, b); c.Circle(50f, 50f, 3.4f, f);
                // Base plate under the body at y 63.
                c.Rect(38f, 63f, 24f, 5f, f);
            }
            else if (e == "tent")
            {
                // Tent triangle, then a b door triangle from (50, 46) down to the base at y 70.
                c.Poly(f, 50f, 26f, 74f, 70f, 26f, 70f); c.Poly(b, 50f, 46f, 58f, 70f, 42f, 70f);
                // Pole above the peak from y 26 to 20, with a small flag triangle at its top.
                c.Line(50f, 26f, 50f, 20f, 2f, f); c.Poly(f, 50f, 20f, 58f, 22f, 50f, 25f);
            }
            else if (e == "lock")
            {
                // Shackle: a half arc of radius 11 from π to 2π, continued by straight legs at x
                // 39 and 61 (50 ± 11) down to y 48, overlapping the body, which starts at y 46.
                c.Arc(50f, 42f, 11f, Mathf.PI, 2f * Mathf.PI, 4.4f, f); c.Line(39f, 42f, 39f, 48f, 4.4f, f); c.Line(61f, 42f, 61f, 48f, 4.4f, f);
                // Keyhole in b: a circle with a slot below it.
                c.RRect(33f, 46f, 34f, 26f, 5f, f); c.Circle(50f, 56f, 4f, b); c.Rect(48.4f, 57f, 3.2f, 8f, b);
            }
            else if (e == "antenna")
            {
                // Mast, base line at y 72 and a tip dot at (50, 34).
                c.Line(50f, 36f, 50f, 72f, 3.4f, f); c.Line(40f, 72f, 60f, 72f, 3.4f, f); c.Circle(50f, 34f, 4f, f);
                // Two pairs of opposing arcs around the tip, at radii 10 and 18 (8*i + 2).
                for (int i = 1; i <= 2; i++) { c.Arc(50f, 34f, 8 * i + 2, -.9424779f, .9424779f, 2.4f, f); c.Arc(50f, 34f, 8 * i + 2, 2.1991148f, 4.08407f, 2.4f, f); }
            }
            else if (e == "lighthouse")
            {
                // Tapered tower, lamp room and roof peaking at (50, 24).
                c.Poly(f, 42f, 72f, 45f, 38f, 55f, 38f, 58f, 72f); c.Rect(43f, 32f, 14f, 6f, f); c.Poly(f, 43f, 32f, 50f, 24f, 57f, 32f);
                // Two b bands across the tower at y 48 and 60.
                c.Rect(45f, 48f, 10f, 4f, b); c.Rect(44f, 60f, 12f, 4f, b);
                // Beam triangles to x 76 and x 24 from either side of the lamp, using f.Al with
                // half of f.A.
                c.Poly(f.Al(f.A * .5f), 57f, 33f, 76f, 26f, 76f, 40f); c.Poly(f.Al(f.A * .5f), 43f, 33f, 24f, 26f, 24f, 40f);
            }
            else if (e == "claw")
            {
                // Three talons side by side, each drawn by its own Fill.
                for (int i = 0; i < 3; i++)
                {
                    // Talon base x is 36, 49 and 62 (36 + 13i); each Fill is bounded to ±8 around
                    // it.
                    float x = 36 + i * 13;
                    // x is declared inside the loop body, so each lambda captures its own copy
                    // rather than a shared loop variable.
                    c.Fill(x - 8f, 26f, x + 8f, 72f, f, (px, py) =>
                    {
                        // (py-28)/42 is 0 at y 28 and 1 at y 70; mid bends from x+4 to x-2 along
                        // (1-t)^2, and half grows from 0.8 to 5.4. First talon at y 49 (t = 0.5):
                        // mid = 36 + 1.5 - 2 = 35.5, half = 3.1.
                        float t = Sat((py - 28f) / 42f), mid = x + 6f * (1f - t) * (1f - t) - 2f, half = .8f + 4.6f * t;
                        // Negative within half of mid horizontally and between y 28 and 70.
                        return Mathf.Max(Mathf.Abs(px - mid) - half, Mathf.Max(28 - py, py - 70));
                    });
                }
            }
            else if (e == "shieldstar")
            {
                // Same six-point shield outline as shieldcross.
                c.Poly(f, 50f, 26f, 70f, 33f, 68f, 54f, 50f, 74f, 32f, 54f, 30f, 33f);
                // A b star centered slightly above the shield's middle, at y 49.
                StarPoly(c, 50f, 49f, 13f, 5.4f, 5, b, -Mathf.PI / 2f);
            }
            else if (e == "bulb")
            {
                // Globe, neck polygon and rounded screw base.
                c.Circle(50f, 44f, 14f, f); c.Poly(f, 42f, 52f, 58f, 52f, 56f, 62f, 44f, 62f); c.RRect(44f, 62f, 12f, 8f, 2f, f);
                // One b line across the base at y 66.
                c.Line(46f, 66f, 54f, 66f, 1.2f, b);
                // Rays around the globe center (50, 44), with count argument 7 and start angle
                // 0.9π.
                Rays(c, 50f, 44f, 18, 24, 7, 2.2f, f, Mathf.PI * 0.9f);
                // Zig-zag b path across the globe.
                c.Path(1.6f, b, 45f, 46f, 48f, 41f, 52f, 47f, 55f, 42f);
            }
            else if (e == "arrow")
            {
                // Shaft from (32, 68) to (62, 38), with the tip triangle beyond it at (70, 30).
                c.Line(32f, 68f, 62f, 38f, 5f, f); c.Poly(f, 70f, 30f, 66f, 48f, 52f, 34f);
                // Two fletching strokes near the tail end.
                c.Line(30f, 60f, 36f, 66f, 2.4f, f); c.Line(26f, 64f, 34f, 72f, 2.4f, f);
            }
            else if (e == "bird")
            {
                // The wing centerline is y = 52 - 14*sin(s*π) with s = min(1, |px-50|/24): 52 at
                // the middle, 38 at 12 units out, 52 again at 24. Half thickness is 3.4*(1 -
                // |px-50|/26) + 0.6, and the second term clips to |px-50| <= 24. At x 62 the half
                // thickness is about 2.43.
                c.Fill(26f, 34f, 74f, 66f, f, (px, py) =>
                    Mathf.Max(Mathf.Abs(py - (52 - 14 * Mathf.Sin(Mathf.Min(1f, Mathf.Abs(px - 50) / 24f) * Mathf.PI)))
                        - 3.4f * (1f - Mathf.Abs(px - 50) / 26f) - 0.6f, Mathf.Abs(px - 50) - 24f));
                // Body disc at the wings' meeting point, and a tail triangle from y 56 to 66.
                c.Circle(50f, 52f, 5f, f); c.Poly(f, 46f, 56f, 54f, 56f, 50f, 66f);
            }
            else if (e == "globe")
            {
                // Outline ring, an upright narrow ellipse ring and a full-width line at y 50.
                c.Ring(50f, 50f, 20f, 3f, f); c.EllipseRing(50f, 50f, 9f, 20f, 2.4f, f, 0f); c.Line(30f, 50f, 70f, 50f, 2.4f, f);
                // Two shorter lines at y 40 and 60, kept inside the ring.
                c.Line(34f, 40f, 66f, 40f, 1.6f, f); c.Line(34f, 60f, 66f, 60f, 1.6f, f);
            }
            else if (e == "peaksun")
            {
                // Sun disc at (50, 32) with Rays of count argument 8 around it.
                c.Circle(50f, 32f, 7f, f); Rays(c, 50f, 32f, 10f, 13f, 8, 1.8f, f, 0f);
                // Peak triangle and a b triangle inside it below the apex.
                c.Poly(f, 26f, 72f, 50f, 44f, 74f, 72f); c.Poly(b, 50f, 52f, 56f, 60f, 44f, 60f);
            }
            else if (e == "valley")
            {
                // V path dipping to (50, 60), with a crescent at (50, 70) below it.
                c.Path(5f, f, 26f, 34f, 50f, 60f, 74f, 34f); Crescent(c, 50f, 70f, 6f, 3f, f);
                // Two short ground lines at y 74 on either side.
                c.Line(28, 74, 40, 74, 2f, f); c.Line(60, 74, 72, 74, 2f, f);
            }
            else if (e == "quasar")
            {
                // Two opposite jet triangles from the center toward the upper right and lower
                // left, using f.Al with .7 of f.A.
                c.Poly(f.Al(f.A * .7f), 50f, 50f, 72f, 26f, 76f, 30f); c.Poly(f.Al(f.A * .7f), 50f, 50f, 28f, 74f, 24f, 70f);
                // Core disc and a tilted ellipse ring drawn after the jets.
                c.Circle(50f, 50f, 9f, f); c.EllipseRing(50f, 50f, 18f, 6f, 2.2f, f, .8f);
            }
            else if (e == "pulsar")
            {
                // Center disc of radius 6.
                c.Circle(50f, 50f, 6f, f);
                // Rings at radii 12, 18 and 24 (6 + 6i), with f.A factors .78, .56 and .34.
                for (int i = 1; i <= 3; i++) c.Ring(50f, 50f, 6 + i * 6, 1.8f, f.Al(f.A * (1 - i * .22f)));
                // Pulse path left of the center, from x 26 to 46.
                c.Path(2.2f, f, 26f, 50f, 34f, 50f, 38f, 42f, 42f, 58f, 46f, 50f);
            }
            else if (e == "nexus")
            {
                // Five nodes as flat x,y pairs: (50,30), (70,44), (62,68), (38,68), (30,44).
                var ps = new float[10] { 50, 30, 70, 44, 62, 68, 38, 68, 30, 44 };
                for (int i = 0; i < 5; i++)
                {
                    // Spoke from each node to the hub, stroke 2.
                    c.Line(ps[i * 2], ps[i * 2 + 1], 50, 50, 2f, f);
                    // (i + 1) % 5 links node 4 back to node 0 and closes the pentagon; these edges
                    // are thinner (1.6) and use f.Al with .6 of f.A.
                    c.Line(ps[i * 2], ps[i * 2 + 1], ps[((i + 1) % 5) * 2], ps[((i + 1) % 5) * 2 + 1], 1.6f, f.Al(f.A * .6f));
                }
                // Node dots come after all lines, and the hub disc follows them.
                for (int i = 0; i < 5; i++) c.Circle(ps[i * 2], ps[i * 2 + 1], 4, f);
                c.Circle(50f, 50f, 6f, f);
            }
            else if (e == "conduit")
            {
                // Thick path with two right-angle bends at x 44.
                c.Path(7f, f, 26f, 40f, 44f, 40f, 44f, 60f, 74f, 60f);
                // Clamps on the first and last segments in f, and a b patch on the lower segment
                // at y 56.
                c.Rect(36f, 34f, 4f, 12f, f); c.Rect(40f, 56f, 12f, 4f, b); c.Rect(60f, 54f, 4f, 12f, f);
                // End caps at both path ends, (26, 40) and (74, 60).
                c.Circle(26f, 40f, 4.6f, f); c.Circle(74f, 60f, 4.6f, f);
            }
            else if (e == "castle")
            {
                // Wall block from y 38 to 72.
                c.Rect(34f, 38f, 32f, 34f, f);
                // Four merlons along the top at x 34, 43, 52 and 61 (34 + 9i).
                for (int i = 0; i < 4; i++) c.Rect(34 + i * 9, 30f, 5f, 8f, f);
                // Door and two windows in b over the wall.
                c.RRect(45f, 56f, 10f, 16f, 4f, b); c.Rect(39f, 44f, 4f, 6f, b); c.Rect(57f, 44f, 4f, 6f, b);
            }
            else if (e == "fulcrum")
            {
                // Tilted beam from (26, 46) to (74, 34) over a pivot triangle.
                c.Line(26f, 46f, 74f, 34f, 3.4f, f); c.Poly(f, 50f, 42f, 62f, 70f, 38f, 70f);
                // Block at the high end and a ball at the low end of the beam.
                c.RRect(64f, 24f, 10f, 10f, 2f, f); c.Circle(30f, 40f, 5f, f);
            }
            else if (e == "mountain")
            {
                // Two-peak outline, then a b patch hanging from the peak at (44, 36).
                c.Poly(f, 24f, 72f, 44f, 36f, 54f, 50f, 62f, 42f, 78f, 72f); c.Poly(b, 44f, 36f, 50f, 47f, 46f, 45f, 41f, 48f);
                // Matching b patch from the second peak at (62, 42).
                c.Poly(b, 62f, 42f, 67f, 51f, 63f, 50f, 59f, 52f);
            }
            else if (e == "play")
            {
                // Ring of radius 21 with a triangle pointing toward x 62.
                c.Ring(50f, 50f, 21f, 3.4f, f); c.Poly(f, 44f, 38f, 62f, 50f, 44f, 62f);
            }
            else if (e == "ripples")
            {
                // Source dot at (36, 50).
                c.Circle(36f, 50f, 5f, f);
                // Arcs at radii 15, 23 and 31 (7 + 8i), with f.A factors .8, .6 and .4.
                for (int i = 1; i <= 3; i++) c.Arc(36f, 50f, 7 + i * 8, -1.0995574f, 1.0995574f, 3f, f.Al(f.A * (1 - i * .2f)));
            }
            else if (e == "trail")
            {
                // Six marks placed along a wavy diagonal.
                for (int i = 0; i < 6; i++)
                {
                    // t runs 0, .2, .4, .6, .8, 1.
                    float t = i / 5f;
                    // x spans 28 to 68; y falls from 66 to 36 plus one sine period of amplitude 8.
                    // At i = 1 (t = .2): x 36, y = 60 + 8*sin(.4π) ≈ 67.6.
                    c.Ellipse(28 + t * 40, 66 - 30 * t + 8 * Mathf.Sin(t * Mathf.PI * 2f), 2.6f, 4f, f, -.6f);
                }
                // Two crossing strokes centered on (68, 32), past the last mark.
                c.Line(64f, 28f, 72f, 36f, 3f, f); c.Line(72f, 28f, 64f, 36f, 3f, f);
            }
            else if (e == "shard") { c.Poly(f, 50f, 24f, 62f, 46f, 56f, 76f, 42f, 70f, 38f, 44f); c.Poly(b, 50f, 24f, 50f, 72f, 42f, 70f, 38f, 44f); c.Poly(f.Al(f.A * .45f), 50f, 24f, 50f, 72f, 42f, 70f, 38f, 44f); }
            else if (e == "ember") { c.Ellipse(50f, 62f, 16f, 8f, f, 0f); c.Poly(f, 42f, 58f, 46f, 40f, 50f, 50f, 54f, 34f, 58f, 58f); for (int i = 0; i < 4; i++) c.Circle(36 + i * 9, 30 + i % 2 * 8, 2f, f); }
            else if (e == "icehex") { Hexagon(c, 50f, 50f, 22f, f, 0f); Hexagon(c, 50f, 50f, 16f, b, 0f); for (int i = 0; i < 3; i++) { float t = i * Mathf.PI / 3 + 0.5235988f; c.Line(50 - Mathf.Cos(t) * 14, 50 - Mathf.Sin(t) * 14, 50 + Mathf.Cos(t) * 14, 50 + Mathf.Sin(t) * 14, 2.4f, f); } }
            else if (e == "wave") { c.Arc(52f, 50f, 14f, 2.8274333f, 6.9115043f, 5f, f); c.Path(5f, f, 24f, 66f, 34f, 62f, 44f, 66f, 54f, 62f, 64f, 66f, 76f, 62f); c.Circle(60f, 42f, 3f, f); }
            else if (e == "cloud")
            {
                // Three overlapping discs and a rounded strip make the cloud body.
                c.Circle(40f, 52f, 10f, f); c.Circle(52f, 44f, 13f, f); c.Circle(63f, 53f, 9f, f); c.RRect(32f, 52f, 38f, 11f, 5f, f);
                // Three slanted drops below it, each from y 68 to 74.
                c.Line(40f, 68f, 37f, 74f, 2.0f, f); c.Line(52f, 68f, 49f, 74f, 2.0f, f); c.Line(64f, 68f, 61f, 74f, 2.0f, f);
            }
            else if (e == "trident")
            {
                // Shaft, plus an arc from 0 to π around (50, 40) that runs through y 54 and joins
                // the outer prongs at x 36 and 64; prong lines go up to y 28.
                c.Line(50f, 34f, 50f, 76f, 3.6f, f); c.Arc(50f, 40f, 14f, 0f, Mathf.PI, 3.6f, f); c.Line(36f, 40f, 36f, 28f, 3.6f, f); c.Line(64f, 40f, 64f, 28f, 3.6f, f);
                // Tip triangles on all three prongs.
                c.Poly(f, 50f, 24f, 54f, 32f, 46f, 32f); c.Poly(f, 36f, 24f, 39f, 30f, 33f, 30f); c.Poly(f, 64f, 24f, 67f, 30f, 61f, 30f);
            }
            else if (e == "blackhole") { c.EllipseRing(50f, 50f, 24f, 8f, 3f, f, -.25f); c.Circle(50f, 50f, 11f, b); c.Ring(50f, 50f, 11f, 2f, f); c.Arc(50f, 50f, 16f, 3.4557521f, 5.0265484f, 1.6f, f.Al(f.A * .6f)); }
            else if (e == "sun") { c.Circle(50f, 50f, 11f, f); Rays(c, 50f, 50f, 15f, 24f, 12, 2.6f, f, 0f); }
            else if (e == "wallstar")
            {
                // Three brick rows at y 52, 60 and 68; odd rows shift right by 7, and a brick is
                // skipped when its right edge x + 12 passes 74. Row 0 starts at x 27, 41 and 55.
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { float x = 30 + j * 14 + i % 2 * 7 - 3; if (x + 12 > 74f) continue; c.RRect(x, 52 + i * 8, 12, 6, 1.2f, f); }
                // Star above the wall, centered at (50, 36).
                StarPoly(c, 50f, 36f, 14, 6, 5, f, -Mathf.PI / 2f);
            }
            else if (e == "coat")
            {
                // Open path over the top, from (42, 32) through y 26 to (58, 32).
                c.Path(2.4f, f, 42f, 32f, 46f, 26f, 54f, 26f, 58f, 32f);
                // Body outline with a V from (44, 32) to (50, 44) to (56, 32).
                c.Poly(f, 30f, 40f, 44f, 32f, 50f, 44f, 56f, 32f, 70f, 40f, 66f, 72f, 34f, 72f);
                // Left b panel from the V down to y 72, ending at x 50.
                c.Poly(b, 44f, 32f, 50f, 44f, 50f, 72f, 47f, 72f, 45f, 46f);
                // Mirror of the left panel on the right side.
                c.Poly(b, 56f, 32f, 50f, 44f, 50f, 72f, 53f, 72f, 55f, 46f);
                // Two f buttons on the center line at y 56 and 64.
                c.Circle(50f, 56f, 1.8f, f);
                c.Circle(50f, 64f, 1.8f, f);
            }
            else if (e == "heart") { c.Circle(42f, 44f, 11f, f); c.Circle(58f, 44f, 11f, f); c.Poly(f, 31.5f, 48f, 50f, 72f, 68.5f, 48f, 50f, 44f); c.Circle(40f, 41f, 3f, b.Al(b.A * .5f)); }
            else if (e == "trophy")
            {
                // Cup: a box |px-50| <= 16 below y 30, met with a radius-24 disc centered at (50,
                // 30). At (50, 54) the box gives -16 and the disc 0, so the result is 0, the cup's
                // bottom point.
                c.Fill(34f, 28f, 66f, 56f, f, (px, py) => Mathf.Max(Mathf.Max(Mathf.Abs(px - 50) - 16f, 30 - py), Mathf.Sqrt((px - 50) * (px - 50) + (py - 30) * (py - 30)) - 24f));
                // Half-arc handles at x 34 and 66, then the stem and a rounded base.
                c.Arc(34, 38, 7, 1.5707964f, 4.712389f, 2.6f, f); c.Arc(66, 38, 7, -1.5707964f, 1.5707964f, 2.6f, f); c.Rect(47, 54, 6, 10, f); c.RRect(38, 64, 24, 7, 2, f);
                // b star on the cup at (50, 38).
                StarPoly(c, 50f, 38f, 7f, 3f, 5, b, -Mathf.PI / 2f);
            }
            else if (e == "cube") { c.Poly(f.Lift(.25f), 50f, 28f, 70f, 39f, 50f, 50f, 30f, 39f); c.Poly(f.Mul(.7f), 30f, 39f, 50f, 50f, 50f, 74f, 30f, 62f); c.Poly(f, 70f, 39f, 50f, 50f, 50f, 74f, 70f, 62f); }
            else if (e == "diamond") { c.Poly(f, 50f, 24f, 70f, 50f, 50f, 76f, 30f, 50f); c.Poly(f.Lift(.3f), 50f, 24f, 58f, 50f, 50f, 76f, 42f, 50f); }
            else if (e == "gear8" || e == "gear6")
            {
                // Tooth count comes from the key: 8 for gear8, 6 for gear6.
                int n = e == "gear8" ? 8 : 6;
                // Each tooth is a thick line from radius 14 to 23 at angle 2π·i/n; the six-tooth
                // gear uses a wider stroke, 9 instead of 7.
                for (int i = 0; i < n; i++) { float a = i * Mathf.PI * 2 / n; c.Line(50 + Mathf.Cos(a) * 14, 50 + Mathf.Sin(a) * 14, 50 + Mathf.Cos(a) * 23, 50 + Mathf.Sin(a) * 23, n == 8 ? 7f : 9f, f); }
                // Hub disc over the tooth roots, then a b hole.
                c.Circle(50, 50, 17, f); c.Circle(50, 50, 7, b);
            }
            else if (e == "atom") { c.EllipseRing(50f, 50f, 22f, 7f, 2.2f, f, 0f); c.EllipseRing(50f, 50f, 22f, 7f, 2.2f, f, 1.0471976f); c.EllipseRing(50f, 50f, 22f, 7f, 2.2f, f, -1.0471976f); c.Circle(50f, 50f, 5f, f); c.Circle(72f, 50f, 2.6f, f); }
            else if (e == "hexchip") { Hexagon(c, 50f, 50f, 20f, f, 0f); Hexagon(c, 50f, 50f, 12f, b, 0f); c.Circle(50f, 50f, 4f, f); for (int i = 0; i < 6; i++) { float a = i * Mathf.PI / 3; c.Line(50 + Mathf.Cos(a) * 19, 50 + Mathf.Sin(a) * 19, 50 + Mathf.Cos(a) * 25, 50 + Mathf.Sin(a) * 25, 2.4f, f); } }
            else if (e == "star8") { StarPoly(c, 50, 50, 25, 9, 8, f, -Mathf.PI / 2); c.Circle(50, 50, 4, b); }
            else if (e == "lotus") { c.Ellipse(50, 46, 7, 16, f, 0); c.Ellipse(40, 52, 6, 14, f, -.6f); c.Ellipse(60, 52, 6, 14, f, .6f); c.Ellipse(32, 60, 5, 11, f, -1.1f); c.Ellipse(68, 60, 5, 11, f, 1.1f); c.Line(30, 68, 70, 68, 2.4f, f); }
            else if (e == "crescent") Crescent(c, 48, 50, 22, 10, f);
            else if (e == "crescentstar") { Crescent(c, 46, 52, 20, 9, f); StarPoly(c, 64, 36, 7, 3, 5, f, -Mathf.PI / 2); }
            else if (e == "boltring") { c.Ring(50, 50, 22, 3, f); c.Poly(f, 54, 30, 38, 52, 48, 52, 44, 70, 62, 46, 52, 46); }
            else if (e == "die5") { c.RRect(30, 30, 40, 40, 8, f); c.Circle(40, 40, 3.6f, b); c.Circle(60, 40, 3.6f, b); c.Circle(50, 50, 3.6f, b); c.Circle(40, 60, 3.6f, b); c.Circle(60, 60, 3.6f, b); c.RRectLine(26, 26, 40, 40, 8, 1.4f, f.Al(f.A * .4f)); }
            else if (e == "dice2") { c.RRect(26, 38, 28, 28, 6, f); c.Circle(33, 45, 2.6f, b); c.Circle(47, 59, 2.6f, b); c.Circle(40, 52, 2.6f, b); c.RRect(48, 28, 26, 26, 6, f.Lift(.15f)); c.Circle(55, 35, 2.4f, b); c.Circle(67, 47, 2.4f, b); }
            else if (e == "dieiso") { c.Poly(f.Lift(.25f), 50f, 26f, 72f, 38f, 50f, 50f, 28f, 38f); c.Poly(f.Mul(.75f), 28f, 38f, 50f, 50f, 50f, 74f, 28f, 62f); c.Poly(f, 72f, 38f, 50f, 50f, 50f, 74f, 72f, 62f); c.Ellipse(50f, 38f, 3.4f, 2f, b, 0f); c.Circle(35f, 50f, 2.2f, b); c.Circle(43f, 62f, 2.2f, b); c.Circle(57f, 52f, 2.2f, b); c.Circle(61f, 58f, 2.2f, b); c.Circle(65f, 64f, 2.2f, b); }
            else if (e == "swords") { c.Line(32, 30, 66, 66, 3.4f, f); c.Line(68, 30, 34, 66, 3.4f, f); c.Line(58, 62, 66, 54, 3.0f, f); c.Line(42, 62, 34, 54, 3.0f, f); c.Circle(68, 68, 3, f); c.Circle(32, 68, 3, f); }
            else if (e == "notes") { c.Ellipse(38f, 64f, 6f, 4.4f, f, -.4f); c.Ellipse(62f, 58f, 6f, 4.4f, f, -.4f); c.Line(43.4f, 63f, 43.4f, 32f, 2.6f, f); c.Line(67.4f, 57f, 67.4f, 26f, 2.6f, f); c.Poly(f, 42f, 30f, 69f, 24f, 69f, 31f, 42f, 37f); }
            else if (e == "clover") { for (int i = 0; i < 4; i++) { float a = i * Mathf.PI / 2 + .7853982f; c.Circle(50 + Mathf.Cos(a) * 9, 46 + Mathf.Sin(a) * 9, 8.4f, f); } c.Path(2.6f, f, 50, 50, 52, 62, 58, 72); }
            else if (e == "king") { c.Poly(f, 38f, 70f, 62f, 70f, 58f, 56f, 60f, 44f, 40f, 44f, 42f, 56f); c.Rect(36f, 68f, 28f, 5f, f); c.Circle(50f, 40f, 7f, f); c.Line(50, 22, 50, 32, 3, f); c.Line(45, 27, 55, 27, 3, f); }
            else if (e == "rosette") { for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4; c.Circle(50 + Mathf.Cos(a) * 15, 50 + Mathf.Sin(a) * 15, 6.4f, f); } c.Circle(50, 50, 10, f); c.Circle(50, 50, 5, b); }
            else if (e == "tapespool") { c.Circle(50f, 50f, 22f, f); for (int i = 0; i < 3; i++) { float a = i * Mathf.PI * 2 / 3 - 1.5707964f; c.Circle(50 + Mathf.Cos(a) * 11, 50 + Mathf.Sin(a) * 11, 5f, b); } c.Circle(50f, 50f, 3f, b); c.Line(68f, 64f, 76f, 74f, 3.0f, f); }
            else if (e == "benzene")
            {
                // Six vertices stored as flat x,y pairs.
                var p = new float[12];
                // Vertices lie on radius 21 starting at -π/2; i = 0 gives (50, 29).
                for (int i = 0; i < 6; i++) { float a = i * Mathf.PI / 3 - 1.5707964f; p[i * 2] = 50 + Mathf.Cos(a) * 21; p[i * 2 + 1] = 50 + Mathf.Sin(a) * 21; }
                // Each edge joins a vertex to the next one, and (i + 1) % 6 wraps the last back to
                // the first.
                for (int i = 0; i < 6; i++) c.Line(p[i * 2], p[i * 2 + 1], p[((i + 1) % 6) * 2], p[((i + 1) % 6) * 2 + 1], 3.4f, f);
                // Inner ring of radius 11 inside the hexagon.
                c.Ring(50f, 50f, 11f, 2.6f, f);
            }
            else if (e == "sol") { c.Ring(50f, 50f, 20f, 4f, f); c.Circle(50f, 50f, 6f, f); }
            else if (e == "key") { c.Ring(38f, 40f, 9f, 4.6f, f); c.Line(45f, 47f, 68f, 70f, 4.4f, f); c.Line(60f, 62f, 66f, 56f, 3.4f, f); c.Line(66f, 68f, 72f, 62f, 3.4f, f); }
            else if (e == "moth") { c.Ellipse(38, 44, 12, 9, f, -.5f); c.Ellipse(62, 44, 12, 9, f, .5f); c.Ellipse(41, 60, 8, 6, f, .4f); c.Ellipse(59, 60, 8, 6, f, -.4f); c.Ellipse(50, 52, 3.4f, 13, f, 0); c.Path(1.4f, f, 48, 40, 44, 30); c.Path(1.4f, f, 52, 40, 56, 30); c.Circle(38, 44, 3, b); c.Circle(62, 44, 3, b); }
            else if (e == "coreshard") { c.Poly(f, 50, 24, 68, 50, 50, 76, 32, 50); c.Poly(b, 50, 34, 60, 50, 50, 66, 40, 50); c.Circle(50, 50, 4, f); }
            else if (e == "crowncrack") { c.Poly(f, 30, 64, 28, 36, 40, 48, 50, 30, 60, 48, 72, 36, 70, 64); c.Rect(30, 62, 40, 6, f); c.Path(1.8f, b, 52, 34, 48, 44, 54, 52, 48, 62); }
            else if (e == "geode") { c.Circle(50, 50, 22, f); c.Circle(50, 50, 15, b); for (int i = 0; i < 9; i++) { float a = i * Mathf.PI * 2 / 9; float x = 50 + Mathf.Cos(a) * 15, y = 50 + Mathf.Sin(a) * 15, x2 = 50 + Mathf.Cos(a) * 6, y2 = 50 + Mathf.Sin(a) * 6, px = -Mathf.Sin(a) * 3, py = Mathf.Cos(a) * 3; c.Poly(f, x - px, y - py, x2, y2, x + px, y + py); } }
            else if (e == "urn") { c.Ellipse(50, 56, 15, 14, f, 0); c.Rect(45, 32, 10, 14, f); c.Rect(41, 28, 18, 5, f); c.Arc(36, 44, 7, 1.5707964f, 4.712389f, 2.4f, f); c.Arc(64, 44, 7, -1.5707964f, 1.5707964f, 2.4f, f); c.Rect(42, 68, 16, 5, f); c.Line(38, 56, 62, 56, 1.6f, b); }
            else if (e == "fuse") { c.RRectLine(36, 38, 28, 24, 6, 2.4f, f); c.Rect(28, 38, 9, 24, f); c.Rect(63, 38, 9, 24, f); c.Path(1.8f, f, 37, 50, 42, 44, 47, 56, 52, 44, 57, 56, 63, 50); }
            else if (e == "coresample") { c.RRect(38, 26, 24, 48, 4, f); for (int i = 0; i < 4; i++) c.Rect(38, 34 + i * 10, 24, 3, b); c.Ellipse(50, 27, 12, 3, f.Lift(.3f), 0); }
            else if (e == "prismtri") { c.Poly(f, 50, 26, 72, 68, 28, 68); c.Poly(b, 50, 38, 62, 62, 38, 62); c.Line(22, 52, 42, 50, 1.8f, f); c.Line(58, 52, 78, 46, 1.6f, f); c.Line(58, 54, 78, 54, 1.6f, f); c.Line(58, 56, 78, 62, 1.6f, f); }
            else if (e == "beads") { c.Arc(50, 30, 26, .62831855f, 2.5132742f, 1.4f, f); for (int i = 0; i < 5; i++) { float a = Mathf.PI * (.22f + i * .14f); c.Circle(50 + Mathf.Cos(a) * 26, 30 + Mathf.Sin(a) * 26, 5.4f, f); } }
            else if (e == "signet") { c.Ring(50, 58, 14, 5, f); c.Ellipse(50, 38, 13, 10, f, 0); c.Ellipse(50, 38, 8, 6, b, 0); StarPoly(c, 50, 38, 5, 2.2f, 5, f, -Mathf.PI / 2); }
            else if (e == "vial") { c.Rect(45, 26, 10, 18, f); c.Rect(43, 24, 14, 4, f); c.Circle(50, 56, 15, f); c.Fill(35, 44, 65, 71, b, (x, y) => Mathf.Max(Mathf.Sqrt((x - 50) * (x - 50) + (y - 56) * (y - 56)) - 11, 54 - y)); c.Fill(35, 44, 65, 71, f.Al(f.A * .6f), (x, y) => Mathf.Max(Mathf.Sqrt((x - 50) * (x - 50) + (y - 56) * (y - 56)) - 11, 58 - y)); }
            else if (e == "lens") { c.Fill(36, 24, 64, 76, f, (x, y) => Mathf.Max(Mathf.Sqrt((x - 76) * (x - 76) + (y - 50) * (y - 50)) - 30, Mathf.Sqrt((x - 24) * (x - 24) + (y - 50) * (y - 50)) - 30)); c.Line(47, 36, 47, 46, 2, b); }
            else if (e == "threadspool")
            {
                // Top and bottom flanges with the core between them.
                c.Rect(32, 28, 36, 6, f); c.Rect(32, 66, 36, 6, f); c.Rect(38, 34, 24, 32, f);
                // Five b thread lines across the core, stepping 6 in y and rising 2 from the left
                // end to the right.
                for (int i = 0; i < 5; i++) c.Line(38, 38 + i * 6, 62, 36 + i * 6, 1.2f, b);
                // Loose thread path off the right side down to (74, 70).
                c.Path(1.8f, f, 62, 50, 70, 56, 74, 70);
            }
            else if (e == "keystone") { c.Poly(f, 38, 26, 62, 26, 56, 52, 44, 52); c.Arc(50, 72, 20, Mathf.PI, 6.2831855f, 5, f); c.Line(30, 72, 30, 76, 5, f); c.Line(70, 72, 70, 76, 5, f); }
            else if (e == "resistor") { c.Line(22, 50, 78, 50, 2.6f, f); c.RRect(34, 40, 32, 20, 8, f); c.Rect(40, 40, 3.4f, 20, b); c.Rect(48, 40, 3.4f, 20, b); c.Rect(56, 40, 3.4f, 20, b); }
            else if (e == "diode") { c.Line(22, 50, 78, 50, 2.6f, f); c.Poly(f, 38, 36, 60, 50, 38, 64); c.Rect(60, 36, 4, 28, f); }
            else if (e == "pill") { c.Line(36, 64, 64, 36, 16, f); c.Line(46, 42, 58, 54, 2, b); c.Line(38, 62, 52, 48, 16, f.Mul(.75f)); }
            else if (e == "ingot") { c.Poly(f.Lift(.25f), 36, 38, 64, 38, 72, 50, 28, 50); c.Poly(f, 28, 50, 72, 50, 74, 64, 26, 64); c.Line(32, 44, 46, 44, 1.6f, WHITE.Al(f.A * .6f)); }
            else if (e == "runestone") { c.Poly(f, 38, 26, 62, 30, 68, 56, 60, 74, 38, 72, 32, 48); c.Path(2.6f, b, 48, 36, 48, 64); c.Path(2.6f, b, 48, 40, 58, 48, 48, 54); }
            else if (e == "orbit") { c.Circle(50, 50, 8, f); c.EllipseRing(50, 50, 22, 10, 2, f, -.3f); c.Circle(70, 44, 3.4f, f); }
            else if (e == "battery") { c.RRect(34, 30, 32, 44, 5, f); c.Rect(43, 25, 14, 6, f); c.Poly(b, 53, 36, 42, 54, 49, 54, 46, 68, 58, 48, 51, 48); }
            else if (e == "filament") { c.Ring(50, 44, 15, 3, f); c.Rect(43, 58, 14, 10, f); c.Path(1.8f, f, 45, 58, 45, 46, 48, 40, 51, 46, 54, 40, 55, 46, 55, 58); }
            else if (e == "sprocket") { for (int i = 0; i < 12; i++) { float a = i * Mathf.PI / 6; c.Line(50 + Mathf.Cos(a) * 18, 50 + Mathf.Sin(a) * 18, 50 + Mathf.Cos(a) * 24, 50 + Mathf.Sin(a) * 24, 4, f); } c.Ring(50, 50, 17, 4, f); Rays(c, 50, 50, 4, 16, 5, 2.4f, f, 0); c.Circle(50, 50, 5, f); }
            else if (e == "bobbin") { c.Poly(f, 34, 28, 66, 28, 56, 50, 66, 72, 34, 72, 44, 50); c.Ellipse(50, 50, 9, 14, b, 0); for (int i = 0; i < 4; i++) c.Line(43, 42 + i * 5, 57, 40 + i * 5, 1.4f, f); }
            else if (e == "horseshoe") { c.Arc(50, 46, 16, 2.670354f, 6.7544246f, 7, f); c.Rect(30, 50, 7, 18, f); c.Rect(63, 50, 7, 18, f); for (int i = 0; i < 3; i++) { c.Circle(33.5f, 54 + i * 5, 1.2f, b); c.Circle(66.5f, 54 + i * 5, 1.2f, b); } }
            else if (e == "totem")
            {
                // Three stacked blocks; the middle one uses f.Mul(.8f).
                c.RRect(38, 26, 24, 16, 3, f); c.RRect(38, 43, 24, 15, 3, f.Mul(.8f)); c.RRect(38, 59, 24, 15, 3, f);
                // Top block eyes in b.
                c.Circle(44, 33, 2.4f, b); c.Circle(56, 33, 2.4f, b);
                // Middle block mouth bar in b.
                c.Rect(44, 49, 12, 3, b);
                // Bottom block dots in b.
                c.Circle(45, 65, 2, b); c.Circle(55, 65, 2, b);
                // Side wings on the top block, mirrored at x 38 and 62.
                c.Poly(f, 38, 30, 28, 26, 38, 36); c.Poly(f, 62, 30, 72, 26, 62, 36);
            }
            else if (e == "marble") { c.Circle(50, 50, 21, f); c.Arc(50, 50, 13, .62831855f, 3.7699115f, 3.4f, b); c.Arc(50, 50, 7, 3.7699115f, 6.9115043f, 2.6f, b); c.Circle(43, 42, 3.4f, WHITE.Al(f.A * .45f)); }
            else if (e == "compassrose") { StarPoly(c, 50, 50, 25, 6, 4, f, -Mathf.PI / 2); StarPoly(c, 50, 50, 15, 5, 4, f.Al(f.A * .7f), -.7853982f); c.Circle(50, 50, 3, b); }
            else if (e == "hourglass")
            {
                // Top and bottom plates at y 26 and 70.
                c.Rect(32, 26, 36, 4, f); c.Rect(32, 70, 36, 4, f);
                // Pinched body outline narrowing to x 48–52 at y 50.
                c.Poly(f, 36, 30, 64, 30, 52, 50, 64, 70, 36, 70, 48, 50);
                // b hollows in both bulbs: the top one ends at (50, 46), the bottom one starts at
                // (50, 54).
                c.Poly(b, 40, 32, 60, 32, 50, 46); c.Poly(b, 50, 54, 58, 66, 42, 66);
                // Heap in the bottom bulb, drawn after the b hollow with f.Al and .8 of f.A.
                c.Poly(f.Al(f.A * .8f), 44, 66, 56, 66, 50, 60);
            }
            else if (e == "fork") { c.Line(42, 26, 42, 50, 4, f); c.Line(58, 26, 58, 50, 4, f); c.Arc(50, 50, 8, 0, Mathf.PI, 4, f); c.Line(50, 58, 50, 76, 4, f); }
            else if (e == "magnet") { c.Arc(50, 46, 16, Mathf.PI, 6.2831855f, 8, f); c.Rect(30, 46, 8, 16, f); c.Rect(62, 46, 8, 16, f); c.Rect(30, 62, 8, 6, b); c.Rect(62, 62, 8, 6, b); c.RRectLine(30, 62, 8, 6, 1, 1.6f, f); c.RRectLine(62, 62, 8, 6, 1, 1.6f, f); }
            else if (e == "quill") { c.Ellipse(54, 42, 9, 20, f, .6f); c.Line(36, 72, 56, 44, 2.4f, f); c.Line(42, 58, 62, 34, 1.2f, b); }
            else if (e == "anvil") { c.Poly(f, 26, 40, 70, 40, 74, 34, 74, 48, 60, 50, 58, 58, 66, 66, 34, 66, 42, 58, 40, 50, 30, 48); c.Rect(30, 66, 40, 6, f); }
            else if (e == "kettlebell") { c.Ring(50, 34, 9, 4, f); c.Circle(50, 56, 17, f); c.Rect(42, 40, 16, 6, f); c.Circle(44, 50, 3.4f, WHITE.Al(f.A * .35f)); }
            else if (e == "gyro") { c.Ring(50, 50, 20, 2.6f, f); c.EllipseRing(50, 50, 20, 7, 2.6f, f, 0); c.EllipseRing(50, 50, 7, 20, 2.6f, f, 0); c.Circle(50, 50, 5, f); c.Line(50, 24, 50, 76, 1.6f, f); }
            else if (e == "pendulum") { c.Line(30, 28, 70, 28, 3, f); c.Line(50, 28, 60, 62, 2.4f, f); c.Circle(61, 64, 8, f); c.Arc(50, 28, 38, 1.0995574f, 2.042035f, 1.4f, f.Al(f.A * .5f)); }
            else if (e == "sundial") { HalfDisc(c, 50, 64, 24, f, true); c.Poly(b, 50, 64, 50, 42, 62, 64); c.Poly(f.Lift(.3f), 50, 62, 50, 44, 60, 62); Rays(c, 50, 64, 18, 23, 5, 1.4f, b, 3.4557521f); c.Rect(24, 64, 52, 5, f); }
            else if (e == "astrolabe") { c.Ring(50, 52, 20, 3, f); c.Ring(50, 52, 12, 1.8f, f); c.Ring(50, 28, 4, 2, f); StarPoly(c, 50, 52, 16, 3, 4, f, .4f); c.Circle(50, 52, 2.4f, b); }
            else if (e == "sextant") { c.Arc(50, 30, 38, 1.1309735f, 2.0106194f, 4, f); c.Line(50, 30, 36, 66, 2.6f, f); c.Line(50, 30, 64, 66, 2.6f, f); c.Line(50, 30, 56, 66, 2.0f, f); c.RRect(42, 28, 16, 6, 2, f); c.Circle(50, 31, 3, b); }
            else if (e == "gauge") { c.Arc(50, 58, 22, Mathf.PI, 6.2831855f, 4, f); Rays(c, 50, 58, 14, 19, 7, 2, f, Mathf.PI); c.Line(50, 58, 62, 42, 3, f); c.Circle(50, 58, 4, f); c.Rect(30, 62, 40, 6, f); }
            else if (e == "metronome") { c.Poly(f, 40, 26, 60, 26, 70, 72, 30, 72); c.Poly(b, 45, 34, 55, 34, 61, 62, 39, 62); c.Line(50, 64, 60, 30, 2.6f, f); c.Rect(55, 40, 7, 5, f); }
            else StarPoly(c, 50, 50, 22, 9, 6, f, -Mathf.PI / 2);
        }
    }
}
