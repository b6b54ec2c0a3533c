/*
 * Builds a fixed, string-keyed library of Choreo variant arrays and answers lookups into it. A
 * static constructor fills one ordinal dictionary a single time. It stores every name in Clips
 * under a "*." key as a shared fallback, then hands Put to Signature.Register. Authored resolves a
 * family and clip pair by preferring a "family.clip" entry and otherwise using the shared one.
 * Looks turns the stored variant count into a count of look indices, and Get maps a look index to
 * a stored variant plus a flavour number, reusing variant 0 with flavours 4 to 6 past the stored
 * ones.
 */
using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Core;

namespace Buddies.Arena.Kit;

/// <summary>
/// Static, with _lib as its only state. _lib is written only through Put, which is private, so
/// outside code can add entries only where Put is handed over, as in the Signature.Register call.
/// Every public member only reads it.
/// </summary>
public static class ChoreoLib {
  /// <summary>
  /// Clip names. Authored builds keys by joining a family and one of these with a dot, so each must
  /// match the suffix of a key string in the static constructor exactly. Those keys are written
  /// there as literals, not built from these constants, so renaming a constant without its literal
  /// breaks lookup. Variant names such as "strike-melee.uppercut" go only to C.Clip and are never
  /// dictionary keys.
  /// </summary>
  public const string Stance = "stance", StrikeMelee = "strike-melee", StrikeBody = "strike-body",
    StrikeRanged = "strike-ranged", HeavyMelee = "heavy-melee", HeavyArea = "heavy-area", Stream = "stream",
    Cast = "cast", Ultimate = "ultimate", Guard = "guard", Catalyst = "catalyst", HurtLight = "hurt-light",
    HurtHeavy = "hurt-heavy", Dodge = "dodge", Ko = "ko", Win = "win", Lose = "lose", Intro = "intro", Recover = "recover";

  /// <summary>
  /// All nineteen clip names in declaration order. The static constructor stores a "*." entry for
  /// each of them, so Authored finds an entry for every name here whatever family string is passed,
  /// and a loop over this array can call Looks or Get without Authored throwing.
  /// </summary>
  public static readonly string[] Clips = { Stance, StrikeMelee, StrikeBody, StrikeRanged, HeavyMelee, HeavyArea,
    Stream, Cast, Ultimate, Guard, Catalyst, HurtLight, HurtHeavy, Dodge, Ko, Win, Lose, Intro, Recover };

  /// <summary>
  /// Maps "family.clip" keys, or "*.clip" for the shared fallback, to the variant array for that
  /// pair. Ordinal comparison is case-sensitive, so "*.Stance" would not match "*.stance". Index 0
  /// of each array is the variant Get returns for every flavoured look.
  /// </summary>
  static readonly Dictionary<string, Choreo[]> _lib =
    new Dictionary<string, Choreo[]>(StringComparer.Ordinal);

  /// <summary>
  /// Ko and lose are the clips that get no extra flavoured looks from Looks. The check is exact
  /// ordinal equality through ==, so a null or a dotted variant name such as "ko.x" returns false.
  /// </summary>
  public static bool Holds(string clip) => clip == Ko || clip == Lose;
  /// <summary>
  /// Stance, guard and win are the clips that get no extra flavoured looks from Looks. These are
  /// the same three entries the static constructor builds with C.Loop and Arms; every other entry
  /// goes through C.Clip. Null or unknown names return false.
  /// </summary>
  public static bool Loops(string clip) => clip == Stance || clip == Guard || clip == Win;

  /// <summary>
  /// Count of look indices for a family and clip: the stored variant count, plus three for clips
  /// that neither loop nor hold. The three extra indices line up with flavours 4, 5 and 6, which
  /// Get hands out past the stored variants. Example: shared strike-melee stores four variants, so
  /// Looks gives 7 and indices 0 to 6 each give a distinct result; stance stores one and gives 1. A
  /// family entry changes the count, because Authored prefers it. Unknown clips throw
  /// ArgumentException through Authored.
  /// </summary>
  public static int Looks(string family, string clip) {
    int authored = Authored(family, clip).Length;
    return Loops(clip) || Holds(clip) ? authored : authored + 3;
  }

  /// <summary>
  /// Resolves a look index to a stored Choreo and sets flavour. An index inside the array returns
  /// that variant with flavour 0, and a negative index is clamped to variant 0. An index at or past
  /// the end returns variant 0 with flavour 4 plus the overshoot, capped at 6. Trace for
  /// strike-melee with four variants: look 2 gives the backfist variant with flavour 0, look 4
  /// gives variant 0 with flavour 4, and both look 6 and look 9 give flavour 6. Only Looks applies
  /// Loops and Holds, so looping clips also get a flavour here when the index runs past the end.
  /// </summary>
  public static Choreo Get(string family, string clip, int look, out int flavour) {
    var authored = Authored(family, clip);
    flavour = 0;
    if (look < authored.Length) return authored[Math.Max(0, look)];
    flavour = 4 + Math.Min(2, look - authored.Length);
    return authored[0];
  }

  /// <summary>
  /// Tries the family-specific key first, then the shared "*." key. A family entry therefore
  /// replaces the shared variants outright; the two are never merged. A null family concatenates as
  /// an empty string, giving a key like ".stance" that then falls back to "*.stance". If neither
  /// key exists, it throws ArgumentException naming the family.clip pair.
  /// </summary>
  static Choreo[] Authored(string family, string clip) {
    if (_lib.TryGetValue(family + "." + clip, out var own)) return own;
    if (_lib.TryGetValue("*." + clip, out var shared)) return shared;
    throw new ArgumentException("no clip " + family + "." + clip);
  }

  /// <summary>
  /// Stores or overwrites the variant array for a key. The dictionary indexer replaces an existing
  /// entry instead of throwing on a duplicate, so the last Put for a key wins. Argument order sets
  /// the look index of each variant in Get. Get reads index 0 without a length check, and each Put
  /// call in the static constructor passes at least one variant.
  /// </summary>
  static void Put(string key, params Choreo[] variants) => _lib[key] = variants;

  /// <summary>
  /// Builds eight single-key tracks, each with one C.K at 0 using Ease.InOutQuad. The parameters
  /// map in order to NFwd, NUp, NSide, NK, FFwd, FUp, FSide and FK, so swapping two arguments
  /// silently moves a value onto another channel. Only the three C.Loop entries call it.
  /// </summary>
  static Track[] Arms(float nf, float nu, float ns, float nk, float ff, float fu, float fs, float fk) =>
    C.Tr(C.T(Ch.NFwd, C.K(0, nf, Ease.InOutQuad)), C.T(Ch.NUp, C.K(0, nu, Ease.InOutQuad)),
      C.T(Ch.NSide, C.K(0, ns, Ease.InOutQuad)), C.T(Ch.NK, C.K(0, nk, Ease.InOutQuad)),
      C.T(Ch.FFwd, C.K(0, ff, Ease.InOutQuad)), C.T(Ch.FUp, C.K(0, fu, Ease.InOutQuad)),
      C.T(Ch.FSide, C.K(0, fs, Ease.InOutQuad)), C.T(Ch.FK, C.K(0, fk, Ease.InOutQuad)));

  /// <summary>
  /// Flattens several track arrays into one, keeping their order and any repeated channels; with no
  /// parts it returns an empty array. The loop entries use it to append the Arms tracks after their
  /// own C.Tr list before passing the result to C.Loop.
  /// </summary>
  static Track[] Join(params Track[][] parts) {
    var list = new List<Track>();
    foreach (var part in parts) list.AddRange(part);
    return list.ToArray();
  }

  /// <summary>
  /// Runs once, before the first use of any static member other than the constants, which are
  /// inlined; so _lib is full before Looks, Get or Clips is first reached. Each Put below writes
  /// the "*." key for one name in Clips, nineteen in all, and Signature.Register runs last.
  /// </summary>
  static ChoreoLib() {
    // Shared stance: one looping variant with second argument 2.4f, made from its own track list
    // followed by the Arms tracks. It has no C.Ev events. In each multi-key track, the key at 0
    // and the key at 1 carry the same value (Sy 0, Up 0, Side -.03, Pitch 4). Up peaks twice, at
    // .25 and .75, while Sy, Side and Pitch turn once, at .5. Because Loops(Stance) is true, Looks
    // gives 1.
    Put("*.stance", C.Loop(Stance, 2.4f, Join(
      C.Tr(C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.5f, .022f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.25f, .012f, Ease.InOutQuad), C.K(.5f, 0, Ease.InOutQuad),
          C.K(.75f, .012f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Side, C.K(0, -.03f, Ease.InOutQuad), C.K(.5f, .03f, Ease.InOutQuad), C.K(1, -.03f, Ease.InOutQuad)),
        C.T(Ch.Pitch, C.K(0, 4, Ease.InOutQuad), C.K(.5f, 6, Ease.InOutQuad), C.K(1, 4, Ease.InOutQuad)),
        C.T(Ch.Crouch, C.K(0, .08f, Ease.InOutQuad)), C.T(Ch.Brow, C.K(0, .32f, Ease.InOutQuad)),
        C.T(Ch.EarPerk, C.K(0, .3f, Ease.InOutQuad)), C.T(Ch.Tail, C.K(0, .3f, Ease.InOutQuad))),
      Arms(.14f, .16f, .02f, .55f, .1f, .12f, .02f, .45f))));

    // Shared strike-melee has four variants. Look 0 is the StrikeMelee clip, 1 is
    // "strike-melee.uppercut", 2 is "strike-melee.backfist" and 3 is "strike-melee.onetwo"; looks
    // 4 to 6 reuse the first with flavours. Each variant's C.Ev list runs "charge" at .05, then
    // "whoosh", then "impact", then an argument-less "end". Impact sits at .42, .44, .44 and .46
    // across the four. The backfist Yaw track climbs from 0 to 360 and holds 360 through its last
    // key.
    Put("*.strike-melee", C.Clip(StrikeMelee, .62f,
        C.Tr(C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.28f, .28f, Ease.InOutQuad), C.K(.42f, .05f, Ease.OutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.28f, -12, Ease.InOutQuad), C.K(.4f, 22, Ease.OutCubic),
            C.K(.52f, 18, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.28f, -.06f, Ease.InOutQuad), C.K(.42f, .96f, Ease.OutCubic),
            C.K(.55f, .9f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.28f, -.12f, Ease.InOutQuad), C.K(.38f, .1f, Ease.InOutQuad),
            C.K(.44f, -.08f, Ease.OutQuad), C.K(.6f, 0, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sx, C.K(0, 0, Ease.InOutQuad), C.K(.28f, .08f, Ease.InOutQuad), C.K(.38f, -.06f, Ease.InOutQuad),
            C.K(.44f, .1f, Ease.InOutQuad), C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.Sf, C.K(0, 0, Ease.InOutQuad), C.K(.34f, 0, Ease.InOutQuad), C.K(.4f, .18f, Ease.InOutQuad),
            C.K(.46f, -.06f, Ease.InOutQuad), C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.28f, -.25f, Ease.InOutQuad), C.K(.42f, .62f, Ease.OutCubic),
            C.K(.55f, .55f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.28f, .1f, Ease.InOutQuad), C.K(.42f, .18f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 1, Ease.InOutQuad), C.K(.8f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FFwd, C.K(0, 0, Ease.InOutQuad), C.K(.28f, .12f, Ease.InOutQuad),
            C.K(.42f, -.12f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, .5f, Ease.InOutQuad), C.K(.8f, .5f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .7f, Ease.InOutQuad), C.K(.8f, .7f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(0, 0, Ease.InOutQuad), C.K(.34f, 0, Ease.InOutQuad), C.K(.42f, .85f, Ease.InOutQuad),
            C.K(.6f, .2f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .35f, Ease.InOutQuad), C.K(.5f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EarDroop, C.K(0, 0, Ease.InOutQuad), C.K(.28f, .6f, Ease.InOutQuad), C.K(.42f, 0, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EarPerk, C.K(0, 0, Ease.InOutQuad), C.K(.36f, 0, Ease.InOutQuad), C.K(.44f, .8f, Ease.InOutQuad),
            C.K(.8f, .3f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("whoosh", .3f), C.Ev("impact", .42f), C.Ev("end")),
      C.Clip("strike-melee.uppercut", .64f,
        C.Tr(C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .4f, Ease.InOutQuad), C.K(.44f, 0, Ease.OutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.3f, 8, Ease.InOutQuad), C.K(.44f, -6, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .1f, Ease.InOutQuad), C.K(.44f, .94f, Ease.OutCubic),
            C.K(.56f, .88f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.02f, Ease.InOutQuad), C.K(.46f, .16f, Ease.OutQuad),
            C.K(.62f, 0, Ease.InQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.16f, Ease.InOutQuad), C.K(.44f, .14f, Ease.InOutQuad),
            C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .05f, Ease.InOutQuad), C.K(.44f, .45f, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.18f, Ease.InOutQuad), C.K(.44f, .55f, Ease.OutCubic),
            C.K(.6f, .4f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 1, Ease.InOutQuad), C.K(.8f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .7f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.36f, 0, Ease.InOutQuad), C.K(.44f, .9f, Ease.InOutQuad), C.K(.62f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EarPerk, C.K(.4f, 0, Ease.InOutQuad), C.K(.46f, 1, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("whoosh", .32f), C.Ev("impact", .44f), C.Ev("end")),
      C.Clip("strike-melee.backfist", .66f,
        C.Tr(C.T(Ch.Yaw, C.K(0, 0, Ease.InOutQuad), C.K(.22f, -30, Ease.InOutQuad), C.K(.46f, 330, Ease.OutCubic),
            C.K(.6f, 360, Ease.InOutQuad), C.K(1, 360, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.22f, -.04f, Ease.InOutQuad), C.K(.44f, .95f, Ease.OutCubic),
            C.K(.58f, .88f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.22f, .22f, Ease.InOutQuad), C.K(.44f, .05f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.22f, -.1f, Ease.InOutQuad), C.K(.4f, .08f, Ease.InOutQuad),
            C.K(.46f, -.06f, Ease.InOutQuad), C.K(.62f, 0, Ease.InOutQuad)),
          C.T(Ch.NSide, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .3f, Ease.InOutQuad), C.K(.46f, .1f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(.3f, 0, Ease.InOutQuad), C.K(.46f, .5f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 1, Ease.InOutQuad), C.K(.8f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .75f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.38f, 0, Ease.InOutQuad), C.K(.46f, .8f, Ease.InOutQuad), C.K(.6f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("whoosh", .26f), C.Ev("impact", .44f), C.Ev("end")),
      C.Clip("strike-melee.onetwo", .66f,
        C.Tr(C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.22f, -.05f, Ease.InOutQuad),
            C.K(.34f, .92f, Ease.OutCubic), C.K(.4f, .8f, Ease.InOutQuad), C.K(.46f, .97f, Ease.OutCubic),
            C.K(.58f, .9f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.22f, -8, Ease.InOutQuad), C.K(.34f, 16, Ease.InOutQuad),
            C.K(.4f, 10, Ease.InOutQuad), C.K(.46f, 20, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.22f, -.2f, Ease.InOutQuad), C.K(.34f, .6f, Ease.OutCubic),
            C.K(.4f, .1f, Ease.InOutQuad), C.K(.52f, .2f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.15f, 1, Ease.InOutQuad), C.K(.8f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FFwd, C.K(0, 0, Ease.InOutQuad), C.K(.36f, -.1f, Ease.InOutQuad), C.K(.46f, .6f, Ease.OutCubic),
            C.K(.58f, .5f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(.4f, .1f, Ease.InOutQuad), C.K(.46f, .2f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, .5f, Ease.InOutQuad), C.K(.36f, 1, Ease.InOutQuad), C.K(.8f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .7f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.42f, 0, Ease.InOutQuad), C.K(.46f, .8f, Ease.InOutQuad), C.K(.6f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.22f, -.08f, Ease.InOutQuad), C.K(.34f, .06f, Ease.InOutQuad),
            C.K(.46f, .06f, Ease.InOutQuad), C.K(.6f, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("whoosh", .24f), C.Ev("impact", .46f), C.Ev("end")));

    // Shared strike-body has one variant, so Looks gives 4 and looks 1 to 3 return it with
    // flavours 4 to 6. Its events follow the melee pattern, with whoosh at .32 and impact at .45.
    // Pitch, Fwd and Crouch each have a turning key at .45, the same value the impact event
    // carries.
    Put("*.strike-body", C.Clip(StrikeBody, .7f,
      C.Tr(C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .34f, Ease.InOutQuad), C.K(.45f, .12f, Ease.InOutQuad),
          C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -8, Ease.InOutQuad), C.K(.45f, 30, Ease.OutCubic),
          C.K(.6f, 22, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Yaw, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -12, Ease.InOutQuad), C.K(.45f, -28, Ease.OutCubic),
          C.K(.7f, -10, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.1f, Ease.InOutQuad), C.K(.45f, 1, Ease.OutCubic),
          C.K(.6f, .92f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Sf, C.K(0, 0, Ease.InOutQuad), C.K(.36f, 0, Ease.InOutQuad), C.K(.44f, .26f, Ease.InOutQuad),
          C.K(.5f, -.1f, Ease.InOutQuad), C.K(.66f, 0, Ease.InOutQuad)),
        C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.14f, Ease.InOutQuad), C.K(.44f, .04f, Ease.InOutQuad),
          C.K(.5f, -.1f, Ease.InOutQuad), C.K(.66f, 0, Ease.InOutQuad)),
        C.T(Ch.NFwd, C.K(0, -.1f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .8f, Ease.InOutQuad), C.K(.8f, .8f, Ease.InOutQuad),
          C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.FFwd, C.K(0, -.1f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .8f, Ease.InOutQuad), C.K(.8f, .8f, Ease.InOutQuad),
          C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Brow, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .85f, Ease.InOutQuad), C.K(.85f, .85f, Ease.InOutQuad),
          C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Mouth, C.K(.38f, 0, Ease.InOutQuad), C.K(.45f, 1, Ease.InOutQuad), C.K(.62f, .3f, Ease.InOutQuad),
          C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.Squint, C.K(.3f, 0, Ease.InOutQuad), C.K(.45f, .5f, Ease.InOutQuad), C.K(.7f, .2f, Ease.InOutQuad),
          C.K(1, 0, Ease.InOutQuad)),
        C.T(Ch.EarDroop, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .8f, Ease.InOutQuad), C.K(.6f, .3f, Ease.InOutQuad),
          C.K(1, 0, Ease.InOutQuad))),
      C.Ev("charge", .05f), C.Ev("whoosh", .32f), C.Ev("impact", .45f), C.Ev("end")));

    // Shared strike-ranged has three variants: the StrikeRanged clip, "strike-ranged.push" and
    // "strike-ranged.lob". That gives look indices 0 to 2, plus 3 to 5 as flavoured reuses of the
    // first. These clips use a "release" event instead of whoosh and impact, at .46, .46 and .48.
    // The push variant's NSide and FSide tracks each hold a single key at .46.
    Put("*.strike-ranged", C.Clip(StrikeRanged, .62f,
        C.Tr(C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.35f, -.18f, Ease.InOutQuad), C.K(.46f, .55f, Ease.OutCubic),
            C.K(.62f, .45f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .28f, Ease.InOutQuad), C.K(.46f, .22f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.15f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FFwd, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .1f, Ease.InOutQuad), C.K(.46f, -.1f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, .4f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.35f, -.04f, Ease.InOutQuad), C.K(.47f, .12f, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.35f, -8, Ease.InOutQuad), C.K(.47f, 12, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.35f, -.08f, Ease.InOutQuad), C.K(.47f, .06f, Ease.InOutQuad),
            C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.Tremor, C.K(.05f, 0, Ease.InOutQuad), C.K(.3f, .01f, Ease.InOutQuad), C.K(.44f, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, 0, Ease.InOutQuad), C.K(.15f, .6f, Ease.InOutQuad), C.K(.85f, .6f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.38f, 0, Ease.InOutQuad), C.K(.46f, .7f, Ease.InOutQuad), C.K(.66f, .1f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .3f, Ease.InOutQuad), C.K(.6f, .1f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EyeGlow, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .25f, Ease.InOutQuad), C.K(.5f, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("release", .46f), C.Ev("end")),
      C.Clip("strike-ranged.push", .64f,
        C.Tr(C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.34f, -.12f, Ease.InOutQuad), C.K(.46f, .5f, Ease.OutCubic),
            C.K(.62f, .42f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FFwd, C.K(0, 0, Ease.InOutQuad), C.K(.34f, -.12f, Ease.InOutQuad), C.K(.46f, .5f, Ease.OutCubic),
            C.K(.62f, .42f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.34f, .2f, Ease.InOutQuad), C.K(.46f, .14f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.34f, .2f, Ease.InOutQuad), C.K(.46f, .14f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NSide, C.K(.46f, -.08f, Ease.InOutQuad)),
          C.T(Ch.FSide, C.K(.46f, -.08f, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.15f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.15f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.34f, -10, Ease.InOutQuad), C.K(.47f, 14, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.34f, .2f, Ease.InOutQuad), C.K(.47f, 0, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .6f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.4f, 0, Ease.InOutQuad), C.K(.47f, .8f, Ease.InOutQuad), C.K(.66f, .1f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("release", .46f), C.Ev("end")),
      C.Clip("strike-ranged.lob", .66f,
        C.Tr(C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.36f, .62f, Ease.InOutQuad), C.K(.48f, .3f, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.36f, -.2f, Ease.InOutQuad), C.K(.48f, .4f, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.15f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.36f, -16, Ease.InOutQuad), C.K(.5f, 14, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.36f, .04f, Ease.InOutQuad), C.K(.5f, 0, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.ChestUp, C.K(0, 0, Ease.InOutQuad), C.K(.36f, .12f, Ease.InOutQuad), C.K(.5f, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .5f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.42f, 0, Ease.InOutQuad), C.K(.5f, .7f, Ease.InOutQuad), C.K(.7f, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("release", .48f), C.Ev("end")));

    // Shared heavy-melee has one variant, with second argument .95f. Its "impact" and "land"
    // events both carry .6, and "whoosh" sits at .5. The NUp/FUp, NFwd/FFwd and NK/FK pairs repeat
    // identical key lists. Up rises to .72 at .46 and is back to 0 at .6, the same value the land
    // event carries.
    Put("*.heavy-melee", C.Clip(HeavyMelee, .95f,
        C.Tr(C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .42f, Ease.InOutQuad), C.K(.36f, 0, Ease.InOutQuad),
            C.K(.6f, .3f, Ease.InOutQuad), C.K(.72f, .1f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.02f, Ease.InOutQuad), C.K(.46f, .72f, Ease.OutQuad),
            C.K(.6f, 0, Ease.InQuad), C.K(.66f, .03f, Ease.InOutQuad), C.K(.74f, 0, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.05f, Ease.InOutQuad), C.K(.6f, .95f, Ease.InOutQuad),
            C.K(.7f, .9f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -10, Ease.InOutQuad), C.K(.46f, -18, Ease.InOutQuad),
            C.K(.6f, 28, Ease.InQuad), C.K(.72f, 20, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.2f, Ease.InOutQuad), C.K(.38f, .16f, Ease.InOutQuad),
            C.K(.56f, .06f, Ease.InOutQuad), C.K(.62f, -.22f, Ease.OutQuad), C.K(.74f, .04f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sx, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .12f, Ease.InOutQuad), C.K(.38f, -.08f, Ease.InOutQuad),
            C.K(.62f, .16f, Ease.InOutQuad), C.K(.74f, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .55f, Ease.InOutQuad), C.K(.5f, .62f, Ease.InOutQuad),
            C.K(.6f, -.1f, Ease.InQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.2f, Ease.InOutQuad), C.K(.5f, -.1f, Ease.InOutQuad),
            C.K(.6f, .45f, Ease.InQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .55f, Ease.InOutQuad), C.K(.5f, .62f, Ease.InOutQuad),
            C.K(.6f, -.1f, Ease.InQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FFwd, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.2f, Ease.InOutQuad), C.K(.5f, -.1f, Ease.InOutQuad),
            C.K(.6f, .45f, Ease.InQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.15f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.15f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, 0, Ease.InOutQuad), C.K(.15f, .9f, Ease.InOutQuad), C.K(.85f, .9f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.5f, 0, Ease.InOutQuad), C.K(.6f, 1, Ease.InOutQuad), C.K(.75f, .3f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(.55f, 0, Ease.InOutQuad), C.K(.6f, .6f, Ease.InOutQuad), C.K(.8f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EarDroop, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .7f, Ease.InOutQuad), C.K(.5f, 0, Ease.InOutQuad),
            C.K(.62f, .5f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Tremor, C.K(.05f, 0, Ease.InOutQuad), C.K(.28f, .015f, Ease.InOutQuad), C.K(.32f, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("whoosh", .5f), C.Ev("impact", .6f), C.Ev("land", .6f), C.Ev("end")));

    // Shared heavy-area has one variant with second argument .9f. Its "release" and "land" events
    // both carry .45, where Sy dips to -.24 and Up returns to 0. The N- and F-prefixed pairs
    // repeat identical key lists. Tremor moves only between .05 and .32, ending before the
    // release.
    Put("*.heavy-area", C.Clip(HeavyArea, .9f,
        C.Tr(C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.34f, .16f, Ease.OutQuad), C.K(.45f, 0, Ease.InQuad),
            C.K(.5f, .02f, Ease.InOutQuad), C.K(.56f, 0, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .12f, Ease.InOutQuad), C.K(.45f, -.24f, Ease.InQuad),
            C.K(.58f, .05f, Ease.InOutQuad), C.K(.7f, 0, Ease.InOutQuad)),
          C.T(Ch.Sx, C.K(0, 0, Ease.InOutQuad), C.K(.3f, -.06f, Ease.InOutQuad), C.K(.45f, .18f, Ease.InOutQuad),
            C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.34f, 0, Ease.InOutQuad), C.K(.46f, .38f, Ease.InOutQuad),
            C.K(.7f, .2f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.32f, .6f, Ease.InOutQuad), C.K(.45f, -.15f, Ease.InQuad),
            C.K(.7f, -.1f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.32f, .6f, Ease.InOutQuad), C.K(.45f, -.15f, Ease.InQuad),
            C.K(.7f, -.1f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.32f, .05f, Ease.InOutQuad), C.K(.45f, .25f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FFwd, C.K(0, 0, Ease.InOutQuad), C.K(.32f, .05f, Ease.InOutQuad), C.K(.45f, .25f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.12f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.12f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.32f, -8, Ease.InOutQuad), C.K(.46f, 14, Ease.InOutQuad),
            C.K(.7f, 8, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.4f, 0, Ease.InOutQuad), C.K(.46f, 1, Ease.InOutQuad), C.K(.7f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .9f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Tremor, C.K(.05f, 0, Ease.InOutQuad), C.K(.2f, .012f, Ease.InOutQuad), C.K(.32f, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("release", .45f), C.Ev("land", .45f), C.Ev("end")));

    // Shared stream has one variant with second argument 1.05f, and "release" comes early, at .3.
    // Many tracks hold a plateau from about .32 or .34 to .78: NFwd and FFwd at .5, Mouth at .9
    // and EyeGlow at .6. Tremor holds .02 from .34 to .76. All of these return by 1, apart from
    // Tremor, whose last key is 0 at .8.
    Put("*.stream", C.Clip(Stream, 1.05f,
        C.Tr(C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.25f, -.1f, Ease.InOutQuad), C.K(.32f, .5f, Ease.OutCubic),
            C.K(.78f, .5f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FFwd, C.K(0, 0, Ease.InOutQuad), C.K(.25f, -.1f, Ease.InOutQuad), C.K(.32f, .5f, Ease.OutCubic),
            C.K(.78f, .5f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.25f, .2f, Ease.InOutQuad), C.K(.32f, .12f, Ease.InOutQuad),
            C.K(.78f, .12f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.25f, .2f, Ease.InOutQuad), C.K(.32f, .12f, Ease.InOutQuad),
            C.K(.78f, .12f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NSide, C.K(0, 0, Ease.InOutQuad), C.K(.32f, -.12f, Ease.InOutQuad), C.K(.78f, -.12f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FSide, C.K(0, 0, Ease.InOutQuad), C.K(.32f, -.12f, Ease.InOutQuad), C.K(.78f, -.12f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.12f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.12f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .24f, Ease.InOutQuad), C.K(.78f, .22f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.25f, -6, Ease.InOutQuad), C.K(.34f, 10, Ease.InOutQuad),
            C.K(.78f, 8, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.32f, .06f, Ease.InOutQuad), C.K(.78f, .02f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Tremor, C.K(.3f, 0, Ease.InOutQuad), C.K(.34f, .02f, Ease.InOutQuad), C.K(.76f, .02f, Ease.InOutQuad),
            C.K(.8f, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.28f, 0, Ease.InOutQuad), C.K(.34f, .9f, Ease.InOutQuad), C.K(.78f, .9f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(.3f, .4f, Ease.InOutQuad), C.K(.8f, .4f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .9f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EyeGlow, C.K(.2f, 0, Ease.InOutQuad), C.K(.34f, .6f, Ease.InOutQuad), C.K(.78f, .6f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("release", .3f), C.Ev("end")));

    // Shared cast has one variant with second argument .85f and release at .5. Here the two sides
    // differ. NUp peaks at .58 at .4, and NFwd reaches .52 at .5, where the release event sits.
    // FUp and FSide only rise to .35 and .18 at .4 before returning to 0 at 1.
    Put("*.cast", C.Clip(Cast, .85f,
        C.Tr(C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.4f, .58f, Ease.InOutQuad), C.K(.5f, .2f, Ease.OutCubic),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(0, 0, Ease.InOutQuad), C.K(.4f, .05f, Ease.InOutQuad), C.K(.5f, .52f, Ease.OutCubic),
            C.K(.7f, .45f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.1f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.4f, .35f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FSide, C.K(0, 0, Ease.InOutQuad), C.K(.4f, .18f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.15f, .8f, Ease.InOutQuad), C.K(.85f, .8f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.ChestUp, C.K(0, 0, Ease.InOutQuad), C.K(.4f, .12f, Ease.InOutQuad), C.K(.6f, .05f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.4f, -10, Ease.InOutQuad), C.K(.52f, 10, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.4f, .05f, Ease.InOutQuad), C.K(.55f, 0, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EyeGlow, C.K(0, 0, Ease.InOutQuad), C.K(.4f, .5f, Ease.InOutQuad), C.K(.6f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .6f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.45f, 0, Ease.InOutQuad), C.K(.52f, .5f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("release", .5f), C.Ev("end")));

    // Shared ultimate has one variant. Its 1.7f is the largest second argument among the C.Clip
    // entries. "charge" sits at .02 instead of the .05 most clips use, and "release" at .62. The
    // N- and F-prefixed pairs repeat identical key lists. EyeGlow holds 1 from .1 to .9, and the
    // big Pitch and arm swings turn at .55 to .63, just around the release.
    Put("*.ultimate", C.Clip(Ultimate, 1.7f,
        C.Tr(C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.1f, -.02f, Ease.InOutQuad), C.K(.55f, .38f, Ease.InOutQuad),
            C.K(.62f, .3f, Ease.InOutQuad), C.K(.8f, .2f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.1f, .35f, Ease.InOutQuad), C.K(.2f, 0, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.1f, -.14f, Ease.InOutQuad), C.K(.2f, .1f, Ease.InOutQuad),
            C.K(.55f, .06f, Ease.InOutQuad), C.K(.62f, -.08f, Ease.InOutQuad), C.K(.7f, .04f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .62f, Ease.InOutQuad), C.K(.55f, .7f, Ease.InOutQuad),
            C.K(.63f, .25f, Ease.OutCubic), C.K(.9f, .15f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .62f, Ease.InOutQuad), C.K(.55f, .7f, Ease.InOutQuad),
            C.K(.63f, .25f, Ease.OutCubic), C.K(.9f, .15f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NSide, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .25f, Ease.InOutQuad), C.K(.55f, .3f, Ease.InOutQuad),
            C.K(.63f, -.05f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FSide, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .25f, Ease.InOutQuad), C.K(.55f, .3f, Ease.InOutQuad),
            C.K(.63f, -.05f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NFwd, C.K(.55f, 0, Ease.InOutQuad), C.K(.63f, .5f, Ease.OutCubic), C.K(.9f, .35f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FFwd, C.K(.55f, 0, Ease.InOutQuad), C.K(.63f, .5f, Ease.OutCubic), C.K(.9f, .35f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.08f, 1, Ease.InOutQuad), C.K(.92f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.08f, 1, Ease.InOutQuad), C.K(.92f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.55f, -12, Ease.InOutQuad), C.K(.63f, 18, Ease.OutCubic),
            C.K(.85f, 10, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.ChestUp, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .14f, Ease.InOutQuad), C.K(.55f, .14f, Ease.InOutQuad),
            C.K(.65f, 0, Ease.InOutQuad)),
          C.T(Ch.Tremor, C.K(.1f, 0, Ease.InOutQuad), C.K(.3f, .01f, Ease.InOutQuad), C.K(.55f, .03f, Ease.InOutQuad),
            C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.EyeGlow, C.K(0, 0, Ease.InOutQuad), C.K(.1f, 1, Ease.InOutQuad), C.K(.9f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.55f, .2f, Ease.InOutQuad), C.K(.63f, 1, Ease.InOutQuad), C.K(.85f, .5f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, .9f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(.6f, 0, Ease.InOutQuad), C.K(.64f, .3f, Ease.InOutQuad), C.K(.8f, 0, Ease.InOutQuad)),
          C.T(Ch.EarPerk, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 1, Ease.InOutQuad), C.K(.9f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad))),
        C.Ev("charge", .02f), C.Ev("release", .62f), C.Ev("end")));

    // Shared guard is a loop with second argument 1.2f and no events. Sy is its only multi-key
    // track before Arms; it starts and ends at -.04 and eases to -.02 at .5. Its Arms values set
    // NK and FK to 1 and both side channels to -.22.
    Put("*.guard", C.Loop(Guard, 1.2f, Join(
      C.Tr(C.T(Ch.Crouch, C.K(0, .2f, Ease.InOutQuad)),
        C.T(Ch.Pitch, C.K(0, -4, Ease.InOutQuad)),
        C.T(Ch.Brow, C.K(0, .6f, Ease.InOutQuad)),
        C.T(Ch.Squint, C.K(0, .15f, Ease.InOutQuad)),
        C.T(Ch.EarDroop, C.K(0, .3f, Ease.InOutQuad)),
        C.T(Ch.Sy, C.K(0, -.04f, Ease.InOutQuad), C.K(.5f, -.02f, Ease.InOutQuad), C.K(1, -.04f, Ease.InOutQuad))),
      Arms(.32f, .3f, -.22f, 1, .3f, .24f, -.22f, 1))));

    // Shared catalyst has one variant with second argument 1.1f and release at .55. NSide/FSide,
    // NUp/FUp and NK/FK form identical pairs. Most tracks rise by .3 to .35 and hold until .7 to
    // .85 before returning to 0 at 1; Mouth peaks only at .55, the release value.
    Put("*.catalyst", C.Clip(Catalyst, 1.1f,
        C.Tr(C.T(Ch.NSide, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .3f, Ease.InOutQuad), C.K(.7f, .3f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FSide, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .3f, Ease.InOutQuad), C.K(.7f, .3f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .4f, Ease.InOutQuad), C.K(.7f, .45f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .4f, Ease.InOutQuad), C.K(.7f, .45f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.1f, 1, Ease.InOutQuad), C.K(.9f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.1f, 1, Ease.InOutQuad), C.K(.9f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .1f, Ease.InOutQuad), C.K(.7f, .12f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.ChestUp, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .14f, Ease.InOutQuad), C.K(.8f, .1f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.35f, -10, Ease.InOutQuad), C.K(.8f, -6, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EyeGlow, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .8f, Ease.InOutQuad), C.K(.8f, .8f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.45f, 0, Ease.InOutQuad), C.K(.55f, .6f, Ease.InOutQuad), C.K(.8f, .3f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.35f, .08f, Ease.InOutQuad), C.K(.55f, .1f, Ease.InOutQuad),
            C.K(.8f, .05f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EarPerk, C.K(0, 0, Ease.InOutQuad), C.K(.3f, 1, Ease.InOutQuad), C.K(.85f, 1, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad))),
        C.Ev("charge", .05f), C.Ev("release", .55f), C.Ev("end")));

    // Shared hurt-light has one variant. Its .42f is the smallest second argument among the C.Clip
    // entries, and its only event is "end". Brow goes negative, to -.6 at .1. NK and FK start at
    // .4 rather than 0 and ease back to 0.
    Put("*.hurt-light", C.Clip(HurtLight, .42f,
        C.Tr(C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.18f, -15, Ease.OutCubic), C.K(.55f, -6, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.18f, -.08f, Ease.OutCubic), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.14f, -.12f, Ease.InOutQuad), C.K(.35f, .04f, Ease.InOutQuad),
            C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.Sx, C.K(0, 0, Ease.InOutQuad), C.K(.14f, .1f, Ease.InOutQuad), C.K(.35f, -.02f, Ease.InOutQuad),
            C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(0, 0, Ease.InOutQuad), C.K(.1f, 1, Ease.InOutQuad), C.K(.6f, .4f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(0, 0, Ease.InOutQuad), C.K(.1f, .5f, Ease.InOutQuad), C.K(.5f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EarDroop, C.K(0, 0, Ease.InOutQuad), C.K(.14f, .9f, Ease.InOutQuad), C.K(.8f, .3f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, 0, Ease.InOutQuad), C.K(.1f, -.6f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.15f, .18f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.15f, .18f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, .4f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, .4f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad))),
        C.Ev("end")));

    // Shared hurt-heavy has one variant with second argument .62f and events "land" at .44 and
    // "end". Up returns to 0 at .42 and bumps to .02 at .5. Sy dips to -.14 at .44, the land
    // value. It is one of the two entries with a Roll track.
    Put("*.hurt-heavy", C.Clip(HurtHeavy, .62f,
        C.Tr(C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.16f, -28, Ease.OutCubic), C.K(.5f, -12, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Roll, C.K(0, 0, Ease.InOutQuad), C.K(.16f, 10, Ease.InOutQuad), C.K(.5f, -4, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .14f, Ease.OutQuad), C.K(.42f, 0, Ease.InQuad),
            C.K(.5f, .02f, Ease.InOutQuad), C.K(.58f, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.2f, -.16f, Ease.OutCubic), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.12f, -.1f, Ease.InOutQuad), C.K(.38f, .04f, Ease.InOutQuad),
            C.K(.44f, -.14f, Ease.InOutQuad), C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.Sx, C.K(0, 0, Ease.InOutQuad), C.K(.12f, .08f, Ease.InOutQuad), C.K(.44f, .12f, Ease.InOutQuad),
            C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(0, 0, Ease.InOutQuad), C.K(.08f, 1, Ease.InOutQuad), C.K(.7f, .3f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(0, 0, Ease.InOutQuad), C.K(.08f, .7f, Ease.InOutQuad), C.K(.6f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.EarDroop, C.K(0, 0, Ease.InOutQuad), C.K(.12f, 1, Ease.InOutQuad), C.K(.85f, .3f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, 0, Ease.InOutQuad), C.K(.08f, -.8f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.16f, .35f, Ease.InOutQuad), C.K(.6f, .1f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.16f, .35f, Ease.InOutQuad), C.K(.6f, .1f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NSide, C.K(0, 0, Ease.InOutQuad), C.K(.16f, .2f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FSide, C.K(0, 0, Ease.InOutQuad), C.K(.16f, .2f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, .8f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, .8f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad))),
        C.Ev("land", .44f), C.Ev("end")));

    // Shared dodge has one variant with second argument .64f and only an "end" event. Up climbs to
    // .56 at .24, holds near .5 until .46, and is back at 0 by .76. Crouch has short peaks at .08
    // and .82, on either side of that span. Fwd goes negative while Side goes positive. ArmTuck is
    // used by no other entry.
    Put("*.dodge", C.Clip(Dodge, .64f,
        C.Tr(C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.08f, -.03f, Ease.InOutQuad), C.K(.24f, .56f, Ease.OutQuad),
            C.K(.46f, .5f, Ease.InOutQuad), C.K(.76f, 0, Ease.InQuad), C.K(.84f, .02f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.26f, -.3f, Ease.OutCubic), C.K(.62f, -.3f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Side, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .3f, Ease.OutCubic), C.K(.7f, .25f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.08f, .3f, Ease.InOutQuad), C.K(.18f, 0, Ease.InOutQuad),
            C.K(.74f, 0, Ease.InOutQuad), C.K(.82f, .26f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.2f, -14, Ease.InOutQuad), C.K(.6f, -8, Ease.InOutQuad),
            C.K(.8f, 4, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Roll, C.K(0, 0, Ease.InOutQuad), C.K(.25f, -6, Ease.InOutQuad), C.K(.7f, 3, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.08f, -.12f, Ease.InOutQuad), C.K(.2f, .12f, Ease.InOutQuad),
            C.K(.5f, 0, Ease.InOutQuad), C.K(.78f, -.12f, Ease.InOutQuad), C.K(.9f, .04f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.ArmTuck, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .6f, Ease.InOutQuad), C.K(.7f, .5f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .3f, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(0, 0, Ease.InOutQuad), C.K(.1f, .4f, Ease.InOutQuad), C.K(.6f, 0, Ease.InOutQuad)),
          C.T(Ch.EarPerk, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 1, Ease.InOutQuad), C.K(.8f, .2f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad))),
        C.Ev("end")));

    // Shared ko has one variant. Holds(Ko) is true, so Looks gives 1 and no flavoured extras. Its
    // "land" event sits at .5, where Pitch reaches -86 and Up returns to 0. Unlike most clips, its
    // tracks end on non-zero held values, such as Pitch -86, Fwd -.22, Squint 1 and EarDroop 1.
    // Recover's first keys carry those same four values.
    Put("*.ko", C.Clip(Ko, 1.2f,
        C.Tr(C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.12f, -18, Ease.OutCubic), C.K(.5f, -86, Ease.InQuad),
            C.K(.6f, -80, Ease.InOutQuad), C.K(.7f, -86, Ease.InOutQuad), C.K(1, -86, Ease.InOutQuad)),
          C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.12f, .1f, Ease.InOutQuad), C.K(.5f, 0, Ease.InQuad),
            C.K(.58f, .04f, Ease.InOutQuad), C.K(.66f, 0, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, 0, Ease.InOutQuad), C.K(.5f, -.22f, Ease.InOutQuad), C.K(1, -.22f, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(0, 0, Ease.InOutQuad), C.K(.1f, 1, Ease.InOutQuad), C.K(1, 1, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(0, 0, Ease.InOutQuad), C.K(.1f, .6f, Ease.InOutQuad), C.K(.5f, .3f, Ease.InOutQuad),
            C.K(1, .2f, Ease.InOutQuad)),
          C.T(Ch.EarDroop, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 1, Ease.InOutQuad), C.K(1, 1, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(0, 0, Ease.InOutQuad), C.K(.1f, -.9f, Ease.InOutQuad), C.K(1, -.5f, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .3f, Ease.InOutQuad), C.K(.5f, .15f, Ease.InOutQuad),
            C.K(1, .15f, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .3f, Ease.InOutQuad), C.K(.5f, .15f, Ease.InOutQuad),
            C.K(1, .15f, Ease.InOutQuad)),
          C.T(Ch.NSide, C.K(0, 0, Ease.InOutQuad), C.K(.5f, .25f, Ease.InOutQuad), C.K(1, .25f, Ease.InOutQuad)),
          C.T(Ch.FSide, C.K(0, 0, Ease.InOutQuad), C.K(.5f, .25f, Ease.InOutQuad), C.K(1, .25f, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .8f, Ease.InOutQuad), C.K(1, .8f, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, .8f, Ease.InOutQuad), C.K(1, .8f, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.46f, .04f, Ease.InOutQuad), C.K(.52f, -.12f, Ease.InOutQuad),
            C.K(.62f, 0, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad))),
        C.Ev("land", .5f), C.Ev("end")));

    // Shared win is a loop with second argument .64f and no events. Up goes 0, .24, 0 with OutQuad
    // then InQuad. Sy starts and ends at -.08. Arms gets the same four values for the N and F
    // channels, so both sides match.
    Put("*.win", C.Loop(Win, .64f, Join(
      C.Tr(C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.5f, .24f, Ease.OutQuad), C.K(1, 0, Ease.InQuad)),
        C.T(Ch.Sy, C.K(0, -.08f, Ease.InOutQuad), C.K(.2f, .1f, Ease.InOutQuad), C.K(.5f, 0, Ease.InOutQuad),
          C.K(.9f, .06f, Ease.InOutQuad), C.K(1, -.08f, Ease.InOutQuad)),
        C.T(Ch.Mouth, C.K(0, .7f, Ease.InOutQuad)),
        C.T(Ch.Squint, C.K(0, .25f, Ease.InOutQuad)),
        C.T(Ch.EarPerk, C.K(0, 1, Ease.InOutQuad)),
        C.T(Ch.Brow, C.K(0, -.2f, Ease.InOutQuad)),
        C.T(Ch.Tail, C.K(0, 1, Ease.InOutQuad))),
      Arms(0, .62f, .12f, .9f, 0, .62f, .12f, .9f))));

    // Shared lose has one variant; its second argument is the integer literal 1. Holds(Lose) is
    // true, so Looks gives 1. Every track reaches its final value between .4 and .6 and holds it
    // to 1 without returning to 0. Its only event is "end".
    Put("*.lose", C.Clip(Lose, 1, C.Tr(
        C.T(Ch.Crouch, C.K(0, 0, Ease.InOutQuad), C.K(.6f, .4f, Ease.InOutQuad), C.K(1, .4f, Ease.InOutQuad)),
        C.T(Ch.HeadDrop, C.K(0, 0, Ease.InOutQuad), C.K(.6f, .3f, Ease.InOutQuad), C.K(1, .3f, Ease.InOutQuad)),
        C.T(Ch.EarDroop, C.K(0, 0, Ease.InOutQuad), C.K(.4f, 1, Ease.InOutQuad), C.K(1, 1, Ease.InOutQuad)),
        C.T(Ch.Squint, C.K(0, 0, Ease.InOutQuad), C.K(.5f, .6f, Ease.InOutQuad), C.K(1, .6f, Ease.InOutQuad)),
        C.T(Ch.Brow, C.K(0, 0, Ease.InOutQuad), C.K(.4f, -.7f, Ease.InOutQuad), C.K(1, -.7f, Ease.InOutQuad)),
        C.T(Ch.Pitch, C.K(0, 0, Ease.InOutQuad), C.K(.6f, -4, Ease.InOutQuad), C.K(1, -4, Ease.InOutQuad))),
      C.Ev("end")));

    // Shared recover has one variant with second argument .9f and only an "end" event. Its first
    // keys match the last keys of ko: Pitch -86, Fwd -.22, Squint 1 and EarDroop 1. All four are
    // back to 0 by .8, while Pitch passes through 4 at .8 and reaches 0 at 1.
    Put("*.recover", C.Clip(Recover, .9f,
        C.Tr(C.T(Ch.Pitch, C.K(0, -86, Ease.InOutQuad), C.K(.55f, -10, Ease.OutQuad), C.K(.8f, 4, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Fwd, C.K(0, -.22f, Ease.InOutQuad), C.K(.6f, 0, Ease.InOutQuad), C.K(1, 0, Ease.InOutQuad)),
          C.T(Ch.Up, C.K(.4f, 0, Ease.InOutQuad), C.K(.6f, .12f, Ease.InOutQuad), C.K(.8f, 0, Ease.InOutQuad)),
          C.T(Ch.Squint, C.K(0, 1, Ease.InOutQuad), C.K(.4f, .6f, Ease.InOutQuad), C.K(.7f, 0, Ease.InOutQuad)),
          C.T(Ch.EarDroop, C.K(0, 1, Ease.InOutQuad), C.K(.8f, 0, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(.72f, 0, Ease.InOutQuad), C.K(.8f, -.1f, Ease.InOutQuad), C.K(.9f, .05f, Ease.InOutQuad),
            C.K(1, 0, Ease.InOutQuad))),
        C.Ev("end")));

    // Shared intro has one variant with second argument 1.1f. Its "land" event sits at .7, where
    // Up returns to 0 and Yaw reaches 360. Mouth, Brow and EarPerk start only at .7 or .72. NK and
    // FK end at .5 instead of 0.
    Put("*.intro", C.Clip(Intro, 1.1f,
        C.Tr(C.T(Ch.Up, C.K(0, 0, Ease.InOutQuad), C.K(.2f, -.02f, Ease.InOutQuad), C.K(.45f, .35f, Ease.OutQuad),
            C.K(.7f, 0, Ease.InQuad), C.K(.76f, .03f, Ease.InOutQuad), C.K(.82f, 0, Ease.InOutQuad)),
          C.T(Ch.Yaw, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 0, Ease.InOutQuad), C.K(.7f, 360, Ease.InOutQuad)),
          C.T(Ch.Sy, C.K(0, 0, Ease.InOutQuad), C.K(.2f, -.14f, Ease.InOutQuad), C.K(.3f, .12f, Ease.InOutQuad),
            C.K(.66f, 0, Ease.InOutQuad), C.K(.72f, -.14f, Ease.InOutQuad), C.K(.85f, 0, Ease.InOutQuad)),
          C.T(Ch.NUp, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .5f, Ease.InOutQuad), C.K(.7f, .4f, Ease.InOutQuad),
            C.K(.8f, .62f, Ease.InOutQuad), C.K(1, .1f, Ease.InOutQuad)),
          C.T(Ch.FUp, C.K(0, 0, Ease.InOutQuad), C.K(.3f, .5f, Ease.InOutQuad), C.K(.7f, .4f, Ease.InOutQuad),
            C.K(.8f, .62f, Ease.InOutQuad), C.K(1, .1f, Ease.InOutQuad)),
          C.T(Ch.NK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 1, Ease.InOutQuad), C.K(.95f, 1, Ease.InOutQuad),
            C.K(1, .5f, Ease.InOutQuad)),
          C.T(Ch.FK, C.K(0, 0, Ease.InOutQuad), C.K(.2f, 1, Ease.InOutQuad), C.K(.95f, 1, Ease.InOutQuad),
            C.K(1, .5f, Ease.InOutQuad)),
          C.T(Ch.Mouth, C.K(.72f, 0, Ease.InOutQuad), C.K(.8f, 1, Ease.InOutQuad), C.K(1, .2f, Ease.InOutQuad)),
          C.T(Ch.Brow, C.K(.72f, 0, Ease.InOutQuad), C.K(.8f, .9f, Ease.InOutQuad), C.K(1, .5f, Ease.InOutQuad)),
          C.T(Ch.EarPerk, C.K(.7f, 0, Ease.InOutQuad), C.K(.8f, 1, Ease.InOutQuad), C.K(1, .5f, Ease.InOutQuad))),
        C.Ev("land", .7f), C.Ev("end")));

    // Passes Put itself as a delegate, so any entry Signature.Register adds through it follows
    // Put's overwrite rule. It runs after every shared entry is in place. A key written there that
    // matches a "*." key therefore replaces the shared variants, and a "family.clip" key wins in
    // Authored for that family. Moving this call above the Put calls would let the shared entries
    // overwrite any matching keys it wrote.
    Signature.Register(Put);
  }
}
