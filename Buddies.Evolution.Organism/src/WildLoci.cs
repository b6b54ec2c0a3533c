namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// What the wild loci mean where a reading is banded, and how each locus rides and
    /// mutates. Loci 0..15 are shared, 16..31 a plant's, 32..55 an animal's, 56..79 its brain,
    /// 80..83 a decomposer's; eight loci ride each chromosome.
    /// </summary>
    public static class WildLoci
    {
        /// <summary>
        /// The organ each plant toxin kind (the top two bits of locus 15) strikes: gut, liver,
        /// brain, heart, as WorldTrack's plant-toxin chemicals are named.
        /// </summary>
        public static readonly int[] TOX_TARGETS = { ORG.GUT, ORG.LIVER, ORG.BRAIN, ORG.HEART };

        /// <summary>The chromosome a locus rides, before the kind's own count folds it.</summary>
        public static int ChromOf(int locus) { return locus < 0 ? 0 : locus >> 3; }

        /// <summary>
        /// How far a founder's value is spread either way: the mutation rate a little, the brain
        /// weights most.
        /// </summary>
        public static int Spread(int locus)
        {
            if (locus == 0) return 4;
            if (locus >= 56 && locus < 80) return 12;
            return 8;
        }

        /// <summary>
        /// The largest step of a point mutation: the mutation rate creeps, the banded loci jump,
        /// the brain weights range widest.
        /// </summary>
        public static int Step(int locus)
        {
            if (locus == 0) return 4;
            if (locus == 25 || locus == 27 || locus == 24 || locus == 44 || locus == 45) return 16;
            if (locus >= 56 && locus < 80) return 24;
            return 12;
        }

        /// <summary>
        /// Locus 27, how a plant is pollinated: 0 it selfs (below 64), 1 the wind (to 159),
        /// 2 the animals. Any but selfing makes it sexual.
        /// </summary>
        public static int Pollination(int x) { return x < 64 ? 0 : x < 160 ? 1 : 2; }

        /// <summary>
        /// Locus 24, a medicine plant's kind: 0 eases pain, 1 (128 and up) heals.
        /// </summary>
        public static int MedKind(int x) { return x >= 128 ? 1 : 0; }

        /// <summary>
        /// Locus 45, where an animal lives: 0 on the ground (below 64), 1 among the plants (to
        /// 191), 2 by the water.
        /// </summary>
        public static int Habitat(int x) { return x < 64 ? 0 : x < 192 ? 1 : 2; }

        /// <summary>
        /// Locus 25, how a plant's seed travels, one band of 64 each: 0 it drops, 1 the wind,
        /// 2 it clings to a coat, 3 it passes through an eater.
        /// </summary>
        public static int Disperse(int x) { return x < 0 ? 0 : x > 255 ? 3 : x >> 6; }
    }
}
