/*
 * Defines the praise, lift, set-down and offer animations for the Library as private static
 * methods, each returning one ActClip built only from literal data. A method takes no input and
 * touches no field, so the methods share no state and can be called in any order. VzOne clips take
 * a name, a length in the same units as the track times, and a VzEv list; VzLoop clips take no
 * VzEv list. Each VzT or VzP line pairs an A channel with a number sequence, sometimes with
 * ActEase values or VzW calls mixed in.
 */
using UnityEngine;

namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// The "proud" event is at 0.2, which is where Smile reaches its 1.55 peak with OutCubic.
        /// </summary>
        static ActClip VzPraisedProud()
        {
            // After each channel, the numbers run in pairs whose first members rise from 0 to the
            // clip length 2.2, and most tracks end on "2.2, 0". Single-pair tracks such as Closed
            // (0, -1) or LookY (0, 0.3) give one value for the whole clip. Lids stays at -1 from
            // 0.12 to 1.2. LookK, Shine and Skew all hold at 0 until about 1.3 and then rise by
            // 1.5, so the second half shifts the look.
            return VzOne("vale.praised.proud", 2.2,
                VzEv("proud", 0.2),
                VzT(A.Lids, 0, 0, 0.12, -1, ActEase.InQuad, 1.2, -1, 1.45, -0.3, ActEase.OutQuad, 1.9, -0.25, 2.2, 0),
                VzT(A.Closed, 0, -1),
                VzT(A.Smile, 0, 1.2, 0.2, 1.55, ActEase.OutCubic, 1.2, 1.55, 1.5, 1.3, 2.2, 1.15),
                VzT(A.Skew, 0, 0, 1.3, 0, 1.5, 0.2, 2.2, 0.05),
                VzP(A.Blush, 0, 0, 0.3, 0.45, 1.5, 0.4, 2.2, 0),
                VzT(A.BrowUp, 0, 0, 0.2, 0.35, 1.3, 0.3, 1.6, 0.2, 2.2, 0),
                VzT(A.LookK, 0, 0, 1.35, 0, 1.5, 0.5, 1.9, 0.5, 2.2, 0),
                VzT(A.LookY, 0, 0.3), VzT(A.Shine, 0, 0, 1.3, 0, 1.5, 0.5, 2.2, 0.2),
                VzT(A.ChestUp, 0, 0, 0.3, 0.03, 1.6, 0.03, 2.2, 0),
                VzT(A.HeadPitch, 0, 0, 0.3, -0.12, 1.7, -0.1, 2.2, 0),
                VzT(A.EarPerk, 0, 0, 0.3, 0.25, 1.6, 0.2, 2.2, 0),
                VzT(A.NK, 0, 0, 1.15, 0, 1.35, 0.7, 1.85, 0.7, 2.1, 0, 2.2, 0),
                VzT(A.NX, 0, -0.12, 2.1, -0.12, 2.2, 0),
                VzT(A.NY, 0, 0.12, 2.1, 0.12, 2.2, 0),
                VzT(A.NZ, 0, 0.12, 2.1, 0.12, 2.2, 0),
                VzT(A.TailWag, 0, 0, 0.3, 1.2, 1.8, 1, 2.2, 0),
                VzT(A.TailRate, 0, 0, 0.3, 1.5, 1.8, 1.5, 2.2, 0));
        }

        /// <summary>
        /// The face reads as shy here: Blush peaks at 1.3, Wide and Lids go negative, and BrowIn
        /// and EarDroop are raised.
        /// </summary>
        static ActClip VzPraisedBashful()
        {
            // LookX and LookY hold from 0 to 1.35, drop together to 0.1 and -0.1 at 1.45, hold
            // until 1.65, then return near their start by 1.75. This gives one brief look-away.
            // Yaw stays at 0 until 1.2, then swings 5, -4 and 3 at 1.45, 1.8 and 2.15, each
            // smaller than the last, before ending at 0. NK rises at 1.35, alongside that swing.
            return VzOne("vale.praised.bashful", 2.4,
                VzEv("blush", 0.3),
                VzP(A.Blush, 0, 0, 0.15, 0.2, 0.8, 1.3, ActEase.OutQuad, 1.9, 1.2, 2.4, 0),
                VzT(A.LookK, 0, 0, 0.22, 0.85, ActEase.OutCubic, 2.1, 0.85, 2.4, 0),
                VzT(A.LookX, 0, 0.55, 1.35, 0.55, 1.45, 0.1, ActEase.OutCubic, 1.65, 0.1, 1.75, 0.5, ActEase.OutCubic, 2.4, 0.4),
                VzT(A.LookY, 0, 0.35, 1.35, 0.35, 1.45, -0.1, ActEase.OutCubic, 1.65, -0.1, 1.75, 0.3, ActEase.OutCubic, 2.4, 0.2),
                VzT(A.Smile, 0, 1.1, 0.3, 1.25, 2, 1.2, 2.4, 1.1),
                VzT(A.Wobble, 0, 0, 0.4, 0.2, 2, 0.15, 2.4, 0),
                VzT(A.Wide, 0, 0, 0.3, -0.12, 2, -0.1, 2.4, 0),
                VzT(A.BrowIn, 0, 0, 0.3, 0.45, 2, 0.4, 2.4, 0),
                VzT(A.Lids, 0, 0, 0.3, -0.2, 2, -0.2, 2.4, 0),
                VzT(A.Lower, 0, 0, 0.4, 0.15, 2, 0.12, 2.4, 0),
                VzT(A.HeadPitch, 0, 0, 0.35, 0.1, 1.35, 0.1, 1.5, 0.02, 1.7, 0.1, 2.4, 0),
                VzT(A.HeadYaw, 0, 0, 0.35, 0.15, 2, 0.12, 2.4, 0),
                VzT(A.NK, 0, 0, 1.1, 0, 1.35, 0.6, 2, 0.6, 2.3, 0, 2.4, 0),
                VzT(A.NH, 0, 1, 2.3, 1, 2.4, 0),
                VzT(A.NZ, 0, 0.02, 2.3, 0.02, 2.4, 0),
                VzT(A.Yaw, 0, 0, 1.2, 0, 1.45, 5, 1.8, -4, 2.15, 3, 2.4, 0),
                VzT(A.EarDroop, 0, 0, 0.4, 0.2, 2, 0.2, 2.4, 0));
        }

        /// <summary>
        /// VzEv takes alternating name and time arguments here, and "pump" appears twice, at 1.25
        /// and 1.5.
        /// </summary>
        static ActClip VzPraisedVictory()
        {
            // The NY track peaks at 0.48 at 1.25 and 0.5 at 1.5, which are exactly the two "pump"
            // event times. HeadPitch dips to -0.1 at 1.3 and 1.55, just after them. NK switches
            // from 0 at 1.02 to 1 at 1.12 and falls back by 1.95, so NY only matters while NK is
            // up. Lids rises to 0.4 at 0.4, then goes to -1 by 0.52, just after the "cheer" event
            // at 0.5.
            return VzOne("vale.praised.victory", 2,
                VzEv("cheer", 0.5, "pump", 1.25, "pump", 1.5),
                VzT(A.Lids, 0, 0, 0.15, 0.4, ActEase.OutQuad, 0.4, 0.4, 0.52, -1, ActEase.InQuad, 0.95, -1, 1.1, 0.1, ActEase.OutQuad, 2, 0),
                VzT(A.Closed, 0, -1),
                VzT(A.Shine, 0, 0, 0.15, 1, 0.5, 0.9, 1.1, 0.6, 2, 0.2),
                VzT(A.Pupil, 0, 0, 0.15, 0.3, 1.5, 0.2, 2, 0),
                VzT(A.Smile, 0, 1.2, 0.4, 1.5, 1.6, 1.45, 2, 1.2),
                VzT(A.Open, 0, 0, 0.35, 0, 0.5, 0.45, ActEase.OutQuad, 0.95, 0.4, 1.2, 0.3, 1.5, 0.35, 1.75, 0.1, 2, 0),
                VzT(A.Teeth, 0, 0, 0.4, 0.8, 1.6, 0.7, 2, 0),
                VzT(A.Wide, 0, 0, 0.45, 0.3, 1.6, 0.25, 2, 0),
                VzT(A.BrowUp, 0, 0, 0.2, 0.6, 1.5, 0.5, 2, 0),
                VzT(A.NK, 0, 0, 1.02, 0, 1.12, 1, ActEase.OutQuad, 1.75, 1, 1.95, 0, 2, 0),
                VzT(A.NY, 0, 0.1, 1.12, 0.1, 1.25, 0.48, ActEase.OutCubic, 1.38, 0.2, 1.5, 0.5, ActEase.OutCubic, 1.65, 0.25, 1.95, 0.1, 2, 0),
                VzT(A.NZ, 0, 0.1, 1.95, 0.1, 2, 0),
                VzT(A.NX, 0, 0.05, 1.95, 0.05, 2, 0),
                VzT(A.HeadPitch, 0, 0, 1.2, 0, 1.3, -0.1, 1.42, 0.04, 1.55, -0.1, 1.7, 0, 2, 0),
                VzT(A.EarPerk, 0, 0, 0.3, 0.3, 1.6, 0.3, 2, 0),
                VzT(A.TailWag, 0, 0, 0.3, 2, 1.7, 1.8, 2, 0),
                VzT(A.TailRate, 0, 0, 0.3, 4, 1.7, 4, 2, 0));
        }

        /// <summary>
        /// The NK/NX/NY and FK/FX/FY tracks use identical times and values, so both sets rise to
        /// 0.7 at 0.3 and drop at 1.2 in step.
        /// </summary>
        static ActClip VzPraisedSpin()
        {
            // Yaw goes to -12 at 0.3, then climbs with InOutQuad to 360 at 0.88. At 0.9 it returns
            // to 0 under ActEase.Step rather than easing back. That snap time matches the "spun"
            // event at 0.9, and "spin" at 0.35 falls just after the wind-up. EarL and EarR share
            // one sequence, so both ears move the same way during the turn.
            return VzOne("vale.praised.spin", 2,
                VzEv("spin", 0.35, "spun", 0.9),
                VzT(A.Lids, 0, 0, 0.3, -1, ActEase.InQuad, 1.05, -1, 1.25, 0.15, ActEase.OutQuad, 2, 0),
                VzT(A.Closed, 0, -1),
                VzT(A.Smile, 0, 1.3, 0.3, 1.55, 1.2, 1.5, 1.5, 1.4, 2, 1.2),
                VzT(A.Open, 0, 0, 0.3, 0.25, 0.4, 0.5, 0.95, 0.45, 1.2, 0.2, 1.5, 0.25, 1.8, 0, 2, 0),
                VzT(A.Round, 0, 0, 0.35, 0.3, 0.95, 0.3, 1.2, 0, 2, 0),
                VzP(A.Blush, 0, 0, 0.4, 0.5, 1.5, 0.4, 2, 0),
                VzT(A.BrowUp, 0, 0, 0.3, 0.45, 1.4, 0.35, 2, 0),
                VzT(A.Shine, 0, 0, 1.2, 0, 1.3, 0.7, 2, 0.3),
                VzT(A.Yaw, 0, 0, 0.3, -12, 0.88, 360, ActEase.InOutQuad, 0.9, 0, ActEase.Step, 2, 0),
                VzT(A.HeadYaw, 0, 0, 0.3, 0.2, 0.6, 0.25, 0.9, 0, 2, 0),
                VzT(A.EarL, 0, 0, 0.5, 0.3, 0.9, -0.2, 1.1, 0.1, 1.3, 0, 2, 0),
                VzT(A.EarR, 0, 0, 0.5, 0.3, 0.9, -0.2, 1.1, 0.1, 1.3, 0, 2, 0),
                VzT(A.NK, 0, 0, 0.3, 0.7, 0.95, 0.7, 1.2, 0, 2, 0),
                VzT(A.NX, 0, 0.25, 1.2, 0.25, 2, 0), VzT(A.NY, 0, 0.3, 1.2, 0.3, 2, 0),
                VzT(A.FK, 0, 0, 0.3, 0.7, 0.95, 0.7, 1.2, 0, 2, 0),
                VzT(A.FX, 0, 0.25, 1.2, 0.25, 2, 0), VzT(A.FY, 0, 0.3, 1.2, 0.3, 2, 0),
                VzT(A.TailWag, 0, 0, 0.3, 2.5, 1.5, 1.5, 2, 0),
                VzT(A.TailRate, 0, 0, 0.3, 5, 1.5, 3, 2, 0));
        }

        /// <summary>
        /// Lids is held at -1 from 0.1 to 1.2, and Closed is -1 for the whole clip, as in the
        /// proud, victory and spin clips.
        /// </summary>
        static ActClip VzPraisedGiggle()
        {
            // Open alternates between peaks and troughs every 0.105 from 0.2 to 1.145. The peaks
            // shrink from 0.42 to 0.26 and the troughs from 0.15 to 0.12. That is ten points,
            // matching the VzW(0.2, 0.105, 10, ...) arguments on HeadPitch and Sy. The VzW start
            // and spacing therefore line up with the mouth bounces. Each of those tracks then has
            // a hand-written key at 1.3, which lies after 0.2 + 10 × 0.105 = 1.25.
            return VzOne("vale.praised.giggle", 1.9,
                VzEv("giggle", 0.2),
                VzT(A.Lids, 0, 0, 0.1, -1, ActEase.InQuad, 1.2, -1, 1.4, 0.05, ActEase.OutQuad, 1.9, 0),
                VzT(A.Closed, 0, -1),
                VzT(A.Smile, 0, 1.3, 0.12, 1.45, 1.3, 1.4, 1.9, 1.2),
                VzT(A.Open, 0, 0, 0.12, 0.15, 0.2, 0.42, 0.305, 0.15, 0.41, 0.4, 0.515, 0.15, 0.62, 0.36, 0.725, 0.14, 0.83, 0.32, 0.935, 0.13, 1.04, 0.26, 1.145, 0.12, 1.3, 0.05, 1.45, 0, 1.9, 0),
                VzT(A.Wide, 0, 0, 0.15, 0.2, 1.2, 0.15, 1.45, 0, 1.9, 0),
                VzT(A.BrowIn, 0, 0, 0.15, 0.35, 1.25, 0.3, 1.5, 0, 1.9, 0),
                VzP(A.Blush, 0, 0, 0.3, 0.7, 1.3, 0.6, 1.9, 0),
                VzT(A.Tongue, 0, 0, 0.2, 0.25, 1.1, 0.2, 1.3, 0, 1.9, 0),
                VzT(A.HeadPitch, 0, 0, VzW(0.2, 0.105, 10, 0.04, -0.01), 1.3, 0, 1.9, 0),
                VzT(A.Sy, 0, 0, VzW(0.2, 0.105, 10, 0.012, 0), 1.3, 0, 1.9, 0),
                VzT(A.TailWag, 0, 0, 0.3, 1.8, 1.4, 1.5, 1.9, 0),
                VzT(A.TailRate, 0, 0, 0.3, 4, 1.4, 4, 1.9, 0));
        }

        /// <summary>
        /// The loop length is 1.6. Every VzW step count times its spacing equals it: 8 × 0.2 and 4
        /// × 0.4 both give 1.6.
        /// </summary>
        static ActClip VzLiftKick()
        {
            // In each VzW call, the last argument equals the value its track has at time 0: -3 for
            // Pitch, -0.12 for EarL, 0.12 for EarR, 0.15 for NY, 0.3 for FY and 0 for Sy. EarL and
            // EarR use mirrored signs, so the ears move opposite each other. NY and FY swap their
            // 0.3 and 0.15 values, so the two sets alternate. The Open keys at 1.6 repeat the
            // value at 0, so the loop joins at the same height.
            return VzLoop("vale.lift.happy.kick", 1.6,
                VzT(A.Smile, 0, 1.45),
                VzT(A.Open, 0, 0.2, 0.4, 0.3, ActEase.InOutSine, 0.8, 0.2, ActEase.InOutSine, 1.2, 0.3, ActEase.InOutSine, 1.6, 0.2, ActEase.InOutSine),
                VzT(A.Lower, 0, 0.22), VzT(A.Lids, 0, 0.05),
                VzT(A.Shine, 0, 0.7), VzT(A.Pupil, 0, 0.2),
                VzT(A.BrowUp, 0, 0.35), VzT(A.Blush, 0, 0.5),
                VzT(A.Sy, 0, 0, VzW(0.2, 0.2, 8, 0.03, 0)),
                VzT(A.Pitch, 0, -3, VzW(0.4, 0.4, 4, 3, -3)),
                VzT(A.EarL, 0, -0.12, VzW(0.4, 0.4, 4, 0.12, -0.12)),
                VzT(A.EarR, 0, 0.12, VzW(0.4, 0.4, 4, -0.12, 0.12)),
                VzT(A.NK, 0, 0.6), VzT(A.NZ, 0, 0.12),
                VzT(A.NY, 0, 0.15, VzW(0.2, 0.2, 8, 0.3, 0.15)),
                VzT(A.FK, 0, 0.6), VzT(A.FZ, 0, 0.12),
                VzT(A.FY, 0, 0.3, VzW(0.2, 0.2, 8, 0.15, 0.3)),
                VzT(A.TailWag, 0, 2.2), VzT(A.TailRate, 0, 4.5));
        }

        /// <summary>
        /// The loop runs for 2.4, and Round and Open use VzW(0.6, 0.6, 4, ...), whose 4 × 0.6 also
        /// gives 2.4.
        /// </summary>
        static ActClip VzLiftWee()
        {
            // LookX starts and ends at -0.5, and HeadYaw starts and ends at -0.3, so each track
            // repeats cleanly at the loop seam. LookX reaches 0.5 at 1.05, ahead of HeadYaw's 0.3
            // peak at 1.2, so the eyes lead the head in each sweep.
            return VzLoop("vale.lift.happy.wee", 2.4,
                VzT(A.Round, 0, 0.3, VzW(0.6, 0.6, 4, 0.45, 0.3)),
                VzT(A.Open, 0, 0.25, VzW(0.6, 0.6, 4, 0.3, 0.25)),
                VzT(A.Smile, 0, 1.2),
                VzT(A.Lids, 0, 0.3), VzT(A.Pupil, 0, 0.35),
                VzT(A.Shine, 0, 0.9), VzT(A.BrowUp, 0, 0.5),
                VzT(A.LookK, 0, 0.7), VzT(A.LookY, 0, 0.25),
                VzT(A.LookX, 0, -0.5, 1.05, 0.5, ActEase.InOutSine, 2.25, -0.5, ActEase.InOutSine, 2.4, -0.5),
                VzT(A.HeadYaw, 0, -0.3, 1.2, 0.3, ActEase.InOutSine, 2.4, -0.3, ActEase.InOutSine),
                VzT(A.HeadPitch, 0, 0.08),
                VzT(A.EarPerk, 0, 0.25),
                VzT(A.TailWag, 0, 1.8), VzT(A.TailRate, 0, 3));
        }

        /// <summary>
        /// The loop runs for 2.1; NY and FY use VzW(0.525, 0.525, 4, ...), and 4 × 0.525 = 2.1.
        /// </summary>
        static ActClip VzLiftArmsUp()
        {
            // Open and Sy share two VzW bursts with the same 0.105 spacing, and they hold flat
            // between the keys at 1.1 and 1.45. The second burst starts at 1.575, and 1.575 + 5 ×
            // 0.105 = 2.1, the loop end. NY and FY use swapped VzW values, 0.6/0.55 against
            // 0.55/0.6, so they move opposite each other.
            return VzLoop("vale.lift.happy.armsup", 2.1,
                VzT(A.Lids, 0, -1), VzT(A.Closed, 0, -1),
                VzT(A.Smile, 0, 1.45),
                VzT(A.Wide, 0, 0.2),
                VzT(A.Open, 0, 0.12, VzW(0.105, 0.105, 9, 0.4, 0.12), 1.1, 0.1, 1.45, 0.1, VzW(1.575, 0.105, 5, 0.36, 0.12), 2.1, 0.12),
                VzT(A.BrowIn, 0, 0.3), VzT(A.Blush, 0, 0.7),
                VzT(A.NK, 0, 0.9), VzT(A.NX, 0, 0.1), VzT(A.NZ, 0, 0.05),
                VzT(A.NY, 0, 0.55, VzW(0.525, 0.525, 4, 0.6, 0.55)),
                VzT(A.FK, 0, 0.9), VzT(A.FX, 0, 0.1), VzT(A.FZ, 0, 0.05),
                VzT(A.FY, 0, 0.6, VzW(0.525, 0.525, 4, 0.55, 0.6)),
                VzT(A.Sy, 0, 0, VzW(0.105, 0.105, 9, 0.012, 0), 1.1, 0, 1.45, 0, VzW(1.575, 0.105, 5, 0.012, 0), 2.1, 0),
                VzT(A.TailWag, 0, 2), VzT(A.TailRate, 0, 4));
        }

        /// <summary>
        /// The NY and FY spacing is written as 0.3375 / 3 = 0.1125; with 16 steps, that gives 16 ×
        /// 0.1125 = 1.8, the loop length.
        /// </summary>
        static ActClip VzLiftEep()
        {
            // LookX visits 0.2, -0.1 and 0.15 at steps of 0.45 and returns to 0 at 1.8, so the
            // loop starts and ends centred. NY and FY use swapped VzW values, 0.15/0.35 against
            // 0.35/0.15, and each starts at the other's last argument.
            return VzLoop("vale.lift.scared.eep", 1.8,
                VzT(A.Lids, 0, 0.8), VzT(A.Pupil, 0, -0.5),
                VzT(A.Shake, 0, 0.6), VzT(A.Smile, 0, -0.5),
                VzT(A.Open, 0, 0.35, VzW(0.45, 0.45, 4, 0.5, 0.35)),
                VzT(A.Round, 0, 0.4), VzT(A.Wobble, 0, 0.5),
                VzT(A.BrowIn, 0, 0.9), VzT(A.BrowUp, 0, 0.6),
                VzT(A.Sweat, 0, 0.8),
                VzT(A.LookK, 0, 0.5), VzT(A.LookY, 0, 0.5),
                VzT(A.LookX, 0, 0, 0.45, 0.2, 0.9, -0.1, 1.35, 0.15, 1.8, 0),
                VzT(A.NK, 0, 0.7), VzT(A.NX, 0, 0.15), VzT(A.NZ, 0, 0.08),
                VzT(A.NY, 0, 0.35, VzW(0.3375 / 3, 0.3375 / 3, 16, 0.15, 0.35)),
                VzT(A.FK, 0, 0.7), VzT(A.FX, 0, 0.15), VzT(A.FZ, 0, 0.08),
                VzT(A.FY, 0, 0.15, VzW(0.3375 / 3, 0.3375 / 3, 16, 0.35, 0.15)),
                VzT(A.Tremble, 0, 0.006));  // wide-eyed body quiver
        }

        /// <summary>
        /// Unlike the other lift loops, this one has a Grit, BrowKnit and Tears channel, and its NX
        /// and FX values are negative.
        /// </summary>
        static ActClip VzLiftCling()
        {
            // Squeeze sits at 0.9 except for one release. It drops to 0.2 between 1.4 and 1.8 with
            // OutQuad, then returns to 0.9 by 1.9 with InQuad. Because the value at 2.4 matches
            // the value at 0, the loop repeats without a jump. Every other track is a single value
            // held for the whole loop.
            return VzLoop("vale.lift.scared.cling", 2.4,
                VzT(A.Squeeze, 0, 0.9, 1.3, 0.9, 1.4, 0.2, ActEase.OutQuad, 1.8, 0.2, 1.9, 0.9, ActEase.InQuad, 2.4, 0.9),
                VzT(A.Lids, 0, 0.4), VzT(A.Pupil, 0, -0.45),
                VzT(A.Smile, 0, -0.55), VzT(A.Grit, 0, 0.7),
                VzT(A.Open, 0, 0.12), VzT(A.Wide, 0, 0.12), VzT(A.Wobble, 0, 0.3),
                VzT(A.BrowIn, 0, 0.9), VzT(A.BrowKnit, 0, 0.6), VzT(A.Sweat, 0, 0.6),
                VzT(A.Tears, 0, 0.2), VzT(A.Shake, 0, 0.3),
                VzT(A.Tremble, 0, 0.008),
                VzT(A.NK, 0, 0.85), VzT(A.NX, 0, -0.14), VzT(A.NY, 0, 0.08), VzT(A.NZ, 0, 0.14),
                VzT(A.FK, 0, 0.85), VzT(A.FX, 0, -0.14), VzT(A.FY, 0, 0.12), VzT(A.FZ, 0, 0.12),
                VzT(A.EarL, 0, 0.3), VzT(A.EarR, 0, 0.3),
                VzT(A.HeadPitch, 0, 0.1));
        }

        /// <summary>
        /// The loop length comes from the CF_SWING_T constant, which also marks the last key of
        /// each multi-key track. Each such track ends on the value it starts with.
        /// </summary>
        static ActClip VzLiftFrozen()
        {
            // Lids stays at 1 until 2, dips to -1 between 2.07 and 2.1, then returns to 1 by 2.25,
            // so these key times have to precede CF_SWING_T. Shake and Tremble peak together
            // around 1.2 to 1.25, with Shake at 0.7 and Tremble at 0.010. Both are back to their
            // base values by 1.5.
            return VzLoop("vale.lift.scared.frozen", CF_SWING_T,
                VzT(A.Lids, 0, 1, 2, 1, 2.07, -1, ActEase.InQuad, 2.1, -1, 2.25, 1, ActEase.OutQuad, CF_SWING_T, 1),
                VzT(A.Pupil, 0, -0.6),
                VzT(A.Shake, 0, 0.15, 1.1, 0.15, 1.2, 0.7, 1.5, 0.15, CF_SWING_T, 0.15),
                VzT(A.Smile, 0, -0.35),
                VzT(A.Wide, 0, -0.2), VzT(A.Wobble, 0, 0.2),
                VzT(A.BrowUp, 0, 0.8), VzT(A.BrowIn, 0, 0.6),
                VzT(A.Sweat, 0, 0.9),
                VzT(A.LookK, 0, 0.6), VzT(A.LookX, 0, 0), VzT(A.LookY, 0, 0.45),
                VzT(A.Sy, 0, 0.02), VzT(A.Sx, 0, -0.02),
                VzT(A.Tremble, 0, 0.002, 1.1, 0.002, 1.25, 0.010, 1.5, 0.002, CF_SWING_T, 0.002),
                VzT(A.NK, 0, 0.6), VzT(A.NX, 0, 0.25), VzT(A.NY, 0, 0.1), VzT(A.NZ, 0, 0.05),
                VzT(A.FK, 0, 0.6), VzT(A.FX, 0, 0.25), VzT(A.FY, 0, 0.1), VzT(A.FZ, 0, 0.05),
                VzT(A.EarPerk, 0, 0.5));
        }


        /// <summary>
        /// This is the only clip here that is passed through VzFade, with 0.06 and 0.18 as extra
        /// arguments after the VzOne clip.
        /// </summary>
        static ActClip VzSetOof()
        {
            // The "land" event at 0.10 lands on the same time as the Squeeze peak of 0.9, the Sy
            // drop to -0.10 and the Sx rise to 0.07. Sy then rebounds to 0.04 at 0.21 and settles
            // by 0.5. EarR repeats EarL's values 0.02 to 0.03 later at each key, so the ears do
            // not move in lockstep. Puff peaks at 0.08, just before the landing.
            return VzFade(VzOne("vale.setdown.oof", 1.4,
                VzEv("land", 0.10),
                VzT(A.Squeeze, 0, 0, 0.10, 0.9, ActEase.OutQuad, 0.35, 0.9, 0.55, 0, 1.4, 0),
                VzT(A.Lids, 0, 0, 0.55, 0, 0.80, 0.15, 1.4, 0),
                VzT(A.Smile, 0, 0.6, 0.15, 0.1, 0.45, 0.2, 0.85, 1.2, 1.4, 1.1),
                VzT(A.Open, 0, 0, 0.10, 0.28, 0.30, 0.20, 0.45, 0, 1.4, 0),
                VzT(A.Round, 0, 0, 0.10, 0.6, 0.35, 0.5, 0.5, 0, 1.4, 0),
                VzT(A.Puff, 0, 0, 0.08, 0.4, 0.22, 0, 1.4, 0),
                VzT(A.BrowIn, 0, 0, 0.1, 0.4, 0.45, 0.3, 0.75, 0, 1.4, 0),
                VzP(A.BrowUp, 0, 0, 0.65, 0, 0.8, 0.3, 1.05, 0, 1.4, 0),
                VzT(A.Sy, 0, 0, 0.10, -0.10, ActEase.OutQuad, 0.21, 0.04, 0.35, -0.02, 0.5, 0, 1.4, 0),
                VzT(A.Sx, 0, 0, 0.10, 0.07, 0.21, -0.02, 0.35, 0, 1.4, 0),
                VzT(A.EarL, 0, 0, 0.13, 0.4, 0.3, -0.15, 0.5, 0, 1.4, 0),
                VzT(A.EarR, 0, 0, 0.15, 0.4, 0.33, -0.15, 0.53, 0, 1.4, 0)),
                0.06, 0.18);
        }

        /// <summary>
        /// The "shake" event at 0.24 is where the HeadYaw alternation starts.
        /// </summary>
        static ActClip VzSetShake()
        {
            // HeadYaw swings ±0.10 every 0.12 from 0.24 to 0.60 and stops at 0.75. EarL and EarR
            // use opposite values at the same times, from 0.28 to 0.64, so the ears flap against
            // each other. Squeeze is held at 0.9 until 0.62 and released by 0.72, and the blink on
            // Lids comes right after, between 0.80 and 0.97.
            return VzOne("vale.setdown.shake", 1.5,
                VzEv("shake", 0.24),
                VzT(A.Squeeze, 0, 0, 0.2, 0.9, ActEase.OutQuad, 0.62, 0.9, 0.72, 0, 1.5, 0),
                VzT(A.Smile, 0, 0.8, 0.2, 0.3, 0.65, 0.3, 0.9, 1.3, 1.5, 1.1),
                VzT(A.Wobble, 0, 0, 0.2, 0.45, 0.65, 0.45, 0.8, 0, 1.5, 0),
                VzT(A.Lids, 0, 0, 0.72, 0, 0.80, -1, ActEase.InQuad, 0.83, -1, 0.97, 0, ActEase.OutQuad, 1.5, 0),
                VzT(A.Shine, 0, 0, 0.9, 0.5, 1.5, 0.2),
                VzT(A.Lower, 0, 0, 0.9, 0.15, 1.5, 0.05),
                VzT(A.EarL, 0, 0, 0.28, 0.3, 0.40, -0.25, 0.52, 0.25, 0.64, -0.15, 0.78, 0, 1.5, 0),
                VzT(A.EarR, 0, 0, 0.28, -0.25, 0.40, 0.3, 0.52, -0.15, 0.64, 0.25, 0.78, 0, 1.5, 0),
                VzT(A.HeadYaw, 0, 0, 0.24, 0.10, 0.36, -0.10, 0.48, 0.10, 0.60, -0.08, 0.75, 0, 1.5, 0),
                VzT(A.Up, 0, 0, 0.9, 0, 1.0, 0.03, ActEase.OutQuad, 1.12, 0, ActEase.InQuad, 1.5, 0));
        }

        /// <summary>
        /// The "dust" event at 0.5 is the first of the NX swings, which run at about 0.26
        /// intervals: 0.5, 0.76, 1.02 and 1.28.
        /// </summary>
        static ActClip VzSetDust()
        {
            // NX alternates between -0.2 and -0.06 from 0.5 to 1.28. NY changes at the same four
            // times. NK stays at 0.9 from 0.25 to 1.35 with OutQuad, covering every swing, and
            // drops to 0 by 1.6. LookK and Skew hold over that same span and release after 1.4.
            return VzOne("vale.setdown.dust", 2.0,
                VzEv("dust", 0.5),
                VzT(A.Smile, 0, 0.9, 0.3, 0.8, 1.4, 0.9, 1.7, 1.3, 2.0, 1.15),
                VzT(A.Skew, 0, 0, 0.3, 0.2, 1.4, 0.2, 1.7, 0, 2.0, 0),
                VzT(A.LookK, 0, 0, 0.2, 0.7, 1.4, 0.7, 1.6, 0.3, 2.0, 0),
                VzT(A.LookY, 0, 0.5), VzT(A.LookX, 0, -0.2),
                VzT(A.Lids, 0, 0, 0.2, -0.2, 1.4, -0.2, 1.55, 0, 2.0, 0),
                VzT(A.BrowKnit, 0, 0, 0.3, 0.2, 1.4, 0.2, 1.6, 0, 2.0, 0),
                VzP(A.BrowUp, 0, 0, 1.5, 0, 1.65, 0.3, 1.9, 0, 2.0, 0),
                VzT(A.NK, 0, 0, 0.25, 0.9, ActEase.OutQuad, 1.35, 0.9, 1.6, 0, 2.0, 0),
                VzT(A.NX, 0, -0.1, 0.35, -0.1, 0.50, -0.2, 0.62, -0.06, 0.76, -0.2, 0.88, -0.06, 1.02, -0.2, 1.14, -0.06, 1.28, -0.18, 1.6, -0.1, 2.0, 0),
                VzT(A.NY, 0, 0.12, 0.5, 0.08, 0.76, 0.14, 1.02, 0.06, 1.28, 0.12, 1.6, 0.10, 2.0, 0),
                VzT(A.NZ, 0, 0.12, 1.6, 0.12, 2.0, 0),
                VzT(A.HeadPitch, 0, 0, 0.25, 0.12, 1.35, 0.10, 1.6, -0.04, 1.78, 0.03, 2.0, 0),
                VzT(A.HeadRoll, 0, 0, 0.30, 0.06, 1.3, 0.06, 1.6, 0, 2.0, 0));
        }

        /// <summary>
        /// Closed is 1 here, while the praise clips use -1, even though Lids still goes to -1.
        /// </summary>
        static ActClip VzSetSettle()
        {
            // The "settle" event at 0.60 is the point where Lids reaches -1. Lids eases back to
            // -0.1 with OutQuad, not 0, so the clip ends with the lids slightly lowered. Roll
            // swings -3, 2 and -1 at half-second steps and is back to 0 by 2.0.
            return VzOne("vale.setdown.settle", 2.2,
                VzEv("settle", 0.60),
                VzT(A.Lids, 0, 0, 0.3, -0.3, 0.6, -1, ActEase.InQuad, 1.0, -1, 1.4, -0.25, ActEase.OutQuad, 2.2, -0.1),
                VzT(A.Closed, 0, 1),
                VzT(A.Smile, 0, 1, 0.6, 1.25, 2.2, 1.15),
                VzP(A.Blush, 0, 0, 0.6, 0.3, 1.6, 0.25, 2.2, 0),
                VzP(A.BrowUp, 0, 0, 0.5, 0.15, 1.3, 0, 2.2, 0),
                VzT(A.Cat, 0, 0, 0.7, 0.3, 1.6, 0.3, 2.2, 0),
                VzT(A.Sy, 0, 0, 0.4, -0.03, 0.8, 0.010, 1.3, -0.020, 1.8, 0, 2.2, 0),
                VzT(A.Roll, 0, 0, 0.5, -3, 1.0, 2, 1.5, -1, 2.0, 0, 2.2, 0),
                VzT(A.Crouch, 0, 0, 0.5, 0.03, 1.8, 0.02, 2.2, 0),
                VzT(A.TailWag, 0, 0, 0.5, 0.8, 1.8, 0.6, 2.2, 0),
                VzT(A.TailRate, 0, 0, 0.5, 0.5, 1.8, 0.5, 2.2, 0));
        }

        /// <summary>
        /// Sy rises to 0.015 at 0.45 and 1.35 and returns to 0 at 0.9 and 1.8, giving two bounces
        /// per 1.8 loop.
        /// </summary>
        static ActClip VzOfferEager()
        {
            // Open steps between 0.15 and 0.25 every 0.3, and its keys at 1.2 and 1.8 are both
            // 0.15. Smile starts and ends at 1.2 and peaks at 0.9 with InOutSine, so every moving
            // track matches its start value at the loop end.
            return VzLoop("vale.offer.eager", 1.8,
                VzT(A.Lids, 0, 0.45), VzT(A.Pupil, 0, 0.55),
                VzT(A.Shine, 0, 1.0),
                VzT(A.Smile, 0, 1.2, 0.9, 1.35, ActEase.InOutSine, 1.8, 1.2, ActEase.InOutSine),
                VzT(A.Open, 0, 0.15, 0.3, 0.25, 0.6, 0.15, 0.9, 0.25, 1.2, 0.15, 1.8, 0.15),
                VzT(A.BrowUp, 0, 0.45), VzT(A.BrowIn, 0, 0.15), VzT(A.Lean, 0, 0.05),
                VzT(A.EarPerk, 0, 0.4),
                VzT(A.TailWag, 0, 2.2), VzT(A.TailRate, 0, 4.5),
                VzT(A.Sy, 0, 0, 0.45, 0.015, ActEase.InOutSine, 0.9, 0, ActEase.InOutSine, 1.35, 0.015, ActEase.InOutSine, 1.8, 0, ActEase.InOutSine));
        }
    }
}
