/*
 * Plays the visual, text and feel reactions for several kinds of battle beats: heals, passive
 * triggers, refract hits, failed casts, phasing and the start of an ultimate. Each handler reads
 * fighter views from F by the beat's side indices and spawns effects through the hub returned by
 * Hub(). Most handlers then refresh bars with SetBar and report a tag to Feel. The ultimate start
 * stores the side, a timer, the cut-in length and a palette in shared fields, and UltMotesV2 reads
 * those fields every frame to keep spawning motes until that window passes. The later members
 * expose phase queries and run the between-rounds transition, where TransitionBegin plays the
 * entry reaction and TransitionTick waits a kind-dependent delay, then advances the plan once,
 * guarded by _trStepped.
 */
using System;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;
using Buddies.Arena.Kit;
using Buddies.Arena.Moves;
using Buddies.Arena.Stage;
using Buddies.Core;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using UnityEngine;

namespace Buddies.Arena.Director
{
    public sealed partial class BattleDirector
    {
        void HealBeatV2(Beat b)
        {
            FighterView a = F[b.Actor];
            Color gc = ArenaColors.Heal;
            Fx2 x = Hub();
            x.P.Burst(a.CenterWorld, 16, P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.Lerp(gc, Color.white, .4f), Clr(gc), .13f, .05f, 1f, 1.2f) with
            { Up = 1.4f, Drag = CloseMatch, Gravity = -.4f, Swirl = 1.3f, Hot = .5f, Flicker = .25f }, Vector3.up, 2f, .6f);
            x.P.Burst(a.CenterWorld, 6, P2Spec.Make(Spr2.Plus, FxBlend.Add, gc, Clr(gc), .2f, .14f, .85f, .9f) with
            { Up = 1.1f, Drag = 1.6f, Hot = .4f, FadeIn = .15f }, Vector3.up, 1.6f, .5f);
            // The ring spawns 2.4 units above the feet and its tick callback lowers it from there.
            Fx2Shape hr = x.M.Ring(a.FeetWorld + Vector3.up * 2.4f, Vector3.up, gc, Color.white, .9f, .9f, .55f, .06f); hr.Fade = .3f;// FXSHOW-V2:sustain ring sinks to the feet
            // Height is recomputed from FeetWorld on every tick, so the ring follows a moving
            // fighter: k at 0 puts it 2.4 up, at .5 it sits 1.2 up, at 1 it reaches the feet.
            hr.OnTick = (s, k) => { s.Pos = a.FeetWorld + Vector3.up * (2.4f * (1f - k)); };
            P2Spec core = P2Spec.Make(Spr2.HexFill, FxBlend.Add, gc, Clr(gc), .18f, .14f, .3f, 0f) with { FadeIn = .2f, Hot = .4f, LifeJit = .4f }; // FXSHOW-V2:sparkle pool over the body
            for (int i = 0, n = N2(x, 6); i < n; i++) x.P.Emit(BodyPt(a, .15f + .6f * VR(), true), Vector3.zero, core);
            Fx2Kit.LightFlash(x, a.CenterWorld, gc, .5f, 1.8f, .6f);
            Fx.Text.Spawn(a.HeadWorld + Vector3.up * .4f, "+" + b.Amount, PopKind.Heal, gc);
            a.Flash(gc, .35f, .3f);
            // Only the actor's own bar changes, taking Hp0/En0 when Actor is 0 and Hp1/En1
            // otherwise.
            SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1, b.Actor == 0 ? b.En0 : b.En1);
            Feel("heal", b.Actor);
        }

        void PassiveBeatV2(Beat b)
        {
            FighterView a = F[b.Actor];
            PassiveInfo p = Passives.ByKey(b.Status);
            Fx2 x = Hub();
            // An unknown status key leaves p null, and the raw status string is then shown as the
            // label.
            string label = p != null ? p.Label : b.Status;
            // A status with no case here gets no dedicated effects, but it still gets the label
            // popup, both bar refreshes and the Feel call below the switch.
            switch (b.Status)
            {
                // Each passive has its own read.
                case "regen":
                    {
                        Color rc = ArenaColors.Heal;
                        x.P.Burst(a.CenterWorld, 10, P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.Lerp(rc, Color.white, .4f), Clr(rc), .12f, .04f, .9f, .8f) with
                        { Up = 1.4f, Drag = 1.6f, Gravity = -.5f, Swirl = 1.4f, Hot = .4f }, Vector3.up, 2f, .5f);
                        x.P.Burst(a.CenterWorld, 4, P2Spec.Make(Spr2.Plus, FxBlend.Add, rc, Clr(rc), .17f, .12f, .8f, .6f) with
                        { Up = 1f, Drag = CloseMatch, Hot = .4f, FadeIn = .15f }, Vector3.up, 1.4f, .5f);
                        Fx2Kit.LightFlash(x, a.CenterWorld, rc, .35f, 1.6f, .45f);
                        Fx.Text.Spawn(a.HeadWorld + Vector3.up * .3f, "+" + b.Amount, PopKind.Heal, ArenaColors.Heal);
                        break;
                    }
                case "overclock":
                    {
                        Color ec = ArenaColors.Energy;
                        Fx2Kit.SparkShower(x, a.CenterWorld, Color.white, ec, 10, 3.2f, Vector3.up, 1.4f);
                        x.M.Sigil(a.CenterWorld - EyeFlat(a.CenterWorld) * .5f + Vector3.up * .3f, Spr2.Gear, ec, .9f, .45f, false).Spin = 240; // FXSHOW-V2:die face sigil lift
                        Fx2Kit.LightFlash(x, a.CenterWorld, ec, .45f, 1.6f, .3f, .3f);
                        Fx.Text.Spawn(a.HeadWorld + Vector3.up * .3f, "+" + b.Amount + " EN", PopKind.Energy, ArenaColors.Energy);
                        break;
                    }
                case "lifesteal":
                    {
                        // A non-negative Target is used as is; otherwise the other side is picked
                        // with 1 - Actor, so actor 1 with Target -1 reads F[0].
                        FighterView foe = F[b.Target >= 0 ? b.Target : 1 - b.Actor];
                        Color lc = ArenaColors.Hex(0xFF80C0);
                        P2Spec lh = P2Spec.Make(Spr2.Heart, FxBlend.Add, lc, ArenaColors.Hex(0xFF3A8A), .18f, .11f, 1.2f, 1.5f) with { Hot = .4f }; // FXSHOW-V2:burst heartbeat
                        // The hearts launch at the foe and home in on the actor's Motion
                        // transform, so the drained health visibly travels back.
                        x.P.Homing(foe.CenterWorld, 10, lh, a.Motion, Vector3.up * 1.2f, 9f, .5f); // FXSHOW-V2:flies back to the sustainer
                        Fx2Kit.LightFlash(x, foe.CenterWorld, lc, .35f, 1.4f, .3f);
                        Fx.Text.Spawn(a.HeadWorld + Vector3.up * .3f, "+" + b.Amount, PopKind.Heal, lc);
                        break;
                    }
                case "laststand":
                    {
                        FighterView tgt = F[b.Target >= 0 ? b.Target : 1 - b.Actor];
                        Pal sc = ArenaColors.Kinetic;
                        P2Spec fs = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, 6, .3f, .5f, .55f, 1.4f) with
                        { Up = 1.6f, Gravity = -1f, Drag = 2f, Hot = .45f, Erode1 = .7f, Edge = .55f }; // FXSHOW-V2:burst burn
                        x.P.Burst(a.FeetWorld + Vector3.up * .2f, 14, fs, Vector3.up, .7f, .5f);
                        Fx2Kit.Embers(x, a.FeetWorld + Vector3.up * .5f, sc, 6, 10, .6f);
                        Fx2Kit.Shockwave(x, a.FeetWorld, sc.Main, Color.white, 1.6f, .35f, true);
                        Fx2Kit.LightFlash(x, a.CenterWorld, sc.Main, .6f, 1.8f, .4f, .4f);
                        // The damage number goes over the target, while the fire, embers and
                        // shockwave play at the actor's feet.
                        Fx.Text.Spawn(tgt.HeadWorld + Vector3.up * .6f, "-" + b.Amount, PopKind.Damage, ArenaColors.Gold);
                        break;
                    }
                case "bulwark":
                    {
                        Color bc = ArenaColors.Hex(0x88AAFF);
                        x.M.Sigil(a.CenterWorld - EyeFlat(a.CenterWorld) * .6f, Spr2.SigilHex, bc, 1.6f, .45f, false); // FXSHOW-V2:passive ward
                        Fx2Kit.Shockwave(x, a.CenterWorld, bc, Color.white, 1.4f, .35f, false);
                        Fx2Kit.LightFlash(x, a.CenterWorld, bc, .4f, 1.6f, .4f);
                        Fx.Text.Spawn(a.HeadWorld + Vector3.up * .3f, "+" + b.Amount, PopKind.Heal, bc);
                        break;
                    }
                case "thorns":
                    {
                        FighterView atk = F[b.Target >= 0 ? b.Target : 1 - b.Actor];
                        Color tc = ArenaColors.Hex(0xFF6644);
                        Vector3 o = a.CenterWorld;
                        // The chevron ring is laid out in the camera's right/up plane so it faces
                        // the viewer; without an eye, world right and up are used instead.
                        Vector3 eyeRight = Fx.Eye != null ? Fx.Eye.transform.right : Vector3.right;
                        Vector3 eyeUp = Fx.Eye != null ? Fx.Eye.transform.up : Vector3.up;
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight directions at 45° steps: i=0 points along eyeRight and i=2
                            // along eyeUp.
                            Vector3 d = eyeRight * Mathf.Cos(i / 8f * Mathf.PI * 2f) + eyeUp * Mathf.Sin(i / 8f * Mathf.PI * 2f);
                            Fx2Shape th = x.M.Sigil(o + d * .9f, Spr2.Chevron, tc, .3f, .35f, false);
                            // The sprite is rotated to its direction angle minus 90°, so i=0 gets
                            // -90° and i=2 gets 0°.
                            th.Angle = (i / 8f * Mathf.PI * 2f) * Mathf.Rad2Deg - 90f;
                            // o and d are locals created inside this iteration, so each closure
                            // keeps its own direction; as k rises the chevron moves from radius .9
                            // to 1.4 and its alpha lerps to zero.
                            th.OnTick = (s, k) => { s.Pos = o + d * (.9f + k * .5f); s.Col = Clr(Vector4.Lerp(tc, new Vector4(tc.r, tc.g, tc.b, 0f), k)); };
                        }
                        x.M.Bolt(a.ChestWorld, atk.ChestWorld, Color.white, tc, .06f, .2f, 1, .3f, .05f); // FXSHOW-V2:thorns lash back
                        Fx2Kit.SparkShower(x, atk.ChestWorld, Color.white, tc, 8, 4f, atk.ChestWorld - a.ChestWorld, 1.2f);
                        Fx.Text.Spawn(atk.HeadWorld + Vector3.up * .4f, "-" + b.Amount, PopKind.Damage, ArenaColors.Hex(0xFF6644));
                        break;
                    }
            }
            // The passive's name sits higher than any case's number popup (1.35 up, against .3 to
            // .6) so the two don't overlap.
            Fx.Text.Spawn(a.HeadWorld + Vector3.up * 1.35f, label, PopKind.Status, ArenaColors.Hex(0x7CF0B0));
            // Both bars are refreshed because passives such as lifesteal and thorns change the
            // other side's values as well.
            SetBar(0, b.Hp0, b.En0, true); SetBar(1, b.Hp1, b.En1, true); Feel("passive", b.Actor);
        }

        void RefractBeatV2(Beat b)
        {
            FighterView a = F[b.Actor];
            FighterView t = F[b.Target];
            Fx2 x = Hub();
            Color rc = ArenaColors.Catalyst("refract");
            Vector3 from = a.ChestWorld, to = t.ChestWorld;
            Vector3 aim = Fx.Eye != null ? Fx.Eye.transform.up : Vector3.up;
            x.M.Beam(from, to, Color.white, rc, .3f, .35f); // core under the dispersion
            // Six coloured bands are drawn over the core beam, with hues evenly spaced at i/6.
            const int refR = 6;
            for (int i = 0; i < refR; i++)
            {
                Color band = Color.HSVToRGB(i / (float)refR, .65f, 1f);
                // The offset is centred on zero: i=0 gives -.225 and i=5 gives +.225.
                float lat = (i - (refR - 1) / 2f) * .09f;
                // Each band starts at a quarter of its offset and ends at 2.4 times it, so the
                // bands fan out toward the target; i=0 goes from -.056 to -.54 along aim.
                x.M.Beam(from + aim * (lat * .25f), to + aim * (lat * 2.4f),
                    Color.Lerp(band, Color.white, .5f), band, .06f, .3f);
            }
            // FXSHOW-V2:refract-line anchor glints at origin and target
            Fx2Kit.Glint(x, to, rc, 1.1f);
            Fx2Kit.Glint(x, from, Color.white, .7f);
            P2Spec rs = P2Spec.Make(Spr2.Glint, FxBlend.Add, Color.white, Clr(rc), .16f, .04f, .4f, 2.2f) with
            { Drag = 2.2f, Hot = .8f, Spin = 120 }; // FXSHOW-V2:beam landing shower
            for (int i = 0, n = N2(x, 10); i < n; i++) { // beam hit sparkle shower  // PARAM:beam-hit shower 10
                // The spec's start colour is set to a fresh random hue before each emit, so every
                // spark in the shower can differ.
                rs.C0 = Color.HSVToRGB(VR(), .45f, 1f); x.P.Emit(to, new Vector3(VS(), VS(), VS()) * rs.Speed, rs);
            }
            Fx2Kit.LightFlash(x, to, rc, .6f, 1.6f, .25f);
            // The target takes the light hurt reaction: clip, flash, cue and a .06 s hit stop.
            Clip(t, "hurt-light", out _);
            t.Flash(rc, .6f, .08f); t.Cue(FightCue.HurtLight, 0); HitStop(.06f);
            Fx.Text.Spawn(t.HeadWorld + Vector3.up * .4f, "-" + b.Amount, PopKind.Damage, rc);
            Fx.Text.Spawn(a.HeadWorld + Vector3.up * 1f, "REFRACT", PopKind.Callout, rc);
            // Only the target's bar changes here, and Feel is reported for the target side rather
            // than the caster.
            SetBar(b.Target, b.Target == 0 ? b.Hp0 : b.Hp1, b.Target == 0 ? b.En0 : b.En1, true); Feel("refract", b.Target);
        }

        void FailBeatV2(Beat b)
        {
            FighterView a = F[b.Actor];
            Fx2 x = Hub();
            // The cast clip plays even though the move fails, then the no-energy cue follows.
            Clip(a, "cast", out _);
            a.Cue(FightCue.NoEnergy, 0);
            Vector3 hand = a.HandWorld(true);
            Color mc = ArenaColors.Of(b.Element).Main;
            // The fizzle colour is the element's main colour pulled 55% toward a fixed grey, so it
            // reads muted next to a real cast.
            Color hot = Color.Lerp(mc, new Color(.55f, .57f, .62f), .55f);
            x.P.Emit(hand, Vector3.zero, P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Alp(mc, .8f), Clr(hot), .32f, .05f, .32f, 0f) with { Flicker = .7f, Hot = .3f });
            // These sparks fall under gravity 7 and die when they touch the floor.
            x.P.Burst(hand, 6, P2Spec.Make(Spr2.Spark, FxBlend.Add, hot, Clr(hot), .1f, .03f, .3f, 2f) with { Stretch = .04f, Hot = .3f, Drag = 2.5f, Gravity = 7f, Floor = FloorHit.Die, Flicker = .5f }, Vector3.up, 1.6f, 0f);
            Fx2Kit.Smoke(x, hand, new Color(.5f, .52f, .58f, .5f), 4, .5f, .8f);
            Fx.Text.Spawn(a.HeadWorld + Vector3.up * .7f, "NO ENERGY", PopKind.Status, ArenaColors.Immune);
            Feel("fail", b.Actor);
        }

        void PhasedV2(FighterView d)
        {
            Fx2 x = Hub();
            Color pc = ArenaColors.Phase;
            P2Spec wraith = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, Color.Lerp(pc, Color.white, .35f), Clr(pc), .12f, .06f, .6f, .9f) with
            { Drag = 2f, Up = .4f, Hot = .4f, Flicker = .5f, LifeJit = .35f };
            wraith.Erode1 = .9f; wraith.Edge = .6f;
            for (int i = 0, n = N2(x, 16); i < n; i++) // zero-g motes; erosion does the vanishing
            {
                // Every third mote (i = 0, 3, 6, …) uses the Pollen sprite and the rest use
                // PxSquare.
                wraith.Sprite = i % 3 == 0 ? Spr2.Pollen : Spr2.PxSquare;
                Vector3 p = BodyPt(d, .1f + .85f * VR(), true);
                // The outward push is flattened to the horizontal plane and measured from the
                // Motion transform's position.
                Vector3 away = p - d.Motion.position; away.y = 0f;
                // Velocity blends .6 of the outward direction with .4 of random jitter, scaled by
                // the spec's speed.
                x.P.Emit(p, (away.normalized * .6f + new Vector3(VS(), VS(), VS()) * .4f) * wraith.Speed, wraith);
            }
            x.D.Bulge(d.CenterWorld, .5f, -.012f, .25f); // the thin places of realspace
        }

        void UltBeginV2(Beat b, float dur, string shot)
        {
            _ultSide = b.Actor;
            _ultT = 0f;
            // The move name, or "?" when null, is recorded; the first time Add reports it as new,
            // the cut-in runs .62 s and the banner carries the ULTIMATE subtitle, and repeats get
            // .3 s.
            bool first = _ultSeen.Add(b.Move ?? "?");
            _ultLong = first ? .62f : .3f;     // FX2:cut-in  // PARAM:cut-in length 0.62/0.3
            FighterView a = F[b.Actor];
            // The "cutin" shot uses the camera's cut-in framing and turns the actor toward the
            // camera; any other shot name goes through CamShot.
            if (shot == "cutin") { Cam.Go(Cam.CutIn(b.Actor), true); a.LookAtCamera = true; }
            else CamShot(shot, b.Actor, b.Target);
            // The palette comes from the current context when one exists, otherwise from the
            // beat's element.
            Pal up = _ctx != null ? _ctx.Pal : ArenaColors.Of(b.Element);
            if (Present != null) { Present.SpeedLines(Fx.Uv(a.HeadWorld), 1f, _ultLong + .2f, up.Main); Present.Vignette(Color.black, .45f); }
            CutInV2(Hub(), a, up, _ultLong);
            var ct = _ctx != null ? Tune.Move(_ctx.Spec.Identity) : null;
            // The context palette colours the banner only when the tuning entry for the move's
            // identity has recolor set; otherwise the element's main colour is used.
            Color mc = ct != null && ct.recolor ? _ctx.Pal.Main : ArenaColors.Of(b.Element).Main;
            // The banner lasts the cut-in plus .35 s, and its last argument is .7 in landscape and
            // .4 otherwise.
            Fx.Text.ShowBanner((b.Move ?? "ULTIMATE").ToUpperInvariant(), first ? "ULTIMATE" : null,
                mc, _ultLong + .35f, .9f, false, Cam != null && Cam.Landscape ? .7f : .4f); // wide bar over the curtain
            Feel("ult-cutin", b.Actor);
        }

        void CutInV2(Fx2 x, FighterView a, Pal p, float len)
        {
            Vector3 aim = a.CenterWorld + Vector3.up * .35f;
            // The direction runs from the camera toward the aim point, or falls back to
            // -EyeFlat(aim) without an eye.
            Vector3 toCam = Fx.Eye != null ? aim - Fx.Eye.transform.position : -EyeFlat(aim);
            // A near-zero vector would normalize badly, so Vector3.forward stands in for it.
            toCam = toCam.sqrMagnitude > 1e-6f ? toCam.normalized : Vector3.forward;
            // The rays outlast the cut-in by .45 s.
            x.M.Rays(aim + toCam * 1.2f, p.Main, 2.6f, 16, len + .45f);
            // The palette and mote accumulator are reset here, and UltMotesV2 reads both on later
            // frames, so this must run before those ticks.
            _ultPal = p; _ultMoteAcc = 0f;
            P2Spec ms = UltMote(p); ms.Speed = CloseRival;
            x.P.Burst(a.FeetWorld + Vector3.up * .2f, 14, ms, Vector3.up, .7f, .9f);
        }

        /// <summary>The charge puff's motes, in the cutting Pixel's colours.</summary>
        static P2Spec UltMote(Pal p)
        {
            return P2Spec.Make(Spr2.GlowHot, FxBlend.Add, p.Core, Clr(p.Main), .11f, .03f, .9f, .15f) with
            { Up = 1.5f, Swirl = 1.4f, Drag = CloseRival, Gravity = -.3f, Hot = .6f, Flicker = .35f, FadeIn = .15f };
        }

        /// <summary>Dust motes lifting off the caster's feet while the big shot banks, so
        /// the hold reads as charging instead of a frozen portrait.  FX2:lift  // PARAM:charge puff motes/sec 36</summary>
        void UltMotesV2(Fx2 x, float dt)
        {
            // Motes spawn only while _ultT is between 0 and the cut-in length plus .15 s.
            if (_ultT < 0f || _ultT > _ultLong + .15f) return;
            FighterView a = F[_ultSide];
            if (a == null) return;
            // Whole motes spawn; the fraction carries into the next frame.
            _ultMoteAcc += 36f * Mathf.Min(1f, x.Density) * dt;
            int n = (int)_ultMoteAcc;
            if (n <= 0) return;
            _ultMoteAcc -= n;
            x.P.Burst(a.FeetWorld + Vector3.up * .2f, n, UltMote(_ultPal), Vector3.up, .7f, .9f);
        }

        /// <summary>
        /// Spark burst for a landed hit, coloured per move, plus a coin chime pitched up
        /// as the attacking side's combo climbs; heavier beats add a second high chime.
        /// </summary>
        void HitJuice(Beat b, FighterView attacker, FighterView defender, bool ko)
        {
            if (Fx == null || attacker == null || defender == null || b.Affinity == "immune")
                return;
            bool crit = b.Outcome == "crit";
            // Tiers are checked in order and the first match wins: KO 4, ultimate 3, crit 2, heavy
            // or weak affinity 1, else 0, so a critical KO still counts as 4.
            int beat = ko ? 4 : b.Action == "ultimate" ? 3 : crit ? 2
                     : b.Action == "heavy" || b.Affinity == "weak" ? 1 : 0;
            // This is the horizontal direction from attacker home to defender home; if the homes
            // coincide, the defender's backward facing is used before normalizing.
            Vector3 dir = defender.Home - attacker.Home; dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) dir = -defender.Forward;
            dir.Normalize();
            // The burst point is pulled from the defender's centre toward the attacker by 55% of
            // the defender's half-width.
            Vector3 near = defender.CenterWorld - dir * (defender.HalfWidth * .55f);
            Pal elPal = _ctx != null ? _ctx.Pal : ArenaColors.Of(b.Element);
            // The scale is pushed for the target and popped in finally, so a throwing burst never
            // leaves it pushed; the failure is logged only the first time via _juiceWarned.
            FxScale.Push(GrowOf(b.Target), 1f, 1f);
            try { FxJuice.Burst(Fx, near, dir, elPal, beat, b.Guarded, Present); }
            catch (Exception ex)
            {
                if (!_juiceWarned)
                {
                    _juiceWarned = true;
                    Debug.LogWarning("[ARENA] hit burst: " + ex.GetType().Name + " " + ex.Message);
                }
            }
            finally { FxScale.Pop(); }

            // The sound pans left when side 0 is hit and right when side 1 is hit.
            float pan = b.Target == 0 ? -0.18f : 0.18f;
            // The combo counts for one side only; a different attacker opens at 1.
            int streak = Mathf.Max(1, ComboSide == b.Actor ? Combo : 1);
            try
            {
                // Guarded hits skip the combo chime, and its fourth argument grows by LiveThink
                // for each beat tier.
                if (!b.Guarded)
                    Buddies.Scan.Sfx.PlayPitched("coin", Mathf.Min(7, streak - 1), streak > 8 ? 12f : 0f,
                        0.3f + LiveThink * beat, 2, pan);
                // Crits, ultimates and KOs add a second fixed high chime, even when guarded.
                if (beat >= 2)
                    Buddies.Scan.Sfx.PlayPitched("coin", 7, 12f, .5f,
                        2, pan);
            } catch { /* no audio */ }
        }

        /// <summary>
        /// Choosing is false during a replay even in the choose phase.
        /// </summary>
        public bool Choosing => Phase == Phase.Choose && Replay == null;
        public bool ChoosingSurvival => Phase == Phase.Choose && _nx.Kind == NextKind.Survival;
        public bool CanTagNow => PlayerTurn && Plan != null && Plan.CanTag(0);
        public bool Swapping => Phase == Phase.Swap || Phase == Phase.Transition;

        void TransitionBegin()
        {
            // The flag is cleared so TransitionTick can advance the plan once for this transition.
            _trStepped = false;
            if (_nx.Kind == NextKind.Survival)
            {
                Participant mine = Plan.Carried(0);
                FighterView f = F[0];
                Color hc = ArenaColors.Heal;
                // If nothing is carried the bar keeps its old values, but the heal popup still
                // shows Plan.LastHeal.
                if (mine != null) SetBar(0, mine.CurrentHp, mine.Energy);
                Fx.Motes(f.CenterWorld, hc, 18, 1.2f, 1.6f, .15f, 1f, .6f);
                Fx.Text.Spawn(f.HeadWorld + Vector3.up * .4f, "+" + Plan.LastHeal, PopKind.Heal, hc);
                f.Flash(hc, .35f, .3f);
                Feel("foe-down", 1);
            }
            else if (_nx.Kind == NextKind.Deploy || _nx.Kind == NextKind.Choose)
            {
                Feel("card-down", _nx.Side);
            }
        }

        void TransitionTick(float dt)
        {
            // Leaving a round in the black also closes its focused read again.
            RoundCloseUpTick();
            if (_trStepped) return;
            // The wait is a per-kind delay plus the close-up length; for example a Match with
            // _rcuLen .5 waits 3.1 s.
            float wait = (_nx.Kind == NextKind.FoeDown ? 2.2f : _nx.Kind == NextKind.Match ? 2.6f : _nx.Kind == NextKind.Deploy ? 1.9f : CloseMatch) + _rcuLen;
            if (_phaseT < wait) return;
            // A round's first seat holds after the close-up for the banner to answer for it.
            if ((_nx.Kind == NextKind.Choose || _nx.Kind == NextKind.Survival) &&
                Fx != null && Fx.Text.BannerUp && _phaseT < wait + 3f) return;
            _trStepped = true;
            switch (_nx.Kind)
            {
                case NextKind.Round:
                    {
                        // Side 1's active slot is compared before and after Advance to tell
                        // whether the foe changed, and that decides the swap flags and the side
                        // argument (1 or -1).
                        int was = Plan.Active[1];
                        BattleState next = Plan.Advance();
                        bool changed = Plan.Active[1] != was;
                        BeginSwap(next, false, changed, "ROUND " + Plan.Round, "FIGHT!", ArenaColors.Gold, changed ? 1 : -1);
                        Feel("fight", -1);
                        break;
                    }
                case NextKind.Match:
                    {
                        BattleState next = Plan.Advance();
                        // The match index is shown one-based against the plan's total match count.
                        BeginSwap(next, true, true, "MATCH " + (Plan.MatchIdx + 1) + " / " + Plan.Def.Matches,
                            Names(next), ArenaColors.Hex(0x39D8E0), -1);
                        Feel("deploy", -1);
                        break;
                    }
                case NextKind.Deploy:
                    {
                        int side = _nx.Side;
                        BattleState next = Plan.Advance();
                        // Only the deploying side's swap flag is true, and the banner names that
                        // side's new entity.
                        BeginSwap(next, side == 0, side == 1, "DEPLOY", BuddyName.Upper(next.Participants[side].Entity),
                            ArenaColors.Hex(0x39D8E0), side);
                        Feel("deploy", side);
                        break;
                    }
                case NextKind.Choose:
                case NextKind.Survival:
                    // Seat the layout for the decision.
                    Phase = Phase.Choose; _phaseT = 0; _chooseT = 0;
                    if (Cam != null) Cam.Go(Cam.Broadcast(), false);
                    Feel("choose", 0);
                    break;
            }
        }

        /// <summary>
        /// Builds the versus line from the upper-cased names of sides 0 and 1.
        /// </summary>
        static string Names(BattleState s)
        {
            return BuddyName.Upper(s.Participants[0].Entity) + "  VS  " + BuddyName.Upper(s.Participants[1].Entity);
        }
    }
}
