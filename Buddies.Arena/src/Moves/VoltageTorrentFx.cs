/*
 * Draws a two-handed lightning beam move across the calls it receives: OnCharge, OnRelease and
 * OnImpact, with Frame ticking in between. Begin picks one of two drawing paths. When Fx.V2 is
 * set, BeginV2 raises V2Show and each phase is routed to a V2 method that draws through Fx.X2.
 * Otherwise the Fx.M and Fx.P path in the upper methods is used. Both paths share the same timing
 * fields, which start at -1 and gate Frame's charge arcs, hold pour and crawl. They also share
 * _to, the beam end fixed at release and reused by the impact bursts.
 */
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves
{
    /// <summary>
    ///  A TORRENT — a beam welded from the attacker's hands to the foe, held for the travel time, with
    ///  sparks poured at the contact point and arcs crawling over the target after the hit.
    /// </summary>
    internal sealed class VoltageTorrentFx : BespokeFx
    {
        /// <summary>
        /// Timestamps on the effect clock T. At -1 a phase has not started, so the matching T &lt;
        /// x or _relT &gt;= 0 test in Frame stays false until that phase sets it.
        /// </summary>
        float _chargeUntil = -1f, _relT = -1f, _endT = -1f, _crawlUntil = -1f;
        /// <summary>
        /// Handle of the light that ReleaseV2 places at the aim point, kept so that ImpactV2 can
        /// fade it early when the target is immune.
        /// </summary>
        int _uLt = -1;
        /// <summary>
        /// Each cadence has its own accumulator, so the arc, spark, flicker and crawl timers never
        /// share or steal time from one another.
        /// </summary>
        float _accArc, _accSpark, _accFlick, _accCrawl;
        /// <summary>
        /// Beam end point, set at release, or at impact if no release came, and read by the pour
        /// and by every impact burst.
        /// </summary>
        Vector3 _to;
        /// <summary>
        /// Pour spec built in OnCharge and consumed by Stream during the hold.
        /// </summary>
        PSpec _spark;
        /// <summary>
        /// Set only by BeginV2. Once it is true, each phase skips the upper path, even when Fx.X2
        /// is null and nothing is drawn at all.
        /// </summary>
        bool V2Show;
        /// <summary>
        /// Running count of poured sparks in FrameV2, used to pick which spec each spark gets.
        /// </summary>
        int _uPourN;

        public override float Linger => 0.5f;

        public override void Begin()
        {
            // Fx.V2 is read only here, and later phases test V2Show instead.
            if (Fx.V2) BeginV2();
        }

        //  CHARGE — a commit, not a build-up. Arcs the few frames between the act and the mesh.
        public override void OnCharge()
        {
            if (V2Show)
            {
                if (Fx.X2 != null) ChargeV2();
                return;
            }
            Pal pal = Pal; FighterView A = X.A;
            Vector3 pw = Paws(A);
            FxShape orb = OnPaws(Fx.M.Orb(pw, pal.Main, pal.Core,
                    0.05f, 0.30f, 0.32f, FxBlend.Add, 1.5f, 0.8f), Vector3.zero);
            orb.GrowEase = Grow.OutQuad;
            orb.Fade = 0.12f;
            PSpec streak = PSpec.Make(Spr.Streak, FxBlend.Add, pal.Core, Clear(pal.Main),
                                        0.12f, 0.05f, 0.30f, 1f);
            streak.Stretch = 0.04f; streak.Hot = 0.8f;
            // Sixteen streaks home onto A.Motion, seeded with the paw point's offset from that
            // transform's position.
            Fx.P.Homing(pw, 16, in streak, A.Motion, pw - A.Motion.position, 10f, 0.9f);
            // The hold's pour spec is made here, so the Stream in Frame depends on OnCharge having
            // run first.
            _spark = PSpec.Make(Spr.Streak, FxBlend.Add, pal.Core, pal.Main * 0.8f,
                                        0.10f, 0.04f, 0.30f, 6f);
            _spark.Stretch = 0.045f; _spark.Hot = 0.8f;
            _spark.Drag = 2.2f; _spark.Gravity = 6f; _spark.SpeedJit = 0.5f;
            // Opens a 0.27 s window in which Frame snaps small bolts at the hands.
            _chargeUntil = T + 0.27f;
        }

        //  The hold: a weld, a crawl, a path. Sparks pour at the weld once the aim has settled.
        protected override void Frame(float dt)
        {
            if (V2Show)
            {
                if (Fx.X2 != null) FrameV2(dt);
                return;
            }
            Pal pal = Pal;
            FighterView A = X.A;
            // During the charge window, one bolt every 0.05 s runs from a point 0.45 away in a
            // random direction into a randomly picked hand.
            if (T < _chargeUntil && Every(ref _accArc, 0.05f, dt))
            {
                Vector3 src = Fx.R() < 0.5f ? A.HandWorld(true) : A.HandWorld(false);
                Vector3 jit = new Vector3(Fx.S(), Fx.S(), Fx.S());
                // A near-zero jitter vector cannot be normalized, so it falls back to straight up.
                if (jit.sqrMagnitude < 1e-4f) jit = Vector3.up;
                jit.Normalize();
                Fx.M.Bolt(src + jit * 0.45f, src, pal.Main, pal.Core, 0.035f, 0.07f, 0, 0.5f, 0.03f);
            }

            //  THE HOLD
            if (_relT >= 0f && T < _endT)
            {
                if (Every(ref _accFlick, 0.12f, dt)) Aberration(0.10f);
                // Sparks begin 0.07 s after release, just before the beam's 0.08 s growth
                // finishes. They pour at 80 per second, or 50 on a guard, and not at all for an
                // immune target or a miss.
                if (T - _relT > 0.07f && !X.Immune && !X.Missed)
                    Stream(ref _accSpark, X.Guarded ? 50f : 80f, dt, _to, in _spark,
                           -A.Forward + Vector3.up * 0.6f, 1.5f, 0.1f);
            }

            //  THE CRAWL
            if (T < _crawlUntil && Every(ref _accCrawl, 0.06f, dt))
                Fx.Arcs(X.D.CenterWorld + new Vector3(Fx.S() * 0.5f, Fx.S() * 0.7f, Fx.S() * 0.5f), pal, 1, 0.6f, 0.1f);
        }

        public override void OnRelease()
        {
            if (V2Show)
            {
                if (Fx.X2 != null) ReleaseV2();
                return;
            }
            _chargeUntil = -1f;
            Pal pal = Pal;
            FighterView A = X.A;
            // The 0.1 s floor keeps very short travel visible. Travel 0.05 gives dur 0.1 and _endT
            // = T + 0.2, while Travel 0.4 gives _endT = T + 0.5.
            float dur = Mathf.Max(0.1f, X.Travel);
            _relT = T; _endT = T + dur + 0.1f;
            Vector3 barrel = Paws(A);
            // A miss aims past the miss point, scaled by 2.2, so the beam overshoots instead of
            // stopping short.
            _to = X.Missed ? Past(barrel, MissPoint, 2.2f) : Aim(barrel);
            // The lambdas below capture this local, so the beam end stays where release put it for
            // the shapes' whole lives.
            Vector3 to = _to;

            //  THE WELD + the bolts at the barrel pose.
            FxShape arc = Fx.M.Beam(barrel, barrel, pal.Main, pal.Core, 0.30f, dur + 0.14f);
            arc.Fade = 0.25f;
            // Each tick re-anchors the beam at the midpoint of the hands, so it follows the
            // attacker's pose. The far end grows toward the target over the first 0.08 s of age,
            // reaching halfway at age 0.04. The width wobbles by 0.045 either side of 0.30 times
            // DOME_R.
            arc.OnTick = (s, k) =>
            {
                Vector3 mid = (A.HandWorld(true) + A.HandWorld(false)) * 0.5f;
                s.A = mid; s.B = Vector3.Lerp(mid, to, Mathf.Clamp01(s.Age / 0.08f));
                s.Width = 0.30f * (DOME_R + 0.15f * Mathf.Sin(s.Age * 60f));
            };
            // Even i draws from HandWorld(true) and odd i from the other hand. i % 3 picks the
            // colour and a width of 0.05, 0.075 or 0.10. Each lifetime is 0.012 s shorter than the
            // last, so i = 5 lives dur + 0.04 and the bolts die out one by one.
            for (int i = 0; i < 6; i++)
            {
                bool near = (i & 1) == 0;
                FxShape bolt = Fx.M.Bolt(barrel, barrel, i % 3 == 0 ? pal.Core : pal.Main, Color.white,
                            0.05f + 0.025f * (i % 3), dur + 0.1f - 0.012f * i, 1 + i % 2, 0.32f + 0.04f * i, 0.04f);
                // A random offset times 0.35 fans the bolt ends around the target instead of
                // landing them all on one point.
                bolt.FollowOffset = new Vector3(Fx.S(), Fx.S(), Fx.S()) * 0.35f;
                bolt.OnTick = (s, k) =>
                {
                    Vector3 src = A.HandWorld(near);
                    s.A = src;
                    s.B = Vector3.Lerp(src, to + s.FollowOffset, Mathf.Clamp01(s.Age / 0.08f));
                };
            }
            Fx.ImpactStar(barrel, pal.Core, 0.8f, 0.10f);
            Lit(pal.Core, 0.20f, dur + 0.1f);
        }

        public override void OnImpact()
        {
            if (V2Show)
            {
                if (Fx.X2 != null) ImpactV2();
                else Ti = T;
                return;
            }
            Ti = T;
            Pal pal = OPal;
            // When an impact arrives with no release, the end point is aimed from X.From and the
            // hold gets only a 0.1 s tail.
            if (_relT < 0f) { _to = Aim(X.From); _endT = T + 0.1f; }
            Vector3 at = _to;
            // A miss gets just a small spark and arc burst at the miss point, with no crawl, light
            // or ring.
            if (X.Missed)
            {
                Vector3 p = MissPoint;
                Fx.Sparks(p, pal.Core, 10, 4f, Vector3.up, 1.4f, 0.08f, 0.3f);
                Fx.Arcs(p, pal, 2, 0.6f, 0.12f, 0.04f);
                return;
            }
            if (X.Immune)
            {
                Fizzle(at);
                // Cutting _endT to 0.05 s ends the hold's pour and flicker almost at once.
                _endT = T + 0.05f;
                return;
            }

            //  THE CHORD — the weld's end.
            float power = K, sk = Sk;
            Vector3 toEye = ToEye(at);
            // Sparks fly along the eye direction minus the attacker's forward, so they spray
            // toward the viewer and away from the attacker.
            Fx.Sparks(at, pal.Core, N(26), 8f, toEye - X.A.Forward, 1.8f, 0.12f, 0.36f);
            Fx.Shock(at, pal.Main, 1.3f * sk, 0.26f, false, 0.15f);
            // A smaller white shock lands 0.05 s after the first, layered over it.
            After(0.05f, () =>
            {
                Fx.Shock(at, Color.white, 0.9f * sk, 0.20f, false, 0.1f);
            });
            FxShape glyph = Fx.M.Glyph(at, Spr.Soft, Color.white, 0.9f * sk, 0.10f);
            glyph.R1 = 1.6f * sk;
            glyph.Fade = 0.7f;
            Fx.Arcs(at, pal, N(5), 1.0f * sk, 0.2f, 0.055f);

            //  STANDING IN IT?
            if (!X.Guarded)
            {
                Fx.Shock(X.D.FeetWorld, pal.Main, 1.8f * sk, 0.36f, true, 0.20f);
                // Only an unguarded hit gets the ground shock and 0.45 s of arcs crawling over the
                // defender.
                _crawlUntil = T + 0.45f;
            }

            //  THE VERDICTS
            if (X.Crit) CritAccent(at, sk);
            if (X.Weak)
            {
                WeakAccent(at, sk);
                // This runs after the guard test, so a weak hit sets a 0.70 s crawl even when
                // guarded.
                _crawlUntil = T + 0.70f;
                Vector3 head = X.D.CenterWorld, feet = X.D.FeetWorld;
                // Three bolts run from the defender's centre to ground points offset by
                // Round(toEye, a) times 1.3, with a stepping 1.2, 3.3 and 5.4.
                for (int i = 0; i < 3; i++)
                    Fx.M.Bolt(head, feet + Round(toEye, 1.2f + i * 2.1f) * 1.3f,
                              pal.Main, pal.Core, 0.07f, 0.22f, 1, 0.35f, 0.04f);
            }

            if (X.Guarded) Guard.Block(X, at);
            // Light strength scales with K, giving 0.36 times K for 0.45 s.
            Lit(pal.Core, 0.36f * power, 0.45f);
            RingPulse();
        }

        // ════════════════════════════════ V2 ══ every line through Fx2 ══════════════
        P2Spec _ustreak, _upour, _ubounce;

        /// <summary>
        /// The specs are built once and serve the whole V2 show. _upour dies on the floor, while
        /// _ubounce starts from _upour's settings and changes the sprite, start size 0.12, life
        /// 0.90, lower drag, heavier gravity and a 0.42 floor bounce.
        /// </summary>
        void BeginV2()
        {
            V2Show = true;
            Pal pal = Pal;
            _ustreak = P2Spec.Make(Spr2.Spark, FxBlend.Add, pal.Core, Clear(pal.Main),
                                        0.12f, 0.05f, 0.30f, 1f);                 // the HOMING spec in the whirl
            _ustreak.Stretch = 0.04f; _ustreak.Hot = 0.8f;
            _upour = P2Spec.Make(Spr2.Spark, FxBlend.Add, pal.Core, Alpha(pal.Main, 0.8f),
                                        0.10f, 0.04f, 0.30f, 6f);
            _upour.Stretch = 0.045f; _upour.Hot = DOME_R;
            _upour.Drag = 2.2f; _upour.Gravity = 6f; _upour.SpeedJit = 0.5f;
            _upour.Floor = FloorHit.Die;
            _ubounce = _upour; _ubounce.Sprite = Spr2.SparkFat; _ubounce.Size0 = 0.12f; _ubounce.Life = 0.90f;
            _ubounce.Drag = 1.3f; _ubounce.Gravity = 8.5f; _ubounce.Floor = FloorHit.Bounce; _ubounce.Bounce = 0.42f;
        }

        void ChargeV2()
        {
            Fx2 host = Fx.X2; Pal pal = Pal; FighterView A = X.A;
            Vector3 pw = Paws(A);
            int ramp = Fx2Kit.RampOf(pal);
            // The orb rides the paws through BasicHeavyV2.OnPaws, eases out from a 0.05 radius,
            // and comes with a light that follows A.Motion.
            Fx2Shape o = BasicHeavyV2.OnPaws(host.M.Globe(pw, 0.30f, pal.Main, pal.Core, 0.32f, GlobeStyle.Orb, ramp), A, Vector3.zero);
            o.R0 = 0.05f; o.GrowTime = -1f; o.GrowEase = Grow.OutQuad; o.Fade = 0.12f;
            host.P.Homing(pw, 16, in _ustreak, A.Motion, pw - A.Motion.position, 10f, 0.9f);
            Fx2Kit.LightAt(host, pw, Fx2Kit.Mix(pal.Main, Color.white, 0.4f), 0.6f, 1.5f, 0.32f, DOME_R, A.Motion);
            _chargeUntil = T + 0.27f;
        }

        void FrameV2(float dt)
        {
            Fx2 host = Fx.X2; Pal pal = Pal; FighterView A = X.A;
            if (T < _chargeUntil && Every(ref _accArc, 0.05f, dt))
            {
                Vector3 src = host.R() < 0.5f ? A.HandWorld(true) : A.HandWorld(false);
                host.M.Arc(src + Fx2Kit.Rnd(host) * 0.45f, src, pal.Main, 0.035f, 0.07f);
            }
            if (_relT >= 0f && T < _endT)
            {
                if (Every(ref _accFlick, 0.12f, dt)) Aberration(0.10f);
                if (T - _relT > 0.07f && !X.Immune && !X.Missed)
                {
                    // The pour is summed by hand here: the rate is scaled by host.Density and
                    // FxScale.Count, whole sparks are spawned, and the fraction carries over. At
                    // 80 per second, dt 0.016 and both scales 1, the sum rises by 1.28 a frame.
                    // That spawns one spark and leaves 0.28, then 0.56 and 0.84, and two sparks
                    // come on the fourth frame.
                    _accSpark += (X.Guarded ? 50f : 80f) * dt * host.Density * FxScale.Count;
                    int k = (int)_accSpark;
                    if (k > 0)
                    {
                        _accSpark -= k;
                        // The cap comes after the subtraction, so a long frame drops its surplus:
                        // dt 0.2 at 80 per second gives 16, spawns 6 and discards 10.
                        if (k > 6) k = 6;
                        Vector3 spd = -A.Forward + Vector3.up * 0.6f;
                        for (int i = 0; i < k; i++)
                            host.P.Burst(_to, 1, (_uPourN++ & 3) == 0 ? _ubounce : _upour, spd, 1.5f, 0.1f);
                    }
                }
            }
            if (T < _crawlUntil && Every(ref _accCrawl, 0.06f, dt))
                BasicHeavyV2.Crawl(host, X.D, Fx2Kit.Mix(pal.Main, Color.white, 0.25f));
        }

        void ReleaseV2()
        {
            _chargeUntil = -1f;
            Fx2 host = Fx.X2; Pal pal = Pal; FighterView A = X.A;
            float dur = Mathf.Max(0.1f, X.Travel);
            _relT = T; _endT = T + dur + 0.1f;
            Vector3 barrel = Paws(A);
            _to = X.Missed ? Past(barrel, MissPoint, 2.2f) : Aim(barrel);
            Vector3 to = _to;
            // Unlike the upper path, the beam passes white as its first colour and the palette's
            // main as its second.
            Fx2Shape arc = host.M.Beam(barrel, barrel, Color.white, pal.Main, 0.30f, dur + 0.14f);
            arc.Fade = 0.25f;
            arc.OnTick = (s, k) =>
            {
                Vector3 mid = (A.HandWorld(true) + A.HandWorld(false)) * 0.5f;
                s.A = mid; s.B = Vector3.Lerp(mid, to, Mathf.Clamp01(s.Age / 0.08f));
                s.Width = 0.30f * (DOME_R + 0.15f * Mathf.Sin(s.Age * 60f));
            };
            for (int i = 0; i < 6; i++)
            {
                bool near = (i & 1) == 0;
                // A per-iteration jitter captured by the lambda takes the place of FollowOffset in
                // the upper path.
                Vector3 jit = new Vector3(host.S(), host.S(), host.S()) * 0.35f;
                host.M.Bolt(barrel, barrel, Color.white, i % 3 == 0 ? pal.Core : pal.Main,
                            0.05f + 0.025f * (i % 3), dur + 0.1f - 0.012f * i, 1 + i % 2, 0.32f + 0.04f * i, 0.04f)
                    .OnTick = (s, k) =>
                    {
                        Vector3 src = A.HandWorld(near);
                        s.A = src;
                        s.B = Vector3.Lerp(src, to + jit, Mathf.Clamp01(s.Age / 0.08f));
                    };
            }
            Fx2Kit.Glint(host, barrel, pal.Core, 0.55f);
            // The held light sits at the aim point for the whole hold; a second one rides the hands.
            _uLt = host.L.Add(to, Fx2Kit.Mix(pal.Main, Color.white, 0.45f), 1.0f, 2.4f, dur + 0.12f, DOME_R, null);
            host.L.Add(barrel, Fx2Kit.Mix(pal.Main, Color.white, 0.3f), 0.55f, 1.6f, dur + 0.1f, 0.7f, A.Motion);
            Lit(pal.Core, 0.12f, dur + 0.1f);                // the weld's end will light it harder on landing
        }

        void ImpactV2()
        {
            Fx2 host = Fx.X2;
            Ti = T;
            Pal pal = OPal;
            if (_relT < 0f) { _to = Aim(X.From); _endT = T + 0.1f; }
            Vector3 at = _to;

            if (X.Missed)
            {
                Vector3 p = MissPoint;
                Fx2Kit.SparkShower(host, p, pal.Core, pal.Main, 10, 4f, Vector3.up, 1.4f);
                Fx2Kit.ArcsV2(host, p, pal, 2, 0.6f, 0.12f, 0.04f);
                return;
            }
            if (X.Immune)
            {
                Fizzle(at);
                _endT = T + 0.05f;
                host.L.Fade(_uLt, 0f, 0.05f);               // the held light stops being a lie
                _uLt = -1;
                return;
            }

            float power = K, sk = Sk;
            Vector3 toEye = ToEye(at);
            // The delayed light below captures d. The flash light that follows caps its first
            // value at 1.8, so sk 2 gives 2.5, which is clipped to 1.8.
            FighterView d = X.D;
            // THE ONE BRIGHT THING AT THE PROP — an omni light AS the flash.
            Fx2Kit.LightAt(host, at, Fx2Kit.Mix(pal.Main, Color.white, 0.5f), Mathf.Min(1.8f, 1.25f * sk), 2.4f * sk,
                           0.32f, DOME_R, null, false);
            Fx2Kit.SparkShower(host, at, pal.Core, pal.Main, N(26), 8f, toEye - X.A.Forward, 1.8f);
            BasicHeavyV2.Star(host, at, Fx2Kit.Mix(pal.Core, Color.white, 0.3f), 1.20f * sk);
            BasicHeavyV2.Shock(host, at, pal.Main, Color.white, 0.15f, 1.30f * sk, 0.26f, false, 0.12f, 0.03f);
            // Delayed callbacks read Fx.X2 again and do nothing if it is null by the time they
            // fire.
            After(0.05f, () =>
            {
                Fx2 h = Fx.X2;
                if (h != null) BasicHeavyV2.Shock(h, at, Color.white, BasicHeavyV2.Ion,
                               0.10f, 0.9f * sk, 0.20f, false, 0.10f);
            });
            P2Spec glow = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, Clear(pal.Core),
                                      0.9f * sk, 1.6f * sk, 0.10f, 0f);
            // A single glow particle stands in for the upper path's glyph, and LifeJit 0 removes
            // its lifetime variation.
            glow.Hot = 1f; glow.LifeJit = 0f;
            host.P.Emit(at, Vector3.zero, in glow);
            Fx2Kit.ArcsV2(host, at, pal, N(5), 1.0f * sk, 0.2f, 0.055f);
            if (!X.Guarded)
            {
                Vector3 ground = d.FeetWorld;
                BasicHeavyV2.Shock(host, ground, pal.Main, BasicHeavyV2.Ion, 0.2f, 1.8f * sk, 0.36f, true, 0.12f, 0f);
                _crawlUntil = T + 0.45f;
                // Scorch and crack decals at the defender's feet appear only on unguarded hits.
                host.M.Decal(ground, DecalKind.Scorch, new Color(0.12f, 0.1f, 0.09f, 0.6f), pal.Deep,
                             0.8f * sk, 2.0f, 0.15f, 0.8f);
                host.M.Decal(ground, DecalKind.Cracks, new Color(0.08f, 0.08f, 0.1f, DOME_R), BasicHeavyV2.Ion,
                             1.0f * sk, 2.2f, 0.15f, 1.3f);
                // THEN the light: a hot spot where she's standing.
                Color lc = Fx2Kit.Mix(pal.Main, Color.white, 0.35f);
                // A weak hit gives the delayed light a value of 0.6 instead of 0.4.
                float ll = X.Weak ? 0.6f : 0.4f;
                // The light comes 0.1 s later on the defender's centre and follows d.Motion, and
                // it is skipped if that is null.
                After(0.1f, () =>
                {
                    Fx2 h = Fx.X2;
                    if (h != null && d.Motion != null)
                        Fx2Kit.LightAt(h, d.CenterWorld, lc, 0.5f, 1.4f, ll, DOME_R, d.Motion, true);
                });
            }

            if (X.Crit) CritAccent(at, sk);
            if (X.Weak)
            {
                WeakAccent(at, sk);
                _crawlUntil = T + 0.70f;
                Vector3 head = d.CenterWorld, feet = d.FeetWorld;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 pt = feet + Round(toEye, 1.2f + i * 2.1f) * 1.3f;
                    // Each of the three weak-hit points also gets a crack mark and six sparks.
                    host.M.Bolt(head, pt, Color.white, pal.Main, 0.07f, 0.22f, 2, 0.35f, 0.04f);
                    // EACH COPY LEAVES A MARK, not only a bolt.
                    Fx2Kit.FloorMark(host, pt, DecalKind.Cracks, new Color(0.1f, 0.1f, 0.12f, DOME_R),
                                     BasicHeavyV2.Ion, 0.35f, 1.4f, 0.10f, 0.9f);
                    Fx2Kit.SparkShower(host, pt, pal.Core, pal.Main, 6, 4f, Vector3.up, 1.3f);
                }
            }

            if (X.Guarded) Guard.Block(X, at);
            // This path lights at 0.2 times K, against 0.36 times K in the upper path.
            Lit(pal.Core, 0.2f * power, 0.45f);
            RingPulse();
        }
    }
}
