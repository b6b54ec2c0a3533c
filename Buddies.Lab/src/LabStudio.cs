/*
 * Edits, records and previews camera shots for the lab's studio bench. The form edits one LabShot
 * that is backed by a JSON file in the shots folder, next to a newest-first list of those files, a
 * LIVE preview embedded for framing by hand, and Python jobs that record takes, render the trailer
 * cut or spin a turntable. Every edit goes through Changed, which clamps the shot and compares its
 * canonical JSON with the copy taken at the last save or open to keep the unsaved flag. Update
 * drives it all: each frame it ticks the job and LIVE, and once a second it re-reads the take, the
 * newest still and camera, and the cut. LIVE starts in two phases: StartLive only records the
 * wanted scene, and TickLive launches it once DrawLive has measured a host rect and every earlier
 * preview has finished stopping. A running job and LIVE refuse each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Buddies.UI.Kit;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Buddies.Lab
{
    /// <summary>
    /// STUDIO -- a SHOT is one camera move over one trailer clip. The shots in studio\shots (NEW /
    /// DELETE in the list; SAVE / SAVE AS / OPEN through the bench), the form (scene / capture / cam /
    /// eases / size / start and end values / target, each with its live clamp and a shown default),
    /// and LIVE: the PC preview embedded in the lab's view for framing by hand, shown only once it
    /// says it holds a sandbox.  The jobs go through BuildRunner: RECORD (one shot, saved first;
    /// RECORD ALL every shot), CANCEL (the whole tree), RENDER TRAILER (trailer.json -> studio\out),
    /// TURNTABLE (the lab's PRINT STL of a seed spun on a turntable, Blender).
    /// </summary>
    internal sealed class LabStudio : IBench
    {
        /// <summary>
        /// The host app, used for messages, the bench's unsaved and SAVE AS prompts, the UI scale
        /// and the UI LAYOUT embed that LIVE and RECORD stop.
        /// </summary>
        private readonly StyleLabApp _app;
        /// <summary>
        /// The most recently constructed studio; the static TakeRunning reads it, so other code can
        /// ask about a job without holding a reference.
        /// </summary>
        private static LabStudio _inst;

        // ---------------- the shot on the form + the whole-file undo ----------------
        private LabShot _shot = new LabShot();
        /// <summary>
        /// The file name, without extension, in the shots folder that SAVE writes onto; empty means
        /// the form's shot has no file there, so RECORD asks for a name, DELETE refuses and NEW
        /// starts its name search from "shot".
        /// </summary>
        private string _workingName = "";
        /// <summary>
        /// Null means there is no baseline at all, so Changed reports the shot as unsaved whatever
        /// its content.
        /// </summary>
        private string _savedCanon;                       // Canon(_shot) at the last save / open
        private bool _unsaved;
        /// <summary>
        /// _begun is set by Begin and gates Enter and Update; _started is set once the folders and
        /// list were read or a file was opened through the bench; _active mirrors Update's flag;
        /// _covered hides LIVE; _disposed stops Update and StartLive.
        /// </summary>
        private bool _begun, _started, _active, _covered, _disposed;
        /// <summary>
        /// Counters bumped on every Changed (_ver) and every list reload (_rowsVer).
        /// </summary>
        private int _ver;
        private int _rowsVer;
        /// <summary>
        /// A default-constructed shot whose fields are passed to the form rows as their shown
        /// defaults; it is only read.
        /// </summary>
        private static readonly LabShot D = new LabShot();

        // ---------------- the list ----------------
        private readonly List<ShotRow> _rows = new List<ShotRow>();
        /// <summary>
        /// The shot name armed by the first DELETE tap, and the realtime second before which the
        /// second tap must come.
        /// </summary>
        private string _delArmed;
        private double _delUntil;

        // ---------------- LIVE: the PC preview embedded in the lab ----------------
        private LabEmbed _live;
        /// <summary>
        /// Previews told to stop but not yet stopped; TickLive destroys each one's host once it
        /// reports Stopped, and a new LIVE launch waits until this list is empty.
        /// </summary>
        private readonly List<LabEmbed> _liveStopping = new List<LabEmbed>();
        /// <summary>
        /// The scene StartLive asked for that has not been launched yet; null when nothing is
        /// pending.
        /// </summary>
        private string _liveWanted;
        private string _liveScene = "";
        private string _liveNote = "";
        private MsgKind _liveNoteKind;
        /// <summary>
        /// The host rect in screen pixels, measured during Repaint in DrawLive; _hostOk stays false
        /// until it is at least 40 px each way, and DoStartLive will not launch before that.
        /// </summary>
        private RectInt _hostPx;
        private bool _hostOk;
        /// <summary>
        /// The lab's own window handle, found at launch and passed to every poll of the embedded
        /// preview.
        /// </summary>
        private IntPtr _labHwnd = IntPtr.Zero;
        private double _livePoll;
        /// <summary>
        /// -1 means no resize is pending; otherwise the time a new host size was first seen, with
        /// that size kept in _resizeW and _resizeH for the debounce in ApplyLiveVisibility.
        /// </summary>
        private double _resizeAt = -1.0;
        private int _resizeW, _resizeH;
        /// <summary>
        /// The link state of the running preview: it said hello, it proved a sandbox store, or the
        /// no-link timeout fired; ResetLiveLink clears all three together.
        /// </summary>
        private bool _hello, _sandboxOk, _noLink;
        private double _helloAt;
        /// <summary>
        /// Buffers reused on every tick for the link's lines and notes, cleared before each drain.
        /// </summary>
        private readonly List<string> _liveLines = new List<string>(64);
        private readonly List<string> _liveNotes = new List<string>(8);

        // ---------------- the BUILD: the shot jobs ----------------
        private BuildJob _job;
        /// <summary>
        /// The shot whose progress.txt the progress line reads; empty for jobs without one, and
        /// RECORD ALL learns it from the tool's output.
        /// </summary>
        private string _jobShot = "";
        /// <summary>
        /// The frame count expected for _jobShot, shown as the denominator of "frames n/m".
        /// </summary>
        private int _jobFrames;
        private string _progress = "";
        private string _jobLast = "";
        /// <summary>
        /// The next realtime at which TickJob rebuilds the progress line, every half second; 0
        /// means at once.
        /// </summary>
        private double _progAt;

        // ---------------- the STATION: takes, thumbnails, the newest of each ----------------
        private TakeInfo _take = new TakeInfo();
        private Texture2D _thumbA, _thumbB;
        /// <summary>
        /// The identity of the take whose thumbnails are loaded; ReadTake reloads the thumbnails
        /// only when its key differs.
        /// </summary>
        private string _thumbKey = "";
        /// <summary>
        /// The display strings of the newest still and camera file; _newestCamPath is the full path
        /// USE CAMERA reads.
        /// </summary>
        private string _newestStill = "", _newestCam = "", _newestCamPath = "";
        /// <summary>
        /// The next realtime at which Update calls RefreshFiles; 0 makes it run on the next Update.
        /// </summary>
        private double _filesAt;

        // ---------------- the trailer cut (studio\trailer.json) ----------------
        private readonly List<string> _cut = new List<string>();
        /// <summary>
        /// The heading shown above the clip lines, and the write time of the cut file last parsed;
        /// MinValue means no file was there.
        /// </summary>
        private string _cutHead = "";
        private DateTime _cutAt = DateTime.MinValue;
        /// <summary>
        /// The default text of the TURNTABLE seed field.
        /// </summary>
        private string _seed = "aurora-7";
        private Vector2 _panelScroll;

        // ---------------- layout ----------------
        internal const float ToolWidth = 1040f;
        /// <summary>
        /// The label column width shared by every form row.
        /// </summary>
        private const float LW = 104f;
        private Vector2 _listScroll;

        /// <summary>
        /// Built once on first paint by EnsureStyles and shared by every instance, since they are
        /// static.
        /// </summary>
        private static GUIStyle _lineSt, _centerSt, _keySt;

        /// <summary>
        /// The first line paints teal as a heading and the rest dim; DrawLive reserves 135 px at
        /// the bottom of the column for this card and the two "newest" lines.
        /// </summary>
        private static readonly string[] KeyCard =
        {
            "THE GAME'S LIVE KEYS (click the game first: it takes the keys)",
            "H  clean screen on / off        mouse  orbit,  wheel  zoom",
            "N / B  follow the next / previous buddy        0  free camera",
            "[  ]  speed (1-2-4-8-16-32-64x)        T  time of day",
            "P  a 4K still (studio\\stills)        C  copy the camera (studio\\cams)",
        };

        /// <summary>
        /// One shot file in the list; Note is its write time as MM-dd HH:mm, shown in the row's
        /// tooltip and in the bench list.
        /// </summary>
        private sealed class ShotRow
        {
            public DateTime Time;
            public string Name = "";
            public string Path = "";
            public string Label = "";
            public string Note = "";
        }

        /// <summary>
        /// False when no studio exists yet, as well as when no job is running.
        /// </summary>
        internal static bool TakeRunning { get { var i = _inst; return i != null && i.JobRunning; } }

        /// <summary>The studio's place on disk: lab\studio\ = shots\, takes\, stills\, cams\ and out\.</summary>
        internal static string Dir { get { return Path.Combine(LabPaths.Lab, "studio"); } }
        internal static string ShotsDir { get { return Path.Combine(Dir, "shots"); } }
        internal static string DeletedDir { get { return Path.Combine(ShotsDir, "_deleted"); } }
        internal static string TakesDir { get { return Path.Combine(Dir, "takes"); } }
        internal static string StillsDir { get { return Path.Combine(Dir, "stills"); } }
        internal static string CamsDir { get { return Path.Combine(Dir, "cams"); } }
        internal static string OutDir { get { return Path.Combine(Dir, "out"); } }
        internal static string CutFile { get { return Path.Combine(Dir, "trailer.json"); } }
        private static string Docs { get { return LabKits.Docs; } }
        /// <summary>
        /// The Python tool every job runs: Docs\tools\studio\studio.py.
        /// </summary>
        internal static string Tool { get { return Path.Combine(Path.Combine(Path.Combine(Docs, "tools"), "studio"), "studio.py"); } }
        /// <summary>
        /// The read-only starter shots; CopyStarters copies from here, and the bench list offers
        /// them as files that open as NEW shots.
        /// </summary>
        private static string StarterDir { get { return Path.Combine(Path.Combine(Path.Combine(Docs, "tools"), "studio"), "shots"); } }

        /// <summary>
        /// Only registers the instance; nothing touches disk until EnsureStarted.
        /// </summary>
        public LabStudio(StyleLabApp app) { _app = app; _inst = this; }

        /// <summary>
        /// Allows Enter and Update to do work; the folders and files are read later, on the first
        /// Enter.
        /// </summary>
        public void Begin() { _begun = true; }

        // Started on the first Enter: the folders, the starter shots, the list, the newest shot, the cut.
        private void EnsureStarted()
        {
            // The flag is set before the work, so a failure below is not retried on later Enters.
            if (_started) return;
            _started = true;
            try
            {
                // CreateDirectory leaves an existing folder as it is, so this is harmless when the
                // folders already exist.
                foreach (string d in new[] { ShotsDir, TakesDir, StillsDir, CamsDir, OutDir }) Directory.CreateDirectory(d);
            }
            catch (Exception e)
            {
                _app.Say("STUDIO: the folders under " + Dir + " could not be made: " + LabText.Ascii(e.Message), MsgKind.Refused);
            }
            CopyStarters();
            RefreshRows();
            // _rows is sorted newest first, so _rows[0] is the most recently written shot; it
            // opens quietly as the working shot.
            if (_rows.Count > 0)
            {
                string _;
                OpenFile(_rows[0].Path, true, out _);       // the newest shot, named and clean
            }
            RefreshCut(true);
        }

        /// <summary>An empty shots folder gets the starter shots (tools\studio\shots), copied in once;
        /// a file already there is never overwritten.</summary>
        private void CopyStarters()
        {
            try
            {
                // Any single .json in the shots folder blocks the copy, so starters return only to
                // a folder that holds none.
                if (Directory.GetFiles(ShotsDir, "*.json").Length > 0) return;
                if (!Directory.Exists(StarterDir))
                {
                    _app.Say("STUDIO: no shots yet -- NEW makes one (no starter shots at " + StarterDir + ")", false);
                    return;
                }
                int n = 0;
                foreach (string f in Directory.GetFiles(StarterDir, "*.json"))
                {
                    string dst = Path.Combine(ShotsDir, Path.GetFileName(f));
                    // An existing file of the same name keeps its content; the count n reports
                    // only files actually copied.
                    if (File.Exists(dst)) continue;
                    File.Copy(f, dst);
                    n++;
                }
                Debug.Log("[LAB] studio: copied " + n + " starter shots from " + LabText.Ascii(StarterDir));
                if (n > 0) _app.Say("STUDIO: copied " + n + " starter shots into " + ShotsDir, MsgKind.Done);
            }
            catch (Exception e)
            {
                _app.Say("STUDIO: the starter shots did not copy: " + LabText.Ascii(e.Message), MsgKind.Warn);
            }
        }

        /// <summary>
        /// Rebuilds the list from disk; a failure part-way leaves the rows read so far, still
        /// sorted, and only logs a warning.
        /// </summary>
        private void RefreshRows()
        {
            _rows.Clear();
            try
            {
                if (Directory.Exists(ShotsDir))
                    foreach (string p in Directory.GetFiles(ShotsDir, "*.json"))
                    {
                        DateTime t = File.GetLastWriteTime(p);
                        _rows.Add(new ShotRow { Name = Path.GetFileNameWithoutExtension(p), Path = p, Time = t,
                            Note = t.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) });
                    }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LAB] studio: the shots list failed: " + LabText.Ascii(e.Message));
            }
            // Newest write time first; equal times keep no defined order.
            _rows.Sort((a, b) => b.Time.CompareTo(a.Time));
            foreach (ShotRow r in _rows) r.Label = r.Name;
            _rowsVer++;
        }

        // ============================================================ THE SHOT -> THE FILE

        /// <summary>Every mutation of the shot -- a picker, a slider, a text box, a tap.</summary>
        private void Changed()
        {
            // The shot is clamped before the comparison, so an out-of-range value that clamps back
            // to the saved one does not count as a change.
            _shot.Clamp();
            _ver++;
            // Example: after a save, moving a slider away and back to its old value gives the same
            // canonical JSON, and UNSAVED disappears again.
            _unsaved = _savedCanon == null || Canon(_shot) != _savedCanon;
        }

        // The change-check form: the shot saved under the same presentation, name excluded.
        private static string Canon(LabShot s)
        {
            // A clone, so the form's shot keeps its name; the name is blanked so that the file
            // name written into the shot by open or save never counts as an edit.
            LabShot c = s.Clone();
            c.name = "";
            c.Clamp();
            return JsonUtility.ToJson(c, false);
        }

        // ============================================================ OPEN / SAVE

        /// <summary>Put a shot file on the form: a file in studio\shots is the WORKING shot (SAVE writes
        /// onto it); the starters and other folders open as NEW shots.</summary>
        private bool OpenFile(string path, bool quiet, out string msg)
        {
            string json, b;
            LabShot s = null;
            try
            {
                // Refuses a missing file and any size outside 1 to 262144 bytes before reading it,
                // so an empty or very large file never reaches the parser.
                if (!File.Exists(path)) { msg = "NOT OPENED: no file at " + path; return false; }
                FileInfo info = new FileInfo(path);
                if (info.Length <= 0L || info.Length > 262144L) { msg = "NOT OPENED: the file is " + info.Length + " bytes"; return false; }
                json = LabDisk.Decode(File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                msg = "NOT OPENED: " + LabText.Ascii(e.Message);
                return false;
            }
            // FromJson returns null with its reason in b; the form is left as it was in that case.
            s = LabShot.FromJson(json, out b);
            if (s == null) { msg = "NOT OPENED: not a studio shot (" + b + ")"; return false; }
            // The file's folder is compared with the shots folder ignoring case and trailing
            // separators, so a path typed in another case still opens as the working shot.
            bool same = SameDir(Path.GetDirectoryName(Path.GetFullPath(path)), ShotsDir);
            string nm = Path.GetFileNameWithoutExtension(path);
            _shot = s;
            if (same)                                        // the shot's own file: SAVE rewrites it
            {
                // The file name wins over the name inside the JSON, and the baseline is taken now,
                // so the Changed call below reports the shot as saved.
                _workingName = nm;
                _shot.name = nm;
                _savedCanon = Canon(_shot);
            }
            else                                             // a new shot from a file: NEW, name kept
            {
                // No working file and no baseline: Changed marks it unsaved, and SAVE then has no
                // name to write to; the JSON's own name is kept, or else the cleaned file name.
                _workingName = "";
                _savedCanon = null;
                if (_shot.name.Length == 0) _shot.name = LabDisk.Clean(nm);
            }
            Changed();
            // The take is per shot name, so the next Update reads the new shot's take.
            InvalidateTake();
            LabGui.ForgetEdits();
            msg = same ? "opened shot '" + nm + "' -- SAVE writes onto it"
                : "opened " + Path.GetFileName(path) + " as a NEW shot (SAVE asks for its name)";
            if (!quiet) Debug.Log("[LAB] studio: " + LabText.Ascii(msg));
            return true;
        }

        /// <summary>
        /// Any path error counts as two different folders.
        /// </summary>
        private static bool SameDir(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                       Path.GetFullPath(b).TrimEnd('\\', '/'),
                                       StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private bool WriteShot(string name, out string msg)
        {
            // The cleaned name is both the file name and the shot's name; a name that cleans to
            // nothing is refused before anything is written.
            name = LabDisk.Clean(name ?? "");
            if (name.Length == 0) { msg = "NOT SAVED: a shot needs a name (a-z, 0-9, '-')"; return false; }
            var copy = _shot.Clone();
            copy.name = name;
            copy.Clamp();
            string path = Path.Combine(ShotsDir, name + ".json");
            try
            {
                Directory.CreateDirectory(ShotsDir);
                // The JSON goes to a .tmp first and is copied over the target, so a write that
                // fails leaves the old shot file untouched.
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, LabDisk.Utf8.GetBytes(copy.ToJson()));
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
            catch (Exception e)
            {
                msg = "NOT SAVED: " + LabText.Ascii(e.Message);
                return false;
            }
            // Takes are stored by name, so only a save under a different name points the take
            // display elsewhere.
            bool renamed = name != _workingName;
            // The clamped, named copy becomes the form's shot and the new baseline, so Changed
            // below reports it as saved.
            _shot = copy;
            _workingName = name;
            _savedCanon = Canon(copy);
            Changed();
            if (renamed) InvalidateTake();
            // The re-read list shows the new write time, which sorts this shot to the top.
            RefreshRows();
            msg = "saved shot '" + name + "' -> " + path;
            Debug.Log("[LAB] studio: " + LabText.Ascii(msg));
            return true;
        }

        /// <summary>Click a row: it OPENS -- the form now shows that shot (unsaved edits ask first).</summary>
        private void Select(ShotRow r)
        {
            // Clicking the row that is already open does nothing.
            if (r == null || r.Name == _workingName) return;
            Action go = () =>
            {
                string why;
                if (!OpenFile(r.Path, false, out why)) _app.Say("STUDIO: " + why, MsgKind.Refused);
            };
            // With unsaved edits the open runs as the continuation of the bench's unsaved prompt,
            // and only when the prompt lets it go on.
            if (_unsaved && _app.Bench != null) _app.Bench.AskUnsaved(this, go, null);
            else go();
        }

        /// <summary>NEW: a fresh shot on the form + its file at once under a FREE name (SAVE AS renames it).</summary>
        private void NewShot()
        {
            Action go = () =>
            {
                // Only when nothing was ever saved and the folder is empty is the form reset to a
                // blank shot; otherwise the form's current content is written as the copy.
                if (_workingName.Length == 0 && _savedCanon == null && _rows.Count == 0)
                    _shot = new LabShot();                       // a never-saved working copy: pure NEW
                // Example: working shot "dusk" with dusk.json present tries dusk-2, dusk-3 and so
                // on up to dusk-199, and takes the first free one.
                string baseName = LabDisk.Clean(_workingName.Length > 0 ? _workingName : "shot");
                string n = baseName;
                for (int k = 2; k < 200 && File.Exists(Path.Combine(ShotsDir, n + ".json")); k++)
                    n = baseName + "-" + k;
                // When even the last candidate exists, nothing is written.
                if (File.Exists(Path.Combine(ShotsDir, n + ".json")))
                {
                    _app.Say("STUDIO: no free name for a new shot", MsgKind.Refused);
                    return;
                }
                string w;
                if (WriteShot(n, out w))
                    _app.Say("STUDIO: NEW shot '" + n + "' (a copy" + (baseName != "shot" ? " of '" + baseName + "'" : "") + ") -- SAVE AS renames it", MsgKind.Done);
                else _app.Say(w, MsgKind.Refused);
                LabGui.ForgetEdits();
            };
            // The prompt comes only when the edits belong to a filed shot; an unfiled shot is
            // copied straight into its new file, which keeps the edits.
            if (_unsaved && _workingName.Length > 0 && _app.Bench != null) _app.Bench.AskUnsaved(this, go, null);
            else go();
        }

        // ============================================================ THE DELETE (a file move)

        private void DeleteTap()
        {
            // A shot with no file has nothing to move.
            if (_workingName.Length == 0)
            {
                _app.Say("STUDIO: this shot has no file to delete (it was never saved)", MsgKind.Warn);
                return;
            }
            string n = _workingName;
            // The first tap arms the delete for 6 s; a tap on another shot or after the deadline
            // arms it afresh instead of deleting.
            if (_delArmed != n || Now > _delUntil)
            {
                _delArmed = n;
                _delUntil = Now + 6.0;
                _app.Say("TAP AGAIN within 6 s to DELETE shot '" + n + "': its file is MOVED to studio\\shots\\_deleted\\ (an undo by hand); its take stays", MsgKind.Warn);
                return;
            }
            // Disarmed before the move, so a failed move needs two new taps.
            _delArmed = null;
            string src = Path.Combine(ShotsDir, n + ".json");
            try
            {
                Directory.CreateDirectory(DeletedDir);
                // The timestamp in the name keeps repeated deletes of the same shot name from
                // colliding in _deleted.
                string dst = Path.Combine(DeletedDir, n + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
                File.Move(src, dst);
                // The form keeps the shot's values but loses its file name and baseline, so it
                // shows as unsaved and SAVE AS can file it again.
                _workingName = "";
                _savedCanon = null;
                Changed();
                RefreshRows();
                _app.Say("DELETED shot '" + n + "' -- moved to " + dst + " (the station keeps it on screen, unsaved: SAVE AS keeps it)", MsgKind.Done);
                Debug.Log("[LAB] studio: deleted shot " + LabText.Ascii(n) + " -> " + LabText.Ascii(dst));
            }
            catch (Exception e)
            {
                _app.Say("DELETE FAILED: " + LabText.Ascii(e.Message), MsgKind.Refused);
            }
        }

        /// <summary>
        /// Also false once the working shot has changed since the first tap.
        /// </summary>
        private bool DeleteArmed { get { return _delArmed != null && _delArmed == _workingName && Now <= _delUntil; } }

        // ============================================================ LIVE (the PC preview in the lab)

        /// <summary>The launch flags of each scene; null = not a scene.</summary>
        internal static string SceneFlags(string scene)
        {
            // Unknown scenes map to null, and StartLive ignores them.
            switch (scene)
            {
                case "showcase": return "-open-vale -open-showcase";
                case "hearth": return "-open-vale -hearth-demo";
                case "craft": return "-open-vale -craft-demo";
                case "wilds": return "-open-vale -wilds-demo";
                case "arena": return "-open-arena -arena-demo";
                case "scan": return "-open-scan -scan-auto";
                default: return null;
            }
        }

        /// <summary>
        /// Example: a studio folder "C:\My Lab\studio" gives "-studio \"-studio-dir=C:\My
        /// Lab\studio\"" followed by the scene's flags.
        /// </summary>
        internal static string LiveFlags(string scene, string studioDir)
        {
            string dirFlag = "-studio-dir=" + studioDir;
            if (dirFlag.IndexOf(' ') >= 0) dirFlag = "\"" + dirFlag + "\"";
            return "-studio " + dirFlag + " " + SceneFlags(scene);
        }

        private static string PreviewExe { get { return Path.Combine(Path.Combine(Path.Combine(LabPaths.Root, "Builds"), "PhonePreview"), "PhonePreview.exe"); } }
        private static string LiveLog { get { return Path.Combine(Path.Combine(LabPaths.Root, "logs"), "lab-studio.log.txt"); } }

        private bool LiveRunning { get { return _live != null; } }

        /// <summary>
        /// Refuses while a studio job or a lab build runs, and stops UI LAYOUT's embedded game
        /// first; the launch itself happens later in TickLive.
        /// </summary>
        private void StartLive(string scene)
        {
            if (_disposed || SceneFlags(scene) == null) return;
            if (JobRunning)
            {
                _app.Say("LIVE REFUSED: " + _job.Title + " is running (it runs a preview of its own) -- wait for it or CANCEL it", MsgKind.Refused);
                return;
            }
            if (LabBuild.Running)
            {
                _app.Say("LIVE REFUSED: a build is running (FILES & BUILD) -- the preview may be rebuilt under it", MsgKind.Refused);
                return;
            }
            if (_app.UiLayout != null)
            {
                try
                {
                    _app.UiLayout.StopEmbed("the STUDIO's LIVE preview runs");
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[LAB] studio: UI LAYOUT's game did not stop: " + LabText.Ascii(e.Message));
                }
            }
            // The old preview stops in the background, and the new launch waits in TickLive until
            // it has finished.
            if (_live != null) StopGame(false);
            _liveWanted = scene;
            SetLiveNote("STARTING " + scene + " ...", MsgKind.Info);
        }

        /// <summary>
        /// Clears the pending request as well, so a LIVE that has not launched yet never does.
        /// </summary>
        private void StopLive(string why)
        {
            _liveWanted = null;
            bool had = _live != null;
            if (_live != null) StopGame(false);
            SetLiveNote("LIVE is stopped" + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")") + " -- START LIVE starts it", MsgKind.Info);
            if (had) Debug.Log("[LAB] studio: LIVE stopped -- " + LabText.Ascii(why ?? ""));
        }

        // Waiting: stopped and its host gone now; else it finishes in the background (TickLive).
        private void StopGame(bool wait)
        {
            LabEmbed e = _live;
            if (e == null) return;
            _live = null;
            // The link state is cleared before the stop, so nothing from the old preview counts
            // for the next one.
            ResetLiveLink();
            e.Stop(wait);
            // With wait the stop has finished and the host goes now; otherwise the host is
            // destroyed by TickLive once the preview reports Stopped.
            if (wait)
            {
                e.DestroyHost();
                return;
            }
            _liveStopping.Add(e);
        }

        private void ResetLiveLink()
        {
            _hello = _sandboxOk = _noLink = false;
        }

        private void SetLiveNote(string s, MsgKind k)
        {
            _liveNote = s ?? "";
            _liveNoteKind = k;
        }

        /// <summary>
        /// The pending scene is cleared before the checks, so a launch that fails is not retried
        /// every tick; the user starts it again.
        /// </summary>
        private void DoStartLive()
        {
            if (!_hostOk) return;
            string scene = _liveWanted;
            _liveWanted = null;
            string exe = PreviewExe;
            if (!File.Exists(exe))
            {
                SetLiveNote("no PC preview yet -- BUILD > PREVIEW (PC) first", MsgKind.Refused);
                _app.Say("LIVE: no PC preview at " + exe + " -- BUILD > PREVIEW (PC) first", MsgKind.Refused);
                return;
            }
            // A zero handle means there is no lab window to embed into, and the launch is refused.
            _labHwnd = LabEmbed.FindLabWindow();
            if (_labHwnd == IntPtr.Zero)
            {
                SetLiveNote("the preview cannot be embedded here: the lab's own window was not found (the built Style Lab embeds it; the Editor cannot)", MsgKind.Refused);
                _app.Say("LIVE REFUSED: the lab's own window (UnityWndClass) was not found -- run the built Style Lab to embed the preview", MsgKind.Refused);
                return;
            }
            string why;
            // The preview is launched inside the lab window at the measured pixel rect, tagged
            // "studio-" plus the scene, with the studio flags, the log file and the start time.
            LabEmbed e = LabEmbed.Launch(exe, _labHwnd, _hostPx.x, _hostPx.y, _hostPx.width, _hostPx.height, "studio-" + scene, LiveFlags(scene, Dir), LiveLog, Now, out why);
            if (e == null)
            {
                SetLiveNote("LIVE did not start: " + why, MsgKind.Refused);
                _app.Say("LIVE: the preview did not start -- " + why, MsgKind.Refused);
                return;
            }
            _live = e;
            _liveScene = scene;
            ResetLiveLink();
            SetLiveNote("STARTING " + scene + " ...", MsgKind.Info);
            Debug.Log("[LAB] studio: LIVE started (" + scene + "): pid " + e.Pid + " PhonePreview.exe " + LabText.Ascii(e.Args));
        }

        private void TickLive(double now)
        {
            // Previews that finished stopping are reaped first, walking backwards so RemoveAt
            // keeps the indexes valid.
            for (int i = _liveStopping.Count - 1; i >= 0; i--)
            {
                if (_liveStopping[i].Stopped)
                {
                    _liveStopping[i].DestroyHost();
                    _liveStopping.RemoveAt(i);
                }
            }
            // A pending launch runs only while the studio is active and no earlier preview is
            // still stopping.
            if (_liveWanted != null && _liveStopping.Count == 0 && _active) DoStartLive();
            LabEmbed e = _live;
            if (e == null) return;
            // The process state is polled at most every 0.1 s; the link lines below are drained on
            // every tick.
            if (now >= _livePoll)
            {
                _livePoll = now + 0.1;
                PollLive(now);
            }
            // PollLive can end the preview, so _live is read again.
            e = _live;
            if (e == null) return;
            _liveLines.Clear();
            e.Link.Drain(_liveLines);
            // A line that makes FailLive clear _live ends the loop, so no later line acts on a
            // stopped preview.
            for (int i = 0; i < _liveLines.Count && _live == e; i++) HandleLive(_liveLines[i], now);
            _liveNotes.Clear();
            e.Link.TakeNotes(_liveNotes);
            foreach (string n in _liveNotes) Debug.Log("[LAB] studio link: " + LabText.Ascii(n));
            if (_live == null) return;
            // If no hello came 20 s after the child window appeared, the preview is marked as
            // having no link once, and ApplyLiveVisibility then shows it without the sandbox
            // proof.
            if (!_hello && e.ChildAt >= 0.0 && now - e.ChildAt > 20.0 && !_noLink)
            {
                _noLink = true;
                SetLiveNote("this preview has no live link (built before v35?) -- shown without the sandbox proof; BUILD > PREVIEW (PC)", MsgKind.Warn);
            }
            ApplyLiveVisibility(now);
        }

        /// <summary>
        /// Only called by TickLive with _live set.
        /// </summary>
        private void PollLive(double now)
        {
            LabEmbed e = _live;
            // An exited preview is dropped at once and queued in _liveStopping, so its host is
            // destroyed by the same path as a normal stop.
            if (e.Exited)
            {
                _live = null;
                ResetLiveLink();
                string why = "the LIVE preview quit (exit code " + e.ExitCode + ") -- START LIVE starts it again; its log: logs\\lab-studio.log.txt";
                SetLiveNote(why, MsgKind.Warn);
                _app.Say("STUDIO: " + why, MsgKind.Warn);
                e.Stop(false);
                _liveStopping.Add(e);
                return;
            }
            e.Poll(_labHwnd, now);
            // Timeouts count from the start: 20 s for the window to appear, then until 30 s for it
            // to report Ready.
            if (e.Child == IntPtr.Zero && now - e.StartedAt > 20.0)
            {
                FailLive("the preview's window did not appear inside the lab within 20 s -- stopped (its log: logs\\lab-studio.log.txt)");
                return;
            }
            if (e.Child != IntPtr.Zero && !e.Ready && now - e.StartedAt > 30.0)
            {
                FailLive("the preview's graphics did not come up within 30 s -- stopped (its log: logs\\lab-studio.log.txt)");
                return;
            }
            // After hello the preview has 10 s to report a sandbox store before it is stopped.
            if (_hello && !_sandboxOk && now - _helloAt > 10.0)
                FailLive("REFUSED: the preview never said which archive it holds -- stopped (BD-69)");
        }

        private void FailLive(string why)
        {
            StopGame(false);
            SetLiveNote(why, MsgKind.Refused);
            _app.Say("STUDIO LIVE: " + why, MsgKind.Refused);
        }

        // The preview's lines: hello, then the store it opened (a sandbox, or it is stopped), its log.
        private void HandleLive(string line, double now)
        {
            string verb, rest;
            // Lines that do not split into a verb and a rest are ignored.
            if (!UiLinkProto.Split(line, out verb, out rest)) return;
            if (verb == "hello")
            {
                int n1, n2, n3;
                float v;
                string s;
                // The hello must parse with this preview's link token; a hello that does not is
                // ignored, and _hello stays false.
                if (!UiLinkProto.ParseHello(rest, _live.Link.Token, out n1, out n2, out n3, out v, out s)) return;
                _hello = true;
                _helloAt = now;
                // A fresh hello drops any earlier sandbox proof, so the store must be reported
                // again.
                _sandboxOk = false;
                SetLiveNote("the preview said hello -- checking it holds a sandbox ...", MsgKind.Info);
                return;
            }
            if (verb == "store")
            {
                string store = rest ?? "";
                // A store line before hello is ignored.
                if (!_hello) return;
                // Only a store name that starts with "sandbox-" (ordinal) is accepted; any other
                // stops the preview.
                if (!store.StartsWith("sandbox-", StringComparison.Ordinal))
                {
                    FailLive("REFUSED: the preview opened '" + UiLinkProto.Ascii(store, 40) + "', not a sandbox -- stopped (BD-69)");
                    return;
                }
                // Repeated store lines after the proof change nothing.
                if (_sandboxOk) return;
                _sandboxOk = true;
                SetLiveNote("", MsgKind.Info);
                Debug.Log("[LAB] studio: LIVE holds the sandbox '" + LabText.Ascii(store) + "' -- shown");
                return;
            }
            if (verb == "log")
                Debug.LogWarning("[LAB] studio live: " + UiLinkProto.Ascii(rest, 240));
        }

        // Shown only on the active, uncovered studio with a proven sandbox; a new size restarts it.
        private void ApplyLiveVisibility(double now)
        {
            // Nothing is placed or shown until the preview reports Ready.
            LabEmbed e = _live;
            if (e == null || !e.Ready) return;
            // Shown only while the studio is active and uncovered, with a measured host and either
            // a sandbox proof or the no-link fallback.
            bool show = _active && !_covered && _hostOk && (_sandboxOk || _noLink);
            // When Place returns false, the size is debounced: each new size restarts the timer,
            // and only a size held for 0.6 s restarts LIVE with the same scene; example: a window
            // drag that stops for 0.7 s triggers one restart.
            if (_hostOk && !e.Place(_hostPx.x, _hostPx.y, _hostPx.width, _hostPx.height))
            {
                if (_resizeAt < 0.0 || _resizeW != _hostPx.width || _resizeH != _hostPx.height)
                {
                    _resizeAt = now;
                    _resizeW = _hostPx.width;
                    _resizeH = _hostPx.height;
                }
                else if (now - _resizeAt > 0.6)
                {
                    _resizeAt = -1.0;
                    string scene = _liveScene;
                    Debug.Log("[LAB] studio: the view is now " + _hostPx.width + " x " + _hostPx.height + " px -- LIVE restarts");
                    StartLive(scene);
                    return;
                }
                // Kept hidden while a resize is pending.
                show = false;
            }
            else _resizeAt = -1.0;
            e.Show(show);
        }

        /// <summary>
        /// In order: off, starting (pending or an old one still stopping), sandbox proven with the
        /// link connected, no link, else booting or checking with the seconds since the start, such
        /// as "LIVE: BOOTING 7 s".
        /// </summary>
        private void LiveChip(out string top, out Color c)
        {
            if (_live == null)
            {
                if (_liveWanted != null || _liveStopping.Count > 0)
                {
                    top = "LIVE: STARTING";
                    c = LabStyle.Amber;
                    return;
                }
                top = "LIVE: OFF";
                c = LabStyle.Dim2;
                return;
            }
            if (_sandboxOk && _live.Link.Connected)
            {
                top = "LIVE: " + _liveScene.ToUpperInvariant() + " (sandbox)";
                c = LabStyle.Green;
                return;
            }
            if (_noLink)
            {
                top = "LIVE: " + _liveScene.ToUpperInvariant() + " (no link)";
                c = LabStyle.Amber;
                return;
            }
            top = "LIVE: " + (_hello ? "CHECKING" : "BOOTING") + " " + (Now - _live.StartedAt).ToString("0") + " s";
            c = LabStyle.Amber;
        }

        /// <summary>
        /// Each stop waits, and errors are swallowed so one failing preview does not keep the
        /// others from being stopped.
        /// </summary>
        private void DisposeLive()
        {
            try
            {
                if (_live != null)
                {
                    LabEmbed e = _live;
                    _live = null;
                    e.Stop(true);
                    e.DestroyHost();
                }
            }
            catch
            {
            }
            foreach (LabEmbed e in _liveStopping)
            {
                try
                {
                    e.Stop(true);
                    e.DestroyHost();
                }
                catch
                {
                }
            }
            _liveStopping.Clear();
        }

        // ============================================================ THE PAINT

        // The bar: the jobs (RECORD / RECORD ALL / CANCEL + the progress line), then the LIVE strip.
        public void DrawTool(Rect r)
        {
            EnsureStyles();
            float x = r.x + 10f;
            float y = r.y + 6f;
            float h = 28f;
            bool busy = JobRunning;
            bool was = GUI.enabled;
            // RECORD and RECORD ALL are disabled while a job runs and CANCEL only works then;
            // every change restores the outer enabled state in was.
            GUI.enabled = was && !busy;
            if (GUI.Button(new Rect(x, y, 110f, h), new GUIContent("RECORD", "record the selected shot (saved first): python tools\\studio\\studio.py shot <file> -- the PC preview, unattended, on a sandbox"), LabStyle.BtnPri)) { Record(false); LabGui.Relayout(); }
            x += 114f;
            if (GUI.Button(new Rect(x, y, 120f, h), new GUIContent("RECORD ALL", "every shot in studio\\shots: python tools\\studio\\studio.py all"), LabStyle.Btn)) { Record(true); LabGui.Relayout(); }
            x += 124f;
            GUI.enabled = was && busy;
            if (GUI.Button(new Rect(x, y, 90f, h), new GUIContent("CANCEL", "stop the running studio job: the top process first, then the whole tree below it"), busy ? LabStyle.BtnWarn : LabStyle.Btn)) CancelJob();
            GUI.enabled = was;
            x += 100f;
            _lineSt.normal.textColor = busy ? LabStyle.Amber : LabStyle.Dim2;
            BuildJob j = _job;
            // While busy, the line shows the job title with the progress, and the tooltip carries
            // the full progress text.
            GUI.Label(new Rect(x, y + 2f, r.xMax - x - 8f, h - 4f), new GUIContent(busy ? j.Title + "   " + _progress : "no studio job running -- RECORD / RECORD ALL, RENDER TRAILER and TURNTABLE run here, one at a time", busy ? _progress : ""), _lineSt);

            x = r.x + 10f;
            y += h + 6f;
            GUI.Label(new Rect(x, y, 50f, h), "LIVE", LabStyle.Head);
            x += 52f;
            foreach (string scene in LabShot.Scenes)
            {
                // The button of the scene LIVE is running on draws as on.
                bool on = LiveRunning && _liveScene == scene;
                if (GUI.Button(new Rect(x, y, 84f, h), new GUIContent(scene.ToUpperInvariant(), "START LIVE " + scene + ": the PC preview embedded here with -studio " + SceneFlags(scene) + " (+ -mute -nexus-local -ui-sandbox)"), on ? LabStyle.BtnOn : LabStyle.Btn))
                {
                    StartLive(scene);
                    LabGui.Relayout();
                }
                x += 88f;
            }
            // STOP is enabled for a running LIVE and for one still pending.
            GUI.enabled = was && (LiveRunning || _liveWanted != null);
            if (GUI.Button(new Rect(x, y, 70f, h), new GUIContent("STOP", "stop the LIVE preview (bye, then it quits)"), LabStyle.Btn)) { StopLive("STOP"); LabGui.Relayout(); }
            GUI.enabled = was;
            x += 80f;
            string chip;
            Color chipColor;
            LiveChip(out chip, out chipColor);
            _lineSt.normal.textColor = chipColor;
            GUI.Label(new Rect(x, y + 2f, r.xMax - x - 8f, h - 4f), chip, _lineSt);
        }

        /// <summary>
        /// Any mouse press clears keyboard focus; the list takes 26% of the width, clamped to 200
        /// to 280, so a 1000-wide view gives a 260-wide list.
        /// </summary>
        public void DrawViewport(Rect r)
        {
            EnsureStyles();
            LabStyle.Fill(r, LabStyle.TexPage);
            if (Event.current.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
            float listW = Mathf.Clamp(r.width * 0.26f, 200f, 280f);
            DrawList(new Rect(r.x, r.y, listW, r.height));
            DrawLive(new Rect(r.x + listW, r.y, r.width - listW, r.height));
        }

        // -------- the shots list (studio\shots, newest first) --------
        private void DrawList(Rect r)
        {
            LabStyle.Fill(r, LabStyle.TexPanel);
            LabStyle.Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), LabStyle.TexLine);
            GUILayout.BeginArea(new Rect(r.x + 8f, r.y + 6f, r.width - 16f, r.height - 12f));
            GUILayout.Label("SHOTS  (" + _rows.Count + ")", LabStyle.Head);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("NEW", "a copy of the selected shot, saved at once under a free name (SAVE AS renames it)"), LabStyle.Btn, GUILayout.Height(24f))) { NewShot(); LabGui.Relayout(); }
            // DELETE needs a filed working shot and no job running.
            bool armed = DeleteArmed;
            bool was = GUI.enabled;
            GUI.enabled = was && _workingName.Length > 0 && !JobRunning;
            if (GUILayout.Button(new GUIContent(armed ? "AGAIN: DELETE" : "DELETE", "two taps: the shot's file MOVES to studio\\shots\\_deleted\\ (never destroyed); its take stays"), armed ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(24f))) { DeleteTap(); LabGui.Relayout(); }
            GUI.enabled = was;
            if (GUILayout.Button(new GUIContent("R", "read the shots folder again"), LabStyle.Btn, GUILayout.Width(28f), GUILayout.Height(24f))) { RefreshRows(); LabGui.Relayout(); }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            _listScroll = GUILayout.BeginScrollView(_listScroll, false, false);
            if (_rows.Count == 0)
                GUILayout.Label("no shots yet: NEW", LabStyle.Help);
            for (int i = 0; i < _rows.Count; i++)
            {
                ShotRow row = _rows[i];
                bool bold = row.Name == _workingName;
                // The working shot's row is bold, with "  *" after it while unsaved.
                if (GUILayout.Button(new GUIContent(row.Label + (bold && _unsaved ? "  *" : ""), row.Path + "  (" + row.Note + ")"), bold ? LabStyle.RowOn : LabStyle.Row, GUILayout.Height(24f)))
                {
                    Select(row);
                    LabGui.Relayout();
                }
            }
            GUILayout.EndScrollView();
            GUILayout.Label(new GUIContent("studio\\shots  (newest first)", ShotsDir), LabStyle.Small);
            GUILayout.EndArea();
        }

        // -------- LIVE: the game's 16:9 host, the key card, the newest still and camera --------
        private void DrawLive(Rect col)
        {
            float y = col.y + 6f;
            if (_liveNote.Length > 0)
            {
                _lineSt.normal.textColor = _liveNoteKind == MsgKind.Info ? LabStyle.Dim : LabMsg.ColorOf(_liveNoteKind);
                GUI.Label(new Rect(col.x + 12f, y, col.width - 24f, 18f), _liveNote, _lineSt);
            }
            y += 20f;
            // 135 px at the bottom of the column are left for the key card and the two "newest"
            // lines.
            Rect well = new Rect(col.x + 10f, y, col.width - 20f, col.yMax - y - 135f);
            float aspect = 16f / 9f;
            float w = well.width;
            float h = well.height;
            // A well too small to hold a host clears _hostOk, so no launch happens until it grows.
            if (w <= 8f || h <= 8f)
            {
                _hostOk = false;
                return;
            }
            // Fits 16:9 inside the well and centres it; example: a 900 x 400 well is wider than
            // 16:9, so the host is about 711 x 400 and centred sideways.
            if (w / h > aspect) w = h * aspect;
            else h = w / aspect;
            Rect host = new Rect(well.x + (well.width - w) * 0.5f, well.y + (well.height - h) * 0.5f, w, h);
            float scale = _app.UiScale;
            // The pixel rect is only updated on Repaint, scaled from GUI units by UiScale;
            // example: scale 1.5 turns a 711 x 400 host into 1067 x 600 px.
            if (Event.current.type == EventType.Repaint)
            {
                RectInt px = new RectInt(Mathf.RoundToInt(host.x * scale), Mathf.RoundToInt(host.y * scale), Mathf.RoundToInt(host.width * scale), Mathf.RoundToInt(host.height * scale));
                _hostPx = px;
                _hostOk = px.width >= 40 && px.height >= 40;
                LabStyle.Fill(new Rect(host.x - 3f, host.y - 3f, host.width + 6f, host.height + 6f), LabStyle.TexLine);
                LabStyle.Fill(new Rect(host.x - 1f, host.y - 1f, host.width + 2f, host.height + 2f), LabStyle.TexDeep);
            }
            // Until the preview is shown, the host shows the starting state or how to start LIVE.
            if (_live == null || !_live.Shown)
            {
                string say = _live != null ? "STARTING " + _liveScene + " ..."
                    : _liveWanted != null ? "STARTING " + _liveWanted + " ..."
                    : "LIVE is off -- pick a scene in the strip (START LIVE) to frame shots by hand";
                GUI.Label(new Rect(host.x + 10f, host.y + 10f, host.width - 20f, host.height - 20f), say, _centerSt);
            }

            // The key card starts 6 px into the 135 px reserved below the host.
            float ky = col.yMax - 135f + 6f;
            for (int i = 0; i < KeyCard.Length; i++)
            {
                _keySt.normal.textColor = i == 0 ? LabStyle.Teal : LabStyle.Dim;
                GUI.Label(new Rect(col.x + 14f, ky, col.width - 28f, 17f), KeyCard[i], _keySt);
                ky += 17f;
            }
            ky += 2f;
            _lineSt.normal.textColor = LabStyle.Dim2;
            GUI.Label(new Rect(col.x + 14f, ky, col.width - 28f, 18f), new GUIContent("newest still:  " + (_newestStill.Length > 0 ? _newestStill : "none yet (P in LIVE)"), StillsDir), _lineSt);
            ky += 19f;
            GUI.Label(new Rect(col.x + 14f, ky, col.width - 28f, 18f), new GUIContent("newest camera:  " + (_newestCam.Length > 0 ? _newestCam + "  -- USE CAMERA in the panel" : "none yet (C in LIVE)"), CamsDir), _lineSt);
        }

        // -------- the panel: the shot's form, its take, the cut --------
        public void DrawPanel(Rect r)
        {
            EnsureStyles();
            GUILayout.BeginArea(new Rect(r.x + 14f, r.y + 8f, r.width - 24f, r.height - 14f));
            _panelScroll = GUILayout.BeginScrollView(_panelScroll, false, true);
            DrawShot();
            GUILayout.Space(10f);
            DrawTake(r.width - 60f);
            GUILayout.Space(10f);
            DrawCut();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private void DrawShot()
        {
            GUILayout.Label("THE SHOT  " + (_workingName.Length > 0 ? "'" + _workingName + "'" : "(not saved yet)") + (_unsaved ? "  UNSAVED" : ""), LabStyle.Title);
            // Nothing but the heading shows until the studio has started, so the form never edits
            // a shot before one was opened.
            if (!_started) { GUILayout.Label("opening ...", LabStyle.Help); return; }
            GUILayout.Label("the bar saves it (1 SAVE ctrl+S, SAVE AS, OPEN); RECORD saves first. Numbers ease from the value to its END across the take (" + _shot.ease + ").", LabStyle.Help);
            // The rows only report their edits; Changed runs once at the end of the form.
            bool ch = false;

            ch |= Cycle("scene", ref _shot.scene, LabShot.Scenes, "where the take is shot (studio.py's flags)");
            ch |= Cycle("capture", ref _shot.capture, LabShot.Captures, "world = the vale / arena camera's own target at the size; screen = the whole window, UI included");
            ch |= Cycle("cam", ref _shot.cam, LabShot.Cams, "orbit round the target / follow a buddy / the scene's director / free (no change)");
            ch |= Cycle("ease", ref _shot.ease, LabShot.Eases, "how each value moves to its END: smoothstep or straight");

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("size", LabStyle.Label, GUILayout.Width(LW));
            ch |= SizeBtn("1080p", 1920, 1080);
            ch |= SizeBtn("4K", 3840, 2160);
            ch |= SizeBtn("VERTICAL", 1080, 1920);
            ch |= SizeBtn("SQUARE", 1080, 1080);
            GUILayout.EndHorizontal();
            // Each row carries its key, its range and the default shown from D; width and height
            // take 64 to 7680 px and fps 1 to 60.
            ch |= IntRow("studio.w", "width", ref _shot.width, 64, 7680, D.width);
            ch |= IntRow("studio.h", "height", ref _shot.height, 64, 7680, D.height);
            ch |= IntRow("studio.fps", "fps", ref _shot.fps, 1, 60, D.fps);
            ch |= Row("studio.sec", "seconds", ref _shot.seconds, 0.5f, 120f, D.seconds);
            // Frames comes from the shot, so the line follows seconds and fps as they change.
            GUILayout.Label("   = " + _shot.Frames + " frames", LabStyle.Small);
            ch |= Row("studio.warm", "warmup s", ref _shot.warmup, 0f, 120f, D.warmup);

            GUILayout.Space(4f);
            ch |= Row("studio.spd", "speed", ref _shot.speed, 1f, 256f, D.speed);
            ch |= Row("studio.spdE", "speed END", ref _shot.speedEnd, 1f, 256f, D.speedEnd);
            ch |= Row("studio.tod", "time of day", ref _shot.tod, -1f, 1f, D.tod);
            ch |= Row("studio.todE", "tod END", ref _shot.todEnd, -1f, 1f, D.todEnd);

            GUILayout.Space(4f);
            ch |= Row("studio.rad", "rad", ref _shot.rad, 2f, 200f, D.rad);
            ch |= Row("studio.radE", "rad END", ref _shot.radEnd, 2f, 200f, D.radEnd);
            ch |= Row("studio.th", "th", ref _shot.th, -6.3f, 6.3f, D.th);
            ch |= Row("studio.thE", "th END", ref _shot.thEnd, -6.3f, 6.3f, D.thEnd);
            ch |= Row("studio.ph", "ph", ref _shot.ph, 0.05f, 1.55f, D.ph);
            ch |= Row("studio.phE", "ph END", ref _shot.phEnd, 0.05f, 1.55f, D.phEnd);

            GUILayout.Space(4f);
            ch |= IntRow("studio.buddy", "buddy (follow)", ref _shot.buddy, 0, 999, D.buddy);
            // With use target off, the three target rows are disabled; their shown default is 0.
            ch |= LabGui.Bool("studio.ut", new GUIContent("use target", "orbit round the target below (off = the residents' centre)"), ref _shot.useTarget, D.useTarget, LW);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && _shot.useTarget;
            ch |= Row("studio.tx", "target x", ref _shot.target[0], -1000f, 1000f, 0f);
            ch |= Row("studio.ty", "target y", ref _shot.target[1], -1000f, 1000f, 0f);
            ch |= Row("studio.tz", "target z", ref _shot.target[2], -1000f, 1000f, 0f);
            GUI.enabled = wasEnabled;
            ch |= LabGui.Bool("studio.clean", new GUIContent("clean", "no UI, no select ring, no hand light in the take"), ref _shot.clean, D.clean, LW);

            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("flags", "extra launch flags for the take (ASCII, space separated)"), LabStyle.Label, GUILayout.Width(LW));
            // The text field caps the flags at 300 characters; the flags are compared after the
            // row so an edit counts as a change.
            string fl = GUILayout.TextField(_shot.flags ?? "", 300, LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(22f));
            GUILayout.EndHorizontal();
            if (fl != _shot.flags) { _shot.flags = fl; ch = true; }

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Both buttons read the newest camera file found by RefreshFiles.
            if (GUILayout.Button(new GUIContent("USE CAMERA", "the newest studio\\cams\\cam-*.json -> th / ph / rad (+ its target, or follow + buddy) as the START values"), LabStyle.BtnPri, GUILayout.Height(26f))) { UseCamera(false); LabGui.Relayout(); }
            if (GUILayout.Button(new GUIContent("USE AS END", "the newest camera file -> th END / ph END / rad END"), LabStyle.Btn, GUILayout.Height(26f))) { UseCamera(true); LabGui.Relayout(); }
            GUILayout.EndHorizontal();

            if (ch) Changed();
        }

        // One cycle picker: the label, the value like every other row.
        private bool Cycle(string label, ref string v, string[] all, string tip)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tip), LabStyle.Label, GUILayout.Width(LW));
            bool go = GUILayout.Button(new GUIContent(v.ToUpperInvariant() + "   >", "click: the next (" + string.Join(" / ", all) + ")"), LabStyle.Btn, GUILayout.Height(24f), GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            if (!go) return false;
            v = LabShot.Next(v, all);
            return true;
        }

        /// <summary>
        /// A click on the preset that already matches returns false, so it does not mark the shot
        /// changed.
        /// </summary>
        private bool SizeBtn(string label, int w, int h)
        {
            bool on = _shot.width == w && _shot.height == h;
            if (!GUILayout.Button(new GUIContent(label, w + " x " + h), on ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Height(24f))) return false;
            if (on) return false;
            _shot.width = w;
            _shot.height = h;
            LabGui.ForgetEdits();
            return true;
        }

        private static bool Row(string key, string label, ref float v, float min, float max, float def)
        {
            return LabGui.Float(key, new GUIContent(label), ref v, min, max, def, LW);
        }

        /// <summary>
        /// The integer is edited as a float, then rounded and clamped; it returns true only when
        /// the integer itself changed, so 29.6 becomes 30, but 30.2 on 30 changes nothing.
        /// </summary>
        private static bool IntRow(string key, string label, ref int v, int min, int max, int def)
        {
            float f = v;
            if (!LabGui.Float(key, new GUIContent(label), ref f, min, max, def, LW)) return false;
            int j = Mathf.Clamp(Mathf.RoundToInt(f), min, max);
            if (j == v) return false;
            v = j;
            return true;
        }

        // The working shot's take: frames, fps, seconds, pixels, wall, two thumbnails and OPEN FOLDER.
        private sealed class TakeInfo
        {
            public bool Has, Done;
            public int Frames, Fps, W, H;
            public DateTime Stamp;
            public string Name = "";
            public string Dir = "";
            public string Line1 = "";
            public string Line2 = "";
        }

        /// <summary>
        /// Two thumbnails side by side, each half the width less 12 px and at least 60; example:
        /// width 500 with a 1920 x 1080 take gives 244 x about 137, and an unknown size uses 9:16;
        /// height is clamped to 30 to 360.
        /// </summary>
        private void DrawTake(float width)
        {
            TakeInfo t = _take;
            GUILayout.Label("THE TAKE  " + (t.Name.Length > 0 ? "'" + t.Name + "'" : ""), LabStyle.Title);
            if (!t.Has)
            {
                GUILayout.Label("no take yet -- RECORD makes studio\\takes\\" + (t.Name.Length > 0 ? t.Name : "<name>") + "\\", LabStyle.Help);
                return;
            }
            GUILayout.Label(t.Line1, LabStyle.Value);
            if (t.Line2.Length > 0) GUILayout.Label(t.Line2, LabStyle.Small);

            float ww = Mathf.Max(60f, (width - 12f) * 0.5f);
            float ar = t.W > 0 && t.H > 0 ? (float)t.H / t.W : 0.5625f;
            float hh = Mathf.Clamp(ww * ar, 30f, 360f);
            GUILayout.BeginHorizontal();
            Thumb(_thumbA, "first frame", ww, hh);
            GUILayout.Space(8f);
            Thumb(_thumbB, "middle frame", ww, hh);
            GUILayout.EndHorizontal();
            if (GUILayout.Button(new GUIContent("OPEN FOLDER", t.Dir), LabStyle.Btn, GUILayout.Height(24f), GUILayout.Width(140f)))
                OpenFolder(t.Dir);
        }

        /// <summary>
        /// The background and frame are drawn on Repaint only; without a texture the box shows "(no
        /// frame)".
        /// </summary>
        private static void Thumb(Texture2D tex, string caption, float w, float h)
        {
            GUILayout.BeginVertical(GUILayout.Width(w));
            Rect rr = GUILayoutUtility.GetRect(w, h, GUILayout.Width(w), GUILayout.Height(h));
            if (Event.current.type == EventType.Repaint)
            {
                LabStyle.Fill(rr, LabStyle.TexDeep);
                if (tex != null) GUI.DrawTexture(rr, tex, ScaleMode.ScaleToFit, false);
            }
            if (tex == null) GUI.Label(rr, "(no frame)", _centerSt);
            GUILayout.Label(caption, LabStyle.Small);
            GUILayout.EndVertical();
        }

        // -------- the trailer cut: studio\trailer.json, read-only here --------
        private void DrawCut()
        {
            GUILayout.Label("THE CUT", LabStyle.Title);
            GUILayout.Label(new GUIContent(_cutHead, CutFile), LabStyle.Value);
            for (int i = 0; i < _cut.Count; i++) GUILayout.Label(_cut[i], LabStyle.Small);
            GUILayout.Label("read-only here: edit studio\\trailer.json by hand (the lab re-reads it when it changes)", LabStyle.Help);

            GUILayout.Space(4f);
            bool busy = JobRunning;
            bool was = GUI.enabled;
            GUILayout.BeginHorizontal();
            GUI.enabled = was && !busy;
            // RENDER TRAILER and TURNTABLE are disabled while any studio job runs; OPEN OUT stays
            // enabled.
            if (GUILayout.Button(new GUIContent("RENDER TRAILER", "python tools\\studio\\studio.py trailer: studio\\trailer.json -> studio\\out\\ (Blender's sequencer, headless; silent)"), LabStyle.BtnPri, GUILayout.Height(26f))) { RenderTrailer(); LabGui.Relayout(); }
            GUI.enabled = was;
            if (GUILayout.Button(new GUIContent("OPEN OUT", OutDir), LabStyle.Btn, GUILayout.Height(26f), GUILayout.Width(100f))) OpenFolder(OutDir);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUI.enabled = was && !busy;
            if (GUILayout.Button(new GUIContent("TURNTABLE", "python tools\\studio\\studio.py turntable <seed>: the lab's PRINT STL of the seed on a turntable (Blender) -> a take"), LabStyle.Btn, GUILayout.Height(26f), GUILayout.Width(120f))) { Turntable(); LabGui.Relayout(); }
            GUI.enabled = was;
            GUILayout.Label("seed", LabStyle.Small, GUILayout.Width(34f));
            // The seed field holds at most 48 characters; Turntable cleans it before use.
            _seed = GUILayout.TextField(_seed ?? "", 48, LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            GUILayout.EndHorizontal();
        }

        // ============================================================ THE STATION FILES (polled)

        private void InvalidateTake()
        {
            // Real keys contain '|', so "?" matches none of them and the next ReadTake reloads the
            // thumbnails; _filesAt 0 makes that happen on the next Update.
            _thumbKey = "?";
            _filesAt = 0.0;
        }

        private void RefreshFiles()
        {
            // Runs once a second while the studio is active: the take, the newest still and
            // camera, and the cut if its file changed.
            ReadTake();
            string path;
            _newestStill = Newest(StillsDir, "*.png", out path);
            _newestCam = Newest(CamsDir, "cam-*.json", out path);
            _newestCamPath = path;
            RefreshCut(false);
        }

        /// <summary>
        /// Returns the newest file's name with its write time, or empty; on equal times the first
        /// one found is kept, and any error gives empty.
        /// </summary>
        private static string Newest(string dir, string pattern, out string path)
        {
            path = "";
            try
            {
                if (!Directory.Exists(dir)) return "";
                DateTime best = DateTime.MinValue;
                foreach (string f in Directory.GetFiles(dir, pattern))
                {
                    DateTime t = File.GetLastWriteTime(f);
                    if (t > best) { best = t; path = f; }
                }
                return path.Length > 0 ? Path.GetFileName(path) + "  (" + best.ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ")" : "";
            }
            catch
            {
                return "";
            }
        }

        // The WORKING shot's take: done.json -> the summary; partial frames -> "unfinished: N frames";
        // no take / not saved -> RECORD's hint. The thumbnails load on change only.
        private void ReadTake()
        {
            // An unfiled shot still finds a take folder under its own cleaned name.
            string name = _workingName.Length > 0 ? _workingName : LabDisk.Clean(_shot.name ?? "");
            TakeInfo t = new TakeInfo { Name = name, Dir = Path.Combine(TakesDir, name) };
            string done = Path.Combine(t.Dir, "done.json");
            try
            {
                // The folder alone means a take exists; done.json marks it finished.
                if (name.Length > 0 && Directory.Exists(t.Dir))
                {
                    t.Has = true;
                    if (File.Exists(done))
                    {
                        t.Done = true;
                        t.Stamp = File.GetLastWriteTime(done);
                        string why;
                        // The JSON parser returns an object graph; anything but a dictionary is
                        // reported as unreadable with its reason.
                        var d = BuildBook.Json(LabDisk.Decode(File.ReadAllBytes(done)), out why) as Dictionary<string, object>;
                        if (d != null)
                        {
                            t.Frames = (int)N(d, "frames");
                            t.Fps = (int)N(d, "fps");
                            t.W = (int)N(d, "width");
                            t.H = (int)N(d, "height");
                            // Example: 300 frames at 30 fps reads "300 frames at 30 fps (10.0 s)";
                            // fps 0 shows "?" instead of dividing.
                            t.Line1 = t.Frames + " frames at " + t.Fps + " fps (" + (t.Fps > 0 ? ((double)t.Frames / t.Fps).ToString("0.0", CultureInfo.InvariantCulture) : "?") + " s), " + t.W + " x " + t.H;
                            t.Line2 = "wall " + N(d, "wallSeconds").ToString("0.0", CultureInfo.InvariantCulture) + " s,  dtProbe " + Val(d, "dtProbe") + ",  " + t.Stamp.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
                        }
                        else t.Line1 = "done.json does not read: " + why;
                    }
                    else
                    {
                        // Without done.json the count comes from progress.txt; -1 means none was
                        // readable, and Frames never goes below 0.
                        int n = ReadProgress(name);
                        t.Line1 = n >= 0 ? "unfinished: " + n + " frames so far (no done.json)" : "no done.json yet";
                        t.Frames = Math.Max(0, n);
                        t.Stamp = Directory.GetLastWriteTime(t.Dir);
                    }
                }
            }
            catch (Exception e)
            {
                t.Line1 = "the take does not read: " + LabText.Ascii(e.Message);
            }
            _take = t;
            // The thumbnails reload only when the name, finished state, stamp or frame count
            // change.
            string key = t.Name + "|" + t.Done + "|" + t.Stamp.Ticks + "|" + t.Frames;
            if (key == _thumbKey) return;
            _thumbKey = key;
            LoadThumbs(t);
        }

        /// <summary>
        /// Only numbers parsed as double count; a missing key or another type gives 0.
        /// </summary>
        private static double N(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v is double ? (double)v : 0.0;
        }

        /// <summary>
        /// A missing or null value gives "?"; numbers print with up to five decimals.
        /// </summary>
        private static string Val(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return "?";
            if (v is double) return ((double)v).ToString("0.#####", CultureInfo.InvariantCulture);
            return LabText.Ascii(v.ToString());
        }

        /// <summary>
        /// The first frame is f00000.png and the middle is frames / 2, so 300 frames gives
        /// f00150.png; a take with a single frame has no middle thumbnail.
        /// </summary>
        private void LoadThumbs(TakeInfo t)
        {
            FreeThumbs();
            if (!t.Has || t.Frames <= 0) return;
            _thumbA = Thumb(Path.Combine(t.Dir, "f00000.png"));
            int mid = t.Frames / 2;
            _thumbB = mid > 0 ? Thumb(Path.Combine(t.Dir, "f" + mid.ToString("00000", CultureInfo.InvariantCulture) + ".png")) : null;
        }

        // A thumbnail: a frame wider than 480 px is downscaled through a RenderTexture.
        private static Texture2D Thumb(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var src = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                if (!src.LoadImage(File.ReadAllBytes(path), false))
                {
                    UnityEngine.Object.Destroy(src);
                    return null;
                }
                if (src.width <= 480)
                {
                    src.name = "studio-thumb";
                    return src;
                }
                // Frames wider than 480 px are scaled to 480 keeping the aspect ratio, so 1920 x
                // 1080 becomes 480 x 270.
                int w = 480, h = Mathf.Max(1, Mathf.RoundToInt(480f * src.height / src.width));
                RenderTexture small = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                // ReadPixels reads from the active RenderTexture, so the active one is swapped in
                // and restored after.
                RenderTexture old = RenderTexture.active;
                Graphics.Blit(src, small);
                RenderTexture.active = small;
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "studio-thumb", hideFlags = HideFlags.HideAndDontSave };
                t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                t.Apply(false, false);
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(small);
                // The full-size source is destroyed once the small copy exists; the caller owns
                // the returned texture and frees it in FreeThumbs.
                UnityEngine.Object.Destroy(src);
                return t;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LAB] studio: a thumbnail did not load: " + LabText.Ascii(e.Message));
                return null;
            }
        }

        /// <summary>
        /// Frees both textures, since they are HideAndDontSave and are not freed with the scene.
        /// </summary>
        private void FreeThumbs()
        {
            if (_thumbA != null) { UnityEngine.Object.Destroy(_thumbA); _thumbA = null; }
            if (_thumbB != null) { UnityEngine.Object.Destroy(_thumbB); _thumbB = null; }
        }

        private void OpenFolder(string dir)
        {
            try
            {
                // The folder is created first, so OPEN FOLDER works before anything has been
                // written there.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = false });
            }
            catch (Exception e)
            {
                _app.Say("OPEN FOLDER failed: " + LabText.Ascii(e.Message), MsgKind.Refused);
            }
        }

        // ============================================================ USE CAMERA

        private void UseCamera(bool asEnd)
        {
            // Works only on a camera file that still exists; RefreshFiles keeps the path current
            // once a second.
            if (_newestCamPath.Length == 0 || !File.Exists(_newestCamPath))
            {
                _app.Say("USE CAMERA: no camera file yet -- in LIVE press C (it writes studio\\cams\\cam-<stamp>.json)", MsgKind.Warn);
                return;
            }
            Dictionary<string, object> d;
            try
            {
                string why;
                d = BuildBook.Json(LabDisk.Decode(File.ReadAllBytes(_newestCamPath)), out why) as Dictionary<string, object>;
                if (d == null)
                {
                    _app.Say("USE CAMERA: " + Path.GetFileName(_newestCamPath) + " does not read (" + why + ")", MsgKind.Refused);
                    return;
                }
            }
            catch (Exception e)
            {
                _app.Say("USE CAMERA: " + LabText.Ascii(e.Message), MsgKind.Refused);
                return;
            }
            // Missing keys read as 0, so a file without rad is refused rather than giving a zero
            // orbit.
            float th = (float)N(d, "th"), ph = (float)N(d, "ph"), rad = (float)N(d, "rad");
            if (rad <= 0f)
            {
                _app.Say("USE CAMERA: " + Path.GetFileName(_newestCamPath) + " has no orbit (rad " + rad + ")", MsgKind.Refused);
                return;
            }
            // follow counts when it is true or a non-zero number.
            bool follow = d.TryGetValue("follow", out object fo) && ((fo is bool b && b) || (fo is double nn && nn != 0.0));
            string scene = d.ContainsKey("scene") ? Val(d, "scene") : "";
            // AS END sets only the three END values and leaves the cam, buddy and target alone.
            if (asEnd)
            {
                _shot.thEnd = th;
                _shot.phEnd = ph;
                _shot.radEnd = rad;
            }
            else
            {
                _shot.th = th;
                _shot.ph = ph;
                _shot.rad = rad;
                // A follow camera switches the shot to follow that buddy and turns the target off.
                if (follow)
                {
                    _shot.cam = "follow";
                    _shot.buddy = (int)N(d, "buddy");
                    _shot.useTarget = false;
                }
                else if (d.TryGetValue("target", out object tv) && tv is List<object> t && t.Count == 3 && t[0] is double && t[1] is double && t[2] is double)
                {
                    // A target is taken only as a list of three numbers; it turns the target on
                    // and moves a follow or free cam to orbit.
                    _shot.target = new[] { (float)(double)t[0], (float)(double)t[1], (float)(double)t[2] };
                    _shot.useTarget = true;
                    if (_shot.cam == "follow" || _shot.cam == "free") _shot.cam = "orbit";
                }
            }
            // The values go through Changed, so they are clamped to the form's ranges.
            Changed();
            LabGui.ForgetEdits();
            // The message warns when the camera was framed in another scene than the shot's.
            _app.Say("USE CAMERA" + (asEnd ? " AS END" : "") + ": " + Path.GetFileName(_newestCamPath) + " -> th " + F(th) + ", ph " + F(ph) + ", rad " + F(rad) + (asEnd ? " (the END values)" : follow ? " + follow buddy " + _shot.buddy : _shot.useTarget ? " + its target" : "") + (scene.Length > 0 && scene != "?" && scene != _shot.scene ? "  -- NOTE: framed in '" + scene + "', the shot is '" + _shot.scene + "'" : ""), MsgKind.Done);
        }

        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // ============================================================ THE TRAILER CUT

        private void RefreshCut(bool force)
        {
            // Reads the trailer cut for display only; with force false it re-parses only when the
            // file's write time changed.
            try
            {
                if (!File.Exists(CutFile))
                {
                    // The heading is rewritten only when a file was there before or on force, so
                    // the check costs nothing once the file stays absent.
                    if (_cutAt != DateTime.MinValue || force)
                    {
                        _cut.Clear();
                        _cutHead = "no cut yet -- " + CutFile + " (studio.py seed copies the starter)";
                        _cutAt = DateTime.MinValue;
                    }
                    return;
                }
                DateTime t = File.GetLastWriteTime(CutFile);
                // An unchanged write time skips the parse unless forced.
                if (!force && t == _cutAt) return;
                _cutAt = t;
                _cut.Clear();
                string why;
                var d = BuildBook.Json(LabDisk.Decode(File.ReadAllBytes(CutFile)), out why) as Dictionary<string, object>;
                if (d == null)
                {
                    _cutHead = "trailer.json does not read: " + why;
                    return;
                }
                object cv;
                var arr = d.TryGetValue("clips", out cv) ? cv as List<object> : null;
                double fps = N(d, "fps");
                // A missing or non-positive fps is shown as 30.
                if (fps <= 0.0) fps = 30.0;
                double total = 0.0;
                if (arr != null)
                    for (int i = 0; i < arr.Count; i++)
                    {
                        var c = arr[i] as Dictionary<string, object>;
                        if (c == null) continue;
                        // A clip without seconds counts as 3 s, both in its out time and in the
                        // total.
                        double secs = c.ContainsKey("seconds") ? N(c, "seconds") : 3.0;
                        double inAt = N(c, "in");
                        total += secs;
                        // The source shown is the first of take, still or card found in the clip,
                        // else black.
                        string show = c.ContainsKey("take") ? "take " + Val(c, "take") : c.ContainsKey("still") ? "still " + Val(c, "still") : c.ContainsKey("card") ? "card" : "black";
                        string called = c.ContainsKey("name") ? Val(c, "name") + "  " : "";
                        string title = c.ContainsKey("title") ? "  \"" + Val(c, "title") + "\"" : "";
                        // out defaults to in plus seconds; example: in 1.5 with 3 s shows "in 1.5
                        // s  out 4.5 s".
                        _cut.Add((i + 1).ToString("00", CultureInfo.InvariantCulture) + "  " + called + show + "  in " + inAt.ToString("0.0#", CultureInfo.InvariantCulture) + " s  out " + (c.ContainsKey("out") ? N(c, "out") : inAt + secs).ToString("0.0#", CultureInfo.InvariantCulture) + " s" + title);
                    }
                _cutHead = (d.ContainsKey("name") ? Val(d, "name") : "trailer") + ": " + _cut.Count + " clips, ~" + total.ToString("0", CultureInfo.InvariantCulture) + " s at " + fps.ToString("0", CultureInfo.InvariantCulture) + " fps  (" + t.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
            }
            catch (Exception e)
            {
                _cutHead = "trailer.json does not read: " + LabText.Ascii(e.Message);
            }
        }

        // ============================================================ THE BUILD (shot jobs)

        internal bool JobRunning { get { return _job != null && !_job.Done; } }

        /// <summary>
        /// Returns the reason a job cannot start, or null: one job at a time, no lab build, the
        /// tool present and Python on PATH.
        /// </summary>
        private string JobBlock()
        {
            if (JobRunning) return _job.Title + " is running -- CANCEL it first";
            if (LabBuild.Running) return "a build is running (FILES & BUILD) -- one job at a time";
            if (!File.Exists(Tool)) return "no studio tool at " + Tool;
            string exe, pre;
            if (!Pythons.Find(Environment.GetEnvironmentVariable("PATH"), out exe, out pre)) return "python is not on PATH";
            return null;
        }

        private void Record(bool all)
        {
            string block = JobBlock();
            if (block != null)
            {
                _app.Say("RECORD REFUSED: " + block, MsgKind.Refused);
                return;
            }
            // A shot without a file cannot be recorded by path, so the SAVE AS prompt opens
            // instead.
            if (!all && _workingName.Length == 0)
            {
                _app.Say("RECORD: save the shot under a name first (SAVE AS) -- then RECORD", MsgKind.Warn);
                _app.Bench.SaveAsPrompt(this);
                return;
            }
            string w;
            // Unsaved edits are written first, so the tool records what the form shows; a failed
            // write refuses the recording.
            if (_unsaved && _workingName.Length > 0 && !WriteShot(_workingName, out w))
            {
                _app.Say("RECORD REFUSED: " + w, MsgKind.Refused);
                return;
            }
            // LIVE and UI LAYOUT's game are stopped, since the recording runs a preview of its
            // own.
            if (_live != null || _liveWanted != null) StopLive("RECORD runs its own preview");
            if (_app.UiLayout != null)
            {
                try
                {
                    _app.UiLayout.StopEmbed("the STUDIO is recording (a preview of its own)");
                }
                catch
                {
                }
            }
            if (all)
            {
                var n = _rows.Count;
                // RECORD ALL gets a 240 min limit and no shot name; TickJob learns each shot from
                // the tool's output.
                StartJob("record-all", "STUDIO RECORD ALL", "all",
                    240, "", 0);
                if (_job != null)
                    _app.Say("RECORD ALL started: python tools\\studio\\studio.py all (" + n + " shots) -- the progress line follows; CANCEL stops the whole tree", MsgKind.Info);
            }
            else
            {
                string spec = Path.Combine(ShotsDir, _workingName + ".json");
                int frames = _shot.Frames;
                // The limit is 10 min plus (warmup * 4 + frames, times 2.5 above 4 megapixels) /
                // 60, clamped to 10 to 240; example: 5 s warmup, 300 frames at 1920 x 1080 gives
                // 10 + 320 / 60, rounded up to 16 min.
                int min = Mathf.Clamp(Mathf.CeilToInt(10f + (_shot.warmup * 4f + frames * (_shot.width * _shot.height > 4000000 ? 2.5f : 1f)) / 60f), 10, 240);
                StartJob("record", "STUDIO RECORD " + _workingName, "shot \"" + spec + "\"", min, _workingName, frames);
                if (_job != null)
                    _app.Say("RECORD '" + _workingName + "' started: " + frames + " frames at " + _shot.fps + " fps, " + _shot.width + " x " + _shot.height + " (limit " + min + " min) -- CANCEL stops the whole tree", MsgKind.Info);
            }
        }

        private void RenderTrailer()
        {
            string block = JobBlock();
            if (block != null)
            {
                _app.Say("RENDER TRAILER REFUSED: " + block, MsgKind.Refused);
                return;
            }
            if (!File.Exists(CutFile))
            {
                _app.Say("RENDER TRAILER REFUSED: no cut at " + CutFile, MsgKind.Refused);
                return;
            }
            // The trailer render gets a 90 min limit and no shot progress.
            StartJob("trailer", "STUDIO TRAILER", "trailer", 90, "", 0);
            if (_job != null) _app.Say("RENDER TRAILER started: python tools\\studio\\studio.py trailer (Blender, headless) -> studio\\out\\", MsgKind.Info);
        }

        private void Turntable()
        {
            // The seed is cleaned like a shot name; one that cleans to nothing is refused before
            // the job checks.
            string s = LabDisk.Clean(_seed ?? "");
            if (s.Length == 0)
            {
                _app.Say("TURNTABLE: type a seed first (e.g. aurora-7)", MsgKind.Warn);
                return;
            }
            string block = JobBlock();
            if (block != null)
            {
                _app.Say("TURNTABLE REFUSED: " + block, MsgKind.Refused);
                return;
            }
            StartJob("turntable", "STUDIO TURNTABLE " + s, "turntable " + s, 60, "", 0);
            if (_job != null) _app.Say("TURNTABLE '" + s + "' started: python tools\\studio\\studio.py turntable " + s + " (the PRINT STL, Blender) -> studio\\takes\\", MsgKind.Info);
        }

        // One studio job through BuildRunner: python -u studio.py <cmd>, unbuffered, UTF-8.
        private void StartJob(string kind, string title, string cmd, int minutes, string shot, int frames)
        {
            string exe, pre;
            // Callers have passed JobBlock, which already found Python; exe falls back to
            // python.exe, and pre goes before the script's arguments.
            Pythons.Find(Environment.GetEnvironmentVariable("PATH"), out exe, out pre);
            // Example Args: pre + -u "...\studio.py" shot "...\shots\dusk.json"; the limit goes to
            // BuildRunner in milliseconds.
            BuildJob j = new BuildJob { Kind = "studio-" + kind, Title = title, Exe = exe ?? "python.exe", Args = pre + "-u \"" + Tool + "\" " + cmd, WorkDir = Docs, TimeoutMs = minutes * 60 * 1000 };
            // Unbuffered UTF-8 output, so the progress line sees the tool's lines as they are
            // printed.
            j.Env["PYTHONUNBUFFERED"] = "1";
            j.Env["PYTHONIOENCODING"] = "utf-8";
            string why;
            if (!BuildRunner.TryStart(j, out why))
            {
                _app.Say(title + " REFUSED: " + why, MsgKind.Refused);
                return;
            }
            // The job and its progress fields are set only once BuildRunner has started it.
            _job = j;
            _jobShot = shot ?? "";
            _jobFrames = frames;
            _progress = "starting ...";
            _jobLast = "";
            _progAt = 0.0;
            Debug.Log("[LAB] studio: " + title + " started -- " + LabText.Ascii(j.Exe + " " + j.Args) + " (limit " + minutes + " min)");
        }

        /// <summary>
        /// Returns at once; TickJob reports the end once the job is done.
        /// </summary>
        private void CancelJob()
        {
            BuildJob j = _job;
            if (j == null || j.Done) return;
            BuildRunner.Cancel(j);
            _app.Say("CANCELLING " + j.Title + " -- the top process (python) first, then the preview / Blender below it (the whole tree) ...", MsgKind.Warn);
        }

        private void TickJob(double now)
        {
            BuildJob j = _job;
            if (j == null) return;
            // A finished job is cleared first, then reported as cancelled, timed out, clean or
            // failed, with the tool's most telling line.
            if (j.Done)
            {
                _job = null;
                string last = LastToolLine(j, 400);
                string clock = BuildRunner.Clock(j.Clock.ElapsedMilliseconds);
                Debug.Log("[LAB] studio: " + j.Title + " ended (exit " + j.ExitCode + ") in " + clock);
                if (j.Cancelled) _app.Say(j.Title + " CANCELLED after " + clock + " -- the whole process tree was stopped", MsgKind.Warn);
                else if (j.TimedOut) _app.Say(j.Title + " TIMED OUT after " + clock + " -- the whole tree was stopped; " + last, MsgKind.Refused);
                else if (j.ExitCode == 0) _app.Say(j.Title + " CLEAN in " + clock + (last.Length > 0 ? " -- " + last : ""), MsgKind.Done);
                else _app.Say(j.Title + " FAILED (exit " + j.ExitCode + ") after " + clock + " -- " + (last.Length > 0 ? last : "no words from the tool"), MsgKind.Refused);
                _progress = "";
                _jobShot = "";
                // The job may have written a take or changed the cut, so both are read again.
                InvalidateTake();
                RefreshCut(true);
                return;
            }
            if (now < _progAt) return;
            _progAt = now + 0.5;
            // Only the last 30 output lines are scanned, every half second.
            string[] tail = j.LinesCopy(30);
            string shot = _jobShot;
            int frames = _jobFrames;
            _jobLast = tail.Length > 0 ? Strip(tail[tail.Length - 1]) : "";
            if (_jobLast.Length > 90) _jobLast = _jobLast.Substring(0, 88) + "..";
            for (int i = tail.Length - 1; i >= 0; i--)
            {
                string l = tail[i];
                // For RECORD ALL, or a job without a shot, the newest "[STUDIO-TOOL] shot <name>:"
                // line names the current shot; example: "[STUDIO-TOOL] shot dusk: ..." gives dusk
                // and its frame count from the shot file.
                if (shot.Length == 0 || j.Kind == "studio-record-all")
                {
                    if (l.StartsWith("[STUDIO-TOOL] shot ", StringComparison.Ordinal))
                    {
                        int colon = l.IndexOf(':', "[STUDIO-TOOL] shot ".Length);
                        // No colon, or a colon right after the prefix, ends the search without a
                        // shot name.
                        if (colon <= "[STUDIO-TOOL] shot ".Length) break;
                        shot = l.Substring("[STUDIO-TOOL] shot ".Length, colon - "[STUDIO-TOOL] shot ".Length).Trim();
                        frames = FramesOf(shot);
                        break;
                    }
                }
            }
            string head = "";
            if (shot.Length > 0)
            {
                int done = ReadProgress(shot);
                // Example: "dusk: frames 120/300"; an unread progress shows 0, and an unknown
                // total shows "?".
                head = shot + ": frames " + (done >= 0 ? done.ToString(CultureInfo.InvariantCulture) : "0") + "/" + (frames > 0 ? frames.ToString(CultureInfo.InvariantCulture) : "?");
            }
            _progress = (head.Length > 0 ? head + "   " : "") + BuildRunner.Clock(j.Clock.ElapsedMilliseconds) + (_jobLast.Length > 0 ? "   " + _jobLast : "");
        }

        /// <summary>
        /// The working shot answers from the form; another shot is read from its file, and any
        /// failure gives 0, shown as "?".
        /// </summary>
        private int FramesOf(string shot)
        {
            if (shot == _workingName) return _shot.Frames;
            try
            {
                string p = Path.Combine(ShotsDir, shot + ".json");
                if (!File.Exists(p)) return 0;
                string why;
                var s = LabShot.FromJson(LabDisk.Decode(File.ReadAllBytes(p)), out why);
                return s != null ? s.Frames : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads the leading digits of the take's progress.txt, so "120 of 300" gives 120; no file
        /// or no digits gives -1.
        /// </summary>
        private static int ReadProgress(string shot)
        {
            try
            {
                string p = Path.Combine(Path.Combine(TakesDir, shot), "progress.txt");
                if (File.Exists(p))
                {
                    string t = File.ReadAllText(p).Trim();
                    int i = 0;
                    while (i < t.Length && char.IsDigit(t[i])) i++;
                    int v;
                    if (i > 0 && int.TryParse(t.Substring(0, i), NumberStyles.None, CultureInfo.InvariantCulture, out v)) return v;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Picks the most telling line from the last n lines: the newest FAIL or Traceback, else
        /// the newest tool line without its prefix, else the last line.
        /// </summary>
        private static string LastToolLine(BuildJob j, int n)
        {
            string[] tail = j.LinesCopy(n);
            for (int i = tail.Length - 1; i >= 0; i--)
                if (tail[i].StartsWith("FAIL", StringComparison.Ordinal) || tail[i].StartsWith("Traceback", StringComparison.Ordinal)) return tail[i];
            for (int i = tail.Length - 1; i >= 0; i--)
                if (tail[i].StartsWith("[STUDIO-TOOL]", StringComparison.Ordinal)) return Strip(tail[i]);
            return tail.Length > 0 ? tail[tail.Length - 1] : "";
        }

        /// <summary>
        /// 14 is the length of "[STUDIO-TOOL] ".
        /// </summary>
        private static string Strip(string l)
        {
            return l.StartsWith("[STUDIO-TOOL] ", StringComparison.Ordinal) ? l.Substring(14) : l;
        }

        // -------- the host surface --------
        string IBench.BenchTitle { get { return "STUDIO SHOT"; } }
        string IBench.BenchKind { get { return "shot"; } }
        string IBench.BenchName { get { return _workingName; } }
        /// <summary>
        /// Reports one unsaved file or none, and none before the studio has started.
        /// </summary>
        int IBench.BenchUnsaved { get { return _started && _unsaved ? 1 : 0; } }
        bool IBench.BenchSave(out string msg)
        {
            if (!_started)
            {
                msg = "NOT SAVED: the STUDIO has not opened a shot yet";
                return false;
            }
            // A shot without a file has an empty name here, which WriteShot refuses with the
            // "needs a name" message.
            return WriteShot(_workingName, out msg);
        }
        bool IBench.BenchExists(string name)
        {
            // Checks the cleaned name, the same name WriteShot would write.
            try { return File.Exists(Path.Combine(ShotsDir, LabDisk.Clean(name ?? "") + ".json")); }
            catch { return false; }
        }

        bool IBench.BenchSaveAs(string name, bool replace, out string msg)
        {
            // SAVE AS can arrive before the first Enter, so the folders and list are set up first.
            EnsureStarted();
            string n = LabDisk.Clean(name ?? "");
            // Another shot's file is only overwritten with replace; saving again under the working
            // name is allowed.
            if (!replace && n != _workingName && File.Exists(Path.Combine(ShotsDir, n + ".json")))
            {
                msg = "NOT SAVED: shot '" + n + "' exists";
                return false;
            }
            return WriteShot(n, out msg);
        }

        /// <summary>
        /// Own shots come first, newest first, with the working one marked; then the starters,
        /// which open as NEW shots.
        /// </summary>
        void IBench.BenchList(List<BenchFile> into)
        {
            if (!_started) RefreshRows();
            foreach (ShotRow r in _rows)
                into.Add(new BenchFile { Group = "YOUR SHOTS (StyleLab\\studio\\shots)", Label = r.Name, Note = (r.Name == _workingName ? "working  " : "") + r.Note, Path = r.Path, Time = r.Time });
            try
            {
                if (Directory.Exists(StarterDir))
                    foreach (string p in Directory.GetFiles(StarterDir, "*.json"))
                        into.Add(new BenchFile { Group = "THE STARTERS (tools\\studio\\shots: opened as a NEW shot)", Label = Path.GetFileNameWithoutExtension(p), Note = "read-only", Path = p, Time = File.GetLastWriteTime(p) });
            }
            catch { }
        }

        /// <summary>
        /// _started is set so a later first Enter does not open the newest shot over this one.
        /// </summary>
        bool IBench.BenchOpen(BenchFile f, out string msg)
        {
            _started = true;
            bool ok = OpenFile(f != null ? f.Path : "", false, out msg);
            // The list is re-read after a successful open, so it reflects the folder as it is now.
            if (ok) RefreshRows();
            return ok;
        }

        bool IBench.BenchOpenPath(string path, out string msg)
        {
            _started = true;
            // Surrounding spaces and quotes are trimmed from a pasted path.
            return OpenFile((path ?? "").Trim().Trim('"'), false, out msg);
        }

        string IBench.PreviewVerb { get { return null; } }
        /// <summary>
        /// Refuses always; a shot is framed on LIVE instead.
        /// </summary>
        bool IBench.BenchPreview(out string msg)
        {
            msg = "a studio shot has no phone preview -- LIVE frames it on the PC preview";
            return false;
        }

        string IBench.BakeVerb { get { return null; } }
        /// <summary>
        /// Shots are never baked, so every bake entry refuses.
        /// </summary>
        string IBench.BakeBlock() { return "a studio shot is not baked -- it never ships (B18.5 ruling 3: the lab only)"; }
        string IBench.BakeWhat() { return ""; }
        bool IBench.BenchBake(out string msg) { msg = "a studio shot is not baked"; return false; }
        string IBench.InGame { get { return ""; } }

        /// <summary>
        /// Deleting the working shot through the bench keeps the form's values but drops its file
        /// name and baseline, so it shows unsaved.
        /// </summary>
        void IBench.BenchDeleted(string name)
        {
            if (name == _workingName)
            {
                _workingName = "";
                _savedCanon = null;
                Changed();
            }
            RefreshRows();
        }

        // ============================================================ LIFECYCLE

        public void Enter()
        {
            // _active is set even before Begin; the first Enter after Begin starts the studio, and
            // every Enter re-reads the list and the cut and asks for a file refresh.
            _active = true;
            if (!_begun) return;
            EnsureStarted();
            RefreshRows();
            RefreshCut(true);
            _filesAt = 0;
        }

        public void Leave()
        {
            // Leaving stops LIVE, pending or running, since the preview is shown only inside the
            // studio.
            if (!_active) return;
            _active = false;
            if (_live != null || _liveWanted != null) StopLive("the STUDIO was left");
        }

        /// <summary>
        /// While covered, ApplyLiveVisibility hides the preview.
        /// </summary>
        public void SetCovered(bool covered) { _covered = covered; }

        public void Update(float dt, bool active)
        {
            // The job and LIVE tick on every frame, even while inactive, so a job ends and a
            // stopping preview is reaped; the file refresh runs only while active and started.
            if (!_begun || _disposed) return;
            _active = active;
            double now = Now;
            TickJob(now);
            TickLive(now);
            if (!active || !_started) return;
            if (now >= _filesAt)
            {
                _filesAt = now + 1.0;
                RefreshFiles();
            }
        }

        public void Dispose()
        {
            // A running job gets CancelNow with a 10000 ms wait; then the previews are stopped and
            // the thumbnails freed, and _disposed makes any later call a no-op.
            if (_disposed) return;
            _disposed = true;
            var j = _job;
            if (j != null && !j.Done)
            {
                try
                {
                    BuildRunner.CancelNow(j, 10000);
                    Debug.Log("[LAB] studio: the lab closed -- " + j.Title + " was cancelled (the whole process tree)");
                }
                catch
                {
                }
            }
            DisposeLive();
            FreeThumbs();
        }

        // ============================================================ MISC / STYLES

        private static double Now { get { return Time.realtimeSinceStartupAsDouble; } }

        /// <summary>
        /// Built once and then reused; the clipped, non-wrapping styles keep the status and key
        /// lines on one row each.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_lineSt != null) return;
            _lineSt = new GUIStyle(LabStyle.Label) { wordWrap = false, clipping = TextClipping.Clip, fontSize = 12 };
            _centerSt = new GUIStyle(LabStyle.Help) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _keySt = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip, fontSize = 12 };
            _keySt.normal.textColor = LabStyle.Dim;
        }
    }
}
