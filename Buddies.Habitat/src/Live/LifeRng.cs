using System;

namespace Buddies.Habitat.Live
{
    // LifeRand — splitmix64. Deterministic, GC-free, good avalanche from a cheap seed.
    struct LifeRng
    {
        ulong _s;
        /// <summary>
        /// Any seed is valid, including 0, because the state is advanced before mixing.
        /// </summary>
        public LifeRng(ulong seed) { _s = seed; }
        public ulong Next()
        {
            ulong z = _s += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
        /// <summary>Uniform 0..1, 24-bit to keep it inside the mantissa exactly.</summary>
        public float F() { return (float)(Next() >> 40) * (1f / (1 << 24)); }
        public float R(float a, float b) { return a + (b - a) * F(); }
        /// <summary>0..n-1, taken from the high bits.</summary>
        public int I(int n) { return n <= 1 ? 0 : (int)((Next() >> 33) % (ulong)n); }
        /// <summary>A coin: -1 or 1.</summary>
        public float Sign() { return (Next() & 1UL) != 0 ? -1f : 1f; }
    }
}
