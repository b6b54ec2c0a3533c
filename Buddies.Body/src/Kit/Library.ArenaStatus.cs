
/*
 * Declares the expression clips for an arena fight: one dodge reaction group and eight
 * status-effect groups, each passed to Group under a dotted key with named clips built by
 * ArenaOne. Each clip is a list of ActTrack curves over channel ids from A. Most curves are
 * written with ArenaT as flat float arrays that read as alternating time/value pairs, with time
 * rising from 0 to 1. Where a curve needs per-key easing, AX.T with AX.K keys takes the same time
 * and value plus an ActEase. Within a clip, many tracks switch at the same key times, so retiming
 * one track usually means retiming its partners.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// Builds the single dodge group with three clips; every status group below has two. smug
        /// reaches each of its targets by 0.2 and holds them to 1. relief and glad move several
        /// tracks on shared keys instead. Trace of relief's Lids pairs: 0.3 at 0, up to 0.5 at
        /// 0.08, 0.4 at 0.3, then -1 from 0.36 to 0.5, and back to 0 at 0.58, where it stays to 1.
        /// </summary>
        static void ArenaDodge()
        {
            // Every clip name in this file extends its group key by one segment, such as
            // fight.dodge.after.relief under fight.dodge.after. In relief, the Open and Puff bumps
            // come after the Lids close: Open rises to 0.1 at 0.66 and Puff holds 0.4 from 0.5 to
            // 0.62. Values are not kept within -1 to 1 here; glad's Smile reaches 1.4 at 0.5 and
            // holds it.
            Group("fight.dodge.after", new ActClip[]
            {
                ArenaOne("fight.dodge.after.relief", 1.1f, 0.06f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, new float[] { 0f, 0.3f, 0.08f, 0.5f, 0.3f, 0.4f, 0.36f, -1f, 0.5f, -1f, 0.58f, 0f, 1f, 0f }),
                    ArenaC(A.Closed, 0.4f),
                    ArenaT(A.Round, new float[] { 0f, 0.3f, 0.08f, 0.5f, 0.3f, 0.4f, 0.36f, 0f, 1f, 0f }),
                    ArenaT(A.Open, new float[] { 0f, 0.15f, 0.08f, 0.3f, 0.3f, 0.25f, 0.36f, 0f, 0.62f, 0f, 0.66f, 0.1f, 0.76f, 0f, 1f, 0f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0.3f, 0.08f, 0.6f, 0.3f, 0.5f, 0.4f, 0.2f, 1f, 0.2f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0f, 0.3f, 0f, 0.4f, 0.5f, 1f, 0.45f }),
                    ArenaT(A.Puff, new float[] { 0f, 0f, 0.4f, 0f, 0.5f, 0.4f, 0.62f, 0.4f, 0.68f, 0f, 1f, 0f }),
                    ArenaT(A.Smile, new float[] { 0f, 0.5f, 0.3f, 0.6f, 0.4f, 0.8f, 0.7f, 0.9f, 1f, 0.95f }),
                    ArenaT(A.Sweat, new float[] { 0f, 0f, 0.1f, 0.5f, 1f, 0.3f })
                }),
                ArenaOne("fight.dodge.after.smug", 1f, 0.06f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, new float[] { 0f, 0f, 0.2f, -0.4f, 1f, -0.4f }),
                    ArenaT(A.Smile, new float[] { 0f, 1f, 0.2f, 1f, 1f, 1f }),
                    ArenaT(A.Skew, new float[] { 0f, 0f, 0.2f, 0.9f, 1f, 0.9f }),
                    ArenaT(A.BrowAsym, new float[] { 0f, 0f, 0.2f, 0.6f, 1f, 0.6f }),
                    ArenaT(A.Cat, new float[] { 0f, 0f, 0.2f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.LidTilt, new float[] { 0f, 0f, 0.2f, 0.25f, 1f, 0.25f })
                }),
                ArenaOne("fight.dodge.after.glad", 1.1f, 0.06f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, new float[] { 0f, 0.4f, 0.08f, 0.7f, 0.35f, 0.6f, 0.45f, 0f, 1f, 0f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0.5f, 0.08f, 0.8f, 0.35f, 0.7f, 0.5f, 0.35f, 1f, 0.3f }),
                    ArenaT(A.Round, new float[] { 0f, 0.3f, 0.08f, 0.6f, 0.35f, 0.5f, 0.45f, 0f, 1f, 0f }),
                    ArenaT(A.Open, new float[] { 0f, 0.15f, 0.08f, 0.35f, 0.35f, 0.3f, 0.5f, 0.25f, 1f, 0.2f }),
                    ArenaT(A.Pupil, new float[] { 0f, 0.1f, 0.08f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Smile, new float[] { 0f, 0.6f, 0.35f, 0.8f, 0.5f, 1.4f, 1f, 1.4f }),
                    ArenaT(A.Lower, new float[] { 0f, 0f, 0.45f, 0f, 0.55f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Blush, new float[] { 0f, 0f, 0.5f, 0.3f, 1f, 0.3f })
                })
            });
        }

        /// <summary>
        /// Builds the status groups one after another, each a Group call with two ArenaOne clips.
        /// The first number after each clip name runs from 1.2 to 1.8. The next two numbers are
        /// 0.06 and 0.35 for most clips, but shock passes 0.03, phase passes 0.08, and off passes
        /// 0.1 with 0.3. These values are given as literals per clip, so changing one group means
        /// editing each of its clips.
        /// </summary>
        static void ArenaStatus()
        {
            // In hothot, the Up track uses explicit keys: OutQuad on the rises and InQuad on the
            // falls. It lifts 0.03 three times, landing back at 0 at 0.27, 0.45 and 0.63. Sy dips
            // to -0.03 at exactly those landings and returns to 0 at 0.3, 0.48 and 0.66, so moving
            // one set of times without the other breaks the pairing. NH, NZ and NK hold until 0.85
            // and reach 0 by 1, with NK already at 0 by 0.95. yowch splits at 0.45: Squeeze and
            // Grit fall to 0 by then, while Tongue and Lids change between 0.45 and 0.55.
            Group("fight.status.burn", new ActClip[]
            {
                ArenaOne("fight.status.burn.hothot", 1.4f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Lids, new float[] { 0f, 0.2f, 0.1f, 0.4f, 1f, 0.35f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0.3f, 0.1f, 0.6f, 1f, 0.5f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0.3f, 0.1f, 0.6f, 1f, 0.6f }),
                    ArenaT(A.Open, new float[] { 0f, 0.15f, 0.1f, 0.35f, 0.3f, 0.25f, 0.4f, 0.35f, 0.6f, 0.25f, 0.7f, 0.35f, 1f, 0.3f }),
                    ArenaT(A.Round, new float[] { 0f, 0.1f, 0.1f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Smile, new float[] { 0f, -0.1f, 0.1f, -0.3f, 1f, -0.3f }),
                    ArenaT(A.Sweat, new float[] { 0f, 0.3f, 0.2f, 1f, 1f, 1f }),
                    ArenaT(A.Blush, new float[] { 0f, 0.3f, 0.2f, 1f, 1f, 1f }),
                    ArenaT(A.Tongue, new float[] { 0f, 0f, 0.1f, 0.6f, 1f, 0.6f }),
                    ArenaT(A.NH, new float[] { 0f, 0f, 0.1f, 0.7f, 0.85f, 0.7f, 1f, 0f }),
                    ArenaOsc(A.NX, 0f, 0.1f, 0.82f, 8, 0.1f, -0.12f, 0.9f, 0f),
                    ArenaT(A.NZ, new float[] { 0f, 0f, 0.1f, 0.05f, 0.85f, 0.05f, 1f, 0f }),
                    ArenaT(A.NK, new float[] { 0f, 0f, 0.08f, 1f, 0.85f, 1f, 0.95f, 0f, 1f, 0f }),
                    AX.T(A.Up, new ActKey[]
                    {
                        AX.K(0f, 0f, ActEase.InOutQuad), AX.K(0.15f, 0f, ActEase.InOutQuad),
                        AX.K(0.21f, 0.03f, ActEase.OutQuad), AX.K(0.27f, 0f, ActEase.InQuad),
                        AX.K(0.39f, 0.03f, ActEase.OutQuad), AX.K(0.45f, 0f, ActEase.InQuad),
                        AX.K(0.57f, 0.03f, ActEase.OutQuad), AX.K(0.63f, 0f, ActEase.InQuad),
                        AX.K(1f, 0f, ActEase.InOutQuad)
                    }),
                    ArenaT(A.Sy, new float[] { 0f, 0f, 0.15f, 0f, 0.27f, -0.03f, 0.3f, 0f, 0.45f, -0.03f, 0.48f, 0f, 0.63f, -0.03f, 0.66f, 0f, 1f, 0f })
                }),
                ArenaOne("fight.status.burn.yowch", 1.3f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Squeeze, new float[] { 0f, 0.4f, 0.05f, 0.8f, 0.35f, 0.7f, 0.45f, 0f, 1f, 0f }),
                    ArenaT(A.Grit, new float[] { 0f, 0.4f, 0.05f, 0.8f, 0.35f, 0.8f, 0.45f, 0f, 1f, 0f }),
                    ArenaT(A.Open, new float[] { 0f, 0.1f, 0.05f, 0.2f, 0.35f, 0.18f, 0.45f, 0.3f, 0.55f, 0.2f, 0.65f, 0.3f, 0.75f, 0.2f, 1f, 0.25f }),
                    ArenaT(A.Wide, new float[] { 0f, 0.1f, 0.05f, 0.4f, 0.35f, 0.35f, 0.45f, 0.15f, 1f, 0.1f }),
                    ArenaT(A.Smile, new float[] { 0f, -0.2f, 0.05f, -0.6f, 1f, -0.4f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0.4f, 0.05f, 0.9f, 1f, 0.7f }),
                    ArenaT(A.Blush, new float[] { 0f, 0.4f, 0.1f, 1.2f, 1f, 1.1f }),
                    ArenaT(A.Sweat, new float[] { 0f, 0.3f, 0.15f, 0.8f, 1f, 0.9f }),
                    ArenaT(A.Tongue, new float[] { 0f, 0f, 0.45f, 0f, 0.55f, 0.8f, 1f, 0.8f }),
                    ArenaT(A.Lids, new float[] { 0f, 0f, 0.45f, 0f, 0.55f, -0.3f, 1f, -0.3f })
                })
            });

            // chatter holds Grit at 1 and most other tracks from 0.06 to the end. Its Open track
            // is given through ArenaOsc with 20 as the integer argument, the largest in this file
            // (hothot uses 8). In dart, LookX holds each side and then jumps within 0.04: -0.6
            // until 0.22, 0.6 at 0.26, -0.5 at 0.46, 0.5 at 0.64 and 0 at 0.84. LookY has keys at
            // 0.26, 0.46 and 0.64, the same times as those jumps, so retiming LookX means retiming
            // LookY as well.
            Group("fight.status.freeze", new ActClip[]
            {
                ArenaOne("fight.status.freeze.chatter", 1.5f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Grit, new float[] { 0f, 0.6f, 0.06f, 1f, 1f, 1f }),
                    ArenaT(A.Wide, new float[] { 0f, 0.1f, 0.06f, 0.3f, 1f, 0.3f }),
                    ArenaOsc(A.Open, 0.08f, 0.06f, 0.9f, 20, 0.12f, 0.2f, 1f, 0.15f),
                    ArenaT(A.Smile, new float[] { 0f, -0.2f, 0.06f, -0.4f, 1f, -0.4f }),
                    ArenaT(A.Lids, new float[] { 0f, 0f, 0.06f, -0.2f, 1f, -0.2f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0.4f, 0.06f, 0.8f, 1f, 0.8f }),
                    ArenaT(A.Blush, new float[] { 0f, 0.3f, 0.2f, 0.8f, 1f, 0.8f }),
                    ArenaT(A.Shake, new float[] { 0f, 0.3f, 0.06f, 0.6f, 1f, 0.6f })
                }),
                ArenaOne("fight.status.freeze.dart", 1.4f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.LookK, new float[] { 0f, 0.5f, 0.05f, 1f, 0.9f, 1f, 1f, 0.6f }),
                    AX.T(A.LookX, new ActKey[]
                    {
                        AX.K(0f, 0f, ActEase.InOutQuad), AX.K(0.08f, -0.6f, ActEase.OutQuad),
                        AX.K(0.22f, -0.6f, ActEase.InOutQuad), AX.K(0.26f, 0.6f, ActEase.OutQuad),
                        AX.K(0.42f, 0.6f, ActEase.InOutQuad), AX.K(0.46f, -0.5f, ActEase.OutQuad),
                        AX.K(0.6f, -0.5f, ActEase.InOutQuad), AX.K(0.64f, 0.5f, ActEase.OutQuad),
                        AX.K(0.8f, 0.5f, ActEase.InOutQuad), AX.K(0.84f, 0f, ActEase.OutQuad),
                        AX.K(1f, 0f, ActEase.InOutQuad)
                    }),
                    ArenaT(A.LookY, new float[] { 0f, 0f, 0.26f, -0.2f, 0.46f, 0.1f, 0.64f, -0.1f, 1f, 0f }),
                    ArenaT(A.Lids, new float[] { 0f, 0.3f, 0.05f, 0.5f, 1f, 0.45f }),
                    ArenaT(A.Pupil, new float[] { 0f, -0.2f, 0.05f, -0.4f, 1f, -0.4f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0.3f, 0.05f, 0.5f, 1f, 0.5f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0.4f, 0.05f, 0.7f, 1f, 0.7f }),
                    ArenaT(A.Smile, new float[] { 0f, -0.1f, 0.05f, -0.3f, 1f, -0.3f }),
                    ArenaT(A.Wobble, new float[] { 0f, 0.2f, 0.05f, 0.4f, 1f, 0.4f }),
                    ArenaT(A.Puff, new float[] { 0f, 0f, 0.1f, 0.2f, 1f, 0.2f })
                })
            });

            // In queasy, Puff holds about 0.8 until 0.42 and is 0 by 0.5. Round and Open peak at
            // 0.5 inside a 0.46 to 0.62 window, so the Puff release and the Round/Open bump
            // overlap. hunch goes through AX.Join because its parts are ActTrack arrays, as the
            // ActTrack[][] literal requires. AX.Tr wraps the single-channel tracks, and each
            // ArenaBoth call, given two channel ids and one key array, also yields an array.
            // HeadDrop, Crouch and Lean hold from 0.2 to 0.85 and return to 0 at 1. Meanwhile Roll
            // swings to 3, -3 and 3 at 0.3, 0.5 and 0.7.
            Group("fight.status.poison", new ActClip[]
            {
                ArenaOne("fight.status.poison.queasy", 1.6f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Puff, new float[] { 0f, 0.3f, 0.15f, 0.8f, 0.42f, 0.85f, 0.5f, 0f, 1f, 0f }),
                    ArenaT(A.Wobble, new float[] { 0f, 0.2f, 0.1f, 0.7f, 1f, 0.6f }),
                    ArenaT(A.Smile, new float[] { 0f, -0.2f, 0.1f, -0.5f, 1f, -0.5f }),
                    ArenaT(A.Lids, new float[] { 0f, 0f, 0.1f, -0.4f, 1f, -0.4f }),
                    ArenaT(A.LidTilt, new float[] { 0f, 0f, 0.1f, -0.4f, 1f, -0.4f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0.3f, 0.1f, 0.7f, 1f, 0.7f }),
                    ArenaT(A.BrowKnit, new float[] { 0f, 0.2f, 0.1f, 0.5f, 1f, 0.5f }),
                    ArenaT(A.Pupil, new float[] { 0f, 0f, 0.1f, -0.2f, 1f, -0.2f }),
                    ArenaT(A.LookK, new float[] { 0f, 0f, 0.15f, 0.5f, 1f, 0.5f }),
                    ArenaC(A.LookY, 0.3f),
                    ArenaT(A.Round, new float[] { 0f, 0f, 0.46f, 0f, 0.5f, 0.3f, 0.62f, 0f, 1f, 0f }),
                    ArenaT(A.Open, new float[] { 0f, 0f, 0.46f, 0f, 0.5f, 0.1f, 0.62f, 0f, 1f, 0f })
                }),
                ArenaOne("fight.status.poison.hunch", 1.6f, 0.06f, 0.35f, AX.Join(new ActTrack[][]
                {
                    AX.Tr(new ActTrack[]
                    {
                        ArenaT(A.HeadDrop, new float[] { 0f, 0f, 0.2f, 0.12f, 0.85f, 0.12f, 1f, 0f }),
                        ArenaT(A.Crouch, new float[] { 0f, 0f, 0.2f, 0.06f, 0.85f, 0.06f, 1f, 0f }),
                        ArenaT(A.Lean, new float[] { 0f, 0f, 0.2f, 0.05f, 0.85f, 0.05f, 1f, 0f }),
                        ArenaT(A.Roll, new float[] { 0f, 0f, 0.3f, 3f, 0.5f, -3f, 0.7f, 3f, 0.9f, 0f, 1f, 0f }),
                        ArenaT(A.Squeeze, new float[] { 0f, 0.2f, 0.15f, 0.5f, 0.85f, 0.5f, 1f, 0.4f }),
                        ArenaT(A.Wobble, new float[] { 0f, 0.2f, 0.15f, 0.6f, 1f, 0.6f }),
                        ArenaT(A.Puff, new float[] { 0f, 0.2f, 0.15f, 0.5f, 0.6f, 0.5f, 0.7f, 0.2f, 1f, 0.3f }),
                        ArenaT(A.Smile, new float[] { 0f, -0.2f, 0.15f, -0.6f, 1f, -0.6f }),
                        ArenaT(A.BrowIn, new float[] { 0f, 0.3f, 0.15f, 0.7f, 1f, 0.7f })
                    }),
                    ArenaBoth(A.NX, A.FX, new float[] { 0f, 0f, 0.15f, -0.12f, 0.85f, -0.12f, 1f, 0f }),
                    ArenaBoth(A.NY, A.FY, new float[] { 0f, 0f, 0.15f, -0.18f, 0.85f, -0.18f, 1f, 0f }),
                    ArenaBoth(A.NZ, A.FZ, new float[] { 0f, 0f, 0.15f, 0.12f, 0.85f, 0.12f, 1f, 0f }),
                    ArenaBoth(A.NK, A.FK, new float[] { 0f, 0f, 0.12f, 0.9f, 0.85f, 0.9f, 1f, 0f })
                }))
            });

            // dazed drives LookX and LookY with AX.T keys eased InOutSine after a first key eased
            // InOutQuad, the same first-key ease that every AX.T track in this file uses. LookX
            // wanders to -0.4, 0.4 and -0.3 and ends at 0.2 rather than 0, while LookY ends at 0.
            // Both clips set Closed to 0.2 through ArenaC, which takes a single value instead of a
            // key array. The two clips take opposite signs on Wink and BrowAsym. In wobble,
            // HeadYaw peaks at 0.23, 0.46 and 0.69 and Lean at 0.2, 0.45 and 0.7, close but not
            // equal times, and both are 0 from 0.9.
            Group("fight.status.stun", new ActClip[]
            {
                ArenaOne("fight.status.stun.dazed", 1.8f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Lids, new float[] { 0f, -0.2f, 0.1f, -0.5f, 1f, -0.5f }),
                    ArenaT(A.Wink, new float[] { 0f, 0f, 0.1f, 0.35f, 0.5f, 0.25f, 0.8f, 0.4f, 1f, 0.35f }),
                    ArenaC(A.Closed, 0.2f),
                    ArenaT(A.LidTilt, new float[] { 0f, 0f, 0.1f, -0.2f, 1f, -0.2f }),
                    ArenaT(A.BrowAsym, new float[] { 0f, 0f, 0.1f, 0.6f, 0.5f, 0.4f, 1f, 0.6f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0f, 0.1f, -0.2f, 1f, -0.2f }),
                    ArenaT(A.Open, new float[] { 0f, 0.1f, 0.1f, 0.22f, 1f, 0.22f }),
                    ArenaT(A.Smile, new float[] { 0f, 0f, 0.1f, -0.1f, 1f, -0.1f }),
                    ArenaT(A.Tongue, new float[] { 0f, 0f, 0.2f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Pupil, new float[] { 0f, 0f, 0.1f, -0.3f, 1f, -0.3f }),
                    ArenaT(A.LookK, new float[] { 0f, 0f, 0.1f, 0.7f, 1f, 0.7f }),
                    AX.T(A.LookX, new ActKey[]
                    {
                        AX.K(0f, 0f, ActEase.InOutQuad), AX.K(0.25f, -0.4f, ActEase.InOutSine),
                        AX.K(0.5f, 0.4f, ActEase.InOutSine), AX.K(0.75f, -0.3f, ActEase.InOutSine),
                        AX.K(1f, 0.2f, ActEase.InOutSine)
                    }),
                    AX.T(A.LookY, new ActKey[]
                    {
                        AX.K(0f, 0.1f, ActEase.InOutQuad), AX.K(0.35f, -0.2f, ActEase.InOutSine),
                        AX.K(0.65f, 0.2f, ActEase.InOutSine), AX.K(1f, 0f, ActEase.InOutSine)
                    })
                }),
                ArenaOne("fight.status.stun.wobble", 1.8f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaOsc(A.HeadRoll, 0f, 0.12f, 0.81f, 3, 0.15f, -0.15f, 0.95f, 0f),
                    ArenaT(A.HeadYaw, new float[] { 0f, 0f, 0.23f, 0.1f, 0.46f, -0.1f, 0.69f, 0.1f, 0.9f, 0f, 1f, 0f }),
                    ArenaT(A.Lean, new float[] { 0f, 0f, 0.2f, 0.03f, 0.45f, -0.03f, 0.7f, 0.03f, 0.9f, 0f, 1f, 0f }),
                    ArenaT(A.Lids, new float[] { 0f, -0.2f, 0.1f, -0.45f, 1f, -0.45f }),
                    ArenaT(A.Wink, new float[] { 0f, 0f, 0.1f, -0.3f, 1f, -0.3f }),
                    ArenaC(A.Closed, 0.2f),
                    ArenaT(A.Open, new float[] { 0f, 0.1f, 0.1f, 0.25f, 1f, 0.25f }),
                    ArenaT(A.Round, new float[] { 0f, 0.1f, 0.1f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Smile, new float[] { 0f, 0f, 0.1f, -0.2f, 1f, -0.2f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0.2f, 0.1f, 0.5f, 1f, 0.5f }),
                    ArenaT(A.BrowAsym, new float[] { 0f, 0f, 0.1f, -0.5f, 1f, -0.5f })
                })
            });

            // Both shock clips pass 0.03 where most status clips pass 0.06, and zapped's first
            // keys sit at 0.03 and 0.04. In zapped, Tremble, Sy and both ears act in two bursts,
            // one starting near 0.03 and one near 0.33; the second is smaller, for example -0.4 on
            // the ears against -0.5. Up only takes the first burst. Most face tracks then switch
            // between 0.45 and 0.55. In twitch, Wink and BrowAsym share key times and alternate
            // sign per blip: +0.8, -0.8, +0.6 and +0.7, -0.7, +0.5. Closed is set to 0 there.
            Group("fight.status.shock", new ActClip[]
            {
                ArenaOne("fight.status.shock.zapped", 1.2f, 0.03f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Tremble, new float[] { 0f, 0.03f, 0.12f, 0.03f, 0.15f, 0f, 0.3f, 0f, 0.33f, 0.025f, 0.42f, 0.025f, 0.45f, 0f, 1f, 0f }),
                    ArenaT(A.Sy, new float[] { 0f, 0f, 0.03f, 0.06f, 0.1f, 0f, 0.33f, 0.04f, 0.4f, 0f, 1f, 0f }),
                    ArenaT(A.Up, new float[] { 0f, 0f, 0.04f, 0.03f, 0.12f, 0f, 1f, 0f }),
                    ArenaT(A.EarL, new float[] { 0f, 0f, 0.04f, -0.5f, 0.2f, 0f, 0.34f, -0.4f, 0.45f, 0f, 1f, 0f }),
                    ArenaT(A.EarR, new float[] { 0f, 0f, 0.04f, -0.5f, 0.2f, 0f, 0.34f, -0.4f, 0.45f, 0f, 1f, 0f }),
                    ArenaT(A.Lids, new float[] { 0f, 0.6f, 0.03f, 1f, 0.45f, 0.9f, 0.55f, -0.3f, 1f, -0.3f }),
                    ArenaT(A.Pupil, new float[] { 0f, -0.4f, 0.03f, -0.6f, 0.45f, -0.5f, 0.6f, -0.1f, 1f, -0.1f }),
                    ArenaT(A.Shake, new float[] { 0f, 0.6f, 0.03f, 1f, 0.45f, 0.8f, 0.55f, 0.1f, 1f, 0.1f }),
                    ArenaT(A.Grit, new float[] { 0f, 0.6f, 0.03f, 1f, 0.45f, 1f, 0.55f, 0f, 1f, 0f }),
                    ArenaT(A.Open, new float[] { 0f, 0.1f, 0.03f, 0.2f, 0.45f, 0.2f, 0.55f, 0.05f, 1f, 0.05f }),
                    ArenaT(A.Wide, new float[] { 0f, 0.2f, 0.03f, 0.4f, 0.45f, 0.4f, 0.55f, 0f, 1f, 0f }),
                    ArenaT(A.Smile, new float[] { 0f, -0.2f, 0.03f, -0.5f, 1f, -0.3f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0.5f, 0.03f, 1f, 0.45f, 0.9f, 0.55f, 0f, 1f, 0f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0f, 0.45f, 0f, 0.55f, 0.6f, 1f, 0.6f }),
                    ArenaT(A.Sweat, new float[] { 0f, 0f, 0.5f, 0.6f, 1f, 0.6f })
                }),
                ArenaOne("fight.status.shock.twitch", 1.2f, 0.03f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Wink, new float[] { 0f, 0f, 0.08f, 0.8f, 0.16f, 0f, 0.4f, 0f, 0.46f, -0.8f, 0.54f, 0f, 0.72f, 0f, 0.77f, 0.6f, 0.84f, 0f, 1f, 0f }),
                    ArenaC(A.Closed, 0f),
                    ArenaT(A.BrowAsym, new float[] { 0f, 0f, 0.08f, 0.7f, 0.16f, 0f, 0.46f, -0.7f, 0.54f, 0f, 0.77f, 0.5f, 0.84f, 0f, 1f, 0f }),
                    ArenaT(A.Grit, new float[] { 0f, 0.4f, 0.05f, 0.7f, 1f, 0.7f }),
                    ArenaT(A.Open, new float[] { 0f, 0.05f, 0.05f, 0.1f, 1f, 0.1f }),
                    ArenaT(A.Smile, new float[] { 0f, -0.2f, 0.05f, -0.4f, 1f, -0.4f }),
                    ArenaT(A.Shake, new float[] { 0f, 0.3f, 0.05f, 0.5f, 1f, 0.5f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0.3f, 0.05f, 0.5f, 1f, 0.5f })
                })
            });

            // In confused, Lids holds 0.1 but drops to -1 at 0.5, between keys at 0.47 and 0.54.
            // This blip is easy to lose when editing. Around it, LookX crosses from -0.5 to 0.5
            // over 0.45 to 0.55. huh flips several tracks between 0.5 and 0.62: HeadTilt goes from
            // 0.18 to -0.15, BrowAsym from -0.8 to 0.7, and Skew from 0.5 to -0.5. Its NH, NY and
            // NK tracks hold until 0.85 and are 0 at 1. Its ArenaOsc call on NX also carries 0.85
            // among its numbers.
            Group("fight.status.jam", new ActClip[]
            {
                ArenaOne("fight.status.jam.confused", 1.5f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.BrowAsym, new float[] { 0f, 0f, 0.12f, 0.9f, 1f, 0.85f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0f, 0.12f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Skew, new float[] { 0f, 0f, 0.12f, -0.6f, 1f, -0.55f }),
                    ArenaT(A.Smile, new float[] { 0f, 0.1f, 0.12f, -0.1f, 1f, -0.1f }),
                    ArenaT(A.Wobble, new float[] { 0f, 0f, 0.12f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Lids, new float[] { 0f, 0f, 0.12f, 0.1f, 0.47f, 0.1f, 0.5f, -1f, 0.54f, 0.1f, 1f, 0.1f }),
                    ArenaT(A.LookK, new float[] { 0f, 0f, 0.1f, 0.8f, 0.9f, 0.8f, 1f, 0.5f }),
                    ArenaT(A.LookX, new float[] { 0f, 0f, 0.2f, -0.5f, 0.45f, -0.5f, 0.55f, 0.5f, 0.8f, 0.5f, 1f, 0f }),
                    ArenaC(A.LookY, -0.1f),
                    ArenaT(A.Pupil, new float[] { 0f, 0f, 0.12f, -0.1f, 1f, -0.1f })
                }),
                ArenaOne("fight.status.jam.huh", 1.6f, 0.06f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.HeadTilt, new float[] { 0f, 0f, 0.15f, 0.18f, 0.5f, 0.18f, 0.62f, -0.15f, 0.9f, -0.15f, 1f, 0f }),
                    ArenaT(A.NH, new float[] { 0f, 0f, 0.2f, 1f, 0.85f, 1f, 1f, 0f }),
                    ArenaT(A.NY, new float[] { 0f, 0f, 0.2f, 0.25f, 0.85f, 0.25f, 1f, 0f }),
                    ArenaOsc(A.NX, 0f, 0.2f, 0.76f, 7, -0.05f, -0.09f, 0.85f, 0f),
                    ArenaT(A.NK, new float[] { 0f, 0f, 0.18f, 1f, 0.85f, 1f, 1f, 0f }),
                    ArenaT(A.BrowAsym, new float[] { 0f, 0f, 0.15f, -0.8f, 0.5f, -0.8f, 0.62f, 0.7f, 1f, 0.7f }),
                    ArenaT(A.Skew, new float[] { 0f, 0f, 0.15f, 0.5f, 0.5f, 0.5f, 0.62f, -0.5f, 1f, -0.5f }),
                    ArenaT(A.Smile, new float[] { 0f, 0.1f, 0.15f, 0f, 1f, 0f }),
                    ArenaT(A.Round, new float[] { 0f, 0f, 0.15f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Open, new float[] { 0f, 0f, 0.15f, 0.1f, 1f, 0.1f })
                })
            });

            // In dreamy, ArenaC fixes Smile at 0.3 and LookY at -0.4. Most other tracks ease to a
            // held value by 0.15, or by 0.2 for LookK. LookX is the exception and drifts from 0.1
            // to -0.15 at 0.5, then back to 0.1. In float, Up peaks at 0.04 at 0.25 and 0.75,
            // while Roll swings to 4 at 0.25 and -4 at 0.75. Up therefore rises twice per Roll
            // cycle, and both are at 0 at 0.5 and 1. Roll here, as in hunch, uses a much larger
            // scale than the face tracks.
            Group("fight.status.phase", new ActClip[]
            {
                ArenaOne("fight.status.phase.dreamy", 1.6f, 0.08f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Lids, new float[] { 0f, 0f, 0.15f, -0.5f, 1f, -0.5f }),
                    ArenaT(A.Pupil, new float[] { 0f, 0f, 0.15f, 0.5f, 1f, 0.5f }),
                    ArenaT(A.Shine, new float[] { 0f, 0.3f, 0.15f, 1f, 1f, 1f }),
                    ArenaC(A.Smile, 0.3f),
                    ArenaT(A.Cat, new float[] { 0f, 0f, 0.15f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.Open, new float[] { 0f, 0f, 0.15f, 0.1f, 1f, 0.1f }),
                    ArenaT(A.Round, new float[] { 0f, 0f, 0.15f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0f, 0.15f, 0.4f, 1f, 0.4f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0f, 0.15f, 0.3f, 1f, 0.3f }),
                    ArenaT(A.LookK, new float[] { 0f, 0f, 0.2f, 0.8f, 1f, 0.8f }),
                    ArenaC(A.LookY, -0.4f),
                    ArenaT(A.LookX, new float[] { 0f, 0.1f, 0.5f, -0.15f, 1f, 0.1f })
                }),
                ArenaOne("fight.status.phase.float", 1.8f, 0.08f, 0.35f, new ActTrack[]
                {
                    AX.T(A.Up, new ActKey[]
                    {
                        AX.K(0f, 0f, ActEase.InOutQuad), AX.K(0.25f, 0.04f, ActEase.InOutSine),
                        AX.K(0.5f, 0f, ActEase.InOutSine), AX.K(0.75f, 0.04f, ActEase.InOutSine),
                        AX.K(1f, 0f, ActEase.InOutSine)
                    }),
                    AX.T(A.Roll, new ActKey[]
                    {
                        AX.K(0f, 0f, ActEase.InOutQuad), AX.K(0.25f, 4f, ActEase.InOutSine),
                        AX.K(0.5f, 0f, ActEase.InOutSine), AX.K(0.75f, -4f, ActEase.InOutSine),
                        AX.K(1f, 0f, ActEase.InOutSine)
                    }),
                    ArenaT(A.HeadRoll, new float[] { 0f, 0f, 0.3f, 0.1f, 0.6f, -0.1f, 0.9f, 0f, 1f, 0f }),
                    ArenaT(A.Lids, new float[] { 0f, 0f, 0.15f, -0.35f, 1f, -0.35f }),
                    ArenaT(A.Pupil, new float[] { 0f, 0f, 0.15f, 0.4f, 1f, 0.4f }),
                    ArenaT(A.Shine, new float[] { 0f, 0.3f, 0.15f, 0.8f, 1f, 0.8f }),
                    ArenaT(A.Round, new float[] { 0f, 0f, 0.15f, 0.4f, 1f, 0.4f }),
                    ArenaT(A.Open, new float[] { 0f, 0f, 0.15f, 0.15f, 1f, 0.15f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0f, 0.15f, 0.5f, 1f, 0.5f }),
                    ArenaT(A.Smile, new float[] { 0f, 0.3f, 0.15f, 0.2f, 1f, 0.2f })
                })
            });

            // No other group here passes the off pair of 0.1 and 0.3. In phew, Puff holds 0.6 from
            // 0.1 to 0.35 and drops to 0 by 0.45, the key where Round and Open peak. Lids sit at
            // -1 from 0.38 to 0.58, and ChestUp rises to 0.06 and then dips to -0.04 at 0.55. In
            // shake, four ArenaOsc calls drive HeadYaw, Roll and both ears. EarR repeats EarL's
            // arguments but gives their signed pair as -0.3, 0.3 instead of 0.3, -0.3. From 0.55,
            // Smile climbs to 1.1 by 0.65 while Squeeze releases by 0.62.
            Group("fight.status.off", new ActClip[]
            {
                ArenaOne("fight.status.off.phew", 1.3f, 0.1f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Puff, new float[] { 0f, 0f, 0.1f, 0.6f, 0.35f, 0.6f, 0.45f, 0f, 1f, 0f }),
                    ArenaT(A.Round, new float[] { 0f, 0f, 0.4f, 0f, 0.45f, 0.35f, 0.62f, 0f, 1f, 0f }),
                    ArenaT(A.Open, new float[] { 0f, 0f, 0.4f, 0f, 0.45f, 0.15f, 0.62f, 0f, 1f, 0f }),
                    ArenaT(A.Lids, new float[] { 0f, 0f, 0.3f, 0f, 0.38f, -1f, 0.58f, -1f, 0.66f, 0f, 1f, 0f }),
                    ArenaC(A.Closed, 0.3f),
                    ArenaT(A.Smile, new float[] { 0f, 0.6f, 0.4f, 0.7f, 0.65f, 1f, 1f, 1f }),
                    ArenaT(A.BrowIn, new float[] { 0f, 0.3f, 0.4f, 0.5f, 1f, 0.45f }),
                    ArenaT(A.Sweat, new float[] { 0f, 0.4f, 0.5f, 0.3f, 1f, 0f }),
                    ArenaT(A.ChestUp, new float[] { 0f, 0f, 0.1f, 0.06f, 0.35f, 0.06f, 0.55f, -0.04f, 0.8f, -0.02f, 1f, 0f }),
                    ArenaT(A.Sy, new float[] { 0f, 0f, 0.35f, 0.02f, 0.55f, -0.03f, 0.8f, 0f, 1f, 0f })
                }),
                ArenaOne("fight.status.off.shake", 1.2f, 0.1f, 0.3f, new ActTrack[]
                {
                    ArenaOsc(A.HeadYaw, 0f, 0.16f, 0.52f, 6, 0.2f, -0.2f, 0.58f, 0f),
                    ArenaOsc(A.Roll, 0f, 0.2f, 0.56f, 6, 3f, -3f, 0.62f, 0f),
                    ArenaOsc(A.EarL, 0f, 0.16f, 0.46f, 5, 0.3f, -0.3f, 0.56f, 0f),
                    ArenaOsc(A.EarR, 0f, 0.16f, 0.46f, 5, -0.3f, 0.3f, 0.56f, 0f),
                    ArenaT(A.Squeeze, new float[] { 0f, 0f, 0.12f, 0.6f, 0.55f, 0.6f, 0.62f, 0f, 1f, 0f }),
                    ArenaT(A.Smile, new float[] { 0f, 0.5f, 0.55f, 0.5f, 0.65f, 1.1f, 1f, 1.1f }),
                    ArenaT(A.Lower, new float[] { 0f, 0f, 0.6f, 0f, 0.68f, 0.2f, 1f, 0.2f }),
                    ArenaT(A.BrowUp, new float[] { 0f, 0f, 0.62f, 0f, 0.7f, 0.2f, 1f, 0.2f })
                })
            });
        }
    }
}
