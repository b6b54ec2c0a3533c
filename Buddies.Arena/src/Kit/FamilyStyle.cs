/*
 * Applies per-family motion adjustments to animation frames. Hover and Speed return a fixed base
 * value for the family, scaled by its Tune entry when one exists. Apply changes a ChoreoFrame's
 * channels each frame. It treats three clip names as strikes and places the strike windows around
 * the Choreo's "whoosh" and "impact" event times. When the tuned style is not 1, Apply snapshots
 * the frame into a static buffer shared by all calls, runs ApplyCore, then rescales only the
 * change ApplyCore made.
 */
using System;
using UnityEngine;

namespace Buddies.Arena.Kit
{
    /// <summary>
    /// SUBSTANCE over silhouette. Rich motion is not "scale this arm harder": it is a
    /// PHYSIOLOGICAL COMMITMENT that CHANGES WHAT MOVES, so the outcome VARIES while the
    /// character stays itself (its silhouette still carried by the rig).
    /// </summary>
    public static class FamilyStyle
    {
        /// <summary>JSON-tunable per-family scales (shared <see cref="MoveTune"/>); null → fallbacks.</summary>
        public static MoveTune Tune = null;

        /// <summary>Hover height (x-scale); Aerial floats highest — aerodynamic lift, written once.</summary>
        public static float Hover(string family)
        {
            // Families other than these two get 0, so no tuning can give them hover; e.g. Aerial
            // with a tuned hover of 1.5 gives 0.63.
            float b = family == "Aerial" ? 0.42f : family == "Geometric" ? 0.22f : 0f;
            var f = Tune != null ? Tune.Family(family) : null;
            return f != null ? b * f.hover : b;
        }
        /// <summary>Playback-speed scale; Monolithic loads/swings SLOWER (massive), Arachnoid faster.</summary>
        public static float Speed(string family)
        {
            // For example, Monolithic with a tuned speed of 1.1 gives 0.86 × 1.1 = 0.946.
            float b = family == "Monolithic" ? 0.86f : family == "Arachnoid" ? 1.08f : 1f;
            var f = Tune != null ? Tune.Family(family) : null;
            return f != null ? b * f.speed : b;
        }

        /// <summary>
        /// Only the first 35 values of f.V are snapshotted and blended, so f.V must hold at least
        /// that many or Array.Copy throws.
        /// </summary>
        static readonly float[] _pre = new float[35];   // frame baseline (stack-free)

        /// <summary>
        /// FORM-SPECIFIC per-frame modulation. The family's delta (result - baseline) is blended by
        /// the tuned style scalar; 1.0 (or no tuning) applies it unchanged.
        /// </summary>
        public static void Apply(string family, string clip, float p, Choreo c, float t, ChoreoFrame f)
        {
            var ft = Tune != null ? Tune.Family(family) : null;
            if (ft == null || ft.style == 1f)
            {   ApplyCore(family, clip, p, c, t, f); return; }
            Array.Copy(f.V, _pre, _pre.Length);
            ApplyCore(family, clip, p, c, t, f);
            float b = ft.style;   // linear strength only
            // For example, a baseline of 0.1, a result of 0.26 and a style of 0.5 give 0.18; style
            // 0 cancels the family effect and values above 1 exaggerate it.
            for (int k = 0; k < _pre.Length; k++) f.V[k] = _pre[k] + (f.V[k] - _pre[k]) * b;
        }

        static void ApplyCore(string family, string clip, float p, Choreo c, float t, ChoreoFrame f)
        {
            bool strike = clip == "strike-melee" || clip == "strike-body" || clip == "heavy-melee";
            // Event times are on the same progress scale as p; with no Choreo they default to 0.30
            // and 0.45.
            float sw = c != null ? c.EventT("whoosh", 0.30f) : 0.30f;
            float si = c != null ? c.EventT("impact", 0.45f) : 0.45f;
            // The strike window opens 0.02 before whoosh and closes 0.10 after impact; with the
            // defaults that is 0.28 to 0.55.
            float env = strike ? Eases.Env(p, sw - 0.02f, si + 0.10f) : 0f;
            switch (family)
            {
                case "Quadrupedal":
                    f[Ch.Crouch] += 0.16f; f[Ch.Pitch] += 8f;
                    // Pitch is multiplied after the +8, so strikes also scale the family's own
                    // tilt.
                    if (strike) { f[Ch.Up] += 0.240f * env; f[Ch.Pitch] *= 1.20f; f[Ch.NK] *= 0.45f; f[Ch.FK] *= 0.45f; f[Ch.HeadDrop] += 0.12f * env; }
                    break;
                case "Aerial":
                    // KO and lose clips drop the lift so the body settles.
                    float aq = clip == "ko" || clip == "lose" ? 0f : Hover("Aerial");
                    float ae = strike ? Eases.Env(p, sw - 0.05f, si + 0.18f) : 0f;
                    f[Ch.Up] += aq * (1f - 0.85f * ae) + 0.035f * (float)Math.Sin(t * 1.7f);
                    f[Ch.Wing] += 0.55f * (float)Math.Sin(t * (strike || clip == "ultimate" ? 16f : 7f));
                    f[Ch.Pitch] += strike ? 14f * ae : 0f;
                    break;
                case "Serpentine":
                    f[Ch.Crouch] += 0.18f; f[Ch.Side] += 0.05f * (float)Math.Sin(t * 4f); f[Ch.Roll] += 3f * (float)Math.Sin(t * 4f + 1f);
                    if (strike) { f[Ch.Sy] += -0.160f * Eases.Env(p, 0f, sw + 0.02f); f[Ch.Sf] += 0.34f * env; f[Ch.Tail] += 1.4f * Eases.Env(p, sw, 1f); f[Ch.Pitch] *= 0.6f; f[Ch.NK] *= 0.3f; f[Ch.FK] *= 0.3f; }
                    break;
                case "Arachnoid":
                    f[Ch.Up] += 0.014f * Math.Abs((float)Math.Sin(t * 14f));
                    // Before impact, forward travel snaps down to quarter steps, e.g. 0.37 becomes
                    // 0.25 and -0.1 becomes -0.25.
                    if (strike && p < si) f[Ch.Fwd] = (float)Math.Floor(f[Ch.Fwd] * 4f) / 4f;
                    if (strike) f[Ch.Up] += 0.12f * env;
                    break;
                case "Geometric":
                    bool gKo = clip == "ko" || clip == "lose";
                    f[Ch.Up] += gKo ? 0f : Hover("Geometric") + 0.03f * (float)Math.Sin(t * 2.0f);
                    f[Ch.Yaw] += gKo ? 0f : 9f * (float)Math.Sin(t * 2.2f);
                    // This maps p from 0 at whoosh to 1 at impact, and the 0.01 floor guards
                    // against impact coming at or before whoosh; with the defaults, p = 0.375
                    // gives 0.5 and a 180° turn, so the spin completes at impact.
                    if (strike) f[Ch.Yaw] += 360f * Eases.Apply(Ease.InOutQuad, Math.Max(0f, Math.Min(1f, (p - sw) / Math.Max(0.01f, si - sw))));
                    if (clip == "hurt-light" || clip == "hurt-heavy") f[Ch.Roll] += 12f * (float)Math.Sin(p * 18f);
                    f[Ch.NK] *= 0.7f; f[Ch.FK] *= 0.7f;
                    break;
                case "Monolithic":
                    f[Ch.Pitch] += 2f * (float)Math.Sin(t * 1.6f);
                    f[Ch.Up] *= clip == "stance" ? 0.20f : 1f;
                    if (strike) f[Ch.Pitch] *= 1.4f;
                    f[Ch.Sx] *= 0.6f; f[Ch.Sy] *= 0.6f;
                    break;
                case "Amorphous":
                    // Multiplying before the additions below keeps the stance wobble and strike
                    // offset from being amplified.
                    f[Ch.Sx] *= 1.8f; f[Ch.Sy] *= 1.8f; f[Ch.Sf] *= 1.8f;
                    f[Ch.Pitch] *= 0.4f;
                    if (clip == "stance") { f[Ch.Sy] += 0.05f * (float)Math.Sin(t * 2f); f[Ch.Sx] -= 0.03f * (float)Math.Sin(t * 2f); }
                    if (strike) f[Ch.Sf] += 0.30f * env;
                    // The collapse ramps in over the first half of the clip; at p = 0.25 it lowers
                    // Sy by 0.16 and raises Sx by 0.2, and from p = 0.5 it holds at full strength.
                    if (clip == "ko") { f[Ch.Pitch] *= 0.15f; f[Ch.Sy] -= 0.32f * Math.Min(1f, p * 2f); f[Ch.Sx] += 0.4f * Math.Min(1f, p * 2f); }
                    f[Ch.NK] *= 0.6f; f[Ch.FK] *= 0.6f;
                    break;
            }
        }
    }
}
