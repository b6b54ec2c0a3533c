using UnityEngine;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;

namespace Buddies.Evolution.View
{
    // A strain's look: a pattern seed and a hue, both pure functions of the strain's
    // bytes, so a strain keeps its look for its whole life.
    public static class StrainLook
    {
        // the pattern seed, hashed from the signature, the traits and the route
        public static ulong Pattern(Strain g)
        {
            // The signature seeds the first round, the eight traits packed one byte each the
            // second, and the route the last; each byte is masked, so only its low 8 bits count.
            return LifeHash.Fin(LifeHash.Fin(LifeHash.Fin(
                0x6A09E667F3BCC909ul ^ (ulong)(g.Sig & 0xFFFF) * 0x9E3779B97F4A7C15ul)
                ^ ((ulong)(g.Rep & 0xFF) | (ulong)(g.Vir & 0xFF) << 8 | (ulong)(g.Trop & 0xFF) << 16
                   | (ulong)(g.Tox & 0xFF) << 24 | (ulong)(g.Shed & 0xFF) << 32 | (ulong)(g.Pers & 0xFF) << 40
                   | (ulong)(g.Warm & 0xFF) << 48 | (ulong)(g.Mut & 0xFF) << 56))
                ^ (ulong)(g.Route & 0xFF) << 8 ^ 0xA5A5A5ul);
        }

        // the hue in degrees: a base from the signature, drifted a little by some traits
        public static float HueDeg(Strain g)
        {
            uint sig = (uint)g.Sig;
            // The signature's top 11 of its low 16 bits pick a base of 0.0 to 359.9 degrees in
            // steps of 0.1; the low 5 bits add -46.5 to +46.5 in steps of 3.
            float pile = (LifeHash.Fin((ulong)((sig & 0xFFFF) >> 5) * 15485907386658061715ul + 1374496523ul) % 3600ul) * 0.1f
                         + ((sig & 0x1F) - 15.5f) * 3.0f;
            // Traits are shifted without masking, so any bits above a byte spill into the next
            // trait's place.
            ulong mix = LifeHash.Fin((ulong)(g.Rep | g.Vir << 8 | g.Tox << 16 | g.Shed << 24) ^ 2685821657736338717ul);
            // a drift of -12..+12 degrees
            float a = (float)(mix % 25ul) - 12f;
            // Mathf.Repeat wraps the sum into 0..360, so a base of 355 with a drift of +12 gives
            // 7.
            return Mathf.Repeat(pile + a, 360f);
        }

        public static Color Tint(Strain g)
        {
            return Color.HSVToRGB(HueDeg(g) / 360f, 0.62f, 0.98f);
        }

        // a strain written as hex; grey when it doesn't parse
        public static Color TintHex(string hex)
        {
            Strain g;
            // A string that fails to parse gets a fixed grey instead of any hue.
            if (!Strain.TryParse(hex, out g)) return new Color(0.55f, 0.60f, 0.66f, 1f);
            return Tint(g);
        }

        // a strain written as hex; -1 when it doesn't parse
        public static float HueHex(string hex)
        {
            Strain g;
            // -1 lies outside 0..360, so callers can tell a failed parse from any real hue.
            if (!Strain.TryParse(hex, out g)) return -1f;
            return HueDeg(g);
        }
    }
}
