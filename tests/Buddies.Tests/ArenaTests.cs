/*
 * Exercises the arena's fight director, its rules and its online settling. ArenaTests builds
 * stages (ArenaRig) under one lazily made GameObject whose assets load once by coroutine while the
 * test pumps Host.Frame. Fight then drives a rig's director frame by frame to the match's end.
 * Other facts in that class call the rule helpers (doctrines, fatigue, stims, survival, move
 * catalog) directly. ArenaOnlineTests starts a local Nexus server on a free loopback port, points
 * PlayerPrefs at it, signs in, and boots the Arena scene so its opening settles battles left open.
 * Its tests share the process's Nexus client, active slot and prefs, so Dispose resets each of
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Buddies.Arena;
using Buddies.Arena.Director;
using Buddies.Arena.Kit;
using Buddies.Evolution.Fight;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Evolution.Traits;
using Buddies.Data;
using Buddies.Data.Circuit;
using Buddies.Data.Market;
using Buddies.Evolution.Pixels;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 005: the arena's plans, scripts, beats and rules, played on 012's battle engine.</summary>
    public class ArenaTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, made under the
        /// temp path with a fresh GUID.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-arena-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every store opened through Store(); Dispose closes those not already disposed.
        /// </summary>
        readonly List<ArchiveStore> _open = new List<ArchiveStore>();
        /// <summary>
        /// Rigs from Rig(), disposed before the GameObject they are built under is destroyed.
        /// </summary>
        readonly List<ArenaRig> _rigs = new List<ArenaRig>();
        /// <summary>
        /// Made on the first Rig call and left null until then; it carries the Runner and parents
        /// every rig of the test.
        /// </summary>
        UnityEngine.GameObject _go;
        /// <summary>
        /// Filled by the ValeAssets.Load callback; null means the load has not finished.
        /// </summary>
        ValeAssets _assets;
        PartsKit _kit;

        /// <summary>
        /// The order matters: rigs go first, then their parent object, then stores, and the folder
        /// is deleted last, once nothing holds its files.
        /// </summary>
        public void Dispose()
        {
            foreach (var r in _rigs) r.Dispose();
            if (_go != null) UnityEngine.Object.DestroyImmediate(_go);
            foreach (var s in _open) if (!s.Disposed) s.Dispose();
            // A folder that cannot be deleted does not fail the test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Each call opens another store on the same folder's "offline" slot and tracks it for
        /// Dispose.
        /// </summary>
        ArchiveStore Store()
        {
            var s = new ArchiveStore(_dir, "offline");
            _open.Add(s);
            return s;
        }

        /// <summary>
        /// The same text gives the same seed, so a name like "rep-a" makes a repeatable fighter.
        /// </summary>
        static string Seed(string text) => ArchiveStore.SeedFromText(text);

        /// <summary>
        /// Plans default to battle id "A1", soul "SOUL" and species-parity rules, with null as the
        /// third argument.
        /// </summary>
        static ModePlan Plan(string mode, IList<string> mine, IList<string> rival, string battleId = "A1")
            => new ModePlan(ModeDef.Of(mode), mine, null, rival, "SOUL", battleId, BattleRules.SpeciesParity);

        /// <summary>
        /// Only there so the asset coroutine has a MonoBehaviour to run on.
        /// </summary>
        sealed class Runner : UnityEngine.MonoBehaviour { }

        /// <summary>The stage the Arena screen builds for a plan (BuildFight): its rig over the arena's
        /// content and the buddy kit, the two leads' bodies and the director.</summary>
        ArenaRig Rig(ModePlan plan)
        {
            // The first call configures the engine host on the test folder and loads the arena
            // assets and parts kit; later calls reuse them.
            if (_go == null)
            {
                Directory.CreateDirectory(_dir);
                UnityEngine.Host.Configure(_dir);
                _go = new UnityEngine.GameObject("arena-rig");
                _go.AddComponent<Runner>().StartCoroutine(ValeAssets.Load(x => _assets = x));
                var until = DateTime.UtcNow.AddSeconds(30);
                // The coroutine advances only on Host.Frame, so frames are pumped until the
                // callback fires or 30 seconds pass.
                while (_assets == null && DateTime.UtcNow < until) { UnityEngine.Host.Frame(); System.Threading.Thread.Sleep(1); }
                Assert.NotNull(_assets);
                _kit = PartsKit.FromFile(Path.Combine(UnityEngine.Application.streamingAssetsPath, PartsKit.RelPath));
            }
            // Each side's lead is the first card of its team; the rival lead's seed picks the turf
            // theme.
            Card a = plan.Team[0][0], b = plan.Team[1][0];
            var rig = ArenaRig.Build(_go.transform, _go, _assets.Kits, _kit, BuddyTuneFile.LoadBaked(), Turf.ThemeOf(b.Seed), 0.5,
                a.E, TraitsFor.Compute(a.Seed), .35f, b.E, TraitsFor.Compute(b.Seed), .35f, "SOUL", plan.BattleId, 7);
            _rigs.Add(rig);
            return rig;
        }

        /// <summary>The director plays the plan to its end on the screen's frames: the computer's moves
        /// and choices (the demo's Auto), or the script's on a replay.</summary>
        static void Fight(ArenaRig rig, ModePlan plan, ScriptFeed replay = null)
        {
            // With no replay the director moves and decides by itself; with a replay both are off
            // and the script feed drives it.
            rig.Dir.Auto = rig.Dir.AutoDecide = replay == null;
            rig.Dir.Replay = replay;
            rig.Dir.Begin(plan);
            // Stops at the match end once its end show is done, at a broken replay, or after
            // 36,000 frames (600 seconds at 60 fps); the assert below then fails on anything but
            // MatchEnd.
            for (int f = 0; !(rig.Dir.Phase == Phase.MatchEnd && rig.Dir.EndShowDone) && rig.Dir.ReplayBroken == null && f < 60 * 600; f++) rig.Frame(1f / 60f);
            Assert.Equal(Phase.MatchEnd, rig.Dir.Phase);
        }

        // ---- 2, 3, 5 on the stage: the director plays a fight with the fighters' bodies, and the
        // record's script replayed on a new stage reads identical

        [Fact]
        public void AStagedFightsReplayFromTheRecordPlaysOutIdentically()
        {
            string a = Seed("rep-a"), b = Seed("rep-b"), c = Seed("rep-c"), d = Seed("rep-d"), e = Seed("rep-e");
            // A five-card gauntlet against the same seeds in reverse order.
            var fought = Plan(Modes.Gauntlet, new[] { a, b, c, d, e }, new[] { e, d, c, b, a }, "A7");
            ArenaRig r1 = Rig(fought);
            Fight(r1, fought);
            // Kept to compare with the replay's numbers.
            int turns = r1.Dir.TurnsPlayed, result = r1.Dir.MatchResult;
            Assert.True(turns > 0);
            // The row holds what a recorded battle keeps: teams as lines, soul, id, the director's
            // script and the rules as a number.
            var row = new BattleRow
            {
                Mode = Modes.Gauntlet, Team = fought.TeamLine(0), RivalTeam = fought.TeamLine(1), Soul = "SOUL",
                BattleId = "A7", Script = r1.Dir.Script.ToString(), Rules = ReplayPlan.RulesNo(BattleRules.SpeciesParity),
            };
            // The replay's plan is rebuilt from the row's fields alone, the rules turned back from
            // their number.
            var replay = ReplayPlan.Build(row.Mode, row.Team, row.RivalTeam, row.Soul, row.BattleId, "", "", "",
                ReplayPlan.RulesOf(row.Rules));
            var feed = new ScriptFeed(row.Script);
            ArenaRig r2 = Rig(replay);
            Fight(r2, replay, feed);
            Assert.Null(r2.Dir.ReplayBroken);
            // Done shows the replay consumed the whole script, not only a prefix that reached the
            // same end.
            Assert.True(feed.Done);
            Assert.Equal(turns, r2.Dir.TurnsPlayed);
            Assert.Equal(result, r2.Dir.MatchResult);
            // Both plans must describe the same battle.
            Assert.Equal(fought.Detail(), replay.Detail());
        }

        // ---- 4. the result is recorded; a forfeit is a loss

        [Fact]
        public void AForfeitRecordsALoss()
        {
            var s = Store();
            var lead = s.AddEntity(Seed("quitter"), "scan");
            var plan = Plan(Modes.Single, new[] { lead.Id }, new[] { Seed("winner") });
            plan.Begin();
            var script = new BattleScript();
            // One basic action then a forfeit; the forfeit shows as the script's trailing "F".
            script.Action("basic");
            script.Forfeit();
            // The card outcomes come from the plan's PerCard for "forfeit".
            s.RecordBattle(new BattleRow { Lead = lead.Id, Rival = Seed("winner"), Mode = Modes.Single, Result = "forfeit",
                Script = script.ToString(), Detail = plan.Detail() }, null, plan.PerCard("forfeit"));
            var rec = s.BattleRec(lead.Id);
            // A forfeit counts as one loss and no win.
            Assert.Equal(1, rec.Losses);
            Assert.Equal(0, rec.Wins);
            Assert.Equal("forfeit", s.Battles().Single().Result);
            Assert.EndsWith("F", s.Battles().Single().Script);
        }

        // ---- 7. the training bout

        [Fact]
        public void TheTrainingBoutIsEvenCappedAndCreditsNoCard()
        {
            string lead = Seed("trainee");
            var plan = Plan(Modes.Training, new[] { lead }, new[] { Seed("trainer") });
            Assert.True(plan.Training);
            Fight(Rig(plan), plan);
            Entity mine = plan.BattleEntity(0, 0), echo = plan.BattleEntity(1, 0);
            // The training echo's HP and attack match the lead's.
            Assert.Equal(mine.Stats.Hp, echo.Stats.Hp);
            Assert.Equal(mine.Stats.Atk, echo.Stats.Atk);
            // The bout is capped at 16 moves.
            Assert.True(plan.MoveCount <= 16);
            // No card is credited even for a won training bout.
            Assert.Empty(plan.PerCard("won"));
        }

        // ---- 3. SURVIVAL: the chain, the heal and the pot

        [Fact]
        public void SurvivalPaysWhatTheStoreBanks()
        {
            // this survivor downs three foes, and the director's choice cashes out at a streak of three
            var plan = Plan(Modes.Survival, new[] { Seed("survivor-98") }, new[] { Seed("chain") }, "A9");
            Fight(Rig(plan), plan);
            // Cashed out with result 0 after a streak of three.
            Assert.True(plan.CashedOut);
            Assert.Equal(0, plan.Result);
            Assert.Equal(3, plan.Streak);
            // With an ante of 40: 80 for the first foe plus 20 for each of two more gives 120.
            Assert.Equal(120, plan.SurvivalPay(40));          // twice the ante for the first foe, half of it for each further one
            Assert.True(plan.Team[1].Count >= 3);
            // A foe seed for battle "A9", foe 1, is 64 characters long.
            Assert.Equal(64, SurvivalMath.FoeSeed("A9", 1).Length);
            // 100 heals by 25.
            Assert.Equal(25, SurvivalMath.Heal(100));
        }

        // ---- 1. the lobby's choices: doctrines, stims, fatigue

        [Fact]
        public void TheSixDoctrinesAreEarnedByTheirModesAndLeanTheFighter()
        {
            // Each base doctrine unlocks by its matching mode in PieceGrants.
            for (int i = 0; i < PieceGrants.BaseDoctrines.Length; i++)
            {
                Doctrine d = Doctrines.Of(PieceGrants.BaseDoctrines[i]);
                Assert.NotNull(d);
                Assert.Equal(PieceGrants.BaseDoctrineModes[i], d.UnlockMode);
            }
            // At least one doctrine has no unlock mode.
            Assert.Contains(Doctrines.All, d => d.UnlockMode == null);
            var p = new Participant { MaxHp = 200, CurrentHp = 200, Energy = 0 };
            // Ironclad raises a 200 HP fighter to 220 max and current HP.
            Doctrines.Apply(Doctrines.Of("ironclad"), p);
            Assert.Equal(220, p.MaxHp);
            Assert.Equal(220, p.CurrentHp);
            // Tempo then sets energy from 0 to 28 and lowers max HP from 220 to 211.
            Doctrines.Apply(Doctrines.Of("tempo"), p);
            Assert.Equal(28, p.Energy);
            Assert.Equal(211, p.MaxHp);
        }

        [Fact]
        public void ABuddyFoughtAgainAndAgainHasToRest()
        {
            // The clock starts with no rest pending and fatigue level 0.
            long now = 1_000_000_000L, until = 0; int level = 0;
            var rests = new List<long>();
            for (int i = 0; i < 5; i++)
            {
                // Each fight feeds back the level and rest end from the last one.
                Fatigue.Apply(now, until, level, out level, out long ms, out until);
                rests.Add(ms);
                // The next fight starts exactly when the rest ends.
                now = until;
            }
            // The first three fights cost no rest; the fourth costs 30 seconds, the fifth 60
            // seconds.
            Assert.Equal(new long[] { 0, 0, 0, 30000, 60000 }, rests.ToArray());
            // One millisecond before the rest ends the buddy still rests.
            Assert.True(Fatigue.Resting(until, now - 1));
            Assert.Equal("1 min", Fatigue.LeftText(60000));
            // After 16 minutes off, the level falls to 1 and the next fight costs no rest.
            Fatigue.Apply(now + 16 * 60000L, until, level, out int rested, out long fresh, out _);
            Assert.Equal(1, rested);
            Assert.Equal(0, fresh);
        }

        [Fact]
        public void AStimBoostsOnlyTheLeadsCopy()
        {
            Entity e = Entity.GenerateComplexEntity(Seed("stimmed"));
            int atk = e.Stats.Atk;
            // Overclock returns a copy with attack times 1.2, rounded.
            Entity c = Stims.Copy(e, "overclock");
            Assert.Equal((int)Math.Round(atk * 1.2), c.Stats.Atk);
            // The original entity keeps its attack.
            Assert.Equal(atk, e.Stats.Atk);
            // Focus hands back the same instance, not a copy.
            Assert.Same(e, Stims.Copy(e, "focus"));
        }

        // ---- 9. the move registry and clips other parts play

        [Fact]
        public void EveryMovePlaysAClipEveryBodyHas()
        {
            // Named moves keep their own identity; an unknown heavy falls back to generic_heavy.
            Assert.Equal("pulse_strike", MoveCatalog.Of("Pulse Strike", "basic", "Plasma").Identity);
            Assert.Equal("generic_heavy", MoveCatalog.Of("Magma Slam", "heavy", "Thermal").Identity);
            Assert.Equal("catalyst_refract", MoveCatalog.OfCatalyst("refract").Identity);
            // Every slot and delivery maps to a clip, and every body family must have a choreo of
            // positive length for it.
            foreach (string slot in new[] { "basic", "heavy", "tactical", "ultimate", "guard", "catalyst" })
                foreach (Delivery d in Enum.GetValues(typeof(Delivery)))
                {
                    string clip = MoveCatalog.Clip(slot, d);
                    foreach (string fam in MoveCatalog.Families)
                    {
                        Choreo c = ChoreoLib.Get(fam, clip, 0, out _);
                        Assert.True(c.Dur > 0f);
                    }
                }
        }

        [Fact]
        public void AKnockoutCueFellsTheFighterAlongItsRootChannels()
        {
            var actor = new FightActor(Seed("faller"), 1.0, "AGGRESSIVE");
            // One tick in stance first, so the KO cue lands on a running actor.
            var r = new FightRead { Hp = 1f, KoP = -1f, Base = FightActor.B_STANCE };
            actor.Tick(0.02f, ref r);
            actor.Cue(FightCue.KoFall);
            // Then a tick in the KO base at 60 percent through the fall.
            r.KoP = 0.6f; r.Base = FightActor.B_KO;
            actor.Tick(0.02f, ref r);
            Assert.NotNull(actor.KoClip);
            Assert.StartsWith("fight.ko.fall", actor.KoClip.Id);
            float moved = 0f;
            // Some root channel must move at 0.8 of the fall.
            foreach (A ch in new[] { A.Yaw, A.Pitch, A.Roll, A.HeadRoll, A.Up, A.Lean })
                moved += Math.Abs(actor.KoRoot(ch, 0.8f));
            Assert.True(moved > 0f);
        }
    
        // ---- the looks of a status: a stun's orbiting stars go when it ends; a yield with no side is a KO

        [Fact]
        public void AStunsStarsGoWhenTheStunEnds()
        {
            var plan = Plan(Modes.Single, new[] { Seed("stunner") }, new[] { Seed("stunned") });
            ArenaRig rig = Rig(plan);
            MoveTune classic = MoveTune.Defaults();
            // Turns the tune's v2 effects off for the classic look.
            classic.global.fx2 = false;                 // the classic look, as the tune's v2 switch turns it
            rig.ApplyTune(classic);
            BattleState st = Battle.InitBattle(plan.Team[0][0].E, plan.Team[1][0].E, "SOUL", 1, "A1", BattleRules.SpeciesParity);
            rig.Dir.DevStage(st);
            // Live particles before any status, as the baseline.
            int before = rig.Fx.P.Live;
            st.Participants[1].Statuses.Add(new StatusInstance { Kind = "stun", TurnsLeft = 1 });
            rig.Dir.DevStage(st);
            // A one-turn stun on the rival adds particles for its stars.
            Assert.True(rig.Fx.P.Live > before);
            st.Participants[1].Statuses.Clear();
            rig.Dir.DevStage(st);
            // Clearing the stun brings the count back to the baseline.
            Assert.Equal(before, rig.Fx.P.Live);
        }

        [Fact]
        public void AYieldBeatWithNoSideFallsBackToAKnockout()
        {
            var plan = Plan(Modes.Single, new[] { Seed("stayer") }, new[] { Seed("quitter-2") });
            ArenaRig rig = Rig(plan);
            rig.Dir.DevStage(Battle.InitBattle(plan.Team[0][0].E, plan.Team[1][0].E, "SOUL", 1, "A1", BattleRules.SpeciesParity));
            // YieldBeat is private, so it is called by reflection with a KO beat whose target is
            // -1, meaning no side.
            typeof(BattleDirector).GetMethod("YieldBeat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(rig.Dir, new object[] { new Beat { Kind = BeatKind.Ko, Actor = 0, Target = -1 } });
            // With no side, the beat is treated as a knockout and no side is recorded as yielded.
            Assert.Equal(-1, rig.Dir.YieldedSide);
        }

        // ---- a veteran's war dress (the arena level's tiers)

        [Fact]
        public void TheWarDressGrowsWithTheArenaLevel()
        {
            var kit = PartsKit.FromFile(Path.Combine(UnityEngine.Application.streamingAssetsPath, PartsKit.RelPath));
            var root = new UnityEngine.GameObject("dress-test").transform;
            var fig = new BuddyFigure(kit, new BuddyTune());
            try
            {
                string seed = Seed("veteran");
                fig.Build(TraitsFor.Compute(seed), root);
                WarDressKit dress = null;
                // The loader is an enumerator, run to its end here without frames.
                var load = WarDressKit.Load(k => dress = k);
                while (load.MoveNext()) { }
                Assert.NotNull(dress);
                // At arena level 1 no dress piece attaches.
                Assert.Equal(0, WarDress.Attach(fig, dress, seed, "Bipedal", "quartz lattice", 1));
                int chest = WarDress.Attach(fig, dress, seed, "Bipedal", "quartz lattice", WarDressRecipe.LvChest);
                // The seams tier attaches more pieces than the chest tier.
                int all = WarDress.Attach(fig, dress, seed, "Bipedal", "quartz lattice", WarDressRecipe.LvSeams);
                Assert.True(chest > 0);
                Assert.True(all > chest);
            }
            finally { fig.DisposeImmediate(); UnityEngine.Object.DestroyImmediate(root.gameObject); }
        }

        // ---- 011: a fight move played in the evolution vale, on two residents' bodies

        [Fact]
        public void AnEvolutionValeMovePlaysOutAndLetsItsBodiesGo()
        {
            Directory.CreateDirectory(_dir);
            UnityEngine.Host.Configure(_dir);
            var world = new UnityEngine.GameObject("evo-vale");
            var views = new List<ResidentView>();
            var player = new EvoMovePlayer();
            var store = Store();
            try
            {
                // A vale of 64 with no marks on a fixed seed, so the test is repeatable.
                var vale = ValeShared.Found("7e57ed0a11ce5eedc0ffee00000000000000000000000000000000000000c0de", 64, null, new List<WorldMark>());
                var run = new ValeRunner(vale) { Log = _ => { } };
                var kit = PartsKit.FromFile(Path.Combine(UnityEngine.Application.streamingAssetsPath, PartsKit.RelPath));
                for (int i = 0; i < 2; i++)
                {
                    EntityRow row = store.AddEntity(Seed("evo-fight-" + i), "scan");
                    Sim life = store.LoadLife(row);
                    // A life that is a species founds its operated species in the vale before
                    // arriving.
                    if (Identity.IsSpecies(life)) ValeSpecies.FoundOperated(vale, 4, life);
                    // The two residents arrive side by side, at 0.45 and 0.55 across.
                    Assert.True(run.Arrive(row, life, 0.45 + 0.1 * i, 0.5, 0), "arrive " + i);
                }
                for (int i = 0; i < 2; i++) views.Add(new ResidentView(run.Residents[i], i, kit, new BuddyTuneFile(), world.transform));
                var eye = new UnityEngine.GameObject("eye").AddComponent<UnityEngine.Camera>();
                eye.transform.SetParent(world.transform, false);
                // The player needs a camera before it is ready to play.
                player.Prepare(eye);
                Assert.True(player.Ready);
                Assert.True(player.Play(views[0], views[1], EvoMovePlayer.S_BASIC, EvoMovePlayer.R_TUMBLE, EvoMovePlayer.FULL));
                Assert.True(player.Busy(views[0]));
                int f = 0;
                // Ticks at 60 fps for up to 30 seconds until neither body is busy.
                while ((player.Busy(views[0]) || player.Busy(views[1])) && f < 60 * 30) { player.Tick(1f / 60f); f++; }
                Assert.False(player.Busy(views[0]));
                Assert.False(player.Busy(views[1]));
                // One move started and finished, with at least one strike landed.
                Assert.Equal(1, player.StartedCount);
                Assert.Equal(1, player.FinishedCount);
                Assert.True(player.StrikeCount >= 1);
            }
            finally
            {
                player.Dispose();
                foreach (var v in views) v.Dispose();
                UnityEngine.Object.DestroyImmediate(world);
            }
        }
    }
}

namespace Buddies.Tests
{
    /// <summary>Part 005, job 6: the arena against the Nexus stand-in (in-process, on a free
    /// loopback port), and its lobby under the codex card, the Arena scene started as the player
    /// starts it. The Nexus client, the active slot and PlayerPrefs are the process's own, and a
    /// booted game runs last.</summary>
    [Collection("engine stand-in")]
    public class ArenaOnlineTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-arena-online-" + Guid.NewGuid().ToString("N"));
        NexusServer.StandIn _server;
        ArchiveStore _store;

        public void Dispose()
        {
            // Signs out with up to 5 seconds' wait; a failure there must not stop the rest of the
            // cleanup.
            try { Buddies.Net.Nexus.SignOut().Wait(5000); } catch (Exception) { }
            UnityEngine.Host.Shutdown();
            ArchiveStore.AtHomeApp = false;
            if (_store != null && !_store.Disposed) _store.Dispose();
            if (_server != null) _server.Dispose();
            // The URL and key prefs are removed so later tests do not reach this test's server.
            UnityEngine.PlayerPrefs.DeleteKey(Buddies.Net.NexusTarget.UrlPref);
            UnityEngine.PlayerPrefs.DeleteKey(Buddies.Net.NexusTarget.KeyPref);
            // Puts the process back on the offline slot for tests that follow.
            ArchiveSlot.Active = "offline";
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        /// <summary>The Arena scene opens on the phone's archive (its wagers are a phone's), and its
        /// opening settles or returns the battle left open; the run ends as a quit does.</summary>
        void OpenArena()
        {
            UnityEngine.Host.Boot(typeof(ArenaScreen).Assembly, "Arena");
            // Cleared after boot so the scene runs as on the phone.
            ArchiveStore.AtHomeApp = false;
            var until = DateTime.UtcNow.AddSeconds(30);
            // Frames are pumped until the open battle is gone or 30 seconds pass; the shutdown
            // ends the run as a quit does.
            while (_store.OpenBattle(out _) != null && DateTime.UtcNow < until) { UnityEngine.Host.Frame(); System.Threading.Thread.Sleep(1); }
            UnityEngine.Host.Shutdown();
        }

        // ---- the codex card over the lobby: the arena under it takes no tap from the card's first frame

        [Fact]
        public void TheLobbyUnderAnOpeningCodexCardStandsDown()
        {
            Directory.CreateDirectory(_dir);
            UnityEngine.Host.Configure(_dir);
            // One lead in the archive so the lobby offers ENGAGE.
            using (var s = new ArchiveStore(_dir, ArchiveSlot.Active)) s.AddEntity(ArchiveStore.SeedFromText("codex-lead"), "scan");
            UnityEngine.Host.Boot(typeof(ArenaScreen).Assembly, "Arena");
            ArchiveStore.AtHomeApp = false;
            var until = DateTime.UtcNow.AddSeconds(30);
            // Waits up to 30 seconds for the lobby to draw its ENGAGE key.
            while (UnityEngine.GUIRecord.Find("ENGAGE") == null && DateTime.UtcNow < until) { UnityEngine.Host.Frame(); System.Threading.Thread.Sleep(1); }
            for (int i = 0; i < 30; i++) UnityEngine.Host.Frame();    // the lobby settles before the first tap
            // Tapping "?" opens the codex card.
            Pointer.Click("?");
            Assert.True(Buddies.Cards.Codex.CodexSheet.Visible);
            // From the card's first frame, ENGAGE under it is disabled.
            Assert.False(UnityEngine.GUIRecord.Find("ENGAGE").Value.Enabled);
        }

        // ---- 6. battles left in flight are settled or returned when the arena opens

        [Fact]
        public async System.Threading.Tasks.Task ABattleLeftInFlightIsReturnedOrForfeitedAtOpen()
        {
            Directory.CreateDirectory(_dir);
            UnityEngine.Host.Configure(_dir);
            // Binding port 0 lets the system pick a free port, which is read and released for the
            // server to take.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server keeps its records under the test folder and accepts the local key.
            _server = new NexusServer.StandIn(Path.Combine(_dir, "nexus"), Buddies.Net.NexusTarget.LocalKey);
            _server.Start(port);
            // The client reads the server's address and key from these prefs at boot.
            UnityEngine.PlayerPrefs.SetString(Buddies.Net.NexusTarget.UrlPref, "http://127.0.0.1:" + port);
            UnityEngine.PlayerPrefs.SetString(Buddies.Net.NexusTarget.KeyPref, Buddies.Net.NexusTarget.LocalKey);
            Buddies.Net.Nexus.Boot();
            Assert.Null(await Buddies.Net.Nexus.Authorize("arena@example.org", "secret-arena", true));
            // Polls for up to 5 seconds (500 waits of 10 ms) until the client is ready.
            for (int i = 0; i < 500 && !Buddies.Net.Nexus.Ready; i++) await System.Threading.Tasks.Task.Delay(10);
            _store = new ArchiveStore(_dir, ArchiveSlot.Active);
            // A signed-in slot keeps its ledger on the server.
            Assert.True(_store.ServerLedger);
            string seed = _store.AddEntity(ArchiveStore.SeedFromText("online-lead"), "scan").Id;   // the arena opens on a lead

            // a battle engaged and never fought: its wager is returned
            int had = Buddies.Net.Nexus.Bits;
            // Needs at least the 50-bit wager.
            Assert.True(had >= 50);
            // Engaging takes the wager from the account's bits at once.
            var engaged = await Buddies.Net.Nexus.Engage2("arena-b1", Modes.Single, 50, new[] { seed }, null, "mirror", DateTime.UtcNow, "", "", 0);
            Assert.Equal(had - 50, engaged.Bits);
            // Recorded as open with a "mirror" rival, which can be returned.
            _store.SetOpenBattle("arena-b1", "mirror");
            OpenArena();
            Assert.Null(_store.OpenBattle(out _));
            // Opening the arena returned the wager to both the account and the local store.
            Assert.Equal(had, Buddies.Net.Nexus.Bits);
            Assert.Equal(had, _store.Bits);

            // a drawn rival's battle cannot be returned: it is started and forfeited, its wager lost
            await Buddies.Net.Nexus.Engage2("arena-b2", Modes.Single, 50, new[] { seed }, null, "mirror", DateTime.UtcNow, "", "", 0);
            // A "random" rival's battle cannot be returned, so opening forfeits it.
            _store.SetOpenBattle("arena-b2", "random");
            OpenArena();
            Assert.Null(_store.OpenBattle(out _));
            // The 50-bit wager stays lost.
            Assert.Equal(had - 50, _store.Bits);
        }
    }
}
