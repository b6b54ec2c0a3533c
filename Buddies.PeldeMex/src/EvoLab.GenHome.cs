/*
 * Makes a mutated copy of a genome and compares two genomes, with statistics and
 * checkpoint-scanning helpers alongside. GenMutate builds two parents that each carry one of the
 * source's homolog sets on both homologs. It breeds them through Breeding.Breed with crossovers
 * off and one mutation operator enabled, and tries nonces until the record holds exactly the
 * requested count. It then restores the source's homolog order and lists the per-allele diff.
 * GenCompare aligns both genomes' loci per chromosome pair, grades shared loci by alleles in
 * common and collects difference lines. Each Run fills a result object whose Report formats it,
 * and a set Why cuts the report short.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Buddies.Evolution;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;

namespace Buddies.PeldeMex
{
    /// <summary>
    /// MUTATE. Not a breed. A copy of a genome is handed to the real mutation
    /// engine (Breeding.Breed with two homozygous stand-in parents and no
    /// crossover) and comes back as a plain genome with the original's id,
    /// generation and birth. The original is never touched. A nonce that draws
    /// another mutation count is retried up to maxTries times.
    /// </summary>
    public sealed class GenMutate
    {
        public DiploidGenome Source;          // the original: untouched
        public DiploidGenome Copy;            // the child, back as a plain genome
        public GeneOp Op;
        /// <summary>
        /// Requested mutation count, 1..20. It is also the engine's mean and the exact count a draw
        /// must hit.
        /// </summary>
        public int N;
        /// <summary>
        /// Nonce is the one that produced Copy and NonceStart the first one tried, so on success
        /// Nonce - NonceStart = Tries - 1.
        /// </summary>
        public ulong Nonce, NonceStart;
        /// <summary>
        /// Attempts made; on failure, how many consecutive nonces were used up.
        /// </summary>
        public int Tries;
        public BirthRecord Record;
        public string SandboxId;
        public readonly List<GenDiff> Diff = new List<GenDiff>();
        /// <summary>
        /// V checks the copy and V0 the original; both stay null unless Run was asked to check.
        /// </summary>
        public GenViability V, V0;
        /// <summary>
        /// Non-null means Run stopped early: Copy and Record stay null, Diff stays empty, and
        /// Report prints only this reason.
        /// </summary>
        public string Why;

        public static GenMutate Run(DiploidGenome g, GeneOp op, int n, ulong nonceStart, int maxTries,
            bool check, GenViability sourceCheck)
        {
            var m = new GenMutate {Source = g, Op = op, N = n, NonceStart = nonceStart};
            if (g == null) { m.Why = "no genome"; return m; }
            if (op != GeneOp.Point && op != GeneOp.Switch && op != GeneOp.Duplicate
                && op != GeneOp.Cut && op != GeneOp.Jump)
            { m.Why = "pick POINT, SWITCH, DUP, CUT or JUMP"; return m; }
            if (n < 1 || n > 20) { m.Why = "1..20 mutations (lambda tops out at 20)"; return m; }

            // Pair index 19 is treated as the sex pair throughout this file; GenCompare's Report
            // prints it as X.
            int sex = 19;
            var ch = g.Homologs[0];
            var ph = g.Homologs[1];
            if (ch[sex] == null || ph[sex] == null) { m.Why = "a genome without a sex pair"; return m; }
            // xp means the first homolog set holds the Y, so the sets are offered swapped and the
            // non-Y set becomes the carrier side.
            bool xp = ch[sex].Kind == ChromKind.Y;
            var dch = xp ? ph : ch;                           // the chromosomes offered as the carrier gamete
            var sch = xp ? ch : ph;                           // and as the sire gamete
            // Reached only when both sex homologs are Y: with xp, dch is the second set, and it
            // holds a Y too.
            if (dch[sex].Kind == ChromKind.Y) { m.Why = "two Y chromosomes"; return m; }

            // Both parents share the source's id and body and sit one generation earlier. Each
            // carries a single set on both homologs, so outside the sex pair the choice of homolog
            // in a gamete does not matter.
            var mid = new DiploidGenome {Id = g.Id, Generation = g.Generation - 1, Body = g.Body};
            var fid = new DiploidGenome {Id = g.Id, Generation = g.Generation - 1, Body = g.Body};
            // An XX source gives fid an X and a Y at the sex pair so it can act as sire; an XY
            // source's sch already holds the Y.
            bool forceY1 = sch[sex].Kind != ChromKind.Y;
            for (int p = 0; p < 20; p++)
            {
                // Missing chromosomes become empty autosomes, so Copy may hold an empty chromosome
                // where the source had none.
                var d0 = dch[p] ?? new Chromosome(ChromKind.Autosome);
                var d1 = sch[p] ?? new Chromosome(ChromKind.Autosome);
                // Deep clones keep the engine off the source's chromosome objects; d0 is cloned
                // twice so both carrier homologs are separate objects.
                mid.Homologs[0][p] = d0.DeepClone(); mid.Homologs[1][p] = d0.DeepClone();
                fid.Homologs[0][p] = d1.DeepClone();
                fid.Homologs[1][p] = (p == sex && forceY1) ? new Chromosome(ChromKind.Y) : d1.DeepClone();
            }
            // LambdaPpm is the mean in millionths, so n = 3 gives 3,000,000. The chosen operator
            // gets 10000 of 10000 and every other operator 0, while crossovers and unequal gametes
            // are off.
            var cfg = new MutationConfig
            {
                LambdaPpm = n * 1000000,
                PointPer10k = op == GeneOp.Point ? 10000 : 0,
                SwitchPer10k = op == GeneOp.Switch ? 10000 : 0,
                DupPer10k = op == GeneOp.Duplicate ? 10000 : 0,
                CutPer10k = op == GeneOp.Cut ? 10000 : 0,
                JumpPer10k = op == GeneOp.Jump ? 10000 : 0,
                UnequalPer10kGametes = 0,
                CrossoversMin = 0, CrossoversMax = 0,
            };
            BreedResult found = null;
            // A maxTries below 1 still gives one attempt; the loop ends at the first accepted
            // draw.
            for (int attempt = 0; attempt < Math.Max(1, maxTries) && found == null; attempt++)
            {
                m.Tries = attempt + 1;
                // Nonces run consecutively from nonceStart, so a failed call can continue from
                // nonceStart + Tries.
                ulong nonce = nonceStart + (ulong)attempt;
                var r = Breeding.Breed(mid, fid, nonce, cfg);
                // A draw with any other count is discarded, e.g. n = 2 with a record of 1 or 3
                // mutations.
                if (r.Record.Mutations.Count != n) continue;
                var y = r.Child.Homologs[1][sex];
                // The child's second sex homolog must have the same kind as the source's sire
                // side, so an XX source whose draw passed on fid's Y is rejected.
                if (y != null && y.Kind == sch[sex].Kind)
                {
                    found = r;
                    m.Nonce = nonce;
                }
            }
            if (found == null)
            { m.Why = "no nonce in " + m.Tries + " drew exactly " + n + " mutations (try again: the next nonces)"; return m; }
            m.Record = found.Record;
            m.SandboxId = found.Id;
            var child = found.Child;

            // a source whose first sex homolog is Y was bred with its homologs swapped: swap them back
            if (xp)
            {
                for (int p = 0; p < 20; p++)
                {
                    var y = child.Homologs[0][p];
                    child.Homologs[0][p] = child.Homologs[1][p];
                    child.Homologs[1][p] = y;
                }
            }
            // Mutation sides are flipped for the same reason, so side 0 in the record again means
            // the source's Homologs[0].
            if (xp)
                foreach (var x in m.Record.Mutations) x.Side = 1 - x.Side;
            // The copy takes the source's identity, generation and birth; the breed's own id
            // survives only in SandboxId.
            child.Id = g.Id; child.Generation = g.Generation; child.Birth = g.Birth;
            m.Copy = child;

            // The diff runs against the swapped-back copy, so its homolog indexes are the
            // source's.
            Differences(g, child, m.Diff);
            // A passed sourceCheck spares checking the original again.
            if (check) { m.V0 = sourceCheck ?? GenViability.Check(g); m.V = GenViability.Check(child); }
            return m;
        }

        /// <summary>
        /// Appends one GenDiff per aligned allele that was added, removed or changed, over homolog
        /// 0 then 1 and pairs 0..19 within each, and does not clear o. An allele counts as changed
        /// when its gene bytes, dominance, silence or degree differ.
        /// </summary>
        public static void Differences(DiploidGenome a, DiploidGenome b, List<GenDiff> o)
        {
            for (int hom = 0; hom < 2; hom++)
            for (int p = 0; p < 20; p++)
            {
                var ca = a.Homologs[hom][p]; var cb = b.Homologs[hom][p];
                var aligned = Meiosis.Align(ca == null ? null : ca.Genes, cb == null ? null : cb.Genes);
                foreach (var pr in aligned)
                {
                    // Locus and slot come from whichever side of the aligned pair is present.
                    var locus = (pr.A ?? pr.B).Locus; var slot = (pr.A ?? pr.B).Slot;
                    if (pr.A == null)
                        o.Add(new GenDiff {Homolog = hom, Pair = p, Locus = locus, Slot = slot, After = pr.B,
                            What = "ADDED " + GenText.TypeName(pr.B.Gene.Type) + " (a copy, " + GenText.OpName(pr.B.OriginOp) + "): " + GenText.FieldsText(pr.B.Gene)});
                    else if (pr.B == null)
                        o.Add(new GenDiff {Homolog = hom, Pair = p, Locus = locus, Slot = slot, Before = pr.A,
                            What = "REMOVED " + GenText.TypeName(pr.A.Gene.Type) + ": " + GenText.FieldsText(pr.A.Gene)});
                    else if (!GenText.Same(GenText.GeneBytes(pr.A.Gene), GenText.GeneBytes(pr.B.Gene))
                        || pr.A.Dominance != pr.B.Dominance || pr.A.Silent != pr.B.Silent || pr.A.Degree != pr.B.Degree)
                    {
                        var sb = new StringBuilder("CHANGED " + GenText.TypeName(pr.A.Gene.Type) + ":");
                        var fa = GenText.Fields(pr.A.Gene); var fb = GenText.Fields(pr.B.Gene);
                        // Fields are compared by position up to the shorter list. A byte change
                        // that touches no listed field shows only as a header, dominance, silence
                        // or degree entry, or as a bare CHANGED line.
                        for (int i = 0; i < fa.Count && i < fb.Count; i++)
                            if (fa[i].Value != fb[i].Value) sb.Append(' ').Append(fa[i].Key).Append(' ').Append(fa[i].Value).Append(" -> ").Append(fb[i].Value).Append(';');
                        string ha = GenText.HeaderText(pr.A.Gene.Header), hb = GenText.HeaderText(pr.B.Gene.Header);
                        if (ha != hb) sb.Append(" header ").Append(ha).Append(" -> ").Append(hb).Append(';');
                        if (pr.A.Dominance != pr.B.Dominance) sb.Append(" Dominance ").Append(pr.A.Dominance).Append(" -> ").Append(pr.B.Dominance).Append(';');
                        if (pr.A.Silent != pr.B.Silent) sb.Append(pr.B.Silent ? " SILENCED;" : " AWAKENED;");
                        if (pr.A.Degree != pr.B.Degree) sb.Append(" Degree ").Append(pr.A.Degree).Append(" -> ").Append(pr.B.Degree).Append(';');
                        // Each entry ends in ';' and only the last is trimmed, e.g. "CHANGED T: k
                        // 1 -> 2; Degree 0 -> 1".
                        o.Add(new GenDiff {Homolog = hom, Pair = p, Locus = locus, Slot = slot, Before = pr.A, After = pr.B,
                            What = sb.ToString().TrimEnd(';')});
                    }
                }
            }
        }

        /// <summary>
        /// nameOf maps genome ids to display names and falls back to GenText.Short when null.
        /// </summary>
        public string Report(Func<string, string> nameOf)
        {
            nameOf = nameOf ?? new Func<string, string>(GenText.Short);
            var sb = new StringBuilder();
            if (Why != null) return "MUTATE: " + Why;
            sb.Append("MUTATE   ").Append(N).Append(" x ").Append(GenText.OpName(Op)).Append(" on a copy of ").Append(nameOf(Source.Id))
              .Append("   nonce ").Append(GenText.N((long)Nonce)).Append(" (").Append(Tries).Append(Tries == 1 ? " try" : " tries")
              .Append(" from ").Append(GenText.N((long)NonceStart)).Append(")\n");
            sb.Append("  made by the real mutation engine (Breeding.Breed, homozygous stand-in parents, no crossover, the operator's whole share, lambda ").Append(N).Append(")\n");
            sb.Append("THE MUTATIONS (the engine's record; side 0 = the maternal copy)\n");
            // The engine names sides by gamete; the renaming matches the swap that made side 0 the
            // source's Homologs[0].
            foreach (var x in Record.Mutations)
                sb.Append("  ").Append(GenText.Ascii(x.ToString().Replace("carrier gamete", "maternal copy").Replace("sire gamete", "paternal copy"))).Append('\n');
            sb.Append("THE DIFF (").Append(Diff.Count).Append(" allele").Append(Diff.Count == 1 ? "" : "s").Append(")\n");
            foreach (var x in Diff) sb.Append("  ").Append(x).Append('\n');
            sb.Append("alleles ").Append(Source.AlleleCount).Append(" -> ").Append(Copy.AlleleCount).Append("   expressed ");
            int e0 = -1, e1 = -1;
            // A throw leaves -1 for any count not yet computed, e.g. "4 -> -1" when only the
            // copy's count failed.
            try { e0 = GeneExpression.CountExpressed(Source); e1 = GeneExpression.CountExpressed(Copy); } catch (Exception) { }
            sb.Append(e0).Append(" -> ").Append(e1).Append('\n');
            // A missing V0 prints '?'.
            if (V != null) sb.Append("COMPILE CHECK   the original: ").Append(V0 != null ? V0.Text : "?").Append("\n                the copy:     ").Append(V.Text).Append('\n');
            return sb.ToString();
        }
    }

    /// <summary>
    /// COMPARE. Two genomes, straight: per chromosome pair, the loci walked side
    /// by side (Meiosis.Align). Shared loci are graded by alleles in common
    /// (both 2, one 1, none 0), each absentee is a locus only one side has, and
    /// identity by state is the mean share; the differing loci are printed as
    /// gene-by-gene lines. The kinship comes from the population only when both
    /// ids are in it.
    /// </summary>
    public sealed class GenCompare
    {
        /// <summary>
        /// Cell grades: S2, S1 and S0 are shared loci with both, one or no alleles in common;
        /// ONLY_A and ONLY_B mark loci present on one side only.
        /// </summary>
        public const byte S0 = 0, S1 = 1, S2 = 2, ONLY_A = 3, ONLY_B = 4;
        public DiploidGenome A, B;
        /// <summary>
        /// Counts over all 20 pairs: Shared = Same2 + Same1 + Same0 and LociA = Shared + OnlyA.
        /// </summary>
        public int LociA, LociB, Shared, OnlyA, OnlyB, Same2, Same1, Same0;
        public double Identity;
        /// <summary>
        /// Stays -1, meaning unknown, unless both ids are found in the population.
        /// </summary>
        public double Kinship = -1;
        /// <summary>
        /// Per pair, one grade per locus: A's loci in A's order, then the loci only in B appended.
        /// </summary>
        public readonly List<byte>[] Cells = new List<byte>[20];
        /// <summary>
        /// Counts loci graded S1 or S0 per pair; one-sided loci are not counted here.
        /// </summary>
        public readonly int[] DiffPerPair = new int[20];
        /// <summary>
        /// Holds at most maxLines lines; LinesCut counts the differing loci beyond that.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public int LinesCut;

        public static GenCompare Run(DiploidGenome a, DiploidGenome b, GenPopulation pop, int maxLines)
        {
            var c = new GenCompare {A = a, B = b};
            // With either genome missing, every count stays zero and Report asks for a partner.
            if (a == null || b == null) return c;
            double simSum = 0;
            for (int p = 0; p < 20; p++)
            {
                var cells = new List<byte>();
                c.Cells[p] = cells;
                var A = Loci(a, p);
                var B = Loci(b, p);
                // byLocus collects A's loci so the second pass can pick out those only B has.
                var byLocus = new HashSet<ulong>();
                foreach (var pr in A)
                {
                    ulong l = pr.Key; byLocus.Add(l); c.LociA++;
                    Allele[] other;
                    // Has scans B linearly, so a pair with n loci costs about n*n comparisons.
                    if (!Has(B, l, out other)) { cells.Add(ONLY_A); c.OnlyA++; continue; }
                    c.Shared++;
                    var aa = pr.Value; int common = Common(aa, other);
                    int ca = Count(aa), cb = Count(other);
                    // Alleles in common over the larger allele count: A {x,y} against B {x,x}
                    // gives Common 1 and max 2, so 0.5. The Max(1, ...) keeps a locus with no
                    // alleles from dividing by zero.
                    simSum += (double)common / Math.Max(1, Math.Max(ca, cb));
                    // S2 needs every allele on both sides matched, so a single equal allele on
                    // each side also counts as S2 (common 1 = ca = cb).
                    byte s = common == ca && ca == cb ? S2 : common > 0 ? S1 : S0;
                    cells.Add(s);
                    if (s == S2) c.Same2++; else if (s == S1) c.Same1++; else c.Same0++;
                    if (s != S2)
                    {
                        c.DiffPerPair[p]++;
                        if (c.Lines.Count < maxLines) c.Lines.Add(Line(p, aa, other));
                        else c.LinesCut++;
                    }
                }
                foreach (var pr in B)
                {
                    c.LociB++;
                    if (!byLocus.Contains(pr.Key)) { cells.Add(ONLY_B); c.OnlyB++; }
                }
            }
            // Identity is the mean share over shared loci and 0 when none are shared; one-sided
            // loci do not lower it.
            c.Identity = c.Shared > 0 ? simSum / c.Shared : 0;
            if (pop != null && pop.Find(a.Id) != null && pop.Find(b.Id) != null)
                c.Kinship = pop.Kinship(a.Id, b.Id);
            return c;
        }

        /// <summary>
        /// Aligns the two homologs at pair p into one entry per locus, holding the Homologs[0] and
        /// Homologs[1] alleles, either of which may be null.
        /// </summary>
        private static List<KeyValuePair<ulong, Allele[]>> Loci(DiploidGenome g, int p)
        {
            var o = new List<KeyValuePair<ulong, Allele[]>>();
            var gp = Meiosis.Align(g.Homologs[0][p] == null ? null : g.Homologs[0][p].Genes,
                g.Homologs[1][p] == null ? null : g.Homologs[1][p].Genes);
            foreach (var pr in gp)
                o.Add(new KeyValuePair<ulong, Allele[]>((pr.A ?? pr.B).Locus, new[] {pr.A, pr.B}));
            return o;
        }
        private static bool Has(List<KeyValuePair<ulong, Allele[]>> m, ulong L, out Allele[] v)
        {
            for (int i = 0; i < m.Count; i++) if (m[i].Key == L) { v = m[i].Value; return true; }
            v = null; return false;
        }
        private static int Count(Allele[] x) { int n = 0; foreach (var q in x) if (q != null) n++; return n; }
        /// <summary>
        /// Matches greedily: each of x's alleles takes the first unused equal allele of y, so {x,x}
        /// against {x,y} gives 1.
        /// </summary>
        private static int Common(Allele[] x, Allele[] y)
        {
            var used = new bool[2];
            int n = 0;
            for (int i = 0; i < 2; i++)
            {
                if (x[i] == null) continue;
                for (int j = 0; j < 2; j++)
                    if (!used[j] && y[j] != null && GenText.SameState(x[i], y[j])) { used[j] = true; n++; break; }
            }
            return n;
        }

        // Both sides, fields in the gene's own order; the fields that differ are
        // named, the rest collapse to what they share.
        private static string Line(int p, Allele[] a, Allele[] b)
        {
            // Slot and type come from the first present allele of the four; callers pass only loci
            // that both sides have.
            var alle = a[0] ?? a[1] ?? b[0] ?? b[1];
            var sb = new StringBuilder();
            sb.Append(GenText.Chrom(p)).Append(" slot ").Append(alle.Slot).Append(' ').Append(GenText.TypeName(alle.Gene.Type)).Append(":");
            var all = new[] {a[0], a[1], b[0], b[1]};
            var f = new List<KeyValuePair<string, string>>[4];
            for (int k = 0; k < 4; k++) f[k] = all[k] == null ? null : GenText.Fields(all[k].Gene);
            var vary = new List<int>();
            // Field names and count come from the first present allele's list; positions beyond a
            // shorter list are skipped.
            var keys = f.FirstOrDefault(x => x != null);
            if (keys != null)
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    string first = null; bool dif = false;
                    for (int k = 0; k < 4; k++)
                        if (f[k] != null && i < f[k].Count)
                        {
                            if (first == null) first = f[k][i].Value; else if (f[k][i].Value != first) dif = true;
                        }
                    if (dif) vary.Add(i);
                }
            }
            Func<Allele, List<KeyValuePair<string, string>>, string> one = (x, fs) =>
            {
                if (x == null) return "-";
                var t = new StringBuilder();
                foreach (int i in vary) if (fs != null && i < fs.Count) { if (t.Length > 0) t.Append(','); t.Append(fs[i].Value); }
                // An allele whose varying fields are empty is shown by its dominance, e.g. "d2",
                // and an absent allele prints '-'.
                return (t.Length > 0 ? t.ToString() : "d" + x.Dominance) + (x.Silent ? " (silent)" : "");
            };
            if (vary.Count > 0)
            {
                sb.Append(' ');
                for (int k = 0; k < vary.Count; k++) { if (k > 0) sb.Append('/'); sb.Append(keys[vary[k]].Key); }
            }
            else sb.Append(" dominance / silence");
            sb.Append("   A ").Append(one(a[0], f[0])).Append(" | ").Append(one(a[1], f[1]))
              .Append("   B ").Append(one(b[0], f[2])).Append(" | ").Append(one(b[1], f[3]));
            return sb.ToString();
        }

        public string Report(Func<string, string> nameOf)
        {
            nameOf = nameOf ?? new Func<string, string>(GenText.Short);
            var sb = new StringBuilder();
            if (A == null || B == null) return "COMPARE: pick a second life (the partner)";
            sb.Append("COMPARE   A ").Append(nameOf(A.Id)).Append(" (").Append(A.IsXY ? "XY" : "XX").Append(", GEN ").Append(A.Generation)
              .Append(")   B ").Append(nameOf(B.Id)).Append(" (").Append(B.IsXY ? "XY" : "XX").Append(", GEN ").Append(B.Generation).Append(")\n");
            sb.Append("loci: A ").Append(LociA).Append("   B ").Append(LociB).Append("   shared ").Append(Shared)
              .Append("   only in A ").Append(OnlyA).Append("   only in B ").Append(OnlyB).Append('\n');
            sb.Append("shared loci by alleles in common: both ").Append(Same2).Append("   one ").Append(Same1).Append("   none ").Append(Same0).Append('\n');
            sb.Append("identity by state ").Append(GenText.F(Identity, 4)).Append(" (the mean share of a locus's alleles found in both)\n");
            // 0 reads as unrelated, a positive value also as the F of a child of the two, and -1
            // as unknown.
            sb.Append("kinship (pedigree) ").Append(Kinship >= 0 ? GenText.F(Kinship, 4) + (Kinship > 0 ? "  -- a child of the two would have F = " + GenText.F(Kinship, 4) : "  -- unrelated in this population's records")
                                                                 : "unknown: not both in this population").Append('\n');
            sb.Append("differing loci per chromosome:");
            // Pairs 0..18 print as 1..19 and pair 19 as X.
            for (int p = 0; p < 20; p++) sb.Append(' ').Append(p == 19 ? "X" : (p + 1).ToString(CultureInfo.InvariantCulture)).Append(':').Append(DiffPerPair[p]);
            sb.Append("\nTHE DIFFERENCES (A maternal | paternal   B maternal | paternal)\n");
            foreach (var x in Lines) sb.Append("  ").Append(x).Append('\n');
            if (LinesCut > 0) sb.Append("  ... and ").Append(LinesCut).Append(" more\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Chi-square by a series and a continued fraction for the incomplete gamma
    /// (standard formulas), and the Poisson probability.
    /// </summary>
    public static class GenStats
    {
        /// <summary>
        /// Poisson: the chance of exactly k at mean lambda, lambda^k e^-lambda / k!.
        /// </summary>
        public static double PoissonP(int k, double lambda)
        {
            // With no mean, only k = 0 has any chance.
            if (lambda <= 0) return k == 0 ? 1 : 0;
            double p = Math.Exp(-lambda);
            // Multiplying one factor per step avoids forming lambda^k and k! separately: k = 2
            // with lambda = 1 gives e^-1 * 1 * 1/2, about 0.184.
            for (int i = 1; i <= k; i++) p *= lambda / i;
            return p;
        }
        /// <summary>
        /// Upper-tail chi-square probability, Q(df/2, x/2) of the regularized incomplete gamma; df
        /// &lt;= 0 or x &lt;= 0 return 1.
        /// </summary>
        public static double ChiSqP(double x, int df)
        {
            if (df <= 0) return 1;
            if (x <= 0) return 1;
            double a = df / 2.0, t = x / 2.0;
            // Below t = a + 1 the series converges quickly and gives the lower part, so it is
            // subtracted from 1; above that, the continued fraction gives the tail directly.
            // Example: x = 3.84 and df = 1 give a = 0.5 and t = 1.92 >= 1.5, so the fraction is
            // used and returns about 0.05.
            if (t < a + 1) return 1 - GammaSeries(a, t);
            return GammaCf(a, t);
        }
        /// <summary>
        /// Sums x^i / (a(a+1)...(a+i)) until a term falls below 1e-14 of the sum or 500 terms pass.
        /// It then scales by e^-x x^a / Γ(a), computed through logs so large x or a do not
        /// overflow.
        /// </summary>
        private static double GammaSeries(double a, double x)
        {
            double s = 1 / a, term = s, ap = a;
            for (int i = 0; i < 500; i++)
            {
                ap += 1; term *= x / ap; s += term;
                if (Math.Abs(term) < Math.Abs(s) * 1e-14) break;
            }
            return s * Math.Exp(-x + a * Math.Log(x) - LnGamma(a));
        }
        private static double GammaCf(double a, double x)
        {
            // tiny keeps c and d off zero so the divisions below stay finite; h accumulates the
            // fraction's value.
            double tiny = 1e-300, b = x + 1 - a, c = 1 / tiny, d = 1 / b, h = d;
            for (int i = 1; i < 500; i++)
            {
                double an = -i * (i - a); b += 2; d = an * d + b; if (Math.Abs(d) < tiny) d = tiny;
                c = b + an / c; if (Math.Abs(c) < tiny) c = tiny; d = 1 / d; double del = d * c; h *= del;
                if (Math.Abs(del - 1) < 1e-14) break;
            }
            return Math.Exp(-x + a * Math.Log(x) - LnGamma(a)) * h;
        }
        /// <summary>
        /// Returns ln Γ(x) for x &gt; 0 from a fixed six-term series; both gamma routines use it
        /// for their prefactor.
        /// </summary>
        private static double LnGamma(double x)
        {
            double[] cof = {76.18009172947146, -86.50532032941678, 24.01409824083091, -1.231739572450155, 0.001208650973866179, -0.000005395239384953};
            double y = x, tmp = x + 5.5; tmp -= (x + 0.5) * Math.Log(tmp);
            double ser = 1.000000000190015;
            for (int j = 0; j < 6; j++) ser += cof[j] / ++y;
            return -tmp + Math.Log(2.5066282746310007 * ser / x);
        }
    }

    /// <summary>
    /// Scanning of a checkpoint tree. The top directories are walked newest
    /// first, their subdirectories in ordinal order; every directory holding
    /// vale.json, directly or under state/, is listed with '/' separators. A
    /// missing root gives an empty list, an error what was found so far.
    /// </summary>
    public static class GenCheckpoints
    {
        /// <summary>
        /// Top directories sort by last write time, newest first, with ties by name descending.
        /// Each is checked itself, then each of its children and child/state.
        /// </summary>
        public static List<string> Scan(string root, int max)
        {
            var o = new List<string>();
            try
            {
                if (!Directory.Exists(root)) return o;
                foreach (var year in Directory.GetDirectories(root).OrderByDescending(d => Directory.GetLastWriteTimeUtc(d)).ThenByDescending(d => d, StringComparer.Ordinal))
                {
                    if (File.Exists(Path.Combine(year, "vale.json"))) o.Add(year.Replace('\\', '/'));
                    foreach (var s in Directory.GetDirectories(year).OrderBy(d => d, StringComparer.Ordinal))
                    {
                        if (File.Exists(Path.Combine(s, "vale.json"))) o.Add(s.Replace('\\', '/'));
                        var st = Path.Combine(s, "state");
                        if (File.Exists(Path.Combine(st, "vale.json"))) o.Add(st.Replace('\\', '/'));
                    }
                    // max is checked only after a whole top directory, so the list can exceed max
                    // by that directory's hits.
                    if (o.Count >= max) break;
                }
            }
            catch (Exception) { }
            return o;
        }
    }
}
