/*
 * Draws and runs a single modal profile overlay: an identity card with picture, name and account
 * strip, two stat grids, the three rarest buddies, a wardrobe of titles and badges, and an account
 * card, plus a picture picker that takes the body's place. Show takes the host's ArchiveStore and
 * fills static lists and strings through Snapshot, and Draw, called once per GUI event, reads only
 * that snapshot and lays rows top to bottom inside one scrolled group. A tap only records an Act,
 * which Do runs after the whole body is drawn. Wearing, renaming and picking call After, which
 * rebuilds the snapshot and fires Changed. The network rounds are async void methods held in check
 * by _busy, _switching and _syncAsked, and each rechecks _store after its await, because Release
 * may have cleared it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Buddies.Data;
using Buddies.Data.Circuit;
using Buddies.Data.Market;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.Cards
{
    /// <summary>
    /// THE OPERATOR FILE - the compact what-have-I-got panel: tonight's record, the buddies held, the rarest in
    /// hand, the buddy-free stats of the Vale, the wardrobe, your picture and your name.
    ///
    /// Playing OFFLINE is a real mode - the file offers a SWITCH that changes YOUR ARCHIVE, and USE INITIALS
    /// as the picture:
    ///   - the picture is a buddy's archive still (by its seed) or the big initials tile
    ///   - RENAME asks the server, which decides (3-16 letters, numbers, _ . -; a taken name is refused)
    /// This file owns the overlay (one draw per frame). The account calls (Nexus.SetPicture/Rename/UseOnline/SignOut)
    /// live elsewhere.
    /// </summary>
    public static class OperatorFile
    {
        /// <summary>
        /// The key this overlay uses in the shared Modal registry; Visible reads and writes that
        /// registry under this key instead of keeping its own flag.
        /// </summary>
        const int OperatorModal = 64;

        /// <summary>
        /// The setter is private: only Show, Hide and Release change whether the file is open.
        /// </summary>
        public static bool Visible
        {
            get => Modal.IsOpen(OperatorModal);
            private set => Modal.Set(OperatorModal, value);
        }

        /// <summary>
        /// Names the current view for callers, the picker while _picking is set and the file
        /// otherwise.
        /// </summary>
        public static string PerfLabel => _picking ? "operator/picker" : "operator";

        /// <summary>On screen and running (not just the fade in) - the cards stand down behind it.</summary>
        public static bool Covering => Visible && Time.unscaledTime - _shownAt > 0.30f;

        /// <summary>
        /// Host hooks: Still maps a buddy id to its archive still (a null hook or a null texture
        /// leaves the plate empty); OpenCard receives the whole deck plus the tapped id; Changed
        /// fires from After and from Hide. Release clears all three.
        /// </summary>
        public static Func<string, Texture2D> Still;
        public static Action<List<string>, string> OpenCard;
        public static Action Changed;

        /// <summary>
        /// The host's archive. Null means never shown or already released: Draw then returns false,
        /// and every async round checks it after its await and stops there.
        /// </summary>
        static ArchiveStore _store;
        /// <summary>
        /// The unscaled time Show ran; the open glide (0.22 s) and Covering (0.30 s) both count
        /// from it.
        /// </summary>
        static float _shownAt;

        // the whole-file scroll: total height unknown until drawn
        static float _scroll, _contentH, _lastY;
        /// <summary>
        /// _press is where the current press began; _dragged turns true once the pointer has moved
        /// more than 10 scaled pixels from it, and from then on Btn and Tap refuse clicks, so a
        /// scroll gesture never fires a row under the finger.
        /// </summary>
        static Vector2 _press;
        static bool _pressing, _dragged;
        /// <summary>
        /// The last answer line, the unscaled time it was set and whether it is drawn in red; Draw
        /// shows it for 2.8 s unless a running round's line takes its place.
        /// </summary>
        static string _toast; static float _toastAt; static bool _toastBad;
        static bool _busy;            // a naming / picture round is on the wire - the file holds still

        // the snapshot (one function out, all sections together)
        static bool _online, _practice, _canRename;
        static bool _signedIn;        // a login is here
        /// <summary>
        /// Row types for the snapshot. W on each is the cached natural text width that Measure
        /// fills, so wide names are never measured per frame.
        /// </summary>
        sealed class Stat { public string Value, Label; public int Hue; }
        sealed class Holding { public string Id, Name, Line; public int Tier; public float W; }
        sealed class Wear { public string Id, Kind, Name, Glyph; public bool On; public float W; }
        sealed class PickRow { public string Id, Name, Line; public int Tier; public bool On; public float W; }

        /// <summary>
        /// The one action a draw pass picks. Rows only assign it while drawing; a later tap in the
        /// same pass overwrites an earlier one, and Do runs it once the body is finished.
        /// </summary>
        enum Act { None, Picker, PickerBack, Pick, RenameOpen, RenameCancel, RenameSave, Card, Sys, Wear, Switch, SwitchSame, Sync, SignOut, SignIn, Boot }

        /// <summary>
        /// _record and _vale feed the two stat grids, _hold holds at most three rarest buddies, and
        /// _deck holds every buddy id in the same rarity order for the card's flip-through.
        /// </summary>
        static readonly List<Stat> _record = new List<Stat>();
        static readonly List<Stat> _vale = new List<Stat>();
        static readonly List<Holding> _hold = new List<Holding>();
        static readonly List<string> _deck = new List<string>();
        static readonly List<Wear> _titles = new List<Wear>(), _badges = new List<Wear>();
        // the OFFLINE/ONLINE chip and the switch's pill: amber ink is offline, teal ink is online
        static readonly Color AMBER = new Color(1f, 0.80784315f, 0.47843137f, 1f);
        static readonly Color TEAL_C = new Color(0.48627451f, 0.94117647f, 0.96078431f, 1f);
        static readonly Color STILL_BG = new Color(0.039215688f, 0.07058824f, 0.1254902f, 1f);
        /// <summary>
        /// The mode chip and the switch's lit half share these; Snapshot sets them teal when online
        /// and not in practice, amber otherwise.
        /// </summary>
        static Color _modeInk, _modeFill, _modeRim;
        /// <summary>
        /// Placeholders until the first Snapshot; _name stays OPERATOR whenever the file is offline
        /// or the account has no name.
        /// </summary>
        static string _name = "OPERATOR", _initials = "OP", _title = "", _badge = "", _mode = "OFFLINE", _day = "DAY 0";
        /// <summary>
        /// The text drawn in place of the RENAME button when renaming is not allowed; empty when it
        /// is.
        /// </summary>
        static string _renameNote = "";
        static bool _accountRaw;                          // the head is an email - it must not ride the spaced-caps style
        static string _titlesHead = "", _badgesHead = ""; // wardrobe banner "TITLES - N HELD" / "BADGES - N HELD"
        /// <summary>
        /// _sigil empty hides the glyph beside the name; _pickIntro and _initialsLine are built by
        /// BuildPick, not by Snapshot.
        /// </summary>
        static string _sigil = "", _pickIntro = "", _initialsLine = "";

        // ---- UI state
        static Act _act = Act.None; static string _actArg; static Wear _actWear;
        /// <summary>
        /// The switch in stages: _switching shows the SWITCHING labels and toast, _switchTo is the
        /// side asked for, _switchSent marks that SwitchNow ran, _switchFrame is the frame of the
        /// tap and _switchAt the time used by the 5 s reset in Draw.
        /// </summary>
        static bool _switching, _switchTo, _switchSent; static int _switchFrame; static float _switchAt;   // the OFFLINE/ONLINE switch
        /// <summary>
        /// Armed by the first SIGN OUT tap; a second tap within 3.5 s of _armT signs out, a later
        /// one re-arms instead.
        /// </summary>
        static bool _signOutArmed; static float _armT;    // the sign-out's two taps
        static bool _syncAsked;                            // one sync ask in flight
        const string NAME_DEFAULT = "OPERATOR";

        /// <summary>
        /// Closes any open rename first so a keyboard sheet is not left over the picker. The file's
        /// scroll is parked in _fileScroll and the picker starts at the top; _contentH is zeroed so
        /// the next Draw measures the picker's own height before allowing any scroll.
        /// </summary>
        static void OpenPicker()
        {
            if (_store == null) return;
            CloseRename();
            _picking = true;
            _fileScroll = _scroll;
            _scroll = 0f;
            _contentH = 0f;
            BuildPick();
            Play("toggle");
        }

        /// <summary>
        /// Restores the file's parked scroll. Picked passes false because it has already played its
        /// confirm sound.
        /// </summary>
        static void ClosePicker(bool sound)
        {
            _picking = false;
            _pick.Clear();
            _scroll = _fileScroll;
            _contentH = 0f;
            if (sound) Play("back");
        }

        /// <summary>
        /// Lists every buddy in the store, newest AddedAt first, each with its nickname if one is
        /// set. A row is marked in use when its id matches OperatorAvatar.Seed by ordinal compare.
        /// For example, buddies added at times 1, 5 and 3 are listed as 5, 3, 1.
        /// </summary>
        static void BuildPick()
        {
            _pick.Clear();
            if (_store == null) return;
            string cur = OperatorAvatar.Seed;
            Dictionary<string, string> nicks = Nicks();
            // every buddy in hand, newest first
            foreach (var r in _store.All().OrderByDescending(x => x.AddedAt))
                _pick.Add(new PickRow
                {
                    Id = r.Id,
                    Name = nicks.TryGetValue(r.Id, out var nick) ? nick : BuddyName.Upper(r),
                    Tier = ArchiveTheme.RarityIndex(r.Rarity),
                    Line = (r.Rarity ?? "").ToUpperInvariant() + "  -  " + (r.FormFactor ?? "").ToUpperInvariant(),
                    On = string.Equals(r.Id, cur, StringComparison.Ordinal)
                });
            // An empty seed means the picture is the initials, so the INITIALS row is the one lit.
            _initialsOn = cur.Length == 0;
            _initialsLine = "YOUR NAME'S FIRST TWO LETTERS  -  " + _initials;
            // The intro changes wording with the store's mode, saying where the chosen picture is
            // kept.
            _pickIntro = _pick.Count == 0
                ? "No buddies yet - the recovery (SYNTH) brings your first. Until then your picture is your initials."
                : "Tap a buddy - its archive still becomes your picture" + (_online ? ", kept with the account (every phone you sign in on shows it)." : ", kept on this phone.");
            // New rows have no measured widths yet; resetting _measured makes the next Measure
            // fill p.W.
            _measured = -1f;
        }

        // ========================================================================================
        // drawing
        // ========================================================================================

        static GUIStyle _head, _sec, _row, _val, _small, _smallC, _num, _lbl, _buddyS, _chipTxt, _initBig, _initSm, _field, _fieldTxt, _seg;
        /// <summary>
        /// The cache key for Styles: the scale product and the layout version the styles were built
        /// for.
        /// </summary>
        static float _styled = -1f; static int _styledV = -1;
        static float _modeW;          // the OFFLINE/ONLINE chip's width at the current layout
        static float _measured = -1f, _accountHeadW; static readonly GUIContent _natC = new GUIContent();
        static float _accW = -1f; static int _accTxt = int.MinValue; static float _accH; // account body wrap, cached on the text
        static float _viewH;                                       // this frame's scroll viewport height

        /// <summary>
        /// Builds every style from the UIKit base styles at the current scale. A rebuild also
        /// resets _measured and _accW, because cached text widths and the account text height
        /// depend on the font sizes. For example, Scale 2 with TextScale 1.1 gives k 2.2; the next
        /// call with the same k and layout version returns at once.
        /// </summary>
        static void Styles()
        {
            // every style is rebuilt when the scale or the layout's generation changes
            float k = UIKit.Scale * UIKit.TextScale;
            if (_head != null && Mathf.Abs(k - _styled) < 0.0001f && _styledV == UiLayout.Version) return;
            _styled = k; _styledV = UiLayout.Version;
            _measured = -1f; _accW = -1f;
            // Each style is a copy of its base, so the shared UIKit styles are not changed; rich
            // text is off so a name with angle brackets shows as typed, and overflowing text is
            // clipped.
            static GUIStyle L(GUIStyle b, float dp, FontStyle fs, TextAnchor a, bool wrap) => new GUIStyle(b)
            {
                fontSize = UIKit.Fs(dp), fontStyle = fs, alignment = a, wordWrap = wrap, richText = false, clipping = TextClipping.Clip
            };
            _head = L(UIKit.H2, 17f, FontStyle.Bold, TextAnchor.MiddleLeft, false);
            _sec = L(UIKit.H2, 14f, FontStyle.Bold, TextAnchor.MiddleLeft, false);
            _row = L(UIKit.Body, 13f, FontStyle.Bold, TextAnchor.MiddleLeft, false);
            _val = L(UIKit.Small, 11.5f, FontStyle.Normal, TextAnchor.UpperLeft, true);
            _small = L(UIKit.Small, 11f, FontStyle.Normal, TextAnchor.MiddleLeft, false);
            _smallC = L(UIKit.Small, 10.5f, FontStyle.Normal, TextAnchor.MiddleCenter, false);
            _num = L(UIKit.H2, 18f, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _lbl = L(UIKit.Small, 10f, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _buddyS = L(UIKit.Body, 12.5f, FontStyle.Bold, TextAnchor.MiddleLeft, false);
            _chipTxt = L(UIKit.Small, 11f, FontStyle.Bold, TextAnchor.MiddleLeft, false);
            // Both initials styles take the avatar ring ink here; the picker overrides _initSm's
            // colour on each of its repaints.
            _initBig = L(UIKit.H1, 26f, FontStyle.Bold, TextAnchor.MiddleCenter, false); _initBig.normal.textColor = OperatorAvatar.Ring;
            _initSm = L(UIKit.H2, 13f, FontStyle.Bold, TextAnchor.MiddleCenter, false); _initSm.normal.textColor = OperatorAvatar.Ring;
            // Built from UIKit.Field instead of L so the text field keeps its own look and only
            // the font size and alignment change.
            _field = new GUIStyle(UIKit.Field) { fontSize = UIKit.Fs(13f), alignment = TextAnchor.MiddleLeft };
            _fieldTxt = L(UIKit.Body, 13f, FontStyle.Normal, TextAnchor.MiddleLeft, false);
            _seg = L(UIKit.Small, 11.5f, FontStyle.Bold, TextAnchor.MiddleCenter, false);
        }

        /// <summary>
        /// Refills cached text widths only when the scale product differs from the last run;
        /// Styles, BuildPick and Snapshot set _measured to -1 to force a run after their lists or
        /// fonts change.
        /// </summary>
        static void Measure()
        {
            float k = UIKit.Scale * UIKit.TextScale;
            if (_measured == k) return;
            _measured = k;
            float s = UIKit.Scale, ch = CuratorLine.TitleChipHeight();
            // The mode chip is its text's width plus 16 scaled pixels of padding.
            _modeW = UIKit.Width(_mode, _smallC) + 16f * s;
            foreach (var w in _titles) w.W = CuratorLine.TitleChipWidth(w.Name);
            // A badge chip is a square glyph area as wide as the chip is tall, the name, then 14
            // scaled pixels; with a 24 px chip and a 60 px name at scale 1 that is 98 px.
            foreach (var w in _badges) w.W = ch + UIKit.Width(w.Name, _chipTxt) + 14f * s;
            foreach (var h in _hold) h.W = NatW(h.Name, _buddyS);
            foreach (var p in _pick) p.W = NatW(p.Name, _buddyS);
            // Only an email head is drawn through FitRaw, so only then is its natural width
            // needed.
            _accountHeadW = _accountRaw ? NatW(_accountHead, _row) : 0f;
        }

        // the unwrapped natural width of a text in a style
        static float NatW(string t, GUIStyle st)
        {
            _natC.text = t ?? "";
            // Word wrap is turned off for the measurement so CalcSize returns the one-line width,
            // then put back so the shared style is unchanged; the GUIContent is reused rather than
            // allocated per call.
            bool wrap = st.wordWrap; st.wordWrap = false;
            float w = st.CalcSize(_natC).x;
            st.wordWrap = wrap;
            return w;
        }

        // a tinted text on repaint
        static void Label(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(t)) return;
            // The text is tinted through contentColor with textColor forced to white, so the
            // chosen colour shows as given; the old contentColor is put back so later draws are
            // not tinted. Nothing is drawn outside Repaint events.
            Color k = GUI.contentColor; GUI.contentColor = c; st.normal.textColor = Color.white;
            UIKit.Label(r, t, st);
            GUI.contentColor = k;
        }

        /// <summary>
        /// Same tint route as Label, but UIKit.Fit may shrink the text to 62% of its size to fit
        /// the width.
        /// </summary>
        static void Fit(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color k = GUI.contentColor; GUI.contentColor = c; st.normal.textColor = Color.white;
            UIKit.Fit(r, t, st, 0.62f);
            GUI.contentColor = k;
        }

        // a line that shrinks where it does not fit (down to 62%) and clips where it still won't - scaled from a
        // natural width the caller measured once
        static void FitRaw(Rect r, string t, GUIStyle st, Color c, float natW)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(t)) return;
            // Shrinks in proportion to the space, floored at 62% of the size and never below 6.
            // For example: size 20, natural width 200, room 120, padding 10 gives floor(20 × 110 /
            // 190) = 11, but 62% of 20 rounds to 12, so 12 is used. The size is set back after
            // drawing because the style is shared.
            int full = st.fontSize, size = full;
            if (natW > r.width && natW > 0f)
            {
                // the style's own horizontal padding is kept out of the scaling
                float padW = st.padding.horizontal;
                size = Mathf.Max(6, Mathf.Max(Mathf.RoundToInt(full * 0.62f),
                    Mathf.FloorToInt(full * Mathf.Max(0.01f, r.width - padW) / Mathf.Max(1f, natW - padW))));
            }
            Color k = GUI.contentColor; GUI.contentColor = c; st.normal.textColor = Color.white;
            if (size != full) st.fontSize = size;
            UIKit.LabelRaw(r, t, st);
            if (size != full) st.fontSize = full;
            GUI.contentColor = k;
        }

        /// <summary>
        /// Both still draw and report the press, but refuse it while the finger is dragging the
        /// scroll or any round is running.
        /// </summary>
        static bool Btn(Rect r, string t, GUIStyle st) => UIKit.FitButton(r, t, st) && !_dragged && !Busy;
        static bool Tap(Rect r) => UIKit.Button(r, "", GUIStyle.none) && !_dragged && !Busy;
        /// <summary>
        /// Busy covers a rename or picture round, a pending archive switch and a sign-out in
        /// progress; it also blocks the close button, Back and tapping outside.
        /// </summary>
        static bool Busy => _busy || _switching || Nexus.SigningOut;

        /// <summary>
        /// The same colour with its alpha replaced.
        /// </summary>
        static Color A(Color c, float a) => new Color(c.r, c.g, c.b, a);

        // is a row off the screen? the whole file scrolls; off rows cost no draws and no taps
        static bool Off(float y, float h) => y + h < -4f || y > _viewH + 4f;

        // accent ink per hue (ready / online / shadow / rare / calm / amber)
        static Color HueOf(int h, Palette P) => h == 1 ? P.Teal : h == 2 ? P.Green : h == 3 ? P.Red : h == 4 ? P.Blue : h == 5 ? P.Gold : P.Ink;

        // one draw per frame: the dim, the frame, the scrolling body, the toast, then the picked action
        public static bool Draw()
        {
            // Returns false only when the file is hidden or has no store, so the host knows
            // nothing was drawn; otherwise true.
            if (!Visible || _store == null) return false;
            // Styles must come before Measure, which measures with those styles; PollKeyboard
            // copies the phone keyboard's text into _draft before the field is drawn.
            Styles(); Measure(); PollKeyboard();
            // The switch is sent two frames after the tap, so the SWITCHING labels and toast are
            // drawn before the scene reload: tapped on frame 100, SwitchNow runs on frame 102. If
            // the reload has not happened 5 s after the tap, the flags reset.
            if (_switching && !_switchSent && Time.frameCount >= _switchFrame + 2) { _switchSent = true; SwitchNow(); }
            else if (_switchSent && Time.unscaledTime - _switchAt > 5f) { _switching = false; _switchSent = false; } // belt-and-braces
            Event e = Event.current;
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Rect safe = Screen.safeArea;

            // The pick is reset on every event so an action chosen in one pass never runs again in
            // the next.
            _act = Act.None; _actArg = null; _actWear = null;

            // the open glide - the world stays behind the dim
            float t = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _shownAt) / 0.22f));
            // The dim covers the whole screen and fades in with t, which runs from 0 to 1 over
            // 0.22 s of unscaled time.
            if (e.type == EventType.Repaint)
            {
                Color old = GUI.color;
                GUI.color = new Color(0.015686275f, 0.039215688f, 0.078431375f, 0.66f * t);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = old;
            }

            // The frame is at most 460 scaled pixels wide and keeps 10 scaled pixels off each side
            // of the safe area; a 400 px safe width at scale 1 gives 380.
            float w = Mathf.Min(safe.width - 20f * s, 460f * s);
            float x = Screen.width / 2f - w / 2f;
            // GUI y grows downward while Screen.safeArea's y grows upward, so Screen.height minus
            // safe.yMax is the top inset in GUI terms.
            float top = Screen.height - safe.yMax + 22f * s;
            float height = safe.height - 44f * s;
            bool os = OsChrome.Shown;                            // the OS chrome owns the bands
            // With the OS chrome shown, its band decides the top and the bottom limit instead of
            // the safe area.
            if (os) { OsChrome.Band(out top, out float cap); height = cap - top; }
            // The frame starts 40 scaled pixels lower and glides up as t reaches 1; its placed
            // size is read back into w because UiLayout may change it.
            Rect frame = UiLayout.Place(UiSchema.OperatorFrame,
                new Rect(x, top + (1f - t) * 40f * s, w, height), UiAnchor.Top);
            w = frame.width;
            if (e.type == EventType.Repaint)
            {
                Color old = GUI.color; GUI.color = new Color(1f, 1f, 1f, t);
                UIKit.DrawPanel(frame, P.Surface, P.Border, UiSchema.OperatorFrame, 16f, 2.5f, 12f, 3f);
                GUI.color = old;
            }
            Rect close = UiLayout.Place(UiSchema.OperatorClose,
                new Rect(frame.xMax - 50f * s, frame.y + 8f * s, 40f * s, 40f * s), UiAnchor.TopRight);
            // Without the chrome the title names the view; under the chrome only the picker gets a
            // title, placed after the chrome's inset.
            if (!os)
                Fit(new Rect(frame.x + 16f * s, frame.y + 10f * s, close.x - frame.x - 24f * s, UIKit.LineH(_head) + 6f * s),
                    _picking ? "PROFILE PICTURE" : "THE OPERATOR FILE", _head, P.Ink);
            else if (_picking) // under the OS chrome the picker's title sits beside the shared back glyph
            {
                float tx = frame.x + 16f * s;
                tx += OsChrome.Inset(tx, frame.y + 8f * s, 40f * s);
                Fit(new Rect(tx, frame.y + 8f * s, close.x - tx - 8f * s, 40f * s), "PROFILE PICTURE", _row, P.Dim);
            }
            // The close handler hides, uses the event and returns at once, so nothing else of the
            // overlay is drawn on that pass.
            if (UIKit.Button(close, "", UIKit.Btn) && !Busy)
            {
                Play("back"); Hide(); e.Use(); return true;
            }
            UIKit.DrawPix(close, "close", P.Ink, 0.5f);
            // BACK TO BOOT appears only under the OS chrome and only on the file view, placed left
            // of the close button.
            if (os && !_picking) // back to the boot from the operator's file
            {
                float bw = 138f * s, bh = Mathf.Max(30f * s, UIKit.LineH(UIKit.Btn) + 6f * s);
                if (Btn(UiLayout.Place(UiSchema.OperatorBoot,
                        new Rect(close.x - 8f * s - bw, close.y + (close.height - bh) / 2f, bw, bh), UiAnchor.TopRight),
                        "BACK TO BOOT", UIKit.Btn))
                    _act = Act.Boot;
            }

            // ---- the scrolling body
            float top0 = frame.y + 58f * s;
            Rect body = UiLayout.Place(UiSchema.OperatorBody,
                new Rect(frame.x + 10f * s, top0, w - 20f * s, frame.yMax - 10f * s - top0), UiAnchor.TopLeft);
            // How far the content can scroll, from last frame's content height; zero when
            // everything fits.
            float overflow = Mathf.Max(0f, _contentH - body.height);
            // A press inside the body starts tracking. Once it has moved more than 10 scaled
            // pixels each drag step scrolls opposite the finger, clamped to 0..overflow: a finger
            // moving 15 px upward adds 15 to _scroll. Release is read from rawType so it still
            // ends the press when the event was already used.
            if (e.type == EventType.MouseDown && body.Contains(e.mousePosition)) { _pressing = true; _dragged = false; _press = e.mousePosition; _lastY = e.mousePosition.y; }
            else if (e.type == EventType.MouseDrag && _pressing)
            {
                float d = e.mousePosition.y - _lastY; _lastY = e.mousePosition.y;
                if (Mathf.Abs(e.mousePosition.y - _press.y) > 10f * s) _dragged = true;
                if (_dragged) { _scroll = Mathf.Clamp(_scroll - d, 0f, overflow); e.Use(); }
            }
            else if (e.rawType == EventType.MouseUp) _pressing = false;

            // A press anywhere outside the frame closes the file, unless a round is running.
            if (e.type == EventType.MouseDown && !frame.Contains(e.mousePosition) && !Busy)
            {
                Hide(); e.Use(); return true;                         // tap outside the file: close
            }

            // The kept scroll is settled against this frame's range and noted under "file" only
            // for the file view, so the picker's scroll is never restored into the file; Show
            // recalls it.
            _scroll = _keep.Settle(_scroll, overflow, _contentH);
            if (!_picking) _keep.Note("file", _scroll);
            _viewH = body.height;
            GUI.BeginGroup(body);
            {
                // the lane is open while it can scroll and closes only once the content is clearly shorter
                float y = -_scroll;
                // The bar's lane opens as soon as there is overflow and closes only once the
                // content is 24 scaled pixels shorter than the body, so content near the limit
                // does not make the width jump back and forth.
                bool canScroll = overflow > 1f;
                if (overflow > 1f) _lane = true;
                else if (_contentH < body.height - 24f * s) _lane = false;
                // With the lane open, rows lose 14 scaled pixels so they never sit under the bar.
                float inner = body.width - (_lane ? 14f * s : 0f);
                if (_picking) DrawPicker(ref y, inner, s, P);
                else DrawFile(ref y, inner, s, P);
                GUI.EndGroup();
                // y began at -_scroll, so y + _scroll is the height just drawn, plus a 12 px
                // margin; the new height only affects overflow on the next frame.
                _contentH = y + _scroll + 12f * s;                                   // settles next frame
                if (canScroll && e.type == EventType.Repaint)
                {
                    // ratio is the visible share of the content and pos the scroll share: a 500 px
                    // body over 1000 px of content gives 0.5, and a scroll of 250 out of 500
                    // overflow gives pos 0.5.
                    float ratio = body.height / Mathf.Max(1f, _contentH);
                    float pos = Mathf.Clamp01(_scroll / overflow);
                    Plain.ScrollBar(new Rect(body.xMax - 11f * s, body.y + 4f * s, 10f * s, body.height - 8f * s), ratio, pos, _dragged);
                    Plain.MoreBelow(new Rect(body.x, body.y, inner, body.height), ratio, pos);
                }
            }

            // ---- the toast (a naming/switching/sign-out answer)
            string toast = Nexus.SigningOut ? "SAVING YOUR BUDDIES, THEN SIGNING OUT..."
                : _switching ? (_switchTo ? "GOING ONLINE..." : "SWITCHING TO THIS PHONE'S BUDDIES...")
                : _busy ? "CONNECTING..."
                : (_toast != null && Time.unscaledTime - _toastAt < 2.8f) ? _toast : null;
            if (toast != null)
            {
                bool bad = !Busy && _toastBad;                        // a running round is not an error in red
                Rect tr = UiLayout.Place(UiSchema.OperatorToast,
                    new Rect(frame.x + 20f * s, frame.yMax - 58f * s, w - 40f * s, 40f * s), UiAnchor.Bottom);
                if (e.type == EventType.Repaint)
                    UIKit.DrawPanel(tr, P.Deep, bad ? P.Red : P.Gold, UiSchema.OperatorToast, 10f, 2f, 6f, 0f);
                Fit(new Rect(tr.x + 10f * s, tr.y + 10f * s, tr.width - 20f * s, tr.height - 20f * s), toast, _row, bad ? P.Red : P.Gold);
            }

            // ---- the picked action, run after the whole body was drawn this frame
            if (_act != Act.None)
            {
                // The action is cleared before Do so nothing Do triggers can see it again, and
                // runs only after every row was drawn, so state changes never land halfway through
                // a layout pass.
                Act o = _act; _act = Act.None;
                Do(o);
                if (!Visible) { e.Use(); return true; }               // a card opened or the scene left: stop drawing
            }

            // Every mouse and wheel event is used here so whatever sits behind the overlay never
            // receives it; one wheel unit scrolls 20 scaled pixels.
            if (e.isMouse || e.type == EventType.ScrollWheel)
            {
                if (e.type == EventType.ScrollWheel) _scroll = Mathf.Clamp(_scroll + UIKit.WheelY(e) * 20f * s, 0f, overflow);
                if (e.type != EventType.Used) e.Use();
            }
            return true;
        }

        /// <summary>
        /// Runs the action picked this frame; actions that leave the file (card, settings, boot)
        /// call Hide first.
        /// </summary>
        static void Do(Act act)
        {
            switch (act)
            {
                case Act.Picker: OpenPicker(); break;
                case Act.PickerBack: ClosePicker(true); break;
                case Act.Pick: Pick(_actArg ?? ""); break;
                case Act.RenameOpen: OpenRename(); break;
                case Act.RenameCancel: CloseRename(); Play("back"); break;
                case Act.RenameSave: RenameNow(); break;
                case Act.Wear: if (_actWear != null) WearNow(_actWear); break;
                // The settings sheet opens on its account page after the file has closed.
                case Act.Sys: Play("toggle"); Hide(); SysSheet.Show("account"); break;
                case Act.Boot:
                    if (Guide.On) break;                            // the walkthrough reserves its boot beat
                    Play("back"); Hide(); Debug.Log("[OPERATOR] back to the boot");
                    SceneManager.LoadScene("Boot");
                    break;
                case Act.Switch:                                      // THE OFFLINE/ONLINE SWITCH: the SAME phone, a DIFFERENT archive
                    // Switch, sign-out and sign-in each do nothing while the guide disallows the
                    // account step.
                    if (!Guide.Allows("operator.account")) break;
                    // The target is always the side the store is not on; the actual swap waits for
                    // Draw two frames later.
                    _switchTo = !_online;
                    _switching = true; _switchSent = false;          // SHOWN first, swapped two frames on
                    _switchFrame = Time.frameCount; _switchAt = Time.unscaledTime;
                    // Starting a switch drops any armed sign-out.
                    _signOutArmed = false;
                    Guide.Mark("operator.switch", _switchTo ? "online" : "offline");
                    Play("toggle"); Haptics.Buzz(10);
                    break;
                // Tapping the half already lit changes nothing and only confirms the mode in a
                // toast.
                case Act.SwitchSame: Play("toggle"); Toast(_online ? "YOU ARE ONLINE" : "YOU ARE PLAYING OFFLINE"); break;   // tapping the side you are on: nothing moves
                case Act.Sync:
                    SyncNow();
                    break;
                case Act.SignOut:
                    if (!Guide.Allows("operator.account")) { _signOutArmed = false; break; }
                    // The first tap, or any tap more than 3.5 s after arming, only arms. Tap at
                    // 10.0 arms, a tap at 12.0 signs out, while a tap at 14.0 would arm again.
                    if (!_signOutArmed || Time.unscaledTime - _armT > 3.5f)
                    {
                        _signOutArmed = true; _armT = Time.unscaledTime; Play("toggle"); break;
                    }
                    _signOutArmed = false;
                    Guide.Mark("operator.signout");
                    SignOutNow(); break;
                case Act.SignIn:                                      // a way back online from the operator card
                    if (!Guide.Allows("operator.account")) break;
                    Guide.Mark("operator.signin");
                    Play("toggle");
                    AuthSheet.Show(null);
                    break;
                case Act.Card:
                    // The deck is copied so the card keeps its own list even when a later snapshot
                    // clears _deck, and OpenCard is read before Hide so the call uses the hook as
                    // it stood at the tap.
                    string seed = _actArg;
                    var deck = new List<string>(_deck);
                    var open = OpenCard;
                    Hide();                                           // the card sits ON this overlay: close first
                    if (open != null && !string.IsNullOrEmpty(seed))
                        try { open(deck, seed); } catch (Exception er) { Debug.LogError("[OPERATOR] open card: " + er); }
                    break;
            }
        }

        // ========================================================================================
        // actions - the picture, the name, the switch
        // ========================================================================================

        static bool _lane;                                                    // the scroll lane: open while scrollable

        /// <summary>
        /// The text shown beside the PRACTICE chip in the account strip.
        /// </summary>
        const string STRIP_PRACTICE = "BACK TO YOURS AFTER THE TOUR";               // the practice strip's wording

        static TouchScreenKeyboard _kb;                                      // the phone keyboard (touch platforms)
        const string NameControl = "operator.name-field";                    // the field's control name (the hardware-keyboard path only)

        /// <summary>
        /// Only uppercase letters pass here; the string overload uppercases ASCII letters before
        /// calling this.
        /// </summary>
        static bool FilterName(char c)
        {
            // what a name accepts, enforced at entry: A-Z 0-9 _ . -
            return (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-';
        }

        /// <summary>
        /// A text of at most 16 valid characters is returned unchanged so the text field's caret
        /// and selection stay where they were. Anything else is rebuilt: ASCII lowercase is
        /// uppercased, other characters are dropped and the result stops at 16. For example "ab c!"
        /// becomes "ABC".
        /// </summary>
        static string FilterName(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            bool keep = t.Length <= 16;                                       // clean runs stay untouched (the caret stays true)
            if (keep) foreach (char c in t) if (!FilterName(c)) { keep = false; break; }
            if (keep) return t;
            var b = new StringBuilder(16);
            foreach (char c in t)
            {
                // ASCII lowercase sits exactly 32 code points above uppercase.
                char u = c >= 'a' && c <= 'z' ? (char)(c - 32) : c;
                if (FilterName(u)) { b.Append(u); if (b.Length >= 16) break; }
            }
            return b.ToString();
        }

        /// <summary>
        /// Two paths: where no touch keyboard is in use, a real GUI text field; on touch platforms
        /// a drawn box that opens the system keyboard when tapped.
        /// </summary>
        static void NameField(Rect r, Palette P, float s)
        {
            Event e = Event.current;
            // without a touch keyboard: the real text field
            if (!(Application.isMobilePlatform && TouchScreenKeyboard.isSupported))
            {
                // Enter saves; every other key keeps the field's native caret, selection and IME
                if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || (int)e.keyCode == 271) && !_busy)
                    _act = Act.RenameSave;                            // the same gate the SAVE button uses
                GUI.SetNextControlName(NameControl);
                // The field itself stops at 16 characters, and any change is filtered before it is
                // stored.
                string edited = GUI.TextField(r, _draft ?? "", 16, _field);
                if (edited != _draft) _draft = FilterName(edited);
                // Focus is asked for once, on a repaint, after OpenRename set the flag; clearing
                // the flag stops it from grabbing focus back every frame.
                if (_focusName && e.type == EventType.Repaint)
                {
                    _focusName = false;
                    GUI.FocusControl(NameControl);
                }
                return;
            }
            // On touch the box only shows the draft or a placeholder; the text is edited on the
            // system keyboard and copied in by PollKeyboard.
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(r, new Color(0.9f, 0.94f, 1f, 0.95f), _kb != null ? P.Teal : P.Border,
                    UiSchema.OperatorField, 6f, 2f);
                _fieldTxt.normal.textColor = _draft.Length == 0 ? new Color(0.45f, 0.50f, 0.60f) : new Color(0.10f, 0.14f, 0.22f);
                Rect tx = new Rect(r.x + 12f * s, r.y, r.width - 24f * s, r.height);
                if (_draft.Length == 0) UIKit.Label(tx, "YOUR NAME", _fieldTxt);
                else UIKit.LabelRaw(tx, _draft, _fieldTxt);                 // a name is not prose: no space injection
            }
            // Tapping the box opens the keyboard, unless the finger was dragging or a round is
            // running.
            if (UIKit.Button(r, "", GUIStyle.none) && !_dragged && !_busy) OpenKeyboard();
        }

        static void OpenKeyboard()
        {
            // Any earlier sheet is deactivated first, so only one keyboard is open at a time.
            if (_kb != null) _kb.active = false;                          // one sheet at a time
            // Default keyboard without autocorrection, single line, not secure, not an alert, with
            // the rules as placeholder and a 16-character limit.
            _kb = TouchScreenKeyboard.Open(_draft ?? "", TouchScreenKeyboardType.Default, false, false, false, false,
                "your name (3-16: letters, numbers, _ . -)", 16);
        }

        /// <summary>
        /// Ends the rename view and drops the keyboard; called before the picker opens, on cancel,
        /// after a kept name and on Show, Hide and Release.
        /// </summary>
        static void CloseRename()
        {
            _renaming = false;
            _focusName = false;
            if (_kb != null) { _kb.active = false; _kb = null; }
        }

        // READ the keyboard while it owns a rename: every frame the sheet is open -> the draft;
        // DONE -> the SAME save the SAVE button runs; CANCEL/LOST -> the sheet closes
        static void PollKeyboard()
        {
            // With no keyboard open there is nothing to read.
            if (_kb == null) return;
            var st = _kb.status;
            if (st == TouchScreenKeyboard.Status.Visible || st == TouchScreenKeyboard.Status.Done)
            {
                string t = _kb.text ?? "";
                if (t != _draft) _draft = FilterName(t);
            }
            // Any status other than Visible ends the sheet: Done saves through RenameNow when the
            // rename is still open and no round runs; a cancelled or lost sheet just drops the
            // keyboard and keeps the draft.
            if (st != TouchScreenKeyboard.Status.Visible)
            {
                _kb = null;
                if (st == TouchScreenKeyboard.Status.Done && _renaming && !_busy) RenameNow();
            }
        }

        // submit: the server decides. A taken name counts as a success, an advisory answer reports the name the
        // server kept, anything else is refused with the server's line.
        static async void RenameNow()
        {
            // Guards against a second save while one is running or after the rename was closed.
            if (_busy || !_renaming) return;
            // The name is cleaned and checked locally before any round; one that fails the rule
            // gets a red toast and never reaches the server.
            string want = NexusClient.CleanName(_draft);
            if (!NexusClient.NameRuleOk(want)) { Play("error"); Toast("NAMES: 3-16 LETTERS, NUMBERS, _ . -", true); return; }
            // The keyboard is dropped before the await so its later status is never read back into
            // a save.
            if (_kb != null) { _kb.active = false; _kb = null; }
            // _busy freezes the file's buttons for the round; the finally clears it on every exit,
            // thrown or returned.
            _busy = true;
            try
            {
                Nexus.RenameAnswer a = await Nexus.Rename(want);
                // Release may have run during the await; with no store the answer is dropped.
                if (_store == null) return;                              // the scene left under us
                Debug.Log("[OPERATOR] rename -> " + a.Result + (a.Name.Length > 0 ? " (" + a.Name + ")" : ""));
                // Took closes the field, toasts the server's line and rebuilds. Advisory also
                // closes and rebuilds but is red unless the server kept exactly the typed name.
                // Any other result keeps the field open with the draft for another try.
                if (a.Result == Nexus.NameResult.Took)
                {
                    Play("confirm"); Haptics.Buzz(12);
                    Toast(a.Line);
                    CloseRename();
                    After();
                }
                else if (a.Result == Nexus.NameResult.Advisory)
                {
                    // the server kept a name: it only counts as held when it is the one typed
                    bool kept = string.Equals(a.Name, want, StringComparison.Ordinal);
                    Play(kept ? "toggle" : "error");
                    Toast(a.Line, !kept);
                    CloseRename();
                    After();
                }
                else { Play("error"); Toast(a.Line, true); }
            }
            catch (Exception e) { Debug.LogError("[OPERATOR] rename: " + e); Play("error"); Toast("THE RENAME HIT A SNAG - NOTHING CHANGED HERE", true); }
            finally { _busy = false; }
        }

        // WEAR it, or take it off (the empty id clears the slot)
        static void WearNow(Wear it)
        {
            // Toggles the item: a worn item is taken off by equipping the empty id in its slot.
            if (_store == null || it == null) return;
            bool on = !it.On;
            // The store write, the look update and the online uplink share one try; on a failure
            // the method returns before the toast and After, so the snapshot stays as it was.
            try
            {
                _store.Equip(it.Kind, on ? it.Id : "");
                var equipped = MarketSheet.Equipped;                                   // the market's hook or the mirror - one route either way
                if (equipped != null) equipped(it.Kind, on ? it.Id : "");
                else PageLooks.Mirror(it.Kind, on ? it.Id : "");
                if (_online) Nexus.UplinkStateSoon();                                  // the worn look rides up to the account
            }
            catch (Exception e) { Debug.LogError("[OPERATOR] wear " + it.Id + ": " + e); Play("error"); Toast("THE WARDROBE COULD NOT BE SAVED", true); return; }
            // After rebuilds the snapshot so the halo moves to the newly worn chip.
            Play(on ? "equip" : "toggle"); Haptics.Buzz(8);
            Toast(on ? it.Name + " EQUIPPED" : it.Name + " TAKEN OFF");
            After();
        }

        // SYNC: one ask in flight; the answer becomes the toast
        static async void SyncNow()
        {
            // Set before the await so further taps return at once; the finally clears it even when
            // the sync throws.
            if (_syncAsked) return;
            _syncAsked = true;
            Play("toggle");
            string line;
            try { line = await Nexus.Sync(); } catch (Exception e) { Debug.LogError("[OPERATOR] sync: " + e); line = "THE SYNC HIT A SNAG - SEE THE LOG"; } finally { _syncAsked = false; }
            // The answer is dropped when the file closed or the store was released during the
            // wait.
            if (_store == null || !Visible) return;                              // the scene left under us
            if (line != null)
            {
                // A returned line is shown as is; only these two exact lines count as prompts, any
                // other text is shown in red.
                bool bad = line != "SWITCH TO ONLINE TO SYNC" && line != "A SYNC IS RUNNING - ONE MOMENT";  // those lines are prompts, not faults
                Play(bad ? "error" : "toggle");
                Toast(line, bad);
                return;
            }
            // A null line means the sync ran, and the result comes from Nexus state. Skewed is
            // checked before Online so an update gets its own message.
            if (Nexus.State == Nexus.St.Skewed) { Play("error"); Toast("THE SERVER IS BEING UPDATED - TRY LATER", true); }
            else if (Nexus.State != Nexus.St.Online) { Play("error"); Toast("NO CONNECTION - TRY AGAIN SOON", true); }
            else if (Nexus.Banner != null) { Play("error"); Toast("SAVED - WITH A WARNING (SEE THE BANNER)", true); }
            else { Play("confirm"); Toast("SAVED ONLINE - " + N(Nexus.Bits) + " BITS"); }
        }

        // SIGN OUT: the lives go up first (Nexus.SignOut), then the archive scene reopens on this phone's own archive
        static async void SignOutNow()
        {
            // The feedback plays before the wait; a throwing sign-out is only logged and the
            // Archive scene still reloads, unless the store was released meanwhile.
            Play("confirm"); Haptics.Buzz(12);
            Debug.Log("[OPERATOR] SIGN OUT -- the lives go up first, then this phone's offline archive opens");
            try { await Nexus.SignOut(); } catch (Exception e) { Debug.LogError("[OPERATOR] sign out: " + e); }
            if (_store == null) return;                            // the scene left under us - nowhere left to land
            SceneManager.LoadScene("Archive");
        }

        // the switch itself: the account picks the archive, then the archive scene reloads
        static void SwitchNow()
        {
            // Reads the side chosen at the tap. On a throw the switch flags are cleared so the
            // file unlocks and shows a red toast; on success the Archive scene reloads.
            bool online = _switchTo;
            Debug.Log("[OPERATOR] the archive switch -> " + (online ? "ONLINE" : "OFFLINE"));
            try { Nexus.UseOnline(online); }
            catch (Exception e)
            {
                Debug.LogError("[OPERATOR] the switch: " + e);
                _switching = false; _switchSent = false;
                Play("error"); Toast("THE SWITCH HIT A SNAG - SEE THE LOG", true);
                return;
            }
            SceneManager.LoadScene("Archive");
        }

        /// <summary>
        /// _draft is the name being typed; _initialsOn lights the picker's INITIALS row;
        /// _fileScroll holds the file's offset while the picker is open.
        /// </summary>
        static string _draft = "";
        static bool _renaming, _focusName, _picking, _initialsOn;
        static float _fileScroll;      // the file's own offset, held while the picker is open
        static readonly List<PickRow> _pick = new List<PickRow>();
        /// <summary>
        /// Kept across Show and Hide, so reopening the file returns to its last scroll position.
        /// </summary>
        static readonly ScrollKeep _keep = new ScrollKeep();     // the file's kept scroll: a re-opened file restores its place

        // ========================================================================================
        // the FILE
        // ========================================================================================

        static string _account = "", _accountHead = "";   // the account card: head = the masked login OR the plain word

        /// <summary>
        /// Each section advances y by its full height whether or not it was drawn, so the order
        /// here is the order on screen and the content height stays right.
        /// </summary>
        static void DrawFile(ref float y, float w, float s, Palette P)
        {
            DrawIdentity(ref y, w, s, P);
            Section(ref y, w, "THE RECORD", s, P);
            StatGrid(ref y, w, s, P, _record, UiSchema.OperatorRecord);
            Section(ref y, w, "THE VALE", s, P);
            StatGrid(ref y, w, s, P, _vale, UiSchema.OperatorVale);
            Section(ref y, w, "RAREST HOLDINGS", s, P);
            DrawHoldings(ref y, w, s, P);
            Section(ref y, w, "WEAR", s, P);
            DrawWear(ref y, w, s, P);
            Section(ref y, w, "ACCOUNT", s, P);
            DrawAccount(ref y, w, s, P);
        }

        /// <summary>
        /// A teal title with a thin rule under its bottom edge; off-screen titles cost no draws but
        /// still advance y.
        /// </summary>
        static void Section(ref float y, float w, string title, float s, Palette P)
        {
            float h = UIKit.LineH(_sec) + 6f * s;
            Rect r = UiLayout.Place(UiSchema.OperatorSection, new Rect(2f * s, y, w - 4f * s, h), UiAnchor.TopLeft);
            if (!Off(r.y, r.height))
            {
                Fit(new Rect(r.x, r.y, r.width, r.height - 3f * s), title, _sec, P.Teal);
                if (Event.current.type == EventType.Repaint)
                {
                    Color old = GUI.color;
                    GUI.color = A(P.Line, 0.8f * old.a);
                    GUI.DrawTexture(new Rect(r.x, r.yMax - 2f * s, r.width, Mathf.Max(1f, 1f * s)), Texture2D.whiteTexture);
                    GUI.color = old;
                }
            }
            y += r.height + 6f * s;
        }

        // the identity card: picture, name line, day, the account strip, SET PICTURE / RENAME and the rename field
        static void DrawIdentity(ref float y, float w, float s, Palette P)
        {
            // All heights are summed before the card is placed so it grows when a title chip or
            // the rename row is shown. At scale 1 with a 60 px text block the top row is max(72,
            // 60) = 72 and the picture fills it.
            float pad = 12f * s, pic = 72f * s;
            float nameH = _title.Length > 0 ? CuratorLine.NameH + CuratorLine.TitleChipHeight() + 2f * s : CuratorLine.NameH;
            float dayH = UIKit.LineH(_small) + 4f * s;
            float textH = nameH + 6f * s + dayH;
            float topH = Mathf.Max(pic, textH);
            float bh = Mathf.Max(38f * s, UIKit.LineH(UIKit.Btn) + 14f * s);
            float fh = Mathf.Max(40f * s, UIKit.LineH(_field) + 14f * s);
            float stripH = StripH(s);
            float renameH = _renaming ? 8f * s + fh + 4f * s + UIKit.LineH(_small) : 0f;
            float total = pad + topH + 10f * s + stripH + 10f * s + bh + renameH + pad;
            Rect card = UiLayout.Place(UiSchema.OperatorCard, new Rect(0f, y, w, total), UiAnchor.TopLeft);
            // y moves past the card before the off-screen check, so skipping the draw never shifts
            // the sections below.
            y += card.height + 12f * s;
            if (Off(card.y, card.height)) return;
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(card, P.Deep, P.Border, UiSchema.OperatorCard, 14f, 2f, 0f, 0f);

            // The picture is centred vertically within the top row's height.
            Rect picR = UiLayout.Place(UiSchema.OperatorPicture,
                new Rect(card.x + pad, card.y + pad + (topH - pic) / 2f, pic, pic), UiAnchor.TopLeft);
            OperatorAvatar.Draw(picR, UiSchema.OperatorPicture, _initials, _initBig, P, 3f);

            // A sigil reserves a 30 scaled pixel square at the right and narrows the name column
            // by that plus a 6 px gap.
            float sig = _sigil.Length > 0 ? 30f * s : 0f;
            float tx = picR.xMax + 12f * s;
            // The name column never drops below 20 scaled pixels, even on a very narrow frame.
            float tw = Mathf.Max(20f * s, card.xMax - pad - tx - (sig > 0f ? sig + 6f * s : 0f));
            float ty = card.y + pad + (topH - textH) / 2f;
            if (sig > 0f && Event.current.type == EventType.Repaint)
                UIKit.Glyph(new Rect(card.xMax - pad - sig, card.y + pad + (topH - sig) / 2f, sig, sig),
                    PageLooks.GlyphOf(_sigil), PageLooks.ColOf(_sigil, P.Scene), 12f);
            CuratorLine.Draw(new Rect(tx, ty, tw, nameH), _name, _title, _badge, P, UiSchema.OperatorTitleChip);
            Fit(new Rect(tx, ty + nameH + 6f * s, tw, dayH), _day, _small, P.Gold);

            float sy = card.y + pad + topH + 10f * s;
            DrawStrip(new Rect(card.x + pad, sy, card.width - 2f * pad, stripH), s, P);

            float by = sy + stripH + 10f * s;
            // SET PICTURE and RENAME split the row in two equal halves with an 8 px gap.
            float half = (card.width - 2f * pad - 8f * s) / 2f;
            if (Btn(UiLayout.Place(UiSchema.OperatorSetPicture, new Rect(card.x + pad, by, half, bh), UiAnchor.TopLeft), "SET PICTURE", UIKit.Btn))
                _act = Act.Picker;
            Rect rn = UiLayout.Place(UiSchema.OperatorRename, new Rect(card.x + pad + half + 8f * s, by, half, bh), UiAnchor.TopLeft);
            // Renaming needs online, not practice, and signed in; otherwise the half shows the
            // note saying why.
            if (_canRename)
            {
                if (Btn(rn, _renaming ? "CANCEL" : "RENAME", UIKit.Btn))
                    _act = _renaming ? Act.RenameCancel : Act.RenameOpen;
            }
            else Fit(new Rect(rn.x + 4f * s, rn.y, rn.width - 8f * s, rn.height), _renameNote, _smallC, P.Dim);

            if (_renaming)
            {
                // The field takes the row's width minus a fixed 92 px SAVE button and its gap.
                float fy = by + bh + 8f * s, saveW = 92f * s;
                Rect field = UiLayout.Place(UiSchema.OperatorField,
                    new Rect(card.x + pad, fy, card.width - 2f * pad - saveW - 8f * s, fh), UiAnchor.TopLeft);
                NameField(field, P, s);
                if (Btn(new Rect(field.xMax + 8f * s, fy, saveW, fh), "SAVE", UIKit.BtnPri))
                    _act = Act.RenameSave;
                Fit(new Rect(card.x + pad, fy + fh + 4f * s, card.width - 2f * pad, UIKit.LineH(_small)),
                    "NAMES: 3-16 LETTERS, NUMBERS, _ . -  -  IT MUST NOT BE TAKEN", _small, P.Dim);
            }
        }

        /// <summary>
        /// The strip's inner height is at least 34 scaled pixels or a button line plus 10, and 12
        /// more covers its 6 px padding top and bottom; a 20 px line at scale 1 gives 34 + 12 = 46.
        /// </summary>
        static float StripH(float s) => Mathf.Max(34f * s, UIKit.LineH(UIKit.Btn) + 10f * s) + 12f * s;

        // the account strip: the mode chip (+ SIGN IN) when offline or in practice, else switch | sync | sign out
        static void DrawStrip(Rect r0, float s, Palette P)
        {
            // Three layouts: practice shows the chip with the back-after-the-tour line; signed out
            // shows the chip and SIGN IN; signed in shows the switch, SYNC and SIGN OUT.
            Rect r = UiLayout.Place(UiSchema.OperatorAccountStrip, r0, UiAnchor.TopLeft);
            bool repaint = Event.current.type == EventType.Repaint;
            if (repaint)
                UIKit.DrawPanel(r, A(P.Surface, 0.55f), A(P.Line, 0.9f), UiSchema.OperatorAccountStrip, 10f, 1.2f, 0f, 0f);
            float pad = 6f * s;
            float x = r.x + pad, y = r.y + pad;
            float iw = Mathf.Max(8f * s, r.width - 2f * pad);
            float ih = Mathf.Max(8f * s, r.height - 2f * pad);
            float gap = 6f * s;

            if (_practice || !_signedIn)
            {
                // In practice SIGN IN takes no room; otherwise it takes 46% of the inner width, at
                // most 160 scaled pixels, and the chip is squeezed to what remains.
                float signW = _practice ? 0f : Mathf.Min(iw * 0.46f, 160f * s);
                float chipH = Mathf.Min(ih, UIKit.LineH(_smallC) + 8f * s);
                Rect chip = UiLayout.Place(UiSchema.OperatorMode,
                    new Rect(x, y + (ih - chipH) / 2f, Mathf.Max(8f * s, Mathf.Min(_modeW, iw - signW - (signW > 0f ? gap : 0f))), chipH), UiAnchor.TopLeft);
                if (repaint) UIKit.DrawPanel(chip, _modeFill, _modeRim, UiSchema.OperatorMode, 6f, 1.5f, 0f, 0f);
                Fit(new Rect(chip.x + 4f * s, chip.y, chip.width - 8f * s, chip.height), _mode, _smallC, _modeInk);
                if (_practice)
                {
                    Fit(new Rect(chip.xMax + 10f * s, y, Mathf.Max(8f * s, x + iw - chip.xMax - 10f * s), ih), STRIP_PRACTICE, _small, P.Dim);
                    return;
                }
                Rect signIn = UiLayout.Place(UiSchema.OperatorSignIn, new Rect(x + iw - signW, y, signW, ih), UiAnchor.TopLeft);
                if (Btn(signIn, "SIGN IN", UIKit.BtnPri)) _act = Act.SignIn;
                Plain.Act(signIn, 0.7f);
                return;
            }

            // The signed-in row splits 44% switch, 22% sync and the rest for sign-out after two
            // gaps: 400 px inner at scale 1 gives 176, 88 and 124.
            float switchW = Mathf.Round(iw * 0.44f), syncW = Mathf.Round(iw * 0.22f);
            float outW = Mathf.Max(8f * s, iw - switchW - syncW - 2f * gap);
            Rect sw = UiLayout.Place(UiSchema.OperatorSwitch, new Rect(x, y, switchW, ih), UiAnchor.TopLeft);
            // ONLINE is the left half, OFFLINE the right; the lit inset marks the store's current
            // mode.
            float halfW = Mathf.Round(sw.width / 2f);
            Rect onR = new Rect(sw.x, sw.y, halfW, sw.height);
            Rect offR = new Rect(sw.x + halfW, sw.y, sw.width - halfW, sw.height);
            if (repaint)
            {
                UIKit.DrawPanel(sw, A(P.Deep, 0.95f), P.Line, UiSchema.OperatorSwitch, 8f, 1.5f, 0f, 0f);
                Rect lit = _online ? onR : offR;
                UIKit.DrawPanel(new Rect(lit.x + 3f * s, lit.y + 3f * s, lit.width - 6f * s, lit.height - 6f * s), _modeFill, _modeRim, 6f, 1.5f, 0f, 0f);
            }
            Fit(new Rect(onR.x + 4f * s, onR.y, onR.width - 8f * s, onR.height), _switching && _switchTo ? "SWITCHING..." : "ONLINE", _seg, _online ? TEAL_C : P.Dim);
            Fit(new Rect(offR.x + 4f * s, offR.y, offR.width - 8f * s, offR.height), _switching && !_switchTo ? "SWITCHING..." : "OFFLINE", _seg, _online ? P.Dim : AMBER);
            // Tapping the half that is not lit asks for a switch; tapping the lit half only
            // confirms the current mode.
            if (Tap(_online ? offR : onR)) _act = Act.Switch;
            if (Tap(_online ? onR : offR)) _act = Act.SwitchSame;

            Rect sync = UiLayout.Place(UiSchema.OperatorSync, new Rect(x + switchW + gap, y, syncW, ih), UiAnchor.TopLeft);
            Color old = GUI.color;
            // Offline the SYNC button is drawn at half alpha but stays tappable; SyncNow turns the
            // answer into a toast.
            if (!_online) GUI.color = new Color(old.r, old.g, old.b, old.a * 0.5f);
            if (Btn(sync, _online && (_syncAsked || Nexus.Syncing) ? "SYNCING..." : "SYNC", UIKit.Btn)) _act = Act.Sync;
            GUI.color = old;

            // The armed SURE? label reverts on its own once 3.5 s pass without a second tap.
            if (_signOutArmed && Time.unscaledTime - _armT > 3.5f) _signOutArmed = false;
            if (Btn(UiLayout.Place(UiSchema.OperatorSignOut, new Rect(x + iw - outW, y, outW, ih), UiAnchor.TopLeft),
                    Nexus.SigningOut ? "SIGNING OUT..." : _signOutArmed ? "SURE?" : "SIGN OUT", _signOutArmed ? UIKit.BtnPri : UIKit.Btn))
                _act = Act.SignOut;
        }

        // a three-column grid of figures
        static void StatGrid(ref float y, float w, float s, Palette P, List<Stat> stats, UiPanel panel)
        {
            // Rows round up: 9 stats make 3 full rows, 7 make 3 rows with one cell in the last.
            // Cell i sits in column i % 3 and row i / 3.
            const int cols = 3;
            int n = stats.Count, rows = (n + cols - 1) / cols;
            float pad = 8f * s, gap = 6f * s;
            float cellH = 8f * s + UIKit.LineH(_num) + 2f * s + UIKit.LineH(_lbl) + 8f * s;
            float h = pad + rows * cellH + Mathf.Max(0, rows - 1) * gap + pad;
            Rect box = UiLayout.Place(panel, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            y += box.height + 12f * s;
            if (Off(box.y, box.height)) return;
            bool repaint = Event.current.type == EventType.Repaint;
            if (repaint) UIKit.DrawPanel(box, P.Deep, P.Line, panel, 12f, 1.5f, 0f, 0f);
            float cw = (box.width - 2f * pad - (cols - 1) * gap) / cols;
            for (int i = 0; i < n; i++)
            {
                Rect cell = new Rect(box.x + pad + i % cols * (cw + gap), box.y + pad + i / cols * (cellH + gap), cw, cellH);
                if (Off(cell.y, cell.height)) continue;
                Rect c = UiLayout.Place(UiSchema.OperatorStat, cell, UiAnchor.TopLeft);
                // Cells carry no taps, so only repaint events need to reach them.
                if (!repaint) continue;
                Stat st = stats[i];
                UIKit.DrawPanel(c, P.Surface, A(P.Line, 0.9f), UiSchema.OperatorStat, 10f, 1.2f, 0f, 0f);
                Fit(new Rect(c.x + 4f * s, c.y + 8f * s, c.width - 8f * s, UIKit.LineH(_num)), st.Value, _num, HueOf(st.Hue, P));
                Fit(new Rect(c.x + 4f * s, c.y + 10f * s + UIKit.LineH(_num), c.width - 8f * s, UIKit.LineH(_lbl)), st.Label, _lbl, P.Dim);
            }
        }

        // the three rarest buddies; a tap opens the buddy's card
        static void DrawHoldings(ref float y, float w, float s, Palette P)
        {
            // With no buddies the section becomes a note instead of an empty row.
            if (_hold.Count == 0)
            {
                Note(ref y, w, s, P, UiSchema.OperatorHolding, "NO BUDDIES YET - TAP SYNTH TO FIND YOUR FIRST");
                return;
            }
            float gap = 8f * s;
            // The row is always split into three columns, so one or two holdings keep the same
            // card size and leave the rest empty.
            float cw = (w - 2f * gap) / 3f;
            // The still plate is square, as wide as the card less its padding.
            float still = cw - 12f * s;
            float ch = 6f * s + still + 6f * s + UIKit.LineH(_buddyS) + UIKit.LineH(_smallC) + 8f * s;
            float rowH = ch;
            bool repaint = Event.current.type == EventType.Repaint;
            for (int i = 0; i < _hold.Count; i++)
            {
                Holding h = _hold[i];
                Rect r = UiLayout.Place(UiSchema.OperatorHolding, new Rect(i * (cw + gap), y, cw, ch), UiAnchor.TopLeft);
                // The row height follows the tallest placed card, since UiLayout may resize a
                // placed card.
                rowH = Mathf.Max(rowH, r.yMax - y);
                if (Off(r.y, r.height)) continue;
                // The tier is clamped to 0..7 before it indexes the rarity colours.
                Color ring = P.Rar[Mathf.Clamp(h.Tier, 0, 7)];
                if (repaint)
                {
                    UIKit.DrawPanel(r, P.Deep, ring, UiSchema.OperatorHolding, 12f, 2f, 0f, 0f);
                    Rect plate = new Rect(r.x + 6f * s, r.y + 6f * s, r.width - 12f * s, r.width - 12f * s);
                    UIKit.DrawPanel(plate, STILL_BG, ring, 9f, 2.5f, 0f, 0f);
                    Texture2D tex = Still != null ? Still(h.Id) : null;
                    if (tex != null) GUI.DrawTexture(new Rect(plate.x + 3f * s, plate.y + 3f * s, plate.width - 6f * s, plate.height - 6f * s), tex, ScaleMode.ScaleAndCrop);
                    float ny = plate.yMax + 6f * s;
                    FitRaw(new Rect(r.x + 6f * s, ny, r.width - 12f * s, UIKit.LineH(_buddyS)), h.Name, _buddyS, ring, h.W);
                    Fit(new Rect(r.x + 4f * s, ny + UIKit.LineH(_buddyS), r.width - 8f * s, UIKit.LineH(_smallC)), h.Line, _smallC, P.Dim);
                }
                // Tapping a card opens that buddy's card; Do hands it the full deck to flip
                // through.
                if (Tap(r)) { _act = Act.Card; _actArg = h.Id; }
            }
            y += rowH + 12f * s;
        }

        // the wardrobe: titles and badges held, each a chip to wear or take off
        static void DrawWear(ref float y, float w, float s, Palette P)
        {
            // With neither titles nor badges held the whole wardrobe becomes a single note.
            if (_titles.Count == 0 && _badges.Count == 0)
            {
                Note(ref y, w, s, P, UiSchema.OperatorWear, "NO TITLES OR BADGES YET - EARN THEM IN THE CIRCUIT OR FIND THEM IN THE MARKET");
                return;
            }
            float pad = 10f * s, gap = 6f * s, ch = CuratorLine.TitleChipHeight();
            float inner = w - 2f * pad, headH = UIKit.LineH(_lbl);
            // Both flow heights are found first so the box is placed at its final size before
            // either list is drawn.
            float titlesH = FlowH(_titles, inner, ch, gap), badgesH = FlowH(_badges, inner, ch, gap);
            float h = pad + headH + 4f * s + titlesH + 10f * s + headH + 4f * s + badgesH + pad;
            Rect box = UiLayout.Place(UiSchema.OperatorWear, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            y += box.height + 12f * s;
            if (Off(box.y, box.height)) return;
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(box, P.Deep, P.Line, UiSchema.OperatorWear, 12f, 1.5f, 0f, 0f);
            float x = box.x + pad, cy = box.y + pad;
            Fit(new Rect(x, cy, inner, headH), _titlesHead, _lbl, P.Gold);
            cy += headH + 4f * s;
            Flow(_titles, x, cy, inner, ch, gap, s, P);
            cy += titlesH + 10f * s;
            Fit(new Rect(x, cy, inner, headH), _badgesHead, _lbl, P.Green);
            cy += headH + 4f * s;
            Flow(_badges, x, cy, inner, ch, gap, s, P);
        }

        /// <summary>
        /// Mirrors Flow's wrapping to size the box. For 300 px inner width, three 120 px chips and
        /// a 6 px gap: the second chip fits (126 + 120 = 246), the third would reach 372, so it
        /// wraps and the height is two chip lines plus one gap. An empty list reserves one small
        /// line for NONE HELD YET.
        /// </summary>
        static float FlowH(List<Wear> l, float inner, float ch, float gap)
        {
            if (l.Count == 0) return UIKit.LineH(_small);
            float run = 0f;
            int lines = 1;
            foreach (Wear it in l)
            {
                // A chip wider than the row is clamped to the row width, so it takes a line of its
                // own instead of spilling out.
                float cw = Mathf.Min(it.W, inner);
                if (run > 0f && run + cw > inner) { lines++; run = 0f; }
                run += cw + gap;
            }
            return lines * ch + (lines - 1) * gap;
        }

        /// <summary>
        /// Must wrap exactly as FlowH does, or chips would fall outside the box FlowH sized.
        /// </summary>
        static void Flow(List<Wear> l, float x0, float y0, float inner, float ch, float gap, float s, Palette P)
        {
            if (l.Count == 0)
            {
                Fit(new Rect(x0, y0, inner, UIKit.LineH(_small)), "NONE HELD YET", _small, P.Dim);
                return;
            }
            float run = 0f, cy = y0;
            bool repaint = Event.current.type == EventType.Repaint;
            foreach (Wear it in l)
            {
                float cw = Mathf.Min(it.W, inner);
                if (run > 0f && run + cw > inner) { run = 0f; cy += ch + gap; }
                Rect slot = new Rect(x0 + run, cy, cw, ch);
                run += cw + gap;
                if (Off(slot.y, slot.height)) continue;
                Rect r = UiLayout.Place(UiSchema.OperatorWearChip, slot, UiAnchor.TopLeft);
                if (repaint)
                {
                    // A worn item gets a teal halo 2.5 scaled pixels larger on every side.
                    if (it.On)
                        UIKit.DrawPanel(new Rect(r.x - 2.5f * s, r.y - 2.5f * s, r.width + 5f * s, r.height + 5f * s), A(P.Teal, 0.12f), P.Teal, 9f, 2f, 6f, 0f);
                    // Titles use the shared title chip; badges draw their own panel tinted by
                    // their colour, with piece art or, when none is drawn, the glyph.
                    if (it.Kind == "title")
                        CuratorLine.TitleChip(r, it.Name, UiSchema.OperatorWearChip);
                    else
                    {
                        Color col = PageLooks.ColOf(it.Id, P.Green);
                        UIKit.DrawPanel(r, Color.Lerp(P.Deep, col, 0.12f), it.On ? col : Color.Lerp(P.Line, col, 0.45f), UiSchema.OperatorWearChip, 6f, 1.5f, 0f, 0f);
                        float g = r.height * 0.72f;
                        Rect art = new Rect(r.x + 6f * s, r.y + (r.height - g) / 2f, g, g);
                        if (!PageLooks.DrawPieceArt(art, it.Id) && !string.IsNullOrEmpty(it.Glyph))
                            UIKit.Glyph(art, it.Glyph, col, it.On ? 8f : 0f);
                        Fit(new Rect(r.x + 10f * s + g, r.y, r.width - 14f * s - g, r.height), it.Name, _chipTxt, it.On ? col : P.Ink);
                    }
                }
                // Tapping a chip toggles it; the chosen Wear is kept for Do because _actArg
                // carries only a string.
                if (Tap(r)) { _act = Act.Wear; _actWear = it; }
            }
        }

        // the account card: the login (or the plain word), its line, and SETTINGS
        static void DrawAccount(ref float y, float w, float s, Palette P)
        {
            // The account text's wrapped height is cached; it is measured again only when the
            // width moves by more than half a pixel or the text version changes, and Styles and
            // Snapshot reset _accW to force it.
            float btnW = 124f * s;
            float tw = w - 24f * s - btnW - 12f * s;
            if (Mathf.Abs(tw - _accW) > 0.5f || _accTxt != Txt.Version)
            {
                _accW = tw;
                _accTxt = Txt.Version;
                _accH = UIKit.TextH(_val, _account, tw);
            }
            float bodyH = _accH;
            // The card is at least 48 scaled pixels tall so the SETTINGS button always fits.
            float h = Mathf.Max(48f * s, 8f * s + UIKit.LineH(_row) + 2f * s + bodyH + 8f * s);
            Rect box = UiLayout.Place(UiSchema.OperatorAccount, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            y += box.height + 12f * s;
            if (Off(box.y, box.height)) return;
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(box, P.Deep, P.Line, UiSchema.OperatorAccount, 12f, 1.5f, 0f, 0f);
            Rect head = new Rect(box.x + 12f * s, box.y + 8f * s, tw, UIKit.LineH(_row));
            // An email head goes through FitRaw so no spaced-caps styling is applied to it; the
            // plain words use Fit.
            if (_accountRaw) FitRaw(head, _accountHead, _row, P.Ink, _accountHeadW);
            else Fit(head, _accountHead, _row, P.Ink);
            Label(new Rect(box.x + 12f * s, box.y + 10f * s + UIKit.LineH(_row), tw, bodyH), _account, _val, P.Dim);
            // SETTINGS is centred vertically in the card, on its right edge.
            if (Btn(new Rect(box.xMax - btnW - 12f * s, box.y + (box.height - 38f * s) / 2f, btnW, 38f * s), "SETTINGS >", UIKit.Btn))
                _act = Act.Sys;
        }

        /// <summary>
        /// A panel sized to its wrapped text, used where a section has nothing to list; its text
        /// height is measured on every call.
        /// </summary>
        static void Note(ref float y, float w, float s, Palette P, UiPanel panel, string text)
        {
            float th = UIKit.TextH(_val, text, w - 24f * s);
            Rect box = UiLayout.Place(panel, new Rect(0f, y, w, th + 20f * s), UiAnchor.TopLeft);
            y += box.height + 12f * s;
            if (Off(box.y, box.height)) return;
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(box, P.Deep, P.Line, panel, 12f, 1.5f, 0f, 0f);
            Label(new Rect(box.x + 12f * s, box.y + 10f * s, box.width - 24f * s, th), text, _val, P.Dim);
        }

        /// <summary>
        /// Whole numbers with invariant thousands separators: 12345 becomes "12,345".
        /// </summary>
        static string N(int v) => v.ToString("N0", CultureInfo.InvariantCulture);
        /// <summary>
        /// Trims and keeps the first two characters, uppercased: " nova " gives "NO", "Q" gives
        /// "Q", and a null, empty or blank name falls back to OPERATOR, giving "OP".
        /// </summary>
        public static string Initials(string name)          // the first TWO letters, uppercased; never empty
        {
            string n = string.IsNullOrEmpty(name) ? NAME_DEFAULT : name.Trim();
            if (n.Length == 0) n = NAME_DEFAULT;
            return (n.Length > 2 ? n.Substring(0, 2) : n).ToUpperInvariant();
        }

        // ========================================================================================
        // the snapshot
        // ========================================================================================

        static void Snapshot()
        {
            // The whole build sits in one try, so a throwing read stops it with a red toast while
            // the file stays open on whatever was filled before the throw.
            try
            {
            // ---- the mode and the naming rights
            _online = _store.ServerLedger;
            _practice = _store.IsPractice;
            _signedIn = Nexus.SignedIn;
            // Renaming needs all three: the server ledger, no practice and a signed-in account.
            _canRename = _online && !_practice && _signedIn;
            // The account's name is used only online and when non-empty; offline the file always
            // shows OPERATOR.
            _name = _online && Nexus.Name.Length > 0 ? Nexus.Name : NAME_DEFAULT;
            _initials = Initials(_name);
            _title = PageLooks.Title;
            _badge = PageLooks.Badge;
            _sigil = PageLooks.Sigil;

            // Precedence: practice first, then signed out, then the store's mode.
            _mode = _practice ? "PRACTICE" : !_signedIn ? "PLAYING OFFLINE" : _online ? "ONLINE" : "OFFLINE";
            bool live = _online && !_practice;                        // the lit ink: teal online, amber otherwise
            _modeInk = live ? TEAL_C : AMBER;
            _modeFill = live ? new Color(0.0941176f, 0.4313725f, 0.4705882f, 0.25f) : new Color(0.4705882f, 0.3294118f, 0.0941176f, 0.22f);
            _modeRim = live ? new Color(0.2235294f, 0.8470588f, 0.8784314f, 1f) : new Color(0.5411765f, 0.4156863f, 0.1803922f, 1f);
            // The note tells the player what renaming needs; empty when renaming is allowed.
            _renameNote = _practice ? "PRACTICE" : _canRename ? ""
                : Nexus.SignedIn ? "GO ONLINE TO RENAME" : "SIGN IN TO RENAME";

            CircuitFacts f = _store.Facts();
            // The day count is the signal streak, shown as 0 when it is negative.
            _day = "DAY " + Math.Max(0, f.SignalStreak).ToString(CultureInfo.InvariantCulture);

            // ---- tonight's record: the server's books when known online, else the local book on this phone
            int have = _store.Count, cap = _store.Capacity;
            // Online with a known record the server's wins and losses are shown, otherwise the
            // counts kept on this phone.
            bool booksFresh = _online && Nexus.RecordKnown;
            int won = booksFresh ? Nexus.Wins : _store.BattlesWon();
            int lost = booksFresh ? Nexus.Losses : _store.BattlesLost();
            // Rounded to a whole percent with .NET's default round-half-to-even: 7 won, 3 lost
            // shows 70%; 1 won, 7 lost gives 12.5 and shows 12%; with no battles it shows "-".
            string rate = won + lost > 0 ? Math.Round(100.0 * won / (won + lost)).ToString("0", CultureInfo.InvariantCulture) + "%" : "-";
            // When the facts carry no wall total, 210 is used as the denominator.
            int fill = f.WallFilled, total = f.WallTotal > 0 ? f.WallTotal : 210;

            _record.Clear();
            // The last argument picks the value's ink through HueOf; 0 is the plain ink.
            Add(_record, N(have) + " / " + N(cap), "BUDDIES", 1);
            Add(_record, N(_store.Feat("scans")), "RECOVERED", 0);
            Add(_record, N(won), "WINS", 2);
            Add(_record, N(lost), "LOSSES", 3);
            Add(_record, rate, "WIN RATE", 4);
            Add(_record, N(f.SurvivalBest), "BEST SURVIVAL", 0);
            Add(_record, N(f.Claimed) + " / " + N(Commendations.All.Count), "COMMENDATIONS", 0);
            Add(_record, N(fill) + " / " + N(total), "THE WALL", 0);
            Add(_record, N(_store.Bits), "BITS", 5);

            // ---- The Vale - the buddy-free figures
            _vale.Clear();
            Add(_vale, N(f.Num("valesFounded")), "VALES FOUNDED", 0);
            Add(_vale, N(f.Num("residentsEver")), "RESIDENTS EVER", 0);
            Add(_vale, N(f.Num("elders")), "ELDERS", 0);
            Add(_vale, N(f.Num("handFed")), "HAND-FED", 0);
            Add(_vale, N(f.Num("wordsSpoken")), "WORDS SPOKEN", 0);
            Add(_vale, N(f.Num("liftedCalm")), "LIFTED CALM", 0);
            Add(_vale, N(f.Num("builtStructures")), "STRUCTURES BUILT", 0);

            // ---- buddies held + rarest in hand (rarity, then newest, then id)
            Dictionary<string, string> nicks = Nicks();
            // Sorted by rarity index, highest first, then by earlier AddedAt, then by id in
            // ordinal order, so ties always come out the same way.
            List<EntityRow> rows = _store.All().OrderByDescending(r => ArchiveTheme.RarityIndex(r.Rarity))
                .ThenBy(r => r.AddedAt).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
            _deck.Clear(); _hold.Clear();
            // Every buddy goes into the deck; only the first three become holdings.
            foreach (EntityRow r in rows) _deck.Add(r.Id);      // the whole board - the card's flip-through walks it
            for (int i = 0; i < rows.Count && i < 3; i++)
            {
                EntityRow r = rows[i];
                _hold.Add(new Holding
                {
                    Id = r.Id,
                    Name = nicks.TryGetValue(r.Id, out var nick) ? nick : BuddyName.Upper(r),
                    Tier = ArchiveTheme.RarityIndex(r.Rarity),
                    Line = (r.Rarity ?? "").ToUpperInvariant() + "  -  " + (r.FormFactor ?? "").ToUpperInvariant()
                });
            }

            // ---- the wardrobe: the free pieces plus the bought pieces in hand
            var owned = new HashSet<string>(_store.OwnedPieces(), StringComparer.Ordinal);
            // An item is listed when it is free or among the pieces the store owns; it is marked
            // worn when its id equals the current title or badge.
            _titles.Clear(); _badges.Clear();
            foreach (CosItem it in Cosmetics.OfKind("title"))
                if (Wardrobe.IsFree(it.Id) || owned.Contains(it.Id))
                    _titles.Add(new Wear { Id = it.Id, Kind = "title", Name = NameOf(it), On = it.Id == _title });
            foreach (CosItem it in Cosmetics.OfKind("badge"))
                if (Wardrobe.IsFree(it.Id) || owned.Contains(it.Id))
                    _badges.Add(new Wear { Id = it.Id, Kind = "badge", Name = NameOf(it), Glyph = PageLooks.GlyphOf(it.Id), On = it.Id == _badge });
            // The headers carry the count: three titles give "TITLES  -  3 HELD".
            _titlesHead = "TITLES  -  " + _titles.Count + " HELD";
            _badgesHead = "BADGES  -  " + _badges.Count + " HELD";
            // The rows were rebuilt without widths, so Measure must run again.
            _measured = -1f;

            // ---- the account line: the masked email OR the plain word, and the line under it
            _accountRaw = false;
            // Practice and signed-out players get a plain word as head; a signed-in account shows
            // its masked email, drawn raw, with a line that depends on the store's mode.
            if (_practice) { _accountHead = "PRACTICE"; _account = "practice buddies - yours come back after the tour"; }
            else if (!_signedIn) { _accountHead = "PLAYING OFFLINE"; _account = "playing on this phone - SIGN IN on your card to go online"; }
            else
            {
                _accountHead = Nexus.MaskedEmail;
                _accountRaw = true;
                _account = _online ? "your ONLINE buddies - kept safe with your account" : "this phone's OFFLINE buddies - the switch on your card goes online";
            }
            // The account text may have changed, so its cached wrap height is dropped.
            _accW = -1f;
            }
            catch (Exception e)
            {
                Debug.LogError("[OPERATOR] snapshot: " + e);                // a bad row never freezes the open file
                Toast("THE FILE COULD NOT READ THE ARCHIVE", true);
            }
        }

        /// <summary>
        /// Appends one stat cell with its value, label and hue index.
        /// </summary>
        static void Add(List<Stat> l, string v, string label, int hue) => l.Add(new Stat { Value = v, Label = label, Hue = hue });

        /// <summary>
        /// A non-empty page-looks name wins, then the item's own name, then its id.
        /// </summary>
        static string NameOf(CosItem it)                              // keyed by the id; a page-looks name wins
        {
            string kept = PageLooks.NameOf(it.Id);
            return kept.Length > 0 ? kept : it.Name ?? it.Id;
        }

        // nickname-else-name: ONE dictionary per build, never a storage read per row
        static Dictionary<string, string> Nicks()
        {
            // Decor rows with an empty nickname are skipped; when two rows share a seed, the later
            // one wins.
            var nicks = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (DecorRow d in _store.Decors())
                if (!string.IsNullOrEmpty(d.Nick)) nicks[d.Seed] = d.Nick;
            return nicks;
        }

        // a change landed: rebuild the snapshot and tell the host
        static void After()
        {
            // Rebuilds first so the host's Changed hook sees the new state; a throwing hook is
            // only logged.
            Snapshot();
            if (Changed != null) try { Changed(); } catch (Exception e) { Debug.LogError("[OPERATOR] changed hook: " + e); }
        }

        // ========================================================================================
        // the picker - PICK A PICTURE
        // ========================================================================================

        static void DrawPicker(ref float y, float w, float s, Palette P)
        {
            // The picker's layout: a back button, the intro text, the INITIALS row, then one row
            // per buddy, each advancing y even when off screen.
            float bh = Mathf.Max(38f * s, UIKit.LineH(UIKit.Btn) + 14f * s);
            if (!Off(y, bh) && Btn(new Rect(0f, y, Mathf.Min(w, 230f * s), bh), "< BACK TO THE FILE", UIKit.Btn))
                _act = Act.PickerBack;
            y += bh + 8f * s;

            // The intro's wrapped height is measured on every call, since its text changes with
            // BuildPick.
            float ih = UIKit.TextH(_val, _pickIntro, w - 8f * s);
            if (!Off(y, ih)) Label(new Rect(4f * s, y, w - 8f * s, ih), _pickIntro, _val, P.Dim);
            y += ih + 8f * s;

            float rowH = 42f * s;
            // A row is at least the 42 px plate plus 12, or tall enough for the name and line with
            // their padding.
            float rh = Mathf.Max(rowH + 12f * s, 8f * s + UIKit.LineH(_buddyS) + 2f * s + UIKit.LineH(_small) + 8f * s);
            // The IN USE column keeps a fixed width on every row so the text columns line up.
            float colW = 80f * s;                                    // the IN USE column - fixed so the bodies match
            bool repaint = Event.current.type == EventType.Repaint;

            // the INITIALS row - the first card, the way back to the initials
            Rect ir = UiLayout.Place(UiSchema.OperatorPickRow, new Rect(0f, y, w, rh), UiAnchor.TopLeft);
            if (!Off(ir.y, ir.height))
            {
                Rect plate = new Rect(ir.x + 8f * s, ir.y + (ir.height - rowH) / 2f, rowH, rowH);
                if (repaint)
                {
                    UIKit.DrawPanel(ir, P.Deep, _initialsOn ? P.Teal : P.Line, UiSchema.OperatorPickRow, 10f, _initialsOn ? 2f : 1.2f);
                    OperatorAvatar.Plate(plate, P, 2f);
                    // Set on every repaint because _initSm's colour is set elsewhere to the ring
                    // ink.
                    _initSm.normal.textColor = OperatorAvatar.InitialsInk(P);
                    UIKit.LabelRaw(plate, _initials, _initSm);
                }
                float tx = plate.xMax + 10f * s;
                float txW = Mathf.Max(8f * s, ir.xMax - tx - colW - 8f * s);
                Fit(new Rect(tx, ir.y + 8f * s, txW, UIKit.LineH(_buddyS)), "USE INITIALS", _buddyS, P.Ink);
                Fit(new Rect(tx, ir.y + 10f * s + UIKit.LineH(_buddyS), txW, UIKit.LineH(_small)), _initialsLine, _small, P.Dim);
                if (_initialsOn) Fit(new Rect(ir.xMax - colW - 6f * s, ir.y, colW, ir.height), "IN USE", _smallC, P.Teal);
                // An empty id stands for the initials in Pick.
                if (Tap(ir)) { _act = Act.Pick; _actArg = ""; }
            }
            y += ir.height + 6f * s;

            foreach (PickRow p in _pick)
            {
                Rect r = UiLayout.Place(UiSchema.OperatorPickRow, new Rect(0f, y, w, rh), UiAnchor.TopLeft);
                // y advances before the off-screen check, as in the file's sections.
                y += r.height + 6f * s;
                if (Off(r.y, r.height)) continue;
                Color ring = P.Rar[Mathf.Clamp(p.Tier, 0, 7)];
                Rect plate = new Rect(r.x + 8f * s, r.y + (r.height - rowH) / 2f, rowH, rowH);
                if (repaint)
                {
                    UIKit.DrawPanel(r, P.Deep, p.On ? P.Teal : P.Line, UiSchema.OperatorPickRow, 10f, p.On ? 2f : 1.2f);
                    UIKit.DrawPanel(plate, STILL_BG, ring, 8f, 2f);
                    Texture2D still = Still != null ? Still(p.Id) : null;
                    if (still != null) GUI.DrawTexture(new Rect(plate.x + 3f * s, plate.y + 3f * s, plate.width - 6f * s, plate.height - 6f * s), still, ScaleMode.ScaleAndCrop);
                }
                float tx = plate.xMax + 10f * s;
                float txW = Mathf.Max(8f * s, r.xMax - tx - colW - 8f * s);
                FitRaw(new Rect(tx, r.y + 8f * s, txW, UIKit.LineH(_buddyS)), p.Name, _buddyS, ring, p.W);
                Fit(new Rect(tx, r.y + 10f * s + UIKit.LineH(_buddyS), txW, UIKit.LineH(_small)), p.Line, _small, P.Dim);
                if (p.On) Fit(new Rect(r.xMax - colW - 6f * s, r.y, colW, r.height), "IN USE", _smallC, P.Teal);
                if (Tap(r)) { _act = Act.Pick; _actArg = p.Id; }
            }
        }

        // set the profile picture: by buddy (its archive still) or "" (the initials). Online it goes through the
        // account and the local store mirrors what the server stored; offline this archive remembers it.
        static void Pick(string seed)
        {
            // Picking the current picture changes nothing and only says so. Online the pick goes
            // through the account round; offline the store keeps it and the avatar is told at
            // once.
            if (_busy || _store == null) return;
            if (string.Equals(seed, OperatorAvatar.Seed, StringComparison.Ordinal))
            {
                Play("toggle"); Toast(seed.Length > 0 ? "THAT BUDDY IS YOUR PICTURE ALREADY" : "YOUR INITIALS ARE YOUR PICTURE ALREADY");
                return;
            }
            if (_online) { PickOnline(seed); return; }
            try { _store.SetOperatorPicture(seed); }
            catch (Exception e) { Debug.LogError("[OPERATOR] the picture: " + e); Play("error"); Toast("THE PICTURE COULD NOT BE KEPT", true); return; }
            OperatorAvatar.Want(seed);
            Picked(seed);
        }

        /// <summary>
        /// Sets _busy for the round; an answer line from SetPicture is treated as the failure text,
        /// and the finally always clears _busy.
        /// </summary>
        static async void PickOnline(string seed)                        // the server leg
        {
            _busy = true;
            try
            {
                string failure = await Nexus.SetPicture(seed);
                if (_store == null) return;
                if (failure != null) { Play("error"); Toast(failure, true); return; }
                // Reads back the seed the server stored, which may differ from the one asked for;
                // a failing local mirror only logs a warning and the picture still counts as set.
                string chosen = Nexus.AvatarSeed;                       // what the server stored
                try { _store.SetOperatorPicture(chosen); }               // the local mirror
                catch (Exception e) { Debug.LogWarning("[OPERATOR] the picture's mirror: " + e.GetType().Name); }
                OperatorAvatar.Want(chosen);
                Picked(chosen);
            }
            catch (Exception e) { Debug.LogError("[OPERATOR] the picture: " + e); Play("error"); Toast("THE PICTURE HIT A SNAG - NOTHING CHANGED", true); }
            finally { _busy = false; }
        }

        // the shared finish: sound, toast, close the picker and rebuild
        static void Picked(string seed)
        {
            // Shared by both paths; it closes the picker without its own back sound and rebuilds
            // the snapshot through After.
            Play("confirm"); Haptics.Buzz(12);
            Toast(seed.Length > 0 ? "PROFILE PICTURE SET" : "YOUR INITIALS ARE YOUR PICTURE AGAIN");
            Debug.Log("[OPERATOR] the picture: " + (seed.Length > 0 ? seed.Substring(0, 8) : "the initials") + (_online ? " (the account's)" : " (this archive's)"));
            ClosePicker(false);
            After();
        }

        /// <summary>
        /// Stores the line with the time; Draw shows it for 2.8 s unless a running round's line
        /// takes its place.
        /// </summary>
        static void Toast(string t, bool bad = false) { _toast = t; _toastAt = Time.unscaledTime; _toastBad = bad; }

        /// <summary>
        /// Refused when renaming is not allowed or a round runs. The draft is prefilled only with a
        /// name of at most 16 characters, filtered: "nova" becomes "NOVA", while a longer name
        /// starts empty.
        /// </summary>
        static void OpenRename()
        {
            if (!_canRename || _busy) return;
            _renaming = true;
            _draft = _name.Length <= 16 ? FilterName(_name) : "";    // prefill only a usable name
            Play("toggle");
            // touch platforms: the system keyboard; elsewhere the in-field editor
            if (Application.isMobilePlatform && TouchScreenKeyboard.isSupported) OpenKeyboard();
            else _focusName = true;
        }

        /// <summary>
        /// A null store leaves the file closed. Every piece of per-open state is reset here, the
        /// kept file scroll is recalled and a fresh snapshot is built before the first Draw; online
        /// it also asks Nexus for a profile refresh.
        /// </summary>
        public static void Show(ArchiveStore store)
        {
            if (store == null) return;
            _store = store;
            Visible = true;
            _shownAt = Time.unscaledTime;
            _contentH = 0f;
            // A re-opened file returns to where it was left, not to the top.
            _scroll = _keep.Recall("file");
            _toast = null;
            _busy = false;
            _picking = false; _pick.Clear();
            CloseRename();
            _switching = _switchSent = false;
            _signOutArmed = false;
            Snapshot();
            if (_online) Nexus.RefreshProfileSoon(20f);
            Haptics.Buzz(8);
            Guide.Mark("operator.open");
            // The log shows at most the first eight characters of a picture seed.
            Debug.Log("[OPERATOR] open: " + _name + " (" + (_practice ? "practice" : _online ? "online" : "offline") + "), "
                + _deck.Count + " buddies, " + _titles.Count + " titles + " + _badges.Count + " badges held, picture "
                + (OperatorAvatar.Seed.Length > 0 ? OperatorAvatar.Seed.Substring(0, 8) : "initials"));
        }

        /// <summary>
        /// Does nothing when already hidden. It keeps the store and the host's hooks, unlike
        /// Release, and fires Changed so the host can refresh behind the file.
        /// </summary>
        public static void Hide()
        {
            if (!Visible) return;
            CloseRename();
            _picking = false; _pick.Clear();
            _signOutArmed = false;
            Visible = false;
            Guide.Mark("operator.close");
            if (Changed != null) try { Changed(); } catch (Exception e) { Debug.LogError("[OPERATOR] changed hook: " + e); }
        }

        // the host's shared Escape: one step back first (arming, the rename, the picker), then close
        public static void Back()
        {
            // While a round runs Back does nothing. Otherwise each press undoes one layer: the
            // armed sign-out, then the rename, then the picker, and only then closes the file.
            if (!Visible || Busy) return;
            if (_signOutArmed) { _signOutArmed = false; Play("back"); return; }
            if (_renaming) { CloseRename(); Play("back"); return; }
            if (_picking) { ClosePicker(true); return; }
            Play("back");
            Hide();
        }

        // rebuild the snapshot while open
        public static void Refresh()
        {
            // Only rebuilds while open and holding a store; the picker's list is rebuilt too so
            // its IN USE marks follow the current picture.
            if (!Visible || _store == null) return;
            Snapshot();
            if (_picking) BuildPick();                       // the picker's IN USE follows too
        }

        /// <summary>
        /// Drops everything tied to the host: the store, the snapshot lists and the three hooks.
        /// The scroll kept in _keep is not cleared.
        /// </summary>
        public static void Release()
        {
            CloseRename();
            Visible = false;
            _store = null;                                    // the store is the host's and closes on its own lifecycle
            _busy = false; _picking = false;
            _switching = _switchSent = false;
            _signOutArmed = false;
            _record.Clear(); _vale.Clear(); _hold.Clear(); _deck.Clear(); _titles.Clear(); _badges.Clear(); _pick.Clear();
            Still = null; OpenCard = null; Changed = null;
        }

        /// <summary>
        /// Sounds go through the market's hook; with no hook set nothing plays, and a throwing hook
        /// is ignored so a sound never breaks an action.
        /// </summary>
        static void Play(string k) { if (MarketSheet.Sound != null) try { MarketSheet.Sound(k); } catch { } }
    }
}
