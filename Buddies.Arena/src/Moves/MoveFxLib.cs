using System;
using System.Collections.Generic;
using Buddies.Arena.Fx;

namespace Buddies.Arena.Moves
{
    /// <summary>Move identity → FX class. Add an embodiment = one registration here.
    /// Unregistered identities fall back to <see cref="GenericFx"/>, driven by Element + Delivery + Power.</summary>
    public static class MoveFxLib
    {
        private static readonly Dictionary<string, Func<MoveFx>> _f = new Dictionary<string, Func<MoveFx>>();
        private static bool _reg;

        /// <summary>
        /// A later registration for the same identity replaces the earlier one.
        /// </summary>
        public static void Register(string identity, Func<MoveFx> make) => _f[identity] = make;
        public static bool Has(string identity) => _f.ContainsKey(identity);

        public static MoveFx Create(string identity)
        {
            EnsureRegistered();
            // A null identity is looked up as an empty key and falls back to GenericFx when
            // unregistered.
            return _f.TryGetValue(identity ?? "", out var f) ? f() : new GenericFx();
        }

        /// <summary>Registers the known identities once. A missing key is quiet — GenericFx is used instead.</summary>
        private static void EnsureRegistered()
        {
            if (_reg) return;
            // Set before RegisterAll so a call back into Create during registration does not
            // recurse.
            _reg = true;
            Identities.RegisterAll();
        }
    }
}
