/*
 * Draws the market sheet in Unity's immediate-mode GUI and rebuilds the shop's row lists. Draw
 * runs on every GUI event and lays out, in order, a dimmed backdrop, the sliding frame, the header
 * (close, bits chip, circuit key), the tab strip, a scrolling body handed to one per-tab drawer, a
 * scrollbar, an optional preview overlay and a toast. Row helpers share a y cursor passed by ref:
 * each one advances it by its own height plus a 6*s gap, and skips drawing when off screen. The
 * body's total height is measured after drawing and stored in _contentH, so scroll limits always
 * use the previous pass's measurement. SnapshotShop turns market items and the player's current
 * counts into Row lists for later drawing.
 */
using System;
using System.Globalization;
using UnityEngine;
using Buddies.Body;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Net;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Cards {
  public static partial class MarketSheet {
    static void NoteT(ref float y, float w, string text, Palette P) {
      float s = UIKit.Scale;
      string msg = _hue.Dim(text, P);
      // The wrapped height is measured at the same inner width the label uses (12*s inset each
      // side), and the panel adds 8*s above and below.
      float nh = H(_val, msg, w - 24 * s);
      Rect b = UiLayout.Place(UiSchema.MarketNote, new Rect(0, y, w, nh + 16 * s));
      UIKit.DrawPanel(b, P.Deep, P.Line, UiSchema.MarketNote);
      Label(new Rect(b.x + 12 * s, b.y + 8 * s, b.width - 24 * s, nh), msg, _val, Color.white);
      // The cursor advances by the placed rect's height rather than nh + 16*s, so any size change
      // made by UiLayout.Place is respected.
      y += b.height + 6 * s;
    }
    // One inventory row with a button on the right.
    // gold: a paid unlock - heavier gold rim.
    static bool GoodsRow(ref float y, float w, float vh, string name, string sub,
                         Color nameCol, string btn, bool enabled, string stateWord, Palette P, bool gold = false) {
      float s = UIKit.Scale;
      float btnW = 118 * s;
      float textW = w - btnW - 14 * s;
      // The row is at least PORT_W*s tall; otherwise it is 10*s padding, one title line, the
      // wrapped sub text and 8*s.
      float h = Mathf.Max(PORT_W * s, 10 * s + UIKit.LineH(_row) + H(_val, sub ?? "", textW) + 8 * s);
      bool press = false;
      Rect r = UiLayout.Place(UiSchema.MarketRow, new Rect(0, y, w, h));
      // Rows that don't overlap the visible band [-4*s, vh + 4*s] are neither drawn nor pressable,
      // but they still advance y so the layout below stays put.
      if (y + h >= -4 * s && y <= vh + 4 * s) {
        // Recomputed from the placed rect, because Place may have changed its width.
        textW = r.width - btnW - 14 * s;
        UIKit.DrawPanel(r, P.Deep, gold ? P.Gold : P.Line, UiSchema.MarketRow,
          12, gold ? 2f : 1.5f, gold ? 5 : 0f);
        Fit(new Rect(r.x + 12 * s, r.y + 8 * s, textW, UIKit.LineH(_row)), name, _row, nameCol);
        if (!string.IsNullOrEmpty(sub)) {
          Label(new Rect(r.x + 12 * s, r.y + 8 * s + UIKit.LineH(_row), textW, r.height), sub,
            _val, P.Dim);
        }
        // The button is right-aligned with a 12*s right margin and vertically centred at 38*s
        // tall.
        Rect b = new Rect(r.xMax - btnW, r.y + (r.height - 38 * s) / 2f, btnW - 12 * s, 38 * s);
        // A state word replaces the button entirely; only the enabled branch can make the method
        // return true.
        if (stateWord != null) {
          Fit(new Rect(b.x + 4 * s, b.y + 9 * s, b.width - 8 * s, 22 * s), stateWord, _row, P.Dim);
        } else if (enabled) {
          press = Btn(b, btn, gold ? UIKit.BtnPri : UIKit.Btn);
        } else {
          DimKey(b, btn);
        }
      }
      y += r.height + 6 * s;
      return press;
    }
    // Width of a row's portrait port: one portrait, or a group of them for crew.
    static float PortW(Row m) {
      // A crew takes precedence over a single seed; with neither, the port width is zero and text
      // starts at the normal left padding.
      if (m.Seeds != null) return 84 * UIKit.Scale;
      if (m.Seed != null) return PORT_H * UIKit.Scale;
      return 0f;
    }
    // The row's port(s): one pet, or a whole crew side by side (max three).
    static void Portraits(Rect a, Row m, Color rim) {
      // Portraits are only painted; they take no input, so all other events return at once.
      if (Event.current.type != EventType.Repaint) return;
      float s = UIKit.Scale;
      if (m.Seeds == null) {
        // A single portrait is capped at the area's height, keeps the PORT_W:PORT_H aspect and is
        // centred both ways.
        float ph = Mathf.Min(PORT_H * s, a.height);
        float pw = ph * PORT_W / PORT_H;
        Portrait(new Rect(a.x + (a.width - pw) / 2f, a.y + (a.height - ph) / 2f, pw, ph), m.Seed, rim);
        return;
      }
      // Crew portraits are 56% of the area's height, but never taller than 44*s.
      float h = Mathf.Min(a.height * 0.56f, 44f * s);
      float w = h * PORT_W / PORT_H;
      // The group spans 1.8h because the second and third portraits sit 0.8h lower than the first;
      // e.g. s=1 and height 80 gives h=44, a span of 79.2 and cy = a.y + 0.4.
      float cy = a.y + (a.height - h * 1.8f) / 2f;
      for (int i = 0; i < m.Seeds.Length && i < 3; i++) {
        // The first seed is centred at the top, the second hugs the left edge and the third the
        // right; seeds past the third are not drawn.
        float cx = i == 0 ? a.center.x - w / 2f : (i == 1 ? a.x + 2 * s : a.xMax - w - 2 * s);
        Portrait(new Rect(cx, i == 0 ? cy : cy + h * 0.8f, w, h), m.Seeds[i], rim);
      }
    }
    /// <summary>
    /// A cached still is drawn inset 1.5*s over a background panel; otherwise MarketArt's
    /// silhouette is tried, with a plain panel if it returns false. Every non-null seed gets a rim
    /// outline at 65% alpha with a transparent fill.
    /// </summary>
    static void Portrait(Rect r, string seed, Color rim) {
      if (seed == null) return;
      Texture2D art = MarketStills.Get(seed);
      if (art != null) {
        UIKit.DrawPanel(r, STILL_BG, STILL_BG, 10, 0.01f);
        GUI.DrawTexture(new Rect(r.x + 1.5f * UIKit.Scale, r.y + 1.5f * UIKit.Scale,
          r.width - 3 * UIKit.Scale, r.height - 3 * UIKit.Scale), art);
      }
      else if (!MarketArt.Draw(r, 1, "silhouette", null, null)) UIKit.DrawPanel(r, STILL_BG, STILL_BG, 10, 0.01f);
      UIKit.DrawPanel(r, new Color(0, 0, 0, 0), A(rim, 0.65f), 10, 1.4f);
    }
    static bool GoodsRow(ref float y, float w, float vh, Row m, Palette P) {
      float s = UIKit.Scale;
      // Room for the listen key is reserved only when the row has something to listen to.
      float lbW = m.Listen != null ? 46 * s : 0f;
      float ptr = PortW(m);
      float btnW = 118 * s;
      // Text width is what remains after the button, the listen key and the portrait port.
      float textW = w - btnW - 14 * s - lbW - ptr;
      float h = RowH(m, textW, P);
      bool press = false;
      Rect r = UiLayout.Place(UiSchema.MarketRow, new Rect(0, y, w, h));
      if (y + h >= -4 * s && y <= vh + 4 * s) {
        textW = r.width - btnW - 14 * s - lbW - ptr;
        // A row counts as armed only if its Arm key equals _armed and that was set under 3 seconds
        // ago in unscaled time; armed rows get a gold rim and the label TAP AGAIN.
        bool armed = m.Arm != null && Time.unscaledTime - _armedAt < 3f && string.Equals(_armed, m.Arm);
        bool afford = _bits >= m.Price;
        // Room 0 means the item takes no archive space. Otherwise the new count must fit the cap:
        // with count 48, room 3 and cap 50, 51 > 50 blocks the purchase.
        bool roomOk = m.Room == 0 || _count + m.Room <= _cap;
        // Buying needs all three: the row's own Ok flag, enough bits and enough room.
        bool ok = m.Ok && afford && roomOk;
        bool lit = m.Gold || armed;
        UIKit.DrawPanel(r, P.Deep, lit ? P.Gold : P.Line, UiSchema.MarketRow,
          12, lit ? 2f : 1.5f, lit ? 5 : 0f);
        if (ptr > 0) {
          Portraits(new Rect(r.x + 8 * s, r.y + 6 * s, ptr - 4 * s, r.height - 12 * s), m, PalCol(m, P));
        }
        float tx = r.x + 12 * s + ptr;
        if (m.Raw) FitRaw(new Rect(tx, r.y + 8 * s, textW, UIKit.LineH(_row)), m.Name, _row, PalCol(m, P));
        else Fit(new Rect(tx, r.y + 8 * s, textW, UIKit.LineH(_row)), m.Name, _row, PalCol(m, P));
        float yy = r.y + 8 * s + UIKit.LineH(_row);
        if (!string.IsNullOrEmpty(m.Sub)) {
          Label(new Rect(tx, yy, textW, r.height), m.Tint ? m.SubR : m.Sub, _val,
            m.Tint ? Color.white : P.Dim);
        }
        // Chip strip.
        float cy2 = r.yMax - 8 * s - UIKit.LineH(_chipSt) - 2 * s;
        float cx = tx;
        // After a chip the cursor moves past its width plus 6*s, so any warning text follows it on
        // the same line.
        if (m.ChipT != null) {
          float cw = PillW(m.ChipT);
          Pill(new Rect(cx, cy2, cw, UIKit.LineH(_chipSt) + 2 * s), m.ChipT, m.ChipC);
          cx += cw + 6 * s;
        }
        // Warnings appear only on rows with no State. A missing-bits warning (which needs a Need
        // text) wins over the no-room one.
        if (m.State == null && m.Price > 0 && !afford && m.Need != null) {
          Fit(new Rect(cx, cy2, tx + textW - cx, UIKit.LineH(_chipSt) + 2 * s), m.Need, _tagSt, Plain.BAD);
        } else if (m.State == null && m.Room > 0 && !roomOk) {
          Fit(new Rect(cx, cy2, tx + textW - cx, UIKit.LineH(_chipSt) + 2 * s), "NO ROOM - BUY SLOTS IN THE SHOP", _tagSt, Plain.BAD);
        }
        Rect b = new Rect(r.xMax - btnW, r.y + (r.height - 38 * s) / 2f, btnW - 12 * s, 38 * s);
        // The guide target is registered on the button rect even when the button is dimmed or
        // replaced by a pill.
        if (m.Tid != null) Guide.Target(m.Tid, b);
        if (m.Listen != null) {
          // The listen key is a 38*s square placed in the reserved slot just left of the button.
          Rect lb = UiLayout.Place(UiSchema.MarketListen, new Rect(b.x - lbW, r.y + (r.height - 38 * s) / 2f, 38 * s, 38 * s));
          bool on = Score.Listening(m.Listen);
          ItemPreview.ListenKey(lb, on, on ? Score.ListenFrac : 0f, P);
          // A tap that turned into a scroll drag is ignored; a real tap records this row's Listen
          // value in _rowListen.
          if (UIKit.Button(lb, "", GUIStyle.none) && !_dragged) _rowListen = m.Listen;
        }
        string word = armed ? "TAP AGAIN" : m.Btn;
        if (m.State != null) {
          Pill(new Rect(b.x + 6 * s, b.y + 7 * s, b.width - 12 * s, 24 * s), m.State, StateCol(m.State));
        } else if (ok) {
          // Lit or priced rows use the primary button style.
          press = Btn(b, word, lit || m.Price > 0 ? UIKit.BtnPri : UIKit.Btn);
        } else {
          DimKey(b, word);
        }
      }
      y += r.height + 6 * s;
      return press;
    }
    /// <summary>
    /// Matching is on exact upper-case words; any word not listed falls back to the info colour.
    /// </summary>
    static Color StateCol(string st) {
      switch (st) {
        case "OWNED": case "HELD": case "YOURS": case "EQUIPPED": case "WEARING":
        case "FREE": case "EARNED": case "IN YOUR ARCHIVE": return Plain.GOOD;
        case "SOLD": case "SOLD OUT": case "EMPTY": case "ALL FOUND": case "ARCHIVE FULL": return Plain.BAD;
        case "LIMITED": return Plain.ACT;
        default: return Plain.INFO;
      }
    }
    /// <summary>
    /// Returns false without drawing when hidden or when no store is set; otherwise it returns
    /// true, including after closing or switching to the circuit sheet.
    /// </summary>
    public static bool Draw() {
      if (!Visible || _store == null) return false;
      Event e = Event.current;
      Palette P = ArchiveTheme.P;
      float s = UIKit.Scale;
      Rect SA = Screen.safeArea;
      Styles(P);
      // Preview owns the screen: the sheet behind it goes quiet and stops eating taps.
      bool inert = ItemPreview.Open;
      bool was = GUI.enabled;
      // The earlier GUI.enabled value is kept in was and restored before each later return.
      if (inert) GUI.enabled = false;
      // t eases from 0 to 1 over 0.22 s after _shownAt and drives the backdrop alpha, the frame's
      // fade and its 40*s slide.
      float t = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _shownAt) / 0.22f));
      if (e.type == EventType.Repaint) {
        Color prev = GUI.color;
        GUI.color = new Color(4 / 255f, 10 / 255f, 20 / 255f, 0.66f * t);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = prev;
      }
      // The sheet is the safe area's width minus 20*s, capped at 460*s, and centred on the screen.
      float w = Mathf.Min(SA.width - 20 * s, 460 * s);
      float x = Screen.width / 2f - w / 2f;
      // The sheet lives between the OS bands when they show, else inside the safe area.
      float bot;
      // The safe area's yMax uses a bottom-up origin; subtracting it from Screen.height gives the
      // top inset in GUI coordinates, plus a 22*s margin. The height leaves 22*s at each end.
      float top = Screen.height - SA.yMax + 22 * s;
      float h = SA.height - 44 * s;
      if (OsChrome.Shown) {
        OsChrome.Band(out top, out bot);
        h = bot - top;
      }
      // At t = 0 the frame starts 40*s lower and slides up to its place.
      Rect m = UiLayout.Place(UiSchema.MarketFrame, new Rect(x, top + (1 - t) * 40 * s, w, h), UiAnchor.Top);
      // The width is re-read from the placed frame, since layout may have resized it.
      w = m.width;
      if (e.type == EventType.Repaint) {
        Color prev = GUI.color;
        GUI.color = new Color(1, 1, 1, t);
        UIKit.DrawPanel(m, P.Surface, P.Border, UiSchema.MarketFrame, 16, 2.5f, 12, 3);
        GUI.color = prev;
      }
      // In the refit header the title is drawn after the bits chip, because its width runs up to
      // the chip, and the circuit key moves under the title.
      bool kbHeader = UiLayout.KB(UiSchema.MarketHeaderRefit);
      // Header
      if (!kbHeader && !OsChrome.Shown)
        UIKit.Label(UiLayout.Place(UiSchema.MarketTitle,
          new Rect(m.x + 16 * s, m.y + 10 * s, w - 250 * s, UIKit.LineH(_head) + 6 * s)),
          "THE MARKET", _head);
      Rect xb = UiLayout.Place(UiSchema.MarketClose, new Rect(m.xMax - 50 * s, m.y + 8 * s, 40 * s, 40 * s), UiAnchor.TopRight);
      if (Guide.On) Guide.Target("market.close", xb);
      // Closing restores GUI.enabled before the early return.
      if (UIKit.Button(xb, "", UIKit.Btn)) { GUI.enabled = was; Play("back"); Hide(); return true; }
      UIKit.DrawPix(xb, "close", P.Ink, 0.5f);
      // bits stays a zero rect when the OS chrome shows; the branches that read bits.x only run
      // when it is hidden.
      Rect bits = default;
      if (!OsChrome.Shown) {
        // BITS chip: in a skin it IS that skin's chip (shared helper); else the
        // sheet's own gold strip.
        string bitsMsg = _bitsText;
        // A skinned chip's width includes a 26*s leading offset; the plain gold strip is at least
        // 70*s wide.
        float bitsW = PageLooks.Chip.Length > 0 ? UIKit.BitsChipWidth(bitsMsg) + 26 * s
          : Mathf.Max(70 * s, UIKit.Width(bitsMsg, _row) + 36 * s);
        bits = UiLayout.Place(UiSchema.MarketBits, new Rect(xb.x - bitsW - 8 * s, m.y + 13 * s, bitsW, 30 * s), UiAnchor.TopRight);
        if (PageLooks.Chip.Length > 0) {
          UIKit.BitsChip(new Rect(bits.x + 26 * s, bits.y, bits.width - 26 * s, bits.height), bitsMsg, PageLooks.Chip, true);
        } else {
          UIKit.DrawPanel(bits, P.Deep, P.Gold, UiSchema.MarketBits, 10, 2f);
          UIKit.DrawPix(new Rect(bits.x + 6 * s, bits.y + 5 * s, 20 * s, 20 * s), "bolt", P.Gold);
          Label(new Rect(bits.x + 28 * s, bits.y + 5 * s, bits.width - 32 * s, 22 * s),
            bitsMsg, _row, P.Gold);
        }
      }
      // The refit title fills from the left padding to 8*s short of the bits chip.
      if (kbHeader && !OsChrome.Shown) {
        float tx = m.x + 16 * s;
        UIKit.Label(UiLayout.Place(UiSchema.MarketTitle,
          new Rect(tx, m.y + 10 * s, bits.x - 8 * s - tx, UIKit.LineH(_head) + 6 * s)),
          "THE MARKET", _head);
      }
      // The circuit key: beside the chrome in a skin, under the title when refit,
      // else left of the bits chip.
      Rect circukey;
      if (OsChrome.Shown) {
        float kw = UiLayout.K(UiSchema.MarketKeyW) * s, kh = UiLayout.K(UiSchema.MarketKeyH) * s;
        float ky = m.y + 28 * s - kh / 2f, kx = m.x + 16 * s;
        kx += OsChrome.Inset(kx, ky, kh);
        circukey = UiLayout.Place(UiSchema.MarketCircuitKey, new Rect(kx, ky, kw, kh));
      } else if (kbHeader) {
        circukey = UiLayout.Place(UiSchema.MarketCircuitKey,
          new Rect(m.x + 16 * s, m.y + 10 * s + UIKit.LineH(_head) + UiLayout.K(UiSchema.MarketKeyGap) * s,
            UiLayout.K(UiSchema.MarketKeyW) * s, UiLayout.K(UiSchema.MarketKeyH) * s));
      } else {
        circukey = UiLayout.Place(UiSchema.MarketCircuitKey,
          new Rect(bits.x - 92 * s, m.y + 11 * s, 84 * s, 34 * s));
      }
      // Leaving for the circuit sheet hides this sheet, stops listening, closes the preview and
      // saves "circuit" as the hub_face pref before opening CircuitSheet.
      if (UIKit.FitButton(circukey, "CIRCUIT", kbHeader || OsChrome.Shown ? UIKit.Chip : UIKit.Btn)) {
        GUI.enabled = was; Play("toggle"); EndListen(); ItemPreview.Hide();
        Visible = false; _store.SetPref("hub_face", "circuit");
        CircuitSheet.Show(_store, "signal");
        return true;
      }
      // The dot is painted only on repaint, at the key's top-right corner.
      if (_circuitDot && e.type == EventType.Repaint)
        GUI.DrawTexture(new Rect(circukey.xMax - 12 * s, circukey.y + 3 * s, 9 * s, 9 * s),
          UIKit.Disc(new Color(1f, 0.82f, 0.25f), new Color(0.42f, 0.27f, 0.03f), 0.2f));
      UiPerf.Lap("m.header");
      // Tabs
      bool tabsKb = UiLayout.KB(UiSchema.MarketTabsRows2);
      // The refit tab layout uses rows of three; otherwise every tab shares one row.
      int cols = tabsKb ? 3 : TABS.Length;
      // In the refit and chrome layouts tabs start below the circuit key plus a gap, but never
      // above m.y + PORT_W*s.
      float belowHead = (kbHeader || OsChrome.Shown) ? Mathf.Max(m.y + PORT_W * s, circukey.yMax + UiLayout.K(UiSchema.MarketTabsGap) * s) : m.y + PORT_W * s;
      float th = 38 * s;
      float gapv = 5 * s;
      Rect tr = UiLayout.Place(UiSchema.MarketTabs,
        new Rect(m.x + 10 * s, belowHead, w - 20 * s, tabsKb ? th * 2 + gapv : th));
      // Columns split the width left over after 5*s gutters.
      float tw = (tr.width - (cols - 1) * 5 * s) / cols;
      float thh = tabsKb ? (tr.height - gapv) / 2f : tr.height;
      TabStyles(UIKit.Tab, UIKit.TabOn, P);
      for (int i = 0; i < TABS.Length; i++) {
        // i % cols gives the column and i / cols the row; e.g. with three columns, tab 4 lands in
        // column 1 of row 1.
        Rect br = new Rect(tr.x + (i % cols) * (tw + 5 * s), tr.y + (i / cols) * (thh + gapv), tw, thh);
        if (Guide.On) Guide.Target(TAB_TGT[i], br);
        bool on = _tab == TABS[i];
        // A tab switches only when it isn't already active and no request is busy. Switching
        // resets the measured height, restores that tab's remembered scroll, disarms rows, stops
        // listening and closes the preview.
        if (UIKit.FitButton(br, TAB_LBL[i], on ? _tOn[i] : _tOff[i]) && !on && !_busy) {
          _tab = TABS[i]; _contentH = 0; _scroll = _keep.Recall(_tab); _armed = null; EndListen(); ItemPreview.Hide(); Play("toggle");
          OnTab();
          Guide.Mark("market.tab", TABS[i], 0);
        }
        if (on && e.type == EventType.Repaint) {
          Color acc = TAB_COL[i];
          UIKit.DrawPanel(new Rect(br.x + 8 * s, br.yMax + 1 * s, br.width - 16 * s, 3 * s),
            acc, acc, 1.5f, 0.5f, 5f);
        }
      }
      UiPerf.Lap("m.tabs");
      // Body (scrolls)
      float bodyTop = tr.yMax + 8 * s;
      Rect body = UiLayout.Place(UiSchema.MarketBody,
        new Rect(m.x + 10 * s, bodyTop, w - 20 * s, m.yMax - 10 * s - bodyTop));
      // maxS uses the content height measured on the previous pass.
      float maxS = Mathf.Max(0, _contentH - body.height);
      // A press inside the body starts tracking, and _fling.Down's result seeds _dragged.
      if (!inert && e.type == EventType.MouseDown && body.Contains(e.mousePosition)) {
        _pressing = true; _dragged = _fling.Down(); _press = e.mousePosition; _lastY = e.mousePosition.y;
      }
      else if (e.type == EventType.MouseDrag && _pressing) {
        float dy = e.mousePosition.y - _lastY;
        _lastY = e.mousePosition.y;
        // Movement beyond 10*s from the press point turns it into a drag. Only drags scroll and
        // consume the event, so a short tap still reaches the row buttons.
        if (Mathf.Abs(e.mousePosition.y - _press.y) > 10 * s) _dragged = true;
        if (_dragged) {
          float before = _scroll;
          // Dragging upward (negative dy) increases the scroll, clamped to [0, maxS].
          _scroll = Mathf.Clamp(_scroll - dy, 0, maxS);
          _fling.Moved(_scroll - before, _scroll);
          e.Use();
        }
      }
      else if (e.rawType == EventType.MouseUp) _pressing = false;
      // A press outside the sheet closes it, except while the preview is open.
      if (!inert && e.type == EventType.MouseDown && !m.Contains(e.mousePosition)) { Hide(); e.Use(); return true; }
      _scroll = _fling.Tick(_scroll, maxS, _pressing && _dragged);
      _scroll = _keep.Settle(_scroll, maxS, _contentH);
      // The remembered scroll is updated for every tab except Capsules while _capMode is nonzero.
      if (_tab != Capsules || _capMode == 0) _keep.Note(_tab, _scroll);

      GUI.BeginGroup(body);
      // Content is drawn inside a group starting at -_scroll, so drawers work in group-local
      // coordinates and advance yy past their content.
      float yy = -_scroll;
      switch (_tab) {
        case Shop: DrawShop(ref yy, body.width, body.height, s, P); break;
        case Packs: DrawPacks(ref yy, body.width, body.height, s, P); break;
        case Exchange: DrawExchange(ref yy, body.width, body.height, s, P); break;
        case Wardrobe: DrawWardrobe(ref yy, body.width, body.height, s, P); break;
        case Capsules: DrawCapsules(ref yy, body.width, body.height, s, P); break;
        default: DrawListings(ref yy, body.width, body.height, s, P); break;
      }
      GUI.EndGroup();
      // yy ends at the content's bottom minus the scroll, so adding the scroll back plus 12*s
      // padding gives the full height; e.g. scroll 100 and end 400 give 512.
      _contentH = yy + _scroll + 12 * s;
      // The scrollbar only appears when content exceeds the body by more than one pixel. frac
      // sizes the thumb and pct places it.
      if (_contentH > body.height + 1) {
        float frac = body.height / _contentH;
        float pct = maxS > 0 ? _scroll / maxS : 0;
        Plain.ScrollBar(new Rect(body.xMax, body.y + 2 * s, 10 * s, body.height - 4 * s), frac, pct,
          _pressing && _dragged);
        if (!inert) Plain.MoreBelow(body, frac, pct);
      }
      UiPerf.Lap("m.body");
      // Restored before the preview so the preview itself stays interactive.
      GUI.enabled = was;
      if (inert) {
        DrawPreview(m, P);
        UiPerf.Lap("m.preview");
      }
      // Toast / progress
      string msg = _busy ? "THE NEXUS IS ANSWERING..."
        : (_toast != null && Time.unscaledTime - _toastAt < 2.8f ? _toast : null);
      if (msg != null) {
        // Red is used only for a bad toast, never for the busy message.
        bool bad = !_busy && _toastBad;
        Rect tb = UiLayout.Place(UiSchema.MarketToast, new Rect(m.x + 20 * s, m.yMax - 58 * s, w - 40 * s, 40 * s), UiAnchor.BottomRight);
        UIKit.DrawPanel(tb, P.Deep, bad ? P.Red : P.Gold, UiSchema.MarketToast, 10, 2, 6);
        Fit(new Rect(tb.x + 10 * s, tb.y + 10 * s, tb.width - 20 * s, 20 * s), msg, _row, bad ? P.Red : P.Gold);
      }
      // The sheet consumes every mouse and wheel event so nothing behind it reacts. The wheel
      // scrolls 20*s per unit, but not while the preview is open.
      if (e.isMouse || e.type == EventType.ScrollWheel) {
        if (e.type == EventType.ScrollWheel && !inert) _scroll = Mathf.Clamp(_scroll + UIKit.WheelY(e) * 20 * s, 0, maxS);
        if (e.type != EventType.Used) e.Use();
      }
      return true;
    }
    // The circuit key's dot - a tiny gold disc on the button while it is switched on.
    static bool _circuitDot;
    public static void CircuitDot(bool on) { _circuitDot = on; }
    static void SnapshotShop() {
      // The archive's hard limit of 100 is written out throughout this method.
      _slotsNote = _count + " buddies  -  room for " + _cap + " (up to " + 100 + ")";
      _slotRows.Clear();
      foreach (MarketItem m in MarketItems.OfKind("slots")) {
        // A slot item's Key holds its slot count as an invariant-culture integer; int.Parse throws
        // on anything else.
        int n = int.Parse(m.Key, System.Globalization.CultureInfo.InvariantCulture);
        // With cap 96 and a 5-slot item, 101 > 100, so the row is disabled with the "Too many"
        // text; once the cap reaches 100 every slot row shows ARCHIVE FULL.
        bool fits = _cap + n <= 100;
        _slotRows.Add(new Row {
          Name = m.Name, Sub = fits ? m.Desc + " (" + _cap + " -> " + (_cap + n) + ")" : "Too many - the archive holds " + 100 + " at most", Tint = true, Pal = 1,
          Btn = "BUY", Price = m.Price, Ok = fits, State = _cap >= 100 ? "ARCHIVE FULL" : null,
          Val = n, Tag = m, Tid = Tid(m.Item), PriceT = N(m.Price), Need = NeedOf(m.Price),
          Ico = "grid", ArtK = 1, ArtV = m.Item
        });
      }
      _provRows.Clear();
      // Provisions are sold five at a time, so price and shortfall text use five times the unit
      // price.
      foreach (MarketItem m in MarketItems.OfKind("prov")) {
        int have;
        // A key missing from the inventory leaves have at 0, and then no "YOU HAVE" line is shown.
        _inv.TryGetValue(m.Key, out have);
        bool full; string ico = ProvIcon(m.Key, out full);
        _provRows.Add(new Row {
          Name = m.Name, Sub = m.Desc, Tint = true, Pal = 1,
          Btn = "BUY 5", Price = m.Price * 5, Tag = m, Tid = Tid(m.Item), PriceT = N(m.Price * 5), Need = NeedOf(m.Price * 5),
          Have = have > 0 ? "YOU HAVE " + have : null,
          Ico = ico, IcoP = full, ArtK = 1, ArtV = m.Item
        });
      }
      _deedRows.Clear();
      // The Vale row always comes first, marked YOURS with an empty button label.
      _deedRows.Add(new Row {
        Name = "THE VALE", Sub = "Your first home - always yours", Tint = true, Pal = 4, Btn = "",
        State = "YOURS", Ico = "vale", ArtK = 0, ArtV = "vale"
      });
      // Owned deeds use palette 4 and YOURS. A published deed's art key gets a "pub:" prefix and
      // takes its tint.
      foreach (MarketItem m in MarketItems.OfKind("deed")) {
        bool own = _deeds.Contains(m.Key);
        DeedRow pub = MarketItems.PublishedDeed(m.Key);
        // When online, the price comes from the market for the server's version; otherwise the
        // catalog price is used.
        int pr = _online ? MarketItems.OnlinePriceOf(m.Item, Nexus.ServerVersion) : m.Price;
        _deedRows.Add(new Row {
          Name = m.Name, Sub = m.Desc, Tint = true, Pal = own ? 4 : 1,
          Btn = "BUY", Price = pr, State = own ? "YOURS" : null, Tag = m, Tid = Tid(m.Item), PriceT = N(pr), Need = NeedOf(pr),
          Ico = "vale", ArtK = 0, ArtV = pub != null ? "pub:" + m.Key : m.Key,
          ArtC = pub != null ? pub.Tint : null
        });
      }
      _stimRows.Clear();
      // The icon is chosen by key: overclock gets swords, plating gets a heart, and every other
      // stim gets a bolt.
      foreach (MarketItem m in MarketItems.OfKind("stim")) {
        int have;
        _stims.TryGetValue(m.Key, out have);
        _stimRows.Add(new Row {
          Name = m.Name, Sub = m.Desc, Tint = true, Pal = 1,
          Btn = "BUY", Price = m.Price, Tag = m, Tid = Tid(m.Item), PriceT = N(m.Price), Need = NeedOf(m.Price),
          Have = have > 0 ? "YOU HAVE " + have : null,
          Ico = m.Key == "overclock" ? "swords" : m.Key == "plating" ? "heart" : "bolt",
          ArtK = 1, ArtV = m.Item
        });
      }
      _bpRows.Clear();
      foreach (MarketItem m in MarketItems.OfKind("blueprint")) {
        int have;
        _bps.TryGetValue(m.Key, out have);
        // At ArchiveStore.BlueprintMax copies the row is disabled and reads as a full bag. Any
        // copies held switch it to palette 3.
        bool full = have >= ArchiveStore.BlueprintMax;
        _bpRows.Add(new Row {
          Name = m.Name, Sub = m.Desc, Tint = true, Pal = have > 0 ? 3 : 1,
          Btn = "BUY", Price = m.Price, Ok = !full, Tag = m, Tid = Tid(m.Item), PriceT = N(m.Price), Need = NeedOf(m.Price),
          Have = full ? "YOUR BAG IS FULL OF THESE" : (have > 0 ? "YOU HAVE " + have : null),
          Ico = "tool", ArtK = 1, ArtV = m.Item
        });
      }
      WantArt(_stimRows); WantArt(_bpRows); WantArt(_deedRows); WantArt(_provRows); WantArt(_slotRows);
    }
  }
}
