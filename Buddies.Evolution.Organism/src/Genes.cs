using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Buddies.Evolution.Organism;

/// <summary>Per gamete meiosis record: the starting haplotype and crossover points of
/// each pair, and the unequal-pairing event, if any.</summary>
public sealed class GameteRecord
{
    public byte[] Start = new byte[20];
    public int[][] Points = new int[20][];
    public UnequalRecord Unequal;
}
public sealed class UnequalRecord
{
    public int Pair;
    public int Point;
    public bool Dup;
    /// <summary>
    /// Filled in by Walk, not at sampling time.
    /// </summary>
    public ulong Locus;       // the crossed allele's locus
    public ulong NewLocus;    // duplicate: the copy's fresh locus; 0 for a deletion
}

public static class Meiosis
{
    /// <summary>This run's count of A positions paired with a B copy ahead of the merge
    /// frontier. Monotone; never reset.</summary>
    public static long AlignConflicts;

    /// <summary>Positional two-pointer alignment of two parental gene orders. Equal
    /// tokens are one site; distinct tokens never pair, and an unmatched token lands in
    /// a gap. Parent order is preserved.</summary>
    public static List<AlignedPos> Align(List<Allele> a, List<Allele> b)
    {
        var o = new List<AlignedPos>();
        Align(a, b, o);
        return o;
    }
    /// <summary>Writes into the caller's output buffer instead of allocating. Same
    /// algorithm as <see cref="Align(List{Allele}, List{Allele})"/>.</summary>
    public static void Align(List<Allele> a, List<Allele> b, List<AlignedPos> o)
    {
        int na = a?.Count ?? 0, nb = b?.Count ?? 0;
        if (na == nb)
        {
            // Identical orders pair position by position.
            bool same = true;
            // Equal counts and equal loci at every position take the fast path. Any difference
            // falls through to the general alignment.
            for (int i = 0; i < na; i++) if (a[i].Locus != b[i].Locus) { same = false; break; }
            if (same)
            {
                for (int i = 0; i < na; i++) o.Add(new AlignedPos { A = a[i], B = b[i] });
                return;
            }
        }
        if (na == 0) { for (int j = 0; j < nb; j++) o.Add(new AlignedPos { B = b[j] }); return; }
        if (nb == 0) { for (int i = 0; i < na; i++) o.Add(new AlignedPos { A = a[i] }); return; }

        var firstA = new Dictionary<ulong, int>(na);
        var firstB = new Dictionary<ulong, int>(nb);
        // Only the first index of each locus is kept, so for repeated loci the lookup finds the
        // earliest copy.
        for (int i = 0; i < na; i++) if (!firstA.ContainsKey(a[i].Locus)) firstA[a[i].Locus] = i;
        for (int i = 0; i < nb; i++) if (!firstB.ContainsKey(b[i].Locus)) firstB[b[i].Locus] = i;
        var matchedB = new bool[nb];

        int p = 0, q = 0;
        while (p < na || q < nb)
        {
            // Skip B positions already claimed.
            while (q < nb && matchedB[q]) q++;

            // Exact shared token at this frontier: align positions.
            if (p < na && q < nb && a[p].Locus == b[q].Locus)
            {
                o.Add(new AlignedPos { A = a[p], B = b[q] });
                matchedB[q] = true;
                p++; q++;
            }
            else if (p < na)
            {
                // A's token has no unclaimed copy in B: it becomes a gap.
                if (!(firstB.TryGetValue(a[p].Locus, out int x) && !matchedB[x]))
                {
                    o.Add(new AlignedPos { A = a[p], B = null });
                    p++;
                }
                // B's leading token never occurs in A: it becomes a gap.
                else if (q < nb && !firstA.ContainsKey(b[q].Locus))
                {
                    o.Add(new AlignedPos { A = null, B = b[q] });
                    matchedB[q] = true;
                    q++;
                }
                // Both occur further on: pair A with its unclaimed copy ahead in B.
                else
                {
                    // Pairs a[p] with a copy beyond q, which is what AlignConflicts counts. That
                    // claimed b[x] is then skipped at the frontier, so every B position is emitted
                    // once.
                    System.Threading.Interlocked.Increment(ref AlignConflicts);
                    o.Add(new AlignedPos { A = a[p], B = b[x] });
                    matchedB[x] = true;
                    p++;
                }
            }
            else if (q < nb) // trailing B the A loop could not reach
            {
                o.Add(new AlignedPos { A = null, B = b[q] });
                matchedB[q] = true;
                q++;
            }
        }
    }

    /// <summary>One haploid gamete: a male's Y passes whole; every other pair is aligned
    /// and crossed over at sampled points; an occasional unequal-pairing event duplicates
    /// or deletes one position. The draws are recorded in <paramref name="rec"/>.</summary>
    internal static Chromosome[] Gamete(DiploidGenome parent, int side, GeneRng rng,
                                        BirthContext ctx, GameteRecord rec)
    {
        var cfg = ctx.CfgOf(side);
        var gi = new Chromosome[20];
        // A null entry marks the pair that passes whole (the male Y), so the Walk loop skips it.
        var alignBuf = new List<AlignedPos>[20];
        bool male = parent.IsXY;
        int totalPts = 0;
        for (int pair = 0; pair < 20; pair++)
        {
            Chromosome a = parent.Homologs[0][pair], b = parent.Homologs[1][pair];
            // One Below(2) draw is taken for every pair, the Y included, so the draw sequence is
            // the same for both sexes.
            int h0 = rng.Below(2);
            rec.Start[pair] = (byte)h0;
            if (pair == 19 && male)
            {
                // Sire Y transfers WHOLE, no crossover.
                Chromosome y = h0 == 0 ? a : b;
                var ny = new Chromosome(y.Kind);
                ny.Genes.Capacity = y.Genes.Count;
                foreach (var g in y.Genes) ny.Genes.Add(g.Clone());
                gi[pair] = ny;
                rec.Points[pair] = new int[0];
                continue;
            }
            var done = new List<AlignedPos>(Math.Max(a.Genes.Count, b.Genes.Count) + 2);
            Align(a.Genes, b.Genes, done);
            alignBuf[pair] = done;
            int m = done.Count;
            int cmin = cfg.CrossoversMin, cmax = cfg.CrossoversMax;
            // Assumes CrossoversMax >= CrossoversMin. Crossovers need m-1 interior boundaries, so
            // k is capped there. For example m = 5 allows at most 4 points.
            int k = cmin + rng.Below(cmax - cmin + 1);
            if (k > m - 1) k = Math.Max(0, m - 1);
            rec.Points[pair] = SampleBoundaries(rng, m - 1, k);
            totalPts += rec.Points[pair].Length;
        }

        // Unequal pairing: an occasional event at one of the crossover points.
        // The "totalPts > 0" guard skips it when no pair has a crossover point.
        rec.Unequal = null;
        if (rng.Below(10000) < cfg.UnequalPer10kGametes && totalPts > 0)
        {
            // Picks uniformly across all points of all pairs, so pairs with more crossovers are
            // chosen more often. The loop finds the pair, and r leaves as the index within it.
            int r = rng.Below(totalPts);
            int pair = 0;
            for (; pair < 20; pair++)
            {
                int cnt = rec.Points[pair].Length;
                if (r < cnt) break;
                r -= cnt;
            }
            // The Dup draw is always consumed, even when an ablation then cancels the event, which
            // keeps later draws aligned.
            rec.Unequal = new UnequalRecord { Pair = pair, Point = rec.Points[pair][r],
                                      Dup = rng.Below(2) == 0 };
            // An ablation may cancel the event.
            if (Ablation.Any && Ablation.CancelUnequal(rec.Unequal, alignBuf[pair][rec.Unequal.Point]))
                rec.Unequal = null;
        }

        for (int pair = 0; pair < 20; pair++)
        {
            if (alignBuf[pair] == null) continue;
            var hk = parent.Homologs[0][pair].Kind;
            var ue = rec.Unequal != null && rec.Unequal.Pair == pair ? rec.Unequal : null;
            gi[pair] = Walk(alignBuf[pair], hk, rec.Start[pair], rec.Points[pair], ue,
                            side, pair, ctx);
        }
        // Runs after every chromosome is built, because it works on the finished gamete.
        if (ctx.Mind && rec.Unequal != null && rec.Unequal.Dup)
            MindMut.ReinstanceTwin(gi, parent, rec.Unequal, side, ctx);
        return gi;
    }

    /// <summary>Sorted distinct uniform positions in [1, m]. Partial Fisher-Yates:
    /// consumes exactly <paramref name="count"/> Below draws.</summary>
    private static int[] SampleBoundaries(GeneRng rng, int m, int count)
    {
        // Returns no points, and takes no draws, when count or m is not positive.
        if (count <= 0 || m <= 0) return new int[0];
        var pool = new int[m];
        // Boundaries are 1..m: a flip before position 0 would only invert the starting side.
        for (int i = 0; i < m; i++) pool[i] = i + 1;
        for (int i = 0; i < count; i++)
        {
            int j = i + rng.Below(m - i);
            int t = pool[i]; pool[i] = pool[j]; pool[j] = t;
        }
        var res = new int[count];
        System.Array.Copy(pool, res, count);
        System.Array.Sort(res);
        return res;
    }

    /// <summary>Clones both haplotypes of one parent without crossover: the sire when its
    /// drawn homolog is a Y, else the carrier.</summary>
    internal static void CloneOne(DiploidGenome carrier, DiploidGenome sire, GeneRng rng,
                                  GameteRecord[] recs,
                                  out Chromosome[] h0, out Chromosome[] h1)
    {
        // One draw picks the sire's homolog whose Y decides the sex.
        int sideSire = rng.Below(2);
        // Exactly one draw is taken whatever the outcome, so the stream stays aligned.
        Chromosome ys = sire.Homologs[sideSire][19];
        bool maleBirth = ys != null && ys.Kind == ChromKind.Y;
        // Without a Y the clone comes from the carrier.
        var p = maleBirth ? sire : carrier;
        // The Y goes to h1 when homolog 0 holds it, otherwise h0 takes homolog 0.
        int hh = maleBirth && p.Homologs[0][19] is { Kind: ChromKind.Y }
            ? 1 : 0;
        h0 = new Chromosome[20];
        h1 = new Chromosome[20];
        for (int pair = 0; pair < 20; pair++)
        {
            h0[pair] = p.Homologs[hh][pair].DeepClone();
            h1[pair] = p.Homologs[1 - hh][pair].DeepClone();
            recs[0].Start[pair] = (byte)hh;
            recs[0].Points[pair] = new int[0];
            recs[0].Unequal = null;
            recs[1].Start[pair] = (byte)(1 - hh);
            recs[1].Points[pair] = new int[0];
            recs[1].Unequal = null;
        }
    }

    /// <summary>Walk both haplotypes of one pair together, flipping the source side at
    /// each crossover point. At the unequal-pairing point a duplication keeps the selected
    /// allele and adds a copy under a fresh locus; a deletion drops it.</summary>
    private static Chromosome Walk(List<AlignedPos> pos, ChromKind kind, int start,
        int[] pts, UnequalRecord ue, int side, int pair, BirthContext ctx)
    {
        var res = new Chromosome(kind);
        res.Genes.Capacity = pos.Count + 1;
        int h = start; int ptr = 0;
        for (int i = 0; i < pos.Count; i++)
        {
            // Points are sorted and distinct, so a single forward pointer meets each one at its
            // index.
            if (ptr < pts.Length && pts[ptr] == i) { h ^= 1; ptr++; }
            var emit = h == 0 ? pos[i].A : pos[i].B;
            if (ue != null && ue.Point == i)
            {
                // A missing selected allele falls back to the other side's.
                var copied = h == 0 ? pos[i].B : pos[i].A;
                // Walk assumes at least one side is present at an aligned position, so src is
                // never null.
                var src = emit ?? copied;
                ue.Locus = src.Locus;
                if (ue.Dup)
                {
                    // For a duplication, the selected allele is kept when present, then a copy is
                    // added under a fresh locus.
                    if (emit != null) res.Genes.Add(emit.Clone());
                    var dup = (copied ?? emit).Clone();
                    dup.Locus = ctx.CopyLocus("VB-UNEQUAL", src.Locus, side, pair, i);
                    dup.Degree = ctx.CfgOf(side).DupDegree;
                    dup.OriginGen = ctx.Generation;
                    dup.OriginOp = GeneOp.UnequalDup;
                    ue.NewLocus = dup.Locus;
                    res.Genes.Add(dup);
                }
                else ue.NewLocus = 0UL;
            }
            else if (emit != null) res.Genes.Add(emit.Clone());
        }
        return res;
    }
}
