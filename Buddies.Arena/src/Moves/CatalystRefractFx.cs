/*
 * Builds the Catalyst Refract charge in one of two forms chosen by Fx.V2. Each form builds
 * persistent shapes and a glint template during charge. It then emits a 30-per-second glint shell
 * each frame and runs a fan routine at the release time in Burst. The v2 path keeps its five
 * crystals in _prism so FanV2 can shatter them. The templates and prisms set up during charge must
 * exist before Frame, FrameV2 or the fan routines read them.
 */
using UnityEngine;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;

namespace Buddies.Arena.Moves
{
    /// <summary>Catalyst Refract: a prism crown orbits the fighter through the charge window,
    /// and at release rainbow refraction beams fan outward and prism shards burst out.</summary>
    internal sealed class CatalystRefractFx : CatalystFx
    {
        /// <summary>
        /// Slots are filled in ChargeV2 and emptied one by one when FanV2 shatters the crystals.
        /// </summary>
        private readonly Fx2Shape[] _prism = new Fx2Shape[5];
        /// <summary>
        /// Fractional glint count carried between legacy frames.
        /// </summary>
        private float _accGlint;
        private PSpec _glint;

        public override void OnCharge()
        {
            if (Fx.V2) { ChargeV2(Fx.X2); return; }
            Pal pal = Pal; var f = X.A;
            float until = Burst;
            FxShape glow = Fx.M.Shell(f.CenterWorld, pal.Main, pal.Core, 0.05f, 0.05f, until + 0.4f, FxBlend.Glow);
            // The offset works out to 1.2 times Growth above the motion transform.
            glow.Follow = f.Motion; glow.FollowOffset = Vector3.up * (2.4f * f.Growth * 0.5f);
            glow.Spin = 45f; glow.A0 = 0.55f; glow.Fade = 0.35f;
            glow.Mat.SetFloat("_Core", 0.12f); glow.Mat.SetFloat("_Power", 1.6f);
            glow.OnTick = (s, k) => {
                // OutBack eases size over the first 0.3 s toward a radius of 0.68 and a height of
                // 0.7. The 0.05 floor keeps the shell from collapsing while it grows.
                float grow = OutBack(s.Age / 0.3f);
                s.R0 = s.R1 = Mathf.Max(0.05f, 0.68f * grow);
                s.H0 = s.H1 = Mathf.Max(0.05f, 0.7f * grow);
                // Alpha pops to 0.95 for the 0.08 s just after the release time, then returns to
                // 0.55.
                s.A0 = s.Age > until && s.Age < until + 0.08f ? 0.95f : 0.55f;
            };

            for (int i = 0; i < 6; i++)
            {
                // Hues i/6 go once around the colour wheel. Ring heights run from 0.35 to 2.15 and
                // radii shrink from 0.8 to 0.65. Even rings turn at 3 and odd rings at -3.6.
                Color c = Color.HSVToRGB(i / 6f, 0.5f, 1f);
                var spec = PSpec.Make(Spr.Diamond, FxBlend.Add, c, Clear(c), 0.12f, 0.08f, until + 0.35f, 0f);
                spec.LifeJit = 0.1f; spec.FadeIn = 0.2f;
                Fx.P.Orbiting(f.Motion, Vector3.up * (0.35f + 0.36f * i), 4, in spec, 0.8f - 0.03f * i,
                              (i & 1) == 0 ? 3f : -3.6f, 0f);
            }
            _glint = PSpec.Make(Spr.Star4, FxBlend.Add, Color.white, Clear(pal.Main),
                                0.16f, 0.03f, 0.28f, 0.2f);
            _glint.Drag = 2f;

            // Fan is handed to At with the release time, so the beam fan lands where the shell
            // alpha pops.
            At(until, Fan);
            Lit(pal.Main, 0.14f, until + 0.2f);
        }

        protected override void Frame(float dt)
        {
            if (Fx.V2) { FrameV2(Fx.X2, dt); return; }
            // The rate is fixed, unlike FrameV2. With dt 0.02, the carry reads 0.6, then 1.2,
            // which emits one glint and keeps 0.2.
            _accGlint += 30f * dt; int n = (int)_accGlint; _accGlint -= n;
            for (int i = 0; i < n; i++)
            {
                PSpec s = _glint;
                s.C0 = Color.HSVToRGB(Fx.R(), 0.45f, 1f);
                Vector3 d = new Vector3(Fx.S(), Fx.S() * 0.9f, Fx.S());
                // A zero-length vector cannot be normalized, so near-zero draws fall back to
                // straight up. The y axis is scaled by 0.9 to slightly flatten the shell before it
                // is set at 1.45 from the centre.
                if (d.sqrMagnitude < 1e-4f) d = Vector3.up;
                d.Normalize();
                Fx.P.Emit(X.A.CenterWorld + d * 1.45f, Vector3.zero, in s);
            }
        }

        private void Fan()
        {
            Pal pal = Pal; var f = X.A;
            Vector3 c = f.ChestWorld;
            CamAxes(out var cr, out var cu);
            for (int i = 0; i < 6; i++)
            {
                // Angles run from 0.35 to 2.80 rad in the camera plane. The sine stays positive
                // throughout, so all six beams open into the upper half of the screen from the
                // chest.
                float az = 0.35f + i * 0.49f;
                Vector3 dir = cr * Mathf.Cos(az) + cu * Mathf.Sin(az);
                Fx.M.Beam(c + dir * 0.4f, c + dir * 3.2f,
                          Color.HSVToRGB(i / 6f, 0.55f, 1f), Color.white, 0.07f, 0.24f, FxBlend.Add).Fade = 0.6f;
            }
            Fx.Shock(c, pal.Main, 1.4f, 0.28f, false, 0.3f);
            // The release burst reuses the glint look, but with speed 2.6 and a 0.4 s life.
            PSpec s = _glint; s.Speed = 2.6f; s.Life = 0.4f;
            Fx.P.Burst(c, 14, in s, Vector3.up, 2f, 0.3f);
            f.Flash(pal.Main, 0.45f, 0.15f);
            Lit(pal.Core, 0.2f, 0.3f);
        }

        // ── dual runtime: "prism cage" + "refraction peak" ──────────────────────────
        // Five crystal prisms stand around the feet and follow the body while rainbow glints
        // orbit it. RELEASE: six rainbow refraction beams fan outward from the chest, the
        // prisms burst into shards, and a light flash marks the peak.
        private float _accGlint2;
        private P2Spec _glint2;

        private void ChargeV2(Fx2 x)
        {
            Pal pal = Pal; var f = X.A;
            float until = Burst;
            Vector3 feet = f.FeetWorld;
            Vector3 e = FlatEye(feet); float wide = f.HalfWidth;

            // The prism cage: five crystals spread around the feet, taller on the far side.
            for (int i = 0; i < _prism.Length; i++)
            {
                // With five prisms the step is 4.78/4 = 1.195, giving azimuths 0.75, 1.945, 3.14,
                // 4.335 and 5.53.
                float az = 0.75f + i * (4.78f / (_prism.Length - 1));
                Vector3 pos = feet + Round(e, az) * (wide * 1.15f);
                // The middle three azimuths lie within 1.2 of π and take the 0.75 factor; the
                // outer two take 0.5.
                float rad = (Mathf.Abs(az - Mathf.PI) < 1.2f ? 0.75f : 0.5f) * (DOME_R + 0.3f * x.R());
                var pr = x.M.Crystal(pos, (Vector3.up + Round(e, az) * 0.35f).normalized,
                                     Color.Lerp(pal.Main, Color.white, 0.25f), Color.white,
                                     0.2f, rad, until + 0.45f, 2);
                // The offset is captured at spawn, so each crystal keeps its place around the
                // moving body.
                pr.Follow = f.Motion; pr.FollowOffset = pos - f.Motion.position;
                _prism[i] = pr;
            }

            for (int i = 0; i < 6; i++)
            {
                Color c = Color.HSVToRGB(i / 6f, 0.5f, 1f);
                var spec = P2Spec.Make(Spr2.Glint, FxBlend.Add, c, Clear(c), 0.13f, 0.09f, until + 0.35f, 0f);
                spec.LifeJit = 0.1f; spec.FadeIn = 0.2f; spec.Hot = 0.6f; spec.Flicker = 0.35f;
                x.P.Orbiting(f.Motion, Vector3.up * (0.35f + 0.36f * i), 4, in spec, 0.8f - 0.03f * i,
                             (i & 1) == 0 ? 3f : -3.6f, 0f);
            }
            _glint2 = P2Spec.Make(Spr2.Star4, FxBlend.Add, Color.white, Clear(pal.Main),
                                  0.16f, 0.03f, 0.28f, 0.2f);
            // FrameV2 and FanV2 both copy from this one template.
            _glint2.Drag = 2f; _glint2.Hot = 0.8f;

            At(until, FanV2);
            Fx2Kit.LightFlash(x, f.CenterWorld, pal.Main, 0.4f, 2f, until + 0.3f, 0f);
        }

        private void FrameV2(Fx2 x, float dt)
        {
            // Density is clamped to 1, so a density of 0.5 halves the rate to 15 per second.
            _accGlint2 += 30f * Mathf.Min(1f, x.Density) * dt; int n = (int)_accGlint2; _accGlint2 -= n;
            for (int i = 0; i < n; i++)
            {
                P2Spec s = _glint2;
                s.C0 = Color.HSVToRGB(x.R(), 0.45f, 1f);
                Vector3 d = new Vector3(x.S(), x.S() * 0.9f, x.S());
                if (d.sqrMagnitude < 1e-4f) d = Vector3.up;
                d.Normalize();
                x.P.Emit(X.A.CenterWorld + d * 1.45f, Vector3.zero, in s);
            }
        }

        private void FanV2()
        {
            // FanV2 runs later than ChargeV2, so it reads Fx.X2 again and does nothing if it is
            // null.
            var x = Fx.X2; if (x == null) return;
            Pal pal = Pal; var f = X.A;
            Vector3 c = f.ChestWorld;
            CamAxes(out var cr, out var cu);
            for (int i = 0; i < 6; i++)
            {
                float az = 0.35f + i * 0.49f;
                Vector3 dir = cr * Mathf.Cos(az) + cu * Mathf.Sin(az);
                Color iris = Color.HSVToRGB(i / 6f, 0.6f, 1f);
                x.M.Beam(c + dir * 0.4f, c + dir * 3.2f,
                         Color.Lerp(iris, Color.white, 0.55f), iris, 0.08f, 0.26f).Fade = 0.6f;
            }
            Fx2Kit.Shockwave(x, c, pal.Main, Color.white, 1.4f, 0.28f, false, -1f);
            Fx2Kit.Glint(x, c, Color.white, 1f);
            P2Spec s = _glint2; s.Speed = 2.6f; s.Life = 0.4f;
            x.P.Burst(c, 14, in s, Vector3.up, 2f, 0.3f);
            // Each living prism bursts into two shards thrown outward from the body, then ends.
            for (int i = 0; i < _prism.Length; i++)
            {
                Fx2Shape pr = _prism[i];
                // The slot is cleared before the liveness check, so a prism is never shattered
                // twice. Missing or dead prisms are skipped.
                _prism[i] = null;
                if (pr == null || !pr.Alive) continue;
                Vector3 n = pr.Pos - f.Motion.position;
                n.y = 0f;
                // This is the horizontal direction from the body root out to the prism. If the
                // prism sits on the root, straight up stands in.
                n = n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.up;
                for (int k = 0; k < 2; k++)
                    x.M.Shard(pr.Pos + Vector3.up * 0.4f, (n + Vector3.up * (0.8f + 0.4f * x.R()) +
                        new Vector3(x.S(), 0f, x.S()) * 0.3f) * (1.1f + 0.5f * x.R()),
                        Color.HSVToRGB((i * 2 + k) / 10f, 0.4f, 1f), 0.22f, 0.9f);
                pr.End(0.2f);
            }
            f.Flash(pal.Main, 0.45f, 0.15f);
            Fx2Kit.LightFlash(x, c, pal.Core, 0.7f, 2f, 0.3f, 0f);
        }
    }
}
