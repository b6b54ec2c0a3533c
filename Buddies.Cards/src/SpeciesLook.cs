/*
 * builds and caches how a species buddy looks. Get loads the saved life from the archive store and
 * turns the adult form's report into a BuddyLife through FromSim. It also builds a portrait entity
 * and dresses it, then keeps both for 30 seconds under a slot|id key. Prime builds a second
 * portrait straight from the stored genome and caches it with no expiry under slot|id|name. Dress
 * fills any missing biome, hues or materiality from the entity generated from the id, so both
 * portraits fall back to the seed look one field at a time. Each cache empties completely at 128
 * entries, and Clear empties both.
 */
using Buddies.Body;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards {

    // cached looks for the species buddies of a vale: the body read from the saved life and the entity
    // used for the portrait. a buddy that is no species life keeps the seed look.
    public static class SpeciesLook {

        /// <summary>
        /// one cached load. A failed or non-species load is kept too, with Life null, so the same
        /// id isn't reloaded until its entry expires.
        /// </summary>
        class Entry {
            public BuddyLife Life;
            public Evolution.Pixels.Entity War;   // the portrait entity, with missing picks filled from the seed
            /// <summary>
            /// the realtimeSinceStartup reading taken when the entry was built; Get compares its
            /// age with Ttl.
            /// </summary>
            public float At;
            /// <summary>
            /// the sim's life stage index, which StageIfLoaded reads without a disk load.
            /// </summary>
            public int Stage;
            public int Gen;
        }

        /// <summary>
        /// seconds a Get entry stays fresh; after that the next Of or War reloads from the store.
        /// </summary>
        public const float Ttl = 30f;

        static readonly System.Collections.Generic.Dictionary<string, Entry> _c =
            new System.Collections.Generic.Dictionary<string, Entry>(64);

        /// <summary>
        /// when a cache holds this many entries, the whole dictionary is emptied before the next
        /// insert, so a new key arriving at 128 entries leaves a cache of one entry.
        /// </summary>
        const int Cap = 128;

        // the body of a loaded life: the form's pattern, mass and scars.
        public static BuddyLife FromSim(EntityRow row, Evolution.Organism.Sim sim) {
            // only an adult form has a body
            if (!Identity.IsForm(sim)) return null;
            var report = Reports.FormOf(sim);
            if (report == null || !report.Valid || report.Traits == null) return null;
            var detail = new BuddyDetail {
                PatKind = report.PatKind, PatHue = report.PatHue, PatFeed = report.PatFeed, PatKill = report.PatKill,
                PatScale = report.PatScale, PatContrast = report.PatContrast,
                LifeF = report.LifeF, Mass = report.Mass, AdultMass = report.AdultMass
            };
            // at most 16 scars are copied: a report with 20 scars gives ScarCount 16, and the
            // other 4 are dropped.
            int n = System.Math.Min(report.ScarCount, 16);
            for (int i = 0; i < n; i++) {
                FormScar s = report.Scars[i];
                detail.Scars[i] = new BuddyScar { Part = s.Part, TexU = s.U, TexV = s.V, Size = s.Size, Healed = s.Healed };
            }
            detail.ScarCount = n;
            WoundLook.Fill(sim, detail);
            var tree = Identity.Traits(row, sim);
            return new BuddyLife { Tree = tree, Detail = detail };
        }

        public static bool IsSpecies(ArchiveStore store, string id) {
            return store != null && store.SpeciesSlot && !string.IsNullOrEmpty(id)
                && store.GenomeHead(id) != null;
        }

        public static BuddyLife Of(ArchiveStore store, string id) {
            Entry e = Get(store, id);
            return e == null ? null : e.Life;
        }

        public static Evolution.Pixels.Entity War(ArchiveStore store, string id) {
            Entry e = Get(store, id);
            return e == null ? null : e.War;
        }

        static Entry Get(ArchiveStore store, string id) {
            if (store == null || string.IsNullOrEmpty(id)) return null;
            string key = store.Slot + "|" + id;
            float now = Time.realtimeSinceStartup;
            // a fresh entry answers without touching the store. A cached miss still answers null,
            // so Of and War stay null for up to Ttl seconds after a failed load.
            if (_c.TryGetValue(key, out Entry e) && now - e.At < Ttl) return e.Life == null ? null : e;
            // a new entry is built even for ids that aren't species lives, so the miss itself is
            // cached.
            e = new Entry { At = now };
            try {
                if (IsSpecies(store, id)) {
                    EntityRow row = store.Get(id);
                    Evolution.Organism.Sim sim = row != null ? store.LoadLife(row) : null;
                    if (sim != null) {
                        e.Life = FromSim(row, sim);
                        if (e.Life != null) {
                            // the portrait is only built when a body was read; the entity from
                            // Identity.Prime gets its missing picks through Dress, with the id as
                            // the seed.
                            e.War = Dress(Identity.Prime(row, sim), id);
                            e.Stage = sim.LifeStageIdx;
                            e.Gen = sim.Diploid != null ? sim.Diploid.Generation : 0;
                        }
                    }
                }
            } catch (System.Exception ex) {
                // the log shows only the first 12 characters of the id.
                UnityEngine.Debug.LogError("[SPECIES] "
                    + (id.Length > 12 ? id.Substring(0, 12) : id) + ": " + ex.Message
                    + " -- its portrait keeps the seed's look");
                // both are reset so that a half-built entry is cached as a miss, not as a body
                // without a portrait.
                e.Life = null;
                e.War = null;
            }
            if (_c.Count >= Cap) _c.Clear();
            _c[key] = e;
            return e.Life == null ? null : e;
        }

        static readonly System.Collections.Generic.Dictionary<string, PrimeEntry> _prime =
            new System.Collections.Generic.Dictionary<string, PrimeEntry>(64);

        class PrimeEntry { public Evolution.Pixels.Entity E; }

        // the entity built straight from the stored genome, with its rarity; picks the genome
        // doesn't carry are filled from the seed.
        public static Evolution.Pixels.Entity Prime(ArchiveStore store, string id) {
            if (!IsSpecies(store, id)) return null;
            EntityRow row = store.Get(id);
            if (row == null) return null;
            // the name is part of the key, so a rename gives a new entry; otherwise entries never
            // expire, and only Cap or Clear removes them.
            string key = store.Slot + "|" + id + "|" + row.Name;
            // a cached null is returned as well, so a genome that isn't a form is not expressed
            // again.
            if (_prime.TryGetValue(key, out PrimeEntry pe)) return pe.E;
            pe = new PrimeEntry();
            try {
                DiploidGenome d = store.GenomeOf(id);
                if (d != null) {
                    Genome g = GeneExpression.Express(d);
                    // only a form genome gets a portrait; any other genome leaves pe.E null.
                    if (FormGenome.Is(g)) {
                        var p = FormPhen.Express(g);
                        var er = FormWar.EntityOf(p, g, Rng.NormHex(d.Id), row.Name);
                        var rr = Reports.RarityOf(g, d, null);
                        // the rarity is set only from a valid report; otherwise the entity keeps
                        // its own value.
                        if (rr != null && rr.Valid) er.Rarity = rr.Name;
                        pe.E = Dress(er, id);
                    }
                }
            } catch (System.Exception ex) {
                UnityEngine.Debug.LogError("[SPECIES] "
                    + (id.Length > 12 ? id.Substring(0, 12) : id) + " prime: " + ex.Message
                    + " -- the seed's read stays");
                pe.E = null;
            }
            if (_prime.Count >= Cap) _prime.Clear();
            _prime[key] = pe;
            return pe.E;
        }

        // fills the biome, hues and materiality the entity lacks from the entity the seed generates
        public static Evolution.Pixels.Entity Dress(Evolution.Pixels.Entity e, string seed) {
            // the entity passed in is changed in place and returned; a null entity or an empty
            // seed returns it untouched.
            if (e == null || string.IsNullOrEmpty(seed)) return e;
            // when nothing is missing, the seed entity is never generated.
            if (!string.IsNullOrEmpty(e.Biome) && e.PrimaryHue != null
                && e.SecondaryHue != null && e.AccentHue != null && !string.IsNullOrEmpty(e.Materiality)) return e;
            Evolution.Pixels.Entity near;
            try { near = Evolution.Pixels.Entity.GenerateComplexEntity(seed); }
            catch (System.Exception ex) {
                UnityEngine.Debug.LogError("[SPECIES] "
                    + (seed.Length > 12 ? seed.Substring(0, 12) : seed) + " dress: " + ex.Message);
                // on failure the entity keeps its gaps.
                return e;
            }
            if (near == null) return e;
            // each field is filled on its own, so a picked primary hue stays while a missing
            // accent hue comes from the seed.
            if (string.IsNullOrEmpty(e.Biome)) e.Biome = near.Biome;
            if (e.PrimaryHue == null) e.PrimaryHue = near.PrimaryHue;
            if (e.SecondaryHue == null) e.SecondaryHue = near.SecondaryHue;
            if (e.AccentHue == null) e.AccentHue = near.AccentHue;
            if (string.IsNullOrEmpty(e.Materiality)) e.Materiality = near.Materiality;
            return e;
        }

        // which generation the genome head holds; -1 when this isn't a species life
        public static int GenOf(ArchiveStore store, string id) {
            // reads the store on every call, with no cache.
            if (store == null || !store.SpeciesSlot || string.IsNullOrEmpty(id)) return -1;
            GenomeRow g = store.GenomeHead(id);
            return g == null ? -1 : g.Gen;
        }

        // the life stage from the cache only; -1 when not loaded, so per-frame callers never
        // touch the disk
        public static int StageIfLoaded(ArchiveStore store, string id) {
            if (store == null || string.IsNullOrEmpty(id)) return -1;
            // the entry's age isn't checked here, so an expired entry still answers its last stage
            // until Get replaces it.
            return _c.TryGetValue(store.Slot + "|" + id, out Entry e) && e.Life != null ? e.Stage : -1;
        }

        // the key this vale shows the buddy by; null when it is no species life of this vale
        public static string LookKey(ArchiveStore store, string id) {
            if (!IsSpecies(store, id)) return null;
            EntityRow row = store.Get(id);
            VaultRow born = row != null ? store.VaultHead(row) : null;
            // integer division of the vault head's Bio: a Bio of 30000 gives "sp2", and a missing
            // row or vault head gives "sp0".
            return "sp" + (born != null ? born.Bio / 12000L : 0L);
        }

        /// <summary>
        /// drops both caches at once; the next reads load from the store again.
        /// </summary>
        public static void Clear() { _c.Clear(); _prime.Clear(); }
    }
}
