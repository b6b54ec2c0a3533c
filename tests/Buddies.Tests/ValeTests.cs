/*
 * Founds small species vales of one to three founders and checks how they step, save, build homes,
 * shape ground and water, slice a tick and relink a resident. Each test builds its own vale
 * through FoundVale, advances it with ValeShared.Step or StepUnits, and then reads its clocks,
 * wilds, hearth, ground or roster. The save tests check that writing, reading and writing again
 * gives identical text.
 */
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Xunit;

namespace Buddies.Tests
{
    // Job 10 of part 012: a vale of several founders, stepped through its own clock (the time owed
    // while away: HabitatTests).
    public class ValeTests
    {
        /// <summary>
        /// FoundVale takes founder i's seed from SEEDS[i], so asking for more founders than this
        /// array holds throws IndexOutOfRangeException.
        /// </summary>
        static readonly string[] SEEDS =
        {
            "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90",
            "0f1e2d3c4b5a69788796a5b4c3d2e1f00f1e2d3c4b5a69788796a5b4c3d2e1f0",
            "5555aaaa5555aaaa5555aaaa5555aaaa5555aaaa5555aaaa5555aaaa5555aaaa",
        };

        // A species vale as the habitat founds one: its founders arrive through the species
        // door, then the wilds, the hearth and the craft are laid out.
        static ValeShared FoundVale(int founders, bool forms = false)
        {
            var v = ValeShared.Found("7e57ed0a11ce5eedc0ffee0000000000000000000000000000000000000000aa", 64, null, new List<WorldMark>());
            ValeSpecies.World(v, 1);
            for (int i = 0; i < founders; i++)
            {
                Sim s = DiploidLife.NewFounder(SEEDS[i], true, true, forms);
                DiploidLife.FirstExecution(s);
                // The lifespan is read from the genome only after FirstExecution has run on the
                // new founder.
                s.Lifespan = Sim.LifespanFromGenome(s.Genome);
                // Only the first founder is passed to FormatOf; the later founders simply arrive
                // into that vale.
                if (i == 0) ValeSpecies.FormatOf(v, s);
                // Founders stand in a row at y 0.5 with x at 0.4, 0.5 and 0.6, and the test fails
                // at once if any arrival is refused.
                Assert.True(ValeSpecies.Arrive(v, s, 0, 0.4 + 0.1 * i, 0.5));
            }
            // The pantry, wilds, hearth and craft are set up only after every founder has arrived.
            ValeShared.EnsurePantry(v);
            Wilds.Ensure(v, 0);
            Hearth.Ensure(v, null);
            Craft.Ensure(v);
            return v;
        }

        [Fact]
        public void FoundersStepRoundsAndAge()
        {
            ValeShared v = FoundVale(3);
            var bio0 = new long[3];
            // Each bio clock is saved before stepping, so a survivor is expected to end exactly 30
            // ahead.
            for (int i = 0; i < 3; i++) bio0[i] = v.Residents[i].Clocks.Bio;
            long eco0 = v.Wilds.Eco;
            ValeShared.Step(v, 30);
            Assert.Equal(30, v.Tick);
            // Every tick counts four rounds, so 30 ticks give 120 rounds.
            Assert.Equal(30 * 4, v.Round);
            for (int i = 0; i < 3; i++)
            {
                Sim s = v.Residents[i];
                // Dead residents are skipped, so a death during the run does not fail the clock
                // check.
                if (s.Alive) Assert.Equal(bio0[i] + 30, s.Clocks.Bio);
                Assert.Same(v, s.World.Shared);
            }
            Assert.True(v.Wilds.Eco > eco0);                 // the wilds' eco rounds ran
            // The frame's length matches the roster of three founders.
            Assert.Equal(3, v.Snap.Length);                  // every round froze the roster's frame
            Assert.Empty(v.Faulted);
        }

        // A vale of forms runs its contest round each round, and it does not fault.
        [Fact]
        public void FormsContestInTheirVale()
        {
            ValeShared v = FoundVale(3, forms: true);
            Assert.True(v.FormVale);
            ValeShared.Step(v, 200);
            Assert.NotNull(v.Contests);
            Assert.False(v.ContestsDisabled);
            Assert.Empty(v.Faulted);
        }

        [Fact]
        public void JsonRoundTripGivesTheSameVale()
        {
            ValeShared v = FoundVale(2);
            ValeShared.Step(v, 20);
            string a = v.ToJson();
            ValeShared back = ValeShared.FromJson(a);
            Assert.NotNull(back);
            // Comparing the re-serialised text with the first text checks every saved field at
            // once.
            Assert.Equal(a, back.ToJson());
            Assert.Equal(v.Tick, back.Tick);
            Assert.Equal(v.Objects.Count, back.Objects.Count);
            Assert.NotNull(back.Hearth);
            Assert.NotNull(back.Wilds);
            Assert.NotNull(back.Craft);
            Assert.True(back.Vivarium);
            // A JSON array is not a vale and reads back as null without throwing.
            Assert.Null(ValeShared.FromJson("[1,2,3]"));
        }

        [Fact]
        public void HomesRaisedByTheHearthSurviveTheSave()
        {
            ValeShared v = FoundVale(3);
            // Grow reports how many homes it raised, one for each of the three founders.
            Assert.Equal(3, HearthDev.Grow(v, HomeStage.FINISHED, 4, false, false));
            Assert.Equal(3, Hearth.HomeCount(v));
            for (int i = 0; i < 3; i++)
            {
                Dwelling d = Hearth.HomeOfSim(v.Residents[i]);
                Assert.NotNull(d);
                Assert.Equal(HomeStage.FINISHED, d.Stage);
                Assert.Equal(Hearth.PartCount(d.Form), Hearth.PartsSet(d));
                // Each home's own coordinates map back to the index of the resident who owns it.
                Assert.Equal(i, Hearth.InsideIndex(v, d.X, d.Y));
                Assert.True(d.Decor.Count > 0);
            }
            Assert.True(Hearth.CommonsLit(v));
            ValeShared.Step(v, 9);                           // one hearth beat over the homes
            string a = v.ToJson();
            ValeShared back = ValeShared.FromJson(a);
            Assert.Equal(a, back.ToJson());
            Assert.Equal(3, back.Hearth.Homes.Count);
        }

        [Fact]
        public void TheGroundsPoolFillsToItsSpillAndDriesToItsFloor()
        {
            ValeShared v = FoundVale(1);
            var spec = new GroundSpec { Basins = new double[] { 0.5, 0.3, 8, 8, 3, 1.2, 2.0 }, BasinLiq = new int[] { LiqKind.WATER } };
            Ground.Build(v, spec);
            Assert.True(Ground.PoolAt(v, 0, out PoolRead p));
            // Right after the build, the pool stands at its usual level to six decimal places.
            Assert.Equal(p.Usual, p.Level, 6);
            int stamp = Ground.WaterStamp(v);
            // Raising the level must bump the water stamp and block the crossing at y 0.3.
            Ground.DevLevel(v, 1);
            Assert.True(Ground.DeepAt(v, 0.5, 0.3));          // two units over the floor: out of depth
            Assert.False(Ground.LineClear(v, 0.2, 0.3, 0.8, 0.3));
            Assert.True(Ground.WaterStamp(v) > stamp);
            // Dropping the level back to zero leaves no water at the pool's centre and reopens the
            // same line.
            Ground.DevLevel(v, 0);
            Assert.Equal(0, Ground.WetAt(v, 0.5, 0.3));
            Assert.True(Ground.LineClear(v, 0.2, 0.3, 0.8, 0.3));
        }

        [Fact]
        public void AWalkerFacingUpAHillReadsSteepGround()
        {
            ValeShared v = FoundVale(1);
            Ground.Build(v, new GroundSpec { Bumps = new double[] { 0.5, 0.5, 8, 10, 0 } });
            World w = v.Residents[0].World;
            // The walker stands 4.0 / Span west of the bump's centre, with a heading of (1, 0)
            // toward it.
            w.X = 0.5 - 4.0 / v.Span; w.Y = 0.5; w.Hx = 1; w.Hy = 0; w.Lv = 0;
            GroundRead g = Reports.GroundOf(v.Residents[0]);
            Assert.True(g.Grade >= 0.45, "grade " + g.Grade);
            Assert.True(g.Steep);
        }

        [Fact]
        public void ASlicedTickHoldsItsPlaceUntilItCompletes()
        {
            ValeShared v = FoundVale(2);
            var cur = new ValeCursor();
            int u = 3;
            // A budget of three units does not finish a tick, so the vale stays mid-tick with Tick
            // still at 0.
            Assert.False(ValeShared.StepUnits(v, cur, ref u));
            Assert.True(v.MidTick);
            Assert.Equal(0, v.Tick);
            // Reusing the same cursor with an unbounded budget resumes that tick and completes it,
            // giving Tick 1 and Round 4.
            u = int.MaxValue;
            Assert.True(ValeShared.StepUnits(v, cur, ref u));
            Assert.False(v.MidTick);
            Assert.Equal(1, v.Tick);
            Assert.Equal(4, v.Round);
        }

        [Fact]
        public void ALifeLeavesAndIsRelinked()
        {
            ValeShared v = FoundVale(2);
            Sim s = v.Residents[1];
            // Detach only unlinks the life's world, and the test removes it from Residents as a
            // separate step.
            ValeShared.Detach(s);
            v.Residents.Remove(s);
            Assert.Null(s.World.Shared);
            Assert.Equal(2, s.World.Dim);                    // its floor is kept for the way back
            Assert.True(ValeShared.Relink(s, v));
            Assert.Contains(s, v.Residents);
            // After relinking, the life shares the vale's object list itself rather than holding a
            // copy.
            Assert.Same(v.Objects, s.World.Objects);
            Sim flat = Sim.Create(SEEDS[2]);
            Assert.False(ValeShared.Relink(flat, v));        // a 1-D life arrives anew instead
        }
    }
}
