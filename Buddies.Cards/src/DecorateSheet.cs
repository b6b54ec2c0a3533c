/*
 * Shows a modal IMGUI sheet for decorating one card: a nickname field, a favourite toggle and one
 * swatch grid each for frame, border and finish, built from the pieces the store reports as held.
 * Show loads the card's row and the held lists into static fields, and Draw must then be called on
 * every OnGUI event while Visible; it draws the overlay, sorts presses into scrolling or taps, and
 * lays out the body. Every choice goes through Save, which writes the whole row with a bit mask of
 * changed columns (1 frame, 2 border, 4 finish, 8 nickname, 16 favourite) and then reads the row
 * back. Hide commits a pending nickname; Release drops references without saving.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Cards
{
    /// <summary>One buddy's own frame, border, finish, nickname and
    /// favourite mark.
    ///
    /// It lists the pieces the owner holds (ArchiveStore.HoldsPiece), one
    /// choice of each kind, and saves the whole row on every change.
    ///
    /// It closes on Back, on DONE and on a tap outside, and tells its
    /// caller via onChanged so the cards re-render. Guide marks are set
    /// when the sheet closes and when a change is saved.</summary>
    public static class DecorateSheet
    {
        /// <summary>The host's sound hook - a playback name.</summary>
        public static Action<string> Sound;

        /// <summary>
        /// Set by Show; Draw returns false and Save does nothing while _store is null, which is how
        /// Release turns the sheet off.
        /// </summary>
        private static ArchiveStore _store;
        private static string _seed = "", _name = "";
        /// <summary>
        /// The working copy of the row; an empty string means no piece of that kind, which the NONE
        /// tile shows as selected. Save re-reads these from the store after each write.
        /// </summary>
        private static string _frame = "", _border = "", _finish = "", _nick = "";
        private static bool _fav;
        /// <summary>
        /// The onChanged callback from Show, called after every successful save.
        /// </summary>
        private static Action _changed;

        /// <summary>Held pieces of each kind.</summary>
        private static readonly List<CosItem> _frames = new List<CosItem>();
        private static readonly List<CosItem> _borders = new List<CosItem>();
        private static readonly List<CosItem> _finishes = new List<CosItem>();
        /// <summary>
        /// The piece equipped for each kind, read at Show; the NONE tile names it.
        /// </summary>
        private static string _eqFrame = "", _eqBorder = "", _eqFinish = "";

        /// <summary>
        /// Header text built once in Show, so Draw does no string joining each frame.
        /// </summary>
        private static string _headLine = "";

        /// <summary>
        /// True when the nickname text differs from what was last saved; the next Save of any
        /// column then also writes the nickname (part 8).
        /// </summary>
        private static bool _nickDirty;
        /// <summary>
        /// Time.unscaledTime at Show; Draw's 0.22 s opening animation counts from it, so it runs
        /// even when the time scale is zero.
        /// </summary>
        private static float _shownAt;
        /// <summary>
        /// _scroll is the body's scroll offset, _contentH the body height measured at the end of
        /// the previous Draw, and _lastY the last pointer y while dragging.
        /// </summary>
        private static float _scroll, _contentH, _lastY;
        /// <summary>
        /// _dragged turns true once a press moves more than 10 scaled pixels and stays true until
        /// the next press, so every button in the body ignores the release that ends a drag.
        /// </summary>
        private static bool _pressing, _dragged;
        private static Vector2 _press;
        private static TouchScreenKeyboard _kb;   // mobile nickname source
        /// <summary>
        /// Error text shown for 2.6 s from _toastAt after a failed save.
        /// </summary>
        private static string _toast;
        private static float _toastAt;
        /// <summary>
        /// Keeps the scroll offset under the key "decor" between openings.
        /// </summary>
        private static readonly ScrollKeep _keep = new ScrollKeep();

        private static GUIStyle _head, _sub, _lbl, _tile, _tileSm, _field, _fieldTxt;

        /// <summary>Per-item names shortened once, keyed by id; content ids
        /// are fixed for a session.</summary>
        private static readonly Dictionary<string, string> _short =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Scale and layout version the styles were last built for; -1 forces a build on first use.
        /// </summary>
        private static float _styled = -1f;
        private static int _styledV = -1;
        /// <summary>
        /// Checked in order and only the first match is stripped, so "GOLD FRAME" becomes "GOLD";
        /// the match is ordinal, so case must agree.
        /// </summary>
        private static readonly string[] SUFFIXES =
            { " FRAME", " TUBE", " FINISH", " BORDER" };
        private const string NO_FRAMES =
            "no frames held yet - THE MARKET's WARDROBE sells them";
        private const string NO_BORDERS =
            "no borders held yet - THE MARKET's WARDROBE sells them";
        private const string NO_FINISHES =
            "no finishes held yet - THE MARKET's WARDROBE sells them";

        /// <summary>
        /// True from a successful Show until Hide or Release.
        /// </summary>
        public static bool Visible { get; private set; }

        /// <summary>Opens onto <paramref name="seed"/>. Reads the live ROW so
        /// reopening after a save shows what was saved.</summary>
        public static void Show(ArchiveStore store, string seed, string name,
                                Action onChanged)
        {
            // Returns before touching any state, so the sheet stays as it was.
            if (store == null || string.IsNullOrEmpty(seed)) return;
            _store = store; _seed = seed; _name = name ?? "";
            _changed = onChanged;
            try
            {
                // A missing row leaves every piece empty and favourite off.
                var d = store.Decor(seed);
                _frame = d == null ? "" : (d.Frame ?? "");
                _border = d == null ? "" : (d.Border ?? "");
                _finish = d == null ? "" : (d.Finish ?? "");
                // The stored nickname passes through CardLooks.Ascii before it can be edited.
                _nick = d != null ? CardLooks.Ascii(d.Nick) : "";   // safe entry
                _fav = d != null && d.Fav;
                _eqFrame = store.Equipped("frame");
                _eqBorder = store.Equipped("border");
                _eqFinish = store.Equipped("finish");
                // Refills the three held lists, caching shortened names on the way.
                Held("frame", _frames); Held("border", _borders); Held("finish", _finishes);
                _headLine = _name + "  -  THIS CARD ONLY";
            }
            catch (Exception e)
            {
                // On a failure Visible is never set, so the sheet does not open; the fields
                // assigned above keep their new values.
                Debug.LogError("[DECORATE] open: " + e); return;
            }
            // With _contentH at zero, the first Draw computes a maximum scroll of zero until the
            // body has been measured once.
            _nickDirty = false; _contentH = 0f;
            // Restores the offset last noted, so reopening returns to the same place.
            _scroll = _keep.Recall("decor");
            _toast = null;
            Visible = true; _shownAt = Time.unscaledTime;
            Scan.Haptics.Buzz(8);
            Snd.Play("sheet.open", 1f, 0f);
            // Only up to the first 12 characters of the seed are logged; Math.Min keeps Substring
            // in range for shorter seeds.
            Debug.Log("[DECORATE] open " + seed.Substring(0, Math.Min(12, seed.Length))
                + ": " + _frames.Count + " frames, " + _borders.Count
                + " borders, " + _finishes.Count + " finishes held");
        }

        /// <summary>
        /// Fills into with every piece of this kind that the store reports as held, in
        /// Cosmetics.OfKind order.
        /// </summary>
        private static void Held(string kind, List<CosItem> into)
        {
            // Cleared first so repeated Shows do not duplicate entries.
            into.Clear();
            foreach (var it in Cosmetics.OfKind(kind))
                if (_store.HoldsPiece(it.Id))
                {
                    into.Add(it);
                    // Shortened once per item per session, keyed by id.
                    if (!_short.ContainsKey(it.Id))
                        _short[it.Id] = Short(it.Name);
                }
            // The equipped piece is cached too, because the NONE tile names it even when it is not
            // held; an id with no item gives null and is skipped.
            var eq = Cosmetics.Of(_store.Equipped(kind));   // may not be held
            if (eq != null && !_short.ContainsKey(eq.Id))
                _short[eq.Id] = Short(eq.Name);
        }

        /// <summary>Closes and returns to the screen it was opened from.
        /// Leaving with the keyboard up saves the nickname first.</summary>
        public static void Hide()
        {
            // A second Hide does nothing, so the nickname is not saved twice and the guide is
            // marked once.
            if (!Visible) return;
            // Pulls the keyboard's last text into _nick first; PollKeyboard may already drop the
            // keyboard, hence the second null check before closing it.
            if (_kb != null) { PollKeyboard(); if (_kb != null) _kb.active = false; _kb = null; }
            // Writes the nickname column only if it changed since the last save.
            if (_nickDirty) Save("nickname", 8);
            Visible = false;
            Guide.Mark("decorate.close");
        }

        /// <summary>Drops the keyboard and the store references.</summary>
        public static void Release()
        {
            // Unlike Hide, nothing is saved and no guide mark is set.
            if (_kb != null) { _kb.active = false; _kb = null; }
            Visible = false;
            _store = null; _changed = null;
        }

        private static void Play(string k)
        {
            // A throwing host hook is swallowed so sound cannot interrupt drawing.
            if (Sound != null) { try { Sound(k); } catch { } }
        }

        /// <summary>Saves the WHOLE row; <paramref name="part"/> names the
        /// columns written.</summary>
        private static void Save(string what, int part)
        {
            // After Release there is no store to write to.
            if (_store == null) return;
            try
            {
                // Example: typing in the field sets _nickDirty, then tapping a frame swatch calls
                // Save with part 1; the mask below becomes 9 and both columns are written.
                _nick = CardLooks.Ascii(_nick);  // safe entry
                // A nick committed all at once (mobile keyboard, Done) must
                // be written even if the first pass below has not seen it.
                if (_nickDirty) part |= 8;
                _store.SetDecor(new DecorRow
                {
                    Seed = _seed, Frame = _frame, Border = _border,
                    Finish = _finish, Nick = _nick, Fav = _fav,
                }, part);
                // Reads back what the store kept, so the sheet shows stored values rather than
                // only the requested ones. The nickname is skipped when it was written or is being
                // typed, so text being entered is not replaced by the stored copy.
                var d = _store.Decor(_seed);
                _frame = d == null ? "" : (d.Frame ?? "");
                _border = d == null ? "" : (d.Border ?? "");
                _finish = d == null ? "" : (d.Finish ?? "");
                _fav = d != null && d.Fav;
                // The nickname is read back only when it was not the piece
                // being saved and the keyboard is not up.
                if ((part & 8) == 0 && _kb == null)
                    _nick = d != null ? CardLooks.Ascii(d.Nick) : "";   // safe echo
                _nickDirty = false;
                // Cached card looks are invalidated before onChanged, so the caller's re-render
                // sees the new row.
                CardLooks.Invalidate();
                if (_changed != null) _changed();
                // With a server ledger the new state is also queued for upload.
                if (_store.ServerLedger) Net.Nexus.UplinkStateSoon();
                Debug.Log("[DECORATE] " + _seed.Substring(0, Math.Min(12, _seed.Length))
                    + " " + what + ": frame " + Or(_frame)
                    + ", border " + Or(_border) + ", finish " + Or(_finish)
                    + (_nick.Length > 0 ? ", nick set" : "")
                    + (_fav ? ", favourite" : ""));
                Guide.Mark("decorate.saved", what);
                // Clearing saves as "nickname cleared", so only a non-empty nickname saved as
                // "nickname" sets this mark.
                if (what == "nickname" && _nick.Length > 0) Guide.Mark("decorate.nick");
                if (what == "favourite") Guide.Mark("decorate.fav");
            }
            catch (Exception e)
            {
                Debug.LogError("[DECORATE] save: " + e);
                // The fields keep the unsaved values; Draw shows this text for 2.6 s.
                _toast = "THE CARD COULD NOT BE SAVED"; _toastAt = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Log helper: empty pieces print as a dash.
        /// </summary>
        private static string Or(string s)
        { return string.IsNullOrEmpty(s) ? "-" : s; }

        private static void Styles()
        {
            // Font sizes depend on both layout scale and text scale, so their product is the cache
            // key.
            var ss = UIKit.Scale * UIKit.TextScale;
            // Rebuilds only when that product moves by more than 1e-4 or the layout version
            // changes; the _head null test covers the first call.
            if (_head != null && Mathf.Abs(ss - _styled) < 1e-4f
                && _styledV == UiLayout.Version) return;
            _styled = ss;
            _styledV = UiLayout.Version;
            _head = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft, wordWrap = false,
                fontSize = UIKit.Fs(17f) };
            _sub = new GUIStyle(UIKit.Small) { alignment = TextAnchor.UpperLeft, wordWrap = true,
                fontSize = UIKit.Fs(11.5f) };
            _lbl = new GUIStyle(UIKit.Body) { alignment = TextAnchor.MiddleLeft, wordWrap = false,
                fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(13f) };
            _tile = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false,
                fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(12f) };
            _tileSm = new GUIStyle(UIKit.Small) { alignment = TextAnchor.UpperCenter, wordWrap = false,
                fontSize = UIKit.Fs(9.5f) };
            _field = new GUIStyle(UIKit.Field) { fontSize = UIKit.Fs(13f), alignment = TextAnchor.MiddleLeft };
            _fieldTxt = new GUIStyle(UIKit.Body) { fontSize = UIKit.Fs(13f), alignment = TextAnchor.MiddleLeft,
                wordWrap = false, clipping = TextClipping.Clip, richText = false };
        }

        private static void Label(Rect r, string t, GUIStyle st, Color c)
        {
            // Draws only on Repaint, since a label takes no input.
            if (Event.current.type != EventType.Repaint) return;
            var prev = GUI.contentColor;
            // Text colour is forced to white so the contentColor tint alone decides the colour;
            // the previous tint is restored afterwards.
            GUI.contentColor = c; st.normal.textColor = Color.white;
            UIKit.Label(r, t, st); GUI.contentColor = prev;
        }

        /// <summary>
        /// Same as Label, but through UIKit.Fit with a fixed 0.62 argument.
        /// </summary>
        private static void Fit(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            var prev = GUI.contentColor;
            GUI.contentColor = c; st.normal.textColor = Color.white;
            UIKit.Fit(r, t, st, 0.62f); GUI.contentColor = prev;
        }

        // ---------- Draw ----------

        /// <summary>Returns false to let the caller draw the screen below.</summary>
        public static bool Draw()
        {
            // Returning false lets the caller draw the screen below; true means the sheet has
            // taken this event.
            if (!Visible || _store == null) return false;
            Styles();
            // Polled on every event so mobile keyboard text reaches _nick before the field is
            // drawn.
            PollKeyboard();

            var ev = Event.current; var P = ArchiveTheme.P;
            float s = UIKit.Scale;
            var safe = Screen.safeArea;

            // t runs from 0 to 1 over 0.22 s after Show and e eases it along a cubic Bezier; for
            // example, at 0.11 s t is 0.5.
            float t = Mathf.Clamp01((Time.unscaledTime - _shownAt) / 0.22f);
            float e = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, t);
            if (ev.type == EventType.Repaint)
            {
                var pc = GUI.color;
                // A full-screen dark tint whose alpha rises with e to 0.66, drawn first so
                // everything behind the frame looks dimmed.
                GUI.color = new Color(0.015686275f, 0.039215688f, 0.078431375f, 0.66f * e);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = pc;
            }

            // Frame width is the safe-area width less 20 scaled pixels, capped at 460; at s = 1 a
            // 390-wide safe area gives 370.
            float fw = Mathf.Min(safe.width - 20f * s, 460f * s);
            // fx centres the frame. Below, Screen.safeArea counts y from the bottom and GUI from
            // the top, so Screen.height - safe.yMax is the top inset, with 22 scaled pixels of
            // margin above and below.
            float fx = Screen.width / 2f - fw / 2f;
            // The frame sits inside the safe area, or inside the OS chrome's
            // band when that is shown.
            float fy = Screen.height - safe.yMax + 22f * s, fh = safe.height - 44f * s;
            bool osb = OsChrome.Shown;
            if (osb)
            {
                float bt, bb;
                OsChrome.Band(out bt, out bb);
                // When OS chrome is shown, its band replaces the safe-area span.
                fy = bt; fh = bb - bt;
            }
            // The frame slides up into place as it opens.
            var fr = UiLayout.Place(UiSchema.DecorateFrame,
                new Rect(fx, fy + (1f - e) * 40f * s, fw, fh), UiAnchor.Top);
            // At e = 0 the frame sits 40 scaled pixels lower and reaches its place as e reaches 1;
            // UiLayout.Place may resize it, so later widths use the placed frame.
            fw = fr.width;
            if (ev.type == EventType.Repaint)
            {
                // The fade is applied once to the whole frame.
                var pc = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, e);
                UIKit.DrawPanel(fr, P.Surface, P.Border, UiSchema.DecorateFrame, 16f, 2.5f, 12f, 3f);
                GUI.color = pc;
            }

            if (!osb)
            {
                // Without OS chrome the title and subheading take separate rows; with it only the
                // subheading is drawn, beside the close button.
                Label(new Rect(fr.x + 16f * s, fr.y + 10f * s, fw - 80f * s,
                    UIKit.LineH(_head) + 6f * s), "DECORATE", _head, P.Ink);
            }
            var closeR = UiLayout.Place(UiSchema.DecorateClose,
                new Rect(fr.xMax - 50f * s, fr.y + 8f * s, 40f * s, 40f * s), UiAnchor.TopRight);
            // Handled before the body and the tap-off test, so a press on the close button closes
            // the sheet and leaves Draw at once.
            if (UIKit.Button(closeR, "", UIKit.Btn)) { Play("back"); Hide(); ev.Use(); return true; }
            UIKit.DrawPix(closeR, "close", P.Ink, 0.5f);
            if (osb)
            {
                // The heading sits beside the close button, clear of the
                // OS chrome.
                float hx = fr.x + 16f * s;
                // Shifts the heading right by however much OS chrome overlaps that strip.
                hx += OsChrome.Inset(hx, fr.y + 8f * s, 40f * s);
                Fit(new Rect(hx, fr.y + 8f * s, closeR.x - hx - 8f * s, 40f * s),
                    _headLine, _sub, P.Dim);
            }
            else
            {
                Fit(new Rect(fr.x + 16f * s, fr.y + 48f * s, fw - 32f * s, UIKit.LineH(_sub)),
                    _headLine, _sub, P.Dim);
            }
            // The body starts below the heading block: 58 scaled pixels down with OS chrome,
            // otherwise below the title and subheading lines.
            float bodyTop = osb ? fr.y + 58f * s
                : fr.y + 52f * s + UIKit.LineH(_sub) + 6f * s;
            var body = UiLayout.Place(UiSchema.DecorateBody,
                new Rect(fr.x + 10f * s, bodyTop, fw - 20f * s, fr.yMax - 10f * s - bodyTop));

            // Scroll - pressing inside the body and dragging never fires a
            // swatch or a button.
            float maxScroll = Mathf.Max(0f, _contentH - body.height);
            // maxScroll, above, uses _contentH from the previous pass; 900 of content in a
            // 600-tall body allows 300. A press inside the body starts tracking, keeping its point
            // for measuring drag distance.
            if (ev.type == EventType.MouseDown && body.Contains(ev.mousePosition))
            { _pressing = true; _dragged = false; _press = ev.mousePosition; _lastY = ev.mousePosition.y; }
            else if (ev.type == EventType.MouseDrag && _pressing)
            {
                // dy is the move since the last drag event, while _press stays fixed so the 10
                // scaled pixel threshold is measured from the press point.
                float dy = ev.mousePosition.y - _lastY; _lastY = ev.mousePosition.y;
                if (Mathf.Abs(ev.mousePosition.y - _press.y) > 10f * s) _dragged = true;
                // Dragging down lowers _scroll so the content follows the finger; the event is
                // used so buttons do not see it.
                if (_dragged) { _scroll = Mathf.Clamp(_scroll - dy, 0f, maxScroll); ev.Use(); }
            }
            else if (ev.rawType == EventType.MouseUp) _pressing = false;
            // Any press outside the frame, including on the dimmed overlay, closes the sheet. The
            // release test above uses rawType so tracking ends even when a control has already
            // used the release.
            if (ev.type == EventType.MouseDown && !fr.Contains(ev.mousePosition))
            { Hide(); ev.Use(); return true; }   // tap off - close

            // Settled before the pass so the body never draws above
            // maxScroll.
            _scroll = _keep.Settle(_scroll, maxScroll, _contentH);
            // Noted every frame so Show can recall the offset whichever way the sheet closed.
            _keep.Note("decor", _scroll);
            // Inside the group, coordinates start at the body's corner and drawing is clipped to
            // it, so y starts at minus the scroll offset.
            GUI.BeginGroup(body);
            float y = -_scroll, vh = body.height;
            DrawBody(ref y, body.width, vh, s, P);
            GUI.EndGroup();
            // DrawBody leaves y at the content bottom minus the scroll; adding the scroll back
            // plus 12 scaled pixels of padding gives the full height used by the next pass.
            _contentH = y + _scroll + 12f * s;

            // The toast from a failed save shows for 2.6 s over the bottom of the frame.
            if (_toast != null && Time.unscaledTime - _toastAt < 2.6f)
            {
                var tr = UiLayout.Place(UiSchema.DecorateToast,
                    new Rect(fr.x + 20f * s, fr.yMax - 58f * s, fw - 40f * s, 40f * s), UiAnchor.Bottom);
                UIKit.DrawPanel(tr, P.Deep, P.Red, UiSchema.DecorateToast, 10f, 2f, 6f, 0f);
                Fit(new Rect(tr.x + 10f * s, tr.y + 10f * s, tr.width - 20f * s, 20f * s), _toast, _lbl, P.Red);
            }

            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                // The wheel moves 20 scaled pixels per unit of UIKit.WheelY, clamped to
                // 0..maxScroll.
                if (ev.type == EventType.ScrollWheel)
                    _scroll = Mathf.Clamp(_scroll + UIKit.WheelY(ev) * 20f * s, 0f, maxScroll);
                // Any mouse or wheel event still unused is consumed here, so the screen below gets
                // no input while the sheet is up.
                if (ev.type != EventType.Layout) ev.Use();
            }
            return true;
        }

        /// <summary>
        /// Lays out the body from top to bottom in group coordinates, moving y past each row; vh is
        /// the visible height used to skip off-screen tiles.
        /// </summary>
        private static void DrawBody(ref float y, float w, float vh, float s, Palette P)
        {
            // NICKNAME (optional).
            float fieldH = Mathf.Max(40f * s, UIKit.LineH(_field) + 14f * s);
            Label(new Rect(4f * s, y, w, UIKit.LineH(_lbl)), "NICKNAME", _lbl, P.Teal);
            y += UIKit.LineH(_lbl) + 4f * s;
            // Width kept for the CLEAR button; the field takes the rest less an 8 pixel gap.
            float clr = 92f * s;
            var fieldR = UiLayout.Place(UiSchema.DecorateField,
                new Rect(0f, y, w - clr - 8f * s, fieldH));
            string nick = NickField(fieldR, P, s);
            // A changed nickname is only marked dirty here; it is written on Enter, on keyboard
            // Done, on close, or with the next save of any column.
            if (nick != _nick) { _nick = nick; _nickDirty = true; }
            // CLEAR does nothing after a drag or when the nickname is already empty.
            if (UIKit.FitButton(new Rect(w - clr, y, clr, fieldH), "CLEAR",
                    UIKit.Btn) && !_dragged && _nick.Length > 0)
            {
                _nick = "";
                // The keyboard is dropped first so PollKeyboard cannot pull its old text back in.
                if (_kb != null) { _kb.active = false; _kb = null; }
                Save("nickname cleared", 8);
                Play("toggle");
            }
            y += fieldH + 4f * s;
            Fit(new Rect(4f * s, y, w - 8f * s, UIKit.LineH(_sub)),
                "up to 24 letters - the card shows it; the dossier keeps the real name",
                _sub, P.Dim);
            y += UIKit.LineH(_sub) + 10f * s;

            // FAVOURITE - one toggle.
            var favR = UiLayout.Place(UiSchema.DecorateFav,
                new Rect(0f, y, w, fieldH));
            // The full-width button is invisible; the panel, heart and label below give it its
            // look.
            if (UIKit.Button(favR, "", GUIStyle.none) && !_dragged)
            {
                _fav = !_fav;
                // Favourite alone is part 16; the label passed here also decides which guide mark
                // Save sets.
                Save(_fav ? "favourite" : "not favourite", 16);
                Play(_fav ? "equip" : "toggle");
                Scan.Haptics.Buzz(8);
            }
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(favR, P.Deep, _fav ? P.Gold : P.Line,
                    UiSchema.DecorateFav, 12f, _fav ? 2.5f : 1.5f, _fav ? 5f : 0f, 0f);
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPix(new Rect(favR.x + 12f * s, favR.center.y - 11f * s, 22f * s, 22f * s),
                    "heart", _fav ? P.Gold : P.Dim, 1f);
            Fit(new Rect(favR.x + 44f * s, favR.y, favR.width - 56f * s, favR.height),
                _fav ? "FAVOURITE - MARKED" : "FAVOURITE - TAP TO MARK THIS CARD",
                _lbl, _fav ? P.Gold : P.Ink);
            y += favR.height + 12f * s;

            // Parts 1, 2 and 4 are separate bits, so each grid flags only its own column; current
            // is passed by ref so Save sees the new choice.
            Kind(ref y, w, vh, s, P, "FRAME", "the ring round the portrait window",
                 "frame", 1, _frames, _eqFrame, ref _frame);
            Kind(ref y, w, vh, s, P, "BORDER", "the liner of the card's body",
                 "border", 2, _borders, _eqBorder, ref _border);
            Kind(ref y, w, vh, s, P, "FINISH", "the holo coat on the card's face (the top card)",
                 "finish", 4, _finishes, _eqFinish, ref _finish);
            y += 6f * s;
            // DONE is centred at half the body width and is at least 42 scaled pixels tall.
            var doneR = new Rect(w * 0.25f, y, w * 0.5f,
                Mathf.Max(42f * s, UIKit.LineH(UIKit.BtnPri) + 16f * s));
            // DONE closes the same way as Back, saving a pending nickname through Hide.
            if (UIKit.FitButton(doneR, "DONE", UIKit.BtnPri) && !_dragged) { Play("back"); Hide(); }
            y += doneR.height + 8f * s;
        }

        /// <summary>One kind's swatch grid: NONE first, then the held pieces.
        /// Tapping a swatch saves the whole row at once.</summary>
        private static void Kind(ref float y, float w, float vh, float s, Palette P,
                                 string title, string note, string kind,
                                 int part, List<CosItem> held,
                                 string equipped, ref string current)
        {
            // The title takes the left 40% of the row and the note the rest.
            Label(new Rect(4f * s, y, w * 0.4f, UIKit.LineH(_head)), title, _head, P.Teal);
            Fit(new Rect(w * 0.4f, y + 4f * s, w * 0.6f - 4f * s, UIKit.LineH(_sub)),
                note, _sub, P.Dim);
            y += UIKit.LineH(_head) + 4f * s;

            // At s = 1 and w = 360 there are 4 columns, tw = (360 - 24) / 4 = 84 and the swatch is
            // 72; above 400 scaled pixels there are 5.
            int cols = w > 400f * s ? 5 : 4;
            float gap = 8f * s, tw = (w - gap * (cols - 1)) / cols;
            float sw = tw - 12f * s;
            // tileMin fits the swatch, its padding and one caption line; tileH is whatever extra
            // height UiLayout.Place adds to a tile, kept so rows are spaced evenly.
            float tileMin = sw + 12f * s + UIKit.LineH(_tileSm) + 6f * s,
                tileH = UiLayout.Place(UiSchema.DecorateTile,
                    new Rect(0f, 0f, tw, tileMin)).height - tileMin;
            // One extra tile for NONE at index 0; held pieces follow at i - 1.
            int count = held.Count + 1;
            var eq = Cosmetics.Of(equipped);
            for (int i = 0; i < count; i++)
            {
                // Row is i / cols and column i % cols; rows are tileMin + tileH + gap apart.
                var r = new Rect(i % cols * (tw + gap), y + i / cols * (tileMin + tileH + gap), tw, tileMin);
                // Tiles outside the visible body, allowing 4 scaled pixels of slack, are neither
                // drawn nor clickable.
                if (r.yMax < -4f * s || r.y > vh + 4f * s) continue;   // off-screen
                var tr = UiLayout.Place(UiSchema.DecorateTile, r);
                bool isNone = i == 0;
                var it = isNone ? null : held[i - 1];
                // NONE is selected when the row has no piece of this kind; otherwise the ids must
                // match exactly.
                bool sel = isNone ? string.IsNullOrEmpty(current) : it.Id == current;
                if (Event.current.type == EventType.Repaint)
                    UIKit.DrawPanel(tr, P.Deep, sel ? P.Teal : P.Line, UiSchema.DecorateTile, 10f,
                        sel ? 2.5f : 1.5f, sel ? 5f : 0f, 0f);
                var swatch = UiLayout.Place(UiSchema.DecorateSwatch,
                    new Rect(tr.x + 6f * s, tr.y + 6f * s, sw, sw));
                if (isNone)
                {
                    Fit(new Rect(swatch.x, swatch.y + sw * 0.28f, sw, UIKit.LineH(_tile)),
                        "NONE", _tile, sel ? P.Teal : P.Ink);
                    // NONE's second line and its caption name the equipped piece, or report that
                    // nothing is equipped.
                    Fit(new Rect(swatch.x, swatch.y + sw * 0.28f + UIKit.LineH(_tile),
                        sw, UIKit.LineH(_tileSm) * 2f),
                        eq != null ? "follows the equipped" : "nothing equipped",
                        _tileSm, P.Dim);
                    Fit(new Rect(tr.x + 4f * s, swatch.yMax + 6f * s, tr.width - 8f * s,
                        UIKit.LineH(_tileSm)),
                        eq != null ? ShortOf(eq) : "-", _tileSm, P.Dim);
                }
                else
                {
                    // When CardLooks.DrawSwatch returns false, a plain panel fills the swatch
                    // instead.
                    if (Event.current.type == EventType.Repaint
                        && !CardLooks.DrawSwatch(swatch, it))
                        UIKit.DrawPanel(swatch, P.Surface, P.Line, UiSchema.DecorateSwatch, 8f, 1.5f, 0f, 0f);
                    Fit(new Rect(tr.x + 4f * s, swatch.yMax + 6f * s, tr.width - 8f * s,
                        UIKit.LineH(_tileSm)), ShortOf(it), _tileSm, sel ? P.Teal : P.Ink);
                }
                // Tapping the selected tile does nothing, and taps after a drag are ignored.
                if (UIKit.Button(tr, "", GUIStyle.none) && !_dragged && !sel)
                {
                    current = isNone ? "" : it.Id;
                    Save(kind + " " + (isNone ? "none" : it.Id), part);
                    Play("equip");
                    Scan.Haptics.Buzz(8);
                }
            }
            // Rounds the tile count up to whole rows: 4 tiles in 4 columns make 1 row, 5 make 2.
            y += (count + cols - 1) / cols * (tileMin + tileH + gap);
            // Only NONE is shown then, so a line says where pieces can be got.
            if (held.Count == 0)
            {
                Fit(new Rect(4f * s, y, w - 8f * s, UIKit.LineH(_sub)),
                    kind == "frame" ? NO_FRAMES : (kind == "border" ? NO_BORDERS : NO_FINISHES),
                    _sub, P.Dim);
                y += UIKit.LineH(_sub) + 4f * s;
            }
            y += 10f * s;
        }

        /// <summary>Item names carry their kind word; a tile shows the name
        /// without that trailing word.</summary>
        private static string Short(string name)
        {
            // Null or empty names give an empty string.
            if (string.IsNullOrEmpty(name)) return "";
            foreach (var suf in SUFFIXES)
                if (name.EndsWith(suf, StringComparison.Ordinal))
                    return name.Substring(0, name.Length - suf.Length);
            return name;
        }

        private static string ShortOf(CosItem it)
        {
            string sh;
            // Falls back to the full name for an item Held has not cached.
            return _short.TryGetValue(it.Id, out sh)
                ? sh : it.Name;
        }

        /// <summary>The stored nickname is printable ASCII only and at most
        /// 24 characters - the mobile keyboard and the desktop text field
        /// both answer here.</summary>
        private static string Filter(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            // Fast path: a string of at most 24 printable ASCII characters comes back unchanged.
            bool already = t.Length <= 24;
            foreach (char c in t) if (c < 32 || c > 126) { already = false; break; }
            if (already) return t;
            var b = new StringBuilder(24);
            // Otherwise characters outside 32..126 are dropped and the first 24 kept: "Zoë"
            // becomes "Zo", and 30 plain letters become their first 24.
            foreach (char c in t)
            {
                if (c >= 32 && c <= 126) b.Append(c);
                if (b.Length >= 24) break;
            }
            return b.ToString();
        }

        /// <summary>The nickname source: the platform keyboard on mobile,
        /// a GUI text field everywhere else.</summary>
        private static string NickField(Rect r, Palette P, float s)
        {
            // This desktop path is also used on mobile builds that lack keyboard support.
            if (!Application.isMobilePlatform || !TouchScreenKeyboard.isSupported)
            {
                // The nickname is saved the moment Enter is pressed.
                if (Event.current.type == EventType.KeyDown
                    && (Event.current.keyCode == KeyCode.Return
                        || Event.current.keyCode == KeyCode.KeypadEnter))
                {
                    // The Enter test runs before the text field in the same event, and saves only
                    // a changed nickname.
                    if (_nickDirty) Save("nickname", 8);
                }
                // TextField caps typing at 24 characters; Filter also strips non-ASCII text such
                // as pasted symbols.
                string typed = Filter(GUI.TextField(r, _nick ?? "",
                    24, _field));
                // The placeholder is drawn at 35% opacity only while the field is empty.
                if (string.IsNullOrEmpty(typed) && Event.current.type == EventType.Repaint)
                {
                    var pc = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.35f);
                    UIKit.Label(new Rect(r.x + 10f * s, r.y, r.width - 20f * s, r.height),
                        "a nickname for this card", _fieldTxt);
                    GUI.color = pc;
                }
                return typed;
            }
            // On mobile the field is only a drawn panel and label, outlined in teal while the
            // keyboard is open.
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(r, new Color(0.9f, 0.94f, 1f, 0.95f),
                    _kb != null ? P.Teal : P.Border, UiSchema.DecorateField, 6f, 2f, 0f, 0f);
            _fieldTxt.normal.textColor = string.IsNullOrEmpty(_nick)
                ? new Color(0.45f, 0.5f, 0.6f) : new Color(0.10f, 0.14f, 0.22f);
            UIKit.Label(new Rect(r.x + 12f * s, r.y, r.width - 24f * s, r.height),
                string.IsNullOrEmpty(_nick) ? "a nickname for this card" : _nick, _fieldTxt);
            // A tap opens a new platform keyboard capped at 24 characters, closing any earlier
            // one.
            if (UIKit.Button(r, "", GUIStyle.none) && !_dragged)
            {
                if (_kb != null) _kb.active = false;
                _kb = TouchScreenKeyboard.Open(_nick ?? "",
                    TouchScreenKeyboardType.Default, false, false, false, false,
                    "nickname (24 letters)", 24);
            }
            // Returns _nick unchanged; keyboard text arrives through PollKeyboard, so DrawBody
            // sees no change from this call.
            return _nick;
        }

        /// <summary>Pulls the mobile keyboard into _nick and saves on its
        /// DONE. The buffer is filtered first: a phone buffer may hold
        /// emoji or anything else.</summary>
        private static void PollKeyboard()
        {
            // Called on every Draw and from Hide; does nothing without an open keyboard.
            if (_kb == null) return;
            string typed = Filter(_kb.text ?? "");
            // Text is copied while typing and on Done, so _nick tracks the keyboard live.
            if (_kb.status == TouchScreenKeyboard.Status.Visible
                || _kb.status == TouchScreenKeyboard.Status.Done)
            {
                if (typed != _nick) { _nick = typed; _nickDirty = true; }
            }
            // Any status other than Visible ends the session: only Done saves, and the reference
            // is dropped either way. After a cancel, text already copied stays in _nick and stays
            // dirty, so a later save or Hide writes it.
            if (_kb.status != TouchScreenKeyboard.Status.Visible)
            {
                if (_kb.status == TouchScreenKeyboard.Status.Done && _nickDirty)
                    Save("nickname", 8);
                _kb = null;
            }
        }
    }
}
