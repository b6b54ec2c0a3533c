/*
 * Runs the SYS settings sheet as a modal. It opens and closes the sheet, draws its frame, codex
 * key, tab strip and scrolled body on each GUI event, and carries out the one action a row asked
 * for. Show resets per-open state and picks the tab. Draw lays out the frame, routes scroll and
 * drag input and fills the body through the tab methods, then applies the codex key, a tab switch
 * and RunAct, in that order, after every row has drawn. Preferences are read lazily from
 * PlayerPrefs into cached fields, and each change bumps Version. Host-wired hook delegates drive
 * the rest; a null hook hides its row, and most hook calls are wrapped so a throw is logged rather
 * than breaking the sheet.
 */
using System;
using System.Collections.Generic;
using Buddies.Scan;
using Buddies.UI.Kit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.UI {
    /// <summary>
    /// The SYSTEM sheet: sound, display, theme, account, archive and about tabs.
    /// </summary>
    public static partial class SysSheet {
        // A modal: its open state lives in Modal's slot 1.
        public static bool Visible {
            // The open state is kept by Modal under slot 1 rather than in a field here, so
            // anything reading Modal sees the same value.
            get { return Modal.IsOpen(1); }
            private set { Modal.Set(1, value); }
        }

        // The ONE input rule: true only once the sheet has been up long enough to be seen.
        public static bool Covering => Visible && Time.unscaledTime - _shownAt > .3f;
        // Bumped on every change here - other pages compare it against their last stamp.
        public static int Version { get; private set; }

        // ---- hooks, wired by the host; null hides what they drive ----------------------------
        public static Func<string> ArchiveLine;
        /// <summary>
        /// AboutLine, AccountLine, NexusLine and ArchiveLine are read together through Ask in Draw,
        /// at most twice a second unless Version moves, so their text can lag by up to half a
        /// second.
        /// </summary>
        public static Func<string> AboutLine;
        public static Action Export;
        public static Action Import;
        /// <summary>
        /// SignedIn chooses the account branch; a null hook counts as signed out.
        /// </summary>
        public static Func<bool> SignedIn;
        public static Func<bool> OnlineSlot;
        public static Func<string> AccountLine;
        public static Func<string> NexusLine;
        /// <summary>
        /// SetOnlineSlot receives true for online and is called just before the Archive scene is
        /// reloaded.
        /// </summary>
        public static Action<bool> SetOnlineSlot;
        public static Action SyncNow;
        public static Action SignOut;
        /// <summary>
        /// SigningOut is polled on every account draw; while it is true, RunAct ignores every
        /// account action.
        /// </summary>
        public static Func<bool> SigningOut;
        public static Func<string> CuratorName;
        public static Func<string> CuratorTitle;
        public static Func<string> CuratorBadge;
        public static Func<string> CuratorToken;
        /// <summary>
        /// TokensHeld may return null; ReadCard treats that, and a throw, as no tokens.
        /// </summary>
        public static Func<IList<string>> TokensHeld;
        public static Action OpenOperatorFile;
        /// <summary>
        /// CodexContinue is read once per Show; a null or empty answer shows START HERE on the key.
        /// </summary>
        public static Func<string> CodexContinue;
        public static Action OpenCodexContinue;
        // draws the OS THEME tab: (y, width, view height, dragged) -> the y after it
        public static Func<float, float, float, bool, float> ThemeBody;
        /// <summary>
        /// ThemeBack returns true when the theme editor used up a back step itself, and Back then
        /// leaves the sheet open.
        /// </summary>
        public static Func<bool> ThemeBack;
        /// <summary>
        /// ThemeReset runs on open, on close of a visible sheet, and whenever the tab moves onto or
        /// off OS THEME.
        /// </summary>
        public static Action ThemeReset;
        /// <summary>
        /// Sound receives a short key such as "back" or "toggle"; Play swallows anything it throws.
        /// </summary>
        public static Action<string> Sound;
        public static Action ReplayInduction;
        /// <summary>
        /// PracticeHeld is refreshed together with the hook text; true switches the account tab to
        /// its practice rows.
        /// </summary>
        public static Func<bool> PracticeHeld;

        /// <summary>
        /// Mirrors the SigningOut hook, refreshed on each account draw.
        /// </summary>
        private static bool _signingOut;
        private static bool _signOutArmed;
        /// <summary>
        /// When SURE? was armed; DrawAccount disarms it 3.5 seconds later.
        /// </summary>
        private static float _armT;
        /// <summary>
        /// Drives the open animation, the backdrop fade and the .3 second Covering delay.
        /// </summary>
        private static float _shownAt;
        /// <summary>
        /// How far the body is scrolled, 0 at the top, clamped to the current maximum.
        /// </summary>
        private static float _scroll;
        /// <summary>
        /// _press and _lastY are the press start and the last drag position. _pressing holds from a
        /// body press until mouse-up, and _dragged is set once the press moves past 10s, after
        /// which every row refuses taps.
        /// </summary>
        private static Vector2 _press;
        private static bool _pressing;
        private static bool _dragged;
        private static float _lastY;
        /// <summary>
        /// Keeps a throwing ThemeBody from logging more than once.
        /// </summary>
        private static bool _themeErr;
        private static bool _practiceHeld;

        /// <summary>
        /// The public tab keys that Show accepts and that SetTab saves under sys_tab.
        /// </summary>
        public const string TabSound = "sound";
        public const string TabDisplay = "display";
        public const string TabTheme = "theme";
        public const string TabAccount = "account";
        public const string TabArchive = "archive";
        public const string TabAbout = "about";
        /// <summary>
        /// The T_ indices follow the TABS order, which Draw's switch and SetTab's theme test rely
        /// on.
        /// </summary>
        private const int T_SOUND = 0;
        private const int T_DISPLAY = 1;
        private const int T_THEME = 2;
        private const int T_ACCOUNT = 3;
        private const int T_ARCHIVE = 4;
        private const int T_ABOUT = 5;
        /// <summary>
        /// Always a valid index into TABS, because Show and SetTab both range-check before setting
        /// it.
        /// </summary>
        private static int _tab;

        /// <summary>
        /// MUSIC_MAX is the top step of MusicLevel's 0..4 clamp; MUSIC_SOFT and MUSIC_MID name
        /// steps 2 and 3, and 2 is also LoadMusicLevel's default.
        /// </summary>
        public const int MUSIC_MAX = 4;
        public const int MUSIC_SOFT = 2;
        public const int MUSIC_MID = 3;
        /// <summary>
        /// Equal to the voice_level default that LoadPrefs reads.
        /// </summary>
        public const int VOICE_DEFAULT = 3;

        /// <summary>
        /// _val styles plain notes and _valT rich ones; all four are built in Styles.
        /// </summary>
        private static GUIStyle _row, _val, _head, _valT;
        /// <summary>
        /// The body's content height from the last draw, or RowsGuess's estimate for a tab not yet
        /// drawn.
        /// </summary>
        private static float _rowsH;
        /// <summary>
        /// The visible body height, which Off and Reveal test against.
        /// </summary>
        private static float _viewH;
        private static Color _nexusInk;
        /// <summary>
        /// Keeps the scrollbar's reserved width from one frame to the next.
        /// </summary>
        private static bool _lane;
        /// <summary>
        /// Styles' cache key: the palette, scale times text scale, and the layout version.
        /// </summary>
        private static Palette _styledP;
        private static float _styledK = -1f;
        private static int _styledV = int.MinValue;
        /// <summary>
        /// Holds at most one requested row action. Draw clears it before drawing the rows, and
        /// RunAct consumes it.
        /// </summary>
        private static Act _act;

        // the tab keys, their labels and the guide targets their buttons wear
        private static readonly string[] TABS = {
            TabSound, TabDisplay, TabTheme, TabAccount, TabArchive, TabAbout
        };
        /// <summary>
        /// TAB_LBL, TAB_TGT and PERF_LBL are indexed by the same tab index as TABS and need six
        /// entries each.
        /// </summary>
        private static readonly string[] TAB_LBL = { "SOUND", "DISPLAY", "OS THEME", "ACCOUNT", "ARCHIVE", "ABOUT" };
        private static readonly string[] TAB_TGT = {
            "sys.tab.sound", "sys.tab.display", "sys.tab.theme", "sys.tab.account", "sys.tab.archive", "sys.tab.about"
        };
        public static string Tab => TABS[_tab];

        // Per-tab frame-log label (perf/<tab>).
        private static readonly string[] PERF_LBL = { "sys/sound", "sys/display", "sys/theme", "sys/account", "sys/archive", "sys/about" };
        public static string PerfLabel => PERF_LBL[_tab];

        // Each tab's remembered height - a tab drawn before is reused instead of guessed
        private static readonly int[] ROWS_GUESS = { 5, 6, 13, 6, 3, 4 };
        /// <summary>
        /// Each tab's last measured content height, 0 until the tab is drawn; RowsGuess prefers it
        /// over the ROWS_GUESS estimate.
        /// </summary>
        private static readonly float[] _tabH = new float[6];

        // tap-to-go-back debounce
        private static float _backAt = -10f;

        // Open on the tab that was last open.
        public static void Show() { Show(null); }
        /// <summary>
        /// Open SYS at <paramref name="tab"/> - a known label wins OVER the remembered
        /// tab. The player's picks are written back only in SetTab, so a one-off open never
        /// costs the next plain open its memory.
        /// </summary>
        public static void Show(string tab) {
            // LoadPrefs runs before any row reads a preference, and the tab is chosen before its
            // scroll is recalled. Resetting _sheetH makes the frame start at its new target height
            // instead of easing from the last open's.
            Visible = true;
            _shownAt = Time.unscaledTime;
            _scroll = 0f; _sheetH = -1f;
            _cardVer = int.MinValue; _linesAt = -1f;
            _backAt = -10f;
            LoadPrefs();
            // A tab that is not a known key falls through to the saved one. Show("account") opens
            // ACCOUNT without touching sys_tab, while Show(null) reopens whatever SetTab last
            // saved.
            int open = tab != null ? System.Array.IndexOf(TABS, tab) : -1;
            if (open < 0) {
                // what SYS last opened
                string saved = TabSound;
                // A PlayerPrefs failure is ignored and the SOUND default stands.
                try { saved = PlayerPrefs.GetString("sys_tab", TabSound); } catch { }
                open = System.Array.IndexOf(TABS, saved);
            }
            _tab = open < 0 ? 0 : open;   // a stale value from an older build opens on SOUND
            _rowsH = RowsGuess(_tab);
            // each tab reopens where the player left it
            _scroll = _keep.Recall(Tab);
            // the card's one row - where the codex stopped last, or the front door
            _codexAt = null;
            if (CodexContinue != null)
                try {
                    string a = CodexContinue();
                    // An empty answer counts the same as no answer.
                    _codexAt = string.IsNullOrEmpty(a) ? null : a;
                } catch (System.Exception e) { Debug.LogWarning($"[SYS] the codex's CONTINUE hook: {e.GetType().Name}"); }
            // Anything the previous open left half done is cleared here: the delete form, the
            // armed sign-out, the key and drag presses, and any pending action.
            CloseDelete();
            _signOutArmed = false;
            _keyDown = false;
            _pressing = _dragged = false;
            _act = Act.None;
            ResetTheme();
            Haptics.Buzz(8);
            Guide.Mark("sys.open");
        }

        public static void Hide() {
            // Hiding a sheet that is already hidden skips the guide mark and the theme reset.
            bool was = Visible;
            if (was) Guide.Mark("sys.close");
            Visible = false;
            // Press state is cleared so the next open cannot resume an old press or drag.
            _keyDown = false;
            _pressing = false;
            if (!_delBusy) CloseDelete();   // never leave the keyboard up behind a closed sheet
            if (was) ResetTheme();
        }

        /// <summary>
        /// Down the sheet's own ladder, then close - the handset's back gesture. The DELETE
        /// form, then the theme editor, spend their own back first; the root closes.
        /// </summary>
        public static void Back() {
            // A back with the delete form open closes only the form. On OS THEME, a later back
            // first asks ThemeBack and closes the sheet only if the editor declined.
            if (!Visible) return;
            // One tap is ONE step
            float at = Time.unscaledTime;
            // Two back events within .2 seconds count as one.
            if (at - _backAt < .2f) return;
            _backAt = at;
            if (_delOpen) { if (!_delBusy) CloseDelete(); return; }   // an in-flight delete owns its own tap
            if (_delBusy) return;
            // Index 2 is T_THEME. A throwing ThemeBack counts as not spent, so the sheet closes.
            if (_tab == 2 && ThemeBack != null) {
                bool spent = false;
                try { spent = ThemeBack(); } catch (System.Exception e) { Debug.LogWarning($"[SYS] OS THEME back: {e.GetType().Name}"); }
                if (spent) {
                    _scroll = 0f;
                    Play("back");
                    return;
                }
            }
            Hide();
        }

        /// <summary>
        /// Ask the host to play a SYS sound. A failed sound never stops the sheet.
        /// </summary>
        private static void Play(string k) {
            if (Sound == null) return;
            try { Sound(k); } catch { }
        }

        private static void ResetTheme() {
            if (ThemeReset == null) return;
            try { ThemeReset(); } catch (System.Exception e) { Debug.LogWarning($"[SYS] OS THEME reset: {e.GetType().Name}"); }
        }

        // Called whenever a preference another sheet reads has changed.
        public static void Bump() { Version++; }

        // Scrolls the open tab back to the top on the next frame.
        public static void ScrollTop() { _toTop = true; _pressing = _dragged = false; }
        /// <summary>
        /// Consumed by the next Draw, which also forgets the remembered scroll for the current tab.
        /// </summary>
        private static bool _toTop;

        // Scroll trackers - each holds its own place per tab.
        private static readonly ScrollKeep _keep = new ScrollKeep();
        // GUIDE landing - the panel already scrolled to, and where to scroll next (-1 none).
        private static UiPanel _revealed;
        /// <summary>
        /// Consumed by the next Draw, which applies it after calling Forget(null) on the scroll
        /// tracker.
        /// </summary>
        private static float _revealTo = -1f;

        /// <summary>GUIDE landing: scroll the wanted panel into view, once per panel.</summary>
        public static void Reveal(UiPanel p, float y, float h) {
            // Each wanted panel is revealed at most once. Draw clears _revealed when the guide
            // wants a different panel, which allows the next reveal.
            if (!Guide.On || p == null || Guide.WantedPanel != p || _revealed == p) return;
            _revealed = p;
            // A panel already wholly inside the view needs no scroll. Otherwise the target centres
            // it: with a 500 view, a 100 panel at y = 700 and scroll 0, the target is 700 - 200 =
            // 500, and it is never below 0.
            if (y >= 0f && y + h <= _viewH) return;
            _revealTo = Mathf.Max(0f, y + _scroll - Mathf.Max(0f, (_viewH - h) * .5f));
        }

        // ---- DELETE ACCOUNT -------------------------------------------------------------------
        private static bool _delOpen;
        /// <summary>
        /// True while the delete task runs. Close, cancel, back, the codex key, the field and the
        /// delete button all refuse while it is set.
        /// </summary>
        private static bool _delBusy;
        /// <summary>
        /// True when the typed word is DELETE; _delMsg is the progress or refusal line under the
        /// field.
        /// </summary>
        private static bool _delOk;
        private static string _delMsg;
        /// <summary>
        /// The open phone keyboard, if any.
        /// </summary>
        private static TouchScreenKeyboard _delKb;

        // null hides the button; the task returns null once deleted, else a refusal word
        public static System.Func<System.Threading.Tasks.Task<string>> DeleteAccount;

        // opens the codex at a chapter (null for its start)
        public static System.Action<string> OpenCodex;

        // The panel's measured height, so the frame wraps it.
        private static float _delBoxH;

        /// <summary>
        /// Each paragraph goes through Rich before it is measured and drawn, so its marked words
        /// are tinted.
        /// </summary>
        private static readonly string[] DEL_TEXT = {
            "This deletes your account and everything in it: your online buddies, vales, items and bits. It cannot be undone.",
            "Your OFFLINE buddies on this phone stay.",
            "A buddy you already traded stays with its new operator."
        };
        private static readonly Color DangerInk = new Color(1f, .62f, .58f);

        /// <summary>
        /// Empties the word and message and dismisses any phone keyboard. It leaves _delBusy alone,
        /// so a running task carries on.
        /// </summary>
        private static void CloseDelete() {
            _delOpen = false;
            _delWord = "";
            _delMsg = null;
            _delOk = false;
            if (_delKb != null) {
                _delKb.active = false;
                _delKb = null;
            }
        }

        /// <summary>One reason line per refusal, never a dead tap.</summary>
        private static string DeleteReason(string why) {
            // Unknown refusals, including exception type names from RunDelete, fall to the default
            // with the word in brackets.
            switch (why) {
                case "confirm":      return "TYPE DELETE TO CONFIRM";
                case "room":         return "AN OPERATOR IS IN A ROOM WITH YOU - FINISH OR LEAVE IT FIRST";
                case "queue":        return "YOUR SEARCH FOR AN OPERATOR IS STILL OPEN - CANCEL IT FIRST";
                case "duel":         return "AN OPERATOR IS FIGHTING YOUR DEFENCE TEAM - TRY AGAIN SOON";
                case "unreachable":  return "NO ANSWER FROM THE NEXUS - NOTHING WAS DELETED";
                case "session":      return "THE SESSION ENDED - SIGN IN AGAIN, THEN DELETE";
                case "signed-out":   return "SIGN IN FIRST";
                default:             return "NOT DELETED (" + why + ")";
            }
        }

        private static async void RunDelete() {
            // async void: callers do not wait, and the form reads _delBusy and _delMsg on later
            // frames to show progress. The guard keeps a second tap from starting a second task.
            if (_delBusy || DeleteAccount == null) return;
            _delBusy = true;
            _delMsg = "DELETING...";
            string why;
            try { why = await DeleteAccount(); }
            catch (System.Exception e) { why = e.GetType().Name; }
            // A failing task reports its exception type name instead of throwing.
            _delBusy = false;
            // Success clears Visible directly, without Hide's guide mark or theme reset.
            if (why == null) { CloseDelete(); Visible = false; return; }   // gone - the sheet has nothing left to say
            _delMsg = DeleteReason(why);
        }

        private static string _delWord = "";

        /// <summary>
        /// The box's own change rule, ONE place - the keyboard's text and the desktop
        /// field both land here.
        /// </summary>
        private static void SetDelWord(string t) {
            // Null becomes empty and text is cut to 16 characters, the same cap as the desktop
            // field. Surrounding spaces and case are ignored, so "  delete " enables the button.
            t = t ?? "";
            if (t.Length > 16) t = t.Substring(0, 16);
            // An unchanged word returns early.
            if (t == _delWord) return;
            _delWord = t;
            _delOk = string.Equals(t.Trim(), "DELETE", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <param name="sheet">the frame's FULL rect - this draws over the tabs</param>
        private static bool DrawDelete(Rect sheet, Event e, float s) {
            Palette P = ArchiveTheme.P;
            // The keyboard's own text, polled every frame its panel is up.
            if (_delKb != null) {
                // Done still copies the final text. Any status other than Visible then drops the
                // reference, so a closed keyboard is not polled again.
                if (_delKb.status == TouchScreenKeyboard.Status.Visible || _delKb.status == TouchScreenKeyboard.Status.Done)
                    SetDelWord(_delKb.text);
                if (_delKb.status != TouchScreenKeyboard.Status.Visible) _delKb = null;
            }
            // The form sits 58s below the frame top and keeps 8s at the bottom, over the area the
            // key, tabs and body would use.
            Rect f = UiLayout.Place(UiSchema.SysDelete, new Rect(sheet.x + 18f * s, sheet.y + 58f * s,
                                                                 sheet.width - 36f * s, sheet.height - 66f * s),
                                    UiAnchor.TopLeft);
            float x = f.x, w = f.width, y = f.y;

            // The backdrop uses the height measured on the previous repaint, or the full form area
            // before the first measurement.
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(new Rect(x - 10f * s, y - 8f * s, w + 20f * s, _delBoxH > 0f ? _delBoxH : f.height),
                                Color.Lerp(P.Deep, P.Red, .14f), P.Red, 12f, 2.5f, 8f, 0f);
            var was = GUI.color; GUI.color = DangerInk;
            UIKit.Label(new Rect(x, y, w, UIKit.LineH(_head) + 4f * s), "DELETE ACCOUNT", _head);
            GUI.color = was;
            y += UIKit.LineH(_head) + 10f * s;

            // Paragraphs are measured on every event but drawn only on Repaint, so y comes out the
            // same in every pass.
            for (int i = 0; i < DEL_TEXT.Length; i++) {
                string body = Rich(DEL_TEXT[i]);
                float th = UIKit.TextH(_valT, body, w);
                if (e.type == EventType.Repaint) UIKit.Label(new Rect(x, y, w, th), body, _valT);
                y += th + 8f * s;
            }

            y += 4f * s;
            UIKit.Label(new Rect(x, y, w, UIKit.LineH(_row)), "TYPE DELETE TO CONFIRM", _row);
            y += UIKit.LineH(_row) + 6f * s;
            Rect field = UiLayout.Place(UiSchema.SysDeleteField,
                                        new Rect(x, y, w, Mathf.Max(40f * s, UIKit.LineH(_row) + 18f * s)),
                                        UiAnchor.TopLeft);
            // On phones the system keyboard types; the field mirrors it, with DELETE as a
            // faint prompt while it is empty.
            if (Application.isMobilePlatform && TouchScreenKeyboard.isSupported) {
                // On phones the field is a drawn box with an invisible button over it that opens
                // the system keyboard; the typed text returns through the poll at the top.
                if (e.type == EventType.Repaint)
                    UIKit.DrawPanel(field, new Color(0.9f, 0.94f, 1f, .95f),
                                    _delKb != null ? P.Teal : P.Border, UiSchema.SysDeleteField, 6f, 2f, 0f, 0f);
                var was2 = GUI.color;
                GUI.color = _delWord.Length == 0 ? new Color(.45f, .5f, .6f) : new Color(.1f, .14f, .22f);
                if (_delWord.Length == 0)
                    UIKit.Label(new Rect(field.x + 12f * s, field.y, field.width - 24f * s, field.height), "DELETE", _row);
                else UIKit.LabelRaw(new Rect(field.x + 12f * s, field.y, field.width - 24f * s, field.height), _delWord, _row);
                GUI.color = was2;
                // A tap opens a fresh keyboard holding the current word, closing any earlier one
                // first.
                if (UIKit.Button(field, "", GUIStyle.none) && !_delBusy) {
                    if (_delKb != null) _delKb.active = false;
                    _delKb = TouchScreenKeyboard.Open(_delWord, TouchScreenKeyboardType.Default, false, false, false, false, "type DELETE");
                }
            } else SetDelWord(GUI.TextField(field, _delWord, 16, UIKit.Body));
            y += field.height + 10f * s;
            if (!string.IsNullOrEmpty(_delMsg)) {
                float mh = UIKit.TextH(_val, _delMsg, w);
                var as0 = GUI.color; GUI.color = _delBusy ? P.Teal : new Color(1f, .55f, .45f);
                UIKit.Label(new Rect(x, y, w, mh), _delMsg, _val);
                GUI.color = as0;
                y += mh + 10f * s;
            }

            // Buttons are at least 42s tall and split the width into two halves with a 10s gap.
            float bh = Mathf.Max(42f * s, UIKit.LineH(UIKit.Btn) + 14f * s);
            float bw = (w - 10f * s) / 2f;
            if (UIKit.FitButton(new Rect(x, y, bw, bh), "CANCEL", UIKit.Btn) && !_delBusy) CloseDelete();
            var go = GUI.color;
            // The delete button is only dimmed, not disabled; the click is checked against _delOk
            // and _delBusy below.
            if (!_delOk || _delBusy) GUI.color = new Color(1f, 1f, 1f, .4f);
            if (UIKit.FitButton(new Rect(x + bw + 10f * s, y, bw, bh), _delBusy ? "DELETING..." : "DELETE MY ACCOUNT", UIKit.BtnDanger)
                && _delOk && !_delBusy) RunDelete();
            GUI.color = go;
            // Measured from 8s above the form to 10s below the buttons and capped at the form area
            // plus 8s; the backdrop uses it on the next repaint.
            if (e.type == EventType.Repaint) _delBoxH = Mathf.Min(f.height + 8f * s, y + bh + 10f * s - (f.y - 8f * s));
            // the form eats every mouse event, so nothing under it takes a tap
            if (e.isMouse && e.type != EventType.Used) e.Use();
            return true;
        }

        // ---- preferences, read on demand (-1 = not read yet) ----------------------------------
        private static int _pOpens = -1, _pDeck = -1, _pMotion = -1, _pMusic = -1, _pSfx = -1,
                           _pVMode = -1, _pVLevel = -1, _pCare = -1, _pMLevel = -1, _pHaptic = -1, _pSupport = -1;

        /// <summary>
        /// Reads every cached preference at once. Show calls this on each open, so values changed
        /// elsewhere are picked up then. card_opens is folded to 0 or 1, the voice values are
        /// clamped, and an unknown care id maps to HALO at index 0.
        /// </summary>
        private static void LoadPrefs() {
            _pOpens = PlayerPrefs.GetInt("card_opens", 1) == 0 ? 0 : 1;
            _pDeck = PlayerPrefs.GetInt("card_deck_view", 1);
            _pMotion = PlayerPrefs.GetInt("card_motion", 1);
            _pMusic = PlayerPrefs.GetInt("music_on", 1);
            _pSfx = PlayerPrefs.GetInt("sfx_on", 1);
            _pVMode = Mathf.Clamp(PlayerPrefs.GetInt("voice_mode", 0), 0, 2);
            _pVLevel = Mathf.Clamp(PlayerPrefs.GetInt("voice_level", 3), 0, 3);
            _pCare = Mathf.Max(0, System.Array.IndexOf(CARE_IDS, PlayerPrefs.GetString("vale_care", "halo")));
            _pMLevel = LoadMusicLevel();
            _pHaptic = Haptics.Enabled ? 1 : 0;
            _pSupport = SupportBox.On ? 1 : 0;
        }

        /// <summary>
        /// A -1 in any cached field loads all of them first, so a property read before the first
        /// Show still gets a real value.
        /// </summary>
        private static int Pref(ref int c) {
            if (c < 0) LoadPrefs();
            return c;
        }

        public static bool CardFlip {
            get { return Pref(ref _pOpens) == 1; }
            set {
                // Like every PlayerPrefs-backed setter below, this updates the cache, writes and
                // saves at once, and bumps Version.
                _pOpens = value ? 1 : 0;
                PlayerPrefs.SetInt("card_opens", _pOpens);
                PlayerPrefs.Save();
                Version++;
            }
        }

        public static bool DeckView {
            // Stored values other than 1 read as off here, while MusicOn and SoundOn treat any
            // nonzero value as on.
            get { return Pref(ref _pDeck) == 1; }
            set {
                _pDeck = value ? 1 : 0;
                PlayerPrefs.SetInt("card_deck_view", _pDeck);
                PlayerPrefs.Save();
                Version++;
            }
        }

        public static int CareStyle {
            get { return Pref(ref _pCare); }
            set {
                // The value is clamped to 0..2 before the id is looked up, so CARE_IDS is never
                // indexed outside its three entries.
                _pCare = Mathf.Clamp(value, 0, 2);
                PlayerPrefs.SetString("vale_care", CARE_IDS[_pCare]);
                PlayerPrefs.Save();
                Version++;
            }
        }

        public static bool CardMotion {
            get { return Pref(ref _pMotion) == 1; }
            set {
                _pMotion = value ? 1 : 0;
                PlayerPrefs.SetInt("card_motion", _pMotion);
                PlayerPrefs.Save();
                Version++;
            }
        }

        public static bool MusicOn {
            get { return Pref(ref _pMusic) != 0; }
            set {
                _pMusic = value ? 1 : 0;
                PlayerPrefs.SetInt("music_on", _pMusic);
                PlayerPrefs.Save();
                Version++;
            }
        }

        public static bool SoundOn {
            get { return Pref(ref _pSfx) != 0; }
            set {
                _pSfx = value ? 1 : 0;
                PlayerPrefs.SetInt("sfx_on", _pSfx);
                PlayerPrefs.Save();
                Version++;
            }
        }

        public static int MusicLevel {
            get { return Pref(ref _pMLevel); }
            set {
                // Saved only under the five-step key; LoadMusicLevel's older key is left
                // untouched.
                _pMLevel = Mathf.Clamp(value, 0, 4);
                PlayerPrefs.SetInt("music_level5", _pMLevel);
                PlayerPrefs.Save();
                Version++;
            }
        }

        // the five-step level; an older three-step value moves up onto its top three steps
        private static int LoadMusicLevel() {
            // An old three-step value of 1 becomes 3, and with neither key the level is 2. The
            // result is written back under the new key, so the conversion runs once.
            if (PlayerPrefs.HasKey("music_level5"))
                return Mathf.Clamp(PlayerPrefs.GetInt("music_level5", 1), 0, 4);
            int level = PlayerPrefs.HasKey("music_level") ? Mathf.Clamp(PlayerPrefs.GetInt("music_level", 0), 0, 2) + 2 : 2;
            PlayerPrefs.SetInt("music_level5", level);
            PlayerPrefs.Save();
            return level;
        }

        public static int VoiceMode {
            get { return Pref(ref _pVMode); }
            set {
                // Clamped to the three entries of OPT_VOICES and VOICE_NOTES.
                _pVMode = Mathf.Clamp(value, 0, 2);
                PlayerPrefs.SetInt("voice_mode", _pVMode);
                PlayerPrefs.Save();
                Version++;
            }
        }

        public static int VoiceLevel {
            get { return Pref(ref _pVLevel); }
            set {
                // Clamped to the four steps of OPT_LEVEL and LEVEL_NOTES.
                _pVLevel = Mathf.Clamp(value, 0, 3);
                PlayerPrefs.SetInt("voice_level", _pVLevel);
                PlayerPrefs.Save();
                Version++;
            }
        }

        private static bool HapticsOn {
            get { return Pref(ref _pHaptic) == 1; }
            set {
                _pHaptic = value ? 1 : 0;
                // Kept by Haptics rather than PlayerPrefs here; LoadPrefs reads it back from
                // Haptics.Enabled.
                Haptics.Enabled = value;
                Version++;
            }
        }

        private static bool SupportOn {
            get { return Pref(ref _pSupport) == 1; }
            set {
                _pSupport = value ? 1 : 0;
                // Kept by SupportBox rather than PlayerPrefs here; LoadPrefs reads it back from
                // SupportBox.On.
                SupportBox.On = value;
                Version++;
            }
        }

        // rebuilt only when the scale, the layout or the palette changes
        private static void Styles(Palette P) {
            // k combines UI scale and text size, so a change to either rebuilds the font sizes.
            // The early exit also needs _keyT, so KeyStyles has run at least once.
            float k = UIKit.Scale * UIKit.TextScale;
            if (_row != null && _valT != null && _keyT != null && Mathf.Abs(_styledK - k) < .0001f
                && _styledV == UiLayout.Version && _styledP == P) return;
            _styledK = k;
            _styledV = UiLayout.Version;
            _styledP = P;
            // Created once; later rebuilds only reset sizes and colours.
            if (_row == null) {
                _row  = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
                _val  = new GUIStyle(UIKit.Small) { wordWrap = true };
                _head = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft };
            }
            _row.fontSize  = UIKit.Fs(13f);    _row.normal.textColor  = P.Ink;
            _val.fontSize  = UIKit.Fs(11.5f);  _val.normal.textColor  = P.Dim;
            _head.fontSize = UIKit.Fs(16f);    _head.normal.textColor = P.Teal;
            // _valT is copied from _val on the first build and afterwards kept in step with its
            // font size.
            if (_valT == null) _valT = new GUIStyle(_val);
            _valT.fontSize = _val.fontSize;
            _valT.wordWrap = true;
            // white in every state, so the rich text's own colours show
            _valT.normal.textColor = _valT.hover.textColor = _valT.active.textColor = _valT.focused.textColor = Color.white;
            _valT.onNormal.textColor = _valT.onHover.textColor = _valT.onActive.textColor = _valT.onFocused.textColor = Color.white;
            KeyStyles(P);
        }

        private static float RowsGuess(int t) {
            // A tab drawn before reuses its measured height. Otherwise each guessed row counts as
            // 62s: DISPLAY's six rows at s = 1 give 6 × 62 + 8 = 380.
            if (_tabH[t] > 0f) return _tabH[t];
            float s = UIKit.Scale;
            return ROWS_GUESS[t] * 62f * s + 8f * s;
        }

        private static void SetTab(int t, bool tapped) {
            // Out-of-range and same-tab requests do nothing.
            if (t < 0 || t >= TABS.Length || t == _tab) return;
            // theme is true when leaving or entering OS THEME, so the editor is reset either way.
            bool theme = _tab == T_THEME || t == T_THEME;
            _tab = t;
            _rowsH = RowsGuess(t);
            _scroll = _keep.Recall(TABS[t]);
            _signOutArmed = false;
            _pressing = _dragged = false;
            if (theme) ResetTheme();
            // Only a player's tap saves the tab and plays feedback; other callers switch silently.
            if (!tapped) return;
            try {
                PlayerPrefs.SetString("sys_tab", TABS[t]);
                PlayerPrefs.Save();
            } catch { }
            Play("toggle");
            Haptics.Buzz(6);
            Guide.Mark("sys.tab", TABS[t]);
        }

        /// <summary>Draws the sheet; true while it took the frame's input.</summary>
        public static bool Draw() {
            // Called for every GUI event, and each pass repeats the same layout so layout, input
            // and repaint agree. Once visible, it returns true on every path, so the caller treats
            // the event as taken.
            if (!Visible) return false;
            Event e = Event.current;
            // Escape acts as back; if that closed the sheet, nothing more is drawn.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) {
                e.Use();
                Back();
                if (!Visible) return true;
            }
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Rect safe = Screen.safeArea;
            // open eases from 0 to 1 over .22 seconds. dim waits .1 seconds, then rises from .64
            // to .84 over .2 seconds. The backdrop alpha is their product, so it fades in with the
            // sheet.
            float open = UIKit.Bezier(.22f, .61f, .36f, 1f, Mathf.Clamp01((Time.unscaledTime - _shownAt) / .22f));
            float dim = .64f + .2f * Mathf.Clamp01((Time.unscaledTime - _shownAt - .1f) / .2f);
            if (e.type == EventType.Repaint) {
                Color shade = GUI.color;
                GUI.color = new Color(4f / 255f, 10f / 255f, 20f / 255f, dim * open);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = shade;
            }
            Styles(P);
            // The sheet is at most 420s wide and centred. safeArea counts from the bottom, so
            // Screen.height - safe.yMax turns its top edge into GUI coordinates before the 40s
            // margin is added.
            float sw = Mathf.Min(safe.width - 24f * s, 420f * s);
            float sx = Screen.width / 2f - sw / 2f;
            float top = Screen.height - safe.yMax + 40f * s;
            float maxH = safe.height - 80f * s;
            bool os = OsChrome.Shown;
            if (os) {
                // With the OS chrome shown, its band sets the top and bottom instead.
                OsChrome.Band(out top, out float bottom);
                maxH = bottom - top;
            }
            // A base row fits one label line and one note line plus 12s, and is never under 44s.
            float rowH = Mathf.Max(44f * s, UIKit.LineH(_row) + UIKit.LineH(_val) + 12f * s);
            bool hasKey = OpenCodex != null || OpenCodexContinue != null;
            float keyH = hasKey ? KeyH(s) : 0f;
            float tabsH = 38f * s;
            // The frame overhead above the body is the 56s title strip, the key and its gap, the
            // tabs and a gap. With OS chrome the key sits at the top beside the close button, so
            // the key's own height takes the title strip's place.
            float chrome = 56f * s + (hasKey ? keyH + 8f * s : 0f) + tabsH + 8f * s;
            if (os && hasKey) chrome = 8f * s + Mathf.Max(keyH, 40f * s) + 8f * s + tabsH + 8f * s;
            // The delete form takes the full height; otherwise the sheet wraps its content, up to
            // maxH.
            float want = _delOpen ? maxH : Mathf.Min(maxH, chrome + _rowsH + 8f * s);
            // The height eases toward the target on Repaint only and snaps within half a pixel. At
            // 60 frames a second each step covers about 23% of the gap (1 - e^(-16/60)). The time
            // step is capped at .1 s, so a stall does not jump.
            if (_sheetH < 0f) _sheetH = want;
            else if (e.type == EventType.Repaint)
                _sheetH = Mathf.Abs(want - _sheetH) < .5f ? want
                        : Mathf.Lerp(_sheetH, want, 1f - Mathf.Exp(-Mathf.Min(.1f, Time.unscaledDeltaTime) * 16f));
            // While opening, the sheet slides down from 40s above its place as open rises.
            Rect sheet = UiLayout.Place(UiSchema.SysFrame, new Rect(sx, top + (1f - open) * 40f * s, sw, _sheetH), UiAnchor.Top);
            if (e.type == EventType.Repaint) {
                Color fade = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, open);
                UIKit.DrawPanel(sheet, P.Surface, P.Border, UiSchema.SysFrame, 16f, 2.5f, 12f, 3f);
                GUI.color = fade;
            }
            if (!os) UIKit.Label(new Rect(sheet.x + 16f * s, sheet.y + 10f * s, sheet.width - 80f * s, UIKit.LineH(UIKit.H2) + 4f * s), "SYSTEM", _head);
            Rect close = new Rect(sheet.xMax - 50f * s, sheet.y + 8f * s, 40f * s, 40f * s);
            if (Guide.On) Guide.Target("sys.close", close);
            // Closing is refused while a delete runs.
            if (UIKit.Button(close, "", UIKit.Btn) && !_delBusy) { Hide(); return true; }
            UIKit.DrawPix(close, "close", P.Ink, .5f);
            // While open, the delete form replaces the key, tabs and body.
            if (_delOpen) return DrawDelete(sheet, e, s);

            float y = sheet.y + 56f * s;
            bool codex = false;
            // With OS chrome, the key shares the top row with the close button, after any inset
            // the chrome asks for. Otherwise it sits full width under the title.
            if (hasKey && os) {
                float kx = sheet.x + 10f * s, ky = sheet.y + 8f * s;
                kx += OsChrome.Inset(kx, ky, keyH);
                Rect key = UiLayout.Place(UiSchema.SysCodex, new Rect(kx, ky, close.x - 8f * s - kx, keyH), UiAnchor.TopLeft);
                codex = CodexKey(key, e, s, P);
                y = Mathf.Max(key.yMax, close.yMax) + 8f * s;
            } else if (hasKey) {
                Rect key = UiLayout.Place(UiSchema.SysCodex, new Rect(sheet.x + 10f * s, y, sheet.width - 20f * s, keyH), UiAnchor.TopLeft);
                codex = CodexKey(key, e, s, P);
                y = key.yMax + 8f * s;
            }
            UiPerf.Lap("s.key");

            Rect tabs = UiLayout.Place(UiSchema.SysTabs, new Rect(sheet.x + 10f * s, y, sheet.width - 20f * s, tabsH), UiAnchor.TopLeft);
            // Six tabs share the width with 4s gaps between them.
            float tw = (tabs.width - (TABS.Length - 1) * 4 * s) / TABS.Length;
            // Tab taps are only recorded here and applied after the body is drawn, so this frame
            // finishes on the tab it started with.
            int goTab = -1, sameTab = -1;
            for (int i = 0; i < TABS.Length; i++) {
                Rect tr = new Rect(tabs.x + i * (tw + 4f * s), tabs.y, tw, tabs.height);
                if (Guide.On) Guide.Target(TAB_TGT[i], tr);
                if (UIKit.FitButton(tr, TAB_LBL[i], i == _tab ? UIKit.TabOn : UIKit.Tab)) {
                    if (i != _tab) goTab = i; else sameTab = i;
                }
            }
            UiPerf.Lap("s.tabs");

            float bodyY = tabs.yMax + 8f * s;
            Rect body = UiLayout.Place(UiSchema.SysTab, new Rect(sheet.x + 10f * s, bodyY, sheet.width - 20f * s,
                                                                 Mathf.Max(0f, sheet.yMax - 8f * s - bodyY)), UiAnchor.TopLeft);
            // maxScroll uses the content height measured on the previous draw.
            float maxScroll = Mathf.Max(0f, _rowsH - body.height);
            if (_toTop) {
                _toTop = false;
                _scroll = 0f;
                _keep.Forget(Tab);
            }
            if (_revealed != null && Guide.WantedPanel != _revealed) _revealed = null;
            if (_revealTo >= 0f) {
                _keep.Forget(null);
                _scroll = _revealTo;
                _revealTo = -1f;
            }
            // The tracker settles the scroll against the maximum and notes it under the current
            // tab; Show and SetTab recall it from there.
            _scroll = _keep.Settle(_scroll, maxScroll, _rowsH);
            _keep.Note(Tab, _scroll);

            // drag to scroll - a press that moves past 10px is a drag, not a tap
            if (e.type == EventType.MouseDown && body.Contains(e.mousePosition)) {
                // A press inside the body starts a possible drag and clears the drag flag, so taps
                // work again.
                _pressing = true;
                _dragged = false;
                _press = e.mousePosition;
                _lastY = e.mousePosition.y;
            } else if (e.type == EventType.MouseDrag && _pressing) {
                float dy = e.mousePosition.y - _lastY;
                _lastY = e.mousePosition.y;
                // At s = 1, a press that travels 11 pixels vertically becomes a drag. From then on
                // every row ignores its tap, and the drag events are used here.
                if (Mathf.Abs(e.mousePosition.y - _press.y) > 10f * s) _dragged = true;
                if (_dragged) {
                    // Dragging down lowers the scroll, so the rows follow the finger.
                    _scroll = Mathf.Clamp(_scroll - dy, 0f, maxScroll);
                    e.Use();
                }
            } else if (e.rawType == EventType.MouseUp) _pressing = false;

            // a tap outside the sheet closes it
            if (e.type == EventType.MouseDown && !sheet.Contains(e.mousePosition)) {
                // A press outside the frame closes the sheet and is used up, so it does not reach
                // what lies under the backdrop.
                Hide();
                e.Use();
                return true;
            }

            // Hook text is refreshed when the half-second timer runs out or Version has moved
            // since the last read.
            if (Time.unscaledTime >= _linesAt || _linesVer != Version) {
                _acct = Ask(AccountLine, "");
                _nexus = Ask(NexusLine, "");
                _room = Ask(ArchiveLine, "");
                _about = Ask(AboutLine, "");
                _nexusInk = NexusInk(_nexus);
                _practiceHeld = false;
                if (PracticeHeld != null) {
                    try { _practiceHeld = PracticeHeld(); }
                    catch { _practiceHeld = false; }
                }
                _linesAt = Time.unscaledTime + .5f;
                _linesVer = Version;
            }
            UiPerf.Lap("s.head");

            _viewH = body.height;
            // Cleared before the rows, so only a tap from this frame can set it.
            _act = Act.None;
            // Inside the group, row coordinates are relative to the body, which is why ry starts
            // at minus the scroll.
            GUI.BeginGroup(body);
            bool scrolls = maxScroll > 1f;
            // the scrollbar's lane stays until the rows clearly fit again
            if (scrolls) _lane = true;
            else if (_rowsH < body.height - 24f * s) _lane = false;
            float ry = -_scroll + 2f * s;
            // While the lane is held, rows leave 14s on the right for the scrollbar.
            float rw = body.width - (_lane ? 14f * s : 0f);
            switch (_tab) {
                case T_SOUND:   DrawSound(ref ry, rw, rowH); break;
                case T_DISPLAY: DrawDisplay(ref ry, rw, rowH); break;
                case T_THEME:   DrawTheme(ref ry, rw, rowH); break;
                case T_ACCOUNT: DrawAccount(ref ry, rw, rowH); break;
                case T_ARCHIVE: DrawArchive(ref ry, rw, rowH); break;
                default:        DrawAbout(ref ry, rw, rowH); break;
            }
            GUI.EndGroup();
            // ry ends below the last row, so adding the scroll back gives the content height. That
            // height sizes the next frame's scroll range and the sheet.
            _rowsH = ry + _scroll + 8f * s;
            _tabH[_tab] = _rowsH;
            if (scrolls && e.type == EventType.Repaint) {
                // frac is the visible share of the content, and at is the scroll position from 0
                // to 1.
                float frac = body.height / Mathf.Max(1f, _rowsH);
                float at = maxScroll > 0f ? Mathf.Clamp01(_scroll / maxScroll) : 0f;
                Plain.ScrollBar(new Rect(body.xMax - 11f * s, body.y + 4f * s, 10f * s, body.height - 8f * s), frac, at, _dragged);
                Plain.MoreBelow(new Rect(body.x, body.y, body.width - 14f * s, body.height), frac, at);
            }
            UiPerf.Lap("s.body");

            // The codex key takes precedence over a tab tap; if the guide refuses the codex, no
            // tab switch is applied this frame.
            if (codex) {
                if (Guide.Allows("sys.codex")) {
                    Guide.Mark("sys.codex");
                    Play("toggle");
                    // The hooks are copied before Hide so the calls after it still have them. The
                    // continue hook is preferred; otherwise the codex opens at its start.
                    Action cont = OpenCodexContinue;
                    Action<string> start = OpenCodex;
                    Hide();
                    try {
                        if (cont != null) cont();
                        else if (start != null) start(null);
                    } catch (Exception x) {
                        Debug.LogError("[SYS] THE CODEX: " + x);
                    }
                    return true;
                }
            } else if (goTab >= 0) SetTab(goTab, true);
            else if (sameTab >= 0) Guide.Mark("sys.tab", TABS[sameTab]);

            // After an act that closed the sheet or opened the delete form, the event is left as
            // it is.
            if (RunAct()) return true;
            // Otherwise every mouse and wheel event is used, so nothing behind the sheet reacts.
            // The wheel scrolls 20s per unit, clamped to the range.
            if (e.isMouse || e.type == EventType.ScrollWheel) {
                if (e.type == EventType.ScrollWheel) _scroll = Mathf.Clamp(_scroll + UIKit.WheelY(e) * 20f * s, 0f, maxScroll);
                if (e.type != EventType.Used) e.Use();
            }
            return true;
        }

        // Runs the one action a row asked for this frame; true when the sheet closed or changed over.
        private static bool RunAct() {
            // The action is taken and cleared first, so it runs only once even when a case returns
            // early.
            Act act = _act;
            _act = Act.None;
            // a sign-out in flight takes no account action
            if (_signingOut && (act == Act.SignIn || act == Act.SlotOffline || act == Act.SlotOnline
                                || act == Act.Sync || act == Act.SignOut || act == Act.Delete)) return false;
            switch (act) {
                case Act.SignIn:
                    // The account actions ask the guide to allow operator.account and do nothing
                    // when refused.
                    if (!Guide.Allows("operator.account")) return false;
                    Hide();
                    AuthSheet.Show(null);
                    return true;
                case Act.SlotOffline:
                case Act.SlotOnline:
                    // Switching the slot hides the sheet, tells the host, and reloads the Archive
                    // scene.
                    if (SetOnlineSlot == null || !Guide.Allows("operator.account")) return false;
                    Hide();
                    SetOnlineSlot(act == Act.SlotOnline);
                    SceneManager.LoadScene("Archive");
                    return true;
                case Act.Sync:
                    SyncNow?.Invoke();
                    // Sync and sign-out keep the sheet open but force the status text to refresh
                    // on the next Draw.
                    _linesAt = -1f;
                    return false;
                case Act.SignOut:
                    if (SignOut == null || !Guide.Allows("operator.account")) return false;
                    _signOutArmed = false;
                    SignOut();
                    _linesAt = -1f;
                    return false;
                case Act.Delete:
                    if (!Guide.Allows("operator.account")) return false;
                    // Opening the form clears any earlier word or message first.
                    CloseDelete();
                    _delOpen = true;
                    _signOutArmed = false;
                    return true;
                case Act.Privacy: {
                    if (OpenCodex == null || !Guide.Allows("sys.codex")) return false;
                    // Privacy, replay and the operator file copy their hook, hide the sheet, then
                    // call it; replay and the operator file are wrapped so a throw is logged.
                    Action<string> codex = OpenCodex;
                    Hide();
                    codex("privacy");
                    return true;
                }
                case Act.Replay: {
                    if (ReplayInduction == null) return false;
                    Action replay = ReplayInduction;
                    Hide();
                    try { replay(); }
                    catch (Exception x) { Debug.LogError("[SYS] THE INDUCTION's replay: " + x); }
                    return true;
                }
                case Act.Export:
                    Export?.Invoke();
                    return false;
                case Act.Import:
                    Import?.Invoke();
                    return false;
                case Act.OperatorFile: {
                    if (OpenOperatorFile == null) return false;
                    Action file = OpenOperatorFile;
                    Hide();
                    try { file(); }
                    catch (Exception x) { Debug.LogError("[SYS] THE OPERATOR FILE: " + x); }
                    return true;
                }
                case Act.Support:
                    // Opens the page through Links and leaves the sheet open.
                    Links.Open("https://donate.example/support", "the support page");
                    return false;
                default:
                    return false;
            }
        }

        // the listed text size closest to k
        private static float Nearest(float k) {
            // best starts at 1 and gap at 9, so an empty list gives 1. On equal distance the
            // earlier size is kept, because the test is strictly less.
            float best = 1f, gap = 9f;
            foreach (float size in UIKit.TextSizes) {
                if (Mathf.Abs(size - k) < gap) {
                    gap = Mathf.Abs(size - k);
                    best = size;
                }
            }
            return best;
        }

        // a hook's text; the fallback when it is missing or throws
        private static string Ask(Func<string> f, string fallback) {
            if (f == null) return fallback;
            // A null result becomes an empty string, while a missing or throwing hook gives the
            // fallback.
            try { return f() ?? ""; }
            catch { return fallback; }
        }

        /// <summary>
        /// The actions a row can request, with None meaning nothing was tapped. RunAct returns true
        /// for the ones that hide the sheet or open the delete form.
        /// </summary>
        private enum Act {
            None,
            SignIn,
            SlotOffline,
            SlotOnline,
            Sync,
            SignOut,
            Delete,
            Privacy,
            Replay,
            Export,
            Import,
            OperatorFile,
            Support
        }
    }
}
