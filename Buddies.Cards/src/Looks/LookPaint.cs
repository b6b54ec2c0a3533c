/*
 * Paints the decorative layers of a card look onto a LookCanvas, working in a card space 380 wide.
 * Border, Frame and FinishCoat each first check the spec's Kind and then switch on its Style
 * string. They build the look from shadows, strokes, clipped or cut gradient fills and SVG border
 * art, using small private helpers for bands, strips, corners, dots and two-pass drop shadows.
 * BorderFx, FrameFx and Finish describe the matching animation settings. For thermal, kinetic and
 * scanline, FrameFx derives its stripe phase and period from the same rectangles and gradient
 * stops that Frame paints, so the two must be changed together. Border and Frame reset clip,
 * filter, transform and opacity before and after drawing. FinishCoat resets filter, transform and
 * opacity at the start and clears its clip at the end.
 */
using UnityEngine;

namespace Buddies.Cards.Looks
{
    /// <summary>
    /// min-card フレーム on the LookCanvas. Applied in the card's 380 coordinate space.
    /// </summary>
    public static class LookPaint
    {
        /// <summary>
        /// Card size in canvas units. FrameGap, FrameRadius and FrameMargin are also reused further
        /// down as plain numbers (12, 22 and 34): as glow sizes, gradient stop positions and
        /// percent positions. Changing them alters those looks as well.
        /// </summary>
        public const float CardW = 380f, CardH = 684f, FrameGap = 12f, FrameRadius = 22f, FrameMargin = 34f, BorderMargin = 36f;
        /// <summary>
        /// Window rectangle given as X, Y, W, H and radius. Since 59 + 262 + 59 = 380, it sits
        /// centred horizontally on the card. CardFrameBox is derived from it.
        /// </summary>
        public static readonly RR CardWindow = new RR(59, 104, 262, 194, 10);
        /// <summary>
        /// Panel rectangle. Since 24 + 332 + 24 = 380 it is also centred horizontally, and it ends
        /// at y 634, which is 50 units above the 684 card height.
        /// </summary>
        public static readonly RR CardPanel = new RR(24, 61, 332, 573, 12);

        /// <summary>
        /// Draws a border-kind look around panel. swatch narrows the hazard and holo bands and, for
        /// gild, circuitb and laurel, passes an art stroke width of 7. Unknown styles draw nothing
        /// but still get the closing canvas reset.
        /// </summary>
        public static void Border(LookCanvas c, CardLookSpec s, RR panel, LookPart part, bool swatch = false)
        {
            // A null spec or a spec of another kind returns before any canvas state is touched.
            if (s == null || s.Kind != "border") return;
            // fx is true for every part except LookPart.Fx, and baseP for every part except
            // LookPart.Base. For LookPart.All both kinds of block run, so holo's glow and band can
            // be requested as separate layers or together.
            bool fx = part != LookPart.Fx, baseP = part != LookPart.Base;
            // Clears clip, filter, transform and opacity so state left by an earlier draw on the
            // same canvas does not leak into this border.
            c.NoClip(); c.NoFilter(); c.ResetXf(); c.Op = 1f;
            RR P = panel;
            // The spec's three colours. The gx styles build their whole look from M, G and D,
            // while the named styles from gild onward use fixed colours.
            LC m = s.M, g = s.G, d = s.D;
            // Inset by 3, the stroke width every gx style passes to Border, so the inner glows
            // start at the inside edge of the line.
            RR inner = P.Grow(-3);
            switch (s.Style)
            {
                case "gxauraline":
                    // Outer halo, then inner glow, then the 3-unit stroke last so it paints over
                    // both glows.
                    if (fx) { c.ShadowOut(P, 0, 0, 16, 0, m.Byte(85)); c.ShadowIn(inner, 0, 0, FrameGap, 0, m.Byte(51)); c.Border(P, 3, m); }
                    break;
                case "gxemberedge":
                    if (fx) { c.ShadowOut(P, 0, 0, 20, 0, g.Byte(102)); c.Border(P, 3, m); }
                    break;
                case "gxdualrail":
                    // Stroke in M, then an extra outline in D drawn over it.
                    if (fx) { c.Border(P, 3, m); c.Outline(P, 2, 2, d); }
                    break;
                case "gxghostrim":
                    if (fx) { c.ShadowOut(P, 0, 0, 26, 0, m.Byte(68)); c.ShadowIn(inner, 0, 0, 18, 0, m.Byte(34)); c.Border(P, 3, m.Byte(136)); }
                    break;
                case "gxhardline":
                    if (fx) { c.ShadowIn(inner, 0, 0, 0, 1.5f, d); c.Border(P, 3, m); }
                    break;
                case "gxsoftglow":
                    if (fx) { c.ShadowOut(P, 0, 0, 30, 0, m.Byte(85)); c.Border(P, 3, g); }
                    break;
                case "gxetched":
                    if (fx) { c.ShadowIn(inner, 0, 0, 0, 5.5f, d); c.Border(P, 3, m); }
                    break;
                case "gxstorm":
                    // Two outer glows on top of each other: a wide one using FrameMargin (34) as
                    // its size, then a tighter 12 one, before the stroke.
                    if (fx) { c.ShadowOut(P, 0, 0, FrameMargin, 0, m.Byte(51)); c.ShadowOut(P, 0, 0, 12, 0, m.Byte(136)); c.Border(P, 3, m); }
                    break;
                case "gxregal":
                    if (fx) { c.ShadowOut(P, 0, 0, 14, 0, g.Byte(68)); c.ShadowIn(inner, 0, 0, 0, 1, g); c.Border(P, 3, m); }
                    break;
                case "gild":
                    // Rings paints the 18 glow and three rings of decreasing size. Art then
                    // overlays the matching SVG art with a drop shadow of blur 4. A width of 0
                    // leaves the art's own stroke width in place.
                    if (fx) { Rings(c, P, 18, Rg(255, 206, 74, .4f), 5.5f, Hx("#6b4e14"), 4, Hx("#ffce4a"), 2, Hx("#6b4e14")); Art(c, "gild", P, 0, Rg(255, 206, 74, .5f), 4, swatch ? 7 : 0); }
                    break;
                case "circuitb":
                    // s2 is 0, so Rings draws only the glow and the first ring. The default
                    // colours passed for the unused rings are never read.
                    if (fx) { Rings(c, P, 14, Rg(57, 216, 224, .3f), 2, Hx("#0c2830"), 0, default, 0, default); Art(c, "circuitb", P, 0, Rg(57, 216, 224, .6f), 3, swatch ? 7 : 0); }
                    break;
                case "laurel":
                    if (fx) { Rings(c, P, 14, Rg(52, 217, 154, .3f), 3.5f, Hx("#34d99a"), 2, Hx("#0a2418"), 0, default); Art(c, "laurel", P, 0, LC.None, 0, swatch ? 7 : 0); }
                    break;
                case "frost":
                    if (fx) { Rings(c, P, 16, Rg(159, 220, 255, .4f), 3.5f, Hx("#9fdcff"), 2, Hx("#0c2838"), 0, default); Art(c, "frost", P, 0, Rg(159, 220, 255, .6f), 3); }
                    break;
                case "serpent":
                    // A glow size of 0 skips the halo. Art with blur 0 draws the SVG once without
                    // DropShadow.
                    if (fx) { Rings(c, P, 0, LC.None, 3.5f, Hx("#46e08a"), 2, Hx("#0a2418"), 0, default); Art(c, "serpent", P, 0, LC.None, 0); }
                    break;
                case "hazard":
                    if (fx)
                    {
                        c.ShadowOut(P, 0, 3, 0, 0, Rg(10, 16, 26, .5f));
                        Rings(c, P, 0, LC.None, 3.5f, Hx("#ffd23f"), 2, Hx("#14181e"), 0, default);
                    }
                    if (fx)
                    {
                        // Band width is 9, or 7 for swatches. The same value also places the two
                        // screw holes below.
                        float w = swatch ? 7 : 9;
                        // Stops run 0–9 and 9–18 at 45 degrees; the band colours alternate every 9
                        // units.
                        var g1 = LookGrad.Lin(45, true).S(Hx("#ffd23f"), 0, 9).S(Hx("#181c22"), 9, 18);
                        // RoundBand receives a square-cornered copy of P as the gradient box and P
                        // itself as the mask shape. Opacity 0.92 is restored to 1 right after.
                        c.Op = .92f; RoundBand(c, g1, new RR(P.X, P.Y, P.W, P.H, 0), P, w); c.Op = 1f;
                        var mob = LookGrad.Rad().CircleFar().AtPct(35, 30).S(Hx("#eeeeff")).P(Hx("#8a94a4"), 55).S(Hx("#39404c"));
                        // Two 7×7 holes with radius 3.5, which makes them round, near the top
                        // corners. With w 9 the left hole spans P.X + 6 to P.X + 13 and the right
                        // one P.XMax − 13 to P.XMax − 6, mirroring each other.
                        var holes = new[] { new RR(P.X + w - 3, P.Y + w - 3, 7, 7, 3.5f), new RR(P.XMax - w - 4, P.Y + w - 3, 7, 7, 3.5f) };
                        // For each hole: a dark 1.5 ring, then clip to the hole, radial fill,
                        // unclip. This keeps each fill inside its own circle.
                        foreach (var h in holes) { c.ShadowOut(h, 0, 0, 0, 1.5f, Hx("#11161f")); c.Clip(h); BgBox(c, mob, h, true); c.NoClip(); }
                    }
                    break;
                case "holo":
                    // The glow sits in the fx block and the rainbow band in the baseP block, so
                    // the two can be drawn as separate layers. BorderFx animates only this style.
                    if (fx) c.ShadowOut(P, 0, 0, 16, 0, Rg(124, 240, 255, .35f));
                    if (baseP)
                    {
                        // Band width is 8, or 6 for swatches.
                        float w = swatch ? 6 : 8;
                        // The conic gradient ends on the colour it starts with, so the wrap-around
                        // point shows no seam.
                        var g1 = LookGrad.Con().S(Hx("#ff5d6c")).S(Hx("#ffce4a")).S(Hx("#8ae84e")).S(Hx("#39d8e0")).S(Hx("#7c6cff")).S(Hx("#ff4fd8")).S(Hx("#ff5d6c"));
                        // Filter and opacity are undone immediately after the band. RoundBand is
                        // called with its last flag false here, unlike its other callers.
                        c.Op = .85f; c.Filter(1.1f); RoundBand(c, g1, new RR(P.X, P.Y, P.W, P.H, 0), P, w, false); c.NoFilter(); c.Op = 1f;
                    }
                    break;
                case "ember":
                    if (fx) Rings(c, P, 16, Rg(255, 122, 60, .4f), 3.5f, Hx("#ff7a3c"), 2, Hx("#401206"), 0, default);
                    if (fx)
                    {
                        // Four stops at 0–10, 10–16, 16–19 and 19–25 give uneven stripes across
                        // the band.
                        var g1 = LookGrad.Lin(90, true).S(Hx("#ff7a3c"), 0, 10).S(Hx("#8a2c0a"), 10, 16).S(Hx("#ffd23f"), 16, 19).S(Hx("#8a2c0a"), 19, 25);
                        c.Op = .9f; RoundBand(c, g1, new RR(P.X, P.Y, P.W, P.H, 0), P, 9); c.Op = 1f;
                    }
                    break;
                case "voidglass":
                    if (fx)
                    {
                        // Glow 22, then rings of size 4 and 2.5; the smaller one is drawn over the
                        // larger.
                        Rings(c, P, 22, Rg(124, 92, 255, .45f), 4, Hx("#2a2050"), 2.5f, Hx("#07060f"), 0, default);
                        c.ShadowIn(P, 0, 0, 24, 0, Rg(124, 92, 255, .18f));
                        // The clip keeps both tint bands inside the panel outline.
                        c.Clip(P);
                        // Tint at both ends and transparent between 22% and 78% along the
                        // gradient.
                        var g1 = LookGrad.Lin(180, false).S(Rg(124, 92, 255, .14f)).P(LC.None, 22).P(LC.None, 78).S(Rg(124, 92, 255, .14f));
                        // The gradient box is the whole panel while only its top 22% is painted.
                        // The next call paints from 78% down, so both strips sample one continuous
                        // gradient.
                        c.Bg(g1, P.X, P.Y, P.W, P.H, false, false, P.X, P.Y, P.XMax, P.Y + P.H * .22f, false);
                        c.Bg(g1, P.X, P.Y, P.W, P.H, false, false, P.X, P.Y + P.H * .78f, P.XMax, P.YMax, false);
                        c.NoClip();
                        c.ShadowIn(P, 0, 0, 16, 0, Rg(124, 92, 255, .28f));
                        c.ShadowIn(P, 0, 0, 0, 1.5f, Rg(201, 163, 255, .5f));
                        // Inherit with −6 shrinks P by 6 on each side and keeps its radius. A
                        // faint 1-unit line is drawn there.
                        var winR = Inherit(P, -6);
                        c.Border(winR, 1, Rg(201, 163, 255, .22f));
                    }
                    break;
                case "onyx":
                    // Rings of 5.5, 4 and 2.5, each painted over the previous one so they show as
                    // stacked bands. Two inset lines of 3 and 2 follow.
                    if (fx) { Rings(c, P, 0, LC.None, 5.5f, Hx("#0a0a0e"), 4, Hx("#ffce4a"), 2.5f, Hx("#0a0a0e")); c.ShadowIn(P, 0, 0, 0, 3, Rg(255, 206, 74, .6f)); c.ShadowIn(P, 0, 0, 0, 2, Hx("#0a0a0e")); }
                    break;
            }
            // Several styles leave clip, filter or opacity set, so the canvas is reset again and
            // callers receive it neutral.
            c.NoClip(); c.NoFilter(); c.ResetXf(); c.Op = 1f;
        }

        /// <summary>
        /// Draws an optional soft glow, then up to three rings around P, in the order glow, s1, s2,
        /// s3; later layers paint over earlier ones. A layer is skipped when its size is 0 or
        /// below, which is why unused colours may be left at default.
        /// </summary>
        private static void Rings(LookCanvas c, RR P, float glow, LC glowCol, float s1, LC c1, float s2 = 0, LC c2 = default, float s3 = 0, LC c3 = default)
        {
            if (glow > 0) c.ShadowOut(P, 0, 0, glow, 0, glowCol);
            if (s1 > 0) c.ShadowOut(P, 0, 0, 0, s1, c1);
            if (s2 > 0) c.ShadowOut(P, 0, 0, 0, s2, c2);
            if (s3 > 0) c.ShadowOut(P, 0, 0, 0, s3, c3);
        }

        // background paint masked to ring
        private static void Band(LookCanvas c, LookGrad g, RR sq, float w, bool ss)
        {
            // All four strips share the gradient box sq, so the gradient runs continuously across
            // them and only the painted rectangle changes. This is the top strip: with w 9 it
            // covers sq.Y to sq.Y + 9.
            c.Bg(g, sq.X, sq.Y, sq.W, sq.H, false, false, sq.X, sq.Y, sq.XMax, sq.Y + w, ss);
            c.Bg(g, sq.X, sq.Y, sq.W, sq.H, false, false, sq.X, sq.YMax - w, sq.XMax, sq.YMax, ss);
            // The side strips run from Y + w to YMax − w, so they meet the top and bottom strips
            // without overlapping. With w 9 and height 573, each side is 9 wide and 555 tall.
            c.Bg(g, sq.X, sq.Y, sq.W, sq.H, false, false, sq.X, sq.Y + w, sq.X + w, sq.YMax - w, ss);
            c.Bg(g, sq.X, sq.Y, sq.W, sq.H, false, false, sq.XMax - w, sq.Y + w, sq.XMax, sq.YMax - w, ss);
        }
        /// <summary>
        /// Builds a rounded ring w wide: clip to the outer shape, cut out the inside, then paint
        /// Band's four strips. The radius is raised to at least 8, so P.R 12 stays 12 while a
        /// radius of 4 becomes 8.
        /// </summary>
        private static void RoundBand(LookCanvas c, LookGrad g, RR sq, RR P, float w, bool ss = true)
        {
            var outer = P.WithR(System.Math.Max(P.R, 8));
            c.Clip(outer);
            // Cutting the shape w inward leaves only the ring paintable. The straight strips from
            // Band then fill it, including the rounded corners.
            c.Cut(outer.Grow(-w));
            Band(c, g, sq, w, ss);
            c.NoClip();
        }
        // inner-edge strips where the square gradient lands at outer ±w (source-in)
        private static void Strips(LookCanvas c, LookGrad g, RR C, RR pn, float w)
        {
            c.Bg(g, C.X, C.Y, C.W, C.H, false, false, pn.X, pn.Y, pn.XMax, pn.Y + w, true);
            c.Bg(g, C.X, C.Y, C.W, C.H, false, false, pn.X, pn.YMax - w, pn.XMax, pn.YMax, true);
            c.Bg(g, C.X, C.Y, C.W, C.H, false, false, pn.X, pn.Y + w, pn.X + w, pn.YMax - w, true);
            c.Bg(g, C.X, C.Y, C.W, C.H, false, false, pn.XMax - w, pn.Y + w, pn.XMax, pn.YMax - w, true);
        }
        /// <summary>
        /// Paints one small radial dot of radius r at a percent position inside b. Only a square of
        /// half-size r + 2 around the centre is painted. Example: b.X 0, W 380, xPct 38 gives cx
        /// 144.4; r 1.2 gives pad 3.2, so x runs 141.2 to 147.6.
        /// </summary>
        private static void Fall(LookCanvas c, RR b, float r, float xPct, float yPct, LC col)
        {
            // The colour holds to 98% of the radius, then ends in transparent.
            var g = LookGrad.Rad().CirclePx(r).AtPct(xPct, yPct).P(col, 98).S(LC.None);
            float cx = b.X + b.W * xPct / 100, cy = b.Y + b.H * yPct / 100, pad = r + 2;
            c.Bg(g, b.X, b.Y, b.W, b.H, false, false, cx - pad, cy - pad, cx + pad, cy + pad, true);
        }

        // ---------- dynamics ----------
        public static LookFx BorderFx(CardLookSpec s)
        {
            // Only holo borders animate, with Mode 2 and a period of AnimSec, or 6 seconds when
            // AnimSec is 0 or less. A null spec or any other style gets NoFx.
            if (s != null && s.Style == "holo") return new LookFx { Mode = 2, Period = s.AnimSec > 0 ? s.AnimSec : 6 };
            return LookFx.NoFx;
        }

        /// <summary>
        /// Builds the finish animation settings. Coat starts true, and a null or non-finish spec
        /// gets exactly that. foil, chrome, frost, aurum and prism clear Coat and set a sheet; holo
        /// keeps Coat and adds a faint white sheet.
        /// </summary>
        public static LookFinish Finish(CardLookSpec s)
        {
            var lf = new LookFinish { Coat = true };
            if (s == null || s.Kind != "finish") return lf;
            // finPulse applies whatever the Style is: period AnimSec (default 3), with alpha
            // swinging between 0.65 and 1.
            if (s.Anim == "finPulse") { lf.PulsePeriod = s.AnimSec > 0 ? s.AnimSec : 3; lf.PulseA0 = .65f; lf.PulseA1 = 1; }
            switch (s.Style)
            {
                case "foil":
                    lf.Coat = false; lf.SheetAngle = 115;
                    // The transparent stops at 20 and 84 keep the colours inside the middle of the
                    // 115-degree sheet.
                    lf.Sheet = LookGrad.Lin(115).P(LC.None, 20).P(Rg(255, 80, 120, .35f), 34).P(Rg(120, 255, 160, .35f), 46).P(Rg(90, 160, 255, .38f), 58).P(Rg(255, 220, 90, .33f), 70).P(LC.None, 84);
                    break;
                case "holo":
                    lf.SheetAngle = 115;
                    lf.Sheet = LookGrad.Lin(115).P(LC.None, 30).P(Rg(255, 255, 255, .2f), 46).P(LC.None, 62);
                    break;
                case "chrome":
                    lf.Coat = false; lf.SheetAngle = 100;
                    lf.Sheet = LookGrad.Lin(100, true).S(LC.None, 0, 14).S(Rg(230, 244, 255, .25f), 14, 20).S(Rg(120, 160, 210, .18f), 20, 30);
                    break;
                case "frost":
                    lf.Coat = false; lf.SheetAngle = 160;
                    lf.Sheet = LookGrad.Lin(160).S(Rg(140, 220, 255, .3f)).P(LC.None, 45).P(Rg(190, 240, 255, .25f), 70).P(LC.None, 90);
                    break;
                case "aurum":
                    lf.Coat = false; lf.SheetAngle = 115;
                    lf.Sheet = LookGrad.Lin(115).P(LC.None, 25).P(Rg(255, 210, 90, .46f), 45).P(Rg(255, 240, 180, .37f), 52).P(Rg(255, 190, 60, .4f), 60).P(LC.None, 78);
                    break;
                case "prism":
                    lf.Coat = false; lf.SheetAngle = 100;
                    lf.Sheet = LookGrad.Lin(100).S(Rg(255, 80, 120, .25f)).S(Rg(255, 200, 80, .25f)).S(Rg(130, 255, 160, .25f)).S(Rg(90, 170, 255, .28f)).S(Rg(200, 110, 255, .25f));
                    break;
            }
            // Sheets take period AnimSec, or 4.2 seconds by default. FinishCoat reads this sheet
            // when sheetAt is 0 or more.
            if (lf.Sheet != null) lf.SheetPeriod = s.AnimSec > 0 ? s.AnimSec : 4.2f;
            return lf;
        }

        /// <summary>
        /// Paints the static finish coat over the card box (cx, cy, cw, ch), clipped to the panel
        /// with its radius capped at 10. When sheetAt is 0 or more it also paints the moving sheet
        /// taken from Finish, so sheet gradients are defined there and coats here.
        /// </summary>
        public static void FinishCoat(LookCanvas c, CardLookSpec s, float cx, float cy, float cw, float ch, RR panel, float sheetAt = -1)
        {
            if (s == null || s.Kind != "finish") return;
            c.NoFilter(); c.ResetXf(); c.Op = 1f;
            var box = new RR(cx, cy, cw, ch, 0);
            // Caps the clip radius at 10; a panel radius of 12 is clipped with 10.
            c.Clip(panel.WithR(Mathf.Min(panel.R, 10)));
            var m = s.M;
            var g = s.G;
            var d = s.D;
            switch (s.Style)
            {
                case "gxsheen":
                    // Diagonal sheen whose peak uses G between two M stops at 46 and 54,
                    // transparent before 30 and after 70.
                    BgBox(c, LookGrad.Lin(115).P(LC.None, 30).P(m.Byte(46), 46).P(g.Byte(58), 50).P(m.Byte(46), 54).P(LC.None, 70), box);
                    break;
                case "gxglaze":
                    BgBox(c, LookGrad.Rad().EllipsePct(80, 55).AtPct(50, 18).S(g.Byte(48)).P(LC.None, 65), box);
                    break;
                case "gxpetro":
                    BgBox(c, LookGrad.Lin(160).S(m.Byte(38)).P(LC.None, 45).P(d.Byte(38), 75), box);
                    break;
                case "gxstarfall":
                    // Four stars via Fall at fixed percent positions, with radii between 1.2 and
                    // 1.8 and two alpha levels.
                    Fall(c, box, 1.2f, 38, 76, g.Byte(112)); Fall(c, box, 1.8f, 82, 62, g.Byte(133));
                    Fall(c, box, 1.2f, 66, 18, g.Byte(112)); Fall(c, box, 1.6f, 22, 30, g.Byte(133));
                    break;
                case "gxemberglz":
                    BgBox(c, LookGrad.Lin(0).S(m.Byte(61)).P(LC.None, 55), box);
                    break;
                case "gxhalation":
                    BgBox(c, LookGrad.Rad().EllipsePct(60, 60).AtPct(85, 12).S(g.Byte(51)).P(LC.None, 70), box);
                    break;
                case "gxveil":
                    BgBox(c, LookGrad.Lin(180).S(m.Byte(20)).S(d.Byte(16)), box);
                    break;
                case "gxscanfoil":
                    {
                        // gxscanfoil and gxcrossfoil clip to the same capped panel and cut 11
                        // inward, so their strips paint only an 11-wide inner edge.
                        var r = panel.WithR(Mathf.Min(panel.R, 10f));
                        c.Clip(r);
                        c.Cut(r.Grow(-11));
                        // Each stripe has a transparent 0–5 section and M colour from 5 to 9.
                        Strips(c, LookGrad.Lin(0, true).S(LC.None, 0, 5).S(m.Byte(136), 5, 9), box, r, 11);
                        break;
                    }
                case "gxcrossfoil":
                    {
                        var r = panel.WithR(Mathf.Min(panel.R, 10f));
                        c.Clip(r);
                        c.Cut(r.Grow(-11));
                        // Two diagonal passes at −45 and 45 degrees, in G and then in M, which
                        // together form a crossing pattern on the edge.
                        Strips(c, LookGrad.Lin(-45, true).S(LC.None, 0, 9).S(g.Byte(119), 9, 11), box, r, 11);
                        Strips(c, LookGrad.Lin(45, true).S(LC.None, 0, 9).S(m.Byte(119), 9, 11), box, r, 11);
                        break;
                    }
                case "holo":
                    // Conic coat centred at 50%, 42%, ending on its starting colour so there is no
                    // seam.
                    BgBox(c, LookGrad.Con().AtPct(50, 42).S(Rg(255, 90, 140, .27f)).S(Rg(120, 255, 180, .25f)).S(Rg(90, 150, 255, .3f)).S(Rg(255, 220, 100, .25f)).S(Rg(255, 90, 140, .27f)), box);
                    break;
                case "ember":
                    BgBox(c, LookGrad.Rad().EllipsePct(60, 40).AtPct(50, 90).S(Rg(255, 180, 60, .36f)).P(LC.None, 70), box);
                    BgBox(c, LookGrad.Lin(0).S(Rg(255, 120, 40, .36f)).P(LC.None, 55), box);
                    break;
                case "voidf":
                    BgBox(c, LookGrad.Rad().EllipsePct(80, 70).AtPct(50, 40).S(Rg(100, 50, 220, .32f)).P(Rg(15, 4, 42, .42f), 60).P(LC.None, 85), box);
                    break;
                case "eclipse":
                    BgBox(c, LookGrad.Rad().EllipsePct(55, 55).AtPct(50, 42).P(LC.None, 45).P(Rg(255, 150, 60, .34f), 52).P(Rg(120, 60, 255, .26f), 62).P(LC.None, 78), box);
                    break;
            }
            // A negative sheetAt, the default, skips the sheet entirely.
            if (sheetAt >= 0)
            {
                // Finish is rebuilt on each call; only its Sheet is used here.
                var fs = Finish(s);
                if (fs.Sheet != null)
                {
                    // t is the fractional part of sheetAt. The sheet box is 2.8 times the card and
                    // slides by up to 1.8 card sizes, so it always covers the card: its right edge
                    // is cx + cw·(2.8 − 1.8t), which is at least cx + cw. Example: cw 380, t 0.5
                    // gives bw 1064 and ox = cx − 342.
                    float bw = cw * 2.8f, bh = ch * 2.8f, t = sheetAt % 1, ox = cx - cw * 1.8f * t, oy = cy - ch * 1.8f * t;
                    c.Clip(panel.WithR(Mathf.Min(panel.R, 10)));
                    // Only the card box is painted, even though the gradient box is much larger;
                    // the sheet's own Rep flag is passed through.
                    c.Bg(fs.Sheet, ox, oy, bw, bh, false, false, cx, cy, cx + cw, cy + ch, fs.Sheet.Rep);
                }
            }
            // Clears the clip; gxscanfoil, gxcrossfoil and the sheet have each set further clips
            // above.
            c.NoClip();
        }

        /// <summary>
        /// The window grown by FrameGap on every side: (47, 92, 286, 218) with radius 22. A new
        /// value is built on each read. Animated uses it as a stand-alone box.
        /// </summary>
        public static RR CardFrameBox => new RR(CardWindow.X - FrameGap, CardWindow.Y - FrameGap, CardWindow.W + FrameGap * 2, CardWindow.H + FrameGap * 2, FrameRadius);

        private static LC Hx(string h) => LC.Hex(h);
        private static LC Rg(float r, float g, float b, float a) => LC.Rgba(r, g, b, a);
        /// <summary>
        /// Passes the id straight to CardLookData.Of.
        /// </summary>
        public static CardLookSpec Spec(string id) => CardLookData.Of(id);
        /// <summary>
        /// Paints a gradient whose box and painted rectangle are both exactly b.
        /// </summary>
        private static void BgBox(LookCanvas c, LookGrad g, RR b, bool ss = false) => c.Bg(g, b.X, b.Y, b.W, b.H, false, false, b.X, b.Y, b.XMax, b.YMax, ss);

        /// <summary>
        /// Paints four strips of thickness t, each with its own gradient box the size of the strip:
        /// hor for top and bottom, ver for left and right. The side strips span the full height, so
        /// each t×t corner is painted by two strips.
        /// </summary>
        private static void EdgeStrips(LookCanvas c, RR b, float t, LookGrad hor, LookGrad ver)
        {
            c.Bg(hor, b.X, b.Y, b.W, t, false, false, b.X, b.Y, b.XMax, b.Y + t, true);
            c.Bg(hor, b.X, b.YMax - t, b.W, t, false, false, b.X, b.YMax - t, b.XMax, b.YMax, true);
            c.Bg(ver, b.X, b.Y, t, b.H, false, false, b.X, b.Y, b.X + t, b.YMax, true);
            c.Bg(ver, b.XMax - t, b.Y, t, b.H, false, false, b.XMax - t, b.Y, b.XMax, b.YMax, true);
        }
        /// <summary>
        /// Paints one cell-sized square at each corner, each with its own gradient box. The order
        /// is br, bl, tr, tl, so if the box is smaller than two cells, tl ends up on top.
        /// </summary>
        private static void Corners(LookCanvas c, RR b, float cell, LookGrad tl, LookGrad tr, LookGrad bl, LookGrad br)
        {
            c.Bg(br, b.XMax - cell, b.YMax - cell, cell, cell, false, false, b.XMax - cell, b.YMax - cell, b.XMax, b.YMax, true);
            c.Bg(bl, b.X, b.YMax - cell, cell, cell, false, false, b.X, b.YMax - cell, b.X + cell, b.YMax, true);
            c.Bg(tr, b.XMax - cell, b.Y, cell, cell, false, false, b.XMax - cell, b.Y, b.XMax, b.Y + cell, true);
            c.Bg(tl, b.X, b.Y, cell, cell, false, false, b.X, b.Y, b.X + cell, b.Y + cell, true);
        }
        /// <summary>
        /// draw runs twice: once between ShadowBegin and ShadowEnd to form a shadow with blur and
        /// col, then again to paint the content over it. Every lambda passed here ends with NoClip,
        /// so the second pass starts from the same state as the first.
        /// </summary>
        private static void DropShadow(LookCanvas c, float blur, LC col, System.Action draw)
        {
            c.ShadowBegin();
            draw();
            c.ShadowEnd(blur, col);
            draw();
        }
        /// <summary>
        /// Splits w into thirds: an outer ring from the edge to t, a gap, and an inner ring from 2t
        /// to w. With w 7, t is about 2.33, so the rings cover 0–2.33 and 4.67–7.
        /// </summary>
        private static void DoubleBorder(LookCanvas c, RR b, float w, LC col)
        {
            float t = w / 3f;
            c.Ring(b, b.Grow(-t), col);
            c.Ring(b.Grow(-2 * t), b.Grow(-w), col);
        }
        /// <summary>
        /// Grows b by grow on every side and keeps its radius; a negative grow shrinks it.
        /// Inherit(CardPanel, −6) gives (30, 67, 320, 561).
        /// </summary>
        private static RR Inherit(RR b, float grow) => new RR(b.X - grow, b.Y - grow, b.W + grow * 2, b.H + grow * 2, b.R);
        /// <summary>
        /// Insets b by bw, then grows it by grow, for a net inset of bw − grow on each side; the
        /// radius is kept. Pseudo(b, 5, 2) insets by 3, and Pseudo(b, 2, 3) grows by 1.
        /// </summary>
        private static RR Pseudo(RR b, float bw, float grow) => new RR(b.X + bw - grow, b.Y + bw - grow, b.W - bw * 2 + grow * 2, b.H - bw * 2 + grow * 2, b.R);

        // ---------- min-card rares ----------
        public static void Frame(LookCanvas c, CardLookSpec s, RR box, LookPart part)
        {
            // A null spec or a non-frame kind returns with the canvas untouched.
            if (s == null || s.Kind != "frame") return;
            // fx and baseP follow the same rule as in Border; all is true only for LookPart.All.
            bool fx = part != LookPart.Fx, baseP = part != LookPart.Base, all = part == LookPart.All;
            // FrameFx is read here only for its RestAlpha.
            LookFx dyn = FrameFx(s, box);
            // When all layers are drawn together, the animated base layers use the effect's
            // resting alpha. When a single part is drawn, they use full opacity.
            float restA = all ? dyn.RestAlpha : 1;
            c.NoClip(); c.NoFilter(); c.ResetXf(); c.Op = 1f;
            RR b = box;
            // Here g holds s.M and a holds s.G, which is shifted from Border, where g is s.G. Take
            // care when moving colour code between the two.
            LC g = s.M, a = s.G, d = s.D;
            switch (s.Style)
            {
                case "gxconduit":
                    if (fx)
                    {
                        c.ShadowOut(b, 0, 0, 20, 0, g.Byte(102));
                        c.ShadowIn(b.Grow(-2), 0, 0, 10, 0, g.Byte(68));
                        c.Border(b, 2, g.Byte(136));
                        // A net grow of 1 unit, so the strips sit just over the 2-unit stroke.
                        RR pn = Pseudo(b, 2, 3);
                        // Transparent for 0–9, then colour 9–19; v is the same at angle 0 for the
                        // side strips.
                        var h = LookGrad.Lin(90, true).S(LC.None, 0, 9).S(g, 9, 19);
                        var v = LookGrad.Lin(0, true).S(LC.None, 0, 9).S(g, 9, 19);
                        var dot = LookGrad.Rad().CirclePx(4).P(g, 98).S(LC.None);
                        // Clips, then paints 5-thick edge strips and 14-unit corner dots. All of
                        // this sits inside DropShadow, so it is drawn twice.
                        DropShadow(c, 4, g, () =>
                        {
                            c.Clip(pn); EdgeStrips(c, pn, 5, h, v); Corners(c, pn, 14, dot, dot, dot, dot); c.NoClip();
                        });
                    }
                    break;
                case "gxlattice":
                    // Two outer glows (36 then 18), then a 7-wide double border.
                    if (fx) { c.ShadowOut(b, 0, 0, 36, 0, g.Byte(51)); c.ShadowOut(b, 0, 0, 18, 0, g.Byte(170)); DoubleBorder(c, b, 7, g); }
                    break;
                case "gxhalo":
                    // The outer glow uses a (s.G); the inner glow and 3.5 line use g (s.M).
                    if (fx) { c.ShadowOut(b, 0, 0, 30, 0, a.Byte(136)); c.ShadowIn(b, 0, 0, 26, 0, g.Byte(85)); c.ShadowIn(b, 0, 0, 0, 3.5f, g); }
                    break;
                case "gxrivet":
                    if (fx)
                    {
                        c.ShadowOut(b, 0, 0, 16, 0, g.Byte(102));
                        // FrameGap (12) used as the inner glow size.
                        c.ShadowIn(b.Grow(-2.5f), 0, 0, FrameGap, 0, g.Byte(68));
                        c.Border(b, 2.5f, g.Byte(153));
                        // Net inset 0.5, just inside the 2.5 stroke.
                        RR pn = Pseudo(b, 2.5f, 2);
                        // Colour for 0–5, then transparent up to FrameGap (12).
                        var h = LookGrad.Lin(90, true).S(g, 0, 5).S(LC.None, 5, FrameGap);
                        var v = LookGrad.Lin(0, true).S(g, 0, 5).S(LC.None, 5, FrameGap);
                        DropShadow(c, 3, g, () => { c.Clip(pn); EdgeStrips(c, pn, 5, h, v); c.NoClip(); });
                    }
                    break;
                case "gxprism":
                    if (fx) { c.ShadowOut(b, 0, 0, 26, 0, g.Byte(102)); c.ShadowIn(b, 0, 0, 0, 8, d); c.ShadowIn(b, 0, 0, 0, 4, a); }
                    break;
                case "gxpulse":
                    // Drawn only in the baseP layer, at restA. FrameFx gives this style Mode 1
                    // with alpha going from 1 to 0.45.
                    if (baseP) { c.Op = restA; c.ShadowOut(b, 0, 0, 26, 0, g.Byte(119)); c.ShadowIn(b, 0, 0, 0, 4, g); c.Op = 1f; }
                    break;
                case "gxscore":
                    if (fx) { c.ShadowIn(b, 0, 0, 0, 13, d); c.ShadowIn(b, 0, 0, 0, 3, g); }
                    break;
                case "gxvault":
                    // The inner line sits 8 in, exactly at the inside of the 8-wide border.
                    if (fx) { c.ShadowOut(b, 0, 0, 22, 0, g.Byte(85)); c.ShadowIn(b.Grow(-8), 0, 0, 0, 3, g); c.Border(b, 8, d); }
                    break;
                case "circuit":
                    if (fx)
                    {
                        var glow = Hx("#2fe0c8");
                        c.ShadowOut(b, 0, 0, 20, 0, Rg(47, 224, 200, .5f));
                        c.ShadowIn(b, 0, 0, 23, 0, Rg(47, 224, 200, .35f));
                        c.ShadowIn(b, 0, 0, 0, 5, glow);
                        // The strip rectangle is b shrunk by 6.
                        RR pn = Inherit(b, -6);
                        var h = LookGrad.Lin(90, true).S(LC.None, 0, 10).S(glow, 10, 13);
                        var v = LookGrad.Lin(0, true).S(LC.None, 0, 10).S(glow, 10, 13);
                        // 3-thick edge strips at 0.85 opacity, with colour for 10–13 of each
                        // stripe.
                        c.Op = .85f; c.Clip(pn); EdgeStrips(c, pn, 3, h, v); c.NoClip(); c.Op = 1f;
                        // Radial via stops: light up to 2, dark up to 3.4, transparent from 4.6.
                        var via = LookGrad.Rad().CircleFar().S(Hx("#9bffee"), 2).S(Hx("#0b1f1c"), 3.4f).S(LC.None, 4.6f);
                        // 20-unit corner cells under a blur-6 drop shadow in the glow colour.
                        DropShadow(c, 6, glow, () => { c.Clip(b); Corners(c, b, 20, via, via, via, via); c.NoClip(); });
                    }
                    break;
                case "ornate":
                    if (fx) { c.ShadowOut(b, 0, 0, 20, 0, Rg(255, 206, 74, .35f)); c.ShadowIn(b, 0, 0, 0, 3, Rg(255, 206, 74, .55f)); Art(c, "ornate", b, 0, Rg(255, 206, 74, .55f), 5); }
                    break;
                case "holo":
                    if (baseP)
                    {
                        // Filter 1.35 and restA stay set for the whole layer and are undone at the
                        // end of this block.
                        c.Op = restA; c.Filter(1.35f);
                        c.ShadowOut(b, 0, 0, 16, 0, Rg(124, 176, 255, .5f));
                        var conic = LookGrad.Lin(120, false).S(Hx("#ff5d6c")).S(Hx("#ffce4a")).S(Hx("#46e08a")).S(Hx("#2fa0f2")).S(Hx("#b06cff")).S(Hx("#ff5d6c"));
                        // Clipping to b and cutting 5 inward leaves a 5-wide ring for the
                        // gradient.
                        c.Clip(b); c.Cut(b.Grow(-5));
                        // The gradient box is three times the frame width while only b is painted;
                        // both box flags are true here, unlike most calls.
                        c.Bg(conic, b.X, b.Y, b.W * 3, b.H, true, true, b.X, b.Y, b.XMax, b.YMax, false);
                        c.NoClip(); c.NoFilter(); c.Op = 1f;
                    }
                    break;
                case "neon":
                    {
                        var glow = Hx("#36e0ff");
                        if (fx)
                        {
                            // FrameRadius (22) used as a glow size, plus a tighter 9 glow.
                            c.ShadowOut(b, 0, 0, FrameRadius, 0, glow); c.ShadowOut(b, 0, 0, 9, 0, glow);
                            c.ShadowIn(b.Grow(-5), 0, 0, 11, 0, Rg(54, 224, 255, .55f)); c.Border(b, 5, glow);
                        }
                        if (baseP)
                        {
                            // The area just inside the 5-wide border. Its glows form the base
                            // layer at restA; FrameFx gives this style alpha 0 to 1 with a resting
                            // alpha of 0.5.
                            RR pn = Pseudo(b, 5, 0);
                            c.Op = restA;
                            c.ShadowOut(pn, 0, 0, 38, 0, glow); c.ShadowOut(pn, 0, 0, 16, 0, Hx("#8af0ff")); c.ShadowIn(pn, 0, 0, 18, 0, Rg(138, 240, 255, .85f));
                            c.Op = 1f;
                        }
                        break;
                    }
                case "rune":
                    if (fx) { c.ShadowOut(b, 0, 0, 17, 0, Rg(191, 240, 216, .3f)); Art(c, "rune", b, 0, Rg(191, 240, 216, .5f), 4); }
                    break;
                case "thermal":
                    {
                        // Shrinking by 4 matches the 4-wide border.
                        RR pn = b.Grow(-4);
                        if (fx) { c.ShadowOut(b, 0, 0, 17, 0, Rg(255, 122, 60, .6f)); c.ShadowIn(pn, 0, 0, 20, 0, Rg(255, 60, 20, .4f)); c.Border(b, 4, Hx("#ff7a3c")); }
                        if (baseP)
                        {
                            // The band starts 2 below pn's top and ends at pn.YMax + 13, which is
                            // 13 past pn's bottom. FrameFx uses this same edge as Phase0 for
                            // thermal.
                            RR band = new RR(pn.X + 2, pn.Y + 2, pn.W - 4, pn.H - 2 + 13, b.R);
                            // The clip to pn hides the part of the band that hangs below.
                            c.Clip(pn);
                            c.Op = restA;
                            // This block runs for LookPart.Fx and LookPart.All. Fx gets a solid
                            // mask; All gets the stripes, whose 6–9 on section matches FrameFx's
                            // On0, On1 and StripeP of 9.
                            if (part == LookPart.Fx) BandMask(c, band, Rg(255, 140, 40, .45f));
                            else c.Bg(LookGrad.Lin(0, true).S(Rg(255, 206, 74, 0), 0, 6).S(Rg(255, 140, 40, .45f), 6, 9), band.X, band.Y, band.W, band.H, false, false, band.X, band.Y, band.XMax, band.YMax, true);
                            c.Op = 1f; c.NoClip();
                        }
                        break;
                    }
                case "cryo":
                    if (fx)
                    {
                        c.ShadowOut(b, 0, 0, 17, 0, Rg(127, 227, 255, .55f));
                        c.ShadowIn(b.Grow(-4), 0, 0, 20, 0, Rg(127, 227, 255, .35f));
                        c.Border(b, 4, Hx("#7fe3ff"));
                        var cr = Hx("#dff4ff");
                        // Four corner gradients at 135, 225, 45 and 315 degrees, each with colour
                        // from 0 to 8 and then transparent.
                        var tl = LookGrad.Lin(135).S(cr, 0, 8).S(LC.None, 8);
                        var tr = LookGrad.Lin(225).S(cr, 0, 8).S(LC.None, 8);
                        var bl = LookGrad.Lin(45).S(cr, 0, 8).S(LC.None, 8);
                        var br = LookGrad.Lin(315).S(cr, 0, 8).S(LC.None, 8);
                        // Inside the 4-wide border; the cells are 22 units and drawn at 0.9
                        // opacity.
                        RR sb = Pseudo(b, 4, 0);
                        c.Op = .9f;
                        DropShadow(c, 3, Hx("#7fe3ff"), () => { c.Clip(sb); Corners(c, sb, 22, tl, tr, bl, br); c.NoClip(); });
                        c.Op = 1f;
                        // A net inset of 9, where a faint 3-wide inner line is drawn.
                        RR win = Pseudo(b, 4, -5);
                        c.Border(win, 3, Rg(180, 240, 255, .32f));
                    }
                    break;
                case "volt":
                    if (fx)
                    {
                        c.ShadowOut(b, 0, 0, 14, 0, Rg(255, 210, 63, .5f));
                        c.ShadowIn(b.Grow(-4), 0, 0, 14, 0, Rg(255, 210, 63, .3f));
                        c.Border(b, 4, Hx("#ffd23f"));
                        // A net inset of 7.
                        RR pn = Pseudo(b, 4, -3);
                        var cr = Hx("#fff6c0");
                        // The top line is lit from 8 to 9 out of 17, and the bottom from 12 to 13
                        // out of 21, each in a strip 2 high.
                        var top = LookGrad.Lin(90, true).S(LC.None, 0, 8).S(cr, 8, 9).S(LC.None, 9, 17);
                        var bot = LookGrad.Lin(90, true).S(LC.None, 4, FrameGap).S(cr, FrameGap, 13).S(LC.None, 13, 21);
                        DropShadow(c, 3, Hx("#ffd23f"), () =>
                        {
                            c.Clip(pn);
                            c.Bg(top, pn.X, pn.Y, pn.W, 2, false, false, pn.X, pn.Y, pn.XMax, pn.Y + 2, true);
                            c.Bg(bot, pn.X, pn.YMax - 2, pn.W, 2, false, false, pn.X, pn.YMax - 2, pn.XMax, pn.YMax, true);
                            c.NoClip();
                        });
                    }
                    if (baseP)
                    {
                        // Glows just inside the border at restA. FrameFx makes volt step through
                        // at least 2 levels between alpha 0 and 1.
                        RR pn = Pseudo(b, 4, 0);
                        c.Op = restA;
                        c.ShadowOut(pn, 0, 0, 20, 0, Hx("#fff08a")); c.ShadowIn(pn, 0, 0, 16, 0, Rg(255, 240, 138, .6f));
                        c.Op = 1f;
                    }
                    break;
                case "voidf":
                    {
                        if (fx) { c.ShadowOut(b, 0, 0, 26, 0, Rg(124, 92, 255, .55f)); c.ShadowIn(b.Grow(-5), 0, 0, 31, 0, Hx("#05030c")); c.Border(b, 5, Hx("#120a24")); }
                        if (baseP)
                        {
                            // A net inset of 3.
                            RR pn = Pseudo(b, 5, 2);
                            // The conic gradient ends on its starting colour, so it has no seam.
                            var night = LookGrad.Con().S(Hx("#7c5cff")).S(Hx("#120a24")).S(Hx("#c9a3ff")).S(Hx("#120a24")).S(Hx("#7c5cff"));
                            // The outer radii are half of pn. The mask's second pair of radii is 6
                            // and 5 smaller.
                            float rx = pn.W * .5f, ry = pn.H * .5f;
                            c.Op = restA; c.Filter(1.2f);
                            c.Clip(pn);
                            c.EllipseMask(pn.Cx, pn.Cy, rx, ry, rx - 6, ry - 5);
                            BgBox(c, night, pn);
                            c.NoClip(); c.NoFilter(); c.Op = 1f;
                        }
                        break;
                    }
                case "plasma":
                    {
                        if (fx)
                        {
                            c.ShadowOut(b, 0, 0, 17, 0, Rg(255, 79, 216, .5f));
                            c.ShadowIn(b.Grow(-4), 0, 0, 17, 0, Rg(180, 60, 255, .35f));
                            c.Border(b, 4, Hx("#ff4fd8"));
                            // A soft glow just inside the 4-wide border at half opacity.
                            RR p = Pseudo(b, 4, 0);
                            c.Op = .5f;
                            c.ShadowOut(p, 0, 0, 26, 0, Hx("#ff9cec"));
                            c.ShadowIn(p, 0, 0, 20, 0, Rg(200, 120, 255, .6f));
                            c.Op = 1f;
                        }
                        if (baseP)
                        {
                            // A net inset of 7.
                            RR pn = Pseudo(b, 4, -3);
                            var band = LookGrad.Lin(120, false).S(Rg(255, 79, 216, .6f)).S(Rg(54, 224, 255, .48f)).S(Rg(180, 108, 255, .6f));
                            c.Op = restA; c.Clip(pn);
                            // The gradient box is twice pn's width and both flags are true; only
                            // pn is painted.
                            c.Bg(band, pn.X, pn.Y, pn.W * 2, pn.H, true, true, pn.X, pn.Y, pn.XMax, pn.YMax, false);
                            c.NoClip(); c.Op = 1f;
                        }
                        break;
                    }
                case "corrosive":
                    if (fx)
                    {
                        c.ShadowOut(b, 0, 0, 17, 0, Rg(138, 232, 78, .5f));
                        c.ShadowIn(b.Grow(-4), 0, 0, 17, 0, Rg(120, 180, 40, .4f));
                        c.Border(b, 4, Hx("#8ae84e"));
                        var cr = Hx("#8ae84e");
                        // Four radial blobs centred on the top, bottom, left and right edges at
                        // different percents; colour up to 3, then transparent from 4.
                        var gT = LookGrad.Rad().CircleFar().AtPct(20, 0).S(cr, 3).S(LC.None, 4);
                        var gB = LookGrad.Rad().CircleFar().AtPct(70, 100).S(Hx("#b6ff6a"), 3).S(LC.None, 4);
                        var gL = LookGrad.Rad().CircleFar().AtPct(0, 40).S(cr, 3).S(LC.None, 4);
                        var gR = LookGrad.Rad().CircleFar().AtPct(100, 60).S(cr, 3).S(LC.None, 4);
                        c.Op = .9f;
                        RR pn = Pseudo(b, 4, 0);
                        DropShadow(c, 3, cr, () =>
                        {
                            var y = pn;
                            c.Clip(y);
                            // The right blob's 10×28 gradient box is centred vertically, while the
                            // whole 10-wide right column is painted. With y.H 200, the box starts
                            // at y.Y + 86.
                            c.Bg(gR, y.XMax - 10, y.Y + (y.H - 28) / 2, 10, 28, false, true, y.XMax - 10, y.Y, y.XMax, y.YMax, true);
                            c.Bg(gL, y.X, y.Y + (y.H - 24) / 2, 10, 24, false, true, y.X, y.Y, y.X + 10, y.YMax, true);
                            c.Bg(gB, y.X + (y.W - 30) / 2, y.YMax - 11, 30, 11, true, false, y.X, y.YMax - 11, y.XMax, y.YMax, true);
                            c.Bg(gT, y.X + (y.W - 26) / 2, y.Y, 26, 10, true, false, y.X, y.Y, y.XMax, y.Y + 10, true);
                            c.NoClip();
                        });
                        c.Op = 1f;
                    }
                    break;
                case "kinetic":
                    {
                        RR pn = b.Grow(-4);
                        if (fx) { c.ShadowOut(b, 0, 0, 17, 0, Rg(94, 139, 240, .55f)); c.ShadowIn(pn, 0, 0, 17, 0, Rg(94, 139, 240, .3f)); c.Border(b, 4, Hx("#5e8bf0")); }
                        if (baseP)
                        {
                            // The band is 20 wider than pn on each side and inset 2 at top and
                            // bottom. FrameFx for kinetic uses the same L = pn.W + 40 and starts
                            // it at pn.X − 20.
                            RR band = new RR(pn.X - 20, pn.Y + 2, pn.W + 40, pn.H - 4, b.R);
                            var bs = Rg(140, 190, 255, .7f);
                            c.Clip(pn);
                            c.Op = restA;
                            // Two 5-high strips at the band's top and bottom. Fx gets solid masks;
                            // All gets a 135-degree sweep lit from 6 to 9 of 18, matching
                            // FrameFx's StripeP and On values.
                            if (part == LookPart.Fx) { BandMask(c, new RR(band.X, band.Y, band.W, 5, 0), bs); BandMask(c, new RR(band.X, band.YMax - 5, band.W, 5, 0), bs); }
                            else { var sweep = LookGrad.Lin(135, true).S(LC.None, 0, 6).S(bs, 6, 9).S(LC.None, 9, 18); c.Bg(sweep, band.X, band.Y, band.W, 5, false, false, band.X, band.Y, band.XMax, band.Y + 5, true); c.Bg(sweep, band.X, band.YMax - 5, band.W, 5, false, false, band.X, band.YMax - 5, band.XMax, band.YMax, true); }
                            c.Op = 1f; c.NoClip();
                        }
                        break;
                    }
                case "gilded":
                    if (fx)
                    {
                        c.ShadowOut(b, 0, 0, 23, 0, Rg(255, 206, 74, .5f));
                        // Two inset lines, 7 and then 5, with the second drawn over the first.
                        c.ShadowIn(b, 0, 0, 0, 7, Hx("#a9791f")); c.ShadowIn(b, 0, 0, 0, 5, Hx("#ffce4a"));
                        RR pn = Inherit(b, -3);
                        var gold = LookGrad.Lin(120, false).S(Hx("#7a5a12")).S(Hx("#ffe8a0")).S(Hx("#a9791f")).S(Hx("#ffe8a0")).S(Hx("#7a5a12"));
                        // Clipping to b shrunk by 3 and cutting 5 inward leaves a 5-wide gold
                        // ring.
                        c.Clip(pn); c.Cut(pn.Grow(-5)); BgBox(c, gold, pn); c.NoClip();
                        var red = LookGrad.Rad().CircleFar().S(Hx("#ff5d6c"), 3).S(Hx("#7a1f28"), 4.4f).S(LC.None, 5.6f);
                        var gem = LookGrad.Rad().CircleFar().S(Hx("#7cf0ff"), 3).S(Hx("#1f5a7a"), 4.4f).S(LC.None, 5.6f);
                        // Parameter order is tl, tr, bl, br, so red lands top-left and
                        // bottom-right and gem the other two.
                        DropShadow(c, 3, Rg(255, 230, 150, .7f), () => { c.Clip(b); Corners(c, b, 18, red, gem, gem, red); c.NoClip(); });
                    }
                    break;
                case "glitch":
                    if (fx)
                    {
                        c.ShadowOut(b, 0, 0, 17, 0, Rg(150, 180, 255, .4f));
                        c.Border(b, 4, Hx("#d3e8ff"));
                        RR pn = Pseudo(b, 4, -3);
                        c.Clip(pn);
                        // A faint white 1-unit stripe at 3–4 across the window.
                        c.Bg(LookGrad.Lin(0, true).S(LC.None, 0, 3).S(Rg(255, 255, 255, .08f), 3, 4), pn.X, pn.Y, pn.W, pn.H, false, false, pn.X, pn.Y, pn.XMax, pn.YMax, true);
                        c.NoClip();
                        // Two coloured inner shadows whose first offset arguments are −3 and +3.
                        c.ShadowIn(pn, -3, 0, 0, 0, Rg(0, 200, 255, .4f));
                        c.ShadowIn(pn, 3, 0, 0, 0, Rg(255, 0, 80, .4f));
                    }
                    if (baseP)
                    {
                        c.Op = restA;
                        // The base layer is two outer shadows offset by −2 and +2 at restA.
                        // FrameFx gives this style Mode 5 with six jitter values.
                        c.ShadowOut(b, -2, 0, 0, 0, Rg(0, 200, 255, .6f));
                        c.ShadowOut(b, 2, 0, 0, 0, Rg(255, 0, 80, .6f));
                        c.Op = 1f;
                    }
                    break;
                case "bioform":
                    if (fx) { c.ShadowOut(b, 0, 0, 20, 0, Rg(52, 217, 154, .35f)); c.ShadowIn(b, 0, 0, 0, 3, Rg(52, 217, 154, .5f)); Art(c, "bioform", b, 0, Rg(52, 217, 154, .5f), 4); }
                    break;
                case "lace":
                    if (fx)
                    {
                        // FrameGap used as the radius 12.
                        RR pn = b.WithR(FrameGap);
                        var cr = Hx("#9fd0ff");
                        c.Border(pn, 1.5f, Rg(159, 208, 255, .5f));
                        // Pseudo with 1.5 and 3 gives a net grow of 1.5.
                        RR w1 = Pseudo(pn, 1.5f, 3);
                        var h1 = LookGrad.Lin(90, true).S(cr, 0, 4).S(LC.None, 4, 10);
                        var v1 = LookGrad.Lin(0, true).S(cr, 0, 4).S(LC.None, 4, 10);
                        DropShadow(c, 4, cr, () => { c.Clip(w1); EdgeStrips(c, w1, 4.5f, h1, v1); c.NoClip(); });
                        // A net grow of 6.5 for the second, fainter ring of strips.
                        RR w2 = Pseudo(pn, 1.5f, 8);
                        var h2 = LookGrad.Lin(90, true).S(cr, 0, 2).S(LC.None, 2, 8);
                        var v2 = LookGrad.Lin(0, true).S(cr, 0, 2).S(LC.None, 2, 8);
                        // Leaves clip and opacity 0.45 set; the next line clears them.
                        c.Op = .45f; c.Clip(w2); EdgeStrips(c, w2, 2, h2, v2);
                    }
                    // Runs for every part, so the clip and opacity set above never outlive this
                    // case.
                    c.NoClip(); c.Op = 1f;
                    break;
                case "shatter":
                    {
                        if (fx)
                        {
                            RR pn = b.WithR(10);
                            var cr = Hx("#cfe4ff");
                            c.Clip(pn);
                            // Three thin crack lines at 115, 28 and 160 degrees, each about one
                            // stop-unit wide; FrameRadius supplies the position 22 here.
                            BgBox(c, LookGrad.Lin(115).P(LC.None, FrameRadius).P(Rg(207, 228, 255, .35f), 22.5f).P(LC.None, 23.5f), pn, true);
                            BgBox(c, LookGrad.Lin(28).P(LC.None, 66).P(Rg(207, 228, 255, .4f), 66.5f).P(LC.None, 67.5f), pn, true);
                            BgBox(c, LookGrad.Lin(160).P(LC.None, 42).P(Rg(207, 228, 255, .5f), 42.5f).P(LC.None, 43.5f), pn, true);
                            c.NoClip();
                            c.Border(pn, 3.5f, cr);
                        }
                        break;
                    }
                case "scanline":
                    {
                        // The window is 5 inside the radius-10 frame.
                        RR pn = b.WithR(10), win = pn.Grow(-5);
                        if (fx) { c.ShadowOut(pn, 0, 0, 23, 0, Hx("#46e08a66")); c.ShadowIn(win, 0, 0, 0, 2, Hx("#0a3a22")); c.Border(pn, 5, Hx("#46e08a")); }
                        if (baseP)
                        {
                            RR band = new RR(win.X, win.Y, win.W, win.H, pn.R);
                            var scan = Rg(70, 224, 138, .6f);
                            c.Clip(win);
                            c.Op = restA;
                            // Cutting 10 inward keeps the stripes to a 10-wide ring. Fx gets a
                            // solid mask. All gets stripes lit 0–2 of 5, which match FrameFx's
                            // StripeP 5 and On 0–2, phased from the same window.
                            if (part == LookPart.Fx) { c.Cut(band.Grow(-10)); BandMask(c, band, scan); }
                            else { c.Cut(band.Grow(-10)); c.Bg(LookGrad.Lin(180, true).S(scan, 0, 2).S(LC.None, 2, 5), band.X, band.Y, band.W, band.H, false, false, band.X, band.Y, band.XMax, band.YMax, true); }
                            c.Op = 1f; c.NoClip();
                        }
                        break;
                    }
                case "dune":
                    if (fx)
                    {
                        RR pn = b.WithR(10), win = pn.Grow(-3.5f);
                        c.Border(pn, 3.5f, Hx("#e0a24a"));
                        // Dunes fill the bottom 26% of the window; a window height of 200 gives
                        // 52.
                        float dh = win.H * .26f;
                        RR icon = new RR(win.X, win.YMax - dh, win.W, dh, 0);
                        c.Clip(win);
                        BgBox(c, LookGrad.Rad().EllipsePx(80, 20).AtPct(92, 100).S(Rg(240, 190, 110, .4f)).P(LC.None, 70), icon);
                        BgBox(c, LookGrad.Rad().EllipsePx(120, 32).AtPct(68, 100).S(Rg(190, 130, 50, .45f)).P(LC.None, 70), icon);
                        // The third dune is centred at FrameRadius, that is 22%, across the strip.
                        BgBox(c, LookGrad.Rad().EllipsePx(90, 26).AtPct(FrameRadius, 100).S(Rg(224, 162, 74, .5f)).P(LC.None, 70), icon);
                        c.NoClip();
                    }
                    break;
                case "coil":
                    if (fx)
                    {
                        RR pn = b.WithR(FrameGap), win = pn.Grow(-4);
                        c.Border(pn, 4, Hx("#d08a3c"));
                        var col = Hx("#e8a860");
                        // Radial stops: 0–1.6 solid, 1.6–3 faint, then transparent up to 12.
                        var spr = LookGrad.Rad(true).CircleFar().AtPctPx(50, 6).S(col, 0, 1.6f).S(Rg(232, 168, 96, .25f), 1.6f, 3).S(LC.None, 3, FrameGap);
                        // The coils leave 8% of the window height free at the top and bottom.
                        float top = win.Y + win.H * .08f, bot = win.YMax - win.H * .08f;
                        // Columns 9 wide straddle the window edges: the left runs from win.X − 5
                        // to win.X + 4, the right from win.XMax − 4 to win.XMax + 5.
                        RR left = new RR(win.X - 5, top, 9, bot - top, pn.R), right = new RR(win.XMax - 4, top, 9, bot - top, pn.R);
                        c.Clip(left); c.Bg(spr, left.X, left.Y, 9, FrameGap, true, true, left.X, left.Y, left.XMax, left.YMax, true); c.NoClip();
                        c.Clip(right); c.Bg(spr, right.X, right.Y, 9, FrameGap, true, true, right.X, right.Y, right.XMax, right.YMax, true); c.NoClip();
                    }
                    break;
                case "starfld":
                    {
                        RR pn = b.WithR(10);
                        if (fx) c.Border(pn, 3.5f, Hx("#4a5c9c"));
                        if (baseP)
                        {
                            // A net grow of 0.5 past the 3.5 stroke, with the radius set to 12.
                            RR win = Pseudo(pn, 3.5f, 4).WithR(FrameGap);
                            c.Op = restA;
                            c.Clip(win);
                            Dot(c, win, 1.2f, 96, 55, Hx("#ffffff")); Dot(c, win, 1.2f, 4, 50, Hx("#9fd0ff")); Dot(c, win, 1.2f, 50, 4, Hx("#c9a3ff"));
                            // FrameGap supplies the percent value 12 for two dot positions.
                            Dot(c, win, 1.0f, 86, 92, Hx("#ffffff")); Dot(c, win, 1.6f, FrameGap, 88, Hx("#ffd23f")); Dot(c, win, 1.0f, 90, 8, Hx("#9fd0ff")); Dot(c, win, 1.5f, 8, FrameGap, Hx("#ffffff"));
                            c.NoClip(); c.Op = 1f;
                        }
                        break;
                    }
                case "brutal":
                    if (fx)
                    {
                        RR pn = b.WithR(8);
                        var cr = Hx("#8a94a4");
                        c.ShadowIn(pn.Grow(-6), 0, 0, 0, 3, Hx("#3a424e"));
                        c.Border(pn, 6, cr);
                        // Pseudo with 6 and 9 grows pn by 3, so the brackets overlap the stroke.
                        RR win = Pseudo(pn, 6, 9);
                        c.Clip(win);
                        // Two bars meeting at the bottom-right corner form an L; the next pair
                        // does the same at the top-left.
                        c.Fill(new RR(win.XMax - 9, win.YMax - 26, 9, 26, 0), cr);
                        c.Fill(new RR(win.XMax - 26, win.YMax - 9, 26, 9, 0), cr);
                        c.Fill(new RR(win.X, win.Y, 9, 26, 0), cr);
                        c.Fill(new RR(win.X, win.Y, 26, 9, 0), cr);
                        c.NoClip();
                    }
                    break;
                case "ink":
                    {
                        if (fx)
                        {
                            RR pn = b.WithR(FrameGap);
                            c.ShadowOut(pn, 0, 0, 0, 7, Rg(220, 235, 255, .85f));
                            c.ShadowOut(pn, 0, 0, 0, 3.5f, Hx("#0d1420"));
                            // pn grown by 7 on each side with radius 14.
                            RR dub = new RR(pn.X - 7, pn.Y - 7, pn.W + 14, pn.H + 14, 14);
                            // Rotates −0.7 about the centre. ResetXf follows straight after so
                            // nothing later inherits the tilt.
                            c.Rotate(-.7f, dub.Cx, dub.Cy);
                            // The inner edge of the ring uses uneven insets, so the stroke width
                            // varies around the frame.
                            c.Ring(dub, dub.Inset(4, 4, 1.5f, 6), Rg(220, 235, 255, .5f));
                            c.ResetXf();
                        }
                    }
                    break;
                case "pulse":
                    {
                        RR pn = b.WithR(FrameGap);
                        var col = Hx("#7cf0c0");
                        if (fx) { c.ShadowOut(pn, 0, 0, 6, 0, Rg(124, 240, 192, .35f)); c.Border(pn, 3.5f, col); }
                        if (baseP)
                        {
                            // The base glows use FrameMargin (34) and 18 at restA; FrameFx gives
                            // pulse alpha 0 to 1 with a resting alpha of 0.5.
                            c.Op = restA; c.ShadowOut(pn, 0, 0, FrameMargin, 0, Rg(124, 240, 192, .35f)); c.ShadowOut(pn, 0, 0, 18, 0, Rg(124, 240, 192, .8f));
                            c.Op = 1f;
                        }
                        break;
                    }
                case "ticker":
                    {
                        RR pn = b.WithR(10);
                        var hi = Hx("#ffd23f");
                        if (fx) c.Border(pn, 1.5f, Rg(255, 210, 63, .45f));
                        if (baseP)
                        {
                            // A net grow of 1.5.
                            RR w = Pseudo(pn, 1.5f, 3);
                            // Colour for 0–10, then transparent to 19. FrameFx makes ticker step
                            // through at least 2 levels between alpha 1 and 0.4.
                            var h = LookGrad.Lin(90, true).S(hi, 0, 10).S(LC.None, 10, 19);
                            var v = LookGrad.Lin(0, true).S(hi, 0, 10).S(LC.None, 10, 19);
                            c.Op = restA;
                            DropShadow(c, 5, hi, () => { c.Clip(w); EdgeStrips(c, w, 5, h, v); c.NoClip(); });
                            c.Op = 1f;
                        }
                        break;
                    }
            }
            // Several cases leave clip, filter, transform or opacity changed, so everything is
            // reset for the caller.
            c.NoClip(); c.NoFilter(); c.ResetXf(); c.Op = 1f;
        }
        /// <summary>
        /// Works like Fall, but with an elliptical radius of r on both axes and a fade from the
        /// colour straight to transparent. The painted square again has half-size r + 2.
        /// </summary>
        private static void Dot(LookCanvas c, RR b, float r, float xPct, float yPct, LC col)
        {
            var g = LookGrad.Rad().EllipsePx(r, r).AtPct(xPct, yPct).S(col).S(LC.None);
            float cx = b.X + b.W * xPct / 100, cy = b.Y + b.H * yPct / 100, pad = r + 2;
            c.Bg(g, b.X, b.Y, b.W, b.H, false, false, cx - pad, cy - pad, cx + pad, cy + pad, true);
        }
        /// <summary>solid mask for dynamic bands</summary>
        private static void BandMask(LookCanvas c, RR band, LC col) => c.Fill(new RR(band.X, band.Y, band.W, band.H, 0), col);

        /// <summary>
        /// Looks up the SVG art for the style; if there is none, nothing is drawn. A width above 0
        /// overrides the art's own width. A blur above 0 wraps the draw in DropShadow, so SvgBorder
        /// runs twice.
        /// </summary>
        private static void Art(LookCanvas c, string style, RR box, float grow, LC shadow, float blur, float width = 0)
        {
            var art = CardLookData.Art(style); if (art == null) return;
            // Callers pass grow 0, so b is the box itself with its radius.
            var p = art.Parsed; RR b = Inherit(box, grow);
            float w = width > 0f ? width : art.Width;
            if (blur > 0)
            {
                DropShadow(c, blur, shadow, () =>
                {
                    c.SvgBorder(p, b.X, b.Y, b.W, b.H, art.Slice, w, art.Round);
                });
            }
            else c.SvgBorder(p, b.X, b.Y, b.W, b.H, art.Slice, w, art.Round);
        }

        /// <summary>dynamic effect of a frame style</summary>
        public static LookFx FrameFx(CardLookSpec s, RR box)
        {
            // A null spec gets NoFx.
            if (s == null) return LookFx.NoFx;
            // The period defaults to 1 second when AnimSec is 0 or below.
            float per = s.AnimSec > 0 ? s.AnimSec : 1;
            switch (s.Style)
            {
                // Alpha swings from 1 down to 0.45 and rests at 1.
                case "gxpulse": return new LookFx { Mode = 1, Period = per, A0 = 1, A1 = .45f, RestAlpha = 1 };
                case "holo": return new LookFx { Mode = 2, Period = per };
                case "neon": return new LookFx { Mode = 1, Period = per, A0 = 0, A1 = 1, RestAlpha = .5f };
                // Steps is at least 2, even if the spec asks for fewer.
                case "volt": return new LookFx { Mode = 1, Period = per, A0 = 0, A1 = 1, Steps = Mathf.Max(2, s.Steps), RestAlpha = .5f };
                case "plasma": return new LookFx { Mode = 2, Period = per };
                // The effect centre is the frame box centre.
                case "voidf": return new LookFx { Mode = 4, Period = per, Cx = box.Cx, Cy = box.Cy };
                // Steps is at least 3; Jit holds six offsets.
                case "glitch": return new LookFx { Mode = 5, Period = per, Steps = Mathf.Max(3, s.Steps), Jit = new[] { 0f, 0f, -1.5f, .5f, 1f, 1.5f } };
                // starfld runs at twice the base period.
                case "starfld": return new LookFx { Mode = 1, Period = per * 2, A0 = .5f, A1 = 1, RestAlpha = .75f };
                case "pulse": return new LookFx { Mode = 1, Period = per, A0 = 0, A1 = 1, RestAlpha = .5f };
                case "ticker": return new LookFx { Mode = 1, Period = per, A0 = 1, A1 = .4f, Steps = Mathf.Max(2, s.Steps), RestAlpha = 1 };
                case "thermal":
                    {
                        // Mirrors Frame's thermal band bottom. With CardFrameBox, pn's bottom is
                        // 306, so Phase0 is 319.
                        RR pn = box.Grow(-4);
                        float off = pn.YMax + 13;
                        return new LookFx
                        {
                            Mode = 3, Period = per,
                            Nx = 0, Ny = -1, StripeP = 9, Phase0 = off,
                            On0 = 6, On1 = 9, Speed = 15f / per
                        };
                    }
                case "kinetic":
                    {
                        // L equals the width of Frame's kinetic band.
                        RR pn = box.Grow(-4); float L = pn.W + 40;
                        // This is the square root of one half, the unit vector at 45 degrees.
                        float ux = 0.70710677f, uy = 0.70710677f;
                        // span is the band length plus the 5-unit strip height, projected onto the
                        // direction.
                        float span = ux * (L + 5);
                        // (x0, y0) is the centre of the top strip moved back by half the span
                        // along the direction. With CardFrameBox: L 318, span ≈ 228.4, x0 ≈
                        // 109.25, y0 ≈ 19.75.
                        float x0 = pn.X - 20 + L * .5f - ux * span * .5f;
                        float y0 = pn.Y + 2 + 2.5f - uy * span * .5f;
                        return new LookFx
                        {
                            Mode = 3, Period = per,
                            Nx = ux, Ny = uy, StripeP = 18, Phase0 = -(x0 * ux + y0 * uy),
                            On0 = 6, On1 = 9, Speed = 18f / per * ux
                        };
                    }
                case "scanline":
                    {
                        // The same window Frame's scanline uses, so the phase lines up with the
                        // painted stripes.
                        var win = box.WithR(10).Grow(-5);
                        return new LookFx
                        {
                            Mode = 3, Period = per,
                            Nx = 0, Ny = 1, StripeP = 5, Phase0 = -win.Y,
                            On0 = 0, On1 = 2, Speed = 40f / per
                        };
                    }
            }
            // Every other style, including all gx styles other than gxpulse, gets NoFx.
            return LookFx.NoFx;
        }

        /// <summary>does this look need a dynamic loop? (card preview / story gating)</summary>
        public static bool Animated(CardLookSpec s)
        {
            // A null spec is never animated.
            if (s == null) return false;
            // Frames count as animated when FrameFx, run against the fixed CardFrameBox, returns a
            // nonzero Mode.
            if (s.Kind == "frame") return FrameFx(s, CardFrameBox).Mode != 0;
            // Among other kinds only holo borders qualify, matching BorderFx; finish kinds return
            // false here even when Finish sets a pulse or sheet.
            return s.Kind == "border" && s.Style == "holo";
        }
    }
}
