
namespace Buddies.Evolution.Organism
{
    // The eye's life state. Parameters live in EyeParams (shared across lives);
    // mutable life state lives HERE, in the buddy. Floats/Ints/Scalars/ScalarsF
    // list the blocks that make up a checkpoint.
    public sealed class EyeLife
    {
        public const int NS = 4, NF = 16, NG = 3;        // slots, feature kinds, bins
        public const int UNITS = 512, KC = 16, KC_DENSE = 256;
        /// <summary>
        /// Rounds up to whole 16-unit blocks: (512 + 15) / 16 = 32.
        /// </summary>
        public const int BLOCKS = (UNITS + 15) / 16;
        public const int N_CAND = 12, K_MAX = 12, NMX = 8;
        public const int BEL_ROWS = 64, CELLS = 16, N_CLS = 8, NSX = 24, MEM = 32;

        // -- transient dynamics --
        public int K;                                    // working-set size
        public float Ignite, Refract;
        public int TopDwell;                             // episodes the class has held
        public float SchErr, SchAcc;                     // smoothed errkeep/correct
        public int CtrlDwell;                            // commands held (refire inhibition)
        public int CtrlDigits;                           // compressed answer
        public int CtrlTtl;                              // episodes the digits have survived
        public float CtrlConf;
        public float CtrlMemV, CtrlBelV;                 // tournament weights (voices, not levels)
        public int A;                                    // fill-in counter
        public float[] ActErr;                           // per-step learner error
        public float[] Fore;                             // per-step ∫Δconf dt
        public float Pain, Trust;                        // interoception state
        public int RoutStep, RoutRep;                    // settling state machine
        public float WayCredit;
        public int HistT, WatchHash, WatchN;             // history window
        public int WayHow, WaySerial;
        public long WayT;
        public string WayFrom, WayWords;
        public long Lesion;
        public float WordPull;
        public int CandN;
        /// <summary>
        /// Builds an array with every entry -1, the empty marker for the bundle bank, chain and
        /// history.
        /// </summary>
        private static int[] Neg(int n) { var a = new int[n]; for(int i = 0; i < n; i++) a[i] = -1; return a; }
        /// <summary>
        /// Each call tests one bit; a mask of several bits is true if any of them is set.
        /// </summary>
        public bool Lesioned(long bit) { return (Lesion & bit) != 0; }

        /// <summary>
        /// The order of this list is the checkpoint layout, so reordering, adding or removing an
        /// entry changes how saved lives line up with the fields.
        /// </summary>
        public float[][] Floats()
        {
            // Every array here must already be allocated; they are all sized by the initializers
            // below and never replaced in this class.
            return new[] { In, R, Ep, Em, SlotErr, SlotDist, SlotX, SlotY, G, CodeAt, Worth, Conf, MonW,
                FirstX, First, Cand, Boost, WsVal, WsScore, SchW, SchDwell, SchX, Bel, ActErr, Fore,
                MeanW, ChainC, SlotSal };
        }

        /// <summary>
        /// Same ordering rule as Floats; Code (short), Inspected (byte), NociBuf and the scratch
        /// and pool arrays are not in any list, so they are not saved.
        /// </summary>
        public int[][] Ints()
        {
            return new[] { SlotId, SlotIdx, SlotKind, SlotMiss, SlotAge, CodeN, Sit, SitPrev, FirstId,
                WsSrc, WsRef, WsDwell, MeanTok, MeanBundle, WayProg, Chain, Hist };
        }

        /// <summary>
        /// Scalars are copied into a new array by value, so writing to the result does not change
        /// the fields.
        /// </summary>
        public int[] Scalars()
        {
            // Lesion, WordPull, CandN, WayT, WayCredit's string peers WayFrom and WayWords, and
            // WayWordsSerial are absent from every list.
            return new[] { K, TopCls, TopDwell, SchPred, CtrlStep, CtrlNeed, CtrlDwell, CtrlDigits,
                CtrlTarget, CtrlTtl, CtrlMemCell, CtrlBelCell, A, PainRegion, LastSelfSlot, RoutAct,
                RoutStep, RoutRep, HistT, WatchHash, WatchN, WayHow, WaySerial };
        }

        /// <summary>
        /// Reality starts at 1, so a fresh life reports zero gap between prediction and reality.
        /// </summary>
        public float[] ScalarsF()
        {
            return new[] { Ignite, Refract, SchErr, SchAcc, CtrlConf, CtrlMemV, CtrlBelV, Pain,
                Reality, Trust, WayCredit };
        }

        // -- working memory (slot pool, feature→slot binding) --
        public int[] SlotId = { -1, -1, -1, -1 }, SlotIdx = { -1, -1, -1, -1 };
        /// <summary>
        /// The four slot entries follow NS = 4; changing NS also requires changing these literal
        /// and fixed-size initializers.
        /// </summary>
        public int[] SlotKind = { -1, -1, -1, -1 }, SlotMiss = new int[4], SlotAge = new int[4];
        /// <summary>
        /// Per-slot feature tables are slot-major: slot s, feature f sits at s * NF + f, for 64
        /// entries in all.
        /// </summary>
        public float[] In = new float[NS * NF], R = new float[NS * NF];
        public float[] Ep = new float[NS * NF], Em = new float[NS * NF];
        public float[] SlotErr = new float[NS], SlotDist = new float[NS];
        public float[] SlotX = new float[NS], SlotY = new float[NS];
        public float[] NociBuf = new float[16];
        // -- gist --
        public float[] G = new float[NF * NG];
        // -- slot saliences --
        public float[] SlotSal = new float[NS];
        // -- deictic codes (per slot) --
        public short[] Code = new short[NS * KC_DENSE];
        public int[] CodeN = new int[NS];
        /// <summary>
        /// CodeAt holds KC = 16 entries per slot, i.e. 64 in total.
        /// </summary>
        public float[] CodeAt = new float[NS * KC];
        public float[] Worth = new float[UNITS];
        // -- situation --
        public int[] Sit = new int[32], SitPrev = new int[32];
        public float[] Conf = new float[NS];             // per-slot: prediction/(prediction+trace)
        // -- monitoring verdicts (per step, per candidate source; 0 = clean) --
        public float[] MonW = new float[8];
        // -- episode introspection: first pass at episode start --
        public float[] FirstX = new float[32], First = new float[NS * NF];
        public int[] FirstId = { -1, -1, -1, -1 };
        public byte[] Inspected = new byte[4];
        // candidate basis, this step only
        public float[] Cand = new float[K_MAX], Boost = new float[K_MAX];
        /// <summary>
        /// Working-set arrays are sized to K_MAX, so K must stay at or below 12.
        /// </summary>
        public int[] WsSrc = new int[K_MAX], WsRef = new int[K_MAX], WsDwell = new int[K_MAX];
        /// <summary>
        /// Row-major per working-set entry: entry k, feature f at k * NF + f.
        /// </summary>
        public float[] WsVal = new float[K_MAX * NF];
        public float[] WsScore = new float[K_MAX];
        public int TopCls = -1;
        // -- schema voter (per class learned effect template) --
        public float[] SchW = new float[N_CLS * NSX];
        public float[] SchDwell = new float[N_CLS];
        public float[] SchX = new float[NSX];
        public int SchPred = -1;
        // -- the decision --
        public int CtrlStep = -1, CtrlNeed = -1;
        public int CtrlTarget = -1, CtrlMemCell = -1, CtrlBelCell = -1;
        // Belief: row-major [BEL_ROWS][CELLS]
        public float[] Bel = new float[BEL_ROWS * CELLS];
        public float Reality = 1f;                       // order parameter: gap=1-Reality
        public int PainRegion = -1;
        public int LastSelfSlot = -1;
        // -- bundle bank: -1 = empty --
        public int[] MeanTok = Neg(128), MeanBundle = Neg(128);
        public float[] MeanW = new float[128];
        // settling action machine
        public int RoutAct = -1;
        public int[] WayProg = new int[26];
        public int[] Chain = Neg(32);
        public int[] Hist = Neg(4);
        public float[] ChainC = new float[8];
        public int WayWordsSerial = -1;
        // instrumentation: this life's native counters
        public EyeStat Stat = new EyeStat();
        // -- scratch --
        public int[] ScratchI = new int[64];
        public float[] Scratch = new float[64];
        // pools instead of per-call allocation
        public float[] CodeAct = new float[KC_DENSE];
        /// <summary>
        /// Candidate pools hold twice N_CAND, i.e. 24 entries each.
        /// </summary>
        public int[] CandKind = new int[N_CAND * 2], CandIdx = new int[N_CAND * 2];
        public float[] CandDist = new float[N_CAND * 2], CandSal = new float[N_CAND * 2];
        public float[] KindSal = new float[20], KindDist = new float[20];
        public int[] KindIdx = new int[20];
    }
}
