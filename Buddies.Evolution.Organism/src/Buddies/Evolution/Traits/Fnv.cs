/*
 * Repeatable pseudo-random draws come from hashing "seed:name" with 32-bit FNV-1a and scaling the
 * hash into [0,1) in T01. TR, TI and TW build ranges, integers and weighted picks on that draw.
 */
using System;
using System.Globalization;

namespace Buddies.Evolution.Traits;

/// <summary>
/// Deterministic trait draws keyed off `seed:name` so each field rolls independently
/// and the same seed always rolls the same values. Hand-rolled FNV-1a; no library dependency.
/// </summary>
public static class Fnv
{
    private const uint Offset = 0x811C9DC5;
    private const uint Prime = 0x01000193;

    public static uint Fnv1a(string s)
    {
        var h = Offset;
        foreach (var ch in s)
        {
            h ^= ch;
            // The uint multiply wraps modulo 2^32, once per UTF-16 char.
            h *= Prime;
        }
        return h;
    }

    public static string Fnv1aHex8(string s) => Fnv1a(s).ToString("x8", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike Fnv1aHex8 there is no zero padding, so 0x0000abcd gives "abcd".
    /// </summary>
    public static string Fnv1aHexJs(string s) => Fnv1a(s).ToString("x", CultureInfo.InvariantCulture);

    public static double T01(string seed, string name) => Fnv1a(seed + ":" + name) / 4294967296.0;

    public static double TR(string seed, string name, double lo, double hi) => lo + T01(seed, name) * (hi - lo);

    /// <summary>
    /// The 1e-9 keeps the product below hi - lo + 1, so the result never passes hi; with lo 1 and
    /// hi 3, a draw near 1 floors to 2, giving 3.
    /// </summary>
    public static int TI(string seed, string name, int lo, int hi) =>
        lo + (int)Math.Floor(T01(seed, name) * (hi - lo + 1 - 1e-9));

    public static int TW(string seed, string name, double[] weights)
    {
        var roll = T01(seed, name);
        var total = 0.0;
        for (var i = 0; i < weights.Length; i++) total += weights[i];
        roll *= total;
        for (var i = 0; i < weights.Length; i++)
        {
            roll -= weights[i];
            if (roll <= 0) return i;
        }
        // Returns the last index when rounding leaves roll slightly above zero after every weight
        // is subtracted.
        return weights.Length - 1;
    }
}
