/*
 * Builds the planner's avoid list as circles of {unit x, unit y, radius}: a column of strip
 * circles at unit x 0.5, then circles along the river, then one circle per user mark, in that
 * order.
 */
using System;
using System.Collections.Generic;
using Buddies.Body;
using UnityEngine;

namespace Buddies.Habitat.Kit
{
    // ---
    // Avoid-zone intake for the planner: turns the central strip, the river
    // and the user's marks into a list of avoid zones, each
    // { unit x, unit y, radius }.
    // ---
    public static class ValeSlots
    {
        public const double STRIP_R = 2.8;
        public const double STRIP_STEP = 2;
        public const double RIVER_CLEAR = 1.5;
        public const double MARK_R = 4;

        public static List<double[]> Avoid(ValeLayout L, ValeWorld W, IList<double[]> marks)
        {
            var zones = new List<double[]>();
            if (W == null) return zones;
            double span = W.Span, czArea = W.Cz;
            // The negated test also returns an empty list when span is NaN, not just zero or
            // negative.
            if (!(span > 0)) return zones;
            double plazaBackZ = czArea + W.D / 2.0;
            // The strip runs from world z -3 to the back edge, every 2 units; with Cz -22 and D 40
            // the back edge is -2, so only hz -3 is added.
            for (double hz = -3.0; hz <= plazaBackZ; hz += STRIP_STEP)
                zones.Add(new double[] { 0.5, (hz - W.Cz) / span + 0.5, STRIP_R });
            ValeEnv env = L != null ? L.Env : null;
            if (env != null && env.TextRiver != null && env.TextRiver.On && env.TextRiver.Path != null && env.TextRiver.Path.Count >= 2)
            {
                var segs = ValeGen.RiverSamples(env.TextRiver.Path);
                double rr = env.TextRiver.Width / 2 + RIVER_CLEAR;
                // Only every second river sample gets a zone.
                for (int k = 0; k < segs.Count; k += 2)
                    zones.Add(new double[] { segs[k][0] / span + 0.5, (segs[k][1] - W.Cz) / span + 0.5, rr });
            }
            // Marks are taken as unit coordinates already; null or short entries are skipped.
            if (marks != null)
                for (int k = 0; k < marks.Count; k++)
                    if (marks[k] != null && marks[k].Length >= 2)
                        zones.Add(new double[] { marks[k][0], marks[k][1], MARK_R });
            return zones;
        }
    }
}
