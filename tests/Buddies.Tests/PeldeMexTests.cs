/*
 * Exercises the genetics lab built on the organism genomes. A rigged test cross feeds GenCross,
 * whose counts must fit a 1:1 split under chi-square. GenMap reads the same locus back as
 * heterozygous, with one dominant and one masked copy. A small sandbox population checks kinship,
 * inbreeding and family links, and GenBreed's origin table is checked gene by gene against the
 * parents. Seed parsing, MUTATE and COMPARE, the statistics and checkpoint scanning, saving and
 * loading follow; the file tests run in throwaway temp folders that are always deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Buddies.Evolution.Organism;
using Buddies.PeldeMex;
using Xunit;

namespace Buddies.Tests
{
    // Part 007's jobs: the evolution vale's checkpoint, the population's kinship and pedigree, the allele
    // table, and the experiments (the Mendel cross, MUTATE, COMPARE, the statistics).
    public class PeldeMexTests
    {
        // Nibble 0 picks the sex: an even one is XY, an odd one XX.
        const string XY = "2c9f04d7e1a3b5c6d8e9f0a1b2c3d4e5f60718293a4b5c6d7e8f9001a2b3c4d5";
        const string XX = "7d1e2f3a4b5c6d7e8f90a1b2c3d4e5f6071829304a5b6c7d8e9fa0b1c2d3e4f5";

        // A carrier Aa and a sire aa at the first locus of pair 0: every copy is the carrier's maternal
        // allele, the carrier's own (A) dominant at 100, the three others (a) at 60.
        static ulong TestCross(out DiploidGenome carrier, out DiploidGenome sire)
        {
            carrier = Founders.Build(XX, false, true, true);
            sire = Founders.Build(XY, false, true, true);
            // Edits the carrier's first gene on pair 0, side 0, in place, making it the A allele.
            Allele a = carrier.Homologs[0][0].Genes[0];
            a.Dominance = 100; a.Silent = false;
            ulong locus = a.Locus;
            // Each of the other three copies gets a Clone of A with dominance lowered to 60. The
            // clone replaces that copy's allele at the locus or, if the copy has none, goes in
            // first.
            foreach (var (g, h) in new[] { (carrier, 1), (sire, 0), (sire, 1) })
            {
                var genes = g.Homologs[h][0].Genes;
                int i = genes.FindIndex(x => x.Locus == locus);
                Allele b = a.Clone();
                b.Dominance = 60;
                if (i >= 0) genes[i] = b; else genes.Insert(0, b);
            }
            // The locus is returned so callers can cross on it and look it up.
            return locus;
        }

        [Fact]
        public void AMonohybridTestCrossSplitsHalfAndHalf()
        {
            ulong locus = TestCross(out var carrier, out var sire);
            // With no point mutations and no unequal crossovers, every offspring should fall into
            // an expected class.
            var cfg = new MutationConfig { LambdaPpm = 0, UnequalPer10kGametes = 0 };
            var cross = GenCross.Start(carrier, sire, 0, locus, 400, 1, cfg, false);
            Assert.Null(cross.Why);
            // The three dominance-60 copies share letter B, so the cross expects classes AB and BB
            // at a half each, the classic 1:1 test cross.
            Assert.Equal(new[] { "A", "B", "B", "B" }, cross.ParentLetter);
            Assert.Equal(new[] { "AB", "BB" }, cross.Classes.ToArray());
            Assert.Equal(new[] { 0.5, 0.5 }, cross.Expected);
            // The first step of 250 leaves 150 to go, so the second must stop at 400 instead of
            // running all 250.
            cross.Step(250);
            cross.Step(250);                          // a run broken across steps stops at N
            Assert.True(cross.Finished);
            Assert.Equal(400, cross.Done);
            Assert.Equal(0, cross.Mutant + cross.Unexpected);
            Assert.Equal(400, cross.Observed.Sum());
            // Two classes give one degree of freedom. A p above 0.001 is loose enough for a fair
            // 1:1 sample of 400 to pass almost every time.
            double chi = cross.ChiSquare(out int df, out double p);
            Assert.Equal(1, df);
            Assert.True(p > 0.001, "chi-square " + chi + " p " + p);
            Assert.Contains("consistent with Mendel", cross.Report(null));
        }

        [Fact]
        public void ACrossNeedsACarrierAndASire()
        {
            ulong locus = TestCross(out var carrier, out var sire);
            // Passing the parents swapped, a pair of 20 past the 0 to 19 range, and a locus
            // neither parent has each give their own refusal message.
            Assert.Equal("the carrier must be XX and the sire XY", GenCross.Start(sire, carrier, 0, locus, 10, 1, null, false).Why);
            Assert.Equal("pick a locus", GenCross.Start(carrier, sire, 20, locus, 10, 1, null, false).Why);
            Assert.Equal("neither parent carries this locus", GenCross.Start(carrier, sire, 0, 12345UL, 10, 1, null, false).Why);
        }

        [Fact]
        public void TheAlleleTableReadsTheCrossLocus()
        {
            TestCross(out var carrier, out _);
            // The map covers all 20 pairs. Its totals must be consistent: every allele is counted,
            // every locus is either paired or single, and every paired locus is either het or hom.
            GenMap m = GenMap.Build(carrier);
            Assert.Equal(20, m.Pairs.Length);
            Assert.Equal(carrier.AlleleCount, m.Alleles);
            Assert.Equal(m.Loci, m.Paired + m.One);
            Assert.Equal(m.Paired, m.Het + m.Hom);
            GenCell c = m.Pairs[0].First(x => x.Locus == carrier.Homologs[0][0].Genes[0].Locus);
            // The rigged locus is heterozygous: the carrier's side 0 holds A and side 1 holds the
            // dominance-60 clone.
            Assert.Equal(GenCell.ZYG_HET, c.Zyg);
            Assert.Equal(GenCell.EXP_DOMINANT, c.EM);     // 100 against 60: a gap of 32 or more masks
            Assert.Equal(GenCell.EXP_MASKED, c.EP);
            Assert.Contains("heterozygosity", GenText.Summary(null, m, null, null, null));
        }

        [Fact]
        public void KinshipAndThePedigreeFollowTheBirths()
        {
            DiploidGenome a = Founders.Build(XX, false, true, true), b = Founders.Build(XY, false, true, true);
            // Both children come from the same parents with no point mutations, so they are full
            // siblings.
            var cfg = new MutationConfig { LambdaPpm = 0 };
            DiploidGenome c1 = Breeding.Breed(a, b, 1, cfg).Child, c2 = Breeding.Breed(a, b, 2, cfg).Child;
            var pop = GenPopulation.FromSeeds(new string[0], "test");
            foreach (var g in new[] { a, b, c1, c2 }) pop.AddSandbox(g, "test");
            // These are standard kinship coefficients. Self kinship is (1 + F) / 2, which is 0.5
            // when F is 0; unrelated founders give 0; parent and child give 0.25.
            Assert.Equal(0.5, pop.Kinship(a.Id, a.Id));
            Assert.Equal(0.0, pop.Kinship(a.Id, b.Id));
            Assert.Equal(0.25, pop.Kinship(a.Id, c1.Id));
            Assert.Equal(0.25, pop.Kinship(c1.Id, c2.Id));   // full siblings of unrelated founders
            // The parents are unrelated, so the child is not inbred.
            Assert.Equal(0.0, pop.InbreedingOf(c1.Id));
            // c1's family shows a as carrier, only c2 as full sibling (c1 itself excluded), and a
            // maternal line rooted at a, one generation up. a's children are listed in the order
            // they were added.
            GenFamily f = GenFamily.Of(pop, c1.Id);
            Assert.Equal(a.Id, f.Carrier);
            Assert.Equal(new[] { c2.Id }, f.FullSibs.ToArray());
            Assert.Equal(a.Id, f.MatriRoot);
            Assert.Equal(1, f.MatriDepth);
            Assert.Equal(new[] { c1.Id, c2.Id }, GenFamily.Of(pop, a.Id).Children.ToArray());
        }

        [Fact]
        public void ABirthSaysWhichCopyEachGeneCameFrom()
        {
            DiploidGenome carrier = Founders.Build(XX, false, true, true), sire = Founders.Build(XY, false, true, true);
            // A birth with no mutations and no unequal crossovers, so every child gene must match
            // a parental copy exactly.
            GenBreed b = GenBreed.Run(carrier, sire, 7, new MutationConfig { LambdaPpm = 0, UnequalPer10kGametes = 0 }, true);
            Assert.True(b.V.Ok, b.V.Text);
            Assert.Equal(0, b.Mutations);
            Assert.True(b.Crossovers > 0);
            // Side 0 comes from the carrier and side 1 from the sire. For pairs 0 to 18, each
            // gene's origin names which copy of that parent gave it, and that copy must hold an
            // allele in the same state at the same locus.
            for (int side = 0; side < 2; side++)
            {
                DiploidGenome parent = side == 0 ? carrier : sire;
                for (int p = 0; p < 19; p++)
                {
                    Chromosome kid = b.Child.Homologs[side][p];
                    for (int i = 0; kid != null && i < kid.Genes.Count; i++)
                    {
                        byte o = b.Origin[side][p][i];
                        Assert.InRange(o, GenBreed.FROM_M, GenBreed.FROM_P);
                        Allele src = parent.Homologs[o][p].Genes.FirstOrDefault(x => x.Locus == kid.Genes[i].Locus);
                        Assert.True(src != null && GenText.SameState(src, kid.Genes[i]), "pair " + p + " gene " + i + " is not from copy " + o);
                    }
                }
            }
        }

        [Fact]
        public void ASeedIsItsOwnHexOrItsHash()
        {
            // A hex seed is trimmed and lowercased to itself, other text becomes its SHA-256 hex,
            // and blank text gives null.
            Assert.Equal(XY, GenPopulation.SeedHex(" " + XY.ToUpperInvariant() + " "));
            Assert.Equal(EvoVale.Sha256Hex("aurora-7"), GenPopulation.SeedHex("aurora-7"));
            Assert.Null(GenPopulation.SeedHex("  "));
            // Four seed lives, each with a genome. AddSeed of an id already present returns the
            // existing life instead of adding a duplicate.
            var pop = GenPopulation.FromSeeds(EvoVale.GoldenSeeds().Take(4).ToList(), "seeds");
            Assert.Equal(4, pop.Lives.Count);
            Assert.All(pop.Lives, l => { Assert.Equal(GenKind.Seed, l.Kind); Assert.True(l.HasGenome); });
            Assert.Same(pop.Lives[0], pop.AddSeed(pop.Lives[0].Id));
        }

        [Fact]
        public void MutateChangesACopyAndCompareFindsIt()
        {
            DiploidGenome g = Founders.Build(XX, false, true, true);
            string before = Breeding.GenomeHash(g);
            // Two point mutations go onto a copy that keeps the original's id. The original's hash
            // stays unchanged.
            GenMutate m = GenMutate.Run(g, GeneOp.Point, 2, 1, 400, false, null);
            Assert.Null(m.Why);
            Assert.Equal(2, m.Record.Mutations.Count);
            Assert.Equal(before, Breeding.GenomeHash(g));        // the original is untouched
            Assert.Equal(g.Id, m.Copy.Id);
            Assert.NotEmpty(m.Diff);
            // Point mutations neither add nor remove loci, so every diff entry is a change, and
            // COMPARE finds every locus shared with none on only one side.
            Assert.All(m.Diff, d => Assert.StartsWith("CHANGED", d.What));
            GenCompare c = GenCompare.Run(g, m.Copy, null, 50);
            Assert.Equal(c.LociA, c.Shared);
            Assert.Equal(0, c.OnlyA + c.OnlyB);
            Assert.InRange(c.Same1 + c.Same0, 1, 2);
            // One or two changed copies lower identity below 1 without dropping it under 0.9.
            Assert.InRange(c.Identity, 0.9, 0.99999);
            Assert.Equal(-1, c.Kinship);                        // neither is in a population
            // Founder is not a mutation COMPARE accepts, and 21 is past the 20 cap; each is
            // refused with a message.
            Assert.Equal("pick POINT, SWITCH, DUP, CUT or JUMP", GenMutate.Run(g, GeneOp.Founder, 1, 1, 1, false, null).Why);
            Assert.Equal("1..20 mutations (lambda tops out at 20)", GenMutate.Run(g, GeneOp.Point, 21, 1, 1, false, null).Why);
        }

        [Fact]
        public void TheStatisticsAreTheStandardOnes()
        {
            // The 5% critical values of chi-square at 1 and 2 degrees of freedom must give p 0.05
            // to six places, and a statistic of 0 gives p 1.
            Assert.Equal(0.05, GenStats.ChiSqP(3.841458820694124, 1), 6);
            Assert.Equal(0.05, GenStats.ChiSqP(5.991464547107979, 2), 6);
            Assert.Equal(1.0, GenStats.ChiSqP(0, 3));
            // Poisson P(k; λ) = λ^k e^-λ / k!, so P(0; 1) = e^-1 and P(2; 3) = 9/2 e^-3 = 4.5
            // e^-3. With λ 0, P(0) is 1.
            Assert.Equal(Math.Exp(-1), GenStats.PoissonP(0, 1), 12);
            Assert.Equal(4.5 * Math.Exp(-3), GenStats.PoissonP(2, 3), 12);
            Assert.Equal(1.0, GenStats.PoissonP(0, 0));
        }

        [Fact]
        public void TheCheckpointScanFindsValesNewestFirst()
        {
            // A unique temp root per test, removed in finally whether or not the asserts pass.
            string root = Path.Combine(Path.GetTempPath(), "b007-" + Guid.NewGuid().ToString("N"));
            try
            {
                foreach (var d in new[] { "run-a/island-1", "run-a/island-2/state", "run-b" })
                {
                    Directory.CreateDirectory(Path.Combine(root, d));
                    File.WriteAllText(Path.Combine(root, d, "vale.json"), "{}");
                }
                // Directory times are set after the files are written, because writing a file
                // inside a folder would update its time. run-a is dated now and run-b a day older,
                // so run-a's vales must come first.
                Directory.SetLastWriteTimeUtc(Path.Combine(root, "run-a"), DateTime.UtcNow);
                Directory.SetLastWriteTimeUtc(Path.Combine(root, "run-b"), DateTime.UtcNow.AddDays(-1));
                // Scan returns forward-slash paths, so the root is normalised the same way before
                // its length is cut off each result.
                var found = GenCheckpoints.Scan(root, 48).Select(p => p.Substring(root.Replace('\\', '/').Length + 1)).ToArray();
                Assert.Equal(new[] { "run-a/island-1", "run-a/island-2/state", "run-b" }, found);
                // A checkpoint kept in a "state" folder takes its parent folder's name.
                Assert.Equal("run-a/island-2", GenPopulation.CheckpointName(Path.Combine(root, "run-a", "island-2", "state")));
                // A root that does not exist yields an empty scan rather than an error.
                Assert.Empty(GenCheckpoints.Scan(Path.Combine(root, "none"), 48));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ACheckpointSavedAndLoadedIsTheSameVale()
        {
            string root = Path.Combine(Path.GetTempPath(), "b007-" + Guid.NewGuid().ToString("N"));
            try
            {
                string content = Path.Combine(root, "content"), dir = Path.Combine(root, "logs", "lab-1");
                // Founds a four-resident vale from the golden seeds and steps it 30 ticks before
                // saving.
                EvoHome home = EvoVale.Load(content, "vale");
                ValeShared v = EvoVale.Found(home, EvoVale.GoldenSeeds().Take(4).ToList(), 4, "sgwhc", "test", EvoFounders.Mind);
                for (int i = 0; i < 30; i++) ValeShared.Step(v, 1);
                EvoVale.SaveCheckpoint(v, dir, "vale", 4, "a test");
                // a larger earlier run's residents past the count are deleted, up to the first gap
                foreach (int k in new[] { 4, 5, 7 }) File.WriteAllText(Path.Combine(dir, "resident-" + k + ".json"), "stale");
                // Saving over stale residents 4, 5 and 7 removes 4 and 5 but keeps 7, because the
                // sweep stops at the missing 6.
                EvoVale.SaveCheckpoint(v, dir, "vale", 4, "a test");
                Assert.False(File.Exists(Path.Combine(dir, "resident-4.json")) || File.Exists(Path.Combine(dir, "resident-5.json")));
                Assert.True(File.Exists(Path.Combine(dir, "resident-7.json")));

                // A load must give back the saved scale, deed, tick, and residents' seeds and
                // state hashes, in order.
                ValeShared back = EvoVale.LoadCheckpoint(dir, content, out EvoHome h2, out int scale, out string why);
                Assert.NotNull(back);
                Assert.Null(why);
                Assert.Equal(4, scale);
                Assert.Equal("vale", h2.Deed);
                Assert.Equal(v.Tick, back.Tick);
                Assert.Equal(v.Residents.Select(r => r.GenomeSeed), back.Residents.Select(r => r.GenomeSeed));
                Assert.Equal(v.Residents.Select(r => r.HashState()), back.Residents.Select(r => r.HashState()));
                // The population read from the same folder shows all four residents alive.
                var pop = GenPopulation.FromCheckpoint(dir, out string pwhy);
                Assert.Null(pwhy);
                Assert.Equal(4, pop.Lives.Count(l => l.Alive));

                // Removing one resident file makes the load fail, with a message naming the file
                // and the count meta.txt gives.
                File.Delete(Path.Combine(dir, "resident-1.json"));
                Assert.Null(EvoVale.LoadCheckpoint(dir, content, out _, out _, out why));
                Assert.Equal("checkpoint incomplete: resident-1.json is missing (meta.txt counts 4)", why);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
