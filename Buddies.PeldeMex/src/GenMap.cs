using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;

namespace Buddies.PeldeMex
{
    /// <summary>One gene position of one homologous pair: the allele (or absence) on each homolog.</summary>
    public sealed class GenCell
    {
        // zygosity: heterozygous, homozygous, or carried on one homolog only
        public const byte ZYG_HET = 0, ZYG_HOM = 1, ZYG_ONE = 2;
        // the ON/OFF state at a gene when the genome is read with ITS OWN
        // dominance (0 = the absent side of a one-homolog spot):
        public const byte EXP_NONE = 0, EXP_SILENT = 1, EXP_MASKED = 2, EXP_ALONE = 3, EXP_DOMINANT = 4,
                          EXP_MERGED = 5, EXP_BOTH = 6;

        public int Pair, Pos;
        public Allele M, P;
        public GeneType Type;
        public int Slot;
        public ulong Locus;
        public byte Zyg;     // ZYG_*
        public byte EM, EP;  // EXP_* — this gene on the maternal / paternal homolog at THIS body
        public bool Kernel;
        public bool Copy;
        public bool Link;

        public Allele Of(int side) { return side == 0 ? M : P; }
        public byte ExpOf(int side) { return side == 0 ? EM : EP; }

        // index into each homolog's gene list (-1 where that side has no allele)
        public int IM = -1, IP = -1;
    }

    /// <summary>
    /// One genome read as a table: for each of the 20 homologous pairs, the aligned
    /// gene positions of its two homologs, with counts of what they carry and express.
    /// </summary>
    public sealed class GenMap
    {
        public DiploidGenome G;              // the genome this table is built for
        public readonly List<GenCell>[] Pairs = new List<GenCell>[20];
        public int MaxLen;
        public int Alleles;           // alleles on both homologs
        public int MaternalN, PaternalN;
        public int Expressed = -1;      // genes that read ON in this body (its own dominance)
        public int Loci, Paired, Het, Hom, One;
        public int Silent, Masked;        // carrier-only; covered / masked in THIS body
        public int KernelLoci, LinkLoci, CopyLoci, Mutated;
        /// <summary>
        /// Starts at 255 so the first kernel allele sets the minimum; with no kernel alleles it
        /// stays 255.
        /// </summary>
        public int KernelDegMin = 255;    // the degree range and sum
        public int KernelDegMax, KernelDegSum, KernelAlleles;   // over the kernel alleles
        public double Heterozygosity { get { return Paired > 0 ? (double)Het / Paired : 0; } }

        public GenCell At(int pair, int pos)
        {
            if (pair < 0 || pair >= Pairs.Length || Pairs[pair] == null) return null;
            List<GenCell> l = Pairs[pair];
            return pos < 0 || pos >= l.Count ? null : l[pos];
        }

        public static GenMap Build(DiploidGenome g)
        {
            GenMap m = new GenMap { G = g };
            for (int k = 0; k < 20; k++)
            {
                List<GenCell> cells = new List<GenCell>();
                m.Pairs[k] = cells;
                if (g == null) continue;
                Chromosome cs0 = g.Homologs[0][k], cs1 = g.Homologs[1][k];
                List<Allele> g0 = cs0 != null ? cs0.Genes : null;
                List<Allele> g1 = cs1 != null ? cs1.Genes : null;
                // Maps each allele to its index in its homolog, so a cell can point back to the
                // raw gene lists.
                Dictionary<Allele, int> i0 = new Dictionary<Allele, int>();
                Dictionary<Allele, int> i1 = new Dictionary<Allele, int>();
                if (g0 != null) for (int i = 0; i < g0.Count; i++) i0[g0[i]] = i;
                if (g1 != null) for (int i = 0; i < g1.Count; i++) i1[g1[i]] = i;
                List<AlignedPos> al = Meiosis.Align(g0, g1);
                for (int pos = 0; pos < al.Count; pos++)
                {
                    GenCell c = new GenCell { Pair = k, Pos = pos, M = al[pos].A, P = al[pos].B };
                    int h;
                    if (c.M != null && i0.TryGetValue(c.M, out h)) c.IM = h;
                    if (c.P != null && i1.TryGetValue(c.P, out h)) c.IP = h;
                    // At least one side is always present in an aligned position, so repA is never
                    // null.
                    Allele repA = c.M != null ? c.M : c.P;
                    c.Type = repA.Gene != null ? repA.Gene.Type : default(GeneType);
                    c.Slot = repA.Slot;
                    c.Locus = repA.Locus;
                    // Any locus outside the founder template counts as a copy, and copies are
                    // never kernel even in a kernel slot.
                    c.Copy = !GenomeTemplate.IsFounderLocus(c.Locus);
                    c.Kernel = !c.Copy && GenomeTemplate.IsKernelSlot(c.Slot);
                    c.Link = c.Slot >= 261 && c.Slot <= 287;
                    Classify(c);
                    cells.Add(c);
                    m.Loci++;
                    if (c.M != null) { m.Alleles++; m.MaternalN++; Count(m, c, c.M, c.EM); }
                    if (c.P != null) { m.Alleles++; m.PaternalN++; Count(m, c, c.P, c.EP); }
                    // A paired locus that is not homozygous counts as heterozygous; a locus with
                    // one side only counts toward One.
                    if (c.M != null && c.P != null) { m.Paired++; if (c.Zyg == GenCell.ZYG_HOM) m.Hom++; else m.Het++; }
                    else m.One++;
                    if (c.Kernel) m.KernelLoci++;
                    if (c.Link) m.LinkLoci++;
                    if (c.Copy) m.CopyLoci++;
                }
                if (cells.Count > m.MaxLen) m.MaxLen = cells.Count;
            }
            if (g != null)
                try { m.Expressed = GeneExpression.CountExpressed(g); }
                catch (Exception) { m.Expressed = -1; }
            return m;
        }

        private static void Count(GenMap m, GenCell c, Allele a, byte e)
        {
            if (a.Silent) m.Silent++;
            if (e == GenCell.EXP_MASKED) m.Masked++;
            if (a.OriginOp != default(GeneOp)) m.Mutated++;
            if (c.Kernel)
            {
                m.KernelAlleles++;
                m.KernelDegSum += a.Degree;
                if (a.Degree < m.KernelDegMin) m.KernelDegMin = a.Degree;
                if (a.Degree > m.KernelDegMax) m.KernelDegMax = a.Degree;
            }
        }

        /// <summary>
        /// The reading of one locus: its zygosity, and the ON/OFF state of each side read
        /// with the genome’s own dominance. A silent allele stays silent; a lone live allele
        /// is expressed alone; of two live ones, a dominance gap of 32 or more masks the
        /// weaker; otherwise same-shaped genes merge, and different ones are both expressed.
        /// </summary>
        public static void Classify(GenCell c)
        {
            Allele a = c.M, b = c.P;
            c.Zyg = a != null && b != null ? (GenText.SameState(a, b) ? GenCell.ZYG_HOM : GenCell.ZYG_HET) : GenCell.ZYG_ONE;
            bool la = a != null && !a.Silent;
            bool lb = b != null && !b.Silent;
            c.EM = a == null ? GenCell.EXP_NONE : GenCell.EXP_SILENT;
            c.EP = b == null ? GenCell.EXP_NONE : GenCell.EXP_SILENT;
            // Both sides silent, or absent, leave each side as SILENT or NONE.
            if (!la && !lb) return;
            if (la && !lb) { c.EM = GenCell.EXP_ALONE; return; }
            if (lb && !la) { c.EP = GenCell.EXP_ALONE; return; }
            // both live: the dominance gate — one wins by pair dominance
            int d = a.Dominance - b.Dominance;
            // A gap of 32 or more either way masks the weaker side. For example, dominance 100
            // against 68 gives d = 32, so the maternal side dominates; 100 against 69 falls
            // through to merge or both.
            if (d >= 32) { c.EM = GenCell.EXP_DOMINANT; c.EP = GenCell.EXP_MASKED; return; }
            if (-d >= 32) { c.EP = GenCell.EXP_DOMINANT; c.EM = GenCell.EXP_MASKED; return; }
            if (GeneExpression.SameShape(a.Gene, b.Gene)) { c.EM = c.EP = GenCell.EXP_MERGED; return; }
            c.EM = c.EP = GenCell.EXP_BOTH;
        }
    }

}
