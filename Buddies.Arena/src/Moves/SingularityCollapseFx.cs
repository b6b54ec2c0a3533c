using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using Buddies.Core;
using UnityEngine;

// Singularity Collapse.
//
// Two phases. First the gather: wisps stream into the attacker's paws while a dark sphere floats
// above the target, invisibly small at first. Then the sphere swells, holds, and collapses into its
// core at release; on impact it bursts open into flashes, rings, shards and a scar on the ground.

namespace Buddies.Arena.Moves
{
    internal sealed class SingularityCollapseFx : UltimateFx
    {
        private float _moteUntil = -1f;
        private int _ltPaw = -1, _ltSing = -1, _lnPawA = -1, _lnPawB = -1, _ln0 = -1, _ln1 = -1, _ln2 = -1, _lnC = -1, _lnD = -1;

        static readonly Color Black = new Color(0.03f, 0f, 0.06f);
        Vector3 _sing;
        // time accumulators
        float _accSeed, _accLens1, _accLens2, _accWisp, _accDust, _accRim, _accMote;
        PSpec _wisp, _dust, _mote;
        // time accumulators and counters of the upgraded path
        float _uSeed, _uStar, _uRing, _uWisp, _uStar2, _uDust, _uRock, _uOrbit, _uLensR, _uMote;
        int _uRockN, _uOrbitN;
        bool _uAct2;
        P2Spec _uw, _ust, _udu, _urk, _uorb, _umt, _upuff;

        public override void Begin()
        {
            if (Fx.V2) { BeginV2(); return; }
            ReadClock(); var C = Pal;
            _sing = X.D.HeadWorld + Vector3.up * 1.6f;
            _wisp = PSpec.Make(Spr.Soft, FxBlend.Glow, BespokeFx.Alpha(C.Main, DOME_R), BespokeFx.Clear(C.Deep), 0.2f, 0.05f, 0.9f, 2.2f);
            _wisp.FadeIn = 0.25f;
            _dust = PSpec.Make(Spr.Smoke, FxBlend.Normal, new Color(.32f, .27f, .38f, .5f), new Color(.32f, .27f, .38f, 0), .28f, .1f, 1f, .4f);
            _dust.Spin = 90; _dust.FadeIn = 0.2f;
            _mote = PSpec.Make(Spr.Dot, FxBlend.Glow, C.Core, BespokeFx.Clear(C.Main), 0.08f, 0.03f, 1.2f, 0.3f);
            _mote.Gravity = -0.5f; _mote.Drag = 1.2f;
        }

        // The black sphere's size over the gather, seen as one number: invisibly small at first,
        // then a swell up to the collapse point, and the sudden draining in on the core.
        static float Size(float t, float a, float col, float rel, float max)
        {
            // Before a the sphere sits at 0.01 rather than zero, so radius-driven shapes never
            // collapse to a degenerate size; callers also hold alpha at 0 until a.
            if (t < a) return 0.01f;
            if (t < col) return Mathf.Max(0.01f, max * BespokeFx.OutCubic((t - a) / Mathf.Max(0.05f, col - a)));
            // After the collapse point the size drains with InQuad from max toward the floor of
            // 0.01 at rel; the Max guards keep a zero-length span from dividing by zero, so col
            // equal to a still yields a finite ratio.
            return Mathf.Max(0.01f, max * (1f - BespokeFx.InQuad((t - col) / Mathf.Max(0.02f, rel - col))));
        }

        public override void OnCharge()
        {
            if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
            var C = Pal; var A = X.A;
            float t0 = T, rel = Rel;
            // The paws: a small dark orb that follows the hands.
            var anchor = Fx.M.Orb(BespokeFx.Paws(A) + Vector3.up * 0.45f, C.Main, Black, 0.05f, 0.28f,
                Mathf.Max(0.2f, rel * 0.6f - t0), FxBlend.Glow, 1.2f, 0.95f);
            anchor.GrowEase = Grow.OutCubic; anchor.Fade = 0.3f;
            anchor.OnTick = (s, k) => s.Pos = (A.HandWorld(true) + A.HandWorld(false)) * 0.5f + Vector3.up * 0.45f;
            // The singularity itself: a dark core and two vortices around it that grow at different
            // rates and spin against each other, then shrink back into the core at the collapse.
            var c = _sing; var up = Vector3.Slerp(Vector3.up, ToEye(c), 0.45f).normalized;
            // The sphere starts to swell at 42% of the charge and collapses 0.14 s before release;
            // with Rel = 1.0 that is a swell from 0.42 to 0.86, then a drain to 1.0.
            float a0 = rel * 0.42f, col = rel - 0.14f;
            // The extra 0.03 s lets the shrink reach its floor before the effect expires; the 0.1
            // s floor keeps a late OnCharge from spawning a zero-life sprite.
            float life = Mathf.Max(0.1f, rel - t0 + 0.03f);
            var core = Fx.M.Orb(c, C.Main, Black, 0.01f, 0.01f, life, FxBlend.Glow, 1.1f, 0.97f);
            core.Fade = 0.02f;
            // Each tick rebuilds the absolute charge time as t0 plus age, so the sphere stays in
            // step with Rel even though it was spawned partway through the charge.
            core.OnTick = (s, k) => { float u = t0 + s.Age; s.R0 = s.R1 = Size(u, a0, col, rel, 0.5f); s.A0 = u < a0 ? 0f : 1f; };
            var halo = Fx.M.Vortex(c, up, C.Main, C.Core, 0.01f, 0.01f, life, 420f, FxBlend.Add);
            halo.Fade = 0.02f;
            // The halo spins faster once the collapse starts, from 420 to 1500 degrees per second,
            // to sell the draining-in.
            halo.OnTick = (s, k) => { float u = t0 + s.Age; s.R0 = s.R1 = Size(u, a0, col, rel, 1.45f); s.Spin = u < col ? 420f : 1500f; s.A0 = u < a0 ? 0f : 1f; };
            var ruin = Fx.M.Vortex(c, up, C.Deep, C.Main, 0.01f, 0.01f, life, -260f, FxBlend.Glow);
            ruin.Fade = 0.02f;
            // This outer vortex turns the other way and stays at 0.55 alpha so the inner halo
            // reads through it.
            ruin.OnTick = (s, k) => { float u = t0 + s.Age; s.R0 = s.R1 = Size(u, a0, col, rel, 2.05f); s.A0 = u < a0 ? 0f : 0.55f; };
            Color deep = C.Deep;
            At(col, () => { Trauma(0.18f); Lit(deep, 0.35f, 0.3f); });
            Lit(C.Main, 0.15f, rel * 0.5f);
        }

        protected override void Frame(float dt)
        {
            if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
            // Once impact has happened (Ti set), the charge streams stop and only the rising motes
            // over the target run until _moteUntil.
            if (Ti >= 0f)
            {
                if (T < _moteUntil) Stream(ref _accMote, 30f, dt, X.D.CenterWorld, in _mote, Vector3.up, 2f, 0.7f);
                return;
            }
            var C = Pal; var A = X.A;
            // c is the charge progress from 0 to 1; the paw phase (below 0.55) and the sphere
            // phase (from 0.42) overlap between 0.42 and 0.55 so one hands over to the other.
            float c = T / Rel;
            if (c < 0.55f)
            {
                var h = BespokeFx.Paws(A) + Vector3.up * 0.45f;
                HomeStream(ref _accSeed, 45f, dt, h, in _wisp, A.Motion, h - A.Motion.position, 7f, 1.3f);
                // a faint ring drawing in on the paws every 0.16 s
                if (BespokeFx.Every(ref _accLens1, 0.16f, dt))
                {
                    var l = Fx.Shock(h, C.Main, 0.08f, 0.22f, false, 0.9f);
                    l.GrowEase = Grow.InQuad; l.A0 = 0.8f;
                }
            }
            if (c >= 0.42f)
            {
                // g maps progress 0.42..1 onto 0..1; at c = 0.71, g = 0.5, giving 85 wisps per
                // second and an orbit radius of 1.1.
                float g = Mathf.Clamp01((c - 0.42f) / 0.58f);
                HomeStream(ref _accWisp, 50f + 70f * g, dt, _sing, in _wisp, null, _sing, 4f + 6f * g, 1.8f);
                HomeStream(ref _accDust, 26f, dt, X.D.FeetWorld + Vector3.up * 0.2f, in _dust, null, _sing, 3.5f, 1.1f);
                if (BespokeFx.Every(ref _accRim, 0.19f, dt))
                {
                    var spec = _wisp; spec.Life = 0.45f; spec.Size0 = 0.14f; spec.Size1 = 0.06f;
                    Fx.P.Orbiting(null, _sing, 14, in spec, Mathf.Lerp(1.7f, 0.5f, g), 4f + 5f * g, 0f);
                }
                if (BespokeFx.Every(ref _accLens2, 0.2f, dt))
                {
                    var l = Fx.Shock(_sing, C.Core, 0.2f, 0.25f, false, 2.2f);
                    l.GrowEase = Grow.InQuad; l.A0 = 0.6f;
                }
                // The negative zoom pulls the camera toward the sphere a little more as it grows,
                // from -0.04 to -0.2.
                ZoomAt(_sing, -(0.04f + 0.16f * g), 0.2f);
            }
        }

        public override void OnImpact()
        {
            // Even with nothing to draw, Ti must still be set so Frame leaves the charge branch.
            if (V2Show) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            var C = OPal; var A = X.D; Vector3 sg = _sing;
            // Keeps the motes rising over the target for 0.8 s after the hit.
            _moteUntil = T + 0.8f;
            if (X.Immune)
            {
                Fizzle(X.HitPoint);
                Fx.Smoke(sg, new Color(0.5f, 0.48f, 0.55f), 5, 0.9f, 1f);
                Fx.Shock(sg, ArenaColors.Immune, 1.4f, 0.3f, false, 0.2f).A0 = 0.6f;
                Lit(C.Main, 0.15f, 0.3f);
                return;
            }
            bool miss = X.Missed;
            // A guarded hit lands on the dome around the target instead of its body; a miss lands
            // just above the missed ground spot.
            var p = miss ? MissGround + Vector3.up * 0.4f : X.Guarded ? DomePoint(sg, X.HitPoint) : X.HitPoint;
            var foot = miss ? MissGround : A.FeetWorld;
            // Sizes scale by the square root of K, so a hit four times as strong draws rings only
            // twice as wide.
            float size = miss ? 0.8f : K, sk = Mathf.Sqrt(size);
            // The flash, and then the rings that make the hit read as a thing that *opened up* here.
            Fx.Shock(sg, Color.white, 2f * sk, 0.32f, false, 0.2f);
            Color core = C.Core, rim = C.Main;
            // The two later rings are staggered 0.06 s apart and each a bit wider, so the burst
            // reads as opening outward.
            After(0.06f, () => Fx.Shock(sg, core, 2.7f * sk, 0.36f, false, 0.3f));
            After(0.12f, () => Fx.Shock(sg, rim, 3.4f * sk, 0.42f, false, 0.4f));
            var pop = Fx.M.Glyph(sg, Spr.Soft, Color.white, 1f, 0.16f, false, FxBlend.Add);
            pop.R1 = 2.8f; pop.Fade = 0.7f;
            Fx.M.Beam(sg, p, C.Main, Color.white, 0.9f * sk, 0.26f, FxBlend.Add).Fade = 0.6f;
            // A star of shards flung out of the point toward the eye.
            var sh = PSpec.Make(Spr.Shard, FxBlend.Add, C.Core, BespokeFx.Clear(C.Main), 0.18f, 0.08f, 0.55f, 5.5f);
            sh.Drag = 2f; sh.Spin = 400;
            Fx.P.Burst(sg, 26, in sh, ToEye(sg), 2f, 0.1f);
            Fx.Sparks(p, C.Core, N(30), 8f, ToEye(p) + Vector3.up, 1.8f, 0.12f, 0.4f);
            Fx.Shock(foot, C.Main, 3.2f * sk, 0.5f, true, 0.3f);
            Fx.Shock(foot, Color.white, 2f * sk, 0.35f, true, 0.2f);
            // A dark vortex lying on the ground where the target stands.
            var s = Fx.M.Vortex(foot + Vector3.up * 0.04f, Vector3.up, C.Deep, C.Main, 1.25f * sk, 0.9f * sk, 1.3f, 120f, FxBlend.Glow);
            s.A0 = 0.6f; s.Fade = 0.7f;
            ScreenFlash(Color.Lerp(C.Core, Color.white, 0.5f), 0.6f, 4.5f);
            ImpactFrame(2); ZoomAt(sg, 0.3f, 0.16f);
            Lit(C.Core, 0.5f, 0.8f);
            RingPulse(1f);
            if (!miss)
            {
                Fx.ImpactStar(p, C.Core, 1.6f * sk, 0.18f);
                if (X.Crit) CritAccent(p, sk);
                if (X.Weak) { WeakAccent(p, sk); Fx.Shock(p, C.Deep, 0.2f, 0.26f, false, 2.4f).GrowEase = Grow.InQuad; }
                if (X.Guarded) Guard.Block(X, p);
                var orb = _wisp; orb.Life = 0.9f; orb.Speed = 0f;
                Fx.P.Orbiting(A.Motion, Vector3.up * 0.3f, 12, in orb, 0.75f, 3f, 0f);
            }
        }

        // Upgraded path: a void globe and space-bending lenses at the paws, the sphere above the
        // target with three spinning rings, lens pulses and ground tears while it grows, a collapse
        // at release, and a heavier burst on impact.

        void BeginV2()
        {
            // Set here so OnCharge, Frame and OnImpact all take the upgraded path for the rest of
            // this move.
            V2Show = true;
            ReadClock(); var C = Pal;
            _sing = X.D.HeadWorld + Vector3.up * 1.6f;               // above the target's head
            _uw = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow,
                BespokeFx.Alpha(C.Main, 0.9f), BespokeFx.Clear(C.Deep),
                0.26f, 0.06f, 0.9f, 2.2f);
            _uw.FadeIn = 0.2f; _uw.Spin = 140f;
            _ust = P2Spec.Make(Spr2.VoidStar, FxBlend.Add, C.Core, BespokeFx.Clear(C.Main),
                0.13f, 0.04f, 0.8f, 2.4f);
            _ust.Hot = 0.6f; _ust.Flicker = 0.5f; _ust.Spin = 220f;
            var dn = new Color(.34f, .29f, .40f, .55f);
            _udu = P2Spec.Make(Spr2.Dust, FxBlend.Normal, dn, BespokeFx.Clear(dn),
                0.32f, 0.08f, 1.1f, 0.5f);
            _udu.Spin = 90; _udu.FadeIn = 0.2f;
            _urk = P2Spec.Make(Spr2.RockA, FxBlend.Normal, new Color(.44f, .40f, .48f), new Color(.30f, .26f, .36f),
                0.13f, 0.05f, 1.1f, 0.9f);
            _urk.Spin = 420;
            _uorb = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, C.Core, BespokeFx.Clear(C.Main),
                0.16f, 0.05f, 0.45f, 0f);
            _uorb.Hot = 0.7f; _uorb.LifeJit = 0f;
            _umt = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, BespokeFx.Alpha(C.Main, 0.8f), BespokeFx.Clear(C.Deep),
                0.13f, 0.05f, 1.2f, 0.3f);
            _umt.Gravity = -0.5f; _umt.Drag = 1.2f; _umt.Flicker = 0.4f; _umt.Swirl = 1.2f; _umt.Spin = 90;
            _upuff = P2Spec.Make(Spr2.Dust, FxBlend.Normal, dn, BespokeFx.Clear(dn),
                0.22f, 0.6f, 0.7f, 0.8f);
            _upuff.Drag = 2.5f; _upuff.Up = 0.5f; _upuff.Spin = 60;
        }

        void ChargeV2()
        {
            var F = Fx.X2; var C = Pal; var A = X.A;
            float t0 = T, rel = Rel;
            // ---- Act 1: the paws — a void globe, with the space-bend lens seeded early
            var h0 = BespokeFx.Paws(A) + Vector3.up * 0.45f;
            float l1 = Mathf.Max(0.2f, rel * 0.6f - t0);
            var anchor = F.M.Globe(h0, 0.24f, C.Main, Black, l1, GlobeStyle.Void, -1);
            anchor.R0 = 0.035f; anchor.GrowTime = -1f; anchor.GrowEase = Grow.OutCubic; anchor.Fade = 0.22f;
            // The anchor recomputes the paw point each tick so the globe follows the attacker as
            // it moves.
            anchor.OnTick = (s, k) => s.Pos = BespokeFx.Paws(A) + Vector3.up * 0.45f;
            // the space above the paws starts to bend, then a wider lens joins it
            _lnPawA = F.D.Lens(h0, 0.30f, 0.008f, l1 * 0.62f);
            // The wider lens is only added if impact has not come yet; its handle is kept so the
            // impact can kill it.
            At(t0 + l1 * 0.45f, () => { var f = Fx.X2; if (f != null && Ti < 0f) _lnPawB = f.D.Lens(BespokeFx.Paws(A) + Vector3.up * 0.45f, 0.48f, 0.012f, l1 * 0.6f); });
            // a light held at the paws
            _ltPaw = F.L.Add(h0, C.Main, 0.3f, 1.7f, float.PositiveInfinity, 0.12f, null);
            // ---- Act 2: the sphere above the target — three rings, three lens pulses, four tears
            var c = _sing; float a0 = rel * 0.42f, col = rel - 0.14f;
            float life = Mathf.Max(0.1f, rel - t0 + 0.03f);
            var core = F.M.Globe(c, 0.01f, C.Main, Black, life, GlobeStyle.Void, -1);
            core.Fade = 0.02f; core.A0 = 0f;
            core.OnTick = (s, k) => { float u = t0 + s.Age; s.R0 = s.R1 = Size(u, a0, col, rel, 0.5f); s.A0 = u < a0 ? 0f : 1f; };
            // three spinning rings around it
            Disc(c, C.Core, Color.white, 1.45f, 0.32f, 1f, 520f, 1800f, t0, a0, col, rel, life);
            Disc(c, C.Main, C.Core, 2.7f, 1.25f, DOME_R, 400f, 1500f, t0, a0, col, rel, life);
            Disc(c, C.Deep, C.Main, 3.9f, 1.45f, 0.5f, -260f, -700f, t0, a0, col, rel, life);
            // Three lens pulses at 0%, 38% and 72% of the swell, each wider and stronger than the
            // last.
            At(a0, () => LensV2(0.36f, 0.014f, 0));
            At(a0 + (col - a0) * 0.38f, () => LensV2(0.56f, 0.024f, 1));
            At(a0 + (col - a0) * 0.72f, () => LensV2(0.74f, 0.034f, 2));
            // four tears in the ground under the target, staggered as the singularity grows
            for (int i = 0; i < 4; i++)
            {
                // A copy of the loop index is captured so each delayed call keeps its own tear
                // number.
                int ii = i;
                // Tears fall at 6%, 28%, 50% and 72% of the swell.
                At(a0 + (col - a0) * (0.06f + 0.22f * i), () => TearV2(ii));
            }
            At(col, CollapseV2);
            Lit(C.Main, 0.10f, rel * 0.5f);
        }

        // a ring that grows and shrinks with the sphere and tilts toward the camera
        void Disc(Vector3 sg, Color body, Color edge, float rk, float wk, float alpha, float spin, float spinCol,
            float t0, float a0, float col, float rel, float life)
        {
            // The ring is spawned flat and tiny; its real radius, width, tilt and alpha are all
            // set per tick from the shared sphere size.
            var s0 = Fx.X2.M.Ring(sg, Vector3.up, body, edge, 0.01f, 0.01f, life, 0.05f);
            s0.Fade = 0.02f; s0.A0 = 0f;
            s0.OnTick = (s, k) =>
            {
                float u = t0 + s.Age;
                float r = Size(u, a0, col, rel, 0.5f);
                s.Up = Vector3.Slerp(Vector3.up, ToEye(sg), 0.45f);
                // The ring radius is a multiple of the core size, so all three rings grow and
                // drain in step with the core.
                s.R0 = s.R1 = Mathf.Max(0.01f, r * rk);
                s.Width = Mathf.Max(0.01f, r * wk);
                s.Spin = u < col ? spin : spinCol;
                s.A0 = u < a0 ? 0f : alpha;
            };
        }

        void LensV2(float radius, float strength, int i)
        {
            var F = Fx.X2; if (F == null || Ti >= 0f) return;
            // Each lens lives until the collapse plus 0.12 s; a pulse that would fall within 0.03
            // s of the collapse is skipped.
            float left = Rel - 0.14f - T;
            if (left < 0.03f) return;
            int h = F.D.Lens(_sing, radius, strength, left + 0.12f);
            // Handles are stored so the collapse and the impact can kill these lenses by index.
            if (i == 0) _ln0 = h; else if (i == 1) _ln1 = h; else _ln2 = h;
        }

        // two stone shards torn out of the ground near the target and pulled into the singularity,
        // each with a puff of dust and a few pebbles
        void TearV2(int i)
        {
            var F = Fx.X2; if (F == null || Ti >= 0f) return;
            var C = Pal; var sg = _sing; float rel = Rel; float t0 = T;
            Vector3 base0 = X.D.FeetWorld; base0.y = F.FloorY;
            var spec = _urk; spec.Sprite = Spr2.Pebble; spec.Size0 = 0.07f; spec.Size1 = 0.05f;
            spec.Speed = 1.6f; spec.Gravity = 8f; spec.Floor = FloorHit.Settle; spec.Life = 0.8f;
            for (int k = 0; k < 2; k++)
            {
                // Adding the index times 2.39996 radians spreads the eight shards evenly around
                // the target with no two in line, plus a small jitter.
                float a = (i * 2 + k) * 2.39996f + F.S() * 0.4f;
                var p = base0 + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (1f + 0.7f * F.R()) + Vector3.up * 0.15f;
                float size = 0.13f + 0.08f * F.R();
                float sped = 0.45f + 0.35f * F.R();
                float turn = k == 0 ? 0.9f : -0.9f;
                var sh = F.M.Shard(p, Vector3.up * 3f, new Color(0.38f, 0.34f, 0.42f), size, 1.4f);
                sh.Col2 = Color.Lerp(new Color(0.38f, 0.34f, 0.42f), C.Main, 0.45f);
                sh.Col3 = C.Core;
                sh.OnTick = (s, kk) =>
                {
                    Vector3 to = sg - s.Pos; float d = to.magnitude;
                    // A shard dies once it is within 0.3 of the sphere or the charge is past
                    // release, so none outlive the collapse.
                    if (d < 0.3f || t0 + s.Age > rel + 0.02f) { s.Kill(); return; }
                    float m = Mathf.Clamp01(s.Age / sped);
                    Vector3 dir = to / d;
                    Vector3 side = Vector3.Cross(Vector3.up, dir) * turn;
                    // The sideways pull fades as m reaches 1, so shards first curl in opposite
                    // arcs then dive straight in; speed rises from 2.5 to 9.5.
                    s.Vel = (dir + side * (1f - m) * 0.9f).normalized * ((2.5f + 7f * m * m) * FxScale.W);
                    // Shards shrink as they close in, down to a fifth of their size at the core.
                    s.R0 = s.R1 = size * Mathf.Clamp01(d / 1.6f + 0.2f);
                };
                F.P.Burst(p, 3, in _upuff, Vector3.up, 0.8f, 0.15f);
                F.P.Burst(p, 3, in spec, Vector3.up, 0.9f, 0.1f);
            }
        }

        // the collapse at Rel: the three lenses give way to one tight lens and then a tighter one,
        // and two rings draw in on the core
        void CollapseV2()
        {
            var F = Fx.X2; if (F == null || Ti >= 0f) return;
            var C = Pal; Vector3 sg = _sing;
            float rest = Mathf.Max(0.05f, Rel - T);
            Trauma(0.18f);
            // The three growth lenses are replaced by one tight lens; the handles are reset to -1
            // so later kills do nothing.
            F.D.Kill(_ln0); F.D.Kill(_ln1); F.D.Kill(_ln2); _ln0 = _ln1 = _ln2 = -1;
            _lnC = F.D.Lens(sg, 0.42f, 0.05f, rest * 0.65f);
            // Halfway through the time left, the tight lens is swapped for a tighter one unless
            // impact came first.
            At(T + rest * 0.5f, () => { var f = Fx.X2; if (f != null && Ti < 0f) { f.D.Kill(_lnC); _lnD = f.D.Lens(sg, 0.16f, 0.06f, rest * 0.7f); } });
            var flash = F.M.Ring(sg, Vector3.zero, C.Main, Color.white, 2.6f, 0.05f, rest + 0.02f, 0.2f);
            flash.GrowEase = Grow.InQuad; flash.Fade = 0.15f;       // bright ring drawing inward
            // a darker ring drawing inward after it
            var back = F.M.Ring(sg, Vector3.zero, C.Deep, C.Core, 1.6f, 0.04f, rest * 0.8f + 0.02f, 0.12f);
            back.GrowEase = Grow.InQuad; back.Fade = 0.2f;
            Lit(C.Deep, 0.35f, 0.3f);
        }

        void FrameV2(float dt)
        {
            var F = Fx.X2; var C = Pal; var A = X.A;
            if (Ti >= 0f)
            {
                if (T < _moteUntil) UStream(ref _uMote, 34f, dt, X.D.CenterWorld, in _umt, Vector3.up, 2f, 0.7f);
                return;
            }
            float c = T / Rel;
            if (c < 0.6f)
            {
                var h = BespokeFx.Paws(A) + Vector3.up * 0.45f;
                UHome(ref _uSeed, 42f, dt, h, in _uw, A.Motion, h - A.Motion.position, 7f, 1.3f);
                UHome(ref _uStar, 16f, dt, h, in _ust, A.Motion, h - A.Motion.position, 8f, 1.1f);
                if (BespokeFx.Every(ref _uRing, 0.16f, dt))
                { var rr = F.M.Ring(h, Vector3.zero, C.Main, C.Core, 0.6f, 0.07f, 0.24f, 0.05f); rr.GrowEase = Grow.InQuad; rr.A0 = DOME_R; }
                // The paw light brightens with progress and flickers at 19 rad/s around DOME_R.
                F.L.Move(_ltPaw, h); F.L.Fade(_ltPaw, (0.3f + 0.45f * c / 0.6f) * (DOME_R + 0.15f * Mathf.Sin(T * 19f)), 0f);
                F.D.Move(_lnPawA, h); F.D.Move(_lnPawB, h);
            }
            else if (_ltPaw > 0) { F.L.Fade(_ltPaw, 0f, 0.2f); _ltPaw = -1; }
            if (c >= 0.42f)   // the sphere itself, with wisps, stars, dust and rocks drawn into it
            {
                float g = Mathf.Clamp01((c - 0.42f) / 0.58f);
                // The sphere light is added only once, on the first frame of the sphere phase.
                if (!_uAct2) { _uAct2 = true; _ltSing = F.L.Add(_sing, C.Main, 0.2f, 3.4f, float.PositiveInfinity, 0.1f, null); }
                UHome(ref _uWisp, 60f + 110f * g, dt, _sing, in _uw, null, _sing, 4f + 6f * g, 1.9f);
                UHome(ref _uStar2, 18f + 30f * g, dt, _sing, in _ust, null, _sing, 5f + 6f * g, 1.6f);
                var foot = X.D.FeetWorld + Vector3.up * 0.25f;
                UHome(ref _uDust, 30f, dt, foot, in _udu, null, _sing, 3.5f, 1.2f);
                // The rock sprite cycles through three variants, one per frame.
                _urk.Sprite = Spr2.RockA + (_uRockN++ % 3);
                UHome(ref _uRock, 16f, dt, foot, in _urk, null, _sing, 3f, 1f);
                if (BespokeFx.Every(ref _uOrbit, 0.17f, dt))
                { var o = _uorb; int n = _uOrbitN++ % 3; o.Sprite = n == 0 ? Spr2.GlowHot : (n == 1 ? Spr2.ShardB : Spr2.VoidStar);
                  F.P.Orbiting(null, _sing, 16, in o, Mathf.Lerp(1.9f, 0.55f, g), 4f + 6f * g, 0f); }
                if (BespokeFx.Every(ref _uLensR, 0.2f, dt)) { var l = F.M.Ring(_sing, Vector3.zero, C.Core, Color.white, 2.3f, 0.2f, 0.26f, 0.07f); l.GrowEase = Grow.InQuad; l.A0 = 0.6f; }
                float life = Rel - 0.14f;
                // The sphere light pulses and brightens until the collapse, then fades from 0.6 to
                // 0.06 over the last 0.14 s.
                float lit = T < life ? (0.35f + 0.9f * g) * (0.78f + 0.22f * Mathf.Sin(T * 17f)) : Mathf.Lerp(0.6f, 0.06f, Mathf.Clamp01((T - life) / 0.14f));
                F.L.Fade(_ltSing, lit, 0f);
                ZoomAt(_sing, -(0.04f + 0.16f * g), 0.2f);
            }
        }

        // the impact: all lenses and lights of the charge are dropped, then a bright flash with two
        // wider rings, a distortion ring and bulge, a burst of wisps, shards and stars, six heavy
        // shards thrown up, sparks at the strike point and a cracked, glowing scar on the ground
        void ImpactV2()
        {
            var F = Fx.X2; Ti = T;
            var C = OPal; var A = X.D; Vector3 sg = _sing; int seed = ORmp;
            _moteUntil = T + 0.8f;
            // Every lens and light of the charge is dropped here, since the charge callbacks stop
            // once Ti is set and would not clear them.
            F.D.Kill(_lnC); F.D.Kill(_lnD); F.D.Kill(_ln0); F.D.Kill(_ln1); F.D.Kill(_ln2);
            F.D.Kill(_lnPawA); F.D.Kill(_lnPawB);
            F.L.Fade(_ltSing, 0f, 0.05f); F.L.Fade(_ltPaw, 0f, 0.05f); _ltSing = _ltPaw = -1;
            if (X.Immune)
            {
                Fizzle(X.HitPoint);
                USmoke(sg, new Color(.5f, .48f, .55f, .55f), 5, 0.9f, 1.1f, 0.3f, 0.8f);
                F.M.Ring(sg, Vector3.zero, ArenaColors.Immune, Color.Lerp(ArenaColors.Immune, Color.white, .35f), .2f, 1.4f, .3f, .1f).A0 = .6f;
                F.D.Bulge(sg, .5f, .012f, .2f);
                F.L.Add(sg, C.Main, .3f, 1.6f, .3f, 0f, null);
                Lit(C.Main, .15f, .3f);
                return;
            }
            bool miss = X.Missed;
            Vector3 strike = miss ? MissGround + Vector3.up * 0.4f : X.Guarded ? DomePoint(sg, X.HitPoint) : X.HitPoint;
            Vector3 foot = miss ? MissGround : A.FeetWorld;
            float size = miss ? 0.8f : K, sk = Mathf.Sqrt(size);
            Vector3 eye = ToEye(sg);
            // the flash, then two wider rings after it
            F.M.Ring(sg, Vector3.zero, Color.Lerp(C.Core, Color.white, .5f), Color.white, .2f, 2.1f * sk, .32f, .18f);
            Color core = C.Core, rim = C.Main;
            After(0.06f, () => { var f = Fx.X2; if (f != null) f.M.Ring(sg, Vector3.zero, core, Color.white, .3f, 2.8f * sk, .36f, .2f); });
            After(0.12f, () => { var f = Fx.X2; if (f != null) f.M.Ring(sg, Vector3.zero, rim, core, .4f, 3.5f * sk, .42f, .24f); });
            F.D.Ring(sg, 0.2f, 3.8f * sk, .05f, .5f, false);
            F.D.Bulge(sg, 1f * sk, .04f, .22f);
            F.M.Billboard(sg, Flip.Energy, 2.2f * sk, .36f, FxBlend.Add, seed).Col = OTint;
            F.M.Rays(sg, C.Core, 2.6f * sk, 12, .5f);
            var star = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, BespokeFx.Clear(C.Core),
                1.1f * sk, 2.9f * sk, 0.18f, 0f);
            star.LifeJit = 0f; star.Hot = 1f;
            F.P.Emit(sg, Vector3.zero, in star);
            F.M.Beam(sg, strike, Color.white, C.Main, .9f * sk, .28f).Fade = .6f;
            // a fast spray of wisps toward the strike point
            var wisp = _uw; wisp.Life = 0.35f; wisp.Speed = 9f; wisp.Drag = 2f; wisp.FadeIn = 0f;
            F.P.Burst(sg, N(18), in wisp, strike - sg, 0.25f, 0.2f);
            // shards, then stars, flung toward the eye
            var shA = P2Spec.Make(Spr2.ShardB, FxBlend.Add, C.Core, BespokeFx.Clear(C.Main),
                0.2f, 0.08f, 0.6f, 5.5f);
            shA.Drag = 2f; shA.Spin = 420f; shA.Hot = 0.4f;
            F.P.Burst(sg, N(28), in shA, eye, 2f, 0.1f);
            shA.Sprite = Spr2.VoidStar; shA.Size0 = 0.16f; shA.Speed = 4f; shA.Flicker = 0.6f;
            F.P.Burst(sg, N(22), in shA, eye, 2f, 0.15f);
            // six heavy shards thrown up and out in a ring around the eye axis
            for (int i = 0; i < 6; i++)
            {
                // 1.047 rad is a sixth of a turn, so the six shards sit evenly around the eye
                // axis, offset by 0.3 rad.
                var vel = BespokeFx.Round(eye, i * 1.047f + 0.3f) * 2.2f + Vector3.up * (1.2f + 1.4f * F.R());
                var heavy = F.M.Shard(sg, vel, Color.Lerp(C.Deep, C.Main, 0.5f), 0.16f + 0.08f * F.R(), 1.5f);
                heavy.Col2 = C.Core;
                heavy.Col3 = Color.white;
            }
            USparks(strike, C.Core, C.Main, N(34), 8f, ToEye(strike) + Vector3.up, 1.8f, .11f, .42f, .3f);
            UShock(foot, C.Main, C.Core, 3.2f * sk, .5f, true, .16f, 0f);
            UShock(foot, Color.white, C.Core, 2f * sk, .35f, true, .12f, .03f);
            F.M.Decal(foot, DecalKind.Cracks, new Color(.07f, .03f, .1f), C.Main, 1.5f * sk, 2.4f, .22f, 1.4f);
            var glyph = F.M.Sigil(foot, Spr2.Spiral, C.Main, 2.3f * sk, 1.3f, true);
            glyph.Spin = 150f; glyph.A0 = .75f; glyph.Fade = .7f;
            F.L.Add(sg, Color.Lerp(C.Core, Color.white, .35f), 1.5f, 4.2f, .7f, 0f, null);
            F.L.Add(strike, C.Main, .9f, 2f, .55f, .15f, null);
            ScreenFlash(Color.Lerp(C.Core, Color.white, .5f), .6f, 4.5f);
            ImpactFrame(2); ZoomAt(sg, .3f, .16f);
            Lit(C.Core, .3f, .8f);
            RingPulse(1f);
            if (!miss)
            {
                UGlint(strike, C.Core, 1f * sk);
                if (X.Crit) CritAccent(strike, sk);
                if (X.Weak)
                {
                    WeakAccent(strike, sk);
                    var ring = F.M.Ring(strike, Vector3.zero, C.Deep, C.Main, 2.4f, .2f, .26f, .1f);   // the deep collapse ring
                    ring.GrowEase = Grow.InQuad;
                }
                if (X.Guarded) Guard.Block(X, strike);
                var orb = _uw; orb.Life = 0.9f; orb.Speed = 0f;
                F.P.Orbiting(A.Motion, Vector3.up * 0.3f, 12, in orb, 0.75f, 3f, 0f);
            }
            // A faint lens is left at the burst point just after the flash.
            After(0.1f, () => { var f = Fx.X2; if (f != null) f.D.Lens(sg, 0.36f, 0.012f, 0.8f); });
        }
    }
}
