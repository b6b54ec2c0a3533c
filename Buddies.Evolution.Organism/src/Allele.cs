/*
 * Holds a diploid genome as two sets of PAIRS chromosomes, each chromosome an ordered list of
 * alleles that wrap a gene record, and provides deep copies at every level.
 * DiploidGenome.DeepClone calls Chromosome.DeepClone, which calls Allele.Clone, which calls
 * CopyGene. Mutating a clone's chromosome lists, alleles, genes, headers or the arrays copied in
 * CopyGene therefore leaves the source untouched. Sex and allele counts are computed on demand
 * from the homolog arrays, and Find locates alleles by locus across both sets.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// One gene slot on a chromosome: placement fields plus the Gene it carries, with Degree and
    /// Dominance starting at 128 unless set.
    /// </summary>
    public sealed class Allele
    {
        public ulong Locus;
        public int Slot;
        public int Degree = 128;
        public bool Silent;
        public int Dominance = 128;
        public int OriginGen;
        public GeneOp OriginOp;
        public Gene Gene;

        /// <summary>
        /// Copies the scalar fields directly and the gene through CopyGene, so the clone's Gene is
        /// a separate object, or null when this allele has none.
        /// </summary>
        public Allele Clone()
        {
            return new Allele { Locus = Locus, Slot = Slot, Degree = Degree, Silent = Silent,
                                Dominance = Dominance, OriginGen = OriginGen, OriginOp = OriginOp,
                                Gene = CopyGene(Gene) };
        }

        /// <summary>
        /// Builds a new Gene field by field. Every array it holds (In, Out, SvRule, Learn, Vals and
        /// the header's Stages) gets a fresh array, while the remaining fields are assigned as they
        /// are. A field added to Gene or GeneHeader must be added here too, or clones will drop it.
        /// </summary>
        public static Gene CopyGene(Gene g)
        {
            if (g == null) return null;
            // A gene with no header takes GeneHeader.Mk(null, 0) as its template, so the copy has
            // a non-null Header even when the source does not.
            var h = g.Header ?? GeneHeader.Mk(null, 0);
            // A null Stages array becomes { "*" } in the copy rather than staying null.
            var hc = new GeneHeader {
                Stages = h.Stages == null ? new[] { "*" } : (string[])h.Stages.Clone(),
                Sex = h.Sex, Organ = h.Organ, MutPoint = h.MutPoint, MutDup = h.MutDup,
                MutCut = h.MutCut, HasCis = h.HasCis, Cis = h.Cis, Scope = h.Scope, Module = h.Module,
            };
            var c = new Gene
            {
                Type = g.Type, Header = hc,
                Hid = g.Hid, HidEarly = g.HidEarly, Chem = g.Chem, HalfLife = g.HalfLife, Value = g.Value,
                In = CopyPairs(g.In), Out = CopyPairs(g.Out), Rate = g.Rate, Enz = g.Enz, Locus = g.Locus,
                Mode = g.Mode, Gain = g.Gain, Threshold = g.Threshold, FlagReset = g.FlagReset,
                FlagInvert = g.FlagInvert, FlagClear = g.FlagClear, Nominal = g.Nominal, Reduces = g.Reduces,
                LobeId = g.LobeId, W = g.W, H = g.H, Wta = g.Wta,
                SvRule = g.SvRule == null ? null : (SvStep[])g.SvRule.Clone(),
                Src = g.Src, Dst = g.Dst, Kind = g.Kind, FanIn = g.FanIn, Plastic = g.Plastic, Lobe = g.Lobe,
                Cell = g.Cell, Action = g.Action, Amount = g.Amount, Id = g.Id,
                LifeForce = g.LifeForce, AtpDamage = g.AtpDamage, ClockRate = g.ClockRate, Part = g.Part,
                Hue = g.Hue, Pose = g.Pose, Tf = g.Tf, Budget = g.Budget, Dial = g.Dial, Grad = g.Grad,
                OutChem = g.OutChem, Dir = g.Dir, Stim = g.Stim, Vary = g.Vary,
                Verdict = g.Verdict, Inst = g.Inst, LKind = g.LKind, Role = g.Role,
                PosX = g.PosX, PosY = g.PosY, PosZ = g.PosZ, Parent = g.Parent, BornGen = g.BornGen,
                SrcInst = g.SrcInst, DstInst = g.DstInst, Init = g.Init,
                Learn = g.Learn == null ? null : (int[])g.Learn.Clone(),
                Vals = g.Vals == null ? null : (int[])g.Vals.Clone(),
            };
            return c;
        }

        /// <summary>
        /// Copies a jagged array two levels deep: the outer array and each inner array are new, and
        /// null inner entries stay null, so {{1,2}, null} becomes a distinct {{1,2}, null}.
        /// </summary>
        private static int[][] CopyPairs(int[][] p)
        {
            if (p == null) return null;
            var r = new int[p.Length][];
            for (var i = 0; i < p.Length; i++) r[i] = p[i] == null ? null : (int[])p[i].Clone();
            return r;
        }
    }

    public sealed class Chromosome
    {
        public ChromKind Kind;
        public List<Allele> Genes = new List<Allele>();

        public Chromosome() { }
        public Chromosome(ChromKind kind) { Kind = kind; }

        /// <summary>
        /// Presets capacity to the source count and clones each allele in order, so indexes match
        /// between source and copy.
        /// </summary>
        public Chromosome DeepClone()
        {
            var c = new Chromosome(Kind);
            c.Genes.Capacity = Genes.Count;
            for (var i = 0; i < Genes.Count; i++) c.Genes.Add(Genes[i].Clone());
            return c;
        }
    }

    /// <summary>
    /// The first index of Homologs is the set (MATERNAL 0 or PATERNAL 1) and the second is the
    /// pair, 0 to PAIRS-1, with SEX_PAIR as the last pair index. Any chromosome slot may be null,
    /// and every member here skips null slots.
    /// </summary>
    public sealed class DiploidGenome
    {
        public const int VERSION = 30;
        public const int VERSION_BODY = 31;
        public const int VERSION_MIND = 32;
        public const int VERSION_FORM = 34;
        public const string SPECIES = "Vivarium-B";
        public const int EDITION = 3;
        public const int PAIRS = 20;
        public const int AUTOSOMES = 19;
        public const int SEX_PAIR = 19;
        public const int MAX_ORGANELLES = 8;
        public const int MATERNAL = 0;
        public const int PATERNAL = 1;

        public string Id = "";
        public readonly Chromosome[][] Homologs = { new Chromosome[PAIRS], new Chromosome[PAIRS] };
        public readonly List<byte[]> Organelles = new List<byte[]>();
        public int Generation;
        public BirthRecord Birth;
        public bool Body;
        public bool Mind;
        public bool Form;

        /// <summary>
        /// True when either homolog at SEX_PAIR is a Y. A genome with both sex slots null reads as
        /// not XY, so Sex reports "F".
        /// </summary>
        public bool IsXY
        {
            get
            {
                for (var s = 0; s < 2; s++)
                {
                    var h = Homologs[s][SEX_PAIR];
                    if (h != null && h.Kind == ChromKind.Y) return true;
                }
                return false;
            }
        }
        public string Sex { get { return IsXY ? "M" : "F"; } }
        /// <summary>
        /// Sums allele counts over every non-null chromosome in both sets; an empty genome gives 0.
        /// </summary>
        public int AlleleCount
        {
            get
            {
                var n = 0;
                for (var s = 0; s < 2; s++)
                    for (var p = 0; p < PAIRS; p++)
                        if (Homologs[s][p] != null) n += Homologs[s][p].Genes.Count;
                return n;
            }
        }

        /// <summary>
        /// Copies the scalar fields and the Birth reference as they are, rebuilds each chromosome
        /// with Chromosome.DeepClone while keeping null slots null, and clones each organelle byte
        /// array.
        /// </summary>
        public DiploidGenome DeepClone()
        {
            var d = new DiploidGenome { Id = Id, Generation = Generation, Birth = Birth,
                                        Body = Body, Mind = Mind, Form = Form };
            for (var s = 0; s < 2; s++)
                for (var p = 0; p < PAIRS; p++)
                    d.Homologs[s][p] = Homologs[s][p] == null ? null : Homologs[s][p].DeepClone();
            for (var i = 0; i < Organelles.Count; i++) d.Organelles.Add((byte[])Organelles[i].Clone());
            return d;
        }

        /// <summary>
        /// Returns one {set, pair, allele index} triple per allele whose Locus matches, ordered by
        /// set, then pair, then position. Duplicate loci each give their own triple, and an empty
        /// list means no match.
        /// </summary>
        public List<int[]> Find(ulong locus)
        {
            var r = new List<int[]>();
            for (var s = 0; s < 2; s++)
                for (var p = 0; p < PAIRS; p++)
                {
                    var c = Homologs[s][p];
                    if (c == null) continue;
                    for (var ai = 0; ai < c.Genes.Count; ai++)
                        if (c.Genes[ai].Locus == locus) r.Add(new[] { s, p, ai });
                }
            return r;
        }
    }
}
