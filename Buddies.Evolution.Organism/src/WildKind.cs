namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// One wild kind: its id, class (0 plant, 1 small animal, 2 predator, 3 decomposer), names,
    /// chromosome and neuron counts, the loci it carries with their founder values, its old
    /// family or species number (-1 for none), and how many start in a new web.
    /// </summary>
    public sealed class WildKind
    {
        public int Id;
        public int Class;
        public string Key;
        public string Name;
        public int Chroms;
        public int Neurons;
        public int[] Loci;
        public int[] Founder;
        public int B18 = -1;
        public int Start;

        /// <summary>
        /// The founder value at a locus; 0 for a locus the kind does not carry, as a genome
        /// reads a locus with no copies.
        /// </summary>
        public int FounderOf(int locus)
        {
            if (Loci == null || Founder == null) return 0;
            for (int i = 0; i < Loci.Length && i < Founder.Length; i++)
                if (Loci[i] == locus) return Founder[i];
            return 0;
        }
    }
}
