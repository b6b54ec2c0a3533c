using System;
using System.Collections.Generic;
using System.IO;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using Buddies.UI;
using UnityEngine;
using Organism = Buddies.Evolution.Organism;

namespace Buddies.Lab
{
    // EVOLUTION: the station's state -- the vale and its clock, the views and their styles, each tab's
    // read and each demo's progress -- with the few small reads the tabs share.
    internal sealed partial class LabEvolution
    {
        // ---- the numbers ----
        private const int STEP_BUDGET_MS = 12;          // MAX: the share of each frame the vale may take
        private const float FD_TOTAL_S = 180f;          // the FIGHTS demo's whole budget; the war read's move rows (5 x 36 px)
        private const int FT_GN = 48;                   // the growth curve's samples; the muscle chemical
        private const float FT_PH = 100f;               // the plan picture's height; a hundred
        private const float FT_PW = 440f;               // the plan picture's width
        private const float FX_FAIL_AT = 0.6f;          // where a failed compile stops
        private const float FX_GAP_S = 0.8f;            // a spark's road to the hearer (WordBubbles.TRAVEL_S); the LIFE FX loop's gap
        private const float MD_PROGRESS_S = 10f;        // the MIND demo's progress line; a section's gap
        private const int WD_TREE_MAX = 40;             // the lanes of a family tree (words, strains)
        private const float TH_ALT_S = 4f;              // the thought card: self and moment take turns
        private const float TH_MIN_S = 2f;              // the thought card: the shown line stands at least this long
        private const float FM_DWELL_S = 2f;            // the FORM demo: seconds on each figure
        private const int MD_FAST_TICKS = 1500, MD_FAST_SOFT = 3000, MD_FAST_CAP = 6000;
        private const float MD_REAL_CAP_S = 90f;
        private const int WD_MAX_TICKS_NO_COIN = 3000, WD_STOP_TICK = 6000;
        private const float WD_REAL_CAP_S = 60f;
        private const string HELP_3D = "drag = orbit   right-drag = pan   wheel = zoom   click a buddy to follow it";

        /// <summary>The checkpoints' folder: logs/evolution under the lab's root (LabPaths.Root).</summary>
        internal static string LogRoot { get { return Path.Combine(Path.Combine(LabPaths.Root, "logs"), "evolution"); } }

        // the germ layer's grid (GermEnv's ground cells: Wilds.CellOf(x, y, 16))
        private static class EnvConst { public const int W = 16, H = 16; }
        // the care verbs by their engine doors
        private static class CareType { public const int Drug = CareDoors.MEDICINE, Warm = CareDoors.WARM; }

        // ---- the vale and its clock ----
        private readonly StyleLabApp _app;
        private readonly Func<string, string> _nameFn;
        private ValeShared _v;
        private EvoHome _home;
        private string _deed = "vale";
        private int _nRes = 8;
        private int _lifeScale = 4;
        private int _speedIx = 1;
        private double _acc;
        private double _stepMs;
        private int _ticksThisSecond;
        private float _rateClock, _rateShown;
        private float _refreshAt;
        private string _source = "";
        private int _wanderers;
        private bool _openArgDone;
        private List<string> _checkpoints = new List<string>();

        // ---- the list, the map and the 3-D ----
        private Row[] _rows = new Row[0];
        private int _sel = -1;
        private bool _map;
        private bool _germMap;
        private Texture2D _gridTex, _dot;
        private GUIStyle _mono, _line, _lineR, _tiny, _tag, _wrapConS;
        private Vector2 _listScroll, _panelScroll, _orgScroll;
        private readonly List<string> _ended = new List<string>();
        private int _endedN;
        private EvoValeView _v3;
        private string _v3Why, _v3Line;

        // ---- the console ----
        private ConTab _con = ConTab.Life;
        private bool _conBody;
        private string _conWho = "";
        private int[] _grid = ORGAN_GRID;
        private OrgCell[] _orgCells = new OrgCell[0];
        private string _orgHead = "", _orgNote = "";
        private readonly List<string> _hurtLines = new List<string>();
        private readonly List<BarRow> _storeRows = new List<BarRow>(), _hormRows = new List<BarRow>();
        private int _storeN, _hormN;
        private string _ageText = "";
        private readonly List<ImmRow> _imRows = new List<ImmRow>();
        private int _imN;

        // ---- the body demo ----
        private bool _bdOn, _bdStopped;
        private float _bdWait, _bdT0, _bdNext, _bdStat;
        private string _bdSeed;
        private int _bdLastAct = -1, _bdDrinks = -1, _bdDraughts;

        // ---- the brain ----
        private readonly HoloMind _holo = new HoloMind();
        private Canvas2D _hc;
        private RenderTexture _hrt;
        private GUIStyle _brLbl, _brHud, _brHead, _brWrap, _brBtn, _brBtnOn;
        private readonly GUIContent _brGc = new GUIContent();
        private bool _brWideOn, _brDrawn, _brDrag, _brPressed;
        private Rect _brWideRect, _brPanelRect;
        private float _brDrawT, _brLastH = 430f, _brHeadH, _brTextH, _brPressT, _brLastTap = -99f;
        private int _brMeasured = -1;
        private Vector2 _brScroll, _brPress;
        // the brain demo
        private bool _brdOn, _brdStop, _brdPending, _brdSelWanted;
        private float _brdWait, _brdT0, _brdNext, _brdStepAt;
        private int _brdStep, _brdFramesAtStep, _brdCopyInst;
        private string _brdSeed;

        // ---- the FIGHTS tab ----
        private bool _fiOk, _fiRecOk, _fiBatAny, _fiBatLive, _fiWarOk;
        private string _fiNote = "", _fiTotals = "", _fiLive = "", _fiWho = "", _fiRecHead = "";
        private string _fiRec1 = "", _fiRec2 = "", _fiRec3 = "", _fiCue = "", _fiAfraid = "";
        private float _fiDrive;
        private readonly string[] _fiLogLine = new string[16];
        private readonly int[] _fiLogOut = new int[16];
        private int _fiLogN, _fiRivN, _fiTurnN, _fiPhase = -1, _fiElTop;
        private readonly string[] _fiRivLine = new string[5];
        private readonly float[] _fiRivFear = new float[5];
        private string _fiBatHead = "", _fiEndLine = "", _fiNameA = "", _fiNameB = "", _fiHpTextA = "", _fiHpTextB = "", _fiLastKey;
        private int _fiHpA, _fiMaxA, _fiHpB, _fiMaxB;
        private readonly string[] _fiTurnLine = new string[8];
        private readonly int[] _fiTurnActor = new int[8];
        private readonly ContestReport _fiRep = new ContestReport();
        private readonly RarityReport _fiRar = new RarityReport();
        private readonly FormWarUses _fiUses = new FormWarUses();
        private string _fiWarHead = "", _fiWarNote = "", _fiWarAff = "", _fiWarClass = "", _fiWarPassive = "", _fiWarTemper = "", _fiWarInit = "";
        private readonly float[] _fiStat = new float[6];
        private readonly string[] _fiStatName = new string[6], _fiStatDetail = new string[6];
        private readonly string[] _fiMoveLine = new string[5], _fiMoveUse = new string[5];
        private readonly float[] _fiEl = new float[7];
        private readonly string[] _fiElText = new string[7];
        private readonly string[] _fiElName = Buddies.Evolution.Pixels.Tables.ELEMENTS_GEN2;
        // the FIGHTS demo
        private int _fdState, _fdA, _fdB, _fdPhaseLogged = -1, _fdRefusals, _fdTries;
        private float _fdWait, _fdT0, _fdAll0, _fdNextTry, _fdEndT;
        private bool _fdSawBout, _fdSawBattle, _fdEnded;
        private long _fdFeedSeen;
        private string _fdSeedA, _fdSeedB;
        private readonly HashSet<string> _fdTried = new HashSet<string>();

        // ---- the FORM demo and the FORM tab ----
        private int _fmState, _fmIdx, _fmPlaced, _fmGaitLog;
        private float _fmWait, _fmT;
        private string _fmPass = "";
        private readonly List<string> _fmSeeds = new List<string>();
        private bool _ftOk, _ftRarOk;
        private Sim _ftFor;
        private long _ftBioSeen;
        private string _ftNote = "", _ftTitle = "", _ftRule = "", _ftCover = "", _ftPlan = "", _ftPlanCover = "";
        private string _ftHeadLine = "", _ftWeapons = "", _ftProp1 = "", _ftProp2 = "", _ftAllo = "";
        private string _ftPigment = "", _ftIris = "", _ftPattern = "", _ftScarHead = "";
        private string _ftRarHead = "", _ftRarScore = "", _ftRarNovel = "", _ftTierName = "";
        private string _ftGrowLine = "", _ftGrowNote = "";
        private int _ftSegN, _ftScarN, _ftRectN, _ftRarTopN, _ftTier, _ftPatKind;
        private readonly string[] _ftSegLines = new string[4];
        private readonly string[] _ftScarLines = new string[16];
        private readonly string[] _ftRarTop = new string[3];
        private readonly Rect[] _ftRect = new Rect[40];
        private readonly int[] _ftRectKind = new int[40];
        private readonly float[] _ftGrow = new float[FT_GN];
        private float _ftGrowMax = 1f, _ftGrowNowX, _ftGrowNowY, _ftGrowPeakY, _ftPatContrast;
        private Color _ftCoat, _ftCoatB, _ftIrisA, _ftIrisB, _ftMark, _ftPat;
        private readonly RarityReport _ftRar = new RarityReport(), _ftRarD = new RarityReport();
        private int _ftdState;
        private float _ftdWait, _ftdT0, _ftdNext;

        // ---- the LIFE FX ----
        private FxStep _fxStep = FxStep.None;
        private string _fxA, _fxB, _fxChild, _fxCap = "", _fxCapBase = "";
        private float _fxClock, _fxGap, _fxDemoWait, _fxDemoT0;
        private bool _fxLoop, _fxCloseUp, _fxDemo, _fxDemoStopped, _fxHover;
        private int _fxLoopN, _fxPct = -1;

        // ---- the germs, the immune tab and the care bar ----
        private readonly List<GermRow> _grRows = new List<GermRow>();
        private int _grN;
        private string _grHead = "", _grSum1 = "", _grSum2 = "", _grSum3 = "";
        private readonly List<PhyNode> _phy = new List<PhyNode>();
        private int _phyLanes;
        private float _gH;
        private readonly List<CareReq> _careQ = new List<CareReq>();
        private bool _moveArmed, _moveHintMap;
        private Sim _moveSim, _moveHintSim;
        private string _moveHint;
        // the germ demo
        private bool _gdOn, _gdStopped, _gdNeedSel, _gdCared;
        private float _gdWait, _gdT0, _gdNext, _gdStat, _gdPick;
        private int _gdPhase;

        // ---- the thought card ----
        private bool _thOn = true, _thHover, _thShownSelf, _thCandSelf;
        private readonly SelfCardText _thSelf = new SelfCardText();
        private Sim _thLife;
        private int _thFor = -1;
        private string _thShown, _thCand, _thSub, _thNeedRef, _thMoodRef, _thMeasText, _thMeasSub;
        private float _thShownT, _thCandT, _thPhase0, _thMeasMaxW, _thW, _thH;
        private GUIStyle _thSt, _thSubSt, _thTagSt;
        private readonly GUIContent _thGc = new GUIContent();

        // ---- the MIND tab and its demo ----
        private bool _mdOk;
        private string _mdNote = "", _mdGood = "", _mdLoves = "", _mdBelongs = "", _mdAfraid = "", _mdBook = "";
        private string _mdSurNow = "", _mdSurParts = "", _mdSurScale = "", _mdSurLine = "";
        private readonly bool[] _mdHas = new bool[4];
        private readonly float[] _mdTrace = new float[64];
        private float _mdTraceMax = 0.01f;
        private int _mdTraceN, _mdKnowN, _mdMemN, _mdOthN;
        private readonly string[] _mdKnow = new string[8];
        private readonly string[] _mdMem = new string[5];
        private readonly string[] _mdOth = new string[5];
        private readonly int[] _mdOthIx = new int[5];
        private int _mdState;
        private float _mdWait, _mdRunT0, _mdT0, _mdNextProg, _mdNextLog;

        // ---- the WORDS tab, the bubbles and the words demo ----
        private readonly WordBubbles _wb = new WordBubbles();
        private Func<string, Color> _wdHueFn;
        private Action<string> _wdLogFn;
        private bool _wdOk, _wdOn = true, _wdHover;
        private string _wdNote = "", _wdSum1 = "", _wdSum2 = "", _wdDial = "", _wdTableHead = "";
        private string _wdVoiceHead = "", _wdVoice = "", _wdHolds = "", _wdAxis0 = "", _wdAxis1 = "";
        private string _wdIslNote = "", _wdFollowSeed, _wdFollowWord;
        private readonly List<WdIsland> _wdIsl = new List<WdIsland>();
        private readonly List<string> _wdIslLines = new List<string>();
        private readonly Dictionary<string, int> _wdMine = new Dictionary<string, int>();
        private readonly List<LexWord> _wdSort = new List<LexWord>();
        private readonly List<WdRow> _wdRows = new List<WdRow>();
        private readonly List<WdNode> _wdTree = new List<WdNode>();
        private int _wdOwnIsl = -1, _wdN, _wdMore, _wdLanes, _wdScan, _wdState, _wdSwitches;
        private float _wdH, _wdWait, _wdT0, _wdNextLog;
        private GUIStyle _wdSt, _wdSubSt, _wdNewSt, _wdTagSt, _wdTinyR;
        private readonly GUIContent _wdGc = new GUIContent();
        private float[] _wdWordW = new float[64];
        private readonly float[] _wdSubW = new float[Norvanor.KIND_INFO.Length + 1];
        private readonly Dictionary<string, float> _wdTagW = new Dictionary<string, float>();

        // ---- the small reads the tabs share ----

        // the genome's kind: MIND (a mind life, the FORM lives with them), BODY, E1 (two copies and THE
        // LINK, no body) or E0 (the plain sim)
        private static string KindTag(Sim s)
        {
            if (s == null) return "?";
            if (MindGenome.Is(s)) return "MIND";
            if (IsBodyLife(s)) return "BODY";
            return s.Diploid != null ? "E1" : "E0";
        }

        private static bool IsBodyLife(Sim s) { return Organism.Body.IsBody(s); }

        // the acts the row marks: DRINK (8) and a groom in progress
        private static bool IsDrinking(Sim s) { return s != null && s.Alive && s.LastAction == 8; }
        private static bool IsGrooming(Sim s) { return s != null && s.Alive && s.GroomWith >= 0; }

        // the row's illness chips: 2 = sick (a germ load over 10,000, as the germ report counts the sick),
        // 1 = carrying a germ, 0 = well; the fever above the neutral setpoint; the heaviest infection's hue
        private static void IllMark(Sim s, out int ill, out float fever, out Color hue)
        {
            ill = 0; fever = 0f; hue = LabStyle.Amber;
            ImmuneLife im = s != null && s.Alive ? Immune.Of(s) : null;
            if (im == null) return;
            Infection worst = null;
            for (int k = 0; k < im.Inf.Length; k++)
                if (im.Inf[k] != null && (worst == null || im.Inf[k].Load > worst.Load)) worst = im.Inf[k];
            if (worst != null) { ill = im.TotalLoad > 10000L ? 2 : 1; hue = StrainLook.Tint(worst.G); }
            fever = (float)Math.Max(0d, Immune.SetPoint(s) - 128d);
        }

        // a 0..1 share as a whole percent
        private static string Pct(double f) { return Math.Round(f * 100.0).ToString("0", IC) + "%"; }

        // a count with thousands separators
        private static string N0(long v) { return v.ToString("#,0", IC); }

        // a germ's routes (bit 0 contact, 1 food, 2 water, 3 ground) in words
        private static string RouteStr(int route)
        {
            string[] names = { "contact", "food", "water", "the ground" };
            var parts = new List<string>(4);
            for (int b = 0; b < 4; b++) if ((route & (1 << b)) != 0) parts.Add(names[b]);
            return parts.Count == 0 ? "no route" : string.Join(" + ", parts.ToArray());
        }
    }
}
