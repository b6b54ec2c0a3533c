using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Buddies.Data.Market;
using UnityEngine;

namespace Buddies.Lab
{
    // THE FILES in the lab UI: the SHIP THE STYLE view. BUDDY LOOK, VOICE, MOVES, UI LAYOUT,
    // VALE LAYOUT, THEME, KIT FAMILY, TEXT, SOUND share one click path -- pick a kind row in the
    // left panel, the bar acts on it. DEEDS has NO save (the catalogue is BAKED content, not
    // JSON). THE LAB'S OWN BUILDS live in the viewport: the build form, the job, the gates.
    // Split across partial files: the files half here (the tool bar, the left panel = the rows
    // + the open kind's file lists), the rows half and the table of kinds in LabFiles2.cs, the
    // viewport half in LabFiles3.cs.
    // SAVED counts the JSON files in the kind's folder; a station that is not up reads
    // "(its station arrives with its build)".
    internal sealed partial class LabFiles
    {
        private readonly StyleLabApp _app;

        // the SHIP THE STYLE rows (LabFiles2.cs) + the open kind's file lists
        private readonly Row[] _rows = new Row[Kinds.Length];
        /// <summary>
        /// _sel indexes Kinds and is always kept in range: PickKind rejects anything outside
        /// 0..Kinds.Length-1, and Enter only takes KindOfStation's result when it is not -1.
        /// </summary>
        private int _sel;
        /// <summary>
        /// Starts at -1 so the first Update with the screen active reads the files at once; Changed
        /// and WatchPhone set it to 0 to force a read on the next tick.
        /// </summary>
        private float _nextRefresh = -1f;
        private readonly List<BenchFile> _files = new List<BenchFile>();
        /// <summary>
        /// Null when the list succeeded; it holds only the open kind's failure, and Refresh clears
        /// it before every read.
        /// </summary>
        private string _filesWhy; // why the open kind's file list failed -- or null
        private readonly List<string> _deeds = new List<string>(); // the open kind's list: the catalogue, read-only
        private Vector2 _panelScroll;
        private Vector2 _linesScroll;

        // THE LAB'S OWN BUILDS (LabFiles3.cs): every button reads LabShip.Snap's cached block
        private readonly Dictionary<string, string> _phone = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _lastInstallLine = "";
        private bool _lastInstallOk = true;
        /// <summary>
        /// -1 means nothing has been cached yet; Cache resets these to -1 when another job is
        /// shown, so the first frame always rebuilds its text.
        /// </summary>
        private int _linesVer = -1, _stagesVer = -1, _tailVer = -1;
        /// <summary>
        /// Busy state from the previous frame: WatchPhone acts only on the busy-to-idle edge, so
        /// each finished phone action is parsed once.
        /// </summary>
        private bool _adbWas;
        private string _linesText = "", _stagesText = "", _tailText = "";
        private Vector2 _viewScroll;  // the whole viewport scrolls: the gates + the tail need it
        /// <summary>
        /// Indexed by (int)BuildKind, so every BuildKind value must stay below 8, or RemakeKeyLines
        /// and BuildKey throw IndexOutOfRangeException.
        /// </summary>
        private readonly string[] _keyLine = new string[8];
        private readonly bool[] _keyBad = new bool[8];
        private BuildJob _shown;
        private string _gatesText = "";
        /// <summary>
        /// Cached PickKind delegate, handed to LabShip.Draw every frame without a new allocation
        /// each time.
        /// </summary>
        private Action<int> _pick;
        private bool _gatesWarn;
        /// <summary>
        /// The gates state object the text was last built from; only a reference compare is done,
        /// so a new object from LabBuild is what triggers a rebuild.
        /// </summary>
        private object _gatesFor;
        private bool _gatesBusyWas;
        private string _jobHead = "";
        /// <summary>
        /// -1 never matches a real elapsed second, so the head is always rebuilt after a reset.
        /// </summary>
        private long _jobSec = -1;
        private int _jobStage = -1;
        private bool _jobWarn, _jobOn;
        private BuildJob _jobFor;

        /// <summary>
        /// The constructor starts LabBuild and LabShip, so both are ready before the first Enter or
        /// Update.
        /// </summary>
        public LabFiles(StyleLabApp app)
        {
            _app = app;
            LabBuild.Init(app);
            LabShip.Init();
        }

        // the kind rows of the SHIP THE STYLE view, in the panel's order.
        // DEEDS stays last (the catalogue rows are BAKED content, not JSON).
        internal static readonly string[] Kinds = { "buddy-tune", "voice", "moves", "ui", "layout", "theme", "kit", "text", "sound", "deeds" };

        /// <summary>
        /// Parallel to Kinds: index i is the title of Kinds[i], so both arrays must keep the same
        /// length and the same order.
        /// </summary>
        internal static readonly string[] Titles =
        {
            "BUDDY LOOK", "VOICE", "MOVES", "UI LAYOUT", "VALE LAYOUT", "THEME", "KIT FAMILY",
            "TEXT", "SOUND", "DEEDS"
        };

        /// <summary>
        /// One kind row's three display strings; "-" means not read yet, or nothing sent to the
        /// phone.
        /// </summary>
        private sealed class Row
        {
            public string Saved = "-";
            public string Baked = "-";
            public string Phone = "-";
        }

        // the lab's own build buttons (DEV APK joins them with the phone preview on)
        private static readonly BuildKind[] LabKeys =
        {
            BuildKind.Preview, BuildKind.StyleLab
        };

        /// <summary>
        /// Also the full set RemakeKeyLines fills, so every build button either list can show has a
        /// cached line.
        /// </summary>
        private static readonly BuildKind[] LabKeysDev =
        {
            BuildKind.DevApk, BuildKind.Preview, BuildKind.StyleLab
        };

        /// <summary>
        /// Assumes DEEDS is the last entry of Kinds; moving it breaks this count.
        /// </summary>
        internal static int StationKinds { get { return Kinds.Length - 1; } } // all but DEEDS

        public void Enter()
        {
            // Coming from a style station selects that station's row; from anywhere else the last
            // selection is kept.
            int k = KindOfStation(_app.Previous);
            if (k >= 0) { _sel = k; _panelScroll = Vector2.zero; }
            Refresh();
            // false asks for a plain refresh; READ AGAIN passes true.
            LabBuild.RefreshGates(false); // the state is remembered while the window lives
            if (_app.Presets != null) _app.Presets.Refresh(); // fresh lists for the preset-editors' tabs
            LabShip.Dirty();
        }

        public void Leave() { }

        // the SHIP THE STYLE kind row a station's own app-bar button lands on (-1: not one of the
        // style stations)
        internal static int KindOfStation(StyleLabApp.Station s)
        {
            switch (s)
            {
                case StyleLabApp.Station.Buddy: return Array.IndexOf(Kinds, "buddy-tune");
                case StyleLabApp.Station.Voice: return Array.IndexOf(Kinds, "voice");
                case StyleLabApp.Station.Moves: return Array.IndexOf(Kinds, "moves");
                case StyleLabApp.Station.UiLayout: return Array.IndexOf(Kinds, "ui");
                case StyleLabApp.Station.Habitat: return Array.IndexOf(Kinds, "layout");
                case StyleLabApp.Station.Theme: return Array.IndexOf(Kinds, "theme");
                case StyleLabApp.Station.Kits: return Array.IndexOf(Kinds, "kit");
                case StyleLabApp.Station.Text: return Array.IndexOf(Kinds, "text");
                case StyleLabApp.Station.Sound: return Array.IndexOf(Kinds, "sound");
                default: return -1;
            }
        }

        private void PickKind(int i)
        {
            // Choosing the row that is already open does nothing, so no extra refresh and no
            // relayout.
            if (i < 0 || i >= Kinds.Length || _sel == i) return;
            _sel = i;
            // Only the horizontal scroll is reset; the vertical position is kept because the file
            // list sits below the rows.
            _panelScroll = new Vector2(0f, _panelScroll.y); // the new rows' files sit UNDER the rows
            Refresh();
            LabShip.Dirty();
            LabGui.Relayout();
        }

        // called by the editors (habitat / theme / kits) when something on disk changed.
        // Dirty() too: every saved change moves the ship sentence now.
        internal void Changed() { _nextRefresh = 0f; LabShip.Dirty(); }

        public void Update(float dt, bool active)
        {
            LabBuild.Tick(_app);
            WatchPhone();
            LabShip.Tick(_app);
            // Refresh pushes _nextRefresh 2.5 s ahead, so disk reads happen at most every 2.5 s
            // and only while this screen is active; the build and phone watchers above tick even
            // when it is not.
            if (active && Time.unscaledTime >= _nextRefresh) Refresh(); // read the files every 2.5 s; never per frame
        }

        /// <summary>
        /// Shuts down through LabBuild, so a job that is still running does not outlive the window.
        /// </summary>
        public void Dispose() { LabBuild.Shutdown(); } // never leave a build job running to be killed by luck

        // the tool bar: refresh + the lab's folders, then the running job's line or the how-to
        public void DrawTool(Rect r)
        {
            GUILayout.BeginArea(new Rect(r.x + 10, r.y + 6, r.width - 20, r.height - 8));
            GUILayout.BeginHorizontal();
            GUILayout.Label("FILES & BUILD", LabStyle.Head, GUILayout.Width(150), GUILayout.Height(26));
            if (GUILayout.Button(new GUIContent("REFRESH", "read the files again (they are re-read every 2.5 s anyway)"), LabStyle.Btn, GUILayout.Width(84), GUILayout.Height(26)))
            {
                Refresh();
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("LAB FOLDER", "StyleLab\\ -- the presets, the kits, the autosaves, builds.json"), LabStyle.Btn, GUILayout.Width(96), GUILayout.Height(26)))
                LabPaths.Open(LabPaths.Lab);
            if (GUILayout.Button(new GUIContent("BUILDS FOLDER", "Builds\\ -- the APKs, the PC preview, the lab, portal\\"), LabStyle.Btn, GUILayout.Width(110), GUILayout.Height(26)))
                LabPaths.Open(LabBuild.BuildsDir);
            if (GUILayout.Button(new GUIContent("LOGS FOLDER", "logs\\ -- the Unity logs of every build (b0-build.log.txt ...) and logs\\gates"), LabStyle.Btn, GUILayout.Width(100), GUILayout.Height(26)))
                LabPaths.Open(LabBuild.LogsDir);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
            var job = LabBuild.Job;
            // While a job runs, the line shows its latest output instead of the how-to text.
            GUILayout.Label(job != null ? LabBuild.LastLine
                    : "SHIP IT (left): 1 SAVE, 2 BAKE, 3 BUILD, 4 INSTALL -- pick what you tweaked, follow the lights.   THE FILES (right): every saved file, with DELETE.",
                job != null ? LabStyle.LabelOn : LabStyle.Small, GUILayout.Height(22));
            GUILayout.EndArea();
        }

        // the left panel: the kind rows, then the open kind's files
        public void DrawPanel(Rect pr)
        {
            // _rows is empty until the first Refresh; if the panel draws before Enter, it reads
            // first so DrawRow finds real rows.
            if (_rows[0] == null) Refresh();
            GUILayout.BeginArea(new Rect(pr.x + 10, pr.y + 8, pr.width - 18, pr.height - 16));
            GUILayout.BeginHorizontal();
            GUILayout.Label("THE FILES", LabStyle.Title, GUILayout.Width(130));
            GUILayout.Label(LabDev.PhonePreview
                    ? "in the lab - saved - baked - on the phone: pick a row, the bar above acts on it"
                    : "in the lab - saved - baked: pick a row, the bar and SHIP IT act on it",
                LabStyle.Small, GUILayout.Height(28));
            GUILayout.EndHorizontal();
            _panelScroll = GUILayout.BeginScrollView(_panelScroll, false, true);
            for (int i = 0; i < Kinds.Length; i++)
                DrawRow(i);
            GUILayout.Space(10);
            DrawKindFiles(Kinds[_sel]);
            GUILayout.Space(12);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private void DrawRow(int i)
        {
            // A row whose read has not happened yet draws with "-" placeholders and does not
            // crash.
            var row = _rows[i] ?? new Row();
            var bench = BenchOf(Kinds[i]);
            string holds;
            bool unsaved = false;
            bool dim = false;
            if (Kinds[i] == "deeds")
            {
                holds = "the catalogue (read-only: PUBLISH in HABITAT / THEME, BAKE in KITS)";
                dim = true;
            }
            else if (bench == null)
            {
                holds = "(its station arrives with its build)";
                dim = true;
            }
            else
            {
                // An empty BenchName means the station holds work that has never been saved.
                holds = bench.BenchName.Length > 0 ? "'" + bench.BenchName + "'" : "(not saved yet)";
                unsaved = bench.BenchUnsaved > 0;
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent(Titles[i], "the bar acts on the " + Titles[i] + (bench != null ? " (" + bench.BenchKind + ")" : "")),
                    i == _sel ? LabStyle.RowOn : LabStyle.Row, GUILayout.Width(118), GUILayout.Height(24)))
                PickKind(i);
            GUILayout.Label(new GUIContent(holds + (unsaved ? "   UNSAVED" : ""), "IN THE LAB: what the " + Titles[i] + " station holds now"),
                unsaved ? LabStyle.LabelOn : (dim ? LabStyle.LabelDim : LabStyle.Value), GUILayout.Height(24));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Space(122);
            // DEEDS, KIT and THEME never show a phone column; the other kinds show one only with
            // the phone preview on.
            bool noPhone = !LabDev.PhonePreview || Kinds[i] == "deeds" || Kinds[i] == "kit" || Kinds[i] == "theme";
            GUILayout.Label(new GUIContent(
                    (Kinds[i] == "deeds" ? "" : "saved " + row.Saved + "    ") + "baked " + row.Baked + (noPhone ? "" : "    phone " + row.Phone),
                    "SAVED: files in its folder.  BAKED: what the next APK ships."
                    + (LabDev.PhonePreview ? "  PHONE: what this session sent to the phone (PREVIEW ON PHONE) -- never read from the phone" : "")),
                LabStyle.Small);
            GUILayout.EndHorizontal();
        }

        private void DrawKindFiles(string kind)
        {
            // kind always comes from Kinds, so t is a valid index into Titles.
            int t = Array.IndexOf(Kinds, kind);
            GUILayout.BeginHorizontal();
            GUILayout.Label("THE " + Titles[t] + " FILES", LabStyle.Head);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("OPEN FOLDER", FolderOf(kind)), LabStyle.Btn, GUILayout.Width(104), GUILayout.Height(24)))
                LabPaths.Open(FolderOf(kind));
            GUILayout.EndHorizontal();
            LabStyle.Fill(GUILayoutUtility.GetRect(10, 1, GUILayout.ExpandWidth(true)), LabStyle.TexLine);
            GUILayout.Space(3);
            if (IsPreset(kind))
            {
                // Select returns false until the presets station is up; the help line below covers
                // that case.
                if (_app.Presets != null && _app.Presets.Select(kind))
                {
                    _app.Presets.DrawKind();
                    return;
                }
                GUILayout.Label("the " + Titles[t] + " presets list here once its station is up (it starts with the lab).", LabStyle.Help);
                return;
            }
            if (kind == "deeds")
            {
                GUILayout.Label("What the next build ships besides the built-in deeds (Presets/Resources/Vale/catalogue.json): published deeds and baked kit families are FOREVER -- operators own them, so DELETE refuses them (PUBLISHED -- OPERATORS OWN IT).", LabStyle.Help);
                foreach (var line in _deeds)
                    GUILayout.Label(line, LabStyle.Small);
                return;
            }
            GUILayout.Label(kind == "layout"
                    ? "OPEN puts one in the HABITAT station (unsaved work there is asked about first); then step 2 (PUBLISH AS DEED) acts on it. DELETE moves a saved layout to StyleLab\\trash; a published deed stays."
                    : kind == "theme"
                    ? "OPEN puts one in the THEME station (unsaved work there is asked about first); step 2 (PUBLISH AS DEED) acts on it. DELETE moves a saved theme to StyleLab\\trash; a published deed stays."
                    : "OPEN puts one in the KITS station (unsaved work there is asked about first); step 2 (BAKE THE KIT) acts on it (GENERATE it there first). DELETE moves a family of yours to StyleLab\\trash; a baked family stays.",
                LabStyle.Help);
            if (LabDev.PhonePreview && kind == "layout")
            {
                bool en = GUI.enabled;
                // Turned off while adb is busy or an install runs, so a clear cannot overlap them;
                // GUI.enabled is put back afterwards so later controls are not greyed out.
                GUI.enabled = en && !_app.Adb.Busy && !LabBuild.Installing;
                if (GUILayout.Button(new GUIContent("CLEAR PREVIEW (vale)", "delete the phone's preview vale file -- its own vale returns at the next open"), LabStyle.Btn, GUILayout.Height(24)))
                {
                    _app.Adb.Clear("layout");
                    _app.Say("clearing the phone's vale preview ...", MsgKind.Info);
                }
                GUI.enabled = en;
            }
            if (_filesWhy != null)
                GUILayout.Label(_filesWhy, LabStyle.StatusWarn);
            // An empty list caused by a failure shows only the failure line, never "nothing to
            // open yet".
            if (_files.Count == 0 && _filesWhy == null)
                GUILayout.Label("nothing to open yet", LabStyle.Small);
            string lastGroup = null;
            var bench = BenchOf(kind);
            foreach (var f in _files.ToArray()) // a copy: a DELETE may change the list while it draws
            {
                // Files arrive ordered by group; a header is drawn each time Group changes, so
                // mixed order would repeat headers.
                if (f.Group != lastGroup)
                {
                    lastGroup = f.Group;
                    GUILayout.Space(4);
                    GUILayout.Label(lastGroup, LabStyle.Small);
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label(new GUIContent(f.Label + (f.Note.Length > 0 ? "      " + f.Note : ""), f.Path), LabStyle.Label, GUILayout.MinWidth(40), GUILayout.ExpandWidth(true));
                if (GUILayout.Button(new GUIContent("OPEN", "open it in its station (unsaved work there is asked about first)"), LabStyle.Btn, GUILayout.Width(62), GUILayout.Height(22)))
                    OpenFile(kind, f);
                // An empty DeleteName marks a file DELETE must refuse, so no button is drawn for
                // it.
                if (f.DeleteName.Length > 0)
                    _app.Bench.DeleteButton(bench, kind, f.DeleteName);
                GUILayout.EndHorizontal();
            }
        }

        // OPEN puts the file into its station, asking first about unsaved work there
        private void OpenFile(string kind, BenchFile f)
        {
            var bench = BenchOf(kind);
            // A station that is not up cannot open anything, so the click does nothing.
            if (bench == null) return;
            var station = StationOf(kind);
            Action open = delegate
            {
                string msg;
                bool ok;
                // ExitGUIException is rethrown so IMGUI can end the frame; any other failure
                // becomes an error message and never breaks drawing.
                try { ok = bench.BenchOpen(f, out msg); }
                catch (ExitGUIException) { throw; }
                catch (Exception e)
                {
                    ok = false;
                    msg = "NOT OPENED: " + LabText.Ascii(e.Message);
                }
                _app.Say(msg, ok ? MsgKind.Ok : MsgKind.Error);
                // Forces a re-read of the rows next tick, because an open can change the station's
                // saved and unsaved state.
                _nextRefresh = 0f;
                if (ok) _app.GoTo(station);
            };
            // With unsaved work the open runs only when the user confirms through AskUnsaved;
            // otherwise it runs at once.
            if (bench.BenchUnsaved > 0)
            {
                _app.Bench.AskUnsaved(bench, open, null);
                return;
            }
            open();
        }
    }
}
