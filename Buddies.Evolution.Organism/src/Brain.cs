/*
 * Turns a genome into a wired brain. Lobe genes are packed into consecutive cell ranges, and tract
 * genes are expanded into a flat table of parallel per-dendrite arrays. From that table the code
 * derives each cell's incoming list, the starting strengths and the cell-to-lobe map. Genomes that
 * MindGenome.Is accepts take the CompileMind path, with larger budgets, tract records and refusal
 * reasons; all others take the classic path. One seeded random stream is drawn first for every
 * dendrite source and then for every strength, so the loop order fixes the result for a given
 * seed. After compile, AppendNeuron and AppendDendrite grow the tables while the Base counts keep
 * the compiled sizes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// One processing chamber
    /// </summary>
    public sealed class Lobe
    {
        public string Id;

        /// <summary>
        /// The lobe owns cells Offset through Offset+Size-1 in the brain's flat cell numbering.
        /// Compile may raise H above the gene's height, so Size is not always the gene's W times H.
        /// </summary>
        public int Offset, Size, W, H;

        public bool Wta;

        public SvStep[] SvRule;

        public bool Input;

        public bool Growable;

        public bool Spawned;
        public int Hid;

        /// <summary>
        /// Parent, BornGen and X, Y, Z are set only by CompileMind; the positions are the gene's
        /// values divided by 127.
        /// </summary>
        public int Parent;
        public int BornGen;
        public float X, Y, Z;

        public int[] Learn;

        public List<int> Grown = new List<int>();

        /// <summary>
        /// These stay -1 on classic lobes; CompileMind copies them from the gene.
        /// </summary>
        public int Inst = -1;
        public int KindIx = -1;
        public int Role = -1;
    }

    /// <summary>
    /// The mind spaces
    /// </summary>
    public sealed class SpaceCache
    {
        public int N, NE;
        public short[] Comp, LobeOf;
        public short[] Ea, Eb;
        public float[] Ek;
        public double Wmax;
    }

    /// <summary>
    /// One evolving hidden field: a small web of cells, each wired to a few others.
    /// </summary>
    public sealed class HiddenLobe
    {
        public Lobe Lobe;

        /// <summary>
        /// Where each cell's dendrites start, and a pool of other cells of this field to wire from.
        /// </summary>
        public int[] Dends, Pool;
    }

    /// <summary>
    /// A compiled brain. The dendrite table stays flat so plasticity can mutate one row in place.
    /// </summary>
    public sealed class Brain
    {
        /// <summary>
        /// Total cell count. Compile sets it to the sum of the placed lobe sizes, and AppendNeuron
        /// raises it by one.
        /// </summary>
        public int NeuronCount;

        /// <summary>
        /// Counts wired at compile. Cells and dendrites appended later are counted after these.
        /// </summary>
        public int BaseNeuronCount, BaseDendCount;

        public int TraceCount;
        public List<string> Traces;

        public int DendCount;

        /// <summary>
        /// Parallel arrays indexed by dendrite number. DPlastic holds 1 or 0. DSrcBirth is a copy
        /// of DSrc taken at compile, and AppendDendrite does not extend it.
        /// </summary>
        public int[] DSrc, DSrcBirth, DDst, DType, DPlastic;

        /// <summary>Which lobe each cell belongs to.</summary>
        public int[] NeuronLobe;

        public List<Lobe> Lobes = new List<Lobe>();
        public Dictionary<string, Lobe> ById = new Dictionary<string, Lobe>();
        /// <summary>
        /// Incoming[cell] lists the dendrite indices whose DDst is that cell. At compile they are
        /// in ascending order; appended dendrites go at the end.
        /// </summary>
        public int[][] Incoming;
        public double[] InitStrength;
        public Lobe Decision;

        /// <summary>
        /// Size budgets; a mind brain gets larger ones.
        /// </summary>
        public int MaxNeurons = 4096;
        /// <summary>
        /// Compile does not read these fields and uses its own 4096 and 32768 limits; CompileMind
        /// sets and enforces larger values.
        /// </summary>
        public int MaxDend = 32768;

        public int UnitsKey = -1;
        public int MapKey = -1;

        public SpaceCache Space;
        public List<HiddenLobe> Hidden;
        public bool Mind;
        /// <summary>
        /// Null unless CompileMind refused; the message starts with "brain: " and keeps only the
        /// first reason.
        /// </summary>
        public string Refused;
        public List<MindTractInfo> MindTracts;
        public double UnitsCache;
        public object MapCache;
        public MindLearnCache LearnCache;
        public MindBehaviour Behave;
        public object EyeCache;
        public object WayCache;

        public int AppendNeuron(int lobeIndex)
        {
            // The new cell takes the next free number and an empty incoming list. No Lobe's Size
            // changes, so NeuronLobe is the only link to its lobe.
            int id = NeuronCount;
            NeuronCount++;
            Array.Resize(ref Incoming, NeuronCount);
            Incoming[id] = new int[0];
            Array.Resize(ref NeuronLobe, NeuronCount);
            NeuronLobe[id] = lobeIndex;
            return id;
        }

        /// <summary>
        /// Add one wire and keep every derived index in step, InitStrength among them.
        /// </summary>
        public int AppendDendrite(int src, int dst, int type, int plastic, double initW)
        {
            // The new dendrite takes index DendCount. dst must already be a cell, because its
            // Incoming row is read directly.
            int d = DendCount;
            DendCount++;
            Array.Resize(ref DSrc, DendCount);
            DSrc[d] = src;
            Array.Resize(ref DDst, DendCount);
            DDst[d] = dst;
            Array.Resize(ref DType, DendCount);
            DType[d] = type;
            Array.Resize(ref DPlastic, DendCount);
            DPlastic[d] = plastic;
            Array.Resize(ref InitStrength, DendCount);
            InitStrength[d] = initW;
            var inc = Incoming[dst];
            Array.Resize(ref inc, inc.Length + 1);
            inc[inc.Length - 1] = d;
            Incoming[dst] = inc;
            return d;
        }

        public int LobeIndexOf(Lobe l)
        {
            // Searches the list by reference and returns -1 when the lobe is absent.
            return Lobes.IndexOf(l);
        }

        public string DSrcHashHex()
        {
            // Hashes the comma-joined source list; for DSrc {3,0,7} the hashed text is "3,0,7".
            return Rng.Fnv1aHex(JoinInts(DSrc));
        }

        public static string JoinInts(int[] a)
        {
            // An empty array gives an empty string.
            var sb = new StringBuilder(a.Length * 4);
            for (int i = 0; i < a.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(JsNum.IntStr((long)a[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Expand a genome's brain programme into wired dendrites
        /// </summary>
        public static Brain Compile(Genome genome, string seedHex)
        {
            // The genome is sanitized before anything reads it.
            Genome g = Genes.SanitizeGenome(genome);
            // The seed comes from seedHex, or from the genome's own SeedHex when seedHex is null
            // or empty.
            uint ws = Rng.SeedInt(Rng.NormHex(string.IsNullOrEmpty(seedHex) ? g.Meta.SeedHex : seedHex), 24) ^ 0x27D4EB2F;
            // Mind genomes branch off here, before any classic lobe is built.
            if (MindGenome.Is(g)) return CompileMind(g, ws);
            var b = new Brain();
            int off = 0;
            Repertoire rep = Repertoire.Of(g);
            for (int gi = 0; gi < g.Genes.Count; gi++)
            {
                var gene = g.Genes[gi];
                if (gene.Type != GeneType.BrainLobe) continue;
                int sz = gene.W * gene.H;
                int h = gene.H;
                // The drive lobe must hold 2*rep.D cells and the decision lobe 2*rep.A; other
                // lobes need none.
                int need = gene.LobeId == "drive" ? 2 * rep.D : gene.LobeId == "decision" ? 2 * rep.A : 0;
                if (need > sz && gene.W > 0)
                {
                    // The height is rounded up to fit need. For example, W=4, H=1 and rep.A=5 give
                    // need 10 > 4, so h=(10+3)/4=3 and sz=12. Requiring W > 0 avoids a division by
                    // zero.
                    h = (need + gene.W - 1) / gene.W;
                    sz = gene.W * h;
                }
                // Total cells are capped at 4096. With off=4000 and sz=200, the lobe is cut to 96
                // cells, and every later lobe gets 0 cells and is skipped.
                if (off + sz > 4096) sz = Math.Max(0, 4096 - off);
                if (sz <= 0) continue;
                var lob = new Lobe
                {
                    Id = gene.LobeId,
                    Offset = off,
                    Size = sz,
                    W = gene.W,
                    H = h,
                    Wta = gene.Wta,
                    SvRule = gene.SvRule,
                    Input = Norvanor.IsInputLobe(gene.LobeId),
                    Growable = gene.LobeId == "concept"
                };
                b.Lobes.Add(lob);
                // When ids repeat, the first lobe stays in ById, but every copy still takes cells
                // in Lobes.
                if (!b.ById.ContainsKey(gene.LobeId))
                    b.ById[gene.LobeId] = lob;
                off += sz;
            }
            b.NeuronCount = off;

            var ss = new List<int>(4096);
            var ds = new List<int>(4096);
            var ty = new List<int>(4096);
            var pl = new List<int>(4096);
            for (int gi = 0; gi < g.Genes.Count; gi++)
            {
                var gene = g.Genes[gi];
                Lobe sl;
                Lobe dl;
                if (gene.Type != GeneType.BrainTract) continue;
                // A tract naming an absent or empty lobe is skipped. Tracts always reach the first
                // lobe with a given id.
                if (!b.ById.TryGetValue(gene.Src, out sl) || !b.ById.TryGetValue(gene.Dst, out dl) || sl.Size == 0 || dl.Size == 0) continue;
                // Each destination cell gets FanIn dendrites whose sources are drawn from the
                // stream within the source lobe's range.
                for (int i = 0; i < dl.Size; i++)
                {
                    for (int k = 0; k < gene.FanIn; k++)
                    {
                        // The break exits only the k loop, but every later pass breaks at once.
                        // The table stops at 32768 dendrites, and the stream is not advanced after
                        // that.
                        if (ss.Count >= 32768) break;
                        ss.Add(sl.Offset + Rng.StreamInt(ref ws, 0, sl.Size - 1));
                        ds.Add(dl.Offset + i);
                        ty.Add(gene.Kind);
                        pl.Add(gene.Plastic ? 1 : 0);
                    }
                }
            }
            b.DendCount = ss.Count;
            b.DSrc = ss.ToArray();
            b.DDst = ds.ToArray();
            b.DType = ty.ToArray();
            b.DPlastic = pl.ToArray();
            b.DSrcBirth = (int[])b.DSrc.Clone();

            // Incoming is built by scanning dendrites in index order, so each cell's list is
            // ascending.
            var buildInc = new List<int>[b.NeuronCount];
            for (int i = 0; i < b.NeuronCount; i++) buildInc[i] = new List<int>();
            for (int d = 0; d < b.DendCount; d++) buildInc[b.DDst[d]].Add(d);
            b.Incoming = new int[b.NeuronCount][];
            for (int i = 0; i < b.NeuronCount; i++) b.Incoming[i] = buildInc[i].ToArray();

            b.InitStrength = new double[b.DendCount];
            // Each strength is 0.12 plus a stream draw from 0 to 20 over 200, giving 0.12 to 0.22.
            // These draws follow every source draw, so one extra tract shifts all strengths.
            for (int d = 0; d < b.DendCount; d++)
                b.InitStrength[d] = 0.12 + Rng.StreamInt(ref ws, 0, 20) / 200.0;

            b.NeuronLobe = new int[b.NeuronCount];
            for (int li = 0; li < b.Lobes.Count; li++)
                for (int k = 0; k < b.Lobes[li].Size; k++)
                    b.NeuronLobe[b.Lobes[li].Offset + k] = li;
            // These counts mark where compiled cells and dendrites end, before any appended ones.
            b.BaseNeuronCount = b.NeuronCount;
            b.BaseDendCount = b.DendCount;
            Lobe dec;
            b.Decision = b.ById.TryGetValue("decision", out dec) ? dec : null;
            return b;
        }

        /// <summary>
        /// A mind brain: placed fields wired from typed tracts. An unknown lobe kind or a passed
        /// budget is recorded and makes the brain refuse (Refused set); a duplicate lobe or a tract
        /// without its lobes is recorded and skipped.
        /// </summary>
        static Brain CompileMind(Genome g, uint ws)
        {
            var b = new Brain
            {
                Mind = true,
                MaxNeurons = 16384,
                MaxDend = 262144,
                MindTracts = new List<MindTractInfo>()
            };
            Repertoire rep = Repertoire.Of(g);
            var idxOf = new Dictionary<int, int>();
            int off = 0;
            for (int gi = 0; gi < g.Genes.Count; gi++)
            {
                var gene = g.Genes[gi];
                if (gene.Type != GeneType.MindLobe) continue;
                // A kind outside 0 to 23 refuses the brain. The loop goes on so that every lobe
                // problem is traced, but only the first reason is kept.
                if (gene.LKind < 0 || gene.LKind >= 24)
                {
                    string why = "lobe inst " + gene.Inst + ": unknown kind " + gene.LKind + " (never remapped)";
                    MindTrace.Hit(b, why);
                    if (b.Refused == null) b.Refused = "brain: " + why;
                    continue;
                }
                // The second gene with a repeated instance number gets no cells; tracts resolve to
                // the first.
                if (idxOf.ContainsKey(gene.Inst))
                {
                    MindTrace.Hit(b, "lobe inst " + gene.Inst + " expressed twice: the second copy is not wired");
                    continue;
                }
                string kind = MindGenome.KINDS[gene.LKind];
                int sz = gene.W * gene.H;
                int h = gene.H;
                // Kind 3 needs 2*rep.D cells and kinds 8 and 16 need 2*rep.A; the height is then
                // rounded up as in Compile.
                int need = gene.LKind == 3 ? 2 * rep.D : gene.LKind == 8 || gene.LKind == 16 ? 2 * rep.A : 0;
                if (need > sz && gene.W > 0)
                {
                    h = (need + gene.W - 1) / gene.W;
                    sz = gene.W * h;
                }
                // A lobe that would pass the budget is not placed and the brain refuses. Later,
                // smaller lobes are still placed, so the layout stays complete for tracing.
                if (off + sz > b.MaxNeurons)
                {
                    string why = "neuron budget " + b.MaxNeurons + " passed at lobe inst " + gene.Inst + " ("
                        + kind + ", " + (off + sz) + " cells)";
                    MindTrace.Hit(b, why);
                    if (b.Refused == null) b.Refused = "brain: " + why;
                    continue;
                }
                var lob = new Lobe
                {
                    Id = kind,
                    Offset = off,
                    Size = sz,
                    W = gene.W,
                    H = h,
                    Wta = gene.Wta,
                    SvRule = gene.SvRule,
                    Input = gene.Role == 0 || MindEye.Written(gene),
                    Growable = gene.LKind == 7 && !b.ById.ContainsKey(kind),
                    Inst = gene.Inst,
                    KindIx = gene.LKind,
                    Role = gene.Role,
                    Parent = gene.Parent,
                    BornGen = gene.BornGen,
                    X = gene.PosX / 127f,
                    Y = gene.PosY / 127f,
                    Z = gene.PosZ / 127f,
                    Learn = gene.Learn
                };
                // idxOf maps a gene's instance number to the lobe's position in Lobes; tracts find
                // their lobes through it.
                idxOf[gene.Inst] = b.Lobes.Count;
                b.Lobes.Add(lob);
                if (!b.ById.ContainsKey(kind))
                    b.ById[kind] = lob;
                off += sz;
            }
            b.NeuronCount = off;

            var ss = new List<int>(8192);
            var ds = new List<int>(8192);
            var ty = new List<int>(8192);
            var pl = new List<int>(8192);
            var tid = new List<int>(8192);
            // The loop stops once Refused is set, including a refusal from the lobe stage, so a
            // refused brain has no dendrites.
            for (int gi = 0; gi < g.Genes.Count && b.Refused == null; gi++)
            {
                var gene = g.Genes[gi];
                if (gene.Type != GeneType.MindTract) continue;
                int si, di;
                // A tract with a missing lobe is traced but never added to MindTracts.
                if (!idxOf.TryGetValue(gene.SrcInst, out si) || !idxOf.TryGetValue(gene.DstInst, out di))
                {
                    MindTrace.Hit(b, "tract " + gene.SrcInst + " -> " + gene.DstInst
                        + ": no lobe of that instance (not wired)");
                    continue;
                }
                var sl = b.Lobes[si];
                var dl = b.Lobes[di];
                var info = new MindTractInfo
                {
                    Src = si,
                    Dst = di,
                    Kind = gene.Kind,
                    FanIn = gene.FanIn,
                    Plastic = gene.Plastic,
                    Init = gene.Init,
                    SrcInst = gene.SrcInst,
                    DstInst = gene.DstInst
                };
                // The tract is recorded before the budget check, so a tract that passes the budget
                // stays in MindTracts with Dendrites never set.
                int tip = b.MindTracts.Count;
                b.MindTracts.Add(info);
                // The whole tract is checked before any of it is added, so no tract is half wired.
                // The long arithmetic keeps Size*FanIn from overflowing. For example, 262000
                // existing plus 64 cells times fan-in 8 gives 262512, which is over 262144 and
                // refuses.
                if ((long)ss.Count + (long)dl.Size * (long)gene.FanIn > b.MaxDend)
                {
                    string why = "dendrite budget " + b.MaxDend + " passed at tract " + gene.SrcInst + " -> " + gene.DstInst;
                    MindTrace.Hit(b, why);
                    b.Refused = "brain: " + why;
                    break;
                }
                for (int i = 0; i < dl.Size; i++)
                {
                    for (int k = 0; k < gene.FanIn; k++)
                    {
                        ss.Add(sl.Offset + Rng.StreamInt(ref ws, 0, sl.Size - 1));
                        ds.Add(dl.Offset + i);
                        ty.Add(gene.Kind);
                        pl.Add(gene.Plastic ? 1 : 0);
                        // tid keeps each dendrite's tract index so that the strength step can read
                        // that tract's Init.
                        tid.Add(tip);
                    }
                }
                info.Dendrites = dl.Size * gene.FanIn;
            }
            b.DendCount = ss.Count;
            b.DSrc = ss.ToArray();
            b.DDst = ds.ToArray();
            b.DType = ty.ToArray();
            b.DPlastic = pl.ToArray();
            b.DSrcBirth = (int[])b.DSrc.Clone();

            var buildInc = new List<int>[b.NeuronCount];
            for (int i = 0; i < b.NeuronCount; i++) buildInc[i] = new List<int>();
            for (int d = 0; d < b.DendCount; d++) buildInc[b.DDst[d]].Add(d);
            b.Incoming = new int[b.NeuronCount][];
            for (int i = 0; i < b.NeuronCount; i++) b.Incoming[i] = buildInc[i].ToArray();

            b.InitStrength = new double[b.DendCount];
            for (int d = 0; d < b.DendCount; d++)
            {
                int j = Rng.StreamInt(ref ws, 0, 20);
                int init = b.MindTracts[tid[d]].Init; // a tract's strength, permilled; 120 = the channel's own
                // An Init of 120 gives the classic 0.12 to 0.22 range. Otherwise Init/1000 is
                // scaled by 1 to about 1.83; for example, Init=300 and j=12 give 0.3*1.5=0.45.
                b.InitStrength[d] = init == 120 ? 0.12 + j / 200.0 : init / 1000.0 * (1.0 + j / 24.0);
            }

            b.NeuronLobe = new int[b.NeuronCount];
            for (int li = 0; li < b.Lobes.Count; li++)
                for (int k = 0; k < b.Lobes[li].Size; k++)
                    b.NeuronLobe[b.Lobes[li].Offset + k] = li;
            b.BaseNeuronCount = b.NeuronCount;
            b.BaseDendCount = b.DendCount;
            Lobe dec;
            // Mind lobe ids are kind names from MindGenome.KINDS, so Decision is set only if one
            // of those names is "decision".
            b.Decision = b.ById.TryGetValue("decision", out dec) ? dec : null;
            return b;
        }
    }
}
