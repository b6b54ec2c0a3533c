/*
 * Runs the parents' home-vale screen. Start opens the archive store and the home driver, then
 * starts the server and, when unpaired, pairing. Update ticks the driver each frame and opens the
 * link sheet when pairing comes up. OnGUI re-reads the store at most twice a second, rebuilds
 * styles when the scale changes, then draws either the OS screen or the classic one: a resident
 * list, a button column, and link, update and account sheets with a toast over them. Small helpers
 * draw settings rows and a volume slider and set sound levels. OpenVale and NextDeed change the
 * current vale through the "vale_deed" pref and reset _readAt so the next Read picks it up.
 */
namespace Buddies.Shell
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Buddies.Arena;
    using Buddies.Cards;
    using Buddies.Cards.Codex;
    using Buddies.Data;
    using Buddies.Data.Market;
    using Buddies.Net;
    using Buddies.UI;
    using Buddies.UI.Kit;
    using Buddies.Scan;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// What the parents see at the home vale: the buddies that live there, the buttons into
    /// the vale, the link to the phone, the account and the updates.
    /// </summary>
    public sealed partial class HomeShell : MonoBehaviour
    {
        // The Look, as this screen's options page: OsTheme draws its own body here - no
        // second copy of it. A broken Look screen is logged once, then the page goes on.
        private float DrawLook(float y, float w, float vh, bool dragged)
        {
            // The delegate is built once and reused on every call; it reads _store each time it
            // runs, so it follows later changes to that field.
            if (_themeHost == null) _themeHost = () => _store;
            OsTheme.Host = _themeHost;
            // If Body throws, y keeps its value from before the call, so whatever follows on the
            // page is drawn where the Look began.
            try { y = OsTheme.Body(y, w, vh, dragged); }
            catch (Exception e)
            {
                // _lookErr is never reset here, so only the first failure is logged for this
                // component, not one per OnGUI pass.
                if (!_lookErr) { _lookErr = true; Debug.LogError("[SETTINGS] THE LOOK: " + e); }
            }
            // An already-open market sheet is closed, with a note of where more looks are.
            if (MarketSheet.Visible)
            {
                // The sheet is hidden as soon as the Look page is drawn, so the toast appears once
                // per opening of the sheet, not on every pass.
                MarketSheet.Hide();
                Toast("MORE LOOKS ARE IN THE MARKET - IN THE ARCHIVE ON YOUR PHONE");
            }
            return y;
        }

        // OpenCodex: the CODEX row's hit, guarded. A failure is loud - a click that goes
        // nowhere is a lie. chapter==null opens its continue page.
        private void OpenCodex(string chapter)
        {
            try {
                // Both Show calls sit inside the try, so a failure in either logs the exception
                // and tells the user rather than doing nothing.
                if (chapter == null) CodexSheet.ShowContinue();
                else CodexSheet.Show(chapter);
            } catch (Exception e) {
                Debug.LogError("[SETTINGS] THE CODEX: " + e);
                Toast("THE CODEX COULD NOT OPEN");
            }
        }

        // ---- the OS's own tiny drawing ---------

        private static bool SetVis(float y, float h, float vh) { return y + h >= 0 && y <= vh; }

        // A labelled section: a glyph, the title in the OS title style (else _h2), a rule
        // under it.
        private float SetSection(Palette P, float s, float y, float w, float h, string title, string glyph)
        {
            // With a view height of 99999 the test only fails for a section lying wholly above the
            // top (y + h < 0); the returned y still advances by h either way.
            if (SetVis(y, h, 99999f))
            {
                UIKit.DrawPix(new Rect(6 * s, y + h / 2f - 9 * s, 18 * s, 18 * s), glyph, P.Teal, 1f);
                // When the OS title style is not set, the classic _h2 style is used.
                GUIStyle st = _oTitle ?? _h2;
                Tx(new Rect(32 * s, y + 4 * s, w - 40 * s, h - 6 * s), title, st, P.Teal);
                // The rule under the title is a 1-unit strip of teal at 35% alpha, painted on
                // Repaint only.
                if (Event.current.type == EventType.Repaint)
                    Fill(new Rect(32 * s, y + h - 3 * s, w - 40 * s, 1 * s),
                        new Color(P.Teal.r, P.Teal.g, P.Teal.b, 0.35f));
            }
            return y + h;
        }

        /// <summary>
        /// A settings row: a full-width dark panel with a label on its upper line and a note
        /// beneath. The rect is returned on every event, not just Repaint, so callers can place
        /// SetRight or SetUnder controls in it and hit-test them. A noteC with zero alpha, the
        /// default, means the note uses P.Dim.
        /// </summary>
        private Rect SetPlate(Palette P, float s, float y, float w, float h, string label, string note, Color noteC = default)
        {
            Rect r = new Rect(0, y, w, h);
            if (Event.current.type == EventType.Repaint)
            {
                UIKit.DrawPanel(r, new Color(0.04f, 0.07f, 0.13f, 0.92f), P.Line, 12, 1.4f, 0, 0);
                // The OS's own styles, else the classic ones.
                GUIStyle f = _oName ?? _h2, fs = _oSmall ?? _s;
                float fH = UIKit.LineH(f), fsH = UIKit.LineH(fs);
                // The label is limited to 56% of the row width, leaving the right side for the
                // keys placed by SetRight.
                Tx(new Rect(14 * s, y + 8 * s, w * 0.56f, fH), label, f, P.Ink);
                Tx(new Rect(14 * s, y + 10 * s + fH, w - 28 * s, fsH),
                    note, fs, noteC.a > 0 ? noteC : P.Dim);
            }
            return r;
        }

        /// <summary>
        /// Places n keys of kw units each at the row's top right, with 6-unit gaps, capped at half
        /// the row width. Example with s=1, n=3, kw=80 and a 900-wide row: w = min(240+12, 450) =
        /// 252, x = rr.x+636, y = rr.y+8, height 36.
        /// </summary>
        private static Rect SetRight(Rect rr, float s, int n, float kw)
        {
            float w = Mathf.Min(n * kw * s + (n - 1) * 6 * s, rr.width * 0.5f);
            float h = 36 * s;
            return new Rect(rr.x + rr.width - 12 * s - w, rr.y + 8 * s, w, h);
        }

        /// <summary>
        /// A 38-unit strip along the bottom of the row, inset 12 units from each side and 10 from
        /// the bottom edge.
        /// </summary>
        private static Rect SetUnder(Rect rr, float s)
        {
            return new Rect(rr.x + 12 * s, rr.y + rr.height - 10 * s - 38 * s, rr.width - 24 * s, 38 * s);
        }

        // One option-key per choice; the chosen one carries the Primary fill. Returns the hit or -1.
        private static int SetKeys(Rect area, string[] opts, int cur, float s)
        {
            int n = opts.Length;
            // With no options nothing is drawn and -1 comes back, which also keeps the width
            // formula from dividing by zero.
            if (n == 0) return -1;
            // Keys share the width equally after the gaps. Example: width 300, n=3, s=1 gives w =
            // (300-12)/3 = 96, with keys at x, x+102 and x+204.
            float gap = 6 * s, w = (area.width - gap * (n - 1)) / n;
            // act stays -1 unless a key reports a press in this event; the index matches opts.
            int act = -1;
            for (int i = 0; i < n; i++)
                if (UIKit.FitButton(new Rect(area.x + i * (w + gap), area.y, w, area.height),
                    opts[i], i == cur ? UIKit.BtnPri : UIKit.Btn)) act = i;
            return act;
        }

        // The VOLUME is an in-place slider: a thumb at the level, the number right of it.
        // _volRect is in the unclipped base coords the window input is hit-tested in.
        private void SetDrawVolume(Palette P, float s, Rect rr, Rect view)
        {
            // The track is at most 320 units or 42% of the row, and ends 76 units from the row's
            // right edge so the 56-unit level label fits after it.
            float bw = Mathf.Min(320 * s, rr.width * 0.42f);
            float bx = rr.x + rr.width - 12 * s - 64 * s - bw, by = rr.y + 26 * s;
            // The hit area pads the track by 10 units on each side and stretches 18 above and
            // below the track line, so the slider is easy to touch.
            Rect hitRect = new Rect(bx - 10 * s, by - 18 * s, bw + 20 * s, 36 * s);
            // _volRect is updated on every event, before the Repaint check, so the input code
            // always hit-tests against the current layout, offset by the view origin.
            _volRect = new Rect(view.x + hitRect.x, view.y + hitRect.y, hitRect.width, hitRect.height);
            if (Event.current.type != EventType.Repaint) return;
            // vol is read as 0..1: both the fill width and the thumb position scale linearly with
            // it, and the fill is skipped when the level is effectively zero.
            float vol = HomeSettings.Volume, kn = 22 * s;
            Rect tr = new Rect(bx, by - 4 * s, bw, 8 * s);
            UIKit.DrawPanel(tr, P.Deep, P.Line, 4, 1.2f, 0, 0);
            if (vol > 0.005f) Fill(new Rect(tr.x + 2 * s, tr.y + 2 * s, Mathf.Max(0, (bw - 4 * s) * vol), tr.height - 4 * s),
                HomeSettings.Muted ? P.Dim : P.Teal);
            // The thumb is centred at bx + bw*vol; with bw=320 and vol=0.5 its centre sits 160
            // units into the track.
            GUI.DrawTexture(new Rect(bx + bw * vol - kn / 2f, by - kn / 2f, kn, kn),
                UIKit.Disc(_volDrag ? P.Teal : P.Surface, HomeSettings.Muted ? P.Dim : P.Teal, 0.18f));
            // SetPct is indexed by the rounded percent clamped to 0..100, so it needs 101 entries;
            // when muted the label reads MUTED in gold instead.
            Tx(new Rect(rr.x + rr.width - 12 * s - 56 * s, rr.y + 12 * s, 56 * s, 28 * s),
                HomeSettings.Muted ? "MUTED" : SetPct[Mathf.Clamp(Mathf.RoundToInt(vol * 100), 0, 100)],
                _oChip ?? _s, HomeSettings.Muted ? P.Gold : P.Ink);
        }

        // A touch at mx sets the level along the slider's track, and unmutes.
        private void SetVolumeAt(float mx)
        {
            // The 10-unit insets mirror the padding of the hit rect, so sx lands on the track's
            // start when the drawing used the same scale. Example at scale 1: _volRect.x=100,
            // width=340 gives sx=110 and iw=320, and mx=270 sets (270-110)/320 = 0.5.
            float iw = _volRect.width - 20 * UIKit.Scale, sx = _volRect.x + 10 * UIKit.Scale;
            // Max(1, iw) keeps a zero or negative width from dividing by zero, and Clamp01 pins
            // touches beyond either end to 0 or 1.
            HomeSettings.SetVolume(Mathf.Clamp01((mx - sx) / Mathf.Max(1, iw)));
            if (HomeSettings.Muted) HomeSettings.SetMuted(false);
        }

        // The shared SysSheet levels - music / effects / voices.
        private static void StMusic(int i)
        {
            // Option 0 turns music off; option i ≥ 1 turns it on and stores level i-1, so
            // SetMusicOpts[0] is the off label and later entries map to levels from 0.
            if (i == 0) SysSheet.MusicOn = false;
            else { if (!SysSheet.MusicOn) SysSheet.MusicOn = true; SysSheet.MusicLevel = i - 1; }
            HomeActivity.Add("MUSIC: " + SetMusicOpts[i], HomeActivity.Kind.Info);
        }
        private static void StEffects(int i)
        {
            // Option 0 only turns sound off and leaves the stored level alone; other options store
            // i itself as bus 1's level, not i-1, so STEP_NAMES is indexed by the option directly.
            if (i == 0) SysSheet.SoundOn = false;
            else { if (!SysSheet.SoundOn) SysSheet.SoundOn = true; SoundPrefs.SetLevel(1, i); SysSheet.Bump(); }
            HomeActivity.Add("EFFECTS: " + SoundPrefs.STEP_NAMES[i], HomeActivity.Kind.Info);
        }
        private static void StBus(int bus, int i, string what)
        {
            // Unlike StEffects this sets the given bus's level without touching SoundOn; Bump
            // follows each change.
            SoundPrefs.SetLevel(bus, i); SysSheet.Bump();
            HomeActivity.Add(what + ": " + SoundPrefs.STEP_NAMES[i], HomeActivity.Kind.Info);
        }
        private static void StVoices(int i)
        {
            // Option 0 sets VoiceMode to 2; any other option moves a mode of 2 back to 0, keeps
            // other modes as they are, and stores level i-1.
            if (i == 0) SysSheet.VoiceMode = 2;
            else { if (SysSheet.VoiceMode == 2) SysSheet.VoiceMode = 0; SysSheet.VoiceLevel = i - 1; }
            HomeActivity.Add("VOICES: " + SetVoiceOpts[i], HomeActivity.Kind.Info);
        }

        // OPEN FOLDER: the save's folder, opened by the system.
        private void SetOpenSave()
        {
            string dir = HomeApp.SavePath;
            // With no save path the button does nothing, with no toast.
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                // Uri turns a local path into a file URI for OpenURL; a path Uri cannot parse
                // throws and ends in the catch below.
                Application.OpenURL(new Uri(dir).AbsoluteUri);
                HomeActivity.Add("THE SAVE'S FOLDER IS OPEN", HomeActivity.Kind.Info);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SETTINGS] open the folder: " + e.Message);
                Toast("THE FOLDER COULD NOT BE OPENED");
            }
        }

        // ---- how the OS opens the homes themselves --------

        // Open a home vale: make it current, then step into the Habitat.
        private void OpenVale(Tile t)
        {
            if (_store == null) return;
            // Only a switch to another vale writes the pref and forces re-reads; opening the
            // current vale just loads the scene.
            if (t.Id != _deedId)
            {
                _store.SetPref("vale_deed", t.Id);
                _deedId = t.Id;
                _deedName = t.Name;
                // Moving the stamps into the past makes the next checks run at once; for Read,
                // unscaledTime minus -10 is at least 10, above its 0.5 s gate.
                _deedsAt = -100;                 // re-read all the days for this vale
                _readAt = -10;
            }
            // Both paths load the Habitat through LoadSoon with a caption naming the vale.
            LoadSoon("Habitat", "OPENING " + t.Name + " ...");
        }

        // ---- the working part ------------------

        private void Start()
        {
            // Keeps Update ticking the driver while the window is out of focus.
            Application.runInBackground = true;
            try
            {
                // The order matters: the driver uses the store, the panel wraps the driver, then
                // the server starts and pairing begins only when unpaired. A throw skips the
                // remaining steps and leaves their fields null, which Update, Read, OpenVale and
                // NextDeed check for.
                _store = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active) { Log = Debug.Log };
                string box = System.IO.Path.Combine(Application.persistentDataPath, "home-box");
                _driver = new HomeDriver(_store, true, box, "") { Log = Debug.Log };
                // Every id reports a health of 100 to Nexus.
                Nexus.HomeHealth = id => 100;
                _panel = new HomePanel(_driver);
                _driver.StartServer();
                if (!_driver.Paired) _driver.BeginPairing();
                _driver.PassSoon();
            }
            catch (Exception e)
            {
                Debug.LogError("[HOME] the home vale could not open its archive: " + e);
                Toast("THE ARCHIVE COULD NOT BE OPENED - SEE THE LOG");
            }
            // Runs outside the try, so the account label is set even when the archive failed:
            // OFFLINE when the slot is not online, else the upper-cased name, or ACCOUNT when the
            // name is empty.
            _account = ArchiveSlot.IsOnline ? (string.IsNullOrEmpty(Nexus.Name) ? "ACCOUNT" : Nexus.Name.ToUpperInvariant()) : "OFFLINE";
            StartOs();
            StartPages();
            Application.focusChanged += OnFocus;
        }

        /// <summary>
        /// Undoes Start in reverse: unhooks the focus handler, releases pages then the OS, then
        /// disposes the store, ignoring any error from Dispose.
        /// </summary>
        private void OnDestroy()
        {
            Application.focusChanged -= OnFocus;
            ReleasePages();
            ReleaseOs();
            try { if (_store != null) _store.Dispose(); } catch (Exception) { }
            _store = null;
        }

        private void Toast(string t)
        {
            // Only one message is kept; a newer toast replaces the older, and DrawClassic shows it
            // for 3 seconds of unscaled time.
            _toast = t;
            _toastAt = Time.unscaledTime;
        }

        // ---- reading the store ----------------------------------------

        private void Read()
        {
            // OnGUI calls Read on every GUI event, so the 0.5 s gate limits store queries to about
            // two per second; lowering _readAt forces the next call through.
            if (_store == null || Time.unscaledTime - _readAt < 0.5f) return;
            // The stamp is set before the try, so a failing read is not retried for another 0.5 s.
            _readAt = Time.unscaledTime;
            try
            {
                // The list is rebuilt from scratch; if the store throws midway, _rows holds a
                // partial list until the next successful read.
                _rows.Clear();
                foreach (EntityRow e in _store.HomeHeld())
                {
                    VaultRow head = _store.VaultHead(e);
                    // A buddy with no vault head counts as alive; one whose head is not alive gets
                    // the ended text whatever its status, otherwise resident or waiting decides
                    // the text.
                    _rows.Add(new Row
                    {
                        Id = e.Id, Name = BuddyName.Upper(e.Name, e.Id),
                        InVale = e.Status == "resident",
                        Alive = head == null || head.Alive,
                        State = head != null && !head.Alive ? "ITS LIFE HAS ENDED - THE KEPT LIFE IS ON ITS CARD"
                            : e.Status == "resident" ? "LIVING IN THE VALE" : "WAITING - WAKE IT INTO THE VALE"
                    });
                }
                _total = _store.Count;
                // Buddies the store counts but the home does not hold are shown as on the phone,
                // never below zero.
                _awayCount = Math.Max(0, _total - _rows.Count);
                NoteArrivals();
                string vale = _store.Pref("vale_deed", "vale");
                // A pref naming a deed the store does not hold falls back to "vale".
                if (!_store.HoldsDeed(vale)) vale = "vale";
                // _deedId is re-read from the pref each time, which is how NextDeed's change
                // reaches the screen.
                _deedId = vale;
                DeedRow d = DeedShelf.Of(vale);
                // The shown name comes from DeedShelf when it has a non-empty name, else the deed
                // id upper-cased.
                _deedName = d != null && !string.IsNullOrEmpty(d.Name) ? d.Name.ToUpperInvariant() : vale.ToUpperInvariant();
                ReadOs();
                ReportAsk();
                ReadPages();
            }
            catch (Exception e) { Debug.LogWarning("[HOME] read: " + e.Message); }
        }

        // ==============================================================
        // The classic screen - the parents' surface.
        // ==============================================================

        private void Styles()
        {
            float k = UIKit.Scale * UIKit.TextScale;
            // Styles are built on the first call, when _h1 is null, and rebuilt only when scale
            // times text scale moves by more than 0.0001, not on every GUI pass.
            if (_h1 != null && Mathf.Abs(k - _styleK) < 0.0001f) return;
            _styleK = k;
            _h1 = new GUIStyle(UIKit.H1) { alignment = TextAnchor.MiddleLeft, wordWrap = false, fontSize = UIKit.Fs(24f) };
            _h2 = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft, wordWrap = false, fontSize = UIKit.Fs(17f) };
            _b = new GUIStyle(UIKit.Body) { alignment = TextAnchor.UpperLeft, wordWrap = true, fontSize = UIKit.Fs(14f) };
            _s = new GUIStyle(UIKit.Small) { alignment = TextAnchor.UpperLeft, wordWrap = true, fontSize = UIKit.Fs(12f) };
        }

        // A label with its colour stated, painted on Repaint only.
        private static void Tx(Rect r, string t, GUIStyle st, Color c)
        {
            // Painting only on Repaint lets Tx be called freely on layout and input events.
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.contentColor;
            GUI.contentColor = c;
            // The style's text colour is set to white so the content colour alone decides the
            // tint; this changes the shared style passed in.
            st.normal.textColor = Color.white;
            UIKit.Label(r, t, st);
            GUI.contentColor = old;
        }

        // Whether pairing was already up on the last Update, so the sheet opens once per pairing.
        private bool _linkPairUpSeen;

        private void Update()
        {
            // The driver is ticked every frame before pairing state is read below.
            if (_driver != null) _driver.Tick(true);
            // Only opens the link sheet, never closes it. It opens once when pairing glyphs come
            // up with pairing open; once the user closes it, it stays closed for that pairing.
            bool pairUp = _driver != null && _driver.Pairing.Glyphs != null && _driver.PairingOpen;
            // Opens only on the change from not paired-up to paired-up; while pairing stays up, a
            // closed sheet stays closed.
            if (pairUp && !_linkPairUpSeen) _showLink = true;
            _linkPairUpSeen = pairUp;
            UpdateAsk();
            UpdateOs();
            UpdatePages();
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current is null when no keyboard is present, so F11 is then ignored.
            if (kb != null && kb.f11Key.wasPressedThisFrame) ToggleFull();
        }

        // The keyboard path to full screen (F11) and the FULL SCREEN button.
        private static void ToggleFull()
        {
            HomeSettings.ToggleFullScreen();
        }

        private void OnGUI()
        {
            // Read and Styles run before any drawing so both screens see fresh rows and current
            // styles.
            Read();
            Styles();
            NoticeCard.HostBegin();
            try
            {
                // OS mode: when the switch is on, the OS screen draws instead of the classic one.
                if (UiLayout.KB(UiSchema.HomeOsOn)) { DrawOs(); return; }
                // The finally makes sure HostEnd follows HostBegin even on the OS branch's early
                // return or an exception.
                DrawClassic();
            }
            finally
            {
                NoticeCard.HostEnd();
            }
        }

        private void DrawClassic()
        {
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Event e = Event.current;
            // While the sign-in sheet is up it replaces the whole classic screen over a plain
            // background.
            if (AuthSheet.Visible)
            {
                if (e.type == EventType.Repaint) { Color a = GUI.color; GUI.color = P.Bg; GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture); GUI.color = a; }
                AuthSheet.Draw(); return;
            }
            if (e.type == EventType.Repaint) { Color a = GUI.color; GUI.color = P.Bg; GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture); GUI.color = a; }
            float m = 20 * s, W = Screen.width, H = Screen.height, bh = 56 * s, gap = 10 * s;
            Tx(new Rect(m, 14 * s, W - 2 * m, 34 * s), "A.R.C.H.I.V.E  HOME VALE", _h1, P.Ink);
            // A non-empty SaveNote replaces the build line and is shown in gold.
            string note = HomeApp.SaveNote.Length > 0 ? HomeApp.SaveNote
                : "buddies-b22 · v50.12 · 2026-11-11   -   " + _account;
            Tx(new Rect(m, 50 * s, W - 2 * m, 22 * s), note, _s,
                HomeApp.SaveNote.Length > 0 ? P.Gold : P.Dim);

            // Wide means over 900 scaled units; the right column is then the smaller of 420 units
            // and 38% of the width, otherwise everything uses the full width.
            bool wide = W > 900 * s;
            float right = (wide ? Mathf.Min(420 * s, W * 0.38f) : W - 2 * m);
            float left = m, lw = wide ? W - right - 3 * m : W - 2 * m;
            float top = 84 * s;
            float rx = wide ? W - right - m : m, ry = wide ? top : H;
            if (wide)
            {
                // The buttons take the right column.
                DrawButtons(P, s, rx, ry, right, bh, gap);
            }
            // On a narrow screen the list stops early to leave room for the stacked buttons.
            // Example at s=1, H=800: bottom = 800-20-132-264 = 384.
            float bottom = wide ? H - m : H - m - 2 * (bh + gap) - 4 * (bh + gap);
            // List of things that live here (left column), behind a heading.
            Tx(new Rect(left, top, lw, 26 * s), "LIVING AT THE HOME VALE  ("
                + _rows.Count + ")" + (_awayCount > 0 ? "     " + _awayCount + " ON THE PHONE" : ""), _h2, P.Ink);
            // The list area is never shorter than 80 units.
            Rect rows = new Rect(left, top + 32 * s, lw, Mathf.Max(80 * s, bottom - top - 32 * s));
            DrawResidents(P, s, rows, bh);

            if (!wide)
            {
                // Narrow screen: the buttons follow the list.
                DrawButtons(P, s, m, bottom + gap, W - 2 * m, bh, gap);
            }

            // The link sheet - a pop-out over the screen.
            if (_showLink && _panel != null) DrawLinkOverlay(P, s);
            // Overlays are drawn after the base screen in the order link, update, account, so
            // later ones paint on top; the toast comes last of all.
            if (_showUpdate) DrawUpdate(P, s);
            if (_showAccount) DrawAccountOverlay(P, s);
            // A toast near the bottom.
            if (Time.unscaledTime - _toastAt < 3f && _toast.Length > 0)
            {
                Rect tr = new Rect(W / 2f - 260 * s, H - 70 * s, 520 * s, 44 * s);
                if (e.type == EventType.Repaint)
                    UIKit.DrawPanel(tr, P.Deep, P.Gold, 10, 2, 6, 0);
                Tx(new Rect(tr.x + 10 * s, tr.y + 10 * s, tr.width - 20 * s, 24 * s), _toast, _b, P.Gold);
            }
        }

        private void DrawResidents(Palette P, float s, Rect area, float bh)
        {
            if (_rows.Count == 0)
            {
                // The empty text depends on whether the store counts any buddies at all.
                string msg = _total == 0 ? "NOTHING LIVES HERE YET. ON YOUR PHONE OPEN A BUDDY'S CARD, MANAGE, MOVE TO HOME VALE - THEN PLUG IN OR USE WI-FI. IT ARRIVES HERE."
                    : "NOTHING LIVES HERE YET. THE BUDDIES THIS ARCHIVE SHOWS ARE ON THE PHONE - MOVE ONE HOME FROM ITS CARD.";
                // The message's wrapped height is measured so the label is tall enough for every
                // line.
                float h = UIKit.TextH(_b, msg, area.width);
                Tx(new Rect(area.x, area.y, area.width, h), msg, _b, P.Dim);
                return;
            }
            float rh = 74 * s, gap = 8 * s;
            Rect seg = new Rect(area.x, area.y, area.width, area.height);
            // Content is 18 units narrower than the area to leave room for the scroll bar, and 82
            // units tall per row at s=1.
            Rect content = new Rect(0, 0, area.width - 18 * s, _rows.Count * (rh + gap));
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && seg.Contains(e.mousePosition))
            {
                // The wheel is handled here and the event used up; the offset is clamped to the
                // overflow. Example: 10 rows at s=1 give 820 content in a 500 view, so 0..320.
                _scroll.y = Mathf.Clamp(_scroll.y + UIKit.WheelY(e) * 20 * s, 0, Mathf.Max(0, content.height - seg.height));
                e.Use();
            }
            _scroll = GUI.BeginScrollView(seg, _scroll, content);
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                Rect r = new Rect(0, i * (rh + gap), content.width, rh);
                if (Event.current.type == EventType.Repaint)
                    UIKit.DrawPanel(r, P.Deep, row.Alive ? P.Line : P.Red, 12, 1.5f, 0, 0);
                float acw = 118 * s;
                // The name and state leave room on the right for two 118-unit action buttons.
                Tx(new Rect(r.x + 14 * s, r.y + 8 * s, r.width - 2 * acw - 40 * s, 26 * s),
                    row.Name, _h2, P.Ink);
                Tx(new Rect(r.x + 14 * s, r.y + 38 * s, r.width - 2 * acw - 40 * s, 30 * s), row.State, _s, row.Alive ? P.Dim : P.Red);
                if (UIKit.FitButton(new Rect(r.xMax - 2 * acw - 18 * s, r.y + (rh - 46 * s) / 2f, acw, 46 * s), "CARD", UIKit.Btn))
                    OpenCard(row.Id);
                // WAKE is drawn and hit-tested only for a live buddy not yet in the vale, since
                // the && stops before the button otherwise.
                if (!row.InVale && row.Alive && UIKit.FitButton(new Rect(r.xMax - acw - 8 * s, r.y + (rh - 46 * s) / 2f, acw, 46 * s), "WAKE", UIKit.BtnPri))
                    Wake(row.Id);
            }
            GUI.EndScrollView(false);
        }

        private void DrawButtons(Palette P, float s, float x, float y, float w, float bh, float gap)
        {
            // This loads the Habitat straight away for the current vale, unlike OpenVale, which
            // may first change the vale and goes through LoadSoon.
            if (UIKit.FitButton(new Rect(x, y, w, bh * 1.15f), "OPEN THE VALE", UIKit.BtnPri))
                SceneManager.LoadScene("Habitat");
            y += bh * 1.15f + gap;
            // Which of the home vales the buttons open.
            float half = (w - gap) / 2f;
            Tx(new Rect(x, y, w, 20 * s), "HOME VALE: " + _deedName + "  (EVERY HOME VALE YOU KEEP IS HERE)", _s, P.Dim);
            y += 22 * s;
            if (UIKit.FitButton(new Rect(x, y, half, bh * 0.8f), "< PREVIOUS VALE", UIKit.Btn)) NextDeed(-1);
            if (UIKit.FitButton(new Rect(x + half + gap, y, half, bh * 0.8f), "NEXT VALE >", UIKit.Btn)) NextDeed(1);
            y += bh * 0.8f + gap;
            // Closing here only clears _showLink; with pairing still up, Update will not reopen
            // the sheet.
            if (UIKit.FitButton(new Rect(x, y, w, bh), _showLink ? "CLOSE THE LINK" : "THE LINK: PHONE, CABLE, WI-FI", UIKit.Btn)) _showLink = !_showLink;
            y += bh + gap;
            if (UIKit.FitButton(new Rect(x, y, w, bh), "ACCOUNT: " + _account + "  (CHANGE)", UIKit.Btn)) OpenAccount();
            y += bh + gap;
            if (UIKit.FitButton(new Rect(x, y, w, bh), "CHECK FOR UPDATES", UIKit.Btn))
            {
                // The sheet opens at once and shows the check's progress as UpdateCheck moves
                // through its phases.
                _showUpdate = true;
                UpdateCheck.Check();
            }
            y += bh + gap;
            // The label follows Screen.fullScreen as it is on this pass.
            if (UIKit.FitButton(new Rect(x, y, half, bh), Screen.fullScreen ? "WINDOWED" : "FULL SCREEN", UIKit.Btn)) ToggleFull();
            if (UIKit.FitButton(new Rect(x + half + gap, y, half, bh), "QUIT", UIKit.Btn)) Application.Quit();
        }

        // The link sheet over the whole window - the pairing panel.
        private void DrawLinkOverlay(Palette P, float s)
        {
            // The card is at most 520 by 640 units and keeps 20 units clear on each side of the
            // window.
            float w = Mathf.Min(Screen.width - 40 * s, 520 * s), h = Mathf.Min(Screen.height - 40 * s, 640 * s);
            Rect card = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f - h / 2f, w, h);
            if (Event.current.type == EventType.Repaint)
            {
                Color a = GUI.color; GUI.color = new Color(0.020f, 0.040f, 0.080f, 0.80f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = a;
                UIKit.DrawPanel(card, P.Surface, P.Border, 16, 2.5f, 12, 3);
            }
            // The CLOSE button sits outside the group, so it is placed in window coordinates over
            // the card's top right.
            if (UIKit.FitButton(new Rect(card.xMax - 128 * s, card.y + 8 * s, 120 * s, 40 * s), "CLOSE", UIKit.Btn)) _showLink = false;
            // Inside the group the panel draws relative to the card's top-left corner.
            GUI.BeginGroup(card);
            _panel.Draw(P, s, new Rect(0, 0, card.width, card.height));
            GUI.EndGroup();
        }

        // The computer's update sheet.
        private void DrawUpdate(Palette P, float s)
        {
            // The update sheet has a fixed 320-unit height, so long notes are cut off by the loop
            // below.
            float w = Mathf.Min(Screen.width - 40 * s, 520 * s), h = 320 * s;
            Rect card = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f - h / 2f, w, h);
            if (Event.current.type == EventType.Repaint)
            {
                Color a = GUI.color; GUI.color = new Color(0.020f, 0.040f, 0.080f, 0.80f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = a;
                UIKit.DrawPanel(card, P.Surface, P.Border, 16, 2.5f, 12, 3);
            }
            float px = card.x + 20 * s, py = card.y + 16 * s, fw = card.width - 40 * s, bh = 52 * s;
            Tx(new Rect(px, py, fw, 28 * s), "UPDATES", _h2, P.Ink);
            py += 34 * s;
            Tx(new Rect(px, py, fw, 24 * s), "YOU HAVE " + UpdateCheck.Mine, _b, P.Dim);
            py += 28 * s;
            // The status line, word-wrapped to its own height.
            float lh = UIKit.TextH(_b, UpdateCheck.Line, fw);
            Tx(new Rect(px, py, fw, lh), UpdateCheck.Line, _b, UpdateCheck.State == UpdateCheck.Phase.Failed ? P.Red : P.Ink);
            py += lh + 10 * s;
            foreach (string line in UpdateCheck.Notes)
            {
                // Notes stop once the next one would reach the button row; the rest are not shown.
                if (py > card.yMax - bh - 24 * s) break;
                Tx(new Rect(px, py, fw, 20 * s), "- " + line, _s, P.Dim);
                py += 20 * s;
            }
            float by = card.yMax - bh - 14 * s, wb = (fw - 10 * s) / 2f;
            // UPDATE is offered when a newer build exists or the last attempt failed; CLOSE AND
            // UPDATE only once it is ready; NOT YET is always there.
            if (UpdateCheck.State == UpdateCheck.Phase.Newer || UpdateCheck.State == UpdateCheck.Phase.Failed)
            {
                if (UIKit.FitButton(new Rect(px, by, wb, bh), "UPDATE", UIKit.BtnPri)) UpdateCheck.Download();
            }
            else if (UpdateCheck.State == UpdateCheck.Phase.Ready
                && UIKit.FitButton(new Rect(px, by, wb, bh), "CLOSE AND UPDATE", UIKit.BtnPri)) UpdateCheck.ApplyAndQuit();
            if (UIKit.FitButton(new Rect(px + wb + 10 * s, by, wb, bh), "NOT YET", UIKit.Btn)) _showUpdate = false;
        }

        private void GoOffline()
        {
            // The toast shows only when signed in; the Archive scene is loaded by the callback
            // once HomeAccount is done.
            if (Nexus.SignedIn) Toast("SIGNING OUT - YOUR BUDDIES' LIVES GO UP FIRST ...");
            HomeAccount.GoOffline(() => SceneManager.LoadScene("Archive"));
        }

        private void NextDeed(int dir)
        {
            if (_store == null) return;
            List<string> have = _store.OwnedDeeds();
            if (have.Count == 0) return;
            // A current id not in the list gives -1, treated as index 0.
            int i = Math.Max(0, have.IndexOf(_deedId));
            // Adding Count before the modulo wraps both ways. Example: 3 deeds, index 0, dir -1
            // gives (0-1+3)%3 = 2, the last deed.
            i = (i + dir + have.Count) % have.Count;
            _store.SetPref("vale_deed", have[i]);
            // Only the pref is written; resetting _readAt makes the next Read set _deedId and
            // _deedName from it.
            _readAt = -10;
            Toast("HOME VALE: " + (DeedShelf.Of(have[i]) != null ? DeedShelf.Of(have[i]).Name.ToUpperInvariant() : have[i].ToUpperInvariant()));
        }

        private void OpenCard(string id)
        {
            // Carry the vale's order, so the card's Next is the Vale's Next.
            List<string> deck = new List<string>();
            // The deck follows the list's order, so Next on the card walks the same order as the
            // rows here.
            foreach (Row r in _rows) deck.Add(r.Id);
            CardScreen.Deck = deck;
            CardScreen.OpenId = id;
            SceneManager.LoadScene("Card");
        }
    }
}
