/*
 * Draws a move's cast in four phases (charge, release, per-frame tick and impact), choosing
 * effects by the move's delivery and element. Each public override first checks `Fx.X2`. When it
 * is present, the whole phase goes to a private V2 method; otherwise effects are built through
 * `Fx.M`. Release records the release time and the flight's start and end points in fields that
 * tick reads to steer the projectile and beam, so tick animates nothing until release has run.
 * Impact ends the projectile, adds an area eruption or a self buff, and calls the base class for
 * the body's reaction.
 */
using UnityEngine;
using Buddies.Arena.Fx;
using Buddies.Arena.Kit;

namespace Buddies.Arena.Moves
{
    /// <summary>The fallback FX language, driven by <see cref="MoveSpec.Elem"/> and <see cref="MoveSpec.Delivery"/>,
    /// with the element palette supplied by the host. A move with no embodiment of its own uses this — and most
    /// moves are good with it, because the delivery (projectile, beam, area…) already tells most of the story.
    /// A move can still specialise any phase by subclassing this and calling <c>base</c> for the rest.</summary>
    public class GenericFx : MoveFx
    {
        /// <summary>
        /// Handles kept from charge and release so that tick and impact can move or kill the same
        /// effects later; the fields with a 2 suffix belong only to the V2 path.
        /// </summary>
        protected FxShape _proj, _trail, _beam;
        protected Vector3 _p0, _p1;
        /// <summary>
        /// Stays negative until release, and tick moves a projectile only once this is 0 or more.
        /// </summary>
        protected float _relT = -1f;
        protected bool _hitDone;
        protected Fx2Projectile _proj2;
        protected Fx2Shape _trail2, _beam2;
        /// <summary>
        /// Stays -1 unless a V2 stream creates a light; tick moves the light only while the value
        /// is above 0.
        /// </summary>
        protected int _beamLight = -1;
        /// <summary>
        /// Running totals that `StreamFrame` updates by ref, so its state carries from one frame to
        /// the next.
        /// </summary>
        protected float _accBeam, _accBolt;

        public override void OnCharge()
        {
            // when the v2 renderer is present it owns every phase of the cast
            if (Fx.X2 != null) { OnChargeV2(); return; }
            base.OnCharge();
            if (X.Spec.Delivery == Delivery.Projectile || X.Spec.Delivery == Delivery.MeleeBody) {
                // The attacker is copied to a local so the trail's position callback follows the
                // hand on every frame; the width grows with the square root of Power, e.g. Power 4
                // gives 0.22·2 = 0.44.
                var a = X.A; _trail = Fx.M.Trail(() => a.HandWorld(), Pal.Main, Pal.Core, 0.22f * Mathf.Sqrt(X.Power), 0.5f, 0.016f);
            }
        }

        public override void OnRelease()
        {
            if (Fx.X2 != null) { OnReleaseV2(); return; }
            _relT = T;
            // The end point is fixed at release: `MissLow` on a miss, `HitPoint` otherwise.
            _p0 = X.From; _p1 = X.Missed ? X.MissLow : X.HitPoint;
            switch (X.Spec.Delivery) {
                case Delivery.Projectile: {
                    // The orb's lifetime is the flight time, floored at 0.05, plus 0.05, so it
                    // outlives the flight; Travel 0.3 gives 0.35.
                    _proj = Fx.M.Orb(_p0, Pal.Main, Pal.Core, 0.2f, 0.34f * Mathf.Sqrt(X.Power), Mathf.Max(0.05f, X.Travel) + 0.05f, FxBlend.Add, 1.6f, 0.7f);
                    _proj.Fade = 0.05f;
                    // The orb is captured in `pr` so the trail follows its live position while
                    // tick moves it.
                    var pr = _proj; _trail = Fx.M.Trail(() => pr.Pos, Pal.Main, Pal.Core, 0.3f * Mathf.Sqrt(X.Power), 0.4f);
                    break;
                }
                case Delivery.Bolt:
                    // A missed bolt overshoots 2 units past the end point along the attacker's
                    // facing.
                    Fx.M.Bolt(_p0, X.Missed ? _p1 + X.A.Forward * 2f : _p1, Pal.Main, Pal.Core, 0.12f, 0.16f, 2, 0.35f);
                    break;
                case Delivery.Stream:
                    _beam = Fx.M.Beam(_p0, _p1, Pal.Main, Pal.Core, 0.4f * Mathf.Sqrt(X.Power), Mathf.Max(0.1f, X.Travel) + 0.1f);
                    break;
                case Delivery.Cast:
                case Delivery.CastSelf:
                    for (int i = 0; i < 3; i++) {
                        var r = Fx.M.Ring(_p0, (_p1 - _p0).normalized, Pal.Main, 0.25f, 0.55f, Mathf.Max(0.1f, X.Travel), FxBlend.Add, 0.16f);
                        // The rings are staggered by 0.07 of progress each. Progress is
                        // clamp(k·1.2 − delay), so ring 0 arrives at k≈0.83 and ring 2 (delay
                        // 0.14) at k=0.95.
                        float delay = i * 0.07f;
                        // The endpoints are copied so each callback keeps the positions from
                        // release.
                        var a0 = _p0; var a1 = _p1;
                        r.OnTick = (s, k) => { float kk = Mathf.Clamp01(k * 1.2f - delay); s.Pos = Vector3.Lerp(a0, a1, kk); };
                    }
                    break;
                case Delivery.Area: {
                    // eruption trail along the ground between the fighters
                    var g0 = X.A.FeetWorld; var g1 = X.D.FeetWorld;
                    int n = 5; for (int j = 0; j < n; j++) {
                        // With n=5, f runs 1/6..5/6, so no spot sits on either fighter's feet.
                        float f = (j + 1) / (n + 1f);
                        Vector3 pos = Vector3.Lerp(g0, g1, f);
                        var spot = Fx.M.Decal(pos, Pal.Main, Pal.Core, 0.2f, 0.7f, 0.9f, FxBlend.Glow, 0.4f, 0.25f, 0.8f);
                        spot.A0 = 0f;
                        float t0 = f;
                        // A spot stays invisible until its progress passes f·0.35, so the spots
                        // light up in order from attacker to defender: the first at k>0.058, the
                        // last at k>0.29.
                        spot.OnTick = (s, k) => s.A0 = k > t0 * 0.35f ? 0.9f : 0f;
                    }
                    break;
                }
            }
        }

        public override void OnTick(float dt)
        {
            if (Fx.X2 != null) { OnTickV2(dt); return; }
            if (_proj != null && _proj.Alive && _relT >= 0f) {
                // `k` is the flight's 0..1 progress; the 0.05 floor keeps a zero Travel from
                // dividing by zero.
                float k = Mathf.Clamp01((T - _relT) / Mathf.Max(0.05f, X.Travel));
                var target = X.Missed ? _p1 + X.A.Forward * 3f : _p1;
                // The lift is sin(kπ)·0.35, which is zero at launch and arrival and peaks at 0.35
                // mid-flight; a miss carries on 3 units past the end point.
                _proj.Pos = Vector3.Lerp(_p0, target, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.35f;
            }
            if (_beam != null && _beam.Alive) {
                // Both beam ends are reread every frame so the beam tracks moving fighters. On a
                // hit, about half the frames add sparks.
                _beam.A = X.From;
                _beam.B = X.Missed ? _p1 + X.A.Forward * 3f : X.HitPoint;
                if (X.Hit && Fx.R() < 0.5f) Fx.Sparks(X.HitPoint, Pal.Core, 2, 5f, -X.A.Forward, 1.4f, 0.1f, 0.35f);
            }
        }

        public override void OnImpact()
        {
            if (Fx.X2 != null) { OnImpactV2(); return; }
            // A missed orb is not killed here; it runs out its own lifetime.
            if (_proj != null && !X.Missed) _proj.Kill();
            if (X.Spec.Delivery == Delivery.Area && X.Hit) AreaEruption();
            // The base reaction runs after the eruption and before the self buff, in the same
            // order as the V2 path.
            base.OnImpact();
            if (X.Spec.Delivery == Delivery.CastSelf) SelfBuff();
        }

        /// <summary>Each element has its own natural eruption; an Area move's FX live or die on this being right.</summary>
        protected virtual void AreaEruption()
        {
            // Sizes scale with the square root of Scale, so Scale 4 only doubles them.
            Vector3 at = X.D.FeetWorld; float blt = Mathf.Sqrt(X.Scale);
            switch (X.Element) {
                case "Kinetic":
                    for (int i = 0; i < 4; i++) {
                        // Four spikes are scattered around the defender's feet, each tilted
                        // outward by its own offset.
                        Vector3 off = new Vector3(Fx.S(), 0f, Fx.S()) * 0.9f;
                        Fx.M.Spike(at + off, Vector3.up + off * 0.3f, new Color(0.52f, 0.46f, 0.42f), new Color(0.8f, 0.72f, 0.6f), 0.35f * blt, 1.5f * blt * (0.7f + Fx.R() * 0.5f), 0.9f, FxBlend.Normal);
                    }
                    Fx.Debris(at, new Color(0.6f, 0.52f, 0.46f), 14, 6f, Spr.Shard, 0.16f);
                    Fx.Dust(at, 10, new Color(0.7f, 0.64f, 0.55f), 3.5f, 0.8f);
                    break;
                case "Cryo":
                    Fx.M.Spike(at, Vector3.up, Pal.Main, Pal.Core, 0.55f * blt, 2.4f * blt, 0.9f, FxBlend.Glow);
                    Fx.Shatter(at + Vector3.up, Pal, 12, 4f);
                    break;
                case "Thermal":
                    Fx.Flames(at, Pal, 26, 6.5f, 0.5f, 0.6f, 0.4f, Vector3.up, 0.35f);
                    Fx.M.Pillar(at, Pal.Main, Pal.Core, 0.7f * blt, 3.4f * blt, 0.55f, FxBlend.Add);
                    Fx.Embers(at + Vector3.up, Pal, 20, 0.8f);
                    break;
                default:
                    Fx.M.Pillar(at, Pal.Main, Pal.Core, 0.6f * blt, 3f * blt, 0.5f, FxBlend.Add);
                    Fx.Shock(at, Pal.Main, 2.2f * blt, 0.4f); break;
            }
            // This shock and ring pulse follow every element's eruption, so the default case ends
            // up with two shocks.
            Fx.Shock(at, Pal.Main, 2.6f * blt, 0.45f); Fx.Ring.Pulse(0.6f);
        }

        protected virtual void SelfBuff()
        {
            var f = X.A;
            Fx.M.Pillar(f.FeetWorld, Pal.Main, Pal.Core, 0.8f, 2.8f, 0.6f, FxBlend.Add);
            Fx.Motes(f.CenterWorld, Pal.Core, 14, 1.2f, 1.8f, 0.14f);
            // The glyph is picked by the move's display name: a cross for that one name, a star
            // for any other.
            var g = Fx.M.Glyph(f.HeadWorld + Vector3.up * 0.8f, X.Spec.Name == "Repair Protocol" ? Spr.Cross : Spr.Star, Pal.Main, 0.55f, 0.9f);
            g.RiseSpeed = 0.6f;
        }

        /// <summary>The v2 fallback; identity exceptions live in the subclasses, same as v1.</summary>
        private void OnChargeV2()
        {
            base.OnCharge();
            if (X.Spec.Delivery == Delivery.Projectile || X.Spec.Delivery == Delivery.MeleeBody) {
                var a = X.A; _trail2 = Fx.X2.M.Trail(() => a.HandWorld(), Pal.Core, Pal.Main, 0.2f * Mathf.Sqrt(X.Power), 0.5f);
            }
        }

        private void OnReleaseV2()
        {
            var x = Fx.X2; _relT = T; _p0 = X.From;
            // a guarded hit breaks on the shield globe, not the body behind it;
            // a miss lands low at the feet.
            _p1 = X.Missed ? X.MissLow : X.Guarded ? ElemFx.GlobePoint(X, X.From) : X.HitPoint;
            float s = Mathf.Sqrt(X.Power);
            switch (X.Spec.Delivery) {
                case Delivery.Projectile:
                    _proj2 = Fx2Projectile.Launch(x, X.Element, Pal, _p0, s, Mathf.Max(0.05f, X.Travel) + 0.12f);
                    Fx2Kit.Glint(x, _p0, Pal.Core, 0.45f * s);
                    break;
                case Delivery.Bolt:
                    // A missed bolt uses strength 0.6; a hit uses Scale, floored at 0.4.
                    Fx2Kit.LightningStrike(x, _p0, X.Missed ? _p1 + X.A.Forward * 2f : _p1, Pal, 0.11f, 0.18f, 2, X.Missed ? 0.6f : Mathf.Max(0.4f, X.Scale));
                    break;
                case Delivery.Stream: {
                    float dur = Mathf.Max(0.1f, X.Travel) + 0.1f;
                    _beam2 = x.M.Beam(_p0, _p1, Pal.Core, Pal.Main, 0.3f * s, dur);
                    // The light outlives the beam by 0.05; its last argument is 0.6 for Volt and
                    // 0.2 for any other element.
                    _beamLight = Fx2Kit.LightAt(x, _p1, Pal.Main, 0.8f, 1.6f, dur + 0.05f, X.Element == "Volt" ? 0.6f : 0.2f, null);
                    Fx2Kit.Glint(x, _p0, Pal.Core, 0.45f * s);
                    break;
                }
                case Delivery.Cast:
                case Delivery.CastSelf:
                    Fx2Kit.CastRings(x, _p0, _p1, X.Element, Pal, X.Travel, X.Power);
                    break;
                case Delivery.Area: {
                    // a line written along the ground from the attacker to the defender
                    Fx2Kit.GroundLine(x, X.A.FeetWorld, X.D.FeetWorld, X.Element, Pal, Mathf.Max(0.25f, X.Travel) * 0.8f, 5);
                    break;
                }
            }
        }

        private void OnTickV2(float dt)
        {
            var x = Fx.X2;
            if (_proj2 != null && _proj2.Alive && _relT >= 0f) {
                float k = Mathf.Clamp01((T - _relT) / Mathf.Max(0.05f, X.Travel));
                var target = X.Missed ? _p1 + X.A.Forward * 3f : _p1;
                _proj2.Move(Vector3.Lerp(_p0, target, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.35f, dt);
                // Once a missed shell reaches its overshoot point it is ended with a 0.2 fade,
                // since impact never calls Hit on a miss.
                if (k >= 1f && X.Missed) _proj2.End(0.2f);   // a miss fades on its own
            }
            if (_beam2 != null && _beam2.Alive) {
                var from = X.From;
                // The target is re-derived each frame by the same miss, guard and hit rule used at
                // release.
                var to = X.Missed ? _p1 + X.A.Forward * 3f : X.Guarded ? ElemFx.GlobePoint(X, from) : X.HitPoint;
                _beam2.A = from; _beam2.B = to;
                if (_beamLight > 0) x.L.Move(_beamLight, to);
                Fx2Kit.StreamFrame(x, X.Element, Pal, from, to, dt, ref _accBeam, ref _accBolt, X.Hit);
            }
        }

        private void OnImpactV2()
        {
            if (_proj2 != null && !X.Missed) _proj2.Hit();   // the shell pops on arrival
            if (X.Spec.Delivery == Delivery.Area && X.Hit) AreaEruptionV2();
            base.OnImpact();   // the body's own reaction, identical in both forks
            if (X.Spec.Delivery == Delivery.CastSelf) SelfBuffV2();
        }

        /// <summary>Ground eruption plus shockwave at the defender's feet.</summary>
        private void AreaEruptionV2()
        {
            // Unlike the non-V2 eruption, Scale is passed whole to the ground effect; only the
            // shockwave radius uses its square root.
            var x = Fx.X2; var at = X.D.FeetWorld; float w = X.Scale;
            Fx2Kit.Ground(x, at, X.Element, Pal, w);
            Fx2Kit.Shockwave(x, at, Pal.Main, Pal.Core, 2.6f * Mathf.Sqrt(w), 0.45f);
            if (Fx.Ring != null) Fx.Ring.Pulse(0.6f);
        }

        private void SelfBuffV2() => Fx2Kit.SelfBuff(Fx.X2, X.A, X.Element, Pal, X.Spec.Name == "Repair Protocol");
    }
}
