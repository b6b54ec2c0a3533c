/*
 * Routes the organism's hooks to three tracks: body, world and mind. Locus reads and writes go by
 * the name's first letter: 'b' and 'h' to the body, 'w' to the world and 'm' to the mind. Acts go
 * by action number span, and gene operations by the owner that Owner picks from the gene type.
 * Founder blocks get one forked builder per track. Locus lists are filled by each track in turn,
 * in the order body, world, mind. DefaultSanitize and Table are helpers that the tracks can share.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // Routes founders, loci, acts and track genes to the body, world and mind tracks.
    public static class B22Hooks
    {
        internal static void FounderBlocks(FounderBlock b)
        {
            // Each track gets its own fork of the builder, keyed by a distinct label, and the
            // forks are made in a fixed order of body, world, mind.
            BodyTrack.FounderBlock(b.Fork("VB-B22-BODY"));
            WorldTrack.FounderBlock(b.Fork("VB-B22-WORLD"));
            MindTrack.FounderBlock(b.Fork("VB-B22-MIND"));
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing it, so the three tracks' names end up
        /// concatenated in body, world, mind order.
        /// </summary>
        internal static void ReceptorLoci(List<string> l)
        {
            BodyTrack.ReceptorLoci(l);
            WorldTrack.ReceptorLoci(l);
            MindTrack.ReceptorLoci(l);
        }

        internal static void EmitterLoci(List<string> l)
        {
            BodyTrack.EmitterLoci(l);
            WorldTrack.EmitterLoci(l);
            MindTrack.EmitterLoci(l);
        }

        internal static bool ReadLocus(Sim sim, string name, int organIdx, int comp, out double v)
        {
            v = 0.0;
            // A routable name has at least three characters with ':' second. "h:pain" goes to the
            // body and "w:x" to the world, while "bleed" or "x:" return false with v left at 0.
            if (name.Length < 3 || name[1] != ':') return false;
            switch (name[0])
            {
                case 'b':
                case 'h': return BodyTrack.ReadLocus(sim, name, organIdx, comp, out v);
                case 'w': return WorldTrack.ReadLocus(sim, name, organIdx, comp, out v);
                case 'm': return MindTrack.ReadLocus(sim, name, organIdx, comp, out v);
            }
            return false;
        }

        internal static bool WriteLocus(Sim sim, string name, double value, int organIdx)
        {
            if (name.Length < 3 || name[1] != ':') return false;
            switch (name[0])
            {
                case 'b':
                case 'h': return BodyTrack.WriteLocus(sim, name, value, organIdx);
                case 'w': return WorldTrack.WriteLocus(sim, name, value, organIdx);
                case 'm': return MindTrack.WriteLocus(sim, name, value, organIdx);
            }
            return false;
        }

        // Spans: 11-19 the body's, 20-31 the world's, 32-63 the mind's.
        internal static void Act(Sim sim, int action, double sp)
        {
            // Actions outside 11 to 63 fall through every test and do nothing.
            if (action >= 11 && action <= 19)
            {
                BodyTrack.Act(sim, action, sp);
                return;
            }
            if (action >= 20 && action <= 31)
            {
                WorldTrack.Act(sim, action, sp);
                return;
            }
            if (action >= 32 && action <= 63)
                MindTrack.Act(sim, action, sp);
        }

        /// <summary>
        /// Nociceptor and Nature genes are owned by the body, Colony by the world, and Routine and
        /// Material by the mind, as Owner maps them.
        /// </summary>
        public static bool IsTrackGene(GeneType t)
            => t == GeneType.Nociceptor || t == GeneType.Nature
            || t == GeneType.Colony || t == GeneType.Routine || t == GeneType.Material;

        /// <summary>
        /// Returns 0 for body, 1 for world and 2 for mind. Any type not listed, including non-track
        /// types, maps to the body.
        /// </summary>
        static int Owner(GeneType t)
        {
            switch (t)
            {
                case GeneType.Colony: return 1;
                case GeneType.Routine:
                case GeneType.Material: return 2;
            }
            return 0;
        }

        public static int[] GeneSanitize(GeneType t, int[] v)
        {
            int o = Owner(t);
            if (o == 1) return WorldTrack.GeneSanitize(t, v);
            if (o == 0) return BodyTrack.GeneSanitize(t, v);
            return MindTrack.GeneSanitize(t, v);
        }

        public static bool GeneSameShape(Gene a, Gene b)
        {
            // A null b or a type mismatch is never the same shape. Only a is assumed non-null.
            if (b == null || a.Type != b.Type) return false;
            int o = Owner(a.Type);
            if (o == 1) return WorldTrack.GeneSameShape(a, b);
            if (o == 0) return BodyTrack.GeneSameShape(a, b);
            return MindTrack.GeneSameShape(a, b);
        }

        public static int[] GeneMerge(GeneType t, int[] b, int[] x)
        {
            switch (Owner(t))
            {
                case 1: return WorldTrack.GeneMerge(t, b, x);
                case 0: return BodyTrack.GeneMerge(t, b, x);
                default: return MindTrack.GeneMerge(t, b, x);
            }
        }

        internal static void GenePoint(Allele a, GeneRng rng, Func<long, int, int> stepAbs, MutationRecord rec)
        {
            int o = Owner(a.Gene.Type);
            if (o == 0) BodyTrack.GenePoint(a, rng, stepAbs, rec);
            else if (o == 1) WorldTrack.GenePoint(a, rng, stepAbs, rec);
            else MindTrack.GenePoint(a, rng, stepAbs, rec);
        }

        internal static void GeneJump(Allele a, GeneRng rng, MutationRecord rec)
        {
            int o = Owner(a.Gene.Type);
            if (o == 0) BodyTrack.GeneJump(a, rng, rec);
            else if (o == 1) WorldTrack.GeneJump(a, rng, rec);
            else MindTrack.GeneJump(a, rng, rec);
        }

        public static string GeneText(GeneType t, int[] v)
        {
            int o = Owner(t);
            if (o == 1) return WorldTrack.GeneText(t, v);
            if (o == 0) return BodyTrack.GeneText(t, v);
            return MindTrack.GeneText(t, v);
        }

        // Shared helpers
        public static int[] DefaultSanitize(int[] v)
        {
            // A null input yields an empty array, and input is cut to its first 255 entries. Each
            // value is clamped to 0..65535, so [-3, 70000, 12] becomes [0, 65535, 12].
            int n = v == null ? 0 : Math.Min(v.Length, 255);
            var o = new int[n];
            for (int i = 0; i < n; i++)
                o[i] = v[i] < 0 ? 0 : (v[i] > 65535 ? 65535 : v[i]);
            return o;
        }

        internal static string[] Table(string[] baseNames, int max,
            int bodyFirst, string[] body, int worldFirst, string[] world, int mindFirst, string[] mind)
        {
            // The table length is the largest of the base length and the end of each non-empty
            // span. For example, 11 base names plus 3 body names at 11 give 14.
            int n = baseNames.Length;
            if (body.Length != 0) n = Math.Max(n, bodyFirst + body.Length);
            if (world.Length != 0) n = Math.Max(n, worldFirst + world.Length);
            if (mind.Length != 0) n = Math.Max(n, mindFirst + mind.Length);
            // Throws before allocating if any span would end past max.
            if (n > max)
                throw new InvalidOperationException("a track's table ran past its id range (" + n + " > " + max + ")");
            var o = new string[n];
            // Gaps between spans stay as empty strings, not nulls.
            for (int i = 0; i < n; i++) o[i] = "";
            for (int i = 0; i < baseNames.Length; i++) o[i] = baseNames[i];
            // Spans are copied in the order body, world, mind, so where spans overlap a later one
            // overwrites an earlier one, and any span overwrites base names.
            for (int i = 0; i < body.Length; i++) o[bodyFirst + i] = body[i];
            for (int i = 0; i < world.Length; i++) o[worldFirst + i] = world[i];
            for (int i = 0; i < mind.Length; i++) o[mindFirst + i] = mind[i];
            return o;
        }
    }
}
