using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The rarity model, frozen from a census of founder forms: how often each trait category
    /// occurs among them (with one pseudo-count per category), scored in bits of surprise, and
    /// the tier cuts: the lowest tier holds three founders in four, and each tier above needs two
    /// bits more (four times rarer).
    /// </summary>
    public sealed class RarityModel
    {
        public const int CENSUS = 48;
        public int Version = 1;
        /// <summary>Adult masses between the size classes.</summary>
        public double[] SizeCuts;
        /// <summary>Score cuts between the tiers, ExactBoundary fixed point.</summary>
        public long[] TierCuts;
        readonly int[][] _count = new int[RarityTraits.N][];
        int _n;

        static RarityModel _frozen;
        static readonly object _gate = new object();

        public static RarityModel Frozen
        {
            get
            {
                if (_frozen != null) return _frozen;
                lock (_gate) { if (_frozen == null) _frozen = Census(); }
                return _frozen;
            }
        }

        static RarityModel Census()
        {
            var m = new RarityModel();
            var reports = new List<FormReport>();
            for (int i = 0; i < CENSUS; i++)
            {
                string seed = JsNum.Sha256Hex("VB-RARITY-CENSUS|" + i);
                DiploidGenome d = Founders.Build(seed, false, true, true, true, true);
                FormPhen p = FormPhen.Express(GeneExpression.Express(d));
                if (p == null) continue;
                var r = new FormReport();
                Reports.FormOf(p, r, p.AdultMass, 0, 0);
                reports.Add(r);
            }
            // Size classes at the census's quartiles.
            var masses = new List<double>();
            foreach (FormReport r in reports) masses.Add(r.AdultMass);
            masses.Sort();
            m.SizeCuts = new double[3];
            for (int q = 0; q < 3; q++) m.SizeCuts[q] = masses.Count > 0 ? masses[(q + 1) * masses.Count / 4 - (masses.Count >= 4 ? 1 : 0)] : 1;
            for (int i = 0; i < RarityTraits.N; i++) m._count[i] = new int[RarityTraits.K[i]];
            var vals = new int[RarityTraits.N];
            foreach (FormReport r in reports)
            {
                RarityTraits.Read(r, vals, m.SizeCuts);
                for (int i = 0; i < RarityTraits.N; i++) m._count[i][vals[i]]++;
                m._n++;
            }
            var scores = new List<long>();
            foreach (FormReport r in reports)
            {
                RarityTraits.Read(r, vals, m.SizeCuts);
                long q = 0;
                for (int i = 0; i < RarityTraits.N; i++) q += m.BitsOf(i, vals[i], out _);
                scores.Add(q);
            }
            scores.Sort();
            long q75 = scores.Count > 0 ? scores[Math.Min(scores.Count - 1, scores.Count * 3 / 4)] : 0;
            int tiers = Reports.RARITY_TIER_NAMES.Length;
            m.TierCuts = new long[tiers - 1];
            for (int k = 0; k < tiers - 1; k++) m.TierCuts[k] = q75 + ExactBoundary.FromDouble(2.0 * k);
            return m;
        }

        /// <summary>Bits of surprise of a trait's category; other marks one the census never saw.</summary>
        public long BitsOf(int i, int v, out bool other)
        {
            int[] c = _count[i];
            int k = c.Length;
            int n = v >= 0 && v < k ? c[v] : 0;
            other = n == 0;
            double p = (n + 1.0) / (_n + k);
            return ExactBoundary.FromDouble(-Math.Log(p, 2));
        }

        public int TierOf(long q)
        {
            int t = 0;
            while (t < TierCuts.Length && q > TierCuts[t]) t++;
            return t;
        }

        public string Words(int i, int v) { return RarityTraits.Words(i, v); }
    }
}
