/*
 * runs the vale's move to the new species behind a full-screen panel. Gate starts the run when the
 * store holds pending buddies. Upgrade hands Data.Succession.Run to a worker task, which reports
 * progress through volatile fields. Draw, called on each IMGUI event, reads those fields and turns
 * the finish into either Done, which opens the archive after 1.6 seconds, or Wait, which offers
 * RETRY and, when online, the offline archive. All state is static, so only one run exists at a
 * time; ValeInvite and ValePlace each hold one request that Take hands out once within 30 seconds.
 */
using System;
using System.Threading.Tasks;
using Buddies.Data;
using Buddies.Net;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards {

    // full-screen run that moves every buddy of a vale to the new species: a backup first, then
    // progress, and a waiting state with retry when the move could not finish online.
    public static class SuccessionScreen {

        /// <summary>
        /// None hides the screen and Running has a worker task. Done shows the verdict before the
        /// handover, and Wait keeps the retry screen up until RETRY or the offline button.
        /// </summary>
        enum State { None, Running, Done, Wait }
        static State _state;
        /// <summary>
        /// set once a run is offered. While it is set, an offline store is not offered again; only
        /// the offline button clears it.
        /// </summary>
        static bool _offered;
        static ArchiveStore _store;
        static string _backupDir;
        static Action _open;
        /// <summary>
        /// _done, _total, _line and _finished are written by the worker task and read by Draw on
        /// the main thread, hence volatile.
        /// </summary>
        static volatile int _done;
        static volatile int _total;
        static volatile string _line = "";
        static volatile bool _finished;
        /// <summary>
        /// the _done value _progress was last built for; -1 forces a rebuild on the next layout.
        /// </summary>
        static int _shownDone = -1;
        /// <summary>
        /// _rep and _error are set on the worker before _finished is raised, and Draw reads them
        /// only once it sees _finished.
        /// </summary>
        static Data.SuccessionReport _rep;
        static string _error;
        static string _waitWhy = "";
        /// <summary>
        /// the buddy count that Words and the progress total start from.
        /// </summary>
        static int _pending;
        static float _finishedAt;

        public const string PerfLabel = "archive/succession";

        static GUIStyle _title, _sub, _head, _body, _btn, _btnDim, _small, _smallW, _subW;
        static string _progress = "", _result = "";
        static string _banner = "";
        /// <summary>
        /// each wrapped slot keeps its text, width and height: _wSub for the subtitle, _wBan for
        /// the banner, _wRes for the result or wait line.
        /// </summary>
        static string _wSub;
        static string _wBan;
        static string _wRes;
        static float _wSubH;
        static float _wBanH;
        static float _wResH;
        /// <summary>
        /// headings sit at even indices and bodies at odd ones; Draw relies on this alternation for
        /// style and spacing.
        /// </summary>
        static string[] _paras = new string[0];
        static float _wSubW = -1f, _wBanW = -1f, _wResW = -1f;
        /// <summary>
        /// PlainLine's one-entry cache, compared by reference.
        /// </summary>
        static string _lineSrc = null, _linePlain = "";
        /// <summary>
        /// _styled is the Scale*TextScale the styles were built for; _laidW is the width _paraH was
        /// measured at, and -1 forces a new measurement.
        /// </summary>
        static float _styled = -1f, _laidW = -1f;
        static float[] _paraH = new float[0];
        static GUIStyle _headC;

        // what the move does to each buddy, shown while the move waits
        static void Words() {
            // one buddy reads "your buddy" and 3 read "each of your 3 buddies"; the first letter
            // is upper-cased to start the sentence.
            string list = _pending == 1 ? "your buddy" : "each of your " + _pending + " buddies";
            _paras = new[] {
                "WHAT CHANGES",
                char.ToUpperInvariant(list[0]) + list.Substring(1)
                    + " becomes one of the new species - the same name, the same look and the same age. It "
                    + "starts with a fresh mind, grows its own body, can pair up and raise young, and carries "
                    + "its scars.",
                "WHAT IS KEPT",
                "Its name, its bond with you, its vale, its looks, its records and decks. Its old life is "
                    + "saved on its card (the ECHO page) - nothing is deleted. A backup is saved on this "
                    + "phone first.",
                _store != null && _store.IsOnline ? "THE NEXUS" : "YOUR ONLINE ARCHIVE",
                _store != null && _store.IsOnline
                    ? "The Nexus moves each buddy first and this phone double-checks it. If the Nexus does not "
                        + "answer, the move waits - nothing is left half done."
                    : "It moves the same way the next time you open it."
            };
            // -1 makes Draw measure the new paragraphs before it uses _paraH.
            _laidW = -1f;   // the wrapped heights follow the words
        }

        public static bool Visible => _state != State.None;

        // returns true when the screen takes over.
        public static bool Gate(ArchiveStore store, string backupDir, Action open) {
            // only a species slot ever gets the screen.
            if (store == null || !store.SpeciesSlot) return false;
            bool log = false;   // the empty sweep on every open stays silent
            // a later Gate while waiting only re-points the store, backup folder and callback, so
            // RETRY and the handover use the newest ones.
            if (_state == State.Wait) {              // opened again while waiting: the retry
                _store = store;                      // screen stays in front
                _open = open;
                _backupDir = backupDir;
                return true;
            }
            if (_state == State.Running) return true; // still moving: don't open beside it
            // an offline store that was already offered this session opens straight away, even
            // with buddies pending.
            if (_offered && !store.IsOnline) return false;
            int pending = Data.Succession.Pending(store);
            // with nothing pending, the archive opens normally.
            if (pending <= 0) {
                if (log) UnityEngine.Debug.Log("[SUCCESSION] demo: nothing to upgrade on " + store.Slot);
                return false;
            }
            // every field of the previous run is reset first, so Draw can't read an old report,
            // error or progress.
            _store = store;
            _backupDir = backupDir;
            _open = open;
            _pending = pending;
            _offered = true;
            _finished = false;
            _done = 0;
            _total = pending;
            _rep = null;
            _error = null;
            _shownDone = -1;
            _waitWhy = "";
            Words();
            UnityEngine.Debug.Log("[SUCCESSION] runs at once on " + store.Slot + ": " + pending + " buddies"
                + " to found again as the new species (no LATER: the new species replaces the old)");
            Upgrade();
            return true;
        }

        // every buddy of the vale moves -- never asked, never skipped
        static void Upgrade() {
            // a second call during a run does nothing, so RETRY can't start two workers.
            if (_store == null || _state == State.Running) return;
            _state = State.Running;
            _finished = false;
            _done = 0;
            // at least 1, so the meter never divides by zero.
            _total = Math.Max(1, _pending);
            _line = "saving a backup first";
            _progress = "SAVING A BACKUP FIRST";
            _rep = null;
            _error = null;
            _shownDone = -1;
            var st = _store;
            var dir = _backupDir;
            UnityEngine.Debug.Log("[SUCCESSION] running on " + st.Slot);
            // the run happens off the main thread, and Draw only polls its fields. st and dir are
            // local copies, so a later Gate that changes _store or _backupDir doesn't change this
            // run.
            Task.Run(() => {
                try {
                    // the callback gives the done count, the total and a line for each step; the
                    // total is clamped to at least 1 here too.
                    _rep = Data.Succession.Run(st, dir, (d, t, l) => {
                        _total = Math.Max(1, t);
                        _line = l ?? "";
                        _done = d;
                    }, int.MaxValue);
                } catch (Exception ex) { _error = ex.GetType().Name + ": " + ex.Message; }
                _finished = true;
            });
        }

        /// <summary>
        /// Mk copies a base style with a font size from UIKit.Fs, with rich text off and clipping
        /// on.
        /// </summary>
        static void Styles() {
            GUIStyle Mk(GUIStyle b, float dp, Color c, FontStyle f, TextAnchor a, bool wrap)
                => new GUIStyle(b) { fontSize = UIKit.Fs(dp), fontStyle = f, alignment = a, wordWrap = wrap,
                    richText = false, clipping = TextClipping.Clip, normal = { textColor = c } };
            var P = ArchiveTheme.P;
            _title = Mk(UIKit.H1, 26f, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _sub = Mk(UIKit.Small, 12f, P.Teal, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _head = Mk(UIKit.H2, 13f, P.Gold, FontStyle.Bold, TextAnchor.MiddleLeft, false);
            _body = Mk(UIKit.Body, 13f, P.Ink, FontStyle.Normal, TextAnchor.UpperLeft, true);
            _small = Mk(UIKit.Small, 11.5f, P.Dim, FontStyle.Normal, TextAnchor.MiddleCenter, false);
            _smallW = Mk(UIKit.Small, 11.5f, P.Dim, FontStyle.Normal, TextAnchor.UpperCenter, true);
            _subW = Mk(UIKit.Small, 12f, P.Teal, FontStyle.Bold, TextAnchor.UpperCenter, true);
            // the wrapped-height caches are cleared because their heights were measured with the
            // old styles.
            _wRes = null; _wBan = null; _wSub = null;
            _btn = Mk(UIKit.H2, 15f, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _btnDim = Mk(UIKit.H2, 14f, P.Dim, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _styled = UIKit.Scale * UIKit.TextScale;
            _laidW = -1f;
        }

        public static void Draw() {
            if (_state == State.None) return;
            float s = UIKit.Scale;
            // styles are built on the first draw and rebuilt whenever Scale*TextScale moves by
            // more than 0.001.
            if (_title == null || Mathf.Abs(_styled - s * UIKit.TextScale) > 0.001f) Styles();
            var P = ArchiveTheme.P;
            // state changes only on Layout/Repaint; Done hands over to the archive after 1.6s
            var evt = Event.current;
            if (evt.type == EventType.Repaint || evt.type == EventType.Layout) {
                if (_state == State.Running) {
                    int d = _done;
                    // the progress string is rebuilt only when the count changes: 0 shows the
                    // backup step, and 3 of 7 shows "MOVING BUDDY 3 OF 7".
                    if (d != _shownDone) {
                        _shownDone = d;
                        _progress = d == 0 ? "SAVING A BACKUP FIRST" : "MOVING BUDDY " + d + " OF " + _total;
                    }
                    if (_finished) {
                        // online, anything left over waits for a retry instead of a verdict
                        int left0 = _store != null ? Data.Succession.Pending(_store) : 0;
                        // only an online store waits. Offline, an error or leftovers still end in
                        // Done, and the rest are left for the next open.
                        if (_store != null && _store.IsOnline && (_error != null
                            || (_rep != null && _rep.Waiting) || left0 > 0)) {
                            _state = State.Wait;
                            // the reason is picked in order: an error first, then an unanswered
                            // Nexus with the moved count, then the leftover count, so 2 left gives
                            // "2 BUDDIES COULD NOT MOVE YET".
                            _waitWhy = _error != null ? "THE MOVE STOPPED - TAP RETRY"
                                : _rep != null && _rep.Waiting ? "THE NEXUS DID NOT ANSWER - CHECK YOUR CONNECTION, THEN TAP RETRY"
                                    + (_rep.Upgraded > 0 ? " (" + _rep.Upgraded + " MOVED SO FAR)" : "")
                                : left0 + (left0 == 1 ? " BUDDY COULD" : " BUDDIES COULD")
                                    + " NOT MOVE YET - SEE THE ALERTS";
                            Words();      // the layout follows the words (paras + _laidW)
                            _wRes = null; // the wrap cache moves with the words too
                            UnityEngine.Debug.Log("[SUCCESSION] waiting: " + _waitWhy
                                + (_error != null ? " -- " + _error : "")
                                + (_rep != null && _rep.Waiting ? " -- " + _rep.WaitWhy : ""));
                        } else {
                            _state = State.Done;
                            _finishedAt = Time.realtimeSinceStartup;
                            int up = _rep != null ? _rep.Upgraded : 0;
                            // an error replaces the count; otherwise memorials and leftovers are
                            // appended, so 5 moved and 1 memorial reads "5 BUDDIES MOVED TO THE
                            // NEW SPECIES (1 KEPT AS MEMORIALS) - OPENING YOUR ARCHIVE".
                            _result = _error != null ? "SOMETHING WENT WRONG - THE REST MOVES THE NEXT TIME YOU OPEN THE GAME"
                                : up + (up == 1 ? " BUDDY MOVED" : " BUDDIES MOVED") + " TO THE NEW SPECIES"
                                    + (_rep != null && _rep.Memorials > 0 ? " (" + _rep.Memorials + " KEPT AS MEMORIALS)" : "")
                                    + (left0 > 0 ? " - " + left0 + " NOT MOVED YET (SEE THE ALERTS)" : "")
                                    + " - OPENING YOUR ARCHIVE";
                            UnityEngine.Debug.Log("[SUCCESSION] " + _result + (_error != null ? " -- " + _error : ""));
                        }
                    }
                } else if (_state == State.Done && Time.realtimeSinceStartup - _finishedAt > 1.6f
                    && evt.type == EventType.Repaint) {
                    // _open is read and _store cleared before the callback runs; the return skips
                    // drawing a screen that is already gone.
                    _state = State.None;
                    var open = _open;
                    _store = null;
                    if (open != null) open();
                    return;
                }
            }
            var safe = Screen.safeArea;
            // the window sits 22 scaled points inside the safe area; when OsChrome is live, Band
            // replaces both edges.
            float iTop = Screen.height - safe.yMax + 22f * s;
            float iBot = Screen.height - safe.y - 22f * s;
            if (OsChrome.Live) OsChrome.Band(out iTop, out iBot); // under any real OS bar
            // the panel is at most 520 scaled points wide and centered: at width 1080 and scale 1
            // the side margin is 280, and on narrow screens the margin is at least 16.
            float side = Mathf.Max(16f * s, (Screen.width - 520f * s) / 2f);
            // the height is at least 200 scaled points, even if the band between the edges is
            // shorter.
            var win = new Rect(side, iTop, Screen.width - side * 2f, Mathf.Max(200f * s, iBot - iTop));
            UIKit.DrawPanel(win, P.Surface, P.Border, 14f * s, 2.5f * s, 6f * s, 3f);
            float x = win.x + 18f * s;
            float w = win.width - 36f * s;
            float y = win.y + 16f * s;
            // _banner starts empty, so this block draws only once it holds text.
            if (_banner.Length > 0) {
                float hb = Wrapped(_smallW, _banner, w, ref _wBan, ref _wBanW, ref _wBanH, 18f * s);
                UIKit.Label(new Rect(x, y, w, hb), _banner, _smallW);
                y += hb + 2f * s;
            }
            UIKit.Label(new Rect(x, y, w, 34f * s), "THE SUCCESSION", _title);
            y += 36f * s;
            {
                float hs = Wrapped(_subW, "THE ARCHIVE IS MOVING TO THE NEW SPECIES",
                    w, ref _wSub, ref _wSubW, ref _wSubH, 18f * s);
                UIKit.Label(new Rect(x, y, w, hs), "THE ARCHIVE IS MOVING TO THE NEW SPECIES", _subW);
                y += hs + 10f * s;
            }
            if (_state == State.Wait) {
                // every wrapped height is cached per width, and the text stops above the wait line
                // and the buttons.
                if (Mathf.Abs(_laidW - w) > 0.5f) {
                    _paraH = new float[_paras.Length];
                    for (int i = 0; i < _paras.Length; i++)
                        _paraH[i] = i % 2 == 0 ? UIKit.LineH(_head) : UIKit.TextH(_body, _paras[i], w);
                    _laidW = w;
                }
                bool both = _store != null && _store.IsOnline;
                float hw = Wrapped(_smallW, _waitWhy, w, ref _wRes, ref _wResW, ref _wResH, 18f * s);
                // the space kept at the bottom is 54 per button (two when online), plus the wait
                // line and 24 more; online at scale 1 with an 18-high line, that is 150.
                float tz = 54f * s * (both ? 2 : 1) + hw + 24f * s;
                float gt = win.yMax - tz;
                // paragraphs stop once y passes that line, so on a short screen the last ones are
                // dropped rather than drawn under the buttons.
                for (int i = 0; i < _paras.Length && y < gt; i++) {
                    float ph = _paraH[i];
                    UIKit.Label(new Rect(x, y, w, ph), _paras[i], i % 2 == 0 ? _head : _body);
                    // 2 points go below a heading and 12 below a body.
                    y += ph + (i % 2 == 0 ? 2f * s : 12f * s);
                }
                float bot = win.yMax - 54f * s * (both ? 2 : 1) - 4f * s;
                float bw = w;
                float fh = 46f * s;
                UIKit.Label(new Rect(x, bot - hw - 6f * s, w, hw), _waitWhy, _smallW);
                var retry = new Rect(x, bot, bw, fh);
                UIKit.DrawPanel(retry, P.Blue, P.Teal, 10f * s, 2f * s, 4f * s, 3f);
                if (UIKit.Button(retry, "RETRY", _btn)) {
                    // every buddy that still can't move, counted again
                    _pending = Math.Max(1, Data.Succession.Pending(_store));
                    Upgrade();
                }
                Plain.Act(retry, 1f);
                if (both) {
                    var offl = new Rect(x, bot + fh + 8f * s, bw, fh);
                    UIKit.DrawPanel(offl, P.Deep, P.Border, 10f * s, 2f * s, 0f, 3f);
                    if (UIKit.Button(offl, "OPEN THE OFFLINE ARCHIVE", _btnDim)) {
                        UnityEngine.Debug.Log("[SUCCESSION] the online archive stays as it is this run --"
                            + " the offline archive is opened");
                        // the Nexus is switched off before _open runs, so the archive opens
                        // offline while the online move stays pending.
                        Nexus.UseOnline(false);
                        _state = State.None;
                        _store = null;
                        _offered = false;         // so the offline archive gets its own check
                        var open = _open;
                        if (open != null) open();
                    }
                }
            } else {
                // the count and the bar sit a touch above the window's middle
                float mid = win.y + win.height * 0.42f;
                // the verdict has to fit the card width
                UIKit.Fit(new Rect(x, mid, w, 26f * s), _state == State.Done ? "DONE" : _progress,
                    _head.alignment == TextAnchor.MiddleCenter ? _head : Centered(_head), 0.62f);
                Plain.Meter(new Rect(x, mid + 32f * s, w, 14f * s),
                    _state == State.Done ? 1f : Mathf.Clamp01((float)_done / (float)Math.Max(1, _total)),
                    _state == State.Done ? Plain.GOOD : Plain.INFO);
                // the worker's raw line goes through PlainLine, while the verdict is shown as it
                // is.
                string ln = _state == State.Done ? _result : PlainLine(_line);
                float h = Wrapped(_smallW, ln, w, ref _wRes, ref _wResW, ref _wResH, 18f * s);
                UIKit.Label(new Rect(x, mid + 54f * s, w, h), ln, _smallW);
            }
        }

        static string PlainLine(string src) {
            // the same reference means the same line, so the plain text is reused without parsing;
            // a new string with equal text is parsed again.
            if (ReferenceEquals(src, _lineSrc)) return _linePlain;
            _lineSrc = src;
            src = src ?? "";
            int cut = src.IndexOf(" - ", StringComparison.Ordinal); // progress lines are "name - word"
            // a line with no separator that starts with "backup" becomes the fixed backup text;
            // any other line is cut to 80 characters.
            if (cut < 0) {
                _linePlain = src.StartsWith("backup", StringComparison.Ordinal)
                    ? "backup saved - moving your buddies" : (src.Length > 80 ? src.Substring(0, 80) : src);
            } else {
                // n is the name and o the outcome after the separator; the name is cut to 24
                // characters.
                string n = src.Substring(0, cut), o = src.Substring(cut + 3);
                if (n.Length > 24) n = n.Substring(0, 24);
                // "Moss - memorial" gives "Moss is kept as a memorial", "Moss - already ..." gives
                // "Moss was already moved", an empty outcome gives "Moss is ready", and any other
                // outcome gives "Moss waits for later".
                if (o.Length == 0) _linePlain = n + " is ready";
                else if (o.IndexOf("memorial", StringComparison.Ordinal) >= 0)
                    _linePlain = n + " is kept as a memorial";
                else if (o.StartsWith("already", StringComparison.Ordinal)
                    || o.StartsWith("a species life", StringComparison.Ordinal))
                    _linePlain = n + " was already moved";
                else _linePlain = n + " waits for later";
            }
            return _linePlain;
        }

        // one cache per wrapped slot: the height is measured again only when the text or the
        // width changes.
        static float Wrapped(GUIStyle st, string text, float w, ref string kText, ref float kW,
            ref float kH, float min) {
            // a width change under 0.5 reuses the height; null text is measured as empty, and the
            // result is never below min.
            if (kText == null || !string.Equals(kText, text) || Mathf.Abs(kW - w) > 0.5f) {
                kText = text;
                kW = w;
                kH = Mathf.Max(min, UIKit.TextH(st, text ?? "", w));
            }
            return kH;
        }

        static GUIStyle Centered(GUIStyle b) {
            // one cached copy, rebuilt only when the base font size changes.
            if (_headC == null || _headC.fontSize != b.fontSize)
                _headC = new GUIStyle(b) { alignment = TextAnchor.MiddleCenter };
            return _headC;
        }
    }

    // a one-shot invite request for a species seed, valid for a short window.
    public static class ValeInvite {
        static string _pending;          // the species seed of that card
        static float _at;
        const float GoodFor = 30f;

        /// <summary>
        /// a new Ask replaces any request not yet taken and restarts the 30-second window.
        /// </summary>
        public static void Ask(string seed) { _pending = seed; _at = Time.realtimeSinceStartup; }

        /// <summary>
        /// the request is cleared even when it is too old, so a stale one is dropped rather than
        /// kept; one asked 31 seconds ago returns null.
        /// </summary>
        public static string Take() {    // once; fresh ones only
            string n = _pending;
            _pending = null;
            return (n != null && Time.realtimeSinceStartup - _at <= GoodFor) ? n : null;
        }

        /// <summary>
        /// true from Ask until Take, even after the 30 seconds have passed.
        /// </summary>
        public static bool Waiting => _pending != null;
    }

    // a one-shot request to place an item in the vale, with the same short window as the invite.
    public static class ValePlace {
        public const string Blueprint = "blueprint:";   // the item key prefix for a blueprint
        static string _pending;
        static float _at;
        const float GoodFor = 30f;

        /// <summary>
        /// a new Ask replaces any item not yet taken and restarts its window.
        /// </summary>
        public static void Ask(string item) { _pending = item; _at = Time.realtimeSinceStartup; }

        /// <summary>
        /// like ValeInvite.Take, it clears the request on every call and returns it only within 30
        /// seconds.
        /// </summary>
        public static string Take() {
            string n = _pending;
            _pending = null;
            return (n != null && Time.realtimeSinceStartup - _at <= GoodFor) ? n : null;
        }

        public static bool Waiting => _pending != null;
    }
}
