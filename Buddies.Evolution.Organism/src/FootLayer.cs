using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Navigation layer beside the world: reusable buffers for routing walkers over the ground.
    /// </summary>
    public sealed class FootLayer {
        internal int SN;
        /// <summary>
        /// These start as empty arrays rather than null, so reading Length before the first fill
        /// gives zero.
        /// </summary>
        internal double[] SX = new double[0], SY = new double[0], SR = new double[0];
        internal string[] SName = new string[0];
        /// <summary>
        /// N, WN and HN count the entries in use; array lengths are only capacity and may be
        /// larger.
        /// </summary>
        internal int N, WN, HN;
        /// <summary>
        /// X, Y, R, P and Src are parallel arrays indexed together, so any resize must grow all
        /// five to the same length.
        /// </summary>
        internal double[] X = new double[32], Y = new double[32], R = new double[32], P = new double[32];
        internal int[] Src = new int[32];
        /// <summary>Smoothing pass buffers (reused): A=previous, B=current path point.</summary>
        internal double[] WAX = new double[32], WAY = new double[32], WBX = new double[32], WBY = new double[32];
        internal double[] WR = new double[32], WP = new double[32]; internal int[] WSrc = new int[32];
        /// <summary>Hazard buffers (reused).</summary>
        internal double[] HX = new double[8], HY = new double[8], HR = new double[8];
        internal int[] HS0 = new int[8], HS1 = new int[8];
        internal double[] SigW = new double[0];
        /// <summary>
        /// Starting at -1 keeps these apart from any real count, including zero.
        /// </summary>
        internal int SigWN = -1, SigGround = -1;
        internal byte[] Nav, NavBase; internal long NavStamp; internal bool NavDirty = true;
        /// <summary>Reusable corridor-query output.</summary>
        internal double[] SigX = new double[32], SigY = new double[32], SigP = new double[32];
        internal int SigN = -1; internal bool[] Arrived = new bool[0];
        /// <summary>
        /// The field is readonly, so the one list is kept and reused rather than replaced.
        /// </summary>
        internal readonly List<KeyValuePair<Sim, string>> Unstuck = new List<KeyValuePair<Sim, string>>();
        /// <summary>Body radius for goal + clearance.</summary>
        public double BuddyR = 1.0;
        /// <summary>Max iterations of the deflection march.</summary>
        public int DeflectPasses = 4;
    }
}
