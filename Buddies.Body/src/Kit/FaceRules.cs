namespace Buddies.Body.Kit
{
    /// <summary>The face conventions the clip library shares.</summary>
    public static class FaceRules
    {
        /// <summary>
        /// Seal compares strictly, so a value equal to the rest threshold is not big.
        /// </summary>
        public const float RestWide = 0.12f;     // wide above this ⇒ clip reads as big
        public const float RestOpen = 0.30f;     // open above this ⇒ clip reads as big
        public const float TruthSmile = 0.30f;

        /// <summary>A closure value is written as authored instead of being scaled by the gain.</summary>
        public static bool IsClosure(int ch, float v)
        {
            // Thresholds are one-sided for 11 and 15 but two-sided for 19.
            if (ch == 11 && v <= -0.85f) return true;
            if (ch == 15 && v >= 0.85f) return true;
            if (ch == 19 && (v >= 0.85f || v <= -0.85f)) return true;
            return false;
        }
    }
}
