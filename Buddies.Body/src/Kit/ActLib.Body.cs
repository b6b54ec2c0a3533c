/*
 * Defines groups of face and body clips for the fox, and the helpers that turn key lists written
 * in seconds into clips. Each Touch method hands its clips to TouchGroup or Group. Nearly every
 * track in those clips gives a channel of A followed by numbers that pair up as rising times from
 * 0 to 1, each with a value. The Vz helpers work in seconds instead. VzKeys reads a mixed list of
 * numbers, eases and waves into keys, VzT and VzP wrap those keys in tracks, and VzEv builds named
 * events. After VzOne or VzLoop, VzSec divides every time by the clip's Dur, and VzNoticedLook and
 * VzNoticedTilt return clips built along that path.
 */
using System;

namespace Buddies.Body.Kit
{
    // Vale's group book: odd little things a small red fox does.
    public static partial class Library
    {
        /// <summary>
        /// Three lick clips. In "lip", Skew moves from -0.3 to 0.3 between 0.2 and 0.55 while
        /// Tongue stays near full, so the tongue travels across rather than holding still.
        /// </summary>
        static void TouchLick()
        {
            // In "mlem", Tongue makes two pokes: 1 at 0.15, down to 0.1 at 0.3, back to 1 at 0.5
            // and gone by 0.65.
            TouchGroup("lick", new ActClip[]
            {
                TouchOne("lick", "lip", 0.8,
                    TouchAdd(A.Tongue, 0, 0, 0.2, 1, 0.55, 0.95, 0.8, 0, 1, 0),
                    TouchAdd(A.Skew, 0, 0, 0.2, -0.3, 0.55, 0.3, 0.8, 0, 1, 0)),
                TouchOne("lick", "mlem", 1.1,
                    TouchAdd(A.Tongue, 0, 0, 0.15, 1, 0.3, 0.1, 0.5, 1, 0.65, 0, 1, 0),
                    TouchAdd(A.Pupil, 0, 0, 0.1, 0.2, 0.8, 0.2, 1, 0)),
                TouchOne("lick", "savor", 1.4,
                    TouchAdd(A.Tongue, 0, 0, 0.15, 0.95, 0.75, 0.95, 0.9, 0, 1, 0),
                    TouchAdd(A.Skew, 0, 0, 0.15, -0.4, 0.75, 0.4, 0.9, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.12, -1, 0.82, -1, 1, 0),
                    TouchSet(A.Closed, 0, -0.7, 1, -0.7),
                    TouchAdd(A.Smile, 0, 0, 0.2, 0.2, 0.85, 0.2, 1, 0))
            });
        }

        /// <summary>
        /// Scrunch clips share one pattern. Every track rises by 0.2, holds, and returns to 0 at 1,
        /// except in "twitch".
        /// </summary>
        static void TouchScrunch()
        {
            TouchGroup("scrunch", new ActClip[]
            {
                TouchOne("scrunch", "nose", 0.6,
                    TouchAdd(A.Lower, 0, 0, 0.2, 0.5, 0.5, 0.5, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.2, -0.35, 0.5, -0.35, 1, 0),
                    TouchAdd(A.BrowKnit, 0, 0, 0.2, 0.5, 0.5, 0.5, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.2, -0.2, 0.5, -0.2, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.2, -0.2, 0.5, -0.2, 1, 0),
                    TouchAdd(A.Wide, 0, 0, 0.2, -0.1, 0.5, -0.1, 1, 0)),
                TouchOne("scrunch", "cute", 0.8,
                    TouchAdd(A.Lower, 0, 0, 0.2, 0.45, 0.6, 0.45, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.2, -0.3, 0.6, -0.3, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.2, 0.3, 0.6, 0.3, 1, 0),
                    TouchAdd(A.Cat, 0, 0, 0.2, 0.3, 0.6, 0.3, 1, 0),
                    TouchAdd(A.BrowKnit, 0, 0, 0.2, 0.3, 0.6, 0.3, 1, 0)),
                TouchOne("scrunch", "twitch", 0.9,
                    TouchAdd(A.Lower, 0, 0, 0.12, 0.45, 0.25, 0.1, 0.4, 0.45, 0.56, 0, 1, 0),
                    TouchAdd(A.BrowKnit, 0, 0, 0.12, 0.4, 0.25, 0.1, 0.4, 0.4, 0.56, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.12, -0.3, 0.25, -0.05, 0.4, -0.3, 0.56, 0, 1, 0))
            });
        }

        /// <summary>
        /// In "pff", Puff holds 0.8 until 0.5 and drops to 0 by 0.58. Open and Round peak at 0.6
        /// (0.1 and 0.4), so the mouth rounds just as the cheeks empty.
        /// </summary>
        static void TouchPuff()
        {
            TouchGroup("puff", new ActClip[]
            {
                TouchOne("puff", "pff", 1.2,
                    TouchAdd(A.Puff, 0, 0, 0.17, 0.8, 0.5, 0.8, 0.58, 0, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.17, 0.25, 0.5, 0.25, 0.62, 0, 1, 0),
                    TouchAdd(A.Open, 0, 0, 0.55, 0, 0.6, 0.1, 0.72, 0, 1, 0),
                    TouchAdd(A.Round, 0, 0, 0.55, 0, 0.6, 0.4, 0.72, 0, 1, 0)),
                TouchOne("puff", "bored", 1.6,
                    TouchAdd(A.Puff, 0, 0, 0.25, 0.6, 0.7, 0.6, 0.8, 0, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.25, 0.18, 0.7, 0.18, 0.82, 0, 1, 0),
                    TouchAdd(A.LookK, 0, 0, 0.15, 0.6, 0.8, 0.6, 1, 0),
                    TouchAdd(A.LookX, 0, 0, 0.15, 0.5, 0.8, 0.5, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.2, -0.35, 0.85, -0.35, 1, 0)),
                TouchOne("puff", "bounce", 1.4,
                    TouchAdd(A.Puff, 0, 0, 0.15, 0.7, 0.85, 0.7, 0.95, 0, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.15, 0.2, 0.85, 0.2, 0.95, 0, 1, 0),
                    TouchAdd(A.Skew, 0, 0, 0.2, 0.35, 0.4, -0.35, 0.6, 0.35, 0.8, -0.3, 0.95, 0, 1, 0),
                    TouchAdd(A.BrowAsym, 0, 0, 0.2, 0.2, 0.4, -0.2, 0.6, 0.2, 0.8, -0.2, 0.95, 0, 1, 0))
            });
        }

        /// <summary>
        /// Blep clips keep Tongue out from about 0.1 until near 0.75. "oops" adds Lids at -1
        /// between 0.45 and 0.55, and "tilt" adds Skew and BrowAsym for the held stretch.
        /// </summary>
        static void TouchBlep()
        {
            TouchGroup("blep", new ActClip[]
            {
                TouchOne("blep", "blep", 0.9,
                    TouchAdd(A.Tongue, 0, 0, 0.12, 1, 0.75, 1, 0.9, 0, 1, 0)),
                TouchOne("blep", "oops", 1.2,
                    TouchAdd(A.Tongue, 0, 0, 0.1, 1, 0.75, 1, 0.88, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.35, 0, 0.45, -1, 0.55, -1, 0.72, 0, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.3, 0.2, 0.8, 0.2, 1, 0)),
                TouchOne("blep", "tilt", 1.0,
                    TouchAdd(A.Tongue, 0, 0, 0.12, 0.95, 0.7, 0.95, 0.85, 0, 1, 0),
                    TouchAdd(A.Skew, 0, 0, 0.12, 0.25, 0.7, 0.25, 0.85, 0, 1, 0),
                    TouchAdd(A.BrowAsym, 0, 0, 0.15, 0.3, 0.7, 0.3, 0.9, 0, 1, 0))
            });
        }

        // A tiny yawn that is stopped early: open a little, then push it closed.
        static void TouchYawnlet()
        {
            // In "mini", Open peaks at only 0.28 and is back to 0 by 0.78, while Closed is held at
            // 0.3 throughout. "stifled" keeps the mouth shut with Puff instead of Open and brings
            // in Tears late, from 0.5.
            TouchGroup("yawnlet", new ActClip[]
            {
                TouchOne("yawnlet", "mini", 1.6,
                    TouchAdd(A.Open, 0, 0, 0.2, 0.08, 0.45, 0.28, 0.6, 0.28, 0.78, 0, 1, 0),
                    TouchAdd(A.Round, 0, 0, 0.3, 0.5, 0.6, 0.55, 0.78, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.3, -1, 0.62, -1, 0.85, -0.2, 1, 0),
                    TouchSet(A.Closed, 0, 0.3, 1, 0.3),
                    TouchAdd(A.BrowUp, 0, 0, 0.3, 0.4, 0.6, 0.4, 0.85, 0, 1, 0)),
                TouchOne("yawnlet", "stifled", 1.5,
                    TouchAdd(A.Puff, 0, 0, 0.2, 0.6, 0.55, 0.7, 0.65, 0, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.2, 0.18, 0.55, 0.18, 0.7, 0, 1, 0),
                    TouchAdd(A.Round, 0, 0, 0.2, 0.3, 0.55, 0.3, 0.65, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.2, -0.6, 0.55, -0.6, 0.8, -0.2, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.25, 0.3, 0.55, 0.35, 0.8, 0, 1, 0),
                    TouchAdd(A.Tears, 0, 0, 0.5, 0.2, 0.75, 0.3, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.2, -0.2, 0.6, -0.2, 0.8, 0, 1, 0)),
                TouchOne("yawnlet", "mm", 1.4,
                    TouchAdd(A.Open, 0, 0, 0.25, 0.2, 0.5, 0.22, 0.65, 0, 1, 0),
                    TouchAdd(A.Round, 0, 0, 0.25, 0.35, 0.5, 0.35, 0.65, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.25, -1, 0.55, -1, 0.75, -0.3, 1, 0),
                    TouchSet(A.Closed, 0, 0.7, 1, 0.7),
                    TouchAdd(A.Smile, 0, 0, 0.65, 0, 0.8, 0.15, 1, 0),
                    TouchAdd(A.Tears, 0, 0, 0.55, 0, 0.75, 0.3, 0.92, 0.25, 1, 0))
            });
        }

        // The hold: Vale braces, and lets go, coming back soft.
        static void TouchSneeze()
        {
            // In both clips, Squeeze jumps to 1 for a short span (0.42 to 0.5, or 0.44 to 0.52).
            // BrowUp falls below 0 at that moment after rising before it, and later keys let the
            // face settle back to 0.
            TouchGroup("sneeze", new ActClip[]
            {
                TouchOne("sneeze", "tchi", 1.0,
                    TouchAdd(A.Lids, 0, 0, 0.12, -0.3, 0.38, -0.45, 0.5, -0.2, 0.66, 0, 0.72, -1, 0.76, -1, 0.9, 0, 1, 0),
                    TouchAdd(A.Squeeze, 0, 0, 0.38, 0, 0.42, 1, 0.5, 1, 0.56, 0, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.12, 0.35, 0.38, 0.45, 0.42, -0.2, 0.5, -0.2, 0.6, 0, 1, 0),
                    TouchAdd(A.Round, 0, 0, 0.12, 0.3, 0.38, 0.35, 0.45, 0.2, 0.55, 0, 1, 0),
                    TouchAdd(A.Open, 0, 0, 0.12, 0.08, 0.38, 0.14, 0.42, 0.25, 0.5, 0.1, 0.6, 0, 1, 0)),
                TouchOne("sneeze", "achoo", 1.2,
                    TouchAdd(A.Lids, 0, 0, 0.15, -0.35, 0.22, -0.2, 0.3, -0.45, 0.4, -0.5, 0.5, 0, 0.62, 0.35, 0.8, 0.2, 1, 0),
                    TouchAdd(A.Squeeze, 0, 0, 0.4, 0, 0.44, 1, 0.52, 1, 0.58, 0, 1, 0),
                    TouchAdd(A.Open, 0, 0, 0.15, 0.1, 0.3, 0.15, 0.4, 0.2, 0.44, 0.28, 0.52, 0.1, 0.6, 0, 1, 0),
                    TouchAdd(A.Square, 0, 0, 0.42, 0, 0.45, 0.3, 0.52, 0.1, 0.6, 0, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.15, 0.3, 0.4, 0.45, 0.44, -0.2, 0.52, -0.1, 0.62, 0.5, 0.85, 0.3, 1, 0),
                    TouchAdd(A.Pupil, 0, 0, 0.58, 0, 0.62, -0.25, 0.85, -0.1, 1, 0))
            });
        }

        // Hiccups: one quick beat, a surprised little one, and two in a row.
        static void TouchHiccup()
        {
            // In "twice", Open beats at 0.17 and 0.55. Puff and Blush come only after 0.7, once
            // both beats are over.
            TouchGroup("hiccup", new ActClip[]
            {
                TouchOne("hiccup", "hic", 0.6,
                    TouchAdd(A.Open, 0, 0, 0.2, 0, 0.26, 0.3, 0.45, 0, 1, 0),
                    TouchAdd(A.Round, 0, 0, 0.2, 0, 0.26, 0.5, 0.45, 0, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.2, 0, 0.26, 0.5, 0.55, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.16, 0, 0.22, -1, 0.28, -1, 0.5, 0, 1, 0)),
                TouchOne("hiccup", "huh", 0.9,
                    TouchAdd(A.Open, 0, 0, 0.15, 0, 0.19, 0.3, 0.32, 0, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.15, 0, 0.19, 0.5, 0.5, 0.3, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.15, 0, 0.19, 0.4, 0.5, 0.3, 0.6, -1, 0.65, -1, 0.8, 0, 1, 0),
                    TouchAdd(A.Pupil, 0, 0, 0.19, -0.2, 0.5, -0.2, 1, 0)),
                TouchOne("hiccup", "twice", 1.1,
                    TouchAdd(A.Open, 0, 0, 0.14, 0, 0.17, 0.3, 0.28, 0, 0.52, 0, 0.55, 0.25, 0.66, 0, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.14, 0, 0.17, 0.5, 0.35, 0.1, 0.52, 0.1, 0.55, 0.45, 0.8, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.14, 0, 0.17, 0.4, 0.35, 0.1, 0.52, 0.1, 0.55, 0.35, 0.8, 0, 1, 0),
                    TouchAdd(A.Puff, 0, 0, 0.7, 0, 0.78, 0.3, 0.88, 0, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.7, 0, 0.78, 0.15, 0.9, 0, 1, 0))
            });
        }

        /// <summary>
        /// Every clip sets LookK, LookX and LookY with TouchSet, while all other channels use
        /// TouchAdd. LookX 0 and LookY -0.1 are held except in "shy", where LookX moves to 0.7
        /// between 0.35 and 0.45 as LookK eases to 0.85.
        /// </summary>
        static void TouchLookCam()
        {
            TouchGroup("lookcam", new ActClip[]
            {
                TouchOne("lookcam", "smile", 1.8,
                    TouchSet(A.LookK, 0, 0, 0.12, 1, 0.8, 1, 1, 0),
                    TouchSet(A.LookX, 0, 0, 1, 0),
                    TouchSet(A.LookY, 0, -0.1, 1, -0.1),
                    TouchAdd(A.Smile, 0, 0, 0.2, 0.2, 0.8, 0.2, 1, 0),
                    TouchAdd(A.Lower, 0, 0, 0.22, 0.1, 0.8, 0.1, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.3, 0, 0.35, -1, 0.37, -1, 0.46, 0, 1, 0)),
                TouchOne("lookcam", "hi", 1.6,
                    TouchSet(A.LookK, 0, 0, 0.1, 1, 0.8, 1, 1, 0),
                    TouchSet(A.LookX, 0, 0, 1, 0),
                    TouchSet(A.LookY, 0, -0.1, 1, -0.1),
                    TouchAdd(A.BrowUp, 0, 0, 0.15, 0.35, 0.35, 0.3, 0.55, 0, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.15, 0.35, 0.8, 0.3, 1, 0),
                    TouchAdd(A.Lower, 0, 0, 0.18, 0.2, 0.8, 0.18, 1, 0),
                    TouchAdd(A.Shine, 0, 0, 0.15, 0.4, 0.8, 0.3, 1, 0)),
                TouchOne("lookcam", "shy", 2.0,
                    TouchSet(A.LookK, 0, 0, 0.1, 1, 0.35, 1, 0.45, 0.85, 0.85, 0.85, 1, 0),
                    TouchSet(A.LookX, 0, 0, 0.35, 0, 0.45, 0.7, 0.85, 0.65, 1, 0),
                    TouchSet(A.LookY, 0, -0.1, 0.35, -0.1, 0.45, 0.3, 0.85, 0.3, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.3, 0.5, 0.85, 0.5, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.2, 0.2, 0.85, 0.2, 1, 0),
                    TouchAdd(A.Wide, 0, 0, 0.35, -0.15, 0.85, -0.15, 1, 0))
            });
        }
        /// <summary>
        /// Builds the idle body group through Group and TouchClip, with the full id
        /// "vale.idle.body" passed to both.
        /// </summary>
        static void TouchIdleBody()
        {
            // In "look", LookX and HeadYaw switch from one side to the other around 0.38 to 0.56.
            // Lids shut to -1 twice, near 0.065 and near 0.475, once at the start of each turn.
            Group("vale.idle.body", new ActClip[]
            {
                TouchClip("vale.idle.body", "wag", 1.6,
                    TouchAdd(A.TailWag, 0, 0, 0.1, 0, 0.2, 2, 0.75, 2, 0.88, 0, 1, 0),
                    TouchAdd(A.TailRate, 0, 2.8, 0.97, 2.8, 1, 0),
                    TouchAdd(A.EarPerk, 0, 0, 0.15, 0.3, 0.8, 0.3, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.15, 0.15, 0.8, 0.15, 1, 0)),
                TouchClip("vale.idle.body", "bounce", 1.2,
                    TouchAdd(A.Up, 0, 0, 0.18, 0, 0.33, 0.06, 0.48, 0, 1, 0),
                    TouchAdd(A.Sy, 0, 0, 0.16, -0.06, 0.30, 0.06, 0.42, 0.02, 0.50, -0.05,
                        0.62, 0.02, 0.74, -0.01, 0.88, 0, 1, 0),
                    // A squeeze side to side while the Y drops; the same beat as
                    // Sy with the sign flipped, so the stretch reads as a bounce.
                    TouchAdd(A.Sx, 0, 0, 0.16, 0.04, 0.30, -0.03, 0.42, -0.01,
                        0.50, 0.035, 0.62, -0.01, 0.74, 0.005, 0.88, 0, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.3, 0.15, 0.7, 0.1, 1, 0)),
                TouchClip("vale.idle.body", "tilt", 1.8,
                    TouchAdd(A.HeadRoll, 0, 0, 0.08, 0, 0.25, 0.25, 0.7, 0.25, 0.92, 0, 1, 0),
                    TouchAdd(A.HeadTilt, 0, 0, 0.08, 0, 0.25, 0.12, 0.7, 0.12, 0.92, 0, 1, 0),
                    TouchAdd(A.EarPerk, 0, 0, 0.25, 0.3, 0.7, 0.3, 0.92, 0, 1, 0),
                    TouchAdd(A.EarL, 0, 0, 0.25, -0.25, 0.7, -0.25, 0.92, 0, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.15, 0.25, 0.7, 0.25, 0.90, 0, 1, 0),
                    TouchAdd(A.BrowAsym, 0, 0, 0.2, 0.2, 0.7, 0.2, 0.90, 0, 1, 0)),
                TouchClip("vale.idle.body", "tap", 1.6,
                    TouchAdd(A.Sy, TouchCat(TouchD(0, 0), TouchBeats(0.1, 0.9, 4, -0.03), TouchD(1, 0))),
                    TouchAdd(A.Roll, 0, 0, 0.1, 0, 0.2, 3, 0.4, -3, 0.6, 3, 0.8, -3, 0.92, 0, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.1, 0.1, 0.9, 0.1, 1, 0),
                    TouchAdd(A.Cat, 0, 0, 0.1, 0.2, 0.9, 0.2, 1, 0)),
                TouchClip("vale.idle.body", "look", 2.4,
                    TouchAdd(A.LookK, 0, 0, 0.06, 0.8, 0.9, 0.8, 1, 0),
                    TouchAdd(A.LookX, 0, 0, 0.06, -0.8, 0.38, -0.8, 0.50, 0.8, 0.78, 0.8, 0.9, 0, 1, 0),
                    TouchAdd(A.HeadYaw, 0, 0, 0.08, 0, 0.2, -0.4, 0.4, -0.4, 0.56, 0.4,
                        0.8, 0.4, 0.95, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.03, 0, 0.065, -1, 0.08, -1, 0.145, 0,
                        0.44, 0, 0.475, -1, 0.49, -1, 0.555, 0, 1, 0)),
            });
        }
        // A wave: n keys from t0, dt apart, alternating between a and b.
        static VzWave VzW(double t0, double dt, int n, double a, double b = 0)
        { var w = new VzWave(); w.T0 = t0; w.Dt = dt; w.N = n; w.A = a; w.B = b; return w; }
        /// <summary>
        /// Turns a spec list into keys in written order, without sorting. Numbers pair as (time,
        /// value) with InOutQuad. An ActEase replaces the ease of the key just made. A VzWave adds
        /// N InOutSine keys at T0 + i·Dt, with A on even i and B on odd i. For example, (0, 0,
        /// 0.12, 0.6, OutCubic) gives two keys, and the second ends with OutCubic.
        /// </summary>
        static ActKey[] VzKeys(A ch, object[] spec)
        {
            System.Collections.Generic.List<ActKey> keys = new System.Collections.Generic.List<ActKey>();
            // Holds the time of a pair whose value has not been read yet. It is valid only while
            // have is true.
            double t0 = 0;
            bool have = false;
            for (int s = 0; s < spec.Length; s++)
            {
                object item = spec[s];
                // An ease must follow a completed pair. An ease given first, or between a time and
                // its value, throws.
                if (item is ActEase)
                {
                    if (have || keys.Count == 0) throw new ArgumentException("ActLib.Vale: an ease with no key before it on " + ch);
                    // Reading from the list yields a copy when ActKey is a value type, so the
                    // edited key is stored back at the same index.
                    ActKey last = keys[keys.Count - 1];
                    last.E = (ActEase)item;
                    keys[keys.Count - 1] = last;
                    continue;
                }
                if (item is VzWave)
                {
                    // A wave between a time and its value would split that pair, so it is
                    // rejected.
                    if (have) throw new ArgumentException("ActLib.Vale: a wave inside a (t, v) pair on " + ch);
                    VzWave w = (VzWave)item;
                    for (int i = 0; i < w.N; i++) keys.Add(new ActKey((float)(w.T0 + i * w.Dt), (float)((i & 1) == 0 ? w.A : w.B), ActEase.InOutSine));
                    continue;
                }
                // Both int literals such as 0 and double literals such as 0.12 reach here boxed,
                // and the invariant culture converts both the same way.
                double d = Convert.ToDouble(item, System.Globalization.CultureInfo.InvariantCulture);
                if (!have) { t0 = d; have = true; }
                else { keys.Add(new ActKey((float)t0, (float)d, ActEase.InOutQuad)); have = false; }
            }
            // An odd count of numbers leaves a time without a value, which throws here instead of
            // being silently dropped.
            if (have) throw new ArgumentException("ActLib.Vale: a time with no value on " + ch);
            return keys.ToArray();
        }
        /// <summary>
        /// VzT and VzP differ only in the flag passed to ActTrack. Both take times in seconds,
        /// which become fractions only once the clip goes through VzSec.
        /// </summary>
        static ActTrack VzT(A ch, params object[] spec) { return new ActTrack(ch, false, VzKeys(ch, spec)); }
        static ActTrack VzP(A ch, params object[] spec) { return new ActTrack(ch, true, VzKeys(ch, spec)); }
        // Name,Vale-time pairs, so the timing reads like a shape chart.
        static ActEvent[] VzEv(params object[] nameT)
        {
            // Integer division drops any trailing name that has no time. For example, ("notice",
            // 0.12, "smile", 1.15) yields two events. A name that is not a string fails the cast
            // below.
            ActEvent[] evs = new ActEvent[nameT.Length / 2];
            for (int e = 0; e < evs.Length; e++)
                evs[e] = new ActEvent((string)nameT[2 * e],
                    (float)Convert.ToDouble(nameT[2 * e + 1], System.Globalization.CultureInfo.InvariantCulture));
            return evs;
        }
        // One-shot clip, Vale seconds; keys are written in seconds and scaled for the library.
        static ActClip VzOne(string id, double dur, ActEvent[] ev, params ActTrack[] tr) { return VzSec(AX.Clip(id, (float)dur, tr, ev ?? new ActEvent[0])); }
        /// <summary>
        /// Like VzOne but with no events passed, and still rescaled by VzSec.
        /// </summary>
        static ActClip VzLoop(string id, double dur, params ActTrack[] tr) { return VzSec(AX.Loop(id, (float)dur, tr)); }
        /// <summary>
        /// Sets the fade values on the given clip and returns that same clip. These values do not
        /// pass through VzSec, so they are stored exactly as written.
        /// </summary>
        static ActClip VzFade(ActClip c, double fadeIn, double fadeOut) { c.FadeIn = (float)fadeIn; c.FadeOut = (float)fadeOut; return c; }
        /// <summary>
        /// Rescales key and event times in place from seconds to fractions of Dur. For example, in
        /// a 1.9 s clip a key at 0.12 s becomes about 0.063 and one at 1.9 s becomes 1. Any time
        /// below 0, or more than 0.01% past Dur, throws.
        /// </summary>
        static ActClip VzSec(ActClip c)
        {
            float dur = c.Dur;
            for (int t = 0; t < c.Tracks.Length; t++)
            {
                ActKey[] ks = c.Tracks[t].Keys;
                for (int k = 0; k < ks.Length; k++)
                {
                    float f = ks[k].T / dur;
                    if (f < 0 || f > 1.0001f) throw new ArgumentException("ActLib.Vale: " + c.Id + " " + c.Tracks[t].Ch + " has a key at " + ks[k].T + " s past its " + dur + " s");
                    // The small margin past 1 absorbs float rounding from the division, and this
                    // clamp keeps the stored time at no more than 1.
                    ks[k].T = f > 1 ? 1 : f;
                }
            }
            for (int e = 0; e < c.Events.Length; e++)
            {
                float f = c.Events[e].T / dur;
                if (f < 0 || f > 1.0001f) throw new ArgumentException("ActLib.Vale: " + c.Id + " event " + c.Events[e].Name + " past its Dur");
                c.Events[e].T = f > 1 ? 1 : f;
            }
            return c;
        }
        // Noticing: a look up, a blink, a small hop and a wag, then settle.
        static ActClip VzNoticedLook()
        {
            // In seconds over 1.9 s: the notice event and LookK both start at 0.12 s. The blink
            // closes Lids from 0.18 s to 0.21 s and reopens to 0.15 by 0.36 s. Up rises to 0.05 at
            // 0.62 s and drops by 0.78 s, and the tail starts at 0.5 s.
            return VzOne("vale.noticed.look", 1.9, VzEv("notice", 0.12),
                VzT(A.LookK, 0, 0, 0.12, 0.6, ActEase.OutCubic, 1.2, 0.6, 1.9, 0),
                VzT(A.LookX, 0, 0), VzT(A.LookY, 0, -0.3),
                // A blink first, then the lids open a touch wide.
                VzT(A.Lids, 0, 0, 0.1, 0, 0.18, -1, ActEase.InQuad, 0.21, -1, 0.36, 0.15, ActEase.OutQuad, 1.4, 0.15, 1.9, 0),
                VzT(A.Smile, 0, 1.0, 0.3, 1.0, 0.6, 1.45, ActEase.OutCubic, 1.4, 1.35, 1.9, 1.1), VzT(A.Lower, 0, 0, 0.35, 0, 0.6, 0.22, 1.5, 0.18, 1.9, 0.05),
                VzT(A.Shine, 0, 0, 0.4, 0.5, 1.9, 0.2),
                VzP(A.BrowUp, 0, 0, 0.3, 0, 0.45, 0.45, ActEase.OutQuad, 0.8, 0.15, 1.9, 0),
                VzP(A.Blush, 0, 0, 0.5, 0.25, 1.9, 0),
                VzT(A.HeadPitch, 0, 0, 0.15, 0, 0.45, -0.16, ActEase.OutBack, 1.3, -0.12, 1.9, 0),
                VzT(A.EarPerk, 0, 0, 0.2, 0, 0.45, 0.5, ActEase.OutQuad, 1.4, 0.35, 1.9, 0),
                VzT(A.Sy, 0, 0, 0.45, -0.04, 0.58, 0.05, 0.75, -0.02, 0.9, 0),
                VzT(A.Up, 0, 0, 0.48, 0, 0.62, 0.05, ActEase.OutQuad, 0.78, 0, ActEase.InQuad, 1.9, 0),
                VzT(A.TailWag, 0, 0, 0.5, 1.4, 1.5, 1.2, 1.9, 0), VzT(A.TailRate, 0, 0, 0.5, 2.2, 1.5, 2, 1.9, 0));
        }

        static ActClip VzNoticedTilt()
        {
            // Over 2.1 s, Lids blink between 1.03 s and 1.06 s, just before Smile jumps from 0.4
            // to 1.30 at 1.25 s. That places the close of the blink near the "smile" event at 1.15
            // s. Round and Open are gone by about 1.15 s, and the tail starts moving only after
            // 1.2 s.
            return VzOne("vale.noticed.tilt", 2.1, VzEv("notice", 0.12, "smile", 1.15),
                VzT(A.LookK, 0, 0, 0.12, 0.6, ActEase.OutCubic, 1.6, 0.6, 2.1, 0),
                VzT(A.LookX, 0, 0), VzT(A.LookY, 0, -0.2),
                VzT(A.Lids, 0, 0, 0.15, 0.35, ActEase.OutQuad, 0.95, 0.35, 1.03, -1, ActEase.InQuad, 1.06, -1, 1.2, 0.1, ActEase.OutQuad, 2.1, 0),
                VzT(A.BrowUp, 0, 0, 0.2, 0.45, ActEase.OutQuad, 0.95, 0.4, 1.30, 0.15, 2.1, 0),
                VzT(A.BrowAsym, 0, 0, 0.25, 0.40, ActEase.OutQuad, 0.95, 0.35, 1.30, 0, 2.1, 0),
                VzT(A.Smile, 0, 1.0, 0.15, 0.4, 0.95, 0.4, 1.25, 1.30, ActEase.OutCubic, 2.1, 1.1),
                VzT(A.Round, 0, 0, 0.15, 0.55, 0.95, 0.5, 1.15, 0, 2.1, 0),
                VzT(A.Open, 0, 0, 0.15, 0.1, 0.95, 0.08, 1.12, 0, 2.1, 0),
                VzT(A.Pupil, 0, 0, 0.2, 0.25, 1.5, 0.25, 2.1, 0),
                VzT(A.Lower, 0, 0, 1.1, 0, 1.35, 0.18, 2.1, 0.05),
                VzT(A.HeadRoll, 0, 0, 0.22, 0, 0.55, 0.30, ActEase.OutBack, 1.10, 0.26, 1.6, 0.08, 2.1, 0),
                VzT(A.EarL, 0, 0, 0.3, -0.35, ActEase.OutQuad, 1.2, -0.30, 2.1, 0),
                VzT(A.EarR, 0, 0, 0.3, 0.25, 1.2, 0.2, 2.1, 0),
                VzT(A.HeadPitch, 0, 0, 0.30, -0.08, 1.5, -0.06, 2.1, 0),
                VzT(A.Lean, 0, 0, 0.40, 0.05, 1.4, 0.04, 2.1, 0),
                VzT(A.TailWag, 0, 0, 1.2, 0, 1.5, 1, 2.1, 0), VzT(A.TailRate, 0, 0, 1.2, 0, 1.5, 1.8, 2.1, 0));
        }

    }
}
