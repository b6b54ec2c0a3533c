using System.Collections.Generic;
using System.Diagnostics;
using Bv = Buddies.Evolution.Organism;

namespace Buddies.PeldeMex {
    /// <summary>One birth, and where every part of the child came from. Each gamete
    /// carries its starting strand and its switch points. Walking a locus in physical
    /// order under those switches says which strand it was copied from. 0 = the maternal
    /// homolog, 1 = the paternal one, 2 = a locus the parent does not carry. The flag
    /// 4 marks a gene touched by a recorded mutation.</summary>
    public sealed class GenBreed {
        public const byte FROM_M = 0, FROM_P = 1, FROM_NEW = 2, MUTATED = 4;

        public Bv.DiploidGenome Carrier, Sire, Child;
        public Bv.BirthRecord Record;
        public ulong Nonce;
        public GenViability V;
        public double BreedMs;

        /// origin[side][pair][pos in child] as above.
        /// side 0 = the carrier's gamete, 1 = the sire's.
        public byte[][][] Origin;
        public int Crossovers;
        public int Mutations;

        public static GenBreed Run(Bv.DiploidGenome carrier, Bv.DiploidGenome sire,
                                   ulong nonce, Bv.MutationConfig cfg, bool check) {
            var r = new GenBreed { Carrier = carrier, Sire = sire, Nonce = nonce };
            var sw = Stopwatch.StartNew();
            var res = Bv.Breeding.Breed(carrier, sire, nonce, cfg);
            r.BreedMs  = sw.Elapsed.TotalMilliseconds;
            r.Child    = res.Child;
            r.Record   = res.Record;
            r.Mutations = res.Record.Mutations.Count;
            // Every gamete is assumed to have 20 pairs of switch-point arrays; a null array counts
            // as no crossovers.
            for (int s = 0; s < 2; s++)
                for (int p = 0; p < 20; p++)
                    r.Crossovers += (res.Record.Gametes[s].Points[p] ?? new int[0]).Length;

            // Side 0 is built from the carrier and side 1 from the sire, matching the homolog
            // index in the child.
            r.Origin = new[] {
                OriginOf(carrier, r.Child, 0, res.Record),
                OriginOf(sire,    r.Child, 1, res.Record),
            };
            // A child is checked only when asked, so V stays null otherwise.
            if (check) r.V = GenViability.Check(r.Child);
            return r;
        }

        /// <summary>Where each gene of the child came from, for one parent and one side.
        /// The parent's two homologs are aligned. The gamete's start strand and switch
        /// points then give the strand at every aligned position. A child locus missing
        /// from the alignment is new. Genes at loci named by a recorded mutation on this
        /// side are flagged afterwards.</summary>
        public static byte[][] OriginOf(Bv.DiploidGenome parent, Bv.DiploidGenome child, int side,
                                        Bv.BirthRecord rec) {
            var g = rec.Gametes[side];
            // Every pair gets an array, empty when the child lacks that homolog, so the indexing
            // stays valid for all 20 pairs.
            var o = new byte[20][];
            bool xy = parent.IsXY;
            for (int p = 0; p < 20; p++) {
                var kid = child.Homologs[side][p];
                int n = kid != null ? kid.Genes.Count : 0;
                o[p] = new byte[n];
                if (n == 0) continue;

                // Pair 19 is taken as the sex pair. Its homologs in an XY parent differ, so
                // aligning positions would be meaningless.
                if (p == 19 && xy) {
                    // The sex pair of an XY parent is not aligned: every gene takes the
                    // gamete's start strand.
                    for (int i = 0; i < n; i++) o[p][i] = g.Start[p];
                    continue;
                }

                var al = Bv.Meiosis.Align(parent.Homologs[0][p].Genes, parent.Homologs[1][p].Genes);
                var at = new Dictionary<ulong, int>();   // locus -> position in the walk
                for (int i = 0; i < al.Count; i++) {
                    var a = al[i].A ?? al[i].B;
                    // When a locus occurs twice in the alignment, the first position is kept.
                    if (!at.ContainsKey(a.Locus)) at[a.Locus] = i;
                }
                var pts = g.Points[p] ?? new int[0];
                for (int i = 0; i < n; i++) {
                    int idx;
                    if (!at.TryGetValue(kid.Genes[i].Locus, out idx)) { o[p][i] = FROM_NEW; continue; }
                    int side2 = g.Start[p];
                    // Start 0 with switches at 3 and 7 gives strand 0 at positions 0 to 2, strand
                    // 1 from 3 to 6, and strand 0 from 7 on.
                    foreach (int s in pts) if (s <= idx) side2 ^= 1;   // each switch at or before the position flips the strand
                    o[p][i] = (byte)side2;
                }
            }

            // A child gene at the locus of a mutation on this side is flagged, and so is
            // one at the new locus of a moved gene.
            foreach (var m in rec.Mutations) {
                // Mutations on the other side, or on a pair out of range, belong to the other
                // gamete's origin and are skipped.
                if (m.Side != side || m.Pair < 0 || m.Pair >= 20) continue;
                var kid = child.Homologs[side][m.Pair];
                if (kid == null) continue;
                for (int i = 0; i < kid.Genes.Count; i++)
                    if (kid.Genes[i].Locus == m.Locus || (m.Op == Bv.GeneOp.MUTATED_LOC && kid.Genes[i].Locus == m.NewLocus))
                        o[m.Pair][i] |= MUTATED;
            }
            return o;
        }
    }
}
