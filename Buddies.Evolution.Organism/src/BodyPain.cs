using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Nociception. Sixteen pain channels (four regions by four kinds) carry what the hurt step
    /// felt (HurtLife.Noci); each nociceptor gene binds one channel and fires above its threshold
    /// with its gain, some as a reflex. The channels' output is the pain chemicals (BodyChem
    /// NOCI_FIRST..), the body's pain and reflex, and the pain drive; relief dulls it and the
    /// stimulus fades.
    /// </summary>
    public static class BodyPain
    {
        public static readonly string[] KINDS = { "sharp", "burn", "cold", "chemical" };
        public const int V_REGION = 0, V_KIND = 1, V_THRESHOLD = 2, V_GAIN = 3, V_REFLEX = 4, V_LEN = 5;
        static readonly string[] FIELDS = { "region", "kind", "threshold", "gain", "reflex" };
        static readonly int[] HI = { BodyPart.N_REGION - 1, 3, 255, 255, 1 };
        const double FADE = 0.85, BIND_AT = 16;

        public static int[] Sanitize(int[] v)
        {
            var a = new int[V_LEN];
            for (int i = 0; i < V_LEN; i++)
            {
                int x = v != null && i < v.Length ? v[i] : 0;
                a[i] = x < 0 ? 0 : x > HI[i] ? HI[i] : x;
            }
            return a;
        }

        /// <summary>Two nociceptors pair up when they bind the same channel.</summary>
        public static bool SameShape(Gene a, Gene b)
        {
            if (a.Vals == null || b.Vals == null) return false;
            int[] x = Sanitize(a.Vals), y = Sanitize(b.Vals);
            return x[V_REGION] == y[V_REGION] && x[V_KIND] == y[V_KIND];
        }

        public static int[] Merge(int[] b, int[] o)
        {
            if (b == null) return o != null ? Sanitize(o) : null;
            int[] m = Sanitize(b);
            if (o == null) return m;
            int[] p = Sanitize(o);
            m[V_THRESHOLD] = GeneExpression.Avg(m[V_THRESHOLD], p[V_THRESHOLD]);
            m[V_GAIN] = GeneExpression.Avg(m[V_GAIN], p[V_GAIN]);
            m[V_REFLEX] = m[V_REFLEX] | p[V_REFLEX];
            return m;
        }

        /// <summary>A point step moves the threshold or the gain by stepAbs, back the other way
        /// rather than out of 0..255.</summary>
        internal static void Point(Allele a, GeneRng rng, Func<long, int, int> stepAbs, MutationRecord rec)
        {
            Gene g = a.Gene;
            g.Vals = Sanitize(g.Vals);
            int i = rng.Below(2) == 0 ? V_THRESHOLD : V_GAIN;
            int before = g.Vals[i];
            int d = stepAbs(255, a.Degree);
            long v = before + d;
            if (v < 0 || v > 255) v = before - d;
            g.Vals[i] = (int)Math.Max(0, Math.Min(255, v));
            rec.Field = FIELDS[i]; rec.Before = before; rec.After = g.Vals[i];
        }

        /// <summary>A jump rebinds the nociceptor to another region, kind, or its reflex.</summary>
        internal static void Jump(Allele a, GeneRng rng, MutationRecord rec)
        {
            Gene g = a.Gene;
            g.Vals = Sanitize(g.Vals);
            int[] pick = { V_REGION, V_KIND, V_REFLEX };
            int i = pick[rng.Below(pick.Length)];
            int before = g.Vals[i];
            int n = HI[i] + 1;
            int to = rng.Below(n - 1);
            if (to >= before) to++;
            g.Vals[i] = to;
            rec.Field = FIELDS[i]; rec.Before = before; rec.After = to;
        }

        public static string Text(int[] v)
        {
            v = Sanitize(v);
            return "nociceptor: " + KINDS[v[V_KIND]] + " in the " + BodyPart.REGIONS[v[V_REGION]] + ", threshold " + v[V_THRESHOLD]
                 + ", gain " + v[V_GAIN] + (v[V_REFLEX] != 0 ? ", reflex" : "");
        }

        /// <summary>A founder's nociceptors: one for every channel; sharp and burning pains are reflexes.</summary>
        internal static void Founders(FounderBlock b, ref int slot)
        {
            for (int r = 0; r < BodyPart.N_REGION; r++)
                for (int k = 0; k < KINDS.Length; k++)
                {
                    int[] v = { r, k, 12 + b.D(0, 16), 160 + b.D(0, 60), k == 0 || k == 1 ? 1 : 0 };
                    b.AddTo(slot++, 8, new Gene { Type = GeneType.Nociceptor, Vals = v, Header = BodyTrack.Hdr(B22Ids.ORGAN_NERVES) }, false);
                }
        }

        /// <summary>
        /// One tick: each channel's felt input (sensitised) through its nociceptors, less relief,
        /// into its pain chemical; the body's pain is the strongest channel, its reflex the
        /// strongest reflexive one, and the pain drive follows the pain.
        /// </summary>
        public static void Step(Sim sim)
        {
            HurtLife h = Hurt.Of(sim);
            if (h == null) return;
            BodyCache cache = BodyTrack.Cache(sim);
            float[] c = sim.Chem;
            double relief = Math.Min(255, h.WRelief + c[BodyChem.ENDORPHIN] * 0.5);
            double block = Math.Min(1, h.WBlock / 255.0);
            h.Relief = relief;
            double pain = 0, reflex = 0;
            for (int ch = 0; ch < BodyChem.NOCI_CELLS; ch++)
            {
                if (h.WSensitise > 0 && h.Noci[ch] > 0) h.Sens[ch] = Math.Min(2.0, Math.Max(1.0, h.Sens[ch]) + h.WSensitise / 2550.0);
                double sens = h.Sens[ch] > 0 ? h.Sens[ch] : 1.0;
                double input = h.Noci[ch] * sens;
                double outp = 0, refl = 0;
                int[][] noci = cache.Noci[ch];
                if (noci != null)
                    foreach (int[] v in noci)
                    {
                        double over = input - v[V_THRESHOLD];
                        if (over <= 0) continue;
                        double o = over * v[V_GAIN] / 255.0;
                        outp += o;
                        if (v[V_REFLEX] != 0) refl = Math.Max(refl, o);
                    }
                outp = Math.Max(0, Math.Min(255, outp * (1 - block) - relief * 0.5));
                h.Out[ch] = outp;
                int chem = BodyChem.NOCI_FIRST + ch;
                if (outp > c[chem]) c[chem] = (float)outp;
                pain = Math.Max(pain, outp);
                reflex = Math.Max(reflex, refl);
                // The stimulus fades, so pain follows what is still being felt.
                h.Noci[ch] *= FADE;
            }
            h.Pain = pain;
            h.Reflex = Math.Max(reflex, h.Reflex * FADE);
            if (h.Reflex > c[BodyChem.REFLEX]) c[BodyChem.REFLEX] = (float)Math.Min(255, h.Reflex);
            if (pain > c[BodyChem.HURT]) c[BodyChem.HURT] = (float)pain;
            if (pain * 0.5 > c[Chem.PAIN]) c[Chem.PAIN] = (float)(pain * 0.5);
        }

        /// <summary>The channel that hurts most now, if any hurts: its region, kind and name.</summary>
        public static bool Binding(Sim sim, out int region, out int kind, out string channel)
        {
            region = -1; kind = -1; channel = null;
            HurtLife h = Hurt.Of(sim);
            if (h == null) return false;
            int best = -1; double bv = BIND_AT;
            for (int ch = 0; ch < BodyChem.NOCI_CELLS && ch < h.Out.Length; ch++)
                if (h.Out[ch] >= bv) { bv = h.Out[ch]; best = ch; }
            if (best < 0) return false;
            region = best / 4; kind = best % 4;
            channel = "pain: " + BodyPart.REGIONS[region] + ", " + KINDS[kind];
            return true;
        }
    }
}
