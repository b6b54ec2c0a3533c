using System;
using UnityEngine;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;
using Buddies.Arena.Moves;
using Buddies.Arena.Stage;
using Buddies.Arena.Kit;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
namespace Buddies.Arena.Director
{
    /// <summary>Beat consumer: draws the verdict on the two figures.</summary>
    public sealed partial class BattleDirector
    {
        public void StatusTick(float dt)
        {
            // Each in-flight status emits its continuous signature on a fixed
            // cadence: burn fire, poison bubbles, shock arcs, void vapor,
            // atk_up flame licks, resonance jamming sparks.
            // Fighters fall rigidly while the V2 engine is on.
            bool statV2 = Fx.V2;
            // This runs every tick before the engine branch, so switching engines updates how
            // fighters fall at once.
            for (int f = 0; f < 2; f++)
                if (F[f] != null) F[f].RigidFall = statV2;
            if (statV2) { StatusTickV2(dt); return; }
            _emitT += dt;
            // The legacy dressing fires at most once every 0.09 s. The accumulator resets to zero,
            // so leftover time is discarded rather than carried over.
            if (_emitT < 0.09f) return;
            _emitT = 0f;
            for (int f = 0; f < 2; f++)
            {
                var fv = F[f]; if (fv == null) continue;
                if (_look[f, 0])
                    Fx.Flames(fv.HeadWorld + Vector3.down * 0.3f,
                        ArenaColors.Thermal, 2, 1.2f, 0.26f, 0.45f, 0.45f, null, 2f);
                if (_look[f, 2])  // bubbles rising from the body
                {
                    var ps = PSpec.Make(Spr.Bubble, FxBlend.Add,
                        ArenaColors.Corrosive.Main,
                        new Color(0.5f, 0.9f, 0.3f, 0f), 0.08f, 0.16f, 0.9f, 0.4f);
                    ps.Gravity = -1.2f;
                    Fx.P.Burst(fv.CenterWorld, 1, ps, Vector3.up, 2f, 0.55f);
                }
                if (_look[f, 4] && Fx.R() < 0.35f)
                    Fx.Arcs(fv.CenterWorld, new Pal(0xFFFFFF, 0x9FE8FF, 0x3AA0FF), 1, 0.9f, 0.1f, 0.035f);
                if (_look[f, 5])  // void vapor rising around the void state
                {
                    var ps = PSpec.Make(Spr.Soft, FxBlend.Glow,
                        ArenaColors.Void.Main, new Color(0.2f, 0.05f, 0.4f, 0f),
                        0.12f, 0.04f, 0.9f, 0.6f);
                    ps.Gravity = -1.6f;
                    Fx.P.Burst(fv.CenterWorld, 1, ps, Vector3.up, 1.2f, 0.6f);
                }
                if (_look[f, 6])  // atk_up licks upward from the feet
                {
                    var ps = PSpec.Make(Spr.Flame, FxBlend.Add,
                        ArenaColors.Hex(0xFF9A5A, 1f), new Color(1f, 0.2f, 0.2f, 0f),
                        0.22f, 0.12f, 0.5f, 1.2f);
                    ps.Gravity = -2f;
                    Fx.P.Burst(fv.FeetWorld, 1, ps, Vector3.up, 0.4f, 0.8f);
                }
                if (_look[f, 8] && Fx.R() < 0.4f)  // resonance jamming spark
                    Fx.P.Burst(fv.HeadWorld, 2,
                        PSpec.Make(Spr.Dot, FxBlend.Add, ArenaColors.Status("jam"),
                            ArenaColors.Status("jam"), 0.1f, 0.1f, 0.12f, 0f),
                        Vector3.up, 2f, 0.6f);
            }
        }

        // ---- Engine V2 director dressing -------------------------------
        float VR()  => (float)_v2Rnd.NextDouble();
        float VS()  => (float)_v2Rnd.NextDouble() * 2f - 1f;

        static Color Clr(Color c) => new Color(c.r, c.g, c.b, 0f);
        static Color Alp(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>The V2 effects hub; the per-fighter state is reset
        /// whenever the hub is swapped so no shape or circuit dangles.</summary>
        Fx2 Hub()
        {
            var hub = Fx.X2;
            // When the hub instance changes, shapes held from the old hub belong to it. The
            // references are dropped so nothing here tries to end or kill them through the new
            // hub.
            if (hub != _v2Hub) { _v2Hub = hub; ResetV2(); }
            return hub;
        }
        void ResetV2()
        {
            for (int i = 0; i < 2; i++)
            {
                _guardGlobe[i] = null;
                _koCircuit[i] = null;
                _sparkT[i] = 0f;
                _downT[i] = 0f;
                // −1 marks that no status light is held. The clear path treats only positive ids
                // as live lights.
                _stLight[i] = -1;
                _stLightKind[i] = -1;
                for (int s = 0; s < 9; s++)
                {
                    _stNext[i, s] = 0f;
                    for (int k = 0; k < 5; k++) _v2Look[i, s, k] = null;
                }
            }
        }

        /// <summary>Continuous-status count scaled by the hub density and the
        /// pushed count factor, never below one.</summary>
        static int N2(Fx2 x, float n)
            => Mathf.Max(1, Mathf.RoundToInt(n * x.Density * FxScale.Count));

        /// <summary>Motif roll for the low-intensity accents.</summary>
        bool Dense(Fx2 x) => x.Density >= 1f || VR() < x.Density;

        /// <summary>The horizontal direction toward the camera, so nothing is
        /// dressed onto the face.</summary>
        Vector3 EyeFlat(Vector3 at)
        {
            var cam = Fx.Eye;
            var d = cam != null ? cam.transform.position - at : Vector3.back;
            d.y = 0f;
            // When the camera sits directly above the point, or no camera is set, the flattened
            // vector is near zero. In that case it falls back to world back, so callers always get
            // a unit direction.
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.back;
        }

        /// <summary>
        /// A surface point on the body at height <paramref name="u"/> (0 feet, 1
        /// crown), clamped off the camera-facing side so nothing dresses onto
        /// the face or chest.
        /// </summary>
        Vector3 BodyPt(FighterView f, float u, bool faceSafe)
        {
            var ft = f.Motion.position;
            var toward = EyeFlat(ft);
            var lat    = Vector3.Cross(Vector3.up, toward);
            // Uniform angle; above the waist it is pushed off the
            // camera-facing side (the face / chest).
            float ang = VR() * Mathf.PI * 2f;
            float cc = Mathf.Cos(ang), ss = Mathf.Sin(ang);
            // Above the waist, a sample whose cosine leans toward the camera (cc > −0.1) is
            // replaced with a cosine between −0.35 and −0.85. The point lands on the far side,
            // while the sine keeps its side-to-side spread.
            if (faceSafe && u > 0.45f && cc > -0.1f) cc = -0.35f - 0.5f * VR();
            var rd = toward * cc + lat * ss;
            // If the combined direction is near zero length, the point falls back to straight away
            // from the camera. Normalising a zero vector would give no usable offset.
            rd = rd.sqrMagnitude > 1e-6f ? rd.normalized : -toward;
            // The offset is a fraction of the half width: the lower body uses
            // the narrower belt, the upper body the wider one.
            float torso = u < 0.5f ? 0.58f : 0.68f;
            float off = f.HalfWidth * torso * (0.85f + 0.2f * VR());
            return ft + Vector3.up * (u * f.StandHeight) + rd * off;
        }

        /// <summary>A shell direction around the fighter (for guard and frost
        /// motes), leaning upward, mirrored off the camera-facing side so motes
        /// never land on the face.</summary>
        Vector3 ShellDir(Vector3 centre, bool faceSafe)
        {
            // Height runs from 0.12 to 1 before normalising, so shell directions always point
            // upward of the horizon.
            var d = new Vector3(VS(), 0.12f + 0.88f * VR(), VS());   // y = up
            d.Normalize();
            if (faceSafe && d.y < 0.75f)
            {
                var toward = EyeFlat(centre);
                float dot = d.x * toward.x + d.z * toward.z;
                // A direction that leans toward the camera by more than 0.2 is mirrored across the
                // plane facing the camera. Only its horizontal part toward the camera flips, and
                // its height is kept.
                if (dot > 0.2f) { d -= toward * (2f * dot); d.Normalize(); }
            }
            return d;
        }

        /// <summary>
        /// The continuous-status dispatch through the V2 effects hub: the
        /// knockout clock, the ultimate motes, the stun stars on their own
        /// period, then each active status's step on a fixed cadence, and the
        /// status light.
        /// </summary>
        void StatusTickV2(float dt)
        {
            var x = Hub();
            KoTickV2(x, dt);
            UltMotesV2(x, dt);
            // The stun star is a timer and not on the burn cadence, so it is
            // judged every frame against its own period.
            _v2Clock += dt;
            for (int f = 0; f < 2; f++)
                if (_look[f, 3] && F[f] != null && _v2Clock >= _stNext[f, 3])
                    StunTrioV2(x, f, F[f]);
            _v2EmitT += dt;
            // Every other status step waits for this shared 0.09 s gate. Within it, some steps
            // also pace themselves through Due.
            if (_v2EmitT < 0.09f) return;
            _v2EmitT = 0f;
            for (int f = 0; f < 2; f++)
            {
                var fv = F[f]; if (fv == null) continue;
                if (_look[f, 0]) BurnStepV2(x, fv);
                if (_look[f, 1]) FreezeStepV2(x, f, fv);
                if (_look[f, 2]) PoisonStepV2(x, fv);
                if (_look[f, 4]) ShockStepV2(x, f, fv);
                if (_look[f, 5]) VoidStepV2(x, f, fv);
                if (_look[f, 6]) AtkUpStepV2(x, f, fv);
                if (_look[f, 7]) DefDownStepV2(x, f, fv);
                if (_look[f, 8]) JamStepV2(x, f, fv);
                StatusLightV2(x, f, fv);
            }
        }

        /// <summary>The knockout hit: slow motion, an impact frame, a
        /// desaturation and radial zoom, the knockout camera with a heavier
        /// punch and trauma, the fall cue and clip, a white flash, the
        /// shockwave and short circuit on the body, the K.O. banner and the
        /// status looks cleared.</summary>
        void KoBeatV2(Beat b)
        {
            var fv = F[b.Target];
            var t = Tune.react;
            // The extra 0.45 s keeps the slow motion running through the fall cue and the zoom
            // started below.
            SlowMo(t.koSlow, t.koSlowSec + 0.45f);
            if (Present != null)
            {
                Present.ImpactFrame(2);
                Present.Desaturate(0.45f);
                Present.Zoom(Fx.Uv(fv.CenterWorld), 0.22f, 0.12f);  // violent, on the fall
            }
            if (Cam != null)
            {
                Cam.Go(Cam.Ko(b.Target), false);
                Cam.Punch(t.koPunch);        // heavier grade: harder punch
                Cam.Trauma(t.koTrauma);      // and heavier shake
            }
            fv.Cue(FightCue.KoFall, 0);
            Clip(fv, "ko", out _);
            fv.Flash(Color.white, 0.8f, 0.1f);
            // The knockout field is drawn at the target's growth scale. Pop runs in finally so a
            // throw cannot leave the scale stack unbalanced for later effects.
            FxScale.Push(GrowOf(b.Target), 1f, 1f);
            try { KoFieldV2(Hub(), fv); }
            finally { FxScale.Pop(); }
            Fx.Text.ShowBanner("K.O.", null, ArenaColors.Lost, 1f, 1.25f, true, 0.4f);
            Stage.Ring.Pulse(1f);
            // The status looks are cleared before the knockout state is recorded. A knocked-out
            // fighter keeps no burn, freeze or other continuous dressing; the sync pass also drops
            // statuses at zero HP.
            ClearStatusLooksFor(b.Target);
            Feel("ko", b.Target);
            _koWinner = b.Actor;
            _koAt = ArenaT;
        }

        /// <summary>The knockout field on the falling body: the guard drops,
        /// a single shockwave and light flash, and a fresh short circuit.</summary>
        void KoFieldV2(Fx2 x, FighterView l)
        {
            // The side is masked to 0 or 1 so it can index the two-slot per-fighter arrays.
            int i = l.Side & 1;
            Guard.DropV2(i, 0.25f);     // a guarding body still falls (upright)
            _guardGlobe[i] = null;
            var c = l.CenterWorld;
            Fx2Kit.Shockwave(x, c, ArenaColors.Lost,
                Color.Lerp(ArenaColors.Lost, Color.white, 0.6f), 3.2f, 0.5f, false, -1f);
            Fx2Kit.LightFlash(x, c, Color.Lerp(ArenaColors.Lost, Color.white, 0.3f),
                0.85f, 2.4f, 0.3f, 0f);
            // Any earlier circuit on this body is killed first, so a second knockout never leaves
            // two circuits running.
            if (_koCircuit[i] != null) _koCircuit[i].Kill();
            _koCircuit[i] = Fx2Kit.ShortCircuit(x, l, 1f);
            // Clearing the down flag means the circuit only ends after the body has lain down and
            // then risen again.
            _koDown[i] = false;
        }

        /// <summary>Per-body knockout clock: the short circuit ends once the
        /// body rises again after having been down; while the body lies, code
        /// sparks pour at random intervals (denser over the first seconds),
        /// with an occasional cyan or white flicker.</summary>
        void KoTickV2(Fx2 x, float dt)
        {
            for (int i = 0; i < 2; i++)
            {
                var fv = F[i];
                var kc = _koCircuit[i];
                if (kc != null)
                {
                    // The circuit is ended only after the body has been seen lying and is now up.
                    // A circuit that starts while the body is still standing is therefore not cut
                    // short before the fall.
                    if (!kc.Alive) _koCircuit[i] = null;
                    else if (fv != null && fv.Lying) _koDown[i] = true;
                    else if (_koDown[i]) { kc.End(0.25f); _koCircuit[i] = null; }
                }
                // The down timer resets whenever the body is up. A zero timer then marks the next
                // frame lying as a fresh landing.
                if (fv == null || !fv.Lying) { _downT[i] = 0f; continue; }
                // On the first lying frame, the spark countdown starts from the landing delay
                // rather than from any leftover value.
                if (_downT[i] <= 0f) _sparkT[i] = KoSparkDelay;  // just planted
                _downT[i] += dt;
                if ((_sparkT[i] -= dt) > 0f) continue;
                // After each burst, the next one comes 0.15–0.40 s later.
                _sparkT[i] = 0.15f + 0.25f * VR();
                FxScale.Push(fv.Growth, 1f, 1f);  // hit growth-scales the sparks
                // For the first 1.4 s down, the sparks use a lower intensity of 0.55–0.75. After
                // that they use 0.7–1.0.
                try { Fx2Kit.CodeSparks(x, fv, _downT[i] < 1.4f
                    ? 0.55f + 0.2f * VR() : 0.7f + 0.3f * VR()); }
                finally { FxScale.Pop(); }
                // The rare flicker on the dying light.
                if (VR() < 0.35f)
                    fv.Flash(VR() < 0.6f ? KoCyan : Color.white,
                        0.08f + 0.1f * VR(), 0.06f);
            }
        }

        /// <summary>The guard beat: the guard pose, any held v1 dome killed,
        /// the V2 guard globe raised, the guard move's anticipate and apply
        /// played, the guard camera shot, the GUARD pop and the bar update.</summary>
        void GuardBeatV2(Beat b)
        {
            var fv = F[b.Actor];
            Base(fv, "guard");
            var spec = MoveCatalog.Of("Standard Guard", "guard", "Neutral");
            ScaleFor(spec);
            // Any dome from the other engine is killed, so a guard never shows both a dome and a
            // globe.
            if (_guardDome[b.Actor] != null)     // confirm any held v1 dome dead
            { _guardDome[b.Actor].Kill(); _guardDome[b.Actor] = null; }
            FxScale.Push(_mvSize, _mvCount, _mvLife);
            // Pop in finally keeps the scale stack balanced even if raising the globe throws.
            try { _guardGlobe[b.Actor] = Guard.RaiseV2(Hub(), fv, 60f); }
            finally { FxScale.Pop(); }
            _ctx = new MoveCtx { Fx = Fx, A = fv, D = F[1 - b.Actor], Spec = spec,
                                 Slot = "guard", Element = "Neutral",
                                 Pal = PalOf(spec, ArenaColors.Neutral), Outcome = "",
                                 Power = Tune.Slot("guard").power };
            _move = MoveFxLib.Create(spec.Identity);
            _move.X = _ctx;
            MoveCall(0, 0f);           // anticipate
            MoveCall(1, 0f);           // apply
            if (Cam != null) CamShot(Tune.Slot("guard").shot, b.Actor, 1 - b.Actor);
            Fx.Text.Spawn(fv.HeadWorld + Vector3.up * 0.6f, "GUARD",
                PopKind.Status, ArenaColors.Neutral.Main);
            SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1,
                   b.Actor == 0 ? b.En0 : b.En1, false);
            Feel("guard", b.Actor);
        }

        /// <summary>Per-frame guard poses from each fighter's guarding state,
        /// the guard dome and globe let go when the guard ends, and the phase
        /// cleared once its time is up.</summary>
        void ReadyPosesV2()
        {
            for (int i = 0; i < 2; i++)
            {
                bool g = St.Participants[i].Guarding;
                // The guard pose is only applied while choreography is on, but dropping it below
                // happens regardless.
                if (g && F[i].Base != "guard" && ChoreoOn) F[i].SetBase("guard");
                if (!g && F[i].Base == "guard")
                {
                    F[i].SetBase("stance");
                    // Let go cued off-stance: the dome's own fade lets it go.
                    if (_guardDome[i] != null && _guardDome[i].Alive)
                        _guardDome[i].Life = _guardDome[i].Age + 0.25f;
                    _guardDome[i] = null;
                }
                // If the guard ended without a stance cue, the globe is
                // dropped rather than left hanging.
                if (!g && (_guardGlobe[i] != null
                    || Guard.Globes[i] != null))
                { Guard.DropV2(i, 0.25f); _guardGlobe[i] = null; }
            }
            // A negative unphase time means nothing is pending. After unphasing, it is set back to
            // −1 so the reset runs only once.
            if (_unphaseAt > 0f && ArenaT > _unphaseAt)
            {
                F[0].Phased = F[1].Phased = false;
                _unphaseAt = -1f;
            }
        }

        /// <summary>The status-look sync under V2: each fighter's statuses
        /// gained or lost since the last pass switch their looks on or off,
        /// then the fighter's status flags and body tint are updated.
        /// <paramref name="cue"/> is off for silent passes: the looks are
        /// rebuilt without status cues or the thaw shatter.</summary>
        void SyncStatusLooksV2(bool cue)
        {
            if (St == null) return;
            var x = Hub();
            for (int i = 0; i < 2; i++)
            {
                var p = St.Participants[i];
                var fv = F[i];
                for (int s = 0; s < StatusOrder.Length; s++)
                {
                    // A fighter at zero HP or below shows no status looks, even if the status is
                    // still held.
                    bool on = StatusEffects.Has(p, StatusOrder[s]) && p.CurrentHp > 0;
                    // Only changes are acted on. Repeated passes with unchanged statuses create
                    // and end nothing.
                    if (on == _look[i, s]) continue;
                    _look[i, s] = on;
                    if (cue) CueStatus(fv, StatusOrder[s], on);
                    if (_lookShape[i, s] != null)
                    {
                        _lookShape[i, s].Kill();
                        _lookShape[i, s] = null;
                    }
                    if (on) LookOnV2(x, i, s, fv);
                    else LookOffV2(x, i, s, fv, cue);
                }
                fv.Frozen = _look[i, 1];
                fv.Stunned = _look[i, 3];
                fv.Shocked = _look[i, 4];
                fv.Poisoned = _look[i, 2];
                fv.Burning = _look[i, 0];
                fv.Jammed = _look[i, 8];
                // Burn takes priority over freeze, and freeze over poison. At half strength and
                // 0.35 weight, the tint goes to zero when none of the three is active.
                var tint = fv.Burning ? ArenaColors.Status("burn") :
                           fv.Frozen ? ArenaColors.Status("freeze") :
                           fv.Poisoned ? ArenaColors.Status("poison") : Color.black;
                fv.Tint(tint * 0.5f, fv.Burning || fv.Frozen || fv.Poisoned ? 0.35f : 0f);
            }
        }

        void LookOnV2(Fx2 x, int i, int s, FighterView f)
        {
            // Any shapes left in this status slot are killed first. Turning a look on twice then
            // cannot stack two ice cages or two sigils on the same fighter.
            KillLookV2(i, s);
            // Setting the next due time to the current clock makes the first Due or stun check
            // pass on the very next tick. The look therefore dresses at once instead of waiting a
            // full cadence.
            _stNext[i, s] = _v2Clock;   // first step dresses now
            // The figure growth scales the dress, floored at a small size.
            float gs = FxScale.W * Mathf.Max(0.05f, FxScale.Size);
            if (s == 1)         // freeze: ice cage, frost plate, crystal drips
            {
                var pal = ArenaColors.Cryo;
                var ft = f.Motion;
                var wc = Guard.GlobeCentre(f);
                float R = Guard.GlobeRadius(f) * 0.94f;   // just inside the cage
                float depth = f.FeetWorld.y;              // ice plate level
                // One frost globe = the single passive ice cage.
                var ring = x.M.Globe(wc, R / gs, pal.Main, pal.Core,
                    600f, GlobeStyle.Frost, -1);
                ring.A0 = 0.8f; ring.Follow = ft; ring.FollowOffset = wc - ft.position;
                _v2Look[i, s, 0] = ring;
                // One frost plate at the feet, its span fit to the sphere's
                // chord at that height.
                float dy = wc.y - depth;
                // This is the half-chord of the cage sphere at feet height: sqrt(R² − dy²). For
                // example, R = 1.0 and dy = 0.6 give 0.8. The 0.04 floor keeps the square root
                // real and at least 0.2 when the feet lie at or beyond the sphere's edge.
                float kr = Mathf.Sqrt(Mathf.Max(0.04f, R * R - dy * dy));
                var coreC = new Vector3(wc.x, depth, wc.z);
                var plate = x.M.Decal(coreC,
                    DecalKind.Frost, Alp(Color.Lerp(pal.Core, Color.white, 0.4f), 0.8f),
                    pal.Main, Mathf.Max(kr * 1.3f, f.HalfWidth * 1.15f) / gs, 600f, 0.4f, 2.5f);
                plate.Follow = ft; plate.FollowOffset = plate.Pos - ft.position;
                _v2Look[i, s, 1] = plate;
                // And three bent crystals rising from the floor plate.
                var eye = EyeFlat(wc);
                var latF = Vector3.Cross(Vector3.up, eye);
                float reach = Mathf.Max(kr, f.HalfWidth * 0.85f);
                for (int d = 0; d < 3; d++)
                {
                    // The base angle is 1.3 rad and the step is 1.84 rad, so the three crystals
                    // sit at about 1.3, 3.14 and 4.98 rad. That keeps them spread around the back
                    // and sides, with ±0.2 rad of jitter.
                    float ang = 1.3f + d * 1.84f + VS() * 0.2f;   // ~105° apart, jittered
                    var div = eye * Mathf.Cos(ang) + latF * Mathf.Sin(ang);
                    var at = new Vector3(wc.x, depth, wc.z) + div * reach;
                    var drip = x.M.Crystal(at, (Vector3.up + div * 0.45f).normalized,
                        pal.Main, Color.white, 0.17f, 0.32f + 0.14f * VR(),
                        600f, 3);
                    drip.Follow = ft; drip.FollowOffset = at - ft.position;
                    _v2Look[i, s, 2 + d] = drip;
                }
            }
            else if (s == 7)    // def_down: the cracked sigil above the head
            {
                var buddy = f.Motion.position + Vector3.up * 3.3f;
                var bud = x.M.Sigil(buddy, Spr2.Cracked,
                    ArenaColors.Status("def_down"), 0.5f, 600f, false);
                bud.A0 = 0.85f;
                bud.Follow = f.Motion; bud.FollowOffset = Vector3.up * 3.3f;
                _v2Look[i, s, 0] = bud;
            }
        }

        void LookOffV2(Fx2 x, int i, int s, FighterView f, bool cue)
        {
            var ic = _v2Look[i, s, 0];
            // The thaw shatter plays only on cued passes and only while the cage is still alive.
            // Silent rebuilds and cages that have already faded make no burst.
            if (s == 1 && cue && ic != null && ic.Alive)    // thaw: the shatter
            {
                Fx2Kit.IceShatter(x, f.CenterWorld, ArenaColors.Cryo, 6, 2.6f, 0.7f);
                Fx2Kit.LightFlash(x, f.CenterWorld, ArenaColors.Cryo.Main,
                    0.4f, 1.6f, 0.25f, 0f);
            }
            EndLookV2(i, s, 0.3f);
        }

        void EndLookV2(int i, int s, float seconds)
        {
            for (int k = 0; k < 5; k++)
            {
                var e = _v2Look[i, s, k];
                if (e != null && e.Alive) e.End(seconds);
                _v2Look[i, s, k] = null;
            }
        }

        void KillLookV2(int i, int s)
        {
            for (int k = 0; k < 5; k++)
            {
                var e = _v2Look[i, s, k];
                if (e != null && e.Alive) e.Kill();
                _v2Look[i, s, k] = null;
            }
        }

        /// <summary>Fades out every continuous-status look of a fighter and
        /// its status light. _look is already cleared.</summary>
        void ClearStatusLooksV2(int i)
        {
            var x = Hub();
            for (int s = 0; s < 9; s++) EndLookV2(i, s, 0.2f);
            // Only light ids above zero are treated as held, and the light is faded only if the
            // hub still reports it alive.
            if (_stLight[i] > 0 && x.L.Alive(_stLight[i]))
                x.L.Fade(_stLight[i], 0f, 0.2f);
            _stLight[i] = -1; _stLightKind[i] = -1;
        }

        /// <summary>Each continuous body's cadence clock: true when the step
        /// is due, and the next one is scheduled.</summary>
        bool Due(int i, int s, float next)
        {
            // The next step is scheduled from the current clock, not the previous due time. A late
            // step therefore delays the ones after it instead of catching up.
            if (_v2Clock < _stNext[i, s]) return false;
            _stNext[i, s] = _v2Clock + next;
            return true;
        }

        /// <summary>Burn step: rising flame licks with an occasional lifting
        /// ember.</summary>
        void BurnStepV2(Fx2 x, FighterView f)
        {
            if (Dense(x))
            {
                var ps = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, Fx2Atlas.ElementIndex("Thermal"),
                    0.18f, 0.28f, 0.5f, 0.1f);
                ps.Up = 0.75f;
                ps.Gravity = -0.5f;
                ps.Drag = 1.6f;
                ps.Hot = 0.35f;
                ps.FadeIn = 0.18f;
                ps.Erode1 = 0.65f;
                ps.Edge = 0.5f;
                ps.Fps = 22f;
                x.P.Emit(BodyPt(f, 0.06f + 0.4f * VR(), true), Vector3.zero, ps);
            }
            // The ember chance is 50% at full density and scales down below that. Density above 1
            // does not raise it.
            if (VR() < 0.5f * Mathf.Min(1f, x.Density))
            {
                var pal = ArenaColors.Thermal;
                var ps = P2Spec.Make(Spr2.Ember, FxBlend.Add, pal.Core, Clr(pal.Main),
                    0.07f, 0.03f, 1.1f, 0.3f);
                ps.Up = 0.9f;
                ps.Gravity = -0.35f;
                ps.Drag = 1.1f;
                ps.Swirl = 1.8f;
                ps.Flicker = 0.6f;
                ps.Hot = 0.9f;
                ps.LifeJit = 0.4f;
                x.P.Emit(BodyPt(f, 0.15f + 0.45f * VR(), true),
                    new Vector3(VS(), 0.5f, VS()) * ps.Speed, ps);
            }
        }

        /// <summary>Freeze step: twinkling glints on the ice globe's shell
        /// and a trickle of cold mist at the feet.</summary>
        void FreezeStepV2(Fx2 x, int i, FighterView f)
        {
            var pal = ArenaColors.Cryo;
            var g = _v2Look[i, 1, 0];    // the passive ice globe
            // Glints follow the live cage position when it exists. Otherwise they fall back to the
            // computed globe centre, for example after the cage has ended.
            var wc = g != null && g.Alive ? g.Pos : Guard.GlobeCentre(f);   // core
            float R = Guard.GlobeRadius(f) * 0.94f;      // matching the globe
            if (VR() < 0.4f * Mathf.Min(1f, x.Density))
            {
                var ps = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white,
                    Clr(pal.Core), 0.2f, 0.05f, 0.4f, 0f);
                ps.Hot = 0.8f;
                ps.FadeIn = 0.3f;
                ps.Spin = 60f;
                ps.LifeJit = 0.3f;
                x.P.Emit(wc + ShellDir(wc, true) * R, Vector3.zero, ps);
            }
            // Mist paces itself through Due at every 0.26–0.42 s, on top of the shared 0.09 s
            // gate.
            if (Due(i, 1, 0.26f + 0.16f * VR()) && Dense(x))
            {
                var ps = P2Spec.Make(Spr2.Mist, FxBlend.Normal,
                    Alp(Color.Lerp(pal.Core, Color.white, 0.5f), 0.3f),
                    Alp(pal.Core, 0f), 0.45f, 1f, 1.5f, 0.3f);
                ps.Drag = 1.1f;
                ps.FadeIn = 0.25f;
                ps.Spin = 15f;
                ps.LifeJit = 0.3f;
                float a = VR() * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                x.P.Emit(new Vector3(wc.x, f.FeetWorld.y + 0.3f, wc.z)
                    + dir * (f.HalfWidth * 0.8f), dir * ps.Speed, ps);
            }
        }

        /// <summary>Poison step: rising bubbles, the occasional goo drip
        /// falling to the floor, and low creeping cloud puffs about the
        /// form.</summary>
        void PoisonStepV2(Fx2 x, FighterView f)
        {
            var pal = ArenaColors.Corrosive;
            if (Dense(x))
            {
                var ps = P2Spec.Make(Spr2.Bubble, FxBlend.Add,
                    Alp(pal.Main, 0.9f), Clr(pal.Core), 0.07f, 0.14f, 0.9f, 0.15f);
                ps.Up = 0.55f;
                ps.Gravity = -0.4f;
                ps.Drag = 1.3f;
                ps.Swirl = 1.4f;
                ps.Hot = 0.25f;
                ps.FadeIn = 0.15f;
                x.P.Emit(BodyPt(f, 0.2f + 0.4f * VR(), true), Vector3.zero, ps);
            }
            if (VR() < 0.25f * Mathf.Min(1f, x.Density))   // sparse goo
            {
                var ps = P2Spec.Make(Spr2.GooDrip, FxBlend.Glow, pal.Main, pal.Deep,
                    0.09f, 0.06f, 1f, 0f);
                // The drip falls under strong gravity and dies on touching the floor, so no goo
                // pools below the body.
                ps.Gravity = 5.5f;
                ps.Drag = 0.4f;
                ps.Floor = FloorHit.Die;
                ps.Hot = 0.3f;
                x.P.Emit(BodyPt(f, 0.12f + 0.3f * VR(), false), Vector3.zero, ps);
            }
            if (VR() < 0.2f * Mathf.Min(1f, x.Density))   // the low creeping cloud
            {
                var ps = P2Spec.Make(Spr2.SmokeB, FxBlend.Normal,
                    new Color(0.62f, 0.8f, 0.4f, 0.28f), new Color(0.5f, 0.66f, 0.3f, 0f),
                    0.16f, 0.4f, 0.8f, 0.1f);
                ps.Up = 0.55f;
                ps.Drag = 1.4f;
                ps.Spin = 30f;
                x.P.Emit(BodyPt(f, 0.2f + 0.25f * VR(), true), Vector3.zero, ps);
            }
        }

        // Stun: every StunPeriod three stars orbit above the head, each
        // living two periods, with two glints orbiting the other way just
        // above them. The period is rescheduled from the previous one, never
        // as a catch-up burst.
        void StunTrioV2(Fx2 x, int i, FighterView f)
        {
            // Rescheduling from the previous due time keeps the stars on a steady beat. If the
            // clock has already passed that time, for example after a long frame or a pause, the
            // schedule restarts from now. This way a run of missed periods never spawns as one
            // burst.
            _stNext[i, 3] += StunPeriod;       // never a catch-up burst
            // After the increment, a due time still at or behind the clock means at least one
            // whole period was skipped. Jumping ahead to the clock plus one period drops the
            // backlog.
            if (_stNext[i, 3] <= _v2Clock) _stNext[i, 3] = _v2Clock + StunPeriod;
            // The orbit height follows the figure, clamped to a readable band.
            var gold = ArenaColors.Status("stun");
            // With the height clamped to 2.4–3.6, the stars stay readable on very short or very
            // tall figures.
            float top = Mathf.Clamp(f.StandHeight * 0.98f, 2.4f, 3.6f);
            var carrier = P2Spec.Make(Spr2.Star4, FxBlend.Add, gold, gold,
                0.27f, 0.27f, 0.9308423f, 0f);
            // No life jitter keeps all three stars synchronised across each period.
            carrier.LifeJit = 0f;
            carrier.FadeIn = 0.28f;
            carrier.Hot = 0.6f;
            carrier.Spin = 140f;
            x.P.Orbiting(f.Motion, Vector3.up * top, 3, carrier, 0.55f, 4.5f, 0f);
            // Glints orbiting just above the stars, fading into their colour.
            var spark = P2Spec.Make(Spr2.Glint, FxBlend.Add, Color.white, Clr(gold),
                0.16f, 0.06f, 0.6f, 0f);
            spark.LifeJit = 0.2f;
            spark.FadeIn = 0.3f;
            spark.Hot = 0.8f;
            // The negative angular speed makes the glints orbit opposite to the stars.
            x.P.Orbiting(f.Motion, Vector3.up * (top + 0.12f), 2, spark, 0.36f, -6f, 0f);
        }

    }
}
