/*
 * Prices a genome in weight units from its expressed genes alone. Lobes and tracts are charged per
 * neuron. Every other listed gene type pays a small fixed cost, and the small costs are scaled by
 * a percentage a shape-5 form gene may set. IsHomeOnly compares the total with PhoneLine.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>The home-rule sizing cost.</summary>
    public static class HomeTrack
    {
        /// <summary>The cost of one organ.</summary>
        public const int ORGAN_COST = 24;
        /// <summary>
        /// A reaction pays this times one plus its inputs plus outputs, so two inputs and one
        /// output cost 16.
        /// </summary>
        public const int REACTION_BASE = 4;
        public const int PORT_COST = 2;
        public const int STORE_COST = 1;
        public const int NEURON_BASE = 2;
        /// <summary>The scale percentage's basis.</summary>
        public const int ADULT_STANDARD = 100;

        /// <summary>The weight above which a genome is home-only. 0 disables the line.</summary>
        public static long PhoneLine;

        // --- the cost, from genes alone ---

        /// <summary>The genome's cost, in weight units.</summary>
        public static long Weight(DiploidGenome d)
        {
            // A null genome weighs 0.
            if (d == null) return 0;
            var genes = GeneExpression.ExpressGenes(d);
            long neurons = 0, small = 0;
            int scale = ADULT_STANDARD;
            // Lobe sizes, by instance and by id, for the tracts.
            var mindInst = new List<int>();
            var mindSize = new List<int>();
            var brainId = new List<string>();
            var brainSize = new List<int>();
            // Pass one reads the lobes; pass two reads the tracts, whose fan-in
            // multiplies the target lobe's size, and the rest of the genes.
            for (int i = 0; i < genes.Count; i++)
            {
                var g = genes[i];
                switch (g.Type)
                {
                    case GeneType.MindLobe:
                    {
                        // Each side is clamped to 1 to 64, so a lobe has 1 to 4096 cells. Each
                        // cell costs NEURON_BASE plus its rule length, or plus 1 without a rule:
                        // an 8 by 8 lobe with a 3-entry rule costs 64 * 5 = 320.
                        int sz = Clamp(g.W, 1, 64) * Clamp(g.H, 1, 64);
                        mindInst.Add(g.Inst);
                        mindSize.Add(sz);
                        neurons += (long)sz * (NEURON_BASE + RuleLen(g));
                        break;
                    }
                    case GeneType.BrainLobe:
                    {
                        int sz = Clamp(g.W, 1, 64) * Clamp(g.H, 1, 64);
                        brainId.Add(g.LobeId);
                        brainSize.Add(sz);
                        neurons += (long)sz * (NEURON_BASE + RuleLen(g));
                        break;
                    }
                }
            }
            // Every lobe size must be known before tracts are priced, hence a second pass. Lobe
            // genes match no case here, so they are counted once.
            for (int i = 0; i < genes.Count; i++)
            {
                var g = genes[i];
                switch (g.Type)
                {
                    case GeneType.MindTract:
                    {
                        // A tract costs its target lobe's size times its fan-in, clamped to 1 to
                        // 64 for mind tracts and 1 to 8 for brain tracts; fan-in 4 into the 8 by 8
                        // lobe adds 256. An unmatched target adds 0.
                        long n = SizeOfInst(mindInst, mindSize, g.DstInst);
                        neurons += n * Clamp(g.FanIn, 1, 64);
                        break;
                    }
                    case GeneType.BrainTract:
                    {
                        long n = SizeOfId(brainId, brainSize, g.Dst);
                        neurons += n * Clamp(g.FanIn, 1, 8);
                        break;
                    }
                    // Gene types with no case in this switch add nothing.
                    case GeneType.Reaction:
                        small += REACTION_BASE * (1 + Len(g.In) + Len(g.Out));
                        break;
                    case GeneType.Organ:
                        small += ORGAN_COST;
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
                        small += PORT_COST;
                        break;
                    case GeneType.HalfLife:
                    case GeneType.InitialConcentration:
                    case GeneType.Mhc:
                    case GeneType.Chemical:
                        small += STORE_COST;
                        break;
                    // Each later shape-5 form overrides an earlier one, with the percentage
                    // clamped to 20 to 255.
                    case GeneType.Form:
                        // A form of shape 5 sets the scale percentage of the small costs
                        // from its second value.
                        if (g.Vals != null && FormGenes.ShapeOf(g.Vals) == 5 && g.Vals.Length > 1)
                            scale = Clamp(g.Vals[1], 20, 255);
                        break;
                }
            }
            // Rounds the scaled small costs to nearest: small 37 at scale 150 gives (5550 + 50) /
            // 100 = 56. Neuron costs are never scaled.
            small = (small * scale + ADULT_STANDARD / 2) / ADULT_STANDARD;
            return neurons + small;
        }

        /// <summary>
        /// Only a weight strictly above a positive PhoneLine is home-only.
        /// </summary>
        public static bool IsHomeOnly(long weight) { return PhoneLine > 0 && weight > PhoneLine; }
        /// <summary>
        /// Recomputes the weight from the genome on every call.
        /// </summary>
        public static bool IsHomeOnly(DiploidGenome d) { return IsHomeOnly(Weight(d)); }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
        static int Len(int[][] a) { return a != null ? a.Length : 0; }
        static int RuleLen(Gene g) { return g.SvRule != null ? g.SvRule.Length : 1; }
        /// <summary>
        /// Both lookups return the first matching lobe's size, or 0 when none matches; ids compare
        /// ordinally.
        /// </summary>
        static int SizeOfInst(List<int> inst, List<int> size, int want)
        {
            for (int k = 0; k < inst.Count; k++) if (inst[k] == want) return size[k];
            return 0;
        }
        static int SizeOfId(List<string> id, List<int> size, string want)
        {
            for (int k = 0; k < id.Count; k++) if (String.Compare(id[k], want, StringComparison.Ordinal) == 0) return size[k];
            return 0;
        }
    }
}
