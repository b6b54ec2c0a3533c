using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Cards
{
    // Inspect-before-buy. Tapping a product stages it: the thing SWATCHED AT ITS REAL SIZE -
    // card frames / borders / finishes ON an example card, operator-card vocabulary (titles,
    // badges, clearance tokens) ON an example operator card, an Arena theme as a miniature
    // archive page, chips in live context, music through the LISTEN key - its real name and
    // its description, then the verdict: BUY (only when the wallet affords it), EQUIP when you
    // hold it, or what stands in its place when nothing is needed.
    public static class ItemPreview
    {
        // Everything the preview needs about where "equipped" lives right now - resolved by the
        //   shelf that owns the state.
        public struct Shelf
        {
            public bool Holds;     // already in the owner's set
            public bool On;        // and equipped right now
            public bool BaseDoc;   // the free tour doctrine - worn by default
            public string Btn;
            public string State;
        }
        /// <summary>
        /// Before any Show the shelf is default: not held, not on, with no label.
        /// </summary>
        static Shelf _sh;

        public enum Tap { None, Close, Buy, Equip, Listen }

        public static CosItem Item { get; private set; }

        public static bool Open => Item != null;

        // The previewed piece is the one equipped right now.
        public static bool Worn => _sh.On;
        static string _kind = "";
        static string _caption = "";
        static string _desc = "";
        static string _bits = "0";
        static string _who = "OPERATOR";

        static Color _nameCol;
        static Color _plain;
        static bool _nameInk;
        static float _shownAt;

        // The first two of the owner's buddies, for the example cards.
        static string _seed1;
        static string _name1 = "";
        static string _line1 = "";
        static int _tier1;
        static string _seed2;
        static string _name2 = "";
        static string _line2 = "";
        static int _tier2;

        // The Arena theme is swatched AS the archive in the piece's own palette. The user's own
        //   theme is never written.
        static Palette _theme;

        public static void Show(CosItem it, Shelf shelf, IList<EntityRow> all, string bits, string operatorName)
        {
            // A null item closes the preview rather than opening an empty one.
            if (it == null) { Hide(); return; }
            Item = it;
            _sh = shelf;
            _kind = it.Kind ?? "";
            _shownAt = Time.unscaledTime;
            // The bits arrive as display text, and an empty wallet string shows as 0.
            _bits = string.IsNullOrEmpty(bits) ? "0" : bits;
            _who = string.IsNullOrEmpty(operatorName) ? "OPERATOR" : operatorName;

            _desc = it.Desc ?? "";
            _descR = null; _descP = null;
            _descH = -1f;

            _caption = CaptionOf(it);
            _theme = _kind == "theme" ? ArchiveTheme.OfPiece(it.Id) : null;

            // The name wears the piece's own colour (or its palette's second entry); without one
            //   it stays in ink.
            string ink = it.Col;
            string[] pal = it.Palette;
            // Only a palette with at least two entries supplies the name colour.
            if (ink == null && pal != null && pal.Length >= 2) ink = pal[1];
            _nameInk = ink == null;
            _nameCol = ink != null ? CardFacts.Hex(ink) : Color.white;

            // The plain swatch reads Col alone and never the palette, defaulting to a light blue.
            _plain = CardFacts.Hex(it.Col ?? "#7fd0ff");

            // Seeding - the first two rows the shelf passes in.
            _seed2 = null; _seed1 = null;
            // All seed fields are cleared before seeding, so a list with fewer than two rows
            // leaves blanks instead of the previous item's buddies.
            _name1 = _line1 = _name2 = _line2 = "";
            _tier1 = _tier2 = 0;
            if (all != null && all.Count > 0) Buddy(all[0], out _seed1, out _name1, out _line1, out _tier1);
            if (all != null && all.Count > 1) Buddy(all[1], out _seed2, out _name2, out _line2, out _tier2);

            // Clearing the looks and setting the key to -1 forces SampleCard to rebuild them on
            // its next paint.
            _layer = null; _fin = null; _lookK = -1f;   // the example rebuilds at its on-screen size

            Debug.Log("[MARKET] preview " + it.Id);
        }

        // Re-wire the owning shelf's buttons after a Buy/Equip repaints it (the open sheet and its
        // example card keep what they are showing - only the verdict line + button change).
        public static void Refresh(Shelf shelf)
        {
            // After Hide the shelf state is left alone, so a late Refresh cannot revive a closed
            // sheet.
            if (Item != null) _sh = shelf;
        }

        public static void Hide()
        {
            Item = null;
            _layer = null; _fin = null; _theme = null;
            _lookK = -1f;   // the cached key names a size the sheet no longer has
        }

        static void Buddy(EntityRow r, out string seed, out string name, out string line, out int tier)
        {
            seed = r.Id;
            name = CardLooks.Ascii(r.Name);
            // The name is reduced to ASCII; when nothing survives, the card falls back to BUDDY.
            if (name.Length == 0) name = "BUDDY";
            line = (r.Rarity ?? "").ToUpperInvariant() + "  -  " + (r.FormFactor ?? "").ToUpperInvariant();
            // IndexOf returns -1 for an unknown or null rarity, and the clamp turns that into tier
            // 0. The upper bound of 7 keeps the tier inside the rarity colour table.
            tier = Mathf.Clamp(Array.IndexOf(Tables.RARITIES_GEN2, r.Rarity), 0, 7);
        }

        static string CaptionOf(CosItem it)
        {
            switch (it.Kind)
            {
                case "frame": case "border": case "finish": return "EXAMPLE  -  your newest buddy wearing it";
                case "theme": return "THE ARCHIVE IN THESE COLOURS  -  your own theme is untouched";
                case "wall": return "the page behind every screen";
                case "backdrop": return "the arena's sky";
                case "lens": return "a tint over the recovery ritual - the buddy stays true";
                case "sigil": return "your mark on the boot screen";
                case "chip": return "your bits chip, re-plated - everywhere it shows";
                case "title": case "badge": case "token": return "EXAMPLE  -  worn on your operator card";
                case "doctrine": return "worn doctrine  -  applies to YOUR side in every battle";
                case "music": return "a score pack  -  LISTEN plays it, then your own comes back";
                default: return "";
            }
        }

        // ── draw ─────────────────────────────────────────────────────────────
        // Returns what this frame's taps did; the caller acts (Close/Hide, Buy<->Equip re-points the
        // shelf and calls Refresh). `bits` is the LIVE wallet re-read each paint, so the BUY key
        // enables the instant the piece is afforded.
        public static Tap Draw(Rect sheet, int bits, bool armed, Palette P)
        {
            CosItem it = Item;
            if (it == null) return Tap.None;
            Event ev = Event.current;
            float s = UIKit.Scale;
            Styles();

            // The card rises in on an ease-out curve and then never moves. The veil is painted under
            // it as 62% navy - the page behind is still read through, dimmed but present.
            float k = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _shownAt) / 0.18f));
            if (ev.type == EventType.Repaint)
            {
                Color gc = GUI.color;
                // The veil's alpha follows k, reaching 0.62 at full rise.
                GUI.color = new Color(2f / 255f, 6f / 255f, 14f / 255f, 0.62f * k);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = gc;
            }

            // ── geometry ── content width, then the height it truly needs.
            float w = Mathf.Min(sheet.width - 28f * s, 400f * s);
            float pad = 16f * s;
            float iw = w - pad * 2f;

            float hTag = UIKit.LineH(_tag), hName = UIKit.LineH(_nameS), hState = UIKit.LineH(_stateS), hCap = UIKit.LineH(_capS);
            float hClose = 44f * s;

            // The STAGE - what the item is swatched onto - has its kind's own height, and the
            // desc takes only its own height.
            float stageH = StageH(s, iw);
            string dsc = DescOf(P);
            float descH = dsc.Length > 0 ? DescH(dsc, iw) : 0f;

            // The name starts below the tag line or below the 36-unit close cell, whichever is
            // taller, so the name never runs under the close button.
            float nameTop = Mathf.Max(hTag, 36f * s) + 4f * s;
            // This sum must follow the same steps the layout below takes, or the panel height and
            // the content drawn inside it drift apart.
            float natural = pad + nameTop + hName + hState + 10f * s + stageH + 8f * s + hCap +
                            (descH > 0f ? 8f * s + descH : 0f) + 14f * s + hClose + pad;

            // When the sheet is too short, the stage gives up height (down to 90 units).
            float h = sheet.height - 24f * s;
            if (natural > h)
            {
                // The stage gives up only the overflow and never shrinks below 90 units. When it
                // is already shorter than that, give comes out negative and nothing changes, so
                // the sheet stays taller than the space. For example, natural 700 against h 640
                // with stageH 300 at scale 1 takes 60 off, leaving the stage at 240.
                float give = Mathf.Min(natural - h, stageH - 90f * s);
                if (give > 0f) { stageH -= give; natural -= give; }
            }

            Rect r = UiLayout.Place(UiSchema.MarketPreview,
                new Rect(sheet.center.x - w / 2f, sheet.y + Mathf.Max(12f * s, (sheet.height - natural) / 2f) + (1f - k) * 24f * s,
                    w, natural),
                UiAnchor.TopLeft);

            if (ev.type == EventType.Repaint)
            {
                Color gc = GUI.color;
                // k rides GUI.color, so the panel fades in with the rise.
                GUI.color = new Color(1f, 1f, 1f, k);
                UIKit.DrawPanel(r, P.Surface, P.Border, UiSchema.MarketPreview, 16f, 2.5f, 10f, 3f);
                NoteCover(r, k, P);
                GUI.color = gc;
            }

            float cx = r.x + pad;
            float ty = r.y + pad;
            // The inner width is recomputed from the placed rect, because Place may return a width
            // different from the one requested.
            iw = r.width - pad * 2f;

            // The close cell is placed first so the tag line beside it fits the REAL button.
            Rect closeR = UiLayout.Place(UiSchema.MarketPreviewClose,
                new Rect(r.xMax - 48f * s, r.y + 8f * s, 40f * s, 40f * s), UiAnchor.TopRight);
            bool close = UIKit.Button(closeR, "", UIKit.Btn);
            UIKit.DrawPix(closeR, "close", P.Ink, 0.5f);

            // The tag stops 6 units short of the close cell and is never narrower than 8 units.
            Fit(new Rect(cx, ty, Mathf.Max(8f * s, closeR.x - 6f * s - cx), hTag), "ITEM PREVIEW", _tag, P.Dim);
            ty += nameTop;
            Fit(new Rect(cx, ty, iw, hName), it.Name, _nameS, _nameInk ? P.Ink : _nameCol);
            ty += hName;
            Fit(new Rect(cx, ty, iw, hState), _sh.State,
                _stateS, _sh.On ? P.Teal : (_sh.Holds ? P.Green : (_sh.BaseDoc ? P.Dim : P.Gold)));
            ty += hState + 10f * s;

            Rect stage = UiLayout.Place(UiSchema.MarketPreviewStage, new Rect(cx, ty, iw, stageH), UiAnchor.TopLeft);
            // The stage draws only on Repaint, so its painters never receive layout or input
            // events.
            if (ev.type == EventType.Repaint) Stage(stage, s, P, it);
            ty += stage.height + 8f * s;

            Fit(new Rect(cx, ty, iw, hCap), _caption, _capS, P.Dim);
            ty += hCap;
            if (descH > 0f)
            {
                ty += 8f * s;
                Label(new Rect(cx, ty, iw, descH), dsc, _descS, _kind == "doctrine" ? P.Teal : Color.white);
                ty += descH;
            }
            ty += 14f * s;

            // ── the buy unit ── music gets its LISTEN key first, then the single key fills the row.
            Tap tap = Tap.None;
            float buyX = cx;
            if (_kind == "music")
            {
                Rect lb = UiLayout.Place(UiSchema.MarketListen, new Rect(cx, ty, 44f * s, 44f * s), UiAnchor.TopLeft);
                // The key shows the playing state only when the score currently listening is this
                // item's value.
                bool on = Score.Listening(it.Val);
                // Music buttons are reserved cells in the preview row, not transparent hit areas.
                ListenKey(lb, on, on ? Score.ListenFrac : 0f, P);
                if (UIKit.Button(lb, "", GUIStyle.none)) tap = Tap.Listen;
                buyX = lb.xMax + 10f * s;
            }

            Rect row = UiLayout.Place(UiSchema.MarketPreviewKey,
                new Rect(buyX, ty, r.xMax - pad - buyX, 44f * s), UiAnchor.TopLeft);
            if (_sh.Holds)
            {
                if (UIKit.FitButton(row, _sh.Btn, _sh.On ? UIKit.Btn : UIKit.BtnPri)) tap = Tap.Equip;
            }
            else if (_sh.BaseDoc)
            {
                // your tour colours - already worn, nothing to do and nowhere to go.
                Fit(row, _sh.Btn, _stateS, P.Dim);
            }
            else
            {
                // BUY: the key is disabled until the wallet affords it.
                bool afford = bits >= it.Cost;
                bool guiOld = GUI.enabled;
                if (!afford) GUI.enabled = false;
                // The tap counts only when affordable, in addition to the disabled GUI. While
                // armed, the key reads TAP AGAIN in the primary style.
                if (UIKit.FitButton(row, armed ? "TAP AGAIN" : _sh.Btn, armed ? UIKit.BtnPri : UIKit.Btn) && afford) tap = Tap.Buy;
                GUI.enabled = guiOld;
            }

            // Close wins over any Buy, Equip or Listen tapped in the same frame.
            if (close) tap = Tap.Close;

            // Tapping the veil closes, and the sheet swallows the mouse so the page below never sees it.
            if (ev.type == EventType.MouseDown && !r.Contains(ev.mousePosition)) { tap = Tap.Close; ev.Use(); }
            // Every mouse and scroll event is used up while the sheet is open, including those
            // inside it, so nothing underneath reacts.
            if (ev.isMouse || ev.type == EventType.ScrollWheel) { if (ev.type != EventType.Used) ev.Use(); }
            return tap;
        }

        // ── the opaque sheet, remembered for Cover() ─────────────────────────
        static int _cvFrame = -10;
        static int _cvW;
        static int _cvH;
        static int _cvVer;
        static int _cvTxt;
        static float _cvS;
        static float _cvTs;
        static float _cvAt;
        static Rect _cvRect;
        static Rect _cvSafe;
        static Palette _cvP;
        static CosItem _cvItem;

        // Records where the sheet stood this frame - only once it is fully risen and painted opaque.
        static void NoteCover(Rect card, float k, Palette P)
        {
            // The frame marker is cleared first, so every early return below leaves Cover()
            // reporting nothing for this frame.
            _cvFrame = -10;
            // A record is kept only when every layer is fully opaque: the rise is finished, the
            // GUI is enabled, there is no tint alpha, the palette fill and edge are solid, and no
            // live tune restyles the panel.
            if (k < 1f || !GUI.enabled || GUI.color.a < 1f || GUI.backgroundColor.a < 1f ||
                P.Surface.a < 1f || P.Border.a < 1f || !LookAsCode()) return;
            _cvRect = GUIUtility.GUIToScreenRect(card);
            _cvFrame = Time.frameCount;
            _cvW = Screen.width;
            _cvH = Screen.height;
            _cvSafe = Screen.safeArea;
            _cvS = UIKit.Scale;
            _cvTs = UIKit.TextScale;
            _cvVer = UiLayout.Version;
            _cvTxt = Txt.Version;
            _cvP = P;
            _cvItem = Item;
            _cvAt = _shownAt;
        }

        // True when no live tune restyles the preview panel, so it looks as the code paints it.
        static bool LookAsCode()
        {
            // Without an active layout there is no tune to consult, and the panel is painted
            // exactly as the code draws it.
            UiTune tune = UiLayout.Active ? UiLayout.Tune : null;
            if (tune == null) return true;
            Rgba fill = new Rgba(1f, 1f, 1f, 1f);
            Rgba edge = fill;
            float radius = 16f;
            float stroke = 2.5f;
            float shade = 10f;
            float lift = 3f;
            bool flag = false;
            // Look reports whether the tune overrides this panel's look, and any override means
            // the painted result can no longer be assumed.
            return !UiMath.Look(tune.V, UiSchema.MarketPreview, null, ref fill, ref edge, ref radius, ref stroke, ref shade, ref lift, out flag);
        }

        // The sheet's two opaque inner bands (tall: 4 in from the sides; wide: 4 in from top and
        //   bottom), valid only while the sheet recorded last frame is unchanged.
        public static bool Cover(bool sheetStill, Palette P, out Rect tall, out Rect wide)
        {
            tall = wide = default(Rect);
            // The cover holds only for the frame right after it was recorded, for the same item
            // opened at the same moment and the same palette; a reopen or a palette swap voids it.
            if (!sheetStill || Item == null || _cvFrame != Time.frameCount - 1 || Item != _cvItem ||
                _cvAt != _shownAt || P != _cvP) return false;
            // Any change to the screen size, safe area, scale, text scale, layout version or text
            // version moves the sheet, so the recorded rect no longer describes it.
            if (Screen.width != _cvW || Screen.height != _cvH || Screen.safeArea != _cvSafe ||
                UIKit.Scale != _cvS || UIKit.TextScale != _cvTs || UiLayout.Version != _cvVer ||
                Txt.Version != _cvTxt) return false;
            // The rect was stored in screen space, so it is mapped back through the current GUI
            // matrix before the bands are cut.
            Rect c = GUIUtility.ScreenToGUIRect(_cvRect);
            // The bands step in far enough to clear the rounded corners. For example, at scale 1
            // the inset is 20 and the edge stays at 4, so a 400 x 600 sheet gives a tall band of
            // 392 x 560 and a wide band of 360 x 592.
            float inset = 16f * _cvS + 4f;
            float edge = 4f;
            tall = Rect.MinMaxRect(c.xMin + edge, c.yMin + inset, c.xMax - edge, c.yMax - inset);
            wide = Rect.MinMaxRect(c.xMin + inset, c.yMin + edge, c.xMax - inset, c.yMax - edge);
            // A sheet too small for the insets gives empty or inverted bands, and those count as
            // no cover.
            return tall.width > 0f && tall.height > 0f && wide.width > 0f && wide.height > 0f;
        }

        // The example card is 380 x 684 reference units.
        static CardLooks.Layer _layer;
        static CardLooks.FinishLayer _fin;
        static float _lookK = -1f;

        static readonly Color CARD_FILL = new Color(18f / 255f, 35f / 255f, 60f / 255f, 1f);
        static readonly Color CARD_EDGE = new Color(44f / 255f, 74f / 255f, 116f / 255f, 1f);
        static readonly Color CARD_BODY = new Color(14f / 255f, 29f / 255f, 51f / 255f, 1f);
        static readonly Color CARD_WIN = new Color(11f / 255f, 24f / 255f, 48f / 255f, 1f);
        static readonly string[] CHIPS = { "ALL", "RARE", "NEW" };

        static float StageH(float s, float iw)
        {
            switch (_kind)
            {
                case "frame": case "border": case "finish": return 300f * s;
                case "theme": return _theme == null ? 110f * s : 214f * s;
                case "wall": case "backdrop": case "lens": return Mathf.Min(160f * s, iw * 0.62f);
                case "sigil": case "doctrine": return 118f * s;
                case "chip": return 84f * s;
                case "title": case "badge": case "token": return 140f * s;
                case "music": return 104f * s;
                default: return 100f * s;
            }
        }

        static void Stage(Rect st, float s, Palette P, CosItem it)
        {
            switch (_kind)
            {
                case "frame": case "border": case "finish": SampleCard(st, s, P, it); break;
                case "theme":
                    if (_theme != null) MiniArchive(st, s, _theme); else Big(st, it, Mathf.Min(st.width, 220f * s), st.height * 0.8f);
                    break;
                case "wall": case "backdrop": case "lens":
                    Big(st, it, Mathf.Min(st.width, st.height * 1.8f), st.height); break;
                case "chip": ChipStage(st, s, it); break;
                case "title": case "badge": case "token": OperatorCard(st, s, P, it); break;
                case "music": Big(st, it, Mathf.Min(st.width, st.height * 1.7f), st.height); break;
                default: Big(st, it, st.height, st.height); break;
            }
        }

        // A swatch, INTEGER-rounded - a fractional rect anti-aliases every edge into a blur.
        static void Big(Rect st, CosItem it, float w, float h)
        {
            // Only Repaint draws, so a call during layout or input does nothing.
            if (Event.current.type != EventType.Repaint) return;
            Rect sw = new Rect(Mathf.Round(st.center.x - w / 2f), Mathf.Round(st.center.y - h / 2f), w, h);

            // Live painters decorate their own swatch first; the plain panel is the fallback.
            if (Buddies.UI.PageLooks.DrawSwatch(sw, it.Kind, it.Val, it.Col, it.Pal, it.Glyph, it.Name)) return;
            if (CardLooks.DrawSwatch(sw, it)) return;
            UIKit.DrawPanel(sw, _plain, ArchiveTheme.P.Ink, 12f, 1.5f, 0f, 0f);
        }

        // Reference units around a 380-wide card.
        static Rect Units(Rect card, float k, Cards.Looks.RR r)
        {
            return new Rect(card.x + r.X * k, card.y + r.Y * k, r.W * k, r.H * k);
        }

        // The card at its real shape, at the on-screen scale: panels first, the buddy in the window,
        //   its name below, the piece's own layer last.
        static void SampleCard(Rect st, float s, Palette P, CosItem it)
        {
            float h = st.height;
            float w = h * 380f / 684f;
            // The card keeps its 380:684 shape. For example, a 300-tall stage gives a card about
            // 166.7 wide with k of about 0.439. When that is too wide, the width is capped and the
            // height follows.
            if (w > st.width) { w = st.width; h = w * 684f / 380f; }
            Rect card = new Rect(Mathf.Round(st.center.x - w / 2f), Mathf.Round(st.center.y - h / 2f), w, h);

            float k = w / 380f;
            float q = CardLooks.QuantK(k);
            // A reship evicts retained looks, so they are checked every frame before use.
            if (q != _lookK || (_layer != null && _layer.Evicted) || (_fin != null && _fin.Evicted))
            {
                _lookK = q; _layer = null; _fin = null;
                // A finish builds a coat; every other card kind builds a base layer at scale k.
                if (_kind == "finish") _fin = CardLooks.CardFinish(it.Id);
                else _layer = CardLooks.CardLayer(_kind, it.Id, Looks.LookPart.Base, k);
            }

            if (Event.current.type != EventType.Repaint) return;
            // The looks are fetched every event, but drawing and pumping happen only on Repaint.
            CardLooks.Pump();

            UIKit.DrawPanel(card, CARD_FILL, CARD_EDGE, 14f, 2f, 0f, 3f);
            Rect body = Units(card, k, Looks.LookPaint.CardPanel);
            UIKit.DrawPanel(body, CARD_BODY, CARD_EDGE, 10f, 1.2f, 0f, 0f);
            Rect win = Units(card, k, Looks.LookPaint.CardWindow);
            UIKit.DrawPanel(win, CARD_WIN, CARD_EDGE, 8f, 1.2f, 0f, 0f);

            // The example card's WINDOW carries the first of the owner's buddies.
            Texture2D still = _seed1 != null ? OperatorFile.Still != null ? OperatorFile.Still(_seed1) : null : null;
            if (still != null)
                GUI.DrawTexture(new Rect(win.x + 4f * k, win.y + 4f * k, win.width - 8f * k, win.height - 8f * k), still, ScaleMode.ScaleToFit);

            float ty = win.yMax + 16f * k;
            float lh = UIKit.LineH(_rowS);
            FitRawC(new Rect(body.x + 12f * k, ty, body.width - 24f * k, lh), _seed1 != null ? _name1 : "YOUR BUDDY", _rowS, P.Ink);
            if (_line1.Length > 0)
                FitC(new Rect(body.x + 12f * k, ty + lh, body.width - 24f * k, UIKit.LineH(_smallS)),
                    _line1, _smallS, P.Dim);

            if (_layer != null)
            {
                _layer.Use();
                if (_layer.Tex != null)
                    Canvas2D.PresentTexture(_layer.Tex,
                        new Rect(card.x + _layer.X * k, card.y + _layer.Y * k, _layer.W * k, _layer.H * k), card, 1f);
            }
            if (_fin != null)
            {
                _fin.Use();
                if (_fin.Coat != null)
                {
                    Vector4 rr = _fin.CoatR;
                    Canvas2D.PresentTexture(_fin.Coat,
                        new Rect(card.x + rr.x * k, card.y + rr.y * k, (rr.z - rr.x) * k, (rr.w - rr.y) * k), card, 1f);
                }
            }
        }

        // The Arena theme does not swatch as colour: it renders as a miniature archive page -
        //   header with bits chip, filter tabs and two specimen rows - in those colours.
        static void MiniArchive(Rect st, float s, Palette Q)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(st, UIKit.VGradient(Q.BgTop, Q.Bg));
            UIKit.DrawPanel(st, new Color(0f, 0f, 0f, 0f), Q.Border, 12f, 1.5f, 0f, 0f);
            float pad = 10f * s, x = st.x + pad, iw = st.width - pad * 2f, ty = st.y + pad;

            Rect sw = new Rect(x, ty, iw, 36f * s);
            UIKit.DrawPanel(sw, Q.Surface, Q.Border, 12f, 2f, 0f, 2f);
            float cw = Mathf.Min(iw * 0.4f, UIKit.Width(_bits, _chipS) + 22f * s);
            Rect cr = new Rect(sw.xMax - 8f * s - cw, sw.y + 7f * s, cw, sw.height - 14f * s);
            UIKit.DrawPanel(cr, Q.Deep, Q.Gold, 8f, 1.5f, 0f, 0f);
            FitC(cr, _bits, _chipS, Q.Gold);
            Fit(new Rect(sw.x + 12f * s, sw.y, cr.x - sw.x - 18f * s, sw.height), "THE ARCHIVE", _rowS, Q.Ink);
            ty += sw.height + 8f * s;

            float tabW = 62f * s, tabH = 24f * s;
            for (int i = 0; i < CHIPS.Length; i++)
            {
                Rect t = new Rect(x + i * (tabW + 6f * s), ty, tabW, tabH);
                bool o = i == 0;
                UIKit.DrawPanel(t, o ? Q.Surface : Q.Deep, o ? Q.Scene : Q.Line, 8f, 1.5f, 0f, 0f);
                FitC(t, CHIPS[i], _chipS, o ? Q.Ink : Q.Dim);
            }
            ty += tabH + 8f * s;

            // Two specimen rows - the first two buddies, or stand-ins when there are none.
            Row(new Rect(x, ty, iw, 50f * s), s, Q, _seed1, _seed1 != null ? _name1 : "SPECIMEN 01",
                _seed1 != null ? _line1 : "COMMON", _tier1);
            Row(new Rect(x, ty + 56f * s, iw, 50f * s), s, Q, _seed2, _seed2 != null ? _name2 : "SPECIMEN 02",
                _seed2 != null ? _line2 : "RARE", _seed2 != null ? _tier2 : 2);
        }

        // A specimen row: panel, avatar, name + line, and the rarity pip down its right edge.
        static void Row(Rect rr, float s, Palette Q, string seed, string name, string line, int tier)
        {
            UIKit.DrawPanel(rr, Q.Deep, Q.Line, 12f, 1.5f, 0f, 0f);
            Rect bez = new Rect(rr.x + 8f * s, rr.y + 7f * s, 36f * s, 36f * s);
            GUI.DrawTexture(bez, UIKit.Disc(Q.Surface, Q.Border, 0.09f));
            Texture2D av = seed != null ? OperatorFile.Still != null ? OperatorFile.Still(seed) : null : null;
            if (av != null)
                GUI.DrawTexture(new Rect(bez.x + 3f * s, bez.y + 3f * s, bez.width - 6f * s, bez.height - 6f * s), av, ScaleMode.ScaleToFit);

            float tx = bez.xMax + 10f * s;
            float tw = rr.xMax - 20f * s - tx;
            float lh = UIKit.LineH(_rowS);
            if (seed != null) FitRaw(new Rect(tx, rr.y + 6f * s, tw, lh), name, _rowS, Q.Ink);
            else Fit(new Rect(tx, rr.y + 6f * s, tw, lh), name, _rowS, Q.Ink);
            Fit(new Rect(tx, rr.y + 6f * s + lh, tw, UIKit.LineH(_smallS)), line, _smallS, Q.Dim);

            GUI.DrawTexture(new Rect(rr.xMax - 10f * s, rr.y + 10f * s, 4f * s, rr.height - 20f * s),
                UIKit.Solid(Q.Rar[Mathf.Clamp(tier, 0, 7)]));
        }

        // The chip in its own context - the pill IS the product.
        static void ChipStage(Rect st, float s, CosItem it)
        {
            float cw = UIKit.BitsChipWidth(_bits), ch = 30f * s;
            // Centred on the stage, leaving 26 units on its left for the coin.
            UIKit.BitsChip(new Rect(Mathf.Round(st.center.x - (cw + 26f * s) / 2f + 26f * s),
                Mathf.Round(st.center.y - ch / 2f), cw, ch), _bits, it.Id, true);
        }

        // A title / badge / clearance token worn on its OWN example: the operator-card vocabulary.
        static void OperatorCard(Rect st, float s, Palette P, CosItem it)
        {
            float cw = Mathf.Min(st.width, 280f * s);
            Rect op = new Rect(Mathf.Round(st.center.x - cw / 2f), st.y, cw, st.height);
            Rect bez = new Rect(op.center.x - 26f * s, op.y + 12f * s, 52f * s, 52f * s);
            if (Event.current.type == EventType.Repaint)
            {
                UIKit.DrawPanel(op, P.Deep, P.Border, 14f, 2f, 0f, 3f);
                GUI.DrawTexture(bez, UIKit.Disc(Color.Lerp(P.Deep, P.Surface, 0.5f), P.Border, 0.09f));
            }
            string title = _kind == "title" ? it.Id : "";
            string badge = _kind == "badge" ? it.Id : "";
            float nameH = CuratorLine.NameH;
            // The head grows by a title chip only when a title is shown.
            float headH = nameH + (title.Length > 0 ? CuratorLine.TitleChipHeight() + 2f * s : 0f);
            float oy = bez.yMax + 8f * s;
            CuratorLine.Draw(new Rect(op.x + 16f * s, oy, op.width - 32f * s, headH), _who, title, badge, P, null);
            if (_kind == "token")
            {
                float ts = 32f * s;
                // The token sits 6 units below the name line, centred on the card.
                CuratorLine.Tile(new Rect(op.center.x - ts / 2f, oy + nameH + 6f * s, ts, ts), it.Id, true, null);
            }
        }

        // The LISTEN key: a disc; while playing, a ring of 24 squares lit up to the played fraction
        //   around a stop square, otherwise a play icon.
        public static void ListenKey(Rect lb, bool on, float frac, Palette P)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color gc = GUI.color;
            GUI.DrawTexture(lb, UIKit.Disc(on ? Color.Lerp(P.Deep, P.Teal, 0.3f) : P.Deep,
                on ? P.Teal : P.Line, 0.09f));
            if (on)
            {
                float rr = lb.width * 0.5f + 5f * UIKit.Scale, sz = 3.4f * UIKit.Scale;
                Texture2D sq = UIKit.Disc(Color.white, Color.white, 0.09f);
                for (int i = 0; i < 24; i++)
                {
                    // The first square sits at the top, at -90 degrees, and the ring runs
                    // clockwise in GUI space with 15 degrees between squares.
                    float a = (-90f + 360f / 24f * i) * Mathf.Deg2Rad;
                    float x = lb.center.x + Mathf.Cos(a) * rr, y = lb.center.y + Mathf.Sin(a) * rr;
                    // A square lights when its midpoint fraction is reached. For example, frac 0.5
                    // lights squares 0 to 11.
                    float f = (i + 0.5f) / 24f <= frac ? 1f : 0.25f;
                    // The ring multiplies in the caller's alpha, so it fades along with the sheet.
                    GUI.color = new Color(P.Teal.r, P.Teal.g, P.Teal.b, f * gc.a);
                    GUI.DrawTexture(new Rect(x - sz / 2f, y - sz / 2f, sz, sz), sq);
                }
                float tri = lb.width * 0.3f;
                GUI.color = new Color(P.Ink.r, P.Ink.g, P.Ink.b, gc.a);   // flat ink, no contour
                GUI.DrawTexture(new Rect(lb.center.x - tri / 2f, lb.center.y - tri / 2f, tri, tri),
                    Texture2D.whiteTexture);
            }
            else
            {
                float ts = lb.width * 0.5f;
                GUI.color = new Color(P.Ink.r, P.Ink.g, P.Ink.b, gc.a);
                // The play icon is nudged right by 4% of the key's width.
                GUI.DrawTexture(new Rect(lb.center.x - ts / 2f + lb.width * 0.04f, lb.center.y - ts / 2f, ts, ts),
                    UIKit.Icon("play"));
            }
            GUI.color = gc;
        }

        // ── text plumbing ───────────────────────────────────────────────────
        static GUIStyle _tag;
        static GUIStyle _nameS;
        static GUIStyle _stateS;
        static GUIStyle _capS;
        static GUIStyle _descS;
        static GUIStyle _rowS;
        static GUIStyle _smallS;
        static GUIStyle _chipS;
        static float _styled = -1f;
        static int _styledV = -1;

        // Rebuilt when the scale or the layout version changes.
        static void Styles()
        {
            float sc = UIKit.Scale * UIKit.TextScale;
            // Styles are rebuilt when the combined scale moves by more than 0.0001 or the layout
            // version changes.
            if (_tag != null && Mathf.Abs(sc - _styled) < 0.0001f && _styledV == UiLayout.Version) return;
            _styled = sc;
            _styledV = UiLayout.Version;
            // New font sizes invalidate the cached description height.
            _descH = -1f;
            _tag = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            _nameS = new GUIStyle(UIKit.H2) { wordWrap = false, alignment = TextAnchor.MiddleLeft };
            _stateS = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            _capS = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleCenter };
            _descS = new GUIStyle(UIKit.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            _rowS = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            _smallS = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleLeft };
            _chipS = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleCenter };
            _tag.fontSize = UIKit.Fs(11f);
            _nameS.fontSize = UIKit.Fs(18f);
            _stateS.fontSize = UIKit.Fs(12.5f);
            _capS.fontSize = UIKit.Fs(11f);
            _descS.fontSize = UIKit.Fs(12f);
            _rowS.fontSize = UIKit.Fs(12.5f);
            _smallS.fontSize = UIKit.Fs(10.5f);
            _chipS.fontSize = UIKit.Fs(10.5f);
        }

        // The description, dimmed for the surface it sits on; tinted once per palette.
        static string _descR;
        static float _descH = -1f;
        static float _descHW = -1f;
        static int _descHF = -1;
        static Palette _descP;

        static string DescOf(Palette P)
        {
            if (_desc.Length == 0) return "";
            if (_descR == null || _descP != P)
            {
                // a doctrine is left as written - it draws in teal.
                _descR = _kind == "doctrine" ? _desc : Tints.Dim(_desc, P, 31);
                // The tint is kept per palette, so switching palettes redoes it once.
                _descP = P;
                // A retint can change the text, so its height is measured again.
                _descH = -1f;
            }
            return _descR;
        }

        // The description's height, cached per width and font size.
        static float DescH(string d, float w)
        {
            if (_descH < 0f || _descHW != w || _descHF != _descS.fontSize)
            {
                // A 4-unit margin is measured off the width, with at least 1 kept so a tiny width
                // still measures.
                _descH = UIKit.TextH(_descS, d, Mathf.Max(1f, w - 4f * UIKit.Scale));
                _descHW = w;
                _descHF = _descS.fontSize;
            }
            return _descH;
        }

        static void Ink(GUIStyle st, Color c, out Color keep)
        {
            keep = GUI.contentColor;
            GUI.contentColor = c;
            // The style stays white so that contentColor alone carries the tint.
            st.normal.textColor = Color.white;
        }

        static void Fit(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(t)) return;
            Color keep; Ink(st, c, out keep);
            UIKit.Fit(r, t, st, 0.62f);
            GUI.contentColor = keep;
        }

        static void FitC(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(t)) return;
            // The styles are shared across calls, so the alignment is restored after drawing.
            TextAnchor keep0 = st.alignment; st.alignment = TextAnchor.MiddleCenter;
            Color keep; Ink(st, c, out keep);
            UIKit.Fit(r, t, st, 0.62f);
            GUI.contentColor = keep; st.alignment = keep0;
        }

        // Buddy names use the raw fit.
        static void FitRaw(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(t)) return;
            Color keep; Ink(st, c, out keep);
            UIKit.FitRaw(r, t, st, 0.62f);
            GUI.contentColor = keep;
        }

        static void FitRawC(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(t)) return;
            TextAnchor keep0 = st.alignment; st.alignment = TextAnchor.MiddleCenter;
            Color keep; Ink(st, c, out keep);
            UIKit.FitRaw(r, t, st, 0.62f);
            GUI.contentColor = keep; st.alignment = keep0;
        }

        static void Label(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(t)) return;
            Color keep; Ink(st, c, out keep);
            UIKit.Label(r, t, st);
            GUI.contentColor = keep;
        }
    }
}
