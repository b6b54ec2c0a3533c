/*
 * Passes a fixed table of named face presets to Face, one call per preset, inside the static
 * partial Library class. Each call gives a dot-separated key string and a list of F(A.member,
 * weight) entries written as literals, so the table does not depend on any runtime state. The keys
 * fall into three prefixes: 21 use "mood.", 16 use "fight.mood." and 56 use "face.", for 93
 * distinct keys in all. Weights in this method run from -1 up to 1.6, and many A members take
 * negative values.
 */
using UnityEngine;

namespace Buddies.Body.Kit {
    public static partial class Library {
        /// <summary>
        /// Private, static and parameterless, so it can only be reached from Library's own partial
        /// declarations. Its only effect is the 93 Face calls below, made in source order. Every
        /// call lists A.Smile first, even where its weight is 0f, and the other members vary per
        /// preset.
        /// </summary>
        static void RegisterFaces() {
            // First of the 21 "mood." keys. With a single entry, Smile at 1f, this is the shortest
            // list in the table; every other preset adds more members on top of Smile.
            Face("mood.content", F(A.Smile, 1f));
            // Differs from mood.content by a slightly lower Smile (.9 against 1) plus a negative
            // Lids and a positive Closed weight.
            Face("mood.calm", F(A.Smile, .9f), F(A.Lids, -.15f), F(A.Closed, .6f));
            // Steps up from mood.content (Smile 1 to 1.3) and, unlike it, gives Closed a negative
            // weight (-.6).
            Face("mood.happy", F(A.Smile, 1.3f), F(A.Lower, .18f), F(A.Closed, -.6f), F(A.Shine, .3f), F(A.BrowUp, .15f), F(A.Blush, .2f));
            // Continues the content, happy, joyful sequence: Smile goes 1, 1.3, 1.5, Closed goes
            // from -.6 to -1 and Blush goes from .2 to .4, while Open and Wide appear for the
            // first time.
            Face("mood.joyful", F(A.Smile, 1.5f), F(A.Open, .22f), F(A.Wide, .1f), F(A.Lower, .25f), F(A.Closed, -1f), F(A.Pupil, .15f), F(A.Shine, .55f), F(A.BrowUp, .3f), F(A.Blush, .4f));
            // Its Blush weight (.85) is the highest among the mood presets apart from mood.cold
            // (.9).
            Face("mood.bonded", F(A.Smile, 1.15f), F(A.Lids, -.3f), F(A.Lower, .12f), F(A.Closed, .8f), F(A.Pupil, .3f), F(A.Shine, .4f), F(A.BrowUp, .1f), F(A.BrowIn, .2f), F(A.Blush, .85f));
            // Only mood preset, besides later face.smug and face.mischief, to give Cat a weight;
            // it pairs Cat .55 with Skew .2 and BrowAsym .3.
            Face("mood.playful", F(A.Smile, 1.15f), F(A.Skew, .2f), F(A.Cat, .55f), F(A.Lower, .1f), F(A.Closed, -.8f), F(A.Pupil, .15f), F(A.Shine, .45f), F(A.BrowUp, .2f), F(A.BrowAsym, .3f));
            Face("mood.curious", F(A.Smile, .35f), F(A.Open, .1f), F(A.Round, .5f), F(A.Lids, .3f), F(A.Pupil, .2f), F(A.Shine, .3f), F(A.BrowUp, .45f), F(A.BrowAsym, .2f));
            Face("mood.seeking", F(A.Smile, .15f), F(A.Open, .07f), F(A.Wide, -.1f), F(A.Lids, .08f), F(A.Pupil, .3f), F(A.Shine, .35f), F(A.BrowUp, .15f), F(A.BrowIn, .5f));
            // Tired and sleepy differ mainly in Lids (-.45 against -.62) and Closed (.5 against
            // .85); sleepy also keeps a higher Smile (.3 against .15).
            Face("mood.tired", F(A.Smile, .15f), F(A.Lids, -.45f), F(A.LidTilt, -.15f), F(A.Lower, .1f), F(A.Closed, .5f), F(A.BrowUp, -.1f), F(A.BrowIn, .25f));
            Face("mood.sleepy", F(A.Smile, .3f), F(A.Open, .08f), F(A.Round, .35f), F(A.Lids, -.62f), F(A.Closed, .85f), F(A.BrowUp, .12f), F(A.BrowIn, .15f));
            // Uses all three Look members together (LookX .35, LookY -.3, LookK .25), a pattern
            // reused by later presets such as fight.mood.stun.
            Face("mood.bored", F(A.Smile, -.05f), F(A.Wide, -.1f), F(A.Skew, -.25f), F(A.Lids, -.38f), F(A.LidTilt, -.1f), F(A.LookX, .35f), F(A.LookY, -.3f), F(A.LookK, .25f), F(A.BrowUp, -.15f), F(A.Puff, .2f));
            // Lonely and sad move in the same direction: Smile -.35 to -.6, Wobble .08 to .18,
            // LidTilt -.3 to -.5, BrowIn .55 to .8.
            Face("mood.lonely", F(A.Smile, -.35f), F(A.Wobble, .08f), F(A.Lids, -.12f), F(A.LidTilt, -.3f), F(A.Pupil, .15f), F(A.Shine, .25f), F(A.LookY, .4f), F(A.LookK, .4f), F(A.BrowIn, .55f));
            Face("mood.sad", F(A.Smile, -.6f), F(A.Wobble, .18f), F(A.Lids, -.2f), F(A.LidTilt, -.5f), F(A.Closed, .4f), F(A.Pupil, .1f), F(A.Shine, .35f), F(A.LookY, .5f), F(A.LookK, .45f), F(A.BrowIn, .8f));
            // Stressed and afraid share negative Pupil weights, -.15 against -.45; afraid adds
            // Shake .45 and raises Lids to .6.
            Face("mood.stressed", F(A.Smile, -.2f), F(A.Wide, -.2f), F(A.Wobble, .12f), F(A.Lids, .12f), F(A.Lower, .15f), F(A.Pupil, -.15f), F(A.BrowIn, .3f), F(A.BrowKnit, .7f), F(A.Sweat, .25f));
            Face("mood.afraid", F(A.Smile, -.5f), F(A.Open, .12f), F(A.Wide, .05f), F(A.Wobble, .45f), F(A.Lids, .6f), F(A.Pupil, -.45f), F(A.Shake, .45f), F(A.BrowUp, .45f), F(A.BrowIn, .8f), F(A.Sweat, .35f));
            // Hurting and cold both give Grit a weight (.6 and .75); cold instead carries a high
            // Blush (.9) with a small Shake.
            Face("mood.hurting", F(A.Smile, -.45f), F(A.Open, .1f), F(A.Wide, .08f), F(A.Grit, .6f), F(A.Lids, -.2f), F(A.LidTilt, -.25f), F(A.Lower, .42f), F(A.BrowIn, .45f), F(A.BrowKnit, .8f), F(A.Sweat, .25f));
            Face("mood.cold", F(A.Smile, -.1f), F(A.Open, .1f), F(A.Wide, .05f), F(A.Grit, .75f), F(A.Lids, -.15f), F(A.Lower, .12f), F(A.Shake, .15f), F(A.BrowIn, .5f), F(A.Blush, .9f));
            // Only mood preset with a Tongue weight (.7), paired with the highest Sweat among mood
            // keys (.85).
            Face("mood.hot", F(A.Smile, .15f), F(A.Open, .28f), F(A.Round, .1f), F(A.Tongue, .7f), F(A.Lids, -.35f), F(A.BrowIn, .35f), F(A.Blush, .8f), F(A.Sweat, .85f));
            Face("mood.sick", F(A.Smile, -.4f), F(A.Wobble, .45f), F(A.Lids, -.3f), F(A.LidTilt, -.3f), F(A.LookY, .3f), F(A.LookK, .2f), F(A.BrowIn, .6f), F(A.BrowKnit, .35f), F(A.Puff, .5f), F(A.Sweat, .25f));
            // Asleep and ended share Lids -1 and Closed 1; they differ in Smile (.5 against an
            // explicit 0f) and asleep's extra BrowUp -.1.
            Face("mood.asleep", F(A.Smile, .5f), F(A.Lids, -1f), F(A.Closed, 1f), F(A.BrowUp, -.1f));
            Face("mood.ended", F(A.Smile, 0f), F(A.Lids, -1f), F(A.Closed, 1f));
            // First of the 16 "fight.mood." keys. Keys are whole strings, so "fight.mood.x" and
            // "mood.x" are separate entries even where the suffixes match. Aggressive sets BrowIn
            // to -.65, where most mood presets keep BrowIn positive.
            Face("fight.mood.aggressive", F(A.Smile, 1.2f), F(A.Open, .2f), F(A.Wide, .1f), F(A.Teeth, .85f), F(A.Lids, -.1f), F(A.LidTilt, .35f), F(A.Lower, .12f), F(A.Pupil, -.15f), F(A.BrowIn, -.65f));
            Face("fight.mood.defensive", F(A.Smile, .05f), F(A.Wide, -.1f), F(A.Lids, .12f), F(A.LidTilt, -.1f), F(A.Lower, .1f), F(A.Pupil, -.1f), F(A.BrowIn, .35f), F(A.BrowKnit, .55f));
            // Tactical leans on Skew (.55) and BrowAsym (.35) with a lowered Lids (-.35).
            Face("fight.mood.tactical", F(A.Smile, .75f), F(A.Skew, .55f), F(A.Lids, -.35f), F(A.LidTilt, .15f), F(A.Lower, .1f), F(A.BrowIn, -.15f), F(A.BrowAsym, .35f));
            Face("fight.mood.balanced", F(A.Smile, .45f), F(A.Lids, -.08f), F(A.LidTilt, .15f), F(A.Lower, .1f), F(A.BrowIn, -.3f), F(A.BrowKnit, .3f));
            // Lowhp and critical raise Sweat from .85 to 1, which ties face.terrified for the
            // highest Sweat in the table. Critical adds Grit .6, Shake .35 and a Wink weight of
            // .35.
            Face("fight.mood.lowhp", F(A.Smile, -.15f), F(A.Open, .2f), F(A.Round, .15f), F(A.Lids, -.15f), F(A.LidTilt, .2f), F(A.Lower, .2f), F(A.BrowIn, -.15f), F(A.BrowKnit, .6f), F(A.Sweat, .85f));
            Face("fight.mood.critical", F(A.Smile, -.4f), F(A.Open, .12f), F(A.Wide, .08f), F(A.Grit, .6f), F(A.Wink, .35f), F(A.Lower, .3f), F(A.LidTilt, -.15f), F(A.Shake, .35f), F(A.BrowIn, .35f), F(A.BrowKnit, .75f), F(A.Sweat, 1f));
            // Blush at 1.2 shows that weights here are not kept within 1; face.embarrassed goes
            // further, to 1.4.
            Face("fight.mood.burn", F(A.Smile, -.3f), F(A.Open, .25f), F(A.Wobble, .35f), F(A.Tongue, .4f), F(A.Lids, -.15f), F(A.LidTilt, -.2f), F(A.Lower, .2f), F(A.BrowIn, .55f), F(A.BrowKnit, .4f), F(A.Blush, 1.2f), F(A.Sweat, .9f));
            // Freeze reuses the mood.cold pattern with stronger numbers: Grit .85 against .75,
            // Shake .35 against .15.
            Face("fight.mood.freeze", F(A.Smile, -.2f), F(A.Open, .1f), F(A.Grit, .85f), F(A.Wobble, .3f), F(A.Lids, -.2f), F(A.Lower, .15f), F(A.Shake, .35f), F(A.BrowIn, .6f), F(A.Blush, .8f));
            // Poison follows mood.sick closely: both give Wobble, LookY, LookK, Puff and Sweat
            // weights, with Wobble .55 against .45 and Puff .6 against .5.
            Face("fight.mood.poison", F(A.Smile, -.45f), F(A.Wobble, .55f), F(A.Lids, -.3f), F(A.LidTilt, -.35f), F(A.LookY, .3f), F(A.LookK, .25f), F(A.BrowIn, .6f), F(A.BrowKnit, .4f), F(A.Puff, .6f), F(A.Sweat, .4f));
            Face("fight.mood.stun", F(A.Smile, -.05f), F(A.Open, .2f), F(A.Skew, .3f), F(A.Tongue, .35f), F(A.Lids, -.45f), F(A.Wink, .35f), F(A.LookX, .35f), F(A.LookY, -.3f), F(A.LookK, .5f), F(A.BrowUp, -.1f), F(A.BrowAsym, .5f));
            // Shock combines the table's strongest Shake among fight presets (.8) with Grit .9 and
            // a Pupil of -.5.
            Face("fight.mood.shock", F(A.Smile, -.35f), F(A.Open, .16f), F(A.Wide, .1f), F(A.Wobble, .25f), F(A.Grit, .9f), F(A.Lids, .75f), F(A.Pupil, -.5f), F(A.Shake, .8f), F(A.BrowUp, .7f), F(A.BrowIn, .3f));
            // Jam gives negative Skew (-.5), LookX (-.35) and LookY (-.4), with BrowAsym at .8.
            Face("fight.mood.jam", F(A.Smile, .05f), F(A.Skew, -.5f), F(A.Wobble, .3f), F(A.Lids, .1f), F(A.Pupil, -.1f), F(A.LookX, -.35f), F(A.LookY, -.4f), F(A.LookK, .45f), F(A.BrowAsym, .8f), F(A.BrowKnit, .4f));
            Face("fight.mood.phase", F(A.Smile, .7f), F(A.Lids, -.4f), F(A.Closed, 1f), F(A.Pupil, .4f), F(A.Shine, .7f), F(A.LookY, -.4f), F(A.LookK, .4f), F(A.BrowUp, .25f), F(A.BrowIn, .3f), F(A.Blush, .4f));
            // Pairs Lids -1 with an explicit Closed 0f, where mood.asleep and mood.ended pair Lids
            // -1 with Closed 1.
            Face("fight.mood.ko", F(A.Smile, -.3f), F(A.Open, .26f), F(A.Round, .3f), F(A.Skew, .25f), F(A.Tongue, .5f), F(A.Lids, -1f), F(A.Closed, 0f), F(A.BrowUp, -.1f), F(A.BrowIn, .4f), F(A.BrowAsym, .3f));
            // Won is close to mood.joyful (Smile 1.45 against 1.5, Closed -1 in both), and lost is
            // close to mood.sad (Smile -.6, LidTilt -.5) with an added Tears .38.
            Face("fight.mood.won", F(A.Smile, 1.45f), F(A.Open, .26f), F(A.Wide, .1f), F(A.Lower, .25f), F(A.Closed, -1f), F(A.Pupil, .2f), F(A.Shine, .6f), F(A.BrowUp, .4f), F(A.Blush, .5f));
            Face("fight.mood.lost", F(A.Smile, -.6f), F(A.Wobble, .3f), F(A.Lids, -.3f), F(A.LidTilt, -.5f), F(A.Shine, .3f), F(A.LookY, .5f), F(A.LookK, .5f), F(A.BrowIn, .85f), F(A.Tears, .38f));
            // First of the 56 "face." keys, which run to the end of the method.
            Face("face.joy", F(A.Smile, 1.45f), F(A.Open, .35f), F(A.Wide, .15f), F(A.Lower, .28f), F(A.Pupil, .15f), F(A.Shine, .5f), F(A.BrowUp, .35f), F(A.Blush, .35f));
            Face("face.grin", F(A.Smile, 1.35f), F(A.Open, .3f), F(A.Wide, .3f), F(A.Teeth, 1f), F(A.Lower, .2f), F(A.Shine, .3f), F(A.BrowUp, .2f));
            // Smile at 1.6 is the highest weight anywhere in this method.
            Face("face.beam", F(A.Smile, 1.6f), F(A.Wide, .25f), F(A.Lids, -1f), F(A.Closed, -1f), F(A.BrowUp, .35f), F(A.Blush, .6f));
            // The three "face.laugh." keys are separate entries told apart only by their .a, .b
            // and .c suffix; they vary Open (1, .75, .85), and only .c adds Tears (.6).
            Face("face.laugh.a", F(A.Smile, 1.4f), F(A.Open, 1f), F(A.Wide, .9f), F(A.Tongue, .3f), F(A.Lids, -1f), F(A.Closed, -1f), F(A.BrowUp, .45f), F(A.BrowIn, .2f), F(A.Blush, .5f));
            Face("face.laugh.b", F(A.Smile, 1.5f), F(A.Open, .75f), F(A.Wide, .5f), F(A.Teeth, .7f), F(A.Lower, .28f), F(A.Pupil, .1f), F(A.Shine, .6f), F(A.BrowUp, .55f), F(A.Blush, .4f));
            Face("face.laugh.c", F(A.Smile, 1.3f), F(A.Open, .85f), F(A.Wide, .6f), F(A.Tongue, .2f), F(A.Lids, -1f), F(A.Closed, -1f), F(A.BrowIn, .6f), F(A.Tears, .6f), F(A.Blush, .8f));
            Face("face.giggle", F(A.Smile, 1.3f), F(A.Open, .22f), F(A.Wide, -.1f), F(A.Skew, .2f), F(A.Lids, -1f), F(A.Closed, -1f), F(A.BrowIn, .3f), F(A.Blush, .8f));
            // Delight and awe share Shine at 1, the top Shine value in the table.
            Face("face.delight", F(A.Smile, 1.5f), F(A.Open, .55f), F(A.Wide, .3f), F(A.Round, .1f), F(A.Lids, .4f), F(A.Pupil, .45f), F(A.Shine, 1f), F(A.BrowUp, .75f), F(A.Blush, .6f));
            Face("face.proud", F(A.Smile, 1.2f), F(A.Skew, .15f), F(A.Lids, -.3f), F(A.Lower, .1f), F(A.Shine, .5f), F(A.LookY, .3f), F(A.LookK, .25f), F(A.BrowUp, .3f), F(A.BrowAsym, .1f), F(A.Blush, .2f));
            Face("face.smug", F(A.Smile, .85f), F(A.Skew, .8f), F(A.Cat, .25f), F(A.Lids, -.42f), F(A.LidTilt, .25f), F(A.LookX, .3f), F(A.LookK, .3f), F(A.BrowIn, -.1f), F(A.BrowAsym, .6f));
            Face("face.relieved", F(A.Smile, .9f), F(A.Open, .12f), F(A.Round, .35f), F(A.Lids, -.45f), F(A.Closed, 1f), F(A.BrowUp, .1f), F(A.BrowIn, .5f), F(A.Sweat, .4f));
            Face("face.grateful", F(A.Smile, 1.15f), F(A.Lids, -.2f), F(A.Lower, .18f), F(A.Pupil, .25f), F(A.Shine, .7f), F(A.BrowIn, .5f), F(A.Tears, .2f), F(A.Blush, .45f));
            Face("face.loving", F(A.Smile, 1.1f), F(A.Lids, -.3f), F(A.Lower, .15f), F(A.Pupil, .5f), F(A.Shine, .6f), F(A.BrowUp, .1f), F(A.BrowIn, .35f), F(A.Blush, 1.1f));
            Face("face.bliss", F(A.Smile, 1.15f), F(A.Lids, -1f), F(A.Closed, 1f), F(A.BrowUp, .3f), F(A.BrowIn, .2f), F(A.Blush, 1.2f));
            Face("face.mischief", F(A.Smile, 1f), F(A.Skew, .6f), F(A.Cat, .4f), F(A.Tongue, .6f), F(A.Lids, -.2f), F(A.LidTilt, .2f), F(A.Pupil, .2f), F(A.LookX, .5f), F(A.LookK, .4f), F(A.BrowAsym, .55f));
            Face("face.excited", F(A.Smile, 1.35f), F(A.Open, .45f), F(A.Wide, .15f), F(A.Tongue, .2f), F(A.Lids, .35f), F(A.Pupil, .5f), F(A.Shine, .9f), F(A.BrowUp, .6f), F(A.Blush, .4f));
            // Triumph puts Lids -1 and Closed -1 with Open .7 and Teeth .6.
            Face("face.triumph", F(A.Smile, 1.55f), F(A.Open, .7f), F(A.Wide, .55f), F(A.Teeth, .6f), F(A.Lids, -1f), F(A.Closed, -1f), F(A.BrowUp, .5f), F(A.Blush, .4f));
            Face("face.interested", F(A.Smile, .6f), F(A.Round, .2f), F(A.Lids, .2f), F(A.Pupil, .25f), F(A.Shine, .3f), F(A.BrowUp, .3f), F(A.BrowAsym, .2f));
            Face("face.focused", F(A.Smile, .2f), F(A.Skew, .35f), F(A.Tongue, .7f), F(A.Lids, -.2f), F(A.LidTilt, .15f), F(A.Lower, .28f), F(A.Pupil, -.1f), F(A.BrowIn, -.35f), F(A.BrowKnit, .6f));
            Face("face.thinking", F(A.Smile, .1f), F(A.Skew, -.45f), F(A.Round, .35f), F(A.Lids, -.15f), F(A.LookX, .35f), F(A.LookY, -.55f), F(A.LookK, .7f), F(A.BrowAsym, .55f), F(A.BrowKnit, .35f));
            Face("face.aha", F(A.Smile, 1.3f), F(A.Open, .45f), F(A.Round, .2f), F(A.Lids, .55f), F(A.Pupil, .3f), F(A.Shine, .8f), F(A.BrowUp, .8f));
            // Surprised, shocked and awe all give Round and Lids high values; shocked pushes Lids
            // and BrowUp to 1 and Pupil to -.6.
            Face("face.surprised", F(A.Smile, 0f), F(A.Open, .55f), F(A.Round, .75f), F(A.Lids, .7f), F(A.Pupil, -.2f), F(A.BrowUp, .8f));
            Face("face.shocked", F(A.Smile, -.2f), F(A.Open, .9f), F(A.Wide, .1f), F(A.Round, .4f), F(A.Square, .2f), F(A.Lids, 1f), F(A.Pupil, -.6f), F(A.Shake, .4f), F(A.BrowUp, 1f), F(A.BrowIn, .3f), F(A.Sweat, .6f));
            Face("face.awe", F(A.Smile, .2f), F(A.Open, .4f), F(A.Round, .8f), F(A.Lids, .8f), F(A.Pupil, .5f), F(A.Shine, 1f), F(A.BrowUp, .8f), F(A.BrowIn, .2f));
            Face("face.confused", F(A.Smile, 0f), F(A.Skew, -.45f), F(A.Wobble, .35f), F(A.Wink, .25f), F(A.LookY, -.25f), F(A.LookK, .3f), F(A.BrowAsym, .85f), F(A.BrowKnit, .45f));
            Face("face.suspicious", F(A.Smile, -.1f), F(A.Skew, -.35f), F(A.Lids, -.35f), F(A.LidTilt, .3f), F(A.Lower, .5f), F(A.LookX, -.45f), F(A.LookK, .5f), F(A.BrowIn, -.3f), F(A.BrowAsym, .35f), F(A.BrowKnit, .6f));
            // Yawn sets Open to 1 together with Lids -1, Closed -.6 and a small Tears weight
            // (.25).
            Face("face.yawn", F(A.Smile, .1f), F(A.Open, 1f), F(A.Wide, .15f), F(A.Round, .35f), F(A.Tongue, .35f), F(A.Lids, -1f), F(A.Closed, -.6f), F(A.BrowUp, .45f), F(A.BrowIn, .35f), F(A.Tears, .25f));
            Face("face.annoyed", F(A.Smile, -.3f), F(A.Wide, -.15f), F(A.Skew, .3f), F(A.Lids, -.3f), F(A.LidTilt, .4f), F(A.LookX, .4f), F(A.LookK, .3f), F(A.BrowIn, -.5f), F(A.BrowKnit, .4f));
            Face("face.pout", F(A.Smile, -.35f), F(A.Wide, -.2f), F(A.Round, .35f), F(A.Lids, -.15f), F(A.LidTilt, .2f), F(A.LookX, .45f), F(A.LookK, .35f), F(A.BrowIn, -.4f), F(A.BrowKnit, .3f), F(A.Puff, .8f), F(A.Blush, .3f));
            // Angry, furious and frustrated strengthen one pattern: BrowIn -.9, -1, -.7 and
            // BrowKnit .6, 1, .9; furious also gives LidTilt 1 and Square .8.
            Face("face.angry", F(A.Smile, -.6f), F(A.Lids, -.1f), F(A.LidTilt, .8f), F(A.Pupil, -.2f), F(A.BrowIn, -.9f), F(A.BrowKnit, .6f), F(A.Puff, .3f), F(A.Blush, .3f));
            Face("face.furious", F(A.Smile, -.8f), F(A.Open, .45f), F(A.Wide, .3f), F(A.Square, .8f), F(A.Grit, .85f), F(A.LidTilt, 1f), F(A.Lower, .3f), F(A.Pupil, -.45f), F(A.BrowIn, -1f), F(A.BrowKnit, 1f), F(A.Puff, .25f), F(A.Blush, .6f));
            Face("face.frustrated", F(A.Smile, -.5f), F(A.Open, .18f), F(A.Wide, .25f), F(A.Wobble, .2f), F(A.Grit, .9f), F(A.Lids, -.2f), F(A.LidTilt, .5f), F(A.Lower, .45f), F(A.BrowIn, -.7f), F(A.BrowKnit, .9f));
            // Disgusted gives negative Skew (-.6) with Tongue .7 and BrowKnit .8.
            Face("face.disgusted", F(A.Smile, -.6f), F(A.Skew, -.6f), F(A.Wobble, .4f), F(A.Tongue, .7f), F(A.Lids, -.2f), F(A.Lower, .55f), F(A.LookX, .5f), F(A.LookK, .4f), F(A.BrowIn, -.4f), F(A.BrowAsym, .3f), F(A.BrowKnit, .8f));
            Face("face.disappointed", F(A.Smile, -.45f), F(A.Open, .08f), F(A.Round, .2f), F(A.Lids, -.4f), F(A.Lower, .2f), F(A.LookY, .5f), F(A.LookK, .45f), F(A.BrowUp, -.15f), F(A.BrowIn, .5f));
            // Teary, crying and sobbing step Tears .42, 1, 1 and Smile -.6, -1, -1; sobbing adds
            // Square .6 and closes Lids to -1.
            Face("face.teary", F(A.Smile, -.6f), F(A.Wobble, .35f), F(A.LidTilt, -.55f), F(A.Pupil, .2f), F(A.Shine, .6f), F(A.BrowIn, .9f), F(A.Tears, .42f));
            Face("face.crying", F(A.Smile, -1f), F(A.Open, .35f), F(A.Wobble, .8f), F(A.Lids, -.3f), F(A.LidTilt, -.8f), F(A.BrowIn, 1f), F(A.Tears, 1f), F(A.Blush, .5f));
            Face("face.sobbing", F(A.Smile, -1f), F(A.Open, .7f), F(A.Wide, .4f), F(A.Square, .6f), F(A.Wobble, .7f), F(A.Lids, -1f), F(A.Closed, -.8f), F(A.BrowIn, 1f), F(A.BrowKnit, .4f), F(A.Tears, 1f), F(A.Blush, .7f));
            Face("face.heartbroken", F(A.Smile, -.7f), F(A.Open, .12f), F(A.Wobble, .5f), F(A.Lids, -.35f), F(A.LidTilt, -.7f), F(A.Pupil, -.2f), F(A.LookY, .4f), F(A.LookK, .4f), F(A.BrowIn, 1f), F(A.Tears, .6f));
            Face("face.worried", F(A.Smile, -.3f), F(A.Wide, -.1f), F(A.Wobble, .25f), F(A.Lids, .15f), F(A.LidTilt, -.25f), F(A.Pupil, -.1f), F(A.BrowIn, .8f), F(A.BrowKnit, .45f));
            Face("face.nervous", F(A.Smile, .1f), F(A.Wide, .1f), F(A.Skew, .2f), F(A.Wobble, .55f), F(A.Lids, .1f), F(A.Pupil, -.15f), F(A.Shake, .2f), F(A.LookX, .4f), F(A.LookK, .3f), F(A.BrowIn, .6f), F(A.Sweat, .8f));
            // Scared to terrified raises Open .2 to .55, Shake .5 to .8 and Sweat .5 to 1, and
            // adds Tears .3.
            Face("face.scared", F(A.Smile, -.55f), F(A.Open, .2f), F(A.Wide, .15f), F(A.Wobble, .55f), F(A.Lids, .7f), F(A.Pupil, -.45f), F(A.Shake, .5f), F(A.BrowUp, .5f), F(A.BrowIn, .9f), F(A.Sweat, .5f));
            Face("face.terrified", F(A.Smile, -.7f), F(A.Open, .55f), F(A.Wide, .3f), F(A.Wobble, .7f), F(A.Square, .3f), F(A.Lids, 1f), F(A.Pupil, -.6f), F(A.Shake, .8f), F(A.BrowUp, .7f), F(A.BrowIn, 1f), F(A.Sweat, 1f), F(A.Tears, .3f));
            Face("face.startled", F(A.Smile, -.1f), F(A.Open, .35f), F(A.Round, .6f), F(A.Lids, .9f), F(A.Pupil, -.45f), F(A.BrowUp, .9f), F(A.BrowIn, .2f));
            // Blush at 1.4 here is the highest Blush in the table; face.shy follows with 1.1.
            Face("face.embarrassed", F(A.Smile, .6f), F(A.Wide, -.1f), F(A.Wobble, .35f), F(A.Lower, .2f), F(A.LookX, .5f), F(A.LookY, .35f), F(A.LookK, .7f), F(A.BrowIn, .4f), F(A.Blush, 1.4f), F(A.Sweat, .5f));
            Face("face.shy", F(A.Smile, .75f), F(A.Wide, -.15f), F(A.Lids, -.2f), F(A.Lower, .1f), F(A.LookX, .55f), F(A.LookY, .3f), F(A.LookK, .65f), F(A.BrowIn, .35f), F(A.Blush, 1.1f));
            Face("face.guilty", F(A.Smile, -.3f), F(A.Wobble, .2f), F(A.Lids, -.35f), F(A.LidTilt, -.4f), F(A.LookX, .15f), F(A.LookY, .55f), F(A.LookK, .6f), F(A.BrowIn, .7f), F(A.Sweat, .35f));
            // Pain is the only preset in this method that gives Squeeze a weight (1).
            Face("face.pain", F(A.Smile, -.6f), F(A.Open, .3f), F(A.Wide, .3f), F(A.Square, .55f), F(A.Grit, .8f), F(A.Squeeze, 1f), F(A.BrowIn, .45f), F(A.BrowKnit, 1f), F(A.Tears, .3f));
            // Wince gives BrowAsym a negative weight (-.35), as face.dazed does with -.5, while
            // other presets keep BrowAsym positive.
            Face("face.wince", F(A.Smile, -.35f), F(A.Open, .1f), F(A.Wide, .1f), F(A.Skew, .45f), F(A.Grit, .55f), F(A.Wink, .95f), F(A.Closed, -1f), F(A.Lower, .45f), F(A.BrowIn, .4f), F(A.BrowAsym, -.35f), F(A.BrowKnit, .8f));
            Face("face.aching", F(A.Smile, -.35f), F(A.Wide, -.05f), F(A.Wobble, .15f), F(A.Lids, -.4f), F(A.LidTilt, -.3f), F(A.Lower, .3f), F(A.BrowIn, .55f), F(A.BrowKnit, .55f), F(A.Sweat, .4f));
            // Dazed also sets Wink to -.3, the only negative Wink in this method.
            Face("face.dazed", F(A.Smile, 0f), F(A.Open, .18f), F(A.Skew, .35f), F(A.Tongue, .3f), F(A.Lids, -.45f), F(A.Wink, -.3f), F(A.Shake, .2f), F(A.LookX, -.3f), F(A.LookY, -.35f), F(A.LookK, .6f), F(A.BrowUp, .1f), F(A.BrowAsym, -.5f));
            Face("face.queasy", F(A.Smile, -.4f), F(A.Round, .2f), F(A.Wobble, .6f), F(A.Lids, -.3f), F(A.LidTilt, -.35f), F(A.LookY, .35f), F(A.LookK, .25f), F(A.BrowIn, .65f), F(A.BrowKnit, .4f), F(A.Puff, .75f), F(A.Sweat, .45f));
            Face("face.determined", F(A.Smile, .15f), F(A.Wide, -.1f), F(A.Lids, -.15f), F(A.LidTilt, .4f), F(A.Lower, .15f), F(A.Pupil, -.1f), F(A.BrowIn, -.55f), F(A.BrowKnit, .45f));
            // Effort pairs Grit 1 and BrowKnit 1 with Lower .5 and Sweat .6.
            Face("face.effort", F(A.Smile, -.2f), F(A.Open, .28f), F(A.Wide, .35f), F(A.Grit, 1f), F(A.Lids, -.3f), F(A.Lower, .5f), F(A.BrowIn, -.4f), F(A.BrowKnit, 1f), F(A.Puff, .2f), F(A.Blush, .4f), F(A.Sweat, .6f));
            // The three "face.shout." variants are the last entries registered; .a leans on Square
            // 1, .b on Round .9 and .c on Teeth 1 with a Smile of 1.2.
            Face("face.shout.a", F(A.Smile, .2f), F(A.Open, .9f), F(A.Wide, .5f), F(A.Square, 1f), F(A.Lids, .2f), F(A.LidTilt, .5f), F(A.BrowIn, -1f), F(A.BrowKnit, .5f));
            Face("face.shout.b", F(A.Smile, 0f), F(A.Open, .8f), F(A.Wide, .1f), F(A.Round, .9f), F(A.LidTilt, .4f), F(A.Lower, .2f), F(A.BrowUp, .2f), F(A.BrowIn, -.7f));
            Face("face.shout.c", F(A.Smile, 1.2f), F(A.Open, .7f), F(A.Wide, .55f), F(A.Teeth, 1f), F(A.LidTilt, .6f), F(A.Lower, .3f), F(A.Pupil, -.2f), F(A.BrowIn, -.8f));
        }
    }
}
