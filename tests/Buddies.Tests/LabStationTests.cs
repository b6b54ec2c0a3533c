/*
 * Runs the Style Lab's stations end to end on the engine host. Each test gets its own lab: the
 * constructor points the lab's environment variables at a fresh temp root and at the repo's stubs
 * programs, then lays out the root with the make-root script. It boots the StyleLab scene, runs
 * two frames and requires the buddy kit to report Ok. A test then calls a station's methods
 * directly, or clicks its buttons by their shown text through the Pointer helpers, running
 * Host.Frame and polling with Until while worker jobs and outside programs finish. Dispose shuts
 * the host down, puts PrintForge.MAXN back, clears the variables and deletes the temp folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Buddies.Body;
using Buddies.Body.Print;
using Buddies.Lab;
using Buddies.Scan;
using Buddies.UI.Kit;
using UnityEngine;
using Xunit;
using static Buddies.Tests.Pointer;

namespace Buddies.Tests
{
    /// <summary>Part 015, the Style Lab's stations: each station built on the lab as its start builds it
    /// (the buddy kit, the world, the bench), its job run through its own code. The lab's root is a
    /// temp folder laid out by stubs/LabRoot; the outside programs are the stand-ins in stubs/.</summary>
    /// The lab leaves what a started program keeps (the voice bus, the print forge's cell cap, the
    /// quit hooks): these run with the booted-game tests, last, and end as a quit does.
    [Collection("lab on the engine stand-in")]
    public class LabStationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own root folder; the
        /// "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "buddies-lab-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The stubs folder and the codex resources are found under this project root.
        /// </summary>
        static readonly string Repo = Application.ProjectRoot;
        // the sound library's place is read once a run (LabSound.LibraryRoot): one folder a run, removed after each test
        static readonly string Audio = Path.Combine(Path.GetTempPath(), "buddies-lab-audio-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set once the boot has made the scene; every test reaches its station through this
        /// object.
        /// </summary>
        readonly StyleLabApp _app;
        /// <summary>
        /// Read before the test body runs and written back in Dispose, so a cell cap set during one
        /// test does not reach the next.
        /// </summary>
        readonly long _cells = PrintForge.MAXN;

        /// <summary>
        /// The order matters: the variables, the laid-out root, the player folder and LabPaths'
        /// root are all in place before Host.Boot builds the stations that use them.
        /// </summary>
        public LabStationTests()
        {
            // the lab's settings point its fixed places at the stand-ins and at temp folders
            Environment.SetEnvironmentVariable("BUDDIES_LAB_ROOT", _root);
            Environment.SetEnvironmentVariable("BUDDIES_DOCS", Path.Combine(Repo, "stubs", "LabDocs"));
            Environment.SetEnvironmentVariable("BUDDIES_AUDIO", Audio);
            Environment.SetEnvironmentVariable("BLENDER_EXE", Path.Combine(Repo, "stubs", "Blender", "blender"));
            // The script path and the root are quoted so a temp path with spaces still reaches
            // bash as single arguments; WaitForExit blocks until the folder layout is complete.
            var mk = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "stubs", "LabRoot", "make-root.sh") + "\" \"" + _root + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            mk.WaitForExit();
            Host.Configure(Path.Combine(_root, "player"));     // the lab's own PlayerPrefs and data folder
            LabPaths.SetRoot(_root);
            LabPaths.Ensure();
            // The lab starts on its scene as on this machine: it builds its stations and loads the pinned
            // buddy kit; each test begins the station it needs.
            Host.Boot(typeof(StyleLabApp).Assembly, "StyleLab");
            // This is the StyleLabApp the boot created on the StyleLab scene.
            _app = UnityEngine.Object.FindObjectOfType<StyleLabApp>();
            // Two frames run before the kit is checked, and a failing check fails the test during
            // setup, before its body starts.
            Host.Frame();
            Host.Frame();
            Assert.True(_app.Kit.Ok);
        }

        /// <summary>
        /// The host stops first, and only then are the folders deleted; a folder that cannot be
        /// deleted is ignored, so cleanup never fails a test. Setting a variable to null removes it
        /// from the process environment.
        /// </summary>
        public void Dispose()
        {
            Host.Shutdown();
            PrintForge.MAXN = _cells;
            foreach (string v in new[] { "BUDDIES_LAB_ROOT", "BUDDIES_DOCS", "BUDDIES_AUDIO", "BLENDER_EXE" }) Environment.SetEnvironmentVariable(v, null);
            foreach (string d in new[] { _root, Audio }) try { Directory.Delete(d, true); } catch (Exception) { }
        }

        /// <summary>
        /// Queues one KeyDown event for each character and then runs a single frame to deliver
        /// them, so "calm" becomes four events handled in the same frame. This is how the name box
        /// receives typed text.
        /// </summary>
        static void Type(string text)
        {
            foreach (char c in text) Host.Queue(new Event(EventType.KeyDown) { character = c });
            Host.Frame();
        }

        /// <summary>
        /// Polls every 20 ms until done holds or ms milliseconds pass (20 s by default). The
        /// closing assertion evaluates done once more, so a condition that becomes true right at
        /// the deadline still passes. Most callers run a frame or an Update inside done, so each
        /// poll also moves the lab forward.
        /// </summary>
        static void Until(Func<bool> done, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            Assert.True(done());
        }

        [Fact]
        public void AUiLayoutKnobIsSavedAndBakedAsTheUiPreset()
        {
            // Begins the UI LAYOUT station, picks the archive header element and sets its x knob
            // to 12; the bake must carry that 12 into the game's ui preset.
            LabUi ui = _app.UiLayout;
            ui.Begin();
            Assert.True(ui.Pick("archive.header"));
            ui.Set(UiSchema.Id("archive.header.x"), 12);

            IBench b = ui.Bench;
            // Passing false for the last argument saves only under a new name; the out message
            // becomes the assertion text on failure.
            Assert.True(b.BenchSaveAs("wide", false, out string msg), msg);
            // A null BakeBlock means nothing stops the bake of the just-saved preset.
            Assert.Null(b.BakeBlock());
            Assert.True(b.BenchBake(out msg), msg);
            // Reads the baked ui text back and looks up the same schema id that was set, so a
            // value lost at save or at bake would fail here.
            Assert.Equal(12, UiTune.FromJson(LabDisk.ReadBaked("ui").Text, out string why).V[UiSchema.Id("archive.header.x")]);
        }

        [Fact]
        public void ABuddyPrintsAsAnStlAndAColourZip()
        {
            LabBuddy buddy = _app.Buddy;
            buddy.Begin();
            LabPrint print = buddy.Print;
            print.K.kind = 1;                          // a colour print, coarse enough to forge in seconds
            print.K.voxelMm = 0.6f;
            print.K.fur = false;
            print.Seed = "aurora-7";
            // The print settings are changed directly on K, so Invalidate is needed to mark the
            // print as due.
            print.Invalidate(0f);
            Host.Frame();                              // the forge is due: it starts on its worker
            print.Update(true);
            // Calls Update(true) on every poll and waits up to 60 s for a finished result with no
            // worker still busy.
            Until(() => { print.Update(true); return print.Last != null && !print.Busy; }, 60000);
            // The forge's summary of the result is the failure message if the mesh is not
            // watertight.
            Assert.True(print.Last.Watertight, PrintForge.Summary(print.Last));
            Assert.NotNull(print.SaveStl());

            // SaveZip completes later, so the poll keeps updating until exactly one -colour.zip
            // exists in the print folder.
            print.SaveZip();
            Until(() => { print.Update(true); return Directory.GetFiles(LabPrint.Dir, "*-colour.zip").Length == 1; }, 60000);
            // The earlier SaveStl wrote the only .stl; a second one would mean the zip export also
            // wrote one.
            Assert.Single(Directory.GetFiles(LabPrint.Dir, "*.stl"));
        }

        [Fact]
        public void TheSoundThemeIsBakedIntoTheGame()
        {
            LabSound sound = _app.Sound;
            sound.Begin();
            // The bake name is set on the field directly, in place of typing it into the station.
            sound._bakeName = "night";
            sound.BakeTheme();
            // Each poll runs a frame and advances the sound station by one 60th of a second, until
            // the baked state reports Ok.
            Until(() => { Host.Frame(); sound.Update(1f / 60f, true); return sound.BakedSt.Ok; }, 60000);
            Assert.Equal("night", sound.BakedSt.Name);
            Assert.NotEmpty(sound.Tune.Events);
            string audio = Path.Combine(_root, "Assets", "_Project", "Audio");
            // The wav has to land under Resources in the sound bank's folder, and LICENSES.json
            // has to name the same id; the id is matched as JSON text, including its spacing.
            Assert.True(File.Exists(Path.Combine(audio, "Resources", SoundBank.ResourceFolder, "th-neon-tap.wav")));   // where the game loads it
            Assert.Contains("\"id\": \"th-neon-tap\"", File.ReadAllText(Path.Combine(audio, "LICENSES.json")));
        }

        [Fact]
        public void AStudioShotIsSavedAndRecorded()
        {
            // Opens the STUDIO station from its button and saves its current shot as "opening".
            Click("STUDIO");
            IBench bench = _app.Studio;
            Assert.True(bench.BenchSaveAs("opening", false, out string msg), msg);
            // The saved shot is read back from disk so its frame count can be compared with the
            // recorded take; a null why means it parsed.
            LabShot shot = LabShot.FromJson(File.ReadAllText(Path.Combine(LabStudio.ShotsDir, "opening.json")), out string why);
            Assert.Null(why);

            Click("RECORD");                           // python -u studio.py shot <the saved shot>
            string done = Path.Combine(LabStudio.TakesDir, "opening", "done.json");
            // The take is complete only when done.json exists and the studio no longer reports a
            // running take.
            Until(() => { Host.Frame(); return File.Exists(done) && !LabStudio.TakeRunning; }, 60000);
            // The take's done.json has to report the same number of frames as the saved shot.
            Assert.Contains("\"frames\": " + shot.Frames, File.ReadAllText(done));
        }

        [Fact]
        public void BuildPlusInstallPutsThePlayerApkOnThePhone()
        {
            // The phone is a folder inside the lab root; the adb variables are set for this test
            // only and are cleared in finally, even when an assertion fails.
            string phone = Path.Combine(_root, "phone");
            Environment.SetEnvironmentVariable("ADB_EXE", Path.Combine(Repo, "stubs", "Adb", "adb"));
            Environment.SetEnvironmentVariable("ADB_PHONE", phone);
            try
            {
                // Gates runs first and must finish: the next test shows that a player build in a
                // fresh lab stops at the gates stage.
                LabBuild.Start(_app, BuildKind.Gates);
                Until(() => { LabBuild.Tick(_app); return !LabBuild.Running; }, 60000);
                LabBuild.Start(_app, BuildKind.ShipIt);
                // SHIP IT runs several jobs one after another, so the wait lasts until the last
                // job is the install and nothing is still running.
                Until(() => { LabBuild.Tick(_app); return LabBuild.LastJob.Kind == "install" && !LabBuild.Running; }, 60000);
                Assert.True(LabBuild.LastJob.Record.Ok, LabBuild.LastJob.Record.ResultText);
                // The apk on the phone has to match the built apk byte for byte.
                Assert.Equal(File.ReadAllBytes(LabBuild.LastJob.Record.Apk), File.ReadAllBytes(Path.Combine(phone, "installed.apk")));
                Assert.Contains(LabBuild.Records, r => r.Kind == "player" && r.Ok);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ADB_EXE", null);
                Environment.SetEnvironmentVariable("ADB_PHONE", null);
            }
        }

        [Fact]
        public void APlayerBuildStopsAtStaleGates()
        {
            // No Gates job has run in this fresh lab, so the player build must fail, and its
            // record has to name the gates stage as the one that stopped it.
            LabBuild.Start(_app, BuildKind.PlayerApk);
            Until(() => { LabBuild.Tick(_app); return !LabBuild.Running; }, 60000);
            Assert.Equal("FAILED", LabBuild.LastJob.Record.Result);
            Assert.Equal(BuildRunner.StageGates, LabBuild.LastJob.Record.Stage);
        }

        [Fact]
        public void AKitFamilyIsGeneratedByBlender()
        {
            Click("KITS");                             // the starter proposal, tidelight
            Click("GENERATE");
            // Generation is judged finished by the lab's message line, polled for up to 60 s.
            Until(() => { Host.Frame(); return LabMsg.Line.Contains("is generated"); }, 60000);
            // All three outputs of the family must be present under kits/out in the lab folder.
            foreach (string f in new[] { "tidelight.glb", "tidelight-look.png", "tidelight-vale.png" })
                Assert.True(File.Exists(Path.Combine(LabPaths.Lab, "kits", "out", f)), f);
            Assert.NotEmpty(LabKitFiles.Load("tidelight", out string why).Pieces);      // the kit SEE IT IN THE VALE draws
        }

        [Fact]
        public void TheJudgeSheetComparesBakedAndWorking()
        {
            // The compare job runs in the background; the poll waits until exactly one judge-*.png
            // exists in the sheets folder.
            _app.Buddy.Begin();
            _app.Compare.Run();
            Until(() => { Host.Frame(); return Directory.Exists(LabPaths.Sheets) && Directory.GetFiles(LabPaths.Sheets, "judge-*.png").Length == 1; }, 60000);
            // LoadImage replaces the 2x2 texture's size with the size of the decoded PNG, so width
            // then measures the sheet itself.
            var sheet = new Texture2D(2, 2);
            Assert.True(sheet.LoadImage(File.ReadAllBytes(Directory.GetFiles(LabPaths.Sheets, "judge-*.png")[0])));
            Assert.True(sheet.width > 2000);
        }

        [Fact]
        public void ABuddyLookTunedOnItsTabIsSavedUnderAName()
        {
            LabBuddy buddy = _app.Buddy;
            buddy.Begin();
            // Finds the FORM tab's "Body & fur" group, then sets body.w to 1.5 on the stage's
            // values for that group; Changed(false) tells the station its look changed.
            BuddyLabSchema.Sellenor body = Array.Find(BuddyLabSchema.GROUPS, g => g.tab == "FORM" && g.g == "Body & fur");
            BuddyLabSchema.Set(BuddyLabSchema.Root(body, buddy.Stage), "body.w", 1.5f);
            buddy.Changed(false);

            IBench bench = _app.BuddyBench;
            Assert.True(bench.BenchSaveAs("roundish", false, out string msg), msg);
            // Reads the saved preset back into a fresh tune and animation; 1.5 is exact in binary,
            // so the float equality is reliable.
            var back = BuddyTuneFile.FromJson(File.ReadAllText(LabPaths.PresetFile("buddy-tune", "roundish")), new BuddyTune(), new BuddyAnim());
            Assert.Equal("roundish", back.name);
            Assert.Equal(1.5f, BuddyLabSchema.Get(back.form, "body.w"));
        }

        [Fact]
        public void ASavedVoiceIsDeletedToTheTrashAndLeavesTheBench()
        {
            LabVoice voice = _app.Voice;
            voice.Begin();
            IBench bench = _app.VoiceBench;
            Assert.True(bench.BenchSaveAs("warm", false, out string msg), msg);
            // Deleting through the lab's bench moves the preset to the trash: the preset file is
            // gone, exactly one trash file matches "warm", and the bench is left with an empty
            // name.
            _app.Bench.Delete(bench, "voice", "warm");
            Assert.False(File.Exists(LabPaths.PresetFile("voice", "warm")));
            Assert.Single(Directory.GetFiles(LabTrash.Dir("voice"), "*warm*", SearchOption.AllDirectories));
            Assert.Equal("", bench.BenchName);
        }

        [Fact]
        public void TheVoiceReelsExportAsWav()
        {
            LabVoice voice = _app.Voice;
            voice.Begin();
            // Export writes in the background; the poll waits, with the 20 s default, until
            // exactly one voice.json is under the voice folder.
            voice.Export(true);
            string dir = Path.Combine(LabPaths.Lab, "voice");
            Until(() => Directory.Exists(dir) && Directory.GetFiles(dir, "voice.json", SearchOption.AllDirectories).Length == 1);
            string[] wavs = Directory.GetFiles(dir, "*.wav", SearchOption.AllDirectories);
            Assert.Contains(wavs, w => Path.GetFileName(w) == "voicebox-conversation.wav");
            // Any exported wav must begin with the RIFF header, whose first byte is 'R'.
            Assert.Equal((byte)'R', File.ReadAllBytes(wavs[0])[0]);
        }
    

        [Fact]
        public void ThemeSavesANamedThemeThroughTheNameBoxOverItsLandscapes()
        {
            Click("THEME");
            Host.Frame();
            // The station's save button, clicked by its full label; on a built-in theme it opens
            // the name box.
            Click("1  SAVE  ctrl+S");                  // a built-in theme has no name: the box asks for one
            Type("calm");
            Click("SAVE");                             // the box's SAVE, over the landscapes' cells
            // Only a SAVE that reached the name box, and not a landscape cell beneath it, writes
            // the "calm" preset.
            Assert.True(File.Exists(LabPaths.PresetFile("theme", "calm")));
        }

        [Fact]
        public void HabitatPlacesNothingWhereTheNameBoxIsClicked()
        {
            Click("HABITAT");
            // The station is clicked only after its tour reports it is ready, waiting up to 60 s.
            Until(() => { Host.Frame(); return _app.Habitat.TourReady; }, 60000);
            Click("bush");                             // the brush: a click on the ground places a bush
            // Records the piece-count text while the bush brush is active, before any click lands
            // on the box.
            string pieces = GUIRecord.Find(" of 4000 pieces").Value.Text;
            Click("SAVE AS");
            Type("dell");
            Click("SAVE");                             // the box's SAVE, over the vale
            Host.Frame();
            Assert.True(File.Exists(LabPaths.PresetFile("layout", "dell")));
            // The same count after the save shows that none of the clicks on the name box placed a
            // bush in the vale underneath.
            Assert.Equal(pieces, GUIRecord.Find(" of 4000 pieces").Value.Text);
        }

        [Fact]
        public void ASwapMovedInItsEditorIsTheOneItsRemoveTakes()
        {
            string file = Path.Combine(_root, "two.json");
            // A text preset with two swaps in order: Archive to Vault first, then buddy to pal.
            File.WriteAllText(file, "{\"kind\": \"text\", \"swaps\": [{\"find\": \"Archive\", \"with\": \"Vault\"}, {\"find\": \"buddy\", \"with\": \"pal\"}]}");
            Click("TEXT");
            // Opens the file by its path on the text station's bench; the message explains a
            // failure.
            Assert.True(_app.Text.Bench.BenchOpenPath(file, out string msg), msg);
            _app.Text.TourPane(0);                     // THE SCREENS, with the swap list
            Host.Frame();
            Click("EDIT");                             // the last row: buddy -> pal
            // After the edited swap is moved up, REMOVE has to take that same swap, wherever it
            // now sits, so Archive to Vault must remain.
            Click("^");                                // it acts first now
            Click("REMOVE THIS SWAP");
            Assert.NotNull(GUIRecord.Find("'Archive'  ->  'Vault'"));
            Assert.Null(GUIRecord.Find("'buddy'  ->  'pal'"));
        }

        [Fact]
        public void ThePickerDeletesOneSavedLookAndOpensAnother()
        {
            IBench bench = _app.BuddyBench;
            // Two looks are saved under new names; Open then shows the bench's picker over them.
            Assert.True(bench.BenchSaveAs("keep", false, out string msg), msg);
            Assert.True(bench.BenchSaveAs("drop", false, out msg), msg);
            _app.Bench.Open(bench);
            Host.Frame();
            Click("drop");
            // Deleting needs two taps: DELETE arms it and TAP AGAIN confirms it, after which
            // exactly one "drop" file must be in the buddy-tune trash.
            Click("DELETE drop");
            Click("TAP AGAIN TO DELETE drop");
            Assert.Single(Directory.GetFiles(LabTrash.Dir("buddy-tune"), "*drop*", SearchOption.AllDirectories));
            Click("keep");
            Click("OPEN");                             // the picker's own, below its list
            // After OPEN, the bench carries the name of the look that was opened.
            Assert.Equal("keep", bench.BenchName);
        }

        [Fact]
        public void AMoveIsStagedForItsOutcomeAndPlayedOnTheArenaBench()
        {
            LabMoves moves = _app.Moves;
            Click("MOVES");
            Until(() => { Host.Frame(); return moves.TourReady; });
            // Plays the heavy move staged for a crit; the message line has to start with "playing
            // " and end with the chosen outcome.
            moves.TourPlay("heavy", "crit");
            Assert.StartsWith("playing ", LabMsg.Line);
            Assert.EndsWith("-> crit", LabMsg.Line);

            bool crit = false;
            // Runs up to 600 frames until "played: heavy" is drawn, noting in every frame whether
            // "CRITICAL!" appeared, because the crit text is only checked as having been drawn at
            // some point.
            for (int i = 0; i < 600 && GUIRecord.Find("played: heavy") == null; i++)
            {
                Host.Frame();
                crit |= GUIRecord.Find("CRITICAL!") != null;
            }
            Assert.True(crit);
            Assert.NotNull(GUIRecord.Find("played: heavy"));
        }

        [Fact]
        public void TheEvolutionValeRunsAndTheGeneticsBenchBreedsFromIt()
        {
            LabEvolution evo = _app.Evolution;
            Click("EVOLUTION");
            // Opening EVOLUTION must show a vale of 8 residents, and 30 frames must move its tick
            // past the value read before them.
            Assert.Equal(8, evo.Vale.Residents.Count);
            long tick = evo.Vale.Tick;
            for (int i = 0; i < 30; i++) Host.Frame();
            Assert.True(evo.Vale.Tick > tick);

            Click("GENETICS");
            // Breeding from the vale has to show a carrier with XX and a first-generation child.
            Click("BREED");
            Assert.NotNull(GUIRecord.Find("CARRIER (XX)"));
            Assert.NotNull(GUIRecord.Find("GEN 1  X"));            // the child of two GEN 0 lives
        }
    }
}
