
/*
 * Declares seven static methods, and each one passes a group name and exactly three clips to
 * VerbGroup. Each clip comes from VerbOne or VerbLoop, which take the group name again, a clip
 * name, a number shared by every clip in the group, and a list of tracks. A track pairs a member
 * of A with a double array, wrapped by either VerbAdd or VerbSet. Each array alternates a
 * position, rising from 0 to 1, with a value. Where a track needs a shaped section, VerbCat joins
 * VerbD point lists with VerbBlink, VerbBlinkT or VerbWave pieces, and their positions keep the
 * same rising order. The methods only hand literal data to these helpers and compute nothing
 * themselves.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// Hands VerbGroup the ponder group's three one-shot clips: aha, shrug and chew. All three
        /// pass 1.9 to VerbOne. The group name appears once for VerbGroup and once in each VerbOne
        /// call, so renaming the group means editing all four strings.
        /// </summary>
        static void VerbPonder()
        {
            // Worked example: the aha LookK array reads as the pairs (0,0), (0.14,0.85),
            // (0.7,0.85), (0.9,0.2), (1,0). Its value is 0.85 at both 0.14 and 0.7 and is back to
            // 0 at 1. In every Lids VerbCat here, VerbBlink's second argument repeats the clip's
            // 1.9. Its third argument repeats the level the preceding points end on, which is -0.2
            // in aha, -0.15 in shrug and 0 in chew. Its first argument falls between the
            // neighbouring positions: 0.4 sits inside 0.2 to 0.62, 0.5 inside 0.45 to 0.66, and
            // 0.78 inside 0.75 to 1.
            VerbGroup("ponder", new ActClip[] { VerbOne("ponder", "aha", 1.9,
                VerbAdd(A.LookK, new double[] { 0, 0, 0.14, 0.85, 0.7, 0.85, 0.9, 0.20, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.14, -0.70, 0.6, -0.65, 0.68, -0.3, 0.8, 0, 1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.14, 0.45, 0.6, 0.40, 0.68, -0.2, 0.8, 0, 1, 0 }),
                VerbAdd(A.Round, new double[] { 0, 0, 0.2, 0.35, 0.6, 0.35, 0.7, 0, 0.76, 0.5, 0.86, 0.20, 0.95, 0, 1, 0 }),
                VerbAdd(A.Skew, new double[] { 0, 0, 0.2, 0.40, 0.6, 0.40, 0.7, 0, 1, 0 }),
                VerbAdd(A.Open, new double[] { 0, 0, 0.7, 0, 0.76, 0.2, 0.86, 0.05, 0.95, 0, 1, 0 }),
                VerbAdd(A.BrowAsym, new double[] { 0, 0, 0.2, 0.45, 0.6, 0.45, 0.7, 0, 1, 0 }),
                VerbAdd(A.BrowKnit, new double[] { 0, 0, 0.2, 0.35, 0.6, 0.30, 0.7, 0, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.6, 0.1, 0.66, 0.1, 0.72, 0.75, 0.86, 0.50, 1, 0 }),
                VerbAdd(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.2, -0.2 }),
                    VerbBlink(0.4, 1.9, -0.2),
                    VerbD(new double[] { 0.62, -0.2, 0.72, 0.5, 0.86, 0.3, 1, 0 }))),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.66, 0, 0.72, -0.2, 0.86, 0, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.2, -0.15, 0.6, -0.15, 0.72, 0.1, 0.86, 0.4, 1, 0 })), VerbOne("ponder", "shrug", 1.9,
                VerbAdd(A.LookK, new double[] { 0, 0, 0.12, 0.8, 0.8, 0.8, 0.92, 0, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.12, -0.60, 0.45, -0.6, 0.55, 0.4, 0.75, 0.35, 0.9, 0, 1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.12, -0.35, 0.45, -0.30, 0.55, 0.3, 0.75, 0.25, 0.9, 0, 1, 0 }),
                VerbAdd(A.BrowAsym, new double[] { 0, 0, 0.15, 0.70, 0.5, 0.6, 0.6, 0.20, 0.8, 0.10, 1, 0 }),
                VerbAdd(A.Skew, new double[] { 0, 0, 0.15, -0.35, 0.55, -0.3, 0.7, 0, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.15, -0.20, 0.7, -0.25, 0.82, -0.15, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.5, 0.1, 0.7, 0.45, 0.85, 0.40, 1, 0 }),
                VerbAdd(A.Wobble, new double[] { 0, 0, 0.7, 0, 0.78, 0.3, 0.9, 0.25, 1, 0 }),
                VerbAdd(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.12, -0.15, 0.45, -0.15 }),
                    VerbBlink(0.5, 1.9, -0.15),
                    VerbD(new double[] { 0.66, -0.15, 0.8, -0.3, 1, 0 })))), VerbOne("ponder", "chew", 1.9,
                VerbSet(A.Tongue, new double[] { 0, 0, 0.15, 0.85, 0.65, 0.85, 0.72, 0, 1, 0 }),
                VerbAdd(A.Skew, new double[] { 0, 0, 0.15, 0.50, 0.65, 0.50, 0.75, 0, 1, 0 }),
                VerbAdd(A.Lower, new double[] { 0, 0, 0.15, 0.30, 0.65, 0.30, 0.75, 0, 1, 0 }),
                VerbAdd(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.15, -0.25, 0.65, -0.25, 0.75, 0 }),
                    VerbBlink(0.78, 1.9, 0),
                    VerbD(new double[] { 1, 0 }))),
                VerbAdd(A.BrowKnit, new double[] { 0, 0, 0.15, 0.50, 0.65, 0.50, 0.75, 0, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.15, -0.25, 0.65, -0.25, 0.75, 0, 1, 0 }),
                VerbAdd(A.LookK, new double[] { 0, 0, 0.12, 0.70, 0.66, 0.70, 0.78, 0, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.12, 0.40, 0.66, 0.35, 0.78, 0, 1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.12, 0.40, 0.40, 0.20, 0.66, 0.45, 0.78, 0, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.70, 0, 0.80, 0.25, 0.95, 0.25, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.70, 0, 0.80, 0.25, 0.95, 0.20, 1, 0 })) });
        }

        /// <summary>
        /// Hands VerbGroup three one-shot clips, oh, glad and wonder, each passing 2 to VerbOne.
        /// That same 2 reappears as the second argument of every VerbBlink in their Lids tracks.
        /// </summary>
        static void VerbLookUp()
        {
            // Worked example: the oh LookY array holds -0.8 at positions 0.12 and 0.6, rises to
            // -0.3 at 0.8, and reaches 0 at 0.95, staying there to 1. The glad Lids track joins
            // two VerbBlink pieces, at 0.30 and 0.46. Both sit between the first fragment's last
            // position, 0.10, and the last fragment's first position, 0.75, and both repeat the
            // 0.2 level reached at 0.10. In wonder, the blink at 0.82 follows the 0.20 level held
            // from 0.25 to 0.8.
            VerbGroup("lookUp", new ActClip[] { VerbOne("lookUp", "oh", 2,
                VerbAdd(A.LookK, new double[] { 0, 0, 0.12, 0.9, 0.78, 0.85, 0.95, 0, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.12, -0.8, 0.6, -0.8, 0.8, -0.3, 0.95, 0, 1, 0 }),
                VerbAdd(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.12, 0.35, 0.45, 0.3 }),
                    VerbBlink(0.5, 2, 0.3),
                    VerbD(new double[] { 0.72, 0.1, 0.85, 0, 1, 0 }))),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.12, 0.55, 0.6, 0.5, 0.8, 0.15, 1, 0 }),
                VerbAdd(A.Round, new double[] { 0, 0, 0.12, 0.35, 0.45, 0.35, 0.6, 0, 1, 0 }),
                VerbAdd(A.Open, new double[] { 0, 0, 0.12, 0.12, 0.45, 0.12, 0.6, 0, 1, 0 }),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.15, 0.30, 0.7, 0.25, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.45, 0, 0.62, 0.3, 0.85, 0.25, 1, 0 })), VerbOne("lookUp", "glad", 2,
                VerbAdd(A.LookK, new double[] { 0, 0, 0.10, 0.85, 0.8, 0.85, 0.95, 0, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.10, -0.75, 0.8, -0.7, 0.95, 0, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.10, 0.4, 0.30, 0.45, 0.8, 0.20, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.15, 0.10, 0.30, 0.45, 0.80, 0.40, 1, 0 }),
                VerbAdd(A.Lower, new double[] { 0, 0, 0.30, 0.25, 0.8, 0.22, 1, 0 }),
                VerbAdd(A.Shine, new double[] { 0, 0, 0.25, 0.50, 0.8, 0.45, 1, 0 }),
                VerbAdd(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.10, 0.20 }),
                    VerbBlink(0.30, 2, 0.2),
                    VerbBlink(0.46, 2, 0.2),
                    VerbD(new double[] { 0.75, 0.1, 1, 0 }))),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.3, 0.30, 0.8, 0.25, 1, 0 })), VerbOne("lookUp", "wonder", 2,
                VerbAdd(A.LookK, new double[] { 0, 0, 0.20, 0.9, 0.85, 0.9, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.20, -0.85, 0.85, -0.8, 1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.30, -0.15, 0.55, 0.2, 0.8, -0.1, 1, 0 }),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.30, 0.5, 0.8, 0.45, 1, 0 }),
                VerbAdd(A.Shine, new double[] { 0, 0, 0.30, 0.8, 0.8, 0.7, 1, 0 }),
                VerbAdd(A.Open, new double[] { 0, 0, 0.2, 0.05, 0.35, 0.18, 0.8, 0.16, 0.92, 0, 1, 0 }),
                VerbAdd(A.Round, new double[] { 0, 0, 0.30, 0.6, 0.8, 0.55, 0.92, 0, 1, 0 }),
                VerbAdd(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.25, 0.20, 0.8, 0.20 }),
                    VerbBlink(0.82, 2, 0.20),
                    VerbD(new double[] { 1, 0 }))),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.30, 0.7, 0.8, 0.65, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.30, 0.2, 0.8, 0.20, 1, 0 })) });
        }

        /// <summary>
        /// Hands VerbGroup three one-shot clips, grin, smug and giggle, each passing 1.1 to
        /// VerbOne. Unlike most one-shot tracks in this class, their Smile tracks go through
        /// VerbSet, start at 1 rather than 0, and end above 1. In grin that is 1 to 1.1, in smug 1
        /// to 1.05, and in giggle 1 to 1.1.
        /// </summary>
        static void VerbWiggle()
        {
            // Closed in grin and smug is a two-pair array, (0,-1) and (1,-1), so it is -1 at both
            // ends. In smug, Wink reaches 1 over 0.38 to 0.56, and BrowAsym sits at -0.4 over
            // exactly the same span. Editing one of these timings without the other puts them out
            // of step. In giggle, the Open VerbCat places VerbWave(0.1, 0.86, …) between the 0.06
            // that ends the first fragment and the 0.94 that starts the last. The wave's fourth
            // argument, 0.08, is the value the first fragment reaches.
            VerbGroup("wiggle", new ActClip[] { VerbOne("wiggle", "grin", 1.1,
                VerbSet(A.Smile, new double[] { 0, 1, 0.12, 1.4, 0.8, 1.4, 1, 1.1 }),
                VerbSet(A.Lids, new double[] { 0, 0, 0.1, -1, 0.78, -1, 0.92, -0.1, 1, 0 }),
                VerbSet(A.Closed, new double[] { 0, -1, 1, -1 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.1, 0.1, 0.15, 0.22, 0.3, 0.1, 0.45, 0.22, 0.6, 0.1, 0.75, 0.2, 0.88, 0, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.12, 0.35, 0.8, 0.3, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.2, 0.35, 0.8, 0.3, 1, 0 })), VerbOne("wiggle", "smug", 1.1,
                VerbSet(A.Cat, new double[] { 0, 0, 0.1, 0.6, 0.85, 0.6, 1, 0 }),
                VerbSet(A.Smile, new double[] { 0, 1, 0.1, 1.2, 0.85, 1.2, 1, 1.05 }),
                VerbSet(A.Wink, new double[] { 0, 0, 0.3, 0, 0.38, 1, 0.56, 1, 0.66, 0, 1, 0 }),
                VerbSet(A.Closed, new double[] { 0, -1, 1, -1 }),
                VerbAdd(A.Lids, new double[] { 0, 0, 0.1, -0.25, 0.85, -0.25, 1, 0 }),
                VerbAdd(A.BrowAsym, new double[] { 0, 0, 0.3, 0, 0.38, -0.4, 0.56, -0.4, 0.66, 0, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.25, 0.5, 0.85, 0.45, 1, 0 })), VerbOne("wiggle", "giggle", 1.1,
                VerbSet(A.Smile, new double[] { 0, 1, 0.1, 1.35, 0.85, 1.35, 1, 1.1 }),
                VerbSet(A.Open, VerbCat(VerbD(new double[] { 0, 0, 0.06, 0.08 }), VerbWave(0.1, 0.86, 4, 0.08, 0.28), VerbD(new double[] { 0.94, 0, 1, 0 }))),
                VerbSet(A.Tongue, new double[] { 0, 0, 0.1, 0.30, 0.86, 0.30, 0.94, 0, 1, 0 }),
                VerbAdd(A.Lower, new double[] { 0, 0, 0.1, 0.30, 0.86, 0.28, 1, 0 }),
                VerbAdd(A.Lids, new double[] { 0, 0, 0.1, -0.20, 0.86, -0.20, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.1, 0.30, 0.86, 0.25, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.1, 0.20, 0.86, 0.20, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.2, 0.50, 0.86, 0.45, 1, 0 })) });
        }

        /// <summary>
        /// Hands VerbGroup three one-shot clips, brrr, flap and dizzy, each passing 1 to VerbOne.
        /// The clip name brrr is also used in the shiver group, so a clip name alone does not
        /// single out one clip across groups; only the group name paired with it does.
        /// </summary>
        static void VerbShakeOff()
        {
            // The brrr and dizzy Squeeze arrays are identical: 0 up to 0.18, 1 from 0.24 to 0.6,
            // then 0 from 0.66. In flap, the Open wave spans 0.18 to 0.66, inside the 0.14 and
            // 0.72 of its neighbouring VerbD fragments, and Closed holds -0.4 at both ends. Most
            // dizzy look and brow tracks stay at 0 until 0.64 or later. After that, LookX
            // alternates -0.45, 0.4 and -0.2 at 0.7, 0.8 and 0.9.
            VerbGroup("shakeOff", new ActClip[] { VerbOne("shakeOff", "brrr", 1,
                VerbSet(A.Squeeze, new double[] { 0, 0, 0.18, 0, 0.24, 1, 0.6, 1, 0.66, 0, 1, 0 }),
                VerbSet(A.Wobble, new double[] { 0, 0, 0.22, 0.8, 0.6, 0.8, 0.68, 0, 1, 0 }),
                VerbAdd(A.Puff, new double[] { 0, 0, 0.22, 0.35, 0.6, 0.3, 0.68, 0, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.22, 0.2, 0.6, 0.2, 0.7, 0, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.22, -0.4, 0.6, -0.4, 0.7, 0, 0.8, 0.35, 0.92, 0.3, 1, 0 }),
                VerbAdd(A.BrowKnit, new double[] { 0, 0, 0.22, 0.4, 0.6, 0.4, 0.68, 0, 1, 0 }),
                VerbAdd(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.66, 0 }), VerbBlink(0.7, 1, 0), VerbD(new double[] { 1, 0 }))),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.66, 0, 0.76, 0.3, 0.92, 0.2, 1, 0 })), VerbOne("shakeOff", "flap", 1,
                VerbSet(A.Open, VerbCat(VerbD(new double[] { 0, 0, 0.14, 0 }), VerbWave(0.18, 0.66, 4, 0.06, 0.2), VerbD(new double[] { 0.72, 0, 1, 0 }))),
                VerbSet(A.Wobble, new double[] { 0, 0, 0.18, 0.9, 0.64, 0.9, 0.72, 0, 1, 0 }),
                VerbSet(A.Lids, new double[] { 0, 0, 0.14, -1, 0.66, -1, 0.76, 0, 1, 0 }),
                VerbSet(A.Closed, new double[] { 0, -0.4, 1, -0.4 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.15, 0.2, 0.66, 0.2, 0.8, 0.4, 0.95, 0.3, 1, 0 }),
                VerbAdd(A.Lower, new double[] { 0, 0, 0.78, 0, 0.86, 0.25, 0.96, 0.15, 1, 0 })), VerbOne("shakeOff", "dizzy", 1,
                VerbSet(A.Squeeze, new double[] { 0, 0, 0.18, 0, 0.24, 1, 0.6, 1, 0.66, 0, 1, 0 }),
                VerbSet(A.Grit, new double[] { 0, 0, 0.2, 0.6, 0.6, 0.6, 0.66, 0, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.2, 0.14, 0.6, 0.14, 0.66, 0.1, 0.74, 0.12, 0.86, 0.08, 0.94, 0, 1, 0 }),
                VerbAdd(A.LookK, new double[] { 0, 0, 0.64, 0, 0.7, 0.7, 0.9, 0.6, 1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.64, 0, 0.7, -0.45, 0.8, 0.4, 0.9, -0.2, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.7, 0.1, 0.8, -0.15, 0.9, 0.1, 1, 0 }),
                VerbAdd(A.Wink, new double[] { 0, 0, 0.64, 0, 0.7, 0.35, 0.82, -0.3, 0.92, 0.2, 1, 0 }),
                VerbAdd(A.Lids, new double[] { 0, 0, 0.66, -0.25, 0.9, -0.25, 1, 0 }),
                VerbAdd(A.BrowAsym, new double[] { 0, 0, 0.66, 0, 0.72, 0.4, 0.84, -0.35, 0.94, 0.2, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.2, -0.3, 0.6, -0.3, 0.7, -0.5, 0.88, -0.3, 0.96, 0.1, 1, 0 })) });
        }

        /// <summary>
        /// Hands VerbGroup three clips built with VerbLoop rather than VerbOne, each passing 0.5.
        /// Every plain array in these clips has exactly two pairs, at 0 and 1, with the same value.
        /// Every changing track uses VerbWave with 0 and 1 as its first two arguments. As a result,
        /// each track's value at position 1 matches its value at position 0.
        /// </summary>
        static void VerbShiver()
        {
            // Worked example: Grit in chatter is (0,1), (1,1), which is 1 throughout. The waves
            // differ only in their arguments. The chatter Open wave passes 4 as its third argument
            // while chatter BrowIn passes 2, and clench Open passes 5. The brrr Smile wave also
            // passes 5, with negative fourth and fifth arguments, -0.35 and -0.5.
            VerbGroup("shiver", new ActClip[] { VerbLoop("shiver", "chatter", 0.5,
                VerbSet(A.Grit, new double[] { 0, 1, 1, 1 }),
                VerbSet(A.Open, VerbWave(0, 1, 4, 0.075, 0.16)),
                VerbSet(A.Smile, new double[] { 0, -0.25, 1, -0.25 }),
                VerbSet(A.Wide, new double[] { 0, 0.1, 1, 0.1 }),
                VerbAdd(A.BrowIn, VerbWave(0, 1, 2, 0.5, 0.6)),
                VerbAdd(A.BrowUp, new double[] { 0, 0.2, 1, 0.2 }),
                VerbAdd(A.Lids, new double[] { 0, -0.15, 1, -0.15 }),
                VerbAdd(A.Lower, new double[] { 0, 0.2, 1, 0.2 }),
                VerbAdd(A.Shake, new double[] { 0, 0.35, 1, 0.35 }),
                VerbAdd(A.Blush, new double[] { 0, 0.5, 1, 0.5 })), VerbLoop("shiver", "brrr", 0.5,
                VerbSet(A.Smile, VerbWave(0, 1, 5, -0.35, -0.5)),
                VerbSet(A.Wobble, new double[] { 0, 0.7, 1, 0.7 }),
                VerbAdd(A.Round, new double[] { 0, 0.2, 1, 0.2 }),
                VerbAdd(A.Puff, new double[] { 0, 0.25, 1, 0.25 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0.7, 1, 0.7 }),
                VerbAdd(A.BrowKnit, new double[] { 0, 0.3, 1, 0.3 }),
                VerbAdd(A.Lids, new double[] { 0, -0.45, 1, -0.45 }),
                VerbAdd(A.Lower, new double[] { 0, 0.3, 1, 0.3 }),
                VerbAdd(A.Shake, new double[] { 0, 0.3, 1, 0.3 }),
                VerbAdd(A.Blush, new double[] { 0, 0.6, 1, 0.6 })), VerbLoop("shiver", "clench", 0.5,
                VerbSet(A.Squeeze, new double[] { 0, 1, 1, 1 }),
                VerbSet(A.Grit, new double[] { 0, 1, 1, 1 }),
                VerbSet(A.Open, VerbWave(0, 1, 5, 0.075, 0.15)),
                VerbSet(A.Smile, new double[] { 0, -0.35, 1, -0.35 }),
                VerbSet(A.Wide, new double[] { 0, 0.05, 1, 0.05 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0.6, 1, 0.6 }),
                VerbAdd(A.BrowKnit, new double[] { 0, 0.6, 1, 0.6 }),
                VerbAdd(A.Blush, new double[] { 0, 0.45, 1, 0.45 })) });
        }

        /// <summary>
        /// Hands VerbGroup three VerbLoop clips, dog, heavy and quick, each passing 0.7. As in
        /// shiver, each plain array holds one value at both 0 and 1, and the changing tracks are
        /// VerbWave calls starting with 0 and 1.
        /// </summary>
        static void VerbPant()
        {
            // In dog, the Open and Tongue waves both pass 2 as their third argument. In quick, the
            // Open and BrowUp waves both pass 3. Changing that argument on only one of a pair
            // makes it differ from its partner. In heavy, Smile is set to 0 at both ends through
            // VerbSet, while Tongue, Square and Wide are held at fixed nonzero values.
            VerbGroup("pant", new ActClip[] { VerbLoop("pant", "dog", 0.7,
                VerbSet(A.Open, VerbWave(0, 1, 2, 0.18, 0.3)),
                VerbSet(A.Tongue, VerbWave(0, 1, 2, 0.85, 0.95)),
                VerbAdd(A.Smile, new double[] { 0, 0.3, 1, 0.3 }),
                VerbAdd(A.Lids, new double[] { 0, -0.25, 1, -0.25 }),
                VerbAdd(A.Lower, new double[] { 0, 0.2, 1, 0.2 }),
                VerbAdd(A.Sweat, new double[] { 0, 0.35, 1, 0.35 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0.1, 1, 0.1 })), VerbLoop("pant", "heavy", 0.7,
                VerbSet(A.Open, VerbWave(0, 1, 2, 0.2, 0.3)),
                VerbSet(A.Tongue, new double[] { 0, 0.6, 1, 0.6 }),
                VerbSet(A.Smile, new double[] { 0, 0, 1, 0 }),
                VerbSet(A.Square, new double[] { 0, 0.25, 1, 0.25 }),
                VerbSet(A.Wide, new double[] { 0, 0.1, 1, 0.1 }),
                VerbAdd(A.Lids, new double[] { 0, -0.45, 1, -0.45 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0.45, 1, 0.45 }),
                VerbAdd(A.Sweat, new double[] { 0, 0.9, 1, 0.9 }),
                VerbAdd(A.Blush, new double[] { 0, 0.5, 1, 0.5 })), VerbLoop("pant", "quick", 0.7,
                VerbSet(A.Open, VerbWave(0, 1, 3, 0.1, 0.28)),
                VerbSet(A.Tongue, new double[] { 0, 0.45, 1, 0.45 }),
                VerbAdd(A.Lower, new double[] { 0, 0.25, 1, 0.25 }),
                VerbAdd(A.BrowUp, VerbWave(0, 1, 3, 0.1, 0.2)),
                VerbAdd(A.Smile, new double[] { 0, 0.15, 1, 0.15 }),
                VerbAdd(A.Sweat, new double[] { 0, 0.5, 1, 0.5 }),
                VerbAdd(A.Lids, new double[] { 0, -0.1, 1, -0.1 })) });
        }

        /// <summary>
        /// Hands VerbGroup three one-shot clips, choo, tchoo and double, each passing 1 to VerbOne.
        /// Choo and tchoo use VerbBlinkT, which takes six arguments. Its first three follow the
        /// VerbBlink pattern seen elsewhere: a position between its neighbours, the clip's number,
        /// and the preceding level. In choo these are 0.74 after 0.7, 1, and 0; in tchoo they are
        /// 0.76 after 0.74, 1, and 0.4.
        /// </summary>
        static void VerbSneeze()
        {
            // In choo, Squeeze is 1 from 0.5 to 0.6. Over that window Open drops to 0.1 at 0.5,
            // then reaches 0.8 at 0.54. The tchoo Lids track ends on the value 0.1 at position 1
            // instead of 0. In double, Squeeze reaches 1 twice, over 0.5 to 0.6 and over 0.75 to
            // 0.8. Open peaks at 0.85 at 0.54 and at 0.3 at 0.76, one peak inside each squeeze
            // span. Moving either squeeze span means moving the matching Open peak with it.
            VerbGroup("sneeze", new ActClip[] { VerbOne("sneeze", "choo", 1,
                VerbSet(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.12, -0.3, 0.2, -0.5, 0.26, -0.3, 0.36, -0.55, 0.44, -0.65, 0.62, -0.65, 0.7, 0 }),
                    VerbBlinkT(0.74, 1, 0, 0.07, 0.03, 0.14),
                    VerbD(new double[] { 1, 0 }))),
                VerbSet(A.Squeeze, new double[] { 0, 0, 0.44, 0, 0.5, 1, 0.6, 1, 0.68, 0, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.10, 0, 0.18, 0.15, 0.24, 0.08, 0.34, 0.3, 0.44, 0.42, 0.5, 0.1, 0.54, 0.8, 0.62, 0.35, 0.7, 0.05, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.30, 0.2, 0.44, 0.3, 0.5, 0.4, 0.56, 0.35, 0.66, 0.1, 0.74, 0, 1, 0 }),
                VerbSet(A.Wide, new double[] { 0, 0, 0.50, 0, 0.54, 0.35, 0.62, 0.15, 0.7, 0, 1, 0 }),
                VerbSet(A.Square, new double[] { 0, 0, 0.50, 0, 0.54, 0.35, 0.62, 0.1, 0.7, 0, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.20, 0.4, 0.44, 0.65, 0.5, -0.2, 0.6, -0.2, 0.7, 0.2, 0.85, 0.15, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.20, 0.35, 0.44, 0.50, 0.5, 0, 0.7, 0.25, 1, 0 }),
                VerbAdd(A.Lower, new double[] { 0, 0, 0.20, 0.25, 0.44, 0.35, 0.5, 0, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.44, -0.2, 0.62, -0.2, 0.78, 0.25, 0.92, 0.25, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.60, 0, 0.76, 0.4, 0.92, 0.35, 1, 0 })), VerbOne("sneeze", "tchoo", 1,
                VerbSet(A.Lids, VerbCat(VerbD(new double[] { 0, 0, 0.20, -0.35, 0.46, -0.45, 0.6, -0.45, 0.66, 0.45, 0.74, 0.40 }),
                    VerbBlinkT(0.76, 1, 0.4, 0.06, 0.02, 0.1),
                    VerbD(new double[] { 1, 0.1 }))),
                VerbSet(A.Squeeze, new double[] { 0, 0, 0.46, 0, 0.5, 1, 0.58, 1, 0.63, 0, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.20, 0.08, 0.44, 0.18, 0.5, 0, 0.53, 0.35, 0.6, 0.1, 0.66, 0, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.20, 0.5, 0.44, 0.6, 0.53, 0.60, 0.62, 0.2, 0.7, 0, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.20, 0.35, 0.44, 0.50, 0.5, -0.1, 0.6, 0, 0.66, 0.6, 0.85, 0.45, 1, 0 }),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.62, 0, 0.66, -0.30, 0.85, -0.10, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.30, -0.1, 0.5, -0.20, 0.66, -0.30, 0.88, 0, 1, 0 })), VerbOne("sneeze", "double", 1,
                VerbSet(A.Lids, new double[] { 0, 0, 0.15, -0.35, 0.3, -0.55, 0.44, -0.6, 0.6, -0.6, 0.66, -0.3, 0.7, -0.45, 0.74, -0.45, 0.78, -0.2, 0.9, 0, 1, 0 }),
                VerbSet(A.Squeeze, new double[] { 0, 0, 0.44, 0, 0.5, 1, 0.6, 1, 0.65, 0, 0.72, 0, 0.75, 1, 0.8, 1, 0.84, 0, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.15, 0.12, 0.3, 0.25, 0.44, 0.40, 0.5, 0.05, 0.54, 0.85, 0.62, 0.3, 0.68, 0.05, 0.73, 0.05, 0.76, 0.3, 0.82, 0.05, 0.9, 0, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.30, 0.25, 0.44, 0.30, 0.56, 0.30, 0.66, 0.1, 0.76, 0.5, 0.84, 0, 1, 0 }),
                VerbSet(A.Wide, new double[] { 0, 0, 0.50, 0, 0.54, 0.40, 0.62, 0.10, 0.7, 0, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.30, 0.5, 0.44, 0.60, 0.5, -0.25, 0.6, -0.25, 0.66, 0.3, 0.75, -0.15, 0.82, -0.1, 0.9, 0.2, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.30, 0.4, 0.44, 0.45, 0.5, 0, 0.66, 0.30, 0.76, 0.1, 0.9, 0.3, 1, 0 }),
                VerbAdd(A.Smile, new double[] { 0, 0, 0.44, -0.2, 0.7, -0.25, 0.88, 0.2, 0.96, 0.2, 1, 0 })) });
        }
   }
}
