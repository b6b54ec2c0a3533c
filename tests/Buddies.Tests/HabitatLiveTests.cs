// Part 006: a resident's body in the drawn vale (ResidentView): the hand's lift and fall, and a
// species buddy's summons. These need 006's Live pieces, which join the build with 010's Live
// pieces they draw with (Buddies.csproj, the 006 ItemGroup).
using System;
using System.Collections.Generic;
using System.IO;
using Buddies.Body;
using Buddies.Data;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    public class HabitatLiveTests : IDisposable
    {
        const string WORLD = "7e57ed0a11ce5eedc0ffee00000000000000000000000000000000000000c0de";
        const string SEED = "3f9a1c7e5b2d4f6081a3c5e7092b4d6f8a1c3e5f7092b4d6f8a1c3e5f7092b4d";

        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-body-" + Guid.NewGuid().ToString("N"));
        readonly List<IDisposable> _done = new List<IDisposable>();
        readonly GameObject _world = new GameObject("vale-world");

        public HabitatLiveTests()
        {
            Directory.CreateDirectory(_dir);
            Host.Configure(_dir);
        }

        public void Dispose()
        {
            foreach (var d in _done) d.Dispose();
            UnityEngine.Object.DestroyImmediate(_world);
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        // One buddy made for the archive, woken into a vale, and its body built from the parts
        // kit as the screen builds it.
        ResidentView Body(out ValeRunner run, out ValeWorld w, out ValeMath.Terrain t)
        {
            var store = new ArchiveStore(Path.Combine(_dir, "archive"), "offline");
            _done.Add(store);
            EntityRow row = store.AddEntity(SEED, "scan");
            Sim life = store.LoadLife(row);
            var vale = ValeShared.Found(WORLD, 64, null, new List<WorldMark>());
            if (Identity.IsSpecies(life)) ValeSpecies.FoundOperated(vale, 4, life);
            run = new ValeRunner(vale) { Log = _ => { } };
            Assert.True(run.Arrive(row, life, 0.5, 0.5, 0));
            w = new ValeWorld();
            t = new ValeMath.Terrain(WORLD, w, false);
            var kit = PartsKit.FromFile(Path.Combine(Application.streamingAssetsPath, PartsKit.RelPath));
            var rv = new ResidentView(run.Residents[0], 0, kit, new BuddyTuneFile(), _world.transform);
            _done.Add(rv);
            Assert.NotNull(rv.Fig);
            return rv;
        }

        // Job 2, the body: a lifted buddy hangs under the hand and, let go, falls and lands on
        // the ground under where it was let go.
        [Fact]
        public void ALiftedBodyHangsUnderTheHandAndLandsWhereLetGo()
        {
            ResidentView rv = Body(out var run, out var w, out var t);
            var views = new List<ResidentView> { rv };
            rv.Update(1f / 60, 0f, w, t, null, null, views);
            Vector3 hand = rv.Pos + new Vector3(2f, 4f, 0f);
            rv.BeginHeld(hand);
            for (int f = 0; f < 60; f++) rv.Update(1f / 60, f / 60f, w, t, null, null, views);
            Assert.True(rv.Held);
            Assert.True(rv.DrawnPos.y > rv.Pos.y + 1f);
            Assert.True(Mathf.Abs(rv.DrawnPos.x - hand.x) < 0.1f);
            Vector3 land = rv.LandingPoint;
            rv.EndHeld(land);
            bool landed = false;
            for (int f = 0; f < 120 && !landed; f++) { rv.Update(1f / 60, 1f + f / 60f, w, t, null, null, views); landed = rv.JustLanded; }
            Assert.True(landed);
            Assert.False(rv.Held);
            Assert.True(Mathf.Abs(rv.DrawnPos.y - land.y) < 1e-3f);
        }

        // Job 7: a species buddy conjures its summon toward its target, strong enough for its
        // ultimate, and the summon plays out and ends.
        [Fact]
        public void ASpeciesBuddysSummonPlaysOutAndEnds()
        {
            ResidentView rv = Body(out var run, out var w, out var t);
            Assert.True(rv.IsSpecies);
            Assert.NotNull(rv.SummonView);
            var views = new List<ResidentView> { rv };
            rv.Update(1f / 60, 0f, w, t, null, null, views);
            rv.Summon(SummonKind.Offence, 0.95f, Vector3.forward);
            Assert.True(rv.SummonView.Active);
            Assert.Equal(SummonMove.Ultimate, rv.SummonView.Move);
            bool ended = false;
            for (int f = 1; f < 60 * 20 && !ended; f++) { rv.Update(1f / 60, f / 60f, w, t, null, null, views); ended = !rv.SummonView.Active; }
            Assert.True(ended);
        }
    }
}
