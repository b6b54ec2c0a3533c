using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Data.Market;
using UnityEngine;

namespace Buddies.Data
{
    /// <summary>Bodies, trait trees and rarity for lives with a form genome, memoized per genome
    /// id; every other life falls back to the seed tables.</summary>
    public static class Identity
    {
        private sealed class TreeEntry
        {
            public Sim Sim; public long Bio; public uint Build; public int Stage; public TraitTree Tree;
        }
        private sealed class LivedEntry
        {
            public Sim Sim; public long Bio; public int Uses; public string Name; public string Rarity; public Entity Ent;
        }
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, TreeEntry> _trees = new Dictionary<string, TreeEntry>(64);
        private static readonly Dictionary<string, Entity> _prime = new Dictionary<string, Entity>(64);
        private static readonly Dictionary<string, LivedEntry> _lived = new Dictionary<string, LivedEntry>(64);
        private static readonly Dictionary<string, RarityReport> _rarity = new Dictionary<string, RarityReport>(64);
        /// <summary>
        /// Each cache is emptied in one go when it reaches this many entries, not trimmed, so the
        /// next lookup of any id rebuilds it.
        /// </summary>
        private const int Cap = 512;

        public static bool IsSpecies(Sim sim) { return sim != null && sim.Diploid != null; }
        public static bool IsForm(Sim sim) { return IsSpecies(sim) && FormGenome.Is(sim); }

        private static string IdOf(Sim sim)
        {
            // The diploid id is preferred over the genome seed, so two lives that share a genome
            // share every cache entry keyed here.
            return Rng.NormHex(sim.Diploid != null ? sim.Diploid.Id : sim.GenomeSeed);
        }

        /// <summary>The trait tree: a form life's comes from its form report (cached per id and
        /// bio clock), any other from the row id or genome seed.</summary>
        public static TraitTree Traits(EntityRow row, Sim sim)
        {
            if (!IsForm(sim))
            {
                // Non-form lives are never cached here; with both row and sim null the tree is
                // computed from an empty key.
                return TraitsFor.Compute(row != null ? row.Id : sim != null ? sim.GenomeSeed : "");
            }
            string id = IdOf(sim);
            lock (Gate)
            {
                TreeEntry c;
                // A hit needs the same Sim instance and an unchanged bio clock; another Sim object
                // with the same genome id falls through and recomputes.
                if (_trees.TryGetValue(id, out c) && ReferenceEquals(c.Sim, sim)
                    && c.Bio == sim.Clocks.Bio && c.Tree != null)
                {
                    return c.Tree;
                }
                FormReport rep = Reports.FormOf(sim);
                TraitTree tree = rep.Traits;
                // When the report returns the very same tree object for an unchanged build key and
                // life stage, only the owner and clock are refreshed, keeping the existing entry.
                if (c != null && c.Tree != null && c.Build == rep.BuildKey
                    && c.Stage == sim.LifeStageIdx && ReferenceEquals(c.Tree, tree))
                {
                    c.Sim = sim; c.Bio = sim.Clocks.Bio;
                    return c.Tree;
                }
                if (c == null)
                {
                    // Capacity is checked only when adding a new id; an existing entry is updated
                    // in place.
                    if (_trees.Count >= Cap) { _trees.Clear(); }
                    c = new TreeEntry();
                    _trees[id] = c;
                }
                c.Sim = sim; c.Bio = sim.Clocks.Bio;
                c.Build = rep.BuildKey; c.Stage = sim.LifeStageIdx; c.Tree = tree;
                return tree;
            }
        }

        /// <summary>The look key: the build key above the life stage byte. Zero for a life
        /// without a form genome.</summary>
        public static ulong LookKey(Sim sim)
        {
            if (!IsForm(sim)) { return 0uL; }
            FormReport rep = Reports.FormOf(sim);
            // The life stage takes the low 8 bits and the build key the rest; for example a build
            // key 0x1234 at stage 3 gives 0x123403. The top 8 bits of the build key are shifted
            // out.
            return ((ulong)rep.BuildKey << 8) | (uint)(sim.LifeStageIdx & 0xFF);
        }

        /// <summary>The rarity report of a form life, memoized per id; null otherwise.</summary>
        public static RarityReport Rarity(Sim sim)
        {
            if (!IsForm(sim)) { return null; }
            string id = IdOf(sim);
            lock (Gate)
            {
                RarityReport hit;
                // Rarity is cached per genome id alone, with no clock or stage check, so it holds
                // for the life of the cache.
                if (_rarity.TryGetValue(id, out hit)) { return hit; }
                hit = Reports.RarityOf(sim, null);
                if (_rarity.Count >= Cap) { _rarity.Clear(); }
                _rarity[id] = hit;
                return hit;
            }
        }

        /// <summary>The rarity name: the report's when it is valid, the seed table's otherwise.</summary>
        public static string RarityName(EntityRow row, Sim sim)
        {
            RarityReport r = Rarity(sim);
            if (r != null && r.Valid) { return r.Name; }
            // Without a form report the rarity comes from the seed table's body; sim must not be
            // null when row is null.
            return Entity.GenerateComplexEntity(row != null ? row.Id : sim.GenomeSeed).Rarity;
        }

        /// <summary>The as-built body, rebadged with the form rarity. `row` null = no display
        /// name; a cached body is rebuilt when the row's name differs from its own.</summary>
        public static Entity Prime(EntityRow row, Sim sim)
        {
            if (!IsForm(sim))
            {
                return Entity.GenerateComplexEntity(row != null ? row.Id : sim.GenomeSeed);
            }
            string id = IdOf(sim);
            lock (Gate)
            {
                Entity hit;
                // A null row accepts any cached body; a row whose name differs rebuilds and
                // replaces the entry, so alternating names keep rebuilding.
                if (_prime.TryGetValue(id, out hit) && (row == null || hit.Name == row.Name))
                {
                    return hit;
                }
                Entity e = FormWar.EntityOf(FormPhen.Express(sim.Genome), sim.Genome, id,
                                            row != null ? row.Name : null);
                // Rarity takes Gate again on the same thread; C# locks are reentrant, so this does
                // not deadlock.
                RarityReport r = Rarity(sim);
                if (r != null && r.Valid) { e.Rarity = r.Name; }
                if (_prime.Count >= Cap) { _prime.Clear(); }
                _prime[id] = e;
                return e;
            }
        }

        /// <summary>The lived body: the genome plus the current contest loadout and status.
        /// Memoized per (carrier, bio clock, loadout, rarity, name).</summary>
        public static Entity Lived(EntityRow row, Sim sim)
        {
            if (!IsForm(sim))
            {
                return Entity.GenerateComplexEntity(row != null ? row.Id : sim.GenomeSeed);
            }
            string id = IdOf(sim);
            string name = row != null ? row.Name : null;
            // The rarity and loadout key are computed before taking the lock; Rarity locks Gate
            // separately.
            string rarity = RarityName(row, sim);
            ContestLife C = sim.Form.Contest;
            int k = UsesKey(C);
            lock (Gate)
            {
                LivedEntry hit;
                // Name and rarity are part of the key, so a rename or a rarity change invalidates
                // the cached body even at the same clock and loadout.
                if (_lived.TryGetValue(id, out hit) && ReferenceEquals(hit.Sim, sim)
                    && hit.Bio == sim.Clocks.Bio && hit.Uses == k
                    && hit.Name == name && hit.Rarity == rarity)
                {
                    return hit.Ent;
                }
                Entity e = FormWar.EntityOf(sim, name, rarity, C.Uses,
                                            Contest.Status01(C.Status));
                if (hit == null)
                {
                    if (_lived.Count >= Cap) { _lived.Clear(); }
                    hit = new LivedEntry();
                    _lived[id] = hit;
                }
                hit.Sim = sim; hit.Bio = sim.Clocks.Bio; hit.Uses = k;
                hit.Name = name; hit.Rarity = rarity; hit.Ent = e;
                return e;
            }
        }

        /// <summary>The lived body for a loadout and status the caller supplies; not memoized.</summary>
        public static Entity Lived(EntityRow row, Sim sim, FormWarUses uses, double status01)
        {
            if (!IsForm(sim))
            {
                return Entity.GenerateComplexEntity(row != null ? row.Id : sim.GenomeSeed);
            }
            var name = row != null ? row.Name : null;
            return FormWar.EntityOf(sim, name, RarityName(row, sim), uses, status01);
        }

        /// <summary>The lived body's cache key: folds the status, the preference and the five
        /// use and watch counters.</summary>
        private static int UsesKey(ContestLife C)
        {
            // This is a hash, not a unique key: two different loadouts can collide and return a
            // stale body. The loop reads exactly five entries from Uses and Watched.
            int k = C.Status * 31 + (C.Uses.Prefer != null ? C.Uses.Prefer.GetHashCode() : 0);
            for (int i = 0; i < 5; i++)
            {
                k = k * 31 + C.Uses.Uses[i] * 7 + C.Uses.Watched[i];
            }
            return k;
        }

        public static string FormFactor(EntityRow row, Sim sim) { return Prime(row, sim).FormFactor; }
        public static int Hue(EntityRow row, Sim sim) { return Traits(row, sim).hue; }

        /// <summary>Re-derives the body columns of `row` (rarity, classification, form factor,
        /// hue, archetype, style) from the life's own body. Returns true when any column changed;
        /// saving is the caller's.</summary>
        public static bool Headers(EntityRow row, Sim sim)
        {
            if (row == null || !IsForm(sim)) { return false; }
            // Prime rebuilds here when the row's name differs from the cached body's, so the
            // headers come from a body with the current name.
            Entity e = Prime(row, sim);
            TraitTree tree = Traits(row, sim);
            string rar = RarityName(row, sim);
            bool changed = false;
            if (row.Rarity != rar) { row.Rarity = rar; changed = true; }
            if (row.Classification != e.Classification)
            {
                row.Classification = e.Classification; changed = true;
            }
            if (row.FormFactor != e.FormFactor) { row.FormFactor = e.FormFactor; changed = true; }
            if (row.Hue != tree.hue) { row.Hue = tree.hue; changed = true; }
            if (row.Archetype != tree.archetype) { row.Archetype = tree.archetype; changed = true; }
            if (row.Style != tree.style) { row.Style = tree.style; changed = true; }
            return changed;
        }

        /// <summary>A child's name: the first four letters of its own phonetic name followed by
        /// the rest of the carrier's name in lower case; the phonetic name alone when there is
        /// no carrier name longer than four letters.</summary>
        public static string ChildName(string childId, string carrierName)
        {
            string phon = FormWar.PhoneticName(Rng.NormHex(childId)) ?? "";
            // With carrier "Marabel" and a phonetic name "Tovik", the result is "Tovi" + "bel" =
            // "Tovibel"; a phonetic name shorter than four letters is returned alone.
            if (string.IsNullOrEmpty(carrierName) || carrierName.Length <= 4 || phon.Length < 4)
            {
                return phon;
            }
            return phon.Substring(0, 4) + carrierName.Substring(4).ToLowerInvariant();
        }

        /// <summary>Drops every cached entry (e.g. on a store switch).</summary>
        public static void Clear()
        {
            lock (Gate) { _trees.Clear(); _prime.Clear(); _lived.Clear(); _rarity.Clear(); }
        }
    }

    /// <summary>Species bodies and prices. On a server-ledger store a species is priced by the
    /// body its stored genome expresses; otherwise by the seed tables.</summary>
    public static class SpeciesPrice
    {
        private const int Cap = 256;
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Entity> _c = new Dictionary<string, Entity>(64);

        /// <summary>A species' body from the archive's genome (cached), else the seed body.</summary>
        public static Entity Of(ArchiveStore store, string id)
        {
            // GenomeHead is checked first so ids with no stored genome skip the full genome read
            // and take the seed body.
            if (store != null && store.ServerLedger && store.GenomeHead(id) != null)
            {
                string key = "G|" + Rng.NormHex(id);
                lock (Gate)
                {
                    Entity hit;
                    // The lock is released before the build, so two threads can build the same
                    // body; the second Put just overwrites with an equal result.
                    if (_c.TryGetValue(key, out hit)) { return hit; }
                }
                var g = store.GenomeOf(id);
                Entity e = g != null ? Build(g, Rng.NormHex(id), null) : null;
                // A null build is not cached, so a stored genome that is not a form genome is
                // re-read on every call.
                if (e != null) { Put(key, e); return e; }
            }
            return Entity.GenerateComplexEntity(id);
        }

        /// <summary>A founder's body built from its seed, named with the seed body's name
        /// (cached); the seed body when no form genome is built.</summary>
        public static Entity Founder(string seed)
        {
            string id = Rng.NormHex(seed);
            // The "G|" and "F|" prefixes keep species and founder bodies apart in the shared cache
            // even when an id and a seed normalize alike.
            string key = "F|" + id;
            lock (Gate)
            {
                Entity hit;
                if (_c.TryGetValue(key, out hit)) { return hit; }
            }
            Entity e = Build(Founders.Build(id, false, true, true, true, true), id,
                             Entity.GenerateComplexEntity(id).Name);
            if (e == null) { return Entity.GenerateComplexEntity(id); }
            Put(key, e);
            return e;
        }

        /// <summary>The as-built body of a form genome, rebadged with its own rarity; null when
        /// the expressed genome is not a form genome.</summary>
        private static Entity Build(DiploidGenome d, string id, string name)
        {
            Genome gm = GeneExpression.Express(d);
            if (!FormGenome.Is(gm)) { return null; }
            Entity e = FormWar.EntityOf(FormPhen.Express(gm), gm, id, name);
            RarityReport r = Reports.RarityOf(gm, d, null);
            if (r != null && r.Valid) { e.Rarity = r.Name; }
            return e;
        }

        private static void Put(string key, Entity e)
        {
            lock (Gate) { if (_c.Count >= Cap) { _c.Clear(); } _c[key] = e; }
        }

        /// <summary>The species prices over this body (by id when the store has no server ledger).</summary>
        public static int OfferPrice(ArchiveStore s, string id)
        {
            // Without a server ledger the price is taken by id from the seed tables, never from a
            // stored genome.
            return s == null || !s.ServerLedger ? MarketRules.OfferPrice(id)
                                                : MarketRules.OfferPrice(Of(s, id));
        }
        public static int ExtractValue(ArchiveStore s, string id)
        {
            return s == null || !s.ServerLedger ? MarketRules.ExtractValue(id)
                                                : MarketRules.ExtractValue(Of(s, id));
        }
        public static int CuratorPrice(ArchiveStore s, string id)
        {
            return s == null || !s.ServerLedger ? MarketRules.CuratorPrice(id)
                                                : MarketRules.CuratorPrice(Of(s, id));
        }
        public static int ExtractPay(ArchiveStore s, string id)
        {
            return s == null || !s.ServerLedger ? MarketRules.ExtractPay(id)
                                                : MarketRules.ExtractPay(Of(s, id));
        }

        /// <summary>Drops the cached bodies.</summary>
        public static void Clear()
        {
            lock (Gate) { _c.Clear(); }
        }
    }
}
