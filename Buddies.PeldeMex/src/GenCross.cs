using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Bv = Buddies.Evolution.Organism;

namespace Buddies.PeldeMex {
    /// <summary>A genetics class: pick two parents and a locus, breed N children from
    /// the cross, and count the genotypes against Mendel.
    ///
    /// The expectation is computed from the two parents' own alleles. Each allele state
    /// gets a letter, and each maternal x paternal combination is worth a quarter of the
    /// children. A child carrying a state neither parent had is counted as a mutant. A
    /// genotype outside the expected classes is counted as unexpected. A Pearson
    /// chi-square is reported over the expected classes. Viability of each child can be
    /// checked as well.</summary>
    public sealed class GenCross {
        public Bv.DiploidGenome Carrier, Sire;
        public int Pair = -1;
        public ulong Locus;
        public int Slot;
        public Bv.GeneType Type;
        public int N;
        public ulong NonceBase;
        public Bv.MutationConfig Cfg;
        public bool CheckViability;

        public string Why;                 // set when Start could not build a cross
        public readonly List<string> Labels = new List<string>();   // allele letters, A first
        public readonly string[] ParentLetter = new string[4];      // carrier.M .P ; sire.M .P
        public readonly List<string> Classes = new List<string>();
        public double[] Expected = new double[0];
        public long[] Observed = new long[0];
        public long Mutant, Unexpected, Done, Checked, Viable;
        public long Muts;
        public readonly long[] MutHist = new long[4];
        public readonly SortedDictionary<string, int> Fails = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public double BreedMs, CheckMs;

        readonly List<byte[]> _states = new List<byte[]>();   // letter A is states[0], B states[1]
        public string Setup = "";

        /// <summary>
        /// A failed Start also counts as finished, so Step does nothing on a cross that was never
        /// built.
        /// </summary>
        public bool Finished { get { return Why != null || Done >= N; } }

        public static GenCross Start(Bv.DiploidGenome carrier, Bv.DiploidGenome sire,
                                     int pair, ulong locus, int n, ulong nonceBase,
                                     Bv.MutationConfig cfg, bool viability) {
            // N is clamped to at least 1, and a null config falls back to the default.
            var g = new GenCross { Carrier = carrier, Sire = sire, Pair = pair, Locus = locus,
                                   N = Math.Max(1, n), NonceBase = nonceBase,
                                   Cfg = cfg ?? Bv.MutationConfig.Default,
                                   CheckViability = viability };
            if (carrier == null || sire == null) { g.Why = "a carrier (XX) and a sire (XY) are needed"; return g; }
            if (carrier.IsXY || !sire.IsXY) { g.Why = "the carrier must be XX and the sire XY"; return g; }
            if (pair < 0 || pair >= 20) { g.Why = "pick a locus"; return g; }

            // the four alleles at the locus -- maternal.M .P , paternal.M .P -- and the
            // state each one holds.
            var a = new[] { At(carrier, 0, pair, locus), At(carrier, 1, pair, locus),
                            At(sire,    0, pair, locus), At(sire,    1, pair, locus) };
            Bv.Allele first = null;
            foreach (var x in a) if (x != null) { first = x; break; }
            if (first == null) { g.Why = "neither parent carries this locus"; return g; }
            // Slot and type come from the first allele found in carrier M, carrier P, sire M, sire
            // P order.
            g.Slot = first.Slot; g.Type = first.Gene.Type;

            var sb = new StringBuilder();
            var names = new[] { "carrier M", "carrier P", "sire M", "sire P" };
            for (int i = 0; i < 4; i++) {
                if (a[i] == null) { g.ParentLetter[i] = "-"; sb.Append(names[i]).Append(" = -  (no allele)\n"); continue; }
                var st = GenText.StateBytes(a[i]);
                int h = -1;
                for (int k = 0; k < g._states.Count; k++) if (GenText.Same(g._states[k], st)) { h = k; break; }
                // Letters are handed out in order of first appearance, so the carrier's maternal
                // allele, when present, is always A.
                if (h < 0) { h = g._states.Count; g._states.Add(st); g.Labels.Add(((char)('A' + h)).ToString()); }
                g.ParentLetter[i] = g.Labels[h];
                sb.Append(names[i]).Append(" = ").Append(g.Labels[h])
                  .Append("  dom ").Append(a[i].Dominance).Append(a[i].Silent ? " SILENT" : "")
                  .Append("  ").Append(GenText.FieldsText(a[i].Gene)).Append('\n');
            }
            g.Setup = sb.ToString();

            // maternal from the two carrier alleles, paternal from the two sire ones;
            // each of the four combinations is worth a quarter of the children.
            var exp = new Dictionary<string, double>(StringComparer.Ordinal);
            // m runs over the carrier's two alleles and p over the sire's. Aa x aa gives Aa 0.5
            // and aa 0.5.
            for (int m = 0; m < 2; m++)
                for (int p = 2; p < 4; p++) {
                    string c = Class(g.ParentLetter[m], g.ParentLetter[p]);
                    // A missing entry reads as 0, so a class hit twice adds up, e.g. AA twice
                    // gives 0.5.
                    double old; exp.TryGetValue(c, out old); exp[c] = old + 0.25;
                }
            var classes = exp.Keys.ToList();
            classes.Sort(StringComparer.Ordinal);
            g.Classes.AddRange(classes);
            g.Expected = classes.Select(k => exp[k]).ToArray();
            g.Observed = new long[classes.Count];
            return g;
        }

        /// <summary>Class labels in ordinal order, a missing allele ("-") last: "AB", "A-".</summary>
        public static string Class(string a, string b) {
            // "-" with "B" gives "B-", and two missing give "--".
            if (a == "-" && b != "-") return b + a;
            if (b == "-" || string.CompareOrdinal(a, b) <= 0) return a + b;
            return b + a;
        }

        static Bv.Allele At(Bv.DiploidGenome g, int h, int pair, ulong locus) {
            var c = g.Homologs[h][pair];
            if (c == null) return null;
            for (int i = 0; i < c.Genes.Count; i++) if (c.Genes[i].Locus == locus) return c.Genes[i];
            return null;
        }

        /// <summary>
        /// "*" marks a state no parent had, and "-" marks no allele at all.
        /// </summary>
        string LetterOf(Bv.Allele x) {
            if (x == null) return "-";
            var st = GenText.StateBytes(x);
            for (int k = 0; k < _states.Count; k++) if (GenText.Same(_states[k], st)) return Labels[k];
            return "*";
        }

        /// <summary>Breed up to the given number of further children, stopping once N
        /// are done.</summary>
        public void Step(int births) {
            for (int n = 0; n < births && !Finished; n++) {
                var sw = Stopwatch.StartNew();
                // Child i uses nonce NonceBase + i, so a run broken across Step calls breeds the
                // same children as one run.
                var r = Bv.Breeding.Breed(Carrier, Sire, NonceBase + (ulong)Done, Cfg);
                BreedMs += sw.Elapsed.TotalMilliseconds;
                var c = r.Child;
                // Mutation counts of three or more share the last bin.
                int rec = r.Record.Mutations.Count; Muts += rec; MutHist[Math.Min(3, rec)]++;

                // A locus that mutated carries a state the parents never had, so it is
                // counted apart from a wrong class and named apart from it.
                string ml = LetterOf(At(c, 0, Pair, Locus)), pl = LetterOf(At(c, 1, Pair, Locus));
                // A mutant child goes into no genotype class, so observed totals can fall short of
                // Done.
                if (ml == "*" || pl == "*") Mutant++;
                else {
                    int k = Classes.IndexOf(Class(ml, pl));
                    if (k >= 0) Observed[k]++; else Unexpected++;
                }

                if (CheckViability) {
                    sw.Reset(); sw.Start();
                    var v = GenViability.Check(c); Checked++;
                    // Reasons beginning "first execution" are cut at " (" so that failures
                    // differing only in detail land in one bucket.
                    if (v.Ok) Viable++; else { string k = ShortReason(v.Reason); int e; Fails.TryGetValue(k, out e); Fails[k] = e + 1; }
                    CheckMs += sw.Elapsed.TotalMilliseconds;
                }
                Done++;
            }
        }

        static string ShortReason(string r) {
            r = r ?? "?";
            int i = r.IndexOf(" (", StringComparison.Ordinal);
            return i > 0 && r.StartsWith("first execution", StringComparison.Ordinal) ? r.Substring(0, i) : r;
        }

        /// <summary>Pearson chi-square over the classes that were expected at all; df is
        /// the number of such classes less one, and never less than zero.</summary>
        public double ChiSquare(out int df, out double p) {
            long o = 0; foreach (var x in Observed) o += x;
            double chi = 0; int used = 0;
            for (int k = 0; k < Classes.Count; k++) {
                // The expected share is scaled by the classified total, not by Done, so mutant and
                // unexpected children drop out of both sides.
                if (Expected[k] <= 0) continue;
                double e = Expected[k] * o; used++;
                if (e > 0) chi += (Observed[k] - e) * (Observed[k] - e) / e;
            }
            df = Math.Max(0, used - 1);
            // With df 0, or with nothing observed, p is 1.
            p = df > 0 && o > 0 ? GenStats.ChiSqP(chi, df) : 1;
            return chi;
        }

        public string Report(Func<string, string> nameOf) {
            nameOf = nameOf ?? GenText.Short;
            var sb = new StringBuilder();
            // A failed setup reports only its reason, since Carrier, Sire or the classes may be
            // unset.
            if (Why != null) return "CROSS: " + Why;
            sb.Append("CROSS x ").Append(N).Append("   ").Append(nameOf(Carrier.Id)).Append(" (XX) x ")
              .Append(nameOf(Sire.Id)).Append(" (XY)   nonces ").Append(GenText.N((long)NonceBase)).Append("..")
              .Append(GenText.N((long)NonceBase + N - 1)).Append('\n');
            sb.Append("LOCUS ").Append(GenText.Chrom(Pair)).Append("  ").Append(GenText.TypeName(Type))
              .Append("  ").Append(GenText.LocusText(Locus, Slot)).Append('\n').Append(Setup);

            sb.Append("children ").Append(Done).Append(" of ").Append(N).Append(Finished ? "" : " (running)").Append('\n');
            long o = 0; foreach (var x in Observed) o += x;
            sb.Append("  genotype   expected            observed\n");
            for (int k = 0; k < Classes.Count; k++) {
                sb.Append("  ").Append(Classes[k].PadRight(9)).Append(' ')
                  .Append((GenText.F(Expected[k] * 100, 1) + " %").PadLeft(7)).Append(' ')
                  .Append(GenText.F(Expected[k] * o, 1).PadLeft(9)).Append("   ")
                  .Append(Observed[k].ToString(CultureInfo.InvariantCulture).PadLeft(7)).Append("  ")
                  .Append(o > 0 ? GenText.F(100.0 * Observed[k] / o, 1) + " %" : "-").Append('\n');
            }
            if (Mutant > 0 || Unexpected > 0)
                sb.Append("  a new allele at the locus (mutation) ").Append(Mutant)
                  .Append("   an unexpected genotype (a loss / an unequal crossover) ").Append(Unexpected).Append('\n');
            double df, p;
            double chi = ChiSquare(out int idf, out p); df = idf;
            // With df 0 the output says there is only one genotype, not a chi-square.
            sb.Append(df > 0 ? "  chi-square " + GenText.F(chi, 3) + "  (" + idf + " df)  p = " + GenText.F(p, 4)
                              + (p < 0.001 ? "  -- NOT Mendelian at p < 0.001" : "  -- consistent with Mendel")
                              : "  one genotype only: every child is " + (Classes.Count > 0 ? Classes[0] : "?")).Append('\n');

            // The Poisson columns use the configured rate per child and are scaled by the children
            // done, to compare with the histogram.
            double lam = Cfg.LambdaPpm / 1e6;
            sb.Append("mutations a child: mean ").Append(GenText.F(Done > 0 ? (double)Muts / Done : 0, 3))
              .Append("   0: ").Append(MutHist[0]).Append("  1: ").Append(MutHist[1])
              .Append("  2: ").Append(MutHist[2]).Append("  3+: ").Append(MutHist[3])
              .Append("   (Poisson ").Append(GenText.F(lam, 2)).Append(": ")
              .Append(GenText.F(GenStats.PoissonP(0, lam) * Done, 0)).Append(" / ")
              .Append(GenText.F(GenStats.PoissonP(1, lam) * Done, 0)).Append(" / ")
              .Append(GenText.F(GenStats.PoissonP(2, lam) * Done, 0)).Append(" / ")
              .Append(GenText.F((1 - GenStats.PoissonP(0, lam) - GenStats.PoissonP(1, lam) - GenStats.PoissonP(2, lam)) * Done, 0)).Append(")\n");

            if (CheckViability) {
                sb.Append("viability ").Append(Viable).Append(" of ").Append(Checked).Append(" (")
                  .Append(Checked > 0 ? GenText.F(100.0 * Viable / Checked, 1) : "-").Append(" %) compile and survive their first execution");
                sb.Append(Checked - Viable > 0 ? "; failed compiles:\n" : "; no failed compile\n");
                foreach (var kv in Fails) sb.Append("  x").Append(kv.Value).Append("  ").Append(kv.Key).Append('\n');
            }
            sb.Append("time: breed ").Append(GenText.F(Done > 0 ? BreedMs / Done : 0, 2)).Append(" ms a child")
              .Append(CheckViability ? ", compile check " + GenText.F(Checked > 0 ? CheckMs / Checked : 0, 2) + " ms" : "")
              .Append('\n');
            return sb.ToString();
        }
    }
}
