using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The metabolic closure, run once per bioclock tick.  Every organ wears.
    /// A driven rebuild repairs it, and the repair is paid out of amino acid.
    /// A driven regeneration raises the organ's maximum toward its hereditary
    /// level, and that is paid out of life-force.  Finally the error load
    /// rises with the amount that was mended.
    /// </summary>
    public static class BodyClosure
    {
        // Wear per tick, scaled up by the error load.
        public const double WEAR        = 5e-3;

        /// <summary>
        /// The rebuild drive is read as a fraction of 255, so a full drive of 255 mends one unit of
        /// life-force per tick, before the exchange factor is applied.
        /// </summary>
        public const double REBUILD_GAIN = 1d;
        /// <summary>
        /// Each unit mended costs this much amino acid, so mending 2 units spends 0.1.
        /// </summary>
        public const double MEND_PER     = 0.05;
        /// <summary>
        /// A full regen drive raises the maximum by 0.004 per tick, less by the error-load
        /// fraction.
        /// </summary>
        public const double REGEN_GAIN   = 4e-3;
        /// <summary>
        /// Each unit of regeneration costs half a unit of life-force from chem[47].
        /// </summary>
        public const double REGEN_AMINO  = 0.5;

        // The error load gained per unit mended, raised further at low chem[0].
        public const double ERROR_PER    = 4e-4;
        /// <summary>
        /// At chem[0] = 127 the error gain per unit mended is multiplied by 1 + 128/128 = 2.
        /// </summary>
        public const double ERROR_AGE    = 1d / 128d;

        /// <summary>
        /// The whole closure, once per bioclock tick.  The organs are rolled in
        /// the plan's own order.  For each one the steps are wear, then repair
        /// from the cached rebuild drive, then regeneration from the cached
        /// regen drive.  After that the amino acid and life-force spends land,
        /// and last of all the error load moves.
        /// </summary>
        public static void Step(Sim sim)
        {
            BodyLife b = sim.Body;
            HurtLife h = b.Hurt;
            BodyCache c = BodyTrack.Cache(sim);
            BiochemPlan p = sim.Plan;
            SortedDictionary<int, double> organs = sim.OrganLF;
            float[] ch = sim.Chem;
            // Without a rebuild drive the cached drives are still zeroed, so they cannot carry
            // over into the next tick.
            if (!c.HasRebuild) { ClearAcc(c); return; }      // nothing to close on

            // The amino acid is read once here, and the loop charges repairs against this snapshot
            // through the running repair total.
            double AMINO = ch[240];
            // Every organ but organ 5 is mended at between half and full rate, depending on organ
            // 5's efficiency.
            double EXC   = 0.5 + 0.5 * b.Eff[5];    // the exchange's peer organ
            double EL    = h.ErrorLoad / 255d;
            double repair = 0;
            double amino  = 0;
            double dLF    = ch[47];

            // --- the drives land, rolled once in the plan's own order ---
            for (int k = 0; k < p.OrganIds.Length; k++)
            {
                int id = p.OrganIds[k];
                // Ids outside 0..63 would index past the 64-slot arrays, so they are skipped.
                if (id < 0 || id >= 64) continue;
                double LT = b.LT[id], LF;
                if (LT <= 0 || !organs.TryGetValue(id, out LF))
                {                           // unmade loses nothing
                    c.Rebuild[id] = 0; c.Regen[id] = 0; continue;
                }
                // A vital organ held at zero is not built back by the closure.
                if (ORG.IsVital(id) && LF <= 0)
                {
                    c.Rebuild[id] = 0; c.Regen[id] = 0; continue;
                }

                double before = LF;
                // Wear grows with the error load: at the full load of 255 it is 0.01 per tick.
                LF = Math.Max(0, LF - WEAR * (1 + EL));

                double rate = REBUILD_GAIN * c.Rebuild[id] / 255d
                              * (id == 5 ? 1d : EXC);
                double need = LT - LF;
                // Repair never lifts life-force above the organ's maximum, and a negative gap
                // allows no repair at all.
                if (rate > need) rate = need < 0 ? 0 : need;
                if (rate > 0)
                {
                    double cost = rate * MEND_PER;
                    if (cost > AMINO - repair)
                    {                       // short of amino acid => what it covers
                        // The repair is shrunk to what the remaining amino acid pays for, which
                        // can be zero.
                        rate = Math.Max(0, (AMINO - repair) / MEND_PER);
                        cost = rate * MEND_PER;
                    }
                    LF += rate;
                    repair += cost;
                    amino  += rate;
                }
                organs[id] = LF;
                // Only a net loss is reported as wear, so an organ whose repair covered its wear
                // reports nothing.
                if (LF < before) Body.Wore(sim, id, before - LF);

                double car = c.Regen[id];
                if (car > 0)
                {
                    // The regeneration target falls with the error load: at the full load it is
                    // half the hereditary life-force.
                    double iid = p.OrganDefs[id].LifeForce * (1 - EL * 0.5);
                    double g = REGEN_GAIN * car / 255d * (1 - EL);
                    // Regeneration is skipped unless the life-force on hand exceeds the cost, so
                    // chem[47] is never driven below zero here.
                    if (LT < iid && g > 0 && dLF > g * REGEN_AMINO)
                    {
                        b.LT[id] = Math.Min(iid, LT + g);
                        dLF -= g * REGEN_AMINO;
                    }
                }
                // The drives are consumed each tick and have to be posted again before the next
                // one.
                c.Rebuild[id] = 0; c.Regen[id] = 0;
            }
            // The amino-acid write is skipped on ticks with no repair, so a value above 255 or
            // below zero stays untouched then.
            if (repair > 0) ch[240] = (float)Math.Max(0, AMINO - repair);
            ch[47] = (float)Math.Max(0, dLF);

            // --- the error load: moved once, at the end, so every reading in
            //     the loop is the tick's ---
            h.ErrorLoad = Math.Min(255d, h.ErrorLoad + amino * ERROR_PER
                          * (1 + (255 - ch[0]) * ERROR_AGE));
        }

        private static void ClearAcc(BodyCache cache)
        {
            Array.Clear(cache.Rebuild, 0, cache.Rebuild.Length);
            Array.Clear(cache.Regen, 0, cache.Regen.Length);
        }
    }
}
