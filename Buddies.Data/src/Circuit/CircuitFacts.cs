using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Market;

namespace Buddies.Data.Circuit
{
    /// <summary>The facts that decide whether an achievement goes off.</summary>
    public sealed class CircuitFacts
    {
        public int Wins, Battles, Archive, Bits, Claimed, SurvivalBest, SignalStreak, Packs, Caches, Donated, Trades;
        public int Decorated;
        public int Pieces;
        public int Limited;
        public readonly HashSet<string> Forms = new HashSet<string>();
        public readonly int[] RarityCount = new int[8];                // counts by rarity tier
        public readonly HashSet<string> Flags = new HashSet<string>();
        public bool TwinNames;
        public readonly Dictionary<string, int> Nums = new Dictionary<string, int>();
        public readonly HashSet<string> Owned = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> EarnedDoctrines = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, int> ServerRegistry;  // registry counts sent by the server
        readonly Dictionary<string, int> _reg = new Dictionary<string, int>(StringComparer.Ordinal);
        int _regStamp = -1; // cache stamp built from the owned/doctrine set sizes
        readonly HashSet<string> _regOwned = new HashSet<string>(StringComparer.Ordinal), _regDocs = new HashSet<string>(StringComparer.Ordinal);

        public int Num(string k) => Nums.TryGetValue(k, out var v) ? v : 0;
        /// <summary>
        /// Sums the counts at this tier and every higher tier, so a tier at or past 8 gives 0.
        /// </summary>
        public int AtLeast(int tier) { int n = 0; for (int i = tier; i < RarityCount.Length; i++) n += RarityCount[i]; return n; }

        public int WallFilled, WallTotal, WallPct, WallRelics;
        public bool WallAny, WallRelic, WallMinimalist, WallOneOfEach;
        /// <summary>
        /// False when WallTotal is 0, so an empty wall never counts as full.
        /// </summary>
        public bool WallFull => WallTotal > 0 && WallFilled >= WallTotal;

        // Registry counts: a server-sent count wins; otherwise the bundled catalog's
        // visible items of that kind are counted against owned items and earned doctrines.
        public int RegistryHave(string kind)
        {
            // A server count for the kind is returned as is and is never cached or checked against
            // Owned.
            if (ServerRegistry != null && ServerRegistry.TryGetValue(kind ?? "", out int sr)) return sr;
            // The stamp changes when either set's size changes, and the cache is also cleared
            // when either set's contents differ from the snapshot taken at the last clear.
            int stamp = Owned.Count * 1000 + EarnedDoctrines.Count;
            if (stamp != _regStamp || !_regOwned.SetEquals(Owned) || !_regDocs.SetEquals(EarnedDoctrines))
            {
                _reg.Clear(); _regStamp = stamp;
                _regOwned.Clear(); _regOwned.UnionWith(Owned);
                _regDocs.Clear(); _regDocs.UnionWith(EarnedDoctrines);
            }
            if (_reg.TryGetValue(kind ?? "", out int have)) return have;
            have = 0;
            // Hidden catalog items are never counted, even when owned.
            foreach (var c in Cosmetics.OfKind(kind)) if (!c.Hidden && (Owned.Contains(c.Id) || EarnedDoctrines.Contains(c.Id))) have++;
            _reg[kind ?? ""] = have;
            return have;
        }
    }

    /// <summary>An override for editor playtesting that fills a CircuitFacts' counts,
    /// rarity tiers, forms and registry counts directly.</summary>
    public sealed class FactsOverride
    {
        public int Wins, Battles, Archive, SurvivalBest, SignalStreak, Bits, Claimed, Packs, Caches, Donated, Trades, Pieces, Limited;
        public readonly int[] RarityCount = new int[8];
        public readonly List<string> Forms = new List<string>();
        public readonly Dictionary<string, int> Registry = new Dictionary<string, int>(StringComparer.Ordinal);
        public void ApplyTo(CircuitFacts f)
        {
            if (f == null) return;
            f.Wins = Wins; f.Battles = Battles; f.Archive = Archive; f.SurvivalBest = SurvivalBest;
            f.SignalStreak = SignalStreak; f.Bits = Bits; f.Claimed = Claimed; f.Packs = Packs; f.Caches = Caches;
            f.Donated = Donated; f.Trades = Trades; f.Pieces = Pieces; f.Limited = Limited;
            // Negative counts are clamped to 0, and tiers past this array's length are zeroed.
            for (int i = 0; i < f.RarityCount.Length; i++) f.RarityCount[i] = i < RarityCount.Length ? Math.Max(0, RarityCount[i]) : 0;
            f.Forms.Clear();
            // Null and empty forms are skipped. Duplicates merge in the set.
            foreach (string form in Forms) if (!string.IsNullOrEmpty(form)) f.Forms.Add(form);
            // Copies Registry, so later edits to the override do not reach the facts. Any present
            // key then beats the catalog count in RegistryHave.
            f.ServerRegistry = new Dictionary<string, int>(Registry, StringComparer.Ordinal);
        }
    }

    /// <summary>A commendation: its text, reward and the check that decides it.</summary>
    public sealed class Commendation
    {
        public string Id, Name, Desc, Unlock, Flag; public int Bits; public bool Novelty;
        public Func<CircuitFacts, bool> Check; public Func<CircuitFacts, int> Have; public int Need;
        public string WaitsFor;
    }
}
