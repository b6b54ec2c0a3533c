using System;
using System.Collections.Generic;

#nullable enable
namespace Buddies.Body.Kit
{
    /// <summary>
    /// A named acting group: a set of clip variants with per-variant dice weights. When asked,
    /// <see cref="Pick"/> rolls once through a <see cref="VarPick"/> and hands back a variant,
    /// or null when nothing is picked.
    /// </summary>
    public sealed class ActGroup
    {
        /// <summary>Registry id: a dense 0..n index in registration order.</summary>
        public readonly int Id;
        public readonly string Name;
        public readonly ActClip[] Variants;
        /// <summary>Per-clip dice weight, parallel to <see cref="Variants"/>; 1 each by default.</summary>
        public readonly float[] Weights;
        /// <summary>Key mixed into the roll, folded from this group's name rather than its
        /// registration index so adding a new group later can't retune the others.</summary>
        public readonly int Key;
        /// <summary>
        /// Callers are <see cref="ActRegistry.Register(string, float[], ActClip[])"/> alone; the constructor
        /// stays internal so no second registration path can bypass its validation.
        /// </summary>
        internal ActGroup(int id, string name, ActClip[] variants)
        {
            Id = id; Name = name; Variants = variants;
            Weights = new float[variants.Length];
            for (int i = 0; i < Weights.Length; i++) Weights[i] = 1f;
            // The name is hashed and masked to 31 bits, so Key is never negative and the same name
            // always gets the same key.
            Key = (int)SparkRand.Fmix(SparkRand.Fnv(0x811C9DC5u, name)) & 0x7FFFFFFF;
        }

        /// <summary>How many clips are in this group.</summary>
        public int Count => Variants.Length;

        /// <summary>One roll for this group with its own weights: a variant, or null when
        /// <paramref name="pick"/> picks none.</summary>
        public ActClip? Pick(VarPick pick, Temperament t)
        {
            // A negative index from Next means no variant was chosen, and Pick returns null for
            // it.
            int idx = pick.Next(Id, Variants.Length, t, Weights, Key);
            return idx < 0 ? null : Variants[idx];
        }

        /// <summary>Same as <c>Pick(pick, t)</c> but with an explicit weights array.</summary>
        public ActClip? Pick(VarPick pick, Temperament t, float[] weights)
        {
            int idx = pick.Next(Id, Variants.Length, t, weights, Key);
            return idx < 0 ? null : Variants[idx];
        }
    }

    /// <summary>
    /// Every acting group, by name, in registration order. A name resolves to a group only
    /// through this registry.
    /// </summary>
    public static class ActRegistry
    {
        /// <summary>Register a group of clips with default weights (all 1).</summary>
        public static ActGroup Register(string name, params ActClip[] variants)
            => Register(name, null, variants);

        /// <summary>Like <c>Register(name, params ActClip[] variants)</c>, with per-clip dice weights
        /// aligned to <paramref name="variants"/>.
        /// <paramref name="weights"/> may be <c>null</c> for the default (all 1).</summary>
        public static ActGroup Register(string name, float[]? weights, params ActClip[] variants)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("ActRegistry: a group needs a name");
            if (variants == null || variants.Length == 0)
                throw new ArgumentException("ActRegistry: group '" + name + "' has no variants");
            for (int i = 0; i < variants.Length; i++)
            {
                if (variants[i] == null)
                    throw new ArgumentException("ActRegistry: group '" + name + "' variant " + i + " is null");
            }
            if (weights != null)
            {
                if (weights.Length != variants.Length)
                    throw new ArgumentException("ActRegistry: group '" + name + "' has " + weights.Length
                        + " weights for " + variants.Length + " variants");
                for (int i = 0; i < weights.Length; i++)
                {
                    if (float.IsNaN(weights[i]) || float.IsInfinity(weights[i]) || weights[i] < 0f)
                        throw new ArgumentException("ActRegistry: group '" + name + "' weight " + i
                            + " is not a finite value >= 0");
                }
            }
            // The duplicate check comes after validation, so a bad group throws ArgumentException
            // even if its name is taken.
            if (_byName.ContainsKey(name))
                throw new InvalidOperationException("ActRegistry: the group '" + name + "' is already registered");
            // The id is the current count, taken before the add, which keeps ids dense and equal
            // to the list index.
            var g = new ActGroup(_all.Count, name, (ActClip[])variants.Clone());
            // Weights were checked to match variants in length, so this copy fills every slot.
            if (weights != null) Array.Copy(weights, g.Weights, weights.Length);
            // The name map is written before the list add; both must change together or Get(name)
            // would index past the end.
            _byName[name] = g.Id;
            _all.Add(g);
            return g;
        }

        /// <summary>The named group, or null when none is registered under that name.</summary>
        public static ActGroup? Get(string name)
            => name != null && _byName.TryGetValue(name, out int id) ? _all[id] : null;

        /// <summary>The named group; a missing name is a loud wiring fault, not a miss.</summary>
        public static ActGroup Must(string name)
            => Get(name) ?? throw new KeyNotFoundException("ActRegistry: no acting group '" + name + "' (is its library loaded?)");

        /// <summary>The group's dense id, or <c>-1</c> when it isn't registered.</summary>
        public static int IdOf(string name)
            => name != null && _byName.TryGetValue(name, out int id) ? id : -1;

        /// <summary>Group by dense id (<c>0 .. Count-1</c>), or null when out of range.</summary>
        public static ActGroup? Get(int id)
            => id < 0 || id >= _all.Count ? null : _all[id];

        /// <summary>Registered group count.</summary>
        public static int Count => _all.Count;

        /// <summary>Every group in registration order (a snapshot).</summary>
        public static ActGroup[] All() => _all.ToArray();

        /// <summary>
        /// Add group names, or name prefixes ending in <c>*</c>, to the allow list read by
        /// <see cref="BigAllowed"/>. Null and empty entries and ones already listed are skipped.
        /// </summary>
        public static void AllowBig(params string[] groups)
        {
            if (groups == null) return;
            for (int i = 0; i < groups.Length; i++)
            {
                if (!string.IsNullOrEmpty(groups[i]) && !_bigAllow.Contains(groups[i]))
                    _bigAllow.Add(groups[i]);
            }
        }

        /// <summary>
        /// Does any allowed entry - an exact group name or a prefix pattern - match
        /// <paramref name="group"/>?
        /// </summary>
        public static bool BigAllowed(string group)
        {
            if (group == null) return false;
            for (int i = 0; i < _bigAllow.Count; i++)
            {
                string entry = _bigAllow[i];
                // AllowBig never adds an empty entry, so reading the last character is always in
                // range.
                if (entry[entry.Length - 1] == '*')
                {
                    // A trailing star matches every name that starts with the rest of the entry;
                    // a bare star matches everything.
                    if (group.Length >= entry.Length - 1
                        && string.CompareOrdinal(group, 0, entry, 0, entry.Length - 1) == 0) return true;
                }
                else if (string.Equals(group, entry, System.StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Every allowed entry in the order it was added.</summary>
        public static string[] BigAllowList() => _bigAllow.ToArray();

        private static readonly List<ActGroup> _all = new List<ActGroup>();
        private static readonly Dictionary<string, int> _byName = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> _bigAllow = new List<string>();
    }
}
