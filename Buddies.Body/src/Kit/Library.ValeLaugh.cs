/*
 * Each method takes no arguments and returns one ActClip built by a single VzOne or VzLoop call.
 * The call gets a dotted id string, a length that matches the final key time of its multi-key
 * tracks, and an optional VzEv list of name and time pairs. It also gets one VzT or VzP track per
 * A channel, in which the numbers after the channel run as pairs whose first number climbs from 0
 * toward the length, sometimes with an ActEase token after a pair. The methods share no state and
 * do not call one another; CF_SWING_T sets the length of two of them.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// The VzEv time 0.2 is where the hand-placed Open keys start. From there they alternate
        /// every 0.105 between highs falling 0.95, 0.95, 0.9, 0.85, 0.8, 0.7, 0.55, 0.4 and lows
        /// falling 0.55 to 0.3, then settle to 0 at 2.1. The VzW calls on HeadPitch and Sy reuse
        /// that 0.2 and 0.105, so changing the event time or the spacing in one place leaves the
        /// others out of step. Smile ends at 1.3 and Tears at 0.3, not at 0.
        /// </summary>
        static ActClip VzLaughBelly()
        {
            return VzOne("vale.play.laugh.belly", 2.2, VzEv("laugh", 0.2), VzT(A.Lids, 0, 0, 0.1, -1, ActEase.InQuad, 1.8, -1, 2.05, 0.05, ActEase.OutQuad, 2.2, 0), VzT(A.Closed, 0, -1), VzT(A.Smile, 0, 1.3, 0.1, 1.45, 1.8, 1.4, 2.2, 1.3), VzT(A.Open, 0, 0, 0.1, 0.5, 0.2, 0.95, 0.305, 0.55, 0.41, 0.95, 0.515, 0.55, 0.62, 0.9, 0.725, 0.5, 0.83, 0.85, 0.935, 0.45, 1.04, 0.8, 1.145, 0.4, 1.25, 0.7, 1.355, 0.35, 1.46, 0.55, 1.565, 0.3, 1.67, 0.4, 1.85, 0.15, 2.1, 0, 2.2, 0), VzT(A.Wide, 0, 0, 0.15, 0.7, 1.4, 0.6, 1.8, 0.2, 2.2, 0), VzT(A.Tongue, 0, 0, 0.2, 0.3, 1.5, 0.25, 1.8, 0, 2.2, 0), VzT(A.BrowUp, 0, 0, 0.15, 0.4, 1.6, 0.35, 2.2, 0), VzT(A.BrowIn, 0, 0, 0.15, 0.25, 1.6, 0.25, 2.2, 0), VzP(A.Blush, 0, 0, 0.4, 0.6, 1.8, 0.5, 2.2, 0), VzT(A.Tears, 0, 0, 1, 0, 1.4, 0.35, 2.2, 0.3), VzT(A.HeadPitch, 0, 0, 0.15, -0.15, VzW(0.2, 0.105, 15, -0.18, -0.1), 1.9, 0.05, 2.2, 0), VzT(A.Sy, 0, 0, VzW(0.2, 0.105, 15, 0.03, 0.0), 1.85, 0, 2.2, 0), VzT(A.NK, 0, 0, 0.3, 0.8, 1.7, 0.8, 2, 0, 2.2, 0), VzT(A.NX, 0, -0.1, 2, -0.1, 2.2, 0), VzT(A.NY, 0, 0.03, 2, 0.03, 2.2, 0), VzT(A.NZ, 0, 0.14, 2, 0.14, 2.2, 0), VzT(A.FK, 0, 0, 0.3, 0.8, 1.7, 0.8, 2, 0, 2.2, 0), VzT(A.FX, 0, -0.1, 2, -0.1, 2.2, 0), VzT(A.FY, 0, 0.05, 2, 0.05, 2.2, 0), VzT(A.FZ, 0, 0.13, 2, 0.13, 2.2, 0), VzT(A.Pitch, 0, 0, 0.3, -5, 1.5, -4, 1.9, 2, 2.2, 0), VzT(A.TailWag, 0, 0, 0.2, 2.5, 1.8, 2, 2.2, 0), VzT(A.TailRate, 0, 0, 0.2, 5, 1.8, 4, 2.2, 0));
        }

        /// <summary>
        /// Both VzW calls, on Open and Sy, start at 0.18, the giggle event time, and share 0.105
        /// and 12; they differ only in their last two numbers. Lids reach -1 at 0.1 and hold to
        /// 1.45, then return through 0 at 1.65 with OutQuad. NH, NX, NY and NZ hold their opening
        /// values until 1.65, so the last 0.15 is where they all drop to 0.
        /// </summary>
        static ActClip VzLaughGiggle()
        {
            return VzOne("vale.play.laugh.giggle", 1.8, VzEv("giggle", 0.18), VzT(A.Lids, 0, 0, 0.1, -1, ActEase.InQuad, 1.45, -1, 1.65, 0, ActEase.OutQuad, 1.8, 0), VzT(A.Closed, 0, -1), VzT(A.Smile, 0, 1.3, 0.1, 1.4, 1.5, 1.4, 1.8, 1.25), VzT(A.Open, 0, 0, 0.1, 0.1, VzW(0.18, 0.105, 12, 0.28, 0.1), 1.5, 0.04, 1.65, 0, 1.8, 0), VzT(A.BrowIn, 0, 0, 0.15, 0.4, 1.4, 0.35, 1.7, 0, 1.8, 0), VzP(A.Blush, 0, 0, 0.3, 0.8, 1.4, 0.8, 1.8, 0), VzT(A.Skew, 0, 0, 0.2, 0.25, 1.4, 0.2, 1.7, 0, 1.8, 0), VzT(A.NK, 0, 0, 0.18, 0.85, ActEase.OutQuad, 1.35, 0.85, 1.65, 0, 1.8, 0), VzT(A.NH, 0, 1, 1.65, 1, 1.8, 0), VzT(A.NX, 0, -0.08, 1.65, -0.08, 1.8, 0), VzT(A.NY, 0, -0.03, 1.65, -0.03, 1.8, 0), VzT(A.NZ, 0, 0.05, 1.65, 0.05, 1.8, 0), VzT(A.Sy, 0, 0, VzW(0.18, 0.105, 12, 0.014, 0.0), 1.8, 0), VzT(A.HeadRoll, 0, 0, 0.3, 0.1, 1.4, 0.08, 1.7, 0, 1.8, 0), VzT(A.HeadPitch, 0, 0, 0.2, 0.06, 1.4, 0.05, 1.7, 0, 1.8, 0), VzT(A.TailWag, 0, 0, 0.2, 1.6, 1.5, 1.4, 1.8, 0), VzT(A.TailRate, 0, 0, 0.2, 4, 1.5, 4, 1.8, 0));
        }

        /// <summary>
        /// Puff, Sy and HeadPitch each take a VzW starting at 0.2, the chuckle time, with 0.105 and
        /// 12. Puff's VzW sits between zero keys at 0.15 and 1.5, while the other two run straight
        /// from the 0 key to the end key at 1.9. Smile, Lower and Shine end at 1.3, 0.1 and 0.3
        /// rather than 0.
        /// </summary>
        static ActClip VzLaughChuckle()
        {
            return VzOne("vale.play.laugh.chuckle", 1.9, VzEv("chuckle", 0.2), VzT(A.Smile, 0, 1.4, 0.15, 1.55, 1.5, 1.5, 1.9, 1.3), VzT(A.Lower, 0, 0, 0.15, 0.28, 1.5, 0.25, 1.9, 0.1), VzT(A.Lids, 0, 0, 0.15, -0.4, 1.5, -0.35, 1.9, 0), VzT(A.Closed, 0, -1), VzT(A.Puff, 0, 0, 0.15, 0, VzW(0.2, 0.105, 12, 0.45, 0.05), 1.5, 0, 1.9, 0), VzT(A.Wide, 0, 0, 0.2, 0.1, 1.5, 0.1, 1.9, 0), VzP(A.BrowUp, 0, 0, 0.15, 0.25, 1.5, 0.2, 1.9, 0), VzT(A.BrowIn, 0, 0, 0.2, 0.2, 1.5, 0.2, 1.9, 0), VzT(A.Shine, 0, 0, 0.2, 0.6, 1.9, 0.3), VzP(A.Blush, 0, 0, 0.4, 0.4, 1.5, 0.35, 1.9, 0), VzT(A.Sy, 0, 0, VzW(0.2, 0.105, 12, 0.02, 0.0), 1.9, 0), VzT(A.HeadPitch, 0, 0, VzW(0.2, 0.105, 12, 0.04, 0.0), 1.9, 0), VzT(A.HeadRoll, 0, 0, 0.3, -0.08, 1.4, -0.06, 1.8, 0, 1.9, 0), VzT(A.TailWag, 0, 0, 0.2, 1.8, 1.5, 1.5, 1.9, 0), VzT(A.TailRate, 0, 0, 0.2, 3, 1.5, 3, 1.9, 0));
        }

        /// <summary>
        /// Two events mark the phases: laugh at 0.2 drives the VzW calls on Open, HeadPitch and Sy
        /// (0.2, 0.105, 14), and wipe at 2.1 falls inside a separate block of keys. In that block
        /// NK rises from 0 at 1.85 to 0.9 at 2.05 and holds until 2.4, while NY dips from 0.04 to 0
        /// at 2.2 and back at 2.3. Explicit keys run as late as 2.58 before the CF_SWING_T key, so
        /// the times stay rising only while that constant exceeds 2.58.
        /// </summary>
        static ActClip VzLaughTears()
        {
            return VzOne("vale.play.laugh.tears", CF_SWING_T, VzEv("laugh", 0.2, "wipe", 2.1), VzT(A.Lids, 0, 0, 0.1, -1, ActEase.InQuad, 1.8, -1, 2.0, -0.1, ActEase.OutQuad, CF_SWING_T, 0), VzT(A.Closed, 0, -1), VzT(A.Smile, 0, 1.3, 0.15, 1.4, 2, 1.35, CF_SWING_T, 1.25), VzT(A.Open, 0, 0, 0.1, 0.4, VzW(0.2, 0.105, 14, 0.8, 0.4), 1.75, 0.2, 1.95, 0.05, 2.2, 0.08, 2.4, 0, CF_SWING_T, 0), VzT(A.Wide, 0, 0, 0.15, 0.55, 1.6, 0.5, 1.9, 0.1, CF_SWING_T, 0), VzT(A.BrowIn, 0, 0, 0.2, 0.55, 1.8, 0.5, 2.2, 0.2, CF_SWING_T, 0), VzT(A.BrowUp, 0, 0, 0.2, 0.2, CF_SWING_T, 0), VzT(A.Tears, 0, 0, 0.6, 0, 1.2, 0.65, 2, 0.6, CF_SWING_T, 0.35), VzP(A.Blush, 0, 0, 0.4, 0.8, 2, 0.7, CF_SWING_T, 0), VzT(A.HeadPitch, 0, 0, VzW(0.2, 0.105, 14, -0.12, -0.04), 1.8, 0.05, 2.2, 0.08, CF_SWING_T, 0), VzT(A.Sy, 0, 0, VzW(0.2, 0.105, 14, 0.028, 0.0), 1.8, 0, CF_SWING_T, 0), VzT(A.NK, 0, 0, 1.85, 0, 2.05, 0.9, 2.4, 0.9, 2.58, 0, CF_SWING_T, 0), VzT(A.NH, 0, 1, 2.58, 1, CF_SWING_T, 0), VzT(A.NY, 0, 0.04, 2.1, 0.04, 2.2, 0, 2.3, 0.04, 2.58, 0.04, CF_SWING_T, 0), VzT(A.NX, 0, 0.02, 2.58, 0.02, CF_SWING_T, 0), VzT(A.NZ, 0, 0.03, 2.58, 0.03, CF_SWING_T, 0), VzT(A.Pitch, 0, 0, 0.3, -4, 1.6, -3, 1.9, 3, 2.3, 1, CF_SWING_T, 0), VzT(A.TailWag, 0, 0, 0.2, 2.2, 1.8, 1.8, CF_SWING_T, 0), VzT(A.TailRate, 0, 0, 0.2, 4.5, 1.8, 4, CF_SWING_T, 0));
        }

        /// <summary>
        /// The NX VzW starts at 0.45, the wave event time, with 0.14 and 8, between NX keys at 0
        /// and 1.95. Up makes one hop: 0 at 0.08, up to 0.06 at 0.22 with OutQuad, back to 0 at
        /// 0.38 with InQuad. Sy is keyed around that hop as -0.05, 0.05, -0.04 and then 0 at 0.55.
        /// NK and NY ease up early, OutQuad and OutBack, and fall back between 1.6 or 1.95 and 2.2.
        /// </summary>
        static ActClip VzMeetWave()
        {
            return VzOne("vale.meet.wave", 2.2, VzEv("greet", 0.1, "wave", 0.45), VzT(A.Smile, 0, 1.1, 0.2, 1.5, ActEase.OutCubic, 1.8, 1.45, 2.2, 1.2), VzT(A.Open, 0, 0, 0.2, 0.25, 0.5, 0.3, 1.4, 0.2, 1.7, 0, 2.2, 0), VzT(A.Lower, 0, 0, 0.25, 0.22, 1.8, 0.2, 2.2, 0.05), VzP(A.BrowUp, 0, 0, 0.1, 0.55, ActEase.OutQuad, 0.45, 0.15, 2.2, 0), VzT(A.Shine, 0, 0, 0.2, 0.6, 2.2, 0.2), VzT(A.Lids, 0, 0, 0.1, 0.3, 1.6, 0.1, 2.2, 0), VzT(A.NK, 0, 0, 0.25, 1, ActEase.OutQuad, 1.6, 1, 1.95, 0, 2.2, 0), VzT(A.NY, 0, 0.2, 0.3, 0.55, ActEase.OutBack, 1.6, 0.5, 1.95, 0.15, 2.2, 0), VzT(A.NZ, 0, 0.08, 1.95, 0.08, 2.2, 0), VzT(A.NX, 0, 0.08, VzW(0.45, 0.14, 8, 0.2, 0.02), 1.95, 0.08, 2.2, 0), VzT(A.Up, 0, 0, 0.08, 0, 0.22, 0.06, ActEase.OutQuad, 0.38, 0, ActEase.InQuad, 2.2, 0), VzT(A.Sy, 0, 0, 0.07, -0.05, 0.2, 0.05, 0.4, -0.04, 0.55, 0, 2.2, 0), VzT(A.HeadRoll, 0, 0, 0.4, 0.12, 1.6, 0.1, 2.2, 0), VzT(A.EarPerk, 0, 0, 0.15, 0.6, 1.6, 0.5, 2.2, 0), VzT(A.TailWag, 0, 0, 0.2, 2.2, 1.8, 1.8, 2.2, 0), VzT(A.TailRate, 0, 0, 0.2, 4.5, 1.8, 4, 2.2, 0));
        }

        /// <summary>
        /// BrowUp and Lids jump at 0.08, the greet time. Up makes two hops, each rising with
        /// OutQuad and falling with InQuad: 0.1 to 0.4 peaking 0.08 at 0.24, then 0.52 to 0.78
        /// peaking 0.05 at 0.64. Sy alternates sign across both hops and rests at 0 from 0.95. EarL
        /// and EarR carry identical keys, so an edit to one ear's timing needs the same edit on the
        /// other.
        /// </summary>
        static ActClip VzMeetFlash()
        {
            return VzOne("vale.meet.flash", 1.8, VzEv("greet", 0.08), VzP(A.BrowUp, 0, 0, 0.08, 0.7, ActEase.OutQuad, 0.35, 0.2, 1.8, 0), VzT(A.Lids, 0, 0, 0.08, 0.5, ActEase.OutQuad, 0.4, 0.2, 1.8, 0), VzT(A.Smile, 0, 1.1, 0.12, 1.5, 1.4, 1.45, 1.8, 1.2), VzT(A.Open, 0, 0, 0.12, 0.3, 0.8, 0.25, 1.2, 0.05, 1.8, 0), VzT(A.Teeth, 0, 0, 0.12, 0.5, 1, 0.4, 1.3, 0, 1.8, 0), VzT(A.Wide, 0, 0, 0.15, 0.12, 1.2, 0.1, 1.8, 0), VzT(A.Lower, 0, 0, 0.3, 0.2, 1.5, 0.18, 1.8, 0.05), VzT(A.Shine, 0, 0, 0.1, 0.7, 1.8, 0.3), VzT(A.Pupil, 0, 0, 0.1, 0.3, 1.8, 0.1), VzT(A.Up, 0, 0, 0.1, 0, 0.24, 0.08, ActEase.OutQuad, 0.4, 0, ActEase.InQuad, 0.52, 0, 0.64, 0.05, ActEase.OutQuad, 0.78, 0, ActEase.InQuad, 1.8, 0), VzT(A.Sy, 0, 0, 0.08, -0.06, 0.22, 0.05, 0.4, -0.06, 0.5, -0.02, 0.62, 0.04, 0.78, -0.05, 0.95, 0, 1.8, 0), VzT(A.EarPerk, 0, 0, 0.1, 0.8, 1.4, 0.5, 1.8, 0), VzT(A.EarL, 0, 0, 0.3, -0.2, 0.45, 0.2, 0.7, -0.15, 0.85, 0.1, 1.1, 0, 1.8, 0), VzT(A.EarR, 0, 0, 0.3, -0.2, 0.45, 0.2, 0.7, -0.15, 0.85, 0.1, 1.1, 0, 1.8, 0), VzT(A.Lean, 0, 0, 0.9, 0.06, 1.4, 0.05, 1.8, 0), VzT(A.TailWag, 0, 0, 0.15, 2.5, 1.5, 2, 1.8, 0), VzT(A.TailRate, 0, 0, 0.15, 5, 1.5, 4, 1.8, 0));
        }

        /// <summary>
        /// The sniff event at 0.25 starts a run where Puff toggles between 0.15 and 0 every 0.1
        /// until 0.75, and HeadPitch toggles between 0.06 and 0.02 over the same span. The nuzzle
        /// event at 1.0 starts HeadRoll swinging between 0.15 and 0.03 every 0.2 until 1.6. Closed
        /// is 1 here, where the laugh clips use -1.
        /// </summary>
        static ActClip VzMeetNuzzle()
        {
            return VzOne("vale.meet.nuzzle", 2.4, VzEv("sniff", 0.25, "nuzzle", 1.0), VzT(A.Lids, 0, 0, 0.3, 0.15, 0.8, -0.5, 1.8, -0.5, 2.2, 0, 2.4, 0), VzT(A.Closed, 0, 1), VzT(A.Smile, 0, 1, 0.3, 1.1, 0.9, 1.35, 2, 1.3, 2.4, 1.15), VzT(A.Round, 0, 0, 0.25, 0.3, 0.6, 0.3, 0.8, 0, 2.4, 0), VzP(A.Blush, 0, 0, 0.9, 0.7, 2, 0.6, 2.4, 0), VzT(A.Cat, 0, 0, 0.9, 0.3, 1.9, 0.3, 2.3, 0, 2.4, 0), VzT(A.Puff, 0, 0, 0.25, 0.15, 0.35, 0, 0.45, 0.15, 0.55, 0, 0.65, 0.15, 0.75, 0, 2.4, 0), VzT(A.Lean, 0, 0, 0.3, 0.1, 0.8, 0.14, 1.8, 0.12, 2.2, 0, 2.4, 0), VzT(A.HeadPitch, 0, 0, 0.25, 0.06, 0.35, 0.02, 0.45, 0.06, 0.55, 0.02, 0.65, 0.06, 0.8, 0.02, 2.4, 0), VzT(A.HeadRoll, 0, 0, 0.8, 0, 1, 0.15, 1.2, 0.03, 1.4, 0.15, 1.6, 0.03, 1.8, 0.1, 2.2, 0, 2.4, 0), VzT(A.Pitch, 0, 0, 0.8, 6, 1.8, 5, 2.2, 0, 2.4, 0), VzT(A.EarDroop, 0, 0, 0.9, 0.25, 1.9, 0.2, 2.4, 0), VzT(A.TailWag, 0, 0, 0.8, 1.5, 2, 1.2, 2.4, 0), VzT(A.TailRate, 0, 0, 0.8, 2.5, 2, 2.5, 2.4, 0));
        }

        /// <summary>
        /// LookK holds 0.7 until 1.2, falls to 0 at 1.3 (the peek time), stays at 0 until 1.7, then
        /// returns to 0.7 at 1.8, with OutCubic on both moves. NY flips from 0.06 to -0.08 over 1.1
        /// to 1.25 and back over 1.7 to 1.85, bracketing the same gap. The N and F groups release
        /// between 2.2 and 2.5, so CF_SWING_T must exceed 2.5 for the keys to stay in order.
        /// </summary>
        static ActClip VzShyPeek()
        {
            return VzOne("vale.meet.shy.peek", CF_SWING_T, VzEv("peek", 1.3), VzP(A.Blush, 0, 0, 0.4, 0.8, 2.2, 0.9, CF_SWING_T, 0), VzT(A.Lids, 0, 0, 0.3, -0.1, 2.2, -0.1, CF_SWING_T, 0), VzT(A.BrowIn, 0, 0, 0.3, 0.55, 2.2, 0.5, CF_SWING_T, 0), VzT(A.Smile, 0, 0.6, 0.3, 0.5, 1.4, 0.5, 1.8, 0.9, 2.2, 0.95, CF_SWING_T, 0.9), VzT(A.Wobble, 0, 0, 0.3, 0.25, 2.2, 0.2, CF_SWING_T, 0), VzT(A.Wide, 0, 0, 0.3, -0.15, 2.2, -0.12, CF_SWING_T, 0), VzT(A.LookK, 0, 0, 0.3, 0.7, 1.2, 0.7, 1.3, 0, ActEase.OutCubic, 1.7, 0, 1.8, 0.7, ActEase.OutCubic, 2.3, 0.7, CF_SWING_T, 0), VzT(A.LookX, 0, 0.5), VzT(A.LookY, 0, 0.35), VzT(A.NK, 0, 0, 0.25, 0.9, ActEase.OutQuad, 2.2, 0.9, 2.5, 0, CF_SWING_T, 0), VzT(A.NH, 0, 1, 2.5, 1, CF_SWING_T, 0), VzT(A.NY, 0, 0.06, 1.1, 0.06, 1.25, -0.08, 1.7, -0.08, 1.85, 0.06, 2.5, 0.06, CF_SWING_T, 0), VzT(A.NZ, 0, 0.04, 2.5, 0.04, CF_SWING_T, 0), VzT(A.FK, 0, 0, 0.28, 0.9, ActEase.OutQuad, 2.2, 0.9, 2.5, 0, CF_SWING_T, 0), VzT(A.FH, 0, 1, 2.5, 1, CF_SWING_T, 0), VzT(A.FY, 0, 0.06, 2.5, 0.06, CF_SWING_T, 0), VzT(A.FZ, 0, 0.04, 2.5, 0.04, CF_SWING_T, 0), VzT(A.Crouch, 0, 0, 0.3, 0.06, 2.2, 0.05, CF_SWING_T, 0), VzT(A.Yaw, 0, 0, 0.5, -5, 0.9, 4, 1.3, -2, 1.9, 4, 2.3, -3, CF_SWING_T, 0), VzT(A.HeadPitch, 0, 0, 0.3, 0.1, 1.2, 0.1, 1.3, 0.02, 1.8, 0.1, CF_SWING_T, 0), VzT(A.EarDroop, 0, 0, 0.3, 0.3, 2.2, 0.3, CF_SWING_T, 0));
        }

        /// <summary>
        /// A blink covers the gaze change: Lids go from 0 at 0.9 to -1 at 0.97 with InQuad, hold to
        /// 1.0, then reach -0.15 at 1.14 with OutQuad. Meanwhile LookK climbs from 0 at 0.9 to 0.65
        /// at 1.05. NX alternates 0.04 and 0.12 every 0.15 from 0.25 to 0.85, around the wave event
        /// at 0.3. HeadPitch and HeadYaw only start rising at 1, as NK falls back over 0.95 to
        /// 1.25.
        /// </summary>
        static ActClip VzShyWave()
        {
            return VzOne("vale.meet.shy.wave", 2.4, VzEv("wave", 0.3), VzT(A.LookK, 0, 0, 0.9, 0, 1.05, 0.65, ActEase.OutCubic, 2.1, 0.65, 2.4, 0), VzT(A.LookX, 0, 0.55), VzT(A.LookY, 0, 0.35), VzT(A.Smile, 0, 0.8, 0.3, 1.1, 2, 1.05, 2.4, 0.95), VzT(A.Wobble, 0, 0, 0.9, 0.15, 2, 0.15, 2.4, 0), VzP(A.Blush, 0, 0, 0.5, 0.4, 1.3, 1, 2, 1, 2.4, 0), VzT(A.BrowIn, 0, 0, 0.3, 0.35, 2, 0.4, 2.4, 0), VzT(A.Lids, 0, 0, 0.9, 0, 0.97, -1, ActEase.InQuad, 1, -1, 1.14, -0.15, ActEase.OutQuad, 2, -0.15, 2.4, 0), VzT(A.NK, 0, 0, 0.2, 0.8, 0.95, 0.8, 1.25, 0, 2.4, 0), VzT(A.NY, 0, 0.2, 1.25, 0.2, 2.4, 0), VzT(A.NZ, 0, 0.12, 1.25, 0.12, 2.4, 0), VzT(A.NX, 0, 0, 0.25, 0.04, 0.4, 0.12, 0.55, 0.04, 0.7, 0.12, 0.85, 0.04, 1.25, 0, 2.4, 0), VzT(A.HeadPitch, 0, 0, 1, 0, 1.25, 0.12, 2.1, 0.1, 2.4, 0), VzT(A.HeadYaw, 0, 0, 1, 0, 1.25, 0.2, 2.1, 0.18, 2.4, 0), VzT(A.ArmTuck, 0, 0, 1.2, 0, 1.45, 0.3, 2.1, 0.3, 2.4, 0), VzT(A.Crouch, 0, 0, 1.2, 0, 1.4, 0.04, 2.1, 0.04, 2.4, 0));
        }

        /// <summary>
        /// Every keyed track here ends at 3 on its value at 0, using InOutSine, so the end of one
        /// pass meets the start of the next if the clip repeats. Tongue, Skew, BrowKnit and
        /// HeadRoll make one swing with their midpoint at 1.5, while HeadPitch makes two, keyed
        /// every 0.75. Single-pair tracks stay constant.
        /// </summary>
        static ActClip VzWatchTongue()
        {
            return VzLoop("vale.lesson.watch.tongue", 3, VzT(A.Tongue, 0, 0.7, 1.5, 0.75, ActEase.InOutSine, 3, 0.7, ActEase.InOutSine), VzT(A.Skew, 0, 0.3, 1.5, -0.25, ActEase.InOutSine, 3, 0.3, ActEase.InOutSine), VzT(A.Smile, 0, 0.2), VzT(A.Lids, 0, -0.15), VzT(A.Lower, 0, 0.25), VzT(A.BrowIn, 0, -0.3), VzT(A.BrowKnit, 0, 0.55, 1.5, 0.65, ActEase.InOutSine, 3, 0.55, ActEase.InOutSine), VzT(A.LidTilt, 0, 0.12), VzT(A.Pupil, 0, 0.1), VzT(A.HeadRoll, 0, 0.12, 1.5, -0.1, ActEase.InOutSine, 3, 0.12, ActEase.InOutSine), VzT(A.Lean, 0, 0.06), VzT(A.HeadPitch, 0, 0.04, 0.75, 0.07, ActEase.InOutSine, 1.5, 0.04, ActEase.InOutSine, 2.25, 0.07, ActEase.InOutSine, 3, 0.04, ActEase.InOutSine), VzT(A.EarPerk, 0, 0.4));
        }

        /// <summary>
        /// The keyed tracks again end on their starting values at 3.4. Lids blink inside the cycle:
        /// -0.2 at 2.5, -1 at 2.58 with InQuad, held to 2.61, then back to -0.2 at 2.75 with
        /// OutQuad. NY taps between -0.07 and -0.04 from 1.0 to 1.5, and HeadPitch taps up to 0.10
        /// and then 0.08 from 1.9 to 2.5.
        /// </summary>
        static ActClip VzWatchChin()
        {
            return VzLoop("vale.lesson.watch.chin", 3.4, VzT(A.Lower, 0, 0.35), VzT(A.BrowKnit, 0, 0.45), VzT(A.BrowAsym, 0, 0.3, 1.7, 0.4, ActEase.InOutSine, 3.4, 0.3, ActEase.InOutSine), VzT(A.Smile, 0, 0.35), VzT(A.Round, 0, 0.25, 1.7, 0.35, ActEase.InOutSine, 3.4, 0.25, ActEase.InOutSine), VzT(A.Skew, 0, -0.2), VzT(A.Lids, 0, -0.2, 2.5, -0.2, 2.58, -1, ActEase.InQuad, 2.61, -1, 2.75, -0.2, ActEase.OutQuad, 3.4, -0.2), VzT(A.NK, 0, 0.85), VzT(A.NH, 0, 1), VzT(A.NX, 0, -0.07), VzT(A.NZ, 0, 0.03), VzT(A.NY, 0, -0.07, 1.0, -0.07, 1.12, -0.04, 1.25, -0.07, 1.37, -0.04, 1.5, -0.07, 3.4, -0.07), VzT(A.HeadPitch, 0, 0.02, 1.9, 0.02, 2.05, 0.10, 2.2, 0.02, 2.35, 0.08, 2.5, 0.02, 3.4, 0.02), VzT(A.HeadRoll, 0, 0.08), VzT(A.Lean, 0, 0.04), VzT(A.EarPerk, 0, 0.3));
        }

        /// <summary>
        /// Lids, Pupil, BrowUp, Open, Round and Smile all make their first change at 0.08, the aha
        /// time. Up hops slightly ahead of it: 0 at 0.04, 0.05 at 0.14, 0 at 0.28. NY overshoots
        /// toward 0.55 with OutBack by 0.12.
        /// </summary>
        static ActClip VzGoodAha()
        {
            return VzOne("vale.lesson.good.aha", 2, VzEv("aha", 0.08), VzT(A.Lids, 0, 0, 0.08, 0.8, ActEase.OutQuad, 0.60, 0.6, 1.4, 0.3, 2, 0), VzT(A.Pupil, 0, 0, 0.08, 0.3, 1.4, 0.2, 2, 0), VzT(A.Shine, 0, 0, 0.10, 1, 1.4, 0.6, 2, 0.2), VzT(A.BrowUp, 0, 0, 0.08, 0.9, ActEase.OutQuad, 0.60, 0.6, 1.4, 0.4, 2, 0), VzT(A.Open, 0, 0, 0.08, 0.3, 0.5, 0.28, 1.2, 0.2, 1.6, 0, 2, 0), VzT(A.Round, 0, 0, 0.08, 0.3, 0.4, 0, 2, 0), VzT(A.Smile, 0, 0.6, 0.08, 0.9, 0.4, 1.5, 1.4, 1.45, 2, 1.2), VzT(A.Lower, 0, 0, 0.5, 0.2, 1.4, 0.18, 2, 0.05), VzT(A.NK, 0, 0, 0.1, 1, ActEase.OutQuad, 1.20, 1, 1.5, 0, 2, 0), VzT(A.NY, 0, 0.35, 0.12, 0.55, ActEase.OutBack, 1.20, 0.5, 1.5, 0.2, 2, 0), VzT(A.NZ, 0, 0.12, 1.5, 0.12, 2, 0), VzT(A.NX, 0, 0.05, 1.5, 0.05, 2, 0), VzT(A.Up, 0, 0, 0.04, 0, 0.14, 0.05, ActEase.OutQuad, 0.28, 0, ActEase.InQuad, 2, 0), VzT(A.Sy, 0, 0, 0.04, -0.04, 0.12, 0.06, 0.3, -0.03, 0.45, 0, 2, 0), VzT(A.EarPerk, 0, 0, 0.08, 0.9, 1.2, 0.6, 2, 0), VzT(A.HeadPitch, 0, 0, 0.1, -0.12, 1, -0.08, 2, 0));
        }

        /// <summary>
        /// HeadPitch starts the nod at 0.2, the event time, and alternates 0.15, -0.04, 0.14, -0.03
        /// every 0.18 before resting at 0 at 0.95 and settling near -0.08. Open and Teeth only
        /// begin after the nod, at 0.8 and 0.9.
        /// </summary>
        static ActClip VzGoodNod()
        {
            return VzOne("vale.lesson.good.nod", 2, VzEv("nod", 0.2), VzT(A.Smile, 0, 1, 0.3, 1.35, 1.5, 1.45, 2, 1.2), VzT(A.Open, 0, 0, 0.8, 0, 1.0, 0.2, 1.5, 0.2, 1.8, 0, 2, 0), VzT(A.Teeth, 0, 0, 0.9, 0.8, 1.6, 0.7, 2, 0), VzT(A.Lower, 0, 0, 0.3, 0.2, 1.6, 0.25, 2, 0.05), VzT(A.Lids, 0, 0, 0.3, -0.2, 1.6, -0.25, 2, 0), VzP(A.BrowUp, 0, 0, 0.3, 0.25, 1.0, 0.15, 2, 0), VzT(A.Shine, 0, 0, 0.3, 0.5, 2, 0.2), VzT(A.HeadPitch, 0, 0, 0.20, 0.15, 0.38, -0.04, 0.56, 0.14, 0.74, -0.03, 0.95, 0, 1.20, -0.08, 1.70, -0.06, 2, 0), VzT(A.ChestUp, 0, 0, 1.0, 0.05, 1.7, 0.05, 2, 0), VzT(A.EarPerk, 0, 0, 0.3, 0.4, 1.7, 0.4, 2, 0), VzT(A.TailWag, 0, 0, 0.3, 1.5, 1.7, 1.3, 2, 0), VzT(A.TailRate, 0, 0, 0.3, 3, 1.7, 3, 2, 0));
        }

    }
}
