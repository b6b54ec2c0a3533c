namespace Buddies.Core.Pixels
{
    /// <summary>
    /// Mulberry32. State assignment coerces to uint32; values are
    /// identical to the JS original by construction of uint32 arithmetic.
    /// </summary>
    public sealed class Mulberry32
    {
        private uint _a;

        public Mulberry32(uint seed) { _a = seed; }

        public Mulberry32(double seed) { _a = JsMath.ToUint32(seed); }

        /// <summary>Current uint32 state.</summary>
        public uint State { get { return _a; } }

        /// <summary>Advance state and return next double in [0, 1).</summary>
        public double Next()
        {
            _a += 0x6D2B79F5u;
            uint t = _a;
            // t | 1 and t | 61 are odd multipliers; the sequence matches JS Mulberry32 because
            // Imul wraps mod 2^32.
            t = JsMath.Imul(t ^ (t >> 15), t | 1u);
            t ^= t + JsMath.Imul(t ^ (t >> 7), t | 61u);
            // Dividing by 2^32 maps the uint to [0, 1).
            return (t ^ (t >> 14)) / 4294967296.0;
        }
    }
}
