using System;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Arena.Kit
{
    public static class Turf
    {
        /// <summary>
        /// Themes and Names are parallel; index i of one matches index i of the other.
        /// </summary>
        public static readonly string[] Themes = { "abyssal", "crystal", "volcanic", "digital" };
        public static readonly string[] Names = { "THE ABYSSAL DEEP", "THE CRYSTAL REACHES", "THE EMBER WASTES", "THE DIGITAL VOID" };

        /// <summary>The turf is read from the seed's last byte. Bytes C0..FF map to (hi nibble − C)·16 + lo nibble;
        /// any other byte to value % 64. The result over 16 picks one of the four families.</summary>
        public static int FamilyOf(string seedHex)
        {
            string s = (seedHex ?? "").ToLowerInvariant();
            // Anything shorter than 64 hex characters falls back to family 0.
            if (s.Length < 64) return 0;
            string h = s.Substring(62, 2).ToUpperInvariant();
            int v = Convert.ToInt32(h, 16);
            // For example "d7" gives (D−C)·16 + 7 = 23, so family 1; "4a" gives 74 % 64 = 10, so
            // family 0.
            int val = h[0] >= 'C' && h[0] <= 'F' ? (h[0] - 'C') * 16 + Convert.ToInt32(h.Substring(1), 16) : v % 64;
            // The clamp holds the index inside 0..3 for any input.
            return Math.Max(0, Math.Min(3, val / 16));
        }
        public static string ThemeOf(string seedHex) => Themes[FamilyOf(seedHex)];
        public static string NameOf(string seedHex) => Names[FamilyOf(seedHex)];

        /// <summary>The per-theme arena world seed: "BUDDIES_ARENA_V1|&lt;theme&gt;", so each turf is a different world.</summary>
        public static string WorldSeed(string theme) => JsNum.Sha256Hex("BUDDIES_ARENA_V1|" + theme);
    }
}
