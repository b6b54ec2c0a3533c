/*
 * Checks that home settings persist per data folder. Checks that the update check accepts a
 * matching newer release with a hash-checked download and refuses answers that fail any check.
 * Each test runs in its own temp folder handed to Host.Configure. The update tests start an
 * UpdateServer.Portal on a free loopback port, point PortalFetch.StandInSetting at it, and write
 * latest.json into the portal folder before each UpdateCheck.Check, then poll UpdateCheck.State
 * until it leaves its running phases. HomeAccountTests signs a phone-side archive into a local
 * Nexus server and sends a buddy and a parcel, then boots the Archive scene on a separate home
 * folder and pumps frames until the parcel lands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Buddies.Data;
using Buddies.Net;
using Buddies.Shell;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 002: a setting kept over a restart, and the update check against its stand-in
    /// portal (started in-process on a free loopback port), each in a temp data folder.</summary>
    [Collection("engine stand-in")]
    public class ShellTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps each test's folder apart, and xUnit builds a new
        /// instance for every Fact, so each test starts on empty data.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-shell-" + Guid.NewGuid().ToString("N"));

        public ShellTests()
        {
            Directory.CreateDirectory(_dir);
            // Host.Configure points the data path at this folder. A test that switches to another
            // folder must switch back before Boot reads again.
            Host.Configure(_dir);
        }

        public void Dispose()
        {
            // Clearing the variable keeps later tests from inheriting this test's portal address
            // after the portal is disposed.
            Environment.SetEnvironmentVariable(PortalFetch.StandInSetting, null);
            // Deletion errors are swallowed so a file still held open does not fail the test
            // during teardown.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        // ---------------------------------------------------------------- settings

        [Fact]
        public void ASettingIsKeptOverARestart()
        {
            // Boot loads the current folder's settings, and the two setters then write into that
            // folder.
            HomeSettings.Boot();
            HomeSettings.SetFps(HomeSettings.Fps120);
            HomeSettings.SetMuted(true);
            // Another folder reads the defaults, this one reads back what was set.
            string other = Path.Combine(_dir, "other");
            // The subfolder has never been written, so it must read the defaults (60 fps, unmuted)
            // and not the values just set in memory.
            Host.Configure(other);
            HomeSettings.Boot();
            Assert.Equal(HomeSettings.Fps60, HomeSettings.Fps);
            Assert.False(HomeSettings.Muted);
            // Returning to the first folder and booting again stands for the restart: the values
            // must come back from disk.
            Host.Configure(_dir);
            HomeSettings.Boot();
            Assert.Equal(HomeSettings.Fps120, HomeSettings.Fps);
            Assert.True(HomeSettings.Muted);
        }

        // ---------------------------------------------------------------- updates

        const string Package = "buddies-home-v51.0.zip";

        /// <summary>
        /// Lowercase hex of the SHA-256 digest, two characters per byte, so any input gives 64
        /// characters. This is the form the answer's sha256 field carries.
        /// </summary>
        static string Sha(byte[] b)
        {
            using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        /// <summary>
        /// Builds the latest.json body by plain concatenation with no escaping, so arguments must
        /// not hold quotes. The size of 16 matches the 16-byte package body, and the two notes let
        /// a test check that Notes is read.
        /// </summary>
        static string Answer(string app, string label, string url, string sha) =>
            "{\"app\":\"" + app + "\",\"label\":\"" + label + "\",\"versionCode\":1,\"url\":\"" + url +
            "\",\"size\":16,\"sha256\":\"" + sha + "\",\"notes\":[\"one\",\"two\"]}";

        /// <summary>
        /// Writes the package into the portal folder, starts the portal on a free port and sets
        /// PortalFetch.StandInSetting to its loopback address. The caller disposes the returned
        /// portal to stop it.
        /// </summary>
        UpdateServer.Portal Portal(byte[] package)
        {
            string folder = Path.Combine(_dir, "portal");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Package), package);
            // Binding port 0 lets the OS pick a free port. The probe is stopped at once so the
            // portal can bind that port, which leaves a short window where another process could
            // take it.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var p = new UpdateServer.Portal(folder);
            p.Start(port);
            // Set only after Start, so a check run from here on never points at a port nobody
            // listens on.
            Environment.SetEnvironmentVariable(PortalFetch.StandInSetting, "http://127.0.0.1:" + port);
            return p;
        }

        /// <summary>
        /// Each Check reads the answer written here, so rewriting it between checks changes what
        /// the next Check sees.
        /// </summary>
        void Latest(string json) => File.WriteAllText(Path.Combine(_dir, "portal", "latest.json"), json);

        /// <summary>
        /// Polls every 25 ms for at most 400 polls (about ten seconds) while State is one of the
        /// running phases, then returns whatever State is. On a timeout it returns the running
        /// phase itself, which the callers' asserts reject.
        /// </summary>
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
                // The link names the same package file the portal holds, on the host the check
                // accepts, and the sha256 is of the bytes written.
                Latest(Answer("com.example.app", "v51.0", "https://download.updates.example/" + Package, Sha(pkg)));
                UpdateCheck.Check();
                Assert.Equal(UpdateCheck.Phase.Newer, Settled(UpdateCheck.Phase.Checking));
                Assert.Equal(2, UpdateCheck.Notes.Length);
                // Download is only called after the check settled on Newer. Success passes through
                // Downloading and Verifying to Ready and leaves the package in the data folder's
                // update subfolder.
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
                    // The same portal serves every case and only the answer changes, so each
                    // refusal comes from one field alone: the app id, a label the check does not
                    // take as newer, the link's host, and a sha256 that is not 64 hex characters.
                    Latest(json);
                    UpdateCheck.Check();
                    // NotEqual rather than a fixed phase, because a refusal may settle on any
                    // phase except Newer.
                    Assert.NotEqual(UpdateCheck.Phase.Newer, Settled(UpdateCheck.Phase.Checking));
                }
                // A download that is not the file the answer named is thrown away.
                Latest(Answer("com.example.app", "v51.0", url, Sha(Encoding.ASCII.GetBytes("another body"))));
                // The sha256 is of other bytes, so the answer itself passes and only the
                // download's verify step can catch the mismatch.
                UpdateCheck.Check();
                Assert.Equal(UpdateCheck.Phase.Newer, Settled(UpdateCheck.Phase.Checking));
                UpdateCheck.Download();
                // A failed verification ends in Failed, and the downloaded file is not left in the
                // update folder.
                Assert.Equal(UpdateCheck.Phase.Failed, Settled(UpdateCheck.Phase.Downloading, UpdateCheck.Phase.Verifying));
                Assert.False(File.Exists(Path.Combine(_dir, "update", Package)));
            }
            // A stand-in that is not on this machine is not asked: the answer is not trusted.
            Environment.SetEnvironmentVariable(PortalFetch.StandInSetting, "http://192.0.2.1:80");
            // Outside the using block the setting now names a non-loopback address. The check
            // settles on NoAnswer and its Line carries the refusal text.
            UpdateCheck.Check();
            Assert.Equal(UpdateCheck.Phase.NoAnswer, Settled(UpdateCheck.Phase.Checking));
            Assert.Contains("NOT TRUSTED", UpdateCheck.Line);
        }

    }

    /// <summary>Part 002 with 014: the home vale on its account's archive takes in what a phone
    /// signed in to the same account sends (the Nexus stand-in in-process, each side in its own
    /// data folder, the Archive scene started as the player starts it).</summary>
    [Collection("engine stand-in")]
    public class HomeAccountTests : IDisposable
    {
        /// <summary>
        /// Per-instance folder that holds the phone, home and nexus subfolders.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-account-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept as a field so Dispose can stop the server even when the test fails part way
        /// through.
        /// </summary>
        NexusServer.StandIn _server;

        public void Dispose()
        {
            // Sign-out is awaited for up to five seconds with its errors ignored. The host, the
            // home-app flag and the active slot are then reset, so later tests in the collection
            // start offline.
            try { Nexus.SignOut().Wait(5000); } catch (Exception) { }
            Host.Shutdown();
            ArchiveStore.AtHomeApp = false;
            ArchiveSlot.Active = "offline";
            if (_server != null) _server.Dispose();
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        [Fact]
        public async Task ASignedInPhonesBuddyAndParcelReachTheSignedInHome()
        {
            // The same seed value later identifies the buddy in the home's held list.
            string phoneDir = Path.Combine(_dir, "phone"), homeDir = Path.Combine(_dir, "home"), seed = ArchiveStore.SeedFromText("sent home");
            Host.Configure(phoneDir);
            // Same free-port probe as in ShellTests, with the same short window before the server
            // binds the port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server keeps its data in its own folder and uses NexusTarget.LocalKey, the same
            // key written to the key preference below, so client and server share one key.
            _server = new NexusServer.StandIn(Path.Combine(_dir, "nexus"), NexusTarget.LocalKey);
            _server.Start(port);
            PlayerPrefs.SetString(NexusTarget.UrlPref, "http://127.0.0.1:" + port);
            PlayerPrefs.SetString(NexusTarget.KeyPref, NexusTarget.LocalKey);
            Nexus.Boot();
            // The third argument is the register flag, so this creates the account. A null result
            // means no error.
            Assert.Null(await Nexus.Authorize("pat@example.org", "secret-pat", true));
            // The phone: a buddy moved by the account's custody, meals bought and sent as a parcel.
            using (var phone = new ArchiveStore(phoneDir, Nexus.AccountSlot))
            {
                // Binding to the signed-in key ties this archive to the account before anything is
                // added or sent.
                phone.BindOwner(Nexus.CurrentKey);
                phone.AddEntity(seed, "phone", ArchiveStore.FounderLife(seed));
                // Custody moves the buddy to the account, which is how it later shows up in the
                // home's held list.
                Assert.Null(await Nexus.CustodyMove(phone, seed, true));
                // Buy gives the purchase that Apply books into the phone archive, so the 10 meals
                // exist before the parcel sends them.
                await Nexus.Apply(phone, await Nexus.Buy("prov:meal", 10));
                Assert.Null(await Nexus.ParcelSend(phone, new List<ParcelLine> { new ParcelLine { Item = "prov:meal", N = 10 } }));
                // Uplink runs before the phone archive is disposed, so its changes reach the
                // server first.
                await Nexus.Uplink();
            }
            // The home vale asks the account as its screen does; the meals come only in the parcel.
            Host.Configure(homeDir);
            // Boots the Archive scene from the HomeShell assembly on the home folder, as the
            // player starts it.
            Host.Boot(typeof(HomeShell).Assembly, "Archive");
            ArchiveStore.AtHomeApp = true;
            using (var home = new ArchiveStore(homeDir, Nexus.AccountSlot))
            {
                // A sixty-second wall-clock limit, so a parcel that never lands fails the asserts
                // instead of hanging.
                var until = DateTime.UtcNow.AddSeconds(60);
                // Each pass runs one engine frame. The loop waits for the meals and also for
                // Syncing to drop, so the held list is not read in the middle of a sync.
                while ((home.Inventory("meal") == 0 || Nexus.Syncing) && DateTime.UtcNow < until) { Host.Frame(); Thread.Sleep(1); }
                Assert.Contains(home.HomeHeld(), r => r.Id == seed);
                // Exactly 10: the meals reach home only through the parcel, and only once.
                Assert.Equal(10, home.Inventory("meal"));
            }
        }
    }
}
