/*
 * Builds the named animation clips for Library. Each method is private static and returns an
 * ActClip made from literal numbers. Each VzT call names an axis of A and lists keys as time,
 * value pairs, with times starting at 0 and staying within the clip length given to VzOne or
 * VzLoop. An ActEase may follow a key, and a VzW call may take the place of keys. VzOne clips also
 * get a VzEv list of named events whose times line up with key times, while VzLoop clips get none.
 * Some clips add a WdArms, PlFocus or PlLaugh part whose first argument equals the clip length.
 */
namespace Buddies.Body.Kit {
    public static partial class Library {
        /// <summary>
        /// Sinks into a crouch by 0.3 and holds it to about 1.35, then turns head and gaze to one
        /// side while the tail speeds up (TailWag 1 to 2.2, TailRate 4 to 9 at 1.6). Several face
        /// tracks end away from their start: Smile at 1.1, and Skew and Cat at .3.
        /// </summary>
        private static ActClip WdFakeSly() {
            // "dig" at .3 is where Crouch reaches .36 and Pitch 12, and "peek" at 1.5 is where
            // LookX reaches .7 as HeadYaw swings to .45. Retiming the keys without moving the
            // events puts the two out of step.
            return VzOne("wilds.fake.sly", 2, VzEv("dig", .3, "pat", 1.15, "peek", 1.5), AX.Join(
                AX.Tr(
                    VzT(A.Crouch, 0, 0, 0.3, .36, 1.35, .36, 1.6, .12, 1.9, 0, 2, 0),
                    VzT(A.Pitch, 0, 0, 0.3, 12, 1.35, 12, 1.6, 3, 1.9, 0, 2, 0),
                    VzT(A.HeadPitch, 0, 0, 0.3, .28, 1.3, .28, 1.5, .05, 1.9, 0, 2, 0),
                    VzT(A.HeadYaw, 0, 0, 1.35, 0, 1.55, .45, 1.8, .45, 2, 0),
                    VzT(A.NK, 0, 0, 0.3, 1, 1.3, 1, 1.55, 0, 2, 0),
                    VzT(A.NZ, 0, .3, 1.55, .3, 2, 0),
                    VzT(A.NY, 0, -.2, VzW(.35, .16, 4, -.32, -.1), 1, -.22, 1.1, -.34,
                        1.2, -.18, 1.3, -.2, 1.55, -.2, 2, 0),
                    VzT(A.FK, 0, 0, 0.3, .6, 1.3, .6, 1.55, 0, 2, 0),
                    VzT(A.FY, 0, .05, 1.55, .05, 2, 0),
                    VzT(A.FZ, 0, .15, 1.55, .15, 2, 0),
                    VzT(A.FX, 0, -.08, 1.55, -.08, 2, 0),
                    VzT(A.TailWag, 0, 0, 0.3, 1, 1.4, 1, 1.6, 2.2, 1.95, 0, 2, 0),
                    VzT(A.TailRate, 0, 0, 0.3, 4, 1.4, 4, 1.6, 9, 1.95, 0, 2, 0),
                    VzT(A.Smile, 0, 1, 0.3, 1, 1.3, 1.05, 1.5, 1.15, 2, 1.1),
                    VzT(A.Skew, 0, 0, 1.3, 0, 1.5, .45, 2, 0.3),
                    VzT(A.Cat, 0, 0, 1.3, 0, 1.5, 0.5, 2, 0.3),
                    VzT(A.LookX, 0, 0, 1.35, 0, 1.5, .7, 1.85, .7, 2, .2),
                    VzT(A.LookY, 0, 0, 0.3, .7, 1.3, .7, 1.45, 0),
                    VzT(A.LookK, 0, 0, 0.3, .7, 1.35, .7, 1.5, .8, 1.9, .8, 2, .2),
                    VzT(A.BrowAsym, 0, 0, 1.35, 0, 1.5, 0.4, 2, .25),
                    VzT(A.Lids, 0, 0, 1.35, 0, 1.5, -.2, 2, -.15))));
        }

        /// <summary>
        /// Has the same shape as WdFakeSly, but the turn goes the other way: HeadYaw goes to -.55
        /// and LookX to -.8. The turn also starts at 1.1 instead of 1.35.
        /// </summary>
        private static ActClip WdFakePeek() {
            // "peek" at 1.3 is the key where HeadYaw and LookX reach their turned values. NY and
            // FY share the same keys, and their VzW calls differ only in the last two arguments,
            // (-.32, -.1) against (-.1, -.32), so the two tracks mirror each other.
            return VzOne("wilds.fake.peek", 2, VzEv("dig", .3, "pat", 1, "peek", 1.3), AX.Join(
                AX.Tr(
                    VzT(A.Crouch, 0, 0, 0.3, .36, 1.1, .36, 1.3, .25, 1.75, .25, 1.95, 0, 2, 0),
                    VzT(A.Pitch, 0, 0, 0.3, 12, 1.1, 12, 1.3, 8, 1.75, 8, 1.95, 0, 2, 0),
                    VzT(A.HeadYaw, 0, 0, 1.1, 0, 1.3, -.55, 1.55, -.55, 1.75, 0, 2, 0),
                    VzT(A.HeadPitch, 0, 0, 0.3, 0.28, 1.1, .28, 1.3, 0, 1.75, 0, 2, 0),
                    VzT(A.NK, 0, 0, 0.3, 1, 1.05, 1, 1.3, 0, 2, 0),
                    VzT(A.FK, 0, 0, 0.3, 1, 1.05, 1, 1.3, 0, 2, 0),
                    VzT(A.NZ, 0, .3, 1.3, .3, 2, 0),
                    VzT(A.FZ, 0, .3, 1.3, .3, 2, 0),
                    VzT(A.NY, 0, -.2, VzW(.35, .14, 4, -.32, -.1), .95, -.34, 1.05, -.2, 1.3, -.2, 2, 0),
                    VzT(A.FY, 0, -.2, VzW(.35, .14, 4, -.1, -.32), .95, -.34, 1.05, -.2, 1.3, -.2, 2, 0),
                    VzT(A.Smile, 0, 1, 0.3, 1, 1.1, 1.05, 1.3, 1, 1.8, 1.25, 2, 1.15),
                    VzT(A.Puff, 0, 0, 1.1, 0, 1.3, 0.3, 1.7, 0.3, 1.85, 0),
                    VzT(A.Cat, 0, 0, 1.3, 0.2, 1.8, 0.45, 2, 0.3),
                    VzT(A.LookX, 0, 0, 1.1, 0, 1.3, -.8, 1.6, -.8, 1.8, 0),
                    VzT(A.LookY, 0, 0, 0.3, .7, 1.05, .7, 1.25, 0),
                    VzT(A.LookK, 0, 0, 0.3, .7, 1.05, .7, 1.3, .85, 1.6, .85, 1.85, 0),
                    VzT(A.Lids, 0, 0, 1.1, 0, 1.3, .2, 1.65, .2, 1.85, -.3, 2, -.15))));
        }

        /// <summary>
        /// The early glance ends at the "huh" event at .45, where HeadPitch falls from .28 to .1
        /// and LookY from .6 to .1. HeadTilt and HeadRoll then hold from .6 to 1.2. EarL rises to
        /// .45 while EarR goes to -.2 on the same keys, so the ears split.
        /// </summary>
        private static ActClip WdHuhTilt() {
            return VzOne("wilds.huh.tilt", 1.5, VzEv("huh", .45), AX.Join(
                AX.Tr(
                    VzT(A.HeadPitch, 0, 0, 0.2, .28, .45, .1, 1.3, 0.05, 1.5, 0),
                    VzT(A.HeadTilt, 0, 0, .35, 0, .6, .3, 1.2, 0.3, 1.5, 0),
                    VzT(A.HeadRoll, 0, 0, .35, 0, .6, .22, 1.2, 0.22, 1.5, 0),
                    VzT(A.EarL, 0, 0, .4, 0, .6, .45, 1.2, 0.45, 1.5, 0),
                    VzT(A.EarR, 0, 0, .4, 0, .6, -.2, 1.2, -0.2, 1.5, 0),
                    VzT(A.Crouch, 0, 0, .2, .1, 1.2, .06, 1.5, 0),
                    VzT(A.Smile, 0, .9, .4, .45, 1.5, .4),
                    VzT(A.Round, 0, 0, .4, .45, 1.2, .4, 1.5, .2),
                    VzT(A.Open, 0, 0, .4, .12, 1.2, .1, 1.5, .03),
                    VzT(A.BrowAsym, 0, 0, .4, .6, 1.3, .55, 1.5, .3),
                    VzT(A.BrowUp, 0, 0, .4, .3, 1.5, .2),
                    VzT(A.Lids, 0, 0, .4, .2, 1.5, .1),
                    VzT(A.LookY, 0, 0, .2, .6, .45, .1, 1.5, 0),
                    VzT(A.LookK, 0, 0, .2, .6, .45, .3, 1.5, .1))));
        }

        /// <summary>
        /// "huh" at .2 is where HeadPitch reaches .1. HeadYaw and LookX share key times, swinging
        /// one way from .25 to .6 and the other way from .85 to 1.15, with LookX at .75 against .5
        /// for the head. WdArms gets 1.5, then 1.05 and 1.3, the times ArmRaise reaches and leaves
        /// its .25 hold.
        /// </summary>
        private static ActClip WdHuhLook() {
            return VzOne("wilds.huh.look", 1.5, VzEv("huh", .2), AX.Join(
                AX.Tr(
                    VzT(A.HeadYaw, 0, 0, .25, .5, .6, .5, .85, -.5, 1.15, -.5, 1.5, 0),
                    VzT(A.HeadPitch, 0, 0, .2, .1, 1.5, 0),
                    VzT(A.EarDroop, 0, 0, .3, .3, 1.3, .3, 1.5, 0),
                    VzT(A.ArmRaise, 0, 0, .85, 0, 1.05, .25, 1.3, .25, 1.5, 0),
                    VzT(A.Smile, 0, .8, .3, .4, 1.5, .4),
                    VzT(A.BrowIn, 0, 0, .3, .35, 1.5, .25),
                    VzT(A.BrowUp, 0, 0, .85, 0, 1.05, .35, 1.5, .15),
                    VzT(A.Round, 0, 0, .85, 0, 1.05, .3, 1.3, .3, 1.5, .1),
                    VzT(A.LookX, 0, 0, .25, .75, .6, .75, .85, -.75, 1.15, -.75, 1.5, 0),
                    VzT(A.LookK, 0, 0, .25, .8, 1.15, .8, 1.5, 0)), WdArms(1.5, 1.05, 1.3, 1.45, .7, .25, .05, .1)));
        }

        /// <summary>
        /// The WdArms arguments 1.4, .35, .9 and 1.2 match the clip length and the ArmRaise keys.
        /// Lids dips from 0 at .5 to -1 at .6 and is back to 0 by .72, with InQuad after the -1
        /// key. HeadTilt and HeadRoll go negative here, the opposite sign from WdHuhTilt.
        /// </summary>
        private static ActClip WdHuhShrug() {
            // ChestUp rise to a held hunch and back.
            return VzOne("wilds.huh.shrug", 1.4, VzEv("huh", .3), AX.Join(
                AX.Tr(
                    VzT(A.ChestUp, 0, 0, .35, .12, .9, .12, 1.2, 0, 1.4, 0),
                    VzT(A.ArmRaise, 0, 0, .35, .35, .9, .35, 1.2, 0, 1.4, 0),
                    VzT(A.HeadTilt, 0, 0, .35, -.18, .9, -.18, 1.2, 0, 1.4, 0),
                    VzT(A.HeadRoll, 0, 0, .35, -.12, .9, -.12, 1.2, 0, 1.4, 0),
                    VzT(A.Smile, 0, .85, .3, .4, 1.4, .45),
                    VzT(A.Skew, 0, 0, .3, -.4, 1, -.4, 1.4, -.15),
                    VzT(A.BrowAsym, 0, 0, .3, -.5, 1, -.5, 1.4, -.2),
                    VzT(A.Lids, 0, 0, .5, 0, .6, -1, ActEase.InQuad, .72, 0, 1.4, 0)), WdArms(1.4, .35, .9, 1.2, .75, .3, .1, .12)));
        }

        /// <summary>
        /// Most tracks hold a single value from time 0, and only Roll moves. Roll goes 0, then 1.5
        /// at .4, 0 at .8, -1.5 at 1.2 and 0 at 1.6, so it ends where it began and a repeat joins
        /// without a jump. PlFocus gets 1.6, the clip length.
        /// </summary>
        private static ActClip WdStalkLow() {
            return VzLoop("wilds.stalk.low", 1.6, AX.Join(
                AX.Tr(
                    VzT(A.Crouch, 0, .45), VzT(A.Pitch, 0, 10), VzT(A.Lean, 0, .1),
                    VzT(A.Squash, 0, .05), VzT(A.HeadPitch, 0, -.12),
                    VzT(A.EarPerk, 0, .9), VzT(A.TailWag, 0, 1.2), VzT(A.TailRate, 0, 3),
                    VzT(A.Roll, 0, 0, .4, 1.5, .8, 0, 1.2, -1.5, 1.6, 0),
                    VzT(A.LookY, 0, -.1), VzT(A.LookK, 0, .35)), PlFocus(1.6)));
        }

        /// <summary>
        /// Crouch and Pitch peak together at 1 (.46 and 11) and are back at .4 and 9 by 2. NK rises
        /// to .5 between 1 and 1.3, holds to 1.6 and is back at 0 by 1.9. Roll has VzW before its
        /// key at .9, then stays at 0. Every moving track ends on its start value.
        /// </summary>
        private static ActClip WdStalkCreep() {
            return VzLoop("wilds.stalk.creep", 2, AX.Join(
                AX.Tr(
                    VzT(A.Crouch, 0, .4, 1, .46, 2, .4),
                    VzT(A.Pitch, 0, 9, 1, 11, 2, 9),
                    VzT(A.Lean, 0, 0.12),
                    VzT(A.Roll, 0, 0, VzW(.2, .1, 6, 2.5, -2.5), .9, 0, 2, 0),
                    VzT(A.NK, 0, 0, 1, 0, 1.3, .5, 1.6, .5, 1.9, 0, 2, 0),
                    VzT(A.NY, 0, .12),
                    VzT(A.NZ, 0, .25),
                    VzT(A.TailWag, 0, 1.4), VzT(A.TailRate, 0, 4),
                    VzT(A.EarPerk, 0, .85), VzT(A.HeadPitch, 0, -.1)), PlFocus(2)));
        }

        /// <summary>
        /// The tracks are passed straight to VzLoop, without AX.Join or AX.Tr. Every track but
        /// HeadTilt holds one value. HeadTilt goes to .08 at .8, 0 at 1.6, -.05 at 2.4 and 0 at
        /// 3.2, with InOutSine after each key.
        /// </summary>
        private static ActClip WdWatchRapt() {
            return VzLoop("wilds.watch.rapt", 3.2,
                VzT(A.Crouch, 0, .08), VzT(A.ChestUp, 0, .05), VzT(A.EarPerk, 0, .7),
                VzT(A.HeadTilt, 0, 0, .8, .08, ActEase.InOutSine, 1.6, 0,
                    ActEase.InOutSine, 2.4, -.05, ActEase.InOutSine, 3.2, 0, ActEase.InOutSine),
                VzT(A.TailWag, 0, .5), VzT(A.TailRate, 0, 1.5),
                VzT(A.Smile, 0, 1.05), VzT(A.Lids, 0, .25), VzT(A.Pupil, 0, .45),
                VzT(A.Shine, 0, .7), VzT(A.Round, 0, 0.15), VzT(A.Open, 0, .05),
                VzT(A.BrowUp, 0, .3), VzT(A.Lower, 0, .1));
        }

        /// <summary>
        /// CF_SWING_T is both the length and the last key time of HeadRoll, EarL, EarR and
        /// BrowAsym. EarR has keys at 2 and 2.4 before it, so its times only keep rising while
        /// CF_SWING_T is above 2.4. HeadRoll and BrowAsym share key times and signs, while EarL
        /// rises at .5 and EarR at 2.
        /// </summary>
        private static ActClip WdWatchTilt() {
            return VzLoop("wilds.watch.tilt", CF_SWING_T,
                VzT(A.HeadRoll, 0, 0, .65, .15, 1.3, 0, 1.95, -.1, CF_SWING_T, 0),
                VzT(A.EarL, 0, 0, .5, .3, .9, 0, CF_SWING_T, 0),
                VzT(A.EarR, 0, 0, 1.6, 0, 2, .3, 2.4, 0, CF_SWING_T, 0),
                VzT(A.Crouch, 0, .06), VzT(A.EarPerk, 0, .6),
                VzT(A.Smile, 0, 1.1), VzT(A.Pupil, 0, .35), VzT(A.Shine, 0, .5),
                VzT(A.Lids, 0, .15),
                VzT(A.BrowAsym, 0, 0, .65, .25, 1.3, 0, 1.95, -.15, CF_SWING_T, 0),
                VzT(A.BrowUp, 0, .2));
        }

        /// <summary>
        /// "hold" at .25 is where NK and FK reach 1 and HeadPitch reaches .3. "release" at 1.15 is
        /// where NX and FX reach .12 from -.12, and NY and FY reach .22. Every N track has an F
        /// twin with identical keys. Blush is the only track built with VzP, as in every clip here
        /// that sets it.
        /// </summary>
        private static ActClip WdHoldCup() {
            return VzOne("wilds.hold.cup", 1.5, VzEv("hold", .25, "release", 1.15), AX.Join(
                AX.Tr(
                    VzT(A.NK, 0, 0, .25, 1, 1.05, 1, 1.3, 0, 1.5, 0),
                    VzT(A.FK, 0, 0, .25, 1, 1.05, 1, 1.3, 0, 1.5, 0),
                    VzT(A.NX, 0, -.12, 1, -.12, 1.15, .12, 1.3, .12, 1.5, 0),
                    VzT(A.FX, 0, -.12, 1, -.12, 1.15, .12, 1.3, .12, 1.5, 0),
                    VzT(A.NY, 0, .05, 1, .05, 1.15, .22, 1.3, .22, 1.5, 0),
                    VzT(A.FY, 0, .05, 1, .05, 1.15, .22, 1.3, .22, 1.5, 0),
                    VzT(A.NZ, 0, .34, 1.15, .34, 1.3, .3, 1.5, 0),
                    VzT(A.FZ, 0, .34, 1.15, .34, 1.3, .3, 1.5, 0),
                    VzT(A.HeadPitch, 0, 0, .25, .3, 1, .3, 1.2, -.15, 1.5, 0),
                    VzT(A.Crouch, 0, 0, .25, .1, 1, .1, 1.3, 0, 1.5, 0),
                    VzT(A.EarPerk, 0, 0, .25, .4, 1, .4, 1.2, .7, 1.5, 0),
                    VzT(A.TailWag, 0, 0, .25, 1, 1.2, 1.6, 1.5, 0),
                    VzT(A.TailRate, 0, 0, .25, 3, 1.2, 5, 1.5, 0),
                    VzT(A.Smile, 0, 1, .25, 1.25, 1.5, 1.3),
                    VzT(A.Lower, 0, 0, .25, .35, 1, .35, 1.3, .15),
                    VzT(A.Shine, 0, 0, .25, .6, 1.5, .5),
                    VzT(A.LookY, 0, 0, .25, .7, 1, .7, 1.2, -.4, 1.5, 0),
                    VzT(A.LookK, 0, 0, .25, .8, 1.2, .8, 1.5, 0),
                    VzT(A.BrowUp, 0, 0, 1, 0, 1.2, .4, 1.5, .2),
                    VzP(A.Blush, 0, 0, .25, .3, 1, .3, 1.5, 0))));
        }

        /// <summary>
        /// Events sit at .2 and 1.1, and NH and FH hold .45 from .2 to 1. Up makes a small hop
        /// after "release": 0 at 1.1, .04 at 1.22 and 0 at 1.36. Smile climbs from 1.05 at 1 to
        /// 1.35 at 1.2.
        /// </summary>
        private static ActClip WdHoldPeek() {
            return VzOne("wilds.hold.peek", 1.5, VzEv("hold", .2, "release", 1.1), AX.Join(
                AX.Tr(
                    VzT(A.NK, 0, 0, .2, 1, 1, 1, 1.25, 0, 1.5, 0),
                    VzT(A.FK, 0, 0, .2, 1, 1, 1, 1.25, 0, 1.5, 0),
                    VzT(A.NH, 0, 0, .2, .45, 1, .45, 1.2, 0, 1.5, 0),
                    VzT(A.FH, 0, 0, .2, .45, 1, .45, 1.2, 0, 1.5, 0),
                    VzT(A.NX, 0, -.1, 1, -.1, 1.15, .15, 1.5, 0),
                    VzT(A.FX, 0, -.1, 1, -.1, 1.15, .15, 1.5, 0),
                    VzT(A.NY, 0, .1, 1, .1, 1.15, .25, 1.5, 0),
                    VzT(A.FY, 0, .1, 1, .1, 1.15, .25, 1.5, 0),
                    VzT(A.NZ, 0, .2, 1.15, .2, 1.5, 0),
                    VzT(A.FZ, 0, .2, 1.15, .2, 1.5, 0),
                    VzT(A.HeadPitch, 0, 0, .2, .15, 1, .15, 1.2, -.1, 1.5, 0),
                    VzT(A.Up, 0, 0, 1.1, 0, 1.22, .04, 1.36, 0, 1.5, 0),
                    VzT(A.Lids, 0, 0, .2, .3, 1.5, .2),
                    VzT(A.Pupil, 0, 0, .2, .5, 1.5, .3),
                    VzT(A.Round, 0, 0, .2, .25, 1, .25, 1.2, 0),
                    VzT(A.Open, 0, 0, .2, .1, 1, .1, 1.2, 0),
                    VzT(A.Smile, 0, 1, .2, 1, 1, 1.05, 1.2, 1.35, 1.5, 1.3),
                    VzT(A.Shine, 0, 0, .2, .7, 1.5, .5),
                    VzT(A.LookY, 0, 0, .2, .6, 1, .6, 1.2, -.3, 1.5, 0),
                    VzT(A.LookK, 0, 0, .2, .7, 1.2, .7, 1.5, 0))));
        }

        /// <summary>
        /// Each "splash" at .5, .95 and 1.4 lands on a key where Sy reaches .05 and NY and FY drop
        /// to -.3, right after a Sy dip to -.07. Up makes three hops to .13, peaking at .25, .7 and
        /// 1.15. TailWag uses CF_SWING_T as a value, so changing that constant changes this tail
        /// too.
        /// </summary>
        private static ActClip WdSplashStomp() {
            return VzOne("wilds.splash.stomp", 2, VzEv("laugh", .4, "splash", .5, "splash", .95, "splash", 1.4), AX.Join(
                AX.Tr(
                    VzT(A.Up, 0, 0, .25, .13, ActEase.OutQuad, .45, 0, ActEase.InQuad, .7, .13, ActEase.OutQuad,
                        .9, 0, ActEase.InQuad, 1.15, .13, ActEase.OutQuad, 1.35, 0, ActEase.InQuad, 2, 0),
                    VzT(A.Sy, 0, 0, .4, -.07, .5, .05, .6, 0, .85, -.07, .95, .05, 1.05, 0,
                        1.3, -.07, 1.4, .05, 1.5, 0, 2, 0),
                    VzT(A.NK, 0, 0, .2, 1, 1.5, 1, 1.75, 0, 2, 0),
                    VzT(A.FK, 0, 0, .2, 1, 1.5, 1, 1.75, 0, 2, 0),
                    VzT(A.NY, 0, .15, .45, .15, .5, -.3, .65, .1, .9, .1, .95, -.3, 1.1, .1,
                        1.35, .1, 1.4, -.3, 1.55, .1, 1.75, .1, 2, 0),
                    VzT(A.FY, 0, .15, .45, .15, .5, -.3, .65, .1, .9, .1, .95, -.3, 1.1, .1,
                        1.35, .1, 1.4, -.3, 1.55, .1, 1.75, .1, 2, 0),
                    VzT(A.NZ, 0, .25, 1.75, .25, 2, 0),
                    VzT(A.FZ, 0, .25, 1.75, .25, 2, 0),
                    VzT(A.NX, 0, .12, 1.75, .12, 2, 0),
                    VzT(A.FX, 0, .12, 1.75, .12, 2, 0),
                    VzT(A.EarL, 0, 0, VzW(.3, .15, 8, .5, -.2), 1.6, 0, 2, 0),
                    VzT(A.EarR, 0, 0, VzW(.3, .15, 8, -.2, .5), 1.6, 0, 2, 0),
                    VzT(A.TailWag, 0, 0, .2, CF_SWING_T, 1.7, CF_SWING_T, 2, 0),
                    VzT(A.TailRate, 0, 0, .2, 9, 1.7, 9, 2, 0),
                    VzP(A.Blush, 0, 0, .4, .4, 1.6, .4, 2, 0)), PlLaugh(2, .45)));
        }

        /// <summary>
        /// Each "splash" at .5, 1 and 1.5 comes .02 before the keys where NY and FY drop to -.36
        /// and Squash reaches .08. Squash recovers by .65, 1.15 and 1.65. Smile, Closed, Teeth,
        /// Shine and BrowUp each hold a single value, and Open has VzW before its key at 1.6.
        /// </summary>
        private static ActClip WdSplashSlap() {
            return VzOne("wilds.splash.slap", 2, VzEv("giggle", .45, "splash", .5, "splash", 1, "splash", 1.5), AX.Join(
                AX.Tr(
                    VzT(A.Crouch, 0, 0, .3, .3, 1.65, .3, 1.9, 0, 2, 0),
                    VzT(A.Pitch, 0, 0, .3, 10, 1.65, 10, 1.9, 0, 2, 0),
                    VzT(A.NK, 0, 0, .25, 1, 1.6, 1, 1.85, 0, 2, 0),
                    VzT(A.FK, 0, 0, .25, 1, 1.6, 1, 1.85, 0, 2, 0),
                    VzT(A.NY, 0, .05, .45, .05, .52, -.36, .7, .05, .95, .05, 1.02, -.36,
                        1.2, .05, 1.45, .05, 1.52, -.36, 1.7, .05, 2, 0),
                    VzT(A.FY, 0, .05, .45, .05, .52, -.36, .7, .05, .95, .05, 1.02, -.36,
                        1.2, .05, 1.45, .05, 1.52, -.36, 1.7, .05, 2, 0),
                    VzT(A.NZ, 0, .32, 1.85, .32, 2, 0),
                    VzT(A.FZ, 0, .32, 1.85, .32, 2, 0),
                    VzT(A.Squash, 0, 0, .45, 0, .52, .08, .65, 0, .95, 0, 1.02, .08,
                        1.15, 0, 1.45, 0, 1.52, .08, 1.65, 0, 2, 0),
                    VzT(A.TailWag, 0, 0, .3, 2, 1.8, 2, 2, 0),
                    VzT(A.TailRate, 0, 0, .3, 7, 1.8, 7, 2, 0),
                    VzT(A.Smile, 0, 1.35),
                    VzT(A.Open, 0, .3, VzW(.5, .1, 10, .38, .25), 1.6, .2, 2, .1),
                    VzT(A.Lids, 0, -.6, 2, -.5),
                    VzT(A.Closed, 0, -1),
                    VzT(A.Teeth, 0, .3),
                    VzT(A.Shine, 0, .5),
                    VzT(A.BrowUp, 0, .3),
                    VzP(A.Blush, 0, 0, .5, .35, 1.6, .35, 2, 0))));
        }

        /// <summary>
        /// "shake" at .12 equals the first VzW argument of Roll, EarL and EarR, while HeadYaw's VzW
        /// starts at .15. These tracks are back at 0 by 1. Roll swings between 14 and -14, and EarL
        /// and EarR swap signs. Squeeze holds .92 from .1 to .95, and Smile dips to .65 before
        /// rising to 1.25 at 1.15.
        /// </summary>
        private static ActClip WdShakeDog() {
            // Wet-dog shake: roll and tremble, settling into a happy smile.
            return VzOne("wilds.shake.dog", 1.35, VzEv("shake", .12), AX.Join(
                AX.Tr(
                    VzT(A.Roll, 0, 0, VzW(.12, .07, 12, 14, -14), 1, 0, 1.35, 0),
                    VzT(A.Tremble, 0, 0, .12, .02, .9, .02, 1.05, 0, 1.35, 0),
                    VzT(A.HeadYaw, 0, 0, VzW(.15, .07, 11, -.25, .25), 1, 0, 1.35, 0),
                    VzT(A.EarL, 0, 0, VzW(.12, .07, 12, .7, -.4), 1, 0, 1.35, 0),
                    VzT(A.EarR, 0, 0, VzW(.12, .07, 12, -.4, .7), 1, 0, 1.35, 0),
                    VzT(A.Squash, 0, 0, .1, .05, .95, .05, 1.1, 0, 1.35, 0),
                    VzT(A.TailWag, 0, 0, .1, 2.5, .95, 2.5, 1.2, 0, 1.35, 0),
                    VzT(A.TailRate, 0, 0, .1, 10, .95, 10, 1.2, 0, 1.35, 0),
                    VzT(A.Squeeze, 0, 0, .1, .92, .95, .92, 1.08, 0),
                    VzT(A.Smile, 0, 1, .1, .65, .95, .65, 1.15, 1.25, 1.35, 1.2),
                    VzT(A.Wobble, 0, 0, .1, .3, .95, .3, 1.05, 0),
                    VzT(A.Lids, 0, 0, 1, 0, 1.15, -.4, 1.35, -.3))));
        }

        /// <summary>
        /// Compared with WdShakeDog, this clip's "shake" at .1 matches its VzW start, Roll swings
        /// between 10 and -10 instead of 14 and -14, and the shaking tracks reach 0 by .75 instead
        /// of 1. Lids dips to -1 at .92 with InQuad after that key, and Closed holds -1 throughout.
        /// </summary>
        private static ActClip WdShakeQuick() {
            return VzOne("wilds.shake.quick", 1.2, VzEv("shake", .1), AX.Join(
                AX.Tr(
                    VzT(A.Roll, 0, 0, VzW(.1, .06, 10, 10, -10), .75, 0, 1.2, 0),
                    VzT(A.HeadYaw, 0, 0, VzW(.1, .06, 10, .35, -.35), .75, 0, 1.2, 0),
                    VzT(A.Tremble, 0, 0, .1, .015, .7, .015, .85, 0, 1.2, 0),
                    VzT(A.EarL, 0, 0, VzW(.1, .06, 10, .5, -.3), .75, 0, 1.2, 0),
                    VzT(A.EarR, 0, 0, VzW(.1, .06, 10, -.3, .5), .75, 0, 1.2, 0),
                    VzT(A.Squeeze, 0, 0, .08, .9, .72, .9, .85, 0),
                    VzT(A.Smile, 0, 1, .1, .7, .75, .7, .95, 1.3, 1.2, 1.2),
                    VzT(A.Lids, 0, 0, .8, 0, .92, -1, ActEase.InQuad, 1.05, -.2, 1.2, -.1),
                    VzT(A.Closed, 0, -1))));
        }
    }
}
