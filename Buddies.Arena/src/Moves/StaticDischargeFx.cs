/*
 * Drives the visuals for a lightning move through its phases: charge, per-frame updates, release
 * and impact, with a 0.42 second linger. Each phase override checks V2Show first. When Begin saw
 * Fx.V2 set, the matching V2 method runs against Fx.X2 instead, and it does nothing if X2 is null.
 * A charge opens the _chargeUntil window, during which Frame throws arcs and static around the
 * attacker. A hit opens _crawlUntil, during which Frame keeps arcs crawling over the defender.
 * Release closes the charge window at once, so charge emission stops when the bolt fires.
 */
using UnityEngine;
using Buddies.Arena.Fx;
using B = Buddies.Arena.Fx;
using BH = Buddies.Arena.Moves.BasicHeavyV2;
namespace Buddies.Arena.Moves
{
    internal sealed class StaticDischargeFx : BespokeFx
    {
        /// <summary>
        /// The -1 starts place both windows in the past, so Frame emits nothing until a charge or
        /// impact opens one. The three accumulators are passed by reference to Every and Stream so
        /// emissions are spaced across frames.
        /// </summary>
        float _chargeUntil = -1, _crawlUntil = -1, _accArc, _accCrawl, _accStatic;
        B.PSpec _static;
        /// <summary>
        /// A value of -1 means no light is held. ChargeV2 stores the handle, and ReleaseV2 fades it
        /// out and resets it.
        /// </summary>
        int _uPawLt = -1; // paw light handle
        bool V2Show; B.P2Spec _ust; // v2 charge dust

        public override float Linger => 0.42f;
        public override void OnCharge()
        {
            if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
            var p = Pal; OnPaw(Fx.M.Orb(X.From, p.Main, p.Core, 0.04f, 0.17f, 0.34f, B.FxBlend.Add, 1.5f, 0.8f), true).Fade = 0.2f;
            _static = B.PSpec.Make(B.Spr.Dot, B.FxBlend.Add, p.Core, Clear(p.Main), 0.05f, 0.03f, 0.14f, 0.6f);
            _static.Hot = 0.9f; _static.Drag = 3f;
            // The window lasts 0.34 seconds, the same figure passed as the orb's lifetime above.
            _chargeUntil = T + 0.34f;
        }
        protected override void Frame(float dt)
        {
            if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
            var p = Pal;
            if (T < _chargeUntil)
            {
                // The direction is built from three Fx.S() samples. A near-zero result, with
                // squared length under 0.0001, is replaced by up so Normalize never gets a zero
                // vector. Each bolt starts 0.08 out along that direction and reaches 0.35 plus 0.3
                // times Fx.R().
                if (Every(ref _accArc, 0.045f, dt)) { Vector3 h = X.A.HandWorld(); var d = new Vector3(Fx.S(), Fx.S(), Fx.S()); if (d.sqrMagnitude < 0.0001f) d = Vector3.up; d.Normalize(); Fx.M.Bolt(h + d * 0.08f, h + d * (0.35f + 0.3f * Fx.R()), p.Main, p.Core, 0.035f, 0.07f, 0, 0.55f, 0.03f); }
                Stream(ref _accStatic, 40f, dt, X.A.CenterWorld, _static, Vector3.up, 2, 0.5f);
            }
            // Crawl arcs land around the defender's center, with random offsets scaled by 0.5, 0.7
            // and 0.5 on x, y and z.
            if (T < _crawlUntil && Every(ref _accCrawl, 0.055f, dt)) Fx.Arcs(X.D.CenterWorld + new Vector3(Fx.S() * 0.5f, Fx.S() * 0.7f, Fx.S() * 0.5f), p, 1, 0.55f, 0.09f, 0.035f);
        }
        public override void OnRelease()
        {
            if (V2Show) { if (Fx.X2 != null) ReleaseV2(); return; }
            _chargeUntil = -1;
            // On a miss the bolt ends at MissGround; otherwise it ends at Aim of the start point.
            var p = Pal; var a = X.A; Vector3 fr = X.From, end = X.Missed ? MissGround : Aim(fr);
            // OnTick rewrites the bolt's start point each tick, so the start keeps following the
            // hand after release.
            Fx.M.Bolt(fr, end, p.Main, p.Core, 0.13f, 0.15f, 2, 0.38f, 0.035f).OnTick = (s, k) => s.A = a.HandWorld(); // tracks the mover's hand
            // The attacker and core colour are captured in locals. The follow-up bolt fires 0.06
            // seconds later and starts wherever the hand is at that moment.
            var c = p.Core; After(0.06f, () => Fx.M.Bolt(a.HandWorld(), end, c, Color.white, 0.07f, 0.1f, 1, 0.3f, 0.03f).Fade = 0.5f);
            Fx.ImpactStar(fr, p.Core, 0.6f, 0.08f);
            Fx.Sparks(fr, p.Core, 6, 4f, a.Forward, 0.8f, 0.07f, 0.2f);
        }
        public override void OnImpact()
        {
            // If V2 is active but X2 is missing, Ti is still stamped, so the impact time is
            // recorded even though nothing is drawn.
            if (V2Show) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T; var p = OPal;
            if (X.Missed)
            {
                Vector3 cr = MissGround;
                Fx.Sparks(cr, p.Core, 12, 5f, Vector3.up, 1.2f, 0.08f, 0.3f);
                Fx.Shock(cr, p.Main, 0.8f, 0.22f, true, 0.1f);
                Fx.Smoke(cr, new Color(0.4f, 0.4f, 0.45f), 2, 0.5f, 0.7f);
                Fx.Arcs(cr + Vector3.up * 0.2f, p, 2, 0.5f, 0.12f, 0.035f); return;
            }
            Vector3 at = Aim(X.From);
            // Immune targets get only Fizzle, and no crawl window opens.
            if (X.Immune) { Fizzle(at); return; }
            float m = K, sk = Sk; var eye = ToEye(at);

            Fx.Sparks(at, p.Core, N(18f), 7.5f, eye - X.A.Forward, 1.8f, 0.11f, 0.32f);
            Fx.Shock(at, p.Main, 0.95f * sk, 0.22f, false, 0.12f);
            var star = Fx.M.Glyph(at, B.Spr.Soft, Color.white, 0.7f * sk, 0.09f, false, B.FxBlend.Add); star.R1 = 1.2f * sk; star.Fade = 0.7f;
            Fx.Arcs(at, p, N(3f), 0.8f * sk, 0.16f, 0.05f);
            // A guarded hit gets no crawl. Crit or weak hits crawl for 0.6 seconds, and others for
            // 0.4; for example, a crit at T = 2 crawls until 2.6.
            _crawlUntil = X.Guarded ? -1 : T + (X.Crit || X.Weak ? 0.6f : 0.4f);
            if (X.Crit) CritAccent(at, sk);
            if (X.Weak) { WeakAccent(at, sk); Fx.Arcs(X.D.CenterWorld, p, 4, 1.1f, 0.2f, 0.05f); Fx.Shock(at, p.Core, 1.4f, 0.28f, false, 0.2f); }
            if (X.Guarded) Guard.Block(X, at);
            Lit(p.Core, 0.25f * m, 0.3f);
        }

        // ---------------- v2 ----------------
        public override void Begin() { if (Fx.V2) BeginV2(); }
        void BeginV2()
        {
            V2Show = true; var p = Pal;
            // begin only seeds the spark streams; everything visible waits for the charge
            _ust = B.P2Spec.Make(B.Spr2.PxSquare, B.FxBlend.Add, p.Core, Clear(p.Main), 0.05f, 0.025f, 0.16f, 0.6f);
            _ust.Hot = 0.75f; _ust.Drag = 3f; _ust.Flicker = 0.8f;
        }
        void ChargeV2()
        {
            var f = Fx.X2; var p = Pal; var d = X.A; int ramp = Fx2Kit.RampOf(p);
            var o = Fx2Kit.OnPaw(f.M.Globe(X.From, 0.17f, p.Main, p.Core, 0.34f, B.GlobeStyle.Orb, ramp), d, true);
            o.R0 = 0.04f; o.GrowTime = -1f; o.Fade = 0.2f;
            // The handle is kept so ReleaseV2 can fade this light when the bolt takes over.
            _uPawLt = Fx2Kit.LightAt(f, X.From, Fx2Kit.Mix(p.Main, Color.white, 0.4f), 0.6f, 1.3f, 0.36f, DOME_R, d.Motion);
            _chargeUntil = T + 0.34f;
        }
        void FrameV2(float dt)
        {
            var f = Fx.X2; var p = Pal;
            if (T < _chargeUntil)
            {
                // About 40 percent of arcs, whenever f.R() falls under 0.4, also burst two dust
                // particles at the arc's tip.
                if (Every(ref _accArc, 0.045f, dt)) { Vector3 h = X.A.HandWorld(); var d = Fx2Kit.Rnd(f); Vector3 e = h + d * (0.35f + 0.3f * f.R()); f.M.Arc(h + d * 0.08f, e, p.Main, 0.035f, 0.07f); if (f.R() < 0.4f) f.P.Burst(e, 2, _ust, d, 1.2f); }
                BH.Stream(f, ref _accStatic, 40f, dt, X.A.CenterWorld, _ust, Vector3.up, 2, 0.5f);
            }
            if (T < _crawlUntil && Every(ref _accCrawl, 0.055f, dt)) BH.Crawl(f, X.D, Fx2Kit.Mix(p.Main, Color.white, 0.25f), 0.045f);
        }
        void ReleaseV2()
        {
            _chargeUntil = -1;
            var f = Fx.X2; var p = Pal; var a = X.A; Vector3 fr = X.From, end = X.Missed ? MissGround : Aim(fr);
            // the paw light gives over to the bolt
            f.L.Fade(_uPawLt, 0, 0.05f); _uPawLt = -1;
            f.M.Bolt(fr, end, Color.white, p.Main, 0.13f, 0.15f, 2, 0.38f, 0.035f).OnTick = (s, k) => s.A = a.HandWorld(); // tracks the mover's hand
            // The delayed bolt looks up Fx.X2 again when it fires and skips itself if that is null
            // by then.
            var c = p.Core; After(0.06f, () => { var g = Fx.X2; if (g == null) return; g.M.Bolt(a.HandWorld(), end, Color.white, c, 0.07f, 0.1f, 1, 0.3f, 0.03f).Fade = 0.5f; });
            Fx2Kit.Glint(f, fr, p.Core, 0.55f);
            Fx2Kit.SparkShower(f, fr, p.Core, p.Main, 6, 4f, a.Forward, 0.8f);
            Fx2Kit.LightAt(f, end, Fx2Kit.Mix(p.Main, Color.white, 0.45f), 1.2f, 2.4f, 0.34f, DOME_R); // strike spot
        }
        void ImpactV2()
        {
            var f = Fx.X2; Ti = T; var p = OPal;
            if (X.Missed)
            {
                Vector3 cr = MissGround;
                Fx2Kit.SparkShower(f, cr, p.Core, p.Main, 12, 5f, Vector3.up, 1.2f);
                BH.Shock(f, cr, p.Main, Color.white, 0.1f, 0.8f, 0.22f, true, 0.1f, 0.015f); Fx2Kit.Smoke(f, cr, new Color(0.4f, 0.4f, 0.45f, 0.5f), 2, 0.5f, 0.8f);
                BH.FloorArcs(f, cr, p.Main, 2, 0.6f, 0.14f);
                // The miss leaves a dark cracked decal at the ground point.
                Fx2Kit.FloorMark(f, cr, DecalKind.Cracks, new Color(0.1f, 0.1f, 0.12f, 1), BH.Ion, 0.45f, 1.8f, 0.1f, 1.1f); // scorch
                return;
            }
            Vector3 at = Aim(X.From);
            if (X.Immune) { Fizzle(at); return; }
            float m = K, sk = Sk; var eye = ToEye(at); var d = X.D;

            Fx2Kit.SparkShower(f, at, p.Core, p.Main, N(18f), 7.5f, eye - X.A.Forward, 1.8f);
            BH.Star(f, at, Fx2Kit.Mix(p.Core, Color.white, 0.3f), 0.95f * sk);
            BH.Shock(f, at, p.Main, Color.white, 0.15f, 0.95f * sk, 0.22f, false, 0.1f, 0.022f);
            var star = B.P2Spec.Make(B.Spr2.GlowHot, B.FxBlend.Add, Color.white, Clear(p.Core), 0.7f * sk, 1.2f * sk, 0.09f, 0); // hot white core fading to the palette core
            star.Hot = 1; star.LifeJit = 0; f.P.Emit(at, Vector3.zero, star);
            Fx2Kit.ArcsV2(f, at, p, N(3f), 0.8f * sk, 0.16f, 0.05f);
            // The first sk-scaled argument is capped at 1.6. At sk = 1 it is 1.1, and at sk = 2 it
            // is 1.6 instead of 2.2.
            Fx2Kit.LightAt(f, at, Fx2Kit.Mix(p.Main, Color.white, 0.5f), Mathf.Min(1.6f, 1.1f * sk), 2f * sk, 0.3f, DOME_R); // detonation light
            _crawlUntil = X.Guarded ? -1 : T + (X.Crit || X.Weak ? 0.6f : 0.4f);
            if (!X.Guarded)
            {
                // the feet position is frozen here; the light follows the defender's center when it fires
                Vector3 feetF = d.FeetWorld;
                // The colour and strength are worked out now so the delayed closure below reuses
                // them unchanged.
                Color litF = Fx2Kit.Mix(p.Main, Color.white, 0.35f);
                // The delayed light is stronger, 0.5 instead of 0.3, for crit or weak hits.
                float lA = X.Crit || X.Weak ? 0.5f : 0.3f;
                Fx2Kit.FloorMark(f, feetF, DecalKind.Cracks, new Color(0.1f, 0.1f, 0.12f, 1), BH.Ion, 0.55f * sk, 2.2f, 0.12f, 1.3f);
                // Fires 0.1 seconds later, after a fresh null check on Fx.X2. The light is added
                // only when the defender has a Motion, since the attached light is given that
                // Motion.
                After(0.1f, () => {
                    var g = Fx.X2; if (g == null) return;
                    BH.FloorArcs(g, feetF, litF, 2, 0.6f, 0.2f);
                    if (d.Motion != null) Fx2Kit.LightAt(g, d.CenterWorld, litF, 0.5f, 1.4f, lA, DOME_R, d.Motion, true);
                });
            }
            if (X.Crit) CritAccent(at, sk);
            if (X.Weak) { WeakAccent(at, sk); Fx2Kit.ArcsV2(f, d.CenterWorld, p, 4, 1.1f, 0.2f, 0.05f); BH.Shock(f, at, p.Core, Color.white, 0.2f, 1.4f, 0.28f, false, 0.12f, 0); }
            if (X.Guarded) Guard.Block(X, at);
            // This path uses 0.15 times K for the lighting pulse, lower than the 0.25 used on the
            // non-V2 impact.
            Lit(p.Core, 0.15f * m, 0.3f);
        }
    }
}
