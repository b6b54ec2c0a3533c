using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Cards.Consoles;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using Buddies.UI;
using UnityEngine;
using ObjectsView = Buddies.Evolution.View.Live.ObjectsView;
using WordBubbles = Buddies.Evolution.View.WordBubbles;

namespace Buddies.Habitat
{
    /// <summary>
    /// The screen's own state: what is open, what the hand is doing, the console, the sheets,
    /// the camera, the views over the vale and the timers that pace them.
    /// </summary>
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>The deed a host asks the next open for; empty opens the archive's last deed.</summary>
        public static string OpenDeed;

        // ---- what the screen shows ---------------------------------------------------------

        /// <summary>The sheet that holds the stage: None while the vale is bare.</summary>
        enum Sheet { None, Speak, Give, Roster, Deeds, Marks, Settings, Journal, Home }

        /// <summary>The console over a resident: None, the brain scan or life support.</summary>
        enum Con { None, Brain, Vitals }

        /// <summary>The gesture the hand is in: a press still deciding (Down), a drag, a pinch,
        /// a press on the chrome (Ui), a pet, a carry, placing a blueprint; Spent once its
        /// subject went away mid-gesture.</summary>
        enum G { None, Down, Drag, Pinch, Ui, Pet, CarryRes, CarryObj, Place, Spent }

        /// <summary>How a resident is looked after: the halo of keys round it (None), the dock,
        /// or the classic trays. Same order as CARE_IDS.</summary>
        enum CareKind { None, Dock, Classic }

        /// <summary>How the console's lens frames the world beside it.</summary>
        enum LensState { None, Peek, Look }

        /// <summary>Who owns the press this frame: the chrome, the console's canvas or the world.</summary>
        enum Own { None, Ui, Console, World }

        /// <summary>Wound stages the hurt head reads (Wound.STAGES: 0 open .. 4 scar): a wound
        /// below Healing is still being mended.</summary>
        static class WoundStage { public const int Open = 0, Healing = 4; }

        /// <summary>The wound kinds the hurt head names apart (HURT.*).</summary>
        static class WoundKind { public const int Fracture = HURT.FRACTURE; }

        /// <summary>One card of the DEEDS sheet.</summary>
        sealed class DeedCard
        {
            public string Id, Name, Sub, For, Who, Founded, Price, Pic;
            public bool Cur, Held, Buy;
            public Texture2D Tex;
            public Color Tint;
        }

        /// <summary>A spoken line over a resident, toward whom it was said, and when.</summary>
        sealed class Bub
        {
            public ResidentView V, To;
            public string Text;
            public Color C;
            public float T0;
        }

        /// <summary>One queued contest turn, played when both sides are free.</summary>
        struct CsTurn
        {
            public int Actor, Slot, Damage, React, Turn;
            public string ASeed, BSeed, Move;
            public Buddies.Evolution.Pixels.Entity War;
        }

        // ---- words -----------------------------------------------------------------------

        const string BP_HEAD = "BLUEPRINTS";
        const string BP_NONE = "no blueprints held -- the market sells them";
        const string EMPTY_TITLE = "NO ONE LIVES HERE YET";
        const string EMPTY_BODY = "Wake a buddy from your archive and it makes this vale its home.";
        const string EMPTY_KEY = "ADD A BUDDY";
        const string GIVE_FOOT = "Tap a gift to hand it over.";
        const string GIVE_FOOT_EMPTY = "Some gifts are used up -- the market's provisioner has more.";
        const string GIVE_FOOT_EMPTY_HOME = "Some gifts are used up -- buy more on your phone and send them here.";
        const string HINT = "tap a buddy to look after it -- drag to look around";
        const string NOTE_HOME = "Buddies sent here from your phone wake in this vale.";
        const string NOTE_PHONE = "Wake a buddy from your archive into this vale, or move one here from another vale.";
        const string PLACE_HINT = "tap the ground where it should stand";
        const string PLACE_BLOCKED = "it cannot stand there -- try open ground";
        const string ROSTER_EMPTY_HOME = "No buddies here yet -- send one from your phone.";
        const string ROSTER_EMPTY_PHONE = "Your archive has no buddies yet -- scan one first.";
        const string SC_NO = "THE SHOWCASE IS TO LOOK AT - ITS BUDDIES ARE NOT YOURS TO CHANGE";
        const string SC_PILL = "THE SHOWCASE - LOOK ONLY";
        const string SP_TAP_HINT = "Tap a part of the brain to read it.";
        const string SP_UNTAP_HINT = "Tap it again for the whole brain.";
        const string THOUGHT_SELF_SEP = "  -  ";
        const string WATCH_PREF = "vale_watched";
        const string SHOWCASE_LAYOUT = "grand";
        const string MOMENT_BORN = "was born in the vale";
        /// <summary>The drives the need words cover, one per CF_NEED_WORDS row.</summary>
        static readonly string[] CF_NEED_FACE = { "HUNGER", "FATIGUE", "LONELINESS", "BOREDOM" };

        // ---- measures (px are scaled by UIKit.Scale, times are seconds) ---------------------

        const float BUB_LIFE = 3f;            // a speech bubble's life; also the camera's giant cut radius
        const float CARE_HOLD_S = 0.6f;       // a care bubble's hold; the landscape hold strip's share
        const float CF_RAD_MAX = 17f;         // the open shot's widest orbit; a pill's corner radius
        const float CON_GRAB = 22f;           // the grab and glyph size
        const float CON_MIN_READOUT = 120f;   // the readout kept under the console's canvas
        const float CS_GAP = 0.25f;           // the beat between paced reports to the sim
        const float DEN_CUT = 6f;             // a banner's time; the giant cut round a den
        const float ECHO_FADE = 1.5f;         // a gone resident's echo fading out
        const float ECHO_LINGER = 30f;        // ... and lingering before it
        const float EDGE_BAND = 0.12f;        // the edge auto-pan band, as a share of the free stage
        const float EDGE_SPEED = 0.15f;       // the edge auto-pan speed, in orbit radii per second
        const float GLANCE_S = 1.5f;          // a glance's hold
        const float GLYPH_DP = 28f;           // a glyph's size
        const float GLYPH_LIFE = 2.4f;        // a glyph's life over a head
        const float GLYPH_MIN = 0.35f;        // the lesson strength that reads good or bad
        const float GUIDE_ORBIT_MIN = 16f;    // the closest the guide orbits; a panel's inset
        const float HV_PHI = 0.9f;            // the home view's tilt
        const float IMM_IDLE = 4f;            // idle seconds before immersive hides the chrome
        const float LIFT_IN = 10f;            // the lift's ease in
        const float LIFT_OUT = 2.2f;          // ... and out
        const float LIFT_PH_MIN = 0.55f;      // the tilt a lift settles at
        const float LIFT_PH_STEP = 0.08f;     // the tilt search's step
        const float MARCH_FAR = 180f;         // the ground ray's reach
        const float MARCH_GROW = 0.04f;       // its step's growth with distance
        const int MARCH_MAX = 96;             // its steps
        const float MARCH_MIN = 0.25f;        // its shortest step
        const float MEET_S = 30f;             // one greeting per resident per this
        const int NO_ID = int.MinValue;       // no finger holds the carry
        const float OBJ_CARRY_H = 1.2f;       // a carried thing's height over the ground
        const float READY_S = 0.2f;           // the open's settle time
        const float SPARK_GAP = 6f;           // between two sparks of one pair
        const float TALK_VOICE_S = 1.6f;      // a talk's voice

        // ---- the vale and what draws it ----------------------------------------------------

        ArchiveStore _store;
        ValeAssets _assets;
        PartsKit _kit;
        BuddyTuneFile _tune;
        ValeRunner _run;
        ValeLayout _layout;
        ValeWorld _W;
        ValeMath.Terrain _terrain;
        HabitatRow _hrow;
        string _deed;
        string _soul;
        bool _showcase;
        Transform _world;
        Camera _cam;
        ValeView _view;
        ValeStage _stage;
        ObjectsView _objects;
        StructuresView _structures;
        TouchFx _fx;
        WildsScene _wilds;
        string _wildsOff;
        float _wildsPerfT;
        HomesScene _homes;
        CraftScene _craft;
        string _craftOff;
        float _craftPerfT;
        CritterView _critters;
        WildWebView _web;
        SpeciesFx _life;
        WordBubbles _wbub;
        BuddyStills _stills;
        Func<string, string> _cwNames;
        float _cwT, _cwAmbT;
        bool _cwKitSaid;
        string _msgTech;
        bool _leaving;
        bool _paused;
        DateTime _pausedAt;
        int _owed;
        float _t;
        float _openT;
        bool _openMarked;
        int _fpsN;
        float _fpsT;
        int _faultN;
        string _yearLine;
        float _yearT;
        float _bannerT;
        string _bnFor;
        float _bnH;
        Rect _bnNow, _bnLast;
        float _motesT;
        float _elderT;
        float _watchT;
        int _rrNext;

        // ---- saving ------------------------------------------------------------------------

        volatile bool _saveBusy;
        bool _busyPrev;
        volatile string _saveErr;
        double _saveMs;
        float _saveT;
        string _saveTag;
        string _fullDue;
        int _featLessons, _featGentle, _featWords;
        float _featT;

        // ---- the camera ----------------------------------------------------------------------

        Vector3 _tgt;
        bool _follow;
        float _liftPh, _liftRad;
        float _panY, _panYT;
        float _orbTh, _orbPh;
        float _lensNdcX, _lensNdcY;
        LensState _lens;
        Vector3 _pairAt;
        float _pairK, _pairNeed;
        float _edgeT;
        bool _imm, _immOptOut, _immViaRotate, _wasLand;
        float _lastTouch;
        float _tourClock;

        // ---- the hand ------------------------------------------------------------------------

        G _g;
        Own _own;
        Vector2 _gStart, _gLast;
        float _gT0;
        bool _gDisp, _gBig, _gThing;
        Vector2 _lastTap;
        float _pinchD;
        Vector2 _pinchMid;
        bool _rpHas;
        Vector2 _rpLast;
        bool _cp2Has;
        Vector2 _cp0Last, _cp2Last;
        bool _fingerOnGround;
        Vector3 _fingerPoint;
        float _handT;
        ResidentView _carry;
        float _carryT;
        Vector3 _heldPoint;
        float _moveT;
        bool _giftPending;
        ValeRunner.Resident _offerTo;
        float _offerT;
        float _petT, _petFlash;
        int _petAnswer;
        Vector2 _petAt;
        bool _dispOpen;
        Vector2 _dispAt;
        // the hand's PLANT / TAKE pills and their toast
        bool _pillsFault;
        bool _plCarry;
        int _plArmId, _plId;
        float _plUntil;
        Vector3 _plAt;
        int _tkId;
        float _tkScanT;
        Vector3 _tkAt;
        string _htText;
        Color _htCol;
        Vector3 _htAt;
        float _htT;
        // the thing pick's tag
        string _pkName, _pkInfo, _pkHint;
        int _pkId;
        ValeRunner _pkRun;
        Vector3 _pkAt;
        float _pkT;
        int _pkSw;
        bool _pkRing;
        // placing a blueprint and the site card
        string _placeKey, _placeTitle;
        bool _placeHas, _placeBusy;
        bool _bpAny;
        Sheet _bpSheetWas;
        string _cardBp, _cardTitle, _cardState, _cardStage, _cardPieces, _cardTakes, _cardBuilders;
        bool _cardDone;
        int _cardStageN;
        float _cardFill;
        // the dev and preview hooks (empty here)
        bool _devHand, _devB8, _devGuide, _devV16, _devAct, _devCraft, _devPreview;
        int _devN;
        Vector2 _devP0;
        float _handDemoT;
        string _previewText, _previewFamilyId;
        KitSet _previewFamily;

        // ---- the sheets and the chrome ---------------------------------------------------------

        Sheet _sheet;
        Sheet _guideSheet;
        bool _sheetDrag;
        Vector2 _sheetScroll;
        float _setScroll;
        float _deedScroll;
        List<DeedCard> _deedRows;
        bool _deedFor;
        DateTime _deedSync;
        List<EntityRow> _rosterRows;
        List<string> _rosterShown;
        float _rosterRowsT;
        HashSet<string> _elsewhere = new HashSet<string>();
        Dictionary<string, string> _elsewhereName = new Dictionary<string, string>();
        bool _moreOpen;
        float _moreT;
        Rect _moreRect, _moreAnchor;
        string _armKey;
        float _armT;
        int _careKeyN;
        string _careSaid;
        Rect _free;
        float _topClear;
        bool _emptyCardOn;
        float _ecBodyH;
        static float _gfH;
        TouchScreenKeyboard _kb;
        float _echoMoteT;
        int _meetHeld, _sayHeld;
        int _satN;
        float _glassLogT;
        double _guiT0;
        int _hitchN;
        double _hitchMs;
        int _gmN, _ilN;
        static Texture2D _tailL, _tailR;
        // the thought over a head, and its fit
        string _thShown, _thCand;
        float _thShownT, _thCandT;
        string _thfFor, _thfAct, _thfSelf;
        float _thfMax, _thfIW, _thfW, _thfH, _thfH1, _thfH2;
        int _thfFs;
        PlanRead _plan;
        // the journal
        List<JRow> _jRows;
        ValeShared _jVale;
        Buddies.UI.Palette _jPal;
        uint _jSig;
        float _jT;
        bool _jDirty, _jFault;
        float _jScroll, _jContentH, _jHL, _jHS;
        static Texture2D _jGlyph;
        GUIStyle _jsHead, _jsRight, _jsA, _jsC, _jsNote, _jsWarn;
        // the home sheet
        List<JRow> _hmRows;
        ValeShared _hmVale;
        Buddies.UI.Palette _hmPal;
        uint _hmSig;
        float _hmT;
        bool _hmDirty;
        float _hmScroll, _hmContentH, _hmHL, _hmHS;
        GUIStyle _hmsHead, _hmsRight, _hmsA, _hmsC, _hmsNote, _hmsWarn;

        // ---- the creature-first framing ------------------------------------------------------

        bool _cfOpen, _cfStageOn, _cfFace, _cfSee, _cfGlow;
        bool _cfStage, _cfStageZoomed;
        float _cfStageRad0;
        float _cfTopNeed, _cfBotNeed, _cfTopT;
        Rect _cfBud;
        bool _cfBudOk;
        Vector3 _cfFlyFrom;
        float _cfFlyK, _cfFlyRad0, _cfFlyRad1;
        bool _cfFlyZoom;
        float _cfGuardT;
        string _cfWatch, _cfWatchSaved;
        ValeShared _cfVale;
        long _cfSeen;

        // ---- the console ----------------------------------------------------------------------

        Con _con;
        ValeRunner.Resident _conR;
        BrainActivityReport _conSlow;
        bool _conSp;
        int _brainTab, _vitalTab;
        Rect _conRect, _conView, _conCanvasRect, _conCanvasVis;
        bool _conCol;
        float _conTextScroll, _conScrollMax;
        bool _conDragBar, _conDragTitle, _conDragCanvas;
        float _conPinch;
        bool _conPressed;
        Vector2 _conPress;
        float _conPressT;
        static GUIStyle _hudTab, _hudTabOn, _hudTabSrc, _headSrc, _stySrc;
        Texture2D _scan;
        static Material _rawMat;
        int _nFire, _nVb, _nEnz, _nIm, _nTitre;
        string _bmTitle, _bmBody, _bmLive;
        BodyMap.KeyCell[] _bmKey;
        string _rwHead, _rwText, _rwLifeT, _rwMig, _rwLoose, _rwGrown;
        Color _rwHue;
        float _rwLife;
        string _nowLine, _nowCells, _nowLearnT;
        Color _nowLearnC;
        string _eyeStage, _eyeSchema, _eyeWay;
        // the species console
        static string[] _pctS;
        bool _liWired;
        GUIStyle _spHud, _spLbl;
        string _spHudR;
        int _spN;
        string _spSummary;
        string _spLobeHead, _spLobeText, _spLobeOrigin, _spLobeBusyT;
        Color _spLobeHue;
        bool _spOff;
        int _spFaults;

        // ---- play, contests and moves --------------------------------------------------------

        bool _movesOff;
        float _fullUntil;
        int _csHead, _csCount, _csQueued, _csPlayed, _csShed;
        bool[] _csTussNow, _csSeenNow;
    }
}
