/*
 * Builds the waking and awakening cards as timed clips, plus two short craft clips. Each Cz card
 * is a single return expression that lists its events and tracks with times in seconds and hands
 * them to CzOne. CzOne creates the clip through AX.Clip and sets its fades. It then rewrites every
 * key and event time as a fraction of the clip's Dur, throwing ArgumentException with the card's
 * id if any time lies before zero or past the end. The two craft clips are built through VzOne
 * instead, with their tracks combined by AX.Join and a closing HhK or HhKZ call.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        // A bare clip for a compiled card: the id, the clip, its fades and events,
        // with key and event times given in seconds and scaled here to the length.
        static ActClip CzOne(string id, double dur, double fadeIn, double fadeOut,
            ActEvent[] ev, params ActTrack[] tr)
        {
            // The ev argument may be null, and it is then replaced by an empty array, so a card
            // with no events still hands AX.Clip an array. The length arrives as a double and is
            // narrowed to float. The tr argument is the params array of the card's tracks, in the
            // order the card lists them.
            var c = AX.Clip(id, (float)dur, tr, ev ?? new ActEvent[0]);
            // The fades are set in seconds once the clip exists, and the rescaling below never
            // touches them. CzWakeYawn's 0.25 and 0.30 therefore stay as given while its keys
            // become fractions of its length.
            c.FadeIn = (float)fadeIn; c.FadeOut = (float)fadeOut;
            // All of a card's complaints, raised here while the key times are still in
            // seconds and the length can still be named, so each one says what it was
            // rather than that track three was out of range.
            float d = c.Dur;
            // Every time below is divided by d, the length read back from the clip. The times must
            // arrive in seconds, because a card already written in fractions would be divided
            // again: a key at 0.5 in a 5.0 s card would end at 0.1.
            for (int k = 0; k < c.Tracks.Length; k++)
            {
                // Each track is handled on its own, and its keys are rewritten in place in the
                // array that Keys returns. Keys keep their authored order; nothing here sorts them
                // or checks that their times rise.
                var ks = c.Tracks[k].Keys;
                // A track with a single key still runs this loop once. The wave card's LookX, with
                // its one key at 0.0, comes out with that key at 0.
                for (int i = 0; i < ks.Length; i++)
                {
                    // With d at the 5.0 that CzWakeYawn passes, its Lids key at 2.3 s becomes 0.46
                    // and its last key at 5.0 becomes 1. With the 4.4 of CzWakeWave, a key at 1.9
                    // s becomes about 0.432.
                    float f = ks[i].T / d;
                    // Negative times and times past the end are refused outright rather than
                    // clamped. The bound sits a hair above 1: a key at 5.0004 s in a 5.0 s card
                    // gives 1.00008 and passes, while 5.001 s gives 1.0002 and throws. A throw
                    // leaves the tracks before this one already rescaled, but the clip is then
                    // never returned.
                    if (f < 0 || f > 1.0001f)
                        throw new System.ArgumentException("ActLib.Card: " + id + " " + c.Tracks[k].Ch
                            + " has a key at " + ks[i].T + " s past its " + d + " s");
                    // The clamp only changes values in the thin band between 1 and 1.0001, so no
                    // stored fraction ends above 1. Anything from 0 to 1 is kept exactly as
                    // divided.
                    ks[i].T = f > 1 ? 1 : f;
                }
            }
            // Events are checked and rescaled after every track is done, under the same bounds as
            // keys. If the clip has no events, this loop does nothing.
            for (int i = 0; i < c.Events.Length; i++)
            {
                // Event times are written by the card in seconds, like its keys. CzWakeYawn's
                // "notice" at 3.55 becomes 0.71 of its 5.0 s, and CzAwakenWonder's "wave" at 3.75
                // becomes about 0.852 of its 4.4 s.
                float f = c.Events[i].T / d;
                // This message names the event but, unlike the key message, gives neither its time
                // nor the length. An event at 4.9 s in a card whose length reads 4.8 would land
                // here, since 4.9 / 4.8 is about 1.021. A negative event time reports the same
                // "past its Dur" wording.
                if (f < 0 || f > 1.0001f)
                    throw new System.ArgumentException("ActLib.Card: " + id + " event "
                        + c.Events[i].Name + " past its Dur");
                // Events are clamped the same way as keys, so every event time lies between 0 and
                // 1 once CzOne returns.
                c.Events[i].T = f > 1 ? 1 : f;
            }
            // The clip comes back holding fractions, not seconds. Any later reader of its key or
            // event times must multiply by the length to get seconds back: for CzWakeRub, 0.5
            // times 4.8 gives 2.4 s.
            return c;
        }

        // Waking with a yawn: lids heavy, the mouth opening round and wide, a few
        // tears, then a look around the room, a smile and a blush, and back down to
        // sleep.
        static ActClip CzWakeYawn() { return CzOne("card.wake.yawn", 5.0, 0.25, 0.30, CzEv(
             "wake", 0.8, "yawn", 1.7, "notice", 3.55, "sleep", 4.9),
            CzT(A.Lids,    0.0,-1, 0.4,-1, 0.50,-0.6, ActEase.OutQuad, 0.58,-1, ActEase.InQuad, 0.8,-0.4, ActEase.OutQuad, 1.0,-1, ActEase.InQuad, 2.3,-1,
              CF_SWING_T,-0.2, ActEase.OutQuad, 3.4,-0.1, 3.47,-1, ActEase.InQuad, 3.5,-1, 3.64, 0.1, ActEase.OutQuad, 4.2, 0.0, 4.5,-0.6, 4.9,-1, ActEase.InQuad, 5.0,-1),
            CzT(A.Closed,  0.0, 1, 0.9,-0.4, 2.4,-0.4, 3.0, 0, 4.3, 0.5, 5.0, 1),
            CzT(A.Open,    0.0, 0, 0.9, 0.03, 1.55, 0.95, ActEase.InOutSine, 1.85, 1, 2.5, 0.03, 2.65, 0, 5.0, 0),
            CzT(A.Round,   0.0, 0, 1.2, 0.3, 1.85, 0.35, 2.5, 0.1, 2.8, 0, 5.0, 0),
            CzT(A.Wide,    0.0, 0, 1.55, 0.15, 1.85, 0.15, 2.5, 0, 5.0, 0),
            CzT(A.Tongue,  0.0, 0, 1.45, 0.3, 1.95, 0.35, 2.35, 0, 5.0, 0),
            CzT(A.Smile,   0.0, 0.5, 0.9, 0.30, 1.55, 0.1, 2.5, 0.40, 3.4, 0.5, 3.8, 1.35, 4.3, 1.25, 5.0, 0.5),
            CzT(A.Lower,   0.0, 0, 3.6, 0, 3.85, 0.2, 4.3, 0.15, 5.0, 0),
            CzT(A.BrowUp,  0.0,-0.1, 1.55, 0.45, 1.85, 0.5, 2.5, 0.05, 3.6, 0.1, 3.75, 0.45, 4.2, 0.2, 5.0,-0.1),
            CzT(A.BrowIn,  0.0, 0, 1.55, 0.4, 1.85, 0.45, 2.5, 0, 5.0, 0),
            CzT(A.LookK,   0.0, 0, CF_SWING_T, 0.0, 2.7, 0.7, ActEase.OutCubic, 3.4, 0.7, 3.55, 0.85, ActEase.OutCubic, 4.4, 0.85, 4.8, 0, 5.0, 0),
            CzT(A.LookX,   0.0, 0, CF_SWING_T, 0.0, 2.7,-0.5, ActEase.OutCubic, 3.0,-0.5, 3.1, 0.5, ActEase.OutCubic,
              3.4, 0.5, 3.55, 0, ActEase.OutCubic, 5.0, 0),
            CzT(A.LookY,   0.0, 0, 3.4, 0.0, 3.55,-0.1, 5.0,-0.1),
            CzT(A.Tears,   0.0, 0, 2.2, 0.0, 2.7, 0.3, 3.6, 0.2, 5.0, 0),
            CzP(A.Blush,   0.0, 0, 3.6, 0.0, 3.9, 0.4, 4.4, 0.3, 5.0, 0),
            CzT(A.Shine,   0.0, 0, 3.6, 0.0, 3.8, 0.5, 4.4, 0.3, 5.0, 0),
            // head and body: up with the yawn, a turn to look around, settling
            CzT(A.HeadPitch,0.0, 0.08, 0.9, 0.05, 1.55,-0.18, 1.85,-0.2, 2.5, 0.02,
              3.6, 0.0, 3.8,-0.06, 4.3,-0.04, 4.6, 0.06, 5.0, 0),
            CzT(A.HeadYaw, 0.0, 0, 2.65, 0.0, 2.8,-0.22, 3.0,-0.22, 3.15, 0.22, 3.4, 0.2, 3.6, 0, 5.0, 0),
            CzT(A.ChestUp, 0.0, 0, 1.55, 0.06, 1.85, 0.06, 2.5, 0, 5.0, 0),
            CzT(A.Sy,      0.0, 0, 1.55, 0.035, 1.85, 0.040, 2.5,-0.015, 2.8, 0, 4.5,-0.02, 5.0, 0),
            CzT(A.EarPerk, 0.0, 0, 1.5, 0.4, 2.4, 0.3, 3.6, 0.5, 4.3, 0.4, 5.0, 0),
            CzT(A.EarDroop,0.0, 0.2, 1.2, 0.0, 4.3, 0.0, 4.8, 0.25, 5.0, 0)); }

        // The wave. A calm, clear wake: lids up on "wake", rise, the hand raised
        // and waved until she lets it go and lowers it back, lids settling near as
        // it was before she dozed. The tail comes up with the waving, nothing
        // full; this is a calm greeting, not her enthusiasm at full strength.
        static ActClip CzWakeWave() { return CzOne("card.wake.wave", 4.4, 0.25, 0.30, CzEv(
             "wake", 0.8, "notice", 1.35, "wave", 1.9, "sleep", 4.3),
            CzT(A.Lids,    0.0,-1, 0.35,-1, 0.45,-0.5, ActEase.OutQuad, 0.55,-1, ActEase.InQuad, 0.8,-0.3, ActEase.OutQuad, 1.1,-0.3, 1.17,-1,
              ActEase.InQuad, 1.2,-1, 1.35, 0.15, ActEase.OutQuad, 3.4, 0.05, 3.8,-0.5, 4.3,-1, ActEase.InQuad, 4.4,-1),
            CzT(A.Closed,  0.0, 1, 1.3, 0, 3.5, 0, 4.4, 1),
            CzT(A.LookK,   0.0, 0, 1.2, 0.0, 1.35, 0.85, ActEase.OutCubic, 3.5, 0.85, 4.1, 0, 4.4, 0),
            CzT(A.LookX,   0.0, 0),
            CzT(A.LookY,   0.0,-0.1),
            CzT(A.Smile,   0.0, 0.5, 1.2, 0.5, 1.6, 1.4, 3.3, 1.4, 4.4, 0.6),
            CzT(A.Open,    0.0, 0, 1.5, 0, 1.7, 0.2, 2.8, 0.18, 3.1, 0, 4.4, 0),
            CzT(A.Lower,   0.0, 0, 1.5, 0.2, 3.3, 0.2, 4.4, 0),
            CzT(A.BrowUp,  0.0,-0.1, 1.3, 0.4, 1.8, 0.25, 3.3, 0.2, 4.4,-0.1),
            CzT(A.Shine,   0.0, 0, 1.4, 0.6, 3.3, 0.4, 4.4, 0),
            CzP(A.Blush,   0.0, 0, 1.5, 0.3, 3.3, 0.4, 4.4, 0),
            // the hand waves from shoulder
            CzT(A.NK,      0.0, 0, 1.6, 0.0, 1.85, 1.0, ActEase.OutQuad, 2.9, 1.0, 3.25, 0, 4.4, 0),
            CzT(A.NY,      0.0, 0.1, 1.6, 0.10, 1.9, 0.42, ActEase.OutBack, 2.9, 0.40, 3.25, 0.1, 4.4, 0),
            CzT(A.NZ,      0.0, 0.1, 3.25, 0.1, 4.4, 0),
            CzT(A.NX,      0.0, 0.08, 1.9, 0.08, CzW(2,0.15, 6,0.16,0.02), 3.25, 0.08, 4.4, 0),
            CzT(A.HeadRoll,0.0, 0, 1.6, 0.08, 3.0, 0.08, 4.0, 0.1, 4.4, 0),
            CzT(A.HeadPitch,0.0, 0.06, 1.2, 0.04, 1.4,-0.08, 3.3,-0.06, 4.0, 0.06, 4.4, 0),
            CzT(A.EarPerk, 0.0, 0, 1.3, 0.45, 3.3, 0.35, 4.4, 0),
            CzT(A.TailWag, 0.0, 0, 1.5, 1.2, 3.2, 1.0, 4.0, 0, 4.4, 0),
            CzT(A.TailRate,0.0, 0, 1.5, 2.5, 3.2, 2.5, 4.0, 0, 4.4, 0)); }

        // A small rub: a tired rub of the face with her sleeve, mid-wake, lids heavy
        // and dipping while she does it, opening again before the look around.
        static ActClip CzWakeRub() { return CzOne("card.wake.rub", 4.8, 0.25, 0.30, CzEv(
             "wake", 0.45, "yawn", 1.3, "rub", 2.3, "notice", 3.6, "sleep", 4.7),
            CzT(A.Lids,    0.0,-1, 0.30,-1, 0.45,-0.6, ActEase.OutQuad, 0.55,-1, ActEase.InQuad, 2.3,-1, 2.5,-0.45, ActEase.OutQuad,
              3.3,-0.4, 3.37,-1, ActEase.InQuad, 3.4,-1, 3.55,-0.15, ActEase.OutQuad, 3.9, -0.2, 4.4,-0.8, 4.7,-1, ActEase.InQuad, 4.8,-1),
            CzT(A.Closed,  0.0, 1, 0.6,-0.5, 2.3,-0.3, 3.6, 0, 4.8, 1),
            CzT(A.Open,    0.0, 0, 0.6, 0.03, 1.2, 0.9, ActEase.InOutSine, 1.5, 0.95, 2.0, 0.03, 2.15, 0, 4.8, 0),
            CzT(A.Round,   0.0, 0, 0.9, 0.35, 1.5, 0.4, 2.0, 0.1, 2.3, 0, 4.8, 0),
            CzT(A.Wide,    0.0, 0, 1.2, 0.12, 1.5, 0.12, 2.0, 0, 4.8, 0),
            CzT(A.Smile,   0.0, 0.5, 0.6, 0.30, 1.2, 0.1, 2.0, 0.35, 3.5, 0.4, 3.85, 1.15, 4.3, 1.0, 4.8, 0.55),
            CzT(A.Cat,     0.0, 0, 3.7, 0.0, 3.95, 0.35, 4.4, 0.30, 4.8, 0),
            CzT(A.BrowUp,  0.0,-0.1, 1.2, 0.45, 1.5, 0.5, 2.0, 0.05, 3.6, 0.15, 4.8,-0.1),
            CzT(A.BrowIn,  0.0, 0, 1.2, 0.35, 1.5, 0.4, 2.0, 0, 4.8, 0),
            CzT(A.Tears,   0.0, 0, 1.7, 0.0, 2.3, 0.35, 3.4, 0.25, 4.8, 0),
            CzP(A.Blush,   0.0, 0, 3.6, 0.0, 3.9, 0.45, 4.4, 0.35, 4.8, 0),
            CzT(A.LookK,   0.0, 0, 3.5, 0.0, 3.6, 0.7, 4.3, 0.7, 4.7, 0, 4.8, 0),
            CzT(A.LookX,   0.0, 0),
            CzT(A.LookY,   0.0,-0.1),
            // the rub: one slow stroke along the cheek with a closed sleeve, held
            // across the two beats it has
            CzT(A.NK,      0.0, 0, 0.6, 0.0, 1.1, 0.9, 1.7, 0.9, 2.05,0.3, 2.3, 0.9, 3.1, 0.9, 3.35,0.0, 4.8, 0),
            CzT(A.NH,      0.0, 0, 1.9, 0.0, 2.25,1.0, 3.35,1.0, 4.8, 0),
            CzT(A.NY,      0.0, 0.1, 1.1, 0.60,1.7, 0.65,2.05,0.25,2.3, 0.05,2.42,0.08,2.54,0.03,2.66,0.08,
             2.78,0.03,2.9,0.08,3.35,0.05,4.8,0),
            CzT(A.NX,      0.0, 0.12, 1.7, 0.12,2.1, 0.02,2.4, 0.02, CF_SWING_T,-0.02,2.8, 0.02,3.0,-0.02,3.35, 0, 4.8, 0),
            CzT(A.NZ,      0.0, 0.02, 3.35, 0.03, 4.8, 0),
            CzT(A.FK,      0.0, 0, 0.6, 0.0, 1.1, 0.9, 1.7, 0.9, 2.1, 0, 4.8, 0),
            CzT(A.FY,      0.0, 0.1, 1.1, 0.60, 1.7, 0.65, 2.1, 0.1, 4.8, 0),
            CzT(A.FX,      0.0, 0.12, 2.1, 0.12, 4.8, 0),
            CzT(A.FZ,      0.0, 0.02, 2.1, 0.02, 4.8, 0),
            CzT(A.ChestUp, 0.0, 0, 1.1, 0.08, 1.7, 0.09, 2.1, 0, 4.8, 0),
            CzT(A.Sy,      0.0, 0, 1.1, 0.05, 1.7, 0.06, 2.1,-0.02, 2.4, 0, 4.4,-0.02, 4.8, 0),
            CzT(A.HeadPitch,0.0, 0.06, 1.2,-0.18, 1.6,-0.2, 2.1, 0.03, 3.5, 0.03, 3.8,-0.05, 4.4, 0.08, 4.8, 0),
            CzT(A.Tremble, 0.0, 0, 1.2, 0, 1.35, 0.004, 1.65, 0.004, 1.8, 0, 4.8, 0),
            CzT(A.EarPerk, 0.0, 0, 1.2, 0.5, 1.8, 0.5, 2.2, 0.1, 3.7, 0.35, 4.8, 0)); }

        // A shy awakening: the eyes open over a few blinks and glance one way and
        // the other, then a bashful smile with a deep blush, a wobble, the ears
        // going back and the head turned aside.
        static ActClip CzAwakenShy() { return CzOne("scan.awaken.shy", 4.2, 0.20, 0.30, CzEv(
             "open", 1.0, "notice", 3.05, "smile", 3.4),
            CzT(A.Lids,    0.0,-1, 0.5,-1, 0.62,-0.55, ActEase.OutQuad, 0.72,-1, ActEase.InQuad, 1.0,-0.2, ActEase.OutQuad, 1.4,-0.2, 1.48,-1, ActEase.InQuad, 1.51,-1,
              1.66, 0.0, ActEase.OutQuad, 1.9, 0.0, 1.98,-1, ActEase.InQuad, 2.01,-1, 2.16, 0.15, ActEase.OutQuad, 3.0, 0.1, 3.3,-0.15, 4.2,-0.1),
            CzT(A.Closed,  0.0, 1, 1.2, 0.0, 4.2, 0),
            CzT(A.LookK,   0.0, 0, 2.2, 0.0, 2.3, 0.75, ActEase.OutCubic, 4.0, 0.75, 4.2, 0.6),
            CzT(A.LookX,   0.0, 0, 2.2, 0.0, 2.3,-0.45, ActEase.OutCubic, CF_SWING_T,-0.45, 2.7, 0.4, ActEase.OutCubic,
              2.95, 0.4, 3.05, 0, ActEase.OutCubic, 3.35, 0, 3.5, 0.5, ActEase.OutCubic, 3.8, 0.5, 3.9, 0.1, ActEase.OutCubic, 4.2, 0.3),
            CzT(A.LookY,   0.0, 0, 2.2,-0.1, 3.35,-0.1, 3.5, 0.35, 3.8, 0.35, 3.9, 0.0, 4.2, 0.15),
            CzT(A.Pupil,   0.0, 0, 1.0, 0.3, 3.0, 0.35, 4.2, 0.2),
            CzT(A.Shine,   0.0, 0, 1.0, 0.5, 3.0, 0.7, 4.2, 0.5),
            CzT(A.BrowUp,  0.0, 0, 1.0, 0.3, 2.3, 0.4, 3.0, 0.3, 4.2, 0.1),
            CzT(A.BrowIn,  0.0, 0, 3.0, 0.0, 3.4, 0.4, 4.2, 0.35),
            CzT(A.Round,   0.0, 0, 2.2, 0.0, 2.35, 0.3, 2.95, 0.25, 3.1, 0.0, 4.2, 0),
            CzT(A.Smile,   0.0, 0.5, 1.0, 0.35, 2.3, 0.3, 3.1, 0.6, 3.4, 1.05, 4.2, 1.0),
            CzT(A.Wobble,  0.0, 0, 3.3, 0, 3.5, 0.2, 4.2, 0.15),
            CzT(A.Blush,   0.0, 0, 3.1, 0.0, 3.6, 1.0, 4.2, 0.9),
            CzT(A.HeadYaw, 0.0, 0, 2.3, 0.0, 2.45,-0.22, 2.65,-0.22, 2.8, 0.22, 3.0, 0.2, 3.15, 0.0, 3.45, 0.15, 3.85, 0.15, 4.2, 0),
            CzT(A.HeadPitch,0.0, 0.06, 1.0, 0.02, 3.1,-0.04, 3.5, 0.1, 3.85, 0.08, 4.2, 0),
            CzT(A.HeadRoll,0.0, 0, 3.3, 0.0, 3.5, 0.10, 4.2, 0 ),
            CzT(A.EarPerk, 0.0, 0, 1.0, 0.30, 2.3, 0.5, 3.3, 0.40, 3.5, 0, 4.2, 0 ),
            CzT(A.EarDroop,0.0, 0, 3.3, 0.0, 3.5, 0.25, 4.2, 0),
            CzT(A.Sy,      0.0, 0, 0.3, 0.02, 0.8, -0.01, 1.3, 0.015, 1.8, 0, 4.2, 0)); }

        // A delighted awakening, eyes brightening (from the start doze, eyes open
        // shy then opening wider, pupil and shine up), ears lifted, tail up,
        // pitched up once as delight runs through him.
        static ActClip CzAwakenDelight() { return CzOne("scan.awaken.delight", 4.0, 0.20, 0.30, CzEv(
             "open", 0.95, "notice", 2.9, "smile", 3.3),
            CzT(A.Lids,    0.0,-1, 0.45,-1, 0.57,-0.5, ActEase.OutQuad, 0.67,-1, ActEase.InQuad, 0.95,-0.1, ActEase.OutQuad, 1.3,-0.1, 1.38,-1, ActEase.InQuad, 1.41,-1,
              1.56, 0.05, ActEase.OutQuad, 1.8, 0.05, 1.88,-1, ActEase.InQuad, 1.91,-1, 2.06, 0.15, ActEase.OutQuad, 2.85, 0.15, 2.95, 0.6, ActEase.OutQuad, 3.3, 0.5,
              3.42,-1, ActEase.InQuad, 3.75,-1, 3.95, 0.0, ActEase.OutQuad, 4.0, 0),
            CzT(A.Closed,  0.0, 1, 1.2, 0.0, 3.3,-1, 4.0,-1),
            CzT(A.LookK,   0.0, 0, 2.1, 0.0, 2.2, 0.7, ActEase.OutCubic, 3.9, 0.7, 4.0, 0.5),
            CzT(A.LookX,   0.0, 0, 2.1, 0.0, 2.2, 0.45, ActEase.OutCubic, 2.5, 0.45, CF_SWING_T,-0.4, ActEase.OutCubic, 2.8,-0.4, 2.9, 0, ActEase.OutCubic, 4.0, 0),
            CzT(A.LookY,   0.0, 0, 2.9,-0.1, 4.0,-0.1),
            CzT(A.Pupil,   0.0, 0, 1.0, 0.3, 2.95, 0.55, 4.0, 0.3),
            CzT(A.Shine,   0.0, 0, 1.0, 0.5, 2.95, 1.0, 4.0, 0.6),
            CzT(A.BrowUp,  0.0, 0, 1.0, 0.3, 2.85, 0.3, 2.95, 0.8, ActEase.OutQuad, 3.5, 0.5, 4.0, 0.2),
            CzT(A.Round,   0.0, 0, 2.2, 0.0, 2.3, 0.3, 2.85, 0.25, 2.95, 0.5, 3.15, 0, 4.0, 0),
            CzT(A.Open,    0.0, 0, 2.85, 0.0, 2.95, 0.3, 3.3, 0.3, 3.8, 0.15, 4.0, 0.1),
            CzT(A.Smile,   0.0, 0.5, 1.0, 0.35, 2.85, 0.4, 2.95, 0.9, 3.3, 1.55, 4.0, 1.35),
            CzT(A.Wide,    0.0, 0, 3.1, 0.0, 3.3, 0.12, 4.0, 0.1),
            CzT(A.Blush,   0.0, 0, 3.0, 0.0, 3.4, 0.6, 4.0, 0.5),
            CzT(A.HeadYaw, 0.0, 0, 2.15, 0.0, 2.3, 0.22, 2.5, 0.22, 2.65,-0.22, 2.8,-0.2, 2.95, 0, 4.0, 0),
            CzT(A.HeadPitch,0.0, 0.06, 1.0, 0.02, 2.95,-0.1, 3.5,-0.06, 4.0, 0),
            CzT(A.Up,      0.0, 0, 3.0, 0.0, 3.15, 0.06, ActEase.OutQuad, 3.32, 0, ActEase.InQuad, 4.0, 0),
            CzT(A.Sy,      0.0, 0, 0.3, 0.02, 0.8, -0.01, 2.95, -0.03, 3.12, 0.05, 3.35, -0.04, 3.5, 0, 4.0, 0),
            CzT(A.EarPerk, 0.0, 0, 1.0, 0.3, 2.95, 0.9, 3.8, 0.6, 4.0, 0),
            CzT(A.TailWag, 0.0, 0, 2.95, 0.0, 3.1, 2.0, 3.9, 1.8, 4.0, 0),
            CzT(A.TailRate,0.0, 0, 2.95, 0.0, 3.1, 4.5, 3.9, 4.0, 4.0, 0)); }

        // A wondering awakening toward the light: eyes open, lashes up, the body
        // tipping back a touch and the look going up, then the head comes back down to a smile and a small wave.
        static ActClip CzAwakenWonder() { return CzOne("scan.awaken.wonder", 4.4, 0.20, 0.30, CzEv(
             "open", 1.1, "notice", 2.7, "smile", 3.7, "wave", 3.75),
            CzT(A.Lids,    0.0,-1, 0.55,-1, 0.68,-0.6, ActEase.OutQuad, 0.78,-1, ActEase.InQuad, 1.1,-0.25, ActEase.OutQuad, 1.45,-0.25, 1.53,-1, ActEase.InQuad, 1.56,-1,
              1.71, 0.0, ActEase.OutQuad, 1.95, 0.0, 2.03,-1, ActEase.InQuad, 2.06,-1, 2.21, 0.2, ActEase.OutQuad, 2.9, 0.45, 4.4, 0.2),
            CzT(A.Closed,  0.0, 1, 1.2, 0.0, 4.4, 0),
            CzT(A.LookK,   0.0, 0, 2.2, 0.0, 2.3, 0.70, ActEase.OutCubic, 4.2, 0.70, 4.4, 0.5),
            CzT(A.LookX,   0.0, 0, 2.2, 0.0, 2.3, 0.35, ActEase.OutCubic, 2.55, 0.35, 2.7, 0, ActEase.OutCubic, 4.4, 0),
            CzT(A.LookY,   0.0, 0, 2.2,-0.4, 2.55,-0.4, 2.7,-0.05, 4.4,-0.05),
            CzT(A.Pupil,   0.0, 0, 1.1, 0.3, 2.9, 0.6, 4.4, 0.35),
            CzT(A.Shine,   0.0, 0, 1.1, 0.5, 2.9, 1.0, 4.4, 0.6),
            CzT(A.Round,   0.0, 0, 2.2, 0.0, 2.5, 0.55, 3.2, 0.5, 3.5, 0.0, 4.4, 0),
            CzT(A.Open,    0.0, 0, 2.2, 0.0, 2.5, 0.2, 3.2, 0.18, 3.45, 0.0, 4.4, 0),
            CzT(A.Smile,   0.0, 0.5, 1.1, 0.35, 2.5, 0.3, 3.2, 0.35, 3.7, 1.25, 4.4, 1.2),
            CzT(A.Lower,   0.0, 0, 3.5, 0, 3.8, 0.18, 4.4, 0.15),
            CzT(A.BrowUp,  0.0, 0, 1.1, 0.3, 2.5, 0.65, 3.5, 0.5, 4.4, 0.2),
            CzT(A.BrowIn,  0.0, 0, 2.5, 0.2, 3.5, 0.2, 4.4, 0.05),
            CzT(A.Blush,   0.0, 0, 3.5, 0, 3.9, 0.5, 4.4, 0.45),
            // the hand comes up on "wave" and waves across two beats
            CzT(A.NK,      0.0, 0, 3.55, 0, 3.75, 0.8, 4.15, 0.8, 4.35, 0, 4.4, 0),
            CzT(A.NY,      0.0, 0.25, 4.35, 0.25, 4.4, 0),
            CzT(A.NZ,      0.0, 0.12, 4.35, 0.12, 4.4, 0),
            CzT(A.NX,      0.0, 0.04, 3.8, 0.04, 3.9, 0.12, 4.0, 0.04, 4.1, 0.12, 4.2, 0.04, 4.35, 0.04, 4.4, 0),
            CzT(A.HeadPitch,0.0, 0.06, 1.1, 0.02, 2.3,-0.12, CF_SWING_T,-0.12, 2.8,-0.04, 4.4, 0),
            CzT(A.HeadRoll,0.0, 0, 2.8, 0.0, 3.1, 0.14, 3.8, 0.1, 4.4, 0),
            CzT(A.EarPerk, 0.0, 0, 1.1, 0.30, 2.5, 0.6, 4.4, 0)); }
        // CfMakePat and CfMakeWeave: a potter's touch and a weaver's touch authored
        // as clips. Each brings what it moves back to rest by the end of its own
        // length, so there is no flat tail to fix afterward.

        static ActClip CfMakePat() { return VzOne("craft.make.pat", 0.95, VzEv(
             "set", 0.30, "pat", 0.5, "pat", 0.68),
            AX.Join(AX.Tr(
                VzT(A.Crouch,  0, 0, 0.2, 0.18, 0.80, 0.18, 0.95, 0),
                VzT(A.Pitch,   0, 0, 0.2, 10,   0.80, 10,   0.95, 0),
                VzT(A.Lean,    0, 0, 0.2, 0.1,  0.80, 0.1,  0.95, 0),
                VzT(A.HeadPitch,0,0, 0.2,0.25, 0.46,0.25, 0.5,0.34, 0.58,0.22,
                                          0.64,0.25, 0.68,0.34, 0.76,0.2, 0.95,0),
                VzT(A.Sy,      0, 0, 0.48, 0, 0.52,-0.035, 0.6, 0, 0.66, 0,
                                          0.70,-0.035, 0.78,0,0.95, 0),
                VzT(A.EarPerk, 0, 0, 0.2, 0.30, 0.80, 0.30, 0.95, 0),
                VzT(A.TailWag, 0, 0, 0.25,0.7,  0.80, 0.7,  0.95, 0),
                VzT(A.TailRate,0, 0, 0.25,3,   0.80, 3,    0.95, 0),
                VzT(A.Smile,   0, 1, 0.2, 0.8, 0.72, 0.85, 0.95, 1.15),
                VzT(A.BrowKnit,0, 0, 0.2, 0.25,0.72, 0.25, 0.95, 0),
                VzT(A.Tongue,  0, 0, 0.22,0.35,0.70, 0.35, 0.86, 0),
                VzT(A.Lids,    0, 0, 0.20,-0.12,0.72,-0.12,0.95, 0),
                VzT(A.Lower,   0, 0, 0.20, 0.18,0.72, 0.18, 0.95, 0.12),
                VzT(A.NY,      0, 0, 0.18, 0, 0.46, 0, 0.50,-0.08, 0.56, 0,
                                   0.64, 0, 0.68,-0.08,0.74, 0,0.95,0),
                VzT(A.FY,      0, 0, 0.18, 0, 0.48, 0, 0.52,-0.08, 0.58, 0,
                                   0.66, 0, 0.70,-0.08,0.76, 0,0.95,0)),
            HhKZ(0.95, 0.16, 0.78, 0.88, 1.0, 0.3, -0.05))); }
        /// <summary>
        /// The weaving touch is built like CfMakePat: each track starts at 0 and has its last key
        /// at 1.00, the length passed to VzOne. The body settles into a crouch pitched at 8 by 0.20
        /// and holds it until 0.82. Roll swings through -3.5, 3.5 and -3.5 at 0.40, 0.55 and 0.70,
        /// while HeadYaw moves against it, at 0.20, -0.2 and 0.16. NZ and FZ follow the same
        /// pattern, 0.30, 0.4, 0.24, 0.4, 0.30, with FZ running 0.04 later through 0.72. Both then
        /// hold 0.30 until 0.90 and drop to 0 at 1.00, where Smile alone ends at 1.15.
        /// </summary>
        static ActClip CfMakeWeave() { return VzOne("craft.make.weave", 1.0, VzEv(
             "tuck", 0.30, "weave", 0.52, "weave", 0.72),
            AX.Join(AX.Tr(
                VzT(A.Crouch,  0, 0, 0.20, 0.14, 0.82, 0.14, 1.00, 0),
                VzT(A.Pitch,   0, 0, 0.20, 8,   0.82, 8,   1.00, 0),
                VzT(A.Lean,    0, 0, 0.20, 0.1,  0.82, 0.1,  1.00, 0),
                VzT(A.Roll,    0, 0, 0.25, 0, 0.40,-3.5, 0.55,3.5, 0.70,-3.5,
                                       0.84, 0, 1.00, 0),
                VzT(A.HeadYaw, 0, 0, 0.25, 0, 0.40, 0.20, 0.55,-0.2, 0.70, 0.16,
                                       0.84, 0, 1.00, 0),
                VzT(A.HeadPitch,0,0, 0.20,0.22,0.84,0.22, 1.00, 0),
                VzT(A.EarPerk, 0, 0, 0.20, 0.25, 0.84, 0.25, 1.00, 0),
                VzT(A.TailWag, 0, 0, 0.25, 0.6, 0.84, 0.6, 1.00, 0),
                VzT(A.TailRate,0, 0, 0.25, 3,   0.84, 3,   1.00, 0),
                VzT(A.Smile,   0, 1, 0.20, 0.82, 0.78,0.88, 1.00, 1.15),
                VzT(A.Tongue,  0, 0, 0.24, 0.40, 0.74,0.40, 0.90, 0),
                VzT(A.BrowKnit,0, 0, 0.20, 0.22, 0.78,0.22, 1.00, 0),
                VzT(A.Lids,    0, 0, 0.20,-0.15, 0.78,-0.15,1.00, 0),
                VzT(A.LookY,   0, 0, 0.20, 0.35, 0.84, 0.35,1.00, 0),
                VzT(A.LookK,   0, 0, 0.20, 0.5, 0.84, 0.5, 1.00, 0),
                VzT(A.NZ,      0, 0.3, 0.30, 0.30, 0.42, 0.4, 0.56, 0.24, 0.68, 0.4,
                                       0.80, 0.30, 0.90,0.30, 1.00,0),
                VzT(A.FZ,      0, 0.3, 0.34, 0.30, 0.46, 0.4, 0.60, 0.24, 0.72, 0.4,
                                       0.82,0.30, 0.90,0.30, 1.00,0),
                VzT(A.NX,      0, -0.06, 0.9, -0.06, 1.0, 0),
                VzT(A.FX,      0, -0.06, 0.9, -0.06, 1.0, 0),
                VzT(A.NY,      0, 0.03, 0.9, 0.03, 1.0, 0),
                VzT(A.FY,      0, 0.03, 0.9, 0.03, 1.0, 0)),
            HhK(1.0, 0.16, 0.82, 0.9, 1.0))); }

    }
}
