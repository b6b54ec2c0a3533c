/*
 * Tests share capsules and QR codes, the home link's signed frames, its parcels and glyph pairing,
 * and the Nexus client against the StandIn server. Serve asks the system for a free loopback port
 * by binding a TcpListener to port 0, frees it, and starts StandIn there with its data under this
 * test's temp folder and the same key the client target uses. Only the async Nexus tests call
 * Serve; for every other test _server stays null. Dispose stops any server and deletes the folder,
 * ignoring a delete failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Buddies.Data;
using Buddies.Evolution.Organism;
using Buddies.Net;
using NexusServer;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 014: capsules and QR, the home link's frames, and the Nexus client against the
    /// server stand-in (started in-process on a free loopback port, its data in a temp folder).</summary>
    public class NetTests : IDisposable
    {
        /// <summary>
        /// The same key is given to the server and to the client target, so the server admits the
        /// client's requests.
        /// </summary>
        const string Key = "test-anon-key";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-net-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by Serve; null in tests that never start a server.
        /// </summary>
        StandIn _server;
        NexusTarget _target;
        readonly INexusHttp _http = new NexusHttpClient();

        public void Dispose()
        {
            if (_server != null) _server.Dispose();
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        void Serve()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new StandIn(Path.Combine(_dir, "nexus"), Key);
            _server.Start(port);
            _target = new NexusTarget("http://127.0.0.1:" + port, Key);
        }

        /// <summary>
        /// The SHA-256 hex of the text "seed n": each n gives a different seed, and the same n
        /// gives the same seed in every run.
        /// </summary>
        static string Seed(int n) { return LifeBlob.Sha256Hex(Encoding.UTF8.GetBytes("seed " + n)); }

        // ---------------------------------------------------------------- capsules and QR

        [Fact]
        public void CapsuleTicketRoundTripsThroughShareText()
        {
            string ticket = CapsuleKit.MakeTicket("0123456789abcdef", "00112233445566778899AABBCCDDEEFF");
            // ShareText wraps the ticket with a title; Read has to find the ticket inside that
            // text and return the cap in upper case.
            CapsuleRead r = CapsuleKit.Read(CapsuleKit.ShareText("REX - 3 WINS", ticket));
            Assert.Equal(CapsuleKind.Ticket, r.Kind);
            Assert.Equal("0123456789ABCDEF", r.Cap);
            Assert.Equal(ticket, r.Code);
        }

        [Fact]
        public void StasisCapsuleRoundTripsAndATamperedOneIsRefused()
        {
            string seed = Seed(1);
            byte[] gz = LifeBlob.Gzip("{\"life\":1}");
            string sha = LifeBlob.Sha256Hex(Encoding.UTF8.GetBytes("{\"life\":1}"));
            // Builds a stasis capsule around a gzipped life and its SHA-256; reading it back must
            // return the seed, the hash and the wins count of 3.
            string code = CapsuleKit.MakeStasis(seed, "Ann", "soul1", 5, "Rex", 3, 1, 0, 4, sha, gz);
            CapsuleRead r = CapsuleKit.Read(code);
            Assert.Equal(CapsuleKind.Stasis, r.Kind);
            Assert.Equal(seed, r.Seed);
            Assert.Equal(sha, r.Sha);
            Assert.Equal(3, r.Wins);
            // Half of the code must read as no capsule at all, and not as a damaged one.
            Assert.Equal(CapsuleKind.None, CapsuleKit.Read(code.Substring(0, code.Length / 2)).Kind);
        }

        [Fact]
        public void QrImageDecodesToItsCode()
        {
            string ticket = CapsuleKit.MakeTicket("FEDCBA9876543210", "0123456789ABCDEF0123456789ABCDEF");
            // Encode returns null when the text cannot become a symbol; Raster draws it at scale 5
            // into a square grey image of width w.
            QrKit.Symbol s = QrKit.Encode(ticket);
            Assert.NotNull(s);
            int w;
            byte[] gray = QrKit.Raster(s, 5, out w);
            Assert.Equal(ticket, QrKit.Decode(gray, w, w));
            Assert.Equal(ticket, CapsuleKit.Read(QrKit.Decode(gray, w, w)).Code);
        }

        // ---------------------------------------------------------------- the home link

        [Fact]
        public void HomeLinkServesASignedFrameAndRefusesATamperedOne()
        {
            // The home server serves a directory mailbox with one file waiting for the phone; the
            // pairing key is the SHA-256 hex of fixed text.
            string key = LifeBlob.Sha256Hex(Encoding.UTF8.GetBytes("pair key"));
            var box = new DirMailbox(Path.Combine(_dir, "home"), "home");
            box.Write(HomeKit.BoxToPhone, "hello.homemove", Encoding.UTF8.GetBytes("hi"));
            var home = new HomeLanServer(box, () => key, () => false, "PC");
            Assert.True(home.Start());
            try
            {
                // HomeLanMailbox reads with the pairing key, so "hi" coming back shows that a
                // correctly signed read works.
                using (var phone = new HomeLanMailbox("127.0.0.1", HomeWire.Port, () => key))
                    Assert.Equal("hi", Encoding.UTF8.GetString(phone.Read(HomeKit.BoxToPhone, "hello.homemove")));

                using (var c = new TcpClient("127.0.0.1", HomeWire.Port))
                {
                    NetworkStream s = c.GetStream();
                    string head; long len;
                    // A raw "hi" exchange gives the session id s, which the request MAC covers
                    // together with sequence 1, the op, box, name, length and payload hash.
                    Assert.True(HomeWire.Send(s, "{\"v\":2,\"op\":\"hi\"}", null));
                    Assert.True(HomeWire.ReceiveHead(s, HomeWire.MaxAnswerHead, out head, out len));
                    string session = J.Str(J.Obj(J.Parse(head)), "s");
                    HomeKeys k = HomeCrypto.KeysOf(key);
                    byte[] ct = HomeCrypto.Encrypt(k.WireEnc, Encoding.UTF8.GetBytes("forged"));
                    string h = HomeWire.Sha(ct);
                    string mac = HomeWire.ReqMac(k.WireMac, session, 1, "write", HomeKit.BoxToHome, "x.homemove", ct.Length, h);
                    // The hash and MAC were computed before this bit was flipped, so the server
                    // must answer not ok with "a damaged request" and leave the to-home box empty.
                    ct[ct.Length - 1] ^= 1;   // the payload changed after it was signed
                    string req = "{\"v\":2,\"op\":\"write\",\"box\":\"to-home\",\"name\":\"x.homemove\",\"q\":1,\"len\":" + ct.Length
                        + ",\"h\":\"" + h + "\",\"mac\":\"" + mac + "\"}";
                    Assert.True(HomeWire.Send(s, req, ct));
                    Assert.True(HomeWire.ReceiveHead(s, HomeWire.MaxAnswerHead, out head, out len));
                    JObj a = J.Obj(J.Parse(head));
                    Assert.False(J.Bool(a, "ok"));
                    Assert.Equal("a damaged request", J.Str(a, "why"));
                }
                Assert.Null(box.Read(HomeKit.BoxToHome, "x.homemove"));
            }
            finally { home.Stop(); }
        }

        // The phone's side of the link seals a parcel of its food; carried to the home vale's box,
        // the home's pass takes it into its items.
        [Fact]
        public void AParcelSealedOnThePhoneReachesTheHomesItems()
        {
            var pair = new HomePairSecrets { Id = "0123456789abcdef", Key = LifeBlob.Sha256Hex(Encoding.UTF8.GetBytes("pair key")) };
            // The flag is true only while the home store is built and is reset right after it, so
            // the phone store is built as a phone.
            ArchiveStore.AtHomeApp = true;
            var home = new ArchiveStore(Path.Combine(_dir, "home"), "offline");
            ArchiveStore.AtHomeApp = false;
            using (home)
            using (var phone = new ArchiveStore(Path.Combine(_dir, "phone"), "offline"))
            {
                HomeKit.KeepPair(home, pair);
                HomeKit.KeepPair(phone, pair);
                var homeBox = new DirMailbox(Path.Combine(_dir, "home-box"), "home");
                var phoneLink = new HomeLink(phone, false, new DirMailbox(Path.Combine(_dir, "phone-box"), "phone"));
                // Both stores keep the same pairing; SealParcel returns null on success, and Carry
                // moves the parcel into the home's box, where one pass takes it and adds 5 meals.
                Assert.Null(phoneLink.SealParcel(new List<ParcelLine> { new ParcelLine { Item = "prov:meal", N = 5 } }, true));
                phoneLink.Carry(homeBox);
                Assert.Equal(1, new HomeLink(home, true, homeBox).Process().Taken);
                Assert.Equal(5, home.Inventory("meal"));
            }
        }

        // The home's link server and the phone's side of the link, each driven as its app drives it:
        // the four glyphs come up alike on both ends; SAME on both pairs them, NOT THE SAME on one pairs neither.
        [Fact]
        public void ThePhonePairsWithTheHomeOnlyWhenBothSaySame()
        {
            using (var phoneStore = new ArchiveStore(Path.Combine(_dir, "phone"), "offline"))
            using (var homeStore = new ArchiveStore(Path.Combine(_dir, "home"), "offline"))
            {
                var phone = new HomeDriver(phoneStore, false, Path.Combine(_dir, "phone-box"), "");
                var home = new HomeDriver(homeStore, true, Path.Combine(_dir, "home-box"), "");   // last: the server's hooks reach the newest driver
                // Each round advances both drivers, as their apps would, every 20 ms for up to 30
                // s, and then reports whether the condition holds.
                bool Until(Func<bool> done)
                {
                    for (DateTime end = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < end; Thread.Sleep(20)) { phone.RoadNow(); home.Tick(true); }
                    return done();
                }
                Assert.True(home.StartServer());
                try
                {
                    // The refused round runs first on the same drivers, so the later SAME round
                    // also shows that a refusal leaves pairing possible again.
                    foreach (bool same in new[] { false, true })
                    {
                        home.BeginPairing();
                        phone.BeginPairing();
                        phone.UseHost(new HomeFound { Host = "127.0.0.1", Port = HomeWire.Port });
                        Assert.True(Until(() => home.Pairing.Glyphs != null && phone.Pairing.Glyphs != null), "the glyphs never came up");
                        Assert.Equal(home.Pairing.Glyphs, phone.Pairing.Glyphs);
                        home.AnswerGlyphs(true);
                        phone.AnswerGlyphs(same);
                        // The wait also covers the phone owing its no, so a refusal counts as done
                        // only after the phone has sent it.
                        Assert.True(Until(() => !home.PairingOpen && !phone.PairingOpen && !phone.Pairing.OwesNo), "the pairing never ended");
                        Assert.Equal(same, home.Paired);
                        Assert.Equal(same, phone.Paired);
                    }
                }
                finally { home.StopServer(); }
            }
        }

        [Fact]
        public void SealedHomeFileReadsOnlyUnderItsPairing()
        {
            string key = LifeBlob.Sha256Hex(Encoding.UTF8.GetBytes("pair key"));
            string text = HomeKit.MakeReceipt("0123456789abcdef", "", Seed(2), 1, "taken", "", 5, key);
            Assert.True(HomeKit.ReadReceipt(text, key).Ok);
            // A receipt checked with another pairing's key fails with "not signed by this
            // pairing", and changing the box field breaks its signature.
            Assert.Equal("not signed by this pairing", HomeKit.ReadReceipt(text, LifeBlob.Sha256Hex(new byte[] { 1 })).Why);
            Assert.False(HomeKit.ReadReceipt(text.Replace("\"box\":\"", "\"box\":\"A"), key).Ok);
        }

        // ---------------------------------------------------------------- the Nexus and its stand-in

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            Serve();
            await NexusAuth.SignUp(_http, _target, "ann@example.org", "right-password");
            // The sign-in with the wrong password must throw a NexusException of kind Refused.
            var e = await Assert.ThrowsAsync<NexusException>(() => NexusAuth.SignIn(_http, _target, "ann@example.org", "wrong-password"));
            Assert.Equal(NexusFail.Refused, e.Kind);
        }

        [Fact]
        public async Task RegisterSignInAndRefresh()
        {
            Serve();
            SignUpResult up = await NexusAuth.SignUp(_http, _target, "bo@example.org", "secret-one");
            Assert.False(up.NeedsConfirm);
            NexusSession s = await NexusAuth.SignIn(_http, _target, "bo@example.org", "secret-one");
            var link = new NexusLink(_http, _target, s);
            string first = link.AccessToken;
            // ForceRefresh must succeed and hand out a new access token for the same user.
            Assert.True(await link.ForceRefresh());
            Assert.NotEqual(first, link.AccessToken);
            Assert.Equal(s.UserId, link.UserId);
        }

        // The accounts' sync, with the Nexus set as the game sets it: a buddy and the bits of the
        // account reach a second device (its own data folder) that signs in to the same account.
        [Fact]
        public async Task ASyncCarriesTheAccountsBuddyAndBitsToASecondDevice()
        {
            Serve();
            // Each device gets its own data folder and PlayerPrefs that point the Nexus at the
            // server; Boot reads those settings.
            void Device(string name)
            {
                Host.Configure(Path.Combine(_dir, name));
                PlayerPrefs.SetString(NexusTarget.UrlPref, _target.Url);
                PlayerPrefs.SetString(NexusTarget.KeyPref, Key);
                Nexus.Boot();
            }
            string seed = Seed(5);
            try
            {
                Device("pc");
                // The first device passes true to Authorize, adds a buddy to its account store,
                // claims 40 bits and syncs; a null return means no error.
                Assert.Null(await Nexus.Authorize("dee@example.org", "secret-four", true));
                using (var pc = new ArchiveStore(Application.persistentDataPath, Nexus.AccountSlot)) pc.AddEntity(seed, "scan");
                ServerPaid paid = await Nexus.Claim("task", "2025-03-10:0", 40);
                Assert.Null(await Nexus.Sync());
                Device("phone");
                // The second device passes false; its first sync must bring over the buddy and the
                // same balance the claim returned.
                Assert.Null(await Nexus.Authorize("dee@example.org", "secret-four", false));   // its first sync runs
                using (var phone = new ArchiveStore(Application.persistentDataPath, Nexus.AccountSlot))
                {
                    Assert.NotNull(phone.Get(seed));
                    Assert.Equal(paid.Balance, phone.Bits);
                }
            }
            finally
            {
                // Signs out and removes both preferences, then boots again, so later tests find no
                // Nexus configured.
                await Nexus.SignOut();
                PlayerPrefs.DeleteKey(NexusTarget.UrlPref);
                PlayerPrefs.DeleteKey(NexusTarget.KeyPref);
                Nexus.Boot();                                // the Nexus the settings name again: none
            }
        }

        [Fact]
        public async Task TheServerWitnessesABirth()
        {
            Serve();
            NexusSession s = (await NexusAuth.SignUp(_http, _target, "cy@example.org", "secret-three")).Session;
            var link = new NexusLink(_http, _target, s);
            Sim carrier = ArchiveStore.FounderLife(Seed(3)), sire = ArchiveStore.FounderLife(Seed(4));
            // Uploads both founder lives through life_put, each gzipped with its hash and byte
            // count, so the server holds the parents.
            foreach (Sim parent in new[] { carrier, sire })
            {
                string json = Serialize.ToJson(parent);
                CloudLife c = LifeBlob.Up(Rng.NormHex(parent.GenomeSeed), LifeBlob.Gzip(json), LifeBlob.Sha256Hex(Encoding.UTF8.GetBytes(json)),
                    Encoding.UTF8.GetByteCount(json), 0, true, "test");
                await link.Client.Rpc("life_put", Nexus.LifeJson(c));
            }
            var witness = new NexusBirthWitness(() => link.Client, null, null);
            // CompileBegun opens the witness for this pair; TryWitness is then polled up to 200
            // times, 50 ms apart (about 10 s), until it returns the child.
            witness.CompileBegun(null, carrier, sire, 1);
            DiploidGenome child = null;
            bool done = false;
            for (int i = 0; i < 200 && !done; i++)
            {
                done = witness.TryWitness(null, carrier, sire, 0, out child);
                if (!done) await Task.Delay(50);
            }
            Assert.True(done);
            Assert.NotNull(child);
        }
    }
}
