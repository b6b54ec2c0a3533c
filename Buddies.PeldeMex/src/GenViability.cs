using System;
using System.Diagnostics;
using Bv = Buddies.Evolution.Organism;

namespace Buddies.PeldeMex {
    /// <summary>The outcome of a genome's viability check. It says whether the genome
    /// came out Ok or failed, and with what code and reason. It also gives how many genes
    /// were expressed and how long the check took. A check that throws counts as a failure.</summary>
    public sealed class GenViability {
        public bool Ok;
        public Bv.ViabilityCode Code;
        public string Reason;
        public int Expressed;

        public double Ms;

        /// <summary>
        /// A null genome or any exception from the check is caught and turned into a failed result,
        /// so callers always get an object back and never see the throw.
        /// </summary>
        public static GenViability Check(Bv.DiploidGenome g) {
            var sw = Stopwatch.StartNew();
            var res = new GenViability();
            try {
                var v = Bv.Viability.Check(g);
                res.Ok       = v.Ok;
                res.Code     = v.Code;
                res.Reason   = v.Reason;
                res.Expressed = v.ExpressedGenes;
            } catch (Exception e) {
                res.Ok     = false;
                res.Code   = Bv.ViabilityCode.FirstRunThrew;
                res.Reason = "check: " + e.GetType().Name;
            }
            // The timing covers the failed path too, so Ms is set even when the check threw.
            sw.Stop(); res.Ms = sw.Elapsed.TotalMilliseconds;
            return res;
        }

        public string Text {
            get {
                // Failure wins over Expressed, which stays zero when the check threw.
                if (!Ok) return "FAILED COMPILE: " + Reason;
                return "OK (" + Expressed + " expressed genes)";
            }
        }
    }
}
