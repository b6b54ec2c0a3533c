/*
 * Plays a growth effect on a fighter, split on Fx.V2 into a charge, per-frame and bloom method on
 * each side. Charging spawns rising leaves, six ground leaves, a pillar or column and a light. It
 * also stores a mote spec for the per-frame stream and schedules the bloom at Burst through At.
 * Motes stream from just above the feet until 0.3 past Burst, so they overlap the bloom. The V2
 * path emits its spiral leaves as particles from four scheduled LeavesV2 calls rather than as
 * eight shapes.
 */
using UnityEngine;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
namespace Buddies.Arena.Moves
{
    /// <summary>REGROW. Eight leaves spiral up off the ground, a ring of six leaves opens around the feet and a soft
    /// pillar holds through the charge, then a grounded shock and a bloom of sparks and motes.</summary>
    internal sealed class CatalystRegrowFx : CatalystFx
    {
        /// <summary>
        /// Accumulator handed by reference to Stream each tick; the spec beside it is set in
        /// OnCharge.
        /// </summary>
        private float _accMote;
        private PSpec _mote;
        private float _accMote2;
        private P2Spec _mote2;

        protected override void Frame(float dt)
        {
            if (Fx.V2) { FrameV2(Fx.X2, dt); return; }
            // Motes keep streaming 0.3 past Burst, overlapping Bloom.
            if (T < Burst + 0.3f)
                Stream(ref _accMote, 28f, dt, X.A.FeetWorld + Vector3.up * 0.3f, _mote, Vector3.up, 1f, 0.6f); // growth rising off the feet
        }

        public override void OnCharge()
        {
            if (Fx.V2) { ChargeV2(Fx.X2); return; }
            Pal P = Pal; FighterView f = X.A; float burst = Burst;
            Vector3 feet = f.FeetWorld;
            for (int i = 0; i < 8; i++)
            {
                // Start angles step by 0.785 rad, about 45°, around the circle, and starts are
                // staggered 0.05 apart; each leaf lives 0.8 after its start.
                float a0 = i * 0.785f, t0 = i * 0.05f;
                FxShape g = Fx.M.Glyph(feet, Spr.Leaf, i % 3 == 0 ? P.Core : P.Main, 0.2f, t0 + 0.8f, false, FxBlend.Add);
                g.A0 = 0f; g.Fade = 0.35f; g.Spin = (i & 1) == 0 ? 200f : -220f;
                // Azimuth advances 3.2 rad per second of age, and the radius shrinks from 1.25 by
                // 30% per second. Height rises 2.6 per second, so at an age of 0.8 a leaf is 0.95
                // out and 2.28 up, still tracking FeetWorld.
                g.OnTick = (s, _) => { float a = s.Age - t0; if (a < 0f) { s.A0 = 0f; return; } float az = a0 + 3.2f * a, r = 1.25f * (1f - 0.3f * a); s.A0 = 0.95f; s.Pos = f.FeetWorld + new Vector3(Mathf.Cos(az) * r, 0.2f + 2.6f * a, Mathf.Sin(az) * r); };
            }
            Vector3 fd = FlatEye(feet);
            for (int i = 0; i < 6; i++)
            {
                // Angles fed to BespokeFx.Round start at 0.26 and step by 1.047 rad, about 60°.
                // Each leaf sits 0.9 out along d and 0.05 up.
                Vector3 d = BespokeFx.Round(fd, i * 1.047f + 0.26f); FxShape g = Fx.M.Glyph(feet + d * 0.9f + Vector3.up * 0.05f, Spr.Leaf, P.Main, 0.05f, burst + 0.35f, true, FxBlend.Add);
                g.R1 = 0.7f; g.GrowEase = Grow.OutBack; g.A0 = DOME_R; g.Fade = 0.4f; g.Angle = BespokeFx.FlatAngle(d) + 90f;
            }
            // The pillar lasts until 0.3 past Burst, matching the mote stream.
            Fx.M.Pillar(feet, P.Main, P.Core, 0.7f, 2.6f, burst + 0.3f, FxBlend.Add).A0 = 0.45f;
            _mote = PSpec.Make(Spr.Soft, FxBlend.Glow, P.Core, BespokeFx.Clear(P.Main), 0.12f, 0.05f, 0.9f, 0.3f);
            _mote.Up = 1.1f; _mote.Drag = 1.2f; _mote.Gravity = -0.5f;
            At(burst, Bloom);
            Lit(P.Main, 0.14f, burst + 0.2f);
        }
        private void Bloom()
        {
            Pal P = Pal; FighterView f = X.A; Vector3 c = f.CenterWorld;
            Fx.Shock(f.FeetWorld, P.Main, 1.6f, 0.35f, true, 0.3f); // the grounded legibility shockwave
            Fx.Shock(c, P.Core, 1.2f, 0.26f, false, 0.2f);
            {
                PSpec lp = PSpec.Make(Spr.Plus, FxBlend.Add, P.Main, BespokeFx.Clear(P.Main), 0.18f, 0.12f, 0.8f, 1.2f); lp.Gravity = -1.5f; lp.Drag = 1.6f;
                Fx.P.Burst(c, 10, lp, Vector3.up, 1.6f, 0.4f);
            }
            Fx.Motes(c, P.Core, 14, 1.6f, 1.2f, 0.12f, 0.8f, 0.5f);
            f.Flash(P.Main, 0.4f, 0.3f);
            Lit(P.Main, 0.2f, 0.35f);
        }
        private void ChargeV2(Fx2 x)
        {
            Pal P = Pal; FighterView f = X.A; float burst = Burst;
            Vector3 feet = f.FeetWorld;
            // Four calls 0.1 apart, each emitting two leaves, make eight rising leaves in all, the
            // same count as the non-V2 spiral.
            At(0f, LeavesV2); At(0.1f, LeavesV2); At(0.2f, LeavesV2); At(0.3f, LeavesV2);
            Vector3 fd = FlatEye(feet);
            for (int i = 0; i < 6; i++)
            {
                Vector3 d = BespokeFx.Round(fd, i * 1.047f + 0.26f);
                Fx2Shape g = x.M.Sigil(feet + d * 0.9f, Spr2.Leaf, P.Main, 0.62f, burst + 0.35f, true);
                // Atan2(d.x, d.z) gives the heading about the vertical axis measured from +z, in
                // degrees.
                g.Spin = 0f; g.Angle = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; g.Fade = 0.4f; g.A0 = 0.9f;
            }
            x.M.Column(feet, 0.7f, 2.6f, P.Main, P.Core, burst + 0.3f, ColumnStyle.Light, -1).A0 = 0.45f;
            _mote2 = P2Spec.Make(Spr2.GlowHot, FxBlend.Glow, P.Core, BespokeFx.Clear(P.Main), 0.11f, 0.04f, 0.9f, 0.3f);
            _mote2.Up = 1.1f; _mote2.Drag = 1.2f; _mote2.Gravity = -0.5f; _mote2.Swirl = 1.5f; _mote2.Flicker = 0.25f;
            At(burst, BloomV2);
            Fx2Kit.LightFlash(x, f.CenterWorld, P.Main, 0.45f, 2f, burst + 0.3f, 0f);
        }
        private void LeavesV2()
        {
            // As a scheduled callback, this returns early if Fx.X2 is null by the time it runs.
            Fx2 x = Fx.X2; if (x == null) return; Pal P = Pal; FighterView f = X.A;
            P2Spec r = P2Spec.Make(Spr2.Leaf, FxBlend.Glow, P.Main, BespokeFx.Alpha(P.Core, 0f), 0.22f, 0.18f, DOME_R, -0.12f);
            r.Up = 1.15f; r.Swirl = 3.2f; r.Drag = 0.3f; r.Spin = 210f; r.FadeIn = 0.12f; r.Hot = 0.2f; r.LifeJit = 0.1f; r.SpeedJit = 0.2f;
            x.P.RingBurst(f.FeetWorld + Vector3.up * 0.2f, 2, r, Vector3.up, 1.25f / FxScale.W);
        }
        private void FrameV2(Fx2 x, float dt)
        {
            if (T < Burst + 0.3f)
                Stream2(x, ref _accMote2, 28f, dt, X.A.FeetWorld + Vector3.up * 0.3f, _mote2, Vector3.up, 1f, 0.6f);
        }
        private void BloomV2()
        {
            Fx2 x = Fx.X2; if (x == null) return;
            Pal P = Pal; FighterView f = X.A; Vector3 c = f.CenterWorld;
            Fx2Kit.Shockwave(x, f.FeetWorld, P.Main, Color.white, 1.6f, 0.35f, true, -1f);
            Fx2Kit.Shockwave(x, c, P.Core, Color.white, 1.2f, 0.26f, false, -1f);
            P2Spec sp = P2Spec.Make(Spr2.Plus, FxBlend.Add, P.Main, BespokeFx.Clear(P.Main), 0.18f, 0.12f, 0.8f, 1.2f); sp.Up = 0.7f; sp.Drag = 1.6f; sp.Gravity = -0.6f; sp.Hot = 0.4f;
            x.P.Burst(c, 10, sp, Vector3.up, 1.6f, 0.4f);
            // The bloom reuses the streamed mote spec with Speed 1.6 for 14 motes, the same count
            // the non-V2 Bloom passes to Fx.Motes.
            P2Spec mote = _mote2; mote.Speed = 1.6f; x.P.Burst(c, 14, mote, Vector3.up, 2f, 0.5f);
            P2Spec lp = P2Spec.Make(Spr2.Leaf, FxBlend.Glow, P.Main, BespokeFx.Alpha(P.Core, 0f), 0.2f, 0.14f, 0.9f, 2.2f); lp.Drag = 1.4f; lp.Gravity = 1.2f; lp.Spin = 260f;
            x.P.Burst(c, 8, lp, Vector3.up, 1.4f, 0.3f);
            f.Flash(P.Main, 0.4f, 0.3f);
            Fx2Kit.LightFlash(x, c, P.Main, 0.6f, 2f, 0.4f, 0f);
        }
    }
}
