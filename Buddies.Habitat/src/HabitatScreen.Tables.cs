/*
 * Holds the screen's fixed lookup tables, palette colours, shared caches and per-resident state
 * buffers, along with the handlers for app pause and resume, leaving, and destruction. Many tables
 * are parallel arrays that are read together by index, so their lengths and order have to stay
 * matched. When the app pauses, the handler stops catch-up, finishes any pending save, snapshots a
 * deed picture, saves, and records when the pause began. When it resumes, it measures the time
 * away and either starts a catch-up run or adds grace bioticks to the amount owed. Leave and
 * OnDestroy shut the session down and put the device screen settings back.
 */
using System;
using System.Collections.Generic;
using Buddies.Cards.Codex;
using Buddies.Cards.Consoles;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;
using Buddies.Net;
using Buddies.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>
        /// Four pain words, ordered from none to the most. Any index outside 0..3 throws
        /// IndexOutOfRangeException.
        /// </summary>
        static readonly string[] PAIN_WORD = { "none", "a little", "sore", "a lot" };
        /// <summary>
        /// Parallel to CARE_TOOL_SAID. Both arrays hold six entries in the same order, so the tool
        /// label at index i pairs with the phrase at index i. Adding a tool means adding to both
        /// arrays.
        /// </summary>
        static readonly string[] CARE_TOOL = { "Healing touch", "Bandage", "Splint", "Warm wrap", "Painkiller", "Settle tummy" };
        static readonly string[] CARE_TOOL_SAID = { "a healing touch -- it mends faster", "bandaged -- the bleeding stops", "splinted -- the bone will set straight",
            "wrapped up warm", "a painkiller -- the pain eases (not too many!)", "its tummy settles -- the poison comes out" };
        /// <summary>
        /// Filled once by MarketKeys() during type initialisation. C# finishes static initialisers
        /// before any instance exists, so _bpHeld can take its size from this array.
        /// </summary>
        static readonly string[] MARKET_BP = MarketKeys();
        /// <summary>
        /// A static cache shared by every HabitatScreen instance, so its entries outlive any one
        /// screen.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _bpGlyph = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Parallel to CARE_NAMES: three ids, each with its display name at the same index.
        /// </summary>
        static readonly string[] CARE_IDS = { "halo", "dock", "classic" };
        static readonly string[] CARE_NAMES = { "HALO", "DOCK", "CLASSIC" };
        /// <summary>
        /// Built once from a hex string through ArchiveTheme.C, like the other colours given as
        /// hex.
        /// </summary>
        static readonly Color ThoughtCol = ArchiveTheme.C("#c9b8ff");
        static readonly Dictionary<string, string> _letters = new Dictionary<string, string>();
        static readonly Color ThoughtSelfCol = ArchiveTheme.C("#ffbfdc");
        static readonly Color PlanLit = ArchiveTheme.C("#7fe3d0");
        static readonly Color PlanDim = ArchiveTheme.C("#5b6b8a");
        /// <summary>
        /// CARE_LABELS, CARE_ICONS, CARE_TARGETS and HALO_ANGLES are parallel, six entries each,
        /// one per care key. _careKeyR also holds six Rects. Adding or reordering a key means
        /// changing all of them together.
        /// </summary>
        static readonly string[] CARE_LABELS = { "SPEAK", "GIVE", "PRAISE", "BRAIN", "LIFE", "MORE" };
        static readonly string[] CARE_ICONS = { "speak", "berry", "star", "brain", "heart", "dots" };
        static readonly string[] CARE_TARGETS = { "vale.key.speak", "vale.key.give", "vale.key.praise", "vale.key.brain", "vale.key.vitals", "vale.key.more" };
        /// <summary>
        /// Six angles in degrees, one per care key, in the same order as CARE_LABELS.
        /// </summary>
        static readonly float[] HALO_ANGLES = { 158f, 202f, 124f, 56f, 22f, 338f };
        static readonly string[] BRAIN_TABS = { "HOLOGRAM", "THINKING", "REWIRING" };
        static readonly string[] VITAL_TABS = { "SYSTEMS", "VITALS", "ENERGY", "IMMUNITY" };
        /// <summary>
        /// Each channel is a 0-255 value scaled to Unity's 0..1 range. For example, 228/255 is
        /// about 0.894. The three-argument Color constructor sets alpha to 1.
        /// </summary>
        static readonly Color HudInk = new Color(228f / 255f, 238f / 255f, 252f / 255f);
        static readonly Color HudMuted = new Color(159f / 255f, 187f / 255f, 230f / 255f);
        static readonly Color HudDim = new Color(119f / 255f, 149f / 255f, 196f / 255f);
        static readonly Color HudAccent = new Color(47f / 255f, 160f / 255f, 242f / 255f);
        static readonly Color HudAccent2 = new Color(138f / 255f, 125f / 255f, 1f);
        static readonly Color HudLine = new Color(43f / 255f, 90f / 255f, 146f / 255f);
        static readonly Color HudTeal = new Color(127f / 255f, 227f / 255f, 208f / 255f);
        /// <summary>
        /// A static GUIStyle cache keyed by long and shared across instances. _head below is a
        /// separate cache with the same shape.
        /// </summary>
        static readonly Dictionary<long, GUIStyle> _sty = new Dictionary<long, GUIStyle>();
        static readonly Dictionary<long, GUIStyle> _head = new Dictionary<long, GUIStyle>();
        /// <summary>
        /// The ordinal comparer makes key lookups exact and case-sensitive, whatever the device
        /// culture.
        /// </summary>
        static readonly Dictionary<string, string> _plainLobe = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Four needs. Each row is a heading followed by two phrases of rising strength, so a row
        /// has three entries.
        /// </summary>
        static readonly string[][] CF_NEED_WORDS = {
            new[] { "HUNGER", "Hungry", "Very hungry" }, new[] { "FATIGUE", "Tired", "Exhausted" },
            new[] { "LONELINESS", "Wanting company", "Very lonely" }, new[] { "BOREDOM", "Bored", "Restless and bored" } };

        /// <summary>
        /// Eleven timing-section names. They match the 11-slot _lap and _lapPrev arrays, so the
        /// name at index i labels lap i.
        /// </summary>
        static readonly string[] LapNames = { "poll", "sim", "sun", "input", "views", "stage", "objects", "lights", "camera", "save", "gui" };

        /// <summary>
        /// Eight cues, kept as one fixed array.
        /// </summary>
        static readonly ValeCue[] ACT_CUES = { ValeCue.Noticed, ValeCue.Praised, ValeCue.Fed, ValeCue.Gift, ValeCue.LessonGood, ValeCue.LessonBad, ValeCue.BuildCheer, ValeCue.PetRefused };

        /// <summary>
        /// IndexOf returns -1 if "old" is not in Norvanor.LIFE_STAGES, so this is -1 in that case.
        /// </summary>
        static readonly int ELDER_STAGE = Array.IndexOf(Norvanor.LIFE_STAGES, "old");

        /// <summary>
        /// Static, so one value is shared by every screen instance. -1 is its starting value.
        /// </summary>
        static int _hmScrollId = -1;
        /// <summary>
        /// Nine count words covering indices 0..8. For example, 3 gives "three" and 0 gives "no". A
        /// count above 8 falls outside the array.
        /// </summary>
        static readonly string[] J_WORDS = { "no", "one", "two", "three", "four", "five", "six", "seven", "eight" };
        /// <summary>
        /// Twenty short descriptions read by index. Some phrases repeat at several positions.
        /// </summary>
        static readonly string[] PICK_INFO = { "nourishes", "to play with", "a little food - can be planted", "to play with", "wounds - not for eating", "heals a little",
            "feeds but taints", "the dispenser", "to play with", "to play with", "nourishes", "a comfort toy", "to paint on",
            "building material", "building material", "building material", "a pile of stones",
            "a find - a keepsake", "a find - a keepsake", "a find - a keepsake" };

        /// <summary>
        /// Computed once, when the type initialises.
        /// </summary>
        static readonly string ShowcaseSeed = ValeDeeds.WorldSeed("showcase", "grand");
        /// <summary>
        /// Each seed pairs with the stage number at the same index in SC_STAGES.
        /// </summary>
        static readonly string[] SC_SEEDS = { "showcase-learning-code", "showcase-branching-code", "showcase-beta-code", "showcase-stable-code" };
        static readonly int[] SC_STAGES = { 1, 2, 3, 4 }; // learning, branching, beta, stable -- match SC_SEEDS
        /// <summary>
        /// Parallel to CARE_NOPE. For the same action index, the phrase here is used when the care
        /// succeeded and the one in CARE_NOPE when it could not be given.
        /// </summary>
        static readonly string[] CARE_SAID = { "given medicine", "kept warm", "fed", "rested" };
        static readonly string[] CARE_NOPE = { "no medicine taken", "cannot warm it now", "nothing grown to feed it", "cannot rest it now" };

        /// <summary>
        /// Six tabs, while VITAL_TABS above has four. The two arrays serve different views and are
        /// not index-aligned.
        /// </summary>
        static readonly string[] SP_VITAL_TABS = { "SYSTEMS", "ORGANS", "ENERGY", "MOOD", "IMMUNE", "GERMS" };
        /// <summary>
        /// Invariant culture keeps number formatting and parsing the same on every device locale.
        /// For example, 1.5 keeps its "." separator instead of becoming "1,5".
        /// </summary>
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        static readonly Color SpLove = new Color(1f, 0.55f, 0.75f);
        /// <summary>
        /// SP_MODE_BTN, SP_MODE_HEAD and SP_MODE_LINE are parallel, five modes each.
        /// </summary>
        static readonly string[] SP_MODE_BTN = { "ACTIVITY", "SIGNALS", "SHAPE", "GROWTH", "GENES" };
        static readonly string[] SP_MODE_HEAD = { "How busy each part is", "Messages between brain cells", "Its brain's parts and paths", "What it grew for itself", "Where each part came from" };
        /// <summary>
        /// The last two modes have no explanatory line. Code reading this array must expect null at
        /// indices 3 and 4.
        /// </summary>
        static readonly string[] SP_MODE_LINE = { "Brighter = working harder right now.",
            "Each line is a message passing between two brain cells.",
            "Thicker paths carry more between the parts.",
            null, null };
        static readonly string[] SP_GROW_KEY = { "it grew this itself", "it was born with this" };
        static readonly string[] SP_GENE_KEY = { "every buddy has this part", "new in its kind", "a copy of another part" };
        /// <summary>
        /// Six groups of indices into ORGAN_SHORT. Across all groups, each index from 0 to 39
        /// appears exactly once (7+6+8+7+10+2 = 40), so every organ is in exactly one group. For
        /// example, group 0 begins 0 then 16, which gives "brain" then "eyes".
        /// </summary>
        static readonly int[][] ORGAN_GROUPS = {
            new[] { 0, 16, 29, 30, 31, 32, 28 },
            new[] { 5, 6, 22, 23, 24, 39 },
            new[] { 18, 17, 3, 4, 19, 20, 7, 21 },
            new[] { 15, 27, 26, 14, 13, 10, 25 },
            new[] { 8, 12, 33, 9, 38, 11, 34, 35, 36, 1 },
            new[] { 2, 37 },
        };
        /// <summary>
        /// Forty short organ names, indices 0..39, addressed through ORGAN_GROUPS. Changing their
        /// order changes what every group shows.
        /// </summary>
        static readonly string[] ORGAN_SHORT = {
            "brain", "cells", "compile", "gut", "liver", "heart", "lungs", "kidneys", "muscle", "fat",
            "immune", "skin", "bones", "link", "adrenals", "pituitary", "eyes", "stomach", "mouth",
            "pancreas", "colon", "bladder", "blood", "spleen", "marrow", "thymus", "thyroid",
            "sleep clock", "nerves", "ears", "nose", "tongue", "balance", "joints", "coat", "scent", "glow",
            "nurture", "claws", "voice",
        };
        /// <summary>
        /// Four band words and, on the next line, four route words, each read by index.
        /// </summary>
        static readonly string[] BAND_WORD = { "good", "low", "very low", "plenty" };
        static readonly string[] ROUTE_WORD = { "touch", "food", "water", "the ground" };
        /// <summary>
        /// Static values that start at -1 and are shared by every instance.
        /// </summary>
        static float _gfW = -1f;
        static int _gfF = -1;
        /// <summary>
        /// Built once by MakeGiveIds() during type initialisation.
        /// </summary>
        static readonly string[] GIVE_IDS = MakeGiveIds();
        static readonly GUIContent _gcM = new GUIContent();
        /// <summary>
        /// A reusable content object with fixed text "Ag". _gcM above starts empty.
        /// </summary>
        static readonly GUIContent _gcAg = new GUIContent("Ag");
        /// <summary>
        /// Speech-bubble and glyph colours, each built once from hex.
        /// </summary>
        static readonly Color BubbleYou = ArchiveTheme.C("#ffd9a0");
        static readonly Color BubbleCare = ArchiveTheme.C("#ff9fc0");
        static readonly Color BubbleWord = ArchiveTheme.C("#9fd0ff");
        static readonly Color BubbleWarn = ArchiveTheme.C("#ff8a6a");
        static readonly Color BubbleGold = ArchiveTheme.C("#ffd23f");
        static readonly Color BubbleMint = ArchiveTheme.C("#7cf0b0");
        static readonly Color BubbleDim = ArchiveTheme.C("#8a9bb0");
        static readonly Color GlyphWarm = ArchiveTheme.C("#ffb14a");
        static readonly Color GlyphGrey = ArchiveTheme.C("#8a9bb0");

        /// <summary>
        /// One row of the field journal list. Kind is a single byte, A/B/C hold up to three text
        /// cells, RawA and WrapC are flags for the first and third cells, and H and SecH hold
        /// heights.
        /// </summary>
        sealed class JRow
        {
            public byte Kind;
            public string A, B, C;
            public bool RawA, WrapC;
            public Color ColA, ColB;
            public float H, SecH;
        }

        /// <summary>
        /// Initial capacity 24 matches the 24-slot per-resident arrays below. A list can still grow
        /// past it.
        /// </summary>
        readonly List<WildsReport> _jWr = new List<WildsReport>(24);
        readonly Dictionary<string, string> _jNames = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly List<int> _jKnow = new List<int>(24);
        /// <summary>
        /// Paired strings: each HN_ value is a button name and the matching HW_ value is its short
        /// description.
        /// </summary>
        static readonly string HN_BACK = "BACK";
        static readonly string HW_BACK = "leave the vale";
        static readonly string HN_SPEED = "SPEED";
        /// <summary>
        /// Says 8x, so this text has to change if the fast speed changes.
        /// </summary>
        static readonly string HW_FAST = "make time run 8x faster";
        static readonly string HW_SLOW = "back to their own pace (1x)";
        static readonly string HN_HELP = "HELP";
        static readonly string HW_HELP = "what everything here means";
        static readonly string HN_MARKS = "LANDMARKS";
        static readonly string HW_MARKS = "the special places in this vale";
        static readonly string HN_GEAR = "SETTINGS";
        static readonly string HW_GEAR = "change how the vale looks";
        static readonly string HN_JOURNAL = "FIELD JOURNAL";
        static readonly string HW_JOURNAL = "what grows and lives out here";
        static readonly string HN_DEEDS = "DEEDS";
        static readonly string HW_DEEDS = "your vales -- visit another one";
        static readonly string HN_WAKE = "ADD A BUDDY";
        static readonly string HW_WAKE = "wake a buddy into this vale";
        /// <summary>
        /// A static string cache, shared across instances and kept for the life of the process.
        /// </summary>
        static readonly Dictionary<string, string> _fitCache = new Dictionary<string, string>();

        /// <summary>
        /// A record of a build: piece count, stage, a By value and whether it was built together.
        /// </summary>
        sealed class BuildSeen { public int Pieces, Stage, By; public bool Together; }

        /// <summary>
        /// Maps a string key to a pair of ints and compares keys ordinally.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<int, int>> _madeFor = new Dictionary<string, KeyValuePair<int, int>>(StringComparer.Ordinal);
        /// <summary>
        /// Nine entries for counts 0..8. Above zero it reads like J_WORDS, so 2 gives "two".
        /// </summary>
        static readonly string[] FOR_WORDS = { "", "one", "two", "three", "four", "five", "six", "seven", "eight" };

        /// <summary>
        /// One queued or shown moment: seed, name, text line, ring colour and a time stamp.
        /// </summary>
        sealed class Moment { public string Seed, Name, Line; public Color Ring; public float At; }
        /// <summary>
        /// Three preallocated slots. Entries are reused rather than created, and _momIdx starts at
        /// -1.
        /// </summary>
        readonly Moment[] _momQ = { new Moment(), new Moment(), new Moment() };
        readonly Moment _momShown = new Moment();
        int _momIdx = -1;
        int _momQuietF = -1;
        /// <summary>
        /// Starts far in the past, at -999.
        /// </summary>
        float _momLastT = -999f;
        readonly Dictionary<string, float> _momLast = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Label and Text start as empty strings, so a new row never has null text.
        /// </summary>
        sealed class SpRow
        {
            public int Kind;
            public float V;
            public Color Hue;
            public string Label = "";
            public string Text = "";
        }

        /// <summary>
        /// Scroll state for a horizontal strip: offset, velocity, content size, press and drag
        /// flags, and a Focus that starts at -1.
        /// </summary>
        sealed class Rolo
        {
            public float Off, Vel, Content;
            public bool Down, Dragged;
            public float DownX, Total;
            public int Focus = -1;
        }

        /// <summary>
        /// Per-resident tracking with 24 slots, matching the other 24-length arrays.
        /// </summary>
        readonly long[] _pAsk = new long[24], _pShowBout = new long[24], _pShowRound = new long[24];
        readonly int[] _pTalks = new int[24], _pWordsL = new int[24], _pSeen = new int[24], _pDisc = new int[24];

        readonly int[] _pendTo = new int[24];
        readonly long[] _pendRound = new long[24];
        readonly float[] _pendT = new float[24];
        readonly float[] _talkBubT = new float[24];
        readonly float[] _talkVoiceT = new float[24];
        /// <summary>
        /// Only two slots, unlike the 24-slot talk arrays around it.
        /// </summary>
        readonly float[] _talkVoiceEnd = new float[2];
        /// <summary>
        /// 576 = 24 x 24, one slot for each ordered pair of the 24 resident positions.
        /// </summary>
        readonly float[] _sparkT = new float[576];

        readonly int[] _lastSpoke = new int[24];
        readonly int[] _lastLog = new int[24];
        readonly int[] _lastLessons = new int[24];
        readonly int[] _lastBuddyL = new int[24];
        readonly int[] _lastGentle = new int[24];
        /// <summary>
        /// Holds one Sim reference per resident slot. Empty slots are null.
        /// </summary>
        readonly Sim[] _watchOf = new Sim[24];

        readonly List<ValeEvent> _awayEvents = new List<ValeEvent>();
        /// <summary>
        /// Starts at -99, far before any real time value.
        /// </summary>
        float _careSaidT = -99f;
        /// <summary>
        /// Sixteen-slot parallel buffers that share an index. These arrays are not readonly, so
        /// they can be replaced whole.
        /// </summary>
        float[] _caK = new float[16];
        float[] _caHold = new float[16];
        int[] _caPart = new int[16];
        int[] _caAct = new int[16];
        ulong[] _caH = new ulong[16];
        ResidentView[] _caWho = new ResidentView[16];
        readonly Dictionary<ValeRunner.Resident, float> _relT = new Dictionary<ValeRunner.Resident, float>();
        /// <summary>
        /// Sized from MARKET_BP.Length, so the held counts stay aligned index-for-index with the
        /// market keys.
        /// </summary>
        readonly int[] _bpHeld = new int[MARKET_BP.Length];
        readonly List<string> _bpKeys = new List<string>();
        readonly List<string> _bpLabels = new List<string>();
        readonly List<Texture2D> _bpIcons = new List<Texture2D>();
        readonly List<bool> _bpBright = new List<bool>();
        readonly List<string> _bpChipIds = new List<string>();
        readonly Rolo _roloBp = new Rolo();
        double _placeX = 0.5;
        double _placeY = 0.5;
        bool _placeOk = true;
        int _cardId = -1;
        readonly Dictionary<string, string> _seedNames = new Dictionary<string, string>();
        readonly Dictionary<int, BuildSeen> _buildSeen = new Dictionary<int, BuildSeen>();
        int _careI = -1;
        float _haloOpenT = -9f;
        float _haloTouchT = -9f;
        /// <summary>
        /// Six rects, one per care key, in CARE_LABELS order.
        /// </summary>
        readonly Rect[] _careKeyR = new Rect[6];
        int _thFor = -1;
        readonly Dictionary<string, Texture2D> _round = new Dictionary<string, Texture2D>();
        int _ringFor = -1;
        Vector4 _ringCol = Vector4.one;
        float _sheetTopPx = -1f;
        /// <summary>
        /// float.MaxValue is the starting value for both halo-top fields.
        /// </summary>
        float _haloTop = float.MaxValue;
        float _haloTopNext = float.MaxValue;
        readonly HoloBrain _holo = new HoloBrain();
        readonly LiveBrain _liveBA = new LiveBrain();
        readonly Canvas2D _conCanvas = new Canvas2D();
        float _conSlowT = 99f;
        float _conDrawT = 99f;
        float _conWinY = -1f;
        float _glassA = 0.66f;
        /// <summary>
        /// Default console canvas size is 560 x 430.
        /// </summary>
        float _conCanvasW = 560f;
        float _conCanvasH = 430f;
        float _conLastTap = -1f;
        int _sndSheet = -1;
        int _sndCon = -1;
        readonly BodyMap _body = new BodyMap();
        readonly EnergyMap _energy = new EnergyMap();
        readonly ImmuneMap _immune = new ImmuneMap();
        readonly FireStream _fire = new FireStream();
        /// <summary>
        /// Fixed-size row buffers, allocated once with the screen.
        /// </summary>
        readonly FireStream.Row[] _fireRows = new FireStream.Row[16];
        readonly VitalsBars.Bar[] _vbars = new VitalsBars.Bar[72];
        readonly EnergyMap.EnzBar[] _enz = new EnergyMap.EnzBar[16];
        readonly ImmuneMap.Row[] _imRows = new ImmuneMap.Row[8];
        readonly ImmuneMap.TitreBar[] _titre = new ImmuneMap.TitreBar[24];
        float _conTextT = 99f;
        float _nowLearn = -1f;
        bool _craftKnobWas = true;
        int _cfOpenFor = -1;
        int _cfFly = -1;
        readonly List<int> _cfNear = new List<int>(32);
        float _cfThWant = float.NaN;
        int _cfGlowFor = -1;
        Vector4 _cfGlowCol = Vector4.one;
        readonly Sim[] _cwOf = new Sim[24];
        readonly int[] _cwFirsts = new int[24];
        readonly int[] _cwKnown = new int[24];
        readonly long[] _cwPounce = new long[24];
        readonly long[] _cwDig = new long[24];
        readonly long[] _cwSplash = new long[24];
        double _devTod = -1d;
        int _handPhase = -1;
        string _previewKit = "base";
        readonly System.Diagnostics.Stopwatch _lapSw = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Eleven slots each, aligned with LapNames.
        /// </summary>
        readonly double[] _lap = new double[11];
        readonly double[] _lapPrev = new double[11];
        int _gcPrev = -1;
        double _realPerf0 = -1d;
        int _devLensState = -1;
        int _v16Phase = -1;
        int _b8Phase = -1;
        int _b8Shelter = -1;
        int _b8Obj = -1;
        int _b8Before = -1;
        int _b8Lift = -1;
        int _actStep = -1;
        int _devWildsTheme = -1;
        double _devWildsSpeed = -1d;
        readonly Dictionary<ValeRunner.Resident, float> _echoT = new Dictionary<ValeRunner.Resident, float>();
        readonly List<ValeRunner.Resident> _echoKeys = new List<ValeRunner.Resident>();
        readonly List<ResidentView> _burying = new List<ResidentView>();
        readonly List<float> _buryT = new List<float>();
        /// <summary>
        /// Ten preallocated points.
        /// </summary>
        readonly Vector2[] _ownPts = new Vector2[10];
        readonly string[] _satId = new string[4];
        readonly bool[] _satVal = new bool[4];
        readonly float[] _satT = new float[4];
        int _guideFrame = -9;
        float _zoomBase = -1f;
        float _zoomMarkT = -9f;
        readonly List<string> _wokeNew = new List<string>();
        readonly HashSet<string> _wokeKnown = new HashSet<string>();
        readonly HashSet<string> _elderKnown = new HashSet<string>();
        readonly string[] _sayWord = new string[24];
        readonly float[] _sayT = new float[24];
        readonly float[] _meetT = new float[24];
        int _plIdx = -1;
        int _plArm = -1;
        int _plLast = -1;
        int _tkIdx = -1;
        int _tkG = -1;
        bool _homesKnobWas = true;
        int _gHome = -1;
        int _hvHome = -1;
        int _hmId = -1;
        int _hmRowsId = -1;
        long _hmTick = -1L;
        int _hmFrame = -100;
        float _hmHW = -1f;
        readonly Dictionary<string, string> _hmNames = new Dictionary<string, string>(StringComparer.Ordinal);
        float _rad = 30f;
        float _radWant = -1f;
        float _th = 0.35f;
        float _ph = 1.05f;
        float _phWant = -1f;
        float _lastTapT = -9f;
        int _gRes = -1;
        int _gObj = -1;
        int _gSite = -1;
        List<Rect> _uiRects = new List<Rect>();
        List<Rect> _uiRectsNext = new List<Rect>();
        int _heldIdx = -1;
        int _heldKind = -1;
        /// <summary>
        /// int.MinValue is the starting value here, whereas most other ids start at -1.
        /// </summary>
        int _carryId = int.MinValue;
        long _jTick = -1L;
        float _jHW = -1f;
        int _fullA = -1;
        int _fullB = -1;
        int _pkIdx = -1;
        float _pkW = -1f;
        float _chromeA = 1f;
        float _scNoT = -99f;
        ResidentView[] _ilWho = new ResidentView[16];
        float[] _ilAsk = new float[16];
        float[] _ilLvl = new float[16];
        float[] _ilFev = new float[16];
        float[] _ilTir = new float[16];
        float[] _ilHue = new float[16];
        float[] _ilTL = new float[16];
        float[] _ilTF = new float[16];
        float[] _ilTT = new float[16];
        ulong[] _ilPat = new ulong[16];
        ResidentView[] _gmWho = new ResidentView[16];
        float[] _gmK = new float[16];
        float[] _gmHold = new float[16];
        int[] _gmPart = new int[16];
        ulong[] _gmH = new ulong[16];
        readonly CsTurn[] _csQ = new CsTurn[4];
        float _csLast = -99f;
        bool[] _csTuss = new bool[16];
        int[] _csStat = new int[16];
        readonly HoloMind _hm = new HoloMind();
        readonly List<SpRow> _spRows = new List<SpRow>(64);
        int _spLobeSerial = -1;
        int _spLobeSel = -2;
        int _spSumL = -1;
        int _spSumNew = -1;
        int _spSumC = -1;
        float _spLobeBusy = -1f;
        readonly List<string> _spHurt = new List<string>(16);
        readonly LifeInstruments _li = new LifeInstruments();
        readonly Rolo _roloSpeak = new Rolo();
        readonly Rolo _roloGive = new Rolo();
        readonly List<float> _roloX = new List<float>();
        readonly List<float> _roloW = new List<float>();
        readonly List<string> _words = new List<string>();
        readonly List<bool> _wordBright = new List<bool>();
        float _wordsT = -9f;
        int _wordsFor = -1;
        readonly List<string> _wordIds = new List<string>();
        string _typed = "";
        readonly List<string> _giveLabels = new List<string>();
        readonly List<Texture2D> _giveIcons = new List<Texture2D>();
        readonly List<bool> _giveBright = new List<bool>();
        int _tour = -1;
        float _seeBase = -1f;
        int _petWho = -1;
        float _hintT = 11f;
        readonly List<Bub> _bubs = new List<Bub>();
        readonly Dictionary<ResidentView, int> _bubStack = new Dictionary<ResidentView, int>();
        readonly List<string> _chipSrc = new List<string>();
        readonly List<string> _chipLbl = new List<string>();
        readonly List<float> _chipW = new List<float>();
        /// <summary>
        /// Also starts at int.MinValue.
        /// </summary>
        int _chipV = int.MinValue;
        float _chipK = -1f;
        Dictionary<string, string> _rosterOff = new Dictionary<string, string>();
        float _bnForW = -1f;
        int _bnFs = -1;
        float _ecW = -1f;
        float _ecK = -1f;
        readonly Dictionary<string, Texture2D> _deedTex = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, int> _deedTexLen = new Dictionary<string, int>();
        bool _wildsKnobWas = true;
        readonly List<ResidentView> _views = new List<ResidentView>();
        readonly List<WorldMark> _marks = new List<WorldMark>();
        readonly List<string> _markNames = new List<string>();
        readonly List<Vector3> _markPts = new List<Vector3>();
        /// <summary>
        /// Eight Vector4 slots, fewer than the 24 per-resident slots elsewhere.
        /// </summary>
        readonly Vector4[] _resPos = new Vector4[8];
        /// <summary>
        /// The status text shown before anything else sets it.
        /// </summary>
        string _msg = "opening the vale...";
        readonly List<string> _banners = new List<string>();
        int _sel = -1;
        float _dayT = 99f;
        float _fps = 60f;
        double _todT = -1d;
        float _followK = 1f;
        int _motesN = -1;
        int _joinFailF = -1;

        /// <summary>
        /// Unity calls this with true when the app is paused and with false when it resumes. With
        /// no runner there is nothing to save or resume, so both branches are skipped.
        /// </summary>
        void OnApplicationPause(bool pause)
        {
            if (_run == null) return;
            if (pause)
            {
                // Catch-up stops before any saving, and WaitSave comes before Save, so the pause
                // save does not overlap a save already in flight.
                StopCatchUp();
                WaitSave();
                LetGoNow();
                CaptureDeedPicture();
                // Skipped while a save is still busy.
                if (!_saveBusy) CfWatchPersist();
                CfLeft();
                Save("pause");
                // The UTC time stamp is what the resume branch subtracts to measure time away.
                _pausedAt = DateTime.UtcNow;
                _paused = true;
                // With a server ledger, an uplink is requested after the local save.
                if (_store != null && _store.ServerLedger) Nexus.UplinkSoon();
            }
            else if (_paused)
            {
                // Runs only after a pause this handler recorded, so a resume with no matching
                // pause does nothing.
                _paused = false;
                CfLeftForget();
                // Time away in seconds. For example, a 90-second pause gives 90.
                double away = (DateTime.UtcNow - _pausedAt).TotalSeconds;
                // If catch-up does not start, the same time away is turned into grace bioticks and
                // added to _owed. The log line appears only when the total owed is above zero.
                if (!StartCatchUp(away, "resume"))
                {
                    _owed += ValeRunner.GraceBioticks(away);
                    if (_owed > 0) Debug.Log("[VALE] resume: " + _owed + " grace bioticks owed");
                }
            }
        }

        /// <summary>
        /// Stores a 320 x 180 picture on the deed row. It needs both the row and the view, and the
        /// vale must have been open for at least 3 time units.
        /// </summary>
        void CaptureDeedPicture()
        {
            if (_hrow == null || _view == null || _openT < 3f) return;
            try
            {
                var png = _view.ThumbJpg(320, 180);
                // A null or empty result keeps the existing thumbnail.
                if (png != null && png.Length > 0) _hrow.Thumb = png;
            }
            catch (Exception e) { Debug.Log("[VALE] deed picture: " + e.Message); }
        }

        /// <summary>
        /// The _leaving flag makes repeat calls return at once, so Close and the scene load run
        /// only once.
        /// </summary>
        void Leave()
        {
            if (_leaving) return;
            _leaving = true;
            Guide.Mark("vale.leave", null, 0);
            Close("leave");
            // Score.Moment and Score.Lift are reset before the Archive scene loads.
            Score.Moment = null;
            Score.Lift = 1f;
            SceneManager.LoadScene("Archive");
        }

        /// <summary>
        /// Unity calls this when the object is destroyed, which also happens when Leave loads
        /// another scene.
        /// </summary>
        void OnDestroy()
        {
            CodexSheet.Release();
            // Close runs only while a runner exists.
            if (_run != null) Close("destroy");
            if (_store != null && _store.ServerLedger) Nexus.UplinkSoon();
            // Puts the screen back to portrait and the system sleep timeout.
            Screen.orientation = ScreenOrientation.Portrait;
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            // Disposed last, after the ServerLedger check above has read the store.
            if (_store != null) _store.Dispose();
        }
    }
}
