namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The birth, as a gamete and the mutation step see it: it rides in one of these rather than
    /// as nine more parameters on
    /// <see cref="Meiosis.Gamete(DiploidGenome, int, GeneRng, BirthContext, GameteRecord)"/>. It
    /// holds the two parents' content hashes and the nonce (what the birth's random stream is
    /// seeded from), the child's generation, and the <i>rules</i> in force.
    ///
    /// <para>
    /// The rules are kept per <i>side</i> (index 0 the carrier, 1 the sire); a side left unset
    /// falls back to <see cref="Cfg"/>, the record's own config. Birth <b>and</b> mutation read it.
    /// </para>
    /// </summary>
    internal sealed class BirthContext
    {
        /// <summary>
        /// Index 0 is the carrier's config and 1 the sire's; a null entry makes CfgOf fall back to
        /// Cfg.
        /// </summary>
        public MutationConfig[] Side = new MutationConfig[2];

        public byte[] CarrierHash;

        public byte[] SireHash;

        public ulong Nonce;

        public int Generation;

        public MutationConfig Cfg;

        // The carrier's format flags: the child takes the carrier's format.
        public bool Body;
        public bool Mind;
        public bool Form;

        /// <summary>A side's config, falling back to the record's for anything unset.</summary>
        public MutationConfig CfgOf(int side) => side >= 0 && side < 2 && Side[side] != null ? Side[side] : Cfg;

        /// <summary>The copy-mistake seed for one locus of one side's gamete
        /// (see <see cref="GeneticsHash.CopyLocus"/>).</summary>
        public ulong CopyLocus(string label, ulong parentLocus, int a, int b, int c) =>
            GeneticsHash.CopyLocus(label, CarrierHash, SireHash, Nonce, parentLocus, a, b, c);
    }
}
