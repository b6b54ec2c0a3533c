namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// One plant of the wilds. Stage 0..4 grows from seed to fruiting; 5 is dormant. Grow runs
    /// to 1000 a stage, Water and Hp are 0..255, ages are in eco rounds.
    /// </summary>
    public sealed class Flora
    {
        public int Id;
        /// <summary>The family, a FloraFam code 0..3.</summary>
        public int Fam;
        public int Stage;
        public int Grow;
        public int Water;
        public int Hp;
        /// <summary>Rounds in a row spent below the wilt line.</summary>
        public int Dry;
        public int Age;
        public int Life;
        public int Pollen;
        /// <summary>Trample hits this round, turned into damage by the flora round.</summary>
        public int Trample;
        /// <summary>Rounds since the last drop.</summary>
        public int FruitT;
        /// <summary>Rounds spent dormant.</summary>
        public int Dorm;
        public double X, Y;
        public long Born;
        /// <summary>The genome seed of whoever planted it, "curator", or "" for the world.</summary>
        public string By = "";
        /// <summary>Its planter has seen it sprout.</summary>
        public bool Seen;
        /// <summary>What ended it (a WildCause); -1 while unset.</summary>
        public int Cause = -1;

        // The wild web's share: the genome, pollen received, and the N and E it holds.
        public WildGenome Gen;
        public WildGenome PollenGen;
        public int N, E;
    }
}
