/*
 * Draws a layered effect for one move across four hooks: Begin, OnCharge, Frame and OnImpact.
 * Begin runs BeginV2 when Fx.V2 is set, and that flag choice then sends every later hook down the
 * V2 branch, which draws only while Fx.X2 is non-null. The charge builds ground effects and a wind
 * shape whose per-tick callback ties its alpha to the progress of the "strike-body" clip. Frame
 * streams line particles only in a window of that progress and only while Ti is negative. OnImpact
 * sets Ti from T, which ends streaming, then draws a miss, immune or full hit with Crit, Weak and
 * Guarded accents.
 */
namespace Buddies.Arena.Moves
{
    using Buddies.Arena.Fighters;
    using Buddies.Arena.Fx;
    using UnityEngine;

    /// <summary>
    /// Kinetic Impact: ground ring and dust while charging, streaming lines and a wind trail
    /// during the strike, and a star, shockwaves, debris and smoke on impact.
    /// </summary>
    internal sealed class KineticImpactFx : BespokeFx
    {
        /// <summary>
        /// Shared by dust in every branch and by the smoke on the non-V2 path.
        /// </summary>
        private static readonly Color GritC = new(0.85f, 0.8f, 0.72f);
        private static readonly Color RockV2 = new(0.55f, 0.5f, 0.45f);
        /// <summary>
        /// Built in OnCharge and read by Frame, so the non-V2 stream depends on a prior charge.
        /// </summary>
        private PSpec _lines;
        /// <summary>
        /// Passed by ref to Stream so its running value carries across frames.
        /// </summary>
        private float _accLines;

        /// <summary>
        /// Set only in BeginV2 and never cleared in this class.
        /// </summary>
        private bool V2Show;
        /// <summary>
        /// One-shot latch so the slash and bulge in FrameV2 are created once per use.
        /// </summary>
        private bool _uSmear;
        private float _uLines;
        /// <summary>
        /// Held so ImpactV2 can end the trail early; the tick callback also nulls it once the trail
        /// ends itself.
        /// </summary>
        private Fx2Shape _uWakeTrail;
        private P2Spec _uln;
        /// <summary>
        /// -1 marks that no bulge handle is held; ImpactV2 resets it here after killing the bulge.
        /// </summary>
        private int _uWake = -1;

        public override float Linger
        {
            get { return 0.38f; }
        }

        public override void OnCharge()
        {
            // With V2Show set but Fx.X2 null, the charge draws nothing at all.
            if (V2Show)
            {
                if (Fx.X2 != null) ChargeV2();
                return;
            }
            Pal p = Pal;
            FighterView self = X.A;
            Fx.Dust(self.FeetWorld, 7, GritC, 2.4f, 0.5f);
            FxShape charge = Fx.Shock(self.FeetWorld, p.Main, 0.3f, 0.26f, true, 1.3f);
            charge.GrowEase = Grow.InQuad;
            charge.A0 = 0.75f;
            _lines = PSpec.Make(Spr.Streak, FxBlend.Add, Alpha(Color.white, DOME_R), Clear(p.Core), 0.13f, 0.08f, 0.16f, 7f);
            _lines.Stretch = 0.05f; _lines.Drag = 1f; _lines.SpeedJit = 0.25f;
            Vector3 fw = self.Forward;
            FxShape wind = Fx.M.Spike(self.ChestWorld, -fw, p.Main, p.Core, 0.42f, 1.1f, 1.2f, FxBlend.Add);
            wind.H0 = wind.H1 = 1.1f;
            wind.GrowEase = Grow.Linear;
            wind.A0 = 0f; wind.Fade = 0.05f;
            wind.Mat.SetFloat("_Core", 0.1f);
            wind.Mat.SetFloat("_Power", 1.5f);
            // Before the strike clip starts, cp is 1, but the Age check keeps the shape alive for
            // its first 0.1 s instead of killing it at once.
            wind.OnTick = (s, k) =>
            {
                float cp = self.ClipName == "strike-body" ? self.ClipP : 1f;
                if (cp >= 0.56f && s.Age > 0.1f)
                {
                    s.Kill();
                    return;
                }
                // Fade ramps in over cp 0.29–0.34, holds 1 to 0.47, and ramps out by 0.52; at cp
                // 0.31 it is 0.4 × 1 = 0.4, so A0 = 0.24.
                float fade = Mathf.Clamp01((cp - 0.29f) / 0.05f) * Mathf.Clamp01((0.52f - cp) / 0.05f);
                s.A0 = fade * 0.6f;
                // Position and Up are reapplied every tick so the shape follows the fighter's
                // chest and faces back along the captured forward.
                s.Pos = self.ChestWorld + fw * 0.3f;
                s.Up = -fw;
            };
        }

        protected override void Frame(float dt)
        {
            if (V2Show)
            {
                if (Fx.X2 != null) FrameV2(dt);
                return;
            }
            FighterView self = X.A;
            // The 0.28–0.48 window sits inside the wind fade-in span, so lines stream while the
            // wind is visible; Ti < 0 stops it once OnImpact has run.
            if (Ti < 0f && self.ClipName == "strike-body"
                && self.ClipP > 0.28f && self.ClipP < 0.48f)
                Stream(ref _accLines, 75f, dt, self.ChestWorld, _lines, -self.Forward, 0.12f, 0.38f);
        }

        public override void OnImpact()
        {
            if (V2Show)
            {
                if (Fx.X2 != null)
                {
                    ImpactV2();
                    return;
                }
                // Ti is still recorded even though nothing is drawn, so the V2 Frame gate closes
                // as it would after ImpactV2.
                Ti = T;
                return;
            }
            Ti = T;
            Pal p = OPal;
            FighterView o = X.D;
            Vector3 h = X.HitPoint;
            // A miss only swishes and raises dust at the fighter's own feet, then skips every hit
            // effect.
            if (X.Missed)
            {
                Swish(X.A.ChestWorld + X.A.Forward * 0.6f);
                Fx.Dust(X.A.FeetWorld, 8, GritC, 2.8f, 0.5f);
                return;
            }
            // Immune hits fizzle at the hit point with a smaller dust puff at X.D's feet and no
            // shockwaves.
            if (X.Immune)
            {
                Fizzle(h);
                Fx.Dust(X.D.FeetWorld, 4, GritC, 1.6f, 0.4f);
                return;
            }
            float cam = K;
            float sk = Sk;
            Vector3 toEye = ToEye(h);
            Fx.ImpactStar(h, p.Main, 1.45f * sk, 0.2f);
            FxShape star = Fx.M.Glyph(h, Spr.Star4, Color.white, 0.4f * sk, 0.17f, false, FxBlend.Add);
            star.R1 = 1.05f * sk;
            star.Angle = 45f;
            star.GrowEase = Grow.OutCubic;
            star.Fade = 0.5f;
            PSpec smz = PSpec.Make(Spr.Streak, FxBlend.Add, Color.white, Clear(p.Core), 0.22f, 0.1f, 0.17f, 10f);
            smz.Stretch = 0.06f; smz.Drag = 2f; smz.SpeedJit = 0.2f;
            Fx.P.RingBurst(h, N(12f), smz, toEye, 0.12f);
            Fx.Shock(h, p.Main, 1.25f * sk, 0.24f, false, 0.2f);
            // The second shockwave is centred on X.D's feet rather than on the hit point, so the
            // ground ring spreads around the target.
            Fx.Shock(o.FeetWorld, Color.white, 1.8f * sk, 0.32f, true, 0.3f);
            Fx.Debris(h, new Color(0.82f, 0.76f, 0.7f), N(10f), 4.5f, Spr.Shard, 0.16f);
            Fx.Dust(o.FeetWorld, N(8f), GritC, 3f, 0.6f);
            if (X.Crit) CritAccent(h, sk);
            // A weak hit layers a larger ground shock, a wider star and extra debris on top of the
            // normal hit, not instead of it.
            if (X.Weak)
            {
                WeakAccent(h, sk);
                Fx.Shock(o.FeetWorld, p.Main, 2.5f, 0.42f, true, 0.4f);
                FxShape wk = Fx.M.Glyph(h, Spr.Star4, p.Main, 0.6f, 0.2f, false, FxBlend.Add);
                wk.R1 = 2.1f;
                wk.Angle = 22f;
                wk.Fade = 0.6f;
                Fx.Debris(h, new Color(0.7f, 0.62f, 0.56f), 8, 6.5f, Spr.Shard, 0.16f);
            }
            if (X.Guarded) Guard.Block(X, h);
            Lit(Color.Lerp(p.Main, Color.white, 0.4f), 0.26f * cam, 0.3f);
            // The lambda reads o.FeetWorld when it runs, so the smoke lands where X.D's feet are
            // 0.12 s after impact.
            After(0.12f, () => Fx.Smoke(o.FeetWorld + Vector3.up * 0.25f, GritC, 3, 0.7f, 0.9f));
        }

        public override void Begin()
        {
            if (Fx.V2) BeginV2();
        }

        private void BeginV2()
        {
            // Latching this here makes OnCharge, Frame and OnImpact take their V2 branches from
            // now on.
            V2Show = true;
            Pal p = Pal;
            _uln = P2Spec.Make(Spr2.Spark, FxBlend.Add, Alpha(Color.white, DOME_R),
                Clear(p.Core), 0.15f, 0.08f, 0.16f, 7f);
            // The spec is built once here and reused by every FrameV2 stream call.
            _uln.Stretch = 0.055f; _uln.Drag = 1f; _uln.SpeedJit = 0.25f; _uln.Hot = 0.5f;
        }

        private void ChargeV2()
        {
            Fx2 v = Fx.X2;
            Pal p = Pal;
            FighterView self = X.A;
            Vector3 feet = self.FeetWorld;
            Fx2Kit.DustV2(v, feet, 7, GritC, 2.4f, 0.5f);
            Fx2Shape charge = v.M.Ring(feet + Vector3.up * 0.05f, Vector3.up, p.Main,
                Color.white, 1.3f, 0.3f, 0.26f, 0.1f);
            charge.GrowEase = Grow.InQuad;
            charge.A0 = 0.75f;
            v.D.Lens(feet + Vector3.up * 0.3f, 0.5f, 0.012f, 0.3f);
            P2Spec pb = P2Spec.Make(Spr2.Pebble, FxBlend.Normal, RockV2, RockV2,
                0.08f, 0.07f, 0.8f, 0.3f);
            pb.Up = 2.2f; pb.Gravity = 4.5f; pb.Spin = 200f; pb.Floor = FloorHit.Settle;
            v.P.RingBurst(feet + Vector3.up * 0.05f, 5, pb, Vector3.up, 0.4f);
            Vector3 fw = self.Forward;
            // The lambda recomputes the chest point on each call while the forward vector stays
            // fixed at charge time.
            _uWakeTrail = v.M.Trail(() => self.ChestWorld + fw * 0.15f, Color.white, p.Main,
                0.42f, 1.2f);
            _uWakeTrail.A0 = 0f;
            _uWakeTrail.Fade = 0.05f;
            _uWakeTrail.OnTick = (s, k) =>
            {
                float cp = self.ClipName == "strike-body" ? self.ClipP : 1f;
                if (cp >= 0.56f && s.Age > 0.1f)
                {
                    // OnTick is cleared before End so the callback cannot run again and end the
                    // trail twice.
                    s.OnTick = null;
                    s.End(0.15f);
                    _uWakeTrail = null;
                    return;
                }
                // Same 0.29–0.52 window as the non-V2 wind, scaled by DOME_R instead of 0.6.
                s.A0 = Mathf.Clamp01((cp - 0.29f) / 0.05f) * Mathf.Clamp01((0.52f - cp) / 0.05f) * DOME_R;
            };
        }

        private void FrameV2(float dt)
        {
            Fx2 v = Fx.X2;
            FighterView self = X.A;
            // Early return keeps both the stream and the one-time smear inside the same clip
            // window as the non-V2 path.
            if (Ti >= 0f || self.ClipName != "strike-body"
                || self.ClipP <= 0.28f || self.ClipP >= 0.48f) return;
            BasicHeavyV2.Stream(v, ref _uLines, 75f, dt, self.ChestWorld, _uln,
                -self.Forward, 0.12f, 0.38f);
            Vector3 fw = self.Forward;
            Vector3 chest = self.ChestWorld + fw * 0.4f;
            if (!_uSmear)
            {
                _uSmear = true;
                Pal p = Pal;
                Fx2Shape r = v.M.Slash(self.ChestWorld + fw * 0.3f, Vector3.Cross(Vector3.up, fw),
                    Vector3.up + fw * 0.2f, 140f, 0.6f, p.Main, Color.white, 0.26f);
                r.OnTick = (s, k) => s.Pos = self.ChestWorld + fw * 0.3f;
                // The bulge handle is kept so later frames can move it and ImpactV2 can kill it.
                _uWake = v.D.Bulge(chest, 0.5f, 0.02f, 0.26f);
            }
            // Runs every frame in the window so the bulge tracks a point 0.4 ahead of the chest.
            v.D.Move(_uWake, chest);
        }

        private void ImpactV2()
        {
            Fx2 v = Fx.X2;
            Ti = T;
            Pal p = OPal;
            // Guarded hits move the effect anchor to the dome point so the burst lands on the
            // guard.
            Vector3 h = X.Guarded ? DomePoint(X.From, X.HitPoint) : X.HitPoint;
            // The trail may already have ended itself through its tick callback, so it is only
            // ended here if still alive.
            if (_uWakeTrail != null && _uWakeTrail.Alive)
            {
                _uWakeTrail.OnTick = null;
                _uWakeTrail.End(0.15f);
            }
            _uWakeTrail = null;
            // Killed before the miss and immune branches return, so no bulge outlives the strike
            // in any outcome.
            v.D.Kill(_uWake);
            _uWake = -1;
            if (X.Missed)
            {
                Swish(X.A.ChestWorld + X.A.Forward * 0.6f);
                Fx2Kit.DustV2(v, X.A.FeetWorld, 8, GritC, 2.8f, 0.5f);
                return;
            }
            if (X.Immune)
            {
                Fizzle(h);
                Fx2Kit.DustV2(v, X.D.FeetWorld, 4, GritC, 1.6f, 0.4f);
                return;
            }
            float cam = K;
            float sk = Sk;
            Vector3 toEye = ToEye(h);
            FighterView o = X.D;
            BasicHeavyV2.Star(v, h, p.Main, 1.45f * sk);
            P2Spec star = P2Spec.Make(Spr2.Star4, FxBlend.Add, Color.white, Clear(Color.white),
                0.4f * sk, 1.05f * sk, 0.17f, 0f);
            star.Hot = 0.8f; star.LifeJit = 0f;
            v.P.Emit(h, Vector3.zero, star);
            v.M.Rays(h - toEye * 0.2f, p.Main, 1.2f * sk, 8, 0.22f);
            P2Spec smz = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Clear(p.Core),
                0.24f, 0.1f, 0.17f, 10f);
            smz.Stretch = 0.06f; smz.Drag = 2f; smz.SpeedJit = 0.2f; smz.Hot = 0.6f;
            v.P.RingBurst(h, N(12f), smz, toEye, 0.12f);
            BasicHeavyV2.Shock(v, h, p.Main, Color.white, 0.15f, 1.25f * sk, 0.24f, false, 0.12f, 0f);
            BasicHeavyV2.Shock(v, o.FeetWorld, Color.white, p.Core, 0.2f, 1.8f * sk, 0.32f, true, 0.12f, 0f);
            Fx2Kit.KineticImpact(v, h, o.FeetWorld, cam);
            Fx2Kit.StrikeSmear(v, h, X.A.Forward, p, cam);
            if (X.Crit) CritAccent(h, sk);
            if (X.Weak)
            {
                WeakAccent(h, sk);
                BasicHeavyV2.Shock(v, o.FeetWorld, p.Main, p.Core, 0.3f, 2.5f, 0.42f, true, 0.16f, 0f);
                P2Spec wk = P2Spec.Make(Spr2.Star4, FxBlend.Add, p.Main, Clear(p.Main),
                    0.6f, 2.1f, 0.2f, 0f);
                wk.Hot = 0.4f; wk.LifeJit = 0f;
                v.P.Emit(h, Vector3.zero, wk);
                BasicHeavyV2.Rocks(v, h, new Color(0.7f, 0.62f, 0.56f), 8, 6.5f, 0.13f);
            }
            if (X.Guarded) Guard.Block(X, h);
            Lit(Color.Lerp(p.Main, Color.white, 0.4f), 0.16f * cam, 0.3f);
            // The smoke point is fixed at impact time, unlike the non-V2 smoke, which reads feet
            // position when the delay elapses.
            Vector3 sm = Fx2Kit.Behind(v, o.FeetWorld, 0.3f) + Vector3.up * 0.25f;
            After(0.12f, () =>
            {
                // Fx.X2 is checked again because it is read 0.12 s later and may be null by then.
                Fx2 vv = Fx.X2;
                if (vv != null)
                    Fx2Kit.Smoke(vv, sm, new Color(0.78f, 0.72f, 0.62f, 0.5f), 3, 0.7f, 1f);
            });
        }
    }
}
