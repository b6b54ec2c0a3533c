/*
 * Drives a charged fire attack in three phases around a timeline set up in Begin: charge until
 * Rel, flight from Rel to Imp, then impact. SunAt and SunR turn any absolute time into the star's
 * position and radius, so every shape, stream and light asks them where the star is instead of
 * storing a path. Begin decides once whether the legacy FireMesh/PSpec path or the V2 path runs;
 * BeginV2 sets V2Show, and every later callback checks it to pick its V2 twin. Frame runs the
 * per-tick particle streams, and OnImpact records Ti, which stops the flight effects and starts a
 * one-second ember rain.
 */
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves
{
    // <summary>
    // Supernova Flare — an actual star. It is gathered at the caster's paws, grows and
    // parks over the caster, rides an arc down onto the target and lands as a globe
    // detonation: orb, dome and column of fire, shock rings, scorch and a short ember rain.
    // The legacy path draws with the FireMesh shapes and PSpec streams; the V2 path draws
    // a Sun globe with corona, prominences and molten drips.
    // </summary>
    internal sealed class SupernovaFlareFx : UltimateFx
    {
        /// <summary>
        /// Flight time from release to impact; Begin floors X.Travel at 0.1 s so the SunAt and SunR
        /// divisions never divide by zero.
        /// </summary>
        float _dur;
        /// <summary>
        /// Fractional spawn accumulators for the legacy streams, one per stream, passed by ref so
        /// leftover fractions carry into the next frame.
        /// </summary>
        float _accLick, _accEmber, _accSurf, _accDive, _accRain;
        /// <summary>
        /// _station is where the grown star hovers over the caster's head; _hit is where the dive
        /// ends.
        /// </summary>
        Vector3 _station, _hit;
        PSpec _lick, _ember, _surf, _rain;
        /// <summary>
        /// V2 accumulators; _uPromN counts prominences spawned so far and sets the angle of the
        /// next one.
        /// </summary>
        float _uLick, _uEmb, _uBoil, _uProm, _uCor, _uDrip, _uDive, _uDiveD, _uRain, _uRainD, _uSmk;
        int _uPromN;
        P2Spec _ulick, _uemb, _uboil, _uprom, _ucor, _udrip, _udive, _urain, _usmk;
        /// <summary>
        /// End time of the post-impact ember rain; -1 keeps Frame's T &lt; _rainUntil check false
        /// until OnImpact sets it.
        /// </summary>
        float _rainUntil = -1f;
        /// <summary>
        /// Handles to the V2 sun light and the paw and sun heat hazes; -1 marks no live handle.
        /// </summary>
        int _ltSun = -1, _hzPaw = -1, _hzSun = -1;

        public override float Linger => 0.8f;

        /// <summary>
        /// Must run before the other callbacks, since it fixes _dur, Imp, _station, _hit and the
        /// particle specs they read.
        /// </summary>
        public override void Begin()
        {
            if (Fx.V2) { BeginV2(); return; }
            // Impact comes _dur after release, e.g. Rel 1.2 and Travel 0.5 give Imp 1.7.
            ReadClock(); _dur = Mathf.Max(0.1f, X.Travel); Imp = Rel + _dur;
            FighterView caster = X.A;
            Pal p = Pal;
            // The hover point is 1.9 above the head and 0.4 in front of the caster, read once
            // here, so later caster movement doesn't shift it.
            _station = caster.HeadWorld + Vector3.up * 1.9f + caster.Forward * 0.4f;
            // A miss lands 0.3 above MissGround; a hit aims from the hover point.
            _hit = X.Missed ? MissGround + Vector3.up * 0.3f : Aim(_station);
            _lick = PSpec.Make(Spr.Flame, FxBlend.Add, p.Core, BespokeFx.Clear(p.Deep), 0.2f, 0.28f, 0.34f, 1.2f);
            _lick.Gravity = -3f; _lick.Drag = 2f; _lick.Hot = 0.5f;
            _ember = PSpec.Make(Spr.Dot, FxBlend.Add, p.Core, p.Main, 0.07f, 0.02f, 0.9f, 0.9f);
            _ember.Gravity = -1.3f; _ember.Drag = 1f; _ember.Hot = 0.9f; _ember.LifeJit = 0.5f;
            _surf = PSpec.Make(Spr.Flame, FxBlend.Add, p.Core, BespokeFx.Clear(p.Deep), 0.28f, 0.4f, 0.32f, 1.6f);
            _surf.Gravity = -1.5f; _surf.Drag = 2.5f; _surf.Hot = 0.6f;
            _rain = PSpec.Make(Spr.Dot, FxBlend.Add, p.Core, p.Main, 0.08f, 0.03f, 1.2f, 0.4f);
            _rain.Gravity = 0.9f; _rain.Drag = 1.1f; _rain.Hot = 0.9f; _rain.LifeJit = 0.4f;
        }

        // where the star is at abs sim time t
        Vector3 SunAt(float t)
        {
            // With Rel = 1, the star sits at the paws until 0.36, eases to _station until 0.8, and
            // holds there until release.
            float gatherEnd = Rel * 0.36f, growEnd = Rel * 0.8f;
            if (t < Rel)
            {
                Vector3 where = BespokeFx.Paws(X.A) + Vector3.up * 0.35f;
                // Vector3.Lerp clamps its factor, so any eased value of 1 or more leaves the star
                // at _station between growEnd and Rel.
                return t <= gatherEnd ? where : Vector3.Lerp(where, _station, BespokeFx.OutCubic((t - gatherEnd) / (growEnd - gatherEnd)));
            }
            // In flight, u runs 0..1 over _dur and is raised to 1.5, so the arc starts slow and
            // speeds up: at u = 0.5 it is about 35% along.
            float u = Mathf.Clamp01((t - Rel) / _dur);
            return BespokeFx.ArcPos(_station, _hit, 1.1f, Mathf.Pow(u, 1.5f));
        }

        /// <summary>
        /// Radius grows from 0.06 to 0.30 during the gather and to 0.66 by release, then shrinks
        /// linearly to 0.54 at impact.
        /// </summary>
        float SunR(float t)
        {
            float gatherEnd = Rel * 0.36f;
            if (t < gatherEnd) return Mathf.Lerp(0.06f, 0.30f, BespokeFx.OutCubic(t / gatherEnd));
            if (t < Rel) return Mathf.Lerp(0.30f, 0.66f, BespokeFx.OutCubic((t - gatherEnd) / (Rel - gatherEnd)));
            return 0.66f - 0.12f * Mathf.Clamp01((t - Rel) / _dur);
        }

        /// <summary>
        /// Holds time at Imp so that, once it has landed, the star stays at its landing point; the
        /// trails read this as a position delegate.
        /// </summary>
        Vector3 SunNow() => SunAt(Mathf.Min(T, Imp));

        public override void OnCharge()
        {
            if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
            Pal p = Pal;
            // Shapes made here last until 0.02 s past impact, with a 0.2 s floor when charging
            // starts late.
            float t0 = T, runway = Mathf.Max(0.2f, Imp - t0 + 0.02f);
            float rel = Rel;
            FxShape orb = Fx.M.Orb(SunAt(t0), p.Main, Color.white, 0.06f, 0.06f, runway, FxBlend.Add, 1.8f, 0.9f);
            orb.Fade = 0.02f;
            // s.Age counts from creation, so t0 + s.Age rebuilds the absolute time that SunAt and
            // SunR expect.
            orb.OnTick = (s, k) => { float t = t0 + s.Age; s.Pos = SunAt(t); s.R0 = s.R1 = SunR(t); };
            FxShape halo = Fx.M.Glyph(SunAt(t0), Spr.Soft, p.Main, 0.2f, runway, false, FxBlend.Add);
            halo.Fade = 0.02f;
            halo.A0 = 0.75f;
            halo.OnTick = (s, k) =>
            {
                float t = t0 + s.Age;
                s.Pos = SunAt(t);
                // The halo is about three star radii wide and pulses by ±0.25 radius at 11 rad/s.
                s.R0 = s.R1 = SunR(t) * (3.1f + 0.25f * Mathf.Sin(t * 11f));
            };
            for (int i = 0; i < 6; i++)
            {
                // 1.0472 rad is 60°, which spaces the six rays evenly; even-numbered rays use Core
                // and odd ones use Main.
                float phase = i * 1.0472f;
                FxShape ray = Fx.M.Glyph(SunAt(t0), Spr.Streak, (i & 1) == 0 ? p.Core : p.Main, 0.05f, runway, false, FxBlend.Add);
                ray.Fade = 0.02f; ray.A0 = 0f;
                ray.OnTick = (s, k) =>
                {
                    float t = t0 + s.Age, gT = SunR(t);
                    // Rays stay invisible until 30% of Rel, then reach full length and alpha over
                    // 0.15 s.
                    float flare = Mathf.Clamp01((t - rel * 0.3f) / 0.15f);
                    float len = (0.75f + 0.3f * Mathf.Sin(t * 7f + phase * 2f)) * (0.5f + gT) * flare;
                    float th = phase + t * 0.9f;
                    CamAxes(out Vector3 axL, out Vector3 axU);
                    // Rays lie in the camera plane from CamAxes, a little past the rim, turning at
                    // 0.9 rad/s; the angle matches the offset so each streak points outward.
                    s.Pos = SunAt(t) + (axL * Mathf.Cos(th) + axU * Mathf.Sin(th)) * ((gT + len * 0.45f) * FxScale.W);
                    s.Angle = th * Mathf.Rad2Deg;
                    s.R0 = s.R1 = Mathf.Max(0.02f, len);
                    s.A0 = 0.9f * flare;
                };
            }
            // The glow under the caster lasts until 0.2 s past release, with a floor of 0.2 s.
            FxShape feet = BespokeFx.Underfoot(Fx.M.Decal(X.A.FeetWorld, p.Main, p.Deep, 0.4f, 1.5f,
                Mathf.Max(0.2f, rel - t0 + 0.2f), FxBlend.Glow, 0f, 0f, 0.7f), X.A);
            feet.A0 = 0.4f; feet.GrowEase = Grow.OutQuad;
            Lit(p.Main, 0.22f, rel);
        }

        protected override void Frame(float dt)
        {
            if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
            FighterView caster = X.A;
            // Before release the streams follow the star's phases; during flight (Ti < 0 until
            // OnImpact sets Ti) a dense 150/s trail leaves the star.
            if (T < Rel)
            {
                // Up to 45% of Rel, flames lick up from the paws, which keeps them there a little
                // past the 36% point where the star starts rising.
                if (T < Rel * 0.45f)
                {
                    Vector3 paw = BespokeFx.Paws(caster);
                    Stream(ref _accLick, 40f, dt, paw, in _lick, Vector3.up, 0.8f, 0.15f);
                    // Embers home to a target 0.35 above the paws, given relative to caster.Motion
                    // so they follow the caster as it moves.
                    HomeStream(ref _accEmber, 30f, dt, paw, in _ember, caster.Motion,
                        paw + Vector3.up * 0.35f - caster.Motion.position, 8f, 1.2f);
                }
                else
                {
                    Vector3 s = SunAt(T);
                    float gT = SunR(T);
                    // Surface flames spread over 80% of the current radius and embers over the
                    // full radius, so both scale as the star grows.
                    Stream(ref _accSurf, 50f, dt, s, in _surf, Vector3.up, 2f, gT * 0.8f);
                    Stream(ref _accEmber, 25f, dt, s, in _ember, Vector3.up, 2f, gT);
                }
            }
            else if (Ti < 0)
                Stream(ref _accDive, 150f, dt, SunAt(T), in _surf, Vector3.up, 2f, 0.2f);
            // Ember rain falls from 3.5 above the hit point for the second after impact.
            if (T < _rainUntil)
                Stream(ref _accRain, 35f, dt, _hit + Vector3.up * 3.5f, in _rain, Vector3.down, 2f, 1.2f);
        }

        public override void OnRelease()
        {
            if (V2Show) { if (Fx.X2 != null) ReleaseV2(); return; }
            Pal p = Pal;
            // The trail follows SunNow for the flight plus 0.15 s, so it ends at the landing
            // point.
            Fx.M.Trail(SunNow, p.Main, p.Core, 0.6f, _dur + 0.15f, 0.016f);
            Fx.Shock(_station, p.Core, 1.6f, 0.25f, false, 0.4f).A0 = 0.8f;
            if (Fx.Screen != null) Fx.Screen.SpeedLines(Fx.Uv(_hit), 0.7f, _dur + 0.1f);
            Lit(p.Core, 0.3f, _dur);
        }

        public override void OnImpact()
        {
            // When V2 is active but X2 is gone, Ti is still set, so flight-gated checks such as
            // the sun-haze callback see that the star has landed.
            if (V2Show) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            Pal p = OPal;
            FighterView def = X.D;
            Vector3 hit = _hit;
            // Opens the one-second rain window; the immune branch closes it again.
            _rainUntil = T + 1f;
            if (X.Immune)
            {
                Fizzle(hit);
                Fx.Smoke(hit, new Color(0.35f, 0.3f, 0.3f), 6, 1f, 1.2f);
                Fx.Sparks(hit, ArenaColors.Immune, 12, 4f, Vector3.up, 1.6f, 0.1f, 0.4f);
                Lit(p.Main, 0.15f, 0.3f);
                // An immune target gets no ember rain.
                _rainUntil = -1;
                return;
            }
            bool missed = X.Missed;
            Vector3 ground = missed ? MissGround : def.FeetWorld;
            // Effect scale grows with the square root of K, e.g. K 2.25 gives 1.5×; a miss uses a
            // fixed sqrt(0.8), about 0.89.
            float gS = Mathf.Sqrt(missed ? 0.8f : K);
            Vector3 eye = ToEye(hit);
            ScreenFlash(new Color(1f, 0.95f, DOME_R), 0.7f, 4f);
            ImpactFrame(2);
            ZoomAt(hit, 0.25f, 0.15f);
            Fx.M.Orb(hit, p.Main, Color.white, 0.4f, 1.3f * gS, 0.32f, FxBlend.Add, 1.3f, 0.95f).Fade = 0.7f;
            Fx.M.Dome(ground, p.Main, p.Core, 0.3f, 1.7f * gS, 0.55f, false, FxBlend.Add).Fade = 0.6f;
            Fx.M.Pillar(ground, p.Main, p.Core, 0.9f * gS, 4.8f * gS, 0.75f, FxBlend.Add);
            Fx.Flames(hit, p, N(26f), 6.5f, 0.55f, 0.6f, 0.25f, eye, 2f);
            PSpec over = PSpec.Make(Spr.Flame, FxBlend.Add, p.Core, BespokeFx.Clear(p.Deep), 0.45f, 0.6f, 0.42f, 6f);
            over.Drag = 3f; over.Gravity = -2f; over.Hot = 0.55f;
            Fx.P.RingBurst(hit, N(18f), in over, eye, 0.1f);
            Fx.Flames(ground, p, N(16f), 9f, 0.5f, 0.6f, 0.3f, Vector3.up, 0.3f);
            Fx.Embers(hit, p, N(30f), 0.8f);
            Vector3 sm = hit + Vector3.up * 0.6f;
            After(0.08f, () => Fx.Smoke(sm, new Color(0.24f, 0.17f, 0.15f), 8, 1.2f, 1.6f));
            // Three ground rings at growing radius, life and delay, then one upright ring at the
            // hit point.
            Fx.Shock(ground, p.Core, 1.8f * gS, 0.3f, true, 0.2f);
            Fx.Shock(ground, p.Main, 2.8f * gS, 0.45f, true, 0.3f);
            Fx.Shock(ground, p.Deep, 3.6f * gS, 0.6f, true, 0.4f);
            Fx.Shock(hit, Color.white, 1.6f * gS, 0.28f, false, 0.3f);
            // A dark normal-blend scorch goes down first, with a glowing decal laid over it.
            Fx.M.Decal(ground, new Color(0.1f, 0.05f, 0.03f), p.Deep, 1.4f, 1.7f * gS, 2.4f, FxBlend.Normal, 0f, 0f, 0.7f).A0 = 0.7f;
            FxShape scorch = Fx.M.Decal(ground, p.Main, p.Deep, 1.5f, 1.8f * gS, 1.6f, FxBlend.Glow,
                0.74f, 0.16f, 0.6f);
            scorch.A0 = 0.9f;
            scorch.Fade = DOME_R;
            Lit(p.Main, 0.55f, 0.9f);
            RingPulse(1f);
            if (!missed)
            {
                Fx.ImpactStar(hit, p.Core, 1.8f * gS, 0.18f);
                if (X.Crit) CritAccent(hit, gS);
                // The later pillar and flames on a weak hit are not scaled by gS, and they use the
                // palette captured in wp.
                if (X.Weak) { WeakAccent(hit, gS); Pal wp = p; After(0.1f, () => { Fx.M.Pillar(ground, wp.Main, wp.Core, 1.1f, 6f, 0.6f, FxBlend.Add); Fx.Flames(ground, wp, 24, 11f, 0.6f, 0.6f, 0.3f, Vector3.up, 0.25f); }); }
                if (X.Guarded) Guard.Block(X, hit);
            }
        }

        void BeginV2()
        {
            // Setting V2Show here sends every later callback to its V2 version.
            V2Show = true;
            ReadClock(); _dur = Mathf.Max(0.1f, X.Travel); Imp = Rel + _dur;
            FighterView caster = X.A;
            Pal p = Pal;
            int rp = Rmp;
            _station = caster.HeadWorld + Vector3.up * 1.9f + caster.Forward * 0.4f;
            _hit = X.Missed ? MissGround + Vector3.up * 0.3f : Aim(_station);
            // Same timing, station and hit as Begin; the V2 specs take their colours from ramp rp
            // rather than fixed colours.
            _ulick = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, rp, 0.2f, 0.34f, 0.38f, 1.1f);
            _ulick.Gravity = -3.2f; _ulick.Drag = 2f; _ulick.Hot = 0.5f; _ulick.Erode1 = 0.6f; _ulick.Edge = 0.5f;
            _uemb = P2Spec.Make(Spr2.Ember, FxBlend.Add, Color.white, Color.white, 0.075f, 0.025f, 1f, 1f);
            _uemb.Ramp = rp; _uemb.Gravity = -1.1f; _uemb.Drag = 1f; _uemb.Hot = 0.9f; _uemb.Flicker = 0.6f; _uemb.Swirl = 1.4f; _uemb.LifeJit = 0.5f;
            _uboil = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, rp, 0.3f, 0.46f, 0.42f, 1.5f);
            _uboil.Gravity = -1.8f; _uboil.Drag = 2.5f; _uboil.Hot = 0.55f; _uboil.Erode1 = 0.7f; _uboil.Edge = 0.6f;
            _uprom = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, rp, 0.17f, 0.09f, 0.5f, 2.6f);
            _uprom.Hot = 0.6f; _uprom.Upright = false;
            // The corona spec's sizes are placeholders; FrameV2 rewrites Size0 and Size1 each
            // frame from the star's radius.
            _ucor = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, p.Main, BespokeFx.Clear(p.Deep), 1f, 1.1f, 0.16f, 0f);
            _ucor.Hot = 0.35f; _ucor.LifeJit = 0.2f;
            _udrip = P2Spec.Make(Spr2.Drip, FxBlend.Add, Color.white, Color.white, 0.12f, 0.09f, 1.6f, 0.3f);
            // Drips are pulled down by gravity 6 and splash on reaching the floor; rain embers die
            // there instead.
            _udrip.Ramp = rp; _udrip.Gravity = 6f; _udrip.Drag = 0.3f; _udrip.Hot = 0.7f; _udrip.Floor = FloorHit.Splash; _udrip.SpeedJit = 0.6f;
            _udive = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, rp, 0.36f, 0.6f, 0.36f, 1f);
            _udive.Gravity = -1.5f; _udive.Drag = 2.2f; _udive.Hot = 0.6f; _udive.Erode1 = 0.7f; _udive.Edge = 0.6f;
            _urain = P2Spec.Make(Spr2.Ember, FxBlend.Add, Color.white, Color.white, 0.085f, 0.03f, 1.3f, 0.4f);
            _urain.Ramp = rp; _urain.Gravity = 0.9f; _urain.Drag = 1.1f; _urain.Hot = 0.9f; _urain.Flicker = 0.5f; _urain.LifeJit = 0.4f; _urain.Floor = FloorHit.Die;
            // Smoke uses ramp -1 and its own fixed dark colours, fading in over 0.2 s.
            _usmk = P2Spec.Flipbook(Flip.Smoke, FxBlend.Normal, -1, 0.5f, 1.5f, 1.6f, 0.6f);
            _usmk.C0 = new Color(0.25f, 0.2f, 0.18f, 0.55f); _usmk.C1 = new Color(0.25f, 0.2f, 0.18f, 0.2f);
            _usmk.Gravity = -0.6f; _usmk.Drag = 1.5f; _usmk.Spin = 20f; _usmk.FadeIn = 0.2f;
        }

        // ======================================================= V2 — the star
        // the runway is one long star-building: the sun globe grows along its path, a glare
        // billboard and ten rays fade in as it peaks, a scorch lies under the caster and a
        // light and heat haze follow the star
        void ChargeV2()
        {
            Fx2 F2 = Fx.X2;
            Pal p = Pal;
            FighterView caster = X.A;
            float t0 = T, runway = Mathf.Max(0.2f, Imp - t0 + 0.02f);
            float rel = Rel;
            int rp = Rmp;
            // The globe follows SunAt and SunR in the same way as the legacy orb.
            Fx2Shape orb = F2.M.Globe(SunAt(t0), 0.06f, p.Main, p.Core, runway, GlobeStyle.Sun, rp);
            orb.Fade = 0.02f;
            orb.OnTick = (s, k) => { float t = t0 + s.Age; s.Pos = SunAt(t); s.R0 = s.R1 = SunR(t); };
            Fx2Shape glare = F2.M.Billboard(SunAt(t0), Flip.Energy, 0.2f, runway, FxBlend.Add, rp);
            glare.Fade = 0.02f; glare.A0 = DOME_R;
            glare.OnTick = (s, k) =>
            {
                float t = t0 + s.Age;
                Vector3 S = SunAt(t);
                // The glare is shifted 0.15 along -ToEye(S), the same direction ImpactV2 uses for
                // its flare billboard.
                s.Pos = S - ToEye(S) * 0.15f;
                s.R0 = s.R1 = SunR(t) * (2.7f + 0.25f * Mathf.Sin(t * 9f));
                // The glare fades in over 0.25 s from 32% of Rel and pulses at 9 rad/s.
                s.A0 = DOME_R * Mathf.Clamp01((t - rel * 0.32f) / 0.25f);
            };
            Fx2Shape rays = F2.M.Rays(SunAt(t0), p.Core, 0.30f, 10, runway);
            rays.Fade = 0.02f; rays.A0 = 0f;
            rays.OnTick = (s, k) =>
            {
                // Rays fade in over 0.2 s from 30% of Rel and span 3.4 star radii.
                float t = t0 + s.Age, age = Mathf.Clamp01((t - rel * 0.3f) / 0.2f);
                s.Pos = SunAt(t); s.R0 = s.R1 = SunR(t) * 3.4f;
                s.A0 = DOME_R * age;
            };
            // a scorch under the caster while the star is raised
            F2.M.Decal(X.A.FeetWorld, DecalKind.Scorch, new Color(0.14f, 0.07f, 0.04f), p.Main, 1.3f, Mathf.Max(0.3f, rel - t0 + 0.9f), 0.7f, 3.2f).Col.a = 0.4f;
            // The sun light is given an infinite life, so FrameV2 moves and dims it and ImpactV2
            // fades it out; the handle is kept for that.
            _ltSun = F2.L.Add(SunAt(t0), p.Main, 0.3f, 4.6f, float.PositiveInfinity, 0.06f);
            // The paw haze lasts half of Rel; FrameV2 keeps it on the paws.
            _hzPaw = F2.D.Haze(BespokeFx.Paws(caster), 0.9f, 0.01f, rel * 0.5f, 1.2f);
            // the haze moves onto the star once it leaves the paws, unless it has already landed
            At(rel * 0.36f, () => { Fx2 F = Fx.X2; if (F != null && Ti < 0) _hzSun = F.D.Haze(SunAt(T), 1.7f, 0.02f, Imp - T + 0.05f, 1.4f); });
            Lit(p.Main, 0.12f, rel);
        }

        void FrameV2(float dt)
        {
            Fx2 F2 = Fx.X2;
            FighterView caster = X.A;
            // The light and hazes track the star only until impact, because ImpactV2 releases
            // those handles.
            if (Ti < 0)
            {
                Vector3 sun = SunNow();
                float gT = SunR(Mathf.Min(T, Imp));
                F2.L.Move(_ltSun, sun);
                // Light intensity follows the radius: 0.3 at radius 0.06, 1.7 at 0.66, and about
                // 1.42 at the 0.54 landing size.
                F2.L.Fade(_ltSun, 0.3f + 1.4f * Mathf.Clamp01((gT - 0.06f) / 0.6f), 0f);
                F2.D.Move(_hzPaw, BespokeFx.Paws(caster));
                F2.D.Move(_hzSun, sun);
            }
            if (T < Rel)
            {
                if (T < Rel * 0.45f)
                {
                    Vector3 paw = BespokeFx.Paws(caster);
                    UStream(ref _uLick, 36f, dt, paw, in _ulick, Vector3.up, 0.8f, 0.12f);
                    UHome(ref _uEmb, 30f, dt, paw, in _uemb, caster.Motion,
                        paw + Vector3.up * 0.35f - caster.Motion.position, 8f, 1.2f);
                }
                else
                {
                    Vector3 s = SunAt(T);
                    float gT = SunR(T);
                    UStream(ref _uBoil, 30f, dt, s, in _uboil, Vector3.up, 2f, gT * 0.75f);
                    UStream(ref _uEmb, 22f, dt, s, in _uemb, Vector3.up, 2f, gT);
                    // Corona sprites are resized to 2.4–2.7 radii every frame so the corona keeps
                    // pace with the growing star.
                    _ucor.Size0 = gT * 2.4f; _ucor.Size1 = gT * 2.7f;
                    UStream(ref _uCor, 36f, dt, s, in _ucor, Vector3.up, 0f, 0f);
                    Prominences(dt, s, gT);
                    // Drips leave a point 60% of the scaled radius below the centre, near the
                    // star's underside.
                    UStream(ref _uDrip, 11f, dt, s - Vector3.up * (gT * FxScale.W * FxScale.Size * 0.6f), in _udrip, Vector3.down, 0.7f, gT * 0.6f);
                }
            }
            else if (Ti < 0)
            {
                Vector3 s = SunAt(T);
                // The dive sheds flames, drips and embers until impact.
                UStream(ref _uDive, 90f, dt, s, in _udive, Vector3.up, 2f, 0.2f);
                UStream(ref _uDiveD, 24f, dt, s, in _udrip, Vector3.down, 1.6f, 0.25f);
                UStream(ref _uEmb, 40f, dt, s, in _uemb, Vector3.up, 2f, 0.3f);
            }
            if (T < _rainUntil)
            {
                UStream(ref _uRain, 34f, dt, _hit + Vector3.up * 3.5f, in _urain, Vector3.down, 2f, 1.2f);
                UStream(ref _uRainD, 6f, dt, _hit + Vector3.up * 3.2f, in _udrip, Vector3.down, 2f, 1f);
                // Smoke rises from 0.25 above the floor under the hit point, only once the impact
                // has been recorded.
                if (Ti >= 0) UStream(ref _uSmk, 5f, dt, new Vector3(_hit.x, F2.FloorY + 0.25f, _hit.z), in _usmk, Vector3.up, 0.6f, 0.5f);
            }
        }

        // prominences — spawned around the star's rim (scaled by FxScale.W/Size) and homed
        // back into its centre
        void Prominences(float dt, Vector3 s, float sr)
        {
            Fx2 F2 = Fx.X2;
            // The base rate is 44/s, scaled by density and count settings; only whole prominences
            // spawn and the remainder carries over.
            _uProm += 44f * dt * F2.Density * FxScale.Count;
            int n = (int)_uProm; if (n <= 0) return; _uProm -= n;
            CamAxes(out Vector3 axL, out Vector3 axU);
            for (int i = 0; i < n; i++)
            {
                // Stepping by 2.39996 rad, the golden angle, keeps successive spawns spread around
                // the rim; the random term adds up to 0.6 rad of jitter per spawn.
                float th = _uPromN++ * 2.39996f + F2.R() * 0.6f;
                // Spawns at 95% of the scaled radius in the camera plane, just inside the rim,
                // then homes back to the centre.
                Vector3 off = s + (axL * Mathf.Cos(th) + axU * Mathf.Sin(th)) * (sr * FxScale.W * FxScale.Size * 0.95f);
                F2.P.Homing(off, 1, in _uprom, null, s, 5.5f, 0.02f);
            }
        }

        void ReleaseV2()
        {
            Fx2 F2 = Fx.X2;
            Pal p = Pal;
            // A tight Core trail is drawn under a wider half-transparent Main/Deep trail, both
            // ending after the flight.
            F2.M.Trail(SunNow, p.Core, p.Main, 0.7f, _dur + 0.2f);
            F2.M.Trail(SunNow, p.Main, p.Deep, 1.2f, _dur + 0.25f).Col.a = 0.55f;
            // a shock where the star sets off, then speed lines toward the target
            UShock(_station, p.Core, Color.white, 1.7f, 0.26f, false, 0.14f, 0.025f);
            if (Fx.Screen != null) Fx.Screen.SpeedLines(Fx.Uv(_hit), 0.7f, _dur + 0.1f, p.Main);
            Lit(p.Core, 0.20f, _dur);
        }

        void ImpactV2()
        {
            Fx2 F2 = Fx.X2;
            Ti = T;
            Pal p = OPal;
            FighterView def = X.D;
            Vector3 hit = _hit;
            int rp = ORmp;
            Color tt = OTint;
            _rainUntil = T + 1f;
            // The light fades out over 0.06 s; the handles are reset so nothing later refers to
            // them.
            F2.L.Fade(_ltSun, 0f, 0.06f); _ltSun = -1;
            F2.D.Kill(_hzSun); F2.D.Kill(_hzPaw); _hzSun = _hzPaw = -1;
            if (X.Immune)
            {
                Fizzle(hit);
                USmoke(hit, new Color(0.35f, 0.3f, 0.3f, 0.6f), 6, 1f, 1.3f, 0.3f, 0.8f);
                USparks(hit, ArenaColors.Immune, ArenaColors.Immune, 12, 4f, Vector3.up, 1.6f, 0.1f, 0.4f, 0);
                F2.L.Add(hit, p.Main, 0.35f, 1.6f, 0.3f, 0f);
                Lit(p.Main, 0.15f, 0.3f);
                _rainUntil = -1;
                return;
            }
            bool missed = X.Missed;
            Vector3 ground = missed ? MissGround : def.FeetWorld;
            // Same gS rule as the legacy impact.
            float gS = Mathf.Sqrt(missed ? 0.8f : K);
            Vector3 eye = ToEye(hit);
            Vector3 toEye = -eye;

            ScreenFlash(new Color(1f, 0.95f, DOME_R), 0.7f, 4f);
            ImpactFrame(2);
            ZoomAt(hit, 0.25f, 0.15f);

            // the flare — an explosion billboard at the impact point and a smaller one at the ground
            F2.M.Billboard(hit + toEye * 0.9f + Vector3.up * 0.35f, Flip.Explosion, 3.4f * gS, 0.95f, FxBlend.Add, rp).Col = tt;
            F2.M.Billboard(ground + Vector3.up * 0.3f + eye * 0.5f, Flip.Explosion, 1.3f * gS, 0.6f, FxBlend.Add, rp).Col = tt;
            // the globe: grows out from a small core and fades
            Fx2Shape globe = F2.M.Globe(ground, 1.75f * gS, p.Main, p.Core, 0.45f, GlobeStyle.Sun, rp);
            // The globe grows from radius 0.3 to 1.75·gS over 0.22 s with OutCubic easing.
            globe.R0 = 0.3f; globe.GrowTime = 0.22f; globe.GrowEase = Grow.OutCubic;
            globe.Fade = 0.6f; globe.Col.a = 0.45f;
            // the standing column
            Fx2Shape col = F2.M.Column(ground, DOME_R * gS, 4.8f * gS, p.Main, p.Core, 0.7f, ColumnStyle.Fire, rp);
            // The column starts at 30% of its 4.8·gS height.
            col.Col.a = 0.6f; col.H0 = 4.8f * gS * 0.3f;

            // flipbook fire, the flames dying as they lift and eroding
            P2Spec jet = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, rp, 0.5f, 0.75f, 0.55f, 6.5f);
            jet.C0 = tt; jet.C1 = tt; jet.Drag = 2.6f; jet.Gravity = -3f; jet.Hot = 0.55f; jet.Erode1 = 0.75f; jet.Edge = 0.7f;
            F2.P.Burst(hit, N(28f), in jet, eye, 2f, 0.25f);
            // The ring burst starts from jet's settings and then changes size, speed, drag,
            // gravity and facing.
            P2Spec over = jet;
            over.Size0 = 0.45f; over.Size1 = 0.65f; over.Speed = 6f; over.Drag = 3f; over.Gravity = -2f; over.Upright = false;
            F2.P.RingBurst(hit, N(18f), in over, eye, 0.1f);
            P2Spec rise = jet;
            rise.Speed = 9f; rise.Size0 = 0.5f; rise.Size1 = 0.8f;
            F2.P.Burst(ground, N(16f), in rise, Vector3.up, 0.3f, 0.3f);
            // cored fire — sprite A, then sprite B
            P2Spec cored = P2Spec.Make(Spr2.FlameA, FxBlend.Add, tt, tt, 0.4f, 0.6f, 0.45f, 5f);
            cored.Ramp = rp; cored.Drag = 2.4f; cored.Gravity = -3.5f; cored.Hot = 0.6f; cored.Erode1 = 0.7f; cored.Edge = 0.7f;
            F2.P.Burst(hit, N(10f), in cored, Vector3.up, 1.6f, 0.3f);
            // The second burst differs only in its sprite, so the sprite is swapped after the
            // first burst is emitted.
            cored.Sprite = Spr2.FlameB;
            F2.P.Burst(hit, N(10f), in cored, Vector3.up, 1.6f, 0.3f);
            // molten drips — flung radially then pulled down
            P2Spec drip = _udrip;
            drip.Ramp = rp; drip.C0 = tt; drip.C1 = tt;
            drip.Speed = 4.2f; drip.Up = 4.5f; drip.Gravity = 9f; drip.Size0 = 0.14f; drip.Size1 = 0.1f;
            F2.P.RingBurst(ground + Vector3.up * 0.1f, N(26f), in drip, Vector3.up, 0.35f);
            // splash — the hot core at the contact point
            P2Spec splash = P2Spec.Make(Spr2.Splash, FxBlend.Add, tt, tt, 0.5f, 0.9f, 0.35f, 2.5f);
            splash.Ramp = rp; splash.Hot = 0.6f; splash.Drag = 3f; splash.Erode1 = 0.6f; splash.Edge = 0.6f;
            F2.P.RingBurst(ground + Vector3.up * 0.2f, N(12f), in splash, Vector3.up, 0.5f);
            // embers riding the updraft, swirled as they rise
            P2Spec emb = _uemb;
            emb.Ramp = rp; emb.C0 = tt; emb.C1 = tt; emb.Speed = 3.5f;
            F2.P.Burst(hit, N(34f), in emb, Vector3.up, 1.6f, 0.6f);
            Vector3 sm = hit + Vector3.up * 0.6f;
            After(0.1f, () => USmoke(sm, new Color(0.27f, 0.2f, 0.18f, 0.75f), 10, 1.3f, 1.9f, 0.5f, 0.9f));
            // Ground rings match the legacy sizes and delays, with a second colour added to each.
            UShock(ground, p.Core, Color.white, 1.8f * gS, 0.3f, true, 0.12f, 0f);
            UShock(ground, p.Main, p.Core, 2.8f * gS, 0.45f, true, 0.16f, 0.035f);
            UShock(ground, p.Deep, p.Main, 3.6f * gS, 0.6f, true, 0.2f, 0f);
            UShock(hit, p.Main, Color.white, 1.7f * gS, 0.28f, false, 0.14f, 0.05f);
            // the standing haze
            F2.D.Haze(ground, 2.6f * gS, 0.03f, 1.8f, 1.3f);
            // dark scorch laid on the ground, then the warm lights over it
            F2.M.Decal(ground, DecalKind.Scorch, new Color(0.1f, 0.05f, 0.03f), p.Main, 1.9f * gS, 3.2f, 0.28f, 1.7f);
            F2.L.Add(hit + Vector3.up * 0.4f, p.Main, 1.7f, 4.6f, 1.1f, 0.08f);
            F2.L.Add(hit, Color.Lerp(p.Core, Color.white, 0.5f), 1.2f, 2.2f, 0.25f, 0f);
            Lit(p.Main, 0.30f, 0.9f);
            RingPulse(1f);
            if (!missed)
            {
                UGlint(hit, p.Core, 1.1f * gS);
                if (X.Crit) CritAccent(hit, gS);
                if (X.Weak)
                {
                    // a delayed geyser of fire on the ground
                    WeakAccent(hit, gS);
                    // Locals are copied so the delayed geyser uses the values captured at impact.
                    Pal wp = p; Vector3 w = ground; int wR = rp; Color wt = tt;
                    After(0.1f, () => GeyserV2(wp, w, wR, wt));
                }
                if (X.Guarded) Guard.Block(X, hit);
            }
        }

        void GeyserV2(Pal p, Vector3 f, int rp, Color tint)
        {
            Fx2 F2 = Fx.X2;
            // The geyser runs 0.1 s after impact, so it checks again that X2 still exists.
            if (F2 == null) return;
            F2.M.Column(f, 1.1f, 6f, p.Main, p.Core, 0.6f, ColumnStyle.Fire, rp).Col.a = 0.6f;
            P2Spec jet = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, rp, 0.6f, 0.9f, 0.6f, 11f);
            jet.C0 = tint; jet.C1 = tint; jet.Drag = 2.2f; jet.Gravity = -3f; jet.Hot = 0.6f; jet.Erode1 = 0.7f; jet.Edge = 0.6f;
            F2.P.Burst(f, 24, in jet, Vector3.up, 0.25f, 0.3f);
        }
    }
}
