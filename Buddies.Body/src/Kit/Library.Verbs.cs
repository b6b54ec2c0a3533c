/*
 * Builds facial-animation clips for the character library: one long scripted clip, plus a family
 * of short "verb" clips, each written as compact lists of numbers. The verb helpers turn flat
 * (time, value) lists into eased keys and splice reusable raw segments (blinks and wavering waves)
 * into one list. They then wrap tracks into clips named vale.v.<verb>.<variant> and register each
 * verb's variants under a group name. Verb key times are fractions of the clip's length (0 to 1).
 * The blink helper turns seconds into such fractions by dividing by the duration it is given, so
 * that duration must match the clip's. Each Verb* method only builds and registers its group;
 * nothing here plays a clip.
 */
using System;
using UnityEngine;

namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// A 3.6-second scripted clip. Its key times are written in seconds and run up to the
        /// clip's 3.6 length, unlike the 0-to-1 fractions the Verb helpers use. Some arrays carry
        /// an ActEase entry after a (time, value) pair, and the Vz helpers read that layout. VzFade
        /// wraps the result with the extra arguments 0.2 and 0.3.
        /// </summary>
        private static ActClip VzRebornWonder()
        {
            // The event times line up with the tracks. "open" at 0.95 falls where Round, Open,
            // BrowUp and Lids all have keys at 0.95. "smile" and "wave" use CF_SWING_T, the same
            // constant that places a Smile key, so moving that constant moves the events and the
            // key together.
            return VzFade(VzOne("vale.reborn.wonder", 3.6, VzEv(new object[]
            {
                "open",
                0.95,
                "smile",
                CF_SWING_T,
                "wave",
                CF_SWING_T
            }), new ActTrack[]
            {
                VzT(A.Lids, new object[]
                {
                    0,
                    -1,
                    0.4,
                    -1,
                    0.55,
                    -0.5,
                    ActEase.OutQuad,
                    0.65,
                    -1,
                    ActEase.InQuad,
                    0.95,
                    0.5,
                    ActEase.OutQuad,
                    2.2,
                    0.4,
                    2.27,
                    -1,
                    ActEase.InQuad,
                    2.3,
                    -1,
                    2.44,
                    0.2,
                    ActEase.OutQuad,
                    3.6,
                    0
                }),
                VzT(A.Closed, new object[]
                {
                    0,
                    1,
                    1,
                    0,
                    3.6,
                    0
                }),
                VzT(A.Pupil, new object[]
                {
                    0,
                    0,
                    1,
                    0.5,
                    3.6,
                    0.2
                }),
                VzT(A.Shine, new object[]
                {
                    0,
                    0,
                    1,
                    1,
                    3.6,
                    0.4
                }),
                VzT(A.Round, new object[]
                {
                    0,
                    0,
                    0.95,
                    0.6,
                    2,
                    0.5,
                    2.4,
                    0,
                    3.6,
                    0
                }),
                VzT(A.Open, new object[]
                {
                    0,
                    0,
                    0.95,
                    0.25,
                    2,
                    0.2,
                    2.35,
                    0,
                    3.6,
                    0
                }),
                VzT(A.Smile, new object[]
                {
                    0,
                    0.5,
                    0.95,
                    0.3,
                    2.2,
                    0.4,
                    CF_SWING_T,
                    1.45,
                    3.6,
                    1.2
                }),
                VzT(A.BrowUp, new object[]
                {
                    0,
                    0,
                    0.95,
                    0.7,
                    2.2,
                    0.55,
                    3,
                    0.25,
                    3.6,
                    0
                }),
                VzT(A.LookK, new object[]
                {
                    0,
                    0,
                    1,
                    0,
                    1.1,
                    0.8,
                    ActEase.OutCubic,
                    2,
                    0.8,
                    2.3,
                    0.4,
                    3.6,
                    0
                }),
                VzT(A.LookY, new object[]
                {
                    0,
                    0.5,
                    1.9,
                    0.5,
                    2.1,
                    -0.1,
                    ActEase.OutCubic,
                    3.6,
                    -0.1
                }),
                VzT(A.LookX, new object[]
                {
                    0,
                    0.2
                }),
                VzT(A.Lower, new object[]
                {
                    0,
                    0,
                    2.4,
                    0,
                    2.7,
                    0.2,
                    3.6,
                    0.1
                }),
                VzP(A.Blush, new object[]
                {
                    0,
                    0,
                    2.4,
                    0,
                    2.8,
                    0.5,
                    3.6,
                    0
                }),
                VzT(A.NK, new object[]
                {
                    0,
                    0,
                    1,
                    0,
                    1.25,
                    0.8,
                    1.9,
                    0.8,
                    2.15,
                    0.2,
                    2.55,
                    0.85,
                    3.2,
                    0.85,
                    3.5,
                    0,
                    3.6,
                    0
                }),
                VzT(A.NY, new object[]
                {
                    0,
                    0.15,
                    1.9,
                    0.15,
                    2.15,
                    0.2,
                    2.55,
                    0.4,
                    3.2,
                    0.38,
                    3.5,
                    0.1,
                    3.6,
                    0
                }),
                VzT(A.NZ, new object[]
                {
                    0,
                    0.25,
                    1.9,
                    0.25,
                    2.3,
                    0.1,
                    3.5,
                    0.1,
                    3.6,
                    0
                }),
                VzT(A.NX, new object[]
                {
                    0,
                    -0.05,
                    1.9,
                    -0.05,
                    2.4,
                    0.06,
                    2.65,
                    0.12,
                    2.8,
                    0.03,
                    2.95,
                    0.12,
                    3.1,
                    0.03,
                    3.5,
                    0.06,
                    3.6,
                    0
                }),
                VzT(A.FK, new object[]
                {
                    0,
                    0,
                    1,
                    0,
                    1.25,
                    0.8,
                    1.9,
                    0.8,
                    2.15,
                    0,
                    3.6,
                    0
                }),
                VzT(A.FY, new object[]
                {
                    0,
                    0.15,
                    2.15,
                    0.15,
                    3.6,
                    0
                }),
                VzT(A.FZ, new object[]
                {
                    0,
                    0.25,
                    2.15,
                    0.25,
                    3.6,
                    0
                }),
                VzT(A.FX, new object[]
                {
                    0,
                    -0.05,
                    2.15,
                    -0.05,
                    3.6,
                    0
                }),
                VzT(A.HeadPitch, new object[]
                {
                    0,
                    0.05,
                    1,
                    0.05,
                    1.2,
                    0.12,
                    1.9,
                    0.12,
                    2.1,
                    -0.08,
                    3.2,
                    -0.05,
                    3.6,
                    0
                }),
                VzT(A.HeadRoll, new object[]
                {
                    0,
                    0,
                    1.2,
                    0.12,
                    1.6,
                    -0.1,
                    1.9,
                    0.08,
                    2.1,
                    0,
                    3.6,
                    0
                }),
                VzT(A.EarPerk, new object[]
                {
                    0,
                    0,
                    1,
                    0.5,
                    2.2,
                    0.6,
                    3.6,
                    0
                })
            }), 0.2, 0.3);
        }

        // Timed keys at InOutQuad — used by every verb performance below. (t, v) pairs.
        private static ActKey[] VerbKeys(double[] tv)
        {
            // A list needs at least one whole (t, v) pair. An odd length would leave a time with
            // no value, and this often signals a VerbCat part that lost or gained a number, so it
            // fails loudly instead of shifting every later pair.
            if (tv == null || tv.Length < 2 || tv.Length % 2 != 0) throw new ArgumentException("VerbKeys: (t, v) pairs expected");
            // There is one key per pair. For example, {0, 0, 1, 0.5} gives two keys: (0, 0) and
            // (1, 0.5).
            var k = new ActKey[tv.Length / 2];
            // The doubles are narrowed to float, and every key gets the same InOutQuad ease. Verb
            // tracks therefore cannot choose a per-key ease the way the Vz arrays do.
            for (int i = 0; i < k.Length; i++) k[i] = new ActKey((float)tv[2 * i], (float)tv[2 * i + 1], ActEase.InOutQuad);
            return k;
        }

        // A verb track "takes over" the channel while the beat plays (replaces the character's own baseline).
        private static ActTrack VerbSet(A ch, params double[] tv) { return new ActTrack(ch, false, VerbKeys(tv)); }

        // A verb track that ADDS its shape on top of the continuous layer, which therefore keeps performing underneath.
        private static ActTrack VerbAdd(A ch, params double[] tv) { return new ActTrack(ch, true, VerbKeys(tv)); }

        // Raw (t, v) keys; pairs with VerbCat for spliced waveforms.
        private static double[] VerbD(params double[] v) { return v; }
        /// <summary>
        /// Joins raw segments end to end in the order given, with no sorting or checking. Each part
        /// must be whole (t, v) pairs, and the parts must be listed in rising time order. A part
        /// with an odd count would shift the pairing of everything after it, and VerbKeys would
        /// only catch that if the total also became odd.
        /// </summary>
        private static double[] VerbCat(params double[][] parts)
        {
            int n = 0;
            // The total length is summed first so the result is allocated once. A null part would
            // throw here.
            for (int i = 0; i < parts.Length; i++) n += parts[i].Length;
            var o = new double[n];
            int p = 0;
            // p is the write offset. After each copy it moves past the part just written, so the
            // next part starts right after it.
            for (int i = 0; i < parts.Length; i++) { Array.Copy(parts[i], 0, o, p, parts[i].Length); p += parts[i].Length; }
            return o;
        }

        // A verb's closing blink: close → hold → reopen starting at t, as raw (t, v) keys (−1 = closed), back to open.
        private static double[] VerbBlink(double t, double dur, double open)
        {
            // Default blink timing in seconds: 0.085 to close, 0.04 held shut, 0.16 to reopen,
            // 0.285 s in all. The whole blink therefore spans 0.285 / dur of the clip. For a 2.4 s
            // clip that is about 0.119.
            return VerbBlinkT(t, dur, open, 0.085, 0.04, 0.16);
        }

        /// <summary>
        /// Same as VerbBlink, with explicit close, hold and reopen durations in seconds. Pass the
        /// clip's own duration as dur, or the blink will play faster or slower than these seconds.
        /// </summary>
        private static double[] VerbBlinkT(double t, double dur, double open, double close, double hold, double reopen)
        {
            // Each phase length is converted from seconds to a clip fraction and stacked on the
            // previous time. Trace of VerbBlink(0.84, 2.4, -0.3): t1 = 0.84 + 0.085/2.4 ≈ 0.875,
            // t2 ≈ 0.875 + 0.017 ≈ 0.892, t3 ≈ 0.892 + 0.067 ≈ 0.959, so the blink finishes before
            // the (1, 0) key that follows it.
            double t1 = t + close / dur, t2 = t1 + hold / dur, t3 = t2 + reopen / dur;
            // Four keys: open at t, fully shut (-1) at t1 and t2, open again at t3. In every call
            // here, open equals the value the lids already hold at the preceding key, so the blink
            // starts without a jump.
            return new double[] { t, open, t1, -1, t2, -1, t3, open };
        }

        // A wavering shape: alternating a/b values from t0..t1, as raw (t, v) keys.
        private static double[] VerbWave(double t0, double t1, int n, double a, double b)
        {
            // Makes 2n + 1 keys, two numbers each, so the wave holds n full a→b→a swings. For n =
            // 5 that is 11 keys and 22 numbers.
            var p = new double[(2 * n + 1) * 2];
            // Splits the span into 2n equal steps. For VerbWave(0.24, 0.66, 5, 0.08, 0.45) the
            // step is 0.42 / 10 = 0.042.
            double step = (t1 - t0) / (2 * n);
            // Even keys take a and odd keys take b, so the wave starts and ends on a. In the
            // example: (0.24, 0.08), (0.282, 0.45), (0.324, 0.08) … (0.66, 0.08).
            for (int i = 0; i <= 2 * n; i++) { p[2 * i] = t0 + i * step; p[2 * i + 1] = (i & 1) == 0 ? a : b; }
            // Index 4n is the last key's time. It is set to t1 exactly so repeated additions
            // cannot leave it slightly off. With n = 0, the step is a division by zero, and this
            // line replaces the resulting time, leaving the single key (t1, a).
            p[4 * n] = t1;
            return p;
        }

        // Verb variant factories — vale.v.<verb>.<variant>.
        private static ActClip VerbOne(string verb, string variant, double dur, params ActTrack[] tracks)
        {
            // The full clip name is built from the verb and variant, the duration is narrowed to
            // float, and no events are attached. FadeIn is left as AX.Clip sets it.
            return AX.Clip("vale.v." + verb + "." + variant, (float)dur, tracks, Array.Empty<ActEvent>());
        }
        /// <summary>
        /// Same clip as VerbOne but with a very short 0.05 FadeIn, so the face reaches the verb's
        /// shape almost at once.
        /// </summary>
        private static ActClip VerbReflex(string verb, string variant, double dur, params ActTrack[] tracks)
        {
            var c = VerbOne(verb, variant, dur, tracks);
            c.FadeIn = 0.05f;
            return c;
        }
        /// <summary>
        /// Builds a looping clip through AX.Loop under the same naming scheme, without an events
        /// argument, and with a gentler 0.2 FadeIn.
        /// </summary>
        private static ActClip VerbLoop(string verb, string variant, double dur, params ActTrack[] tracks)
        {
            var c = AX.Loop("vale.v." + verb + "." + variant, (float)dur, tracks);
            c.FadeIn = 0.2f;
            return c;
        }
        /// <summary>
        /// The group name is "vale.v." plus the verb, which is the shared prefix of every variant
        /// clip it registers.
        /// </summary>
        private static void VerbGroup(string verb, params ActClip[] variants) { Group("vale.v." + verb, variants); }

        // stretch — a big waking stretch, in one of three flavours.
        private static void VerbStretch()
        {
            // Three 2.4 s variants. In "ahh", the Lids track splices a droop, a blink at 0.84
            // (traced above, ending near 0.959) and a final (1, 0). "mmh" and "yawn" pin Closed
            // with a flat two-key Set track for the whole beat. Every VerbAdd track in this file
            // starts and ends at 0, so additive offsets leave nothing behind when the beat ends.
            // Set tracks replace the channel, and several Set tracks in this file end at a value
            // other than 0.
            VerbGroup("stretch",
                VerbOne("stretch", "ahh", 2.4, VerbSet(A.Squeeze, 0, 0, 0.18, 0, 0.29, 1, 0.54, 1, 0.64, 0, 1, 0), VerbAdd(A.Lids, VerbCat(VerbD(0, 0, 0.14, -0.35, 0.27, -0.35, 0.66, -0.45, 0.8, -0.3), VerbBlink(0.84, 2.4, -0.3), VerbD(1, 0))), VerbSet(A.Open, 0, 0, 0.22, 0, 0.34, 0.5, 0.5, 0.6, 0.6, 0.2, 0.7, 0, 1, 0), VerbSet(A.Round, 0, 0, 0.3, 0.15, 0.5, 0.35, 0.62, 0.1, 0.72, 0, 1, 0), VerbSet(A.Wide, 0, 0, 0.34, 0.2, 0.5, 0.25, 0.66, 0, 1, 0), VerbAdd(A.Smile, 0, 0, 0.3, -0.15, 0.55, -0.2, 0.72, 0.2, 0.9, 0.25, 1, 0), VerbAdd(A.BrowUp, 0, 0, 0.14, -0.25, 0.36, 0.6, 0.55, 0.5, 0.7, 0.1, 1, 0), VerbAdd(A.BrowKnit, 0, 0, 0.14, 0.35, 0.3, 0, 1, 0)),
                VerbOne("stretch", "mmh", 2.4, VerbAdd(A.Lids, 0, 0, 0.14, -0.3, 0.3, -1, 0.56, -1, 0.7, -0.35, 0.86, -0.2, 1, 0), VerbSet(A.Closed, 0, -0.9, 1, -0.9), VerbAdd(A.Smile, 0, 0, 0.15, 0.1, 0.35, 0.4, 0.58, 0.45, 0.75, 0.3, 1, 0), VerbSet(A.Cat, 0, 0, 0.3, 0, 0.4, 0.5, 0.6, 0.5, 0.72, 0, 1, 0), VerbAdd(A.Puff, 0, 0, 0.25, 0, 0.38, 0.35, 0.55, 0.3, 0.66, 0, 1, 0), VerbAdd(A.BrowUp, 0, 0, 0.35, 0.45, 0.6, 0.35, 0.8, 0.05, 1, 0), VerbAdd(A.Blush, 0, 0, 0.4, 0.3, 0.7, 0.25, 1, 0), VerbAdd(A.Lower, 0, 0, 0.66, 0, 0.8, 0.25, 0.95, 0.1, 1, 0)),
                VerbOne("stretch", "yawn", 2.4, VerbAdd(A.Lids, 0, 0, 0.12, -0.4, 0.3, -1, 0.62, -1, 0.74, -0.55, 0.86, -0.45, 1, 0), VerbSet(A.Closed, 0, 0.35, 1, 0.35), VerbAdd(A.BrowUp, 0, 0, 0.3, 0.7, 0.55, 0.75, 0.7, 0.2, 1, 0), VerbAdd(A.BrowIn, 0, 0, 0.3, 0.35, 0.55, 0.4, 0.7, 0.1, 1, 0), VerbSet(A.Open, 0, 0, 0.2, 0.05, 0.4, 0.85, 0.54, 0.9, 0.64, 0.25, 0.7, 0.05, 0.75, 0.18, 0.8, 0.02, 1, 0), VerbSet(A.Round, 0, 0, 0.35, 0.3, 0.55, 0.4, 0.66, 0.1, 0.75, 0, 1, 0), VerbSet(A.Wide, 0, 0, 0.4, 0.35, 0.56, 0.4, 0.68, 0.05, 1, 0), VerbAdd(A.Smile, 0, 0, 0.4, -0.35, 0.6, -0.3, 0.75, 0, 0.9, 0.15, 1, 0), VerbAdd(A.Tears, 0, 0, 0.56, 0, 0.72, 0.38, 0.9, 0.32, 1, 0)));
        }

        // yawn — the mouth opening wide, large and slow, while the lids fall shut, in three flavours.
        private static void VerbYawn()
        {
            // Three 2 s variants. Mouth shape comes from Set tracks on Open, Round, Wide, Square
            // and Tongue, so the character's own mouth baseline is replaced during the yawn, while
            // brows, smile and tears are added on top. In "round" and "boxy", Lids is also a Set
            // track and ends at -0.3 and -0.25 instead of 0.
            VerbGroup("yawn",
                VerbOne("yawn", "round", 2, VerbSet(A.Open, 0, 0, 0.12, 0.04, 0.3, 0.35, 0.47, 0.95, 0.64, 1, 0.78, 0.3, 0.84, 0.05, 0.88, 0.15, 0.92, 0.02, 1, 0), VerbSet(A.Round, 0, 0, 0.25, 0.3, 0.45, 0.35, 0.66, 0.3, 0.8, 0.15, 0.9, 0, 1, 0), VerbSet(A.Wide, 0, 0, 0.3, 0.1, 0.5, 0.45, 0.66, 0.5, 0.8, 0.1, 1, 0), VerbSet(A.Lids, 0, -0.2, 0.2, -0.3, 0.42, -1, 0.7, -1, 0.82, -0.55, 0.92, -0.45, 1, -0.3), VerbSet(A.Closed, 0, -0.4, 1, -0.4), VerbAdd(A.BrowUp, 0, 0, 0.25, 0.3, 0.5, 0.7, 0.66, 0.6, 0.82, 0.1, 1, 0), VerbAdd(A.BrowIn, 0, 0, 0.45, 0.3, 0.66, 0.35, 0.85, 0, 1, 0), VerbAdd(A.Smile, 0, 0, 0.4, -0.3, 0.66, -0.35, 0.85, 0, 1, 0), VerbAdd(A.Tears, 0, 0, 0.62, 0, 0.78, 0.38, 0.94, 0.3, 1, 0)),
                VerbOne("yawn", "boxy", 2, VerbSet(A.Squeeze, 0, 0, 0.36, 0, 0.46, 1, 0.68, 1, 0.76, 0, 1, 0), VerbSet(A.Lids, 0, -0.15, 0.3, -0.35, 0.44, -0.6, 0.76, -0.6, 0.86, -0.45, 1, -0.25), VerbSet(A.Open, 0, 0, 0.2, 0.08, 0.46, 0.9, 0.66, 0.95, 0.8, 0.2, 0.86, 0, 1, 0), VerbSet(A.Square, 0, 0, 0.4, 0.3, 0.5, 0.75, 0.66, 0.7, 0.8, 0.1, 1, 0), VerbSet(A.Wide, 0, 0, 0.4, 0.3, 0.52, 0.6, 0.66, 0.55, 0.8, 0.1, 1, 0), VerbAdd(A.Smile, 0, 0, 0.45, -0.5, 0.66, -0.5, 0.82, 0, 1, 0), VerbAdd(A.BrowKnit, 0, 0, 0.44, 0.6, 0.68, 0.6, 0.8, 0, 1, 0), VerbAdd(A.BrowUp, 0, 0, 0.3, 0.35, 0.46, -0.2, 0.68, -0.2, 0.84, 0.15, 1, 0), VerbAdd(A.BrowIn, 0, 0, 0.46, 0.5, 0.68, 0.5, 0.85, 0.1, 1, 0), VerbAdd(A.Tears, 0, 0, 0.6, 0.1, 0.74, 0.55, 0.9, 0.4, 1, 0)),
                VerbOne("yawn", "cat", 2, VerbSet(A.Open, 0, 0, 0.25, 0.1, 0.46, 1, 0.66, 0.95, 0.76, 0.1, 0.8, 0.05, 0.86, 0.12, 0.92, 0, 1, 0), VerbSet(A.Wide, 0, 0, 0.46, 0.35, 0.66, 0.4, 0.78, 0, 1, 0), VerbSet(A.Round, 0, 0, 0.46, 0.15, 0.66, 0.2, 0.78, 0, 1, 0), VerbSet(A.Tongue, 0, 0, 0.4, 0.2, 0.5, 0.6, 0.66, 0.65, 0.76, 0.3, 0.82, 0.9, 0.88, 0.85, 0.94, 0, 1, 0), VerbSet(A.Lids, 0, -0.2, 0.26, -0.4, 0.42, -1, 0.72, -1, 0.84, -0.5, 1, -0.3), VerbSet(A.Closed, 0, 0.8, 1, 0.8), VerbAdd(A.BrowUp, 0, 0, 0.3, 0.25, 0.5, 0.6, 0.68, 0.55, 0.84, 0, 1, 0), VerbAdd(A.Smile, 0, 0, 0.45, -0.2, 0.66, -0.2, 0.84, 0.25, 0.95, 0.2, 1, 0))
            );
        }

        // sniff — the gaze leans in and up while short wavering breaths are drawn, readable three ways.
        private static void VerbSniff()
        {
            // Three 1.4 s variants whose Round tracks are spliced waves. In "mm", VerbWave(0.24,
            // 0.66, 5, 0.08, 0.45) gives 11 keys between the keys at 0.22 and 0.72. In "hm", two
            // waves (7 keys over 0.22–0.42, then 5 keys over 0.52–0.64) sit either side of a
            // single (0.48, 0.05) key. The "mm" blink at 0.74 spans 0.285/1.4 ≈ 0.204 and ends
            // near 0.944, before (1, 0).
            VerbGroup("sniff",
                VerbOne("sniff", "mm", 1.4, VerbAdd(A.LookK, 0, 0, 0.14, 0.85, 0.8, 0.85, 0.92, 0, 1, 0), VerbAdd(A.LookY, 0, 0, 0.14, 0.7, 0.8, 0.7, 0.92, 0, 1, 0), VerbAdd(A.LookX, 0, 0, 0.3, 0, 0.42, 0.2, 0.56, -0.15, 0.7, 0.1, 0.8, 0, 1, 0), VerbAdd(A.Round, VerbCat(VerbD(0, 0, 0.22, 0), VerbWave(0.24, 0.66, 5, 0.08, 0.45), VerbD(0.72, 0, 1, 0))), VerbAdd(A.BrowUp, 0, 0, 0.15, 0.35, 0.7, 0.3, 0.85, 0.45, 1, 0), VerbAdd(A.Pupil, 0, 0, 0.2, 0.25, 0.7, 0.25, 1, 0), VerbAdd(A.Smile, 0, 0, 0.7, 0, 0.84, 0.3, 0.95, 0.25, 1, 0), VerbAdd(A.Lids, VerbCat(VerbD(0, 0, 0.15, -0.15, 0.7, -0.15), VerbBlink(0.74, 1.4, -0.15), VerbD(1, 0)))),
                VerbOne("sniff", "hm", 1.4, VerbAdd(A.LookK, 0, 0, 0.14, 0.8, 0.78, 0.8, 0.9, 0.3, 1, 0), VerbAdd(A.LookY, 0, 0, 0.14, 0.65, 0.7, 0.6, 0.82, 0, 1, 0), VerbAdd(A.LookX, 0, 0, 0.2, -0.45, 0.5, 0.35, 0.66, 0.1, 0.82, 0.3, 1, 0), VerbAdd(A.Round, VerbCat(VerbD(0, 0, 0.2, 0), VerbWave(0.22, 0.42, 3, 0.08, 0.4), VerbD(0.48, 0.05), VerbWave(0.52, 0.64, 2, 0.05, 0.35), VerbD(0.7, 0, 1, 0))), VerbAdd(A.BrowAsym, 0, 0, 0.7, 0, 0.82, 0.6, 0.95, 0.5, 1, 0), VerbAdd(A.Skew, 0, 0, 0.7, 0, 0.84, 0.35, 0.95, 0.3, 1, 0), VerbAdd(A.Lids, 0, 0, 0.2, -0.2, 0.7, -0.2, 0.84, 0.25, 0.95, 0.2, 1, 0), VerbAdd(A.BrowUp, 0, 0, 0.15, 0.25, 0.7, 0.2, 0.84, 0.35, 1, 0)),
                VerbOne("sniff", "meh", 1.4, VerbAdd(A.LookK, 0, 0, 0.14, 0.85, 0.72, 0.85, 0.85, 0.4, 1, 0), VerbAdd(A.LookY, 0, 0, 0.14, 0.75, 0.72, 0.7, 0.85, 0.2, 1, 0), VerbAdd(A.Round, VerbCat(VerbD(0, 0, 0.22, 0), VerbWave(0.24, 0.6, 4, 0.1, 0.4), VerbD(0.64, 0, 0.8, 0.35, 0.9, 0.1, 1, 0))), VerbAdd(A.Open, 0, 0, 0.74, 0, 0.8, 0.1, 0.88, 0, 1, 0), VerbAdd(A.Puff, 0, 0, 0.62, 0, 0.72, 0.4, 0.78, 0.4, 0.82, 0, 1, 0), VerbAdd(A.Blush, 0, 0, 0.62, 0, 0.72, 0.15, 0.8, 0.15, 0.88, 0, 1, 0), VerbAdd(A.Lower, 0, 0, 0.6, 0, 0.66, 0.3, 0.74, 0.3, 0.8, 0, 1, 0), VerbAdd(A.BrowKnit, 0, 0, 0.6, 0, 0.66, 0.45, 0.76, 0.4, 0.86, 0, 1, 0), VerbAdd(A.Lids, 0, 0, 0.6, -0.1, 0.66, -0.35, 0.9, -0.35, 1, 0), VerbAdd(A.Smile, 0, 0, 0.64, 0, 0.72, -0.3, 0.92, -0.2, 1, 0)));
        }

        // scratch — a contented scratch with a wavering wink, readable three ways.
        private static void VerbScratch()
        {
            // Three 1.7 s variants. In "tongue", the lids return to 0 at 0.76 and then blink from
            // 0.8 with open = 0. The blink spans 0.285/1.7 ≈ 0.168 and ends near 0.968, before the
            // closing (1, 0) key. "ahh" flutters the Wink channel with hand-written alternating
            // keys instead of VerbWave.
            VerbGroup("scratch",
                VerbOne("scratch", "ahh", 1.7, VerbAdd(A.Lids, 0, 0, 0.15, -0.3, 0.3, -0.55, 0.7, -0.55, 0.82, -0.2, 1, 0), VerbAdd(A.Wink, 0, 0, 0.3, 0.2, 0.35, 0.6, 0.45, 0.25, 0.55, 0.6, 0.65, 0.25, 0.75, 0, 1, 0), VerbSet(A.Closed, 0, 0.5, 1, 0.5), VerbAdd(A.Smile, 0, 0, 0.3, 0.2, 0.6, 0.35, 0.8, 0.3, 1, 0), VerbAdd(A.Open, 0, 0, 0.3, 0, 0.38, 0.12, 0.62, 0.12, 0.7, 0, 1, 0), VerbAdd(A.Round, 0, 0, 0.38, 0.2, 0.62, 0.2, 0.7, 0, 1, 0), VerbAdd(A.BrowUp, 0, 0, 0.3, 0.3, 0.65, 0.35, 0.85, 0.1, 1, 0), VerbAdd(A.BrowIn, 0, 0, 0.3, 0.25, 0.65, 0.3, 0.85, 0, 1, 0)),
                VerbOne("scratch", "tongue", 1.7, VerbSet(A.Tongue, 0, 0, 0.2, 0.1, 0.32, 0.9, 0.68, 0.9, 0.78, 0, 1, 0), VerbAdd(A.Skew, 0, 0, 0.3, 0.35, 0.7, 0.35, 0.8, 0, 1, 0), VerbAdd(A.Lids, VerbCat(VerbD(0, 0, 0.2, -0.25, 0.66, -0.25, 0.76, 0), VerbBlink(0.8, 1.7, 0), VerbD(1, 0))), VerbAdd(A.Lower, 0, 0, 0.2, 0.3, 0.7, 0.3, 0.8, 0, 1, 0), VerbAdd(A.BrowKnit, 0, 0, 0.2, 0.3, 0.7, 0.3, 0.8, 0, 1, 0), VerbAdd(A.BrowUp, 0, 0, 0.2, -0.15, 0.7, -0.15, 0.82, 0.15, 1, 0), VerbAdd(A.Wink, 0, 0, 0.3, 0.3, 0.7, 0.3, 0.8, 0, 1, 0), VerbAdd(A.Smile, 0, 0, 0.76, 0, 0.86, 0.3, 0.96, 0.2, 1, 0)),
                VerbOne("scratch", "itch", 1.7, VerbSet(A.Grit, 0, 0, 0.2, 0, 0.3, 0.7, 0.66, 0.7, 0.74, 0, 1, 0), VerbAdd(A.Open, 0, 0, 0.2, 0, 0.3, 0.14, 0.66, 0.14, 0.74, 0, 0.82, 0.1, 0.88, 0, 1, 0), VerbAdd(A.Smile, 0, 0, 0.25, -0.5, 0.66, -0.45, 0.76, 0.1, 0.9, 0.3, 1, 0), VerbAdd(A.Wide, 0, 0, 0.3, 0.1, 0.66, 0.1, 0.74, 0, 1, 0), VerbAdd(A.Lids, 0, 0, 0.22, -0.4, 0.66, -0.4, 0.74, 0, 1, 0), VerbAdd(A.Lower, 0, 0, 0.22, 0.4, 0.66, 0.4, 0.74, 0, 1, 0), VerbAdd(A.BrowKnit, 0, 0, 0.22, 0.5, 0.66, 0.5, 0.76, 0, 1, 0), VerbAdd(A.BrowIn, 0, 0, 0.22, -0.3, 0.66, -0.3, 0.76, 0.25, 0.9, 0.1, 1, 0), VerbAdd(A.Round, 0, 0, 0.76, 0, 0.82, 0.4, 0.9, 0, 1, 0), VerbAdd(A.Puff, 0, 0, 0.7, 0, 0.76, 0.35, 0.8, 0, 1, 0)));
        }

        // groom — a tongue groom, a neat preen with the eyes mostly closed, and a fine nibble.
        private static void VerbGroom()
        {
            // Three 2.2 s variants. In "lick", the Tongue and Open waves share the same start, end
            // and n = 4, so all nine keys fall at the same times and the tongue peaks line up with
            // the mouth opening. In "nibble", n = 7 over 0.24–0.8 gives 15 keys 0.04 apart, a
            // finer flutter under a Teeth track held at 0.7.
            VerbGroup("groom",
                VerbOne("groom", "lick", 2.2, VerbSet(A.Tongue, VerbCat(VerbD(0, 0, 0.18, 0.1), VerbWave(0.28, 0.8, 4, 0.25, 0.9), VerbD(0.88, 0, 1, 0))), VerbSet(A.Open, VerbCat(VerbD(0, 0, 0.18, 0.04), VerbWave(0.28, 0.8, 4, 0.06, 0.12), VerbD(0.88, 0, 1, 0))), VerbAdd(A.Lids, 0, 0, 0.15, -0.35, 0.3, -0.55, 0.8, -0.55, 0.9, -0.2, 1, 0), VerbSet(A.Closed, 0, 0.5, 1, 0.5), VerbAdd(A.LookK, 0, 0, 0.15, 0.7, 0.82, 0.7, 0.92, 0, 1, 0), VerbAdd(A.LookY, 0, 0, 0.15, 0.6, 0.82, 0.6, 0.92, 0, 1, 0), VerbAdd(A.Smile, 0, 0, 0.2, 0.1, 0.8, 0.1, 0.9, 0.2, 1, 0)),
                VerbOne("groom", "preen", 2.2, VerbAdd(A.Lids, 0, 0, 0.15, -0.4, 0.3, -1, 0.78, -1, 0.9, -0.25, 1, 0), VerbSet(A.Closed, 0, 0.8, 1, 0.8), VerbSet(A.Cat, 0, 0, 0.25, 0.45, 0.8, 0.45, 0.9, 0, 1, 0), VerbAdd(A.Smile, 0, 0, 0.25, 0.3, 0.8, 0.3, 0.92, 0.15, 1, 0), VerbAdd(A.Blush, 0, 0, 0.3, 0.2, 0.8, 0.25, 1, 0), VerbAdd(A.BrowUp, 0, 0, 0.3, 0.2, 0.55, 0.3, 0.8, 0.2, 1, 0)),
                VerbOne("groom", "nibble", 2.2, VerbSet(A.Teeth, 0, 0, 0.22, 0.7, 0.8, 0.7, 0.86, 0, 1, 0), VerbSet(A.Open, VerbCat(VerbD(0, 0, 0.2, 0.1), VerbWave(0.24, 0.8, 7, 0.1, 0.2), VerbD(0.86, 0, 1, 0))), VerbAdd(A.Lids, 0, 0, 0.18, -0.3, 0.82, -0.3, 0.9, 0, 1, 0), VerbAdd(A.Lower, 0, 0, 0.18, 0.3, 0.82, 0.3, 0.9, 0, 1, 0), VerbAdd(A.BrowKnit, 0, 0, 0.2, 0.3, 0.8, 0.3, 0.9, 0, 1, 0), VerbAdd(A.LookK, 0, 0, 0.15, 0.75, 0.82, 0.75, 0.92, 0, 1, 0), VerbAdd(A.LookY, 0, 0, 0.15, 0.7, 0.82, 0.7, 0.92, 0, 1, 0), VerbAdd(A.Smile, 0, 0, 0.86, 0, 0.94, 0.2, 1, 0)));
        }
    }
}
