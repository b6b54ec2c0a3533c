/*
 * Draws a ground-travelling ice attack in three phases, with two drawing paths. Begin turns on the
 * V2 path when Fx.V2 is set; from then on each phase hook hands off to its V2 counterpart and does
 * nothing when Fx.X2 is null. OnRelease stores the travel endpoint in _f and sets _relT, and
 * OnImpact reads both to plant its spikes at that endpoint. Every spike that rises at impact is
 * recorded in a fixed array. A delayed Shatter or ShatterV2 call, timed by the shake value, kills
 * every recorded spike that is still alive and replaces it with shards and bursts.
 */
using System;
using UnityEngine;
using Buddies.Arena.Fx;

namespace Buddies.Arena.Moves
{
    /// <summary>Glacial Spike — frost gathers at the caster's feet, ice spikes run
    /// along the ground to the foe, a crown of spikes rises at the target and then
    /// shatters.</summary>
    internal sealed class GlacialSpikeFx : BespokeFx
    {
        /// <summary>
        /// Number of slots in _ice that hold spikes; it is reset to zero after a shatter.
        /// </summary>
        int _iceN;
        /// <summary>
        /// Holds the spikes created at impact: the main spike, 4 crest spikes and 5 more on a weak
        /// hit, which is exactly 10. Rise skips recording once the array is full.
        /// </summary>
        readonly FxShape[] _ice = new FxShape[10];
        /// <summary>
        /// _relT stays at -1 until a release assigns it, and impact treats any value &gt;= 0 as
        /// proof that _f holds the release endpoint.
        /// </summary>
        float _relT = -1f, _dur;
        Vector3 _f;
        const float PRISM = 0.3f;

        public override float Linger => 0.75f;

        public override void Begin()
        {
            if (Fx.V2) BeginV2();
        }

        public override void OnCharge()
        {
            if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
            var p = Pal; var A = X.A;
            // Lays the charge decal under the caster and sets its starting alpha.
            var frost = Underfoot(Fx.M.Decal(A.FeetWorld, p.Core, p.Main, 0.2f, 1f, 0.62f, FxBlend.Glow), A);
            frost.A0 = 0.7f;
            var snow = PSpec.Make(Spr.Snow, FxBlend.Add, p.Core, Clear(p.Main), 0.12f, 0.07f, 0.6f, 0.8f);
            snow.Up = 1.1f; snow.Spin = 120f; snow.Drag = 1.5f;
            Fx.P.Burst(A.FeetWorld + Vector3.up * PRISM, 10, in snow, Vector3.up, 1.2f, 0.4f);
            var head = A.HeadWorld;
            Fx.Smoke(head + ToEye(head) * 0.5f, new Color(DOME_R, 0.94f, 1f), 2, 0.35f, 0.6f);
        }

        public override void OnRelease()
        {
            if (V2Show) { if (Fx.X2 != null) ReleaseV2(); return; }
            var p = Pal; var A = X.A;
            _relT = T;
            // The 0.08 floor keeps the step delays below non-zero even when X.Travel is zero or
            // negative.
            _dur = Mathf.Max(0.08f, X.Travel);
            var from = A.FeetWorld + A.Forward * 0.5f;
            // The impact also reads this endpoint through _f, so the spikes rise where the ground
            // run ended.
            var to = X.Missed ? MissGround : X.D.FeetWorld;
            _f = to;
            Fx.Shock(A.FeetWorld, p.Main, 1.2f, PRISM);

            // Sideways axis, level with the ground, that points across the caster's facing; the
            // spikes below are pushed along it off the straight line.
            var e = Vector3.Cross(Vector3.up, A.Forward);
            for (int j = 0; j < 5; j++)   // crawl spires ahead of the caster
            {
                // The fractions are 0.2, 0.4, 0.6, 0.8 and 1.0, so the last decal lies on the
                // target. With _dur 0.5 the decals show at ages 0.09, 0.18, 0.27, 0.36 and 0.45.
                float g = (j + 1) / 5f;
                float t0 = _dur * g * 0.9f;
                var d = Fx.M.Decal(Vector3.Lerp(from, to, g), p.Core, p.Main, PRISM, 0.62f, 1.4f, FxBlend.Glow);
                d.A0 = 0f;
                // Each decal starts invisible and jumps to alpha 0.75 once its age reaches its own
                // t0, so the frost appears to crawl forward.
                d.OnTick = (s, k) => { if (s.Age >= t0) s.A0 = 0.75f; };
            }
            for (int j = 0; j < 4; j++)
            {
                // Fractions 0.125, 0.375, 0.625 and 0.875 place each spike midway between two
                // decals.
                float g = (j + 0.5f) / 4f;
                float t0 = _dur * g * 0.9f;
                var sp = Fx.M.Spike(Vector3.Lerp(from, to, g) + e * (Fx.S() * 0.45f),
                    Vector3.up, p.Main, p.Core, 0.07f, PRISM, 1f);
                sp.H0 = sp.H1 = 0.01f; sp.Fade = PRISM;
                // Before t0 the eased input is negative, and the 0.01 floor keeps the spike flat.
                // From t0 it grows to PRISM height over 0.1.
                sp.OnTick = (s, k) =>
                {
                    float u = OutBack((s.Age - t0) / 0.1f);
                    s.H0 = s.H1 = Mathf.Max(0.01f, PRISM * u);
                };
            }
        }

        public override void OnImpact()
        {
            // When the V2 path is on but Fx.X2 is null, Ti is still assigned here, while charge
            // and release simply return.
            if (V2Show) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            var p = OPal; var D = X.D;
            var hit = X.HitPoint;
            // Uses the endpoint stored at release when one exists. Otherwise it works the point
            // out the same way release would.
            var at = _relT >= 0f ? _f : X.Missed ? MissGround : D.FeetWorld;
            var fwd = ToEye(at); fwd.y = 0f;
            // If the direction to the eye is almost vertical, flattening leaves nearly zero, so
            // Vector3.back stands in before normalising.
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.back;
            fwd.Normalize();

            // The immune branch ends early: only a fizzle, a small shatter and a short wall spike
            // 0.9 toward the eye. Nothing goes into _ice, so no shatter is scheduled.
            if (X.Immune)
            {
                var ice = new Pal(0xE8EEF4, 0xAAB4C0, 0x7A8490);
                Fizzle(hit);
                Fx.Shatter(at + Vector3.up * PRISM, ice, 6, 2.5f);
                var wall = Fx.M.Spike(at + fwd * 0.9f, Vector3.up, p.Main, p.Core,
                    0.12f, 0.35f, 0.25f);
                wall.Fade = 0.5f;
                return;
            }

            // A miss uses a fixed 0.8. Sizes scale by the square root, so k 0.64 gives s 0.8 and a
            // peak of 1.68.
            float k = X.Missed ? 0.8f : K, s = Mathf.Sqrt(k);
            // Spike lifetimes are shake + PRISM, which keeps every risen spike alive 0.3 past the
            // delayed shatter that kills it.
            float shake = X.Guarded ? 0.32f : 0.6f;
            float peak = 2.1f * s;
            // the main spike — rises to its peak, then shatters
            var h0 = Rise(at, Vector3.up, p.Main, p.Core, 0.46f * s, peak, shake + PRISM, FxBlend.Glow);
            h0.A0 = 0.9f; h0.Mat.SetFloat("_Core", 0.22f);
            for (int j = 0; j < 4; j++)   // a crest of smaller spikes rising around it
            {
                var dir = Round(fwd, 1.4f + j * 1.16f);
                // The value is 0 for crest directions on the eye side and reaches 1 for the
                // direction straight behind. A spike directly behind gets radius 0.22*s and height
                // 1.3*s; a spike on the eye side gets 0.15*s and 0.8*s.
                float back = Mathf.Clamp01(-Vector3.Dot(dir, fwd));
                Rise(at + dir * (0.95f + 0.15f * Fx.R()),
                    Vector3.up + dir * 0.4f, p.Main, p.Core,
                    (0.15f + 0.07f * back) * s, (0.8f + 0.5f * back) * s, shake + PRISM);
            }
            // Five extra spikes at distance 1.7 fill the remaining _ice slots on a weak hit.
            if (X.Weak) { WeakAccent(hit, s); for (int j = 0; j < 5; j++) { var dir = Round(fwd, 1f + j * 1.07f); Rise(at + dir * 1.7f, Vector3.up + dir * 0.6f, p.Main, p.Core, 0.12f, 0.6f, shake + PRISM); } }
            Fx.Shatter(hit, p, N(14f), 6f);
            Fx.Shatter(at + Vector3.up * 0.2f, p, N(8f), 4f);
            Fx.Shock(at, p.Main, 1.9f * s, 0.4f, true, 0.25f);
            Fx.M.Decal(at, p.Core, p.Main, 0.5f, 1.4f * s, 1.8f, FxBlend.Glow, 0f, 0f, 0.75f).A0 = 0.75f;
            if (!X.Missed)
            {
                Fx.ImpactStar(hit, p.Core, 1.1f * s, 0.18f);
                if (X.Crit) CritAccent(hit, s);
                if (X.Guarded) Guard.Block(X, hit);
            }
            Lit(p.Main, 0.32f * k, 0.5f);
            RingPulse(0.75f);
            // The palette and the peak height in world units are captured for the delayed shatter,
            // which runs after this method has returned.
            var pp = p; float hh = peak * FxScale.W;
            After(shake, () => Shatter(at, pp, hh));
        }

        /// <summary>
        /// Creates a spike that starts flat and grows to height h within 0.12 by an eased curve,
        /// and records it in _ice so Shatter can remove it.
        /// </summary>
        FxShape Rise(Vector3 at, Vector3 up, Color c, Color c2, float r, float h,
            float life, FxBlend b = FxBlend.Normal)
        {
            var s = Fx.M.Spike(at, up, c, c2, r, h, life, b);
            s.H0 = s.H1 = 0.01f; s.Fade = 0.15f;
            float hh = h;
            s.OnTick = (sh, k) => sh.H0 = sh.H1 = Mathf.Max(0.01f, hh * OutBack(sh.Age / 0.12f));
            if (_iceN < _ice.Length) _ice[_iceN++] = s;
            return s;
        }

        void Shatter(Vector3 f, Pal p, float hWorld)
        {
            // Only spikes still alive are killed, since some may already have expired.
            for (int j = 0; j < _iceN; j++) if (_ice[j] != null && _ice[j].Alive) _ice[j].Kill();
            _iceN = 0;
            // Three bursts climb the spike at 0.2, 0.5 and 0.8 of hWorld, with speeds 5.5, 6.5 and
            // 7.5.
            for (int j = 0; j < 3; j++)
                Fx.Shatter(f + Vector3.up * (hWorld * (0.2f + PRISM * j)), p, 8, 5.5f + j);
            Fx.Shock(f + Vector3.up * (hWorld * 0.4f), p.Core, 1.5f, 0.28f, false);
            Fx.Shock(f, Color.white, 1.4f, PRISM);
            var snow = PSpec.Make(Spr.Snow, FxBlend.Add, p.Core, Clear(p.Main), 0.14f, 0.08f, 1.1f, 1.6f);
            snow.Gravity = 0.6f; snow.Drag = 1.5f; snow.Spin = 90f;
            Fx.P.Burst(f + Vector3.up * (hWorld * 0.4f), 12, in snow, Vector3.up, 2f, 0.5f);
            Lit(p.Core, 0.18f, PRISM);
        }

        // ---------------------------------------------------------------
        // V2 — crystal spikes instead of cones, frost decals with mist and
        // glints along the ground, and a glass shatter of the prisms.
        // ---------------------------------------------------------------
        Fx2Shape[] _uIce;
        /// <summary>
        /// Counts the filled slots in _uIce, as _iceN does for _ice.
        /// </summary>
        int _uIceN;
        /// <summary>
        /// Set once ShatterV2 runs, so a second scheduled call does nothing.
        /// </summary>
        bool _uShattered;
        P2Spec _usnow, _umist, _udd;
        /// <summary>
        /// Set only by BeginV2, and it routes every phase hook to its V2 counterpart.
        /// </summary>
        bool V2Show;

        /// <summary>
        /// Blends 40% of the way from Main toward Core and applies alpha a.
        /// </summary>
        static Color IceV2(in Pal p, float a)
            => Alpha(Color.Lerp(p.Main, p.Core, 0.4f), a);

        /// <summary>
        /// Allocates the prism array and the snow, mist and glint particle specs. Charge, release
        /// and shatter reuse these specs later, so BeginV2 must run before them.
        /// </summary>
        void BeginV2()
        {
            V2Show = true;
            _uIce = new Fx2Shape[12];
            var p = Pal;
            _usnow = P2Spec.Make(Spr2.SnowA, FxBlend.Add, p.Core, Clear(p.Main), 0.12f, 0.07f, 0.6f, 0.8f);
            _usnow.Up = 1.1f; _usnow.Spin = 120f; _usnow.Drag = 1.5f;
            var mistCol = Alpha(Color.Lerp(p.Core, Color.white, PRISM), PRISM);
            _umist = P2Spec.Make(Spr2.Mist, FxBlend.Normal, mistCol, Clear(mistCol), 0.4f, 1.1f, 1.3f, 0.5f);
            _umist.Drag = 1.4f; _umist.Spin = 12f; _umist.FadeIn = 0.15f; _umist.Soft = 0.12f; _umist.Gravity = 0.05f;
            _udd = P2Spec.Make(Spr2.Glint, FxBlend.Add, Color.white, Clear(p.Core), 0.08f, 0.03f, 0.9f, PRISM);
            _udd.Flicker = 0.9f; _udd.Hot = 1f; _udd.Drag = 1f; _udd.Gravity = -0.1f; _udd.Swirl = 1f; _udd.Spin = 180f;
        }

        void ChargeV2()
        {
            var fx = Fx.X2;
            var p = Pal; var A = X.A; var M = fx.M;
            var f = A.FeetWorld;
            BasicHeavyV2.Underfoot(M.Decal(f, DecalKind.Frost, IceV2(p, 0.8f), p.Core, 1f, 0.75f, 0.35f, 0.9f), A, 0.03f);
            fx.P.RingBurst(f + Vector3.up * 0.2f, 5, in _umist, Vector3.up, 0.4f);
            fx.P.Burst(f + Vector3.up * PRISM, 10, in _usnow, Vector3.up, 1.2f, 0.4f);
            fx.P.Burst(f + Vector3.up * 0.5f, 6, in _udd, Vector3.up, 1.6f, 0.5f);
            var head = A.HeadWorld;
            var eye = ToEye(head);
            var vapor = new Color(DOME_R, 0.94f, 1f, 0.42f);
            var vp = P2Spec.Make(Spr2.Breath, FxBlend.Normal, vapor, Clear(vapor), 0.2f, 0.55f, 0.75f, 0.9f);
            vp.Drag = 2f; vp.Gravity = -0.15f;
            fx.P.Burst(head + eye * 0.45f, 3, in vp, eye + Vector3.up * 0.2f, 0.4f, 0.05f);
            Fx2Kit.LightAt(fx, f + Vector3.up * 0.5f, Fx2Kit.Mix(p.Main, p.Core, 0.4f), 0.5f, 1.4f, 0.62f, 0f, A.Motion);
        }

        void ReleaseV2()
        {
            var fx = Fx.X2;
            var p = Pal; var A = X.A;
            _relT = T;
            _dur = Mathf.Max(0.08f, X.Travel);
            var from = A.FeetWorld + A.Forward * 0.5f;
            var to = X.Missed ? MissGround : X.D.FeetWorld;
            _f = to;
            BasicHeavyV2.Shock(fx, A.FeetWorld, p.Main, p.Core, 0.2f, 1.2f, PRISM, true, 0.12f, 0.02f);

            var e = Vector3.Cross(Vector3.up, A.Forward);
            // FROST RUN — frost steps laid ahead of the caster along the travel.
            for (int j = 0; j < 5; j++)
            {
                float g = (j + 1) / 5f;
                var at = Vector3.Lerp(from, to, g);
                // Each frost step is a delayed call. The same 0.9 timing as the legacy decals
                // spreads the steps across the travel time.
                After(_dur * g * 0.9f, () => FrostStepV2(at));
            }
            // STAKES — small crystal spikes along the way, slightly off the line.
            for (int j = 0; j < 4; j++)
            {
                float g = (j + 0.5f) / 4f;
                var at = Vector3.Lerp(from, to, g) + e * (fx.S() * 0.45f);
                // Each stake is tilted sideways by a random share of PRISM along e.
                var up = Vector3.up + e * (fx.S() * PRISM);
                After(_dur * g * 0.9f, () =>
                {
                    var v2 = Fx.X2;
                    // Fx.X2 is read again when the delayed call runs, because it may be null by
                    // then.
                    if (v2 == null) return;
                    // a tiny prism with 3 facets
                    var sp = v2.M.Crystal(at, up, IceV2(Pal, 0.88f), Pal.Core,
                        0.2f, PRISM, 1f, 3);
                    sp.GrowTime = 0.1f;
                    sp.Fade = PRISM;
                });
            }
        }

        void FrostStepV2(in Vector3 at)
        {
            var fx = Fx.X2;
            // Runs later through After, so it checks Fx.X2 again.
            if (fx == null) return;
            var p = Pal;
            fx.M.Decal(at, DecalKind.Frost, IceV2(p, 0.8f), p.Core, 0.62f, 1.4f, 0.2f, 0.9f);
            fx.P.Burst(at + Vector3.up * 0.1f, 2, in _umist, Vector3.up, 1.2f, 0.2f);
            fx.P.Burst(at + Vector3.up * 0.2f, 3, in _udd, Vector3.up, 1.6f, 0.25f);
        }

        void ImpactV2()
        {
            var fx = Fx.X2;
            Ti = T;
            var p = OPal; var D = X.D; var M = fx.M;
            var hit = X.HitPoint;
            var at = _relT >= 0f ? _f : X.Missed ? MissGround : D.FeetWorld;
            var fwd = ToEye(at); fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.back;
            fwd.Normalize();

            if (X.Immune)
            {
                var ice = new Pal(0xE8EEF4, 0xAAB4C0, 0x7A8490);
                Fizzle(hit);
                Fx2Kit.ShatterV2(fx, at + Vector3.up * PRISM, ice, 6, 2.5f);
                var wall = M.Crystal(at + fwd * 0.9f, Vector3.up, IceV2(ice, DOME_R),
                    ice.Core, 0.4f, 0.35f, 0.25f, 3);
                wall.H0 = 0.1f; wall.GrowTime = 0.1f;
                wall.Fade = 0.5f;
                return;
            }

            float k = X.Missed ? 0.8f : K, s = Mathf.Sqrt(k);
            float shake = X.Guarded ? 0.32f : 0.6f;
            float peak = 2.1f * s;
            // main stake — one crisp prism, grows to peak then shatters
            var h0 = RiseV2(at, Vector3.up, IceV2(p, 0.4f), p.Core,
                0.46f * s / PRISM, peak, shake + PRISM, 1);
            h0.Bright = 1.3f;
            // crest: smaller prisms rising around the main one
            for (int j = 0; j < 4; j++)
            {
                var dir = Round(fwd, 1.4f + j * 1.16f);
                float back = Mathf.Clamp01(-Vector3.Dot(dir, fwd));
                RiseV2(at + dir * (0.95f + 0.15f * fx.R()),
                    Vector3.up + dir * 0.4f,
                    IceV2(p, 0.88f),
                    p.Core, (0.15f + 0.07f * back) * s / 0.42f, (0.8f + 0.5f * back) * s,
                    shake + PRISM, 3 + (j & 1));
            }
            // The radius 0.2857143 equals 0.12/0.42, the legacy weak radius put through the same
            // division as the crest.
            if (X.Weak) { WeakAccent(hit, s); for (int j = 0; j < 5; j++) { var dir = Round(fwd, 1f + j * 1.07f); RiseV2(at + dir * 1.7f, Vector3.up + dir * 0.6f, IceV2(p, 0.88f), p.Core, 0.2857143f, 0.6f, shake + PRISM, 3); } }
            // ice bursts at the strike and the base, a shock ring, a frost
            // decal and a ring of mist.
            var shardTop = hit + ToEye(hit) * (0.46f * s * FxScale.W * Mathf.Max(0.05f, FxScale.Size) + 0.2f);
            BasicHeavyV2.IceBurst(fx, shardTop, p, N(14f), 6f);
            BasicHeavyV2.IceBurst(fx, at + Vector3.up * 0.2f, p, N(8f), 4f);
            BasicHeavyV2.Shock(fx, at, p.Main, Color.white, 0.25f, 1.9f * s, 0.4f);
            M.Decal(at, DecalKind.Frost, IceV2(p, DOME_R), p.Core, 1.4f * s, 2.4f, 0.25f, 1.6f);
            fx.P.RingBurst(at + Vector3.up * 0.2f, N(8f), in _umist, Vector3.up, 0.5f);
            if (!X.Missed)
            {
                BasicHeavyV2.Star(fx, shardTop, p.Core, 1.1f * s);
                if (X.Crit) CritAccent(shardTop, s);
                if (X.Guarded) Guard.Block(X, hit);
            }
            Fx2Kit.LightAt(fx, at + Vector3.up * 1.1f, Fx2Kit.Mix(p.Main, Color.white, 0.4f), Mathf.Min(1.5f, 1f * s), 2.6f * s, shake + 0.2f, 0.05f);
            Lit(p.Main, 0.19f * k, 0.5f);
            RingPulse(0.75f);
            var pp = p; float hh = peak * FxScale.W;
            // The shatter gets s so its ground shock can scale with the hit strength.
            After(shake, () => ShatterV2(at, pp, hh, s));
        }

        Fx2Shape RiseV2(Vector3 at, Vector3 up, Color c, Color edge, float r, float h,
            float life, int spikes)
        {
            // Registers the crystal like Rise does, so ShatterV2 can break it later.
            var s = Fx.X2.M.Crystal(at, up, c, edge, r, h, life, spikes);
            s.GrowTime = 0.12f;
            // Growth starts from 30% height and 80% radius rather than from zero.
            s.H0 = h * 0.3f;      // never starts as a speck
            s.R0 = r * 0.8f;
            s.Fade = 0.15f;
            if (_uIceN < _uIce.Length) _uIce[_uIceN++] = s;
            return s;
        }

        // The destruction — each live prism bursts into glass shards thrown
        // outward from the strike, the centre one (index 0) with the most,
        // within a shared shard budget.
        void ShatterV2(Vector3 f, Pal p, float hWorld, float sk)
        {
            var fx = Fx.X2;
            if (fx == null || _uShattered) return;
            _uShattered = true;
            var fwd = ToEye(f); fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.back;
            fwd.Normalize();
            // With every prism alive, the centre takes 6 shards and the four crest prisms take 2
            // each, which spends all 14. Weak-hit prisms then get no shards but are still killed.
            // Dead prisms are skipped before any of the budget is used.
            int budget = 14;
            for (int j = 0; j < _uIceN; j++)
            {
                // Each slot is cleared as it is read, so no reference outlives the shatter.
                var s = _uIce[j]; _uIce[j] = null;
                if (s == null || !s.Alive) continue;
                float h = s.H1 * FxScale.W * s.SizeK;
                int shards = j == 0 ? 6 : 2;     // centre prism (index 0) shatters biggest
                for (int q = 0; q < shards && budget > 0; q++, budget--)
                {
                    // The centre's shards climb from 0.12 to 0.87 of its height in steps of 0.15.
                    // Every other prism throws its shards from 0.45 of its height.
                    var at = s.Pos + s.Up * (h * (j == 0 ? 0.12f + 0.15f * q : 0.45f));
                    var dir = at - f; dir.y = 0f;
                    // A prism standing at the strike point has no outward direction, so its shards
                    // fan out in rotated directions around fwd instead.
                    dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Round(fwd, 0.5f + q * 1.05f);
                    var vel = dir * (1.6f + 2.2f * fx.R()) + new Vector3(fx.S(), 0f, fx.S()) * 0.9f + Vector3.up * (1.5f + 2.2f * fx.R());
                    var sh = fx.M.Shard(at, vel, p.Main, (j == 0 ? 0.22f : 0.14f) + 0.08f * fx.R(), 1.4f + 0.4f * fx.R());
                    sh.Col2 = Color.Lerp(p.Main, Color.white, 0.65f);
                }
                // The prism is killed even when the budget ran out before it got any shards.
                s.Kill();
            }
            _uIceN = 0;
            for (int j = 0; j < 3; j++)
                BasicHeavyV2.IceBurst(fx, f + Vector3.up * (hWorld * (0.2f + PRISM * j)), p, 6, 5.5f + j);
            // Starts from the shared glint spec with speed and life raised for the final burst.
            var dds = _udd; dds.Speed = 2.2f; dds.Life = 1.3f;
            fx.P.Burst(f + Vector3.up * (hWorld * 0.4f), 30, in dds, Vector3.up, 2f, 0.6f);
            var ps = _umist; ps.Size0 = 0.5f; ps.Size1 = 1.6f; ps.Speed = 2f; ps.Drag = 2.4f;
            fx.P.RingBurst(f + Vector3.up * 0.15f, 10, in ps, Vector3.up, PRISM);
            BasicHeavyV2.Shock(fx, f, p.Core, Color.white, PRISM, 2.4f * sk, 0.4f);
            BasicHeavyV2.Shock(fx, f + Vector3.up * (hWorld * 0.4f), Color.white, p.Core, 0.2f, 1.5f, 0.28f, false, 0.12f, 0f);
            Fx2Kit.LightAt(fx, f + Vector3.up * (hWorld * 0.4f), Fx2Kit.Mix(p.Core, Color.white, 0.5f), 0.9f, 2.4f, PRISM);
            Lit(p.Core, 0.1f, PRISM);
        }
    }
}
