using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Buddies.Data;
using Buddies.Shell;
using Buddies.Shell.Induction;
using Buddies.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 002: the start (Boot to the home screen), the home screen's keys, a setting kept
    /// over a restart, the update check against its stand-in portal, and the induction's pause and
    /// resume. Each runs the program through the engine stand-in's Host in a temp data folder.</summary>
    [Collection("engine stand-in")]
    public class ShellTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-shell-" + Guid.NewGuid().ToString("N"));

        public ShellTests()
        {
            Directory.CreateDirectory(_dir);
            Host.Configure(_dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(PortalFetch.StandInSetting, null);
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        static bool Frames(Func<bool> until, int max)
        {
            for (int i = 0; i < max; i++) { if (until()) return true; Host.Frame(); }
            return until();
        }

        static bool Drawn(string text) => GUIRecord.Find(text) != null;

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

        // ---------------------------------------------------------------- settings

        [Fact]
        public void ASettingIsKeptOverARestart()
        {
            HomeSettings.Boot();
            HomeSettings.SetFps(HomeSettings.Fps120);
            HomeSettings.SetMuted(true);
            // Another folder reads the defaults, this one reads back what was set.
            string other = Path.Combine(_dir, "other");
            Host.Configure(other);
            HomeSettings.Boot();
            Assert.Equal(HomeSettings.Fps60, HomeSettings.Fps);
            Assert.False(HomeSettings.Muted);
            Host.Configure(_dir);
            HomeSettings.Boot();
            Assert.Equal(HomeSettings.Fps120, HomeSettings.Fps);
            Assert.True(HomeSettings.Muted);
        }

        // ---------------------------------------------------------------- updates

        const string Package = "buddies-home-v51.0.zip";

        static string Sha(byte[] b)
        {
            using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        static string Answer(string app, string label, string url, string sha) =>
            "{\"app\":\"" + app + "\",\"label\":\"" + label + "\",\"versionCode\":1,\"url\":\"" + url +
            "\",\"size\":16,\"sha256\":\"" + sha + "\",\"notes\":[\"one\",\"two\"]}";

        UpdateServer.Portal Portal(byte[] package)
        {
            string folder = Path.Combine(_dir, "portal");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Package), package);
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var p = new UpdateServer.Portal(folder);
            p.Start(port);
            Environment.SetEnvironmentVariable(PortalFetch.StandInSetting, "http://127.0.0.1:" + port);
            return p;
        }

        void Latest(string json) => File.WriteAllText(Path.Combine(_dir, "portal", "latest.json"), json);

        static UpdateCheck.Phase Settled(params UpdateCheck.Phase[] running)
        {
            for (int i = 0; i < 400 && running.Contains(UpdateCheck.State); i++) Thread.Sleep(25);
            return UpdateCheck.State;
        }

        [Fact]
        public void TheUpdateCheckTakesATrustedNewerReleaseAndChecksTheDownload()
        {
            byte[] pkg = Encoding.ASCII.GetBytes("the package body");
            using (Portal(pkg))
            {
                Latest(Answer("com.example.app", "v51.0", "https://download.updates.example/" + Package, Sha(pkg)));
                UpdateCheck.Check();
                Assert.Equal(UpdateCheck.Phase.Newer, Settled(UpdateCheck.Phase.Checking));
                Assert.Equal(2, UpdateCheck.Notes.Length);
                UpdateCheck.Download();
                Assert.Equal(UpdateCheck.Phase.Ready, Settled(UpdateCheck.Phase.Downloading, UpdateCheck.Phase.Verifying));
                Assert.True(File.Exists(Path.Combine(_dir, "update", Package)));
            }
        }

        [Fact]
        public void TheUpdateCheckRefusesWhatItsChecksDoNotPass()
        {
            byte[] pkg = Encoding.ASCII.GetBytes("the package body");
            string url = "https://download.updates.example/" + Package;
            using (Portal(pkg))
            {
                // Each answer is refused: another app, not newer, a link off the portal, no sha256.
                foreach (string json in new[]
                {
                    Answer("com.other.app", "v51.0", url, Sha(pkg)),
                    Answer("com.example.app", "v50.12", url, Sha(pkg)),
                    Answer("com.example.app", "v51.0", "https://downloads.elsewhere.example/" + Package, Sha(pkg)),
                    Answer("com.example.app", "v51.0", url, "1234"),
                })
                {
                    Latest(json);
                    UpdateCheck.Check();
                    Assert.NotEqual(UpdateCheck.Phase.Newer, Settled(UpdateCheck.Phase.Checking));
                }
                // A download that is not the file the answer named is thrown away.
                Latest(Answer("com.example.app", "v51.0", url, Sha(Encoding.ASCII.GetBytes("another body"))));
                UpdateCheck.Check();
                Assert.Equal(UpdateCheck.Phase.Newer, Settled(UpdateCheck.Phase.Checking));
                UpdateCheck.Download();
                Assert.Equal(UpdateCheck.Phase.Failed, Settled(UpdateCheck.Phase.Downloading, UpdateCheck.Phase.Verifying));
                Assert.False(File.Exists(Path.Combine(_dir, "update", Package)));
            }
            // A stand-in that is not on this machine is not asked: the answer is not trusted.
            Environment.SetEnvironmentVariable(PortalFetch.StandInSetting, "http://192.0.2.1:80");
            UpdateCheck.Check();
            Assert.Equal(UpdateCheck.Phase.NoAnswer, Settled(UpdateCheck.Phase.Checking));
            Assert.Contains("NOT TRUSTED", UpdateCheck.Line);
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
