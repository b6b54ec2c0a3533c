using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The wild archive's instruments, read off the live web by WildRecorder: a sample of every
    /// genome per epoch, the red-queen row (host against strain diversity), succession by time
    /// since disturbance, the colony test, the interactions that persist, the time-shift of the
    /// hunters against their prey, the common garden of two epochs' plants, and an observer that
    /// asks whether the stream of genotypes keeps making new things and can be learned, against
    /// shuffled and noise controls.
    /// </summary>
    public static class WildInstruments
    {
        /// <summary>Every genome alive in one epoch, by kind.</summary>
        public sealed class Epoch
        {
            public int Index;
            public long Tick;
            public readonly Dictionary<int, List<WildGenome>> Genomes = new Dictionary<int, List<WildGenome>>();
        }

        /// <summary>One epoch's red-queen reading.</summary>
        public sealed class QueenRow
        {
            /// <summary>Distinct Mhc sets among the living residents.</summary>
            public int HostDiv;
            /// <summary>Distinct strains living in the residents and the wild animals.</summary>
            public int StrainDiv;
            /// <summary>The mean virulence of those strains, rounded.</summary>
            public int MeanVir;
            /// <summary>Infected residents and carrying animals.</summary>
            public int Infected;
        }

        public sealed class ColonyRow
        {
            public int Helpers, HelpersNeverBred;
            /// <summary>Feedings given per helper.</summary>
            public double Labour;
        }

        public sealed class Observation
        {
            public double Novelty, Learn, ShuffledNovelty, NoiseLearn;
            public bool Novel, Learnable;
            /// <summary>How many of the two controls the stream beat.</summary>
            public int ControlsRejected;
        }

        private static void AddGenome(Epoch e, WildGenome g)
        {
            if (g == null) return;
            List<WildGenome> l;
            if (!e.Genomes.TryGetValue(g.Kind, out l)) e.Genomes[g.Kind] = l = new List<WildGenome>();
            l.Add(g.Clone());
        }

        public static Epoch Sample(ValeShared v, int index)
        {
            var e = new Epoch { Index = index, Tick = v != null ? v.Tick : 0 };
            WildsState w = v != null ? v.Wilds : null;
            if (w == null) return e;
            for (int i = 0; i < w.Flora.Count; i++) AddGenome(e, w.Flora[i].Gen);
            if (w.Web != null)
                for (int i = 0; i < w.Web.Animals.Count; i++)
                    if (w.Web.Animals[i].Alive) AddGenome(e, w.Web.Animals[i].Gen);
            return e;
        }

        public static QueenRow Queen(ValeShared v)
        {
            var q = new QueenRow();
            if (v == null) return q;
            var hosts = new HashSet<string>();
            var strains = new Dictionary<string, int>();
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim s = v.Residents[i];
                if (s == null || !s.Alive) continue;
                int[] mhc = Immune.Mhc(s);
                var sorted = (int[])mhc.Clone();
                Array.Sort(sorted);
                hosts.Add(string.Join(",", sorted));
                ImmuneLife ib = Immune.Of(s);
                if (ib == null || ib.InfectionCount == 0) continue;
                q.Infected++;
                foreach (Infection inf in ib.Inf) if (inf != null) strains[inf.G.Hex()] = inf.G.Vir;
            }
            WebState web = v.Wilds != null ? v.Wilds.Web : null;
            if (web != null)
                foreach (WildAnimal a in web.Animals)
                    if (a.Alive && a.Load > 0) { q.Infected++; strains[a.G.Hex()] = a.G.Vir; }
            q.HostDiv = hosts.Count;
            q.StrainDiv = strains.Count;
            long vir = 0;
            foreach (int x in strains.Values) vir += x;
            q.MeanVir = strains.Count > 0 ? (int)Math.Round((double)vir / strains.Count) : 0;
            return q;
        }

        /// <summary>
        /// Plants by the age of their cell since it was last disturbed, in four bands (under 300
        /// eco rounds, under 900, under 2700, older or never): the mean seed-travel locus (25),
        /// the mean shade locus (26), and the count.
        /// </summary>
        public static double[,] Succession(ValeShared v)
        {
            var s = new double[4, 3];
            WildsState w = v != null ? v.Wilds : null;
            if (w == null) return s;
            for (int i = 0; i < w.Flora.Count; i++)
            {
                Flora f = w.Flora[i];
                if (f.Gen == null) continue;
                long age = WildChange.AgeOf(w, WildWeb.Cell(f.X, f.Y));
                int b = age < 0 ? 3 : age < 300 ? 0 : age < 900 ? 1 : age < 2700 ? 2 : 3;
                s[b, 0] += f.Gen.P(25); s[b, 1] += f.Gen.P(26); s[b, 2] += 1;
            }
            for (int b = 0; b < 4; b++)
                if (s[b, 2] > 0) { s[b, 0] /= s[b, 2]; s[b, 1] /= s[b, 2]; }
            return s;
        }

        public static ColonyRow ColonyTest(ValeShared v)
        {
            var c = new ColonyRow();
            if (v == null) return c;
            long tended = 0;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim s = v.Residents[i];
                WebLife L = s != null && s.Wilds != null ? s.Wilds.Web : null;
                if (L == null || !L.Helper || !s.Alive) continue;
                c.Helpers++;
                tended += L.Tended;
                bool bred = false;
                for (int j = 0; j < v.Residents.Count && !bred; j++)
                    if (v.Residents[j] != null && v.Residents[j] != s && Colony.ChildOf(s, v.Residents[j])) bred = true;
                if (!bred) c.HelpersNeverBred++;
            }
            c.Labour = c.Helpers > 0 ? (double)tended / c.Helpers : 0;
            return c;
        }

        /// <summary>The interactions counted in at least this many of the sixteen epoch slots.</summary>
        public static List<string> PersistentInteractions(WebState web, int minEpochs)
        {
            var o = new List<string>();
            if (web == null) return o;
            for (int t = 0; t < WildInteract.COUNT; t++)
            {
                int n = 0;
                for (int e = 0; e < 16; e++) if (web.EpochInteract[e * WildInteract.COUNT + t] > 0) n++;
                if (n >= minEpochs) o.Add(WildInteract.NAMES[t]);
            }
            return o;
        }

        /// <summary>
        /// How well one hunter catches one prey, 0..1: the kill odds WildAnimals.Hunt rolls,
        /// from their paces and the prey's shyness.
        /// </summary>
        private static double Catch(WildGenome hunter, WildGenome prey)
        {
            int frisk = 96 + (hunter.P(38) - prey.P(38)) / 2 - prey.P(39) / 4;
            return (frisk < 0 ? 0 : frisk > 255 ? 255 : frisk) / 255.0;
        }

        private static double Match(Epoch hunters, Epoch prey)
        {
            double sum = 0; int n = 0;
            foreach (var kh in hunters.Genomes)
            {
                if (WildKinds.ClassOf(kh.Key) != 2) continue;
                foreach (var kp in prey.Genomes)
                {
                    if (WildKinds.ClassOf(kp.Key) != 1) continue;
                    foreach (WildGenome h in kh.Value) foreach (WildGenome p in kp.Value) { sum += Catch(h, p); n++; }
                }
            }
            return n > 0 ? sum / n : double.NaN;
        }

        /// <summary>
        /// The time-shift: epoch <paramref name="index"/>'s hunters against the prey of the
        /// epochs before it, of its own, and after it; NaN where there is none to face.
        /// </summary>
        public static double[] TimeShift(List<Epoch> archive, int index)
        {
            var r = new[] { double.NaN, double.NaN, double.NaN };
            Epoch me = null;
            foreach (Epoch e in archive) if (e.Index == index) { me = e; break; }
            if (me == null) return r;
            double[] sum = new double[3]; int[] n = new int[3];
            foreach (Epoch e in archive)
            {
                double m = Match(me, e);
                if (double.IsNaN(m)) continue;
                int k = e.Index < index ? 0 : e.Index == index ? 1 : 2;
                sum[k] += m; n[k]++;
            }
            for (int k = 0; k < 3; k++) if (n[k] > 0) r[k] = sum[k] / n[k];
            return r;
        }

        /// <summary>Kendall's tau between the hosts' and the strains' diversity; NaN under two rows.</summary>
        public static double Tau(List<QueenRow> rows)
        {
            if (rows == null || rows.Count < 2) return double.NaN;
            long conc = 0, disc = 0;
            for (int i = 0; i < rows.Count; i++)
                for (int j = i + 1; j < rows.Count; j++)
                {
                    int a = Math.Sign(rows[j].HostDiv - rows[i].HostDiv), b = Math.Sign(rows[j].StrainDiv - rows[i].StrainDiv);
                    if (a * b > 0) conc++; else if (a * b < 0) disc++;
                }
            return conc + disc > 0 ? (double)(conc - disc) / (conc + disc) : double.NaN;
        }

        /// <summary>
        /// Seeds one plant genome makes in a common garden over so many rounds: the light it
        /// takes in (locus 16), a stage every thousand of growth at its growth strength, and at
        /// fruiting one seed whenever its store pays a drop (locus 22).
        /// </summary>
        private static int Seeds(WildGenome g, int rounds)
        {
            WildKind k = WildKinds.Of(g.Kind);
            if (k == null || k.Class != 0) return 0;
            int demand = g.P(20) + g.P(14) + g.P(23) + g.P(18) + 128;
            int baseD = k.FounderOf(20) + k.FounderOf(14) + k.FounderOf(23) + k.FounderOf(18) + 128;
            double rate = 10.0 * (g.P(3) + 32.0) / (k.FounderOf(3) + 32.0) * baseD / demand;
            int eMax = WildWeb.EMax(g), cost = g.P(22) / 2 + 8;
            double grow = 0; int stage = 1, e = 0, seeds = 0;
            for (int t = 0; t < rounds; t++)
            {
                e = Math.Min(eMax, e + (int)((64 + g.P(16)) / 64.0 * (1 + stage) / 2.0));
                if (e > 0) e--;
                if (stage < 4) { grow += rate; if (grow >= 1000) { grow = 0; stage++; } continue; }
                if (e >= cost) { e -= cost; seeds++; }
            }
            return seeds;
        }

        /// <summary>The mean seeds of the first epoch's plants and the last's, grown side by side.</summary>
        public static int[] Garden(List<WildGenome> first, List<WildGenome> last, int rounds)
        {
            return new[] { Mean(first, rounds), Mean(last, rounds) };
        }
        private static int Mean(List<WildGenome> gs, int rounds)
        {
            if (gs == null || gs.Count == 0) return 0;
            long s = 0;
            foreach (WildGenome g in gs) s += Seeds(g, rounds);
            return (int)(s / gs.Count);
        }

        /// <summary>The births in the lineage log, oldest first, each genotype a symbol below <paramref name="alphabet"/>.</summary>
        public static List<int> GenotypeStream(WebState web, int alphabet)
        {
            var o = new List<int>();
            if (web == null || alphabet < 1) return o;
            for (int k = 0; k < web.LogCount; k++)
            {
                WildRec r = web.Log[(web.LogHead - web.LogCount + k + web.Log.Length) % web.Log.Length];
                if (r.Ev == WildRec.BIRTH) o.Add((int)(r.Hash % (uint)alphabet));
            }
            return o;
        }

        /// <summary>
        /// The observer: novelty is the share of the second half's order-k patterns the first
        /// half never showed; learning is how often a predictor of the most frequent successor of
        /// the last k symbols, trained as it goes, guesses the next. A shuffled copy controls the
        /// novelty and a stream of noise the learning. NaN throughout on a stream too short.
        /// </summary>
        public static Observation Observe(List<int> stream, int order, int alphabet, uint seed)
        {
            var r = new Observation { Novelty = double.NaN, Learn = double.NaN, ShuffledNovelty = double.NaN, NoiseLearn = double.NaN };
            if (stream == null || order < 1 || alphabet < 1 || stream.Count < 2 * (order + 1)) return r;
            var rng = new WildRng(seed);
            var shuffled = new List<int>(stream);
            for (int i = shuffled.Count - 1; i > 0; i--) { int j = rng.Below(i + 1); int t = shuffled[i]; shuffled[i] = shuffled[j]; shuffled[j] = t; }
            var noise = new List<int>(stream.Count);
            for (int i = 0; i < stream.Count; i++) noise.Add(rng.Below(alphabet));
            r.Novelty = Novelty(stream, order);
            r.ShuffledNovelty = Novelty(shuffled, order);
            r.Learn = Learn(stream, order);
            r.NoiseLearn = Learn(noise, order);
            r.Novel = r.Novelty > r.ShuffledNovelty;
            r.Learnable = r.Learn > r.NoiseLearn;
            r.ControlsRejected = (r.Novel ? 1 : 0) + (r.Learnable ? 1 : 0);
            return r;
        }

        private static string Key(List<int> s, int at, int n)
        {
            var k = new int[n];
            for (int i = 0; i < n; i++) k[i] = s[at + i];
            return string.Join(",", k);
        }

        private static double Novelty(List<int> s, int order)
        {
            int half = s.Count / 2, n = order + 1;
            var seen = new HashSet<string>();
            for (int i = 0; i + n <= half; i++) seen.Add(Key(s, i, n));
            int total = 0, fresh = 0;
            for (int i = half; i + n <= s.Count; i++) { total++; if (!seen.Contains(Key(s, i, n))) fresh++; }
            return total > 0 ? (double)fresh / total : double.NaN;
        }

        private static double Learn(List<int> s, int order)
        {
            var next = new Dictionary<string, Dictionary<int, int>>();
            int total = 0, hit = 0;
            for (int i = order; i < s.Count; i++)
            {
                string ctx = Key(s, i - order, order);
                Dictionary<int, int> counts;
                if (!next.TryGetValue(ctx, out counts)) next[ctx] = counts = new Dictionary<int, int>();
                int best = -1, bestN = 0;
                foreach (var kv in counts) if (kv.Value > bestN || (kv.Value == bestN && kv.Key < best)) { best = kv.Key; bestN = kv.Value; }
                total++;
                if (best == s[i]) hit++;
                int c;
                counts.TryGetValue(s[i], out c);
                counts[s[i]] = c + 1;
            }
            return total > 0 ? (double)hit / total : double.NaN;
        }
    }
}
