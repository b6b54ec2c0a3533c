using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Buddies.Lab
{
    // THE FILES, the viewport half: the ship panel, the active job's own pane, the gates, THE
    // LAB'S OWN BUILDS and the lab's own folders. Every eligibility rule lives in LabBuild /
    // LabShip and is read here: the buttons (themselves or their tooltips) name what is wrong,
    // so no doc hop is needed.
    internal sealed partial class LabFiles
    {
        // the viewport: everything under the pane scrolls (the gates box + the tail need it)
        public void DrawViewport(Rect vr)
        {
            LabStyle.Fill(vr, LabStyle.TexPage);
            // the kind picker's action is cached once, not allocated every frame
            if (_pick == null) _pick = PickKind;
            GUILayout.BeginArea(new Rect(vr.x + 14, vr.y + 10, vr.width - 28, vr.height - 18));
            _viewScroll = GUILayout.BeginScrollView(_viewScroll, false, true);
            LabShip.Draw(_app, _sel, _pick);
            GUILayout.Space(10);
            DrawJob();
            GUILayout.Space(8);
            DrawGates();
            GUILayout.Space(8);
            // 52 covers the 14+14 area inset plus the scroll bar and the pane margins, as the
            // code's own comment explains.
            DrawMore(vr.width - 52); // the viewport's usable width (minus the 26+26 pane margins)
            GUILayout.Space(16);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // THE LAB'S OWN BUILDS below the ship panel
        private void DrawMore(float width)
        {
            GUILayout.Label("THE LAB'S OWN BUILDS  and  FOLDERS", LabStyle.Head);
            GUILayout.BeginHorizontal();
            GUILayout.Label("LAST BUILD:", LabStyle.Small, GUILayout.Width(86));
            GUILayout.Label(LabBuild.LastLine, LabBuild.LastFailed ? LabStyle.LabelOn : LabStyle.Value);
            GUILayout.EndHorizontal();
            var keys = LabDev.PhonePreview ? LabKeysDev : LabKeys; // the lab's own buttons: two, three with the phone preview on
            // Each button is at least 150 wide; the width is split over at least 3 slots. For
            // example, width 700 with 3 keys gives (700-16)/4 = 171.
            float w = Mathf.Max(150f, (width - (keys.Length - 1) * 8f) / Mathf.Max(3, keys.Length + 1));
            GUILayout.BeginHorizontal();
            for (int i = 0; i < keys.Length; i++)
            {
                BuildKey(keys[i], w);
                if (i < keys.Length - 1) GUILayout.Space(8);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("OPEN PORTAL FOLDER", "Builds\\portal -- the PLAYER APK + its sha256 for the curator's site"), LabStyle.Btn, GUILayout.Width(170), GUILayout.Height(26)))
                LabPaths.Open(LabBuild.PortalDir);
            if (GUILayout.Button(new GUIContent("OPEN BUILDS FOLDER", "Builds\\ -- every APK, the PC preview, the lab"), LabStyle.Btn, GUILayout.Width(170), GUILayout.Height(26)))
                LabPaths.Open(LabBuild.BuildsDir);
            // the trash: DELETE moves the lab lists' files here, never erases
            if (GUILayout.Button(new GUIContent("OPEN TRASH FOLDER", "StyleLab\\trash -- what DELETE moved out of the lab's lists (move a file back by hand to undo)"), LabStyle.Btn, GUILayout.Width(170), GUILayout.Height(26)))
                LabPaths.Open(Path.Combine(LabPaths.Lab, "trash"));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (_lastInstallLine.Length > 0)
                GUILayout.Label(_lastInstallLine, _lastInstallOk ? LabStyle.Small : LabStyle.LabelOn);
        }

        // a button's BLOCK: LabShip.Snap's cached rule (one rule, one frame of truth); a kind the
        // snapshot does not carry reads LabBuild's own check
        private string BlockOf(BuildKind k)
        {
            switch (k)
            {
                case BuildKind.Preview: return LabShip.Snap.PreviewBlock;
                case BuildKind.StyleLab: return LabShip.Snap.StyleLabBlock;
                case BuildKind.Gates: return LabShip.Snap.GatesBlock;
                case BuildKind.PlayerApk: return LabShip.Snap.BuildBlock;
                case BuildKind.ShipIt: return LabShip.Snap.ShipBlock;
                // DevApk is not in the snapshot, so it is checked live each frame.
                default: return LabBuild.Block(k); // DevApk -- its own one read
            }
        }

        // each button's LAST line under it: one glance tells what pressing it would do AND how
        // last time went
        private void BuildKey(BuildKind k, float w)
        {
            GUILayout.BeginVertical(GUILayout.Width(w));
            string block = BlockOf(k);
            bool en = GUI.enabled;
            // A blocked button is greyed out and its tooltip shows why; GUI.enabled is put back
            // right after it.
            GUI.enabled = en && block == null;
            if (GUILayout.Button(new GUIContent(LabBuild.Title(k), block ?? LabBuild.What(k)), LabStyle.Btn, GUILayout.Height(36)))
                AskBuild(k);
            GUI.enabled = en;
            string line = block == null ? (_keyLine[(int)k] ?? "")
                : "not now: " + block;
            GUILayout.Label(line, block != null ? LabStyle.LabelDim : (_keyBad[(int)k] ? LabStyle.LabelOn : LabStyle.Small), GUILayout.Width(w));
            GUILayout.EndVertical();
        }

        // the journal's kind of a button's last record (one mapping, read on refresh only)
        private static string KindOf(BuildKind k)
        {
            switch (k)
            {
                case BuildKind.DevApk: return "dev";
                case BuildKind.PlayerApk:
                case BuildKind.ShipIt: return "player";
                case BuildKind.Preview: return "preview";
                case BuildKind.StyleLab: return "stylelab";
                // Gates and any other unlisted kind map to the "gates" journal kind.
                default: return "gates"; // Gates
            }
        }

        // "last: 05-04 failed (exit 1)" / "last: 05-05 INSTALLED"
        private void RemakeKeyLines()
        {
            // Goes over LabKeysDev so DevApk has a line even while it is hidden.
            foreach (var k in LabKeysDev)
            {
                var rec = LabBuild.LastOf(KindOf(k));
                _keyLine[(int)k] = rec == null ? "never built by the lab"
                    : "last: " + LabBuild.ShortTime(rec.Time) + " " + rec.ResultText
                      + (rec.Secs > 0 ? " (" + BuildRunner.Clock(rec.Secs * 1000L) + ")" : "");
                _keyBad[(int)k] = rec != null && !rec.Ok;
            }
        }

        private void AskBuild(BuildKind k)
        {
            // Checked again at click time, because the cached snapshot can be a frame old.
            string block = LabBuild.Block(k);
            if (block != null) { _app.Say(LabBuild.Title(k) + " REFUSED: " + block, MsgKind.Refused); return; }
            _app.Bench.Ask(LabBuild.Title(k), LabBuild.What(k), "START", delegate
            {
                LabBuild.Start(_app, k);
            });
        }

        // the active job's own pane, or the last one after it ended (the log file stays in logs\)
        private void DrawJob()
        {
            var job = LabBuild.Job;
            var shown = job ?? LabBuild.LastJob;
            GUILayout.Label(job != null ? "THE JOB RUNNING" : "THE LAST JOB", LabStyle.Head);
            if (shown == null)
            {
                GUILayout.Label("No build has run in this session. The lab runs python tools\\build_android.py (and tools\\gates.py) like KITS runs Blender: the script's lines live, its stages, the Unity log's last lines, a time limit, and CANCEL that stops the whole build (the top process first, then Unity and its children). Every job is kept in StyleLab\\builds.json.", LabStyle.Help);
                return;
            }
            // The cache is rebuilt only on the Layout event, so Layout and Repaint in the same
            // frame draw the same strings.
            if (Event.current.type == EventType.Layout) Cache(shown);
            GUILayout.BeginHorizontal();
            GUILayout.Label(_jobHead, _jobOn ? LabStyle.Value : (_jobWarn ? LabStyle.LabelOn : LabStyle.Value), GUILayout.Height(26));
            GUILayout.FlexibleSpace();
            if (job != null)
            {
                // CANCEL is pressed only once; after that the flag shows CANCELLING and further
                // clicks do nothing.
                if (GUILayout.Button(new GUIContent(shown.CancelFlag ? "CANCELLING ..." : "CANCEL", "stop the WHOLE build now: the top process (python) first, then Unity and its children"), LabStyle.BtnWarn, GUILayout.Width(120), GUILayout.Height(26)) && !shown.CancelFlag)
                    LabBuild.Cancel(_app);
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(_stagesText, LabStyle.Small);
            GUILayout.Label("the script's lines", LabStyle.Small);
            _linesScroll = GUILayout.BeginScrollView(_linesScroll, false, true, GUILayout.Height(150));
            GUILayout.Label(_linesText.Length > 0 ? _linesText : "(nothing yet)", LabStyle.Mono);
            GUILayout.EndScrollView();
            GUILayout.Label("the Unity log's last lines" + (shown.UnityLog.Length > 0 ? "  (" + shown.UnityLog + ")" : "  (Unity has not started)"), LabStyle.Small);
            GUILayout.Label(_tailText.Length > 0 ? _tailText : "-", LabStyle.Mono);
        }

        // the job's own strings, rebuilt only when ITS counters moved (the seconds tick once a
        // second while a job is on). Only for the job shown (the active one, else the last).
        private void Cache(BuildJob j)
        {
            if (!ReferenceEquals(j, _shown))
                { _shown = j; _linesVer = _stagesVer = _tailVer = -1; _jobSec = -1; }
            bool on = ReferenceEquals(j, LabBuild.Job);
            long sec = j.Clock.ElapsedMilliseconds / 1000;
            // j.Done keeps the head rebuilding after the job ends, so the final result text shows.
            if (sec != _jobSec || j.StageVersion != _jobStage || on != _jobOn || j.Done)
            {
                _jobSec = sec; _jobStage = j.StageVersion; _jobOn = on;
                string verb = on ? j.Now() : (j.Record == null ? "ended" : j.Record.ResultText);
                _jobHead = j.Title + "   " + BuildRunner.Clock(j.Clock.ElapsedMilliseconds) + "   " + verb;
                _jobWarn = !on && j.Record != null && !j.Record.Ok;
            }
            if (j.LineVersion != _linesVer)
            {
                _linesVer = j.LineVersion;
                _linesText = string.Join("\n", j.LinesCopy(250));
                // Setting a large value makes the scroll view clamp to the bottom, so the newest
                // line shows.
                _linesScroll.y = 1e7f; // stick to the bottom
            }
            // Rebuilt every time while running, because running stages show a live duration.
            if (j.StageVersion != _stagesVer || !j.Done)
            {
                _stagesVer = j.StageVersion;
                var s = new StringBuilder("stages:  ");
                var st = j.StagesCopy();
                long now = j.Clock.ElapsedMilliseconds;
                for (int i = 0; i < st.Count; i++)
                {
                    var v = st[i];
                    if (i > 0) s.Append("  >  ");
                    s.Append(v.Name);
                    if (v.Detail.Length > 0) s.Append(" (").Append(v.Detail).Append(')');
                    // A running stage counts up to now; a finished one uses its recorded end.
                    s.Append(' ').Append(BuildRunner.Clock((v.Running ? now : v.EndMs) - v.StartMs));
                    s.Append(v.Failed ? " FAILED" : (v.Running ? " ..." : " ok"));
                }
                if (st.Count == 0) s.Append(j.Done ? "(none: the script printed no stage)" : "starting ...");
                _stagesText = s.ToString();
            }
            if (j.TailVersion != _tailVer)
            {
                _tailVer = j.TailVersion;
                _tailText = string.Join("\n", j.TailCopy());
            }
        }

        // the gates, shown where the build happens; the line is rebuilt when the state object
        // or the busy flag changes
        private void DrawGates()
        {
            GUILayout.Label("THE GATES", LabStyle.Head);
            var g = LabBuild.Gates;
            // Rebuilt only on Layout, and only when the state object or busy flag changes, so the
            // frame's two passes match.
            if (Event.current.type == EventType.Layout && (!ReferenceEquals(g, _gatesFor) || LabBuild.GatesBusy != _gatesBusyWas))
            {
                _gatesFor = g;
                _gatesBusyWas = LabBuild.GatesBusy;
                _gatesText = g == null ? (LabBuild.GatesBusy ? "reading gates.py status ..." : "not read yet")
                    : g.Why != null ? "could not read them: " + g.Why
                    : (g.Green ? "all " + g.Required + " required gates fresh + green"
                        : g.Passes ? g.Fresh + " of " + g.Required + " required gates fresh + green -- " + g.WaivedText + " (a recorded waiver: the build goes on)"
                        : g.Fresh + " of " + g.Required + " required gates fresh + green -- not: " + string.Join(", ", g.NotFresh.ToArray())
                          + (g.Waived > 0 ? "; " + g.WaivedText : ""))
                      + "   (read " + g.At.ToString("HH:mm", CultureInfo.InvariantCulture) + (LabBuild.GatesBusy ? ", reading again ..." : "") + ")";
                // No warning colour for a failed read or not-read state; only read gates that are
                // not all green warn.
                _gatesWarn = g != null && g.Why == null && !g.Green;
            }
            GUILayout.Label(_gatesText, _gatesWarn ? LabStyle.LabelOn : LabStyle.Label);
            GUILayout.BeginHorizontal();
            string block = BlockOf(BuildKind.Gates);
            bool en = GUI.enabled;
            GUI.enabled = en && block == null;
            if (GUILayout.Button(new GUIContent("RUN THE GATES", block ?? LabBuild.What(BuildKind.Gates)), LabStyle.Btn, GUILayout.Width(140), GUILayout.Height(26)))
                AskBuild(BuildKind.Gates);
            // READ AGAIN has its own rule: it is off only while a read is already running.
            GUI.enabled = en && !LabBuild.GatesBusy;
            if (GUILayout.Button(new GUIContent("READ AGAIN", "python tools\\gates.py status (a read: it runs nothing)"), LabStyle.Btn, GUILayout.Width(110), GUILayout.Height(26)))
                LabBuild.RefreshGates(true);
            GUI.enabled = en;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
    }
}
