using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

// 08 NEURAL DAMPENER
// The mind is telling the body to move.  Cut that out.
// A point of silence appears in the center of its head, and a wave of QUIET spreads
// out from it.  This is the only move that is not energy, not fire and not light.  It
// is the ABSENCE of those: background noise snapped off at the source, the hum of the
// room going out, sound going dead, and then the stillness MOVING, one mind telling
// many to be still.  When it reaches you your head does nothing and you can feel
// exactly why not: hundreds of thousands of signals being dropped, hard, one after
// another.  There is no entry wound because there is nothing there to hit.  The wave
// moves very slowly on purpose: a fast dart kills the whole idea.

namespace Buddies.Arena.Moves
{
    internal sealed class NeuralDampenerFx : BespokeFx
    {
        float _dur;
        float _accMote;
        Vector3 _h0, _h1;
        PSpec _mote;
        float _relT = -1f;

        // v2
        bool _v2;
        float _uRelT = -1f;
        float _uDur, _uSpan;
        float _aMote, _aPulse;
        int _uMoteN;
        Vector3 _uH0, _uH1;
        P2Spec _sMote;
        int _ltRim = -1, _ltWave = -1;
        int _dzSig = -1, _dzPulse = -1, _dzHalo = -1;

        public override float Linger => 0.5f;

        public override void OnCharge()
        {
            // Every entry point checks _v2 first, once Begin has switched the effect over. If the
            // second effect system is missing at that moment, the step does nothing at all instead
            // of falling back to the first path.
            if (_v2) { if (Fx.X2 != null) ChargeV2(); return; }
            var c = Pal;
            var A = X.A;
            var head = Fx.M.Glyph(A.HeadWorld + Vector3.up, Spr.Spiral, c.Main, 0.2f, 0.52f,
                false, FxBlend.Add);
            head.R1 = 0.45f;
            head.Spin = -360f;           // the nucleus spinning fast, winding up
            head.A0 = 0.9f; head.Fade = 0.3f;

            // A ring of nothing being drawn in toward it.
            head.OnTick = (s, k) => {
                s.Pos = A.HeadWorld + Vector3.up * 1f;
            };
            var ring = PSpec.Make(Spr.Soft, FxBlend.Glow, Alpha(c.Main, 0.8f),
                Clear(c.Deep), 0.14f, 0.08f, 0.5f, 0f);
            ring.LifeJit = 0.1f;
            Fx.P.Orbiting(A.Motion, A.HeadWorld - A.Motion.position,  // starts spread out
                6, in ring, 0.35f, 6f, 0f);

            // the deep motes: dark little bruises rising off the wave
            _mote = PSpec.Make(Spr.Soft, FxBlend.Glow, Alpha(c.Deep, 0.9f),
                Clear(c.Main), 0.12f, 0.05f, 0.35f, 0.2f);
            _mote.Drag = 2f;
        }

        protected override void Frame(float dt)
        {
            if (_v2) { if (Fx.X2 != null) FrameV2(dt); return; }
            // The wave, while it is travelling.  Quiet things near it.
            if (_relT >= 0f && Ti < 0f)
            {
                // This uses the same progress and arc as the lead ring, so the trail of motes
                // follows the wave. It stops as soon as Ti is set by the impact.
                float a = Mathf.Clamp01((T - _relT) / Mathf.Max(0.05f, _dur - 0.12f));
                Stream(ref _accMote, 45f, dt,
                    Vector3.Lerp(_h0, _h1, a) + Vector3.up * (Mathf.Sin(a * Mathf.PI) * 0.35f),
                    in _mote, Vector3.up, 2f, 0.1f);
            }
        }

        public override void OnRelease()
        {
            if (_v2) { if (Fx.X2 != null) ReleaseV2(); return; }
            var c = Pal;
            var A = X.A;
            var D = X.D;
            _dur = Mathf.Max(0.1f, X.Travel);
            _relT = T;
            _h0 = A.HeadWorld + Vector3.up * 0.5f;

            // Where it is going, and how the move is going to be SEEN doing it.
            _h1 = X.Missed ? MissPoint + Vector3.up * 0.8f
                : X.Guarded ? DomePoint(_h0, D.HeadWorld)
                : D.HeadWorld + Vector3.up * 0.25f;

            // The forward is whichever way the wave is really going to travel.
            Vector3 d = _h1 - _h0;
            // If the start and end points coincide there is no direction to travel, so the
            // attacker's facing is used instead.
            Vector3 flat = d.sqrMagnitude > 1e-6f ? d.normalized : A.Forward;
            Vector3 wob = Vector3.Cross(flat, Vector3.up);
            // When the travel direction is vertical, its cross product with up is zero, so the
            // sway falls back to world right.
            wob = wob.sqrMagnitude > 1e-6f ? wob.normalized : Vector3.right;

            // Three shells going out one behind the other.  A single ring would look like a
            // shockwave from a bomb; three, offset in both time and phase, look like a
            // FIELD moving, and the middle one is a different colour so the thing reads as
            // three waves and not as one blurred smear going the wrong way slowly.
            float span = Mathf.Max(0.05f, _dur - 0.12f);
            for (int i = 0; i < 3; i++)
            {
                var q = Fx.M.Ring(_h0, flat, i == 1 ? c.Core : c.Main,
                    0.30f, 0.30f, _dur + 0.1f, FxBlend.Add, 0.16f);
                q.A0 = 0f; q.Fade = 0.1f;
                // The endpoints are copied into locals so each ring keeps the path that was set at
                // release time.
                Vector3 q0 = _h0, q1 = _h1;
                // Each ring starts 0.06s behind the one before it, so the three arrive in order
                // and the last one lands 0.12s after the first. This is why span is the travel
                // time minus 0.12.
                float delay = i * 0.06f;
                // A phase step of 2.1 radians, roughly a third of a turn, means the three rings
                // never sway or pulse in step with each other.
                float ph = i * 2.1f;
                q.OnTick = (s, _) => {
                    // Progress for a ring is 0 until its delay has passed and reaches 1 at delay +
                    // span; a value below 0 keeps the ring hidden, and reaching 1 kills it, so it
                    // never sits at the end point. With span 0.5 the third ring (delay 0.12)
                    // arrives at age 0.62.
                    float a = (s.Age - delay) / span;
                    if (a >= 1f) { s.Kill(); return; }
                    float k = Mathf.Clamp01(a);
                    s.Pos = Vector3.Lerp(q0, q1, k)
                        + wob * (Mathf.Sin(k * 9.42f + ph) * 0.18f)
                        + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.35f);
                    s.R0 = s.R1 = 0.22f + 0.10f * Mathf.Sin(s.Age * 28f + ph);
                    s.A0 = a >= 0f ? 0.9f : 0f;  // off until it is its turn
                };
            }
        }

        public override void OnImpact()
        {
            // Ti is still stamped here even when the second system is gone, so the travelling
            // trail in Frame stops after the hit.
            if (_v2) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            // From here on the target's palette is used, and not the attacker's.
            var c = OPal;   // their eye colour: this lands ON them, not on you
            var D = X.D;
            var p = D.HeadWorld;
            // If the wave was never released, the hit lands on the target's head instead of on a
            // stale end point.
            Vector3 at = _relT >= 0f ? _h1 : p;

            if (X.Missed)
            {
                Fx.Motes(at, c.Main, 8, 0.8f, 0.3f, 0.12f, 0.5f, 0.3f);
                Fx.Shock(at, c.Main, 0.6f, 0.25f, false, 0.2f).A0 = 0.5f;
                return;
            }

            // An immune target gets a fixed half strength. Sizes scale by the square root, so w
            // 0.5 gives sk ≈ 0.71, and w 4 would give 2.
            float w = X.Immune ? 0.5f : K;
            float sk = Mathf.Sqrt(w);
            if (X.Immune) Fizzle(at);
            if (X.Guarded) Guard.Block(X, at);
            if (X.Crit) CritAccent(p, sk);
            if (X.Weak) WeakAccent(p, sk);

            // The flash: a moment of TOTAL silence that snaps, because that is what turning
            // off is.
            Fx.Shock(p, c.Main, 0.12f, 0.2f, false, 1.3f * sk).GrowEase = Grow.InQuad;
            // The colour is read now, so the delayed pop does not have to look it up later.
            var popPal = c.Core;
            After(0.2f, () => Fx.Shock(D.HeadWorld,
                popPal,
                0.9f * sk, 0.22f, false, 0.1f));

            // The body does nothing, and every thing in it drops together.  Then come back
            // up in a confused stutter, which is what losing a FEW messages looks like.
            Vector3 bP = p - D.Motion.position;
            var pk = PSpec.Make(Spr.Soft, FxBlend.Glow, Alpha(c.Main, 0.45f), Clear(c.Deep),
                0.34f, 0.26f, 0.95f, 0f);
            pk.LifeJit = 0.15f; pk.FadeIn = 0.15f;
            Fx.P.Orbiting(D.Motion, bP, X.Guarded ? 4 : 8, in pk, 0.42f, 3.5f, 0f);

            // The deep motes, thick under the feet, still falling out of her.
            var mf = PSpec.Make(Spr.Dot, FxBlend.Glow, Alpha(c.Deep, 0.9f), Clear(c.Deep),
                0.1f, 0.05f, 0.8f, 0f);
            mf.LifeJit = 0.2f;
            // The negative orbit speed spins this layer the opposite way from the ring above it.
            Fx.P.Orbiting(D.Motion, bP + Vector3.down * 0.25f, 10, in mf, 0.55f, -4.5f, 0f);

            // The off-power goes back to them.  The mind knows it was just cut.
            var bk = PSpec.Make(Spr.Soft, FxBlend.Glow, c.Main, Clear(c.Deep),
                0.14f, 0.04f, 0.5f, 1.5f);
            Fx.P.Homing(p, N(12f), in bk, D.Motion, bP, 12f, 0.9f);

            // And there is nothing IN her head where the nucleus was, because there was never
            // anything there.  That emptiness is the weirdest thing she will make.
            var hole = Fx.M.Glyph(p + Vector3.up * 0.95f, Spr.Spiral, c.Main, 0.25f, 0.75f,
                false, FxBlend.Add);
            hole.R1 = 0.55f;
            hole.Spin = 300f;                // running, out of control
            hole.A0 = 0.75f; hole.Fade = 0.4f;
            hole.OnTick = (s, k) => {
                s.Pos = D.HeadWorld + Vector3.up * 0.95f;
            };

            // And one last cold point drifting back from her to the attacker.
            var A = X.A;
            var drip = PSpec.Make(Spr.Soft, FxBlend.Add,
                c.Core, Clear(c.Main), 0.1f, 0.05f, 1f, 1.2f);
            After(0.15f, () => Fx.P.Homing(D.HeadWorld, 10, in drip, A.Motion,
                A.HeadWorld - A.Motion.position, 6f, 0.4f));

            Aberration(0.12f, 0.1f);
            Lit(c.Main, 0.18f * w, 0.4f);
        }

        public override void Begin()
        {
            if (Fx.V2) BeginV2();
        }

        void BeginV2()
        {
            _v2 = true;
            var c = Pal;
            _sMote = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow,
                Alpha(c.Deep, 0.95f), Clear(c.Main), 0.15f, 0.05f, 0.4f, 0.25f);
            _sMote.Drag = 2f; _sMote.Spin = 160f; _sMote.Hot = 0.15f; _sMote.Swirl = 1.2f;
        }

        void ChargeV2()
        {
            var X2 = Fx.X2;
            var c = Pal;
            var A = X.A;
            var at = A.HeadWorld + Vector3.up * 1f;
            var head = X2.M.Sigil(at, Spr2.Spiral, c.Main, 0.45f, 0.52f, false);
            head.R0 = 0.2f; head.GrowTime = -1f; head.Spin = -360f;
            head.A0 = 0.9f; head.Fade = 0.3f;
            head.OnTick = (s, _) => { s.Pos = A.HeadWorld + Vector3.up * 1f; };

            // 1 not 3: three rings around one seat, one of them hollow, is an atom.  She has
            // to still read as the seat at a glance, before you tell the two apart.
            var ring = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Alpha(c.Main, DOME_R),
                Clear(c.Deep), 0.17f, 0.08f, 0.5f, 0f);
            ring.LifeJit = 0.1f; ring.Spin = 120f; ring.Hot = 0.2f;
            X2.P.Orbiting(A.Motion, A.HeadWorld - A.Motion.position,
                6, in ring, 0.35f, 6f, 0f);

            _dzSig = X2.D.Lens(at, 0.32f, 0.008f, 0.5f);
            _ltRim = X2.L.Add(A.HeadWorld + Vector3.up * 0.5f, c.Main,
                0.45f, 1.3f, 0.55f, 0.15f, A.Motion);
        }

        void FrameV2(float dt)
        {
            var X2 = Fx.X2;
            X2.D.Move(_dzSig, X.A.HeadWorld + Vector3.up * 1f);

            if (_uRelT >= 0f && Ti < 0f)
            {
                float a = Mathf.Clamp01((T - _uRelT) / _uSpan);
                Vector3 at = Vector3.Lerp(_uH0, _uH1, a)
                    + Vector3.up * (Mathf.Sin(a * Mathf.PI) * 0.35f);

                // The fractional remainder is carried between frames so low emission rates still
                // produce motes. Each frame emits at most 4, so a long frame cannot dump a burst.
                _aMote += 45f * dt * X2.Density * FxScale.Count;
                int n = (int)_aMote;
                _aMote -= n;
                if (n > 4) n = 4;
                for (int i = 0; i < n; i++)
                {
                    // This is a copy of the struct spec, so changing it for one mote leaves _sMote
                    // untouched.
                    var o = _sMote;
                    // The counter keeps running across frames, so every third mote becomes the
                    // bright variant no matter how the motes are split over frames.
                    if (_uMoteN++ % 3 == 2)
                    {
                        // One in three does not know yet.  Deliberately rare, because the
                        // seat is what carries this move and this move has to stay read as
                        // QUIET, not as fire.
                        o.Sprite = Spr2.VoidStar; o.Blend = FxBlend.Add; o.C0 = Pal.Core;
                        o.Size0 = 0.1f; o.Hot = 0.5f; o.Swirl = 0f;
                    }
                    X2.P.Emit(at + Fx2Kit.Rnd(X2) * (0.1f * TacticalV2.Wb * X2.R()),
                        TacticalV2.Cone(X2, Vector3.up, 2f) * (o.Speed * (1f + X2.S() * o.SpeedJit)),
                        in o);
                }

                // A wave you cannot see the air PARTING for is a wave the eye does not feel
                // COMING.  A small, faint bow around the front of it, every 0.1s, and still
                // short of the target, so landing always has something new to show.
                if (Every(ref _aPulse, 0.1f, dt))
                    _dzPulse = X2.D.Lens(at, 0.3f, 0.012f, 0.14f);

                X2.L.Move(_ltWave, at);
            }
            else if (Ti >= 0f)
                X2.D.Move(_dzHalo, X.D.HeadWorld);
        }

        void ReleaseV2()
        {
            var X2 = Fx.X2;
            var c = Pal;
            var A = X.A;
            var D = X.D;
            _uDur = Mathf.Max(0.1f, X.Travel);
            _uRelT = T;
            _uH0 = A.HeadWorld + Vector3.up * 0.5f;
            _uH1 = X.Missed ? MissPoint + Vector3.up * 0.8f
                : X.Guarded ? DomePoint(_uH0, D.HeadWorld)
                : D.HeadWorld + Vector3.up * 0.25f;
            Vector3 d = _uH1 - _uH0;
            Vector3 flat = d.sqrMagnitude > 1e-6f ? d.normalized : A.Forward;
            Vector3 wob = Vector3.Cross(flat, Vector3.up);
            wob = wob.sqrMagnitude > 1e-6f ? wob.normalized : Vector3.right;

            float span = Mathf.Max(0.05f, _uDur - 0.12f);
            _uSpan = span;
            for (int i = 0; i < 3; i++)
            {
                var q = X2.M.Ring(_uH0, flat, i == 1 ? c.Core : c.Main,
                    i == 1 ? Color.white : c.Core,
                    0.30f, 0.30f, _uDur + 0.1f, 0.07f);
                q.A0 = 0f; q.Fade = 0.1f;
                Vector3 q0 = _uH0, q1 = _uH1;
                float delay = i * 0.06f;
                float ph = i * 2.1f;
                q.OnTick = (s, _) => {
                    float a = (s.Age - delay) / span;
                    if (a >= 1f) { s.Kill(); return; }
                    float k = Mathf.Clamp01(a);
                    s.Pos = Vector3.Lerp(q0, q1, k)
                        + wob * (Mathf.Sin(k * 9.42f + ph) * 0.18f)
                        + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.35f);
                    s.R0 = s.R1 = 0.22f + 0.10f * Mathf.Sin(s.Age * 28f + ph);
                    s.A0 = a >= 0f ? 0.95f : 0f;   // v2's lifted alphas
                };
            }

            // The rim light and the head lens exist only while charging. They are released here
            // and their handles reset to -1.
            X2.L.Fade(_ltRim, 0f, 0.15f); _ltRim = -1;
            X2.D.Kill(_dzSig); _dzSig = -1;
            // The wave light outlives the travel time by 0.2s, and the impact fades it sooner.
            _ltWave = X2.L.Add(_uH0, c.Main, 0.4f, 1.2f, _uDur + 0.2f, 0.2f, null);
        }

        void ImpactV2()
        {
            var X2 = Fx.X2;
            Ti = T;
            var c = OPal;
            var D = X.D;
            var p = D.HeadWorld;
            // The wave light and the last pulse lens are cleared before the miss branch, so both
            // stop whether the move hits or misses.
            X2.L.Fade(_ltWave, 0f, 0.08f); _ltWave = -1;
            X2.D.Kill(_dzPulse); _dzPulse = -1;
            Vector3 at = _uRelT >= 0f ? _uH1 : p;

            if (X.Missed)
            {
                var dot = _sMote;
                dot.C0 = Alpha(c.Main, 0.8f);
                dot.Speed = 0.8f; dot.Up = 0.3f; dot.Life = 0.5f;
                X2.P.Burst(at, 8, in dot, Vector3.up, 2f, 0.3f);
                X2.M.Ring(at, Vector3.zero, c.Main, c.Core,
                    0.2f, 0.6f, 0.25f, 0.06f).A0 = 0.5f;
                X2.D.Lens(at, 0.3f, 0.008f, 0.25f);
                return;
            }

            float w = X.Immune ? 0.5f : K;
            float sk = Mathf.Sqrt(w);
            if (X.Immune) Fizzle(at);
            if (X.Guarded) Guard.Block(X, at);
            if (X.Crit) CritAccent(p, sk);
            if (X.Weak) WeakAccent(p, sk);

            // ONE flash, and it starts wider than the pop below it, so a FLASH and a SHELL
            // do not read as the same circle.
            var flash = X2.M.Ring(p, Vector3.zero, c.Main, c.Core,
                1.3f * sk, 0.12f, 0.2f, 0.08f);
            flash.GrowEase = Grow.InQuad;
            flash.Fade = 0.5f;
            X2.D.Lens(p, 0.55f * sk, 0.028f, 0.22f);
            // The palette is copied into a local here, so the delayed pop gets the target's
            // palette.
            var pp = c;
            After(0.2f, () => PopV2(pp, sk));

            Vector3 bP = p - D.Motion.position;
            var pk = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Alpha(c.Main, 0.5f),
                Clear(c.Deep), 0.34f, 0.26f, 0.95f, 0f);
            pk.LifeJit = 0.15f; pk.FadeIn = 0.15f; pk.Spin = 60f; pk.Hot = 0.1f;
            X2.P.Orbiting(D.Motion, bP, X.Guarded ? 4 : 8, in pk, 0.42f, 3.5f, 0f);

            var mf = P2Spec.Make(Spr2.VoidStar, FxBlend.Glow, Alpha(c.Deep, 0.95f),
                Clear(c.Deep), 0.1f, 0.05f, 0.8f, 0f);
            mf.LifeJit = 0.2f; mf.Spin = 200f;
            X2.P.Orbiting(D.Motion, bP + Vector3.down * 0.25f, 10, in mf, 0.55f, -4.5f, 0f);

            // A dim halo over her head, a moment later, that follows her until it fades.
            After(0.4f, () => {
                var a2 = Fx.X2;
                if (a2 != null)
                    _dzHalo = a2.D.Lens(D.HeadWorld, 0.6f, 0.008f, 0.6f);
            });

            var bk = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Alpha(c.Deep, 0.95f),
                Clear(c.Main), 0.15f, 0.04f, 0.5f, 2.2f);
            bk.Spin = 220f; bk.Hot = 0.15f;
            X2.P.Homing(p, N(12f), in bk, D.Motion, bP, 12f, 0.9f);

            // ONE sigil in her head, not three: the lens around her is the accent.
            var hole = X2.M.Sigil(p + Vector3.up * 0.95f, Spr2.Spiral, c.Main,
                0.55f, 0.75f, false);
            hole.R0 = 0.25f; hole.GrowTime = -1f; hole.Spin = 300f;
            hole.A0 = 0.75f; hole.Fade = 0.4f;
            hole.OnTick = (s, _) => { s.Pos = D.HeadWorld + Vector3.up * 0.95f; };

            var A = X.A;
            var drip = P2Spec.Make(Spr2.GlowHot, FxBlend.Add,
                c.Core, Clear(c.Main), 0.1f, 0.05f, 1f, 1.2f);
            drip.Hot = 0.5f; drip.Flicker = 0.25f;
            After(0.15f, () => { var a2 = Fx.X2;
                if (a2 != null) a2.P.Homing(D.HeadWorld, 10, in drip, A.Motion,
                    A.HeadWorld - A.Motion.position, 6f, 0.4f); });

            // The impact light lives on the TARGET, ending ON her face, not on the attacker.
            Fx2Kit.LightAt(X2, p, c.Main, Mathf.Min(1f, 0.6f * sk), 1.4f, 0.5f, 0.2f,
                D.Motion, false);

            Aberration(0.12f, 0.1f);
            Lit(c.Main, 0.18f * w, 0.4f);
        }

        /// <summary>
        /// The delayed pop also re-checks for the second system, for the same reason.
        /// </summary>
        void PopV2(Pal p, float sk)
        {
            var X2 = Fx.X2;
            if (X2 == null) return;
            var at = X.D.HeadWorld;
            X2.M.Ring(at, Vector3.zero, p.Core, Color.white,
                0.20f, 0.9f * sk, 0.22f, 0.08f).Fade = 0.65f;
            X2.D.Bulge(at, 0.6f * sk, 0.02f, 0.2f);

            // Toward their eye on purpose: the pop is on her, not between anyone.
            var bk = P2Spec.Make(Spr2.VoidStar, FxBlend.Add, p.Core,
                Clear(p.Main), 0.14f, 0.05f, 0.45f, 4.5f);
            bk.Drag = 2.5f; bk.Spin = 240f; bk.Hot = 0.5f;
            X2.P.RingBurst(at, 8, in bk, ToEye(at), 0.15f);
        }
    }
}
