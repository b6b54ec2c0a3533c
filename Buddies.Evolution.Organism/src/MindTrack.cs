/*
 * Gives the mind its action names and one emitter locus per MindEye transmitter, and forwards
 * everything else to other classes. Founder genes go to MindEyeGenes, actions go to MindEye, and
 * gene-shape operations go to MindWays. Reading a locus finds its index in the locus table and
 * returns the chemical at slot 336 plus that index. This depends on the locus table keeping
 * MindEye.TRANSMITTERS' order. The mind declares no receptor loci, and every locus write returns
 * false.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // The mind: its act vocabulary, its transmitter loci and its gene hooks,
    // all routed to MindEye and MindWays.
    public static class MindTrack
    {
        // ---- The vocabulary: actions 0-31.
        public static readonly string[] ACT_NAMES = BuildActs();

        public static readonly string[] STIM_NAMES = new string[0];

        private static string[] BuildActs()
        {
            // Exactly 32 names, one per action id 0–31.
            var a = new string[32];
            a[0] = "inspect";
            a[1] = "seek";
            // Ids from 2 upward are numbered from 1, so id 2 is "way 1", id 5 is "way 4" and id 31
            // is "way 30".
            for (int i = 2; i < a.Length; i++) a[i] = "way " + (i - 1);
            return a;
        }

        // ---- founder block ------------------------------------------------
        internal static void FounderBlock(FounderBlock b) { MindEyeGenes.FounderBlock(b); }

        internal static void ReceptorLoci(List<string> l)
        {
        }

        // ---- emission only ------------------------------------------------
        internal static void EmitterLoci(List<string> l)
        {
            foreach (string n in LOCI) l.Add(n);
        }

        // One locus per transmitter, in MindEye.TRANSMITTERS' own order.
        private static readonly string[] LOCI = BuildLoci();

        private static string[] BuildLoci()
        {
            // The table has the same length as MindEye.TRANSMITTERS, so index k here and index k
            // there always name the same transmitter.
            int n = MindEye.TRANSMITTERS.Length;
            var a = new string[n];
            // Spaces in the transmitter name become hyphens behind an "m:" prefix, so a
            // transmitter called "a b" gets the locus "m:a-b".
            for (int k = 0; k < n; k++) a[k] = "m:" + MindEye.TRANSMITTERS[k].Replace(' ', '-');
            return a;
        }

        // ---- the transmitter file: a locus reads its transmitter's chemical
        internal static bool ReadLocus(Sim sim, string name, int organIdx, int comp, out double v)
        {
            v = 0;
            // Lookup is by exact string match against the table; any other name returns false with
            // v left at 0.
            int k = Array.IndexOf(LOCI, name);
            if (k < 0) return false;
            // The chemical slot follows the locus index, so the third locus (k = 2) reads
            // sim.Chem[338].
            int slot = 336 + k;
            // A known locus whose slot lies past the end of sim.Chem still returns true, but with
            // the value 0.
            v = (uint)slot < (uint)sim.Chem.Length ? sim.Chem[slot] : 0f;
            return true;
        }

        internal static bool WriteLocus(Sim sim, string name, double value, int organIdx) => false;

        internal static void Act(Sim sim, int action, double sp)
        {
            MindEye.Act(sim, action, sp);
        }

        // ---- gene shapes, routed to MindWays ---------------------------------
        public static int[] GeneSanitize(GeneType t, int[] v) => MindWays.Sanitize(t, v);
        public static bool GeneSameShape(Gene a, Gene b) => MindWays.SameShape(a, b);
        public static int[] GeneMerge(GeneType t, int[] b, int[] o) => MindWays.Merge(t, b, o);

        internal static void GenePoint(
            Allele a,
            GeneRng rng,
            Func<long, int, int> stepAbs,
            MutationRecord rec
        ) => MindWays.Point(a, rng, rec);

        internal static void GeneJump(Allele a, GeneRng rng, MutationRecord rec) =>
            MindWays.Jump(a, rng, rec);

        public static string GeneText(GeneType t, int[] v) => MindWays.Text(t, v);
    }
}
