/*
 * Draws the rows inside each SYS tab and the codex keycap above the tabs, and holds the lookup
 * tables those rows show. Each Draw* method walks a running y down the scrolled view through the
 * row builders Toggle, Choice, Button and Info. Each builder sizes its row, skips drawing when the
 * row lies outside the view but still advances y, and reports a tap only when the press was not a
 * drag. Settings rows write their preference straight away. Account, archive and about rows only
 * store one Act in _act, which the sheet's RunAct carries out after every row has drawn. Styles,
 * hook text and the curator card are cached and refreshed only when their version stamps or timers
 * move.
 */
using System;
using System.Collections.Generic;
using Buddies.Scan;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.UI {
    public static partial class SysSheet {
        // reused keycap styles - never allocate a GUI.Style in a frame
        private static GUIStyle _keyT, _keySub, _keyCont, _keyChap;

        // where the reader last stopped - read once per open from CodexContinue
        private static string _codexAt;

        // press feedback
        private static bool _keyDown;

        // the keycap's open-book icon, built once
        private static Texture2D _book;

        /// <summary>
        /// The codex keycap's text styles.
        /// </summary>
        private static void KeyStyles(Palette P) {
            // The four styles are created on the first call only. Later calls only refresh font
            // size and colour, so a new text scale or palette reaches them without allocating.
            // Styles calls this whenever its own cache key changes.
            if (_keyT == null) {
                _keyT    = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft, wordWrap = false,
                                                    fontStyle = FontStyle.Bold };
                _keySub  = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
                _keyCont = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleLeft, wordWrap = false,
                                                       fontStyle = FontStyle.Bold };
                _keyChap = new GUIStyle(UIKit.Body) { alignment = TextAnchor.MiddleLeft, wordWrap = false,
                                                      fontStyle = FontStyle.Bold, clipping = TextClipping.Clip,
                                                      richText = false };
            }
            _keyT.fontSize    = UIKit.Fs(17f);     _keyT.normal.textColor    = P.Gold;
            _keySub.fontSize  = UIKit.Fs(11.5f);   _keySub.normal.textColor  = P.Dim;
            _keyCont.fontSize = UIKit.Fs(11.5f);   _keyCont.normal.textColor = P.Teal;
            _keyChap.fontSize = UIKit.Fs(13f);     _keyChap.normal.textColor = P.Ink;
        }

        /// <summary>
        /// The codex keycap's height - the title, the words below it, the continue line, the padding.
        /// </summary>
        private static float KeyH(float s) {
            // Adds the same pieces CodexKey lays out: 9s top padding, the title line, the subtitle
            // line, a 2s gap, the taller of the two continue-line styles, and 9s bottom padding.
            // Keeping the two sums in step keeps the key's text inside the rect Draw reserves for
            // it.
            return 9f * s + UIKit.LineH(_keyT) + UIKit.LineH(_keySub) + 2f * s
                 + Mathf.Max(UIKit.LineH(_keyCont), UIKit.LineH(_keyChap)) + 9f * s;
        }

        /// <summary>
        /// THE CODEX's front door - a lit keycap above the tabs. key is the drawn keycap;
        /// returns true the one frame it is taken.
        /// </summary>
        private static bool CodexKey(Rect key, Event e, float s, Palette P) {
            // The release is tested on rawType, so a mouse-up that another control already used
            // still clears the pressed tint.
            if (e.type == EventType.MouseDown && key.Contains(e.mousePosition)) _keyDown = true;
            else if (e.rawType == EventType.MouseUp) _keyDown = false;
            if (Guide.On) Guide.Target("sys.codex", key);
            // The icon is at most 40s square and leaves 16s of the key's height free, 8s above and
            // 8s below once centred, so a short key shrinks it.
            float book = Mathf.Min(40f * s, key.height - 16f * s);
            if (e.type == EventType.Repaint) {
                Color def = Color.Lerp(P.Deep, P.Gold, .10f);
                Color din = P.Gold;
                float dcorner = 14f, dw = 2f, dsoft = 0f, dlift = 3f;
                // Look fills the four outline values from the layout and reports whether it
                // supplied them; the pulsing outline below is drawn only in that case.
                bool osLook = UiLayout.Look(UiSchema.SysCodex, ref def, ref din, ref dcorner, ref dw, ref dsoft, ref dlift);

                // THE BREATH - one slow pulse of the gold, while the layout switches it on
                float p = 0f;
                if (UiLayout.KB(UiSchema.SysCodexGlow)) {
                    // The period is floored at half a second. p runs from 0 to 1 and back once per
                    // period: with a period of 2, p is 0 at t = 0, 1 at t = 1 and 0 again at t =
                    // 2. With the glow off p stays 0, so the halo below sits at its dimmest.
                    float period = Mathf.Max(.5f, UiLayout.K(UiSchema.SysCodexPulse));
                    p = .5f - .5f * Mathf.Cos(Time.unscaledTime / period * Mathf.PI * 2f);
                    if (osLook) {
                        Color keep = GUI.color;
                        // The outline's alpha runs from .3 to 1.0 of the current GUI alpha as p
                        // rises.
                        GUI.color = new Color(1f, 1f, 1f, (.3f + .7f * p) * keep.a);
                        UIKit.DrawPanel(key, new Color(0, 0, 0, 0), din, dcorner, dw, 9f, 0f);
                        GUI.color = keep;
                    }
                }
                UIKit.DrawPanel(key, Color.Lerp(P.Deep, P.Gold, .10f), P.Gold, UiSchema.SysCodex, 14f, 2f, 0f, 3f);
                // A faint white wash while _keyDown is set, drawn after the base panel so it lies
                // on top.
                if (_keyDown) UIKit.DrawPanel(key, new Color(1, 1, 1, .08f), new Color(1, 1, 1, 0), 14f, .01f, 0f, 0f);
                Rect bk = new Rect(key.x + 12f * s, key.center.y - book / 2f, book, book);
                Color gold = GUI.color;
                // The soft halo behind the book is 1.7 times the icon and offset by .35 of its
                // size each way, so it stays centred on it. Its alpha moves between .18 and .40
                // with the pulse.
                GUI.color = new Color(P.Gold.r, P.Gold.g, P.Gold.b, (.18f + .22f * p) * gold.a);
                GUI.DrawTexture(new Rect(bk.x - book * .35f, bk.y - book * .35f, book * 1.7f, book * 1.7f),
                                NavRadial.Soft());
                GUI.color = new Color(P.Gold.r, P.Gold.g, P.Gold.b, gold.a);
                GUI.DrawTexture(bk, Book());
                GUI.color = gold;
            }
            // Text starts after a 12s margin, the icon and a 12s gap. The 34s kept free on the
            // right holds the ">" mark drawn at xMax - 30s.
            float tx = key.x + 24f * s + book;
            float tw = key.xMax - 34f * s - tx;
            float ty = key.y + 9f * s;
            float tH = UIKit.LineH(_keyT), sH = UIKit.LineH(_keySub), cH = Mathf.Max(UIKit.LineH(_keyCont), UIKit.LineH(_keyChap));
            UIKit.Fit(new Rect(tx, ty, tw, tH), "THE CODEX", _keyT, .62f);
            ty += tH;
            UIKit.Fit(new Rect(tx, ty, tw, sH), "how everything works", _keySub, .62f);
            ty += sH + 2f * s;
            // _codexAt is null when the hook is missing, answered empty or threw, so the line
            // offers a first read instead of a chapter.
            if (_codexAt == null) UIKit.Fit(new Rect(tx, ty, tw, cH), "START HERE", _keyCont, .62f);
            else {
                // CONTINUE: takes at most half the text width, so a long chapter name still gets
                // room. FitRaw with richText off draws the chapter name as plain characters.
                float ctw = Mathf.Min(tw * .5f, UIKit.Width("CONTINUE:", _keyCont));
                UIKit.Fit(new Rect(tx, ty, ctw, cH), "CONTINUE:", _keyCont, .62f);
                UIKit.FitRaw(new Rect(tx + ctw + 6f * s, ty, tw - ctw - 6f * s, cH), _codexAt, _keyChap, .62f);
            }
            UIKit.Fit(new Rect(key.xMax - 30f * s, key.y, 20f * s, key.height), ">", _keyT, .62f);
            // The whole key is one invisible button over the drawn art. A tap is refused while an
            // account delete is in flight, and Draw opens the codex only after the rows are drawn.
            return UIKit.Button(key, "", GUIStyle.none) && !_delBusy;
        }

        /// <summary>
        /// The open codex: a book seen from above, drawn from the BOOK cells.
        /// </summary>
        private static Texture2D Book() {
            // Built on the first call and kept in _book for every later call.
            if (_book != null) return _book;
            var t = new Texture2D(66, 66, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "ui-sys-book"
            };
            _book = t;
            // 66 × 66 pixels, all transparent until a cell fills them.
            var px = new Color[4356];
            // cells 4px, origin bottom-left of the 66px - the file reads top-down like the art
            for (int r = 0; r + 3 < BOOK.Length; r += 4)
                for (int yy = BOOK[r + 1] * 4; yy < (BOOK[r + 1] + BOOK[r + 3]) * 4; yy++)
                    for (int xx = BOOK[r] * 4; xx < (BOOK[r] + BOOK[r + 2]) * 4; xx++) {
                        // Each group of four entries is one rectangle in 4px cells: x and top give
                        // its corner, w and h its size. Pixel columns xx run from x*4 to (x+w)*4 -
                        // 1, and rows yy likewise from top*4. The +1 moves everything one pixel
                        // in, and y = 65 - (yy + 1) turns the top-down rows into Texture2D's
                        // bottom-up order, so yy = 0 lands on texture row 64. The bounds check
                        // drops any pixel outside the 66px square.
                        int x = xx + 1, y = 65 - (yy + 1);
                        if (x >= 0 && x < 66 && y >= 0 && y < 66) px[y * 66 + x] = Color.white;
                    }
            // Apply uploads the filled array to the GPU; until then the texture would not show the
            // pixels.
            _book.SetPixels(px);
            _book.Apply();
            return _book;
        }

        /// <summary>
        /// Its length must stay a multiple of four, since the loop's r + 3 test drops a trailing
        /// partial group.
        /// </summary>
        private static readonly int[] BOOK = {   // x, top, w, h - an open book from above, 4px cells on a 16-grid
            1,4,6,2,   9,4,6,2,   1,4,2,9,   13,4,2,9,   // the outer cover
            1,11,6,2, 9,11,6,2, 7,3,2,11, 4,7,2,1, 10,7,2,1, 4,9,2,1, 10,9,2,1 // the pages' near edge
        };

        // ROW NOTES - one line per BUS_ROWS row: the label names the bus, the note what it carries.
        private static readonly string[] BUS_ROWS = {
            "INTERFACE", "EFFECTS", "BATTLE", "VALE", "AMBIENCE"
        };
        /// <summary>
        /// DrawSound indexes this together with BUS_ROWS and BUS_MARKS by bus number 0..4. All
        /// three must keep five entries in the same order to match the loop bound there.
        /// </summary>
        private static readonly string[] BUS_NOTES = {
            "buttons and menus",
            "rewards and new buddies",
            "fights in the arena",
            "your buddies in the vale",
            "wind, rain and water in the vale"
        };
        // The guide mark each BUS_ROWS row sends - one to one with the list above.
        private static readonly string[] BUS_MARKS = { "bus.ui", "bus.fx", "bus.battle", "bus.vale", "bus.ambient" };
        /// <summary>
        /// Index 0 is high quality and 1 is low. DrawSound maps SoundPrefs.HighQuality to and from
        /// this order.
        /// </summary>
        private static readonly string[] OPT_QUALITY = { "HIGH", "LOW" };

        private static void DrawSound(ref float y, float rw, float rowH) {
            // The SoundOn and MusicOn setters write the preference and bump Version themselves;
            // the guide mark tells the guide which setting changed.
            if (Toggle(ref y, rw, rowH, "SOUND FX", "taps, clicks and sound effects", SoundOn, out bool v)) { SoundOn = v; Guide.Mark("sys.set", "sfx"); }
            if (Toggle(ref y, rw, rowH, "MUSIC", "the background music", MusicOn, out v)) { MusicOn = v; Guide.Mark("sys.set", "music"); }
            // Choice returns the current index when the row is off-screen or untouched, so the
            // pick != current test fires only on a real tap of a different option. MUSIC_NOTES is
            // indexed by MusicLevel, which its setter and loader clamp to 0..4.
            int irow = Choice(ref y, rw, rowH, "MUSIC LEVEL", MUSIC_NOTES[MusicLevel], OPT_MUSIC, MusicLevel);
            if (irow >= 0 && irow != MusicLevel) { MusicLevel = irow; Guide.Mark("sys.set", "musiclevel"); }
            int vrow = Choice(ref y, rw, rowH, "VOICES", VOICE_NOTES[VoiceMode], OPT_VOICES, VoiceMode, "sys.row.voices");
            if (vrow >= 0 && vrow != VoiceMode) { VoiceMode = vrow; Guide.Mark("sys.set", "voices"); }
            // LEVEL_NOTES and OPT_LEVEL have four entries, matching VoiceLevel's clamp to 0..3.
            int vlvl = Choice(ref y, rw, rowH, "VOICE LEVEL", LEVEL_NOTES[VoiceLevel], OPT_LEVEL, VoiceLevel);
            if (vlvl >= 0 && vlvl != VoiceLevel) { VoiceLevel = vlvl; Guide.Mark("sys.set", "voicelevel"); }
            // THE MIX - each bus's level, and AUDIO QUALITY, which takes hold after a restart
            for (int b = 0; b < 5; b++) {
                // SoundPrefs is not one of this class's own setters, so Version is bumped here by
                // hand for the pages that compare against it.
                int cur = SoundPrefs.Level(b);
                int pick = Choice(ref y, rw, rowH, BUS_ROWS[b], BUS_NOTES[b], SoundPrefs.STEP_NAMES, cur);
                if (pick >= 0 && pick != cur) { SoundPrefs.SetLevel(b, pick); Version++; Guide.Mark("sys.set", BUS_MARKS[b]); }
            }
            bool hq = SoundPrefs.HighQuality;
            int qual = Choice(ref y, rw, rowH, "AUDIO QUALITY", hq ? "the best sound (after a restart)"
                                                                   : "lighter, for older phones (after a restart)", OPT_QUALITY, hq ? 0 : 1);
            // (qual == 0) != hq is true only when the picked option differs from the current
            // setting. Picking HIGH while already high does nothing.
            if (qual >= 0 && (qual == 0) != hq) { SoundPrefs.HighQuality = qual == 0; Version++; Guide.Mark("sys.set", "audioquality"); }
        }

        private static void DrawDisplay(ref float y, float rw, float rowH) {
            // Nearest snaps the current scale to a listed size, so IndexOf can find it despite
            // small float drift. If the list is empty the index is -1 and no option is lit.
            int cur = System.Array.IndexOf(UIKit.TextSizes, Nearest(UIKit.TextScale));
            int irow = Choice(ref y, rw, rowH, "TEXT SIZE", "how big the writing is", UIKit.TextSizeNames, cur, "sys.row.textsize");
            // Unlike the property setters, SetTextScale does not bump Version here, so it is
            // bumped by hand.
            if (irow != cur && irow >= 0) { UIKit.SetTextScale(UIKit.TextSizes[irow]); Version++; Guide.Mark("sys.set", "textsize"); }
            int deck = Choice(ref y, rw, rowH, "CARD VIEW", DeckView ? "cards in a stack" : "one card at a time", OPT_DECK, DeckView ? 0 : 1);
            if (deck >= 0 && (deck == 0) != DeckView) { DeckView = deck == 0; Guide.Mark("sys.set", "cardview"); }
            int motion = Choice(ref y, rw, rowH, "CARD MOTION", CardMotion ? "cards tilt and shine as you move" : "cards stay calm and still", OPT_MOTION, CardMotion ? 0 : 1);
            if (motion >= 0 && (motion == 0) != CardMotion) { CardMotion = motion == 0; Guide.Mark("sys.set", "cardmotion"); }
            // THE CARE - HALO circles the buddy, DOCK is one row of buttons, CLASSIC is the familiar card
            int care = Choice(ref y, rw, rowH, "THE CARE", CARE_NOTES[CareStyle], OPT_CARE, CareStyle, "sys.row.care");
            if (care >= 0 && care != CareStyle) { CareStyle = care; Guide.Mark("sys.set", "care"); }
            // Turning haptics on gives one Buzz(12) at once; turning them off gives none.
            if (Toggle(ref y, rw, rowH, "HAPTICS", "small buzzes when you tap", HapticsOn, out bool hv)) { HapticsOn = hv; if (hv) Haptics.Buzz(12); Guide.Mark("sys.set", "haptics"); }
            // SUPPORT - the support button on the start screen
            if (Toggle(ref y, rw, rowH, "SUPPORT BOX", "the support button on the start screen", SupportOn, out bool sv)) { SupportOn = sv; Guide.Mark("sys.set", "supportbox"); }
        }

        private static void DrawTheme(ref float y, float rw, float rowH) {
            if (ThemeBody == null) {
                Info(ref y, rw, rowH, "OS THEME", "open the archive to change it");
                return;
            }
            try {
                // The hook draws the whole tab and returns the y after it, which Draw uses to
                // measure the tab's height. It receives the view height and the drag flag that the
                // built-in rows also use.
                y = ThemeBody(y, rw, _viewH, _dragged);
            } catch (Exception x) {
                // logged once - a broken body would otherwise log every frame
                if (!_themeErr) {
                    // A throw leaves y where it was, so the tab measures as if its body were
                    // empty.
                    _themeErr = true;
                    Debug.LogError("[SYS] OS THEME: " + x);
                }
            }
        }

        private static void DrawAccount(ref float y, float rw, float rowH) {
            // Polled on every draw of this tab, so the SIGN OUT label and RunAct's guard see the
            // current state.
            _signingOut = SigningOut != null && SigningOut();
            // _practiceHeld is refreshed with the hook text in Draw. While it is set, only the
            // practice info, the curator card and the operator file row are offered.
            if (_practiceHeld) {
                Info(ref y, rw, rowH, "ARCHIVE", "PRACTICE - yours is back after the tour");
                CuratorCard(ref y, rw);
                FileRow(ref y, rw, rowH);
                return;
            }
            if (SignedIn == null || !SignedIn()) {
                // The tap only records Act.SignIn. RunAct checks the guide and opens the sign-in
                // sheet after the rows are drawn.
                if (Button(ref y, rw, rowH, "OPERATOR", "playing offline - sign in to keep your buddies safe ONLINE", "SIGN IN", null, true, false, true))
                    _act = Act.SignIn;
                CuratorCard(ref y, rw);
                FileRow(ref y, rw, rowH);
                return;
            }
            Info(ref y, rw, rowH, "OPERATOR", _acct, true);
            CuratorCard(ref y, rw);
            FileRow(ref y, rw, rowH);
            bool online = OnlineSlot != null && OnlineSlot();
            // In OPT_SLOT, index 1 is ONLINE. Choosing the other slot only records an act, because
            // RunAct then hides the sheet and reloads the scene.
            int slot = Choice(ref y, rw, rowH, "ARCHIVE", online ? "your online buddies" : "this phone's own buddies", OPT_SLOT, online ? 1 : 0, null, online ? Plain.GOOD : Plain.OKAY);
            if (slot >= 0 && (slot == 1) != online) _act = slot == 1 ? Act.SlotOnline : Act.SlotOffline;
            // _nexusInk is worked out from the status text by NexusInk, so the line wears its
            // state's colour.
            if (Button(ref y, rw, rowH, "NEXUS", _nexus, "SYNC", null, false, false, false, _nexusInk)) _act = Act.Sync;
            // SURE? disarms itself after a few seconds
            if (_signOutArmed && Time.unscaledTime - _armT > 3.5f) _signOutArmed = false;
            // Two taps within 3.5 seconds are needed. The first arms SURE? if the guide allows
            // account actions, and the second records the sign-out. Taps while a sign-out is
            // already running do nothing.
            if (Button(ref y, rw, rowH, "SIGN OUT", "saves your buddies first, then signs out",
                       _signingOut ? "SIGNING OUT..." : _signOutArmed ? "SURE?" : "SIGN OUT") && !_signingOut) {
                if (_signOutArmed) _act = Act.SignOut;
                else if (Guide.Allows("operator.account")) { _signOutArmed = true; _armT = Time.unscaledTime; }
            }
            if (DeleteAccount != null) {
                if (Button(ref y, rw, rowH, "DELETE ACCOUNT", "removes your account and online buddies forever", "DELETE", null, true, true))
                    _act = Act.Delete;
            }
        }

        private static void FileRow(ref float y, float rw, float rowH) {
            // Offered in every account branch, but only when the host wired the operator-file
            // hook.
            if (OpenOperatorFile == null) return;
            if (Button(ref y, rw, rowH, "THE OPERATOR FILE", "your picture, name and record", "OPEN >", null, true, false, true))
                _act = Act.OperatorFile;
        }

        private static void DrawArchive(ref float y, float rw, float rowH) {
            // any records whether at least one archive row was drawn, so the tab never comes up
            // empty.
            bool any = false;
            if (ArchiveLine != null) {
                Info(ref y, rw, rowH, "ROOM", _room);
                any = true;
            }
            if (Export != null) {
                any = true;
                if (Button(ref y, rw, rowH, "BACKUP", "save a copy of all your buddies", "EXPORT", null, true, false, true))
                    _act = Act.Export;
            }
            if (Import != null) {
                any = true;
                if (Button(ref y, rw, rowH, "RESTORE", "bring buddies back from your last copy", "IMPORT"))
                    _act = Act.Import;
            }
            if (!any) Info(ref y, rw, rowH, "ARCHIVE", "open the archive to back up");
        }

        private static void DrawAbout(ref float y, float rw, float rowH) {
            // PRIVACY needs OpenCodex because RunAct opens the codex at its privacy chapter.
            // SUPPORT THE ARCHIVE is always shown.
            Info(ref y, rw, rowH, "BUILD", _about, true);
            if (ReplayInduction != null) {
                if (Button(ref y, rw, rowH, "THE TOUR", "take the tour again - your buddies stay safe", "REPLAY", "sys.row.induction"))
                    _act = Act.Replay;
            }
            if (OpenCodex != null) {
                if (Button(ref y, rw, rowH, "PRIVACY", "what we keep and how to delete it", "READ"))
                    _act = Act.Privacy;
            }
            if (Button(ref y, rw, rowH, "SUPPORT THE ARCHIVE", "donate safely in your browser", "OPEN"))
                _act = Act.Support;
        }

        // the curator card's text and tokens, re-read only when the looks change
        private static readonly List<string> _tokens = new List<string>();
        private static string _cName = "", _cTitle = "", _cBadge = "", _cToken = "";
        private static int _cardVer = int.MinValue;

        private static void ReadCard() {
            // PageLooks.Version is the cache key. Show resets _cardVer, so each open re-reads the
            // hooks once. Missing hooks fall back: the name to empty, and the title, badge and
            // token to PageLooks' own values.
            if (_cardVer == PageLooks.Version) return;
            _cardVer = PageLooks.Version;
            _cName = Ask(CuratorName, "");
            _cTitle = Ask(CuratorTitle, PageLooks.Title);
            _cBadge = Ask(CuratorBadge, PageLooks.Badge);
            _cToken = Ask(CuratorToken, PageLooks.Token);
            _tokens.Clear();
            if (TokensHeld == null) return;
            IList<string> held = null;
            // A throwing hook is logged by exception type only and leaves the shelf empty.
            try { held = TokensHeld(); }
            catch (Exception x) { Debug.LogWarning("[UI] SYS tokens hook: " + x.GetType().Name); }
            if (held == null) return;
            // Only ids that PageLooks classes as "token" are kept, each once, in the hook's order.
            foreach (string id in held)
                if (PageLooks.KindOf(id) == "token" && !_tokens.Contains(id)) _tokens.Add(id);
        }

        private static void CuratorCard(ref float y, float w) {
            ReadCard();
            bool hooked = CuratorName != null || TokensHeld != null || CuratorTitle != null || CuratorBadge != null || CuratorToken != null;
            // With no hook wired and every fallback empty, the card is skipped and takes no space.
            if (!hooked && _cTitle.Length == 0 && _cBadge.Length == 0 && _cToken.Length == 0) return;
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            float cw = w - 24f * s;
            float lineH = CuratorLine.NameH + CuratorLine.TitleChipHeight() + 2f * s;
            // An empty shelf reserves one text line for the hint instead.
            float shelfH = _tokens.Count > 0 ? CuratorLine.LabelH + 4f * s + CuratorLine.ShelfHeight(cw, _tokens.Count)
                                             : UIKit.LineH(_val);
            // 10s top padding, the name line, an 8s gap, the shelf and 10s bottom padding. At s =
            // 1 with a 40px name line and a 60px shelf that comes to 128.
            float h = 10f * s + lineH + 8f * s + shelfH + 10f * s;
            Rect r = UiLayout.Place(UiSchema.SysCard, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            // An off-screen card still advances y by its full height, so the measured tab height
            // stays right.
            if (Off(r.y, r.height)) { y += r.height + 6f * s; return; }
            y += r.height + 6f * s;
            UIKit.DrawPanel(r, P.Deep, P.Line, UiSchema.SysCard, 12f, 2f, 0f, 0f);
            // cw is taken again from the placed rect, because the layout can resize the card.
            cw = r.width - 24f * s;
            CuratorLine.Draw(new Rect(r.x + 12f * s, r.y + 10f * s, cw, lineH), _cName, _cTitle, _cBadge, P, null);
            float sy = r.y + 10f * s + lineH + 8f * s;
            if (_tokens.Count > 0) {
                CuratorLine.ShelfLabel(new Rect(r.x + 12f * s, sy, cw, CuratorLine.LabelH), P);
                CuratorLine.Shelf(new Rect(r.x + 12f * s, sy + CuratorLine.LabelH + 4f * s, cw, CuratorLine.ShelfHeight(cw, _tokens.Count)),
                                  _tokens, _cToken, null);
                return;
            }
            UIKit.Fit(new Rect(r.x + 12f * s, sy, cw, UIKit.LineH(_val)), "NO TOKENS YET - FIND THEM IN THE MARKET", _val, .62f);
        }

        /// <summary>
        /// CARE_IDS is the saved form of each OPT_CARE option, in the same order. LoadPrefs maps a
        /// stored id back to its index, and CareStyle writes the id.
        /// </summary>
        private static readonly string[] OPT_CARE = { "HALO", "DOCK", "CLASSIC" };
        private static readonly string[] CARE_IDS = { "halo", "dock", "classic" };
        private static readonly string[] CARE_NOTES = { "buttons circle your buddy in the vale",
                                                        "one row of buttons in the vale",
                                                        "the classic card and buttons" };
        /// <summary>
        /// WHISPER..FULL are VoiceLevel 0..3, with their notes in the same order in LEVEL_NOTES.
        /// </summary>
        private static readonly string[] OPT_LEVEL  = { "WHISPER", "SOFT", "MID", "FULL" };
        private static readonly string[] LEVEL_NOTES = { "very quiet", "quiet, under the music", "as loud as the music", "full volume" };
        /// <summary>
        /// VoiceMode 0..2 in this order, matched line for line by VOICE_NOTES.
        /// </summary>
        private static readonly string[] OPT_VOICES = { "FULL", "CALM", "OFF" };
        private static readonly string[] OPT_DECK   = { "DECK", "SINGLE" };
        private static readonly string[] OPT_MOTION = { "FULL", "CALM" };
        // the ARCHIVE row's two slots - this phone's buddies or the online ones
        private static readonly string[] OPT_SLOT   = { "OFFLINE", "ONLINE" };

        // One line under VOICES, so the setting reads as what the player will hear rather than a bare code.
        private static readonly string[] VOICE_NOTES = {
            "your buddies chatter all the time",
            "your buddies talk when you play with them",
            "your buddies stay quiet"
        };

        /// <summary>
        /// MusicLevel 0..4 in this order, matched line for line by MUSIC_NOTES.
        /// </summary>
        private static readonly string[] OPT_MUSIC = { "FAINT", "QUIET", "SOFT", "MID", "FULL" };

        // One line under MUSIC LEVEL, in the same spirit as the voice row's.
        private static readonly string[] MUSIC_NOTES = {
            "only just there", "very quiet", "quiet, under everything", "medium", "full volume"
        };

        // tints the marked words of the notes
        private static readonly TintMemo _hue = new TintMemo();

        // the note under a label - rich, so the yellow marks are honoured
        private static string Rich(string note) => string.IsNullOrEmpty(note) ? "" : _hue.Dim(note, ArchiveTheme.P);

        // the settled height of the framed panel - measured, so it is only ever a cap, never a gap
        private static float _sheetH = -1f;

        // ONLINE's words in the colour online shows everywhere - working, good, okay or bad.
        private static Color NexusInk(string line) {
            // An empty line returns a colour with zero alpha. Labels reads that as no ink, so the
            // note keeps its usual rich style.
            if (string.IsNullOrEmpty(line)) return default;
            // This test comes first, so a status that starts with online but still carries dots
            // reads as INFO.
            if (line.IndexOf("...", StringComparison.Ordinal) >= 0) return Plain.INFO; // "checking..." / "working..."
            if (line.StartsWith("online", StringComparison.OrdinalIgnoreCase)) return Plain.GOOD;
            if (line.StartsWith("offline", StringComparison.OrdinalIgnoreCase)) return Plain.OKAY;
            if (line.StartsWith("no connection", StringComparison.OrdinalIgnoreCase) || line.StartsWith("unreachable", StringComparison.OrdinalIgnoreCase)) return Plain.BAD;
            // anything else is a deferral, not a failure
            return Plain.OKAY;
        }

        // The panel text, cached and refreshed at most twice a second.
        private static string _acct = "", _nexus = "", _room = "", _about = "";
        /// <summary>
        /// _linesAt is the time of the next refresh. -1 forces a refresh on the next Draw; Show,
        /// Sync and SignOut set it that way.
        /// </summary>
        private static float _linesAt = -1f;
        private static int _linesVer = int.MinValue;   // a Version bump re-reads at once

        /// <summary>
        /// True when a row lies wholly outside the view, with a 4px margin either side. Such rows
        /// are not drawn but still count toward the tab height.
        /// </summary>
        private static bool Off(float y, float h) { return y + h < -4f || y > _viewH + 4f; }

        // the height a row needs, so long words grow it instead of running off both edges -
        // the note's width is the same number Labels wraps against
        private static float NoteH(string note, float w, bool prose = true) { return NoteHW(note, w * .52f, prose); }
        /// <summary>
        /// Rich notes are measured with the rich style and their tinted markup, and raw notes with
        /// the plain style, so the height matches what Labels draws. An empty note adds no height.
        /// </summary>
        private static float NoteHW(string note, float nw, bool prose = true) {
            return string.IsNullOrEmpty(note) ? 0f : UIKit.TextH(prose ? _valT : _val, prose ? Rich(note) : note, nw); }

        // one home for the height a row needs
        private static float RowH(float h, float w, string note, bool prose = true) {
            // Example at s = 1 with a 20px label line and a 30px two-line note: 6 + 20 + 30 + 8 =
            // 64, so a 44px base row grows to 64.
            float s = UIKit.Scale;
            // 6px above the label and 8px under the text, the SAME on every row kind
            return Mathf.Max(h, 6f * s + UIKit.LineH(_row) + NoteH(note, w, prose) + 8f * s);
        }

        // Label and note. prose notes are rich text; raw ones are hook output drawn as it is.
        private static void Labels(Rect r, string label, string note, bool prose = true, Color ink = default,
                                   float noteW = -1f) {
            // The label takes the left half of the row; callers draw their controls on the right.
            float s = UIKit.Scale, lh = UIKit.LineH(_row);
            UIKit.Fit(new Rect(r.x + 12f * s, r.y + 6f * s, r.width * .5f, lh), label, _row, .62f);
            if (string.IsNullOrEmpty(note)) return;
            // the note's own width is the same number NoteH wrapped it against
            Rect rr = new Rect(r.x + 12f * s, r.y + 6f * s + lh, noteW > 0f ? noteW : r.width * .52f, r.height - lh - 6f * s);
            // a set ink paints the note in one plain colour
            if (ink.a > 0f) { var st = UIKit.Colored(_val, ink); if (prose) UIKit.Label(rr, note, st); else UIKit.LabelRaw(rr, note, st); return; }
            // Without ink, prose notes get the tinted rich style and raw notes the plain one.
            UIKit.Label(rr, prose ? Rich(note) : note, prose ? _valT : _val);
        }

        private static bool Toggle(ref float y, float w, float h, string label, string note, bool on, out bool v) {
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            // v starts as the current value, so an off-screen or untouched toggle hands back what
            // it was given.
            h = RowH(h, w, note);
            v = on;
            Rect r = UiLayout.Place(UiSchema.SysRow, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            if (Off(r.y, r.height)) { y += r.height + 6f * s; return false; }
            y += r.height + 6f * s;
            UIKit.DrawPanel(r, P.Deep, P.Line, UiSchema.SysRow, 12f, 2f, 0f, 0f);
            Labels(r, label, note);
            // The ON/OFF button is 96s wide, 12s in from the right edge and centred vertically. A
            // press that became a drag does not count as a tap.
            if (UIKit.FitButton(new Rect(r.xMax - 108f * s, r.y + (r.height - 36f * s) / 2f, 96f * s, 36f * s), on ? "ON" : "OFF", on ? UIKit.BtnPri : UIKit.Btn) && !_dragged) { v = !on; return true; }
            return false;
        }

        // Four or more options with a word of three letters or more get a full-width row of
        // buttons of their own under the label.
        private static bool Stacked(string[] opts) {
            // OPT_LEVEL has four options and WHISPER is longer than two letters, so it stacks.
            // OPT_VOICES has three, so it stays inline, and four two-letter options would stay
            // inline too.
            if (opts.Length < 4) return false;
            for (int i = 0; i < opts.Length; i++) if (opts[i].Length >= 3) return true;
            return false;
        }

        private static int Choice(ref float y, float w, float h, string label, string note, string[] opts, int cur, string tid = null, Color ink = default) {
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            bool stack = Stacked(opts);
            // A stacked row's note wraps across the full width minus margins. The row then adds a
            // 36s button band with 10s beneath it.
            h = stack ? Mathf.Max(h, 6f * s + UIKit.LineH(_row) + NoteHW(note, w - 24f * s) + 8f * s + 36f * s + 10f * s)
                      : RowH(h, w, note);
            Rect r = UiLayout.Place(UiSchema.SysRow, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            // Off-screen rows return cur, so callers see no change.
            if (Off(r.y, r.height)) { y += r.height + 6f * s; return cur; }
            y += r.height + 6f * s;
            if (tid != null && Guide.On) Guide.Target(tid, r);
            UIKit.DrawPanel(r, P.Deep, P.Line, UiSchema.SysRow, 12f, 2f, 0f, 0f);
            Labels(r, label, note, true, ink, stack ? r.width - 24f * s : -1f);
            if (stack) {
                int next = cur;
                // Stacked buttons share the width evenly. At s = 1 on a 400px row with five
                // options, each is (376 - 24) / 5 = 70.4 wide.
                float gap = 6f * s, bw = (r.width - 24f * s - gap * (opts.Length - 1)) / opts.Length;
                float by = r.yMax - 10f * s - 36f * s;
                for (int i = 0; i < opts.Length; i++)
                    if (UIKit.FitButton(new Rect(r.x + 12f * s + (bw + gap) * i, by, bw, 36f * s), opts[i], i == cur ? UIKit.BtnPri : UIKit.Btn) && !_dragged) next = i;
                return next;
            }
            // Inline buttons are at most 64s wide and together fit in about the right 46% of the
            // row, and cx right-aligns them with a 12s margin. With three options on a 400px row
            // at s = 1, each is 57.3 wide and the first starts 192 from the right edge.
            float cw = Mathf.Min(64f * s, r.width * .46f / opts.Length - 4f * s);
            float cx = r.xMax - 12f * s - (cw + 4f * s) * opts.Length + 4f * s;
            int next2 = cur;
            for (int i = 0; i < opts.Length; i++)
                if (UIKit.FitButton(new Rect(cx + (cw + 4f * s) * i, r.y + (r.height - 36f * s) / 2f, cw, 36f * s), opts[i], i == cur ? UIKit.BtnPri : UIKit.Btn) && !_dragged) next2 = i;
            return next2;
        }

        private static bool Button(ref float y, float w, float h, string label, string note, string act, string tid = null, bool prose = true, bool danger = false, bool main = false, Color ink = default) {
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            // Unlike Info, a button row grows to fit its note.
            h = RowH(h, w, note, prose);
            Rect r = UiLayout.Place(UiSchema.SysRow, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            if (Off(r.y, r.height)) { y += r.height + 6f * s; return false; }
            y += r.height + 6f * s;
            if (tid != null && Guide.On) Guide.Target(tid, r);
            if (danger) UIKit.DrawPanel(r, Color.Lerp(P.Deep, P.Red, .16f), P.Red, UiSchema.SysRow, 12f, 2.5f, 6f, 0f);
            else UIKit.DrawPanel(r, P.Deep, P.Line, UiSchema.SysRow, 12f, 2f, 0f, 0f);
            // a danger row's words wear the danger ink
            if (danger) { var was = GUI.color; GUI.color = DangerInk; Labels(r, label, note, prose); GUI.color = was; }
            else Labels(r, label, note, prose, ink);
            Rect fb = new Rect(r.xMax - 108f * s, r.y + (r.height - 36f * s) / 2f, 96f * s, 36f * s);
            // danger takes precedence over main when picking the button style.
            bool pick = UIKit.FitButton(fb, act, danger ? UIKit.BtnDanger : main ? UIKit.BtnPri : UIKit.Btn) && !_dragged;
            // main rows, unless also danger, pass their button rect to Plain.Act after the button
            // is drawn.
            if (main && !danger) Plain.Act(fb, .6f);
            return pick;
        }

        private static void Info(ref float y, float w, float h, string label, string text, bool raw = false) {
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            // Info keeps the given height and does not grow for long text. The value is
            // right-aligned in the right 68% of the row.
            Rect r = UiLayout.Place(UiSchema.SysRow, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            if (Off(r.y, r.height)) { y += r.height + 6f * s; return; }
            y += r.height + 6f * s;
            UIKit.DrawPanel(r, P.Deep, P.Line, UiSchema.SysRow, 12f, 2f, 0f, 0f);
            float lh = UIKit.LineH(_row);
            UIKit.Fit(new Rect(r.x + 12f * s, r.y + 6f * s, r.width * .3f, lh), label, _row, .62f);
            var st = UIKit.Colored(_val, P.Ink);
            st.alignment = TextAnchor.MiddleRight;
            Rect vr = new Rect(r.x + r.width * .32f, r.y + 4f * s, r.width * .68f - 12f * s, r.height - 8f * s);
            // raw = hook output drawn as it is; prose text goes through the rich label
            if (raw) UIKit.LabelRaw(vr, text ?? "", st); else UIKit.Label(vr, text ?? "", st);
        }
    }
}
