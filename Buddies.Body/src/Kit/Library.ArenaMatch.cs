/*
 * Builds two keyed groups of end-of-match clips. ArenaMatch calls Group once for "fight.match.won"
 * with four ArenaOne clips, then once for "fight.match.lost" with six. Each ArenaOne call passes a
 * dotted key that extends its group's key, a number between 1.6 and 2 that varies per clip, the
 * same 0.12f and 0.35f every time, and then its tracks. The tracks come from ArenaT, ArenaC,
 * ArenaOsc, ArenaLookCam and ArenaBoth. Most clips wrap their tracks in one AX.Join call, while
 * sulk and hang pass them straight to ArenaOne.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// Takes no input and returns nothing, so its only effect is through the two Group calls,
        /// and the won group is always registered before the lost group. After the channel, every
        /// ArenaT call here lists its numbers in pairs whose first members climb from 0 and end at
        /// exactly 1. For example, ArenaT(A.BrowUp, 0, .5f, 1, .45f) gives the pairs (0, .5) and
        /// (1, .45). ArenaBoth takes two channels before the same kind of pairs, and ArenaLookCam
        /// takes the pairs alone. When editing, keep each pair whole and keep the first members
        /// rising.
        /// </summary>
        private static void ArenaMatch()
        {
            // In the laugh clip, Open, HeadPitch and ChestUp share stop times about .058 apart,
            // starting at .058. Open rises to peaks of 1, .95, .9, .85 and .75 while its troughs
            // sink from .6 to .45, and HeadPitch and ChestUp swing at those same times. If the
            // times of one track change, the other two need the same change or they fall out of
            // step. In wave, ArenaOsc on A.NX uses a different argument shape that is not pairs,
            // so it must not be rewritten in the ArenaT layout. In the same clip, Wink stays at 0
            // until .7, reaches .9 by .74, holds until .84 and returns to 0 by .88.
            Group("fight.match.won",
                ArenaOne("fight.match.won.wave", 1.7f, 0.12f, 0.35f, AX.Join(
                    ArenaLookCam(0, 0, 0.2f, 0, 0.26f, 1, 1, 1), AX.Tr(
                    ArenaT(A.Lids, 0, -1, 0.2f, -1, 0.24f, .15f, 1, .1f),
                    ArenaC(A.Closed, -1),
                    ArenaT(A.Smile, 0, 1.6f, 0.2f, 1.6f, 0.3f, 1.5f, 1, 1.5f),
                    ArenaT(A.Open, 0, .6f, 0.2f, .6f, 0.3f, .3f, 1, .25f),
                    ArenaT(A.Wide, 0, .4f, 0.2f, .4f, 0.3f, .15f, 1, .1f),
                    ArenaT(A.Lower, 0, 0, 0.22f, 0, 0.3f, .3f, 1, .3f),
                    ArenaT(A.BrowUp, 0, .5f, 1, .45f), ArenaT(A.Blush, 0, .3f, .4f, .5f, 1, .5f),
                    ArenaT(A.Wink, 0, 0, 0.7f, 0, 0.74f, .9f, 0.84f, .9f, 0.88f, 0, 1, 0),
                    ArenaT(A.Cat, 0, 0, .7f, 0, .75f, .3f, .9f, .3f, 1, 0),
                    ArenaT(A.NY, 0, 0, .22f, 0, .3f, .22f, .7f, .22f, .8f, 0, 1, 0),
                    ArenaOsc(A.NX, 0, .35f, .65f, 5, 0.14f, -0.14f, .72f, 0),
                    ArenaT(A.NZ, 0, 0, .3f, .08f, .7f, .08f, .8f, 0, 1, 0),
                    ArenaT(A.NK, 0, 0, .25f, 0, .3f, 1, .72f, 1, .82f, 0, 1, 0),
                    ArenaT(A.HeadTilt, 0, 0, .3f, .08f, .8f, .08f, 1, 0),
                    ArenaT(A.TailWag, 0, 0, .1f, 2, .9f, 2, 1, 0), ArenaT(A.TailRate, 0, 0, .1f, 3, .9f, 3, 1, 0)))),
                ArenaOne("fight.match.won.thumbs", 1.6f, 0.12f, 0.35f, AX.Join(
                    ArenaLookCam(0, 0, 0.15f, 1, 1, 1), AX.Tr(
                    ArenaT(A.Teeth, 0, .5f, 0.2f, 1, 1, 1), ArenaT(A.Open, 0, .2f, 0.2f, .3f, 1, .28f),
                    ArenaT(A.Wide, 0, .1f, 0.2f, .3f, 1, .3f), ArenaT(A.Smile, 0, 1.3f, 0.2f, 1.5f, 1, 1.5f),
                    // the playful wink
                    ArenaT(A.Wink, 0, 0, .35f, 0, .4f, .9f, .62f, .9f, .68f, 0, 1, 0), ArenaC(A.Closed, -1),
                    ArenaT(A.Blush, 0, 0, .3f, .4f, 1, .4f), ArenaT(A.BrowUp, 0, .2f, 1, .3f),
                    ArenaT(A.NZ, 0, 0, .25f, .3f, .8f, .3f, .92f, 0, 1, 0),
                    ArenaT(A.NY, 0, 0, .25f, .12f, .8f, .12f, .92f, 0, 1, 0),
                    ArenaT(A.NX, 0, 0, .25f, -.05f, .8f, -.05f, 1, 0), ArenaT(A.NK, 0, 0, .2f, 1, .82f, 1, .94f, 0, 1, 0)))),
                ArenaOne("fight.match.won.laugh", 1.8f, 0.12f, 0.35f, AX.Join(
                    ArenaLookCam(0, 0, .68f, 0, .74f, 1, 1, 1), AX.Tr(
                    ArenaT(A.Lids, 0, -1, .66f, -1, .72f, .1f, 1, .1f), ArenaC(A.Closed, -1),
                    ArenaT(A.Open, 0, .6f, 0.058f, 1, 0.117f, .6f, 0.175f, .95f, 0.233f, .6f, 0.292f, .9f, 0.35f, .55f, 0.408f, .85f, 0.467f, .5f, 0.525f, .75f, 0.583f, .45f, 0.65f, .35f, .75f, .3f, 1, .28f),
                    ArenaT(A.Wide, 0, .6f, .6f, .5f, .7f, .25f, 1, .2f), ArenaT(A.Smile, 0, 1.6f, 1, 1.5f),
                    ArenaT(A.Tongue, 0, .3f, .6f, .2f, .7f, 0, 1, 0),
                    ArenaT(A.BrowIn, 0, .3f, .6f, .3f, .7f, 0, 1, 0), ArenaT(A.BrowUp, 0, .3f, 1, .4f),
                    ArenaT(A.Blush, 0, .8f, 1, .7f), ArenaT(A.Tears, 0, 0, .2f, .3f, .6f, .35f, 1, .3f),
                    ArenaT(A.Lower, 0, 0, .7f, 0, .76f, .3f, 1, .3f),
                    ArenaT(A.HeadPitch, 0, -.1f, 0.058f, -.2f, 0.117f, -.1f, 0.175f, -.19f, 0.233f, -.1f, 0.292f, -.18f, 0.35f, -.1f, 0.408f, -.16f, 0.467f, -.08f, 0.525f, -.12f, .6f, -.05f, .72f, 0, 1, 0),
                    ArenaT(A.ChestUp, 0, 0, 0.058f, .03f, 0.117f, 0, 0.175f, .03f, 0.233f, 0, 0.292f, .03f, 0.35f, 0, 0.408f, .02f, 0.467f, 0, 1, 0),
                    ArenaT(A.NX, 0, 0, .72f, 0, .78f, .1f, .84f, -.1f, .9f, .1f, .96f, 0, 1, 0),
                    ArenaT(A.NY, 0, 0, .7f, 0, .76f, .18f, .95f, .18f, 1, 0), ArenaT(A.NK, 0, 0, .7f, 0, .75f, 1, .95f, 1, 1, 0)))),
                ArenaOne("fight.match.won.bow", 1.7f, 0.12f, 0.35f, AX.Join(
                    ArenaLookCam(0, 0, .7f, 0, .76f, 1, 1, 1), AX.Tr(
                    ArenaT(A.Lids, 0, -.2f, .3f, -.2f, 0.35f, -1, .65f, -1, .72f, .1f, 1, .1f), ArenaC(A.Closed, .6f),
                    ArenaT(A.Smile, 0, 1.3f, 1, 1.4f), ArenaT(A.Lower, 0, .2f, 1, .25f),
                    ArenaT(A.Blush, 0, .2f, .7f, .5f, 1, .6f), ArenaT(A.BrowUp, 0, .2f, 1, .3f),
                    ArenaT(A.Pitch, 0, 0, .25f, 0, .45f, 18, .62f, 18, .8f, 0, 1, 0),
                    ArenaT(A.HeadPitch, 0, 0, .25f, 0, .45f, .25f, .62f, .25f, .8f, 0, 1, 0),
                    ArenaT(A.NH, 0, 0, .25f, .5f, .7f, .5f, .85f, 0, 1, 0),
                    ArenaT(A.NY, 0, 0, .25f, -.1f, .7f, -.1f, .85f, 0, 1, 0), ArenaT(A.NX, 0, 0, .25f, -.12f, .7f, -.12f, .85f, 0, 1, 0),
                    ArenaT(A.NK, 0, 0, .22f, .8f, .72f, .8f, .86f, 0, 1, 0)))));
            // In cry, stomp, sorry and goodsport, ArenaBoth calls follow the AX.Tr call inside
            // AX.Join, while sulk and hang list only ArenaT and ArenaC calls directly. In cry, the
            // NX and FX lists share their stop times but trade -.1 and -.04 at each middle stop
            // from .56 to .8, so the two values alternate against each other rather than matching.
            // In stomp, Crouch reaches .12 at .36 and .52, and Sy reaches -.06 one hundredth later
            // at .37 and .53. Shifting one of these dips without the other breaks that pairing.
            Group("fight.match.lost",
                ArenaOne("fight.match.lost.cry", 2, 0.12f, 0.35f, AX.Join(
                    AX.Tr(
                    ArenaT(A.Squeeze, 0, 0, .2f, 0, .32f, .65f, 1, .6f), // crying, squeezed shut
                    ArenaT(A.Lids, 0, .2f, .15f, .1f, .3f, -.2f, 1, -.2f),
                    ArenaT(A.Pupil, 0, -.2f, .15f, -.3f, 1, -.3f),
                    ArenaT(A.Tears, 0, 0, .15f, .3f, .4f, .8f, .6f, 1, 1, 1),
                    ArenaT(A.Wobble, 0, .2f, .2f, .5f, .35f, .85f, 1, .8f),
                    ArenaT(A.Smile, 0, -.3f, .2f, -.6f, .35f, -1, 1, -1),
                    ArenaT(A.Open, 0, 0, .2f, .1f, .35f, .45f, .45f, .3f, .52f, .45f, .6f, .3f, .68f, .45f, .76f, .25f, 1, .35f),
                    ArenaT(A.Square, 0, 0, .3f, 0, .38f, .45f, 1, .4f), ArenaT(A.Wide, 0, 0, .3f, .1f, .38f, .3f, 1, .28f),
                    ArenaT(A.BrowIn, 0, .4f, .2f, .8f, .35f, 1, 1, 1), ArenaT(A.BrowKnit, 0, 0, .3f, .3f, .38f, .6f, 1, .6f),
                    ArenaT(A.Blush, 0, 0, .4f, .6f, 1, .7f),
                    ArenaT(A.ChestUp, 0, 0, .4f, 0, .44f, .05f, .48f, .01f, .52f, .06f, .56f, .02f, .6f, .07f, .8f, -.03f, .9f, 0, 1, 0),
                    ArenaT(A.Tremble, 0, 0, .4f, 0, .45f, .005f, .9f, .005f, 1, 0),
                    ArenaT(A.HeadPitch, 0, 0, .3f, .12f, .92f, .12f, 1, 0),
                    // the no, eased in like a real shake
                    ArenaT(A.NX, 0, 0, .35f, 0, .48f, -.07f, .56f, -.1f, .64f, -.04f, .72f, -.1f, .8f, -.04f, .92f, -.07f, 1, 0),
                    ArenaT(A.FX, 0, 0, .35f, 0, .48f, -.07f, .56f, -.04f, .64f, -.1f, .72f, -.04f, .8f, -.1f, .92f, -.07f, 1, 0)),
                    ArenaBoth(A.NH, A.FH, 0, 0, .35f, 0, .48f, 1, .92f, 1, 1, 0),
                    ArenaBoth(A.NY, A.FY, 0, 0, .35f, 0, .48f, .07f, .92f, .07f, 1, 0),
                    ArenaBoth(A.NK, A.FK, 0, 0, .35f, 0, .45f, 1, .92f, 1, 1, 0))),
                ArenaOne("fight.match.lost.sulk", 1.6f, 0.12f, 0.35f,
                    ArenaT(A.ArmTuck, 0, 0, .3f, .6f, .9f, .6f, 1, 0),
                    ArenaT(A.HeadYaw, 0, 0, .2f, 0, .4f, -.3f, .9f, -.3f, 1, 0),
                    ArenaT(A.HeadPitch, 0, 0, .4f, .1f, .9f, .1f, 1, 0),
                    ArenaT(A.Lids, 0, .2f, .15f, .1f, .35f, -.3f, 1, -.3f),
                    ArenaT(A.Puff, 0, 0, .2f, 0, .38f, .8f, 1, .8f),
                    ArenaT(A.Smile, 0, -.2f, .3f, -.6f, 1, -.6f), ArenaT(A.BrowIn, 0, .3f, .3f, -.4f, 1, -.4f),
                    ArenaT(A.BrowKnit, 0, 0, .35f, .5f, 1, .5f), ArenaT(A.LidTilt, 0, 0, .35f, .4f, 1, .4f),
                    ArenaT(A.LookK, 0, 0, .3f, .8f, 1, .8f), ArenaC(A.LookX, .8f), ArenaT(A.Blush, 0, 0, .4f, .4f, 1, .45f),
                    ArenaT(A.Round, 0, 0, .38f, .2f, 1, .2f)),
                ArenaOne("fight.match.lost.hang", 1.9f, 0.12f, 0.35f,
                    ArenaT(A.ChestUp, 0, 0, .12f, .1f, .3f, .1f, .6f, -.06f, .9f, -.05f, 1, 0),
                    ArenaT(A.Sy, 0, 0, .12f, .03f, .3f, .03f, .6f, -.04f, .9f, -.035f, 1, 0),
                    ArenaT(A.HeadPitch, 0, 0, .3f, 0, .7f, .35f, .92f, .35f, 1, 0),
                    ArenaT(A.HeadDrop, 0, 0, .3f, 0, .7f, .12f, .92f, .12f, 1, 0),
                    ArenaT(A.EarL, 0, 0, .35f, 0, .7f, .4f, .92f, .4f, 1, 0), ArenaT(A.EarR, 0, 0, .35f, 0, .7f, .4f, .92f, .4f, 1, 0),
                    ArenaT(A.Puff, 0, 0, .1f, .3f, .28f, .3f, .34f, 0, 1, 0),
                    ArenaT(A.Round, 0, 0, .3f, 0, .36f, .3f, .6f, .15f, .7f, 0, 1, 0),
                    ArenaT(A.Open, 0, 0, .3f, 0, .36f, .2f, .6f, .1f, .7f, 0, 1, 0),
                    ArenaT(A.Lids, 0, .2f, .3f, 0, .45f, -.7f, .7f, -.6f, 1, -.5f), ArenaC(A.Closed, .4f),
                    ArenaT(A.LidTilt, 0, -.2f, .45f, -.7f, 1, -1),
                    ArenaT(A.BrowIn, 0, .4f, .45f, .9f, 1, 1),
                    ArenaT(A.Smile, 0, -.3f, .45f, -.6f, 1, -.7f),
                    ArenaT(A.LookK, 0, 0, .5f, .8f, 1, .8f), ArenaC(A.LookY, .7f)),
                ArenaOne("fight.match.lost.stomp", 1.7f, 0.12f, 0.35f, AX.Join(
                    AX.Tr(
                    ArenaT(A.Crouch, 0, 0, .3f, 0, .36f, .12f, .44f, 0, .52f, .12f, .6f, 0, 1, 0),
                    ArenaT(A.Sy, 0, 0, .34f, 0, .37f, -.06f, .44f, 0, .5f, 0, .53f, -.06f, .6f, 0, 1, 0),
                    ArenaT(A.HeadYaw, 0, 0, .65f, 0, .78f, -.25f, .92f, -.25f, 1, 0),
                    ArenaT(A.Squeeze, 0, 0, .2f, .3f, .3f, .8f, .62f, .7f, .72f, .2f, 1, .2f),
                    ArenaT(A.Grit, 0, 0, .25f, .4f, .3f, 1, .62f, .9f, .72f, 0, 1, 0),
                    ArenaT(A.Open, 0, 0, .25f, .1f, .3f, .2f, .62f, .18f, .72f, 0, 1, 0),
                    ArenaT(A.Wide, 0, 0, .3f, .35f, .62f, .3f, .72f, 0, 1, 0),
                    ArenaT(A.Smile, 0, -.2f, .3f, -.8f, 1, -.7f),
                    ArenaT(A.BrowIn, 0, .3f, .25f, -.6f, .3f, -1, 1, -.9f),
                    ArenaT(A.BrowKnit, 0, 0, .3f, 1, 1, .9f),
                    ArenaT(A.Puff, 0, 0, .62f, .2f, .75f, .8f, 1, .8f),
                    ArenaT(A.Blush, 0, 0, .3f, .6f, 1, .6f), ArenaT(A.Shake, 0, 0, .3f, .3f, .62f, .3f, .7f, 0, 1, 0),
                    ArenaT(A.LookK, 0, 0, .7f, 0, .8f, .6f, 1, .6f), ArenaC(A.LookX, .6f),
                    ArenaT(A.LidTilt, 0, 0, .3f, .8f, 1, .8f)),
                    ArenaBoth(A.NY, A.FY, 0, 0, .25f, -.15f, .85f, -.15f, 1, 0),
                    ArenaBoth(A.NK, A.FK, 0, 0, .25f, .9f, .85f, .9f, 1, 0))),
                ArenaOne("fight.match.lost.sorry", 1.8f, 0.12f, 0.35f, AX.Join(
                    ArenaLookCam(0, 0, .2f, 0, .3f, 1, 1, 1), AX.Tr(
                    ArenaT(A.Lids, 0, .2f, .2f, 0, .24f, -1, .29f, -.1f, 1, -.1f),
                    ArenaT(A.Tears, 0, 0, .3f, .35f, 1, .45f), ArenaT(A.Smile, 0, -.3f, .25f, -.4f, .45f, .3f, 1, .3f), ArenaT(A.Wobble, 0, .2f, .4f, .6f, 1, .6f),
                    ArenaT(A.BrowIn, 0, .5f, .3f, 1, 1, 1), ArenaT(A.BrowUp, 0, 0, .3f, .3f, 1, .3f),
                    ArenaT(A.LidTilt, 0, -.3f, .3f, -.7f, 1, -.7f), ArenaT(A.Blush, 0, 0, .4f, .6f, 1, .6f),
                    ArenaT(A.Shine, 0, 0, .4f, .6f, 1, .6f),
                    ArenaT(A.HeadTilt, 0, 0, .35f, .12f, .9f, .12f, 1, 0),
                    ArenaT(A.HeadPitch, 0, 0, .55f, 0, .62f, .12f, .72f, 0, 1, 0)),
                    ArenaBoth(A.NX, A.FX, 0, 0, .3f, -.1f, .9f, -.1f, 1, 0),
                    ArenaBoth(A.NY, A.FY, 0, 0, .3f, -.05f, .9f, -.05f, 1, 0),
                    ArenaBoth(A.NZ, A.FZ, 0, 0, .3f, .08f, .9f, .08f, 1, 0),
                    ArenaBoth(A.NK, A.FK, 0, 0, .28f, .7f, .9f, .7f, 1, 0))),
                ArenaOne("fight.match.lost.goodsport", 1.8f, 0.12f, 0.35f, AX.Join(
                    AX.Tr(
                    ArenaT(A.Lids, 0, .2f, .2f, -.3f, .3f, -.2f, 1, -.2f),
                    ArenaT(A.LidTilt, 0, -.2f, .3f, -.3f, 1, -.3f),
                    ArenaT(A.Smile, 0, -.3f, .3f, -.1f, .5f, .2f, 1, .2f),
                    ArenaT(A.Skew, 0, 0, .5f, .2f, 1, .2f),
                    ArenaT(A.BrowIn, 0, .4f, .3f, .6f, 1, .6f),
                    ArenaT(A.Wobble, 0, .1f, .5f, .15f, 1, .15f),
                    ArenaT(A.Puff, 0, 0, .08f, .3f, .2f, .3f, .26f, 0, 1, 0),
                    ArenaT(A.HeadPitch, 0, 0, .4f, 0, .5f, .25f, .6f, 0, 1, 0),
                    ArenaT(A.ChestUp, 0, 0, .08f, .07f, .2f, .07f, .35f, -.03f, .5f, 0, 1, 0)),
                    ArenaBoth(A.NX, A.FX, 0, 0, .55f, -.14f, .62f, -.02f, .7f, -.14f, .77f, -.02f, .84f, -.14f, .92f, -.1f, 1, 0),
                    ArenaBoth(A.NZ, A.FZ, 0, 0, .55f, .15f, .92f, .15f, 1, 0),
                    ArenaBoth(A.NY, A.FY, 0, 0, .55f, .05f, .92f, .05f, 1, 0),
                    ArenaBoth(A.NK, A.FK, 0, 0, .5f, 1, .92f, 1, 1, 0))));
        }
    }
}
