using Bv = Buddies.Evolution.Organism;

namespace Buddies.PeldeMex {
    /// <summary>One way two flat genomes differ, positionally.</summary>
    public sealed class GenDiff {
        public int Homolog, Pair;
        public ulong Locus;
        public int Slot;
        public string What;            // gained / lost / <field>
        public Bv.Allele Before, After;

        public override string ToString() {
            // Homolog 0 prints as maternal, and any other value prints as paternal.
            return (Homolog == 0 ? "maternal " : "paternal ") + GenText.Chrom(Pair) + " slot " + Slot + "  " + What;
        }
    }
}
