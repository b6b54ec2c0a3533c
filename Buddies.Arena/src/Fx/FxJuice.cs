using UnityEngine;
using Buddies.Arena.Stage;

namespace Buddies.Arena.Fx
{
    // FxJuice - the impact burst for a landed HIT: flash, shockwave, sparks,
    // confetti, plus optional camera zoom / aberration. No state.
    //   Burst(fx, at, away, pal, tier, guarded, present) tier: Hit/Heavy/Crit/Ult/Ko
    //     away = direction the blow travels (source -> victim), y flattened
    //     tiers grow sparks/shock; a guarded hit drops to the smallest pop.
    //
    // Uses the Fx2 particle layer when the kit has one, otherwise the stock
    // fx.* presets.
    // `present` (nullable) is for the optional presentation layers.
    public static class FxJuice
    {
        // ------------------------------- tier data (read top-down)
        public const int Hit = 0, Heavy = 1, Crit = 2, Ult = 3, Ko = 4;
        /// <summary>
        /// Each tier table is indexed by tier 0..4 and all must keep five entries to match Hit..Ko.
        /// </summary>
        private static readonly float[] K = { 1f, 1.3f, 1.75f, 2.15f, 2.6f };
        private static readonly int[] SPARKS = { 12, 18, 28, 36, 46 };
        private static readonly int[] CONFETTI = { 8, 13, 22, 30, 40 };
        /// <summary>
        /// Ko has zero zoom, so a knockout never triggers the camera punch here.
        /// </summary>
        private static readonly float[] ZOOM = { 0.035f, 0.055f, 0.085f, 0.11f, 0f };

        private static readonly Color Gold = ArenaColors.Hex(0xFFD23F);
        private static readonly Color GoldHot = ArenaColors.Hex(0xFFF2B0);

        public static void Burst(FxKit fx, Vector3 at, Vector3 away, Pal pal, int tier,
                                 bool guarded, ArenaPresent present)
        {
            if (fx == null) return;
            // Clamping first keeps any tier value inside the table bounds.
            tier = Mathf.Clamp(tier, 0, 4);
            float k = K[tier];
            // K is read before tier drops to 0, so a guarded Crit keeps Crit scale times 0.55
            // (1.75 * 0.55 ≈ 0.96) but gets Hit counts and no extras.
            if (guarded) { k *= 0.55f; tier = 0; }     // shield soaked it: small pop
            away.y = 0f;
            // A vertical or zero blow direction falls back to world forward so normalized never
            // divides by zero.
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.forward;
            Vector3 dir = (away + Vector3.up * 0.55f).normalized; // blow direction with lift

            // ---- the hit read: particle layer when available, stock presets otherwise
            if (fx.X2 != null) V2(fx.X2, at, dir, pal, tier, k, guarded);
            else Classic(fx, at, dir, pal, tier, k, guarded);

            // ---- optional presentation layers
            if (present != null && !guarded && ZOOM[tier] > 0f)
                present.Zoom(fx.Uv(at), ZOOM[tier], 0.10f + 0.03f * tier);
            // Aberration runs only for Heavy, Crit and Ult, and is skipped when reduce-motion is
            // on; the zoom above does not check that setting.
            if (present != null && !present.ReduceMotion && !guarded && tier >= 1 && tier <= 3)
                present.Aberration(0.05f + 0.04f * tier, 0.07f);
        }

        // Particle-layer look: glint, hot glow band, light flash, shockwave
        // rings and a spark shower; unguarded hits add bouncing chips, a
        // sparkle pop and, from Crit up, rays, a flare and a soft halo.
        private static void V2(Fx2 x, Vector3 at, Vector3 dir, Pal pal, int tier, float k, bool guarded)
        {
            Color main = Fx2Kit.Op(pal.Main), core = Fx2Kit.Op(pal.Core);
            Color hot = Fx2Kit.Mix(pal.Core, Color.white, 0.6f);
            Fx2Kit.Glint(x, at, hot, 0.55f * k);
            var band = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white,
                Fx2Kit.Al(main, 0f), 0.35f * k, 0.95f * k, 0.10f + 0.02f * tier, 0f);
            band.Hot = 1f;
            x.P.Emit(at, Vector3.zero, in band);
            Fx2Kit.LightFlash(x, at, main, 0.55f + 0.15f * tier, 1.4f + 0.45f * tier,
                0.14f + 0.09f * tier, tier >= 2 ? 0.3f : 0f);
            Fx2Kit.Shockwave(x, at, main, hot, 0.75f * k,
                0.24f + 0.03f * tier, false, guarded ? 6e-3f : -1f);
            if (tier >= 2)
                Fx2Kit.Shockwave(x, at, core, Color.white, 1.35f * k, 0.38f + 0.05f * tier);
            // Guarded hits halve the spark count: with tier forced to 0 that is 12 * 0.5 = 6.
            int sparks = Mathf.RoundToInt(SPARKS[tier] * (guarded ? 0.5f : 1f));
            Fx2Kit.SparkShower(x, at, core, main, sparks, 5.5f + 1.2f * tier, dir, 1.25f);
            if (guarded) return;                                            // soaked: tiny pop

            // Chips: gold hex flakes plus pixel squares in the hit colours,
            // flickering and bouncing off the floor.
            int cubes = CONFETTI[tier];
            var chipHot = P2Spec.Make(Spr2.HexFill, FxBlend.Add, GoldHot, Fx2Kit.Al(Gold, 0.85f),
                0.12f, 0.09f, 1.05f + 0.10f * tier, 3.6f + 0.6f * tier);
            chipHot.Hot = 0.6f;
            chipHot.Spin = 720f; chipHot.Gravity = 8.5f; chipHot.Drag = 0.9f;
            chipHot.Up = 2.4f + 0.3f * tier;
            chipHot.SpeedJit = 0.5f; chipHot.LifeJit = 0.35f;
            chipHot.Flicker = 0.55f;
            chipHot.Floor = FloorHit.Bounce; chipHot.Bounce = 0.38f;
            // Chips split 3/5 hex and the rest squares using integer maths, so the two parts
            // always add up to the count: Crit 22 gives 13 + 9.
            x.P.Burst(at, cubes * 3 / 5, in chipHot, dir, 1.6f, 0f);
            // This is a copy of the chipHot values, so the physics is shared and only the sprite,
            // colours and sizes differ.
            var chipCool = chipHot;
            chipCool.Sprite = Spr2.PxSquare;
            chipCool.C0 = hot;
            chipCool.C1 = Fx2Kit.Al(main, 0.8f);
            chipCool.Size0 = 0.10f; chipCool.Size1 = 0.07f;
            x.P.Burst(at, cubes - cubes * 3 / 5, in chipCool, dir, 1.6f, 0f);

            // Power sparkle: glints pop up off the strike point.
            var star = P2Spec.Make(Spr2.Glint, FxBlend.Add, Color.white, Fx2Kit.Al(GoldHot, 0f),
                0.16f, 0.05f, 0.5f, 2.6f + 0.5f * tier);
            star.Hot = 1f; star.Flicker = 0.8f;
            star.Gravity = 2.5f; star.Drag = 1.8f; star.Spin = 200f; star.LifeJit = 0.4f;
            x.P.Burst(at, 4 + 2 * tier, in star, Vector3.up, 2f, 0.15f);

            // Rays are all emitted at the same point with zero velocity; any spread among them
            // comes from the spec's jitter.
            if (tier >= 2)
            {
                // Crit and up: light rays, a star flare and a soft halo.
                var ray = P2Spec.Make(Spr2.Ray, FxBlend.Add, hot, Fx2Kit.Al(main, 0f),
                    0.9f * k, 1.7f * k, 0.2f + 0.04f * tier, 0f);
                ray.Hot = 1f;
                ray.LifeJit = 0.15f;
                int rays = 3 + tier;
                for (int i = 0; i < rays; i++) x.P.Emit(at, Vector3.zero, in ray);
                var flare = P2Spec.Make(Spr2.Star6, FxBlend.Add, Color.white, Fx2Kit.Al(Gold, 0f),
                    0.5f * k, 1.25f * k, 0.26f + 0.04f * tier, 0f);
                flare.Hot = 1f;
                flare.Spin = 60f;
                x.P.Emit(at, Vector3.zero, in flare);
                var halo = P2Spec.Make(Spr2.Glow, FxBlend.Add, Fx2Kit.Al(main, 0.4f), Fx2Kit.Al(main, 0f),
                    1.1f * k, 1.8f * k, 0.45f + 0.10f * tier, 0f);
                halo.FadeIn = 0.1f;
                x.P.Emit(at, Vector3.zero, in halo);
            }
        }

        // The stock fx.* preset read.
        private static void Classic(FxKit fx, Vector3 at, Vector3 dir,
                                    Pal pal, int tier, float k, bool guarded)
        {
            fx.ImpactStar(at, Color.Lerp(pal.Core, Color.white, 0.5f),
                0.7f * k, 0.16f + 0.02f * tier);
            fx.Shock(at, pal.Main, 0.8f * k,
                     0.24f + 0.03f * tier, false);
            if (tier >= 2)
                fx.Shock(at, pal.Core, 1.4f * k,
                         0.38f + 0.05f * tier, false);
            // This mirrors the spark rule in V2 so both paths halve the sparks on a guard.
            fx.Sparks(at, pal.Core, Mathf.RoundToInt(SPARKS[tier] * (guarded ? 0.5f : 1f)),
                      5.5f + 1.2f * tier, dir, 1.25f);
            if (guarded) return;
            // unguarded hits add a spinning gold confetti burst
            var cube = PSpec.Make(Spr.Diamond, FxBlend.Add, GoldHot, Gold,
                                  size0: 0.13f, size1: 0.09f,
                                  life: 1.0f + 0.1f * tier, speed: 3.6f + 0.6f * tier);
            cube.Hot = 0.6f; cube.Spin = 720f; cube.Gravity = 8.5f; cube.Drag = 0.9f;
            cube.Up = 2.4f + 0.3f * tier; cube.SpeedJit = 0.5f; cube.LifeJit = 0.35f;
            fx.P.Burst(at, CONFETTI[tier], in cube, dir, 1.6f, 0f);
            // Motes appear only from Crit up and take the place of the rays, flare and halo that
            // V2 adds.
            if (tier >= 2) fx.Motes(at, pal.Main, 6 + 2 * tier, 1.6f, 0.4f, 0.16f, 0.5f + 0.1f * tier, 0.2f);
        }
    }
}
