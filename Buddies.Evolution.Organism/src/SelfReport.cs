namespace Buddies.Evolution.Organism
{
    /// <summary>The self-life findings for the guards and the demo, rebuilt every
    /// slow tick.</summary>
    public sealed class SelfReport
    {
        /// <summary>
        /// Starts at -1, which marks a report that has not been built yet.
        /// </summary>
        public long Bio = -1;
        public bool Valid;

        // What its best act did over its whole life (running means).
        public int GoodAtAct = -1;              // best act id
        public int GoodAtCount;                 // chosen since the start
        public float GoodAtRelief;              // running mean of its relief

        // Where it belongs.
        public int BelongsCell = -1, BelongsLandmark = -1;
        public string LovesSeed;
        public float LovesBond;
        public bool LovesKin;
        public float LovesKinship;              // genome similarity with that kin, in [0, 1]
        public bool BelongsHome;
        public int BelongsCount;                // events placed there
        public int PlaceTotal;

        // What it is afraid of.
        public float AfraidValence;
        public string AfraidRival;
        public int AfraidRivalFear;
        public int AfraidKind = -1;
        /// <summary>
        /// The array keeps its 5 slots for life; only the first TopN hold events, and slots past
        /// TopN may still hold older entries.
        /// </summary>
        public readonly AutoMemory[] Top = new AutoMemory[5]; // the 5 most consequential events
        public int TopN;                        // slots of Top in use

        // Novelty / surprise.
        public float Surprise, SurpriseTotal;
        public float SurpriseEnergy, SurpriseWater, SurprisePain; // per body variable
        /// <summary>
        /// KnowAct, KnowFeature, KnowDelta and KnowOwn are parallel and 8 long, and KnowN counts
        /// the valid entries.
        /// </summary>
        public readonly int[] KnowAct = new int[8], KnowFeature = new int[8];
        public readonly float[] KnowDelta = new float[8], KnowOwn = new float[8];

        // Episodic memory: the running mean of motivation over a fixed window of environment
        // time.
        public readonly float[] Trace = new float[64];
        public int TraceN;
        public int TraceEvery;
        public int KnowN;

        // Per-act summary.
        public int Acts;
        /// <summary>
        /// ActId, ActCount and ActMeanRelief are parallel, 64 long, and filled up to Acts. Because
        /// they are readonly, a rebuild overwrites their contents instead of replacing the arrays.
        /// </summary>
        public readonly int[] ActId = new int[64];
        public readonly int[] ActCount = new int[64];
        public readonly float[] ActMeanRelief = new float[64];
        public readonly byte[] Cells = new byte[8];

        public int Consolidated;
        public int Forgotten;
        public int AutobioCount;
        public int ShortCount;
    }
}
