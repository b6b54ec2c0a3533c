/*
 * Hosts every lab station in one window: Start builds the station objects, waits for the parts kit
 * to load, then calls each station's Begin and only then sets _ready. Each frame, Update
 * recomputes the layout and ticks every station with a flag saying whether it is frontmost. OnGUI
 * then draws the top bar, the global bench strip, and the frontmost station's tool strip, viewport
 * and panel, all in design points scaled by UiScale. Station switches go through Go, which calls
 * Enter on the new station and Leave on the others. Quitting passes through WantsToQuit, then
 * OnApplicationQuit autosaves and OnDestroy disposes the stations.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using Buddies;
using Buddies.Body;
using Buddies.Body.Kit;

namespace Buddies.Lab
{
    /// <summary>
    /// The Style Lab: ONE app window, thirteen stations (BUDDY, VOICE, SOUND, MOVES, HABITAT, THEME, KITS,
    /// UI LAYOUT, TEXT, FILES & BUILD, STUDIO, EVOLUTION, GENETICS) picked on the top bar, with a global bench
    /// strip below it, a tool strip and a preview on the left, the station's panel on the right and a status line.
    /// Play mode is capped at 60 fps: the fps counter on the top bar shows it.
    /// </summary>
    public sealed class StyleLabApp : MonoBehaviour
    {
        /// <summary>
        /// The values are only compared for equality and matched by name in switches, never by
        /// number, so the order of declaration carries no meaning.
        /// </summary>
        internal enum Station { Buddy, Voice, Moves, Habitat, Theme, Kits, UiLayout, Files, Text, Studio, Evolution, Genetics, Sound }
        /// <summary>
        /// Starts on Buddy, and Go returns early when asked for the current station, so an early
        /// GoTo(Station.Buddy) runs no Enter or Leave calls.
        /// </summary>
        internal Station Current = Station.Buddy;
        /// <summary>The station before CURRENT.</summary>
        internal Station Previous = Station.Buddy;
        /// <summary>
        /// Either Camera.main or a camera created in Start when the scene has none.
        /// </summary>
        internal Camera Cam;
        /// <summary>
        /// Added in Start and switched on and off only by SetBuddyView, which also deactivates
        /// World.
        /// </summary>
        internal BuddyView View;
        /// <summary>
        /// Root of the lab's 3-D objects; SetBuddyView deactivates it when neither BUDDY nor VOICE
        /// is frontmost.
        /// </summary>
        internal Transform World;
        /// <summary>
        /// Stays null until the PartsKit.Load callback in Start assigns it; if it is null or not
        /// Ok, _ready never becomes true.
        /// </summary>
        internal PartsKit Kit;
        /// <summary>
        /// The station objects are null until Start constructs them, so members that can run
        /// earlier (CurrentBench, Go, OnApplicationQuit, OnDestroy) check each one for null.
        /// </summary>
        internal LabBuddy Buddy;
        internal LabCompare Compare;
        internal LabPresets Presets;
        internal LabMoves Moves;
        internal LabVoice Voice;
        internal LabSound Sound;
        internal LabHabitat Habitat;
        internal LabKits Kits;
        internal LabTheme Theme;
        internal LabUi UiLayout;
        internal LabFiles Files;
        internal LabTextStation Text;
        internal LabBench Bench;
        internal LabStudio Studio;
        internal LabEvolution Evolution;
        internal LabGenetics Genetics;
        /// <summary>
        /// Created with the component itself, so it exists before Start runs; Update polls its Busy
        /// flag to report a finished job once.
        /// </summary>
        internal readonly LabAdb Adb = new LabAdb();

        /// <summary>
        /// All six rects are in design points, not pixels, and are recomputed by Layout in both
        /// Update and OnGUI; OnGUI's GUI.matrix scales them to the window.
        /// </summary>
        internal Rect TopRect, BenchRect, ToolRect, ViewRect, PanelRect, StatusRect;
        /// <summary>
        /// ViewRect converted to window pixels by multiplying each field by UiScale.
        /// </summary>
        internal Rect ViewPx;
        /// <summary>The manual UI scale (0 = FIT window). Alongside it: the panel's width fraction, and
        /// the two saved in PlayerPrefs -- across rebuilds the layout must not move under the hand.</summary>
        internal float UiScale = 1f;
        /// <summary>
        /// 0 means FIT (the scale follows the window); any positive value is a manual scale,
        /// clamped to 0.5..1.6 wherever it is used.
        /// </summary>
        float _uiManual;
        /// <summary>
        /// Negative means the default panel width; otherwise the panel's fraction of the window
        /// width in points, kept in 0.2..0.75 by both the divider drag and the command-line
        /// override.
        /// </summary>
        float _panelFrac = -1f;
        /// <summary>
        /// Starts true to match the view's initial enabled state, so SetBuddyView does work only on
        /// an actual change.
        /// </summary>
        bool _buddyViewOn = true;
        /// <summary>
        /// Heights in design points of the top bar, the tool strip without its scroll bar, the
        /// status line and the bench strip.
        /// </summary>
        internal const float TopH = 46f, ToolH = 72f, StatusH = 46f, BenchH = 54f;
        /// <summary>
        /// FIT scale is min(1, width/1880, height/900), so a window of at least 1880 x 900 pixels
        /// draws at 100 percent.
        /// </summary>
        const float DesignW = 1880f, DesignH = 900f;
        /// <summary>
        /// Set true only after the kit loaded and every Begin ran; Update, OnGUI and WantsToQuit
        /// all treat false as still loading.
        /// </summary>
        bool _ready;
        /// <summary>
        /// _fpsAcc sums the capped frame times and _fpsN counts frames; _fps is refreshed from them
        /// every half second.
        /// </summary>
        float _fps, _fpsAcc;
        int _fpsN;
        /// <summary>
        /// Last frame's Adb.Busy, kept so the end of a job is caught on the one frame Busy turns
        /// false.
        /// </summary>
        bool _adbWasBusy;

        /// <summary>
        /// A coroutine because it must yield until the parts kit has loaded; everything after that
        /// yield depends on the kit.
        /// </summary>
        IEnumerator Start()
        {
            // Caps the frame rate at 60 fps; the counter in DrawTop shows the effect.
            Application.targetFrameRate = 60;
            Application.runInBackground = true;        // builds, adb and Blender keep running off-window
            // Runs before any station is built, so the lab folders are set up before anything
            // reads them.
            LabPaths.Ensure();
            // Defaults when nothing is saved: 0 gives FIT scale and -1 gives the default panel
            // width.
            _uiManual = PlayerPrefs.GetFloat("lab.ui.scale", 0f);
            _panelFrac = PlayerPrefs.GetFloat("lab.ui.panel", -1f);
            // Command-line values win over the saved ones and use the same clamps as the UI
            // controls; they are written to PlayerPrefs only if SaveUi runs later.
            if (ArgF("-lab-ui", out float argUi)) _uiManual = Mathf.Clamp(argUi, 0.5f, 1.6f);
            if (ArgF("-lab-panel", out float argPanel)) _panelFrac = Mathf.Clamp(argPanel, 0.2f, 0.75f);
            // Runs alongside the rest of Start; it waits two frames before checking the window
            // against its display.
            StartCoroutine(FitWindow());

            // Created before any station, since SetBuddyView toggles it.
            World = new GameObject("lab-world").transform;
            Cam = Camera.main;
            // The fallback camera is tagged MainCamera so later Camera.main lookups find it.
            if (Cam == null) { var co = new GameObject("Main Camera"); co.tag = "MainCamera"; Cam = co.AddComponent<Camera>(); }
            // BuddyView is initialised with the camera before any station is constructed.
            View = gameObject.AddComponent<BuddyView>();          // the canvas with THE BUDDY
            View.Init(Cam);

            // The stations are only constructed here, each with a back reference to this app; none
            // of them is started until the kit exists.
            Presets = new LabPresets(this);
            Buddy = new LabBuddy(this);
            Compare = new LabCompare(this);
            Moves = new LabMoves(this);
            Voice = new LabVoice(this);
            Sound = new LabSound(this);
            Habitat = new LabHabitat(this);
            Kits = new LabKits(this);
            Theme = new LabTheme(this);
            Bench = new LabBench(this);
            UiLayout = new LabUi(this);
            Text = new LabTextStation(this);
            Files = new LabFiles(this);
            Studio = new LabStudio(this);
            Evolution = new LabEvolution(this);
            Genetics = new LabGenetics(this);
            // quitting with edits would lose them; quitting under a RUNNING build or studio job would cancel it
            // -- WantsToQuit carries one prompt for all
            Application.wantsToQuit += WantsToQuit;

            // A first layout so the rects are valid for the loading message OnGUI draws while the
            // kit loads.
            Layout();
            // The message is drawn inside the panel area by OnGUI's not-ready branch.
            Say("loading the buddy parts kit ...");
            // Suspends Start until PartsKit.Load completes; its callback stores the result in Kit.
            yield return PartsKit.Load(k => Kit = k);
            // On a missing or failed kit the coroutine ends here: no Begin runs, _ready stays
            // false, the window shows only the top bar, the warning and the status line, and
            // WantsToQuit lets the app quit without prompting.
            if (Kit == null || !Kit.Ok) { Say("KIT NOT READY: " + (Kit != null ? Kit.Warning : "no kit") +
                " -- the lab cannot draw buddies", warn: true); yield break; }

            // Begin runs on every station only after the kit exists, in this fixed order, followed
            // by the presets refresh.
            Voice.Begin();
            Buddy.Begin();
            Moves.Begin();
            Habitat.Begin();
            Kits.Begin();
            Theme.Begin();
            UiLayout.Begin();
            Text.Begin();
            Studio.Begin();
            Evolution.Begin();
            Genetics.Begin();
            Sound.Begin();
            // Refreshed after every Begin has run, so the presets see the started stations.
            Presets.Refresh();
            // From the next Update on, stations tick and OnGUI draws the frontmost station.
            _ready = true;

            // DEV ONLY: -lab-tour walks the stations with telemetry in the log -- a verification script, not an app control.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-lab-tour") >= 0) StartCoroutine(Tour());

            // DEV ONLY: open the lab pre-aimed (screenshots of one station / one tab).
            var args = Environment.GetCommandLineArgs();
            // "-lab-text-pane N" sets the text pane without switching station; a missing or
            // non-integer value is ignored.
            int si = Array.IndexOf(args, "-lab-text-pane");
            if (si >= 0 && si + 1 < args.Length && int.TryParse(args[si + 1], out var tpane)) Text.TourPane(tpane);
            // "-lab-station NAME" opens one station; a name not listed in the switch matches no
            // case and leaves BUDDY open.
            int ss = Array.IndexOf(args, "-lab-station");
            if (ss >= 0 && ss + 1 < args.Length)
                switch (args[ss + 1])
                {
                    case "buddy": GoTo(Station.Buddy); break;
                    case "voice": GoTo(Station.Voice); break;
                    case "moves": GoTo(Station.Moves); break;
                    case "habitat": GoTo(Station.Habitat); break;
                    case "theme": GoTo(Station.Theme); break;
                    case "kits": GoTo(Station.Kits); break;
                    case "ui": GoTo(Station.UiLayout); break;
                    case "files": GoTo(Station.Files); break;
                    case "text": GoTo(Station.Text); break;
                    case "studio": GoTo(Station.Studio); break;
                    case "evolution": GoTo(Station.Evolution); break;
                    case "genetics": GoTo(Station.Genetics); break;
                    case "sound": GoTo(Station.Sound); break;
                }
            // Either genetics flag opens GENETICS, after and regardless of any -lab-station
            // choice.
            if (Array.IndexOf(args, "-gen-demo") >= 0 || Array.IndexOf(args, "-gen-open") >= 0) GoTo(Station.Genetics);
            // The UI test ends by quitting the app, as UiTest shows.
            if (Array.IndexOf(args, "-lab-uitest") >= 0) StartCoroutine(UiTest());
            // "-lab-print SEEDS" passes the raw next argument to PrintRun, which also quits when
            // done.
            int pi = Array.IndexOf(args, "-lab-print");
            if (pi >= 0 && pi + 1 < args.Length) StartCoroutine(PrintRun(args[pi + 1]));
            // Opens BUDDY on the tab whose name in BuddyLabSchema.TABS is "PRINT".
            if (Array.IndexOf(args, "-lab-print-tab") >= 0)
            { GoTo(Station.Buddy); Buddy.TourTab(Array.IndexOf(BuddyLabSchema.TABS, "PRINT")); }
            // Each of these flags takes the next argument as its value and does nothing when no
            // value follows.
            int sci = Array.IndexOf(args, "-lab-screen"); if (sci >= 0 && sci + 1 < args.Length) UiLayout.TourScreen(args[sci + 1]);
            int pkp = Array.IndexOf(args, "-lab-pick"); if (pkp >= 0 && pkp + 1 < args.Length) StartCoroutine(PickLater(args[pkp + 1]));
            int gi = Array.IndexOf(args, "-lab-gallery"); if (gi >= 0 && gi + 1 < args.Length) StartCoroutine(LabGallery.Run(this, args[gi + 1]));
            // "-lab-turn S" turns the phone S seconds after start; the value is parsed with the
            // invariant culture by ArgF.
            if (ArgF("-lab-turn", out float turnAt)) StartCoroutine(TurnLater(turnAt));
        }

        /// <summary>DEV: the tour. Walks the stations, holding each step 4.2 s: the buddy tab by tab, the compare
        /// sheet; the voice tab by tab with one voice sounding; the files; two moves on the bench; the habitat,
        /// kits and theme steps; the UI layout; the text panes. Verification, not an app control. Quits after.</summary>
        IEnumerator Tour()
        {
            // A single realtime wait object is reused for every standard 4.2 s hold; realtime
            // waits do not depend on Time.timeScale.
            var hold = new WaitForSecondsRealtime(4.2f);
            VoiceBus.LabVolume = 0f;                                   // the tour is silent
            // Three seconds of settling before the first step.
            yield return new WaitForSecondsRealtime(3f);
            // One hold per entry in BuddyLabSchema.TABS, each logged with its tab name.
            for (int i = 0; i < BuddyLabSchema.TABS.Length; i++)
            { Buddy.TourTab(i); Debug.Log("[LAB] tour: BUDDY " + BuddyLabSchema.TABS[i]); yield return hold; }
            // Returns to the first tab before the compare sheet opens.
            Buddy.TourTab(0);
            Debug.Log("[LAB] tour: COMPARE (the judge sheet)");
            // The compare sheet is held for 10 s and then closed.
            Compare.Run();
            yield return new WaitForSecondsRealtime(10f);
            Compare.Close();
            // The tour switches with Go rather than GoTo, so no LabGui.Relayout follows these
            // switches.
            Go(Station.Voice);
            // The voice, its pick index and looping are set before Play so the same take keeps
            // sounding across the tab walk.
            Voice.RealSeeds();
            Voice.Pick = 0; Voice.Loop = false;
            Voice.Play("reel");                                        // keep one voice sounding across the tab walk
            for (int i = 0; i < VoiceSchema.TABS.Length; i++)
            {
                Voice.TourTab(i);
                Debug.Log("[LAB] tour: VOICE " + VoiceSchema.TABS[i] + " (now: " + Voice.Sounding + ")");
                yield return hold;
            }
            // Back to the first voice tab, and the voice stops before the tour leaves the station.
            Voice.TourTab(0); Voice.Stop();
            Go(Station.Files);
            Debug.Log("[LAB] tour: FILES & BUILD");
            yield return hold;
            Go(Station.Moves);                                          // THE MOVES bench: one move, one outcome, seen
            Debug.Log("[LAB] tour: MOVES (loading the bench)");
            // Waits for the bench to report ready, but for at most 40 s of real time; after that
            // the tour goes on regardless.
            float t0 = Time.realtimeSinceStartup;
            while (!Moves.TourReady && Time.realtimeSinceStartup - t0 < 40f) yield return null;
            // Two extra seconds once the bench is ready, then each move plays with its own hold of
            // 6 s or 7 s.
            yield return new WaitForSecondsRealtime(2f);
            Debug.Log("[LAB] tour: MOVES heavy / crit");
            Moves.TourPlay("heavy", "crit");
            yield return new WaitForSecondsRealtime(6f);
            Debug.Log("[LAB] tour: MOVES ultimate / hit");
            Moves.TourPlay("ultimate", "hit");
            yield return new WaitForSecondsRealtime(7f);
            Go(Station.Habitat);
            Debug.Log("[LAB] tour: HABITAT (loading the vale)");
            // The same 40 s bounded wait for the habitat, reusing t0.
            t0 = Time.realtimeSinceStartup;
            while (!Habitat.TourReady && Time.realtimeSinceStartup - t0 < 40f) yield return null;
            yield return new WaitForSecondsRealtime(2f);
            // Exactly six habitat steps, indices 0 to 5, each logged by its TourName.
            for (int i = 0; i < 6; i++)
            {
                Habitat.TourStep(i);
                Debug.Log("[LAB] tour: HABITAT " + Habitat.TourName(i));
                yield return hold;
            }
            Go(Station.Kits);
            Debug.Log("[LAB] tour: KITS (loading the sheets)");
            t0 = Time.realtimeSinceStartup;
            while (!Kits.TourReady && Time.realtimeSinceStartup - t0 < 40f) yield return null;
            yield return new WaitForSecondsRealtime(2f);
            // Four kits steps, indices 0 to 3.
            for (int i = 0; i < 4; i++)
            {
                Kits.TourStep(i);
                Debug.Log("[LAB] tour: KITS " + Kits.TourName(i));
                yield return hold;
            }
            Go(Station.Theme);
            Debug.Log("[LAB] tour: THEME (loading)");
            t0 = Time.realtimeSinceStartup;
            while (!Theme.TourReady && Time.realtimeSinceStartup - t0 < 40f) yield return null;
            // Unlike the stations before it, THEME gets no 2 s settle after loading, and each of
            // its five steps holds 6 s.
            for (int i = 0; i < 5; i++)
            {
                Theme.TourStep(i);
                Debug.Log("[LAB] tour: THEME " + Theme.TourName(i));
                yield return new WaitForSecondsRealtime(6f);
            }
            Go(Station.UiLayout);                                      // THE UI LAYOUT station, the real game under it
            Debug.Log("[LAB] tour: UI LAYOUT (starting the embedded game)");
            yield return new WaitForSecondsRealtime(18f);               // the game's boot, splash to real screen
            Debug.Log("[LAB] tour: UI LAYOUT");
            // After the 18 s boot wait, one panel is picked and held for two standard holds, 8.4 s
            // in total.
            UiLayout.TourPick("archive.header");
            yield return hold;
            yield return hold;
            Go(Station.Text);                                           // THE TEXT station: every pane, seen
            // Four text panes, logged as 1 to 4.
            for (int i = 0; i < 4; i++)
            {
                Text.TourPane(i);
                Debug.Log("[LAB] tour: TEXT pane " + (i + 1));
                yield return hold;
            }
            Go(Station.Files);
            Debug.Log("[LAB] tour: FILES & BUILD");
            yield return hold;
            Debug.Log("[LAB] tour: done");
            // Set before quitting, so WantsToQuit returns true at once and no prompt stops the
            // tour.
            _quitAsked = true;
            Application.Quit();
        }

        /// <summary>DEV: turns the phone in the UI station N s after open.</summary>
        IEnumerator TurnLater(float s)
        {
            // A realtime wait, so the delay counts from the moment Start launched this coroutine.
            yield return new WaitForSecondsRealtime(s);
            UiLayout.TourTurn();
            Debug.Log("[LAB] DEV -lab-turn: the phone turned");
        }

        /// <summary>DEV: selects the given panel once the screen is loaded.</summary>
        IEnumerator PickLater(string id)
        {
            // A fixed 22 s wait; the pick is made then whether or not the screen has finished
            // loading.
            yield return new WaitForSecondsRealtime(22f);
            UiLayout.TourPick(id);
            // The id is passed through LabText.Ascii before it goes to the log.
            Debug.Log("[LAB] DEV -lab-pick " + LabText.Ascii(id));
        }

        /// <summary>DEV: the ui station's proof pass, running on the real embedded screens.</summary>
        IEnumerator UiTest()
        {
            // GoTo runs Go and the relayout before the test coroutine starts.
            GoTo(Station.UiLayout);
            yield return UiLayout.Test();
            _quitAsked = true;                                         // so the dirty-edits prompt does not block the quit
            Application.Quit();
        }

        /// <summary>DEV: -lab-print "0,1,2" opens the BUDDY station and runs the print bench headless for those
        /// seeds. Verification, not an app control. Always quits after.</summary>
        IEnumerator PrintRun(string seeds)
        {
            // The print bench runs with BUDDY frontmost; the coroutine yields until Headless
            // finishes and then quits unconditionally.
            GoTo(Station.Buddy);
            yield return Buddy.Print.Headless(seeds);
            _quitAsked = true;
            Application.Quit();
        }

        /// <summary>
        /// Runs from the first frame, before _ready; only the fps counter and the layout work until
        /// the kit has loaded.
        /// </summary>
        void Update()
        {
            // Frame time is capped at 0.05 s, so after a long stall stations advance by at most 50
            // ms in one tick.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            _fpsAcc += dt; _fpsN++;
            // Averaged over about half a second: at 60 fps, 30 frames of about 0.0167 s reach 0.5
            // s and give 30 / 0.5 = 60.
            if (_fpsAcc >= 0.5f) { _fps = _fpsN / _fpsAcc; _fpsAcc = 0f; _fpsN = 0; }
            // Layout runs before the stations tick so they see this frame's rects.
            Layout();
            if (!_ready) return;
            // The buddy view renders only on BUDDY and VOICE; Buddy's third flag is also false
            // while the compare sheet covers the view.
            bool live = Current == Station.Buddy || Current == Station.Voice;
            SetBuddyView(live);
            // Every station ticks every frame; the bool tells it whether it is frontmost, so
            // background work continues off-station.
            Buddy.Update(dt, live, live && !Compare.Showing);
            Moves.Update(dt, Current == Station.Moves);
            Habitat.Update(dt, Current == Station.Habitat);
            Kits.Update(dt, Current == Station.Kits);
            Theme.Update(dt, Current == Station.Theme);
            // The embedded game is also kept running on TEXT when the text station wants it,
            // matching the rule Go uses for Leave.
            UiLayout.Update(dt, Current == Station.UiLayout || (Current == Station.Text && Text.WantsGame));
            Text.Update(dt, Current == Station.Text);
            Files.Update(dt, Current == Station.Files);
            // a universal sheet (LOG / confirm / QUIT) covers the panel: its buttons stop taking
            // events while it shows.
            UiLayout.SetCovered(Bench.Covering || LabMsg.LogOpen);
            // Studio is covered by the same test as UiLayout; the cover state is set before
            // Studio's own update runs.
            Studio.SetCovered(Bench.Covering || LabMsg.LogOpen);
            Studio.Update(dt, Current == Station.Studio);
            Evolution.Update(dt, Current == Station.Evolution);
            Genetics.Update(dt, Current == Station.Genetics);
            // Voice takes no frame time or frontmost flag and updates every frame, so a playing
            // voice is serviced on any station.
            Voice.Update();
            Sound.Update(dt, Current == Station.Sound);
            // _inGameNext starts at 0, so the first ready frame refreshes the line; after that it
            // refreshes every 2 s.
            if (Time.unscaledTime >= _inGameNext) RefreshInGame();
            // an adb job that just finished reports its last line
            bool busy = Adb.Busy;
            // True only on the frame a job goes from busy to idle, so each finished job reports
            // once.
            if (_adbWasBusy && !busy)
            {
                string done = Adb.Line;
                // An empty last line reports nothing; Adb.Warn selects a warning over an OK
                // message.
                if (!string.IsNullOrEmpty(done)) Say(done, Adb.Warn ? MsgKind.Warn : MsgKind.Ok);
            }
            _adbWasBusy = busy;
        }

        /// <summary>
        /// A plain 'as' cast that gives null for null or for a station that is not an IBench;
        /// CurrentBench has no arm for EVOLUTION or GENETICS, so those stations have a null bench.
        /// </summary>
        static IBench B(object o) => o as IBench;

        /// <summary>Whatever station is frontmost (the GLOBAL bench follows it).</summary>
        internal IBench CurrentBench => Current switch
        {
            Station.Buddy => BuddyBench,
            Station.Voice => VoiceBench,
            Station.Sound => SoundBench,
            Station.Moves => MovesBench,
            Station.Habitat => B(Habitat),
            Station.Theme => B(Theme),
            Station.Kits => B(Kits),
            Station.UiLayout => UiLayout == null ? null : (IBench)UiLayout.Bench,
            Station.Text => TextBench,
            Station.Files => Files == null ? null : (IBench)Files.Bench,
            Station.Studio => B(Studio),
            _ => null,
        };

        /// <summary>
        /// Null until Text exists; otherwise the text station's own bench.
        /// </summary>
        internal IBench TextBench => Text == null ? null : Text.Bench;

        // the four presetted stations -- one SAVE/PRESETS bench each
        internal IBench BuddyBench => _bBuddy ?? (_bBuddy = Buddy == null ? null : new PresetBench(this, Buddy,
            Path.Combine(LabPaths.Autosave, "buddy-tune.json"), () => Buddy.RefreshBaked()));
        internal IBench VoiceBench => _bVoice ?? (_bVoice = Voice == null ? null : new PresetBench(this, Voice,
            Path.Combine(LabPaths.Autosave, "voice.json"), () => Voice.RefreshBaked()));
        /// <summary>
        /// SOUND's post-bake callback is AfterBake, where the other three preset benches call
        /// RefreshBaked.
        /// </summary>
        internal IBench SoundBench => _bSound ?? (_bSound = Sound == null ? null : new PresetBench(this, Sound,
            Path.Combine(LabPaths.Autosave, "sound.json"), () => Sound.AfterBake()));
        internal IBench MovesBench => _bMoves ?? (_bMoves = Moves == null ? null : new PresetBench(this, Moves,
            Path.Combine(LabPaths.Autosave, "moves.json"), () => Moves.RefreshBaked()));
        /// <summary>
        /// Caches for the four lazily built preset benches.
        /// </summary>
        PresetBench _bBuddy, _bVoice, _bMoves, _bSound;

        /// <summary>
        /// Ten candidates in a fixed order, with nulls and non-IBench stations dropped; Files,
        /// Evolution and Genetics are not among them, so they take no part in the quit check or the
        /// in-game line.
        /// </summary>
        internal System.Collections.Generic.List<IBench> AllBenches()
        {
            var list = new System.Collections.Generic.List<IBench>();
            foreach (object o in new object[] { BuddyBench, VoiceBench, SoundBench, MovesBench, Habitat, Theme, Kits,
                UiLayout != null ? UiLayout.Bench : null, TextBench, Studio })
            {
                IBench b = B(o);
                if (b != null) list.Add(b);
            }
            return list;
        }

        /// <summary>
        /// Starts empty and is rebuilt by RefreshInGame on the 2 s timer.
        /// </summary>
        string _inGame = "";
        /// <summary>Every bench's game-state line, joined.</summary>
        internal string InGameLine => _inGame;
        /// <summary>
        /// Unscaled time of the next refresh; 0 at start.
        /// </summary>
        float _inGameNext;
        void RefreshInGame()
        {
            // Reschedules first, so the next refresh is 2 s away however long this one takes.
            _inGameNext = Time.unscaledTime + 2f;
            var parts = new System.Collections.Generic.List<string>();
            foreach (IBench b in AllBenches())
            {
                string line = b.InGame;
                if (!string.IsNullOrEmpty(line)) parts.Add(line);
            }
            // When no bench reports a line, the presets' top line is used, with a leading "IN THE
            // GAME:" (12 characters) cut off: "IN THE GAME: dusk vale" becomes "dusk vale".
            if (parts.Count == 0 && Presets != null)        // no bench shows one yet
            {
                var old = Presets.TopLine ?? "";
                _inGame = old.StartsWith("IN THE GAME:", StringComparison.Ordinal) ? old.Substring(12).Trim() : old;
            }
            else _inGame = string.Join("  -  ", parts.ToArray());
        }

        /// <summary>
        /// Set just before a confirmed Application.Quit, so the second pass through WantsToQuit
        /// lets the quit go through.
        /// </summary>
        bool _quitAsked;
        /// <summary>ONE quit path for everything. Edits pending -> the bench's quit sheet. Nothing pending but a
        /// build or a studio job running -> a confirm that quitting cancels it. Otherwise quit on the spot.</summary>
        bool WantsToQuit()
        {
            // Already confirmed, still loading, or no bench to show a sheet on: the quit proceeds
            // without a prompt.
            if (_quitAsked || !_ready || Bench == null) return true;
            var dirty = new System.Collections.Generic.List<IBench>();
            // A bench counts as unsaved when BenchUnsaved is above zero.
            foreach (IBench b in AllBenches()) if (b.BenchUnsaved > 0) dirty.Add(b);
            // The build and studio prompts apply only when nothing is unsaved; with unsaved edits
            // the quit sheet at the end handles the quit. A running build is checked before a
            // studio job.
            if (dirty.Count == 0 && LabBuild.Running)
            {
                // a running build: quitting the lab cancels the whole build
                Bench.Ask("QUIT THE STYLE LAB?", "A build is running -- quitting the lab CANCELS it (the whole build, Unity included).",
                    "QUIT AND CANCEL THE BUILD", () => { _quitAsked = true; Application.Quit(); });
                // Returning false cancels this quit; the sheet's confirm callback quits again with
                // _quitAsked set.
                return false;
            }
            if (dirty.Count == 0 && Studio != null && Studio.JobRunning)
            {
                Bench.Ask("QUIT THE STYLE LAB?", "A STUDIO job is running -- quitting the lab CANCELS it (the whole tree: python and the preview / Blender).",
                    "QUIT AND CANCEL IT", () => { _quitAsked = true; Application.Quit(); });
                return false;
            }
            if (dirty.Count == 0) return true;
            // Receives the list of unsaved benches; its callback sets _quitAsked before quitting
            // again.
            Bench.AskQuit(dirty, () => { _quitAsked = true; Application.Quit(); });
            return false;
        }

        /// <summary>
        /// Acts only when the requested state differs from _buddyViewOn, so calling it every frame
        /// costs nothing.
        /// </summary>
        void SetBuddyView(bool on)
        {
            if (on == _buddyViewOn || View == null) return;
            _buddyViewOn = on;
            if (!on)
            {
                // Presentation is turned off and one render is forced while the view is still
                // enabled, and only then is the view disabled.
                View.Present = false; View.RenderNow();
                View.enabled = false;
                World.gameObject.SetActive(false);                 // every renderer under it
            }
            else { World.gameObject.SetActive(true); View.Present = true; View.enabled = true; }
        }

        /// <summary>The UI scale and the rects. At UiScale < 1 the window POINTS are fewer but every UI rect is
        /// in those points: the width is window/scale, so the layout is always the full design. The manual
        /// control (ctrl + =/-/0, + -, and saved in PlayerPrefs) overrides the fit.</summary>
        void Layout()
        {
            // Clamped to at least 1 pixel so the divisions below never divide by zero.
            float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height);
            // FIT example: a 1410 x 900 window gives min(1, min(0.75, 1)) = 0.75. FIT is never
            // above 1 or below 0.5, while a manual scale may go up to 1.6.
            UiScale = _uiManual > 0f
                ? Mathf.Clamp(_uiManual, 0.5f, 1.6f)
                : Mathf.Clamp(Mathf.Min(1f, Mathf.Min(sw / DesignW, sh / DesignH)), 0.5f, 1f);
            // In points: at 0.75 the same 1410 x 900 window is 1880 x 1200 points, so the layout
            // keeps its full design width.
            float ww = sw / UiScale, wh = sh / UiScale;
            // the panel is a manual width (the divider, SAVED); the viewport gets the rest.
            // Both capped so the panel is never wider than the window minus a small view.
            const float minView = 360f;
            // The minimum panel width is 440 points, or half the window when the window is
            // narrower than 880.
            float minP = Mathf.Min(440f, ww * 0.5f);
            // The panel may grow until only 360 points of view remain, and maxP never falls below
            // minP.
            float maxP = Mathf.Max(minP, ww - minView);
            // Default width is 31 percent clamped to 440..600: at 1880 points that is round(582.8)
            // = 583. A saved fraction of 0.5 gives 940. Both are then held within minP..maxP.
            float panelW = Mathf.Clamp(_panelFrac > 0f ? Mathf.Round(ww * _panelFrac)
                             : Mathf.Clamp(Mathf.Round(ww * 0.31f), 440f, 600f), minP, maxP);
            float viewW = ww - panelW;
            // The tool strip adds 16 pt for its scroll bar only when its row does not fit.
            float toolH = ToolH + (ToolNeed() > viewW ? 16f : 0f);
            float benchY = TopH + BenchH;                      // the global bench strip, one per screen
            TopRect = new Rect(0, 0, ww, TopH);
            BenchRect = new Rect(0, TopH, ww, BenchH);
            // The panel runs from under the bench strip down to the status line on the right.
            PanelRect = new Rect(ww - panelW, benchY, panelW, wh - benchY - StatusH);
            // The tool strip covers only the view's width, above the preview.
            ToolRect = new Rect(0, benchY, viewW, toolH);
            StatusRect = new Rect(0, wh - StatusH, ww, StatusH);
            // The view's height never drops below 40 points, even when the window is very short.
            ViewRect = new Rect(0, benchY + toolH, viewW, Mathf.Max(40f, wh - benchY - toolH - StatusH));
            // The same rect in window pixels for code working outside the scaled GUI matrix.
            ViewPx = new Rect(ViewRect.x * UiScale, ViewRect.y * UiScale, ViewRect.width * UiScale, ViewRect.height * UiScale);
            // Normalized fractions of the window; because they come from points over points the UI
            // scale cancels out.
            if (View != null) View.Viewport = new Rect(0f, TopH / wh, ViewRect.width / ww, ViewRect.height / wh);
        }

        /// <summary>The tool strip's width NEED per station: the strip fits IT or scrolls as one unit. The
        /// widest case is BUDDY with a species shown.</summary>
        float ToolNeed()
        {
            // BUDDY without a species shown falls through to the 1060 default.
            if (Current == Station.Buddy && Buddy != null && Buddy.SpeciesOn) return 1860f;
            if (Current == Station.Voice) return 1090f;
            if (Current == Station.Sound) return 1080f;
            if (Current == Station.Moves) return 1080f;
            if (Current == Station.Habitat) return 1100f;
            if (Current == Station.Kits) return 880f;
            if (Current == Station.Theme) return 960f;
            if (Current == Station.UiLayout || Current == Station.Text) return 870f;
            if (Current == Station.Files) return 760f;
            if (Current == Station.Studio) return 1040f;
            if (Current == Station.Evolution) return 1060f;
            if (Current == Station.Genetics) return 1060f;
            return 1060f;
        }

        /// <summary>
        /// The draw delegate gets either the real strip rect or a scrolled content rect of the
        /// needed width.
        /// </summary>
        void DrawToolStrip(Action<Rect> draw)
        {
            // When the strip's row fits its viewport it is drawn directly; otherwise the whole row scrolls
            // as one unit under a horizontal scroll bar.
            float need = ToolNeed();
            // When the row fits, it is drawn straight into ToolRect with no scroll view.
            if (need <= ToolRect.width) { draw(ToolRect); return; }
            // Content is need x ToolH; the strip is 16 points taller in this case (Layout adds
            // them), which leaves room for the forced horizontal bar. The vertical bar is off.
            _toolScroll = GUI.BeginScrollView(ToolRect, _toolScroll, new Rect(0, 0, need, ToolH), true, false);
            draw(new Rect(0, 0, need, ToolH));
            GUI.EndScrollView();
        }
        /// <summary>
        /// A single scroll offset shared by every station's tool strip.
        /// </summary>
        Vector2 _toolScroll;

        /// <summary>The draggable DIVIDER between the preview and the panel: 8 pt strip on the panel's left edge.
        /// Drag = resize (the width's fraction of the window -- a FRACTION, so the divider keeps its place through
        /// rebuilds and ctrl +/-), double-click = default width. A thin line, a wider one on hover, and a grip.</summary>
        void DrawDivider()
        {
            // The 8-point grab area lies on the panel's left edge, inside the panel.
            var area = new Rect(PanelRect.x, PanelRect.y, 8f, PanelRect.height);
            // A passive control id that lets the drag capture the mouse through hotControl.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                // A double click resets to the default width and saves at once; a single click
                // captures the mouse for the drag.
                case EventType.MouseDown when e.button == 0 && area.Contains(e.mousePosition):
                    if (e.clickCount >= 2) { _panelFrac = -1f; SaveUi(); Say("the panel is back to its default width"); }
                    else GUIUtility.hotControl = id;
                    e.Use(); break;
                case EventType.MouseDrag when GUIUtility.hotControl == id:
                    // Mouse positions are in design points here because of the GUI matrix: at 1880
                    // wide, the mouse at x = 1316 gives (1880 - 1316) / 1880 = 0.3. The value is
                    // not saved until the button is released.
                    _panelFrac = Mathf.Clamp((TopRect.width - e.mousePosition.x) / Mathf.Max(1f, TopRect.width), 0.2f, 0.75f);
                    e.Use(); break;
                case EventType.MouseUp when GUIUtility.hotControl == id:
                    GUIUtility.hotControl = 0; SaveUi(); e.Use(); break;
                case EventType.Repaint:
                    bool hot = GUIUtility.hotControl == id || area.Contains(e.mousePosition);
                    // While dragging or hovered, the line is 4 points wide in the OK colour,
                    // otherwise 2 points.
                    GUI.DrawTexture(new Rect(area.x, area.y, hot ? 4f : 2f, area.height), hot ? LabStyle.TexOk : LabStyle.TexLine);
                    // A 5 x 52 point grip centred vertically on the divider.
                    GUI.DrawTexture(new Rect(area.x + 1f, area.y + area.height * 0.5f - 26f, 5f, 52f), LabStyle.TexLine);
                    break;
            }
        }

        /// <summary>
        /// dir is +1 or -1.
        /// </summary>
        void StepUi(int dir)
        {
            // Steps from the scale in use, FIT included, and snaps to tenths: 0.73 with dir -1
            // gives 0.63, so 6.3 rounds to 6 and the scale becomes 0.6. Any step leaves FIT mode.
            _uiManual = Mathf.Clamp(Mathf.Round((UiScale + dir * 0.1f) * 10f) / 10f, 0.5f, 1.6f);
            SaveUi();
            Say("UI scale " + Mathf.RoundToInt(_uiManual * 100f) + " percent  (FIT in the top bar: back to fitting the window)");
        }

        /// <summary>
        /// Reads the value after the first occurrence of name; false with v = 0 when the flag is
        /// absent, has no value, or the value does not parse.
        /// </summary>
        static bool ArgF(string name, out float v)
        {
            v = 0f;
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, name);
            // The invariant culture makes "0.9" parse the same under every locale.
            return i >= 0 && i + 1 < args.Length && float.TryParse(args[i + 1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Both values are written together and flushed at once, so a crash after a change keeps
        /// it.
        /// </summary>
        void SaveUi()
        {
            PlayerPrefs.SetFloat("lab.ui.scale", _uiManual);
            PlayerPrefs.SetFloat("lab.ui.panel", _panelFrac);
            PlayerPrefs.Save();
        }

        /// <summary>WINDOW, ON SCREEN: two frames after start, a window bigger than its display's work area is
        /// shrunk to fit it, and a window too big or partly off it is moved back onto it.</summary>
        IEnumerator FitWindow()
        {
            // Two frames pass first, so the window has its real size and position before it is
            // measured.
            yield return null;
            yield return null;
            // Fullscreen modes are left alone.
            if (Screen.fullScreenMode == FullScreenMode.Windowed)
            {
                var d = Screen.mainWindowDisplayInfo;
                var wa = d.workArea;
                // A work area with no size gives no basis for fitting, so nothing changes.
                if (wa.width > 0 && wa.height > 0)
                {
                    var p = Screen.mainWindowPosition;
                    int w = Screen.width, h = Screen.height;
                    // Margins in pixels: 16 across and 48 down inside the work area.
                    int mw = wa.width - 16, mh = wa.height - 48;
                    bool big = w > mw || h > mh;
                    // Off means any edge outside the work area.
                    bool off = p.x < wa.x || p.y < wa.y || p.x + w > wa.x + wa.width || p.y + h > wa.y + wa.height;
                    // The shrink keeps the window's size within the margins, and two frames pass
                    // so the new size applies before the move.
                    if (big) { Screen.SetResolution(Mathf.Min(w, mw), Mathf.Min(h, mh), FullScreenMode.Windowed); yield return null; yield return null; }
                    // A window that is only partly off screen is moved without resizing.
                    if (big || off)
                    {
                        // Moves to 8 pixels inside the work area's corner and waits for the
                        // asynchronous move to finish before logging.
                        var move = Screen.MoveMainWindowTo(ref d, new Vector2Int(wa.x + 8, wa.y + 8));
                        while (move != null && !move.isDone) yield return null;
                        Debug.Log("[LAB] the window was " + (big ? "bigger than its screen" : "partly off its screen")
                            + " -- fitted to " + Screen.width + " x " + Screen.height + " on " + LabText.Ascii(d.name));
                    }
                }
            }
        }

        void OnGUI()
        {
            // ONE enabled/colour reset per frame: a sheet that disabled the controls must not leave them dead.
            GUI.enabled = true;
            GUI.color = Color.white;
            // Called every pass, before any style below is used.
            LabStyle.Init();
            // Repeated because the window can change size between Update and OnGUI.
            Layout();
            // Everything under is authored in DESIGN points: the whole canvas scales to fit the window.
            GUI.matrix = Matrix4x4.Scale(new Vector3(UiScale, UiScale, 1f));
            Event e = Event.current;
            // The bench gets the keys first, with the frontmost station's bench, which is null on
            // EVOLUTION and GENETICS.
            if (_ready && Bench != null) Bench.Keys(CurrentBench);
            // Control or Command with a key: ui size steps, handled on every station.
            if (e.type == EventType.KeyDown && (e.control || e.command))
            {
                // Both the main and the keypad keys are accepted for each step.
                if (e.keyCode == KeyCode.Minus || e.keyCode == KeyCode.KeypadMinus) { StepUi(-1); e.Use(); }
                else if (e.keyCode == KeyCode.Equals || e.keyCode == KeyCode.Plus || e.keyCode == KeyCode.KeypadPlus) { StepUi(+1); e.Use(); }
                else if (e.keyCode == KeyCode.Alpha0 || e.keyCode == KeyCode.Keypad0) { _uiManual = 0f; SaveUi(); Say("UI scale: FIT (shrinks to fit the window)"); e.Use(); }
            }

            // Backgrounds are filled before any control, so the controls draw on top.
            LabStyle.Fill(TopRect, LabStyle.TexBar);
            LabStyle.Fill(ToolRect, LabStyle.TexPanel);
            LabStyle.Fill(StatusRect, LabStyle.TexBar);
            LabStyle.Fill(PanelRect, LabStyle.TexPanel);

            // The top bar is drawn even while loading, so the station buttons and the UI size
            // controls already show.
            DrawTop();
            // While loading, the panel shows only the last status message, styled as a warning
            // unless it is plain.
            if (!_ready)
            {
                GUI.Label(new Rect(PanelRect.x + 14f, PanelRect.y + 14f, PanelRect.width - 28f, 120f), LabMsg.Line,
                    LabMsg.Kind == MsgKind.Plain ? LabStyle.Status : LabStyle.StatusWarn);
                DrawStatus();
                return;
            }

            // Captured once, so the bench strip and the overlays use the same bench this frame.
            var bench = CurrentBench;
            // ONE global covering test: the log sheet or the current screen's own confirm sheet disables
            // every station control beneath it (for all 13 screens at once).
            bool covering = Bench.Covering || LabMsg.LogOpen;
            Bench.DrawBar(BenchRect, bench);                       // bench strip sits BELOW the top bar
            // Every station control drawn below is disabled while a sheet covers it.
            GUI.enabled = !covering;
            try
            {
            // Each case draws the tool strip, the viewport or its overlay, then the panel, so the
            // panel draws last within the station.
            switch (Current)
            {
                case Station.Buddy:
                    DrawToolStrip(Buddy.DrawTool);
                    // On BUDDY and VOICE the compare sheet replaces the view overlays while it
                    // shows.
                    if (Compare.Showing) Compare.DrawViewport(ViewRect);
                    else Buddy.DrawViewOverlay(ViewRect);
                    Buddy.DrawPanel(PanelRect);
                    break;
                case Station.Voice:
                    DrawToolStrip(Voice.DrawTool);
                    if (Compare.Showing) Compare.DrawViewport(ViewRect);
                    else { Buddy.DrawViewOverlay(ViewRect); Voice.DrawViewOverlay(ViewRect); }
                    Voice.DrawPanel(PanelRect);
                    break;
                case Station.Sound:
                    DrawToolStrip(Sound.DrawTool);
                    Sound.DrawViewport(ViewRect);
                    Sound.DrawPanel(PanelRect);
                    break;
                case Station.Files:
                    DrawToolStrip(Files.DrawTool);
                    Files.DrawViewport(ViewRect);
                    Files.DrawPanel(PanelRect);
                    break;
                case Station.UiLayout:
                    DrawToolStrip(UiLayout.DrawTool);
                    UiLayout.DrawViewport(ViewRect);
                    UiLayout.DrawPanel(PanelRect);
                    break;
                case Station.Text:
                    DrawToolStrip(Text.DrawTool);
                    Text.DrawViewport(ViewRect);
                    Text.DrawPanel(PanelRect);
                    break;
                case Station.Moves:
                    DrawToolStrip(Moves.DrawTool);
                    Moves.DrawViewport(ViewRect);
                    Moves.DrawPanel(PanelRect);
                    break;
                case Station.Habitat:
                    DrawToolStrip(Habitat.DrawTool);
                    // HABITAT draws an overlay on the view rather than a viewport of its own.
                    Habitat.DrawViewOverlay(ViewRect);
                    Habitat.DrawPanel(PanelRect);
                    break;
                case Station.Kits:
                    DrawToolStrip(Kits.DrawTool);
                    Kits.DrawViewport(ViewRect);
                    Kits.DrawPanel(PanelRect);
                    break;
                case Station.Theme:
                    DrawToolStrip(Theme.DrawTool);
                    Theme.DrawViewport(ViewRect);
                    Theme.DrawPanel(PanelRect);
                    break;
                case Station.Studio:
                    DrawToolStrip(Studio.DrawTool);
                    Studio.DrawViewport(ViewRect);
                    Studio.DrawPanel(PanelRect);
                    break;
                case Station.Genetics:
                    DrawToolStrip(Genetics.DrawTool);
                    Genetics.DrawViewport(ViewRect);
                    Genetics.DrawPanel(PanelRect);
                    break;
                case Station.Evolution:
                    DrawToolStrip(Evolution.DrawTool);
                    Evolution.DrawViewport(ViewRect);
                    Evolution.DrawPanel(PanelRect);
                    break;
            }
            }
            catch (UnityEngine.ExitGUIException) { throw; }     // a widget opened a native panel
            catch (Exception ex)
            {
                // One station's draw error must not blank the whole window: log it on repaint, keep going.
                if (Event.current.type == EventType.Repaint) Debug.LogError("[LAB] draw error: " + LabText.Ascii(ex.ToString()));
            }

            // Re-enabled for the divider, the status line and the overlays, whatever the station
            // left behind.
            GUI.enabled = true;
            if (!covering) DrawDivider();                          // the panel's own divider (drag / double-click)
            DrawStatus();
            // two GLOBAL layers over EVERYTHING: the bench's overlays, then the log sheet --
            // an event on a sheet can never reach a control beneath it.
            var full = new Rect(0, 0, TopRect.width, StatusRect.yMax);
            Bench.DrawOverlays(full, bench);
            LabMsg.DrawLog(full);
        }

        /// <summary>
        /// The top bar is laid out with GUILayout inside an area inset from TopRect.
        /// </summary>
        void DrawTop()
        {
            GUILayout.BeginArea(new Rect(TopRect.x + 12f, TopRect.y + 5f, TopRect.width - 24f, TopRect.height - 8f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("A.R.C.H.I.V.E.  STYLE LAB", LabStyle.Title, GUILayout.Width(300f), GUILayout.Height(34f));
            // Each button runs Go followed by LabGui.Relayout, the same pair that GoTo runs.
            if (StationButton(Station.Buddy, "BUDDY", "the whole buddy: look, life, compare")) { Go(Station.Buddy); LabGui.Relayout(); }
            if (StationButton(Station.Voice, "VOICE", "the voices: every slider, heard live -- play any sound on any buddy, the reels, A/B")) { Go(Station.Voice); LabGui.Relayout(); }
            if (StationButton(Station.Sound, "SOUND", "the sounds: every event the game fires as real layers on seven buses -- PLAY, PLAY x5, PLAY CLASSIC, every slider heard live, the library to audition and ADD from, the beds, the A/B against today's synth")) { Go(Station.Sound); LabGui.Relayout(); }
            if (StationButton(Station.Moves, "MOVES", "the arena bench: one move, one outcome, the move knobs")) { Go(Station.Moves); LabGui.Relayout(); }
            if (StationButton(Station.Habitat, "HABITAT", "the holodeck: build a vale piece by piece -- its world, its physics -- check it, preview it on the phone, publish it as a deed")) { Go(Station.Habitat); LabGui.Relayout(); }
            if (StationButton(Station.Theme, "THEME", "a vale theme: its palette, sky, pieces and density -- eight seeded landscapes of it; open one in HABITAT; publish the theme as a deed")) { Go(Station.Theme); LabGui.Relayout(); }
            if (StationButton(Station.Kits, "KITS", "the kit families: a Blender-made look for the vale's 49 pieces -- tune it, GENERATE it, see it in the vale, BAKE the one you like")) { Go(Station.Kits); LabGui.Relayout(); }
            if (StationButton(Station.UiLayout, "UI LAYOUT", "every panel of the app on the REAL game, embedded: pick a screen, pick a panel (or ALT-click it in the game), move its knobs -- the game follows live")) { Go(Station.UiLayout); LabGui.Relayout(); }
            if (StationButton(Station.Text, "TEXT", "the app's words: change any text on the screens (ALT-click it in the game), edit / move / add codex sections and chapters, the tutorial's lines, FIND & REPLACE everywhere -- the game follows live")) { Go(Station.Text); LabGui.Relayout(); }
            if (StationButton(Station.Files, "FILES & BUILD", "SHIP IT: the four steps from a tweak to your phone (1 SAVE, 2 BAKE, 3 BUILD the PLAYER APK, 4 INSTALL) with BUILD + INSTALL as one key; every kind's saved files, with DELETE")) { Go(Station.Files); LabGui.Relayout(); }
            if (StationButton(Station.Studio, "STUDIO", "THE STUDIO: shots of the real game for the trailer -- edit a shot, RECORD it (the PC preview, unattended), frame it LIVE by hand, the takes, THE CUT")) { Go(Station.Studio); LabGui.Relayout(); }
            if (StationButton(Station.Evolution, "EVOLUTION", "B19 THE EVOLUTION: the new species (Vivarium-B) in its own engine -- FOUND a vale or OPEN a lab-runner checkpoint, run it fast, watch the population, pick a buddy")) { Go(Station.Evolution); LabGui.Relayout(); }
            if (StationButton(Station.Genetics, "GENETICS", "B19 GENETICS: a Vivarium-B life's genome allele by allele (13 chromosome pairs, two copies), its family from the vale's ledger, and the experiments -- BREED, CROSS x N, MUTATE, COMPARE -- in a sandbox")) { Go(Station.Genetics); LabGui.Relayout(); }
            GUILayout.Space(14f);
            // the UI size: a label, - / FIT / +
            GUILayout.Label(new GUIContent("UI", "the lab's size on screen: - / + (ctrl - / ctrl +); FIT shrinks it to fit a small window (ctrl 0). Drag the panel's left edge to resize the panel."), LabStyle.Small, GUILayout.Width(18f), GUILayout.Height(34f));
            if (GUILayout.Button(new GUIContent("-", "smaller (ctrl -)"), LabStyle.Btn, GUILayout.Width(26f), GUILayout.Height(28f))) StepUi(-1);
            // Shows "FIT 75%" in FIT mode or "90%" for a manual scale; a click always goes back to
            // FIT and saves.
            if (GUILayout.Button(new GUIContent((_uiManual > 0f ? "" : "FIT ") + Mathf.RoundToInt(UiScale * 100f) + "%",
                _uiManual > 0f ? "click: back to FIT (shrink to fit the window)" : "FIT: the lab shrinks to fit a window smaller than " + DesignW + " x " + DesignH), _uiManual > 0f ? LabStyle.Btn : LabStyle.BtnOn,
                GUILayout.Width(74f), GUILayout.Height(28f))) { _uiManual = 0f; SaveUi(); }
            if (GUILayout.Button(new GUIContent("+", "bigger (ctrl +)"), LabStyle.Btn, GUILayout.Width(26f), GUILayout.Height(28f))) StepUi(+1);
            GUILayout.FlexibleSpace();
            // The half-second average from Update, shown with no decimals.
            GUILayout.Label(_fps.ToString("0") + " fps", LabStyle.Value, GUILayout.Width(56f), GUILayout.Height(34f));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// The frontmost station's button uses the StationOn style; each button is 32 points high
        /// and at least 96 wide.
        /// </summary>
        bool StationButton(Station s, string text, string tip)
        {
            return GUILayout.Button(new GUIContent(text, tip), Current == s ? LabStyle.StationOn : LabStyle.Station,
                GUILayout.Height(32f), GUILayout.MinWidth(96f));
        }

        /// <summary>Switches to a station and re-lays out the GUI at once.</summary>
        internal void GoTo(Station s) { Go(s); LabGui.Relayout(); }

        /// <summary>
        /// Called from the top bar, GoTo and the tour.
        /// </summary>
        void Go(Station s)
        {
            // Switching to the current station does nothing: Previous is not overwritten and no
            // Enter or Leave runs.
            if (Current == s) return;
            Previous = Current;
            Current = s;
            // LabShip.Dirty is signalled on every real switch.
            LabShip.Dirty();
            LabGui.ForgetEdits();                                 // a slider drag's pending transaction belongs to the tab you left
            // Every station except the target gets Leave on each switch, whether or not it was the
            // one open.
            if (s == Station.Files && Files != null) Files.Enter();
            else if (Files != null) Files.Leave();
            // UiLayout is not left when TEXT opens with WantsGame, so the embedded game keeps
            // running behind the text station.
            bool game = s == Station.UiLayout || (s == Station.Text && Text != null && Text.WantsGame);
            if (s == Station.UiLayout && UiLayout != null) UiLayout.Enter(); else if (!game && UiLayout != null) UiLayout.Leave();
            if (s == Station.Text && Text != null) Text.Enter(); else if (Text != null) Text.Leave();
            if (s == Station.Moves && Moves != null) Moves.Enter(); else if (Moves != null) Moves.Leave();
            // VOICE has no Enter here; it is only left when another station opens.
            if (s != Station.Voice && Voice != null) Voice.Leave();
            if (s == Station.Sound && Sound != null) Sound.Enter(); else if (Sound != null) Sound.Leave();
            if (s == Station.Habitat && Habitat != null) Habitat.Enter(); else if (Habitat != null) Habitat.Leave();
            if (s == Station.Kits && Kits != null) Kits.Enter(); else if (Kits != null) Kits.Leave();
            if (s == Station.Theme && Theme != null) Theme.Enter(); else if (Theme != null) Theme.Leave();
            if (s == Station.Studio && Studio != null) Studio.Enter(); else if (Studio != null) Studio.Leave();
            if (s == Station.Evolution && Evolution != null) Evolution.Enter(); else if (Evolution != null) Evolution.Leave();
            // Buddy, Compare, Presets and Bench get no Enter or Leave calls.
            if (s == Station.Genetics && Genetics != null) Genetics.Enter(); else if (Genetics != null) Genetics.Leave();
        }

        void DrawStatus()
        {
            // the station's key help line
            string help = Current == Station.Genetics ? "GENETICS: SUBJECT = the EVOLUTION vale (FOLLOW its pick), a CHECKPOINT or a seed; click a life = the subject, 2 = the second life; click an allele; BREED / CROSS / MUTATE / COMPARE are a sandbox"
                : Current == Station.Evolution ? "EVOLUTION: pick a deed + founders, FOUND; SPEED runs the vale (MAX = as fast as the frame allows); click a buddy for its readouts; VIEW IN 3-D opens it on BUDDY; checkpoints in D:\\Buddies\\logs\\evolution"
                : Current == Station.Studio ? "STUDIO: pick a shot, edit it, RECORD (saved first); LIVE frames by hand (click the game: H clean, N/B follow, [ ] speed, T time, P still, C camera -> USE CAMERA)"
                : Current == Station.UiLayout ? "UI LAYOUT: pick a screen, then a panel (the list, or ALT-click it in the game); move its knobs -- the game follows live   ctrl+S save   ctrl+Z / Y undo / redo"
                : Current == Station.Text ? "TEXT: 1 SCREENS (ALT-click words in the game) - 2 CODEX - 3 TUTORIAL - 4 FIND & REPLACE; every edit is checked by the game's own readers   ctrl+Z / Y undo / redo"
                : Current == Station.Files ? "FILES & BUILD: SHIP IT = 1 SAVE, 2 BAKE, 3 BUILD, 4 INSTALL (follow the lights); DELETE moves a saved file to StyleLab\\trash -- CANCEL stops the whole build"
                : Current == Station.Moves ? "MOVES: pick two seeds, a move and an outcome, then PLAY"
                : Current == Station.Theme ? "THEME: edit the palette and the fill -- the eight landscapes redraw when an edit rests; click one for the big view (drag = orbit, wheel = zoom, Esc = back)"
                : Current == Station.Habitat ? "HABITAT: drag empty = orbit, right/shift-drag = pan, wheel = zoom, click = select, drag a piece = move, alt-drag = marquee; ctrl Z/Y C/V/D/A, Del, Esc, G snap, F frame"
                : Current == Station.Kits ? "KITS: wheel = zoom, drag = pan, double-click = fit; GENERATE runs Blender headless (about 20 s), QUICK LOOK redraws the look sheet (about 6 s); ctrl Z / Y = undo / redo"
                : Current == Station.Voice ? "VOICE: pick a voice, PLAY / LOOP a take, move sliders while it plays   Space = play / stop   ctrl+z = undo"
                : Current == Station.Sound ? "SOUND: pick an event (or a bed) at the left, PLAY / PLAY x5 / PLAY CLASSIC, move sliders, click a library clip to hear it and ADD it to the layer   Space = play   ctrl+z = undo   MODE > THEME: the whole game's sound as one theme (sliders, recipes, PLAY, SAVE, BAKE THEME)"
                : (Compare != null && Compare.Showing) ? "judge sheet: wheel = zoom, drag = pan, BACK TO 3D returns"
                : "left-drag = orbit   right/middle-drag = pan   wheel = zoom   ctrl+z = undo   drag the panel's edge to resize it   ctrl -/+ = UI size";
            // The help line is picked by the frontmost station; the compare help appears only on
            // stations without their own line, such as BUDDY. Ctrl+S help is appended on every
            // station.
            LabMsg.Draw(StatusRect, help + "   ctrl+S = save");
        }

        /// <summary>Shows a message on the status line; warn marks it as a warning.</summary>
        internal void Say(string msg, bool warn = false) { LabMsg.Say(msg, LabMsg.Classify(msg, warn)); }
        /// <summary>
        /// Sends the given kind straight through, with no classification of the message text.
        /// </summary>
        internal void Say(string msg, MsgKind kind) { LabMsg.Say(msg, kind); }

        /// <summary>
        /// Each autosave gets true; Files, Studio, Evolution, Genetics and Compare are not
        /// autosaved here.
        /// </summary>
        void OnApplicationQuit()
        {
            if (Buddy != null) Buddy.Autosave(true);
            if (Voice != null) Voice.Autosave(true);
            if (Sound != null) Sound.Autosave(true);
            if (Habitat != null) Habitat.Autosave(true);
            if (Kits != null) Kits.Autosave(true);
            if (Theme != null) Theme.Autosave(true);
            if (UiLayout != null) UiLayout.Autosave(true);
            if (Moves != null) Moves.Autosave(true);
            if (Text != null) Text.Autosave(true);
        }

        /// <summary>
        /// Every station object is disposed except Presets and Bench; each is checked for null,
        /// since Start may have ended before building them.
        /// </summary>
        void OnDestroy()
        {
            if (Studio != null) Studio.Dispose();
            if (Evolution != null) Evolution.Dispose();
            if (Genetics != null) Genetics.Dispose();
            if (Text != null) Text.Dispose();
            if (UiLayout != null) UiLayout.Dispose();
            if (Files != null) Files.Dispose();
            if (Compare != null) Compare.Dispose();
            if (Moves != null) Moves.Dispose();
            if (Voice != null) Voice.Dispose();
            if (Sound != null) Sound.Dispose();
            if (Habitat != null) Habitat.Dispose();
            if (Kits != null) Kits.Dispose();
            if (Theme != null) Theme.Dispose();
            if (Buddy != null) Buddy.Dispose();
        }
    }
}
