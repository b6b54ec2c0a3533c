/*
 * Builds the craft-play animation clips for the partial Library class. The Cf methods each return
 * one ActClip built from per-channel keyframe tracks, and they share no state. Looping clips pass
 * a name, a cycle length and tracks to VzLoop and are wrapped in VzFade with two trailing timings.
 * One-shot clips pass a name, a length, named marks from VzEv and a track array joined by AX to
 * VzOne. Each VzT call names a channel, then lists time, value pairs, sometimes followed by an
 * ActEase, with times rising up to the clip length; HhK and HhKZ build reusable track arrays from
 * timing parameters.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// Looping lean over a 2.6 cycle: body channels such as Crouch, Pitch and the N/F pairs
        /// hold one value, while HeadPitch, both ears and Open swing on eased keys.
        /// </summary>
        private static ActClip CfSwingLean()
        {
            // HeadPitch goes from -0.10 at 0 to -0.25 at 1.30 and back to -0.10 at 2.60, easing
            // InOutSine into each key, so the value at the loop's end matches its start; EarL,
            // EarR and Open follow the same three-key shape.
            return VzFade(VzLoop("craft.swing.lean", 2.6,
                VzT(A.Crouch, 0, 0.28), VzT(A.Pitch, 0, -4),
                VzT(A.HeadPitch, 0, -0.10, 1.30, -0.25, ActEase.InOutSine,
                   2.60, -0.10, ActEase.InOutSine),
                VzT(A.NK, 0, 0.9), VzT(A.FK, 0, 0.9),
                VzT(A.NY, 0, 0.45), VzT(A.FY, 0, 0.45),
                VzT(A.NZ, 0, 0.02), VzT(A.FZ, 0, 0.02),
                VzT(A.NX, 0, 0.12), VzT(A.FX, 0, 0.12),
                VzT(A.EarL, 0, 0.30, 1.30, 0.60, ActEase.InOutSine,
                   2.60, 0.30, ActEase.InOutSine),
                VzT(A.EarR, 0, 0.30, 1.30, 0.60, ActEase.InOutSine,
                   2.60, 0.30, ActEase.InOutSine),
                VzT(A.TailWag, 0, 1.2), VzT(A.TailRate, 0, 4),
                VzT(A.Smile, 0, 1.45), VzT(A.Open, 0, 0.15,
                   1.30, 0.32, ActEase.InOutSine, 2.6, 0.15,
                   ActEase.InOutSine), VzT(A.Lids, 0, -1),
                VzT(A.Closed, 0, -1), VzT(A.Blush, 0, 0.25)), 0.30, 0.40);
        }

        /// <summary>
        /// Looping push over 2.6: a Lean and NZ/FZ pulse early in each cycle, over held smile, tail
        /// and eye channels.
        /// </summary>
        private static ActClip CfPushPush()
        {
            // The pulse is packed into the first 0.8 of the cycle: NZ goes 0.22, rises to 0.50 at
            // 0.20, holds to 0.45, drops to 0.20 at 0.80 and creeps back to 0.22 by 2.40. Lean and
            // Up peak in the same window. Every keyed track ends at its start value, so the seam
            // at 2.6 does not jump.
            return VzFade(VzLoop("craft.push.push", 2.6,
                VzT(A.Lean, 0, 0.12, 0.25, 0.18, 0.50, 0.05, 1.40, 0.02,
                   2.20, 0.12, 2.40, 0.12),
                VzT(A.Up, 0, 0, 0.30, 0.02, 0.50, 0, 2.40, 0),
                VzT(A.NK, 0, 1), VzT(A.FK, 0, 1),
                VzT(A.NY, 0, 0.22), VzT(A.FY, 0, 0.22),
                VzT(A.NZ, 0, 0.22, 0.20, 0.50, 0.45, 0.50, 0.80, 0.20,
                   2.40, 0.22), VzT(A.FZ, 0, 0.22, 0.20, 0.50, 0.45, 0.50,
                   0.80, 0.20, 2.40, 0.22),
                VzT(A.NX, 0, 0.05), VzT(A.FX, 0, 0.05),
                VzT(A.EarPerk, 0, 0.4), VzT(A.TailWag, 0, 1.6),
                VzT(A.TailRate, 0, 6), VzT(A.Smile, 0, 1.4), VzT(A.Cat, 0, 0.2),
                VzT(A.Lower, 0, 0.25), VzT(A.Shine, 0, 0.55),
                VzT(A.BrowUp, 0, 0.2, 0.30, 0.35, 0.80, 0.20, 2.40, 0.20)),
                0.30, 0.40);
        }

        /// <summary>
        /// Looping joyful push: the early Lean push of CfPushPush, then a raised-paw phase and two
        /// small Up hops.
        /// </summary>
        private static ActClip CfPushJoy()
        {
            // Between 0.80 and 1.60 NY/FY lift to 0.6, NX/FX to 0.20 and NZ/FZ drop to 0.10, all
            // returning by 2.00. Up hops to 0.03 at 0.90 and again at 1.30, and Open widens to
            // 0.25 across that same span, so the mouth stays open through both hops.
            return VzFade(VzLoop("craft.push.joy", 2.6,
                VzT(A.Lean, 0, 0.12, 0.25, 0.18, 0.60, 0, 2.00, 0,
                   2.40, 0.12), VzT(A.Up, 0, 0, 0.90, 0.03, 1.10, 0,
                   1.30, 0.03, 1.50, 0, 2.40, 0),
                VzT(A.NK, 0, 1), VzT(A.FK, 0, 1),
                VzT(A.NY, 0, 0.22, 0.50, 0.22, 0.80, 0.6, 1.60, 0.6,
                   2.00, 0.22, 2.40, 0.22),
                VzT(A.FY, 0, 0.22, 0.50, 0.22, 0.80, 0.6, 1.60, 0.6,
                   2.00, 0.22, 2.40, 0.22),
                VzT(A.NZ, 0, 0.25, 0.20, 0.50, 0.50, 0.40, 0.80, 0.10,
                   1.60, 0.10, 2.00, 0.25, 2.40, 0.25),
                VzT(A.FZ, 0, 0.25, 0.20, 0.50, 0.50, 0.40, 0.80, 0.10,
                   1.60, 0.10, 2.00, 0.25, 2.40, 0.25),
                VzT(A.NX, 0, 0.05, 0.80, 0.20, 1.60, 0.20, 2.00, 0.05, 2.40, 0.05),
                VzT(A.FX, 0, 0.05, 0.80, 0.20, 1.60, 0.20, 2.00, 0.05, 2.40, 0.05),
                VzT(A.EarPerk, 0, 0.5), VzT(A.TailWag, 0, 2.0),
                VzT(A.TailRate, 0, 7), VzT(A.Smile, 0, 1.45), VzT(A.Open,
                   0, 0.05, 0.90, 0.25, 1.50, 0.25, 1.90, 0.05, 2.40, 0.05),
                VzT(A.Teeth, 0, 0.25), VzT(A.Lower, 0, 0.30),
                VzT(A.Shine, 0, 0.60)), 0.30, 0.40);
        }

        /// <summary>
        /// Looping hold over 3.0 with a downward gaze (LookY -0.75) and raised chest.
        /// </summary>
        private static ActClip CfFlyHold()
        {
            // Lean dips to -0.05 at 0.40 and again at 2.30. NY/FY rise at those same times (0.62,
            // 0.63) so limbs and body sway together. EarL and EarR use opposite values at 1.0 and
            // 2.0, so the ears alternate.
            return VzFade(VzLoop("craft.fly.hold", 3.0,
                VzT(A.Pitch, 0, -6), VzT(A.ChestUp, 0, 0.08),
                VzT(A.HeadPitch, 0, -0.30, 1.5, -0.34, ActEase.InOutSine,
                   3.0, -0.30, ActEase.InOutSine),
                VzT(A.Lean, 0, 0, 0.40, -0.05, 0.80, 0, 1.90, 0, 2.30, -0.05,
                   2.70, 0, 3.00, 0),
                VzT(A.NK, 0, 1), VzT(A.FK, 0, 1),
                VzT(A.NY, 0, 0.55, 0.40, 0.62, 0.80, 0.55, 1.90, 0.55, 2.30,
                   0.63, 2.70, 0.55, 3.00, 0.55),
                VzT(A.FY, 0, 0.55, 0.40, 0.62, 0.80, 0.55, 1.90, 0.55, 2.30,
                   0.63, 2.70, 0.55, 3.00, 0.55),
                VzT(A.NZ, 0, 0.28), VzT(A.FZ, 0, 0.28),
                VzT(A.NX, 0, -0.04), VzT(A.FX, 0, -0.04),
                VzT(A.EarL, 0, 0.2, 1.0, 0.40, 2.0, 0.10, 3.00, 0.20),
                VzT(A.EarR, 0, 0.3, 1.0, 0.10, 2.0, 0.40, 3.00, 0.30),
                VzT(A.TailWag, 0, 1.6), VzT(A.TailRate, 0, 5), VzT(A.Smile, 0, 1.4),
                VzT(A.Open, 0, 0.12), VzT(A.Shine, 0, 0.75),
                VzT(A.Pupil, 0, 0.30), VzT(A.Lids, 0, 0.20), VzT(A.LookY, 0, -0.75),
                VzT(A.LookK, 0, 0.75), VzT(A.BrowUp, 0, 0.3)), 0.35, 0.40);
        }

        /// <summary>
        /// Looping tug over 2.6: the N channels hold fixed while the F channels and ears move.
        /// </summary>
        private static ActClip CfFlyTug()
        {
            // FY, EarL and EarR share key times 0.65, 1.30, 1.95 and 2.6. EarL and EarR swap 0.3
            // and 0.6 at each, so one ear is up while the other is down, and both end on their
            // start value for the loop.
            return VzFade(VzLoop("craft.fly.tug", 2.6,
                VzT(A.Lean, 0, 0, 0.30, -0.08, 0.60, 0, 1.60, 0, 1.90,
                   -0.08, 2.20, 0, 2.6, 0),
                VzT(A.Up, 0, 0, 0.30, 0.02, 0.60, 0, 2.6, 0),
                VzT(A.HeadPitch, 0, -0.32), VzT(A.NK, 0, 1), VzT(A.NY, 0, 0.7),
                VzT(A.NZ, 0, 0.2), VzT(A.NX, 0, 0), VzT(A.FK, 0, 0.85),
                VzT(A.FY, 0, 0.5, 0.65, 0.6, 1.30, 0.50, 1.95, 0.6, 2.6, 0.5),
                VzT(A.FX, 0, 0.25), VzT(A.FZ, 0, 0.25),
                VzT(A.EarL, 0, 0.3, 0.65, 0.6, 1.30, 0.30, 1.95, 0.60, 2.6, 0.3),
                VzT(A.EarR, 0, 0.6, 0.65, 0.3, 1.30, 0.60, 1.95, 0.30, 2.6, 0.6),
                VzT(A.TailWag, 0, 2.0), VzT(A.TailRate, 0, 7),
                VzT(A.Smile, 0, 1.45), VzT(A.Teeth, 0, 0.30), VzT(A.Open, 0, 0.15),
                VzT(A.Shine, 0, 0.80), VzT(A.LookY, 0, -0.8),
                VzT(A.LookK, 0, 0.8), VzT(A.BrowUp, 0, 0.35)), 0.35, 0.40);
        }

        /// <summary>
        /// One-shot 2.2 clip: the head and gaze turn one way, then the other, then return, with
        /// marks "shade" at 0.35 and "look" at 0.9.
        /// </summary>
        private static ActClip CfLookShade()
        {
            // HeadYaw and LookX share key times: yaw -0.35 and gaze -0.5 are reached at 0.50 and
            // held to 1.10, swing to +0.35 and +0.5 by 1.60, hold to 1.85 and are back at 0 at
            // 2.10, so editing one means editing the other to keep head and eyes in step. Not
            // every channel returns to its start: Smile ends at 1.30 from 1, and Lids ends at
            // 0.10.
            return VzOne("craft.look.shade", 2.2, VzEv("shade", 0.35, "look", 0.9),
                AX.Join(AX.Tr(VzT(A.ChestUp, 0, 0, 0.25, 0.12, 1.85, 0.12, 2.20, 0),
                  VzT(A.Up, 0, 0, 0.30, 0.02, 1.80, 0.02, 2.10, 0, 2.20, 0),
                  VzT(A.HeadYaw, 0, 0, 0.50, -0.35, 1.10, -0.35,
                     1.60, 0.35, 1.85, 0.35, 2.10, 0, 2.20, 0),
                  VzT(A.HeadPitch, 0, 0, 0.30, -0.10, 1.85, -0.10, 2.20, 0),
                  VzT(A.NK, 0, 0, 0.25, 1, 1.75, 1, 1.95, 0, 2.20, 0),
                  VzT(A.NH, 0, 0, 0.25, 1, 1.75, 1, 1.95, 0, 2.20, 0),
                  VzT(A.NX, 0, 0.10, 1.95, 0.10, 2.20, 0),
                  VzT(A.NY, 0, 0.12, 1.95, 0.12, 2.20, 0),
                  VzT(A.NZ, 0, -0.02, 1.95, -0.02, 2.20, 0),
                  VzT(A.EarPerk, 0, 0, 0.30, 0.60, 1.90, 0.60, 2.20, 0),
                  VzT(A.TailWag, 0, 0, 0.40, 0.8, 1.90, 0.8, 2.20, 0),
                  VzT(A.TailRate, 0, 0, 0.40, 2, 1.90, 2, 2.20, 0),
                  VzT(A.Lids, 0, 0, 0.30, 0.20, 1.85, 0.20, 2.20, 0.10),
                  VzT(A.Pupil, 0, 0, 0.30, 0.40, 2.20, 0.30),
                  VzT(A.Shine, 0, 0, 0.30, 0.7, 2.20, 0.55),
                  VzT(A.Round, 0, 0, 0.40, 0.15, 1.60, 0.15, 1.85, 0),
                  VzT(A.Smile, 0, 1, 0.30, 1.15, 1.60, 1.15, 1.90, 1.35, 2.20, 1.30),
                  VzT(A.BrowUp, 0, 0, 0.3, 0.35, 2.20, 0.25),
                  VzT(A.LookX, 0, 0, 0.5, -0.5, 1.1, -0.5, 1.6, 0.5, 1.85, 0.5, 2.1, 0),
                VzT(A.LookK, 0, 0, 0.45, 0.6, 1.85, 0.6, 2.1, 0))));
        }

        /// <summary>
        /// One-shot 2.2 rise onto tiptoe, with marks "rise" at 0.30 and "ooh" at 1.0.
        /// </summary>
        private static ActClip CfLookTiptoe()
        {
            // Up and Sy reach their raised values by 0.3 and hold to 1.7. The N/F K and H channels
            // ramp in by 0.25 and drop out between 1.6 and 1.85. Round and Open peak between 0.6
            // and 1.3, so the "ooh" mark at 1.0 lands inside that shape. HeadYaw looks 0.2 one way
            // at 1.2 and -0.2 the other at 1.5.
            return VzOne("craft.look.tiptoe", 2.2, VzEv("rise", 0.30, "ooh", 1.0),
                AX.Join(AX.Tr(VzT(A.Up, 0, 0, 0.30, 0.05, 1.7, 0.05, 2.0, 0, 2.2, 0),
                  VzT(A.Sy, 0, 0, 0.3, 0.04, 1.7, 0.04, 2.0, 0, 2.2, 0),
                  VzT(A.ChestUp, 0, 0, 0.3, 0.1, 1.8, 0.1, 2.2, 0),
                  VzT(A.HeadPitch, 0, 0, 0.3, -0.15, 1.7, -0.15, 2, 0, 2.2, 0),
                  VzT(A.HeadYaw, 0, 0, 0.9, 0, 1.2, 0.2, 1.5, -0.2, 1.75, 0, 2.2, 0),
                  VzT(A.NK, 0, 0, 0.25, 0.9, 1.6, 0.9, 1.85, 0, 2.2, 0),
                  VzT(A.NH, 0, 0, 0.25, 0.85, 1.6, 0.85, 1.85, 0, 2.2, 0),
                  VzT(A.FK, 0, 0, 0.25, 0.9, 1.6, 0.9, 1.85, 0, 2.2, 0),
                  VzT(A.FH, 0, 0, 0.25, 0.85, 1.6, 0.85, 1.85, 0, 2.2, 0),
                  VzT(A.NY, 0, 0.1, 1.85, 0.1, 2.2, 0), VzT(A.FY, 0, 0.1, 1.85, 0.1, 2.2, 0),
                  VzT(A.NX, 0, 0.08, 1.85, 0.08, 2.2, 0), VzT(A.FX, 0, 0.08, 1.85, 0.08, 2.2, 0),
                  VzT(A.EarPerk, 0, 0, 0.3, 0.8, 1.9, 0.8, 2.2, 0),
                  VzT(A.TailWag, 0, 0, 0.3, 1.5, 1.9, 1.5, 2.2, 0),
                  VzT(A.TailRate, 0, 0, 0.3, 5, 1.9, 5, 2.2, 0),
                  VzT(A.Round, 0, 0, 0.6, 0.3, 1.3, 0.3, 1.5, 0),
                  VzT(A.Open, 0, 0, 0.6, 0.12, 1.3, 0.12, 1.5, 0),
                  VzT(A.Lids, 0, 0, 0.3, 0.3, 2.2, 0.2),
                  VzT(A.Pupil, 0, 0, 0.3, 0.45, 2.2, 0.3),
                  VzT(A.Shine, 0, 0, 0.3, 0.75, 2.2, 0.6),
                  VzT(A.BrowUp, 0, 0, 0.3, 0.45, 2.2, 0.3),
                  VzT(A.Smile, 0, 1, 0.3, 1.05, 1.3, 1.05, 1.6, 1.4,
                     2.2, 1.35))));
        }

        /// <summary>
        /// Looping scan over 3.2 that sweeps head and gaze side to side.
        /// </summary>
        private static ActClip CfHuntScan()
        {
            // HeadYaw reaches 0.35 at 0.8, 0 at 1.6, -0.35 at 2.4 and 0 at 3.2; LookX reaches ±0.5
            // on the same eased keys. EarL gives one twitch, to 0.25 at 0.70, then sits at 0 for
            // the rest of the cycle.
            return VzFade(VzLoop("craft.hunt.scan", 3.2, VzT(A.HeadYaw, 0, 0,
                0.8, 0.35, ActEase.InOutSine, 1.6, 0, ActEase.InOutSine, 2.4,
                -0.35, ActEase.InOutSine, 3.2, 0, ActEase.InOutSine),
                VzT(A.EarPerk, 0, 0.45), VzT(A.EarL, 0, 0, 0.70, 0.25, 1.0, 0, 3.20, 0),
                VzT(A.Pupil, 0, 0.3), VzT(A.BrowUp, 0, 0.22), VzT(A.Smile, 0, 1.1), VzT(A.Shine, 0, 0.4),
                VzT(A.LookX, 0, 0, 0.8, 0.5, ActEase.InOutSine, 1.6, 0, ActEase.InOutSine, 2.4, -0.5,
                    ActEase.InOutSine, 3.2, 0, ActEase.InOutSine), VzT(A.LookK, 0, 0.4)),
                0.4, 0.45);
        }

        /// <summary>
        /// Looping sniff over 3.6: a pitch bob, then a glance with perked ears.
        /// </summary>
        private static ActClip CfHuntSniff()
        {
            // HeadPitch bobs between 1.0 and 2.2 (0.25, 0.2, 0.25), then dips to -0.12 at 2.80.
            // HeadYaw, EarPerk and BrowUp only change after 2.2, so the glance follows the sniff.
            // All keyed tracks end where they start.
            return VzFade(VzLoop("craft.hunt.sniff", 3.6, VzT(A.HeadPitch, 0, 0,
                1.0, 0, 1.3, 0.25, 1.6, 0.2, 1.9, 0.25, 2.2, 0, 2.80, -0.12, 3.6, 0),
                VzT(A.HeadYaw, 0, 0, 2.2, 0, 2.6, 0.2, 3.0, -0.1, 3.6, 0),
                VzT(A.EarPerk, 0, 0.35, 2.20, 0.35, 2.6, 0.7, 3.6, 0.35),
                VzT(A.Round, 0, 0, 1.2, 0.15, 2.0, 0.15, 2.2, 0, 3.6, 0), VzT(A.Smile, 0, 1.1), VzT(A.Pupil, 0, 0.2),
                VzT(A.BrowUp, 0, 0.15, 2.6, 0.35, 3.6, 0.15), VzT(A.Shine, 0, 0.35)), 0.4, 0.45);
        }

        /// <summary>
        /// Short 1.6 effort loop: droop, knitted brow, sweat and a puff that swells twice per
        /// cycle.
        /// </summary>
        private static ActClip CfClimbEffort()
        {
            // Puff goes 0, 0.18 at 0.40, 0 at 0.80, 0.18 at 1.20 and 0 at 1.60, which is two
            // pulses each cycle.
            return VzFade(VzLoop("craft.climb.effort", 1.6, VzT(A.HeadPitch, 0, -0.1),
                VzT(A.EarDroop, 0, 0.2), VzT(A.TailWag, 0, 0.5), VzT(A.TailRate, 0, 2),
                VzT(A.Puff, 0, 0, 0.40, 0.18, 0.80, 0, 1.20, 0.18, 1.60, 0),
                VzT(A.BrowKnit, 0, 0.3), VzT(A.Tongue, 0, 0.2), VzT(A.Lids, 0, -0.1),
                VzT(A.Smile, 0, 0.85), VzT(A.Sweat, 0, 0.15),
                VzT(A.LookY, 0, -0.30), VzT(A.LookK, 0, 0.40)), 0.4, 0.45);
        }

        /// <summary>
        /// Looping 2.0 eager climb. Every track holds a single value, so it differs from
        /// CfClimbEffort only in these constants.
        /// </summary>
        private static ActClip CfClimbEager()
        {
            // BrowIn is set to -0.3 here, while CfClimbEffort uses BrowKnit 0.3 instead.
            return VzFade(VzLoop("craft.climb.eager", 2.0, VzT(A.HeadPitch, 0, -0.12),
                VzT(A.EarPerk, 0, 0.5), VzT(A.TailWag, 0, 1.0),
                VzT(A.TailRate, 0, 3), VzT(A.BrowIn, 0, -0.3), VzT(A.Smile, 0, 1.05),
                VzT(A.Tongue, 0, 0.3), VzT(A.Lids, 0, 0.05), VzT(A.Pupil, 0, 0.2),
                VzT(A.LookY, 0, -0.35), VzT(A.LookK, 0, 0.45)), 0.4, 0.45);
        }

        /// <summary>
        /// Fast 1.2 wading loop: the N/F pairs hold fixed while Up bobs.
        /// </summary>
        private static ActClip CfWadeLift()
        {
            // Up reaches 0.012 at 0.30 and again at 0.9, falling back to 0 between, which gives
            // two small bobs per cycle.
            return VzFade(VzLoop("craft.wade.lift", 1.2, VzT(A.NK, 0, 0.8),
                VzT(A.FK, 0, 0.8), VzT(A.NY, 0, 0.30), VzT(A.FY, 0, 0.30),
                VzT(A.NZ, 0, 0.20), VzT(A.FZ, 0, 0.20),
                VzT(A.NX, 0, 0.22), VzT(A.FX, 0, 0.22),
                VzT(A.Up, 0, 0, 0.30, 0.012, 0.60, 0, 0.9, 0.012, 1.2, 0),
                VzT(A.EarPerk, 0, 0.5), VzT(A.ChestUp, 0, 0.05),
                VzT(A.TailWag, 0, 0.6), VzT(A.TailRate, 0, 3),
                VzT(A.BrowUp, 0, 0.25), VzT(A.Round, 0, 0.12), VzT(A.Smile, 0, 1.0),
                VzT(A.Lids, 0, 0.15), VzT(A.Pupil, 0, 0.15)), 0.30, 0.35);
        }

        /// <summary>
        /// Livelier wading loop on the same 1.2 cycle and Up key times as CfWadeLift.
        /// </summary>
        private static ActClip CfWadeSplashy()
        {
            // Up peaks at 0.02 here instead of 0.012, and tail, smile, Cat and Blush values are
            // raised.
            return VzFade(VzLoop("craft.wade.splashy", 1.2, VzT(A.NK, 0, 0.85),
                VzT(A.FK, 0, 0.85), VzT(A.NY, 0, 0.42), VzT(A.FY, 0, 0.42),
                VzT(A.NZ, 0, 0.12), VzT(A.FZ, 0, 0.12), VzT(A.NX, 0, 0.25),
                VzT(A.FX, 0, 0.25), VzT(A.Up, 0, 0, 0.30, 0.02, 0.60, 0, 0.9, 0.02, 1.2, 0),
                VzT(A.EarPerk, 0, 0.6), VzT(A.TailWag, 0, 1.6), VzT(A.TailRate, 0, 6),
                VzT(A.Smile, 0, 1.35), VzT(A.Cat, 0, 0.3), VzT(A.Shine, 0, 0.55),
                VzT(A.Lower, 0, 0.25), VzT(A.Blush, 0, 0.15)), 0.30, 0.35);
        }

        /// <summary>
        /// Looping 2.8 waiting pose in which Up and Pitch rock on shared quarter-cycle keys.
        /// </summary>
        private static ActClip CfGiveWait()
        {
            // At 0.70 Up is 0.015 and Pitch is 3. At 2.10 Up is again 0.015 but Pitch is -2. The
            // rock therefore tips forward, then back, with a small lift each time.
            return VzFade(VzLoop("craft.give.wait", 2.8, VzT(A.Up, 0, 0, 0.70, 0.015,
                1.40, 0, 2.10, 0.015, 2.80, 0),
                VzT(A.Pitch, 0, 0, 0.70, 3, 1.40, 0, 2.10, -2, 2.80, 0),
                VzT(A.EarPerk, 0, 0.45),
                VzT(A.TailWag, 0, 1.2), VzT(A.TailRate, 0, 4), VzT(A.Smile, 0, 1.25),
                VzT(A.BrowUp, 0, 0.3), VzT(A.Shine, 0, 0.5), VzT(A.Pupil, 0, 0.3), VzT(A.Lids, 0, 0.1)), 0.35, 0.40);
        }

        /// <summary>
        /// Looping 3.0 shy pose: a held HeadTilt and Blush, while head pitch and gaze dip and
        /// recover together.
        /// </summary>
        private static ActClip CfGiveShy()
        {
            // HeadPitch and LookY share key times 0.9, 1.5 and 2.1: both rise by 1.5, dip at 2.1
            // (-0.03, -0.10) and return to their start values at 3.0.
            return VzFade(VzLoop("craft.give.shy", 3.0, VzT(A.HeadTilt, 0, 0.15),
                VzT(A.HeadPitch, 0, 0.05, 0.9, 0.15, 1.5, 0.15, 2.1, -0.03, 3.0, 0.05),
                VzT(A.EarPerk, 0, 0.25), VzT(A.TailWag, 0, 0.8), VzT(A.TailRate, 0, 2.5),
                VzT(A.LookY, 0, 0, 0.90, 0.45, 1.50, 0.45, 2.10, -0.10, 3.0, 0), VzT(A.LookK, 0, 0.55),
                VzT(A.Smile, 0, 1.15), VzT(A.Cat, 0, 0.25), VzT(A.Blush, 0, 0.45),
                VzT(A.Lids, 0, -0.05)), 0.35, 0.40);
        }

        /// <summary>
        /// One-shot 1.8 burst, with a "spark" mark at 0.08 and a "grin" mark at 0.6.
        /// </summary>
        private static ActClip CfInventSpark()
        {
            // Up hops to 0.06 at 0.08 easing OutQuad, and comes back to 0 at 0.30 easing InQuad.
            // Roll swings between 5 and -5 every 0.15 from 0.8 to 1.25 and settles at 1.4. Round
            // and Open snap open at 0.08, and Smile dips to 0.6 before jumping to 1.55 at 0.62,
            // just after the grin mark. TailWag's 0.6 key takes the CF_SWING_T constant.
            return VzOne("craft.invent.spark", 1.8, VzEv("spark", 0.08, "grin", 0.6),
                AX.Join(AX.Tr(VzT(A.Up, 0, 0, 0.08, 0.06, ActEase.OutQuad, 0.30, 0, ActEase.InQuad, 1.80, 0),
                  VzT(A.Sy, 0, 0, 0.08, 0.06, 0.2, -0.03, 0.32, 0, 1.8, 0),
                  VzT(A.Roll, 0, 0, 0.7, 0, 0.8, 5, 0.95, -5, 1.1, 5,
                     1.25, -5, 1.4, 0, 1.8, 0),
                  VzT(A.ChestUp, 0, 0, 0.10, 0.15, 0.6, 0.12, 1.5, 0.10, 1.8, 0),
                  VzT(A.HeadPitch, 0, 0, 0.08, -0.15, 0.5, -0.10, 1.5, -0.05, 1.8, 0),
                  VzT(A.EarPerk, 0, 0, 0.08, 1.0, 0.6, 0.9, 1.5, 0.8, 1.8, 0),
                  VzT(A.TailWag, 0, 0, 0.6, CF_SWING_T, 1.5, 2.4, 1.8, 0),
                  VzT(A.TailRate, 0, 0, 0.6, 9, 1.5, 9, 1.8, 0),
                  VzT(A.Lids, 0, 0, 0.08, 0.85, 0.5, 0.6, 1.0, 0.30, 1.8, 0.20),
                  VzT(A.Pupil, 0, 0, 0.08, -0.15, 0.4, 0.4, 1.8, 0.35),
                  VzT(A.Round, 0, 0, 0.08, 0.55, 0.45, 0.45, .62, 0),
                  VzT(A.Open, 0, 0, 0.08, 0.45, 0.45, 0.40, 0.62, 0.28, 1.4, 0.28, 1.8, 0.10),
                  VzT(A.BrowUp, 0, 0, 0.08, 0.85, 0.6, 0.6, 1.8, 0.40),
                  VzT(A.Smile, 0, 1, 0.08, 0.6, 0.45, 0.7, 0.62, 1.55, 1.80, 1.5),
                  VzT(A.Teeth, 0, 0, 0.6, 0.35, 1.8, 0.30),
                  VzT(A.Shine, 0, 0, 0.1, 0.6, 0.6, 0.9, 1.8, 0.7))));
        }

        /// <summary>
        /// One-shot 1.8 gasp with marks "gasp" at 0.10 and "bounce" at 0.7. It holds the N/F K and
        /// H channels at 1 from 0.10 to 0.65.
        /// </summary>
        private static ActClip CfInventGasp()
        {
            // Up stays at 0 until 0.7, then makes two hops: 0.05 at 0.82 and 0.04 at 1.05, each
            // rising OutQuad and falling InQuad, so the bounce mark sits just before the first
            // rise. Blush is built with VzP rather than VzT. It rises to 0.4 at 0.7 and holds to
            // 1.5.
            return VzOne("craft.invent.gasp", 1.8, VzEv("gasp", 0.10, "bounce", 0.7),
                AX.Join(AX.Tr(VzT(A.NK, 0, 0, 0.10, 1, 0.65, 1, 0.85, 0, 1.8, 0),
                  VzT(A.NH, 0, 0, 0.10, 1, 0.65, 1, 0.85, 0, 1.8, 0),
                  VzT(A.FK, 0, 0, 0.10, 1, 0.65, 1, 0.85, 0, 1.8, 0),
                  VzT(A.FH, 0, 0, 0.10, 1, 0.65, 1, 0.85, 0, 1.8, 0),
                  VzT(A.NX, 0, 0.05, 0.85, 0.05, 1, 0, 1.8, 0), VzT(A.NY, 0, -0.05, 0.85, -0.05, 1, 0, 1.8, 0),
                  VzT(A.FX, 0, 0.05, 0.85, 0.05, 1, 0, 1.8, 0), VzT(A.FY, 0, -0.05, 0.85, -0.05, 1, 0, 1.8, 0),
                  VzT(A.Up, 0, 0, 0.7, 0, 0.82, 0.05, ActEase.OutQuad, 0.95, 0, ActEase.InQuad, 1.05,
                      0.04, ActEase.OutQuad, 1.18, 0, ActEase.InQuad, 1.8, 0),
                  VzT(A.ChestUp, 0, 0, 0.10, 0.12, 0.7, 0.12, 1.4, 0.08, 1.8, 0),
                  VzT(A.EarPerk, 0, 0, 0.10, 1, 1.5, 0.8, 1.8, 0),
                  VzT(A.TailWag, 0, 0, 0.7, CF_SWING_T, 1.6, 2.4, 1.8, 0),
                  VzT(A.TailRate, 0, 0, 0.7, 9, 1.6, 9, 1.8, 0),
                  VzT(A.Open, 0, 0, 0.10, 0.45, 0.55, 0.40, 0.75, 0.25, 1.6, 0.25, 1.8, 0.10),
                  VzT(A.Round, 0, 0, 0.1, 0.55, 0.55, 0.5, .75, 0),
                  VzT(A.Lids, 0, 0, 0.10, 0.85, 0.7, 0.6, 1.8, 0.25),
                  VzT(A.BrowUp, 0, 0, 0.10, 0.8, 0.7, 0.6, 1.8, 0.35),
                  VzT(A.Pupil, 0, 0, 0.10, -0.15, 0.5, 0.45, 1.8, 0.35),
                  VzT(A.Smile, 0, 1, 0.10, 0.7, 0.6, 0.8, 0.78, 1.55, 1.8, 1.5),
                  VzT(A.Shine, 0, 0, 0.10, 0.7, 1.8, 0.7), VzP(A.Blush, 0, 0, 0.7, 0.4, 1.5, 0.4, 1.8, 0))));
        }

        /// <summary>
        /// Returns NK and FK tracks with the same keys: 0 at start, k at tIn, k held to tOut, 0 at
        /// tz, 0 at dur. For example, HhK(2.0, 0.25, 1.5, 1.75, 1) gives (0,0), (0.25,1), (1.5,1),
        /// (1.75,0), (2.0,0). The times are emitted in the order tIn, tOut, tz, dur, the same
        /// rising order every key list in this file uses.
        /// </summary>
        private static ActTrack[] HhK(double dur, double tIn, double tOut,
            double tz, double k) => new[] { VzT(A.NK, 0, 0, tIn, k, tOut, k, tz, 0, dur, 0),
                VzT(A.FK, 0, 0, tIn, k, tOut, k, tz, 0, dur, 0) };

        /// <summary>
        /// Joins HhK's two tracks with NZ, FZ, NX and FX tracks. Those tracks hold z (or x) from 0
        /// to tz and reach 0 only at dur, whereas K has already fallen to 0 at tz. With dur 2.0, tz
        /// 1.75 and z 0.1, for example, NZ stays at 0.1 until 1.75, then eases to 0 by 2.0.
        /// </summary>
        private static ActTrack[] HhKZ(double dur, double tIn, double tOut,
            double tz, double k, double z, double x) => AX.Join(HhK(dur, tIn, tOut, tz, k),
            new[] { VzT(A.NZ, 0, z, tz, z, dur, 0), VzT(A.FZ, 0, z, tz, z, dur, 0),
                VzT(A.NX, 0, x, tz, x, dur, 0), VzT(A.FX, 0, x, tz, x, dur, 0) });
    }
}
