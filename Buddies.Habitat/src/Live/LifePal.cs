using UnityEngine;
using Buddies.Habitat.Stage;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;

namespace Buddies.Habitat.Live
{
    // LifePal — display codec + palette helpers. This owns only how a hue becomes a colour on
    // this renderer; it does not decide what the hue MEANS.
    static class LifePal
    {
        // Atlas glyph ids for the hex and sigil family.
        public const int Hex = 55, HexFill = 56, HexLattice = 57;
        public const int SigilHex = 58, SigilOmega = 59, SigilRune = 60;
        public const string HEX = "0123456789ABCDEF";

        public static Vector4 Lin(float hueDeg, float s, float l)
        {
            // The hue wraps into [0,1), so negative or large degrees are accepted, e.g. −35° gives
            // 0.9028.
            float h = hueDeg / 360f; h -= Mathf.Floor(h);
            return ThreeCol.Hsl(h, s, l);
        }

        public static float MidHue(float a, float b)
        {
            // The midpoint follows the shorter arc. For example, 350° and 10° give 0°, not 180°.
            float d = Mathf.Repeat(b - a + 540f, 360f) - 180f;
            return Mathf.Repeat(a + d * 0.5f, 360f);
        }

        // Three own sigils, FIXED ORDER.
        static readonly int[]    OWN      = { SigilHex, SigilRune, SigilOmega };
        static readonly string[] OWN_NAME = { "HEX", "RUNE", "OMEGA" };

        // Picks the sigil owned by one id.
        public static int OwnSigil(string seed, out string name)
        {
            // A given id always gets the same sigil, whichever pair it is in.
            int i = (int)(LifeHash.Of(seed) % (ulong)OWN.Length);
            name = OWN_NAME[i];
            return OWN[i];
        }
        /// <summary>
        /// The double modulo keeps negative k in range, e.g. k = −1 gives Hex.
        /// </summary>
        public static int Lattice(int k) { return LATTICE[((k % LATTICE.Length) + LATTICE.Length) % LATTICE.Length]; }

        static readonly int[]    LATTICE = { HexLattice, HexFill, Hex };

        // Strand glyph families, picked per look.
        public static readonly string[] FAMILIES =
        {
            "<>{}[]()/\\|=+*#:",
            "0110100101<>|-_.",
            "+-*/=%^~<>#&@$!?",
            "|/\\-_=+^~:;.'\"*#",
            "ARCHIVEPIXELS.<>",
            "~^-_=+:;.,'\"|()*",
            "0123456789abcdef",   // the hex/data family
            "XO+*#XO+*#<>[]{}",   // the mark-adjacent family
        };
    }
}
