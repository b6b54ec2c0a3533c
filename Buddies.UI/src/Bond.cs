/*
 * Asks a pluggable Source delegate for a seed's bond; missing input, results outside 0..1 and
 * thrown exceptions all become Unknown.
 */
using System;
namespace Buddies.UI
{
public static class Bond
{
    public const float Unknown = -1f;
    public static Func<string, float> Source;
    public static float Of(string seed)
    {
        if (Source == null || string.IsNullOrEmpty(seed)) return Unknown;
        try { var v = Source(seed); return v >= 0f && v <= 1f ? v : Unknown; } catch (Exception) { return Unknown; }
    }
    public static bool Known(float v) { return v >= 0f && v <= 1f; }
}
}
