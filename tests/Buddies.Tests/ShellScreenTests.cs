using System;
using System.IO;
using System.Linq;
using Buddies.Data;
using Buddies.Net;
using Buddies.Shell;
using Buddies.Shell.Induction;
using Buddies.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 002's screens: the start (Boot to the home screen), the home screen's keys and the
    /// induction's pause and resume; the vale and the arena started on their own scenes as the player
    /// starts them (005, 006); through the engine stand-in's Host in a temp data folder.</summary>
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
        static bool Loaded(string text)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!Drawn(text) && DateTime.UtcNow < until) { Host.Frame(); System.Threading.Thread.Sleep(1); }
            return Drawn(text);
        }

        /// <summary>A buddy the phone sent home over the link: the phone seals its move into the home's
        /// mailbox and the home's side of the link takes it in. Its seed.</summary>
        string SentHome(string text)
        {
            string box = Path.Combine(_dir, "home");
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

        /// <summary>Presses the newest text that reads exactly so, else the newest that holds it.</summary>
        static void Click(string text)
        {
            var exact = GUIRecord.LastFrame.Where(x => x.Text == text).ToList();
            var t = exact.Count > 0 ? exact[exact.Count - 1] : GUIRecord.Find(text);
            Assert.True(t.HasValue, "\"" + text + "\" is not drawn; drawn: " + string.Join(" | ", GUIRecord.LastFrame.Select(x => x.Text)));
            Vector2 p = t.Value.ScreenRect.center;
            Host.Queue(new Event(EventType.MouseMove) { mousePositionScreen = p });
            Host.Queue(new Event(EventType.MouseDown) { mousePositionScreen = p, button = 0 });
            Host.Frame();
            Host.Queue(new Event(EventType.MouseUp) { mousePositionScreen = p, button = 0 });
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
            Assert.True(Frames(() => Drawn("LOBBY"), 60 * 300), "the fight did not end");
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
