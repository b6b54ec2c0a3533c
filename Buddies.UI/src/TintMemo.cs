using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Buddies.UI
{
    /// <summary>
    /// Memoises rich-text tinting per (string instance, palette instance).
    ///
    /// Keyed by reference, so only the same string instance hits the cache; any other string is a
    /// miss, and a miss is the tint itself. The cache is cleared when the palette changes, so
    /// colours derived for one palette are never served for another, and when it holds more than
    /// 600 entries.
    /// </summary>
    public sealed class TintMemo
    {
        /// <summary>How many results have been computed and stored.</summary>
        public int Made;

        private sealed class RefEq : IEqualityComparer<string>
        {
            /// <summary>
            /// Identity, not content: two equal strings built separately are separate entries. This
            /// keeps lookups cheap for strings that are reused.
            /// </summary>
            public bool Equals(string a, string b) => ReferenceEquals(a, b);
            public int GetHashCode(string s) => RuntimeHelpers.GetHashCode(s);
        }

        private readonly Dictionary<string, string> _ink = new Dictionary<string, string>(new RefEq());
        private readonly Dictionary<string, string> _dim = new Dictionary<string, string>(new RefEq());
        private Palette _for;

        private void Check(Palette P)
        {
            // The whole cache is dropped once the count passes 600, instead of evicting entries
            // one at a time; the 601st miss starts it afresh.
            if (!ReferenceEquals(P, _for) || _ink.Count + _dim.Count > 600)
            { _ink.Clear(); _dim.Clear(); _for = P; }
        }

        /// <summary>Tints.Ink's output, memoised.</summary>
        public string Ink(string s, Palette P)
        {
            // Null and empty strings bypass the cache, since a null dictionary key would throw.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            Check(P); string r;
            if (_ink.TryGetValue(s, out r)) return r;
            r = Tints.Ink(s, P);
            _ink[s] = r; Made++;
            return r;
        }

        /// <summary>Tints.Dim's output, memoised.</summary>
        public string Dim(string s, Palette P)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            Check(P); string r;
            if (_dim.TryGetValue(s, out r)) return r;
            r = Tints.Dim(s, P);
            _dim[s] = r; Made++;
            return r;
        }
    }
}
