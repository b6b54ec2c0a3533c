using System;
using System.Collections.Generic;

#nullable enable
namespace Buddies.Body.Kit
{
    /// <summary>
    /// Every face target in the library by name. Targets only, never clips.
    /// </summary>
    public static class FaceRegistry
    {
        /// <summary>
        /// The single registration entry point: the target's id becomes the index it lands at.
        /// A second registration of the same name, or of a target that already has an id, throws.
        /// </summary>
        public static FaceTarget Register(FaceTarget t)
        {
            if (t == null) throw new ArgumentNullException(nameof(t));

            // No duplicate names: overwriting would orphan whoever registered first.
            if (_byName.ContainsKey(t.Name))
                throw new InvalidOperationException("FaceRegistry: the face '" + t.Name + "' is already registered");
            // A target carries its id, so one object registered under two registries or twice
            // would break the id-to-index match.
            if (t.Id >= 0)
                throw new InvalidOperationException("FaceRegistry: the face '" + t.Name + "' is already registered as id " + t.Id);

            // The id is set before the list add so it equals the index the target lands at.
            t.Id = _all.Count;
            _byName[t.Name] = t.Id;
            _all.Add(t);
            return t;
        }

        /// <summary>Convenience register: build and register in one call. A duplicate name throws.</summary>
        public static FaceTarget Register(string name, params (A ch, float v)[] pairs)
            => Register(FaceTarget.Of(name, pairs));

        /// <summary>The face a name means, or null when none does.</summary>
        public static FaceTarget? Get(string name)
            => name != null && _byName.TryGetValue(name, out int id) ? _all[id] : null;

        /// <summary>
        /// The face a caller must find. An unknown name here is a wiring fault, so
        /// it says which one instead of handing back a null to trip over later.
        /// </summary>
        public static FaceTarget Must(string name)
            => Get(name) ?? throw new System.Collections.Generic.KeyNotFoundException(
                "FaceRegistry: no face '" + name + "' (is its library loaded?)");

        /// <summary>The face's registry id, or <c>-1</c> when the face is unknown.</summary>
        public static int IdOf(string name)
            => name != null && _byName.TryGetValue(name, out int id) ? id : -1;

        /// <summary>The face by registry id, or null when out of range.</summary>
        public static FaceTarget? Get(int id)
            => id < 0 || id >= _all.Count ? null : _all[id];

        /// <summary>How many faces are registered.</summary>
        public static int Count => _all.Count;

        /// <summary>
        /// Every face in the registry, in registration order: a snapshot.
        /// </summary>
        public static FaceTarget[] All() => _all.ToArray();

        private static readonly List<FaceTarget> _all = new List<FaceTarget>();
        /// <summary>
        /// Ordinal comparison: names are case sensitive and independent of culture.
        /// </summary>
        private static readonly Dictionary<string, int> _byName =
            new Dictionary<string, int>(StringComparer.Ordinal);
    }
}
