/*
 * Builds the arena animation clips of the Library partial class out of compact keyframe lists.
 * Small helpers turn flat (time, value) float arrays into ActKey arrays and ActTracks. They also
 * add constant tracks, identical pairs of tracks and sine-swing tracks, and wrap track sets into
 * clips whose fade-in and fade-out they overwrite. ArenaIntro, ArenaStance and ArenaWindup then
 * register named clip sets, one per fight phase, through Group and GroupW. The literal key lists
 * here run from time 0 to time 1 whatever the clip's length in seconds.
 */
using System;

namespace Buddies.Body.Kit
{
    // Arena animations.
    public static partial class Library
    {
        private static bool _loaded;

        /// <summary>
        /// Turns a flat list of (time, value) pairs into one track for channel ch. For example,
        /// ArenaT(A.Pupil, 0f, 0f, 1f, -0.1f) yields two keys, (0, 0) and (1, -0.1). A malformed
        /// literal throws ArgumentException from ArenaKeys at the moment its clip is built.
        /// </summary>
        static ActTrack ArenaT(A ch, params float[] tv) { return AX.T(ch, ArenaKeys(tv)); }
        /// <summary>
        /// Holds the channel at v for the whole clip by keying the same value at time 0 and time 1,
        /// as with A.Closed at -1 in fight.intro.wave.
        /// </summary>
        static ActTrack ArenaC(A ch, float v) { return AX.T(ch, new ActKey[] { AX.K(0f, v), AX.K(1f, v) }); }

        /// <summary>
        /// Key i takes tv[2i] as its time and tv[2i+1] as its value. Times are neither sorted nor
        /// range-checked here, so keys keep exactly the order they are written in.
        /// </summary>
        static ActKey[] ArenaKeys(float[] tv)
        {
            // Rejects null, fewer than two entries, or an odd count (low bit of Length set).
            // Without the odd-count check, the integer Length / 2 below would silently drop a
            // trailing time that has no value.
            if (tv == null || tv.Length < 2 || (tv.Length & 1) != 0)
                throw new ArgumentException("ActLib.Arena: keys come in (t, v) pairs");
            // Example: six floats (0, 0, 0.5, 1, 1, 0) give three keys, at times 0, 0.5 and 1.
            var k = new ActKey[tv.Length / 2];
            for (int i = 0; i < k.Length; i++) k[i] = new ActKey(tv[2 * i], tv[2 * i + 1]);
            return k;
        }

        // both bodies, same keys
        static ActTrack[] ArenaBoth(A lead, A other, params float[] tv)
        {
            // ArenaKeys runs once per track, so lead and other get separate arrays holding equal
            // keys rather than one shared array. fight.intro.knuckles uses this to key A.NX with
            // A.FX, A.NY with A.FY, and so on, in step.
            return new[] { AX.T(lead, ArenaKeys(tv)), AX.T(other, ArenaKeys(tv)) };
        }

        const double CF_SWING_T = 2.6;

        // settle (in, hold), n sine swings, settle (hold, out)
        static ActTrack ArenaOsc(A ch, float v0, float t0, float t1, int n, float a, float b, float t2, float v1)
        {
            // The slot count is the start key, plus n + 1 swing keys, plus an optional settle key
            // at t2, plus an optional end key at 1. The two conditions match the two ifs below, so
            // every slot is filled. For the wave call (n 5, t2 0.88) that is 1 + 6 + 1 + 1 = 9.
            var k = new ActKey[1 + (n + 1) + (t2 > t1 ? 1 : 0) + (t2 < 1 ? 1 : 0)];
            int i = 0;
            // The clip starts at v0 and ramps toward the first swing value a, which is reached at
            // t0.
            k[i++] = new ActKey(0f, v0);
            // Spaces n + 1 keys evenly from t0 to t1, alternating a (even s) and b (odd s), which
            // gives n sweeps. (t1 - t0) * s is already a float, so dividing by n does not
            // truncate. For the wave (t0 0.57, t1 0.82, n 5), the times are 0.57, 0.62, 0.67,
            // 0.72, 0.77 and 0.82, and the values alternate 0.13 and -0.13.
            for (int s = 0; s <= n; s++)
                k[i++] = new ActKey(t0 + (t1 - t0) * s / n, (s & 1) == 0 ? a : b, ActEase.InOutSine);
            // When t2 is not after t1, this key is skipped and the last swing moves straight
            // toward v1 at time 1.
            if (t2 > t1) k[i++] = new ActKey(t2, v1);
            // This key holds v1 from t2 to the end. It is skipped when t2 is 1 or more, in which
            // case the settle key at t2 is the last key.
            if (t2 < 1f) k[i++] = new ActKey(1f, v1);
            return AX.T(ch, k);
        }

        // per-clip overrides of the library fades
        static ActClip ArenaFade(ActClip c, float fadeIn, float fadeOut)
        {
            // Replaces whatever fades the AX builder set and returns the clip, so each builder
            // below can be written as one expression.
            c.FadeIn = fadeIn; c.FadeOut = fadeOut; return c;
        }
        /// <summary>
        /// Builds a one-shot clip with caller-chosen fades. Every clip in this file goes through
        /// this method or ArenaOneEv, for example fight.windup.* at 0.06 in and 0.12 out.
        /// </summary>
        static ActClip ArenaOne(string id, float dur, float fadeIn, float fadeOut, params ActTrack[] tracks)
        {
            return ArenaFade(AX.Clip(id, dur, tracks), fadeIn, fadeOut);
        }
        /// <summary>
        /// Works like ArenaOne but also passes timed events to AX.Clip. Here tracks is a plain
        /// array because the params slot holds the events, which is why fight.intro.roar wraps its
        /// tracks in AX.Tr.
        /// </summary>
        static ActClip ArenaOneEv(string id, float dur, float fadeIn, float fadeOut, ActTrack[] tracks, params ActEvent[] ev)
        {
            return ArenaFade(AX.Clip(id, dur, tracks, ev), fadeIn, fadeOut);
        }
        /// <summary>
        /// Builds a looping clip whose fades are fixed at 0.2 in and 0.3 out.
        /// </summary>
        static ActClip ArenaLoop(string id, float dur, params ActTrack[] tracks)
        {
            return ArenaFade(AX.Loop(id, dur, tracks), 0.2f, 0.3f);
        }
        /// <summary>
        /// Builds an AX.Hold clip with a caller-chosen fade-in and a fixed 0.3 fade-out.
        /// </summary>
        static ActClip ArenaHold(string id, float dur, float fadeIn, params ActTrack[] tracks)
        {
            return ArenaFade(AX.Hold(id, dur, tracks), fadeIn, 0.3f);
        }

        // the face pair of each expression clip: toward the opponent, then back to front
        static ActTrack[] ArenaLookCam(params float[] lookK)
        {
            // Returns three tracks. LookK follows the caller's pairs, while LookX and LookY are
            // held at 0 and -0.1 for the whole clip. In fight.stance.touch.glance, LookK climbs
            // from 0 to 1 between 0.1 and 0.2, holds until 0.72, and is back at 0 by 0.85.
            return new[] { ArenaT(A.LookK, lookK), ArenaC(A.LookX, 0f), ArenaC(A.LookY, -0.1f) };
        }

        /// <summary>
        /// Registers five 1.7 s clips under fight.intro, each with 0.08 in and 0.3 out. Face
        /// channels start at 0, except Smile, which starts at 1 in every clip of this file. The
        /// "roar" event at 0.52 lands on the key where BrowIn reaches -1, BrowKnit 0.8 and LidTilt
        /// 1. In the wave, Lids dips to -1 at 0.49, while LookK is turning between 0.46 and 0.52.
        /// In the pump, the Crouch peaks at 0.6 and 0.73 fall on the NY lows of -0.2, one dip per
        /// shake.
        /// </summary>
        static void ArenaIntro()
        {
            // an open-mouthed roar: pinned eyelids, knitted brows, chest swell, a sway
            Group("fight.intro", new[] {
                ArenaOneEv("fight.intro.roar", 1.7f, 0.08f, 0.3f,
                    AX.Tr(
                        // wide, staring eyes into the peak, then a snarling squint at the roar
                        ArenaT(A.Lids, 0f, 0f, 0.2f, 0.3f, 0.45f, 0.2f, 0.5f, 0.25f, 0.78f, 0.2f, 0.9f, -0.1f, 1f, 0f),
                        ArenaT(A.BrowUp, 0f, 0f, 0.2f, 0.5f, 0.45f, 0.2f, 0.52f, -0.1f, 0.8f, -0.1f, 1f, 0f),
                        // fury on the peak
                        ArenaT(A.BrowIn, 0f, 0f, 0.45f, -0.2f, 0.52f, -1f, 0.8f, -1f, 0.92f, -0.6f, 1f, -0.4f),
                        ArenaT(A.BrowKnit, 0f, 0f, 0.45f, 0f, 0.52f, 0.8f, 0.8f, 0.8f, 1f, 0.3f),
                        ArenaT(A.LidTilt, 0f, 0f, 0.45f, 0f, 0.52f, 1f, 0.8f, 1f, 1f, 0.5f),
                        ArenaT(A.Smile, 0f, 1f, 0.2f, 1.3f, 0.45f, 1.2f, 0.52f, 0.4f, 0.8f, 0.4f, 0.9f, 1.2f, 1f, 1.2f),
                        // mouth thrown wide open on the peak
                        ArenaT(A.Open, 0f, 0f, 0.2f, 0.2f, 0.45f, 0.15f, 0.5f, 0.7f, 0.55f, 1f, 0.72f, 0.95f, 0.8f, 1f, 0.9f, 0.3f, 1f, 0.2f),
                        ArenaT(A.Wide, 0f, 0f, 0.45f, 0f, 0.55f, 0.8f, 0.8f, 0.85f, 0.9f, 0.3f, 1f, 0.2f),
                        ArenaT(A.Square, 0f, 0f, 0.45f, 0f, 0.53f, 0.8f, 0.8f, 0.8f, 0.9f, 0.1f, 1f, 0f),
                        ArenaT(A.Teeth, 0f, 0f, 0.45f, 0f, 0.55f, 0.6f, 0.85f, 0.6f, 1f, 0.5f),
                        ArenaT(A.Pupil, 0f, 0f, 0.45f, 0f, 0.52f, -0.4f, 0.8f, -0.4f, 1f, -0.1f),
                        ArenaT(A.ChestUp, 0f, 0f, 0.45f, 0f, 0.55f, 0.15f, 0.8f, 0.15f, 1f, 0f),
                        ArenaT(A.HeadPitch, 0f, 0f, 0.45f, 0.05f, 0.55f, -0.25f, 0.8f, -0.22f, 1f, 0f),
                        ArenaT(A.Lean, 0f, 0f, 0.45f, 0f, 0.55f, -0.05f, 0.8f, -0.05f, 1f, 0f),
                        // the rage hangs on the peak, then tails off
                        ArenaT(A.Tremble, 0f, 0f, 0.52f, 0f, 0.56f, 0.012f, 0.78f, 0.012f, 0.84f, 0f, 1f, 0f),
                        ArenaT(A.NY, 0f, 0f, 0.45f, 0f, 0.55f, 0.1f, 0.8f, 0.1f, 1f, 0f),
                        ArenaT(A.FY, 0f, 0f, 0.45f, 0f, 0.55f, 0.1f, 0.8f, 0.1f, 1f, 0f),
                        ArenaT(A.NK, 0f, 0f, 0.45f, 0f, 0.55f, 0.4f, 0.8f, 0.4f, 1f, 0f),
                        ArenaT(A.FK, 0f, 0f, 0.45f, 0f, 0.55f, 0.4f, 0.8f, 0.4f, 1f, 0f),
                        ArenaT(A.EarL, 0f, 0f, 0.45f, 0f, 0.55f, 0.35f, 0.8f, 0.35f, 1f, 0f),
                        ArenaT(A.EarR, 0f, 0f, 0.45f, 0f, 0.55f, 0.35f, 0.8f, 0.35f, 1f, 0f),
                        ArenaT(A.TailWag, 0f, 0f, 0.45f, 0f, 0.55f, 1.5f, 0.85f, 1.5f, 1f, 0f)),
                    AX.Ev("roar", 0.52f)),
                ArenaOne("fight.intro.nod", 1.7f, 0.08f, 0.3f,
                    ArenaT(A.Lids, 0f, 0f, 0.2f, -0.1f, 0.45f, -0.15f, 0.6f, -0.4f, 0.9f, -0.35f, 1f, -0.3f),
                    ArenaT(A.LidTilt, 0f, 0f, 0.45f, 0.1f, 0.6f, 0.35f, 1f, 0.3f),
                    // one brow up, one down: the familiar flat judgement
                    ArenaT(A.BrowAsym, 0f, 0f, 0.45f, 0f, 0.6f, 0.5f, 1f, 0.45f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.2f, -0.3f, 1f, -0.3f),
                    ArenaT(A.Smile, 0f, 1f, 0.2f, 0.9f, 0.5f, 0.9f, 0.62f, 1f, 1f, 1f),
                    ArenaT(A.Skew, 0f, 0f, 0.5f, 0.2f, 0.62f, 0.85f, 1f, 0.8f),
                    // slit pupils during the sizing-up
                    ArenaT(A.Cat, 0f, 0f, 0.55f, 0f, 0.65f, 0.2f, 1f, 0.2f),
                    ArenaT(A.Pupil, 0f, 0f, 1f, -0.1f),
                    ArenaT(A.HeadPitch, 0f, 0f, 0.45f, 0f, 0.55f, 0.25f, 0.66f, -0.06f, 0.76f, 0.02f, 0.85f, 0f, 1f, 0f),
                    ArenaT(A.ChestUp, 0f, 0f, 0.45f, 0f, 0.6f, 0.08f, 0.9f, 0.08f, 1f, 0f),
                    ArenaT(A.Lean, 0f, 0f, 0.45f, 0f, 0.6f, -0.04f, 0.9f, -0.04f, 1f, 0f),
                    ArenaT(A.HeadTilt, 0f, 0f, 0.55f, 0f, 0.7f, -0.06f, 0.9f, -0.06f, 1f, 0f)),
                ArenaOne("fight.intro.wave", 1.7f, 0.08f, 0.3f, // the arm rises, waves, drops
                    AX.Join(
                        ArenaLookCam(0f, 0f, 0.46f, 0f, 0.52f, 1f, 0.9f, 1f, 1f, 0f),
                        AX.Tr(
                            ArenaT(A.Smile, 0f, 1f, 0.15f, 1.4f, 0.5f, 1.5f, 0.9f, 1.5f, 1f, 1.3f),
                            ArenaT(A.Open, 0f, 0f, 0.15f, 0.3f, 0.45f, 0.35f, 0.55f, 0.25f, 0.9f, 0.28f, 1f, 0.15f),
                            ArenaT(A.Lower, 0f, 0f, 0.15f, 0.25f, 1f, 0.28f),
                            ArenaT(A.BrowUp, 0f, 0f, 0.15f, 0.4f, 1f, 0.35f),
                            ArenaT(A.Blush, 0f, 0f, 0.5f, 0.35f, 1f, 0.4f),
                            ArenaT(A.Lids, 0f, 0f, 0.46f, 0.1f, 0.49f, -1f, 0.53f, 0.15f, 1f, 0.1f),
                            ArenaT(A.Wink, 0f, 0f, 0.78f, 0f, 0.82f, 0.9f, 0.9f, 0.9f, 0.94f, 0f, 1f, 0f),
                            ArenaC(A.Closed, -1f),
                            ArenaT(A.NY, 0f, 0f, 0.46f, 0f, 0.52f, 0.3f, 0.88f, 0.3f, 1f, 0f),
                            // the wave itself, five sweeps
                            ArenaOsc(A.NX, 0f, 0.57f, 0.82f, 5, 0.13f, -0.13f, 0.88f, 0f),
                            ArenaT(A.NZ, 0f, 0f, 0.5f, 0f, 0.55f, 0.08f, 0.88f, 0.08f, 1f, 0f),
                            ArenaT(A.NK, 0f, 0f, 0.46f, 0f, 0.52f, 1f, 0.88f, 1f, 1f, 0f),
                            AX.T(A.Up, AX.K(0f, 0f), AX.K(0.5f, 0f), AX.K(0.56f, 0.04f, ActEase.OutQuad), AX.K(0.62f, 0f, ActEase.InQuad), AX.K(0.7f, 0.035f, ActEase.OutQuad), AX.K(0.76f, 0f, ActEase.InQuad), AX.K(1f, 0f)),
                            ArenaT(A.Sy, 0f, 0f, 0.5f, 0f, 0.53f, -0.04f, 0.56f, 0.03f, 0.62f, -0.04f, 0.66f, 0.03f, 0.76f, -0.03f, 0.8f, 0f, 1f, 0f),
                            ArenaT(A.HeadTilt, 0f, 0f, 0.5f, 0f, 0.6f, 0.1f, 0.85f, 0.1f, 1f, 0f),
                            ArenaT(A.TailWag, 0f, 0f, 0.45f, 0f, 0.55f, 2f, 0.9f, 2f, 1f, 0f),
                            ArenaT(A.TailRate, 0f, 0f, 0.45f, 0f, 0.55f, 3f, 0.9f, 3f, 1f, 0f)))),
                ArenaOne("fight.intro.knuckles", 1.7f, 0.08f, 0.3f, // both arms rise together, hold, drop
                    AX.Join(
                        AX.Tr(
                            ArenaT(A.BrowIn, 0f, 0f, 0.2f, -0.5f, 1f, -0.5f),
                            ArenaT(A.LidTilt, 0f, 0f, 0.2f, 0.45f, 1f, 0.45f),
                            // mischief: half-closed slits, a grin peaking mid-swagger, a smirk held
                            ArenaT(A.Lids, 0f, 0f, 0.2f, -0.15f, 0.62f, -0.5f, 0.7f, -0.15f, 1f, -0.15f),
                            ArenaT(A.Smile, 0f, 1f, 0.2f, 0.7f, 0.55f, 0.8f, 0.63f, 1.1f, 0.72f, 0.9f, 1f, 0.9f),
                            ArenaT(A.Skew, 0f, 0f, 0.2f, 0.4f, 1f, 0.45f),
                            ArenaT(A.Teeth, 0f, 0f, 0.55f, 0f, 0.62f, 0.6f, 0.72f, 0f, 1f, 0f),
                            ArenaT(A.Open, 0f, 0f, 0.55f, 0f, 0.62f, 0.2f, 0.72f, 0f, 1f, 0f),
                            ArenaT(A.Sy, 0f, 0f, 0.6f, 0f, 0.63f, -0.04f, 0.66f, 0.02f, 0.7f, 0f, 1f, 0f),
                            ArenaT(A.HeadRoll, 0f, 0f, 0.6f, 0f, 0.64f, 0.12f, 0.7f, -0.04f, 0.76f, 0f, 1f, 0f),
                            ArenaT(A.ChestUp, 0f, 0f, 0.72f, 0f, 0.8f, 0.08f, 0.9f, 0f, 1f, 0f)),
                        ArenaBoth(A.NX, A.FX, 0f, 0f, 0.46f, 0f, 0.54f, -0.16f, 0.72f, -0.16f, 0.8f, -0.05f, 0.9f, 0f, 1f, 0f),
                        ArenaBoth(A.NY, A.FY, 0f, 0f, 0.46f, 0f, 0.54f, 0.04f, 0.72f, 0.04f, 0.8f, 0.1f, 0.9f, 0f, 1f, 0f),
                        ArenaBoth(A.NZ, A.FZ, 0f, 0f, 0.46f, 0f, 0.54f, 0.18f, 0.72f, 0.18f, 0.8f, 0.36f, 0.9f, 0.1f, 1f, 0f),
                        ArenaBoth(A.NK, A.FK, 0f, 0f, 0.46f, 0f, 0.54f, 1f, 0.86f, 1f, 0.96f, 0f, 1f, 0f))),
                ArenaOne("fight.intro.pump", 1.7f, 0.08f, 0.3f, // the fist shake
                    ArenaT(A.Lids, 0f, 0f, 0.2f, 0.3f, 0.45f, 0.2f, 0.5f, -0.35f, 0.9f, -0.3f, 1f, -0.1f),
                    ArenaT(A.Lower, 0f, 0f, 0.45f, 0f, 0.52f, 0.3f, 0.9f, 0.3f, 1f, 0.1f),
                    ArenaT(A.BrowUp, 0f, 0f, 0.2f, 0.4f, 0.45f, 0.3f, 0.52f, -0.1f, 1f, 0f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.45f, 0f, 0.52f, -0.45f, 0.9f, -0.4f, 1f, -0.2f),
                    ArenaT(A.Smile, 0f, 1f, 0.2f, 1.4f, 0.5f, 1.5f, 0.9f, 1.5f, 1f, 1.3f),
                    ArenaT(A.Open, 0f, 0f, 0.2f, 0.3f, 0.45f, 0.2f, 0.52f, 0.45f, 0.62f, 0.3f, 0.7f, 0.45f, 0.8f, 0.3f, 1f, 0.1f),
                    ArenaT(A.Wide, 0f, 0f, 0.45f, 0.1f, 0.52f, 0.35f, 0.9f, 0.3f, 1f, 0.1f),
                    ArenaT(A.Teeth, 0f, 0f, 0.45f, 0.2f, 0.52f, 0.8f, 0.9f, 0.8f, 1f, 0.4f),
                    // the shake: arm up, two shakes, down
                    AX.T(A.NY, AX.K(0f, 0f), AX.K(0.46f, 0f), AX.K(0.53f, 0.22f, ActEase.OutQuad), AX.K(0.6f, -0.2f, ActEase.InQuad), AX.K(0.66f, 0.18f, ActEase.OutQuad), AX.K(0.73f, -0.2f, ActEase.InQuad), AX.K(0.82f, 0f), AX.K(1f, 0f)),
                    ArenaT(A.NZ, 0f, 0f, 0.46f, 0f, 0.53f, 0.1f, 0.82f, 0.1f, 1f, 0f),
                    ArenaT(A.NX, 0f, 0f, 0.53f, -0.04f, 0.82f, -0.04f, 1f, 0f),
                    ArenaT(A.NK, 0f, 0f, 0.46f, 0f, 0.52f, 1f, 0.84f, 1f, 0.95f, 0f, 1f, 0f),
                    // crouch with each shake
                    ArenaT(A.Crouch, 0f, 0f, 0.55f, 0f, 0.6f, 0.08f, 0.64f, 0f, 0.7f, 0f, 0.73f, 0.08f, 0.78f, 0f, 1f, 0f),
                    ArenaT(A.Sy, 0f, 0f, 0.58f, 0f, 0.6f, -0.03f, 0.64f, 0f, 0.71f, 0f, 0.73f, -0.03f, 0.77f, 0f, 1f, 0f),
                    ArenaT(A.TailWag, 0f, 0f, 0.45f, 0f, 0.55f, 2.2f, 0.9f, 2.2f, 1f, 0f),
                    ArenaT(A.TailRate, 0f, 0f, 0.45f, 0f, 0.55f, 3.5f, 0.9f, 3.5f, 1f, 0f))
            });
        }

        /// <summary>
        /// Every track in these four clips returns to its starting value at time 1 (0, or 1 for
        /// Smile), so each clip ends in the pose it began from. Bounce makes two hops: Up reaches
        /// 0.05 at 0.22 and 0.46, and NY peaks at the same times.
        /// </summary>
        static void ArenaStance()
        {
            // The four weights match the four clips below in order. Glance, bounce and nod get 1
            // each, and taunt gets 0.35.
            GroupW("fight.stance.touch", new[] { 1f, 1f, 1f, 0.35f }, new[] {
                ArenaOne("fight.stance.touch.glance", 1.3f, 0.12f, 0.25f, // a glance at the opponent with a blink, then back to front
                    AX.Join(
                        ArenaLookCam(0f, 0f, 0.1f, 0f, 0.2f, 1f, 0.72f, 1f, 0.85f, 0f, 1f, 0f),
                        AX.Tr(
                            ArenaT(A.Lids, 0f, 0f, 0.12f, 0f, 0.15f, -1f, 0.2f, 0.1f, 0.75f, 0.05f, 1f, 0f),
                            ArenaT(A.Smile, 0f, 1f, 0.2f, 1.25f, 0.7f, 1.3f, 1f, 1f),
                            ArenaT(A.Lower, 0f, 0f, 0.25f, 0.22f, 0.7f, 0.22f, 1f, 0f),
                            ArenaT(A.BrowUp, 0f, 0f, 0.2f, 0.25f, 0.7f, 0.2f, 1f, 0f),
                            ArenaT(A.BrowIn, 0f, 0f, 0.2f, 0.15f, 0.7f, 0.15f, 1f, 0f),
                            ArenaT(A.HeadTilt, 0f, 0f, 0.25f, 0.07f, 0.7f, 0.07f, 1f, 0f),
                            ArenaT(A.TailWag, 0f, 0f, 0.25f, 1f, 0.7f, 1f, 1f, 0f)))),
                ArenaOne("fight.stance.touch.bounce", 1f, 0.1f, 0.25f, // ready bounce on the toes
                    AX.T(A.Up, AX.K(0f, 0f), AX.K(0.1f, -0.01f, ActEase.InOutQuad), AX.K(0.22f, 0.05f, ActEase.OutQuad), AX.K(0.34f, 0f, ActEase.InQuad), AX.K(0.46f, 0.05f, ActEase.OutQuad), AX.K(0.58f, 0f, ActEase.InQuad), AX.K(1f, 0f)),
                    ArenaT(A.Sy, 0f, 0f, 0.1f, -0.04f, 0.2f, 0.04f, 0.33f, -0.04f, 0.44f, 0.04f, 0.57f, -0.04f, 0.66f, 0f, 1f, 0f),
                    ArenaT(A.NY, 0f, 0f, 0.22f, 0.06f, 0.34f, 0f, 0.46f, 0.06f, 0.58f, 0f, 1f, 0f),
                    ArenaT(A.BrowUp, 0f, 0f, 0.15f, 0.3f, 0.7f, 0.25f, 1f, 0f),
                    ArenaT(A.Smile, 0f, 1f, 0.15f, 1.3f, 0.7f, 1.3f, 1f, 1f),
                    ArenaT(A.Lids, 0f, 0f, 0.15f, 0.15f, 0.7f, 0.1f, 1f, 0f),
                    ArenaT(A.TailWag, 0f, 0f, 0.2f, 1.5f, 0.7f, 1.5f, 1f, 0f),
                    ArenaT(A.TailRate, 0f, 0f, 0.2f, 2f, 0.7f, 2f, 1f, 0f)),
                ArenaOne("fight.stance.touch.nod", 1.1f, 0.1f, 0.25f, // a judging head nod
                    ArenaT(A.HeadPitch, 0f, 0f, 0.2f, -0.05f, 0.38f, 0.22f, 0.55f, -0.02f, 0.7f, 0f, 1f, 0f),
                    ArenaT(A.Lids, 0f, 0f, 0.3f, -0.3f, 0.8f, -0.25f, 1f, 0f),
                    ArenaT(A.LidTilt, 0f, 0f, 0.3f, 0.5f, 0.8f, 0.5f, 1f, 0f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.3f, -0.6f, 0.8f, -0.6f, 1f, 0f),
                    ArenaT(A.BrowKnit, 0f, 0f, 0.3f, 0.4f, 0.8f, 0.4f, 1f, 0f),
                    ArenaT(A.Smile, 0f, 1f, 0.3f, 0.45f, 0.8f, 0.5f, 1f, 1f),
                    ArenaT(A.NY, 0f, 0f, 0.3f, 0.05f, 0.8f, 0.05f, 1f, 0f),
                    ArenaT(A.NZ, 0f, 0f, 0.3f, 0.05f, 0.8f, 0.05f, 1f, 0f),
                    ArenaT(A.NK, 0f, 0f, 0.3f, 0.3f, 0.8f, 0.3f, 1f, 0f)),
                ArenaOne("fight.stance.touch.taunt", 1.5f, 0.12f, 0.3f, // one arm jabs out, wags, drops
                    ArenaT(A.NZ, 0f, 0f, 0.15f, 0.25f, 0.8f, 0.25f, 1f, 0f),
                    ArenaT(A.NY, 0f, 0f, 0.15f, 0.1f, 0.3f, 0.16f, 0.4f, 0.06f, 0.52f, 0.16f, 0.62f, 0.06f, 0.8f, 0.1f, 1f, 0f),
                    ArenaT(A.NK, 0f, 0f, 0.12f, 0.9f, 0.85f, 0.9f, 1f, 0f),
                    ArenaT(A.HeadPitch, 0f, 0f, 0.2f, -0.1f, 0.8f, -0.1f, 1f, 0f),
                    ArenaT(A.HeadTilt, 0f, 0f, 0.2f, -0.08f, 0.8f, -0.08f, 1f, 0f),
                    ArenaT(A.Smile, 0f, 1f, 0.15f, 0.9f, 0.85f, 0.95f, 1f, 1f),
                    ArenaT(A.Skew, 0f, 0f, 0.15f, 0.8f, 0.85f, 0.8f, 1f, 0f),
                    ArenaT(A.Lids, 0f, 0f, 0.15f, -0.35f, 0.85f, -0.35f, 1f, 0f),
                    ArenaT(A.BrowAsym, 0f, 0f, 0.15f, 0.6f, 0.85f, 0.6f, 1f, 0f),
                    ArenaT(A.Cat, 0f, 0f, 0.15f, 0.2f, 0.85f, 0.2f, 1f, 0f),
                    ArenaT(A.LidTilt, 0f, 0f, 0.15f, 0.3f, 0.85f, 0.3f, 1f, 0f))
            });
        }

        /// <summary>
        /// Registers three 0.6 s clips under fight.windup. Unlike the stance clips, every track
        /// ends at time 1 away from its start value. Grit, for instance, eases to 1 by 0.25 and
        /// stays there.
        /// </summary>
        static void ArenaWindup()
        {
            // Most tracks reach their pose by 0.2 to 0.3 and then drift slightly until time 1, as
            // Open does from 0.2 to 0.24. Shake and Blush build later, from 0.4 to 0.6.
            Group("fight.windup", new[] {
                ArenaOne("fight.windup.grit", 0.6f, 0.06f, 0.12f, // gritted teeth, held
                    AX.T(A.Grit, AX.K(0f, 0f), AX.K(0.25f, 1f, ActEase.OutQuad), AX.K(1f, 1f)),
                    ArenaT(A.Open, 0f, 0f, 0.25f, 0.2f, 1f, 0.24f),
                    ArenaT(A.Wide, 0f, 0f, 0.25f, 0.3f, 1f, 0.35f),
                    ArenaT(A.Smile, 0f, 1f, 0.25f, -0.3f, 1f, -0.35f),
                    ArenaT(A.Lower, 0f, 0f, 0.25f, 0.35f, 1f, 0.4f),
                    ArenaT(A.Lids, 0f, 0f, 0.25f, -0.2f, 1f, -0.25f),
                    ArenaT(A.LidTilt, 0f, 0f, 0.2f, 0.8f, 1f, 0.9f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.2f, -1f, 1f, -1f),
                    ArenaT(A.BrowKnit, 0f, 0f, 0.2f, 0.9f, 1f, 1f),
                    ArenaT(A.Pupil, 0f, 0f, 0.3f, -0.25f, 1f, -0.3f),
                    ArenaT(A.Shake, 0f, 0f, 0.4f, 0.25f, 1f, 0.35f),
                    ArenaT(A.Blush, 0f, 0f, 0.5f, 0.3f, 1f, 0.45f)),
                ArenaOne("fight.windup.focus", 0.6f, 0.06f, 0.12f, // a focused squint, locked ahead
                    ArenaT(A.Lids, 0f, 0f, 0.3f, -0.35f, 1f, -0.4f),
                    ArenaT(A.Lower, 0f, 0f, 0.3f, 0.3f, 1f, 0.35f),
                    ArenaT(A.LidTilt, 0f, 0f, 0.3f, 0.6f, 1f, 0.65f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.3f, -0.7f, 1f, -0.75f),
                    ArenaT(A.BrowKnit, 0f, 0f, 0.3f, 0.8f, 1f, 0.85f),
                    ArenaT(A.BrowUp, 0f, 0f, 0.3f, -0.3f, 1f, -0.35f),
                    ArenaT(A.Smile, 0f, 1f, 0.3f, 0.05f, 1f, 0f),
                    ArenaT(A.Wide, 0f, 0f, 0.3f, -0.25f, 1f, -0.25f),
                    ArenaT(A.Skew, 0f, 0f, 0.3f, 0.25f, 1f, 0.3f),
                    ArenaT(A.Pupil, 0f, 0f, 0.3f, -0.35f, 1f, -0.4f)),
                ArenaOne("fight.windup.breath", 0.6f, 0.06f, 0.12f, // breath gathered: cheeks puffed by a slow inhale
                    AX.T(A.Puff, AX.K(0f, 0f), AX.K(0.25f, 0.9f, ActEase.OutQuad), AX.K(1f, 1f)),
                    ArenaT(A.Round, 0f, 0f, 0.25f, 0.35f, 1f, 0.4f),
                    ArenaT(A.Smile, 0f, 1f, 0.25f, -0.1f, 1f, -0.15f),
                    ArenaT(A.Wide, 0f, 0f, 0.25f, -0.25f, 1f, -0.3f),
                    ArenaT(A.Lids, 0f, 0f, 0.2f, 0.25f, 1f, 0.3f),
                    ArenaT(A.BrowUp, 0f, 0f, 0.25f, 0.2f, 1f, 0.2f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.25f, -0.5f, 1f, -0.55f),
                    // the effort flush
                    ArenaT(A.Blush, 0f, 0f, 0.6f, 0.5f, 1f, 0.7f),
                    ArenaT(A.Shake, 0f, 0f, 0.5f, 0.15f, 1f, 0.25f),
                    ArenaT(A.Pupil, 0f, 0f, 0.3f, -0.2f, 1f, -0.25f)),
            });
        }
    }
}
