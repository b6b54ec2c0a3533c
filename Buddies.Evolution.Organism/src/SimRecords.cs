namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// One logged life milestone: {t, kind, note}.
    /// </summary>
    public sealed class LifeLogEntry
    {
        /// <summary>
        /// Bio-clock value when the entry was written, so entries in one log are ordered by
        /// bio-tick.
        /// </summary>
        public long T;            // Clocks.Bio at the event
        public string Kind;       // e.g. lifeEvent | death | milestone
        public string Note;
    }

    /// <summary>
    /// The world-motility pose. X/Y normalized 0..1; Facing is +1 right /
    /// -1 left.
    /// </summary>
    public sealed class Pose
    {
        /// <summary>
        /// Starts at the centre of the normalized 0..1 plane.
        /// </summary>
        public double X = 0.5;
        public double Y = 0.5;
        /// <summary>
        /// Only the sign is meant to be read: +1 faces right, -1 faces left.
        /// </summary>
        public int Facing = 1; // +1 = right, -1 = left
    }

    /// <summary>
    /// The clocks: Bio advances once per bio-tick; Brain advances once per
    /// brain-tick; Render is per-frame.
    /// </summary>
    public sealed class Clocks
    {
        public long Bio;
        public long Brain;
        public long Render;
    }

    /// <summary>
    /// A grown lobe node {id, w, h, hid, rule, src, dst}: W*H cells.
    /// </summary>
    public sealed class DevLobe
    {
        public string Id;
        public int W;
        /// <summary>
        /// Defaults to 1 so that a lobe given only W still has W cells, not zero.
        /// </summary>
        public int H = 1;
        public int Hid;
        /// <summary>
        /// Emission program for this lobe, run by SvRule.
        /// </summary>
        public SvStep[] Rule;
        public string Src;
        public string Dst;
    }

    /// <summary>One action-log entry: {t, hid, what, detail}.</summary>
    public sealed class DevLogEntry
    {
        public long T;
        public int Hid;
        public string What;
        public string Detail;
    }

    /// <summary>
    /// One message token in flight on a ring lobe: {tok, ttl, kin}.
    /// </summary>
    public sealed class RingEntry
    {
        public int Tok;
        public int Ttl;
        public int Kin;
    }

    /// <summary>
    /// One stored experience {t, sig, act, val, imp, st, pr}; St/Pr = -1
    /// stand for null until they are filled in.
    /// </summary>
    public sealed class Episode
    {
        public long T;
        public double[] Sig;
        public int Act;
        public double Val;
        public double Imp;
        /// <summary>
        /// Int rather than nullable, so -1 is the only "not yet known" marker. Check for -1 before
        /// using either field as a state index.
        /// </summary>
        public int St = -1; // resulting state, -1 = null
        public int Pr = -1; // state just before, -1 = null
    }

    /// <summary>
    /// One recall result {val, act, strength}.
    /// </summary>
    public sealed class Recall
    {
        public double Val;
        public int Act;
        public double Strength;
    }

    /// <summary>
    /// One attention choice {kind, idx, sal}.
    /// </summary>
    public sealed class Attend
    {
        /// <summary>
        /// Says whether Idx points into the object list or the episode list.
        /// </summary>
        public int Kind; // object or episode
        public int Idx;  // object index / episode index
        public double Sal;
    }
}
