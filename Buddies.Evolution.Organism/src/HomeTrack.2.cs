/*
 * Reckons a genome's weight from the genes it expresses, as a neuron total plus a structural cost.
 * A first pass sizes every mind and brain lobe. A second pass uses those sizes to weigh tracts, so
 * tracts can appear before their target lobes in the gene list. Reactions, organs, port genes and
 * store genes add to cost. A shape 5 Form gene can change the percentage that scales the cost.
 * IsHomeOnly compares the weight to PhoneLine, a static setting shared by all callers.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // A genome's weight, counted from its expressed genes.
    public static class HomeTrack
    {
        public const int ORGAN_COST = 24;
        public const int REACTION_BASE = 4;
        public const int PORT_COST = 2;
        public const int STORE_COST = 1;
        public const int NEURON_BASE = 2;

        public const int ADULT_STANDARD = 100;

        public static long Weight(DiploidGenome d)
        {
            if (d == null) return 0L;
            var genes = GeneExpression.ExpressGenes(d);
            long whole = 0L;
            long cost = 0L;
            int bar = ADULT_STANDARD;
            var minds = new List<int>();
            var minsz = new List<int>();
            var brains = new List<string>();
            var brsz = new List<int>();
            for (int i = 0; i < genes.Count; i++)
            {
                Gene g = genes[i];
                if (g.Type == GeneType.MindLobe)
                {
                    // Both lobe sides are clamped to 1..64. Each cell is weighted by NEURON_BASE
                    // plus the rule length, where a null rule counts as 1. An 8 by 8 lobe with
                    // three rules adds 64 * 5 = 320.
                    int sz = Clamp(g.W, 1, 64) * Clamp(g.H, 1, 64);
                    minds.Add(g.Inst); minsz.Add(sz);
                    whole += (long)sz * (long)(NEURON_BASE + RuleLen(g));
                }
                else if (g.Type == GeneType.BrainLobe)
                {
                    int sz = Clamp(g.W, 1, 64) * Clamp(g.H, 1, 64);
                    brains.Add(g.LobeId); brsz.Add(sz);
                    whole += (long)sz * (long)(NEURON_BASE + RuleLen(g));
                }
            }
            for (int i = 0; i < genes.Count; i++)
            {
                Gene g = genes[i];
                switch (g.Type)
                {
                    case GeneType.MindTract:
                        // A tract weighs its target lobe's size times the fan-in. Fan-in is
                        // clamped to 1..64 for mind tracts and 1..8 for brain tracts. An unknown
                        // target weighs 0.
                        whole += (long)SizeOfInst(minds, minsz, g.DstInst) * (long)Clamp(g.FanIn, 1, 64);
                        break;
                    case GeneType.BrainTract:
                        whole += (long)SizeOfId(brains, brsz, g.Dst) * (long)Clamp(g.FanIn, 1, 8);
                        break;
                    case GeneType.Reaction:
                        // A reaction costs 4 for each of its inputs and outputs, plus 4. With two
                        // inputs and one output it costs 16.
                        cost += REACTION_BASE * (1 + Len(g.In) + Len(g.Out));
                        break;
                    case GeneType.Organ:
                        cost += ORGAN_COST;
                        break;
                    case GeneType.Emitter:
                    case GeneType.Receptor:
                    case GeneType.Instinct:
                    case GeneType.Effector:
                    case GeneType.Differentiator:
                    case GeneType.Ratchet:
                    case GeneType.Diffusible:
                    case GeneType.Stimulus:
                    case GeneType.Drive:
                    case GeneType.Act:
                    case GeneType.Reflex:
                    case GeneType.SleepInstinct:
                    case GeneType.Detector:
                    case GeneType.Voice:
                        cost += PORT_COST;
                        break;
                    case GeneType.HalfLife:
                    case GeneType.InitialConcentration:
                    case GeneType.Mhc:
                    case GeneType.Chemical:
                        cost += STORE_COST;
                        break;
                    case GeneType.Form:
                        // The last shape 5 Form gene with a second value sets the percentage,
                        // clamped to 20..255.
                        if (g.Vals != null && FormGenes.ShapeOf(g.Vals) == 5 && g.Vals.Length > 1)
                            bar = Clamp(g.Vals[1], 20, 255);
                        break;
                }
            }
            // Cost is scaled by bar percent and rounded half up. A cost of 37 at bar 150 gives
            // (5550 + 50) / 100 = 56. The neuron total is not scaled.
            cost = (cost * bar + 50L) / 100L;
            return whole + cost;
        }

        /// <summary>
        /// At 0 or below, nothing counts as home only. Otherwise a weight strictly above the value
        /// does.
        /// </summary>
        public static long PhoneLine = 0L;
        public static bool IsHomeOnly(long weight) => PhoneLine > 0 && weight > PhoneLine;
        public static bool IsHomeOnly(DiploidGenome d) => IsHomeOnly(Weight(d));

        static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        static int Len(int[][] a) => a == null ? 0 : a.Length;
        static int RuleLen(Gene g) => g.SvRule == null ? 1 : g.SvRule.Length;
        static int SizeOfInst(List<int> inst, List<int> size, int want)
        {
            // With duplicate instance numbers or ids, the first match wins.
            for (int i = 0; i < inst.Count; i++)
                if (inst[i] == want) return size[i];
            return 0;
        }
        static int SizeOfId(List<string> id, List<int> size, string want)
        {
            for (int i = 0; i < id.Count; i++)
                if (string.CompareOrdinal(id[i], want) == 0) return size[i];
            return 0;
        }
    }
}
