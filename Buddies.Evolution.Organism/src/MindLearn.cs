using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A mind's learning, lobe by lobe. Each mind lobe carries a learn vector (Lobe.Learn, the
    /// MindLobe gene's Learn): the whole-brain rule's rate, trace, consolidation and
    /// metaplasticity, its homeostasis and intrinsic gain, the immature boost, pruning, neurogenesis,
    /// freezing, the critical window and episode gates, and four knobs the eye lobes read
    /// (MindEye). The classic brain's constants (BrainStep) are the founder values.
    /// </summary>
    public static class MindLearn
    {
        public const int LR = 0, ELIG = 1, STW = 2, LTW = 3, META = 4, HOMEO = 5, IP_MIN = 6, IP_MAX = 7,
                         IMM = 8, PRUNE = 9, NEURO_INIT = 10, NEURO_EVERY = 11, FROZEN = 12, LR_T = 13,
                         KEEP = 14, ADD = 15, CW_FLOOR = 16, EP_AROUSAL = 17, EP_GAP = 18, EYE0 = 19, N = 23;

        public static readonly string[] NAMES =
        {
            "rate", "trace", "consolidate", "follow", "meta", "homeostasis", "gain min", "gain max",
            "immature", "prune", "neuro init", "neuro every", "frozen", "tract rate", "keep", "grow at",
            "window", "episode arousal", "episode gap", "eye 0", "eye 1", "eye 2", "eye 3",
        };
        /// <summary>Each value's bounds (mutation holds a value inside them).</summary>
        public static readonly int[] LO = { 0, 500, 0, 0, 0, 10, 500, 1000, 0, 0, 10, 64, 0, 0, 900, 50, 100, 1, 4, 0, 0, 0, 0 };
        public static readonly int[] HI = { 4000, 980, 10000, 2000, 3000, 200, 1000, 2000, 5000, 500, 500, 4096, 1, 4000, 1000, 900, 1000, 200, 400, 1000, 1000, 1000, 1000 };
        /// <summary>What one unit of each value is worth when decoded.</summary>
        static readonly double[] SCALE =
        {
            1e-3, 1e-3, 1e-6, 1e-5, 1e-3, 1, 1e-3, 1e-3, 1e-3, 1e-3, 1e-3, 1, 1, 1e-3,
            1e-3, 1e-3, 1e-3, 1, 1, 1, 1, 1, 1,
        };

        /// <summary>The founder learn vector of a lobe role (input, hidden, output): the classic
        /// brain's constants, input lobes frozen, the output lobe quicker.</summary>
        public static int[] Founder(int role)
        {
            int[] v =
            {
                1000, 820, 1500, 400, 600, 45, 850, 1200,
                1500, 50, 60, 512, 0, 1000,
                990, 220, 500, 12, 40, 0, 0, 0, 0,
            };
            if (role == MindGenome.ROLE_INPUT) v[FROZEN] = 1;
            if (role == MindGenome.ROLE_OUTPUT) { v[LR] = 1200; v[PRUNE] = 60; }
            return v;
        }

        /// <summary>An eye lobe's founder vector with its four knobs.</summary>
        public static int[] FounderEye(int k0, int k1, int k2, int k3)
        {
            int[] v = Founder(MindGenome.ROLE_INPUT);
            v[EYE0] = k0; v[EYE0 + 1] = k1; v[EYE0 + 2] = k2; v[EYE0 + 3] = k3;
            return Sanitize(v);
        }

        /// <summary>Each value held inside its bounds; a short vector takes founder values past
        /// its end. Null or empty stays null (the role's founder is used where it is read).</summary>
        public static int[] Sanitize(int[] learn)
        {
            if (learn == null || learn.Length == 0) return null;
            int[] f = Founder(MindGenome.ROLE_HIDDEN);
            int[] o = new int[N];
            for (int i = 0; i < N; i++)
            {
                int x = i < learn.Length ? learn[i] : f[i];
                o[i] = x < LO[i] ? LO[i] : x > HI[i] ? HI[i] : x;
            }
            return o;
        }

        /// <summary>Two alleles' vectors averaged value by value.</summary>
        public static int[] Merge(int[] a, int[] b)
        {
            if (a == null || a.Length == 0) return b != null ? (int[])b.Clone() : null;
            if (b == null || b.Length == 0) return (int[])a.Clone();
            int n = Math.Max(a.Length, b.Length);
            int[] m = new int[n];
            for (int i = 0; i < n; i++)
                m[i] = i < a.Length && i < b.Length ? GeneExpression.Avg(a[i], b[i]) : (i < a.Length ? a[i] : b[i]);
            return m;
        }

        /// <summary>A vector in its working units (null stays null).</summary>
        public static float[] Decode(int[] learn)
        {
            if (learn == null) return null;
            float[] o = new float[learn.Length];
            for (int i = 0; i < learn.Length; i++) o[i] = (float)(learn[i] * (i < SCALE.Length ? SCALE[i] : 1));
            return o;
        }

        /// <summary>An eye knob: the lobe's value, or the default when it has none (0).</summary>
        public static double Eye(int[] learn, int i, int gen0)
        {
            if (learn == null || i < 0 || i >= learn.Length || learn[i] <= 0) return gen0;
            return learn[i];
        }

        // ---------------------------------------------------------------- the cache

        /// <summary>The brain's learn knobs per lobe, rebuilt when its lobes change.</summary>
        public static MindLearnCache Of(Brain brain)
        {
            MindLearnCache c = brain.LearnCache;
            int n = brain.Lobes.Count;
            if (c != null && c.N == n) return c;
            c = new MindLearnCache { N = n };
            c.Lr = new double[n]; c.Elig = new double[n]; c.Stw = new double[n]; c.Ltw = new double[n];
            c.Meta = new double[n]; c.Homeo = new double[n]; c.IpMin = new double[n]; c.IpMax = new double[n];
            c.Imm = new double[n]; c.Prune = new double[n]; c.NeuroInit = new double[n]; c.NeuroEvery = new int[n];
            c.Frozen = new bool[n]; c.LrT = new double[n]; c.Keep = new double[n]; c.Add = new double[n];
            for (int i = 0; i < n; i++)
            {
                Lobe l = brain.Lobes[i];
                int[] v = Sanitize(l.Learn) ?? Founder(l.Role >= 0 ? l.Role : (l.Input ? MindGenome.ROLE_INPUT : MindGenome.ROLE_HIDDEN));
                c.Lr[i] = v[LR] * SCALE[LR]; c.Elig[i] = v[ELIG] * SCALE[ELIG]; c.Stw[i] = v[STW] * SCALE[STW];
                c.Ltw[i] = v[LTW] * SCALE[LTW]; c.Meta[i] = v[META] * SCALE[META]; c.Homeo[i] = v[HOMEO];
                c.IpMin[i] = v[IP_MIN] * SCALE[IP_MIN]; c.IpMax[i] = v[IP_MAX] * SCALE[IP_MAX];
                c.Imm[i] = v[IMM] * SCALE[IMM]; c.Prune[i] = v[PRUNE] * SCALE[PRUNE];
                c.NeuroInit[i] = v[NEURO_INIT] * SCALE[NEURO_INIT]; c.NeuroEvery[i] = v[NEURO_EVERY];
                c.Frozen[i] = v[FROZEN] != 0; c.LrT[i] = v[LR_T] * SCALE[LR_T]; c.Keep[i] = v[KEEP] * SCALE[KEEP];
                c.Add[i] = v[ADD] * SCALE[ADD];
            }
            // The brain-wide gates come from the decision lobe.
            int d = brain.Decision != null ? brain.Lobes.IndexOf(brain.Decision) : -1;
            int[] dv = d >= 0 ? (Sanitize(brain.Decision.Learn) ?? Founder(MindGenome.ROLE_OUTPUT)) : Founder(MindGenome.ROLE_OUTPUT);
            c.CwFloor = dv[CW_FLOOR] * SCALE[CW_FLOOR];
            c.CwMin = BrainStep.CW_MIN; c.CwMax = BrainStep.CW_MAX;
            c.DevHold = BrainStep.STRUCT_OPEN;
            c.EpArousal = dv[EP_AROUSAL];
            c.EpGap = dv[EP_GAP];
            brain.LearnCache = c;
            return c;
        }

        public static bool FrozenLobe(Brain brain, Lobe l)
        {
            int i = brain.Lobes.IndexOf(l);
            return i >= 0 && Of(brain).Frozen[i];
        }

        /// <summary>The hidden lobes, where the brain grows and rewires.</summary>
        public static List<Lobe> HiddenLobes(Brain brain)
        {
            var r = new List<Lobe>();
            foreach (Lobe l in brain.Lobes) if (l.Role == MindGenome.ROLE_HIDDEN && !l.Spawned && l.Size > 0) r.Add(l);
            return r;
        }

        /// <summary>The decision lobe's learning rate under the learning gate lr.</summary>
        public static double DecisionRate(Brain brain, double lr)
        {
            int d = brain.Decision != null ? brain.Lobes.IndexOf(brain.Decision) : -1;
            return BrainStep.LEARN_RATE * lr * (d >= 0 ? Of(brain).Lr[d] : 1.0);
        }

        /// <summary>The critical window: full while cortisol stays at its floor, narrowing toward a
        /// per-genome base as it falls below.</summary>
        public static double CritWindow(Sim sim, Brain brain)
        {
            MindLearnCache c = Of(brain);
            if (sim.CritJitter == null) sim.CritJitter = Norvanor.CritJitterFromSeed(sim.GenomeSeed);
            double cf = sim.Chem[(int)NC.CortF] / 255.0;
            double floor = c.CwFloor > 0 ? c.CwFloor : BrainStep.CW_FLOOR;
            if (cf >= floor) return 1;
            double baseW = floor * sim.CritJitter.Value;
            double w = baseW + (1 - baseW) * (cf / floor);
            return w < c.CwMin ? c.CwMin : w > c.CwMax ? c.CwMax : w;
        }

        // ---------------------------------------------------------------- learning

        /// <summary>
        /// The whole-brain rule, each dendrite under its target lobe's knobs: the Hebbian trace,
        /// the pull of the fast weight to its slow copy, the modulated nudge (slowed by
        /// metaplasticity, quickened in immature cells), and the slow copy following. Frozen
        /// lobes, pruned and decision inputs are left alone, as in the classic rule.
        /// </summary>
        public static void LearnWholeBrain(Sim sim, Brain brain, float[] prev, float[] str, double lr, double gain, double m)
        {
            MindLearnCache c = Of(brain);
            int D = brain.DendCount;
            float[] n = sim.Neurons;
            if (sim.Elig == null || sim.Elig.Length != D) sim.Elig = BrainStep.GrowF32(sim.Elig, D, 0);
            if (sim.WSlow == null || sim.WSlow.Length != D)
            {
                var ws = BrainStep.GrowF32(sim.WSlow, D, 0);
                for (int i = sim.WSlow != null ? sim.WSlow.Length : 0; i < D; i++) ws[i] = str[i];
                sim.WSlow = ws;
            }
            if (sim.Meta == null || sim.Meta.Length != D) sim.Meta = BrainStep.GrowF32(sim.Meta, D, 0);
            float[] e = sim.Elig, wl = sim.WSlow, meta = sim.Meta, nmat = sim.NMat;
            byte[] pruned = sim.Pruned, loose = sim.Loose;
            double ach = sim.Chem[(int)NC.Structure] / 255.0;
            bool on = m > BrainStep.LEARN_DEADZONE || m < -BrainStep.LEARN_DEADZONE;
            Lobe dec = brain.Decision;
            int dLo = dec != null ? dec.Offset : -1, dHi = dec != null ? dec.Offset + dec.Size : -1;
            int[] nl = brain.NeuronLobe;
            for (int i = 0; i < D; i++)
            {
                if (brain.DPlastic[i] == 0) continue;
                int dst = brain.DDst[i];
                int li = nl != null && dst < nl.Length ? nl[dst] : -1;
                double keep = Math.Min(0.98, (li >= 0 ? c.Elig[li] : BrainStep.ELIG_DECAY) + 0.0216 * ach);
                if (loose != null && loose[i] != 0) { e[i] = (float)(e[i] * keep); continue; }
                double pair = prev[brain.DSrc[i]] * n[dst] / (255.0 * 255.0);
                double el = e[i] * keep + pair * (1 - keep);
                e[i] = (float)el;
                if ((pruned != null && pruned[i] != 0) || (dst >= dLo && dst < dHi)) continue;
                if (li >= 0 && c.Frozen[li]) continue;
                double stw = li >= 0 ? c.Stw[li] : BrainStep.STW_STR;
                double w = str[i] + (wl[i] - str[i]) * stw;
                if (on)
                {
                    double rate = BrainStep.M19_LR * lr * gain * (li >= 0 ? c.Lr[li] : 1);
                    if (nmat != null && dst < nmat.Length && nmat[dst] < 1) rate *= 1 + (li >= 0 ? c.Imm[li] : BrainStep.IMMATURE_BOOST) * (1 - nmat[dst]);
                    double nudge = rate * m * el / (1 + (li >= 0 ? c.Meta[li] : BrainStep.META_GAIN) * meta[i]);
                    w += nudge;
                    meta[i] = (float)(meta[i] * BrainStep.META_DECAY + Math.Abs(nudge));
                }
                str[i] = (float)(w < 0 ? 0 : w > 1 ? 1 : w);
                wl[i] = (float)(wl[i] + (str[i] - wl[i]) * (li >= 0 ? c.Ltw[li] : BrainStep.LTW_RATE));
            }
        }

        /// <summary>Past the prune opening, weak plastic inputs of each lobe go, under its lobe's
        /// prune threshold, rising with age.</summary>
        public static void PruneSynapses(Sim sim, Brain brain, float[] str)
        {
            double age = BrainStep.LifeFrac(sim);
            if (age < BrainStep.PRUNE_OPEN) return;
            MindLearnCache c = Of(brain);
            if (sim.Pruned == null || sim.Pruned.Length != brain.DendCount) sim.Pruned = BrainStep.GrowU8(sim.Pruned, brain.DendCount, 0);
            int[] nl = brain.NeuronLobe;
            double grow = BrainStep.PRUNE_AGE * (age - BrainStep.PRUNE_OPEN);
            for (int i = 0; i < brain.DendCount; i++)
            {
                if (brain.DPlastic[i] == 0 || sim.Pruned[i] != 0) continue;
                int dst = brain.DDst[i];
                int li = nl != null && dst < nl.Length ? nl[dst] : -1;
                if (li < 0 || c.Frozen[li]) continue;
                if (str[i] < c.Prune[li] + grow) { str[i] = 0; sim.Pruned[i] = 1; }
            }
        }

        /// <summary>Each lobe's cells keep their activity near the lobe's own target: a slow
        /// average, an intrinsic gain inside the lobe's bounds, and inputs scaled down when busy.</summary>
        public static void Homeostasis(Sim sim, Brain brain)
        {
            MindLearnCache c = Of(brain);
            int N = brain.NeuronCount;
            float[] n = sim.Neurons, str = sim.Dendrites;
            if (sim.Act == null || sim.Act.Length != N) sim.Act = BrainStep.GrowF32(sim.Act, N, BrainStep.HOMEO_TARGET);
            if (sim.IpGain == null || sim.IpGain.Length != N) sim.IpGain = BrainStep.GrowF32(sim.IpGain, N, 1);
            float[] act = sim.Act, ip = sim.IpGain;
            Lobe dec = brain.Decision;
            for (int k = 0; k < brain.Lobes.Count; k++)
            {
                Lobe lb = brain.Lobes[k];
                if (lb.Input || c.Frozen[k]) continue;
                double target = c.Homeo[k];
                foreach (int gi in Cells(lb))
                {
                    if (sim.NAlive != null && gi < sim.NAlive.Length && sim.NAlive[gi] == 0) continue;
                    double a = act[gi] + (n[gi] - act[gi]) * BrainStep.ACT_RATE;
                    act[gi] = (float)a;
                    double g = ip[gi] + BrainStep.IP_RATE * (target - a) / 255.0;
                    ip[gi] = (float)(g < c.IpMin[k] ? c.IpMin[k] : g > c.IpMax[k] ? c.IpMax[k] : g);
                    if (ReferenceEquals(lb, dec) || a <= target) continue;
                    double f = Math.Max(BrainStep.SCALE_LO, 1 + BrainStep.SCALE_RATE * (target - a) / target);
                    foreach (int d in brain.Incoming[gi])
                    {
                        if (brain.DPlastic[d] == 0) continue;
                        if (sim.Pruned != null && d < sim.Pruned.Length && sim.Pruned[d] != 0) continue;
                        if (sim.Loose != null && d < sim.Loose.Length && sim.Loose[d] != 0) continue;
                        double w = str[d] * f;
                        str[d] = (float)(w < 0 ? 0 : w > 1 ? 1 : w);
                    }
                }
            }
        }

        static IEnumerable<int> Cells(Lobe lb)
        {
            for (int i = 0; i < lb.Size; i++) yield return lb.Offset + i;
            foreach (int g in lb.Grown) yield return g;
        }

        /// <summary>Grown cells mature; sustained novelty grows a cell in a hidden lobe whose turn it
        /// is (its own neurogenesis period), after the growing age.</summary>
        public static void MaturationAndGrowth(Sim sim, Brain brain)
        {
            MindLearnCache c = Of(brain);
            float[] mat = sim.NMat;
            if (mat != null)
                foreach (Lobe lb in brain.Lobes)
                    foreach (int gi in lb.Grown)
                        if (gi < mat.Length && mat[gi] < 1) mat[gi] = (float)Math.Min(1, mat[gi] + 1.0 / BrainStep.MATURE_TICKS);
            sim.NeuroStress = sim.NeuroStress * BrainStep.NEURO_DECAY + sim.Chem[(int)NC.NovelAct] / 255.0 * (1 - BrainStep.NEURO_DECAY);
            if (BrainStep.LifeFrac(sim) < c.DevHold) return;
            for (int k = 0; k < brain.Lobes.Count; k++)
            {
                Lobe lb = brain.Lobes[k];
                if (lb.Role != MindGenome.ROLE_HIDDEN || lb.Spawned || c.Frozen[k]) continue;
                int every = Math.Max(1, c.NeuroEvery[k]);
                if (sim.Clocks.Brain % every != 0) continue;
                if (sim.NeuroStress > c.Add[k]) BrainStep.GrowNeuronIn(sim, brain, lb, c.NeuroInit[k]);
            }
        }
    }
}
