/*
 * Registers the combat-arena reaction presets: ArenaRival files the win-gloat and loss-sulk
 * groups, and ArenaAfter files six groups for the reactions after an attack lands or fails. Each
 * Group call takes a string key and two or three ArenaOne variants. Each variant's name extends
 * that key with a suffix. After the name, a variant takes three floats and then a list of
 * per-channel calls. Where a variant mixes channels, the list comes from AX.Join over an AX.Tr
 * block plus ArenaBoth calls, and each ArenaBoth call names an N and an F channel with one shared
 * number list.
 */
namespace Buddies.Body.Kit
{
    /// <summary>Stock presets for the combat-arena reaction set: the win gloat, the loss sulk, and the
    /// reactions after a hit, a crit, a weak hit, a resisted hit, an immune target and a miss.</summary>
    public static partial class Library
    {
        // -------------------------------------------------------------- ARENA --
        private static void ArenaRival()
        {
            // The win gloat: a smug half-lidded grin with the chin up, a head-thrown-back laugh, or a
            // beaming cheer with a little hop.
            Group("fight.rival.gloat",
                ArenaOne("fight.rival.gloat.smug", 1.1f, .1f, .3f,
                    ArenaT(A.Lids, 0, 0, .2f, -.45f, 1, -.45f), ArenaT(A.LidTilt, 0, 0, .2f, .3f, 1, .3f),
                    ArenaT(A.Smile, 0, 1, .2f, 1, 1, 1), ArenaT(A.Skew, 0, 0, .2f, 1, 1, 1),
                    ArenaT(A.Cat, 0, 0, .2f, .3f, 1, .3f), ArenaT(A.BrowAsym, 0, 0, .2f, .7f, 1, .7f),
                    ArenaT(A.HeadPitch, 0, 0, .25f, -.12f, .85f, -.12f, 1f, 0), ArenaT(A.ChestUp, 0, 0, .25f, .08f, .85f, .08f, 1f, 0)),
                ArenaOne("fight.rival.gloat.laugh", 1.2f, .1f, .3f,
                    ArenaC(A.Lids, -1), ArenaC(A.Closed, -1), ArenaT(A.Open, 0, .3f, .1f, .65f, .2f, .4f, .3f, .65f, .4f, .4f, .5f, .6f, .6f, .35f, 1f, .3f),
                    ArenaC(A.Smile, 1.4f), ArenaC(A.Teeth, .5f), ArenaC(A.BrowIn, -.3f), ArenaC(A.Wide, .2f),
                    ArenaT(A.NH, 0, 0, .1f, .8f, .8f, .8f, .95f, 0, 1f, 0), ArenaT(A.NY, 0, 0, .1f, -.1f, .8f, -.1f, .95f, 0, 1f, 0),
                    ArenaT(A.NX, 0, 0, .1f, -.08f, .8f, -.08f, .95f, 0, 1f, 0), ArenaT(A.NK, 0, 0, .08f, .8f, .82f, .8f, .95f, 0, 1f, 0),
                    ArenaT(A.HeadPitch, 0, 0, .1f, -.15f, .8f, -.12f, 1f, 0), ArenaT(A.ChestUp, 0, 0, .1f, .03f, .2f, 0, .3f, .03f, .4f, 0, .5f, .03f, .6f, 0, 1f, 0)),
                ArenaOne("fight.rival.gloat.cheer", 1f, .1f, .3f,
                    AX.Join(AX.Tr(ArenaT(A.Smile, 0, 1.3f, .15f, 1.5f, 1, 1.5f), ArenaT(A.Open, 0, .2f, .15f, .5f, 1, .45f),
                        ArenaT(A.Wide, 0, .1f, .15f, .3f, 1, .3f), ArenaT(A.Lids, 0, 0, .15f, -1f, 1, -1f),
                        ArenaC(A.Closed, -1), ArenaT(A.BrowUp, 0, .2f, .15f, .4f, 1, .4f),
                        AX.T(A.Up, AX.K(0, 0, ActEase.InOutQuad), AX.K(.1f, -.01f, ActEase.InOutQuad), AX.K(.25f, .06f, ActEase.OutQuad), AX.K(.42f, 0, ActEase.InQuad), AX.K(1, 0, ActEase.InOutQuad)),
                        ArenaT(A.Sy, 0, 0, .1f, -.04f, .22f, .04f, .42f, -.04f, .5f, 0, 1f, 0)),
                    ArenaBoth(A.NY, A.FY, 0, 0, .2f, .18f, .8f, .18f, 1f, 0), ArenaBoth(A.NK, A.FK, 0, 0, .15f, .8f, .82f, .8f, 1f, 0))));

            // The loss sulk: a pout with a look away, a gritted growl with a shaking head, or a teary
            // wobble with a sniff.
            Group("fight.rival.sulk",
                ArenaOne("fight.rival.sulk.pout", 1.1f, .1f, .3f,
                    ArenaT(A.Puff, 0, 0, .2f, .9f, 1, .85f), ArenaT(A.Smile, 0, -.2f, .2f, -.6f, 1, -.6f),
                    ArenaT(A.LookK, 0, 0, .2f, .8f, 1, .8f), ArenaC(A.LookX, -.7f),
                    ArenaT(A.BrowIn, 0, .2f, .2f, .4f, 1, .4f), ArenaT(A.BrowKnit, 0, 0, .2f, .5f, 1, .5f),
                    ArenaT(A.HeadYaw, 0, 0, .25f, .25f, .85f, .25f, 1f, 0)),
                ArenaOne("fight.rival.sulk.grr", 1.1f, .1f, .3f,
                    ArenaT(A.Grit, 0, .3f, .12f, .9f, 1, .9f), ArenaT(A.Open, 0, .05f, .12f, .12f, 1, .12f),
                    ArenaT(A.Wide, 0, .1f, .12f, .3f, 1, .3f), ArenaT(A.Smile, 0, -.3f, .12f, -.7f, 1, -.7f),
                    ArenaT(A.LidTilt, 0, .4f, .12f, 1, 1, 1), ArenaT(A.BrowIn, 0, -.4f, .12f, -1, 1, -1),
                    ArenaT(A.BrowKnit, 0, .4f, .12f, 1, 1, 1), ArenaT(A.Shake, 0, 0, .12f, .3f, 1, .3f),
                    ArenaT(A.Blush, 0, 0, .3f, .5f, 1, .5f),
                    ArenaOsc(A.NY, 0, .15f, .69f, 6, .1f, .15f, .8f, 0), ArenaT(A.NZ, 0, 0, .15f, .1f, .8f, .1f, 1f, 0),
                    ArenaT(A.NK, 0, 0, .12f, .8f, .82f, .8f, 1f, 0)),
                ArenaOne("fight.rival.sulk.teary", 1.1f, .1f, .3f,
                    ArenaT(A.Tears, 0, .2f, .3f, .5f, 1, .8f), ArenaT(A.Wobble, 0, .3f, .2f, .7f, 1, .7f),
                    ArenaT(A.Smile, 0, -.4f, .2f, -.9f, 1, -.9f), ArenaT(A.BrowIn, 0, .6f, .2f, 1, 1, 1),
                    ArenaT(A.LidTilt, 0, -.4f, .2f, -1, 1, -1), ArenaT(A.Lids, 0, 0, .2f, -.2f, 1, -.2f),
                    ArenaT(A.Round, 0, 0, .45f, 0, .5f, .2f, .58f, 0, 1f, 0), ArenaT(A.HeadPitch, 0, 0, .45f, 0, .5f, -.05f, .58f, 0, 1f, 0)));
        }

        /// <summary>
        /// Files six groups here: hit, crit, weak, resist, immune and miss. Each ArenaT and
        /// ArenaBoth list after the channel alternates two numbers, and the first of each pair
        /// rises from 0 to 1. Read each pair as position then value. For example, HeadPitch in
        /// fight.after.hit.nod runs (0,0), (.35,0), (.47,.15), (.62,-.03), (.75,0), (1,0): it holds
        /// at 0, peaks at .15, dips slightly below zero, and settles back to 0 by .75. The third
        /// float of every ArenaOne in this file is .3, while the second drops to .06 or .08 for the
        /// weak and immune variants.
        /// </summary>
        private static void ArenaAfter()
        {
            // After a hit: a smirk with the chin lifting and returning, or a satisfied nod.
            Group("fight.after.hit",
                ArenaOne("fight.after.hit.smirk", 1f, .1f, .3f,
                    ArenaT(A.Smile, 0, 1, .3f, .9f, 1, .9f), ArenaT(A.Skew, 0, 0, .3f, .8f, 1, .8f),
                    ArenaT(A.Lids, 0, 0, .3f, -.3f, 1, -.3f), ArenaT(A.BrowAsym, 0, 0, .3f, .45f, 1, .45f),
                    ArenaT(A.Cat, 0, 0, .3f, .15f, 1, .15f), ArenaT(A.LidTilt, 0, 0, .3f, .25f, 1, .25f),
                    ArenaT(A.HeadPitch, 0, 0, .35f, 0, .5f, -.08f, .8f, -.06f, 1f, 0)),
                ArenaOne("fight.after.hit.nod", 1f, .1f, .3f,
                    ArenaT(A.Smile, 0, 1, .3f, 1.25f, 1, 1.25f), ArenaT(A.Lower, 0, 0, .3f, .25f, 1, .25f),
                    ArenaT(A.BrowIn, 0, 0, .3f, -.3f, 1, -.3f), ArenaT(A.Lids, 0, 0, .3f, -.15f, 1, -.15f),
                    ArenaT(A.HeadPitch, 0, 0, .35f, 0, .47f, .15f, .62f, -.03f, .75f, 0, 1f, 0),
                    ArenaT(A.ChestUp, 0, 0, .35f, 0, .5f, .05f, .8f, .05f, 1f, 0)));

            // After a crit: a toothy pump with a tail wag, an eyes-shut "yes", or a smug gleam.
            Group("fight.after.crit",
                ArenaOne("fight.after.crit.pump", 1.1f, .1f, .3f,
                    ArenaT(A.Teeth, 0, 0, .2f, 1, 1, 1), ArenaT(A.Open, 0, .1f, .2f, .4f, .45f, .45f, .6f, .35f, 1, .35f),
                    ArenaT(A.Wide, 0, 0, .2f, .35f, 1, .35f), ArenaT(A.Smile, 0, 1, .2f, 1.5f, 1, 1.5f),
                    ArenaT(A.Lower, 0, 0, .2f, .3f, 1, .3f), ArenaT(A.BrowUp, 0, 0, .2f, .2f, 1, .2f),
                    ArenaT(A.BrowIn, 0, 0, .2f, -.3f, 1, -.3f),
                    AX.T(A.NY, AX.K(0, 0, ActEase.InOutQuad), AX.K(.3f, 0, ActEase.InOutQuad), AX.K(.42f, .25f, ActEase.OutQuad),
                        AX.K(.55f, -.15f, ActEase.InQuad), AX.K(.7f, .05f, ActEase.InOutQuad), AX.K(.85f, 0, ActEase.InOutQuad), AX.K(1, 0, ActEase.InOutQuad)),
                    ArenaT(A.NZ, 0, 0, .3f, 0, .42f, .1f, .85f, .05f, 1, 0), ArenaT(A.NK, 0, 0, .3f, 0, .38f, 1, .8f, 1, .95f, 0, 1, 0),
                    ArenaT(A.Crouch, 0, 0, .5f, 0, .56f, .07f, .64f, 0, 1, 0), ArenaT(A.TailWag, 0, 0, .3f, 0, .45f, 2, .85f, 2, 1, 0)),
                ArenaOne("fight.after.crit.yes", 1.1f, .1f, .3f,
                    AX.Join(AX.Tr(ArenaT(A.Lids, 0, 0, .2f, -1, .85f, -1, 1, -.3f), ArenaC(A.Closed, -1),
                        ArenaT(A.Smile, 0, 1, .2f, 1.5f, 1, 1.5f), ArenaT(A.Open, 0, .2f, .22f, .55f, .5f, .6f, 1, .4f),
                        ArenaT(A.Wide, 0, .1f, .22f, .4f, 1, .35f), ArenaT(A.BrowUp, 0, 0, .2f, .3f, 1, .3f),
                        ArenaT(A.Blush, 0, 0, .4f, .4f, 1, .4f), ArenaT(A.Squash, 0, 0, .42f, 0, .47f, .08f, .6f, .03f, .8f, 0, 1, 0)),
                    ArenaBoth(A.NY, A.FY, 0, 0, .3f, 0, .38f, .1f, .46f, -.12f, .8f, -.1f, .95f, 0, 1, 0),
                    ArenaBoth(A.NZ, A.FZ, 0, 0, .3f, 0, .38f, .08f, .8f, .1f, .95f, 0, 1, 0),
                    ArenaBoth(A.NX, A.FX, 0, 0, .38f, -.05f, .8f, -.05f, 1, 0),
                    ArenaBoth(A.NK, A.FK, 0, 0, .3f, 0, .36f, 1, .82f, 1, .95f, 0, 1, 0))),
                ArenaOne("fight.after.crit.gleam", 1.1f, .1f, .3f,
                    ArenaT(A.Lids, 0, 0, .25f, -.4f, 1, -.4f), ArenaT(A.LidTilt, 0, 0, .25f, .5f, 1, .5f),
                    ArenaT(A.Smile, 0, 1, .25f, 1, 1, 1), ArenaT(A.Skew, 0, 0, .25f, 1, 1, 1),
                    ArenaT(A.Teeth, 0, 0, .25f, .45f, 1, .45f), ArenaT(A.Open, 0, 0, .25f, .12f, 1, .12f),
                    ArenaT(A.Shine, 0, 0, .3f, 1, .6f, 1, 1, .4f), ArenaT(A.BrowAsym, 0, 0, .25f, .5f, 1, .5f),
                    ArenaT(A.HeadPitch, 0, 0, .35f, 0, .48f, -.12f, .85f, -.1f, 1f, 0), ArenaT(A.ChestUp, 0, 0, .35f, 0, .5f, .08f, .85f, .08f, 1f, 0),
                    ArenaT(A.NX, 0, 0, .4f, 0, .5f, .15f, .62f, .02f, 1f, 0), ArenaT(A.NY, 0, 0, .4f, 0, .5f, .08f, .62f, 0, 1f, 0),
                    ArenaT(A.NK, 0, 0, .38f, 0, .46f, .6f, .66f, .6f, .8f, 0, 1f, 0)));

            // Weak: a surprised "oh" that turns into a pleased smile with a small hop, or a gasp that
            // melts into a blushing, eyes-shut grin.
            Group("fight.after.weak",
                ArenaOne("fight.after.weak.oh", 1.1f, .08f, .3f,
                    ArenaT(A.Round, 0, 0, .12f, .7f, .4f, .6f, .55f, 0, 1f, 0), ArenaT(A.Open, 0, 0, .12f, .45f, .4f, .4f, .55f, .3f, 1, .28f),
                    ArenaT(A.Lids, 0, 0, .12f, .6f, .4f, .5f, .55f, 0, 1, -.1f), ArenaT(A.BrowUp, 0, 0, .12f, .9f, .45f, .8f, .6f, .4f, 1, .35f),
                    ArenaT(A.Pupil, 0, 0, .12f, .3f, 1, .35f), ArenaT(A.Smile, 0, 1, .12f, .6f, .45f, .7f, .6f, 1.4f, 1, 1.4f),
                    ArenaT(A.Lower, 0, 0, .5f, 0, .6f, .3f, 1, .3f), ArenaT(A.Blush, 0, 0, .6f, .3f, 1, .35f),
                    AX.T(A.Up, AX.K(0, 0, ActEase.InOutQuad), AX.K(.45f, 0, ActEase.InOutQuad), AX.K(.52f, .04f, ActEase.OutQuad), AX.K(.6f, 0, ActEase.InQuad), AX.K(1, 0, ActEase.InOutQuad)),
                    ArenaT(A.EarPerk, 0, 0, .1f, .35f, .8f, .3f, 1f, 0)),
                ArenaOne("fight.after.weak.gasp", 1.2f, .08f, .3f,
                    AX.Join(AX.Tr(ArenaT(A.Lids, 0, 0, .12f, .7f, .5f, .6f, .6f, -1, 1, -1), ArenaC(A.Closed, -1),
                        ArenaT(A.BrowUp, 0, 0, .12f, .8f, .5f, .7f, .62f, .35f, 1, .3f), ArenaT(A.Pupil, 0, 0, .12f, .4f, 1, .4f),
                        ArenaT(A.Round, 0, 0, .12f, .55f, .5f, .5f, .6f, 0, 1, 0), ArenaT(A.Open, 0, 0, .12f, .3f, .5f, .28f, .62f, .35f, .72f, .2f, .82f, .35f, 1, .25f),
                        ArenaT(A.Smile, 0, 1, .15f, .7f, .55f, .8f, .65f, 1.45f, 1, 1.45f), ArenaT(A.Blush, 0, 0, .5f, .6f, 1, .7f),
                        ArenaT(A.ChestUp, 0, 0, .62f, 0, .68f, .04f, .74f, 0, .8f, .04f, .86f, 0, 1, 0)),
                    ArenaBoth(A.NH, A.FH, 0, 0, .14f, .8f, .7f, .8f, .9f, 0, 1f, 0), ArenaBoth(A.NY, A.FY, 0, 0, .14f, -.12f, .7f, -.12f, .9f, 0, 1f, 0),
                    ArenaBoth(A.NX, A.FX, 0, 0, .14f, -.12f, .7f, -.12f, .9f, 0, 1f, 0),
                    ArenaBoth(A.NK, A.FK, 0, 0, .12f, 1, .72f, 1, .9f, 0, 1f, 0))));

            // Resist: a huffy puff with a look sideways, or a tsk with a shake of the head.
            Group("fight.after.resist",
                ArenaOne("fight.after.resist.hmph", 1f, .1f, .3f,
                    ArenaT(A.Puff, 0, 0, .2f, .7f, .5f, .7f, .6f, 0, 1, 0), ArenaT(A.Round, 0, 0, .5f, 0, .56f, .3f, .66f, 0, 1, 0),
                    ArenaT(A.Open, 0, 0, .52f, 0, .56f, .12f, .66f, 0, 1, 0), ArenaT(A.Smile, 0, 1, .2f, -.4f, 1, -.4f),
                    ArenaT(A.Wide, 0, 0, .2f, -.2f, 1, -.15f), ArenaT(A.BrowIn, 0, 0, .2f, -.8f, 1, -.7f),
                    ArenaT(A.BrowKnit, 0, 0, .2f, .6f, 1, .5f), ArenaT(A.LidTilt, 0, 0, .2f, .6f, 1, .5f),
                    ArenaT(A.Lids, 0, 0, .2f, -.3f, 1, -.3f), ArenaT(A.LookK, 0, 0, .45f, 0, .55f, .6f, 1, .6f),
                    ArenaC(A.LookX, .6f), ArenaT(A.HeadYaw, 0, 0, .45f, 0, .58f, -.15f, .85f, -.12f, 1f, 0)),
                ArenaOne("fight.after.resist.tsk", 1f, .1f, .3f,
                    ArenaT(A.Smile, 0, 1, .2f, -.5f, 1, -.45f), ArenaT(A.Skew, 0, 0, .2f, -.5f, 1, -.5f),
                    ArenaT(A.BrowIn, 0, 0, .2f, -.6f, 1, -.55f), ArenaT(A.BrowAsym, 0, 0, .2f, -.4f, 1, -.4f),
                    ArenaT(A.Lids, 0, 0, .2f, -.2f, 1, -.2f),
                    ArenaT(A.HeadYaw, 0, 0, .35f, 0, .45f, .15f, .55f, -.15f, .65f, .12f, .75f, -.08f, .85f, 0, 1f, 0)));

            // Immune: a wide-eyed "What the--" stare, or a sideways squint and a double-take.
            Group("fight.after.immune",
                ArenaOne("fight.after.immune.what", 1.1f, .06f, .3f,
                    ArenaT(A.Lids, 0, 0, .1f, 1, .7f, .9f, 1, .6f), ArenaT(A.Pupil, 0, 0, .1f, -.5f, 1, -.45f),
                    ArenaT(A.BrowUp, 0, 0, .1f, 1, .7f, .9f, 1, .7f), ArenaT(A.Open, 0, 0, .12f, .5f, .5f, .42f, 1, .3f),
                    ArenaT(A.Square, 0, 0, .12f, .3f, 1, .25f), ArenaT(A.Smile, 0, 1, .12f, -.3f, 1, -.25f),
                    ArenaT(A.Shake, 0, 0, .12f, .4f, .6f, .3f, 1, .1f), ArenaT(A.Lean, 0, 0, .08f, 0, .2f, -.06f, .6f, -.04f, .9f, 0, 1f, 0),
                    ArenaT(A.HeadPitch, 0, 0, .2f, -.1f, .7f, -.08f, 1f, 0), ArenaT(A.EarPerk, 0, 0, .15f, .5f, .8f, .4f, 1f, 0)),
                ArenaOne("fight.after.immune.doubletake", 1.3f, .08f, .3f,
                    ArenaT(A.LookK, 0, 0, .12f, .85f, .5f, .85f, .6f, 0, 1, 0), ArenaC(A.LookY, .5f), ArenaC(A.LookX, 0),
                    ArenaT(A.BrowAsym, 0, 0, .15f, .8f, .5f, .8f, .6f, 0, 1, 0), ArenaT(A.BrowUp, 0, 0, .5f, .2f, .62f, .85f, 1, .8f),
                    ArenaT(A.Lids, 0, 0, .5f, 0, .55f, -1, .6f, .8f, 1, .7f), ArenaT(A.Smile, 0, 1, .15f, -.2f, 1, -.2f), ArenaT(A.Skew, 0, 0, .15f, -.4f, .5f, -.4f, .6f, 0, 1, 0),
                    ArenaT(A.Open, 0, 0, .6f, 0, .66f, .3f, 1, .25f), ArenaT(A.Round, 0, 0, .6f, 0, .66f, .5f, 1, .45f),
                    ArenaT(A.NZ, 0, 0, .12f, .15f, .5f, .15f, .62f, 0, 1, 0), ArenaT(A.NY, 0, 0, .12f, .15f, .5f, .15f, .62f, 0, 1, 0),
                    ArenaT(A.NK, 0, 0, .1f, .8f, .52f, .8f, .64f, 0, 1, 0), ArenaT(A.HeadPitch, 0, 0, .12f, .12f, .5f, .12f, .6f, -.05f, .75f, 0, 1f, 0)));

            // Miss: a gritted "tch" with a dip, an angry stomp, or a shrug.
            Group("fight.after.miss",
                ArenaOne("fight.after.miss.tch", 1f, .1f, .3f,
                    ArenaT(A.Skew, 0, 0, .2f, -.8f, 1, -.7f), ArenaT(A.Smile, 0, 1, .2f, -.4f, 1, -.4f),
                    ArenaT(A.BrowIn, 0, 0, .2f, -.8f, 1, -.7f), ArenaT(A.LidTilt, 0, 0, .2f, .7f, 1, .6f),
                    ArenaT(A.Lids, 0, 0, .2f, -.25f, 1, -.25f), ArenaT(A.Grit, 0, 0, .2f, .8f, .6f, .8f, .75f, 0, 1f, 0),
                    ArenaT(A.Open, 0, 0, .2f, .12f, .6f, .12f, .75f, 0, 1f, 0), ArenaT(A.Crouch, 0, 0, .4f, 0, .46f, .12f, .56f, 0, 1f, 0),
                    ArenaT(A.Sy, 0, 0, .44f, 0, .47f, -.06f, .55f, 0, 1f, 0), ArenaT(A.HeadPitch, 0, 0, .44f, 0, .48f, .1f, .6f, 0, 1f, 0)),
                ArenaOne("fight.after.miss.stomp", 1.1f, .1f, .3f,
                    AX.Join(AX.Tr(ArenaT(A.Puff, 0, 0, .2f, .6f, 1, .5f), ArenaT(A.BrowIn, 0, 0, .15f, -1, 1, -.9f),
                        ArenaT(A.BrowKnit, 0, 0, .15f, 1, 1, .9f), ArenaT(A.Squeeze, 0, 0, .2f, .3f, 1, .25f),
                        ArenaT(A.Smile, 0, 1, .15f, -.6f, 1, -.55f), ArenaT(A.LidTilt, 0, 0, .15f, .8f, 1, .7f),
                        ArenaT(A.Blush, 0, 0, .4f, .4f, 1, .4f), ArenaT(A.Crouch, 0, 0, .28f, 0, .34f, .1f, .42f, 0, .5f, 0, .56f, .1f, .64f, 0, 1f, 0),
                        ArenaT(A.Sy, 0, 0, .32f, 0, .35f, -.05f, .42f, 0, .54f, 0, .57f, -.05f, .64f, 0, 1f, 0)),
                    ArenaBoth(A.NY, A.FY, 0, 0, .2f, -.12f, .8f, -.12f, 1f, 0), ArenaBoth(A.NK, A.FK, 0, 0, .2f, .8f, .8f, .8f, 1f, 0))),
                ArenaOne("fight.after.miss.shrug", 1.1f, .1f, .3f,
                    AX.Join(AX.Tr(ArenaT(A.ChestUp, 0, 0, .3f, .05f, .75f, .05f, 1f, 0), ArenaT(A.HeadTilt, 0, 0, .3f, .12f, .75f, .12f, 1f, 0),
                        ArenaT(A.Smile, 0, 1, .25f, .25f, 1, .25f), ArenaT(A.Skew, 0, 0, .25f, .5f, 1, .5f),
                        ArenaT(A.BrowUp, 0, 0, .25f, .6f, 1, .5f), ArenaT(A.BrowAsym, 0, 0, .25f, .5f, 1, .45f),
                        ArenaT(A.Lids, 0, 0, .25f, -.2f, 1, -.2f), ArenaT(A.Wobble, 0, 0, .25f, .12f, 1, .1f)),
                    ArenaBoth(A.NX, A.FX, 0, 0, .3f, .16f, .75f, .16f, 1f, 0), ArenaBoth(A.NY, A.FY, 0, 0, .3f, .08f, .75f, .08f, 1f, 0), ArenaBoth(A.NK, A.FK, 0, 0, .25f, .7f, .8f, .7f, 1f, 0))));
        }
    }
}
