
/*
 * Builds the animation clips listed under the ids fight.shout, fight.round.won and
 * fight.round.lost, and hands each set to Group with its id. Every clip id is its group's id plus
 * one more segment, for example fight.shout.haa. Tracks are written three ways: the ArenaT and
 * ArenaC shorthands, or AX.T with AX.K entries that each take an ActEase. The numbers after a
 * channel in ArenaT read as position and value pairs whose positions climb from 0 to 1. This is
 * the same layout as the AX.K entries beside them.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// Passes four shout clips to Group. All four give ArenaOne the same leading numbers, 0.55,
        /// 0.04 and 0.12, so they differ only in their tracks. Haa, hoo and hyah spell out Open
        /// with AX.K entries, giving each entry its own ActEase: OutQuad into the early peak and
        /// InOutQuad after it. In haa, Open runs 0.30 at 0, 0.95 at 0.12, then 0.88, 0.97, 0.90 and
        /// 0.95, which makes it waver instead of holding flat. Hnng gives Open through ArenaT with
        /// an extra middle pair, 0.32 at 0.5, between 0.36 at 0.12 and 0.36 at 1.
        /// </summary>
        static void ArenaShout()
        {
            // As a worked example, ArenaT(A.Wide, 0, 0.1f, 0.12f, 0.55f, 1f, 0.6f) holds the pairs
            // 0.1 at 0, 0.55 at 0.12 and 0.6 at 1. Most of the change therefore happens by
            // position 0.12, and the remainder only drifts by 0.05. In haa, the brow, lid and
            // pupil tracks put their middle pair at 0.1, while Wide, Teeth, Smile and Lower use
            // 0.12, so the upper face reaches its middle value slightly before the mouth. In hnng,
            // Blush is the outlier and reaches 0.35 only at 0.3.
            Group("fight.shout", ArenaOne(
                "fight.shout.haa", 0.55f, 0.04f, 0.12f,
                AX.T(A.Square, AX.K(0.00f, 0.30f, ActEase.InOutQuad), AX.K(0.12f, 1, ActEase.OutQuad), AX.K(1.00f, 1, ActEase.InOutQuad)),
                AX.T(A.Open, AX.K(0.00f, 0.30f, ActEase.InOutQuad), AX.K(0.12f, 0.95f, ActEase.OutQuad), AX.K(0.35f, 0.88f, ActEase.InOutQuad),
                     AX.K(0.60f, 0.97f, ActEase.InOutQuad), AX.K(0.85f, 0.90f, ActEase.InOutQuad), AX.K(1.00f, 0.95f, ActEase.InOutQuad)),
                ArenaT(A.Wide, 0, 0.1f, 0.12f, 0.55f, 1f, 0.6f),
                ArenaT(A.Teeth, 0, 0, 0.12f, 0.45f, 1f, 0.5f),
                ArenaT(A.Smile, 0, 0.6f, 0.12f, 0.1f, 1f, 0.05f),
                ArenaT(A.BrowIn, 0, -0.5f, 0.1f, -1f, 1f, -1f),
                ArenaT(A.BrowKnit, 0, 0.4f, 0.1f, 0.8f, 1f, 0.85f),
                ArenaT(A.LidTilt, 0, 0.4f, 0.1f, 0.9f, 1f, 0.9f),
                ArenaT(A.Lids, 0, 0, 0.1f, 0.15f, 1f, 0.1f),
                ArenaT(A.Lower, 0, 0.1f, 0.12f, 0.3f, 1f, 0.3f),
                ArenaT(A.Pupil, 0, -0.1f, 0.1f, -0.4f, 1f, -0.35f)),
            ArenaOne(
                "fight.shout.hoo", 0.55f, 0.04f, 0.12f,
                AX.T(A.Round, AX.K(0.00f, 0.40f, ActEase.InOutQuad), AX.K(0.14f, 1, ActEase.OutQuad), AX.K(1.00f, 1, ActEase.InOutQuad)),
                AX.T(A.Open, AX.K(0.00f, 0.30f, ActEase.InOutQuad), AX.K(0.14f, 0.78f, ActEase.OutQuad), AX.K(0.40f, 0.72f, ActEase.InOutQuad),
                     AX.K(0.70f, 0.80f, ActEase.InOutQuad), AX.K(1.00f, 0.76f, ActEase.InOutQuad)),
                ArenaT(A.Wide, 0, 0, 0.14f, -0.1f, 1f, -0.1f),
                ArenaT(A.Smile, 0, 0.6f, 0.14f, 0, 1f, 0),
                ArenaT(A.Puff, 0, 0, 0.14f, 0.35f, 1f, 0.3f),
                ArenaT(A.BrowIn, 0, -0.3f, 0.12f, -0.6f, 1f, -0.6f),
                ArenaT(A.BrowUp, 0, 0, 0.12f, 0.25f, 1f, 0.2f),
                ArenaT(A.Lids, 0, 0, 0.12f, 0.3f, 1f, 0.25f),
                ArenaT(A.LidTilt, 0, 0.2f, 0.12f, 0.45f, 1f, 0.45f),
                ArenaT(A.Pupil, 0, 0, 0.12f, -0.25f, 1f, -0.2f)),
            ArenaOne(
                "fight.shout.hnng", 0.55f, 0.04f, 0.12f,
                ArenaT(A.Grit, 0, 0.5f, 0.1f, 1f, 1f, 1f),
                ArenaT(A.Open, 0, 0.15f, 0.12f, 0.36f, 0.5f, 0.32f, 1f, 0.36f),
                ArenaT(A.Wide, 0, 0.2f, 0.12f, 0.5f, 1f, 0.55f),
                ArenaT(A.Smile, 0, 0.4f, 0.12f, -0.35f, 1f, -0.4f),
                ArenaT(A.Squeeze, 0, 0.3f, 0.12f, 0.75f, 1f, 0.8f),
                ArenaT(A.BrowIn, 0, -0.6f, 0.1f, -1f, 1f, -1f),
                ArenaT(A.BrowKnit, 0, 0.5f, 0.1f, 1f, 1f, 1f),
                ArenaT(A.Blush, 0, 0.1f, 0.3f, 0.35f, 1f, 0.45f),
                ArenaT(A.Puff, 0, 0, 0.12f, 0.2f, 1f, 0.25f)),
            ArenaOne(
                "fight.shout.hyah", 0.55f, 0.04f, 0.12f,
                ArenaT(A.Teeth, 0, 0.4f, 0.12f, 1f, 1f, 1f),
                AX.T(A.Open, AX.K(0.00f, 0.20f, ActEase.InOutQuad), AX.K(0.12f, 0.58f, ActEase.OutQuad), AX.K(0.45f, 0.52f, ActEase.InOutQuad),
                     AX.K(0.75f, 0.60f, ActEase.InOutQuad), AX.K(1.00f, 0.56f, ActEase.InOutQuad)),
                ArenaT(A.Wide, 0, 0.1f, 0.12f, 0.45f, 1f, 0.5f),
                ArenaT(A.Smile, 0, 1f, 0.12f, 1.35f, 1f, 1.4f),
                ArenaT(A.Lids, 0, 0, 0.12f, -0.2f, 1f, -0.2f),
                ArenaT(A.LidTilt, 0, 0.3f, 0.12f, 0.7f, 1f, 0.7f),
                ArenaT(A.BrowIn, 0, -0.4f, 0.12f, -0.85f, 1f, -0.85f),
                ArenaT(A.Lower, 0, 0.1f, 0.12f, 0.28f, 1f, 0.3f),
                ArenaT(A.Pupil, 0, 0, 0.12f, -0.3f, 1f, -0.25f))
            );
        }

        /// <summary>
        /// Builds two groups in turn. The six fight.round.won clips are built with ArenaLoop, with
        /// ArenaFade and with one hand-made ActClip. The five fight.round.lost clips all use
        /// ArenaHold. In the won clips, each keyed track ends on the value it started with. For
        /// example, cheer's EarL goes -0.2, 0.10, -0.2, 0.10, -0.2 at quarter steps, and proud's
        /// ChestUp goes 0.14, 0.19, 0.14. This keeps start and end equal, which matches the
        /// ActEnd.Loop set on spin. The lost clips instead finish away from their start, such as
        /// sigh's Lids moving from -0.2 to -0.45.
        /// </summary>
        static void ArenaRound()
        {
            // Spin is the one clip built directly as an ActClip and the only one with Events, a
            // single AX.Ev named spin at 0.06. Its NX and FX keys reach 0.1 at that same 0.06,
            // hold until 0.2 and return to 0 by 0.3. Seal is called on the clip before ArenaFade
            // takes it with 0.2 and 0.3. Cheer and flex give NY and FY identical key lists through
            // two ArenaT calls. In flex, Wink is 0 until 0.4, holds 0.9 from 0.46 to 0.62 and is
            // back to 0 at 0.68. Tremble in flex peaks at 0.004 only around 0.5, the same level
            // laugh keeps constant.
            Group("fight.round.won",
                ArenaLoop("fight.round.won.cheer", 1.28f,
                    ArenaC(A.Lids, -1f), ArenaC(A.Closed, -1f), ArenaC(A.Smile, 1.5f),
                    ArenaOsc(A.Open, 0.55f, 0.125f, 1, 7, 0.7f, 0.55f, 1, 0.55f),
                    ArenaC(A.Wide, 0.35f), ArenaC(A.BrowUp, 0.5f), ArenaC(A.Blush, 0.4f),
                    ArenaT(A.NY, 0, 0, 0.25f, 0.08f, 0.5f, 0, 0.75f, 0.08f, 1f, 0),
                    ArenaT(A.FY, 0, 0, 0.25f, 0.08f, 0.5f, 0, 0.75f, 0.08f, 1f, 0),
                    ArenaC(A.TailWag, 2f), ArenaC(A.TailRate, 3f),
                    ArenaT(A.EarL, 0, -0.2f, 0.25f, 0.10f, 0.5f, -0.2f, 0.75f, 0.10f, 1f, -0.2f),
                    ArenaT(A.EarR, 0, -0.2f, 0.25f, 0.10f, 0.5f, -0.2f, 0.75f, 0.10f, 1f, -0.2f)),
                ArenaLoop("fight.round.won.pump", 1f,
                    ArenaC(A.Teeth, 1f), ArenaT(A.Open, 0, 0.3f, 0.30f, 0.4f, 0.5f, 0.3f, 1f, 0.3f),
                    ArenaC(A.Wide, 0.3f), ArenaC(A.Smile, 1.5f), ArenaC(A.Lids, -0.3f), ArenaC(A.Lower, 0.3f),
                    ArenaC(A.BrowIn, -0.3f), ArenaC(A.BrowUp, 0.2f),
                    AX.T(A.NY, AX.K(0.00f, 0.15f, ActEase.InOutQuad), AX.K(0.20f, 0.25f, ActEase.OutQuad), AX.K(0.35f, -0.15f, ActEase.InQuad), AX.K(0.60f, 0.05f, ActEase.InOutQuad), AX.K(1.00f, 0.15f, ActEase.InOutQuad)),
                    ArenaC(A.NZ, 0.1f), ArenaC(A.NK, 1f),
                    ArenaT(A.Crouch, 0, 0, 0.32f, 0f, 0.38f, 0.07f, 0.5f, 0f, 1f, 0f),
                    ArenaC(A.TailWag, 2f)),
                ArenaLoop("fight.round.won.flex", 1.6f,
                    ArenaC(A.Lids, -0.25f),
                    ArenaT(A.Wink, 0, 0, 0.4f, 0, 0.46f, 0.9f, 0.62f, 0.9f, 0.68f, 0, 1f, 0),
                    ArenaC(A.Closed, -1f), ArenaC(A.Smile, 1.2f), ArenaC(A.Skew, 0.4f), ArenaC(A.BrowAsym, 0.3f),
                    ArenaC(A.Teeth, 0.5f), ArenaC(A.Open, 0.15f), ArenaC(A.Cat, 0.1f),
                    ArenaT(A.NX, 0, 0.2f, 0.5f, 0.24f, 1f, 0.2f), ArenaT(A.FX, 0, 0.2f, 0.5f, 0.24f, 1f, 0.2f),
                    ArenaT(A.NY, 0, 0.05f, 0.5f, 0.1f, 1f, 0.05f), ArenaT(A.FY, 0, 0.05f, 0.5f, 0.1f, 1f, 0.05f),
                    ArenaC(A.NK, 1f), ArenaC(A.FK, 1f),
                    ArenaT(A.ChestUp, 0, 0.15f, 0.5f, 0.18f, 1f, 0.15f),
                    ArenaT(A.Tremble, 0, 0, 0.45f, 0f, 0.5f, 0.004f, 0.55f, 0f, 1f, 0f)),
                ArenaFade(new ActClip
                {
                    Id = "fight.round.won.spin", Dur = 3.2f, End = ActEnd.Loop,
                    Events = new[] { AX.Ev("spin", 0.06f) },
                    Tracks = AX.Tr(
                        ArenaC(A.Lids, -1f), ArenaC(A.Closed, -1f), ArenaC(A.Smile, 1.5f),
                        ArenaC(A.Open, 0.4f), ArenaC(A.Blush, 0.5f), ArenaC(A.BrowUp, 0.4f),
                        ArenaC(A.TailWag, 2.5f), ArenaC(A.TailRate, 3f),
                        ArenaT(A.NX, 0, 0, 0.06f, 0.1f, 0.2f, 0.1f, 0.3f, 0, 1f, 0f),
                        ArenaT(A.FX, 0, 0, 0.06f, 0.1f, 0.2f, 0.1f, 0.3f, 0, 1f, 0f))
                }.Seal(), 0.2f, 0.3f),
                ArenaLoop("fight.round.won.laugh", 1.26f,
                    ArenaC(A.Lids, -1f), ArenaC(A.Closed, -1f), ArenaC(A.Smile, 1.5f), ArenaC(A.Wide, 0.3f),
                    ArenaC(A.BrowIn, 0.3f), ArenaC(A.Blush, 0.6f), ArenaC(A.Tongue, 0.2f),
                    ArenaOsc(A.Open, 0.4f, 1f / 12, 1, 11, 0.75f, 0.4f, 1, 0.4f),
                    ArenaOsc(A.HeadPitch, -0.1f, 1f / 12, 1, 11, -0.18f, -0.1f, 1, -0.1f),
                    ArenaOsc(A.ChestUp, 0, 1f / 12, 1, 11, 0.03f, 0, 1, 0),
                    ArenaC(A.Tremble, 0.004f)),
                ArenaLoop("fight.round.won.proud", 2f,
                    ArenaC(A.Lids, -1f), ArenaC(A.Closed, -0.6f), ArenaC(A.Smile, 1.3f), ArenaC(A.Skew, 0.3f),
                    ArenaC(A.BrowUp, 0.3f), ArenaC(A.Blush, 0.2f), ArenaC(A.Cat, 0.15f),
                    AX.T(A.ChestUp, AX.K(0, 0.14f, ActEase.InOutQuad), AX.K(0.5f, 0.19f, ActEase.InOutSine), AX.K(1, 0.14f, ActEase.InOutSine)),
                    AX.T(A.HeadPitch, AX.K(0, -0.15f, ActEase.InOutQuad), AX.K(0.5f, -0.17f, ActEase.InOutSine), AX.K(1, -0.15f, ActEase.InOutSine)),
                    ArenaC(A.Lean, -0.04f))
            );
            // Stomp collects its tracks with AX.Join from an AX.Tr list and two ArenaBoth calls.
            // Each ArenaBoth takes two channels, NY with FY and NK with FK, and one shared key
            // list. Stomp's Crouch peaks at 0.12 at positions 0.24 and 0.42. Sy dips to -0.06 at
            // 0.25 and 0.43, one hundredth after each Crouch peak. Teary's ChestUp pulses to 0.04
            // at 0.55, 0.66 and 0.78 and is 0 between and after them. Stomp passes 0.15 as
            // ArenaHold's second number, while the other four lost clips pass 0.2.
            Group("fight.round.lost",
                ArenaHold("fight.round.lost.sigh", 1.6f, 0.2f,
                    ArenaT(A.ChestUp, 0, 0, 0.22f, 0.10f, 0.35f, 0.1f, 0.7f, -0.06f, 1f, -0.05f),
                    ArenaT(A.Sy, 0, 0, 0.22f, 0.030f, 0.35f, 0.03f, 0.7f, -0.04f, 1f, -0.035f),
                    ArenaT(A.HeadDrop, 0, 0, 0.35f, 0, 0.75f, 0.08f, 1f, 0.08f),
                    ArenaT(A.Puff, 0, 0, 0.20f, 0.3f, 0.35f, 0.3f, 0.42f, 0, 1f, 0f),
                    ArenaT(A.Round, 0, 0, 0.38f, 0, 0.44f, 0.3f, 0.7f, 0.15f, 0.8f, 0, 1f, 0f),
                    ArenaT(A.Open, 0, 0, 0.38f, 0, 0.44f, 0.15f, 0.7f, 0.08f, 0.8f, 0, 1f, 0f),
                    ArenaT(A.Lids, 0, -0.2f, 0.35f, -0.2f, 0.5f, -0.65f, 0.75f, -0.6f, 1f, -0.45f),
                    ArenaC(A.Closed, 0.4f), ArenaT(A.LidTilt, 0, -0.3f, 0.5f, -0.7f, 1f, -0.7f),
                    ArenaT(A.BrowIn, 0, 0.5f, 0.5f, 0.8f, 1f, 0.8f), ArenaT(A.Smile, 0, -0.3f, 0.5f, -0.5f, 1f, -0.5f),
                    ArenaT(A.LookK, 0, 0, 0.6f, 0.6f, 1f, 0.6f), ArenaC(A.LookY, 0.4f)),
                ArenaHold("fight.round.lost.pout", 1.2f, 0.2f,
                    ArenaT(A.HeadYaw, 0, 0, 0.25f, -0.25f, 1f, -0.25f),
                    ArenaT(A.ArmTuck, 0, 0, 0.3f, 0.4f, 1f, 0.4f),
                    ArenaT(A.Puff, 0, 0, 0.2f, 0.9f, 1f, 0.85f),
                    ArenaT(A.Smile, 0, -0.3f, 0.2f, -0.6f, 1f, -0.6f),
                    ArenaT(A.Round, 0, 0, 0.2f, 0.2f, 1f, 0.2f),
                    ArenaT(A.BrowIn, 0, 0.3f, 0.2f, 0.5f, 1f, 0.5f), ArenaT(A.BrowKnit, 0, 0, 0.2f, 0.6f, 1f, 0.6f),
                    ArenaT(A.LidTilt, 0, 0, 0.2f, 0.3f, 1f, 0.3f), ArenaT(A.Lids, 0, 0, 0.2f, -0.2f, 1f, -0.2f),
                    ArenaT(A.LookK, 0, 0, 0.2f, 0.7f, 1f, 0.7f), ArenaC(A.LookX, 0.6f),
                    ArenaT(A.Blush, 0, 0, 0.4f, 0.5f, 1f, 0.5f)),
                ArenaHold("fight.round.lost.stomp", 1.2f, 0.15f,
                    AX.Join(
                        AX.Tr(
                            ArenaT(A.Crouch, 0, 0, 0.18f, 0f, 0.24f, 0.12f, 0.34f, 0f, 0.42f, 0.12f, 0.52f, 0f, 1f, 0f),
                            ArenaT(A.Sy, 0, 0, 0.22f, 0f, 0.25f, -0.06f, 0.33f, 0f, 0.40f, 0f, 0.43f, -0.06f, 0.51f, 0f, 1f, 0f),
                            ArenaT(A.Squeeze, 0, 0.2f, 0.15f, 0.7f, 0.5f, 0.6f, 0.7f, 0.3f, 1f, 0.3f),
                            ArenaT(A.Grit, 0, 0.3f, 0.15f, 0.9f, 0.5f, 0.8f, 0.7f, 0, 1f, 0f),
                            ArenaT(A.Open, 0, 0.05f, 0.15f, 0.1f, 0.5f, 0.1f, 0.7f, 0, 1f, 0f),
                            ArenaT(A.Smile, 0, -0.3f, 0.15f, -0.7f, 1f, -0.7f),
                            ArenaT(A.BrowIn, 0, -0.5f, 0.15f, -1f, 1f, -0.9f), ArenaT(A.BrowKnit, 0, 0.5f, 0.15f, 1f, 1f, 0.9f),
                            ArenaT(A.Puff, 0, 0, 0.5f, 0, 0.7f, 0.6f, 1f, 0.6f),
                            ArenaT(A.LidTilt, 0, 0.4f, 0.5f, 0.8f, 1f, 0.9f),
                            ArenaT(A.Blush, 0, 0, 0.3f, 0.5f, 1f, 0.5f)),
                        ArenaBoth(A.NY, A.FY, 0, 0, 0.15f, -0.15f, 1f, -0.15f),
                        ArenaBoth(A.NK, A.FK, 0, 0, 0.15f, 0.8f, 1f, 0.8f))),
                ArenaHold("fight.round.lost.hang", 1.8f, 0.2f,
                    AX.T(A.HeadPitch, AX.K(0, 0, ActEase.InOutQuad), AX.K(0.6f, 0.35f, ActEase.InOutSine), AX.K(1, 0.35f, ActEase.InOutQuad)),
                    ArenaT(A.HeadDrop, 0, 0, 0.6f, 0.10f, 1f, 0.10f),
                    ArenaT(A.EarL, 0, 0, 0.5f, 0.4f, 1f, 0.4f), ArenaT(A.EarR, 0, 0, 0.5f, 0.4f, 1f, 0.4f),
                    ArenaT(A.Lids, 0, -0.2f, 0.6f, -0.55f, 1f, -0.55f), ArenaC(A.Closed, 0.3f), ArenaT(A.LidTilt, 0, -0.4f, 0.6f, -1f, 1f, -1f),
                    ArenaT(A.BrowIn, 0, 0.6f, 0.6f, 1f, 1f, 1f), ArenaT(A.Smile, 0, -0.4f, 0.6f, -0.7f, 1f, -0.7f),
                    ArenaT(A.Wobble, 0, 0, 0.6f, 0.2f, 1f, 0.2f),
                    ArenaT(A.LookK, 0, 0, 0.5f, 0.8f, 1f, 0.8f), ArenaC(A.LookY, 0.7f)),
                ArenaHold("fight.round.lost.teary", 1.6f, 0.2f,
                    ArenaT(A.Tears, 0, 0.1f, 0.3f, 0.4f, 0.7f, 0.8f, 1f, 0.8f),
                    ArenaT(A.Wobble, 0, 0.2f, 0.3f, 0.6f, 1f, 0.6f),
                    ArenaT(A.Smile, 0, -0.4f, 0.3f, -0.8f, 1f, -0.8f), ArenaT(A.BrowIn, 0, 0.6f, 0.3f, 1f, 1f, 1f),
                    ArenaT(A.LidTilt, 0, -0.4f, 0.3f, -1f, 1f, -1f), ArenaT(A.Lids, 0, -0.1f, 0.3f, -0.25f, 1f, -0.25f),
                    ArenaT(A.Shake, 0, 0.2f, 0.3f, 0.4f, 1f, 0.35f),
                    ArenaT(A.NH, 0, 0, 0.35f, 1f, 1f, 1f), ArenaT(A.NY, 0, 0, 0.35f, 0.06f, 1f, 0.06f),
                    ArenaT(A.NX, 0, 0, 0.35f, -0.05f, 0.45f, -0.1f, 0.55f, -0.03f, 0.65f, -0.1f, 0.75f, -0.05f, 1f, -0.05f),
                    ArenaT(A.NK, 0, 0, 0.32f, 1f, 1f, 1f),
                    ArenaT(A.ChestUp, 0, 0, 0.5f, 0, 0.55f, 0.04f, 0.6f, 0f, 0.66f, 0.04f, 0.72f, 0f, 0.78f, 0.04f, 0.85f, 0f, 1f, 0f),
                    ArenaT(A.HeadPitch, 0, 0, 0.35f, 0.1f, 1f, 0.1f))
            );
        }
    }
}
