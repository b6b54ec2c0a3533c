/*
 * Paints a card's front (Paint) and back (PaintBack) onto a Canvas2D in one of two passes. The
 * colour pass draws what the player sees. The mask pass (mask true) fills the same shapes with the
 * M_ colours, so the shader can read metal, foil and height per pixel, and it puts solid ink
 * blocks where text would go. Paint works from the bottom up: coat, body, frame, border, header,
 * window, plate, stat chips, record, keys and foot. It stops after the keys when the inspect
 * window is shown. PaintBack takes its boxes from CardBackGeo and its words from a CardBackLook.
 * PaintKeys serves both front paths.
 */
using System;
using UnityEngine;
using Buddies.Cards.Art;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>The two faces, painted into a 380 x 684 canvas. The mask pass paints the same
    /// shapes in mask colours (r metal, g foil, b height) for the card's shader.</summary>
    public static partial class CardPainter
    {
        // mask colours
        static readonly Color M_COAT = Mk(0.55f, 0.10f, 0.55f);
        /// <summary>
        /// The rail colour has the most metal and height. Frames, borders, keys and every raised
        /// ring on both faces use it in the mask pass.
        /// </summary>
        static readonly Color M_RAIL = Mk(0.80f, 0.05f, 0.90f);
        static readonly Color M_PANEL = Mk(0.05f, 0.00f, 0.35f);
        static readonly Color M_WINDOW = Mk(0f, 0f, 0.20f);
        static readonly Color M_INK = Mk(0.20f, 0f, 0.70f);
        /// <summary>
        /// The two ends of the body panel's vertical gradient in the colour pass, top then bottom.
        /// </summary>
        static readonly Color BODY_TOP = CardFacts.Hex("#0f1d33");
        static readonly Color BODY_BOT = CardFacts.Hex("#070e1b");
        static readonly Color COAT = CardFacts.Hex("#0b1526");
        /// <summary>
        /// The order must match the value array built in Paint (hp, atk, def, spd, int, spr). Each
        /// key also picks its chip ink and is compared with the art's dominant stat.
        /// </summary>
        static readonly string[] STAT_KEYS = { "hp", "atk", "def", "spd", "int", "spr" };

        /// <summary>The front: the frame, the header, the window with its still (or its art), the
        /// plate, the stat chips, the record and the button deck.</summary>
        public static void Paint(Canvas2D c, CardFacts f, bool mask, Look look)
        {
            // A null canvas or null facts paints nothing and leaves the canvas as it was.
            if (c == null || f == null) return;
            // Every font size below is multiplied by k. Shapes and positions are in canvas units
            // and are not scaled.
            float k = K;
            Color rc = f.Rc;

            // the coat and the body panel
            if (mask)
            {
                c.FillRoundRect(0f, 0f, W, H, 18f, M_COAT);
                // The body's green (foil) channel follows the card's foil kind through FoilOf.
                // Kind 0 gives 0.1 and kind 7 gives 7/7·0.8+0.1 = 0.9.
                c.FillRoundRect(Body.x, Body.y, Body.width, Body.height, 10f, Mk(0.05f, FoilOf(f), 0.35f));
            }
            else
            {
                c.FillRoundRect(0f, 0f, W, H, 18f, COAT);
                // A vertical gradient from BODY_TOP to BODY_BOT, inside the coat's 18-radius
                // corners.
                c.FillRoundRectV(Body.x, Body.y, Body.width, Body.height, 10f, BODY_TOP, BODY_BOT);
            }

            // the frame: the worn one, else the rarity's own shell
            if (look.FrameTex != null)
                c.DrawImage(look.FrameTex, look.FrameRect.x, look.FrameRect.y, look.FrameRect.width, look.FrameRect.height,
                    mask ? M_RAIL : Color.white, true, true, null, mask);
            else
            {
                // A frame that the card wears wins. Otherwise the tier's shell is used. A texture
                // 8 pixels wide or less counts as no shell, and plain rails are drawn instead.
                Texture2D t = Frame(f.Tier);
                if (t != null && t.width > 8) OpenFrame(c, t, mask ? M_RAIL : Color.white, mask);
                else
                {
                    // No shell art: the rails in the rarity's ink.
                    Color rail = mask ? M_RAIL : Aa(rc, 0.85f);
                    // The top bar, full width and BT tall.
                    c.FillRoundRect(0f, 0f, W, BT, 18f, rail);
                    // The side rails start 10 above the top bar's lower edge, so they overlap it
                    // and no gap shows under its rounded corners.
                    c.FillRect(0f, BT - 10f, BL, H - BT - 8f, rail);
                    c.FillRect(W - BR, BT - 10f, BR, H - BT - 8f, rail);
                    // The bottom bar closes the frame, over the lower ends of the side rails.
                    c.FillRoundRect(0f, H - BB, W, BB, 18f, rail);
                }
            }
            // The border goes on after the frame so it lies over it. In the mask pass it is tinted
            // as rail.
            if (look.BorderTex != null)
                c.DrawImage(look.BorderTex, look.BorderRect.x, look.BorderRect.y, look.BorderRect.width, look.BorderRect.height,
                    mask ? M_RAIL : Color.white, true, true, null, mask);

            // the header: the name (its nickname first), the rarity and the serial
            string name = !string.IsNullOrEmpty(look.Nick) ? look.Nick.ToUpperInvariant() : BuddyName(f);
            // The mask has no text, so one ink block 300 wide covers the whole name row.
            if (mask) c.FillRect(40f, 20f, 300f, 34f, M_INK);
            else
            {
                // The name's size is fitted with FitSize from 22·k against a 250-wide room, with
                // 12 passed as the floor. It is then centred at y 37.
                float ns = c.FitSize(name, 22f * k, 250f, 12f, FontStyle.Bold);
                c.FillText(name, W / 2f, 37f, ns, INK, TextAnchor.MiddleCenter, FontStyle.Bold);
                // Two tier gems flank the name, each 44 in from its edge.
                Gem(c, 44f, 37f, 8f, f.Tier, rc);
                Gem(c, W - 44f, 37f, 8f, f.Tier, rc);
                // A row with no rarity reads COMMON.
                c.FillText((f.Row.Rarity ?? "Common").ToUpperInvariant(), W / 2f, 82f, 10.5f * k, rc, TextAnchor.MiddleCenter, FontStyle.Bold);
            }

            // the window
            Rect win = look.InspectWin ? InspectWindow : Window;
            // In the mask the window is a low, flat recess with no metal or foil.
            if (mask) c.FillRoundRect(win.x, win.y, win.width, win.height, 10f, M_WINDOW);
            else
            {
                c.FillRoundRect(win.x, win.y, win.width, win.height, 10f, CardFacts.Hex("#050b16"));
                // A baked still wins over the vector art. The art is only drawn when there is no
                // still and the SVG text is not empty.
                if (look.Still != null)
                {
                    // CoverUv gives the source rectangle that fills the window's shape with the
                    // still.
                    Rect uv = CoverUv(look.Still, win);
                    c.DrawImage(look.Still, win.x, win.y, win.width, win.height, Color.white, StillSrgb(look.Still), false, uv);
                }
                else if (f.Art != null && !string.IsNullOrEmpty(f.Art.Svg))
                {
                    // The art is a square 16 smaller than the window's short side, so it keeps 8
                    // on each side. A 300 x 220 window gives a 204 square centred in it.
                    float side = Mathf.Min(win.width, win.height) - 16f;
                    CardArtCanvas.Draw(c, f.Art.Svg, win.center.x - side / 2f, win.center.y - side / 2f, side, side);
                }
                // The outline is drawn after the picture so the picture cannot cover it.
                c.StrokeRoundRect(win.x, win.y, win.width, win.height, 10f, Aa(rc, 0.6f), 1.4f);
                // Four corner brackets sit 4 outside the window. The two sign arguments turn each
                // bracket toward the window: +1 for the left or top side, -1 for the right or
                // bottom side.
                Bracket(c, win.x - 4f, win.y - 4f, 1f, 1f, rc);
                Bracket(c, win.xMax + 4f, win.y - 4f, -1f, 1f, rc);
                Bracket(c, win.x - 4f, win.yMax + 4f, 1f, -1f, rc);
                Bracket(c, win.xMax + 4f, win.yMax + 4f, -1f, -1f, rc);
                // While the buddy is awake, a teal ring 2 outside the window marks it.
                if (look.Waking) c.StrokeRoundRect(win.x - 2f, win.y - 2f, win.width + 4f, win.height + 4f, 12f, Aa(TEAL, 0.8f), 2.2f);
            }
            // The inspect window fills the card's middle. Only the keys follow it, and PaintKeys
            // shows just the inspect key there. The plate, chips, record, seed and home band are
            // not painted.
            if (look.InspectWin) { PaintKeys(c, f, mask, look, k); return; }

            // the plate: its class, its flavour
            Rect plate = new Rect(38f, 312f, 304f, 92f);
            // In the mask the plate is a low panel with no foil.
            if (mask) c.FillRoundRect(plate.x, plate.y, plate.width, plate.height, 8f, M_PANEL);
            else
            {
                Plate(c, plate, rc);
                // The class line is the classification, or BUDDY when it is empty, plus the form
                // factor when there is one. For example: "BEAST  -  QUADRUPED".
                string cls = ((f.Row.Classification ?? "").Length > 0 ? f.Row.Classification : "BUDDY").ToUpperInvariant()
                    + (f.E != null && !string.IsNullOrEmpty(f.E.FormFactor) ? "  -  " + f.E.FormFactor.ToUpperInvariant() : "");
                // Only species cards with a stage word add it as a third part.
                if (f.Species && f.StageWord.Length > 0) cls += "  -  " + f.StageWord;
                c.FillText(cls, plate.x + 10f, plate.y + 8f, 9.5f * k, SOFT, TextAnchor.MiddleLeft, FontStyle.Bold);
                // The flavour wraps to the plate's width less 10 on each side. A null flavour
                // prints nothing.
                c.FillText(f.Flavour ?? "", plate.x + 10f, plate.y + 24f, 10f * k, DIM, TextAnchor.UpperLeft, FontStyle.Normal, plate.width - 20f);
                // The custody or vale note sits in green near the plate's bottom edge, and only
                // when it is set.
                if (!string.IsNullOrEmpty(f.Now))
                    c.FillText(f.Now, plate.x + 10f, plate.yMax - 12f, 9f * k, GREEN, TextAnchor.MiddleLeft);
            }

            // the six stats as chips
            if (f.E != null && f.E.Stats != null)
            {
                // Read in STAT_KEYS order, so chip i and key i always describe the same stat.
                int[] v = { f.E.Stats.Hp, f.E.Stats.Atk, f.E.Stats.Def, f.E.Stats.Spd, f.E.Stats.Int, f.E.Stats.Spr };
                string[] chips = new string[6];
                for (int i = 0; i < 6; i++) chips[i] = DomLabel(STAT_KEYS[i]) + " " + v[i];
                float[] cw = new float[6];
                float fs = 9.5f * k, pad = 12f, gap = 4f;
                // In the colour pass ChipsW measures the chips into cw, and the row width comes
                // from it less one gap. The mask uses a fixed row of 300, since six 46-wide blocks
                // with five 4 gaps come to 296.
                float total = mask ? 300f : ChipsW(c, chips, cw, fs, pad, gap, 0f) - gap;
                // The row is centred on the card. With W 380 and a mask total of 300, x starts at
                // 40.
                float x = W / 2f - total / 2f, y = 414f;
                for (int i = 0; i < 6; i++)
                {
                    // The mask's chips are all 46 wide. The colour pass uses each chip's measured
                    // width.
                    float w = mask ? 46f : cw[i];
                    if (mask) c.FillRoundRect(x, y, w, 20f, 10f, M_INK);
                    else
                    {
                        Color ink = CardFacts.StatInk(STAT_KEYS[i]);
                        // The dominant stat's chip gets a stronger fill and stroke and white text.
                        // The others are drawn in their own ink at lower alpha.
                        bool dom = f.Art != null && f.Art.Dom != null && f.Art.Dom.Key == STAT_KEYS[i];
                        c.FillRoundRect(x, y, w, 20f, 10f, Aa(ink, dom ? 0.32f : 0.14f));
                        c.StrokeRoundRect(x, y, w, 20f, 10f, Aa(ink, dom ? 0.9f : 0.45f), 1f);
                        c.FillText(chips[i], x + w / 2f, y + 10f, fs, dom ? Color.white : ink, TextAnchor.MiddleCenter, FontStyle.Bold);
                    }
                    // Each step moves past the chip and one gap. The next chip's x depends on this
                    // order.
                    x += w + gap;
                }
            }

            // the record: level, wins and losses, days
            if (!mask)
            {
                // Day takes a plural except at exactly one. For example: "LV 5   3 W  1 L   1
                // DAY".
                string rec = "LV " + f.Level + "   " + f.Wins + " W  " + f.Losses + " L   " + f.Days + (f.Days == 1 ? " DAY" : " DAYS");
                c.FillText(rec, W / 2f, 452f, 10f * k, KEY, TextAnchor.MiddleCenter, FontStyle.Bold);
                // A negative bond hides the bar. Otherwise the 200-wide track is filled by the
                // bond clamped to 0..1, so 0.25 fills 50.
                if (f.BondNow >= 0f)
                {
                    float bw = 200f, bx = W / 2f - bw / 2f;
                    c.FillRoundRect(bx, 468f, bw, 6f, 3f, Aa(LOVE, 0.2f));
                    c.FillRoundRect(bx, 468f, bw * Mathf.Clamp01(f.BondNow), 6f, 3f, LOVE);
                }
                c.FillText(f.Serial, W / 2f, 494f, 9f * k, DIM, TextAnchor.MiddleCenter);
            }

            // The keys are painted in both passes, so they get their rail relief in the mask.
            PaintKeys(c, f, mask, look, k);

            // the foot: the seed either side of the hub, the home badge
            if (!mask) SeedHalves(c, f.Row.Id, Aa(DIM, 0.7f));
            // The home band is painted in both passes, whatever Away says.
            PaintHomeBand(c, f.Away, mask);
        }

        /// <summary>
        /// Draws the round keys in ButtonRect's places for the open or shut layout. With NoKeys,
        /// only keys whose bit is set in KeysMask appear. In the inspect window only the inspect
        /// key appears. The mask pass fills one rail disc per key.
        /// </summary>
        static void PaintKeys(Canvas2D c, CardFacts f, bool mask, Look look, float k)
        {
            for (int b = 0; b < NBTN; b++)
            {
                if (look.NoKeys && (look.KeysMask & (1 << b)) == 0) continue;
                if (look.InspectWin && b != BTN_INSPECT) continue;
                Rect r = ButtonRect(b, look.Open);
                float cx = r.center.x, cy = r.center.y, rad = r.width / 2f;
                if (mask) { c.FillCircle(cx, cy, rad, M_RAIL); continue; }
                // A key is lit gold when it is pressed, or when it is the wake key while awake, or
                // the inspect key while inspecting.
                bool on = look.Pressed == b || (b == BTN_WAKE && look.Waking) || (b == BTN_INSPECT && look.Inspect);
                // The battle key is dimmed when battle is not allowed. Dimming wins over being lit
                // when the ring colour is chosen.
                bool off = b == BTN_BATTLE && !look.CanBattle;
                Color ring = off ? Aa(DIM, 0.4f) : on ? GOLD : Aa(TEAL, 0.85f);
                // Three stacked discs: the lip 1.6 outside, the ring, and the navy face 2.4
                // inside.
                c.FillCircle(cx, cy, rad + 1.6f, BK_LIP);
                c.FillCircle(cx, cy, rad, Aa(ring, on ? 0.95f : 0.55f));
                c.FillCircle(cx, cy, rad - 2.4f, on ? Aa(BK_NAVY, 0.8f) : BK_NAVY);
                // While the card shows its flip mode, the expand key shows the rotate icon and a
                // FLIP label instead of its own.
                string icon = b == BTN_EXPAND && look.Flip ? "rotate" : BTN_ICON[b];
                Texture2D ic = UIKit.Icon(icon);
                // A missing icon is simply skipped. The label below is still drawn.
                if (ic != null) c.DrawImage(ic, cx - rad * 0.55f, cy - rad * 0.55f, rad * 1.1f, rad * 1.1f, off ? Aa(DIM, 0.5f) : INK);
                string label = b == BTN_EXPAND && look.Flip ? "FLIP" : BTN_LABEL[b];
                c.FillText(label, cx, r.yMax + 8f, 7.5f * k, off ? Aa(DIM, 0.5f) : SOFT, TextAnchor.MiddleCenter, FontStyle.Bold);
            }
        }

        /// <summary>The back: the rails, the strip (its panel's name and count, the shift keys and
        /// the dots), the head (portrait, name, class), the screen the panel is drawn into, and the
        /// keys in the bottom rail (flip, decorate, where it is).</summary>
        public static void PaintBack(Canvas2D c, CardFacts f, bool mask, Look look, CardBackLook back, float portR)
        {
            // A null canvas or null facts paints nothing.
            if (c == null || f == null) return;
            // A missing back look is replaced by a default one, so every field below can be read.
            if (back == null) back = new CardBackLook();
            float k = K;
            // Only the colour pass fits the strip's text, because the mask pass draws no text.
            if (!mask) FitStrip(c, k);
            Color rc = f.Rc;
            Color where = CardBack.WhereColor(back.Where);

            // the coat and its rails
            c.FillRoundRect(0f, 0f, W, H, 18f, mask ? M_COAT : COAT);
            if (look.BorderTex != null)
                c.DrawImage(look.BorderTex, look.BorderRect.x, look.BorderRect.y, look.BorderRect.width, look.BorderRect.height,
                    mask ? M_RAIL : Color.white, true, true, null, mask);
            // the screen: the panel is drawn over it live
            CardBackGeo.Box s = CardBackGeo.Screen;
            // The screen's lip is 1.5 larger on every side than the screen it frames. The back's
            // panels are drawn over this screen while running.
            c.FillRoundRect(s.X - 1.5f, s.Y - 1.5f, s.W + 3f, s.H + 3f, CardBackGeo.ScrR + 1.5f, mask ? M_RAIL : BK_LIP);
            c.FillRoundRect(s.X, s.Y, s.W, s.H, CardBackGeo.ScrR, mask ? M_WINDOW : BK_NAVY);

            // the strip: the shift keys round the name field, the dots below
            CardBackGeo.Box nm = CardBackGeo.Name;
            // The previous key is live only past the first panel, and the next key only before the
            // last.
            RailKey(c, mask, CardBackGeo.Prev, rc, -1, back.Panel > 0);
            RailKey(c, mask, CardBackGeo.Next, rc, 1, back.Panel < CardBackGeo.Panels - 1);
            if (mask) c.FillRoundRect(nm.X, nm.Y, nm.W, nm.H, nm.H / 2f, M_RAIL);
            else
            {
                c.FillRoundRect(nm.X, nm.Y, nm.W, nm.H, nm.H / 2f, BK_NAVY);
                c.StrokeRoundRect(nm.X, nm.Y, nm.W, nm.H, nm.H / 2f, Aa(rc, 0.55f), 1.2f);
                CardBackGeo.Box nr = CardBackGeo.NameRoom, cr = CardBackGeo.CountRoom;
                string pn = Txt.Say(back.PanelName ?? "");
                float ps = c.FitSize(pn, CardBackGeo.NameFs * k, nr.W, 8f, FontStyle.Bold);
                c.FillText(pn, nr.X, nr.Y + nr.H / 2f, ps, BK_KEYINK, TextAnchor.MiddleLeft, FontStyle.Bold);
                // The count text is looked up in BK_COUNT with the panel clamped to 0..9, so a
                // wild panel number still finds an entry.
                c.FillText(BK_COUNT[Mathf.Clamp(back.Panel, 0, 9)], cr.X + cr.W, cr.Y + cr.H / 2f, CardBackGeo.CountFs * k, DIM, TextAnchor.MiddleRight, FontStyle.Bold);
            }
            CardBackGeo.Box dots = CardBackGeo.Dots;
            c.FillRoundRect(dots.X, dots.Y, dots.W, dots.H, dots.H / 2f, mask ? M_RAIL : BK_LIP);
            // One dot for each panel. The current panel's dot is gold and the rest are dim; in the
            // mask all dots are ink.
            for (int i = 0; i < CardBackGeo.Panels; i++)
            {
                CardBackGeo.Box d = CardBackGeo.DotMark(i);
                bool on = i == back.Panel;
                c.FillCircle(d.X + d.W / 2f, d.Y + d.H / 2f, d.W / 2f, mask ? M_INK : on ? GOLD : Aa(DIM, 0.45f));
            }

            // the head: the portrait ring and the lines beside it
            float pr = portR > 0f ? portR : CardBackGeo.PortR;
            if (mask) c.FillCircle(CardBackGeo.PortCX, CardBackGeo.PortCY, pr + CardBackGeo.PortGlow, M_RAIL);
            else
            {
                c.FillCircle(CardBackGeo.PortCX, CardBackGeo.PortCY, pr + CardBackGeo.PortGlow, Aa(rc, 0.35f));
                c.FillCircle(CardBackGeo.PortCX, CardBackGeo.PortCY, pr, CardFacts.Hex("#050b16"));
                // The art fills a square 1.6 times the radius, centred on the ring.
                if (f.Art != null && !string.IsNullOrEmpty(f.Art.Svg))
                    CardArtCanvas.Draw(c, f.Art.Svg, CardBackGeo.PortCX - pr * 0.8f, CardBackGeo.PortCY - pr * 0.8f, pr * 1.6f, pr * 1.6f);
                c.StrokeCircle(CardBackGeo.PortCX, CardBackGeo.PortCY, pr, rc, 1.6f);
                // The name comes from the back look's name first, then the nickname, then the
                // buddy's own name.
                string name = !string.IsNullOrEmpty(back.Name) ? back.Name : !string.IsNullOrEmpty(look.Nick) ? look.Nick.ToUpperInvariant() : BuddyName(f);
                float ns = c.FitSize(name, 17f * k, CardBackGeo.HeadW, 10f, FontStyle.Bold);
                c.FillText(name, CardBackGeo.HeadX, CardBackGeo.HeadNameY + CardBackGeo.HeadNameH / 2f, ns, INK, TextAnchor.MiddleLeft, FontStyle.Bold);
                c.FillText(back.ClassLine ?? "", CardBackGeo.HeadX, CardBackGeo.HeadSubY + CardBackGeo.HeadSubH / 2f, 9.5f * k, rc, TextAnchor.MiddleLeft, FontStyle.Bold);
            }

            // the hands: flip, decorate, the where tag
            float fx = CardBackGeo.FlipCX, fy = CardBackGeo.FlipCY, fr = CardBackGeo.FlipR;
            // The flip key: the lip 2 outside, a gold ring, and a navy face 3 inside carrying the
            // rotate icon.
            if (mask) c.FillCircle(fx, fy, fr + 2f, M_RAIL);
            else
            {
                c.FillCircle(fx, fy, fr + 2f, BK_LIP);
                c.FillCircle(fx, fy, fr, Aa(BK_GOLD, 0.9f));
                c.FillCircle(fx, fy, fr - 3f, BK_NAVY);
                Texture2D ic = UIKit.Icon("rotate");
                if (ic != null) c.DrawImage(ic, fx - fr * 0.55f, fy - fr * 0.55f, fr * 1.1f, fr * 1.1f, BK_GOLD_RIM);
            }
            CardBackGeo.Box dec = CardBackGeo.Decorate, tag = CardBackGeo.Tag;
            if (mask)
            {
                c.FillRoundRect(dec.X, dec.Y, dec.W, dec.H, dec.H / 2f, M_RAIL);
                c.FillRoundRect(tag.X, tag.Y, tag.W, tag.H, tag.H / 2f, M_RAIL);
            }
            else
            {
                c.FillRoundRect(dec.X, dec.Y, dec.W, dec.H, dec.H / 2f, BK_NAVY);
                c.StrokeRoundRect(dec.X, dec.Y, dec.W, dec.H, dec.H / 2f, Aa(BK_GOLD, 0.7f), 1.4f);
                c.FillText("DECORATE", dec.X + dec.W / 2f, dec.Y + dec.H / 2f, 9.5f * k, BK_GOLD, TextAnchor.MiddleCenter, FontStyle.Bold);
                // The where tag is filled with the colour that CardBack gives the card's
                // whereabouts.
                c.FillRoundRect(tag.X, tag.Y, tag.W, tag.H, tag.H / 2f, where);
                // The tag text is fitted to the tag's width less 12, with 6 passed as the floor. A
                // null tag prints nothing.
                float ts = c.FitSize(back.WhereTag ?? "", 9f * k, tag.W - 12f, 6f, FontStyle.Bold);
                c.FillText(back.WhereTag ?? "", tag.X + tag.W / 2f, tag.Y + tag.H / 2f, ts, BK_TAGINK, TextAnchor.MiddleCenter, FontStyle.Bold);
                // The serial sits at the foot, 6 above the bottom, and only when there is one.
                if (!string.IsNullOrEmpty(back.Serial))
                    c.FillText(back.Serial, W / 2f, H - 6f, 7f * k, Aa(DIM, 0.7f), TextAnchor.LowerCenter);
            }
            // The home band is painted in both passes, from the back look's Away.
            PaintHomeBand(c, back.Away, mask);
        }

        /// <summary>
        /// The shown name comes from the row's name and id through BuddyName.Upper.
        /// </summary>
        static string BuddyName(CardFacts f) { return Buddies.Data.BuddyName.Upper(f.Row.Name, f.Row.Id); }

        /// <summary>How much foil the card's face carries, by its foil kind (0 plain .. 7 full).</summary>
        static float FoilOf(CardFacts f) { return f.FoilKind / 7f * 0.8f + 0.1f; }
    }
}
