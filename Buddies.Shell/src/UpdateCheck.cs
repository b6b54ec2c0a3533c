/*
 * Checks a portal for a newer build of the app and shows the outcome as a key on the boot screen
 * plus a modal popup. Start launches an async Run that fetches the answer. Apply vets it (app id,
 * a version label newer than the compiled-in one, a download link pinned to two hosts, a 64-digit
 * hex sha256) before setting the phase to Newer, Same or NoAnswer. Draw and DrawModal run inside
 * the IMGUI loop and share static state with the check; every text or phase change must bump _gen
 * so PopupLayout rebuilds its cached words and sizes. An accepted update opens in the browser
 * through Links.Open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Buddies.Habitat;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Shell
{
    /// <summary>
    /// THE UPDATE BUTTON. The portal's answer is NEVER TRUSTED. It must carry
    /// a version newer than this app's compiled-in label, a download link whose
    /// host and scheme are pinned to the portal, and a well-formed sha256. A bad,
    /// stale or missing answer costs only a message and nothing changes. The
    /// download itself opens in the browser.
    /// </summary>
    public static partial class UpdateCheck
    {
        /// <summary>
        /// Fetched by PortalFetch.Ask in Run; the download link inside its answer is vetted
        /// separately by UrlOk.
        /// </summary>
        public const string Portal = "https://updates.example/latest.json";

        const string APP = "com.example.app";      //the portal's info.json id
        /// <summary>
        /// Compared for exact equality with the parsed host in UrlOk, so a link whose host is any
        /// other name is refused.
        /// </summary>
        const string HOST_A = "download.updates.example";
        const string HOST_B = "updates.example";
        const string BRIDGE = "com.example.app.update.UpdateBridge";

        /// <summary>
        /// Declared download size from the answer, clamped to zero when negative; zero means
        /// unknown, which blanks _sizeWords and changes ProgLine's wording.
        /// </summary>
        static long _bytes;
        /// <summary>
        /// Cleared by Apply whenever a different label is accepted, so a path kept for an earlier
        /// label does not carry over.
        /// </summary>
        static string _apkPath;
        static bool _cancel;                       //set by the CANCEL key
        /// <summary>
        /// While true, Words and the layout show the release-notes page instead of the phase's
        /// page; Start, Close and the Back key clear it.
        /// </summary>
        static bool _notesPage;

        //===== state (game thread) ==============================================
        public enum Phase { Idle, Checking, Newer, Same, NoAnswer,
                            Downloading, Verifying, Ready, Failed }
        /// <summary>
        /// Written only through Set, which also bumps _gen.
        /// </summary>
        public static Phase State { get; private set; } = Phase.Idle;
        /// <summary>
        /// Whether DrawModal paints the popup; kept apart from State, so closing the popup leaves a
        /// running phase alone.
        /// </summary>
        public static bool Open { get; private set; }

        static bool _untrusted;                    //the answer was refused as untrusted
        static float _prog;                        //0..1, read live by the popup
        static int _gen;                           //bumped on transitions (cache key)
        /// <summary>
        /// These change only after every check in Apply has passed, so a refused answer leaves the
        /// previously accepted label, link and hash intact.
        /// </summary>
        static string _label = "", _url = "", _sha = "";
        static string _sizeWords = "", _firstNote = "", _mine = "", _why = "";
        static string[] _notes = new string[0];
        static bool _canInstall = true;
        /// <summary>
        /// _progMb starts at -1 so the first ProgLine call builds the line even at zero megabytes.
        /// </summary>
        static int _progMb = -1; static string _progLine = "";

        /// <summary>
        /// Every phase change goes through here so the popup's cached layout, keyed on _gen, is
        /// rebuilt for the new phase.
        /// </summary>
        static void Set(Phase p) { State = p; _gen++; }

        //===== the key: an honest button that does what its name says ===============
        static float _styledFor = -1f; static int _styledVer = int.MinValue;
        /// <summary>
        /// Dark ink for the labels on go keys, which are painted in the bright act colour.
        /// </summary>
        static readonly Color GO_INK = new Color(0.035f, 0.075f, 0.14f);
        static bool _keyPress;                     //pressed and still inside
        static float _keyH, _keyW, _labW, _busyW;
        static Color _accent;
        /// <summary>
        /// Rounded width and scale product the key's sizes were measured for; -1 forces the next
        /// Layout to measure again.
        /// </summary>
        static int _lwi = -1; static float _lk = -1f;

        /// <summary>Start a check. A no-op while one is already running.</summary>
        static void Start()
        {
            // A second tap while a fetch or later stage is in flight does nothing.
            if (State == Phase.Checking || State == Phase.Downloading || State == Phase.Verifying)
                return;
            Haptics.Buzz(8); Snd.Play("click");
            // Clears what a previous run left, so the NoAnswer page reflects only this run.
            Open = false; _notesPage = false; _untrusted = false;
            Set(Phase.Checking);
            // Fire-and-forget: Run catches its exceptions itself, so none is left on the discarded
            // task.
            _ = Run();
        }

        static async System.Threading.Tasks.Task Run()
        {
            try
            {
                Debug.Log("[UPDATE] checking the portal");
                // NotTrusted stops below; any other kind that is not Ok reaches Apply with a null
                // body and its reason, which ends as a NoAnswer page.
                PortalFetch.Answer a = await PortalFetch.Ask(Portal);
                if (a.Kind == PortalFetch.Kind.NotTrusted)
                {
                    //loud: NOTHING below this line ran
                    Debug.LogWarning("[UPDATE] THE PORTAL'S ANSWER WAS NOT TRUSTED " +
                        "(NOTHING WAS DOWNLOADED): " + Ascii(a.Why, 80));
                    // Makes Words pick the NOT TRUSTED title and text for the NoAnswer page.
                    _untrusted = true;
                    Fail(); return;
                }
                Apply(a.Kind == PortalFetch.Kind.Ok ? a.Body : null, Ascii(a.Why, 80));
            }
            catch (Exception e)
            {   //only the type goes to the log (the exception's text can carry the URL)
                Debug.LogWarning("[UPDATE] the check failed: " + e.GetType().Name);
                Fail();
            }
        }

        static void Fail()
        {
            // NoAnswer covers both an unreachable portal and a refused answer; _untrusted tells
            // the two apart.
            Set(Phase.NoAnswer);
            Open = true; Haptics.Buzz(10); Snd.Play("error");
        }

        //the reason may carry portal text; it has been through Ascii already
        static void Bad(string reason)
        {
            Debug.LogWarning("[UPDATE] no usable answer: " + reason);
            Fail();
        }

        /// <summary>Judge the portal's JSON: the right app, a label newer than
        /// this app's, a link on the portal's own hosts and a well-formed sha256.</summary>
        static void Apply(string body, string why)
        {
            // Checks run in order and the first failure ends the judgement with a NoAnswer page. A
            // label that is not newer ends it as Same before the link and hash are looked at, so
            // an up-to-date answer needs no valid link.
            if (body == null) { Bad(why ?? "no answer"); return; }
            Reply r = null;
            try { r = JsonUtility.FromJson<Reply>(body); }
            catch (Exception) { r = null; }
            // JsonUtility leaves absent fields at their defaults, so a reply without app fails the
            // app check below and one without a label fails ParseLabel.
            if (r == null) { Bad("bad JSON"); return; }
            if (r.app != APP) { Bad("wrong app field"); return; }
            int major, minor, myMajor, myMinor;
            string label;
            if (!ParseLabel(r.label, out major, out minor, out label)) { Bad("bad label"); return; }
            string mine;
            // The compiled-in label parses to (50,12); the fallback applies only if it does not
            // parse.
            if (!ParseLabel("v50.12", out myMajor, out myMinor, out mine))   //this app's compiled-in label
            {
                myMajor = 50; myMinor = 0; mine = "v50";
            }
            // Example against (50,12): v50.13 and v51 are newer; v50, v50.12 and v49.99 are not. A
            // label with no minor part counts as minor 0.
            bool newer = major > myMajor || (major == myMajor && minor > myMinor);
            Debug.Log("[UPDATE] portal " + label + " (code " + r.versionCode.ToString() + "), this app "
                + mine + " -> " + (newer ? "NEWER" : "UP TO DATE"));
            _mine = mine;
            if (!newer) { Set(Phase.Same); Open = true; return; }
            if (!UrlOk(r.url)) { Bad("link is not on the portal"); return; }
            // Trimmed and lowercased first, so an uppercase or space-padded hash passes and is
            // stored in the lowercase form Sha256Hex produces.
            string sha = (r.sha256 ?? "").Trim().ToLowerInvariant();
            if (!ShaOk(sha)) { Bad("no sha256"); return; }
            if (label != _label) _apkPath = null;
            _label = label; _url = r.url; _sha = sha;
            _bytes = Math.Max(0L, r.size);
            // Decimal megabytes, rounded, with a floor of 1: 23,456,789 bytes gives "23 MB",
            // 400,000 bytes gives "1 MB", and an unknown size gives an empty string.
            _sizeWords = _bytes > 0 ? Math.Max(1L, (long)Math.Round(_bytes / 1e6)).ToString(CultureInfo.InvariantCulture) + " MB" : "";
            _notes = CleanNotes(r.notes);
            // The popup's lead line is the first kept note cut to 140 characters; the full list
            // sits on the notes page.
            _firstNote = _notes.Length > 0 ? Short(_notes[0], 140) : "";
            Set(Phase.Newer);
            Open = true; Haptics.Buzz(12); Snd.Play("confirm");
        }

        /// <summary>SEPARATE from Links.HostOk on purpose: every other link in
        /// the game is portal-edited CONTENT, and this one is pinned to the
        /// portal's own hosts.</summary>
        static bool UrlOk(string u)
        {
            // Three layers: a prefix match on the two allowed https origins, a character scan,
            // then a parse whose scheme, user info and host are checked again.
            if (string.IsNullOrEmpty(u) || u.Length > 300) return false;
            if (!u.StartsWith("https://download.updates.example/", StringComparison.Ordinal)
                && !u.StartsWith("https://updates.example/", StringComparison.Ordinal)) return false;
            //no userinfo, no exotic characters
            for (int i = 0; i < u.Length; i++)
            {
                char c = u[i];
                // Accepts only printable ASCII from '!' to '~', minus backslash, double quote,
                // angle brackets and '@'; spaces and control characters fail because they are at
                // or below ' '.
                if (c <= ' ' || c > '~' || c == '\\' || c == '"' || c == '<' || c == '>' || c == '@')
                    return false;
            }
            Uri uri;
            // The parsed host must equal one of the pinned hosts exactly, so a string that passed
            // the prefix test but parses to another host, or carries user info, is still refused.
            return Uri.TryCreate(u, UriKind.Absolute, out uri) && uri.Scheme == "https"
                && string.IsNullOrEmpty(uri.UserInfo)
                && (uri.Host == HOST_A || uri.Host == HOST_B);
        }

        static bool ShaOk(string h)
        {
            // Exactly 64 lowercase hex digits, the length of a SHA-256 digest written as hex.
            if (h == null || h.Length != 64) return false;
            for (int i = 0; i < h.Length; i++)
            {
                char c = h[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        static string[] CleanNotes(string[] notes)
        {
            if (notes == null) return new string[0];
            List<string> keep = new List<string>();
            // At most 12 notes are kept, each passed through Ascii with a 400-character cap; notes
            // that come out empty are dropped and do not count toward the 12.
            for (int i = 0; i < notes.Length && keep.Count < 12; i++)
            {
                string n = Ascii(notes[i], 400);
                if (n.Length > 0) keep.Add(n);
            }
            return keep.ToArray();
        }

        /// <summary>Cuts a text to at most max characters, at a word break
        /// where one is near, and ends it with "...".</summary>
        static string Short(string t, int max)
        {
            // Example with max 140 and a 200-character text: the last space at or before index 136
            // is the cut if it lies past 70, otherwise the cut falls at 136; trailing spaces and
            // punctuation are trimmed before "..." is added, so the result has at most 139
            // characters.
            if (t.Length <= max) return t;
            int cut = t.LastIndexOf(' ', max - 4);
            return t.Substring(0, cut > max / 2 ? cut : max - 4).TrimEnd(' ', '.', ',', ';', '-') + "...";
        }

        /// <summary>Portal text made safe to show: typographic dashes and quotes
        /// become plain ones, tags and controls become spaces, everything past
        /// '~' is dropped and runs of spaces collapse.</summary>
        static string Ascii(string s, int max)
        {
            // Example: “Hi”, two spaces, an em dash, a space and <b> come out as "Hi" - b: the
            // curly quotes straighten, the double space collapses, the dash becomes '-', both
            // brackets turn into spaces that merge, and TrimEnd drops the last one.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(Math.Min(s.Length, max));
            bool space = true;   //skips leading and repeated spaces
            // max caps the output, not the input read; the loop stops once the builder holds max
            // characters.
            for (int i = 0; i < s.Length && sb.Length < max; i++)
            {
                char c = s[i];
                if (c == '\u2014' || c == '\u2013' || c == '\u00B7' || c == '\u2022') c = '-';
                else if (c == '\u2018' || c == '\u2019') c = '\'';
                else if (c == '\u201C' || c == '\u201D') c = '"';
                if (c == '<' || c == '>') c = ' ';
                // Runs after the bracket swap, so tags, tabs and newlines all end up as the same
                // collapsible space.
                if (c <= ' ') c = ' ';
                // Any other character past '~' is dropped outright rather than replaced.
                if (c > '~') continue;
                if (c == ' ')
                {
                    if (space) continue;
                    space = true;
                }
                else space = false;
                sb.Append(c);
            }
            // Only a trailing space can remain, since leading ones are skipped while space starts
            // true.
            return sb.ToString().TrimEnd();
        }

        //===== painting =============================================================
        const string KEY = "CHECK FOR UPDATES";
        const string KEY_BUSY = "CHECKING...";

        enum Act { None, Update, Notes, Close, Retry, Cancel, Install, Back }
        /// <summary>
        /// Go marks the primary key, painted in the act colour and given the taller _goH height.
        /// </summary>
        struct Btn { public string Word; public Act Act; public bool Go; }
        static string _title = "", _sub = "", _lead = "", _body = "";
        /// <summary>
        /// _nb says how many of _b0, _b1 and _b2 are live; entries past it are not read by Keys or
        /// PopupLayout.
        /// </summary>
        static Btn _b0, _b1, _b2; static int _nb;

        /// <summary>
        /// Screen size, _gen and scale the popup was last laid out for; -1 forces a relayout.
        /// </summary>
        static int _pwi = -1, _phi = -1, _pgen = -1;
        static float _pk = -1f, _pw, _ph, _pad, _gap, _titleH, _subH, _leadH, _bodyH, _barH, _goH, _btnH;
        static float[] _noteH = new float[0];
        static float _listH, _listMax, _scroll, _dragY;
        static bool _drag;
        /// <summary>
        /// Id of the popup key being held, 0 to 2, or -1; shared by all keys, so only one can be
        /// held at a time.
        /// </summary>
        static int _press = -1;
        static readonly Fling _fling = new Fling();

        static void Layout(float w)
        {
            Styles();
            float k = UIKit.Scale * UIKit.TextScale;
            int wi = Mathf.RoundToInt(w);
            // Measures only when the rounded width or the text scale changes; Styles resets _lwi
            // when it rebuilds, which forces a measure with the new styles.
            if (_lwi == wi && Mathf.Abs(_lk - k) < 0.001f) return;
            _lwi = wi; _lk = k;
            float s = UIKit.Scale;
            // At least 34 scaled units, or the label's line height plus 14 when the font runs
            // taller.
            _keyH = Mathf.Max(34f * s, UIKit.LineH(_key) + 14f * s);
            _labW = UIKit.Width(KEY, _key);
            _busyW = UIKit.Width(KEY_BUSY, _keyDim);
            _keyW = _labW + 14f * s + 6f * s + 28f * s;   //label, icon, gap and margins
        }

        /// <summary>The key's height in a column this wide.</summary>
        public static float Height(float w)
        {
            Layout(w);
            return _keyH;
        }

        /// <summary>Drawn inside the boot screen's safe column, like everything
        /// else on it; the key's rect goes through the UI layout's placement.</summary>
        public static void Draw(Rect r)
        {
            Layout(r.width);
            Palette p = ArchiveTheme.P;
            float s = UIKit.Scale;
            Event e = Event.current;
            // Only Checking counts as busy: the key then reads CHECKING... and ignores presses; in
            // Downloading, Verifying and Ready it stays live and reopens the popup.
            bool busy = State == Phase.Checking;

            // At least 60% of the column or the key's natural width, whichever is larger, capped
            // at the column: a 500-wide column with a 200-wide key gives 300.
            float w = Mathf.Min(r.width, Mathf.Max(_keyW, r.width * 0.6f));
            Rect keyR = UiLayout.Place(UiSchema.BootUpdate,
                new Rect(r.center.x - w / 2f, r.y, w, _keyH), UiAnchor.Center);
            //layout events must see the SAME rect the clicks/paints use
            if (!busy)
            {
                // A press counts only if it starts on the key, and a release anywhere clears it;
                // rawType sees the release even when another control has used the event.
                if (e.type == EventType.MouseDown && keyR.Contains(e.mousePosition)) _keyPress = true;
                else if (e.rawType == EventType.MouseUp) _keyPress = false;
            }

            if (e.type == EventType.Repaint)
            {
                // Drawn pressed only while the pointer is still over the key.
                bool down = _keyPress && !busy && keyR.Contains(e.mousePosition);
                UIKit.DrawPanel(keyR,
                    down ? Color.Lerp(p.Surface, p.Blue, 0.35f) : Color.Lerp(p.Surface, p.Deep, 0.25f),
                    busy ? p.Line : p.Border, UiSchema.BootUpdate, 10f, 1.5f, 0f, 2f);
                float iconSize = 14f * s, gap = 6f * s;
                float avail = keyR.width - iconSize - gap - 16f * s;
                string word = busy ? KEY_BUSY : KEY;
                GUIStyle keyStyle = busy ? _keyDim : _key;
                //the label's own width is a maximum beside a fixed leading icon
                float availW = Mathf.Min(busy ? _busyW : _labW, avail);
                // Centres the icon, gap and label as one group inside the key.
                float x0 = keyR.center.x - (availW + iconSize + gap) / 2f;
                //the arrow icon, dimmed while the check runs
                UIKit.DrawPix(new Rect(x0, keyR.center.y - iconSize / 2f, iconSize, iconSize),
                    "rotate", busy ? new Color(p.Teal.r, p.Teal.g, p.Teal.b, 0.5f) : p.Teal, 1f);
                UIKit.Fit(new Rect(x0 + iconSize + gap, keyR.y, availW, keyR.height), word, keyStyle, 0.62f);
            }
            // The click goes through UIKit.Button over the same rect the paint used, and is
            // skipped while busy.
            if (!busy && UIKit.Button(keyR, "", GUIStyle.none))
            {
                if (State == Phase.Downloading || State == Phase.Verifying || State == Phase.Ready)
                {   //already running or already fetched: these reopen the popup
                    Open = true; _gen++; Snd.Play("click"); return;
                }
                Start();
            }
        }

        /// <summary>
        /// Sets the popup's texts, accent and keys for the current page. Only PopupLayout calls it,
        /// and only on a relayout, so any change that should alter these words must also bump _gen.
        /// </summary>
        static void Words()
        {
            Btn B(string w, Act a, bool go) { return new Btn { Word = w, Act = a, Go = go }; }
            _sub = ""; _lead = ""; _body = ""; _nb = 0;
            // The notes page takes precedence over every phase and offers only BACK.
            if (_notesPage)
            {
                _title = "WHAT'S NEW IN " + _label; _accent = Plain.ACT;
                _b0 = B("BACK", Act.Back, false); _nb = 1; return;
            }
            switch (State)
            {
                case Phase.Same:
                    _title = "YOU HAVE THE NEWEST"; _accent = Plain.GOOD;
                    _body = "This uplink is " + _mine + " - there is nothing new to fetch.";
                    _b0 = B("OK", Act.Close, true); _nb = 1; break;

                case Phase.NoAnswer:
                    _title = _untrusted ? "NOT TRUSTED" : "NO CONNECTION";
                    _accent = Plain.BAD;
                    _body = _untrusted
                        ? "The portal's answer did not carry the archive's seal, so nothing was downloaded. Try again later."
                        : "The archive could not be reached. Check your internet and try again.";
                    _b0 = B("TRY AGAIN", Act.Retry, true);
                    _b1 = B("BACK", Act.Close, false); _nb = 2; break;

                case Phase.Newer:
                    _title = "NEW UPDATE " + _label; _accent = Plain.ACT;
                    _sub = _sizeWords; _lead = _firstNote;
                    _body = "Download and install it now. The uplink restarts and your buddies stay safe.";
                    _b0 = B("UPDATE", Act.Update, true);
                    // With notes there are three keys: UPDATE spans the card and WHAT'S NEW and
                    // NOT YET share the row below; without notes NOT YET spans alone.
                    if (_notes.Length > 0) { _b1 = B("WHAT'S NEW", Act.Notes, false); _b2 = B("NOT YET", Act.Close, false); _nb = 3; }
                    else { _b1 = B("NOT YET", Act.Close, false); _nb = 2; }
                    break;

                case Phase.Downloading:
                    _title = "DOWNLOADING " + _label; _accent = Plain.GOOD;
                    _body = "Keep the uplink open - this takes a minute or two.";
                    _b0 = B("CANCEL", Act.Cancel, false); _nb = 1; break;

                // Verifying sets no keys, so _nb stays 0 and the popup shows no key row.
                case Phase.Verifying:
                    _title = "CHECKING THE FILE..."; _accent = Plain.GOOD;
                    _body = "Making sure every piece arrived safely.";
                    break;

                case Phase.Ready:
                    _title = "READY TO INSTALL " + _label; _accent = Plain.GOOD;
                    _lead = _canInstall ? "" : "First, Android asks you to allow A.R.C.H.I.V.E to install updates - turn it on, then come back.";
                    _body = "When Android asks, tap INSTALL, then OPEN to restart the uplink. Your buddies stay safe.";
                    _b0 = B("INSTALL", Act.Install, true);
                    _b1 = B("NOT YET", Act.Close, false); _nb = 2; break;

                case Phase.Failed:
                    _title = "THE UPDATE STOPPED"; _accent = Plain.BAD; _body = _why;
                    // TRY AGAIN here is Act.Update, which goes to BeginUpdate and the download
                    // link again rather than to a new portal check.
                    _b0 = B("TRY AGAIN", Act.Update, true); _b1 = B("BACK", Act.Close, false); _nb = 2; break;

                // Idle and Checking have no page text.
                default: _title = ""; _accent = Plain.ACT; break;
            }
        }

        static void PopupLayout()
        {
            Styles();
            float k = UIKit.Scale * UIKit.TextScale;
            float s = UIKit.Scale;
            //cached: a new screen size, scale or phase must relayout
            if (_pwi == Screen.width && _phi == Screen.height && _pgen == _gen && Mathf.Abs(_pk - k) < 0.001f) return;
            _pwi = Screen.width; _phi = Screen.height; _pgen = _gen; _pk = k;
            Words();
            _titleInk.normal.textColor = _accent;

            Rect safe = Screen.safeArea;
            // Card width: the safe area less 16 units a side, capped at 380 scaled units.
            _pw = Mathf.Min(safe.width - 32f * s, 380f * s);
            _pad = 16f * s; _gap = 10f * s;
            float inner = _pw - 2f * _pad;
            _titleH = UIKit.TextH(_titleInk, _title, inner);
            _subH = _sub.Length > 0 ? UIKit.LineH(_subSt) : 0f;
            _leadH = _lead.Length > 0 ? UIKit.TextH(_goodSt, _lead, inner) : 0f;
            _bodyH = _body.Length > 0 ? UIKit.TextH(_bodySt, _body, inner) : 0f;
            _barH = (State == Phase.Downloading && !_notesPage) ? (14f * s + 6f * s + UIKit.LineH(_subSt)) : 0f;
            _goH = Mathf.Max(46f * s, UIKit.LineH(_goSt) + 20f * s);
            _btnH = Mathf.Max(40f * s, UIKit.LineH(_btnSt) + 16f * s);
            // Height of the key rows: the first key, plus one plain row when there are two or
            // three keys, since the third shares the second's row.
            float keysH = _nb == 0 ? 0f : (_b0.Go ? _goH : _btnH) + (_nb > 1 ? _gap + _btnH : 0f);

            //the notes page scrolls INSIDE the card: the way "WHAT'S NEW" grows,
            //the card WOULD run off the bottom
            float room = safe.height - 48f * s;
            if (_notesPage)
            {
                // Reallocated only when the note count changes and refilled on every relayout, so
                // NotesList finds one height per note.
                if (_noteH.Length != _notes.Length) _noteH = new float[_notes.Length];
                float content = 0f;
                for (int i = 0; i < _notes.Length; i++)
                {
                    _noteH[i] = UIKit.TextH(_noteSt, _notes[i], inner - 18f * s);
                    content += _noteH[i] + (i > 0 ? 10f * s : 0f);
                }
                float fixedH = _pad + _titleH + _gap + _gap + keysH + _pad;
                // Example at scale 1 on an 800-high safe area: room is 752; with fixedH 200 and
                // 900 units of notes the list gets 552, leaving 348 to scroll. The list is not
                // squeezed below 80 units unless the notes themselves are shorter.
                _listH = Mathf.Min(content, Mathf.Max(80f * s, room - fixedH));
                _listMax = Mathf.Max(0f, content - _listH);
                // Re-clamped because a relayout can shrink _listMax below the current scroll
                // offset.
                _scroll = Mathf.Clamp(_scroll, 0f, _listMax);
                _ph = fixedH + _listH;
                return;
            }

            float h = _pad + _titleH;
            if (_subH > 0f) h += 4f * s + _subH;
            if (_barH > 0f) h += _gap + _barH;
            if (_leadH > 0f) h += _gap + _leadH;
            if (_bodyH > 0f) h += _gap + _bodyH;
            if (keysH > 0f) h += _gap + 6f * s + keysH;
            // The main page's height is capped at the room; unlike the notes page it has no
            // scrolling.
            _ph = Mathf.Min(h + _pad, room);
        }

        /// <summary>The popup, centred over a dimmed page; nothing while it is
        /// closed.</summary>
        public static void DrawModal()
        {
            if (!Open) return;
            PopupLayout();
            Palette p = ArchiveTheme.P;
            float s = UIKit.Scale;
            Event e = Event.current;

            Rect safe = Screen.safeArea;
            // Screen.safeArea is measured from the bottom while GUI coordinates run from the top,
            // so the safe area's top in GUI space is Screen.height minus yMax; adding half its
            // height gives its centre.
            float centerY = Screen.height - safe.yMax + safe.height / 2f;
            Rect card = UiLayout.Place(UiSchema.BootUpdateBox,
                new Rect(Screen.width / 2f - _pw / 2f, centerY - _ph / 2f, _pw, _ph),
                UiAnchor.Center);

            if (e.type == EventType.Repaint)
            {
                Color sv = GUI.color;
                GUI.color = new Color(0.01f, 0.02f, 0.05f, 0.72f);   //dim the page behind the card
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = sv;
                UIKit.DrawPanel(card, Color.Lerp(p.Surface, p.Deep, 0.45f), _accent, UiSchema.BootUpdateBox, 14f, 2.5f, 8f, 3f);
            }

            float x = card.x + _pad, w = card.width - 2f * _pad;
            float y = card.y + _pad;
            UIKit.Label(new Rect(x, y, w, _titleH), _title, _titleInk);
            y += _titleH;

            // The notes page draws only the title, list and keys, in the same order PopupLayout
            // summed them.
            if (_notesPage)
            {
                y += _gap;
                NotesList(new Rect(x, y, w, _listH), e, s);
                y += _listH + _gap;
                Keys(x, y, w, e, s);
                return;
            }

            if (_subH > 0f)
            {
                y += 4f * s;
                UIKit.Label(new Rect(x, y, w, _subH), _sub, _subSt);
                y += _subH;
            }
            if (_barH > 0f)
            {
                y += _gap;
                if (e.type == EventType.Repaint)
                {
                    Rect b = new Rect(x, y, w, 14f * s);
                    UIKit.DrawPanel(b, Color.Lerp(p.Deep, Color.black, 0.3f), p.Border, 7f, 1.5f, 0f, 0f);
                    // Below half a percent the fill is skipped; above it, the fill is at least 10
                    // units wide so an early start still shows.
                    if (_prog > 0.005f)
                    {
                        UIKit.DrawPanel(new Rect(b.x + 2f * s, b.y + 2f * s,
                            Mathf.Max(10f * s, (b.width - 4f * s) * _prog),
                            b.height - 4f * s), Plain.GOOD, Color.Lerp(Plain.GOOD, Color.white, 0.4f), 5f, 1f, 4f, 0f);
                    }
                }
                // _prog and _progLine are read live on each draw rather than cached by
                // PopupLayout, so progress updates without a relayout.
                UIKit.Label(new Rect(x, y + 20f * s, w, UIKit.LineH(_subSt)), _progLine, _subSt);
                y += _barH;
            }
            if (_leadH > 0f) { y += _gap; UIKit.Label(new Rect(x, y, w, _leadH), _lead, _goodSt); y += _leadH; }
            if (_bodyH > 0f) { y += _gap; UIKit.Label(new Rect(x, y, w, _bodyH), _body, _bodySt); y += _bodyH; }
            // Keys sit 6 units lower than the other gaps, matching the extra 6 PopupLayout added.
            if (_nb > 0) Keys(x, y + _gap + 6f * s, w, e, s);
        }

        /// <summary>The popup's key row: the first key spans the card, below it
        /// a lone second key spans too, or two keys share the row.</summary>
        static void Keys(float x, float y, float w, Event e, float s)
        {
            // Each branch returns right after acting, because Do can change the phase and the key
            // set during this event; the rest of the old set is then not processed.
            float h = _b0.Go ? _goH : _btnH;
            if (Key(new Rect(x, y, w, h), _b0, 0, e, s)) { Do(_b0.Act); return; }
            if (_nb < 2) return;
            y += h + _gap;
            if (_nb == 2)
            {   //a lone second key spans the row
                if (Key(new Rect(x, y, w, _btnH), _b1, 1, e, s)) Do(_b1.Act);
                return;
            }
            // Two keys of equal width split the row around one gap.
            float half = (w - _gap) / 2f;
            if (Key(new Rect(x, y, half, _btnH), _b1, 1, e, s)) { Do(_b1.Act); return; }
            if (Key(new Rect(x + half + _gap, y, half, _btnH), _b2, 2, e, s)) Do(_b2.Act);
        }

        /// <summary>One custom-painted key; true on the click's release inside it.</summary>
        static bool Key(Rect r, Btn b, int id, Event e, float s)
        {
            Palette p = ArchiveTheme.P;
            // A press is claimed by id on MouseDown inside; releasing outside drops it, and a
            // click fires only on a release inside while this id is held.
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition)) _press = id;
            else if (e.rawType == EventType.MouseUp && _press == id && !r.Contains(e.mousePosition)) _press = -1;
            if (e.type == EventType.Repaint)
            {
                bool down = _press == id && r.Contains(e.mousePosition);
                if (b.Go)
                {
                    Color a = Plain.ACT;   //the plain palette's act blue, never the host hue
                    UIKit.DrawPanel(r, down ? new Color(a.r * 0.8f, a.g * 0.75f, a.b * 0.6f) : a,
                        Color.Lerp(a, Color.white, 0.35f), 12f, 2f, 6f, 3f);
                    UIKit.Fit(new Rect(r.x + 10f * s, r.y, r.width - 20f * s, r.height), b.Word, _goSt, 0.62f);
                    Plain.Act(r, 0.9f);
                }
                else
                {
                    UIKit.DrawPanel(r, down ? Color.Lerp(p.Surface, p.Blue, 0.35f) : Color.Lerp(p.Surface, p.Deep, 0.2f), p.Border, 10f, 1.5f, 0f, 2f);
                    UIKit.Fit(new Rect(r.x + 8f * s, r.y, r.width - 16f * s, r.height), b.Word, _btnSt, 0.62f);
                }
            }
            // e.Use() consumes the release so no other control reacts to it in the same event.
            if (e.type == EventType.MouseUp && _press == id && r.Contains(e.mousePosition))
            { _press = -1; e.Use(); return true; }
            return false;
        }

        static void Do(Act a)
        {
            Haptics.Buzz(8); Snd.Play("click");
            switch (a)
            {
                case Act.Close: Debug.Log("[UPDATE] popup closed"); Close(); break;
                case Act.Retry: Start(); break;
                // Notes and Back bump _gen so the popup relays out on its next draw; Notes also
                // starts the list at the top and stops any fling.
                case Act.Notes: _notesPage = true; _scroll = 0f; _fling.Stop(); _gen++; break;
                case Act.Back: _notesPage = false; _gen++; break;
                case Act.Update: Debug.Log("[UPDATE] UPDATE tapped"); BeginUpdate(); break;
                case Act.Cancel: _cancel = true; break;
                case Act.Install: BeginUpdate(); break;
            }
        }

        /// <summary>The release notes, dragged and flung inside the card, with a
        /// thumb beside them when they run longer than the room.</summary>
        static void NotesList(Rect lr, Event e, float s)
        {
            // Drag input is handled only when the notes overflow; a short list neither scrolls nor
            // takes the events.
            if (_listMax > 0f)
            {
                if (e.type == EventType.MouseDown && lr.Contains(e.mousePosition))
                {
                    _drag = true; _dragY = e.mousePosition.y; _fling.Down(); e.Use();
                }
                else if (e.type == EventType.MouseDrag && _drag)
                {
                    // Dragging up gives a positive dy and scrolls the list down, clamped to
                    // 0.._listMax; the distance moved feeds the fling for momentum after release.
                    float dy = _dragY - e.mousePosition.y;
                    _dragY = e.mousePosition.y;
                    float was = _scroll;
                    _scroll = Mathf.Clamp(_scroll + dy, 0f, _listMax);
                    _fling.Moved(_scroll - was, _scroll);
                    e.Use();
                }
                else if (e.rawType == EventType.MouseUp) _drag = false;
                // The fling's Tick receives the offset, its limit and whether a drag is on, and
                // its result becomes the new scroll on every event.
                _scroll = _fling.Tick(_scroll, _listMax, _drag);
            }
            if (e.type != EventType.Repaint) return;

            Palette p = ArchiveTheme.P;
            GUI.BeginClip(lr);
            // Inside the clip, coordinates start at the list's top-left, so notes are laid from
            // -_scroll; notes wholly above or below the visible part are skipped.
            float y = -_scroll, w = lr.width;
            for (int i = 0; i < _notes.Length; i++)
            {
                float h = _noteH[i];
                if (y + h >= 0f && y <= lr.height)
                {
                    Color sv = GUI.color;
                    GUI.color = p.Teal;
                    GUI.DrawTexture(new Rect(2f * s, y + 6f * s, 7f * s, 7f * s), Texture2D.whiteTexture);
                    GUI.color = sv;
                    UIKit.Label(new Rect(18f * s, y, w - 18f * s, h), _notes[i], _noteSt);
                }
                y += h + 10f * s;
            }
            GUI.EndClip();

            if (_listMax > 0f)
            {
                // Thumb length is the visible share of the content: with a 552-unit list and 348
                // to scroll it is 552*552/900, about 339, and never under 24 units; its offset
                // follows _scroll / _listMax.
                float thumbH = Mathf.Max(24f * s, lr.height * lr.height / (lr.height + _listMax));
                float thumbY = lr.y + (lr.height - thumbH) * (_scroll / _listMax);
                Color sv = GUI.color;
                GUI.color = new Color(p.Teal.r, p.Teal.g, p.Teal.b, 0.45f);
                GUI.DrawTexture(new Rect(lr.xMax + 6f * s, thumbY, 3f * s, thumbH), Texture2D.whiteTexture);
                GUI.color = sv;
            }
        }

        /// <summary>The UPDATE key: opens the checked download link in the
        /// browser and closes the popup.</summary>
        static void BeginUpdate()
        {
            Debug.Log("[UPDATE] UPDATE tapped (not a phone: the browser)");
            // _url is assigned only after every check in Apply passed, so this is a link UrlOk
            // accepted, or the initial empty string.
            Links.Open(_url, "the update download");
            Close();   //the boot screen returns once the player comes back
        }

        /// <summary>
        /// why is the player-facing text shown as the Failed page's body; log goes only to the
        /// warning log.
        /// </summary>
        static void Stop(string why, string log)
        {
            Debug.LogWarning("[UPDATE] stopped: " + log);
            _why = why;
            Set(Phase.Failed);
            Open = true; Haptics.Buzz(10); Snd.Play("error");
        }

        public static void ClearLeftovers()
        {
            // The home vale's downloads (UpdateCheck.Home) are spent once the app has restarted.
            try
            {
                // Deletes the folder and everything in it; a missing folder is skipped, and any
                // failure only logs the exception's type.
                string dir = Path.Combine(Application.persistentDataPath, DownloadDir);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception e) { Debug.LogWarning("[UPDATE] leftovers: " + e.GetType().Name); }
        }

        static string Sha256Hex(string path)
        {
            // Hashes the file as a stream and writes 64 lowercase hex digits, the same form Apply
            // stores in _sha, so the two compare with plain string equality.
            using (SHA256 sha = SHA256.Create())
            using (FileStream s = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(s);
                StringBuilder sb = new StringBuilder(64);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        //===== the installer's inputs ===============================================
        //the DOWNLOAD line, rebuilt only on a new megabyte
        static void ProgLine(long got)
        {
            // Decimal megabytes, as in _sizeWords. Example: 12,500,000 bytes with _prog at 0.53
            // gives "53%   12 of 23 MB"; the percent refreshes only when the megabyte count
            // changes.
            int mb = (int)(got / 1000000L);
            if (mb == _progMb) return;
            _progMb = mb;
            _progLine = Mathf.RoundToInt(_prog * 100f).ToString(CultureInfo.InvariantCulture) + "%   "
                + mb.ToString(CultureInfo.InvariantCulture) + (_bytes > 0 ? " of " + _sizeWords : " MB");
        }

        /// <summary>Leave the popup without touching the phase: a running check
        /// keeps going, and the boot screen's key can reopen the popup.</summary>
        static void Close() { Open = false; _notesPage = false; _press = -1; _gen++; }

        /// <summary>"v0.3.5" -> (0,3) for ANY rung label, with the normalised
        /// label back. A rogue portal can put ANYTHING here; pure, so the host
        /// build proves the exact shapes the UI accepts.</summary>
        public static bool ParseLabel(string s, out int major, out int minor, out string norm)
        {
            // Accepted shape: an optional v or V, one to four digits, then optionally a dot and
            // one to four digits; anything after a second dot is not examined. "v0.3.5" gives
            // (0,3) and "v0.3", "v7" gives (7,0) and "v7"; "7a", "v.3" and "v12345" fail. The
            // four-digit cap keeps int.Parse in range.
            major = 0; minor = 0; norm = "";
            if (string.IsNullOrEmpty(s) || s.Length > 16) return false;
            int i = 0;
            if (s[0] == 'v' || s[0] == 'V') i = 1;
            int start = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            if (i == start || i - start > 4) return false;
            major = int.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
            bool has = false;
            if (i < s.Length && s[i] == '.')
            {
                i++;
                int s2 = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == s2 || i - s2 > 4) return false;
                minor = int.Parse(s.Substring(s2, i - s2), CultureInfo.InvariantCulture);
                has = true;
                if (i < s.Length && s[i] != '.') return false;
            }
            else if (i < s.Length) return false;
            // Leading zeros drop out and the v is lowercased: "V05.010" becomes "v5.10".
            norm = "v" + major.ToString(CultureInfo.InvariantCulture) + (has ? "." + minor.ToString(CultureInfo.InvariantCulture) : "");
            return true;
        }

        //===== styles =========================================================
        static Palette _pal;
        static GUIStyle _key, _keyDim, _titleSt, _bodySt, _goodSt, _subSt, _noteSt, _goSt, _btnSt, _titleInk;

        static void Styles()
        {
            // Rich text is off in every style, so any markup left in portal text is shown as plain
            // characters.
            GUIStyle M(GUIStyle from, float dp, Color ink, FontStyle f, bool wrap, TextAnchor anchor)
            {
                return new GUIStyle(from)
                {
                    alignment = anchor, fontStyle = f, wordWrap = wrap, richText = false,
                    fontSize = UIKit.Fs(dp), normal = { textColor = ink }
                };
            }
            Palette p = ArchiveTheme.P;
            float k = UIKit.Scale * UIKit.TextScale;
            // Rebuilt only when the palette object, the text scale or UiLayout.Version changes.
            if (_key != null && object.ReferenceEquals(_pal, p) && Mathf.Abs(_styledFor - k) < 0.001f
                && _styledVer == UiLayout.Version) return;
            _pal = p; _styledFor = k; _styledVer = UiLayout.Version;
            _lwi = -1; _pwi = -1;   //the cached sizes hang on these styles
            _key = M(UIKit.Body, 12f, p.Ink, FontStyle.Bold, false, TextAnchor.MiddleCenter);
            _keyDim = M(UIKit.Body, 12f, new Color(p.Ink.r, p.Ink.g, p.Ink.b, 0.55f), FontStyle.Bold, false, TextAnchor.MiddleCenter);
            _titleSt = M(UIKit.Body, 16f, Plain.ACT, FontStyle.Bold, true, TextAnchor.UpperCenter);
            // A separate copy whose colour PopupLayout sets to each page's accent, leaving
            // _titleSt unchanged.
            _titleInk = new GUIStyle(_titleSt);
            _bodySt = M(UIKit.Small, 12.5f, p.Ink, FontStyle.Normal, true, TextAnchor.UpperCenter);
            _goodSt = M(UIKit.Small, 12.5f, Plain.GOOD, FontStyle.Normal, true, TextAnchor.UpperCenter);
            _subSt = M(UIKit.Small, 12f, new Color(p.Ink.r, p.Ink.g, p.Ink.b, 0.75f), FontStyle.Bold, false, TextAnchor.MiddleCenter);
            _noteSt = M(UIKit.Small, 12.5f, p.Ink, FontStyle.Normal, true, TextAnchor.UpperLeft);
            _goSt = M(UIKit.Body, 15f, GO_INK, FontStyle.Bold, false, TextAnchor.MiddleCenter);
            _btnSt = M(UIKit.Body, 13f, p.Ink, FontStyle.Bold, false, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// JsonUtility fills these public fields by name; fields absent from the JSON keep their
        /// default values.
        /// </summary>
        [System.Serializable]
        public sealed class Reply
        {   //the portal's info.json shape
            public string app, label;
            public int versionCode;
            public string url;
            public long size;
            public string sha256;
            public string[] notes;
        }
    }
}
