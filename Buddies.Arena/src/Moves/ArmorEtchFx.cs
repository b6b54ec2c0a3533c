/*
 * Draws an acid-spray attack effect in one of two rendering lanes, chosen once in Begin by setting
 * _v2. The charge, per-frame, release and impact hooks each branch on that flag. On the v2 branch
 * they call their V2 counterparts, or do nothing when Fx.X2 is null. Release records the start
 * point, target and travel time that the per-frame spray and the impact both read. Per-frame
 * emission is gated by "until" timestamps that start at -1 and are set by the earlier hooks, so
 * the hooks must run in the order charge, frame, release, impact.
 */
using UnityEngine;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;

namespace Buddies.Arena.Moves
{
    // ARMOR ETCH: a gobbet of acid, iridescent and eye-watering, arcs from the
    // paws and paints the FOE'S steel with it: strong gear dissolving before
    // their eyes, paired with a sharp def-down marker.
    //
    // v2: the same script on the CPU-particle lane. The spray is lobbed goo
    // globs on the same y = v·t − ½G·t² arc as the v1 drops; every third glob
    // falls short around the foe's feet and splashes there on impact. Globs in
    // flight shed drips along their arc, standing in for v1's stretched drops.
    internal sealed class ArmorEtchFx : BespokeFx
    {
        /// <summary>
        /// Gravity used in the spray arc. The launch velocity formula adds 9·rem upward, which is
        /// exactly ½·G·rem, so a particle under this gravity reaches its landing point when rem
        /// runs out.
        /// </summary>
        private const float G = 18f;
        /// <summary>
        /// The -1 defaults keep every Frame window closed until OnCharge or OnRelease sets it.
        /// _relT also tells OnImpact whether release ever ran.
        /// </summary>
        private float _chargeUntil = -1f, _relT = -1f;
        private float _sprayUntil = -1f, _dripUntil = -1f;
        private float _accBub, _accSpray, _accDrip, _accMist;
        private Vector3 _p0, _p1;
        private float _dur;
        private PSpec _bub, _drop, _drip, _mist;

        // ---------------- v2 (runtime CPU-particle lane) ----------------
        private const int GLOBS = 24;          // sprayed goo drops tracked for their trails
        /// <summary>
        /// Only the first 10 short globs have their landing points kept for the impact splashes.
        /// </summary>
        private const int LANDS = 10;          // landing points that splash on impact
        private bool _v2;
        private float _uChargeUntil = -1f, _uRelT = -1f;
        private float _uSprayUntil = -1f, _uDripUntil = -1f;
        private float _uDur;
        private float _aBub, _aSpray, _aMist, _aTrail, _aDrip;
        /// <summary>
        /// _uSprayN counts every glob sprayed and picks out every third one as short. _uGlobN and
        /// _uLandN fill the tracking arrays. _uTrailN walks the recorded globs round-robin.
        /// </summary>
        private int _uSprayN, _uGlobN, _uTrailN, _uLandN;
        private Vector3 _uP0, _uP1;
        private P2Spec _sBub, _sGlob, _sDrip, _sMist, _sSplat;
        private Vector3[] _gA, _gV, _gLand;
        private float[] _gT, _gL;
        /// <summary>
        /// Index of the paw light added in ChargeV2; it is reset to -1 after ReleaseV2 fades it.
        /// </summary>
        private int _ltPaw = -1;

        public override float Linger => 0.55f;

        public override void OnCharge()
        {
            // With the v2 flag set but Fx.X2 null, the charge is skipped entirely rather than
            // drawn through v1.
            if (_v2) { if (Fx.X2 != null) ChargeV2(); return; }
            var p = Pal;
            var orb = OnPaw(Fx.M.Orb(X.From, p.Main, p.Core, 0.05f, 0.22f, 0.44f, FxBlend.Add, 1.3f, 0.6f), true);
            orb.Fade = 0.15f; orb.GrowEase = Grow.OutBack;
            _bub = PSpec.Make(Spr.Bubble, FxBlend.Add, p.Main, Clear(p.Main), 0.08f, 0.16f, 0.45f, 0.5f);
            _bub.Gravity = -1.2f; _bub.Drag = 1.5f;
            _drop = PSpec.Make(Spr.Drop, FxBlend.Glow, p.Main, p.Deep, 0.14f, 0.1f, 1f, 0f);
            _drop.Drag = 0; _drop.Stretch = 0.02f; _drop.LifeJit = 0; _drop.SpeedJit = 0;
            // Set to the same value as G, and the launch velocity below is divided by the same
            // FxScale.W, so the landing-point calculation still holds after scaling.
            _drop.Gravity = 18f / FxScale.W;                              // falling in the acid's own mass
            _drip = PSpec.Make(Spr.Drop, FxBlend.Glow, p.Main, Clear(p.Deep), 0.1f, 0.07f, 0.5f, 0.1f);
            _drip.Gravity = 9f; _drip.Stretch = 0.02f; _drip.Drag = 0.5f;
            _mist = PSpec.Make(Spr.Soft, FxBlend.Add, Alpha(p.Main, 0.3f), Clear(p.Main), 0.2f, 0.45f, 0.35f, 2f);
            _mist.Drag = 1.5f;
            // Opens the 0.4 window during which Frame streams bubbles from the paw.
            _chargeUntil = T + 0.4f;
        }

        protected override void Frame(float dt)
        {
            if (_v2) { if (Fx.X2 != null) FrameV2(dt); return; }
            // Accumulator streaming: the rate times dt is added to _accBub, and the whole-number
            // part decides how many particles come out.
            if (T < _chargeUntil) Stream(ref _accBub, 30f, dt, X.A.HandWorld(true), in _bub, Vector3.up, 1.5f, 0.1f);
            if (T < _sprayUntil)
            {
                // At 216 per second and dt = 1/60, this adds 3.6. Three drops are emitted and 0.6
                // carries over to the next frame.
                _accSpray += 216 * dt;
                int n = (int)_accSpray; _accSpray -= n;
                Vector3 h = X.A.HandWorld(true);
                for (int i = 0; i < n; i++)
                {
                    // rem is the time left until _relT + _dur, with a small jitter, floored at
                    // 0.08. Drops fired later in the 0.13 spray window therefore fly faster and
                    // still arrive together.
                    float rem = Mathf.Max(0.08f, _relT + _dur - T + Fx.S() * 0.05f);
                    Vector3 land = _p1 + new Vector3(Fx.S(), Fx.S() * 0.7f, Fx.S()) * 0.45f;
                    // Worked example: h at the origin, land at (2, 0, 0), rem = 0.5. This gives v0
                    // = (4, 4.5, 0). At t = 0.5, the height is 4.5·0.5 − 9·0.25 = 0 and x is 2.
                    Vector3 v0 = (land - h) / rem + Vector3.up * (9f * rem);      // lands exactly on its mark
                    // Life runs just past the arrival time so each drop disappears right after
                    // landing.
                    var s = _drop; s.Life = rem + 0.06f;
                    Fx.P.Emit(h, v0 / FxScale.W, in s);
                }
                // Mist is pushed along the line from the paw toward the target point.
                Stream(ref _accMist, 45f, dt, h, in _mist, _p1 - h, 0.25f, 0.05f);
            }
            // Drips run down the foe from just above its center until _dripUntil, which OnImpact
            // opens for 0.55 when the hit is not guarded.
            if (T < _dripUntil) Stream(ref _accDrip, 22f, dt, X.D.CenterWorld + Vector3.up * 0.3f, in _drip, Vector3.down, 0.3f, 0.45f);
        }

        public override void OnRelease()
        {
            if (_v2) { if (Fx.X2 != null) ReleaseV2(); return; }
            _chargeUntil = -1f;
            // Start point, travel time and release stamp are saved here because every spray drop
            // in Frame recomputes its remaining flight from them.
            _p0 = X.From;
            // The travel time is floored at 0.1 so rem never starts from zero.
            _dur = Mathf.Max(0.1f, X.Travel);
            _relT = T;
            // On a miss the spray aims at a point 0.15 above the miss ground instead of at the
            // foe.
            _p1 = X.Missed ? MissGround + Vector3.up * 0.15f : Aim(_p0);
            // The spray lasts 0.13 after release.
            _sprayUntil = T + 0.13f;
            Fx.P.Burst(_p0, 6, in _bub, _p1 - _p0, 0.6f, 0.05f);
        }

        public override void OnImpact()
        {
            // Without Fx.X2, the v2 branch still assigns Ti, so the same state is set even though
            // nothing is drawn.
            if (_v2) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            var p = OPal; var d = X.D;
            // Where the spray actually fell: the burst lands here with its etch
            // or its fizzle.
            Vector3 landed = _relT >= 0f ? _p1 : X.HitPoint;
            if (X.Missed)
            {
                // Misses leave only a floor decal, bubbles and smoke, then return before any
                // status marker.
                Fx.M.Decal(landed, p.Main, p.Deep, 0.3f, 0.8f, 1.2f, FxBlend.Glow, 0f, 0f, DOME_R).A0 = 0.6f;
                Fx.P.Burst(landed, 8, in _bub, Vector3.up, 1.5f, 0.3f);
                Fx.Smoke(landed, new Color(0.45f, 0.62f, 0.25f), 3, 0.6f, 1f);
                return;
            }
            // Immune hits use k = 0.5 in place of K. sk = √k softens the size scaling: k = 0.5
            // gives sk ≈ 0.71.
            float k = X.Immune ? 0.5f : K, sk = Mathf.Sqrt(k);
            if (X.Immune) Fizzle(landed);
            else
            {
                var sp = _drip; sp.Speed = 3f; sp.Up = 1.2f; sp.Life = 0.55f;
                Fx.P.Burst(landed, N(12), in sp, Vector3.up + (X.A.ChestWorld - landed).normalized * 0.3f, 1.2f, 0.1f);
                Fx.P.Burst(landed, N(14), in _bub, Vector3.up, 2f, 0.4f);
                if (X.Crit) CritAccent(landed, sk);
                // Weak hits add a third, larger bubble burst from the foe's center on top of the
                // accent.
                if (X.Weak) { WeakAccent(landed, sk); Fx.P.Burst(d.CenterWorld, 16, in _bub, Vector3.up, 2f, 0.6f); }
            }
            if (X.Guarded) Guard.Block(X, landed);
            // Guarded hits put the smoke at the landing point; other hits put it at the foe's
            // center, lifted 0.4.
            Fx.Smoke((X.Guarded ? landed : d.CenterWorld) + Vector3.up * 0.4f, new Color(0.45f, 0.62f, 0.25f), N(5), 0.8f, 1.2f);
            if (!X.Guarded)
            {
                // Guarded hits skip the drip window and the stain decal under the foe.
                _dripUntil = T + 0.55f;      // the stain keeps drinking the armour, a little longer
                var m = Fx.M.Decal(d.FeetWorld, p.Main, p.Deep, 0.3f, 1.1f * sk, 1.6f, FxBlend.Glow, 0f, 0f, DOME_R);
                m.A0 = 0.65f;
                m.Mat.SetVector("_Scroll", new Vector4(0.2f, 0.3f, 0f, 0f));
            }
            Vector3 away = X.A.ChestWorld - d.ChestWorld; away.y = 0;
            // When the two chests are horizontally aligned (squared length at or below 1e-6),
            // normalizing would fail, so the attacker's reverse facing is used instead.
            away = away.sqrMagnitude > 1e-6f ? away.normalized : -X.A.Forward;
            // The marker floats 0.25 above the foe's head and 1 unit toward the attacker.
            Vector3 sp2 = d.HeadWorld + Vector3.up * 0.25f + away * 1f;
            var sc = Color.Lerp(ArenaColors.Status("def_down"), p.Core, 0.25f);
            // These values are copied into locals so the delayed callbacks below capture the
            // values set here.
            var sm = p.Main; var bub = _bub;
            // The marker size never drops below 0.55·0.8 = 0.44, even for weak hits with a small
            // sk.
            float h = 0.55f * Mathf.Max(0.8f, sk);
            var g = Fx.M.Glyph(sp2, Spr.Shield, sc, h, 0.2f, false, FxBlend.Add);
            g.A0 = 0.95f; g.Fade = 0.1f;
            var cr = Fx.M.Glyph(sp2, Spr.Cracked, sc, h, 0.42f, false, FxBlend.Add);
            cr.A0 = 0f; cr.Fade = 0.15f;
            // The cracked glyph stays invisible and still until age 0.18, then shows at full alpha
            // with a jitter of up to 0.05 on each screen axis.
            cr.OnTick = (s, kk) =>
            {
                bool show = s.Age >= 0.18f;
                s.A0 = show ? 1f : 0f;
                s.Pos = show ? sp2 + new Vector3(Fx.S(), Fx.S(), 0) * 0.05f : sp2;
            };
            // Timed to the moment the cracked glyph appears.
            After(0.18f, () =>
            {
                Fx.P.Burst(sp2, 6, in bub, Vector3.up, 2f, 0.2f);
            });
            // At 0.4 the marker breaks apart into debris, a shock and smoke.
            After(0.4f, () =>
            {
                Fx.Debris(sp2, sc, 9, 3.5f, Spr.Shard, 0.12f);
                Fx.Shock(sp2, sm, 0.6f, 0.2f, false, 0.1f).A0 = 0.7f;
                Fx.Smoke(sp2, new Color(0.45f, 0.62f, 0.25f), 2, 0.5f, 0.8f);
            });
            Lit(p.Main, 0.2f * k, 0.35f);
        }

        // ---------------- v2: one emitter, same script ----------------

        public override void Begin() { if (Fx.V2) BeginV2(); }

        /// <summary>
        /// Builds the v2 particle specs once per cast and allocates the glob and landing arrays
        /// that SprayV2, TrailsV2 and ImpactV2 share.
        /// </summary>
        private void BeginV2()
        {
            _v2 = true;
            var p = Pal;
            int ramp = Fx2Kit.RampOf(p);
            _sBub = P2Spec.Make(Spr2.Bubble, FxBlend.Add, Color.white, Color.white, 0.07f, 0.15f, 0.5f, 0.5f);
            Fx2Kit.Tint(ref _sBub, p, ramp, 0.5f);
            _sBub.Gravity = -1.2f; _sBub.Drag = 1.5f;
            _sBub.Swirl = 1.1f; _sBub.Hot = 0.25f;
            // The acid drop as a lobbed goo point; gravity and life are set per
            // glob when it is sprayed, and it settles where it lands.
            _sGlob = P2Spec.Make(Spr2.Goo, FxBlend.Glow, Color.white, Color.white, 0.16f, 0.12f, 1f, 0f);
            Fx2Kit.Tint(ref _sGlob, p, ramp, 1f);
            _sGlob.Drag = 0f; _sGlob.LifeJit = 0f; _sGlob.SpeedJit = 0f;
            _sGlob.Spin = 160f; _sGlob.Hot = 0.3f;
            // Kept as Settle in the template. SprayV2 clears it for long globs, so only short
            // globs stay on the floor.
            _sGlob.Floor = FloorHit.Settle;
            // Loose acid drips, in the air behind the globs and down the foe.
            _sDrip = P2Spec.Make(Spr2.GooDrip, FxBlend.Glow, Color.white, Color.white, 0.09f, 0.07f, 0.5f, 0.1f);
            Fx2Kit.Tint(ref _sDrip, p, ramp, 1f);
            _sDrip.Gravity = 9f; _sDrip.Drag = 0.5f; _sDrip.Hot = 0.2f;
            _sDrip.Floor = FloorHit.Settle;
            _sDrip.LifeJit = 0.3f;
            _sMist = P2Spec.Make(Spr2.Mist, FxBlend.Normal, Alpha(Color.Lerp(p.Main, Color.white, 0.35f), 0.28f),
                                 Clear(p.Main), 0.18f, 0.45f, 0.35f, 2f);
            _sMist.Drag = 1.5f;
            _sSplat = P2Spec.Make(Spr2.AcidSplat, FxBlend.Glow, Color.white, Color.white, 0.1f, 0.05f, 0.45f, 4f);
            Fx2Kit.Tint(ref _sSplat, p, ramp, 0.6f);
            _sSplat.Gravity = 8f; _sSplat.Drag = 1.2f; _sSplat.Spin = 200f; _sSplat.Hot = 0.3f;
            // Splats die on touching the floor instead of settling.
            _sSplat.Floor = FloorHit.Die;                 // the drop-point streak reads in air only
            _gA = new Vector3[GLOBS]; _gV = new Vector3[GLOBS];
            _gT = new float[GLOBS]; _gL = new float[GLOBS];
            _gLand = new Vector3[LANDS];                  // where the short globs come down
        }

        private void ChargeV2()
        {
            var x = Fx.X2; var p = Pal; var m = X.A;
            Vector3 h = m.HandWorld(true);
            int ramp = Fx2Kit.RampOf(p);
            // Growth starts from R0 0.05, and the globe's OnTick keeps it on the paw as the hand
            // moves.
            var s = x.M.Globe(h, 0.22f, p.Main, p.Core, 0.44f, GlobeStyle.Orb, ramp);
            s.R0 = 0.05f; s.GrowTime = -1; s.GrowEase = Grow.OutBack; s.Fade = 0.15f;
            s.OnTick = (sh, kk) => sh.Pos = m.HandWorld(true);
            // Acid beads welling in the palm's own light.
            Fx2Kit.AcidDrips(x, h, p, ramp, 3, 0f, 0.07f);
            // The returned light index is kept so ReleaseV2 can fade this light.
            _ltPaw = x.L.Add(h, p.Main, 0.5f, 1.15f, 0.5f, 0.08f, m.Motion);
            _uChargeUntil = T + 0.4f;
        }

        /// <summary>
        /// Same schedule as Frame: charge bubbles, then spray and mist, then trails, then the foe
        /// drips. Each part is gated by its own timestamp.
        /// </summary>
        private void FrameV2(float dt)
        {
            var x = Fx.X2; var m = X.A;
            if (T < _uChargeUntil)
                TacticalV2.Stream(x, ref _aBub, 30f, dt, m.HandWorld(true), in _sBub, Vector3.up, 1.5f, 0.1f);
            if (T < _uSprayUntil)
            {
                var h = m.HandWorld(true);
                SprayV2(x, dt, h);
                TacticalV2.Stream(x, ref _aMist, 45f, dt, h, in _sMist, _uP1 - h, 0.25f, 0.05f);
            }
            // Every glob sprayed so far sheds drips along its arc until impact.
            if (_uGlobN > 0 && Ti < 0f) TrailsV2(x, dt);
            if (T < _uDripUntil)
            {
                // Foe drips are capped at 3 per frame. Any overflow above the cap is dropped, not
                // carried over.
                _aDrip += 22f * dt * x.Density * FxScale.Count;
                int n = (int)_aDrip; _aDrip -= n;
                if (n > 3) n = 3;
                for (int i = 0; i < n; i++)
                    x.P.Emit(Fx2Kit.BodyPoint(x, X.D, true), Vector3.down * 0.3f, in _sDrip);
            }
        }

        private void SprayV2(Fx2 x, float dt, Vector3 h)
        {
            // The rate scales with x.Density and FxScale.Count. The fraction is subtracted before
            // the cap of 6, so any overflow above six is lost rather than queued.
            _aSpray += 160f * dt * x.Density * FxScale.Count;
            int n = (int)_aSpray;
            if (n <= 0) return;
            _aSpray -= n;
            if (n > 6) n = 6;
            float wb = TacticalV2.Wb;
            // Short globs circle the foe's feet, or the miss ground on a miss, flattened to the
            // floor height.
            Vector3 feet = X.Missed ? MissGround : X.D.FeetWorld;
            feet.y = x.FloorY;
            for (int i = 0; i < n; i++)
            {
                float rem = Mathf.Max(0.08f, _uRelT + _uDur - T + x.S() * 0.05f);
                // The counter runs across frames, so globs 2, 5, 8 and so on are short no matter
                // how many come out per frame.
                bool shortGlob = _uSprayN++ % 3 == 2;     // every third glob comes down around the foe's feet
                Vector3 land;
                if (shortGlob)
                {
                    float ang = x.R() * 6.283f;
                    // Random direction (6.283 is one full turn in radians) at radius 0.55 +
                    // 0.75·x.R() from the feet.
                    land = feet + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (0.55f + 0.75f * x.R());
                }
                else land = _uP1 + new Vector3(x.S(), x.S() * 0.7f, x.S()) * 0.45f;
                // Same ballistic solution as v1: with gravity G scaled by wb, the glob reaches
                // land when rem runs out.
                Vector3 v0 = (land - h) / rem + Vector3.up * (9f * rem);      // lands exactly on its mark
                var s = _sGlob;
                s.Gravity = G / wb;
                // Short globs live 1.2 past landing and keep Settle so they rest on the floor.
                // Long globs end 0.06 after arrival with no floor handling.
                s.Life = shortGlob ? rem + 1.2f : rem + 0.06f;
                if (!shortGlob) s.Floor = FloorHit.None;
                x.P.Emit(h, v0 / wb, in s);
                if (_uGlobN < GLOBS)
                {
                    // The velocity is stored unscaled, so TrailsV2 rebuilds the arc with the raw
                    // ½G = 9 and divides by wb only when emitting.
                    _gA[_uGlobN] = h; _gV[_uGlobN] = v0;
                    _gT[_uGlobN] = T; _gL[_uGlobN] = rem;
                    _uGlobN++;
                }
                if (shortGlob && _uLandN < LANDS) _gLand[_uLandN++] = land;
            }
        }

        /// <summary>
        /// Emits up to 4 drips per frame by walking the recorded globs round-robin. A glob is
        /// skipped in its first 0.03 and its last 0.02 of flight.
        /// </summary>
        private void TrailsV2(Fx2 x, float dt)
        {
            _aTrail += 55f * dt * x.Density * FxScale.Count;
            int n = (int)_aTrail;
            if (n <= 0) return;
            _aTrail -= n;
            if (n > 4) n = 4;
            float wb = TacticalV2.Wb;
            // The loop stops after _uGlobN steps, so if every glob is skipped, fewer than n drips
            // come out.
            for (int i = 0; n > 0 && i < _uGlobN; i++)
            {
                int j = _uTrailN++ % _uGlobN;
                float age = T - _gT[j];
                if (age < 0.03f || age > _gL[j] - 0.02f) continue;
                // Position on the arc y = v·t − ½G·t² (½·18 = 9). Example: age 0.2 lowers the
                // point by 0.36 from the straight line.
                Vector3 pos = _gA[j] + _gV[j] * age + Vector3.down * (9f * age * age);
                // Each drip inherits the glob's current velocity v − G·t, scaled down to 0.15 of
                // it.
                x.P.Emit(pos, (_gV[j] + Vector3.down * (G * age)) * (0.15f / wb), in _sDrip);
                n--;
            }
        }

        private void ReleaseV2()
        {
            var x = Fx.X2;
            _uChargeUntil = -1f;
            _uP0 = X.From;
            _uDur = Mathf.Max(0.1f, X.Travel);
            _uRelT = T;
            _uP1 = X.Missed ? MissGround + Vector3.up * 0.15f : Aim(_uP0);
            _uSprayUntil = T + 0.13f;
            // Bubbles and splats are thrown from the paw toward the target at release.
            x.P.Burst(_uP0, 6, in _sBub, _uP1 - _uP0, 0.6f, 0.05f);
            x.P.Burst(_uP0, 4, in _sSplat, _uP1 - _uP0, 0.8f, 0.04f);
            // The charge light fades out over 0.25, and its index is dropped.
            x.L.Fade(_ltPaw, 0f, 0.25f);
            _ltPaw = -1;
        }

        private void ImpactV2()
        {
            var x = Fx.X2;
            Ti = T;
            var p = OPal; var d = X.D;
            int ramp = Fx2Kit.RampOf(p);
            var smoke = new Color(0.4f, 0.52f, 0.27f, 0.42f);
            // Falls back to X.HitPoint when release never set _uRelT.
            Vector3 landed = _uRelT >= 0f ? _uP1 : X.HitPoint;
            // Every glob that came down short splashes where it landed.
            var spl = _sSplat;
            Fx2Kit.Tint(ref spl, p, ramp, 0.6f);
            // Runs only for the short globs recorded during the spray, at most 10. It runs before
            // the miss check, so misses get these splashes too.
            for (int i = 0; i < _uLandN; i++)
                x.P.Burst(_gLand[i] + Vector3.up * 0.04f, 2, in spl, Vector3.up, 1.1f, 0.02f);
            if (X.Missed)
            {
                Fx2Kit.FloorMark(x, landed, DecalKind.Acid, Alpha(p.Deep, 0.8f), p.Main, 0.5f, 1.8f, 0.25f, 1.2f);
                x.P.Burst(landed, 8, in _sBub, Vector3.up, 1.5f, 0.3f);
                x.P.Burst(landed, 5, in spl, Vector3.up, 1.4f, 0.05f);
                Fx2Kit.Smoke(x, Fx2Kit.Behind(x, landed, 0.2f), smoke, 3, 0.6f, 1f);
                Fx2Kit.LightAt(x, landed, p.Main, 0.4f, 1.1f, 0.35f, 0.1f);
                return;
            }
            // Same strength scaling as v1: immune hits use 0.5, and sizes follow √k.
            float k = X.Immune ? 0.5f : K, sk = Mathf.Sqrt(k);
            if (X.Immune) Fizzle(landed);
            else
            {
                // Splash debris leans 0.3 toward the attacker on top of straight up.
                var away = Vector3.up + (X.A.ChestWorld - landed).normalized * 0.3f;
                var sfl = P2Spec.Make(Spr2.Splash, FxBlend.Glow, Color.white, Color.white,
                                      0.45f * sk, 0.9f * sk, 0.34f, 1.2f);
                Fx2Kit.Tint(ref sfl, p, ramp, 0.6f);
                sfl.Drag = 3f; sfl.Erode1 = 0.7f; sfl.Edge = 0.45f; sfl.Hot = 0.25f;
                x.P.Burst(landed, 3, in sfl, away, 0.9f, 0.05f);
                // Drips and splats thrown out of the splash.
                var sdr = _sDrip;
                Fx2Kit.Tint(ref sdr, p, ramp, 1f);
                sdr.Speed = 3f; sdr.Up = 1.2f; sdr.Life = 1.1f; sdr.SpeedJit = 0.5f;
                x.P.Burst(landed, N(10), in sdr, away, 1.2f, 0.1f);
                x.P.Burst(landed, N(6), in spl, away, 1.6f, 0.05f);
                x.P.Burst(landed, N(10), in _sBub, Vector3.up, 2f, 0.4f);
                if (X.Crit) CritAccent(landed, sk);
                if (X.Weak) { WeakAccent(landed, sk); x.P.Burst(d.CenterWorld, 12, in _sBub, Vector3.up, 2f, 0.6f); }
                // Light intensity is capped at 1.1, so sk above about 1.83 no longer brightens it.
                Fx2Kit.LightAt(x, landed, p.Main, Mathf.Min(1.1f, 0.6f * sk), 1.5f * sk, 0.4f, 0.1f);
            }
            if (X.Guarded) Guard.Block(X, landed);
            Fx2Kit.Smoke(x, Fx2Kit.Behind(x, (X.Guarded ? landed : d.CenterWorld) + Vector3.up * 0.4f, 0.45f),
                         smoke, N(4), 0.75f, 1.2f);
            if (!X.Guarded)
            {
                // Opens the 0.55 window for FrameV2's foe drips.
                _uDripUntil = T + 0.55f;
                // The stain: an acid floor mark under the foe's feet, with
                // bubbles popping on it.
                Fx2Kit.FloorMark(x, d.FeetWorld, DecalKind.Acid, Alpha(p.Deep, DOME_R), p.Main, 0.7f * sk, 2.4f, 0.3f, 1.6f);
                var bub = P2Spec.Make(Spr2.BubblePop, FxBlend.Add, Color.white, Color.white, 0.1f, 0.18f, 0.5f, 0.2f);
                Fx2Kit.Tint(ref bub, p, ramp, 0f);
                bub.FadeIn = 0.5f; bub.Drag = 2f; bub.Gravity = -0.4f;
                // Bubbles start 0.08 above the floor height, not at the foe's feet height.
                Vector3 feet = d.FeetWorld; feet.y = x.FloorY;
                x.P.Burst(feet + Vector3.up * 0.08f, N(5), in bub, Vector3.up, 1f, 0.7f * sk);
            }
            EtchV2(x, p, sk);
            Lit(p.Main, 0.2f * k, 0.35f);
        }

        /// <summary>
        /// Places the def-down shield marker with the same head offset as v1. A single shield sigil
        /// jitters after 0.18 and hides at 0.4. CrackV2 and BreakV2 are scheduled for those two
        /// times.
        /// </summary>
        private void EtchV2(Fx2 x, Pal p, float sk)
        {
            var d = X.D;
            Vector3 away = X.A.ChestWorld - d.ChestWorld; away.y = 0;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : -X.A.Forward;
            Vector3 sp = d.HeadWorld + Vector3.up * 0.25f + away * 1f;
            var sc = Color.Lerp(ArenaColors.Status("def_down"), p.Core, 0.25f);
            var sm = p.Main;
            float sz = 0.55f * Mathf.Max(0.8f, sk);
            var g = x.M.Sigil(sp, Spr2.Shield, sc, sz, 0.46f, false);
            g.A0 = 0.95f; g.Fade = 0.08f;
            g.OnTick = (s, kk) =>
            {
                bool show = s.Age >= 0.18f;
                s.Pos = show ? sp + new Vector3(x.S(), x.S(), 0) * 0.05f : sp;
                // The shield is hidden from 0.4, the moment BreakV2 runs.
                s.A0 = s.Age < 0.4f ? 0.95f : 0f;
            };
            After(0.18f, () =>
            {
                CrackV2(sp, sm, sz);
            });
            After(0.4f, () =>
            {
                BreakV2(sp, sc, sm, sk);
            });
        }

        /// <summary>
        /// Runs from a delayed callback, so Fx.X2 is read again and checked for null at that point.
        /// </summary>
        private void CrackV2(Vector3 sp, Color sm, float sz)
        {
            var x = Fx.X2;
            if (x == null) return;
            var cr = x.M.Sigil(sp, Spr2.Cracked, sm, sz * 1.02f, 0.28f, false);
            cr.A0 = 1f; cr.Fade = 0.08f;
            cr.OnTick = (s, kk) =>
            {
                s.Pos = sp + new Vector3(x.S(), x.S(), 0) * 0.05f;
                // The cracked overlay jitters the whole time and disappears after 0.22.
                s.A0 = s.Age < 0.22f ? 1f : 0f;
            };
            x.P.Burst(sp, 6, in _sBub, Vector3.up, 2f, 0.2f);
            x.P.Burst(sp, 3, in _sSplat, Vector3.up, 2f, 0.1f);
            var stm = P2Spec.Make(Spr2.Steam, FxBlend.Normal, new Color(0.62f, 0.75f, 0.5f, 0.4f),
                                  new Color(0.62f, 0.75f, 0.5f, 0f), 0.14f, 0.4f, 0.5f, 0.6f);
            stm.Drag = 2f; stm.Gravity = -0.5f;
            x.P.Burst(Fx2Kit.Behind(x, sp, 0.15f), 2, in stm, Vector3.up, 0.8f, 0.05f);
        }

        /// <summary>
        /// Also delayed, so Fx.X2 is checked for null again.
        /// </summary>
        private void BreakV2(Vector3 sp, Color sc, Color sm, float sk)
        {
            var x = Fx.X2;
            if (x == null) return;
            Pal p = OPal;
            Vector3 away = ToEye(sp);
            Vector3 bu = Vector3.up + away * 0.4f;
            var sh = P2Spec.Make(Spr2.MetalShard, FxBlend.Normal, sc, sc, 0.16f, 0.12f, 0.95f, 3.6f);
            sh.Gravity = 7f; sh.Drag = 1f; sh.Spin = 600f;
            sh.Floor = FloorHit.Bounce; sh.Bounce = 0.35f;
            sh.LifeJit = 0.25f;
            // The first burst is dull metal shards that bounce off the floor at 0.35.
            x.P.Burst(sp, 9, in sh, bu, 1.6f, 0.08f);
            // The same spec is then changed in place into hot, additive sparks that die at the
            // floor. The first burst has already used the earlier settings.
            sh.Blend = FxBlend.Add;
            sh.C0 = Color.Lerp(sm, Color.white, 0.6f);
            sh.C1 = Clear(sm);
            sh.Hot = 0.7f; sh.Size0 = 0.1f; sh.Size1 = 0.05f;
            sh.Life = 0.5f; sh.Floor = FloorHit.Die;
            x.P.Burst(sp, 5, in sh, bu, 1.8f, 0.05f);
            var mc = Color.Lerp(sc, new Color(0.62f, 0.66f, 0.72f), 0.5f);
            for (int i = 0; i < 3; i++)
            {
                // Three chunks are spaced 2.094 radians (a third of a turn) apart, starting from
                // 0.5, with random outward and upward reach.
                Vector3 off = Round(away, i * 2.094f + 0.5f) * (1.8f + 0.9f * x.R()) + Vector3.up * (1.6f + 0.8f * x.R());
                var shd = x.M.Shard(sp, off, mc, 0.15f + 0.06f * x.R(), 1.3f);
                shd.Col2 = Color.Lerp(mc, Color.white, 0.55f); shd.Col3 = sm;
            }
            // Acid residue after the break: splats, smoke and a stain on the
            // floor below.
            x.P.Burst(sp, 5, in _sSplat, Vector3.up, 2f, 0.08f);
            Fx2Kit.Smoke(x, Fx2Kit.Behind(x, sp, 0.25f), new Color(0.4f, 0.52f, 0.27f, 0.42f), 2, 0.5f, 0.8f);
            // The acid stain goes on the floor straight below the marker.
            Vector3 floor = sp; floor.y = x.FloorY;
            Fx2Kit.FloorMark(x, floor, DecalKind.Acid, Alpha(p.Deep, 0.8f), p.Main, 0.38f * sk, 2.2f, 0.2f, 1.2f);
            var rn = x.M.Ring(sp, Vector3.zero, sm, Color.white, 0.12f, 0.6f, 0.2f, 0.06f);
            rn.A0 = 0.75f; rn.Fade = 0.65f;
            x.D.Ring(sp, 0.1f, 0.7f, 0.012f, 0.2f);
            Fx2Kit.LightAt(x, sp, Color.Lerp(sc, Color.white, 0.4f), 0.55f, 1.2f, 0.2f, 0.2f);
        }
    }
}
