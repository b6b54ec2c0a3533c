/*
 * Builds sixteen play animation clips: tumbling, grooming, running, being tagged, partner play and
 * refusals, every name starting with "play.". Each method is an expression body, so its builder
 * call is evaluated anew on every call, and no mutable state is shared between methods. One-shot
 * clips go through VzOne with a name, a length, a VzEv event and tracks combined by AX.Join and
 * AX.Tr; the two run clips use VzLoop with tracks only. Six one-shots are also passed to PlMo with
 * an O(...) argument and null. After its channel, each track lists number pairs, with ActEase
 * values and VzW entries between pairs. The first number of each pair rises from 0, and the last
 * one equals the clip length.
 */
namespace Buddies.Body.Kit {
  public static partial class Library {

    // ===== play.tumble =====
    private static ActClip PlRollRock() => PlMo(VzOne("play.tumble.rock", CF_SWING_T, VzEv("giggle", .7), AX.Join(
      AX.Tr(
        VzT(A.Pitch, 0, 0, .1, -12, ActEase.OutCubic,
          .4, -80, ActEase.InQuad, .48, -72,
          .56, -80,
          2.05, -80,
          2.3, 4, ActEase.OutQuad,
          2.45, 0, CF_SWING_T, 0),
        VzT(A.Up, 0, 0, .1, .08, ActEase.OutQuad,
          .4, .09, ActEase.InQuad, .47, .14, ActEase.OutQuad,
          .55, .09, ActEase.InQuad,
          2.05, .09,
          2.25, .18, ActEase.OutQuad,
          2.45, 0, ActEase.InQuad, CF_SWING_T, 0),
        VzT(A.Roll, 0, 0, .5, 0,
          .7, 35, ActEase.InOutQuad, .95, -35, ActEase.InOutQuad, 1.25, 30, ActEase.InOutQuad,
          1.55, -30, ActEase.InOutQuad, 1.8, 18, ActEase.InOutQuad, 2.05, 0, CF_SWING_T, 0),
        VzT(A.Crouch, 0, 0, .1, .3, .4, .5, 2d, .5, 2.2, .3, 2.45, 0, CF_SWING_T, 0),
        VzT(A.EarDroop, 0, 0, .4, .5, .55, -.3, .7, .3, 2d, .3,
          2.3, -.4, 2.45, .2, CF_SWING_T, 0),
        VzT(A.TailWag, 0, 0, .4, 2.6, 2d, 2.6, CF_SWING_T, 0),
        VzT(A.TailRate, 0, 0, .4, 7, 2d, 7, CF_SWING_T, 0),
        VzT(A.Smile, 0, .9, .3, 1.4, 2.3, 1.4, CF_SWING_T, 1.2),
        VzT(A.Lids, 0, .7, .3, .5, 2.2, .5, CF_SWING_T, .1),
        VzT(A.Closed, 0, -1, CF_SWING_T, -1),
        VzT(A.Open, 0, .3, .5, .5,
          VzW(.7, .15, 8, .7, .3), 2.2, .3, CF_SWING_T, 0),
        VzT(A.Tongue, 0, 0, .6, .25, 2d, .2, CF_SWING_T, 0),
        VzT(A.BrowUp, 0, .8, 2.3, .4, CF_SWING_T, 0),
        VzP(A.Blush, 0, 0, .6, .5, 2.2, .5, CF_SWING_T, 0)),
      PlPaws(CF_SWING_T, .3, 2.05, 1d, .3, .25, .15)
    )), O(0, 0, .4, -.2, ActEase.OutQuad, 2.05, -.2, CF_SWING_T, 0), null);
    /// <summary>
    /// Uses a literal length of 2.1, so every track, PlPaws and the O(...) argument end at 2.1
    /// rather than at CF_SWING_T as in the rock clip. Pitch dips to -82 at .45, rises to -74 at .55
    /// and returns to -80 at .65, giving a small rebound before the hold. The hold runs to 1.15,
    /// and pitch overshoots to 3 at 1.6 before settling at 0 by 1.8. Sy dips twice, at .5 and at
    /// 1.7, once on each change of pitch. Lids stay at -1 from .4 to 1.45, covering the whole hold.
    /// </summary>
    private static ActClip PlTumbleBack() => PlMo(VzOne("play.tumble.back", 2.1,
      VzEv("giggle", 1d), AX.Join(
      AX.Tr(
        VzT(A.Pitch, 0, 0, .1, -14, ActEase.OutCubic, .45, -82, ActEase.InQuad,
          .55, -74,
          .65, -80,
          1.15, -80,
          1.6, 3, ActEase.OutQuad, 1.8, 0, 2.1, 0),
        VzT(A.Up, 0, 0, .1, .1, ActEase.OutQuad, .45, .09, ActEase.InQuad,
          1.2, .09, 1.45, .2, ActEase.OutQuad,
          1.65, 0, ActEase.InQuad, 2.1, 0),
        VzT(A.Sy, 0, 0, .46, .03, .5, -.1, .64, 0, 1.6, 0, 1.7, -.07, 1.85, 0, 2.1, 0),
        VzT(A.Roll, 0, 0, .65, 0, .8, 14, 1, -14, 1.15, 0, 2.1, 0),
        VzT(A.TailWag, 0, 0, .5, 2, 1.7, 2, 2.1, 0),
        VzT(A.TailRate, 0, 0, .5, 6, 1.7, 6, 2.1, 0),
        VzT(A.Smile, 0, .9, .2, 1.4, 1.8, 1.4, 2.1, 1.2),
        VzT(A.Lids, 0, .8, .2, .8, .4, -1, ActEase.InQuad,
          1.45, -1, 1.65, .15, 2.1, .1),
        VzT(A.Closed, 0, -1, 2.1, -1),
        VzT(A.Open, 0, .4, .15, .5, VzW(.4, .18, 6, .65, .3),
          1.55, .3, 1.8, .1, 2.1, 0),
        VzT(A.Wide, 0, 0, .3, .4, 1.5, .3, 2.1, 0),
        VzT(A.Tongue, 0, 0, .5, .25, 1.5, .2, 2.1, 0),
        VzT(A.BrowUp, 0, .9, .25, .4, 1.6, .4, 2.1, 0),
        VzP(A.Blush, 0, 0, .6, .5, 1.6, .5, 2.1, 0)),
      PlPaws(2.1, .1, 1.1, 1d, .25, .15, .1)
    )), O(0, 0, .45, -.3, ActEase.OutQuad, 1.2, -.3, 1.7, 0, 2.1, 0), null);
    // Tumble with a twist: a full Yaw 360, then a step back to 0.
    private static ActClip PlTumbleSpin() => VzOne("play.tumble.spin", 1.8,
      VzEv("giggle", 0.8), AX.Join(
      AX.Tr(
        VzT(A.Yaw, 0, 0, .1, -20, ActEase.OutQuad, .7, 360, ActEase.InOutQuad, .72, 0, ActEase.Step, 1.8, 0),
        VzT(A.Up, 0, 0, .1, .06, .3, .16, ActEase.OutQuad,
          .7, 0, ActEase.InQuad, 1.8, 0),
        VzT(A.Roll, 0, 0, .2, 14, .6, 10, .72, 0, 1.8, 0),
        VzT(A.Crouch, 0, 0, .68, 0, .78, .22, 1.1, .15, 1.5, 0, 1.8, 0),
        VzT(A.Pitch, 0, 0, .3, -6, .7, 0,
          VzW(.85, .16, 5, 6d, -6d), 1.7, 0, 1.8, 0),
        VzT(A.HeadRoll, 0, 0, .78, 0, VzW(.8, .2, 5, .25, -.25), 1.8, 0),
        VzT(A.Smile, 0, 1.2, 1.8, 1.1),
        VzT(A.Lids, 0, .2, .1, -1, .72, -1, .85, -.3, 1.5, -.2, 1.8, 0),
        VzT(A.Closed, 0, -1, 1.8, -1),
        VzT(A.Tongue, 0, 0, .75, .3, 1.5, .3, 1.8, 0),
        VzT(A.Skew, 0, 0, .75, .35, 1.5, .35, 1.8, 0),
        VzT(A.Open, 0, .2, .72, .2, 1.5, .15, 1.8, 0),
        VzT(A.TailWag, 0, 0, .75, 2, 1.6, 2, 1.8, 0),
        VzT(A.TailRate, 0, 0, .75, 6, 1.6, 6, 1.8, 0))
    ));
    /// <summary>
    /// Up has two peaks of .2, at .3 and 1.3, and each lands on 0 with InQuad at .55 and 1.5. The
    /// Sy dips of -.08 at .6 and -.06 at 1.55 fall just after those landings, so moving a landing
    /// time without its Sy key would split them apart. Crouch reaches .42 at .6 and holds near .4
    /// until 1.0, which covers the gap between hops. Pitch swings from -24 to +4 at 1.25, then
    /// reaches 0 at 1.45.
    /// </summary>
    private static ActClip PlTumbleBounce() => PlMo(VzOne("play.tumble.bounce", 1.7,
      VzEv("giggle", 0.75), AX.Join(
      AX.Tr(
        VzT(A.Up, 0, 0, .08, 0,
          .3, .2, ActEase.OutQuad, .55, 0, ActEase.InQuad,
          1.1, 0, 1.3, .2, ActEase.OutQuad, 1.5, 0, ActEase.InQuad, 1.7, 0),
        VzT(A.Crouch, 0, 0, .5, 0, .6, .42, 1d, .4, 1.25, 0, 1.7, 0),
        VzT(A.Pitch, 0, 0,
          .1, -10, .45, -24, .6, -20, 1, -18,
          1.25, 4,
          1.45, 0, 1.7, 0),
        VzT(A.Sy, 0, 0, .55, 0, .6, -.08, .75, 0, 1.45, 0,
          1.55, -.06, 1.65, 0, 1.7, 0),
        VzT(A.TailWag, 0, 0, .5, 2, 1.4, 2, 1.7, 0),
        VzT(A.TailRate, 0, 0, .5, 6, 1.4, 6, 1.7, 0),
        VzT(A.Smile, 0, .9, .25, 1.4, 1.5, 1.4, 1.7, 1.2),
        VzT(A.Lids, 0, .7, .2, .7, .45, -1, ActEase.InQuad,
          1.1, -1, 1.3, .15, 1.7, .1),
        VzT(A.Closed, 0, -1, 1.7, -1),
        VzT(A.Open, 0, .4, .2, .5, VzW(.7, .18, 4, .6, .3),
          1.35, .25, 1.7, 0),
        VzT(A.Wide, 0, 0, .4, .35, 1.3, .3, 1.7, 0),
        VzT(A.BrowUp, 0, .8, .3, .4, 1.5, .4, 1.7, 0)),
      PlPaws(1.7, .1, 1d, .9, .2, .3, .1)
    )), O(0, 0, .08, 0, .35, -.4, ActEase.OutQuad, .7, -.4, 1.4, 0, 1.7, 0), null);
    // ===== play.groom =====
    // Lick: crouch and a chest dip, the head lowering toward the paws, the neck
    // held, tongue strokes in the crouch window.
    private static ActClip PlGroomLick() => VzOne("play.groom.lick", CF_SWING_T,
      VzEv("lick", 1d), AX.Join(AX.Tr(
      VzT(A.Crouch, 0, 0, .45, .3, 2.1, .3, 2.5, 0, CF_SWING_T, 0),
      VzT(A.Pitch, 0, 0, .45, 8, 2.1, 6, 2.45, 0, CF_SWING_T, 0),
      VzT(A.HeadPitch, 0, 0, .5, .15, 1.9, .12, 2.05, -.04, 2.35, 0, CF_SWING_T, 0),
      VzT(A.HeadYaw, 0, 0, 1.9, 0, 2.05, .5, 2.2, -.5, 2.35, 0, CF_SWING_T, 0),
      VzT(A.NK, 0, 0, .6, 1, 1.9, 1, 2.1, 0, CF_SWING_T, 0),
      VzT(A.NH, 0, 0, .6, .85, 1.9, .85, 2.1, 0, CF_SWING_T, 0),
      VzT(A.NY, 0, .06, VzW(.9, .15, 7, .03, .09), 2.1, .06, CF_SWING_T, 0),
      VzT(A.EarL, 0, 0, 2d, .4, 2.1, 0, CF_SWING_T, 0),
      VzT(A.TailWag, 0, 0, .5, .8, 2d, .8, 2.5, 0, CF_SWING_T, 0),
      VzT(A.TailRate, 0, 0, .5, 3, 2d, 3, 2.5, 0, CF_SWING_T, 0),
      VzT(A.Smile, 0, 1, .4, 1.1, 2.2, 1.1, CF_SWING_T, 1),
      VzT(A.Lids, 0, 0, .4, -.3, 2.2, -.25, CF_SWING_T, 0),
      VzT(A.Closed, 0, .6, CF_SWING_T, .6),
      // three tongue strokes in the crouch window
      VzT(A.Tongue, 0, 0,
        .9, 0, 1, .8, 1.15, .15, 1.3, .8, 1.45, .15, 1.6, .8, 1.75, .15, 2, 0, CF_SWING_T, 0),
      VzT(A.Open, 0, 0, .95, .12, 1.9, .1, 2.1, 0, CF_SWING_T, 0))));
    // Scratch: the crouch anchors the plant and the neck carries the motion.
    private static ActClip PlGroomScratch() => VzOne("play.groom.scratch", 2.4,
      VzEv("scratch", 0.6), AX.Join(AX.Tr(
      VzT(A.NK, 0, 0, .4, 1, 1.9, 1, 2.1, 0, 2.4, 0),
      VzT(A.NH, 0, 0, .4, 1, 1.9, 1, 2.1, 0, 2.4, 0),
      VzT(A.NY, 0, .1, 2.1, .1, 2.4, 0),
      VzT(A.NX, 0, 0, .5, 0, VzW(.6, .07, 12, .05, -.05), 1.9, 0, 2.4, 0), // tiny pitch flick on the scratch shake
      VzT(A.HeadRoll, 0, 0, .5, .25, 1.8, .25, 2.1, 0, 2.4, 0),
      VzT(A.Lean, 0, 0, .5, -.06, 1.9, -.06, 2.2, 0, 2.4, 0),
      VzT(A.Crouch, 0, 0, .4, .12, 2d, .12, 2.3, 0, 2.4, 0),
      VzT(A.TailWag, 0, 0, .5, 1, 2d, 1, 2.4, 0),
      VzT(A.TailRate, 0, 0, .5, 3, 2d, 3, 2.4, 0),
      VzT(A.Smile, 0, 1, .5, 1.2, 1.8, 1.2, 2.4, 1),
      VzT(A.Lids, 0, 0, .5, -.5, 1.8, -.5, 2.1, 0, 2.4, 0),
      VzT(A.Closed, 0, .8, 2.4, .8),
      VzT(A.Tongue, 0, 0, 1, .15, 1.8, .15, 2.1, 0, 2.4, 0))));
    /// <summary>
    /// Not wrapped in PlMo and has no O(...) argument. Roll begins with a VzW entry at .1 and is
    /// back at 0 by .7, before the look starts. HeadYaw then holds .55 from .95 to 1.3, crosses to
    /// -.55 at 1.6 and returns to 0 at 1.95. EarPerk, Lids, Pupil, Shine and BrowUp all rise by .8
    /// and drop to 0 at 2.2. Smile is the exception and ends at 1, not 0.
    /// </summary>
    private static ActClip PlGroomLook() => VzOne("play.groom.look", 2.2,
      VzEv("shake", 0.1), AX.Join(
      AX.Tr(
        VzT(A.Roll, 0, 0, VzW(.1, .07, 8, 6d, -6d), .7, 0, 2.2, 0),
        VzT(A.HeadYaw, 0, 0, .7, 0, .95, .55, 1.3, .55, 1.6, -.55, 1.95, 0, 2.2, 0),
        VzT(A.EarPerk, 0, 0, .8, .7, 1.9, .5, 2.2, 0),
        VzT(A.ChestUp, 0, 0, .9, .1, 1.8, .1, 2.1, 0, 2.2, 0),
        VzT(A.TailWag, 0, 0, .8, 1.5, 1.9, 1.5, 2.2, 0),
        VzT(A.TailRate, 0, 0, .8, 4, 1.9, 4, 2.2, 0),
        VzT(A.Smile, 0, 1, .7, 1.2, 2.2, 1),
        VzT(A.Lids, 0, 0, .8, .25, 1.9, .2, 2.2, 0),
        VzT(A.Pupil, 0, 0, .8, .3, 1.9, .25, 2.2, 0),
        VzT(A.Shine, 0, 0, .8, .6, 1.9, .5, 2.2, 0),
        VzT(A.BrowUp, 0, 0, .8, .4, 1.9, .35, 2.2, 0))));
    // Running + tagged — run.dash / run.chase loops, tagged.hop / tagged.spin.
    private static ActClip PlRunDash() => VzLoop("play.run.dash", 1.6,
      VzT(A.Pitch, 0, 12, .4, 14, .8, 12, 1.2, 14, 1.6, 12),
      VzT(A.Lean, 0, .12, 1.6, .12),
      VzT(A.EarDroop, 0, .5, 1.6, .5),
      VzT(A.Up, 0, 0, .2, 0.03, .4, 0, .6, 0.03, .8, 0, 1, 0.03, 1.2, 0, 1.4, 0.03, 1.6, 0),
      VzT(A.TailWag, 0, 2, 1.6, 2),
      VzT(A.TailRate, 0, 8, 1.6, 8),
      VzT(A.HeadYaw, 0, 0, .5, 0, .75, -.55, 1, -.55, 1.25, 0, 1.6, 0),
      VzT(A.HeadPitch, 0, -.05, 1.6, -.05),
      VzT(A.Smile, 0, 1.4, 1.6, 1.4),
      VzT(A.Open, 0, .28, 1.6, .28),
      VzT(A.Tongue, 0, .55, 1.6, .55),
      VzT(A.Lids, 0, .15, 1.6, .15),
      VzT(A.Shine, 0, .5, 1.6, .5),
      VzT(A.BrowUp, 0, .3, 1.6, .3),
      VzP(A.Blush, 0, .3, 1.6, .3));
    /// <summary>
    /// A loop, so every track starts and ends on the same value, and the seam at 1.2 has no jump.
    /// For example, Pitch goes 16, 18, 16 and Roll goes 0, 3, 0, -3, 0. Up peaks at .025 at .15,
    /// .45, .75 and 1.05, a period of .3, giving four bumps in the 1.2 s loop. The dash loop also
    /// has four bumps, but over 1.6 s. Changing the length means re-spacing these keys.
    /// </summary>
    private static ActClip PlRunChase() => VzLoop("play.run.chase", 1.2,
      VzT(A.Pitch, 0, 16, .6, 18, 1.2, 16),
      VzT(A.Lean, 0, .16, 1.2, .16),
      VzT(A.EarPerk, 0, .7, 1.2, .7),
      VzT(A.Up, 0, 0, .15, 0.025, .3, 0, .45, 0.025, .6, 0, .75, 0.025, .9, 0, 1.05, 0.025, 1.2, 0),
      VzT(A.TailWag, 0, 1, 1.2, 1),
      VzT(A.TailRate, 0, 5, 1.2, 5),
      VzT(A.Roll, 0, 0, .3, 3, .6, 0, .9, -3, 1.2, 0),  // gallop roll
      VzT(A.Smile, 0, 1.2, 1.2, 1.2),
      VzT(A.Open, 0, .25, 1.2, .25),
      VzT(A.Tongue, 0, .45, 1.2, .45),
      VzT(A.Pupil, 0, .4, 1.2, .4),
      VzT(A.BrowKnit, 0, .15, 1.2, .15),
      VzT(A.Lower, 0, .3, 1.2, .3),
      VzT(A.Shine, 0, .4, 1.2, .4));
    /// <summary>
    /// Up rises to .04 at .08, peaks at .26 at .22 with OutQuad, lands at .45 with InQuad, and
    /// rebounds to .03 at .5. At the first three Sy keys, .06, .2 and .44, Sx takes the opposite
    /// sign: -.08 against .05, .1 against -.04 and -.1 against .07. That pairs each change in one
    /// with a counter-change in the other. Lids stay at -1 from .5 to 1.0 and are back to 0 at 1.2.
    /// The first PlPaws argument, 1.2, matches the clip length.
    /// </summary>
    private static ActClip PlTaggedHop() => VzOne("play.tagged.hop", 1.2,
      VzEv("giggle", 0.3), AX.Join(
      AX.Tr(
        VzT(A.Up, 0, 0, .08, .04, .22, .26, ActEase.OutQuad, .45, 0, ActEase.InQuad,
          .5, .03, .6, 0, 1.2, 0),
        VzT(A.Sy, 0, 0, .06, -.08, .2, .1, .44, -.1, .55, .02, .7, 0, 1.2, 0),
        VzT(A.Sx, 0, 0, .06, .05, .2, -.04, .44, .07, .55, 0, 1.2, 0),
        VzT(A.Pitch, 0, 0, .1, -8, .5, 10, .9, 0, 1.2, 0),
        VzT(A.HeadPitch, 0, 0, .1, -.12, .5, .05, 1.2, 0),
        VzT(A.TailWag, 0, 0, .1, 2.5, 1, 2, 1.2, 0),
        VzT(A.TailRate, 0, 0, .1, 7, 1, 7, 1.2, 0),
        VzT(A.Smile, 0, 1.3, 1.2, 1.3),
        VzT(A.Lids, 0, .8, .2, .8, .5, -1, ActEase.InQuad, 1, -1, 1.1, .1, 1.2, 0),
        VzT(A.Closed, 0, -1, 1.2, -1),
        VzT(A.Open, 0, .55, .3, .6, VzW(.45, .11, 6, .35, .55),
          1.1, .2, 1.2, 0),
        VzT(A.Wide, 0, .3, 1, .3, 1.2, 0),
        VzT(A.BrowUp, 0, .9, .3, .5, 1.2, .1),
        VzP(A.Blush, 0, 0, .5, .5, 1, .45, 1.2, 0)),
      PlPaws(1.2, .12, .7, 1d, .1, .3, .1)
    ));
    /// <summary>
    /// Yaw turns to -150 by .25 with OutQuad, holds until .85, then returns to 0 at 1.2 with
    /// InOutQuad. This goes back through the same angles, unlike the 360 turn and step in the
    /// tumble spin. The hop peaks at .25, together with the turn, and lands at .5. The Sy keys at
    /// .08, .24 and .5 (-.07, .08, -.08) sit just before takeoff, near the peak and on landing.
    /// Lids hold -1 from .5 to 1.1.
    /// </summary>
    private static ActClip PlTaggedSpin() => VzOne("play.tagged.spin", 1.4,
      VzEv("giggle", 0.5), AX.Join(
      AX.Tr(
        VzT(A.Yaw, 0, 0, .25, -150, ActEase.OutQuad, .85, -150, 1.2, 0, ActEase.InOutQuad, 1.4, 0),
        VzT(A.Up, 0, 0, .1, .04, .25, .2, ActEase.OutQuad, .5, 0, ActEase.InQuad, 1.4, 0),
        VzT(A.Sy, 0, 0, .08, -.07, .24, .08, .5, -.08, .62, 0, 1.4, 0),
        VzT(A.Roll, 0, 0, .25, 8, .6, 0, 1.4, 0),
        VzT(A.TailWag, 0, 0, .1, 2.5, 1.2, 2, 1.4, 0),
        VzT(A.TailRate, 0, 0, .1, 7, 1.2, 7, 1.4, 0),
        VzT(A.Smile, 0, 1.3, 1.4, 1.3),
        VzT(A.Lids, 0, .7, .25, .7, .5, -1, ActEase.InQuad, 1.1, -1, 1.3, .1, 1.4, 0),
        VzT(A.Closed, 0, -1, 1.4, -1),
        VzT(A.Open, 0, .5, .3, .6, VzW(.5, .12, 5, .35, .55),
          1.2, .2, 1.4, 0),
        VzT(A.Wide, 0, .3, 1.1, .3, 1.4, 0),
        VzT(A.BrowUp, 0, .8, .3, .4, 1.4, .1),
        VzP(A.Blush, 0, 0, .5, .5, 1.1, .45, 1.4, 0)))
    );

    // ===== play.part =====
    private static ActClip PlPartNuzzle() => PlMo(VzOne("play.part.nuzzle", 2.2,
      VzEv("nuzzle", 1d), AX.Join(
      AX.Tr(
        VzT(A.Pitch, 0, 0, .6, 8, 1.65, 6, 2d, 0, 2.2, 0),
        VzT(A.Lean, 0, 0, .6, .1, 1.65, .08, 2d, 0, 2.2, 0),
        VzT(A.HeadRoll, 0, 0, .8, .2, 1, -.15, 1.2, .2, 1.4, -.15, 1.6, .12, 2d, 0, 2.2, 0),
        VzT(A.EarDroop, 0, 0, .8, .2, 1.7, .2, 2.2, 0),
        VzT(A.TailWag, 0, 0, .6, 1.6, 1.8, 1.6, 2.2, 0),
        VzT(A.TailRate, 0, 0, .6, 3, 1.8, 3, 2.2, 0),
        VzT(A.Lids, 0, 0, .6, -1, 1.6, -1, 1.95, 0, 2.2, 0),
        VzT(A.Closed, 0, 1, 2.2, 1),
        VzT(A.Smile, 0, 1.1, .7, 1.4, 1.6, 1.4, 2.2, 1.1),
        VzT(A.Cat, 0, 0, .7, .5, 1.6, .5, 2d, 0, 2.2, 0),
        VzP(A.Blush, 0, 0, .7, .8, 1.7, .8, 2.2, 0))
    )), O(0, 0, .6, .2, ActEase.OutQuad, 1.65, .2, 2.1, 0, 2.2, 0), null);
    /// <summary>
    /// A single hop, with Up at .16 at .3, landing at .5 with InQuad. NK ramps to 1 by .5, holds
    /// until 1.3 and reaches 0 at 1.45. NY, NZ and NX hold their values until that same 1.45 and
    /// reach 0 at 1.6, so moving the NK release should move them too. Wink holds .9 from 1.0 to
    /// 1.2. PlGrin(1.6, .22) stands in the slot PlPaws takes elsewhere, with its first argument
    /// equal to the length.
    /// </summary>
    private static ActClip PlPartBounce() => PlMo(VzOne("play.part.bounce", 1.6,
      VzEv("wave", 0.6), AX.Join(
      AX.Tr(
        VzT(A.Up, 0, 0, .15, 0, .3, .16, ActEase.OutQuad, .5, 0, ActEase.InQuad, 1.6, 0),
        VzT(A.Roll, 0, 0, .3, 6, .5, 0, 1.6, 0),
        VzT(A.TailWag, 0, 0, .2, 2, 1.3, 2, 1.6, 0),
        VzT(A.TailRate, 0, 0, .2, 6, 1.3, 6, 1.6, 0),
        VzT(A.EarPerk, 0, 0, .2, .6, 1.3, .5, 1.6, 0),
        VzT(A.NK, 0, 0, .5, 1, 1.3, 1, 1.45, 0, 1.6, 0),
        VzT(A.NY, 0, .3, 1.45, .3, 1.6, 0),
        VzT(A.NZ, 0, .1, 1.45, .1, 1.6, 0),
        VzT(A.NX, 0, .1, .5, .1, VzW(.6, .18, 4, .22, .02), 1.45, .1, 1.6, 0),
        VzT(A.Wink, 0, 0, .9, 0, 1, .9, 1.2, .9, 1.3, 0, 1.6, 0)),
      PlGrin(1.6, .22)
    )), O(0, 0, .15, 0, .45, -.2, ActEase.OutQuad, 1.1, -.2, 1.6, 0), null);
    /// <summary>
    /// The second hop repeats the first one .5 s later. Up peaks at .3 and .8 and lands at .5 and
    /// 1.0. Sy follows with -.05, .06, -.06 and 0 at .15, .3, .48 and .6, then at .65, .8, .98 and
    /// 1.1. Lids stay at -1 from 0 to 1.5 and open to 0 by 1.7. Smile, Wide and BrowUp are constant
    /// for the whole 1.8 s. Blush rises to .6 by .4 and falls to 0 at the end.
    /// </summary>
    private static ActClip PlPartCheer() => VzOne("play.part.cheer", 1.8,
      VzEv("cheer", 0.35), AX.Join(
      AX.Tr(
        // two hops
        VzT(A.Up, 0, 0, .15, 0, .3, .2, ActEase.OutQuad, .5, 0, ActEase.InQuad,
          .62, 0, .8, .2, ActEase.OutQuad, 1, 0, ActEase.InQuad, 1.8, 0),
        VzT(A.Sy, 0, 0, .15, -.05, .3, .06, .48, -.06, .6, 0,
          .65, -.05, .8, .06, .98, -.06, 1.1, 0, 1.8, 0),
        VzT(A.TailWag, 0, 0, .2, 2.5, 1.5, 2.5, 1.8, 0),
        VzT(A.TailRate, 0, 0, .2, 7, 1.5, 7, 1.8, 0),
        VzT(A.EarPerk, 0, 0, .2, .8, 1.5, .6, 1.8, 0),
        VzT(A.Smile, 0, 1.55, 1.8, 1.55),
        VzT(A.Wide, 0, .25, 1.8, .25),
        VzT(A.Lids, 0, -1, 1.5, -1, 1.7, 0, 1.8, 0),
        VzT(A.Closed, 0, -1, 1.8, -1),
        VzT(A.BrowUp, 0, .35, 1.8, .35),
        VzP(A.Blush, 0, 0, .4, .6, 1.5, .55, 1.8, 0)),
      PlPaws(1.8, .3, 1.2, 1d, .1, .5, .05)
    ));

    // ===== play.no =====
    private static ActClip PlNoTurn() => VzOne("play.no.turn", 1.8,
      VzEv("no", 0.3), AX.Join(
      AX.Tr(
        VzT(A.Yaw, 0, 0, .35, -70, ActEase.OutQuad, 1.15, -70, 1.65, 0, ActEase.InOutQuad, 1.8, 0),
        VzT(A.HeadYaw, 0, 0, .35, -.3, 1.15, -.3, 1.6, 0, 1.8, 0),
        VzT(A.EarDroop, 0, 0, .4, .35, 1.2, .3, 1.8, 0),
        VzT(A.Smile, 0, .6, 1.8, .55),
        VzT(A.Lids, 0, -.3, 1.8, -.3),
        VzT(A.BrowUp, 0, 0, .4, -.1, 1.8, -.1),
        VzT(A.Skew, 0, .2, 1.8, .2))
    ));
    /// <summary>
    /// Unlike the turn refusal, which rotates Yaw to -70, this clip moves only HeadYaw. It does so
    /// through a VzW entry starting at .1 and is back at 0 by 1.0, leaving 0.4 s of rest. It is
    /// wrapped in PlMo with an O(...) argument that holds -.1 from .2 to .9 and returns to 0 at
    /// 1.4, and it passes null as the other wrapped clips do. Smile, Lids, Cat and Tongue hold
    /// fixed values for the full 1.4 s.
    /// </summary>
    private static ActClip PlNoShake() => PlMo(VzOne("play.no.shake", 1.4,
      VzEv("no", 0.2), AX.Join(
      AX.Tr(
        VzT(A.HeadYaw, 0, 0, VzW(.1, .14, 6, .5, -.5), 1, 0, 1.4, 0),
        VzT(A.EarDroop, 0, 0, .3, .3, 1, .25, 1.4, 0),
        VzT(A.Smile, 0, .7, 1.4, .7),
        VzT(A.Lids, 0, -.2, 1.4, -.2),
        VzT(A.Cat, 0, .2, 1.4, .2),
        VzT(A.Tongue, 0, .2, 1.4, .2))
    )), O(0, 0, .2, -.1, .9, -.1, 1.4, 0), null);
  }
}
