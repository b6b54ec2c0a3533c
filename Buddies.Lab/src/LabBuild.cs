using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

using UnityEngine;

using Buddies.Evolution.View;

namespace Buddies.Lab
{
    /// <summary>
    /// The lab's BUILD menu jobs: the DEV APK, the PLAYER APK, BUILD + INSTALL, the PC preview the
    /// lab embeds, the required gates and the lab's own rebuild (STYLE LAB). Each runs as
    /// python tools\build_android.py or python tools\gates.py; the lab never runs Unity or signs
    /// anything itself. One job at a time, and none while a Unity Editor runs on the PC.
    /// INSTALL puts the APK the lab last built on the phone (build_android.py lab-install: the
    /// release gate first, then adb install -r). BUILD > PREVIEW (PC) stops the embedded game
    /// first (its exe is locked while it runs). BUILD > STYLE LAB quits the lab and, as it closes,
    /// starts build_android.py stylelab-swap detached, which waits for the lab to exit, builds
    /// Builds\StyleLab-next, swaps it in and starts it; the next lab reads the result from
    /// stylelab-swap.json into LAST BUILD. Every finished job goes into the builds.json ledger.
    ///
    /// Off the main thread: the build process (BuildRunner) and the gates status read. The main
    /// thread polls the job in Tick. When the lab quits while a job still runs, the process tree
    /// is cancelled first.
    /// </summary>
    internal static class LabBuild
    {
        public static bool Running { get { return _job != null; } }

        /// <summary>
        /// Is ANY Unity Editor running on this PC -- a session building or gating the project?
        /// ONE Editor at a time is the standing rule. A process named "Unity" counts when its
        /// path is unreadable or lies under \Editor\ (see CountsAsEditor). Probed at most every
        /// 0.5 s.
        /// </summary>
        public static bool EditorBusy
        {
            get
            {
                var now = Time.unscaledTime;
                if (now - _editorAt > 0.5f)
                {
                    _editorAt = now;
                    _editor = EditorRunning();
                }
                return _editor;
            }
        }

        /// <summary>A Unity Editor process is running (a process named "Unity"), probed directly.</summary>
        private static bool EditorRunning()
        {
            System.Diagnostics.Process[] procs;
            try { procs = System.Diagnostics.Process.GetProcessesByName("Unity"); }
            catch { return false; }
            var any = false;
            for (int i = 0; i < procs.Length; i++)
            {
                var p = procs[i];
                try
                {
                    if (any) continue;
                    bool exited;
                    try { exited = p.HasExited; }
                    catch { exited = false; }
                    if (exited) continue;
                    string path = null;
                    var readable = true;
                    try { path = p.MainModule.FileName; }
                    catch { readable = false; }
                    if (CountsAsEditor(path, readable)) any = true;
                }
                catch { /* moving target: skip it */ }
                finally { try { p.Dispose(); } catch { } }
            }
            return any;
        }

        /// <summary>
        /// Should a process named "Unity" count as the editor? Yes when its path is unreadable
        /// (protected process) or lives under an \Editor\ directory -- minus the asset
        /// pipeline's \Cli\ worker processes, which are short-lived headless helpers, not
        /// the editor.
        /// </summary>
        internal static bool CountsAsEditor(string path, bool pathReadable)
        {
            return !pathReadable || IsEditorExe(path);
        }

        /// <summary>Is this path under an \Editor\ folder and not under \Cli\?</summary>
        internal static bool IsEditorExe(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var p = path.Replace('/', '\\');
            return p.IndexOf("\\Editor\\", StringComparison.OrdinalIgnoreCase) >= 0
                && p.IndexOf("\\Cli\\", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>Last line of the last job (running or finished), for the LAST BUILD page.</summary>
        public static string LastLine { get { Refresh(); return _lastLine; } }

        /// <summary>The last build did not finish ok (the log is kept).</summary>
        public static bool LastFailed { get { Refresh(); return _lastFailed; } }

        /// <summary>
        /// The phone install (step 4) is offered: the pill names the very file the ledger last
        /// built, and a USB connection is checked when the install itself runs.
        /// </summary>
        public static bool CanInstall { get { Refresh(); return _installOk && _job == null; } }

        /// <summary>Why there is nothing to install (the grey entry names the missing step).</summary>
        public static string InstallTip { get { Refresh(); return _installTip; } }

        /// <summary>The install's File page text, built once per cache cycle.</summary>
        public static string InstallWhat { get { Refresh(); return _installWhat; } }

        /// <summary>
        /// Install the APK the lab last built on the phone over USB: the release gate first
        /// (build_android.py lab-install), then adb install -r of exactly THAT file. Not while
        /// another job runs or the phone is busy with a PREVIEW / CLEAR.
        /// </summary>
        public static void Install(StyleLabApp app)
        {
            Init(app);
            if (_job != null)
            {
                app.Say("INSTALL REFUSED: " + _job.Title + " is running -- wait for it to end",
                        MsgKind.Refused);
                return;
            }
            if (app.Adb.Busy)
            {
                app.Say("INSTALL REFUSED: the phone is busy with the last PREVIEW / CLEAR -- wait for it",
                        MsgKind.Refused);
                return;
            }
            // The cached file status is at most 2 s old: read it fresh for the one decision that
            // can cost minutes (the gate runs first, but a stale "not offered" is still wrong).
            _refreshAt = -10f;
            _filesAt = -10f;
            Refresh();
            var b = _installable;
            if (!_installOk || b == null)
            {
                app.Say("INSTALL REFUSED: " + _installTip, MsgKind.Refused);
                return;
            }
            // EnvBlock(false) checks python and build_android.py only; the gates runner is not
            // needed for an install.
            var refusal = EnvBlock(false);
            if (refusal != null)
            {
                app.Say("INSTALL REFUSED: " + refusal, MsgKind.Refused);
                return;
            }
            var which = b.Kind == "player" ? "player" : "dev";
            var job = NewJob("install", "INSTALL " + which.ToUpperInvariant() + " APK", Script,
                             "lab-install " + which, 5);
            job.Flavour = which;
            // The job carries the path chosen here, so a pill change while it runs cannot redirect
            // it to another file.
            job.ApkGuess = b.Apk; // the file decided on here
            // Run sets _job only when the process starts; on a refusal nothing is changed.
            if (!Run(job, out refusal))
            {
                app.Say("INSTALL REFUSED: " + refusal, MsgKind.Refused);
                return;
            }
            app.Say("INSTALL: " + Path.GetFileName(b.Apk)
                + " -> the phone over USB (the release gate first, then adb install -r -- nothing else on the phone) ...",
                    MsgKind.Info);
        }

        /// <summary>Why this build is refused right now, or null -- shown on the entry itself.</summary>
        public static string Block(BuildKind k)
        {
            if (k == BuildKind.DevApk && !LabDev.PhonePreview)
            {
                return "the DEV APK is retired until further notice -- the PLAYER APK is the build (LabDev.PhonePreview)";
            }
            if (_job != null)
            {
                return _job.Title + " is running (" + BuildRunner.Clock(_job.Clock.ElapsedMilliseconds)
                       + ") -- one job at a time: wait for it, or CANCEL it in FILES & BUILD";
            }
            if (_swapPending)
            {
                return "the lab is closing to rebuild itself";
            }
            if (EditorBusy)
            {
                return "a Unity Editor is running on this PC (a session's build or gate)"
                       + " -- one Editor at a time: wait for it to close";
            }
            // Only THE GATES needs gates.py to exist; every other kind runs build_android.py.
            var env = EnvBlock(k == BuildKind.Gates);
            if (env != null) return env;
            if (k == BuildKind.StyleLab && Application.isEditor)
            {
                // Inside the Editor there is no built lab to swap.
                return "the lab runs inside the Unity Editor -- STYLE LAB rebuilds the built lab"
                       + " (Builds\\StyleLab\\ArchiveStyleLab.exe) only";
            }
            return null;
        }

        /// <summary>The menu title of a build kind.</summary>
        public static string Title(BuildKind k)
        {
            switch (k)
            {
                case BuildKind.DevApk: return "DEV APK";
                case BuildKind.PlayerApk: return "PLAYER APK";
                case BuildKind.ShipIt: return "BUILD + INSTALL";
                case BuildKind.Preview: return "PREVIEW (PC)";
                case BuildKind.StyleLab: return "STYLE LAB";
                default: return "THE GATES";
            }
        }

        /// <summary>What the confirm page says, in full, about what it will do (cached for 1 s).</summary>
        public static string What(BuildKind k)
        {
            var i = (int)k;
            var now = Time.unscaledTime;
            // The cache arrays hold 8 slots; a kind outside them is built fresh every call and
            // never cached.
            if (i < 0 || i >= _what.Length) return WhatNow(k);
            // now < _whatAt catches a stamp from the future (the unscaled clock restarted), which
            // would otherwise keep a stale text forever.
            if (_what[i] == null || now - _whatAt[i] > 1f || now < _whatAt[i])
            {
                _what[i] = WhatNow(k);
                _whatAt[i] = now;
            }
            return _what[i];
        }

        private static string WhatNow(BuildKind k)
        {
            switch (k)
            {
                case BuildKind.DevApk:
                    return "python tools\\build_android.py apk: the pins ([PRESET] / [DEEDS]), then the Unity"
                           + " Editor builds the DEV APK headless (about 10 to 15 min), the manifest check, the"
                           + " curator's release key signs it and the release gate reads it -> Builds\\"
                           + ApkFileName("dev") + ". The lab stays usable meanwhile; BAKE /"
                           + " PUBLISH wait until it ends. CANCEL (FILES & BUILD) stops the WHOLE build -- the"
                           + " top process first, then Unity and its children.";
                case BuildKind.PlayerApk:
                    return "STEP 3 -- the PLAYER APK. python tools\\build_android.py player: the pins, then"
                           + " gates.py check (every REQUIRED gate fresh + green -- else it stops at once),"
                           + " Unity builds the PLAYER APK (about 15 min), the manifest, the key, the release"
                           + " gate in PLAYER mode, then the portal copy + its sha256 (Builds\\portal)."
                           + " Everything you have BAKED ships in it. The lab"
                           + " stays usable meanwhile; BAKE / PUBLISH wait until it ends. CANCEL (FILES &"
                           + " BUILD) stops the WHOLE build -- the top process first, then Unity and its"
                           + " children.\n\nTHE GATES now: " + GatesWords();
                case BuildKind.ShipIt:
                    return "STEPS 3 + 4 in one go -- BUILD + INSTALL. The PLAYER APK is built (about 15 min:"
                           + " the pins, THE GATES, Unity, the manifest,"
                           + " the key, the release gate; everything you have BAKED ships in it) and, when"
                           + " it is built and checked, it is put on your phone over USB (adb install -r:"
                           + " your archive stays). Plug the phone in NOW, USB debugging on, not in a call."
                           + " A build that fails or is cancelled installs nothing. The lab stays usable"
                           + " meanwhile; BAKE /"
                           + " PUBLISH wait until it ends. CANCEL (FILES & BUILD) stops the WHOLE build -- the"
                           + " top process first, then Unity and its children.\n\nTHE GATES now: "
                           + GatesWords();
                case BuildKind.Preview:
                    return "python tools\\build_android.py phonepreview: Unity builds the Windows PC preview UI"
                           + " LAYOUT embeds (Builds\\PhonePreview\\PhonePreview.exe, about 2 to 4 min). The"
                           + " embedded game stops first (its exe is locked while it runs) -- RESTART it in"
                           + " UI LAYOUT after. The"
                           + " lab stays usable meanwhile; BAKE / PUBLISH wait until it ends. CANCEL (FILES &"
                           + " BUILD) stops the WHOLE build -- the top process first, then Unity and its"
                           + " children.";
                case BuildKind.StyleLab:
                    return "The lab rebuilds ITSELF: it closes now (the quit question first if anything is"
                           + " unsaved -- the autosaves keep the rest), then python"
                           + " tools\\build_android.py stylelab-swap waits for it to close, builds the new lab"
                           + " into Builds\\StyleLab-next (about 3 to 5 min, no"
                           + " window), swaps it in and starts it. A failed build keeps this lab and starts it"
                           + " again. The result shows on LAST BUILD at the next start.";
                default:
                    return "python tools\\gates.py run: every REQUIRED gate that is not fresh + green, one at a"
                           + " time (the harnesses; EditMode in a Unity Editor) -- up to an hour. Their"
                           + " results go to tools\\gates\\results.json; PLAYER APK builds only over a fresh,"
                           + " green set. The lab stays usable meanwhile; BAKE / PUBLISH wait until it ends."
                           + " CANCEL (FILES & BUILD) stops the WHOLE build -- the top process first, then"
                           + " Unity and its children.\n\nTHE GATES now: " + GatesWords();
            }
        }

        /// <summary>The one-line description on the menu page, with the last same-kind result (the ledger).</summary>
        public static string Blurb(BuildKind k)
        {
            string what;
            switch (k)
            {
                case BuildKind.DevApk: what = "for your Flip7 -- about 10 to 15 min"; break;
                case BuildKind.PlayerApk: what = "step 3: the PLAYER APK with every bake (~15 min, the gates first)"; break;
                case BuildKind.ShipIt: what = "steps 3 + 4: build the PLAYER, then put it on the phone"; break;
                case BuildKind.Preview: what = "the PC preview the lab embeds (~3 min)"; break;
                case BuildKind.StyleLab: what = "rebuild this lab (it closes, builds, reopens)"; break;
                default: what = "run the required gates"; break;
            }
            var last = LastOf(KindOf(k));
            if (last != null) return what + "   (last: " + ShortTime(last.Time) + " " + last.ResultText + ")";
            return what;
        }

        /// <summary>
        /// Launch after the confirm: refuse again (Block can have changed while the page was
        /// open), then run the job (or hand STYLE LAB to the detached swap), saying how to
        /// watch -- FILES & BUILD shows it and holds CANCEL (which kills the whole build).
        /// </summary>
        public static void Start(StyleLabApp app, BuildKind k)
        {
            Init(app);
            // Block runs again because the state can change while the confirm page is open.
            var refusal = Block(k);
            if (refusal != null)
            {
                app.Say(Title(k) + " REFUSED: " + refusal, MsgKind.Refused);
                return;
            }
            if (k == BuildKind.StyleLab)
            {
                StartStyleLab(app);
                return;
            }
            // The PC preview's exe is locked by the embedded game's process while that game runs.
            // The lab owns the embed, so it stops it first, then builds. The player's reopen of
            // UI LAYOUT starts a fresh game, new exe.
            if (k == BuildKind.Preview && app.UiLayout != null)
            {
                try
                {
                    app.UiLayout.StopEmbed("rebuilding the preview (BUILD > PREVIEW (PC))");
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[LAB] build: the embedded game did not stop: " + LabText.Ascii(e.Message));
                }
            }
            // ShipIt builds the same "player" job as PlayerApk; only this flag, read in Finish,
            // makes it install afterwards.
            var chainInstall = k == BuildKind.ShipIt;
            BuildJob job;
            switch (k)
            {
                case BuildKind.DevApk:
                    // The DEV APK job: kind "dev", build_android.py apk; blocked above while
                    // LabDev.PhonePreview is off.
                    job = NewJob("dev", Title(k), Script, "apk", 90);
                    job.Flavour = "dev";
                    job.ApkGuess = ApkNow("dev");
                    break;
                case BuildKind.PlayerApk:
                case BuildKind.ShipIt:
                    // build_android.py player: the player's own app (kind "player"); BUILD +
                    // INSTALL (ShipIt) chains the install onto a clean finish.
                    job = NewJob("player", "PLAYER APK", Script, "player", 90);
                    job.Flavour = "player";
                    job.ApkGuess = ApkNow("player");
                    break;
                case BuildKind.Preview:
                    job = NewJob("preview", Title(k), Script, "phonepreview", 30);
                    break;
                default:
                    job = NewJob("gates", Title(k), GatesScript, "run", 60);
                    break;
            }
            if (!Run(job, out refusal))
            {
                app.Say(Title(k) + " REFUSED: " + refusal, MsgKind.Refused);
                return;
            }
            // Set only after Run succeeds, so a refused start never leaves a chained install
            // armed.
            _chainInstall = chainInstall; // after Run succeeds -- a refusal clears nothing
            app.Say(Title(k) + " started -- "
                    + (k == BuildKind.Gates ? "python tools\\gates.py run" : "python tools\\build_android.py " + Cmd(job))
                    + (chainInstall ? ", then the INSTALL on the phone" : "")
                    + "; the lab stays usable, BAKE / PUBLISH wait;"
                    + " FILES & BUILD shows it (CANCEL stops the whole build)", MsgKind.Info);
            LabShip.Dirty();
        }

        internal static BuildJob Job { get { return _job; } }
        internal static BuildJob LastJob { get { return _last; } }
        internal static IList<BuildRecord> Records { get { return Book(); } }
        internal static GatesState Gates { get { return _gates; } }
        internal static bool GatesBusy { get { return _gatesBusy; } }

        /// <summary>
        /// The APK the INSTALL page names and CanInstall/Install install: what THIS lab last
        /// built (or, with no ledger record, the pill's file on disk), and only while it is
        /// still the file the pill names (else null, greyed).
        /// </summary>
        internal static BuildRecord Installable
        {
            get
            {
                Refresh();
                return _installOk ? _installable : null;
            }
        }

        internal static string BuildsDir { get { return Path.Combine(LabPaths.Root, "Builds"); } }
        /// <summary>The PLAYER APK's portal copy (build_android.py writes it + its sha256 per player build).</summary>
        internal static string PortalDir { get { return Path.Combine(BuildsDir, "portal"); } }

        /// <summary>The lab's logs folder.</summary>
        internal static string LogsDir { get { return Path.Combine(LabPaths.Root, "logs"); } }

        /// <summary>An INSTALL job is running.</summary>
        internal static bool Installing
        {
            get
            {
                var j = _job;
                return j != null && j.Kind == "install";
            }
        }

        /// <summary>The newest ledger record of a kind, or null.</summary>
        internal static BuildRecord LastOf(string kind)
        {
            BuildRecord last = null;
            foreach (var r in Book())
            {
                if (r.Kind != kind) continue;
                // >= lets a later record with the same time win, so among equal times the last one
                // in the ledger counts.
                if (last == null || r.When >= last.When) last = r;
            }
            return last;
        }

        /// <summary>Ledger/job KIND field -> the headline word.</summary>
        internal static string KindWord(string kind)
        {
            switch (kind)
            {
                case "dev": return "DEV";
                case "player": return "PLAYER";
                case "preview": return "PREVIEW (PC)";
                case "stylelab": return "STYLE LAB";
                case "gates": return "GATES";
                case "install": return "INSTALL";
                default: return (kind ?? "").ToUpperInvariant();
            }
        }

        /// <summary>"2026-07-19 08:59:01" -> "07-19 08:59" (the confirm page's tight space).</summary>
        internal static string ShortTime(string t)
        {
            // Takes the characters from index 5 to 15 of "yyyy-MM-dd HH:mm:ss"; any string shorter
            // than 16 comes back unchanged, and null becomes "".
            return (t == null || t.Length < 16) ? (t ?? "") : t.Substring(5, 11);
        }

        /// <summary>
        /// CANCEL the running job: BuildRunner.Cancel stops the top process first, then Unity and
        /// its children; Tick records the end when the job is done.
        /// </summary>
        internal static void Cancel(StyleLabApp app)
        {
            var j = _job;
            if (j == null) return;
            // The record is written in Tick through Finish once the job reports Done, not here.
            BuildRunner.Cancel(j);
            app.Say("CANCELLING " + j.Title + " -- stopping the top process (python) first, then"
                    + " Unity and its children (the whole tree) ...", MsgKind.Warn);
        }

        /// <summary>
        /// Read the required gates' status (python tools\gates.py status) off the main thread,
        /// at most every 30 s unless forced; not while a read is already running.
        /// </summary>
        internal static void RefreshGates(bool force)
        {
            if (_gatesBusy) return;
            var g0 = _gates;
            // Forced or not, a read already under 30 s old is skipped unless force is set; a null
            // state always reads. DateTime.Now is wall clock, so a clock set back makes the age
            // negative and skips the read until it catches up.
            if (!force && g0 != null && (DateTime.Now - g0.At).TotalSeconds < 30) return;
            string py, pre;
            if (!Python(out py, out pre))
            {
                _gates = new GatesState { Why = "python is not on PATH", At = DateTime.Now };
                return;
            }
            var script = GatesScript;
            var docs = Docs;
            if (!File.Exists(script))
            {
                _gates = new GatesState { Why = "no gates.py at " + script, At = DateTime.Now };
                return;
            }
            _gatesBusy = true;
            // The status read can take up to 180 s, so it runs on a background thread; _gates and
            // _gatesBusy are volatile because this thread writes them while the main thread reads.
            new Thread(() =>
            {
                try
                {
                    string text;
                    var code = BuildRunner.RunQuick(py, pre + "-u \"" + script + "\" status", docs,
                                                    PyEnv(), 180000, out text);
                    var st = GatesState.Parse(text);
                    if (code != 0) st.Why = "gates.py status failed (exit " + code + "): " + LastWords(text);
                    // The whole state object is swapped in one assignment, so a reader sees either
                    // the old state or the new one, never a half-filled one.
                    _gates = st;
                }
                catch (Exception e)
                {
                    _gates = new GatesState { Why = "gates.py status: " + BuildRunner.Ascii(e.Message), At = DateTime.Now };
                }
                finally
                {
                    // Cleared in finally so a throw in the read or the parse never leaves the
                    // gates stuck as busy, which would block every later refresh.
                    _gatesBusy = false;
                }
            }) { IsBackground = true, Name = "lab-gates-status" }.Start();
        }

        /// <summary>What the gates state says, in words (the THE GATES run's page uses it too).</summary>
        internal static string GatesWords()
        {
            var g = _gates;
            if (g == null) return _gatesBusy ? "being read (gates.py status) ..." : "not read yet (FILES & BUILD reads them)";
            if (g.Why != null) return "unknown -- " + g.Why;
            if (g.Green) return "all " + g.Required + " required gates are fresh + green";
            if (g.Passes) return g.Fresh + " of " + g.Required
                + " required gates are fresh + green, the rest carry the curator's recorded waiver -- "
                + g.WaivedText + " (the build goes on, with the waiver shown)";
            return g.Fresh + " of " + g.Required + " required gates are fresh + green -- a PLAYER build stops at the"
                   + " gates: RUN THE GATES first (not fresh: " + string.Join(", ", g.NotFresh.ToArray())
                   + (g.Waived > 0 ? "; " + g.WaivedText : "") + ")";
        }

        internal static void Tick(StyleLabApp app)
        {
            _app = app;
            var job = _job;
            // Finish clears _job, so a job is finished at most once.
            if (job != null && job.Done) Finish(app, job);
            // _swapQuitNext is set by StartStyleLab; quitting one Tick later lets the message from
            // that frame show first.
            if (_swapQuitNext)
            {
                // STYLE LAB: the detached stylelab-swap starts as the lab closes, so quit now,
                // a frame behind the say.
                _swapQuitNext = false;
                _swapIdle = -1f;
                Application.Quit();
                return;
            }
            // _quitting stops this countdown once OnQuitting runs, so a quit in progress is never
            // taken back.
            if (_swapPending && !_quitting)
            {
                // The quit was held (the quit question is open, or the user stayed): once nothing
                // covers the lab for 2 s, the rebuild is given up.
                if (app.Bench != null && app.Bench.Covering) { _swapIdle = -1f; return; }
                if (_swapIdle < 0f) { _swapIdle = Time.unscaledTime; return; }
                // Example: the cover closes at t = 10.0; the first Tick stamps 10.0 and a Tick
                // after t = 12.0 drops the swap.
                if (Time.unscaledTime - _swapIdle > 2f)
                {
                    _swapPending = false;
                    app.Say("STYLE LAB: not rebuilt -- the lab stayed open (BUILD > STYLE LAB again when you are ready)", MsgKind.Warn);
                }
            }
        }

        /// <summary>
        /// Called each time the lab's UI is built (and if the scene arrived already built).
        /// Sets up once: ledger, the swap record, quit -> cancel.
        /// </summary>
        internal static void Init(StyleLabApp app)
        {
            _app = app;
            // Init runs on every UI build; _app is updated each time, but the ledger load, the
            // swap pickup and the quit handler run once, so OnQuitting is never hooked twice.
            if (_inited) return;
            _inited = true;
            Book();
            ReadSwap();
            Application.quitting += OnQuitting;
        }

        internal static void Shutdown()
        {
            var j = _job;
            // Only a job that is not done is killed; a job already done whose Finish has not run
            // yet is left as it is.
            if (j != null && !j.Done)
            {
                try
                {
                    // Cancel the whole process tree, waiting up to 10 s.
                    BuildRunner.CancelNow(j, 10000);
                    Debug.Log("[LAB] build: the lab closed -- " + j.Title
                              + " was cancelled (the whole process tree)");
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[LAB] build: the cancel at close failed: " + LabText.Ascii(e.Message));
                }
            }
        }

        // ---------------- internals ----------------

        private static string Docs { get { return LabKits.Docs; } }
        private static string Script { get { return Path.Combine(Path.Combine(Docs, "tools"), "build_android.py"); } }
        private static string GatesScript { get { return Path.Combine(Path.Combine(Docs, "tools"), "gates.py"); } }
        private static string BookPath { get { return Path.Combine(LabPaths.Lab, "builds.json"); } }
        private static string SwapPath { get { return Path.Combine(LabPaths.Lab, "stylelab-swap.json"); } }
        private static string TagFile
        {
            get
            {
                return Path.Combine(Path.Combine(Path.Combine(Path.Combine(LabPaths.Root, "Assets"), "_Project"),
                                                 "Shell"), "BuildTag.cs");
            }
        }

        private static string KindOf(BuildKind k)
        {
            switch (k)
            {
                case BuildKind.DevApk:
                    return "dev";
                case BuildKind.PlayerApk:
                case BuildKind.ShipIt:
                    return "player";
                case BuildKind.Preview: return "preview";
                case BuildKind.StyleLab: return "stylelab";
                default: return "gates";
            }
        }

        /// <summary>The args after the script path (for the started line).</summary>
        private static string Cmd(BuildJob j)
        {
            // Args has the form pre + -u "script" cmd; the last closing quote followed by a space
            // ends the script path, so the text after it is the command. With no quote the whole
            // Args is used.
            var i = j.Args.LastIndexOf("\" ", StringComparison.Ordinal);
            return i < 0 ? j.Args : j.Args.Substring(i + 2);
        }

        /// <summary>Unbuffered UTF-8 output, so the log reads line by line.</summary>
        private static Dictionary<string, string> PyEnv()
        {
            return new Dictionary<string, string>
            {
                { "PYTHONUNBUFFERED", "1" },
                { "PYTHONIOENCODING", "utf-8" }
            };
        }

        private static BuildJob NewJob(string kind, string title, string script, string cmd, int minutes)
        {
            string py, pre;
            // The return value is ignored: without python the job runs "python.exe" (below), and
            // the caller's EnvBlock has already refused it.
            Python(out py, out pre);
            var j = new BuildJob
            {
                Kind = kind,
                Title = title,
                Exe = py ?? "python.exe",
                Args = pre + "-u \"" + script + "\" " + cmd,
                WorkDir = Docs,
                TimeoutMs = minutes * 60 * 1000,
                Tag = Label()
            };
            foreach (var kv in PyEnv()) j.Env[kv.Key] = kv.Value;
            return j;
        }

        private static bool Run(BuildJob j, out string why)
        {
            if (!BuildRunner.TryStart(j, out why)) return false;
            _job = j;
            _refreshAt = -10f;
            Debug.Log("[LAB] build: " + j.Title + " started -- "
                      + LabText.Ascii(j.Exe + " " + j.Args) + " (limit " + (j.TimeoutMs / 60000) + " min)");
            return true;
        }

        /// <summary>A job ended: record it, touch the ledger + caches, and say what happened.</summary>
        private static void Finish(StyleLabApp app, BuildJob j)
        {
            _job = null;
            _last = j;
            // A job that ends without a record of its own still goes into the ledger, as a FAILED
            // entry whose stage is "no record".
            var rec = j.Record ?? new BuildRecord
            {
                Kind = j.Kind,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Result = "FAILED",
                Stage = "no record"
            };
            Book().Add(rec);
            SaveBook();
            _refreshAt = -10f;
            _filesAt = -10f;
            var clock = BuildRunner.Clock(j.Clock.ElapsedMilliseconds);
            Debug.Log("[LAB] build: " + j.Title + " " + rec.ResultText + " in " + clock + " (exit " + rec.Exit + ")");
            if (rec.Ok)
            {
                // Text past the first 10 characters of the line the install reported is shown; a
                // line of 10 characters or fewer falls back to the fixed message.
                if (j.Kind == "install") app.Say(j.InstallLine.Length > 10 ? j.InstallLine.Substring(10).Trim()
                    : "INSTALLED " + Path.GetFileName(rec.Apk) + " on the phone", MsgKind.Done);
                else if (j.Kind == "gates") app.Say("THE GATES: every required gate that ran is green (" + clock + ") -- "
                    + LastWords(string.Join("\n", j.LinesCopy(3))), MsgKind.Done);
                else if (j.Kind == "preview") app.Say("BUILT the PC preview in " + clock + " -- UI LAYOUT: RESTART its"
                    + " game to see the new build", MsgKind.Done);
                else app.Say("BUILT the " + j.Title + " " + rec.Tag + " in " + clock + " -- "
                    + Path.GetFileName(rec.Apk)
                    + (rec.Md5.Length >= 8 ? " (md5 " + rec.Md5.Substring(0, 8) + ", " + Mb(rec.Bytes) + ")" : "")
                    + (j.Kind == "player" ? " + the portal copy (Builds\\portal)" : "")
                    + (_chainInstall && j.Kind == "player" ? "" : " -- step 4, INSTALL, puts it on the phone"), MsgKind.Done);
            }
            else if (rec.Result == "CANCELLED")
                app.Say(j.Title + " CANCELLED after " + clock + " -- the top process first, then the"
                        + " whole tree below it" + (_chainInstall && j.Kind == "player" ? " (INSTALL was not started)" : ""), MsgKind.Warn);
            else app.Say(j.Title + " " + rec.ResultText + " after " + clock + " -- " + Loudest(j) + "  (FILES"
                    + " & BUILD has the log)" + (_chainInstall && j.Kind == "player" ? " (INSTALL was not started)" : ""), MsgKind.Refused);
            // Any build other than an install can change gate freshness, so the gates are read
            // again straight away.
            if (j.Kind != "install") RefreshGates(true);
            LabShip.Dirty();
            if (j.Kind == "player")
            {
                // The flag is cleared before Install runs, so a second PLAYER finish cannot
                // install again; a failed or cancelled build clears it too.
                var chain = _chainInstall;
                _chainInstall = false;
                if (chain && rec.Ok)
                {
                    app.Say("BUILD + INSTALL: the " + j.Title + " is built -- now putting it on the phone"
                            + " over USB ...", MsgKind.Info);
                    // Install reads the file state fresh and checks again, so it installs the file
                    // this build produced only while the pill still names it.
                    Install(app); // checks everything again and says why if it refuses
                }
            }
        }

        /// <summary>The one line that tells what went wrong (the loudest FAIL / error line).</summary>
        private static string Loudest(BuildJob j)
        {
            var lines = j.LinesCopy(400);
            // The search runs from the newest line back, so the last matching line wins; only the
            // last 400 lines are searched.
            for (var i = lines.Length - 1; i >= 0; i--)
            {
                var l = lines[i];
                if (l.IndexOf("REFUSED", StringComparison.Ordinal) >= 0
                    || l.IndexOf("FAIL", StringComparison.Ordinal) >= 0
                    || l.StartsWith("Traceback", StringComparison.Ordinal)
                    || l.IndexOf("Error", StringComparison.Ordinal) >= 0
                    || l.StartsWith("!", StringComparison.Ordinal))
                {
                    // Strip a leading "[...] " stamp.
                    var close = l.StartsWith("[", StringComparison.Ordinal) ? l.IndexOf("] ", StringComparison.Ordinal) : -1;
                    return (close > 0 ? l.Substring(close + 2) : l.TrimStart('!', ' ')).Trim();
                }
            }
            return lines.Length > 0 ? lines[lines.Length - 1] : "no output";
        }

        /// <summary>The last trimmed line of a command's output, for the short status text.</summary>
        private static string LastWords(string o)
        {
            var lines = (o ?? "").Trim().Split(new[] { '\n' }, StringSplitOptions.None);
            var text = lines.Length > 0 ? lines[lines.Length - 1].Trim() : "";
            // Cut to 160 characters so a long line fits the status text.
            return text.Length <= 160 ? text : text.Substring(0, 160);
        }

        private static string Mb(long bytes)
        {
            // Integer MiB to one decimal in the invariant culture: 5,347,737 bytes is "5.1 MB". A
            // negative size means unknown and shows "?".
            return bytes < 0 ? "?" : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        private static List<BuildRecord> Book()
        {
            if (_book == null)
            {
                string why;
                _book = BuildBook.Load(BookPath, out why);
                // BuildBook.Load still returns the list that is used; a reason here only gets
                // logged.
                if (why != null) Debug.LogWarning("[LAB] build: " + why + " -- the lab starts a new builds.json");
            }
            return _book;
        }

        private static void SaveBook()
        {
            var book = Book();
            // Keeps the newest 80 records and removes from the front, where the oldest are.
            if (book.Count > 80) book.RemoveRange(0, book.Count - 80); // oldest first
            string why;
            if (!BuildBook.Save(BookPath, book, out why)) Debug.LogWarning("[LAB] build: " + why);
        }

        /// <summary>
        /// Pick up stylelab-swap.json (the last rebuild's result) as a ledger record -- once,
        /// when builds.json did not already take it.
        /// </summary>
        private static void ReadSwap()
        {
            try
            {
                if (!File.Exists(SwapPath)) return;
                string why;
                var rec = BuildBook.FromSwap(File.ReadAllText(SwapPath), out why);
                if (rec == null)
                {
                    Debug.LogWarning("[LAB] build: stylelab-swap.json did not read: " + why);
                    return;
                }
                var prior = LastOf("stylelab");
                // When a stylelab record as new or newer is already in the ledger, this swap file
                // was read before and is not added twice.
                if (prior != null && prior.When >= rec.When) return; // this swap is already recorded
                // The tag is the label as this lab reads it now.
                rec.Tag = Label();
                Book().Add(rec);
                SaveBook();
                Debug.Log("[LAB] build: STYLE LAB " + rec.Time + " " + rec.ResultText + " (stylelab-swap.json)");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LAB] build: stylelab-swap.json: " + LabText.Ascii(e.Message));
            }
        }

        /// <summary>
        /// The status line + the install state, cached: the line at most every 0.5 s, the file
        /// facts (InstallInfo) at most every 2 s.
        /// </summary>
        private static void Refresh()
        {
            var now = Time.unscaledTime;
            // A negative stamp means it was forced; otherwise at most one rebuild every 0.5 s.
            if (now - _refreshAt < 0.5f && _refreshAt >= 0f) return;
            _refreshAt = now;
            var j = _job;
            var g = _gates;
            var gatesSuffix = g != null && g.Why == null ? " -- " + g.Short : "";
            if (j != null)
            {
                _lastLine = (j.Kind == "install" ? "INSTALLING "
                             : j.Kind == "gates" ? "RUNNING " : "BUILDING ")
                    + j.Title + " " + BuildRunner.Clock(j.Clock.ElapsedMilliseconds) + " -- " + j.Now();
                _lastFailed = false;
            }
            else
            {
                // A dev record counts only while LabDev.PhonePreview opens the dev build.
                BuildRecord newest = null;
                var ledger0 = Book();
                for (var li = 0; li < ledger0.Count; li++)
                {
                    var r = ledger0[li];
                    // Install jobs and gate runs never become the LAST BUILD line; dev records
                    // count only while LabDev.PhonePreview is on.
                    if (((r.Kind == "dev" && LabDev.PhonePreview)
                         || r.Kind == "player" || r.Kind == "preview" || r.Kind == "stylelab")
                        && (newest == null || r.When >= newest.When)) newest = r;
                }
                _lastLine = newest != null
                    ? KindWord(newest.Kind) + (newest.Tag.Length > 0 ? " " + newest.Tag : "") + " " + ShortTime(newest.Time)
                      + " " + newest.ResultText + gatesSuffix
                    : _disk != null
                        ? KindWord(_disk.Kind) + " " + Path.GetFileName(_disk.Apk) + " " + ShortTime(_disk.Time)
                          + " (on disk -- built outside the lab)" + gatesSuffix
                        : "none yet" + gatesSuffix;
                _lastFailed = newest != null && !newest.Ok;
            }
            // The file checks run on their own 2 s cycle inside the 0.5 s line cycle; a negative
            // _filesAt forces them.
            if (now - _filesAt >= 2f || _filesAt < 0f) InstallInfo(now);
        }

        private static float _refreshAt = -10f;
        private static float _filesAt = -10f;

        /// <summary>
        /// The install state: the newest successful PLAYER record (or DEV record while
        /// LabDev.PhonePreview opens the dev build) with an APK, else the pill's file on disk,
        /// is the ONLY thing the INSTALL page may name and CanInstall enable -- and only while
        /// it is still on disk and the pill still names it. Also the PLAYER APK file facts.
        /// </summary>
        private static void InstallInfo(float now)
        {
            _filesAt = now;
            _playerApk = ApkNow("player");
            _playerApkOk = false;
            _playerApkAt = DateTime.MinValue;
            try
            {
                if (_playerApk != null && File.Exists(_playerApk))
                {
                    _playerApkOk = true;
                    _playerApkAt = File.GetLastWriteTime(_playerApk);
                }
            }
            catch { /* locked right now */ }
            // A dev ledger record counts only while LabDev.PhonePreview opens the dev build.
            BuildRecord b = null;
            var ledger = Book();
            for (var li = 0; li < ledger.Count; li++)
            {
                var r = ledger[li];
                // Only successful records that carry an APK path count; the newest wins, and equal
                // times go to the later one in the ledger.
                if ((r.Kind == "player" || (r.Kind == "dev" && LabDev.PhonePreview))
                    && r.Ok && r.Apk.Length > 0 && (b == null || r.When >= b.When)) b = r;
            }
            // The disk scan runs only when the ledger has no candidate, so a ledger record always
            // comes before a file found on disk.
            _disk = b == null ? DiskApk() : null;
            var diskPick = b == null && _disk != null;
            if (diskPick) b = _disk;
            _installable = b;
            _installOk = false;
            if (b == null)
            {
                _installTip = "no PLAYER APK for this boot pill yet -- step 3, BUILD, first";
                _installWhat = "nothing to install yet";
                return;
            }
            var kind = b.Kind;
            var word = kind.ToUpperInvariant();
            var name = Path.GetFileName(b.Apk);
            var now0 = ApkNow(kind);
            bool onDisk = false, moved = false;
            try
            {
                onDisk = File.Exists(b.Apk);
                // The time is compared as the same invariant "yyyy-MM-dd HH:mm:ss" text the record
                // stores; a difference only adds the NOTE, it does not block the install.
                if (onDisk) moved = File.GetLastWriteTime(b.Apk).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) != b.ApkTime;
            }
            catch { /* locked right now */ }
            if (!onDisk)
            {
                _installTip = "the last APK the lab built (" + name + ") is gone -- step 3, BUILD, again";
                _installWhat = _installTip;
                return;
            }
            // The install is offered only while the pill's current file for this kind is the same
            // path, compared as full paths with case ignored.
            if (now0 == null || !SamePath(now0, b.Apk))
            {
                _installTip = "the boot pill now names "
                              + (now0 != null ? Path.GetFileName(now0) : "another file")
                              + ", not the last APK the lab built (" + name + ") -- step 3, BUILD, first";
                _installWhat = _installTip;
                return;
            }
            // Reached only when the file is on disk and the pill names it; every early return
            // above leaves _installOk false.
            _installOk = true;
            _installTip = "step 4: install the " + word + " APK " + name + " (built " + ShortTime(b.Time) + (diskPick ? ", outside the lab" : "") + ") on the phone over USB: adb install -r, the release gate first -- nothing else";
            _installWhat = word + " APK  " + name + "\n"
                           + Mb(b.Bytes) + ", md5 " + (b.Md5.Length >= 8 ? b.Md5.Substring(0, 8) : "?")
                           + ", built " + ShortTime(b.Time) + (b.Tag.Length > 0 ? " (" + b.Tag + ")" : "") + (moved
                               ? "\nNOTE: the file changed after the lab built it (a session's build?) -- INSTALL"
                                 + " installs it as it is now." : "")
                           + "\n\nThe lab runs python tools\\build_android.py lab-install " + kind
                           + ": the release gate reads the file first; then, with exactly ONE phone attached and"
                           + " not in a call, adb install -r of this one file and the phone's version read back."
                           + " No launch, no screenshot, no log of the phone."
                           + (kind == "player"
                               ? "\n\nThe PLAYER replaces the app on the phone in place (the same app, the"
                                 + " same release key): your archive stays, and an old phone preview is"
                                 + " cleared." : "");
        }

        internal static string PillLabel { get { Refresh(); return Label(); } }
        internal static string PlayerApkPath { get { Refresh(); return _playerApk; } }
        internal static bool PlayerApkExists { get { Refresh(); return _playerApkOk; } }
        internal static DateTime PlayerApkAt { get { Refresh(); return _playerApkAt; } }

        /// <summary>The newest ledger record of a kind (optionally the newest SUCCESS), or null.</summary>
        internal static BuildRecord NewestRecord(string kind, bool okOnly)
        {
            BuildRecord best = null;
            foreach (var r in Book())
            {
                if (r.Kind != kind) continue;
                if (okOnly && !r.Ok) continue;
                if (best == null || r.When >= best.When) best = r;
            }
            return best;
        }

        /// <summary>The newest install ledger record of an APK file (optionally the newest SUCCESS), or null.</summary>
        internal static BuildRecord NewestInstallOf(string apk, bool okOnly)
        {
            BuildRecord best = null;
            if (string.IsNullOrEmpty(apk)) return null;
            foreach (var r in Book())
            {
                if (r.Kind != "install") continue;
                if (okOnly && !r.Ok) continue;
                if (r.Apk.Length > 0 && SamePath(r.Apk, apk) && (best == null || r.When >= best.When))
                    best = r;
            }
            return best;
        }

        private static bool SamePath(string a, string b)
        {
            // A path GetFullPath cannot resolve counts as different, never as equal.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// The python launcher to run the scripts with, found on PATH (Pythons.Find), plus
        /// whether both scripts exist -- cached 10 s.
        /// </summary>
        private static bool Python(out string py, out string pre)
        {
            var now = Time.unscaledTime;
            // Looks up PATH and checks the scripts at most every 10 s; the first call always
            // looks, because _pyAt starts negative.
            if (_pyAt < 0f || now - _pyAt > 10f)
            {
                _pyAt = now;
                string found, prefix;
                if (Pythons.Find(Environment.GetEnvironmentVariable("PATH"), out found, out prefix))
                {
                    _py = found;
                    _pyPrefix = prefix;
                }
                else
                {
                    _py = null;
                    _pyPrefix = "";
                }
                try
                {
                    _scriptOk = File.Exists(Script);
                    _gatesOk = File.Exists(GatesScript);
                }
                catch { _scriptOk = _gatesOk = false; }
            }
            py = _py;
            pre = _pyPrefix;
            return py != null;
        }

        /// <summary>Why we cannot even launch the script right now (shared by both menu jobs).</summary>
        private static string EnvBlock(bool gates)
        {
            string py, pre;
            if (!Python(out py, out pre))
                return "python is not on PATH (no python.exe, no py.exe) -- install Python 3, then reopen the lab";
            if (!_scriptOk) return "the build script is missing: " + Script;
            if (gates && !_gatesOk) return "the gates runner is missing: " + GatesScript;
            return null;
        }

        /// <summary>The build label from the tag file.</summary>
        private static string Label()
        {
            ReadTag();
            return _label;
        }

        /// <summary>
        /// The milestone + label pins from the shell's BuildTag.cs, read at most every 5 s; a
        /// failed read keeps the last ones.
        /// </summary>
        private static void ReadTag()
        {
            var now = Time.unscaledTime;
            // A failed read keeps the last milestone and label; both start empty, which makes
            // ApkNow return null until a read succeeds.
            if (_tagAt >= 0f && now - _tagAt < 5f) return;
            _tagAt = now;
            string m, l, err;
            if (BuildTagFile.Read(TagFile, out m, out l, out err))
            {
                _milestone = m;
                _label = l;
            }
        }

        private static string ApkNow(string flavour)
        {
            ReadTag();
            // With no milestone or label there is no APK name, so this returns null and callers
            // treat that as "no file".
            return _milestone.Length == 0 || _label.Length == 0
                ? null
                : Path.Combine(BuildsDir, BuildTagFile.ApkName(_milestone, _label, flavour));
        }

        private static string ApkFileName(string flavour)
        {
            var p = ApkNow(flavour);
            return p == null ? "<milestone>-<label>.apk" : Path.GetFileName(p);
        }

        /// <summary>
        /// The newest built APK of this boot pill's milestone + label, scanned from disk.
        /// </summary>
        private static BuildRecord DiskApk()
        {
            BuildRecord best = null;
            // The PLAYER file, and the DEV file too while LabDev.PhonePreview opens the dev build;
            // the newest wins.
            foreach (var flavour in LabDev.PhonePreview ? new[] { "dev", "player" } : new[] { "player" })
            {
                try
                {
                    var path = ApkNow(flavour);
                    if (path == null || !File.Exists(path)) continue;
                    var fi = new FileInfo(path);
                    var rec = new BuildRecord
                    {
                        Kind = flavour,
                        Flavour = flavour,
                        Apk = path,
                        Bytes = fi.Length,
                        Result = "OK",
                        Tag = _label,
                        Time = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    };
                    // This makes the moved check in InstallInfo false for a file found on disk.
                    rec.ApkTime = rec.Time; // the disk stamp IS the apk's own time
                    if (best == null || rec.When > best.When) best = rec;
                }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// The lab rebuilds ITSELF: arm the swap and let the lab close like any other (the quit
        /// question first if anything is unsaved); OnQuitting starts the detached rebuild.
        /// </summary>
        private static void StartStyleLab(StyleLabApp app)
        {
            // _swapPending holds the rebuild until quit; _swapQuitNext asks Tick to quit on the
            // next frame.
            _swapPending = true;
            _swapQuitNext = true;
            _swapIdle = -1f;
            app.Say("STYLE LAB: the lab closes now, rebuilds itself and opens again (about 3 to 5 min) --"
                    + " the quit question first if anything is unsaved; the autosaves keep the rest",
                    MsgKind.Warn);
            Debug.Log("[LAB] build: STYLE LAB -- the lab quits; as it closes it starts"
                      + " build_android.py stylelab-swap "
                      + System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        private static void OnQuitting()
        {
            _quitting = true;
            // Closing the lab cancels a running job and its tree before the rebuild starts.
            Shutdown();
            if (!_swapPending) return;
            // Cleared before starting, so a second quitting event cannot start a second swap.
            _swapPending = false;
            try
            {
                string py, pre;
                if (!Python(out py, out pre))
                {
                    Debug.LogError("[LAB] STYLE LAB: python is not on PATH -- the lab was not rebuilt");
                    return;
                }
                // The lab's own pid is passed so stylelab-swap can wait for this process to exit
                // before it swaps.
                var pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                int started;
                string why;
                if (Detached.Start(py, pre + "-u \"" + Script + "\" stylelab-swap " + pid,
                                   Docs, out started, out why))
                {
                    Debug.Log("[LAB] STYLE LAB: build_android.py stylelab-swap started (pid " + started
                              + ", detached) -- it waits for this lab to close, builds "
                              + "Builds\\StyleLab-next, swaps, starts it"
                              + "; its log: logs\\stylelab-swap.log.txt");
                }
                else Debug.LogError("[LAB] STYLE LAB: the rebuild did not start: " + why);
            }
            catch (Exception e)
            {
                Debug.LogError("[LAB] STYLE LAB: " + LabText.Ascii(e.Message));
            }
        }

        private static StyleLabApp _app;
        private static bool _editor;
        private static float _editorAt = -10f;
        private static bool _inited, _quitting;
        private static BuildJob _job, _last;
        private static List<BuildRecord> _book;
        private static volatile GatesState _gates;
        private static volatile bool _gatesBusy;
        /// <summary>
        /// One slot per BuildKind value; What caches only kinds whose index is below 8.
        /// </summary>
        private static readonly string[] _what = new string[8];
        private static readonly float[] _whatAt = new float[8];
        private static string _lastLine = "none yet";
        private static bool _lastFailed;
        private static bool _installOk;
        private static string _installTip = "no PLAYER APK for this boot pill yet -- step 3, BUILD, first";
        private static string _installWhat = "nothing to install yet";
        private static BuildRecord _installable;
        private static string _py, _pyPrefix = "";
        private static float _pyAt = -10f;
        private static bool _scriptOk, _gatesOk;
        private static string _milestone = "", _label = "";
        private static float _tagAt = -10f;
        private static bool _swapPending, _swapQuitNext;
        private static bool _chainInstall; // BUILD + INSTALL: install after a clean PLAYER build
        private static float _swapIdle = -1f; // when the held quit went idle
        private static string _playerApk;
        private static bool _playerApkOk;
        private static DateTime _playerApkAt = DateTime.MinValue;
        private static BuildRecord _disk;
    }
}
