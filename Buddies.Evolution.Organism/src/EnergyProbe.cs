/*
 * Adds signed changes in glucose, ATP and one optional extra chemical to per-site totals, kept as
 * positive sums in separate ledgers for gains and losses. On tells whether an organism is being
 * probed. Note itself files every nonzero delta it receives without checking On.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Diagnostic census of glucose and ATP gains and losses by site. Inert
    /// unless Target or All is set; nothing in the simulation reads the
    /// ledgers. Clear empties every ledger, the extra lane's too.
    /// </summary>
    public static class EnergyProbe
    {
        /// <summary>
        /// Base chemical ids of glucose and ATP.
        /// </summary>
        private const int GLUCOSE = 1, ATP = 2;

        /// <summary>
        /// Ordinal string ordering keeps site keys in the same order on every platform.
        /// </summary>
        public static readonly SortedDictionary<string, double> GluIn = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public static readonly SortedDictionary<string, double> GluOut = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public static readonly SortedDictionary<string, double> AtpIn = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public static readonly SortedDictionary<string, double> AtpOut = new SortedDictionary<string, double>(StringComparer.Ordinal);
        /// <summary>Extra chemical lane to track, -1 off.</summary>
        public static int Extra = -1;
        public static readonly SortedDictionary<string, double> ExtraIn = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public static readonly SortedDictionary<string, double> ExtraOut = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public static Sim Target;
        public static bool All;

        public static bool On(Sim sim)
        {
            // All turns probing on for every organism, whatever Target is.
            return (Target != null && ReferenceEquals(Target, sim)) || All;
        }

        public static void Clear()
        {
            GluIn.Clear();
            GluOut.Clear();
            AtpIn.Clear();
            AtpOut.Clear();
            ExtraIn.Clear();
            ExtraOut.Clear();
        }

        /// <summary>
        /// A missing site starts at 0 because TryGetValue leaves p at 0.
        /// </summary>
        private static void Add(SortedDictionary<string, double> d, string k, double v)
        {
            double p;
            d.TryGetValue(k, out p);
            d[k] = p + v;
        }

        /// <summary>Records one signed change to a tracked chemical at a site.</summary>
        public static void Note(int chem, string site, double delta)
        {
            // A zero delta leaves no entry at all.
            if (delta == 0)
            {
                return;
            }
            if (chem == GLUCOSE)
            {
                if (delta > 0)
                {
                    Add(GluIn, site, delta);
                }
                else
                {
                    // Losses are stored as positive amounts.
                    Add(GluOut, site, -delta);
                }
            }
            else if (chem == ATP)
            {
                if (delta > 0)
                {
                    Add(AtpIn, site, delta);
                }
                else
                {
                    Add(AtpOut, site, -delta);
                }
            }
            // Extra may equal glucose or ATP; then the change is counted twice. With Extra = 2,
            // Note(2, "x", -3) adds 3 to both AtpOut["x"] and ExtraOut["x"].
            if (chem == Extra && Extra >= 0)
            {
                if (delta > 0)
                {
                    Add(ExtraIn, site, delta);
                }
                else
                {
                    Add(ExtraOut, site, -delta);
                }
            }
        }
    }
}
