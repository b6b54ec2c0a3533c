using System;

#nullable enable
namespace Buddies.Body.Kit
{
    /// <summary>The small hashes the acting kit keys its dice with: FNV-1a over a string's
    /// characters and the MurmurHash3 finaliser.</summary>
    public static class SparkRand
    {
        public static uint Fnv(uint h, string s) { foreach (char c in s) { h ^= c; h *= 16777619u; } return h; }

        public static uint Fmix(uint h)
        {
            h ^= h >> 16; h *= 0x85EBCA6Bu;
            h ^= h >> 13; h *= 0xC2B2AE35u;
            h ^= h >> 16; return h;
        }
    }

    /// <summary>
    /// One creature's acting temper, read off its seed: how fast it acts (Tempo), how far it
    /// goes (Expressive), and five leanings in 0..1 that actors weigh their choices with.
    /// The same seed always gives the same temper.
    /// </summary>
    public sealed class Temperament
    {
        public uint Seed;
        public float Tempo = 1f, Expressive = 1f;
        public float Bold, Shy, Giggly, Dramatic, Calm;

        /// <summary>The seed's temper; <paramref name="traitTempo"/> is the body's own pace
        /// (1 is an average pace; zero, negative or NaN counts as 1).</summary>
        public static Temperament Of(string seed, double traitTempo)
        {
            uint h = SparkRand.Fmix(SparkRand.Fnv(0x811C9DC5u, "temper:" + (seed ?? "")));
            if (h == 0u) h = 0x6D2B79F5u;
            uint s = h;
            double pace = traitTempo > 0d ? traitTempo : 1d;
            var t = new Temperament { Seed = h };
            // The draws run in a fixed order, one per field.
            t.Tempo = (float)Math.Max(0.6, Math.Min(1.6, pace * (0.9 + 0.2 * U(ref s))));
            t.Expressive = 0.75f + 0.5f * U(ref s);
            t.Bold = U(ref s); t.Shy = U(ref s); t.Giggly = U(ref s);
            t.Dramatic = U(ref s); t.Calm = U(ref s);
            // Shy and bold pull against each other, as calm and dramatic do.
            t.Shy *= 1f - 0.5f * t.Bold;
            t.Calm *= 1f - 0.5f * t.Dramatic;
            return t;
        }

        /// <summary>A copy leaning the way a fighter's personality says (AGGRESSIVE, DEFENSIVE,
        /// TACTICAL; anything else, BALANCED included, leaves it as it is).</summary>
        public Temperament WithPersonality(string personality)
        {
            var t = (Temperament)MemberwiseClone();
            switch ((personality ?? "").ToUpperInvariant())
            {
                case "AGGRESSIVE": t.Bold = Lift(t.Bold); t.Shy *= 0.5f; t.Expressive *= 1.1f; break;
                case "DEFENSIVE": t.Shy = Lift(t.Shy); t.Bold *= 0.5f; t.Calm = Lift(t.Calm); break;
                case "TACTICAL": t.Calm = Lift(t.Calm); t.Dramatic *= 0.5f; break;
            }
            return t;
        }

        static float Lift(float x) { return x + (1f - x) * 0.5f; }

        static float U(ref uint s) { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (s >> 8) * (1f / 16777216f); }
    }

    /// <summary>
    /// An actor's dice. <see cref="Next"/> rolls one variant of a group by its weights and, with
    /// more than one variant to choose from, never hands back the one the same group got last
    /// time. It remembers the last pick of up to <c>slots</c> groups (a group id folds into a
    /// slot). A fixed seed replays the same sequence.
    /// </summary>
    public sealed class VarPick
    {
        uint _s;
        readonly int[] _last;

        public VarPick(uint seed, int slots)
        {
            _s = seed != 0u ? seed : 0x9E3779B9u;
            _last = new int[Math.Max(1, slots)];
            for (int i = 0; i < _last.Length; i++) _last[i] = -1;
        }

        /// <summary>A value in [0, 1).</summary>
        public float Value01() { _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5; return (_s >> 8) * (1f / 16777216f); }

        /// <summary>True with probability p.</summary>
        public bool Chance(float p) { return Value01() < p; }

        /// <summary>A value in [-a, a).</summary>
        public float Jitter(float a) { return (Value01() * 2f - 1f) * a; }

        /// <summary>
        /// One of <paramref name="n"/> variants of group <paramref name="group"/>, by
        /// <paramref name="weights"/> (null: all equal; a weight that is NaN or not above 0 is
        /// never picked), or -1 when none can be. <paramref name="key"/> is mixed into the roll.
        /// The temper is the actor's; its taste is already in the weights it passes.
        /// </summary>
        public int Next(int group, int n, Temperament? t, float[]? weights, int key = 0)
        {
            if (n <= 0) return -1;
            int slot = (int)((uint)group % (uint)_last.Length);
            int last = _last[slot];
            float total = 0f, others = 0f;
            for (int i = 0; i < n; i++)
            {
                float w = W(weights, i);
                total += w;
                if (i != last) others += w;
            }
            if (!(total > 0f)) return -1;
            // The repeat is left out only while another variant can be picked.
            bool skip = last >= 0 && last < n && others > 0f;
            float span = skip ? others : total;
            uint r = SparkRand.Fmix(unchecked((uint)(Value01() * 16777216f) ^ ((uint)key * 0x9E3779B9u)));
            float u = (r >> 8) * (1f / 16777216f) * span;
            int pick = -1;
            for (int i = 0; i < n; i++)
            {
                if (skip && i == last) continue;
                float w = W(weights, i);
                if (!(w > 0f)) continue;
                pick = i;
                if (u < w) break;
                u -= w;
            }
            _last[slot] = pick;
            return pick;
        }

        static float W(float[]? weights, int i)
        {
            if (weights == null) return 1f;
            if (i >= weights.Length) return 0f;
            float w = weights[i];
            return w > 0f && !float.IsInfinity(w) ? w : 0f;
        }
    }
}
