namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Backed by byte, so gene operations fit in a single byte.
    /// </summary>
    public enum GeneOp : byte
    {
        Founder, Point, Switch, Dup, Cut, Jump, UnequalDup, UnequalLoss, Routine,
        // The lab's names for the duplication (007 EvoLab.GenHome; GenBreed marks the copy's
        // locus, NewLocus, under MUTATED_LOC); declared last, so a Dup still prints as "Dup".
        Duplicate = Dup,
        MUTATED_LOC = Dup,
    }

    public enum GenomeStored
    {
        Absent, Current, Older, Newer, Damaged,
        // Callers' names for Absent: no genome text at all (013 ArchiveStore.7 calls a present
        // value that is not a text Missing; 007 GenLifeline gives a Malformed one no note, unlike
        // a Damaged one). Declared last, so the first names still print.
        Missing = Absent,
        Malformed = Absent,
    }

    /// <summary>
    /// Backed by byte; X and Y sit beside the autosome kind.
    /// </summary>
    public enum ChromKind : byte { Autosome, X, Y }

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting a member renumbers
    /// every member after it.
    /// </summary>
    public enum GeneType
    {
        HalfLife,
        Reaction,
        Emitter,
        Receptor,
        BrainLobe,
        BrainTract,
        Instinct,
        Organ,
        InitialConcentration,
        Appearance,
        Effector,
        Differentiator,
        Ratchet,
        Diffusible,
        Stimulus,
        Drive,
        Act,
        Mhc,
        MindLobe,
        MindTract,
        Reflex,
        SleepInstinct,
        Detector,
        Voice,
        Form,
        Chemical,
        Variator,
        Switch,
        Nociceptor,
        Nature,
        Colony,
        Routine,
        Material,
        // Names other files use for the half-life gene.
        Chemistry = HalfLife,
        Env = HalfLife,
        Chem = HalfLife,
    }

    /// <summary>
    /// Holds the two alleles found at one aligned position, one in A and one in B.
    /// </summary>
    public struct AlignedPos
    {
        public Allele A;
        public Allele B;
    }

    public interface IBirthWitness
    {
        /// <summary>
        /// Takes the litter count; TryWitness then takes a per-child index q and reports through
        /// its bool result whether it produced a child genome.
        /// </summary>
        void CompileBegun(ValeShared v, Sim carrier, Sim sire, int litter);
        bool TryWitness(ValeShared v, Sim carrier, Sim sire, int q, out DiploidGenome child);
    }
}
