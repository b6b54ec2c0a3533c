/*
 * Simulates one seeded organism as two interleaved steps over shared arrays. The constructor
 * derives a genome and dendrite wiring from a normalised hex seed through two separate Mulberry32
 * streams. StepBrain writes chemical and synthetic inputs into the input lobes, then evaluates the
 * general, concept and decision lobes with per-lobe stack bytecode, picks an action and adjusts
 * dendrite strengths from reward minus punishment. StepBio charges ATP to two organs, runs the
 * gene table over _chem, then decays chemicals and turns drive changes into reward or punishment.
 * StepBrain reads the chemicals and modulator levels left by the latest StepBio, so the ratio and
 * order of the two calls change results. HashState folds the mutable state into a 32-bit FNV-1a
 * hash via six-decimal text, and WitnessReport runs fixed seeds and numeric probes to produce
 * lines that can be compared between runtimes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Buddies.Core
{
    /// <summary>
    /// Brain/body simulation kernel: a seeded genome, neuron lobes evaluated
    /// by SVRule bytecode, reward-modulated dendrite learning, a chemistry and
    /// organ step, a deterministic state hash and a cross-runtime witness report.
    /// </summary>
    public sealed class OrganismStub
    {
        #region enums

        // neuron lobes
        private const int
            L_STIMULUS = 0, L_NOUN = 1, L_VERB = 2, L_DRIVE = 3, L_GENERAL = 4,
            L_ATTENTION = 5, L_PERCEPTION = 6, L_CONCEPT = 7, L_DECISION = 8,
            L_EPISODIC = 9, L_SOCIAL = 10, L_NOVELTY = 11, L_SELF = 12;

        /// <summary>
        /// Must equal the sum of LobeSizes; the constructor checks this and throws
        /// InvalidOperationException otherwise.
        /// </summary>
        public const int NeuronCount = 560;
        /// <summary>
        /// BuildBrain creates exactly this many dendrites, cutting the last fan short once the
        /// count is reached.
        /// </summary>
        public const int DendriteCount = 3344;
        /// <summary>
        /// Length of every per-chemical array, and also the default half-life, in bio ticks, given
        /// to each chemical before genes override it.
        /// </summary>
        public const int ChemCount = 512;
        /// <summary>
        /// BuildGenome's filler loop keeps appending genes until exactly this many slots are used.
        /// </summary>
        public const int GeneCount = 250;
        public const int LobeCount = 13;
        /// <summary>
        /// Ops are numbered 0 to 25, so OpCount is one past OP_RATCHET_DOWN; random rules use only
        /// ops below SVRULE_LEGACY_OPS.
        /// </summary>
        public const int OpCount = 26;
        /// <summary>
        /// Matches the 16-slot _stack and the literal 16 bound used by RunRule, Push and the load
        /// ops; change them together.
        /// </summary>
        public const int StackSlots = 16;

        // chemicals
        private const int
            C_AGEING = 0, C_GLUCOSE = 1, C_ATP = 2, C_REWARD = 3, C_PUNISH = 4,
            C_OXYGEN = 5, C_CO2 = 6, C_TOXIN = 7, C_HEAL = 8, C_ADRENALIN = 9,
            C_CORTISOL = 10, C_SEROTONIN = 11, C_DOPAMINE = 12, C_OXYTOCIN = 13,
            C_NOVELTY = 14, C_DEVELOP = 15, C_HUNGER = 16, C_FATIGUE = 17,
            C_PAIN = 18, C_FEAR = 19, C_LONELINESS = 20, C_BOREDOM = 21,
            C_CURIOSITY = 22, C_MASTERY = 23, C_GLYCOGEN = 24, C_LYMPH = 25,
            C_COMFORT = 26, C_PRESENCE = 27, C_SOLACE = 28, C_CRAFT = 29, C_MAKE = 30,
            C_NESTLE = 31;
        /// <summary>
        /// Transcription-factor chemicals occupy _chem[64..79]: R_TF reads TF_BASE + (arg &amp;
        /// 15), and differentiator and ratchet genes write into that range.
        /// </summary>
        private const int TF_BASE = 64;

        // bytecode ops
        private const int
            OP_NOP = 0, OP_LOAD_D0 = 1, OP_LOAD_D1 = 2, OP_LOAD_STATE = 3,
            OP_ADD = 4, OP_SUB = 5, OP_MUL = 6, OP_MIN = 7, OP_MAX = 8, OP_NEG = 9,
            OP_GAIN = 10, OP_THRESH = 11, OP_CLAMP = 12, OP_AND_GATE = 13,
            OP_STORE = 14, OP_DIV = 15, OP_ABS = 16, OP_SIGN = 17, OP_AVG = 18,
            OP_LEAK = 19, OP_TEND_TO = 20, OP_PERSIST = 21, OP_SAT = 22,
            OP_INV = 23, OP_RATCHET_UP = 24, OP_RATCHET_DOWN = 25, SVRULE_LEGACY_OPS = 15;

        // gene kinds
        public const byte
            G_HALFLIFE = 0, G_INITIAL = 1, G_REACTION = 2, G_EMITTER = 3,
            G_RECEPTOR = 4, G_LOBE = 5, G_TRACT = 6, G_INSTINCT = 7, G_ORGAN = 8,
            G_EFFECTOR = 9, G_DIFFERENTIATOR = 10, G_RATCHET = 11, G_STIMULUS = 12;

        // readout ids
        private const int
            R_CLOCK = 0, R_GLUCOSE = 1, R_GLUCOSE_DEFICIT = 2, R_OXYGEN = 3,
            R_ATP = 4, R_ATP_DEFICIT = 5, R_AGEING = 6, R_TOXIN = 7, R_CO2 = 8,
            R_HUNGER = 9, R_FATIGUE = 10, R_PAIN = 11, R_FEAR = 12,
            R_LONELINESS = 13, R_BOREDOM = 14, R_CURIOSITY = 15, R_REWARD = 16,
            R_PUNISH = 17, R_NOVELTY = 18, R_AROUSAL = 19, R_DRIVE_LOAD = 20,
            R_CONTENTMENT = 21, R_ENERGY_USED = 22, R_ACTIVITY = 23,
            R_ORGAN_HEALTH = 24, R_TF = 25, R_COUNT = 26;

        // write loci
        private const int
            W_REPAIR = 0, W_DEATH = 1, W_PLASTICITY = 2, W_SALIENCE = 3,
            W_RESTLESSNESS = 4, W_CONFIDENCE = 5, W_RATE_ENZ = 6, W_CLOCK_ORGAN = 7,
            W_COUNT = 8;

        #endregion

        #region public state

        /// <summary>
        /// Normalised form of the constructor argument; Nib and SeedInt read from this string, not
        /// from the raw input.
        /// </summary>
        public readonly string SeedHex;
        public long BrainTicks => _brainTick;
        public long BioTicks => _bioTick;
        public uint NoiseSalt => _salt;

        #endregion

        #region private fields

        /// <summary>
        /// Prefix sums of LobeSizes, so lobe l spans neurons [_lobeOffset[l], _lobeOffset[l + 1])
        /// and the last entry is NeuronCount.
        /// </summary>
        private readonly int[] _lobeOffset = new int[LobeCount + 1];
        /// <summary>
        /// One bytecode per lobe; input lobes get rules too, but StepBrain skips them, so only the
        /// general, concept and decision rules are run.
        /// </summary>
        private readonly RuleStep[][] _rules = new RuleStep[LobeCount][];
        private readonly Gene[] _genes = new Gene[GeneCount];

        // BrainState: _neurons[], _prev[], _ipGain[], _act[], _noiseLast[], _noiseHashLast[]
        private readonly float[] _neurons = new float[NeuronCount];
        /// <summary>
        /// Snapshot taken after inputs are injected; dendrite sums and rule state read from it, so
        /// a lobe evaluated earlier in the tick does not feed a later one until the next tick.
        /// </summary>
        private readonly float[] _prev = new float[NeuronCount];
        /// <summary>
        /// Intrinsic-plasticity multiplier on each neuron's rule output; starts at 1.0 and
        /// Homeostasis keeps it within 0.85 to 1.2.
        /// </summary>
        private readonly float[] _ipGain = new float[NeuronCount];
        /// <summary>
        /// Slow activity average per neuron; starts at 45, the same level Homeostasis steers
        /// toward.
        /// </summary>
        private readonly float[] _act = new float[NeuronCount];
        /// <summary>
        /// Last noise sample and raw hash per neuron, kept only so HashState and the witness lines
        /// can include them; WTA and input neurons keep their earlier values.
        /// </summary>
        private readonly double[] _noiseLast = new double[NeuronCount];
        private readonly uint[] _noiseHashLast = new uint[NeuronCount];

        // Dendrites: _dSrc[], _dDst[], _dKind[] (0 fast, 1 slow), _dPruned[],
        // _dStart[] (CSR over neurons, 561 entries), _dStr[], _wSlow[], _elig[], _meta[]
        private readonly int[] _dSrc = new int[DendriteCount];
        /// <summary>
        /// Receiving neuron of each dendrite; the CSR sort orders dendrites by this value, so
        /// _dStart ranges line up with it.
        /// </summary>
        private readonly int[] _dDst = new int[DendriteCount];
        /// <summary>
        /// Kind 0 sums into the rule's d0 input and kind 1 into d1.
        /// </summary>
        private readonly byte[] _dKind = new byte[DendriteCount];
        /// <summary>
        /// Any nonzero value makes StepBrain and Learn skip the dendrite.
        /// </summary>
        private readonly byte[] _dPruned = new byte[DendriteCount];
        /// <summary>
        /// CSR offsets: dendrites received by neuron n are [_dStart[n], _dStart[n + 1]); input-lobe
        /// neurons have empty ranges.
        /// </summary>
        private readonly int[] _dStart = new int[NeuronCount + 1];
        /// <summary>
        /// Effective weight used in evaluation, kept within 0..1 by Learn.
        /// </summary>
        private readonly float[] _dStr = new float[DendriteCount];
        /// <summary>
        /// Slow companion weight; Learn pulls _dStr and _wSlow toward each other every brain tick.
        /// </summary>
        private readonly float[] _wSlow = new float[DendriteCount];
        /// <summary>
        /// Eligibility trace: a decaying average of pre times post activity divided by 65025,
        /// giving values in 0..1.
        /// </summary>
        private readonly float[] _elig = new float[DendriteCount];
        /// <summary>
        /// Metaplasticity accumulator; a larger value shrinks later learning steps on that
        /// dendrite.
        /// </summary>
        private readonly float[] _meta = new float[DendriteCount];

        // Chemistry: _chem[], _chemPrev[], _halfLife[], _decay[] (per-chem decay cache)
        private readonly float[] _chem = new float[ChemCount];
        /// <summary>
        /// Slow average of _chem, moving 2% per bio tick; the drive-delta inputs and differentiator
        /// genes compare against it rather than against the previous tick.
        /// </summary>
        private readonly float[] _chemPrev = new float[ChemCount];
        /// <summary>
        /// Half-life in bio ticks per chemical; the last half-life gene for a chemical wins,
        /// clamped to 1..65535.
        /// </summary>
        private readonly int[] _halfLife = new int[ChemCount];
        /// <summary>
        /// Per-tick decay factor 2^(-1/halfLife), so a level halves after halfLife bio ticks; the
        /// default of 512 gives about 0.99865.
        /// </summary>
        private readonly double[] _decay = new double[ChemCount];

        // Bio: organs (2), rate enzyme, OrgMod
        private readonly double[] _organLf = new double[2];
        /// <summary>
        /// Drain per bio tick is 0.1 × clock × _orgMod[o], so 0.3 ATP for organ 0 and 0.4 for organ
        /// 1 at neutral modulation.
        /// </summary>
        private readonly int[] _organClock = { 3, 4 };
        /// <summary>
        /// Lifeforce lost per starved bio tick is 0.02 times this value.
        /// </summary>
        private readonly int[] _organAtpDamage = new int[2];
        /// <summary>
        /// Set each bio tick by the ATP check; genes bound to an organ only run while it is true.
        /// </summary>
        private readonly bool[] _organActive = new bool[2];
        /// <summary>
        /// Rate multipliers per reaction mode (Mode &amp; 15), reset to 1.0 before each gene-table
        /// pass and compounded by rate-enzyme receptors.
        /// </summary>
        private readonly double[] _rxnMod = new double[16];
        /// <summary>
        /// Multipliers per organ slot (arg &amp; 31), compounded by clock-organ receptors; only
        /// slots 0 and 1 feed the ATP drain.
        /// </summary>
        private readonly double[] _orgMod = new double[32];
        /// <summary>
        /// One accumulator per modulator locus 2..5, holding the summed receptor deviation from 128
        /// within one bio tick.
        /// </summary>
        private readonly double[] _modAcc = new double[W_COUNT / 2];

        // brain learning state
        private readonly float[] _habit = new float[6];
        /// <summary>
        /// Mean output of each evaluated lobe, computed before WTA zeroing; input lobes keep 0
        /// here, which still counts in R_ACTIVITY.
        /// </summary>
        private readonly float[] _lobeActivity = new float[LobeCount];
        /// <summary>
        /// Start at 1.0; after each StepBio they hold 1 + accumulator/128, clamped to 0.15..2.6.
        /// </summary>
        private double _plasticity = 1.0, _salience = 1.0, _restless = 1.0, _confidence = 1.0;
        private double _rateMod = 1.0;
        /// <summary>
        /// Two baselines of the reward gate: _gateAvg moves 0.1% per brain tick and _rpeBase 20%,
        /// so they track long-term and recent reward.
        /// </summary>
        private double _gateAvg, _rpeBase;
        /// <summary>
        /// _changePos is a decaying average of positive gate values that adds to the next tick's
        /// RPE; _prevDriveTotal is the drive sum from the last bio tick.
        /// </summary>
        private double _changePos, _prevDriveTotal;
        /// <summary>
        /// Written by receptors targeting locus 0; the last such receptor in gene order sets the
        /// value.
        /// </summary>
        private double _repair;
        private readonly uint _salt;
        /// <summary>
        /// Shared by every RunRule call on this instance; each call starts at sp = 0, so earlier
        /// contents are never read.
        /// </summary>
        private readonly double[] _stack = new double[16];   // SVRule evaluation stack
        /// <summary>
        /// Both counters increment at the end of their step, so the code inside a step sees the
        /// pre-increment value.
        /// </summary>
        private long _brainTick, _bioTick;
        /// <summary>
        /// Action index 0..5 chosen by the most recent StepBrain.
        /// </summary>
        public int LastAction;

        // learning-rate jitter from the seed.
        private readonly double _critJitter;

        #endregion

        #region construction

        // normalise the seed, lay out the lobes, then genome from seed word 4,
        // brain from seed word 24, noise salt from seed word 56, jitter from nibble 48.
        public OrganismStub(string seedHex)
        {
            // Every later seed read uses this normalised string.
            SeedHex = NormHex(seedHex);
            _lobeOffset[0] = 0;
            // Builds the prefix sums; with the shown LobeSizes the final offset is 560.
            for (int l = 0; l < LobeCount; l++) _lobeOffset[l + 1] = _lobeOffset[l] + LobeSizes[l];
            if (_lobeOffset[LobeCount] != NeuronCount) throw new InvalidOperationException("lobe sizes do not sum to " + NeuronCount);
            // Noise salt comes from the seed word at hex offset 56, mixed with a constant so it
            // differs from the genome and brain seeds.
            _salt = SeedInt(SeedHex, 56) ^ 0x9e3779b9u;
            // Maps nibble 48 (0..15) to a learning-rate factor from 1.0 down to 0.85; nibble 15
            // gives 1 - 0.15 = 0.85.
            _critJitter = 1.0 - (Nib(SeedHex, 48) / 15.0) * 0.15;
            // Every chemical defaults to a 512-tick half-life; genes in BuildGenome overwrite some
            // entries.
            for (int i = 0; i < ChemCount; i++) _halfLife[i] = ChemCount;
            for (int i = 0; i < 16; i++) _rxnMod[i] = 1.0;
            for (int i = 0; i < 32; i++) _orgMod[i] = 1.0;
            // Both organs start at full lifeforce.
            _organLf[0] = 255; _organLf[1] = 255;

            // Genome stream, seeded from seed word 4.
            Mulberry32 g = new Mulberry32(SeedInt(SeedHex, 4) ^ 0x9e3779b9u);
            BuildGenome(ref g);
            // Decay factors must be computed after BuildGenome, since half-life genes fill
            // _halfLife.
            for (int i = 0; i < ChemCount; i++) _decay[i] = Math.Pow(2.0, -1.0 / _halfLife[i]);

            // A separate stream seeded from word 24, so the brain wiring does not shift when the
            // genome consumes a different number of draws.
            Mulberry32 w = new Mulberry32(SeedInt(SeedHex, 24) ^ 0x27d4eb2fu);
            BuildBrain(ref w);

            // Sets neutral IP gains and starts each activity average at 45, the Homeostasis
            // target.
            for (int i = 0; i < NeuronCount; i++) { _ipGain[i] = 1.0f; _act[i] = 45f; }
            // Copies the initial chemistry so the first drive-delta inputs read 128 and the first
            // differentiator pass sees no rise.
            for (int i = 0; i < ChemCount; i++) _chemPrev[i] = _chem[i];
            // Baseline for the first StepBio, so reward and punishment there reflect only that
            // tick's change.
            _prevDriveTotal = DriveTotal();
        }

        // genome: initial chemicals, half-lives, organs, fixed emitters and
        // receptors, lobes, tracts, instincts, then the filler loop.
        private void BuildGenome(ref Mulberry32 g)
        {
            // Running gene index; every helper and literal store advances it by one.
            int gi = 0;
            // Starting levels are written directly; the G_INITIAL genes below only record them,
            // since StepBio has no case for that kind.
            _chem[C_AGEING] = 255; _chem[C_GLUCOSE] = 120; _chem[C_OXYGEN] = 160; _chem[C_ATP] = 128;
            // Seeds transcription-factor slot 6 (TF_BASE + 6).
            _chem[64 + 6] = 136;
            _genes[gi++] = new Gene { Kind = G_INITIAL, A = C_AGEING, Rate = 255f, Organ = -1 };
            _genes[gi++] = new Gene { Kind = G_INITIAL, A = C_GLUCOSE, Rate = 120f, Organ = -1 };
            _genes[gi++] = new Gene { Kind = G_INITIAL, A = C_OXYGEN, Rate = 160f, Organ = -1 };
            _genes[gi++] = new Gene { Kind = G_INITIAL, A = C_ATP, Rate = 128f, Organ = -1 };

            // identity
            gi = HalfLifeGene(gi, C_AGEING, 6200 + Nib(SeedHex, 8) * 220);
            // Each half-life below takes one draw from g; the order of draws fixes every later
            // value, so reordering lines changes every genome.
            gi = HalfLifeGene(gi, C_GLUCOSE, 900 + g.NextInt(0, 240));
            gi = HalfLifeGene(gi, C_OXYGEN, 700 + g.NextInt(0, 200));
            gi = HalfLifeGene(gi, C_ATP, 150 + g.NextInt(0, 40));
            gi = HalfLifeGene(gi, C_CO2, 220 + g.NextInt(0, 120));
            gi = HalfLifeGene(gi, C_REWARD, 30 + g.NextInt(0, 40));
            gi = HalfLifeGene(gi, C_PUNISH, 30 + g.NextInt(0, 40));
            gi = HalfLifeGene(gi, C_TOXIN, 300 + g.NextInt(0, 200));
            gi = HalfLifeGene(gi, C_HEAL, 120 + g.NextInt(0, 80));
            gi = HalfLifeGene(gi, C_HUNGER, 1400 + g.NextInt(0, 400));
            gi = HalfLifeGene(gi, C_FATIGUE, 1400 + g.NextInt(0, 400));
            gi = HalfLifeGene(gi, C_PAIN, 300 + g.NextInt(0, 200));
            gi = HalfLifeGene(gi, C_BOREDOM, 380 + g.NextInt(0, 120));
            gi = HalfLifeGene(gi, C_LONELINESS, 460 + g.NextInt(0, 120));

            // organs
            _organAtpDamage[0] = C_MAKE + g.NextInt(0, C_MAKE);
            // Organ genes record their index, ATP damage (30 plus a draw up to 30) and clock;
            // StepBio has no case for G_ORGAN, so they only fill slots.
            _genes[gi++] = new Gene { Kind = G_ORGAN, A = 0, B = _organAtpDamage[0], C = 3, Rate = 0, Organ = -1 };
            _organAtpDamage[1] = C_MAKE + g.NextInt(0, C_MAKE);
            _genes[gi++] = new Gene { Kind = G_ORGAN, A = 1, B = _organAtpDamage[1], C = 4, Rate = 0, Organ = -1 };

            // clock-driven intake inside organ 1
            int o2d = 54 + g.NextInt(0, 10);
            // Reads R_CLOCK (always 255) with threshold 0, so the glucose added each bio tick is
            // gain × 0.02; for example, a gain of 54 adds 1.08 while organ 1 is active.
            _genes[gi++] = Emitter(0, C_GLUCOSE, 0, o2d, 0, 1);
            _genes[gi++] = Emitter(0, C_OXYGEN, 0, 105 + g.NextInt(0, 16), 0, 1);
            // Glucose plus oxygen make ATP plus CO2, bound to organ 1, so it stops when organ 1
            // cannot pay its ATP drain.
            _genes[gi++] = new Gene { Kind = G_REACTION, A = C_GLUCOSE, B = C_OXYGEN, C = C_ATP, D = C_CO2, Mode = 1, Rate = 120 + g.NextInt(0, 30), Organ = 1 };
            // drives
            _genes[gi++] = Emitter(2, C_HUNGER, 0, 100, 150, -1);
            // Drive emitters sense a readout against a threshold. Fatigue grows once the ATP
            // deficit passes 170, i.e. ATP under 85: at ATP 60 the deficit is 195, giving 25 × 80
            // / 255 ≈ 7.84, times 0.02 ≈ 0.157 per bio tick.
            _genes[gi++] = Emitter(5, C_FATIGUE, 0, 80, 170, -1);
            _genes[gi++] = Emitter(7, C_PAIN, 0, 120, 60, -1);
            _genes[gi++] = Emitter(0, C_BOREDOM, 0, 10, 0, -1);
            _genes[gi++] = Emitter(0, C_LONELINESS, 0, 8, 0, -1);
            // Heal feeds the repair locus: mode 0, threshold 0 and gain 255 give 128 plus the heal
            // level, clamped to 255.
            _genes[gi++] = Receptor(C_HEAL, 0, 0, 0, 0, 255, 0);
            _genes[gi++] = Receptor(C_TOXIN, 1, 1, 210, 0, 255, 0);

            // Concept gets the fixed AND-style rule, decision and general get the pass rule, and
            // all other lobes get random three-step rules whose draws still advance g.
            for (int l = 0; l < LobeCount; l++)
            {
                if (l == L_CONCEPT) _rules[l] = AndRule86();
                else if (l == L_DECISION || l == L_GENERAL) _rules[l] = PassRule();
                else _rules[l] = RandRule(ref g, 3);
                // Lobe genes record index, size and WTA flag; StepBio has no case for them.
                _genes[gi++] = new Gene { Kind = G_LOBE, A = l, B = LobeSizes[l], C = LobeIsWta[l] ? 1 : 0, Organ = -1 };
            }
            // Four tract genes; the first two draw two-step rules and the last two draw three-step
            // ones.
            for (int m = 0; m < 4; m++)
            {
                // Removing this call would shift every later draw and change every genome produced
                // from a seed.
                RandRule(ref g, m < 2 ? 2 : 3); // the rule is drawn but not kept
                // Tract B is 3 for m = 0, 1 and 4 for m = 2, 3.
                _genes[gi++] = new Gene { Kind = G_TRACT, A = m, B = 3 + (m >> 1), Organ = -1 };
            }
            // Four instinct genes with fixed rates; StepBio has no case for G_INSTINCT, so they
            // only use gene slots and draws.
            for (int i = 0; i < 4; i++)
                _genes[gi++] = new Gene { Kind = G_INSTINCT, A = g.NextInt(0, 63), B = i + 1, C = 3, Rate = new[] { 84, 120, 100, 82 }[i], Organ = -1 };
            {
                // Adds 2 plus a drawn count of extra instincts, so the number of fixed genes, and
                // thus filler genes, varies per seed.
                int na = 2 + g.NextInt(0, 3);
                // Each extra instinct takes its A, B, C and Rate from fresh draws.
                for (int i = 0; i < na; i++)
                    _genes[gi++] = new Gene { Kind = G_INSTINCT, A = g.NextInt(0, 63), B = g.NextInt(0, 5), C = g.NextInt(0, 1) == 1 ? 3 : 4, Rate = 60 + g.NextInt(0, 70), Organ = -1 };
            }

            // filler: the remaining loci.
            int k = 0;
            // Fills the remaining slots in a ten-step cycle: two half-lives, three emitters, two
            // receptors, one reaction, one differentiator, one ratchet.
            while (gi < GeneCount)
            {
                // k keeps counting across iterations, so the cycle resumes where it stopped.
                switch (k++ % 10)
                {
                    // Filler half-life for a chemical anywhere in 0..511; a later gene for the
                    // same chemical overrides the earlier one.
                    case 0: case 1:
                        {
                            // The chemical is drawn first, then the half-life offset.
                            int hlc = g.NextInt(0, ChemCount - 1);
                            // Half-life is 30 plus a draw of up to 3000 ticks, clamped by
                            // HalfLifeGene.
                            gi = HalfLifeGene(gi, hlc, 30 + g.NextInt(0, 3000));
                            break;
                        }
                    // Filler emitter: random readout locus, target chemical in 0..95, optional
                    // organ binding.
                    case 2: case 3: case 4:
                        // emitter
                        {
                            // Locus range stops at R_TF, so every drawn locus has a ReadLocus
                            // case.
                            int loc = g.NextInt(0, R_TF);
                            int arg = g.NextInt(0, 95);
                            // Mode 1, the step output, is chosen only when this draw is 0;
                            // otherwise the emitter is linear above its threshold.
                            int mode = (g.NextInt(0, 3) == 0) ? 1 : 0;
                            // Organ is -1 (unbound) or a drawn 0 or 1; argument order is locus,
                            // chemical, mode, gain, threshold, organ.
                            _genes[gi++] = Emitter(loc, arg, mode, 4 + g.NextInt(0, 120), g.NextInt(0, 200), g.NextInt(0, 2) == 0 ? -1 : g.NextInt(0, 1));
                            // For R_TF emitters, D picks which of the 16 factor slots to read.
                            if (loc == 25) _genes[gi - 1].D = g.NextInt(0, 15); // transcription factors
                            break;
                        }
                    // Filler receptor writing one of loci 2..7.
                    case 5: case 6:
                        // receptor
                        {
                            // The receptor senses a chemical in 0..95.
                            int chemr = g.NextInt(0, 95);
                            // rRole 2..5 feeds the modulator accumulators, 6 the rate enzymes and
                            // 7 the organ clock multipliers.
                            int rRole = 2 + g.NextInt(0, 5);
                            // The fixed 128 is passed as the nominal argument, which Receptor does
                            // not store.
                            _genes[gi++] = Receptor(chemr, rRole, g.NextInt(0, 1), g.NextInt(0, 200), 128, 40 + g.NextInt(0, 120), g.NextInt(0, 1));
                            // The rate-enzyme slot is 1..6; slot 0 would be reset to 1.0 after the
                            // gene pass.
                            if (rRole == 6) _genes[gi - 1].D = 1 + g.NextInt(0, 5);   // rate enzyme slot
                            else if (rRole == 7) _genes[gi - 1].D = g.NextInt(0, 1);  // clock organ
                            // For clock-organ receptors D is 0 or 1, picking the organ whose drain
                            // multiplier changes.
                            break;
                        }
                    // Random reaction whose second reactant and second product may be -1 (absent);
                    // Mode 1..6 picks the _rxnMod slot.
                    case 7:
                        // spur reaction
                        {
                            // Each field draws in source order, including the extra draws used to
                            // decide -1.
                            _genes[gi++] = new Gene { Kind = G_REACTION, A = g.NextInt(0, 95), B = g.NextInt(0, 2) == 0 ? -1 : g.NextInt(0, 95), C = g.NextInt(0, 95), D = g.NextInt(0, 2) == 0 ? -1 : g.NextInt(0, 95), Mode = 1 + g.NextInt(0, 5), Rate = 20 + g.NextInt(0, 200), Organ = g.NextInt(0, 2) == 0 ? -1 : g.NextInt(0, 1) };
                            break;
                        }
                    // Differentiator: raises a TF chemical when source chemical A rises above its
                    // slow average.
                    case 8:
                        // B is always a TF slot in 64..79.
                        _genes[gi++] = new Gene { Kind = G_DIFFERENTIATOR, A = g.NextInt(0, 95), B = TF_BASE + g.NextInt(0, 15), Rate = 40 + g.NextInt(0, 200), Organ = -1 };
                        break;
                    // Ratchet: moves TF chemical B toward chemical A in one direction, chosen by
                    // C.
                    default:
                        // Rate 1..31 sets a per-tick step of Rate × 0.05.
                        _genes[gi++] = new Gene { Kind = G_RATCHET, A = g.NextInt(0, 95), B = TF_BASE + g.NextInt(0, 15), C = g.NextInt(0, 1), Rate = 1 + g.NextInt(0, 30), Organ = -1 };
                        break;
                }
            }
            // Seeds chemicals 32, 36, ..., 60 from the first eight seed nibbles.
            for (int i = 0; i < 8; i++)
            {
                // mc steps by 4 from 32, so i = 7 gives 60.
                int mc = 32 + i * 4;
                // Level is 10 + 3 × nibble, so 10 to 55.
                _chem[mc] = 10 + Nib(SeedHex, i) * 3;
            }
        }

        /// <summary>
        /// Clamps the half-life into 1..65535, stores it and records a gene at slot n; returns n +
        /// 1 so callers can chain.
        /// </summary>
        private int HalfLifeGene(int n, int chem, int hl)
        {
            // A half-life below 1 would make the decay exponent unbounded.
            if (hl < 1) hl = 1;
            if (hl > 65535) hl = 65535;
            _halfLife[chem] = hl;
            _genes[n] = new Gene { Kind = G_HALFLIFE, A = chem, B = hl, Organ = -1 };
            return n + 1;
        }

        /// <summary>
        /// Emitters leave Flags at 0, so StepBio's mode-0 branch uses sense minus threshold.
        /// </summary>
        private static Gene Emitter(int locus, int chem, int mode, int gain, int threshold, int organ)
            => new Gene { Kind = G_EMITTER, A = locus, B = chem, C = threshold, Mode = mode, Rate = gain, Organ = organ };

        /// <summary>
        /// reduces != 0 sets Flags bit 2, which makes StepBio mirror a mode-0 output around 128; D
        /// starts at 0 and filler code may set it afterward.
        /// </summary>
        private static Gene Receptor(int chem, int locus, int mode, int threshold, int nominal, int gain, int reduces)
            => new Gene { Kind = G_RECEPTOR, A = chem, B = locus, C = threshold, D = 0, Mode = mode, Rate = gain, Flags = reduces != 0 ? 2 : 0, Organ = -1 };

        // SVRule authoring helpers
        private static RuleStep[] PassRule() => new[] { S(OP_LOAD_D0, 0), S(OP_GAIN, 220), S(OP_CLAMP, 0) };
        /// <summary>
        /// Result is max(0.588·d0, d0·sat(d1)/255), clamped. For d0 = 100, d1 = 500: sat =
        /// 255·500/571 ≈ 223.3, product ≈ 87.6, beating 58.8; with d1 = 71 the product is 50, so
        /// 58.8 wins.
        /// </summary>
        private static RuleStep[] AndRule86()
            => new[] { S(OP_LOAD_D0, 0), S(OP_GAIN, 150), S(OP_LOAD_D0, 0), S(OP_GAIN, 255),
                        S(OP_LOAD_D1, 0), S(OP_SAT, 70), S(OP_MUL, 0), S(OP_MAX, 0), S(OP_CLAMP, 0) };
        /// <summary>
        /// Draws op then argument for each step, two draws per step.
        /// </summary>
        private static RuleStep[] RandRule(ref Mulberry32 g, int steps)
        {
            var r = new RuleStep[steps];
            for (int s = 0; s < steps; s++)
            {
                // random rules draw from the legacy op set only.
                int op = g.NextInt(0, SVRULE_LEGACY_OPS - 1);
                // The argument is truncated to a byte by S, so 0..255 survives intact.
                int arg = g.NextInt(0, 255);
                r[s] = S(op, arg);
            }
            return r;
        }
        /// <summary>
        /// Casts silently keep only the low byte, so arguments must stay within 0..255.
        /// </summary>
        private static RuleStep S(int op, int arg) => new RuleStep { Op = (byte)op, Arg = (byte)arg };

        // brain wiring: every non-input lobe neuron gets a fan-in of 1-8 from a
        // seed-chosen source lobe; the dendrites of every 4th pass are slow (kind 1).
        private void BuildBrain(ref Mulberry32 w)
        {
            // srcList holds the receiving neuron and dstList the neuron it reads from; the CSR
            // copy below stores them into _dDst and _dSrc respectively.
            var srcList = new List<int>(DendriteCount);
            var dstList = new List<int>(DendriteCount);
            var kindList = new List<byte>(DendriteCount);
            var nonInput = new List<int>();
            // With the shown flags the non-input lobes are general, concept and decision, 176
            // neurons per pass.
            for (int l = 0; l < LobeCount; l++) if (!LobeIsInput[l]) nonInput.Add(l);
            int n = 0;
            // Passes repeat over the non-input lobes until the dendrite budget is used; n counts
            // completed passes.
            while (srcList.Count < DendriteCount)
            {
                foreach (int layer in nonInput)
                {
                    for (int m = 0; m < LobeSizes[layer] && srcList.Count < DendriteCount; m++)
                    {
                        // Fan is drawn before the source lobe for each receiving neuron.
                        int fan = w.NextInt(1, 8);
                        // Concept may read any lobe, general reads only concept, and decision
                        // reads concept or general.
                        int srcLayer = layer == L_CONCEPT ? w.NextInt(0, 12) : layer == L_GENERAL ? 7 : (w.NextInt(0, 1) == 0 ? 7 : 4);
                        // A concept neuron that draws its own lobe reads from perception instead.
                        if (srcLayer == layer) srcLayer = L_PERCEPTION;
                        // Every fourth pass (n = 3, 7, ...) creates slow kind-1 dendrites.
                        byte kind = (byte)((n % 4 == 3) ? 1 : 0);
                        // Stops mid-fan when the budget is hit, so the last neuron may get fewer
                        // links than drawn.
                        for (int f = 0; f < fan && srcList.Count < DendriteCount; f++)
                        {
                            // Receiving neuron: lobe start plus position m.
                            srcList.Add(_lobeOffset[layer] + m);
                            // Source neuron: a random index within the chosen source lobe.
                            dstList.Add(_lobeOffset[srcLayer] + w.NextInt(0, LobeSizes[srcLayer] - 1));
                            kindList.Add(kind);
                        }
                    }
                }
                // Advances the pass count that decides dendrite kind.
                n++;
            }
            // counting sort into CSR over neurons
            int[] csr = new int[NeuronCount + 1];
            // Counts dendrites per receiving neuron at index + 1, so the prefix sum below yields
            // start offsets.
            for (int i = 0; i < DendriteCount; i++) csr[srcList[i] + 1]++;
            for (int i = 0; i < NeuronCount; i++) csr[i + 1] += csr[i];
            // The offsets become _dStart; cursor advances separately while placing.
            Array.Copy(csr, _dStart, NeuronCount + 1);
            var cursor = (int[])csr.Clone();
            for (int i = 0; i < DendriteCount; i++)
            {
                // Stable placement: dendrites for one neuron keep their creation order.
                int p = cursor[srcList[i]]++;
                _dDst[p] = srcList[i];
                _dSrc[p] = dstList[i];
                _dKind[p] = kindList[i];
            }
            // Strength draws happen after wiring, so changing wiring draws also shifts strengths.
            for (int i = 0; i < DendriteCount; i++)
            {
                // Strength is 0.12 plus a draw divided by 200, i.e. steps of 0.005 upward from
                // 0.12.
                double s = 0.12 + w.NextInt(0, 20) / 200.0;
                _dStr[i] = (float)s;
                // The slow weight starts equal to the fast one, so consolidation begins with no
                // pull.
                _wSlow[i] = (float)s;
            }
        }

        #endregion

        #region StepBrain

        /// <summary>
        /// One brain tick: inject inputs, snapshot, evaluate non-input lobes in index order, pick
        /// an action, learn, and every fourth tick run homeostasis.
        /// </summary>
        public void StepBrain()
        {
            // Inputs go into _neurons before the snapshot, so this tick's evaluation already sees
            // them.
            InjectInputs();
            Array.Copy(_neurons, _prev, NeuronCount);
            // Adrenalin plus novelty scaled to 0..1 at normal chemical levels.
            double frustr = ((double)_chem[C_ADRENALIN] + _chem[C_NOVELTY]) / 510.0;
            // Noise fraction is 0.01 to 0.07 within that range; both chemicals at 0 give ±1.275 on
            // the 0..255 scale, both at 255 give ±8.925.
            double noise = Math.Min(0.11, 0.01 + 0.06 * frustr); // node noise, capped

            // Tick as a double because the noise hash takes doubles.
            double ts = _brainTick;
            for (int l = 0; l < LobeCount; l++)
            {
                // Input lobes keep injected or faded values and are not rewritten here.
                if (LobeIsInput[l]) continue;
                RuleStep[] rule = _rules[l];
                int n0 = _lobeOffset[l], n1 = _lobeOffset[l + 1];
                bool wta = LobeIsWta[l];
                double sum = 0;
                // Every neuron of the lobe is computed before any WTA pass, and all inputs come
                // from _prev.
                for (int n = n0; n < n1; n++)
                {
                    double d0 = 0, d1 = 0;
                    // Sums weighted previous activity over the neuron's CSR range, split by
                    // dendrite kind.
                    for (int d = _dStart[n]; d < _dStart[n + 1]; d++)
                    {
                        if (_dPruned[d] != 0) continue;
                        double pre = (double)_prev[_dSrc[d]] * _dStr[d];
                        if (_dKind[d] == 0) d0 += pre; else d1 += pre;
                    }
                    // The neuron's own previous value is the rule's state input.
                    double v = RunRule(rule, d0, d1, _prev[n]);
                    double nz = 0;
                    // WTA lobes get no noise, so their _noiseLast entries are left unchanged.
                    if (!wta)
                    {
                        // zero-mean uniform noise from a per-node hash and salt
                        uint h = NodeNoiseHash(ts, n, _salt);
                        // Maps the 32-bit hash to [-0.5, 0.5).
                        double hv = (h / 4294967296.0) - 0.5;
                        _noiseHashLast[n] = h; _noiseLast[n] = hv;
                        nz = noise * 255.0 * hv;
                    }
                    // The gain scales only the rule output; noise is added after, and the sum is
                    // clamped to 0..255.
                    double o = Clamp255(v * _ipGain[n] + nz);
                    _neurons[n] = (float)o;
                    sum += o;
                }
                // Only the decision lobe reaches this branch with the shown flags, since other WTA
                // lobes are inputs.
                if (wta)
                {
                    // winner-take-all: lowest index wins ties (first max),
                    // losers pinned to 0.
                    int wi = n0; float best = _neurons[n0];
                    // Strict > keeps the earliest index on ties.
                    for (int n = n0 + 1; n < n1; n++) if (_neurons[n] > best) { best = _neurons[n]; wi = n; }
                    for (int n = n0; n < n1; n++) if (n != wi) _neurons[n] = 0f;
                }
                // Average uses the pre-WTA outputs, so losers pinned to 0 still count.
                _lobeActivity[l] = (float)(sum / (n1 - n0));
            }

            // Act: argmax over the decision lobe, first wins ties
            int a0 = _lobeOffset[L_DECISION], a1 = _lobeOffset[L_EPISODIC];
            // Decision lobe is immediately followed by episodic, so its end offset serves as the
            // bound.
            int win = a0;
            // After WTA at most one neuron is nonzero; if all are 0 the first neuron wins.
            for (int n = a0 + 1; n < a1; n++) if (_neurons[n] > _neurons[win]) win = n;
            // 16 decision neurons map onto 6 actions modulo 6, e.g. neuron 13 gives action 1.
            int action = (win - a0) % 6;
            // Each habit entry decays by 0.5% per brain tick.
            for (int i = 0; i < 6; i++) _habit[i] = (float)(_habit[i] * 0.995); // habit decay
            // Restlessness from the latest StepBio scales how much a chosen action builds habit.
            _habit[action] = (float)(_habit[action] + 0.3 * _restless);
            LastAction = action;

            // Learning runs after the winner is known because the actor update targets it.
            Learn(win);
            // Runs on ticks 3, 7, 11, ..., checked before the tick counter increments.
            if ((_brainTick & 3) == 3) Homeostasis();
            // Incrementing last keeps every read of _brainTick in this step on the same value.
            _brainTick++;
        }

        /// <summary>
        /// Writes sensed values into input lobes; it runs before the snapshot, so these values are
        /// what this tick's dendrites read.
        /// </summary>
        private void InjectInputs()
        {
            // drive lobe: raw drive chems, then their per-tick deltas.
            int iin = _lobeOffset[L_DRIVE];
            // Drive neurons 0..7 take hunger through mastery directly.
            for (int i = 0; i < 8; i++) _neurons[iin + i] = _chem[C_HUNGER + i];
            // Neurons 8..15 encode each drive's offset from its slow average as 128 + delta ×
            // 38.25, clamped; a delta of 1 gives 166.25, a delta of 4 already saturates at 255.
            for (int i = 0; i < 8; i++)
                _neurons[iin + 8 + i] = (float)Clamp255(128 + (((double)_chem[C_HUNGER + i] - _chemPrev[C_HUNGER + i]) * 0.15 * 255));

            // Only stimulus neurons 0..17 are written here; the rest keep their earlier values.
            int st = _lobeOffset[L_STIMULUS];
            // chem inputs -> stimulus lobe
            for (int i = 0; i < StimulusInputChems.Length; i++) _neurons[st + i] = _chem[StimulusInputChems[i]];
            // perception lobe: synthetic sense pattern over the first 15 neurons.
            int perc = _lobeOffset[L_PERCEPTION];
            // Decays the first 15 perception neurons by 0.9 and adds a pattern that changes only
            // per bio tick; a constant term p settles near 10p, so p = 26 saturates at 255.
            for (int i = 0; i < 15; i++) _neurons[perc + i] = (float)Clamp255(_neurons[perc + i] * 0.9 + (_bioTick * 7 + i * 13) % 64);
            // Novelty lobe neuron 0 mirrors the novelty chemical.
            int nov = _lobeOffset[L_NOVELTY];
            // Only the first neuron of the lobe is written.
            _neurons[nov] = _chem[C_NOVELTY];
            // neuromodulator readouts
            int self = _lobeOffset[L_SELF];
            // Self neurons 0 and 1 show plasticity and salience times 128, so 1.0 reads as 128 and
            // values above about 1.99 saturate.
            _neurons[self] = (float)Clamp255(_plasticity * 128);
            _neurons[self + 1] = (float)Clamp255(_salience * 128);
            // Social lobe neuron 0 mirrors oxytocin.
            int soc = _lobeOffset[L_SOCIAL];
            _neurons[soc] = _chem[C_OXYTOCIN];
            // transient lobes fade rather than hold their last value.
            foreach (int l in FadingLobes)
            {
                // Fading multiplies by 0.92 per brain tick; spikes written below come after, so
                // they are not faded in the tick they appear.
                int a = _lobeOffset[l];
                for (int n = a, e = _lobeOffset[l + 1]; n < e; n++) _neurons[n] = (float)(_neurons[n] * 0.92);
            }
            // A moving verb neuron is set to 120 plus curiosity, cycling through all 16 neurons.
            _neurons[_lobeOffset[L_VERB] + (int)(_brainTick % 16)] = (float)Clamp255(120.0 + _chem[C_CURIOSITY]);

            // Attention spike moves once per bio tick across the 40 neurons.
            _neurons[_lobeOffset[L_ATTENTION] + (int)(_bioTick % 40)] = 200f;

            // Noun neuron picked by bio tick; value falls from 255 over each 50-tick brain cycle,
            // e.g. brain tick 30 gives 255 × 0.7 = 178.5, and the lowest value is 130.05.
            _neurons[_lobeOffset[L_NOUN] + (int)(_bioTick % 40)] = (float)Clamp255(255.0 * (1 - _brainTick % 50 / 100.0));
        }

        // SVRule evaluator: base op set plus the learning ops; pops past empty
        // read 0, pushes past full are dropped.
        private double RunRule(RuleStep[] rule, double d0, double d1, double state)
        {
            // The per-instance stack is reused; sp starts at 0 so no prior contents leak in.
            var st = _stack;
            // last holds the most recent STORE value and is returned only if the stack ends empty.
            int sp = 0; double last = 0;
            for (int pc = 0; pc < rule.Length; pc++)
            {
                // Argument is read as a constant in 0..255.
                int op = rule[pc].Op; double k = rule[pc].Arg;
                switch (op)
                {
                    case OP_NOP: break;
                    case OP_LOAD_D0: if (sp < 16) st[sp++] = d0; break;
                    case OP_LOAD_D1: if (sp < 16) st[sp++] = d1; break;
                    case OP_LOAD_STATE: if (sp < 16) st[sp++] = state; break;
                    // Binary ops pop b (top) then a, so SUB and DIV compute a op b with a pushed
                    // first.
                    case OP_ADD: { double b = Pop(st, ref sp), a = Pop(st, ref sp); Push(st, ref sp, a + b); break; }
                    case OP_SUB: { double b = Pop(st, ref sp), a = Pop(st, ref sp); Push(st, ref sp, a - b); break; }
                    // Product scaled by 1/255, keeping 255 × 255 at 255.
                    case OP_MUL: { double b = Pop(st, ref sp), a = Pop(st, ref sp); Push(st, ref sp, a * b / 255.0); break; }
                    case OP_MIN: { double b = Pop(st, ref sp), a = Pop(st, ref sp); Push(st, ref sp, Math.Min(a, b)); break; }
                    case OP_MAX: { double b = Pop(st, ref sp), a = Pop(st, ref sp); Push(st, ref sp, Math.Max(a, b)); break; }
                    case OP_NEG: { double a = Pop(st, ref sp); Push(st, ref sp, -a); break; }
                    // Scales by k/255: k = 220 maps 100 to about 86.3.
                    case OP_GAIN: { double a = Pop(st, ref sp); Push(st, ref sp, a * k / 255.0); break; }
                    // Values below k become 0; values at or above k pass unchanged.
                    case OP_THRESH: { double a = Pop(st, ref sp); Push(st, ref sp, a >= k ? a : 0); break; }
                    case OP_CLAMP: { double a = Pop(st, ref sp); Push(st, ref sp, Clamp255(a)); break; }
                    // Passes the smaller input only when both exceed k.
                    case OP_AND_GATE: { double b = Pop(st, ref sp), a = Pop(st, ref sp); Push(st, ref sp, (a > k && b > k) ? Math.Min(a, b) : 0); break; }
                    case OP_STORE: { double a = Pop(st, ref sp); last = a; Push(st, ref sp, a); break; }
                    // Division by zero yields 0 instead of infinity.
                    case OP_DIV: { double b = Pop(st, ref sp), a = Pop(st, ref sp); Push(st, ref sp, (b != 0) ? (a * 255.0) / b : 0); break; }
                    case OP_ABS: { double a = Pop(st, ref sp); Push(st, ref sp, Math.Abs(a)); break; }
                    // Sign scaled to ±255 so it stays on the neuron value scale.
                    case OP_SIGN: { double a = Pop(st, ref sp); Push(st, ref sp, a > 0 ? 255 : (a < 0 ? -255 : 0)); break; }
                    case OP_AVG: { double b = Pop(st, ref sp), a = Pop(st, ref sp); Push(st, ref sp, (a + b) * 0.5); break; }
                    // Removes the fraction k/255 of the value.
                    case OP_LEAK: { double a = Pop(st, ref sp); Push(st, ref sp, a * (1.0 - k / 255.0)); break; }
                    // Moves a quarter of the way to k: 0 with k = 200 becomes 50.
                    case OP_TEND_TO: { double a = Pop(st, ref sp); Push(st, ref sp, a + (k - a) * 0.25); break; }
                    // Keeps at least the fraction k/255 of the neuron's previous value.
                    case OP_PERSIST: { double a = Pop(st, ref sp); Push(st, ref sp, Math.Max(a, state * k / 255.0)); break; }
                    // Saturating curve: k = 70 maps 70 to 255 × 70 / 141 ≈ 126.6.
                    case OP_SAT: { double a = Pop(st, ref sp); Push(st, ref sp, 255.0 * a / (a + k + 1.0)); break; }
                    case OP_INV: { double a = Pop(st, ref sp); Push(st, ref sp, 255.0 - a); break; }
                    // The ratchets compare against the neuron's previous value, so output can only
                    // rise or only fall.
                    case OP_RATCHET_UP: { double a = Pop(st, ref sp); Push(st, ref sp, Math.Max(a, state)); break; }
                    case OP_RATCHET_DOWN: { double a = Pop(st, ref sp); Push(st, ref sp, Math.Min(a, state)); break; }
                }
            }
            // The final value is clamped to 0..255 even if intermediate values were not.
            double top = sp > 0 ? st[sp - 1] : last;
            return Clamp255(top);
        }
        /// <summary>
        /// Underflow yields 0 rather than throwing.
        /// </summary>
        private static double Pop(double[] st, ref int sp) { if (sp <= 0) return 0; double v = st[--sp]; return v; }
        /// <summary>
        /// Overflow drops the value silently.
        /// </summary>
        private static void Push(double[] st, ref int sp, double v) { if (sp < 16) st[sp++] = v; }

        // reward-modulated local learning + metaplasticity
        private void Learn(int winner)
        {
            // Reward minus punishment, about -1..1.
            double gate = ((double)_chem[C_REWARD] - _chem[C_PUNISH]) / 255.0;
            _gateAvg += (gate - _gateAvg) * 0.001;
            // _rpeBase is updated before rpe is computed, so the error uses the new baseline: old
            // base 0 and gate 0.1 give base 0.02 and rpe 0.64 before the _changePos term.
            _rpeBase += (gate - _rpeBase) * 0.2;
            // Seed jitter and StepBio's plasticity level scale every learning step.
            double lr = 1.0 * _critJitter * _plasticity;
            // Novelty raises the step by up to 60%.
            double hormGain = 1 + 0.6 * _chem[C_NOVELTY] / 255.0;
            // Actor signal from the slow baseline, times 8 and clamped to ±1.
            double c = Clamp((gate - _gateAvg) * 8, -1, 1);
            double rpe = Clamp((gate - _rpeBase) * 8 + 0.1 * _changePos, -1, 1);
            // Serotonin sets trace persistence from 0.82 to 0.94 at normal levels; the 0.98 cap
            // applies only above that range.
            double elDecay = Math.Min(0.98, 0.82 + 0.12 * _chem[C_SEROTONIN] / 255.0);
            // Weight changes from the RPE happen only when its size exceeds 0.05.
            bool gated = Math.Abs(rpe) > 0.05;
            int dStart = _lobeOffset[L_DECISION], dEnd = _lobeOffset[L_EPISODIC];
            for (int j = 0; j < DendriteCount; j++)
            {
                if (_dPruned[j] != 0) continue;
                int d = _dDst[j];
                // Dendrites into the decision lobe are left to the actor update below.
                if (d >= dStart && d < dEnd) continue;
                // Trace mixes the old trace with pre × post / 255², using the snapshot for pre and
                // the new output for post.
                double el = _elig[j] * elDecay + (double)_prev[_dSrc[j]] * _neurons[d] / 65025.0 * (1 - elDecay);
                _elig[j] = (float)el;
                float str = _dStr[j];
                if (gated)
                {
                    // Metaplastic damping: meta 0 gives gain 1, meta 1 gives 0.625.
                    double gain = 1.0 / (1 + 0.6 * _meta[j]);
                    double dw = 0.11 * lr * hormGain * rpe * el * gain;
                    str = (float)(str + dw);
                    // Meta decays very slowly and grows by each step's size.
                    _meta[j] = (float)(_meta[j] * 0.99985 + Math.Abs(dw));
                }
                // Consolidation runs every tick even without RPE: the fast weight moves 0.15%
                // toward the slow one, then the slow one moves 0.4% toward the updated fast
                // weight.
                str = (float)(str + ((double)_wSlow[j] - str) * 0.0015);
                _wSlow[j] = (float)(_wSlow[j] + ((double)str - _wSlow[j]) * 0.004);
                // The clamp applies after consolidation, keeping the stored weight in 0..1.
                if (str < 0f) str = 0f; else if (str > 1f) str = 1f;
                _dStr[j] = str;
            }
            // actor: push the incoming synapses of the chosen command either way.
            if (Math.Abs(c) > 0.05)
            {
                // winner is an absolute neuron index, so its CSR range holds the decision
                // dendrites skipped above.
                for (int p = _dStart[winner]; p < _dStart[winner + 1]; p++)
                {
                    if (_dPruned[p] != 0) continue;
                    // Each incoming weight shifts in the direction of c, scaled by how active its
                    // source was.
                    double str = _dStr[p] + 0.06 * lr * (_prev[_dSrc[p]] / 255.0) * c;
                    _dStr[p] = (float)Clamp(str, 0, 1);
                }
            }
            // Updated last, so it feeds the next tick's RPE rather than this one.
            _changePos = _changePos * 0.9 + (gate > 0 ? gate : 0) * 0.1;
        }

        // homeostatic intrinsic plasticity, every 4th tick:
        // per-neuron activity EMA, then nudge that neuron's IP gain.
        private void Homeostasis()
        {
            // Runs on every neuron, including input neurons, whose gain is unused because they are
            // not evaluated.
            for (int n = 0; n < NeuronCount; n++)
            {
                // Each call moves the average 5% toward the current output.
                double a = _act[n] + ((double)_neurons[n] - _act[n]) * 0.05;
                _act[n] = (float)a;
                // Below 45 raises gain, at or above lowers it, by 0.0006 per call; going from 1.0
                // to 1.2 takes 334 calls, about 1336 brain ticks.
                double g = _ipGain[n] + (a < 45 ? 0.0006 : -0.0006);
                _ipGain[n] = (float)Clamp(g, 0.85, 1.2);
            }
        }

        #endregion

        #region StepBio

        /// <summary>
        /// One bio tick: organ ATP drain, modulator reset, gene table, slow averages, modulator
        /// levels, decay, drive reward and punishment, development, energy decay.
        /// </summary>
        public void StepBio()
        {
            // each organ is active while it can draw its ATP; else damage
            // decays the organ LF.
            for (int o = 0; o < 2; o++)
            {
                // The drain uses _orgMod as left by the previous tick's gene pass, since the reset
                // comes after this loop.
                double drain = 0.1 * _organClock[o] * _orgMod[o];
                // Paying raises lifeforce by 0.2 up to 255; starving lowers it by 0.02 × damage,
                // with no lower bound applied here.
                if (_chem[C_ATP] >= drain) { _chem[C_ATP] = (float)(_chem[C_ATP] - drain); _organLf[o] = Math.Min(255, _organLf[o] + 0.2); _organActive[o] = true; }
                else { _organLf[o] = _organLf[o] - 0.02 * _organAtpDamage[o]; _organActive[o] = false; }
            }
            // reset the modulators, then run the gene table.
            for (int i = 0; i < 4; i++) _modAcc[i] = 0;
            // Modulators reflect only this tick's receptors because they restart at neutral.
            for (int i = 0; i < 16; i++) _rxnMod[i] = 1.0;
            for (int i = 0; i < 32; i++) _orgMod[i] = 1.0;

            // Genes run in slot order, so later genes see chemicals already changed by earlier
            // ones.
            for (int gi = 0; gi < GeneCount; gi++)
            {
                ref Gene g = ref _genes[gi];
                // Organ-bound genes skip entirely when their organ is starved, which halts organ
                // 1's intake and ATP reaction.
                if (g.Organ >= 0 && !_organActive[g.Organ]) continue;
                // Kinds without a case here, such as half-life, lobe or instinct genes, do nothing
                // per tick.
                switch (g.Kind)
                {
                    case G_REACTION:
                        Reaction(ref g);
                        break;
                    case G_EMITTER:
                        {
                            // D is the readout argument, used only by R_TF.
                            double sense = ReadLocus(g.A, g.D), o2 = 0;
                            if (g.Mode == 0)
                            {
                                // Mode 0 output is the excess over threshold times Rate/255; mode
                                // 1 emits Rate whenever sense exceeds threshold.
                                double mapped = (g.Flags & 1) != 0 ? (g.C - sense) : (sense - g.C);
                                o2 = Math.Max(0, mapped) * g.Rate / 255.0;
                            }
                            else { o2 = sense > g.C ? g.Rate : 0; }
                            // Adds 2% of the output, capped at 255.
                            _chem[g.B] = (float)Math.Min(255, _chem[g.B] + o2 * 0.02);
                            break;
                        }
                    case G_RECEPTOR:
                        {
                            // Mode 1 writes Rate when the level exceeds threshold; mode 0 writes a
                            // value centred on 128.
                            double level = _chem[g.A];
                            double o2;
                            if (g.Mode == 1) o2 = level > g.C ? g.Rate : 0;
                            else
                            {
                                // Level 200, threshold 100, gain 128 give delta ≈ 50.2, so output
                                // 178.2, or 77.8 with the reducing flag.
                                double delta = (level - g.C) * g.Rate / 255.0;
                                o2 = (g.Flags & 2) != 0 ? (128 - delta) : (128 + delta);
                                o2 = Clamp255(o2);
                            }
                            // Receptors write into loci only through WriteLocus, with D as the
                            // slot argument.
                            WriteLocus(g.B, g.D, o2);
                            break;
                        }
                    case G_DIFFERENTIATOR:
                        {
                            // Compares against the slow average, so a steady rise keeps firing;
                            // falls are ignored.
                            double dT = (double)_chem[g.A] - (double)_chemPrev[g.A];
                            // Adds rise × Rate/255 × 0.02 to the TF chemical, capped at 255.
                            if (dT > 0) _chem[g.B] = (float)Math.Min(255, _chem[g.B] + dT * g.Rate / 255.0 * 0.02);
                            break;
                        }
                    case G_RATCHET:
                        {
                            // C = 0 lets B climb toward a higher A and C = 1 lets it fall toward a
                            // lower A, by at most Rate × 0.05 per tick and never past A.
                            double sL = _chem[g.A], sR = _chem[g.B];
                            double rr = g.Rate * 0.05;
                            if (g.C == 0 && sL > sR) _chem[g.B] = (float)Math.Min(sL, sR + rr);
                            else if (g.C == 1 && sL < sR) _chem[g.B] = (float)Math.Max(sL, sR - rr);
                            break;
                        }
                }
            }
            // Updated after the gene pass, so differentiators compare against the previous
            // average.
            for (int i = 0; i < ChemCount; i++) _chemPrev[i] = (float)(_chemPrev[i] + ((double)_chem[i] - _chemPrev[i]) * 0.02);

            // modulators: clamp the rate multipliers to 0.15..2.6 with slot 0
            // pinned to 1.0, then turn the accumulators into modulator levels.
            for (int i = 1; i < 16; i++) _rxnMod[i] = Clamp(_rxnMod[i], 0.15, 2.6);
            // Slot 0 is pinned after the clamp, overriding any receptor writes.
            _rxnMod[0] = 1.0;
            // Each modulator is 1 + accumulated deviation / 128: receptor outputs 178 and 200 give
            // 122, so 1.953.
            _plasticity = Clamp(Math.Max(0, (_modAcc[0]) / 128.0 + 1), 0.15, 2.6);
            _salience = Clamp(Math.Max(0, (_modAcc[1]) / 128.0 + 1), 0.15, 2.6);
            _restless = Clamp(Math.Max(0, (_modAcc[2]) / 128.0 + 1), 0.15, 2.6);
            _confidence = Clamp(Math.Max(0, (_modAcc[3]) / 128.0 + 1), 0.15, 2.6);

            // decay (0.001 floor, 255 cap), drive reward/punish, development, energy decay
            for (int i = 0; i < ChemCount; i++)
            {
                // Decay runs after emission, so new amounts also decay in the same tick.
                double v = _chem[i] * _decay[i];
                // Levels under 0.001, including negatives, snap to 0; levels over 255 are capped.
                if (v < 0.001) v = 0; else if (v > 255) v = 255;
                _chem[i] = (float)v;
            }
            // Eight drive chemicals, hunger through mastery.
            double dTT = DriveTotal();
            double dDrv = _prevDriveTotal - dTT;
            // Half of a drop in total drives becomes reward: a drop of 4 adds 2.
            if (dDrv > 0) _chem[C_REWARD] = (float)Math.Min(255, _chem[C_REWARD] + dDrv * 0.5);
            else _chem[C_PUNISH] = (float)Math.Min(255, _chem[C_PUNISH] - dDrv * 0.5);
            _prevDriveTotal = dTT;
            // Development falls linearly from 255 at bio tick 0 to 0 at tick 200000, then stays
            // clamped at 0.
            _chem[C_DEVELOP] = (float)Clamp255(255 * (1 - _bioTick / 200000.0));
            // Halving each tick turns _energyUsed into a decaying sum of reaction amounts.
            _energyUsed *= 0.5;
            // Incremented last, so the next StepBrain sees the new value.
            _bioTick++;
        }

        /// <summary>
        /// Converts reactants into products by one amount limited by saturation and by the scarcest
        /// reactant.
        /// </summary>
        private void Reaction(ref Gene g)
        {
            int rt = g.Mode;
            // Base amount is Rate × 0.02 after the 255 factors cancel: Rate 120 gives 2.4 at
            // neutral modulators.
            double amt = (g.Rate / 255.0) * 0.02 * _rateMod * _rxnMod[rt & 15] * 255;
            double floor = double.MaxValue;
            double s = _chem[g.A];
            // Each reactant scales the amount by s/(s + 40): glucose 120 gives 0.75.
            amt *= s / (s + 40);
            // The amount cannot exceed the smaller reactant level.
            floor = Math.Min(floor, s);
            if (g.B >= 0)
            {
                s = _chem[g.B];
                amt *= s / (s + 40);
                floor = Math.Min(floor, s);
            }
            // Example: Rate 120, glucose 120, oxygen 160 give 2.4 × 0.75 × 0.8 = 1.44, well under
            // the 120 floor.
            if (amt > floor) amt = floor;
            // A zero reactant makes the amount 0 and the reaction does nothing.
            if (amt <= 0) return;
            _chem[g.A] = (float)(_chem[g.A] - amt);
            if (g.B >= 0) _chem[g.B] = (float)(_chem[g.B] - amt);
            // Products are capped at 255, so the excess is lost while reactants still fall by the
            // full amount.
            _chem[g.C] = (float)Math.Min(255, _chem[g.C] + amt);
            if (g.D >= 0) _chem[g.D] = (float)Math.Min(255, _chem[g.D] + amt);
            _energyUsed += amt;
        }

        /// <summary>
        /// Maps a readout id to a 0..255-scale value; unknown ids return 0.
        /// </summary>
        private double ReadLocus(int locus, int arg)
        {
            switch (locus)
            {
                // Constant 255, so emitters on this locus act as steady sources.
                case R_CLOCK: return 255;
                case R_GLUCOSE: return _chem[C_GLUCOSE];
                case R_GLUCOSE_DEFICIT: return 255 - _chem[C_GLUCOSE];
                case R_OXYGEN: return _chem[C_OXYGEN];
                case R_ATP: return _chem[C_ATP];
                case R_ATP_DEFICIT: return 255 - _chem[C_ATP];
                case R_AGEING: return _chem[C_AGEING];
                case R_TOXIN: return _chem[C_TOXIN];
                case R_CO2: return _chem[C_CO2];
                case R_HUNGER: return _chem[C_HUNGER];
                case R_FATIGUE: return _chem[C_FATIGUE];
                case R_PAIN: return _chem[C_PAIN];
                case R_FEAR: return _chem[C_FEAR];
                case R_LONELINESS: return _chem[C_LONELINESS];
                case R_BOREDOM: return _chem[C_BOREDOM];
                case R_CURIOSITY: return _chem[C_CURIOSITY];
                case R_REWARD: return _chem[C_REWARD];
                case R_PUNISH: return _chem[C_PUNISH];
                case R_NOVELTY: return _chem[C_NOVELTY];
                // Arousal is the largest of pain, fear, punishment and reward.
                case R_AROUSAL: return Math.Max(Math.Max(_chem[C_PAIN], _chem[C_FEAR]), Math.Max(_chem[C_PUNISH], _chem[C_REWARD]));
                case R_DRIVE_LOAD: return DriveLoad();
                case R_CONTENTMENT: return 255 - DriveLoad();
                case R_ENERGY_USED: return Math.Min(255, _energyUsed);
                // Averages over all lobes, including input lobes, whose entries stay 0.
                case R_ACTIVITY:
                    double s = 0;
                    for (int l = 0; l < LobeCount; l++) s += _lobeActivity[l];
                    return s / LobeCount;
                // The weaker organ determines health.
                case R_ORGAN_HEALTH: return Math.Min(_organLf[0], _organLf[1]);
                // The argument is masked to 0..15, so any value picks one of the 16 factor slots.
                case R_TF: return _chem[TF_BASE + (arg & 15)];
                default: return 0;
            }
        }

        /// <summary>
        /// Applies a receptor output to a write locus; 128 is neutral for loci 2..7 and other loci
        /// are ignored.
        /// </summary>
        private void WriteLocus(int locus, int arg, double outv)
        {
            switch (locus)
            {
                // Overwrites, so the last receptor in gene order wins.
                case 0: _repair = outv; break;        // REPAIR
                case 2: case 3: case 4: case 5:       // PLASTICITY, SALIENCE, RESTLESSNESS, CONFIDENCE
                    // Accumulates deviation from 128 into the matching modulator.
                    _modAcc[locus - 2] += outv - 128;
                    break;
                // Multiplies by outv/128, compounding across receptors: 192 gives ×1.5.
                case 6: _rxnMod[arg & 15] *= outv / 128.0; break; // RATE_ENZYME
                case 7: _orgMod[arg & 31] *= outv / 128.0; break; // CLOCK_ORGAN
            }
        }

        #endregion

        #region shared state

        /// <summary>
        /// Sums the eight drive chemicals from hunger onward.
        /// </summary>
        private double DriveTotal()
        {
            double s = 0;
            for (int i = 0; i < 8; i++) s += _chem[C_HUNGER + i];
            return s;
        }
        /// <summary>
        /// Averages hunger through boredom, the first six drives.
        /// </summary>
        private double DriveLoad()
        {
            double s = 0;
            for (int i = 0; i < 6; i++) s += _chem[C_HUNGER + i];
            return s / 6;
        }

        #endregion

        #region witness helpers

        /// <summary>
        /// Decaying sum of reaction amounts; ReadLocus caps it at 255.
        /// </summary>
        private double _energyUsed;

        /// <summary>
        /// Standard 32-bit FNV-1a offset basis; the matching prime appears in FoldString and Fnv.
        /// </summary>
        public const uint FnvOffset = 2166136261u;

        /// <summary>
        /// FNV-1a over chem, neurons, dendrite strengths, learned weights,
        /// eligibility, housekeeping state, tick counters and the last action,
        /// each float value folded via its %.6f rendering.
        /// </summary>
        public uint HashState()
        {
            // Section names and separators are folded along with values, so the same numbers under
            // a different layout hash differently.
            uint h = FnvOffset;
            h = FoldSection(h, "chem", _chem);
            h = FoldSection(h, "neurons", _neurons);
            h = FoldSection(h, "dendrites", _dStr);
            h = FoldSection(h, "wSlow", _wSlow);
            h = FoldSection(h, "elig", _elig);
            h = FoldSection(h, "meta", _meta);
            h = FoldSection(h, "act", _act);
            h = FoldSection(h, "ipGain", _ipGain);
            h = FoldSection(h, "chemPrev", _chemPrev);
            h = FoldSection(h, "habit", _habit);
            h = FoldSection(h, "lobeActivity", _lobeActivity);
            h = FoldSection(h, "noise", _noiseLast);
            // Noise hashes are folded as invariant decimal integers, not six-decimal text.
            h = FoldString(h, "noiseHash:");
            for (int i = 0; i < NeuronCount; i++)
            {
                if (i > 0) h = Fnv(h, ',');
                h = FoldString(h, _noiseHashLast[i].ToString(CultureInfo.InvariantCulture));
            }
            h = FoldString(h, ";scalars:");
            h = FoldString(h, ToFixed6(_plasticity)); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_salience)); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_restless)); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_confidence)); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_gateAvg)); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_rpeBase)); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_prevDriveTotal)); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_organLf[0])); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_organLf[1])); h = Fnv(h, ',');
            h = FoldString(h, ToFixed6(_repair));
            // Tick counts and the last action end the hash, so identical arrays at different ticks
            // still differ.
            h = FoldString(h, ";ticks:" + _brainTick.ToString(CultureInfo.InvariantCulture) + "," + _bioTick.ToString(CultureInfo.InvariantCulture) + "," + LastAction.ToString(CultureInfo.InvariantCulture));
            return h;
        }

        /// <summary>
        /// Folds "name:" then comma-separated six-decimal values, ending with ';'.
        /// </summary>
        private static uint FoldSection(uint h, string name, float[] arr)
        {
            h = FoldString(h, name); h = Fnv(h, ':');
            for (int i = 0; i < arr.Length; i++) { if (i > 0) h = Fnv(h, ','); h = FoldString(h, ToFixed6(arr[i])); }
            return Fnv(h, ';');
        }
        private static uint FoldSection(uint h, string name, double[] arr)
        {
            h = FoldString(h, name); h = Fnv(h, ':');
            for (int i = 0; i < arr.Length; i++) { if (i > 0) h = Fnv(h, ','); h = FoldString(h, ToFixed6(arr[i])); }
            return Fnv(h, ';');
        }

        public static uint Fnv1a(string s) => Evolution.Organism.Rng.Fnv1a(s);
        public static string Fnv1aHex(string s) => Evolution.Organism.Rng.Fnv1aHex(s);
        /// <summary>
        /// Hashes UTF-16 code units one at a time; for ASCII text this matches byte-wise FNV-1a,
        /// and the multiply wraps modulo 2^32.
        /// </summary>
        private static uint FoldString(uint h, string s)
        {
            for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619u;
            return h;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static uint Fnv(uint h, char c) => (h ^ c) * 16777619u;

        public static string NormHex(string key) => Evolution.Organism.Rng.NormHex(key);
        /// <summary>
        /// Indices beyond the string return 0, so a short seed gives zero nibbles for missing
        /// positions.
        /// </summary>
        public static int Nib(string hex, int i) => i >= hex.Length ? 0 : Evolution.Organism.Rng.HexVal(hex[i]);
        public static uint SeedInt(string hex, int offset) => Evolution.Organism.Rng.SeedInt(hex, offset);
        public static uint ToUint32(double d) => Evolution.Organism.Rng.ToUint32(d);
        public static uint NodeNoiseHash(double t, double idx, double salt) => Evolution.Organism.Rng.NodeNoiseHash(t, idx, salt);
        /// <summary>
        /// Exposes each intermediate of a three-stage multiply-and-reduce hash so a mismatch
        /// between runtimes can be traced to one stage.
        /// </summary>
        public static void NodeNoiseTrace(double t, double idx, double salt, out double s2, out double p3, out double p4, out uint h)
        {
            // the node noise hash stage by stage, so runtimes can be compared
            // at each intermediate value.
            double s0 = t * 2654435761.0;
            // The first stage combines tick, index and salt as doubles before reduction to 32
            // bits.
            double s1 = idx * 40503.0;
            s2 = s0 + s1 + salt;
            uint u0 = Evolution.Organism.Rng.ToUint32(s2);
            // Each reduced value is multiplied as a double, then reduced again.
            p3 = u0 * 2246822519.0;
            uint u1 = Evolution.Organism.Rng.ToUint32(p3);
            p4 = u1 * 3266489917.0;
            h = Evolution.Organism.Rng.ToUint32(p4);
        }
        public static string ToFixed6(double x) => Evolution.Organism.JsNum.ToFixed6(x);

        /// <summary>
        /// Returns 64 lowercase hex characters.
        /// </summary>
        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 s = SHA256.Create())
            {
                byte[] d = s.ComputeHash(data);
                var b = new StringBuilder(64);
                for (int i = 0; i < d.Length; i++) b.Append(d[i].ToString("x2", CultureInfo.InvariantCulture));
                return b.ToString();
            }
        }
        /// <summary>
        /// Used here only with ASCII text.
        /// </summary>
        public static string Sha256HexOfAscii(string s) => Sha256Hex(Encoding.ASCII.GetBytes(s));

        /// <summary>
        /// NaN passes through Clamp255 unchanged, since both comparisons are false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Clamp255(double v) => v < 0 ? 0 : (v > 255 ? 255 : v);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

        /// <summary>
        /// R gives round-trip text, Bits the raw IEEE-754 pattern as 16 uppercase hex digits, and
        /// Hex8 a lowercase 8-digit value.
        /// </summary>
        public static string R(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        public static string Bits(double v) => BitConverter.DoubleToInt64Bits(v).ToString("X16", CultureInfo.InvariantCulture);
        public static string Hex8(uint v) => v.ToString("x8", CultureInfo.InvariantCulture);

        /// <summary>
        /// Each probe is its own non-inlined call so the operation runs as a separate method rather
        /// than merged into WitnessReport.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static double MulAdd(double a, double b, double c) => a * b + c;
        [MethodImpl(MethodImplOptions.NoInlining)] private static double Mul(double a, double b) => a * b;
        [MethodImpl(MethodImplOptions.NoInlining)] private static double Pow2NegInv(double hl) => Math.Pow(2.0, -1.0 / hl);
        [MethodImpl(MethodImplOptions.NoInlining)] private static double Exp(double v) => Math.Exp(v);
        [MethodImpl(MethodImplOptions.NoInlining)] private static double Sin(double v) => Math.Sin(v);

        /// <summary>
        /// Probe inputs are parsed from text at run time with invariant culture.
        /// </summary>
        private static double P(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds key=value lines: runtime info, sizes, per-seed results after interleaved steps, a
        /// combined hash, then fixed numeric probes.
        /// </summary>
        public static List<string> WitnessReport(int seeds = 8, int brainTicks = 300, int bioTicks = 60)
        {
            // witness_version is the first line.
            var lines = new List<string>();
            lines.Add("witness_version=1");
            // runtime identification: tells builds on different runtimes and
            // architectures apart when their reports are compared.
            lines.Add("info_framework=" + RuntimeInformation.FrameworkDescription);
            // Architecture and bitness lines help tell reports apart when comparing them.
            lines.Add("info_os_arch=" + RuntimeInformation.OSArchitecture.ToString());
            lines.Add("info_process_arch=" + RuntimeInformation.ProcessArchitecture.ToString());
            lines.Add("info_is64=" + (Environment.Is64BitProcess ? "1" : "0"));
            lines.Add("sizes=" + NeuronCount + "," + DendriteCount + "," + ChemCount + "," + GeneCount + "," + LobeCount);
            lines.Add("steps=" + brainTicks + "," + bioTicks);

            var hashes = new StringBuilder();
            // Brain steps per bio step: 300 / 60 = 5; with bioTicks 0 the loop below does not run
            // and all brain steps happen afterward.
            int k = bioTicks > 0 ? brainTicks / bioTicks : brainTicks;

            for (int s = 0; s < seeds; s++)
            {
                // Seeds come from SHA-256 of a fixed label and the index, so every run produces
                // the same seeds.
                string seedHex = Sha256HexOfAscii("BUDDIES_WITNESS|" + s.ToString(CultureInfo.InvariantCulture));
                var o = new OrganismStub(seedHex);
                int done = 0;
                for (int t = 0; t < bioTicks; t++)
                {
                    // Each bio step follows k brain steps, so brain state is fed by chemistry from
                    // the previous bio step.
                    for (int sk = 0; sk < k; sk++) { o.StepBrain(); done++; }
                    o.StepBio();
                }
                // Remaining brain steps when brainTicks is not a multiple of bioTicks, e.g. 302
                // over 60 runs 2 extra.
                for (; done < brainTicks; done++) o.StepBrain();
                // The hash is taken after all steps.
                string seedHash = Hex8(o.HashState());

                // Only the first 16 hex characters of the seed are reported.
                lines.Add("seed_" + s + "=" + seedHex.Substring(0, 16));
                lines.Add("salt_" + s + "=" + Hex8(o.NoiseSalt));
                lines.Add("hash_" + s + "=" + seedHash);
                // Spot values for glucose, ATP and hunger, in six-decimal form.
                lines.Add("chem_glucose_" + s + "=" + ToFixed6(o._chem[C_GLUCOSE]) + "," + ToFixed6(o._chem[C_ATP]) + "," + ToFixed6(o._chem[C_HUNGER]));
                // Dendrite 0's weight, trace and slow weight.
                lines.Add("dend0_" + s + "=" + ToFixed6(o._dStr[0]) + "," + ToFixed6(o._elig[0]) + "," + ToFixed6(o._wSlow[0]));
                // Noise hash and sample of the first concept neuron, a lobe that receives noise.
                lines.Add("noise0_" + s + "=" + Hex8(o._noiseHashLast[o._lobeOffset[L_CONCEPT]]) + "," + R(o._noiseLast[o._lobeOffset[L_CONCEPT]]));

                if (s > 0) hashes.Append('|');
                hashes.Append(seedHash);
            }

            // Combines the per-seed hashes, joined by '|', into one SHA-256 digest.
            lines.Add("hash_all=" + Sha256HexOfAscii(hashes.ToString()));

            // From here on each probe records a value and, where given, its raw bits, for
            // comparing floating-point behaviour between runtimes.
            double pow = Pow2NegInv(P("6200"));
            lines.Add("pow2_neg_inv_6200=" + R(pow) + " bits=" + Bits(pow));
            // Traces the noise hash at tick 12345, index 77 and a fixed salt.
            NodeNoiseTrace(P("12345"), P("77"), 2654435769.0, out double s2, out double p3, out double p4, out uint nh);
            lines.Add("node_noise_12345_77_9e3779b9=" + Hex8(nh) + " " + nh.ToString(CultureInfo.InvariantCulture));
            lines.Add("node_noise_trace=" + R(s2) + "," + R(p3) + "," + R(p4) + " bits=" + Bits(s2) + "," + Bits(p3) + "," + Bits(p4));
            double ex = Exp(P("-0.1"));
            lines.Add("exp_neg_0_1=" + R(ex) + " bits=" + Bits(ex));
            double sn = Sin(P("1.0"));
            lines.Add("sin_1=" + R(sn) + " bits=" + Bits(sn));
            // Product near 1 minus 1; the result depends on whether the multiply and add are
            // rounded separately.
            double fa = MulAdd(P("1.0000001"), P("0.9999999"), P("-1.0"));
            lines.Add("fma_candidate=" + R(fa) + " bits=" + Bits(fa));
            // The result falls in the subnormal range.
            double dn = Mul(P("1e-310"), P("0.5"));
            lines.Add("denormal_1e-310_x_0_5=" + R(dn) + " bits=" + Bits(dn));
            // A value exactly representable in binary whose six-decimal rendering is a tie case.
            double tt = P("0.0078125");
            lines.Add("tofixed6_tie_0_0078125=" + ToFixed6(tt));
            lines.Add("tofixed6_samples=" + ToFixed6(P("0.1")) + "," + ToFixed6(P("0.1234565")) + "," + ToFixed6(P("-1e-9")) + "," + ToFixed6(P("123456.789012345")) + "," + ToFixed6(P("1e20")));
            lines.Add("fnv1a_hello=" + Fnv1aHex("hello"));
            // SeedInt at offset 0 of a normalised 16-digit key.
            lines.Add("seedint_zero_seed=" + Hex8(SeedInt(NormHex("ffffffff00000000"), 0)));
            // A fresh generator's first three outputs show whether the streams match.
            var mr = new Mulberry32(0x9e3779b9u);
            lines.Add("mulberry32_first3=" + R(mr.Next()) + "," + R(mr.Next()) + "," + R(mr.Next()));

            return lines;
        }

        #endregion

        #region constants

        /// <summary>
        /// Lobe names in L_ index order.
        /// </summary>
        private static readonly string[] LobeNames =
        {"stimulus", "noun", "verb", "drive", "general", "attention", "perception",
         "concept", "decision", "episodic", "social", "novelty", "self"};

        // neurons per lobe, stimulus..self, sums to NeuronCount (560).
        private static readonly int[] LobeSizes = { 40, 40, 16, 16, 32, 40, 64, 128, 16, 128, 16, 8, 16 };
        /// <summary>
        /// Only general, concept and decision are non-input; they alone receive dendrites and are
        /// evaluated.
        /// </summary>
        private static readonly bool[] LobeIsInput = { true, true, true, true, false, true, true, false, false, true, true, true, true };
        /// <summary>
        /// Noun, verb, attention and decision are flagged WTA, but StepBrain applies the flag only
        /// to evaluated lobes, so decision alone is affected.
        /// </summary>
        private static readonly bool[] LobeIsWta = { false, true, true, false, false, true, false, false, true, false, false, false, false };

        /// <summary>
        /// These lobes decay by 0.92 each brain tick before new spikes are written.
        /// </summary>
        private static readonly int[] FadingLobes = { L_VERB, L_ATTENTION, L_NOUN, L_EPISODIC };

        // stimulus-lobe chem inputs fed from _chem in InjectInputs every brain
        // tick, 18 slots at stimulus neurons 0..17.
        private static readonly int[] StimulusInputChems =
            { C_GLUCOSE, C_ATP, C_OXYGEN, C_CO2, C_TOXIN, C_HEAL, C_ADRENALIN, C_CORTISOL,
              C_SEROTONIN, C_DOPAMINE, C_OXYTOCIN, C_NOVELTY, C_COMFORT, C_PRESENCE, C_SOLACE,
              C_CRAFT, C_MAKE, C_NESTLE };

        #endregion

        #region nested types

        /// <summary>
        /// A struct, so BuildGenome and BuildBrain take it by ref; passing by value would replay
        /// the same draws.
        /// </summary>
        public struct Mulberry32
        {
            private Evolution.Organism.Mulberry32 _m;

            public Mulberry32(uint seed)
            {
                _m = new Evolution.Organism.Mulberry32(seed);
            }

            /// <summary>
            /// Raw generator state, readable and writable through the wrapped instance.
            /// </summary>
            public uint State
            {
                get => _m.State;
                set => _m.State = value;
            }

            public double Next() => _m.Next();

            public int NextInt(int lo, int hi) => _m.NextInt(lo, hi);
        }

        /// <summary>
        /// Field meaning depends on Kind: reactions use A and B as reactants and C and D as
        /// products (-1 absent), emitters A locus, B chemical, C threshold, D readout argument,
        /// receptors A chemical, B locus, C threshold, D write argument, Flags bit 2 reduces; Organ
        /// -1 means unbound.
        /// </summary>
        public struct Gene
        {
            public byte Kind;
            public int A;
            public int B;
            public int C;
            public int D;
            public int Mode;
            public int Flags;
            public float Rate;
            public int Organ;
        }

        /// <summary>
        /// One bytecode step: opcode and a constant argument in 0..255.
        /// </summary>
        public struct RuleStep
        {
            public byte Op;
            public byte Arg;
        }

        #endregion
    }
}
