using System;
using System.IO;
using System.Linq;
using Buddies.Data;
using Buddies.Scan;
using Buddies.Net;
using Buddies.Shell;
using Buddies.Shell.Induction;
using Buddies.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Buddies.Tests.Pointer;

namespace Buddies.Tests
{
    /// <summary>Part 002's screens: the start (Boot to the home screen), the home screen's keys, its
    /// codex, the scan that leaves for it and the induction's pause and resume; the vale and the arena
    /// started on their own scenes as the player starts them (005, 006); through the engine stand-in's
    /// Host in a temp data folder.</summary>
    [Collection("engine stand-in")]
    public class ShellScreenTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-shell-" + Guid.NewGuid().ToString("N"));

        public ShellScreenTests()
        {
            Directory.CreateDirectory(_dir);
            Host.Configure(_dir);
        }

        // A booted game ends as a run does (its objects destroyed), and leaves the archive's role as found.
        public void Dispose()
        {
            Host.Shutdown();
            ArchiveStore.AtHomeApp = false;
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        static bool Frames(Func<bool> until, int max)
        {
            for (int i = 0; i < max; i++) { if (until()) return true; Host.Frame(); }
            return until();
        }

        static bool Drawn(string text) => GUIRecord.Find(text) != null;

        /// <summary>Frames until TEXT is drawn, while the screen loads its content off the loop's time.</summary>
        static bool Loaded(string text) => Loaded(() => Drawn(text));

        static bool Loaded(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!done() && DateTime.UtcNow < until) { Host.Frame(); System.Threading.Thread.Sleep(1); }
            return done();
        }

        /// <summary>A buddy the phone sent home over the link: the phone seals its move into the home's
        /// mailbox and the home's side of the link takes it in. Its seed.</summary>
        string SentHome(string text)
        {
            string box = Path.Combine(_dir, "home");
            ArchiveStore.AtHomeApp = false;                  // the phone's side first (a buddy sent before left it the home's)
            var pair = new HomePairSecrets { Id = "0123456789abcdef", Key = ArchiveStore.SeedFromText("pair-key") };
            using (var phone = new ArchiveStore(Path.Combine(_dir, "phone"), "offline"))
            {
                HomeKit.KeepPair(phone, pair);
                string seed = phone.AddEntity(ArchiveStore.SeedFromText(text), "scan").Id;
                Assert.Null(new HomeLink(phone, false, new DirMailbox(box, "the home's mailbox")).SealMove(seed, true));
                ArchiveStore.AtHomeApp = true;
                using (var home = new ArchiveStore(_dir, ArchiveSlot.Active))
                {
                    HomeKit.KeepPair(home, pair);
                    Assert.Equal(1, new HomeLink(home, true, new DirMailbox(box, "this home vale's mailbox")).Process().Taken);
                }
                return seed;
            }
        }

        /// <summary>Presses at a, moves to b over n frames and lets go.</summary>
        static void Drag(Vector2 a, Vector2 b, int n)
        {
            Host.Queue(new Event(EventType.MouseMove) { mousePositionScreen = a });
            Host.Queue(new Event(EventType.MouseDown) { mousePositionScreen = a, button = 0 });
            for (int k = 0; k <= n; k++)
            {
                if (k > 0) Host.Queue(new Event(EventType.MouseDrag) { mousePositionScreen = Vector2.Lerp(a, b, (float)k / n), button = 0 });
                Host.Frame();
            }
            Host.Queue(new Event(EventType.MouseUp) { mousePositionScreen = b, button = 0 });
            Host.Frame();
        }

        // ---------------------------------------------------------------- the start

        [Fact]
        public void BootsThroughInitializeHubToTheHomeScreen()
        {
            Host.Boot(typeof(BootPill).Assembly, "Boot");
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<BootPill>());
            // The splash plays, the feed runs; the key waits for both.
            Assert.True(Frames(() => Drawn("THE HOME VALE IS READY") && Drawn("A W A I T I N G"), 1500), "the boot feed never finished");
            Click("INITIALIZE HUB");
            Assert.True(Frames(() => UnityEngine.Object.FindObjectOfType<HomeShell>() != null, 30));
            Assert.Equal("Archive", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void TheHomeScreenOpensTheValeAndItsPages()
        {
            Host.Boot(typeof(HomeShell).Assembly, "Archive");
            // A first start opens the guide; START goes on to the home page.
            Assert.True(Frames(() => Drawn("START"), 120), "the guide did not open on a first start");
            Click("START");
            Assert.True(Frames(() => Drawn("OPEN THE VALE"), 60));
            Click("SETTINGS");
            Assert.True(Frames(() => Drawn("SETTINGS  -  THIS PC"), 30));
            Click("HOME");
            Assert.True(Frames(() => Drawn("OPEN THE VALE"), 30));
            Click("OPEN THE VALE");
            Assert.True(Frames(() => SceneManager.GetActiveScene().name == "Habitat", 60), "the vale did not open");
        }

        /// <summary>A phone pairing with the home: the link sheet that opened for its glyphs stays closed
        /// once the user closes it.</summary>
        [Fact]
        public void TheLinkSheetClosedWhileAPhonePairsStaysClosed()
        {
            using (var st = new ArchiveStore(Path.Combine(_dir, "phone"), "offline"))
            {
                var phone = new HomeDriver(st, false, Path.Combine(_dir, "phone-box"), "");   // first: the home's driver is the server's
                Host.Boot(typeof(HomeShell).Assembly, "Archive");
                phone.BeginPairing();
                phone.UseHost(new HomeFound { Host = "127.0.0.1", Port = HomeWire.Port });
                Assert.True(Loaded(() => { phone.RoadNow(); return Drawn("NOT THE SAME"); }), "the glyphs never came up");
                Click("CLOSE");
                Host.Frame();
                Assert.False(Drawn("NOT THE SAME"));
                phone.AnswerGlyphs(false);                   // the pairing ends, for the next home
                Assert.True(Loaded(() => { phone.RoadNow(); return !phone.PairingOpen && !phone.Pairing.OwesNo; }));
            }
        }

        /// <summary>The booted home, past the guide of a first start, on its SETTINGS page.</summary>
        static void OpenSettings()
        {
            Host.Boot(typeof(HomeShell).Assembly, "Archive");
            Assert.True(Frames(() => Drawn("START"), 120), "the guide did not open on a first start");
            Click("START");
            Assert.True(Frames(() => Drawn("SETTINGS"), 60));
            Click("SETTINGS");
        }

        /// <summary>SETTINGS > THE LOOK: a theme worn there is the palette the home draws with, its
        /// text style remade in that palette's ink.</summary>
        [Fact]
        public void AThemeWornInTheLookIsThePaletteTheHomeDrawsWith()
        {
            string was = ArchiveTheme.PieceIdOf(ArchiveTheme.P);
            try
            {
                OpenSettings();
                Click("THE LOOK");
                Click(GUIRecord.LastFrame.First(t => t.Text == "CHANGE").ScreenRect.center);   // the THEME row's, the first kind
                Click("WEAR");                                                                 // the last theme listed, AMBER
                Click("< ALL");
                Palette amber = ArchiveTheme.OfPiece("theme:amber");
                Assert.Same(amber, ArchiveTheme.P);
                Assert.Equal(amber.Ink, UIKit.Body.normal.textColor);
                Assert.True(Drawn("AMBER"), "THE LOOK's theme row does not name the theme worn");
            }
            finally { ArchiveTheme.ApplyPiece(was); }
        }

        // ---------------------------------------------------------------- the codex

        /// <summary>The home's SETTINGS > TO READ > OPEN THE CODEX, to its contents. The sheet keeps the
        /// reading it loaded first (another test's too), so the chapter read last may reopen: BACK.</summary>
        static void OpenTheCodex()
        {
            OpenSettings();
            Click("TO READ");
            Click("OPEN THE CODEX");
            if (!Drawn("THE ARENA")) Click("BACK");
        }

        [Fact]
        public void ACodexChapterScrollsToItsLinks()
        {
            OpenTheCodex();
            Click("THE VALE");
            for (int i = 0; i < 8 && !Drawn("-> THE CARDS"); i++) Drag(new Vector2(640, 700), new Vector2(640, 100), 30);
            Click("-> THE CARDS");
            Assert.True(Frames(() => Drawn("THE FACE"), 30), "the link did not turn to the cards");
        }

        [Fact]
        public void ACodexEditOfTheTextPresetShowsInItsChapter()
        {
            TextPreset.SetLive(TextPreset.Parse("{\"kind\":\"text\",\"v\":1,\"name\":\"pack\",\"swaps\":[],\"codex\":[{\"op\":\"edit\","
                + "\"ch\":\"vale\",\"id\":\"gifts\",\"body\":\"A gift is food or a treat from your knapsack.\\n\"}],\"tutorial\":[]}", out _));
            try
            {
                OpenTheCodex();
                Click("THE VALE");
                for (int i = 0; i < 8 && !Drawn("GIFTS"); i++) Drag(new Vector2(640, 700), new Vector2(640, 100), 30);
                Assert.True(Drawn("from your knapsack."), "the preset's edit did not reach the chapter");
            }
            finally { TextPreset.SetLive(null); }
        }

        [Fact]
        public void BackFromAReopenedChapterShowsTheContents()
        {
            OpenTheCodex();
            Click("THE CARDS");
            Click("CLOSE");
            Click("OPEN THE CODEX");
            Assert.True(Frames(() => Drawn("THE FACE"), 30), "the codex did not reopen the chapter read last");
            Click("BACK");
            Assert.True(Drawn("THE ARENA"), "BACK did not turn to the contents");
        }

        // ---------------------------------------------------------------- the scan, left and resumed

        [Fact]
        public void AScanLeftAndResumedCommitsWhatItEarned()
        {
            Host.Boot(typeof(ScanScreen).Assembly, "Scan");
            Host.Frame();
            int bits;
            using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active)) bits = st.Bits;
            // The 300 x 310 stage stands at (361, 136) in the home build's 1280 x 800 window, 1.858 px a unit.
            void Stroke(float u0, float v0, float u1, float v1, int n) =>
                Drag(new Vector2(361.29f + u0 * 1.8581f, 136f + v0 * 1.8581f), new Vector2(361.29f + u1 * 1.8581f, 136f + v1 * 1.8581f), n);
            InductionPlan.Want = true;   // tuck, cradle, pulse, soothe, compile: the touch plan
            Click("BEGIN THE RECOVERY");
            for (int i = 0; i < 6; i++) Stroke(124 + 52 * (i % 2), 87, 124 + 52 * (i % 2), 190, 60);   // tuck: slow strokes down
            for (int i = 0; i < 14; i++) Stroke(105 + 90 * (i % 2), 155, 105 + 90 * (i % 2), 155, 80);   // cradle: side to side
            Stroke(150, 155, 150, 155, 900);                                                        // pulse: the ring held
            for (int i = 0; i < 24; i++)                                                             // soothe: slow circles
                Stroke(150 + 62 * Mathf.Cos(i * Mathf.PI / 4), 142.6f + 62 * Mathf.Sin(i * Mathf.PI / 4),
                       150 + 62 * Mathf.Cos((i + 1) * Mathf.PI / 4), 142.6f + 62 * Mathf.Sin((i + 1) * Mathf.PI / 4), 20);
            foreach (string part in new[] { "WARMTH", "LATTICE", "PULSE" }) Click(part);             // compile: the chips link three seams,
            for (int i = 0; i < 24; i++) Stroke(150 + 26.5f * Mathf.Cos(i * Mathf.PI / 6), 142.6f + 34 * Mathf.Sin(i * Mathf.PI / 6),
                                                150 + 26.5f * Mathf.Cos(i * Mathf.PI / 6), 142.6f + 34 * Mathf.Sin(i * Mathf.PI / 6), 42);   // holds round the ring two
            Assert.True(Frames(() => Drawn("COMMIT"), 30000), "the scan did not reach its commit");
            string earned = GUIRecord.Find(" BITS")?.Text, eyes = GUIRecord.Find("ITS EYES OPEN")?.Text;
            Click("LATER");
            SceneManager.LoadScene("Scan");
            Assert.True(Frames(() => Drawn("FINISH THE RECOVERY"), 30));
            Click("FINISH THE RECOVERY");
            Assert.True(Frames(() => Drawn("COMMIT"), 30000), "the resumed scan did not reach its commit");
            Assert.Equal(eyes, GUIRecord.Find("ITS EYES OPEN")?.Text);
            Assert.Equal(earned, GUIRecord.Find(" BITS")?.Text);
            Click("COMMIT");
            using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active))
                Assert.Equal(bits + int.Parse(earned.Trim('+', ' ', 'B', 'I', 'T', 'S')), st.Bits);
        }

        [Fact]
        public void TheValeOpensAndWakesABuddyHeldAtHome()
        {
            SentHome("vale-resident");                       // the roster of the home app lists the buddies held at home
            Host.Boot(typeof(HomeShell).Assembly, "Habitat");
            Assert.True(Loaded("ADD A BUDDY"), "the vale did not open");
            Click("ADD A BUDDY");
            Click("WAKE HERE");
            Assert.True(Frames(() => Drawn("LIVES HERE"), 60));
            Assert.Equal(1, Buddies.Habitat.HabitatScreen.Live.ResidentCount);
            // the vale prepares 011's move player, which its start hook registered where the screen reads it
            Assert.True(Loaded(() => Buddies.Habitat.Live.ValeMoves.Impl is Buddies.Evolution.Fight.EvoMovePlayer mv && mv.Ready), "the vale never prepared the move player");
        }

        [Fact]
        public void TheValesContestTurnsPlayThroughTheMovePlayer()
        {
            foreach (string seed in new[] { "one", "two", "three" }) SentHome(seed);   // README's phone buddies
            // the curator's soul seeds the vale; this one's residents come to blows within a minute at 8x
            using (var home = new ArchiveStore(_dir, ArchiveSlot.Active)) home.SetPref("curator_soul", ArchiveStore.SeedFromText("vale"));
            Host.Boot(typeof(HomeShell).Assembly, "Habitat");
            Assert.True(Loaded("ADD A BUDDY"), "the vale did not open");
            Click("ADD A BUDDY");
            for (int i = 0; i < 3; i++) Click("WAKE HERE");
            Click("1x");
            var mv = (Buddies.Evolution.Fight.EvoMovePlayer)Buddies.Habitat.Live.ValeMoves.Impl;
            long strikes = mv.StrikeCount;
            // at 8x the residents meet and contest; each turn the vale shows is played (and struck) by the move player
            Assert.True(Frames(() => mv.StrikeCount > strikes, 60 * 300), "no contest turn reached the move player");
            Assert.Contains("|", mv.LastIdentity);
        }

        [Fact]
        public void TheArenaLobbyFightsAnOfflineBoutAndRecordsItsResult()
        {
            string seed = SentHome("arena-lead");
            Host.Boot(typeof(HomeShell).Assembly, "Arena");
            Assert.True(Loaded("ENGAGE"), "the lobby did not open");
            Click("ENGAGE");
            Assert.True(Frames(() => Drawn("AUTO"), 60));
            Click("AUTO");                                   // the fight plays itself out
            Assert.True(Frames(() => Drawn("LOBBY"), 60 * 1200), "the fight did not end");  // a random rival can hold out for minutes
            using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active))
            {
                BattleRow fought = st.Battles().Single();
                Assert.Equal(seed, fought.Lead);
                Assert.Contains(fought.Result, new[] { "won", "lost", "draw" });
                BattleRecRow rec = st.BattleRec(seed);
                Assert.Equal(1, rec.Wins + rec.Losses + rec.Draws);
            }
        }

        // ---------------------------------------------------------------- the induction

        [Fact]
        public void TheInductionPausesAndResumesWhereItWas()
        {
            // The induction is judged on a phone's archive; the home app never starts it.
            bool home = ArchiveStore.AtHomeApp;
            ArchiveStore.AtHomeApp = false;
            try
            {
                InductionDirector.Install();
                SceneManager.LoadScene("Archive");
                Assert.True(Frames(() => Guide.On, 30), "a fresh archive did not begin the induction");
                InductionDirector.One.Pause();
                Assert.False(Guide.On);
                using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active))
                    Assert.Equal("paused", st.Pref("induction:state", ""));
                InductionDirector.One.Resume();
                Assert.True(Guide.On);
            }
            finally
            {
                ArchiveStore.AtHomeApp = home;
                if (InductionDirector.One != null) InductionDirector.One.End(false);
            }
        }
    }
}
