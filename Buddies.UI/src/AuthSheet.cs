/*
 * Draws a full-screen sign-in sheet and a smaller inline sign-in form with IMGUI, and both use the
 * same static form state: email, password, register mode, status message and busy flag. Each path
 * enables submission only for a plausible email and a password of six or more characters. It then
 * passes a copy of the credentials to the pluggable Authorize delegate through StartAuthorize,
 * which stores "account" in PlayerPrefs and loads the Archive scene on a null result, or shows the
 * returned text as the status line. The full sheet also offers an offline choice that stores
 * "guest" and runs the callback given to Show, along with quit, support and contact rows, and it
 * scrolls by drag or wheel using the content height measured in the previous frame. Where the
 * platform is mobile and supports a touch keyboard, tapping a field opens a TouchScreenKeyboard,
 * and PollKeyboard copies its text back into the shared state at the start of each full-sheet
 * Draw.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.Scan;
using Buddies.UI.Kit;

namespace Buddies.UI
{
    public static class AuthSheet
    {
        /// <summary>
        /// PlayerPrefs key for the player's choice; the code writes "guest" or "account", and a
        /// missing or empty value means nothing has been chosen yet.
        /// </summary>
        public const string PREF = "auth_choice";
        /// <summary>
        /// Takes email, password and a register flag; a null result means success and any other
        /// string is shown as the error. When it is null, both submit paths show an offline-only
        /// message instead.
        /// </summary>
        public static Func<string, string, bool, Task<string>> Authorize;
        /// <summary>
        /// While set, Back and ResetInline also do nothing, so the form can't be closed or cleared
        /// under a pending request.
        /// </summary>
        private static bool _busy; /*true while the request is in flight and the button is locked*/

        /// <summary>
        /// Callback stored by Show and run only when the offline button is pressed.
        /// </summary>
        private static Action _onGuest;
        private static bool _register;
        private static string _email = "";
        private static string _pw = "";
        /// <summary>
        /// Status line text; null hides it, and when set the card and inline heights grow by its
        /// wrapped height.
        /// </summary>
        private static string _msg;
        private static float _msgT;
        /// <summary>
        /// Vertical scroll offset in pixels, kept within 0..maxScroll by every update in Draw.
        /// </summary>
        private static float _scroll;
        private static float _shownAt;
        /// <summary>
        /// Total content height measured at the end of Draw; the next frame uses it to derive the
        /// scroll limit.
        /// </summary>
        private static float _contentH;

        /// <summary>
        /// Open touch keyboard or null; _kbField records which field it edits, 1 for email and 2
        /// for password.
        /// </summary>
        private static TouchScreenKeyboard _kb;
        private static int _kbField;

        /// <summary>
        /// Drag tracking: once a press moves more than 10 scaled pixels vertically it counts as a
        /// drag, and every button ignores its click while _dragged is set, so a scroll gesture
        /// never also presses what is under the finger.
        /// </summary>
        private static bool _pressing, _dragged;
        private static Vector2 _press;
        private static float _lastY;

        public static bool Visible
        {
            // Visibility lives in the shared Modal registry under slot 2 rather than in a local
            // field.
            get { return Modal.IsOpen(2); }
            private set { Modal.Set(2, value); }
        }

        public static bool Chosen
        {
            // True once any choice has been stored, whether guest or account.
            get { return PlayerPrefs.GetString(PREF, "") != ""; }
        }

        public static string ChoiceLabel
        {
            get { return PlayerPrefs.GetString(PREF, "") == "guest" ? "playing offline" : "not chosen"; }
        }

        /// <summary>
        /// Called without awaiting. _busy locks the buttons until the task ends, and an exception
        /// from Authorize becomes a message naming the exception type, so both failure kinds reach
        /// the same error branch.
        /// </summary>
        private static async void StartAuthorize(string email, string pw, bool register)
        {
            _busy = true;
            _msg = null;
            string err;
            try { err = await Authorize(email, pw, register); }
            catch (Exception ex) { err = "SIGN-IN FAILED - " + ex.GetType().Name; }
            _busy = false;
            // On success the choice is saved before the sheet hides and the Archive scene loads.
            if (err == null)
            {
                PlayerPrefs.SetString(PREF, "account");
                PlayerPrefs.Save();
                Debug.Log("[UI] authorization: signed in -- the account's archive opens");
                Hide();
                Haptics.Buzz(14);
                Snd.Play("confirm");
                SceneManager.LoadScene("Archive");
            }
            else
            {
                _msg = err;
                _msgT = Time.unscaledTime;
                Haptics.Buzz(10);
                Snd.Play("error");
            }
        }

        /// <summary>
        /// Each open resets to sign-in mode with empty fields, no message and the scroll at the
        /// top.
        /// </summary>
        public static void Show(Action onGuest)
        {
            Visible = true;
            _onGuest = onGuest;
            _register = false;
            _email = "";
            _pw = "";
            _msg = null;
            _scroll = 0f;
            _shownAt = Time.unscaledTime;
            Haptics.Buzz(8);
        }

        /// <summary>
        /// Clears the typed credentials and message and closes any open touch keyboard; register
        /// mode and the busy flag are left as they are.
        /// </summary>
        public static void Hide()
        {
            Visible = false;
            _email = "";
            _pw = "";
            _msg = null;
            if (_kb != null) { _kb.active = false; _kb = null; }
        }

        /// <summary>
        /// Does nothing when hidden or while a request is in flight.
        /// </summary>
        public static void Back()
        {
            if (!Visible || _busy) return;
            Debug.Log("[UI] authorization: closed (back)");
            Hide();
            Haptics.Buzz(8);
            Snd.Play("sheet.close");
        }

        /// <summary>
        /// Cache keys for Styles; the initial -1 and int.MinValue never match a real scale or
        /// version, and _word is still null, so the first call always builds.
        /// </summary>
        private static float _styledFor = -1f;
        private static int _styledVer = int.MinValue;

        /// <summary>
        /// Rebuilds styles only when _word is null, scale times text scale has moved by 0.001 or
        /// more, or UiLayout.Version has changed. It also measures the contact labels and header
        /// once per rebuild, so Draw does not measure them every frame.
        /// </summary>
        private static void Styles()
        {
            float s = UIKit.Scale * UIKit.TextScale;
            if (_word != null && Mathf.Abs(_styledFor - s) < 0.001f && _styledVer == UiLayout.Version) return;
            _styledFor = s;
            _styledVer = UiLayout.Version;
            var p = ArchiveTheme.P;
            _word = ct(UIKit.H1, 22, new Color(0.933f, 0.969f, 1f), TextAnchor.MiddleCenter, FontStyle.Bold);
            _tag = ct(UIKit.Small, 12, new Color(0.047f, 0.141f, 0.251f), TextAnchor.MiddleCenter, FontStyle.Bold);
            _sub = ct(UIKit.Small, 12.5f, p.Dim, TextAnchor.MiddleCenter);
            _lbl = ct(UIKit.Small, 12.5f, p.Dim, TextAnchor.MiddleLeft);
            _note = ct(UIKit.Small, 12, p.Dim, TextAnchor.UpperCenter, FontStyle.Normal, true);
            _msgS = ct(UIKit.Small, 12, p.Gold, TextAnchor.UpperCenter, FontStyle.Bold, true);
            _warn = ct(UIKit.Small, 11, new Color(0.49f, 0.55f, 0.69f), TextAnchor.UpperCenter, FontStyle.Normal, true);
            _mailH = ct(UIKit.Small, 10, new Color(p.Dim.r * 0.85f, p.Dim.g * 0.85f, p.Dim.b * 0.85f, p.Dim.a), TextAnchor.MiddleCenter);
            _mail = ct(UIKit.Small, 11, new Color(0.55f, 0.66f, 0.80f), TextAnchor.MiddleLeft);
            _mailFor = ct(UIKit.Small, 10, new Color(0.50f, 0.56f, 0.66f), TextAnchor.MiddleLeft, FontStyle.Bold);
            for (int i = 0; i < 2; i++) { _mailForW[i] = UIKit.Width(MailFor[i], _mailFor); _mailW[i] = UIKit.Width(MailTo[i], _mail); }
            _mailTitleW = UIKit.Width("SUPPORT & CONTACT", _mailH);
            _fieldS = new GUIStyle(UIKit.Field) { fontSize = UIKit.Fs(13), alignment = TextAnchor.MiddleLeft };
            _fieldTxt = new GUIStyle(UIKit.Body) { fontSize = UIKit.Fs(13), alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, richText = false };
        }

        /// <summary>
        /// Shared scratch content reused by Wrapped so measuring does not allocate each call.
        /// </summary>
        private static readonly GUIContent _gc = new GUIContent();
        /// <summary>
        /// Height of t after passing through Txt.Say, wrapped to width w in style st.
        /// </summary>
        private static float Wrapped(GUIStyle st, string t, float w) { _gc.text = Txt.Say(t); return st.CalcHeight(_gc, w); }

        private static bool ValidEmail(string e)
        {
            if (string.IsNullOrEmpty(e) || e.IndexOf(' ') >= 0) return false;
            int at = e.IndexOf('@');
            if (at <= 0 || at != e.LastIndexOf('@')) return false;
            int dot = e.IndexOf('.', at);
            return dot > at + 1 && dot < e.Length - 1;
        }

        /// <summary>
        /// Returns false without drawing when hidden, otherwise true, including on the call where
        /// the offline button closes the sheet. Rows are laid out top to bottom by advancing y.
        /// </summary>
        public static bool Draw()
        {
            if (!Visible) return false;
            Styles();
            PollKeyboard();
            Event ev = Event.current;
            var P = ArchiveTheme.P;
            float S = UIKit.Scale;
            // Screen.safeArea uses a bottom-left origin while GUI y grows downward, which is why
            // the top inset is derived as Screen.height minus safe.yMax.
            Rect safe = Screen.safeArea;

            BackdropView.DrawImmediate(new Rect(0f, 0f, Screen.width, Screen.height));

            // Column width is the safe width minus a 32 scaled margin, capped at 360 scaled, and
            // buttons are capped at 300. With S=2 and a safe width of 1080: maxW = min(1016, 720)
            // = 720 and btnW = 600.
            float maxW = Mathf.Min(safe.width - 32f * S, 360f * S);
            float btnW = Mathf.Min(maxW, 300f * S);
            float x = Screen.width / 2f - maxW / 2f;
            float x2 = Screen.width / 2f - btnW / 2f;
            float top = Screen.height - safe.yMax + 28f * S;
            float viewH = safe.height - 40f * S;
            // Uses the previous frame's _contentH, so the limit lags one frame behind layout
            // changes.
            float maxScroll = Mathf.Max(0f, _contentH - viewH);

            // MouseDown is recorded but not used, so buttons still receive the press.
            if (ev.type == EventType.MouseDown) { _pressing = true; _dragged = false; _press = ev.mousePosition; _lastY = ev.mousePosition.y; }
            else if (ev.type == EventType.MouseDrag && _pressing)
            {
                float dy = ev.mousePosition.y - _lastY;
                _lastY = ev.mousePosition.y;
                // The threshold is measured from the press point, not from the last move, so slow
                // drags still add up to a drag.
                if (Mathf.Abs(ev.mousePosition.y - _press.y) > 10f * S) _dragged = true;
                // Once dragging, the event is used so controls under the finger don't react to it.
                if (_dragged) { _scroll = Mathf.Clamp(_scroll - dy, 0f, maxScroll); ev.Use(); }
            }
            else if (ev.rawType == EventType.MouseUp) _pressing = false;
            if (ev.type == EventType.ScrollWheel) { _scroll = Mathf.Clamp(_scroll + UIKit.WheelY(ev) * 20f * S, 0f, maxScroll); ev.Use(); }

            // Content is drawn shifted up by the scroll offset; contentTop is kept so the total
            // height can be measured at the end.
            float y = top - _scroll;
            float contentTop = y;
            float wordHF = UIKit.LineH(_word);
            UIKit.Label(new Rect(x, y, maxW, wordHF), "A.R.C.H.I.V.E.", _word);
            // stamped tag, tilted, sitting on the wordmark
            {
                // The tag is sized to its text plus padding and placed over the right end of the
                // wordmark, raised by 40% of its own height.
                float tw = UIKit.Width("pixels", _tag) + 14f * S, th = UIKit.LineH(_tag) + 3f * S;
                float wordW = UIKit.Width("A.R.C.H.I.V.E.", _word);
                var tagRect = UiLayout.Place(UiSchema.AuthTag,
                    new Rect(Screen.width / 2f + wordW / 2f - tw * 0.55f, y - th * 0.4f, tw, th), UiAnchor.Center);
                // The 9 degree rotation is applied through GUI.matrix, so the old matrix must be
                // restored or every later row would be drawn rotated.
                var old = GUI.matrix;
                GUIUtility.RotateAroundPivot(9f, tagRect.center);
                if (ev.type == EventType.Repaint)
                    UIKit.DrawPanel(tagRect, Color.white, new Color(0.682f, 0.796f, 0.941f),
                        UiSchema.AuthTag, 8f, 1.2f, 3f, 0f);
                UIKit.Label(tagRect, "pixels", _tag);
                GUI.matrix = old;
            }
            y += wordHF + 4f * S;
            UIKit.Fit(new Rect(x, y, maxW, UIKit.LineH(_sub)), "O P E R A T O R   A U T H O R I Z A T I O N", _sub);
            y += UIKit.LineH(_sub) + 14f * S;

            // Toggle rows are at least 40 scaled pixels tall, or taller if the button font needs
            // it.
            float toggleH = Mathf.Max(40f * S, UIKit.LineH(UIKit.Btn) + 16f * S);
            float halfW = (btnW - 8f * S) / 2f;
            var togRow = UiLayout.Place(UiSchema.AuthTabs,
                new Rect(x2, y, btnW, toggleH), UiAnchor.Top);
            // Recomputed from the placed row, since UiLayout.Place may return a rect of a
            // different size.
            halfW = (togRow.width - 8f * S) / 2f;
            // The current mode's button uses the primary style, and pressing either one clears the
            // status line.
            if (UIKit.FitButton(new Rect(togRow.x, togRow.y, halfW, togRow.height), "SIGN IN", _register ? UIKit.Btn : UIKit.BtnPri) && !_dragged)
            { _register = false; _msg = null; }
            if (UIKit.FitButton(new Rect(togRow.x + halfW + 8f * S, togRow.y, halfW, togRow.height), "REGISTER", _register ? UIKit.BtnPri : UIKit.Btn) && !_dragged)
            { _register = true; _msg = null; }
            y += togRow.height + 12f * S;

            // The helper note text depends on the mode, so its measured height changes when the
            // mode toggles.
            string note = _register
                ? "make an account with your email and a password - your buddies stay safe and follow you to any phone."
                : "sign in with the email and password you use on the web - your collection comes with you.";
            float fieldH = Mathf.Max(42f * S, UIKit.LineH(_fieldS) + 18f * S);
            float lblH = UIKit.LineH(_lbl);
            float priH = Mathf.Max(44f * S, UIKit.LineH(UIKit.BtnPri) + 18f * S);
            float contentW = btnW - 28f * S;
            float noteH = Wrapped(_note, note, contentW);
            float msgH = _msg != null ? Wrapped(_msgS, _msg, contentW) + 8f * S : 0f;
            // Sum of top padding, two label and field blocks, the primary button, the note, the
            // optional message and bottom padding; the cy steps below walk the same sequence so
            // the content stays inside the panel.
            float cardH = 14f * S + lblH + 6f * S + fieldH + 12f * S + lblH + 6f * S + fieldH + 14f * S + priH + 8f * S + noteH + msgH + 12f * S;
            var cardR = UiLayout.Place(UiSchema.AuthCard,
                new Rect(x2, y, btnW, cardH), UiAnchor.Top);
            UIKit.DrawPanel(cardR, P.Surface, P.Border, UiSchema.AuthCard, 14f, 2.5f, 0f, 3f);
            // Recomputed from the placed card width, since the note and message heights above used
            // the unplaced width.
            contentW = cardR.width - 28f * S;
            float cy = cardR.y + 14f * S;
            UIKit.Label(new Rect(cardR.x + 14f * S, cy, contentW, lblH), "E M A I L", _lbl);
            cy += lblH + 6f * S;
            var emailRect = UiLayout.Place(UiSchema.AuthField,
                new Rect(cardR.x + 14f * S, cy, contentW, fieldH), UiAnchor.TopLeft);
            _email = Field(emailRect, _email, 1, "operator@example.com");
            cy += emailRect.height + 12f * S;
            UIKit.Label(new Rect(cardR.x + 14f * S, cy, contentW, lblH), "P A S S W O R D   (min 6 chars)", _lbl);
            cy += lblH + 6f * S;
            var pwRect = UiLayout.Place(UiSchema.AuthField,
                new Rect(cardR.x + 14f * S, cy, contentW, fieldH), UiAnchor.TopLeft);
            _pw = Field(pwRect, _pw, 2, "********");
            cy += pwRect.height + 14f * S;
            // The primary button is enabled only for a valid email and a password of at least six
            // characters, and not while busy.
            bool canGo = ValidEmail(_email) && _pw.Length >= 6;
            // GUI.enabled is saved and restored so the disabling applies only to the primary
            // button.
            bool wasOn = GUI.enabled;
            GUI.enabled = wasOn && canGo && !_busy;
            var primaryRect = UiLayout.Place(UiSchema.AuthPrimary,
                new Rect(cardR.x + 14f * S, cy, contentW, priH), UiAnchor.TopLeft);
            string priLabel = _busy ? "AUTHORIZING..." : _register ? "CREATE ACCOUNT >" : "AUTHORIZE ACCESS >";
            if (UIKit.FitButton(primaryRect, priLabel, UIKit.BtnPri) && !_dragged)
            {
                // With no Authorize delegate, an offline-only message is shown and the password is
                // cleared.
                if (Authorize == null)
                {
                    _msg = "online play is not in this build - play offline";
                    _msgT = Time.unscaledTime;
                    _pw = "";
                    Haptics.Buzz(10);
                    Snd.Play("error");
                }
                else
                {
                    // The credentials are copied and the password cleared before the request
                    // starts, so the field is empty whatever the result.
                    string em = _email, pw = _pw;
                    _pw = "";
                    StartAuthorize(em, pw, _register);
                }
            }
            GUI.enabled = wasOn;
            cy += primaryRect.height + 8f * S;
            UIKit.Label(new Rect(cardR.x + 14f * S, cy, contentW, noteH), note, _note);
            cy += noteH;
            if (_msg != null) { cy += 8f * S; UIKit.Label(new Rect(cardR.x + 14f * S, cy, contentW, msgH - 8f * S), _msg, _msgS); }
            y = cardR.yMax + 14f * S;

            float guestH = Mathf.Max(42f * S, UIKit.LineH(UIKit.Btn) + 16f * S);
            // Offline button width is its text width plus 40 scaled padding, capped at the button
            // column width.
            float guestW = Mathf.Min(btnW, UIKit.Width("PLAY OFFLINE", UIKit.Btn) + 40f * S);
            var guestRow = UiLayout.Place(UiSchema.AuthGuest,
                new Rect(Screen.width / 2f - guestW / 2f, y, guestW, guestH), UiAnchor.Top);
            if (UIKit.FitButton(guestRow, "PLAY OFFLINE", UIKit.Btn) && !_dragged)
            {
                PlayerPrefs.SetString(PREF, "guest");
                PlayerPrefs.Save();
                Debug.Log("[UI] authorization: continuing as offline guest");
                // The callback runs only after the sheet is hidden and feedback has played. The
                // early return skips drawing the rest this frame and leaves _contentH as it was.
                var act = _onGuest;
                Hide();
                Haptics.Buzz(12);
                Snd.Play("confirm");
                if (act != null) act();
                return true;
            }
            y += guestRow.height + 8f * S;

            float quitW = UIKit.Width("QUIT", UIKit.Btn) + 60f * S;
            float quitH = Mathf.Max(38f * S, UIKit.LineH(UIKit.Btn) + 12f * S);
            var quitRow = UiLayout.Place(UiSchema.AuthQuit,
                new Rect(Screen.width / 2f - quitW / 2f, y, quitW, quitH), UiAnchor.Top);
            var oldColQ = GUI.color;
            // 70% alpha dims the quit button and its power icon together until the colour is
            // restored.
            GUI.color = new Color(1f, 1f, 1f, 0.7f);
            // The leading spaces leave room for the power icon drawn over the button's left side.
            if (UIKit.FitButton(quitRow, "     QUIT", UIKit.Btn) && !_dragged)
            {
                Debug.Log("[UI] quit from the sign-in screen");
                Application.Quit();
            }
            UIKit.DrawPix(new Rect(quitRow.x + 14f * S, quitRow.center.y - 8f * S, 16f * S, 16f * S), "power", P.Ink, 1f);
            GUI.color = oldColQ;
            y += quitRow.height + 14f * S;

            // The support box and its footnote are drawn only when SupportBox is enabled, and they
            // push the later rows down by their height.
            if (SupportBox.On)
            {
                float sbh = SupportBox.Height(maxW);
                var sw = UiLayout.Place(UiSchema.AuthSupport,
                    new Rect(x, y, maxW, sbh), UiAnchor.Top);
                SupportBox.Draw(sw, null, null);
                y += sw.height + 6f * S;
                string foot = "you can hide this box in SYS > DISPLAY.";
                float fw2 = Wrapped(_warn, foot, maxW);
                UIKit.Label(new Rect(x, y, maxW, fw2), foot, _warn);
                y += fw2 + 12f * S;
            }

            // SUPPORT & CONTACT -- two addresses, each row centred:
            // the 'for' (caps) then the address, fitted to the panel
            float hdrW = UIKit.LineH(_mailH);
            // Each contact row fits the taller of the two text styles plus 10 scaled padding.
            float rowH = Mathf.Max(UIKit.LineH(_mail), UIKit.LineH(_mailFor)) + 10f * S;
            float gap = 8f * S;
            // Panel height is top padding, header, a small gap, two rows and bottom padding.
            float boxH = 8f * S + hdrW + 2f * S + rowH * 2f + 6f * S;
            var mailR = UiLayout.Place(UiSchema.AuthContact,
                new Rect(x, y, maxW, boxH), UiAnchor.Top);
            UIKit.DrawPanel(mailR, Color.Lerp(P.Surface, P.Deep, 0.6f),
                new Color(P.Border.r, P.Border.g, P.Border.b, P.Border.a * 0.55f),
                UiSchema.AuthContact, 10f, 1f, 0f, 0f);
            float yy = mailR.y + 8f * S;
            // header -- the mail glyph sits left of the centred text, outside
            // the measured block, so it never pushes the title off centre
            UIKit.DrawPix(new Rect(mailR.center.x - _mailTitleW / 2f - 17f * S, yy + hdrW / 2f - 6f * S, 12f * S, 12f * S),
                "mail", P.Dim, 1f);
            UIKit.Label(new Rect(mailR.x, yy, mailR.width, hdrW), "SUPPORT & CONTACT", _mailH);
            yy += hdrW + 2f * S;
            // 'for' and address centre as one group, the address running on from
            // the 'for'; a pairing wider than the row is scaled down to fit
            for (int i = 0; i < 2; i++)
            {
                var rowR = new Rect(mailR.x + 10f * S, yy, mailR.width - 20f * S, rowH);
                // The whole row is an invisible button, so tapping either the label or the address
                // opens that row's mail link.
                if (UIKit.Button(rowR, "", GUIStyle.none) && !_dragged)
                {
                    if (i == 0) Links.Open("mailto:support@studio-mail.example?subject=A.R.C.H.I.V.E.%20pixels%20-%20support", "the support mail");
                    else Links.Open("mailto:curator@studio-mail.example?subject=A.R.C.H.I.V.E.%20pixels%20-%20enquiry", "the enquiry mail");
                }
                // Widths measured in Styles, indexed the same as MailFor and MailTo.
                float mw = _mailForW[i], nw = _mailW[i];
                float pair = mw + gap + nw;
                // When the label, gap and address are wider than the row minus 8 scaled, all three
                // shrink by one factor. For example, widths of 180 + 8 + 200 = 388 in a 300-wide
                // row give lo = 292 / 388 ≈ 0.753, so the label becomes about 135.5 and the
                // address about 150.5.
                float lo = pair > rowR.width - 8f * S ? (rowR.width - 8f * S) / pair : 1f;
                float fw = mw * lo, vw = nw * lo;
                // Start x centres the scaled group in the row.
                float sx = rowR.center.x - (fw + gap * lo + vw) / 2f;
                UIKit.Fit(new Rect(sx, rowR.y, fw + 1f, rowH), MailFor[i], _mailFor, min: 0.62f);
                UIKit.FitRaw(new Rect(sx + fw + gap * lo, rowR.y, vw + 1f, rowH), MailTo[i], _mail, min: 0.62f);
                yy += rowH;
            }
            y = mailR.yMax + 12f * S;

            string warn = "! Playing offline, your buddies live only on this phone - deleting the app deletes them. Sign in, or make a backup in SYS > ARCHIVE.";
            // _warnA copies _warn with the OKAY text colour and is rebuilt when missing or when
            // _warn's font size has changed after a style rebuild.
            if (_warnA == null || _warnA.fontSize != _warn.fontSize)
            {
                _warnA = new GUIStyle(_warn);
                _warnA.normal.textColor = Plain.OKAY;
            }
            float warnH = Wrapped(_warnA, warn, maxW);
            UIKit.Label(new Rect(x, y, maxW, warnH), warn, _warnA);
            y += warnH + 20f * S;
            // The measured height feeds the next frame's scroll limit.
            _contentH = y - contentTop;

            // Remaining mouse events are consumed so nothing behind the full-screen sheet reacts.
            if (ev.isMouse && ev.type != EventType.Used) ev.Use();
            return true;
        }

        /// <summary>True while an in-archive registration request is in flight.</summary>
        public static bool Busy { get { return _busy; } }

        /// <summary>Clears the inline form when a parent sheet (the CORE MENU body)
        /// closes, so a reopened form is empty -- no account's password carries over.</summary>
        public static void ResetInline()
        {
            // While a request is in flight the form is left alone, so its result can still be
            // shown.
            if (_busy) return;
            _register = false;
            _email = "";
            _pw = "";
            _msg = null;
            // Dropping the cache key forces the next status line to be measured again.
            _inMsgFor = null;
        }
        /// <summary>
        /// Cache for InlineMsgH, keyed on the message string instance and the width.
        /// </summary>
        private static float _inMsgW = -1f;
        private static float _inMsgH;
        private static string _inMsgFor;

        /// <summary>The status line's measured height for a panel width,
        /// cached so the two calls a frame (layout + paint) measure once.</summary>
        private static float InlineMsgH(float w)
        {
            if (_msg == null) return 0f;
            // Compares by reference, so a new message string always triggers a re-measure even if
            // its text matches; a width change of more than 0.5 also does.
            if (!ReferenceEquals(_inMsgFor, _msg) || Mathf.Abs(_inMsgW - w) > 0.5f)
            {
                _inMsgFor = _msg;
                _inMsgW = w;
                _inMsgH = Wrapped(_msgS, _msg, w);
            }
            return _inMsgH;
        }

        /// <summary>Height of DrawInline at panel width w, measured from the one layout
        /// a sheet uses (labels, two fields, the primary button, the status line).</summary>
        public static float InlineHeight(float w)
        {
            // Styles is called first so the measurement uses the same styles DrawInline will draw
            // with.
            Styles();
            float S = UIKit.Scale;
            float fieldH = Mathf.Max(38f * S, UIKit.LineH(_fieldS) + 14f * S);
            float lblH = UIKit.LineH(_lbl);
            float btnH = Mathf.Max(40f * S, UIKit.LineH(UIKit.BtnPri) + 14f * S);
            // The 440 scaled threshold must match DrawInline's, or the measured and drawn layouts
            // differ.
            bool wide = w >= 440f * S;
            // Narrow panels stack two label and field blocks with an 8 gap; wide panels use one
            // row. With S=1, lblH 16, fieldH 38 and btnH 40: narrow = 58*2 + 8 + 10 + 40 = 174,
            // wide = 58 + 10 + 40 = 108.
            float h = (lblH + 4f * S + fieldH) * (wide ? 1 : 2) + (wide ? 0f : 8f * S) + 10f * S + btnH;
            if (_msg != null) h += 6f * S + InlineMsgH(w);
            return h;
        }

        /// <summary>The sign-in / register form drawn INSIDE the CORE MENU body area --
        /// the in-archive path to an account, no quit-and-reopen. Narrow panels stack
        /// the two fields; wide ones put them side by side.</summary>
        public static void DrawInline(Rect r, bool pc)
        {
            Styles();
            var ev = Event.current;
            float S = UIKit.Scale;
            bool canGo = ValidEmail(_email) && _pw.Length >= 6;
            // Return or keypad Enter submits when the form is valid and idle; the event is used
            // and nothing more is drawn for it.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && canGo && !_busy)
            {
                ev.Use();
                Submit(pc);
                return;
            }
            float fieldH = Mathf.Max(38f * S, UIKit.LineH(_fieldS) + 14f * S);
            float lblH = UIKit.LineH(_lbl);
            float btnH = Mathf.Max(40f * S, UIKit.LineH(UIKit.BtnPri) + 14f * S);
            float gap = 10f * S;
            bool wide = r.width >= 440f * S;
            // Wide panels split into two columns separated by the gap; narrow panels use one
            // full-width column.
            float colW = wide ? (r.width - gap) / 2f : r.width;
            float y = r.y;
            UIKit.Label(new Rect(r.x, y, colW, lblH), "E M A I L", _lbl);
            float pwX = wide ? r.x + colW + gap : r.x;
            // When narrow, the password label sits below the email field with an 8 scaled gap.
            float pwY = wide ? y : y + lblH + 4f * S + fieldH + 8f * S;
            UIKit.Label(new Rect(pwX, pwY, colW, lblH), "P A S S W O R D   (6 OR MORE)", _lbl);
            var wasOn = GUI.enabled;
            // Both fields are disabled while a request is in flight.
            GUI.enabled = wasOn && !_busy;
            _email = Field(new Rect(r.x, y + lblH + 4f * S, colW, fieldH), _email, 1, "operator@example.com");
            float py2 = wide ? y + lblH + 4f * S : y + 2f * (lblH + 4f * S) + fieldH + 8f * S;
            _pw = Field(new Rect(pwX, py2, colW, fieldH), _pw, 2, "********");
            GUI.enabled = wasOn;
            y = py2 + fieldH + 10f * S;
            // The mode switch takes 38% of the width, at most 200 scaled, and the main button
            // takes the rest after the gap.
            float switchW = Mathf.Min(r.width * 0.38f, 200f * S);
            float mainW = r.width - switchW - gap;
            GUI.enabled = wasOn && canGo && !_busy;
            if (UIKit.FitButton(new Rect(r.x, y, mainW, btnH), _busy ? "AUTHORIZING..." : _register ? "CREATE MY ACCOUNT" : "SIGN IN", UIKit.BtnPri)) Submit(pc);
            // The switch stays usable with an invalid form but is locked while busy.
            GUI.enabled = wasOn && !_busy;
            if (UIKit.FitButton(new Rect(r.x + mainW + gap, y, switchW, btnH), _register ? "I HAVE ONE" : "NEW? REGISTER", UIKit.Btn))
            {
                // Switching mode clears the status line.
                _register = !_register;
                _msg = null;
                Snd.Play("click");
            }
            GUI.enabled = wasOn;
            y += btnH;
            if (_msg != null)
            {
                y += 6f * S;
                UIKit.Label(new Rect(r.x, y, r.width, InlineMsgH(r.width)), _msg, _msgS);
            }
        }

        /// <summary>
        /// pc only chooses which offline message is shown when no delegate is set.
        /// </summary>
        private static void Submit(bool pc)
        {
            if (Authorize == null)
            {
                _msg = pc ? "this copy never goes online - it plays offline" : "online play is not in this build - play offline";
                _msgT = Time.unscaledTime;
                _pw = "";
                Haptics.Buzz(10);
                Snd.Play("error");
                return;
            }
            string em = _email, pw = _pw;
            _pw = "";
            StartAuthorize(em, pw, _register);
        }

        /// <summary>
        /// Two modes. Without a mobile touch keyboard it is an IMGUI text or password field capped
        /// at 64 characters, with the hint drawn faded on Repaint when empty. Otherwise it draws a
        /// panel with the text as a label and opens a keyboard on tap, returning text unchanged
        /// because the new value arrives later through PollKeyboard.
        /// </summary>
        private static string Field(Rect r, string text, int id, string hint)
        {
            var P = ArchiveTheme.P;
            float S = UIKit.Scale;
            if (!Application.isMobilePlatform || !TouchScreenKeyboard.isSupported)
            {
                string v = id == 2
                    ? GUI.PasswordField(r, text ?? "", '*', 64, _fieldS)
                    : GUI.TextField(r, text ?? "", 64, _fieldS);
                if (string.IsNullOrEmpty(v) && Event.current.type == EventType.Repaint)
                {
                    var oldCol = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.35f);
                    UIKit.Label(new Rect(r.x + 10f * S, r.y, r.width - 20f * S, r.height), hint, _lbl);
                    GUI.color = oldCol;
                }
                return v;
            }
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(r, new Color(0.9f, 0.94f, 1f, 0.95f), _kb != null && _kbField == id ? P.Teal : P.Border, UiSchema.AuthField, 6f, 2f, 0f, 0f);
            // The password is shown as one '*' per character, and the hint is shown when the field
            // is empty.
            string shown = string.IsNullOrEmpty(text) ? hint : id == 2 ? new string('*', text.Length) : text;
            _fieldTxt.normal.textColor = string.IsNullOrEmpty(text) ? new Color(0.45f, 0.50f, 0.60f) : new Color(0.10f, 0.14f, 0.22f);
            if (string.IsNullOrEmpty(text))
                UIKit.Label(new Rect(r.x + 12f * S, r.y, r.width - 24f * S, r.height), shown, _fieldTxt);
            else
                UIKit.LabelRaw(new Rect(r.x + 12f * S, r.y, r.width - 24f * S, r.height), shown, _fieldTxt);
            if (UIKit.Button(r, "", GUIStyle.none) && !_dragged)
            {
                // Any keyboard already open is closed before the next one opens, so only one is
                // tracked.
                if (_kb != null) _kb.active = false;
                _kbField = id;
                // The password keyboard opens empty with secure input, so typing replaces the old
                // password; the email keyboard starts with the current text and the email layout.
                _kb = id == 2
                    ? TouchScreenKeyboard.Open("", TouchScreenKeyboardType.Default, false, false, true, false, "password (min 6 chars)")
                    : TouchScreenKeyboard.Open(text ?? "", TouchScreenKeyboardType.EmailAddress, false, false, false, false, "email");
            }
            return text;
        }

        private static GUIStyle _word, _tag, _sub, _lbl, _note, _msgS, _warn, _warnA, _mail, _mailH, _fieldS, _fieldTxt, _mailFor;
        /// <summary>
        /// Labels and addresses pair by index; Draw loops over exactly two rows.
        /// </summary>
        private static readonly string[] MailFor = new string[] { "ACCOUNT ISSUES & BUG REPORTS", "GENERAL ENQUIRY" };
        private static readonly string[] MailTo = new string[] { "support@studio-mail.example", "curator@studio-mail.example" };
        private static readonly float[] _mailForW = new float[2], _mailW = new float[2];
        private static float _mailTitleW;

        /// <summary>
        /// Copies a base style with a scaled font size, alignment, weight, wrapping and text
        /// colour, and turns rich text off so message text is drawn literally.
        /// </summary>
        internal static GUIStyle ct(GUIStyle b, float dp, Color c, TextAnchor a, FontStyle f = FontStyle.Normal, bool wrap = false)
        { return new GUIStyle(b) { fontSize = UIKit.Fs(dp), alignment = a, fontStyle = f, wordWrap = wrap, richText = false, normal = { textColor = c } }; }

        /// <summary>
        /// Copies the keyboard text while it is Visible or Done, capped at 64 characters, with
        /// email trimmed. Once the status leaves Visible the reference is dropped, so a Done
        /// keyboard's text is copied one last time, while other statuses drop it without copying.
        /// </summary>
        private static void PollKeyboard()
        {
            if (_kb == null) return;
            string t = _kb.text ?? "";
            if (_kb.status == TouchScreenKeyboard.Status.Visible || _kb.status == TouchScreenKeyboard.Status.Done)
            {
                if (t.Length > 64) t = t.Substring(0, 64);
                if (_kbField == 1) _email = t.Trim();
                else if (_kbField == 2) _pw = t;
            }
            if (_kb.status != TouchScreenKeyboard.Status.Visible) _kb = null;
        }
    }
}
