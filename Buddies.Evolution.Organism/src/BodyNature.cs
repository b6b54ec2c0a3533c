using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The nature gene.  It is a block of seven values: hunt style, cache
    /// style, favourite critter, favourite plant, memory, colour and order.
    /// The block is founded from the seed, mutated one value at a time,
    /// clamped to its range where it is read, and applied to a mind's
    /// nature and taste.
    /// </summary>
    public static class BodyNature
    {
        public const int V_HUNT = 0, V_CACHE = 1, V_FAV_SPECIES = 2, V_FAV_FAM = 3,
                         V_MEM = 4, V_COLOUR = 5, V_ORDER = 6, V_LEN = 7;
        // the mutation record names the moved value by these
        public static readonly string[] FIELDS = {
            "hunt", "cache", "favourite critter", "favourite plant", "memory",
            "colour", "order"
        };

        // The inclusive range of each value.
        private static readonly int[] HI = { 3, 1, 15, 15, 12, 2, 1 };
        private static readonly int[] LO = { 0, 0, 0, 0, 6, 0, 0 };

        /// <summary>A missing slot is its low default; an out-of-range
        /// value is clamped where it is READ, never repaired in the file.</summary>
        public static int[] Sanitize(int[] v)
        {
            int[] a = new int[V_LEN];
            for (int i = 0; i < V_LEN; i++)
            {
                // A null block, or one shorter than seven values, gets the low bound of each
                // missing slot, for example memory 6.
                int x = v != null && i < v.Length ? v[i] : LO[i];
                if (x < LO[i] || x > HI[i])
                {
                    // Clamping is reported to the trace every time, because the stored value is
                    // never changed.
                    MindTrace.Hit(null, "Nature value " + i + " held at its range (" + x + ")");
                    x = x < LO[i] ? LO[i] : HI[i];
                }
                a[i] = x;
            }
            return a;
        }

        /// <summary>Whether both genes carry values.</summary>
        public static bool SameShape(Gene a, Gene b)
        {
            return a.Vals != null && b.Vals != null;
        }

        /// <summary>Merges two blocks.  The result is the first block,
        /// sanitized, with memory averaged against the second.</summary>
        public static int[] Merge(int[] b, int[] o)
        {
            // With no first block the second is copied unsanitized, so the result may be out of
            // range or short.
            if (b == null) return o != null ? (int[])o.Clone() : null;
            int[] m = Sanitize(b);
            // A second block that is too short leaves the sanitized first block unmerged.
            if (o == null || o.Length < V_LEN) return m;
            // The sanitized first memory value is averaged against the second block's value.
            m[V_MEM] = GeneExpression.Avg(m[V_MEM], o[V_MEM]);
            return m;
        }

        /// <summary>Moves one randomly picked value to any other value in
        /// its range.</summary>
        internal static void Point(Allele a, GeneRng rng, MutationRecord rec)
        {
            Gene g = a.Gene;
            g.Vals = Sanitize(g.Vals);
            int[] v = g.Vals;
            int i = rng.Below(V_LEN), was = v[i];
            // n is the number of values the slot can take: memory 6..12 has n = 7.
            int n = HI[i] - LO[i] + 1;
            if (n < 2) { rec.Field = "none"; return; }
            // Choosing from n - 1 values and stepping over the current value makes sure the value
            // always changes. For example, with was = 1 and pick = 1, to becomes 2.
            int pick = rng.Below(n - 1);
            int to = LO[i] + pick;
            if (to >= was) to += 1;
            v[i] = to;
            rec.Field = FIELDS[i];
            rec.Before = was;
            rec.After = to;
        }

        public static string Text(int[] v)
        {
            v = Sanitize(v);
            return "nature: a " + HuntStyle.KEYS[v[V_HUNT]] + ", a " + CacheStyle.KEYS[v[V_CACHE]]
                 + ", favourites " + v[V_FAV_SPECIES] + " / " + v[V_FAV_FAM] + ", memory " + v[V_MEM]
                 + ", taste " + v[V_COLOUR] + (v[V_ORDER] == 0 ? " tidy" : " eclectic");
        }

        /// <summary>Adds the founder's nature gene.  The values are taken from
        /// the nature and the taste that the seed itself yields.</summary>
        internal static void Founders(FounderBlock b, ref int slot)
        {
            Nature n = Nature.OfSeedHash(b.SeedHex);
            Taste t = Taste.OfSeed(b.SeedHex);
            int[] v = { n.Hunt, n.Cache, n.FavSpeciesPick, n.FavFamPick,
                        n.MemCap, t.Colour,
                        t.Order == 0 ? 0 : 1 };
            b.AddTo(slot++, 15, new Gene { Type = GeneType.Nature,
                                           Vals = Sanitize(v),
                                           Header = BodyTrack.Hdr(0) }, false);
        }

        /// <summary>The sim's live nature, sanitized, or null when the genome
        /// carries no nature gene.</summary>
        public static int[] Of(Sim sim)
        {
            Genome g = sim != null ? sim.Genome : null;
            if (g == null || g.Genes == null) return null;
            for (int i = 0; i < g.Genes.Count; i++)
                if (g.Genes[i].Type == GeneType.Nature)
                    return Sanitize(g.Genes[i].Vals);
            return null;
        }

        /// <summary>Writes the hunt, cache, memory and favourite values into a
        /// mind's nature.</summary>
        internal static void Apply(Nature n, int[] v)
        {
            n.Hunt = v[V_HUNT];
            n.Cache = v[V_CACHE];
            n.MemCap = v[V_MEM];
            n.FavSpeciesPick = v[V_FAV_SPECIES];
            n.FavFamPick = v[V_FAV_FAM];
            // The favourites are set from the two pick values after they have been written.
            Nature.Favourites(n);
        }

        internal static void ApplyTaste(Sim sim, int[] v)
        {
            // Once a taste has been cached, later calls leave it alone, even with different
            // values.
            if (sim.TasteCache != null) return;     // first cast wins
            Taste t = Taste.OfSeed(sim.GenomeSeed);
            t.Colour = v[V_COLOUR];
            t.Order = v[V_ORDER] == 0 ? 0 : 1;
            sim.TasteCache = t;
        }
    }
}
