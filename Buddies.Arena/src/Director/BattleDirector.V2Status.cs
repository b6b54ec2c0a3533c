/*
 * Status-effect visuals for the battle director. Per-frame step methods (shock, void, attack-up,
 * defence-down, jam and the status light) add ongoing effects to a fighter's body through the Fx2
 * hub. Beat handlers (tick, skip, apply, expire) play the one-off reactions, popups, bar updates
 * and camera cues for each status event. The flare and burst helpers take a scale k, so the same
 * effect can play in full on a tick and smaller when a status first lands. ApplyBeatV2 and
 * ExpireBeatV2 call SyncStatusLooks(true) after their effects so the lasting aura changes in the
 * same frame.
 */
using System;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using Buddies.Arena.Kit;
using Buddies.Arena.Stage;
using UnityEngine;

namespace Buddies.Arena.Director
{
    public sealed partial class BattleDirector
    {
        void ShockStepV2(Fx2 x, int i, FighterView f)
        {
            Color shock = ArenaColors.Status("shock");
            // Density is capped at 1, so the chance threshold never passes 0.3; at a Density of
            // 0.5 it is 0.15.
            if (VR() < 0.3f * Mathf.Min(1f, x.Density)) // arc dribble rides the body
            {
                P2Spec arc = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Clr(shock), 0.12f, 0.04f, 0.22f, 3.2f);
                arc.Stretch = 0.045f; arc.Hot = 0.9f; arc.Drag = 2.5f;
                arc.Gravity = 6f; arc.SpeedJit = 0.5f; arc.Floor = FloorHit.Bounce;
                x.P.Burst(BodyPt(f, CloseGetUp + 0.5f * VR(), true), 3, arc, Vector3.up, 2f, 0f);
            }
            // Everything below runs only on the frames Due allows for slot 4. Its interval takes a
            // fresh VR() term on each call, so the lightning beats land unevenly.
            if (!Due(i, 4, 0.35f + 0.45f * VR())) return; // full lightning beat cadence
            Fx2Kit.CrawlArcs(x, f, shock, 0.28f, 12f);
            Fx2Kit.LightFlash(x, f.CenterWorld, shock, 0.4f, 1.6f, CloseGetUp, KoSparkDelay);
            f.Flash(shock, 0.16f, LiveThink);
        }

        void VoidStepV2(Fx2 x, int i, FighterView f)
        {
            // Wisps are emitted only when Dense(x) passes. Stars use the same capped-density
            // threshold as the shock arcs, and the lens pulse is paced by Due on slot 5.
            Pal vo = ArenaColors.Void;
            if (Dense(x))
            {
                P2Spec w = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow,
                    Alp(vo.Main, KoSparkDelay),
                    Clr(vo.Deep), 0.15f, 0.3f, 1f, 0.1f);
                w.Up = KoSparkDelay; w.Gravity = -0.45f; w.Drag = 1.2f; w.Swirl = 1.6f;
                w.Erode1 = CloseRival; w.Edge = 0.45f; w.FadeIn = CloseGetUp; w.Spin = 40f;
                x.P.Emit(BodyPt(f, 0.25f + 0.4f * VR(), true), Vector3.zero, w);
            }
            if (VR() < 0.3f * Mathf.Min(1f, x.Density))
            {
                P2Spec s = P2Spec.Make(Spr2.VoidStar, FxBlend.Glow, vo.Core,
                    Clr(vo.Main), 0.08f, 0.03f, 0.8f, CloseGetUp);
                s.Up = 0.6f; s.Drag = 1f; s.Flicker = 0.4f;
                x.P.Emit(BodyPt(f, 0.3f + 0.45f * VR(), true), Vector3.zero, s);
            }
            if (Due(i, 5, 0.55f))
                x.D.Lens(f.CenterWorld, 0.42f, 0.006f, 0.62f);
        }

        void AtkUpStepV2(Fx2 x, int i, FighterView f)
        {
            Vector3 root = f.Motion.position;
            Vector3 fwd = EyeFlat(root); Vector3 side = Vector3.Cross(Vector3.up, fwd);
            if (Dense(x))
            {
                P2Spec fl = P2Spec.Make(Spr2.HeatWisp, FxBlend.Add, Alp(AtkOrange, 0.65f), Clr(AtkRed), 0.24f, 0.36f, 0.7f, 0f);
                fl.Up = 1.5f; fl.Gravity = -0.5f; fl.Drag = 1.3f; fl.Erode1 = 0.6f; fl.Edge = 0.4f; fl.Hot = 0.3f; fl.FadeIn = CloseGetUp;
                // Any forward component above 0.3 is mirrored behind the fighter, so wisps gather
                // at the sides and back. For example, a = 0 gives gb = 1, which becomes -1,
                // straight behind.
                float a = VR() * Mathf.PI * 2f; float gb = Mathf.Cos(a); if (gb > 0.3f) gb = -gb;
                // Since side is up × fwd, dir is normally unit length. The guard sends it to -fwd
                // only when the sum comes out near zero.
                Vector3 dir = fwd * gb + side * Mathf.Sin(a); dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : -fwd;
                x.P.Emit(root + Vector3.up * 0.1f + dir * (f.HalfWidth * CloseRival), Vector3.zero, fl);
            }
            if (Due(i, 6, 0.38f))
            {
                P2Spec ch = P2Spec.Make(Spr2.Chevron, FxBlend.Add, AtkOrange, Clr(AtkRed), 0.22f, 0.18f, 0.75f, 0f);
                ch.Up = 1.25f; ch.Drag = 0.7f; ch.Hot = 0.5f; ch.FadeIn = CloseGetUp;
                // The chevron rises at a height between CloseGetUp and CloseGetUp + 0.25 of
                // StandHeight. Its side offset is 0.95 HalfWidth, with the side picked by a VR()
                // draw.
                x.P.Emit(root + Vector3.up * (f.StandHeight * (CloseGetUp + 0.25f * VR())) + side * (f.HalfWidth * (VR() < 0.5f ? -0.95f : 0.95f)), Vector3.zero, ch);
            }
        }

        void DefDownStepV2(Fx2 x, int i, FighterView f)
        {
            // The banner is looked up in _v2Look, and the null and Alive checks skip the alpha
            // change when it is missing or gone.
            Fx2Shape ban = _v2Look[i, 7, 0]; // slot 7 = def_down banner
            // Most frames hold the alpha at KoSparkDelay. When the VR() draw is under 0.12 it
            // drops to 0.25 plus up to CloseGetUp, which makes the flicker.
            if (ban != null && ban.Alive) ban.A0 = VR() < 0.12f ? 0.25f + CloseGetUp * VR() : KoSparkDelay;
            if (VR() < 0.3f * Mathf.Min(1f, x.Density))
            {
                Color temp = Color.Lerp(ArenaColors.Status("def_down"), Color.white, 0.35f);
                P2Spec c2 = P2Spec.Make(Spr2.MetalShard, FxBlend.Normal, temp, temp, 0.09f, 0.07f, 0.9f, 0.7f);
                c2.Gravity = 5f; c2.Drag = 0.6f; c2.Spin = 420f; c2.Floor = FloorHit.Bounce; c2.Bounce = 0.3f; c2.LifeJit = 0.3f;
                Vector3 p = BodyPt(f, 0.3f + 0.3f * VR(), true);
                // The offset is flattened to the ground plane, so shards fly out sideways. If the
                // body point sits right above the root, Unity's normalized gives zero and the
                // shard flies straight up at 0.6 × Speed.
                Vector3 outward = p - f.Motion.position; outward.y = 0f;
                x.P.Emit(p, (outward.normalized + Vector3.up * 0.6f) * c2.Speed, c2);
            }
        }

        void JamStepV2(Fx2 x, int i, FighterView f)
        {
            Color magenta = ArenaColors.Status("jam");
            if (VR() < 0.6f * Mathf.Min(1f, x.Density)) // glitch band-splits ride the body
            {
                // A single spec is reused for one or two glitches. Only its Sprite changes between
                // emits.
                P2Spec gl = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, magenta, magenta, 0.11f, 0.11f, 0.14f + 0.1f * VR(), 0f);
                gl.Hot = 0.5f; gl.Flicker = 0.5f; gl.LifeJit = 0.3f;
                int nGl = VR() < 0.5f ? 1 : 2;
                for (int gi = 0; gi < nGl; gi++)
                {
                    float g = VR();
                    // A draw under 0.45 picks a square, one under 0.8 picks a slab, and anything
                    // higher picks a tiny pixel.
                    gl.Sprite = g < 0.45f ? Spr2.PxSquare : g < 0.8f ? Spr2.PxSlab : Spr2.PxTiny;
                    x.P.Emit(BodyPt(f, 0.62f + 0.38f * VR(), true) + new Vector3(VS(), VS(), VS()) * 0.15f, Vector3.zero, gl);
                }
            }
            if (VR() < 0.08f) // bracket snaps ride a body point
            {
                P2Spec br = P2Spec.Make(Spr2.Bracket, FxBlend.Add, magenta, Clr(magenta), 0.24f, CloseGetUp, 0.35f, 0f);
                br.Hot = 0.4f; br.Flicker = 0.4f;
                x.P.Emit(BodyPt(f, 0.65f + 0.3f * VR(), true), Vector3.zero, br);
            }
            if (Due(i, 8, 0.45f + 0.5f * VR()))
            {
                // The bulge sign is picked per beat, so the head warps in or out.
                x.D.Bulge(f.HeadWorld, 0.32f, VR() < 0.5f ? 0.009f : -0.009f, 0.12f);
                f.Flash(magenta, 0.15f, LiveThink);
                Fx2Kit.LightFlash(x, f.HeadWorld, magenta, 0.3f, 1.1f, 0.14f, 0.9f);
            }
        }

        void StatusLightV2(Fx2 x, int i, FighterView f)
        {
            // One status light per fighter while burn, freeze, poison or attack-up hangs on.
            // Pool-backed: 1 light each.
            int want = _look[i, 0] ? 0 : _look[i, 1] ? 1 : _look[i, 2] ? 2 : _look[i, 6] ? 6 : -1;
            int have = _stLight[i];
            // Handles of 0 or less count as no light.
            bool haveAlive = have > 0 && x.L.Alive(have);
            // When the same kind is still lit, the light is kept rather than restarted on every
            // call.
            if (haveAlive && _stLightKind[i] == want) return;
            // A light of the wrong kind fades out over 0.25 instead of cutting off. The slot is
            // cleared either way.
            if (haveAlive) x.L.Fade(have, 0f, 0.25f);
            _stLight[i] = -1; _stLightKind[i] = -1;
            // The cap on x.L.Live is 2 when Tier is 2 or more, otherwise 4. A fighter refused here
            // gets no light and tries again on the next call, because its slot stays at -1.
            if (want < 0 || x.L.Live >= (x.Tier >= 2 ? 2 : 4)) return;
            Color lc; float lr, lp;
            switch (want)
            {
                case 0: lc = ArenaColors.Thermal.Main; lr = 0.42f; lp = 0.6f; break;
                case 1: lc = ArenaColors.Cryo.Main; lr = 0.3f; lp = LiveThink; break;
                case 2: lc = ArenaColors.Corrosive.Main; lr = 0.22f; lp = 0.25f; break;
                default: lc = AtkOrange; lr = 0.24f; lp = CloseGetUp; break; // atk_up
            }
            _stLight[i] = x.L.Add(f.CenterWorld, lc, lr, 1.6f, float.PositiveInfinity, lp, f.Motion);
            // If Add returns no valid handle, the kind stays -1 so a later call retries.
            _stLightKind[i] = _stLight[i] > 0 ? want : -1;
        }

        void TickBeatV2(Beat b)
        {
            // Tick visuals follow b.Actor, the fighter the status sits on. Statuses other than
            // burn, poison and void_drain get only the shared popup, flash, shake and bar update
            // below.
            FighterView f = F[b.Actor];
            Color c = ArenaColors.Status(b.Status);
            Fx2 x = Hub();
            if (b.Status == "burn")
            {
                BurnFlareV2(x, f, 1f); // flare + embers + heat light in one
                // Burn and poison also play the light hurt clip and cue. Void drain plays neither.
                Clip(f, "hurt-light", out float burnDur); f.Cue(FightCue.HurtLight);
            }
            else if (b.Status == "poison")
            {
                PoisonFlareV2(x, f, 1f);
                Clip(f, "hurt-light", out float psnDur); f.Cue(FightCue.HurtLight);
            }
            else if (b.Status == "void_drain")
            {
                VoidFlareV2(x, f, 1f);
            }
            // A zero or negative Amount shows no number. Void drain gets an " EN" suffix, so 5
            // reads "-5 EN" instead of "-5".
            if (b.Amount > 0)
                Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.4f,
                    b.Status == "void_drain" ? "-" + b.Amount + " EN" : "-" + b.Amount,
                    PopKind.Status, c);
            f.Flash(c, 0.35f, 0.12f);
            if (Cam != null) Cam.Trauma(LiveThink);
            // Actor 0 reads Hp0/En0 and any other actor reads Hp1/En1.
            SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1, b.Actor == 0 ? b.En0 : b.En1, true);
            Feel("tick:" + b.Status, b.Actor);
        }

        void BurnFlareV2(Fx2 x, FighterView f, float k)
        {
            // Fire flipbook wisps rise off the body, embers and a heat light follow,
            // and a heat shimmer sits at the feet.
            P2Spec fl = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, 0, 0.26f, 0.42f, 0.5f, 0.3f);
            fl.Up = 1.1f; fl.Gravity = -0.6f; fl.Drag = 1.8f; fl.Hot = 0.45f; fl.FadeIn = 0.12f;
            fl.Erode1 = 0.7f; fl.Edge = CloseHold; fl.Fps = 24f;
            // k scales the counts and the light. Ticks pass 1 and StatusLandsV2 passes 0.6, so
            // embers drop from 10 to 6 and light intensity from 0.7 to 0.42.
            int nL = N2(x, 10f * k);
            for (int i = 0; i < nL; i++)
                x.P.Emit(BodyPt(f, 0.05f + 0.42f * VR(), true), new Vector3(VS(), 0f, VS()) * 0.3f, fl);
            Fx2Kit.Embers(x, f.CenterWorld, ArenaColors.Thermal, 0, Mathf.Max(1, Mathf.RoundToInt(10f * k)), 0.45f); // burn counter
            Fx2Kit.LightFlash(x, f.CenterWorld, ArenaColors.Thermal.Main, 0.7f * k, 1.8f, 0.35f, 0.5f);
            x.D.Haze(f.FeetWorld + Vector3.up * 0.4f, 1.1f, 0.012f, 0.6f, 1f); // heat shimmer
        }

        void PoisonFlareV2(Fx2 x, FighterView f, float k)
        {
            Pal gr = ArenaColors.Corrosive;
            // Bubbles, drips and smoke each get a count from N2 with a k-scaled base of 12, 4 and
            // 3. Drips die on hitting the floor instead of bouncing.
            P2Spec bu = P2Spec.Make(Spr2.Bubble, FxBlend.Add, Alp(gr.Main, 0.9f),
                Clr(gr.Core), 0.1f, 0.2f, 0.8f, 1.1f);
            bu.Up = 0.6f; bu.Gravity = -0.8f; bu.Drag = 1.6f; bu.Swirl = 1.2f; bu.Hot = 0.25f;
            int nB = N2(x, 12f * k);
            for (int i = 0; i < nB; i++)
                x.P.Emit(BodyPt(f, 0.15f + 0.4f * VR(), true), new Vector3(VS(), 0.4f, VS()) * 0.8f, bu);
            P2Spec d0 = P2Spec.Make(Spr2.GooDrip, FxBlend.Glow, gr.Main, gr.Deep, 0.11f, 0.07f, 1f, 0f);
            d0.Gravity = 6f; d0.Drag = 0.4f; d0.Floor = FloorHit.Die; d0.Hot = 0.3f;
            int nD = N2(x, 4f * k);
            for (int i = 0; i < nD; i++)
                x.P.Emit(BodyPt(f, 0.15f + 0.3f * VR(), false), Vector3.zero, d0);
            P2Spec sk = P2Spec.Make(Spr2.SmokeB, FxBlend.Normal, new Color(0.62f, 0.8f, 0.4f, 0.32f),
                new Color(0.5f, 0.66f, 0.3f, 0f), 0.2f, 0.5f, 0.85f, 0.15f);
            sk.Up = 0.6f; sk.Drag = 1.4f; sk.Spin = 30f;
            int nS = N2(x, 3f * k);
            for (int i = 0; i < nS; i++)
                x.P.Emit(BodyPt(f, 0.2f + 0.25f * VR(), true), Vector3.zero, sk);
            Fx2Kit.LightFlash(x, f.CenterWorld, gr.Main, 0.45f * k, 1.6f, 0.3f, 0.3f);
        }

        void VoidFlareV2(Fx2 x, FighterView f, float k)
        {
            Pal vo = ArenaColors.Void;
            Vector3 hd = f.HeadWorld + Vector3.up * 0.45f;
            P2Spec wi = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Alp(vo.Main, 0.9f),
                Clr(vo.Deep), 0.18f, 0.34f, 0.8f, 1.4f);
            wi.Up = 1f; wi.Gravity = -0.8f; wi.Drag = 1.5f; wi.Swirl = 2f;
            wi.Erode1 = 0.8f; wi.Edge = 0.45f; wi.Spin = 60f;
            // Each count is floored at 1 even for small k. At k = 0.6 there are round(8.4) = 8
            // wisps and round(4.8) = 5 stars.
            x.P.Burst(hd, Mathf.Max(1, Mathf.RoundToInt(14f * k)), wi, Vector3.up, 0.8f, 0.35f);
            P2Spec s = P2Spec.Make(Spr2.VoidStar, FxBlend.Glow, vo.Core,
                Clr(vo.Main), 0.09f, 0.03f, 0.7f, 1.2f);
            s.Up = 0.7f; s.Drag = 1.2f; s.Flicker = 0.4f;
            x.P.Burst(f.CenterWorld, Mathf.Max(1, Mathf.RoundToInt(8f * k)), s, Vector3.up, 2f, 0.6f);
            // The lens strength and the light intensity grow linearly with k.
            x.D.Lens(f.CenterWorld, 0.6f, 0.018f * k, 0.45f);
            Fx2Kit.LightFlash(x, hd, vo.Main, 0.35f * k, 1.4f, 0.3f, 0f);
        }

        void StarBurstV2(Fx2 x, FighterView f, float k)
        {
            Color ye = ArenaColors.Status("stun");
            Vector3 hd = f.HeadWorld + Vector3.up * CloseHold;
            P2Spec s4 = P2Spec.Make(Spr2.Star4, FxBlend.Add, ye, Clr(ye), 0.26f, 0.12f, CloseHold, 2.6f);
            s4.Drag = 2.4f; s4.Gravity = 2f; s4.Spin = 240f; s4.Hot = 0.6f;
            // Skip beats pass k = 1 for 8 stars. The stun landing passes CloseRival instead.
            x.P.Burst(hd, Mathf.Max(1, Mathf.RoundToInt(8f * k)), s4, Vector3.up, 1.2f, 0.1f);
            Fx2Kit.Glint(x, hd, ye, 0.7f * k);
            Fx2Kit.Shockwave(x, hd, ye, Color.white, 0.9f * k, 0.3f, false);
            Fx2Kit.LightFlash(x, hd, ye, 0.4f * k, 1.4f, 0.25f, 0.3f);
        }

        void PixelBurstV2(Fx2 x, FighterView f, Color c, float n)
        {
            P2Spec gl = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, c, Clr(c), 0.12f, 0.06f, 0.4f, 1.6f);
            gl.Drag = 3f; gl.Hot = 0.5f; gl.Flicker = 0.5f; gl.Erode1 = 0.8f; gl.Edge = 0.5f;
            // The count comes from N2 applied to n. Each pixel gets its own sprite pick, like the
            // jam glitches.
            int nn = N2(x, n);
            for (int i = 0; i < nn; i++)
            {
                float g = VR();
                gl.Sprite = g < 0.45f ? Spr2.PxSquare : g < 0.8f ? Spr2.PxSlab : Spr2.PxTiny;
                Vector3 p = BodyPt(f, 0.6f + 0.4f * VR(), true);
                Vector3 outward = p - f.Motion.position; outward.y = 0f;
                // The velocity points away from the body with up to 0.5 of VS() jitter on each
                // axis, scaled by the spec's Speed.
                x.P.Emit(p, (outward.normalized + new Vector3(VS(), VS(), VS()) * 0.5f) * gl.Speed, gl);
            }
        }

        void SkipBeatV2(Beat b)
        {
            FighterView f = F[b.Actor]; Fx2 x = Hub();
            // Only "freeze" shows "FROZEN!". Any other status, and its visuals on the else branch,
            // is treated as stunned.
            Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.8f,
                b.Status == "freeze" ? "FROZEN!" : "STUNNED!", PopKind.Callout,
                        ArenaColors.Status(b.Status));
            f.HitStop(0.35f, true, 0.03f);
            f.Cue(FightCue.StatusOn, FightActor.StatusIndex(b.Status));
            if (b.Status == "freeze")
            {
                Fx2Kit.IceShatter(x, f.CenterWorld, ArenaColors.Cryo, 4, 2f, CloseHold);
                Fx2Kit.Glint(x, f.HeadWorld + Vector3.up * 0.5f, ArenaColors.Cryo.Core, CloseRival);
                Fx2Kit.LightFlash(x, f.CenterWorld, ArenaColors.Cryo.Main, 0.45f, 1.6f, 0.3f, 0f);
            }
            else StarBurstV2(x, f, 1f);
            // The impact camera shot is skipped when there is no Cam.
            if (Cam != null) Cam.Go(Cam.Impact(b.Actor), false);
            Feel("skip", b.Actor);
        }

        void ApplyBeatV2(Beat b)
        {
            // Apply beats target b.Target, while tick, skip and expire use b.Actor.
            FighterView f = F[b.Target];
            Color c = ArenaColors.Status(b.Status);
            Fx2 x = Hub();
            string nm = StatusName(b.Status);
            Fx.Text.Spawn(f.HeadWorld + Vector3.up * 1.2f, nm, PopKind.Status, c);
            StatusLandsV2(x, f, b.Status, c);
            // This runs after the landing burst, so the aura appears on top of the arrival effects
            // in the same frame.
            SyncStatusLooks(true); // the new status aura appears immediately
            Feel("status", b.Target);
        }

        // Per-status first-hit: reads at a glance by silhouette + color + on-body tell.
        void StatusLandsV2(Fx2 x, FighterView f, string status, Color c)
        {
            // Common arrival: one core flash + a ring on the ground at the feet.
            P2Spec fl = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, c, Clr(c), 0.13f, 0.05f, 0.6f, 1.6f);
            fl.Up = 0.6f; fl.Drag = 1.6f; fl.Gravity = -0.5f; fl.Hot = 0.45f; fl.Flicker = 0.25f; fl.Swirl = 1.2f;
            // Every status gets this burst of 10 and the feet shockwave. Any status not listed in
            // the switch gets nothing more.
            x.P.Burst(f.CenterWorld, 10, fl, Vector3.up, 2f, 0.5f);
            Fx2Kit.Shockwave(x, f.FeetWorld, c, Color.Lerp(c, Color.white, 0.6f), 1.6f, 0.35f, true);
            switch (status)
            {
                case "burn":
                    BurnFlareV2(x, f, 0.6f);
                    break;
                case "freeze":
                    Fx2Kit.FrostSpread(x, f.FeetWorld, ArenaColors.Cryo, 1.3f, 0.4f, 1.4f);
                    break;
                case "poison":
                    PoisonFlareV2(x, f, 0.6f);
                    break;
                case "stun":
                    StarBurstV2(x, f, CloseRival);
                    break;
                case "shock":
                    Fx2Kit.CrawlArcs(x, f, ArenaColors.Status("shock"), 0.45f, 14f);
                    Fx2Kit.LightFlash(x, f.CenterWorld, ArenaColors.Status("shock"), CloseHold, 1.6f, 0.3f, 0.85f);
                    break;
                case "void_drain":
                    VoidFlareV2(x, f, 0.6f);
                    break;
                case "atk_up":
                    x.M.Rays(f.CenterWorld - EyeFlat(f.CenterWorld) * 0.6f, AtkOrange, CloseMatch, 10, CloseHold);
                    P2Spec ch = P2Spec.Make(Spr2.Chevron, FxBlend.Add, AtkOrange, Clr(AtkRed), 0.24f, CloseGetUp, 0.7f, 0.3f);
                    ch.Up = 1.6f; ch.Drag = CloseRival; ch.Hot = 0.5f; ch.FadeIn = 0.15f;
                    x.P.Burst(f.CenterWorld, 6, ch, Vector3.up, 0.6f, 0.7f);
                    Fx2Kit.LightFlash(x, f.CenterWorld, AtkOrange, 0.5f, 1.6f, 0.4f, 0f);
                    break;
                case "def_down":
                    Color defTemp = ArenaColors.Status("def_down");
                    Color defHot = Color.Lerp(defTemp, Color.white, 0.35f);
                    {
                        // The sigil point is pushed forward from the chest by 0.9 HalfWidth along
                        // the flattened eye direction. Shards burst from it forward and up.
                        Vector3 hipC = f.ChestWorld + EyeFlat(f.ChestWorld) * (f.HalfWidth * 0.9f);
                        x.M.Sigil(hipC, Spr2.Shield, defTemp, 0.45f, 0.22f);
                        P2Spec sh = P2Spec.Make(Spr2.MetalShard, FxBlend.Normal, defHot, defHot, 0.11f, 0.08f, 0.9f, 3f);
                        sh.Gravity = 7f; sh.Drag = CloseRival; sh.Spin = 480f; sh.Floor = FloorHit.Bounce; sh.Bounce = 0.3f;
                        x.P.Burst(hipC, 10, sh, EyeFlat(hipC) + Vector3.up * 0.5f, 1.4f, CloseGetUp);
                        Fx2Kit.LightFlash(x, hipC, defTemp, 0.35f, 1.2f, 0.25f, 0f);
                    }
                    break;
                case "jam":
                    Color jam = ArenaColors.Status("jam");
                    PixelBurstV2(x, f, jam, 14f);
                    x.D.Bulge(f.HeadWorld, 0.4f, 0.012f, 0.18f);
                    // Unlike the tick flashes, this one passes CloseGetUp and 0.06 to Flash.
                    f.Flash(jam, CloseGetUp, 0.06f);
                    break;
            }
        }

        void ExpireBeatV2(Beat b)
        {
            FighterView f = F[b.Actor];
            Color c = ArenaColors.Status(b.Status);
            Fx2 x = Hub();
            P2Spec d = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, c, Clr(c), 0.1f, 0.04f, 0.55f, 1f);
            d.Up = 0.5f; d.Drag = 1.6f; d.Gravity = -0.5f; d.Hot = 0.4f; d.Flicker = 0.3f;
            // Two bursts of 6, a glow and a pixel dissolve, both in the status colour, mark the
            // status ending.
            x.P.Burst(f.CenterWorld, 6, d, Vector3.up, 2f, 0.5f);
            P2Spec ps = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, c, Clr(c), 0.09f, 0.05f, 0.5f, 0.4f);
            ps.Up = 0.9f; ps.Drag = 1.4f; ps.Erode1 = 0.85f; ps.Edge = 0.6f; ps.Flicker = 0.4f;
            x.P.Burst(f.CenterWorld, 6, ps, Vector3.up, 2f, 0.6f);
            SyncStatusLooks(true); // the aura leaves immediately
        }
    }
}
