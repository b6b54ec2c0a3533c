/*
 * Draws a Poisson-distributed number of mutations for each gamete side. For each one it picks a
 * kind from the side's per-10k rates, then a target allele weighted by Degree among the alleles
 * Eligible for that kind. It applies a point, switch, jump, duplication, cut or routine edit and
 * appends a MutationRecord to the caller's list. Point and switch edits share Step and Nudge to
 * size and bound numeric changes, and jumps use Other to move pointer-like fields to another value
 * in a fixed vocabulary or range. NUMERIC and POINTERS, indexed by the gene type's integer value,
 * decide which fields each type exposes, and Poisson tables are built in integer arithmetic and
 * cached per rate.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Mutation of gamete alleles: point, switch, duplication, deletion,
    /// jump and routine edits.  Every point, switch, jump and routine
    /// edit re-clamps the gene afterwards, and every edit is logged as
    /// a MutationRecord.
    /// </summary>
    public static class MutationEngine
    {
        /// <summary>emitter loci readable by every organism.</summary>
        public static readonly string[] EMITTER_LOCI = BuildEmitterLoci();

        /// <summary>
        /// Extends the shared emitter list with body-only loci. It copies EMITTER_LOCI, so that
        /// field must already be set; static initializers run in declaration order, and
        /// EMITTER_LOCI is declared above EMITTER_LOCI_BODY. The list passes through
        /// B22Hooks.EmitterLoci before it is frozen, so anything that call appends lands after the
        /// names added here.
        /// </summary>
        static string[] BuildEmitterLociBody()
        {
            var l = new List<string>(EMITTER_LOCI);
            // body-only loci
            l.Add("water"); l.Add("waterDeficit"); l.Add("fat");
            l.Add("amino"); l.Add("aminoDeficit"); l.Add("muscle");
            l.Add("ammonia"); l.Add("size");
            l.Add("fever"); l.Add("gutFull"); l.Add("gutEmpty");
            l.Add("fatDeficit"); l.Add("sickness");
            B22Hooks.EmitterLoci(l);
            return l.ToArray();
        }

        /// <summary>
        /// Base emitter vocabulary, used by jumps when the context is not body; OtherOf picks among
        /// these names by index. Eight numbered "ag:" and eight "ab:" loci, 0 through 7, close the
        /// list.
        /// </summary>
        static string[] BuildEmitterLoci()
        {
            var l = new List<string>
            {
                "clock", "glucose", "glucoseDeficit", "oxygen", "atp", "atpDeficit",
                "ageing", "toxin", "co2", "lifeStage", "organHealth", "energyUsed",
                "hunger", "fatigue", "pain", "fear", "loneliness", "boredom", "curiosity", "reward", "punish",
                "novelty", "arousal", "driveLoad", "contentment", "social", "learnable", "develop", "lifeFrac", "mastery", "growthDemand", "brainLoad", "structOpen", "daylight",
                "activity", "homeScent", "homeFar", "homeSet", "handNear", "comfortNear", "canvasNear", "cairnNear", "nestNear", "handFast", "handLoom",
                "glycogen", "glycogenDeficit", "cortisol", "driveWorst", "infection",
                "youngNeed", "partnerNear", "lymph"
            };
            for (int i = 0; i < 8; i++) l.Add("ag:" + i);
            for (int i = 0; i < 8; i++) l.Add("ab:" + i);
            return l.ToArray();
        }

        /// <summary>receptor loci readable by every organism.</summary>
        public static readonly string[] RECEPTOR_LOCI = BuildReceptorLoci();

        /// <summary>
        /// Built from RECEPTOR_LOCI, which is declared just above and so is already initialized
        /// when this runs; swapping the two declarations would hand a null array to the List
        /// constructor.
        /// </summary>
        public static readonly string[] RECEPTOR_LOCI_BODY = BuildReceptorLociBody();

        /// <summary>
        /// Needs only EMITTER_LOCI, which is declared earlier, so it may follow the receptor
        /// fields.
        /// </summary>
        public static readonly string[] EMITTER_LOCI_BODY = BuildEmitterLociBody();

        /// <summary>
        /// Vocabulary for part jumps: a jump replaces the current part with one of the other two,
        /// or with any of the three if the current value is not in the list.
        /// </summary>
        public static readonly string[] PARTS = { "body", "eye", "limb" };

        /// <summary>
        /// Continues the numbered ranges where the base list stops: rate:16 to rate:31 and clock:32
        /// to clock:63, so base and body together cover rate:1..31 and clock:0..63 with no overlap.
        /// Then B22Hooks.ReceptorLoci receives the list before it becomes an array.
        /// </summary>
        static string[] BuildReceptorLociBody()
        {
            var l = new List<string>(RECEPTOR_LOCI);
            l.Add("harm"); l.Add("grow");
            l.Add("setPoint");
            for (int i = 16; i < 32; i++) l.Add("rate:" + i);
            for (int i = 32; i < 64; i++) l.Add("clock:" + i);
            B22Hooks.ReceptorLoci(l);
            return l.ToArray();
        }

        /// <summary>
        /// The base numbered loci are rate:1 to rate:15, with no rate:0, and clock:0 to clock:31.
        /// </summary>
        static string[] BuildReceptorLoci()
        {
            var l = new List<string>
            {
                "lifeStage", "reactionRate", "plasticity", "salience", "restlessness", "confidence",
                "repair", "death", "social"
            };
            for (int i = 1; i < 16; i++) l.Add("rate:" + i);
            for (int i = 0; i < 32; i++) l.Add("clock:" + i);
            return l.ToArray();
        }

        /// <summary>
        /// Length of each cumulative table, which is also the ceiling on the drawn count: Poisson
        /// never returns more than 47.
        /// </summary>
        const int POISSON_K = 48;
        /// <summary>
        /// Number of tf ids, valid values 0 to 463; it is the domain for tf jumps, for "tf:N"
        /// emitter loci and for cis.tf switches.
        /// </summary>
        const int TF_COUNT = 464;
        /// <summary>
        /// Upper bound on a rule program's length; an insert at this length is refused and logged
        /// instead.
        /// </summary>
        const int MAX_RULE_STEPS = 32;

        // ------------------------------------------------------------- rates

        static readonly Dictionary<int, uint[]> _poisson = new Dictionary<int, uint[]>();
        /// <summary>
        /// Guards the _poisson cache. The lock covers only the lookup and the store, not the build,
        /// so two threads asking for a new rate at once may both build it; the tables are
        /// deterministic, so whichever store lands last holds identical contents.
        /// </summary>
        static readonly object _poissonGate = new object();

        /// <summary>
        /// Cumulative P(X&lt;=k), X~Poisson(lambda), in 2^-32 units, with the
        /// arithmetic done in exact integers on a 2^160 fixed-point ruler.
        /// No floating point anywhere, so the same table comes out on every
        /// platform and .NET version.  The last entry is forced to the top.
        /// </summary>
        public static uint[] PoissonTable(int lambdaPpm)
        {
            lock (_poissonGate)
            {
                if (_poisson.TryGetValue(lambdaPpm, out var cached)) return cached;
            }
            // Building outside the lock keeps other callers' lookups from waiting on the
            // BigInteger work.
            var made = BuildPoisson(lambdaPpm);
            lock (_poissonGate) _poisson[lambdaPpm] = made;
            return made;
        }

        /// <summary>
        /// Takes lambda as ppm / 1,000,000. It computes e^-lambda as the Taylor sum of
        /// (-lambda)^k/k!, each term made from the previous by multiplying by ppm and dividing by
        /// 1,000,000·k, all scaled by 2^160. The cumulative table then adds lambda^k/k!·e^-lambda
        /// term by term and rescales each partial sum to 2^32. Example, ppm 1,000,000 (lambda 1):
        /// e^-1 ≈ 0.3679, so entry 0 ≈ 0.3679·2^32 ≈ 1.58e9, and entry 1 adds as much again, ≈
        /// 3.16e9.
        /// </summary>
        static uint[] BuildPoisson(int ppm)
        {
            var one = BigInteger.One << 160;
            var lam = (BigInteger)ppm;
            var k1 = (BigInteger)1000000;
            // A = e^-lambda in the same 2^160 ruler
            var term = one;
            var expNeg = one;
            // The series stops once a term truncates to zero, or after 1999 terms at most.
            for (int k = 1; k < 2000; k++)
            {
                term = term * lam / (k1 * k);
                if (term.IsZero) break;
                // Odd powers of -lambda are negative, so odd terms are subtracted.
                if ((k & 1) == 1) expNeg -= term; else expNeg += term;
            }
            var table = new uint[POISSON_K];
            BigInteger scale = BigInteger.One << 32;
            // t starts as e^-lambda, the probability of a zero count.
            BigInteger t = expNeg;                 // lambda^k/k! * A, k = 0
            BigInteger partial = BigInteger.Zero;
            for (int k = 0; k < POISSON_K; k++)
            {
                // Each step turns t from lambda^(k-1)/(k-1)!·e^-lambda into lambda^k/k!·e^-lambda.
                if (k > 0) t = t * lam / (k1 * k);
                partial += t;
                // Multiplies by 2^32 before dividing by 2^160, so truncation happens only once. A
                // sum at or above 1.0 saturates at uint.MaxValue, because 2^32 itself does not fit
                // in a uint.
                var uq = partial * scale / one;
                table[k] = uq >= scale ? uint.MaxValue : (uint)uq;
            }
            // With the top entry at the maximum, every draw stops at index 47 or earlier.
            table[POISSON_K - 1] = uint.MaxValue;
            return table;
        }

        /// <summary>
        /// Count from the table: first k whose cumulative probability
        /// exceeds the draw.
        /// </summary>
        public static int Poisson(GeneRng rng, int lambdaPpm)
        {
            // A zero or negative rate yields no mutations and builds no table.
            if (lambdaPpm <= 0) return 0;
            var table = PoissonTable(lambdaPpm);
            uint u = rng.U32();
            // Linear scan for the first k with u below table[k]. With lambda 1, u = 2,000,000,000
            // is at or above table[0] ≈ 1.58e9 but below table[1] ≈ 3.16e9, so the count is 1.
            int k = 0;
            while (k < table.Length - 1 && u >= table[k]) k++;
            return k;
        }

        // ------------------------------------------------------------ mutate

        internal static void Mutate(Chromosome[][] gam, GeneRng rng, BirthContext ctx, List<MutationRecord> recs)
        {
            // Numbers every mutation across both sides in draw order, including any dropped for an
            // empty pool; it keys CopyLocus, so duplicated loci derive from this counter.
            int sequence = 0;
            for (int side = 0; side < 2; side++)
            {
                // Each side reads its own MutationConfig for the rate, the operation mix, the step
                // range and DupDegree.
                var cfg = ctx.CfgOf(side);
                // Despite its name, this holds the drawn number of mutations for this side, not a
                // rate.
                int lambdaPpm = Poisson(rng, cfg.LambdaPpm);
                for (int m = 0; m < lambdaPpm; m++)
                {
                    int seq = sequence++;

                    // roll the operation
                    int roll = rng.Below(10000);
                    GeneOp op;
                    // Cumulative thresholds: roll is reduced by each rate in turn, so the ops take
                    // slices of 0..9999 in the order point, switch, dup, cut, jump, and whatever
                    // the five rates leave goes to Routine. With rates 6000, 2000, 500, 500 and
                    // 500, a roll of 7500 passes point, becomes 1500 and lands in Switch; a roll
                    // of 9600 ends as Routine.
                    if (roll < cfg.PointPer10k) op = GeneOp.Point;
                    else if ((roll -= cfg.PointPer10k) < cfg.SwitchPer10k) op = GeneOp.Switch;
                    else if ((roll -= cfg.SwitchPer10k) < cfg.DupPer10k) op = GeneOp.Dup;
                    else if ((roll -= cfg.DupPer10k) < cfg.CutPer10k) op = GeneOp.Cut;
                    else if ((roll -= cfg.CutPer10k) < cfg.JumpPer10k) op = GeneOp.Jump;
                    else op = GeneOp.Routine;

                    // degree-weighted choice over the eligible alleles on that side
                    long pool = 0;
                    // The p loop runs once, for this side's gamete only, over its 20 chromosomes.
                    // pool is the sum of Degree over the alleles eligible for the chosen op.
                    for (int p = side; p <= side; p++)
                        for (int c = 0; c < 20; c++)
                        {
                            var chromo = gam[p][c];
                            for (int i = 0; i < chromo.Genes.Count; i++)
                                if (Eligible(chromo.Genes[i], op))
                                    pool += chromo.Genes[i].Degree;
                        }
                    // With no eligible allele, the mutation is dropped with no record, though its
                    // sequence number has already been used.
                    if (pool == 0) continue;
                    // Degree-weighted pick: key is walked down the same eligible alleles in the
                    // same order, losing each Degree until it falls inside one. With eligible
                    // degrees 3, 1, 4 (pool 8), key 3 skips the first (3 is not below 3), becomes
                    // 0 and picks the second; key 5 becomes 2, then 1, and picks the third. The
                    // pool is capped at int.MaxValue because Below takes an int.
                    var key = rng.Below((int)Math.Min(pool, int.MaxValue));
                    int bp = -1, bc = -1, bi = -1;
                    for (int p = side; p <= side && bi < 0; p++)
                        for (int c = 0; c < 20 && bi < 0; c++)
                        {
                            var chromo = gam[p][c];
                            for (int i = 0; i < chromo.Genes.Count; i++)
                            {
                                var a = chromo.Genes[i];
                                if (!Eligible(a, op)) continue;
                                if (key < a.Degree) { bp = p; bc = c; bi = i; break; }
                                key -= a.Degree;
                            }
                        }

                    // The chosen Allele object is edited in place for point, switch, routine and
                    // jump edits, which is why the restamping after the switch can still use it.
                    var chromo2 = gam[bp][bc];
                    var it = chromo2.Genes[bi];
                    // Locus and type are captured before the edit, so the record shows the target
                    // as it was chosen.
                    var rec = new MutationRecord { Op = op, Side = bp, Pair = bc, Locus = it.Locus, Type = it.Gene.Type };

                    switch (op)
                    {
                        case GeneOp.Point: Point(it, rng, cfg, rec); break;
                        case GeneOp.Switch: Switch(it, rng, cfg, rec); break;
                        case GeneOp.Routine: MindWays.Edit(it, rng, rec); break;
                        case GeneOp.Jump:
                            // Jumps route by gene type. Tract genes go to MindMut.JumpTract, which
                            // also receives the whole gamete, and behaviour genes go to
                            // MindBehave.Jump. All others use the local Jump, where the context's
                            // body, mind and form flags choose the vocabularies and ranges.
                            if (it.Gene.Type == GeneType.MindTract) MindMut.JumpTract(it, gam, rng, rec);
                            else if (MindBehave.IsBehave(it.Gene.Type)) MindBehave.Jump(it, rng, rec);
                            else Jump(it, rng, rec, ctx.Body, ctx.Mind, ctx.Form); break;
                        case GeneOp.Dup:
                            if (it.Gene.Type == GeneType.MindLobe)
                            {
                                // a lobe line duplicates as a unit
                                int ls = seq;
                                // inn is derived from this lobe's locus and this mutation's
                                // sequence number under the "VB-MIND-INST" key. Each allele
                                // CopyLobe copies gets its own "VB-DUP" locus from the callback,
                                // keyed by the same sequence number and the index kk that CopyLobe
                                // supplies.
                                ulong inn = ctx.CopyLocus("VB-MIND-INST", it.Locus, seq, 0, 0);
                                int dup = it.Gene.Inst;
                                int ninst = MindMut.CopyLobe(gam[bp], bc, bi, gam, inn, ctx.Generation,
                                    cfg.DupDegree,
                                    (ulong pl, int kk) => ctx.CopyLocus("VB-DUP", pl, ls, kk, 1));
                                // Reads the allele directly after the original, and uses 0 when
                                // CopyLobe reports no copies. Before holds the lobe's previous
                                // Inst, and After holds CopyLobe's return value.
                                rec.NewLocus = ninst > 0 ? gam[bp][bc].Genes[bi + 1].Locus : 0;
                                rec.Field = "lobe copy";
                                rec.Before = dup;
                                rec.After = ninst;
                                break;
                            }
                            // A plain duplicate is a clone inserted directly after the original on
                            // the same chromosome. It gets a new locus, the configured DupDegree
                            // as its weight, and an origin of this generation with the Dup op.
                            var dupAllele = it.Clone();
                            dupAllele.Locus = ctx.CopyLocus("VB-DUP", it.Locus, seq, 0, 0);
                            dupAllele.Degree = cfg.DupDegree;
                            dupAllele.OriginGen = ctx.Generation; dupAllele.OriginOp = GeneOp.Dup;
                            chromo2.Genes.Insert(bi + 1, dupAllele);
                            rec.NewLocus = dupAllele.Locus;
                            rec.Field = "allele"; rec.Before = 1; rec.After = 2;
                            // In a Form context, Edition3.NewEntry also receives the gamete, the
                            // new allele and the record.
                            if (ctx.Form) Edition3.NewEntry(gam, dupAllele, rec);
                            break;
                        case GeneOp.Cut:
                            // Inst is read before RemoveAt, because it goes with the allele. A
                            // removed lobe with a positive Inst then has MindMut.CutTracts run
                            // over its side's chromosomes, and the record is relabelled as a lobe
                            // copy.
                            int discut = it.Gene.Type == GeneType.MindLobe ? it.Gene.Inst : 0;
                            chromo2.Genes.RemoveAt(bi);
                            rec.Field = "allele"; rec.Before = 1; rec.After = 0;
                            if (discut > 0) { MindMut.CutTracts(gam[bp], discut); rec.Field = "lobe copy"; }
                            break;
                    }

                    // Re-clamps the edited gene, keeping it as edited when ClampGene returns null.
                    // It resets Hid and HidEarly and stamps the allele's origin with this
                    // generation and op. Dup and Cut skip this: the duplicate already carries the
                    // stamp set above, and a cut leaves nothing to stamp.
                    if (op == GeneOp.Point || op == GeneOp.Switch || op == GeneOp.Jump || op == GeneOp.Routine)
                    {
                        it.Gene = Genes.ClampGene(it.Gene) ?? it.Gene;
                        it.Gene.Hid = 0;
                        it.Gene.HidEarly = false;
                        it.OriginGen = ctx.Generation; it.OriginOp = op;
                    }
                    // Records are appended even for a refused lobe insert or delete, which show
                    // Before equal to After.
                    recs.Add(rec);
                }
            }
            // Copy-number refraction (see MindMut.RateCopies), skipped under
            // the no-dup and fixed-brain ablations.
            if (ctx.Mind && !Ablation.NoDup && !Ablation.FixedBrain)
                MindMut.RateCopies(gam, ctx, recs);
        }

        static bool Eligible(Allele a, GeneOp op)
        {
            // An allele with zero or negative Degree, or with no gene, is never a target; it also
            // could not carry weight in the pick.
            if (a.Degree <= 0 || a.Gene == null) return false;
            // Fixed-brain ablation: brain loci are not mutation targets, so the
            // controlled twin keeps the parent's brain pairing exactly.
            if (Ablation.FixedBrain && Ablation.IsBrainGene(a.Gene.Type)) return false;
            var h = a.Gene.Header;
            // Routine ops take only Routine genes flagged MutPoint. Routine genes with MutPoint
            // can also be drawn for point, switch and jump through the default case below.
            if (op == GeneOp.Routine) return a.Gene.Type == GeneType.Routine && h.MutPoint;
            // A lobe line duplicates only in role 1, is cut only when it has a
            // parent, and never jumps.
            if (a.Gene.Type == GeneType.MindLobe)
            {
                if (op == GeneOp.Dup) return h.MutDup && a.Gene.Role == 1;
                // A lobe line with Parent 0 is a root and is never eligible for a cut.
                if (op == GeneOp.Cut) return h.MutCut && a.Gene.Parent > 0;   // root is a lineage, never cut
                if (op == GeneOp.Jump) return false;
            }
            // Voice and Form genes are never duplicated or cut; their other
            // mutations follow the header's mut flags below.
            if (a.Gene.Type == GeneType.Voice)
            {
                if (op == GeneOp.Dup || op == GeneOp.Cut) return false;
            }
            if (a.Gene.Type == GeneType.Form)
            {
                if (op == GeneOp.Dup || op == GeneOp.Cut) return false;
            }
            switch (op)
            {
                case GeneOp.Dup: return h.MutDup;
                case GeneOp.Cut: return h.MutCut;
                // Point, switch and jump all share the MutPoint flag.
                default: return h.MutPoint;
            }
        }

        // ------------------------------------------------------------ point

        /// <summary>step size scaled by the configured permille range and the
        /// allele's degree, with a random direction.</summary>
        static int Step(GeneRng rng, MutationConfig cfg, long scale, int degree, out int dir)
        {
            int permille = rng.Range(cfg.StepMinPermille, cfg.StepMaxPermille);
            // Direction is chosen by one coin flip from Below(2).
            dir = rng.Below(2) == 0 ? 1 : -1;
            // Degree 128 is the unit weight: at degree 128 the step is permille thousandths of
            // scale, and other degrees scale it in proportion. With scale 255, permille 50 and
            // degree 128: 255·50·128/128000 = 12.75, truncated to 12. The result is held to at
            // least 1 and at most 1,000,000, so the step is never zero.
            long mag = scale * permille * degree / 128000L;
            return (int)(mag < 1 ? 1 : mag > 1000000 ? 1000000 : mag);
        }

        /// <summary>moves v by mag in dir, or the other way when that leaves
        /// [lo, hi], then clamps.</summary>
        static int Nudge(int v, int lo, int hi, int mag, int dir)
        {
            // The sum is computed in long, so v plus a step of up to 1,000,000 cannot overflow
            // before the range checks.
            long n = v + (long)dir * mag;
            // Reflects before clamping. With v 250, range 0..255, mag 12 and dir +1, 262 is out of
            // range, so 238 is used. Only when both directions leave the range does the clamp act:
            // with v 5, range 0..8 and mag 20, both 25 and -15 are out, so the result is 0, the
            // bound on the reflected side.
            if (n < lo || n > hi) n = v - (long)dir * mag;
            if (n < lo) n = lo;
            if (n > hi) n = hi;
            return (int)n;
        }

        /// <summary>
        /// Gives a numeric field's legal range and whether its steps scale with the current value
        /// (magnitude) or with the width of the range. Unlisted fields keep 0..255, scaled by
        /// width. Amount is a magnitude field in 1..64 only on Effector genes.
        /// </summary>
        static void Spec(GeneType t, NF f, out int lo, out int hi, out bool magnitude)
        {
            lo = 0; hi = 255; magnitude = false;
            switch (f)
            {
                case NF.HalfLife: lo = 1; hi = 65535; magnitude = true; break;
                case NF.Stoich:
                case NF.ClockRate:
                case NF.Budget:
                case NF.Init: lo = 1; hi = 255; magnitude = true; break;
                case NF.W:
                case NF.H: lo = 1; hi = 64; magnitude = true; break;
                case NF.FanIn: lo = 1; hi = 8; magnitude = true; break;
                case NF.Cell: hi = 4095; break;
                case NF.Hue: hi = 359; break;
                case NF.Pose: hi = 63; break;
                case NF.Amount:
                    if (t == GeneType.Effector) { lo = 1; hi = 64; magnitude = true; }
                    break;
            }
        }

        /// <summary>
        /// A single point mutation outside the Mutate loop, using MutationConfig.Default when no
        /// config is given. It clamps the gene and clears Hid like Mutate does, but it does not
        /// check eligibility or set OriginGen and OriginOp.
        /// </summary>
        public static MutationRecord PointOnce(Allele a, GeneRng rng, MutationConfig cfg = null)
        {
            var rec = new MutationRecord { Op = GeneOp.Point, Locus = a.Locus, Type = a.Gene.Type };
            Point(a, rng, cfg ?? MutationConfig.Default, rec);
            a.Gene = Genes.ClampGene(a.Gene) ?? a.Gene;
            a.Gene.Hid = 0;
            a.Gene.HidEarly = false;
            return rec;
        }

        static void Point(Allele a, GeneRng rng, MutationConfig cfg, MutationRecord rec)
        {
            var g = a.Gene;
            NF forced = NF.Init;
            bool isForced = false;
            if (g.Type == GeneType.MindLobe)
            {
                // A lobe point edit either completes inside PointMindLobe or hands back one field,
                // W, H or RuleArg, to edit below in place of a random choice.
                if (PointMindLobe(a, rng, cfg, rec, out forced)) return;
                isForced = true;
            }
            if (MindBehave.IsBehave(g.Type))
            {
                // Behaviour genes make their own edit; the lambda lends them Step's sizing and
                // returns the step already signed.
                MindBehave.Point(a, rng, (long sc, int dg) =>
                {
                    int mag = Step(rng, cfg, sc, dg, out int dir);
                    return dir * mag;
                }, rec);
                return;
            }
            if (g.Type == GeneType.Mhc)
            {
                // Flips one of the 16 low bits, and the mask keeps the value within 16 bits.
                int bit = rng.Below(16);
                int old = g.Value;
                g.Value = (old ^ (1 << bit)) & 0xFFFF;
                rec.Field = "pattern"; rec.Before = old; rec.After = g.Value;
                return;
            }
            // The NUMERIC row is chosen by the gene type's integer value.
            var fields = NUMERIC[(int)g.Type];
            NF f = isForced ? forced : fields[rng.Below(fields.Length)];
            int sub = -1;
            if (f == NF.Stoich)
            {
                int nin = g.In == null ? 0 : g.In.Length;
                int nout = g.Out == null ? 0 : g.Out.Length;
                // With no In or Out pairs there is no coefficient to move, so Rate is mutated
                // instead. Otherwise sub indexes the In pairs first, then the Out pairs.
                if (nin + nout == 0) f = NF.Rate;
                else sub = rng.Below(nin + nout);
            }
            if (f == NF.RuleArg)
            {
                // A missing or empty rule is legalized first, so sub has a step to index.
                if (g.SvRule == null || g.SvRule.Length == 0) g.SvRule = SvRule.Legalize(g.SvRule);
                sub = rng.Below(g.SvRule.Length);
            }
            Spec(g.Type, f, out int lo, out int hi, out bool magnitude);
            int before = Get(g, f, sub);
            // The step scale is 360 for Hue; for magnitude fields it is the current value, at
            // least 1, so the change is relative; for other fields it is the width of the range. A
            // HalfLife of 1000 at permille 50 and degree 128 moves by 50.
            int step = Step(rng, cfg, f == NF.Hue ? 360 : magnitude ? Math.Max(1, before) : hi - lo, a.Degree, out int sign);
            // Hue wraps around the circle instead of reflecting: 350 + 20 gives 10, and 5 - 20
            // gives 345. Other fields go through Nudge.
            int after = f == NF.Hue
                ? (int)(((before + (long)sign * step) % 360 + 360) % 360)
                : Nudge(before, lo, hi, step, sign);
            Set(g, f, sub, after);
            rec.Field = FieldName(g, f, sub);
            rec.Before = before; rec.After = after;
        }

        /// <summary>
        /// Point mutation of a lobe line.  Returns false with the numeric
        /// field to mutate in <paramref name="forced"/>; otherwise edits the
        /// rule program, the learning parameters or the position itself.
        /// </summary>
        static bool PointMindLobe(Allele a, GeneRng rng, MutationConfig cfg, MutationRecord rec, out NF forced)
        {
            var g = a.Gene;
            // The roll out of 36 sets the odds. 0–7 picks W, 8–15 picks H and 16–23 a rule
            // argument, and these three return false. 24–25 changes a step's op, 26 inserts a
            // step, 27 deletes one and 28–33 edits a learning parameter. The rest, 34–35, or 28–35
            // under Ablation.FixedLearn, moves the position.
            int roll = rng.Below(36);
            forced = NF.W;
            if (roll < 24)
            {
                forced = roll < 8 ? NF.W : roll < 16 ? NF.H : NF.RuleArg;
                return false;
            }
            // The structural edits below need at least one step, so an empty rule is legalized
            // first.
            if (g.SvRule == null || g.SvRule.Length == 0) g.SvRule = SvRule.Legalize(g.SvRule);
            var rule = g.SvRule;
            int len = rule.Length;
            if (roll < 26)
            {
                int at = rng.Below(len);
                int old = rule[at].Op;
                int pick = rng.Below(25);
                // Skipping old guarantees a change: pick in 0..24 maps onto 0..25 without old.
                // With old 3, pick 3 becomes 4 and pick 2 stays 2.
                int op = pick >= old ? pick + 1 : pick;
                rule[at] = new SvStep(op, rule[at].Arg);
                rec.Field = "rule[" + JsNum.IntStr(at) + "].op";
                rec.Before = old; rec.After = op;
                return true;
            }
            if (roll == 26)
            {
                // At the step limit the insert is refused; the trace is hit and the record keeps
                // Before equal to After.
                if (len >= MAX_RULE_STEPS)
                {
                    MindTrace.Hit(null, "program insert refused at the VM's " + MAX_RULE_STEPS + " steps");
                    rec.Field = "rule.insert (refused at " + MAX_RULE_STEPS + ")";
                    rec.Before = len; rec.After = len;
                    return true;
                }
                // The new step goes at any of len + 1 positions, with a random op in 0..25 and a
                // random arg in 0..255.
                int at = rng.Below(len + 1);
                int op = rng.Below(26);
                int arg = rng.Below(256);
                var grown = new SvStep[len + 1];
                // Copies the old steps around the new one: with len 3 and at 1, the result is
                // old0, new, old1, old2.
                for (int i = 0, j = 0; i <= len; i++)
                    grown[i] = i == at ? new SvStep(op, arg) : rule[j++];
                g.SvRule = grown;
                rec.Field = "rule.insert[" + JsNum.IntStr(at) + "]";
                rec.Before = len; rec.After = len + 1;
                return true;
            }
            if (roll == 27)
            {
                // A program is never shrunk below one step.
                if (len <= 1)
                {
                    MindTrace.Hit(null, "program delete refused at 1 step");
                    rec.Field = "rule.delete (refused at 1)";
                    rec.Before = len; rec.After = len;
                    return true;
                }
                int at = rng.Below(len);
                var shrunk = new SvStep[len - 1];
                for (int i = 0, j = 0; i < len; i++)
                    if (i != at) shrunk[j++] = rule[i];
                g.SvRule = shrunk;
                rec.Field = "rule.delete[" + JsNum.IntStr(at) + "]";
                rec.Before = len; rec.After = len - 1;
                return true;
            }
            if (roll < 34 && !Ablation.FixedLearn)
            {
                // A missing or empty parameter set is filled with MindLearn.Founder's values for
                // the gene's role before indexing.
                if (g.Learn == null || g.Learn.Length == 0) g.Learn = MindLearn.Founder(g.Role);
                int ix = rng.Below(g.Learn.Length);
                int old = g.Learn[ix];
                int lo = MindLearn.LO[ix], hi = MindLearn.HI[ix];
                // The step scales with the parameter's current value, at least 1, so the change is
                // relative.
                int mag = Step(rng, cfg, Math.Max(1, old), a.Degree, out int dir);
                long up = old + (long)dir * mag;
                long down = old - (long)dir * mag;
                int now = Nudge(old, lo, hi, mag, dir);
                // When neither direction fits, Nudge returns a clamped bound, and the trace
                // records that the parameter was held there.
                if ((up < lo || up > hi) && (down < lo || down > hi))
                    MindTrace.Hit(null, "plasticity " + MindLearn.NAMES[ix] + " held at its bound " + now);
                g.Learn[ix] = now;
                rec.Field = "learn." + MindLearn.NAMES[ix];
                rec.Before = old; rec.After = now;
                return true;
            }
            int axis = rng.Below(3);
            int was = axis == 0 ? g.PosX : axis == 1 ? g.PosY : g.PosZ;
            // Scale 64 over the range -127..127: at degree 128 and permille 50 the step is
            // 64·50·128/128000 = 3.2, truncated to 3.
            int step = Step(rng, cfg, 64, a.Degree, out int sign);
            int pos = Nudge(was, -127, 127, step, sign);
            if (axis == 0) g.PosX = pos;
            else if (axis == 1) g.PosY = pos;
            else g.PosZ = pos;
            rec.Field = axis == 0 ? "pos.x" : axis == 1 ? "pos.y" : "pos.z";
            rec.Before = was; rec.After = pos;
            return true;
        }

        /// <summary>
        /// Reads the field f names; sub picks the pair or rule step. Pairs hold the chem id at [0],
        /// which Jump moves, and the coefficient at [1], which point edits move. A sub at or beyond
        /// In's length addresses Out: with two In pairs, sub 3 reads Out[1].
        /// </summary>
        static int Get(Gene g, NF f, int sub)
        {
            switch (f)
            {
                case NF.HalfLife: return g.HalfLife;
                case NF.Value: return g.Value;
                case NF.Rate: return g.Rate;
                case NF.Stoich:
                    int nin = g.In.Length;
                    return sub >= nin ? g.Out[sub - nin][1] : g.In[sub][1];
                case NF.Gain: return g.Gain;
                case NF.Threshold: return g.Threshold;
                case NF.Nominal: return g.Nominal;
                case NF.W: return g.W;
                case NF.H: return g.H;
                case NF.RuleArg: return g.SvRule[sub].Arg;
                case NF.FanIn: return g.FanIn;
                case NF.Cell: return g.Cell;
                case NF.Amount: return g.Amount;
                case NF.LifeForce: return g.LifeForce;
                case NF.AtpDamage: return g.AtpDamage;
                case NF.ClockRate: return g.ClockRate;
                case NF.Hue: return g.Hue;
                case NF.Pose: return g.Pose;
                case NF.Budget: return g.Budget;
                case NF.Verdict: return g.Verdict;
                case NF.Init: return g.Init;
                default: return 0;
            }
        }

        /// <summary>
        /// Mirrors Get. A RuleArg write rebuilds the SvStep and keeps its op.
        /// </summary>
        static void Set(Gene g, NF f, int sub, int v)
        {
            switch (f)
            {
                case NF.HalfLife: g.HalfLife = v; break;
                case NF.Value: g.Value = v; break;
                case NF.Rate: g.Rate = v; break;
                case NF.Stoich:
                    int nin = g.In.Length;
                    if (sub < nin) g.In[sub][1] = v;
                    else g.Out[sub - nin][1] = v;
                    break;
                case NF.Gain: g.Gain = v; break;
                case NF.Threshold: g.Threshold = v; break;
                case NF.Nominal: g.Nominal = v; break;
                case NF.W: g.W = v; break;
                case NF.H: g.H = v; break;
                case NF.RuleArg: g.SvRule[sub] = new SvStep(g.SvRule[sub].Op, v); break;
                case NF.FanIn: g.FanIn = v; break;
                case NF.Cell: g.Cell = v; break;
                case NF.Amount: g.Amount = v; break;
                case NF.LifeForce: g.LifeForce = v; break;
                case NF.AtpDamage: g.AtpDamage = v; break;
                case NF.ClockRate: g.ClockRate = v; break;
                case NF.Hue: g.Hue = v; break;
                case NF.Pose: g.Pose = v; break;
                case NF.Budget: g.Budget = v; break;
                case NF.Verdict: g.Verdict = v; break;
                case NF.Init: g.Init = v; break;
            }
        }

        /// <summary>
        /// Builds the label stored in MutationRecord.Field. The default lowercases only the first
        /// letter, so Threshold becomes "threshold" and W becomes "w"; the multi-word names are
        /// spelled out above it.
        /// </summary>
        static string FieldName(Gene g, NF f, int sub)
        {
            switch (f)
            {
                case NF.Stoich:
                    int nin = g.In.Length;
                    return sub >= nin
                        ? "out[" + JsNum.IntStr(sub - nin) + "].stoich"
                        : "in[" + JsNum.IntStr(sub) + "].stoich";
                case NF.RuleArg: return "rule[" + JsNum.IntStr(sub) + "].arg";
                case NF.HalfLife: return "halfLife";
                case NF.LifeForce: return "lifeForce";
                case NF.AtpDamage: return "atpDamage";
                case NF.ClockRate: return "clockRate";
                case NF.FanIn: return "fanIn";
                default:
                    var name = f.ToString();
                    return char.ToLowerInvariant(name[0]) + name.Substring(1);
            }
        }

        // ----------------------------------------------------------- switch

        static void Switch(Allele a, GeneRng rng, MutationConfig cfg, MutationRecord rec)
        {
            // The header is edited in place, through h.
            var h = a.Gene.Header;
            // With a cis condition the four edits are cis, stages, dominance and silent. Without
            // one, the draw is shifted up by one, so case 0 is never reached and the other three
            // share the odds.
            int which = rng.Below(h.HasCis ? 4 : 3);
            if (!h.HasCis) which++;
            switch (which)
            {
                case 0:
                {
                    int part = rng.Below(3);
                    if (part == 0)
                    {
                        // Same skip trick as elsewhere: the new tf is any of the other 463 ids.
                        int pick = rng.Below(TF_COUNT - 1);
                        int tf = pick >= h.Cis.Tf ? pick + 1 : pick;
                        rec.Sub = 1; rec.Field = "cis.tf"; rec.Before = h.Cis.Tf; rec.After = tf;
                        h.Cis = new CisCondition(tf, h.Cis.Op, h.Cis.Level);
                        return;
                    }
                    if (part == 1)
                    {
                        // Flips an op of 0 to 1 and an op of 1 to 0.
                        int cop = 1 - h.Cis.Op;
                        rec.Sub = 2; rec.Field = "cis.op"; rec.Before = h.Cis.Op; rec.After = cop;
                        h.Cis = new CisCondition(h.Cis.Tf, cop, h.Cis.Level);
                        return;
                    }
                    int mag = Step(rng, cfg, 255, a.Degree, out int dir);
                    int level = Nudge(h.Cis.Level, 0, 255, mag, dir);
                    rec.Sub = 3; rec.Field = "cis.level"; rec.Before = h.Cis.Level; rec.After = level;
                    h.Cis = new CisCondition(h.Cis.Tf, h.Cis.Op, level);
                    return;
                }
                case 1:
                {
                    // Stages are worked on as a 7-bit mask, one bit per life stage.
                    int mask = StageMask(h.Stages);
                    int kind = rng.Below(3);
                    int next;
                    if (kind == 0)
                    {
                        int bit = rng.Below(7);
                        // Toggling the only set bit would empty the mask, so a different bit is
                        // taken: adding 1 to 6 and wrapping mod 7 reaches each of the other six
                        // bits.
                        if (mask == 1 << bit) bit = (bit + 1 + rng.Below(6)) % 7;
                        next = mask ^ (1 << bit);
                    }
                    else if (kind == 1) next = (mask >> 1) | (mask & 1);
                    else next = ((mask << 1) & 127) | (mask & 64);
                    // The result can be empty only when the mask was already empty, and then the
                    // mask is kept.
                    if (next == 0) next = mask;
                    // Sub codes 1 to 6 tell apart the switch kinds in the record: cis tf, op and
                    // level, stages, dominance and silent.
                    rec.Sub = 4; rec.Field = "stages"; rec.Before = mask; rec.After = next;
                    h.Stages = StagesOf(next);
                    return;
                }
                case 2:
                {
                    int mag = Step(rng, cfg, 255, a.Degree, out int dir);
                    // Dominance belongs to the allele, not the gene, and stays in 0..255.
                    int dom = Nudge(a.Dominance, 0, 255, mag, dir);
                    rec.Sub = 5; rec.Field = "dominance"; rec.Before = a.Dominance; rec.After = dom;
                    a.Dominance = dom;
                    return;
                }
                default:
                    // Silent is simply toggled, and the record logs it as 1 or 0.
                    rec.Sub = 6; rec.Field = "silent";
                    rec.Before = a.Silent ? 1 : 0;
                    rec.After = a.Silent ? 0 : 1;
                    a.Silent = !a.Silent;
                    return;
            }
        }

        public static int StageMask(string[] stages)
        {
            // A StageBits result of 255 means all seven stages (127); any other value keeps its
            // low seven bits.
            int bits = Genes.StageBits(stages);
            return bits != 255 ? bits & 127 : 127;
        }

        public static string[] StagesOf(int mask)
        {
            // Both a full mask and an empty mask come back as "*", the all-stages form. Otherwise
            // bit i selects Norvanor.LIFE_STAGES[i].
            mask &= 127;
            if (mask == 127 || mask == 0) return new[] { "*" };
            var l = new List<string>(7);
            for (int i = 0; i < 7; i++)
                if ((mask & (1 << i)) != 0) l.Add(Norvanor.LIFE_STAGES[i]);
            return l.ToArray();
        }

        // ------------------------------------------------------------- jump

        /// <summary>a uniform value in [0, domain) other than cur.</summary>
        static int Other(GeneRng rng, int domain, int cur)
        {
            // A current value outside the domain, including -1 from a failed lookup, allows any
            // value.
            if (cur < 0 || cur >= domain) return rng.Below(domain);
            // Skips cur by shifting picks at or above it: with domain 4 and cur 2, picks 0, 1 and
            // 2 map to 0, 1 and 3.
            int pick = rng.Below(domain - 1);
            return pick < cur ? pick : pick + 1;
        }

        static string OtherOf(GeneRng rng, string[] vocab, string cur)
        {
            // A name that is null or not in the vocabulary gives an IndexOf of -1, so any entry
            // may be chosen.
            return vocab[Other(rng, vocab.Length, Array.IndexOf(vocab, cur))];
        }

        static string OtherEmitterLocus(GeneRng rng, string cur, bool body)
        {
            // Half the jumps go to a named locus and half to a tf locus. A named current locus
            // parses to -1 in TfIndexOf, so any tf id is allowed; a "tf:" current locus is absent
            // from the name list, so any name is allowed.
            if (rng.Below(2) == 0) return OtherOf(rng, body ? EMITTER_LOCI_BODY : EMITTER_LOCI, cur);
            return "tf:" + JsNum.IntStr(Other(rng, TF_COUNT, TfIndexOf(cur)));
        }

        static int TfIndexOf(string locus)
        {
            // Accepts only "tf:" followed by at least one digit. "tf:12" gives 12, while "tf:",
            // "tf:1a" and "tf:464" all give -1.
            if (locus == null || locus.Length < 4 || locus[0] != 't' || locus[1] != 'f' || locus[2] != ':') return -1;
            int n = 0;
            for (int i = 3; i < locus.Length; i++)
            {
                char ch = locus[i];
                // Stopping once n passes 100000 keeps n·10 from overflowing on long runs of
                // digits.
                if (ch < '0' || ch > '9' || n > 100000) return -1;
                n = n * 10 + (ch - '0');
            }
            return n >= TF_COUNT ? -1 : n;
        }

        static void Jump(Allele a, GeneRng rng, MutationRecord rec, bool body, bool mind = false, bool form = false)
        {
            // Body contexts double the enzyme, organ and stim domains: 32, 64 and 64 instead of
            // 16, 32 and 32.
            int enzymes = body ? 32 : 16;
            int organs = body ? 64 : 32;
            int stims = body ? 64 : 32;
            var g = a.Gene;
            // Mhc genes move their Id to another of four values instead of using POINTERS.
            if (g.Type == GeneType.Mhc)
            {
                rec.Field = "mhc";
                rec.Before = g.Id;
                g.Id = Other(rng, 4, g.Id);
                rec.After = g.Id;
                return;
            }
            // The POINTERS row is chosen by the gene type's integer value, and one of its fields
            // is drawn evenly.
            var pointers = POINTERS[(int)g.Type];
            switch (pointers[rng.Below(pointers.Length)])
            {
                case JF.Chem:
                    rec.Field = "chem"; rec.Before = g.Chem;
                    g.Chem = Other(rng, 512, g.Chem);
                    rec.After = g.Chem;
                    break;
                case JF.OutChem:
                    rec.Field = "out"; rec.Before = g.OutChem;
                    g.OutChem = Other(rng, 512, g.OutChem);
                    rec.After = g.OutChem;
                    break;
                case JF.PairChem:
                {
                    int nin = g.In == null ? 0 : g.In.Length;
                    int nout = g.Out == null ? 0 : g.Out.Length;
                    // With no In or Out pairs there is no chem to redirect, so the enzyme is moved
                    // instead.
                    if (nin + nout == 0)
                    {
                        rec.Field = "enz"; rec.Before = g.Enz;
                        g.Enz = Other(rng, enzymes, g.Enz);
                        rec.After = g.Enz;
                        break;
                    }
                    int j = rng.Below(nin + nout);
                    // pair is the gene's own array, so writing pair[0] changes the gene directly.
                    int[] pair = j < nin ? g.In[j] : g.Out[j - nin];
                    rec.Field = j < nin ? "in[" + JsNum.IntStr(j) + "].chem" : "out[" + JsNum.IntStr(j - nin) + "].chem";
                    rec.Before = pair[0];
                    pair[0] = Other(rng, 512, pair[0]);
                    rec.After = pair[0];
                    break;
                }
                case JF.Enz:
                    rec.Field = "enz"; rec.Before = g.Enz;
                    g.Enz = Other(rng, enzymes, g.Enz);
                    rec.After = g.Enz;
                    break;
                case JF.LocusE:
                    // Text fields log in BeforeText and AfterText, with a null current value
                    // logged as "".
                    rec.Field = "locus"; rec.BeforeText = g.Locus ?? "";
                    g.Locus = OtherEmitterLocus(rng, g.Locus, body);
                    rec.AfterText = g.Locus;
                    break;
                case JF.LocusR:
                    rec.Field = "locus"; rec.BeforeText = g.Locus ?? "";
                    g.Locus = OtherOf(rng, body ? RECEPTOR_LOCI_BODY : RECEPTOR_LOCI, g.Locus);
                    rec.AfterText = g.Locus;
                    break;
                case JF.LobeId:
                    rec.Field = "id"; rec.BeforeText = g.LobeId ?? "";
                    g.LobeId = OtherOf(rng, Norvanor.LOBES, g.LobeId);
                    rec.AfterText = g.LobeId;
                    break;
                case JF.Src:
                    rec.Field = "src"; rec.BeforeText = g.Src ?? "";
                    g.Src = OtherOf(rng, Norvanor.LOBES, g.Src);
                    rec.AfterText = g.Src;
                    break;
                case JF.Dst:
                    rec.Field = "dst"; rec.BeforeText = g.Dst ?? "";
                    g.Dst = OtherOf(rng, Norvanor.LOBES, g.Dst);
                    rec.AfterText = g.Dst;
                    break;
                case JF.Action:
                    rec.Field = "action"; rec.Before = g.Action;
                    // Action here always uses 16 values; the Act case below uses a smaller,
                    // context-dependent domain.
                    g.Action = Other(rng, 16, g.Action);
                    rec.After = g.Action;
                    break;
                case JF.OrganId:
                    rec.Field = "id"; rec.Before = g.Id;
                    g.Id = Other(rng, organs, g.Id);
                    rec.After = g.Id;
                    break;
                case JF.Part:
                    rec.Field = "part"; rec.BeforeText = g.Part ?? "";
                    g.Part = OtherOf(rng, PARTS, g.Part);
                    rec.AfterText = g.Part;
                    break;
                case JF.Tf:
                    rec.Field = "tf"; rec.Before = g.Tf;
                    g.Tf = Other(rng, TF_COUNT, g.Tf);
                    rec.After = g.Tf;
                    break;
                case JF.Dial:
                    rec.Field = "dial"; rec.Before = g.Dial;
                    g.Dial = Other(rng, Norvanor.NEUROMOD_DIALS.Length, g.Dial);
                    rec.After = g.Dial;
                    break;
                case JF.Stim:
                    rec.Field = "stim"; rec.Before = g.Stim;
                    g.Stim = Other(rng, stims, g.Stim);
                    rec.After = g.Stim;
                    break;
                case JF.Act:
                    rec.Field = "action"; rec.Before = g.Action;
                    // A Form context defers to Norvanor.OtherLiveAct. Otherwise mind is checked
                    // first, giving 10 values, then body with 9, and 8 when neither is set.
                    g.Action = form ? Norvanor.OtherLiveAct(rng, g.Action) : Other(rng, mind ? 10 : body ? 9 : 8, g.Action);
                    rec.After = g.Action;
                    break;
            }
        }

        // ------------------------------------------------------------ tables

        /// <summary>numeric fields a point mutation may touch, per gene type.</summary>
        static readonly NF[][] NUMERIC =
        {
            new[] { NF.HalfLife },
            new[] { NF.Rate, NF.Stoich },
            new[] { NF.Gain, NF.Threshold },
            new[] { NF.Threshold, NF.Nominal, NF.Gain },
            new[] { NF.W, NF.H, NF.RuleArg },
            new[] { NF.FanIn, NF.RuleArg },
            new[] { NF.Cell, NF.Amount },
            new[] { NF.LifeForce, NF.AtpDamage, NF.ClockRate },
            new[] { NF.Value },
            new[] { NF.Hue, NF.Value, NF.Pose },
            new[] { NF.Threshold, NF.Amount, NF.Budget, NF.RuleArg },
            new[] { NF.Gain },
            new[] { NF.Rate },
            new[] { NF.Rate },
            new[] { NF.Amount, NF.Verdict },
            new[] { NF.Gain },
            new[] { NF.Gain },
            new[] { NF.Value },
            new[] { NF.W, NF.H, NF.RuleArg },
            new[] { NF.FanIn, NF.Init },
            new[] { NF.Gain },
            new[] { NF.Amount },
            new[] { NF.Gain },
            new[] { NF.Value },
            new[] { NF.Value },
        };

        /// <summary>pointer fields a jump may redirect, per gene type.</summary>
        static readonly JF[][] POINTERS =
        {
            new[] { JF.Chem },
            new[] { JF.Enz, JF.PairChem },
            new[] { JF.Chem, JF.LocusE },
            new[] { JF.Chem, JF.LocusR },
            new[] { JF.LobeId },
            new[] { JF.Src, JF.Dst },
            new[] { JF.Action, JF.Chem },
            new[] { JF.OrganId },
            new[] { JF.Chem },
            new[] { JF.Part },
            new[] { JF.Src, JF.Dst, JF.Tf, JF.Dial },
            new[] { JF.Chem, JF.OutChem },
            new[] { JF.Chem, JF.OutChem },
            new[] { JF.Chem },
            new[] { JF.Stim, JF.Chem },
            new[] { JF.Chem },
            new[] { JF.Act },
            new[] { JF.OrganId },
            new[] { JF.LobeId },
            new[] { JF.Src, JF.Dst },
            new[] { JF.Act },
            new[] { JF.Act },
            new[] { JF.Act },
            new[] { JF.Act },
            new[] { JF.Act },
        };

        /// <summary>
        /// Pointer fields a jump may redirect. In POINTERS, row i serves the GeneType whose integer
        /// value is i, so its 25 rows must stay in GeneType order, as NUMERIC's rows must.
        /// </summary>
        enum JF
        {
            Chem,
            OutChem,
            /// <summary>
            /// Chem id at index 0 of one In or Out pair; with no pairs the jump moves Enz instead.
            /// </summary>
            PairChem,
            Enz,
            /// <summary>
            /// Emitter locus, drawn from the emitter names or "tf:N".
            /// </summary>
            LocusE,
            /// <summary>
            /// Receptor locus, drawn from the receptor names only.
            /// </summary>
            LocusR,
            LobeId,
            Src,
            Dst,
            Action,
            OrganId,
            Part,
            Tf,
            Dial,
            Stim,
            /// <summary>
            /// Action under the context-dependent domain, unlike Action with its fixed 16.
            /// </summary>
            Act,
        }

        /// <summary>
        /// Numeric fields a point mutation may move; Get, Set, Spec and FieldName each switch on
        /// them.
        /// </summary>
        enum NF
        {
            HalfLife,
            Value,
            Rate,
            /// <summary>
            /// Coefficient at index 1 of one In or Out pair.
            /// </summary>
            Stoich,
            Gain,
            Threshold,
            Nominal,
            W,
            H,
            /// <summary>
            /// Arg of one SvStep in the rule program.
            /// </summary>
            RuleArg,
            FanIn,
            Cell,
            Amount,
            LifeForce,
            AtpDamage,
            ClockRate,
            Hue,
            /// <summary>
            /// The only field that wraps, modulo 360, instead of reflecting.
            /// </summary>
            Pose,
            Budget,
            Verdict,
            Init,
        }
    }
}
