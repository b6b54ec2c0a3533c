/*
 * Draws the Overload Slam effects in three stages: paw orbs and a ground sigil on charge,
 * per-frame crackle and one-shot cues while the heavy-melee clip plays, then a dome-and-pillar
 * burst on impact. Each stage has two builds, chosen by V2Show, which Begin sets when Fx.V2 is on;
 * the V2 methods also return early when Fx.X2 is null. Charge stores a chest getter in _chest for
 * the later comet trail, and V2 also keeps a chest light handle in _uLt. Impact sets Ti, and Frame
 * does nothing once Ti is non-negative, which ends the charge effects.
 */
using System;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;
using Spr2 = Buddies.Arena.Fx.Spr2;
using Fx2Kit = Buddies.Arena.Fx.Fx2Kit;
using GlobeStyle = Buddies.Arena.Fx.GlobeStyle;
using ColStyle = Buddies.Arena.Fx.ColumnStyle;
using DecalKind = Buddies.Arena.Fx.DecalKind;

namespace Buddies.Arena.Moves
{
    /// <summary>Overload Slam: a charged heavy strike that lands as a dome over the target.</summary>
    internal sealed class OverloadSlamFx : BespokeFx
    {
        /// <summary>
        /// Leftover time toward the next arc and the next flash, advanced by Every with the frame
        /// delta so spawn rates do not depend on frame rate.
        /// </summary>
        float _accArc, _accFlash;
        /// <summary>
        /// One-shot flags for the comet trail and the inward burst; they are only set, never
        /// cleared, so each cue fires once per instance.
        /// </summary>
        bool _comet, _implode;
        /// <summary>
        /// Set during charge and read by the comet trail so the trail follows the attacker's chest
        /// as it moves.
        /// </summary>
        Func<Vector3> _chest;

        public override float Linger { get { return 0.55f; } }

        public override void OnCharge()
        {
            // When V2 is on, the V1 build is skipped even if X2 is null, so nothing is drawn then.
            if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
            var p = Pal;
            var src = X.A;

            // Orbs on both paws.
            var o1 = OnPaw(Fx.M.Orb(X.From, p.Main, p.Core, 0.05f, 0.27f, 0.62f, FxBlend.Add, 1.7f, 0.7f), true);
            o1.GrowEase = Grow.OutQuad; o1.Fade = 0.12f;
            // The second orb sits on the other hand and is slightly smaller than the first (0.22
            // against 0.27).
            var o2 = OnPaw(Fx.M.Orb(src.HandWorld(false), p.Main, p.Core, 0.05f, 0.22f, 0.62f, FxBlend.Add, 1.7f, 0.7f), false);
            o2.GrowEase = Grow.OutQuad; o2.Fade = 0.12f;

            var sig = Underfoot(Fx.M.Glyph(src.FeetWorld, Spr.Hex, p.Main, 1.3f, 0.64f, true, FxBlend.Add), src);
            sig.R0 = 0.4f; sig.R1 = 1.3f; sig.Spin = 200f;
            sig.GrowEase = Grow.OutCubic;
            sig.A0 = DOME_R;
            sig.Fade = 0.3f;

            // Captures src rather than a position, so each call reads the chest where it is at
            // that moment.
            _chest = () => src.ChestWorld;
        }

        protected override void Frame(float dt)
        {
            if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
            // Ti is set at impact, so charge effects stop on the frame the hit lands.
            if (Ti >= 0) return;
            var src = X.A;
            var p = Pal;
            // Clip progress counts only while the heavy-melee clip is playing; any other clip
            // counts as 0, which keeps the slow flash rate and keeps the comet and burst from
            // firing.
            float u = src.ClipName == "heavy-melee" ? src.ClipP : 0f;

            // Arcs, and the flash coming faster and harder as the charge builds.
            if (Every(ref _accArc, 0.07f, dt))
                Fx.Arcs(src.CenterWorld + new Vector3(Fx.S() * 0.4f, Fx.S() * 0.6f, Fx.S() * 0.4f),
                        p, 1, 0.75f, 0.1f, 0.04f);
            // The flash interval drops from 0.14 to 0.09 once progress passes 0.3, and brightness
            // rises with progress: at u = 0.5 it is 0.3 + 0.35 × 0.5 = 0.475.
            if (Every(ref _accFlash, u > 0.3f ? 0.09f : 0.14f, dt))
                src.Flash(p.Main, 0.3f + 0.35f * u, 0.07f);

            // At 30% progress the comet trail starts from the chest getter stored during charge.
            if (!_comet && u >= 0.3f)
            {
                _comet = true;
                var sr = Fx.M.Trail(_chest, p.Main, p.Core, 0.42f, 0.55f, 0.016f);
                sr.A1 = 0f; sr.Fade = 0.4f;
            }

            // An inward burst just before it's thrown, which makes the release land harder.
            if (!_implode && u >= 0.44f)
            {
                _implode = true;
                // Pulled inward.
                var rr = Fx.Shock(Paws(src), p.Core, 0.15f, 0.14f, false, 1.4f);
                rr.GrowEase = Grow.InQuad;
            }
        }

        public override void OnImpact()
        {
            // With no X2, Ti is still set so Frame stops its charge effects, even though no impact
            // is drawn.
            if (V2Show) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            var p = OPal;
            var def = X.D;
            Vector3 pt = X.HitPoint;

            // A miss centres everything 0.9 in front of the attacker's feet and returns before the
            // target is read.
            if (X.Missed)
            {
                var at = X.A.FeetWorld + X.A.Forward * 0.9f;
                Swish(Paws(X.A));
                Fx.Shock(at, p.Main, 1.6f, 0.36f, true, 0.2f);
                Fx.Sparks(at, p.Core, 12, 5f, Vector3.up, 1.3f, 0.09f, 0.35f);
                Fx.Dust(at, 8, new Color(0.7f, 0.64f, 0.7f), 2.8f, 0.55f);
                Fx.M.Decal(at, new Color(0.1f, 0.04f, 0.12f), p.Deep, 0.6f, 0.8f, 1.1f, FxBlend.Normal, 0f, 0f, 0.6f).A0 = 0.5f;
                Lit(p.Main, 0.14f, 0.3f);
                RingPulse(0.3f);
                return;
            }
            var f = def.FeetWorld;

            // Immune gets a fizzle and one muted ring, and nothing else.
            if (X.Immune)
            {
                // Returns before K and Sk are read, so an immune hit does not scale with hit
                // strength.
                Fizzle(pt);
                Fx.Shock(f, ArenaColors.Immune, 1f, 0.3f, true, 0.2f).A0 = 0.5f;
                return;
            }

            float K = this.K, Sk = this.Sk;
            var inw = ToEye(pt);

            // The shell.
            var dm = Fx.M.Dome(f, p.Main, p.Core, 0.2f, 1.18f * Sk, 0.45f, false, FxBlend.Add);
            dm.GrowEase = Grow.OutCubic; dm.A0 = 0.95f; dm.Fade = 0.55f;
            // The pillar.
            Fx.M.Pillar(f, p.Main, p.Core, 0.55f * Sk, 3.1f * Sk, 0.5f, FxBlend.Add);
            Fx.Shock(f, p.Main, 2.5f * Sk, 0.42f, true, 0.3f);
            Fx.Shock(f, Color.white, 1.6f * Sk, 0.3f, true, 0.2f);
            Fx.Shock(pt, p.Core, 1.3f * Sk, 0.26f, false, 0.2f);
            Fx.ImpactStar(pt, p.Core, 1.4f * Sk, 0.18f);
            Fx.Sparks(pt, p.Main, N(24f), 7f, Vector3.up + inw * 0.5f, 1.7f, 0.11f, 0.4f);
            var rr = PSpec.Make(Spr.Code0, FxBlend.Add, p.Core, Clear(p.Main), 0.2f, 0.12f, 0.7f, 3.6f);
            rr.Gravity = 4f; rr.Drag = 1.4f; rr.Up = 2f; rr.Hot = 0.4f;
            // Two bursts share one spec; changing Sprite between them gives two sprite sets with
            // the same motion.
            Fx.P.Burst(pt, N(6f), rr, Vector3.up, 1.5f, 0.15f);
            rr.Sprite = Spr.Code1;
            Fx.P.Burst(pt, N(6f), rr, Vector3.up, 1.5f, 0.15f);
            for (int i = 0; i < 5; i++)
            {
                // The angle argument steps by 1.2566 per glyph, so the five steps add up to about
                // 2π; each radius is scaled by a random factor from Fx.R().
                var g = Fx.M.Glyph(f + Round(inw, i * 1.2566f + 0.3f) * (1f + 0.4f * Fx.R()) + Vector3.up * 0.05f,
                                   Spr.HexFill, p.Main, 0.3f, 0.45f + 0.08f * i, true, FxBlend.Add);
                g.R1 = 0.5f; g.A0 = 0.75f; g.Fade = 0.6f;
            }
            Fx.M.Decal(f, new Color(0.1f, 0.04f, 0.12f), p.Deep, 1f, 1.2f * Sk, 1.5f, FxBlend.Normal, 0f, 0f, 0.6f).A0 = 0.6f;
            var col = Fx.M.Decal(f, p.Main, p.Deep, 1.1f, 1.3f * Sk, 1.2f, FxBlend.Glow, 0.72f, 0.2f, 0.5f);
            col.A0 = 0.95f; col.Fade = 0.9f;

            if (X.Crit) CritAccent(pt, Sk);
            if (X.Weak)
            {
                WeakAccent(pt, Sk);
                // On a weak-point hit, a second dome appears 0.08 s later, on top of the weak
                // accent.
                After(0.08f, () =>
                {
                    var s = Fx.M.Dome(f, p.Core, p.Main, 0.4f, 1.6f, 0.42f, true, FxBlend.Add);
                    s.A0 = 0.9f; s.Fade = 0.6f;
                });
            }
            if (X.Guarded) Guard.Block(X, pt);
            Lit(p.Main, 0.38f * K, 0.55f);
            RingPulse(0.8f);
            // Motes rise after a short delay so they appear from the settling dome rather than
            // with the flash.
            After(0.12f, () => Fx.Motes(f + Vector3.up * 0.4f, p.Main, 8, 0.9f, 1.2f, 0.12f, 0.9f, 0.5f));
        }

        // -----------------   V2   -----------------

        public override void Begin() { if (Fx.V2) BeginV2(); }

        void BeginV2() { V2Show = true; }

        /// <summary>
        /// Handle of the V2 chest light; -1 is the value it is reset to after impact.
        /// </summary>
        int _uLt = -1;
        /// <summary>
        /// Only BeginV2 sets this, and only to true, so the build choice lasts for the whole
        /// instance.
        /// </summary>
        bool V2Show;
        /// <summary>
        /// Pulse level in 0..1: set to 1 on each flash and decayed in FrameV2.
        /// </summary>
        float _uPulse;

        // The V2 build.
        void ChargeV2()
        {
            var M = Fx.X2;
            var p = Pal;
            var src = X.A;
            int ramp = Fx2Kit.RampOf(p);

            // Orbs on both paws.
            var o1 = Fx2Kit.OnPaw(M.M.Globe(X.From, 0.27f, p.Main, p.Core, 0.62f, GlobeStyle.Orb, ramp), src, true);
            o1.R0 = 0.05f; o1.GrowTime = 0.4f; o1.GrowEase = Grow.OutQuad; o1.Fade = 0.12f;
            var o2 = Fx2Kit.OnPaw(M.M.Globe(src.HandWorld(false), 0.22f, p.Main, p.Core, 0.62f, GlobeStyle.Orb, ramp), src, false);
            o2.R0 = 0.05f; o2.GrowTime = 0.4f; o2.GrowEase = Grow.OutQuad; o2.Fade = 0.12f;

            // The signature builds on the ground.
            var sig = BasicHeavyV2.Underfoot(M.M.Sigil(src.FeetWorld, Spr2.SigilHex, p.Main, 1.3f, 0.64f, true), src, 0.04f);
            // Same settings as the V1 sigil, plus a lattice under it that turns the other way at a
            // slower rate.
            sig.R0 = 0.4f; sig.R1 = 1.3f; sig.Spin = 200f; sig.GrowEase = Grow.OutCubic; sig.GrowTime = -1;
            sig.A0 = DOME_R; sig.Fade = 0.3f;
            var lattice = BasicHeavyV2.Underfoot(M.M.Sigil(src.FeetWorld, Spr2.HexLattice, p.Deep, 1.9f, 0.64f, true), src, 0.035f);
            lattice.Spin = -40f; lattice.A0 = 0.5f; lattice.Fade = 0.3f;

            // Swap any previous light for a chest light.
            M.L.Fade(_uLt, 0f, 0f);
            // Infinite lifetime: the light lasts until ImpactV2 fades it.
            _uLt = M.L.Add(src.ChestWorld, p.Main, 0.35f, 1.9f, float.PositiveInfinity, 0.1f, src.Motion);

            _chest = () => src.ChestWorld;
        }

        void FrameV2(float dt)
        {
            if (Ti >= 0) return;
            var M = Fx.X2;
            var src = X.A;
            var p = Pal;
            float u = src.ClipName == "heavy-melee" ? src.ClipP : 0f;

            if (Every(ref _accArc, 0.07f, dt))
                BasicHeavyV2.Crawl(M, src, p.Main, 0.04f);
            // Same flash timing as V1; each flash also sets the light pulse to 1.
            if (Every(ref _accFlash, u > 0.3f ? 0.09f : 0.14f, dt))
            {
                src.Flash(p.Main, 0.3f + 0.35f * u, 0.07f);
                _uPulse = 1f;
            }

            // The light jumps when the rig flashes, which is the build crackling toward the throw.
            _uPulse = Mathf.Max(0f, _uPulse - dt * 12f);
            M.L.Fade(_uLt, 0.3f + (0.45f + 0.8f * u) * _uPulse, 0f);

            if (!_comet && u >= 0.3f)
            {
                _comet = true;
                int ramp = Fx2Kit.RampOf(p);
                var tr = M.M.Trail(_chest, p.Core, p.Main, 0.42f, 0.55f);
                tr.Fade = 0.4f;
                var core = M.M.Billboard(src.ChestWorld, Flip.Energy, 0.7f, 0.5f, FxBlend.Add, ramp);
                core.Fade = 0.4f;
                // When RampOf returns a negative value, the billboard is tinted with the main
                // colour; otherwise it is white, at the same 0.7 alpha.
                core.Col = ramp < 0 ? Fx2Kit.Al(p.Main, 0.7f) : new Color(1, 1, 1, 0.7f);
                // Moves the core to the chest every tick, offset 0.3 along ToEye of that point, so
                // it stays with the attacker.
                core.OnTick = (s, age) => { var c = src.ChestWorld; s.Pos = c - ToEye(c) * 0.3f; };
            }

            // One inward tick before it's thrown.
            if (!_implode && u >= 0.44f)
            {
                _implode = true;
                var at = Paws(src);
                M.M.Ring(at, Vector3.zero, p.Core, Color.white, 1.4f, 0.15f, 0.14f, 0.1f).GrowEase = Grow.InQuad;
                M.D.Lens(at, 0.4f, 0.015f, 0.14f);
            }
        }

        // The hit.
        void ImpactV2()
        {
            var M = Fx.X2;
            Ti = T;
            var p = OPal;
            var def = X.D;
            int ramp = Fx2Kit.RampOf(p);
            // On a guarded hit, the impact point comes from DomePoint rather than the raw hit
            // point.
            var pt = X.Guarded ? DomePoint(X.From, X.HitPoint) : X.HitPoint;

            // The chest light fades over 0.06 s and the handle is cleared, so it is not faded
            // again later.
            M.L.Fade(_uLt, 0f, 0.06f);
            _uLt = -1;

            if (X.Missed)
            {
                var at = X.A.FeetWorld + X.A.Forward * 0.9f;
                Swish(Paws(X.A));
                BasicHeavyV2.Shock(M, at, p.Main, p.Core, 0.2f, 1.6f, 0.36f, true, 0.14f, 0.03f);
                Fx2Kit.SparkShower(M, at, p.Core, p.Main, 12, 5f, Vector3.up, 1.3f);
                Fx2Kit.DustV2(M, at, 8, new Color(0.7f, 0.64f, 0.7f), 2.8f, 0.55f);
                M.M.Decal(at, DecalKind.Scorch, new Color(0.1f, 0.04f, 0.12f, 0.7f), p.Main, 0.8f, 1.6f, 0.2f, 0.9f);
                Fx2Kit.LightAt(M, at + Vector3.up * 0.4f, p.Main, 0.8f, 1.8f, 0.3f, 0.1f);
                Lit(p.Main, 0.08f, 0.3f);
                RingPulse(0.3f);
                return;
            }

            var f = def.FeetWorld;

            // Immune gets a fizzle and one muted ring and nothing else, as in v1.
            if (X.Immune)
            {
                Fizzle(pt);
                // The ring is white-cored and its alpha is set to half, to match the V1 muted
                // ring.
                BasicHeavyV2.Shock(M, f, ArenaColors.Immune, Color.white, 0.2f, 1f, 0.3f, true, 0.1f, 0f).Col.a = 0.5f;
                return;
            }

            float K = this.K, Sk = this.Sk;
            var inw = ToEye(pt);

            // The globe is the dome's shell, blooming out from a smaller start.
            var gl = M.M.Globe(f, 1.18f * Sk, p.Main, p.Core, 0.45f, GlobeStyle.Orb, ramp);
            gl.R0 = 0.35f * Sk; gl.GrowTime = 0.22f; gl.GrowEase = Grow.OutCubic;
            gl.Fade = 0.55f; gl.Col.a = 0.55f;

            // The pillar underneath: an energy column starting partway up.
            var col = M.M.Column(f, 0.55f * Sk, 3.1f * Sk, p.Main, p.Core, 0.5f, ColStyle.Energy, ramp);
            // The column starts at 30% of its full height: at Sk = 1 that is 3.1 × 0.3 = 0.93.
            col.H0 = 3.1f * Sk * 0.3f;
            col.Col.a = 0.7f;

            BasicHeavyV2.Shock(M, f, p.Main, p.Core, 0.3f, 2.5f * Sk, 0.42f, true, 0.16f, 0.035f);
            BasicHeavyV2.Shock(M, f, Color.white, p.Core, 0.2f, 1.6f * Sk, 0.3f, true, 0.12f, 0f);
            BasicHeavyV2.Shock(M, pt, p.Core, Color.white, 0.2f, 1.3f * Sk, 0.26f, false, 0.12f, 0.025f);
            BasicHeavyV2.Star(M, pt, p.Core, 1.4f * Sk);
            Fx2Kit.SparkShower(M, pt, p.Core, p.Main, N(24f), 7f, Vector3.up + inw * 0.5f, 1.7f);
            BasicHeavyV2.Code(M, pt, p, N(12f), 3.6f);

            // A hex lattice over the ground, with the glyph on top of it.
            var lattice = M.M.Sigil(f, Spr2.HexLattice, p.Main, 2.6f * Sk, 0.6f, true);
            lattice.Spin = 40f; lattice.Bright = 1.3f;
            var glyph = M.M.Sigil(f, Spr2.SigilHex, p.Core, 1.4f * Sk, 0.5f, true);
            glyph.Spin = -90f; glyph.A0 = 0.8f;

            var st = P2Spec.Make(Spr2.HexFill, FxBlend.Add, p.Main, Clear(p.Deep), 0.22f, 0.12f, 0.55f, 1.2f);
            st.Up = 1.6f; st.Drag = 2f; st.Spin = 90f; st.Hot = 0.4f; st.Flicker = 0.3f;
            M.P.RingBurst(f + Vector3.up * 0.08f, N(10f), st, Vector3.up, 0.9f * Sk);

            M.M.Decal(f, DecalKind.Scorch, new Color(0.1f, 0.04f, 0.12f, DOME_R), p.Main, 1.25f * Sk, 2.4f, 0.2f, 1.2f);
            var r2 = M.M.Ring(f + Vector3.up * 0.05f, Vector3.up, p.Main, p.Core, 1.1f * Sk, 1.3f * Sk, 1.2f, 0.1f);
            r2.A0 = 0.95f; r2.Fade = 0.9f;

            // The light range grows with Sk but is capped at 1.7: at Sk = 1.5, 1.2 × 1.5 = 1.8
            // becomes 1.7.
            Fx2Kit.LightAt(M, f + Vector3.up * 0.9f, Fx2Kit.Mix(p.Main, p.Core, 0.25f), Mathf.Min(1.7f, 1.2f * Sk), 2.8f * Sk, 0.55f, 0.12f);

            if (X.Crit) CritAccent(pt, Sk);
            if (X.Weak)
            {
                WeakAccent(pt, Sk);
                // The colours are copied into locals before the closure is built, and X2 is read
                // again when it runs; if it is gone by then, the shield is skipped.
                var c = p.Core; var m = p.Main;
                After(0.08f, () =>
                {
                    var mm = Fx.X2; if (mm == null) return;
                    var s = mm.M.Globe(f, 1.6f, m, c, 0.42f, GlobeStyle.Shield, -1);
                    s.Bright = 1.25f;
                });
            }
            if (X.Guarded) Guard.Block(X, pt);
            // The screen light is weaker than in V1 (0.22 against 0.38 times K), since V2 also
            // adds its own point light.
            Lit(p.Main, 0.22f * K, 0.55f);
            RingPulse(0.8f);
            var mc = p.Main;
            // Checks X2 again at the time of the callback, the same as the weak-hit shield.
            After(0.12f, () => { if (Fx.X2 != null) Fx2Kit.MotesV2(Fx.X2, f + Vector3.up * 0.4f, mc, 8, 0.9f, 1.2f, 0.12f, 0.9f, 0.5f); });
        }
    }
}
