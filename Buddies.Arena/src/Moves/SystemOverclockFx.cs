using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves
{
    /// SYSTEM OVERCLOCK. Whine-up → servo shot (Power-tinted) → on impact the machine
    /// floods ITSELF with power: a shock bloom, three gears spinning around it, ATK chevrons
    /// rising, and a tall energy column so an Overclock outlines the board for a moment.
    internal sealed class SystemOverclockFx : BespokeFx
    {
        static readonly Color AtkUp = ArenaColors.Status("atk_up");
        static readonly Color Amber = ArenaColors.Hex(0xFF9A4A);
        float _relT = -1f;
        float _auraUntil = -1f;
        float _dur, _life;         // release-flight seconds
        Vector3 _p0, _p1;          // the shot's launch point and impact aim
        public override float Linger => 0.62f;

        public override void OnCharge()
        {
            if (_v2) { if (Fx.X2 != null) ChargeV2(); return; } // v2 path in the V2 region below
            Pal C = Pal; FighterView A = X.A;
            // The machine "spools up": a dome that grows + a sigil spinning underfoot, and a
            // power hex orbiting the paw while a glowing core is born inside it — all additive,
            // one palette (contract 5.2), so it reads as one ship.
            FxShape dome = BespokeFx.Underfoot(Fx.M.Glyph(A.FeetWorld, Spr.Sigil, C.Main, 1.1f, 0.56f, true), A);
            dome.R0 = 0.5f; dome.R1 = 1.1f; dome.Spin = 300f; dome.A0 = DOME_R; dome.Fade = 0.3f;
            FxShape ring = OnPaw(Fx.M.Glyph(X.From, Spr.Hex, C.Main, 0.1f, 0.44f, false), true, Vector3.zero);
            ring.R1 = 0.38f; ring.Spin = 360f;
            OnPaw(Fx.M.Orb(X.From, C.Main, C.Core, 0.04f, 0.16f, 0.44f, FxBlend.Add, 1.6f, 0.75f), true, Vector3.zero).Fade = 0.15f;
            _aura = PSpec.Make(Spr.Flame, FxBlend.Add, Amber, BespokeFx.Clear(AtkUp), 0.24f, 0.14f, 0.45f, 1.6f);
            _aura.Gravity = -2f; _aura.Drag = 1.8f; _aura.Hot = 0.4f;
        }
        PSpec _aura;

        protected override void Frame(float dt)
        {
            if (_v2) { if (Fx.X2 != null) FrameV2(dt); return; }
            if (T < _auraUntil)
                Stream(ref _accAura, 40f, dt, X.A.FeetWorld + Vector3.up * 0.1f, _aura, Vector3.up, 0.45f, 0.45f);
        }
        float _accAura;

        public override void OnRelease()
        {
            if (_v2) { if (Fx.X2 != null) ReleaseV2(); return; } // v2 path in the V2 region below
            Pal C = Pal;
            _p0 = X.From; _p1 = Aim(_p0);
            // The flight time never drops below 0.06 s, so a zero or negative Travel still gives a
            // visible shot.
            _dur = Mathf.Max(0.06f, X.Travel);
            _relT = T;
            // A whiff keeps the shot alive 0.3 s past its travel, a hit only 0.04 s. For example,
            // Travel 0.2 gives a life of 0.5 on a miss and 0.24 on a hit.
            _life = _dur + (X.Missed ? 0.3f : 0.04f); // a whiff keeps flying to the far rail
            // If the aim lands on the launch point, normalizing would fail, so the ring faces the
            // fighter's forward instead.
            Vector3 fwd = (_p1 - _p0); fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : X.A.Forward;
            // A compressed ring (wide, thin, additive) with a hot core riding it.
            FxShape ring = Fx.M.Ring(_p0, fwd, C.Main, 0.28f, 0.36f, _life, FxBlend.Add, 0.16f);
            ring.Fade = 0.2f;
            Fly(ring, _p0, _p1, _dur, 0.05f, false, 0.3f);
            FxShape core = Fx.M.Orb(_p0, C.Main, C.Core, 0.13f, 0.13f, _life, FxBlend.Add, 1.4f, 0.9f);
            core.Fade = 0.2f;
            Fly(core, _p0, _p1, _dur, 0.05f, false, 0.3f);
            // One restrained trail bloom so the flight reads as fast (contract 7.9) — a
            // shared Power pulse, not a per-arena trail variant.
            Fx.M.Trail(PulseAt, C.Main, C.Core, 0.16f, _life + 0.06f, 0.016f);
        }

        /// <summary>Where the shot is: riding its flight, then pinned at the impact point
        /// once the shock has landed (or, on a whiff, at the far rail).</summary>
        Vector3 PulseAt() => BespokeFx.FlyAt(_p0, _p1, _dur, 0.05f,
            Mathf.Min(T - _relT, Ti >= 0f && !X.Missed ? _dur : _life));

        public override void OnImpact()
        {
            // Ti is stamped even when the lit stack has no X2, so the release pulse still pins at
            // impact.
            if (_v2) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; } // v2 path in the V2 region below
            Ti = T;
            Pal C = OPal;
            // Once the flight ran, the burst lands where the shot was aimed, not at X.HitPoint, so
            // the two never disagree.
            Vector3 hit = _relT >= 0f ? _p1 : X.HitPoint; // the recorded landing point if the flight ran
            if (!X.Missed)
            {
                if (X.Immune) Fizzle(hit);
                else
                {
                    float sk = Sk;
                    Fx.Shock(hit, C.Main, 0.9f * sk, 0.22f, false, 0.1f);
                    Fx.Sparks(hit, C.Core, N(10f), 5f, ToEye(hit) - X.A.Forward, 1.7f, 0.08f, 0.28f);
                    Fx.M.Glyph(hit, Spr.HexFill, C.Main, 0.25f * sk, 0.28f, false, FxBlend.Add).R1 = 0.7f * sk;
                    if (X.Crit) CritAccent(hit, sk);
                    if (X.Weak) WeakAccent(hit, sk);
                    Lit(C.Main, 0.16f * K, 0.3f);
                }
                // The guard block runs for immune targets too, since it sits outside the Immune
                // branch.
                if (X.Guarded) Guard.Block(X, hit); // self-ignition still lands — readable through the guard
            }
            FighterView A = X.A;
            // THREE gears turning on it — staggered starts/directions, never a whole second of wheels.
            for (int i = 0; i < 3; i++)
            {
                // Per gear i = 0, 1, 2: size 0.36, 0.30, 0.24; height 0.7, 1.25, 1.8; orbit radius
                // 1.35, 1.23, 1.11.
                float sz = 0.36f - 0.06f * i;
                float h = 0.7f + 0.55f * i;
                float r = 1.35f - 0.12f * i;
                // Even gears orbit one way and the middle gear the other. The start angles are 0,
                // 2.1 and 4.2 rad, so the three gears begin spread around the fighter.
                float w = (i % 2 == 0) ? 2.6f : -3.1f;
                float a0 = i * 2.1f;
                FxShape gear = Fx.M.Glyph(A.CenterWorld, Spr.Gear, i == 1 ? Amber : AtkUp, 0.05f, DOME_R, false, FxBlend.Add);
                gear.GrowEase = Grow.OutBack;
                gear.Spin = (i % 2 == 0) ? 240f : -300f;
                gear.A0 = 0f; gear.Fade = 0.3f;
                gear.OnTick = (s, k) =>
                {
                    // The gear stays hidden for its first 0.10 s, then overshoots to full size
                    // over 0.2 s.
                    float u = s.Age - 0.10f;
                    float a = a0 + w * u;
                    s.A0 = u >= 0f ? 0.95f : 0f;
                    // Before the start u is negative, so OutBack could go negative. The 0.05 floor
                    // keeps the radius positive.
                    s.R0 = s.R1 = Mathf.Max(0.05f, sz * BespokeFx.OutBack(u / 0.2f));
                    // The position is rebuilt from the feet every tick, so the gears follow the
                    // fighter if it moves. The spawn point only matters before the first tick.
                    s.Pos = A.FeetWorld + Vector3.up * h + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                };
            }
            // ATK chevrons rising off the backpack in a short comb (staggered — token reads).
            for (int i = 0; i < 3; i++)
            {
                FxShape ch = Fx.M.Glyph(A.HeadWorld + Vector3.up * (0.6f + 0.25f * i), Spr.Chevron, AtkUp, 0.28f, 0.65000004f, false, FxBlend.Add);
                ch.RiseSpeed = 0.45f; ch.A0 = 0f; ch.Fade = 0.35f;
                // The chevrons switch on at 0.10, 0.18 and 0.26 s, bottom to top.
                float t0 = 0.10f + i * 0.08f;
                // The chevrons start at zero alpha, so they stay invisible until their time.
                ch.OnTick = (s, k) => s.A0 = s.Age >= t0 ? 1f : 0f;
            }
            // The overclock proper (a touch later, so the bloom lands first): an energy column
            // that outlines the board + vent plumes.
            After(0.10f, Aura);
        }

        void Aura()
        {
            FighterView a = X.A;
            Fx.M.Pillar(a.FeetWorld, AtkUp, Amber, 0.5f, 2.2f, 0.55f, FxBlend.Add).A0 = 0.6f;
            // The flame stream in Frame runs for 0.5 s from here, which is 0.10 to 0.60 s after
            // impact.
            _auraUntil = T + 0.5f;
            Vector3 side = Vector3.Cross(Vector3.up, a.Forward);
            // The cross product is zero when the forward points straight up or down. Right is the
            // fallback.
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
            Color steam = new Color(0.92f, 0.94f, 0.98f); // the vents puff smoke, not a signal glow
            Fx.Smoke(a.CenterWorld + side * 0.9f, steam, 2, 0.5f, 0.7f);
            Fx.Smoke(a.CenterWorld - side * 0.9f, steam, 2, 0.5f, 0.7f);
            a.Flash(Amber, 0.4f, 0.25f);
            Lit(AtkUp, 0.2f, 0.4f);
        }

        // ===================================================================
        // V2 (lit stack) paths. The impact body is a crisp burst (Glyph layer,
        // CC-5) with the flare inside a shock ring, and the shot on release
        // carries a point light. Layer split (CC-8): column/gears = high;
        // shock/flare = moment. No transition wisps (overclocking is on top of
        // its target). One palette (CC-4).
        // ===================================================================
        bool _v2;
        float _uDur, _uLife;       // release-flight seconds
        /// <summary>
        /// -1 means no light is held. Ids are cleared once their light is faded out.
        /// </summary>
        int _ltPaw = -1, _ltShot = -1;
        float _uRelT = -1f, _uAuraUntil = -1f;
        float _aHex, _aAura;       // stream accumulators
        Vector3 _uP0, _uP1;        // the shot's launch point and impact aim
        P2Spec _sAura;             // the overclock flame rising off the feet (Add, erode)
        P2Spec _sHex;              // the sticking hex that streams

        public override void Begin() { if (Fx.V2) BeginV2(); }

        void BeginV2()
        {
            // Only this sets _v2, so the V2 paths run only when Begin saw Fx.V2. Every V2 entry
            // point still returns early if X2 is null.
            _v2 = true;
            Pal C = Pal;
            // The Overclock aura flame, and the hexes streaming off the charge and the shot.
            _sAura = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, 0, 0.22f, 0.32f, 0.45f, 1.6f);
            _sAura.C1 = BespokeFx.Alpha(Color.white, 0.5f);  // fiery at birth, steel at death
            _sAura.Gravity = -2f; _sAura.Drag = 1.8f; _sAura.Hot = 0.35f; _sAura.Erode1 = 0.6f;
            _sAura.Edge = 0.5f;
            _sHex = P2Spec.Make(Spr2.Hex, FxBlend.Add, C.Core, BespokeFx.Clear(C.Main), 0.11f, 0.05f, 0.35f, 0.6f);
            _sHex.Spin = 180f; _sHex.Hot = 0.45f; _sHex.Drag = 2f;
        }

        void ChargeV2()
        {
            Fx2 F2 = Fx.X2; Pal C = Pal; FighterView A = X.A;
            Vector3 pos = A.HandWorld(true);
            int r = Fx2Kit.RampOf(C);
            // The machine spools up: dome + sigil — additive skeleton shapes tinted to
            // the palette.
            Fx2Shape dome = F2.M.Sigil(A.FeetWorld, Spr2.SigilHex, C.Main, 1.1f, 0.56f, true);
            dome.R0 = 0.5f; dome.GrowTime = -1f; dome.Spin = 300f; dome.A0 = DOME_R; dome.Fade = 0.3f;
            // The dome is re-pinned 0.04 above the feet every tick, so it follows the fighter
            // while charging.
            dome.OnTick = (s, k) => s.Pos = A.FeetWorld + Vector3.up * 0.04f;
            Fx2Shape hex = F2.M.Sigil(pos, Spr2.Hex, C.Main, 0.38f, 0.44f, false);
            hex.R0 = 0.1f; hex.GrowTime = -1f; hex.Spin = 360f;
            // The hex follows the hand every tick.
            hex.OnTick = (s, k) => s.Pos = A.HandWorld(true);
            // The flare: a little orb + hexes homing in on it as the power builds,
            // and the whine light.
            Fx2Shape orb = F2.M.Globe(pos, 0.16f, C.Main, C.Core, 0.44f, GlobeStyle.Orb, r);
            orb.R0 = 0.04f; orb.GrowTime = -1f; orb.Fade = 0.15f;
            orb.OnTick = (s, k) => s.Pos = A.HandWorld(true);
            P2Spec hs = _sHex;
            hs.Speed = 1.5f; hs.Life = 0.4f;
            F2.P.Homing(pos, 6, in hs, A.Motion, pos - A.Motion.position, 10f, 0.6f);
            // This light is attached to the fighter's motion, so it moves with the hand until
            // release fades it.
            _ltPaw = F2.L.Add(pos, C.Main, 0.50f, 1.25f, 0.50f, 0.15f, A.Motion); // light rides the flare
        }

        void FrameV2(float dt)
        {
            Fx2 F2 = Fx.X2;
            // The shot light and hex stream run only after release, while the shot is unlanded or
            // missed, and within its life. A hit stops them at impact.
            if (_uRelT >= 0f && (Ti < 0f || X.Missed) && T - _uRelT < _uLife)
            {
                Vector3 at = PulseAtV2();
                F2.L.Move(_ltShot, at); // the shot's light follows the flight
                TacticalV2.Stream(F2, ref _aHex, 30f, dt, at, _sHex, Vector3.up, 2f, 0.06f);
            }
            if (T < _uAuraUntil)
                TacticalV2.Stream(F2, ref _aAura, 40f, dt, X.A.FeetWorld + Vector3.up * 0.1f,
                    _sAura, Vector3.up, 0.45f, 0.45f);
        }

        /// <summary>The release pulse as an explicit-position flight (riding its flight,
        /// pinned once the shock has landed).</summary>
        Vector3 PulseAtV2() => TacticalV2.FlyAt(_uP0, _uP1, _uDur, 0.05f,
            Mathf.Min(T - _uRelT, Ti >= 0f && !X.Missed ? _uDur : _uLife));

        void ReleaseV2()
        {
            Fx2 F2 = Fx.X2; Pal C = Pal;
            int r = Fx2Kit.RampOf(C);
            _uP0 = X.From; _uP1 = Aim(_uP0);
            _uDur = Mathf.Max(0.06f, X.Travel);
            _uRelT = T;
            _uLife = _uDur + (X.Missed ? 0.3f : 0.04f); // a whiff keeps flying to the far rail
            // The beam from the paw — additive ring compressed along the launch (fwd),
            // a soft globe riding it with a trail. The paw light goes out NOW (the
            // device lets go) and the shot's light takes over for the flight.
            Vector3 fwd = _uP1 - _uP0; fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : X.A.Forward;
            Fx2Shape ring = F2.M.Ring(_uP0, fwd, C.Main, Color.white, 0.28f, 0.36f, _uLife, 0.07f);
            ring.Fade = 0.2f;
            TacticalV2.Fly(ring, _uP0, _uP1, _uDur, 0.05f, X.Missed, 0.3f);
            Fx2Shape core = F2.M.Globe(_uP0, 0.13f, C.Main, C.Core, _uLife, GlobeStyle.Orb, r);
            core.R0 = 0.13f; core.Fade = 0.2f;
            TacticalV2.Fly(core, _uP0, _uP1, _uDur, 0.05f, X.Missed, 0.3f);
            F2.M.Trail(PulseAtV2, C.Core, C.Main, 0.16f, _uLife + 0.06f);
            // The paw light is faded and its id dropped here. ChargeV2 is the only place that sets
            // it.
            F2.L.Fade(_ltPaw, 0f, 0.1f); _ltPaw = -1;
            // The shot light outlives the flight by 0.1 s so its fade overlaps the landing.
            _ltShot = F2.L.Add(_uP0, C.Main, 0.55f, 1.3f, _uLife + 0.1f, 0.15f);
            TacticalV2.Star(F2, _uP0, C.Main, 0.45f);
        }

        void ImpactV2()
        {
            Fx2 F2 = Fx.X2;
            Ti = T;
            Pal C = OPal;
            // On a miss the shot id is kept, because FrameV2 still moves the light along the lost
            // beam while it fades.
            if (X.Missed) F2.L.Fade(_ltShot, 0f, 0.3f); // the whine stays on until the lost beam lands
            else { F2.L.Fade(_ltShot, 0f, 0.06f); _ltShot = -1; } // the device's flare consumes it
            Vector3 hit = _uRelT >= 0f ? _uP1 : X.HitPoint;
            if (!X.Missed)
            {
                if (X.Immune) Fizzle(hit);
                else
                {
                    float sk = Sk;
                    // Flare INSIDE the shock (CC-5): a ring outside, a flare
                    // burst from its hole.
                    F2.M.Ring(hit, Vector3.zero, C.Main, Color.white, 0.15f, 0.9f * sk, 0.22f, 0.08f).Fade = 0.65f;
                    // The distortion ring is skipped whenever a crit or weak accent will be drawn.
                    if (!X.Crit && !X.Weak) F2.D.Ring(hit, 0.1f, 0.95f * sk, 0.014f, 0.24f, false);
                    Fx2Kit.SparkShower(F2, hit, C.Core, C.Main, N(10f), 5f, ToEye(hit) - X.A.Forward, 1.7f);
                    Fx2Shape sg = F2.M.Sigil(hit, Spr2.HexFill, C.Main, 0.7f * sk, 0.28f, false);
                    sg.R0 = 0.25f * sk; sg.GrowEase = Grow.OutCubic;
                    if (X.Crit) CritAccent(hit, sk);
                    if (X.Weak) WeakAccent(hit, sk);
                    // The light intensity is capped at 1 however large Sk gets. Its radius still
                    // scales with Sk.
                    Fx2Kit.LightAt(F2, hit, C.Main, Mathf.Min(1f, 0.55f * sk), 1.4f * sk, 0.30f, 0.15f);
                    Lit(C.Main, 0.16f * K, 0.3f);
                }
                if (X.Guarded) Guard.Block(X, hit);
            }
            FighterView A = X.A;
            // Three gears turning on it (kept from V1 — transformation gears).
            for (int i = 0; i < 3; i++)
            {
                float sz = 0.36f - 0.06f * i, h = 0.7f + 0.55f * i, rr = 1.35f - 0.12f * i;
                float w = (i % 2 == 0) ? 2.6f : -3.1f, a0 = i * 2.1f;
                Fx2Shape gear = F2.M.Sigil(A.CenterWorld, Spr2.Gear, i == 1 ? Amber : AtkUp, sz, DOME_R, false);
                gear.Spin = (i % 2 == 0) ? 240f : -300f;
                gear.A0 = 0f; gear.Fade = 0.3f;
                gear.OnTick = (s, k) =>
                {
                    float u = s.Age - 0.10f, a = a0 + w * u;
                    s.A0 = u >= 0f ? 0.95f : 0f;
                    s.R0 = s.R1 = Mathf.Max(0.05f, sz * BespokeFx.OutBack(u / 0.2f));
                    s.Pos = A.FeetWorld + Vector3.up * h + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr;
                };
            }
            // Chevrons rising off the backpack in a short comb — the "word" layer.
            for (int i = 0; i < 3; i++) { float y = 0.6f + 0.25f * i;
                // A fresh y per pass gives each deferred call its own height. The calls fire at
                // 0.10, 0.18 and 0.26 s.
                After(0.10f + i * 0.08f, () => ChevronV2(y)); }
            // The overclock proper: an energy COLUMN that outlines the board + vent
            // plumes.
            After(0.10f, AuraV2);
        }

        void ChevronV2(float y)
        {
            Fx2 F2 = Fx.X2;
            // After-callbacks can fire when X2 is already gone, so every deferred stamp checks it
            // again.
            if (F2 == null) return; // the effect was removed before the stamp
            // Chevrons rise as lit stickers, tinted AtkUp.
            P2Spec rise = P2Spec.Make(Spr2.Chevron, FxBlend.Add,
                Color.Lerp(AtkUp, Color.white, 0.35f), BespokeFx.Clear(AtkUp), 0.28f, 0.30f, 0.5f, 0f);
            rise.Hot = 0.5f; rise.LifeJit = 0f; rise.FadeIn = 0.08f; rise.Drag = 0f;
            F2.P.Emit(X.A.HeadWorld + Vector3.up * y, Vector3.up * (0.45f / TacticalV2.Wb), in rise);
        }

        void AuraV2()
        {
            Fx2 F2 = Fx.X2;
            if (F2 == null) return; // the effect was removed before the stamp
            FighterView a = X.A;
            // The board-outline column, scaled to the fighter's standing height.
            float ht = Mathf.Max(1f, Mathf.Max(0.8f, a.StandHeight) * 1.15f / TacticalV2.Wb);
            Fx2Shape col = F2.M.Column(a.FeetWorld, 0.5f, ht, AtkUp, Amber, 0.55f, ColumnStyle.Energy);
            col.Col.a = 0.55f;
            // This sets the 0.5 s window for the V2 flame stream, mirroring _auraUntil on the
            // other stack.
            _uAuraUntil = T + 0.5f;
            // Vent plumes: steam bursts off both sides, across the camera.
            CamAxes(out Vector3 side, out _);
            // The side axis is flattened so the vents blow level. If the camera looks straight
            // down, the flattened vector vanishes and right is used.
            side.y = 0f;
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
            P2Spec vs = P2Spec.Make(Spr2.Steam, FxBlend.Normal,
                new Color(0.92f, 0.94f, 0.98f, 0.5f), new Color(0.92f, 0.94f, 0.98f, 0f),
                0.2f, 0.55f, 0.7f, 1.6f);
            vs.Drag = 2.2f; vs.Up = 0.5f; vs.Spin = 30f;
            Vector3 rising = -side + Vector3.up * 0.4f;
            // Each vent blows outward from its own side, with a slight upward lift of 0.4.
            F2.P.Burst(a.CenterWorld + side * 0.9f, 4, in vs, side + Vector3.up * 0.4f, 0.5f, 0.1f);
            F2.P.Burst(a.CenterWorld - side * 0.9f, 4, in vs, rising, 0.5f, 0.1f);
            F2.D.Haze(a.FeetWorld + Vector3.up * 0.4f, 1.3f, 0.014f, 0.75f, 1.3f);
            // ATK sparks shower off the head (lit stickers, one species with the
            // rising chevrons), and a light rides the fighter's core.
            Fx2Kit.SparkShower(F2, a.HeadWorld + Vector3.up * 0.3f,
                Color.Lerp(Amber, Color.white, 0.5f), AtkUp, 8, 4f, Vector3.up, 1.2f);
            // This light rides the fighter's motion, so it stays on the core for its 0.7 s.
            Fx2Kit.LightAt(F2, a.CenterWorld, Amber, 0.75f, 1.8f, 0.7f, 0.15f, a.Motion, false);
            a.Flash(Amber, 0.4f, 0.25f);
            Lit(AtkUp, 0.2f, 0.4f);
        }
    }
}
