/*
 * Builds the play clips as static factories, each returning an ActClip from VzOne with an id, a
 * length in seconds, timed events and keyframe tracks. The flat object arrays read as alternating
 * times and values, sometimes with an ActEase after a value, and the clips key their tracks up to
 * their own length. Shared helpers supply constant face presets through PlC and paw raises through
 * PlPaw and PlPaws, so a clip mixes hand-keyed tracks with these stock sets. Clips that travel
 * over the ground are wrapped in PlMo after VzOne has built them. PlMoTrack reads the finished
 * clip's Dur and Id to turn each O spec's times, given in seconds, into fractions of the clip, and
 * it rejects any time that falls outside the clip.
 */
using System;

namespace Buddies.Body.Kit
{
    /// <summary>
    /// Play clips: asks, pounces, sidesteps and belly-up rolls.
    /// </summary>
    public static partial class Library
    {
        /// <summary>
        /// Shy gift clip of 1.1 s. Gaze and lean shift early, then at 0.66 s, the time of the look
        /// event, the crouch, head tilt, ears and tail rise together. Roll swings to 3 at 0.82 and
        /// to -3 at 0.94 before settling at 1.04, a quick wiggle. Smile starts at 1 rather than 0,
        /// so the face opens already smiling and ends higher, at 1.15.
        /// </summary>
        private static ActClip HhGiftShy() => VzOne("hearth.gifthome.shy", 1.1,
            VzEv(new object[] { "set", 0.4, "look", 0.66 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.Lean, new object[] { 0, 0, 0.22, 0.08, 0.46, 0.08, 0.7, -0.02, 1.02, 0, 1.1, 0 }),
                    VzT(A.Crouch, new object[] { 0, 0, 0.66, 0, 0.8, 0.06, 1, 0.04, 1.1, 0 }),
                    VzT(A.HeadTilt, new object[] { 0, 0, 0.55, 0, 0.74, 0.2, 1, 0.18, 1.1, 0 }),
                    VzT(A.Roll, new object[] { 0, 0, 0.74, 0, 0.82, 3, 0.94, -3, 1.04, 0, 1.1, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.66, 0.4, 1, 0.4, 1.1, 0 }),
                    VzT(A.EarDroop, new object[] { 0, 0, 0.66, 0.1, 1, 0.1, 1.1, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.6, 1.2, 1, 1.2, 1.1, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.6, 4, 1, 4, 1.1, 0 }),
                    VzT(A.Smile, new object[] { 0, 1, 0.3, 1, 0.74, 1.15, 1.1, 1.15 }),
                    VzT(A.Cat, new object[] { 0, 0, 0.74, 0.3, 1.1, 0.25 }),
                    VzT(A.Lids, new object[] { 0, 0, 0.74, -0.15, 1.1, -0.1 }),
                    VzT(A.Shine, new object[] { 0, 0, 0.74, 0.5, 1.1, 0.4 }),
                    VzP(A.Blush, new object[] { 0, 0, 0.7, 0.6, 1, 0.5, 1.1, 0 }),
                    // Gaze held away, then back and centered.
                    VzT(A.NY, new object[] { 0, 0, 0.14, 0.12, 0.44, 0.12, 0.56, 0.02, 0.9, 0, 1.1, 0 }),
                    VzT(A.FY, new object[] { 0, 0, 0.14, 0.12, 0.44, 0.12, 0.56, 0.02, 0.9, 0, 1.1, 0 }) }),
                HhKZ(1.1, 0.12, 0.5, 0.66, 1.0, 0.4, -0.05) }));

        /// <summary>
        /// Constant track: the same value v is keyed at 0 and at dur, so the channel holds v across
        /// that span. Callers pass the clip length so the hold covers the whole clip.
        /// </summary>
        private static ActTrack PlC(A ch, double dur, double v) => VzT(ch, new object[] { 0, v, dur, v });

        /// <summary>
        /// Stock face presets built only from PlC, so every channel stays flat for dur. Clips pass
        /// their own length and, for PlGrin and PlLaugh, a mouth opening. In each clip here that
        /// uses a preset, none of the preset's channels is keyed again by hand.
        /// </summary>
        private static ActTrack[] PlGrin(double dur, double open) => new ActTrack[] {
            PlC(A.Smile, dur, 1.4), PlC(A.Open, dur, open), PlC(A.Teeth, dur, 0.35),
            PlC(A.Lower, dur, 0.3), PlC(A.Shine, dur, 0.45), PlC(A.BrowUp, dur, 0.2),
            PlC(A.Pupil, dur, 0.15) };
        /// <summary>
        /// Takes no opening value because it keys no Open channel, only fixed values such as Skew
        /// 0.5 and Lids -0.15.
        /// </summary>
        private static ActTrack[] PlCheeky(double dur) => new ActTrack[] {
            PlC(A.Smile, dur, 1.1), PlC(A.Skew, dur, 0.5), PlC(A.Cat, dur, 0.4),
            PlC(A.Tongue, dur, 0.45), PlC(A.Lids, dur, -0.15), PlC(A.Pupil, dur, 0.2),
            PlC(A.BrowAsym, dur, 0.4), PlC(A.Shine, dur, 0.35) };
        /// <summary>
        /// Focused face with Pupil at 0.45 and light BrowKnit and BrowUp. Like PlCheeky, it holds
        /// fixed values only.
        /// </summary>
        private static ActTrack[] PlFocus(double dur) => new ActTrack[] {
            PlC(A.Smile, dur, 0.8), PlC(A.Cat, dur, 0.5), PlC(A.Tongue, dur, 0.3),
            PlC(A.Lids, dur, 0.1), PlC(A.Pupil, dur, 0.45), PlC(A.Lower, dur, 0.25),
            PlC(A.BrowKnit, dur, 0.12), PlC(A.BrowUp, dur, 0.12) };
        /// <summary>
        /// Lids and Closed are both held at -1 for the whole span, while the caller's open value
        /// sets Open alongside Smile 1.45.
        /// </summary>
        private static ActTrack[] PlLaugh(double dur, double open) => new ActTrack[] {
            PlC(A.Smile, dur, 1.45), PlC(A.Open, dur, open), PlC(A.Wide, dur, 0.3),
            PlC(A.Tongue, dur, 0.25), PlC(A.Lids, dur, -1f), PlC(A.Closed, dur, -1f),
            PlC(A.BrowUp, dur, 0.4) };

        // Paw raise: lift, hold, settle back to rest.
        private static ActTrack[] PlPaw(bool lead, double dur, double tIn, double tOut,
            double k, double x, double y, double z)
        {
            // lead picks the N-prefixed channel set and otherwise the F set, so each call drives
            // one limb's knee and three offsets.
            A ak = lead ? A.NK : A.FK, ax = lead ? A.NX : A.FX,
                ay = lead ? A.NY : A.FY, az = lead ? A.NZ : A.FZ;
            // Time by which the raise is fully back: 0.3 s after tOut, capped at 0.05 s before dur
            // so it stays ahead of the final key. PlAskHopeful passes dur 1.9 and tOut 1.5, giving
            // min(1.85, 1.8) = 1.8. PlAskBounce passes 2.0 and 1.7, giving min(1.95, 2.0) = 1.95,
            // where the cap applies.
            double tKp = Math.Min(dur - 0.05, tOut + 0.3);
            // The knee ramps from 0 to k by tIn, holds until tOut and returns to 0 at tKp. x, y
            // and z sit at their offsets from time 0 and fall back to 0 only between tKp and dur.
            // Keys stay in ascending time only while tIn ≤ tOut ≤ tKp, which holds when tOut is at
            // most dur - 0.05.
            return new[] {
                VzT(ak, new object[] { 0, 0, tIn, k, tOut, k, tKp, 0, dur, 0 }),
                VzT(ax, new object[] { 0, x, tKp, x, dur, 0 }),
                VzT(ay, new object[] { 0, y, tKp, y, dur, 0 }),
                VzT(az, new object[] { 0, z, tKp, z, dur, 0 }) };
        }
        /// <summary>
        /// Both limbs get identical timing and offsets. PlAskBounce, whose sides differ in y (0.22
        /// and 0.2), calls PlPaw once per side instead.
        /// </summary>
        private static ActTrack[] PlPaws(double dur, double tIn, double tOut, double k,
            double x, double y, double z)
        {
            return AX.Join(new[] { PlPaw(true, dur, tIn, tOut, k, x, y, z),
                      PlPaw(false, dur, tIn, tOut, k, x, y, z) });
        }

        // Clip-authored platform motion: attach this clip's own forward/side keys.
        private static ActClip PlMo(ActClip c, object[] fwd, object[] side = null)
        {
            // PlMoTrack works on the clip as already built, so its Dur and Id are in place before
            // the keys are checked. A null fwd or side becomes a null track for that axis. A
            // ground key outside the clip throws here, while the clip's factory is running.
            PlayMotion.Set(c, PlMoTrack(c, fwd), PlMoTrack(c, side));
            // Returning the same clip lets each factory wrap its VzOne call inline.
            return c;
        }
        /// <summary>
        /// Converts a ground spec written in seconds into a track on A.Up whose key times are
        /// fractions of the clip length.
        /// </summary>
        private static ActTrack PlMoTrack(ActClip c, object[] spec)
        {
            // Omitted axis: no track is built and no check is made.
            if (spec == null) return null;
            // These keys still carry times in seconds, as written in the spec; the loop below
            // rewrites them in place.
            var keys = VzKeys(A.Up, spec);
            for (int i = 0; i < keys.Length; i++)
            {
                // For example, PlPounceQuick's forward key at 0.85 s in its 1.3 s clip gives u ≈
                // 0.654, and its last key at 1.3 gives 1.
                float u = keys[i].T / c.Dur;
                // The 0.0001 margin lets a last key written as the clip length pass when the float
                // division lands a hair over 1. Anything later, or any negative time, throws with
                // the clip id, key time and length.
                if (u < 0f || u > 1.0001f)
                    throw new ArgumentException(
                        "ActLib.Play: " + c.Id + " has a ground key at " + keys[i].T
                        + " s past its " + c.Dur + " s");
                // Values inside that margin are clamped to exactly 1, so no stored time passes the
                // clip's end.
                keys[i].T = u > 1f ? 1f : u;
            }
            return new ActTrack(A.Up, true, keys);
        }


        // Per-clip ground spec for PlMo; every clip ends at 0.
        private static object[] O(params object[] spec) { return spec; }

        /// <summary>
        /// Hopeful ask of 1.9 s with no ground motion. Face and ears rise by 0.3 s, just before the
        /// ask event, and hold until 1.6. Up makes three small lifts of 0.05, peaking at 0.42, 0.8
        /// and 1.2 s, each back to 0 about 0.13 s later. Both paws reach knee 0.8 from 0.4 to 1.5
        /// and return by 1.8.
        /// </summary>
        private static ActClip PlAskHopeful()
            => VzOne("play.ask.hopeful", 1.9,
                VzEv(new object[] { "ask", 0.3 }),
                AX.Join(new[] {
                    AX.Tr(new[] {
                        VzT(A.Smile, new object[] { 0, 1, 0.3, 1.1, 1.6, 1.15, 1.9, 1.1 }),
                        VzT(A.Lids, new object[] { 0, 0, 0.3, 0.45, 1.6, 0.4, 1.9, 0.1 }),
                        VzT(A.Pupil, new object[] { 0, 0, 0.3, 0.45, 1.6, 0.4, 1.9, 0.1 }),
                        VzT(A.Shine, new object[] { 0, 0, 0.3, 0.85, 1.6, 0.8, 1.9, 0.3 }),
                        VzT(A.BrowUp, new object[] { 0, 0, 0.3, 0.55, 1.6, 0.5, 1.9, 0.1 }),
                        VzT(A.BrowIn, new object[] { 0, 0, 0.3, 0.5, 1.6, 0.45, 1.9, 0 }),
                        VzP(A.Blush, new object[] { 0, 0, 0.5, 0.3, 1.6, 0.3, 1.9, 0 }),
                        VzT(A.HeadTilt, new object[] { 0, 0, 0.4, 0.22, 1.2, 0.14, 1.6, 0.2, 1.9, 0 }),
                        VzT(A.EarPerk, new object[] { 0, 0, 0.3, 0.85, 1.6, 0.8, 1.9, 0 }),
                        VzT(A.Up, new object[] { 0, 0, 0.3, 0, 0.42, 0.05, 0.55, 0, 0.8, 0.05, 0.93, 0, 1.2, 0.05, 1.33, 0, 1.9, 0 }),
                        VzT(A.TailWag, new object[] { 0, 0, 0.3, 2, 1.6, 2, 1.9, 0 }),
                        VzT(A.TailRate, new object[] { 0, 0, 0.3, 6, 1.6, 6, 1.9, 0 }) }),
                    PlPaws(1.9, 0.4, 1.5, 0.8, -0.06, 0.12, 0.14) }));

        /// <summary>
        /// Play bow of 1.7 s. Pitch eases out to 22 by 0.35 s, the time of the ask event, holds
        /// near 20 until 1.2 and eases back in by 1.7. The face channels stay flat for the whole
        /// clip. The paws use knee 0.9 and z 0.35 and return at min(1.65, 1.6) = 1.6 s.
        /// </summary>
        private static ActClip PlAskBow()
        {
            // PlMo receives the built bow clip and a forward spec that holds 0.05 from 0.35 to 1.2
            // s, the span of the pitch hold. No side track is passed.
            return PlMo(VzOne("play.ask.bow", 1.7, VzEv(new object[] { "ask", 0.35 }), AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.Pitch, new object[] { 0, 0, 0.35, 22, ActEase.OutQuad, 1.2, 20, 1.7, 0, ActEase.InQuad }),
                    VzT(A.Crouch, new object[] { 0, 0, 0.35, 0.12, 1.2, 0.1, 1.7, 0 }),
                    VzT(A.HeadPitch, new object[] { 0, 0, 0.4, -0.14, 1.2, -0.12, 1.7, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.3, 0.8, 1.4, 0.7, 1.7, 0 }),
                    VzT(A.Up, new object[] { 0, 0, 0.35, 0, 0.5, 0.03, 0.65, 0, 0.9, 0.03, 1.05, 0, 1.7, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.3, 3, 1.4, 3, 1.7, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.3, 9, 1.4, 9, 1.7, 0 }),
                    VzT(A.Smile, new object[] { 0, 1.3, 1.7, 1.3 }), VzT(A.Open, new object[] { 0, 0.2, 1.7, 0.2 }),
                    VzT(A.Tongue, new object[] { 0, 0.3, 1.7, 0.3 }), VzT(A.Lower, new object[] { 0, 0.3, 1.7, 0.3 }),
                    VzT(A.Shine, new object[] { 0, 0.6, 1.7, 0.6 }), VzT(A.BrowUp, new object[] { 0, 0.3, 1.7, 0.3 }),
                    VzT(A.Lids, new object[] { 0, 0.2, 1.7, 0.2 }) }),
                PlPaws(1.7, 0.4, 1.3, 0.9, 0.0, -0.08, 0.35) })),
                O(0, 0, 0.35, 0.05, 1.2, 0.05, 1.7, 0), null);
        }

        /// <summary>
        /// Bounce ask of 2.0 s with no ground motion. Up hops peak at 0.42, 1.02 and 1.62 s, 0.6 s
        /// apart, rising with OutQuad and landing with InQuad. Sy reaches 0.06 at each peak and
        /// -0.06 at each landing, and Roll alternates 5 and -5 at the takeoffs 0.3, 0.9 and 1.5.
        /// Each paw gets its own PlPaw call with knee 1.0 from 0.3 to 1.7 and returns at the capped
        /// 1.95 s.
        /// </summary>
        private static ActClip PlAskBounce() => VzOne("play.ask.bounce", 2.0,
            VzEv(new object[] { "ask", 0.4 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    // Four hops; each lifts and lands with a squash.
                    VzT(A.Up, new object[] { 0, 0, 0.3, 0, 0.42, 0.12, ActEase.OutQuad, 0.62, 0, ActEase.InQuad,
                        0.9, 0, 1.02, 0.12, ActEase.OutQuad, 1.22, 0, ActEase.InQuad,
                        1.5, 0, 1.62, 0.12, ActEase.OutQuad, 1.82, 0, ActEase.InQuad, 2.0, 0 }),
                    VzT(A.Sy, new object[] { 0, 0, 0.3, -0.05, 0.42, 0.06, 0.62, -0.06, 0.72, 0, 1.0, -0.05,
                        1.02, 0.06, 1.22, -0.06, 1.3, 0, 1.5, -0.05, 1.62, 0.06, 1.82, -0.06, 1.92, 0, 2.0, 0 }),
                    VzT(A.Roll, new object[] { 0, 0, 0.3, 5, 0.9, -5, 1.5, 5, 2.0, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.3, 0.8, 1.8, 0.7, 2.0, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.3, 2.5, 1.8, 2.5, 2.0, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.3, 7, 1.8, 7, 2.0, 0 }) }),
                PlGrin(2.0, 0.25),
                PlPaw(true, 2.0, 0.3, 1.7, 1.0, 0.06, 0.22, 0.1),
                PlPaw(false, 2.0, 0.3, 1.7, 1.0, 0.06, 0.2, 0.1) }));

        /// <summary>
        /// Wiggle pounce of 1.7 s. The body crouches to 0.5 by 0.25 s, and Roll's VzW entry sits
        /// between keys at 0.28 and 0.8. At 0.72, the spring event, Crouch snaps to 0 with OutCubic
        /// and Pitch flips from 12 to -6. Up leaves the ground at 0.6, peaks at 0.26 by 0.82 and
        /// lands at 1.05. The forward spec starts with the lift at 0.6, reaches 0.3 at 0.95 and
        /// holds to 1.25. The paw knees reach 0.8 from 0.7 to 1.0 and are back at min(1.65, 1.3) =
        /// 1.3.
        /// </summary>
        private static ActClip PlPounceWiggle() => PlMo(VzOne("play.pounce.wiggle", 1.7,
            VzEv(new object[] { "spring", 0.72 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.Crouch, new object[] { 0, 0, 0.25, 0.5, ActEase.OutQuad, 0.6, 0.5, 0.72, 0, ActEase.OutCubic, 1.05, 0.15, 1.5, 0, 1.7, 0 }),
                    VzT(A.Pitch, new object[] { 0, 0, 0.25, 12, ActEase.OutQuad, 0.6, 12, 0.72, -6, ActEase.OutCubic, 0.95, 14, 1.3, 2, 1.7, 0 }),
                    VzT(A.Squash, new object[] { 0, 0, 0.25, 0.1, 0.6, 0.1, 0.72, -0.04, 1, 0.06, 1.3, 0, 1.7, 0 }),
                    VzT(A.Roll, new object[] { 0, 0, 0.28, 0, VzW(0.3, 0.07, 7, -5.0, 5.0), 0.8, 0, 1.7, 0 }),
                    VzT(A.Up, new object[] { 0, 0, 0.6, 0, 0.82, 0.26, ActEase.OutQuad, 1.05, 0, ActEase.InQuad, 1.7, 0 }),
                    VzT(A.HeadPitch, new object[] { 0, 0, 0.3, -0.1, 0.7, -0.1, 1.1, 0.05, 1.7, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.25, 0.7, 1.4, 0.5, 1.7, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.2, 3, 0.7, 3, 1, 1.5, 1.7, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.2, 10, 0.7, 10, 1, 5, 1.7, 0 }),
                    VzT(A.Smile, new object[] { 0, 0.75, 0.55, 0.75, 0.75, 1.4, 1.2, 1.4, 1.7, 1.1 }),
                    VzT(A.Open, new object[] { 0, 0, 0.6, 0, 0.78, 0.26, 1.2, 0.2, 1.7, 0.05 }),
                    VzT(A.Teeth, new object[] { 0, 0, 0.6, 0, 0.8, 0.5, 1.3, 0.3, 1.7, 0 }),
                    VzT(A.Cat, new object[] { 0, 0.5, 0.6, 0.5, 0.8, 0, 1.7, 0 }),
                    VzT(A.Tongue, new object[] { 0, 0.35, 0.6, 0.35, 0.8, 0.1, 1.7, 0 }),
                    VzT(A.Lids, new object[] { 0, 0.1, 1.7, 0.1 }),
                    VzT(A.Pupil, new object[] { 0, 0.45, 0.7, 0.45, 1.2, 0.2, 1.7, 0.1 }),
                    VzT(A.Lower, new object[] { 0, 0.25, 1.7, 0.25 }),
                    VzT(A.BrowKnit, new object[] { 0, 0.15, 0.6, 0.15, 0.8, 0, 1.7, 0 }),
                    VzT(A.Shine, new object[] { 0, 0.4, 1.7, 0.4 }) }),
                PlPaws(1.7, 0.7, 1.0, 0.8, 0.0, 0.1, 0.35) })),
            O(0, 0, 0.6, 0, 0.95, 0.3, ActEase.OutQuad, 1.25, 0.3, 1.7, 0), null);

        /// <summary>
        /// Quick pounce of 1.3 s with a short wind-up. Crouch reaches 0.32 at 0.18 and is released
        /// by 0.32, around the spring event at 0.3, while Pitch goes from 8 to -8. Up peaks at 0.3
        /// at 0.5 s and lands at 0.75. Forward motion reaches 0.26 at 0.55 s, about 0.423 of the
        /// clip after PlMoTrack, and holds to 0.85. The paws return at min(1.25, 1.0) = 1.0.
        /// </summary>
        private static ActClip PlPounceQuick() => PlMo(VzOne("play.pounce.quick", 1.3,
            VzEv(new object[] { "spring", 0.3 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.Crouch, new object[] { 0, 0, 0.18, 0.32, ActEase.OutQuad, 0.32, 0, ActEase.OutCubic, 0.75, 0.1, 1.15, 0, 1.3, 0 }),
                    VzT(A.Pitch, new object[] { 0, 0, 0.18, 8, 0.3, -8, ActEase.OutCubic, 0.55, 14, 0.95, 0, 1.3, 0 }),
                    VzT(A.Up, new object[] { 0, 0, 0.3, 0, 0.5, 0.3, ActEase.OutQuad, 0.75, 0, ActEase.InQuad, 1.3, 0 }),
                    VzT(A.Sy, new object[] { 0, 0, 0.18, -0.06, 0.32, 0.06, 0.5, 0.04, 0.75, -0.07, 0.9, 0, 1.3, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.15, 2.5, 0.9, 2.5, 1.3, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.15, 8, 0.9, 8, 1.3, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.2, 0.7, 0.9, 0.5, 1.3, 0 }) }),
                PlGrin(1.3, 0.26),
                PlPaws(1.3, 0.3, 0.7, 0.8, 0.0, 0.12, 0.38) })),
            O(0, 0, 0.3, 0, 0.55, 0.26, ActEase.OutQuad, 0.85, 0.26, 1.3, 0), null);

        /// <summary>
        /// Stalking pounce of 2.0 s. A long low crouch runs from 0.3 to 1.15 s with the tail slow
        /// at rate 3. At 1.3, the spring event, Crouch drops to 0, Pitch turns to -6 and the tail
        /// rate jumps to 9. The forward spec creeps to 0.04 and back, holds 0.07 from 0.9 to 1.15,
        /// then lunges to 0.34 by 1.55 as Up peaks at 0.24 at 1.45. The paws rise only from 1.3 to
        /// 1.6 and return at 1.9.
        /// </summary>
        private static ActClip PlPounceStalk() => PlMo(VzOne("play.pounce.stalk", 2.0,
            VzEv(new object[] { "spring", 1.3 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.Crouch, new object[] { 0, 0, 0.3, 0.45, 1.15, 0.48, 1.3, 0, ActEase.OutCubic, 1.7, 0.1, 2.0, 0 }),
                    VzT(A.Pitch, new object[] { 0, 0, 0.3, 10, 1.15, 12, 1.3, -6, ActEase.OutCubic, 1.55, 14, 1.9, 0, 2.0, 0 }),
                    VzT(A.Squash, new object[] { 0, 0, 0.3, 0.08, 1.15, 0.1, 1.3, -0.04, 1.65, 0.05, 1.9, 0, 2.0, 0 }),
                    VzT(A.Lean, new object[] { 0, 0, 0.3, 0.1, 1.15, 0.1, 1.3, 0, 2.0, 0 }),
                    VzT(A.Up, new object[] { 0, 0, 1.25, 0, 1.45, 0.24, ActEase.OutQuad, 1.7, 0, ActEase.InQuad, 2.0, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.3, 1.2, 1.15, 1.2, 1.3, 3, 1.8, 2, 2.0, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.3, 3, 1.15, 3, 1.3, 9, 1.8, 6, 2.0, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.3, 0.9, 1.6, 0.6, 2.0, 0 }),
                    VzT(A.Smile, new object[] { 0, 0.7, 1.2, 0.7, 1.4, 1.4, 2.0, 1.1 }),
                    VzT(A.Cat, new object[] { 0, 0.5, 1.2, 0.5, 1.4, 0, 2.0, 0 }),
                    VzT(A.Tongue, new object[] { 0, 0.3, 1.2, 0.3, 1.4, 0.1, 2.0, 0 }),
                    VzT(A.Open, new object[] { 0, 0, 1.25, 0, 1.45, 0.26, 1.8, 0.18, 2.0, 0 }),
                    VzT(A.Pupil, new object[] { 0, 0.5, 1.2, 0.5, 1.7, 0.15, 2.0, 0.1 }),
                    VzT(A.Lids, new object[] { 0, 0.15, 2.0, 0.15 }),
                    VzT(A.BrowKnit, new object[] { 0, 0.2, 1.2, 0.2, 1.4, 0, 2.0, 0 }),
                    VzT(A.Teeth, new object[] { 0, 0, 1.3, 0, 1.5, 0.4, 2.0, 0 }),
                    VzT(A.Lower, new object[] { 0, 0.25, 2.0, 0.25 }) }),
                PlPaws(2.0, 1.3, 1.6, 0.8, 0.0, 0.1, 0.38) })),
            O(0, 0, 0.3, 0, 0.5, 0.04, 0.7, 0, 0.9, 0.07, 1.15, 0.07, 1.55, 0.34, ActEase.OutQuad, 1.75, 0.34, 2.0, 0), null);

        /// <summary>
        /// Sidestep hop of 1.3 s that moves along the side axis only, since fwd is null. Roll eases
        /// out to 14 by 0.3 s and swings to -6 at 0.85. Up hops to 0.2 at 0.45, lands at 0.68 and
        /// rebounds 0.03 at 0.8. The side spec reaches 0.28 at 0.55 and holds it to 0.85, and the
        /// last 0.45 s bring it back to 0.
        /// </summary>
        private static ActClip PlSideHop() => PlMo(VzOne("play.sidestep.hop", 1.3,
            VzEv(new object[] { "hop", 0.4 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.ChestUp, new object[] { 0, 0, 0.2, 0.14, 0.8, 0.12, 1.3, 0 }),
                    VzT(A.Squash, new object[] { 0, 0, 0.2, -0.05, 0.5, 0.06, 0.8, -0.04, 1.1, 0, 1.3, 0 }),
                    VzT(A.Roll, new object[] { 0, 0, 0.3, 14, ActEase.OutQuad, 0.6, 10, 0.85, -6, 1.15, 0, 1.3, 0 }),
                    VzT(A.Up, new object[] { 0, 0, 0.25, 0, 0.45, 0.2, ActEase.OutQuad, 0.68, 0, ActEase.InQuad, 0.8, 0.03, 0.9, 0, 1.3, 0 }),
                    VzT(A.HeadRoll, new object[] { 0, 0, 0.4, 0.2, 1, 0.15, 1.3, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.2, 0.8, 1, 0.6, 1.3, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.2, 2.2, 1, 2, 1.3, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.2, 7, 1, 7, 1.3, 0 }) }),
                PlCheeky(1.3) })),
            null, O(0, 0, 0.25, 0, 0.55, 0.28, ActEase.OutQuad, 0.85, 0.28, 1.3, 0));

        /// <summary>
        /// Arched sidestep of 1.7 s. The side spec alternates 0.1, -0.1, 0.14 and -0.06 at 0.3,
        /// 0.6, 0.9 and 1.2 s, the same times at which Roll takes 8, -8, 10 and -5, and both reach
        /// 0 by 1.45. Up's VzW entry sits between keys at 0.3 and 1.7. The face holds flat
        /// throughout, and no paw tracks are added.
        /// </summary>
        private static ActClip PlSideArch() => PlMo(VzOne("play.sidestep.arch", 1.7,
            VzEv(new object[] { "hop", 0.35 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.ChestUp, new object[] { 0, 0, 0.2, 0.2, 1.3, 0.18, 1.7, 0 }),
                    VzT(A.Sy, new object[] { 0, 0, 0.2, 0.06, 1.3, 0.05, 1.7, 0 }),
                    VzT(A.Pitch, new object[] { 0, 0, 0.2, -5, 1.3, -4, 1.7, 0 }),
                    VzT(A.Up, new object[] { 0, 0, 0.3, 0, VzW(0.35, 0.28, 4, 0.05, 0.0), 1.7, 0 }),
                    VzT(A.Roll, new object[] { 0, 0, 0.3, 8, 0.6, -8, 0.9, 10, 1.2, -5, 1.45, 0, 1.7, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.2, 0.9, 1.4, 0.7, 1.7, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.2, 2.5, 1.4, 2.5, 1.7, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.2, 8, 1.4, 8, 1.7, 0 }),
                    VzT(A.Lids, new object[] { 0, 0.3, 1.7, 0.3 }),
                    VzT(A.Pupil, new object[] { 0, 0.4, 1.7, 0.4 }),
                    VzT(A.Smile, new object[] { 0, 1, 1.7, 1 }),
                    VzT(A.Cat, new object[] { 0, 0.3, 1.7, 0.3 }),
                    VzT(A.Tongue, new object[] { 0, 0.35, 1.7, 0.35 }),
                    VzT(A.BrowUp, new object[] { 0, 0.4, 1.7, 0.4 }),
                    VzT(A.BrowAsym, new object[] { 0, 0.3, 1.7, 0.3 }),
                    VzT(A.Shine, new object[] { 0, 0.5, 1.7, 0.5 }) }) })),
            null, O(0, 0, 0.3, 0.1, 0.6, -0.1, 0.9, 0.14, 1.2, -0.06, 1.45, 0, 1.7, 0));

        /// <summary>
        /// Two-hop sidestep of 1.5 s, with Up peaking at 0.3 and 0.72 s. The side spec moves to 0.2
        /// by 0.4, holds to 0.6, crosses to -0.16 by 0.9, holds to 1.1 and is back at 0 at 1.5.
        /// Roll takes 12 at 0.3 and -12 at 0.85, so Roll and the side offset change sign together.
        /// </summary>
        private static ActClip PlSideBounce() => PlMo(VzOne("play.sidestep.bounce", 1.5,
            VzEv(new object[] { "hop", 0.3 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.Up, new object[] { 0, 0, 0.15, 0, 0.3, 0.16, ActEase.OutQuad, 0.5, 0, ActEase.InQuad,
                        0.62, 0, 0.72, 0.16, ActEase.OutQuad, 0.92, 0, ActEase.InQuad, 1.5, 0 }),
                    VzT(A.Roll, new object[] { 0, 0, 0.3, 12, 0.55, 0, 0.85, -12, 1.05, 0, 1.5, 0 }),
                    VzT(A.Sy, new object[] { 0, 0, 0.15, -0.05, 0.3, 0.05, 0.5, -0.06, 0.6, 0, 0.7, -0.05,
                        0.85, 0.05, 1.0, -0.05, 1.1, 0, 1.5, 0 }),
                    VzT(A.EarPerk, new object[] { 0, 0, 0.2, 0.7, 1.2, 0.5, 1.5, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.2, 2, 1.2, 2, 1.5, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.2, 7, 1.2, 7, 1.5, 0 }) }),
                PlGrin(1.5, 0.26) })),
            null, O(0, 0, 0.15, 0, 0.4, 0.2, 0.6, 0.2, 0.9, -0.16, 1.1, -0.16, 1.5, 0));

        /// <summary>
        /// Belly-up roll of 2.7 s. Pitch eases in to -82 by 0.5 s, swings back to -75 and settles
        /// at -80 by 0.68, then holds until 2.0; it passes 2 at 2.3 with InOutQuad and rests at 0
        /// from 2.45. The giggle event at 0.85 falls inside the hold. The paws are keyed by hand
        /// with knees at 0.9 from 0.6, and NZ and FZ get VzW entries whose last two arguments are
        /// swapped between the sides. The forward spec carries 0.3 from 0.5 to 2.0.
        /// </summary>
        private static ActClip PlBellyRoll() => PlMo(VzOne("play.bellyup.roll", 2.7,
            VzEv(new object[] { "giggle", 0.85 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.Pitch, new object[] { 0, 0, 0.12, -6, 0.5, -82, ActEase.InQuad, 0.58, -75, 0.68, -80, 2.0, -80,
                        2.3, 2, ActEase.InOutQuad, 2.45, 0, 2.7, 0 }),
                    VzT(A.Up, new object[] { 0, 0, 0.3, 0.04, 0.5, 0.09, ActEase.OutQuad, 2.0, 0.09, 2.3, 0.1, 2.5, 0, ActEase.InQuad, 2.7, 0 }),
                    VzT(A.Sy, new object[] { 0, 0, 0.46, 0.02, 0.52, -0.08, 0.66, 0, 2.3, 0.05, 2.5, -0.04, 2.65, 0, 2.7, 0 }),
                    VzT(A.Crouch, new object[] { 0, 0, 0.5, 0.08, 2.0, 0.08, 2.3, 0, 2.7, 0 }),
                    VzT(A.HeadPitch, new object[] { 0, 0, 0.55, 0, 0.9, 0.28, 2.0, 0.28, 2.25, 0, 2.7, 0 }),
                    VzT(A.Roll, new object[] { 0, 0, 0.7, 0, 1, 8, 1.35, -8, 1.7, 8, 2.0, 0, 2.7, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.5, 2, 2.0, 2, 2.5, 0, 2.7, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.5, 5, 2.0, 5, 2.5, 0, 2.7, 0 }),
                    VzT(A.NK, new object[] { 0, 0, 0.6, 0.9, 2.0, 0.9, 2.25, 0, 2.7, 0 }),
                    VzT(A.NX, new object[] { 0, -0.04, 2.25, -0.04, 2.7, 0 }),
                    VzT(A.NY, new object[] { 0, 0.1, 2.25, 0.1, 2.7, 0 }),
                    VzT(A.NZ, new object[] { 0, 0.42, 0.6, 0.42, VzW(0.8, 0.13, 10, 0.46, 0.34), 2.25, 0.42, 2.7, 0 }),
                    VzT(A.FK, new object[] { 0, 0, 0.6, 0.9, 2.0, 0.9, 2.25, 0, 2.7, 0 }),
                    VzT(A.FX, new object[] { 0, -0.04, 2.25, -0.04, 2.7, 0 }),
                    VzT(A.FY, new object[] { 0, 0.1, 2.25, 0.1, 2.7, 0 }),
                    VzT(A.FZ, new object[] { 0, 0.42, 0.6, 0.42, VzW(0.8, 0.13, 10, 0.34, 0.46), 2.25, 0.42, 2.7, 0 }),
                    VzT(A.Smile, new object[] { 0, 1.1, 0.5, 1.45, 2.0, 1.45, 2.7, 1.1 }),
                    VzT(A.Open, new object[] { 0, 0, 0.55, 0.3, VzW(0.8, 0.2, 6, 0.65, 0.25), 2.0, 0.2, 2.5, 0, 2.7, 0 }),
                    VzT(A.Wide, new object[] { 0, 0, 0.6, 0.35, 2.0, 0.3, 2.5, 0, 2.7, 0 }),
                    VzT(A.Tongue, new object[] { 0, 0, 0.6, 0.25, 2.0, 0.2, 2.5, 0, 2.7, 0 }),
                    VzT(A.Lids, new object[] { 0, 0.3, 0.5, 0.2, 2.0, 0.2, 2.7, 0 }),
                    VzT(A.BrowUp, new object[] { 0, 0, 0.5, 0.45, 2.0, 0.4, 2.7, 0 }),
                    VzP(A.Blush, new object[] { 0, 0, 0.8, 0.5, 2.0, 0.45, 2.7, 0 }),
                    VzT(A.Shine, new object[] { 0, 0, 0.5, 0.6, 2.0, 0.6, 2.7, 0 }),
                    VzT(A.Pupil, new object[] { 0, 0, 0.5, 0.3, 2.0, 0.3, 2.7, 0 }) }) })),
            O(0, 0, 0.5, 0.3, ActEase.OutQuad, 2.0, 0.3, 2.4, 0, 2.7, 0), null);

        /// <summary>
        /// Shorter belly-up kick of 2.3 s, built on the same plan as PlBellyRoll, with Pitch at -84
        /// by 0.45 and -82 held until 1.8. VzW entries on Sy, Roll and both Z channels start at
        /// 0.7, the time of the giggle event, and NZ and FZ again swap their last two arguments.
        /// The face comes from PlGrin plus a separate Lids and Blush group. The forward spec holds
        /// 0.3 from 0.45 to 1.8 and is back at 0 by 2.2.
        /// </summary>
        private static ActClip PlBellyKick() => PlMo(VzOne("play.bellyup.kick", 2.3,
            VzEv(new object[] { "giggle", 0.7 }),
            AX.Join(new[] {
                AX.Tr(new[] {
                    VzT(A.Pitch, new object[] { 0, 0, 0.12, -6, 0.45, -84, ActEase.InQuad, 0.55, -77, 0.65, -82, 1.8, -82,
                        2.05, 2, ActEase.InOutQuad, 2.2, 0, 2.3, 0 }),
                    VzT(A.Sy, new object[] { 0, 0, 0.41, 0.02, 0.47, -0.08, 0.6, 0, VzW(0.7, 0.1, 12, 0.02, -0.02), 1.95, 0, 2.3, 0 }),
                    VzT(A.Up, new object[] { 0, 0, 0.3, 0.03, 0.45, 0.09, ActEase.OutQuad, 1.8, 0.09, 2.05, 0.1, 2.2, 0, ActEase.InQuad, 2.3, 0 }),
                    VzT(A.Roll, new object[] { 0, 0, 0.65, 0, VzW(0.7, 0.17, 9, 10.0, -10.0), 2.1, 0, 2.3, 0 }),
                    VzT(A.HeadPitch, new object[] { 0, 0, 0.5, 0, 0.8, 0.24, 1.8, 0.24, 2.0, 0, 2.3, 0 }),
                    VzT(A.Crouch, new object[] { 0, 0, 0.45, 0.08, 1.8, 0.08, 2.05, 0, 2.3, 0 }),
                    VzT(A.TailWag, new object[] { 0, 0, 0.5, 2.5, 1.9, 2.5, 2.2, 0, 2.3, 0 }),
                    VzT(A.TailRate, new object[] { 0, 0, 0.5, 7, 1.9, 7, 2.2, 0, 2.3, 0 }),
                    VzT(A.NK, new object[] { 0, 0, 0.55, 1, 1.9, 1, 2.1, 0, 2.3, 0 }),
                    VzT(A.NX, new object[] { 0, -0.05, 2.1, -0.05, 2.3, 0 }),
                    VzT(A.NY, new object[] { 0, 0.06, 2.1, 0.06, 2.3, 0 }),
                    VzT(A.NZ, new object[] { 0, 0.4, 0.55, 0.4, VzW(0.7, 0.1, 12, 0.5, 0.3), 1.9, 0.4, 2.1, 0.4, 2.3, 0 }),
                    VzT(A.FK, new object[] { 0, 0, 0.55, 1, 1.9, 1, 2.1, 0, 2.3, 0 }),
                    VzT(A.FX, new object[] { 0, -0.05, 2.1, -0.05, 2.3, 0 }),
                    VzT(A.FY, new object[] { 0, 0.06, 2.1, 0.06, 2.3, 0 }),
                    VzT(A.FZ, new object[] { 0, 0.4, 0.55, 0.4, VzW(0.7, 0.1, 12, 0.3, 0.5), 1.9, 0.4, 2.1, 0.4, 2.3, 0 }) }),
                PlGrin(2.3, 0.28),
                AX.Tr(new[] {
                    VzT(A.Lids, new object[] { 0, 0.35, 2.3, 0.35 }),
                    VzP(A.Blush, new object[] { 0, 0, 0.8, 0.4, 1.9, 0.4, 2.3, 0 }) }) })),
            O(0, 0, 0.45, 0.3, ActEase.OutQuad, 1.8, 0.3, 2.2, 0, 2.3, 0), null);
    }
}
