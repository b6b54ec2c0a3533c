using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;

namespace Buddies.Cards.Consoles
{
    /// <summary>
    /// A strain's look: a pattern seed and a hue, both hashed from its traits, so the same
    /// strain always gets the same dot.
    /// </summary>
    public static class StrainLook
    {
        /// <summary>Pattern seed from the signature, the eight trait bytes and the route.</summary>
        public static ulong Pattern(Strain g)
        {
            // Only the low 16 bits of Sig take part, so two signatures that differ only above bit
            // 15 hash the same.
            ulong sig = LifeHash.Fin(7640891576956012809ul ^ (ulong)(g.Sig & 65535) * 11400714819323198485ul);
            ulong traits = (ulong)(g.Rep & 255) | (ulong)(g.Vir & 255) << 8 | (ulong)(g.Trop & 255) << 16
                | (ulong)(g.Tox & 255) << 24 | (ulong)(g.Shed & 255) << 32 | (ulong)(g.Pers & 255) << 40
                | (ulong)(g.Warm & 255) << 48 | (ulong)(g.Mut & 255) << 56;
            // Route is shifted into its own byte and hashed after the traits, so the same traits
            // with a different route give a different seed.
            return LifeHash.Fin(LifeHash.Fin(sig ^ traits) ^ (ulong)(g.Route & 255) << 8 ^ 10855845ul);
        }

        /// <summary>Hue in degrees: the signature picks the spot on the wheel, four traits nudge it
        /// by up to twelve degrees either way.</summary>
        public static float HueDeg(Strain g)
        {
            // The top 11 bits of the signature pick a spot on the wheel in 0.1° steps. The low 5
            // bits then shift it by up to ±46.5° at 3° a step, so neighbouring signatures still
            // differ.
            float hue = (float)(LifeHash.Fin((ulong)((g.Sig & 65535) >> 5) * 15485907386658061715ul + 1374496523ul) % 3600ul) * 0.1f
                + ((g.Sig & 31) - 15.5f) * 3f;
            ulong jitter = LifeHash.Fin((ulong)(g.Rep | g.Vir << 8 | g.Tox << 16 | g.Shed << 24) ^ 2685821657736338717ul);
            // jitter % 25 - 12 gives an offset from -12 to +12 degrees. Repeat wraps the sum back
            // into the range 0 to 360.
            return Mathf.Repeat(hue + ((float)(jitter % 25ul) - 12f), 360f);
        }

        public static Color Tint(Strain g)
        {
            return Color.HSVToRGB(HueDeg(g) / 360f, 0.62f, 0.98f);
        }

        /// <summary>The strain's tint, or a neutral grey when the hex won't parse.</summary>
        public static Color TintHex(string hex)
        {
            Strain g = default;
            // The grey fallback is not a hue, so callers cannot mistake it for a strain.
            if (!Strain.TryParse(hex, out g)) return new Color(0.55f, 0.6f, 0.66f, 1f);
            return Tint(g);
        }

        /// <summary>The strain's hue, or <c>-1</c> when the hex won't parse.</summary>
        public static float HueHex(string hex)
        {
            Strain g = default;
            if (!Strain.TryParse(hex, out g)) return -1f;
            return HueDeg(g);
        }
    }
}
