/*
 * Lays out and paints a Dossier page with Unity's immediate-mode GUI, once per GUI event. Draw
 * walks every section and item and moves a y cursor down by each item's measured height. It paints
 * only on Repaint and only items that overlap the rect, while buttons are handled on every event
 * so clicks register. Draw records ContentHeight and the rect; HandleDrag uses both to clamp drag
 * and wheel scrolling, so it acts on the layout of the previous Draw. Tick drives the page
 * instruments and samples the dossier's life into the life panel every quarter second. The panel
 * is also the ILifeRows sink that the life instruments write their word rows into.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Cards.Life;
using Buddies.Scan;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>
    /// Measures and draws a tab's sections (<see cref="DSection"/>) into a rect: a header per
    /// section, then its items by kind (rows, gauges, text, chips, instruments, buttons, entries,
    /// marks, steps, the family tree, the life panel, the page instruments). The content may be
    /// taller than the rect: a host that scrolls it itself sets <see cref="ExternalOffset"/>; inside
    /// the rect the panel scrolls on its own by drag and wheel (<see cref="HandleDrag"/>).
    /// </summary>
    public sealed class DossierPanel : ILifeRows
    {
        /// <summary>A button item was pressed (twice, when it asks to be confirmed): its action.</summary>
        public Action<string> OnAction;
        /// <summary>How far the host has scrolled the content above the rect.</summary>
        public float ExternalOffset;
        /// <summary>The whole content's height at the last draw.</summary>
        public float ContentHeight { get; private set; }
        /// <summary>A drag that started inside the panel is running.</summary>
        public bool OwnsGesture { get; private set; }
        /// <summary>The zoom of the holo instrument (the wheel over it turns it).</summary>
        public float HoloZoom { get; private set; } = 1f;
        /// <summary>Where the holo instrument was drawn last, on screen; zero when it was not.</summary>
        public Rect HoloScreenRect { get; private set; }

        /// <summary>
        /// This panel owns these instruments; Release frees them.
        /// </summary>
        readonly PageInstruments _pages = new PageInstruments();
        readonly LifeInstruments _life = new LifeInstruments();
        /// <summary>
        /// The life panel's callbacks are wired once, the first time the life panel is drawn.
        /// </summary>
        bool _lifeWired;
        int _lifeTab;
        /// <summary>
        /// Two parallel lists: the row text and its colour share each index. LifePanel refills them
        /// on every pass.
        /// </summary>
        readonly List<string> _lifeRows = new List<string>();
        readonly List<Color> _lifeCols = new List<Color>();
        /// <summary>
        /// Keys of the "more" items that are expanded. They outlive a tab switch because they are
        /// keyed by the item's Key, not by the page.
        /// </summary>
        readonly HashSet<string> _open = new HashSet<string>();
        float _scroll;
        /// <summary>
        /// The rect from the last Draw, used by HandleDrag for hit tests and for the scroll limit.
        /// </summary>
        Rect _last;
        bool _down;
        Vector2 _downAt, _prev;
        /// <summary>
        /// The action of a confirm button waiting for its second tap, and the time it was armed.
        /// </summary>
        string _armed;
        float _armedAt;
        /// <summary>
        /// Starting above the 0.25 s period makes the first Tick sample at once.
        /// </summary>
        float _lifeT = 99f;
        Dossier _lifeFor;

        GUIStyle _head, _lab, _val, _text, _prose, _note;
        /// <summary>
        /// The UIKit.Small instance the styles were built from; a new instance makes Styles rebuild
        /// them all.
        /// </summary>
        GUIStyle _styleFor;

        public void ResetScroll() { _scroll = 0f; }

        public void Release()
        {
            _pages.Release();
            _life.Release();
        }

        /// <summary>Keeps the instruments drawn: the page instrument redraws, the life panel samples its life.</summary>
        public void Tick(float dt, Dossier d)
        {
            // Page instruments tick even for a seed buddy; the life panel below needs a life.
            _pages.Tick(dt, d);
            if (d == null || d.Sim == null) return;
            _lifeT += dt;
            // A different dossier resets the life panel and forces an immediate sample, so one
            // buddy's readings are never drawn for another.
            if (!ReferenceEquals(d, _lifeFor)) { _lifeFor = d; _life.Reset(); _lifeT = 99f; }
            if (_lifeT >= 0.25f)
            {
                _lifeT = 0f;
                // d.BA is read only once per dossier, so every sample gets the same brain report,
                // the one cached on the first read.
                try { _life.Sample(d.Sim, d.BA); } catch (Exception e) { Debug.LogWarning("[CARD] life panel: " + e.Message); }
            }
            _life.Tick();
        }

        /// <summary>A drag inside the last drawn rect scrolls the panel; the wheel does too.</summary>
        public void HandleDrag()
        {
            Event e = Event.current;
            if (e == null) return;
            // The scroll limit: content 900, external offset 100 and a rect 600 tall give a
            // maximum of 200.
            float max = Mathf.Max(0f, ContentHeight - ExternalOffset - _last.height);
            switch (e.type)
            {
                case EventType.MouseDown:
                    // A press outside the last drawn rect never starts a panel drag.
                    if (_last.Contains(e.mousePosition)) { _down = true; _downAt = _prev = e.mousePosition; }
                    break;
                case EventType.MouseDrag:
                    if (!_down) break;
                    // The drag must first move more than 8 scaled pixels. It is claimed only when
                    // there is room to scroll, so taps and drags on short content reach the
                    // controls below; the test is repeated on each drag event until it is claimed.
                    if (!OwnsGesture && (e.mousePosition - _downAt).magnitude > 8f * UIKit.Scale) OwnsGesture = max > 0f;
                    if (OwnsGesture)
                    {
                        // Dragging up (mouse y falling) raises _scroll, moving the content up with
                        // the finger.
                        _scroll = Mathf.Clamp(_scroll - (e.mousePosition.y - _prev.y), 0f, max);
                        e.Use();
                    }
                    _prev = e.mousePosition;
                    break;
                case EventType.MouseUp:
                    if (OwnsGesture) e.Use();
                    // A release always ends the gesture; it is consumed only if the panel had
                    // claimed it.
                    _down = false; OwnsGesture = false;
                    break;
                case EventType.ScrollWheel:
                    if (!_last.Contains(e.mousePosition)) break;
                    // The wheel over the holo instrument zooms instead of scrolling. 0.877193 is
                    // about 1/1.14, so one step in and one step out restore the zoom, and the zoom
                    // is held between 0.5 and 4.
                    if (HoloScreenRect.width > 0f && HoloScreenRect.Contains(e.mousePosition))
                    {
                        HoloZoom = Mathf.Clamp(HoloZoom * (UIKit.WheelY(e) > 0f ? 1.14f : 0.877193f), 0.5f, 4f);
                        e.Use();
                    }
                    else if (max > 0f) { _scroll = Mathf.Clamp(_scroll + UIKit.WheelY(e) * 24f * UIKit.Scale, 0f, max); e.Use(); }
                    break;
            }
        }

        /// <summary>Lays out and draws the sections; the content height is known afterwards.</summary>
        public void Draw(Rect r, List<DSection> secs, Dossier d)
        {
            _last = r;
            Styles();
            float s = UIKit.Scale;
            var P = ArchiveTheme.P;
            Event e = Event.current;
            // Layout runs on every event, so heights and button rects match between the click and
            // the repaint; painting happens only on Repaint.
            bool paint = e.type == EventType.Repaint;
            // The content starts above the rect by the host's offset plus this panel's own scroll.
            float top = r.y - ExternalOffset - _scroll;
            float y = top;
            float w = r.width;
            // Cleared here and set again only if a holo instrument is laid out this pass, so the
            // wheel zooms only while one is on the page.
            HoloScreenRect = default(Rect);
            // With no sections the content height becomes 0, which stops all scrolling.
            if (secs == null) { ContentHeight = 0f; return; }
            foreach (DSection sec in secs)
            {
                if (sec == null) continue;
                // the header: an accent bar and the title
                float hh = UIKit.LineH(_head) + 8f * s;
                if (Seen(r, y, hh) && paint)
                {
                    UIKit.DrawPanel(new Rect(r.x, y + 3f * s, 4f * s, hh - 6f * s), sec.Accent, sec.Accent, 2f, 0f, 0f, 0f);
                    _head.normal.textColor = sec.Accent;
                    UIKit.Label(new Rect(r.x + 12f * s, y, w - 12f * s, hh), sec.Title ?? "", _head);
                }
                y += hh;
                bool hidden = false;
                foreach (DItem it in sec.Items)
                {
                    // A closed "more" item sets hidden, which skips the rest of its section's
                    // items.
                    if (hidden) break;
                    y = Item(r, y, w, s, sec, it, d, P, paint, ref hidden);
                }
                y += 10f * s;
            }
            ContentHeight = y - top;
            float max = Mathf.Max(0f, ContentHeight - ExternalOffset - r.height);
            // When the content shrinks, for example after a tab change, the scroll is pulled back
            // within range.
            if (_scroll > max) _scroll = max;
        }

        float Item(Rect r, float y, float w, float s, DSection sec, DItem it, Dossier d, Palette P, bool paint, ref bool hidden)
        {
            // Items are indented 12 scaled pixels past the section's accent bar.
            float x = r.x + 12f * s, iw = w - 12f * s;
            switch (it.Kind)
            {
                case 0: // row
                {
                    float h = UIKit.LineH(_val) + 4f * s;
                    if (Seen(r, y, h) && paint)
                    {
                        string lab = it.MakeLabel != null ? Rich(it, P, true) : it.Label ?? "";
                        string val = it.Make != null ? Rich(it, P, false) : it.Value ?? "";
                        // The label column is sized from the plain label, not the rich one, and is
                        // capped at 42% of the width.
                        float lw = Mathf.Min(iw * 0.42f, UIKit.Width(it.Label ?? "", _lab) + 8f * s);
                        if (it.Pill) UIKit.DrawPanel(new Rect(x - 4f * s, y + 2f * s, lw + 4f * s, h - 4f * s), new Color(it.Col.r, it.Col.g, it.Col.b, 0.18f), it.Col, 6f, 1f, 0f, 0f);
                        _lab.normal.textColor = P.Dim; _val.normal.textColor = P.Ink;
                        UIKit.Label(new Rect(x, y, lw, h), lab, _lab);
                        UIKit.Fit(new Rect(x + lw + it.Gap, y, iw - lw - it.Gap, h), val, _val);
                    }
                    return y + h;
                }
                case 1: // gauge
                {
                    float h = UIKit.LineH(_lab) + 14f * s;
                    if (Seen(r, y, h) && paint)
                    {
                        _lab.normal.textColor = P.Dim; _note.normal.textColor = P.Ink;
                        UIKit.Label(new Rect(x, y, iw * 0.5f, UIKit.LineH(_lab)), it.MakeLabel != null ? Rich(it, P, true) : it.Label ?? "", _lab);
                        if (!string.IsNullOrEmpty(it.Value)) UIKit.Label(new Rect(x + iw * 0.5f, y, iw * 0.5f, UIKit.LineH(_lab)), it.Make != null ? Rich(it, P, false) : it.Value, _note);
                        Rect bar = new Rect(x, y + UIKit.LineH(_lab) + 2f * s, iw, 7f * s);
                        UIKit.DrawPanel(bar, P.Deep, P.Line, 3.5f, 1f, 0f, 0f);
                        // The fill is at least as wide as the bar is tall, so a small positive
                        // value still shows a round stub: G = 0.02 on a 300 px bar would be 6 px
                        // and is drawn 7 px wide.
                        if (it.G > 0f) UIKit.DrawPanel(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * it.G), bar.height), it.Col, it.Col, 3.5f, 0f, 0f, 0f);
                    }
                    return y + h;
                }
                case 2: // text
                {
                    GUIStyle st = it.Tint ? _prose : _text;
                    string t = it.Make != null ? Rich(it, P, false) : it.Value ?? "";
                    // The height comes from the wrapped text at this width, plus the item's extra
                    // gap.
                    float h = UIKit.TextH(st, t, iw) + 4f * s + it.Gap;
                    if (Seen(r, y, h) && paint)
                    {
                        st.normal.textColor = it.Tint ? P.Dim : P.Ink;
                        UIKit.Label(new Rect(x, y, iw, h), t, st);
                    }
                    return y + h;
                }
                case 3: // chips
                {
                    float h = 26f * s, cx = x;
                    // A chips item with no chips takes no space.
                    if (it.Chips == null) return y;
                    foreach (string c in it.Chips)
                    {
                        float cw = UIKit.Width(c, UIKit.Chip) + 16f * s;
                        // A chip that would overflow wraps to a new line, unless it is the first
                        // on its line, so a chip wider than the column still gets drawn.
                        if (cx + cw > x + iw && cx > x) { cx = x; y += h + 4f * s; }
                        if (Seen(r, y, h) && paint) UIKit.Label(new Rect(cx, y, cw, h), c, UIKit.Chip);
                        cx += cw + 6f * s;
                    }
                    return y + h + 4f * s;
                }
                case 4: // instrument
                {
                    float frac;
                    // Instruments not listed in Instruments.Height get half the width as their
                    // height.
                    if (!Instruments.Height.TryGetValue(it.Label ?? "", out frac)) frac = 0.5f;
                    float h = iw * frac, cap = UIKit.LineH(_note);
                    Rect ir = new Rect(x, y, iw, h);
                    // The holo rect is recorded even when off screen or outside Repaint, so the
                    // wheel test in HandleDrag has it.
                    if (it.Label == "holo" || it.Label == "mindholo") HoloScreenRect = ir;
                    if (Seen(r, y, h + cap) && paint)
                    {
                        string caption = "";
                        // A failing instrument is logged and leaves a blank caption; the rest of
                        // the page still draws.
                        try { caption = Instruments.Draw(it.Label, ir, Time.unscaledTime, d, s); }
                        catch (Exception ex) { Debug.LogWarning("[CARD] instrument " + it.Label + ": " + ex.Message); }
                        _note.normal.textColor = P.Dim;
                        UIKit.Label(new Rect(x, y + h, iw, cap), caption ?? "", _note);
                    }
                    return y + h + cap + 6f * s;
                }
                case 5: // button
                {
                    float h = 40f * s;
                    // Buttons are handled on every event, not only Repaint, or their clicks would
                    // be missed.
                    if (Seen(r, y, h))
                    {
                        // Two-tap confirm: the first tap arms "rebirth", which switches the label
                        // to the Confirm text in danger style; a second tap within 3 seconds
                        // raises OnAction("rebirth"). After 3 seconds the button disarms, and the
                        // next tap arms it again.
                        bool armed = _armed == it.Value && Time.unscaledTime - _armedAt < 3f;
                        string label = armed && it.Confirm != null ? it.Confirm : it.Label;
                        if (UIKit.FitButton(new Rect(x, y + 2f * s, iw, h - 4f * s), label, armed ? UIKit.BtnDanger : UIKit.BtnPri))
                        {
                            Haptics.Buzz(8);
                            if (it.Confirm != null && !armed) { _armed = it.Value; _armedAt = Time.unscaledTime; }
                            else { _armed = null; if (OnAction != null) OnAction(it.Value); }
                        }
                    }
                    return y + h;
                }
                case 6: // entry
                {
                    float lh = UIKit.LineH(_val);
                    string sub = it.Make != null ? Rich(it, P, false) : it.Sub ?? "";
                    float sh = string.IsNullOrEmpty(sub) ? 0f : UIKit.TextH(_note, sub, iw);
                    // A negative G means no bar, as with Dossier's echo entries, so the bar and
                    // its 10 px are both left out.
                    float h = lh + (it.G >= 0f ? 10f * s : 0f) + sh + 6f * s;
                    if (Seen(r, y, h) && paint)
                    {
                        _val.normal.textColor = it.Col; _note.normal.textColor = P.Dim; _lab.normal.textColor = P.Ink;
                        UIKit.Label(new Rect(x, y, iw * 0.65f, lh), it.Label ?? "", _val);
                        UIKit.Label(new Rect(x + iw * 0.65f, y, iw * 0.35f, lh), it.Value ?? "", _lab);
                        float yy = y + lh;
                        if (it.G >= 0f)
                        {
                            Rect bar = new Rect(x, yy + 2f * s, iw, 5f * s);
                            UIKit.DrawPanel(bar, P.Deep, P.Line, 2.5f, 1f, 0f, 0f);
                            if (it.G > 0f) UIKit.DrawPanel(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * it.G), bar.height), it.Col, it.Col, 2.5f, 0f, 0f, 0f);
                            yy += 10f * s;
                        }
                        if (sh > 0f) UIKit.Label(new Rect(x, yy, iw, sh), sub, _note);
                    }
                    return y + h;
                }
                case 7: // mark
                {
                    string t = it.Make != null ? Rich(it, P, false) : it.Value ?? "";
                    float tw = iw - 16f * s;
                    float th = UIKit.TextH(_text, t, tw);
                    float nh = string.IsNullOrEmpty(it.Sub) ? 0f : UIKit.LineH(_note);
                    float h = th + nh + 4f * s;
                    if (Seen(r, y, h) && paint)
                    {
                        // Up, down and dot marks are drawn as triangle and circle glyphs in the
                        // item's colour.
                        string g = it.Mk == DSection.UP ? "\u25B2" : it.Mk == DSection.DOWN ? "\u25BC" : "\u25CF";
                        _lab.normal.textColor = it.Col;
                        UIKit.Label(new Rect(x, y, 14f * s, UIKit.LineH(_lab)), g, _lab);
                        _text.normal.textColor = it.Tint ? P.Dim : P.Ink;
                        UIKit.Label(new Rect(x + 16f * s, y, tw, th), t, _text);
                        if (nh > 0f) { _note.normal.textColor = P.Dim; UIKit.Label(new Rect(x + 16f * s, y + th, tw, nh), it.Sub, _note); }
                    }
                    return y + h;
                }
                case 8: // steps
                {
                    float h = UIKit.LineH(_lab) + 16f * s;
                    if (Seen(r, y, h) && paint)
                    {
                        _lab.normal.textColor = P.Ink;
                        UIKit.Label(new Rect(x, y, iw, UIKit.LineH(_lab)), it.Label ?? "", _lab);
                        // Each step is at most 18 scaled pixels wide and shrinks so that Of steps
                        // fit; Max(1, Of) avoids a division by zero.
                        float dw = Mathf.Min(18f * s, iw / Mathf.Max(1, it.Of));
                        for (int i = 0; i < it.Of; i++)
                            UIKit.DrawPanel(new Rect(x + i * dw, y + UIKit.LineH(_lab) + 3f * s, dw - 3f * s, 8f * s),
                                i < (int)it.G ? it.Col : P.Deep, it.Col, 3f, 1f, 0f, 0f);
                        if (!string.IsNullOrEmpty(it.Sub)) { _note.normal.textColor = P.Dim; UIKit.Label(new Rect(x + it.Of * dw + 6f * s, y + UIKit.LineH(_lab), iw, 14f * s), it.Sub, _note); }
                    }
                    return y + h;
                }
                case 9: // the family tree
                {
                    var t = it.Obj as FamilyTree;
                    if (t == null) return y;
                    float h = t.Height(iw, s);
                    // The tree gets the dossier's StillOf, or null when no dossier is given.
                    if (Seen(r, y, h) && paint) t.Draw(new Rect(x, y, iw, h), s, P, d != null ? d.StillOf : null);
                    return y + h;
                }
                case 10: // more: what follows shows once asked
                {
                    float h = 32f * s;
                    bool open = _open.Contains(it.Key ?? "");
                    // The toggle works on every event, like other buttons; while closed, the items
                    // after it are hidden.
                    if (Seen(r, y, h) && UIKit.FitButton(new Rect(x, y, iw, h - 4f * s), open ? "LESS" : "MORE", UIKit.Btn))
                    {
                        if (open) _open.Remove(it.Key ?? ""); else _open.Add(it.Key ?? "");
                    }
                    if (!open) hidden = true;
                    return y + h;
                }
                case 11: // the life panel
                    return LifePanel(r, y, x, iw, s, P, d, paint);
                case 12: // a page instrument
                {
                    // The height follows the instrument's aspect; the clip rect r is also passed
                    // to its draw.
                    float h = iw * PageInstruments.Aspect(it.Label);
                    if (Seen(r, y, h)) _pages.Draw(it.Label, new Rect(x, y, iw, h), r);
                    return y + h + 6f * s;
                }
            }
            return y;
        }

        float LifePanel(Rect r, float y, float x, float iw, float s, Palette P, Dossier d, bool paint)
        {
            // Without a life the panel takes no space.
            if (d == null || d.Sim == null) return y;
            if (!_lifeWired)
            {
                _lifeWired = true;
                _life.OnTab = t => { _lifeTab = t; };
                // The life panel can ask the page to scroll by a pixel amount; it never goes above
                // the top.
                _life.OnScrollTo = px => { _scroll = Mathf.Max(0f, _scroll + px); };
            }
            // its tabs
            float th = 28f * s, tw = (iw - 5f * 4f * s) / LifeInstruments.TAB_NAMES.Length;
            for (int i = 0; i < LifeInstruments.TAB_NAMES.Length; i++)
            {
                Rect tr = new Rect(x + i * (tw + 4f * s), y, tw, th);
                if (Seen(r, y, th) && UIKit.FitButton(tr, LifeInstruments.TAB_NAMES[i], i == _lifeTab ? UIKit.TabOn : UIKit.Tab)) { _lifeTab = i; _life.Changed = true; }
            }
            y += th + 6f * s;
            // The space left below, in unscaled units, with a floor of 120.
            float below = Mathf.Max(120f, (r.yMax - y) / s);
            y = _life.Draw(_lifeTab, x, y, iw, Screen.width, Screen.height, below);
            // its rows: the systems and the organs read out in words
            _lifeRows.Clear(); _lifeCols.Clear();
            try
            {
                if (_lifeTab == 0) _life.SysRows(d.Sim, this);
                else if (_lifeTab == 1) _life.OrgRows(d.Sim, this);
            }
            catch (Exception e) { Debug.LogWarning("[CARD] life rows: " + e.Message); }
            for (int i = 0; i < _lifeRows.Count; i++)
            {
                float h = UIKit.TextH(_text, _lifeRows[i], iw) + 2f * s;
                if (Seen(r, y, h) && paint) { _text.normal.textColor = _lifeCols[i]; UIKit.Label(new Rect(x, y, iw, h), _lifeRows[i], _text); }
                y += h;
            }
            return y + 4f * s;
        }

        /// <summary>
        /// Headlines are upper-cased; plain lines are kept as given.
        /// </summary>
        void ILifeRows.Headline(string text, Color c) { _lifeRows.Add((text ?? "").ToUpperInvariant()); _lifeCols.Add(c); }
        void ILifeRows.Line(string text, Color c) { _lifeRows.Add(text ?? ""); _lifeCols.Add(c); }
        /// <summary>
        /// Instrument callbacks from the life rows draw nothing here.
        /// </summary>
        void ILifeRows.Instrument() { }

        /// <summary>An item's rich text for this palette, made once per palette.</summary>
        static string Rich(DItem it, Palette P, bool label)
        {
            if (label)
            {
                // The label is remade when missing or when the palette differs from RichFor. The
                // value path sets RichFor and clears RichLabel, so a palette change also remakes
                // the label.
                if (it.RichLabel == null || !ReferenceEquals(it.RichFor, P)) { it.RichLabel = it.MakeLabel(P) ?? it.Label ?? ""; }
                return it.RichLabel;
            }
            if (it.Rich == null || !ReferenceEquals(it.RichFor, P)) { it.Rich = it.Make(P) ?? it.Value ?? ""; it.RichFor = P; it.RichLabel = null; }
            return it.Rich;
        }

        /// <summary>
        /// True when the span from y to y+h overlaps the rect vertically; items outside are
        /// measured but not painted.
        /// </summary>
        static bool Seen(Rect r, float y, float h) { return y + h >= r.y && y <= r.yMax; }

        void Styles()
        {
            // Styles are built once and again only when UIKit.Small becomes a different object,
            // for instance after a rescale, so the font sizes follow UIKit.Fs.
            if (_head != null && ReferenceEquals(_styleFor, UIKit.Small)) return;
            _styleFor = UIKit.Small;
            _head = new GUIStyle(UIKit.Small) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, fontSize = UIKit.Fs(12.5f), wordWrap = false, richText = true };
            _lab = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = true, fontSize = UIKit.Fs(10.5f) };
            _val = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleRight, wordWrap = false, richText = true, fontSize = UIKit.Fs(11.5f), fontStyle = FontStyle.Bold };
            _text = new GUIStyle(UIKit.Small) { alignment = TextAnchor.UpperLeft, wordWrap = true, richText = true, fontSize = UIKit.Fs(11.5f) };
            _prose = new GUIStyle(_text) { fontStyle = FontStyle.Italic };
            _note = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleLeft, wordWrap = true, richText = true, fontSize = UIKit.Fs(9.5f) };
        }
    }
}
