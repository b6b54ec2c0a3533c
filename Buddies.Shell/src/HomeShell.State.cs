/*
 * Holds the home screen's state and the small routines that keep it current each frame. Reads fill
 * the buddy rows, the vale tiles and each page's cached words, and the drawing code then uses
 * those caches. Many floats start at -1 or -10, so the first frame finds them stale and computes
 * them. A REFRESH starts in Refresh as either an account sync task or a link pass. UpdateAsk polls
 * it each frame and, once it ends, forces a read; NoteArrivals and ReportAsk then run after that
 * read. The items page rebuilds only when a signature of its inputs changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.Cards;
using Buddies.Cards.Codex;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Net;
using Buddies.UI;

namespace Buddies.Shell
{
    /// <summary>
    /// The home screen's own state: its rows and tiles, its pages and their tables, the lists and
    /// the cached words each page draws, and the small workings that hold them -- the reads of the
    /// settings and items pages, the items page itself, the ask (REFRESH), arrivals and wake.
    /// </summary>
    public sealed partial class HomeShell : MonoBehaviour
    {
        // ---- the things it shows ------------------------------------------------------------

        /// <summary>One buddy the home vale holds.</summary>
        sealed class Row
        {
            /// <summary>
            /// The buddy's key in the static _held and _arrivedAt tables, so arrival news is
            /// tracked by id rather than by row object.
            /// </summary>
            public string Id;
            public string Name;
            public bool InVale;
            public bool Alive;
            public string State = "";
            public string Where = "";
            public string WhereId = "";
            public string WhereLine = "";
            public bool SendOk;
            public string SendWhy = "";
            /// <summary>
            /// Recomputed by NoteArrivals after every read: true while fewer than ArrivedFor
            /// seconds have passed since the id entered _arrivedAt. Seen clears it at once.
            /// </summary>
            public bool Arrived;
        }

        /// <summary>One owned vale, as a tile of the strip and a cell of the vales page.</summary>
        sealed class Tile
        {
            public string Id;
            public string Name = "";
            public string Tint;
            public string Key;
            public Color Col;
            /// <summary>
            /// Filled in place, never replaced, since the field is readonly.
            /// </summary>
            public readonly List<string> Faces = new List<string>();
            public bool Founded;
            public string LastOpen = "";
            /// <summary>
            /// A texture paired with ThumbAt, which holds a long stamp for that image.
            /// </summary>
            public Texture2D Thumb;
            public long ThumbAt;
            public string Count = "";
            public int Living;
            public string MoreFaces = "";
            public float NameW = -1f;
        }

        /// <summary>The pages, in the nav's order (PageNames follows it).</summary>
        enum Page { Home, Buddies, Vales, Items, Settings, Help }

        /// <summary>One REFRESH: the account's sync, or a pass of the phone's link.</summary>
        sealed class Ask
        {
            /// <summary>
            /// Chooses which road is in flight: when true, Sync holds the account's task; when
            /// false, Sync stays null and the link's driver carries the pass.
            /// </summary>
            public bool Account;
            /// <summary>
            /// Completes with a message string; an empty or null result is read as success by
            /// ReportAsk, and anything else is shown as the failure.
            /// </summary>
            public Task<string> Sync;
            /// <summary>
            /// Unscaled time at the start; UpdateAsk measures the link pass's 2-second and AskGap
            /// waits from it.
            /// </summary>
            public float At;
        }

        /// <summary>A row of the buddies page: 0 waiting here, 1 in a vale, 2 remembered.</summary>
        sealed class BRow
        {
            public Row R;
            public int Kind;
            public string Line = "";
            public string Why = "";
        }

        /// <summary>One thing the home vale holds, as the items page's card.</summary>
        sealed class ItemsCard
        {
            public string Item;
            public string Name;
            public string Desc;
            /// <summary>
            /// How many the pouch holds, taken from SendableItems; 0 for a pouch kind that is not
            /// held, which is still shown because Always is set.
            /// </summary>
            public int N;
            /// <summary>
            /// Built from N: 3 gives "x3", 0 gives "NONE".
            /// </summary>
            public string Count;
            public float CountW = -1f;
            /// <summary>A pouch row, shown even when none is left; a blueprint shows only while held.</summary>
            public bool Always;
            public bool Blueprint;
            /// <summary>
            /// Needs all three: at least one held, the way to the phone open (_itWayOn), and
            /// ArchiveStore.IsParcelItem accepting the item.
            /// </summary>
            public bool Sendable;
            /// <summary>
            /// The card's action word: "SET IT DOWN" for a blueprint, "GIVE IT" for a pouch item.
            /// </summary>
            public string Use;
        }

        /// <summary>One parcel between the home vale and the phone, as the items page's row.</summary>
        sealed class ItemsTrip
        {
            /// <summary>
            /// The first parcel line's item, or empty for a parcel with no lines.
            /// </summary>
            public string Item;
            public string Words;
            public string Line;
            /// <summary>
            /// Chosen by direction and state in ReadItemsPage; Col is set alongside it.
            /// </summary>
            public string Chip;
            public Color Col;
            public float ChipW = -1f;
        }

        // ---- the tables ------------------------------------------------------------------

        static readonly string[] PageNames = { "HOME", "BUDDIES", "VALES", "ITEMS", "SETTINGS", "HELP" };
        /// <summary>
        /// Four chip words; BRow.Kind has only three values, so the fourth stands apart from that
        /// numbering.
        /// </summary>
        static readonly string[] Chip3 = { "IN A VALE", "WAITING HERE", "REMEMBERED", "JUST ARRIVED" };
        static readonly string[] StepNum = { "1", "2", "3" };
        /// <summary>
        /// Three lines, matching the three entries of StepNum and the three heights held in
        /// _bStepH.
        /// </summary>
        static readonly string[] BSteps =
        {
            "ON YOUR PHONE, OPEN A BUDDY'S CARD.",
            "TAP MANAGE, THEN MOVE TO HOME VALE.",
            "PLUG IN OR USE WI-FI - IT ARRIVES HERE."
        };

        /// <summary>
        /// The settings page's sections; SecGlyphs and _secY are sized and read in step with this
        /// list.
        /// </summary>
        static readonly string[] SecNames = { "THE SCREEN", "SOUND", "THE LOOK", "TO READ", "YOUR ACCOUNT", "THIS APP", "ABOUT" };
        static readonly string[] SecGlyphs = { "eye", "speak", "frame", "deck", "user", "rotate", "house" };
        static readonly string[] SetScreenOpts = { "WINDOW", "FULL SCREEN" };
        static readonly string[] SetMsaaOpts = { "OFF", "2X", "4X", "8X" };
        /// <summary>
        /// ReadSettingsPage sets _stMotion to 0 when SysSheet.CardMotion is on and 1 when it is
        /// off, matching this order.
        /// </summary>
        static readonly string[] SetMotionOpts = { "MOVING", "STILL" };
        /// <summary>
        /// ReadSettingsPage clamps the stored care style into 0..2, so an out-of-range saved value
        /// still lands on an entry here.
        /// </summary>
        static readonly string[] SetCareOpts = { "HALO", "DOCK", "CLASSIC" };
        static readonly string[] SetCareNotes =
        {
            "THE BUTTONS CIRCLE YOUR BUDDY IN THE VALE.",
            "ONE ROW OF BUTTONS IN THE VALE.",
            "THE CLASSIC CARD AND ITS BUTTONS."
        };
        static readonly string[] SetOnOff = { "ON", "OFF" };
        /// <summary>
        /// Index 0 is OFF; ReadSettingsPage maps music off to 0 and music on to MusicLevel + 1, so
        /// level 2 becomes 3.
        /// </summary>
        static readonly string[] SetMusicOpts = { "OFF", "FAINT", "QUIET", "SOFT", "MID", "FULL" };
        /// <summary>
        /// Voice mode 2 reads as 0 (OFF); any other mode gives VoiceLevel + 1.
        /// </summary>
        static readonly string[] SetVoiceOpts = { "OFF", "WHISPER", "SOFT", "MID", "FULL" };
        /// <summary>
        /// _stTalk is 1 only when SysSheet.VoiceMode is 1, and 0 otherwise.
        /// </summary>
        static readonly string[] SetTalkOpts = { "ALL THE TIME", "WHEN YOU PLAY" };
        static readonly string[] SetBehind = { "GO QUIET", "PLAY ON" };
        /// <summary>
        /// _stQual is 0 when SoundPrefs.HighQuality is set and 1 when it is not.
        /// </summary>
        static readonly string[] SetQualOpts = { "HIGH", "LIGHT" };
        static readonly string[] SetPct = MakePct();

        static readonly string[] HelpTitles =
        {
            "YOUR PHONE AND THIS PC", "ONE ACCOUNT ON BOTH", "SENDING A BUDDY HOME", "WAKING A BUDDY INTO THE VALE",
            "LOOKING AFTER THEM", "SENDING BACK TO THE PHONE", "KEYS AND SETTINGS"
        };
        static readonly string[] HelpToc = { "THE LINK", "ONE ACCOUNT", "SENDING HOME", "WAKING", "LOOKING AFTER", "SENDING BACK", "KEYS" };
        /// <summary>
        /// Built from HelpTitles.Length, so HelpTitles must stay declared above it: static fields
        /// initialise in text order, and a later HelpTitles would still be null here.
        /// </summary>
        static readonly string[] HelpStep = MakeHelpSteps();
        /// <summary>
        /// One array of lines per entry of HelpTitles, in the same order as HelpToc.
        /// </summary>
        static readonly string[][] HelpBody =
        {
            new[] {
                "THE HOME VALE ON THIS PC AND THE APP ON YOUR PHONE ARE ONE ARCHIVE IN TWO PLACES.",
                "PAIR THEM ONCE: OPEN THE LINK HERE, THEN THE HOME VALE ON YOUR PHONE, AND CHECK THAT THE FOUR GLYPHS MATCH.",
                "AFTER THAT THEY FIND EACH OTHER BY THEMSELVES - OVER THE CABLE OR THE SAME WI-FI." },
            new[] {
                "SIGNED IN, THIS PC AND YOUR PHONE OPEN THE SAME ACCOUNT'S ARCHIVE.",
                "MOVES THEN TRAVEL THROUGH YOUR ACCOUNT, AND PAIRING DOES NOT MATTER.",
                "PLAY OFFLINE KEEPS AN ARCHIVE ON THIS PC ONLY - THE LINK CARRIES ITS MOVES." },
            new[] {
                "ON YOUR PHONE, OPEN A BUDDY'S CARD, TAP MANAGE, THEN MOVE TO HOME VALE.",
                "IT LEAVES THE PHONE AT ONCE AND ARRIVES HERE AT THE NEXT CONNECT OR SYNC.",
                "A BUDDY LIVES IN ONE PLACE AT A TIME - MOVING IT NEVER COPIES IT." },
            new[] {
                "A BUDDY THAT HAS ARRIVED WAITS HERE. WAKE PUTS IT INTO THE CHOSEN VALE.",
                "CHOOSE THE VALE ON THE HOME PAGE OR ON VALES - OPEN THE VALE TAKES YOU IN.",
                "ONCE IT LIVES IN A VALE, GO TO IT OPENS THAT VALE AND FOLLOWS IT." },
            new[] {
                "IN THE VALE YOUR BUDDIES EAT, PLAY, REST AND GET TO KNOW EACH OTHER.",
                "GIVE THEM FOOD AND KEEPSAKES FROM ITEMS. SPEAK TO THEM AND THEY LEARN YOUR WORDS.",
                "THE VALE GOES ON WHILE THE APP RUNS, AND CATCHES UP WHEN YOU COME BACK." },
            new[] {
                "SEND BACK, ON A WAITING BUDDY'S ROW OR ITS CARD, SENDS IT TO YOUR PHONE.",
                "SEND TO PHONE ON ITEMS DOES THE SAME FOR FOOD AND BLUEPRINTS.",
                "WHAT YOU SEND LEAVES HERE AT ONCE AND SHOWS ON THE PHONE AT ITS NEXT CONNECT OR SYNC." },
            new[] {
                "F11 SWITCHES BETWEEN A WINDOW AND THE FULL SCREEN.",
                "ESC CLOSES THE TOPMOST SHEET. THE ARROW KEYS TURN THESE PAGES AND STEP THROUGH CARDS.",
                "SETTINGS HOLDS THE SCREEN, THE SOUND, THE LOOK AND YOUR SAVE." },
        };
        /// <summary>
        /// Key caps for the keys named in the last help section.
        /// </summary>
        static readonly string[] HelpKeysCaps = { "F11", "ESC", "<  >" };

        static readonly string[] CpTabs = MakeCpTabs();
        static readonly Color CpMint = new Color(0.486f, 0.941f, 0.690f);
        static readonly Color CpPink = new Color(1f, 0.553f, 0.757f);
        static readonly Color CpGold = new Color(1f, 0.808f, 0.290f);

        // the card foil's inputs
        static readonly int P_Face = Shader.PropertyToID("_Face");
        /// <summary>
        /// Each ID is looked up once when the class loads; setting a material property by its int
        /// ID avoids hashing the name on every call.
        /// </summary>
        static readonly int P_Mask = Shader.PropertyToID("_Mask");
        static readonly int P_Buddy = Shader.PropertyToID("_Buddy");
        static readonly int P_Bloom = Shader.PropertyToID("_Bloom");
        static readonly int P_View = Shader.PropertyToID("_View");
        static readonly int P_Light = Shader.PropertyToID("_Light");
        static readonly int P_Look = Shader.PropertyToID("_Look");
        static readonly int P_Win = Shader.PropertyToID("_Win");
        static readonly int P_WinR = Shader.PropertyToID("_WinR");
        static readonly int P_WinPic = Shader.PropertyToID("_WinPic");
        static readonly int P_Live = Shader.PropertyToID("_Live");
        static readonly int P_Card = Shader.PropertyToID("_Card");
        static readonly int P_FxBA = Shader.PropertyToID("_FxBA");
        static readonly int P_FxFA = Shader.PropertyToID("_FxFA");
        static readonly int P_FinA = Shader.PropertyToID("_FinA");

        // ---- the state ------------------------------------------------------------------

        readonly List<Row> _rows = new List<Row>();
        readonly List<Tile> _tiles = new List<Tile>();
        readonly List<BRow> _bRows = new List<BRow>();
        /// <summary>
        /// Maps one string to another; its keys and values are not filled in these lines.
        /// </summary>
        readonly Dictionary<string, string> _livesIn = new Dictionary<string, string>();
        readonly Dictionary<string, string> _deedNames = new Dictionary<string, string>();
        /// <summary>
        /// Starts as "vale" before any read picks a deed; _deedName is the name Wake writes into
        /// its activity line.
        /// </summary>
        string _deedId = "vale";
        string _deedName = "";
        float _deedsAt = -100f;
        /// <summary>
        /// Reset to -10 after an ask ends, when the window regains focus, and when the codex sheet
        /// closes, so that the next read is due at once.
        /// </summary>
        float _readAt = -10f;
        string _account = "";
        string _toast = "";
        float _toastAt = -10f;
        float _styleK = -1f;
        string _goWords = "";
        string _buildLine = "";

        // the lists
        readonly HomeList _stripList = new HomeList { Across = true };
        /// <summary>
        /// The first list field declared without a setting; _stripList is the only one built with
        /// Across set.
        /// </summary>
        readonly HomeList _livingList = new HomeList();
        readonly HomeList _actList = new HomeList();
        readonly HomeList _linkList = new HomeList();
        readonly HomeList _updList = new HomeList();
        readonly HomeList _accList = new HomeList();
        readonly HomeList _bList = new HomeList();
        readonly HomeList _vList = new HomeList();
        readonly HomeList _itList = new HomeList();
        readonly HomeList _setList = new HomeList();
        readonly HomeList _helpBody = new HomeList();
        readonly HomeList _helpTocList = new HomeList();
        readonly HomeList _cpPageList = new HomeList();
        readonly HomeList _cpFileList = new HomeList();

        // the header, the nav and the home page's reads
        float _oK = -1f;
        float _chipK = -1f;
        string _chipAcc = "";
        string _chipLink = "";
        float _chipAccW;
        float _chipLinkW;
        /// <summary>
        /// One measured width per nav entry; sized from PageNames, so adding a page to that table
        /// grows this array with it.
        /// </summary>
        readonly float[] _navW = new float[PageNames.Length];
        int _navN = -1;
        string _navCount = "";
        string _livingTitle = "";
        string _countLine = "";
        string _refreshWord = "REFRESH";
        float _linkAt = -10f;
        float _linkH;
        string _lkState = "";
        string _lkArchive = "";
        string _lkRoad = "";
        string _lkWait = "";
        float _emptyW = -1f;
        int _moreN = -1;
        string _moreText = "";
        float _updLineW = -1f;
        int _actVer = -1;
        string _actLive = "";
        readonly List<string> _actAt = new List<string>();
        readonly List<string> _actText = new List<string>();
        readonly List<Color> _actCol = new List<Color>();

        // the buddies and vales pages
        string _bCounts = "";
        string _bWake = "";
        string _bEmptyLast = "";
        float _bStepW = -1f;
        /// <summary>
        /// One measured height for each of the three BSteps lines.
        /// </summary>
        readonly float[] _bStepH = new float[3];
        string _sendTitle = "";
        string _sendBody = "";
        float _sendBodyW = -1f;
        string _vHead = "";
        float _vK = -1f;

        // the card panel
        readonly List<string> _cpDeck = new List<string>();
        readonly List<DSection> _cpFileSecs = new List<DSection>();
        readonly DossierPanel _cpPanel = new DossierPanel();
        readonly DossierPanel _cpFilePanel = new DossierPanel();
        readonly Canvas2D _cpC = new Canvas2D();
        readonly Canvas2D _cpM = new Canvas2D();
        /// <summary>
        /// One width per card-panel tab; sized from CpTabs, which is initialised before any
        /// instance, so the length is known.
        /// </summary>
        readonly float[] _cpTabW = new float[CpTabs.Length];
        int _cpTab = -1;
        float _cpTabK = -1f;
        float _cpPageH = -1f;
        float _cpFileH = -1f;
        float _cpDecoK = -1f;
        float _cpBakeAt = -10f;
        float _cpMoreK = -1f;
        float _cpMoreW;
        string _cpName = "";
        string _cpCount = "";
        string _cpWake = "";
        string _cpWhere = "";
        string _cpHint = "";
        float _cpHintW = -1f;
        float _cpHintH;
        float _lvT = -1f;

        // the guide
        readonly float[] _helpLineH = new float[16];
        /// <summary>
        /// Set to -1, which no help section index equals, so the first layout measures the
        /// section's line heights.
        /// </summary>
        int _helpHFor = -1;
        float _helpHK = -1f;
        float _helpHW = -1f;

        // the settings page
        readonly float[] _secY = new float[SecNames.Length];
        /// <summary>
        /// -1 until measured; StartSettingsPage puts it back to -1 when the page opens.
        /// </summary>
        float _setContent = -1f;
        int _setVer = -1;
        /// <summary>
        /// Empty until StartSettingsPage fills it; the labels line up one to one with _stFpsVal.
        /// </summary>
        string[] _stFps = new string[0];
        int[] _stFpsVal = new int[0];
        /// <summary>
        /// Filled together with _stSizeW and _stSizeH in ReadSettingsPage, so index i names the
        /// size at _stSizeW[i] by _stSizeH[i].
        /// </summary>
        string[] _stSizes = new string[0];
        int[] _stSizeW = new int[0];
        int[] _stSizeH = new int[0];
        /// <summary>
        /// An index into the filtered _stSizes, or -1 in full screen or when the window's size is
        /// not a preset.
        /// </summary>
        int _stSizeCur = -1;
        string _stScreenNote = "";
        string _stSizeNote = "";
        string _stFpsNote = "";
        string _stCodex = "";
        string _stAcc = "YOUR ACCOUNT";
        string _stAccNote = "";
        string _stVersion = "";
        string _stSave = "";

        // the items page
        readonly List<ItemsCard> _itCards = new List<ItemsCard>();
        readonly List<ItemsTrip> _itTrips = new List<ItemsTrip>();
        /// <summary>
        /// One line per ItemsKeepers section: 0 food and keepsakes, 1 blueprints, 2 trips; _itElse
        /// and the two height arrays use the same indices.
        /// </summary>
        readonly string[] _itHow = new string[3];
        readonly string[] _itElse = new string[3];
        readonly float[] _itHowH = new float[3];
        readonly float[] _itElseH = new float[3];
        static readonly string[] ItemsKeepers = { "FOOD AND KEEPSAKES", "BLUEPRINTS", "TO AND FROM YOUR PHONE" };
        float _itK = -1f;
        float _itCardK = -1f;
        float _itMeasK = -1f;
        float _itMeasW = -1f;
        int _itMeasVer = -1;
        /// <summary>
        /// The last input signature; ReadItemsPage rebuilds the cards and trips only when a fresh
        /// signature differs from this one.
        /// </summary>
        string _itSig = "";
        /// <summary>
        /// -1 while no send-to-phone sheet is open; any value of 0 or more makes DrawItemsPage
        /// modal.
        /// </summary>
        int _itAsk = -1;
        string _itAskItem = "";
        string _itAskName = "";
        string _itAskHave = "";
        string _itAskAll = "";
        string _itAskLine = "";
        /// <summary>
        /// Marked volatile, so every read fetches the field's current value rather than a copy
        /// cached across threads.
        /// </summary>
        volatile string _itNote = "";
        volatile string _itPost = "";

        // arrivals: kept across the scene's visits, for the slot they were taken in
        static readonly HashSet<string> _held = new HashSet<string>();
        /// <summary>
        /// Static like _held, so an arrival's time survives leaving and reloading the scene;
        /// entries go only through Seen or a slot change.
        /// </summary>
        static readonly Dictionary<string, float> _arrivedAt = new Dictionary<string, float>();
        /// <summary>
        /// The unscaled time at which the current slot's baseline began; BaseFor is counted from
        /// here.
        /// </summary>
        static float _baseFrom = -1f;

        // ---- small workings ----------------------------------------------------------------

        /// <summary>A style of the home OS: the kit's style at this size and anchor, one line, no markup.</summary>
        static GUIStyle Os(GUIStyle from, float dp, TextAnchor anchor, bool bold = false)
        {
            // Returns a new style copied from the kit's, so changing size, anchor or weight never
            // alters the shared style; the text never wraps, and overflow is clipped.
            return new GUIStyle(from)
            {
                fontSize = UIKit.Fs(dp), alignment = anchor, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                wordWrap = false, richText = false, clipping = TextClipping.Clip
            };
        }

        /// <summary>
        /// Builds "STEP i OF n" for every help title; with seven titles the third entry is "STEP 3
        /// OF 7".
        /// </summary>
        static string[] MakeHelpSteps()
        {
            var steps = new string[HelpTitles.Length];
            for (int i = 0; i < steps.Length; i++) steps[i] = "STEP " + (i + 1) + " OF " + steps.Length;
            return steps;
        }

        /// <summary>True while a REFRESH is out.</summary>
        bool Asking => _asking != null;

        /// <summary>The player has looked at this buddy: it is no longer new.</summary>
        void Seen(string id)
        {
            // A null id is ignored. Removing the id from _arrivedAt stops the next NoteArrivals
            // from setting the flag again, and the row is cleared now so the chip goes without
            // waiting for a read.
            if (id == null) return;
            _arrivedAt.Remove(id);
            Row r = RowOf(id);
            if (r != null) r.Arrived = false;
        }

        /// <summary>WAKE on the classic screen: the buddy goes into the chosen vale, which opens.</summary>
        void Wake(string id)
        {
            // The row is looked up first, only so its name can go into the activity line; a
            // missing row gives "A BUDDY".
            Row r = RowOf(id);
            // The invite is placed before the scene load, so the Habitat scene can act on it when
            // it opens.
            ValeInvite.Ask(id);
            Seen(id);
            HomeActivity.Add((r != null ? r.Name : "A BUDDY") + " WAKES INTO " + _deedName, HomeActivity.Kind.Good);
            // Leaves the home screen; nothing after this line runs in this method.
            SceneManager.LoadScene("Habitat");
        }

        /// <summary>
        /// After each read: a buddy the home vale did not hold before has arrived -- it is named in
        /// the activity and wears JUST ARRIVED for a while, until it is seen. What the home held when
        /// this slot was first read (and what the first sync brings) is the baseline, not news.
        /// </summary>
        void NoteArrivals()
        {
            // One timestamp serves the whole pass, so every arrival found in this read gets the
            // same time.
            float now = Time.unscaledTime;
            string slot = ArchiveSlot.Active;
            // A different archive slot starts over: the held set, the arrival times and the
            // baseline are all reset, and the current last-sync time is noted so a newer one can
            // be recognised.
            if (_heldSlot != slot)
            {
                _heldSlot = slot;
                _held.Clear();
                _arrivedAt.Clear();
                _baseSettled = false;
                _baseSync = Nexus.LastSync;
                _baseFrom = now;
            }
            // While the baseline is open, every row read is added to _held without news, including
            // the rows of the read that settles it.
            if (!_baseSettled)
            {
                // Until the first sync has answered (or a while has passed), what comes in is the
                // baseline, not news; offline the first read is the whole baseline.
                foreach (Row r in _rows) _held.Add(r.Id);
                // Settled when offline; when the last sync time has moved since the baseline
                // began; or when a sync has happened at some point and none is running now.
                bool synced = !Nexus.SignedIn || Nexus.LastSync != _baseSync || (Nexus.LastSync != default(DateTime) && !Nexus.Syncing);
                // BaseFor caps the wait, so a sync that never answers still ends the baseline.
                if (synced || now - _baseFrom >= BaseFor) _baseSettled = true;
            }
            else
            {
                var here = new HashSet<string>();
                foreach (Row r in _rows)
                {
                    here.Add(r.Id);
                    // HashSet.Add returns false for an id already held, so only ids new to the
                    // home vale go on.
                    if (!_held.Add(r.Id)) continue;
                    _arrivedAt[r.Id] = now;
                    // Counted for ReportAsk; a REFRESH by hand that brought arrivals stays quiet,
                    // because each arrival is already named here.
                    _askArrived++;
                    HomeActivity.Add(r.Name + " ARRIVED AT THE HOME VALE", HomeActivity.Kind.Good);
                }
                // One that left (to the phone) is news again when it comes back.
                _held.IntersectWith(here);
            }
            // Recomputed for every row each read; an arrival at time 100 wears the flag until
            // unscaled time reaches 100 + ArrivedFor, even if it is never seen.
            foreach (Row r in _rows)
                r.Arrived = _arrivedAt.TryGetValue(r.Id, out float at) && now - at < ArrivedFor;
        }

        // ---- REFRESH ---------------------------------------------------------------------

        /// <summary>Ask for what is new: the account when the archive is the account's, else the phone's link.</summary>
        void Refresh(bool byHand)
        {
            // Does nothing with no store, or while an ask is out, so repeated presses never start
            // a second one.
            if (_store == null || Asking) return;
            float now = Time.unscaledTime;
            // The account road needs both a signed-in account and a store whose ledger is the
            // server's; everything else goes to the phone's link.
            var a = new Ask { Account = Nexus.SignedIn && _store.ServerLedger, At = now };
            _askByHand = byHand;
            _askArrived = 0;
            _askFail = null;
            _askFrom = now;
            // The automatic ask in UpdateAsk now waits AskEvery seconds from this one.
            _nextAskAt = now + AskEvery;
            if (a.Account)
            {
                // A synchronous throw becomes a task already finished with a message, so UpdateAsk
                // reads it as an ordinary failure through Result.
                try { a.Sync = Nexus.Sync(); }
                catch (Exception e) { a.Sync = Task.FromResult("YOUR ACCOUNT COULD NOT BE ASKED (" + e.GetType().Name + ")"); }
            }
            else if (_driver != null)
            {
                // Cleared so UpdateAsk can tell whether the driver ever went busy for this pass.
                _roadWasBusy = false;
                _driver.PassSoon();
            }
            // Stored even when there is no driver; UpdateAsk then ends it after 2 seconds with
            // "THE LINK IS NOT READY".
            _asking = a;
            if (byHand)
            {
                HomeActivity.Doing(a.Account ? "ASKING YOUR ACCOUNT ..." : "LOOKING FOR YOUR PHONE ...");
                // A failure to play the click is swallowed so that it cannot stop the ask.
                try { Snd.Play("click", 1f, 0f); } catch (Exception) { }
            }
        }

        /// <summary>Each frame: start the minute's ask, or see the running one through.</summary>
        void UpdateAsk()
        {
            float now = Time.unscaledTime;
            // With nothing out, a new ask starts only once _nextAskAt has passed and at least
            // AskGap seconds have gone since the last ask began.
            if (_asking == null)
            {
                // Once a minute on its own, and never within AskGap of the last one.
                if (_store != null && now >= _nextAskAt && now - _askFrom >= AskGap) Refresh(false);
                return;
            }
            Ask a = _asking;
            if (a.Account)
            {
                // Keeps waiting until the task has finished, whether it succeeded, faulted or was
                // canceled.
                if (!a.Sync.IsCompleted) return;
                // Only RanToCompletion reads Result; a faulted or canceled task gets the fixed
                // message, so Result never rethrows here.
                _askFail = a.Sync.Status == TaskStatus.RanToCompletion ? a.Sync.Result : "YOUR ACCOUNT DID NOT ANSWER - TRY AGAIN SOON";
            }
            else
            {
                // The phone's road: over once the link's pass has run, or after AskGap seconds.
                bool busy = _driver != null && _driver.Busy;
                if (busy) _roadWasBusy = true;
                // Keeps waiting while under AskGap and either the driver is busy, or it has never
                // gone busy and less than 2 seconds have passed. A pass that goes busy and then
                // idle ends at the first idle frame; a pass that never starts ends at 2 seconds.
                if (now - a.At < AskGap && (busy || (!_roadWasBusy && now - a.At < 2f))) return;
                // With no driver, or a driver reporting an error, the ask ends as a failure;
                // otherwise _askFail stays null from Refresh.
                if (_driver == null) _askFail = "THE LINK IS NOT READY";
                else if (_driver.Error.Length > 0) _askFail = "THE LINK STUMBLED - IT TRIES AGAIN BY ITSELF";
            }
            // Ending here rather than in ReportAsk lets the forced read run NoteArrivals first, so
            // _askArrived is complete when ReportAsk runs.
            _asking = null;
            _askDone = a;
            _askEnded = true;
            _readAt = -10f;
            // The status line is cleared only for a REFRESH by hand, and not while a scene change
            // is pending.
            if (_askByHand && _goScene == null) HomeActivity.Doing("");
        }

        /// <summary>After the read that follows an ask: a REFRESH by hand says what came of it.</summary>
        void ReportAsk()
        {
            // Runs once per ended ask: the flag is cleared before anything else.
            if (!_askEnded) return;
            _askEnded = false;
            Ask a = _askDone;
            // Arrivals say themselves, by name; an ask on its own keeps quiet.
            if (a == null || !_askByHand) return;
            // A failure is reported instead of the arrival count; with no failure and no arrivals,
            // the message names the account, a paired phone, or PhoneWait.
            if (!string.IsNullOrEmpty(_askFail)) HomeActivity.Add(_askFail, HomeActivity.Kind.Warn);
            else if (_askArrived == 0)
                HomeActivity.Add(a.Account ? "YOUR ACCOUNT HAS NOTHING NEW"
                                 : _driver != null && _driver.Paired ? "NOTHING NEW FROM YOUR PHONE" : PhoneWait,
                                 HomeActivity.Kind.Info);
        }

        /// <summary>Back at the window: read at once, and ask again when the last ask is a while ago.</summary>
        void OnFocus(bool focused)
        {
            // Losing focus changes nothing.
            if (!focused) return;
            _readAt = -10f;
            // Setting _nextAskAt to 0 makes the next UpdateAsk pass its time test at once, but
            // only when the last ask began at least AskGap seconds ago.
            if (!Asking && Time.unscaledTime - _askFrom >= AskGap) _nextAskAt = 0f;
        }

        // ---- the settings page -----------------------------------------------------------

        void StartSettingsPage()
        {
            // The labels line up one to one with _stFpsVal, which ReadSettingsPage searches for
            // the current setting.
            _stFps = new[] { "60", "120", "THE SCREEN'S OWN" };
            _stFpsVal = new[] { HomeSettings.Fps60, HomeSettings.Fps120, HomeSettings.FpsMax };
            // Forces the settings column's height to be measured again on this visit.
            _setContent = -1f;
        }

        void UpdateSettingsPage()
        {
            // Back from the codex: its line is read again.
            bool codex = CodexSheet.Visible;
            // Only the closing of the codex sheet, seen as visible last frame and hidden now,
            // forces a read, so its continue line is refreshed.
            if (_stCodexWas && !codex) _readAt = -10f;
            _stCodexWas = codex;
        }

        void ReadSettingsPage()
        {
            // Records which settings version this read reflects.
            _setVer = HomeSettings.Version;
            bool full = HomeSettings.FullScreen;
            _stScreenNote = full ? "THE HOME VALE FILLS THE SCREEN. F11 GOES BACK TO A WINDOW."
                                 : "A WINDOW ON YOUR DESKTOP. F11 FILLS THE SCREEN.";
            // Only the sizes this desktop holds are offered.
            var names = new List<string>();
            var ws = new List<int>();
            var hs = new List<int>();
            _stSizeCur = -1;
            // Walks the presets in order and keeps only those that fit this desktop, so an index
            // into _stSizes is not an index into the presets.
            for (int i = 0; i < HomeSettings.PresetW.Length; i++)
            {
                int w = HomeSettings.PresetW[i], h = HomeSettings.PresetH[i];
                if (!HomeSettings.Fits(w, h)) continue;
                // Set before the Add, so names.Count is the index the current size will take in
                // the filtered list.
                if (!full && w == HomeSettings.WinW && h == HomeSettings.WinH) _stSizeCur = names.Count;
                names.Add(w + " x " + h);
                ws.Add(w);
                hs.Add(h);
            }
            _stSizes = names.ToArray(); _stSizeW = ws.ToArray(); _stSizeH = hs.ToArray();
            // The "LARGER SIZES" note appears only when at least one preset was left out.
            _stSizeNote = "NOW " + Screen.width + " BY " + Screen.height + (full ? " - FULL SCREEN" : "")
                        + (_stSizes.Length < HomeSettings.PresetW.Length ? ". LARGER SIZES DO NOT FIT THIS SCREEN." : ".");
            // Array.IndexOf returns -1 for a value not in the list; Mathf.Max turns that into 0,
            // so an unknown setting shows the first option.
            _stMsaaCur = Mathf.Max(0, Array.IndexOf(HomeSettings.MsaaSteps, HomeSettings.Msaa));
            _stFpsCur = Mathf.Max(0, Array.IndexOf(_stFpsVal, HomeSettings.Fps));
            _stFpsNote = "THIS SCREEN SHOWS " + HomeSettings.MonitorHz + " A SECOND. MORE IS SMOOTHER AND WORKS THE PC HARDER.";
            _stText = HomeSettings.TextSize;
            _stMotion = SysSheet.CardMotion ? 0 : 1;
            _stCare = Mathf.Clamp(SysSheet.CareStyle, 0, SetCareOpts.Length - 1);
            // Music off reads as 0; on, level 2 reads as 3.
            _stMusic = SysSheet.MusicOn ? SysSheet.MusicLevel + 1 : 0;
            _stFx = SysSheet.SoundOn ? SoundPrefs.Level(1) : 0;
            _stUi = SoundPrefs.Level(0);
            _stVale = SoundPrefs.Level(3);
            _stAmb = SoundPrefs.Level(4);
            // Voice mode 2 reads as 0; any other mode shifts the level up by one.
            _stVoice = SysSheet.VoiceMode == 2 ? 0 : SysSheet.VoiceLevel + 1;
            _stTalk = SysSheet.VoiceMode == 1 ? 1 : 0;
            _stQual = SoundPrefs.HighQuality ? 0 : 1;

            string cont = null;
            // The continue delegate may be unset, and a throw from it is swallowed; either way the
            // default line is shown.
            try { cont = SysSheet.CodexContinue != null ? SysSheet.CodexContinue() : null; } catch (Exception) { }
            _stCodex = !string.IsNullOrEmpty(cont) ? cont.ToUpperInvariant() : "THE STORY OF THE ARCHIVE AND ITS BUDDIES, CHAPTER BY CHAPTER.";
            _stAccOn = Nexus.SignedIn;
            // The account's name is preferred; the masked e-mail is used only when the name is
            // empty.
            string who = !string.IsNullOrEmpty(Nexus.Name) ? Nexus.Name : Nexus.MaskedEmail;
            _stAcc = _stAccOn ? "SIGNED IN AS " + (string.IsNullOrEmpty(who) ? "YOUR ACCOUNT" : who.ToUpperInvariant()) : "PLAYING OFFLINE";
            _stAccNote = _stAccOn ? "YOUR ACCOUNT'S ARCHIVE IS OPEN ON THIS PC." : "SIGN IN TO OPEN YOUR ACCOUNT'S ARCHIVE ON THIS PC.";
            _stVersion = "THIS IS " + UpdateCheck.Mine;
            string dir = HomeApp.SavePath;
            // The save counts as good only with a path, an existing folder and no save note.
            _stSaveOk = !string.IsNullOrEmpty(dir) && Directory.Exists(dir) && HomeApp.SaveNote.Length == 0;
            // A save note wins, then the folder's path, then the missing-folder line.
            _stSave = HomeApp.SaveNote.Length > 0 ? HomeApp.SaveNote : _stSaveOk ? "BESIDE THE APP: " + dir : "THE SAVE'S FOLDER IS NOT THERE YET.";
        }

        void ReleaseSettingsPage()
        {
            // The look's host reads this screen's archive, which closes with it.
            if (OsTheme.Host == _themeHost) OsTheme.Host = null;
        }

        // ---- the items page --------------------------------------------------------------

        /// <summary>The pouch, the blueprints and the trips, rebuilt when any of them changes.</summary>
        void ReadItemsPage()
        {
            // With no store there is nothing to read, and the old cards stay.
            if (_store == null) return;
            _itOnline = _store.ServerLedger;
            // Online the way needs Nexus.Ready; offline it needs a driver and a phone paired with
            // this store.
            _itWayOn = _itOnline ? Nexus.Ready : _driver != null && HomeKit.PairedNow(_store);
            var held = new Dictionary<string, int>();
            // Keyed by item; if an item appears twice, the later count wins.
            foreach (ParcelLine l in _store.SendableItems()) held[l.Item] = l.N;
            // Only the 12 most recent parcels are read, so only those can show as trips.
            List<HomeParcelRow> trips = _store.ParcelsRecent(12);

            // Booleans append as "True" or "False", so the flags read, for example,
            // "TrueFalseFalse|" before the counts and parcel states; any change in a count, a
            // parcel or a flag gives a new signature.
            var sig = new StringBuilder();
            sig.Append(_itOnline).Append(_itWayOn).Append(_itSending).Append('|');
            foreach (var kv in held) sig.Append(kv.Key).Append('=').Append(kv.Value).Append(',');
            foreach (HomeParcelRow p in trips) sig.Append(p.Id).Append(p.State).Append(',');
            // Unchanged inputs return here, leaving the cards, trips and _itTextVer as they were.
            if (sig.ToString() == _itSig) return;
            _itSig = sig.ToString();

            _itCards.Clear();
            int blueprints = 0;
            // Cards keep the order of MarketItems.All; DrawItemsPage treats everything from the
            // first blueprint card onward as the blueprint section.
            foreach (MarketItem it in MarketItems.All)
            {
                bool bp = it.Kind == "blueprint";
                // Only "prov" and "blueprint" kinds become cards; any other kind is skipped.
                if (it.Kind != "prov" && !bp) continue;
                held.TryGetValue(it.Item, out int n);
                // A blueprint not held is left out, while a pouch kind stays with N = 0, shown as
                // "NONE".
                if (bp && n <= 0) continue;
                if (bp) blueprints++;
                _itCards.Add(new ItemsCard
                {
                    Item = it.Item, Name = it.Name, N = n, Always = !bp, Blueprint = bp,
                    Desc = bp ? ItemsBpLine(it.Key) : (it.Desc ?? "").ToUpperInvariant(),
                    Count = n > 0 ? "x" + n : "NONE",
                    Sendable = n > 0 && _itWayOn && ArchiveStore.IsParcelItem(it.Item),
                    Use = bp ? "SET IT DOWN" : "GIVE IT"
                });
            }

            _itTrips.Clear();
            Palette P = ArchiveTheme.P;
            foreach (HomeParcelRow p in trips)
            {
                // The parcel's lines are parsed from its Items field; the first line's item
                // becomes the trip's picture key.
                List<ParcelLine> lines = ArchiveStore.LinesOf(p.Items);
                bool inward = p.Dir == "in";
                // The send time is preferred when it is above 0; otherwise the parcel's own time
                // is used.
                string when = ItemsWhen(p.SentAt > 0 ? p.SentAt : p.At);
                var t = new ItemsTrip
                {
                    Item = lines.Count > 0 ? lines[0].Item : "",
                    Words = lines.Count > 0 ? ArchiveStore.ParcelWords(lines).ToUpperInvariant() : "AN EMPTY PARCEL",
                    Line = (inward ? "FROM YOUR PHONE" : "TO YOUR PHONE") + (when.Length > 0 ? "  -  " + when : "")
                };
                // Any inward parcel shows ARRIVED whatever its state; outward parcels go by state,
                // and any state besides sealed, sent or done shows CAME BACK in red.
                if (inward) { t.Chip = "ARRIVED"; t.Col = P.Green; }
                else if (p.State == "sealed") { t.Chip = "PACKED"; t.Col = P.Gold; }
                else if (p.State == "sent") { t.Chip = "ON THE WAY"; t.Col = P.Teal; }
                else if (p.State == "done") { t.Chip = "DELIVERED"; t.Col = P.Green; }
                else { t.Chip = "CAME BACK"; t.Col = P.Red; }
                _itTrips.Add(t);
            }

            // Used only when the way is closed, as the third section's note.
            string road = _itOnline ? (Nexus.SignedIn ? "SIGN IN AGAIN OR WAIT FOR YOUR ACCOUNT TO ANSWER - THEN SEND TO PHONE WORKS."
                                                      : "SIGN IN TO SEND THINGS TO YOUR PHONE.")
                                    : "PAIR YOUR PHONE (THE LINK) TO SEND THINGS TO IT.";
            _itHow[0] = "FOOD AND KEEPSAKES FOR YOUR BUDDIES. GIVE IT OPENS THE VALE WITH THE GIVE TRAY.";
            _itElse[0] = _itOnline ? "MORE COMES FROM THE MARKET ON YOUR PHONE - IT ARRIVES HERE AT THE NEXT SYNC."
                                   : "MORE COMES FROM YOUR PHONE - SEND IT HOME FROM THE PHONE'S POUCH.";
            _itHow[1] = "THINGS YOUR BUDDIES BUILD TOGETHER. SET ONE DOWN IN THE VALE AND THEY RAISE IT.";
            _itElse[1] = blueprints == 0 ? "NO BLUEPRINTS HERE YET - THE MARKET ON YOUR PHONE HAS THEM." : "";
            _itHow[2] = "WHAT TRAVELS BETWEEN THIS HOME VALE AND YOUR PHONE, NEWEST FIRST.";
            // A closed way explains how to open it; an open way with no trips says nothing has
            // travelled; otherwise the note is empty and takes no height.
            _itElse[2] = !_itWayOn ? road : _itTrips.Count == 0 ? "NOTHING HAS TRAVELLED YET." : "";
            // Advances only on a real rebuild, since an unchanged signature returns earlier.
            _itTextVer++;
        }

        void ReleaseItemsPage()
        {
            // Closes any open send sheet along with the page.
            _itAsk = -1;
            _itCards.Clear();
            _itTrips.Clear();
            // Clearing the signature makes the next ReadItemsPage rebuild even if its inputs have
            // not changed.
            _itSig = "";
        }

        /// <summary>ITEMS: the pouch, the blueprints and the trips, in one scrolling column, with
        /// the send-to-phone sheet over it.</summary>
        void DrawItemsPage(Palette P, float s, Rect r, ref bool drawn)
        {
            // Tells the caller that this page drew itself.
            drawn = true;
            Event e = Event.current;
            ItemsStyles();
            bool asking = _itAsk >= 0;
            // GUI.enabled is restored on both exits: the early return for a short panel and the
            // end of the column.
            bool was = GUI.enabled;
            // The sheet is modal: the page under it takes no press.
            if (asking) GUI.enabled = false;

            // The header band is 64 units scaled by s.
            float headH = 64f * s;
            Rect head = new Rect(r.x, r.y, r.width, headH);
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(head, Color.Lerp(P.Surface, P.Deep, 0.35f), _itSending ? P.Teal : P.Border, 14f, 2f, _itSending ? 5f : 0f, 3f);
            // The button takes 240 scaled units or 30% of the width, whichever is less: at s = 1
            // and width 1000 that is min(240, 300) = 240.
            float keyW = Mathf.Min(240f * s, r.width * 0.3f), keyH = 40f * s;
            if (UIKit.FitButton(new Rect(head.xMax - 14f * s - keyW, head.y + (headH - keyH) / 2f, keyW, keyH),
                                _itShowHow ? "HIDE HOW IT WORKS" : "HOW IT WORKS", UIKit.Btn))
                _itShowHow = !_itShowHow;
            // The text column's width leaves room for the button and the margins on each side of
            // it.
            float tw = head.width - keyW - 44f * s;
            Tx(new Rect(head.x + 16f * s, head.y + 10f * s, tw, UIKit.LineH(_oTitle)), "THE THINGS AT THE HOME VALE", _oTitle, P.Ink);
            int held = 0;
            foreach (ItemsCard c in _itCards) if (c.N > 0) held++;
            // An item note replaces the counts line; with one kind held and the way open it reads
            // "1 KIND OF THING HERE  -  SEND TO PHONE IS OPEN".
            string note = _itNote.Length > 0 ? _itNote
                        : (held == 0 ? "NOTHING HERE YET" : held + (held == 1 ? " KIND" : " KINDS") + " OF THING HERE")
                          + "  -  " + (_itWayOn ? "SEND TO PHONE IS OPEN" : "SEND TO PHONE IS CLOSED");
            // The counts line is dim; a note is teal while sending, green when _itNoteGood is set,
            // and gold otherwise.
            Tx(new Rect(head.x + 16f * s, head.y + 12f * s + UIKit.LineH(_oTitle), tw, UIKit.LineH(_oSmall)), note, _oSmall,
               _itNote.Length == 0 ? P.Dim : _itSending ? P.Teal : _itNoteGood ? P.Green : P.Gold);

            Rect bounds = new Rect(r.x, head.yMax + 10f * s, r.width, r.yMax - head.yMax - 10f * s);
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(bounds, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);
            Rect inner = new Rect(bounds.x + 10f * s, bounds.y + 10f * s, bounds.width - 20f * s, bounds.height - 20f * s);
            // Too short a panel restores GUI.enabled and returns before the column and the send
            // sheet are drawn.
            if (inner.height < 40f * s) { GUI.enabled = was; return; }
            // The column is drawn 14 scaled units narrower than the panel's inner rect.
            float w = inner.width - 14f * s;
            ItemsMeasure(w, s);

            float gap = 10f * s, titleH = UIKit.LineH(_oTitle);
            // At least one card per row: with w = 700, s = 1 and gap 10, (710)/(340) floors to 2
            // cards.
            int per = Mathf.Max(1, Mathf.FloorToInt((w + gap) / (330f * s + gap)));
            // The same example gives cardW = (700 - 10) / 2 = 345; the picture size is the card
            // height less 72 scaled units.
            float cardW = (w - (per - 1) * gap) / per, cardH = 164f * s, picS = cardH - 72f * s;
            float tripH = 58f * s;
            // Ends at the first blueprint card, or at the card count when there is none, so every
            // card then falls in the first section.
            int bp0 = 0;
            while (bp0 < _itCards.Count && !_itCards[bp0].Blueprint) bp0++;

            // The column's height, laid out as it is drawn below.
            float content = 0f;
            // Must add up the same steps as the drawing loop below; if the two differ, the list's
            // scroll range no longer matches what is drawn.
            for (int a = 0; a < 3; a++)
            {
                content += titleH + 6f * s;
                if (_itShowHow) content += _itHowH[a] + 4f * s;
                if (_itElse[a].Length > 0) content += _itElseH[a] + 6f * s;
                int n = a == 0 ? bp0 : a == 1 ? _itCards.Count - bp0 : _itTrips.Count;
                // Rows are rounded up: 5 cards at 2 per row make (5 + 1) / 2 = 3 rows of cardH +
                // gap.
                if (a < 2) content += n > 0 ? ((n + per - 1) / per) * (cardH + gap) : 0f;
                else content += n * (tripH + 6f * s);
                content += 14f * s;
            }

            // The list is given the total content height and supplies the scroll offset; y starts
            // at minus that offset.
            _itList.Begin(inner, content, s);
            // From here on, coordinates are relative to inner, and drawing outside it is clipped.
            GUI.BeginGroup(inner);
            float y = -_itList.Y;
            for (int a = 0; a < 3; a++)
            {
                Tx(new Rect(0f, y, w, titleH), ItemsKeepers[a], _oTitle, a == 1 ? P.Teal : a == 0 ? P.Green : P.Gold);
                y += titleH + 6f * s;
                if (_itShowHow)
                {
                    Tx(new Rect(0f, y, w - 40f * s, _itHowH[a]), _itHow[a], _itWrapB, P.Ink);
                    y += _itHowH[a] + 4f * s;
                }
                if (_itElse[a].Length > 0)
                {
                    Tx(new Rect(0f, y, w, _itElseH[a]), _itElse[a], _itWrap, P.Dim);
                    y += _itElseH[a] + 6f * s;
                }
                if (a < 2)
                {
                    int from = a == 0 ? 0 : bp0, to = a == 0 ? bp0 : _itCards.Count;
                    for (int i = from; i < to; i++)
                    {
                        int k = i - from;
                        // Card k sits in column k % per and row k / per within its section.
                        Rect cr = new Rect((k % per) * (cardW + gap), y + (k / per) * (cardH + gap), cardW, cardH);
                        // Cards out of the view are neither drawn nor pressed.
                        if (cr.yMax < 0f || cr.y > inner.height) continue;
                        // The card's index in _itCards is passed along with the card.
                        ItemsDrawCard(P, s, _itCards[i], i, cr, picS);
                    }
                    int n = to - from;
                    if (n > 0) y += ((n + per - 1) / per) * (cardH + gap);
                }
                else
                {
                    foreach (ItemsTrip t in _itTrips)
                    {
                        // Each trip gets the visible height as well, so that routine can judge
                        // whether its row is in view.
                        ItemsDrawTrip(P, s, t, new Rect(0f, y, w, tripH), inner.height);
                        y += tripH + 6f * s;
                    }
                    if (e.type == EventType.Repaint) _itCardK = _itK;
                }
                y += 14f * s;
            }
            GUI.EndGroup();
            // End receives the same rect, content height and scale as Begin.
            _itList.End(inner, content, s);
            // Restored before the sheet, so the sheet itself takes presses while the page under it
            // does not.
            GUI.enabled = was;

            // Drawn last, over the whole page rect, so it sits on top of the header and the
            // column.
            if (asking) ItemsDrawAsk(P, s, r);
        }
    }
}
