/*
 * Builds and holds the full mutable state of one simulated organism, reads run-wide switches from
 * an environment variable, and turns the state into a deterministic digest. Ablation parses the
 * comma-separated B19_ABLATE value once, when the type is first used, into boolean flags. Shape
 * and CancelUnequal use those flags to move duplication rate into point rate or to veto unequal
 * events. Sim.Create and CreateFromGenome both end in NewShell, which compiles a chemistry plan
 * and a brain from the genome and sizes every per-neuron and per-dendrite array from the brain's
 * counts. NewShell then seeds organs, body, form and world and finishes with ApplyInstincts.
 * HashStatePayload writes a fixed, ordered selection of fields into one pipe-delimited string, and
 * HashState returns its SHA-256 hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Port of organism/ablation.js — counterfactual switches. STRICTLY INERT in normal
    /// runs (off unless B19_ABLATE is set); with ablation off every dormant branch is skipped
    /// and hashes are never read, so substrate digests are byte-identical.
    /// </summary>
    public static class Ablation
    {
        public const int GENES_REF = 426; // ablation.js dependency

        /// <summary>Read env directly to avoid frozen evolution/config caching.</summary>
        public static readonly string Text = Environment.GetEnvironmentVariable("B19_ABLATE") ?? "";

        /// <summary>ABLATION.known — the switches parse() accepts (helped-line order).</summary>
        public static readonly string[] Known = { "nogerms", "nosex", "nodup", "fixedlearn", "fixedbrain", "free", "drift" };

        // Computed once at type init, like the JS module top.
        public static readonly bool NoGerms, NoSex, NoDup, FixedLearn, FixedBrain, FreeComplexity, Drift, Any;

        /// <summary>
        /// Splits the raw variable on commas, then trims and lowercases each token and looks for an
        /// exact match. With "NoDup , free" set, nodup and free are both enabled. A token such as
        /// "nodupx" matches nothing, and an unset variable gives a single empty token that also
        /// matches nothing.
        /// </summary>
        private static bool Has(string name)
        {
            string[] tokens = (Environment.GetEnvironmentVariable("B19_ABLATE") ?? "").Split(',');
            for (int i = 0; i < tokens.Length; i++)
                if (tokens[i].Trim().ToLowerInvariant() == name) return true;
            return false;
        }

        /// <summary>
        /// Runs once, before Ablation is first used, so every flag is fixed for the rest of the
        /// process and later changes to the environment variable have no effect. Each flag reads
        /// the variable again through Has rather than through Text.
        /// </summary>
        static Ablation()
        {
            NoGerms = Has("nogerms");
            NoSex = Has("nosex");
            NoDup = Has("nodup");
            FixedLearn = Has("fixedlearn");
            FixedBrain = Has("fixedbrain");
            // The switch name "free" sets the FreeComplexity flag; the token "freecomplexity"
            // would not.
            FreeComplexity = Has("free");
            Drift = Has("drift");
            // Any is the OR of all seven flags. Tokens outside the checked names are never looked
            // up, so they leave Any false.
            Any = NoGerms || NoSex || NoDup || FixedLearn || FixedBrain || FreeComplexity || Drift;
        }

        /// <summary>
        /// No-modification control — in normal runs shape() is the identity. Duplication rate is
        /// added into point rate with conservation, so only duplication is disabled.
        /// </summary>
        public static MutationConfig Shape(MutationConfig c)
        {
            // Edits the passed config in place and returns that same instance. Example: point 30
            // and dup 5 become point 35 and dup 0, so the total rate is kept. A null config is
            // returned unchanged, and with nodup off the call does nothing.
            if (NoDup && c != null)
            {
                c.PointPer10k += c.DupPer10k;
                c.DupPer10k = 0;
            }
            return c;
        }

        /// <summary>Whether a gene type belongs to the brain genome.</summary>
        public static bool IsBrainGene(GeneType t)
        {
            // Exactly four gene types count as brain genes: brain lobe, brain tract, mind lobe and
            // mind tract.
            return t == GeneType.BrainLobe || t == GeneType.BrainTract
                   || t == GeneType.MindLobe || t == GeneType.MindTract;
        }

        /// <summary>Assimilate/drift: nodup cancels a duplication;
        /// fixedbrain cancels at a brain locus.</summary>
        internal static bool CancelUnequal(UnequalRecord u, AlignedPos at)
        {
            // A missing unequal record never causes a cancel, whatever switches are set.
            if (u == null) return false;
            // Under nodup every duplication is cancelled, whatever the locus, before the brain
            // check runs.
            if (NoDup && u.Dup) return true;
            // The occupying allele is A when present, otherwise B. When both are null there is no
            // occupant and the brain rule cannot fire.
            Allele occ = at.A ?? at.B;
            // Under fixedbrain an event is cancelled only when the occupant has a gene whose type
            // is one of the four brain types. Non-duplication events at other loci go through.
            return FixedBrain && occ != null && occ.Gene != null && IsBrainGene(occ.Gene.Type);
        }
    }

    /// <summary>
    /// Port of retinaCache/nociCache/tasteCache/bodyImms (organism.js). Pure deterministic
    /// body caches, held as instance fields ON Sim so multi-agent runs are isolated per agent.
    /// </summary>
    public sealed class BodyCache
    {
        /// <summary>
        /// The three scalar fields start at false or zero, so a fresh cache holds no memo and no
        /// warmth or pain.
        /// </summary>
        public bool HasRebuild = false;            // robot brain-recompile memo validity (fresh = none)
        public double Glow = 0;                    // haptics warmth
        public double Alarm = 0;                   // haptics pain

        /// <summary>Nociception — cached templates.</summary>
        public int[][][] Noci = new int[16][][];

        /// <summary>Cached toxin hazard atom ids.</summary>
        public int[] Toxins = new int[0];

        /// <summary>Cached flavor atom ids.</summary>
        public int[] Tastes = new int[0];

        /// <summary>Memoized flavor assets.</summary>
        public int[] TasteOf = new int[0];

        /// <summary>Snapshot of the previous asset's tokens.</summary>
        public float[] TastePrev = new float[0];

        /// <summary>
        /// These four memo arrays have fixed lengths (64, 64, 4 and 16). Their references are
        /// readonly, so callers may overwrite the contents but cannot replace the arrays.
        /// </summary>
        public readonly double[] Rebuild = new double[64];          // retina rebuild memo
        public readonly double[] Regen = new double[64];            // retina regenerate memo
        public readonly double[] KindMax = new double[4];           // haptics bodyImms kind_max
        public readonly double[] Stand = new double[16];            // sens standing

        public BodyCache() { }
    }

    /// <summary>
    /// All state of one organism, mostly public mutable fields. Arrays whose size depends on the
    /// compiled brain, such as Neurons, Dendrites, Elig and NMat, stay null until NewShell sets
    /// them. Fields that HashStatePayload does not write, such as the Did flags, Episodes and Soc,
    /// have no effect on the digest.
    /// </summary>
    public sealed class Sim
    {
        /// <summary>
        /// This field is not written into the hash payload, so changing it alone leaves HashState
        /// unchanged.
        /// </summary>
        public int StateVersion = 39;
        internal BodyCache BodyB22; // per-agent body cache (retina/noci/taste/body-immune rebuild + memos)
        public EyeLife Eye;
        public Attend EyeAttend;
        public Attend WayAttend;
        /// <summary>
        /// Sized for 512 chemicals, and NewShell copies exactly 512 initial values from the plan
        /// into it. ChemPrev below has the same length.
        /// </summary>
        public float[] Chem = new float[512];
        /// <summary>
        /// Organs, OrganLF and OrganActive are keyed by organ id and kept sorted. NewShell fills
        /// all three with the same ids, but only Organs is written into the hash.
        /// </summary>
        public SortedDictionary<int, double> Organs = new SortedDictionary<int, double>();
        public Pose Pose = new Pose();
        public Clocks Clocks = new Clocks();
        public bool Alive = true;
        public List<LifeLogEntry> LifeLog = new List<LifeLogEntry>();
        public SortedDictionary<int, double> OrganLF = new SortedDictionary<int, double>();
        public SortedDictionary<int, bool> OrganActive = new SortedDictionary<int, bool>();
        public double RateMod = 1.0;
        public int DecWinner = -1;
        public double[] Habit;
        public string GenomeSeed;
        public Genome Genome;
        public string GenomeHashHex;
        public uint Rng;
        public float[] Neurons;
        public float[] Dendrites;
        /// <summary>
        /// Default sizes are 16 reaction and 32 organ multipliers. NewShell doubles both when the
        /// plan has a body and then sets every entry to 1.
        /// </summary>
        public float[] RxnMod = new float[16];
        public float[] OrgMod = new float[32];
        public int LifeStageIdx;
        public string DeathCause;
        public long BirthStamp;
        public int LastAction;
        public BiochemPlan Plan;
        public Brain Brain;
        public double Plasticity = 1.0;
        public double Salience = 1.0;
        public double Restless = 1.0;
        public double Confidence = 1.0;
        public double EnergyUsed = 0.0;
        public List<Episode> Episodes = new List<Episode>();
        /// <summary>
        /// Starts far in the past rather than at zero.
        /// </summary>
        public double LastEpisodeT = -1000000000.0;
        public string DeathFlag;
        public System.Nullable<double> PrevDriveTotal = null;
        public double[] ModAcc = null;
        public Recall Recall;
        public float[] Pred;
        public double BodyTemp = 128.0;
        public double SocialContact = 0.0;
        public double GateAvg = 0.0;
        public double Verdict = 0.0;
        public int Lifespan;
        public bool DidEat;
        public bool DidPlay;
        public bool DidMake;
        public bool DidBuild;
        public bool DidNest;
        public bool DidHeal;
        public bool DidCatch;
        public double Injury = 0.0;
        public double ScarLoad = 0.0;
        public bool DidHurt;
        public bool DidScar;
        public int Wtimer;
        public double ThermStress = 0.0;
        public double TraceLoad = 0.0;
        public RingEntry Heard = null;
        public List<RingEntry> Ring = new List<RingEntry>();
        public System.Nullable<long> LastHeardT = null;
        public double HeardRecency = 0;
        public int HeardTotal = 0;
        public bool DidHear;
        public MindVoice Voice = null;
        public WordSlot[] WordsLedger;
        public System.Nullable<long> LastTouchT = null;
        public int TouchTotal = 0;
        public bool DidPet;
        public bool DidPraise;
        public List<string> SayQ = new List<string>();
        public bool HomeIn = false;
        public int HomeArrivals = 0;
        public int HomeSteps = 0;
        public bool DidHome;
        public int Pushes = 0;
        public int Dispensed = 0;
        public bool DidPush;
        public bool DidDispense;
        public System.Nullable<long> LastPushT = null;
        public bool DidTake;
        public bool DidPlace;
        public Attend Attend;
        /// <summary>
        /// The five Kind arrays share one length of 20 slots, and each one is hashed separately.
        /// </summary>
        public float[] KindValence = new float[20];
        public float[] KindPred = new float[20];
        public float[] KindErrBase = new float[20];
        public float[] KindLP = new float[20];
        public float[] KindFam = new float[20];
        public double ErrBaseline;
        public double Lp;
        public int Goal = -1;
        public double BestOpp = 0;
        public double PlasSet = 1.0;
        /// <summary>
        /// Default length is 5 × 16 × 16 = 1280; a minded brain gets 5120 in NewShell instead.
        /// </summary>
        public float[] Assoc = new float[5 * 16 * 16];
        public int Spoke = -1;
        public byte[] Pruned;
        public System.Nullable<double> CritJitter = null;
        public byte[] Loose;
        public int Migrations = 0;
        public List<DevLobe> DevLobes = new List<DevLobe>();
        public float[] DevMod = new float[4];
        public ushort[] DevFired;
        public List<DevLogEntry> DevLog = new List<DevLogEntry>();
        public int DevBuilt = 0;
        public System.Nullable<double> Light = null;
        public System.Nullable<long> LightT = null;
        public int LightTotal = 0;
        public bool DidLight;
        public System.Nullable<double> HandX = null;
        public System.Nullable<long> HandT = null;
        public System.Nullable<double> HandPrev = null;
        public double HandV = 0;
        public int HandTotal = 0;
        public bool DidHand;
        public double HandNear = 0;
        public double HandFast = 0;
        public double HandLoom = 0;
        public System.Nullable<long> LastStartleT = null;
        public int Startles = 0;
        public bool DidStartle;
        public System.Nullable<long> LastGreetT = null;
        public bool HandIn = false;
        public int HandVisits = 0;
        public bool DidGreet;
        public int MarkIn = -1;
        public int MarkVisits = 0;
        public bool DidMark;
        public bool DidVisit;
        public System.Nullable<long> LastVisitT = null;
        public bool Awake;
        public int Days = 0;
        public System.Nullable<long> LastWakeT = null;
        public int DayLen;
        public float[] ChemPrev = new float[512];
        public bool DidSleep;
        public int GradBuilt = 0;
        /// <summary>
        /// Default length is Norvanor.N_COMPART × 6; a minded brain gets 168 in NewShell instead.
        /// </summary>
        public float[] ChemLobe = new float[Norvanor.N_COMPART * 6];
        public float[] Elig;
        public float[] WSlow;
        public float[] Meta;
        public float[] Act;
        public float[] IpGain;
        /// <summary>
        /// Starts with 8 slots but is resized to the repertoire's drive count D whenever that count
        /// differs.
        /// </summary>
        public float[] AfterDrive = new float[8];
        public double ChangePos = 0;
        public int SrPrev = -1;
        public double RpeBase = 0;
        public uint NoiseSalt;
        public float[] NMat;
        public byte[] NAlive;
        public double NeuroStress = 0;
        public int Births = 0;
        public int Deaths = 0;
        public float[] Sr;
        public float[] SrR;
        public float[] SrDrv;
        public float[] Pact;
        public ushort[] SrB;
        public ushort[] Pn;
        public ushort[] Pword;
        public byte[] SrBn;
        public short[] Pvec;
        public int Proto = -1;
        public float[] SrPlan;
        public float[] SrPlanBuf;
        public float[] SrNeedV;
        public float[] SrCw;
        public sbyte[] SrCourse;
        public sbyte[] HvBuf;
        public sbyte[] VsaBook;
        public int SrSeen = 0;
        public int ProtoN = 0;
        public int Replays = 0;
        public double PlanWarm = 0;
        public System.Nullable<int> PlanDepth = null;
        public World World;
        public double HomeScent;
        public bool HomeSet;
        public double ComfortNear;
        public double CanvasNear;
        public double CairnNear;
        public double NestNear;
        public double[] SelfBuf = new double[8];
        public double[] SocBuf = new double[6];
        public int OfferIdx = -1;
        public Nature NatureCache = null;
        public float[] PrevBuf;
        public SocState Soc = new SocState();
        public PlayState Play = new PlayState();
        public int GroomCand = -1;
        public int GroomWith = -1;
        public double PartnerSig = 0.0;
        public double YoungSig = 0.0;
        public double YoungNeed = 0.0;
        public double WaterSig = 0.0;
        public HearthLife Hearth;
        public Taste TasteCache = null;
        public CraftLife Craft;
        public PlaceTaste PlaceCache = null;
        public DiploidGenome Diploid = null;
        public DiploidGenome DriftGerm = null;
        public LinkLife Link;
        public BodyLife Body = null;
        public bool[] SrRowNz;
        public int GroomN = 0;
        public double GroomCandD;
        public string GroomSeed;
        public SelfLife Self = null;
        public FormLife Form;
        public double[] Feat;
        public float[] RehN;
        public float[] RehP;
        public float[] RehE;
        public long Rehearsals = 0;
        public byte ApproachWhy;
        public byte RestWhy;
        public byte EatWhy;
        public double[] BiasBuf;
        public double[] SigBuf;
        public Recall RecallBuf;
        public System.Nullable<long> LastMeetT = null;
        public int Meets = 0;
        public bool DidMeet;
        public int Lifts = 0;
        public System.Nullable<long> LastLiftT = null;
        public bool DidLift;
        public bool DidSetDown;
        public System.Nullable<long> OfferT = null;
        public System.Nullable<double> HandY = null;
        public System.Nullable<double> HandPrevY = null;
        public WildsLife Wilds;
        public string PartnerSeed;
        public string YoungSeed;

        // PORT NOTE: memoized against Genome identity+gene-count so the hot loop stops hashing
        // per Breathe(). See Repertoire.Of.
        private Repertoire _rep;
        /// <summary>
        /// The cached repertoire is keyed on the exact Genome reference and its gene count at the
        /// time it was built.
        /// </summary>
        private Genome _repG;
        /// <summary>
        /// -2 cannot equal any count the getter computes, which is always -1 or more. Together with
        /// the null check on _rep, this forces a rebuild on first access.
        /// </summary>
        private int _repN = -2;
        /// <summary>The action repertoire — repertoire(self.genome), memoized. Pure.</summary>
        public Repertoire Rep
        {
            get
            {
                // Reads the current Genome field each time, so assigning a new genome is enough to
                // trigger a rebuild on the next access.
                Genome g = Genome;
                // A null genome or a null gene list is recorded as -1. Edits that keep the same
                // genome object and the same gene count reuse the cached repertoire.
                int n = (g != null && g.Genes != null) ? g.Genes.Count : -1;
                if (_rep == null || !object.ReferenceEquals(_repG, g) || _repN != n)
                {
                    _rep = Repertoire.Of(g);
                    _repG = g;
                    _repN = n;
                }
                return _rep;
            }
        }

        /// <summary>lifespanFromGenome — derived from the first chemistry gene's half-life.</summary>
        public static int LifespanFromGenome(Genome genome)
        {
            // 6200 is the fallback used when no chemistry gene for chemical 0 exists.
            int half = 6200; // seed.halfLife
            for (int i = 0; i < genome.Genes.Count; i++)
            {
                Gene g = genome.Genes[i];
                // Only the first chemistry gene for chemical 0 counts; later ones are ignored
                // because of the break.
                if (g.Type == GeneType.Chemistry && g.Chem == 0)
                {
                    half = g.HalfLife;
                    break;
                }
            }
            // Lifespan is the half-life times 17, rounded and then raised to at least 7000.
            // Examples: half 500 gives 8500; half 300 gives 5100, which is raised to 7000; the
            // fallback 6200 gives 105400. A null genome throws here.
            int len = (int)JsNum.MathRound(half * 17.0);
            return len < 7000 ? 7000 : len;
        }

        public static Sim Create(string seedHex)
        {
            // The seed is normalized before the build so that the genome, the RNG seeds and the
            // world all derive from the same hex string.
            string hex = Buddies.Evolution.Organism.Rng.NormHex(seedHex);
            return NewShell(GenomeBuilder.Build(hex), hex);
        }

        public static Sim CreateFromGenome(Genome genome)
        {
            // The input genome is sanitized first, and its own Meta.SeedHex becomes the hex used
            // for the brain, the RNG streams and the world.
            Genome genome2 = Genes.SanitizeGenome(genome);
            return NewShell(genome2, genome2.Meta.SeedHex);
        }

        public static Sim NewShell(Genome genome, string hex)
        {
            Sim self = new Sim();
            // Epigenetics: the chemistry plan + coarse compartment model are built from a
            // PURE Genome.
            BiochemPlan plan = BiochemPlan.Compile(genome);
            // A body plan doubles both modulator rows before they are filled, so the loops below
            // set all 32 and 64 entries.
            if (plan.Body)
            {
                self.RxnMod = new float[2 * 16];
                self.OrgMod = new float[2 * 32];
            }
            for (int i = 0; i < 512; i++)
                self.Chem[i] = plan.Initial[i];
            // These fills come after the resize, so every multiplier, including the doubled rows,
            // starts at 1.
            for (int i = 0; i < self.RxnMod.Length; i++)
                self.RxnMod[i] = 1.0f;
            for (int i = 0; i < self.OrgMod.Length; i++)
                self.OrgMod[i] = 1.0f;

            // The brain is compiled from both the genome and the hex. Its NeuronCount and
            // DendCount size every per-neuron and per-dendrite array that follows.
            Brain brain = Brain.Compile(genome, hex);
            if (brain.Mind) self.ChemLobe = new float[168];
            self.GenomeSeed = hex;
            self.Genome = genome;
            self.GenomeHashHex = GenomeHash.Hash(genome);
            self.Rng = Buddies.Evolution.Organism.Rng.SeedInt(hex, 16) ^ 0x85EBCA6Bu;
            self.Neurons = new float[brain.NeuronCount];
            self.Dendrites = new float[brain.DendCount];
            // Every new organism's life log starts with exactly one entry at time 0.
            self.LifeLog.Add(new LifeLogEntry { T = 0, Kind = "firstExecution", Note = "precipitated from the substrate" });
            self.Plan = plan;
            self.Brain = brain;
            self.Lifespan = LifespanFromGenome(genome);
            self.Pruned = new byte[brain.DendCount];
            self.Loose = new byte[brain.DendCount];
            // Mindless bodies keep the default founding ledger. Minded bodies replace it below.
            self.WordsLedger = Words.Founding();
            // inv1.founding — a minded body's founding row is the rooted mind row;
            // mindless bodies keep the byte-identical four pillars.
            if (brain.Mind)
            {
                // Called after Genome, Plan and Brain are assigned, so FoundingFor is handed a
                // shell that already holds them.
                self.WordsLedger = Words.FoundingFor(self);
                self.Assoc = new float[5120];
            }
            // Dendrite weights start at the brain's initial strengths, narrowed to float.
            for (int i = 0; i < brain.DendCount; i++) self.Dendrites[i] = (float)brain.InitStrength[i];
            self.Elig = new float[brain.DendCount];
            self.WSlow = new float[brain.DendCount];
            // WSlow copies the weights before ApplyInstincts runs at the end, so the slow weights
            // hold the pre-instinct values.
            for (int i = 0; i < brain.DendCount; i++) self.WSlow[i] = self.Dendrites[i];
            self.Meta = new float[brain.DendCount];
            self.Act = new float[brain.NeuronCount];
            // Every neuron starts at the same activity value.
            for (int i = 0; i < brain.NeuronCount; i++) self.Act[i] = 42.0f;
            self.IpGain = new float[brain.NeuronCount];
            for (int i = 0; i < brain.NeuronCount; i++) self.IpGain[i] = 1.0f;
            // Rep builds its cache from self.Genome here, which is why it must come after Genome
            // is assigned.
            Repertoire rep = self.Rep;
            if (self.AfterDrive == null || self.AfterDrive.Length != rep.D) self.AfterDrive = new float[rep.D];
            // Each slot copies the current concentration of its drive chemical, for example
            // Chem[rep.Drives[0]] into slot 0.
            for (int i = 0; i < rep.D; i++) self.AfterDrive[i] = self.Chem[rep.Drives[i]];
            self.ChangePos = 0;
            self.RpeBase = 0;
            self.NoiseSalt = Buddies.Evolution.Organism.Rng.SeedInt(hex, 56) ^ 0x9E3779B9u;
            self.NMat = new float[brain.NeuronCount];
            for (int i = 0; i < brain.NeuronCount; i++) self.NMat[i] = 1.0f;
            self.NAlive = new byte[brain.NeuronCount];
            for (int i = 0; i < brain.NeuronCount; i++) self.NAlive[i] = 1;
            // Each organ id in the plan gets its definition's life force in both Organs and
            // OrganLF, and is marked active.
            for (int i = 0; i < plan.OrganIds.Length; i++)
            {
                int id = plan.OrganIds[i];
                double lf = plan.OrganDefs[id].LifeForce;
                self.OrganLF[id] = lf;
                self.OrganActive[id] = true;
                self.Organs[id] = lf;
            }
            // Only a plan with a body gets a BodyLife. Every organism gets a FormLife and a World,
            // and the world is seeded from the same hex.
            if (plan.Body) self.Body = Buddies.Evolution.Organism.Body.NewLife(self);
            self.Form = FormJson.NewLife(self);
            self.World = World.Create(hex);
            // Instinct wiring runs last because it adjusts the Dendrites filled above.
            ApplyInstincts(self);
            return self;
        }

        /// <summary>applyInstincts — deterministic lives from gate zero; mutation the only path.</summary>
        public static void ApplyInstincts(Sim sim)
        {
            Brain brain = sim.Brain;
            Genome genome = sim.Genome;
            // Nothing happens without a compiled brain or a decision lobe.
            if (brain == null || brain.Decision == null) return;

            // A minded brain receives no instinct wiring.
            if (brain.Mind) return;
            // Each instinct gene strengthens the incoming plastic dendrites of one decision
            // neuron. Several genes that target the same neuron add up, and the weight is clamped
            // after each one.
            Lobe d = brain.Decision;
            for (int gi = 0; gi < genome.Genes.Count; gi++)
            {
                Gene gene = genome.Genes[gi];
                if (gene.Type != GeneType.Instinct) continue;
                // The action is wrapped into the decision lobe. Example: offset 100, size 8 and
                // action 11 give neuron 100 + 3 = 103.
                int target = d.Offset + gene.Action % d.Size;
                int chemSign = gene.Chem == 4 ? -1 : 1; // chemical 4 wires negative
                // The boost is the amount scaled from 0–255 down to 0–0.4. Amount 255 gives 0.4
                // and amount 128 gives about 0.2008; chemical 4 flips the sign.
                double boost = (double)gene.Amount / 255.0 * 0.4 * chemSign;
                int[] inc = brain.Incoming[target];
                for (int ii = 0; ii < inc.Length; ii++)
                {
                    int di = inc[ii];
                    // Dendrites that are not plastic keep their compiled strength.
                    if (brain.DPlastic[di] != 0)
                    {
                        double w = sim.Dendrites[di] + boost;
                        // The sum is clamped to the range 0 to 1. Example: a weight of 0.9 plus a
                        // boost of 0.4 is stored as 1.
                        sim.Dendrites[di] = (float)(w < 0 ? 0 : (w > 1 ? 1 : w));
                    }
                }
            }
        }

        // PORT NOTE (gate-faithful): the digest serializers — join + fnv1a32 → 8-hex, zero-padded.
        public static string F32(float[] arr)
        {
            // A null array and an empty array both hash the empty string, so the two give the same
            // digest.
            if (arr == null) return Buddies.Evolution.Organism.Rng.Fnv1aHex("");
            StringBuilder sb = new StringBuilder(arr.Length * 10);
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Each value is formatted to six decimals and the values are joined by commas with
                // no trailing separator. The joined text is then hashed with FNV-1a to an 8-hex
                // string.
                sb.Append(JsNum.ToFixed6(arr[i]));
            }
            return Buddies.Evolution.Organism.Rng.Fnv1aHex(sb.ToString());
        }

        public static string F32(byte[] arr)
        {
            if (arr == null) return Buddies.Evolution.Organism.Rng.Fnv1aHex("");
            StringBuilder sb = new StringBuilder(arr.Length * 10);
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Bytes go through the same six-decimal formatter as the float overload.
                sb.Append(JsNum.ToFixed6(arr[i]));
            }
            return Buddies.Evolution.Organism.Rng.Fnv1aHex(sb.ToString());
        }

        public static string F32(ushort[] arr)
        {
            if (arr == null) return Buddies.Evolution.Organism.Rng.Fnv1aHex("");
            StringBuilder sb = new StringBuilder(arr.Length * 12);
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Integer arrays write the integer followed by ".000000", so 7 becomes "7.000000"
                // and -3 becomes "-3.000000". This matches the six-decimal layout of the float
                // overload.
                sb.Append(JsNum.IntStr(arr[i])).Append(".000000");
            }
            return Buddies.Evolution.Organism.Rng.Fnv1aHex(sb.ToString());
        }

        public static string F32(short[] arr)
        {
            if (arr == null) return Buddies.Evolution.Organism.Rng.Fnv1aHex("");
            StringBuilder sb = new StringBuilder(arr.Length * 12);
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsNum.IntStr(arr[i])).Append(".000000");
            }
            return Buddies.Evolution.Organism.Rng.Fnv1aHex(sb.ToString());
        }

        public static string F32(sbyte[] arr)
        {
            if (arr == null) return Buddies.Evolution.Organism.Rng.Fnv1aHex("");
            StringBuilder sb = new StringBuilder(arr.Length * 12);
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsNum.IntStr(arr[i])).Append(".000000");
            }
            return Buddies.Evolution.Organism.Rng.Fnv1aHex(sb.ToString());
        }

        /// <summary>JS String(v) for an integer-valued double/long/int — no decimal point.</summary>
        private static string I(long v)
        {
            // Every integer field in the payload goes through this helper, so all of them share
            // one formatting.
            return JsNum.IntStr(v);
        }

        /// <summary>"none" for a missing value, otherwise its integer string.</summary>
        private static string NoneOr(System.Nullable<long> v) { return v.HasValue ? I(v.Value) : "none"; }

        /// <summary>%.Nf — Sim-internal fixed-point formatting.</summary>
        private static string Fx(double v, int d) { return JsNum.ToFixed(v, d); }

        /// <summary>Port of organism.js HashObject — state-schema v39. Bytes identical to JS.</summary>
        public string HashStatePayload()
        {
            int i;

            StringBuilder organLine = new StringBuilder();
            List<string> orgKeys = new List<string>();
            // Organ ids become strings before sorting, which sets the order in which they appear
            // in the payload.
            foreach (int k in Organs.Keys) orgKeys.Add(I(k));
            // JS default comparator: ordinal String order "9"<"10"<"2", NOT numeric.
            orgKeys.Sort((string x, string y) => string.CompareOrdinal(x, y));
            for (i = 0; i < orgKeys.Count; i++)
            {
                if (i > 0) organLine.Append(',');
                // The sorted string is parsed back to an int to look up the organ's value. Each
                // entry is written as id:value with four decimals.
                int ki = int.Parse(orgKeys[i], System.Globalization.CultureInfo.InvariantCulture);
                organLine.Append(orgKeys[i]).Append(':').Append(Fx(Organs[ki], 4));
            }

            StringBuilder ringLine = new StringBuilder();
            // Ring entries are joined by '/', each written as tok:ttl. Entries with a nonzero kin
            // field get ":k" appended, so an entry with tok 5, ttl 3 and kin becomes "5:3:k".
            for (i = 0; i < Ring.Count; i++)
            {
                if (i > 0) ringLine.Append('/');
                ringLine.Append(I(Ring[i].Tok)).Append(':').Append(I(Ring[i].Ttl));
                if (Ring[i].Kin != 0) ringLine.Append(":k");
            }

            StringBuilder wordLine = new StringBuilder();
            // A null ledger leaves this line empty. A null slot still writes its index and '=', so
            // a null slot 2 shows up as "2=".
            if (WordsLedger != null)
            {
                for (i = 0; i < WordsLedger.Length; i++)
                {
                    if (i > 0) wordLine.Append('/');
                    WordSlot w = WordsLedger[i];
                    wordLine.Append(I(i)).Append('=');
                    if (w != null) wordLine.Append(w.W).Append(':').Append(I(w.N));
                }
            }

            StringBuilder devLine = new StringBuilder();
            // Developed lobes are written as id:weight and joined by '/'. Only the FNV-1a digest
            // of this line goes into the payload.
            for (i = 0; i < DevLobes.Count; i++)
            {
                if (i > 0) devLine.Append('/');
                devLine.Append(DevLobes[i].Id).Append(':').Append(I(DevLobes[i].W));
            }

            StringBuilder payload = new StringBuilder(4096);
            // The order of fields and separators fixes the digest: reordering, adding or
            // reformatting any element changes HashState for every organism. World must be
            // non-null here; NewShell always sets it.
            payload
              .Append(GenomeSeed).Append('|')
              .Append(I(Rng)).Append('|')
              .Append(I(Clocks.Bio)).Append('|')
              .Append(I(Clocks.Brain)).Append('|')
              .Append(I(LifeStageIdx)).Append('|')
              .Append(Alive ? '1' : '0').Append('|')
              .Append(DeathCause ?? "").Append('|')
              .Append(F32(Chem)).Append('|')
              .Append(F32(Neurons)).Append('|')
              .Append(F32(Dendrites)).Append('|')
              .Append(I(LastAction)).Append('|')
              .Append(organLine).Append('|')
              .Append(World.HashWorld()).Append('|')
              .Append(Fx(Pose.X, 6)).Append(',').Append(Fx(Pose.Y, 6)).Append(',').Append(I(Pose.Facing)).Append('|')
              .Append(F32(KindValence)).Append('|')
              // Drives cluster: errBaseline, lp, kind accumulators, assoc, spoke.
              .Append(Fx(ErrBaseline, 6)).Append(',').Append(Fx(Lp, 6)).Append(',').Append(Fx(PlasSet, 6)).Append('|')
              .Append(F32(KindPred)).Append(',').Append(F32(KindErrBase)).Append(',').Append(F32(KindLP)).Append(',').Append(F32(KindFam)).Append('|')
              .Append(F32(Assoc)).Append(',').Append(I(Spoke)).Append('|')
              // Plastic microstructure: pruned/eligibility/slow-weight consolidation (v16).
              .Append(F32(Pruned)).Append('|')
              .Append(F32(Elig)).Append(',').Append(F32(WSlow)).Append(',').Append(F32(Meta)).Append('|')
              // Excitable substrate (A1: v17 state vector; A3: strain fields).
              .Append(F32(Act)).Append(',').Append(F32(IpGain)).Append(',').Append(F32(AfterDrive)).Append(',').Append(Fx(RpeBase, 6)).Append('|')
              .Append(F32(Loose)).Append(',').Append(Brain != null && Brain.DSrc != null ? Brain.DSrcHashHex() : "0").Append(',').Append(I(Migrations)).Append('|')
              // Neuroplasticity substrate (v19).
              .Append(F32(NMat)).Append(',').Append(F32(NAlive)).Append(',').Append(Fx(NeuroStress, 6)).Append(',').Append(I(Births)).Append(',').Append(I(Deaths)).Append('|')
              // Predictive substrate (v22).
              .Append(F32(Sr)).Append(',').Append(F32(SrR)).Append(',').Append(F32(SrB)).Append(',')
              .Append(F32(SrBn)).Append(',').Append(F32(SrDrv)).Append(',').Append(F32(Pvec)).Append(',')
              .Append(F32(Pn)).Append(',').Append(F32(Pact)).Append(',').Append(F32(Pword)).Append(',')
              .Append(I(SrPrev)).Append(',').Append(I(SrSeen)).Append(',').Append(I(ProtoN)).Append(',').Append(I(Proto)).Append(',').Append(I(Replays)).Append(',')
              // Model-based desire stack: the learned plan basis + its credit clock.
              .Append(F32(SrPlan)).Append(',').Append(Fx(PlanWarm, 6)).Append('|')
              // Conditional development.
              .Append(F32(DevMod)).Append(',').Append(F32(DevFired)).Append(',').Append(I(DevBuilt)).Append(',')
              .Append(Buddies.Evolution.Organism.Rng.Fnv1aHex(devLine.ToString())).Append('|')
              // World-hidden state — last perceived light, day/night phase.
              .Append(Light == null ? "none" : Fx(Light.Value, 4)).Append(',').Append(NoneOr(LightT)).Append(',').Append(F32(ChemPrev)).Append(',')
              .Append(Awake ? '1' : '0').Append(',').Append(I(Days)).Append(',').Append(I(DayLen)).Append(',')
              .Append(NoneOr(LastWakeT)).Append('|')
              // Plan depth and course ids.
              .Append(PlanDepth == null ? "none" : I(PlanDepth.Value)).Append(',')
              .Append(F32(SrCourse)).Append('|')
              // Biochemistry compartments: vals + built.
              .Append(F32(ChemLobe)).Append(',').Append(I(GradBuilt)).Append('|')
              // Modulator rows: rxn + org multipliers.
              .Append(F32(RxnMod)).Append(',').Append(F32(OrgMod)).Append('|')
              // Ring, word ledger and sayQ digests.
              .Append(Buddies.Evolution.Organism.Rng.Fnv1aHex(ringLine.ToString())).Append(',').Append(Buddies.Evolution.Organism.Rng.Fnv1aHex(wordLine.ToString())).Append(',').Append(Buddies.Evolution.Organism.Rng.Fnv1aHex(string.Join(" ", SayQ.ToArray()))).Append(',')
              // Contacts.
              .Append(I(TouchTotal)).Append('|')
              // Latent place homeIn flag.
              .Append(HomeIn ? '1' : '0').Append(',').Append(I(HomeArrivals)).Append('|')
              // Body threat state: injury, scarLoad, wtimer.
              .Append(Fx(Injury, 4)).Append(',').Append(Fx(ScarLoad, 4)).Append(',').Append(I(Wtimer)).Append('|')
              .Append(Fx(BodyTemp, 4)).Append(',').Append(Fx(ThermStress, 4)).Append('|')
              // Action creation: trace load.
              .Append(Fx(TraceLoad, 4)).Append('|')
              // Hand block — position, velocity, loom/startle fields.
              .Append(HandX == null ? "none" : Fx(HandX.Value, 6)).Append(',').Append(NoneOr(HandT)).Append(',')
              .Append(HandPrev == null ? "none" : Fx(HandPrev.Value, 6)).Append(',').Append(Fx(HandV, 4)).Append(',')
              .Append(Fx(HandNear, 4)).Append(',').Append(Fx(HandFast, 4)).Append(',').Append(Fx(HandLoom, 4)).Append(',')
              .Append(NoneOr(LastStartleT)).Append(',').Append(I(Startles)).Append(',').Append(NoneOr(LastGreetT)).Append(',')
              .Append(HandIn ? '1' : '0').Append(',').Append(I(HandVisits)).Append('|')
              // Kin mark block.
              .Append(I(MarkIn)).Append(',').Append(I(MarkVisits)).Append(',').Append(NoneOr(LastVisitT));

            // 2D vision digest, gated on a two-dimensional world.
            if (World.Dim == 2) payload.Append('|').Append(World2DSerial.HashSim2D(this));
            // Body plan, gated on this.body.
            if (Body != null) payload.Append("|body:").Append(BodyJson.LifeText(this));
            // mind_genome.HashText, gated on this.brain.mind.
            if (Brain != null && Brain.Mind) payload.Append("|mind:").Append(MindGenome.HashText(this));
            // Form digest, gated on this.form.
            if (Form != null) payload.Append("|form:").Append(FormJson.LifeText(this));

            // Before this return, up to four optional sections are appended in a fixed order: 2D
            // vision, body, mind, form. Each is added only when its condition holds, so a
            // one-dimensional, mindless organism with neither body nor form has none of them.
            return payload.ToString();
        }

        public string HashState()
        {
            // Returns the SHA-256 hex of the payload. Two organisms whose hashed fields match give
            // the same digest.
            return JsNum.Sha256Hex(HashStatePayload());
        }
    }
}
