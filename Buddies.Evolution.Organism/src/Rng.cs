/*
 * Deterministic random and hash helpers keyed by uint state or by a hex key. Mulberry32 steps a
 * 32-bit state and gives a double in [0,1) or a raw uint. StreamNext and StreamInt copy a caller's
 * state into it, draw once, and write the advanced state back, so a seed always replays the same
 * sequence. SeedInt normalises its key with NormHex before hashing nibbles. The ToUint32
 * conversion wraps doubles to 32 bits as JS does, and NodeNoiseHash applies it after each
 * multiply.
 */
using System;
using System.Globalization;
using System.Text;
using Buddies.Evolution.Traits;

namespace Buddies.Evolution.Organism;

/// <summary>The stock generator: 32-bit state, double out in [0,1).</summary>
public struct Mulberry32
{
    public uint State;
    public Mulberry32(uint seed) { State = seed; }

    public double Next()
    {
        // The state moves by a fixed constant before mixing; NextU32 repeats this exact step, so
        // both advance the state the same way.
        uint t = State + 0x6D2B79F5;
        State = t;
        t = unchecked((uint)((t ^ (t >> 15)) * (t | 1)));
        t ^= unchecked((uint)(t + unchecked((uint)((t ^ (t >> 7)) * (t | 61)))));
        // Dividing by 2^32 keeps the result below 1, since the largest output 4294967295 gives
        // 4294967295/4294967296.
        return (t ^ (t >> 14)) / 4294967296.0;
    }

    public int NextInt(int lo, int hi)
    {
        // Both bounds are inclusive: with lo=1 and hi=6, Floor(Next()*6) is 0..5, giving 1..6.
        return lo + (int)System.Math.Floor(Next() * (hi - lo + 1));
    }

    /// <summary>Raw uint32 draw — advances the state as one Next() does.</summary>
    public uint NextU32()
    {
        uint t = State + 0x6D2B79F5;
        State = t;
        t = unchecked((uint)((t ^ (t >> 15)) * (t | 1)));
        t ^= unchecked((uint)(t + unchecked((uint)((t ^ (t >> 7)) * (t | 61)))));
        return t ^ (t >> 14);
    }
}

public static class Rng
{
    public const uint FnvOffset = 2166136261u;
    public const uint FnvPrime = 16777619u;

    /// <summary>Lower-cased key normalised to exactly 64 hex characters
    /// (padded with '0' or truncated; non-hex characters become '0').</summary>
    public static string NormHex(string key)
    {
        var sb = new StringBuilder(64);
        string kl = key == null ? "" : key.ToLowerInvariant();
        // The result always has 64 characters: "AB" becomes "ab" followed by 62 zeros, and
        // characters past 64 are dropped.
        for (int i = 0; i < 64; i++)
        {
            char c = i < kl.Length ? kl[i] : '0';
            bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            sb.Append(hex ? c : '0');
        }
        return sb.ToString();
    }

    public static int HexVal(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        return 0;
    }

    public static int Nib(string normHex, int i) { return HexVal(normHex[i % 64]); }

    /// <summary>A 32-bit string hash over up to eight nibbles of the
    /// normalised key, starting at offset.</summary>
    public static uint SeedInt(string hex, int offset)
    {
        string h = NormHex(hex);
        int v = 0;
        // Each step is v*31 plus a nibble (v<<5 minus v). The loop stops at index 63, so an offset
        // past 56 hashes fewer nibbles and an offset of 64 or more returns 0.
        for (int i = offset; i < offset + 8 && i < 64; i++)
            v = unchecked(v << 5) - v + HexVal(h[i]);
        return unchecked((uint)v);
    }

    /// <summary>One draw from a generator whose state lives in the caller.</summary>
    public static double StreamNext(ref uint state)
    {
        var g = new Mulberry32(state);
        double v = g.Next();
        // Writing the struct's state back is what advances the caller's stream.
        state = g.State;
        return v;
    }

    public static int StreamInt(ref uint state, int lo, int hi)
    {
        var g = new Mulberry32(state);
        int v = g.NextInt(lo, hi);
        state = g.State;
        return v;
    }

    /// <summary>32-bit FNV-1a over the string's UTF-16 code units.</summary>
    public static uint Fnv1a(string s)
    {
        uint h = FnvOffset;
        for (int i = 0; i < s.Length; i++)
            h = unchecked((h ^ s[i]) * FnvPrime);
        return h;
    }

    public static string Fnv1aHex(string s)
    {
        return Fnv1a(s).ToString("x8", CultureInfo.InvariantCulture);
    }

    public static uint Fmix32(uint v)
    {
        v ^= v >> 16;
        v = unchecked(v * 2246822507u);
        v ^= v >> 13;
        v = unchecked(v * 3266489909u);
        v ^= v >> 16;
        return v;
    }

    // ---- JS ToUint32 / ToInt32 helpers ------------------------------------

    public static uint ToUint32(double d)
    {
        // Values in long range truncate toward zero and keep the low 32 bits, so -1.0 becomes
        // 4294967295. NaN fails both comparisons and falls through.
        if (d > -9.0e18 && d < 9.0e18) return unchecked((uint)(long)d);
        if (double.IsNaN(d) || double.IsInfinity(d)) return 0;
        d = System.Math.Truncate(d);
        // Beyond long range, the value is reduced modulo 2^32 in floating point, and the two
        // corrections keep m in [0, 2^32).
        double m = d - System.Math.Floor(d / 4294967296.0) * 4294967296.0;
        if (m < 0) m += 4294967296.0;
        if (m >= 4294967296.0) m -= 4294967296.0;
        return unchecked((uint)m);
    }
    public static int ToInt32(double d) { return unchecked((int)ToUint32(d)); }

    public static uint NodeNoiseHash(double t, double idx, double salt)
    {
        double ht = t * 2654435761.0;
        double hi = idx * 40503.0;
        return ToUint32(ToUint32(ToUint32(ht + hi + salt) * 2246822519.0) * 3266489917.0);
    }
}
