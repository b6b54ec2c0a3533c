using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Buddies.Arena.Kit;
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
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-arena-" + Guid.NewGuid().ToString("N"));
        readonly List<ArchiveStore> _open = new List<ArchiveStore>();

        public void Dispose()
        {
            foreach (var s in _open) if (!s.Disposed) s.Dispose();
            try { Directory.Delete(_dir, true); } catch { }
        }

        ArchiveStore Store()
        {
            var s = new ArchiveStore(_dir, "offline");
            _open.Add(s);
            return s;
        }

        static string Seed(string text) => ArchiveStore.SeedFromText(text);

        static ModePlan Plan(string mode, IList<string> mine, IList<string> rival, string battleId = "A1")
            => new ModePlan(ModeDef.Of(mode), mine, null, rival, "SOUL", battleId, BattleRules.SpeciesParity);

        /// <summary>
        /// Plays a plan to its end as the director does: each side's move (the computer's choice, or
        /// the script's), the plan's verdict on each fight's end, and its choices between fights,
        /// all written to the script. Returns the turns played; every turn's beats are checked
        /// against the engine.
        /// </summary>
        static int Play(ModePlan plan, BattleScript script, ScriptFeed feed = null)
        {
            var ts = new TurnScript();
            BattleState st = plan.Begin();
            int turns = 0;
            while (plan.Playing)
            {
                if (st.IsActive && !plan.CapReached)
                {
                    string act;
                    if (feed != null) { Assert.True(feed.Next(out ScriptTok t)); act = BattleScript.ActionOf(t.K); }
                    else act = SmartAi.Choose(st);
                    BattleState next = Battle.ExecuteTurn(st, act);
                    script.Action(act);
                    Assert.False(ts.Build(st, next, act).Drift, ts.DriftWhy);
                    st = next; plan.MoveCount++; turns++;
                    continue;
                }
                int winner = st.IsActive || st.Winner == null ? -1 : st.Winner.Value;
                Next nx = plan.OnEnd(winner, st);
                switch (nx.Kind)
                {
                    case NextKind.Over: break;
                    case NextKind.Choose:
                        int idx = plan.AutoDeploy(); script.Deploy(idx);
                        if (feed != null) { Assert.True(feed.Next(out ScriptTok d)); Assert.Equal('D', d.K); }
                        st = plan.Deploy(idx); break;
                    case NextKind.Survival:
                        bool cash = plan.Streak >= 2;
                        if (feed != null) { Assert.True(feed.Next(out ScriptTok c)); Assert.Equal(cash ? 'X' : 'N', c.K); }
                        if (cash) { script.CashOut(); plan.CashOut(); }
                        else { script.NextFoe(); st = plan.NextFoe(); }
                        break;
                    default: st = plan.Advance(); break;
                }
            }
            return turns;
        }

        // ---- 2, 3. an offline fight on the battle engine

        [Fact]
        public void TheSameSeedsAndMovesGiveTheSameBattle()
        {
            string a = Seed("arena-a"), b = Seed("arena-b");
            var s1 = new BattleScript(); var s2 = new BattleScript();
            var p1 = Plan(Modes.Single, new[] { a }, new[] { b });
            var p2 = Plan(Modes.Single, new[] { a }, new[] { b });
            int t1 = Play(p1, s1), t2 = Play(p2, s2);
            Assert.True(t1 > 0);
            Assert.Equal(t1, t2);
            Assert.Equal(s1.ToString(), s2.ToString());
            Assert.Equal(p1.Detail(), p2.Detail());
            Assert.Equal(p1.Result, p2.Result);
        }

        // ---- 5. a replay from the record

        [Fact]
        public void AReplayFromTheRecordPlaysOutIdentically()
        {
            string a = Seed("rep-a"), b = Seed("rep-b"), c = Seed("rep-c"), d = Seed("rep-d"), e = Seed("rep-e");
            var fought = Plan(Modes.Gauntlet, new[] { a, b, c, d, e }, new[] { e, d, c, b, a }, "A7");
            var script = new BattleScript();
            int turns = Play(fought, script);
            var row = new BattleRow
            {
                Mode = Modes.Gauntlet, Team = fought.TeamLine(0), RivalTeam = fought.TeamLine(1), Soul = "SOUL",
                BattleId = "A7", Script = script.ToString(), Rules = ReplayPlan.RulesNo(BattleRules.SpeciesParity),
            };
            var replay = ReplayPlan.Build(row.Mode, row.Team, row.RivalTeam, row.Soul, row.BattleId, "", "", "",
                ReplayPlan.RulesOf(row.Rules));
            var feed = new ScriptFeed(row.Script);
            var again = new BattleScript();
            Assert.Equal(turns, Play(replay, again, feed));
            Assert.True(feed.Done);
            Assert.Equal(fought.Detail(), replay.Detail());
            Assert.Equal(fought.Result, replay.Result);
            Assert.Equal(row.Script, again.ToString());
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
            script.Action("basic");
            script.Forfeit();
            s.RecordBattle(new BattleRow { Lead = lead.Id, Rival = Seed("winner"), Mode = Modes.Single, Result = "forfeit",
                Script = script.ToString(), Detail = plan.Detail() }, null, plan.PerCard("forfeit"));
            var rec = s.BattleRec(lead.Id);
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
            Play(plan, new BattleScript());
            Entity mine = plan.BattleEntity(0, 0), echo = plan.BattleEntity(1, 0);
            Assert.Equal(mine.Stats.Hp, echo.Stats.Hp);
            Assert.Equal(mine.Stats.Atk, echo.Stats.Atk);
            Assert.True(plan.MoveCount <= 16);
            Assert.NotEqual(-2, plan.Result);
            Assert.Empty(plan.PerCard("won"));
        }

        // ---- 3. SURVIVAL: the chain, the heal and the pot

        [Fact]
        public void SurvivalPaysWhatTheStoreBanks()
        {
            var plan = Plan(Modes.Survival, new[] { Seed("survivor") }, new[] { Seed("chain") }, "A9");
            Play(plan, new BattleScript());
            if (plan.CashedOut)
            {
                Assert.Equal(0, plan.Result);
                Assert.Equal(ArenaPay.Payout("survival", "won", 40, plan.Streak), plan.SurvivalPay(40));
                Assert.True(plan.Team[1].Count >= 3);
            }
            else Assert.Equal(1, plan.Result);
            Assert.Equal(SurvivalMath.FoeSeed("A9", 1), SurvivalMath.FoeSeed("A9", 1));
            Assert.Equal(64, SurvivalMath.FoeSeed("A9", 1).Length);
            Assert.Equal(25, SurvivalMath.Heal(100));
        }

        // ---- 1. the lobby's choices: doctrines, stims, fatigue

        [Fact]
        public void TheSixDoctrinesAreEarnedByTheirModesAndLeanTheFighter()
        {
            for (int i = 0; i < PieceGrants.BaseDoctrines.Length; i++)
            {
                Doctrine d = Doctrines.Of(PieceGrants.BaseDoctrines[i]);
                Assert.NotNull(d);
                Assert.Equal(PieceGrants.BaseDoctrineModes[i], d.UnlockMode);
            }
            Assert.Contains(Doctrines.All, d => d.UnlockMode == null);
            var p = new Participant { MaxHp = 200, CurrentHp = 200, Energy = 0 };
            Doctrines.Apply(Doctrines.Of("ironclad"), p);
            Assert.Equal(220, p.MaxHp);
            Assert.Equal(220, p.CurrentHp);
            Doctrines.Apply(Doctrines.Of("tempo"), p);
            Assert.Equal(28, p.Energy);
            Assert.Equal(211, p.MaxHp);
        }

        [Fact]
        public void ABuddyFoughtAgainAndAgainHasToRest()
        {
            long now = 1_000_000_000L, until = 0; int level = 0;
            var rests = new List<long>();
            for (int i = 0; i < 5; i++)
            {
                Fatigue.Apply(now, until, level, out level, out long ms, out until);
                rests.Add(ms);
                now = until;
            }
            Assert.Equal(new long[] { 0, 0, 0, 30000, 60000 }, rests.ToArray());
            Assert.True(Fatigue.Resting(until, now - 1));
            Assert.Equal("1 min", Fatigue.LeftText(60000));
            Fatigue.Apply(now + 16 * 60000L, until, level, out int rested, out long fresh, out _);
            Assert.Equal(1, rested);
            Assert.Equal(0, fresh);
        }

        [Fact]
        public void AStimBoostsOnlyTheLeadsCopy()
        {
            Entity e = Entity.GenerateComplexEntity(Seed("stimmed"));
            int atk = e.Stats.Atk;
            Entity c = Stims.Copy(e, "overclock");
            Assert.Equal((int)Math.Round(atk * 1.2), c.Stats.Atk);
            Assert.Equal(atk, e.Stats.Atk);
            Assert.Same(e, Stims.Copy(e, "focus"));
            Assert.Equal("OVERCLOCK", Stims.Name("overclock"));
        }

        // ---- 9. the move registry and clips other parts play

        [Fact]
        public void EveryMovePlaysAClipEveryBodyHas()
        {
            Assert.Equal("pulse_strike", MoveCatalog.Of("Pulse Strike", "basic", "Plasma").Identity);
            Assert.Equal("generic_heavy", MoveCatalog.Of("Magma Slam", "heavy", "Thermal").Identity);
            Assert.Equal("catalyst_refract", MoveCatalog.OfCatalyst("refract").Identity);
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
            var r = new FightRead { Hp = 1f, KoP = -1f, Base = FightActor.B_STANCE };
            actor.Tick(0.02f, ref r);
            actor.Cue(FightCue.KoFall);
            r.KoP = 0.6f; r.Base = FightActor.B_KO;
            actor.Tick(0.02f, ref r);
            Assert.NotNull(actor.KoClip);
            Assert.StartsWith("fight.ko.fall", actor.KoClip.Id);
            float moved = 0f;
            foreach (A ch in new[] { A.Yaw, A.Pitch, A.Roll, A.HeadRoll, A.Up, A.Lean })
                moved += Math.Abs(actor.KoRoot(ch, 0.8f));
            Assert.True(moved > 0f);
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
                var load = WarDressKit.Load(k => dress = k);
                while (load.MoveNext()) { }
                Assert.NotNull(dress);
                Assert.Equal(0, WarDress.Attach(fig, dress, seed, "Bipedal", "quartz lattice", 1));
                int chest = WarDress.Attach(fig, dress, seed, "Bipedal", "quartz lattice", WarDressRecipe.LvChest);
                int all = WarDress.Attach(fig, dress, seed, "Bipedal", "quartz lattice", WarDressRecipe.LvSeams);
                Assert.True(chest > 0);
                Assert.True(all > chest);
            }
            finally { fig.DisposeImmediate(); UnityEngine.Object.DestroyImmediate(root.gameObject); }
        }
    }
}
