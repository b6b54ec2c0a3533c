/*
 * Builds the character's reaction clips, one static method per clip, each returning an ActClip
 * assembled from per-channel key tracks. Looping clips are built with VzLoop and a period: some
 * use the shared CF_SWING_T constant and others use a literal. Their multi-key tracks return to
 * their opening value at the period so the wrap lands without a jump; for example, Smile in
 * vale.finger.happy.bright is 1.3 at time 0 and at CF_SWING_T. One-shot clips are built with
 * VzOne, a length and VzEv label/time pairs, and most of their tracks settle back to 0 by the end.
 * Track arguments alternate time and value, with an optional ActEase placed after a pair.
 */
using System;

namespace Buddies.Body.Kit {
    public static partial class Library {
        // --- Valerie reactions -------------------------------------------
        static ActClip VzNoticedShy() => VzOne("vale.noticed.shy", 2.4,
            VzEv("notice", 0.1, "blush", 0.6),
            VzT(A.LookK, 0,0, 0.1,0.85, ActEase.OutCubic, 2.1,0.85, 2.4,0.2),
            VzT(A.LookX, 0,0, 0.5,0, 0.62,0.6, ActEase.OutCubic, 1.3,0.6, 1.4,0.1, ActEase.OutCubic, 1.6,0.1, 1.72,0.55, ActEase.OutCubic, 2.4,0.4),
            VzT(A.LookY, 0,-0.25, 0.5,-0.25, 0.62,0.4, ActEase.OutCubic, 1.3,0.4, 1.4,-0.15, ActEase.OutCubic, 1.6,-0.15, 1.72,0.35, ActEase.OutCubic, 2.4,0.2),
            VzT(A.Lids, 0,0, 0.5,0, 0.58,-1, ActEase.InQuad, 0.61,-1, 0.75,-0.2, ActEase.OutQuad, 2.0,-0.2, 2.4,0),
            VzT(A.Smile, 0,1, 0.3,1.05, 0.7,1.2, 2.4,1.1),
            VzT(A.Wobble, 0,0, 0.6,0.25, 1.8,0.2, 2.4,0),
            VzT(A.BrowIn, 0,0, 0.6,0.4, 2.0,0.35, 2.4,0.1),
            VzP(A.Blush, 0,0, 0.3,0, 1.0,1.2, ActEase.OutQuad, 1.9,1.1, 2.4,0),
            VzT(A.HeadPitch, 0,0, 0.15,-0.08, 0.5,-0.08, 0.85,0.14, ActEase.OutQuad, 1.4,0.08, 1.6,0.1, 2.4,0),
            VzT(A.HeadYaw, 0,0, 0.55,0, 0.9,0.22, ActEase.OutQuad, 1.4,0.08, 1.6,0.1, 1.9,0.2, 2.4,0),
            VzT(A.HeadRoll, 0,0, 0.7,0, 1.0,0.1, 2.4,0),
            VzT(A.ArmTuck, 0,0, 0.6,0, 1.0,0.3, 2.0,0.3, 2.4,0),
            VzT(A.Yaw, 0,0, 1.0,0, 1.3,6, 1.7,-5, 2.1,4, 2.4,0),
            VzT(A.EarDroop, 0,0, 0.7,0.3, 2.0,0.25, 2.4,0),
            VzT(A.Crouch, 0,0, 0.7,0.04, 2.0,0.04, 2.4,0)
        );

        /// <summary>
        /// One-shot of length 2.3 whose keys are timed around the "wave" label at 0.62. The Lids
        /// track holds 0 until 0.08, drops to -1 by 0.16, holds until 0.19, rises to 0.1 by 0.33
        /// and eases back to 0 at 2.3. NK rises from 0 at 0.35 to 1 at 0.6, holds until 1.65 and
        /// returns to 0 by 2.0. The NY and NZ tracks follow the same 0.35 to 2.0 span, so that
        /// group of channels is active only inside it. LookX and LookY each get a single key, so
        /// they stay at 0 and -0.25 for the whole clip.
        /// </summary>
        static ActClip VzNoticedWave() => VzOne("vale.noticed.wave", 2.3,
            VzEv("notice", 0.12, "wave", 0.62),
            VzT(A.LookK, 0,0, 0.12,0.6, ActEase.OutCubic, 1.9,0.6, 2.3,0),
            VzT(A.LookX, 0,0), VzT(A.LookY, 0,-0.25),
            VzT(A.Lids, 0,0, 0.08,0, 0.16,-1, ActEase.InQuad, 0.19,-1, 0.33,0.1, ActEase.OutQuad, 2.3,0),
            VzT(A.Smile, 0,1, 0.25,1.2, 0.5,1.45, ActEase.OutCubic, 1.8,1.4, 2.3,1.1),
            VzT(A.Open, 0,0, 0.45,0, 0.6,0.2, 1.4,0.16, 1.7,0, 2.3,0),
            VzT(A.Lower, 0,0, 0.5,0.22, 1.8,0.2, 2.3,0.05),
            VzT(A.Shine, 0,0, 0.4,0.6, 2.3,0.2),
            VzP(A.BrowUp, 0,0, 0.3,0, 0.42,0.5, ActEase.OutQuad, 0.75,0.2, 2.3,0),
            VzT(A.NK, 0,0, 0.35,0, 0.6,1, ActEase.OutQuad, 1.65,1, 2.0,0, 2.3,0),
            VzT(A.NY, 0,0, 0.35,0, 0.62,0.45, ActEase.OutBack, 1.65,0.42, 2.0,0.1, 2.3,0),
            VzT(A.NZ, 0,0, 0.6,0.1, 1.65,0.1, 2.0,0, 2.3,0),
            VzT(A.NX, 0,0, 0.62,0.08, VzW(0.78,0.16, 6,0.16,0), 2,0, 2.3,0),
            VzT(A.HeadRoll, 0,0, 0.5,0.1, 1.6,0.08, 2.3,0),
            VzT(A.Up, 0,0, 0.4,0, 0.52,0.04, ActEase.OutQuad, 0.66,0, ActEase.InQuad, 2.3,0),
            VzT(A.Sy, 0,0, 0.36,-0.03, 0.5,0.03, 0.68,-0.02, 0.85,0, 2.3,0),
            VzT(A.TailWag, 0,0, 0.5,1.5, 1.8,1.3, 2.3,0),
            VzT(A.TailRate, 0,0, 0.5,2.5, 1.8,2.5, 2.3,0)
        );

        // joy/valence up · arousal bright
        static ActClip VzFingerBright() => VzLoop("vale.finger.happy.bright", CF_SWING_T,
            VzT(A.Smile, 0,1.3, 1.3,1.45, ActEase.InOutSine, CF_SWING_T,1.3, ActEase.InOutSine),
            VzT(A.Lower, 0,0.15, 1.3,0.2, ActEase.InOutSine, CF_SWING_T,0.15, ActEase.InOutSine),
            VzT(A.Lids, 0,0.2, 1.6,0.2, 1.68,-1, ActEase.InQuad, 1.71,-1, 1.85,0.2, ActEase.OutQuad, CF_SWING_T,0.2),
            VzT(A.Pupil, 0,0.4), VzT(A.Shine, 0,0.7, 1.3,0.85, ActEase.InOutSine, CF_SWING_T,0.7, ActEase.InOutSine),
            VzT(A.BrowUp, 0,0.3, 1.3,0.45, ActEase.InOutSine, CF_SWING_T,0.3, ActEase.InOutSine),
            VzT(A.Blush, 0,0.3, 1.3,0.45, ActEase.InOutSine, CF_SWING_T,0.3, ActEase.InOutSine)
        );

        // curious/dominant/open · gaze tilt + nod
        static ActClip VzFingerHopeful() => VzLoop("vale.finger.happy.hopeful", 2.0,
            VzT(A.Smile, 0,1.1),
            // Two short mouth blips: eyes are primary here.
            VzT(A.Open, 0,0.1, 0.3,0.1, 0.4,0.2, 0.5,0.1, 0.6,0.2, 0.7,0.1, 2.0,0.1),
            VzT(A.Pupil, 0,0.5), VzT(A.Shine, 0,0.9),
            VzT(A.BrowIn, 0,0.25, 1.0,0.35, ActEase.InOutSine, 2.0,0.25, ActEase.InOutSine),
            VzT(A.BrowUp, 0,0.35, 1.0,0.45, ActEase.InOutSine, 2.0,0.35, ActEase.InOutSine),
            VzT(A.Lids, 0,0.3, 1.2,0.3, 1.28,-1, ActEase.InQuad, 1.31,-1, 1.45,0.3, ActEase.OutQuad, 2.0,0.3),
            VzT(A.Blush, 0,0.25)
        );

        // silly/surprised/unsteady
        static ActClip VzFingerGiddy() => VzLoop("vale.finger.happy.giddy", 2.8,
            VzT(A.Smile, 0,1.35, 1.1,1.45, 1.2,1.5, 1.9,1.5, 2.1,1.4, 2.8,1.35),
            VzT(A.Lids, 0,-0.05, 1.05,-0.05, 1.18,-1, ActEase.InQuad, 1.85,-1, 2.05,-0.05, ActEase.OutQuad, 2.8,-0.05),
            VzT(A.Closed, 0,-1),
            VzT(A.Lower, 0,0.22),
            VzT(A.Open, 0,0, 1.15,0, VzW(1.25,0.105, 6,0.28,0.12), 1.9,0, 2.8,0),
            VzT(A.BrowIn, 0,0.1, 1.15,0.1, 1.3,0.35, 1.85,0.35, 2.0,0.1, 2.8,0.1),
            VzT(A.Blush, 0,0.5, 1.5,0.75, ActEase.InOutSine, 2.8,0.5, ActEase.InOutSine),
            VzT(A.Shine, 0,0.5)
        );

        // fearful/shocked/uncertain · widened read
        static ActClip VzWaryWide() => VzLoop("vale.finger.wary.wide", 2.2,
            VzT(A.Lids, 0,0.55, 1.5,0.55, 1.57,-1, ActEase.InQuad, 1.6,-1, 1.72,0.55, ActEase.OutQuad, 2.2,0.55),
            VzT(A.Pupil, 0,-0.35), VzT(A.Shake, 0,0.25), VzT(A.Smile, 0,-0.1),
            VzT(A.Wide, 0,-0.15), VzT(A.Wobble, 0,0.15), VzT(A.BrowIn, 0,0.6),
            VzT(A.BrowUp, 0,0.3, 1.1,0.4, ActEase.InOutSine, 2.2,0.3, ActEase.InOutSine),
            VzT(A.LookK, 0,0.45), VzT(A.LookY, 0,0.1),
            VzT(A.LookX, 0,0, 0.4,0, 0.48,0.4, ActEase.OutCubic, 0.9,0.4, 0.98,-0.25, ActEase.OutCubic, 1.35,-0.25, 1.45,0, ActEase.OutCubic, 2.2,0)
        );

        // "hmph"/defensive/flustered · knit squint.
        static ActClip VzWarySquint() => VzLoop("vale.finger.wary.squint", CF_SWING_T,
            VzT(A.Lower, 0,0.45, 1.3,0.5, ActEase.InOutSine, CF_SWING_T,0.45, ActEase.InOutSine),
            VzT(A.Lids, 0,-0.25), VzT(A.LidTilt, 0,0.25), VzT(A.BrowKnit, 0,0.55),
            VzT(A.BrowIn, 0,-0.25),
            VzT(A.BrowAsym, 0,0.35, 1.3,0.5, ActEase.InOutSine, CF_SWING_T,0.35, ActEase.InOutSine),
            VzT(A.Skew, 0,-0.35, 1.3,-0.45, ActEase.InOutSine, CF_SWING_T,-0.35, ActEase.InOutSine),
            VzT(A.Smile, 0,-0.1), VzT(A.LookK, 0,0.4),
            VzT(A.LookX, 0,-0.35, 1.3,-0.2, ActEase.InOutSine, CF_SWING_T,-0.35, ActEase.InOutSine)
        );

        // anxious/guilty/shy-scared · fidget + sweat.
        static ActClip VzWaryNervous() => VzLoop("vale.finger.wary.nervous", 2.4,
            VzT(A.Smile, 0,0.05, 1.2,-0.1, ActEase.InOutSine, 2.4,0.05, ActEase.InOutSine),
            VzT(A.Wobble, 0,0.4, 1.2,0.6, ActEase.InOutSine, 2.4,0.4, ActEase.InOutSine),
            VzT(A.BrowIn, 0,0.7), VzT(A.BrowKnit, 0,0.3),
            // Double flinch early in the loop.
            VzT(A.Lids, 0,0.25, 0.55,0.25, 0.61,-1, ActEase.InQuad, 0.63,-1, 0.72,0.25, ActEase.OutQuad, 0.82,0.25, 0.88,-1, ActEase.InQuad, 0.9,-1, 0.99,0.25, ActEase.OutQuad, 2.4,0.25),
            VzT(A.Sweat, 0,0.7), VzT(A.Pupil, 0,-0.25), VzT(A.Shake, 0,0.2),
            VzT(A.Puff, 0,0, 1.3,0, 1.42,0.45, ActEase.OutQuad, 1.6,0, 2.4,0),
            VzT(A.LookK, 0,0.3),
            VzT(A.LookX, 0,0.25, 0.8,0.25, 0.88,-0.2, ActEase.OutCubic, 1.7,-0.2, 1.78,0.25, ActEase.OutCubic, 2.4,0.25)
        );

        // content/sleepy/shy · melted doze.
        static ActClip VzPetMelt() => VzLoop("vale.pet.melt", 2.8,
            VzT(A.Lids, 0,-1), VzT(A.Closed, 0,1),
            VzT(A.Smile, 0,1.15, 1.4,1.3, ActEase.InOutSine, 2.8,1.15, ActEase.InOutSine),
            VzT(A.Blush, 0,1, 1.4,1.25, ActEase.InOutSine, 2.8,1, ActEase.InOutSine),
            VzT(A.BrowUp, 0,0.2), VzT(A.BrowIn, 0,0.25), VzT(A.Lean, 0,0.04),
            VzT(A.Crouch, 0,0.02, 1.4,0.025, ActEase.InOutSine, 2.8,0.02, ActEase.InOutSine),
            VzT(A.HeadRoll, 0,0.1, 1.4,0.16, ActEase.InOutSine, 2.8,0.1, ActEase.InOutSine),
            VzT(A.Sy, 0,-0.01, 1.4,-0.02, ActEase.InOutSine, 2.8,-0.01, ActEase.InOutSine),
            VzT(A.EarDroop, 0,0.1), VzT(A.TailWag, 0,0.8), VzT(A.TailRate, 0,0.5)
        );

        // happy/surprised/giddy · squirmy giggle.
        static ActClip VzPetGiggle() => VzLoop("vale.pet.giggle", 2.1,
            VzT(A.Lids, 0,-1), VzT(A.Closed, 0,-1), VzT(A.Smile, 0,1.4), VzT(A.Wide, 0,0.12),
            VzT(A.Open, 0,0.12, VzW(0.105,0.105, 9,0.28,0.12), 1.1,0.05, 1.45,0.05, VzW(1.55,0.105, 5,0.26,0.12), 2.1,0.12),
            VzT(A.BrowIn, 0,0.35), VzT(A.Blush, 0,0.85, 1.05,1, ActEase.InOutSine, 2.1,0.85, ActEase.InOutSine),
            VzT(A.Roll, 0,4, 0.525,-4, ActEase.InOutSine, 1.05,4, ActEase.InOutSine, 1.575,-4, ActEase.InOutSine, 2.1,4, ActEase.InOutSine),
            VzT(A.HeadRoll, 0,-0.05, 0.525,0.05, ActEase.InOutSine, 1.05,-0.05, ActEase.InOutSine, 1.575,0.05, ActEase.InOutSine, 2.1,-0.05, ActEase.InOutSine),
            VzT(A.Sy, 0,0, VzW(0.105,0.105, 9,0.012,0), 1.1,0, 1.45,0, VzW(1.55,0.105, 5,0.012,0), 2.1,0),
            VzT(A.TailWag, 0,1.5), VzT(A.TailRate, 0,3)
        );

        // relaxed/trusting/safe · deep satisfied purr.
        static ActClip VzPetPurr() => VzLoop("vale.pet.purr", 2.8,
            VzT(A.Lids, 0,-0.45, 1.3,-0.45, 1.55,-1, ActEase.InQuad, 1.7,-1, 2.05,-0.45, ActEase.OutQuad, 2.8,-0.45),
            VzT(A.Closed, 0,1), VzT(A.Smile, 0,1.2), VzT(A.Cat, 0,0.35, 1.4,0.45, ActEase.InOutSine, 2.8,0.35, ActEase.InOutSine),
            VzT(A.Blush, 0,0.6, 1.4,0.75, ActEase.InOutSine, 2.8,0.6, ActEase.InOutSine),
            VzT(A.Lower, 0,0.1), VzT(A.Tremble, 0,0.004), VzT(A.Lean, 0,0.03),
            VzT(A.HeadRoll, 0,0.08, 1.4,0.12, ActEase.InOutSine, 2.8,0.08, ActEase.InOutSine),
            VzT(A.EarDroop, 0,0.08), VzT(A.TailWag, 0,0.6), VzT(A.TailRate, 0,0.4)
        );

        // amused/playful/proud · wriggly shake.
        static ActClip VzPetWiggle() => VzLoop("vale.pet.wiggle", 1.4,
            VzT(A.Smile, 0,1.45),
            VzT(A.Open, 0,0.18, 0.35,0.26, ActEase.InOutSine, 0.7,0.18, ActEase.InOutSine, 1.05,0.26, ActEase.InOutSine, 1.4,0.18, ActEase.InOutSine),
            VzT(A.Lower, 0,0.22), VzT(A.Lids, 0,-0.1), VzT(A.Shine, 0,0.6),
            VzT(A.Blush, 0,0.5), VzT(A.BrowUp, 0,0.3),
            VzT(A.Roll, 0,5, VzW(0.35,0.35,4,-5,5)), VzT(A.HeadRoll, 0,-0.06, VzW(0.35,0.35,4,0.06,-0.06)),
            VzT(A.Sy, 0,0, VzW(0.175,0.175,8,0.015,0)),
            VzT(A.EarL, 0,-0.15, VzW(0.35,0.35,4,0.15,-0.15)),
            VzT(A.EarR, 0,0.15, VzW(0.35,0.35,4,-0.15,0.15)),
            VzT(A.TailWag, 0,2), VzT(A.TailRate, 0,3.5)
        );

        // reassured/relief · small exhale into sweet.
        static ActClip VzPetEndSigh() => VzOne("vale.pet.end.sigh", 2.2, VzEv("sigh", 0.8),
            VzT(A.Lids, 0,-0.5, 0.5,-0.55, 0.7,-1, ActEase.InQuad, 1.35,-1, 1.8,-0.3, ActEase.OutQuad, 2.2,0),
            VzT(A.Closed, 0,1),
            VzT(A.Smile, 0,1.15, 0.6,1, 1.3,1.25, 2.2,1.1),
            VzT(A.Puff, 0,0, 0.55,0.4, ActEase.OutQuad, 0.75,0.35, 1.0,0, 2.2,0),
            VzT(A.Open, 0,0, 0.75,0, 0.85,0.12, 1.2,0.05, 1.35,0, 2.2,0),
            VzT(A.Round, 0,0, 0.75,0.5, 1.35,0.2, 1.5,0, 2.2,0),
            VzP(A.Blush, 0,0.5, 1.5,0.4, 2.2,0),
            VzP(A.BrowUp, 0,0, 0.5,0.2, 1.2,-0.05, 2.2,0),
            VzT(A.BrowIn, 0,0.2, 2.2,0), VzT(A.ChestUp, 0,0, 0.55,0.05, 1.2,-0.02, 1.8,0, 2.2,0),
            VzT(A.Sy, 0,0, 0.55,0.025, 1.25,-0.025, 1.8,0, 2.2,0),
            VzT(A.HeadPitch, 0,0, 0.55,-0.06, 1.25,0.06, 2.2,0),
            VzT(A.EarDroop, 0,0.15, 1.3,0.25, 2.2,0)
        );

        // trust/intimacy · nuzzle-dip into the petting hand.
        static ActClip VzPetEndNuzzle() => VzOne("vale.pet.end.nuzzle", 2.0, VzEv("nuzzle", 0.45),
            VzT(A.Lids, 0,-0.4, 0.3,-0.55, 1.5,-0.55, 2.0,0),
            VzT(A.Closed, 0,1),
            VzT(A.Smile, 0,1.2, 0.5,1.35, 1.5,1.3, 2.0,1.1),
            VzT(A.Blush, 0,0.9, 1.3,1, 2.0,0.3),
            VzT(A.Cat, 0,0, 0.4,0.3, 1.4,0.3, 2.0,0),
            VzT(A.Lean, 0,0, 0.45,0.08, 1.4,0.07, 2.0,0),
            VzT(A.Pitch, 0,0, 0.45,5, 1.4,4, 2.0,0),
            // Secondary dips echo the settle.
            VzT(A.HeadRoll, 0,0, 0.45,0.12, 0.62,0.02, 0.8,0.14, 0.98,0.03, 1.16,0.13, 1.5,0.06, 2.0,0),
            VzT(A.EarDroop, 0,0, 0.5,0.25, 1.5,0.2, 2.0,0),
            VzT(A.TailWag, 0,0, 0.4,1.2, 1.6,1, 2.0,0), VzT(A.TailRate, 0,0, 0.4,1.5, 1.6,1.5, 2.0,0)
        );

        // startled/ticklish/overwhelmed · squeal-shiver out of a trough.
        static ActClip VzPetEndShake() => VzOne("vale.pet.end.shake", 1.7, VzEv("shake", 0.25),
            VzT(A.Lids, 0,0, 0.12,-1, ActEase.InQuad, 0.9,-1, 1.05,0.1, ActEase.OutQuad, 1.7,0),
            VzT(A.Closed, 0,-1),
            VzT(A.Smile, 0,1.2, 0.2,1.3, 0.9,1.3, 1.1,1.45, 1.7,1.2),
            VzT(A.Shine, 0,0, 1.0,0, 1.1,0.6, 1.7,0.3),
            VzT(A.Lower, 0,0, 1.0,0, 1.15,0.2, 1.7,0.1),
            VzT(A.Sy, 0,0, 0.12,-0.035, 0.2,0.01, 0.9,0, 1.12,0.03, 1.26,-0.02, 1.4,0, 1.7,0),
            VzT(A.HeadYaw, 0,0, 0.18,0, 0.25,0.25, 0.32,-0.25, 0.39,0.24, 0.46,-0.22, 0.53,0.2, 0.6,-0.17, 0.67,0.13, 0.74,-0.09, 0.81,0.05, 0.9,0, 1.7,0),
            VzT(A.Roll, 0,0, 0.22,0, 0.29,3, 0.36,-3, 0.43,2.8, 0.5,-2.5, 0.57,2.2, 0.64,-1.8, 0.71,1.3, 0.78,-0.8, 0.88,0, 1.7,0),
            VzT(A.EarL, 0,0, 0.27,0.35, 0.34,-0.3, 0.41,0.3, 0.48,-0.25, 0.55,0.2, 0.62,-0.15, 0.69,0.1, 0.8,0, 1.7,0),
            VzT(A.EarR, 0,0, 0.27,-0.3, 0.34,0.35, 0.41,-0.25, 0.48,0.3, 0.55,-0.15, 0.62,0.2, 0.69,-0.1, 0.8,0, 1.7,0),
            VzT(A.Up, 0,0, 1.0,0, 1.12,0.03, ActEase.OutQuad, 1.26,0, ActEase.InQuad, 1.7,0),
            VzT(A.TailWag, 0,0, 0.3,2.2, 0.9,1.5, 1.7,0), VzT(A.TailRate, 0,0, 0.3,5.0, 0.9,3.0, 1.7,0)
        );

        // resistant/amused · playful sidestep-duck.
        static ActClip VzRefusedDodge() => VzOne("vale.pet.refused.dodge", 1.5, VzEv("bleh", 0.35),
            VzT(A.Lids, 0,0, 0.12,-0.25, 1.1,-0.2, 1.5,0),
            VzT(A.Smile, 0,1.1, 0.15,1.3, 1.1,1.3, 1.5,1.1),
            VzT(A.Skew, 0,0, 0.15,0.35, 1.1,0.3, 1.5,0),
            VzT(A.Tongue, 0,0, 0.25,0, 0.35,0.75, ActEase.OutQuad, 0.85,0.75, 1,0, 1.5,0),
            VzT(A.BrowAsym, 0,0, 0.2,0.4, 1.1,0.35, 1.5,0),
            VzT(A.LookK, 0,0, 0.1,0.6, 1.2,0.6, 1.5,0),
            VzT(A.LookX, 0,0.35), VzT(A.Shine, 0,0.4),
            VzT(A.Roll, 0,0, 0.08,2, 0.3,-9, ActEase.OutBack, 0.9,-7, 1.3,0, 1.5,0),
            VzT(A.HeadYaw, 0,0, 0.25,-0.28, ActEase.OutCubic, 0.9,-0.22, 1.3,0, 1.5,0),
            VzT(A.Lean, 0,0, 0.25,-0.06, 0.9,-0.05, 1.3,0, 1.5,0),
            VzT(A.Up, 0,0, 0.1,0, 0.22,0.05, ActEase.OutQuad, 0.34,0, ActEase.InQuad, 1.5,0),
            VzT(A.Sy, 0,0, 0.08,-0.04, 0.2,0.04, 0.36,-0.03, 0.5,0, 1.5,0),
            VzT(A.TailWag, 0,0, 0.3,1.5, 1.2,1, 1.5,0), VzT(A.TailRate, 0,0, 0.3,3, 1.2,3, 1.5,0)
        );

        // honestly upset/hurt pride · big theatrical pout.
        static ActClip VzRefusedPout() => VzOne("vale.pet.refused.pout", 2.0, VzEv("hmph", 0.25),
            VzT(A.Puff, 0,0, 0.25,0.7, ActEase.OutQuad, 1.2,0.65, 1.45,0.1, 2.0,0),
            VzT(A.Smile, 0,0.6, 0.2,-0.25, 1.25,-0.2, 1.6,0.7, 2.0,0.9),
            VzT(A.Round, 0,0, 0.25,0.35, 1.25,0.3, 1.5,0, 2.0,0),
            VzT(A.Wide, 0,0, 0.25,-0.2, 1.25,-0.2, 1.5,0, 2.0,0),
            VzT(A.BrowIn, 0,0, 0.2,-0.4, 1.2,-0.35, 1.55,0.1, 2.0,0),
            VzT(A.LidTilt, 0,0, 0.2,0.25, 1.2,0.2, 1.5,0, 2.0,0),
            VzT(A.Lids, 0,0, 0.2,-0.2, 1.2,-0.2, 1.5,0, 2.0,0),
            VzT(A.LookK, 0,0, 0.15,0.85, ActEase.OutCubic, 1.7,0.85, 2.0,0),
            VzT(A.LookX, 0,0, 0.15,0.6, 1.2,0.6, 1.35,0.1, ActEase.OutCubic, 2.0,0),
            VzT(A.LookY, 0,-0.2),
            VzP(A.Blush, 0,0, 0.4,0.35, 1.4,0.35, 2.0,0),
            VzT(A.HeadYaw, 0,0, 0.25,0.3, ActEase.OutQuad, 1.2,0.28, 1.5,0.08, 2.0,0),
            VzT(A.HeadPitch, 0,0, 0.25,-0.1, 1.2,-0.08, 1.5,0, 2.0,0),
            VzT(A.NK, 0,0, 0.3,0.8, 1.3,0.8, 1.7,0, 2.0,0),
            VzT(A.NX, 0,-0.16, 1.7,-0.16, 2.0,0), VzT(A.NY, 0,0.1, 1.7,0.1, 2.0,0),
            VzT(A.NZ, 0,0.16, 1.7,0.16, 2.0,0),
            VzT(A.FK, 0,0, 0.32,0.8, 1.3,0.8, 1.7,0, 2.0,0),
            VzT(A.FX, 0,-0.16, 1.7,-0.16, 2.0,0), VzT(A.FY, 0,0.14, 1.7,0.14, 2.0,0),
            VzT(A.FZ, 0,0.14, 1.7,0.14, 2.0,0),
            VzT(A.Sy, 0,0, 0.2,0.03, 0.4,0, 2.0,0)
        );

        // amused brush-off · embarrassed dismissal
        static ActClip VzRefusedGiggle() => VzOne("vale.pet.refused.giggle", 1.7, VzEv("giggle", 0.22),
            VzT(A.Lids, 0,0, 0.1,-1, ActEase.InQuad, 1.15,-1, 1.35,0, ActEase.OutQuad, 1.7,0),
            VzT(A.Closed, 0,-1),
            VzT(A.Smile, 0,1.3, 0.15,1.4, 1.3,1.35, 1.7,1.2),
            VzT(A.Open, 0,0, 0.15,0.12, VzW(0.22,0.105, 8,0.28,0.12), 1.1,0.05, 1.3,0, 1.7,0),
            VzT(A.BrowIn, 0,0, 0.15,0.35, 1.15,0.3, 1.4,0, 1.7,0),
            VzP(A.Blush, 0,0, 0.3,0.6, 1.2,0.6, 1.7,0),
            VzT(A.NK, 0,0, 0.2,0.85, ActEase.OutQuad, 1.1,0.85, 1.4,0, 1.7,0),
            VzT(A.NH, 0,1, 1.4,1, 1.7,0),
            VzT(A.NX, 0,-0.08, 1.4,-0.08, 1.7,0), VzT(A.NY, 0,-0.03, 1.4,-0.03, 1.7,0), VzT(A.NZ, 0,0.05, 1.4,0.05, 1.7,0),
            VzT(A.Roll, 0,0, 0.3,-6, 1.2,-5, 1.55,0, 1.7,0),
            VzT(A.HeadYaw, 0,0, 0.3,-0.2, 1.2,-0.15, 1.55,0, 1.7,0),
            VzT(A.Lean, 0,0, 0.3,-0.04, 1.2,-0.04, 1.55,0, 1.7,0),
            VzT(A.Sy, 0,0, VzW(0.22,0.105, 8,0.012,0), 1.7,0)
        );
    }
}
