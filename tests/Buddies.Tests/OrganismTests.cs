/*
 * Checks the organism layer from two fixed seeds. Founders are built and stepped to show they are
 * deterministic. Genomes are bred, replayed, encoded and deliberately damaged, and sims round-trip
 * through their JSON save. Pixel and form battles must end within a 400-turn cap. The later tests
 * probe the layers beneath: transcription-factor slots, the act repertoire, organ damage and
 * death, the sleep rhythm, the water way across a founded vale, and the chromosome layout of a
 * full build. Each test builds its own sims from the seeds, so no test depends on another's state.
 */
using System.Collections.Generic;
using System.Linq;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Pixels;
using Buddies.Evolution.Traits;
using Xunit;

// The simulation is single-threaded by design: its steppers share static scratch buffers
// (StepRule._stack, MindGenome.FeatBuf, World2D._scratch, MindBehave._props, the JSON and
// neighbourhood pools), so test classes must not step sims at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Buddies.Tests
{
    // Part 012's organism jobs: founders, stepping, breeding, the codec, the save, expression and
    // viability, look traits, and the pixel and form battles; then the species tables they rest on.
    public class OrganismTests
    {
        // Nibble 0 picks the sex: an even one is XY ("M"), an odd one XX.
        const string XY = "2c9f04d7e1a3b5c6d8e9f0a1b2c3d4e5f60718293a4b5c6d7e8f9001a2b3c4d5";
        /// <summary>
        /// Tests compare results across the two seeds, so the seeds must differ, and each must
        /// yield the same sim every time it is used.
        /// </summary>
        const string XX = "7d1e2f3a4b5c6d7e8f90a1b2c3d4e5f6071829304a5b6c7d8e9fa0b1c2d3e4f5";

        /// <summary>
        /// Builds a founder with all three flags on and runs FirstExecution before returning it. A
        /// sim made this way has the gene-driven repertoire, while Sim.Create gives the legacy one
        /// (see TheRepertoireFollowsTheGenesActs).
        /// </summary>
        static Sim FormFounder(string seed)
        {
            Sim s = DiploidLife.NewFounder(seed, true, true, true);
            DiploidLife.FirstExecution(s);
            return s;
        }

        [Fact]
        public void AFounderIsItsSeed()
        {
            // Two sims from one seed must hash alike at creation and again after 60 steps, so
            // nothing outside the seed feeds the state.
            Sim a = Sim.Create(XY), b = Sim.Create(XY);
            Assert.Equal(a.HashState(), b.HashState());
            Step.Run(a, 60); Step.Run(b, 60);
            Assert.Equal(a.HashState(), b.HashState());
            // On a fresh sim, 60 ticks of Step.Run advance the bio clock by exactly 60.
            Assert.Equal(60, a.Clocks.Bio);
            // A different seed must give a different hash, so HashState depends on the seed.
            Assert.NotEqual(a.HashState(), Sim.Create(XX).HashState());
        }

        [Fact]
        public void AChildsAllelesComeFromItsParentsAndItsBirthReplays()
        {
            DiploidGenome carrier = Founders.Build(XX, false, true, true), sire = Founders.Build(XY, false, true, true);
            BreedResult r = Breeding.Breed(carrier, sire, 11, new MutationConfig());
            // Gathers every locus either parent holds on both homolog sides, skipping null
            // chromosomes. Loci that mutations created (NewLocus not 0) are added too, so any
            // child allele outside this set would have come from nowhere.
            var parents = new HashSet<ulong>();
            foreach (DiploidGenome p in new[] { carrier, sire })
                foreach (Chromosome[] side in p.Homologs)
                    foreach (Chromosome c in side) if (c != null) foreach (Allele al in c.Genes) parents.Add(al.Locus);
            foreach (MutationRecord m in r.Record.Mutations) if (m.NewLocus != 0) parents.Add(m.NewLocus);
            foreach (Chromosome[] side in r.Child.Homologs)
                foreach (Chromosome c in side) if (c != null) foreach (Allele al in c.Genes) Assert.Contains(al.Locus, parents);
            // Replay rebuilds the child from the breed record and the same two parents. A null why
            // means it succeeded, and the equal hashes show that breeding with seed 11 is fully
            // captured by its record.
            DiploidGenome again = Breeding.Replay(r.Record, carrier, sire, out string why);
            Assert.Null(why);
            Assert.Equal(Breeding.GenomeHash(r.Child), Breeding.GenomeHash(again));
        }

        [Fact]
        public void AGenomeSurvivesTheCodecAndADamagedOneIsTold()
        {
            // Built with five flags here, where most tests pass three, so the codec is tried on a
            // larger genome.
            DiploidGenome d = Founders.Build(XX, false, true, true, true, true);
            byte[] bytes = DiploidCodec.Encode(d);
            DiploidGenome back = DiploidCodec.Classify(bytes, out GenomeStored st, out string why);
            Assert.Equal(GenomeStored.Current, st);
            Assert.Equal(Breeding.GenomeHash(d), Breeding.GenomeHash(back));
            // Keeps only the first half of the bytes. Classify must return null and report Damaged
            // rather than throw or hand back a partial genome.
            byte[] cut = bytes.Take(bytes.Length / 2).ToArray();
            Assert.Null(DiploidCodec.Classify(cut, out st, out why));
            Assert.Equal(GenomeStored.Damaged, st);
        }

        [Fact]
        public void ABuddySurvivesItsJsonSave()
        {
            // A founder stepped 60 ticks must hash the same after ToJson and then FromJson.
            Sim f = FormFounder(XY);
            Step.Run(f, 60);
            Assert.Equal(f.HashState(), Serialize.FromJson(Serialize.ToJson(f)).HashState());
            // A mind without an eye lives on from its save exactly as it would have.
            Sim s = DiploidLife.NewFounder(XX, true, true);
            DiploidLife.FirstExecution(s);
            Step.Run(s, 120);
            Sim back = Serialize.FromJson(Serialize.ToJson(s));
            Assert.Equal(s.HashState(), back.HashState());
            // Stepping both copies 20 more ticks shows the save keeps everything later steps read,
            // not just what the hash covered at save time.
            Step.Run(s, 20); Step.Run(back, 20);
            Assert.Equal(s.HashState(), back.HashState());
        }

        [Fact]
        public void AFounderIsViableAndAMissingKernelIsNamed()
        {
            DiploidGenome d = Founders.Build(XX, false, true, true);
            // The viability reason doubles as the assertion message, so a failure prints why the
            // founder was rejected.
            ViabilityResult v = Viability.Check(d);
            Assert.True(v.Ok, v.Reason);
            Genome g = GeneExpression.Express(d);
            Assert.Null(Viability.MissingKernel(g));
            // Removing every organ gene with Id 0 from the expressed genome makes MissingKernel
            // name it as "organ 0". Null means nothing is missing.
            g.Genes.RemoveAll(x => x.Type == GeneType.Organ && x.Id == 0);
            Assert.Equal("organ 0", Viability.MissingKernel(g));
        }

        [Fact]
        public void TheBrainsNoiseIsCentredOnZero()
        {
            Sim s = FormFounder(XY);
            double sum = 0;
            // Sums NodeNoise over indices 0 to 999 of one sim; the mean must fall within plus or
            // minus 0.1.
            for (int i = 0; i < 1000; i++) sum += BrainStep.NodeNoise(s, i);
            Assert.InRange(sum / 1000, -0.1, 0.1);
        }

        [Fact]
        public void LookTraitsFollowTheSeed()
        {
            // Two computations from one seed compare equal entry by entry. A different seed must
            // change at least one entry.
            Dictionary<string, object> a = TraitsFor.Compute(XY).ToDictionary(), b = TraitsFor.Compute(XY).ToDictionary();
            Assert.Equal(a, b);
            Assert.NotEqual(a, TraitsFor.Compute(XX).ToDictionary());
        }

        /// <summary>
        /// SmartAi picks every turn. The 400-turn cap ends a stalemate, so the returned state may
        /// still be active, and callers check that.
        /// </summary>
        static BattleState Fight(string a, string b)
        {
            BattleState st = Battle.InitBattle(Entity.GenerateComplexEntity(a), Entity.GenerateComplexEntity(b));
            for (int n = 0; st.IsActive && n < 400; n++) st = Battle.ExecuteTurn(st, SmartAi.Choose(st));
            return st;
        }

        [Fact]
        public void APixelBattleIsFoughtToAWinnerTheSameWayTwice()
        {
            BattleState one = Fight(XY, XX), two = Fight(XY, XX);
            // Shows the fight ended before the cap rather than being cut off by it.
            Assert.False(one.IsActive);
            Assert.NotNull(one.Winner);
            Assert.Equal(one.Winner, two.Winner);
            // Identical log messages in the same order show the whole fight replays, not only its
            // outcome.
            Assert.Equal(one.Logs.Select(l => l.Msg), two.Logs.Select(l => l.Msg));
        }

        [Fact]
        public void FormsFightToAnEnd()
        {
            // The entities come from founders that have run their first execution, so their forms
            // come from expressed genes.
            Entity a = FormWar.EntityOf(FormFounder(XY)), b = FormWar.EntityOf(FormFounder(XX));
                        BattleState st = FormWar.Start(a, b, "TEST", 1, "ab");
            for (int n = 0; st.IsActive && n < 400; n++) st = FormWar.Turn(st, out _);
            // A fight still going at the cap, or ending any other way, fails here.
            Assert.Contains(FormWar.EndKind(st), new[] { "ko", "yield" });
        }

        // ---- the tables and the body under them

        [Fact]
        public void TranscriptionFactorsMapOneToOneAndLeaveTheCoreAlone()
        {
            var seen = new HashSet<int>();
            // Over all 464 TF indices, each TfId lands in 32..511, stays out of 80..95, differs
            // from every earlier one (the HashSet.Add check) and maps back through TfOf.
            for (int tf = 0; tf < 464; tf++)
            {
                int c = Norvanor.TfId(tf);
                Assert.InRange(c, 32, 511);
                Assert.False(c >= 80 && c < 96, "an immune slot");
                Assert.True(seen.Add(c));
                Assert.Equal(tf, Norvanor.CHEM.TfOf(c));
            }
            // The ATP slot is not a transcription factor, so TfOf gives -1.
            Assert.Equal(-1, Norvanor.CHEM.TfOf(Norvanor.ATP));
        }

        [Fact]
        public void TheRepertoireFollowsTheGenesActs()
        {
            // A Sim.Create sim has the legacy repertoire, which has no drink slot (-1).
            Repertoire legacy = Sim.Create(XY).Rep;
            Assert.True(legacy.IsLegacy);
            Assert.Equal(-1, legacy.SlotDrink);
            Sim s = FormFounder(XX);
            Repertoire rep = s.Rep;
            Assert.False(rep.IsLegacy);
            // For a founder, the drink slot holds ACT_DRINK and is named "drink", and a display
            // act has a slot.
            Assert.Equal(Repertoire.ACT_DRINK, rep.Acts[rep.SlotDrink]);
            Assert.True(rep.SlotOf(Contest.ACT_DISPLAY) >= 0);
            Assert.True(rep.DriveIndex(32) >= 0);            // thirst, a body's own drive
            Assert.Equal("drink", rep.ActName(rep.SlotDrink));
        }

        [Fact]
        public void AFailedHeartKillsAndNamesWhatFailedIt()
        {
            Sim s = FormFounder(XY);
            // 300 starvation damage drops the heart's life to 0 at once. Death is recorded only on
            // the next step, with a cause joining the organ and the damage kind.
            Buddies.Evolution.Organism.Body.Damage(s, ORG.HEART, DMG.STARVATION, 300);
            Assert.Equal(0, s.OrganLF[ORG.HEART]);
            Step.Run(s, 1);
            Assert.False(s.Alive);
            Assert.Equal("heart failure (starvation)", s.DeathCause);
        }

        [Fact]
        public void ItSleepsWhenRestLeadsAndWakesWhenWakeLeads()
        {
            Sim s = FormFounder(XX);
            // Starts awake with the last wake at 0. With TF 6 at 200 above TF 5 at 60 the rhythm
            // puts it to sleep; swapping the lead later wakes it.
            s.Awake = true; s.LastWakeT = 0;
            s.Chem[Norvanor.TfId(5)] = 60; s.Chem[Norvanor.TfId(6)] = 200;
            Mind.RhythmTick(s);
            Assert.True(Mind.IsAsleep(s));
            s.Chem[Norvanor.TfId(5)] = 220; s.Chem[Norvanor.TfId(6)] = 40;
            // With the clock at 500 when it wakes, the first day is counted and its length
            // recorded as 500.
            s.Clocks.Bio = 500;
            Mind.RhythmTick(s);
            Assert.False(Mind.IsAsleep(s));
            Assert.Equal(1, s.Days);
            Assert.Equal(500, s.DayLen);
        }

        [Fact]
        public void TheWaterWayIsMeasuredFromWhereABodyStands()
        {
            // A size-64 vale with no marks. World, FormatOf, Arrive at the centre and Ensure of
            // wilds 0 all run before any measuring, and the two checks confirm arrival and the
            // wilds succeeded.
            var v = ValeShared.Found("7e57ed0a11ce5eedc0ffee0000000000000000000000000000000000000000aa", 64, null, new List<WorldMark>());
            ValeSpecies.World(v, 1);
            Sim s = DiploidLife.NewFounder(XX, true, true);
            DiploidLife.FirstExecution(s);
            ValeSpecies.FormatOf(v, s);
            Assert.True(ValeSpecies.Arrive(v, s, 0, 0.5, 0.5));
            Assert.True(Wilds.Ensure(v, 0));
            // Somewhere on a grid over the vale there is water underfoot, and a step beside it the
            // way is near but not zero.
            double best = double.PositiveInfinity; int wet = 0;
            // Samples the 15 by 15 interior points at sixteenths of the vale. It counts points
            // where the way is 0 and keeps the smallest way seen.
            for (int i = 1; i < 16; i++)
                for (int j = 1; j < 16; j++)
                {
                    double d = Buddies.Evolution.Organism.Body.WaterWayU(v, i / 16.0, j / 16.0, 64);
                    if (d == 0) wet++;
                    best = System.Math.Min(best, d);
                }
            // At least one sampled point is on water, but not all 225 are.
            Assert.Equal(0, best);
            Assert.True(wet < 15 * 15);
            // With no vale the way is infinite rather than an error.
            Assert.Equal(double.PositiveInfinity, Buddies.Evolution.Organism.Body.WaterWayU(null, 0.5, 0.5));
        }

        [Fact]
        public void TheThirdEditionFilesItsBlocksOnTheirSystems()
        {
            // Checks the first homolog set of a five-flag build: 20 chromosome slots, a sex slot
            // that is not an autosome, over 1000 genes, and genes present in slots 12 to 18.
            DiploidGenome d = Founders.Build(XY, false, true, true, true, true);
            int n = 0;
            // Null chromosome slots count as zero genes.
            foreach (Chromosome c in d.Homologs[0]) n += c != null ? c.Genes.Count : 0;
            Assert.Equal(20, d.Homologs[0].Length);
            Assert.True(d.Homologs[0][Edition3.SEX].Kind != ChromKind.Autosome);
            Assert.True(n > 1000);
            Assert.Contains(d.Homologs[0].Skip(12).Take(7), c => c.Genes.Count > 0);   // the systems beyond the build's twelve
        }
    }
}
