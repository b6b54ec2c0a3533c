/*
 * Draws a ground-slam attack in four stages: a charge at the attacker's feet, a release that fixes
 * the line's ends and start time, a per-frame stream along that line, and the impact burst. Every
 * hook first checks V2Show and, if it is set, sends the work to a V2 twin that draws through Fx.X2
 * instead of Fx. Release writes _relT, _dur, _c0 and _c1, and Frame reads them to find the moving
 * lead point. Impact sets Ti, which stops the stream. The V2 path needs Begin to run first, since
 * Begin sets V2Show and stages _ugrit/_uchip.
 */
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves
{
    // TECTONIC CRUSH — a Rock slam along the ground. While charging, grit and loosened
    // stones gather at the attacker's feet. On release a fracture runs along the ground
    // to the target over the travel time, trailing grit and chips. On impact jagged
    // spires rise around the defender's feet, or around a spot down-range on a miss.
    // A Weak hit adds a later ring of spires. Pebbles rain down ~0.3s later.
    internal sealed class TectonicCrushFx : BespokeFx
    {
        /// <summary>
        /// Rock and RockHi are the start and end tones for every shard, pebble and spire; Grit
        /// colours the dust and smoke.
        /// </summary>
        static readonly Color Rock = new Color(0.50f, 0.44f, 0.40f), RockHi = new Color(0.82f, 0.74f, 0.62f),
                              Grit = new Color(0.78f, 0.72f, 0.62f);
        /// <summary>
        /// Set at release from X.Travel with a floor of 0.08, so Frame never divides by zero when
        /// Travel is zero or negative.
        /// </summary>
        float _dur;               // travel length
        /// <summary>
        /// Passed by ref to Stream together with a rate and dt, so the fractional emission count
        /// carries from frame to frame.
        /// </summary>
        float _accFront;          // front stream of grit running along the line
        float _accChip;           // lifting chips
        /// <summary>
        /// _c0 starts 0.7 ahead of the attacker's feet and _c1 lies at the defender's feet or
        /// MissGround; both are fixed at release.
        /// </summary>
        Vector3 _c0, _c1;
        PSpec _grit, _chip;       // staged once in OnCharge
        /// <summary>
        /// -1 means not yet released, and Frame does nothing while it is negative.
        /// </summary>
        float _relT = -1f;        // T at OnRelease
        /// <summary>
        /// Set only in BeginV2; once true, the old Fx path is never taken again for this move.
        /// </summary>
        bool V2Show;
        /// <summary>
        /// V2 counterparts of _grit/_chip, built in BeginV2 and read only by FrameV2.
        /// </summary>
        P2Spec _ugrit, _uchip;

        public override float Linger { get { return 0.62f; } }

        public override void OnCharge()
        {
            // On the V2 path with no Fx.X2, nothing is spawned and nothing is staged.
            if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
            FighterView A = X.A; Pal P = Pal;
            Fx.Dust(A.FeetWorld, 6, Grit, 1.6f, 0.45f);
            // Stones working loose of the soles, pushing out into a ring.
            var c1 = PSpec.Make(Spr.Shard, FxBlend.Normal, Rock, RockHi, 0.12f,0.10f, 0.5f,0.3f);
            c1.Up = 1.3f; c1.Gravity = -0.3f; c1.Drag = 1.2f; c1.Spin = 200f; c1.LifeJit = 0.2f;
            Fx.P.RingBurst(A.FeetWorld + Vector3.up * 0.1f, 10, c1, Vector3.up, 0.55f);
            // A0 is set on the decal that Underfoot hands back.
            Underfoot(Fx.M.Decal(A.FeetWorld, P.Main, P.Deep, 0.3f,0.9f, 0.45f, FxBlend.Glow, 0.7f,0.25f, 0.5f), A).A0 = 0.75f;

            // The travel stream, staged once here: grit, and chips that lift as the line passes.
            _grit = PSpec.Make(Spr.Smoke, FxBlend.Normal, Alpha(Grit, 0.5f), Clear(Grit), 0.25f,0.6f, 0.6f,1.2f);
            // Negative gravity makes the grit drift upward while drag slows its spread.
            _grit.Drag = 2.5f; _grit.Gravity = -0.3f; _grit.Spin = 40f;
            _chip = PSpec.Make(Spr.Shard, FxBlend.Normal, Rock, RockHi, 0.10f,0.08f, 0.5f,1.6f);
            _chip.Up = 2.4f; _chip.Gravity = 11f; _chip.Spin = 500f; _chip.Drag = 0.5f;
        }

        public override void OnRelease()
        {
            if (V2Show) { if (Fx.X2 != null) ReleaseV2(); return; }
            FighterView A = X.A; Pal P = Pal;
            // Frame measures the fracture's progress from this time.
            _relT = T;
            _dur  = Mathf.Max(0.08f, X.Travel);
            Vector3 u0 = A.FeetWorld;
            _c0 = u0 + A.Forward * 0.7f;                           // a line of its own, peeled off the soles
            _c1 = X.Missed ? MissGround : X.D.FeetWorld;           // the end of the line, at his feet
            Fx.Dust(u0, 10, Grit, 3.2f, 0.6f);
            Fx.Shock(u0, Color.white, 1.3f, 0.3f, true, 0.2f);
            Fx.Debris(u0 + Vector3.up * 0.1f, Rock, 6, 3f, Spr.Shard, 0.16f);
            // Crack gets _dur so the dark line takes the same time as the lead point that Frame
            // moves.
            Crack(_c0, _c1, P.Main, 7, _dur, 1.3f, 0.35f, 1f);     // the whole travel
        }

        protected override void Frame(float dt)
        {
            if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
            // Runs only between release and impact: _relT is -1 before release, and Ti gets T at
            // impact.
            if (_relT < 0 || Ti >= 0) return;
            // For example, with _dur 0.4 and 0.1s since release, u is 0.25 and the lead sits a
            // quarter of the way to _c1; the clamp keeps it at _c1 if frames go on after arrival.
            float u = Mathf.Clamp01((T - _relT) / _dur);           // the fracture climbing onto them
            Vector3 lead = Vector3.Lerp(_c0, _c1, u);              // the grit runs ahead of the dark line,
            // The rates are 55 for grit and 26 for chips; FrameV2 uses 40 and 22.
            Stream(ref _accFront, 55f, dt, lead + Vector3.up * 0.1f, _grit, Vector3.up, 0.9f, 0.1f);
            Stream(ref _accChip, 26f, dt, lead, _chip, Vector3.up, 0.8f, 0.05f);   // and shreds as it goes
        }

        public override void OnImpact()
        {
            // Even with no Fx.X2, Ti is set so the stream stops.
            if (V2Show) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            Pal op = OPal;
            FighterView D = X.D;
            Vector3 at = X.HitPoint;
            Vector3 g = X.Missed ? MissGround : D.FeetWorld;
            // Flattened to the ground plane; if it has no length, it falls back to Vector3.back so
            // Normalize gets a usable direction.
            Vector3 u = ToEye(g); u.y = 0f;
            if (u.sqrMagnitude < 1e-6f) u = Vector3.back;
            u.Normalize();

            if (X.Immune)                                          // immune: two small spikes and a fizzle
            {
                Fizzle(at);
                Fx.Dust(g, 5, Grit, 1.8f, 0.45f);
                // Two spikes at Round angles 2.2 and 4.1, each 0.9 out from g.
                for (int j = 0; j < 2; j++) Fx.M.Spike(g + Round(u, 2.2f + j * 1.9f) * 0.9f, Vector3.up,
                    Rock, RockHi, 0.12f, 0.35f, 0.3f, FxBlend.Normal).Fade = 0.5f;
                return;
            }
            // k is K on a hit and a fixed 0.8 on a miss; s = sqrt(k) scales the sizes, so k 0.64
            // gives s 0.8.
            float k = X.Missed ? 0.8f : K, s = Mathf.Sqrt(k);
            int n = X.Missed ? 3 : 5;
            for (int j = 0; j < n; j++)                            // up around his feet, down-range when short
            {
                // Five spires take the angles 1.05, 2.097, 3.144, 4.191 and 5.238; three spires (a
                // miss) take 1.4, 3.15 and 4.9.
                float a = n == 5 ? 1.05f + j * 1.047f : 1.4f + j * 1.75f;
                Vector3 dir = Round(u, a);
                // toward is 1 when dir points exactly against u and 0 when it is perpendicular or
                // along u. With toward 1, h gets the factor 1.4 and r is 0.29·s; with toward 0
                // they are 0.8 and 0.2·s.
                float toward = Mathf.Clamp01(-Vector3.Dot(dir, u));
                // stones on the eye's side stand taller and thicker
                float h = (0.8f + 0.6f * toward) * s * (DOME_R + 0.3f * Fx.R());
                float r = (0.2f + 0.09f * toward) * s;
                // Each spire sits just past DOME_R, pushed out by a random amount and leaning
                // outward by 0.45·dir.
                Spire(g + dir * (DOME_R + 0.2f * Fx.R()), Vector3.up + dir * 0.45f, r, h, 0.95f, 0f);
            }
            if (X.Weak)                                            // a later ring of spires around him
            {
                for (int j = 0; j < 4; j++)
                {
                    Vector3 dir = Round(u, 1.9f + j * 0.84f);
                    // Fixed radius 0.16, height 0.7 and life DOME_R, each held back 0.1s by the
                    // delay.
                    Spire(g + dir * 1.6f, Vector3.up + dir * 0.7f, 0.16f, 0.7f, DOME_R, 0.1f);
                }
                WeakAccent(at, s);
            }

            Fx.Debris(g + Vector3.up * 0.2f, Rock, N(14f), 6f, Spr.Shard, 0.16f);
            Fx.Dust(g, N(12f), Grit, 3.6f, 0.75f);
            Fx.Shock(g, op.Main, 2.4f * s, 0.42f, true, 0.3f);
            Fx.Shock(g, Color.white, 1.5f * s, 0.28f, true, 0.15f);
            // Dark base decal whose size scales with s; its A0 is lowered to 0.6.
            Fx.M.Decal(g, new Color(0.18f, 0.14f, 0.12f), op.Deep, 0.9f, 1.3f * s, 1.6f, FxBlend.Normal, 0f, 0f, 0.8f).A0 = 0.6f;

            if (!X.Missed)
            {
                Fx.ImpactStar(at, Color.white, 1.2f * s, 0.18f);
                Fx.Shock(at, op.Main, 1.1f * s, 0.24f, false, 0.2f);
                if (X.Crit) CritAccent(at, s);
                if (X.Guarded) Guard.Block(X, at);                 // the block against it
            }
            // Light strength scales with k, so a miss lights at 0.24.
            Lit(Color.Lerp(op.Main, RockHi, 0.5f), 0.3f * k, 0.45f);
            RingPulse(0.75f);

            // The lambdas capture g, so the smoke and the pebble debris land where the impact was
            // even though they spawn later.
            After(0.15f, () => Fx.Smoke(g + Vector3.up * 0.4f, Grit, 5, 1.0f, 1.3f));
            After(0.3f, () => Fx.Debris(g + Vector3.up * 2.4f, Rock, 6, 0.8f, Spr.Shard, 0.12f));
        }

        // One spire: rises after its delay, holds, then sinks back.
        void Spire(Vector3 at, Vector3 up, float r, float h, float life, float delay)
        {
            var s = Fx.M.Spike(at, up, Rock, RockHi, r, h, life + delay, FxBlend.Normal);
            // Pins the spike flat at creation; OnTick below sets the height every tick after that.
            s.H0 = s.H1 = 0.01f; s.Fade = 0.2f;                    // only the height animates
            // Sinking starts 0.4s before the end of life so it ends exactly at the end; for life
            // 0.95 with no delay, it sinks from 0.55 to 0.95.
            float hh = h, dl = delay, sink = life + delay - 0.4f;
            s.OnTick = (x, k) =>
            {
                float a = x.Age - dl;
                // Scale is 0 until the delay passes, then overshoots up with OutBack over 0.1s,
                // then holds at 1.
                float sc = a <= 0f ? 0f : (a < 0.1f ? OutBack(a / 0.1f) : 1f);
                if (x.Age > sink) sc *= 1f - InQuad((x.Age - sink) / 0.4f);
                // The 0.01 floor keeps the height above zero while the spire is hidden or fully
                // sunk.
                x.H0 = x.H1 = Mathf.Max(0.01f, hh * sc);
            };
        }

        public override void Begin()
        {
            // Fx.V2 alone picks the path; without it V2Show stays false and the old hooks run.
            if (Fx.V2) BeginV2();
        }

        void BeginV2()
        {
            V2Show = true;
            _ugrit = P2Spec.Make(Spr2.Dust, FxBlend.Normal, Alpha(Grit, 0.5f), Clear(Grit), 0.25f, 0.6f, 0.6f, 1.2f);
            _ugrit.Drag = 2.5f; _ugrit.Gravity = -0.3f; _ugrit.Spin = 40f;
            _uchip = P2Spec.Make(Spr2.RockB, FxBlend.Normal, Rock, RockHi, 0.09f, 0.08f, 0.7f, 1.6f);
            _uchip.Up = 2.4f; _uchip.Gravity = 11f; _uchip.Spin = 500f; _uchip.Drag = 0.5f;
            _uchip.Floor = FloorHit.Settle;                       // the chips that shred as the ground shears
        }

        void ChargeV2()
        {
            Fx2 x = Fx.X2; FighterView A = X.A; Pal P = Pal;
            Vector3 f = A.FeetWorld;
            Fx2Kit.DustV2(x, f, 6, Grit, 1.6f, 0.45f);
            var pr = P2Spec.Make(Spr2.Pebble, FxBlend.Normal, Rock, RockHi, 0.10f, 0.09f, 0.7f, 0.3f);
            pr.Up = 1.6f; pr.Gravity = 2.2f; pr.Drag = 1.2f; pr.Spin = 200f; pr.LifeJit = 0.2f;
            pr.Floor = FloorHit.Settle;
            x.P.RingBurst(f + Vector3.up * 0.1f, 10, pr, Vector3.up, 0.55f);
            // Crack decal under the attacker; Underfoot is given A and 0.03.
            BasicHeavyV2.Underfoot(x.M.Decal(f, DecalKind.Cracks, new Color(0.16f,0.12f,0.11f,0.6f), P.Main, 0.9f, 0.55f, 0.3f, 0.6f), A, 0.03f);
            Fx2Kit.LightAt(x, f + Vector3.up * 0.3f, P.Main, 0.45f, 1.2f, 0.5f, 0.10f, A.Motion);
            // Small lens effect just above the feet.
            x.D.Lens(f + Vector3.up * 0.25f, 0.55f, 0.012f, 0.45f);
        }

        void ReleaseV2()
        {
            Fx2 x = Fx.X2; FighterView A = X.A; Pal P = Pal;
            // The same timing and endpoints as OnRelease, so FrameV2 can share the interpolation.
            _relT = T; _dur = Mathf.Max(0.08f, X.Travel);
            Vector3 u0 = A.FeetWorld;
            _c0 = u0 + A.Forward * 0.7f;
            _c1 = X.Missed ? MissGround : X.D.FeetWorld;
            Fx2Kit.DustV2(x, u0, 10, Grit, 3.2f, 0.6f);
            BasicHeavyV2.Shock(x, u0, Color.white, RockHi, 0.20f, 1.3f, 0.3f, true, 0.12f, 0.025f);
            Fx2Kit.DebrisV2(x, u0 + Vector3.up * 0.1f, Rock, 6, 3f, Spr.Shard, 0.16f);
            Fx2Kit.LightAt(x, u0 + Vector3.up * 0.3f, Color.Lerp(P.Main, RockHi, 0.5f), 0.6f, 1.5f, 0.25f);
            // GroundLine is given _dur so the line takes the full travel time.
            Fx2Kit.GroundLine(x, _c0, _c1, "Kinetic", P, _dur, 6);
        }

        void FrameV2(float dt)
        {
            // The same gate as Frame: stream only between release and impact.
            if (_relT < 0 || Ti >= 0) return;
            Fx2 x = Fx.X2;
            float u = Mathf.Clamp01((T - _relT) / _dur);
            Vector3 lead = Vector3.Lerp(_c0, _c1, u);
            BasicHeavyV2.Stream(x, ref _accFront, 40f, dt, lead + Vector3.up * 0.1f, _ugrit, Vector3.up, 0.9f, 0.1f);
            BasicHeavyV2.Stream(x, ref _accChip, 22f, dt, lead, _uchip, Vector3.up, 0.8f, 0.05f);
        }

        void ImpactV2()
        {
            Fx2 x = Fx.X2; Ti = T;
            Pal op = OPal;
            FighterView D = X.D;
            Vector3 at = X.HitPoint;
            Vector3 g = X.Missed ? MissGround : D.FeetWorld;
            Vector3 u = ToEye(g); u.y = 0f;
            if (u.sqrMagnitude < 1e-6f) u = Vector3.back;
            u.Normalize();

            if (X.Immune)
            {
                Fizzle(at);
                Fx2Kit.DustV2(x, g, 5, Grit, 1.8f, 0.45f);
                for (int j = 0; j < 2; j++)
                {
                    // Spikes with radius 0.30 and three points that rise from 0.1 over 0.1s, at
                    // the same two angles as the old path.
                    var f = RockV2(g + Round(u, 2.2f + j * 1.9f) * 0.9f, Vector3.up, 0.30f, 0.35f, 0.30f, 3);
                    f.H0 = 0.1f; f.GrowTime = 0.1f; f.Fade = 0.5f;
                }
                return;
            }
            float k = X.Missed ? 0.8f : K, s = Mathf.Sqrt(k);
            int n = X.Missed ? 3 : 5;
            for (int j = 0; j < n; j++)
            {
                float a = n == 5 ? 1.05f + j * 1.047f : 1.4f + j * 1.75f;
                Vector3 dir = Round(u, a);
                float toward = Mathf.Clamp01(-Vector3.Dot(dir, u));
                float h = (0.8f + 0.6f * toward) * s * (DOME_R + 0.3f * x.R());
                float r = (0.2f + 0.09f * toward) * s;
                // Spires with toward above 0.5 get five points, the rest get four.
                SpireV2(g + dir * (DOME_R + 0.2f * x.R()), Vector3.up + dir * 0.45f, r, h, 0.95f, 0f, toward > 0.5f ? 5 : 4);
            }
            if (X.Weak)
            {
                for (int j = 0; j < 4; j++)
                {
                    Vector3 dir = Round(u, 1.9f + j * 0.84f);
                    SpireV2(g + dir * 1.6f, Vector3.up + dir * 0.7f, 0.16f, 0.7f, DOME_R, 0.1f, 3);
                }
                WeakAccent(at, s);
            }

            Fx2Kit.DebrisV2(x, g + Vector3.up * 0.2f, Rock, N(14f), 6f, Spr.Shard, 0.16f);
            Fx2Kit.DustV2(x, g, N(12f), Grit, 3.6f, 0.75f);
            BasicHeavyV2.Shock(x, g, op.Main, op.Core, 0.30f, 2.4f * s, 0.42f, true, 0.16f);
            BasicHeavyV2.Shock(x, g, Color.white, RockHi, 0.20f, 1.5f * s, 0.28f, true, 0.12f);
            x.D.Ring(g + Vector3.up * 0.05f, 0.2f, 2.7f * s, 0.05f, 0.45f, true);
            // Crack decal at the impact, sized by s.
            x.M.Decal(g, DecalKind.Cracks, new Color(0.14f,0.11f,0.10f,0.9f), Fx2Kit.Mix(op.Deep, op.Main, 0.4f), 1.3f * s, 2.2f, 0.16f, 1.2f);

            if (!X.Missed)
            {
                BasicHeavyV2.Star(x, at, Color.white, 1.2f * s);
                BasicHeavyV2.Shock(x, at, op.Main, Color.white, 0.15f, 1.1f * s, 0.24f, false, 0.12f);
                if (X.Crit) CritAccent(at, s);
                if (X.Guarded) Guard.Block(X, at);
            }
            // Brightness k is capped at 1.5 and the light radius scales with s.
            Fx2Kit.LightAt(x, g + Vector3.up * 0.6f, Color.Lerp(op.Main, RockHi, 0.5f), Mathf.Min(1.5f, 1f * k), 2.4f * s, 0.45f, 0.1f);
            Lit(Color.Lerp(op.Main, RockHi, 0.5f), 0.18f * k, 0.45f);
            RingPulse(0.75f);

            // The smoke spot and the rain height are computed now so the delayed callbacks use
            // impact-time positions.
            Vector3 sm = Fx2Kit.Behind(x, g, 0.45f) + Vector3.up * 0.4f;
            Vector3 top = g + Vector3.up * 2.4f;
            // Fx.X2 is read again when the callback fires, and the smoke is skipped if it is gone
            // by then.
            After(0.15f, () => { Fx2 y = Fx.X2; if (y != null) Fx2Kit.Smoke(y, sm, new Color(0.62f, 0.56f, 0.48f, 0.6f), 5, 1.0f, 1.4f); });
            After(0.3f, () => { Fx2 y = Fx.X2; if (y != null) PebbleRainV2(y, top); });
        }

        Fx2Shape RockV2(Vector3 at, Vector3 up, float radius, float height, float life, int spikes)
        {
            var s = Fx.X2.M.Crystal(at, up, Rock, RockHi, radius, height, life, spikes);
            s.Col3 = Color.Lerp(RockHi, Color.white, 0.25f); s.Bright = 0.22f;   // one shared pale outer tone
            return s;
        }

        void SpireV2(Vector3 at, Vector3 up, float r, float h, float life, float delay, int spikes)
        {
            // Divides by 0.42 to turn a spire radius into a crystal radius, so r 0.2 becomes about
            // 0.476.
            var s = RockV2(at, up, r / 0.42f, h, life + delay, spikes);
            // Radius is fixed and the height is driven only by OnTick.
            s.R0 = s.R1; s.GrowTime = -1f; s.Fade = 0.2f;
            s.H0 = s.H1 = delay > 0f ? 0.01f : h * 0.3f;    // undelayed spires start partly risen
            float hh = h, dl = delay, sink = life + delay - 0.4f, g0 = delay > 0f ? 0f : 0.3f;
            s.OnTick = (x, k) =>
            {
                float a = x.Age - dl;
                // Undelayed spires ease from 30% to full height; delayed ones start at zero, as in
                // Spire.
                float sc = a < 0f ? 0f : (a < 0.1f ? g0 + (1f - g0) * OutBack(a / 0.1f) : 1f);
                if (x.Age > sink) sc *= 1f - InQuad((x.Age - sink) / 0.4f);
                x.H0 = x.H1 = Mathf.Max(0.01f, hh * sc);
            };
        }

        void PebbleRainV2(Fx2 x, Vector3 top)
        {
            var p = P2Spec.Make(Spr2.Pebble, FxBlend.Normal, Rock, RockHi, 0.09f, 0.08f, 1.4f, 0.8f);
            p.Gravity = 9f; p.Drag = 0.3f; p.Spin = 300f; p.Floor = FloorHit.Settle;
            // Six pebbles fall downward, then the same spec is changed to RockC with larger sizes
            // for three more.
            x.P.Burst(top, 6, p, Vector3.down, 1.2f, 0.7f);
            p.Sprite = Spr2.RockC; p.Size0 = 0.12f; p.Size1 = 0.10f;
            x.P.Burst(top, 3, p, Vector3.down, 1.2f, 0.6f);
        }
    }
}
