namespace Buddies.Evolution.Organism
{
    // ---------------------------------------------------------------------
    //  Runtime state of the bodily form: its scars and growth bookkeeping,
    //  kept off the allele.
    // ---------------------------------------------------------------------
    public sealed class FormScarRec
    {
        public int Part, U, V;
        public double Size, Left;
        public long Born;
        /// <summary>
        /// -1 means not yet healed.
        /// </summary>
        public long Healed = -1;
    }

    public sealed class FormLife
    {
        public double Missed;                      // growth missed while underfed
        public int Wounds;
        public int Merged;
        public FormPhen Phen;
        public FormReport Report;

        // the largest size reached; the elder sag strips from it
        public double Peak = 0.5;

        public readonly System.Collections.Generic.List<FormScarRec> Scars = new System.Collections.Generic.List<FormScarRec>(17);
        public readonly ContestLife Contest = new ContestLife();
    }
}
