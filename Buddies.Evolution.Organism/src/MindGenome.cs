/*
 * Builds the mind's part of a genome and runs its per-tick senses and its structural mutations. At
 * founding, FounderBlock strips the old brain lobe and tract genes from the chromosomes and writes
 * mind lobe genes, then tract genes, into consecutive instance slots from SLOT_MIND up. Each brain
 * tick, MindSense.Inject clears and refills the body, others, place and movement areas of the
 * sim's neuron vector from the world snapshot, after picking one partner resident. MindMut copies
 * hidden lobes under fresh instance numbers, clones every tract touching the source, and moves
 * tract endpoints. Units and UpkeepFactor price a brain by its size, and HashText fingerprints its
 * layout.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;

namespace Buddies.Evolution.Organism
{
    // A tract as the mind reports it.
    public sealed class MindTractInfo
    {
        public int Src;
        public int Dst;
        public int Kind;
        public int FanIn;
        public int Dendrites;
        public int Init;
        public int SrcInst;
        public int DstInst;
        public bool Plastic;
    }

    // The mind's section: its tables, the founder block, the upkeep units, and the hash.
    public static class MindGenome
    {
        /// <summary>
        /// Kind numbers index KINDS and POS. FounderBlock gives the lobe gene for kind k the
        /// instance number k + 1, and tracts refer to lobes by that number.
        /// </summary>
        public const int K_CONCEPT = 7;
        public const int K_GENERAL = 4;
        public const int K_DECISION = 8;

        public const int K_BODY = 13;    // body: interoception
        public const int K_OTHERS = 14;  // others: co-presence and kinship
        public const int K_PLACE = 15;   // place: coarse position
        public const int K_MOVE = 16;    // movement: the repertoire slots

        /// <summary>
        /// FounderBlock writes lobe genes only for kinds 0 to 16. RoleOfKind treats kinds from 17
        /// up as hidden, except kind 23.
        /// </summary>
        public const int N_KINDS_E3 = 17;
        public const int N_KINDS = 24;
        public const int K_NOUN = 1;
        public const int K_PERCEPTION = 6;
        public const int K_VERB = 2;
        public const int VERB_W = 8;
        public const int VERB_H = 4;
        public const int N_COMPART = 28;
        public const int MAX_NEURONS = 16384;
        public const int MAX_DENDRITES = 262144;

        // Roles.
        public const int ROLE_INPUT = 0;
        public const int ROLE_HIDDEN = 1;
        public const int ROLE_OUTPUT = 2;

        /// <summary>
        /// Founder tracts are written with the legacy init, and the five fixed sense tracts with
        /// the new init. Slots 440 to 479 give 40 instances: 17 lobes plus 5 new tracts leave room
        /// for at most 18 founder tracts before FounderBlock throws.
        /// </summary>
        public const int INIT_LEGACY = 120;
        public const int INIT_NEW = 13;
        public const int SLOT_MIND = 440;
        public const int MIND_LAST = 479;
        /// <summary>
        /// Every mind gene the founder block adds is placed on this chromosome index.
        /// </summary>
        public const int CHROM_BRAIN = 4;

        // The fixed lobes, then the areas the mind adds.
        public static readonly string[] KINDS = BuildKinds();

        // Each kind's position, [-1, 1] on every axis.
        public static readonly float[][] POS =
        {
            new[] { -0.55f, 0.55f, -0.15f },
            new[] { 0.55f, 0.55f, -0.15f },
            new[] { 0.38f, -0.55f, -0.25f },
            new[] { -0.82f, 0.1f, 0.16f },
            new[] { 0f, 0.3f, 0.55f },
            new[] { -0.38f, -0.55f, -0.25f },
            new[] { 0.82f, 0.15f, -0.1f },
            new[] { 0f, 0f, 0.12f },
            new[] { 0f, -0.26f, 0.86f },
            new[] { 0f, 0.62f, -0.55f },
            new[] { 0.3f, 0.32f, -0.72f },
            new[] { 0f, -0.66f, -0.45f },
            new[] { -0.3f, 0.32f, -0.72f },
            new[] { -0.7f, -0.35f, -0.4f },
            new[] { 0.62f, -0.2f, -0.55f },
            new[] { 0.55f, 0.62f, 0.3f },
            new[] { 0.4f, -0.4f, 0.62f },
            new[] { 0.7f, 0.38f, 0.05f },
            new[] { 0f, 0.42f, 0.3f },
            new[] { 0.22f, 0.1f, 0.62f },
            new[] { -0.22f, 0.1f, 0.62f },
            new[] { 0.18f, 0.66f, 0.1f },
            new[] { -0.45f, 0.4f, -0.4f },
            new[] { -0.78f, -0.45f, -0.1f },
        };

        private static string[] BuildKinds()
        {
            var kinds = new List<string>(Norvanor.LOBES);
            kinds.Add("body sense");
            kinds.Add("others");
            kinds.Add("place");
            kinds.Add("movement");
            kinds.Add("sense");
            kinds.Add("workspace");
            kinds.Add("monitor");
            kinds.Add("control");
            kinds.Add("schema");
            kinds.Add("belief");
            kinds.Add("pain");
            return kinds.ToArray();
        }

        /// <summary>
        /// Linear scan with exact string equality. It returns -1 for an unknown name, and
        /// FounderBlock uses that to drop tracts whose endpoints name no kind.
        /// </summary>
        public static int KindIndex(string id)
        {
            for (int k = 0; k < KINDS.Length; k++) if (KINDS[k] == id) return k;
            return -1;
        }

        /// <summary>
        /// Out-of-range kinds still get a printable name, e.g. 30 gives "kind 30".
        /// </summary>
        public static string KindName(int k) { return k >= 0 && k < KINDS.Length ? KINDS[k] : "kind " + k; }

        /// <summary>
        /// Examples: kind 8 gives output; kinds 4, 7 and 20 give hidden; kinds 13 and 23 give
        /// input.
        /// </summary>
        public static int RoleOfKind(int k)
        {
            if (k == K_DECISION) return ROLE_OUTPUT;
            // the concept and general lobes are hidden
            if (k == K_CONCEPT || k == K_GENERAL) return ROLE_HIDDEN;
            // the areas past the E3 kinds are hidden, all but kind 23
            if (k >= N_KINDS_E3 && k != 23) return ROLE_HIDDEN;
            return ROLE_INPUT;
        }

        // A genome's mind: its version announces one.
        public static bool Is(Genome g)
        {
            // A null genome or null metadata gives false; only genome versions 32 and 34 count as
            // a mind.
            return g != null && g.Meta != null
                   && (g.Meta.GenomeVersion == 32
                       || g.Meta.GenomeVersion == 34);
        }

        /// <summary>
        /// This overload reads the live brain's Mind flag, not the genome version.
        /// </summary>
        public static bool Is(Sim s) { return s != null && s.Brain != null && s.Brain.Mind; }

        // A gene position, [-1, 1], as the byte an instance gene's coordinate fields carry (±127).
        public static int PosByte(float v)
        {
            // Math.Round rounds halves to even. For example, 0.55 × 127 = 69.85 gives 70 and -0.82
            // × 127 = -104.14 gives -104. Inputs beyond ±1 clamp to ±127.
            int b = (int)Math.Round(v * 127.0);
            return b < -127 ? -127 : (b > 127 ? 127 : b);
        }

        // The founder's block: one mind lobe gene per kind, then the founder tracts, then the fixed new tracts.
        internal static void FounderBlock(FounderBlock b, Chromosome[] chroms)
        {
            // the fixed lobes and the tracts from the founder chromosomes
            var fixedLobes = new Gene[Norvanor.LOBES.Length];
            // fixedLobes is indexed by Norvanor.LobeIndex. Only the first lobe gene found for each
            // index is kept, and later duplicates are ignored.
            var founderTracts = new List<Allele>();
            foreach (var c in chroms)
            {
                if (c == null) continue;
                foreach (var a in c.Genes)
                {
                    if (a.Gene.Type == GeneType.BrainLobe)
                    {
                        int k = Norvanor.LobeIndex(a.Gene.LobeId);
                        if (k >= 0 && fixedLobes[k] == null) fixedLobes[k] = a.Gene;
                    }
                    else if (a.Gene.Type == GeneType.BrainTract) founderTracts.Add(a);
                }
                // Every brain lobe and tract gene is removed after collection, so the mind block
                // written below replaces them entirely.
                c.Genes.RemoveAll(a => a.Gene.Type == GeneType.BrainLobe || a.Gene.Type == GeneType.BrainTract);
            }
            // stable order so loci and hashes hold
            founderTracts.Sort((x, y) => x.Slot != y.Slot ? x.Slot.CompareTo(y.Slot) : x.Locus.CompareTo(y.Locus));

            // One counter hands out instance slots in a fixed order: lobes, then founder tracts,
            // then new tracts. A tract skipped at the next stage consumes no slot.
            int inst = SLOT_MIND;
            for (int k = 0; k < N_KINDS_E3; k++)
            {
                // Kinds with no matching founder lobe, including every kind past the fixed list,
                // fall back to 4 × 4 and the pass rule.
                Gene kin = k < fixedLobes.Length ? fixedLobes[k] : null;
                int w, h;
                bool wta = false;
                SvStep[] rule;
                // Concept, general and the four sense areas get fixed sizes no matter what the
                // founder carried; the other kinds keep the founder's own dimensions.
                if (k == K_CONCEPT) { w = 16; h = 10; }
                else if (k == K_GENERAL) { w = 8; h = 6; }
                else if (k == K_BODY) { w = 4; h = 5; }
                else if (k == K_OTHERS) { w = 4; h = 4; }
                else if (k == K_PLACE) { w = 8; h = 4; }
                else if (k == K_MOVE) { w = 4; h = 1; }
                else if (k == K_VERB) { w = VERB_W; h = VERB_H; }
                else { w = kin != null ? kin.W : 4; h = kin != null ? kin.H : 4; }
                // The founder's rule is overridden afterwards: concept always gets AndRule86, and
                // general and decision always get the pass rule.
                if (kin != null) { wta = kin.Wta; rule = kin.SvRule; }
                else rule = SvRule.PassRule();
                if (k == K_CONCEPT) rule = SvRule.AndRule86();
                else if (k == K_GENERAL || k == K_DECISION) rule = SvRule.PassRule();
                int role = RoleOfKind(k);
                // Inst = k + 1 is the number the tract genes below use as SrcInst and DstInst.
                var gene = new Gene
                {
                    Type = GeneType.MindLobe, Inst = k + 1, LKind = k, Role = role,
                    PosX = PosByte(POS[k][0]), PosY = PosByte(POS[k][1]), PosZ = PosByte(POS[k][2]),
                    Parent = 0, BornGen = 0, W = w, H = h, Wta = wta, SvRule = rule,
                    Header = GeneHeader.Mk(new[] { "*" }, 0),
                    Learn = MindLearn.Founder(role),
                };
                // The flag is true for input and output kinds and false for hidden kinds; every
                // tract is added with false.
                b.Add(inst++, CHROM_BRAIN, gene, role != ROLE_HIDDEN);
            }

            // Tract instances from the founder genome, at the legacy init.
            foreach (var fa in founderTracts)
            {
                var g = fa.Gene;
                // Founder tracts name their endpoints as strings; they are mapped to kinds here,
                // and a tract with either end unknown is skipped.
                int src = KindIndex(g.Src), dst = KindIndex(g.Dst);
                if (src < 0 || dst < 0) continue;
                var tract = new Gene
                {
                    Type = GeneType.MindTract, SrcInst = src + 1, DstInst = dst + 1,
                    Kind = g.Kind, FanIn = g.FanIn, Plastic = g.Plastic, Init = INIT_LEGACY, SvRule = g.SvRule,
                    Header = GeneHeader.Mk(new[] { "*" }, 0),
                };
                b.Add(inst++, CHROM_BRAIN, tract, false);
            }

            // New tracts: the senses into the concept and general lobes (src, dst, fan-in), plastic, at the new init.
            int[][] newTracts =
            {
                new[] { K_BODY, K_CONCEPT, 4 },
                new[] { K_BODY, K_GENERAL, 2 },
                new[] { K_OTHERS, K_CONCEPT, 3 },
                new[] { K_PLACE, K_CONCEPT, 3 },
                new[] { K_MOVE, K_CONCEPT, 3 },
            };
            // These five tracts are always plastic, of tract kind 0, with the pass rule and the
            // new init.
            foreach (var t in newTracts)
            {
                var tract = new Gene
                {
                    Type = GeneType.MindTract, SrcInst = t[0] + 1, DstInst = t[1] + 1,
                    Kind = 0, FanIn = t[2], Plastic = true, Init = INIT_NEW, SvRule = SvRule.PassRule(),
                    Header = GeneHeader.Mk(new[] { "*" }, 0),
                };
                b.Add(inst++, CHROM_BRAIN, tract, false);
            }

            // The check runs once, after all genes are added, so an overflow is reported with the
            // last slot used. For example, 19 founder tracts end at 480.
            if (inst - 1 > MIND_LAST) throw new InvalidOperationException("the mind block ran past MIND_LAST (" + (inst - 1) + ")");
            // Runs after the mind genes are written, on the already stripped chromosomes.
            MindBehave.FounderBlock(b, chroms);
        }

        // Units: neurons carry the bulk, each dendrite a fraction, and each lobe's rule evaluations a little.
        public const double UNITS_REF = 1624.2;
        /// <summary>
        /// Worked example: 1000 neurons, 4000 dendrites and a single non-input lobe of Size 50 with
        /// 2 grown entries and a 3-page rule. That gives 156 rule units, so 1000 + 500 + 9.75 =
        /// 1509.75. A lobe with no rule counts as one page.
        /// </summary>
        public static double Units(Brain b)
        {
            if (b == null) return 0.0;
            long rules = 0;
            for (int i = 0; i < b.Lobes.Count; i++)
            {
                var l = b.Lobes[i];
                if (l.Input) continue; // sense lobes carry no rules
                int pages = l.SvRule != null ? l.SvRule.Length : 1;
                rules += (long)(l.Size + l.Grown.Count) * pages;
            }
            return b.NeuronCount + b.DendCount / 8.0 + rules / 16.0;
        }

        // The multiplier the brain upkeep divides by. A Sim with no mind pays one unit.
        // Cached against the brain's neuron, dendrite, and lobe counts.
        public static double UpkeepFactor(Brain b)
        {
            // Brains without a mind pay the base factor of 1.0.
            if (b == null || !b.Mind) return 1.0;
            // The key mixes the three counts. Units is recomputed only when the key changes, and
            // the result is cached on the brain itself.
            int key = b.NeuronCount * 31 + b.DendCount * 7 + b.Lobes.Count;
            if (b.UnitsKey != key) { b.UnitsKey = key; b.UnitsCache = Units(b); }
            // Units equal to UNITS_REF give 1.0, twice that gives 1.5, and an empty brain gives
            // 0.5.
            return 0.5 + 0.5 * b.UnitsCache / UNITS_REF;
        }

        // The brain's identity: lobe layout, trace count, and the self model's hash.
        public static string HashText(Sim sim)
        {
            // Expects a sim with a brain; the text joins each lobe's instance, offset, size and
            // grown count, then the trace count and the self model's hash, and returns the FNV-1a
            // hex of that text.
            var b = sim.Brain;
            var s = new System.Text.StringBuilder(256);
            for (int i = 0; i < b.Lobes.Count; i++)
            {
                var l = b.Lobes[i];
                if (i > 0) s.Append('/');
                s.Append(l.Inst).Append(':').Append(l.Offset).Append(':').Append(l.Size).Append(':').Append(l.Grown.Count);
            }
            s.Append('|').Append(b.TraceCount);
            s.Append('|').Append(MindSelf.HashText(sim));
            return Rng.Fnv1aHex(s.ToString());
        }
    }

    public static class MindTrace
    {
        // The trace harness: counts hits and keeps the first distinct sites per brain.
        public static long Hits;
        /// <summary>
        /// Each brain keeps at most this many distinct trace sites, in first-seen order.
        /// </summary>
        public const int KEEP = 16;
        public static void Hit(Brain b, string what)
        {
            // The global counter uses an interlocked increment, and it is bumped even when no
            // brain is given.
            System.Threading.Interlocked.Increment(ref Hits);
            if (b == null) return;
            b.TraceCount++;
            if (b.Traces == null) b.Traces = new List<string>();
            // A repeated site still raises TraceCount but is stored only once; after KEEP sites,
            // new ones are only counted.
            if (b.Traces.Count < KEEP && !b.Traces.Contains(what)) b.Traces.Add(what);
        }
    }

    // The sense injectors.
    public static class MindSense
    {
        /// <summary>
        /// Number of body features MindSelf.Features writes, and the buffer's length.
        /// </summary>
        private const int FEAT_W = 16;
        /// <summary>
        /// Partner search reach, in the units World2D.DistU returns. Residents at this distance or
        /// farther are ignored, and nearness values fall linearly to 0 at this distance.
        /// </summary>
        private const double SEEK_NEAR = 20.0;

        /// <summary>
        /// One buffer per thread, created on first use because a ThreadStatic field's initializer
        /// would run only on the first thread. Body features and the self model share it within one
        /// Inject call.
        /// </summary>
        [ThreadStatic]
        private static float[] FeatBuf;

        /// <summary>
        /// Clamps to the 0 to 255 neuron range and maps NaN to 0; for example 300 gives 255 and -4
        /// gives 0.
        /// </summary>
        private static float C(double v) { return (float)(double.IsNaN(v) ? 0 : v < 0 ? 0 : v > 255 ? 255 : v); }
        /// <summary>
        /// Finds an area by its kind name; null means the brain lacks that area, and the matching
        /// section of Inject is then skipped.
        /// </summary>
        private static Lobe First(Brain b, int kind)
        {
            Lobe l;
            return b.ById.TryGetValue(MindGenome.KINDS[kind], out l) ? l : null;
        }

        // Inject the mind's senses into the neural vector: clear each area, write from the environment.
        public static void Inject(Sim sim, Brain brain)
        {
            // All writes go into the sim's shared neuron vector at each area's absolute offset.
            var v = sim.Neurons;
            // These two calls run before the partner search and before any area is written.
            MindBehave.FindCandidate(sim);
            MindBehave.Senses(sim, brain);
            var body = First(brain, MindGenome.K_BODY);
            var others = First(brain, MindGenome.K_OTHERS);
            var place = First(brain, MindGenome.K_PLACE);
            var moveL = First(brain, MindGenome.K_MOVE);
            var world = sim.World;
            var shared = world != null ? world.Shared : null;
            int sI = -1; double sDist = 0;
            // sI/sDist track the partner: the grooming candidate, else the highest bond weighted by
            // nearness, else the nearest resident in reach.
            Sim partner = null; Friend pF = null;
            // The partner is searched only in a 2D world with a resident snapshot; otherwise
            // partner stays null and the partner-dependent senses stay zero.
            if (shared != null && shared.Snap != null && world.Dim == 2)
            {
                int self = shared.Residents.IndexOf(sim);
                // The self model watches the residents only on brain ticks whose low two bits are
                // zero, i.e. every fourth tick.
                if ((sim.Clocks.Brain & 3L) == 0) MindSelf.Watch(sim, shared, self);
                // The grooming candidate counts only while the last action is 9.
                int grooming = sim.LastAction == 9 ? sim.GroomCand : -1;
                double gs = 0; int gB = -1; double gDist = 0;
                // The loop is bounded by the shorter of the snapshot and the resident list.
                for (int t = 0; t < shared.Snap.Length && t < shared.Residents.Count; t++)
                {
                    if (t == self) continue;
                    var o = shared.Snap[t];
                    if (o == null || !o.Alive) continue;
                    double dd = World2D.DistU(world.Span, world.X, world.Y, o.X, o.Y);
                    if (dd >= SEEK_NEAR) continue;
                    if (gB < 0 || dd < gDist) { gB = t; gDist = dd; } // the nearest, bondless included
                    // Setting gs to infinity makes the grooming candidate unbeatable by any later
                    // bonded resident, and it also replaces any earlier choice.
                    if (t == grooming) { sI = t; sDist = dd; gs = double.PositiveInfinity; continue; }
                    var os = shared.Residents[t];
                    double bd = os != null ? World2DKin.BondOf(sim, os.GenomeSeed) : 0;
                    if (bd <= 0) continue;
                    // Bond is scaled down linearly by distance. For example, bond 2 at distance 5
                    // scores 1.5 and beats bond 1 at distance 0, which scores 1.
                    double u = bd * (1.0 - dd / SEEK_NEAR);
                    if (u > gs) { gs = u; sI = t; sDist = dd; }
                }
                // With no grooming candidate and no positive bond in reach, the nearest live
                // resident is used, if any.
                if (sI < 0) { sI = gB; sDist = gDist; } // no bonded resident in reach: the nearest
                if (sI >= 0)
                {
                    // pF may be null when the sim has no friend record for the partner.
                    partner = shared.Residents[sI];
                    pF = World2DKin.FriendOf(sim, partner.GenomeSeed);
                }
            }
            // ---- body ----
            float[] fb;
            if (body != null)
            {
                // The whole area is zeroed first, so neurons past the 16 features stay at 0.
                for (int i = 0; i < body.Size; i++) v[body.Offset + i] = 0;
                fb = FeatBuf ?? (FeatBuf = new float[FEAT_W]);
                MindSelf.Features(sim, fb);
                for (int i = 0; i < FEAT_W && i < body.Size; i++) v[body.Offset + i] = fb[i];
            }
            // the self model's senses
            float[] wrk = FeatBuf ?? (FeatBuf = new float[FEAT_W]);
            if (body == null) MindSelf.Features(sim, wrk);
            MindSelf.Inject(sim, brain, body, wrk);
            // ---- others: co-presence and kinship ----
            if (others != null)
            {
                for (int i = 0; i < others.Size; i++) v[others.Offset + i] = 0;
                // The others area needs at least 16 neurons; a smaller area stays all zero.
                if (partner != null && others.Size >= 16)
                {
                    int o = others.Offset;
                    v[o] = 255;                                       // co-present
                    v[o + 1] = C(255.0 * (1.0 - sDist / SEEK_NEAR)); // near
                    // Kinship is doubled before scaling, so a kinship of 0.5 already saturates at
                    // 255.
                    v[o + 2] = C(510.0 * Link.Kinship(shared, sim.GenomeSeed, partner.GenomeSeed)); // kin
                    v[o + 3] = C(World2DKin.BondOf(sim, partner.GenomeSeed));
                    // Familiarity is read only in a vivarium, as a per-mille value; for example
                    // 500 gives 127.5.
                    v[o + 4] = shared.Vivarium ? C(255 * Link.FamiliarityK(shared, sim, partner) / 1000.0) : 0;
                    var pb = partner.Diploid != null ? partner.Diploid.Birth : null;
                    var sb = sim.Diploid != null ? sim.Diploid.Birth : null;
                    // the partner was born of sim
                    v[o + 5] = (pb != null && (pb.CarrierId == sim.GenomeSeed || pb.SireId == sim.GenomeSeed)) ? 255 : 0;
                    // sim was born of the partner
                    v[o + 6] = (sb != null && (sb.CarrierId == partner.GenomeSeed || sb.SireId == partner.GenomeSeed)) ? 255 : 0;
                    v[o + 7] = sim.PartnerSeed != null && sim.PartnerSeed == partner.GenomeSeed ? 255 : 0;
                    // A scent value of 0 gives 128 and 1000 gives 255.
                    v[o + 8] = C(128 + GermEnv.ScentK(sim, partner) * 127 / 1000.0); // scent, 0.5-centred
                    var ig = Immune.Of(partner);
                    v[o + 9] = ig != null ? C(ig.Signal) : 0;
                    // the partner's usual action classes, normalized to their peak; else its last action class
                    float pmax = 0; if (pF != null && pF.Usual != null) for (int i = 0; i < 6; i++) if (pF.Usual[i] > pmax) pmax = pF.Usual[i];
                    if (pmax > 0) for (int i = 0; i < 6; i++) v[o + 10 + i] = C(255.0 * pF.Usual[i] / pmax);
                    else { int pc = ActClass(shared.Snap[sI].LastAction); if (pc >= 0) v[o + 10 + pc] = 255; }
                }
            }
            // ---- place: coarse position ----
            if (place != null)
            {
                for (int i = 0; i < place.Size; i++) v[place.Offset + i] = 0;
                // The place area needs 22 neurons: 16 grid cells plus 6 trailer values.
                if (world != null && place.Size >= 22)
                {
                    int o = place.Offset;
                    // A 1D world uses y = 0.5, which always lands in row 2.
                    double x = world.X, y = world.Dim == 2 ? world.Y : 0.5;
                    // A 4 × 4 grid. For example, x = 0.6 gives column 2, and x = 1.0 gives 4,
                    // which is clamped to 3 on the next line.
                    int col = (int)Math.Floor(x * 4), row = (int)Math.Floor(y * 4);
                    if (col < 0) col = 0; if (col > 3) col = 3;
                    if (row < 0) row = 0; if (row > 3) row = 3;
                    // The own cell gets 255, and each orthogonal neighbour inside the grid gets
                    // 128; corner cells therefore light only two neighbours.
                    v[o + row * 4 + col] = 255;
                    if (col > 0) v[o + row * 4 + col - 1] = 128;
                    if (col < 3) v[o + row * 4 + col + 1] = 128;
                    if (row > 0) v[o + (row - 1) * 4 + col] = 128;
                    if (row < 3) v[o + (row + 1) * 4 + col] = 128;
                    // the trailer: water, home, food and partner distances, terrain
                    v[o + 16] = C(sim.WaterSig);
                    v[o + 17] = sim.HomeIn ? 255 : 0;
                    if (world.Dim == 2)
                    {
                        // -1 means no ingestible object was found.
                        double df = -1;
                        var objs = world.Objects;
                        for (int i = 0; i < objs.Count; i++)
                        {
                            var w = objs[i];
                            // Absent objects, kinds outside Norvanor.KIND_INFO and kinds that are
                            // not ingestible are skipped.
                            if (!w.Present || w.Kind < 0 || w.Kind >= Norvanor.KIND_INFO.Length) continue;
                            if (!Norvanor.KIND_INFO[w.Kind].Ingestible) continue;
                            double fd = World2DStep.BrainDist(world, w.X, w.Y);
                            if (df < 0 || fd < df) df = fd;
                        }
                        // Food nearness is 255 at distance 0 and falls to 0 at a brain distance of
                        // 0.55 or more; for example 0.275 gives 127.5.
                        v[o + 18] = df >= 0 ? C(255 * (1.0 - Math.Min(1, df / 0.55))) : 0;
                        // The same partner nearness as the second neuron of the others area.
                        v[o + 19] = partner != null ? C(255 * (1.0 - sDist / SEEK_NEAR)) : 0;
                        // Ground height is centred on 128 at 8 neurons' worth per unit, and
                        // steepness is scaled by 255.
                        if (shared != null && shared.Ground != null) { v[o + 20] = C(128 + 8.0 * Ground.Y(shared, x, y)); v[o + 21] = C(255 * Ground.Steepness(shared, x, y)); }
                    }
                }
            }
            // ---- move: own and partner's last repertoire slots ----
            if (moveL != null)
            {
                for (int i = 0; i < moveL.Size; i++) v[moveL.Offset + i] = 0;
                var rep = sim.Rep;
                // The partner's slots start right after the sim's own A slots. For example, with A
                // = 4, own slot 2 lights index 2 and partner slot 1 lights index 5, but only if
                // the area is that large.
                int wCap = rep.A;
                int wSlot = SlotOf(rep, sim.LastAction);
                if (wSlot >= 0 && wSlot < moveL.Size) v[moveL.Offset + wSlot] = 255;
                if (partner != null)
                {
                    // The partner's last action is mapped through the sim's own repertoire, not
                    // the partner's.
                    int rSlot = SlotOf(rep, shared.Snap[sI].LastAction);
                    if (rSlot >= 0 && wCap + rSlot < moveL.Size) v[moveL.Offset + wCap + rSlot] = 255;
                }
            }
        }

        // The repertoire slot of a last action, or -1.
        private static int SlotOf(Repertoire rep, int act)
        {
            // Out-of-range actions give -1. Otherwise the stored slot is returned unchecked, so
            // callers bound it against the area size.
            if (act < 0 || act >= rep.SlotOfAct.Length) return -1;
            return rep.SlotOfAct[act];
        }

        // The mind's own action taxonomy: six classes, -1 for the rest.
        public static int ActClass(int act)
        {
            // For example, actions 3 and 8 both give class 2, and action 2 gives -1.
            switch (act)
            {
                case 0: return 0;
                case 1: return 1;
                case 3: case 8: return 2;
                case 4: return 3;
                case 5: return 4;
                case 6: case 7: case 9: return 5;
                default: return -1;
            }
        }
    }

    // The mind's structural mutations: whole-lobe copies of hidden lobes and tract endpoint jumps.
    public static class MindMut
    {
        public const int COPY_PPM_PER_ALLELE = 833;

        // The roles of the mind lobe instances across the given sides, for the fresh-instance scan.
        private static Dictionary<int, int> Roles(IEnumerable<Chromosome[]> sides)
        {
            // Across the sides in order, the first lobe gene seen for an instance number sets its
            // role.
            var roles = new Dictionary<int, int>();
            foreach (var side in sides)
                foreach (var c in side)
                {
                    if (c == null) continue;
                    foreach (var a in c.Genes)
                        if (a.Gene.Type == GeneType.MindLobe && !roles.ContainsKey(a.Gene.Inst)) roles[a.Gene.Inst] = a.Gene.Role;
                }
            return roles;
        }
        /// <summary>
        /// Scrambles the bits so that neighbouring instance numbers get unrelated offsets.
        /// </summary>
        private static uint Mix(uint h) { h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16; return h; }

        // The position offset around the source copy: 13 to 19 units, reflected back inside the byte range.
        private static int Off(int pos, int inst, uint salt)
        {
            // The magnitude is 13 + h mod 7 and the sign comes from bit 8. An overshoot is
            // reflected: position 120 plus 15 gives 135, which is past 127, so the result is 105.
            uint h = Mix((uint)(inst * unchecked((int)0x9E3779B1)) ^ salt);
            int mag = 13 + (int)(h % 7), sgn = ((h >> 8) & 1) == 0 ? mag : -mag;
            int o = pos + sgn;
            if (o > 127 || o < -127) o = pos - (o - pos);
            return o < -127 ? -127 : (o > 127 ? 127 : o);
        }

        // Append a fresh copy of one hidden mind lobe after its source, with copies of its tracts.
        public static int CopyLobe(Chromosome[] side, int pair, int idx, IList<Chromosome[]> all, ulong instSeed, int generation, int dupDegree, System.Func<ulong, int, ulong> locusOf)
        {
            // Returns 0 and changes nothing unless the allele is a hidden mind lobe; otherwise it
            // returns the new instance number.
            var c = side[pair];
            var a = c.Genes[idx];
            var g = a.Gene;
            if (g.Type != GeneType.MindLobe || g.Role != MindGenome.ROLE_HIDDEN) return 0;
            // Fresh means unused in any of the given sides, not just this one.
            int inst = FreshInst(all, instSeed);
            var copy = a.Clone();
            // The lobe copy uses locus index 0; its tract copies use 1, 2 and so on.
            copy.Locus = locusOf(a.Locus, 0);
            copy.Degree = dupDegree;
            copy.OriginGen = generation;
            copy.OriginOp = GeneOp.Dup;
            // The copy sits right after its source, so callers find it at idx + 1.
            c.Genes.Insert(idx + 1, copy);
            NewInstance(side, copy.Gene, g, inst, generation, dupDegree, locusOf);
            return inst;
        }

        private static void NewInstance(Chromosome[] side, Gene copyGene, Gene g, int inst, int generation, int dupDegree, System.Func<ulong, int, ulong> locusOf)
        {
            // The tracts to clone are found by the source's instance number, read from the
            // original gene, not from the copy being renumbered.
            int srcInst = g.Inst;
            copyGene.Inst = inst;
            copyGene.Parent = srcInst;
            copyGene.BornGen = generation;
            // Each axis gets a different salt, so the three offsets differ.
            copyGene.PosX = Off(g.PosX, inst, 81);
            copyGene.PosY = Off(g.PosY, inst, 167);
            copyGene.PosZ = Off(g.PosZ, inst, 60);
            int tb = 1;
            foreach (var h in side)
            {
                if (h == null) continue;
                for (int w = 0; w < h.Genes.Count; w++)
                {
                    var ta = h.Genes[w];
                    var tg = ta.Gene;
                    if (tg.Type != GeneType.MindTract) continue;
                    // Only tracts on this side are cloned. A tract looping on the source has both
                    // of its ends moved to the new instance.
                    if (tg.SrcInst != srcInst && tg.DstInst != srcInst) continue;
                    if (tg.SrcInst == inst || tg.DstInst == inst) continue;
                    var dup = ta.Clone();
                    dup.Locus = locusOf(ta.Locus, tb++);
                    dup.Degree = dupDegree;
                    dup.OriginGen = generation;
                    dup.OriginOp = GeneOp.Dup;
                    if (dup.Gene.SrcInst == srcInst) dup.Gene.SrcInst = inst;
                    if (dup.Gene.DstInst == srcInst) dup.Gene.DstInst = inst;
                    // The clone goes right after its original, and the index is advanced past it
                    // so the clone is not scanned again.
                    h.Genes.Insert(w + 1, dup);
                    w++;
                }
            }
        }

        // The first free instance number from the seed on; after 70000 tries the last one tried.
        private static int FreshInst(IList<Chromosome[]> all, ulong instSeed)
        {
            var roles = Roles(all);
            // Instance numbers range over 1 to 65535 and wrap from 65535 back to 1; for example
            // seed 65534 starts at 65535, and the next try is 1.
            int inst = 1 + (int)(instSeed % 65535UL);
            for (int g = 0; roles.ContainsKey(inst) && g++ < 70000; inst = inst % 65535 + 1) { /* next slot */ }
            return inst;
        }

        // Draw and apply the lobe copy rate over the hidden lobes of this gamete.
        internal static void RateCopies(Chromosome[][] gam, BirthContext ctx, List<MutationRecord> recs)
        {
            // Opportunities are gathered before any copy, because CopyLobe inserts genes into the
            // lists being scanned.
            var opportunities = new List<ulong[]>(); // side, pair, allele locus; enumerated first
            for (int s = 0; s < 2; s++)
                for (int p = 0; p < gam[s].Length; p++)
                {
                    var cfg = ctx.CfgOf(s);
                    // A side whose config has no positive LambdaPpm offers no opportunities.
                    if (cfg == null || cfg.LambdaPpm <= 0) continue;
                    var c = gam[s][p];
                    if (c == null) continue;
                    // Eligible alleles are hidden mind lobes with positive degree whose header
                    // allows duplication.
                    foreach (var a in c.Genes)
                        if (a.Gene.Type == GeneType.MindLobe && a.Gene.Role == MindGenome.ROLE_HIDDEN && a.Degree > 0 && a.Gene.Header.MutDup) opportunities.Add(new ulong[] { (ulong)s, (ulong)p, a.Locus });
                }
            foreach (var o in opportunities)
            {
                int s = (int)o[0], p = (int)o[1];
                ulong locus = o[2];
                // The draw is keyed by locus, side and pair, masked to 63 bits and taken mod
                // 1,000,000. For example, a LobeCopyPpm of 833 copies when the draw is below 833.
                if ((ctx.CopyLocus("VB-MIND-RATE", locus, s, p, 0) & 0x7FFFFFFFFFFFFFFFUL) % 1000000UL >= (ulong)ctx.CfgOf(s).LobeCopyPpm) continue;
                var c0 = gam[s][p];
                // The allele is found again by locus, because earlier copies may have shifted the
                // indexes.
                int i = c0.Genes.FindIndex(x => x.Locus == locus);
                if (i < 0) continue;
                int srcInst = c0.Genes[i].Gene.Inst;
                int inst = CopyLobe(gam[s], p, i, gam, ctx.CopyLocus("VB-MIND-RATE-INST", locus, s, p, 1), ctx.Generation, ctx.CfgOf(s).DupDegree, (pl, k) => ctx.CopyLocus("VB-MIND-RATE-DUP", pl, s, p, k));
                if (inst <= 0) continue;
                // NewLocus is read at i + 1, where CopyLobe placed the copy.
                recs.Add(new MutationRecord { Op = GeneOp.Dup, Side = s, Pair = p, Locus = locus, NewLocus = c0.Genes[i + 1].Locus, Type = GeneType.MindLobe, Field = "lobe copy (the mind's rate)", Before = srcInst, After = inst });
            }
        }

        // Give the hidden lobe an unequal duplication produced its own fresh instance and tract copies.
        internal static void ReinstanceTwin(Chromosome[] g, DiploidGenome parent, UnequalRecord ue, int side, BirthContext ctx)
        {
            // Acts only on a duplication record that has a nonzero new locus and a valid, present
            // pair.
            if (ue == null || !ue.Dup || ue.NewLocus == 0 || ue.Pair < 0 || ue.Pair >= g.Length || g[ue.Pair] == null) return;
            var c = g[ue.Pair];
            int i = c.Genes.FindIndex(x => x.Locus == ue.NewLocus);
            if (i < 0) return;
            var a = c.Genes[i];
            var gene = a.Gene;
            if (gene.Type != GeneType.MindLobe || gene.Role != MindGenome.ROLE_HIDDEN) return;
            // This copy keeps the duplicate's pre-renumbering instance and position. NewInstance
            // clones tracts by that instance and offsets the position from it while renumbering
            // the gene in place.
            var cg = CopyGeneOf(gene);
            // Freshness is checked against this gamete and both parent homologs.
            int inst = FreshInst(new[] { g, parent.Homologs[0], parent.Homologs[1] }, ctx.CopyLocus("VB-MIND-UNEQ-INST", ue.Locus, side, ue.Pair, 0));
            NewInstance(g, a.Gene, cg, inst, ctx.Generation, ctx.CfgOf(side).DupDegree, (pl, k) => ctx.CopyLocus("VB-MIND-UNEQ-DUP", pl, side, ue.Pair, k));
        }

        private static Gene CopyGeneOf(Gene g)
        {
            return Allele.CopyGene(g);
        }

        // Remove every tract incident to a lobe instance. Returns the count removed.
        public static int CutTracts(Chromosome[] side, int inst)
        {
            // Returns the total removed across all chromosomes of the side; the lobe genes
            // themselves are kept.
            int n = 0;
            foreach (var c in side)
            {
                if (c == null) continue;
                n += c.Genes.RemoveAll(a =>
                {
                    var g = a.Gene;
                    return g.Type == GeneType.MindTract && (g.SrcInst == inst || g.DstInst == inst);
                });
            }
            return n;
        }

        // A point substitution on a tract endpoint: the source or the target moves to another lobe
        // instance at random; a target never moves onto an input lobe.
        public static void JumpTract(Allele a, IList<Chromosome[]> all, GeneRng rng, MutationRecord rec)
        {
            var m = a.Gene;
            var roles = Roles(all);
            // A fair coin picks the endpoint. Only a target excludes input lobes, so a source may
            // move onto an output or hidden lobe.
            bool dst = rng.Below(2) == 1;
            var pool = new List<int>();
            foreach (var kv in roles)
            {
                if (dst && kv.Value == MindGenome.ROLE_INPUT) continue;
                pool.Add(kv.Key);
            }
            // The pool is sorted so that the same rng draw always picks the same instance,
            // whatever the dictionary order.
            pool.Sort();
            int o = dst ? m.DstInst : m.SrcInst;
            pool.Remove(o);
            rec.Field = dst ? "dstInst" : "srcInst";
            rec.Before = o;
            if (pool.Count == 0) { rec.After = o; return; } // nowhere to go
            int to = pool[rng.Below(pool.Count)];
            if (dst) m.DstInst = to; else m.SrcInst = to;
            rec.After = to;
        }

        // Duplicate a mind lobe on one homolog outside the draw, through salted Sha256 seeds.
        public static int ForceCopy(DiploidGenome d, int h, int inst, int generation, string salt)
        {
            var side = d.Homologs[h];
            for (int p = 0; p < side.Length; p++)
            {
                var c = side[p];
                if (c == null) continue;
                for (int i = 0; i < c.Genes.Count; i++)
                {
                    var a = c.Genes[i];
                    var g = a.Gene;
                    if (g.Type != GeneType.MindLobe || g.Inst != inst) continue;
                    // The seeds come from SHA-256 of salted strings, so the same genome id,
                    // instance and salt always give the same copy. Only the first matching gene is
                    // copied, at degree 128, and the result is 0 if none matches or it is not
                    // hidden.
                    ulong instSeed = BitConverter.ToUInt64(GeneticsHash.Sha256("VB-MIND-FORCE|" + d.Id + "|" + inst + "|" + salt), 0);
                    return CopyLobe(side, p, i, new[] { d.Homologs[0], d.Homologs[1] }, instSeed, generation, 128,
                        (pl, k) => 0x8000000000000000UL | (BitConverter.ToUInt64(GeneticsHash.Sha256("VB-MIND-LOCUS|" + pl + "|" + k + "|" + salt + "|" + d.Id), 0) & 0x7FFFFFFFFFFFFFFFUL));
                }
            }
            return 0;
        }
    }

    // Mind-map serialization.
    public sealed class BrainMap
    {
        public bool Mind;
        public int Count;
        public LobeEntry[] Lobes;
        public TractEntry[] Tracts;
        public int TraceCount;
        public string[] Traces;
    }
    public sealed class LobeEntry
    {
        public int Inst;
        public string Kind;
        public int Role;
        public float X, Y, Z;
        public int Parent, BornGen, Origin, W, H, Offset, Size;
        public string Program;
        public float[] Learn;
    }
    public sealed class TractEntry
    {
        public int Src, Dst, Kind, FanIn, Dendrites;
        public bool Plastic;
    }
}
