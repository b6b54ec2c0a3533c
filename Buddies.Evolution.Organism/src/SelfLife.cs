using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>The animal's account of its own behaviour: the places it has been, what each
    /// of its actions led to, what it remembers. A structure beside the body.</summary>
    public sealed class SelfLife
    {
        // Episodic ring.
        public int A;
        public float[] E;
        public float[] RingF = new float[64];
        /// <summary>
        /// All four slots start at -1, so an unused slot can be told apart from act 0.
        /// </summary>
        public int[] RingA = new int[] { -1, -1, -1, -1 };
        public int RingN;

        // Novelty / surprise.
        public float Surprise;
        // Per-act value running means.
        public int[] ActN;
        public double[] ActRelief;
        public float[] Avg = new float[4];
        /// <summary>
        /// Fixed at 17 counters; any place index used with it must lie in 0..16.
        /// </summary>
        public int[] PlaceN = new int[17];
        public double LastDT;
        /// <summary>
        /// LastDT is only meaningful once this is true, because 0 is a valid stored value.
        /// </summary>
        public bool HasDT;
        // Episodic trace: the running mean of motivation over a fixed environment-time window.
        public float[] Trace = new float[64];
        public int TraceN;
        public int TraceAccN;
        public double TraceAcc;
        /// <summary>
        /// Defaults to 256, the environment-time window that each Trace entry averages over.
        /// </summary>
        public int TraceEvery = 256;
        public byte[] Cells = new byte[8];
        public float[] FeatBuf = new float[16];
        /// <summary>
        /// Both memory lists start empty rather than null, so readers can iterate them without a
        /// check.
        /// </summary>
        public List<AutoMemory> Short = new List<AutoMemory>();
        public List<AutoMemory> Autobio = new List<AutoMemory>();
        public int Consolidated;
        public int Forgotten;
        public float Zero;
        public SelfReport Report;
    }
}
