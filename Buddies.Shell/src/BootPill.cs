/*
 * Draws the boot screen with Unity's immediate-mode GUI in one of two layouts. When
 * HomeApp.Enabled is set it draws a two-column frame; otherwise it draws a single centred column.
 * Start runs one-time service setup and makes the welcome card. Update ticks the helix and starts
 * the status feed coroutine once the signal lock is no longer active. OnGUI brackets drawing with
 * NoticeCard host calls and routes the rescue sheet, the updater modal and the lock around the
 * layout, so that on input events only the topmost modal reacts. Styles and measurements are
 * cached against UIKit scale times text scale and UiLayout.Version, and both layouts share those
 * caches. The start key loads the "Archive" scene, and the power key quits the application.
 */
using System;
using System.Collections.Generic;
using Buddies.Data;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Shell
{
    /// <summary>The boot screen: wordmark, status feed, start and power keys, and the support contacts.</summary>
    public sealed class BootPill : MonoBehaviour
    {
        /// <summary>
        /// Ink of the start label when idle, and the fill of the disc behind the play glyph.
        /// </summary>
        static readonly Color GO_INK = new Color(0.035f, 0.075f, 0.14f);
        static readonly Color GO_DISC = new Color(0.05f, 0.1f, 0.19f, 0.94f);
        /// <summary>
        /// HeroButton shows one label or the other depending on its busy flag.
        /// </summary>
        static readonly GUIContent _goWord = new GUIContent("INITIALIZE HUB");
        static readonly GUIContent _goBusy = new GUIContent("PREPARING...");

        /// <summary>
        /// HOME_LINE appears under the wordmark only in the Home Vale layout. HOME_BUILD fills the
        /// build pill in the Home Vale layout and in the single column.
        /// </summary>
        const string HOME_LINE = "H O M E   V A L E";
        const string HOME_BUILD = "BUILD  buddies-b22 · v50.12 · 2026-11-11";

        /// <summary>
        /// _feed supplies Lines and Done and runs as a coroutine. _helix is ticked in Update and
        /// presented in the icon rect. While _lock is Active it takes input first and draws last.
        /// </summary>
        readonly BootFeed _feed = new BootFeed();
        readonly DnaHelix _helix = new DnaHelix();
        readonly SignalLock _lock = new SignalLock();
        /// <summary>
        /// While this is true the feed scroll is reset to its maximum on every pass, so the newest
        /// line stays in view. A drag sets it from whether the scroll ended within 2 px of the
        /// bottom.
        /// </summary>
        bool _feedPinned = true;
        /// <summary>
        /// These four lists run parallel to _feed.Lines and share its index: the source text and
        /// level used to detect a change, the decorated rich-text row, and the measured pixel
        /// height.
        /// </summary>
        readonly List<string> _rowSrc = new List<string>();
        readonly List<string> _rowText = new List<string>();
        readonly List<int> _rowLvl = new List<int>();
        readonly List<float> _rowH = new List<float>();
        readonly GUIContent _gcRow = new GUIContent();
        /// <summary>
        /// This is the wrap width the rows were measured at. -1 forces a remeasure, and Styles
        /// resets it because it replaces _lineW.
        /// </summary>
        float _rowW = -1f;

        /// <summary>
        /// GoHome sets this, so repeated start presses in the Home Vale layout load the scene once.
        /// </summary>
        bool _homeGone;
        BootWelcome _welcome;
        bool _feedOn;
        /// <summary>
        /// _feedScroll is a pixel offset into the feed content. _feedDrag and _feedLastY follow a
        /// drag between events.
        /// </summary>
        float _feedScroll;
        bool _feedDrag;
        float _feedLastY;
        /// <summary>
        /// This flag is set when a press starts on the power key's disc and is held until the
        /// release, wherever that lands.
        /// </summary>
        bool _offPress;
        GUIStyle _word, _tag, _upl, _build, _desc, _line, _await, _help, _glow, _lineW;
        /// <summary>
        /// This is the unscaled time at Start. It is the phase origin of the breathing bloom, the
        /// shimmer, the tag swell and the glow.
        /// </summary>
        float _t0;
        GUIStyle _goSt;
        /// <summary>
        /// Set by a press on the start button while GUI is enabled. It drives the pressed look
        /// only; the click itself comes from UIKit.Button.
        /// </summary>
        bool _goPress;
        GUIStyle _conFor, _conMail;

        void Awake()
        {
            // Awake runs before Start, so the lock receives this scene's handle before any service
            // below is booted.
            _lock.HoldScore(gameObject.scene.handle);
        }

        /// <summary>
        /// CON_FOR, CON_MAIL and CON_URL are read with the same index: row i shows a label and an
        /// address and opens the matching URL. The contact loops assume two entries in each.
        /// </summary>
        static readonly string[] CON_FOR = { "HELP & BUG REPORTS", "GENERAL ENQUIRY" };
        static readonly string[] CON_MAIL =
        {
            "support@vault-studio.example", "curator@vault-studio.example"
        };
        static readonly string[] CON_URL =
        {
            "mailto:support@vault-studio.example?subject=A.R.C.H.I.V.E.%20pixels%20-%20support",
            "mailto:curator@vault-studio.example?subject=A.R.C.H.I.V.E.%20pixels%20-%20enquiry"
        };
        static readonly Color CON_FOR_INK = new Color(0.50f, 0.56f, 0.66f);
        static readonly Color CON_MAIL_INK = new Color(0.80f, 0.84f, 0.90f);
        /// <summary>
        /// _conK and _conVer are the keys the contact styles were built for; the sentinel values
        /// force the first build. _conPress holds the pressed row, or -1 when none is pressed.
        /// </summary>
        float _conK = -1f;
        int _conVer = int.MinValue;
        int _conPress = -1;
        /// <summary>
        /// These are the full-size widths of each row's address and label. DrawContact shrinks them
        /// when the box is narrower.
        /// </summary>
        readonly float[] _conMailW = new float[2];
        readonly float[] _conForW = new float[2];

        /// <summary>
        /// These are the cache keys for Styles, shared by DrawGUI and DrawHomeBoot.
        /// </summary>
        float _styledFor = -1f;
        int _styledVer = int.MinValue;

        // Cached measurements for the Home Vale frame, remeasured when the scale, the layout version or the
        // column width changes.
        float _hbK = -1f, _hbW = -1f;
        int _hbVer = int.MinValue;
        float _hbTagW, _hbWordW, _hbBuildW, _hbDescH;

        /// <summary>
        /// This text is measured with TextH for its wrapped height in both layouts and drawn as the
        /// centred description.
        /// </summary>
        static readonly GUIContent _descC =
            new GUIContent("ADVANCED RESEARCH & CLASSIFICATION HUB FOR INTEGRATED VARIANT ENTITIES");

        void Start()
        {
            // With useGUILayout off, Unity skips the Layout pass for this OnGUI, so no GUILayout
            // calls may be made from it.
            Application.targetFrameRate = 60;
            useGUILayout = UiPerf.Legacy;
            _t0 = Time.unscaledTime;
            // The game's own ground even before the first scene finishes coming up.
            BackdropView.Ensure(true);
            // One boot log line records device, graphics API, dpi, UI scale, screen size and safe
            // area.
            Debug.Log(
                $"[BOOT] buddies-b22 · v50.12 · 2026-11-11 | BUDDIES-FLAVOUR-PLAYER | {SystemInfo.deviceModel} | {SystemInfo.graphicsDeviceType} | dpi {Screen.dpi:0} scale {UIKit.Scale:0.00} | screen {Screen.width}x{Screen.height} safe {Screen.safeArea}");
            // Service setup runs here once, before the first OnGUI pass.
            Nexus.Boot();
            NexusHooks.Install();
            // AboutLine gets a delegate, so BuildTag.Tag is read each time the line is asked for,
            // not once here.
            SysSheet.AboutLine = () => BuildTag.Tag;
            PresetPill.Install();
            Induction.InductionDirector.Install();
            // Sweep updater leftovers from the last build.
            UpdateCheck.ClearLeftovers();
            if (PageLooks.Sigil.Length > 0)
            {
                // Warm the glyph font so the sigil is crisp by the first scene.
                var warm = GlyphKit.Font;
            }
            // RemakeWelcome later replaces this card, and OnDestroy releases it.
            _welcome = BootWelcome.Make();
        }


        /// <summary>
        /// Both layouts read this as their busy flag. The Home Vale layout also folds in feed and
        /// account state.
        /// </summary>
        bool ResetBusy => false;

        void Update()
        {
            float k = UIKit.Scale;
            // The helix gets the same pixel size each frame. For example, at scale 1.5 it gets 132
            // × 1.5 × 1.136 = 224.9, rounded to 225.
            _helix.Tick(Mathf.RoundToInt(132f * k * 1.136f)); // the larger icon's pixel size
            // The feed coroutine starts on the first frame the lock is inactive, and _feedOn keeps
            // it from starting again.
            if (!_feedOn && !_lock.Active)
            {
                _feedOn = true;
                StartCoroutine(_feed.Run());
            }
        }

        /// <summary>
        /// This must run before any LineH or Width call on these styles. Every layout measurement
        /// reads them.
        /// </summary>
        void Styles(Palette P)
        {
            // Built once per scale and layout version, not once a frame: this runs inside OnGUI.
            _word = MakeStyle(UIKit.H1, 30f, new Color(0.933f, 0.969f, 1f), TextAnchor.MiddleCenter, FontStyle.Bold);
            _tag = MakeStyle(UIKit.Small, 15f, new Color(0.047f, 0.141f, 0.251f), TextAnchor.MiddleCenter, FontStyle.Bold);
            _upl = MakeStyle(UIKit.Small, 13.5f, P.Dim, TextAnchor.MiddleCenter, FontStyle.Normal);
            _build = MakeStyle(UIKit.Small, 11f, new Color(0.486f, 0.941f, 0.69f), TextAnchor.MiddleCenter, FontStyle.Normal);
            _desc = MakeStyle(UIKit.Body, 14.5f, new Color(0.737f, 0.839f, 0.961f), TextAnchor.MiddleCenter, FontStyle.Bold);
            _desc.wordWrap = true;
            _line = MakeStyle(UIKit.Small, 13.5f, P.Ink, TextAnchor.MiddleLeft, FontStyle.Normal);
            _line.clipping = TextClipping.Clip;
            // _lineW is a wrapping, top-anchored copy of _line. Feed rows are measured with it
            // through CalcHeight and drawn with it.
            _lineW = new GUIStyle(_line) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            _rowW = -1f;
            _await = MakeStyle(UIKit.Small, 13.5f, P.Dim, TextAnchor.MiddleCenter, FontStyle.Normal);
            _help = MakeStyle(UIKit.Small, 11f, new Color(0.424f, 0.478f, 0.596f), TextAnchor.MiddleCenter, FontStyle.Normal);
            _help.wordWrap = true;
            _goSt = MakeStyle(UIKit.H2, 18f, GO_INK, TextAnchor.MiddleCenter, FontStyle.Bold);
            _goSt.richText = false;
            _goSt.clipping = TextClipping.Clip; // a clamped width must never draw PAST the button
        }

        /// <summary>A solid flat button in the action blue, with a soft breathing bloom and a slow sweeping
        /// shimmer. A dark disc with a play glyph sits left of the label.</summary>
        bool HeroButton(Rect r, Rect off, bool busy, float now)
        {
            // Hit testing runs on every event, but drawing runs on Repaint only. The early return
            // below skips all drawing work on input and layout events.
            var e = Event.current;
            float s = UIKit.Scale;
            // A press counts only while GUI is enabled, so a busy key never shows pressed. rawType
            // still reads MouseUp after another widget has used the event, so the flag always
            // clears.
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition) && GUI.enabled) _goPress = true;
            else if (e.rawType == EventType.MouseUp) _goPress = false;
            bool pressed = UIKit.Button(r, "", GUIStyle.none);
            if (e.type != EventType.Repaint) return pressed;

            // The breath value swings between 0 and 1 with a period of 2π / 2.2, about 2.86 s.
            float breath = 0.5f + 0.5f * Mathf.Sin((now - _t0) * 2.2f);
            // The pressed look holds only while the pointer is still over the button.
            bool press = _goPress && r.Contains(e.mousePosition);
            Color sky = Plain.ACT; // the one action blue
            // When busy, the button is a dim panel with no glow and no shimmer.
            if (busy)
                UIKit.DrawPanel(r, new Color(0.06f, 0.11f, 0.2f, 0.95f), new Color(sky.r, sky.g, sky.b, 0.35f), UiSchema.BootGo, 14f, 2f, 0, 3f);
            else
            {
                // The deep shade is the action blue darkened per channel. A pressed button shows
                // the deep shade, and an idle one shows 55% of the way from deep back to the blue.
                var deep = new Color(sky.r * 0.86f, sky.g * 0.8f, sky.b * 0.7f);
                UIKit.DrawPanel(r, press ? deep : Color.Lerp(deep, sky, 0.55f), Color.Lerp(sky, Color.white, 0.35f), UiSchema.BootGo, 14f, 2f, 8f, 3f);
                // The bloom layer's alpha follows breath and is left out while pressed, so a press
                // reads as flat.
                if (!press)
                {
                    var o = GUI.color;
                    GUI.color = new Color(o.r, o.g, o.b, o.a * breath);
                    UIKit.DrawPanel(r, sky, Color.Lerp(sky, Color.white, 0.35f), UiSchema.BootGo, 14f, 2f, 14f, 3f);
                    GUI.color = o;
                }
                // A sweeping shimmer.
                float sweep = Mathf.Repeat((now - _t0) / 3.2f, 1f);
                if (sweep < 0.45f)
                {
                    float q = sweep / 0.45f;
                    float bw = r.height * 1.6f;
                    float bx = Mathf.Lerp(-bw, r.width, q);
                    // The group is inset 2·s inside the border and clips the band to the button
                    // face. Coordinates inside it are relative, which is why bx runs from -bw to
                    // the inner width.
                    GUI.BeginGroup(new Rect(r.x + 2 * s, r.y + 2 * s, r.width - 4 * s, r.height - 4 * s));
                    var o = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.42f * Mathf.Sin(q * Mathf.PI));
                    GUI.DrawTexture(new Rect(bx, -r.height * 0.4f, bw, r.height * 1.8f), NavRadial.Soft());
                    GUI.color = o;
                    GUI.EndGroup();
                }
            }
            // The dark disc, on the left.
            float sp = Mathf.Min(off.height + 4 * s, r.height - 14 * s);
            var gv = new Rect(r.x + 9 * s, r.center.y - sp / 2f, sp, sp);
            GUI.DrawTexture(gv, UIKit.Disc(GO_DISC, busy ? new Color(sky.r, sky.g, sky.b, 0.35f) : new Color(1f, 0.93f, 0.7f), 0.08f));
            var oc = GUI.color;
            GUI.color = busy ? new Color(sky.r, sky.g, sky.b, 0.45f) : sky;
            float ps = sp * 0.5f;
            // The play glyph is half the disc and is nudged right by 4% of the disc.
            GUI.DrawTexture(new Rect(gv.center.x - ps / 2f + sp * 0.04f, gv.center.y - ps / 2f, ps, ps), UIKit.Icon("play"));
            GUI.color = oc;
            // The label, past the disc.
            float pw = sp + 16 * s;
            _goSt.normal.textColor = busy ? new Color(sky.r, sky.g, sky.b, 0.6f) : GO_INK;
            UIKit.Label(new Rect(r.x + pw, r.y, r.width - 2 * pw, r.height), busy ? _goBusy : _goWord, _goSt);
            if (!busy) Plain.Act(r, 0.9f);
            return pressed;
        }

        /// <summary>
        /// This rebuilds the contact styles and widths when the scale or layout version changes,
        /// and returns the box height: two rows plus a 1·k divider. Call it before ContactWidth and
        /// DrawContact, which read its cached fields. For example, with a 14 px line at scale 1, a
        /// row is 24 and the box is 49.
        /// </summary>
        float ContactHeight(float maxW)
        {
            float k = UIKit.Scale;
            float K = k * UIKit.TextScale;
            if (_conFor == null || Mathf.Abs(_conK - K) > 0.001f || _conVer != UiLayout.Version)
            {
                _conK = K;
                _conVer = UiLayout.Version;
                _conFor = new GUIStyle(UIKit.Small)
                {
                    fontSize = UIKit.Fs(10), alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold,
                    wordWrap = false, richText = false
                };
                _conFor.normal.textColor = CON_FOR_INK;
                _conMail = new GUIStyle(UIKit.Body)
                {
                    fontSize = UIKit.Fs(11), alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold,
                    wordWrap = false, richText = false
                };
                _conMail.normal.textColor = CON_MAIL_INK;
                // Both styles share one line height, and each row pads it by 5·k above and below.
                _conLineH = Mathf.Max(UIKit.LineH(_conFor), UIKit.LineH(_conMail));
                _conRowH = 5f * k + _conLineH + 5f * k;
                _conGap = 10f * k;
                float bw = 0;
                for (int i = 0; i < 2; i++)
                {
                    _conMailW[i] = UIKit.Width(CON_MAIL[i], _conMail);
                    _conForW[i] = UIKit.Width(CON_FOR[i], _conFor);
                    // The box is as wide as its widest row (label, gap and address) plus 28·k of
                    // side padding.
                    bw = Mathf.Max(bw, _conForW[i] + _conGap + _conMailW[i]);
                }
                _conBoxW = bw + 28f * k;
            }
            return 2f * _conRowH + 1f * k;
        }

        float ContactWidth(float maxW)
        {
            // The box is clamped to the caller's width. Rows that no longer fit are scaled down in
            // DrawContact.
            return Mathf.Min(maxW, _conBoxW);
        }

        /// <summary>
        /// Each row is its own press target. A press is recorded on MouseDown, and the link opens
        /// on a MouseUp inside the same row; a release elsewhere cancels it.
        /// </summary>
        void DrawContact(Rect r)
        {
            Palette P = ArchiveTheme.P;
            float k = UIKit.Scale;
            Event e = Event.current;
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.7f), new Color(P.Border.r, P.Border.g, P.Border.b, P.Border.a * 0.55f), UiSchema.BootContact, 8, 1, 0, 0);
            for (int i = 0; i < 2; i++)
            {
                // Row i starts i × (row + 1·k) down, which leaves the 1·k line that ContactHeight
                // counted for the divider.
                Rect rr = new Rect(r.x, r.y + i * (_conRowH + 1f * k), r.width, _conRowH);
                if (e.type == EventType.MouseDown && rr.Contains(e.mousePosition)) _conPress = i;
                else if (e.rawType == EventType.MouseUp && _conPress == i && !rr.Contains(e.mousePosition)) _conPress = -1;
                if (e.type == EventType.Repaint)
                {
                    if (_conPress == i && rr.Contains(e.mousePosition))
                        UIKit.DrawPanel(new Rect(rr.x + 3 * k, rr.y + 1 * k, rr.width - 6 * k, rr.height - 2 * k),
                            Color.Lerp(P.Surface, P.Blue, 0.3f), new Color(0, 0, 0, 0), 6, 0, 0, 0);
                    // The divider is drawn along the top of the second row, inside that 1·k gap.
                    if (i == 1)
                    {
                        var o = GUI.color;
                        GUI.color = new Color(P.Border.r, P.Border.g, P.Border.b, 0.35f);
                        GUI.DrawTexture(new Rect(rr.x + 14 * k, rr.y - 1 * k, rr.width - 28 * k, 1 * k), Texture2D.whiteTexture);
                        GUI.color = o;
                    }
                    float avail = rr.width - 16 * k;
                    float fullW = _conForW[i] + _conGap + _conMailW[i];
                    float fy = rr.y + 5 * k;
                    // A row that is too wide shrinks its label, gap and address by one factor. For
                    // example, with 200 available and 250 needed, all three shrink by 0.8, and the
                    // group stays centred on the row.
                    float sc = fullW > avail ? avail / fullW : 1f;
                    float fw = _conForW[i] * sc, gap = _conGap * sc, mw = _conMailW[i] * sc;
                    float fx = rr.center.x - (fw + gap + mw) / 2f;
                    UIKit.Fit(new Rect(fx, fy, fw + 1, _conLineH), CON_FOR[i], _conFor, 0.62f);
                    UIKit.FitRaw(new Rect(fx + fw + gap, fy, mw + 1, _conLineH), CON_MAIL[i], _conMail, 0.62f);
                    var oc = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.3f);
                    // The address gets a faint underline 2·k above the bottom of its line.
                    GUI.DrawTexture(new Rect(fx + fw + gap, fy + _conLineH - 2 * k, mw, 1 * k), Texture2D.whiteTexture);
                    GUI.color = oc;
                }
                if (e.type == EventType.MouseUp && _conPress == i && rr.Contains(e.mousePosition))
                {
                    // The release is used so nothing beneath the box also reacts to it.
                    _conPress = -1; e.Use(); Links.Open(CON_URL[i], i == 0 ? "the support mail" : "the enquiry mail");
                }
            }
        }



        /// <summary>
        /// HostEnd sits in a finally block, so it still runs if drawing throws.
        /// </summary>
        void OnGUI()
        {
            NoticeCard.HostBegin();
            try { OnGUIBoot(); }
            finally { NoticeCard.HostEnd(); }
        }

        /// <summary>
        /// In the Home Vale layout the lock reads input first. While the rescue sheet is open,
        /// input events go to it alone and the layout is skipped. On layout and repaint passes the
        /// frame draws beneath the rescue sheet and the lock.
        /// </summary>
        void OnGUIBoot()
        {
            // The Home Vale layout draws its own two-column boot screen.
            if (HomeApp.Enabled)
            {
                float now = Time.unscaledTime;
                if (_lock.Active) _lock.Input(Event.current, now);
                var ev = Event.current;
                if (ArchiveRescue.Open && ev.type != EventType.Repaint && ev.type != EventType.Layout)
                {
                    ArchiveRescue.Draw();
                    return;
                }
                DrawHomeBoot(now);
                if (ArchiveRescue.Open) ArchiveRescue.Draw();
                if (_lock.Active) _lock.Draw(_helixAt, _helix, now);
                return;
            }
            // The timing label tells apart passes spent under the auth sheet.
            UiPerf.Begin();
            try { OnGUIBootCore(); }
            finally { UiPerf.End(AuthSheet.Visible ? "boot/auth" : "boot"); }
        }

        void OnGUIBootCore()
        {
            float t = Time.unscaledTime;
            if (_lock.Active) _lock.Input(Event.current, t);
            var painting = Event.current;
            // The updater's modal sits above every overlay, but steps aside for the layout and repaint passes,
            // where it draws above the boot layout instead.
            bool modal = UpdateCheck.Open && !AuthSheet.Visible;
            bool measuring = painting.type == EventType.Layout || painting.type == EventType.Repaint;
            // On input events the rescue sheet wins over the updater. On layout and repaint passes
            // both draw over the boot column, the rescue sheet last.
            if (ArchiveRescue.Open && !measuring) ArchiveRescue.Draw();
            else if (modal && !measuring) UpdateCheck.DrawModal();
            else
            {
                DrawGUI();
                if (modal) UpdateCheck.DrawModal();  // above the layout's cards too
                if (ArchiveRescue.Open) ArchiveRescue.Draw();
            }
            // The lock is the top card, drawn over the helix.
            if (_lock.Active) _lock.Draw(_helixAt, _helix, t);
        }

        /// <summary>
        /// Both layouts set this every pass before the lock draws.
        /// </summary>
        Rect _helixAt;          // where the big helix draws, so the lock frame can ride it

        /// <summary>
        /// The panel height is summed from the measured line heights first. The feed is shortened
        /// if the panel would overflow, the panel is placed through UiLayout, and then everything
        /// draws top-down with a running y whose steps mirror that sum.
        /// </summary>
        void DrawGUI()
        {
            Palette P = ArchiveTheme.P;
            float k = UIKit.Scale;
            float t = Time.unscaledTime;
            if (_word == null || Mathf.Abs(_styledFor - k * UIKit.TextScale) > 0.001f || _styledVer != UiLayout.Version)
            {
                Styles(P);
                _styledFor = k * UIKit.TextScale;
                _styledVer = UiLayout.Version;
            }
            // While the auth sheet is visible it replaces the whole screen.
            if (AuthSheet.Visible) { AuthSheet.Draw(); return; }

            UIKit.Backdrop();
            Rect sa = Screen.safeArea;
            // The column is at most 340·k wide and keeps 14·k margins. For example, a 390 px safe
            // width at scale 1 gives min(362, 340) = 340.
            float cw = Mathf.Min(sa.width - 28 * k, 340 * k);
            float cx = Screen.width / 2f - cw / 2f;
            // Screen.safeArea has its origin at the bottom, so Screen.height − yMax is the top
            // inset in GUI coordinates. Below that comes a drop of at most 64·k or 5% of the safe
            // height.
            float cy = Screen.height - sa.yMax + Mathf.Min(64f * k, sa.height * 0.05f);

            var e = Event.current;
            float iconPx = 132f * k;
            Rect iconAt = new Rect(Screen.width / 2f - iconPx / 2f, cy, iconPx, iconPx);
            // The panel starts 55% of the way down the icon, so the helix overlaps its top edge.
            // The first line starts a further 0.45 × icon + 22·k down, which is 22·k below the
            // icon.
            float top = cy + iconPx * 0.55f;

            float wordH = UIKit.LineH(_word), uplH = UIKit.LineH(_upl), buildH = UIKit.LineH(_build);
            float lineH = UIKit.LineH(_line) * 1.35f;
            float descH = UIKit.TextH(_desc, _descC.text, cw - 36 * k);
            // The feed is at least 172·k, or room for 5.2 lines plus padding. The layout schema
            // may then resize it.
            float feedH = Mathf.Max(172 * k, lineH * 5.2f + 22 * k);
            Rect feedM = UiLayout.Place(UiSchema.BootFeedPanel, new Rect(0, 0, cw - 26 * k, feedH), UiAnchor.Place);
            feedH = feedM.height;
            float goH = Mathf.Max(62 * k, UIKit.LineH(_goSt) + 30 * k);
            float supW = Mathf.Min(cw - 32 * k, 300 * k);
            float supH = SupportBox.On ? SupportBox.Height(supW) + 12 * k : 0;
            float updH = UpdateCheck.Height(supW) + 10 * k;
            float conH = ContactHeight(cw - 24 * k);
            float welcomeH = _welcome != null ? (60f * k + 10 * k) : 0f;
            // Each term matches one step of the running y below. Changing a gap in one place but
            // not the other misplaces the rows that follow.
            float panelH = iconPx * 0.45f + 22 * k + wordH + 10 * k + uplH + 6 * k + buildH + 10 * k + 12 * k
                         + descH + 12 * k + feedH + 14 * k + welcomeH + UIKit.LineH(_await) + 12 * k + goH + 16 * k + supH + updH + conH + 14 * k;
            // The previous frame's measured slack is subtracted here. If the contact box ended 16
            // px above the panel's padded foot, the slack grows by 16 and the next panel is 16 px
            // shorter, up to ±120·k.
            panelH -= _footSlack;
            // Overflow is measured against the safe bottom with a 60·k allowance and taken from
            // the feed alone, which keeps at least three lines plus 22·k. For example, with a 172
            // feed, 18.9 lines and 50 over, the feed drops to 122.
            float over = (top + panelH + 60 * k) - (Screen.height - sa.yMin);
            if (over > 0f)
            {
                float cut = Mathf.Min(over, feedH - (lineH * 3f + 22 * k));
                if (cut > 0f) { feedH -= cut; panelH -= cut; }   // which trims the feed window
            }
            Rect prect = new Rect(cx, top, cw, panelH);
            Rect rprect = UiLayout.Place(UiSchema.BootPanel, prect, UiAnchor.Place);
            float centreX = Screen.width / 2f;
            // When the layout moves the panel, the icon, the centre line and the top follow by the
            // same offset. A change in height reaches the next frame only through _footSlack.
            if (rprect != prect)
            {
                float px = rprect.center.x - prect.center.x;
                cx += px;
                centreX += px;
                iconAt.x += px;
                iconAt.y += rprect.y - prect.y;
                top = rprect.y;
            }
            _helixAt = iconAt;

            if (e.type == EventType.Repaint)
            {
                float bfade = UiLayout.K(UiSchema.BootPanelFade) * k;
                if (bfade > 0f)
                    UIKit.DrawPanelFadeTop(rprect, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, UiSchema.BootPanel, bfade, 16, 2.5f, 10f, 3f);
                else
                    UIKit.DrawPanel(rprect, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, UiSchema.BootPanel, 16, 2.5f, 10f, 3f);
                // A wash in the backdrop colour at the panel's height is drawn over the top
                // half-icon of the panel, so the panel edge blends into the backdrop behind the
                // helix.
                Color wash = ArchiveTheme.BackdropAt(rprect.y / Mathf.Max(1f, Screen.height));
                var ow = GUI.color;
                float ay = rprect.y - 8 * k, ah = iconAt.height * 0.5f;
                float ax = rprect.x - 6 * k, aw = rprect.width + 12 * k;
                if (bfade <= 0f)
                {
                    GUI.color = new Color(wash.r, wash.g, wash.b, 0.85f);   // whole-panel wash
                    GUI.DrawTexture(new Rect(ax, ay, aw, ah), UIKit.VGradient(new Color(1, 1, 1, 1), new Color(1, 1, 1, 0)));
                }
                else
                {
                    // With a top fade, the wash dims by how far the fade reaches into it and peaks
                    // at the fade line. For example, ah 66 and a 20 px fade give bf − ay = 28 and
                    // alpha 0.85 × 0.576 = 0.49.
                    float bf = rprect.y + bfade, ab = 0.85f * Mathf.Clamp01(1f - (bf - ay) / ah);
                    if (ab > 0.002f)
                    {
                        GUI.color = new Color(wash.r, wash.g, wash.b, ab);
                        GUI.DrawTexture(new Rect(ax, ay, aw, bf - ay), UIKit.VGradient(new Color(1, 1, 1, 0), new Color(1, 1, 1, 1)));
                        GUI.DrawTexture(new Rect(ax, bf, aw, Mathf.Max(0f, ay + ah - bf)), UIKit.VGradient(new Color(1, 1, 1, 1), new Color(1, 1, 1, 0)));
                    }
                }
                GUI.color = ow;
                // The helix is presented after the panel and the wash, so it sits above both.
                _helix.Present(iconAt);
            }

            // The glow is drawn as separate offset layers around the wordmark.
            float heading = top + iconPx * 0.45f + 22 * k;
            // This breath runs from 0 to 1 and back every 3.4 s, starting at 0.
            float breath = 0.5f - 0.5f * Mathf.Cos((t - _t0) / 3.4f * Mathf.PI * 2f);
            var titleRect = new Rect(cx, heading, cw, wordH);
            if (e.type == EventType.Repaint)
            {
                var oldColor = GUI.color;
                GUI.color = new Color(0.23529412f, 0.54901963f, 1f, 0.30f);
                GUI.DrawTexture(new Rect(titleRect.x + cw * 0.06f, titleRect.y - 14 * k, cw * 0.88f, wordH + 28 * k), NavRadial.Soft());
                if (_glow == null) _glow = new GUIStyle(_word);
                _glow.fontSize = _word.fontSize;
                // Eight glow copies sit at 45° steps, and their radius breathes between 2.1·k and
                // 3.15·k.
                float r = (6 + 3 * breath) * k * 0.35f;
                _glow.normal.textColor = new Color(0.47058824f, 0.74509805f, 1f, 0.22f + 0.12f * breath);
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f;
                    UIKit.Label(new Rect(titleRect.x + Mathf.Cos(a) * r, titleRect.y + Mathf.Sin(a) * r, titleRect.width, titleRect.height), "A.R.C.H.I.V.E.", _glow);
                }
                GUI.color = oldColor;
            }
            UIKit.Label(titleRect, "A.R.C.H.I.V.E.", _word);

            // The tilted, swelling tag at the wordmark's right edge.
            float tagW = UIKit.Width("pixels", _tag) + 16 * k;
            float tagH = UIKit.LineH(_tag) + 3 * k;
            float wordW = Mathf.Min(cw, UIKit.Width("A.R.C.H.I.V.E.", _word));
            Rect tag = UiLayout.Place(UiSchema.BootTag,
                new Rect(centreX + wordW / 2f - tagW * 0.55f, heading - tagH * 0.45f, tagW, tagH), UiAnchor.Center);
            // The tag swells between 1 and 1.07 every 1.8 s and is tilted 9° about its centre. The
            // matrix is saved and restored so that nothing drawn later is transformed.
            float tagScale = 1f + 0.07f * (0.5f - 0.5f * Mathf.Cos((t - _t0) / 1.8f * Mathf.PI * 2f));
            var tagMat = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(tagScale, tagScale), tag.center);
            GUIUtility.RotateAroundPivot(9f, tag.center);
            if (e.type == EventType.Repaint)
            {
                // A white capsule behind the tag.
                UIKit.DrawPanel(tag, Color.white, new Color(0.682f, 0.796f, 0.941f), UiSchema.BootTag, 9, 1.5f, 4f, 0f);
            }
            UIKit.Label(tag, "pixels", _tag);
            GUI.matrix = tagMat;
            heading += wordH + 10 * k;

            UIKit.Fit(new Rect(cx, heading, cw, uplH), "M O B I L E   U P L I N K", _upl, 0.62f);
            heading += uplH + 6 * k;

            string build = HOME_BUILD;
            float bwd = UIKit.Width(build, _build) + 18 * k;     // pill holds its own text
            float bh2 = buildH + 5 * k;
            Rect bepT = new Rect(centreX - bwd / 2f, heading, bwd, bh2);
            Rect bep = UiLayout.Place(UiSchema.BootBuild, bepT, UiAnchor.Place);
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(bep, new Color(0, 0, 0, 0), new Color(0.184f, 0.435f, 0.345f), UiSchema.BootBuild, 6, 1.2f, 0, 0);
            UIKit.Label(bep, build, _build);
            // The running y follows the placed pill height, which may differ from bh2.
            heading += bep.height + 12 * k;

            float dy = heading;
            UIKit.Label(new Rect(cx + 18 * k, dy, cw - 36 * k, descH), _descC.text, _desc);
            dy += descH + 12 * k;

            Rect feed = new Rect(cx + 13 * k, dy, cw - 26 * k, feedH);
            Rect rfeed = UiLayout.Place(UiSchema.BootFeedPanel, feed, UiAnchor.Place);
            if (rfeed.height > feedH) rfeed.height = feedH;   // design height caps the measured window
            feedH = rfeed.height;
            FeedRows(rfeed, lineH);
            dy += feedH + 14 * k;

            if (_welcome != null)
            {
                Rect wrectT = new Rect(cx + 14 * k, dy, cw - 28 * k, 60f * k);
                Rect wr = UiLayout.Place(UiSchema.BootWelcome, wrectT, UiAnchor.Place);
                _welcome.Draw(wr, P);
                dy += wr.height + 10 * k;
            }

            // One busy flag drives both the await text and the disabled start key.
            bool reseting = ResetBusy;
            UIKit.Fit(new Rect(cx + 8 * k, dy, cw - 16 * k, UIKit.LineH(_await)), reseting ? "P R E P A R I N G   T H E   A R C H I V E" : "A W A I T I N G   O P E R A T O R", _await, 0.5f);
            dy += UIKit.LineH(_await) + 12 * k;

            // The start button, with the power key tucked in its right corner.
            float goW = Mathf.Min(cw - 32 * k, 300 * k);
            Rect goRect = UiLayout.Place(UiSchema.BootGo, new Rect(centreX - goW / 2f, dy, goW, goH), UiAnchor.Place);
            if (GoKey(goRect, reseting, t))
            {
                Haptics.Buzz(12);
                Snd.Play("boot.init");
                // A signed-in session or an earlier auth choice loads the scene at once. Otherwise
                // the auth sheet opens, with the scene load as its completion callback.
                if (AuthSheet.Chosen || Nexus.SignedIn)
                    UnityEngine.SceneManagement.SceneManager.LoadScene("Archive");
                else
                    AuthSheet.Show(() => UnityEngine.SceneManagement.SceneManager.LoadScene("Archive"));
            }
            dy += goRect.height + 16 * k;

            if (SupportBox.On)
            {
                // Framed unit; its buttons may move independently inside it.
                Rect supT = new Rect(centreX - supW / 2f, dy, supW, SupportBox.Height(supW));
                Rect supPlaced = UiLayout.Place(UiSchema.BootSupport, supT, UiAnchor.Place);
                SupportBox.Draw(supPlaced, UiSchema.BootSupport, UiSchema.BootSupportBtn);
                dy += supPlaced.height + 12 * k;
            }

            float updDrawH = UpdateCheck.Height(supW);
            UpdateCheck.Draw(new Rect(centreX - supW / 2f, dy, supW, updDrawH));
            dy += updDrawH + 10 * k;

            // The grey box wraps its two rows tightly.
            float conW = ContactWidth(cw - 24 * k);
            Rect conT = new Rect(centreX - conW / 2f, dy, conW, conH);
            Rect conPlaced = UiLayout.Place(UiSchema.BootContact, conT, UiAnchor.Place);
            DrawContact(conPlaced);

            // While the layout keeps the panel's own height, the space left below the contact box is fed back
            // into the next frame's panel height.
            if (e.type == EventType.Repaint && Mathf.Abs(rprect.height - prect.height) < 0.5f)
                _footSlack = Mathf.Clamp(_footSlack + (rprect.yMax - (conPlaced.yMax + 14 * k)), -120 * k, 120 * k);
            DevDrawer(sa, reseting);
        }

        /// <summary>The canned status feed, newest at the bottom, pinned to follow it until dragged back.</summary>
        void FeedRows(Rect feed, float lineH)
        {
            Palette P = ArchiveTheme.P;
            float k = UIKit.Scale;
            Event e = Event.current;
            float feedH = feed.height;
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(feed, Color.Lerp(P.Deep, Color.black, 0.18f), P.Border, UiSchema.BootFeedPanel, 10, 2f, 0f, 0f);

            // The window keeps 13·k and 11·k padding plus a 6·k gap for the scrollbar. tw is the
            // wrap width the rows are measured at.
            float fpadX = 13 * k, fpadY = 11 * k, gap = 6 * k;
            float tw = feed.width - 2 * fpadX - gap;
            // Each row gets lineH, that is 1.35 lines. gap2 is the extra 0.35 line, split half
            // above and half below the text when drawn.
            float gap2 = lineH - UIKit.LineH(_line);
            if (Mathf.Abs(_rowW - tw) > 0.5f)
            {
                _rowW = tw;
                // A new wrap width invalidates every cached row height.
                for (int i = 0; i < _rowSrc.Count; i++) _rowSrc[i] = null;
            }
            // The caches grow to the feed's line count. Their seed values are compared against
            // each line in the loop below.
            while (_rowSrc.Count < _feed.Lines.Count) { _rowSrc.Add(null); _rowText.Add(null); _rowLvl.Add(-9); _rowH.Add(lineH); }
            float total = 0;
            for (int i = 0; i < _feed.Lines.Count; i++)
            {
                var L = _feed.Lines[i];
                // A row is rebuilt only when its text or level changes. Unchanged rows reuse their
                // cached height, which keeps CalcHeight out of most passes.
                if (_rowSrc[i] != L.Text || _rowLvl[i] != L.Level)
                {
                    // Level 0 adds OK, 1 adds WARN and 2 adds FAIL; any other level has no tail.
                    // The arrow is red for 2, amber for 1 and cyan otherwise.
                    string tail = L.Level == 0 ? "  <color=#6fa0d0>OK</color>" : L.Level == 1 ? "  <color=#ffce4a>WARN</color>" : L.Level == 2 ? "  <color=#ff5d6c>FAIL</color>" : "";
                    string arrow = L.Level == 2 ? "<color=#ff5d6c>></color> " : L.Level == 1 ? "<color=#ffce4a>></color> " : "<color=#5cd0ff>></color> ";
                    _rowSrc[i] = L.Text;
                    _rowLvl[i] = L.Level;
                    _rowText[i] = arrow + L.Text + tail;
                    _gcRow.text = Txt.Say(_rowText[i]);
                    // A row is never shorter than lineH. For example, text wrapping to two 14 px
                    // lines with gap2 4.9 measures 32.9.
                    _rowH[i] = Mathf.Max(lineH, _lineW.CalcHeight(_gcRow, tw) + gap2);
                }
                total += _rowH[i];
            }
            // This is the scroll range: the content height minus the inner window. For example,
            // 300 of content in a 172 window with 22 of padding gives a maximum of 150.
            float max = Mathf.Max(0, total - (feedH - 2 * fpadY));
            if (_feedPinned) _feedScroll = max;

            // A drag may start anywhere in the feed. Moving the pointer down lowers the scroll and
            // reveals older lines, and the feed re-pins within 2 px of the bottom.
            if (e.type == EventType.MouseDown && feed.Contains(e.mousePosition)) { _feedDrag = true; _feedLastY = e.mousePosition.y; }
            else if (e.type == EventType.MouseDrag && _feedDrag)
            {
                _feedScroll = Mathf.Clamp(_feedScroll - (e.mousePosition.y - _feedLastY), 0, max);
                _feedLastY = e.mousePosition.y; _feedPinned = _feedScroll >= max - 2;
                e.Use();
            }
            else if (e.rawType == EventType.MouseUp) _feedDrag = false;

            // The rows draw clipped to the panel window at their own pixel heights.
            GUI.BeginGroup(new Rect(feed.x + fpadX, feed.y + fpadY, feed.width - 2 * fpadX - gap, feed.height - 2 * fpadY));
            // The rows are laid out from -scroll inside the clipping group. Rows outside the
            // window still advance y but are not drawn.
            float y = -_feedScroll;
            for (int i = 0; i < _feed.Lines.Count; i++)
            {
                float rh = _rowH[i];
                if (y + rh >= 0 && y <= feedH)
                    UIKit.Label(new Rect(0, y + gap2 * 0.5f, tw, rh - gap2), _rowText[i], _lineW);
                y += rh;
            }
            GUI.EndGroup();
            if (max > 1 && e.type == EventType.Repaint)
            {
                // vp is the visible fraction and fr the scroll position from 0 to 1. The bar
                // appears only with more than 1 px to scroll.
                float vp = (feedH - 2 * fpadY) / Mathf.Max(1f, total), fr = _feedScroll / max;
                Plain.ScrollBar(new Rect(feed.xMax - 12 * k, feed.y + fpadY, 10 * k, feed.height - 2 * fpadY), vp, fr, _feedDrag);
                Plain.MoreBelow(feed, vp, fr);
            }
        }

        /// <summary>
        /// The power key sits in the start button's right corner and stays live while the start
        /// button is disabled for busy work, because GUI.enabled is lowered only around HeroButton.
        /// </summary>
        bool GoKey(Rect go, bool busy, float now)
        {
            var e = Event.current;
            float k = UIKit.Scale;
            // The key is at most 34·k and leaves 14·k of button height. For example, a 62 px
            // button at scale 1 gives 34.
            float s = Mathf.Min(go.height - 14 * k, 34 * k);
            Rect or = new Rect(go.xMax - s - 8 * k, go.y + (go.height - s) / 2f - 1.5f * k, s, s);
            // The corner is a second widget inside the start button, so it takes its MouseDown/MouseUp first
            // and consumes them before the outer button reads the release.
            if (e.type == EventType.MouseDown && or.Contains(e.mousePosition)) { _offPress = true; e.Use(); }
            else if (e.type == EventType.MouseUp && _offPress)
            {
                _offPress = false; e.Use();
                if (or.Contains(e.mousePosition))
                {
                    Haptics.Buzz(20);
                    Snd.Play("boot.off");
                    Debug.Log("[BOOT] SHUT DOWN (the power key)");
                    // Application.Quit has no effect in the editor.
                    Application.Quit();
                }
            }
            // GUI.enabled is restored so later widgets are not disabled.
            bool wasE = GUI.enabled;
            GUI.enabled = !busy;
            bool pressed = HeroButton(go, or, busy, now);
            GUI.enabled = wasE;
            if (e.type == EventType.Repaint)
            {
                // The key shows red only while a press that began on it is still over it.
                bool p = _offPress && or.Contains(e.mousePosition);
                GUI.DrawTexture(or, UIKit.Disc(p ? new Color(0.45f, 0.08f, 0.1f) : new Color(0.07f, 0.1f, 0.17f, 0.92f),
                    new Color(1f, 0.42f, 0.42f), 0.1f));
                UIKit.DrawPix(or, "power", new Color(1f, 0.55f, 0.52f), 0.62f);
            }
            return pressed;
        }


        void DevDrawer(Rect sa, bool busy)
        {
        }

        float _conRowH, _conLineH, _conBoxW, _conGap;
        float _footSlack;

        /// <summary>
        /// The left column draws the brand, the description and the contacts top-down, and drops
        /// the description or contacts when they do not fit. The right column is built bottom-up
        /// from the start key, with the feed filling what is left. The main panel is not placed
        /// through UiLayout here and gets no foot slack.
        /// </summary>
        void DrawHomeBoot(float now)
        {
            Palette P = ArchiveTheme.P;
            float k = UIKit.Scale;
            Event e = Event.current;
            if (_word == null || Mathf.Abs(_styledFor - k * UIKit.TextScale) > 0.001f || _styledVer != UiLayout.Version)
            { Styles(P); _styledFor = k * UIKit.TextScale; _styledVer = UiLayout.Version; }
            UIKit.Backdrop();

            Rect sa = Screen.safeArea;
            // These values convert the bottom-origin safe area to GUI coordinates: st is the top y
            // and sb the bottom y.
            float sl = sa.x, sw = sa.width, st = Screen.height - sa.yMax, sb = Screen.height - sa.y;
            // The frame is at most 1000·k wide, with 24·k margins, centred in the safe area. For
            // example, a 2000 px safe width at scale 1 gives width 1000 at sl + 500.
            float x = sl + (sw - Mathf.Min(sw - 48 * k, 1000 * k)) / 2f;
            float width = Mathf.Min(sw - 48 * k, 1000 * k);
            // The icon is 20% of the safe height, clamped to 72·k to 132·k. For example, 600 px of
            // safe height gives 120.
            float icon = Mathf.Clamp((sb - st) * 0.20f, 72 * k, 132 * k);
            float cy = st + Mathf.Min(28f * k, (sb - st) * 0.04f);
            float iconY = cy + icon * 0.55f;
            Rect prect = new Rect(x, iconY, width, Mathf.Max(160 * k, sb - 24 * k - iconY));

            float wordH = UIKit.LineH(_word), uplH = UIKit.LineH(_upl), buildH = UIKit.LineH(_build);
            // Here feedH is the height of one feed row, not the window, and goH is the await
            // line's height. The start key's height is goHeight.
            float feedH = UIKit.LineH(_line) * 1.35f;
            float goH = UIKit.LineH(_await);
            float pad = 24 * k;
            // The left column takes 42% of the width. For example, a width of 1000 gives 420, a
            // text width of 388, and a right column 548 wide starting at x + 428.
            float leftW = Mathf.Round(width * 0.42f);
            float lx = x + pad, lw = leftW - pad - 8 * k;
            float cxm = lx + lw / 2f;
            float rx = x + leftW + 8 * k, rw = x + width - pad - rx;
            // Measured for the left column's width, which every line below draws at.
            float k2 = k * UIKit.TextScale;
            // This call refreshes the contact caches that ContactWidth and DrawContact read below.
            float conH = ContactHeight(lw);
            // The left-column measurements are redone when the scale, the layout version or the
            // column width changes by more than 0.5 px.
            if (Mathf.Abs(_hbK - k2) > 0.001f || _hbVer != UiLayout.Version || Mathf.Abs(_hbW - lw) > 0.5f)
            {
                _hbK = k2; _hbVer = UiLayout.Version; _hbW = lw;
                _hbTagW = UIKit.Width("pixels", _tag) + 16 * k;
                _hbWordW = Mathf.Min(lw, UIKit.Width("A.R.C.H.I.V.E.", _word));
                _hbBuildW = UIKit.Width(HOME_BUILD, _build) + 18 * k;
                _hbDescH = UIKit.TextH(_desc, _descC.text, lw - 36 * k);
            }
            float descH = _hbDescH;

            // The helix is centred over the left column.
            Rect hbRect = new Rect(lx + lw / 2f - icon / 2f, cy, icon, icon);
            _helixAt = hbRect;
            if (e.type == EventType.Repaint)
            {
                float f = UiLayout.K(UiSchema.BootPanelFade) * k;
                if (f > 0f) UIKit.DrawPanelFadeTop(prect, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, UiSchema.BootPanel, f, 16, 2.5f, 10, 3);
                else UIKit.DrawPanel(prect, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, UiSchema.BootPanel, 16, 2.5f, 10f, 3f);
                Color old = GUI.color;
                GUI.color = new Color(P.Border.r, P.Border.g, P.Border.b, 0.45f);
                // A 1.5·k divider runs between the columns, inset 22·k at the top and bottom.
                GUI.DrawTexture(new Rect(x + leftW, iconY + 22 * k, 1.5f * k, prect.height - 44 * k), Texture2D.whiteTexture);
                GUI.color = old;
                _helix.Present(hbRect);
            }

            float cyL = iconY + icon * 0.45f + 18 * k;
            float breath = 0.5f - 0.5f * Mathf.Cos((now - _t0) / 3.4f * Mathf.PI * 2f);
            Rect lw0 = new Rect(lx, cyL, lw, wordH);
            if (e.type == EventType.Repaint)
            {
                Color swh = GUI.color;
                GUI.color = new Color(0.23529412f, 0.54901963f, 1f, 0.30f);
                GUI.DrawTexture(new Rect(lw0.x + lw * 0.06f, lw0.y - 14 * k, lw * 0.88f, wordH + 28 * k), NavRadial.Soft());
                if (_glow == null) _glow = new GUIStyle(_word);
                _glow.fontSize = _word.fontSize;
                float r = (6 + 3 * breath) * k * 0.35f;
                _glow.normal.textColor = new Color(0.47058824f, 0.74509805f, 1f, 0.22f + 0.12f * breath);
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f;
                    UIKit.Label(new Rect(lw0.x + Mathf.Cos(a) * r, lw0.y + Mathf.Sin(a) * r, lw0.width, lw0.height), "A.R.C.H.I.V.E.", _glow);
                }
                GUI.color = swh;
            }
            UIKit.Label(lw0, "A.R.C.H.I.V.E.", _word);

            float tagH = UIKit.LineH(_tag) + 3 * k;
            Rect tag = new Rect(cxm + _hbWordW / 2f - _hbTagW * 0.55f, cyL - tagH * 0.45f, _hbTagW, tagH);
            float tagScale = 1f + 0.07f * (0.5f - 0.5f * Mathf.Cos((now - _t0) / 1.8f * Mathf.PI * 2f));
            var old2 = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(tagScale, tagScale), tag.center);
            GUIUtility.RotateAroundPivot(9f, tag.center);
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(tag, Color.white, new Color(0.682f, 0.796f, 0.941f), UiSchema.BootTag, 9, 1.5f, 4f, 0f);
            }
            UIKit.Label(tag, "pixels", _tag);
            GUI.matrix = old2;
            cyL += wordH + 10 * k;

            UIKit.Fit(new Rect(lx, cyL, lw, uplH), HOME_LINE, _upl, 0.62f);
            cyL += uplH + 6 * k;
            float buildW = _hbBuildW, buildHm = buildH + 5 * k;
            Rect bepR = new Rect(cxm - buildW / 2f, cyL, buildW, buildHm);
            if (e.type == EventType.Repaint) UIKit.DrawPanel(bepR, new Color(0, 0, 0, 0), new Color(0.184f, 0.435f, 0.345f), UiSchema.BootBuild, 6, 1.2f, 0, 0);
            UIKit.Label(bepR, HOME_BUILD, _build);
            cyL += buildHm + 12 * k;

            float mt = iconY + 22 * k;
            float descY = cyL;
            float dAvail = prect.yMax - 18 * k - descY;
            // The description is drawn only if it fits above the panel's 18·k foot. If it is
            // skipped, the contacts move up into its place.
            if (descH <= dAvail)
            {
                UIKit.Label(new Rect(lx + 18 * k, descY, lw - 36 * k, descH), _descC.text, _desc);
                descY += descH + 14 * k;
            }
            float conY = descY;
            // The contact box is dropped when it does not fit, since this column does not scroll.
            if (conY + conH <= prect.yMax - 18 * k)
            {
                float conW = ContactWidth(lw);
                DrawContact(new Rect(cxm - conW / 2f, conY, conW, conH));
            }

            // The start key also stays disabled until the feed is Done and while an account action
            // is busy.
            bool reseting = ResetBusy || !_feed.Done || HomeAccount.Busy;
            float goHeight = Mathf.Max(56 * k, UIKit.LineH(_goSt) + 26 * k);

            // The right column: the start key at the foot, the await line above it, the account card above
            // that, the welcome card when the feed keeps three rows, and the feed filling what is left.
            float goW = Mathf.Min(rw, 340 * k);
            Rect go = new Rect(rx + (rw - goW) / 2f, prect.yMax - 20 * k - goHeight, goW, goHeight);
            float receipt = go.y - 10 * k - goH;
            float accH = HomeAccount.Height(rw);
            Rect acc = new Rect(rx, receipt - 12 * k - accH, rw, accH);
            // The account card gets RemakeWelcome as a callback, so it can rebuild the welcome
            // card.
            HomeAccount.Draw(acc, RemakeWelcome);
            float above = acc.y;
            if (_welcome != null)
            {
                float ww = Mathf.Min(rw - 16 * k, 440 * k), wh = 60f * k;
                Rect wr = new Rect(rx + (rw - ww) / 2f, above - 10 * k - wh, ww, wh);
                // The welcome card is shown only if the feed above it still keeps three rows plus
                // 22·k.
                if (wr.y - 12 * k - mt >= feedH * 3 + 22 * k)
                {
                    _welcome.Draw(UiLayout.Place(UiSchema.BootWelcome, wr, UiAnchor.Place), P);
                    above = wr.y;
                }
            }
            // The feed runs from the column top to 12·k above the topmost card, and is never
            // shorter than three rows plus 22·k.
            Rect feed = new Rect(rx, mt, rw, Mathf.Max(feedH * 3 + 22 * k, above - 12 * k - mt));
            FeedRows(feed, feedH);
            // Account work comes first in the await text, as authorizing or signing out. After
            // that come the preparing and awaiting lines.
            string busyWork = HomeAccount.Busy ? (AuthSheet.Busy ? "A U T H O R I Z I N G" : "S I G N I N G   O U T") : reseting ? "P R E P A R I N G   T H E   A R C H I V E" : "A W A I T I N G   O P E R A T O R";
            UIKit.Fit(new Rect(rx + 8 * k, go.y - 10 * k - goH, rw - 16 * k, goH), busyWork, _await, 0.5f);
            if (GoKey(go, reseting, now) && !_homeGone) GoHome();
        }

        /// <summary>
        /// GoHome sets _homeGone before loading, so a second press on a later pass is ignored.
        /// </summary>
        void GoHome()
        {
            _homeGone = true;
            Haptics.Buzz(12);
            Snd.Play("boot.init");
            Debug.Log("[BOOT] HOME VALE: INITIALIZE HUB -> the home screen");
            UnityEngine.SceneManagement.SceneManager.LoadScene("Archive");
        }

        /// <summary>
        /// The old card is released before a new one is made.
        /// </summary>
        void RemakeWelcome()
        {
            if (_welcome != null) _welcome.Release();
            _welcome = BootWelcome.Make();
        }

        /// <summary>
        /// The helix, the lock and the welcome card are released when this object is destroyed.
        /// </summary>
        void OnDestroy()
        {
            _helix.Release();
            _lock.Release();
            if (_welcome != null) _welcome.Release();
        }

        /// <summary>
        /// MakeStyle returns a copy of the base style with a font size scaled through UIKit.Fs,
        /// rich text on and wrapping off. Callers that need wrapping or clipping set it afterwards,
        /// as Styles does.
        /// </summary>
        internal static GUIStyle MakeStyle(GUIStyle baseStyle, float size, Color ink, TextAnchor anchor, FontStyle fontStyle = FontStyle.Normal)
        {
            return new GUIStyle(baseStyle)
            {
                fontSize = UIKit.Fs(size), alignment = anchor, fontStyle = fontStyle,
                wordWrap = false, richText = true, normal = { textColor = ink }
            };
        }
    }
}
