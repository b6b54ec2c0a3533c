using UnityEngine;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;

namespace Buddies.Arena.Moves
{
    /// <summary>The Guard charge made legible as the fighter's defensive globe: hex glyphs homing
    /// onto its surface and a ring that climbs the dome. Dual runtime — v2 shapes follow the
    /// caster's body.</summary>
    internal sealed class StandardGuardFx : BespokeFx
    {
        public override float Linger => 0.3f;

        public override void OnImpact() { }

        public override void OnCharge()
        {
            // The v2 runtime gets its own path and returns, so nothing below runs when it is
            // active.
            if (Fx.V2) { ChargeV2(Fx.X2); return; }
            var f = X.A;
            Pal pal = Guard.Col;
            Vector3 feet = f.FeetWorld;
            float R = Guard.Radius(f), st = Guard.Stretch(f);
            float rw = R * FxScale.W;

            // Six hex glyphs land on the dome around the fighter.
            Vector3 e = ToEye(feet); e.y = 0f;
            // With the camera straight above the feet the flattened eye vector is zero; fall back
            // to a fixed direction so Normalize has a usable length.
            if (e.sqrMagnitude < 1e-6f) e = Vector3.back;
            e.Normalize();
            var spec = PSpec.Make(Spr.Hex, FxBlend.Add, pal.Core, pal.Main, 0.22f, 0.16f, 0.3f, 2.5f);
            spec.Spin = 360f;
            for (int i = 0; i < 6; i++)
            {
                // The six glyphs are spaced about π/3 apart (1.047 rad), so together they go once
                // around the dome, turned by 0.5 rad.
                float az = i * 1.047f + 0.5f;
                // Even glyphs sit in a low band and odd ones in a high band, so the six alternate
                // in height.
                float pol = (i & 1) == 0 ? 0.45f : 0.95f;
                Vector3 dir = Round(e, az) * Mathf.Cos(pol) + Vector3.up * Mathf.Sin(pol);
                // The vertical part is scaled by the stretch, so targets lie on an ellipsoid
                // rather than a sphere. With st = 1.2 a point at unit height lands 1.2·rw up.
                Vector3 target = feet + new Vector3(dir.x * rw, dir.y * rw * st, dir.z * rw);
                // Each hex starts 1.6 units further out along its direction and homes onto the
                // surface point.
                Fx.P.Homing(target + dir * 1.6f, 1, in spec, null, target, 14f, 0.2f);

                FxShape sf = Fx.M.Glyph(target, Spr.HexFill, pal.Main, 0.05f, 0.4f, false, FxBlend.Add);
                sf.A0 = 0f; sf.Fade = 0.5f;
                sf.OnTick = (s, k) => {
                    // The fill stays hidden for the first 0.14 s, then pops out over 0.12 s. The
                    // 0.05 floor keeps the radius positive while OutBack sees negative time.
                    float t = s.Age - 0.14f;
                    s.A0 = t >= 0f ? 0.9f : 0f;
                    s.R0 = s.R1 = Mathf.Max(0.05f, 0.34f * OutBack(t / 0.12f));
                };
            }

            // The dome's foot ring — a flat ring that rises from the feet and contracts as it
            // climbs, tracing the dome's outline.
            FxShape cap = Fx.M.Ring(feet, Vector3.up, pal.Core, R, R, 0.34f, FxBlend.Add, 0.16f);
            cap.A0 = DOME_R; cap.Fade = 0.3f;
            cap.OnTick = (s, k) => {
                // Height is capped at 0.95 of the dome. At the apex the radius would fall to the
                // floor. At u = 0.6 the radius is 0.8R.
                float u = OutCubic(k) * 0.95f;
                s.Pos = feet + Vector3.up * (u * rw * st);
                s.R0 = s.R1 = Mathf.Max(0.05f, R * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)));
            };

            Fx.Shock(feet, pal.Main, 1.9f, 0.3f, true, 0.4f);
            Fx.Motes(f.CenterWorld, pal.Core, 10, 1.2f, 0.6f, 0.1f, 0.5f, 0.8f);
            Lit(pal.Main, 0.14f, 0.3f);
        }

        // ── dual runtime: "growing globe" ────────────────────────────────────────────
        // The globe is the sphere centred on `c` with radius R; a horizontal ring whose radius
        // solves R² = r² + Δy² per frame sweeps it upward from the feet plane.
        private void ChargeV2(Fx2 x)
        {
            var f = X.A;
            Pal pal = Guard.Col;
            Transform root = f.Motion;
            Vector3 c = Guard.GlobeCentre(f);
            float R = Guard.GlobeRadius(f);
            float feetY = f.FeetWorld.y;
            float worldW = FxScale.W * Mathf.Max(0.05f, FxScale.Size);

            // The shell's readout: six hex sigils placed ON the globe, following the body.
            Vector3 e = ToEye(c); e.y = 0f;
            if (e.sqrMagnitude < 1e-6f) e = Vector3.back;
            e.Normalize();
            var spec = P2Spec.Make(Spr2.Hex, FxBlend.Add, pal.Core, pal.Main, 0.22f, 0.16f, 0.3f, 2.5f);
            spec.Spin = 360f; spec.Hot = 0.6f; spec.LifeJit = 0.1f;
            for (int i = 0; i < 6; i++)
            {
                // The sigils step 0.896 rad from 0.9, so they cover about 0.9 to 5.38 rad rather
                // than a full turn.
                float az = 0.9f + i * 0.896f;
                float pol = (i & 1) == 0 ? 0.3f : DOME_R;
                Vector3 dir = Round(e, az) * Mathf.Cos(pol) + Vector3.up * Mathf.Sin(pol);
                Vector3 target = c + dir * R;
                x.P.Homing(target + dir * 1.6f, 1, in spec, null, target, 14f, 0.2f);

                Fx2Shape sf = x.M.Sigil(target, Spr2.HexFill, pal.Main, 0.34f, 0.5f, false);
                sf.A0 = 0f; sf.Fade = 0.5f;
                // The offset is taken once at spawn, so each sigil keeps its place relative to the
                // body as it moves.
                sf.Follow = root; sf.FollowOffset = target - root.position;
                sf.OnTick = (s, k) => {
                    float t = s.Age - 0.14f;
                    s.A0 = t >= 0f ? 0.9f : 0f;
                    s.R0 = s.R1 = Mathf.Max(0.05f, 0.34f * OutBack(t / 0.12f));
                };
            }

            // Rising ring: starts just above the feet plane and climbs through the globe.
            float h0 = feetY + 0.03f - c.y;                               // start height relative to the centre
            float h1 = R * 0.94f;                                         // end height relative to the centre
            Fx2Shape cap = x.M.Ring(new Vector3(c.x, feetY + 0.03f, c.z), Vector3.up,
                                    pal.Core, Color.white, 1f, 1f, 0.36f, 0.05f);
            cap.Fade = 0.3f;
            cap.OnTick = (s, k) => {
                float up = h0 + (h1 - h0) * OutCubic(k);
                // The centre is read again every tick, so the ring tracks a moving fighter.
                s.Pos = Guard.GlobeCentre(f) + Vector3.up * up;
                // The slice radius is sqrt(R² − up²), kept at least 0.02. It is divided by
                // FxScale.W and the shape's SizeK to turn a world size into the shape's radius
                // units.
                s.R0 = s.R1 = Mathf.Sqrt(Mathf.Max(0.0004f, R * R - up * up)) / (FxScale.W * s.SizeK);
            };

            // The ring where the globe meets the feet plane, following the body, plus a
            // ground shockwave.
            float offC = c.y - feetY;                                     // globe centre above the feet plane
            // This is the radius where the feet plane cuts the globe. If the plane misses the
            // globe, the 0.0004 floor keeps it at 0.02.
            float rPlane = Mathf.Sqrt(Mathf.Max(0.0004f, R * R - offC * offC));
            Fx2Shape planeT = x.M.Ring(new Vector3(c.x, feetY + 0.03f, c.z), Vector3.up,
                                       pal.Main, Color.white, rPlane * 0.88f / worldW, rPlane * 1.06f / worldW, 0.5f, 0.07f);
            planeT.Follow = root; planeT.FollowOffset = planeT.Pos - root.position;
            Fx2Kit.Shockwave(x, new Vector3(c.x, feetY, c.z), pal.Main, Color.white, 1.9f, 0.3f, true, -1f);

            // Motes ride the surface, mirrored away from the side facing the camera.
            var mote = P2Spec.Make(Spr2.Glint, FxBlend.Add, Color.white, Clear(pal.Main),
                                   0.2f, 0.04f, 0.45f, 0f);
            mote.Hot = 0.8f; mote.FadeIn = 0.2f; mote.LifeJit = 0.4f; mote.Spin = 90f;
            // Density and count scaling can round to zero, so at least one mote is emitted.
            int motes = Mathf.Max(1, Mathf.RoundToInt(10f * x.Density * FxScale.Count));
            for (int i = 0; i < motes; i++)
            {
                Vector3 dir = new Vector3(x.S(), 0.15f + DOME_R * x.R(), x.S());
                dir.Normalize();
                float ce = dir.x * e.x + dir.z * e.z;
                // A lower point facing the camera is reflected across the vertical plane normal to
                // e, which moves it to the far side. Points with y of 0.75 or more stay put.
                if (ce > 0.2f && dir.y < 0.75f) { dir -= e * (2f * ce); dir.Normalize(); }
                x.P.Emit(c + dir * R, Vector3.zero, in mote);
            }

            // A hot core burst at the body's centre and a light flash at the globe.
            var core = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, pal.Core, Clear(pal.Main),
                                   0.1f, 0.04f, 0.6f, 0.9f);
            core.Up = 0.6f; core.Drag = 1.6f; core.Gravity = -0.5f; core.Swirl = 1.2f;
            core.Hot = 0.4f; core.Flicker = 0.3f;
            x.P.Burst(f.CenterWorld, 10, in core, Vector3.up, 2f, 0.8f);
            Fx2Kit.LightFlash(x, c, pal.Main, 0.45f, 2.2f, 0.35f, 0f);
        }
    }
}
