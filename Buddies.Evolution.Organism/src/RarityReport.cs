namespace Buddies.Evolution.Organism
{
    /// <summary>How rare a form is: its tier and score under the frozen model, the traits that
    /// make it rare, and the newest mutation in its form genes.</summary>
    public sealed class RarityReport
    {
        public bool Valid;
        public int Tier;
        public string Name;
        public double Score;
        /// <summary>The score in ExactBoundary fixed point.</summary>
        public long ScoreQ;
        public int Novel;
        public int Version;
        public int MutatedAlleles;
        public int NewestGen = -1;
        public int NewestOp = -1;
        /// <summary>The trait values the model scores (RarityTraits.N of them).</summary>
        public readonly int[] Vals = new int[RarityTraits.N];
        public readonly string[] Top = new string[3];
        public readonly double[] TopBits = new double[3];
        public FormReport Scratch;
    }
}
