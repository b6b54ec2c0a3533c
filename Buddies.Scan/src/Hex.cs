/*
 * Color and number helpers for the scan phases: CSS-like color strings are parsed once into Unity
 * Colors and cached, with helpers to replace alpha, lighten, mix, build colors from HSL and print
 * a color back as hex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Buddies.Scan
{
    /// Tiny color + number helpers shared by all phases.
    public static class Hex
    {
        /// <summary>
        /// Memo of parsed colors keyed by the exact input string, including its whitespace; "#fff"
        /// and " #fff" are separate entries.
        /// </summary>
        private static readonly Dictionary<string, Color> _cache = new Dictionary<string, Color>(256);

        /// "#rrggbb" / "#rgb" / "#rrggbbaa" / "rgba(r,g,b,a)" / etc → Color.
        /// Results are memoized per exact string; empty input returns white, unknown input returns magenta.
        public static Color C(string s)
        {
            if (string.IsNullOrEmpty(s)) return Color.white;
            if (_cache.TryGetValue(s, out var hit)) return hit;
            var parsed = Parse(s);
            // The cache stops growing at 4096 entries; after that, new strings are still parsed,
            // just not stored.
            if (_cache.Count < 4096) _cache[s] = parsed;
            return parsed;
        }

        /// Return a copy of the color with alpha replaced.
        public static Color A(string s, float a) { var c = C(s); c.a = a; return c; }
        public static Color A(Color c, float a) { c.a = a; return c; }
        public static Color C(string s, float a) => A(s, a);

        /// Lighten by `amt` in 0..255 space (applied to r,g,b, capped at 255).
        public static Color Lighten(string s, float amt = 46f) => Lighten(C(s), amt);
        public static Color Lighten(Color c, float amt = 46f)
        {
            float d = amt / 255f;
            // Alpha is kept. Example: amt 46 adds about 0.18, so a channel of 0.9 caps at 1.
            return new Color(Mathf.Min(1, c.r + d), Mathf.Min(1, c.g + d), Mathf.Min(1, c.b + d), c.a);
        }

        /// Per-channel mix: a*(1-t) + b*t, t clamped into [0,1].
        public static Color Mix(Color a, Color b, float t) => Color.Lerp(a, b, Mathf.Clamp01(t));

        /// HSL → Color. h ∈ [0,360), s/l in [0,1], alpha default 1.
        public static Color Hsl(float h, float s, float l, float a = 1f)
        {
            // Wraps any hue into [0,1), negative ones included. Example: -30 becomes 330, then
            // about 0.917.
            h = ((h % 360f) + 360f) % 360f / 360f;
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            // Red, green and blue sample the hue a third apart. Example: Hsl(120, 1, 0.5) gives q
            // 1 and p 0, so green reads 1 and the other two 0.
            return new Color(Hue(p, q, h + 1f / 3f), Hue(p, q, h), Hue(p, q, h - 1f / 3f), a);
        }
        private static float Hue(float p, float q, float t)
        {
            // Shifts t back into [0,1] once, enough for the ±1/3 offsets Hsl adds.
            if (t < 0f) t += 1f;
            if (t > 1f) t -= 1f;
            if (t < 1f / 6f) return p + (q - p) * 6f * t;
            if (t < 0.5f) return q;
            if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
            return p;
        }

        public static string ToHex(Color c)
        {
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            // Alpha is not written; channels are rounded and clamped, so out-of-range colors still
            // give two digits each.
            return "#" + r.ToString("x2") + g.ToString("x2") + b.ToString("x2");
        }

        private static Color Parse(string s)
        {
            s = s.Trim();
            try
            {
                // A whitespace-only string trims to empty, so this index throws and the catch
                // returns magenta.
                if (s[0] == '#')
                {
                    string h = s.Substring(1);
                    // The short form doubles each digit, so "#abc" becomes "aabbcc". Lengths other
                    // than 3, 6 or 8 fall through to magenta.
                    if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
                    if (h.Length == 6 || h.Length == 8)
                    {
                        int r = int.Parse(h.Substring(0, 2), NumberStyles.HexNumber);
                        int g = int.Parse(h.Substring(2, 2), NumberStyles.HexNumber);
                        int b = int.Parse(h.Substring(4, 2), NumberStyles.HexNumber);
                        int a = h.Length == 8 ? int.Parse(h.Substring(6, 2), NumberStyles.HexNumber) : 255;
                        return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
                    }
                }
                else if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
                {
                    int open = s.IndexOf('('), close = s.LastIndexOf(')');
                    // Missing parentheses or fewer than three parts throw here or below and end in
                    // magenta.
                    var parts = s.Substring(open + 1, close - open - 1).Split(',');
                    float r = F(parts[0]) / 255f, g = F(parts[1]) / 255f, b = F(parts[2]) / 255f;
                    // The fourth part is read as alpha in 0..1 directly, while r, g and b are
                    // divided by 255. Example: rgba(255,0,0,0.5) gives (1,0,0,0.5).
                    float a = parts.Length > 3 ? F(parts[3]) : 1f;
                    return new Color(r, g, b, a);
                }
            }
            catch (Exception) { }
            return Color.magenta;
        }
        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" reads the same whatever the device's
        /// locale.
        /// </summary>
        private static float F(string x) => float.Parse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
