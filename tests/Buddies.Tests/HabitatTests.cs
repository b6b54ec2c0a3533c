// Part 006: the vale's runner and its doors, on a vale opened bare, and a deed's layout. The
// screen's own founding is tested through the Habitat scene (ShellScreenTests).
using System;
using System.Collections.Generic;
using System.IO;
using Buddies.Data;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    public class HabitatTests : IDisposable
    {
        const string WORLD = "7e57ed0a11ce5eedc0ffee00000000000000000000000000000000000000c0de";
        static readonly string[] SEEDS =
        {
            "3f9a1c7e5b2d4f6081a3c5e7092b4d6f8a1c3e5f7092b4d6f8a1c3e5f7092b4d",
            "9d8c7b6a5f4e3d2c1b0a99887766554433221100ffeeddccbbaa998877665544",
        };

        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-vale-" + Guid.NewGuid().ToString("N"));
        readonly List<ArchiveStore> _stores = new List<ArchiveStore>();

        public HabitatTests()
        {
            Directory.CreateDirectory(_dir);
            Host.Configure(_dir);
        }

        public void Dispose()
        {
            foreach (var s in _stores) if (!s.Disposed) s.Dispose();
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        ArchiveStore Store()
        {
            var s = new ArchiveStore(Path.Combine(_dir, "archive"), "offline");
            _stores.Add(s);
            return s;
        }

        // Buddies made for this archive, and their lives as the store loads them.
        static List<KeyValuePair<EntityRow, Sim>> Made(ArchiveStore store, int n)
        {
            var lives = new List<KeyValuePair<EntityRow, Sim>>();
            for (int i = 0; i < n; i++)
            {
                EntityRow row = store.AddEntity(SEEDS[i], "scan");
                lives.Add(new KeyValuePair<EntityRow, Sim>(row, store.LoadLife(row)));
            }
            return lives;
        }

        // The buddies wake near the vale's middle, each on an open cell.
        static List<ValeRunner.Resident> Wake(ValeRunner run, List<KeyValuePair<EntityRow, Sim>> lives)
        {
            var rs = new List<ValeRunner.Resident>();
            for (int i = 0; i < lives.Count; i++)
            {
                double ux = 0.5 + 0.06 * Math.Cos(i * 2.39996), uy = 0.5 + 0.042 * Math.Sin(i * 2.39996);
                World2D.SnapOpen(run.Vale.Grid, ref ux, ref uy);
                Assert.True(run.Arrive(lives[i].Key, lives[i].Value, ux, uy, 0));
                rs.Add(run.Find(lives[i].Key.Id));
            }
            return rs;
        }

        // A vale opened bare (no layout) on the runner, a species life founding the species vale it
        // operates, and the buddies woken into it.
        ValeRunner OpenWith(int buddies, out List<ValeRunner.Resident> rs)
        {
            var lives = Made(Store(), buddies);
            var vale = ValeShared.Found(WORLD, 64, null, new List<WorldMark>());
            if (Identity.IsSpecies(lives[0].Value)) ValeSpecies.FoundOperated(vale, 4, lives[0].Value);
            var run = new ValeRunner(vale) { Log = _ => { } };
            rs = Wake(run, lives);
            return run;
        }

        // Job 1, away: time owed while the app was shut is caught up on the runner, the count
        // reported as it goes, and a stop ends it early.
        [Fact]
        public void TheAwayTimeIsCaughtUpAndStopsWhenAsked()
        {
            ValeRunner run = OpenWith(1, out _);
            long t0 = run.Vale.Tick, seen = 0;
            Assert.Equal(40, run.CatchUp(40, null, n => seen = n));
            Assert.Equal(40, seen);
            Assert.Equal(t0 + 40, run.Vale.Tick);
            int asked = 0;
            Assert.Equal(5, run.CatchUp(40, () => ++asked > 5, null));
        }

        // Job 2: the hand lifts a buddy off the ground and sets it down where it is let go.
        [Fact]
        public void ALiftedBuddyIsSetDownWhereTheHandLetsGo()
        {
            ValeRunner run = OpenWith(1, out var rs);
            var r = rs[0];
            bool took = false;
            run.Lift(r, (ok, fright) => took = ok);
            run.Flush();
            Assert.True(took);
            Assert.True(r.Sim.World.Carried);
            double ux = r.Sim.World.X + 0.05, uy = r.Sim.World.Y;
            World2D.SnapOpen(run.Vale.Grid, ref ux, ref uy);
            bool down = false; double x = -1, y = -1;
            run.SetDown(r, ux, uy, (ok, px, py) => { down = ok; x = px; y = py; });
            run.Flush();
            Assert.True(down);
            Assert.False(r.Sim.World.Carried);
            Assert.True(Math.Abs(x - ux) < 0.05 && Math.Abs(y - uy) < 0.05);
        }

        // Job 3: the give tray's food is placed by the buddy and offered to it.
        [Fact]
        public void FoodGivenIsPlacedAndOfferedToTheBuddy()
        {
            ValeRunner run = OpenWith(1, out var rs);
            var r = rs[0];
            int food = Array.FindIndex(Norvanor.KIND_INFO, k => k.Name == "food");
            int idx = -2;
            run.Give(r, food, false, r.Sim.World.X + 0.02, r.Sim.World.Y, i => idx = i);
            run.Flush();
            Assert.True(idx >= 0);
            Assert.Equal(food, run.Vale.Objects[idx].Kind);
            Assert.Equal(idx, World2DStep.OfferedIdx(r.Sim));
        }

        // Job 6: a deed bought with bits is held, and its layout is the frontier's own land.
        [Fact]
        public void ABoughtDeedIsHeldAndItsLayoutIsLegal()
        {
            ArchiveStore store = Store();
            int price = Buddies.Data.Market.MarketItems.DeedPrice("glass");
            Assert.Equal("not enough bits", store.BuyDeedOffline("glass").Why);
            store.EarnBits(price, "scans");
            int before = store.Bits;
            var r = store.BuyDeedOffline("glass");
            Assert.Null(r.Why);
            Assert.True(store.HoldsDeed("glass"));
            Assert.Equal(before + r.Paid, store.Bits);
            Assert.True(ValeDeeds.Valid("glass") && !ValeDeeds.IsAuthored("glass"));
            ValeLayout layout = ValeDesign.Of("glass", WORLD);
            Assert.True(ValeLayoutJson.IsLegal(layout, out string why), why);
            Assert.NotEmpty(layout.Placed);
            Assert.NotNull(layout.Ground);
            Assert.Equal("that vale is already yours", store.BuyDeedOffline("glass").Why);
        }
    }
}
