/*
 * Builds the hurt reactions for the fight set as seven named groups: light, heavy, crit, weak,
 * resist, immune and guarded. Each group holds two or three clips. Each clip comes from ArenaOne,
 * which takes a dotted name, three numbers and the clip's tracks. Each track names one member of A
 * and then lists its values across the clip. ArenaHurt is the only method here, and it uses no
 * field of its own.
 */
using static Buddies.Body.Kit.AX;

namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// Makes seven Group calls in a fixed order and returns nothing, so whatever those calls do
        /// is its whole effect. Each group's name is the prefix of every clip name inside it, one
        /// dotted segment shorter; for example, "fight.hurt.light" holds "fight.hurt.light.ow". The
        /// last two ArenaOne numbers are 0.03 and 0.3 in every clip except the immune ones, which
        /// use 0.05 and 0.3. The first number varies by group: 0.85 to 1 for light and up to 1.3
        /// for crit and weak.
        /// </summary>
        static void ArenaHurt()
        {
            // Three light clips. The numbers after each member of A read as position/value pairs,
            // starting at position 0 and rising to 1. Worked through, ow's Open track gives .1 at
            // 0, .28 at .06, .25 at .4, .12 at .7 and .05 at 1, so it jumps early and then eases
            // off. ArenaC takes a single value with no positions, as with Closed at -.6. Squeeze
            // in ow and wince is written with T and K instead, where each key carries its own
            // ActEase: OutQuad on the second key and InOutQuad on the others.
            Group("fight.hurt.light", new ActClip[]
            {
                ArenaOne("fight.hurt.light.ow", 0.9f, 0.03f, 0.3f, new ActTrack[]
                {
                    T(A.Squeeze, new ActKey[]{K(0, .4f, ActEase.InOutQuad), K(.06f, 1, ActEase.OutQuad), K(.35f, .9f, ActEase.InOutQuad), K(.55f, .45f, ActEase.InOutQuad), K(.8f, .2f, ActEase.InOutQuad), K(1, .1f, ActEase.InOutQuad)}),
                    ArenaT(A.Wink, 0, 0f, .35f, 0f, .5f, .85f, .75f, .6f, 1f, 0f), ArenaC(A.Closed, -.6f),
                    ArenaT(A.Lower, 0, 0f, .4f, 0f, .55f, .4f, 1f, .2f), ArenaT(A.Square, 0, .2f, .06f, .5f, .4f, .45f, .7f, .2f, 1f, 0f),
                    ArenaT(A.Open, 0, .1f, .06f, .28f, .4f, .25f, .7f, .12f, 1f, .05f), ArenaT(A.Wide, 0, 0f, .06f, .1f, .5f, .08f, 1f, 0f),
                    ArenaT(A.Smile, 0, -.2f, .06f, -.6f, .6f, -.5f, 1f, -.3f), ArenaT(A.BrowIn, 0, .4f, .06f, .8f, .6f, .7f, 1f, .4f),
                    ArenaT(A.BrowKnit, 0, .5f, .06f, 1f, .6f, .8f, 1f, .4f),
                }),
                ArenaOne("fight.hurt.light.wince", 0.85f, 0.03f, 0.3f, new ActTrack[]
                {
                    T(A.Squeeze, new ActKey[]{K(0, .3f, ActEase.InOutQuad), K(.06f, .8f, ActEase.OutQuad), K(.5f, .7f, ActEase.InOutQuad), K(.8f, .2f, ActEase.InOutQuad), K(1, 0, ActEase.InOutQuad)}),
                    ArenaT(A.Grit, 0, .3f, .06f, 1f, .6f, .9f, .85f, .3f, 1f, 0f), ArenaT(A.Open, 0, .05f, .06f, .15f, .6f, .13f, .85f, .06f, 1f, 0f),
                    ArenaT(A.Wide, 0, 0f, .06f, .12f, 1f, .1f), ArenaT(A.Smile, 0, -.1f, .06f, -.5f, .7f, -.45f, 1f, -.25f),
                    ArenaT(A.BrowIn, 0, .3f, .06f, .6f, .7f, .5f, 1f, .3f), ArenaT(A.BrowKnit, 0, .4f, .06f, 1f, .7f, .8f, 1f, .4f),
                    ArenaT(A.Lids, 0, 0f, .6f, 0f, .8f, -.2f, 1f, -.15f),
                }),
                ArenaOne("fight.hurt.light.yelp", 1f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0, .3f, .05f, .6f, .12f, .5f, .2f, 0f, 1f, -.1f), ArenaT(A.Pupil, 0, -.2f, .05f, -.4f, .2f, -.2f, 1f, 0f),
                    ArenaT(A.BrowUp, 0, .3f, .05f, .7f, .2f, .2f, 1f, 0f), ArenaT(A.Round, 0, .3f, .05f, .7f, .18f, .4f, .3f, 0f, 1f, 0f),
                    ArenaT(A.Open, 0, .1f, .05f, .25f, .18f, .15f, .3f, .05f, 1f, 0f),
                    ArenaT(A.Squeeze, 0, 0f, .12f, 0f, .22f, .7f, .5f, .5f, .7f, .1f, 1f, 0f),
                    ArenaT(A.Smile, 0, .2f, .05f, 0f, .22f, -.4f, 1f, -.5f),
                    ArenaT(A.Puff, 0, 0f, .45f, 0f, .6f, .4f, 1f, .35f),
                    ArenaT(A.BrowIn, 0, 0f, .2f, .7f, 1f, .6f), ArenaT(A.BrowKnit, 0, 0f, .2f, .6f, 1f, .4f),
                }),
            });
            // Three heavy clips. In aah, Squeeze holds at 1 from .04 to .35 and then drops to .2
            // by .45. Lids, LidTilt, Tears and Wobble stay at 0 until about .4 to .45 and only
            // then rise, so the second look begins as the first one fades. If the first phase is
            // moved, those start positions must move with it. In oof the order is reversed: Lids,
            // Pupil, BrowUp and Round peak near .05 to .25, while Squeeze and Grit stay at 0 until
            // .25 and .28.
            Group("fight.hurt.heavy", new ActClip[]
            {
                ArenaOne("fight.hurt.heavy.aah", 1.2f, 0.03f, 0.3f, new ActTrack[]
                {
                    T(A.Squeeze, new ActKey[]{K(0, .5f, ActEase.InOutQuad), K(.04f, 1, ActEase.OutQuad), K(.35f, 1, ActEase.InOutQuad), K(.45f, .2f, ActEase.InOutQuad), K(1, 0, ActEase.InOutQuad)}),
                    ArenaT(A.Square, 0, .3f, .04f, 1f, .35f, .9f, .5f, .3f, 1f, .1f),
                    T(A.Open, new ActKey[]{K(0, .3f, ActEase.InOutQuad), K(.05f, .8f, ActEase.OutQuad), K(.3f, .75f, ActEase.InOutQuad), K(.45f, .25f, ActEase.InOutQuad), K(1, .18f, ActEase.InOutQuad)}),
                    ArenaT(A.Wide, 0, .1f, .05f, .5f, .35f, .45f, .5f, .15f, 1f, .1f),
                    ArenaT(A.Smile, 0, -.3f, .05f, -.6f, 1f, -.7f),
                    ArenaT(A.BrowIn, 0, .6f, .05f, 1f, 1f, 1f), ArenaT(A.BrowKnit, 0, .5f, .05f, 1f, .6f, .8f, 1f, .6f),
                    ArenaT(A.Lids, 0, 0f, .4f, 0f, .5f, -.3f, 1f, -.3f), ArenaT(A.LidTilt, 0, 0f, .4f, 0f, .5f, -.6f, 1f, -.6f),
                    ArenaT(A.Tears, 0, 0f, .4f, 0f, .6f, .4f, 1f, .45f), ArenaT(A.Wobble, 0, 0f, .45f, 0f, .55f, .4f, 1f, .35f),
                    ArenaT(A.Blush, 0, 0f, .1f, .3f, 1f, .3f),
                }),
                ArenaOne("fight.hurt.heavy.oof", 1.1f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0, .2f, .05f, .5f, .2f, .4f, .3f, 0f, 1f, -.2f),
                    ArenaT(A.Pupil, 0, -.3f, .05f, -.5f, .25f, -.4f, 1f, -.1f),
                    ArenaT(A.BrowUp, 0, .3f, .05f, .6f, .25f, .4f, .35f, 0f, 1f, 0f),
                    ArenaT(A.Open, 0, .2f, .05f, .5f, .25f, .45f, .35f, .15f, 1f, .12f),
                    ArenaT(A.Round, 0, .3f, .05f, .6f, .25f, .5f, .35f, 0f, 1f, 0f),
                    ArenaT(A.Squeeze, 0, 0f, .25f, 0f, .35f, .8f, .7f, .6f, 1f, .3f),
                    ArenaT(A.Grit, 0, 0f, .28f, 0f, .35f, .8f, .8f, .7f, 1f, .5f),
                    ArenaT(A.Smile, 0, 0f, .05f, -.2f, .35f, -.5f, 1f, -.5f),
                    ArenaT(A.Sweat, 0, 0f, .3f, .5f, 1f, .5f), ArenaT(A.BrowIn, 0, .2f, .3f, .8f, 1f, .8f),
                    ArenaT(A.BrowKnit, 0, 0f, .3f, .8f, 1f, .7f),
                }),
                ArenaOne("fight.hurt.heavy.grit", 1.2f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Grit, 0, .5f, .04f, 1f, .6f, 1f, 1f, .6f), ArenaT(A.Open, 0, .15f, .04f, .3f, .6f, .28f, 1f, .2f),
                    ArenaT(A.Wide, 0, .2f, .04f, .55f, .6f, .5f, 1f, .3f), ArenaT(A.Smile, 0, -.3f, .04f, -.7f, 1f, -.65f),
                    ArenaT(A.Squeeze, 0, .5f, .04f, .9f, .45f, .85f, .6f, .3f, 1f, .2f),
                    ArenaT(A.Lids, 0, 0f, .5f, 0f, .62f, -.4f, 1f, -.35f),
                    ArenaT(A.Lower, 0, 0f, .5f, 0f, .62f, .45f, 1f, .4f),
                    ArenaT(A.Tears, 0, 0f, .5f, 0f, .7f, .35f, 1f, .38f),
                    ArenaT(A.BrowIn, 0, .6f, .04f, 1f, 1f, .9f), ArenaT(A.BrowKnit, 0, .6f, .04f, 1f, 1f, .9f),
                    ArenaT(A.Blush, 0, 0f, .2f, .4f, 1f, .35f),
                }),
            });
            // Three crit clips, which carry more keys per track than the lighter groups. Shock's
            // Lids track has seven pairs, going up to 1 by .03, holding to .12, falling to 0 at
            // .2, holding to .55 and then sinking to -.3 by .65. Its Open track has a second rise,
            // from .55 at .14 to .7 at .24, before closing to .2. Stun and cryout also switch
            // tracks on at around .28 to .42, after the opening peak, where Squeeze, Grit, Lids,
            // LidTilt and Tears start.
            Group("fight.hurt.crit", new ActClip[]
            {
                ArenaOne("fight.hurt.crit.shock", 1.3f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0, .5f, .03f, 1f, .12f, 1f, .2f, 0f, .55f, 0f, .65f, -.3f, 1f, -.3f),
                    ArenaT(A.Pupil, 0, -.4f, .03f, -.6f, .14f, -.6f, .25f, -.1f, 1f, 0f),
                    ArenaT(A.BrowUp, 0, .5f, .03f, 1f, .14f, .9f, .25f, 0f, 1f, 0f),
                    ArenaT(A.Shake, 0, .3f, .03f, .8f, .14f, .7f, .22f, 0f, 1f, 0f),
                    ArenaT(A.Open, 0, .3f, .03f, .6f, .14f, .55f, .24f, .7f, .5f, .6f, .65f, .22f, 1f, .2f),
                    ArenaT(A.Round, 0, .3f, .03f, .5f, .14f, .45f, .24f, 0f, 1f, 0f),
                    ArenaT(A.Squeeze, 0, 0f, .16f, 0f, .24f, 1f, .5f, .9f, .62f, .1f, 1f, 0f),
                    ArenaT(A.Square, 0, 0f, .16f, 0f, .24f, .8f, .5f, .7f, .65f, .3f, 1f, .2f),
                    ArenaT(A.Wide, 0, 0f, .16f, .1f, .24f, .4f, .5f, .35f, .65f, .2f, 1f, .15f),
                    ArenaT(A.Smile, 0, 0f, .03f, -.2f, .24f, -.8f, 1f, -.8f),
                    ArenaT(A.BrowIn, 0, 0f, .2f, .2f, .26f, 1f, 1f, 1f), ArenaT(A.BrowKnit, 0, 0f, .2f, 0f, .26f, 1f, 1f, .8f),
                    ArenaT(A.Tears, 0, 0f, .5f, 0f, .7f, .5f, 1f, .55f), ArenaT(A.LidTilt, 0, 0f, .55f, 0f, .65f, -.7f, 1f, -.7f),
                    ArenaT(A.Wobble, 0, 0f, .55f, 0f, .65f, .5f, 1f, .45f),
                }),
                ArenaOne("fight.hurt.crit.stun", 1.2f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0, .5f, .04f, .8f, .25f, .8f, .35f, 0f, 1f, -.1f),
                    ArenaT(A.Pupil, 0, -.4f, .04f, -.6f, .28f, -.6f, .4f, -.2f, 1f, -.1f),
                    ArenaT(A.Shake, 0, .3f, .04f, .5f, .28f, .5f, .36f, 0f, 1f, 0f),
                    ArenaT(A.Open, 0, .2f, .04f, .35f, .28f, .33f, .36f, .25f, 1f, .2f),
                    ArenaT(A.Smile, 0, 0f, .04f, -.2f, .36f, -.6f, 1f, -.6f),
                    ArenaT(A.Squeeze, 0, 0f, .28f, 0f, .36f, .9f, .7f, .7f, 1f, .4f),
                    ArenaT(A.Grit, 0, 0f, .3f, 0f, .36f, .9f, 1f, .7f),
                    ArenaT(A.Wide, 0, 0f, .3f, .1f, .36f, .4f, 1f, .3f),
                    ArenaT(A.Sweat, 0, 0f, .35f, .6f, 1f, .6f),
                    ArenaT(A.BrowIn, 0, 0f, .3f, .3f, .36f, .9f, 1f, .8f), ArenaT(A.BrowKnit, 0, 0f, .36f, .9f, 1f, .8f),
                }),
                ArenaOne("fight.hurt.crit.cryout", 1.3f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Squeeze, 0, .6f, .03f, 1f, .3f, 1f, .4f, .3f, 1f, .1f),
                    ArenaT(A.Square, 0, .4f, .03f, 1f, .3f, 1f, .4f, .35f, 1f, .2f),
                    T(A.Open, new ActKey[]{K(0, .5f, ActEase.InOutQuad), K(.04f, 1, ActEase.OutQuad), K(.3f, .95f, ActEase.InOutQuad), K(.4f, .3f, ActEase.InOutQuad), K(1, .25f, ActEase.InOutQuad)}),
                    ArenaT(A.Wide, 0, .3f, .04f, .7f, .3f, .65f, .4f, .3f, 1f, .2f),
                    ArenaT(A.Smile, 0, -.3f, .04f, -.9f, 1f, -.85f),
                    ArenaT(A.BrowIn, 0, .6f, .04f, 1f, 1f, 1f), ArenaT(A.BrowKnit, 0, .5f, .04f, 1f, 1f, .8f),
                    ArenaT(A.Lids, 0, 0f, .35f, 0f, .42f, -.5f, 1f, -.45f), ArenaT(A.LidTilt, 0, 0f, .35f, 0f, .42f, -1f, 1f, -.9f),
                    ArenaT(A.Tears, 0, 0f, .35f, 0f, .55f, .6f, 1f, .65f), ArenaT(A.Wobble, 0, 0f, .38f, 0f, .45f, .6f, 1f, .55f),
                }),
            });
            // Two weak clips, both with a first number of 1.3. In big, Sweat goes from .2 at 0 to
            // 1 at .3 and stays at 1. Tears rises from 0 at .2 to .5 at 1. Shake stays at 0 until
            // .6, reaches .5 at .66 and ends at .45. In reel, Shake starts high instead, climbing
            // from .5 to .9 by .04 and falling to .2 at the end. Squeeze and Grit stay at 0 until
            // .55 and .6, so they only appear in the last third.
            Group("fight.hurt.weak", new ActClip[]
            {
                ArenaOne("fight.hurt.weak.big", 1.3f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Squeeze, 0, .6f, .04f, 1f, .5f, 1f, .62f, .4f, 1f, .3f),
                    ArenaT(A.Square, 0, .3f, .04f, .9f, .5f, .85f, .62f, .35f, 1f, .25f),
                    T(A.Open, new ActKey[]{K(0, .4f, ActEase.InOutQuad), K(.04f, .9f, ActEase.OutQuad), K(.45f, .85f, ActEase.InOutQuad), K(.62f, .35f, ActEase.InOutQuad), K(1, .3f, ActEase.InOutQuad)}),
                    ArenaT(A.Wide, 0, .2f, .04f, .6f, .5f, .55f, .62f, .25f, 1f, .2f),
                    ArenaT(A.Smile, 0, -.4f, .04f, -.9f, 1f, -.85f),
                    ArenaT(A.BrowIn, 0, .6f, .04f, 1f, 1f, 1f), ArenaT(A.BrowKnit, 0, .6f, .04f, 1f, 1f, .9f),
                    ArenaT(A.Sweat, 0, .2f, .3f, 1f, 1f, 1f),
                    ArenaT(A.Tears, 0, 0f, .2f, .45f, 1f, .5f),
                    ArenaT(A.Lids, 0, 0f, .55f, 0f, .65f, -.3f, 1f, -.3f),
                    ArenaT(A.Shake, 0, 0f, .6f, 0f, .66f, .5f, 1f, .45f),
                    ArenaT(A.Wobble, 0, 0f, .55f, 0f, .65f, .5f, 1f, .5f),
                }),
                ArenaOne("fight.hurt.weak.reel", 1.3f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0, .3f, .04f, .5f, .5f, .45f, .65f, -.2f, 1f, -.25f),
                    ArenaT(A.Pupil, 0, -.3f, .04f, -.5f, .5f, -.45f, 1f, -.2f),
                    ArenaT(A.Shake, 0, .5f, .04f, .9f, .5f, .8f, .7f, .3f, 1f, .2f),
                    ArenaT(A.Open, 0, .2f, .04f, .45f, .5f, .4f, .7f, .2f, 1f, .15f),
                    ArenaT(A.Wobble, 0, .3f, .04f, .7f, .6f, .65f, 1f, .4f),
                    ArenaT(A.Smile, 0, -.2f, .04f, -.6f, 1f, -.6f),
                    ArenaT(A.BrowIn, 0, .5f, .04f, .9f, 1f, .85f), ArenaT(A.BrowUp, 0, .3f, .04f, .5f, .6f, .4f, 1f, .1f),
                    ArenaT(A.Sweat, 0, .3f, .2f, 1f, 1f, 1f),
                    ArenaT(A.Squeeze, 0, 0f, .55f, 0f, .7f, .6f, 1f, .4f),
                    ArenaT(A.Grit, 0, 0f, .6f, 0f, .7f, .6f, 1f, .5f),
                }),
            });
            // Two resist clips. Unfazed spikes Squeeze to .5 at .04 and clears it by .14. Lids,
            // BrowAsym, Skew, Cat and LidTilt then settle by .3 and hold to the end. Dustoff
            // passes its tracks through Join and Tr rather than an ActTrack array. Its NX track
            // alternates between -.15 and -.03 from .38 to .62. NX, NZ, NY, NK and HeadPitch all
            // return to 0 at .84 to .86 and stay there at 1. LookK goes from 0 at .28 to .6 at .36
            // and back to 0 by .82, while LookY is held at .5 by ArenaC.
            Group("fight.hurt.resist", new ActClip[]
            {
                ArenaOne("fight.hurt.resist.unfazed", 1f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Squeeze, 0, 0.3f, 0.04f, 0.5f, 0.14f, 0f, 1f, 0f),
                    ArenaT(A.Lids, 0, 0f, 0.12f, 0f, 0.3f, -0.45f, 1f, -0.45f),
                    ArenaT(A.BrowAsym, 0, 0f, 0.15f, 0f, 0.3f, 0.5f, 1f, 0.5f),
                    ArenaT(A.Smile, 0, 0.3f, 0.04f, 0.1f, 0.3f, 0.3f, 1f, 0.3f),
                    ArenaT(A.Skew, 0, 0f, 0.15f, 0f, 0.3f, 0.8f, 1f, 0.8f),
                    ArenaT(A.Cat, 0, 0f, 0.3f, 0.2f, 1f, 0.2f),
                    ArenaT(A.LidTilt, 0, 0f, 0.3f, 0.2f, 1f, 0.2f),
                }),
                ArenaOne("fight.hurt.resist.dustoff", 1.2f, 0.03f, 0.3f, Join(new[]
                {
                    Tr(
                    ArenaT(A.Squeeze, 0, 0.3f, 0.04f, 0.4f, 0.14f, 0f, 1f, 0f),
                    ArenaT(A.Lids, 0, 0f, 0.15f, -0.4f, 1f, -0.4f),
                    ArenaT(A.Smile, 0, 0.3f, 0.1f, 0.1f, 0.3f, 0.25f, 1f, 0.25f),
                    ArenaT(A.Skew, 0, 0f, 0.3f, 0.7f, 1f, 0.7f),
                    ArenaT(A.BrowAsym, 0, 0f, 0.3f, 0.4f, 1f, 0.4f),
                    ArenaT(A.LookK, 0, 0f, 0.28f, 0f, 0.36f, 0.6f, 0.72f, 0.6f, 0.82f, 0f, 1f, 0f),
                    ArenaC(A.LookY, 0.5f),
                    ArenaT(A.NX, 0, 0f, 0.3f, 0f, 0.38f, -0.15f, 0.46f, -0.03f, 0.54f, -0.15f, 0.62f, -0.03f, 0.7f, -0.1f, 0.85f, 0f, 1f, 0f),
                    ArenaT(A.NZ, 0, 0f, 0.3f, 0f, 0.38f, 0.14f, 0.7f, 0.14f, 0.85f, 0f, 1f, 0f),
                    ArenaT(A.NY, 0, 0f, 0.3f, 0f, 0.38f, -0.02f, 0.7f, -0.02f, 0.85f, 0f, 1f, 0f),
                    ArenaT(A.NK, 0, 0f, 0.3f, 0f, 0.36f, 0.8f, 0.74f, 0.8f, 0.86f, 0f, 1f, 0f),
                    ArenaT(A.HeadPitch, 0, 0f, 0.3f, 0f, 0.38f, 0.1f, 0.72f, 0.1f, 0.84f, 0f, 1f, 0f)),
                })),
            });
            // Two immune clips. These are the only clips whose second ArenaOne number is 0.05
            // rather than 0.03. In smug, every track but Smile reaches its final value at .2 and
            // holds it, and Smile is a single ArenaC value of .3. In bored, Puff rises from 0 at
            // .3 to .35 at .45 and returns to 0 at .6. Round rises from 0 at .52 to .25 at .58 and
            // is back to 0 at .7, so the two overlap between .52 and .6.
            Group("fight.hurt.immune", new ActClip[]
            {
                ArenaOne("fight.hurt.immune.smug", 1.1f, 0.05f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0, 0f, .2f, -.45f, 1f, -.45f),
                    ArenaT(A.LidTilt, 0, 0f, .2f, .3f, 1f, .3f),
                    ArenaT(A.BrowAsym, 0, 0f, .2f, .7f, 1f, .7f),
                    ArenaC(A.Smile, .3f),
                    ArenaT(A.Skew, 0, 0f, .2f, .9f, 1f, .9f),
                    ArenaT(A.Cat, 0, 0f, .2f, .5f, 1f, .5f),
                }),
                ArenaOne("fight.hurt.immune.bored", 1.1f, 0.05f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0, 0f, .2f, -.55f, 1f, -.55f),
                    ArenaT(A.LookK, 0, 0f, .25f, .6f, 1f, .6f), ArenaC(A.LookX, .6f), ArenaC(A.LookY, -.2f),
                    ArenaC(A.Smile, .2f),
                    ArenaT(A.Cat, 0, 0f, .2f, .55f, 1f, .55f), ArenaT(A.BrowUp, 0, 0f, .2f, .3f, 1f, .3f),
                    ArenaT(A.Puff, 0, 0f, .3f, 0f, .45f, .35f, .6f, 0f, 1f, 0f),
                    ArenaT(A.Round, 0, 0f, .52f, 0f, .58f, .25f, .7f, 0f, 1f, 0f),
                }),
            });
            // Two guarded clips, each turning around mid-clip. In brace, Smile holds -.3 from .04
            // to .4 and reaches .3 by .55. BrowIn goes from -.6 to .3 over the same span, while
            // Grit, Wide and Squeeze drop to 0 near .48 to .5. Lids dips to -1 at .52 and rises to
            // -.3 by .58. In hold, Skew stays at 0 until .45 and reaches .6 by .6. The bare 0
            // values here convert implicitly, so they mean the same zero as 0f.
            Group("fight.hurt.guarded", new ActClip[]
            {
                ArenaOne("fight.hurt.guarded.brace", 1.2f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Grit, 0, .5f, .04f, 1f, .4f, 1f, .5f, 0, 1f, 0),
                    ArenaT(A.Open, 0, .08f, .04f, .15f, .4f, .15f, .5f, 0, .6f, .1f, .7f, 0, 1f, 0),
                    ArenaT(A.Wide, 0, .1f, .04f, .35f, .4f, .3f, .5f, 0, 1f, 0),
                    ArenaT(A.Smile, 0, 0, .04f, -.3f, .4f, -.3f, .55f, .3f, 1f, .3f),
                    ArenaT(A.Squeeze, 0, .3f, .04f, .6f, .4f, .55f, .48f, 0, 1f, 0),
                    ArenaT(A.BrowIn, 0, -.3f, .04f, -.6f, .4f, -.6f, .55f, .3f, 1f, .35f),
                    ArenaT(A.BrowKnit, 0, .5f, .04f, 1f, .4f, .9f, .55f, 0, 1f, 0),
                    ArenaT(A.Lids, 0, 0, .48f, 0, .52f, -1f, .58f, -.3f, 1f, -.3f),
                    ArenaC(A.Closed, .3f),
                    ArenaT(A.Puff, 0, 0, .5f, 0, .56f, .5f, .62f, 0, 1f, 0),
                    ArenaT(A.Round, 0, 0, .58f, 0, .62f, .3f, .75f, 0, 1f, 0),
                    ArenaT(A.BrowUp, 0, 0, .5f, 0, .6f, .2f, 1f, .2f),
                }),
                ArenaOne("fight.hurt.guarded.hold", 1.1f, 0.03f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0, 0, .04f, .1f, .45f, .1f, .6f, -.2f, 1f, -.2f),
                    ArenaT(A.LidTilt, 0, .4f, .04f, .8f, .45f, .8f, .6f, .2f, 1f, .2f),
                    ArenaT(A.BrowIn, 0, -.5f, .04f, -1f, .45f, -1f, .6f, -.3f, 1f, -.3f),
                    ArenaT(A.Grit, 0, .4f, .04f, .8f, .45f, .8f, .55f, 0, 1f, 0),
                    ArenaT(A.Open, 0, .05f, .04f, .1f, .45f, .1f, .55f, 0, 1f, 0),
                    ArenaT(A.Smile, 0, 0, .04f, -.2f, .45f, -.2f, .6f, .3f, 1f, .3f),
                    ArenaT(A.Skew, 0, 0, .45f, 0, .6f, .6f, 1f, .6f),
                    ArenaT(A.Pupil, 0, -.2f, .04f, -.3f, .45f, -.3f, .6f, 0, 1f, 0),
                }),
            });
        }
    }
}
