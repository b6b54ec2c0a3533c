/*
 * Builds a Blueprint of phase entries from a sensor mask, a random-number function and a finale
 * choice. Build reads rnd in a fixed order, so the same series of values and the same catalog give
 * the same phases. It picks one key per slot, may fuse two available slots into one entry, adds a
 * signal entry and shuffles, may insert a resist copy, inserts an idle beat and appends the
 * finale. SwapTarget separately chooses a replacement key that is not yet in a sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Buddies.Scan
{
    /// <summary>
    /// Builds the run's SeqEntry list from the agreed SenseMask and a supplied
    /// random source, so every caller using the same seed derives the identical
    /// phase order. Fusion (45%), resist beat (10%), shuffled order, an `idle`
    /// beat at a random position, finale pairs. No network/engine side effects:
    /// runner/executor consume this.
    /// </summary>
    public static class SequenceBuilder
    {
        public static Blueprint Build(SenseMask s, Func<float> rnd, Finale finale)
        {
            var used = new HashSet<string>();
            // Picks randomly among keys not yet used, falling back to all keys when every one is
            // used, so a repeat happens only then; Math.Min keeps the index in range if rnd
            // returns 1, e.g. 3 fresh keys and rnd 0.5 give index 1.
            Func<string[], string> take = keys =>
            {
                var fresh = new List<string>();
                foreach (var k in keys) if (!used.Contains(k)) fresh.Add(k);
                if (fresh.Count == 0) fresh.AddRange(keys);
                var pick = fresh[Math.Min(fresh.Count - 1, (int)(rnd() * fresh.Count))];
                used.Add(pick);
                return pick;
            };

            // Motion counts only when a phone is present as well.
            bool mic = s.Mic, cam = s.Cam, mot = s.Mot && s.Phone;
            // Drawn before the other slots, so moving this line changes which rnd values every
            // later pick receives.
            var tch = take(PhaseCatalog.TCH);
            // Index order 0 mic, 1 cam, 2 mot, 3 tch must match the pair indices below and FragOf.
            var pool = new[]
            {
                Slot("mic", mic ? take(PhaseCatalog.MIC) : take(PhaseCatalog.FALLBACK), "PULSE"),
                Slot("cam", cam ? take(PhaseCatalog.CAM) : take(PhaseCatalog.FALLBACK), "LUMEN"),
                Slot("mot", mot ? take(PhaseCatalog.MOT) : take(PhaseCatalog.FALLBACK), "LATTICE"),
                Slot("tch", tch, "WARMTH"),
            };

            var pairs = new List<int[]>();
            var combos = new List<string>();
            if (mic && cam) { pairs.Add(new[] { 0, 1 }); combos.Add("dawnchorus"); }
            if (mic && mot) { pairs.Add(new[] { 0, 2 }); combos.Add("cradlesong"); }
            if (cam && mot) { pairs.Add(new[] { 1, 2 }); combos.Add("sunlitdrift"); }
            int fuseIdx = -1;
            // A second rnd value picks the pair, e.g. mic and cam only gives one pair, index 0.
            if (pairs.Count > 0 && rnd() < 0.45f)   // fusion chance
                fuseIdx = Math.Min(pairs.Count - 1, (int)(rnd() * pairs.Count));

            var bp = new Blueprint { Finale = finale };
            var list = new List<SeqEntry>();
            // The fused entry replaces both of its slots, leaving three entries instead of four.
            if (fuseIdx >= 0)
            {
                int[] pr = pairs[fuseIdx];
                list.Add(new SeqEntry
                {
                    Key = combos[fuseIdx], Slot = "fus",
                    Parts = new[] { FragOf(pr[0]), FragOf(pr[1]) }
                });
                bp.Fusion = combos[fuseIdx];
                for (int i = 0; i < pool.Length; i++)
                    if (i != pr[0] && i != pr[1]) list.Add(pool[i]);
            }
            else list.AddRange(pool);

            list.Add(new SeqEntry { Key = "signal", Slot = "sig", Parts = new[] { PhaseCatalog.All["signal"].Part } });
            // Fisher-Yates shuffle over the slot entries and signal; Math.Min guards rnd returning
            // 1.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Math.Min(i, (int)(rnd() * (i + 1)));
                var tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
            bp.Phases.AddRange(list);
            // The copy gets its own Parts array, and like idle it is inserted at index 1 or later,
            // never first; e.g. 5 phases and rnd 0.5 give 1 + 2 = 3.
            if (rnd() < 0.1f)
            {
                var src = list[Math.Min(list.Count - 1, (int)(rnd() * list.Count))];
                bp.Phases.Insert(1 + (int)(rnd() * Math.Max(1, bp.Phases.Count - 1)),
                    new SeqEntry
                    {
                        Key = src.Key, Slot = src.Slot,
                        Parts = (string[])src.Parts.Clone(), Resist = true
                    });
            }
            bp.Phases.Insert(1 + (int)(rnd() * Math.Max(1, bp.Phases.Count - 1)),
                new SeqEntry { Key = "idle", Slot = "idle", Parts = new[] { PhaseCatalog.All["idle"].Part } });
            // Finale entries are added after the random inserts, so they always stay last.
            if (finale == Finale.Breach)
            {
                bp.Phases.Add(new SeqEntry { Key = "breach", Slot = "fin", Parts = new[] { PhaseCatalog.All["breach"].Part } });
                bp.Phases.Add(new SeqEntry { Key = "cryst", Slot = "fin", Parts = new[] { PhaseCatalog.All["cryst"].Part } });
            }
            else bp.Phases.Add(new SeqEntry { Key = "compile", Slot = "fin", Parts = new[] { "SEAM" } });
            return bp;
        }

        // The in-phase word you earn per availability slot.
        static string FragOf(int slot) => slot switch
        {
            2 => "LATTICE",
            1 => "LUMEN",
            0 => "PULSE",
            _ => "WARMTH",
        };

        /// <summary>
        /// Uses the catalog's own Part when the entry's Fam is default, else the slot fragment.
        /// </summary>
        static SeqEntry Slot(string slot, string key, string frag) =>
            new SeqEntry
            {
                Key = key, Slot = slot,
                Parts = new[] { PhaseCatalog.All[key].Fam == default
                    ? PhaseCatalog.All[key].Part : frag }
            };

        /// <summary>
        /// The unseen phase asked for, else the first unseen fallback phase.
        /// </summary>
        public static string SwapTarget(string requested, string pool, ICollection<string> inSequence)
        {
            // An empty request defaults to pulse for the mic pool, else cradle; if every fallback
            // is already present, the taken key is returned anyway.
            var k = !string.IsNullOrEmpty(requested) ? requested : pool == "mic" ? "pulse" : "cradle";
            if (inSequence.Contains(k))
                foreach (var c in PhaseCatalog.FALLBACK)
                    if (!inSequence.Contains(c)) return c;
            return k;
        }
    }
}
