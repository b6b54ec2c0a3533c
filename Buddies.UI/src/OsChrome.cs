using System;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>THE OS HEADER. One chrome shared by the browse places: a grown header bar (the DNA mark,
    /// the title with its "pixels" tag, the status line, the bits chip and the picture) that one tap
    /// minimises into a corner mark, plus the band below it that the places lay themselves out in.</summary>
    public static class OsChrome
    {
        static bool _show;
        /// <summary>The frame the chrome was last framed in.</summary>
        private static int _frame = -10;
        /// <summary>Whether the chrome was framed this very frame - input stays strict.</summary>
        public static bool Shown { get { return _show && _frame == Time.frameCount; } }
        /// <summary>Shown, frame-exact or one frame late, for callers that run before this frame's pass.</summary>
        public static bool Live { get { return _show && Time.frameCount - _frame <= 1; } }
        /// <summary>
        /// Frame ands the request with this switch, so the chrome never shows or takes input while
        /// it is off.
        /// </summary>
        public static bool On { get { return UiLayout.KB(UiSchema.OsChromeRefit); } }

        public static void Frame(bool show, string place, string lit)
        {
            _frame = Time.frameCount; _show = show && On; _place = place;
            // The radial's lit entry is set only while the chrome shows; a null lit leaves the
            // last one lit.
            if (_show && lit != null) NavRadial.Current = lit;
        }

        public const string PlaceCard = "> CARD", PlaceMarket = "> MARKET", PlaceCircuit = "> CIRCUIT",
            PlaceWall = "> COLLECTIONS WALL", PlaceSys = "> SYSTEM", PlaceCodex = "> CODEX",
            PlaceOperator = "> OPERATOR FILE", PlaceDaily = "> DAILY SIGNAL", PlaceDecorate = "> DECORATE",
            PlaceManage = "> MANAGE", PlaceSynth = "> SYNTH";
        static string _place;

        /// <summary>The radial's plain caption shown beside a place's word: the catalog's for the
        /// capital line (no place), the market's, the settings' and the scan's; null elsewhere.</summary>
        private static string PlainOfPlace(string place)
        {
            if (place == null)         return NavRadial.PlainOf("catalog");
            if (place == PlaceMarket)  return NavRadial.PlainOf("market");
            if (place == PlaceSys)     return NavRadial.PlainOf("settings");
            if (place == PlaceSynth)   return NavRadial.PlainOf("scan");
            return null;
        }
        static string _cap = "- IVE";
        static int _bits; static bool _hasBits;
        static bool _online; static string _initials = "OP";

        /// <summary>The places repaint the model the chrome reads every frame. While practice is on,
        /// the status chip reads PRACTICE instead of the connection state.</summary>
        static bool _practice;
        /// <summary>
        /// Null cap and initials become defaults here, so the draw code never gets null strings
        /// from the model.
        /// </summary>
        public static void Model(string capLine, int bits, bool hasBits, bool online, bool practice,
            string initials)
        { _cap = capLine ?? "- IVE"; _bits = bits; _hasBits = hasBits;
          _online = online; _practice = practice; _initials = initials ?? ""; }

        /// <summary>Updates the shown bits count alone.</summary>
        public static void SetBits(int bits) { _bits = bits; }

        /// <summary>Hooks the status chip asks for its SYNC state and its banner colour. Null or
        /// throwing reads as false.</summary>
        public static Func<bool> Syncing, BannerUp;
        /// <summary>
        /// A null or throwing hook reads as false, so the status chip still draws when a hook
        /// fails.
        /// </summary>
        static bool Ask(Func<bool> f) { if (f == null) return false; try { return f(); } catch { return false; } }

        // ---- minimise ------------------------------------------------------------------------
        // One tap flips the grown header into the corner mark and back. The decision is
        // persistent: os_hdr_min = 0 / 1, default 0 = grown, read ONCE on first use.
        // Slide and spin start on the state's own edge, driven by unscaled time.
        const string PREF = "os_hdr_min";
        static bool _min, _minRead;
        public static bool Minimised { get { ReadMin(); return _min; } }
        static void ReadMin()
        {
            // The pref is read once per run; later changes to it outside Toggle are not seen.
            if (_minRead) return; _minRead = true;
            // A failing or odd stored value reads as grown; only a stored 1 minimises.
            try { _min = PlayerPrefs.GetInt(PREF, 0) == 1; } catch { _min = false; }
        }
        static void Toggle()
        {
            ReadMin(); _min = !_min;
            // Both the slide and the spin restart from now on every toggle, so a toggle in the
            // middle of a slide jumps to the new state's start and does not reverse smoothly.
            _slideAt = _spinAt = Time.unscaledTime;            // both run in BOTH directions on the edge
            // Saving is best effort: if it fails the state still flips for this run but can come
            // back grown on the next launch.
            try { PlayerPrefs.SetInt(PREF, _min ? 1 : 0); PlayerPrefs.Save(); } catch {}
            Scan.Haptics.Buzz(10);
            if (Sound != null) try { Sound("toggle"); } catch {}
            Guide.Mark(_min ? "os.header.min" : "os.header.full");
            Debug.Log(_min ? "[OS] the header minimised (os_hdr_min 1)" : "[OS] the header restored (os_hdr_min 0)");
        }
        /// <summary>Sets the persistent state; toggles only when it differs.</summary>
        public static void DevMinimise(bool min)
        { ReadMin(); if (_min != min) Toggle(); }

        static float _slideAt = -99f, _spinAt = -99f;
        /// <summary>
        /// The slide time is floored at 0.05 s so a zero or negative setting cannot divide by zero.
        /// SlideU starts at 1 because _slideAt starts at -99.
        /// </summary>
        static float SlideU { get { return Mathf.Clamp01((Time.unscaledTime - _slideAt) /
            Mathf.Max(0.05f, UiLayout.K(UiSchema.OsHdrSlide))); } }
        /// <summary>
        /// The second control value 1.56 lets the curve pass 1, so the header overshoots before it
        /// settles; HeaderOffset can briefly go past its end offset.
        /// </summary>
        static float Spring(float u) { return UIKit.Bezier(0.34f, 1.56f, 0.64f, 1f, u); }  // the header's overshoot
        /// <summary>Header y-translate in gui space: how far it has slid up off the top edge.
        /// u runs 0 -> 1 in both directions.</summary>
        static float HeaderOffset()
        {
            // The slide distance is the bar's bottom plus 8 dp, so the whole bar, shadow included,
            // clears the top edge. With yMax 80 and scale 1 it moves by 88.
            float u = SlideU, off = _hdr.yMax + 8f * UIKit.Scale;
            float o = Spring(u);
            return _min ? -off * o : -off * (1f - o);        // away: up off the top; back: down into place
        }
        /// <summary>
        /// HeaderAlpha and CornerAlpha always add to 1, so as one fades the other fades in over the
        /// same slide time.
        /// </summary>
        static float HeaderAlpha() { float u = SlideU; return _min ? 1f - u : u; }
        static float CornerAlpha() { float u = SlideU; return _min ? u : 1f - u; }

        static GUIStyle _hdrT, _hdrS, _tagS, _hdrC, _picS, _plainS;
        static float _styled = -1f; static int _styledV = -1;
        static Rect _hdr, _dna, _home, _tag, _mode, _placeR, _bitsR, _bitsHit, _pic, _badgeR, _corner;
        static float _tx, _ly, _hdrBottom = -1f, _minTop;
        static bool _bolt, _badgeOn;
        static Rect _plainR; static string _plainT;            // the grown bar's plain caption beside a place
        const string PracticeChip = "<color=#ffce7a>PRACTICE</color>";
        public static Action<Rect, string, GUIStyle, Palette> Picture;
        public static Action<string> Sound;
        public static Action OnHome, OnBits, OnPicture;
        static int _press = -1;                    // the HitKey pressed, -1 = none

        static Color Hex(string h) { Color c; ColorUtility.TryParseHtmlString(h, out c); return c; }
        static readonly Color InkT = Hex("#eef7ff"), InkS = Hex("#7795c4"), InkTag = Hex("#0c2440");
        static readonly Color TagRim = Hex("#aecbf0"), ModeOnRim = Hex("#39d8e0"), ModeOffRim = Hex("#8a6a2e");
        static readonly Color ModeOnFill = new Color(24f/255f, 110f/255f, 120f/255f, 0.25f);
        static readonly Color ModeOffFill = new Color(120f/255f, 84f/255f, 24f/255f, 0.22f);
        static readonly Color PicRing = new Color(159f/255f, 208f/255f, 1f, 1f);

        // the chrome's own label style
        static GUIStyle L(GUIStyle b, float dp, Color c, FontStyle f, TextAnchor a)
        { return new GUIStyle(b) { fontSize = UIKit.Fs(dp), fontStyle = f, alignment = a, wordWrap = false,
            richText = true, clipping = TextClipping.Clip, normal = { textColor = c } }; }
        static void Styles()
        {
            float u = UIKit.Scale * UIKit.TextScale;
            // Styles are rebuilt only when scale times text scale changes by more than 0.001 or
            // the layout version moves; they are not rebuilt every frame.
            if (_hdrT != null && Mathf.Abs(_styled - u) < 0.001f && _styledV == UiLayout.Version) return;
            _styled = u; _styledV = UiLayout.Version;
            _hdrT = L(UIKit.H2, 14f, InkT, FontStyle.Bold, TextAnchor.MiddleLeft);
            _hdrS = L(UIKit.Small, 11f, InkS, FontStyle.Normal, TextAnchor.MiddleLeft);
            _tagS = L(UIKit.Small, 10f, InkTag, FontStyle.Bold, TextAnchor.MiddleCenter);
            _hdrC = new GUIStyle(_hdrS) { alignment = TextAnchor.MiddleCenter };
            _picS = L(UIKit.H2, 15f, PicRing, FontStyle.Bold, TextAnchor.MiddleCenter); _picS.richText = false;
            _plainS = L(UIKit.Small, Mathf.Max(10f, UiLayout.K(UiSchema.NavPlainSize)),
                new Color(InkS.r, InkS.g, InkS.b, 0.75f), FontStyle.Normal, TextAnchor.MiddleLeft);
        }

        static void Layout(Rect fab)
        {
            Styles();
            ReadMin();
            Rect safe = Screen.safeArea; float s = UIKit.Scale;
            bool tall = UiLayout.KB(UiSchema.ArchiveHeaderRefit);
            // IMGUI's y runs downward while safeArea's runs upward, so the top inset is
            // Screen.height - safe.yMax. With a 2400 screen and yMax 2320 at scale 1, top is 90.
            float x = safe.x + 12f * s, w = safe.width - 24f * s, top = Screen.height - safe.yMax + 10f * s;
            float h = tall
                ? Mathf.Max(UiLayout.K(UiSchema.ArchiveHdrFloor) * s, UIKit.LineH(_hdrT) + UIKit.LineH(_hdrS) + UiLayout.K(UiSchema.ArchiveHdrPad) * s)
                : Mathf.Max(52f * s, UIKit.LineH(_hdrT) + UIKit.LineH(_hdrS) + 14f * s);
            // Place may override the bar's rect, so h is taken back from its result and everything
            // below follows the placed height.
            Rect hdrR = UiLayout.Place(UiSchema.ArchiveHeader, new Rect(x, top, w, h), UiAnchor.TopLeft); h = hdrR.height;
            _hdr = hdrR; _hdrBottom = top + h; _minTop = top;  // _hdrBottom: the band's top edge source
            float dna = tall ? UiLayout.K(UiSchema.ArchiveHdrDna) * s : 38f * s;
            _dna = UiLayout.Place(UiSchema.ArchiveDna, new Rect(_hdr.x + 8f * s, _hdr.y + (h - dna) / 2f, dna, dna), UiAnchor.TopLeft);
            _tx = _dna.xMax + 10f * s;
            float tw = UIKit.Width("pixels", _tagS) + 12f * s, th = UIKit.LineH(_tagS) + 2f * s;
            float hdrW = UIKit.Width("A.R.C.H.I.V.E.", _hdrT);
            _tag = UiLayout.Place(UiSchema.ArchivePixelsTag, new Rect(_tx + hdrW - 6f * s, _hdr.y + 1f * s, tw, th), UiAnchor.TopLeft);
            // reach is the rightmost x the title, tag and status take up; the bolt and badge go in
            // only when they clear it by 2 dp.
            float reach = Mathf.Max(_tx + hdrW, _tag.xMax);
            _home = Rect.MinMaxRect(_tx - 4f * s, _hdr.y, Mathf.Max(_tx + hdrW, _tag.xMax) + 4f * s, _hdr.y + 8f * s + UIKit.LineH(_hdrT));
            float pw = Mathf.Min(38f * s, h - 4f * s);
            _pic = UiLayout.Place(UiSchema.ArchivePicture, new Rect(_hdr.xMax - pw - 8f * s, _hdr.y + (h - pw) / 2f, pw, pw), UiAnchor.TopRight);
            float cw = UIKit.BitsChipWidth(_bits), ch = 30f * s;
            _bitsR = UiLayout.Place(UiSchema.ArchiveBits, new Rect(_pic.x - 8f * s - cw, _hdr.y + (h - ch) / 2f, cw, ch), UiAnchor.TopRight);
            _ly = _hdr.y + 6f * s + UIKit.LineH(_hdrT) + 2f * s;
            float cx = _tx + 14f * s;
            float modeW = UIKit.Width(_practice ? "PRACTICE" : "ONLINE!", _hdrS) + 12f * s;
            float placeW;
            // With no place the capital line is measured but _placeR is not laid, so it keeps an
            // older value and is only read when a place is set.
            if (_place == null) placeW = UIKit.Width(_cap, _hdrS); // no place: the capital line
            else
            {
                // The place word gets what is left between the status start and the chip (or the
                // picture when there are no bits), after the mode chip and gaps, but never less
                // than 24 dp, so it may overlap on narrow screens.
                float budget = (_hasBits ? _bitsR.x : _pic.x) - 8f * s - cx - modeW - 8f * s;
                placeW = Mathf.Min(UIKit.Width(_place, _hdrS), Mathf.Max(24f * s, budget));
                _placeR = UiLayout.Place(UiSchema.OsPlace, new Rect(cx, _ly, placeW, UIKit.LineH(_hdrS)), UiAnchor.TopLeft);
                placeW = _placeR.width;                       // the text is fitted into it when drawn
            }
            _plainT = null;                                 // the radial's plain caption beside the place's word,
            if (UiLayout.KB(UiSchema.NavPlainOn))           // only where the line has room for it
            {
                string pl = PlainOfPlace(_place);
                if (pl != null)
                {
                    float plW = UIKit.Width(pl, _plainS);
                    // When bits show, the room also leaves 26 dp for the bolt and 34 dp more; the
                    // caption shows only if it fits whole, and it is never cut.
                    float avail = (_hasBits ? _bitsR.x - 26f * s - 34f * s : _pic.x) - 8f * s - cx - placeW - 6f * s - modeW - 8f * s;
                    if (plW <= avail)
                    {
                        _plainR = new Rect(cx + placeW + 6f * s, _ly, plW, UIKit.LineH(_hdrS));
                        // placeW grows by the caption so the mode chip is laid after it.
                        _plainT = pl; placeW += 6f * s + plW;
                    }
                }
            }
            _mode = UiLayout.Place(UiSchema.ArchiveMode, new Rect(cx + placeW + 8f * s, _ly - 1f * s, modeW, UIKit.LineH(_hdrS) + 2f * s), UiAnchor.TopLeft);
            reach = Mathf.Max(reach, _mode.xMax);

            // With cx as x + 14 and a 26 dp bolt column, the bolt drops first when the status line
            // grows toward the chip.
            _bolt = _bitsR.x - 26f * s >= reach + 2f * s;              // the chip keeps its bolt only where it clears the title and status
            _bitsHit = BitsHit(_bitsR, _bolt, _pic, hdrR, s);          // the chip's tap target, clipped to the bar
            _badgeOn = false;                                          // the badge hangs left of the chip while it has room
            string ab = PageLooks.Badge;
            if (_hasBits && ab.Length > 0 && PageLooks.GlyphOf(ab).Length > 0)
            {
                // The badge is 22 dp and sits 6 dp left of the bolt, or of the chip when there is
                // no bolt.
                float bs = 22f * s, badgeX = (_bolt ? _bitsR.x - 26f * s : _bitsR.x) - 6f * s - bs;
                if (badgeX >= reach + 2f * s)                          // never over the title or status
                {
                    _badgeR = UiLayout.Place(UiSchema.OsBadge, new Rect(badgeX, _hdr.y + (h - bs) / 2f, bs, bs), UiAnchor.TopLeft);
                    _badgeOn = true;
                }
            }

            // the corner mark: laid while minimised or while it can still be seen fading out
            if (_min || CornerAlpha() > 0.002f)
            { float cd = UiLayout.K(UiSchema.OsFabSize) * s; _corner = UiLayout.Place(UiSchema.OsHdrFab, new Rect(safe.x + 10f * s, Screen.height - safe.yMax + 10f * s, cd, cd), UiAnchor.TopLeft); }
            else _corner = default(Rect);
            // _bandBottom stays -1 until Layout runs; the band getters fall back to the safe-area
            // bottom while it is not positive.
            _bandBottom = fab.y - UiLayout.K(UiSchema.OsBandGap) * s;   // the band ends above the fab
        }
        /// <summary>The bits chip's tap target: the chip, widened left over the corner bolt when it
        /// shows, grown vertically towards 40 dp but kept inside the header, and cut off where it
        /// overlaps the picture.</summary>
        static Rect BitsHit(Rect chip, bool bolt, Rect picture, Rect hdr, float s)
        {
            float l = bolt ? chip.x - 26f * s : chip.x;     // the corner bolt's own column
            float r = chip.xMax, t = chip.y, b = bolt ? Mathf.Max(chip.yMax, chip.y + 26f * s) : chip.yMax;
            // A short target is grown evenly up and down toward 40 dp, then cut to the header. A
            // 30 dp chip grows 5 dp each way.
            float grow = Mathf.Max(0f, (40f * s - (b - t)) / 2f);   // towards a 40 dp floor
            t = Mathf.Max(hdr.y, t - grow); b = Mathf.Min(hdr.yMax, b + grow);
            // b is kept at least t so a target cut by a thin header cannot end up with negative
            // height.
            Rect hit = Rect.MinMaxRect(l, t, r, Mathf.Max(t, b));
            if (hit.Overlaps(picture))                                  // clip away the picture's side
            { if (hit.center.x <= picture.center.x) hit.xMax = Mathf.Max(hit.xMin, picture.xMin);
              else hit.xMin = Mathf.Min(hit.xMax, picture.xMax); }
            return hit;
        }

        // ---- the band below the header --------------------------------------------------------
        /// <summary>The band's end state: its top below the grown header, or at the corner mark's
        /// top while minimised; its bottom above the fab.</summary>
        public static void BandTarget(out float top, out float bottom)
        {
            float bot = UiLayout.K(UiSchema.OsBandGap) * UIKit.Scale;
            // BandTarget gives the end state at once; use Band for the current, moving top.
            top = _min ? _minTop : _hdrBottom + bot;
            bottom = _bandBottom > 0f ? _bandBottom : Screen.height - Screen.safeArea.y;
        }

        /// <summary>The band right now: its top eases between the two states with the header's slide.</summary>
        public static void Band(out float top, out float bottom)
        {
            float bot = UiLayout.K(UiSchema.OsBandGap) * UIKit.Scale;
            // Smoothstep eases the band without the header's overshoot, so content does not bounce
            // past its place.
            float grown = _hdrBottom + bot, u = SlideU; u = u * u * (3f - 2f * u);
            top = _min ? Mathf.Lerp(grown, _minTop, u) : Mathf.Lerp(_minTop, grown, u);
            bottom = _bandBottom > 0f ? _bandBottom : Screen.height - Screen.safeArea.y;
        }
        /// <summary>The band's current top.</summary>
        public static float Top { get { float t, b; Band(out t, out b); return t; } }

        /// <summary>How far content in the given row should step right to clear the corner mark;
        /// 0 unless the mark is showing and the row overlaps its lane.</summary>
        public static float Inset(float x, float y, float h)
        {
            // Live, not Shown, lets layout that runs before this frame's pass still get the inset
            // one frame late.
            if (!Live || !_min || _corner.width <= 0f) return 0f;
            float s = UIKit.Scale;
            if (y > _corner.yMax + 2f * s || y + h < _corner.y - 2f * s) return 0f;
            return Mathf.Max(0f, _corner.xMax + 6f * s - x);
        }

        /// <summary>A top pushed below the corner mark while it is showing.</summary>
        public static float Below(float y) { return Live && _min && _corner.width > 0f ? Mathf.Max(y, _corner.yMax + 10f * UIKit.Scale) : y; }

        /// <summary>Where the bits icon lies right now: the grown header's chip, or the corner mark.</summary>
        public static Rect BitsTarget { get { return _min ? _corner : _bitsR; } }

        /// <summary>A press that began on the chrome or the radial and has not let go yet.</summary>
        public static bool OwnsPointer { get { return _press >= 0 || NavRadial.OwnsPointer; } }
        /// <summary>Whether a gui point lies on the chrome: the radial's fab, the corner mark while
        /// minimised, or else the visible grown header.</summary>
        public static bool Over(Vector2 gui)
        {
            if (!Live) return false;
            float s = UIKit.Scale;
            Rect fab = NavRadial.LastFab;                      // the radial's fab
            if (fab.width > 0f && Vector2.Distance(gui, fab.center) <= fab.width * 0.5f + 4f * s) return true;
            if (_min) return _corner.width > 0f && Vector2.Distance(gui, _corner.center) <= _corner.width * 0.5f + 4f * s;
            // The grown header counts as over only while more than half visible, the same 0.5 cut
            // HitKey uses to start a press.
            return HeaderAlpha() > 0.5f && Shift(_hdr, HeaderOffset()).Contains(gui);
        }

        /// <summary>The tap: a press that BEGINS on a key is used and remembered; drags are swallowed;
        /// letting go on the same key fires it ONCE, anywhere else cancels.</summary>
        public static bool PreInput()
        {
            if (!Shown) return false;
            Event e = Event.current; if (e == null) return false;
            // The radial is asked first; while it owns the gesture any press the chrome remembered
            // is dropped, so a release later can never fire a header key.
            bool radial = NavRadial.PreInput(Screen.safeArea); // the radial owns its own gesture
            // Input can run before this frame's Draw, so the rects are laid here from the radial's
            // fab; without it a tap would be tested against last frame's layout, or against empty
            // rects on the first frame.
            Layout(NavRadial.LastFab);                 // passes run in respond order: the draw order may trail a frame
            if (radial) { _press = -1; return true; }
            if (e.type == EventType.MouseDown)
            { int k = HitKey(e.mousePosition); if (k < 0) return false; _press = k; e.Use(); return true; }
            if (_press < 0) return false;
            // While a press is held, drags are used so the page below does not scroll under the
            // finger.
            if (e.type == EventType.MouseDrag) { e.Use(); return true; }
            // rawType is checked so a release already used by someone else still clears the press;
            // otherwise _press would stay set and OwnsPointer would hold the pointer.
            if (e.rawType == EventType.MouseUp)
            {
                int k = _press; _press = -1;
                // The key is fired only when the release lands on the same key the press began on;
                // a release on another key or off the chrome cancels.
                bool fire = HitKey(e.mousePosition) == k;      // let go elsewhere: cancel
                // The event is used only when it is still live, so a release another handler took
                // is not used twice.
                if (e.type == EventType.MouseUp) e.Use();
                if (fire) Fire(k);
                return true;
            }
            return false;
        }
        /// <summary>Which key's hit region lies under the gui point right now (Layout already ran):
        /// 0 = DNA / 1 = title / 2 = bits / 3 = picture / 4 = corner mark / 5 = the bar itself (no key).</summary>
        static int HitKey(Vector2 p)
        {
            float s = UIKit.Scale;
            if (_min)
            { if (!(_corner.width > 0f && Vector2.Distance(p, _corner.center) <= _corner.width * 0.5f + 4f * s)) return -1; return 4; }
            // Half faded or more, no press begins, so a tap during the minimise slide cannot hit a
            // moving key.
            if (HeaderAlpha() < 0.5f) return -1;   // faded away: no press begins
            float dy = HeaderOffset();
            if (!Shift(_hdr, dy).Contains(p)) return -1;
            // Keys are tested in this order; where rects overlap, the first match wins, so the DNA
            // mark beats the title.
            if (Shift(_dna, dy).Contains(p)) return 0;
            if (Shift(_home, dy).Contains(p)) return 1;
            if (_hasBits && Shift(_bitsHit, dy).Contains(p)) return 2;
            if (Shift(_pic, dy).Contains(p)) return 3;
            // A tap on the bar's empty parts still returns a key, so it is used and does not reach
            // the page below.
            return 5;                                  // the bar itself: swallowed
        }
        /// <summary>The tap's effect, fired once per released tap. While the guide is open the
        /// minimise and the title are inert.</summary>
        static void Fire(int k)
        {
            switch (k)
            {
                // While the guide is open the DNA mark and the corner mark do nothing; bits and
                // the picture still fire.
                case 0: case 4: if (!Guide.On) Toggle(); break;
                case 1: if (!Guide.On && OnHome != null) OnHome(); break;
                case 2: if (OnBits != null) OnBits(); break;
                case 3: if (OnPicture != null) OnPicture(); break; // the profile place
            }
        }
        static Rect Shift(Rect r, float dy) { return new Rect(r.x, r.y + dy, r.width, r.height); }

        // ---- draw -------------------------------------------------------------------------
        public static void Draw()
        {
            if (!Shown) return;
            Event e = Event.current; bool wasEnabled = GUI.enabled; Color wasColor = GUI.color;
            // Enabled and colour are forced for the chrome and put back in finally, so a throwing
            // draw cannot leave the page greyed or tinted.
            GUI.enabled = true; GUI.color = Color.white;       // the chrome draws on its own state, restored after
            try
            {
                // The header and corner paint only on Repaint, but the radial is called for every
                // event.
                if (e.type == EventType.Repaint) { DrawHeader(e); DrawCorner(); }
                NavRadial.Draw(Screen.safeArea);
            }
            finally { GUI.enabled = wasEnabled; GUI.color = wasColor; }
        }

        /// <summary>The status text: offline = OFFLINE in the gold; syncing = SYNC, gold under the banner
        /// and cyan otherwise; else ONLINE! in the gold under the banner, ONLINE in cyan otherwise.</summary>
        static string ModeText(bool online, bool syncing, bool banner)
        {
            if (!online) return "<color=#ffce7a>OFFLINE</color>";
            if (syncing) return banner ? "<color=#ffce7a>SYNC</color>" : "<color=#7cf0f5>SYNC</color>";
            return banner ? "<color=#ffce7a>ONLINE!</color>" : "<color=#7cf0f5>ONLINE</color>";
        }

        static void DrawHeader(Event e)
        {
            float a = HeaderAlpha();
            if (a <= 0.002f) return;                           // slid away past the top edge
            Palette p = ArchiveTheme.P; float s = UIKit.Scale, dy = HeaderOffset();
            Color prev = GUI.color; Color af = new Color(1, 1, 1, a); GUI.color = af;
            Rect h = Shift(_hdr, dy);
            UIKit.DrawPanel(h, Color.Lerp(p.Surface, p.Deep, 0.3f),
                p.Border, UiSchema.ArchiveHeader, 18f, 2.5f, 0f, 3f);
            Rect dna = Shift(_dna, dy);
            GUI.DrawTexture(dna, UIKit.Disc(new Color(p.Deep.r, p.Deep.g, p.Deep.b, 0.35f), p.Border, 0.05f));
            float img = dna.width * 0.92f;
            Helix(new Rect(dna.center.x - img / 2f, dna.center.y - img / 2f, img, img), a);

            UIKit.Label(new Rect(_tx, h.y + 6f * s, h.width * 0.5f, UIKit.LineH(_hdrT)), "A.R.C.H.I.V.E.", _hdrT);
            Rect tag = Shift(_tag, dy);
            Matrix4x4 keep = GUI.matrix;
            // The tag is turned 9 degrees about its centre and the matrix is put back right after,
            // so nothing else drawn is turned.
            GUIUtility.RotateAroundPivot(9f, tag.center);
            UIKit.DrawPanel(tag, Color.white, TagRim, UiSchema.ArchivePixelsTag, 8f, 1.2f, 3f, 0f);
            UIKit.Label(tag, "pixels", _tagS);
            GUI.matrix = keep;

            float ly = _ly + dy;                              // the status line slides with the head
            // The status dot pulses with a 2.2 s period, its alpha between 0.4 and 1 times the
            // header's fade.
            float pulse = 0.4f + 0.6f * (0.5f + 0.5f * Mathf.Cos(Time.unscaledTime / 2.2f * Mathf.PI * 2f));
            GUI.color = new Color(p.Green.r, p.Green.g, p.Green.b, pulse * a);
            GUI.DrawTexture(new Rect(_tx, ly + UIKit.LineH(_hdrS) / 2f - 4f * s, 8f * s, 8f * s), UIKit.Disc(p.Green, p.Green, 0.01f));
            GUI.color = af;
            // the capital line when no place is set, the place's word otherwise, then the plain caption
            if (_place == null) UIKit.Label(new Rect(_tx + 14f * s, ly, h.width * 0.4f, UIKit.LineH(_hdrS)), _cap, _hdrS);
            else UIKit.Fit(Shift(_placeR, dy), _place, _hdrS, 0.62f);
            if (_plainT != null) UIKit.Label(Shift(_plainR, dy), _plainT, _plainS);

            Rect mode = Shift(_mode, dy);
            if (_online) UIKit.DrawPanel(mode, ModeOnFill, ModeOnRim, UiSchema.ArchiveMode, 6f, 1.5f, 0f, 0f);
            else UIKit.DrawPanel(mode, ModeOffFill, ModeOffRim, UiSchema.ArchiveMode, 6f, 1.5f, 0f, 0f);
            // The practice chip replaces the status text, but the chip's fill still follows the
            // online state.
            UIKit.Label(mode, _practice ? PracticeChip : ModeText(_online, Ask(Syncing), Ask(BannerUp)), _hdrC);

            if (_badgeOn)           // the badge: its piece art, or its glyph where no art draws
            {
                string badgeArt = PageLooks.Badge;
                Rect br = Shift(_badgeR, dy);
                if (!PageLooks.DrawPieceArt(br, badgeArt)) UIKit.Glyph(br, PageLooks.GlyphOf(badgeArt), PageLooks.ColOf(badgeArt, p.Green), 10f);
            }
            if (_hasBits)
            {
                Rect bits = Shift(_bitsR, dy);
                UIKit.BitsChip(bits, _bits, PageLooks.Chip, _bolt);
                // The press cue shows only while the pointer is still over the bits target,
                // matching the release rule that fires the tap.
                if (_press == 2 && Shift(_bitsHit, dy).Contains(e.mousePosition))
                { GUI.color = new Color(200f/255f, 238f/255f, 1f, 0.38f * a);  // the press cue
                    GUI.DrawTexture(new Rect(bits.x - 10f * s, bits.y - 8f * s, bits.width + 20f * s, bits.height + 16f * s), NavRadial.Soft()); GUI.color = af; }
            }
            if (Picture != null) try { Picture(Shift(_pic, dy), _initials, _picS, p); }
                catch (Exception ex) { if (!_picWarned) { _picWarned = true; Debug.LogWarning("[OS] the picture: " + ex.GetType().Name); } }
            GUI.color = prev;
        }
        static bool _picWarned;
        /// <summary>The corner mark: the minimised header as a gem disc with a blue halo, an
        /// off-centre highlight and the DNA mark scaled down inside it.</summary>
        static void DrawCorner()
        {
            float a = CornerAlpha();
            if (a <= 0.002f || _corner.width <= 0f) return;
            Palette p = ArchiveTheme.P;
            // a subtle 0.92 squeeze while the finger is on it
            float pressK = _press == 4 ? 0.92f : 1f;
            Rect ghost = new Rect(_corner.center.x - _corner.width * pressK / 2f, _corner.center.y - _corner.height * pressK / 2f,
                _corner.width * pressK, _corner.height * pressK);
            Color prev = GUI.color;
            GUI.color = new Color(GlowBlue.r, GlowBlue.g, GlowBlue.b, 0.32f * a);      // the halo
            float hr = ghost.width * 1.5f;
            GUI.DrawTexture(new Rect(ghost.center.x - hr / 2f, ghost.center.y - hr / 2f, hr, hr), NavRadial.Soft());
            GUI.color = new Color(1, 1, 1, a);
            Color fill = Color.Lerp(p.Deep, Color.Lerp(p.Scene, p.Surface, 0.45f), 0.62f);
            Color rim = Color.Lerp(p.Scene, Color.white, 0.5f);
            GUI.DrawTexture(ghost, UIKit.Disc(fill, rim, 5f / 42f));
            GUI.color = new Color(1, 1, 1, 0.22f * a);                        // the gem's own off-centre highlight
            GUI.DrawTexture(new Rect(ghost.x + ghost.width * 0.18f, ghost.y + ghost.height * 0.08f,
                ghost.width * 0.64f, ghost.height * 0.42f), NavRadial.Soft());
            GUI.color = prev;
            // the DNA mark, scaled to the pill
            float bsz = ghost.width * 26f / 42f;
            Helix(new Rect(ghost.center.x - bsz / 2f, ghost.center.y - bsz / 2f, bsz, bsz), a);
        }

        /// <summary>The DNA mark drawn in the header and in the corner mark.</summary>
        static DnaHelix _helix;

        /// <summary>Advances the header's helix; does nothing while the chrome is off.</summary>
        public static void Tick()
        {
            if (!On) return;
            if (_helix == null) _helix = new DnaHelix(true);
            // The helix is made on the first Tick; until then Helix draws nothing in either the
            // header or the corner.
            _helix.Tick(Mathf.RoundToInt(40f * UIKit.Scale));
        }
        static readonly Color GlowBlue = new Color(124f/255f, 224f/255f, 1f);
        static void Helix(Rect r, float alpha)
        {
            if (_helix == null) return;
            // the spin: after a toggle the mark turns about its vertical axis once, never thinner than 6%
            float spin = (Time.unscaledTime - _spinAt) / Mathf.Max(0.05f, UiLayout.K(UiSchema.OsHdrSpin));
            if (spin >= 0f && spin < 1f)
            {
                // The width follows the cosine of a full turn and is floored at 6% so the mark
                // never goes to zero width.
                float k = Mathf.Max(0.06f, Mathf.Abs(Mathf.Cos(UIKit.Bezier(0.25f, 0.1f, 0.25f, 1f, spin) * Mathf.PI * 2f)));
                r = new Rect(r.center.x - r.width * k / 2f, r.y, r.width * k, r.height);
            }
            _helix.Present(r, alpha);
        }

        static float _bandBottom = -1f;                        // the band's bottom edge, above the fab
    }
}
