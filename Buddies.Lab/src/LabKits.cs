/*
 * Runs the lab's kit-family station. It lists kit parameter files from a read-only starter folder
 * and the user's own folder, keeps one working KitParams with undo and redo, and runs Blender
 * headless through KitRunner to build a GLB plus a look sheet and a vale sheet. It shows those
 * sheets in a zoomable, pannable viewport, hands a family to the HABITAT station, and bakes a
 * finished family into the catalogue. Enter reads the baked set and the family list, then restores
 * the autosave or opens a starter. Each edit goes through Touch, which records undo, forks a
 * locked family and clears the cached canonical text. Update polls the running job every frame;
 * FinishJob refreshes the GLB state (_prov against GenKey) and reloads the sheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Buddies.Cards;
using Buddies.Data.Market;
using UnityEngine;

namespace Buddies.Lab {
    // THE KITS STATION: a kit family is a SECOND LOOK for the vale's 49 pieces — the same pieces, the same
    // walkable footprints, another skin: a GLB made by Blender (tools/blender/kit_family.py) and its look / vale
    // sheets. A left tool strip, the centred viewport, the right panel; the HABITAT station borrows the
    // just-made kit for its vale (no shipped part is touched).
    internal sealed class LabKits : IBench {
        internal const float ToolWidth = 880f;
        private const float PalLabelW = 184f;
        /// <summary>
        /// Passed as the default to LabPaths.Setting for the BUDDIES_DOCS setting; Script and
        /// StartersDir are built under whichever folder that returns.
        /// </summary>
        private const string DocsDefault = @"C:\Users\builder\Documents\Project Buddies";
        /// <summary>
        /// Used only when the BLENDER_EXE environment variable is unset or empty.
        /// </summary>
        private const string BlenderDefault = @"C:\Program Files\Blender Foundation\Blender 5.2\blender.exe";
        /// <summary>
        /// Matches the four step names TourName gives for 0 to 3; any other index gets "?".
        /// </summary>
        internal const int TourSteps = 4;
        // the first family a fresh start shows; if it is missing or unreadable, the first readable starter.
        private const string FirstPick = "tidelight";

        /// <summary>
        /// None: no &lt;id&gt;.glb in the out folder. Stale: a GLB is there, but its
        /// &lt;id&gt;.params.json is missing, unreadable or has a different gen key. Current: the
        /// keys match. GenState picks the case.
        /// </summary>
        private enum Gen { None, Current, Stale }

        // ==== the families on disk, plus what is baked (the catalogue) ============================

        private sealed class Family {
            public string Id = "";
            public string Label = "";
            public string Path = "";
            public bool Starter;
            public string Why;             // if the file is not readable, why
            public DateTime Time;
            public KitParams P;            // null when unreadable
            /// <summary>
            /// The canonical text of P as read. It is compared with the working copy's Canon() to
            /// decide saved versus unsaved, and whether a reopened copy differs enough to fork.
            /// </summary>
            public string Canon = "";
            /// <summary>
            /// Whether out\&lt;id&gt;.glb exists, set by RefreshFlags.
            /// </summary>
            public bool Glb;
            /// <summary>
            /// Whether the id is in the catalogue's kit rows, set by RefreshFlags from _baked.
            /// </summary>
            public bool Baked;
            public readonly List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Starters first, then the user's families, each group in ordinal id order.
        /// RefreshFamilies replaces the whole list, so a Family held elsewhere may no longer be on
        /// it.
        /// </summary>
        private List<Family> _fams = new List<Family>();
        /// <summary>
        /// Ids of the kits already in the catalogue. A baked id is locked: SaveBlock refuses it,
        /// Fork moves off it, and BakeBlock will not bake it again.
        /// </summary>
        private HashSet<string> _baked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Empty when the catalogue read cleanly; otherwise the text EnvLine shows in amber.
        /// </summary>
        private string _bakedWarn = "";

        private readonly StyleLabApp _app;
        /// <summary>
        /// Set on every Enter. Update does its timed work only after this, but the job poll and the
        /// vale handover run even before it.
        /// </summary>
        private bool _entered;
        /// <summary>
        /// Set once a family is on the bench, by Enter or by EnsureStarted. Autosave, Unsaved and
        /// the bench calls do nothing, or refuse, until then.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set only by TourStep. Once it is set, Autosave writes nothing, so the tour's family does
        /// not replace the user's working copy.
        /// </summary>
        private bool _tourRun;
        /// <summary>
        /// Time of the last Enter; TourReady stops waiting for the look sheet 6 s after it.
        /// </summary>
        private float _enterAt;
        /// <summary>
        /// Seconds since the last timed autosave; Update writes at 30.
        /// </summary>
        private float _autoT;
        /// <summary>
        /// Counts down from 1 s between the sheet polls in Update.
        /// </summary>
        private float _pollT;
        /// <summary>
        /// When EnvCheck last ran; Update runs it again after 2 s.
        /// </summary>
        private float _envAt;

        // ==== the family being worked on =========================================================

        private KitParams _p = new KitParams();
        /// <summary>
        /// Canonical texts of earlier states, newest last, capped at 32 with the oldest dropped.
        /// _redo has the same shape and cap.
        /// </summary>
        private readonly List<string> _undo = new List<string>();
        private readonly List<string> _redo = new List<string>();
        /// <summary>
        /// Cache of _p.Canon(); null means it must be rebuilt. Every change to _p must set it to
        /// null, or Canon(), the autosave, GenKey, Unsaved and the bake key go on seeing the old
        /// text.
        /// </summary>
        private string _canon;
        /// <summary>
        /// The text last written by Autosave (or read back by Restore). A timed autosave that finds
        /// the same text writes nothing.
        /// </summary>
        private string _autoText = "";
        /// <summary>
        /// The id the working family was forked or saved-as from. FindSheet falls back to its
        /// sheets, so a fresh copy still shows a picture before its first GENERATE.
        /// </summary>
        private string _sheetParent;

        /// <summary>
        /// One width used in several places: knob labels, the log box height, the fit-row name
        /// column and the OPEN OUT FOLDER button.
        /// </summary>
        private const float LW = 150f;
        /// <summary>
        /// The panel tab, 0 to 3, indexing TABS: FAMILIES, SHAPE, PALETTE, MAKE.
        /// </summary>
        private int _tab;
        private Vector2 _scroll;
        private Vector2 _logScroll;
        /// <summary>
        /// Open or shut state per Fold key. A key missing here takes the default passed to Fold.
        /// </summary>
        private readonly Dictionary<string, bool> _fold = new Dictionary<string, bool>();
        /// <summary>
        /// Text typed into a palette hex box while it has focus. It may hold a half-typed or
        /// invalid value, which is shown but not applied.
        /// </summary>
        private readonly Dictionary<string, string> _hexEdit = new Dictionary<string, string>();
        /// <summary>
        /// The palette key whose HSV slider rows are open under its row, or null when none is open.
        /// </summary>
        private string _pickKey;
        private float _pickH, _pickS, _pickV;
        /// <summary>
        /// The colour the HSV fields were last synced from. When the row's colour differs from it,
        /// PickerRows reads the hue, saturation and value again.
        /// </summary>
        private string _pickHex = "";
        /// <summary>
        /// The fit rows of the last finished job, sorted so the worst drift comes first.
        /// </summary>
        private List<FitRow> _rows = new List<FitRow>();
        /// <summary>
        /// The id those rows belong to; MAKE shows them only while that id is on the bench.
        /// </summary>
        private string _rowsFor = "";

        // ==== generation ==========================================================================

        private string _glbInfo = "";
        /// <summary>
        /// Whether out\&lt;id&gt;.glb exists for the working id. BakeBlock and GenState depend on
        /// it.
        /// </summary>
        private bool _glbOut;
        /// <summary>
        /// Set only when out\ has no GLB but LabKitFiles.FamilyGlb found one: it names the folder
        /// the GLB was found in.
        /// </summary>
        private string _glbElsewhere;
        /// <summary>
        /// Null when out\ has no GLB, or has no params.json beside it, or that file does not parse;
        /// GenState then reports Stale.
        /// </summary>
        private string _prov;       // the gen key of the params the last GLB was generated from
        /// <summary>
        /// Saved in PlayerPrefs "lab.kits.vale"; copied into each job as WantVale.
        /// </summary>
        private bool _wantVale = true;
        private string _genKey;     // GenKey() cache
        /// <summary>
        /// The canonical text _genKey was computed from, so GenKey runs _p.GenKey() only when the
        /// text changes.
        /// </summary>
        private string _genKeyOf;
        private bool _glbAny;       // a GLB for this id exists somewhere LabKitFiles.FamilyGlb looks

        /// <summary>
        /// The running job, or null. Generate sets it and FinishJob clears it; while it is set,
        /// another GENERATE and a BAKE are both refused.
        /// </summary>
        private KitJob _job;
        /// <summary>
        /// The last finished job, kept for the log caption and the triangle and worst-drift lines
        /// in MAKE.
        /// </summary>
        private KitJob _last;
        /// <summary>
        /// Starts at -10 so the first edit always records an undo step; AfterLoad puts it back
        /// there after each load.
        /// </summary>
        private float _lastEditAt = -10f;   // the undo coalescing clock

        // the loud box: a red box kept until closed, naming what failed or what was refused.
        private bool _lookTaken;
        /// <summary>
        /// Same as _lookTaken, for the vale sheet.
        /// </summary>
        private bool _valeTaken;
        /// <summary>
        /// Text of the red box, or null when it is closed. Its first line also goes to the strip
        /// and the status bar.
        /// </summary>
        private string _loud;

        // ==== the sheets (the picture of the family, read back from disk) =========================

        private string _envProblem;
        /// <summary>
        /// A family waiting for the HABITAT station, handed over by PendingVale once that station
        /// is current.
        /// </summary>
        private string _valeFamily;   // the family the HABITAT station is to draw once it is current
        /// <summary>
        /// Index 0 is the look sheet, 1 the vale sheet; the same holds for every array below.
        /// </summary>
        private readonly Texture2D[] _tex = new Texture2D[2];
        private readonly string[] _texPath = new string[2];
        /// <summary>
        /// The family whose sheet is shown: the working id, or _sheetParent when FindSheet fell
        /// back to it.
        /// </summary>
        private readonly string[] _texOwner = new string[2];
        private readonly string[] _texInfo = new string[2];
        /// <summary>
        /// Why a sheet did not load. While it is set the placeholder shows it in red, and the
        /// previous texture, if any, stays.
        /// </summary>
        private readonly string[] _sheetErr = new string[2];
        /// <summary>
        /// The file's UTC write time in ticks, so a sheet rewritten by another process reloads on
        /// the next poll.
        /// </summary>
        private readonly long[] _texStamp = new long[2];
        /// <summary>
        /// -1 makes the first poll of a new job copy its log.
        /// </summary>
        private int _logSeen = -1;
        private string _logText = "";
        private int _view;            // 0 the look sheet, 1 the vale sheet
        private float _zoom;          // 0 = fit, else: one picture pixel = _zoom screen pixels
        /// <summary>
        /// Offset of the picture's centre from the area's centre, in screen pixels.
        /// </summary>
        private Vector2 _pan;

        // ==== save / bake =========================================================================

        private string _saveId = "";
        private string _saveErr;
        /// <summary>
        /// The label BAKE writes. While it still equals _bakeAuto, SyncBakeLabel keeps it following
        /// the family label; once edited, it stays.
        /// </summary>
        private string _bakeLabel = "";
        private string _bakeAuto = "";
        private string _bakeMsg;
        /// <summary>
        /// Set by a first BAKE click that passed every check; it counts only until _bakeArmedUntil,
        /// 8 s later.
        /// </summary>
        private bool _bakeArmed;
        private bool _bakeOk;
        /// <summary>
        /// KitKey() as it was when BakeWhat described the bake; BenchBake refuses if it no longer
        /// matches.
        /// </summary>
        private string _armedKit;  // the family the BAKE button was armed for
        private float _bakeArmedUntil;

        /// <summary>
        /// Holds the app for its status bar (Say), station switching, the HABITAT station and the
        /// bench.
        /// </summary>
        public LabKits(StyleLabApp app) { _app = app; }

        // ==== the folders (kept next to LabPaths; the docs folder that holds the generator) =======

        internal static string Docs { get { return LabPaths.Setting("BUDDIES_DOCS", DocsDefault); } }
        /// <summary>
        /// The BLENDER_EXE environment variable wins when set; EnvCheck checks the resulting path.
        /// </summary>
        internal static string BlenderExe {
            get {
                string o = Environment.GetEnvironmentVariable("BLENDER_EXE");
                return string.IsNullOrEmpty(o) ? BlenderDefault : o;
            }
        }
        // the generator and the starter families (read-only proposals) live in the docs folder's tools\blender.
        internal static string Script {
            // <docs>\tools\blender\kit_family.py, built with nested Path.Combine calls.
            get { return Path.Combine(Path.Combine(Path.Combine(Docs, "tools"), "blender"), "kit_family.py"); }
        }
        /// <summary>
        /// Every *.json here is listed as a read-only starter.
        /// </summary>
        internal static string StartersDir {
            get { return Path.Combine(Path.Combine(Path.Combine(Docs, "tools"), "blender"), "families"); }
        }
        /// <summary>
        /// &lt;lab root&gt;\logs\kits, the second place FindSheet looks for a family's sheets.
        /// </summary>
        private static string LogsDir { get { return Path.Combine(LabPaths.Root, "logs" + Path.DirectorySeparatorChar + "kits"); } }
        /// <summary>
        /// The shipped kit under LabPublish.Vale. It must exist before GENERATE runs, and it is
        /// handed to the job as BaseGlb.
        /// </summary>
        private static string BaseGlb { get { return Path.Combine(LabPublish.Vale, "vale-kit.glb"); } }
        /// <summary>
        /// out\&lt;id&gt;.glb: the GLB that GENERATE writes and BAKE ships.
        /// </summary>
        private static string OutGlb(string id) { return Path.Combine(LabKitFiles.OutDir, id + ".glb"); }

        /// <summary>
        /// Checks in order: the Blender executable, the generator script, then the shipped kit.
        /// Returns the first missing one's message, or null when all three exist. Generate calls it
        /// before each run, and Update repeats it every 2 s.
        /// </summary>
        private static string EnvCheck() {
            if (!File.Exists(BlenderExe)) return "BLENDER IS NOT INSTALLED where the lab looks for it: " + BlenderExe
                                              + " -- install Blender 5.2 there (or set the BLENDER_EXE variable). GENERATE cannot run without it.";
            if (!File.Exists(Script)) return "THE GENERATOR IS MISSING: " + Script
                                              + " -- the docs folder " + Docs + " must hold tools\\blender\\kit_family.py. GENERATE cannot run without it.";
            if (!File.Exists(BaseGlb)) return "THE SHIPPED KIT IS MISSING: " + BaseGlb
                                              + " -- the generator measures every family against it. GENERATE cannot run without it.";
            return null;
        }

        // ==== Load / Unload / Update ==============================================================

        internal void Begin() {
            // Only a stored 1 selects the vale sheet; any other stored value falls back to the
            // look sheet.
            _wantVale = PlayerPrefs.GetInt("lab.kits.vale", 1) == 1;
            _view = PlayerPrefs.GetInt("lab.kits.view", 0) == 1 ? 1 : 0;
        }

        // import the proposals and your saves; the first time, the last working copy comes back from the
        // autosave, else a starter opens — nobody stares at an empty bench.
        internal void Enter() {
            // RefreshBaked runs before RefreshFamilies because RefreshFamilies ends in
            // RefreshFlags, which reads _baked. Restore runs only on the first Enter and needs the
            // list, since it looks up the first pick.
            _entered = true;
            _enterAt = Time.realtimeSinceStartup;
            RefreshBaked();
            RefreshFamilies();
            if (!_started) {
                _started = true;
                Restore();
            }
            // Also run here so a problem shows as soon as the station opens, not only after the 2
            // s poll.
            _envProblem = EnvCheck();
            _envAt = Time.realtimeSinceStartup;
            // Reads the GLB state of the family now on the bench, then forces a sheet reload,
            // since files may have changed while the station was away.
            RefreshGen();
            CheckSheets(true);
        }

        /// <summary>
        /// Forced, so the working copy is written even when it matches the last autosave text.
        /// </summary>
        internal void Leave() { Autosave(true); }

        /// <summary>
        /// PollJob and PendingVale run before the early return, so a GENERATE started here still
        /// finishes and the vale handover still happens while another station is shown. The 30 s
        /// autosave is not forced, so it writes only when the canonical text has changed.
        /// </summary>
        internal void Update(float dt, bool active) {
            PollJob();
            PendingVale();
            // Below here: timed work that runs only while this station is entered and active.
            if (!_entered || !active) return;
            _autoT += dt;
            if (_autoT >= 30f) { _autoT = 0f; Autosave(false); }
            _pollT -= dt;
            if (_pollT <= 0f) {
                _pollT = 1f;
                // a sheet another process wrote (a CLI render) is seen without re-entering the station
                if (_job == null) CheckSheets(false);
            }
            if (Time.realtimeSinceStartup - _envAt > 2f) {      // an install under the lab shows up without a re-enter
                _envAt = Time.realtimeSinceStartup;
                _envProblem = EnvCheck();
            }
        }

        /// <summary>
        /// Writes the working copy, asks the runner to stop any running job, and destroys both
        /// sheet textures.
        /// </summary>
        internal void Dispose() {
            Autosave(true);
            if (_job != null) KitRunner.Abort(_job);
            for (int i = 0; i < 2; i++) DropTex(i);
        }

        // ---- the working copy, and reopening where you left off --------------------------------

        private string AutosaveFile() { return Path.Combine(LabPaths.Autosave, "kits.json"); }

        /// <summary>
        /// Writes the working copy's canonical text plus a newline to autosave\kits.json. It does
        /// nothing before a family is on the bench or after the tour has run. Unless forced, it
        /// skips when the text equals _autoText. _autoText changes only after a successful write,
        /// so a failed write is tried again at the next 30 s tick.
        /// </summary>
        internal void Autosave(bool force) {
            if (!_started || _tourRun) return;
            string now = Canon();
            if (!force && now == _autoText) return;
            try {
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(AutosaveFile(), LabDisk.Utf8.GetBytes(now + '\n'));
                _autoText = now;
            } catch (Exception e) { Debug.LogWarning("[LAB] kits autosave: " + LabText.Ascii(e.Message)); }
        }

        /// <summary>
        /// Brings back the autosaved working copy. If the file is missing or fails to parse, it
        /// opens FirstPick, else the first readable starter, else a new family. Enter calls it
        /// after the list is read, so Find and Fork can see the families on disk.
        /// </summary>
        private void Restore() {
            try {
                string file = AutosaveFile();
                if (File.Exists(file)) {
                    string why;
                    // A null result from Parse falls through to the starter below; the reason in
                    // why is not shown.
                    KitParams p = KitParams.Parse(LabDisk.Decode(File.ReadAllBytes(file)), null, out why);
                    if (p != null) {
                        // An unusable id gets a free "look-N" id, so the copy still has a name to
                        // save under.
                        if (!DeedCatalogue.ValidId(p.Id)) p.Id = FreeId("look", 1);
                        _p = p;
                        // Marks this text as already on disk, so the next timed autosave does not
                        // rewrite the same bytes.
                        _autoText = p.Canon();
                        AfterLoad();
                        // a baked family is forever: reopening a working copy on it (or on a starter) turns
                        // the work into a NEW family instead of writing the locked one.
                        Fork(true);
                        // The autosave's own write time is shown, so the user can tell which
                        // session the copy comes from.
                        _app.Say("KITS: your last working copy '" + _p.Id + "' is back (autosave of "
                                 + File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")", false);
                        return;
                    }
                }
            } catch (Exception e) { Debug.LogWarning("[LAB] kits restore: " + LabText.Ascii(e.Message)); }
            // the first pick, else the first starter that reads
            Family first = Find(FirstPick);
            // A missing or unreadable first pick is replaced by the first readable starter in list
            // order (starters sort first, by id).
            if (first == null || first.P == null) {
                first = null;
                foreach (Family f in _fams) if (f.Starter && f.P != null) { first = f; break; }
            }
            if (first != null) Open(first);
            else NewFamily();
        }

        // ==== the families on disk ================================================================

        private void RefreshFamilies() {
            // Scans the starters, then the user's folder. A user file with a starter's id replaces
            // that starter's entry, so the family is listed once, as the user's (Starter false).
            // Example: StyleLab\kits\tidelight.json hides the starter tidelight. The sort then
            // puts starters first, each group by ordinal id.
            List<Family> all = new List<Family>();
            ScanDir(StartersDir, true, all);
            List<Family> mine = new List<Family>();
            ScanDir(LabKitFiles.ParamsDir, false, mine);
            foreach (Family f in mine) {
                int prior = all.FindIndex(x => x.Id == f.Id);
                if (prior >= 0) all.RemoveAt(prior);     // yours of the same id replace the starter proposal
                all.Add(f);
            }
            all.Sort(delegate (Family a, Family b) {
                if (a.Starter != b.Starter) return a.Starter ? -1 : 1;
                return string.CompareOrdinal(a.Id, b.Id);
            });
            _fams = all;
            RefreshFlags();
        }

        /// <summary>
        /// Adds one entry per *.json in the folder. A missing folder adds nothing. If listing
        /// throws, the error is logged and the entries added so far stay.
        /// </summary>
        private static void ScanDir(string dir, bool starter, List<Family> into) {
            try {
                if (!Directory.Exists(dir)) return;
                foreach (string file in Directory.GetFiles(dir, "*.json")) into.Add(ReadFamily(file, starter));
            } catch (Exception e) { Debug.LogWarning("[LAB] kits list " + LabText.Ascii(dir) + ": " + LabText.Ascii(e.Message)); }
        }

        /// <summary>
        /// Never throws; it always returns an entry. The id is the file name without ".json". A
        /// name that is not a valid id, a parse failure or an I/O error leaves P null with Why set.
        /// A readable file whose own id differs gets a note, and its id is overwritten with the
        /// file name.
        /// </summary>
        private static Family ReadFamily(string path, bool starter) {
            Family f = new Family { Path = path, Starter = starter, Id = Path.GetFileNameWithoutExtension(path) };
            f.Label = f.Id;
            try {
                f.Time = File.GetLastWriteTime(path);
                if (!DeedCatalogue.ValidId(f.Id)) {
                    // Checked before reading the file, so a badly named file's contents are never
                    // parsed.
                    f.Why = "the file name is not a family id (a-z, 0-9 and '-', 1 to 24 characters, not a reserved word)";
                    return f;
                }
                string why;
                // f.Notes is handed to Parse so its notes are listed with the family.
                KitParams p = KitParams.Parse(LabDisk.Decode(File.ReadAllBytes(path)), f.Notes, out why);
                if (p == null) { f.Why = why; return f; }
                // the file name is the id the filesystem and the catalogue sort by: it wins the stem
                if (p.Id.Length > 0 && p.Id != f.Id) f.Notes.Add("the file says id '" + p.Id + "' -- the file name wins");
                p.Id = f.Id;
                f.P = p;
                // An empty label shows the id in capitals, e.g. id "tidelight" gives label
                // "TIDELIGHT".
                f.Label = p.Label.Length > 0 ? p.Label : f.Id.ToUpperInvariant();
                // Taken after the id was overwritten, so this text is the one the bench compares
                // with.
                f.Canon = p.Canon();
            } catch (Exception e) { f.Why = "unreadable: " + LabText.Ascii(e.Message); }
            return f;
        }

        /// <summary>
        /// Reloads the baked ids from the catalogue. The set is cleared first, so a failed or null
        /// read leaves it empty with _bakedWarn saying why. Problems from a read that succeeded are
        /// joined with " | ".
        /// </summary>
        private void RefreshBaked() {
            _baked.Clear();
            _bakedWarn = "";
            try {
                List<string> problems = new List<string>();
                Catalogue c = LabPublish.Read(problems);
                if (c != null) foreach (KitRow k in c.Kits) _baked.Add(k.Id);
                if (problems.Count > 0) _bakedWarn = "the catalogue: " + string.Join(" | ", problems.ToArray());
            } catch (Exception e) { _bakedWarn = "the catalogue did not read: " + LabText.Ascii(e.Message); }
        }

        /// <summary>
        /// Sets Baked and Glb on every listed family. An exception while checking the file counts
        /// as no GLB.
        /// </summary>
        private void RefreshFlags() {
            foreach (Family f in _fams) {
                f.Baked = _baked.Contains(f.Id);
                try { f.Glb = File.Exists(OutGlb(f.Id)); } catch { f.Glb = false; }
            }
        }

        /// <summary>
        /// Linear search by exact id; null or empty gives null.
        /// </summary>
        private Family Find(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (Family f in _fams) if (f.Id == id) return f;
            return null;
        }

        /// <summary>
        /// Accepts null and gives false.
        /// </summary>
        private bool IsBaked(string id) { return id != null && _baked.Contains(id); }

        // a starter proposal and a baked id are READ-ONLY to the family studio. Editing one forks a NEW family.
        private bool IsLocked(string id) {
            // A user file that took over a starter's id is not a starter here, so it is locked
            // only if that id is also baked.
            Family f = Find(id);
            return (f != null && f.Starter) || IsBaked(id);
        }

        /// <summary>
        /// Cuts s to its first n characters; a shorter string comes back as it is.
        /// </summary>
        private static string Trunc(string s, int n) { return s.Length > n ? s.Substring(0, n) : s; }

        // a free id '<stem>-N' (at most 24 characters): not taken by a starter, a family of yours, a baked one,
        // or an output already made here.
        private string FreeId(string stem, int first) {
            string s = stem ?? "look";
            int dash = s.LastIndexOf('-');
            // a trailing -N of digits is a COPY suffix: it is dropped, so copies of copies do not chain their
            // numbers (nothing is stripped from a stem that does not end in digits).
            if (dash > 0 && dash < s.Length - 1) {
                bool dig = true;
                for (int i = dash + 1; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') dig = false;
                if (dig) s = s.Substring(0, dash);
            }
            for (int i = first; i < 10000; i++) {
                string tail = "-" + i.ToString(CultureInfo.InvariantCulture);
                // The tail is measured each time, so "-10" leaves one character less of stem than
                // "-9".
                string id = Trunc(s, 24 - tail.Length) + tail;
                bool taken = !DeedCatalogue.ValidId(id) || Find(id) != null || IsBaked(id);
                if (!taken) {
                    try {
                        // Output files count too, so a new family never lands on a GLB or
                        // provenance file left behind by an id that was deleted.
                        taken = File.Exists(OutGlb(id)) || File.Exists(Path.Combine(LabKitFiles.OutDir, id + ".params.json"));
                    } catch { }
                }
                if (!taken) return id;
            }
            // Reached only after 9999 ids (or fewer, from a higher first) were taken: "look-" plus
            // a random five-digit number, with no further checks.
            return "look-" + UnityEngine.Random.Range(10000, 99999).ToString(CultureInfo.InvariantCulture);
        }

        // ==== editing: undo, redo, fork ; done through LabGui.Float, so a typed value that WON'T move the
        // looked-at bytes does not even enter this history

        private string Canon() { return _canon ?? (_canon = _p.Canon()); }

        /// <summary>
        /// Ignores empty text and a repeat of the newest entry; beyond 32 entries the oldest is
        /// dropped.
        /// </summary>
        private void PushUndo(string s) {
            if (string.IsNullOrEmpty(s)) return;
            if (_undo.Count > 0 && _undo[_undo.Count - 1] == s) return;
            _undo.Add(s);
            if (_undo.Count > 32) _undo.RemoveAt(0);
        }

        /// <summary>
        /// Called before a change is applied, so the undo entry holds the state before the edit.
        /// Edits less than 0.45 s apart share one undo step: dragging a slider for two seconds
        /// gives one step, not one per frame. Redo is cleared, and a locked family is forked at its
        /// first change. Callers set _canon to null again after their own change.
        /// </summary>
        private void Touch() {
            float now = Time.realtimeSinceStartup;
            if (now - _lastEditAt > 0.45f) PushUndo(Canon());
            _lastEditAt = now;
            _redo.Clear();
            Fork(false);
            _canon = null;
        }

        // the family on the bench is a starter proposal or a baked one (a baked family is forever): the first
        // change of its knobs, palette or label turns into a NEW working family — a proposal is a template to
        // judge and tune, never to overwrite, and the locked file is never earned back by a rename.
        private void Fork(bool onlyIfChanged) {
            // Only a starter or baked id is forked. With onlyIfChanged, a copy identical to the
            // listed file stays as it is; a baked id that has no file on the list is always
            // forked, since there is nothing to compare. Example: starter "tidelight" labelled
            // "TIDELIGHT" becomes id "tidelight-2" with label "TIDELIGHT 2".
            if (!IsLocked(_p.Id)) return;
            Family cur = Find(_p.Id);
            // Used by Restore, OpenParams and Generate: reopening an unchanged starter keeps its
            // id.
            if (onlyIfChanged && cur != null && cur.Canon == Canon()) return;
            string from = _p.Id;
            string to = FreeId(from, 2);
            string suffix = to.Substring(to.LastIndexOf('-') + 1);
            string was = cur != null && cur.Starter ? "a starter proposal (read-only)" : "BAKED (forever)";
            // The forked-from family's sheets stay on screen until this copy is generated.
            _sheetParent = from;
            _p.Id = to;
            string stem = LabelStem(_p.Label.Length > 0 ? _p.Label : from.ToUpperInvariant());
            // The label is cut so label, space and number fit in 48 characters. A copy of
            // "LOW-JADE 6" (id "low-jade-6") gets id "low-jade-2" and label "LOW-JADE 2".
            _p.Label = Trunc(stem, 48 - suffix.Length - 1) + " " + suffix;
            _canon = null;
            // The id box follows the new id, so SAVE writes the fork rather than trying the locked
            // id.
            _saveId = to;
            _saveErr = null;
            // The fork's own GLB state, usually none, replaces the locked family's.
            RefreshGen();
            _app.Say("KITS: '" + from + "' is " + was + " -- your changes are the new family '" + to
                     + "' (SAVE keeps it)", false);
        }

        // the label minus a trailing ' N' copy number ('LOW-JADE 6' -> 'LOW-JADE'), so a chain of forks does not
        // keep appending its numbers; a label without one is kept whole.
        private static string LabelStem(string label) {
            // sp > 0 keeps a label that starts with a space whole, and sp < Length - 1 needs at
            // least one character after the space.
            int sp = label.LastIndexOf(' ');
            if (sp > 0 && sp < label.Length - 1) {
                bool dig = true;
                for (int i = sp + 1; i < label.Length; i++) if (label[i] < '0' || label[i] > '9') dig = false;
                if (dig) return label.Substring(0, sp);
            }
            return label;
        }

        // ---- open / new / undo / redo ----------------------------------------------------------

        private void AfterLoad() {
            _canon = null;
            // A fresh load starts a new undo step at the first edit rather than joining the last
            // one.
            _lastEditAt = -10f;
            _hexEdit.Clear();
            _pickKey = null;
            _bakeArmed = false;
            _bakeMsg = null;
            _saveErr = null;
            LabGui.ForgetEdits();
            _saveId = _p.Id;
            _loud = null;
            _bakeAuto = _bakeLabel = BakeLabelDefault();
            RefreshGen();
            CheckSheets(true);
        }

        /// <summary>
        /// Reports an unreadable file and changes nothing. Reopening the family already on the
        /// bench, unchanged, does nothing. Otherwise the current state goes to undo, so an open can
        /// be taken back, and the bench works on f.P.Clone(), while f.Canon stays the file's text
        /// for comparing.
        /// </summary>
        private void Open(Family f) {
            if (f == null || f.P == null) { _app.Say("KITS: that family file cannot be read" + (f != null && f.Why != null ? " (" + f.Why + ")" : ""), true); return; }
            if (f.Id == _p.Id && f.Canon == Canon()) return;
            // An empty id means no family has been loaded yet, so there is nothing worth keeping.
            if (_p.Id.Length > 0) PushUndo(Canon());
            _redo.Clear();
            _sheetParent = null;
            _p = f.P.Clone();
            AfterLoad();
            // The message is flagged (the second argument) when the file carried notes, such as an
            // id that disagreed with its file name.
            _app.Say("KITS: opened " + (f.Starter ? "the starter proposal '" : "your family '") + f.Id + "'"
                     + (f.Notes.Count > 0 ? " -- notes: " + string.Join(" | ", f.Notes.ToArray()) : ""), f.Notes.Count > 0);
        }

        /// <summary>
        /// Starts from a default KitParams, so every knob and colour is at the shipped look, under
        /// the first free "look-N" id.
        /// </summary>
        private void NewFamily() {
            if (_p.Id.Length > 0) PushUndo(Canon());
            _redo.Clear();
            _sheetParent = null;
            _p = new KitParams { Id = FreeId("look", 1), Label = "NEW LOOK" };
            AfterLoad();
            _app.Say("KITS: a new family '" + _p.Id + "' (the shipped look -- change anything, GENERATE)", false);
        }

        /// <summary>
        /// Pops the newest undo text and parses it. If it does not parse, the step is used up and
        /// nothing else changes. Otherwise the current state goes to redo (capped at 32) and the
        /// parsed state is loaded through AfterLoad.
        /// </summary>
        private void Undo() {
            if (_undo.Count == 0) { _app.Say("KITS: nothing to undo", false); return; }
            string back = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            string why;
            KitParams p = KitParams.Parse(back, null, out why);
            if (p == null) return;
            _redo.Add(Canon());
            if (_redo.Count > 32) _redo.RemoveAt(0);
            _p = p;
            AfterLoad();
            _app.Say("KITS: undone (" + _undo.Count + " more steps)", false);
        }

        /// <summary>
        /// Mirror of Undo: the redo text comes back and the current state goes to undo.
        /// </summary>
        private void Redo() {
            if (_redo.Count == 0) { _app.Say("KITS: nothing to redo", false); return; }
            string back = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            string why;
            KitParams p = KitParams.Parse(back, null, out why);
            if (p == null) return;
            PushUndo(Canon());
            _p = p;
            AfterLoad();
            _app.Say("KITS: redone", false);
        }

        // ---- save / bake -----------------------------------------------------------------------

        private string SaveBlock(string id) {
            if (!DeedCatalogue.ValidId(id)) return "an id is a-z, 0-9 and '-' (1 to 24 characters) and not a reserved word";
            Family at = Find(id);
            if (at != null && at.Starter) return "'" + id + "' is a starter proposal (read-only) -- pick another id";
            if (IsBaked(id)) return "'" + id + "' is BAKED -- a baked family is forever; pick another id";
            if (at != null && id != _p.Id) return "'" + id + "' is another family of yours -- open it from the list, or pick another id";
            return null;
        }

        // write StyleLab\kits\<id>.json (canonical, through a temp file). A different id writes ANOTHER family
        // (the old file stays where it was).
        private bool SaveAs(string typed, bool say = true) {
            string id = (typed ?? "").Trim().ToLowerInvariant();
            string why = SaveBlock(id);
            if (why != null) { _saveErr = why; if (say) _app.Say("KITS: not saved -- " + why, true); return false; }
            KitParams p = _p.Clone();
            p.Id = id;
            // An empty label is saved as the id in capitals.
            if (p.Label.Length == 0) p.Label = id.ToUpperInvariant();
            try {
                Directory.CreateDirectory(LabKitFiles.ParamsDir);
                WriteAtomic(Path.Combine(LabKitFiles.ParamsDir, id + ".json"), LabDisk.Utf8.GetBytes(p.Canon() + '\n'));
            } catch (Exception e) {
                _saveErr = "the file did not write: " + LabText.Ascii(e.Message);
                if (say) _app.Say("KITS: not saved -- " + LabText.Ascii(e.Message), true);
                return false;
            }
            // Also true when the label was empty and was filled in above.
            if (id != _p.Id || p.Label != _p.Label) {     // an id change is a real edit (the old file stays)
                PushUndo(Canon());
                _redo.Clear();
                _sheetParent = id != _p.Id ? _p.Id : _sheetParent;
            }
            _p = p;
            _canon = null;
            _saveErr = null;
            _saveId = id;
            // The list is re-read first, so Find sees the new file before the GLB state and sheets
            // are looked up.
            RefreshFamilies();
            RefreshGen();
            CheckSheets(true);
            if (say) _app.Say("KITS: saved '" + id + "' (StyleLab\\kits\\" + id + ".json)", false);
            return true;
        }

        /// <summary>
        /// The whole bytes are written to &lt;path&gt;.tmp first, then copied over the target with
        /// overwrite, then the temp file is deleted. An exception at any step goes to the caller.
        /// </summary>
        private static void WriteAtomic(string path, byte[] bytes) {
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Copy(tmp, path, true);    // overwrite (Replace needs the target present)
            File.Delete(tmp);
        }

        // ==== the bench: the station bar's save / open / delete / bake doors ======================

        private void Guard(Action open) {
            IBench bench = this;
            if (bench.BenchUnsaved > 0 && _app.Bench != null) {
                _app.Bench.AskUnsaved(bench, open, null);
                return;
            }
            open();
        }

        /// <summary>
        /// For bench calls made before the station was first entered: it marks the station started
        /// and reads the lists, but does not restore the autosave.
        /// </summary>
        private void EnsureStarted() {
            if (_started) return;
            _started = true;
            RefreshBaked();
            RefreshFamilies();
        }

        // a starter or a baked family on the bench has nothing to lose: a change forks it into a new one.
        private bool Unsaved() {
            if (!_started) return false;
            Family f = Find(_p.Id);
            if (f == null) return true;
            if (f.Starter || IsBaked(_p.Id)) return false;
            return f.Canon != Canon();
        }

        string IBench.BenchTitle { get { return "KIT FAMILY"; } }
        string IBench.BenchKind { get { return "kit"; } }
        /// <summary>
        /// Empty until a family is on the bench.
        /// </summary>
        string IBench.BenchName { get { return _started ? _p.Id : ""; } }
        int IBench.BenchUnsaved { get { return Unsaved() ? 1 : 0; } }

        /// <summary>
        /// Re-reads the catalogue at most every 2 s of unscaled time and returns the cached text in
        /// between. A null catalogue shows "kits ?".
        /// </summary>
        string IBench.InGame {
            get {
                float now = Time.unscaledTime;
                if (now - _inGameAt > 2f) {
                    _inGameAt = now;
                    Catalogue c = LabPublish.Read(new List<string>());
                    _inGame = c == null ? "kits ?" : "kits " + c.Kits.Count + " baked";
                }
                return _inGame;
            }
        }

        bool IBench.BenchSave(out string msg) {
            // Refused rather than saving the empty KitParams the station holds before it starts.
            if (!_started) { msg = "NOT SAVED: the KITS station has not opened a family yet"; return false; }
            return SaveVia(_p.Id, out msg);
        }

        /// <summary>
        /// Returns true when the name is listed, baked, or already has a params file. The id is
        /// trimmed and lowercased as SaveAs would do it. An I/O exception reads as false.
        /// </summary>
        bool IBench.BenchExists(string name) {
            string id = (name ?? "").Trim().ToLowerInvariant();
            if (id.Length == 0) return false;
            // Lists the files when the station has not started, so a name can be checked from the
            // bar first.
            if (!_started) RefreshFamilies();
            try {
                return Find(id) != null || IsBaked(id) || File.Exists(Path.Combine(LabKitFiles.ParamsDir, id + ".json"));
            } catch { return false; }
        }

        /// <summary>
        /// Saves under the bar's name through SaveAs, so SaveBlock decides which ids are refused.
        /// </summary>
        bool IBench.BenchSaveAs(string name, bool replace, out string msg) {
            if (!_started) { msg = "NOT SAVED: the KITS station has not opened a family yet"; return false; }
            return SaveVia(name, out msg);
        }

        /// <summary>
        /// Saves quietly and turns the result into the bar's message: the file path on success,
        /// otherwise _saveErr.
        /// </summary>
        private bool SaveVia(string id, out string msg) {
            if (SaveAs(id, false)) {
                msg = "saved kit family '" + _p.Id + "' -> " + Path.Combine(LabKitFiles.ParamsDir, _p.Id + ".json");
                return true;
            }
            msg = "NOT SAVED: " + (_saveErr ?? "the family could not be saved");
            return false;
        }

        /// <summary>
        /// One row per listed family plus, if present, the autosave file. Starters get an empty
        /// DeleteName. Each row's note shows "working", GLB and BAKED marks, then either the write
        /// time or why the file cannot be read.
        /// </summary>
        void IBench.BenchList(List<BenchFile> into) {
            if (!_started) { RefreshBaked(); RefreshFamilies(); }
            foreach (Family f in _fams) {
                string note = (f.Id == _p.Id && _started ? "working  " : "") + (f.Glb ? "GLB  " : "") + (f.Baked ? "BAKED (forever)  " : "")
                              + (f.P == null ? "NOT READABLE: " + f.Why : f.Time.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture));
                into.Add(new BenchFile {
                    Group = f.Starter ? "THE STARTERS (read-only proposals: a change makes your own copy)" : "YOUR FAMILIES (StyleLab\\kits)",
                    Label = f.Label + "  (" + f.Id + ")",
                    Note = note,
                    Path = f.Path,
                    Time = f.Time,
                    Tag = f,
                    DeleteName = f.Starter ? "" : f.Id
                });
            }
            // Tagged with the string "auto", so BenchOpen reopens it through OpenParams.
            string auto = AutosaveFile();
            if (File.Exists(auto)) {
                into.Add(new BenchFile {
                    Group = "THE AUTOSAVE",
                    Label = "kits.json",
                    Note = File.GetLastWriteTime(auto).ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) + "  (the last working copy)",
                    Path = auto,
                    Time = File.GetLastWriteTime(auto),
                    Tag = "auto"
                });
            }
        }

        /// <summary>
        /// A row tagged with a Family opens through Open, and an unreadable one is refused. Any
        /// other row, namely the autosave, is read from its path through OpenParams.
        /// </summary>
        bool IBench.BenchOpen(BenchFile f, out string msg) {
            EnsureStarted();
            Family fam = f != null ? f.Tag as Family : null;
            if (fam != null) {
                if (fam.P == null) {
                    msg = "NOT OPENED: '" + fam.Id + "' cannot be read" + (fam.Why != null ? " (" + fam.Why + ")" : "");
                    return false;
                }
                Open(fam);
                msg = "opened " + (fam.Starter ? "the starter proposal '" + fam.Id + "' (read-only: a change makes your own copy)"
                                               : "your family '" + fam.Id + "' -- SAVE writes onto it");
                return true;
            }
            return OpenParams(f != null ? f.Path : "", "the autosave", out msg);
        }

        bool IBench.BenchOpenPath(string path, out string msg) {
            EnsureStarted();
            // Trims spaces and surrounding quotes, since a pasted path often carries them.
            path = (path ?? "").Trim().Trim('"');
            return OpenParams(path, Path.GetFileName(path), out msg);
        }

        /// <summary>
        /// Opens any params file by path. The file must be 1 to 1048576 bytes and parse as kit
        /// params. An invalid id is replaced with a free "look-N" id. The current state goes to
        /// undo, and Fork(true) turns a changed copy of a locked id into a new family.
        /// </summary>
        private bool OpenParams(string path, string what, out string msg) {
            string text;
            try {
                if (!File.Exists(path)) { msg = "NOT OPENED: no file at " + path; return false; }
                FileInfo fi = new FileInfo(path);
                if (fi.Length <= 0L || fi.Length > 1048576L) { msg = "NOT OPENED: the file is " + fi.Length + " bytes"; return false; }
                text = LabDisk.Decode(File.ReadAllBytes(path));
            } catch (Exception e) {
                msg = "NOT OPENED: " + LabText.Ascii(e.Message);
                return false;
            }
            string why;
            KitParams p = KitParams.Parse(text, null, out why);
            if (p == null) { msg = "NOT OPENED: it does not read as a kit family's params: " + why; return false; }
            if (!DeedCatalogue.ValidId(p.Id)) p.Id = FreeId("look", 1);
            if (_p.Id.Length > 0) PushUndo(Canon());
            _redo.Clear();
            _sheetParent = null;
            _p = p;
            AfterLoad();
            Fork(true);
            msg = "opened " + what + " as the family '" + _p.Id + "'";
            return true;
        }

        /// <summary>
        /// The deleted file may have been the working family's or a baked one's, so the lists and
        /// the GLB state are re-read.
        /// </summary>
        void IBench.BenchDeleted(string name) {
            _saveErr = null;
            RefreshBaked();
            RefreshFamilies();
            if (_started) RefreshGen();
        }

        string IBench.PreviewVerb { get { return null; } }

        bool IBench.BenchPreview(out string msg) {
            msg = "a KIT FAMILY has no phone preview of its own -- SEE IT IN THE VALE, then the vale's PREVIEW ON PHONE (it carries the family's GLB)";
            return false;
        }

        string IBench.BakeVerb { get { return "BAKE THE KIT"; } }

        string IBench.BakeBlock() {
            if (!_started) return "the KITS station has not opened a family yet";
            return BakeBlock();
        }

        /// <summary>
        /// Records KitKey() at the moment the bar describes the bake, so BenchBake can refuse if
        /// anything changed before the second click.
        /// </summary>
        string IBench.BakeWhat() {
            _armedKit = KitKey();
            return "BAKE puts the kit family '" + _p.Id + "' ('" + (_bakeLabel ?? "").Trim() + "') into the next build FOREVER -- the GLB made here ("
                   + _glbInfo + "); a different look needs a different id";
        }

        bool IBench.BenchBake(out string msg) {
            // Example: the label edited between the two clicks changes the key, so this click
            // disarms and nothing is baked.
            if (_armedKit != KitKey()) {
                _armedKit = null;
                _bakeArmed = false;
                msg = "NOT BAKED: the family or its label changed after the first click -- click BAKE again (twice)";
                _bakeMsg = msg;
                _bakeOk = false;
                return false;
            }
            _armedKit = null;
            return Bake(out msg);
        }

        // what the first BAKE click armed: the id, the label, the settings and the GLB it would ship
        private string KitKey() {
            // Joins the id, the trimmed bake label, the whole canonical text and the GLB's size,
            // md5 and time with '|'. A change to any of them changes the key.
            return _p.Id + "|" + (_bakeLabel ?? "").Trim() + "|" + Canon() + "|" + _glbInfo;
        }

        // ==== GENERATE ============================================================================

        private void RefreshGen() {
            // Clears every GLB fact first, so an invalid id, or a throw part way through, leaves
            // "no GLB" rather than the previous family's facts.
            _prov = null; _glbInfo = ""; _glbElsewhere = null; _glbOut = false; _glbAny = false;
            string id = _p.Id;
            if (!DeedCatalogue.ValidId(id)) return;
            try {
                string glb = OutGlb(id);
                _glbOut = File.Exists(glb);
                if (_glbOut) {
                    FileInfo fi = new FileInfo(glb);
                    // Reads the whole GLB to show its md5, each time RefreshGen runs.
                    _glbInfo = fi.Length.ToString("N0", CultureInfo.InvariantCulture) + " bytes  md5 "
                               + LabText.Short(DeedCatalogue.Md5Hex(File.ReadAllBytes(glb)))
                               + "  made " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                    string prov = Path.Combine(LabKitFiles.OutDir, id + ".params.json");
                    if (File.Exists(prov)) {
                        string why;
                        KitParams pp = KitParams.Parse(LabDisk.Decode(File.ReadAllBytes(prov)), null, out why);
                        // The gen key of the params that made this GLB; GenState compares it with
                        // the working copy's.
                        if (pp != null) _prov = pp.GenKey();
                    }
                }
                // LabKitFiles.FamilyGlb also looks beyond out\; a GLB found only there still
                // enables SEE IT IN THE VALE.
                string where = LabKitFiles.FamilyGlb(id);     // out\ first, then the next build's own folder
                _glbAny = where != null;
                if (!_glbOut && where != null)
                    _glbElsewhere = where.StartsWith(LabKitFiles.Shipped, StringComparison.OrdinalIgnoreCase)
                        ? "the next build's kits folder" : "the staging folder";
            } catch (Exception e) { Debug.LogWarning("[LAB] kits files: " + LabText.Ascii(e.Message)); }
            // Runs even after a throw, so the list's GLB marks are kept up to date.
            RefreshFlags();
        }

        /// <summary>
        /// The full text goes to the red box; only the text before the first newline goes to the
        /// status bar.
        /// </summary>
        private void Loud(string text) {
            _loud = text;
            int nl = text.IndexOf('\n');
            _app.Say("KITS: " + (nl > 0 ? text.Substring(0, nl) : text), true);
        }

        private void Generate() { Generate(false); }
        private void QuickLook() { Generate(true); }

        /// <summary>
        /// Refuses while a job runs or a required file is missing. A locked id is forked first. A
        /// family not on the list is saved, but an existing family with unsaved edits is not: the
        /// job carries the working canonical text itself. The text is written to the job's work
        /// file before KitRunner starts.
        /// </summary>
        private void Generate(bool lookOnly) {
            if (_job != null) { _app.Say("KITS: a GENERATE is already running -- wait for it, or CANCEL it", true); return; }
            _envProblem = EnvCheck();
            if (_envProblem != null) { Loud(_envProblem); return; }
            // Done before the id is read, so a starter or baked id is never the one generated.
            Fork(true);      // a baked or proposed id turns into a new family on GENERATE too
            string id = _p.Id;
            if (!DeedCatalogue.ValidId(id)) { Loud("this family has no usable id -- type one in FAMILIES and SAVE it"); return; }
            // Find is null only for a family never saved. SaveAs shows its own message too, and
            // the red box gives the reason.
            if (Find(id) == null && !SaveAs(id)) { Loud("the family could not be saved, so it cannot be generated: " + _saveErr); return; }
            KitJob job = new KitJob {
                Id = id, Exe = BlenderExe, Script = Script,
                BaseGlb = File.Exists(BaseGlb) ? BaseGlb : "",
                OutDir = LabKitFiles.OutDir,
                ParamsText = Canon(),          // the exact canon bytes
                WantVale = _wantVale, LookOnly = lookOnly
            };
            // Called before job.WorkFile is used for the write below.
            job.Prepare();
            try {
                // a re-generate never blanks the picture being shown: the sheets are REPLACED only when the new
                // ones land (CheckSheet).
                Directory.CreateDirectory(LabKitFiles.OutDir);
                WriteAtomic(job.WorkFile, LabDisk.Utf8.GetBytes(job.ParamsText));
            } catch (Exception e) {
                Loud("the params file for Blender did not write: " + LabText.Ascii(e.Message));
                return;
            }
            _job = job;
            // Makes the first PollJob of this run copy its log.
            _logSeen = -1;
            _logText = "";
            // Lets this run's ready sheets load as soon as they land.
            _lookTaken = false;
            _valeTaken = false;
            _loud = null;
            KitRunner.Start(job);
            _app.Say(lookOnly
                ? "KITS: QUICK LOOK '" + id + "' started -- Blender headless draws the look sheet (about 6 s, no GLB)"
                : "KITS: GENERATE '" + id + "' started -- Blender headless: export, look" + (job.WantVale ? ", vale" : "")
                  + " (about " + (job.WantVale ? 20 : 12) + " s)", false);
        }

        /// <summary>
        /// Only asks the runner to stop. _job stays set until the job reports Done and FinishJob
        /// clears it.
        /// </summary>
        private void Cancel() {
            if (_job == null) return;
            KitRunner.Abort(_job);
            _app.Say("KITS: cancelling ...", true);
        }

        /// <summary>
        /// Runs every frame while a job is set. Events starting with "! " are shown as errors
        /// without that prefix. The log is copied only when its version changes, and the scroll
        /// jumps to the end. Each sheet is loaded once, as soon as its ready flag goes up, and only
        /// while the job's id is still the family on the bench.
        /// </summary>
        private void PollJob() {
            KitJob j = _job;
            if (j == null) return;
            foreach (string e in j.TakeEvents()) {
                bool bad = e.StartsWith("! ", StringComparison.Ordinal);
                _app.Say("KITS: " + (bad ? e.Substring(2) : e), bad);
            }
            if (j.LogVersion != _logSeen) {
                _logSeen = j.LogVersion;
                _logText = string.Join("\n", j.LogCopy());
                // A value past any real log height, so the scroll view pins to the bottom.
                _logScroll.y = 100000f;
            }
            if (j.LookReady && !_lookTaken) { _lookTaken = true; if (j.Id == _p.Id) CheckSheet(0, true); }
            if (j.ValeReady && !_valeTaken) { _valeTaken = true; if (j.Id == _p.Id) CheckSheet(1, true); }
            // FinishJob clears _job, so no later poll sees this job again.
            if (j.Done) FinishJob(j);
        }

        /// <summary>
        /// Clears the running job and drains its last events. The fit rows are taken sorted worst
        /// first. For a full run, the cache entry of the family is forgotten, so the next look at
        /// it reads the new file. The outcome is reported in priority order: cancelled, failed (the
        /// red box), look only, success. Sheets reload only if the job's family is still on the
        /// bench.
        /// </summary>
        private void FinishJob(KitJob j) {
            _job = null;
            _last = j;
            foreach (string e in j.TakeEvents()) {
                bool bad = e.StartsWith("! ", StringComparison.Ordinal);
                _app.Say("KITS: " + (bad ? e.Substring(2) : e), bad);
            }
            _logText = string.Join("\n", j.LogCopy());
            _rows = j.RowsCopy();
            _rows.Sort(delegate (FitRow a, FitRow b) { return b.Worst.CompareTo(a.Worst); });   // nearest the limit first
            _rowsFor = j.Id;
            if (!j.LookOnly) LabKitCache.Forget(j.Id);              // the next look is OF the file this run wrote
            // Another family's run only updates the list's marks; the bench's own GLB facts stay.
            if (_p.Id == j.Id) RefreshGen(); else RefreshFlags();
            if (j.Cancelled)      { _loud = null; _app.Say("KITS: GENERATE cancelled -- the last good GLB (if any) is untouched", true); }
            else if (j.Fail != null) { _loud = LoudFor(j); _app.Say("KITS: " + FirstLine(_loud), true); }
            else if (j.LookOnly)  { _loud = null; _app.Say("KITS: the look sheet of '" + j.Id + "' is redrawn (no GLB was made -- GENERATE makes it)", false); }
            else                  { _loud = null; _app.Say("KITS: '" + j.Id + "' is generated" + GlbTail(j.GlbLine) + " -- SEE IT IN THE VALE, or BAKE it", false); }
            if (_p.Id == j.Id) { CheckSheet(0, true); CheckSheet(1, true); }
        }

        /// <summary>
        /// Returns the text before the first newline. A string that starts with a newline, or has
        /// none, comes back whole, and null gives "".
        /// </summary>
        private static string FirstLine(string s) { if (s == null) return ""; int nl = s.IndexOf('\n'); return nl > 0 ? s.Substring(0, nl) : s; }

        // the GLB line -> the facts worth keeping on screen ('GLB ok id=look bytes=180068 md5=ab6e...' -> ...)
        private static string GlbTail(string glbLine) {
            // Example: "GLB ok id=look bytes=180068 md5=ab6e..." gives " (180068 bytes, md5 <short
            // md5>)". A line missing either part, or with " md5=" before " bytes=", gives "".
            if (string.IsNullOrEmpty(glbLine)) return "";
            int b = glbLine.LastIndexOf(" bytes=", StringComparison.Ordinal), m = glbLine.LastIndexOf(" md5=", StringComparison.Ordinal);
            if (b < 0 || m < b) return "";
            string md = glbLine.Substring(m + 5).Trim();
            return " (" + glbLine.Substring(b + 7, m - b - 7) + " bytes, md5 " + LabText.Short(md) + ")";
        }

        // the red gate box, plainly: which pieces failed, by how much, and the truth about NOTHING being written.
        private static string LoudFor(KitJob j) {
            // A gate failure lists the failing pieces worst first, shows up to five with their
            // radius and height drift, and gives a hint and the tool's last two lines. Any other
            // failure shows the job's Fail text as it is.
            StringBuilder sb = new StringBuilder();
            if (j.GateFail) {
                List<FitRow> bad = new List<FitRow>();
                foreach (FitRow r in j.RowsCopy()) if (!r.Ok) bad.Add(r);
                bad.Sort(delegate (FitRow a, FitRow b) { return b.Worst.CompareTo(a.Worst); });
                sb.Append(j.LookOnly ? "THE FOOTPRINT GATE WOULD FAIL -- " : "THE FOOTPRINT GATE FAILED -- ")
                  .Append(bad.Count).Append(bad.Count == 1 ? " piece" : " pieces")
                  .Append(" drift past +-12% of the shipped piece, so ")
                  .Append(j.LookOnly ? "GENERATE would write NOTHING." : "NOTHING WAS WRITTEN.").Append(" The look sheet shows them in red.");
                for (int i = 0; i < bad.Count && i < 5; i++) {
                    sb.Append('\n').Append(bad[i].Name).Append("  radius ").Append(Pct(bad[i].Rxz)).Append("  height ").Append(Pct(bad[i].Top));
                }
                if (bad.Count > 5) sb.Append("\n... and ").Append(bad.Count - 5).Append(" more");
                sb.Append("\nPull height / width back toward 1, or glow / jitter toward 1 (the glow pieces drift when those are far from 1).");
                // The tool's last two lines are added only when its text has at least three lines.
                string[] lines = (j.Fail ?? "").Split('\n');
                if (lines.Length >= 3) sb.Append("\nthe tool said:\n").Append(lines[lines.Length - 2]).Append('\n').Append(lines[lines.Length - 1]);
            } else sb.Append(j.Fail);
            return sb.ToString();
        }

        /// <summary>
        /// One decimal with an explicit sign: 3.2 gives "+3.2%", -1.5 gives "-1.5%", and 0 gives
        /// "+0.0%".
        /// </summary>
        private static string Pct(double v) { return (v >= 0 ? "+" : "") + v.ToString("0.0", CultureInfo.InvariantCulture) + "%"; }

        // ==== the sheets ==========================================================================

        // the sheet of ONE family: out\<id>-look.png / -vale.png, else the generator's own proposal sheet in
        // StyleLab\logs\kits (a starter that was not generated here yet), else the parent's.
        private string FindSheet(int view, out string owner) {
            // Looks in this order: the working id in out\, then in logs\kits, then the parent id
            // in the same two places. owner names the id whose file was found; when none is found,
            // both the path and owner are null.
            string suffix = view == 0 ? "-look.png" : "-vale.png";
            string[] ids = { _p.Id, _sheetParent };
            foreach (string id in ids) {
                owner = id;
                // _sheetParent is null except after a fork or save-as, so this skips it.
                if (string.IsNullOrEmpty(id)) continue;
                try {
                    string a = Path.Combine(LabKitFiles.OutDir, id + suffix);
                    if (File.Exists(a)) return a;
                    string b = Path.Combine(LogsDir, id + suffix);
                    if (File.Exists(b)) return b;
                } catch { }
            }
            owner = null;
            return null;
        }

        /// <summary>
        /// Checks only the view on screen and any view that already holds a texture, so a sheet
        /// that was never opened is not loaded in the background.
        /// </summary>
        private void CheckSheets(bool force) {
            for (int v = 0; v < 2; v++) if (v == _view || _tex[v] != null) CheckSheet(v, force);
        }

        /// <summary>
        /// No file: the texture is dropped and the error cleared. With force false, the same path
        /// with the same write time does nothing. A file that fails to load keeps the previous
        /// texture and sets the error, so a failed reload does not blank the picture.
        /// </summary>
        private void CheckSheet(int v, bool force) {
            string owner;
            string path = FindSheet(v, out owner);
            if (path == null) { DropTex(v); _sheetErr[v] = null; return; }
            long stamp = 0;
            // A write time that cannot be read counts as 0; that file then skips reloads only
            // while its texture is held.
            try { stamp = File.GetLastWriteTimeUtc(path).Ticks; } catch { }
            if (!force && _tex[v] != null && _texPath[v] == path && _texStamp[v] == stamp) return;
            try {
                Texture2D t = LoadTexture(File.ReadAllBytes(path), Path.GetFileName(path));
                if (t == null) { _sheetErr[v] = "the picture did not load: " + path; return; }
                // Measured before the old texture is destroyed; it decides below whether the view
                // keeps its zoom.
                bool sameSize = _tex[v] != null && _tex[v].width == t.width && _tex[v].height == t.height;
                DropTex(v);
                _tex[v] = t;
                _texPath[v] = path;
                _texStamp[v] = stamp;
                _texOwner[v] = owner;
                _sheetErr[v] = null;
                // A sheet from out\ is described as made here; one from logs\kits as the
                // generator's proposal sheet.
                bool own = path.StartsWith(LabKitFiles.OutDir, StringComparison.OrdinalIgnoreCase);
                _texInfo[v] = "'" + owner + "'  " + (own ? "made here " : "the generator's own proposal sheet (logs\\kits) ")
                              + File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                              + "   " + t.width + " x " + t.height;
                // A reloaded sheet of the same size keeps the user's zoom and pan; a new size
                // starts fitted.
                if (!sameSize && v == _view) { _zoom = 0f; _pan = Vector2.zero; }   // a new picture starts fitted
            } catch (Exception e) { _sheetErr[v] = "the picture did not load: " + LabText.Ascii(e.Message); }
        }

        /// <summary>
        /// The textures are created with HideAndDontSave, so they have to be destroyed by hand.
        /// Every slot is reset so the next check loads afresh.
        /// </summary>
        private void DropTex(int v) {
            if (_tex[v] != null) UnityEngine.Object.Destroy(_tex[v]);
            _tex[v] = null; _texPath[v] = null; _texOwner[v] = null; _texStamp[v] = 0;
        }

        /// <summary>
        /// LoadImage resizes the 4x4 texture to the picture and keeps its pixels readable (false),
        /// so they can be copied. Apply(true, true) builds the mip chain and then makes the texture
        /// non-readable. Returns null, with nothing left behind, when the bytes are not an image.
        /// </summary>
        private static Texture2D LoadTexture(byte[] bytes, string name) {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, true) { name = name, hideFlags = HideFlags.HideAndDontSave };
            if (!t.LoadImage(bytes, false)) { UnityEngine.Object.Destroy(t); return null; }
            // a picture that came back without mips is copied into a mipmapped texture, so it stays smooth
            // when zoomed out.
            if (t.mipmapCount <= 1) {
                Color32[] px = t.GetPixels32();
                Texture2D u = new Texture2D(t.width, t.height, TextureFormat.RGBA32, true) { name = name, hideFlags = HideFlags.HideAndDontSave };
                u.SetPixels32(px);
                UnityEngine.Object.Destroy(t);
                t = u;
            }
            t.Apply(true, true);
            t.filterMode = FilterMode.Trilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.anisoLevel = 2;
            return t;
        }

        /// <summary>
        /// Clicking the view already shown does nothing. A switch starts fitted, saves the choice
        /// in PlayerPrefs, and loads the sheet if it changed on disk.
        /// </summary>
        private void SetView(int v) {
            if (_view == v) return;
            _view = v;
            _zoom = 0f;
            _pan = Vector2.zero;
            PlayerPrefs.SetInt("lab.kits.view", v);
            CheckSheet(v, false);
        }

        // ==== SEE IT IN THE VALE: the HABITAT station borrows the kit for one farm ================

        private void SeeInVale() {
            // Needs a GLB wherever LabKitFiles.FamilyGlb looks. The cache entry of the family is
            // forgotten, so the vale reads the file anew. A stale GLB is still shown, with a
            // warning. If the HABITAT station is ready, the family is set at once; otherwise
            // PendingVale sets it after the switch.
            string id = _p.Id;
            if (LabKitFiles.FamilyGlb(id) == null) { _app.Say("KITS: '" + id + "' has no GLB yet -- GENERATE it first", true); return; }
            LabKitCache.Forget(id);
            if (GenState() == Gen.Stale) _app.Say("KITS: note -- the GLB is OLDER than your settings (GENERATE again to see them)", true);
            else _app.Say("KITS: the vale now draws '" + id + "'", false);
            if (_app.Habitat != null && _app.Habitat.TourReady) _app.Habitat.SetFamily(id);
            else _valeFamily = id;
            _app.GoTo(StyleLabApp.Station.Habitat);
        }

        // the family handed over once the HABITAT station is the current one
        private void PendingVale() {
            // Runs every Update. The family is handed over exactly once, after the switch has made
            // HABITAT the current station.
            if (_valeFamily == null || _app.Current != StyleLabApp.Station.Habitat || _app.Habitat == null) return;
            string id = _valeFamily;
            _valeFamily = null;
            _app.Habitat.SetFamily(id);
        }

        // ==== BAKE: the family into the next build, pinned by md5 =================================

        private void SyncBakeLabel() {
            // Follows the family label only while the label field is untouched. Once the user
            // types a different label, it stays until AfterLoad resets both fields.
            if (_bakeLabel != _bakeAuto) return;
            _bakeAuto = _bakeLabel = BakeLabelDefault();
        }

        /// <summary>
        /// An unlabelled family bakes under its id in capitals.
        /// </summary>
        private string BakeLabelDefault() { return _p.Label.Length > 0 ? _p.Label : _p.Id.ToUpperInvariant(); }

        /// <summary>
        /// Returns why BAKE cannot run now, or null. The order is: a valid id, not already baked,
        /// no job running, a GLB in out\, that GLB current with the settings, the family saved
        /// exactly as it is, and a good label. Example: after GENERATE, moving one knob makes the
        /// GLB stale and blocks the bake.
        /// </summary>
        private string BakeBlock() {
            string id = _p.Id;
            if (!DeedCatalogue.ValidId(id)) return "this family has no usable id yet";
            if (IsBaked(id)) return "'" + id + "' is already baked -- a baked family is forever (a new look is a new id)";
            if (_job != null) return "a GENERATE is running -- wait for it";
            if (!_glbOut) return "GENERATE it first (the bake ships the GLB made here)";
            if (GenState() != Gen.Current) return "the GLB is OLDER than your settings -- GENERATE again, then bake";
            Family f = Find(id);
            // Compares the saved file's text with the working text, so a GLB made from unsaved
            // knob values cannot be baked.
            if (f == null || f.Canon != Canon()) return "SAVE the family first (FAMILIES tab) -- the baked look must be reproducible from its saved params";
            string label = (_bakeLabel ?? "").Trim();
            if (label.Length == 0 || !KitSpec.GoodLabel(label)) return "the label must be 1 to 48 plain characters";
            return null;
        }

        /// <summary>
        /// Checks BakeBlock again at the moment of the bake, then hands the id, the trimmed label
        /// and out\&lt;id&gt;.glb to LabPublish.BakeKit. Either way it disarms and re-reads the
        /// baked set, so a baked family is locked from then on.
        /// </summary>
        private bool Bake(out string msg) {
            string why = BakeBlock();
            if (why != null) { _bakeMsg = why; _bakeOk = false; _bakeArmed = false; msg = "NOT BAKED: " + why; return false; }
            bool ok = LabPublish.BakeKit(_p.Id, (_bakeLabel ?? "").Trim(), OutGlb(_p.Id), out msg);
            _bakeMsg = msg;
            _bakeOk = ok;
            _bakeArmed = false;
            if (!ok) msg = "NOT BAKED: " + msg;
            RefreshBaked();
            RefreshFlags();
            return ok;
        }

        // ==== the status texts ===================================================================

        private string KindText() {
            // In priority order: a starter, baked, not on the list, on the list with changes,
            // saved.
            Family f = Find(_p.Id);
            if (f != null && f.Starter) return "STARTER proposal (read-only: any change makes your own copy)";
            if (IsBaked(_p.Id)) return "BAKED -- forever (any change makes a new copy)";
            if (f == null) return "NEW -- not saved yet (GENERATE or SAVE keeps it)";
            if (f.Canon != Canon()) return "YOURS -- unsaved changes";
            return "YOURS -- saved";
        }

        private string GenText() {
            // With no GLB in out\, it either asks for GENERATE or names the other folder where one
            // was found.
            switch (GenState()) {
                case Gen.Current: return "current  (" + _glbInfo + ")";
                case Gen.Stale: return "OLDER than these settings -- GENERATE again  (" + _glbInfo + ")";
                default: return _glbElsewhere == null ? "none yet -- press GENERATE" : "none made here (one is in " + _glbElsewhere + ")";
            }
        }

        // the params' gen key, cached per canon (compared with the one the GLB was made from).
        private string GenKey() {
            // Runs _p.GenKey() only when the canonical text differs from the one the cache was
            // made from.
            string c = Canon();
            if (c != _genKeyOf) { _genKey = _p.GenKey(); _genKeyOf = c; }
            return _genKey;
        }

        /// <summary>
        /// Example: a GLB in out\ with no &lt;id&gt;.params.json beside it gives _prov null, so
        /// Stale.
        /// </summary>
        private Gen GenState() {
            if (!_glbOut) return Gen.None;
            if (_prov == null || _prov != GenKey()) return Gen.Stale;
            return Gen.Current;
        }

        // ==== the styles =========================================================================

        // the red message box and the coloured labels, coloured against the page so nobody has to grep the
        // console.

        private static GUIStyle _redBox;
        private static GUIStyle _warnHelp;
        private static GUIStyle _redLabel;
        private static GUIStyle _okLabel;
        private static GUIStyle _caption;

        /// <summary>
        /// Builds all five styles on first use; the null check on _redBox stands for all of them,
        /// since they are created together.
        /// </summary>
        private static void EnsureStyles() {
            if (_redBox != null) return;
            _redBox = new GUIStyle(LabStyle.Help) {
                wordWrap = true, alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(10, 10, 7, 7)
            };
            _redBox.normal.background = LabStyle.Solid(new Color(0.42f, 0.04f, 0.07f, 0.96f));
            _redBox.normal.textColor = new Color(1f, 0.88f, 0.88f);
            _warnHelp = new GUIStyle(LabStyle.Help);
            _warnHelp.normal.textColor = LabStyle.Amber;
            _redLabel = new GUIStyle(LabStyle.Label);
            _redLabel.normal.textColor = LabStyle.Red;
            _redLabel.hover.textColor = LabStyle.Red;
            _okLabel = new GUIStyle(LabStyle.Label);
            _okLabel.normal.textColor = LabStyle.Green;
            _okLabel.hover.textColor = LabStyle.Green;
            _caption = new GUIStyle(LabStyle.Value) { clipping = TextClipping.Clip };
        }

        private static string DefaultHelp() {
            return "every knob starts at the shipped look (d = back to it). Hover any control: this box says what it does.   "
                   + "ctrl Z / ctrl Y = undo / redo.   GENERATE needs Blender 5.2 on this PC.";
        }

        /// <summary>
        /// Keeps only printable ASCII (space to '~') and stops at 48 characters; other characters
        /// are dropped, not replaced. Example: "Tide·light" becomes "Tidelight".
        /// </summary>
        private static string AsciiLabel(string s) {
            StringBuilder sb = new StringBuilder();
            string raw = s ?? "";
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                if (sb.Length >= 48) break;
                if (c >= ' ' && c <= '~') sb.Append(c);
            }
            return sb.ToString();
        }

        // ==== the left tool strip ================================================================

        internal void DrawTool(Rect r) {
            EnsureStyles();
            GUILayout.BeginArea(new Rect(r.x + 8f, r.y + 4f, r.width - 16f, r.height - 6f));
            GUILayout.BeginHorizontal();
            bool busy = _job != null;
            // While a job runs, GENERATE and QUICK LOOK are disabled and CANCEL is enabled; when
            // idle, the reverse.
            GUI.enabled = !busy;
            if (GUILayout.Button(new GUIContent(busy ? "GENERATING..." : "GENERATE",
                "run Blender (headless) and build this family: the GLB, then the look sheet and the vale sheet -- about 20 seconds, the lab stays usable"), LabStyle.BtnPri, GUILayout.Width(128f), GUILayout.Height(26f))) { Generate(); LabGui.Relayout(); }
            if (GUILayout.Button(new GUIContent("QUICK LOOK", "redraw only the look sheet (about 6 seconds, no GLB) -- the fast loop while you tune colours and shapes; GENERATE makes the GLB too"), LabStyle.Btn, GUILayout.Width(100f), GUILayout.Height(26f))) { QuickLook(); LabGui.Relayout(); }
            GUI.enabled = busy;
            if (GUILayout.Button(new GUIContent("CANCEL", "stop Blender now (the last good GLB stays)"), busy ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Width(70f), GUILayout.Height(26f))) { Cancel(); LabGui.Relayout(); }
            GUI.enabled = true;
            GUILayout.Space(8f);
            GUI.enabled = _undo.Count > 0;
            if (GUILayout.Button(new GUIContent("UNDO " + _undo.Count, "take back the last change (ctrl Z) -- 32 steps"), LabStyle.Btn, GUILayout.Width(68f), GUILayout.Height(26f))) { Undo(); LabGui.Relayout(); }
            GUI.enabled = _redo.Count > 0;
            if (GUILayout.Button(new GUIContent("REDO", "ctrl Y"), LabStyle.Btn, GUILayout.Width(54f), GUILayout.Height(26f))) { Redo(); LabGui.Relayout(); }
            GUI.enabled = true;
            GUILayout.Space(8f);
            // Enabled when any GLB was found for this id, even one outside out\.
            GUI.enabled = _glbAny;
            if (GUILayout.Button(new GUIContent("SEE IT IN THE VALE",
                "the HABITAT station opens with the vale drawn in this family (the walking grid stays the shipped kit's)"), LabStyle.BtnPri, GUILayout.Width(156f), GUILayout.Height(26f))) SeeInVale();
            GUI.enabled = true;
            GUILayout.Space(8f);
            if (LabGui.Pick(_view == 0, new GUIContent("LOOK", "the look sheet: every piece, the shipped one beside the family"), GUILayout.Width(56f), GUILayout.Height(26f))) { SetView(0); LabGui.Relayout(); }
            if (LabGui.Pick(_view == 1, new GUIContent("VALE", "the vale sheet: a small vale by day and by night, the shipped kit beside the family"), GUILayout.Width(56f), GUILayout.Height(26f))) { SetView(1); LabGui.Relayout(); }
            if (GUILayout.Button(new GUIContent("FIT", "the whole sheet (double-click the picture does the same)"), LabStyle.Btn, GUILayout.Width(44f), GUILayout.Height(26f))) { _zoom = 0f; _pan = Vector2.zero; }
            // Cancels the GUI scale, so one picture pixel covers one physical pixel. With UiScale
            // 1.25 the zoom is 0.8. Max keeps a near-zero scale from giving a huge zoom.
            if (GUILayout.Button(new GUIContent("100%", "one picture pixel = one screen pixel"), LabStyle.Btn, GUILayout.Width(52f), GUILayout.Height(26f))) { _zoom = 1f / Mathf.Max(0.01f, _app.UiScale); _pan = Vector2.zero; }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(3f);
            bool warn;
            // Warn picks the warning style; StripLine sets it only for the red box and environment
            // texts.
            string line = StripLine(out warn);
            GUILayout.Label(line, warn ? LabStyle.StatusWarn : LabStyle.Value, GUILayout.Height(22f));
            GUILayout.EndArea();
        }

        /// <summary>
        /// In priority order: the running job's step and clock, the red box's first line, the
        /// environment problem, then the family's kind and GLB state.
        /// </summary>
        private string StripLine(out bool warn) {
            warn = false;
            KitJob j = _job;
            if (j != null) return (j.LookOnly ? "QUICK LOOK '" : "GENERATING '") + j.Id + "'  --  step " + Mathf.Max(1, j.StepNo) + " of " + j.StepsTotal
                                  + " (" + (j.StepName.Length > 0 ? j.StepName : "starting") + ")  " + KitRunner.Secs(j.Clock.ElapsedMilliseconds)
                                  + "   " + Trunc(j.Latest ?? "", 100);
            if (_loud != null) { warn = true; return "! " + FirstLine(_loud); }
            if (_envProblem != null) { warn = true; return "! " + FirstLine(_envProblem); }
            return _p.Id + "  --  " + KindText() + "   |   GLB: " + GenText();
        }

        // ==== the viewport: the two sheets, zoomable / pannable, over the page ===================

        internal void DrawViewport(Rect vr) {
            // The picture is drawn first, then the running strip and the red box over it. Input is
            // handled last, so the box's dismiss button, drawn earlier, takes its click first, and
            // the box's rectangle is kept out of pan and zoom.
            EnsureStyles();
            LabStyle.Fill(vr, LabStyle.TexPage);
            GUI.Label(new Rect(vr.x + 12f, vr.y + 7f, vr.width - 24f, 22f), SheetCaption(), _caption);
            // Leaves 34 px at the top for the caption; the area is never less than 40 px high.
            Rect area = new Rect(vr.x, vr.y + 34f, vr.width, Mathf.Max(40f, vr.height - 34f));
            Texture2D tex = _tex[_view];
            Rect mask = new Rect(0f, 0f, 0f, 0f);
            if (tex != null) SheetPaint(area, tex);
            else GUI.Label(new Rect(area.x + 30f, area.y + 26f, Mathf.Min(area.width - 60f, 660f), 140f), Placeholder(), _sheetErr[_view] != null ? _redBox : LabStyle.Help);
            if (_job != null) DrawRunning(area);
            if (_loud != null) mask = DrawLoud(area);
            if (tex != null) SheetInput(area, tex, mask);
        }

        private string SheetCaption() {
            string which = _view == 0 ? "THE LOOK SHEET" : "THE VALE SHEET";
            if (_tex[_view] == null) return which + "  --  " + (_view == 0
                ? "every piece: the shipped one (left) beside the family (right)"
                : "a small vale by day and by night: the shipped kit (left) beside the family (right)");
            return which + "  " + _texInfo[_view] + "   --   wheel = zoom, drag = pan, double-click = fit";
        }

        private string Placeholder() {
            if (_sheetErr[_view] != null) return _sheetErr[_view];
            if (_job != null) return "GENERATING ... the sheet appears here when Blender has drawn it.";
            string what = _view == 0 ? "look" : "vale";
            return "No " + what + " sheet for '" + _p.Id + "' yet.\n\nPress GENERATE: Blender builds the family's GLB (the 49 pieces and their glow twins), checks every footprint against the shipped kit, then draws the " + what + " sheet" + (_view == 1 ? " (turn 'VALE SHEET' on in MAKE)" : "") + " -- about 20 seconds.";
        }

        // the picture at the fitted size (or at _zoom), centred and offset by _pan.
        private void SheetPaint(Rect area, Texture2D tex) {
            // Draws only on Repaint. Example: a 2000 x 1000 sheet in a 1000 x 600 area fits at
            // min(0.5, 0.6) = 0.5, giving 1000 x 500 centred with 50 px above and below, then
            // offset by _pan.
            if (Event.current.type != EventType.Repaint) return;
            float fit = Mathf.Min(area.width / tex.width, area.height / tex.height);
            float s = _zoom <= 0f ? fit : _zoom;
            float w = tex.width * s, h = tex.height * s;
            Rect o = new Rect(area.x + (area.width - w) / 2f + _pan.x, area.y + (area.height - h) / 2f + _pan.y, w, h);
            GUI.BeginGroup(area);
            // Drawn inside a group on the area, so a zoomed or panned picture is clipped to the
            // viewport.
            GUI.DrawTexture(new Rect(o.x - area.x, o.y - area.y, w, h), tex, ScaleMode.StretchToFill, false);
            GUI.EndGroup();
        }

        // drag = pan, double-click = fit, wheel = zoom to the cursor.
        private void SheetInput(Rect area, Texture2D tex, Rect mask) {
            // The same fit and scale as SheetPaint, so input maps onto the picture as drawn. The
            // control id lets a drag that started on the picture keep getting its events.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event ev = Event.current;
            float fit = Mathf.Min(area.width / tex.width, area.height / tex.height);
            float s = _zoom <= 0f ? fit : _zoom;
            // the loud box over the picture takes no zoom and starts no pan; a drag that grabbed the canvas keeps its pan.
            bool over = area.Contains(ev.mousePosition) && !(mask.width > 0f && mask.Contains(ev.mousePosition));
            switch (ev.GetTypeForControl(id)) {
                case EventType.MouseDown:
                    // Left, right or middle button. A left double-click fits the picture; any
                    // other press captures the mouse, so the drag pans until release.
                    if (over && ev.button <= 2) {
                        if (ev.button == 0 && ev.clickCount >= 2) { _zoom = 0f; _pan = Vector2.zero; }
                        else GUIUtility.hotControl = id;
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { _pan += ev.delta; ev.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; ev.Use(); }
                    break;
                case EventType.ScrollWheel:
                    if (over) {
                        // Each wheel notch scales by 1.15, outward or inward, clamped between half
                        // the fit scale and 8.
                        float ns = Mathf.Clamp(s * (ev.delta.y > 0f ? 1f / 1.15f : 1.15f), fit * 0.5f, 8f);
                        // The picture's centre on screen, with the current pan applied.
                        Vector2 c = new Vector2(area.x + area.width / 2f + _pan.x, area.y + area.height / 2f + _pan.y);
                        Vector2 anchor = (ev.mousePosition - c) / s;
                        _zoom = ns;
                        // Keeps the picture point under the cursor fixed. Example: with the cursor
                        // 100 px right of centre at scale 0.5, anchor is 200 picture px; at 0.575
                        // the centre moves so that point sits 115 px left of the cursor, 15 px
                        // further left than before.
                        _pan += ev.mousePosition - c - anchor * ns;
                        ev.Use();
                    }
                    break;
            }
        }

        // the GENERATING strip at the foot of the picture: read like a tool, not a message.
        private void DrawRunning(Rect area) {
            // Only called while _job is set; the newest tool line is cut to 130 characters.
            KitJob j = _job;
            string txt = (j.LookOnly ? "QUICK LOOK '" : "GENERATING '") + j.Id + "'  --  step " + Mathf.Max(1, j.StepNo) + " of " + j.StepsTotal + ": " + (j.StepName.Length > 0 ? j.StepName : "starting") + "   " + KitRunner.Secs(j.Clock.ElapsedMilliseconds) + "\n" + Trunc(j.Latest ?? "", 130);
            GUI.Label(new Rect(area.x + 20f, area.yMax - 78f, Mathf.Max(100f, area.width - 40f), 62f), txt, LabStyle.Banner);
        }

        // the loud box, drawn over the picture: a red box until it is closed.
        private Rect DrawLoud(Rect area) {
            // The width stays between 120 and 780 px. The height fits the text plus 8 px but never
            // runs more than 20 px below the area. The returned rectangle is the mask SheetInput
            // keeps clear of pan and zoom.
            float w = Mathf.Max(120f, Mathf.Min(area.width - 40f, 780f));
            float h = Mathf.Min(area.height - 20f, _redBox.CalcHeight(new GUIContent(_loud), w) + 8f);
            Rect r = new Rect(area.x + 20f, area.y + 12f, w, h);
            GUI.Label(r, _loud, _redBox);
            if (GUI.Button(new Rect(r.xMax - 30f, r.y + 5f, 24f, 20f), new GUIContent("x", "dismiss"), LabStyle.BtnTiny)) { _loud = null; LabGui.Relayout(); }
            return r;
        }

        // ==== the right panel ====================================================================

        internal void DrawPanel(Rect pr) {
            EnsureStyles();
            Event ev = Event.current;
            // Shortcuts act only when no text field has keyboard focus, so ctrl Z inside a field
            // stays with the field. Ctrl or Cmd with Z undoes; Y, or Shift with Z, redoes.
            if (ev.type == EventType.KeyDown && (ev.control || ev.command) && GUIUtility.keyboardControl == 0) {
                if (ev.keyCode == KeyCode.Z && !ev.shift) { Undo(); ev.Use(); LabGui.Relayout(); }
                else if (ev.keyCode == KeyCode.Y || (ev.keyCode == KeyCode.Z && ev.shift)) { Redo(); ev.Use(); LabGui.Relayout(); }
            }
            // 56 px at the bottom are left for the help box drawn after the area.
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f - 56f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("KITS", LabStyle.Title, GUILayout.Width(74f));
            GUILayout.Label("a kit family = a new look for the vale's 49 pieces; Blender builds it, you judge it by eye", LabStyle.Small, GUILayout.Height(28f));
            GUILayout.EndHorizontal();

            // The PALETTE tab's name carries the number of changed colours, e.g. "PALETTE 3".
            int changed = _p.PalChanged();
            GUILayout.BeginHorizontal();
            for (int i = 0; i < TABS.Length; i++) {
                string name = i == 2 && changed > 0 ? TABS[i] + " " + changed : TABS[i];
                if (GUILayout.Button(name, _tab == i ? LabStyle.TabOn : LabStyle.Tab, GUILayout.Height(26f))) {
                    // Clicking a new tab resets the scroll and drops LabGui's half-typed values;
                    // clicking the open tab does nothing.
                    if (_tab != i) { _tab = i; _scroll = Vector2.zero; LabGui.ForgetEdits(); LabGui.Relayout(); }
                }
            }
            GUILayout.EndHorizontal();

            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            switch (_tab) {
                case 0: DrawFamilies(); break;
                case 1: DrawShape(); break;
                case 2: DrawPalette(); break;
                default: DrawMake(); break;
            }
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // the help box: the hovered control's tooltip, else the default help
            Rect help = new Rect(pr.x + 10f, pr.yMax - 56f - 4f, pr.width - 20f, 56f);
            LabStyle.Fill(help, LabStyle.TexDeep);
            // Holds the tooltip of whichever control drawn earlier in this frame is hovered, so
            // any control in the panel fills the box.
            string tip = GUI.tooltip;
            GUI.Label(new Rect(help.x + 8f, help.y + 5f, help.width - 16f, help.height - 8f), string.IsNullOrEmpty(tip) ? DefaultHelp() : tip, LabStyle.Help);
        }

        /// <summary>
        /// Draws a group button that flips its open state when clicked and returns whether the
        /// group is open. The first call uses dflt; after that the stored state wins.
        /// </summary>
        private bool Fold(string key, string title, bool dflt) {
            bool open;
            if (!_fold.TryGetValue(key, out open)) open = dflt;
            if (GUILayout.Button((open ? "- " : "+ ") + title, LabStyle.Group)) { _fold[key] = !open; LabGui.Relayout(); }
            return open;
        }

        /// <summary>
        /// Shown at the top of FAMILIES and MAKE: the environment problem in red, a catalogue
        /// warning in amber.
        /// </summary>
        private void EnvLine() {
            if (_envProblem != null) { GUILayout.Label(_envProblem, _redBox); GUILayout.Space(4f); }
            if (_bakedWarn.Length > 0) GUILayout.Label(_bakedWarn, _warnHelp);
        }

        // ---- FAMILIES: the name, the id, and the library to open -------------------------------

        private void DrawFamilies() {
            EnvLine();
            GUILayout.Label("A KIT FAMILY is a new look for the vale's 49 pieces: the same pieces and the same "
                            + "walkable footprints, other colours, shapes and glow. Pick a starter (they are proposals -- "
                            + "judge them by eye), change anything in SHAPE or PALETTE (it becomes your own copy), GENERATE, "
                            + "look at the sheets, SEE IT IN THE VALE, and BAKE the one you like.", LabStyle.Help);

            GUILayout.Label("THIS FAMILY", LabStyle.Group);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("name", "what the family is called (up to 48 plain characters)"), LabStyle.Label, GUILayout.Width(52f));
            // The field caps the text at 48 characters; AsciiLabel then filters it. If Touch forks
            // a locked family, the fork's numbered label is then replaced by the text typed here.
            string lb = GUILayout.TextField(_p.Label, 48, LabStyle.Field, GUILayout.Height(22f));
            if (lb != _p.Label) {
                lb = AsciiLabel(lb);
                if (lb != _p.Label) { Touch(); _p.Label = lb; _canon = null; }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("id", "the family's id: the file StyleLab\\kits\\<id>.json, the GLB, the sheets and the baked kits\\<id>.glb are named after it (a-z, 0-9, '-', 1 to 24 -- a baked one can never change)"), LabStyle.Label, GUILayout.Width(52f));
            // The text is kept as typed; SaveAs trims and lowercases it only when SAVE is pressed.
            _saveId = GUILayout.TextField(_saveId ?? "", 24, LabStyle.Field, GUILayout.Height(22f));
            if (GUILayout.Button(new GUIContent("SAVE", "keep this family in StyleLab\\kits\\<id>.json under the id in the box (a new id makes a copy; a starter's or a baked id is refused)"), LabStyle.BtnPri, GUILayout.Width(70f), GUILayout.Height(26f))) { SaveAs(_saveId); LabGui.Relayout(); }
            GUILayout.EndHorizontal();
            if (_saveErr != null) GUILayout.Label(_saveErr, _redLabel);
            // The plain value style only when the family is saved and unchanged; otherwise the
            // highlighted one.
            GUILayout.Label(KindText(), _p.Id.Length > 0 && Find(_p.Id) != null && Find(_p.Id).Canon == Canon() ? LabStyle.Value : LabStyle.LabelOn);
            GUILayout.BeginHorizontal();
            // NewFamily goes through Guard, so unsaved work is asked about first.
            if (GUILayout.Button(new GUIContent("NEW (the shipped look)", "a fresh family with nothing changed (the shipped kit's colours and shapes) -- unsaved work is asked about first"), LabStyle.Btn, GUILayout.Height(24f))) { Guard(NewFamily); LabGui.Relayout(); }
            if (GUILayout.Button(new GUIContent("OPEN MY FOLDER", "StyleLab\\kits -- your families' params files (one .json each) and out\\ (the generated GLBs and sheets)"), LabStyle.Btn, GUILayout.Height(24f))) LabPaths.Open(LabKitFiles.ParamsDir);
            if (GUILayout.Button(new GUIContent("RELOAD LIST", "read the folders again"), LabStyle.Btn, GUILayout.Height(24f))) { RefreshBaked(); RefreshFamilies(); RefreshGen(); LabGui.Relayout(); }
            GUILayout.EndHorizontal();

            GUILayout.Label("THE FAMILIES", LabStyle.Group);
            bool anyStarter = false, anyMine = false, sawMine = false;
            // The list is sorted starters first, so each section heading is drawn once, before its
            // first row.
            foreach (Family f in _fams) {
                if (f.Starter && !anyStarter) { anyStarter = true; GUILayout.Label("STARTER PROPOSALS -- made for you to judge by eye; nothing ships unless you bake it", LabStyle.Small); }
                if (!f.Starter && !sawMine) { sawMine = true; GUILayout.Space(4f); GUILayout.Label("YOURS -- StyleLab\\kits", LabStyle.Small); }
                if (!f.Starter) anyMine = true;
                if (f.P == null) {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(f.Id + "  --  NOT READABLE: " + f.Why, _redLabel, GUILayout.MinWidth(40f), GUILayout.ExpandWidth(true));
                    // An unreadable file of the user's can still be deleted; starters never get a
                    // delete button.
                    if (!f.Starter) _app.Bench.DeleteButton(this, "kit", f.Id);
                    GUILayout.EndHorizontal();
                    continue;
                }
                string row = f.Label + "      " + f.Id + (f.Glb ? "      GLB" : "") + (f.Baked ? "      BAKED" : "");
                string tip = f.Starter ? "a starter proposal -- read-only: change anything and it becomes your own copy"
                                       : "your family (StyleLab\\kits\\" + f.Id + ".json)" + (f.Baked ? " -- BAKED, forever" : "");
                GUILayout.BeginHorizontal();
                // Copied into fc so the lambda Guard may run later opens this row's family.
                if (GUILayout.Button(new GUIContent(row, tip), f.Id == _p.Id ? LabStyle.RowOn : LabStyle.Row, GUILayout.Height(26f))) { Family fc = f; Guard(() => Open(fc)); LabGui.Relayout(); }
                if (!f.Starter) _app.Bench.DeleteButton(this, "kit", f.Id);
                GUILayout.EndHorizontal();
                if (f.Notes.Count > 0) GUILayout.Label("notes: " + string.Join(" | ", f.Notes.ToArray()), _warnHelp);
            }
            if (!anyMine) { GUILayout.Space(4f); GUILayout.Label("YOURS -- none yet: change a starter (or press NEW), then SAVE.", LabStyle.Small); }
            if (_fams.Count == 0) GUILayout.Label("No starter proposals were found in " + StartersDir, _redLabel);
        }

        // ---- SHAPE: shape and per-group knobs ; each a readout and a back-to-the-shipped-look d button ----

        // one knob row: the d button puts THIS knob back to the shipped look.
        private void Knob(string key, string label, string tip, double cur, double lo, double hi, double def, int dec, Action<double> set) {
            // LabGui.Float handles the slider, typed entry and the d button. When it reports a
            // change, the value is quantised by KitSpec.Q to dec places and clamped to the range.
            // A value equal to the current one stops here, so no undo step is recorded. Otherwise
            // Touch runs before the setter, so undo holds the old value.
            float view = (float)cur;
            if (!LabGui.Float("kits." + key, new GUIContent(label, tip), ref view, (float)lo, (float)hi, (float)def, LW)) return;
            double nv = Math.Max(lo, Math.Min(hi, KitSpec.Q(view, dec)));
            if (nv == cur) return;      // the bytes do not move: neither this change nor its history happen
            Touch();
            set(nv);
            _canon = null;
        }

        // after the GLOBAL height/width moves: the per-group multipliers are pulled back (KitParams.Fit) so the
        // product stays inside the gate, and that is said out loud.
        private void FitGroups() {
            // After a global height or width change, KitParams.Fit pulls back the group
            // multipliers so each product stays within the gate; the status bar says so only when
            // something was pulled back.
            List<string> clamped = new List<string>();
            if (_p.Fit(clamped)) _app.Say("KITS: the group knobs were pulled back so every piece stays within +-12% of the shipped one", false);
        }

        private void DrawShape() {
            GUILayout.Label("The look of every piece. 1 = the shipped look (the 'd' button puts a knob back). "
                            + "The generator keeps every piece's footprint within +-12% of the shipped piece's -- "
                            + "a family changes the look, never where buddies can walk. "
                            + "Keep height / width within about +-8% when glow or jitter is far from 1: the glow "
                            + "pieces drift a little more.", LabStyle.Help);

            GUILayout.Label("THE SHAPES", LabStyle.Group);
            Knob("facets", "facets", "how many flat faces make each shape: low = chunky, crystal-like; high = rounder and smoother (the trees' tiers, trunks, stalks, canopies, the pillar, the shards). 1 = the shipped look", _p.Facets, 0.5, 2.0, 1.0, 2, x => _p.Facets = x);
            Knob("jitter", "jitter", "how wobbly and uneven everything is -- vertex noise, lumpy canopies, kinked stalks, colour speckle. 0 = perfect geometric shapes, 2 = rough and jagged. 1 = the shipped look", _p.Jitter, 0.0, 2.0, 1.0, 2, x => _p.Jitter = x);
            Knob("glow", "glow", "how strong the glowing parts are: thicker glowing ribbons, bands and wires, bigger beads, more lit windows. 1 = the shipped look", _p.Glow, 0.5, 2.0, 1.0, 2, x => _p.Glow = x);

            GUILayout.Label("THE PROPORTIONS  (every piece, +-12% at most)", LabStyle.Group);
            // The setter runs FitGroups after the new global value is set, so the groups are
            // checked against it.
            Knob("height", "height", "every piece taller (above 1) or shorter (below 1) than the shipped one -- the top of each piece stays within +-12% of the shipped piece's", _p.Height, 0.88, 1.12, 1.0, 3, x => { _p.Height = x; FitGroups(); });
            Knob("width", "width", "every piece wider or narrower than the shipped one -- the footprint stays within +-12% of the shipped piece's", _p.Width, 0.88, 1.12, 1.0, 3, x => { _p.Width = x; FitGroups(); });

            GUILayout.Label("PER GROUP  (times the two above; the product stays within 0.88 .. 1.12)", LabStyle.Group);
            // gi is copied per loop so each setter lambda writes its own group. The knob's limits
            // come from KitSpec.GroupLo and GroupHi of the current global value.
            for (int g = 0; g < 4; g++) {
                int gi = g;
                GUILayout.Label(KitSpec.Groups[g].ToUpperInvariant() + "   " + KitSpec.GroupKinds[g], LabStyle.Small);
                Knob("g" + g + "h", "height", KitSpec.Groups[g] + ": taller or shorter than the global height says (the knob's range follows the global so the product stays inside 0.88 .. 1.12)", _p.GH[g], KitSpec.GroupLo(_p.Height), KitSpec.GroupHi(_p.Height), 1.0, 3, x => _p.GH[gi] = x);
                Knob("g" + g + "w", "width", KitSpec.Groups[g] + ": wider or narrower than the global width says", _p.GW[g], KitSpec.GroupLo(_p.Width), KitSpec.GroupHi(_p.Width), 1.0, 3, x => _p.GW[gi] = x);
            }
            GUILayout.Space(4f);
            GUILayout.Label("Not scaled, on purpose: the footpath and the stream (tiles laid in rows must butt); "
                            + "the grass wedge, the moss patch and the data node follow only the two global knobs.", LabStyle.Small);
        }

        // ---- PALETTE: every colour ; swatch, #rrggbb, HSV sliders, the shipped colour shown beside it ----

        private void DrawPalette() {
            GUILayout.Label("Every colour of the parent's palette (37). The big swatch is the colour now -- "
                            + "click it for hue / saturation / value sliders; or type #rrggbb in the box (Enter keeps it). "
                            + "The small swatch is the shipped colour; 'd' puts it back. "
                            + "The GLOW colours are the lit parts (they shine at night).", LabStyle.Help);
            GUILayout.BeginHorizontal();
            // one click puts EVERY colour back (37 rows are not a thing to click 37 times).
            if (GUILayout.Button(new GUIContent("ALL COLOURS BACK TO THE SHIPPED LOOK", "forget every colour change (ctrl Z brings them back)"), LabStyle.Btn, GUILayout.Height(24f)) && _p.Pal.Count > 0) {
                Touch();
                _p.Pal.Clear();
                _canon = null;
                _hexEdit.Clear();
                _pickKey = null;
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            // Counts, per section, how many palette keys it has and how many are away from the
            // shipped colour, for the heading.
            for (int s = 0; s < KitSpec.Sections.Length; s++) {
                int n = 0, ch = 0;
                foreach (KitSpec.PalKey k in KitSpec.Palette) if (k.Section == s) { n++; if (_p.PalAway(k.Key)) ch++; }
                // Sections 0 and 4 start open and the rest shut; after the first click the stored
                // state of each fold wins.
                bool shut = (s == 0 || s == 4) ? false : true;      // sections 0 and 4 open, the others shut
                if (Fold("pal." + s, KitSpec.Sections[s] + "  (" + n + ")" + (ch > 0 ? "      * " + ch + " changed" : ""), !shut)) {
                    foreach (KitSpec.PalKey k in KitSpec.Palette) if (k.Section == s) PalRow(k);
                }
            }
        }

        // a square in the colour, framed in the line colour
        private static void Swatch(Rect r, Color c) {
            // The line colour fills the whole rectangle and the colour is drawn 1 px inside it,
            // which leaves a 1 px frame.
            GUI.DrawTexture(r, LabStyle.TexLine);
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        // one colour row: [swatch] #hex [Enter] [shipped swatch] #shipped [d]
        private void PalRow(KitSpec.PalKey k) {
            // The row's hex box shows the typed text while focused and the stored colour
            // otherwise. A valid edit applies at once, the small swatch and text show the shipped
            // colour, and d puts it back.
            string cur = _p.PalOf(k.Key);
            bool away = _p.PalAway(k.Key);
            string ctl = "kits.hex." + k.Key;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(k.Key + "  " + k.Gloss, k.Key + " -- " + k.Tip), away ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(PalLabelW));
            Color cc;
            // A colour that does not parse shows as black.
            if (!ColorUtility.TryParseHtmlString(cur, out cc)) cc = Color.black;
            Rect sw = GUILayoutUtility.GetRect(24f, 18f, GUILayout.Width(24f), GUILayout.Height(18f));
            Event e = Event.current;
            // Painted only on Repaint. A left press on the swatch opens the HSV rows for this key,
            // or closes them if already open; clearing _pickHex makes PickerRows read the colour
            // again.
            if (e.type == EventType.Repaint) Swatch(sw, cc);
            else if (e.type == EventType.MouseDown && e.button == 0 && sw.Contains(e.mousePosition)) {
                _pickKey = _pickKey == k.Key ? null : k.Key;
                _pickHex = "";
                e.Use();
                LabGui.Relayout();
            }
            // An empty label over the swatch, drawn only for its tooltip.
            GUI.Label(sw, new GUIContent("", "click: hue / saturation / value sliders for " + k.Key));
            // the hex box: its own text while focused, the canonical hex otherwise; a valid edit applies
            bool focus = GUI.GetNameOfFocusedControl() == ctl;
            string shown;
            if (!focus || !_hexEdit.TryGetValue(k.Key, out shown)) shown = cur;
            // Enter is caught before the text field sees it. Dropping focus and the typed text
            // shows the stored colour, which is the last valid value that applied.
            if (focus && e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)) {
                GUIUtility.keyboardControl = 0;      // Enter keeps the value (unfocus) — never a reset
                _hexEdit.Remove(k.Key);
            }
            GUI.SetNextControlName(ctl);
            // Seven characters: "#rrggbb".
            string typed = GUILayout.TextField(shown, 7, LabStyle.Field, GUILayout.Width(64f));
            // Any typed text is kept while focused, even if invalid. It applies only when
            // KitSpec.TryHex accepts it and the result differs: "#12" stays as text, "#123456"
            // applies.
            if (typed != shown) {
                _hexEdit[k.Key] = typed;
                string h;
                if (KitSpec.TryHex(typed, out h) && h != cur) { Touch(); _p.SetPal(k.Key, h); _canon = null; }
            } else if (!focus) _hexEdit.Remove(k.Key);
            Color dc;
            if (!ColorUtility.TryParseHtmlString(k.Default, out dc)) dc = Color.black;
            Rect sw2 = GUILayoutUtility.GetRect(14f, 14f, GUILayout.Width(14f), GUILayout.Height(14f));
            if (e.type == EventType.Repaint) Swatch(sw2, dc);
            GUI.Label(sw2, new GUIContent("", "the shipped colour of " + k.Key + ": " + k.Default));
            GUILayout.Label(k.Default, LabStyle.Small, GUILayout.Width(48f));
            // The && means the button acts only when the colour is away from the shipped one.
            if (GUILayout.Button(new GUIContent("d", "back to the shipped colour " + k.Default), away ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20f), GUILayout.Height(18f)) && away) {
                Touch();
                _p.SetPal(k.Key, k.Default);
                _canon = null;
                _hexEdit.Remove(k.Key);
            }
            GUILayout.EndHorizontal();
            if (_pickKey == k.Key) PickerRows(k.Key, cur);
        }

        // HSV sliders under the row: hue / saturation / value (0..1, two decimals), applied as #rrggbb.
        private void PickerRows(string key, string cur) {
            // Reads hue, saturation and value again when the rows just opened, or when the colour
            // was changed another way (the hex box or the d button).
            if (_pickHex != cur) {       // opened on a row, or the colour changed by ANOTHER route (the d button)
                Color c;
                if (!ColorUtility.TryParseHtmlString(cur, out c)) c = Color.black;
                Color.RGBToHSV(c, out _pickH, out _pickS, out _pickV);
                _pickHex = cur;
            }
            float h = _pickH, s = _pickS, v = _pickV;
            // The non-short-circuit | draws all three sliders every frame; with ||, a moved hue
            // would hide the other two for that frame.
            bool moved = HsvRow("hue", ref h, "the colour itself: red, yellow, green, cyan, blue, violet ...")
                         | HsvRow("saturation", ref s, "grey (0) to vivid (1)")
                         | HsvRow("value", ref v, "dark (0) to bright (1)");
            if (!moved) return;
            _pickH = h; _pickS = s; _pickV = v;
            // Example: hue 0, saturation 1, value 1 gives "#ff0000", always in lower case.
            string nh = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(h, s, v)).ToLowerInvariant();
            // A move too small to change the hex adds no undo step, though the HSV fields keep the
            // exact slider values.
            if (nh == cur) return;
            Touch();
            _p.SetPal(key, nh);
            _canon = null;
            _pickHex = nh;
            _hexEdit.Remove(key);
        }

        private static bool HsvRow(string label, ref float v, string tip) {
            GUILayout.BeginHorizontal();
            GUILayout.Space(22f);
            GUILayout.Label(new GUIContent(label, tip), LabStyle.LabelDim, GUILayout.Width(80f));
            float nv = GUILayout.HorizontalSlider(v, 0f, 1f, LabStyle.Slider, LabStyle.Thumb, GUILayout.MinWidth(60f), GUILayout.ExpandWidth(true));
            GUILayout.Label(nv.ToString("0.00", CultureInfo.InvariantCulture), LabStyle.Value, GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            // A change counts only above 0.00001, so float noise does not register as an edit.
            if (Mathf.Abs(nv - v) > 0.00001f) { v = nv; return true; }
            return false;
        }

        // ---- MAKE: GENERATE, the log, the result, SEE IT IN THE VALE, BAKE ----------------------

        private void DrawMake() {
            EnvLine();
            if (_loud != null) { GUILayout.Label(_loud, _redBox); GUILayout.Space(4f); }

            GUILayout.Label("GENERATE", LabStyle.Group);
            GUILayout.Label("Blender runs headless on this PC (no window): it builds the GLB -- the 49 pieces and their glow twins, "
                            + "every footprint checked against the shipped kit -- then draws the look sheet and the vale sheet. "
                            + "The lab stays usable meanwhile.", LabStyle.Help);
            GUILayout.BeginHorizontal();
            // GENERATE, QUICK LOOK and the vale toggle are disabled while a job runs.
            GUI.enabled = _job == null;
            if (GUILayout.Button(new GUIContent("GENERATE", "build this family now (the same as the button in the strip)"), LabStyle.BtnPri, GUILayout.Width(110f), GUILayout.Height(28f))) { Generate(); LabGui.Relayout(); }
            if (GUILayout.Button(new GUIContent("QUICK LOOK", "redraw only the look sheet (about 6 seconds, no GLB)"), LabStyle.Btn, GUILayout.Width(100f), GUILayout.Height(28f))) { QuickLook(); LabGui.Relayout(); }
            // Flipping the toggle saves it to PlayerPrefs, so it survives a restart.
            if (LabGui.Pick(_wantVale, new GUIContent(_wantVale ? "VALE SHEET: ON" : "VALE SHEET: OFF", "also draw the vale sheet when you GENERATE (about 6 more seconds)"), GUILayout.Width(132f), GUILayout.Height(28f))) { _wantVale = !_wantVale; PlayerPrefs.SetInt("lab.kits.vale", _wantVale ? 1 : 0); }
            GUI.enabled = _job != null;
            if (GUILayout.Button(new GUIContent("CANCEL", "stop Blender now"), _job != null ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Width(70f), GUILayout.Height(28f))) { Cancel(); LabGui.Relayout(); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // the running step, Blender's own log and the last result
            KitJob j = _job;
            if (j != null) GUILayout.Label("step " + Mathf.Max(1, j.StepNo) + " of " + j.StepsTotal + ": " + j.StepName + "   " + KitRunner.Secs(j.Clock.ElapsedMilliseconds), LabStyle.Value);
            // Once idle, the caption names the last run's family, since the log may belong to
            // another one.
            GUILayout.Label("Blender's own lines" + (_last != null && j == null ? "  (the last run, '" + _last.Id + "')" : ""), LabStyle.Small);
            _logScroll = GUILayout.BeginScrollView(_logScroll, GUILayout.Height(LW));
            GUILayout.Label(_logText.Length > 0 ? _logText : "(nothing yet)", LabStyle.Mono);
            GUILayout.EndScrollView();

            GUILayout.Label("THE GLB", LabStyle.Group);
            Gen st = GenState();
            // Green when current, highlighted when stale, dim when there is none.
            GUILayout.Label(GenText(), st == Gen.Current ? _okLabel : (st == Gen.Stale ? LabStyle.LabelOn : LabStyle.LabelDim));
            if (_last != null && _last.Id == _p.Id && _last.TrisLine.Length > 0) GUILayout.Label(_last.TrisLine, LabStyle.Small);
            if (_last != null && _last.Id == _p.Id && _last.WorstLine.Length > 0) GUILayout.Label(_last.WorstLine, LabStyle.Small);
            // Shown only when the rows belong to the family on the bench; at most 8, worst first.
            // Failed rows are red, and a Worst of 9 or more gets the highlighted label.
            if (_rowsFor == _p.Id && _rows.Count > 0) {
                GUILayout.Label("NEAREST THE +-12% LIMIT   (how far each piece's footprint drifted from the shipped piece's)", LabStyle.Small);
                for (int i = 0; i < _rows.Count && i < 8; i++) {
                    FitRow r = _rows[i];
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(r.Name, r.Ok ? LabStyle.Label : _redLabel, GUILayout.Width(LW));
                    GUILayout.Label("radius " + Pct(r.Rxz) + "   height " + Pct(r.Top), r.Ok ? (r.Worst >= 9 ? LabStyle.LabelOn : LabStyle.LabelDim) : _redLabel);
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.BeginHorizontal();
            // Enabled when any GLB was found for this id.
            GUI.enabled = _glbAny;
            if (GUILayout.Button(new GUIContent("SEE IT IN THE VALE", "the HABITAT station opens with the vale drawn in this family"), LabStyle.BtnPri, GUILayout.Height(28f))) SeeInVale();
            GUI.enabled = true;
            if (GUILayout.Button(new GUIContent("OPEN OUT FOLDER", "StyleLab\\kits\\out -- the generated GLBs, the params that made them and the sheets"), LabStyle.Btn, GUILayout.Height(28f), GUILayout.Width(LW))) LabPaths.Open(LabKitFiles.OutDir);
            GUILayout.EndHorizontal();

            DrawBake();
        }

        private void DrawBake() {
            GUILayout.Label("BAKE", LabStyle.Group);
            GUILayout.Label("Bake puts this family's GLB into the next build, pinned by its md5 in the catalogue. "
                            + "A BAKED FAMILY IS FOREVER: it can never change or go -- a new look is a new id. "
                            + "A deed can then draw its vale with it.", LabStyle.Help);
            // Run before the field is drawn, so the field shows a label that followed a family
            // rename.
            SyncBakeLabel();
            string block = BakeBlock();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("label", "the family's name in the catalogue (1 to 48 plain characters)"), LabStyle.Label, GUILayout.Width(52f));
            // Filtered to printable ASCII every frame, so a pasted non-ASCII character never stays
            // in the label.
            _bakeLabel = AsciiLabel(GUILayout.TextField(_bakeLabel ?? "", 48, LabStyle.Field, GUILayout.Height(22f)));
            GUILayout.EndHorizontal();
            if (_bakeMsg != null) GUILayout.Label(_bakeMsg, _bakeOk ? LabStyle.Banner : _redBox);
            // The arming counts only within 8 s of unscaled time after the first click.
            bool armed = _bakeArmed && Time.unscaledTime < _bakeArmedUntil;
            if (armed) GUILayout.Label("A BAKED FAMILY IS FOREVER.  '" + _p.Id + "' (" + (_bakeLabel ?? "").Trim()
                            + ") ships in the next build with the GLB made here (" + _glbInfo + ") and can never be changed or removed."
                            + " A different look needs a different id.", _redBox);
            bool on = GUI.enabled;
            // Disabled while BakeBlock has a reason; the previous enabled state is put back after
            // the button.
            GUI.enabled = on && block == null;
            if (GUILayout.Button(new GUIContent(armed ? "CLICK AGAIN: BAKE '" + _p.Id + "' FOR GOOD" : "BAKE '" + _p.Id + "' ...",
                "two clicks: the first says what it bakes and arms for 8 s, the second bakes it FOREVER (the bar's BAKE THE KIT is the same)"), LabStyle.BtnWarn, GUILayout.Height(28f))) {
                // A first click arms only if there is no build running, the editor is not busy and
                // nothing blocks the bake; a click while armed clears the flag here. In both cases
                // the bench's BakeClick runs, which carries out the two-click bake.
                _bakeArmed = !armed && !LabBuild.Running && !LabBuild.EditorBusy && block == null;
                _bakeArmedUntil = Time.unscaledTime + 8f;
                // A first click clears the old result so the arming message stands alone.
                if (!armed) _bakeMsg = null;
                // the bench runs the two-click bake, the same one the bar's BAKE THE KIT uses
                _app.Bench.BakeClick(this);
                LabGui.Relayout();
            }
            GUI.enabled = on;
            if (block != null) GUILayout.Label(block, _warnHelp);
            if (_baked.Count > 0) {
                // Copied and sorted by ordinal, so the list does not depend on the set's order.
                List<string> ids = new List<string>(_baked);
                ids.Sort(StringComparer.Ordinal);
                GUILayout.Label("already baked: " + string.Join(", ", ids.ToArray()), LabStyle.Small);
            }
        }

        // ==== the tour ============================================================================

        private string _inGame = "";
        /// <summary>
        /// Starts at -10 so the first InGame call reads the catalogue at once.
        /// </summary>
        private float _inGameAt = -10f;

        internal bool TourReady {
            // Ready once the station was entered and the list is not empty, and either the look
            // sheet has loaded or 6 s have passed since Enter.
            get { return _entered && _fams.Count > 0 && (_tex[0] != null || Time.realtimeSinceStartup - _enterAt > 6f); }
        }

        internal string TourName(int i) {
            switch (i) {
                case 0: return "FAMILIES + the look sheet";
                case 1: return "the vale sheet";
                case 2: return "PALETTE";
                case 3: return "MAKE";
                default: return "?";
            }
        }

        /// <summary>
        /// Marks the tour as run, which stops Autosave from then on. It opens FirstPick, else the
        /// first readable starter, unless that family is already on the bench unchanged; Open
        /// records an undo step. Step 3 shows MAKE, 2 PALETTE, and any other step FAMILIES.
        /// </summary>
        internal void TourStep(int i) {
            _tourRun = true;
            Family first = Find(FirstPick);
            if (first == null || first.P == null) {
                foreach (Family f in _fams) if (f.Starter && f.P != null) { first = f; break; }
            }
            if (first != null && first.P != null && !(_p.Id == first.Id && first.Canon == Canon())) Open(first);
            _tab = Mathf.Clamp(i == 3 ? 3 : (i == 2 ? 2 : 0), 0, TABS.Length - 1);
            // step 1 shows the vale sheet: set directly, so the saved view preference is left alone.
            _view = (i == 1) ? 1 : 0;
            _zoom = 0f;
            _pan = Vector2.zero;
            // The first palette section is opened, so the PALETTE step shows colour rows.
            if (i == 2) _fold["pal.0"] = true;
            _scroll = Vector2.zero;
            CheckSheet(_view, false);
        }

        /// <summary>
        /// The order matches the switch in DrawPanel: 0 FAMILIES, 1 SHAPE, 2 PALETTE, 3 and above
        /// MAKE.
        /// </summary>
        private static readonly string[] TABS = { "FAMILIES", "SHAPE", "PALETTE", "MAKE" };
    }
}
