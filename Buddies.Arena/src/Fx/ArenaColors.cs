/*
 * Holds the arena's colours: eight element palettes that can be swapped at runtime, plus fixed
 * catalyst, status and outcome tints, all built from 0xRRGGBB integers by Hex. Apply overwrites
 * the live palette array from a tune's recipes, or restores the defaults. The element properties
 * and Of then read that live array by fixed index, so callers see whichever palettes Apply last
 * installed. Catalyst and Status map known names to tints and fall back to a default tint for
 * anything else.
 */
namespace Buddies.Arena.Fx
{
    using System;
    using UnityEngine;

    /// <summary>A particle's colours — one core, one main, one deep.</summary>
    public struct Pal
    {
        /// <summary>
        /// Core, Main and Deep are plain Color values, so a Pal read out of the palette array is
        /// its own copy and is not changed when the array is later rewritten.
        /// </summary>
        public Color Core, Main, Deep;

        public Pal(int core, int main, int deep)
        {
            // Each int is expanded at full alpha; only its low 24 bits matter.
            Core = ArenaColors.Hex(core, 1f);
            Main = ArenaColors.Hex(main, 1f);
            Deep = ArenaColors.Hex(deep, 1f);
        }
    }

    /// <summary>The element palettes and the catalyst and status colours, one place.</summary>
    public static class ArenaColors
    {
        /// <summary>An opaque-by-default colour from a 0xRRGGBB value.</summary>
        public static Color Hex(int rgb, float a = 1f)
        {
            // Shifts pull out the red, green and blue bytes, and dividing by 255 puts each in
            // 0..1. For 0xFF8000, red is 255/255 = 1, green is 0x80 = 128/255 ≈ 0.502 and blue is
            // 0. Bits above the low 24 are masked away.
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, a);
        }

        /// <summary>
        /// Points the element palettes at a tune's recipes, or back at the defaults
        /// when there is none.
        /// </summary>
        public static void Apply(Kit.MoveTune t)
        {
            // Entry i of the tune's elems feeds palette slot i, so elems must hold at least eight
            // entries, in the same slot order as the element properties below. A shorter array
            // throws partway through, and the slots before the failure stay replaced.
            for (int i = 0; i < _pal.Length; i++)
            {
                // A null tune restores slot i from the defaults. Pal is a struct, so the default
                // table itself is never altered by later writes to the live array.
                _pal[i] = t == null ? _def[i] : new Pal(t.elems[i].core, t.elems[i].main, t.elems[i].deep);
            }
        }
        /// <summary>
        /// The fallback palettes in slot order 0..7. Nothing writes to this array, and it is what a
        /// null tune restores.
        /// </summary>
        private static readonly Pal[] _def =
        {
            new Pal(0xFFE0A8, 0xFF7A3C, 0xC8321A),           // Thermal
            new Pal(0xFFFBE0, 0xFFD23F, 0xFF9A1A),           // Volt
            new Pal(0xF2FCFF, 0x5CD0FF, 0x2A78D8),           // Cryo
            new Pal(0xECFFC4, 0x8AE84E, 0x3F9A1E),           // Corrosive
            new Pal(0xF2DCFF, 0xB06CFF, 0x34106A),           // Void
            new Pal(0xFFE8FB, 0xFF5EC8, 0x8A2CFF),           // Plasma
            new Pal(0xFFF0F0, 0xFF5D6C, 0xB82A3A),           // Kinetic
            new Pal(0xE6FBFF, 0x57E6FF, 0x1E8AA8),           // Neutral
        };
        /// <summary>
        /// Static initializers run in textual order, so _def is already filled when it is cloned
        /// here. The clone is the live array that Apply writes into and that every element property
        /// reads.
        /// </summary>
        private static readonly Pal[] _pal = (Pal[])_def.Clone();

        /// <summary>
        /// Each property reads its slot at call time, so a Pal fetched before an Apply keeps the
        /// older colours.
        /// </summary>
        public static Pal Thermal { get { return _pal[0]; } }
        public static Pal Volt { get { return _pal[1]; } }
        public static Pal Cryo { get { return _pal[2]; } }
        public static Pal Corrosive { get { return _pal[3]; } }
        public static Pal Void { get { return _pal[4]; } }
        public static Pal Plasma { get { return _pal[5]; } }
        public static Pal Kinetic { get { return _pal[6]; } }
        public static Pal Neutral { get { return _pal[7]; } }

        public static Pal Of(string element)
        {
            // Matching is exact and case-sensitive. "Neutral", null and any unknown name all fall
            // through to the Neutral slot.
            switch (element)
            {
                case "Thermal": return Thermal;
                case "Volt": return Volt;
                case "Cryo": return Cryo;
                case "Corrosive": return Corrosive;
                case "Void": return Void;
                case "Plasma": return Plasma;
                case "Kinetic": return Kinetic;
            }
            return Neutral;
        }

        /// <summary>
        /// Of a catalyst.
        /// </summary>
        public static Color Catalyst(string cat)
        {
            // Null or unlisted catalyst names get the fallback tint below.
            switch (cat)
            {
                case "overclock": return Hex(0xFF9D40, 1f);
                case "refract": return Hex(0x7FE8FF, 1f);
                case "regrow": return Hex(0x7CF0C0, 1f);
                case "surge": return Hex(0xFF5DA8, 1f);
            }
            return Hex(0xB08CFF, 1f);
        }

        /// <summary>
        /// Of a status; anything unnamed gets a neutral tint.
        /// </summary>
        public static Color Status(string s)
        {
            switch (s)
            {
                case "burn": return Hex(0xFF7A3C, 1f);
                case "freeze": return Hex(0x5CD0FF, 1f);
                case "poison": return Hex(0x8AE84E, 1f);
                case "stun": return Hex(0xFFD23F, 1f);
                case "shock": return Hex(0x9FE8FF, 1f);
                case "void_drain": return Hex(0xB06CFF, 1f);
                case "atk_up": return Hex(0xFF5D6C, 1f);
                case "def_down": return Hex(0x8AA0C8, 1f);
                case "jam": return Hex(0x39E0D0, 1f);
            }
            return Hex(0x9FC0EA, 1f);
        }

        /// <summary>
        /// These fixed tints are computed once, when the type initializes, and Apply does not
        /// affect them.
        /// </summary>
        public static readonly Color White = Color.white;
        public static readonly Color Crit = Hex(0xFFCC33, 1f);
        public static readonly Color Weak = Hex(0xFF7A3C, 1f);
        public static readonly Color Resist = Hex(0x8AA0C8, 1f);
        public static readonly Color Immune = Hex(0x9AA3AD, 1f);
        public static readonly Color Miss = Hex(0xDFE8F2, 1f);
        public static readonly Color Heal = Hex(0x46E08A, 1f);
        public static readonly Color Energy = Hex(0xFFD23F, 1f);
        public static readonly Color Block = Hex(0x9FDCFF, 1f);
        public static readonly Color Phase = Hex(0xB08CFF, 1f);
        public static readonly Color Refract = Hex(0x7FE8FF, 1f);
        public static readonly Color Won = Hex(0x46E08A, 1f);
        public static readonly Color Lost = Hex(0xFF5D6C, 1f);
        public static readonly Color Draw = Hex(0xFFCE4A, 1f);
        public static readonly Color Gold = Hex(0xFFD23F, 1f);
    }
}
