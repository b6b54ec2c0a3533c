/*
 * Drives a charge-then-snap visual for a fighter, with two parallel paths picked by Fx.V2:
 * OnCharge, Frame and Snap, or ChargeV2, FrameV2 and SnapV2. The charge method builds particle
 * specs and stores them in fields. It spawns time-driven shapes and uses At to schedule the snap
 * at Burst. Frame then reads those spec fields and the flicker timer every tick. So the charge
 * method has to run before Frame streams anything. Streaming and flicker stop 0.2 after Burst,
 * which lets the rising particles briefly outlast the snap.
 */
using UnityEngine;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
namespace Buddies.Arena.Moves
{
    /// <summary>PHASE SHIFT. Pixels and motes rise straight off the body with sharp flicker flashes, three ghost shells
    /// slide sideways off the body while counter-rings sweep up and down it, then everything homes back in on the snap.
    /// The whole point is you are harder to hit.</summary>
    internal sealed class CatalystPhaseFx : CatalystFx
    {
        /// <summary>
        /// Accumulators handed by reference to Stream, so whatever Stream keeps in them survives
        /// from frame to frame.
        /// </summary>
        private float _accMote;
        private float _accPix;
        /// <summary>
        /// Value of T at which the next flicker flash fires; OnCharge seeds it, and every flash
        /// moves it forward.
        /// </summary>
        private float _nextFlick;
        /// <summary>
        /// Filled in by OnCharge and read by Frame on every tick while streaming lasts.
        /// </summary>
        private PSpec _mote;
        private PSpec _pix;
        /// <summary>
        /// V2 counterparts of the fields above, used only when Fx.V2 is set.
        /// </summary>
        private float _accPx2;
        private float _accMote2;
        private float _nextFlick2;
        private P2Spec _px2;
        private P2Spec _mote2;

        protected override void Frame(float dt)
        {
            if (Fx.V2) { FrameV2(Fx.X2, dt); return; }
            FighterView f = X.A;
            Pal P = Pal;
            // The window runs 0.2 past Burst, so pixels and motes keep rising just after Snap.
            if (T < Burst + 0.2f)
            {
                // The next flash comes 0.06 plus 0.08 times a fresh Fx.R() draw later; with a draw
                // of 0.5 that is 0.1, giving an uneven flicker.
                if (T >= _nextFlick) { f.Flash(P.Main, 0.35f + 0.3f * Fx.R(), 0.05f); _nextFlick = T + 0.06f + 0.08f * Fx.R(); }
                Stream(ref _accPix, 40f, dt, f.CenterWorld, _pix, Vector3.up, 2f, 0.55f);
                Stream(ref _accMote, 25f, dt, f.CenterWorld, _mote, Vector3.up, 2f, 0.5f);
            }
        }

        public override void OnCharge()
        {
            if (Fx.V2) { ChargeV2(Fx.X2); return; }
            Pal P = Pal; FighterView f = X.A; float burst = Burst;
            _mote = PSpec.Make(Spr.Soft, FxBlend.Glow, BespokeFx.Alpha(P.Main, 0.8f), BespokeFx.Clear(P.Deep), 0.14f, 0.05f, 0.6f, 0.4f);
            _mote.Gravity = -1.2f; _mote.Drag = 1.5f;
            _pix = PSpec.Make(Spr.Diamond, FxBlend.Add, P.Core, BespokeFx.Clear(P.Main), 0.1f, 0.05f, 0.5f, 0.3f);
            _pix.Gravity = -1.6f; _pix.Drag = 1.2f;

            // The camera axis is flattened onto the ground; when it is nearly vertical (squared
            // length at most 1e-6) it falls back to world right rather than normalizing a
            // near-zero vector.
            CamAxes(out Vector3 ca, out _); ca.y = 0f; ca = ca.sqrMagnitude > 1e-6f ? ca.normalized : Vector3.right;
            for (int i = 0; i < 3; i++)
            {
                // The shells start at 0.08, 0.24 and 0.40 and alternate right, left, right along
                // the flattened camera axis.
                float t0 = 0.08f + i * 0.16f, dir = (i & 1) == 0 ? 1f : -1f;
                // Drift lengths grow 0.9, 1.25, 1.6 with a small 0.1 lift, so the later shells
                // slide further.
                Vector3 drift = ca * (dir * (0.9f + 0.35f * i)) + Vector3.up * 0.1f;
                // A lifetime of t0 + 0.42 gives each shell 0.42 after its own start; A0 starts at
                // zero so it stays hidden until then.
                FxShape g = Fx.M.Shell(f.CenterWorld, P.Main, P.Core, 0.46f, 0.56f, t0 + 0.42f, FxBlend.Glow); g.A0 = 0f; g.Fade = 0.6f;
                g.Mat.SetFloat("_Core", 0.05f); g.Mat.SetFloat("_Power", 2.2f);
                // t0 and drift are declared inside the loop body, so each closure captures its own
                // values rather than the last iteration's.
                g.OnTick = (s, _) =>
                {
                    float a = s.Age - t0;
                    s.A0 = a >= 0f ? 0.5f : 0f;
                    // a / 0.4 reaches 1 at 0.4 after the start, 0.02 before the shell's lifetime
                    // ends.
                    s.Pos = f.CenterWorld + drift * BespokeFx.OutCubic(a / 0.4f);
                };
            }
            for (int i = 0; i < 3; i++)
            {
                // Rings start at 0, 0.2 and 0.4; even rings climb from 0.1 to 2.4 above the feet
                // over 0.2, and the odd ring descends.
                float t0 = i * 0.2f;
                bool up2 = (i & 1) == 0;
                FxShape r = Fx.M.Ring(f.FeetWorld, Vector3.up, P.Core, 0.52f, 0.52f, t0 + 0.2f, FxBlend.Add, 0.16f); r.A0 = 0f; r.Fade = 0.2f;
                r.OnTick = (s, _) =>
 {
     float e = (s.Age - t0) / 0.2f;
     s.A0 = e >= 0f ? 0.8f : 0f;
     // Clamping holds a ring at an end of its sweep before its start (negative e) and after the
     // sweep finishes.
     float t = Mathf.Clamp01(up2 ? e : 1f - e);
     s.Pos = f.FeetWorld + Vector3.up * (0.1f + 2.3f * t);
 };
            }
            // The first flicker falls at T = 0.04, and Frame reschedules each one after it.
            _nextFlick = 0.04f;
            At(burst, Snap);
        }
        private void Snap()
        {
            Pal P = Pal; FighterView f = X.A; Vector3 c = f.CenterWorld;
            PSpec re = PSpec.Make(Spr.Soft, FxBlend.Add, P.Core, BespokeFx.Clear(P.Main), 0.14f, 0.05f, 0.5f, 1.2f);
            Fx.P.Homing(c, 16, re, f.Motion, c - f.Motion.position, 10f, 1.4f);
            Fx.Shock(c, P.Main, 1.3f, 0.3f, false, 0.3f); Fx.Shock(f.FeetWorld, P.Main, 1.4f, 0.3f, true, 0.2f);
            f.Flash(P.Core, 0.5f, 0.12f);
            Lit(P.Main, 0.16f, 0.3f);
        }

        // ================= BESPOKE V2 =================
        private void ChargeV2(Fx2 x)
        {
            Pal P = Pal; FighterView f = X.A; float burst = Burst;
            _px2 = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, P.Core, BespokeFx.Clear(P.Main), 0.1f, 0.05f, 0.5f, 0.3f);
            _px2.Up = 0.7f; _px2.Drag = 1.2f; _px2.Erode1 = DOME_R; _px2.Edge = 0.6f; _px2.Flicker = 0.4f; _px2.Hot = 0.3f;
            _mote2 = P2Spec.Make(Spr2.GlowHot, FxBlend.Glow, BespokeFx.Alpha(P.Main, 0.8f), BespokeFx.Clear(P.Deep), 0.13f, 0.05f, 0.6f, 0.4f);
            _mote2.Up = 0.55f; _mote2.Drag = 1.5f; _mote2.Gravity = -0.5f; _mote2.Swirl = 1.2f;
            // three sideways pixel echoes in place of the ghost shells
            At(0.08f, EchoA); At(0.24f, EchoB); At(0.4f, EchoC);
            for (int i = 0; i < 3; i++)
            {
                float t0 = i * 0.2f;
                bool up2 = (i & 1) == 0;
                // Same sweep timing as the non-V2 rings, but the visible alpha is DOME_R.
                Fx2Shape r = x.M.Ring(f.FeetWorld, Vector3.up, P.Core, Color.white, 0.52f, 0.52f, t0 + 0.2f, 0.04f); r.A0 = 0f; r.Fade = 0.2f;
                r.OnTick = (s, _) =>
                {
                    float e = (s.Age - t0) / 0.2f;
                    s.A0 = e >= 0f ? DOME_R : 0f;
                    float t = Mathf.Clamp01(up2 ? e : 1f - e);
                    s.Pos = f.FeetWorld + Vector3.up * (0.1f + 2.3f * t);
                };
            }
            _nextFlick2 = 0.04f;
            At(burst, SnapV2);
        }
        private void EchoA() { EchoV2(0); }
        private void EchoB() { EchoV2(1); }
        private void EchoC() { EchoV2(2); }
        private void EchoV2(int i)
        {
            // Scheduled callbacks run later, so the echo bails out if Fx.X2 is null by then.
            Fx2 x = Fx.X2; if (x == null) return;
            Pal P = Pal; FighterView f = X.A;
            CamAxes(out Vector3 ca, out _); ca.y = 0f; ca = ca.sqrMagnitude > 1e-6f ? ca.normalized : Vector3.right;
            // Same sideways drift as ghost shell i, without the upward lift.
            Vector3 drift = ca * (((i & 1) == 0 ? 1f : -1f) * (0.9f + 0.35f * i));
            P2Spec px = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, BespokeFx.Alpha(P.Main, 0.75f), BespokeFx.Clear(P.Core), 0.11f, 0.07f, 0.45f, 0f);
            px.Drag = 2.2f; px.Erode1 = 0.9f; px.Edge = 0.6f; px.Hot = 0.3f; px.Flicker = 0.3f; px.LifeJit = 0.25f;
            float height = f.StandHeight, half = f.HalfWidth;
            Vector3 root = f.Motion.position;
            // Sixteen pixels are scaled by x.Density and FxScale.Count, rounded, with at least
            // one; density 0.5 and count 1 give 8.
            int n = Mathf.Max(1, Mathf.RoundToInt(16f * x.Density * FxScale.Count));
            for (int k = 0; k < n; k++)
            {
                // Every third pixel (k = 0, 3, 6, …) uses the diamond sprite.
                px.Sprite = k % 3 == 0 ? Spr2.PxDiamond : Spr2.PxSquare;
                float u = x.R();
                float w = half * (u < 0.5f ? 0.55f : 0.65f);
                // Height is spread over StandHeight by u, and width along the camera axis by x.S()
                // times 0.55 or 0.65 of HalfWidth, so the echo fills the body's outline.
                Vector3 p = root + Vector3.up * (u * height) + ca * (x.S() * w) + drift * 0.15f;
                x.P.Emit(p, drift * 1.1f + new Vector3(x.S(), x.S(), x.S()) * 0.2f, px);
            }
        }
        private void FrameV2(Fx2 x, float dt)
        {
            // Streaming and flicker stop 0.2 past Burst, as on the non-V2 path.
            if (T >= Burst + 0.2f)
                return;
            FighterView f = X.A; Pal P = Pal;
            if (T >= _nextFlick2) { f.Flash(P.Main, 0.35f + 0.3f * x.R(), 0.05f); _nextFlick2 = T + 0.06f + 0.08f * x.R(); }
            Stream2(x, ref _accPx2, 40f, dt, f.CenterWorld, _px2, Vector3.up, 2f, 0.55f);
            Stream2(x, ref _accMote2, 25f, dt, f.CenterWorld, _mote2, Vector3.up, 2f, 0.5f);
        }
        private void SnapV2()
        {
            Fx2 x = Fx.X2; if (x == null) return;
            Pal P = Pal; FighterView f = X.A;
            Vector3 c = f.CenterWorld;
            P2Spec re = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, P.Core, BespokeFx.Clear(P.Main), 0.14f, 0.05f, 0.5f, 1.2f); re.Hot = 0.5f;
            x.P.Homing(c, 16, re, f.Motion, c - f.Motion.position, 10f, 1.4f);
            // A second homing set of ten reuses the streamed pixel spec with Up zeroed and Speed
            // 1.2, passing 12 and 1.6 where the first set passes 10 and 1.4.
            P2Spec px = _px2; px.Up = 0f; px.Speed = 1.2f;
            x.P.Homing(c, 10, px, f.Motion, c - f.Motion.position, 12f, 1.6f);
            Fx2Kit.Shockwave(x, c, P.Main, Color.white, 1.3f, 0.3f, false, -1f);
            Fx2Kit.Shockwave(x, f.FeetWorld, P.Main, Color.white, 1.4f, 0.3f, true, -1f);
            f.Flash(P.Core, 0.5f, 0.12f);
            Fx2Kit.LightFlash(x, c, P.Main, 0.5f, 1.8f, 0.3f, 0f);
        }
    }
}
