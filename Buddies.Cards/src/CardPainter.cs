/*
 * Holds the card-space geometry, palettes and low-level painters behind a 380 by 684 creature
 * card. The frame art comes from one cached texture per tier and is sliced by UV rectangles,
 * either onto a Canvas2D (OpenFrame) or through IMGUI (DrawRailsGui). ButtonRect lays out the
 * button row for both the open and the closed card. The card-back strip helpers measure their
 * labels for CardBackGeo.Fit and paint rail keys, chevrons and diagonal slabs clipped by two
 * Sutherland-Hodgman passes. Several painters take a mask flag and paint flat colours, whose
 * channels Mk reads as metal, foil and height. Static point buffers are reused on every call, so
 * two calls running at once would overwrite each other's points.
 */
using System;
using Buddies.Body;
using Buddies.Data;
using UnityEngine;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Cards
{
    /// <summary>Paints one creature card: the frame shell, the header, the
    /// window, the footer and the button deck under it.</summary>
    public static partial class CardPainter
    {
        /// <summary>
        /// Card-space size; OpenFrame stretches the side rails all the way down to H.
        /// </summary>
        public const float W = 380f;
        public const float H = 684f;

        // Inner opening (SVG user units).
        const float SL = 99f, ST = 195f, SR = 100f, SB = 165f;
        // Border widths.
        const float BL = 31f, BT = 71f, BR = 31f, BB = 60f;

        /// <summary>
        /// Button indices also index BTN_ICON and BTN_LABEL, so the order of those arrays must
        /// follow these constants; NBTN is the button count.
        /// </summary>
        public const int BTN_ARCHIVE = 0, BTN_WAKE = 1, BTN_INSPECT = 2, BTN_BATTLE = 3;
        public const int BTN_EXPAND = 4, BTN_MANAGE = 5, NBTN = 6;
        /// <summary>
        /// BTN_Y is the top edge of the button row and BTN_D the side of each square button rect.
        /// </summary>
        const float BTN_Y = 538f, BTN_D = 38f;

        public static readonly Rect Body = new Rect(24f, 61f, 332f, 573f);
        public static readonly Rect Window = new Rect(59f, 104f, 262f, 194f);
        public static readonly Rect InspectWindow = new Rect(30.5f, 67.5f, 319f, 559.5f);

        static readonly string[] BTN_ICON =
            { "grid", "play", "rotate", "swords", "chevDown", "gear" };
        static readonly string[] BTN_LABEL =
            { "ARCHIVE", "WAKE", "INSPECT", "BATTLE", "EXPAND", "MANAGE" };

        /// <summary>
        /// Lazy cache with one slot per frame tier 0 to 7, filled by Frame.
        /// </summary>
        static Texture2D[] _frames = new Texture2D[8];

        static readonly Color INK = CardFacts.Hex("#e4eefc");
        static readonly Color DIM = CardFacts.Hex("#9fbbe6");
        static readonly Color SOFT = CardFacts.Hex("#cdd8ee");
        static readonly Color TEAL = CardFacts.Hex("#39d8e0");
        static readonly Color LOVE = CardFacts.Hex("#ff7ad6");
        static readonly Color GOLD = CardFacts.Hex("#ffce4a");
        static readonly Color RED = CardFacts.Hex("#ff5d6c");
        static readonly Color GREEN = CardFacts.Hex("#46e08a");
        /// <summary>
        /// Translucent navy fill used by Plate.
        /// </summary>
        static readonly Color PLATE = new Color(0.023529412f, 0.047058824f, 0.101960786f, 0.62f);
        static readonly Color PWR = Readout.Glass.Pwr;
        static readonly Color KEY = Readout.Glass.Key;

        // ---- Card-back strip geometry ------------------------------------
        static Color Mk(float metal, float foil, float height)
        {
            // Mask colours carry metal in red, foil in green and height in blue, always opaque.
            return new Color(metal, foil, height, 1f);
        }

        static readonly Color BK_LIP = new Color(0.06666667f, 0.08627451f, 0.12156863f, 1f);
        static readonly Color BK_NAVY = new Color(0.047058824f, 0.101960786f, 0.1882353f, 0.96f);
        static readonly Color BK_KEYINK = new Color(0.85882354f, 0.91764706f, 1f, 1f);
        static readonly Color BK_TAGINK = new Color(0.039215688f, 0.08627451f, 0.14901961f, 1f);
        static readonly Color BK_VALE = Mk(0.345f, 0.784f, 0.941f);
        static readonly Color BK_VALE_RIM = Mk(0.651f, 0.902f, 1f);
        static readonly Color BK_GOLD = new Color(1f, 0.80784315f, 0.2901961f, 1f);
        static readonly Color BK_GOLD_RIM = new Color(1f, 0.8784314f, 0.5411765f, 1f);
        static readonly string[] BK_WHERE =
            { "IN THE ARCHIVE", "IN THE VALE", "ON THE MARKET", "IN A CAPSULE", "AT HOME" };

        /// <summary>
        /// Built once, so FitStrip measures these labels without building strings on each call.
        /// </summary>
        static readonly string[] BK_COUNT = BkCounts();

        static string[] BkCounts()
        {
            // Ten entries, matching the ten-panel loop in FitStrip.
            string[] c = new string[10];
            for (int i = 0; i < c.Length; i++)
            {
                // i = 0 gives "1 / 10" and i = 9 gives "10 / 10".
                c[i] = (i + 1) + " / " + 10;
            }
            return c;
        }


        // Shared slab-clip buffers (Sutherland-Hodgman).
        static readonly Vector2[] _slabA = new Vector2[8];
        static readonly Vector2[] _slabB = new Vector2[8];

        /// <summary>
        /// Finds the widest of the ten panel names (bold, 13.5 times k) and the widest count label
        /// (bold, 10.5 times k), then hands both to CardBackGeo.Fit together with the UI-scaled
        /// strip width, gap and dots width; the log is written only when Fit succeeds.
        /// </summary>
        static void FitStrip(Canvas2D c, float k)
        {
            float nameW = 0f, countW = 0f;
            int wide = 0;
            for (int i = 0; i < 10; i++)
            {
                float nmWi = c.MeasureText(Txt.Say(CardBackGeo.PanelNames[i]), 13.5f * k, FontStyle.Bold);
                // A strict comparison keeps the first of any tied names; wide feeds only the log
                // line.
                if (nmWi > nameW)
                {
                    nameW = nmWi;
                    wide = i;
                }
                countW = Mathf.Max(countW, c.MeasureText(BK_COUNT[i], 10.5f * k, FontStyle.Bold));
            }
            if (!CardBackGeo.Fit(nameW, countW, UiLayout.K(UiSchema.CardBackStripW),
                UiLayout.K(UiSchema.CardBackStripGap), UiLayout.K(UiSchema.CardBackDotsW)))
            {
                return;
            }
            Debug.Log("[CARD] back strip fitted: title " + BkNum(CardBackGeo.TitleW) + " u (" + Txt.Say(CardBackGeo.PanelNames[wide])
                + " " + BkNum(nameW) + " + n / " + 10 + " " + BkNum(countW) + " + padding " + BkNum(33f)
                + "; knob " + BkNum(UiLayout.K(UiSchema.CardBackStripW)) + "), keys " + BkNum(CardBackGeo.Gap)
                + " u beside it, dots " + BkNum(CardBackGeo.DotsW) + " u (" + BkNum(CardBackGeo.DotsW / 10f) + " a dot) -- text x"
                + k.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// One optional decimal in invariant culture, so the log always uses a dot: 12f prints
        /// "12", 7.84f prints "7.8".
        /// </summary>
        static string BkNum(float v) { return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); }


        /// <summary>One shift key riding a rail: navy lip, tinted rim, navy
        /// disc and a chevron, bright when <paramref name="on"/> and dimmed
        /// otherwise. <paramref name="dir"/> flips the chevron. In the mask
        /// pass only the key's disc is painted.</summary>
        static void RailKey(Canvas2D c, bool mask, CardBackGeo.Box b, Color rc, int dir, bool on)
        {
            // The radius comes from the box width alone; the height only places the centre.
            float cx = b.X + b.W * 0.5f;
            float cy = b.Y + b.H * 0.5f;
            float r = b.W * 0.5f;
            if (mask)
            {
                // The mask pass paints just the disc and returns before the lip, rim and chevron.
                c.FillCircle(cx, cy, r, Mk(0.65f, 0.15f, 0.85f));
                return;
            }
            // Painted back to front: a lip ring 1.6 wider, then the rim tint (rail colour 35%
            // toward white, alpha 0.9 when on, 0.35 when off), then a navy disc 2.4 smaller, which
            // leaves a 2.4-wide tinted ring showing.
            c.FillCircle(cx, cy, r + 1.6f, BK_LIP);
            c.FillCircle(cx, cy, r, Aa(Color.Lerp(rc, Color.white, 0.35f), on ? 0.9f : 0.35f));
            c.FillCircle(cx, cy, r - 2.4f, BK_NAVY);
            Color ink = on ? BK_KEYINK : Aa(DIM, 0.4f);
            // dir = 1 puts the chevron tip at cx + 3.3, pointing right; dir = -1 mirrors it to
            // point left.
            float s = 3.3f * dir;
            c.Line(cx - s, cy - 7f, cx + s, cy, ink, 2.6f, true);
            c.Line(cx + s, cy, cx - s, cy + 7f, ink, 2.6f, true);
        }


        /// <summary>A bare dimmed chevron: no glass disc, no lip.</summary>
        static void RailChevron(Canvas2D c, bool mask, float x, float y, int dir)
        {
            // Unlike RailKey, dir flips this chevron vertically: with dir = 1 the arms start at y
            // - 2.5 and meet at y + 2.5, a V opening upward.
            Color ch = mask ? Mk(0.8f, 0f, 0.9f) : Aa(DIM, 0.75f);
            c.Line(x - 4.5f, y - 2.5f * dir, x, y + 2.5f * dir, ch, 1.8f, true);
            c.Line(x, y + 2.5f * dir, x + 4.5f, y - 2.5f * dir, ch, 1.8f, true);
        }


        /// <summary>
        /// Fills the part of the rectangle where ax*u + ay*v lies between lo and hi. Here u runs 0
        /// to 1 from the left edge and v runs 0 to 1 from the bottom edge. Example: ax = 1, ay = 0,
        /// lo = 0.25, hi = 0.5 fills x0 + 0.25w to x0 + 0.5w across the full height.
        /// </summary>
        static void FillSlab(Canvas2D c, float x0, float y0, float w, float h,
            float ax, float ay, float lo, float hi, Color col)
        {
            // Written as !(w > 0) so NaN is rejected too; this also keeps ClipSlab from dividing
            // by zero.
            if (!(w > 0) || !(h > 0))
            {
                return;
            }
            Vector2[] a = _slabA;
            a[0] = new Vector2(x0, y0);
            a[1] = new Vector2(x0 + w, y0);
            a[2] = new Vector2(x0 + w, y0 + h);
            a[3] = new Vector2(x0, y0 + h);
            // The first pass keeps d >= lo and writes into _slabB; the second keeps d <= hi and
            // writes back into a, which is the buffer FillPoly reads.
            int n = ClipSlab(a, 4, _slabB, x0, y0, w, h, ax, ay, lo, 1f);
            n = ClipSlab(_slabB, n, a, x0, y0, w, h, ax, ay, hi, -1f);
            // Fewer than three points means the band misses the rectangle entirely.
            if (n >= 3)
            {
                c.FillPoly(a, n, col);
            }
        }


        /// <summary>
        /// One clipping pass against the line d = lim, with sign choosing the kept side. For each
        /// edge p to q it keeps p when p is inside and adds the crossing point when p and q fall on
        /// opposite sides. Each pass can add at most one vertex, so a rectangle grows to at most 6
        /// points, inside the 8-slot buffers.
        /// </summary>
        static int ClipSlab(Vector2[] src, int n, Vector2[] dst, float x0, float y0,
            float w, float h, float ax, float ay, float lim, float sign)
        {
            int m = 0;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = src[i];
                Vector2 q = src[(i + 1) % n];
                // d normalises the point to the rectangle (u from the left, v flipped so it grows
                // upward) and subtracts the limit.
                float dp = sign * (ax * (p.x - x0) / w + ay * (1f - (p.y - y0) / h) - lim);
                float dq = sign * (ax * (q.x - x0) / w + ay * (1f - (q.y - y0) / h) - lim);
                if (dp >= 0f && m < dst.Length)
                {
                    dst[m++] = p;
                }
                if ((dp >= 0f) != (dq >= 0f) && m < dst.Length)
                {
                    // Linear crossing parameter: dp = 0.2 and dq = -0.6 give t = 0.25 along p to
                    // q.
                    float t = dp / (dp - dq);
                    dst[m++] = p + (q - p) * t;
                }
            }
            return m;
        }
        /// <summary>
        /// Tint pairs for the three home-badge variants; PaintHomeBand chooses between them by its
        /// away code.
        /// </summary>
        public static readonly Color HomeInk = new Color(0.30f, 0.92f, 0.72f, 1f);
        public static readonly Color HomeRim = new Color(0.62f, 1f, 0.86f, 1f);
        static readonly Color HomeOnlyInk = new Color(1f, 0.62f, 0.22f, 1f);
        static readonly Color HomeOnlyRim = new Color(1f, 0.80f, 0.52f, 1f);
        static readonly Color HomePhoneInk = new Color(0.52f, 0.74f, 1f, 1f);
        static readonly Color HomePhoneRim = new Color(0.78f, 0.9f, 1f, 1f);
        /// <summary>
        /// Reused on every badge paint instead of allocating new arrays.
        /// </summary>
        static readonly Vector2[] _homePoly = new Vector2[4];
        static readonly Vector2[] _homeShape = new Vector2[5];

        /// <summary>Paints the home badge on the card's top-left corner: a
        /// tinted band with rim lines and a house glyph.
        /// <paramref name="away"/> picks the tint (3 on the phone, 2 home
        /// only, otherwise at home); 2 also underlines the house. In the mask
        /// pass the band is painted flat.</summary>
        public static void PaintHomeBand(Canvas2D c, int away, bool mask)
        {
            // Zero or negative codes, which include AwayOfTag's no-badge result, paint nothing.
            if (away <= 0 || c == null)
            {
                return;
            }
            Color ink = away == 3 ? HomePhoneInk : away == 2 ? HomeOnlyInk : HomeInk;
            Color rim = away == 3 ? HomePhoneRim : away == 2 ? HomeOnlyRim : HomeRim;
            // The band is the strip between the diagonals x + y = 40 and x + y = 74, cut off by
            // the card's top and left edges.
            _homePoly[0] = new Vector2(0f, 40f);
            _homePoly[1] = new Vector2(40f, 0f);
            _homePoly[2] = new Vector2(74f, 0f);
            _homePoly[3] = new Vector2(0f, 74f);
            if (mask)
            {
                // The mask is one flat polygon, with no rims or glyph.
                c.FillPoly(_homePoly, 4, new Color(0.35f, 0.40f, 0.65f, 1f));
                return;
            }
            c.FillPoly(_homePoly, 4, new Color(ink.r, ink.g, ink.b, 0.94f));
            c.Line(0f, 40f, 40f, 0f, rim, 1.6f, false);
            c.Line(0f, 74f, 74f, 0f, rim, 1.6f, false);
            // The house glyph is centred at (28.5, 29.5): a roof triangle peaking at cy - 10.5, a
            // 14 by 10 wall, and a door filled with the band ink so it reads as a cut-out.
            Color h = new Color(0.04f, 0.09f, 0.15f, 1f);
            float cx = 28.5f, cy = 29.5f;
            _homeShape[0] = new Vector2(cx - 10f, cy - 1.5f);
            _homeShape[1] = new Vector2(cx, cy - 10.5f);
            _homeShape[2] = new Vector2(cx + 10f, cy - 1.5f);
            c.FillPoly(_homeShape, 3, h);
            c.FillRect(cx - 7f, cy - 1.5f, 14f, 10f, h);
            c.FillRect(cx - 2f, cy + 3f, 4f, 5.5f, ink);
            if (away == 2)
            {
                // Only the home-only variant gets the underline under the house.
                c.FillRect(cx - 9f, cy + 11.5f, 18f, 2.4f, h);
            }
        }


        /// <summary>Maps the card's away tag to the home-badge variant: 1 at
        /// home, 2 home only, 3 on the phone, 0 otherwise (no badge).</summary>
        public static int AwayOfTag(string tag)
        {
            // These are exact, case-sensitive matches; any other string, including null, yields 0.
            if (tag == "AT HOME")
            {
                return 1;
            }
            if (tag == "HOME ONLY")
            {
                return 2;
            }
            if (tag == "ON THE PHONE")
            {
                return 3;
            }
            return 0;
        }

        /// <summary>Card-space rectangle of button <paramref name="i"/>.</summary>
        public static Rect ButtonRect(int i, bool open = false)
        {
            // In the open layout all six buttons share one row, with centres from 58 to 322 in
            // steps of (322 - 58) / 5 = 52.8; i = 5 gives x = 322 - 19 = 303.
            if (open)
            {
                const float span = 322f;      // last button centre
                const float step = (span - 58f) / (NBTN - 1);
                return new Rect(58f + step * i - BTN_D / 2f, BTN_Y, BTN_D, BTN_D);
            }
            // In the closed layout EXPAND leaves the row and becomes a 44-unit button below it,
            // centred at x = 190.
            if (i == BTN_EXPAND)
            {
                return new Rect(168f, 633.5f, 44f, 44f);
            }
            // Indices after EXPAND move down one slot, so MANAGE (5) fills slot 4. Five centres 64
            // apart follow: 62, 126, 190, 254, 318.
            int j = i < BTN_EXPAND ? i : i - 1;
            const float s0 = 62f;             // centres 62 -> 318
            const float st = (318f - s0) / 4f;
            return new Rect(s0 + st * j - BTN_D / 2f, BTN_Y, BTN_D, BTN_D);
        }

        static Texture2D Frame(int tier)
        {
            // Out-of-range tiers fall back to frame 0 or 7. A failed load leaves the slot null, so
            // the load is tried again on the next call.
            tier = Mathf.Clamp(tier, 0, 7);
            if (_frames[tier] == null)
            {
                _frames[tier] = Resources.Load<Texture2D>("frame-f" + tier);
            }
            return _frames[tier];
        }

        // Text scale for strip/label sizes: half the UI text-scale delta.
        static float K { get { return 1f + (UIKit.TextScale - 1f) * 0.5f; } }

        // Scales a colour's alpha.
        static Color Aa(Color c, float a)
        {
            // The alpha is multiplied, not replaced: a colour with alpha 0.8 scaled by 0.5 ends at
            // 0.4.
            return new Color(c.r, c.g, c.b, c.a * a);
        }

        /// <summary>
        /// Opening rich-text colour tag; ToHex drops alpha, so the tag is always opaque.
        /// </summary>
        static string Tag(Color c) { return "<color=" + ToHex(c) + ">"; }

        // Seed id split in two halves around the card's centre line, 27u
        // either side.
        static void SeedHalves(Canvas2D c, string id, Color col)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // An odd length puts the extra character in the right half: "ABCDE" paints "AB" ending
            // at x = 163 and "CDE" starting at x = 217.
            int h = id.Length / 2;
            const float cg = 27f, hubY = 666f;
            c.FillText(id.Substring(0, h), 190f - cg, hubY, 5.6f, col, TextAnchor.MiddleRight);
            c.FillText(id.Substring(h), 190f + cg, hubY, 5.6f, col, TextAnchor.MiddleLeft);
        }

        // Paints the frame's header strip (three slices) and the two side
        // rails below it, down to the card's bottom edge.
        static void OpenFrame(Canvas2D c, Texture2D t, Color tint, bool alphaOnly)
        {
            // UVs have their origin at the bottom left, so the header band is the top ST texels,
            // from 1 - ST/FH up to 1.
            float FW = t.width, FH = t.height;
            float cx0 = 0f, cx1 = SL / FW;                // inner x span
            float cy0 = 1f - ST / FH, cy1 = 1f;           // inner y span
            float rx1 = 1f - SR / FW;                     // right opening starts
            float bt = SB / FH;                           // bottom band start
            const float x0 = 0f, x1 = BL, x2 = W - BR, x3 = W;
            const float y1 = BT, y3 = H;

            // Header in three slices, all BT high: a BL-wide left corner, a middle stretched
            // across the card, and a BR-wide right corner.
            c.DrawImage(t, 0f, 0f, x1, y1, tint, true, false,
                new Rect(cx0, cy0, cx1 - cx0, cy1 - cy0), alphaOnly);
            c.DrawImage(t, x1, 0f, x2 - x1, y1, tint, true, false,
                new Rect(cx1, cy0, rx1 - cx1, cy1 - cy0), alphaOnly);
            c.DrawImage(t, x2, 0f, x3 - x2, y1, tint, true, false,
                new Rect(rx1, cy0, 1f - rx1, cy1 - cy0), alphaOnly);
            // The rails take the texture band between the bottom SB texels and the top ST texels.
            // No footer is painted here, so they stretch from BT down to H.
            c.DrawImage(t, x0, y1, x1 - x0, y3 - y1, tint, true, false,
                new Rect(cx0, bt, cx1 - cx0, cy0 - bt), alphaOnly);
            c.DrawImage(t, x2, y1, x3 - x2, y3 - y1, tint, true, false,
                new Rect(rx1, bt, 1f - rx1, cy0 - bt), alphaOnly);
        }

        /// <summary>Paints the frame's two 31px side rails into
        /// <paramref name="r"/> with IMGUI, and with
        /// <paramref name="withBottom"/> the footer band across the bottom
        /// (left corner, middle, right corner).</summary>
        public static void DrawRailsGui(Rect r, int tier, float cardScale, bool withBottom)
        {
            Texture2D t = Frame(tier);
            // IMGUI draws only during Repaint; every other event type returns here.
            if (t == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            float FW = t.width, FH = t.height;
            // Rail and footer sizes scale with the card: at cardScale 0.5 the rails are 15.5 wide
            // and the footer 30 high.
            float hw = 31f * cardScale, fx = 31f * cardScale, foot = BB * cardScale;
            float cx0 = SL / FW, cx1 = 1f - SR / FW;
            // Here cy1 is the top of the bottom band (SB/FH), unlike OpenFrame, where cy1 is the
            // texture's top edge.
            float cy0 = 1f - ST / FH, cy1 = SB / FH;
            // With a footer the rails stop above it; a rect no taller than the footer gets no
            // rails at all.
            float rh = withBottom ? r.height - foot : r.height;
            if (rh > 0f)
            {
                GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, hw, rh), t, new Rect(0f, cy1, cx0, cy0 - cy1));
                GUI.DrawTextureWithTexCoords(new Rect(r.xMax - fx, r.y, fx, rh), t, new Rect(cx1, cy1, 1f - cx1, cy0 - cy1));
            }
            if (withBottom)
            {
                float fy = r.yMax - foot;
                GUI.DrawTextureWithTexCoords(new Rect(r.x, fy, hw, foot), t, new Rect(0f, 0f, cx0, cy1));
                // The footer middle slice stretches over whatever width the two corners leave.
                GUI.DrawTextureWithTexCoords(new Rect(r.x + hw, fy, r.width - hw - fx, foot), t, new Rect(cx0, 0f, cx1 - cx0, cy1));
                GUI.DrawTextureWithTexCoords(new Rect(r.xMax - fx, fy, fx, foot), t, new Rect(cx1, 0f, 1f - cx1, cy1));
            }
        }

        /// <summary>Status plate: panel with a hairline rim and a brighter
        /// inner seam (radius 8, rim alpha 0.38, seam at y+15).</summary>
        static void Plate(Canvas2D c, Rect r, Color rc)
        {
            // Rounded panel, then a hairline rim at 38% of the rim colour's alpha, then a 28% seam
            // inset 8 from each side.
            c.FillRoundRect(r.x, r.y, r.width, r.height, 8f, PLATE);
            c.StrokeRoundRect(r.x, r.y, r.width, r.height, 8f, Aa(rc, 0.38f), 1.1f);
            c.Line(r.x + 8f, r.y + 15f, r.xMax - 8f, r.y + 15f, Aa(rc, 0.28f), 0.8f, false);
        }

        // Corner bracket: stroke 1.6 along the X arm then the Y arm.
        static void Bracket(Canvas2D c, float x, float y, float sx, float sy, Color col)
        {
            // sx and sy are ±1 and choose the direction of each arm, so the same call draws any of
            // the four corner orientations.
            c.Line(x, y, x + 12f * sx, y, col, 1.6f, false);
            c.Line(x, y, x, y + 12f * sy, col, 1.6f, false);
        }

        // Diamond gem: outlined at tier 0, filled above; tier 2 adds a seam,
        // tier 4 a white core, tier 6 a cross.
        static void Gem(Canvas2D c, float x, float y, float r, int tier, Color col)
        {
            // A diamond 0.8 r wide and r tall, allocated anew on each call.
            Vector2[] V = new Vector2[]
            {
                new Vector2(x, y - r), new Vector2(x + r * 0.8f, y),
                new Vector2(x, y + r), new Vector2(x - r * 0.8f, y)
            };
            if (tier == 0)
            {
                c.StrokePoly(V, 4, col, 1.4f, true);
                return;
            }
            c.FillPoly(V, 4, col);
            // Tier extras add up: tier 5 gets the seam and the core but no cross.
            if (tier >= 2)
            {
                c.Line(x - r * 0.8f, y, x + r * 0.8f, y, new Color(1, 1, 1, 0.55f), 0.8f, false);
            }
            if (tier >= 4)
            {
                c.FillCircle(x, y, r * 0.28f, Color.white);
            }
            if (tier >= 6)
            {
                c.Line(x, y - r * 1.5f, x, y + r * 1.5f, Aa(col, 0.7f), 0.9f, false);
                c.Line(x - r * 1.3f, y, x + r * 1.3f, y, Aa(col, 0.7f), 0.9f, false);
            }
        }

        // Total chip width including gaps; each chip's width goes into cw
        // (chip 4 also makes room for the bits dot).
        static float ChipsW(Canvas2D c, string[] chips, float[] cw, float fs, float pad, float gap, float bitsD)
        {
            float w = 0f;
            for (int i = 0; i < chips.Length; i++)
            {
                // Each width is the bold text width plus pad; chip 4 also gets bitsD + 3. cw must
                // hold at least chips.Length entries.
                cw[i] = Measure(c, chips[i], fs, FontStyle.Bold) + pad + (i == 4 ? bitsD + 3f : 0f);
                // The total includes a gap after the last chip as well: widths 30 and 40 with gap
                // 4 sum to 78.
                w += cw[i] + gap;
            }
            return w;
        }

        // Display label for a stat key.
        static string DomLabel(string key)
        {
            switch (key)
            {
                case "hp": return "HP";
                case "atk": return "ATK";
                case "def": return "DEF";
                case "spd": return "SPD";
                case "int": return "INT";
                case "spr": return "SPR";
                // Keys not listed are just uppercased, so "luck" becomes "LUCK".
                default: return key.ToUpperInvariant();
            }
        }

        static float Measure(Canvas2D c, string s, float size, FontStyle st = FontStyle.Normal)
        {
            return c.MeasureText(s, size, st);
        }

        static string ToHex(Color col)
        {
            // Lowercase RGB only: opaque red becomes "#ff0000", and alpha is ignored.
            return "#" + ColorUtility.ToHtmlStringRGB(col).ToLowerInvariant();
        }

        static bool StillSrgb(Texture t)
        {
            RenderTexture rt = t as RenderTexture;
            // True for any texture that is not a RenderTexture; a RenderTexture passes only when
            // its sRGB flag is set.
            return rt == null || rt.sRGB;
        }

        /// <summary>UV rectangle that crops <paramref name="t"/> to cover
        /// <paramref name="dst"/> while keeping its aspect, centred.</summary>
        public static Rect CoverUv(Texture t, Rect dst)
        {
            // The Max guards keep a zero height from dividing by zero.
            float ta = (float)t.width / Mathf.Max(1, t.height);
            float da = dst.width / Mathf.Max(1f, dst.height);
            // A texture wider than the target is cropped left and right: a 200 by 100 texture into
            // a 100 by 100 rect gives w = 0.5 and UV (0.25, 0, 0.5, 1). A taller texture is
            // cropped top and bottom the same way.
            if (ta > da)
            {
                float w = da / ta;
                return new Rect((1f - w) / 2f, 0f, w, 1f);
            }
            float h = ta / da;
            return new Rect(0f, (1f - h) / 2f, 1f, h);
        }

        // ---- draw --------------------------------------------------------

        public struct Look
        {
            /// <summary>
            /// Plain value struct, so each copy carries its own set of flags and references.
            /// </summary>
            public bool Open;
            public bool Inspect;
            public bool InspectWin;
            public bool Waking;
            public int Pressed;
            public Texture Still;
            public bool CanBattle;
            public Texture FrameTex;
            public Rect FrameRect;
            public Texture BorderTex;
            public Rect BorderRect;
            public string Nick;
            public bool Flip;
            public int KeysMask;
            public bool NoKeys;
        }
    }
}
