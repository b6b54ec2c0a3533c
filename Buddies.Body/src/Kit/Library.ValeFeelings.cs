/*
 * Builds Vale's act clips as private static factory methods on the partial Library class, one clip
 * per method, grouped by feeling: pain, startle, hungry, home and landmark. Each method passes
 * VzOne a clip name, a duration, a VzEv list of event names paired with times, and a run of tracks
 * from VzT or VzP. A track's arguments read as time/value pairs in rising time order starting at
 * 0, with an ActEase value sometimes placed after a pair. Most tracks end with a key at the clip's
 * duration, and a few carry one key at time 0. Pain and startle clips are wrapped in VzFade with
 * two more numbers; hungry, home and landmark clips are not. Event times line up with key times in
 * the tracks, so moving one without the other breaks that alignment.
 */
namespace Buddies.Body.Kit
{
    /// <summary>
    /// Vale act-clips: each clip is a verb authored as a held beat. One sense carries the
    /// expression while the rest stay quiet. Tracks are keyframed over the clip's duration, and
    /// events cue sounds at set times.
    /// </summary>
 public static partial class Library
    {
        // ---- pain: flinch from a shove or punch, then settle ----
        private static ActClip VzPainFlinch() => VzFade(VzOne("vale.pain.flinch", 1.2, VzEv("ouch", 0.03),
            VzT(A.Lids, 0, 0, 0.03, -1, ActEase.InQuad, 0.08, -1, 0.18, 0.70, ActEase.OutQuad, 0.4, 0.3, 0.8, -0.15, 1.2, -0.1),
            VzT(A.Pupil, 0, 0, 0.15, -0.45, 0.7, -0.2, 1.2, 0),
            VzT(A.Open, 0, 0, 0.08, 0.2, 0.2, 0.45, 0.45, 0.2, 0.6, 0, 1.2, 0),
            VzT(A.Round, 0, 0, 0.15, 0.7, 0.45, 0.5, 0.6, 0, 1.2, 0),
            VzT(A.Smile, 0, -0.1, 0.2, -0.3, 0.6, -0.5, 1.2, -0.35),
            VzT(A.Wobble, 0, 0, 0.5, 0, 0.65, 0.45, 1.2, 0.3),
            VzT(A.BrowUp, 0, 0, 0.15, 0.7, 0.5, 0.3, 1.2, 0),
            VzT(A.BrowIn, 0, 0, 0.15, 0.5, 0.6, 0.8, 1.2, 0.6),
            VzT(A.Tears, 0, 0, 0.6, 0, 1.0, 0.35, 1.2, 0.35),
            VzT(A.Shake, 0, 0, 0.15, 0.5, 0.8, 0.2, 1.2, 0.1),
            VzT(A.Pitch, 0, 0, 0.08, -8, ActEase.OutCubic, 0.4, -4, 1.2, 0),
            VzT(A.Up, 0, 0, 0.05, 0, 0.13, 0.04, ActEase.OutQuad, 0.26, 0, ActEase.InQuad, 1.2, 0),
            VzT(A.HeadPitch, 0, 0, 0.1, -0.1, 0.5, 0.05, 1.2, 0),
            VzT(A.EarPerk, 0, 0, 0.08, 0.5, 0.4, 0, 1.2, 0),
            VzT(A.EarDroop, 0, 0, 0.4, 0, 0.7, 0.5, 1.2, 0),
            VzT(A.ArmTuck, 0, 0, 0.1, 0.5, 0.8, 0.3, 1.2, 0),
            VzT(A.Tremble, 0, 0, 0.1, 0.005, 0.9, 0.002, 1.2, 0)), 0.04, 0.2);

        // ---- startle: jump, freeze, cover ----
        private static ActClip VzStartleJump() => VzFade(VzOne("vale.startle.jump", 1.1, VzEv("startle", 0.02, "land", 0.38),
            VzT(A.Lids, 0, 0, 0.03, -1, ActEase.InQuad, 0.06, -1, 0.15, 0.85, ActEase.OutQuad, 0.6, 0.8, 0.9, 0.3, 1.1, 0.1),
            VzT(A.Pupil, 0, 0, 0.15, -0.5, 0.7, -0.4, 1.1, -0.1),
            VzT(A.Open, 0, 0, 0.1, 0, 0.2, 0.55, ActEase.OutQuad, 0.55, 0.45, 0.8, 0.15, 1, 0, 1.1, 0),
            VzT(A.Round, 0, 0, 0.15, 0.8, 0.8, 0.6, 1, 0.2, 1.1, 0),
            VzT(A.Smile, 0, 0, 0.15, -0.1, 0.8, -0.1, 1.1, 0.2),
            VzT(A.BrowUp, 0, 0, 0.08, 0.9, ActEase.OutQuad, 0.6, 0.8, 1.1, 0.2),
            VzT(A.BrowIn, 0, 0, 0.1, 0.3, 0.6, 0.35, 1.1, 0.1),
            VzT(A.Shake, 0, 0, 0.15, 0.4, 0.6, 0.2, 1.1, 0),
            VzT(A.Up, 0, 0, 0.06, 0, 0.2, 0.14, ActEase.OutQuad, 0.38, 0, ActEase.InQuad, 1.1, 0),
            VzT(A.Sy, 0, 0, 0.05, -0.08, 0.14, 0.08, 0.38, -0.1, 0.52, 0.02, 0.7, 0, 1.1, 0),
            VzT(A.Sx, 0, 0, 0.05, 0.05, 0.14, -0.04, 0.38, 0.07, 0.52, 0, 1.1, 0),
            VzT(A.HeadPitch, 0, 0, 0.06, 0.08, 0.2, -0.12, 0.6, -0.08, 1.1, 0),
            VzT(A.EarPerk, 0, 0, 0.08, 0.9, 0.7, 0.6, 1.1, 0),
            VzT(A.NK, 0, 0, 0.1, 0.8, 0.6, 0.8, 0.95, 0, 1.1, 0), VzT(A.NY, 0, 0.25, 0.95, 0.25, 1.1, 0),
            VzT(A.NX, 0, -0.02, 0.95, -0.02, 1.1, 0), VzT(A.NZ, 0, 0.12, 0.95, 0.12, 1.1, 0),
            VzT(A.FK, 0, 0, 0.1, 0.8, 0.6, 0.8, 0.95, 0, 1.1, 0), VzT(A.FY, 0, 0.25, 0.95, 0.25, 1.1, 0),
            VzT(A.FX, 0, -0.02, 0.95, -0.02, 1.1, 0), VzT(A.FZ, 0, 0.12, 0.95, 0.12, 1.1, 0)), 0.03, 0.2);

        /// <summary>
        /// Most tracks reach their pose by about 0.14, just after the "startle" event at 0.02, and
        /// hold a near-equal value until about 0.9. For example, Pitch goes to -9 at 0.07 and only
        /// eases to -8 by 0.9. Shake and Tremble do the reverse: they stay at 0 until 0.9 and jump
        /// to 0.5 and 0.006 at 0.95. The shaking therefore starts as the held pose lets go, and the
        /// tracks return toward rest by 1.2.
        /// </summary>
        private static ActClip VzStartleFreeze() => VzFade(VzOne("vale.startle.freeze", 1.2, VzEv("startle", 0.02),
            VzT(A.Lids, 0, 0, 0.03, -1, ActEase.InQuad, 0.06, -1, 0.14, 1, ActEase.OutQuad, 0.8, 1, 1, 0.4, 1.2, 0.2),
            VzT(A.Pupil, 0, 0, 0.14, -0.6, 0.9, -0.5, 1.2, -0.1),
            VzT(A.Smile, 0, 0, 0.1, -0.3, 0.9, -0.3, 1.2, 0),
            VzT(A.Wide, 0, 0, 0.1, -0.25, 0.9, -0.25, 1.2, 0), VzT(A.Open, 0, 0, 0.1, 0.12, 0.9, 0.1, 1.1, 0, 1.2, 0),
            VzT(A.BrowUp, 0, 0, 0.08, 1, ActEase.OutQuad, 0.9, 0.8, 1.2, 0.2),
            VzT(A.Shake, 0, 0, 0.9, 0, 0.95, 0.5, 1.2, 0.2),
            VzT(A.Sweat, 0, 0, 0.3, 0.7, 1.2, 0.6),
            VzT(A.Pitch, 0, 0, 0.07, -9, ActEase.OutCubic, 0.9, -8, 1.2, 0),
            VzT(A.Sy, 0, 0, 0.05, 0.05, 0.9, 0.04, 1.2, 0), VzT(A.Sx, 0, 0, 0.05, -0.03, 0.9, -0.03, 1.2, 0),
            VzT(A.HeadPitch, 0, 0, 0.07, -0.1, 0.9, -0.08, 1.2, 0),
            VzT(A.EarPerk, 0, 0, 0.07, 1, 0.9, 0.9, 1.2, 0),
            VzT(A.NK, 0, 0, 0.08, 0.6, 0.9, 0.6, 1.15, 0, 1.2, 0), VzT(A.NX, 0, 0.2, 1.15, 0.2, 1.2, 0),
            VzT(A.NY, 0, 0.1, 1.15, 0.1, 1.2, 0),
            VzT(A.FK, 0, 0, 0.08, 0.6, 0.9, 0.6, 1.15, 0, 1.2, 0), VzT(A.FX, 0, 0.2, 1.15, 0.2, 1.2, 0),
            VzT(A.FY, 0, 0.1, 1.15, 0.1, 1.2, 0),
            VzT(A.Tremble, 0, 0, 0.9, 0, 0.95, 0.006, 1.15, 0, 1.2, 0)), 0.03, 0.2);

        /// <summary>
        /// Squeeze is held at 1 from 0.04 to 0.7 and falls to 0 at 0.8, just before the "peek"
        /// event at 0.85. At that same 0.85, Lids rise from 0 to 0.6 and LookK reaches 0.6, so
        /// these tracks and the event share one cue. The N-prefixed and F-prefixed tracks carry
        /// identical keys: NK and FK both reach 1 at 0.1, drop to 0.4 at 0.95 and reach 0 at 1.3.
        /// NH and FH hold 1 until 1.3 and fall to 0 at 1.4. LookY has a single key at time 0.
        /// </summary>
        private static ActClip VzStartleCover() => VzFade(VzOne("vale.startle.cover", 1.4, VzEv("startle", 0.02, "peek", 0.85),
            VzT(A.Squeeze, 0, 0, 0.04, 1, ActEase.OutQuad, 0.7, 1, 0.8, 0, 1.4, 0),
            VzT(A.Lids, 0, 0, 0.8, 0, 0.85, 0.6, 1.2, 0.4, 1.4, 0.2),
            VzT(A.Pupil, 0, 0, 0.8, -0.4, 1.4, -0.1),
            VzT(A.Smile, 0, 0, 0.05, -0.5, 0.8, -0.5, 1.4, -0.1),
            VzT(A.Grit, 0, 0, 0.05, 0.7, 0.7, 0.7, 0.9, 0, 1.4, 0), VzT(A.Open, 0, 0, 0.05, 0.12, 0.7, 0.12, 0.9, 0, 1.4, 0),
            VzT(A.Wide, 0, 0, 0.05, 0.1, 0.7, 0.1, 0.9, 0, 1.4, 0),
            VzT(A.BrowIn, 0, 0, 0.05, 0.8, 1.2, 0.6, 1.4, 0.3),
            VzT(A.BrowKnit, 0, 0, 0.05, 0.7, 0.8, 0.6, 1.4, 0.2),
            VzT(A.LookK, 0, 0, 0.85, 0.6, 1.4, 0.3), VzT(A.LookY, 0, -0.3),
            VzT(A.NK, 0, 0, 0.1, 1, ActEase.OutQuad, 0.7, 1, 0.95, 0.4, 1.3, 0, 1.4, 0), VzT(A.NH, 0, 1, 1.3, 1, 1.4, 0),
            VzT(A.NY, 0, 0.2, 0.7, 0.2, 0.95, 0.1, 1.3, 0.05, 1.4, 0), VzT(A.NX, 0, -0.02, 1.3, -0.02, 1.4, 0), VzT(A.NZ, 0, 0.02, 1.3, 0.02, 1.4, 0),
            VzT(A.FK, 0, 0, 0.1, 1, ActEase.OutQuad, 0.7, 1, 0.95, 0.4, 1.3, 0, 1.4, 0), VzT(A.FH, 0, 1, 1.3, 1, 1.4, 0),
            VzT(A.FY, 0, 0.2, 0.7, 0.2, 0.95, 0.1, 1.3, 0.05, 1.4, 0), VzT(A.FX, 0, -0.02, 1.3, -0.02, 1.4, 0), VzT(A.FZ, 0, 0.02, 1.3, 0.02, 1.4, 0),
            VzT(A.Crouch, 0, 0, 0.06, 0.12, 0.7, 0.12, 1.2, 0.03, 1.4, 0),
            VzT(A.Sy, 0, 0, 0.06, -0.08, 0.7, -0.07, 1.1, 0, 1.4, 0),
            VzT(A.HeadPitch, 0, 0, 0.06, 0.18, 0.7, 0.16, 1.0, -0.05, 1.4, 0),
            VzT(A.EarL, 0, 0, 0.06, 0.6, 0.8, 0.5, 1.4, 0),
            VzT(A.EarR, 0, 0, 0.06, 0.6, 0.8, 0.5, 1.4, 0),
            VzT(A.Tremble, 0, 0, 0.1, 0.007, 0.7, 0.005, 1.0, 0, 1.4, 0)), 0.03, 0.2);

        // ---- hungry: rub, wistful gaze, lick ----
 private static ActClip VzHungryRub() => VzOne("vale.hungry.rub", 2.4, VzEv("rumble", 0.85),
            VzT(A.Smile, 0, 0.6, 0.4, 0.2, 1.8, 0.25, 2.4, 0.5),
            VzT(A.Wobble, 0, 0, 0.4, 0.2, 1.8, 0.2, 2.4, 0),
            VzT(A.BrowIn, 0, 0.3, 0.4, 0.6, 1.9, 0.6, 2.4, 0.3),
            VzT(A.LookK, 0, 0, 0.2, 0.7, 1.4, 0.7, 1.6, 0.6, 2.4, 0),
            VzT(A.LookY, 0, 0.5, 1.4, 0.5, 1.6, -0.2, 2.4, -0.2),
            VzT(A.Lids, 0, 0, 0.3, -0.15, 1.4, -0.15, 1.6, 0.2, 2.4, 0),
            VzT(A.Pupil, 0, 0, 1.5, 0, 1.7, 0.45, 2.4, 0.3),
            VzT(A.NK, 0, 0, 0.3, 0.9, 1.6, 0.9, 1.9, 0, 2.4, 0),
            VzT(A.NX, 0, -0.1, 0.5, -0.14, 0.75, -0.08, 1.0, -0.14, 1.25, -0.08, 1.5, -0.12, 1.9, -0.1, 2.4, 0),
            VzT(A.NY, 0, 0.03, 0.62, 0.07, 0.88, 0.01, 1.12, 0.07, 1.38, 0.01, 1.9, 0.03, 2.4, 0),
            VzT(A.NZ, 0, 0.14, 1.9, 0.14, 2.4, 0),
            VzT(A.Tremble, 0, 0, 0.8, 0, 0.85, 0.005, 1.2, 0.005, 1.25, 0, 2.4, 0),
            VzT(A.Sy, 0, 0, 0.85, -0.02, 1.2, -0.02, 1.3, 0, 2.4, 0),
            VzT(A.HeadPitch, 0, 0, 0.3, 0.12, 1.4, 0.1, 1.65, -0.08, 2.4, 0),
            VzT(A.EarDroop, 0, 0, 0.4, 0.25, 1.5, 0.25, 1.7, 0, 2.4, 0));

        /// <summary>
        /// Every track but LookY ends at CF_SWING_T, and keys as late as 2.3 sit before it. The
        /// "sigh" event at 1.3 falls inside a short cluster: Puff peaks at 0.3 at 1.1 and is back
        /// to 0 by 1.4, Round peaks at 0.4 at 1.3, and Lids dip to -0.6 at 1.4 between holds of
        /// -0.1. ChestUp and Sy share their key times, rising at 1.0, falling below zero at 1.5 and
        /// levelling at 2.0. LookY is a single key at time 0, and LookX runs from 0.6 at the start
        /// to 0.5 at the end.
        /// </summary>
        private static ActClip VzHungryWistful() => VzOne("vale.hungry.wistful", CF_SWING_T, VzEv("sigh", 1.3),
            VzT(A.BrowIn, 0, 0.2, 0.4, 0.6, 2.0, 0.55, CF_SWING_T, 0.2),
            VzT(A.LookK, 0, 0, 0.3, 0.8, ActEase.OutCubic, 2.1, 0.8, CF_SWING_T, 0), VzT(A.LookX, 0, 0.6, CF_SWING_T, 0.5), VzT(A.LookY, 0, -0.2),
            VzT(A.Smile, 0, 0.5, 0.5, 0.1, 2.0, 0.1, CF_SWING_T, 0.4),
            VzT(A.Open, 0, 0, 0.5, 0.06, 2.0, 0.06, 2.3, 0, CF_SWING_T, 0),
            VzT(A.Lids, 0, 0, 0.4, -0.1, 1.2, -0.1, 1.4, -0.6, 1.8, -0.2, CF_SWING_T, 0),
            VzT(A.Pupil, 0, 0, 0.4, 0.35, CF_SWING_T, 0.1),
            VzT(A.Puff, 0, 0, 1.1, 0.3, 1.4, 0, CF_SWING_T, 0), VzT(A.Round, 0, 0, 1.3, 0.4, 1.6, 0, CF_SWING_T, 0),
            VzT(A.HeadYaw, 0, 0, 0.45, 0.25, 2.1, 0.22, CF_SWING_T, 0), VzT(A.HeadRoll, 0, 0, 0.5, 0.1, 2.1, 0.08, CF_SWING_T, 0),
            VzT(A.ChestUp, 0, 0, 1.0, 0.04, 1.5, -0.03, 2.0, 0, CF_SWING_T, 0),
            VzT(A.Sy, 0, 0, 1.0, 0.02, 1.5, -0.02, 2.0, 0, CF_SWING_T, 0),
            VzT(A.EarDroop, 0, 0, 1.4, 0.3, 2.2, 0.2, CF_SWING_T, 0));

        /// <summary>
        /// The "lick" event at 0.38 is where Tongue reaches 0.8 and Skew reaches 0.4. Skew then
        /// swings to -0.35 at 0.62 and 0.3 at 0.85 while Tongue holds until 0.9, and both are back
        /// to 0 by 1.05. The "gulp" event at 1.3 lines up with Puff's single bump, from 0 at 1.2 to
        /// 0.3 at 1.3 and back at 1.45. It also lines up with HeadPitch's 0.06 at 1.35. Pupil has
        /// only one key at time 0, and TailWag and TailRate share their key times.
        /// </summary>
        private static ActClip VzHungryLick() => VzOne("vale.hungry.lick", 1.8, VzEv("lick", 0.38, "gulp", 1.3),
            VzT(A.Tongue, 0, 0, 0.25, 0, 0.38, 0.8, ActEase.OutQuad, 0.9, 0.8, 1.05, 0, 1.8, 0),
            VzT(A.Skew, 0, 0, 0.38, 0.4, 0.62, -0.35, 0.85, 0.3, 1.05, 0, 1.8, 0),
            VzT(A.Open, 0, 0, 0.3, 0.08, 1.0, 0.08, 1.1, 0, 1.8, 0), VzT(A.Smile, 0, 0.6, 0.3, 0.8, 1.1, 0.7, 1.8, 0.6),
            VzT(A.Puff, 0, 0, 1.2, 0, 1.3, 0.3, 1.45, 0, 1.8, 0), VzT(A.Pupil, 0, 0.3),
            VzT(A.BrowIn, 0, 0.3, 1.8, 0.25),
            VzT(A.Lids, 0, 0, 0.3, -0.2, 1.0, -0.2, 1.4, 0, 1.8, 0),
            VzT(A.HeadPitch, 0, 0, 1.25, 0, 1.35, 0.06, 1.5, 0, 1.8, 0),
            VzT(A.TailWag, 0, 0, 0.3, 0.8, 1.5, 0.6, 1.8, 0),
            VzT(A.TailRate, 0, 0, 0.3, 2.0, 1.5, 2.0, 1.8, 0));

        // ---- home: sigh and nestle ----
 private static ActClip VzHomeSigh() => VzOne("vale.home.sigh", 2.4, VzEv("sigh", 0.9),
            VzT(A.Lids, 0, 0, 0.5, -0.2, 0.8, -1, ActEase.InQuad, 1.6, -1, 2.0, -0.2, ActEase.OutQuad, 2.4, 0),
            VzT(A.Closed, 0, 1),
            VzT(A.Smile, 0, 1, 0.6, 1, 1.2, 1.3, 2.4, 1.2),
            VzT(A.Puff, 0, 0, 0.5, 0.35, 0.85, 0.3, 1.1, 0, 2.4, 0),
            VzT(A.Open, 0, 0, 0.85, 0, 0.95, 0.1, 1.3, 0.03, 1.45, 0, 2.4, 0),
            VzT(A.Round, 0, 0, 0.85, 0.5, 1.4, 0.1, 1.6, 0, 2.4, 0),
            VzP(A.Blush, 0, 0, 1.0, 0.35, 2.0, 0.3, 2.4, 0),
            VzP(A.BrowUp, 0, 0, 0.5, 0.2, 1.3, -0.05, 2.4, 0),
            VzT(A.BrowIn, 0, 0, 1.0, 0.25, 2.0, 0.2, 2.4, 0),
            VzT(A.ChestUp, 0, 0, 0.6, 0.06, 1.3, -0.03, 1.9, 0, 2.4, 0),
            VzT(A.Sy, 0, 0, 0.6, 0.03, 1.3, -0.03, 1.9, 0, 2.4, 0),
            VzT(A.HeadPitch, 0, 0, 0.6, -0.08, 1.3, 0.06, 2.4, 0),
            VzT(A.EarDroop, 0, 0, 1.2, 0.3, 2.0, 0.2, 2.4, 0),
            VzT(A.TailWag, 0, 0, 1.2, 0.8, 2.0, 0.6, 2.4, 0),
            VzT(A.TailRate, 0, 0, 1.2, 0.6, 2.0, 0.6, 2.4, 0));

        // Settle in, lean in, let the eyes slide shut, then a cheek-smile and a slow wag.
        private static ActClip VzHomeNestle()
        {
            // A local alias for CF_SWING_T, so that the closing key of every track below except
            // Closed can be written as T. The other keys go up to 2.4 and come before it.
            const double T = CF_SWING_T;
            // The "home" event at 0.3 falls as the first moves land: LookK reaches 0.6 by 0.15,
            // Shine reaches 0.5 at 0.3, and TailWag and TailRate reach 1.2 and 2.0 at 0.3. Lids
            // hold at 0 until 1.4, reach -1 at 1.6 with InQuad, hold to 2.0 and return to 0 at
            // 2.4. Cat, Sy, Roll and Crouch begin moving at 1.5 or 1.6, inside that window; Roll,
            // for example, swings -3, 3, -1 at 1.8, 2.05 and 2.3. Closed is one key at time 0 with
            // value -1, where VzHomeSigh uses 1.
            return VzOne("vale.home.nestle", T, VzEv("home", 0.3),
            VzT(A.LookK, 0, 0, 0.15, 0.6, 1.3, 0.6, 1.5, 0, T, 0),
            VzT(A.LookX, 0, -0.4, 0.6, -0.4, 0.75, 0.4, ActEase.OutCubic, 1.3, 0.4, T, 0),
            VzT(A.Smile, 0, 1, 0.4, 1.3, T, 1.3),
            VzT(A.Lower, 0, 0, 0.4, 0.2, T, 0.15),
            VzT(A.Lids, 0, 0, 1.4, 0, 1.6, -1, ActEase.InQuad, 2.0, -1, 2.4, 0, ActEase.OutQuad, T, 0),
            VzT(A.Closed, 0, -1),
            VzT(A.Shine, 0, 0, 0.3, 0.5, T, 0.2),
            VzT(A.Cat, 0, 0, 1.5, 0, 1.8, 0.35, 2.3, 0.3, T, 0),
            VzT(A.HeadYaw, 0, 0, 0.2, -0.25, 0.65, -0.25, 0.85, 0.25, 1.35, 0.2, 1.6, 0, T, 0),
            VzT(A.Sy, 0, 0, 1.5, 0, 1.7, -0.035, 1.95, 0.015, 2.2, -0.01, T, 0),
            VzT(A.Roll, 0, 0, 1.6, 0, 1.8, -3, 2.05, 3, 2.3, -1, T, 0),
            VzT(A.Crouch, 0, 0, 1.6, 0, 1.8, 0.05, 2.4, 0.03, T, 0),
            VzT(A.TailWag, 0, 0, 0.3, 1.2, 2.2, 1.0, T, 0),
            VzT(A.TailRate, 0, 0, 0.3, 2.0, 2.2, 2.0, T, 0));
        }

        // ---- landmark: ooh, gasp, and a measured peer ----
        private static ActClip VzLandmarkOoh() => VzOne("vale.landmark.ooh", 2.4, VzEv("ooh", 0.3),
            VzT(A.Lids, 0, 0, 0.3, 0.8, ActEase.OutQuad, 1.9, 0.75, 2.4, 0.2),
            VzT(A.Pupil, 0, 0, 0.5, 0.5, 2.0, 0.5, 2.4, 0.2),
            VzT(A.Shine, 0, 0, 0.4, 1, 2.0, 0.9, 2.4, 0.4),
            VzT(A.Round, 0, 0, 0.3, 0.85, 1.8, 0.8, 2.2, 0.1, 2.4, 0),
            VzT(A.Open, 0, 0, 0.3, 0.4, 1.8, 0.35, 2.2, 0.05, 2.4, 0),
            VzT(A.Smile, 0, 0.8, 0.3, 0.3, 1.8, 0.3, 2.2, 1.3, 2.4, 1.2),
            VzT(A.BrowUp, 0, 0, 0.3, 0.8, 1.8, 0.75, 2.4, 0.2),
            VzT(A.BrowIn, 0, 0, 0.3, 0.2, 1.8, 0.2, 2.4, 0),
            VzT(A.LookK, 0, 0, 0.2, 0.6, 2.0, 0.6, 2.4, 0), VzT(A.LookY, 0, -0.45),
            VzT(A.HeadPitch, 0, 0, 0.6, -0.15, 1.9, -0.14, 2.4, 0),
            VzT(A.ChestUp, 0, 0, 0.9, 0.06, 1.8, 0.06, 2.4, 0),
            VzT(A.Lean, 0, 0, 0.6, -0.04, 1.9, -0.04, 2.4, 0),
            VzT(A.EarPerk, 0, 0, 0.3, 0.7, 1.9, 0.6, 2.4, 0));

        /// <summary>
        /// The "gasp" event at 0.1 is a shared cue: Lids, Pupil, Shine, Open, Round, Smile and
        /// BrowUp all have a key at 0.1. Up rises to 0.05 at 0.15 and is back to 0 at 0.3. Around
        /// that hop, Sy goes -0.03, 0.04, -0.03 at 0.05, 0.15 and 0.32. Lids then hold at -1 from
        /// 0.75 to 1.6, and Roll's swing of 5, -5, 4 at 1.0, 1.2 and 1.4 falls inside that hold.
        /// Blush is built with VzP, as in VzHomeSigh, and the N- and F-prefixed tracks repeat each
        /// other's keys.
        /// </summary>
        private static ActClip VzLandmarkGasp() => VzOne("vale.landmark.gasp", 2.2, VzEv("gasp", 0.1),
            VzT(A.Lids, 0, 0, 0.1, 0.7, ActEase.OutQuad, 0.6, 0.6, 0.75, -1, ActEase.InQuad, 1.6, -1, 1.85, 0.2, ActEase.OutQuad, 2.2, 0),
            VzT(A.Closed, 0, -1),
            VzT(A.Pupil, 0, 0, 0.1, 0.5, 2.2, 0.2),
            VzT(A.Shine, 0, 0, 0.1, 1, 2.2, 0.4),
            VzT(A.Open, 0, 0, 0.1, 0.45, ActEase.OutQuad, 0.55, 0.35, 0.8, 0.3, 1.6, 0.25, 1.9, 0, 2.2, 0),
            VzT(A.Round, 0, 0, 0.1, 0.6, 0.55, 0.4, 0.8, 0, 2.2, 0),
            VzT(A.Smile, 0, 0.8, 0.1, 0.5, 0.7, 1.5, 1.6, 1.5, 2.2, 1.25),
            VzT(A.Wide, 0, 0, 0.8, 0.15, 1.6, 0.15, 2.0, 0, 2.2, 0),
            VzT(A.BrowUp, 0, 0, 0.1, 0.8, 0.7, 0.6, 1.6, 0.45, 2.2, 0),
            VzT(A.BrowIn, 0, 0, 0.7, 0.3, 1.6, 0.3, 2.2, 0),
            VzP(A.Blush, 0, 0, 0.7, 0.8, 1.7, 0.8, 2.2, 0),
            VzT(A.NK, 0, 0, 0.3, 1, ActEase.OutQuad, 1.6, 1, 1.95, 0, 2.2, 0), VzT(A.NH, 0, 1, 1.95, 1, 2.2, 0),
            VzT(A.NZ, 0, 0.02, 1.95, 0.02, 2.2, 0),
            VzT(A.FK, 0, 0, 0.3, 1, ActEase.OutQuad, 1.6, 1, 1.95, 0, 2.2, 0), VzT(A.FH, 0, 1, 1.95, 1, 2.2, 0),
            VzT(A.FZ, 0, 0.02, 1.95, 0.02, 2.2, 0),
            VzT(A.Roll, 0, 0, 0.8, 0, 1.0, 5, 1.2, -5, 1.4, 4, 1.6, 0, 2.2, 0),
            VzT(A.Up, 0, 0, 0.05, 0, 0.15, 0.05, ActEase.OutQuad, 0.3, 0, ActEase.InQuad, 2.2, 0),
            VzT(A.Sy, 0, 0, 0.05, -0.03, 0.15, 0.04, 0.32, -0.03, 0.5, 0, 2.2, 0),
            VzT(A.TailWag, 0, 0, 0.3, 2.0, 1.8, 1.5, 2.2, 0),
            VzT(A.TailRate, 0, 0, 0.3, 4.5, 1.8, 3.5, 2.2, 0));

        /// <summary>
        /// The clip holds a near-still pose from about 0.3 to 1.5 and changes around the "oh" event
        /// at 1.75. Lids close to -1 from 1.6 to 1.64 and reopen to 0.5 at 1.78. BrowUp and Round
        /// peak at 0.8 and 0.6 at 1.75, and Pitch goes from 4 to -2 between 1.5 and 1.75. Up hops
        /// to 0.04 at 1.8 and returns to 0 at 1.95. TailWag and TailRate stay at 0 until 1.7 and
        /// reach 1.6 and 3.5 at 1.9. Every track's final key is at CF_SWING_T, after keys as late
        /// as 2.3.
        /// </summary>
        private static ActClip VzLandmarkPeer() => VzOne("vale.landmark.peer", CF_SWING_T, VzEv("oh", 1.75),
            VzT(A.Lids, 0, 0, 0.2, 0.3, 1.5, 0.3, 1.6, -1, ActEase.InQuad, 1.64, -1, 1.78, 0.5, ActEase.OutQuad, 2.3, 0.3, CF_SWING_T, 0),
            VzT(A.BrowUp, 0, 0, 0.2, 0.4, 1.5, 0.35, 1.75, 0.8, 2.3, 0.4, CF_SWING_T, 0), VzT(A.BrowAsym, 0, 0, 0.3, 0.4, 1.5, 0.4, 1.7, 0, CF_SWING_T, 0),
            VzT(A.Round, 0, 0, 0.3, 0.3, 1.5, 0.3, 1.75, 0.6, 2.1, 0.1, CF_SWING_T, 0),
            VzT(A.Open, 0, 0, 0.3, 0.05, 1.5, 0.05, 1.75, 0.3, 2.1, 0.1, 2.3, 0, CF_SWING_T, 0),
            VzT(A.Smile, 0, 0.8, 0.3, 0.45, 1.5, 0.45, 1.75, 0.6, 2.2, 1.4, CF_SWING_T, 1.2),
            VzT(A.Pupil, 0, 0, 0.3, 0.3, 1.75, 0.5, CF_SWING_T, 0.2), VzT(A.Shine, 0, 0, 1.7, 0.3, 1.85, 0.9, CF_SWING_T, 0.4),
            VzT(A.LookK, 0, 0, 0.15, 0.6, 2.3, 0.6, CF_SWING_T, 0), VzT(A.LookX, 0, 0.3, CF_SWING_T, 0.2),
            VzT(A.Lower, 0, 0, 2.0, 0, 2.2, 0.18, CF_SWING_T, 0.1),
            VzT(A.Lean, 0, 0, 0.5, 0.1, 1.5, 0.1, 1.75, 0.02, CF_SWING_T, 0),
            VzT(A.Pitch, 0, 0, 0.5, 4, 1.5, 4, 1.75, -2, 2.2, 0, CF_SWING_T, 0),
            VzT(A.HeadRoll, 0, 0, 0.4, 0.22, 1.0, 0.26, 1.5, 0.22, 1.8, 0, CF_SWING_T, 0),
            VzT(A.EarPerk, 0, 0, 0.3, 0.5, 1.7, 0.8, 2.3, 0.5, CF_SWING_T, 0),
            VzT(A.EarL, 0, 0, 0.3, -0.25, 1.5, -0.25, 1.8, 0, CF_SWING_T, 0),
            VzT(A.Up, 0, 0, 1.7, 0, 1.8, 0.04, ActEase.OutQuad, 1.95, 0, ActEase.InQuad, CF_SWING_T, 0),
            VzT(A.TailWag, 0, 0, 1.7, 0, 1.9, 1.6, CF_SWING_T, 0),
            VzT(A.TailRate, 0, 0, 1.7, 0, 1.9, 3.5, CF_SWING_T, 0));
    }
}
