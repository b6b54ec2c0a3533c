/*
 * Maps a segment's progress u to eased progress. SampleTrack calls Apply with the later key's ease
 * to blend between two key values. Env gives a half-sine bump over a phase window.
 */
using System;

namespace Buddies.Body.Kit
{
    public static class ActEases
    {
        /// <summary>Applies the easing curve e to u.</summary>
        public static float Apply(ActEase e, float u)
        {
            switch (e)
            {
                case ActEase.Linear: return u;
                case ActEase.InQuad: return u * u;
                case ActEase.OutQuad: return 1f - (1f - u) * (1f - u);
                case ActEase.InOutQuad: return u < 0.5f ? 2f * u * u : 1f - (-2f * u + 2f) * (-2f * u + 2f) / 2f;
                case ActEase.OutCubic: { float a = 1f - u; return 1f - a * a * a; }
                case ActEase.InCubic: return u * u * u;
                case ActEase.InOutCubic: return u < 0.5f ? 4f * u * u * u : 1f - (float)Math.Pow(-2f * u + 2f, 3) / 2f;
                case ActEase.InOutSine: return (float)(-(Math.Cos(Math.PI * u) - 1.0) / 2.0);
                // OutBack overshoots before settling. At u=0.5, a=-0.5 gives
                // 1-0.3377+0.4254≈1.088, so the sampled value passes the target key.
                case ActEase.OutBack: { float a = u - 1f; return 1f + 2.70158f * a * a * a + 1.70158f * a * a; }
                case ActEase.InBack: return 2.70158f * u * u * u - 1.70158f * u * u;
                // Only OutElastic pins its ends exactly.
                case ActEase.OutElastic:
                    if (u <= 0f) return 0f;
                    if (u >= 1f) return 1f;
                    return (float)(Math.Pow(2.0, -10f * u) * Math.Sin((u * 10f - 0.75) * (2.0 * Math.PI / 3.0)) + 1.0);
                // Step holds the earlier key's value until u reaches 1.
                case ActEase.Step: return u < 1f ? 0f : 1f;
                default: return u;
            }
        }

        /// <summary>sin window: 0 outside (a,b); sin(π·(p−a)/(b−a)) inside.</summary>
        public static float Env(float p, float a, float b)
        {
            // The ends a and b are excluded, so the bump starts and ends at 0. For example,
            // Env(0.5,0.25,0.75)=sin(π/2)=1.
            if (!(p > a) || !(p < b)) return 0f;
            return (float)Math.Sin(Math.PI * (p - a) / (b - a));
        }
    }
}
