using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The third edition's chromosomes: the twelve build autosomes keep their places, the body,
    /// mind and world blocks file their genes onto the chromosome of their system, and the sex
    /// pair is the twentieth. A form's duplicated chemical or organ gene becomes a new entry of
    /// its own in the evolvable ranges.
    /// </summary>
    public static class Edition3
    {
        public const int N = 20, SEX = 19;

        public static readonly string[] NAMES =
        {
            "1 metabolism core", "2 nutrients + digestion", "3 endocrine + blood", "4 rhythm + water",
            "5 brain + hormones", "6 tracts + defence", "7 learning + repair", "8 immunity + frame",
            "9 the felt world + skin", "10 body plan + senses", "11 pattern + the outside", "12 life + the world's acts",
            "13 the mind's eye", "14 acts + routines", "15 colony", "16 nature",
            "17 teeth + claws", "18 voice + signals", "19 the young", "X / Y",
        };

        /// <summary>The system (chromosome) an organ's genes live on; -1 for an organ that has none.</summary>
        public static int SystemOfOrgan(int organ)
        {
            switch (organ)
            {
                case ORG.BRAIN: return 4;
                case ORG.CELLS: return 0;
                case ORG.COMPILE: return 11;
                case ORG.GUT: case ORG.LIVER: case ORG.FAT: return 1;
                case ORG.HEART: case ORG.LUNGS: return 2;
                case ORG.KIDNEYS: return 3;
                case ORG.MUSCLE: case ORG.BONES: return 7;
                case ORG.IMMUNE: return 5;
                case ORG.SKIN: return 8;
                case ORG.LINK_GLANDS: return 11;
                case ORG.ADRENALS: case ORG.PITUITARY: return 4;
                case ORG.SENSES: return 9;
                case B22Ids.ORGAN_STOMACH: case B22Ids.ORGAN_MOUTH: case B22Ids.ORGAN_COLON: return 1;
                case B22Ids.ORGAN_PANCREAS: case B22Ids.ORGAN_THYROID: return 4;
                case B22Ids.ORGAN_BLADDER: return 3;
                case B22Ids.ORGAN_BLOOD: return 2;
                case B22Ids.ORGAN_SPLEEN: case B22Ids.ORGAN_MARROW: case B22Ids.ORGAN_THYMUS: return 5;
                case B22Ids.ORGAN_PINEAL: return 3;
                case B22Ids.ORGAN_NERVES: case B22Ids.ORGAN_EARS: case B22Ids.ORGAN_NOSE: case B22Ids.ORGAN_TONGUE: case B22Ids.ORGAN_BALANCE: return 9;
                case B22Ids.ORGAN_JOINTS: return 7;
                case B22Ids.ORGAN_COAT: case B22Ids.ORGAN_SCENT_GLANDS: case B22Ids.ORGAN_GLOW: return 8;
                case B22Ids.ORGAN_NURTURE_GLAND: return 18;
                case B22Ids.ORGAN_WEAPONS: return 16;
                case B22Ids.ORGAN_VOICE_BOX: return 17;
                default: return -1;
            }
        }

        /// <summary>
        /// The thirteen working chromosomes into the twenty: each build autosome keeps its number,
        /// the sex chromosome goes to X / Y, and every allele parked on chromosome 0 with a target
        /// moves to its target, in order.
        /// </summary>
        public static Chromosome[] Rehome(Chromosome[] chroms, Dictionary<ulong, int> targets)
        {
            var o = new Chromosome[N];
            for (int c = 0; c < N; c++) o[c] = new Chromosome(ChromKind.Autosome);
            for (int c = 0; c < 12 && c < chroms.Length; c++)
            {
                Chromosome src = chroms[c];
                if (src == null) continue;
                foreach (Allele a in src.Genes)
                {
                    int t;
                    if (c == 0 && targets != null && targets.TryGetValue(a.Locus, out t) && t >= 0 && t < SEX) o[t].Genes.Add(a);
                    else o[c].Genes.Add(a);
                }
            }
            if (chroms.Length > 12 && chroms[12] != null)
            {
                o[SEX].Kind = chroms[12].Kind;
                o[SEX].Genes.AddRange(chroms[12].Genes);
            }
            return o;
        }

        /// <summary>
        /// A form's duplicated chemical or organ gene takes the first id of its evolvable range
        /// that neither gamete uses, so the copy can evolve into a chemical or organ of its own;
        /// with the range full it stays a plain copy.
        /// </summary>
        public static void NewEntry(Chromosome[][] gam, Allele dup, MutationRecord rec)
        {
            Gene g = dup.Gene;
            if (g.Type == GeneType.Chemical && g.Vals != null && g.Vals.Length > OpenGenes.C_ID)
            {
                int id = Free(gam, B22Ids.CHEM_EVOLVABLE_FIRST, B22Ids.CHEM_EVOLVABLE_LAST, x => x.Type == GeneType.Chemical && x.Vals != null && x.Vals.Length > OpenGenes.C_ID ? x.Vals[OpenGenes.C_ID] : -1);
                if (id < 0) return;
                rec.Field = "new chemical"; rec.Before = g.Vals[OpenGenes.C_ID]; rec.After = id;
                g.Vals = (int[])g.Vals.Clone();
                g.Vals[OpenGenes.C_ID] = id;
            }
            else if (g.Type == GeneType.Organ)
            {
                int id = Free(gam, B22Ids.ORGAN_EVOLVABLE_FIRST, B22Ids.ORGAN_EVOLVABLE_LAST, x => x.Type == GeneType.Organ ? x.Id : -1);
                if (id < 0) return;
                rec.Field = "new organ"; rec.Before = g.Id; rec.After = id;
                g.Id = id;
            }
        }

        static int Free(Chromosome[][] gam, int lo, int hi, System.Func<Gene, int> idOf)
        {
            var used = new bool[hi - lo + 1];
            foreach (Chromosome[] side in gam)
                if (side != null)
                    foreach (Chromosome c in side)
                        if (c != null)
                            foreach (Allele a in c.Genes)
                            {
                                int id = idOf(a.Gene);
                                if (id >= lo && id <= hi) used[id - lo] = true;
                            }
            for (int i = 0; i < used.Length; i++) if (!used[i]) return lo + i;
            return -1;
        }
    }
}
