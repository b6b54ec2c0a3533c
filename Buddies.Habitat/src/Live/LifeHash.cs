namespace Buddies.Habitat.Live
{
    // LifeHash — the one hash every liveness presentation derives from, so an agent's life is
    // a pure function of what it is: FNV-1a over the case-folded id, finished with the
    // splitmix64 mixer; pairs are combined independent of their order.
    static class LifeHash
    {
        const string HEXU = "0123456789abcdef";
        public static ulong Fin(ulong z)
        {
            z ^= z >> 30; z *= 0xBF58476D1CE4E5B9UL;
            z ^= z >> 27; z *= 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public static ulong Of(string s)
        {
            ulong h = 0xCBF29CE484222325UL;
            if (s != null) for (int i = 0; i < s.Length; i++)
            {
                // Only ASCII letters are folded, so ids differing in ASCII case hash the same, but
                // other letters do not.
                char c = s[i]; if (c >= 'A' && c <= 'Z') c = (char)(c + 32);   // ASCII case fold
                h ^= c; h *= 0x100000001B3UL;
            }
            // A null or empty string still goes through the mixer with a fixed salt.
            return Fin(h ^ 5903417615417865377UL);
        }

        /// <summary>Order-free combiner. a+b would bleed: ("ab","c") equals ("a","bc") and
        /// two pairs would then share a sigil — or worse, a palette.</summary>
        public static ulong Pair(string a, string b)
        {
            // Sorting the two ids ordinally first makes Pair(a,b) equal Pair(b,a). The rotate
            // keeps y from cancelling x.
            bool swap = string.CompareOrdinal(a ?? "", b ?? "") > 0;
            ulong x = Of(swap ? b : a), y = Of(swap ? a : b);
            return Fin(x * 0x9E3779B97F4A7C15UL ^ ((y << 23) | (y >> 41)) ^ 0xC2B2AE3D27D4EB4FUL);
        }

        /// <summary>
        /// This gives a stable 0..1 value per index i from hash h, and does not use up any LifeRng
        /// state.
        /// </summary>
        public static float H01(ulong h, int i) { return (float)(Fin(h ^ (unchecked((uint)i) * 15485907386658061715UL)) >> 40) * (1f / (1 << 24)); }

        /// <summary>64 base-16 digits: each hex character of the id keeps its own digit;
        /// any other character, and every position past the id's end, takes a digit from
        /// the id's hash.</summary>
        public static byte[] Digits(string seed)
        {
            var d = new byte[64];
            ulong h = Of(seed);
            for (int i = 0; i < 64; i++)
            {
                int v = -1;
                if (seed != null && i < seed.Length)
                {
                    char c = seed[i];
                    if (c >= '0' && c <= '9') v = c - '0';
                    else if (c >= 'a' && c <= 'f') v = c - 'a' + 10;
                    else if (c >= 'A' && c <= 'F') v = c - 'A' + 10;
                }
                // The & 15 keeps the digit in range if H01 rounds to 1.0.
                if (v < 0) v = (int)(H01(h, i) * 16f) & 15;
                d[i] = (byte)v;
            }
            return d;
        }

        /// <summary>64 hex digits derived from both ids.</summary>
        public static string Mix(string a, string b)
        {
            var s = new char[64];
            // Here the order matters: Mix(a,b) differs from Mix(b,a), unlike Pair.
            ulong h = Fin(Of(a) * 31UL + Of(b) + 2270897969802886507UL);
            for (int i = 0; i < 64; i++) s[i] = HEXU[(int)(H01(h, i) * 16f) & 15];
            return new string(s);
        }
    }
}
