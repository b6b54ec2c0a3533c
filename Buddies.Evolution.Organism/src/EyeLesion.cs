namespace Buddies.Evolution.Organism
{
    // Lesion bits: each removes one piece of the eye's machinery to see what
    // functions without it. Bits combine freely; Parse reads comma-separated
    // names. Zero means every bit off, every region live.
    public static class EyeLesion
    {
        public const long SENSE_STATE   = 1L << 0;           // no world state read
        public const long TOP_DOWN      = 1L << 1;           // Ep/Em/predicted off
        public const long FEATURE_BAG   = 1L << 2;           // feat-sim over bags → one-hot identity
        public const long CODES_SHUFFLED = 1L << 3;          // encoder fixed random instead of learning
        public const long CODES_DENSE   = 1L << 4;           // dense codes instead of sparse
        public const long WS_UNLIMITED  = 1L << 5;           // no capacity cap
        public const long WS_RANDOM     = 1L << 6;           // winners chosen by coin, not score
        public const long CONTROL_FROZEN = 1L << 7;          // control off: store only
        public const long MONITOR_CLAMP = 1L << 8;           // every link trusted; falsify off
        public const long REALITY_OFF   = 1L << 9;           // detach prediction from reality
        public const long GAMMA0        = 1L << 10;          // shallow targets only
        public const long BELIEF_CUT    = 1L << 11;          // learner can't count past the window
        public const long SCHEMA_CLAMP  = 1L << 12;          // schema-eligible goes to strongest
        public const long FORESIGHT0    = 1L << 13;          // effect votes off, trust 0
        public const long EFFERENCE     = 1L << 14;          // re-landing off
        public const long NOCI_CENTRAL  = 1L << 15;          // central pain driver off
        public const long NOCI_REFLEX   = 1L << 16;          // direct pain→reaction off
        public const long BCAST_WORDS   = 1L << 17;
        public const long BCAST_PLANNER = 1L << 18;
        public const long BCAST_EPISODIC = 1L << 19;
        public const long BCAST_SELF    = 1L << 20;
        public const long IMPRINT       = 1L << 21;          // one-shot commit→store→control arc off

        /// <summary>
        /// Twenty-two names map to bits 0 through 21; a new lesion needs both a constant and a name
        /// at the matching index.
        /// </summary>
        public static readonly string[] NAMES = { "sense-state", "top-down", "feature-bag",
            "codes-shuffled", "codes-dense", "ws-unlimited", "ws-random", "control-frozen",
            "monitor-clamp", "reality-off", "gamma0", "belief-cut", "schema-clamp",
            "foresight0", "efference", "noci-central", "noci-reflex",
            "bcast-words", "bcast-planner", "bcast-episodic", "bcast-self", "imprint" };

        public static long Parse(string s)
        {
            // Null or empty input yields zero, so every region stays live.
            if(string.IsNullOrEmpty(s)) return 0;
            long m = 0;
            // Unknown or misspelled names are skipped without error; duplicates just set the same
            // bit again.
            foreach(string w in s.Split(','))
            {
                // The bit for a name is its index in NAMES, so NAMES must stay in the same order
                // as the constants above; inserting a name shifts every later bit.
                int i = System.Array.IndexOf(NAMES, w.Trim());
                // For example "top-down, gamma0" gives (1 << 1) | (1 << 10) = 1026; names are
                // trimmed, so spaces around commas are allowed.
                if(i >= 0) m |= 1L << i;
            }
            return m;
        }
    }
}
