using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The seventeen traits of a form the rarity model scores, each read as a small category:
    /// body plan, cover, segments, tail, the four limb pairs, the four weapons, the pattern's kind
    /// and hue, the neck, the grown size and the elongation.
    /// </summary>
    public static class RarityTraits
    {
        public const int N = 17;
        public static readonly string[] NAMES =
        {
            "body plan", "cover", "segments", "tail", "front limbs", "mid limbs", "hind limbs", "rear limbs",
            "claws", "spines", "jaws", "tail club", "pattern", "hue", "neck", "size", "length",
        };
        /// <summary>How many categories each trait has.</summary>
        public static readonly int[] K = { 8, 5, 5, 4, 4, 4, 4, 4, 4, 4, 4, 4, 8, 8, 4, 4, 4 };

        /// <summary>A form's trait categories into vals; the size class from sizeCuts (adult
        /// masses between the classes).</summary>
        public static void Read(FormReport f, int[] vals, double[] sizeCuts)
        {
            vals[0] = f.Form; vals[1] = f.Cover; vals[2] = f.Segments; vals[3] = f.Tail;
            for (int i = 0; i < 4; i++) vals[4 + i] = f.Pairs[i];
            vals[8] = f.Claws >> 6; vals[9] = f.Spines >> 6; vals[10] = f.Jaws >> 6; vals[11] = f.TailClub >> 6;
            vals[12] = f.PatKind; vals[13] = (f.PatHue & 255) >> 5; vals[14] = f.Neck >> 6;
            int size = 0;
            if (sizeCuts != null) while (size < sizeCuts.Length && f.AdultMass > sizeCuts[size]) size++;
            vals[15] = size;
            vals[16] = f.Elongation >> 6;
            for (int i = 0; i < N; i++) vals[i] = Math.Max(0, Math.Min(K[i] - 1, vals[i]));
        }

        /// <summary>A category in words, e.g. "body plan 3".</summary>
        public static string Words(int i, int v)
        {
            if (i == 0) return v >= 0 && v < FormGenes.FORM_NAMES.Length ? FormGenes.FORM_NAMES[v].ToLowerInvariant() + " body plan" : "body plan " + v;
            if (i == 1) return v >= 0 && v < FormGenes.COVER_NAMES.Length ? FormGenes.COVER_NAMES[v] + " cover" : "cover " + v;
            if (i == 15) { string[] s = { "small", "middling", "large", "huge" }; return s[Math.Max(0, Math.Min(3, v))] + " size"; }
            return NAMES[i] + " " + v;
        }
    }
}
