/*
 * Draws the Signal Jammer move in two parallel ways: a v1 path built on Fx helpers and PSpec
 * emitters, and a v2 path built on the Fx.X2 kit with P2Spec emitters, lights and distortion.
 * Begin chooses the path once by setting _v2 from Fx.V2, and each later hook (OnCharge, Frame,
 * OnRelease, OnImpact) branches on that flag. In v2 a hook does nothing when Fx.X2 is null, except
 * OnImpact, which still stamps Ti. The hooks share time fields that hold -1 when inactive.
 * OnCharge opens a charge window. OnRelease fixes the path endpoints and travel time that the flow
 * and rings read. OnImpact assigns Ti, which gates the flow off, and opens the static and glitch
 * windows that Frame drains.
 */
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using Buddies.Data;
using UnityEngine;

namespace Buddies.Arena.Moves
{
    // Signal Jammer — an orb blinks on the attacker's hand, pulses in three beats,
    // and the signal is thrown along a dashed noise arc of swelling rings. On the
    // hit, glitch fragments flicker around the defender's head under a static burst,
    // with a shaking mark above the eyes.
    internal sealed class SignalJammerFx : BespokeFx
    {
        /// <summary>
        /// Shared by both paths and every instance; the status colour is looked up once.
        /// </summary>
        private static readonly Color Jam = ArenaColors.Status("jam");

        // v1 — scroll stream, deltas, escort orb, shock-pulses, spec systems, flash.
        private float _chargeUntil = -1f, _relT = -1f, _dur, _accDot, _accFlow, _accStatic, _staticUntil = -1f;
        /// <summary>
        /// Endpoints of the signal path, fixed in OnRelease and read by Frame and OnImpact.
        /// </summary>
        private Vector3 _p0, _p1;
        private PSpec _dot, _flow, _static;

        // v2 — WORLD: charge static + flow + core journey + the glitch burst
        //   and distortion on the head.
        private bool _v2;
        /// <summary>
        /// _uSpan keeps ReleaseV2's ring travel time so FrameV2 can move the signature light in
        /// step with the first ring; _uGlitchT at -1 switches GlitchV2 off.
        /// </summary>
        private float _uChargeUntil = -1f, _uRelT = -1f, _uDur, _uSpan, _uGlitchT = -1f, _uBrowUntil = -1f;
        private float _aStat, _aFlow, _aFrag, _aBrow, _aJit;
        /// <summary>
        /// _uFlowN counts flow drops to cycle their kind; _uGlyphs is the fragment budget that
        /// GlitchV2 tapers down from.
        /// </summary>
        private int _uFlowN, _uGlyphs;
        /// <summary>
        /// Handles from the light and distortion systems; -1 means none is held.
        /// </summary>
        private int _ltPaw = -1, _ltSig = -1, _dzJit = -1;
        private Vector3 _uP0, _uP1;
        /// <summary>
        /// Built once in BeginV2; ReleaseV2 later overwrites _sFlow's speed and life to fit the
        /// path.
        /// </summary>
        private P2Spec _sStat, _sFlow, _sFrag, _sBrow;

        public override float Linger => 0.5f; // the distortion settles before the line clears

        public override void OnCharge()
        {
            // _v2 is set only in BeginV2; with v2 on but no Fx.X2, the charge draws nothing.
            if (_v2) { if (Fx.X2 != null) ChargeV2(); return; }
            var p = Pal;
            var A = X.A;
            var orb = OnPaw(Fx.M.Orb(X.From, Jam, p.Core, 0.04f, 0.16f, 0.44f, FxBlend.Add, 1.5f, 0.8f), true, Vector3.zero);
            orb.Fade = 0.2f;
            // three shock pulses on the hand, alternating colours
            for (int i = 0; i < 3; i++)
            {
                // Even beats use Jam and the odd beat the palette's main colour, so the beats at
                // 0.06, 0.16 and 0.26 s are Jam, Main, Jam.
                var c = (i & 1) == 0 ? Jam : p.Main;
                After(0.06f + i * 0.1f, new System.Action(() =>
                {
                    // The hand is read when the delayed action fires, so each pulse appears where
                    // the hand is at that moment, not where it was at charge start.
                    var pulse = Fx.Shock(A.HandWorld(true), c, 0.55f, 0.22f, false, 0.08f);
                    pulse.A0 = 0.8f;
                }));
            }
            _dot = PSpec.Make(Spr.Dot, FxBlend.Add, Jam, Clear(p.Core), 0.06f, 0.04f, 0.08f, 0.2f);
            _dot.Hot = 0.6f; _dot.LifeJit = 0.5f;
            _static = PSpec.Make(Spr.Dot, FxBlend.Add, UnityEngine.Color.white, Clear(Jam), 0.07f, 0.05f, 0.08f, 0.1f);
            _static.Hot = 0.8f; _static.LifeJit = 0.6f; _static.Drag = 4f;
            // Opens the 0.4 s window in which Frame streams _dot from the hand; OnRelease closes
            // it early by resetting it to -1.
            _chargeUntil = T + 0.4f;
        }

        protected override void Frame(float dt)
        {
            if (_v2) { if (Fx.X2 != null) FrameV2(dt); return; }
            if (T < _chargeUntil)
                Stream(ref _accDot, 30f, dt, X.A.HandWorld(true), _dot, Vector3.up, 2f, 0.25f);

            // main arc: the stream flows from the hand along it
            if (_relT >= 0f && Ti < 0f)
            {
                // Emission stops 0.05 s before the travel time ends, and the check on Ti stops it
                // once OnImpact has assigned Ti.
                float k = T - _relT, span = _dur - 0.05f;
                if (k < span)
                {
                    var d = _p1 - _p0;
                    // Emitted at the current hand position but along the fixed path direction, so
                    // the stream follows the hand while still aiming at _p1.
                    Stream(ref _accFlow, 60f, dt, X.A.HandWorld(true), _flow, d, 0.08f, 0.05f);
                }
            }
            // post-impact static burst around his head
            if (T < _staticUntil)
                Stream(ref _accStatic, 70f, dt, X.D.HeadWorld + ToEye(X.D.HeadWorld) * 0.6f + Vector3.up * 0.35f,
                    _static, Vector3.up, 2f, 0.4f);
        }

        public override void OnRelease()
        {
            if (_v2) { if (Fx.X2 != null) ReleaseV2(); return; }
            _chargeUntil = -1f;
            var p = Pal; var D = X.D;
            _p0 = X.From;
            // The 0.1 s floor keeps the span and the flow speed below from dividing by a zero or
            // tiny travel time.
            _dur = Mathf.Max(0.1f, X.Travel);
            _relT = T;
            // Aims 0.5 units off the defender's head toward the attacker, using the direction
            // between their chests.
            var head = D.HeadWorld + (X.A.ChestWorld - D.ChestWorld).normalized * 0.5f;
            // A miss ends 0.6 above MissPoint, a guarded hit on DomePoint, and anything else at
            // the head; Missed is tested first, so it wins over Guarded.
            _p1 = X.Missed ? MissPoint + Vector3.up * 0.6f : X.Guarded ? DomePoint(_p0, head) : head;

            var axis = _p1 - _p0;
            float dist = axis.magnitude;
            // When both ends coincide the division would give NaN, so the attacker's forward
            // serves as the ring axis.
            axis = dist > 0.0001f ? axis / dist : X.A.Forward;
            // The fourth ring is delayed 3 × 0.035 = 0.105 s, so this span makes it reach _p1
            // exactly at _dur. For _dur 0.5 the span is 0.395: ring 0 arrives at 0.395 s and ring
            // 3 at 0.5 s. The 0.06 floor takes over below a _dur of 0.165.
            float span = Mathf.Max(0.06f, _dur - 0.105f);

            // the dashed noise arc: staggered rings swelling along the path
            for (int i = 0; i < 4; i++)
            {
                var c = (i & 1) == 0 ? Jam : p.Main;
                // Each ring lives _dur + 0.1 s, longer than its trip, so its tick kills it on
                // arrival. Even at the 0.1 floor the longest trip, 0.165 s, is shorter than the
                // 0.2 s lifetime.
                var ring = Fx.M.Ring(_p0, axis, c, 0.14f, 0.14f, _dur + 0.1f, FxBlend.Add, 0.16f);
                ring.A0 = 0f;
                ring.Fade = 0.1f;
                // Local copies pin this release's endpoints inside the closure.
                Vector3 q0 = _p0, q1 = _p1;
                float d0 = i * 0.035f;
                ring.OnTick = (s, _) =>
                {
                    // k is negative during the ring's delay, where alpha stays 0, runs 0 to 1
                    // along the path, and kills the ring at 1; halfway the radius is 0.33.
                    float k = (s.Age - d0) / span;
                    if (k >= 1f) { s.Kill(); return; }
                    float u = Mathf.Clamp01(k);
                    s.Pos = Vector3.Lerp(q0, q1, u);
                    s.R0 = s.R1 = Mathf.Lerp(0.14f, 0.52f, u);
                    s.A0 = k >= 0f ? 0.9f : 0f;
                };
            }

            // Speed is path length over travel time divided by FxScale.W, and life is 0.9 of the
            // travel time.
            _flow = PSpec.Make(Spr.Dot, FxBlend.Add, Jam, Clear(p.Core), 0.07f, 0.05f, _dur * 0.9f, dist / _dur / FxScale.W);
            _flow.Drag = 0f; _flow.SpeedJit = 0.1f; _flow.LifeJit = 0.1f; _flow.Hot = 0.6f;
        }

        public override void OnImpact()
        {
            // Ti is stamped even when Fx.X2 is null, unlike in the other v2 hooks.
            if (_v2) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            var p = OPal; var D = X.D;
            // Without a release _relT is still -1 and _p1 unset, so the point falls back to the
            // defender's head.
            Vector3 at = _relT >= 0f ? _p1 : D.HeadWorld;

            // A miss gets only a small burst and a faint shock, and returns before the glyphs,
            // mark, aberration and light.
            if (X.Missed)
            {
                Fx.P.Burst(at, 10, _static, Vector3.up, 2f, 0.3f);
                var sh = Fx.Shock(at, Jam, 0.5f, 0.2f, false, 0.1f);
                sh.A0 = 0.5f;
                return;
            }

            // Immune hits use a fixed 0.5 and others K; sizes scale by its square root, so immune
            // gives fs ≈ 0.71.
            float dm = X.Immune ? 0.5f : K;
            float fs = Mathf.Sqrt(dm);
            if (X.Immune) Fizzle(at);
            else
            {
                Fx.Sparks(at, p.Core, N(10f), 5f, ToEye(at) - X.A.Forward, 1.6f, 0.08f, 0.26f);
                Fx.Shock(at, Jam, DOME_R * fs, 0.22f, false, 0.1f);
                if (X.Crit) CritAccent(at, fs);
                if (X.Weak) WeakAccent(at, fs);
            }
            // Runs for immune and normal hits alike, after their flourishes.
            if (X.Guarded) Guard.Block(X, at);

            // glitch glyphs flicker around the head — more on a weak or critical hit,
            // a few behind a guard
            int glyphs = X.Guarded ? 3 : (X.Weak || X.Crit) ? 8 : 6;
            // Glyph i lives 0.5 + 0.05 i s, so they drop out one by one. Every third one (i = 0,
            // 3, 6) is white, which is two of six on a plain hit.
            for (int i = 0; i < glyphs; i++)
            {
                var g = Fx.M.Glyph(D.HeadWorld, Spr.Diamond, i % 3 == 0 ? UnityEngine.Color.white : Jam,
                    0.09f + 0.09f * Fx.R(), 0.5f + 0.05f * i, false, FxBlend.Add);
                g.Angle = 45f;
                g.Fade = 0.3f;
                // Width is reused as the time of the next hop; starting it at 0 makes the first
                // tick place the glyph.
                g.Width = 0f;
                g.OnTick = (s, _) =>
                {
                    if (s.Age >= s.Width)
                    {
                        // At each hop the glyph gets a new hop time, a spot on a circle in the
                        // camera plane (6.283 is 2π, a full turn), and a choice of hidden or
                        // visible for that hop.
                        s.Width = s.Age + 0.04f + 0.06f * Fx.R();
                        float a = Fx.R() * 6.283f;
                        float rr = 0.6f + 0.35f * Fx.R();
                        Vector3 r, u;
                        CamAxes(out r, out u);
                        s.FollowOffset = (r * Mathf.Cos(a) + u * Mathf.Sin(a)) * rr;
                        s.A0 = Fx.R() < 0.25f ? 0f : 0.95f;
                    }
                    var h = D.HeadWorld;
                    // Recomputed every tick so the glyphs track the head while the offset stays
                    // fixed until the next hop.
                    s.Pos = h + ToEye(h) * 0.55f + s.FollowOffset;
                };
            }
            // intensified head static, 0.25 s behind a guard
            _staticUntil = T + (X.Guarded ? 0.25f : 0.45f);
            // the mark above the eyes
            var up = Vector3.up * 0.95f + X.A.Forward * 0.45f;
            // The size floors fs at 0.8, so an immune hit draws the mark at 0.48 × 0.8 = 0.384.
            var s2 = Fx.M.Glyph(D.HeadWorld + up, Spr.Cross, Jam, 0.48f * Mathf.Max(0.8f, fs), 0.72f,
                false, FxBlend.Add);
            s2.A0 = 0.95f;
            s2.Fade = 0.35f;
            s2.OnTick = (s, _) =>
            {
                bool hold = s.Age < 0.22f;
                // For the first 0.22 s the mark shakes about its spot and can dim to 0.2; after
                // that it holds still at 0.95.
                s.Pos = D.HeadWorld + up + (hold ? new Vector3(Fx.S(), Fx.S(), Fx.S()) * 0.08f : Vector3.zero);
                s.A0 = hold && Fx.R() < 0.3f ? 0.2f : 0.95f;
            };
            Aberration(0.18f, 0.12f);
            // The light strength follows dm, so immune hits glow at 0.16 × 0.5 = 0.08.
            Lit(Jam, 0.16f * dm, 0.3f);
        }

        // ===================== WORLD =====================
        public override void Begin()
        {
            // The only place the v2 path is chosen; without it every hook takes the v1 path.
            if (Fx.V2) BeginV2();
        }

        private void BeginV2()
        {
            _v2 = true;
            var p = Pal;
            _sStat = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, UnityEngine.Color.white, Clear(Jam), 0.055f, 0.03f, 0.14f, 0.5f);
            _sStat.Hot = 0.7f; _sStat.Flicker = DOME_R; _sStat.LifeJit = 0.5f; _sStat.Drag = 3f;
            // dashed noise arc
            _sFlow = P2Spec.Make(Spr2.PxLine, FxBlend.Add, Jam, Clear(p.Core), 0.13f, 0.08f, 0.3f, 1f);
            _sFlow.Drag = 0f; _sFlow.SpeedJit = 0.1f; _sFlow.LifeJit = 0.1f; _sFlow.Hot = 0.6f;
            _sFlow.Stretch = 0.012f; _sFlow.Flicker = 0.25f;
            // impact fragments that break apart in place instead of moving
            _sFrag = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, Jam, Alpha(Jam, DOME_R), 0.13f, 0.12f, 0.075f, 0f);
            _sFrag.LifeJit = 0.4f; _sFrag.Hot = 0.55f; _sFrag.Flicker = 0.35f; _sFrag.Upright = true;
            // intensified head static
            _sBrow = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, UnityEngine.Color.white, Clear(Jam), 0.06f, 0.04f, 0.09f, 0.12f);
            _sBrow.Hot = 0.8f; _sBrow.LifeJit = 0.6f; _sBrow.Drag = 4f; _sBrow.Flicker = 0.9f; _sBrow.Upright = true;
        }

        private void ChargeV2()
        {
            var x = Fx.X2;
            var p = Pal;
            var A = X.A;
            Vector3 paw = A.HandWorld(true);
            // the orb travels with the hand
            var orb = x.M.Globe(paw, 0.16f, Jam, p.Core, 0.44f, GlobeStyle.Orb, -1);
            orb.R0 = 0.04f; orb.GrowTime = -1f; orb.Fade = 0.2f;
            // The globe is created once at paw, so the tick re-reads the hand on every update to
            // keep it there.
            orb.OnTick = (s, _) =>
            {
                s.Pos = A.HandWorld(true);
            };
            // the three pulses race out and fade on their own
            for (int i = 0; i < 3; i++)
            {
                var c = (i & 1) == 0 ? Jam : p.Main;
                After(0.06f + i * 0.1f, new System.Action(() =>
                {
                    // Fx.X2 is read again when the pulse fires, and the pulse is skipped if it has
                    // become null in the meantime.
                    var g = Fx.X2;
                    if (g == null) return;
                    var pulse = g.M.Ring(A.HandWorld(true), Vector3.zero, c, UnityEngine.Color.white, 0.08f, 0.55f, 0.22f, 0.06f);
                    pulse.A0 = DOME_R;
                    pulse.Fade = 0.7f;
                }));
            }
            // The handle is kept so ReleaseV2 can fade this light out.
            _ltPaw = x.L.Add(paw, Jam, 0.5f, 1.2f, 0.5f, 0.6f, A.Motion);
            _uChargeUntil = T + 0.4f;
        }

        private void FrameV2(float dt)
        {
            var x = Fx.X2;
            var A = X.A;
            if (T < _uChargeUntil)
                TacticalV2.Stream(x, ref _aStat, 30f, dt, A.HandWorld(true), _sStat, Vector3.up, 2f, 0.25f);

            if (_uRelT >= 0f && Ti < 0f)
            {
                float k = T - _uRelT;
                // As in v1, the flow stops 0.05 s before the travel time ends.
                if (k < _uDur - 0.05f)
                    FlowV2(x, dt, A.HandWorld(true));
                // the signature light rides the journey
                x.L.Move(_ltSig, Vector3.Lerp(_uP0, _uP1, Mathf.Clamp01(k / _uSpan)));
            }
            // Keeps running after the impact until GlitchV2 resets _uGlitchT to -1.
            if (_uGlitchT >= 0f)
                GlitchV2(x, dt);
        }

        private void FlowV2(Fx2 x, float dt, Vector3 from)
        {
            // With dt 0.02 and both scales at 1, this adds 1.2, emits one drop and carries 0.2 to
            // the next frame.
            _aFlow += 60f * dt * x.Density * FxScale.Count;
            int n = (int)_aFlow;
            if (n <= 0) return;
            _aFlow -= n;
            // The carry is reduced before the cap, so drops above four in one frame are discarded,
            // not deferred.
            if (n > 4) n = 4;
            var dir = _uP1 - _uP0;
            float wb = TacticalV2.Wb;
            var pal = Pal;
            // one drop in four is a white fleck, one in four a corner shard
            for (int i = 0; i < n; i++)
            {
                // The running counter masked with 3 cycles kinds 0 to 3 across frames; kinds 0 and
                // 1 use plain _sFlow lines.
                var kind = _uFlowN++ & 3;
                P2Spec spec;
                if (kind == 2)
                {
                    // white flecks
                    spec = _sFlow;
                    spec.Sprite = Spr2.PxSquare;
                    spec.C0 = UnityEngine.Color.white;
                    spec.C1 = Clear(Jam);
                    spec.Size0 = 0.075f; spec.Size1 = 0.05f;
                    spec.Stretch = 0f;
                    spec.Hot = DOME_R;
                }
                else if (kind == 3)
                {
                    // corner-mark shards glinting through the noise
                    spec = _sFlow;
                    spec.Sprite = Spr2.Bracket;
                    spec.C0 = pal.Main;
                    spec.C1 = Clear(Jam);
                    spec.Size0 = 0.17f; spec.Size1 = 0.12f;
                    spec.Stretch = 0f;
                    spec.Upright = true;
                }
                else
                    spec = _sFlow;
                // The spawn point is scattered around the hand by an amount scaled by Wb; the
                // velocity is TacticalV2.Cone around the path direction times the spec speed,
                // varied by SpeedJit.
                x.P.Emit(from + Fx2Kit.Rnd(x) * (0.05f * wb * x.R()), TacticalV2.Cone(x, dir, 0.08f) * (spec.Speed * (1f + x.S() * spec.SpeedJit)), in spec);
            }
        }

        private void GlitchV2(Fx2 x, float dt)
        {
            var D = X.D;
            Vector3 head = D.HeadWorld;
            Vector3 eye = ToEye(head);
            float el = T - _uGlitchT;
            // fragments flicker off the head, tapering off after half a second
            int cur = _uGlyphs - Mathf.Clamp(Mathf.CeilToInt((el - 0.5f) / 0.05f), 0, _uGlyphs);
            // Ends only when the fragments are gone and the static window has closed; -1 stops
            // FrameV2 from calling back.
            if (cur <= 0 && T >= _uBrowUntil) { _uGlitchT = -1f; return; }

            if (cur > 0)
            {
                // The rate is cur / 0.075 per second, 80 per second at six, before the cap of six
                // per frame.
                _aFrag += cur / 0.075f * dt * x.Density * FxScale.Count;
                int n = (int)_aFrag;
                _aFrag -= n;
                if (n > 6) n = 6;
                Vector3 r, u;
                CamAxes(out r, out u);
                // a quarter of the slots emit nothing — a stutter, not a storm
                for (int i = 0; i < n; i++)
                {
                    if (x.R() < 0.25f) continue;
                    float a = x.R() * 6.283f;
                    float rr = 0.6f + 0.35f * x.R();
                    float pick = x.R();
                    var s = _sFrag;
                    // Thresholds 0.5 and 0.8 on pick choose square, gap or line.
                    s.Sprite = pick < 0.5f ? Spr2.PxSquare : pick < 0.8f ? Spr2.Gap : Spr2.PxLine;
                    s.Size0 = s.Size1 = (0.09f + 0.09f * x.R()) * (s.Sprite == Spr2.PxLine ? 1.7f : 1f); // line = two square lengths
                    if (x.R() < 0.34f) // about a third flash white
                    {
                        s.C0 = UnityEngine.Color.white;
                        s.C1 = Alpha(Jam, 0.8f);
                    }
                    // Fragments get zero velocity, so each stays where it appears on the circle
                    // around the face point.
                    x.P.Emit(head + eye * 0.55f + (r * Mathf.Cos(a) + u * Mathf.Sin(a)) * rr, Vector3.zero, in s);
                }
            }

            // intensified head static
            if (T < _uBrowUntil)
                TacticalV2.Stream(x, ref _aBrow, 70f, dt, head + eye * 0.6f + Vector3.up * 0.35f,
                    _sBrow, Vector3.up, 2f, 0.4f);

            // localized distortion jitter at the HEAD only
            if (_dzJit >= 0 && BespokeFx.Every(ref _aJit, 0.045f, dt))
                x.D.Move(_dzJit, head + eye * 0.3f + Fx2Kit.Rnd(x) * 0.18f);
        }

        private void ReleaseV2()
        {
            var x = Fx.X2;
            var p = Pal;
            var D = X.D;
            _uChargeUntil = -1f;
            // The charge light fades over 0.1 s and its handle is dropped so it is not touched
            // again.
            x.L.Fade(_ltPaw, 0f, 0.1f); _ltPaw = -1;
            _uP0 = X.From;
            _uDur = Mathf.Max(0.1f, X.Travel);
            _uRelT = T;
            var head = D.HeadWorld + (X.A.ChestWorld - D.ChestWorld).normalized * 0.5f;
            _uP1 = X.Missed ? MissPoint + Vector3.up * 0.6f : X.Guarded ? DomePoint(_uP0, head) : head;

            var axis = _uP1 - _uP0;
            float dist = axis.magnitude;
            axis = dist > 0.0001f ? axis / dist : X.A.Forward;
            float span = Mathf.Max(0.06f, _uDur - 0.105f);
            // FrameV2 divides by this, so the signature light has the same 0 to 1 progress as ring
            // 0, which has no delay.
            _uSpan = span;
            for (int i = 0; i < 4; i++)
            {
                var c = (i & 1) == 0 ? Jam : p.Main;
                var ring = x.M.Ring(_uP0, axis, c, UnityEngine.Color.white, 0.14f, 0.14f, _uDur + 0.1f, 0.055f);
                ring.A0 = 0f;
                ring.Fade = 0.1f;
                Vector3 q0 = _uP0, q1 = _uP1;
                float d0 = i * 0.035f;
                ring.OnTick = (s, _) =>
                {
                    float k = (s.Age - d0) / span;
                    if (k >= 1f) { s.Kill(); return; }
                    float u = Mathf.Clamp01(k);
                    s.Pos = Vector3.Lerp(q0, q1, u);
                    // the dashed noise arc swells toward the head
                    s.R0 = s.R1 = Mathf.Lerp(0.14f, 0.52f, u);
                    s.A0 = k >= 0f ? 0.95f : 0f;
                };
            }

            // Divides by TacticalV2.Wb rather than FxScale.W as in v1; life is 0.9 of the travel
            // time.
            _sFlow.Speed = dist / _uDur / TacticalV2.Wb;
            _sFlow.Life = _uDur * 0.9f;
            // The signature light is given 0.2 s past the travel time; ImpactV2 fades it earlier.
            _ltSig = x.L.Add(_uP0, Jam, 0.4f, 1.1f, _uDur + 0.2f, 0.35f, null);
            // Five static bits kick off at the start along the path axis.
            x.P.Burst(_uP0, 5, _sStat, axis, 1.2f, 0.05f);
        }

        private void ImpactV2()
        {
            var x = Fx.X2;
            Ti = T;
            var p = OPal; var D = X.D;
            // The light fades over 0.08 s; FrameV2 stops moving it once Ti is set.
            x.L.Fade(_ltSig, 0f, 0.08f); _ltSig = -1;
            Vector3 at = _uRelT >= 0f ? _uP1 : D.HeadWorld;

            if (X.Missed)
            {
                // A miss reuses the head-static spec for its burst and returns before the glitch,
                // bulge and mark.
                x.P.Burst(at, 10, _sBrow, Vector3.up, 2f, 0.3f);
                var sh = x.M.Ring(at, Vector3.zero, Jam, UnityEngine.Color.white, 0.12f, 0.5f, 0.2f, 0.05f);
                sh.A0 = 0.5f;
                return;
            }

            float dm = X.Immune ? 0.5f : K;
            float fs = Mathf.Sqrt(dm);
            if (X.Immune) Fizzle(at);
            else
            {
                Fx2Kit.SparkShower(x, at, p.Core, Jam, N(10f), 5f, ToEye(at) - X.A.Forward, 1.6f);
                var sh = x.M.Ring(at, Vector3.zero, Jam, UnityEngine.Color.white, 0.15f, DOME_R * fs, 0.22f, 0.07f);
                sh.Fade = 0.65f;
                // The faint distortion ring appears only on hits with neither a crit nor a weak
                // accent.
                if (!X.Crit && !X.Weak)
                    x.D.Ring(at, 0.1f, 0.9f * fs, 0.012f, 0.24f, false); // a clean hit still reads — faint ring
                if (X.Crit) CritAccent(at, fs);
                if (X.Weak) WeakAccent(at, fs);
            }
            if (X.Guarded) Guard.Block(X, at);

            Vector3 head = D.HeadWorld;
            Vector3 eye = ToEye(head);

            // GLITCH BURST: fragments flicker off the head, tapering after 0.5 s, with
            // static around it for 0.45 s (0.25 s behind a guard) and a short
            // distortion bulge at the head.
            _uGlyphs = X.Guarded ? 3 : (X.Weak || X.Crit) ? 8 : 6;
            // Setting the glitch clock here makes FrameV2 call GlitchV2 from the next frame on.
            _uGlitchT = T;
            _uBrowUntil = T + (X.Guarded ? 0.25f : 0.45f);
            // The bulge holds 0.5 s, or 0.3 s behind a guard, and the head light outlasts it by
            // 0.15 s.
            float hold = X.Guarded ? 0.3f : 0.5f;
            // _dzJit keeps the bulge handle for GlitchV2's jitter.
            _dzJit = x.D.Bulge(head + eye * 0.3f, 0.4f, 0.012f, hold);
            x.L.Add(head + eye * 0.6f, Jam, 0.65f * fs, 1.3f, hold + 0.15f, 0.9f, D.Motion);

            // a corner mark flickers out in place — no converge, no slide
            float cs = Mathf.Max(DOME_R, fs);
            // cs floors fs at DOME_R, so the bracket never starts smaller than 1.45 × DOME_R.
            var frag = P2Spec.Make(Spr2.Bracket, FxBlend.Add, Alpha(Jam, 0.7f), Clear(Jam), 1.45f * cs, 1.2f * cs, 0.3f, 0f);
            // No life jitter, so every bracket gets the same lifetime.
            frag.LifeJit = 0f;
            frag.Flicker = 0.6f;
            frag.Hot = 0.3f;
            x.P.Emit(head + eye * 0.5f, Vector3.zero, in frag);

            // the mark above the eyes
            var up = Vector3.up * 0.95f + X.A.Forward * 0.45f;
            // Same size rule and shake as the v1 mark, drawn through Fx.X2's sigil with its own
            // random source.
            var s2 = x.M.Sigil(head + up, Spr2.Cross, Jam, 0.48f * Mathf.Max(0.8f, fs), 0.72f, false);
            s2.A0 = 0.95f;
            s2.Fade = 0.35f;
            s2.OnTick = (s, _) =>
            {
                bool shake = s.Age < 0.22f;
                s.Pos = D.HeadWorld + up + (shake ? new Vector3(x.S(), x.S(), x.S()) * 0.08f : Vector3.zero);
                s.A0 = shake && x.R() < 0.3f ? 0.2f : 0.95f;
            };

            Aberration(0.18f, 0.12f);
            Lit(Jam, 0.16f * dm, 0.3f);
        }
    }
}
