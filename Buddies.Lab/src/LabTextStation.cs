/*
 * Holds a working text preset that changes what the game shows, in three parts: screen swaps,
 * codex ops and tutorial step ops. It keeps that preset in step with an embedded live game over a
 * shared link. Every kept edit goes through Take, which snapshots the previous draft for undo,
 * bumps the version counter, marks the live copy dirty and arms a quiet autosave. Update then runs
 * the autosave timer, collects a background scan of the game's code, and runs the link pass. That
 * pass sends the draft, asks which strings are on screen and handles ALT-click picks. Draw methods
 * rebuild cached models and rows only on Layout events, keyed on the version counter, the sources
 * object or the search text. Begin must run first, since Update and Autosave return at once until
 * it has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Buddies.Body;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// The text station.
    /// Every word the app shows stays the game's own until a live, bounded swap
    /// changes what is SHOWN -- never what the game stores or decides.
    ///
    /// THE FOUR KINDS OF VARYING TEXT:
    ///   - THE SCREENS (+ THE CATALOGUE): a swap is a word/phrase find inside any
    ///     screen string, or an exact edit of a whole on-screen string.
    ///   - THE CODEX: sections with stable ids, moved, hidden, added; every edit
    ///     checked by the game's own reader.
    ///   - THE TUTORIAL: the induction's lines (a step's words; variants
    ///     keyed by name) and small controls (tag/hint).
    /// </summary>
    internal sealed class LabTextStation : IPresetHost
    {
        // --- the kind -------------------------------------------------------

        /// <summary>What a preset is made of. All four on this one station.</summary>
        private static readonly string[] KindTitles =
        {
            "THE CODEX",
            "THE TUTORIAL",
            "THE SCREENS  (IN CODE: the game's own strings)",
            "THE CATALOGUE  (the market, the wardrobe, the circuit, the wall)",
        };

        // --- the pane tabs --------------------------------------------------

        internal enum Pane
        {
            /// <summary>
            /// The values double as indices into PaneNames and PaneTips, and LoadPrefs clamps a
            /// stored int into 0..3, so the order and the count of members must stay in step with
            /// those arrays and with DrawTool's four tab widths.
            /// </summary>
            Screens = 0,
            Codex = 1,
            Tutorial = 2,
            Find = 3,
        }

        /// <summary>
        /// Tab captions indexed by (int)Pane. DrawTool draws exactly four tabs from a fixed width
        /// array, so a new pane means growing this array, PaneTips and those widths together.
        /// </summary>
        private static readonly string[] PaneNames =
        {
            "1  SCREENS",
            "2  CODEX",
            "3  TUTORIAL",
            "4  FIND & REPLACE",
        };

        /// <summary>
        /// Tooltips for the four tabs, indexed the same way as PaneNames.
        /// </summary>
        private static readonly string[] PaneTips =
        {
            "the words on the app's screens: pick a string (or ALT-click it in the game), type your words, APPLY -- the game follows live",
            "the codex: edit a section, move it up / down or to another chapter, add a section or a chapter, hide one -- the codex's own reader checks every edit",
            "the induction's lines, step by step (P0 .. P7): the lines, the tag, the hint, the variants -- within the script's own limits",
            "find words everywhere (the codex, the tutorial, the game's code, the catalogue) and replace the ones you tick",
        };

        // --- swap modes and places ------------------------------------------

        private const byte ModeWord = 0;
        /// <summary>
        /// Match modes as stored in Txt.Swap.Mode. Going by the editor's own labels, ModeWord (0)
        /// matches a whole word or phrase inside a text, ModeExact only a text that is all of FIND,
        /// and ModeAnywhere any substring.
        /// </summary>
        private const byte ModeExact = 1;
        private const byte ModeAnywhere = 2;
        /// <summary>
        /// Bit flags OR-ed into Txt.Swap.Where. ApplySwap always sets WArchive (the screens) and
        /// adds WCodex and WTutorial from the ALSO IN toggles, so both toggles on give 1|2|4 = 7;
        /// LoadSwap reads the two upper bits back with a mask.
        /// </summary>
        private const byte WArchive = 1;
        private const byte WCodex = 2;
        private const byte WTutorial = 4;

        /// <summary>The longest summary line a chapter head takes.</summary>
        private const int HeadSummaryMax = 80;

        // --- the working document -------------------------------------------

        private readonly StyleLabApp _app;
        /// <summary>Which tab is open -- remembered in PlayerPrefs.</summary>
        private Pane _pane = Pane.Screens;

        /// <summary>
        /// The working text preset: what the lab edits and FILES > SAVE keeps. Every
        /// change is taken through <see cref="Take"/>, which keeps an undo entry of
        /// the step it returns to.
        /// </summary>
        private TextPreset _work = new TextPreset();

        /// <summary>The display name it was loaded under / last saved as; '' when new.</summary>
        private string _workingName = "";

        /// <summary>The serialized last-loaded / last-saved form; what makes it unsaved.</summary>
        private string _savedJson;

        /// <summary>Bumped on every change to <see cref="_work"/>: the head rebuilds there.</summary>
        private int _ver;

        /// <summary>The last computed unsaved mark and the version it was computed at.</summary>
        private bool _unsaved;
        /// <summary>
        /// -1 never equals a real _ver, so assigning it makes the next Unsaved read recompute
        /// instead of trusting _unsaved.
        /// </summary>
        private int _unsavedVer = -1;

        /// <summary>The game's own baked text preset (PC patches / fresh installs), read at Begin.</summary>
        private BakedState _baked = new BakedState { Kind = "text" };

        /// <summary>
        /// Made lazily by the Bench getter, which hands it this station as its host plus the
        /// autosave path and RefreshBaked as a callback.
        /// </summary>
        private PresetBench _bench;

        // --- undo / redo (one entry per KEPT change) --------------------------

        private const int UndoMax = 64;
        /// <summary>
        /// Undo entries are full JSON snapshots of the draft as it stood before a kept change; Step
        /// appends and drops the oldest once the count passes UndoMax.
        /// </summary>
        private readonly List<string> _undo = new List<string>();
        /// <summary>
        /// Redo snapshots, filled only by Undo; Step clears them, so any new kept change ends the
        /// redo chain.
        /// </summary>
        private readonly List<string> _redo = new List<string>();

        /// <summary>The idle-autosave due time (realtime seconds); -1 = nothing due.</summary>
        private double _autosaveAt = -1;

        /// <summary>Set by a kept change: the next update arms the idle autosave.</summary>
        private bool _autosaveDue;

        /// <summary>Seconds of quiet after a change before the autosave writes.</summary>
        private const double AutosaveQuiet = 3d;

        // --- the autosave and its restore banner ----------------------------

        /// <summary>The autosave file (the 3 s quiet save and the close save both write it).</summary>
        private static string AutosavePath { get { return Path.Combine(LabPaths.Autosave, "text.json"); } }

        /// <summary>A found autosave (not the working preset): the station offers to RESTORE it.</summary>
        private string _restoreJson;
        /// <summary>
        /// The human line shown in the restore banner, made by CheckAutosave from the autosave
        /// file's write time and the preset name inside it.
        /// </summary>
        private string _restoreNote;

        // --- the game's texts and the derived model -------------------------

        /// <summary>The game's own words, read off the project's sources.</summary>
        private TextSources _src;

        /// <summary>The codex's model of the CURRENT draft (rebuilt when the draft or the sources change).</summary>
        private TextCodexModel _model;
        /// <summary>
        /// The sources object and draft version the model was built against; EnsureModel rebuilds
        /// when either differs, and -1 forces a rebuild.
        /// </summary>
        private TextSources _modelSrc;
        private int _modelVer = -1;

        /// <summary>The tutorial's induction, as the game's own parser reads it.</summary>
        private ScriptModel _script;
        /// <summary>
        /// The tutorial script is parsed again only when a different TextSources object arrives,
        /// not on draft edits, since the game's own script does not change with the draft.
        /// </summary>
        private TextSources _scriptSrc;

        /// <summary>Edits of the draft that do not match the game anymore (codex or tutorial).</summary>
        private int _staleN;

        /// <summary>The last answer line under a pane's own controls (refusals / results).</summary>
        private string _answer = "";
        /// <summary>
        /// Picks the warning style for _answer in DrawAnswer; Refuse sets it, Done clears it.
        /// </summary>
        private bool _answerBad;

        /// <summary>Set when the working preset was replaced: the next layout forgets the edit boxes.</summary>
        private bool _forgetEdits;

        // --- the stale edits ------------------------------------------------

        /// <summary>Whether the banner's list of stale edits is open.</summary>
        private bool _staleOpen;

        /// <summary>The stale edits as rows the banner lists: what, where, how to get there.</summary>
        private readonly List<StaleRow> _staleRows = new List<StaleRow>();

        // --- what the head shows --------------------------------------------

        /// <summary>The head's one line of work and what it holds, remade when the draft changes.</summary>
        private string _staleLine = "";
        /// <summary>
        /// The head strip's counts of swaps, codex edits and tutorial edits, made by RemakeSummary
        /// at the end of each model rebuild.
        /// </summary>
        private string _summary = "";

        // --- the link: the live game ----------------------------------------

        /// <summary>The last <c>texts</c> output, and every string seen this session.</summary>
        private readonly List<string> _seenNow = new List<string>(256);
        /// <summary>
        /// Every string seen this session, in order of first sight; Texts caps it at 4000 by
        /// dropping the oldest from both this list and _seenSet.
        /// </summary>
        private readonly List<string> _seenAll = new List<string>(512);
        /// <summary>
        /// Mirrors _seenAll for ordinal membership tests, so a string is appended to _seenAll only
        /// once.
        /// </summary>
        private readonly HashSet<string> _seenSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Time of the last 'texts' answer; -1 means none has come yet, which makes the empty list
        /// read '(asking the game what it draws ...)'.
        /// </summary>
        private double _seenAt = -1d;

        /// <summary>
        /// True once the draft changed since it was last sent to the game: the next
        /// link pass pushes the words.
        /// </summary>
        private bool _liveDirty;

        /// <summary>
        /// Time of the last successful send, used with LiveMinGap to space sends out during fast
        /// typing.
        /// </summary>
        private double _liveSentAt = -1d;

        /// <summary>The realtime of the last game-hello the station answered.</summary>
        private double _helloSeen = -2d;

        /// <summary>The game's last answer about THE DRAFT (-1 = none yet).</summary>
        private int _appliedSeq = -1;
        /// <summary>
        /// Sequence number of the last draft sent; the game echoes a sequence back in
        /// 'text-applied', and the two are equal once the game holds the latest draft.
        /// </summary>
        private int _liveSeq;
        /// <summary>
        /// Non-null when the game refused the last draft; LiveLine and the list's status row then
        /// switch to the warning text and style.
        /// </summary>
        private string _appliedWhy;

        /// <summary>When the next <c>texts</c> ask to the game is due.</summary>
        private double _textsNext;
        /// <summary>
        /// Reused buffer that each link pass clears and fills from DrainText before Answer handles
        /// each line.
        /// </summary>
        private readonly List<string> _answers = new List<string>(8);

        /// <summary>The least gap between two sends of the words, the ask period, and the pick's wait.</summary>
        private const double LiveMinGap = 0.15;
        /// <summary>
        /// Period between 'texts' asks while the screens pane is open.
        /// </summary>
        private const double LiveTick = 3d;
        /// <summary>
        /// How long an ALT-click pick may wait for the game's answer before Link turns picking off
        /// and warns.
        /// </summary>
        private const double PickWait = 2.5;

        /// <summary>Bumped whenever the seen strings change: the lists rebuild.</summary>
        private int _seenVer;
        /// <summary>
        /// Left-button state at the previous poll, so a pick fires on the press edge only and not
        /// on every frame the button is held.
        /// </summary>
        private bool _lbWas;
        /// <summary>
        /// True between sending a pick request and its answer or timeout; SendPickOff sends
        /// 'pick-text off' only while it is set.
        /// </summary>
        private bool _picking;
        /// <summary>
        /// When the pending pick was sent, compared with PickWait.
        /// </summary>
        private double _pickAt;

        /// <summary>A show line the draft has not reached the game as yet (it never outruns the words).</summary>
        private string _pendingShow;

        /// <summary>True once <see cref="Begin"/> ran.</summary>
        private bool _begun;
        /// <summary>True while the station's tab is open.</summary>
        private bool _active;
        /// <summary>
        /// Set once by Dispose; Update returns early after it.
        /// </summary>
        private bool _disposed;

        /// <summary>True when an ALT-click pick waits for the list to scroll to it.</summary>
        private bool _scrollToPick;

        // --- the code scan --------------------------------------------------

        private volatile bool _scanBusy;
        /// <summary>
        /// Read by the scan thread through its cancel callback; volatile so the main thread's
        /// Dispose is seen there.
        /// </summary>
        private volatile bool _scanCancel;
        /// <summary>
        /// The collected scan result, owned by the main thread; null until the first scan has been
        /// collected.
        /// </summary>
        private List<CodeLit> _lits;
        /// <summary>
        /// Hand-over slot written by the scan thread under _scanLock and moved into _lits by
        /// CollectScan.
        /// </summary>
        private List<CodeLit> _scanned;
        /// <summary>
        /// Catalogue texts, read once and on the main thread by StartScan, not by the background
        /// thread.
        /// </summary>
        private List<CatText> _cat;
        /// <summary>
        /// File counts and the failure reason reported by the last scan; written under _scanLock by
        /// the thread.
        /// </summary>
        private int _scanFiles;
        private int _scanUnread;
        private string _scanWhy;
        /// <summary>
        /// Guards _scanned and the counts between the scan thread and CollectScan.
        /// </summary>
        private readonly object _scanLock = new object();

        // --- screens: the editor, the search box, the lists -----------------

        /// <summary>
        /// The selected screen string (the game's own words), and the one the editor
        /// was last loaded for.
        /// </summary>
        private string _scrSel;
        /// <summary>
        /// The own string the editor was last loaded for; LoadScreenDraft reloads only when _scrSel
        /// differs from it.
        /// </summary>
        private string _scrLoaded;
        /// <summary>
        /// The editor's FIND box, clamped to 1000 letters when typed.
        /// </summary>
        private string _scrFind = "";
        private string _scrWith = "";
        /// <summary>
        /// The editor's match mode; stays auto-chosen while _scrModeAuto holds.
        /// </summary>
        private byte _scrMode = ModeExact;
        /// <summary>
        /// True until the operator picks a mode by hand; while true, each edit of FIND re-runs
        /// AutoMode.
        /// </summary>
        private bool _scrModeAuto = true;
        private bool _scrCase;
        private bool _scrCodex;
        private bool _scrTut;
        /// <summary>
        /// Index of the swap being edited in _work.Swaps, or -1 when APPLY would add a new one.
        /// </summary>
        private int _scrEditing = -1;
        /// <summary>
        /// Whether the screen picker grid is open above the string list.
        /// </summary>
        private bool _screenGrid;
        private Vector2 _scrListScroll;
        private Vector2 _scrPanelScroll;

        /// <summary>The screens search box: filters the two lists below.</summary>
        private string _scrSearch = "";

        /// <summary>The rows of the two lists, remade only when the seen strings, the draft or the search change.</summary>
        private readonly List<StrRow> _rowsNow = new List<StrRow>();
        /// <summary>
        /// Strings drawn earlier but not in the latest 'texts' answer, newest first and capped at
        /// 600.
        /// </summary>
        private readonly List<StrRow> _rowsBefore = new List<StrRow>();
        /// <summary>
        /// Cache keys: MakeStringRows rebuilds only when the seen strings, the draft version or the
        /// search text differ from these.
        /// </summary>
        private int _rowsSeenVer = -1;
        private int _rowsVer = -1;
        private string _rowsSearch;

        // --- the tutorial: one step's working set ---------------------------

        /// <summary>The selected step; null = none.</summary>
        private string _tuStep;
        /// <summary>
        /// The step the working set below was loaded for; null forces LoadTutorialDraft to reload
        /// it.
        /// </summary>
        private string _tuLoaded;

        /// <summary>The step's working-set (the panel edits these; APPLY hands them to the preset).</summary>
        private readonly List<string> _tuLines = new List<string>();
        /// <summary>
        /// Working tag and hint; they reach the preset only through ApplyStep.
        /// </summary>
        private string _tuTag = "";
        private string _tuHint = "";

        /// <summary>The step's variants, in the default's key order (own lists).</summary>
        private readonly List<KeyValuePair<string, List<string>>> _tuVars = new List<KeyValuePair<string, List<string>>>();
        private int _tuMoveBlock = -2;          // -2 = off, -1 = lines, >= 0 = variant index
        private int _tuMoveLine = -1;
        private int _tuPreview = -1;            // -1 = THE LINES, >= 0 = that variant
        /// <summary>
        /// Result line of the last CHECK or APPLY THE STEP; _tuCheckBad picks the warning style.
        /// </summary>
        private string _tuCheck = "";
        private bool _tuCheckBad;
        private Vector2 _tuListScroll;
        private Vector2 _tuPanelScroll;
        /// <summary>
        /// Sources object the tutorial rows were made for, compared by reference in
        /// MakeTutorialRows.
        /// </summary>
        private TextSources _tuFor;

        // --- the codex pane: the drafts of the selected section / head -----

        /// <summary>The codex's edit target: a chapter, and a section key or null for the head of its chapter.</summary>
        private string _cxCh;
        /// <summary>
        /// Section key being edited, or null when the chapter head is the target.
        /// </summary>
        private string _cxKey;
        /// <summary>
        /// Selector the draft boxes were loaded for, 's:' plus a key or 'c:' plus a chapter; null
        /// forces a reload.
        /// </summary>
        private string _cxLoaded;
        /// <summary>
        /// Draft boxes of the selected section or head; the preset changes only when a CHECK or
        /// APPLY passes them to LabTextOps.
        /// </summary>
        private string _cxTitle = "";
        private string _cxBody = "";
        private string _cxSummary = "";
        private string _cxCheck = "";
        private bool _cxCheckBad;
        /// <summary>
        /// Line and character count under the body box, remade on Layout only.
        /// </summary>
        private string _cxCount = "";
        /// <summary>Whether the embedded game's codex follows the codex pane (it opens at the pick).</summary>
        private bool _showInGame = true;
        /// <summary>Per-chapter expand state.</summary>
        private readonly HashSet<string> _cxOpen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>0 = the contents page's edit, 1 = +SECTION, 2 = +CHAPTER: builders of the draft.</summary>
        private int _cxForm;
        /// <summary>
        /// Fields of the +SECTION and +CHAPTER forms, shared by both since only one form is open at
        /// a time.
        /// </summary>
        private string _nfId = "";
        private string _nfTitle = "";
        private string _nfSummary = "";
        private string _nfBody = "";
        /// <summary>
        /// Where a new section or chapter goes: null = at the end, '' = first (sections only), else
        /// after that id.
        /// </summary>
        private string _nfAfter;
        /// <summary>
        /// True while the MOVE TO CHAPTER target buttons are shown.
        /// </summary>
        private bool _cxMovePick;
        /// <summary>
        /// True when the section boxes differ from the draft, computed on Layout by Drafted.
        /// </summary>
        private bool _cxDrafted;
        /// <summary>
        /// Shared list styles, built lazily on first draw because GUIStyle copies of LabStyle are
        /// made inside GUI calls.
        /// </summary>
        private static GUIStyle _cxRow;
        private static GUIStyle _cxSub;
        private static GUIStyle _cxSubOn;
        private static GUIStyle _cxArea;
        private Vector2 _cxListScroll;
        private Vector2 _cxPanelScroll;
        private Vector2 _cxBodyScroll;

        // --- find & replace -------------------------------------------------

        private readonly TextFind _find = new TextFind();
        /// <summary>
        /// Hits of the last FIND; null before any FIND and after a draft reload.
        /// </summary>
        private List<TextHit> _hits;
        /// <summary>
        /// Draft version the hits were found at; REPLACE is refused when it differs from _ver,
        /// since the texts under the hits may have moved.
        /// </summary>
        private int _findVer = -1;
        private string _findSummary = "";
        private Vector2 _findScroll;
        private Vector2 _findPanelScroll;
        private static GUIStyle _hitSt;
        private static GUIStyle _hitSub;

        // --- the strip above the frame --------------------------------------

        private static GUIStyle _stripSt;
        /// <summary>
        /// Amber copy of the strip style, used when the stale line shows.
        /// </summary>
        private static GUIStyle _stripWarn;

        /// <summary>The one help strip under the whole window: the points the controls don't show.</summary>
        private const float HelpH = 58f;

        /// <summary>
        /// Only stores the app; the preset, sources and link state come later in Begin.
        /// </summary>
        public LabTextStation(StyleLabApp app)
        {
            _app = app;
        }

        // =============================================================== host ====

        private static double Now { get { return Time.realtimeSinceStartupAsDouble; } }

        /// <summary>
        /// Preset kind handed to the bench and used for the preset file path in CheckAutosave and
        /// RestoreAutosave.
        /// </summary>
        public string Kind { get { return "text"; } }

        public string Title { get { return "TEXT"; } }

        /// <summary>
        /// The name the draft was loaded or saved under; '' for an unnamed draft.
        /// </summary>
        public string WorkingName { get { return _workingName; } }

        /// <summary>
        /// Cached by draft version, so the serialize-and-compare runs at most once per change
        /// however often the bench reads it.
        /// </summary>
        public bool Unsaved
        {
            get
            {
                if (_unsavedVer != _ver)
                {
                    _unsavedVer = _ver;
                    // With no saved form, a draft is unsaved when it has a name or any content;
                    // for example a fresh, empty, unnamed draft reads saved. Otherwise the draft
                    // is serialized under its name and compared as a string with the last saved
                    // JSON.
                    _unsaved = _savedJson == null
                        ? (_workingName.Length > 0 || !_work.Empty)
                        : Serialize(_workingName) != _savedJson;
                }
                return _unsaved;
            }
        }

        /// <summary>
        /// Works on a clone so setting the cleaned name never touches the working draft; the JSON
        /// is what SAVE writes and Unsaved compares against.
        /// </summary>
        public string Serialize(string name)
        {
            TextPreset copy = _work.Clone();
            copy.Name = TextPreset.Safe(name ?? "");
            return copy.ToJson();
        }

        /// <summary>
        /// Returns null when the JSON reads clean, the first parse complaint when it does not read
        /// at all, and a 'would skip part of it' line when it reads with complaints.
        /// </summary>
        public string Check(string json)
        {
            List<string> ctl;
            if (TextPreset.Parse(json, out ctl) == null)
                return ctl.Count > 0 ? ctl[0] : "not a text preset";
            return ctl.Count > 0 ? "the game would skip part of it: " + ctl[0] : null;
        }

        /// <summary>
        /// Refuses any JSON with complaints, not only unreadable JSON, so a loaded preset never
        /// carries parts the game would skip.
        /// </summary>
        public bool Load(string json, string name, out string why)
        {
            List<string> ctl;
            TextPreset preset = TextPreset.Parse(json, out ctl);
            if (preset == null)
            {
                why = "not a text preset: " + (ctl.Count > 0 ? ctl[0] : "?");
                return false;
            }
            if (ctl.Count > 0)
            {
                why = "the game would skip part of it: " + ctl[0];
                return false;
            }
            why = null;
            // The current draft becomes an undo entry first, so a LOAD can be undone.
            Step();
            _work = preset;
            _workingName = name ?? "";
            _work.Name = _workingName;
            // A named load counts as saved from the start; an unnamed one has no saved form, so
            // any content reads unsaved.
            _savedJson = _workingName.Length > 0 ? Serialize(_workingName) : null;
            Changed();
            // Every open editor must re-read from the new draft, and old FIND hits point into the
            // old one.
            ReloadDrafts();
            return true;
        }

        /// <summary>
        /// The bench calls this after a SAVE; the saved JSON becomes the baseline for Unsaved, and
        /// the autosave file is removed since the work is now on disk.
        /// </summary>
        public void Saved(string name, string json)
        {
            _workingName = name ?? "";
            _work.Name = _workingName;
            _savedJson = json;
            _unsavedVer = -1;
            try
            {
                if (File.Exists(AutosavePath)) File.Delete(AutosavePath);
            }
            catch { }
            _restoreJson = null;
        }

        /// <summary>
        /// Only the draft of that name loses its name and baseline, so it reads unsaved again
        /// whenever it has content.
        /// </summary>
        public void Forget(string name)
        {
            if (_workingName != name) return;
            _workingName = "";
            _savedJson = null;
            _unsavedVer = -1;
        }

        /// <summary>
        /// Built on first use with the autosave path and RefreshBaked, so the bench can write the
        /// same file and refresh the baked state.
        /// </summary>
        public IBench Bench
        {
            get
            {
                if (_bench == null) _bench = new PresetBench(_app, this, AutosavePath, RefreshBaked);
                return _bench;
            }
        }

        /// <summary>
        /// Re-reads the baked text state from disk; Begin uses it to seed the draft.
        /// </summary>
        internal void RefreshBaked()
        {
            _baked = LabDisk.ReadBaked("text");
        }

        // =============================================================== nav =====
        //
        // ---- the codex pane: the contents page, editing, and the link -------------

        /// <summary>The chapter under the caret (null while no model).</summary>
        private TextChap CurChap { get { return _model == null ? null : _model.Chapter(_cxCh); } }
        /// <summary>
        /// Resolves through the model, so it is null when the key no longer names a section in the
        /// current draft.
        /// </summary>
        private TextSec CurSec { get { return _model == null || _cxKey == null ? null : _model.Sec(_cxKey); } }

        /// <summary>
        /// Selecting a chapter clears the section, resets the form and move picker, opens the
        /// chapter in the list and asks the phone to show its contents page.
        /// </summary>
        private void PickChapter(string ch)
        {
            _cxCh = ch;
            _cxKey = null;
            // Clearing _cxLoaded makes the next Layout reload the draft boxes for the new target.
            _cxLoaded = null;
            _cxForm = 0;
            _cxMovePick = false;
            _answer = "";
            _cxCheck = "";
            if (!_cxOpen.Contains(ch)) _cxOpen.Add(ch);
            ShowInGame(ch, null);
        }

        /// <summary>
        /// Selects a section and its chapter; the phone shows the contents page instead of the
        /// section when the section is hidden or is the chapter's opening lines.
        /// </summary>
        private void PickSection(TextSec s)
        {
            _cxCh = s.Chapter;
            _cxKey = s.Key;
            _cxLoaded = null;
            _cxForm = 0;
            _cxMovePick = false;
            _answer = "";
            _cxCheck = "";
            ShowInGame(s.Chapter, s.Hidden || s.Intro ? null : s.Id);
        }

        // =============================================================== view =====

        private void DrawCodexList(Rect r)
        {
            // The list styles are shared statics and are built here once.
            if (_cxRow == null)
            {
                _cxRow = new GUIStyle(LabStyle.Label) { fontSize = 13, clipping = TextClipping.Clip };
                _cxSub = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip };
                _cxSubOn = new GUIStyle(_cxSub);
                _cxSubOn.normal.textColor = LabStyle.Amber;
            }
            float x = r.x + 8f, w = r.width - 16f, y = r.y + 6f;
            // With no model yet the header shows (0) and the list stays empty.
            int nChap = _model != null ? _model.Chapters.Count : 0;
            GUI.Label(new Rect(x, y, w - 120f, 24f),
                new GUIContent("THE CODEX   (" + nChap + ")", "the chapters as your words leave them"),
                LabStyle.Head);
            if (GUI.Button(new Rect(r.xMax - 124f, y, 116f, 24f),
                new GUIContent("+ NEW CHAPTER", "add a chapter of your own (after the one picked, else last)"), LabStyle.Btn))
            {
                OpenNewChapter();
                LabGui.Relayout();
            }
            y += 28f;
            if (GUI.Button(new Rect(x, y, 150f, 22f),
                new GUIContent(_showInGame ? "SHOW IN GAME: ON" : "SHOW IN GAME: OFF",
                    "ON: the embedded game opens the codex at what you pick"), _showInGame ? LabStyle.TabOn : LabStyle.Tab))
            {
                _showInGame = !_showInGame;
                SavePrefs();
            }
            // The codex is a sheet over the archive's screens: offer its door.
            LabUi lay = _app.UiLayout;
            // The door shows only while the shared layout is not on the archive's screens;
            // ShareScreen changes the game's screen, per its tooltip a restart.
            if (lay != null && !lay.ShowsArchive
                && GUI.Button(new Rect(x + 156f, y, w - 156f, 22f),
                    new GUIContent("OPEN THE CODEX SCREEN", "the codex opens over the archive's screens -- this restarts the game on the CODEX screen"), LabStyle.Btn))
            {
                lay.ShareScreen("CODEX");
                LabGui.Relayout();
            }
            y += 28f;
            // A source read problem shows above the list and pushes the list down.
            if (_src != null && _src.Why != null)
            {
                GUI.Label(new Rect(x, y, w, 34f), _src.Why, LabStyle.StatusWarn);
                y += 36f;
            }
            Rect list = new Rect(r.x + 4f, y, r.width - 8f, Mathf.Max(40f, r.yMax - y - 6f));
            float innerW = list.width - 20f;
            // The content height must match the stepping in the drawing loop below: 40 per chapter
            // row, plus 34 per section and 4 of gap for each open chapter. Two chapters with one
            // open holding 3 sections give 40+40+3*34+4 = 186.
            float h = 0f;
            if (_model != null)
            {
                foreach (TextChap ch in _model.Chapters)
                {
                    h += 40f;
                    if (_cxOpen.Contains(ch.Id)) h += ch.Secs.Count * 34f + 4f;
                }
            }
            _cxListScroll = GUI.BeginScrollView(list, _cxListScroll,
                new Rect(0, 0, innerW, Mathf.Max(h, 10f)), false, true);
            float cy = 0f;
            // Rows whose top lies outside the visible band are skipped; top starts one row above
            // the scroll so a row cut by the upper edge still draws.
            float top = _cxListScroll.y - 40f;
            float bot = _cxListScroll.y + list.height;
            if (_model != null)
            {
                foreach (TextChap ch in _model.Chapters)
                {
                    bool open = _cxOpen.Contains(ch.Id);
                    if (cy >= top && cy <= bot) DrawChapRow(new Rect(0, cy, innerW, 37f), ch, open);
                    cy += 40f;
                    if (open)
                    {
                        foreach (TextSec s in ch.Secs)
                        {
                            if (cy >= top && cy <= bot) DrawSecRow(new Rect(14f, cy, innerW - 14f, 31f), s);
                            cy += 34f;
                        }
                        cy += 4f;
                    }
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>One chapter row: its head. Closed and open = the same click edits it.</summary>
        private void DrawChapRow(Rect rr, TextChap ch, bool open)
        {
            // A chapter row reads selected only when no section of it is selected.
            bool sel = _cxCh == ch.Id && _cxKey == null;
            Event ev = Event.current;
            // The row background is painted on Repaint only, with hover taken from the mouse
            // position.
            if (ev.type == EventType.Repaint)
                (sel ? LabStyle.RowOn : LabStyle.Row).Draw(rr, rr.Contains(ev.mousePosition), false, false, false);
            if (GUI.Button(new Rect(rr.x + 2f, rr.y + 8f, 20f, 20f),
                new GUIContent(open ? "v" : ">", open ? "fold its sections" : "show its sections"), LabStyle.BtnTiny))
            {
                // Remove returns false when the id was closed, and then it is added, so one line
                // toggles the fold.
                if (!_cxOpen.Remove(ch.Id)) _cxOpen.Add(ch.Id);
                LabGui.Relayout();
            }
            GUI.Label(new Rect(rr.x + 26f, rr.y + 2f, rr.width - 30f, 19f), ch.Label, _cxRow);
            // Badges take the second line in amber when present; otherwise the summary, made
            // ASCII, shows in the plain style.
            GUI.Label(new Rect(rr.x + 26f, rr.y + 20f, rr.width - 30f, 16f),
                ch.Badges.Length > 0 ? ch.Badges : LabText.Ascii(ch.Summary), ch.Badges.Length > 0 ? _cxSubOn : _cxSub);
            // The invisible pick button starts at x+24, right of the fold arrow, so a click on the
            // arrow folds without picking the chapter.
            if (GUI.Button(new Rect(rr.x + 24f, rr.y, rr.width - 24f, rr.height), new GUIContent("", ch.Summary), GUIStyle.none))
            {
                PickChapter(ch.Id);
                LabGui.Relayout();
            }
        }

        /// <summary>One section row: its title, how it stands, and the move arrows.</summary>
        private void DrawSecRow(Rect rr, TextSec s)
        {
            bool sel = _cxKey == s.Key;
            // Opening lines and hidden sections get no move arrows and no reserved 48 px for them.
            bool moves = !s.Intro && !s.Hidden;
            float up = moves ? 48f : 0f;
            Event ev = Event.current;
            if (ev.type == EventType.Repaint)
                (sel ? LabStyle.RowOn : LabStyle.Row).Draw(rr, rr.Contains(ev.mousePosition), false, false, false);
            Color dim = GUI.color;
            // Hidden sections are drawn at 55% alpha; GUI.color is restored before the buttons.
            if (s.Hidden) GUI.color = new Color(1f, 1f, 1f, 0.55f);
            GUI.Label(new Rect(rr.x + 8f, rr.y + 1f, rr.width - 12f - up, 17f),
                s.Label, _cxRow);
            if (s.Badges.Length > 0)
                GUI.Label(new Rect(rr.x + 8f, rr.y + 17f, rr.width - 12f - up, 15f),
                    s.Badges, s.Stale != null ? _cxSubOn : _cxSub);
            GUI.color = dim;
            if (moves)
            {
                bool was = GUI.enabled;
                // Each arrow is disabled when the model says the section cannot move that way; the
                // earlier enabled state is kept and restored.
                GUI.enabled = was && s.CanUp;
                if (GUI.Button(new Rect(rr.xMax - 46f, rr.y + 7f, 21f, 19f),
                    new GUIContent("^", "one place up in its chapter"), LabStyle.BtnTiny))
                {
                    // The enabled state is restored before the move, because the move may lead to
                    // drawing other controls in this pass.
                    GUI.enabled = was;
                    // The section is picked before it moves, so the editor and the phone follow
                    // it.
                    PickSection(s);
                    MoveUpDown(s, -1);
                    LabGui.Relayout();
                }
                GUI.enabled = was && s.CanDown;
                if (GUI.Button(new Rect(rr.xMax - 23f, rr.y + 7f, 21f, 19f),
                    new GUIContent("v", "one place down in its chapter"), LabStyle.BtnTiny))
                {
                    GUI.enabled = was;
                    PickSection(s);
                    MoveUpDown(s, +1);
                    LabGui.Relayout();
                }
                GUI.enabled = was;
            }
            // The pick button stops short of the arrows' 48 px, so an arrow click only moves.
            if (GUI.Button(new Rect(rr.x, rr.y, rr.width - up, rr.height),
                new GUIContent("", s.Stale ?? ""), GUIStyle.none))
            {
                PickSection(s);
                LabGui.Relayout();
            }
        }

        // --- the middle pane: the draft of the section the contents page sent you to ---

        private void LoadCodexDraft()
        {
            // The 's:' and 'c:' prefixes keep a section key and a chapter id with the same text
            // apart. Nothing reloads while there is no model or no sources, so the boxes keep
            // their text until both exist.
            string sel = _cxKey != null ? "s:" + _cxKey : (_cxCh != null ? "c:" + _cxCh : null);
            if (sel == null || sel == _cxLoaded || _model == null || _src == null) return;
            _cxLoaded = sel;
            _cxCheck = "";
            if (_cxKey != null)
            {
                string t, b;
                bool heads;
                // The section's text comes from the draft laid over the game's sources, so the
                // boxes show the current words with any edit of the operator.
                if (LabTextOps.SectionText(_work, _src, _model.Walk, _cxKey, out t, out b, out heads))
                {
                    _cxTitle = t ?? "";
                    // Trailing newlines and spaces are trimmed, so Drafted's comparison is not
                    // thrown by them.
                    _cxBody = (b ?? "").TrimEnd('\n', ' ');
                }
                else
                {
                    // A section the draft walk cannot resolve loads as empty boxes.
                    _cxTitle = "";
                    _cxBody = "";
                }
            }
            else
            {
                TextChap ch = CurChap;
                // A chapter target loads its title and one-line summary into the head editor.
                _cxTitle = ch != null ? ch.Title : "";
                _cxSummary = ch != null ? ch.Summary : "";
            }
            _cxBodyScroll = Vector2.zero;
            // The edit boxes are forgotten so they show the freshly loaded values.
            LabGui.ForgetEdits();
        }

        private void DrawCodexPanel()
        {
            // The draft is loaded on Layout only, so Layout and Repaint in one frame see the same
            // controls.
            if (Event.current.type == EventType.Layout) LoadCodexDraft();
            if (_cxArea == null)
                _cxArea = new GUIStyle(LabStyle.Field) { wordWrap = true, alignment = TextAnchor.UpperLeft, fontSize = 13 };
            GUILayout.BeginHorizontal();
            GUILayout.Label("THE CODEX", LabStyle.Title, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("READ THE GAME'S TEXT AGAIN",
                "the codex chapters and the tutorial script are read from the PC's files again (after an edit of them outside the lab)"),
                LabStyle.Btn, GUILayout.Height(26f)))
            {
                ReadSources();
                // Clearing both loaded markers makes the codex and tutorial editors reload from
                // the re-read sources.
                _cxLoaded = null;
                _tuLoaded = null;
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            _cxPanelScroll = GUILayout.BeginScrollView(_cxPanelScroll, false, true);
            // The forms take precedence over the editors, so an open +SECTION or +CHAPTER form
            // hides the selected section until it is added or cancelled.
            if (_cxForm == 1)
                DrawNewSectionForm();
            else if (_cxForm == 2)
                DrawNewChapterForm();
            else if (_cxKey != null && CurSec != null)
                DrawSectionEditor(CurSec);
            else if (_cxCh != null && CurChap != null)
                DrawHeadEditor(CurChap);
            else
            {
                GUILayout.Label("Pick a chapter or a section in the list beside the phone. A section opens here: its title and its text (the codex's markup) -- edit them, then APPLY THE EDIT. Move it up or down or to another chapter, hide it, or add a new section after it. + NEW CHAPTER adds a chapter of your own.", LabStyle.Help);
                GUILayout.Label("Every change is read by the codex's own reader first: a change that would break a chapter or a link is refused, with the reason.", LabStyle.Help);
            }
            DrawAnswer();
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
        }

        /// <summary>The contents page's head: its own title line and its own one-line blurb.</summary>
        private void DrawHeadEditor(TextChap ch)
        {
            // Num is zero-padded to two digits, so chapter 3 reads CHAPTER 03.
            Section("CHAPTER " + ch.Num.ToString("00") + "  (" + ch.Id + ")" + (ch.Badges.Length > 0 ? "   " + ch.Badges : ""));
            if (ch.Stale != null)
            {
                GUILayout.Label("CHANGED IN THE GAME: " + LabText.Ascii(ch.Stale), LabStyle.BannerWarn);
                if (GUILayout.Button(new GUIContent("KEEP MINE", "you re-read the game's title / summary: your words stay, against the game's text of now"), LabStyle.Btn, GUILayout.Width(120f), GUILayout.Height(24f)))
                {
                    // KEEP MINE for a head rebases the chapter's head edit only, with no section
                    // key or step.
                    Rebase(null, ch.Id, null);
                    LabGui.Relayout();
                }
            }
            // A chapter missing from the game's files gets no edit boxes.
            if (ch.Missing)
            {
                GUILayout.Label("this chapter is MISSING from the game's files (" + ch.Id + ".txt)", LabStyle.BannerWarn);
                return;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("TITLE", "the chapter's title (the contents page, its head)"), LabStyle.Label, GUILayout.Width(90f));
            GUI.SetNextControlName("txt-cx-ht");
            _cxTitle = GUILayout.TextField(_cxTitle ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("SUMMARY", "one line under the title on the contents page (at most " + HeadSummaryMax + " letters)"), LabStyle.Label, GUILayout.Width(90f));
            GUI.SetNextControlName("txt-cx-hs");
            _cxSummary = GUILayout.TextField(_cxSummary ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            // The trimmed summary is counted, so a count of 81 or more shows in the 'on' style as
            // over HeadSummaryMax.
            int n = (_cxSummary ?? "").Trim().Length;
            GUILayout.Label(n + " / " + HeadSummaryMax + " letters", n > HeadSummaryMax ? LabStyle.LabelOn : LabStyle.Small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("APPLY THE TITLE + SUMMARY",
                "one UNDO step; checked by the codex's own reader"), LabStyle.BtnPri, GUILayout.Height(28f)))
            {
                ApplyHead(ch);
                LabGui.Relayout();
            }
            // Reverting reads the game's own head from the source markup into the boxes and then
            // applies it like any edit, so it is one undo step and goes through the same check.
            if (ch.HeadEdited && GUILayout.Button(new GUIContent("THE GAME'S OWN", "drop your title / summary"), LabStyle.Btn, GUILayout.Height(28f)))
            {
                string ht, hs;
                TextPreset.HeadOf(_src.MarkupOf(ch.Id), out ht, out hs);
                _cxTitle = ht ?? "";
                _cxSummary = hs ?? "";
                ApplyHead(ch);
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            Section("ITS SECTIONS");
            GUILayout.Label(ch.Secs.Count + " section" + (ch.Secs.Count == 1 ? "" : "s") + " -- pick one in the list to edit, move or hide it.", LabStyle.Small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("+ NEW SECTION AT THE TOP", "a section of your own, first in this chapter (after its opening lines)"), LabStyle.Btn, GUILayout.Height(26f)))
            {
                OpenNewSection(ch.Id, "");
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("+ NEW SECTION AT THE END", "a section of your own, last in this chapter"), LabStyle.Btn, GUILayout.Height(26f)))
            {
                OpenNewSection(ch.Id, null);
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            if (ch.New)
            {
                Section("YOUR NEW CHAPTER");
                if (GUILayout.Button(new GUIContent("REMOVE THIS NEW CHAPTER", "take your new chapter away (UNDO brings it back)"), LabStyle.BtnWarn, GUILayout.Height(26f)))
                {
                    RemoveNewChapter(ch.Id);
                    LabGui.Relayout();
                }
            }
        }

        /// <summary>
        /// LabTextOps returns null with a reason when the reader refuses the head; otherwise the
        /// new preset is taken and _cxLoaded cleared so the boxes reload from it.
        /// </summary>
        private void ApplyHead(TextChap ch)
        {
            string what, why;
            TextPreset next = LabTextOps.WithHead(_work, _src, ch.Id, _cxTitle, _cxSummary, out what, out why);
            if (next == null) { Refuse("NOT APPLIED", what); return; }
            Take(next, why);
            Done(why);
            _cxLoaded = null;
        }

        /// <summary>Takes YOUR new chapter away -- its ops on its id only (no other chapter may move).</summary>
        private void RemoveNewChapter(string id)
        {
            // Walks backwards so RemoveAt does not skip the op after each one removed. Any op
            // naming the id as its chapter or its target goes, so sections moved into the new
            // chapter go back with it.
            TextPreset next = _work.Clone();
            int dropped = 0;
            for (int i = next.CodexOps.Count - 1; i >= 0; i--)
                if (next.CodexOps[i].Ch == id || next.CodexOps[i].To == id) { next.CodexOps.RemoveAt(i); dropped++; }
            Take(next, "the new chapter '" + id + "' was taken away (" + dropped + " op" + (dropped == 1 ? "" : "s") + ")");
            Done("the new chapter '" + id + "' was taken away");
            // The chapter is gone from the draft, so the selection is cleared and the panel falls
            // back to its help text.
            _cxCh = null;
            _cxKey = null;
            _cxLoaded = null;
        }

        /// <summary>A section: its title, its text, its stale mark, its moves.</summary>
        private void DrawSectionEditor(TextSec s)
        {
            TextChap ch = CurChap;
            // The section head shows the chapter title, the section title or '(the opening
            // lines)', and its id in {#id} form.
            Section((ch != null ? ch.Title + "  >  " : "") + (s.Intro ? "(the opening lines)" : LabText.Ascii(s.Title ?? "?")) + "   {#" + s.Id + "}");
            if (s.Badges.Length > 0)
                GUILayout.Label(s.Badges + (s.Moved ? "   (from the chapter " + s.Home + ")" : ""), s.Stale != null ? LabStyle.LabelOn : LabStyle.Value);
            // A stale section shows the game's present words and the KEEP MINE and DROP IT choices
            // above its editor.
            if (s.Stale != null)
                DrawSectionStale(s);
            // A hidden section offers only SHOW IT AGAIN; the edit boxes and move controls are not
            // drawn.
            if (s.Hidden)
            {
                GUILayout.Label("This section is HIDDEN: the codex does not show it; links to it open its chapter.", LabStyle.Help);
                if (GUILayout.Button(new GUIContent("SHOW IT AGAIN", "the section comes back where it was"), LabStyle.BtnPri, GUILayout.Width(180f), GUILayout.Height(28f)))
                {
                    Hide(s, false);
                    LabGui.Relayout();
                }
                return;
            }
            // Opening lines have no title box; only their body is edited.
            if (!s.Intro)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(new GUIContent("TITLE", "the section's heading (its id {#" + s.Id + "} is kept: links keep landing)"), LabStyle.Label, GUILayout.Width(70f));
                GUI.SetNextControlName("txt-cx-t");
                _cxTitle = GUILayout.TextField(_cxTitle ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
                GUILayout.EndHorizontal();
            }
            else if (ch != null && ch.Privacy)
                GUILayout.Label("the privacy chapter's opening lines hold its date line -- they are never edited here", LabStyle.LabelOn);
            GUILayout.Label(new GUIContent("THE TEXT  (the codex's markup -- see the help below)", "lines of text make a paragraph; '- ' a bullet; '> ' an aside; '-> chapter#section LABEL' a link; '{list:name}' a list the game makes; '//' a comment"), LabStyle.Small);
            _cxBodyScroll = GUILayout.BeginScrollView(_cxBodyScroll, false, true, GUILayout.Height(280f));
            GUI.SetNextControlName("txt-cx-b");
            _cxBody = GUILayout.TextArea(_cxBody ?? "", _cxArea, GUILayout.ExpandHeight(true), GUILayout.MinHeight(270f));
            GUILayout.EndScrollView();
            // Counted on Layout only so Layout and Repaint draw the same label. The count is
            // newlines plus one, so 'a\nb' counts 2 lines.
            if (Event.current.type == EventType.Layout)
            {
                _cxDrafted = Drafted(s);
                int lines = 1;
                string c = _cxBody ?? "";
                for (int i = 0; i < c.Length; i++) if (c[i] == '\n') lines++;
                _cxCount = lines + " lines, " + (_cxBody ?? "").Length + " characters" + (_cxDrafted ? "   -- NOT APPLIED YET" : "");
            }
            GUILayout.Label(_cxCount, _cxDrafted ? LabStyle.LabelOn : LabStyle.Small);
            if (_cxCheck.Length > 0)
                GUILayout.Label(_cxCheck, _cxCheckBad ? LabStyle.BannerWarn : LabStyle.Banner);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("CHECK", "the codex's own reader reads it now -- nothing is taken"),
                LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(28f)))
            {
                CheckSection(s, false);
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("APPLY THE EDIT", "take it into the working preset (one UNDO step) -- only when the codex's own reader reads it clean"),
                LabStyle.BtnPri, GUILayout.Width(150f), GUILayout.Height(28f)))
            {
                CheckSection(s, true);
                LabGui.Relayout();
            }
            // The revert button shows only when the section carries an edit, a move or is new; for
            // a new section it removes the section itself.
            if (s.Edited || s.Moved || s.Added)
            {
                if (GUILayout.Button(new GUIContent(s.Added ? "TAKE IT AWAY" : "DROP MY CHANGES",
                    s.Added ? "your new section goes (UNDO brings it back)" : "every change of yours to this section goes: the game's own section again (UNDO brings them back)"), LabStyle.BtnWarn, GUILayout.Height(28f)))
                {
                    DropSection(s);
                    LabGui.Relayout();
                }
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("SHOW IN THE GAME", "the embedded game opens the codex here"), LabStyle.Btn, GUILayout.Height(28f)))
            {
                // SHOW IN THE GAME works even with the toggle off: it forces _showInGame on for
                // this one call and puts it back.
                bool was = _showInGame;
                _showInGame = true;
                ShowInGame(s.Chapter, s.Intro ? null : s.Id);
                _showInGame = was;
            }
            GUILayout.EndHorizontal();
            Section("MOVE  -  HIDE  -  ADD");
            bool up = s.CanUp, dn = s.CanDown;
            GUILayout.BeginHorizontal();
            bool f = GUI.enabled;
            GUI.enabled = f && up;
            if (GUILayout.Button(new GUIContent("^  UP", "one place up in its chapter"), LabStyle.Btn, GUILayout.Width(70f), GUILayout.Height(26f)))
            {
                MoveUpDown(s, -1);
                LabGui.Relayout();
            }
            GUI.enabled = f && dn;
            if (GUILayout.Button(new GUIContent("v  DOWN", "one place down in its chapter"), LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(26f)))
            {
                MoveUpDown(s, +1);
                LabGui.Relayout();
            }
            // Opening lines cannot be moved to another chapter.
            GUI.enabled = f && !s.Intro;
            if (GUILayout.Button(new GUIContent("MOVE TO CHAPTER ...", "move it to the end of another chapter (its id and its links go with it)"),
                _cxMovePick ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Height(26f)))
            {
                _cxMovePick = !_cxMovePick;
                LabGui.Relayout();
            }
            // HIDE is disabled only for the opening lines of the privacy chapter.
            GUI.enabled = f && (ch == null || !ch.Privacy || !s.Intro);
            if (GUILayout.Button(new GUIContent(s.Added ? "HIDE (TAKE IT AWAY)" : "HIDE", "the codex stops showing it; links to it open its chapter (SHOW IT AGAIN brings it back)"), LabStyle.Btn, GUILayout.Height(26f)))
            {
                Hide(s, true);
                LabGui.Relayout();
            }
            GUI.enabled = f;
            GUILayout.EndHorizontal();
            // Target chapters exclude the section's own chapter and any missing one.
            if (_cxMovePick && _model != null)
            {
                GUILayout.Label("move '" + s.Id + "' to the end of:", LabStyle.Small);
                int n = 0;
                GUILayout.BeginHorizontal();
                foreach (TextChap k in _model.Chapters)
                {
                    if (k.Id == s.Chapter || k.Missing) continue;
                    if (GUILayout.Button(new GUIContent(k.Num.ToString("00") + " " + Clip(LabText.Ascii(k.Title), 18), k.Title + " (" + k.Id + ")"), LabStyle.Tab, GUILayout.Height(24f), GUILayout.MinWidth(120f)))
                    {
                        MoveTo(s, k.Id);
                        LabGui.Relayout();
                    }
                    // The buttons wrap to a new row after every third chapter.
                    if (++n % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            }
            if (GUILayout.Button(new GUIContent("+ NEW SECTION AFTER THIS ONE", "a section of your own, right after this one"), LabStyle.Btn, GUILayout.Height(26f)))
            {
                OpenNewSection(s.Chapter, s.Id);
                LabGui.Relayout();
            }
        }

        private void DrawSectionStale(TextSec s)
        {
            GUILayout.Label("CHANGED IN THE GAME: " + LabText.Ascii(s.Stale), LabStyle.BannerWarn);
            string gt, gb, err;
            if (LabTextOps.GameSection(_src, s.Key, out gt, out gb, out err))
            {
                GUILayout.Label("the game's words NOW:", LabStyle.Small);
                GUILayout.Label(Clip((gt != null ? "# " + gt + "\n" : "") + gb, 1200), LabStyle.Mono);
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("KEEP MINE", "you re-read the game's words: your edit stays, against the game's text of now"), LabStyle.Btn, GUILayout.Width(120f), GUILayout.Height(24f)))
            {
                Rebase(s.Key, null, null);
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("DROP IT", "your edit of this section goes: the game's words show"), LabStyle.BtnWarn, GUILayout.Width(120f), GUILayout.Height(24f)))
            {
                DropSection(s);
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>Whether the shown section's boxes differ from the draft.</summary>
        private bool Drafted(TextSec s)
        {
            // Reads false whenever there is nothing to compare against, so no NOT APPLIED YET mark
            // shows by default.
            if (_model == null || _src == null || s == null) return false;
            string t, b;
            bool h;
            if (!LabTextOps.SectionText(_work, _src, _model.Walk, s.Key, out t, out b, out h)) return false;
            // When the out flag h is false the trimmed title box is compared with the draft's
            // title; the body is compared after TextPreset.Norm on both sides.
            if (!h && (_cxTitle ?? "").Trim() != (t ?? "").Trim()) return true;
            return TextPreset.Norm(_cxBody) != TextPreset.Norm(b);
        }

        /// <summary>
        /// CHECK and APPLY share this path: the edit is built and read the same way either way, and
        /// only take decides whether the result becomes the draft.
        /// </summary>
        private void CheckSection(TextSec s, bool take)
        {
            string what, why;
            // Opening lines pass a null title, so only their body is edited.
            TextPreset next = LabTextOps.WithSectionEdit(_work, _src, s.Key, s.Intro ? null : _cxTitle, _cxBody, out what, out why);
            if (next == null)
            {
                _cxCheck = (take ? "NOT APPLIED: " : "") + (what ?? "?");
                // A 'nothing changed' answer is shown plainly, not as a failure, and APPLY then
                // refuses nothing.
                _cxCheckBad = what != "nothing changed";
                if (take && _cxCheckBad) Refuse("NOT APPLIED", what);
                return;
            }
            if (!take)
            {
                _cxCheck = "the codex's own reader reads it clean -- APPLY THE EDIT takes it";
                _cxCheckBad = false;
                return;
            }
            Take(next, why);
            Done(why);
            _cxCheck = "applied: " + why;
            _cxCheckBad = false;
            _cxLoaded = null;
            // After an applied edit the phone is asked to show the section, or its chapter's
            // contents page for opening lines.
            ShowInGame(s.Chapter, s.Intro ? null : s.Id);
        }

        private void DropSection(TextSec s)
        {
            string what, why;
            TextPreset next = LabTextOps.WithoutSectionOps(_work, _src, s.Key, out what, out why);
            if (next == null) { Refuse("NOT DONE", what); return; }
            Take(next, why);
            Done(why);
            // The existing comment covers the added case; for other sections the key stays and the
            // boxes reload the game's words.
            if (s.Added) _cxKey = null;          // the section is gone: the contents page opens
            _cxLoaded = null;
        }

        /// <summary>
        /// One path for HIDE and SHOW IT AGAIN; the refusal title names which was asked.
        /// </summary>
        private void Hide(TextSec s, bool hide)
        {
            string what, why;
            TextPreset next = LabTextOps.WithHidden(_work, _src, s.Key, hide, out what, out why);
            if (next == null) { Refuse(hide ? "NOT HIDDEN" : "NOT SHOWN", what); return; }
            Take(next, why);
            Done(why);
            // Hiding a section the operator added takes it away, so the selection falls back to
            // its chapter.
            if (hide && s.Added) _cxKey = null;
            _cxLoaded = null;
        }

        /// <summary>KEEP MINE: your edits of one key (or chapter, or step) re-read the game's text of now.</summary>
        private void Rebase(string key, string chapter, string step)
        {
            // n counts the edits re-based; with none, nothing is taken, so no undo step is made.
            int n;
            TextPreset next = LabTextOps.Rebased(_work, _src, key, chapter, step, out n);
            if (n == 0) { Done("nothing to re-read"); return; }
            Take(next, "KEEP MINE: " + n + " edit" + (n == 1 ? "" : "s") + " now stand against the game's text of now");
            Done("kept: your words stand against the game's text of now");
        }

        /// <summary>The chapter's visible sections, in display order.</summary>
        private List<TextSec> Visible(string ch)
        {
            // Hidden sections are left out, so up and down moves count places among the visible
            // ones only.
            List<TextSec> v = new List<TextSec>();
            TextChap c = _model != null ? _model.Chapter(ch) : null;
            if (c != null) foreach (TextSec s in c.Secs) if (!s.Hidden) v.Add(s);
            return v;
        }

        private int VisibleIndex(TextSec s)
        {
            List<TextSec> v = Visible(s.Chapter);
            for (int i = 0; i < v.Count; i++) if (v[i].Key == s.Key) return i;
            return -1;
        }

        private void MoveUpDown(TextSec s, int dir)
        {
            List<TextSec> v = Visible(s.Chapter);
            int i = VisibleIndex(s);
            // A section not in its chapter's visible list, such as a hidden one, does not move.
            if (i < 0) return;
            string to;
            if (dir < 0)
            {
                if (i <= 0) return;
                // Moves are expressed as 'place after id'. With visible [A, B, C, D], moving C
                // (i=2) up gives after A, landing between A and B; moving B (i=1) up gives i-2 =
                // -1, so '' places it first.
                to = (i - 2 >= 0) ? v[i - 2].Id : "";       // after the one before, or first
            }
            else
            {
                if (i >= v.Count - 1) return;
                // Moving down places the section after the one below it: with [A, B, C, D], C
                // (i=2) goes after D.
                to = v[i + 1].Id;                            // after the one below
            }
            string what, why;
            // A null chapter keeps the section in its chapter; only the place changes.
            TextPreset next = LabTextOps.WithMove(_work, _src, s.Key, null, to, out what, out why);
            if (next == null) { Refuse("NOT MOVED", what); return; }
            Take(next, why);
            Done(why);
            ShowInGame(s.Chapter, s.Id);                 // the phone follows its own section
        }

        private void MoveTo(TextSec s, string to)
        {
            string what, why;
            // A move to another chapter passes no 'after' place, so it lands at the end per the
            // button's tooltip.
            TextPreset next = LabTextOps.WithMove(_work, _src, s.Key, to, null, out what, out why);
            if (next == null) { Refuse("NOT MOVED", what); return; }
            Take(next, why);
            Done(why);
            _cxMovePick = false;
            // The selected chapter becomes the target, so CurChap and the list follow the section
            // to where it went.
            _cxCh = to;
            if (!_cxOpen.Contains(to)) _cxOpen.Add(to);  // the target chapter shows it
            ShowInGame(to, s.Id);
        }

        /// <summary>
        /// Opens the +SECTION form; after follows _nfAfter's rule: null at the end, '' first, an id
        /// after that section.
        /// </summary>
        private void OpenNewSection(string ch, string after)
        {
            _cxForm = 1;
            _cxCh = ch;
            _nfAfter = after;
            _nfId = "";
            _nfTitle = "";
            _nfBody = "";
            _answer = "";
            LabGui.ForgetEdits();
        }

        private void OpenNewChapter()
        {
            _cxForm = 2;
            // The chapter under the caret becomes the 'after' place; with none picked it is null
            // and the chapter goes last.
            _nfAfter = _cxCh;       // after the one picked, or last
            _nfId = "";
            _nfTitle = "";
            _nfSummary = "";
            // The body starts with one section so a new chapter has a heading and id to read.
            _nfBody = "# THE FIRST SECTION {#first}\nYour words here.\n";
            _answer = "";
            LabGui.ForgetEdits();
        }

        private void DrawNewSectionForm()
        {
            // The form's head spells out where the section will go from _nfAfter.
            Section("A NEW SECTION in " + _cxCh + (_nfAfter == null ? " (at its end)" : (_nfAfter.Length == 0 ? " (first)" : " (after '" + _nfAfter + "')")));
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("TITLE", "its heading"), LabStyle.Label, GUILayout.Width(70f));
            GUI.SetNextControlName("txt-nf-t");
            _nfTitle = GUILayout.TextField(_nfTitle ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("ID", "its id for links (-> " + _cxCh + "#id): a-z 0-9 '-'; empty = made from the title; it never changes after"), LabStyle.Label, GUILayout.Width(70f));
            GUI.SetNextControlName("txt-nf-i");
            _nfId = GUILayout.TextField(_nfId ?? "", LabStyle.Field, GUILayout.Width(220f), GUILayout.Height(24f));
            // With the id box empty, the slug that will be made from the title is shown as a
            // preview.
            GUILayout.Label(_nfId.Length == 0 ? "-> " + TextPreset.Slug(_nfTitle ?? "") : "", LabStyle.Small);
            GUILayout.EndHorizontal();
            GUILayout.Label("THE TEXT  (the codex's markup)", LabStyle.Small);
            GUI.SetNextControlName("txt-nf-b");
            _nfBody = GUILayout.TextArea(_nfBody ?? "", _cxArea, GUILayout.MinHeight(200f));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("ADD THE SECTION", "checked by the codex's own reader, then added (one UNDO step)"), LabStyle.BtnPri, GUILayout.Width(170f), GUILayout.Height(28f)))
            {
                string what, id, why;
                // A blank id is passed as null so LabTextOps makes one from the title; the final
                // key comes back in id.
                TextPreset next = LabTextOps.WithNewSection(_work, _src, _cxCh, _nfAfter, _nfId.Trim().Length > 0 ? _nfId.Trim() : null, _nfTitle, _nfBody, out what, out why, out id);
                if (next == null) { Refuse("NOT ADDED", what); }
                else
                {
                    Take(next, why);
                    Done(why);
                    _cxForm = 0;
                    // The new section becomes the selection, so the section editor opens on it
                    // once the form closes.
                    _cxKey = id;
                    _cxLoaded = null;
                    if (!_cxOpen.Contains(_cxCh)) _cxOpen.Add(_cxCh);
                    // The phone is sent the section's id, taken from the returned key.
                    ShowInGame(_cxCh, LabTextOps.IdOf(id));
                }
                LabGui.Relayout();
            }
            if (GUILayout.Button("CANCEL", LabStyle.Btn, GUILayout.Width(90f), GUILayout.Height(28f)))
            {
                _cxForm = 0;
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
        }

        private void DrawNewChapterForm()
        {
            Section("A NEW CHAPTER" + (_nfAfter == null ? " (last)" : " (after '" + _nfAfter + "')"));
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("ID", "its id (a-z 0-9 '-'): links reach it as -> id"), LabStyle.Label, GUILayout.Width(80f));
            GUI.SetNextControlName("txt-nc-i");
            _nfId = GUILayout.TextField(_nfId ?? "", LabStyle.Field, GUILayout.Width(220f), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("TITLE", LabStyle.Label, GUILayout.Width(80f));
            GUI.SetNextControlName("txt-nc-t");
            _nfTitle = GUILayout.TextField(_nfTitle ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("SUMMARY", "one line, at most " + HeadSummaryMax + " letters"), LabStyle.Label, GUILayout.Width(80f));
            GUI.SetNextControlName("txt-nc-s");
            _nfSummary = GUILayout.TextField(_nfSummary ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            GUILayout.Label("THE TEXT  ('# TITLE {#id}' starts a section)", LabStyle.Small);
            GUI.SetNextControlName("txt-nc-b");
            _nfBody = GUILayout.TextArea(_nfBody ?? "", _cxArea, GUILayout.MinHeight(220f));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("ADD THE CHAPTER", "checked by the codex's own reader, then added (one UNDO step)"), LabStyle.BtnPri, GUILayout.Width(170f), GUILayout.Height(28f)))
            {
                // The chapter id is used trimmed, both for the op and for selecting it afterwards.
                string id = (_nfId ?? "").Trim();
                string what, why;
                TextPreset next = LabTextOps.WithNewChapter(_work, _src, id, _nfAfter, _nfTitle, _nfSummary, _nfBody, out what, out why);
                if (next == null) { Refuse("NOT ADDED", what); }
                else
                {
                    Take(next, why);
                    Done(why);
                    _cxForm = 0;
                    // The new chapter becomes the selection with no section, so its head editor
                    // opens.
                    _cxCh = id;
                    _cxKey = null;
                    _cxLoaded = null;
                    _cxOpen.Add(id);
                    ShowInGame(id, null);
                }
                LabGui.Relayout();
            }
            if (GUILayout.Button("CANCEL", LabStyle.Btn, GUILayout.Width(90f), GUILayout.Height(28f)))
            {
                _cxForm = 0;
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
        }

        // ---- the right pane: find & replace ---------------------------------

        private string FindLine
        {
            // Before any FIND the line tells how to start; afterwards it adds a warning once the
            // draft moved past the version the hits were found at.
            get
            {
                if (_hits == null) return "FIND & REPLACE: type the words in the panel on the right, then FIND";
                return _findSummary + (_findVer != _ver ? "   -- your words changed since: FIND again before REPLACE" : "");
            }
        }

        private void RunFind()
        {
            // An empty or all-blank FIND is refused before any work.
            if (string.IsNullOrEmpty(_find.Find) || _find.Find.Trim().Length == 0)
            {
                Refuse("NOTHING TO FIND", "type the words to find first");
                return;
            }
            if (_src == null) { Refuse("NOT FOUND", "the game's texts are not read"); return; }
            // Starts the code scan if none has run; when the scan is still going, its strings are
            // absent from this FIND.
            StartScan(false);
            // Forces a model rebuild when it is missing or behind, so codex hits come from the
            // current draft.
            if (_model == null || _modelVer != _ver) { _modelVer = -1; EnsureModel(); }
            _hits = LabTextOps.Find(_work, _src, _model, _lits, _cat, _find);
            _findVer = _ver;
            // Hits are counted by Kind, an index 0..3 into the same order as KindTitles: codex,
            // tutorial, code, catalogue.
            int[] kind = new int[4];
            foreach (TextHit h in _hits) kind[h.Kind]++;
            _findSummary = _hits.Count + " hit" + (_hits.Count == 1 ? "" : "s") + " for '" + LabText.Ascii(_find.Find) + "':  "
                + kind[0] + " codex, " + kind[1] + " tutorial, "
                + kind[2] + " in code, " + kind[3] + " catalogue"
                + (_lits == null && _find.Code ? "   (the game's code is still being read -- FIND again in a moment)" : "");
            _findScroll = Vector2.zero;
            Done(_findSummary);
            _app.Say("TEXT: " + _findSummary, false);
        }

        /// <summary>
        /// Refuses without a FIND, and when the draft changed since it, since the hits may no
        /// longer sit where they were found.
        /// </summary>
        private void RunReplace()
        {
            if (_hits == null) { Refuse("NOT REPLACED", "FIND first"); return; }
            if (_findVer != _ver)
            {
                Refuse("NOT REPLACED", "your words changed since this FIND -- FIND again (the hits may have moved)");
                return;
            }
            string why;
            string what;
            TextPreset next = LabTextOps.Replace(_work, _src, _hits, _find, out why, out what);
            if (next == null) { Refuse("NOT REPLACED", why); return; }
            // A null message keeps Take silent, since the result is announced below.
            Take(next, null);
            _modelVer = -1;
            // The model is rebuilt at once and FIND re-run, so the hit list shows the draft after
            // the replace.
            EnsureModel();
            RunFind();
            // Set after RunFind, whose own Done would otherwise overwrite the result line.
            _answer = what + "   (UNDO takes it all back)";
            _answerBad = false;
            _app.Say("TEXT: " + what + " -- one UNDO step", MsgKind.Done);
        }

        private void DrawFindView(Rect r)
        {
            // Hit styles are shared statics built once.
            if (_hitSt == null)
            {
                _hitSt = new GUIStyle(LabStyle.Label) { fontSize = 12, clipping = TextClipping.Clip };
                _hitSub = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip, fontSize = 12 };
                _hitSub.normal.textColor = LabStyle.Ink;
            }
            float x = r.x + 12f, w = r.width - 24f, y = r.y + 8f;
            GUI.Label(new Rect(x, y, w, 24f), new GUIContent(_hits == null ? "FIND & REPLACE" : _findSummary, "every place the words occur -- tick what to change"), LabStyle.Head);
            y += 30f;
            // Before any FIND the view shows only the how-to text.
            if (_hits == null)
            {
                GUI.Label(new Rect(x, y, Mathf.Min(w, 760f), 160f),
                    "Type the words to find in the panel on the right (e.g. DOORS), and what they become (PORTALS), then FIND. Every hit shows here with its place and a tick box: the codex, the tutorial, the game's own strings (IN CODE: file:line) and the catalogue. REPLACE CHECKED changes the ticked ones -- ONE undo step.\n\nThe word 'door' is also a word of the game's CODE (comments, names): only the strings the operator can read are listed -- never comments or names.", LabStyle.Help);
                return;
            }
            Rect list = new Rect(r.x + 6f, y, r.width - 12f, r.yMax - y - 6f);
            float innerW = list.width - 20f;
            float h = 0f;
            int[] kind = new int[4];
            foreach (TextHit hit in _hits) kind[hit.Kind]++;
            // Each kind's height is a 28 header, at least one 38 row (the '(none)' line when
            // empty) and 6 of gap. Two codex hits and no others give (28+76+6) + 3*(28+38+6) =
            // 326.
            for (int k = 0; k < 4; k++) h += 28f + Mathf.Max(1, kind[k]) * 38f + 6f;
            _findScroll = GUI.BeginScrollView(list, _findScroll, new Rect(0, 0, innerW, h), false, true);
            float cy = 0f;
            float top = _findScroll.y - 38f;
            float bot = _findScroll.y + list.height;
            for (int k = 0; k < 4; k++)
            {
                int n = 0;
                // n counts the ticked hits of this kind for the header.
                foreach (TextHit hit in _hits) if (hit.Kind == k && hit.On) n++;
                GUI.Label(new Rect(0, cy, innerW - 150f, 26f),
                    new GUIContent(KindTitles[k] + "   (" + kind[k] + (kind[k] > 0 ? ", " + n + " ticked" : "") + ")",
                        k >= 2 ? "these become ONE swap on the screens: it changes the phrase everywhere they show it" : "each becomes an exact edit (it remembers the game's text it replaced)"), LabStyle.Group);
                if (kind[k] > 0)
                {
                    // ALL and NONE change only this kind's hits.
                    if (GUI.Button(new Rect(innerW - 146f, cy + 2f, 70f, 22f), new GUIContent("ALL", "tick them all"), LabStyle.BtnTiny))
                        foreach (TextHit hit in _hits) if (hit.Kind == k) hit.On = true;
                    if (GUI.Button(new Rect(innerW - 72f, cy + 2f, 70f, 22f), new GUIContent("NONE", "untick them all"), LabStyle.BtnTiny))
                        foreach (TextHit hit in _hits) if (hit.Kind == k) hit.On = false;
                }
                cy += 28f;
                if (kind[k] == 0)
                {
                    GUI.Label(new Rect(10f, cy, innerW - 10f, 38f), "(none)", LabStyle.LabelDim);
                    cy += 38f;
                }
                foreach (TextHit hit in _hits)
                {
                    if (hit.Kind != k) continue;
                    // Rows outside the visible band are skipped, but cy still advances so later
                    // rows keep their places.
                    if (cy >= top && cy <= bot) DrawHitRow(new Rect(0, cy, innerW, 35f), hit);
                    cy += 38f;
                }
                cy += 6f;
            }
            GUI.EndScrollView();
        }

        private void DrawHitRow(Rect rr, TextHit h)
        {
            Event ev = Event.current;
            if (ev.type == EventType.Repaint)
                (h.On ? LabStyle.RowOn : LabStyle.Row).Draw(rr, rr.Contains(ev.mousePosition), false, false, false);
            // The tick box toggles the hit's On flag in place; REPLACE reads the flags.
            if (GUI.Button(new Rect(rr.x + 6f, rr.y + 8f, 22f, 20f),
                new GUIContent(h.On ? "x" : "", h.On ? "ticked: REPLACE CHECKED changes it (click to untick)" : "not ticked: REPLACE leaves it (click to tick)"), h.On ? LabStyle.BtnOn : LabStyle.Btn))
                h.On = !h.On;
            // Privacy chapter hits carry a note that they stay out unless ticked.
            GUI.Label(new Rect(rr.x + 34f, rr.y + 1f, rr.width - 40f, 17f), h.Where + (h.Privacy ? "   (the privacy chapter: left out unless you tick it)" : ""), _hitSt);
            GUI.Label(new Rect(rr.x + 34f, rr.y + 18f, rr.width - 40f, 17f), h.Excerpt, _hitSub);
        }

        // --- the right pane: find & replace ---------------------------------

        private void DrawFindPanel()
        {
            GUILayout.Label("FIND & REPLACE", LabStyle.Title);
            _findPanelScroll = GUILayout.BeginScrollView(_findPanelScroll, false, true);
            // The boxes clamp at 200 letters.
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("FIND", "the words to look for"), LabStyle.Label, GUILayout.Width(110f));
            GUI.SetNextControlName("txt-fd-f");
            string f = GUILayout.TextField(_find.Find ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            // The box is written back only when it changed, clamped to 200 letters.
            if (f != _find.Find) _find.Find = f.Length > 200 ? f.Substring(0, 200) : f;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("REPLACE WITH", "what the ticked words become (their case follows the words they replace, unless MATCH CASE)"), LabStyle.Label, GUILayout.Width(110f));
            GUI.SetNextControlName("txt-fd-w");
            string w = GUILayout.TextField(_find.With ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            if (w != _find.With) _find.With = w.Length > 200 ? w.Substring(0, 200) : w;
            // Enter while the FIND box has focus runs FIND; Use stops the key from reaching other
            // controls in this pass.
            if (GUI.GetNameOfFocusedControl() == "txt-fd-f" && Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter))
            {
                RunFind();
                Event.current.Use();
                LabGui.Relayout();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("MATCH", LabStyle.Label, GUILayout.Width(110f));
            if (LabGui.Pick(_find.Word, new GUIContent("WHOLE WORDS ONLY", "DOOR finds 'DOOR' and 'VAULT-DOOR' but not 'DOORSTEP'"), GUILayout.Height(24f)))
                _find.Word = !_find.Word;
            if (LabGui.Pick(_find.MatchCase, new GUIContent("MATCH CASE", "off: DOORS / Doors / doors are all found"), GUILayout.Height(24f)))
                _find.MatchCase = !_find.MatchCase;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("LOOK IN", "where FIND looks"), LabStyle.Label, GUILayout.Width(110f));
            if (LabGui.Pick(_find.Codex, "THE CODEX", GUILayout.Height(24f))) _find.Codex = !_find.Codex;
            if (LabGui.Pick(_find.Tutorial, "THE TUTORIAL", GUILayout.Height(24f))) _find.Tutorial = !_find.Tutorial;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Space(114f);
            if (LabGui.Pick(_find.Code, new GUIContent("THE SCREENS (CODE)", "the game's own strings in its code (comments and names are never searched)"), GUILayout.Height(24f))) _find.Code = !_find.Code;
            if (LabGui.Pick(_find.Catalogue, new GUIContent("THE CATALOGUE", "the wardrobe's names and descriptions, the market's goods, the circuit's commendations, the wall"), GUILayout.Height(24f))) _find.Catalogue = !_find.Catalogue;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Space(114f);
            if (LabGui.Pick(_find.Privacy, new GUIContent("ALSO THE PRIVACY CHAPTER", "the privacy chapter is a legal text: its hits are listed but left unticked unless this is on (its date line is never changed)"), GUILayout.Height(24f))) _find.Privacy = !_find.Privacy;
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("FIND", "look everywhere ticked above (Enter in the FIND box does it too)"), LabStyle.BtnPri, GUILayout.Width(120f), GUILayout.Height(30f)))
            {
                RunFind();
                LabGui.Relayout();
            }
            bool was = GUI.enabled;
            // REPLACE CHECKED is enabled only while the hits belong to the current draft version,
            // the same rule RunReplace enforces.
            GUI.enabled = was && _hits != null && _findVer == _ver;
            if (GUILayout.Button(new GUIContent("REPLACE CHECKED", "change every ticked hit (one UNDO step); each part is checked by the game's own readers first"), LabStyle.BtnWarn, GUILayout.Width(170f), GUILayout.Height(30f)))
            {
                RunReplace();
                // The enabled state is restored before the relayout, since RunReplace may change
                // what is drawn.
                GUI.enabled = was;
                LabGui.Relayout();
            }
            GUI.enabled = was;
            GUILayout.EndHorizontal();
            DrawAnswer();
            Section("WHAT REPLACE DOES");
            GUILayout.Label("THE CODEX and THE TUTORIAL: each ticked hit is changed exactly there -- the section or the step is edited, and the edit remembers the game's words it replaced (a later change in the game is flagged CHANGED IN THE GAME).", LabStyle.Help);
            GUILayout.Label("THE SCREENS and THE CATALOGUE: the screens' words live in the game's code, so ticked hits there become ONE SWAP -- it changes that word or phrase EVERYWHERE the screens show it (not only at the ticked places). When every ticked hit IS the whole text (a button that says just 'SAVE'), the swap changes only texts that are exactly that. Untick them all to leave the screens alone.", LabStyle.Help);
            Section("THE GAME'S CODE");
            // While the scan runs, the line reads 'reading'; after it, the count of strings and
            // files, with unreadable files when any.
            string cinfo = _scanBusy
                ? "reading the game's code ..."
                : _lits != null ? _lits.Count + " player-facing strings in " + _scanFiles + " files" + (_scanUnread > 0 ? " (" + _scanUnread + " unreadable)" : "") : "not read yet (FIND reads it)";
            GUILayout.BeginHorizontal();
            GUILayout.Label(cinfo + (_scanWhy != null ? "  -- " + _scanWhy : ""), _scanWhy != null ? LabStyle.LabelOn : LabStyle.Small);
            // READ AGAIN is disabled while a scan is running.
            GUI.enabled = was && !_scanBusy;
            if (GUILayout.Button(new GUIContent("READ AGAIN", "read the game's code and the codex / tutorial files again (after an edit outside the lab)"), LabStyle.Btn, GUILayout.Width(110f), GUILayout.Height(24f)))
            {
                // A forced scan plus a fresh read of the codex and tutorial files; the old hits
                // are dropped since they point into the old texts.
                StartScan(true);
                ReadSources();
                _hits = null;
                LabGui.Relayout();
            }
            GUI.enabled = was;
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
        }

        // ---- the screens pane: pick a string, or author a swap by hand ---

        /// <summary>
        /// Selects a screen string to edit. ALT-click picks arrive here too: the editor
        /// reflects the selection at the next layout.
        /// </summary>
        private void SelectString(string own)
        {
            // The editor loads the string at the next Layout; clearing _scrLoaded and _scrEditing
            // makes that reload start fresh.
            _scrSel = own;
            _scrLoaded = null;
            _scrEditing = -1;
            _answer = "";
        }

        /// <summary>Whether the string holds numbers the game fills in (an exact FIND of the sample sentence helps nobody).</summary>
        private static bool HasDigit(string s)
        {
            // A null string counts as empty and so has no digits.
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++) if (v[i] >= '0' && v[i] <= '9') return true;
            return false;
        }

        /// <summary>Automatic mode for an unswapped text: the whole text when FIND is all of it, else a word / phrase.</summary>
        private byte AutoMode(string find)
        {
            // Chooses the whole-text mode only when FIND equals the selected text with its tags
            // stripped; a colour-tagged text or a cut-down FIND gives a word/phrase. For selected
            // 'SAVE', FIND 'SAVE' gives exact and FIND 'SAV' gives word.
            if (_scrSel == null) return ModeWord;
            if (_scrSel.IndexOf('<') >= 0 || find != StripTags(_scrSel)) return ModeWord;   // colour-coded: only a phrase inside
            return ModeExact;
        }

        /// <summary>The game's colour rich-text tags inside an own text (they do not render on the phone).</summary>
        private static string StripTags(string s)
        {
            // Removes each '<' and everything up to the next '>', so '<b>HI</b>' becomes 'HI'. A
            // '<' with no later '>' is kept as a letter.
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s ?? "";
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    int e = s.IndexOf('>', i + 1);
                    if (e > i) { i = e; continue; }
                }
                b.Append(s[i]);
            }
            return b.ToString();
        }

        private void MakeStringRows()
        {
            // Rows are remade only when the seen strings, the draft version or the search text
            // changed since the last build.
            if (_rowsSeenVer == _seenVer && _rowsVer == _ver && _rowsSearch == _scrSearch) return;
            _rowsSeenVer = _seenVer;
            _rowsVer = _ver;
            _rowsSearch = _scrSearch;
            _rowsNow.Clear();
            _rowsBefore.Clear();
            // The search is trimmed and matched case-insensitively against each string's untagged
            // text, in Row.
            string q = (_scrSearch ?? "").Trim();
            // The latest answer as a set, so the SEEN BEFORE list leaves out what is on screen
            // now.
            HashSet<string> shownNow = new HashSet<string>(_seenNow, StringComparer.Ordinal);
            foreach (string own in _seenNow)
            {
                StrRow row = Row(own, q);
                if (row != null) _rowsNow.Add(row);
            }
            // Walks _seenAll from the end so SEEN BEFORE lists the newest first, and stops at 600
            // rows.
            for (int i = _seenAll.Count - 1; i >= 0; i--)
                if (!shownNow.Contains(_seenAll[i]))
                {
                    StrRow row = Row(_seenAll[i], q);
                    if (row != null) _rowsBefore.Add(row);
                    if (_rowsBefore.Count >= 600) break;
                }
        }

        /// <summary>
        /// Returns null when the search does not match. Shows is set only when the draft's swaps
        /// change what the screens show for this string.
        /// </summary>
        private StrRow Row(string own, string q)
        {
            string show = StripTags(own);
            if (q.Length > 0 && show.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) return null;
            string shows = StripTags(_work.SwapText(own, WArchive));
            return new StrRow { Own = own, Label = LabText.Ascii(show), Shows = shows != show ? "-> " + LabText.Ascii(shows) : null };
        }

        private void DrawStringList(Rect r)
        {
            // String row styles are shared statics built once.
            if (_rowSt == null)
            {
                _rowSt = new GUIStyle(LabStyle.Label) { fontSize = 13, clipping = TextClipping.Clip };
                _rowSub = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip };
                _rowSubOn = new GUIStyle(_rowSub);
                _rowSubOn.normal.textColor = LabStyle.Amber;
            }
            // Rows are built on Layout only, so Layout and Repaint iterate the same lists.
            if (Event.current.type == EventType.Layout) MakeStringRows();
            LabUi lay = _app.UiLayout;
            float x = r.x + 8f, w = r.width - 16f, y = r.y + 6f;
            GUI.Label(new Rect(x, y, w - 120f, 24f),
                new GUIContent("ON THE PHONE: " + (lay != null ? lay.ScreenNow : "-"), "the screen the embedded game shows (a screen change restarts it)"), LabStyle.Head);
            if (GUI.Button(new Rect(r.xMax - 124f, y, 116f, 24f),
                new GUIContent(_screenGrid ? "CLOSE" : "CHANGE SCREEN", "pick another screen of the app (the same screens as UI LAYOUT)"), _screenGrid ? LabStyle.BtnOn : LabStyle.Btn))
            {
                _screenGrid = !_screenGrid;
                LabGui.Relayout();
            }
            y += 30f;
            if (_screenGrid && lay != null)
            {
                // The screen grid has 3 columns; its height uses (count+2)/3 rows, so 7 screens
                // take 3 rows.
                float tw = (w - 6f) / 3f;
                for (int i = 0; i < lay.ScreenCount; i++)
                {
                    if (GUI.Button(new Rect(x + (i % 3) * (tw + 3f), y + (i / 3) * 27f, tw, 25f),
                        new GUIContent(lay.ScreenKeyAt(i), lay.ScreenTipAt(i)), i == lay.ScreenIndex ? LabStyle.TabOn : LabStyle.Tab))
                    {
                        // A screen change makes the game draw other strings, so the 'now' list is
                        // cleared and the version bump rebuilds the rows.
                        lay.ShareScreen(i);
                        _screenGrid = false;
                        _seenNow.Clear();
                        _seenVer++;
                        LabGui.Relayout();
                    }
                }
                y += ((lay.ScreenCount + 2) / 3) * 27f + 6f;
            }
            GUI.SetNextControlName("txt-scr-search");
            string se = GUI.TextField(new Rect(x, y, w, 24f), _scrSearch ?? "", LabStyle.Field);
            // The search box is clamped to 60 letters.
            if (se != _scrSearch) _scrSearch = se.Length > 60 ? se.Substring(0, 60) : se;
            // A placeholder shows over the box while it is empty and not focused.
            if (_scrSearch.Length == 0 && GUI.GetNameOfFocusedControl() != "txt-scr-search")
                GUI.Label(new Rect(x + 7f, y, w - 14f, 24f), "filter the strings ...", LabStyle.LabelDim);
            y += 30f;
            string live = LiveLine;
            if (live.Length > 0)
            {
                GUI.Label(new Rect(x, y, w, 18f), new GUIContent(live, "the live link to the embedded game"),
                    _appliedWhy != null ? LabStyle.StatusWarn : LabStyle.Status);
                y += 20f;
            }
            // The list stops 46 above the bottom to leave room for the foot line and READ AGAIN.
            Rect list = new Rect(r.x + 4f, y, r.width - 8f, Mathf.Max(40f, r.yMax - y - 46f));
            float innerW = list.width - 20f;
            float rowH = 40f;
            // Height for two group headers of 26, the 8 between them, and each list's rows at 40,
            // with at least one row each for the empty notes.
            float h = 26f + Mathf.Max(1, _rowsNow.Count) * rowH
                + 8f + 26f + Mathf.Max(1, _rowsBefore.Count) * rowH;
            // Scrolls on a Repaint after an ALT-pick, once the rows hold the picked string; it
            // puts the row at about 40% of the list height, and the flag is cleared either way.
            if (_scrollToPick && Event.current.type == EventType.Repaint)
            {
                int pick = _rowsNow.FindIndex(q => q.Own == _scrSel);
                if (pick >= 0) _scrListScroll.y = Mathf.Max(0f, 26f + pick * rowH - list.height * 0.4f);
                _scrollToPick = false;
            }
            _scrListScroll = GUI.BeginScrollView(list, _scrListScroll,
                new Rect(0, 0, innerW, h), false, true);
            float cy = 0f;
            float top = _scrListScroll.y - rowH;
            float bot = _scrListScroll.y + list.height;
            GUI.Label(new Rect(0, cy, innerW, 24f),
                new GUIContent("ON SCREEN NOW   (" + _rowsNow.Count + ")",
                    "the strings the game drew in the last seconds -- its own words, before any swap"), LabStyle.Group);
            cy += 26f;
            if (_rowsNow.Count == 0)
            {
                // The empty note tells apart no link yet, no answer yet, and an answer with
                // nothing new drawn.
                GUI.Label(new Rect(8f, cy, innerW - 8f, 40f), SharedLink == null
                    ? "(the game reports what it draws once it is linked)"
                    : _seenAt < 0 ? "(asking the game what it draws ...)" : "(nothing new drawn -- open something in the game)", LabStyle.LabelDim);
                cy += 40f;
            }
            foreach (StrRow row in _rowsNow)
            {
                if (cy >= top && cy <= bot) DrawStrRow(new Rect(0, cy, innerW, 37f), row);
                cy += rowH;
            }
            cy += 8f;
            GUI.Label(new Rect(0, cy, innerW, 24f),
                new GUIContent("SEEN BEFORE   (" + _rowsBefore.Count + ")", "strings the game drew earlier this session (other screens, closed sheets)"), LabStyle.Group);
            cy += 26f;
            if (_rowsBefore.Count == 0)
            {
                GUI.Label(new Rect(8f, cy, innerW - 8f, 40f), "(none yet)", LabStyle.LabelDim);
                cy += 40f;
            }
            foreach (StrRow row in _rowsBefore)
            {
                if (cy >= top && cy <= bot) DrawStrRow(new Rect(0, cy, innerW, 37f), row);
                cy += rowH;
            }
            GUI.EndScrollView();
            Rect foot = new Rect(x, r.yMax - 42f, w, 40f);
            GUI.Label(new Rect(foot.x, foot.y, foot.width - 96f, 38f), "ALT-click any words in the game to pick them. A click without ALT plays the game.", LabStyle.Small);
            if (GUI.Button(new Rect(foot.xMax - 90f, foot.y + 6f, 90f, 26f),
                new GUIContent("READ AGAIN", "ask the game now what it draws"), LabStyle.Btn))
            {
                // Zeroing the due time makes the next link pass send 'texts' at once.
                _textsNext = 0;
                LabGui.Relayout();
            }
        }

        private void DrawStrRow(Rect rr, StrRow row)
        {
            bool sel = _scrSel == row.Own;
            Event ev = Event.current;
            if (ev.type == EventType.Repaint)
                (sel ? LabStyle.RowOn : LabStyle.Row).Draw(rr, rr.Contains(ev.mousePosition), false, false, false);
            GUI.Label(new Rect(rr.x + 8f, rr.y + 2f, rr.width - 14f, 19f), row.Label, _rowSt);
            if (row.Shows != null)
                GUI.Label(new Rect(rr.x + 8f, rr.y + 20f, rr.width - 14f, 16f), row.Shows, _rowSubOn);
            // The row's whole rect is one invisible button; the label doubles as its tooltip.
            if (GUI.Button(rr, new GUIContent("", row.Label), GUIStyle.none))
            {
                SelectString(row.Own);
                LabGui.Relayout();
            }
        }

        /// <summary>
        /// Loads the editor draft for the selected string: the whole-text swap that owns it, or an automatic mode.
        /// </summary>
        private void LoadScreenDraft()
        {
            // Runs once per selection; the untagged text is what swaps match, since the screen
            // shows untagged words.
            if (_scrSel == null || _scrLoaded == _scrSel) return;
            _scrLoaded = _scrSel;
            string own = StripTags(_scrSel);             // the screen shows untagged words
            // A case-sensitive exact swap of the text is looked for first; failing that, the loop
            // takes a case-insensitive exact match, the last one in the list when there are
            // several.
            int at = LabTextOps.SwapIndex(_work, own, ModeExact, false);
            if (at < 0)                                   // a differently-cased exact of the same text
                for (int i = 0; i < _work.Swaps.Count; i++)
                    if (_work.Swaps[i].Mode == ModeExact && string.Equals(_work.Swaps[i].Find, own, StringComparison.OrdinalIgnoreCase)) at = i;
            // A selected string owned by a whole-text swap opens that swap for editing, so APPLY
            // updates it instead of adding a second one.
            if (at >= 0) LoadSwap(at);
            else
            {
                _scrFind = own;
                _scrWith = own;
                // FIND equals the untagged text here, so AutoMode picks the whole text unless the
                // string carries tags.
                _scrMode = AutoMode(own);
                _scrModeAuto = true;
                _scrCase = false;
                _scrCodex = false;
                _scrTut = false;
                _scrEditing = -1;
            }
        }

        /// <summary>
        /// Fills the editor from one stored swap and marks its index as the one APPLY updates; the
        /// mode is fixed as stored, not auto.
        /// </summary>
        private void LoadSwap(int i)
        {
            Txt.Swap s = _work.Swaps[i];
            _scrFind = s.Find;
            _scrWith = s.With ?? "";
            _scrMode = s.Mode;
            _scrModeAuto = false;
            _scrCase = s.MatchCase;
            // The ALSO IN toggles are read back from the Where flags by mask.
            _scrCodex = (s.Where & WCodex) != 0;
            _scrTut = (s.Where & WTutorial) != 0;
            _scrEditing = i;
            LabGui.ForgetEdits();
        }

        private void DrawScreensPanel()
        {
            // The draft is loaded on Layout only, keeping Layout and Repaint in step.
            if (Event.current.type == EventType.Layout) LoadScreenDraft();
            GUILayout.BeginHorizontal();
            GUILayout.Label("THE SCREENS", LabStyle.Title, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.Label(LiveLine, _appliedWhy != null ? LabStyle.LabelOn : LabStyle.Small, GUILayout.Height(28f));
            GUILayout.EndHorizontal();
            _scrPanelScroll = GUILayout.BeginScrollView(_scrPanelScroll, false, true);
            // The editor opens for a selected string or for a swap opened by EDIT; with neither,
            // only the help text shows above the swap list.
            if (_scrSel == null && _scrEditing < 0)
            {
                GUILayout.Label("Pick a string in the list beside the phone -- or ALT-click any words in the game. Then type your words and APPLY: the game shows them at once. Or EDIT a swap below.", LabStyle.Help);
            }
            else
                DrawSwapEditor();
            DrawAnswer();
            DrawSwapList();
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
        }

        private void DrawSwapEditor()
        {
            if (_scrSel != null)
            {
                Section("THE GAME'S WORDS");
                GUILayout.Label(new GUIContent(LabText.Ascii(_scrSel), "exactly what the game drew (before any swap)"), LabStyle.Mono);
                // What the current draft's swaps make of the selected string; shown only when it
                // differs from the game's words.
                string now = StripTags(_work.SwapText(_scrSel, WArchive));
                if (now != StripTags(_scrSel))
                    GUILayout.Label("the screen shows now:  " + LabText.Ascii(now), LabStyle.LabelOn);
                if (HasDigit(_scrSel))
                    GUILayout.Label("this text holds a number the game fills in -- THE WHOLE TEXT would only match this very number: cut FIND down to the words and pick A WORD / PHRASE", LabStyle.LabelOn);
                if (_scrSel.IndexOf('<') >= 0)
                    GUILayout.Label("this text is colour-coded -- change a word or a phrase in it (A WORD / PHRASE); the colours stay", LabStyle.LabelOn);
            }
            else
                Section("EDITING A SWAP");
            Section("CHANGE");
            // find / with boxes clamp at 1000 letters
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("FIND", "the words to change -- the whole text, or cut it down to a word or a phrase in it"), LabStyle.Label, GUILayout.Width(110f));
            GUI.SetNextControlName("txt-scr-find");
            string find = GUILayout.TextField(_scrFind ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            if (find != _scrFind)
            {
                // FIND is clamped to 1000 letters; while the mode is auto, each edit picks it
                // again.
                _scrFind = find.Length > 1000 ? find.Substring(0, 1000) : find;
                if (_scrModeAuto) _scrMode = AutoMode(_scrFind);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("YOUR WORDS", "what the screens show instead (printable letters only -- the phone's font has no others)"), LabStyle.Label, GUILayout.Width(110f));
            GUI.SetNextControlName("txt-scr-with");
            string with = GUILayout.TextField(_scrWith ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
            if (with != _scrWith) _scrWith = with.Length > 1000 ? with.Substring(0, 1000) : with;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("MATCH", "how FIND is matched"), LabStyle.Label, GUILayout.Width(110f));
            // Picking any mode by hand turns the auto mode off for this string.
            if (LabGui.Pick(_scrMode == ModeExact, new GUIContent("THE WHOLE TEXT", "only a text that is exactly FIND (any case) changes -- the safest"), GUILayout.Height(24f)))
            { _scrMode = ModeExact; _scrModeAuto = false; }
            if (LabGui.Pick(_scrMode == ModeWord, new GUIContent("A WORD / PHRASE", "FIND as a whole word or phrase inside any text (DOORS changes in 'THE SIX DOORS', not in 'DOORSTEP')"), GUILayout.Height(24f)))
            { _scrMode = ModeWord; _scrModeAuto = false; }
            if (LabGui.Pick(_scrMode == ModeAnywhere, new GUIContent("ANYWHERE", "FIND anywhere, even inside other words -- careful"), GUILayout.Height(24f)))
            { _scrMode = ModeAnywhere; _scrModeAuto = false; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("CASE", "ANY CASE: DOORS / Doors / doors all match, and your words take the case of what they replace. MATCH CASE: only as typed."), LabStyle.Label, GUILayout.Width(110f));
            if (LabGui.Pick(!_scrCase, "ANY CASE", GUILayout.Height(24f))) _scrCase = false;
            if (LabGui.Pick(_scrCase, "MATCH CASE", GUILayout.Height(24f))) _scrCase = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("ALSO IN", "a swap always reaches the screens; it can reach the codex's text and the tutorial's lines too (their own edits are made in their panes)"), LabStyle.Label, GUILayout.Width(110f));
            if (LabGui.Pick(_scrCodex, new GUIContent("THE CODEX", "the codex's titles, paragraphs, bullets, asides and link labels (never its ids or links)"), GUILayout.Height(24f))) _scrCodex = !_scrCodex;
            if (LabGui.Pick(_scrTut, new GUIContent("THE TUTORIAL", "the induction's lines, tags, hints and variants (never its {tokens})"), GUILayout.Height(24f))) _scrTut = !_scrTut;
            GUILayout.EndHorizontal();
            GUILayout.Label(_scrMode == ModeExact
                ? "This changes the text '" + Clip(LabText.Ascii(_scrFind), 50) + "' wherever the screens show exactly it."
                : "A swap changes '" + Clip(LabText.Ascii(_scrFind), 40) + "' EVERYWHERE the screens show it (every screen, every sheet) -- not only here.", LabStyle.Help);
            if (_scrSel != null)
            {
                // A throwaway preset holding only this swap previews the effect on the selected
                // string. If Txt.Problem finds fault with the swap, the preview shows the game's
                // words unchanged.
                TextPreset probe = new TextPreset();
                probe.Swaps.Add(new Txt.Swap { Find = _scrFind ?? "", With = _scrWith ?? "", Mode = _scrMode, MatchCase = _scrCase, Where = WArchive });
                string shown = Txt.Problem(probe.Swaps[0]) == null ? StripTags(probe.SwapText(_scrSel, WArchive)) : StripTags(_scrSel);
                GUILayout.Label("this screen will show:  " + LabText.Ascii(shown), shown != StripTags(_scrSel) ? LabStyle.Value : LabStyle.LabelDim);
            }
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent(_scrEditing >= 0 ? "APPLY (UPDATE THE SWAP)" : "APPLY", "put the swap in the working preset -- the live game shows it at once (one UNDO step)"),
                LabStyle.BtnPri, GUILayout.Width(200f), GUILayout.Height(28f)))
            {
                ApplySwap();
                LabGui.Relayout();
            }
            if (_scrEditing >= 0 && GUILayout.Button(new GUIContent("REMOVE THIS SWAP", "the screens show the game's words there again"), LabStyle.BtnWarn, GUILayout.Width(150f), GUILayout.Height(28f)))
            {
                RemoveSwap(_scrEditing);
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("CLOSE", "leave the editor (nothing changes)"), LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(28f)))
            {
                _scrSel = null;
                _scrEditing = -1;
                _scrLoaded = null;
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
        }

        private void ApplySwap()
        {
            // The Where flags always include the screens; codex and tutorial are added per the
            // toggles.
            Txt.Swap sw = new Txt.Swap
            {
                Find = _scrFind ?? "",
                With = _scrWith ?? "",
                Mode = _scrMode,
                MatchCase = _scrCase,
                Where = (byte)(WArchive | (_scrCodex ? WCodex : 0) | (_scrTut ? WTutorial : 0)),
            };
            string what, why;
            // _scrEditing tells WithSwap whether to replace the swap at that index or add a new
            // one; a refusal comes back as a null preset with the reason.
            TextPreset next = LabTextOps.WithSwap(_work, _src, sw, _scrEditing, out why, out what);
            if (next == null) { Refuse("NOT APPLIED", why); return; }
            Take(next, what + " -- live in the game");
            Done(what);
            // The index is looked up again in the new draft, so the editor stays on the swap that
            // was just applied.
            _scrEditing = LabTextOps.SwapIndex(_work, sw.Find, sw.Mode, sw.MatchCase);
        }

        private void RemoveSwap(int i)
        {
            // Out-of-range indices are ignored.
            if (i < 0 || i >= _work.Swaps.Count) return;
            string find = _work.Swaps[i].Find;
            Take(LabTextOps.WithoutSwap(_work, i), "the swap '" + find + "' is gone -- the screens show the game's words there again");
            Done("the swap '" + find + "' is gone");
            _scrEditing = -1;
            _scrLoaded = null;
        }

        private void DrawSwapList()
        {
            // The header states the order the swaps act in: whole-text ones first, then the rest
            // in list order.
            Section("YOUR SWAPS   (" + _work.Swaps.Count + ")   -- the WHOLE TEXT ones act first, then the others in this order");
            if (_work.Swaps.Count == 0)
            {
                GUILayout.Label("none yet -- the screens show the game's own words", LabStyle.Small);
                return;
            }
            for (int i = 0; i < _work.Swaps.Count; i++)
            {
                Txt.Swap s = _work.Swaps[i];
                GUILayout.BeginHorizontal();
                // The first swap cannot move up and the last cannot move down; enabled is forced
                // back to true after each row.
                GUI.enabled = i > 0;
                if (GUILayout.Button(new GUIContent("^", "act earlier"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(22f)))
                {
                    Take(LabTextOps.WithSwapMoved(_work, i, -1), "the swap '" + s.Find + "' acts earlier");
                    // The editor's index follows its swap: when the edited swap moves it moves
                    // with it, and when its neighbour is swapped into its place it takes the
                    // neighbour's old index.
                    if (_scrEditing == i) _scrEditing = i - 1;
                    else if (_scrEditing == i - 1) _scrEditing = i;
                    GUI.enabled = true;
                    LabGui.Relayout();
                }
                GUI.enabled = i < _work.Swaps.Count - 1;
                if (GUILayout.Button(new GUIContent("v", "act later"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(22f)))
                {
                    Take(LabTextOps.WithSwapMoved(_work, i, +1), "the swap '" + s.Find + "' acts later");
                    if (_scrEditing == i) _scrEditing = i + 1;
                    else if (_scrEditing == i + 1) _scrEditing = i;
                    GUI.enabled = true;
                    LabGui.Relayout();
                }
                GUI.enabled = true;
                GUILayout.Label(new GUIContent("'" + Clip(LabText.Ascii(s.Find), 30) + "'  ->  '" + Clip(LabText.Ascii(s.With), 30) + "'",
                    LabText.Ascii(s.Find) + "  ->  " + LabText.Ascii(s.With)), i == _scrEditing ? LabStyle.LabelOn : LabStyle.Label, GUILayout.MinWidth(80f), GUILayout.ExpandWidth(true));
                GUILayout.Label(LabTextOps.ModeWord(s.Mode) + (s.MatchCase ? ", CASE" : "") + "  -  " + LabTextOps.WhereWords(s.Where), LabStyle.Small, GUILayout.Width(190f));
                if (GUILayout.Button(new GUIContent("EDIT", "load it into the editor above"), LabStyle.Btn, GUILayout.Width(52f), GUILayout.Height(22f)))
                {
                    // EDIT clears the selected string, so the editor shows 'EDITING A SWAP' and
                    // LoadScreenDraft does not load over the swap.
                    _scrSel = null;
                    LoadSwap(i);
                    _answer = "";
                    LabGui.Relayout();
                }
                if (GUILayout.Button(new GUIContent("X", "remove this swap (UNDO brings it back)"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(22f)))
                {
                    RemoveSwap(i);
                    LabGui.Relayout();
                }
                GUILayout.EndHorizontal();
            }
        }

        // ---- the tutorial pane: the induction, step by step -----------------

        private string TutorialLine
        {
            get
            {
                // Without the induction parser in this build, the line says tutorial edits are
                // refused.
                if (!LabTextScript.HasParser) return "NOT IN THIS BUILD (tutorial edits are refused)";
                if (_script == null) return "reading ...";
                return _script.Steps.Count + " steps, "
                    + (_script.Problems.Count == 0 ? "the script reads clean"
                        : _script.Problems.Count + " problem" + (_script.Problems.Count == 1 ? "" : "s") + " in the game's own script");
            }
        }

        /// <summary>
        /// Flat tutorial list: a head row per protocol, followed by its steps.
        /// </summary>
        private List<TuRow> _tuRows = new List<TuRow>();
        /// <summary>
        /// Protocols open in the list, keyed by their proto prefix.
        /// </summary>
        private readonly HashSet<string> _tuOpen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Draft version the rows were made at; -1 forces a rebuild after an apply, a drop or a
        /// rebase.
        /// </summary>
        private int _tuRowsVer = -1;

        private void MakeTutorialRows()
        {
            // Rows are rebuilt only when the sources object or the draft version changed.
            if (ReferenceEquals(_tuFor, _src) && _tuRowsVer == _ver) return;
            _tuFor = _src;
            _tuRowsVer = _ver;
            _tuRows.Clear();
            if (_src?.Script == null) return;
            Dictionary<string, string> heads = new Dictionary<string, string>(StringComparer.Ordinal);
            // Protocol head titles come from comment lines in the script that hold both ' P' and
            // '===='. The text from that P on becomes the head, keyed 'p' plus its first digit;
            // '// ==== P2 THE CALL ====' is keyed 'p2'. Only one digit is read.
            foreach (string l in TextPreset.Lines(_src.Script))
            {
                string t = l.Trim();
                if (!t.StartsWith("//", StringComparison.Ordinal)) continue;
                int o = t.IndexOf(" P", StringComparison.Ordinal);
                if (o < 0 || t.IndexOf("====", StringComparison.Ordinal) < 0) continue;
                string d = t.Substring(o + 1).Trim();
                if (d.Length >= 2 && char.IsDigit(d[1])) heads["p" + d[1]] = d;
            }
            string flow = null;
            foreach (TextPreset.StepPart step in LabTextOps.StepsNow(_work, _src))
            {
                // A step's protocol is its id up to the first dot, so 'p3.intro' belongs to 'p3';
                // an id without a dot is its own protocol.
                int dot = step.Id.IndexOf('.');
                string proto = dot > 0 ? step.Id.Substring(0, dot) : step.Id;
                // A head row is added each time the protocol changes between consecutive steps.
                if (proto != flow)
                {
                    flow = proto;
                    string head;
                    // Protocols with no head comment use their id in capitals.
                    if (!heads.TryGetValue(proto, out head)) head = proto.ToUpperInvariant();
                    _tuRows.Add(new TuRow { Head = true, Proto = proto, Label = LabText.Ascii(head) });
                }
                // The row's preview line is the step's first line; failing that, its first
                // variant's key and first line; failing both, empty.
                string status = step.Lines.Count > 0 ? step.Lines[0] : (step.Variants.Count > 0 ? "? " + step.Variants[0].Key + " " + (step.Variants[0].Value.Count > 0 ? step.Variants[0].Value[0] : "") : "");
                List<string> bits = new List<string>();
                // Each op for the step adds EDITED, and a stale one adds CHANGED IN THE GAME after
                // it.
                foreach (TextPreset.StepOp op in _work.TutorialOps)
                    if (op.Step == step.Id)
                    {
                        bits.Add("EDITED");
                        if (op.StaleWhy != null) bits.Add("CHANGED IN THE GAME");
                    }
                _tuRows.Add(new TuRow { Id = step.Id, Proto = proto, Label = step.Id + "   " + LabText.Ascii(Clip(status, 80)), Badges = string.Join("  ", bits.ToArray()) });
            }
        }

        private void DrawTutorialView(Rect r)
        {
            if (_tuRowSt == null)
            {
                _tuRowSt = new GUIStyle(LabStyle.Label) { fontSize = 13, clipping = TextClipping.Clip };
                _tuSub = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip };
                _tuSubOn = new GUIStyle(_tuSub);
                _tuSubOn.normal.textColor = LabStyle.Amber;
            }
            if (Event.current.type == EventType.Layout) MakeTutorialRows();
            // The list takes 52% of the width, clamped to 300..560 px; the mock strip gets the
            // rest.
            float leftW = Mathf.Clamp(r.width * 0.52f, 300f, 560f);
            Rect left = new Rect(r.x, r.y, leftW, r.height);
            Rect right = new Rect(left.xMax, r.y, r.width - leftW, r.height);
            LabStyle.Fill(left, LabStyle.TexPanel);
            LabStyle.Fill(new Rect(left.xMax - 1f, left.y, 1f, left.height), LabStyle.TexLine);
            GUI.Label(new Rect(left.x + 10f, left.y + 6f, leftW - 20f, 24f),
                new GUIContent("THE INDUCTION   (" + (_script != null ? _script.Steps.Count : 0) + " steps)",
                    "the curator's words, protocol by protocol -- pick a step"), LabStyle.Head);
            // When the script was not read, the reason shows at the list's top.
            if (_src != null && _src.Script == null)
                GUI.Label(new Rect(left.x + 10f, left.y + 34f, leftW - 20f, 40f),
                    "the tutorial script was not read: " + (_src.Why ?? "?"), LabStyle.StatusWarn);
            Rect list = new Rect(left.x + 4f, left.y + 34f, leftW - 8f, left.height - 40f);
            float innerW = list.width - 20f;
            float h = 0f;
            string curProto = null;
            foreach (TuRow row in _tuRows)
            {
                // Height counts head rows at 26 and steps at 36, but only steps of an open
                // protocol, matching the drawing loop's skipping.
                if (row.Head) { h += 26f; curProto = _tuOpen.Contains(row.Proto) ? row.Proto : null; }
                else if (row.Proto == curProto) h += 36f;
            }
            _tuListScroll = GUI.BeginScrollView(list, _tuListScroll, new Rect(0, 0, innerW, Mathf.Max(10f, h)), false, true);
            float cy = 0f;
            float top = _tuListScroll.y - 36f, bot = _tuListScroll.y + list.height;
            bool open = false;
            foreach (TuRow row in _tuRows)
            {
                if (row.Head)
                {
                    open = _tuOpen.Contains(row.Proto);
                    if (cy >= top && cy <= bot)
                    {
                        if (GUI.Button(new Rect(0, cy, innerW, 24f),
                            new GUIContent((open ? "v   " : ">   ") + row.Label, "show / fold its steps"), LabStyle.Group))
                        {
                            // The same Remove-or-Add toggle as the codex list.
                            if (!_tuOpen.Remove(row.Proto)) _tuOpen.Add(row.Proto);
                            LabGui.Relayout();
                        }
                    }
                    cy += 26f;
                }
                else if (open)
                {
                    if (cy >= top && cy <= bot)
                    {
                        Rect rr = new Rect(10f, cy, innerW - 10f, 33f);
                        Event ev = Event.current;
                        if (ev.type == EventType.Repaint)
                            (_tuStep == row.Id ? LabStyle.RowOn : LabStyle.Row).Draw(rr, rr.Contains(ev.mousePosition), false, false, false);
                        GUI.Label(new Rect(rr.x + 8f, rr.y + 1f, rr.width - 12f, 17f), row.Label, _tuRowSt);
                        if (row.Badges.Length > 0)
                            GUI.Label(new Rect(rr.x + 8f, rr.y + 17f, rr.width - 12f, 15f), row.Badges, row.Badges.Contains("CHANGED") ? _tuSubOn : _tuSub);
                        // Picking a step resets the move and preview state and clears the answer
                        // and check lines; the working set loads at the next Layout.
                        if (GUI.Button(rr, GUIContent.none, GUIStyle.none))
                        {
                            _tuStep = row.Id;
                            _tuLoaded = null;
                            _tuMoveBlock = -2;
                            _tuPreview = -1;
                            _answer = "";
                            _tuCheck = "";
                            LabGui.Relayout();
                        }
                    }
                    cy += 36f;
                }
            }
            GUI.EndScrollView();
            DrawMockStrip(right);
        }

        /// <summary>THE STRIP: the step's lines as the operator reads them, with the variants a view away.</summary>
        private void DrawMockStrip(Rect r)
        {
            // Strip styles are shared statics built once, with the pixel font.
            if (_stripLine == null)
            {
                _stripLine = new GUIStyle(LabStyle.Label) { fontSize = 15, wordWrap = true, alignment = TextAnchor.UpperLeft, font = LabStyle.Pix };
                _stripLine.normal.textColor = LabStyle.Ink;
                _stripTag = new GUIStyle(LabStyle.Label) { fontSize = 12, alignment = TextAnchor.MiddleCenter, font = LabStyle.Pix };
                _stripTag.normal.textColor = new Color(0.06f, 0.08f, 0.13f);       // ink on the amber tag pill (readable)
                _stripHint = new GUIStyle(LabStyle.Help) { fontSize = 12, wordWrap = true };
            }
            float x = r.x + 18f, w = Mathf.Min(420f, r.width - 36f), y = r.y + 10f;
            GUI.Label(new Rect(x, y, w, 24f), new GUIContent("THE STRIP  (a mock -- the Flip7's width)",
                "what the operator reads, as you have it now (your boxes, applied or not)"), LabStyle.Head);
            y += 28f;
            if (_tuStep == null)
            {
                GUI.Label(new Rect(x, y, w, 60f), "pick a step on the left", LabStyle.Help);
                return;
            }
            // the view tabs: THE LINES, then the variants by their chips
            float bx = x;
            // THE LINES is tab -1; the variants follow as tabs 0.., capped at five.
            if (GUI.Button(new Rect(bx, y, 92f, 22f), new GUIContent("THE LINES", "the step's own lines"), _tuPreview < 0 ? LabStyle.TabOn : LabStyle.Tab))
                _tuPreview = -1;
            bx += 94f;
            for (int i = 0; i < _tuVars.Count && i < 5; i++)
            {
                if (GUI.Button(new Rect(bx, y, 92f, 22f), new GUIContent("? " + Clip(_tuVars[i].Key, 10),
                    "variant '" + _tuVars[i].Key + "' -- the code picks it by what really happened"), _tuPreview == i ? LabStyle.TabOn : LabStyle.Tab))
                    _tuPreview = i;
                bx += 94f;
            }
            y += 30f;
            // An out-of-range preview index falls back to the step's own lines.
            List<string> lines = _tuPreview >= 0 && _tuPreview < _tuVars.Count ? _tuVars[_tuPreview].Value : _tuLines;
            string body = "";
            foreach (string l in lines)
                if (l != null && l.Trim().Length > 0) body += (body.Length > 0 ? "\n" : "") + Sample(l.Trim());
            if (body.Length == 0) body = "(nothing to say)";
            // The body height is measured for the width inside the sheet's 14 px margins on both
            // sides.
            float bodyH = _stripLine.CalcHeight(new GUIContent(body), w - 28f);
            // the tag pill sits above the strip
            if (_tuTag.Trim().Length > 0)
            {
                // The tag pill's width is guessed at 9 px per letter plus 14, capped at the
                // sheet's inner width; a 5-letter tag gets 59 px.
                Rect tag = new Rect(x + 14f, y, Mathf.Min(w - 28f, 14f + _tuTag.Trim().Length * 9f), 22f);
                LabStyle.Fill(tag, LabTextTex.Gold);
                GUI.Label(tag, LabText.Ascii(_tuTag.Trim()), _stripTag);
                y += 28f;
            }
            Rect sheet = new Rect(x, y, w, bodyH + 28f);
            LabStyle.Fill(sheet, LabTextTex.Teal);
            LabStyle.Fill(new Rect(sheet.x + 2f, sheet.y + 2f, sheet.width - 4f, sheet.height - 4f), LabStyle.TexDeep);
            GUI.Label(new Rect(sheet.x + 14f, sheet.y + 14f, sheet.width - 28f, bodyH + 2f), body, _stripLine);
            y = sheet.yMax + 8f;
            if (_tuHint.Trim().Length > 0)
            {
                GUI.Label(new Rect(x, y, w, 40f), "after a wait:  " + LabText.Ascii(Sample(_tuHint.Trim())), _stripHint);
                y += 44f;
            }
            GUI.Label(new Rect(x, y, w, 60f), "the sample words: {name} NOVA, {rarity} RARE, {form} BIPEDAL, {bits} 120, {cost} 25, {need} 3, {thought} I AM WARM, {echo} WARM, {word} STAY", LabStyle.Small);
        }

        /// <summary>
        /// Fills each known token with its sample word; a line without '{' skips the replacing and
        /// is only made ASCII.
        /// </summary>
        private static string Sample(string l)
        {
            if (l.IndexOf('{') < 0) return LabText.Ascii(l);
            return LabText.Ascii(l.Replace("{name}", "NOVA").Replace("{rarity}", "RARE").Replace("{form}", "BIPEDAL")
                .Replace("{bits}", "120").Replace("{cost}", "25").Replace("{need}", "3")
                .Replace("{thought}", "I AM WARM").Replace("{echo}", "WARM").Replace("{word}", "STAY"));
        }

        private void LoadTutorialDraft()
        {
            // Loads once per picked step, and only once the sources are read.
            if (_tuStep == null || _tuLoaded == _tuStep || _src == null) return;
            _tuLoaded = _tuStep;
            _tuLines.Clear();
            _tuVars.Clear();
            _tuTag = "";
            _tuHint = "";
            _tuCheck = "";
            // The step as it stands now, the draft over the game's script; null when the step
            // cannot be found, leaving the boxes empty.
            TextPreset.StepPart s = LabTextOps.StepNow(_work, _src, _tuStep);
            if (s == null) return;
            _tuLines.AddRange(s.Lines);
            _tuTag = s.Tag ?? "";
            _tuHint = s.Hint ?? "";
            // Each variant's lines are copied into their own list, so edits in the panel never
            // change the preset until APPLY.
            foreach (KeyValuePair<string, List<string>> v in s.Variants)
                _tuVars.Add(new KeyValuePair<string, List<string>>(v.Key, new List<string>(v.Value)));
            LabGui.ForgetEdits();
        }

        private void DrawTutorialPanel()
        {
            if (Event.current.type == EventType.Layout) LoadTutorialDraft();
            GUILayout.BeginHorizontal();
            GUILayout.Label("THE TUTORIAL", LabStyle.Title, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("READ THE GAME'S TEXT AGAIN", "the script is read from the PC's file again"), LabStyle.Btn, GUILayout.Height(26f)))
            {
                ReadSources();
                _tuLoaded = null;
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            // Without the parser nothing of the step editor is drawn.
            if (!LabTextScript.HasParser)
            {
                GUILayout.Label("This build of the lab has no induction parser (Buddies.Shell) -- tutorial edits are refused.", LabStyle.BannerWarn);
                return;
            }
            _tuPanelScroll = GUILayout.BeginScrollView(_tuPanelScroll, false, true);
            if (_tuStep == null)
                GUILayout.Label("Pick a step on the left (open a protocol first). Its lines, tag, hint and variants open here; the mock strip shows them as the operator reads them.", LabStyle.Help);
            else
                DrawStepEditor();
            DrawAnswer();
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
        }

        private void DrawStepEditor()
        {
            // The line length, the line count and the tag length all come from LabTextScript's
            // limits.
            int cap = LabTextScript.MaxLine, nmax = LabTextScript.MaxLines, tmax = LabTextScript.MaxTag;
            TextPreset.StepOp op = null;
            // The step's op in the draft, if any; with several, the last match is used.
            foreach (TextPreset.StepOp o in _work.TutorialOps) if (o.Step == _tuStep) op = o;
            Section("STEP " + _tuStep + (op != null ? "   EDITED" : ""));
            if (op != null && op.StaleWhy != null)
            {
                GUILayout.Label("CHANGED IN THE GAME: " + LabText.Ascii(op.StaleWhy), LabStyle.BannerWarn);
                // The game's current words for a stale step come from the parsed script, so they
                // show only when the step still exists there.
                ScriptStep now = _script == null ? null : _script.Of(_tuStep);
                if (now != null)
                {
                    GUILayout.Label("the game's words NOW:", LabStyle.Small);
                    foreach (string l in now.Lines) GUILayout.Label(LabText.Ascii(l), LabStyle.Mono);
                }
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(new GUIContent("KEEP MINE", "you re-read the game's words: yours stay, against the game's text of now"), LabStyle.Btn, GUILayout.Width(120f), GUILayout.Height(24f)))
                {
                    Rebase(null, null, _tuStep);
                    // Forces the tutorial rows to rebuild, so the stale badge goes from the list.
                    _tuRowsVer = -1;
                    LabGui.Relayout();
                }
                if (GUILayout.Button(new GUIContent("DROP IT", "your words for this step go: the game's show"), LabStyle.BtnWarn, GUILayout.Width(120f), GUILayout.Height(24f)))
                {
                    DropStep();
                    LabGui.Relayout();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("THE LINES  (up to " + nmax + ", " + cap + " letters each)", LabStyle.Small);
            // LineRow returns true when a button changed the list; the draw pass then stops at
            // once, since the indices just shifted.
            for (int i = 0; i < _tuLines.Count; i++)
                if (LineRow(-1, i, _tuLines, cap)) return;
            // + A LINE shows only while the step has fewer lines than the limit.
            if (_tuLines.Count < nmax && GUILayout.Button(new GUIContent("+ A LINE", "one more line on the strip"), LabStyle.BtnTiny, GUILayout.Width(80f), GUILayout.Height(20f)))
            {
                _tuLines.Add("");
                LabGui.Relayout();
            }
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("TAG", "the label beside the control the step points at (empty = none)"), LabStyle.Label, GUILayout.Width(60f));
            GUI.SetNextControlName("txt-tu-tag");
            _tuTag = GUILayout.TextField(_tuTag ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            // The counter is measured on the trimmed tag and turns amber once past the tag limit;
            // the hint is held to the line limit.
            GUILayout.Label(Count(_tuTag, tmax), _tuTag.Trim().Length > tmax ? LabStyle.LabelOn : LabStyle.Small, GUILayout.Width(64f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("HINT", "the line shown when the step has waited a while (empty = none)"), LabStyle.Label, GUILayout.Width(60f));
            GUI.SetNextControlName("txt-tu-hint");
            _tuHint = GUILayout.TextField(_tuHint ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.Label(Count(_tuHint, cap), _tuHint.Trim().Length > cap ? LabStyle.LabelOn : LabStyle.Small, GUILayout.Width(64f));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            GUILayout.Label("VARIANTS  (the code picks one by what really happened -- keep their tags as the game names them)", LabStyle.Small);
            for (int v = 0; v < _tuVars.Count; v++)
            {
                KeyValuePair<string, List<string>> var = _tuVars[v];
                GUILayout.BeginHorizontal();
                GUILayout.Label("?", LabStyle.Value, GUILayout.Width(14f));
                GUI.SetNextControlName("txt-tu-vt" + v);
                string tag = GUILayout.TextField(var.Key, LabStyle.Field, GUILayout.Width(150f), GUILayout.Height(22f));
                // An edited variant tag is stored trimmed and in lower case; the pair is replaced
                // as KeyValuePair is immutable.
                if (tag != var.Key) _tuVars[v] = new KeyValuePair<string, List<string>>(tag.Trim().ToLowerInvariant(), var.Value);
                if (var.Value.Count < nmax && GUILayout.Button(new GUIContent("+ LINE", "one more line for this variant"), LabStyle.BtnTiny, GUILayout.Width(60f), GUILayout.Height(20f)))
                {
                    var.Value.Add("");
                    LabGui.Relayout();
                }
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(new GUIContent("REMOVE THE VARIANT", "the step loses this variant (APPLY takes it)"), LabStyle.BtnTiny, GUILayout.Width(140f), GUILayout.Height(20f)))
                {
                    // After removing the variant, the open row is closed before returning, so
                    // GUILayout's groups stay balanced for this pass.
                    _tuVars.RemoveAt(v);
                    _tuMoveBlock = -2;
                    GUILayout.EndHorizontal();
                    LabGui.Relayout();
                    return;
                }
                GUILayout.EndHorizontal();
                for (int i = 0; i < _tuVars[v].Value.Count; i++)
                    if (LineRow(v, i, _tuVars[v].Value, cap)) return;
            }
            if (GUILayout.Button(new GUIContent("+ A VARIANT", "a new variant: give it the tag the game picks it by"), LabStyle.BtnTiny, GUILayout.Width(100f), GUILayout.Height(20f)))
            {
                // A new variant starts with the placeholder tag 'tag' and one empty line.
                _tuVars.Add(new KeyValuePair<string, List<string>>("tag", new List<string> { "" }));
                LabGui.Relayout();
            }
            // The move targets show while a line is marked for moving (_tuMoveBlock above -2).
            if (_tuMoveBlock > -2) DrawMoveTargets();
            GUILayout.Label("tokens the game fills: {" + string.Join("} {", LabTextScript.Tokens) + "}", LabStyle.Small);
            if (_tuCheck.Length > 0)
                GUILayout.Label(_tuCheck, _tuCheckBad ? LabStyle.BannerWarn : LabStyle.Banner);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("CHECK", "the induction's own reader reads it now -- nothing is taken"),
                LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(28f)))
            {
                ApplyStep(false);
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("APPLY THE STEP", "take it into the working preset (one UNDO step) -- only within the script's limits"),
                LabStyle.BtnPri, GUILayout.Width(150f), GUILayout.Height(28f)))
            {
                ApplyStep(true);
                LabGui.Relayout();
            }
            if (op != null && GUILayout.Button(new GUIContent("THE GAME'S WORDS", "drop your words for this step"), LabStyle.BtnWarn, GUILayout.Height(28f)))
            {
                DropStep();
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Formats 'used / max' on the trimmed text, for example 'HELLO ' against 34 gives '5 /
        /// 34'.
        /// </summary>
        private static string Count(string s, int max) { return (s ?? "").Trim().Length + " / " + max; }

        /// <summary>Lines of one list (block -1 = the step's lines, >= 0 = a variant), with its own row.</summary>
        private bool LineRow(int block, int i, List<string> list, int max)
        {
            GUILayout.BeginHorizontal();
            // Variant lines are indented by 18 px under their variant's row.
            GUILayout.Space(block < 0 ? 0 : 18);
            // The control name holds the block and the index, so each box keeps its own focus
            // across frames.
            GUI.SetNextControlName("txt-tu-l" + block + "-" + i);
            list[i] = GUILayout.TextField(list[i] ?? "", LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.Label(Count(list[i], max), (list[i] ?? "").Trim().Length > max ? LabStyle.LabelOn : LabStyle.Small, GUILayout.Width(64f));
            bool f = GUI.enabled;
            GUI.enabled = f && i > 0;
            if (GUILayout.Button(new GUIContent("^", "one place up"), LabStyle.BtnTiny, GUILayout.Width(20f), GUILayout.Height(20f)))
            {
                // Swaps with the line above in place; the row is closed and true returned so the
                // caller stops drawing this pass.
                string t = list[i]; list[i] = list[i - 1]; list[i - 1] = t;
                GUI.enabled = f;
                GUILayout.EndHorizontal();
                LabGui.Relayout();
                return true;
            }
            GUI.enabled = f && i < list.Count - 1;
            if (GUILayout.Button(new GUIContent("v", "one place down"), LabStyle.BtnTiny, GUILayout.Width(20f), GUILayout.Height(20f)))
            {
                string t = list[i]; list[i] = list[i + 1]; list[i + 1] = t;
                GUI.enabled = f;
                GUILayout.EndHorizontal();
                LabGui.Relayout();
                return true;
            }
            GUI.enabled = f;
            if (GUILayout.Button(new GUIContent("MOVE", "move this line to the step's lines or to another variant"), _tuMoveBlock == block && _tuMoveLine == i ? LabStyle.BtnOn : LabStyle.BtnTiny, GUILayout.Width(48f), GUILayout.Height(20f)))
            {
                // A second MOVE on the same line cancels; otherwise this line becomes the one to
                // move.
                if (_tuMoveBlock == block && _tuMoveLine == i) _tuMoveBlock = -2;
                else { _tuMoveBlock = block; _tuMoveLine = i; }
                GUILayout.EndHorizontal();
                LabGui.Relayout();
                return true;
            }
            if (GUILayout.Button(new GUIContent("X", "remove this line"), LabStyle.BtnTiny, GUILayout.Width(20f), GUILayout.Height(20f)))
            {
                list.RemoveAt(i);
                _tuMoveBlock = -2;
                GUILayout.EndHorizontal();
                LabGui.Relayout();
                return true;
            }
            GUILayout.EndHorizontal();
            return false;
        }

        private void DrawMoveTargets()
        {
            // The marked source list is checked again, since a variant or line may have gone since
            // MOVE was pressed; anything stale cancels the move.
            List<string> src = _tuMoveBlock < 0 ? _tuLines : (_tuMoveBlock < _tuVars.Count ? _tuVars[_tuMoveBlock].Value : null);
            if (src == null || _tuMoveLine < 0 || _tuMoveLine >= src.Count) { _tuMoveBlock = -2; return; }
            GUILayout.Label("move \"" + Clip(LabText.Ascii(src[_tuMoveLine]), 50) + "\" to:", LabStyle.LabelOn);
            GUILayout.BeginHorizontal();
            // The step's own lines are not offered when the line already comes from them, and a
            // variant is not offered as its own target.
            if (_tuMoveBlock != -1 && GUILayout.Button(new GUIContent("THE STEP'S LINES", "the end of the step's own lines"), LabStyle.Tab, GUILayout.Height(22f)))
            {
                MoveLine(-1);
                LabGui.Relayout();
            }
            for (int i = 0; i < _tuVars.Count; i++)
            {
                if (i == _tuMoveBlock) continue;
                if (GUILayout.Button(new GUIContent("? " + Clip(_tuVars[i].Key, 12), "the end of variant '" + _tuVars[i].Key + "'"), LabStyle.Tab, GUILayout.Height(22f)))
                {
                    MoveLine(i);
                    LabGui.Relayout();
                }
            }
            if (GUILayout.Button("CANCEL", LabStyle.BtnTiny, GUILayout.Width(60f), GUILayout.Height(22f)))
            {
                _tuMoveBlock = -2;
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Moves a line to the end of the target list inside the working set only; the preset
        /// changes only at APPLY THE STEP.
        /// </summary>
        private void MoveLine(int to)
        {
            List<string> src = _tuMoveBlock < 0 ? _tuLines : _tuVars[_tuMoveBlock].Value;
            List<string> dst = to < 0 ? _tuLines : _tuVars[to].Value;
            string line = src[_tuMoveLine];
            src.RemoveAt(_tuMoveLine);
            dst.Add(line);
            _tuMoveBlock = -2;
            Done("the line moved -- APPLY THE STEP takes it");
        }

        /// <summary>CHECK or APPLY THE STEP: the step's new words, taken only within the script's own limits.</summary>
        private void ApplyStep(bool take)
        {
            string what, why;
            // The lines list is copied, so the check cannot change the panel's working set.
            TextPreset next = LabTextOps.WithStep(_work, _src, _tuStep, new List<string>(_tuLines), _tuTag, _tuHint, _tuVars, out what, out why);
            if (next == null)
            {
                _tuCheck = (take ? "NOT APPLIED: " : "") + what;
                // Any refusal, CHECK or APPLY, is shown as bad; only APPLY also reports it through
                // Refuse.
                _tuCheckBad = true;
                if (take) Refuse("NOT APPLIED", what);
                return;
            }
            if (!take)
            {
                _tuCheck = "the induction's own reader reads it clean -- APPLY THE STEP takes it";
                _tuCheckBad = false;
                return;
            }
            Take(next, why);
            Done(why);
            _tuCheck = "applied: " + why;
            _tuCheckBad = false;
            // Clearing both markers makes the working set reload from the new draft and the rows
            // show the EDITED badge.
            _tuLoaded = null;
            _tuRowsVer = -1;
        }

        /// <summary>DROP IT: takes the step's own ops out; the game's words show again.</summary>
        private void DropStep()
        {
            bool could;
            // could is false when the step had no op, and then nothing is taken, so no empty undo
            // step is made.
            TextPreset next = LabTextOps.WithoutStep(_work, _tuStep, out could);
            if (!could) { Done("the step says the game's words already"); return; }
            Take(next, "the step " + _tuStep + " says the game's own words again");
            Done("the step " + _tuStep + " says the game's own words again");
            _tuLoaded = null;
            _tuRowsVer = -1;
        }

        // ---- the working preset ---------------------------------------------

        /// <summary>Takes a new working preset: one undo step, the phone follows, autosave arms.</summary>
        private void Take(TextPreset next, string said)
        {
            // A null preset is ignored, so callers can pass a refusal straight through.
            if (next == null) return;
            // The draft before the change is snapshotted first, then the new preset takes over
            // under the current working name.
            Step();
            next.Name = _workingName;
            _work = next;
            Changed();
            if (!string.IsNullOrEmpty(said))
                _app.Say("TEXT: " + said, MsgKind.Done);
        }

        /// <summary>A refused change: the phone and the preset stay as they are, and the WHY is shown and said.</summary>
        private void Refuse(string what, string why)
        {
            // Only the answer line and the message change; the draft is left as it was.
            _answer = (what ?? "NOT DONE") + ": " + (why ?? "?");
            _answerBad = true;
            _app.Say("TEXT " + _answer, MsgKind.Refused);
        }

        /// <summary>One undo step per KEPT change (a FIND never makes one).</summary>
        private void Step()
        {
            // A snapshot equal to the newest undo entry is not added again, so repeated steps over
            // an unchanged draft make a single entry. Past UndoMax (64) the oldest is dropped.
            string now = _work.ToJson();
            if (_undo.Count == 0 || _undo[_undo.Count - 1] != now)
            {
                _undo.Add(now);
                if (_undo.Count > UndoMax) _undo.RemoveAt(0);
            }
            // A new kept change clears redo, even when the snapshot was a duplicate.
            _redo.Clear();
        }

        /// <summary>A kept change of the working preset: the head rebuilds, the phone follows, the autosave arms.</summary>
        private void Changed()
        {
            // The version bump is what rebuilds the model, the rows and the Unsaved mark;
            // _liveDirty sends the draft on the next link pass.
            _ver++;
            _liveDirty = true;
            _autosaveDue = true;
        }

        /// <summary>
        /// The current draft goes onto redo, capped like undo, and the newest undo snapshot becomes
        /// the draft.
        /// </summary>
        internal void Undo()
        {
            if (_undo.Count == 0)
            {
                _app.Say("TEXT: nothing to undo", false);
                return;
            }
            _redo.Add(_work.ToJson());
            if (_redo.Count > UndoMax) _redo.RemoveAt(0);
            string was = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            Restore(was);
            // The message counts the undo entries left.
            _app.Say("TEXT: undone (" + _undo.Count + " more; ctrl+Y redoes)", false);
        }

        internal void Redo()
        {
            if (_redo.Count == 0)
            {
                _app.Say("TEXT: nothing to redo", false);
                return;
            }
            // The current draft goes back onto undo before the redo snapshot is restored.
            _undo.Add(_work.ToJson());
            string next = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            Restore(next);
            _app.Say("TEXT: redone (" + _redo.Count + " more)", false);
        }

        /// <summary>
        /// A snapshot that does not parse leaves the draft untouched; the working name is kept,
        /// whatever the snapshot held.
        /// </summary>
        private void Restore(string json)
        {
            List<string> ctl;
            TextPreset back = TextPreset.Parse(json, out ctl);
            if (back == null) return;
            back.Name = _workingName;
            _work = back;
            Changed();
            ReloadDrafts();
        }

        /// <summary>
        /// Every open editor re-reads the draft at its next Layout, FIND hits are dropped since
        /// they point into the old draft, and the next panel Layout forgets the edit boxes.
        /// </summary>
        private void ReloadDrafts()
        {
            _scrLoaded = null;         // the open editors re-read the draft
            _scrEditing = -1;
            _cxLoaded = null;
            _tuLoaded = null;
            _hits = null;
            _findVer = -1;
            _forgetEdits = true;
        }

        // =============================================================== open =====

        /// <summary>
        /// Starts the station: remembers the pane, reads the game's own baked text,
        /// finds an autosave from last time, and reads the game's texts off the PC.
        /// </summary>
        public void Begin()
        {
            // The pane and the codex-follow choice come from PlayerPrefs before anything is drawn.
            LoadPrefs();
            RefreshBaked();
            // the game's own baked text: PC patches and fresh installs start from it
            if (_baked.Ok)
            {
                List<string> ctl;
                TextPreset preset = TextPreset.Parse(_baked.Text, out ctl);
                // The baked preset seeds the draft only when it parses with no complaints;
                // otherwise a warning is said and the draft stays empty, the game's own words.
                if (preset != null && ctl.Count == 0)
                {
                    _work = preset;
                    _workingName = _baked.Name;
                    _work.Name = _workingName;
                    // The existing comment marks the baked preset as the saved baseline, so a
                    // fresh start with it reads as saved.
                    _savedJson = Serialize(_workingName);       // the baked IS the saved
                }
                else
                    _app.Say("TEXT: the game's baked text preset '" + _baked.Name + "' does not read cleanly (" + (ctl.Count > 0 ? ctl[0] : "?") + ") -- the station starts from the game's own words", MsgKind.Warn);
            }
            else if (_baked.Problem != null)
                _app.Say("TEXT: the game's baked text preset has a PROBLEM (" + _baked.Problem + ") -- the station starts from the game's own words", MsgKind.Warn);
            // Forces Unsaved to recompute against the new baseline.
            _unsavedVer = -1;
            // The autosave is checked after the baked seed, so its comparison runs against the
            // draft the station really starts with.
            CheckAutosave();
            ReadSources();
            _begun = true;
        }

        private void ReadSources()
        {
            // The codex and tutorial texts are read from Assets/_Project under the lab's root.
            _src = TextSources.Read(Path.Combine(Path.Combine(LabPaths.Root, "Assets"), "_Project"));
            _modelVer = -1;             // rebuild the codex model over the new sources
            // A read problem is kept on the sources and also said once here.
            if (_src.Why != null)
                _app.Say("TEXT: " + _src.Why, MsgKind.Warn);
        }

        /// <summary>Enters the station: arms the game frame and re-reads an old PC source.</summary>
        public void Enter()
        {
            _active = true;
            // Before Begin, only the active flag is set.
            if (!_begun) return;
            // the codex / tutorial texts on the PC change outside the lab:
            // a source older than 20 s is re-read on the way in
            if (_src == null || (DateTime.Now - _src.ReadAt).TotalSeconds > 20)
                ReadSources();
            // The shared game layout is entered only on panes whose viewport is the game.
            if (WantsGame && _app.UiLayout != null) _app.UiLayout.Enter();
            _textsNext = 0;             // ask what the game shows now
            // Entering on the FIND pane starts the code scan, so its strings may be ready for the
            // first FIND.
            if (_pane == Pane.Find) StartScan(false);
        }

        /// <summary>Leaves the station: the pick ends and the work is autosaved.</summary>
        public void Leave()
        {
            // Any pending pick is turned off and the draft autosaved, when there is unsaved work
            // to write.
            _active = false;
            SendPickOff();
            Autosave(false);
        }

        /// <summary>True on the panes whose viewport is the game (SCREENS and CODEX).</summary>
        internal bool WantsGame
        {
            // SCREENS and CODEX show the embedded game; TUTORIAL and FIND draw their own views.
            get { return _pane == Pane.Screens || _pane == Pane.Codex; }
        }

        /// <summary>Changes the pane: the link goes to the game or leaves it, each once.</summary>
        private void SetPane(Pane p) { SetPane(p, true); }

        /// <summary>
        /// Changes the pane. <paramref name="remember"/> false is how the dev tour poses the lab
        /// without stealing the operator's own tab next launch.
        /// </summary>
        private void SetPane(Pane p, bool remember)
        {
            // Choosing the open pane does nothing, so the game layout is not entered or left
            // twice.
            if (p == _pane) return;
            bool was = WantsGame;
            _pane = p;
            if (remember) SavePrefs();
            // The game layout is entered or left only when the station is active and is the app's
            // current station, and only when the pane change crosses between game and non-game
            // panes.
            if (_active && _app.UiLayout != null && _app.Current == StyleLabApp.Station.Text)
            {
                if (WantsGame && !was) _app.UiLayout.Enter();
                else if (!WantsGame && was) _app.UiLayout.Leave();
            }
            // The FIND pane starts the code scan in the background, a no-op once it has run.
            if (p == Pane.Find) StartScan(false);
            SendPickOff();
            // A pane change drops any pending pick and the edit boxes' held state.
            LabGui.ForgetEdits();
        }

        // =============================================================== pump ====

        public void Update(float dt, bool active)
        {
            // Nothing runs before Begin or after Dispose.
            if (!_begun || _disposed) return;
            _active = active;
            double now = Now;
            // a kept change arms the quiet save: the working preset reaches disk on its own
            if (_autosaveDue) { _autosaveDue = false; _autosaveAt = now + AutosaveQuiet; }
            if (_autosaveAt > 0d && now >= _autosaveAt)
            {
                _autosaveAt = -1d;
                Autosave(false);
            }
            // The scan result is collected before the link pass, on the main thread.
            CollectScan();
            Link(now);
        }

        /// <summary>
        /// Quiet save of the working preset: keeps unsaved work through a crash or an
        /// alt-F4, at the fixed place. A SAVE removes the file again; RESTORE brings it
        /// back (one UNDO step). Fails into the log, never into the middle of editing.
        /// </summary>
        public void Autosave(bool force)
        {
            if (!_begun) return;
            // Three gates: nothing is written for a saved draft unless forced; a forced write
            // still skips a saved, named draft; and an empty unnamed draft is never written.
            if (!Unsaved && !force) return;
            if (!Unsaved && _workingName.Length > 0) return;
            if (_work.Empty && _workingName.Length == 0) return;
            try
            {
                Directory.CreateDirectory(LabPaths.Autosave);
                // The file is written as UTF-8 bytes of the draft serialized under its working
                // name, so a restore brings the name back.
                File.WriteAllBytes(AutosavePath, LabDisk.Utf8.GetBytes(Serialize(_workingName)));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LAB] text autosave failed: " + LabText.Ascii(e.Message));
            }
        }

        /// <summary>
        /// Runs once in Begin; any error reading the file leaves no offer, so a broken autosave
        /// never stops the station from starting.
        /// </summary>
        private void CheckAutosave()
        {
            try
            {
                if (!File.Exists(AutosavePath)) return;
                string text = LabDisk.Decode(File.ReadAllBytes(AutosavePath));
                List<string> ctl;
                TextPreset back = TextPreset.Parse(text, out ctl);
                if (back == null || ctl.Count > 0) return;        // a damaged autosave never blocks, never offered
                // An autosave identical to the starting draft is not offered.
                if (back.ToJson() == _work.ToJson()) return;      // nothing more recent than this draft
                string name = back.Name ?? "";
                string onDisk = name.Length > 0 ? LabPaths.PresetFile(Kind, name) : null;
                // A saved copy newer than the autosave means the autosave is STALE (the work was
                // saved; the autosave deletion failed, e.g. read-only). Never offer to restore a
                // stale autosave over a newer saved preset.
                if (onDisk != null && File.Exists(onDisk) &&
                    File.GetLastWriteTime(onDisk) >= File.GetLastWriteTime(AutosavePath)) return;
                _restoreJson = text;
                _restoreNote = "unsaved TEXT work from " + File.GetLastWriteTime(AutosavePath).ToString("yyyy-MM-dd HH:mm")
                    + (name.Length > 0 ? " (on '" + name + "')" : "");
            }
            catch { }
        }

        /// <summary>
        /// The autosave is parsed again at RESTORE; a failure drops the offer with the reason said.
        /// </summary>
        private void RestoreAutosave()
        {
            if (_restoreJson == null) return;
            List<string> ctl;
            TextPreset back = TextPreset.Parse(_restoreJson, out ctl);
            if (back == null)
            {
                _app.Say("TEXT: restore failed: " + (ctl.Count > 0 ? ctl[0] : "?"), MsgKind.Refused);
                _restoreJson = null;
                return;
            }
            string name = back.Name ?? "";
            // The existing comment covers undo; the draft before the restore is the snapshot.
            Step();                       // the restore is undoable
            _work = back;
            _workingName = name;
            string onDisk = name.Length > 0 ? LabPaths.PresetFile(Kind, name) : null;
            // The baseline becomes the saved file of that name when one exists, so Unsaved
            // compares the restored draft with what is on disk; with no file the restored draft
            // reads unsaved.
            _savedJson = null;
            if (onDisk != null && File.Exists(onDisk))
            {
                try { _savedJson = LabDisk.Decode(File.ReadAllBytes(onDisk)); } catch { }
            }
            Changed();
            ReloadDrafts();
            _app.Say("TEXT: restored " + _restoreNote + " -- SAVE it to keep it", MsgKind.Done);
            _restoreJson = null;
        }

        private void DropRestore()
        {
            // The offer is dropped and the file removed; a failed delete is ignored.
            _restoreJson = null;
            try { File.Delete(AutosavePath); } catch { }
            _app.Say("TEXT: the autosave was discarded", false);
        }

        public void Dispose()
        {
            // Runs once; the cancel flag stops a running scan and any pending pick is turned off.
            if (_disposed) return;
            _disposed = true;
            _scanCancel = true;
            SendPickOff();
        }

        // =============================================================== prefs ===

        private const string PrefPane = "lab.text.pane";
        /// <summary>
        /// PlayerPrefs keys for the open pane and for whether the game's codex follows the pane.
        /// </summary>
        private const string PrefShowCodex = "lab.text.showcodex";

        private void LoadPrefs()
        {
            int p = PlayerPrefs.GetInt(PrefPane, (int)Pane.Screens);
            // A stored value outside 0..3 is clamped into the Pane range; the codex-follow choice
            // defaults to on.
            _pane = (Pane)Mathf.Clamp(p, 0, 3);
            _showInGame = PlayerPrefs.GetInt(PrefShowCodex, 1) == 1;
        }

        private void SavePrefs()
        {
            PlayerPrefs.SetInt(PrefPane, (int)_pane);
            PlayerPrefs.SetInt(PrefShowCodex, _showInGame ? 1 : 0);
            // Both prefs are written and flushed on every change of either.
            PlayerPrefs.Save();
        }

        /// <summary>The dev tour's tab pose: not remembered.</summary>
        internal void TourPane(int i)
        {
            // Same clamp as LoadPrefs, and remember false leaves the operator's saved tab alone.
            SetPane((Pane)Mathf.Clamp(i, 0, 3), false);
        }

        // =============================================================== model ===

        /// <summary>
        /// The codex's model of the draft. Rebuilt when the draft or the game's text changes.
        /// The codex pane and the find pane both read it.
        /// </summary>
        private void EnsureModel()
        {
            // Needs the sources; skipped while they are not read.
            if (_src == null) return;
            // Rebuilt only when the draft version or the sources object changed.
            if (_modelVer == _ver && ReferenceEquals(_modelSrc, _src)) return;
            _modelVer = _ver;
            _modelSrc = _src;
            // A model failure leaves an empty model and a log line instead of stopping the draw.
            try { _model = LabTextOps.Model(_work, _src); }
            catch (Exception e)
            {
                _model = new TextCodexModel();
                Debug.LogWarning("[LAB] text: the codex model failed: " + LabText.Ascii(e.Message));
            }
            if (!ReferenceEquals(_scriptSrc, _src))
            {
                _scriptSrc = _src;
                // Without a script text, an empty script model keeps the tutorial views drawing.
                _script = _src.Script != null ? LabTextScript.Read(_src.Script) : new ScriptModel();
            }
            // the stale edits: either kind whose game text moved (or whose place is gone)
            _staleN = 0;
            _staleRows.Clear();
            for (int i = 0; i < _work.CodexOps.Count; i++)
            {
                TextPreset.CodexOp op = _work.CodexOps[i];
                if (op.StaleWhy == null) continue;
                _staleN++;
                // The model's walk maps each codex op index to the section key it touches; the row
                // keeps the key only when that section still exists, and the chapter only when it
                // is still in the model.
                string key = _model != null && _model.Walk != null && i < _model.Walk.OpKey.Length ? _model.Walk.OpKey[i] : null;
                _staleRows.Add(new StaleRow {
                    Tutorial = false, Index = i,
                    Key = key != null && _model.Sec(key) != null ? key : null,
                    Chapter = _model != null && _model.Chapter(op.Ch) != null ? op.Ch : null,
                    Text = LabText.Ascii(op + ": " + op.StaleWhy) });
            }
            for (int i = 0; i < _work.TutorialOps.Count; i++)
            {
                TextPreset.StepOp op = _work.TutorialOps[i];
                if (op.StaleWhy == null) continue;
                _staleN++;
                // A tutorial row keeps its step only when the script still has that step; with
                // none, OPEN is disabled and DROP remains.
                bool have = _script != null && _script.Of(op.Step) != null;
                _staleRows.Add(new StaleRow {
                    Tutorial = true, Index = i,
                    Step = have ? op.Step : null,
                    Text = LabText.Ascii(op + ": " + op.StaleWhy) });
            }
            // For example 2 stale ops give '2 EDITS CHANGED IN THE GAME'; none leave the line
            // empty.
            _staleLine = _staleN == 0 ? "" : _staleN + (_staleN == 1 ? " EDIT" : " EDITS") + " CHANGED IN THE GAME";
            RemakeSummary();
        }

        private void RemakeSummary()
        {
            // Counts with singular and plural, for example '1 swap  -  0 codex edits  -  3
            // tutorial edits'.
            int s = _work.Swaps.Count, c = _work.CodexOps.Count, t = _work.TutorialOps.Count;
            _summary = s + " swap" + (s == 1 ? "" : "s") + "  -  " + c + " codex edit" + (c == 1 ? "" : "s")
                + "  -  " + t + " tutorial edit" + (t == 1 ? "" : "s");
        }

        // =============================================================== link ====

        private LabLink SharedLink { get { return _app.UiLayout == null ? null : _app.UiLayout.SharedLink; } }

        private void Link(double now)
        {
            LabLink link = SharedLink;
            // With no link, any pending pick is over; nothing else runs.
            if (link == null)
            {
                _picking = false;            // ALT-pick is over with the link
                return;
            }
            double hello = _app.UiLayout.SharedHelloAt;      // the linked game's own connect
            // A new hello from the game means a new game instance holding none of the draft: it is
            // sent again, 'texts' is asked at once, and the applied state starts unknown.
            if (hello != _helloSeen)
            {
                _helloSeen = hello;          // the game has none of our words: send them
                _liveDirty = true;
                _textsNext = 0;              // and ask at once
                _appliedSeq = -1;
                _appliedWhy = null;          // the new game's answer starts unknown
            }
            _answers.Clear();
            // All text answers waiting on the link are drained and handled before anything is
            // sent.
            link.DrainText(_answers);
            foreach (string l in _answers) Answer(l);
            // The draft is sent at most every LiveMinGap (0.15 s) and carries the next sequence
            // number; the counter and the dirty flag change only when SendText reports success, so
            // a failed send is tried again next pass.
            if (_liveDirty && now - _liveSentAt >= LiveMinGap && link.SendText(LabTextOps.TextLine(_liveSeq + 1, _work, _workingName)))
            {
                _liveSeq++;
                _liveDirty = false;
                _liveSentAt = now;
            }
            // 'texts' is asked every LiveTick (3 s) only while the station is active on the
            // screens pane.
            if (_active && _pane == Pane.Screens && now >= _textsNext)
            {
                _textsNext = now + LiveTick;
                link.Send("texts");          // what the phone draws now
            }
            // ALT-click picks are polled only on game panes; elsewhere the button state is reset
            // so a held button is not read as a new press on return.
            if (_active && WantsGame)
                PollPick(link, now);                         // ALT-click input off the screen
            else
                _lbWas = false;
            // A pick unanswered after PickWait (2.5 s) is turned off and a warning said.
            if (_picking && now - _pickAt > PickWait)
            {
                SendPickOff();
                _app.Say("TEXT: the game did not answer the pick (a preview built before v38? BUILD > PREVIEW (PC))", MsgKind.Warn);
            }
        }

        /// <summary>The pick: ALT + left button over the phone's glass.</summary>
        private void PollPick(LabLink link, double now)
        {
            // A pick fires on the press edge of the left button with ALT held, and only when the
            // cursor is inside the embedded game.
            bool down = LabEmbed.LeftDown();
            if (down && !_lbWas && LabEmbed.AltDown())
            {
                LabEmbed g = _app.UiLayout.SharedGame;
                int gx, gy;
                if (g != null && g.CursorInGame(out gx, out gy) && link.Send(UiLinkProto.PickTextLine(gx, gy)))
                {
                    // Picking is set only when the request was sent.
                    _picking = true;
                    _pickAt = now;
                }
            }
            _lbWas = down;
        }

        private void SendPickOff()
        {
            LabLink link = SharedLink;
            // 'pick-text off' goes out only for a pick that is pending; the flag clears either
            // way.
            if (link != null && _picking) link.Send("pick-text off");
            _picking = false;
        }

        private void Answer(string l)
        {
            // The first word selects the handler and the rest is its payload; a line with no space
            // has an empty payload.
            int sp = l.IndexOf(' ');
            string w = sp < 0 ? l : l.Substring(0, sp);
            string rest = sp < 0 ? "" : l.Substring(sp + 1);
            switch (w)
            {
                case "text-applied":
                    {
                        int seq;
                        string why;
                        // An answer that does not parse is ignored.
                        if (!LabTextOps.ParseApplied(rest, out seq, out why)) break;
                        _appliedSeq = seq;
                        _appliedWhy = why;
                        // A refusal is said once per answer, and LiveLine keeps showing it until a
                        // later answer clears it.
                        if (_appliedWhy != null) _app.Say("TEXT: the live game refused your words: " + _appliedWhy, MsgKind.Warn);
                        // a show line waits until THE DRAFT is live: the game opens pages
                        // of the draft it really has, never of a draft it never saw
                        if (_pendingShow != null && !_liveDirty && seq >= _liveSeq)
                        {
                            LabLink link = SharedLink;
                            if (link != null) link.Send(_pendingShow);
                            _pendingShow = null;
                        }
                        break;
                    }
                case "texts":
                    Texts(rest);
                    break;
                case "picked-text":
                    PickedText(rest);
                    break;
            }
        }

        /// <summary>
        /// An answer that does not parse leaves both lists as they were.
        /// </summary>
        private void Texts(string json)
        {
            List<string> now = LabTextOps.ParseTexts(json);
            if (now == null) return;
            _seenNow.Clear();
            HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            foreach (string own in now)
            {
                // Empty strings, strings with no letter and duplicates within one answer are
                // skipped.
                if (string.IsNullOrEmpty(own) || !Shown(own) || !have.Add(own)) continue;
                _seenNow.Add(own);
                if (!_seenSet.Contains(own))
                {
                    _seenSet.Add(own);
                    _seenAll.Add(own);
                    // Past 4000 seen strings, the oldest is dropped from both the list and the
                    // set, so they stay alike.
                    if (_seenAll.Count > 4000)
                    {
                        _seenSet.Remove(_seenAll[0]);
                        _seenAll.RemoveAt(0);
                    }
                }
            }
            _seenAt = Now;
            // The bump rebuilds the string rows at the next Layout.
            _seenVer++;
        }

        /// <summary>A string without a single letter never shows a word -- a clock face, not text.</summary>
        private static bool Shown(string s)
        {
            // True only for a string with an ASCII letter; '12:30' is dropped, 'ÉTÉ' too since its
            // letters are outside A-Z.
            string v = s;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) return true;
            }
            return false;
        }

        /// <summary>An ALT-click picked a text: its exact OWN string is selected, as faithfully as a list row.</summary>
        private void PickedText(string json)
        {
            // The pick is answered, so the pending state ends whatever the payload.
            SendPickOff();
            string own;
            if (!LabTextOps.ParsePicked(json, out own)) return;
            if (string.IsNullOrEmpty(own))
            {
                _app.Say("TEXT: no text under that click (ALT-click right on the words)", MsgKind.Warn);
                return;
            }
            // A pick always lands in the screens editor, switching pane when needed.
            if (_pane != Pane.Screens) SetPane(Pane.Screens);
            // The picked string joins the session list and heads the 'now' list, so it has a row
            // to select and scroll to.
            if (_seenSet.Add(own)) _seenAll.Add(own);
            if (!_seenNow.Contains(own)) _seenNow.Insert(0, own);
            _seenVer++;
            SelectString(own);
            // DrawStringList scrolls to the picked row on the next Repaint.
            _scrollToPick = true;
            _app.Say("TEXT: picked \"" + LabText.Ascii(Clip(own, 60)) + "\" in the game -- type your words, then APPLY", false);
        }

        // =============================================================== nav =====

        /// <summary>
        /// The phone follows the codex pane (the embedded game's codex opens at what you
        /// pick). <paramref name="sec"/> null = the chapter's contents page.
        /// </summary>
        private void ShowInGame(string ch, string sec)
        {
            LabLink link = SharedLink;
            // Nothing is sent without a link or with the codex-follow toggle off.
            if (link == null || !_showInGame)
                return;
            if (!_app.UiLayout.ShowsArchive)
                return;               // off the archive the codex screen stands aside
            // Chapter and section ids that fail the codex id check are not sent.
            if (!TextPreset.ValidCodexId(ch) || (sec != null && !TextPreset.ValidCodexId(sec)))
                return;
            string line = UiLinkProto.CodexLine(ch, sec);
            // a show line never outruns the live words: the game opens a page of the draft
            // it really has
            if (_liveDirty || _appliedSeq < _liveSeq) { _pendingShow = line; return; }
            link.Send(line);
        }

        /// <summary>
        /// Clips to n letters with '...' in the last three; Clip("ABCDEFGHIJ", 8) gives "ABCDE...",
        /// and null counts as empty.
        /// </summary>
        private static string Clip(string s, int n)
        {
            s = s ?? "";
            return s.Length > n ? s.Substring(0, n - 3) + "..." : s;
        }

        // =============================================================== right pane ====

        /// <summary>
        /// Reads the code (and the catalogue) for the find pane's code / catalogue boxes.
        /// The code is read on a background thread, one at a time, cancelled when the station is disposed.
        /// </summary>
        private void StartScan(bool again)
        {
            // The catalogue is read once, on the main thread; a failure leaves an empty list and
            // the reason in _scanWhy.
            if (_cat == null)
                try { _cat = LabTextScan.Catalogue(); }
                catch (Exception e) { _cat = new List<CatText>(); _scanWhy = "the catalogue did not read: " + LabText.Ascii(e.Message); }
            // One scan at a time; after the first, a new one runs only when forced.
            if (_scanBusy || (_lits != null && !again)) return;
            _scanBusy = true;
            string project = Path.Combine(Path.Combine(LabPaths.Root, "Assets"), "_Project");
            new Thread(delegate ()
            {
                List<CodeLit> list = null;
                int files = 0, unread = 0;
                string why = null;
                // The scan polls _scanCancel through the callback, so Dispose can stop it.
                try { list = LabTextScan.ScanTree(project, () => _scanCancel, out files, out unread); }
                catch (Exception e) { why = "the code scan failed: " + e.Message; }
                // The results are handed over under the lock, and only then is _scanBusy cleared,
                // so CollectScan never takes a half-written result.
                lock (_scanLock)
                {
                    _scanned = list ?? new List<CodeLit>();
                    _scanFiles = files;
                    _scanUnread = unread;
                    if (why != null) _scanWhy = why;
                }
                _scanBusy = false;
            }) { IsBackground = true, Name = "lab-text-scan" }.Start();
        }

        /// <summary>The finished scan is collected on the main thread (no GUI from the reader's thread).</summary>
        private void CollectScan()
        {
            // Nothing is collected while a scan runs; a finished result is moved out under the
            // lock and its slot cleared, so it is collected once.
            if (_scanBusy) return;
            lock (_scanLock)
            {
                if (_scanned == null) return;
                _lits = _scanned;
                _scanned = null;
            }
            _app.Say("TEXT: read the game's code -- " + _lits.Count + " player-facing strings in " + _scanFiles + " files" + (_scanUnread > 0 ? " (" + _scanUnread + " unreadable)" : ""), false);
        }

        // =============================================================== screen ==

        public void DrawTool(Rect r)
        {
            // A mouse press in the tool bar takes keyboard focus back from the embedded game.
            if (Event.current.type == EventType.MouseDown && _app.UiLayout != null)
                _app.UiLayout.ShareFocus();                       // a click in the tool bar takes the focus from the game
            // Keys are handled before the tool bar draws, so undo and redo counts show their new
            // values this frame.
            HandleKeys();
            float x = r.x + 8f, y = r.y + 6f;
            float row = r.y + 38f;
            // One width per tab, in Pane order.
            float[] widths = { 104f, 92f, 108f, 150f };
            for (int i = 0; i < 4; i++)
            {
                if (GUI.Button(new Rect(x, y, widths[i], 28f), new GUIContent(PaneNames[i], PaneTips[i]), (int)_pane == i ? LabStyle.TabOn : LabStyle.Tab))
                {
                    SetPane((Pane)i);
                    LabGui.Relayout();
                }
                x += widths[i] + 2f;
            }
            x += 8f;
            // The undo and redo buttons show their counts and take the dim style when empty.
            if (GUI.Button(new Rect(x, y, 70f, 28f), new GUIContent("UNDO " + _undo.Count, "take back the last change (ctrl+Z) -- 64 steps"),
                _undo.Count > 0 ? LabStyle.Btn : LabStyle.BtnTinyOff))
            {
                Undo();
                LabGui.Relayout();
            }
            x += 72f;
            if (GUI.Button(new Rect(x, y, 70f, 28f), new GUIContent("REDO " + _redo.Count, "put it back (ctrl+Y)"),
                _redo.Count > 0 ? LabStyle.Btn : LabStyle.BtnTinyOff))
            {
                Redo();
                LabGui.Relayout();
            }
            x += 78f;
            if (_stripSt == null)
            {
                _stripSt = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip };
                _stripWarn = new GUIStyle(_stripSt);
                _stripWarn.normal.textColor = LabStyle.Amber;
            }
            // The summary lines get the rest of the bar, at least 60 px.
            float summW = Mathf.Max(60f, r.xMax - x - 8f);
            GUI.Label(new Rect(x, y - 1f, summW, 15f), new GUIContent(_summary, "what the working preset holds"), _stripSt);
            // The second line shows the stale count in amber when there is any; otherwise the
            // working name or 'not saved yet'.
            GUI.Label(new Rect(x, y + 13f, summW, 15f),
                new GUIContent(_staleLine.Length > 0 ? _staleLine : (_workingName.Length > 0 ? "working on '" + _workingName + "'" : "not saved yet"),
                    _staleLine.Length > 0 ? "the game's text under these edits changed since you made them: open them (badges) and KEEP MINE or DROP IT" : ""), _staleLine.Length > 0 ? _stripWarn : _stripSt);
            // On game panes the second row belongs to the game layout's strip; other panes show
            // their status line there.
            if (WantsGame && _app.UiLayout != null)
            {
                _app.UiLayout.ShareStripRow(r.x + 8f, row, r.xMax);
                return;
            }
            GUI.Label(new Rect(r.x + 10f, row + 4f, r.width - 20f, 20f),
                _pane == Pane.Tutorial ? "the induction's own reader: " + TutorialLine : FindLine, LabStyle.Small);
        }

        /// <summary>Ctrl+Z / +Y with the station open (the engine's own fields keep Z while typing), and the game's keys.</summary>
        private void HandleKeys()
        {
            Event e = Event.current;
            if (e.type == EventType.Layout && _app.UiLayout != null)
            {
                // Keys typed in the embedded game for save, undo and redo arrive through the
                // layout and are handled on Layout.
                string c = _app.UiLayout.TakeGameKey();
                if (c == "save")
                    _app.Bench.Save(Bench);
                else if (c == "undo")
                    Undo();
                else if (c == "redo")
                    Redo();
            }
            // Shortcuts act only with no control holding keyboard focus, with ctrl or command, and
            // without alt, so typing in the edit boxes keeps its own keys.
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != 0 || (!e.control && !e.command) || e.alt)
                return;
            if (e.keyCode == KeyCode.Z && !e.shift)
            {
                Undo();
                e.Use();
                LabGui.Relayout();
                return;
            }
            // Ctrl+Y and Ctrl+Shift+Z both redo.
            if (e.keyCode == KeyCode.Y || (e.keyCode == KeyCode.Z && e.shift))
            {
                Redo();
                e.Use();
                LabGui.Relayout();
            }
        }

        public void DrawViewport(Rect r)
        {
            // The model is brought up to date on Layout before the list draws from it.
            if (Event.current.type == EventType.Layout) EnsureModel();
            LabStyle.Fill(r, LabStyle.TexPage);
            // A click on the viewport clears keyboard focus.
            if (Event.current.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
            if (WantsGame && _app.UiLayout != null)
            {
                // On game panes the phone frame takes the left part and the list the right, its
                // width set by the layout for this viewport width.
                float listW = LabUi.ListWidthFor(r.width);
                Rect frame = new Rect(r.x, r.y, r.width - listW, r.height);
                Rect list = new Rect(frame.xMax, r.y, listW, r.height);
                _app.UiLayout.SharePhone(frame);
                LabStyle.Fill(list, LabStyle.TexPanel);
                LabStyle.Fill(new Rect(list.x, list.y, 1f, list.height), LabStyle.TexLine);
                if (_pane == Pane.Screens) DrawStringList(list);
                else DrawCodexList(list);
                return;
            }
            if (_pane == Pane.Tutorial)
            {
                DrawTutorialView(r);
                return;
            }
            // Every pane other than the game panes and the tutorial shows the find view.
            DrawFindView(r);
        }

        public void DrawPanel(Rect pr)
        {
            if (Event.current.type == EventType.Layout)
            {
                EnsureModel();
                // After a draft replacement, the edit boxes are forgotten once, on the next panel
                // Layout.
                if (_forgetEdits)
                {
                    _forgetEdits = false;
                    LabGui.ForgetEdits();
                }
            }
            // The panel area stops HelpH plus margins above the bottom, leaving room for the help
            // strip.
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f - HelpH));
            DrawRestoreBanner();
            DrawStaleBanner();
            switch (_pane)
            {
                case Pane.Screens: DrawScreensPanel(); break;
                case Pane.Codex: DrawCodexPanel(); break;
                case Pane.Tutorial: DrawTutorialPanel(); break;
                case Pane.Find: DrawFindPanel(); break;
            }
            GUILayout.EndArea();
            Rect help = new Rect(pr.x + 10f, pr.yMax - HelpH - 4f, pr.width - 20f, HelpH);
            LabStyle.Fill(help, LabStyle.TexDeep);
            // The tooltip of the control under the pointer fills the help strip; without one, the
            // pane's general help shows.
            string tip = GUI.tooltip;        // the control under the pointer explains itself here
            GUI.Label(new Rect(help.x + 8f, help.y + 5f, help.width - 16f, help.height - 8f),
                string.IsNullOrEmpty(tip) ? PaneHelp() : tip, LabStyle.Help);
        }

        private string PaneHelp()
        {
            switch (_pane)
            {
                case Pane.Screens:
                    return "point at any control for what it does.  A SWAP changes words where the screens SHOW them (never in what the game stores or decides). SAVE keeps your words in the lab; BAKE puts them in the next APK; FILES & BUILD > SHIP IT builds and installs it.";
                case Pane.Codex:
                    return "the codex's markup: lines of text make a paragraph (a blank line ends it); '- ' a bullet; '> ' an aside; '-> chapter#section LABEL' a link; '{list:name}' a list the game makes. Every edit is read by the codex's own reader before it is taken.";
                case Pane.Tutorial:
                    return "a step says up to 3 lines of 170 letters; a tag is up to 34; {name} {rarity} {form} {bits} {cost} {need} {thought} {echo} {word} are filled in by the game. A variant is picked by what really happened.";
                default:
                    return "FIND looks everywhere; tick what to change; REPLACE CHECKED makes the edits (one UNDO step). Codex and tutorial hits become exact edits; screen and catalogue hits become ONE swap -- it changes that phrase everywhere the screens show it.";
            }
        }

        /// <summary>The autosave banner: a found draft is OFFERED, never applied on its own.</summary>
        private void DrawRestoreBanner()
        {
            // The banner shows only while an autosave is on offer; nothing is applied until
            // RESTORE.
            if (_restoreJson == null) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("found " + _restoreNote, "the lab kept this when it closed or 3 s after your last change; RESTORE brings it back (one UNDO step), DISCARD deletes it"), LabStyle.LabelOn, GUILayout.ExpandWidth(true));
            if (GUILayout.Button("RESTORE", LabStyle.BtnPri, GUILayout.Width(82f), GUILayout.Height(24f)))
            {
                RestoreAutosave();
                LabGui.Relayout();
            }
            if (GUILayout.Button("DISCARD", LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(24f)))
            {
                DropRestore();
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
        }

        /// <summary>Edits that stand against a game text that moved (no silent drift, no silent loss).</summary>
        private void DrawStaleBanner()
        {
            // The banner shows only while some edit is stale.
            if (_staleN == 0) return;
            GUILayout.Label(new GUIContent(_staleLine + " -- the game's own text under " + (_staleN == 1 ? "it" : "them") + " changed (or is gone) since you edited it. Open each, re-read the game's words, then KEEP MINE or DROP IT.",
                "each edit remembers the md5 of the game text it replaced (its base); when the game's text moves, the edit is flagged here, never silently kept or lost"), LabStyle.BannerWarn);
            if (GUILayout.Button(new GUIContent(_staleOpen ? "HIDE THE LIST" : "SHOW THEM", "every edit out of step with the game, with OPEN (its pane) and DROP"),
                _staleOpen ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(130f), GUILayout.Height(22f)))
            {
                _staleOpen = !_staleOpen;
                LabGui.Relayout();
            }
            if (_staleOpen)
                foreach (StaleRow r in _staleRows)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(new GUIContent(r.Text, r.Text), LabStyle.LabelOn, GUILayout.MinWidth(60f), GUILayout.ExpandWidth(true));
                    // OPEN is enabled only when the row still has a place: a step for tutorial
                    // rows, a section or chapter for codex rows.
                    bool have = r.Tutorial ? r.Step != null : (r.Key != null || r.Chapter != null);
                    bool f = GUI.enabled;
                    GUI.enabled = f && have;
                    if (GUILayout.Button(new GUIContent("OPEN", have ? "open it in its pane to re-read it (KEEP MINE / DROP IT there)" : "its place is gone from the game -- DROP is the way"), LabStyle.BtnTiny, GUILayout.Width(52f), GUILayout.Height(20f)))
                    {
                        GUI.enabled = f;
                        OpenStale(r);
                        LabGui.Relayout();
                    }
                    GUI.enabled = f;
                    if (GUILayout.Button(new GUIContent("DROP", "take this edit away (UNDO brings it back)"), LabStyle.BtnTiny, GUILayout.Width(52f), GUILayout.Height(20f)))
                    {
                        DropStale(r);
                        LabGui.Relayout();
                    }
                    GUILayout.EndHorizontal();
                }
            GUILayout.Space(4f);
        }

        private void OpenStale(StaleRow r)
        {
            // A tutorial row opens its step and unfolds its protocol, the step id up to the first
            // dot.
            if (r.Tutorial)
            {
                SetPane(Pane.Tutorial);
                _tuStep = r.Step;
                _tuLoaded = null;
                int dot = r.Step.IndexOf('.');
                _tuOpen.Add(dot > 0 ? r.Step.Substring(0, dot) : r.Step);
                return;
            }
            SetPane(Pane.Codex);
            // A codex row opens its section when it still exists, otherwise its chapter's head.
            TextSec s = r.Key != null && _model != null ? _model.Sec(r.Key) : null;
            if (s != null)
            {
                _cxOpen.Add(s.Chapter);
                PickSection(s);
            }
            else if (r.Chapter != null)
                PickChapter(r.Chapter);
        }

        private void DropStale(StaleRow r)
        {
            // The op is removed by its index from the draft that was current when the rows were
            // made, in one undo step.
            Take(LabTextOps.WithoutOp(_work, r.Tutorial, r.Index), "dropped the out-of-step edit (" + r.Text + ")");
            Done("dropped: " + r.Text);
            ReloadDrafts();
        }

        /// <summary>
        /// Nothing shows while the answer line is empty.
        /// </summary>
        private void DrawAnswer()
        {
            if (_answer.Length == 0) return;
            GUILayout.Label(_answer, _answerBad ? LabStyle.BannerWarn : LabStyle.Help);
        }

        /// <summary>
        /// Clears the warning style, so a later success replaces a refusal.
        /// </summary>
        private void Done(string what)
        {
            _answer = what ?? "";
            _answerBad = false;
        }

        /// <summary>A section head in a panel: its title and a rule under it.</summary>
        private static void Section(string title)
        {
            // Spaces, a head label and a 1 px rule across the panel width.
            GUILayout.Space(8f);
            GUILayout.Label(title, LabStyle.Head);
            LabStyle.Fill(GUILayoutUtility.GetRect(10f, 1f, GUILayout.ExpandWidth(true)), LabStyle.TexLine);
            GUILayout.Space(3f);
        }

        /// <summary>The state of the live link in one line.</summary>
        private string LiveLine
        {
            get
            {
                // With no link, the layout's own state line shows, or nothing without a layout.
                if (SharedLink == null)
                    return _app.UiLayout == null ? "" : _app.UiLayout.SharedState;
                if (_appliedWhy != null) return "the live game REFUSED the words: " + _appliedWhy;
                // The draft counts as live only when the game's answer matches the last sequence
                // sent.
                if (_appliedSeq >= 0 && _appliedSeq == _liveSeq) return "the live game shows your words";
                if (_liveSeq > 0) return "sending your words to the live game ...";
                return "linked";
            }
        }

        // ------------------------------------------------------------ view style

        private static GUIStyle _stripLine;
        /// <summary>
        /// Strip and list styles are statics shared by every instance and built lazily on first
        /// draw.
        /// </summary>
        private static GUIStyle _stripTag;
        private static GUIStyle _stripHint;
        private static GUIStyle _tuRowSt;
        private static GUIStyle _tuSub;
        private static GUIStyle _tuSubOn;
        private static GUIStyle _rowSt;
        private static GUIStyle _rowSub;
        private static GUIStyle _rowSubOn;

        // ------------------------------------------------------------ rows

        private sealed class StrRow
        {
            /// <summary>
            /// One string list row: the game's own string, its ASCII label, and the swapped text
            /// with an arrow, or null when no swap changes it.
            /// </summary>
            public string Own;
            public string Label;
            public string Shows;
        }

        private sealed class TuRow
        {
            /// <summary>
            /// One tutorial list row: a protocol head when Head is set (Proto and Label only),
            /// otherwise a step with its id and badges.
            /// </summary>
            public string Id;
            public string Proto;
            public string Label;
            public string Badges;
            public bool Head;
        }

        private sealed class StaleRow
        {
            /// <summary>
            /// One stale edit: Index into CodexOps or TutorialOps per Tutorial; Key, Chapter or
            /// Step is null when that place is gone from the game.
            /// </summary>
            public bool Tutorial;
            public int Index;
            public string Key;
            public string Chapter;
            public string Step;
            public string Text;
        }
    }
}
