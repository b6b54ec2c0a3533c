/*
 * Builds ten named groups of variant curves, one private static method per group, each making a
 * single VerbGroup call with the group's name and its variants. A variant is either a VerbLoop or
 * a VerbOne, made from the group name, a variant name, a number shared by every variant of that
 * group, and per-channel entries keyed by members of A. Most entries list position-value pairs
 * whose positions rise from 0 to 1.0. A few entries instead pass a list assembled with VerbWave,
 * VerbCat and VerbD. The methods take no arguments and read no fields, so their output depends
 * only on these literals, A, CF_SWING_T and the helpers they call.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// Two loops, gag and swallow, sharing 2.40. In gag the changes cluster near position 0.40.
        /// Puff climbs from 0.40 at 0.30 to 0.90 at 0.40 and falls to 0.30 by 0.50. Lids dip from
        /// -0.40 at 0.38 to -0.70 at 0.42 and return by 0.52. Moving one of these points without
        /// the others pulls the two apart.
        /// </summary>
        private static void VerbQueasy()
        {
            // In swallow, Puff holds 1.0 from 0.42 to 0.52 and Squeeze holds 0.9 from 0.44 to
            // 0.52, and both are back at baseline by 0.58. A smaller second Puff rise to 0.40 at
            // 0.70 ends by 0.74. Every explicit point list in a VerbLoop in this file begins and
            // ends on the same value, as Puff does here with 0.10 at 0 and at 1.0.
            VerbGroup("queasy",
                VerbLoop("queasy", "gag", 2.40,
                    VerbSet(A.Puff,    0, 0.30, 0.30, 0.40, 0.40, 0.90, 0.50, 0.30, 1.0, 0.30),
                    VerbSet(A.Wobble,  0, 0.50, 1.0, 0.50),
                    VerbSet(A.Smile,   0, -0.40, 0.40, -0.55, 1.0, -0.40),
                    VerbAdd(A.Lids,    0, -0.40, 0.38, -0.40, 0.42, -0.70, 0.52, -0.40, 1.0, -0.40),
                    VerbAdd(A.Sweat,   0, 0.6, 1.0, 0.6),
                    VerbAdd(A.BrowIn,  0, 0.5, 1.0, 0.5),
                    VerbAdd(A.BrowKnit, 0, 0.4, 0.4, 0.6, 1.0, 0.4),
                    VerbAdd(A.LookK,   0, 0.4, 1.0, 0.4),
                    VerbAdd(A.LookY,   0, 0.30, 0.5, 0.35, 1.0, 0.30)),
                VerbLoop("queasy", "swallow", 2.40,
                    VerbSet(A.Smile,   0, -0.6, 1.0, -0.6),
                    VerbSet(A.Round,   0, 0.30, 1.0, 0.30),
                    VerbSet(A.Puff,    0, 0.10, 0.35, 0.10, 0.42, 1.0, 0.52, 1.0, 0.58, 0.10,
                                            0.70, 0.40, 0.74, 0.10, 1.0, 0.10),
                    VerbSet(A.Squeeze, 0, 0.0, 0.40, 0.0, 0.44, 0.9, 0.52, 0.9, 0.58, 0.0, 1.0, 0.0),
                    VerbAdd(A.Lids,    0, -0.35, 1.0, -0.35),
                    VerbAdd(A.Tears,   0, 0.20, 0.5, 0.35, 1.0, 0.20),
                    VerbAdd(A.BrowIn,  0, 0.55, 1.0, 0.55),
                    VerbAdd(A.Sweat,   0, 0.5, 1.0, 0.5),
                    VerbAdd(A.LidTilt, 0, -0.30, 1.0, -0.30)));
        }

        /// <summary>
        /// Two loops sharing the short value 0.80. Most channels are held flat by a two-point list
        /// such as Grit's 0, 0.9, 1.0, 0.9. The only moving entries are Open and, in whimper, a
        /// slight Lids sag to -0.55 at 0.5.
        /// </summary>
        private static void VerbFeverShiver()
        {
            // Open is the one entry here built by VerbWave rather than by listed points, and its
            // first two arguments, 0 and 1.0, match the span of the point lists. Chatter and
            // whimper differ there in the third argument (7 against 4) and the last (0.15 against
            // 0.13). Blush at 1.0 and 1.1 here, and Smile at up to 1.55 elsewhere, show these
            // lists are not limited to 1.0.
            VerbGroup("feverShiver",
                VerbLoop("feverShiver", "chatter", 0.80,
                    VerbSet(A.Grit,   0, 0.9, 1.0, 0.9),
                    VerbSet(A.Open,   VerbWave(0, 1.0, 7, 0.075, 0.15)),
                    VerbSet(A.Smile,  0, -0.30, 1.0, -0.30),
                    VerbAdd(A.Blush,  0, 1.0, 1.0, 1.0),
                    VerbAdd(A.Sweat,  0, 0.7, 1.0, 0.7),
                    VerbAdd(A.Lids,   0, -0.40, 1.0, -0.40),
                    VerbAdd(A.Shine,  0, 0.5, 1.0, 0.5),
                    VerbAdd(A.Tears,  0, 0.2, 1.0, 0.2),
                    VerbAdd(A.BrowIn, 0, 0.5, 1.0, 0.5),
                    VerbAdd(A.Shake,  0, 0.25, 1.0, 0.25)),
                VerbLoop("feverShiver", "whimper", 0.80,
                    VerbSet(A.Wobble,  0, 0.6, 1.0, 0.6),
                    VerbSet(A.Open,    VerbWave(0, 1.0, 4, 0.075, 0.13)),
                    VerbSet(A.Smile,   0, -0.50, 1.0, -0.50),
                    VerbAdd(A.Blush,   0, 1.1, 1.0, 1.1),
                    VerbAdd(A.Sweat,   0, 0.8, 1.0, 0.8),
                    VerbAdd(A.Lids,    0, -0.50, 0.5, -0.55, 1.0, -0.50),
                    VerbAdd(A.BrowIn,  0, 0.75, 1.0, 0.75),
                    VerbAdd(A.LidTilt, 0, -0.40, 1.0, -0.40),
                    VerbAdd(A.Tears,   0, 0.35, 1.0, 0.35),
                    VerbAdd(A.Shake,   0, 0.3, 1.0, 0.3)));
        }

        /// <summary>
        /// Two loops sharing 3.00. Still holds Lids at -1.0 and Closed at 0.4. Its only motion is
        /// Puff rising from 0 to 0.12 at 0.30 and back to 0 at 0.60.
        /// </summary>
        private static void VerbLieStill()
        {
            // In flutter, Lids lift from -1.0 at 0.45 to -0.6 at 0.52, sag to -0.65 at 0.60 and
            // are back at -1.0 by 0.68. LookK and LookX change only within the same 0.45 to 0.72
            // window, so all three lists must be edited together to keep that window aligned.
            VerbGroup("lieStill",
                VerbLoop("lieStill", "still", 3.00,
                    VerbSet(A.Lids,    0, -1.0, 1.0, -1.0),
                    VerbSet(A.Closed,  0, 0.4, 1.0, 0.4),
                    VerbSet(A.Smile,   0, -0.15, 1.0, -0.15),
                    VerbAdd(A.BrowIn,  0, 0.25, 0.5, 0.30, 1.0, 0.25),
                    VerbAdd(A.Puff,    0, 0, 0.30, 0.12, 0.60, 0.0, 1.0, 0.0)),
                VerbLoop("lieStill", "flutter", 3.00,
                    VerbSet(A.Lids,    0, -1.0, 0.45, -1.0, 0.52, -0.6, 0.60, -0.65,
                                            0.68, -1.0, 1.0, -1.0),
                    VerbSet(A.Closed,  0, 0.0, 1.0, 0.0),
                    VerbSet(A.Smile,   0, -0.25, 1.0, -0.25),
                    VerbSet(A.Wobble,  0, 0.1, 1.0, 0.1),
                    VerbAdd(A.BrowIn,  0, 0.45, 1.0, 0.45),
                    VerbAdd(A.BrowKnit, 0, 0.2, 1.0, 0.2),
                    VerbAdd(A.LookK,   0, 0, 0.45, 0, 0.52, 0.5, 0.66, 0.5, 0.72, 0, 1.0, 0),
                    VerbAdd(A.LookX,   0, 0, 0.45, 0, 0.55, 0.30, 0.66, 0.20, 0.72, 0, 1.0, 0)));
        }

        /// <summary>
        /// Three one-shot VerbOne variants sharing 1.15. Unlike the loops, their lists need not end
        /// where they begin. Smile in whee runs from 1.10 to 1.30, and in proud Lids end at -0.30
        /// and Cat at 0.3. Other channels, such as Open, Round and BrowUp in whee, start and end at
        /// 0.
        /// </summary>
        private static void VerbJump()
        {
            // In whee, Lids drop to -1.0 between 0.9 and 0.93 and recover to 0.1 at 0.98, where
            // Lower makes its second bump (0.2 at 0.96). The first Lower bump, 0.35 at 0.12, comes
            // before the BrowUp and Smile peaks at 0.32 and 0.34. In yay, Lids hold -1.0 from 0.30
            // to 0.86 while Smile peaks at 1.55 at 0.34. In proud, Teeth reach 1.0 at 0.45 and are
            // gone by 1.0, while Cat appears only after 0.90.
            VerbGroup("jump",
                VerbOne("jump", "whee", 1.15,
                    VerbAdd(A.Lower,  0, 0, 0.12, 0.35, 0.30, 0, 0.90, 0, 0.96, 0.2, 1.0, 0),
                    VerbSet(A.Smile,  0, 1.10, 0.15, 1.25, 0.34, 1.40, 0.55, 1.35, 0.90, 1.30, 1.0, 1.30),
                    VerbSet(A.Lids,   0, 0, 0.15, -0.30, 0.32, 0.50, 0.70, 0.45, 0.86, 0.30, 0.9, -1.0, 0.93, -1.0, 0.98, 0.1, 1.0, 0.05),
                    VerbAdd(A.BrowUp, 0, 0, 0.15, -0.10, 0.32, 0.80, 0.70, 0.60, 0.90, 0.30, 1.0, 0),
                    VerbSet(A.Open,   0, 0, 0.30, 0.10, 0.45, 0.60, 0.66, 0.55, 0.80, 0.30, 0.9, 0.10, 1.0, 0),
                    VerbSet(A.Round,  0, 0, 0.35, 0.30, 0.60, 0.35, 0.80, 0.15, 0.92, 0, 1.0, 0),
                    VerbAdd(A.Shine,  0, 0, 0.30, 0.80, 0.90, 0.60, 1.0, 0)),
                VerbOne("jump", "yay", 1.15,
                    VerbSet(A.Lids,   0, 0, 0.15, -0.20, 0.30, -1.0, 0.86, -1.0, 0.96, 0.10, 1.0, 0),
                    VerbSet(A.Closed, 0, -1.0, 1.0, -1.0),
                    VerbSet(A.Smile,  0, 1.15, 0.15, 1.30, 0.34, 1.55, 0.86, 1.50, 1.0, 1.30),
                    VerbSet(A.Open,   0, 0, 0.30, 0.15, 0.45, 0.70, 0.70, 0.60, 0.86, 0.30, 0.95, 0.05, 1.0, 0),
                    VerbSet(A.Wide,   0, 0, 0.45, 0.40, 0.70, 0.35, 0.88, 0.05, 1.0, 0),
                    VerbAdd(A.Blush,  0, 0, 0.35, 0.60, 0.90, 0.50, 1.0, 0),
                    VerbAdd(A.BrowUp, 0, 0, 0.35, 0.55, 0.86, 0.45, 1.0, 0),
                    VerbAdd(A.BrowIn, 0, 0, 0.35, 0.25, 0.86, 0.20, 1.0, 0)),
                VerbOne("jump", "proud", 1.15,
                    VerbAdd(A.BrowIn, 0, 0, 0.15, -0.30, 0.30, 0.10, 0.80, 0, 1.0, 0),
                    VerbAdd(A.Lower,  0, 0, 0.15, 0.30, 0.30, 0, 0.90, 0.20, 1.0, 0),
                    VerbSet(A.Smile,  0, 1.05, 0.15, 1.10, 0.34, 1.50, 0.80, 1.45, 0.92, 1.30, 1.0, 1.25),
                    VerbSet(A.Teeth,  0, 0, 0.30, 0.20, 0.45, 1.0, 0.80, 0.90, 0.92, 0.10, 1.0, 0),
                    VerbSet(A.Open,   0, 0, 0.30, 0.10, 0.45, 0.40, 0.80, 0.35, 0.92, 0.05, 1.0, 0),
                    VerbSet(A.Wide,   0, 0, 0.45, 0.30, 0.80, 0.25, 0.92, 0, 1.0, 0),
                    VerbSet(A.Lids,   0, 0, 0.15, -0.20, 0.34, 0.30, 0.80, 0.30, 0.92, -0.30, 1.0, -0.30),
                    VerbAdd(A.Shine,  0, 0, 0.34, 1.0, 0.80, 0.80, 1.0, 0),
                    VerbSet(A.Cat,    0, 0, 0.90, 0, 0.96, 0.3, 1.0, 0.3)));
        }

        /// <summary>
        /// Three loops whose shared value is the constant CF_SWING_T rather than a literal, so
        /// changing that constant changes all three together. Every entry goes through VerbAdd
        /// except Closed in drowsy. In calm, Lids hold -0.10, drop to -1.0 between 0.60 and 0.64,
        /// and are back at -0.10 by 0.72. LookX swings from about 0.30 to about -0.30 between 0.30
        /// and 0.80, then returns to 0.30 at 1.0.
        /// </summary>
        private static void VerbSit()
        {
            // In drowsy, Lids sink to -0.75 at 0.45 and come back to -0.40 at 0.52. Around that
            // moment BrowUp peaks at 0.30 at 0.50, and Open and Round fall back to 0 at 0.52. In
            // watch, LookX travels from -0.60 to 0.60 at 0.50 and back again, and Lids drop to
            // -1.0 from 0.50 to 0.54, at the far end of that swing.
            VerbGroup("sit",
                VerbLoop("sit", "calm", CF_SWING_T,
                    VerbAdd(A.Lids,  0, -0.10, 0.55, -0.10, 0.60, -1.0, 0.64, -1.0, 0.72, -0.10, 1.0, -0.10),
                    VerbAdd(A.Smile, 0, 0.10, 0.50, 0.12, 1.0, 0.10),
                    VerbAdd(A.LookK, 0, 0.40, 1.0, 0.40),
                    VerbAdd(A.LookX, 0, 0.30, 0.30, 0.35, 0.45, -0.25, 0.80, -0.30, 1.0, 0.30),
                    VerbAdd(A.LookY, 0, 0, 0.45, 0.10, 1.0, 0)),
                VerbLoop("sit", "drowsy", CF_SWING_T,
                    VerbAdd(A.Lids,   0, -0.35, 0.30, -0.50, 0.45, -0.75, 0.52, -0.40,
                                           0.80, -0.45, 1.0, -0.35),
                    VerbSet(A.Closed, 0, 0.60, 1.0, 0.60),
                    VerbAdd(A.BrowUp, 0, 0, 0.40, -0.10, 0.50, 0.30, 0.60, 0.10, 1.0, 0),
                    VerbAdd(A.Open,   0, 0, 0.35, 0.04, 0.45, 0.08, 0.52, 0, 1.0, 0),
                    VerbAdd(A.Round,  0, 0, 0.45, 0.30, 0.52, 0, 1.0, 0)),
                VerbLoop("sit", "watch", CF_SWING_T,
                    VerbAdd(A.LookK,  0, 0.70, 1.0, 0.70),
                    VerbAdd(A.LookX,  0, -0.60, 0.50, 0.60, 1.0, -0.60),
                    VerbAdd(A.LookY,  0, 0.10, 0.50, -0.10, 1.0, 0.10),
                    VerbAdd(A.BrowUp, 0, 0.20, 0.50, 0.30, 1.0, 0.20),
                    VerbAdd(A.Round,  0, 0.10, 1.0, 0.10),
                    VerbAdd(A.Lids,   0, 0.10, 0.45, 0.10, 0.50, -1.0, 0.54, -1.0, 0.62, 0.10, 1.0, 0.10),
                    VerbAdd(A.Pupil,  0, 0.15, 1.0, 0.15)));
        }

        /// <summary>
        /// Three loops sharing the short 0.62. Their moving channels all break at 0.30, 0.55 and
        /// 0.80 and alternate between two levels, so each list holds two full rises and falls. For
        /// example, joy's Open goes 0.15, 0.28, 0.15, 0.28, 0.15.
        /// </summary>
        private static void VerbRun()
        {
            // Determined repeats this rhythm on Puff (0.10 and 0.25), and tongue repeats it on
            // Tongue (0.80 and 0.95) and Open (0.20 and 0.26). The 0.30, 0.55 and 0.80 positions
            // are identical across all three variants, so editing one variant's breakpoints breaks
            // that match.
            VerbGroup("run",
                VerbLoop("run", "joy", 0.62,
                    VerbSet(A.Smile,  0, 1.30, 1.0, 1.30),
                    VerbSet(A.Open,   0, 0.15, 0.30, 0.28, 0.55, 0.15, 0.80, 0.28, 1.0, 0.15),
                    VerbAdd(A.Lower,  0, 0.25, 1.0, 0.25),
                    VerbAdd(A.BrowUp, 0, 0.25, 0.30, 0.35, 0.55, 0.25, 0.80, 0.35, 1.0, 0.25),
                    VerbAdd(A.Shine,  0, 0.40, 1.0, 0.40)),
                VerbLoop("run", "determined", 0.62,
                    VerbSet(A.Smile,  0, 0.20, 1.0, 0.20),
                    VerbSet(A.Wide,   0, -0.15, 1.0, -0.15),
                    VerbAdd(A.BrowIn, 0, -0.40, 1.0, -0.40),
                    VerbAdd(A.BrowKnit, 0, 0.30, 1.0, 0.30),
                    VerbAdd(A.Lids,   0, -0.15, 1.0, -0.15),
                    VerbAdd(A.Lower,  0, 0.20, 1.0, 0.20),
                    VerbAdd(A.Puff,   0, 0.10, 0.30, 0.25, 0.55, 0.10, 0.80, 0.25, 1.0, 0.10),
                    VerbAdd(A.Sweat,  0, 0.30, 1.0, 0.30)),
                VerbLoop("run", "tongue", 0.62,
                    VerbSet(A.Smile,  0, 1.25, 1.0, 1.25),
                    VerbSet(A.Tongue, 0, 0.80, 0.30, 0.95, 0.55, 0.80, 0.80, 0.95, 1.0, 0.80),
                    VerbSet(A.Open,   0, 0.20, 0.30, 0.26, 0.55, 0.20, 0.80, 0.26, 1.0, 0.20),
                    VerbAdd(A.Lids,   0, -0.10, 1.0, -0.10),
                    VerbAdd(A.Lower,  0, 0.20, 1.0, 0.20),
                    VerbAdd(A.BrowUp, 0, 0.30, 1.0, 0.30)));
        }

        /// <summary>
        /// Two one-shots sharing 1.45. In eager, Tongue at 0.85 and Skew at 0.30 share the stretch
        /// from 0.15 to 0.48 and fall to 0 at 0.54. Lids reach -1.0 at 0.56, and Smile jumps from
        /// 1.10 at 0.50 to 1.45 at 0.58, so these changes all fall within about 0.08.
        /// </summary>
        private static void VerbGrab()
        {
            // In effort, the main changes sit between 0.30 and 0.60. Grit climbs to 0.90 at 0.52,
            // Squeeze holds 0.90 from 0.50 to 0.56, and Smile sinks from 1.0 to 0.30. Grit and
            // Squeeze are gone by 0.60, Smile is back to 1.10 at 0.66, and it reaches 1.35 at
            // 0.90. Open closes from 0.60 to 0.70 and reopens to 0.12 at 0.76, matching Round's
            // 0.40 peak there and Puff's short 0.35 bump at 0.72.
            VerbGroup("grab",
                VerbOne("grab", "eager", 1.45,
                    VerbSet(A.Lids,   0, 0, 0.20, 0.35, 0.50, 0.30, 0.56, -1.0, 0.80, -1.0, 0.92, -0.10, 1.0, 0),
                    VerbSet(A.Closed, 0, -1.0, 1.0, -1.0),
                    VerbAdd(A.Pupil,  0, 0, 0.20, 0.40, 0.50, 0.40, 0.60, 0, 1.0, 0),
                    VerbSet(A.Tongue, 0, 0, 0.15, 0.85, 0.48, 0.85, 0.54, 0, 1.0, 0),
                    VerbSet(A.Skew,   0, 0, 0.15, 0.30, 0.48, 0.30, 0.54, 0, 1.0, 0),
                    VerbSet(A.Smile,  0, 1.0, 0.20, 1.05, 0.50, 1.10, 0.58, 1.45, 0.90, 1.40, 1.0, 1.25),
                    VerbAdd(A.Blush,  0, 0, 0.60, 0.45, 0.90, 0.40, 1.0, 0),
                    VerbAdd(A.BrowUp, 0, 0, 0.20, 0.40, 0.50, 0.35, 0.60, 0.30, 0.90, 0.20, 1.0, 0)),
                VerbOne("grab", "effort", 1.45,
                    VerbAdd(A.BrowKnit, 0, 0, 0.25, 0.50, 0.52, 0.60, 0.60, 0, 1.0, 0),
                    VerbAdd(A.BrowIn, 0, 0, 0.25, -0.40, 0.52, -0.40, 0.62, 0.20, 0.90, 0.10, 1.0, 0),
                    VerbSet(A.Grit,   0, 0, 0.30, 0.80, 0.52, 0.90, 0.60, 0, 1.0, 0),
                    VerbSet(A.Open,   0, 0, 0.30, 0.15, 0.52, 0.18, 0.60, 0, 0.70, 0, 0.76, 0.12, 0.86, 0.04, 1.0, 0),
                    VerbSet(A.Round,  0, 0, 0.70, 0, 0.76, 0.40, 0.86, 0.10, 1.0, 0),
                    VerbSet(A.Squeeze, 0, 0, 0.46, 0, 0.50, 0.90, 0.56, 0.90, 0.60, 0, 1.0, 0),
                    VerbAdd(A.Lower,  0, 0, 0.30, 0.40, 0.46, 0.40, 0.62, 0, 0.85, 0.25, 1.0, 0),
                    VerbSet(A.Smile,  0, 1.0, 0.30, 0.30, 0.52, 0.30, 0.66, 1.10, 0.90, 1.35, 1.0, 1.20),
                    VerbAdd(A.Puff,   0, 0, 0.66, 0, 0.72, 0.35, 0.76, 0, 1.0, 0),
                    VerbAdd(A.Sweat,  0, 0, 0.30, 0.40, 0.70, 0.30, 1.0, 0)));
        }

        /// <summary>
        /// Three one-shots sharing 1.30. Laugh and giggle build Open with VerbCat, joining VerbD
        /// point lists and a VerbWave. In laugh the pieces cover 0 to 0.68, then 0.72 to 0.94, then
        /// 1.0, so the positions still rise across the joins. Other channels mark the same 0.72 to
        /// 0.94 span: Smile sits at 1.5 there, and Lids at -1.0 from 0.72 to 0.92.
        /// </summary>
        private static void VerbPlay()
        {
            // Giggle joins 0 to 0.10, then a VerbWave from 0.14 to 0.90 with third argument 4,
            // then 0.96 to 1.0. Smile (1.40 to 1.45) and BrowIn (0.25) hold over that same 0.14 to
            // 0.90 span. Lower is raised only between 0.56 and 0.70, exactly where Lids come up
            // from -1.0 to 0.10. In grin, Teeth stay at 1.0 from 0.12 to 0.60 and are gone by
            // 0.70, as Smile falls to 0.90 and Round rises to 0.60 at 0.78.
            VerbGroup("play",
                VerbOne("play", "laugh", 1.30,
                    VerbSet(A.Tongue, 0, 0, 0.12, 0.85, 0.30, 0.85, 0.40, 0, 1.0, 0),
                    VerbAdd(A.LookK,  0, 0, 0.30, 0.20, 0.50, 0.80, 0.66, 0.80, 0.72, 0, 1.0, 0),
                    VerbAdd(A.LookY,  0, 0, 0.30, -0.20, 0.55, -0.80, 0.66, -0.70, 0.72, 0, 1.0, 0),
                    VerbSet(A.Lids,   0, 0, 0.30, -0.10, 0.55, 0.40, 0.66, 0.35, 0.72, -1.0, 0.92, -1.0, 1.0, -0.10),
                    VerbSet(A.Closed, 0, -1.0, 1.0, -1.0),
                    VerbSet(A.Open,   VerbCat(VerbD(0, 0, 0.30, 0.05, 0.60, 0.30, 0.68, 0.20),
                                        VerbWave(0.72, 0.94, 2, 0.20, 0.50),
                                        VerbD(1.0, 0))),
                    VerbSet(A.Round,  0, 0, 0.50, 0.20, 0.62, 0.40, 0.70, 0, 1.0, 0),
                    VerbSet(A.Smile,  0, 1.1, 0.30, 1.20, 0.62, 1.10, 0.72, 1.5, 0.94, 1.5, 1.0, 1.30),
                    VerbAdd(A.BrowUp, 0, 0, 0.50, 0.40, 0.66, 0.60, 0.72, 0.30, 0.94, 0.30, 1.0, 0),
                    VerbAdd(A.Blush,  0, 0, 0.72, 0.50, 0.95, 0.45, 1.0, 0)),
                VerbOne("play", "giggle", 1.30,
                    VerbSet(A.Open,   VerbCat(VerbD(0, 0, 0.10, 0.08),
                                        VerbWave(0.14, 0.90, 4, 0.08, 0.26),
                                        VerbD(0.96, 0, 1.0, 0))),
                    VerbSet(A.Lids,   0, 0, 0.10, -0.20, 0.30, -1.0, 0.50, -1.0, 0.56, 0.10,
                                           0.70, 0.10, 0.76, -1.0, 0.92, -1.0, 1.0, -0.10),
                    VerbSet(A.Closed, 0, -1.0, 1.0, -1.0),
                    VerbSet(A.Smile,  0, 1.15, 0.14, 1.40, 0.90, 1.45, 1.0, 1.25),
                    VerbAdd(A.Blush,  0, 0, 0.20, 0.60, 0.90, 0.55, 1.0, 0),
                    VerbAdd(A.BrowIn, 0, 0, 0.14, 0.25, 0.90, 0.25, 1.0, 0),
                    VerbAdd(A.Lower,  0, 0, 0.50, 0, 0.56, 0.30, 0.70, 0.30, 0.76, 0, 1.0, 0)),
                VerbOne("play", "grin", 1.30,
                    VerbSet(A.Teeth,  0, 0, 0.12, 1.0, 0.60, 1.0, 0.70, 0, 1.0, 0),
                    VerbSet(A.Open,   0, 0, 0.12, 0.35, 0.55, 0.30, 0.62, 0.15, 0.78, 0.45, 0.90, 0.20, 1.0, 0),
                    VerbSet(A.Wide,   0, 0, 0.12, 0.25, 0.55, 0.20, 0.65, 0, 1.0, 0),
                    VerbSet(A.Round,  0, 0, 0.62, 0, 0.78, 0.60, 0.90, 0.30, 1.0, 0),
                    VerbSet(A.Smile,  0, 1.1, 0.12, 1.50, 0.55, 1.40, 0.70, 0.90, 0.80, 0.90, 1.0, 1.30),
                    VerbAdd(A.Pupil,  0, 0, 0.12, 0.40, 0.60, 0.40, 0.75, -0.20, 0.90, 0, 1.0, 0),
                    VerbAdd(A.LookK,  0, 0, 0.50, 0, 0.60, 0.80, 0.85, 0.80, 0.95, 0, 1.0, 0),
                    VerbAdd(A.LookY,  0, 0, 0.50, 0, 0.62, -0.70, 0.85, -0.60, 0.95, 0, 1.0, 0),
                    VerbSet(A.Lids,   0, 0, 0.12, 0.30, 0.60, 0.25, 0.75, 0.60, 0.90, 0.30, 1.0, 0),
                    VerbAdd(A.BrowUp, 0, 0, 0.12, 0.35, 0.60, 0.30, 0.75, 0.80, 0.90, 0.40, 1.0, 0)));
        }

        /// <summary>
        /// Three loops sharing 2.80. Bliss and giggly both hold Lids at -1.0 throughout and differ
        /// there only through Closed, 0.9 against -1.0. In this file Closed is always a flat
        /// two-point list, and only its level changes.
        /// </summary>
        private static void VerbLove()
        {
            // Adore drops Lids from -0.10 to -1.0 between 0.40 and 0.50, holds that until 0.58,
            // and is back by 0.72. Giggly keeps Open at 0.06 except between 0.30 and 0.56. There
            // it alternates 0.22, 0.08, 0.24, 0.08, 0.20 at points mostly 0.04 apart before
            // settling back at 0.06.
            VerbGroup("love",
                VerbLoop("love", "bliss", 2.80,
                    VerbSet(A.Lids,   0, -1.0, 1.0, -1.0),
                    VerbSet(A.Closed, 0, 0.9, 1.0, 0.9),
                    VerbSet(A.Smile,  0, 1.25, 0.50, 1.35, 1.0, 1.25),
                    VerbAdd(A.Blush,  0, 1.05, 0.50, 1.15, 1.0, 1.05),
                    VerbAdd(A.BrowUp, 0, 0.20, 0.50, 0.25, 1.0, 0.20),
                    VerbAdd(A.BrowIn, 0, 0.30, 1.0, 0.30)),
                VerbLoop("love", "adore", 2.80,
                    VerbAdd(A.Pupil,  0, 0.5, 1.0, 0.5),
                    VerbAdd(A.Shine,  0, 0.8, 1.0, 0.8),
                    VerbAdd(A.Lower,  0, 0.25, 1.0, 0.25),
                    VerbAdd(A.Lids,   0, -0.10, 0.40, -0.10, 0.50, -1.0, 0.58, -1.0, 0.72, -0.10, 1.0, -0.10),
                    VerbSet(A.Closed, 0, 0.7, 1.0, 0.7),
                    VerbSet(A.Smile,  0, 1.30, 0.50, 1.40, 1.0, 1.30),
                    VerbAdd(A.Blush,  0, 1.15, 1.0, 1.15),
                    VerbAdd(A.LookK,  0, 0.5, 1.0, 0.5),
                    VerbAdd(A.LookY,  0, -0.2, 1.0, -0.2),
                    VerbAdd(A.BrowIn, 0, 0.35, 1.0, 0.35),
                    VerbAdd(A.BrowUp, 0, 0.20, 1.0, 0.20)),
                VerbLoop("love", "giggly", 2.80,
                    VerbSet(A.Lids,   0, -1.0, 1.0, -1.0),
                    VerbSet(A.Closed, 0, -1.0, 1.0, -1.0),
                    VerbSet(A.Smile,  0, 1.40, 1.0, 1.40),
                    VerbSet(A.Open,   0, 0.06, 0.30, 0.06, 0.34, 0.22, 0.38, 0.08,
                                           0.42, 0.24, 0.46, 0.08, 0.50, 0.20, 0.56, 0.06, 1.0, 0.06),
                    VerbAdd(A.Blush,  0, 1.3, 1.0, 1.3),
                    VerbAdd(A.BrowIn, 0, 0.30, 0.45, 0.40, 1.0, 0.30)));
        }

        /// <summary>
        /// Three loops sharing 1.40, close in shape to the love group but with their own levels.
        /// Melt sets Closed to 1.0 where bliss uses 0.9. Hehe adds Cat at a flat 0.5, the only use
        /// of Cat inside a loop in this file.
        /// </summary>
        private static void VerbPat()
        {
            // Purr is the one pat variant with a changing Lids list. Through VerbAdd, its Lids go
            // from -0.50 to -1.0 between 0.45 and 0.55, hold until 0.65, and return by 0.80. Its
            // Smile, Blush, Lower, Pupil and Shine stay flat throughout.
            VerbGroup("pat",
                VerbLoop("pat", "melt", 1.40,
                    VerbSet(A.Lids,   0, -1.0, 1.0, -1.0),
                    VerbSet(A.Closed, 0, 1.0, 1.0, 1.0),
                    VerbSet(A.Smile,  0, 1.20, 0.50, 1.30, 1.0, 1.20),
                    VerbAdd(A.Blush,  0, 0.90, 0.50, 1.0, 1.0, 0.90),
                    VerbAdd(A.BrowUp, 0, 0.25, 0.50, 0.30, 1.0, 0.25),
                    VerbAdd(A.BrowIn, 0, 0.25, 1.0, 0.25)),
                VerbLoop("pat", "hehe", 1.40,
                    VerbSet(A.Lids,   0, -1.0, 1.0, -1.0),
                    VerbSet(A.Closed, 0, -1.0, 1.0, -1.0),
                    VerbSet(A.Cat,    0, 0.5, 1.0, 0.5),
                    VerbSet(A.Smile,  0, 1.30, 0.50, 1.40, 1.0, 1.30),
                    VerbAdd(A.Blush,  0, 1.20, 1.0, 1.20),
                    VerbAdd(A.BrowUp, 0, 0.30, 0.50, 0.40, 1.0, 0.30)),
                VerbLoop("pat", "purr", 1.40,
                    VerbAdd(A.Lids,   0, -0.50, 0.45, -0.50, 0.55, -1.0, 0.65, -1.0,
                                           0.80, -0.50, 1.0, -0.50),
                    VerbSet(A.Closed, 0, 0.8, 1.0, 0.8),
                    VerbSet(A.Smile,  0, 1.20, 1.0, 1.20),
                    VerbAdd(A.Lower,  0, 0.25, 1.0, 0.25),
                    VerbAdd(A.Blush,  0, 0.9, 1.0, 0.9),
                    VerbAdd(A.Pupil,  0, 0.3, 1.0, 0.3),
                    VerbAdd(A.Shine,  0, 0.4, 1.0, 0.4)));
        }
    }
}
