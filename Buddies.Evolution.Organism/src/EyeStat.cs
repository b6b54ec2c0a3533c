/*
 * Holds one life's counters and sample buffers as public fields, which nothing here reads. Reset
 * returns every public field to the values of a newly built instance.
 */
namespace Buddies.Evolution.Organism
{
    // This life's native counters (mirror only, never decides).
    public sealed class EyeStat
    {
        public long Awake, SenseActive, SenseCarried, Occluded, FilledIn;
        public long WsLive, WsOverK, WsEntries, WsChanges;
        public long MonVerified, MonInspect;
        public long BelUpdates, BelBlocked;
        public long WayLearned, WayCopied;
        public long CtrlImpasse, CtrlEpisodes, CtrlOrdered, CtrlCommits, CtrlNonImpasseQueries;
        public long SchPredicted, SchCorrect, SchSameCorrect, SchBoosts;
        public long ForeVotes, ForeFlips;
        public long NociActive, NociInWs;
        public long SelfCancelled;
        public long Seeks, SeekArrived;
        public long CodeRecomputed;
        public long HandInWs;
        public double SenseErrSum, ConfSum;
        public int VerN, CtrlOrderN;
        /// <summary>
        /// VerConf, VerWrong and VerBand each hold 512 entries, so one index can address all three.
        /// </summary>
        public float[] VerConf = new float[512];
        public byte[] VerWrong = new byte[512];
        public byte[] VerBand = new byte[512];
        public int[] CtrlOrder = new int[64];

        // back to a fresh instance's values, field by field
        public void Reset()
        {
            var fresh = new EyeStat();
            // Array fields take the fresh instance's arrays by reference, so references held
            // elsewhere to the old arrays stop tracking this object.
            foreach(System.Reflection.FieldInfo f in typeof(EyeStat).GetFields())
                f.SetValue(this, f.GetValue(fresh));
        }
    }
}
