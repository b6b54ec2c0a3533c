/*
 * Builds a set of animation clips, each a private factory returning an ActClip made from
 * per-channel keyframe tracks, plus the public helpers that collect faces and groups into the
 * library's shared lists. The clips are one-shots (VzOne with a length and named, timed events) or
 * loops (VzLoop with a period), and each joins its tracks with AX.Join, sometimes with a WdArms or
 * PlLaugh layer whose first argument equals the clip's length. Face and GroupW each reserve a
 * prefixed name in the shared _names set before adding a definition, so a repeated name throws.
 * EnsureLoaded runs every Register step once, in a fixed order, and then Publish, behind a lock;
 * Faces and Groups hand out the collected lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        // ===================================================================
        //  The Wilds clips
        // ===================================================================
        static ActClip WdPlantRear()
        {
            // The arguments after the name give a length of 2 s and two named events, at 0.3 and
            // 0.6 s. Each track lists time/value pairs in rising time, up to the length: Up goes
            // from 0 to 0.06 by 0.3 s, holds to 1.6 s, and is back to 0 at 1.85 s, so the pose
            // settles before the 2 s end. NX and FX pass the same VzW timing with their values
            // mirrored in sign.
            return VzOne("wilds.shakeplant.rear", 2, VzEv("rear", 0.3, "shake", 0.6),
                AX.Join(AX.Tr(
                    VzT(A.Up, 0, 0, 0.3, 0.06, 1.6, 0.06, 1.85, 0, 2.0, 0),
                    VzT(A.ChestUp, 0, 0, 0.3, 0.2, 1.6, 0.2, 1.85, 0, 2.0, 0),
                    VzT(A.Pitch, 0, 0, 0.3, -10, 1.6, -10, 1.85, 0, 2.0, 0),
                    VzT(A.Roll, 0, 0, 0.5, 0, VzW(0.55, 0.1, 10, 7, -7), 1.6, 0, 2.0, 0),
                    VzT(A.NK, 0, 0, 0.3, 1, 1.6, 1, 1.85, 0, 2.0, 0),
                    VzT(A.FK, 0, 0, 0.3, 1, 1.6, 1, 1.85, 0, 2.0, 0),
                    VzT(A.NY, 0, 0.5, 1.85, 0.5, 2.0, 0),
                    VzT(A.FY, 0, 0.5, 1.85, 0.5, 2.0, 0),
                    VzT(A.NZ, 0, 0.35, 1.85, 0.35, 2.0, 0),
                    VzT(A.FZ, 0, 0.35, 1.85, 0.35, 2.0, 0),
                    VzT(A.NX, 0, 0, 0.5, 0, VzW(0.55, 0.1, 10, 0.06, -0.06),
                        1.6, 0, 2.0, 0),
                    VzT(A.FX, 0, 0, 0.5, 0, VzW(0.55, 0.1, 10, -0.06, 0.06),
                        1.6, 0, 2.0, 0),
                    VzT(A.HeadPitch, 0, 0, 0.3, -0.3, 1.6, -0.3, 1.85, 0, 2.0, 0),
                    VzT(A.EarPerk, 0, 0, 0.3, 0.7, 1.7, 0.7, 2.0, 0),
                    VzT(A.TailWag, 0, 0, 0.3, 2.2, 1.7, 2.2, 2.0, 0),
                    VzT(A.TailRate, 0, 0, 0.3, 8, 1.7, 8, 2.0, 0),
                    VzT(A.Smile, 0, 1, 0.3, 1.2, 2.0, 1.2),
                    VzT(A.BrowUp, 0, 0, 0.3, 0.4, 2.0, 0.3),
                    VzT(A.Shine, 0, 0, 0.3, 0.6, 2.0, 0.5),
                    VzT(A.Teeth, 0, 0, 0.3, 0.2, 1.6, 0.2, 1.85, 0),
                    VzT(A.LookY, 0, 0, 0.3, -0.7, 1.6, -0.7, 1.85, 0),
                    VzT(A.LookK, 0, 0, 0.3, 0.7, 1.6, 0.7, 1.9, 0),
                    VzT(A.Pupil, 0, 0, 0.3, 0.3, 2.0, 0.2))));
        }

        /// <summary>
        /// Two matching bumps, each keyed around its event: Lean dips to -0.05 at 0.4 s, peaks at
        /// 0.22 on the 0.55 s event under OutQuad, and is 0 by 0.8 s; the same shape repeats 0.6 s
        /// later around the 1.15 s event, and Pitch follows it (-4, then 10).
        /// </summary>
        static ActClip WdPlantBump()
        {
            // Squash peaks just after each event (0.6 and 1.2 s) and Lids just after too (0.58 and
            // 1.18 s), so moving an event time means shifting these keys with it; the WdArms layer
            // gets the same 2 s as the clip.
            return VzOne("wilds.shakeplant.bump", 2, VzEv("bump", 0.55, "bump", 1.15),
                AX.Join(
                    AX.Tr(
                        VzT(A.Lean, 0, 0, 0.4, -0.05, 0.55, 0.22, ActEase.OutQuad,
                            0.8, 0, 1.0, -0.05, 1.15, 0.22, ActEase.OutQuad, 1.4, 0, 2.0, 0),
                        VzT(A.Squash, 0, 0, 0.55, 0, 0.6, 0.08, 0.75, 0,
                            1.15, 0, 1.2, 0.08, 1.35, 0, 2.0, 0),
                        VzT(A.Pitch, 0, 0, 0.4, -4, 0.55, 10, 0.8, 0, 1.0, -4,
                            1.15, 10, 1.4, 0, 2.0, 0),
                        VzT(A.HeadPitch, 0, 0, 0.3, -0.25, 1.6, -0.25, 1.85, 0, 2.0, 0),
                        VzT(A.TailWag, 0, 0, 0.3, 1.6, 1.7, 1.6, 2.0, 0),
                        VzT(A.TailRate, 0, 0, 0.3, 6, 1.7, 6, 2.0, 0),
                        VzT(A.Smile, 0, 1, 0.3, 1.15, 2.0, 1.15),
                        VzT(A.LookY, 0, 0, 0.3, -0.6, 1.7, -0.6, 1.9, 0),
                        VzT(A.LookK, 0, 0, 0.3, 0.65, 1.7, 0.65, 1.95, 0),
                        VzT(A.BrowUp, 0, 0, 0.3, 0.35, 2.0, 0.25),
                        VzT(A.Lids, 0, 0, 0.5, 0, 0.58, -0.4, 0.75, 0, 1.1, 0,
                            1.18, -0.4, 1.35, 0, 2.0, 0)),
                    WdArms(2, 0.3, 1.5, 1.8, 0.8, 0, 0.35, 0.3)));
        }

        /// <summary>
        /// The three Up bobs peak at 0.55, 0.85 and 1.15 s, each 0.15 s after a 0 key, and all come
        /// after the offer event at 0.35 s; ChestUp and HeadPitch hold from 0.3 to 1.65 s and the
        /// WdArms layer uses the same 1.65 and 1.9 s.
        /// </summary>
        static ActClip WdGiveOffer()
        {
            // the buddy offers the marks with pride: three small bobs, the
            // beaming tail sweeping
            return VzOne("wilds.give.offer", 2, VzEv("offer", 0.35),
                AX.Join(
                    AX.Tr(
                        VzT(A.ChestUp, 0, 0, 0.3, 0.1, 1.65, 0.1, 1.9, 0, 2.0, 0),
                        VzT(A.Up, 0, 0, 0.4, 0, 0.55, 0.03, 0.7, 0, 0.85, 0.03,
                            1.0, 0, 1.15, 0.03, 1.3, 0, 2.0, 0),
                        VzT(A.HeadPitch, 0, 0, 0.3, -0.12, 1.65, -0.12, 1.9, 0, 2.0, 0),
                        VzT(A.EarPerk, 0, 0, 0.3, 0.6, 1.8, 0.6, 2.0, 0),
                        VzT(A.TailWag, 0, 0, 0.3, 2.4, 1.8, 2.4, 2.0, 0),
                        VzT(A.TailRate, 0, 0, 0.3, 8, 1.8, 8, 2.0, 0),
                        VzT(A.Smile, 0, 1, 0.3, 1.35, 2.0, 1.3),
                        VzT(A.Shine, 0, 0, 0.3, 0.75, 2.0, 0.6),
                        VzT(A.BrowUp, 0, 0, 0.3, 0.35, 2.0, 0.25),
                        VzT(A.Lids, 0, 0, 0.3, 0.2, 2.0, 0.15),
                        VzT(A.Pupil, 0, 0, 0.3, 0.35, 2.0, 0.25),
                        VzP(A.Blush, 0, 0, 0.3, 0.35, 1.7, 0.35, 2.0, 0)),
                    WdArms(2, 0.3, 1.65, 1.9, 1, -0.06, 0.32, 0.5)));
        }

        /// <summary>
        /// HeadPitch and LookY start positive (0.12 and 0.4) and swing negative between 0.8 and 1.0
        /// s, while Lids moves from -0.15 to 0.1 over that same window, so the three changes land
        /// together.
        /// </summary>
        static ActClip WdGiveShy()
        {
            // the buddy hovers and holds it out, shy: head down and tucked, a
            // cat blink, a flustered blush - and only a little arm
            return VzOne("wilds.give.shy", 2, VzEv("offer", 0.5),
                AX.Join(
                    AX.Tr(
                        VzT(A.HeadTilt, 0, 0, 0.4, 0.2, 1.6, 0.2, 1.9, 0, 2.0, 0),
                        VzT(A.HeadPitch, 0, 0, 0.3, 0.12, 0.8, 0.12, 1.0, -0.05,
                            1.6, -0.05, 1.9, 0, 2.0, 0),
                        VzT(A.Crouch, 0, 0, 0.3, 0.06, 1.7, 0.06, 2.0, 0),
                        VzT(A.TailWag, 0, 0, 0.4, 1.2, 1.8, 1.2, 2.0, 0),
                        VzT(A.TailRate, 0, 0, 0.4, 4, 1.8, 4, 2.0, 0),
                        VzT(A.Smile, 0, 1, 0.4, 1.15, 2.0, 1.15),
                        VzT(A.Cat, 0, 0, 0.4, 0.3, 2.0, 0.25),
                        VzP(A.Blush, 0, 0, 0.4, 0.6, 1.7, 0.6, 2.0, 0),
                        VzT(A.LookY, 0, 0, 0.3, 0.4, 0.8, 0.4, 1.0, -0.2,
                            1.7, -0.2, 2.0, 0),
                        VzT(A.LookK, 0, 0, 0.3, 0.6, 1.7, 0.6, 2.0, 0),
                        VzT(A.Lids, 0, 0, 0.3, -0.15, 0.8, -0.15, 1.0, 0.1, 2.0, 0.05)),
                    WdArms(2, 0.4, 1.65, 1.9, 1, -0.08, 0.15, 0.4)));
        }

        /// <summary>
        /// Loop with a 3 s period; most tracks give a single key at time 0 and so hold one value
        /// for the whole loop.
        /// </summary>
        static ActClip WdHuddleCosy()
        {
            // Only Sy moves: 0 at 0 s, 0.02 at 1.5 s, and 0 again at 3.0 s under InOutSine, so its
            // value at the period end equals its start and the loop wraps without a jump. Changing
            // the period means moving that last key too.
            return VzLoop("wilds.huddle.cosy", 3,
                VzT(A.ArmTuck, 0, 0.45), VzT(A.Crouch, 0, 0.12),
                VzT(A.Squash, 0, 0.04), VzT(A.Lean, 0, 0.06),
                VzT(A.HeadTilt, 0, 0.1), VzT(A.EarDroop, 0, 0.25),
                VzT(A.Sy, 0, 0, 1.5, 0.02, ActEase.InOutSine, 3.0, 0, ActEase.InOutSine),
                VzT(A.TailWag, 0, 0.3), VzT(A.TailRate, 0, 0.8),
                VzT(A.Lids, 0, -0.45), VzT(A.Lower, 0, 0.3), VzT(A.Closed, 0, 1),
                VzT(A.Smile, 0, 1.15), VzT(A.Cat, 0, 0.2), VzT(A.Blush, 0, 0.2));
        }

        /// <summary>
        /// CF_SWING_T is both the loop period and the last key time of Sy and Lids, so those tracks
        /// end exactly at the wrap. The fixed Lids keys run up to 1.85 s, so the keys stay in time
        /// order only while CF_SWING_T is above 1.85.
        /// </summary>
        static ActClip WdHuddleLean()
        {
            // Lids holds -1, moves to -0.4 between 1.1 and 1.35 s, holds to 1.6 s, returns to -1
            // by 1.85 s and stays there to the wrap, so there is one short change per period
            // against the single Sy rise peaking at 1.3 s.
            return VzLoop("wilds.huddle.lean", CF_SWING_T,
                VzT(A.Lean, 0, 0.1), VzT(A.HeadTilt, 0, 0.18), VzT(A.HeadRoll, 0, 0.1),
                VzT(A.ArmTuck, 0, 0.35), VzT(A.Crouch, 0, 0.08),
                VzT(A.Sy, 0, 0, 1.3, 0.018, ActEase.InOutSine, CF_SWING_T,
                    0, ActEase.InOutSine),
                VzT(A.Lids, 0, -1, 1.1, -1, 1.35, -0.4, 1.6, -0.4, 1.85, -1,
                    CF_SWING_T, -1),
                VzT(A.Closed, 0, 1), VzT(A.Smile, 0, 1.2), VzT(A.Lower, 0, 0.2),
                VzT(A.Blush, 0, 0.25));
        }

        /// <summary>
        /// Loop with a 4 s period in which every track except Sy holds one value; Pitch stays at
        /// -14 throughout.
        /// </summary>
        static ActClip WdBaskSun()
        {
            // Sy goes 0 → 0.025 at the 2.0 s midpoint → 0 at 4.0 s under InOutSine, matching start
            // and end so the 4 s loop wraps seamlessly.
            return VzLoop("wilds.bask.sun", 4,
                VzT(A.Pitch, 0, -14), VzT(A.HeadPitch, 0, -0.3), VzT(A.Crouch, 0, 0.05),
                VzT(A.ChestUp, 0, 0.12),
                VzT(A.NK, 0, 0.7), VzT(A.NX, 0, 0.3), VzT(A.NY, 0, -0.05),
                VzT(A.NZ, 0, -0.05),
                VzT(A.FK, 0, 0.7), VzT(A.FX, 0, 0.3), VzT(A.FY, 0, -0.05),
                VzT(A.FZ, 0, -0.05),
                VzT(A.Sy, 0, 0, 2.0, 0.025, ActEase.InOutSine, 4.0, 0, ActEase.InOutSine),
                VzT(A.TailWag, 0, 0.25), VzT(A.TailRate, 0, 0.6),
                VzT(A.Lids, 0, -1), VzT(A.Closed, 0, 1), VzT(A.Smile, 0, 1.3),
                VzT(A.Cat, 0, 0.15), VzT(A.Blush, 0, 0.25));
        }

        /// <summary>
        /// A 4.4 s loop where NY, FY and Sy share one InOutSine shape: a start value, a peak at the
        /// 2.2 s midpoint, and the start value again at 4.4 s (NY 0.55 → 0.65 → 0.55). All three
        /// therefore rise and fall together and meet their start at the wrap; the other tracks are
        /// constant.
        /// </summary>
        static ActClip WdBaskStretch()
        {
            // a long, breathing stretch on its back, paws up to the sky
            return VzLoop("wilds.bask.stretch", 4.4,
                VzT(A.Pitch, 0, -10), VzT(A.HeadPitch, 0, -0.25),
                VzT(A.ChestUp, 0, 0.15),
                VzT(A.NK, 0, 0.8), VzT(A.NY, 0, 0.55, 2.2, 0.65,
                    ActEase.InOutSine, 4.4, 0.55, ActEase.InOutSine),
                VzT(A.NZ, 0, -0.05), VzT(A.NX, 0, 0.1),
                VzT(A.FK, 0, 0.8), VzT(A.FY, 0, 0.55, 2.2, 0.65,
                    ActEase.InOutSine, 4.4, 0.55, ActEase.InOutSine),
                VzT(A.FZ, 0, -0.05), VzT(A.FX, 0, 0.1),
                VzT(A.Sy, 0, 0.02, 2.2, 0.04, ActEase.InOutSine, 4.4,
                    0.02, ActEase.InOutSine),
                VzT(A.Lids, 0, -1), VzT(A.Closed, 0, 1), VzT(A.Smile, 0, 1.35),
                VzT(A.Blush, 0, 0.2));
        }

        /// <summary>
        /// Loop with a 3.6 s period whose moving tracks are HeadPitch, LookY and LookK.
        /// </summary>
        static ActClip WdShelterWait()
        {
            // All three share one timing: 0 until 1.2 s, moved by 1.6 s, held to 2.4 s, back to 0
            // by 2.8 s, and held to the wrap. The change lasts from 1.2 to 2.8 s, and the rest of
            // the period is still.
            return VzLoop("wilds.shelter.wait", 3.6,
                VzT(A.Crouch, 0, 0.08), VzT(A.ArmTuck, 0, 0.35),
                VzT(A.EarDroop, 0, 0.25),
                VzT(A.HeadPitch, 0, 0, 1.2, 0, 1.6, -0.15, 2.4, -0.15, 2.8, 0, 3.6, 0),
                VzT(A.TailWag, 0, 0.2), VzT(A.TailRate, 0, 0.6),
                VzT(A.Smile, 0, 0.7), VzT(A.BrowIn, 0, 0.15), VzT(A.Lids, 0, -0.15),
                VzT(A.LookY, 0, 0, 1.2, 0, 1.6, -0.6, 2.4, -0.6, 2.8, 0, 3.6, 0),
                VzT(A.LookK, 0, 0, 1.2, 0, 1.6, 0.6, 2.4, 0.6, 2.8, 0, 3.6, 0));
        }

        /// <summary>
        /// A 3 s loop. HeadPitch, LookY and LookK ramp from 0 at the loop start to their held
        /// values at 1.3 s, while HeadYaw stays at 0 until 0.9 s and then turns to 0.3 by 1.3 s.
        /// All four hold to 1.9 s and are 0 again by 2.3 s.
        /// </summary>
        static ActClip WdShelterPeek()
        {
            // wary, half hidden: a peek to one side, a glance back, shy
            return VzLoop("wilds.shelter.peek", 3,
                VzT(A.Crouch, 0, 0.1), VzT(A.ArmTuck, 0, 0.4),
                VzT(A.EarDroop, 0, 0.2), VzT(A.Tremble, 0, 0.004),
                VzT(A.HeadYaw, 0, 0, 0.9, 0, 1.3, 0.3, 1.9, 0.3, 2.3, 0, 3.0, 0),
                VzT(A.HeadPitch, 0, 0, 1.3, -0.12, 1.9, -0.12, 2.3, 0, 3.0, 0),
                VzT(A.Smile, 0, 0.75), VzT(A.BrowIn, 0, 0.12), VzT(A.Lids, 0, -0.1),
                VzT(A.LookY, 0, 0, 1.3, -0.5, 1.9, -0.5, 2.3, 0, 3.0, 0),
                VzT(A.LookK, 0, 0, 1.3, 0.55, 1.9, 0.55, 2.3, 0, 3.0, 0));
        }

        /// <summary>
        /// Three hops at 0.2, 0.65 and 1.1 s: Up reaches 0.14 on keys marked OutQuad and is 0 again
        /// 0.2 s later, at 0.4, 0.85 and 1.3 s, on keys marked InQuad.
        /// </summary>
        static ActClip WdDanceHop()
        {
            // Sy gives each hop -0.06 just before it, 0.07 on the way up, -0.06 on the landing,
            // then 0 (0.15/0.25/0.4/0.5 s for the first hop). Moving a hop means moving both the
            // Up and Sy keys; PlLaugh gets the clip's 2 s.
            return VzOne("wilds.dance.hop", 2, VzEv("laugh", 0.3),
                AX.Join(
                    AX.Tr(
                        VzT(A.Up, 0, 0, 0.2, 0.14, ActEase.OutQuad, 0.4, 0,
                            ActEase.InQuad, 0.65, 0.14, ActEase.OutQuad, 0.85, 0,
                            ActEase.InQuad, 1.1, 0.14, ActEase.OutQuad, 1.3, 0,
                            ActEase.InQuad, 2.0, 0),
                        VzT(A.Sy, 0, 0, 0.15, -0.06, 0.25, 0.07, 0.4, -0.06, 0.5, 0,
                            0.6, -0.06, 0.7, 0.07, 0.85, -0.06, 0.95, 0, 1.05, -0.06,
                            1.15, 0.07, 1.3, -0.06, 1.4, 0, 2.0, 0),
                        VzT(A.NK, 0, 0, 0.2, 1, 1.6, 1, 1.85, 0, 2.0, 0),
                        VzT(A.FK, 0, 0, 0.2, 1, 1.6, 1, 1.85, 0, 2.0, 0),
                        VzT(A.NY, 0, 0.65, 1.85, 0.65, 2.0, 0),
                        VzT(A.FY, 0, 0.65, 1.85, 0.65, 2.0, 0),
                        VzT(A.NZ, 0, 0.1, 1.85, 0.1, 2.0, 0),
                        VzT(A.FZ, 0, 0.1, 1.85, 0.1, 2.0, 0),
                        VzT(A.NX, 0, 0.1, VzW(0.3, 0.2, 7, 0.25, -0.05), 1.7, 0.1, 2.0, 0),
                        VzT(A.FX, 0, 0.1, VzW(0.3, 0.2, 7, -0.05, 0.25), 1.7, 0.1, 2.0, 0),
                        VzT(A.Roll, 0, 0, VzW(0.2, 0.22, 7, 6, -6), 1.8, 0, 2.0, 0),
                        VzT(A.HeadPitch, 0, 0, 0.3, -0.2, 1.7, -0.2, 2.0, 0),
                        VzT(A.TailWag, 0, 0, 0.2, 2.8, 1.8, 2.8, 2.0, 0),
                        VzT(A.TailRate, 0, 0, 0.2, 10, 1.8, 10, 2.0, 0),
                        VzP(A.Blush, 0, 0, 0.3, 0.4, 1.7, 0.4, 2.0, 0)),
                    PlLaugh(2, 0.45)));
        }

        /// <summary>
        /// A 2.2 s clip built around one turn on Yaw, with NK/FK and NX/FX held from about 0.3 s
        /// and released just before the end.
        /// </summary>
        static ActClip WdDanceSpin()
        {
            // Yaw goes from 0 at 0.3 s to 360 at 1.6 s, holds to 2.15 s, and its last key returns
            // it to 0 at 2.2 s with ActEase.Step; taking 360 as a full turn in degrees, that
            // return leaves the facing unchanged. PlLaugh gets the same 2.2 s.
            return VzOne("wilds.dance.spin", 2.2, VzEv("laugh", 0.4),
                AX.Join(
                    AX.Tr(
                        VzT(A.Yaw, 0, 0, 0.3, 0, 1.6, 360, 2.15, 360, 2.2, 0, ActEase.Step),
                        VzT(A.Up, 0, 0, 0.3, 0.05, 1.6, 0.05, 1.9, 0, 2.2, 0),
                        VzT(A.NK, 0, 0, 0.3, 0.9, 1.7, 0.9, 2.0, 0, 2.2, 0),
                        VzT(A.FK, 0, 0, 0.3, 0.9, 1.7, 0.9, 2.0, 0, 2.2, 0),
                        VzT(A.NY, 0, 0.25, 2.0, 0.25, 2.2, 0),
                        VzT(A.FY, 0, 0.25, 2.0, 0.25, 2.2, 0),
                        VzT(A.NX, 0, 0.5, 2.0, 0.5, 2.2, 0),
                        VzT(A.FX, 0, 0.5, 2.0, 0.5, 2.2, 0),
                        VzT(A.HeadPitch, 0, 0, 0.3, -0.25, 1.8, -0.25, 2.1,
                            0, 2.2, 0),
                        VzT(A.TailWag, 0, 0, 0.3, 2.5, 1.9, 2.5, 2.2, 0),
                        VzT(A.TailRate, 0, 0, 0.3, 8, 1.9, 8, 2.2, 0),
                        VzP(A.Blush, 0, 0, 0.4, 0.35, 1.8, 0.35, 2.2, 0)),
                    PlLaugh(2.2, 0.4)));
        }

        /// <summary>
        /// A 2.4 s one-shot with a single sway event at 0.3 s and no extra layer.
        /// </summary>
        static ActClip WdDanceSway()
        {
            // Roll, NX, FX and HeadRoll all use the VzW timing (0.2, 0.4, 5), so they swing in
            // step, with NX and FX taking their two values swapped. All four are 0 again at 2.1 s,
            // and the held NK, FK, NY and FY return to 0 between 2.25 and 2.4 s.
            return VzOne("wilds.dance.sway", 2.4, VzEv("sway", 0.3),
                AX.Join(AX.Tr(
                    VzT(A.Roll, 0, 0, VzW(0.2, 0.4, 5, 10, -10), 2.1, 0, 2.4, 0),
                    VzT(A.NK, 0, 0, 0.25, 1, 2.0, 1, 2.25, 0, 2.4, 0),
                    VzT(A.FK, 0, 0, 0.25, 1, 2.0, 1, 2.25, 0, 2.4, 0),
                    VzT(A.NY, 0, 0.7, 2.25, 0.7, 2.4, 0),
                    VzT(A.FY, 0, 0.7, 2.25, 0.7, 2.4, 0),
                    VzT(A.NX, 0, 0, VzW(0.2, 0.4, 5, 0.2, -0.1), 2.1, 0, 2.4, 0),
                    VzT(A.FX, 0, 0, VzW(0.2, 0.4, 5, -0.1, 0.2), 2.1, 0, 2.4, 0),
                    VzT(A.HeadPitch, 0, 0, 0.3, -0.3, 2.0, -0.3, 2.3, 0, 2.4, 0),
                    VzT(A.HeadRoll, 0, 0, VzW(0.2, 0.4, 5, 0.12, -0.12), 2.1, 0, 2.4, 0),
                    VzT(A.TailWag, 0, 0, 0.3, 1.8, 2.1, 1.8, 2.4, 0),
                    VzT(A.TailRate, 0, 0, 0.3, 5, 2.1, 5, 2.4, 0),
                    VzT(A.Smile, 0, 1.35),
                    VzT(A.Lids, 0, -1), VzT(A.Closed, 0, -1),
                    VzT(A.Tongue, 0, 0, 0.4, 0.45, 2.0, 0.45, 2.3, 0),
                    VzT(A.Open, 0, 0, 0.4, 0.15, 2.0, 0.15, 2.3, 0),
                    VzP(A.Blush, 0, 0, 0.3, 0.3, 2.0, 0.3, 2.4, 0))));
        }

        /// <summary>
        /// Each catch event, at 0.6 and 1.4 s, falls 0.02 s before an Up bump peaking at 0.05 (0.62
        /// and 1.42 s). Open and Tongue hold from 0.3 to 2.0 s and close by 2.3 s, inside the 2.4 s
        /// length.
        /// </summary>
        static ActClip WdCatchTongue()
        {
            // head tossed up, mouth open, tongue poking out for it
            return VzOne("wilds.catch.tongue", 2.4, VzEv("catch", 0.6, "catch", 1.4),
                AX.Join(AX.Tr(
                    VzT(A.HeadPitch, 0, 0, 0.3, -0.35, 2.0, -0.35, 2.3, 0, 2.4, 0),
                    VzT(A.HeadYaw, 0, 0, 0.3, 0, VzW(0.5, 0.3, 5, 0.2, -0.2), 2.0, 0, 2.4, 0),
                    VzT(A.Up, 0, 0, 0.5, 0, 0.62, 0.05, 0.76, 0,
                        1.3, 0, 1.42, 0.05, 1.56, 0, 2.4, 0),
                    VzT(A.ChestUp, 0, 0, 0.3, 0.08, 2.0, 0.08, 2.3, 0, 2.4, 0),
                    VzT(A.TailWag, 0, 0, 0.3, 1.5, 2.1, 1.5, 2.4, 0),
                    VzT(A.TailRate, 0, 0, 0.3, 5, 2.1, 5, 2.4, 0),
                    VzT(A.Open, 0, 0, 0.3, 0.22, 2.0, 0.22, 2.3, 0),
                    VzT(A.Tongue, 0, 0, 0.3, 0.9, 2.0, 0.9, 2.3, 0),
                    VzT(A.Lids, 0, 0, 0.3, 0.3, 2.4, 0.2),
                    VzT(A.Shine, 0, 0, 0.3, 0.8, 2.4, 0.6),
                    VzT(A.Smile, 0, 1, 0.3, 1.2, 2.4, 1.2),
                    VzT(A.LookY, 0, 0, 0.3, -0.8, 2.0, -0.8, 2.3, 0),
                    VzT(A.LookK, 0, 0, 0.3, 0.8, 2.0, 0.8, 2.35, 0),
                    VzT(A.BrowUp, 0, 0, 0.3, 0.3, 2.4, 0.2))));
        }

        /// <summary>
        /// The 0.7 s event splits the clip: until then NY holds 0.85 and HeadPitch and LookY sit
        /// negative; from 0.7 to 1.0 s NY drops to 0.35, NZ rises to 0.3, and HeadPitch and LookY
        /// turn positive. Round and Open reach their values at 1.0 s, and most keys release between
        /// 1.6 and 2.2 s.
        /// </summary>
        static ActClip WdCatchPaw()
        {
            // one paw up, the other arm still, eyes wide on the toss
            return VzOne("wilds.catch.paw", 2.2, VzEv("catch", 0.7),
                AX.Join(AX.Tr(
                    VzT(A.NK, 0, 0, 0.3, 1, 1.6, 1, 1.9, 0, 2.2, 0),
                    VzT(A.NY, 0, 0.85, 0.7, 0.85, 1.0, 0.35, 1.6, 0.35, 1.9, 0, 2.2, 0),
                    VzT(A.NZ, 0, 0.1, 0.7, 0.1, 1.0, 0.3, 1.6, 0.3, 1.9, 0, 2.2, 0),
                    VzT(A.NX, 0, 0.05, 1.9, 0.05, 2.2, 0),
                    VzT(A.HeadPitch, 0, 0, 0.3, -0.35, 0.7, -0.35, 1.0, 0.2, 1.6,
                        0.2, 1.9, 0, 2.2, 0),
                    VzT(A.Up, 0, 0, 0.5, 0, 0.65, 0.06, 0.8, 0, 2.2, 0),
                    VzT(A.LookY, 0, 0, 0.3, -0.8, 0.7, -0.8, 1.0, 0.5, 1.6, 0.5, 1.9, 0),
                    VzT(A.LookK, 0, 0, 0.3, 0.8, 1.6, 0.8, 2.0, 0),
                    VzT(A.Round, 0, 0, 1.0, 0.25, 1.6, 0.25, 1.8, 0),
                    VzT(A.Open, 0, 0, 1.0, 0.1, 1.6, 0.1, 1.8, 0),
                    VzT(A.BrowUp, 0, 0, 0.3, 0.3, 1.0, 0.5, 2.2, 0.2),
                    VzT(A.Pupil, 0, 0, 1.0, 0.4, 2.2, 0.2),
                    VzT(A.Smile, 0, 1, 0.3, 1.15, 1.0, 1.1, 1.6, 1.3, 2.2, 1.25),
                    VzT(A.Shine, 0, 0, 0.3, 0.6, 2.2, 0.5))));
        }

        /// <summary>
        /// In this 3 s clip CF_SWING_T is a key time: after the EarL wobble, after the 0.3 or 0.4 s
        /// keys of TailWag, TailRate, Lids and Blush, and before the 2.9 s Lids key. The keys stay
        /// in time order only while it is below 2.9.
        /// </summary>
        static ActClip WdBreezeSway()
        {
            // EarR uses 2.7 where EarL uses CF_SWING_T, starts its VzW at 0.42 instead of 0.3, and
            // swaps the two values, so the two ears are offset; WdArms gets the 3 s length.
            return VzOne("wilds.breeze.sway", 3, VzEv("sway", 0.3),
                AX.Join(AX.Tr(
                    VzT(A.Roll, 0, 0, VzW(0.3, 0.5, 5, 5, -5), 2.7, 0, 3.0, 0),
                    VzT(A.HeadPitch, 0, 0, 0.4, -0.2, 2.5, -0.2, 2.9, 0, 3.0, 0),
                    VzT(A.EarL, 0, 0, VzW(0.3, 0.25, 9, 0.25, 0), CF_SWING_T, 0, 3.0, 0),
                    VzT(A.EarR, 0, 0, VzW(0.42, 0.25, 9, 0, 0.25), 2.7, 0, 3.0, 0),
                    VzT(A.TailWag, 0, 0, 0.3, 1.2, CF_SWING_T, 1.2, 3.0, 0),
                    VzT(A.TailRate, 0, 0, 0.3, 3, CF_SWING_T, 3, 3.0, 0),
                    VzT(A.Lids, 0, 0, 0.4, -1, CF_SWING_T, -1, 2.9, 0),
                    VzT(A.Closed, 0, 1), VzT(A.Smile, 0, 1.1, 0.4, 1.3, 3.0, 1.25),
                    VzP(A.Blush, 0, 0, 0.4, 0.2, CF_SWING_T, 0.2, 3.0, 0)),
                    WdArms(3, 0.4, 2.4, 2.8, 0.5, 0.35, 0.05, 0)));
        }

        /// <summary>
        /// CF_SWING_T is the clip length and WdArms' first argument, and it comes after keys at 2.2
        /// s, so it must be above 2.2. Up, Sy, ChestUp and HeadPitch share one timing (in by 0.4 s,
        /// held to 1.8 s, out by 2.2 s), while Lids returns by 2.1 s and Open and Round by 1.9 s.
        /// </summary>
        static ActClip WdBreezeStretch()
        {
            // the long breeze stretch: paws up and tall, a soft yawn-blink at
            // the peak
            return VzOne("wilds.breeze.stretch", CF_SWING_T, VzEv("stretch", 0.4),
                AX.Join(AX.Tr(
                    VzT(A.Up, 0, 0, 0.4, 0.04, 1.8, 0.04, 2.2, 0, CF_SWING_T, 0),
                    VzT(A.Sy, 0, 0, 0.4, 0.06, 1.8, 0.06, 2.2, 0, CF_SWING_T, 0),
                    VzT(A.ChestUp, 0, 0, 0.4, 0.15, 1.8, 0.15, 2.2, 0, CF_SWING_T, 0),
                    VzT(A.HeadPitch, 0, 0, 0.4, -0.25, 1.8, -0.25, 2.2, 0, CF_SWING_T, 0),
                    VzT(A.Lids, 0, 0, 0.4, -1, 1.8, -1, 2.1, 0),
                    VzT(A.Closed, 0, 1),
                    VzT(A.Smile, 0, 1, 0.4, 1.3, CF_SWING_T, 1.2),
                    VzT(A.Open, 0, 0, 0.4, 0.15, 1.6, 0.15, 1.9, 0),
                    VzT(A.Round, 0, 0, 0.4, 0.2, 1.6, 0.2, 1.9, 0)),
                    WdArms(CF_SWING_T, 0.4, 1.8, 2.2, 1, 0.08, 0.75, 0)));
        }

        // ------------------------------------------------------------------
        //  building helpers
        // ------------------------------------------------------------------
        public static FV F(A ch, float v) { return new FV(ch, v); }

        /// <summary>
        /// Records a named face. The "f:" prefix keeps face names apart from group names in the
        /// shared _names set, so a face and a group may share a name, but a second face with the
        /// same name throws.
        /// </summary>
        public static void Face(string name, params FV[] values)
        {
            // Add returns false when the key is already present; that result is the duplicate
            // check.
            if (!_names.Add("f:" + name))
                throw new InvalidOperationException(
                    "the library declares the face '" + name + "' twice");
            // A call with no values gives an empty params array, and an explicit null is turned
            // into an empty array by the ?? fallback, so Values is not null either way.
            _faces.Add(new FaceDef
            {
                Name = name,
                Values = values ?? new FV[0]
            });
        }

        /// <summary>
        /// Shorthand for an unweighted group.
        /// </summary>
        public static void Group(string name, params ActClip[] variants)
        {
            // The null reaches GroupW's weights and is stored as the group's Weights unchanged.
            GroupW(name, null, variants);
        }

        // A group may carry per-variant weights (null = no weights):
        // weights[i] belongs to variants[i].
        public static void GroupW(string name, float[] weights,
            params ActClip[] variants)
        {
            // The "g:" prefix gives groups their own namespace inside _names, which faces also
            // use.
            if (!_names.Add("g:" + name))
                throw new InvalidOperationException(
                    "the library declares the group '" + name + "' twice");
            // A call with no clips arrives as a zero-length params array, and an explicit null is
            // caught here too; both throw.
            if (variants == null || variants.Length == 0)
                throw new InvalidOperationException(
                    "the group '" + name + "' has no variants");
            // Weights are optional, but when given they must pair one-to-one with the variants; 3
            // weights for 2 variants throws with "has 3 weights for 2 variants".
            if (weights != null && weights.Length != variants.Length)
                throw new InvalidOperationException(
                    "the group '" + name + "' has " + weights.Length +
                    " weights for " + variants.Length + " variants");
            // Variants and Weights hold the caller's arrays themselves, not copies.
            _groups.Add(new GroupDef
            {
                Name = name,
                Variants = variants,
                Weights = weights
            });
        }

        /// <summary>
        /// Returns the backing list itself, so entries added later by Face show up through it.
        /// </summary>
        public static IList<FaceDef> Faces { get { return _faces; } }
        /// <summary>
        /// Returns the backing list, which GroupW fills.
        /// </summary>
        public static IList<GroupDef> Groups { get { return _groups; } }

        // ------------------------------------------------------------------
        public static void EnsureLoaded()
        {
            // Once loading has finished, this check returns at once without taking the lock.
            if (_loaded) return;
            // Only one thread at a time runs the registration below.
            lock (_lock)
            {
                // A thread that waited on the lock while another finished loading returns here
                // instead of running every Register step a second time.
                if (_loaded) return;
                // Faces are registered first, then each group of clips in this fixed order.
                RegisterFaces();
                RegisterVale();
                RegisterVerbs();
                RegisterTouch();
                RegisterArena();
                RegisterCard();
                RegisterPlay();
                RegisterWilds();
                RegisterHearth();
                RegisterCraft();
                // Publish runs last, after every Register step has filled the lists.
                Publish();
                // The flag is set only after Publish returns, so if any step throws it stays false
                // and Loaded reports false.
                _loaded = true;
            }
        }

        /// <summary>
        /// Reports whether loading has finished, without starting a load.
        /// </summary>
        public static bool Loaded { get { return _loaded; } }
    }
}
