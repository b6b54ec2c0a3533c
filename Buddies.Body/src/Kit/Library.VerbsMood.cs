/*
 * Builds six mood groups of facial animation, each as three alternative clips made from keyframe
 * tracks. Each track pairs a channel from A with a flat array of position/value pairs whose
 * positions rise from 0 to 1. VerbCat splices generated pieces (VerbWave, VerbBlink, VerbBlinkT)
 * between literal VerbD runs, so positions stay in order across the joins. In each group, every
 * clip repeats the group name as its first argument and all three share one length. The builder
 * differs by group: VerbOne for joyHop, nuzzle and sulk, VerbLoop for content, and VerbReflex for
 * surprise and fearCower.
 */
using UnityEngine;

namespace Buddies.Body.Kit {
public static partial class Library {

    /// <summary>
    /// All three joyHop variants run 1.3, and each Smile track starts at 1.1 rather than 0 and ends
    /// at 1.25 or 1.3, so the clip opens and closes on a raised value. Beam and giggle hold Closed
    /// flat with the two-key array {0, -1, 1, -1}. Every VerbAdd track in this group is keyed 0 at
    /// both position 0 and position 1, while VerbSet tracks such as Smile and Closed are not.
    /// </summary>
    static void VerbJoyHop() {
        // In giggle, Open is spliced from VerbD keys ending at 0.1, a VerbWave spanning 0.14 to
        // 0.86, and VerbD keys from 0.94. Tongue, BrowUp and BrowIn are keyed at 0.14 and 0.86 to
        // match that span, so the wave bounds and those keys must change together, and the VerbD
        // positions must stay outside the span to keep the order. In beam, Lids is keyed at -1
        // across 0.26–0.42 and again across 0.72–0.86, with 0.15 keyed between the two spans.
        VerbGroup("joyHop", new ActClip[] {
            VerbOne("joyHop", "beam", 1.3, new ActTrack[] {
                VerbSet(A.Smile, new double[] { 0, 1.1, 0.12, 1.35, 0.3, 1.55,
                    0.5, 1.4, 0.62, 1.4, 0.75, 1.55, 0.9, 1.4, 1, 1.25 }),
                VerbSet(A.Lids, new double[] { 0, 0, 0.12, -0.15, 0.26, -1,
                    0.42, -1, 0.52, 0.15, 0.66, 0.15, 0.72, -1, 0.86, -1,
                    0.94, 0, 1, 0 }),
                VerbSet(A.Closed, new double[] {
                    0, -1, 1, -1 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.12, 0.05, 0.3, 0.55,
                    0.44, 0.4, 0.56, 0.2, 0.64, 0.15, 0.75, 0.5,
                    0.88, 0.25, 1, 0 }),
                VerbSet(A.Wide, new double[] { 0, 0, 0.3, 0.25, 0.5, 0.15,
                    0.62, 0.05, 0.75, 0.22, 0.9, 0.05, 1, 0 }),
                VerbAdd(A.Lower, new double[] { 0, 0, 0.12, 0.25, 0.5, 0.25,
                    0.62, 0.3, 0.9, 0.25, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.12, 0.2, 0.3, 0.55,
                    0.5, 0.35, 0.62, 0.3, 0.75, 0.55, 0.9, 0.3, 1, 0 }),
                VerbAdd(A.Shine, new double[] { 0, 0, 0.5, 0.6,
                    0.66, 0.6, 0.9, 0.5, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.3, 0.5, 0.9, 0.45, 1, 0 })
            }),
            VerbOne("joyHop", "squeal", 1.3, new ActTrack[] {
                VerbSet(A.Lids, new double[] { 0, 0, 0.12, -0.2, 0.28, 0.45,
                    0.5, 0.35, 0.56, 0.3, 0.6, -1, 0.62, -1, 0.7, 0.35,
                    0.76, 0.45, 0.9, 0.3, 1, 0.1 }),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.2, 0.4, 0.9, 0.35, 1, 0 }),
                VerbAdd(A.Shine, new double[] { 0, 0, 0.2, 1, 0.9, 0.9, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.14, 0.04, 0.3, 0.45,
                    0.44, 0.35, 0.58, 0.12, 0.64, 0.1, 0.75, 0.4,
                    0.88, 0.15, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.3, 0.45, 0.5, 0.35,
                    0.62, 0.15, 0.75, 0.45, 0.9, 0.1, 1, 0 }),
                VerbSet(A.Smile, new double[] { 0, 1.1, 0.15, 1.3, 0.3, 1.5,
                    0.9, 1.45, 1, 1.3 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.15, 0.3, 0.3, 0.8,
                    0.5, 0.6, 0.62, 0.5, 0.75, 0.8, 0.9, 0.4, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.3, 0.6, 0.9, 0.55, 1, 0 })
            }),
            VerbOne("joyHop", "giggle", 1.3, new ActTrack[] {
                VerbSet(A.Lids, new double[] {
                    0, 0, 0.1, -1, 0.9, -1, 1, -0.2 }),
                VerbSet(A.Closed, new double[] { 0, -1, 1, -1 }),
                VerbSet(A.Smile, new double[] {
                    0, 1.1, 0.1, 1.5, 0.9, 1.5, 1, 1.3 }),
                VerbSet(A.Open, VerbCat(new double[][] {
                    VerbD(new double[] { 0, 0, 0.1, 0.1 }),
                    VerbWave(0.14, 0.86, 4, 0.12, 0.4),
                    VerbD(new double[] { 0.94, 0.05, 1, 0 }) })),
                VerbSet(A.Tongue, new double[] { 0, 0, 0.14, 0.3,
                    0.86, 0.3, 0.94, 0, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.2, 0.8, 0.9, 0.75, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.14, 0.3, 0.86, 0.3, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.14, 0.35,
                    0.86, 0.3, 1, 0 })
            })
        });
    }

    /// <summary>
    /// All nuzzle variants run 1.8. Closed is held at 1 in bliss and at -0.9 in rub. In shy,
    /// VerbBlink(0.82, 1.8, -0.1) receives the clip length 1.8 and the -0.1 keyed at 0.8 just
    /// before it, so changing the clip length or that key means updating the call to match.
    /// </summary>
    static void VerbNuzzle() {
        // In rub, Open is keyed at 0 through 0.6, then alternates between about 0.04 and 0.12–0.14
        // until it returns to 0 at 0.86. Over that span Cat is keyed from 0.5 at 0.56 down to 0.2
        // at 0.62, then back to 0.4 at 0.88. In shy, LookK, LookX and LookY share keys at 0.15,
        // 0.68 and 0.78, so the three look channels change together; LookK adds one more key at
        // 0.95. Blush reaches 1.4 at 0.8 before falling to 0 at 1.
        VerbGroup("nuzzle", new ActClip[] {
            VerbOne("nuzzle", "bliss", 1.8, new ActTrack[] {
                VerbSet(A.Lids, new double[] { 0, 0, 0.15, -0.35, 0.3, -1, 0.78, -1, 0.9, -0.3,
                    1, -0.1 }),
                VerbSet(A.Closed, new double[] { 0, 1, 1, 1 }),
                VerbSet(A.Smile, new double[] { 0, 1.05, 0.3, 1.25, 0.8, 1.3, 1, 1.15 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.3, 0.8, 0.8, 1, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.3, 0.25, 0.8, 0.25, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.3, 0.3, 0.8, 0.3, 1, 0 })
            }),
            VerbOne("nuzzle", "rub", 1.8, new ActTrack[] {
                VerbSet(A.Lids, new double[] { 0, 0, 0.14, -1, 0.82, -1, 0.92, -0.2, 1, 0 }),
                VerbSet(A.Closed, new double[] { 0, -0.9, 1, -0.9 }),
                VerbSet(A.Cat, new double[] { 0, 0, 0.2, 0.5, 0.56, 0.5, 0.62, 0.2, 0.8, 0.2,
                    0.88, 0.4, 0.95, 0, 1, 0 }),
                VerbSet(A.Smile, new double[] { 0, 1.05, 0.2, 1.3, 0.8, 1.35, 1, 1.15 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.6, 0, 0.64, 0.12, 0.68, 0.04, 0.72, 0.14,
                    0.76, 0.04, 0.8, 0.1, 0.86, 0, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.25, 1, 0.8, 1.2, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.25, 0.2, 0.8, 0.25, 1, 0 })
            }),
            VerbOne("nuzzle", "shy", 1.8, new ActTrack[] {
                VerbSet(A.Lids, VerbCat(new double[][] {
                    VerbD(new double[] { 0, 0, 0.15, -0.35, 0.7, -0.35, 0.8, -0.1 }),
                    VerbBlink(0.82, 1.8, -0.1),
                    VerbD(new double[] { 1, 0 }) })),
                VerbAdd(A.LookK, new double[] { 0, 0, 0.15, 0.75, 0.68, 0.75, 0.78, 0.85,
                    0.95, 0.2, 1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.15, 0.6, 0.68, 0.55, 0.78, 0, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.15, 0.35, 0.68, 0.3, 0.78, -0.1, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.3, 1.3, 0.8, 1.4, 1, 0 }),
                VerbSet(A.Smile, new double[] { 0, 1, 0.2, 1.1, 0.8, 1.2, 1, 1.1 }),
                VerbSet(A.Wide, new double[] { 0, 0, 0.2, -0.2, 0.8, -0.2, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.2, 0.3, 0.8, 0.3, 1, 0 }),
                VerbAdd(A.Lower, new double[] { 0, 0, 0.2, 0.2, 0.8, 0.25, 1, 0 })
            })
        });
    }

    /// <summary>
    /// All sulk variants run 2. In pout, Puff is keyed at 0.8 from 0.2 to 0.7, then falls to 0.2 at
    /// 0.78 and to 0 at 0.84. Round peaks at 0.45 and Open at 0.12, both at 0.8, so these three
    /// channels are timed against each other. In sad, VerbBlinkT(0.5, 2, -0.3, …) sits between
    /// VerbD keys at 0.2 and 0.8 that both hold -0.3. The call's length 2 and value -0.3 match the
    /// clip length and those keys.
    /// </summary>
    static void VerbSulk() {
        // In grumpy, Puff pulses to 0.9 over 0.28–0.34 and again over 0.64–0.7, falling to 0 at
        // 0.38 and 0.74. Open and Round each pulse just after, at 0.4 and 0.76, so moving a Puff
        // pulse means moving the matching Open and Round keys too. Grumpy holds LookX at -0.6 from
        // 0.12 to 0.88. Pout, by contrast, swings LookX from 0.65 at 0.72 to -0.2 at 0.82.
        VerbGroup("sulk", new ActClip[] {
            VerbOne("sulk", "pout", 2, new ActTrack[] {
                VerbSet(A.Smile, new double[] { 0, -0.15, 0.2, -0.55, 0.78, -0.55,
                    0.88, -0.35, 1, -0.3 }),
                VerbSet(A.Puff, new double[] { 0, 0, 0.2, 0.8, 0.7, 0.8,
                    0.78, 0.2, 0.84, 0, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.2, 0.2, 0.7, 0.2,
                    0.8, 0.45, 0.86, 0.1, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.76, 0, 0.8, 0.12,
                    0.86, 0, 1, 0 }),
                VerbAdd(A.LookK, new double[] { 0, 0, 0.15, 0.8, 0.72, 0.8, 0.82, 0.7, 0.95, 0.2,
                    1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.15, 0.7, 0.72, 0.65, 0.82, -0.2, 0.92, 0,
                    1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.15, 0.2, 0.72, 0.2,
                    1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.2, -0.25, 0.78, -0.25, 0.9, 0, 1, 0 }),
                VerbAdd(A.BrowKnit, new double[] { 0, 0, 0.2, 0.4, 0.78, 0.4, 0.9, 0.1,
                    1, 0 }),
                VerbAdd(A.Lids, new double[] { 0, 0, 0.2, -0.25, 0.78, -0.25, 0.9, -0.1,
                    1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.3, 0.35, 0.8, 0.3, 1, 0 })
            }),
            VerbOne("sulk", "sad", 2, new ActTrack[] {
                VerbSet(A.Smile, new double[] { 0, -0.2, 0.2, -0.7, 0.8, -0.65, 1, -0.4 }),
                VerbSet(A.Wobble, new double[] { 0, 0, 0.2, 0.35, 0.8, 0.35, 1, 0.1 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.2, 0.7, 0.8, 0.7, 1, 0 }),
                VerbAdd(A.LidTilt, new double[] { 0, 0, 0.2, -0.45, 0.8, -0.45, 1, 0 }),
                VerbAdd(A.Lids, VerbCat(new double[][] {
                    VerbD(new double[] { 0, 0, 0.2, -0.3 }),
                    VerbBlinkT(0.5, 2, -0.3, 0.15, 0.1, 0.25),
                    VerbD(new double[] { 0.8, -0.3, 1, 0 }) })),
                VerbAdd(A.LookK, new double[] { 0, 0, 0.2, 0.7, 0.85, 0.7, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.2, 0.6, 0.85, 0.55, 1, 0 }),
                VerbAdd(A.Tears, new double[] { 0, 0, 0.3, 0.2, 0.6, 0.35, 0.85, 0.3, 1, 0 }),
                VerbAdd(A.Round, new double[] { 0, 0, 0.66, 0, 0.7, 0.3,
                    0.74, 0, 1, 0 })
            }),
            VerbOne("sulk", "grumpy", 2, new ActTrack[] {
                VerbSet(A.Smile, new double[] { 0, -0.15, 0.15, -0.4, 0.85, -0.4,
                    1, -0.25 }),
                VerbSet(A.Skew, new double[] { 0, 0, 0.15, 0.4, 0.85, 0.4,
                    1, 0.1 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.15, -0.6, 0.85, -0.55, 1, 0 }),
                VerbAdd(A.BrowKnit, new double[] { 0, 0, 0.15, 0.5, 0.85, 0.5, 1, 0 }),
                VerbAdd(A.LidTilt, new double[] { 0, 0, 0.15, 0.35, 0.85, 0.35, 1, 0 }),
                VerbAdd(A.Lids, new double[] { 0, 0, 0.15, -0.35, 0.85, -0.35, 1, 0 }),
                VerbSet(A.Puff, new double[] { 0, 0, 0.22, 0, 0.28, 0.9, 0.34,
                    0.9, 0.38, 0, 0.58, 0, 0.64, 0.9, 0.7, 0.9,
                    0.74, 0, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.37, 0, 0.4, 0.1, 0.45, 0, 0.73,
                    0, 0.76, 0.1, 0.81, 0, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.36, 0, 0.4, 0.45,
                    0.46, 0, 0.72, 0, 0.76, 0.45, 0.82, 0, 1, 0 }),
                VerbAdd(A.LookK, new double[] { 0, 0, 0.12, 0.8, 0.88, 0.8,
                    1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.12, -0.6, 0.88, -0.6,
                    1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.12, 0.1, 0.88, 0.1,
                    1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.2, 0.25, 0.85, 0.25,
                    1, 0 })
            })
        });
    }

    /// <summary>
    /// All content variants use VerbLoop with length 3. In every track of all three clips, the
    /// value keyed at position 0 equals the value at position 1, such as blink's Lids at -0.1 and
    /// dream's LookX at -0.3, so going from 1 back to 0 causes no jump. Unlike the other groups,
    /// VerbAdd tracks here begin at nonzero values, such as blink's Smile at 0.15. Any edit to one
    /// end key must be mirrored at the other end.
    /// </summary>
    static void VerbContent() {
        // Blink keys Lids at -1 from 0.567 to 0.667 and back to -0.1 by 0.833; dream keys -1 at
        // 0.78 and 0.83. Dream's LookX goes -0.3, 0.3, -0.3 across the loop. Sigh runs in order:
        // Puff peaks at 0.35 and returns to 0 by 0.42, then Open and Round rise at 0.45 while Lids
        // drops to -0.6. Lids reaches -1 at 0.6 and holds there until 0.75.
        VerbGroup("content", new ActClip[] {
            VerbLoop("content", "blink", 3, new ActTrack[] {
                VerbAdd(A.Lids, new double[] { 0, -0.1, 0.45, -0.1, 0.567, -1, 0.667, -1,
                    0.833, -0.1, 1, -0.1 }),
                VerbSet(A.Closed, new double[] { 0, 0.6, 1, 0.6 }),
                VerbAdd(A.Smile, new double[] { 0, 0.15, 0.5, 0.2, 1, 0.15 }),
                VerbAdd(A.Lower, new double[] { 0, 0.15, 0.5, 0.2, 1, 0.15 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0.08, 0.5, 0.12, 1, 0.08 }),
                VerbAdd(A.Blush, new double[] { 0, 0.12, 1, 0.12 })
            }),
            VerbLoop("content", "dream", 3, new ActTrack[] {
                VerbAdd(A.Lids, new double[] { 0, -0.35, 0.5, -0.4, 0.7, -0.4, 0.78, -1, 0.83,
                    -1, 0.95, -0.38, 1, -0.35 }),
                VerbSet(A.Closed, new double[] { 0, 0.7, 1, 0.7 }),
                VerbAdd(A.Cat, new double[] { 0, 0.3, 1, 0.3 }),
                VerbAdd(A.Smile, new double[] { 0, 0.1, 1, 0.1 }),
                VerbAdd(A.LookK, new double[] { 0, 0.45, 1, 0.45 }),
                VerbAdd(A.LookX, new double[] { 0, -0.3, 0.5, 0.3, 1, -0.3 }),
                VerbAdd(A.LookY, new double[] { 0, -0.2, 0.5, -0.25, 1, -0.2 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0.15, 0.5, 0.2, 1, 0.15 })
            }),
            VerbLoop("content", "sigh", 3, new ActTrack[] {
                VerbAdd(A.Puff, new double[] { 0, 0, 0.2, 0, 0.35, 0.35, 0.42, 0, 1, 0 }),
                VerbAdd(A.Open, new double[] { 0, 0, 0.4, 0, 0.45, 0.1, 0.6, 0.06, 0.7, 0, 1, 0 }),
                VerbAdd(A.Round, new double[] { 0, 0, 0.4, 0, 0.45, 0.4, 0.6, 0.3, 0.7, 0, 1, 0 }),
                VerbAdd(A.Lids, new double[] { 0, 0, 0.2, 0.05, 0.35, 0.1, 0.45, -0.6, 0.6, -1,
                    0.75, -1, 0.9, -0.2, 1, 0 }),
                VerbSet(A.Closed, new double[] { 0, 0.8, 1, 0.8 }),
                VerbAdd(A.Smile, new double[] { 0, 0.1, 0.45, 0.05, 0.75, 0.25, 1, 0.1 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.3, 0.2, 0.45, 0.1, 0.75, -0.05, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.35, 0.15, 0.6, 0.2, 0.85, 0, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0.1, 1, 0.1 })
            })
        });
    }

    /// <summary>
    /// All surprise variants use VerbReflex with length 1. In O, two VerbBlinkT calls at 0.56 and
    /// 0.74 sit between VerbD keys ending at 0.52 and the closing {1, 0}, so the spliced positions
    /// rise through 0.52, 0.56, 0.74 and 1. Moving a blink past a neighbouring key would break that
    /// order. The first blink's 0.35 matches the key at 0.52, and the second passes 0.3.
    /// </summary>
    static void VerbSurprise() {
        // In eep, Lids is keyed at -1 at 0.04 and 0.08, then jumps to 1 at 0.16. Smile and Open
        // change at 0.14, and Pupil and Shake have their first nonzero keys at 0.16, all clustered
        // at that moment. In ooh, Smile climbs from 1 at 0.4 to 1.45 at 0.55 while Round falls
        // from 0.55 to 0.1 over the same span. Lower is keyed at 0 until 0.5. Every VerbAdd track
        // in all three clips is keyed 0 at position 1.
        VerbGroup("surprise", new ActClip[] {
            VerbReflex("surprise", "O", 1, new ActTrack[] {
                VerbSet(A.Lids, VerbCat(new double[][] {
                    VerbD(new double[] { 0, 0, 0.08, 0.9, 0.4, 0.85, 0.52, 0.35 }),
                    VerbBlinkT(0.56, 1, 0.35, 0.06, 0.02, 0.08),
                    VerbBlinkT(0.74, 1, 0.3, 0.06, 0.02, 0.08),
                    VerbD(new double[] { 1, 0 }) })),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.08, -0.5, 0.4, -0.45, 0.6, -0.15, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.08, 0.9, 0.4, 0.8, 0.6, 0.4, 0.85, 0.15,
                    1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.04, 0.1, 0.12, 0.65, 0.38, 0.6, 0.55, 0.2,
                    0.7, 0.05, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.08, 0.8, 0.4, 1, 0.55, 0.6, 0.7, 0.2,
                    1, 0 }),
                VerbSet(A.Smile, new double[] { 0, 0.3, 0.08, 0, 0.5, 0, 0.75, 0.4, 1, 0.6 }),
                VerbAdd(A.Shine, new double[] { 0, 0, 0.1, 0.4, 0.5, 0.3, 1, 0 })
            }),
            VerbReflex("surprise", "eep", 1, new ActTrack[] {
                VerbSet(A.Lids, new double[] { 0, 0, 0.04, -1, 0.08, -1, 0.16, 1, 0.45, 0.8,
                    0.7, 0.3, 1, 0 }),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.16, -0.6, 0.5, -0.5, 0.8, -0.1, 1, 0 }),
                VerbAdd(A.Shake, new double[] { 0, 0, 0.16, 0.5, 0.5, 0.4, 0.7, 0.1, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.14, 0, 0.2, 0.25, 0.45, 0.2, 0.6, 0.05,
                    0.72, 0.1, 0.8, 0, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.2, 0.3, 0.45, 0.25, 0.6, 0, 0.7, 0.35,
                    0.8, 0, 1, 0 }),
                VerbSet(A.Wide, new double[] { 0, 0, 0.2, -0.2, 0.5, -0.2, 0.65, 0, 1, 0 }),
                VerbSet(A.Grit, new double[] { 0, 0, 0.2, 0.4, 0.5, 0.4, 0.62, 0,
                    1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.14, 0.8, 0.5, 0.7, 0.75, 0.3, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.14, 0.5, 0.5, 0.5, 0.75, 0.2, 1, 0 }),
                VerbAdd(A.Sweat, new double[] { 0, 0, 0.3, 0.5, 0.7, 0.5, 1, 0 }),
                VerbSet(A.Smile, new double[] { 0, 0.3, 0.14, -0.2, 0.5, -0.3, 0.72, 0,
                    1, 0.5 }),
                VerbAdd(A.Puff, new double[] { 0, 0, 0.6, 0, 0.66, 0.3,
                    0.7, 0, 1, 0 })
            }),
            VerbReflex("surprise", "ooh", 1, new ActTrack[] {
                VerbSet(A.Lids, VerbCat(new double[][] {
                    VerbD(new double[] { 0, 0, 0.1, 0.7, 0.45, 0.6, 0.7, 0.05 }),
                    VerbBlinkT(0.72, 1, 0.05, 0.06, 0.02, 0.08),
                    VerbD(new double[] { 1, 0 }) })),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.1, 0.5, 0.7, 0.45, 1, 0 }),
                VerbAdd(A.Shine, new double[] { 0, 0, 0.1, 1, 0.7, 0.9, 1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.12, 0.45, 0.4, 0.4, 0.55, 0.22, 0.8,
                    0.18, 0.92, 0.05, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.12, 0.6, 0.4, 0.55, 0.55, 0.1, 1, 0 }),
                VerbSet(A.Smile, new double[] { 0, 0.8, 0.12, 0.8, 0.4, 1, 0.55, 1.45, 0.9,
                    1.4, 1, 1.3 }),
                VerbAdd(A.Lower, new double[] { 0, 0, 0.5, 0, 0.6, 0.3, 0.9, 0.28,
                    1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.1, 0.8, 0.45, 0.7, 0.7, 0.35, 1, 0 }),
                VerbAdd(A.Blush, new double[] { 0, 0, 0.5, 0.4, 0.9, 0.4,
                    1, 0 })
            })
        });
    }

    /// <summary>
    /// All fearCower variants use VerbReflex with length 1.6. Tremble and freeze end Lids at 0.2
    /// rather than 0, and end Wobble at 0.3 and 0.2, while every VerbAdd track returns to 0 at
    /// position 1. Each VerbBlinkT call passes 1.6 and the lid value keyed just before it: 0.3
    /// after the key at 0.8 in tremble, and 0.75 after the key at 0.8 in freeze.
    /// </summary>
    static void VerbFearCower() {
        // In tremble, LookX flips sign at each 0.1 step from 0.2 to 0.6 (-0.5, 0.5, -0.45, 0.4,
        // -0.3), with shrinking size, and is keyed 0 at 0.8. In hide, Squeeze is keyed at 1 until
        // 0.66 and falls to 0 by 0.72, while Wink is keyed at 1 from 0.66 to 0.86, so the two
        // channels hand over at 0.66. Pupil and Shake have no keys between 0 and 0.7. In freeze,
        // Open peaks at 0.42 at 0.1, then holds 0.08 from 0.28 to 0.8.
        VerbGroup("fearCower", new ActClip[] {
            VerbReflex("fearCower", "tremble", 1.6, new ActTrack[] {
                VerbSet(A.Lids, VerbCat(new double[][] {
                    VerbD(new double[] { 0, 0, 0.1, 0.55, 0.6, 0.5, 0.8, 0.3 }),
                    VerbBlinkT(0.86, 1.6, 0.3, 0.06, 0.02, 0.1),
                    VerbD(new double[] { 1, 0.2 }) })),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.1, -0.5, 0.7, -0.45, 1, 0 }),
                VerbAdd(A.Shake, new double[] { 0, 0, 0.1, 0.7, 0.75, 0.6, 1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.1, 0.6, 0.8, 0.5, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.1, 0.9, 0.8, 0.8,
                    1, 0 }),
                VerbSet(A.Smile, new double[] { 0, -0.2, 0.1, -0.6, 0.8, -0.55,
                    1, -0.35 }),
                VerbSet(A.Wobble, new double[] { 0, 0.2, 0.1, 0.6, 0.8, 0.55,
                    1, 0.3 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.1, 0.12, 0.75, 0.12, 0.9, 0, 1, 0 }),
                VerbAdd(A.Sweat, new double[] { 0, 0, 0.2, 0.8, 0.85, 0.8,
                    1, 0 }),
                VerbAdd(A.LookK, new double[] { 0, 0, 0.12, 0.6, 0.75, 0.6, 0.85, 0.3, 1, 0 }),
                VerbAdd(A.LookX, new double[] { 0, 0, 0.2, -0.5, 0.3, 0.5, 0.4, -0.45, 0.5, 0.4,
                    0.6, -0.3, 0.8, 0, 1, 0 }),
                VerbAdd(A.LookY, new double[] { 0, 0, 0.2, 0.2, 0.6, 0.2,
                    1, 0 })
            }),
            VerbReflex("fearCower", "hide", 1.6, new ActTrack[] {
                VerbSet(A.Squeeze, new double[] { 0, 0, 0.08, 1, 0.66, 1, 0.72, 0, 1, 0 }),
                VerbSet(A.Wink, new double[] { 0, 0, 0.66, 1, 0.86, 1, 0.94, 0,
                    1, 0 }),
                VerbSet(A.Closed, new double[] { 0, -0.6, 1, -0.6 }),
                VerbSet(A.Lids, new double[] { 0, 0, 0.66, 0.35, 0.86, 0.45, 1, 0.1 }),
                VerbSet(A.Grit, new double[] { 0, 0, 0.08, 0.7, 0.66, 0.7, 0.76, 0.2,
                    1, 0 }),
                VerbSet(A.Open, new double[] { 0, 0, 0.08, 0.2, 0.66, 0.2, 0.76, 0.06, 0.9,
                    0, 1, 0 }),
                VerbSet(A.Wide, new double[] { 0, 0, 0.08, 0.1, 0.66, 0.1, 0.76,
                    0, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.08, 1, 0.66, 0.9, 0.86,
                    0.7, 1, 0 }),
                VerbAdd(A.BrowKnit, new double[] { 0, 0, 0.08, 0.6, 0.66, 0.6,
                    0.8, 0.2, 1, 0 }),
                VerbSet(A.Smile, new double[] { 0, -0.2, 0.08, -0.5, 0.66, -0.5,
                    0.86, -0.45, 1, -0.3 }),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.7, -0.4, 0.9, -0.3, 1, 0 }),
                VerbAdd(A.Shake, new double[] { 0, 0, 0.7, 0.5, 0.9, 0.4, 1, 0 }),
                VerbAdd(A.Sweat, new double[] { 0, 0, 0.2, 0.6, 0.9, 0.6, 1, 0 }),
                VerbAdd(A.Tears, new double[] { 0, 0, 0.3, 0.3, 0.8, 0.35,
                    1, 0 })
            }),
            VerbReflex("fearCower", "freeze", 1.6, new ActTrack[] {
                VerbSet(A.Open, new double[] { 0, 0, 0.04, 0.15, 0.1, 0.42, 0.2, 0.3, 0.28, 0.08,
                    0.8, 0.08, 0.86, 0, 1, 0 }),
                VerbSet(A.Round, new double[] { 0, 0, 0.1, 0.6, 0.2, 0.4, 0.3, 0, 1, 0 }),
                VerbSet(A.Wobble, new double[] { 0, 0, 0.25, 0.5, 0.8, 0.5,
                    1, 0.2 }),
                VerbSet(A.Smile, new double[] { 0, -0.15, 0.1, -0.3, 0.3, -0.45, 0.8, -0.45,
                    1, -0.3 }),
                VerbSet(A.Lids, VerbCat(new double[][] {
                    VerbD(new double[] { 0, 0, 0.08, 0.8, 0.8, 0.75 }),
                    VerbBlinkT(0.84, 1.6, 0.75, 0.06, 0.02, 0.1),
                    VerbD(new double[] { 1, 0.2 }) })),
                VerbAdd(A.Pupil, new double[] { 0, 0, 0.08, -0.6, 0.8, -0.55,
                    1, 0 }),
                VerbAdd(A.Shake, new double[] { 0, 0, 0.08, 0.9, 0.8, 0.85,
                    1, 0 }),
                VerbAdd(A.BrowUp, new double[] { 0, 0, 0.08, 0.8, 0.8, 0.7, 1, 0 }),
                VerbAdd(A.BrowIn, new double[] { 0, 0, 0.08, 0.7, 0.8, 0.7,
                    1, 0 }),
                VerbAdd(A.Sweat, new double[] { 0, 0, 0.15, 1, 0.9, 1, 1, 0 }),
                VerbAdd(A.Puff, new double[] { 0, 0, 0.8, 0, 0.86, 0.35,
                    0.92, 0, 1, 0 })
            })
        });
    }
}
}
