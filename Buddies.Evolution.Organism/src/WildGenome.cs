using System;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>A small generator built on Rng.Fmix32.</summary>
    public struct WildRng
    {
        public uint S;

        /// <summary>
        /// A zero seed is replaced, so two generators seeded 0 and 0x9E3779B9 run the same stream.
        /// </summary>
        public WildRng(uint seed) { S = seed == 0 ? 0x9E3779B9u : seed; }

        public uint Next()
        {
            S = Rng.Fmix32(S + 0x9E3779B9u);
            return S;
        }

        /// <summary>
        /// The modulo carries a slight bias when n does not divide 2^32. An n of 1 or less returns
        /// 0 without drawing from the stream.
        /// </summary>
        public int Below(int n) { return n > 1 ? (int)(Next() % (uint)n) : 0; }
        /// <summary>
        /// Odds draws only when den is greater than 0, so a zero den leaves the stream unchanged.
        /// </summary>
        public bool Odds(int num, int den) { return den > 0 && (int)(Next() % (uint)den) < num; }
    }

    /// <summary>
    /// The genome of a wild creature: a flat list of genes, each with a locus, a value,
    /// the chromosome it rides and an on/off switch.
    /// </summary>
    public sealed class WildGenome
    {
        public const int MAX_GENES = 96;
        public const int MAX_CHROMS = 8;

        public struct WildGene
        {
            public byte Locus;
            public byte Value;
            public byte Chrom;
            public bool Off;
        }

        public WildGene[] Genes = new WildGene[MAX_GENES];
        public int N;
        public int Kind;
        public int Id;
        public int Mother, Father;
        public int Gen;
        public long Born;
        public int Muts;

        /// <summary>The mutation operators and their chances out of 100.</summary>
        public const int OP_POINT = 64, OP_SWITCH = 8, OP_DUP = 12, OP_CUT = 8, OP_JUMP = 8;
        public const int K_POINT = 0, K_SWITCH = 1, K_DUP = 2, K_CUT = 3, K_JUMP = 4;
        public static readonly string[] OP_NAMES = { "point", "switch", "dup", "cut", "jump" };

        /// <summary>Cache of the phenotype means, filled on the first read.</summary>
        private int[] _px;

        public WildGenome Clone()
        {
            var g = new WildGenome { Kind = Kind, N = N, Id = Id, Mother = Mother, Father = Father,
                                     Gen = Gen, Born = Born, Muts = Muts };
            // Only the first N genes are copied. The phenotype cache is not, so the clone rebuilds
            // its own cache.
            Array.Copy(Genes, g.Genes, N);
            return g;
        }

        /// <summary>
        /// The phenotype reading of a locus: the mean of its enabled copies, 0 without any.
        /// </summary>
        public int X(int locus)
        {
            int sum = 0, n = 0;
            for (int i = 0; i < N; i++)
                if (Genes[i].Locus == locus && !Genes[i].Off) { sum += Genes[i].Value; n++; }
            return n != 0 ? sum / n : 0;
        }

        /// <summary>
        /// Switch mutations turn a copy off rather than deleting it. A locus with copies reads
        /// the mean of the enabled ones (0 if all are off); one with no copies at all falls back
        /// to the default.
        /// </summary>
        public int X(int locus, int d)
        {
            int sum = 0, n = 0, copies = 0;
            for (int i = 0; i < N; i++)
            {
                if (Genes[i].Locus != locus) continue;
                copies++;
                if (!Genes[i].Off) { sum += Genes[i].Value; n++; }
            }
            // A locus whose copies are all switched off reads 0, not the default; only a locus
            // with no copies at all falls back to d.
            if (copies != 0) return n != 0 ? sum / n : 0;
            return d;
        }

        /// <summary>The cached X, plain to read: what the channels derive their means from.</summary>
        public int P(int locus)
        {
            if (_px == null)
            {
                // The size 84 matches the locus range 0..83 that Add and FromHex clamp to.
                int[] p = new int[84];
                for (int i = 0; i < p.Length; i++) p[i] = X(i);
                _px = p;
            }
            return locus >= 0 && locus < _px.Length ? _px[locus] : 0;
        }

        /// <summary>How many copies (enabled or not) carry a locus.</summary>
        public int Copies(int locus)
        {
            int copies = 0;
            for (int i = 0; i < N; i++)
                if (Genes[i].Locus == locus) copies++;
            return copies;
        }

        public int OnCount()
        {
            int on = 0;
            for (int i = 0; i < N; i++)
                if (!Genes[i].Off) on++;
            return on;
        }

        public void Add(int locus, int value, int chrom)
        {
            // Genes past MAX_GENES are dropped silently.
            if (N >= MAX_GENES) return;
            Genes[N].Locus = (byte)C(locus, 0, 83);
            Genes[N].Value = (byte)C(value, 0, 255);
            Genes[N].Chrom = (byte)C(chrom, 0, MAX_CHROMS - 1);
            Genes[N].Off = false;
            N++;
        }

        /// <summary>FNV-1a over the kind and the genes.</summary>
        public uint Hash()
        {
            unchecked
            {
                uint h = 2166136261u;
                h ^= (uint)Kind; h *= 16777619u;
                for (int i = 0; i < N; i++)
                {
                    var g = Genes[i];
                    h ^= g.Locus; h *= 16777619u;
                    h ^= g.Value; h *= 16777619u;
                    // The off flag is folded into bit 7 of the chrom byte here, the same way Hex
                    // encodes it. With chrom below 8 the two never overlap.
                    h ^= (uint)(g.Chrom | (g.Off ? 0x80 : 0)); h *= 16777619u;
                }
                return h;
            }
        }

        /// <summary>Six hex chars a gene: locus, value, chrom|off.</summary>
        public string Hex()
        {
            var sb = new StringBuilder(N * 6);
            for (int i = 0; i < N; i++)
            {
                var g = Genes[i];
                int ch = g.Chrom | (g.Off ? 0x80 : 0);
                sb.Append("0123456789abcdef"[g.Locus >> 4]); sb.Append("0123456789abcdef"[g.Locus & 15]);
                sb.Append("0123456789abcdef"[g.Value >> 4]); sb.Append("0123456789abcdef"[g.Value & 15]);
                sb.Append("0123456789abcdef"[ch >> 4]); sb.Append("0123456789abcdef"[ch & 15]);
            }
            return sb.ToString();
        }

        /// <summary>Reads what Hex writes back, stopping at the first malformed gene; null when
        /// no gene could be read.</summary>
        public static WildGenome FromHex(int kind, string s)
        {
            if (s == null || s.Length < 6) return null;
            var g = new WildGenome { Kind = C(kind, 0, 63) };
            for (int i = 0; i + 6 <= s.Length && g.N < MAX_GENES; i += 6)
            {
                // Any non-hex character ends the read there, and a trailing part shorter than six
                // characters is ignored.
                int a = HexByte(s, i), b = HexByte(s, i + 2), c = HexByte(s, i + 4);
                if (a < 0 || b < 0 || c < 0) break;
                g.Genes[g.N].Locus = (byte)C(a, 0, 83);
                g.Genes[g.N].Value = (byte)b;
                // Chrom is read modulo 8, so an out-of-range byte wraps instead of being refused.
                g.Genes[g.N].Chrom = (byte)((c & 0x7F) % MAX_CHROMS);
                g.Genes[g.N].Off = (c & 0x80) != 0;
                g.N++;
            }
            // The result is null, not an empty genome, so callers can tell that nothing was read.
            return g.N > 0 ? g : null;
        }

        private static int HexByte(string s, int i)
        {
            int hi = HexV(s[i]), lo = HexV(s[i + 1]);
            return hi >= 0 && lo >= 0 ? hi * 16 + lo : -1;
        }
        private static int HexV(char c) { return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; }

        private static int C(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

        /// <summary>A wild body's first genome: her kind's founder values, spread a little.</summary>
        public static WildGenome Founder(int kind, ref WildRng rng, int id, long tick)
        {
            var d = WildKinds.Of(kind);
            var g = new WildGenome { Kind = kind, Id = id, Born = tick };
            if (d == null) return g;
            for (int i = 0; i < d.Loci.Length; i++)
            {
                int locus = d.Loci[i], v = d.Founder[i];
                int spread = WildLoci.Spread(locus);
                // The value is spread uniformly within ±spread and clamped to 0..255 by Add.
                if (spread > 0) v += rng.Below(2 * spread + 1) - spread;
                g.Add(locus, v, WildLoci.ChromOf(locus) % d.Chroms);
            }
            return g;
        }

        /// <summary>
        /// A child: each chromosome whole from one parent, then every gene rolls against the
        /// mother's mutation cap (out of 4096) for one of the five operators.
        /// </summary>
        public static WildGenome Child(WildGenome a, WildGenome b, ref WildRng rng, int id, long tick, int[] opCount)
        {
            var g = new WildGenome { Kind = a.Kind, Id = id, Mother = a.Id, Father = b != null ? b.Id : 0,
                                     Born = tick, Gen = 1 + Math.Max(a.Gen, b != null ? b.Gen : 0) };
            // Without a mate of the same kind, the child copies the mother's genes alone.
            if (b == null || b.Kind != a.Kind) { Array.Copy(a.Genes, g.Genes, g.N = a.N); }
            else
            {
                // Each chromosome is inherited whole from one parent, picked at random.
                for (int chr = 0; chr < MAX_CHROMS; chr++)
                {
                    var src = rng.Below(2) == 0 ? a : b;
                    // Genes keep their parent's order within each chromosome. The chromosomes are
                    // appended in order 0..7, and the whole is capped at MAX_GENES.
                    for (int i = 0; i < src.N && g.N < MAX_GENES; i++)
                        if (src.Genes[i].Chrom == chr) g.Genes[g.N++] = src.Genes[i];
                }
            }
            // Locus 0 sets the mutation rate out of 4096, and 16 is used when the mother lacks it.
            // At 16, a gene mutates with odds of about 1 in 256.
            int cap = a.X(0, 16);
            // n fixes the pass to the genes present before any mutation, so duplicates added
            // during the pass are not visited. The i < g.N test stops the loop early once cuts
            // shorten the list.
            for (int i = 0, n = g.N; i < n && i < g.N; i++)
            {
                if ((int)(rng.Next() % 4096u) >= cap) continue;
                int r = rng.Below(100);
                // The operators take cumulative bands of 100: 0–63 point, 64–71 switch, 72–83 dup,
                // 84–91 cut, 92–99 jump.
                int op = r < OP_POINT ? K_POINT
                       : r < OP_POINT + OP_SWITCH ? K_SWITCH
                       : r < OP_POINT + OP_SWITCH + OP_DUP ? K_DUP
                       : r < OP_POINT + OP_SWITCH + OP_DUP + OP_CUT ? K_CUT : K_JUMP;
                if (Apply(g, i, op, ref rng)) { g.Muts++; if (opCount != null && op < opCount.Length) opCount[op]++; }
            }
            return g;
        }

        private static bool Apply(WildGenome g, int i, int op, ref WildRng rng)
        {
            switch (op)
            {
                case K_POINT:
                {   // a step within the locus's own scale, turned back at the ends of the byte
                    int step = 1 + rng.Below(WildLoci.Step(g.Genes[i].Locus));
                    int v = g.Genes[i].Value + (rng.Below(2) == 0 ? step : -step);
                    // A step off either end is reflected, e.g. a value of 250 stepping +10 goes to
                    // 240 instead.
                    if (v < 0 || v > 255) v = g.Genes[i].Value - (v < 0 ? -step : step);
                    v = C(v, 0, 255);
                    if (v == g.Genes[i].Value) return false;
                    g.Genes[i].Value = (byte)v;
                    return true;
                }
                case K_SWITCH: g.Genes[i].Off = !g.Genes[i].Off; return true;
                case K_DUP:
                    if (g.N >= MAX_GENES) return false;
                    g.Genes[g.N] = g.Genes[i]; g.N++;
                    return true;
                case K_CUT:
                    // After a cut, the gene that moves into slot i is skipped by this pass.
                    for (int j = i; j < g.N - 1; j++) g.Genes[j] = g.Genes[j + 1];
                    g.N--;
                    return true;
                default:
                {
                    int chr = rng.Below(MAX_CHROMS);
                    // A jump always moves the gene to a different chromosome, so chromosome+1 is
                    // slightly more likely than the others.
                    if (chr == g.Genes[i].Chrom) chr = (chr + 1) % MAX_CHROMS;
                    g.Genes[i].Chrom = (byte)chr;
                    return true;
                }
            }
        }

        public string Text()
        {
            var d = WildKinds.Of(Kind);
            var sb = new StringBuilder();
            sb.Append(d != null ? d.Name : "kind " + Kind).Append(" #").Append(Id)
              .Append(" gen ").Append(Gen).Append(", ").Append(N).Append(" genes (").Append(OnCount()).Append(" on)");
            return sb.ToString();
        }
    }
}
