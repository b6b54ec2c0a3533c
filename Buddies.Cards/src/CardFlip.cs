namespace Buddies.Cards
{
    /// <summary>
    /// The clean centre-axis kinematics of turning the card over.
    /// </summary>
    public static class CardFlip
    {
        public const float BackYaw = -180f;
        public const float GlintA = 0.2f;    // the spot's PATH, none of its look
        public const float GlintFrom = -0.15f, GlintTo = 1.35f;
        public const float OffFace = -0.6f;  // the glint's place when it is off the face
        public const float MinDur = 0.05f;   // the shortest turn

        /// Advance the turn's progress t (0 face, 1 back) by dt over dur.
        public static float Step(float t, bool toBack, float dt, float dur)
        {
            // Progress is clamped into 0..1 first, so a NaN or negative t is read as the face.
            if (!(t > 0f)) t = 0f;
            else if (t > 1f) t = 1f;
            if (!(dt > 0f)) return t;
            // A zero or negative duration snaps straight to the end the turn is heading for.
            if (!(dur > 0f)) return toBack ? 1f : 0f;
            float d = dt / dur;
            if (toBack) { t += d; return t >= 1f ? 1f : t; }
            t -= d;
            return t <= 0f ? 0f : t;
        }

        public static float Ease(float t) { return CardInspect.Ease(t); }

        public static float Yaw(float t)
        {
            float e = Ease(t);
            if (!(e > 0f)) return 0f;
            // Clamping to BackYaw at e >= 1 keeps an overshooting ease from turning past -180.
            return e >= 1f ? BackYaw : BackYaw * e;
        }

        /// The card grows by up to `lift` mid-turn.
        public static float Lift(float t, float lift)
        {
            if (!(t > 0f) || t >= 1f || !(lift > 0f)) return 1f;
            return 1f + lift * (float)System.Math.Sin(System.Math.PI * Ease(t));
        }

        /// The shadow narrows as the card turns edge-on.
        public static float Shadow(float t)
        {
            if (!(t > 0f) || t >= 1f) return 1f;
            return (float)System.Math.Abs(System.Math.Cos(System.Math.PI * Ease(t)));
        }

        public static bool BackSeen(float t) { return Ease(t) > 0.5f; }

        /// <summary>
        /// True only for a step that crosses the edge-on midpoint, in either direction; this is
        /// where the drawn side should swap.
        /// </summary>
        public static bool EdgeCrossed(float t0, float t1) { return (Ease(t0) < 0.5f) != (Ease(t1) < 0.5f); }

        /// Where the glint rides across the face; NaN when the card is not turning.
        public static float Glint(float t)
        {
            if (!(t > 0f) || t >= 1f) return float.NaN;
            float e = Ease(t);
            if (e < GlintA || e > 1f - GlintA) return OffFace;
            // Each half of the turn sweeps the glint once: e from 0.2 to 0.5 maps to 0..1, then
            // 0.5 to 0.8 maps to 0..1 again.
            float p = e < 0.5f ? (e - GlintA) / (0.5f - GlintA) : (e - 0.5f) / (0.5f - GlintA);
            return GlintFrom + (GlintTo - GlintFrom) * p;
        }

        public static float Dur(float full, float calm, bool isCalm)
        {
            float d = isCalm ? calm : full;
            // Both durations are floored at 0.05 so Step never divides by a tiny or zero duration.
            return d > MinDur ? d : MinDur;
        }
    }
}
