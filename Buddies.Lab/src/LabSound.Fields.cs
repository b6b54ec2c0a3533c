/*
 * Holds the constants and instance state that LabSound's methods share. These include layout
 * measures, the slider keys under which event and bed settings are stored, and fixed help texts.
 * They also include the lists, caches and flags of the events list and clip library, the theme
 * mode with its auditions, bake and ship jobs, the music mode and its three play slots, and the
 * tune.json table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Buddies.Scan.Theme;
using UnityEngine;

namespace Buddies.Lab
{
    // The station's layout measures, control keys, fixed texts and state: the fields the other
    // LabSound files share.
    internal sealed partial class LabSound
    {
        // ---- measures -----------------------------------------------------------
        const float RowH = 24f;          // a list row's pitch and a control row's height
        /// <summary>
        /// A library row is 2 px shorter than the RowH pitch it sits in, which leaves a gap between
        /// rows.
        /// </summary>
        const float LibRowH = 22f;       // a library row, drawn inside its RowH pitch
        const float LabelW = 150f;       // a slider's label column
        /// <summary>The most gestures a recipe holds (and the octave's twelve note names).</summary>
        const int MaxG = 12;

        /// <summary>The studio's renders (tools\music\make.py writes them; D:\BuddiesStudio\renders on the
        /// developer's machine, BUDDIES_STUDIO points it elsewhere).</summary>
        const string StudioRoot = @"D:\BuddiesStudio";
        /// <summary>
        /// This is rebuilt on every access, so a changed BUDDIES_STUDIO setting takes effect at
        /// once; "renders" is always appended to whatever root LabPaths.Setting returns, with
        /// StudioRoot as the default.
        /// </summary>
        static string RendersDir { get { return Path.Combine(LabPaths.Setting("BUDDIES_STUDIO", StudioRoot), "renders"); } }

        // ---- the slider keys of an event and a bed ---------------------------------
        const string K_GAIN = "snd:gain", K_CLASSICGAIN = "snd:classicGain", K_RATION = "snd:ration",
            K_STREAKSTEP = "snd:streakStep", K_STREAKMAX = "snd:streakMax", K_STREAKWIN = "snd:streakWindow",
            K_DUCK = "snd:duck", K_DUCKHOLD = "snd:duckHold", K_PRIO = "snd:prio";
        /// <summary>
        /// Event keys use the "snd:" prefix and bed keys use "bed:", so the two sets of sliders
        /// never collide.
        /// </summary>
        const string K_BGAIN = "bed:gain", K_BPITCH = "bed:pitch", K_BFADE = "bed:fade", K_BLVL = "bed:level";

        // ---- fixed words ------------------------------------------------------------
        const string FM_ON = "FM: a sine carrier, the wave above is not played";
        const string M_GUIDE = "RENDER composes and renders the pack's three pieces from the table and tune.json; PLAY hears a render, "
            + "PLAY CLASSIC hears today's synth; SHIP turns the renders into the game's OGG tracks.";
        const string M_SHARED_NOTE = "a shared piece: no pack recipe to tune -- RENDER and SHIP it as it is";
        const string M_NO_MENU = "no menu tempo in the table for this pack";
        const string M_NO_BATTLE = "no battle tempo in the table for this pack";

        // ---- the events list and the library ---------------------------------------
        readonly List<Row> _rows = new List<Row>();
        readonly List<float> _groupY = new List<float>();
        readonly List<string> _groupName = new List<string>();
        Vector2 _scroll, _listScroll, _libScroll;
        string _find = "", _libFind = "", _saveName = "";
        string _selTitle = "(nothing selected)", _lastText = "";
        int _firedSeen;
        string _confirm;
        float _confirmUntil;
        float _defClassicGain;
        bool _classicOpen;
        static GUIStyle _stClassic, _stGreen, _stLayered, _stSilent;
        static HashSet<string> _catIds;
        readonly List<LibClip> _lib = new List<LibClip>();
        /// <summary>
        /// Library ids are matched with an ordinal, case-sensitive comparison.
        /// </summary>
        readonly Dictionary<string, LibClip> _libById = new Dictionary<string, LibClip>(StringComparer.Ordinal);
        readonly List<int> _libView = new List<int>();
        readonly List<string> _slots = new List<string>(), _cats = new List<string>();
        /// <summary>
        /// _libSel at -1 means no library row is selected.
        /// </summary>
        int _slotIdx, _catIdx, _libSel = -1, _libSkipped;
        string _libHead = "", _libWhy;
        bool _libLoaded, _libReload;
        DateTime _libStamp;

        // ---- the theme mode -----------------------------------------------------------
        bool _thReady, _thDirty, _thFilesOpen, _textDirty = true;
        ThemeSpec _th, _thStart;
        string _thStartId = ThemeSpec.DEFAULT, _thName = "", _thSaveName = "";
        internal string _bakeName = "";     // BAKE AS: the name the theme bakes under
        string _thWorkText = "", _keyText = "", _clipHint = "", _recInfo = "", _edText = "";
        string _thRestoreText, _thRestoreNote;
        float _thAutosaveAt = -1f;
        /// <summary>
        /// The theme mode has exactly seven foldable sections.
        /// </summary>
        readonly bool[] _thOpen = new bool[7];
        /// <summary>
        /// The gesture arrays are sized MaxG, so a gesture index must stay below 12.
        /// </summary>
        readonly bool[] _gOpen = new bool[MaxG];
        readonly string[] _gHead = new string[MaxG];
        readonly GUIContent _gcWork = new GUIContent("");
        Vector2 _thScroll, _thFilesScroll;
        readonly List<string> _thFiles = new List<string>(), _thFileLines = new List<string>(), _thFileKeys = new List<string>();
        readonly List<Recipe> _rcList = new List<Recipe>();
        readonly Dictionary<string, Recipe> _rc = new Dictionary<string, Recipe>(StringComparer.Ordinal);
        int _plVar = 1, _plStep;
        int _edCount, _edShown = -1;

        // the theme's auditions and its bake
        GameObject _audGo;
        AudioSource _src;
        readonly List<AudJob> _audJobs = new List<AudJob>();
        readonly List<AudioClip> _audClips = new List<AudioClip>();
        readonly List<float> _audEnd = new List<float>();
        int _audGen;
        string _audInfo = "";
        BakeJob _bake;
        BuildJob _ship;
        string _shipName = "", _bakeNote = "";
        int _bakeNoteCount;
        float _bakeTickAt;
        readonly Dictionary<string, AudioClip> _shipCache = new Dictionary<string, AudioClip>(StringComparer.Ordinal);

        // ---- the music mode -----------------------------------------------------------
        bool _musInit, _musViewDirty = true, _musRefreshReq, _musDirMissing;
        readonly List<MusRow> _musRows = new List<MusRow>();
        readonly List<int> _musView = new List<int>();
        /// <summary>
        /// _musNSlots starts at 3, matching the three MusSlot objects below; a larger count would
        /// index past that array.
        /// </summary>
        int _musSel = -1, _musNSlots = 3, _musPlaySlot, _musGen, _musUse, _musRoll;
        /// <summary>
        /// The three slot objects are created once and reused for the life of the station.
        /// </summary>
        readonly MusSlot[] _musSlots = { new MusSlot(), new MusSlot(), new MusSlot() };
        readonly Dictionary<string, MusDef> _musDefs = new Dictionary<string, MusDef>(StringComparer.Ordinal);
        readonly Dictionary<string, MusClip> _musClips = new Dictionary<string, MusClip>(StringComparer.Ordinal);
        HashSet<string> _musWavs = new HashSet<string>(), _musOggs = new HashSet<string>();
        string _musFind = "", _musHead = "", _musTitle = "(nothing selected)", _musFamHead = "", _musFamLine = "";
        string _musNote = "", _musOverrides = "", _musPlayText = "", _musPlayId;
        string _musJobKind = "", _musJobKey = "";
        bool _musPlayLoop, _musPlayClassic;
        float _musNoteAt, _musTextAt;
        Vector2 _musListScroll, _musPanelScroll;
        static GUIContent[] _musFamGc;
        GameObject _musGo;
        AudioSource _musSrc;
        AudioClip _musClassic;
        MusFeed _musFeed;
        MusLoad _musLoad;
        BuildJob _musJob;

        // tune.json, the studio's music table
        Dictionary<string, object> _tuneRoot = new Dictionary<string, object>(StringComparer.Ordinal);
        bool _tuneLoaded, _tuneDirty;
        string _tuneBad;
        float _tuneSaveAt = -1f;
        DateTime _tuneStamp;
    }
}
