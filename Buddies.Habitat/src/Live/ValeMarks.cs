using System;
using System.Collections.Generic;
using System.Linq;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Market;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Habitat.Live {
    // The Vale's published waymark list: the most prominent eligible landmarks of
    // the layout, capped in number and kept apart, with their display names.
    public static class ValeMarks {
        /// <summary>
        /// The value becomes the mark's Kind; platform and crystalcluster are still eligible but
        /// carry 0.
        /// </summary>
        static readonly Dictionary<string, int> Kinds = new Dictionary<string, int> {
            { "arch", 1 },
            { "tower", 1 },
            { "monolith", 1 },
            { "totem", 1 },
            { "beacon", 1 },
            { "bigcrystal", 1 },
            { "crystaltree", 1 },
            { "datatree", 1 },
            { "platform", 0 },
            { "crystalcluster", 0 }
        };

        // The list, and the human names actually carried when names is given.
        public static List<WorldMark> Of(ValeLayout layout, ValeWorld W, List<string> names) {
            List<WorldMark> list = new List<WorldMark>();
            // Cleared first so the caller never sees names from an earlier call, even when a null
            // argument returns an empty list.
            if (names != null) names.Clear();
            if (layout == null || W == null) return list;

            List<KeyValuePair<double, double[]>> cand = new List<KeyValuePair<double, double[]>>();
            List<string> asset = new List<string>();
            foreach (Placed P in layout.Placed) {
                int kind;
                if (P == null || P.K == null || !Kinds.TryGetValue(P.K, out kind)) continue;
                if (P.Y.HasValue && P.Y.Value > 2.5) continue; // raised near-work is not a waymark
                // With Span 100, X = 0 maps to 0.5 and X = 50 to exactly 1.0, which still passes;
                // X = 51 maps past 1 and is dropped.
                double u = P.X / W.Span + 0.5;     // world → 0..1 tile
                double v = (P.Z - W.Cz) / W.Span + 0.5;
                if (u < 0 || u > 1 || v < 0 || v > 1) continue; // beyond the authored tile
                // Prominence is S times H, so S 2 and H 3 rank 6 and outrank S 1 and H 5.
                cand.Add(new KeyValuePair<double, double[]>(P.S * P.H,
                    new double[] { u, v, kind })); // rank = prominence
                asset.Add(P.K); // carried so the name can be written once the taken set is known
            }
            // Most prominent first; ties keep the layout's order.
            List<int> idx = Enumerable.Range(0, cand.Count).OrderByDescending(i => cand[i].Key).ToList();
            // Separation so two waymarks never stand on nearly the same spot,
            // measured in tile fractions.
            List<string> kept = new List<string>();
            foreach (int k in idx) {
                KeyValuePair<double, double[]> c = cand[k];
                // No more than eight waymarks are published.
                if (list.Count >= 8) break;
                bool close = false;
                foreach (WorldMark o in list) {
                    double dx = o.X - c.Value[0], dy = o.Y - c.Value[1];
                    // 0.0064 is 0.08 squared. A candidate closer than 0.08 of the tile to a kept
                    // mark is dropped, so the more prominent one wins.
                    if (dx * dx + dy * dy < 0.0064) { close = true; break; }
                }
                if (close) continue;
                list.Add(new WorldMark { X = Math.Round(c.Value[0], 4), Y = Math.Round(c.Value[1], 4), Kind = (int)c.Value[2] });
                // The names taken so far are passed in, and names stay index-aligned with list.
                kept.Add(Landmarks.Name(asset[k], kept));
            }
            if (names != null) names.AddRange(kept);
            return list;
        }

        // Plain coordinate pairs.
        public static List<double[]> Pairs(List<WorldMark> marks) {
            List<double[]> P = new List<double[]>(marks != null ? marks.Count : 0);
            if (marks != null) foreach (WorldMark m in marks) P.Add(new[] { m.X, m.Y });
            return P;
        }
    }
}
