/*
 * Turns a creature's traits, body plan and momentary state into a 2D rig of placed parts for
 * drawing. PoseOf folds action, mood hue, sleep, death, verb channels and age into pose weights.
 * RigOf takes that pose, or one already on the state, sizes head and body from the traits, and
 * lays out up to four segments along z. It then walks the plan's per-segment slots to emit leg and
 * foot pairs, arm pairs and wing pairs. Arms are placed by ArmFor from a shared Ctx snapshot of
 * the frame's scalars, and blinks come from the Bp pulse. No static state is kept, so each call
 * depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Evolution.View.Form
{
    public static class EvoRig2D
    {
        /// <summary>
        /// Per-frame values computed in RigOf and passed by ref to ArmFor, so arms read the same
        /// height, floor, facing sign, gait weight g5, walk angle pW5 (walkP in radians), final
        /// width scale, paw size, tempo, pose and traits as the legs.
        /// </summary>
        private struct Ctx { public double Ht, floorY, fs, hop, g5, pW5, wsc, side, pawHgt9, pawHalf; public double tempo, t, face; public double limbK, limbG, armLenT; public Pose PO; public TraitTree T; }
            private static double Clamp01(double v) { return System.Math.Max(0, System.Math.Min(1, v)); }
            /// <summary>
            /// Pose weights are built in a fixed order: action code, then any matching mood hue,
            /// then sleep and death. Sleep and death assign values rather than add, and death comes
            /// last, so it wins. Verb channels and the age term are added after those overrides, so
            /// they still shift a sleeping or dead pose.
            /// </summary>
            public static Pose PoseOf(PoseState S)
                        {
                                Pose p = new Pose();
                                // An action code with no case adds nothing, leaving the fresh Pose
                                // as constructed.
                                switch (S.act) {
                                        case 0: p.crouch += .10; p.earDroop += .15; break;
                                        case 1: p.lean += .06; p.earPerk += .15; break;
                                        case 2: p.crouch += .26; p.headDrop += .16; p.earDroop += .75; p.lean += -.22; p.armTuck += .70; p.squash += .07; p.sad += .85; p.grip += .25; break;
                                        case 3: p.headDrop += .38; p.lean += .20; p.crouch += .16; p.earPerk += .30; break;
                                        case 4: p.hop += .16; p.armRaise += .45; p.earPerk += .90; p.chestUp += .10; p.squash += -.05; break;
                                        case 5: p.chestUp += .14; p.headTilt += -.10; p.headDrop += -.10; p.earPerk += .60; break;
                                        case 6: p.armRaise += 1.0; p.chestUp += .08; p.headTilt += .10; p.earPerk += .50; break;
                                }
                                // Mood hue is compared by exact equality, so a hue even slightly
                                // off these values contributes nothing. Because the values differ,
                                // at most one branch fires.
                                double mh = S.moodHue;
                                if (mh == 54) { p.lean += .22; p.headTilt += .26; p.earPerk += 1.0; p.eyeWide += .30; p.chestUp += .06; }
                                if (mh == 274) { p.crouch += .30; p.headDrop += .22; p.earDroop += 1.0; p.armTuck += .90; p.squash += .10; p.lean += -.14; p.sad += .90; p.grip += .30; }
                                if (mh == 358) { p.crouch += .34; p.headDrop += .30; p.earDroop += 1.0; p.armTuck += .60; p.squash += .12; p.sad += 1.0; }
                                if (mh == 16) { p.crouch += .16; p.earDroop += .5; p.armTuck += .4; p.sad += .35; }
                                if (mh == 322) { p.headTilt += .14; p.earPerk += .4; p.chestUp += .05; }
                                if (mh == 138) { p.lean += .14; p.earPerk += .7; p.eyeWide += .15; }
                                // Sleep and death overwrite the listed fields, discarding action
                                // and mood input to them. Fields they skip, such as sad, grip,
                                // chestUp and earPerk, keep their accumulated values.
                                if (S.sleep) { p.crouch = 0.40; p.headDrop = 0.34; p.earDroop = 1.0; p.armTuck = 0.5; p.lean = 0; p.headTilt = 0.16; p.armRaise = 0; p.hop = 0; p.eyeWide = 0; }
                                if (!S.alive) { p.crouch = 0.62; p.headDrop = 0.44; p.earDroop = 1.0; p.armTuck = 0.8; p.lean = 0; p.headTilt = 0.22; p.armRaise = 0; p.hop = 0; p.squash = 0.16; p.eyeWide = 0; }
                                // Gait is 0 or 1 here; RigOf clamps it again, since a supplied
                                // pose may carry other values.
                                p.gait = S.moving ? 1 : 0;
                                if (S.verbCh != null)
                                foreach (KeyValuePair<string, double> e in S.verbCh) p.Add(e.Key, e.Value);
                                // The age term starts at lifeF 0.72 and reaches 1 at lifeF 1.0.
                                // For example, lifeF 0.86 gives 0.14/0.28 = 0.5, adding 0.1 crouch
                                // and 0.05 headDrop.
                                p.crouch += System.Math.Max(0, (S.lifeF - 0.72) / 0.28) * 0.2;
                                p.headDrop += System.Math.Max(0, (S.lifeF - 0.72) / 0.28) * 0.1;
                                return p;
                        }
            /// <summary>
            /// Spreads pairs evenly around the cycle: one pair gets 0, two pairs get 0 and π, and
            /// in general pair m of n gets 2πm/n (m=1, n=3 gives 2π/3).
            /// </summary>
            public static double GaitPhase(int m, int n)
                        {
                                if (n <= 1) return 0; if (n == 2) return m == 0 ? 0 : System.Math.PI;
                                return 2 * System.Math.PI * m / n;
                        }
            /// <summary>
            /// A null plan falls back to a bipedal plan from the traits. Head and body are sized
            /// first, then the body is capped by a head-derived limit, then segments are laid out.
            /// Limbs come last because leg span, stance and arm geometry read the final segment
            /// positions and sizes.
            /// </summary>
            public static EvoRig RigOf(TraitTree T_, EvoPlan P, PoseState S)
            {
                if (P == null) P = EvoPlan.Bipedal(T_);
                // Clamping to 1..4 keeps every loop inside the four-slot plan arrays and
                // guarantees segs[0] and segs[nseg-1] exist.
                int nseg = System.Math.Max(1, System.Math.Min(4, P.Segments));
                double ht = S.Ht, cx = S.cx, floorY = S.floorY;
                Pose PO = S.pose ?? PoseOf(S);
                // youth falls linearly from 1 at lifeF 0 to 0 at 0.30 (lifeF 0.15 gives 0.5), and
                // elder rises from 0 at 0.72 to 1 at 1.0. Neither is capped above.
                double youth = System.Math.Max(0, 1 - S.lifeF / 0.30), elder = System.Math.Max(0, (S.lifeF - 0.72) / 0.28);
                // Turning side-on narrows widths by up to 18%: with |sin yaw| = 1, wsc is 0.82.
                double f = System.Math.Cos(S.yaw), sd = System.Math.Sin(S.yaw), wsc = 1 - System.Math.Abs(sd) * 0.18;
                // A tempo of 0 is treated as 1, which keeps breathing and idle motion from
                // freezing.
                double tp = T_.tempo != 0 ? T_.tempo : 1;
                // Breathing scales sizes by ±2% at 0.75 cycles per unit of t·tempo while awake,
                // and ±3.5% at 0.40 while asleep; 6.283 is 2π.
                double breath = 1 + (S.sleep ? .035 : .020) * System.Math.Sin(S.t * 6.283 * (S.sleep ? .40 : .75) * tp);
                double grip = System.Math.Max(0, System.Math.Min(1, PO.grip));
                // Walking uses |sin| of the walk angle, giving two bobs of up to 2% of height per
                // cycle; idle gets a slow ±0.8% sway.
                double bob = S.moving ? System.Math.Abs(System.Math.Sin(S.walkP * 6.2832)) * ht * .020 : System.Math.Sin(S.t * 1.1 * tp) * ht * .008;
                double swayX = S.moving ? System.Math.Sin(S.walkP * System.Math.PI) * ht * .030 : 0;
                // Only the positive half of sin(6t) is kept, so a hopping creature rests on the
                // floor half of the time.
                double hop = PO.hop > 0 ? System.Math.Max(0, System.Math.Sin(S.t * 6)) * PO.hop * ht : 0;
                double fs = S.face >= 0 ? 1 : -1;
                // Plan bytes are divided by 128, so a value of 128 means a factor of 1.
                double segG0 = P.SegGirth[0] / 128.0, limbL = P.LimbLen / 128.0, limbG0 = P.LimbGirth / 128.0;
                double headLaw = EvoPlan.HeadLawOf(P.Form);
                bool legless = !P.FirstSegHas(1);
                double spD = T_.girth * (1 + youth * .1);
                // Youth enlarges the head fraction by up to 14%, then the result is clamped to
                // 0.40..0.70 of height.
                double hfr = System.Math.Min(.70, System.Math.Max(.40, T_.headFrac * (1 + youth * .14)));
                double rH = ht * .5 * hfr * breath;
                double bodyR = System.Math.Max(ht * .16, ht * (1 - hfr));
                double bodyW = ht * .24 * spD * breath * (1 + PO.squash * .55) * segG0;
                double bodyH = bodyR * .335 * spD * breath * T_.stature * (1 - PO.squash * .6 + PO.chestUp * .3) * segG0;
                double cxb = cx + swayX;
                double lenK = 1 + (limbL - 1) * .55;
                // Screen y grows downward here. Crouch and headDrop lower the head, while bob and
                // hop raise it. This floor-based head centre is the one the ears are placed
                // around.
                double headCy = floorY - ht + rH + PO.crouch * ht * .12 - bob - hop + PO.headDrop * ht * .10 - PO.chestUp * ht * .04;
                double bodyCy = floorY - (bodyR * (.36 + .16 * T_.legLen - PO.crouch * .10)) * lenK - bob - hop * .85 + PO.chestUp * ht * .02;
                double headX = cxb + S.face * PO.lean * ht * .14;
                double gK = Clamp01(PO.gait);
                double headT = PO.headTilt * S.face + gK * S.face * .11; double sd2 = sd;
                double swayCap = sd2 * rH * .42;
                double tailPhase = 0;
                // Width and height ripple in opposite directions, and the same ripple value is
                // returned as slither.
                if (P.Form == 7 || P.Cover == 1) { double rip = .07 * System.Math.Sin(S.t * 1.7 * tp) + (S.moving ? .10 * System.Math.Sin(S.walkP * 12.566) : 0); bodyW *= 1 + rip; bodyH *= 1 - rip * 1.2; tailPhase = rip; }
                double earRx = rH * .42 * T_.earSize, lo = PO.earDroop, up = PO.earPerk;
                RigEar[] ears = new RigEar[2]; double ea2 = T_.asymEar != 0 ? T_.asymEar : 0;
                double rx = 0, ry = 0;
                // Each ear sits on the head rim at angle a0 and is then rotated about the head
                // centre by the tilt. Droop swings a0 toward horizontal by 0.80 per unit, while
                // perk lifts it slightly. An ear on the side turned away shrinks by up to 30%, and
                // asymEar enlarges one ear and shrinks the other by the same fraction.
                for (int i2 = 0; i2 < 2; i2++)
                {
                    double side = i2 != 0 ? 1 : -1;
                    double a0 = -0.842 - up * .10 + lo * .80, erX = .99 + up * .14 + lo * .10;
                    double headCosCap = headX + swayCap * .4;
                    double ex3 = headCosCap + (side * System.Math.Cos(a0) * erX * wsc + sd2 * .2) * rH;
                    double ey3 = headCy + System.Math.Sin(a0) * erX * rH;
                    Rig2D.RotAbout(ex3, ey3, headCosCap, headCy, headT, out rx, out ry);
                    ears[i2] = new RigEar { x = rx, y = ry, r = earRx * (1 - System.Math.Max(0, side * sd2) * .3) * (1 + side * ea2), sgn = side, rot = headT + side * (lo * 1.3 - up * .18), squash = 1 - lo * .4 + up * .16 };
                }
                // The blink period defaults to 3.6 when blinkRate is 0. t2f counts blink cycles,
                // ph is the position within the current cycle and bkI is the cycle index.
                double bp = T_.blinkRate != 0 ? T_.blinkRate : 3.6, bph = T_.blinkPhase != 0 ? T_.blinkPhase : 0, t2f = S.t / bp + bph;
                double ph = t2f - System.Math.Floor(t2f), bkI = System.Math.Floor(t2f);
                // Every cycle closes the eyes once near its end; ph 0.95 gives Bp = 1. rk is a
                // per-cycle pseudo-random value in [0,1) seeded by cycle index and phase, and the
                // double modulo keeps it non-negative when sin is negative. When rk exceeds 0.62,
                // a second blink over 0.74–0.83 is added. A dead creature gets 0.
                double hh = Bp(ph, .90, .10); double rk = ((System.Math.Sin(bkI * 127.1 + bph * 311.7) * 43758.5453) % 1 + 1) % 1; if (rk > .62) hh = System.Math.Max(hh, Bp(ph, .74, .09)); if (!S.alive) hh = 0;
                double capK = 0.94;
                // Body width and height may not exceed this head-derived cap, scaled per form by
                // headLaw.
                double capW = rH * capK * 1.06 / 1.28 * headLaw, capH = rH * capK / 1.25 * headLaw;
                double restW = ht * .24 * spD * segG0, restH = bodyR * .335 * spD * T_.stature * segG0;
                double restCapW = ht * .5 * hfr * capK * 1.06 / 1.28 * headLaw, restCapH = ht * .5 * hfr * capK / 1.25 * headLaw;
                // fluff measures how far the rest body exceeds the cap. For example, width ratio
                // 1.5 and height ratio 1 give (1.5 − 1) × 0.55 = 0.275, clamped to 0..0.85. It is
                // computed before the capping below.
                double fluff = System.Math.Min(.85, System.Math.Max(0, (System.Math.Max(1, restW / restCapW) * System.Math.Max(1, restH / restCapH) - 1) * .55));
                bodyW = System.Math.Min(bodyW, capW); bodyH = System.Math.Min(bodyH, capH);
                bodyCy -= ht * .03;
                // A legless body rests on the floor with its centre 0.95·bodyH up, replacing the
                // earlier crouch and leg-length placement.
                if (legless) bodyCy = floorY - bodyH * .95 - bob - hop * .85 + PO.chestUp * ht * .02;
                double gait = Clamp01(PO.gait), st = S.walkP * 6.2832;
                // Walking side-on narrows widths further: full gait at |sin yaw| = 1 gives 0.82 ×
                // 0.72 ≈ 0.59.
                wsc *= 1 - System.Math.Abs(sd) * .28 * gait;
                double gaitK = gait;
                // The body lifts by up to 1.5% of height with |cos| of the walk angle, twice per
                // cycle.
                double bellyShift = sd * bodyW * .48 * gait; bodyCy -= gait * ht * .015 * System.Math.Abs(System.Math.Cos(st));
                // Neck 128 gives 0, 256 gives 1 and 0 gives −1.
                double neckK = (P.Neck - 128) / 128.0;
                // The returned head centre is stacked on the body top instead of measured from the
                // floor, so it follows crouch, hop and segment placement; a legless body drops it
                // by 0.38·bodyH.
                double headCy2 = bodyCy - bodyH * (1.15 + .45 * neckK - (legless ? .38 : 0)) - rH * .8 + PO.headDrop * ht * .10 + PO.crouch * ht * .07 - hop * .15;
                headX = cxb + S.face * PO.lean * ht * .07 + gait * S.face * ht * .024;
                double pawReach = bodyW * 1.28;
                // Paw half-width is clamped to 3.8%–10.5% of height, and paw height is 0.541 of
                // the half-width.
                double pawHalf = System.Math.Max(ht * .038, System.Math.Min(ht * .105, pawReach * .28 * T_.pawSize)), pawHgt = pawHalf * .541;
                double stanceHalf = System.Math.Max(bodyW * .85 * wsc, pawHalf * 1.3);
                // groundSep is the gap from the leg attachment (0.62·bodyH below the body centre)
                // to the floor, at least 3% of height. It caps the stride, while arm and leg
                // widths are clamped and then scaled by limb girth.
                double groundSep = System.Math.Max(ht * .030, floorY - (bodyCy + bodyH * .62));
                double strideL = System.Math.Min(ht * .115, groundSep * 1.35), awv = System.Math.Max(ht * .022, System.Math.Min(ht * .052, pawReach * .17)) * limbG0, lgw = System.Math.Max(ht * .030, System.Math.Min(ht * .07, pawReach * .23)) * limbG0, awvB = System.Math.Max(ht * .022, System.Math.Min(ht * .052, System.Math.Min(ht * .24 * spD, ht * .5 * hfr * capK * 1.06 / 1.28) * 1.28 * .17));
                EvoSeg[] segs = new EvoSeg[nseg];
                segs[0] = new EvoSeg { x = cxb, y = bodyCy, z = 0, w = bodyW, h = bodyH, cover = P.Cover };
                double ep = P.Elongation / 255.0; double zTotal = 0;
                // Each later segment sits behind the previous one in z by a pitch stored on that
                // previous segment. For example, widths 40 and 30, Elongation 0 and SegLen 128
                // give 35 × 0.95 = 33.25.
                for (int i = 1; i < nseg; i++)
                {
                    double sgF3 = P.SegGirth[i] / 128.0;
                    double sw = System.Math.Min(capW, bodyW * sgF3), sh = System.Math.Min(capH, bodyH * sgF3);
                    double slen = P.SegLen[i] / 128.0;
                    double pitch = (segs[i - 1].w + sw) * .5 * (.95 + ep * .55) * slen; segs[i - 1].pitch = pitch; zTotal -= pitch;
                    double swayX2 = 0;
                    // A travelling wave crosses the segments with a phase lag of 1.15 per segment
                    // and amplitude growing with the index. It drops to 55% when still.
                    if (legless && P.Form == 3) swayX2 = System.Math.Sin(S.t * 2.0 * tp - i * 1.15 + (S.moving ? S.walkP * 6.2832 * .5 : 0)) * bodyW * (.22 + .10 * i) * (S.moving ? 1 : .55);
                    // Legless segments sit on the floor; others hang from the body centre, aligned
                    // toward its lower edge.
                    double sy = legless ? floorY - sh * .95 - bob * .4 : bodyCy + (bodyH - sh) * .3;
                    segs[i] = new EvoSeg { x = cxb + swayX2, y = sy, z = zTotal, w = sw, h = sh, cover = P.Cover };
                }
                if (legless && P.Form == 3 && nseg > 1) headX += System.Math.Sin(S.t * 2.0 * tp + .6) * bodyW * .10;
                // The snapshot is taken after wsc's walking reduction, so arms see the same
                // narrowed width as the legs.
                Ctx ctx = new Ctx { Ht = ht, floorY = floorY, fs = fs, hop = hop, g5 = gait, pW5 = st, wsc = wsc, side = sd, pawHgt9 = pawHgt, pawHalf = pawHalf, tempo = tp, t = S.t, face = S.face, limbK = limbL, limbG = limbG0, PO = PO, T = T_ };
                // Arrays hold two entries per pair and are filled in segment order at index pair·2
                // + side.
                int legPairs = P.PairsOf(1), armPairs = P.PairsOf(2);
                EvoLeg[] legs = new EvoLeg[legPairs * 2]; EvoFoot[] feet = new EvoFoot[legPairs * 2]; EvoArm[] arms = new EvoArm[armPairs * 2];
                int pp = 0, pq = 0, seqIdx = 0;
                for (int si = 0; si < nseg; si++)
                {
                    int np = System.Math.Min(2, P.Pairs[si]);
                    // firstPaired counts the leg slots in this segment, while seenPaired counts
                    // those already placed, so a second leg pair gets 30% wider stance.
                    int firstPaired = 0; for (int k3 = 0; k3 < np; k3++) if (P.Kind[si, k3] == 1) firstPaired++;
                    int seenPaired = 0;
                    for (int kk = 0; kk < np; kk++)
                    {
                        int kind = P.Kind[si, kk]; EvoSeg sg = segs[si];
                        double stance = System.Math.Max(sg.w * .85 * wsc, pawHalf * 1.3) * (1 + .30 * seenPaired);
                        if (kind == 1)
                        {
                            double g3 = GaitPhase(pp, legPairs);
                            // When a segment holds two leg pairs, they are fanned ±0.30 of segment
                            // width in z.
                            double fan = firstPaired == 2 ? (seenPaired == 0 ? .30 : -.30) * sg.w : 0;
                            double legSpan = System.Math.Max(ht * .03, floorY - (sg.y + sg.h * .62));
                            double strideHalf = System.Math.Min(ht * .115, legSpan * 1.35);
                            // The two sides are half a cycle apart. Each foot swings along sin and
                            // lifts only while cos is positive. It is blended from under the hip
                            // toward the swing position by gait, so at gait 0 the feet stand on
                            // the floor under the hips.
                            for (int i2 = 0; i2 < 2; i2++)
                            {
                                double side = i2 != 0 ? 1 : -1;
                                double ph2 = (i2 != 0 ? System.Math.PI : 0) + g3;
                                double legPh = st + ph2;
                                double swingX = sg.x + S.face * System.Math.Sin(legPh) * strideHalf;
                                double hipX = sg.x + side * stance;
                                // Lift is capped at 6.2% of height or half the leg span; hop is
                                // added on top.
                                double stepY = System.Math.Max(0, System.Math.Cos(legPh)) * System.Math.Min(ht * .062, legSpan * .5) * gait + hop;
                                double footX = hipX + (swingX - hipX) * gait;
                                EvoLeg leg = new EvoLeg { seg = si, slot = kk, pair = pp, z = sg.z + fan, phase = g3, spread = 1 + .30 * seenPaired };
                                leg.x = footX;
                                leg.y0 = sg.y + sg.h * .62;
                                leg.y1 = floorY - stepY;
                                double kneeK = .012 + gait * .04 * System.Math.Max(0, System.Math.Cos(legPh)) + .018 * PO.crouch;
                                leg.kx = footX + fs * System.Math.Min(ht * kneeK, legSpan * .45);
                                leg.ky = leg.y0 + (leg.y1 - leg.y0) * .5;
                                legs[pp * 2 + i2] = leg;
                                feet[pp * 2 + i2] = new EvoFoot { x = footX, y = floorY - stepY, sgn = side, rot = gait * -fs * System.Math.Sin(legPh) * .4 };
                            }
                            // Index 0 (side −1) when facing right, else 1. That leg, its knee and
                            // foot are pulled back 2% of height while walking.
                            int farIdx = S.face >= 0 ? 0 : 1;
                            if (gait > .02)
                            {
                                legs[pp * 2 + farIdx].x -= S.face * ht * .02 * gait;
                                legs[pp * 2 + farIdx].kx -= S.face * ht * .02 * gait;
                                feet[pp * 2 + farIdx].x -= S.face * ht * .02 * gait;
                            }
                            pp++; seenPaired++;
                        }
                        else if (kind == 2)
                        {
                            double g3 = GaitPhase(pq, armPairs);
                            for (int i2 = 0; i2 < 2; i2++)
                            {
                                EvoArm arm = new EvoArm { seg = si, slot = kk, pair = pq, z = sg.z, sgn = i2 != 0 ? 1 : -1, phase = g3 };
                                ArmFor(ref ctx, arm, i2, sg, stance, g3);
                                arms[pq * 2 + i2] = arm;
                            }
                            pq++;
                        }
                        else if (kind == 3 || kind == 4) seqIdx++;
                    }
                }
                // Wing storage was counted in the first pass over kinds 3 and 4, and this pass
                // visits the same slots in the same order.
                EvoWing[] wings = new EvoWing[seqIdx * 2]; int wp = 0;
                for (int si = 0; si < nseg; si++)
                    for (int kk = 0, np = System.Math.Min(2, P.Pairs[si]); kk < np; kk++)
                    {
                        int kind = P.Kind[si, kk]; if (kind != 3 && kind != 4) continue;
                        EvoSeg sg = segs[si];
                        bool fl = kind == 4;
                        // Kind 4 flaps at a fixed rate; kind 3 flaps fast when moving and slowly
                        // when idle.
                        double modeRate = fl ? 1.6 : S.moving ? 3.2 : .55;
                        double modeAmp = fl ? .30 : S.moving ? .85 : .16;
                        // Sleep or death folds wings fully, and crouch and armTuck fold them
                        // partly. At full fold the swing amplitude shrinks to 15% and the base
                        // angle drops.
                        double mode = Clamp01((S.sleep ? 1 : 0) + PO.crouch * 1.10 + (S.alive ? 0 : 1) + PO.armTuck * .35);
                        for (int i2 = 0; i2 < 2; i2++)
                        {
                            double side = i2 != 0 ? 1 : -1;
                            double wTime = S.t * modeRate * 6.2832 + kk * .7 + (fl ? i2 * .9 : 0);
                            // For example, kind 3 idle and unfolded flaps around 0.62 rad with
                            // ±0.16 amplitude.
                            double flap = (fl ? .25 : .62) + System.Math.Sin(wTime) * modeAmp * (1 - mode * .85) - mode * (fl ? .50 : .95);
                            // Span grows with limb length^0.8 and with the segment's width
                            // relative to the body. The 1e-6 floor guards against a zero body
                            // width.
                            double sp = ht * (fl ? .26 : .5) * System.Math.Pow(limbL, .8) * (.85 + .30 * System.Math.Min(1, sg.w / System.Math.Max(1e-6, bodyW)));
                            double rootX = sg.x + side * sg.w * .70, rootY = fl ? sg.y + sg.h * .15 : sg.y - sg.h * .35;
                            double dxc = side * System.Math.Cos(flap), dyc = -System.Math.Sin(flap);
                            double az = fl ? -.55 : -.30;
                            // The direction has a fixed backward z component and is normalised to
                            // unit length.
                            double dlen = System.Math.Sqrt(dxc * dxc + dyc * dyc + az * az);
                            wings[wp++] = new EvoWing { kind = kind, seg = si, side = i2, rx = rootX, ry = rootY, rz = sg.z - sg.w * .12, dx = dxc / dlen, dy = dyc / dlen, dz = az / dlen, span = sp, chord = sp * (fl ? .62 : .56), fold = mode, phase = wTime };
                        }
                    }
                // The tail anchor is the last segment's centre.
                EvoSeg tip = segs[nseg - 1];
                return new EvoRig
                {
                    grip = grip, blink = hh, gaitK = gaitK,
                    farIdx = S.face >= 0 ? 0 : 1, bellyShift = bellyShift, fluff = fluff, strideL = strideL,
                    awv = awv, lgw = lgw, stanceHalf = stanceHalf, pawHalf = pawHalf, pawH = pawHgt, awvB = awvB,
                    cxb = cxb, headX = headX, tilt = headT, rH = rH, bodyW = bodyW, bodyH = bodyH, headCy = headCy2, bodyCy = bodyCy, hop = hop,
                    pose = PO, faceShift = swayCap, legs = legs, feet = feet, arms = arms, ears = ears,
                        f = f, side = sd, wsc = wsc, youth = youth, elder = elder, Ht = ht, floorY = floorY, breath = breath, segs = segs, wings = wings, plan = P, capW = capW, capH = capH, tailX = tip.x, tailY = tip.y, tailZ = tip.z, slither = tailPhase, legless = legless
                };
            }
        /// <summary>
        /// Sets the shoulder (sx,sy), hand (hx,hy) and elbow (ex,ey) on A2. A rest pose and a
        /// walking pose are computed separately and blended linearly by g5. The rest pose reaches
        /// out, lifted by armRaise and pulled in by armTuck; the walking pose swings a pendulum of
        /// armLen from a shoulder shifted by near or far side. The elbow is then pushed off the
        /// shoulder–hand midpoint along its normal.
        /// </summary>
        private static void ArmFor(ref Ctx c, EvoArm A2, int i, EvoSeg sg,
                            double stance, double extraPhase)
        {
            // Arms take the opposite base phase to legs on the same side (right arm 0, left π), so
            // with equal pair phases each arm swings against its leg.
            double side = i != 0 ? 1 : -1, ph = (i != 0 ? 0 : System.Math.PI) + extraPhase;
            double ht = c.Ht, floorY = c.floorY, fs = c.fs, g5 = c.g5, pW5 = c.pW5, wsc = c.wsc;
            double pawHgt9 = c.pawHgt9; Pose ct = c.PO; TraitTree j = c.T;
            double A = sg.x, B = sg.y, C = sg.h, D = sg.w;
            // The near arm, on the facing side, raises fully; the far arm raises a quarter as
            // much.
            double armRaise = ct.armRaise * (side == fs ? 1 : .25);
            double armTuck = ct.armTuck;
            double groundY = System.Math.Max(ht * .04, floorY - pawHgt9 * 2.4 - (B - C * .10));
            // Arm length is capped by 10.5% of height and by ground clearance, shortened up to 30%
            // by tuck, and scaled by limb length.
            double strutLen = System.Math.Min(System.Math.Min(C * (1.05 + .35 * j.armLen), ht * .105), groundY) * (1 - armTuck * .3) * c.limbK;
            double sx = A + side * D * .88 * wsc, sy = B - C * .10;
            double reach = System.Math.Max(D * .88 * wsc + ht * .008, stance + c.pawHalf * .45) * (1 - armTuck * .62);
            double hx = (A + side * reach) * (1 - armRaise) + (sx + side * strutLen * .55) * armRaise;
            // armRaise 1 puts the hand 0.85·strutLen above the shoulder.
            double hy = sy + strutLen * (1 - armRaise * 1.85) + armTuck * ht * .02;
            bool near = side == fs;
            double walkSx = A - fs * (near ? D * .5 : -D * .16) * wsc, walkSy = B - C * .14;
            double swingK = near ? 1 : .62;
            double swing = System.Math.Sin(pW5 + ph) * .55 * swingK * (1 - armRaise);
            double armLen = strutLen * .86;
            double walkHx = walkSx + c.face * System.Math.Sin(swing) * armLen, walkHy = walkSy + System.Math.Cos(swing) * armLen;
            A2.sx = sx + (walkSx - sx) * g5;
            A2.sy = sy + (walkSy - sy) * g5;
            A2.hx = hx + (walkHx - hx) * g5;
            A2.hy = hy + (walkHy - hy) * g5;
            double dx = A2.hx - A2.sx, dy = A2.hy - A2.sy;
            // A zero-length arm uses 1 so the normal below stays finite.
            double len = JsNum.Hypot(dx, dy); if (len == 0) len = 1;
            double nx = -dy / len, ny = dx / len;
            double prefX = g5 > .5 ? -c.face * System.Math.Cos(swing) : side * .5;
            double prefY = g5 > .5 ? System.Math.Abs(System.Math.Sin(swing)) * .4 + .2 : .4;
            // The normal is flipped to agree with the preferred bend, which follows the swing
            // while walking and points outward and down when idle.
            if (nx * prefX + ny * prefY < 0) { nx = -nx; ny = -ny; }
            // The bend is 10% of arm length, with an idle ±5% wobble that fades with gait, reduced
            // by raising.
            double bend = len * (.10 + .05 * System.Math.Sin(c.t * 1.25 * c.tempo + i * 2.6) * (1 - g5)) * (1 - armRaise * .6);
            A2.ex = A2.sx + dx * .5 + nx * bend;
            A2.ey = A2.sy + dy * .5 + ny * bend;
        }
        /// <summary>
        /// Half-sine pulse over the window (c0, c0+w), peaking at 1 in the middle and 0 outside;
        /// for example, bf2 0.95, c0 0.90, w 0.10 gives d 0.5 and 1. A NaN d also returns 0 because
        /// the negated test passes.
        /// </summary>
        private static double Bp(double bf2, double c0, double w)
        {
            double d = (bf2 - c0) / w; if (!(d > 0 && d < 1)) return 0; return System.Math.Sin(d * System.Math.PI);
        }
    }
}
