/*
 * Each test opens archive stores through Store, which roots them under a per-instance temporary
 * folder and records them so Dispose can close any still open and then delete the folder. A test
 * drives one job of the store, such as slots, lives, vales, the bits ledger, the circuit, the
 * arena, capsules, home custody or backups. It then checks both the returned result and the
 * balance or rows left behind. Refusals come back as a Why string that is null on success, and the
 * exact refusal texts are asserted. Several tests close a store and reopen the same path to prove
 * that what was written survived on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Buddies.Data;
using Buddies.Data.Circuit;
using Buddies.Data.Market;
using Buddies.Evolution.Organism;
using Buddies.Net;
using SQLite;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 013: the archive store's jobs, each against a store in a temporary folder.</summary>
    public class DataTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in "N" form gives every test instance its own folder, so no two tests ever
        /// open the same database file.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-data-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every store made through Store is listed here so Dispose can close it even when an
        /// assertion fails partway through a test.
        /// </summary>
        readonly List<ArchiveStore> _open = new List<ArchiveStore>();

        /// <summary>
        /// The store sits in _dir joined with sub; an empty sub keeps it in _dir itself, so two
        /// calls with the same slot open the same file, which is how tests reopen an archive. A sub
        /// such as "home" or "other" gives a separate archive.
        /// </summary>
        ArchiveStore Store(string slot = "offline", string sub = "")
        {
            var s = new ArchiveStore(Path.Combine(_dir, sub), slot);
            _open.Add(s);
            return s;
        }

        public void Dispose()
        {
            // Stores a test already disposed itself are skipped so none is disposed twice; the
            // folder delete swallows any error so teardown cannot fail a test.
            foreach (var s in _open) if (!s.Disposed) s.Dispose();
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Turns a readable label into a seed through ArchiveStore.SeedFromText, so each test can
        /// name its buddies by word and get the same seed on every run.
        /// </summary>
        static string Seed(string text) => ArchiveStore.SeedFromText(text);

        /// <summary>
        /// Current UTC time in Unix milliseconds, the clock form that the wall and sortie calls
        /// take.
        /// </summary>
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // ---- 1. slots and the account binding

        [Fact]
        public void AnOnlineSlotBoundToOneAccountRefusesAnother()
        {
            // Slot names are checked both when a store is built and when the active slot is set:
            // the "sandbox-Bad" slot and an "online:" slot with a non-hex suffix both throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new ArchiveStore(_dir, "sandbox-Bad"));
            Assert.Throws<ArgumentException>(() => ArchiveSlot.Active = "online:nothex");
            // Setting an online slot turns IsOnline on; the active slot is put back to "offline"
            // straight away so later tests do not run on an online slot.
            ArchiveSlot.Active = "online:0123456789ab";
            Assert.True(ArchiveSlot.IsOnline);
            ArchiveSlot.Active = "offline";
            var s = Store("online:0123456789ab");
            // The slot's colon becomes a dash in the database file name.
            Assert.True(File.Exists(Path.Combine(_dir, "archive-online-0123456789ab.db")));
            s.BindOwner("uid-a");
            s.Dispose();
            // The reopened file still remembers "uid-a": binding it again is accepted, while
            // binding "uid-b" throws because the first binding persisted.
            var again = Store("online:0123456789ab");
            again.BindOwner("uid-a");
            Assert.Throws<InvalidOperationException>(() => again.BindOwner("uid-b"));
            // The offline slot is a different file and refuses any owner binding at all.
            Assert.Throws<InvalidOperationException>(() => Store("offline").BindOwner("uid-a"));
        }

        // ---- 2. buddies and their lives

        [Fact]
        public void ASavedLifeLoadsBackTheSame()
        {
            var s = Store();
            var row = s.AddEntity(Seed("alpha"), "scan");
            // The loaded life is advanced 40 steps and saved; after the store is closed and
            // reopened, the life must serialize to the same JSON.
            var life = Step.Run(s.LoadLife(row), 40);
            s.SaveLife(row, life);
            s.Dispose();
            var back = Store().LoadLife(row);
            Assert.Equal(Serialize.ToJson(life), Serialize.ToJson(back));
        }

        [Fact]
        public void SaveLifeRefusesAnotherSeedsLife()
        {
            var s = Store();
            var a = s.AddEntity(Seed("alpha"), "scan");
            var b = s.AddEntity(Seed("beta"), "scan");
            // The vault hash is read before the refused save so the test proves the vault row was
            // left untouched, not only that an exception was thrown.
            var before = s.VaultSha(a);
            Assert.Throws<InvalidOperationException>(() => s.SaveLife(a, s.LoadLife(b)));
            Assert.Equal(before, s.VaultSha(a));
        }

        [Fact]
        public void AnEndedBuddyIsRebornAndADepartedOneLeaves()
        {
            var s = Store();
            var row = s.AddEntity(Seed("gamma"), "scan");
            var life = s.LoadLife(row);
            EchoRow echo; string why;
            // Rebirth refuses while the life still lives, returning null with the reason; only
            // after Step.Die and a save does it return a living life with an echo tagged
            // "rebirth".
            Assert.Null(s.Rebirth(row, out echo, out why));
            Assert.Equal("it is still alive", why);
            Step.Die(life, "old age");
            s.SaveLife(row, life);
            // The row is fetched again with Get because the saved death changed it and the earlier
            // row object is stale.
            var fresh = s.Rebirth(s.Get(row.Id), out echo, out why);
            Assert.Null(why);
            Assert.True(fresh.Alive);
            Assert.Equal("rebirth", echo.Reason);
            Assert.True(s.LoadLife(s.Get(row.Id)).Alive);
            // Departing removes the entity, so Get returns null, and it is counted once in
            // DepartedCount.
            s.Depart(row.Id, "went home");
            Assert.Null(s.Get(row.Id));
            Assert.Equal(1, s.DepartedCount);
        }

        [Fact]
        public void TheSuccessionFoundsAClassicLifeAsTheSpecies()
        {
            // An older archive on disk: one buddy holding a classic life and no genome row.
            Directory.CreateDirectory(_dir);
            string id = Seed("classic");
            var classic = Sim.Create(id);
            var packed = VaultPack.Pack(classic);
            // The database is written directly through SQLite with only entity and vault tables,
            // so the store opens an archive whose life comes from Sim.Create and has no diploid
            // genome.
            using (var db = new SQLiteConnection(Path.Combine(_dir, "archive-offline.db")))
            {
                db.CreateTable<EntityRow>(); db.CreateTable<VaultRow>();
                db.Insert(new EntityRow { Id = id, Name = "Classic", Provenance = "scan", Status = "archived", AddedAt = 1, VaultKey = "v:" + id });
                db.Insert(new VaultRow { Key = "v:" + id, Gz = packed.Gz, Sha = packed.Sha, JsonBytes = packed.JsonBytes, Bio = classic.Clocks.Bio, Alive = true });
            }
            var s = Store();
            // Needed reports that this archive wants the succession; Run writes a backup file
            // under the given folder, upgrades the one buddy, and afterwards the life has a
            // Diploid and Needed turns false.
            Assert.True(Succession.Needed(s));
            var rep = Succession.Run(s, Path.Combine(_dir, "backup"));
            Assert.True(rep.Complete);
            Assert.Equal(1, rep.Upgraded);
            Assert.True(File.Exists(rep.BackupPath));
            Assert.NotNull(s.LoadLife(s.Get(id)).Diploid);
            Assert.False(Succession.Needed(s));
        }

        // ---- 3. vales and the deed catalogue

        [Fact]
        public void ASavedValeKeepsItsRosterAndAnOldValeIsKeptAside()
        {
            var s = Store();
            var row = s.AddEntity(Seed("delta"), "scan");
            var life = s.LoadLife(row);
            // The vale body is the JSON text "{}" gzipped together with its SHA-256 hex, and the
            // roster holds the one resident's id.
            var vale = new HabitatRow { DeedId = "vale", WorldSeed = Seed("world"), Theme = "authored", Roster = row.Id, ValeGz = ArchiveStore.Gzip("{}"), ValeSha = ArchiveStore.Sha256Hex("{}") };
            s.SaveVale(vale, new List<KeyValuePair<EntityRow, Sim>> { new KeyValuePair<EntityRow, Sim>(row, life) });
            var back = s.Habitat("vale");
            Assert.Equal(row.Id, back.Roster);
            Assert.True(back.SavedAt > 0);
            // KeepVale returns a kept copy that keeps the deed id, and the kept list then holds
            // exactly that one vale.
            var kept = s.KeepVale(back, "a new layout");
            Assert.Equal("vale", kept.DeedId);
            Assert.Single(s.KeptVales());
        }

        [Fact]
        public void TheDeedCatalogueReadsBackWhatItWritesAndPinsItsFiles()
        {
            // Loading the shipped shelf must finish with no warnings and must know the "trench"
            // deed.
            DeedShelf.Load();
            Assert.True(DeedShelf.Loaded);
            Assert.Empty(DeedShelf.Warnings);
            Assert.NotNull(DeedShelf.Of("trench"));
            byte[] file = System.Text.Encoding.UTF8.GetBytes("{\"layout\":1}");
            var cat = new Catalogue();
            cat.Deeds.Add(new DeedRow { Id = "lab-one", Name = "LAB ONE", Tint = "#2a4a6a", Kind = "authored", File = "deeds/lab-one.json", Price = 300, Md5 = DeedCatalogue.Md5Hex(file), Bytes = file.Length, Made = "2025-01-01" });
            // This second deed reuses the id "vale", which Parse drops with a single warning, so
            // only "lab-one" survives the round trip through JSON.
            cat.Deeds.Add(new DeedRow { Id = "vale", Name = "NOT MINE", Kind = "authored", File = "deeds/vale.json", Md5 = DeedCatalogue.Md5Hex(file), Bytes = file.Length });
            var warn = new List<string>();
            var back = DeedCatalogue.Parse(DeedCatalogue.ToJson(cat), warn);
            Assert.Equal("lab-one", back.Deeds.Single().Id);
            Assert.Single(warn);
            // Check returns null when the bytes match the row's MD5 and byte count, and a message
            // when the content differs by even one character.
            Assert.Null(DeedCatalogue.Check(back.Deeds[0], file));
            Assert.NotNull(DeedCatalogue.Check(back.Deeds[0], System.Text.Encoding.UTF8.GetBytes("{\"layout\":2}")));
        }

        // ---- 4. the bits ledger and offline purchases

        [Fact]
        public void APurchaseTakesItsBitsAndRefusesWhenShort()
        {
            var s = Store();
            // A fresh offline store opens at StartBits.
            Assert.Equal(ArchiveStore.StartBits, s.Bits);
            // Two "focus" stims cost 100 bits here; what is left afterwards is too little for one
            // more, so the second buy is refused and leaves balance, count and the single buy
            // record as they were.
            var r = s.BuyStim("focus", 2);
            Assert.Null(r.Why);
            Assert.Equal(ArchiveStore.StartBits - 100, s.Bits);
            Assert.Equal(2, s.StimCount("focus"));
            var refused = s.BuyStim("focus", 1);
            Assert.Equal("not enough bits", refused.Why);
            Assert.Equal(ArchiveStore.StartBits - 100, s.Bits);
            Assert.Equal(2, s.StimCount("focus"));
            Assert.Single(s.Buys());
        }

        [Fact]
        public void APrintUnlocksForAThousandBits()
        {
            var s = Store();
            var row = s.AddEntity(Seed("print"), "scan");
            // A fresh store cannot pay the 1000 bits; once 1000 are earned, the unlock spends
            // exactly that, bringing the balance back to StartBits, and a second unlock is
            // refused.
            Assert.Equal("not enough bits", s.UnlockPrintOffline(row.Id).Why);
            Assert.False(s.PrintUnlocked(row.Id));
            s.EarnBits(1000, "test");
            Assert.Null(s.UnlockPrintOffline(row.Id).Why);
            Assert.True(s.PrintUnlocked(row.Id));
            Assert.Equal(ArchiveStore.StartBits, s.Bits);
            Assert.Equal("its 3D print is already unlocked", s.UnlockPrintOffline(row.Id).Why);
        }

        [Fact]
        public void ClosedKeepsLocalSpendingShutOnAnOnlineSlot()
        {
            // An online slot opens with 0 bits and throws on every local spend or earn, even a
            // spend of zero; only MirrorBalance, which takes a balance from outside, changes Bits.
            var s = Store("online:0123456789ab");
            Assert.Equal(0, s.Bits);
            Assert.Throws<InvalidOperationException>(() => s.BuyStim("focus", 1));
            Assert.Throws<InvalidOperationException>(() => s.SpendBits(0, "x"));
            Assert.Throws<InvalidOperationException>(() => s.EarnBits(500, "x"));
            Assert.Throws<InvalidOperationException>(() => s.UnlockPrintOffline(Seed("x")));
            Assert.Equal(0, s.Bits);
            Assert.Equal(90, s.MirrorBalance(90));
            Assert.Equal(90, s.Bits);
        }

        [Fact]
        public void ABuddyIsSoldToTheCuratorAndReclaimed()
        {
            var s = Store();
            var row = s.AddEntity(Seed("sold"), "scan");
            // Extracting removes the buddy and pays sold.Paid into the ledger; 2000 bits are
            // earned before the reclaim so it can be afforded.
            var sold = s.Extract(row.Id);
            Assert.Null(sold.Why);
            Assert.Null(s.Get(row.Id));
            Assert.Equal(ArchiveStore.StartBits + sold.Paid, s.Bits);
            s.EarnBits(2000, "test");
            int before = s.Bits;
            // The reclaim brings the buddy back and moves the balance by exactly back.Paid, and
            // the curator pool ends empty.
            var back = s.Reclaim(new[] { row.Id });
            Assert.Null(back.Why);
            Assert.NotNull(s.Get(row.Id));
            Assert.Equal(before + back.Paid, s.Bits);
            Assert.Empty(s.CuratorPool());
        }

        // ---- 5. the Wall of Collections

        [Fact]
        public void AWallRewardPaysOnce()
        {
            var s = Store();
            WallReward met = null;
            // Buddies are added one at a time, up to 40, with the wall auto-filled after each,
            // until a reward whose id starts with "c50:" becomes claimable; the ordinal comparison
            // keeps the prefix match independent of culture.
            for (int i = 0; i < 40 && met == null; i++)
            {
                s.AddEntity(Seed("wall" + i), "scan");
                s.WallAutoFill(Now());
                met = s.Wall(Now()).Claimable().FirstOrDefault(r => r.Id.StartsWith("c50:", StringComparison.Ordinal));
            }
            Assert.NotNull(met);
            int before = s.Bits;
            // The claim pays r1.Bits and, as the next line shows, one "focus" stim; a second claim
            // of the same reward is refused and pays nothing.
            var r1 = s.WallClaim(met.Id, Now());
            Assert.Null(r1.Why);
            Assert.Equal(before + r1.Bits, s.Bits);
            Assert.Equal(1, s.StimCount("focus"));
            Assert.Equal("already claimed", s.WallClaim(met.Id, Now()).Why);
            Assert.Equal(before + r1.Bits, s.Bits);
        }

        // ---- 6. the circuit

        [Fact]
        public void TheDailySignalPaysOnceADay()
        {
            var s = Store();
            // A fixed local time pins which day the signal counts for.
            var today = new DateTime(2025, 3, 10, 9, 0, 0);
            var r = s.CollectDailySignal(today);
            Assert.True(r.Paid);
            Assert.Equal(1, r.Streak);
            Assert.Equal(ArchiveStore.StartBits + r.Reward, s.Bits);
            // A second collection five hours later on the same day pays nothing, while the next
            // day's collection carries the streak to 2.
            Assert.False(s.CollectDailySignal(today.AddHours(5)).Paid);
            Assert.Equal(2, s.CollectDailySignal(today.AddDays(1)).Streak);
        }

        [Fact]
        public void ASignalTaskCountsWinsAndPaysItsReward()
        {
            var s = Store();
            // The first day whose three tasks hold WIN N BATTLES.
            var day = new DateTime(2025, 1, 1);
            while (!SignalTasks.ForDay(LocalDays.Of(day)).Any(t => t.Kind == "win_any")) day = day.AddDays(1);
            int i = SignalTasks.ForDay(LocalDays.Of(day)).FindIndex(t => t.Kind == "win_any");
            var task = s.Tasks(day).Tasks[i];
            Assert.Equal("not complete yet", s.ClaimTask(i, day).Why);
            // One event reporting as many wins as the task's Need completes it, and the returned
            // list holds the tasks that event finished.
            var done = s.TaskEvent("win", day, "THERMAL", "single", task.Task.Need);
            Assert.Contains(done, t => t.Kind == "win_any");
            var paid = s.ClaimTask(i, day);
            Assert.Null(paid.Why);
            Assert.Equal(task.Task.Reward, paid.Paid);
            Assert.Equal("already claimed", s.ClaimTask(i, day).Why);
        }

        [Fact]
        public void ACommendationPaysOnceWhenEarned()
        {
            var s = Store();
            var lead = s.AddEntity(Seed("blood"), "scan");
            Assert.Equal("not earned yet", s.ClaimCommendation("first_blood").Why);
            // Recording one won battle is enough to earn "first_blood", whose claim pays 40 and
            // then cannot be claimed again.
            s.RecordBattle(new BattleRow { Lead = lead.Id, Rival = Seed("rival"), Mode = "single", Result = "won" }, null);
            var r = s.ClaimCommendation("first_blood");
            Assert.Null(r.Why);
            Assert.Equal(40, r.Paid);
            Assert.Equal("already claimed", s.ClaimCommendation("first_blood").Why);
        }

        [Fact]
        public void ASortiePaysWhenTheSquadIsBack()
        {
            var s = Store();
            // Three buddies from fixed labels form the squad.
            var squad = new[] { "s1", "s2", "s3" }.Select(t => s.AddEntity(Seed(t), "scan").Id).ToList();
            long t0 = Now();
            // The dispatch returns null on success and a second dispatch is refused while one is
            // out; by the claim times below the 4 is hours, so a claim after one hour is told to
            // wait, and one after 4 × 3,600,000 ms pays d.Bits and clears the active sortie.
            Assert.Null(s.DispatchSortie(squad, "ABYSSAL", 4, t0));
            Assert.Equal("one sortie at a time", s.DispatchSortie(squad, "CRYSTAL", 4, t0));
            SortieDebrief d;
            Assert.StartsWith("the squad returns in", s.ClaimSortie(t0 + 3600000L, null, out d).Why);
            int before = s.Bits;
            var r = s.ClaimSortie(t0 + 4 * 3600000L, null, out d);
            Assert.Null(r.Why);
            Assert.True(d.Bits > 0);
            Assert.Equal(before + d.Bits, s.Bits);
            Assert.Null(s.ActiveSortie());
        }

        // ---- 7. the arena

        [Fact]
        public void EngagingChargesTheAnteAndARecordedWinPaysThePot()
        {
            var s = Store();
            var lead = s.AddEntity(Seed("fighter"), "scan");
            long now = Now();
            // The lead's rest entry runs 60,000 ms from now, with Was at 0.
            var rests = new List<RestSet> { new RestSet { Seed = lead.Id, Level = 1, RestMs = 60000, RestUntil = now + 60000, Was = 0 } };
            // The first engage charges the 50-bit ante; the later "changed" and "resting" refusals
            // charge nothing, as the balance check after them shows.
            Assert.Null(s.EngageArena(50, null, rests, now));
            Assert.Equal(ArchiveStore.StartBits - 50, s.Bits);
            Assert.Equal("changed", s.EngageArena(50, null, rests, now));
            rests[0].Was = now + 60000;
            Assert.Equal("resting", s.EngageArena(50, null, rests, now));
            Assert.Equal(ArchiveStore.StartBits - 50, s.Bits);
            // The win returns StartBits + 50: the 50 ante already taken out plus a 100 payout
            // recorded on the battle row, so −50 + 100 = +50.
            int bal = s.RecordBattle(new BattleRow { Lead = lead.Id, Rival = Seed("foe"), Mode = "single", Result = "won", Ante = 50 }, new[] { "hit", "win" });
            Assert.Equal(ArchiveStore.StartBits + 50, bal);
            Assert.Equal(1, s.BattleRec(lead.Id).Wins);
            Assert.Equal(100, s.Battles().Single().Payout);
        }

        // ---- 8. capsules

        [Fact]
        public void ACapsuleCarriesABuddyToAnotherArchive()
        {
            var a = Store();
            var row = a.AddEntity(Seed("capsule"), "scan");
            // The vault hash is read before sealing so it can be compared with the copy that the
            // other archive redeems.
            string sha = a.VaultSha(row);
            // Sealing removes the buddy from this archive, and CapsuleMade later returns the same
            // code.
            string code = a.CapsuleSeal(row.Id).Code;
            Assert.Null(a.Get(row.Id));
            Assert.Equal(code, a.CapsuleMade(row.Id).Code);
            // The other phone reads the code as the Market's PASTE does, and redeems it.
            var cap = CapsuleKit.Read(code);
            byte[] gz; string json, why;
            // OpenLife yields the gzipped vault, its JSON and the life; JsonBytes is that JSON's
            // UTF-8 byte count.
            var life = CapsuleKit.OpenLife(cap, out gz, out json, out why);
            Assert.Null(why);
            // The "practice" slot is a second archive file in the same folder.
            var b = Store("practice");
            var input = new CapsuleIn
            {
                Kind = "stasis", Seed = cap.Seed, From = cap.From, FromSoul = cap.FromSoul, Nick = cap.Nick,
                Gz = gz, Sha = cap.Sha, JsonBytes = System.Text.Encoding.UTF8.GetByteCount(json), Life = life,
            };
            // Redeeming charges CapsuleFee and stores a vault whose hash matches the source;
            // redeeming the same capsule twice is refused, and the source can no longer seal the
            // departed buddy.
            var r = b.RedeemCapsule(input);
            Assert.Null(r.Why);
            Assert.Equal(ArchiveStore.CapsuleFee, r.Fee);
            Assert.Equal(ArchiveStore.StartBits - ArchiveStore.CapsuleFee, b.Bits);
            Assert.Equal(sha, b.VaultSha(b.Get(row.Id)));
            Assert.Equal("you already hold this buddy", b.RedeemCapsule(input).Why);
            Assert.Throws<InvalidOperationException>(() => a.CapsuleSeal(row.Id));
        }

        // ---- 9. home custody

        ArchiveStore HomeStore()
        {
            // AtHomeApp is static, so it is set only while the store is built and its old value is
            // restored in finally, even if construction throws.
            bool was = ArchiveStore.AtHomeApp;
            ArchiveStore.AtHomeApp = true;
            try { return Store("offline", "home"); }
            finally { ArchiveStore.AtHomeApp = was; }
        }

        [Fact]
        public void AMoveCarriesABuddyToTheHomeVale()
        {
            var phone = Store();
            var home = HomeStore();
            string pair = "0123456789abcdef", key = Seed("pair-key");
            // Both archives share the same pair id and key.
            phone.SetHomePair(pair, key); home.SetHomePair(pair, key);
            var row = phone.AddEntity(Seed("mover"), "scan");
            string why;
            // The phone gathers the move's parts and commits the move out; the home archive takes
            // them in, rebuilding the life from the gunzipped stasis JSON.
            var p = phone.HomeMovePartsOf(row.Id, true, "move-1", pair, out why);
            Assert.Null(why);
            Assert.Null(phone.CommitMoveOut(p, "sealed move", false));
            var taken = home.TakeInMove(new HomeMoveIn
            {
                Seed = p.Seed, MoveId = p.MoveId, Moves = p.Moves, Name = p.Stasis.Name, Gz = p.Stasis.Gz, Sha = p.Stasis.Sha,
                JsonBytes = p.Stasis.JsonBytes, Pair = p.Pair, Weight = p.Weight, Genomes = p.Genomes,
                Life = Serialize.FromJson(ArchiveStore.Gunzip(p.Stasis.Gz)),
            });
            Assert.Null(taken.Why);
            Assert.True(home.HeldHere(row.Id));
            // Only after home holds the buddy does the phone settle the move, after which it no
            // longer holds it and shelves it as SHELF_AT_HOME.
            Assert.True(phone.SettleMoveOut("move-1", row.Id, p.Moves));
            Assert.False(phone.HeldHere(row.Id));
            Assert.Equal(ArchiveStore.SHELF_AT_HOME, phone.ShelfTag(row.Id));
        }

        [Fact]
        public void AParcelMovesFoodFromThePhoneToTheHomeVale()
        {
            var phone = Store();
            var home = HomeStore();
            int meals = phone.Inventory("meal");
            var lines = new List<ParcelLine> { new ParcelLine { Item = "prov:meal", N = 5 } };
            // Sealing a parcel that is not bound for the home vale is refused; sealing it for home
            // takes the 5 meals off the phone at once.
            Assert.Equal("the phone only sends items to the home vale", phone.SealParcel("p1", lines, false, "", false));
            Assert.Null(phone.SealParcel("p1", lines, true, "parcel", false));
            Assert.Equal(meals - 5, phone.Inventory("meal"));
            bool already;
            // LinesOf parses "prov:meal=5" into parcel lines; the first take-in adds 5 meals, and
            // a second take-in with the same parcel id reports already and adds nothing.
            Assert.Null(home.TakeInParcel("p1", ArchiveStore.LinesOf("prov:meal=5"), true, false, out already));
            Assert.False(already);
            Assert.Equal(5, home.Inventory("meal"));
            Assert.Null(home.TakeInParcel("p1", lines, true, false, out already));
            Assert.True(already);
            Assert.Equal(5, home.Inventory("meal"));
            // Once settled, the parcel can no longer be returned.
            Assert.True(phone.SettleParcel("p1"));
            Assert.False(phone.ReturnParcel("p1", "late"));
        }

        // ---- 10. backup and snapshots

        [Fact]
        public void ABackupImportsIntoAFreshArchive()
        {
            var a = Store();
            var row = a.AddEntity(Seed("backup"), "scan");
            // The backup is imported into a separate archive under "other"; the first import
            // reports 1, 0, 0 and a repeat reports 0, 1, 0, so the same buddy moves from the first
            // count to the second.
            string json = a.ExportBackupJson();
            var b = Store("offline", "other");
            Assert.Equal(new[] { 1, 0, 0 }, b.ImportBackupJson(json));
            Assert.Equal("scan", b.Get(row.Id).Provenance);
            // The imported life's diploid id, normalized by Rng.NormHex, equals the buddy's row
            // id.
            Assert.Equal(row.Id, Rng.NormHex(b.LoadLife(b.Get(row.Id)).Diploid.Id));
            Assert.Empty(b.Warnings);
            Assert.Equal(new[] { 0, 1, 0 }, b.ImportBackupJson(json));
        }

        [Fact]
        public void ARestorePointRefusesALifeThatMovedOn()
        {
            var s = Store();
            var row = s.AddEntity(Seed("snap"), "scan");
            var life = s.LoadLife(row);
            var vale = new HabitatRow { DeedId = "vale", Roster = row.Id, ValeGz = ArchiveStore.Gzip("{}"), ValeSha = ArchiveStore.Sha256Hex("{}") };
            s.SaveVale(vale, new List<KeyValuePair<EntityRow, Sim>> { new KeyValuePair<EntityRow, Sim>(row, life) });
            // Each snapshot row's expected hash is set to its current hash, and only the row with
            // a key is kept, so restoring at once succeeds; after the life is advanced 20 steps
            // and saved, the restore is refused.
            var point = s.Snapshot("vale", "test");
            foreach (var r in point.rows) r.expectSha = s.CurrentSha(r);
            var lifeRow = point.rows.Single(r => r.key != null);
            point.rows = new[] { lifeRow };
            Assert.Null(s.RestoreRows(point));
            s.SaveLife(row, Step.Run(life, 20));
            Assert.EndsWith("changed since the restore point was taken", s.RestoreRows(point));
        }
    }
}
