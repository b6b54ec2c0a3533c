/*
 * Shows the codex sheet and keeps its reading state. Book parses every chapter from the resources
 * on first use and parses them all again whenever TextPreset.Version changes, filling _book and
 * the id lookup _by together. Show, ShowContinue, Back and Close change what is visible through
 * Modal and where the reader is through CodexNav. Draw runs every OnGUI: it lays out the head,
 * feeds input to the scroller, then draws the contents or a chapter, whose returned height sets
 * the scroll limit for the next frame. Reading progress is noted on each repaint and written to
 * the archive prefs only on Close or Release.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Data;
using Buddies.UI;

namespace Buddies.Cards.Codex
{
    /// <summary>
    /// The codex, a sheet over any screen: its contents page (every chapter of <c>Codex/index</c>
    /// with how much of it was read) and its chapters (<c>Codex/&lt;id&gt;</c>, read by
    /// <see cref="CodexText"/>), their see-also links paged through <see cref="CodexNav"/>, the
    /// tables the game fills in (<see cref="CodexLists"/>), and the reading kept in the archive's
    /// prefs (<see cref="CodexReadState"/>). Hosts call Draw every OnGUI while it is Visible.
    /// </summary>
    public static class CodexSheet
    {
        /// <summary>The host's sound hook - a playback name.</summary>
        public static Action<string> Sound;

        /// <summary>
        /// Cached chapters, built for the preset version held in _bookVer and rebuilt when
        /// TextPreset.Version moves on.
        /// </summary>
        static List<CodexChapter> _book;
        static int _bookVer;
        /// <summary>
        /// Chapter by id, filled in the same pass as _book; Show, the links and the contents check
        /// ids here before opening anything.
        /// </summary>
        static readonly Dictionary<string, CodexChapter> _by = new Dictionary<string, CodexChapter>(StringComparer.Ordinal);
        /// <summary>
        /// Every problem found in the last rebuild, cleared at its start.
        /// </summary>
        static readonly List<CodexProblem> _problems = new List<CodexProblem>();
        static readonly CodexNav _nav = new CodexNav();
        static readonly CodexScroll _scroll = new CodexScroll();
        /// <summary>
        /// Stays null until the first Open loads it from the archive prefs.
        /// </summary>
        static CodexReadState _read;
        /// <summary>
        /// _contentH is the height measured in the previous Draw, because input and scroll limits
        /// are worked out before this frame's layout; _viewH is kept for Chapter's
        /// resume-at-fraction step.
        /// </summary>
        static float _shownAt, _contentH, _viewH;
        /// <summary>
        /// Section id to scroll to, left pending until Chapter reaches it on a repaint.
        /// </summary>
        static string _scrollTo;
        static GUIStyle _h1, _h2, _body, _aside, _row, _dim;
        /// <summary>
        /// The UIKit.Small the styles were built from; when UIKit swaps it, Styles builds them
        /// again.
        /// </summary>
        static GUIStyle _for;

        public static bool Visible
        {
            // Visibility lives in Modal rather than in a field here, so what Modal records decides
            // it.
            get { return Modal.IsOpen(Modal.CODEX); }
            private set { Modal.Set(Modal.CODEX, value); }
        }

        /// <summary>Open long enough that a tap under it belongs to it.</summary>
        public static bool Covering { get { return Visible && Time.unscaledTime - _shownAt > 0.3f; } }

        /// <summary>
        /// Names the page being drawn: "codex/contents", or "codex/" and the chapter id.
        /// </summary>
        public static string PerfLabel { get { return _nav.Page == CodexPage.Contents ? "codex/contents" : "codex/" + (_nav.Chapter ?? ""); } }

        /// <summary>The chapters, read from the resources through the text preset in force, and again when
        /// it changes (a wrong file keeps what parsed, and says why).</summary>
        public static List<CodexChapter> Book
        {
            get
            {
                // Anything that reads Book after a preset change gets a freshly parsed set.
                if (_book != null && _bookVer == TextPreset.Version) return _book;
                _bookVer = TextPreset.Version;
                _book = new List<CodexChapter>();
                _by.Clear();
                _problems.Clear();
                string index = Read("Codex/index");
                if (index == null) { Debug.LogError("[CODEX] no Codex/index"); return _book; }
                // The index gives the ids and TextPreset.CodexOrder sets their order; problems in
                // the index go into the same list as chapter problems.
                foreach (string id in TextPreset.CodexOrder(CodexText.ParseIndex(index, "Codex/index.txt", _problems)))
                {
                    // A chapter without a resource file falls back to the preset's extra markup,
                    // and the preset may then rewrite the text, reading other codex files through
                    // the callback.
                    string text = Read("Codex/" + id) ?? TextPreset.CodexExtraMarkup(id);
                    text = TextPreset.Codex(id, text, g => Read("Codex/" + g));
                    // A chapter with no text at all is logged as a failing problem and skipped, so
                    // it never gets an Index.
                    if (text == null) { _problems.Add(new CodexProblem { File = id + ".txt", Fail = true, Message = "the chapter is missing" }); continue; }
                    CodexChapter c = CodexText.Parse(id, text);
                    // Index is the position in _book, counting only the chapters that were kept.
                    c.Index = _book.Count;
                    _problems.AddRange(c.Problems);
                    _book.Add(c);
                    // If an id is listed twice, _book holds both copies but _by keeps only the
                    // later one.
                    _by[id] = c;
                }
                // Runs once every chapter is in, so the whole set is checked together.
                CodexText.ValidateSet(_book, _problems);
                // Only failing problems are logged as warnings; the rest stay in _problems.
                foreach (CodexProblem p in _problems) if (p.Fail) Debug.LogWarning("[CODEX] " + p);
                Debug.Log("[CODEX] " + _book.Count + " chapters read");
                return _book;
            }
        }

        static string Read(string path)
        {
            TextAsset t = Resources.Load<TextAsset>(path);
            // A missing asset gives null, which the callers treat as an absent file.
            return t != null ? t.text : null;
        }

        /// <summary>Open a chapter, at one of its sections when named.</summary>
        public static void Show(string chapter, string section = null)
        {
            // Reading Book here fills _by, which the next line checks.
            var book = Book;
            // An unknown or null chapter opens the contents instead of failing.
            if (chapter == null || !_by.ContainsKey(chapter)) { Debug.LogWarning("[CODEX] no chapter '" + chapter + "' -- the contents open"); ShowContents(); return; }
            Open();
            // Contents passes true here, while Show and ShowContinue pass false.
            _nav.Open(chapter, section, false);
            _scroll.Reset();
            // The jump to the section waits until Chapter has laid that section out on a repaint.
            _scrollTo = section;
            Play("panel.open");
        }

        /// <summary>Open where the reader left off, or the contents when nothing was read yet.</summary>
        public static void ShowContinue()
        {
            var book = Book;
            Open();
            // Resumes at the saved fraction; Chapter turns that fraction into a scroll position
            // once the chapter's height is known.
            if (!string.IsNullOrEmpty(_read.Last) && _by.ContainsKey(_read.Last)) _nav.OpenAt(_read.Last, _read.LastFrac, false);
            else _nav.OpenContents();
            // The scroll is reset here, and the resume position is applied afterwards from the
            // nav's Frac.
            _scroll.Reset();
            _scrollTo = null;
            Play("panel.open");
        }

        static void ShowContents()
        {
            Open();
            _nav.OpenContents();
            _scroll.Reset();
            Play("panel.open");
        }

        static void Open()
        {
            // Loads the reading state before anything on the contents page reads it.
            if (_read == null) LoadRead();
            Visible = true;
            // Covering compares against this, so a tap 0.2 s after opening is not yet taken by the
            // sheet, while one at 0.5 s is.
            _shownAt = Time.unscaledTime;
        }

        /// <summary>One step back: a see-also returns to its page, a chapter to the contents; the contents close.
        /// By the key (Esc), a chapter opened from the desk closes.</summary>
        public static void Back(bool key = true)
        {
            if (!Visible) return;
            // Close hides the sheet, Contents goes back to the top, and any other result leaves
            // the nav to restore its own saved scroll.
            CodexBack b = _nav.Back(key);
            if (b == CodexBack.Close) { Close(); return; }
            if (b == CodexBack.Contents) _scroll.Reset();
            Play("back");
        }

        public static void Close()
        {
            if (!Visible) return;
            Visible = false;
            // The reading is saved on every close, and only when it has changed.
            SaveRead();
            Play("back");
        }

        /// <summary>Lets go of what the sheet holds (the chapters are read again on the next open).</summary>
        public static void Release()
        {
            // Keeps _read, so the progress survives while the chapters are parsed again on the
            // next read of Book.
            SaveRead();
            Visible = false;
            _book = null;
            _by.Clear();
        }

        // ------------------------------------------------------------------ the reading, kept

        static void LoadRead()
        {
            // Defaults stay empty when the archive cannot be opened, so the reading then starts
            // blank.
            string read = "", last = "";
            try
            {
                using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active))
                {
                    read = st.Pref(CodexReadState.ReadKey, "");
                    last = st.Pref(CodexReadState.LastKey, "");
                }
            }
            catch (Exception e) { Debug.LogWarning("[CODEX] the reading could not be read: " + e.Message); }
            _read = CodexReadState.Parse(read, last);
        }

        static void SaveRead()
        {
            // Nothing is written when no progress changed since the last save.
            if (_read == null || !_read.Dirty) return;
            try
            {
                using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active))
                {
                    st.SetPref(CodexReadState.ReadKey, _read.ReadText());
                    st.SetPref(CodexReadState.LastKey, _read.LastText());
                }
                // Written is reached only when both prefs were set without an exception; after a
                // failure the state stays dirty and is tried again on the next save.
                _read.Written();
            }
            catch (Exception e) { Debug.LogWarning("[CODEX] the reading could not be kept: " + e.Message); }
        }

        // ------------------------------------------------------------------ drawing

        /// <summary>Draw the sheet and take its input; true while it is up.</summary>
        public static bool Draw()
        {
            if (!Visible) return false;
            Styles();
            var P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Event e = Event.current;
            Rect safe = Screen.safeArea;
            // Screen.safeArea counts y from the bottom while GUI counts from the top, hence
            // Screen.height - safe.yMax; with height 1000, yMax 960 and s = 1 the sheet starts at
            // y = 52.
            Rect sheet = new Rect(safe.x + 12f * s, Screen.height - safe.yMax + 12f * s, safe.width - 24f * s, safe.height - 24f * s);
            if (e.type == EventType.Repaint) UIKit.DrawPanel(sheet, P.Deep, P.Teal, 16f, 2.5f, 10f, 0f);
            Modal.Cover(2, sheet);

            // the head: where the reader is, BACK and CLOSE
            Rect head = new Rect(sheet.x + 14f * s, sheet.y + 10f * s, sheet.width - 28f * s, 40f * s);
            // ch is null on the contents page, and also when the nav names a chapter that is not
            // in _by.
            CodexChapter ch = _nav.Page == CodexPage.Chapter && _nav.Chapter != null && _by.ContainsKey(_nav.Chapter) ? _by[_nav.Chapter] : null;
            _h1.normal.textColor = P.Teal;
            // The title gets the head width less 200 * s, which leaves room for the two 92 * s
            // buttons.
            UIKit.Fit(new Rect(head.x, head.y, head.width - 200f * s, head.height), ch != null ? ch.Title : "THE CODEX", _h1);
            // Returns false straight away, because the sheet is gone.
            if (UIKit.FitButton(new Rect(head.xMax - 92f * s, head.y, 92f * s, head.height), "CLOSE", UIKit.Btn)) { Close(); return false; }
            if (ch != null && UIKit.FitButton(new Rect(head.xMax - 192f * s, head.y, 92f * s, head.height), "BACK", UIKit.Btn)) { Back(false); return Visible; }
            // Escape is checked after the buttons and uses the key path of Back.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { Back(); e.Use(); return Visible; }

            Rect view = new Rect(sheet.x + 14f * s, head.yMax + 10f * s, sheet.width - 28f * s, sheet.yMax - head.yMax - 20f * s);
            _viewH = view.height;
            // Uses last frame's content height; on the first frame it is 0, so max is 0.
            float max = Mathf.Max(0f, _contentH - view.height);
            Input(e, view, max);
            GUI.BeginGroup(view);
            // Content is laid out from the negative scroll offset, so y is a position inside the
            // view.
            float y = -_scroll.Pos;
            Rect inner = new Rect(0f, 0f, view.width, view.height);
            if (ch == null) y = Contents(inner, y, s, P);
            else y = Chapter(inner, ch, y, s, P);
            GUI.EndGroup();
            // Undoing the offset gives the full content height: with Pos 100 and a final y of 900,
            // _contentH is 1000.
            _contentH = y + _scroll.Pos;
            _scroll.Tick(Time.frameCount, Time.unscaledDeltaTime, Mathf.Max(0f, _contentH - view.height), 4000f);
            if (ch != null && _read != null && e.type == EventType.Repaint)
            {
                // The fraction of the chapter seen so far: with Pos 300, a view 500 high and
                // content 1600 high, it is 0.5; a chapter that fits in the view counts as 1.
                float frac = _contentH <= view.height ? 1f : (_scroll.Pos + view.height) / _contentH;
                _read.Note(ch.Id, frac);
            }
            return true;
        }

        static void Input(Event e, Rect view, float max)
        {
            // Each wheel unit scrolls 30 points times the UI scale, and the event is used so
            // nothing beneath scrolls as well.
            if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition)) { _scroll.Wheel(UIKit.WheelY(e) * 30f * UIKit.Scale, max); e.Use(); }
            else if (e.type == EventType.MouseDown && view.Contains(e.mousePosition)) _scroll.Down(e.mousePosition.x, e.mousePosition.y, -1);
            else if (e.type == EventType.MouseDrag && _scroll.Pressing) { if (_scroll.Drag(e.mousePosition.x, e.mousePosition.y, 8f * UIKit.Scale, max)) e.Use(); }
            else if (e.type == EventType.MouseUp && _scroll.Pressing) _scroll.Up(-1);
        }

        /// <summary>The contents: CONTINUE where the reader left off, then every chapter with its mark.</summary>
        static float Contents(Rect r, float y, float s, Palette P)
        {
            // CONTINUE appears only when the last chapter read still exists.
            if (!string.IsNullOrEmpty(_read.Last) && _by.ContainsKey(_read.Last))
            {
                if (Tap(new Rect(r.x, y, r.width, 44f * s), "CONTINUE: " + _by[_read.Last].Title, UIKit.BtnPri))
                    _nav.OpenAt(_read.Last, _read.LastFrac, true);
                y += 52f * s;
            }
            foreach (CodexChapter c in Book)
            {
                float h = UIKit.LineH(_h2) + UIKit.LineH(_dim) + 14f * s;
                Rect row = new Rect(r.x, y, r.width, h);
                // Rows outside the view are not painted, but the Tap below runs for every row so
                // that input is handled the same way on every event.
                if (Event.current.type == EventType.Repaint && row.yMax > 0f && row.y < r.height)
                {
                    UIKit.DrawPanel(row, P.Surface, P.Line, 10f, 1f, 0f, 0f);
                    _h2.normal.textColor = P.Ink; _dim.normal.textColor = P.Dim;
                    UIKit.Label(new Rect(row.x + 12f * s, row.y + 6f * s, row.width - 90f * s, UIKit.LineH(_h2)), c.Title, _h2);
                    UIKit.Label(new Rect(row.x + 12f * s, row.y + 6f * s + UIKit.LineH(_h2), row.width - 24f * s, UIKit.LineH(_dim)), c.Summary, _dim);
                    _dim.normal.textColor = P.Teal;
                    // The mark shows the share of this chapter that was read.
                    UIKit.Label(new Rect(row.xMax - 80f * s, row.y + 6f * s, 70f * s, UIKit.LineH(_h2)), CodexReadState.MarkOf(_read.Pct(c.Id)), _dim);
                }
                // An invisible button over the whole row opens the chapter.
                if (Tap(row, "", GUIStyle.none)) { _nav.Open(c.Id, null, true); _scroll.Reset(); Play("click"); }
                y += h + 8f * s;
            }
            return y;
        }

        static float Chapter(Rect r, CodexChapter ch, float y, float s, Palette P)
        {
            bool paint = Event.current.type == EventType.Repaint;
            float top = y;
            if (!string.IsNullOrEmpty(ch.Summary)) y = Text(r, y, ch.Summary, _dim, P.Dim, paint) + 8f * s;
            foreach (CodexSection sec in ch.Sections)
            {
                // A section asked for is scrolled to once its place is known.
                if (_scrollTo != null && sec.Id == _scrollTo && paint) { _scroll.Pos = Mathf.Max(0f, y - top); _scroll.Stop(); _scrollTo = null; }
                if (sec.Title != null)
                {
                    float hh = UIKit.LineH(_h2) + 8f * s;
                    if (paint) { _h2.normal.textColor = P.Gold; UIKit.Label(new Rect(r.x, y, r.width, hh), sec.Title, _h2); }
                    y += hh;
                }
                foreach (CodexBlock b in sec.Blocks) y = Block(r, y, b, s, P, paint);
                y += 10f * s;
            }
            // Puts back the scroll position the nav saved when a see-also link was followed.
            if (_nav.ScrollPending && paint) { _scroll.Pos = _nav.Scroll; _nav.ScrollPending = false; }
            // This is the inverse of the fraction noted in Draw: with height 1600, Frac 0.5 and a
            // view 500 high, Pos becomes 300; Frac is then set to -1 so it applies once.
            if (_nav.Frac >= 0f && paint && y - top > 0f) { _scroll.Pos = Mathf.Max(0f, (y - top) * _nav.Frac - _viewH); _nav.Frac = -1f; }
            return y;
        }

        static float Block(Rect r, float y, CodexBlock b, float s, Palette P, bool paint)
        {
            switch (b.Kind)
            {
                case CodexKind.Bullet:
                    // Bullets are indented 14 * s and marked with a dash.
                    return Text(new Rect(r.x + 14f * s, r.y, r.width - 14f * s, r.height), y, "- " + b.Text, _body, P.Ink, paint) + 2f * s;
                case CodexKind.Aside:
                    return Text(new Rect(r.x + 14f * s, r.y, r.width - 14f * s, r.height), y, b.Text, _aside, P.Dim, paint) + 4f * s;
                case CodexKind.Callout:
                {
                    // Tip is green, Careful red, and any other call teal with no word in front.
                    string word = b.Call == CodexCall.Tip ? "TIP  " : b.Call == CodexCall.Careful ? "CAREFUL  " : "";
                    Color c = b.Call == CodexCall.Careful ? P.Red : b.Call == CodexCall.Tip ? P.Green : P.Teal;
                    // Measured at the inner width so that the panel fits the wrapped text plus 6 *
                    // s above and below.
                    float h = UIKit.TextH(_body, word + b.Text, r.width - 24f * s) + 12f * s;
                    if (paint) UIKit.DrawPanel(new Rect(r.x, y, r.width, h), P.Surface, c, 8f, 1.5f, 0f, 0f);
                    Text(new Rect(r.x + 12f * s, r.y, r.width - 24f * s, r.height), y + 6f * s, word + b.Text, _body, c, paint);
                    return y + h + 6f * s;
                }
                case CodexKind.Link:
                {
                    float h = 36f * s;
                    // A link to a chapter that is not in _by does nothing; Jump keeps the current
                    // scroll so that Back can return to it.
                    if (Tap(new Rect(r.x, y, r.width, h), b.Display ?? b.Text, UIKit.Btn) && _by.ContainsKey(b.Chapter))
                    {
                        _nav.Jump(b.Chapter, b.Section, _scroll.Pos);
                        _scroll.Reset();
                        _scrollTo = b.Section;
                        Play("click");
                    }
                    return y + h + 6f * s;
                }
                case CodexKind.List:
                {
                    // Rows come from the game's tables: the title takes 70% of the width and the
                    // right value 30%.
                    foreach (CodexRow row in CodexLists.Rows(b.List))
                    {
                        float lh = UIKit.LineH(_row);
                        // A row without text adds only its line height.
                        float th = string.IsNullOrEmpty(row.Text) ? 0f : UIKit.TextH(_dim, row.Text, r.width - 12f * s);
                        if (paint)
                        {
                            _row.normal.textColor = row.Error ? P.Red : row.Header ? P.Gold : P.Ink;
                            UIKit.Label(new Rect(r.x + 6f * s, y, r.width * 0.7f, lh), row.Title ?? "", _row);
                            _dim.normal.textColor = P.Teal;
                            if (!string.IsNullOrEmpty(row.Right)) UIKit.Label(new Rect(r.x + r.width * 0.7f, y, r.width * 0.3f - 6f * s, lh), row.Right, _dim);
                            _dim.normal.textColor = P.Dim;
                            if (th > 0f) UIKit.Label(new Rect(r.x + 6f * s, y + lh, r.width - 12f * s, th), row.Text, _dim);
                        }
                        y += lh + th + 4f * s;
                    }
                    return y + 4f * s;
                }
                default:
                    return Text(r, y, b.Text, _body, P.Ink, paint) + 6f * s;
            }
        }

        static float Text(Rect r, float y, string t, GUIStyle st, Color c, bool paint)
        {
            float h = UIKit.TextH(st, t ?? "", r.width);
            // Text outside the view is not painted, but its height is always returned so that the
            // layout stays right.
            if (paint && y + h >= 0f && y <= r.height) { st.normal.textColor = c; UIKit.Label(new Rect(r.x, y, r.width, h), t ?? "", st); }
            return y + h;
        }

        /// <summary>A tap that was not the end of a drag.</summary>
        static bool Tap(Rect r, string label, GUIStyle st)
        {
            bool hit = UIKit.Button(r, label, st);
            // A press that ended a drag is not a tap.
            return hit && !_scroll.Dragged;
        }

        static void Play(string k)
        {
            if (Sound == null) return;
            // Errors from the host's sound hook are swallowed, so they never stop the drawing.
            try { Sound(k); } catch (Exception) { }
        }

        static void Styles()
        {
            // The styles are built again only when UIKit.Small is a different object.
            if (_h1 != null && ReferenceEquals(_for, UIKit.Small)) return;
            _for = UIKit.Small;
            _h1 = new GUIStyle(UIKit.H1) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _h2 = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _body = new GUIStyle(UIKit.Body) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            // Copies _body, so asides keep its wrapping and alignment and differ only by being
            // italic.
            _aside = new GUIStyle(_body) { fontStyle = FontStyle.Italic };
            _row = new GUIStyle(UIKit.Small) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _dim = new GUIStyle(UIKit.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
        }
    }
}
