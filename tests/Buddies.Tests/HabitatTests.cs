// Part 006: the vale the Habitat screen runs, through the pieces it opens it with (the vale
// content, the layout, its walk grid and footprint, the runner and its doors).
using System;
using System.Collections;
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
        sealed class Runner : MonoBehaviour { }

        const string WORLD = "7e57ed0a11ce5eedc0ffee00000000000000000000000000000000000000c0de";
        static readonly string[] SEEDS =
        {
            "3f9a1c7e5b2d4f6081a3c5e7092b4d6f8a1c3e5f7092b4d6f8a1c3e5f7092b4d",
            "9d8c7b6a5f4e3d2c1b0a99887766554433221100ffeeddccbbaa998877665544",
        };

        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-vale-" + Guid.NewGuid().ToString("N"));
        readonly List<ArchiveStore> _stores = new List<ArchiveStore>();
        readonly List<GameObject> _made = new List<GameObject>();

        public HabitatTests()
        {
            Directory.CreateDirectory(_dir);
            Host.Configure(_dir);
        }

        public void Dispose()
        {
            foreach (var g in _made) if (g != null) UnityEngine.Object.DestroyImmediate(g);
            foreach (var s in _stores) if (!s.Disposed) s.Dispose();
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        ArchiveStore Store()
        {
            var s = new ArchiveStore(Path.Combine(_dir, "archive"), "offline");
            _stores.Add(s);
            return s;
        }

        // The vale content as the screen loads it: the coroutine run on the player loop.
        ValeAssets Assets()
        {
            var go = new GameObject("runner");
            _made.Add(go);
            ValeAssets got = null;
            go.AddComponent<Runner>().StartCoroutine(ValeAssets.Load(a => got = a));
            // The files are read off the loop's own time: frames are run until they land.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (got == null && DateTime.UtcNow < until) { Host.Frame(); System.Threading.Thread.Sleep(1); }
            Assert.NotNull(got);
            return got;
        }

        // A vale founded on a layout the way the screen founds one: its walk grid, its ground,
        // the scenery's footprint for the feet, then the runner; a species life founds the
        // species vale it operates (the succession).
        static ValeRunner Open(ValeLayout layout, ValeKits kits, Sim first = null)
        {
            ValeWorld w = ValeMath.WorldOf(layout);
            byte[] grid = ValeGridBuilder.Build(layout, kits, 64);
            var vale = ValeShared.Found(WORLD, w.Span, grid, new List<WorldMark>());
            if (first != null && Identity.IsSpecies(first)) ValeSpecies.FoundOperated(vale, 4, first);
            var run = new ValeRunner(vale) { Log = _ => { } };
            run.BuildGround(layout, w);
            var names = new List<string>();
            World2DFoot.SetScenery(vale, ValeGridBuilder.FootDiscs(layout, kits, names), names, 1.0, 4);
            World2DFoot.ClosePockets(vale);
            return run;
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

        ValeRunner OpenWith(string deed, int buddies, out List<ValeRunner.Resident> rs)
        {
            ValeAssets a = Assets();
            Assert.True(a.Ok);
            ValeLayout layout = ValeLayoutJson.Parse(a.LayoutText[deed], out string warn);
            Assert.Equal("", warn);
            var lives = Made(Store(), buddies);
            ValeRunner run = Open(layout, a.Kits, lives[0].Value);
            rs = Wake(run, lives);
            return run;
        }

        // Job 1: the deed's vale opens on its authored layout, buddies wake into it, and they
        // live on the vale's clock: it ticks, they age, and they get about.
        [Fact]
        public void TheValeOpensAndItsResidentsLive()
        {
            ValeAssets a = Assets();
            ValeLayout layout = ValeLayoutJson.Parse(a.LayoutText["vale"], out _);
            ValeGridStats grid = ValeGridBuilder.Stats(ValeGridBuilder.Build(layout, a.Kits, 64));
            Assert.True(grid.OpenFraction >= SceneCheck.OpenFloor);
            ValeRunner run = OpenWith("vale", 2, out var residents);
            var bio = new long[2]; var at = new double[2, 2];
            for (int i = 0; i < 2; i++) { bio[i] = residents[i].Sim.Clocks.Bio; at[i, 0] = residents[i].Sim.World.X; at[i, 1] = residents[i].Sim.World.Y; }
            for (int f = 0; f < 60 * 40; f++) run.Tick(1.0 / 60);
            Assert.True(run.Vale.Tick >= 100);
            Assert.Empty(run.Vale.Faulted);
            bool moved = false;
            for (int i = 0; i < 2; i++)
            {
                Assert.True(residents[i].Sim.Clocks.Bio > bio[i]);
                moved |= Math.Abs(residents[i].Sim.World.X - at[i, 0]) + Math.Abs(residents[i].Sim.World.Y - at[i, 1]) > 1e-3;
            }
            Assert.True(moved);
        }

        // Job 1, away: time owed while the app was shut is caught up on the runner, the count
        // reported as it goes, and a stop ends it early.
        [Fact]
        public void TheAwayTimeIsCaughtUpAndStopsWhenAsked()
        {
            ValeRunner run = OpenWith("small", 1, out _);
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
            ValeRunner run = OpenWith("vale", 1, out var rs);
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
            ValeRunner run = OpenWith("vale", 1, out var rs);
            var r = rs[0];
            int food = Array.FindIndex(Norvanor.KIND_INFO, k => k.Name == "food");
            int idx = -2;
            run.Give(r, food, false, r.Sim.World.X + 0.02, r.Sim.World.Y, i => idx = i);
            run.Flush();
            Assert.True(idx >= 0);
            Assert.Equal(food, run.Vale.Objects[idx].Kind);
            Assert.Equal(idx, World2DStep.OfferedIdx(r.Sim));
        }

        // Job 6: a deed bought with bits is held, and its vale founds on the frontier's own land.
        [Fact]
        public void ABoughtDeedIsHeldAndItsValeFounds()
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
            ValeRunner run = Open(layout, null);
            Assert.NotNull(run.Vale.Ground);
            Assert.Equal("that vale is already yours", store.BuyDeedOffline("glass").Why);
        }
    }
}
