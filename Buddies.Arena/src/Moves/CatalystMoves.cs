/*
 * Drives the charge visuals for two catalyst moves, each with a legacy path and a second path
 * taken whenever Fx.V2 is set. OnCharge places shapes that follow the fighter, builds the particle
 * specs, and hands a finishing callback to At with the Burst duration. Frame then streams
 * particles each tick through fractional accumulators until 0.25 s past Burst. Specs, accumulators
 * and the vent direction are fields shared by OnCharge, Frame and the queued callbacks, so
 * OnCharge must run before them, and each path uses only its own set of fields.
 */
namespace Buddies.Arena.Moves {
    using Buddies.Arena.Fighters;
    using Buddies.Arena.Fx;
    using UnityEngine;

    /// <summary>
    /// Overclock charge: two gears beside the fighter, steam vents at 0.28 s and 0.50 s, rising hex
    /// and heat particles, and a crown burst at Burst.
    /// </summary>
    internal sealed class CatalystOverclockFx : CatalystFx
    {
        /// <summary>
        /// Emission accumulators for the legacy Frame; the hex and heat rates carry fractional
        /// counts between ticks.
        /// </summary>
        private float _accFlash, _accHex, _accHeat;
        private PSpec _hex, _heat;

        public override void OnCharge()
        {
            // The V2 branch returns at once, so _hex and _heat stay unset on that path and the
            // legacy Frame must not run with it.
            if (Fx.V2) { ChargeV2(Fx.X2); return; }
            Pal p = Pal; FighterView f = X.A; float dur = Burst;
            CamAxes(out Vector3 right, out _);
            // The camera's right axis is flattened onto the ground; if it is near vertical
            // (squared length at most 1e-6), world right is used so the gears still get a side.
            right.y = 0f; right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            Vector3 sideL = -right * 1.15f + Vector3.up * 1.75f;
            // sideR sits 0.55 further along -right and 0.78 higher than sideL, so it ends up 1.70
            // along -right and 2.53 up from the feet.
            Vector3 sideR = sideL - right * 0.55f + Vector3.up * 0.78f;
            // k = 0 gives the larger Main-coloured gear spinning at 120; k = 1 gives the smaller
            // Core-coloured gear spinning the other way at -162.
            for (int k = 0; k < 2; k++)
            {
                float sz = k == 0 ? 0.62f : 0.46f; float spin = k == 0 ? 120f : -162f;
                Vector3 off = k == 0 ? sideL : sideR;
                FxShape g = Fx.M.Glyph(f.FeetWorld + off, Spr.Gear, k == 0 ? p.Main : p.Core, 0.05f, dur + 0.4f, false, FxBlend.Add);
                g.A0 = 0.9f; g.Fade = 0.35f;
                // sz, spin and off are declared inside the loop, so each gear's closure keeps its
                // own values. The radius grows with OutBack over the first 0.25 s, with a floor of
                // 0.05, the spin triples once Age passes dur, and the position is reset to the
                // feet each tick so the gear follows the fighter.
                g.OnTick = (s, _) => { s.R0 = s.R1 = Mathf.Max(0.05f, sz * BespokeFx.OutBack(s.Age / 0.25f)); s.Spin = s.Age > dur ? spin * 3f : spin; s.Pos = f.FeetWorld + off; };
            }

            _hex = PSpec.Make(Spr.HexFill, FxBlend.Add, p.Core, BespokeFx.Clear(p.Main), 0.16f, 0.12f, 0.2f, 0f);
            _hex.LifeJit = 0.3f;
            _heat = PSpec.Make(Spr.Soft, FxBlend.Add, BespokeFx.Alpha(p.Main, 0.25f), BespokeFx.Clear(p.Main), 0.3f, 0.5f, 0.7f, 0.3f);
            _heat.Up = 1.2f; _heat.Drag = 1.0f;

            // side, steam and sc are copied into locals before the lambdas below capture them.
            Vector3 side = right;
            Color steam = new Color(0.92f, 0.94f, 0.98f);
            Color sc = p.Core;
            // The two vents fire on opposite sides of the chest, +side at 0.28 s and -side at 0.50
            // s.
            At(0.28f, () => { Fx.Smoke(f.CenterWorld + side * 0.95f, steam, 2, 0.45f, 0.6f); Fx.Sparks(f.HeadWorld, sc, 8, 4f, Vector3.up, 1.2f, 0.08f, 0.3f); });
            At(0.50f, () => { Fx.Smoke(f.CenterWorld - side * 0.95f, steam, 2, 0.45f, 0.6f); Fx.Sparks(f.HeadWorld, sc, 8, 4f, Vector3.up, 1.2f, 0.08f, 0.3f); });

            // The crown is queued at dur, the same moment the gears' spin triples.
            At(dur, Crown);
            Lit(p.Main, 0.14f, dur + 0.2f);
        }

        protected override void Frame(float dt)
        {
            if (Fx.V2) { FrameV2(Fx.X2, dt); return; }
            // After Burst + 0.25 s nothing more is emitted; the shapes and queued events are left
            // to finish on their own.
            if (T > Burst + 0.25f) { return; }
            FighterView f = X.A; Pal p = Pal;

            // The flash strength varies from 0.3 to 0.5 through Fx.R().
            if (BespokeFx.Every(ref _accFlash, 0.11f, dt)) { f.Flash(p.Main, 0.3f + 0.2f * Fx.R(), 0.05f); }

            Vector3 chest = f.CenterWorld;
            // Hex particles start 0.9 out from the chest along ToEye(chest) and drift upward.
            Stream(ref _accHex, 26f, dt, chest + ToEye(chest) * 0.9f, _hex, Vector3.up, 2f, 0.3f);
            Stream(ref _accHeat, 20f, dt, f.FeetWorld + Vector3.up * 0.5f, _heat, Vector3.up, 0.4f, 0.5f);
        }

        /// <summary>
        /// Burst played at Burst time: two shocks (one at the chest, one at the feet), a spark
        /// shower from the head, a fighter flash and a light pulse.
        /// </summary>
        private void Crown()
        {
            Pal p = Pal; FighterView f = X.A;
            Fx.Shock(f.ChestWorld, p.Main, 1.3f, 0.28f, false, 0.3f);
            Fx.Shock(f.FeetWorld, p.Core, 1.4f, 0.30f, true, 0.2f);
            Fx.Sparks(f.HeadWorld, p.Core, 18, 6f, Vector3.up, 1.1f, 0.1f, 0.35f);
            f.Flash(p.Main, 0.5f, 0.15f);
            Lit(p.Main, 0.20f, 0.3f);
        }

        /// <summary>
        /// Mirrors OnCharge with the second system, adding heat haze at the feet and a light flash
        /// that lasts the whole charge.
        /// </summary>
        private void ChargeV2(Fx2 x)
        {
            Pal p = Pal; FighterView f = X.A; float dur = Burst;
            CamAxes(out Vector3 right, out _);
            right.y = 0f; right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            Vector3 sideL = -right * 1.15f + Vector3.up * 1.75f;
            Vector3 sideR = sideL - right * 0.55f + Vector3.up * 0.78f;
            for (int k = 0; k < 2; k++)
            {
                float sz = k == 0 ? 0.62f : 0.46f; float spin = k == 0 ? 120f : -162f;
                Vector3 off = k == 0 ? sideL : sideR;
                Fx2Shape g = x.M.Sigil(f.FeetWorld + off, Spr2.Gear, k == 0 ? p.Main : p.Core, sz, dur + 0.4f, false);
                g.A0 = 0.9f; g.Fade = 0.35f;
                g.OnTick = (s, _) => { s.R0 = s.R1 = Mathf.Max(0.05f, sz * BespokeFx.OutBack(s.Age / 0.25f)); s.Spin = s.Age > dur ? spin * 3f : spin; s.Pos = f.FeetWorld + off; };
            }

            _hex2 = P2Spec.Make(Spr2.HexFill, FxBlend.Add, p.Core, BespokeFx.Clear(p.Main), 0.16f, 0.12f, 0.2f, 0f);
            _hex2.LifeJit = 0.3f; _hex2.Hot = 0.4f;
            _heat2 = P2Spec.Make(Spr2.HeatWisp, FxBlend.Add, BespokeFx.Alpha(p.Main, 0.30f), BespokeFx.Clear(p.Main), 0.30f, 0.50f, 0.70f, 0.20f);
            _heat2.Up = 1.2f; _heat2.Drag = 1.0f; _heat2.Erode1 = 0.6f;
            x.D.Haze(f.FeetWorld + Vector3.up * 0.3f, 1.4f, 0.014f, dur + 0.4f, 1.2f);

            // The flattened right axis is kept in a field because VentRight and VentLeft take no
            // arguments and read it when their time comes.
            _side2 = right;
            At(0.28f, VentRight);
            At(0.50f, VentLeft);

            At(dur, CrownV2);
            Fx2Kit.LightFlash(x, f.CenterWorld, p.Main, 0.4f, 2f, dur + 0.3f, 0.3f);
        }

        private Vector3 _side2;
        private float _accFlash2, _accHex2, _accHeat2;
        private P2Spec _hex2, _heat2;

        /// <summary>
        /// VentRight uses +_side2 and VentLeft uses -_side2, matching the legacy vent order.
        /// </summary>
        private void VentRight() { VentV2(_side2); }
        private void VentLeft() { VentV2(-_side2); }

        private void VentV2(Vector3 side)
        {
            // Queued callbacks may run after the second system is gone, so a null X2 skips the
            // vent.
            Fx2 x = Fx.X2; if (x == null) { return; }
            FighterView f = X.A; Pal p = Pal;
            P2Spec steam = P2Spec.Make(Spr2.Steam, FxBlend.Normal, new Color(0.92f, 0.94f, 0.98f, 0.5f), new Color(0.92f, 0.94f, 0.98f, 0f), 0.2f, 0.55f, 0.7f, 1.6f);
            steam.Drag = 2.2f; steam.Up = 0.5f; steam.Spin = 30f;
            // Four steam puffs are thrown toward the side and slightly upward, with drag 2.2
            // slowing them quickly.
            x.P.Burst(f.CenterWorld + side * 0.95f, 4, steam, side + Vector3.up * 0.4f, 0.5f, 0.1f);
            Fx2Kit.SparkShower(x, f.HeadWorld + Vector3.up * 0.4f, p.Core, p.Main, 8, 4f, Vector3.up, 1.2f);
        }

        private void FrameV2(Fx2 x, float dt)
        {
            // The same 0.25 s cutoff past Burst as the legacy Frame.
            if (T > Burst + 0.25f) { return; }
            FighterView f = X.A; Pal p = Pal;
            if (BespokeFx.Every(ref _accFlash2, 0.11f, dt)) { f.Flash(p.Main, 0.3f + 0.2f * x.R(), 0.05f); }

            // The rate is 26 per second scaled by density capped at 1. For example, dt = 0.05 at
            // full density adds 1.3, so one particle is emitted and 0.3 carries to the next tick.
            _accHex2 += 26f * Mathf.Min(1f, x.Density) * dt;
            int nh = (int)_accHex2; _accHex2 -= nh;
            for (int h = 0; h < nh; h++)
            {
                // Hex particles spawn at random body points between 0.15 and 0.80 of the range
                // BodyPt2 takes, with no velocity.
                x.P.Emit(BodyPt2(x, f, 0.15f + 0.65f * x.R(), true), Vector3.zero, _hex2);
            }
            Stream2(x, ref _accHeat2, 20f, dt, f.FeetWorld + Vector3.up * 0.5f, _heat2, Vector3.up, 0.4f, 0.5f);
        }

        private void CrownV2()
        {
            // The same null guard as VentV2, since the crown also runs from the queue.
            Fx2 x = Fx.X2; if (x == null) { return; }
            Pal p = Pal; FighterView f = X.A;
            Fx2Kit.Shockwave(x, f.ChestWorld, p.Main, Color.white, 1.3f, 0.28f, false);
            Fx2Kit.Shockwave(x, f.FeetWorld, p.Core, Color.white, 1.4f, 0.30f, true);
            Fx2Kit.SparkShower(x, f.HeadWorld + Vector3.up * 0.4f, p.Core, p.Main, 18, 6f, Vector3.up, 1.1f);
            f.Flash(p.Main, 0.5f, 0.15f);
            Fx2Kit.LightFlash(x, f.CenterWorld, p.Main, 0.6f, 2f, 0.3f, 0f);
        }
    }

    /// <summary>
    /// Surge charge: a magma decal at the feet, embers whose rate builds over the charge, random
    /// arcs and flashes, then an eruption at Burst.
    /// </summary>
    internal sealed class CatalystSurgeFx : CatalystFx
    {
        private float _accEmber, _accArc, _accEye;
        private PSpec _ember;
        /// <summary>
        /// The orange magma tint is shared by the decals, embers, flames and light.
        /// </summary>
        private static readonly Color Magma = ArenaColors.Hex(0xFF8A3C, 1f);

        public override void OnCharge()
        {
            if (Fx.V2) { ChargeV2(Fx.X2); return; }
            Pal p = Pal; FighterView f = X.A; float dur = Burst;
            Vector3 at = f.FeetWorld;
            FxShape g = Fx.M.Decal(at, Magma, p.Main, 0.30f, 1.15f, dur + 0.5f, FxBlend.Glow, 0.72f, 0.2f, DOME_R);
            g.A0 = 0.9f; g.Fade = 0.4f;
            // Sets _Scroll on the outer decal's material so its texture pans while it is shown.
            g.Mat.SetVector("_Scroll", new Vector4(0.40f, 0.25f, 0f, 0f));
            FxShape h = Fx.M.Decal(at, p.Core, Magma, 0.20f, 0.9f, dur + 0.5f, FxBlend.Glow, 0f, 0f, 0.8f);
            h.A0 = 0.45f; h.Fade = 0.4f;

            // Embers start in Core, shift toward Magma, and fall back under gravity 5.
            _ember = PSpec.Make(Spr.Dot, FxBlend.Add, p.Core, Magma, 0.08f, 0.03f, 0.8f, 3.2f);
            _ember.Gravity = 5f; _ember.Drag = 0.8f; _ember.Hot = 0.9f; _ember.LifeJit = 0.4f;

            At(dur, Erupt);
            Lit(p.Main, 0.16f, dur + 0.2f);
        }

        protected override void Frame(float dt)
        {
            if (Fx.V2) { FrameV2(Fx.X2, dt); return; }
            if (T > Burst + 0.25f) { return; }
            FighterView f = X.A; Pal p = Pal;
            // r runs from 0 to 1 over the charge, so the ember rate rises from 20 to 80 per
            // second; at half of Burst it is 50.
            float r = Mathf.Clamp01(T / Burst);
            Stream(ref _accEmber, 20f + 60f * r, dt, f.FeetWorld + Vector3.up * 0.2f, _ember, Vector3.up, 0.5f, 0.4f);

            if (BespokeFx.Every(ref _accArc, 0.08f, dt))
            {
                // Each arc is centred at a random offset around the chest, up to 0.5 sideways and
                // 0.7 vertically, using Fx.S().
                Fx.Arcs(f.CenterWorld + new Vector3(Fx.S() * 0.5f, Fx.S() * 0.7f, Fx.S() * 0.5f), p, 1, 0.8f, 0.1f, 0.04f);
            }
            if (BespokeFx.Every(ref _accEye, 0.14f, dt)) { f.Flash(p.Main, 0.3f, 0.05f); }
        }

        private void Erupt()
        {
            Pal p = Pal; FighterView f = X.A;
            Vector3 at = f.FeetWorld;
            // A palette is built for the flames with Magma as main and the move's main colour as
            // deep, keeping the move's core.
            Pal magma = new Pal { Core = p.Core, Main = Magma, Deep = p.Main };
            Fx.Flames(at, magma, 20, 6.5f, 0.42f, 0.50f, 0.35f, Vector3.up, 0.4f);
            FxShape col = Fx.M.Pillar(at, p.Main, p.Core, 0.6f, 3f, 0.45f, FxBlend.Add);
            col.A0 = 0.8f;
            // Only the burst speed is raised to 5 for the eruption.
            PSpec e = _ember; e.Speed = 5f;
            Fx.P.Burst(at + Vector3.up * 0.3f, 24, e, Vector3.up, 0.6f, 0.3f);
            Fx.Shock(at, p.Main, 1.8f, 0.35f, true, 0.3f);
            f.Flash(p.Core, 0.5f, 0.15f);
            Lit(Magma, 0.25f, 0.4f);
        }

        private void ChargeV2(Fx2 x)
        {
            Pal p = Pal; FighterView f = X.A; float dur = Burst;
            Vector3 at = f.FeetWorld;
            // Lays a dark scorch mark, tinted with Magma, that outlasts the charge by 0.6 s.
            x.M.Decal(at, DecalKind.Scorch, new Color(0.14f, 0.05f, 0.05f, DOME_R), Magma, 1.15f, dur + 0.6f, 0.30f, 6f);
            Fx2Shape ring = x.M.Ring(at + Vector3.up * 0.03f, Vector3.up, Magma, p.Core, DOME_R, 0.95f, dur + 0.5f, 0.16f);
            ring.Fade = 0.30f;

            _ember2 = P2Spec.Make(Spr2.Ember, FxBlend.Add, p.Core, BespokeFx.Clear(Magma), 0.08f, 0.03f, 0.8f, 3.2f);
            _ember2.Gravity = 5f; _ember2.Drag = 0.8f; _ember2.Hot = 0.9f; _ember2.LifeJit = 0.4f;
            // Embers on this path die when they reach the floor.
            _ember2.Flicker = 0.5f; _ember2.Floor = FloorHit.Die;
            // Fire flipbook particles rise through negative gravity and upward drift; FrameV2
            // emits them in a ring and EruptV2 reuses them.
            _fire2 = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, 0, 0.22f, 0.34f, 0.45f, 0.1f);
            _fire2.Up = 0.9f; _fire2.Gravity = -0.6f; _fire2.Drag = 1.6f; _fire2.Hot = 0.4f;
            _fire2.Erode1 = 0.7f; _fire2.Edge = 0.5f; _fire2.FadeIn = 0.15f;

            // Only the eruption is queued on this path; there are no vents.
            At(dur, EruptV2);
            Fx2Kit.LightFlash(x, at + Vector3.up * 0.6f, Magma, 0.5f, 2.2f, dur + 0.3f, 0.4f);
        }

        private float _accEmber2, _accFire2, _accArc2, _accEye2;
        private P2Spec _ember2, _fire2;

        private void FrameV2(Fx2 x, float dt)
        {
            if (T > Burst + 0.25f) { return; }
            FighterView f = X.A; Pal p = Pal;
            float r = Mathf.Clamp01(T / Burst);
            Vector3 at = f.FeetWorld;
            Stream2(x, ref _accEmber2, 20f + 60f * r, dt, at + Vector3.up * 0.2f, _ember2, Vector3.up, 0.5f, 0.4f);

            // The ring radius 0.9 is scaled by FxScale.W and FxScale.Size.
            float rr = 0.9f * FxScale.W * FxScale.Size;
            _accFire2 += 18f * Mathf.Min(1f, x.Density) * dt;
            int nf = (int)_accFire2; _accFire2 -= nf;
            for (int i = 0; i < nf; i++)
            {
                // Each fire particle gets a random angle on the ring at height 0.15 above the
                // feet.
                float a = x.R() * Mathf.PI * 2f;
                x.P.Emit(at + new Vector3(Mathf.Cos(a) * rr, 0.15f, Mathf.Sin(a) * rr), Vector3.zero, _fire2);
            }

            if (BespokeFx.Every(ref _accArc2, 0.08f, dt))
            {
                Vector3 pos = f.Motion.position; Vector3 eye = FlatEye(pos);
                float reach = f.HalfWidth * 1.1f, height = f.StandHeight;
                // la is drawn from 0.7 to 5.6 and lb lies 0.5 to 1.1 beyond it, so both ends of an
                // arc sit on a ring of HalfWidth × 1.1 around the fighter, each at 0.15 to 0.75 of
                // StandHeight.
                float la = 0.7f + 4.9f * x.R(); float lb = la + 0.5f + 0.6f * x.R();
                Vector3 a0 = pos + BespokeFx.Round(eye, la) * reach + Vector3.up * (height * (0.15f + 0.6f * x.R()));
                Vector3 a1 = pos + BespokeFx.Round(eye, lb) * reach + Vector3.up * (height * (0.15f + 0.6f * x.R()));
                x.M.Arc(a0, a1, p.Main, 0.05f, 0.1f + 0.05f * x.R());
            }
            if (BespokeFx.Every(ref _accEye2, 0.14f, dt)) { f.Flash(p.Main, 0.3f, 0.05f); }
        }

        private void EruptV2()
        {
            // Returns if X2 is gone by the time the queued eruption runs.
            Fx2 x = Fx.X2; if (x == null) { return; }
            Pal p = Pal; FighterView f = X.A;
            Vector3 at = f.FeetWorld;
            x.M.Column(at, 0.6f, 3f, Magma, p.Core, 0.5f, ColumnStyle.Fire).A0 = 0.8f;
            // The fire burst uses larger, faster and more buoyant settings than the streamed fire.
            P2Spec f2 = _fire2; f2.Speed = 2.6f; f2.Size0 = 0.3f; f2.Size1 = 0.5f; f2.Up = 1.6f;
            x.P.Burst(at + Vector3.up * 0.3f, 16, f2, Vector3.up, 0.8f, 0.4f);
            P2Spec e = _ember2; e.Speed = 5f;
            x.P.Burst(at + Vector3.up * 0.3f, 24, e, Vector3.up, 0.6f, 0.3f);
            Fx2Kit.Shockwave(x, at, p.Main, Color.white, 1.8f, 0.35f, true);
            x.D.Haze(at + Vector3.up * 0.5f, 1.6f, 0.020f, 0.7f, 1.4f);
            f.Flash(p.Core, 0.5f, 0.15f);
            Fx2Kit.LightFlash(x, at + Vector3.up, Magma, DOME_R, 2.6f, 0.45f, 0.4f);
        }
    }
}
