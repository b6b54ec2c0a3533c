/*
 * Builds the play-reaction clips for the partial Library class: stand-ups, swats, wrestle holds,
 * flops and tumbles. Each factory lists keyed tracks through VzT and merges them with helper-made
 * paw and face tracks through AX.Tr and AX.Join. It then wraps the result in VzOne, with a length
 * and named events, or in VzLoop, with a period. That clip goes to PlMo together with one or two
 * extra curves built by O. PlSwipe is the one track builder defined here and is shared by the bat
 * and flurry swats; the methods keep no fields of their own.
 */
using UnityEngine;

namespace Buddies.Body.Kit
{
    /// <summary>
    /// Built-in play clips: getting up, playing-reaction gestures (swat,
    /// wrestle, flop, roll) with named stage events. Curved gestures are
    /// authored as named tracks; the wrestle holds are loops.
    /// </summary>
    public static partial class Library
    {
        /// <summary>Rear-back stretch — the wake/greet beat: lean back, chest up, lift, then a
        /// straight line back to rest.</summary>
        static ActClip PlStandRear()
        {
            // Every VzT list ends on a time of 1.9, the length given to VzOne. The "rear" event at
            // 0.4 sits on the key where Pitch reaches -16 and ChestUp, Sy and Up peak. A change of
            // length needs those last keys moved with it to keep that match.
            return PlMo(VzOne("play.standup.rear", 1.9, VzEv("rear", 0.4),
                AX.Join(
                    AX.Tr(VzT(A.Pitch, 0, 0, 0.4, -16, ActEase.OutQuad, 1.5, -14, 1.75, 0, 1.9, 0),
                          VzT(A.ChestUp, 0, 0, 0.4, 0.16, 1.5, 0.14, 1.75, 0, 1.9, 0),
                          VzT(A.Sy, 0, 0, 0.4, 0.05, 1.5, 0.04, 1.75, 0, 1.9, 0),
                          VzT(A.Up, 0, 0, 0.4, 0.06, 1.5, 0.05, 1.75, 0, 1.9, 0),
                          VzT(A.HeadPitch, 0, 0, 0.4, -0.1, 1.5, -0.08, 1.75, 0, 1.9, 0),
                          VzT(A.EarPerk, 0, 0, 0.35, 0.9, 1.6, 0.7, 1.9, 0),
                          VzT(A.TailWag, 0, 0, 0.3, 1.5, 1.6, 1.5, 1.9, 0),
                          VzT(A.TailRate, 0, 0, 0.3, 5, 1.6, 5, 1.9, 0)),
                    PlGrin(1.9, 0.25),
                    PlPaws(1.9, 0.45, 1.45, 1, 0.02, 0.36, 0.22))),
                O(0, 0, 0.4, 0.1, 1.5, 0.1, 1.9, 0));
        }

        /// <summary>Rear-back stretch as a showoff: the rear lifts first, then Roll tips the body to
        /// one side and back while both forepaws are held up and waved over the hold.</summary>
        static ActClip PlStandBox()
        {
            // Follows PlStandRear's body keys over 2.2 s, holding the pose until 1.7 instead of
            // 1.5, with the paws keyed here instead of through PlPaws. Roll stays 0 outside its
            // VzW segment between the 0.75 and 1.8 keys. The NZ and FZ VzW calls differ by a 0.1 s
            // later start and swapped end values (0.46, 0.22 against 0.22, 0.46).
            return PlMo(VzOne("play.standup.box", 2.2, VzEv("rear", 0.4),
                AX.Join(
                    AX.Tr(VzT(A.Pitch, 0, 0, 0.4, -16, ActEase.OutQuad, 1.7, -14, 1.95, 0, 2.2, 0),
                          VzT(A.ChestUp, 0, 0, 0.4, 0.16, 1.7, 0.14, 1.95, 0, 2.2, 0),
                          VzT(A.Sy, 0, 0, 0.4, 0.05, 1.7, 0.04, 1.95, 0, 2.2, 0),
                          VzT(A.Up, 0, 0, 0.4, 0.05, 1.7, 0.05, 1.95, 0, 2.2, 0),
                          VzT(A.Roll, 0, 0, 0.75, 0, VzW(0.8, 0.2, 5, 3, -3), 1.8, 0, 2.2, 0),
                          VzT(A.EarPerk, 0, 0, 0.35, 0.8, 1.8, 0.6, 2.2, 0),
                          VzT(A.TailWag, 0, 0, 0.3, 1.8, 1.8, 1.8, 2.2, 0),
                          VzT(A.TailRate, 0, 0, 0.3, 6, 1.8, 6, 2.2, 0),
                          VzT(A.NK, 0, 0, 0.45, 1, 1.7, 1, 2, 0, 2.2, 0),
                          VzT(A.NX, 0, 0.02, 2, 0.02, 2.2, 0),
                          VzT(A.NY, 0, 0.36, 2, 0.36, 2.2, 0),
                          VzT(A.NZ, 0, 0.22, 0.7, 0.22, VzW(0.75, 0.2, 5, 0.46, 0.22), 2, 0.22, 2.2, 0),
                          VzT(A.FK, 0, 0, 0.45, 1, 1.7, 1, 2, 0, 2.2, 0),
                          VzT(A.FX, 0, 0.02, 2, 0.02, 2.2, 0),
                          VzT(A.FY, 0, 0.36, 2, 0.36, 2.2, 0),
                          VzT(A.FZ, 0, 0.22, 0.7, 0.22, VzW(0.85, 0.2, 5, 0.22, 0.46), 2, 0.22, 2.2, 0)),
                    PlCheeky(2.2))),
                O(0, 0, 0.4, 0.1, 1.8, 0.1, 2.2, 0));
        }

        /// <summary>Hug: a rear stretch (body lifts, chest up), then a lean forward with the forepaws
        /// held out, a happy grin, raised brows and catch-lights, and the lids closing slowly into a
        /// delighted squint with a blush.</summary>
        static ActClip PlStandHug()
        {
            // B keeps 0.05 until 0.85, then climbs to 0.26 by 1.1, the same window in which Pitch
            // swings from -16 to 8 and Lean reaches 0.1, so the forward lean and this curve change
            // together.
            var B = O(0, 0, 0.35, 0.05, 0.85, 0.05, 1.1, 0.26, ActEase.OutQuad, 1.5, 0.26, 1.9, 0);
            // Unlike Pitch, ChestUp, Up and Lean, which begin and end at 0, the face tracks start
            // non-zero, and Smile ends where it started at 1.2. Lids start closing at 0.9 and
            // reach -1 at 1.15, just after the lean peaks at 1.1, and reopen to 0.1 only in the
            // last 0.25 s.
            return PlMo(VzOne("play.standup.hug", 1.9, VzEv("rear", 0.4),
                AX.Join(AX.Tr(
                    VzT(A.Pitch, 0, 0, 0.35, -16, ActEase.OutQuad, 0.85, -16, 1.1, 8, 1.5, 6, 1.9, 0),
                    VzT(A.ChestUp, 0, 0, 0.35, 0.15, 0.85, 0.15, 1.2, 0, 1.9, 0),
                    VzT(A.Up, 0, 0, 0.35, 0.05, 0.85, 0.05, 1.1, 0, 1.9, 0),
                    VzT(A.Lean, 0, 0, 0.85, 0, 1.1, 0.1, 1.6, 0.06, 1.9, 0),
                    VzT(A.EarPerk, 0, 0, 0.3, 0.8, 1.5, 0.6, 1.9, 0),
                    VzT(A.TailWag, 0, 0, 0.3, 1.6, 1.6, 1.6, 1.9, 0),
                    VzT(A.TailRate, 0, 0, 0.3, 5, 1.6, 5, 1.9, 0),
                    // the reach — forepaws held out, drawn inward from 0.85 s
                    VzT(A.NK, 0, 0, 0.4, 1, 1.5, 1, 1.75, 0, 1.9, 0),
                    VzT(A.NX, 0, 0.3, 0.85, 0.3, 1.1, -0.12, 1.75, -0.12, 1.9, 0),
                    VzT(A.NY, 0, 0.3, 1.75, 0.3, 1.9, 0),
                    VzT(A.NZ, 0, 0.22, 0.85, 0.22, 1.1, 0.34, 1.75, 0.34, 1.9, 0),
                    VzT(A.FK, 0, 0, 0.4, 1, 1.5, 1, 1.75, 0, 1.9, 0),
                    VzT(A.FX, 0, 0.3, 0.85, 0.3, 1.1, -0.12, 1.75, -0.12, 1.9, 0),
                    VzT(A.FY, 0, 0.3, 1.75, 0.3, 1.9, 0),
                    VzT(A.FZ, 0, 0.22, 0.85, 0.22, 1.1, 0.34, 1.75, 0.34, 1.9, 0),
                    // the gift in your arms: happy grin, no tongue, a slow delighted squint
                    VzT(A.Smile, 0, 1.2, 1.1, 1.55, 1.9, 1.2),
                    VzT(A.Lids, 0, 0.2, 0.9, 0.2, 1.15, -1, ActEase.InQuad, 1.65, -1, 1.9, 0.1),
                    VzT(A.Closed, 0, -1, 1.9, -1),
                    VzT(A.Open, 0, 0.2, 1.9, 0.2),
                    VzT(A.BrowUp, 0, 0.25, 1.9, 0.25),
                    VzT(A.Shine, 0, 0.5, 1.9, 0.5),
                    VzP(A.Blush, 0, 0, 1.1, 0.5, 1.7, 0.5, 1.9, 0)))),
                B);
        }

        /// <summary>
        /// Builds one paw swipe as four tracks: lead picks the N axes, otherwise the F axes. K
        /// rises to 1 at t0 + 0.1, holds to t0 + 0.45 and is back to 0 by t0 + 0.58. X swings from
        /// 0.2 to -0.18 and Z from -0.08 to 0.42 in the same stretch, and every track reaches 0 at
        /// total. With lead true, t0 0.1 and total 1.1 (PlSwatBat), NK is keyed at 0, 0.1, 0.2,
        /// 0.55, 0.68 and 1.1.
        /// </summary>
        static ActTrack[] PlSwipe(bool lead, double t0, double total)
        {
            A kind = lead ? A.NK : A.FK, meds = lead ? A.NX : A.FX;
            A upDn = lead ? A.NY : A.FY, iO = lead ? A.NZ : A.FZ;
            // Key times stay in rising order only while total is above t0 + 0.58; PlSwatFlurry's
            // second call (t0 0.5, total 1.5) gives 1.08. X, Y and Z hold their opening values
            // until t0 + 0.1 and K stays 0 until t0, so nothing moves before the swipe.
            return new[]
            {
                VzT(kind, 0, 0, t0, 0, t0 + 0.1, 1, t0 + 0.45, 1, t0 + 0.58, 0, total, 0),
                VzT(meds, 0, 0.2, t0 + 0.1, 0.2, t0 + 0.28, -0.18, ActEase.OutQuad, t0 + 0.5, -0.05, total, 0),
                VzT(upDn, 0, 0.22, t0 + 0.1, 0.22, t0 + 0.3, 0.1, total, 0),
                VzT(iO, 0, -0.08, t0 + 0.1, -0.08, t0 + 0.26, 0.42, ActEase.OutQuad, t0 + 0.5, 0.3, total, 0)
            };
        }

        /// <summary>
        /// One-paw bat over 1.1 s: a small -4 Pitch wind-up at 0.2, then the strike carried by
        /// PlSwipe on the N paw.
        /// </summary>
        static ActClip PlSwatBat()
        {
            // The "swat" event at 0.36 lands on the Pitch peak of 8 and on PlSwipe's strike keys
            // for t0 0.1: Z reaches 0.42 at 0.36 and X reaches -0.18 at 0.38.
            ActEvent[] E = VzEv("swat", 0.36);
            // B is 0 until 0.2, reaches 0.12 at 0.38 just after the strike, holds to 0.7 and
            // returns to 0 at 1.1, the clip length.
            var B = O(0, 0, 0.2, 0, 0.38, 0.12, ActEase.OutQuad, 0.7, 0.12, 1.1, 0);
            return PlMo(VzOne("play.swat.bat", 1.1, E,
                AX.Join(
                    AX.Tr(VzT(A.Pitch, 0, 0, 0.2, -4, 0.36, 8, ActEase.OutQuad, 0.6, 4, 1, 0, 1.1, 0),
                          VzT(A.HeadTilt, 0, 0, 0.2, 0.15, 0.8, 0.12, 1.1, 0),
                          VzT(A.Up, 0, 0, 0.3, 0, 0.4, 0.04, 0.55, 0, 1.1, 0),
                          VzT(A.TailWag, 0, 0, 0.2, 2, 0.9, 1.5, 1.1, 0),
                          VzT(A.TailRate, 0, 0, 0.2, 6, 0.9, 6, 1.1, 0),
                          VzT(A.Open, 0, 0, 0.3, 0.18, 0.7, 0.1, 1.1, 0)),
                    PlCheeky(1.1),
                    PlSwipe(true, 0.1, 1.1))),
                B);
        }

        /// <summary>
        /// Two-paw flurry over 1.5 s: the N paw swipes from t0 0.1 and the F paw from 0.5. The body
        /// marks both strikes, with Pitch peaking at 8 at 0.3 and 0.62, Roll tipping to 4 and then
        /// -4 at those times, and Up bumping 0.03 at 0.38 and 0.62.
        /// </summary>
        static ActClip PlSwatFlurry()
        {
            // Only the first strike carries an event; the F swipe's strike keys near 0.76 to 0.78
            // have none.
            ActEvent[] E = VzEv("swat", 0.3);
            // B holds 0.1 from 0.32 to 1.1, across both swipes; the repeated 0.1 keys at 0.55 and
            // 0.66 leave the value unchanged.
            var B = O(0, 0, 0.2, 0, 0.32, 0.1, 0.55, 0.1, 0.66, 0.1, 1.1, 0, 1.5, 0);
            return PlMo(VzOne("play.swat.flurry", 1.5, E,
                AX.Join(
                    AX.Tr(VzT(A.Pitch, 0, 0, 0.15, -3, 0.3, 8, 0.5, 3, 0.62, 8, 0.85, 3, 1.2, 0, 1.5, 0),
                          VzT(A.HeadTilt, 0, 0, 0.15, 0.12, 0.55, -0.12, 1, 0.08, 1.5, 0),
                          VzT(A.Roll, 0, 0, 0.3, 4, 0.62, -4, 1, 0, 1.5, 0),
                          VzT(A.Up, 0, 0, 0.3, 0, 0.38, 0.03, 0.5, 0, 0.62, 0.03, 0.75, 0, 1.5, 0),
                          VzT(A.TailWag, 0, 0, 0.2, 2.2, 1.2, 1.8, 1.5, 0),
                          VzT(A.TailRate, 0, 0, 0.2, 7, 1.2, 7, 1.5, 0),
                          VzT(A.Open, 0, 0, 0.3, 0.2, 1.1, 0.1, 1.5, 0)),
                    PlCheeky(1.5),
                    PlSwipe(true, 0.1, 1.5),
                    PlSwipe(false, 0.5, 1.5))),
                B);
        }

        /// <summary>
        /// Single tap keyed inline on the N paw axes instead of through PlSwipe: NK rises to 1 by
        /// 0.15 and holds to 0.8, and NX stays 0. The tap itself is NY dropping from 0.45 to 0.2
        /// while NZ pushes from 0.12 to 0.4, both at 0.4.
        /// </summary>
        static ActClip PlSwatTap()
        {
            // The "swat" event at 0.4 sits on those NY and NZ keys and on the Pitch peak of 6.
            ActEvent[] E = VzEv("swat", 0.4);
            // B is 0 until 0.3, reaches 0.1 at 0.42 just after the event, and holds until 0.8,
            // when NK starts to drop.
            var B = O(0, 0, 0.3, 0, 0.42, 0.1, 0.8, 0.1, 1.2, 0);
            return PlMo(VzOne("play.swat.tap", 1.2, E,
                AX.Join(
                    AX.Tr(VzT(A.Pitch, 0, 0, 0.3, -3, 0.4, 6, ActEase.OutQuad, 0.8, 2, 1.2, 0),
                          VzT(A.HeadTilt, 0, 0, 0.3, 0.18, 1, 0.14, 1.2, 0),
                          VzT(A.Up, 0, 0, 0.15, 0.03, 0.4, 0.03, 0.6, 0, 1.2, 0),
                          VzT(A.EarPerk, 0, 0, 0.2, 0.6, 1, 0.4, 1.2, 0),
                          VzT(A.TailWag, 0, 0, 0.2, 2, 1, 1.5, 1.2, 0),
                          VzT(A.TailRate, 0, 0, 0.2, 6, 1, 6, 1.2, 0),
                          VzT(A.NK, 0, 0, 0.15, 1, 0.8, 1, 0.98, 0, 1.2, 0),
                          VzT(A.NX, 0, 0, 1.2, 0),
                          VzT(A.NY, 0, 0.45, 0.15, 0.45, 0.4, 0.2, ActEase.InQuad, 0.52, 0.25, 0.64, 0.15, 1.2, 0),
                          VzT(A.NZ, 0, 0.12, 0.15, 0.12, 0.4, 0.4, ActEase.OutQuad, 0.64, 0.38, 1.2, 0)),
                    PlCheeky(1.2))),
                B);
        }

        /// <summary>Hold-Rock stance: a rolling, wide-legged wrestling pose as a 1.3 s loop. The body
        /// rocks side to side with a small bob, the head rolls and turns, both forepaws are held out
        /// and swing in opposition, and the mouth opens twice per loop over a small tongue and lowered
        /// jaw; lids relaxed open, brows lifted.</summary>
        static ActClip PlWrestleRock()
        {
            // The quarter points of the 1.3 s period (0.325, 0.65, 0.975) carry the motion: Roll
            // reaches 5 and -5 on the first and third, and Up bobs 0.025 on both. Each track ends
            // on the value it starts with, so the loop seam has no jump. NX with FX and NZ with FZ
            // are keyed as mirror pairs.
            var L = VzLoop("play.wrestle.rock", 1.3, new[] {
                VzT(A.Roll, 0, 0, 0.325, 5, 0.65, 0, 0.975, -5, 1.3, 0),
                VzT(A.Pitch, 0, 5, 0.65, 9, 1.3, 5),
                VzT(A.Up, 0, 0, 0.325, 0.025, 0.65, 0, 0.975, 0.025, 1.3, 0),
                VzT(A.HeadRoll, 0, -0.1, 0.65, 0.12, 1.3, -0.1),
                VzT(A.HeadYaw, 0, 0, 0.4, 0.12, 0.9, -0.12, 1.3, 0),
                VzT(A.Crouch, 0, 0.08, 1.3, 0.08),
                VzT(A.NK, 0, 0.5, 1.3, 0.5),
                VzT(A.NX, 0, -0.04, 0.65, 0.04, 1.3, -0.04),
                VzT(A.NY, 0, 0.1, 1.3, 0.1),
                VzT(A.NZ, 0, 0.24, 0.65, 0.3, 1.3, 0.24),
                VzT(A.FK, 0, 0.5, 1.3, 0.5),
                VzT(A.FX, 0, 0.04, 0.65, -0.04, 1.3, 0.04),
                VzT(A.FY, 0, 0.1, 1.3, 0.1),
                VzT(A.FZ, 0, 0.3, 0.65, 0.24, 1.3, 0.3),
                VzT(A.TailWag, 0, 1.6, 1.3, 1.6),
                VzT(A.TailRate, 0, 5, 1.3, 5),
                VzT(A.EarPerk, 0, 0.3, 1.3, 0.3),
                VzT(A.Smile, 0, 1.3, 1.3, 1.3),
                VzT(A.Open, 0, 0.12, 0.325, 0.28, 0.65, 0.12, 0.975, 0.28, 1.3, 0.12),
                VzT(A.Tongue, 0, 0.2, 1.3, 0.2),
                VzT(A.Lower, 0, 0.3, 1.3, 0.3),
                VzT(A.Lids, 0, -0.25, 1.3, -0.25),
                VzT(A.BrowUp, 0, 0.25, 1.3, 0.25),
                VzT(A.Shine, 0, 0.4, 1.3, 0.4) });
            // The first O curve rises to 0.04 on both Roll extremes and never goes negative. The
            // second follows Roll's sign: 0.03 at 0.325, where Roll is 5, and -0.03 at 0.975,
            // where Roll is -5. Both use the loop's period and quarter keys.
            return PlMo(L, O(0, 0, 0.325, 0.04, 0.65, 0, 0.975, 0.04, 1.3, 0),
                        O(0, 0, 0.325, 0.03, 0.65, 0, 0.975, -0.03, 1.3, 0));
        }

        /// <summary>Tussle hold — faster and rowdier wrestling as a 1 s loop: a wider roll, a squash
        /// beat, forepaws held out and swinging in opposition, ears relaxed, the mouth opening on the
        /// peaks with tongue and teeth showing; lids relaxed open.</summary>
        static ActClip PlWrestleTussle()
        {
            // Same layout as PlWrestleRock at a 1 s period, so the quarter keys fall on 0.25, 0.5
            // and 0.75. Roll swings to 8 and -8, and Sy dips to -0.03 on each Roll extreme and
            // rises to 0.02 at 0.5. The paw pairs swing in opposite order and wider (NX -0.08 to
            // 0.04). Every track again ends on its starting value.
            var L = VzLoop("play.wrestle.tussle", 1, new[] {
                VzT(A.Roll, 0, 0, 0.25, 8, 0.5, 0, 0.75, -8, 1, 0),
                VzT(A.Pitch, 0, 6, 0.5, 11, 1, 6),
                VzT(A.Up, 0, 0, 0.25, 0.03, 0.5, 0, 0.75, 0.03, 1, 0),
                VzT(A.Sy, 0, 0, 0.25, -0.03, 0.5, 0.02, 0.75, -0.03, 1, 0),
                VzT(A.HeadRoll, 0, -0.15, 0.5, 0.15, 1, -0.15),
                VzT(A.Crouch, 0, 0.1, 1, 0.1),
                VzT(A.NK, 0, 0.6, 1, 0.6),
                VzT(A.NX, 0, -0.08, 0.5, 0.04, 1, -0.08),
                VzT(A.NY, 0, 0.12, 1, 0.12),
                VzT(A.NZ, 0, 0.3, 0.5, 0.4, 1, 0.3),
                VzT(A.FK, 0, 0.6, 1, 0.6),
                VzT(A.FX, 0, 0.04, 0.5, -0.08, 1, 0.04),
                VzT(A.FY, 0, 0.12, 1, 0.12),
                VzT(A.FZ, 0, 0.4, 0.5, 0.3, 1, 0.4),
                VzT(A.TailWag, 0, 2, 1, 2),
                VzT(A.TailRate, 0, 7, 1, 7),
                VzT(A.EarDroop, 0, 0.2, 1, 0.2),
                VzT(A.Smile, 0, 1.35, 1, 1.35),
                VzT(A.Open, 0, 0.2, 0.25, 0.3, 0.5, 0.2, 0.75, 0.3, 1, 0.2),
                VzT(A.Tongue, 0, 0.25, 1, 0.25),
                VzT(A.Teeth, 0, 0.3, 1, 0.3),
                VzT(A.Lids, 0, -0.3, 1, -0.3),
                VzT(A.BrowUp, 0, 0.2, 1, 0.2),
                VzT(A.Shine, 0, 0.4, 1, 0.4) });
            // Same pattern as the rock's extra curves, larger: the first peaks at 0.05 on both
            // Roll extremes, and the second takes Roll's sign, 0.05 at 0.25 and -0.05 at 0.75.
            return PlMo(L, O(0, 0, 0.25, 0.05, 0.5, 0, 0.75, 0.05, 1, 0),
                        O(0, 0, 0.25, 0.05, 0.5, 0, 0.75, -0.05, 1, 0));
        }

        /// <summary>
        /// Sideways swoon over 2.4 s: Roll drops to 52 by 0.5, bounces back to 46 at 0.6 and
        /// settles at 50 at 0.68. It holds there until 1.9 and is level again by 2.2.
        /// </summary>
        static ActClip PlFlopSwoon()
        {
            // The gasp at 0.1 coincides with Open reaching 0.35 and Round 0.45 on that key.
            ActEvent[] E = VzEv("gasp", 0.1);
            // B reaches 0.18 at 0.5 with the fall, holds until 1.9, and returns to 0 at 2.3, just
            // before the clip's 2.4 end.
            var B = O(0, 0, 0.5, 0.18, 1.9, 0.18, 2.3, 0, 2.4, 0);
            // The landing shows as Sy squashing to -0.1 at 0.56, just after Roll reaches 52. Lids
            // close to -1 by 0.45, and Wink rises to 0.9 at 1.45 as the lids reopen at 1.4. B goes
            // in PlMo's third argument with null in the second, the reverse of the Pitch-based
            // PlFlopLimp.
            return PlMo(VzOne("play.flop.swoon", 2.4, E,
                AX.Join(AX.Tr(
                    VzT(A.Roll, 0, 0, 0.2, 0, 0.5, 52, ActEase.InQuad, 0.6, 46, 0.68, 50, 1.9, 50, 2.2, 0,
                        ActEase.OutQuad, 2.4, 0),
                    VzT(A.Pitch, 0, 0, 0.2, -4, 0.55, -34, ActEase.InQuad, 0.66, -30, 1.9, -30, 2.2, 0, 2.4, 0),
                    VzT(A.Up, 0, 0, 0.15, 0.06, ActEase.OutQuad, 0.5, 0, ActEase.InQuad, 2, 0, 2.25, 0.12,
                        ActEase.OutQuad, 2.4, 0, ActEase.InQuad),
                    VzT(A.Sy, 0, 0, 0.5, 0, 0.56, -0.1, 0.7, 0, 2.4, 0),
                    VzT(A.HeadRoll, 0, 0, 0.55, -0.3, 1.9, -0.3, 2.2, 0, 2.4, 0),
                    VzT(A.TailWag, 0, 0, 1.9, 0, 2.15, 2, 2.4, 0),
                    VzT(A.TailRate, 0, 0, 1.9, 0, 2.15, 6, 2.4, 0),
                    VzT(A.NK, 0, 0, 0.7, 1, 1.9, 1, 2.1, 0, 2.4, 0),
                    VzT(A.NH, 0, 0, 0.7, 1, 1.9, 1, 2.1, 0, 2.4, 0),
                    VzT(A.NY, 0, 0.08, 2.1, 0.08, 2.4, 0),
                    VzT(A.NZ, 0, 0.06, 2.1, 0.06, 2.4, 0),
                    VzT(A.FK, 0, 0, 0.5, 0.6, 1.9, 0.6, 2.1, 0, 2.4, 0),
                    VzT(A.FX, 0, 0.35, 2.1, 0.35, 2.4, 0),
                    VzT(A.FY, 0, -0.15, 2.1, -0.15, 2.4, 0),
                    VzT(A.Smile, 0, 0.9, 0.2, 0.7, 0.5, 1.2, 1.4, 1.25, 2.2, 1.3, 2.4, 1.1),
                    VzT(A.Lids, 0, 0, 0.12, 0.8, ActEase.OutQuad, 0.3, 0.4, 0.45, -1, ActEase.InQuad,
                        1.35, -1, 1.4, -0.05, ActEase.OutQuad, 2.2, 0.1, 2.4, 0.1),
                    VzT(A.Closed, 0, -1, 2.4, -1),
                    VzP(A.Blush, 0, 0, 0.7, 0.5, 1.9, 0.5, 2.4, 0),
                    VzT(A.Tongue, 0, 0, 0.6, 0.7, 1.4, 0.7, 1.9, 0, 2.4, 0),
                    VzT(A.Open, 0, 0, 0.1, 0.35, 0.3, 0.3, 0.5, 0.1, 1.4, 0.1, 1.9, 0, 2.4, 0),
                    VzT(A.Round, 0, 0, 0.1, 0.45, 0.3, 0.3, 0.5, 0, 2.4, 0),
                    VzT(A.BrowUp, 0, 0, 0.12, 0.9, 0.45, 0.4, 1.4, 0.3, 2, 0.1, 2.4, 0),
                    VzT(A.BrowIn, 0, 0, 0.5, 0.5, 1.4, 0.5, 2, 0, 2.4, 0),
                    VzT(A.Wink, 0, 0, 1.38, 0, 1.45, 0.9, 1.95, 0.9, 2.1, 0, 2.4, 0)))),
                null, B);
        }

        /// <summary>
        /// Forward flop over 2.2 s with the swoon's bounce shape moved onto Pitch: -62 at 0.5, back
        /// to -56 at 0.58, then -60 at 0.66. Pitch holds until 1.5 and is level by 1.8, with a
        /// smaller Roll of 20 that settles at 16.
        /// </summary>
        static ActClip PlFlopLimp()
        {
            ActEvent[] E = VzEv("gasp", 0.1);
            // B rises to 0.2 at 0.5 and holds until 1.5, matching the Pitch hold, then returns to
            // 0 by 1.9.
            var B = O(0, 0, 0.5, 0.2, 1.5, 0.2, 1.9, 0, 2.2, 0);
            // From 1.0 to 1.2 s, NZ and FZ alternate between 0.4 and 0.48 in opposite order during
            // the hold. Wink starts at 1.3 as Lids reopen at 1.35. B goes first and null second in
            // PlMo, the reverse of the Roll-based swoon.
            return PlMo(VzOne("play.flop.limp", 2.2, E,
                AX.Join(AX.Tr(
                    VzT(A.Pitch, 0, 0, 0.2, -6, 0.5, -62, ActEase.InQuad, 0.58, -56, 0.66, -60, 1.5, -60, 1.8, 0,
                        2.2, 0),
                    VzT(A.Roll, 0, 0, 0.5, 20, 0.66, 16, 1.5, 16, 1.8, 0, 2.2, 0),
                    VzT(A.Up, 0, 0, 0.15, 0.05, 0.5, 0.05, 1.7, 0.05, 1.95, 0.1, ActEase.OutQuad, 2.2, 0,
                        ActEase.InQuad),
                    VzT(A.Sy, 0, 0, 0.46, 0.02, 0.52, -0.09, 0.68, 0, 2.2, 0),
                    VzT(A.HeadPitch, 0, 0, 0.55, -0.2, 1.5, -0.2, 1.8, 0, 2.2, 0),
                    VzT(A.NK, 0, 0, 0.6, 1, 1.4, 1, 1.7, 0, 2.2, 0),
                    VzT(A.NX, 0, 0.06, 1.7, 0.06, 2.2, 0),
                    VzT(A.NY, 0, 0.12, 1.7, 0.12, 2.2, 0),
                    VzT(A.NZ, 0, 0.44, 0.6, 0.44, 1, 0.4, 1.1, 0.48, 1.2, 0.4, 1.7, 0.44, 2.2, 0),
                    VzT(A.FK, 0, 0, 0.6, 1, 1.4, 1, 1.7, 0, 2.2, 0),
                    VzT(A.FX, 0, 0.06, 1.7, 0.06, 2.2, 0),
                    VzT(A.FY, 0, 0.12, 1.7, 0.12, 2.2, 0),
                    VzT(A.FZ, 0, 0.44, 0.6, 0.44, 1, 0.48, 1.1, 0.4, 1.2, 0.48, 1.7, 0.44, 2.2, 0),
                    VzT(A.Smile, 0, 0.9, 0.5, 1.2, 1.4, 1.25, 2.2, 1.2),
                    VzT(A.Lids, 0, 0, 0.12, 0.7, 0.4, -1, ActEase.InQuad, 1.3, -1, 1.35, -0.05,
                        ActEase.OutQuad, 2, 0.1, 2.2, 0.1),
                    VzT(A.Closed, 0, -1, 2.2, -1),
                    VzP(A.Blush, 0, 0, 0.7, 0.5, 1.7, 0.5, 2.2, 0),
                    VzT(A.Tongue, 0, 0, 0.6, 0.8, 1.4, 0.8, 1.8, 0, 2.2, 0),
                    VzT(A.Open, 0, 0, 0.1, 0.35, 0.3, 0.25, 0.5, 0.15, 1.4, 0.15, 1.8, 0, 2.2, 0),
                    VzT(A.BrowUp, 0, 0, 0.12, 0.8, 0.45, 0.3, 1.4, 0.3, 2, 0.1, 2.2, 0),
                    VzT(A.Wink, 0, 0, 1.3, 0, 1.38, 0.9, 1.8, 0.9, 2, 0, 2.2, 0)))),
                B, null);
        }

        /// <summary>
        /// Full sideways roll: after a -12 wind-up at 0.12, Roll climbs 45 degrees every 0.08 s,
        /// from 0 at 0.17 to 360 at 0.81. The ActEase.Step key at 0.82 sets it back to 0, the same
        /// orientation, before a 9, -4, 0 settle ending at 1.1.
        /// </summary>
        static ActClip PlRollBarrel()
        {
            // The "whee" event at 0.25 falls on the first 45-degree key of the turn.
            ActEvent[] E = VzEv("whee", 0.25);
            // B climbs from 0 at 0.17 to 0.45 at 0.81, over exactly the turn, and holds until 1.4.
            // It goes in PlMo's third argument, as in the Roll-based swoon.
            var B = O(0, 0, 0.17, 0, 0.81, 0.45, ActEase.OutQuad, 1.4, 0.45, 2.2, 0);
            // Over the turn, Up follows 0.45 × (1 − cos Roll): 0.45 × 0.293 ≈ 0.132 at 45 degrees,
            // 0.45 at 90 and 0.9 at 180. Changing the Roll keys means recomputing these values.
            // After 0.81, Up adds two small bounces of 0.07 and 0.025.
            return PlMo(VzOne("play.tumble.barrel", 2.2, E,
                AX.Join(AX.Tr(
                    VzT(A.Roll, 0, 0, 0.12, -12, ActEase.OutQuad, 0.17, 0, 0.25, 45, 0.33, 90, 0.41, 135, 0.49, 180,
                        0.57, 225, 0.65, 270, 0.73, 315, 0.81, 360,
                        0.82, 0, ActEase.Step,
                        0.9, 9, ActEase.OutQuad, 1, -4, 1.1, 0, 2.2, 0),
                    VzT(A.Up, 0, 0, 0.17, 0, 0.25, 0.132, 0.33, 0.45, 0.41, 0.768, 0.49, 0.9, 0.57, 0.768, 0.65, 0.45,
                        0.73, 0.132, 0.81, 0,
                        0.92, 0.07, ActEase.OutQuad, 1.03, 0, ActEase.InQuad, 1.11, 0.025, ActEase.OutQuad,
                        1.19, 0, ActEase.InQuad, 2.2, 0),
                    VzT(A.Crouch, 0, 0, 0.15, 0.35, 0.5, 0.25, 0.78, 0.1, 0.9, 0.45, 1.2, 0.2, 1.6, 0, 2.2, 0),
                    VzT(A.HeadRoll, 0, 0, 0.85, 0, VzW(0.85, 0.08, 5, 0.3, -0.3), 2.2, 0),
                    VzT(A.EarDroop, 0, 0, 0.2, -0.5, 0.8, -0.5, 0.9, 0.6, 1.05, -0.3, 1.25, 0.2, 1.5, 0, 2.2, 0),
                    VzT(A.TailWag, 0, 0, 0.2, 2.5, 1.3, 2.5, 1.8, 1, 2.2, 0),
                    VzT(A.TailRate, 0, 0, 0.2, 8, 1.3, 8, 1.8, 4, 2.2, 0),
                    VzT(A.Smile, 0, 0.9, 0.2, 1.4, 1.9, 1.4, 2.2, 1.2),
                    VzT(A.Lids, 0, 0.6, 0.15, -1, ActEase.InQuad, 0.85, -1, 1, 0.2, 2.2, 0.1),
                    VzT(A.Closed, 0, -1, 2.2, -1),
                    VzT(A.Open, 0, 0.3, 0.6, 0.2, 0.85, 0.6, 1.6, 0.2, 2.2, 0),
                    VzT(A.BrowUp, 0, 0.8, 1.8, 0.4, 2.2, 0)),
                    PlPaws(2.2, 0.12, 1, 1, 0.25, 0.15, 0.1))), null, B);
        }

        /// <summary>
        /// Forward counterpart of PlRollBarrel on Pitch: a -10 wind-up at 0.14, then 45 degrees
        /// every 0.07 s from 0 at 0.2 to 360 at 0.76. A Step key returns Pitch to 0 at 0.77,
        /// followed by a -6, 3, 0 settle by 1.06.
        /// </summary>
        static ActClip PlRollSomersault()
        {
            // The "whee" event at 0.2 marks the start of the turn.
            ActEvent[] E = VzEv("whee", 0.2);
            // B climbs to 0.5 at 0.76 over the turn and holds until 1.3. It goes in PlMo's second
            // argument, as in the Pitch-based limp flop.
            var B = O(0, 0, 0.2, 0, 0.76, 0.5, ActEase.OutQuad, 1.3, 0.5, 2.1, 0);
            // Up uses 0.42 × (1 − cos Pitch): 0.42 × 0.293 ≈ 0.123 at 45 degrees, 0.42 at 90 and
            // 0.84 at 180. It is tied to the Pitch keys and must be recomputed whenever they
            // change.
            return PlMo(VzOne("play.tumble.somersault", 2.1, E,
                AX.Join(AX.Tr(
                    VzT(A.Pitch, 0, 0, 0.14, -10, ActEase.OutQuad, 0.2, 0, 0.27, 45, 0.34, 90, 0.41, 135, 0.48, 180,
                        0.55, 225, 0.62, 270, 0.69, 315, 0.76, 360,
                        0.77, 0, ActEase.Step,
                        0.86, -6, ActEase.OutQuad, 0.96, 3, 1.06, 0, 2.1, 0),
                    VzT(A.Up, 0, 0, 0.2, 0, 0.27, 0.123, 0.34, 0.42, 0.41, 0.717, 0.48, 0.84, 0.55, 0.717, 0.62, 0.42,
                        0.69, 0.123, 0.76, 0,
                        0.87, 0.06, ActEase.OutQuad, 0.98, 0, ActEase.InQuad, 1.05, 0.02, ActEase.OutQuad,
                        1.12, 0, ActEase.InQuad, 2.1, 0),
                    VzT(A.Crouch, 0, 0, 0.16, 0.45, 0.45, 0.3, 0.72, 0.1, 0.86, 0.45, 1.2, 0.15, 1.6, 0, 2.1, 0),
                    VzT(A.HeadRoll, 0, 0, 0.82, 0, VzW(0.82, 0.08, 4, 0.25, -0.25), 2.1, 0),
                    VzT(A.EarDroop, 0, 0, 0.2, -0.6, 0.76, -0.6, 0.86, 0.55, 1, -0.25, 1.2, 0.15, 1.45, 0, 2.1, 0),
                    VzT(A.TailWag, 0, 0, 0.2, 2.2, 1.3, 2.2, 1.8, 1, 2.1, 0),
                    VzT(A.TailRate, 0, 0, 0.2, 7, 1.3, 7, 1.8, 4, 2.1, 0),
                    VzT(A.Smile, 0, 1, 0.2, 1.4, 1.8, 1.4, 2.1, 1.2),
                    VzT(A.Lids, 0, 0.7, 0.14, -1, ActEase.InQuad, 0.8, -1, 0.95, 0.2, 2.1, 0.1),
                    VzT(A.Closed, 0, -1, 2.1, -1),
                    VzT(A.Open, 0, 0.3, 0.55, 0.2, 0.82, 0.6, 1.5, 0.2, 2.1, 0),
                    VzT(A.BrowUp, 0, 0.8, 1.7, 0.4, 2.1, 0)),
                    PlPaws(2.1, 0.14, 0.95, 1, 0.2, 0.2, 0.1))), B, null);
        }
    }
}
