using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Data;

/// <summary>
/// The show-only styled name -- the seam through which a
/// player-visible buddy name comes. The input name (EntityRow.Name) stays
/// canonical everywhere else.
///
/// <see cref="Shown"/> is the display face: short names (4 chars or
/// less) pass through verbatim; longer ones go through
/// <see cref="Buddies.Core.Pixels.Entity.FormatEntityName"/>.
/// <see cref="Upper"/> is the all-caps face of the same mixed name.
///
/// Memoized per (name, seed).
/// </summary>
public static class BuddyName
{
    /// <summary>
    /// Shared across threads; every read and write takes the lock on this dictionary.
    /// </summary>
    static readonly Dictionary<Key, Entry> _cache =
        new Dictionary<Key, Entry>(256);

    // backstop that stops the cache from growing without limit
    const int Cap = 4096;

    sealed class Entry { public string Mixed; public string Upper; }

    readonly struct Key : IEquatable<Key>
    {
        public readonly string Name, Seed;
        public Key(string name, string seed) { Name = name; Seed = seed; }
        public bool Equals(Key o) =>
            string.Equals(Name, o.Name) && string.Equals(Seed, o.Seed);
        public override bool Equals(object o) =>
            o is Key k && Equals(k);
        /// <summary>
        /// Mixes in only the seed's first char, so seeds that share a first char fall into the same
        /// bucket group, but Equals still tells them apart.
        /// </summary>
        public override int GetHashCode() =>
            (Name.GetHashCode() * 31)
                + (Seed != null && Seed.Length > 0 ? Seed[0] : 0);
    }

    static Entry Get(string name, string seed)
    {
        var k = new Key(name, seed);
        lock (_cache)
        {
            if (_cache.TryGetValue(k, out var e)) return e;
            // Clears everything when it reaches 4096 entries instead of evicting one; the next
            // lookups format again.
            if (_cache.Count >= Cap) _cache.Clear();
            // Formatting runs inside the lock, so concurrent lookups wait on it.
            e = new Entry { Mixed = Entity.FormatEntityName(name, seed) };
            _cache[k] = e;
            return e;
        }
    }

    /// <summary>The display face of a bare name -- short names verbatim,
    /// longer ones through the mix.</summary>
    public static string Shown(string name, string seed) =>
        string.IsNullOrEmpty(name) ? ""
        : name.Length <= 4 ? name
        : Get(name, seed).Mixed;

    /// <summary>ALL CAPS of the same mixed name, resolved before
    /// uppercasing.</summary>
    public static string Upper(string name, string seed)
    {
        if (string.IsNullOrEmpty(name)) return "";
        // Upper always mixes, even short names; the mix returns names of 4 chars or fewer
        // unchanged, so Upper("Zed") is Shown("Zed") uppercased.
        var e = Get(name, seed);
        // Filled lazily under the lock, so one uppercase string is made per entry and then reused.
        lock (_cache) return e.Upper ??= e.Mixed.ToUpperInvariant();
    }

    public static string Shown(Entity e) =>
        e is null ? "" : Shown(e.Name, e.SeedKey);
    public static string Upper(Entity e) =>
        e is null ? "" : Upper(e.Name, e.SeedKey);

    /// <summary>Entity ROW, keyed by its id.</summary>
    public static string Shown(EntityRow r) =>
        r == null ? "" : Shown(r.Name, r.Id);
    public static string Upper(EntityRow r) =>
        r == null ? "" : Upper(r.Name, r.Id);

    /// <summary>RIVAL DISPLAY FACE. A missing rival name gives the
    /// caller's fallback word. Rooms, survival tickets and names with a
    /// space carry an already-complete display line and pass through
    /// verbatim; any other name goes through <see cref="Shown(string, string)"/>.</summary>
    public static string Rival(BattleRow b, string none = "")
    {
        if (b == null || string.IsNullOrEmpty(b.RivalName)) return none;
        // A room, a survival ticket or a name with a space is already a full display line, so
        // mixing would garble it.
        if (b.Room > 0 || b.Mode == "survival" || b.RivalName.IndexOf(' ') >= 0)
            return b.RivalName;   // rooms / tickets: complete, verbatim
        // Uses the rival id as the seed.
        return Shown(b.RivalName, b.Rival);
    }
}
