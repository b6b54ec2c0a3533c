/*
 * Paints badge and coin-token icons from a value string and an optional hex colour. PaintBadge and
 * PaintToken pick an emblem through EmbOf, then stack a shadow, a body, inner shading, the emblem
 * and a highlight ellipse, so each later call sits over the earlier ones. The geometry helpers add
 * stars, hexagons, spokes, half-discs and crescents. Badge and token layers centre on 50, and
 * scaled layers get offsets that keep that centre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    // Procedural market paint: badges and tokens drawn from shapes, with
    // shadow, shading and an embossed emblem.
    public static partial class MarketPaint
    {
        public const int Vale = 0, Good = 1, Chip = 2, Doctrine = 3, Music = 4, Title = 5, Badge = 6, Token = 7, Kinds = 8;
        public const int VALE_W = 288, VALE_H = 156;
        public const int ICON = 128;

        static Dictionary<string, string> Map(params string[] kv)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Reads the arguments as key, value pairs: a trailing odd element is ignored, and a
            // repeated key keeps its last value.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        static string EmbOf(Dictionary<string, string> m, string val)
        {
            string e;
            // A value missing from the map falls back to the FALLBACK_EMB entry picked by Seed of
            // the value, modulo the table length.
            return m.TryGetValue(val, out e) ? e : FALLBACK_EMB[Seed(val) % FALLBACK_EMB.Length];
        }

        // badge icon, emblem centered on the mass
        static void PaintBadge(Cv c, string val, string col)
        {
            var lit = string.IsNullOrEmpty(col) ? Hx("#7fd0ff") : Hx(col);
            // Values starting with gxh always get the star (shape 1); the others take one of
            // shapes 0–4 from the seed of the value with a suffix appended.
            int shape = val.StartsWith("gxh", StringComparison.Ordinal) ? 1 : Seed(val + "|shape") % 5;
            var mass = Lin(lit.Lift(0.7f), lit.Mul(0.42f), 22, 8, 78, 94);
            // Each shade is a darkened copy of lit whose alpha is reset to 1 after the scaling.
            var rays = lit.Mul(0.34f); rays.A = 1;
            var fist = lit.Mul(0.12f); fist.A = 1;
            var emb = lit.Mul(0.22f); emb.A = 1;

            // For the circle shape these four polygons are drawn first, so the body covers their
            // tops; the circle ends at y 86 (46 + 40), leaving their tips down to y 96 visible.
            if (shape == 3)
            {
                c.Poly(lit.Mul(0.6f), 30, 70, 42, 74, 36, 96, 28, 90);
                c.Poly(lit.Mul(0.6f), 70, 70, 58, 74, 64, 96, 72, 90);
                c.Poly(lit.Mul(0.4f), 36, 96, 33, 88, 28, 90);
                c.Poly(lit.Mul(0.4f), 64, 96, 67, 88, 72, 90);
            }

            // The shadow pass uses offset (0, 3), and the inner shading uses scale 0.84 with
            // offset 8, since 50 × 0.84 + 8 = 50.
            c.Xf(1, 0, 3); BadgeShape(c, shape, BLACK.Al(0.35f));
            c.Xf(1, 0, 0); BadgeShape(c, shape, mass);
            c.Xf(0.84f, 8, 8); BadgeShape(c, shape, VLin(rays, fist, 10, 92));
            c.Xf(1, 0, 0);
            c.Glow(50, 50, 34, lit, 0.32f);

            var e = EmbOf(BADGE_EMB, val);
            // The star gets a smaller emblem (0.72) than the other shapes (0.86); oc keeps the
            // centre at 50, e.g. s = 0.86 gives oc = 7, and 0.86 × 50 + 7 = 50.
            float s = shape == 1 ? 0.72f : 0.86f;
            float oc = 50 * (1 - s);
            // A dark copy nudged by (1.2, 1.8) goes down before the coloured emblem and acts as
            // its drop shadow.
            c.Xf(s, oc + 1.2f, oc + 1.8f); Emblem(c, e, BLACK.Al(0.55f), BLACK.Al(0.55f));
            c.Xf(s, oc, oc); Emblem(c, e, lit.Lift(0.3f), emb);
            c.Xf(1, 0, 0);
            // The highlight is drawn last so it overlays the emblem too.
            c.Ellipse(38, 24, 12, 3.4f, WHITE.Al(0.22f), -0.45f);
        }

        static void BadgeShape(Cv c, int shape, Ink ink)
        {
            switch (shape)
            {
                case 0: c.Poly(ink, 50, 6, 86, 17, 84, 56, 50, 94, 16, 56, 14, 17); break;
                case 1: StarPoly(c, 50, 52, 48, 33, 5, ink, -Mathf.PI / 2); break;
                case 2: Hexagon(c, 50, 50, 44, ink, 0); break;
                case 3: c.Circle(50, 46, 40, ink); break;
                // Shape 4 and any value outside 0–3 fall through to the six-sided shield.
                default: c.Poly(ink, 12, 22, 50, 6, 88, 22, 88, 74, 50, 94, 12, 74); break;
            }
        }

        // coin token: milled edge, ring of dots, embossed emblem
        static void PaintToken(Cv c, string val, string col)
        {
            bool tinted = !string.IsNullOrEmpty(col);
            var lit = tinted ? Hx(col) : Hx("#3a2a06");
            // Dark is chosen only for a given colour whose red exceeds its blue by more than 0.05;
            // that switches hi, lo and rim to the cool palette.
            bool dark = tinted && lit.R > lit.B + 0.05f;
            var hi = dark ? Hx("#f4f8fc") : Hx("#ffeab0");
            var lo = dark ? Hx("#6a7a92") : Hx("#8a5e16");
            var rim = dark ? Hx("#c8d2de") : Hx("#e0b050");

            c.Xf(1, 0, 3); c.Circle(50, 50, 45, BLACK.Al(0.35f));
            c.Xf(1, 0, 0); c.Circle(50, 50, 45, Lin(hi, lo, 22, 14, 78, 88));
            // Sixty ticks, one every 6 degrees, run between radii 41.5 and 44.5, just inside the
            // 45-radius body.
            const int teeth = 60;
            for (int i = 0; i < teeth; i++)
            {
                float a = (float)(i * Math.PI * 2 / teeth);
                c.Line(50 + (float)Math.Cos(a) * 41.5f, 50 + (float)Math.Sin(a) * 41.5f, 50 + (float)Math.Cos(a) * 44.5f, 50 + (float)Math.Sin(a) * 44.5f, 0.9f, lo.Al(0.55f));
            }
            c.Circle(50, 50, 39, Lin(lo.Mix(hi, 0.35f), hi, 22, 14, 78, 88));
            c.Circle(50, 50, 36, Rad(rim.Mix(hi, 0.45f), rim.Mix(lo, 0.35f), 40, 38, 52));
            c.Ring(50, 50, 32.5f, 0.8f, lo.Al(0.45f));
            // Sixteen dots at radius 34.2 sit between the 32.5 ring and the 36 disc edge, turned
            // 0.2 radians off the axis.
            const int bumps = 16;
            for (int i = 0; i < bumps; i++)
            {
                float a = (float)(i * Math.PI * 2 / bumps + 0.2);
                c.Circle(50 + (float)Math.Cos(a) * 34.2f, 50 + (float)Math.Sin(a) * 34.2f, 0.7f, lo.Al(0.5f));
            }

            var e = EmbOf(TOKEN_EMB, val);
            // With the 0.84 emblem scale, 50 × 0.16 = 8 keeps the emblem centred.
            float s = 50 * (1 - 0.84f);
            var mass = tinted ? lit.Mul(dark ? 0.95f : 1) : lit;
            var shade = (dark ? Hx("#1a2230") : Hx("#2a1a04")).Al(0.75f);
            var edge = rim.Mix(hi, 0.2f);
            c.Xf(0.84f, s + 1.1f, s + 1.5f); Emblem(c, e, shade, shade);
            // Tinted tokens get three more shade copies offset by 0.7 along each axis, which
            // thickens the dark outline.
            if (tinted)
            {
                c.Xf(0.84f, s - 0.7f, s); Emblem(c, e, shade, shade);
                c.Xf(0.84f, s + 0.7f, s); Emblem(c, e, shade, shade);
                c.Xf(0.84f, s, s - 0.7f); Emblem(c, e, shade, shade);
            }
            // A white copy offset by (-0.5, -0.6) sits under the final emblem, giving the embossed
            // edge.
            c.Xf(0.84f, s - 0.5f, s - 0.6f); Emblem(c, e, WHITE.Al(0.5f), WHITE.Al(0.5f));
            c.Xf(0.84f, s, s); Emblem(c, e, mass, edge);
            c.Xf(1, 0, 0);
            c.Ellipse(36, 30, 13, 4, WHITE.Al(0.3f), -0.6f);
        }

        static void StarPoly(Cv c, float cx, float cy, float ro, float ri, int n, Ink ink, float rot)
        {
            // n points give 2n vertices at steps of PI/n that alternate outer and inner radius,
            // two floats each. With rot = -PI/2 the first outer vertex is (cx, cy - ro), e.g. (50,
            // 4) for the badge star.
            var pts = new float[n * 4];
            for (int i = 0; i < n * 2; i++)
            {
                float a = rot + (float)(i * Math.PI / n);
                float rr = (i % 2 == 0) ? ro : ri;
                pts[i * 2] = cx + (float)Math.Cos(a) * rr;
                pts[i * 2 + 1] = cy + (float)Math.Sin(a) * rr;
            }
            c.Poly(ink, pts);
        }

        static void Hexagon(Cv c, float cx, float cy, float r, Ink ink, float rot)
        {
            var pts = new float[12];
            for (int i = 0; i < 6; i++)
            {
                // The vertices step by 60 degrees from -90, so with rot 0 the first one is (cx, cy
                // - r).
                float a = rot + (float)(i * Math.PI / 3 - Math.PI / 2);
                pts[i * 2] = cx + (float)Math.Cos(a) * r;
                pts[i * 2 + 1] = cy + (float)Math.Sin(a) * r;
            }
            c.Poly(ink, pts);
        }

        // radial spokes
        static void Rays(Cv c, float cx, float cy, float r0, float r1, int n, float t, Ink ink, float rot = 0)
        {
            for (int i = 0; i < n; i++)
            {
                // The spokes are spaced 2PI/n apart from rot, and each runs from r0 to r1, with t
                // passed to Line.
                float a = rot + (float)(i * Math.PI * 2 / n);
                c.Line(cx + (float)Math.Cos(a) * r0, cy + (float)Math.Sin(a) * r0, cx + (float)Math.Cos(a) * r1, cy + (float)Math.Sin(a) * r1, t, ink);
            }
        }

        // half-disc as a distance field, inside where negative
        static void HalfDisc(Cv c, float cx, float cy, float r, Ink ink, bool top)
        {
            // The larger of the disc distance and the half-plane term is negative only inside
            // both; top keeps points with y below cy.
            c.Fill(cx - r, cy - r, cx + r, cy + r, ink, (x, y) =>
                Math.Max((float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r,
                    top ? y - cy : cy - y));
        }

        // crescent as a distance field
        static void Crescent(Cv c, float cx, float cy, float r, float off, Ink ink)
        {
            // A point is inside when it lies in the disc of radius r and outside a disc of radius
            // 0.82r at (cx + off, cy - 0.4off); negating the second distance turns it into a
            // cut-out.
            c.Fill(cx - r, cy - r, cx + r, cy + r, ink, (x, y) =>
                Math.Max((float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r,
                    -((float)Math.Sqrt((x - cx - off) * (x - cx - off) + (y - cy + off * 0.4f) * (y - cy + off * 0.4f)) - r * 0.82f)));
        }
    }
}
