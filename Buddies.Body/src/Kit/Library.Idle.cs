/*
 * Defines ten private methods of the Library partial class, each registering one named group of
 * two or three variants through VerbGroup. A variant is built with VerbOne or, where it repeats,
 * VerbLoop. It is then filled with VerbSet and VerbAdd calls, called tracks here, each on one
 * member of A. A track's numbers come in pairs whose first values climb from 0 to 1, either
 * written out or assembled by VerbCat from VerbD segments with VerbBlink, VerbBlinkT or VerbWave
 * between them. Nothing here calls these methods.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// Registers "angerPuff" as three one-shot variants. As in every group in this class, all
        /// its variants pass the same third argument, here 1.4.
        /// </summary>
        private static void VerbAngerPuff()
        {
            // In "hmph" the A.Puff pairs read (0,0),(.15,1),(.6,1),(.66,0),(1,0), so Puff holds at
            // 1 from .15 to .6 and is gone by .66. A.Open rises to .18 at .64 and A.Round peaks at
            // .5 at .64, both inside that release window, and moving Puff's times without moving
            // these breaks the overlap. In "huff", Puff alternates .9 and .1 at .2, .25, .4, .45
            // and .6 to give three separate peaks.
            VerbGroup("angerPuff",
                VerbOne("angerPuff","hmph",1.4,
                    VerbSet(A.Puff,0,0,.15,1,.6,1,.66,0,1,0),
                    VerbSet(A.Smile,0,.2,.15,-.5,.6,-.5,.7,-.4,1,-.2),
                    VerbSet(A.BrowIn,0,0,.12,-.9,.7,-.9,1,-.4),
                    VerbAdd(A.LidTilt,0,0,.12,.6,.7,.6,1,0),
                    VerbAdd(A.Lids,0,0,.12,-.2,.7,-.2,1,0),
                    VerbSet(A.Round,0,0,.15,.2,.6,.2,.64,.5,.72,.1,1,0),
                    VerbSet(A.Open,0,0,.6,0,.64,.18,.72,0,1,0),
                    VerbAdd(A.Blush,0,0,.2,.6,.7,.6,1,0),
                    VerbAdd(A.BrowKnit,0,0,.12,.5,.7,.5,1,0)),
                VerbOne("angerPuff","grr",1.4,
                    VerbSet(A.Grit,0,0,.12,1,.7,1,.85,.3,1,0),
                    VerbSet(A.Open,0,0,.12,.22,.7,.22,.85,.08,1,0),
                    VerbSet(A.Square,0,0,.12,.4,.7,.4,.85,.1,1,0),
                    VerbSet(A.Wide,0,0,.12,.1,.7,.1,1,0),
                    VerbSet(A.Smile,0,.1,.12,-.4,.7,-.45,1,-.25),
                    VerbSet(A.BrowIn,0,0,.1,-1,.75,-.95,1,-.4),
                    VerbAdd(A.BrowKnit,0,0,.1,.8,.75,.8,1,0),
                    VerbAdd(A.LidTilt,0,0,.1,.8,.75,.75,1,0),
                    VerbAdd(A.Lower,0,0,.1,.35,.75,.35,1,0),
                    VerbAdd(A.Pupil,0,0,.1,-.3,.75,-.3,1,0),
                    VerbAdd(A.Puff,0,0,.1,.3,.7,.3,.76,.6,.82,0,1,0),
                    VerbAdd(A.Shake,0,0,.12,.15,.7,.15,1,0),
                    VerbAdd(A.Blush,0,0,.15,.5,.75,.5,1,0)),
                VerbOne("angerPuff","huff",1.4,
                    VerbSet(A.Smile,0,.1,.12,-.2,.88,-.2,1,-.1),
                    VerbSet(A.Wide,0,0,.12,-.3,.88,-.3,1,0),
                    VerbAdd(A.Lower,0,0,.12,.5,.85,.45,1,0),
                    VerbAdd(A.Lids,0,0,.12,-.2,.85,-.2,1,0),
                    VerbSet(A.BrowIn,0,0,.12,-.7,.85,-.7,1,-.3),
                    VerbAdd(A.BrowKnit,0,0,.12,.6,.85,.6,1,0),
                    VerbSet(A.Puff,0,0,.2,.9,.25,.1,.4,.9,.45,.1,.6,.9,.65,0,1,0),
                    VerbAdd(A.Blush,0,0,.3,.5,.8,.5,1,0))
            );
        }

        /// <summary>
        /// Registers "playBow" with two one-shot variants, each repeating the group name as its
        /// first argument. Renaming the group means changing every VerbOne call too.
        /// </summary>
        private static void VerbPlayBow()
        {
            // In "invite", A.Lids goes from .3 at .6 to -1 at .7 and holds -1 until .84. A.Pupil
            // drops back to 0 at .7, the same moment. In "sneaky", A.Wink reaches 1 at .72 while
            // A.Teeth and A.Open start rising only after .66, so those three tracks change
            // together in the .66–.9 span.
            VerbGroup("playBow",
                VerbOne("playBow","invite",1.4,
                    VerbSet(A.Lids,0,0,.15,.3,.6,.3,.7,-1,.84,-1,.94,.1,1,0),
                    VerbSet(A.Closed,0,-1,1,-1),
                    VerbAdd(A.Pupil,0,0,.15,.4,.6,.4,.7,0,1,0),
                    VerbAdd(A.Shine,0,0,.15,.7,.9,.6,1,0),
                    VerbSet(A.Smile,0,1.1,.15,1.4,.6,1.4,.72,1.55,.9,1.45,1,1.25),
                    VerbSet(A.Tongue,0,0,.15,.85,.6,.85,.7,.3,.86,.2,1,0),
                    VerbSet(A.Open,0,0,.15,.1,.6,.1,.72,.3,.86,.22,.95,0,1,0),
                    VerbAdd(A.BrowUp,0,0,.15,.5,.6,.45,.72,.6,.9,.3,1,0),
                    VerbAdd(A.BrowAsym,0,0,.15,.4,.6,.4,.7,0,1,0)),
                VerbOne("playBow","sneaky",1.4,
                    VerbSet(A.Lids,0,0,.15,-.3,.65,-.3,.75,.1,1,0),
                    VerbAdd(A.LookK,0,0,.12,.6,.62,.6,.72,0,1,0),
                    VerbAdd(A.LookX,0,0,.12,.5,.62,.5,.72,0,1,0),
                    VerbSet(A.Skew,0,0,.15,.5,.65,.5,.75,.2,1,0),
                    VerbSet(A.Cat,0,0,.15,.3,.65,.3,.75,0,1,0),
                    VerbAdd(A.BrowAsym,0,0,.15,.6,.65,.6,.75,0,1,0),
                    VerbAdd(A.LidTilt,0,0,.15,.2,.65,.2,.75,0,1,0),
                    VerbSet(A.Smile,0,1,.15,1.1,.65,1.15,.75,1.45,.92,1.4,1,1.2),
                    VerbSet(A.Wink,0,0,.66,0,.72,1,.86,1,.94,0,1,0),
                    VerbSet(A.Closed,0,-1,1,-1),
                    VerbSet(A.Teeth,0,0,.66,0,.74,.6,.9,.5,1,0),
                    VerbSet(A.Open,0,0,.66,0,.74,.28,.9,.2,.97,0,1,0))
            );
        }

        /// <summary>
        /// Registers "greetOther". Two of its variants assemble A.Lids with VerbCat instead of
        /// writing one flat list of pairs.
        /// </summary>
        private static void VerbGreetOther()
        {
            // In the VerbCat tracks, the third argument of VerbBlink or VerbBlinkT equals the
            // value the preceding VerbD segment ends on. In "hi" the segment ends (.4,.2) and
            // VerbBlink gets .2; in "shy" it ends (.4,-.2) and VerbBlinkT gets -.2. The blink
            // starts after that segment (.5 and .48) and before the closing VerbD at .9, so edits
            // to either segment should keep those values and gaps in step.
            VerbGroup("greetOther",
                VerbOne("greetOther","hi",1.2,
                    VerbAdd(A.BrowUp,0,0,.1,.8,.3,.75,.45,.2,1,0),
                    VerbSet(A.Smile,0,1.1,.12,1.4,.8,1.35,1,1.2),
                    VerbSet(A.Open,0,0,.12,.05,.2,.28,.34,.25,.45,.05,1,0),
                    VerbAdd(A.Lower,0,0,.2,.25,.8,.25,1,0),
                    VerbSet(A.Lids,VerbCat(
                        VerbD(0,0,.1,.25,.4,.2),
                        VerbBlink(.5,1.2,.2),
                        VerbD(.9,0,1,0))),
                    VerbAdd(A.Shine,0,0,.2,.4,.8,.35,1,0)),
                VerbOne("greetOther","hiya",1.2,
                    VerbSet(A.Lids,0,0,.12,-1,.4,-1,.5,.25,.85,.15,1,0),
                    VerbSet(A.Closed,0,-1,1,-1),
                    VerbSet(A.Smile,0,1.15,.15,1.55,.45,1.5,.8,1.4,1,1.2),
                    VerbSet(A.Open,0,0,.12,.1,.2,.3,.36,.28,.5,.1,.7,.05,1,0),
                    VerbSet(A.Wide,0,0,.2,.1,.36,.1,.5,0,1,0),
                    VerbAdd(A.Blush,0,0,.2,.4,.8,.4,1,0),
                    VerbAdd(A.BrowUp,0,0,.15,.6,.4,.55,.6,.25,1,0)),
                VerbOne("greetOther","shy",1.2,
                    VerbAdd(A.LookK,0,0,.08,.8,.3,.8,.45,.7,.75,.7,.9,.2,1,0),
                    VerbAdd(A.LookX,0,0,.08,.6,.3,.55,.45,0,.62,.5,.8,.1,1,0),
                    VerbAdd(A.LookY,0,0,.08,.3,.3,.3,.45,-.1,.62,.25,.8,0,1,0),
                    VerbAdd(A.Blush,0,0,.2,.8,.8,.8,1,0),
                    VerbSet(A.Smile,0,1,.15,1.1,.85,1.15,1,1.05),
                    VerbSet(A.Wide,0,0,.15,-.2,.85,-.2,1,0),
                    VerbAdd(A.BrowIn,0,0,.15,.3,.85,.3,1,0),
                    VerbSet(A.Lids,VerbCat(
                        VerbD(0,0,.15,-.2,.4,-.2),
                        VerbBlinkT(.48,1.2,-.2,.12,.06,.2),
                        VerbD(.9,-.1,1,0))))
            );
        }

        /// <summary>
        /// Registers "sniffOther" with two one-shot variants that share the third argument 1.5.
        /// </summary>
        private static void VerbSniffOther()
        {
            // Each A.Round track puts a VerbWave in the gap between two flat VerbD segments. In
            // "cautious" the first segment ends at .25, the wave's first two arguments are .28 and
            // .66, and the last segment starts at .72. "wary" uses .3, then .32 to .56, then .6.
            // In "wary", A.Puff adds a single spike reaching .35 at .8 after the wave has ended.
            VerbGroup("sniffOther",
                VerbOne("sniffOther","cautious",1.5,
                    VerbAdd(A.Lids,0,0,.15,.3,.7,.25,.85,0,1,0),
                    VerbAdd(A.BrowUp,0,0,.15,.4,.7,.35,.85,.1,1,0),
                    VerbAdd(A.BrowIn,0,0,.15,.4,.7,.4,.85,.05,1,0),
                    VerbAdd(A.Round,VerbCat(
                        VerbD(0,0,.25,0),VerbWave(.28,.66,4,.08,.42),
                        VerbD(.72,0,1,0))),
                    VerbAdd(A.Smile,0,0,.15,-.3,.7,-.3,.85,.2,.95,.2,1,0),
                    VerbAdd(A.LookK,0,0,.15,.6,.7,.6,.85,.3,1,0),
                    VerbAdd(A.LookY,0,0,.15,.25,.7,.25,.85,0,1,0),
                    VerbAdd(A.Pupil,0,0,.15,-.2,.7,-.2,.85,0,1,0)),
                VerbOne("sniffOther","wary",1.5,
                    VerbAdd(A.LidTilt,0,0,.15,-.3,.8,-.3,1,0),
                    VerbAdd(A.Lower,0,0,.15,.3,.8,.3,1,0),
                    VerbAdd(A.BrowAsym,0,0,.15,.5,.8,.45,1,0),
                    VerbAdd(A.Skew,0,0,.15,-.3,.8,-.3,1,0),
                    VerbAdd(A.Round,VerbCat(
                        VerbD(0,0,.3,0),VerbWave(.32,.56,3,.05,.3),
                        VerbD(.6,0,1,0))),
                    VerbAdd(A.Sweat,0,0,.2,.4,.85,.4,1,0),
                    VerbAdd(A.Puff,0,0,.74,0,.8,.35,.86,0,1,0),
                    VerbAdd(A.Smile,0,0,.15,-.35,.85,-.3,1,0),
                    VerbAdd(A.LookK,0,0,.12,.6,.85,.6,1,0),
                    VerbAdd(A.LookX,0,0,.2,.3,.4,-.3,.6,.25,.8,0,1,0))
            );
        }

        /// <summary>
        /// Registers "huddle" as two looping variants built with VerbLoop. Both pass the named
        /// constant CF_SWING_T instead of a literal number.
        /// </summary>
        private static void VerbHuddle()
        {
            // Every track in both loops ends on the value it starts with, for example A.Smile
            // (0,-.35) to (1,-.35) and A.Tears .3 to .3, so the value at 1 meets the value at 0
            // with no step. In "cold", A.Grit holds .9 from .35 to .6 while the A.Open wave runs
            // from .34 to .62, framed by flat segments ending at .3 and resuming at .66. In
            // "lonely", A.Lids dips to -1 only between .67 and .74.
            VerbGroup("huddle",
                VerbLoop("huddle","cold",CF_SWING_T,
                    VerbSet(A.Smile,0,-.35,1,-.35),
                    VerbAdd(A.BrowIn,0,.6,1,.6),
                    VerbAdd(A.Lids,0,-.35,1,-.35),
                    VerbAdd(A.LookK,0,.6,1,.6),
                    VerbAdd(A.LookY,0,.5,1,.5),
                    VerbAdd(A.Shake,0,.25,1,.25),
                    VerbAdd(A.Blush,0,.45,1,.45),
                    VerbSet(A.Grit,0,0,.3,0,.35,.9,.6,.9,.65,0,1,0),
                    VerbSet(A.Open,VerbCat(
                        VerbD(0,0,.3,0),
                        VerbWave(.34,.62,7,.075,.15),
                        VerbD(.66,0,1,0)))),
                VerbLoop("huddle","lonely",CF_SWING_T,
                    VerbSet(A.Smile,0,-.4,1,-.4),
                    VerbSet(A.Wobble,0,.15,.5,.3,1,.15),
                    VerbAdd(A.BrowIn,0,.7,1,.7),
                    VerbAdd(A.LidTilt,0,-.4,1,-.4),
                    VerbAdd(A.Lids,0,-.3,.6,-.3,.67,-1,.74,-1,.86,-.3,1,-.3),
                    VerbAdd(A.LookK,0,.7,1,.7),
                    VerbAdd(A.LookY,0,.6,1,.6),
                    VerbAdd(A.LookX,0,.1,.5,-.1,1,.1),
                    VerbAdd(A.Tears,0,.3,.5,.35,1,.3),
                    VerbAdd(A.Round,0,0,.3,0,.34,.3,.38,0,1,0))
            );
        }

        /// <summary>
        /// Registers "limp" with two loops that share the literal .9 as their third argument, where
        /// "huddle" uses CF_SWING_T.
        /// </summary>
        private static void VerbLimp()
        {
            // Both loops beat twice per cycle at .25 and .8. In "grit", A.Smile, A.Grit, A.Open,
            // A.Lower, A.Lids and A.BrowKnit all peak there, for example Grit .2, .8, .2, .8, .2
            // at 0, .25, .45, .8, 1. In "squeeze", A.Squeeze spikes to .9 at .25 and .8 in step
            // with A.BrowIn's .8 peaks. Each track also returns to its starting value, which a
            // loop needs.
            VerbGroup("limp",
                VerbLoop("limp","grit",.9,
                    VerbSet(A.Smile,0,-.3,.25,-.5,.5,-.3,.8,-.5,1,-.3),
                    VerbSet(A.Grit,0,.2,.25,.8,.45,.2,.8,.8,1,.2),
                    VerbSet(A.Open,0,.08,.25,.18,.45,.08,.8,.18,1,.08),
                    VerbAdd(A.Lower,0,.2,.25,.5,.45,.2,.8,.5,1,.2),
                    VerbAdd(A.Lids,0,-.2,.25,-.4,.45,-.2,.8,-.4,1,-.2),
                    VerbAdd(A.BrowKnit,0,.4,.25,.7,.45,.4,.8,.7,1,.4),
                    VerbAdd(A.BrowIn,0,.4,1,.4),
                    VerbAdd(A.Sweat,0,.4,1,.4)),
                VerbLoop("limp","squeeze",.9,
                    VerbSet(A.Smile,0,-.45,1,-.45),
                    VerbSet(A.Wide,0,-.15,1,-.15),
                    VerbSet(A.Wobble,0,.2,1,.2),
                    VerbSet(A.Squeeze,0,0,.2,0,.25,.9,.33,0,.75,0,.8,.9,.88,0,1,0),
                    VerbAdd(A.BrowIn,0,.6,.25,.8,.45,.6,.8,.8,1,.6),
                    VerbAdd(A.LidTilt,0,-.35,1,-.35),
                    VerbAdd(A.Lids,0,-.25,1,-.25),
                    VerbAdd(A.Tears,0,.2,1,.2))
            );
        }

        /// <summary>
        /// Registers "lickWound" with two one-shot variants, whose shared third argument of 2.0 is
        /// the largest in this class.
        /// </summary>
        private static void VerbLickWound()
        {
            // In "lick", the A.Tongue wave runs from .26 to .82, and only afterward do A.Lower
            // spike at .9 and A.Round at .95. In "wince", A.Tongue peaks at .28, .56 and .82,
            // while A.Squeeze and A.BrowKnit peak .12 later at .4 and .68. The third tongue peak
            // has no matching squeeze.
            VerbGroup("lickWound",
                VerbOne("lickWound","lick",2.0,
                    VerbSet(A.Tongue,VerbCat(
                        VerbD(0,0,.2,.2),VerbWave(.26,.82,4,.35,1),VerbD(.9,0,1,0))),
                    VerbSet(A.Open,0,0,.2,.06,.82,.08,.9,0,1,0),
                    VerbAdd(A.Lids,0,0,.2,-.45,.82,-.45,.9,-.2,1,0),
                    VerbAdd(A.LookK,0,0,.15,.75,.85,.75,1,0),
                    VerbAdd(A.LookY,0,0,.15,.7,.85,.7,1,0),
                    VerbAdd(A.BrowIn,0,0,.2,.6,.9,.6,1,0),
                    VerbSet(A.Smile,0,-.2,.2,-.35,.85,-.35,.9,-.5,1,-.35),
                    VerbAdd(A.Lower,0,0,.86,0,.9,.5,.95,0,1,0),
                    VerbAdd(A.Round,0,0,.92,0,.95,.3,.98,0,1,0)),
                VerbOne("lickWound","wince",2.0,
                    VerbSet(A.Tongue,0,0,.2,.1,.28,.9,.36,.2,.48,.2,.56,.95,
                        .64,.2,.76,.2,.82,.85,.88,0,1,0),
                    VerbSet(A.Open,0,0,.2,.06,.88,.06,.94,0,1,0),
                    VerbSet(A.Squeeze,0,0,.36,0,.4,.8,.46,0,.64,0,.68,.8,.74,0,1,0),
                    VerbAdd(A.Lids,0,0,.2,-.35,.9,-.35,1,0),
                    VerbAdd(A.Tears,0,0,.3,.35,.9,.4,1,0),
                    VerbSet(A.Wobble,0,0,.2,.3,.9,.3,1,.1),
                    VerbSet(A.Smile,0,-.2,.2,-.45,.9,-.45,1,-.35),
                    VerbAdd(A.BrowIn,0,0,.2,.75,.9,.75,1,0),
                    VerbAdd(A.BrowKnit,0,0,.3,.2,.4,.6,.48,.2,.64,.2,.68,.6,.76,.2,
                        .9,.2,1,0),
                    VerbAdd(A.LookK,0,0,.15,.7,.9,.7,1,0),
                    VerbAdd(A.LookY,0,0,.15,.65,.9,.65,1,0))
            );
        }

        /// <summary>
        /// Registers "stagger" with two loops that share 1.2 as their third argument.
        /// </summary>
        private static void VerbStagger()
        {
            // All tracks in both loops start and end on the same value, for instance A.Wink .3 to
            // .3 and A.LookX -.25 to -.25. In "dazed", A.Wink, A.LookX and A.BrowAsym all swing
            // between their .3 and .6 keys. In "woozy", A.LookX sits at -.25 at 0 and 1 and .25 at
            // .5, giving one sweep each way per cycle. A.Lids drops to -1 only between .5 and .58.
            VerbGroup("stagger",
                VerbLoop("stagger","dazed",1.2,
                    VerbAdd(A.Lids,0,-.4,1,-.4),
                    VerbAdd(A.Wink,0,.3,.3,-.35,.6,.35,1,.3),
                    VerbSet(A.Open,0,.15,.5,.2,1,.15),
                    VerbSet(A.Smile,0,-.2,1,-.2),
                    VerbAdd(A.LookK,0,.6,1,.6),
                    VerbAdd(A.LookX,0,.2,.3,-.4,.6,.4,1,.2),
                    VerbAdd(A.LookY,0,0,.3,.15,.6,-.1,1,0),
                    VerbAdd(A.BrowAsym,0,.2,.3,-.4,.6,.4,1,.2),
                    VerbAdd(A.BrowIn,0,.3,1,.3)),
                VerbLoop("stagger","woozy",1.2,
                    VerbSet(A.Wobble,0,.5,1,.5),
                    VerbSet(A.Smile,0,-.3,.5,-.4,1,-.3),
                    VerbSet(A.Open,0,.06,.5,.12,1,.06),
                    VerbAdd(A.Lids,0,-.3,.4,-.35,.5,-1,.58,-1,.72,-.35,1,-.3),
                    VerbAdd(A.BrowIn,0,.6,1,.6),
                    VerbAdd(A.BrowUp,0,.2,.5,.35,1,.2),
                    VerbAdd(A.Puff,0,.2,.3,.35,.6,.15,1,.2),
                    VerbAdd(A.Sweat,0,.3,1,.3),
                    VerbAdd(A.LookK,0,.5,1,.5),
                    VerbAdd(A.LookX,0,-.25,.5,.25,1,-.25),
                    VerbAdd(A.LookY,0,.25,.5,.3,1,.25))
            );
        }

        /// <summary>
        /// Registers "collapse" with two one-shot variants that share 1.6 as their third argument.
        /// </summary>
        private static void VerbCollapse()
        {
            // Unlike most one-shot tracks, several here do not return to 0. In "fade", A.Lids
            // reaches -1 at .8 and holds it through 1, and in "wince" A.Lids reaches -1 by .65. In
            // "wince", A.Squeeze and A.Grit hold until .42 and are gone by .5, the span in which
            // A.Lids begins closing, so the closing follows the release.
            VerbGroup("collapse",
                VerbOne("collapse","fade",1.6,
                    VerbSet(A.Lids,0,0,.25,-.4,.45,-.5,.55,-.75,.62,-.55,.8,-1,1,-1),
                    VerbSet(A.Closed,0,.3,1,.3),
                    VerbSet(A.Smile,0,-.15,.25,-.4,.55,-.3,.8,-.2,1,-.15),
                    VerbSet(A.Open,0,0,.3,.05,.55,.12,.8,.1,1,.06),
                    VerbAdd(A.BrowIn,0,0,.25,.6,.55,.4,.8,.15,1,0),
                    VerbAdd(A.BrowUp,0,0,.25,.2,.55,0,.8,-.15,1,0),
                    VerbAdd(A.Sweat,0,0,.2,.5,.6,.4,1,0),
                    VerbAdd(A.LookK,0,0,.25,.5,.5,.5,.7,0,1,0),
                    VerbAdd(A.LookY,0,0,.25,.3,.5,.4,.7,0,1,0)),
                VerbOne("collapse","wince",1.6,
                    VerbSet(A.Squeeze,0,0,.08,1,.42,1,.5,0,1,0),
                    VerbSet(A.Grit,0,0,.08,.6,.42,.6,.5,0,1,0),
                    VerbSet(A.Open,0,0,.08,.2,.42,.2,.5,.05,.7,.15,1,.12),
                    VerbSet(A.Lids,0,0,.42,-.5,.5,-.7,.65,-1,1,-1),
                    VerbSet(A.Closed,0,0,1,0),
                    VerbAdd(A.BrowIn,0,0,.08,.7,.42,.7,.6,.3,1,0),
                    VerbAdd(A.BrowKnit,0,0,.08,.8,.42,.8,.55,.1,1,0),
                    VerbSet(A.Smile,0,-.2,.08,-.7,.42,-.6,.6,-.2,1,-.15),
                    VerbSet(A.Wobble,0,0,.5,0,.6,.3,1,.1))
            );
        }

        /// <summary>
        /// Registers "recover" with two one-shot variants that share 1.8 as their third argument.
        /// </summary>
        private static void VerbRecover()
        {
            // Both variants start A.Lids at -1, the value "collapse" ends it on. In "flutter", the
            // opening VerbD climbs unevenly to -.05 at .5, and VerbBlink at .56 takes that -.05 as
            // its third argument. In "shake", the segment ends at 0 at .42 and two blinks at .46
            // and .64 both pass 0. In both, A.Smile ends positive, .6 and .5, instead of returning
            // to its start.
            VerbGroup("recover",
                VerbOne("recover","flutter",1.8,
                    VerbSet(A.Lids,VerbCat(
                        VerbD(0,-1,.15,-1,.22,-.55,.28,-.85,.36,-.35,.42,-.6,.5,-.05),
                        VerbBlink(.56,1.8,-.05),
                        VerbD(.8,0,1,0))),
                    VerbSet(A.Closed,0,.3,1,.3),
                    VerbAdd(A.LookK,0,0,.5,0,.56,.7,.8,.7,.9,0,1,0),
                    VerbAdd(A.LookX,0,0,.5,0,.58,-.5,.7,.45,.82,0,1,0),
                    VerbAdd(A.Puff,0,0,.74,0,.8,.35,.86,0,1,0),
                    VerbAdd(A.Open,0,0,.84,0,.88,.12,.96,.03,1,0),
                    VerbAdd(A.Round,0,0,.84,0,.88,.4,.96,.1,1,0),
                    VerbAdd(A.BrowIn,0,0,.2,.4,.6,.4,.9,.2,1,0),
                    VerbAdd(A.BrowUp,0,0,.5,.1,.6,.35,.8,.2,1,0),
                    VerbSet(A.Smile,0,-.1,.3,-.1,.6,0,.9,.5,1,.6)),
                VerbOne("recover","shake",1.8,
                    VerbSet(A.Lids,VerbCat(
                        VerbD(0,-1,.2,-1,.3,-.2,.36,-.2,.42,0),
                        VerbBlink(.46,1.8,0),
                        VerbBlink(.64,1.8,0),
                        VerbD(.9,-.1,1,0))),
                    VerbSet(A.Squeeze,0,0,.22,0,.26,1,.33,1,.38,0,1,0),
                    VerbAdd(A.BrowIn,0,0,.3,.3,.5,0,.8,-.3,1,0),
                    VerbAdd(A.BrowKnit,0,0,.24,.5,.36,.5,.45,0,1,0),
                    VerbSet(A.Smile,0,-.15,.3,-.3,.45,0,.8,.4,1,.5),
                    VerbAdd(A.Lower,0,0,.8,.2,1,0),
                    VerbAdd(A.Puff,0,0,.74,0,.82,.3,.9,0,1,0))
            );
        }
    }
}
