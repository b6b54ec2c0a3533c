/*
 * Builds the animation clips for the play.show, play.dodge and play.guard gestures and for the
 * vale.touch clip groups. Each play clip is written inline through VzOne as tracks of flat
 * time/value lists, sometimes with an ease token between keys, plus one named event. Most play
 * clips then pass through PlMo with a curve built by O. The touch clips go through a small
 * pipeline: TouchKeys turns a flat double list into ActKey[], TouchAdd or TouchSet wraps that as
 * an ActTrack, and TouchOne and TouchClip turn tracks into a named clip. Each Touch* method then
 * hands its variants to Group through TouchGroup.
 */
using System;

namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        // ---------- play.show ----------
        static ActClip PlShowJab() => PlMo(VzOne("play.show.jab", 1.2,
            VzEv("strike", 0.32),
            AX.Join(AX.Tr(
                VzT(A.Pitch, 0,0, 0.15,-5, 0.32,10, ActEase.OutQuad, 0.7,6, 1.1,0, 1.2,0),
                VzT(A.Up, 0,0, 0.3,0, 0.4,0.03, 0.55,0, 1.2,0),
                VzT(A.TailWag, 0,0, 0.2,2, 1,1.5, 1.2,0),
                VzT(A.TailRate, 0,0, 0.2,6, 1,6, 1.2,0),
                VzT(A.NK, 0,0, 0.12,1, 0.55,1, 0.75,0, 1.2,0),
                VzT(A.NX, 0,0, 1.2,0),
                VzT(A.NY, 0,0.06, 0.75,0.06, 1.2,0),
                VzT(A.NZ, 0,-0.1, 0.12,-0.1, 0.30,0.5, ActEase.OutQuad, 0.55,0.45, 0.75,0.3, 1.2,0)),
                PlFocus(1.2))),
            O(0,0, 0.15,0, 0.32,0.22, 0.6,0.22, 1.1,0, 1.2,0), null);

        /// <summary>
        /// The "strike" event at 0.78 falls on the Pitch peak of 22, the Crouch peak of 0.25 and
        /// Up's return to 0. The F tracks repeat the N tracks key for key, so editing one set alone
        /// makes them diverge. PlFocus gets 1.8, the clip length, matching how the other clips size
        /// their helper.
        /// </summary>
        static ActClip PlShowSlam() => PlMo(VzOne("play.show.slam", 1.8,
            VzEv("strike", 0.78),
            AX.Join(AX.Tr(
                VzT(A.Pitch, 0,0, 0.5,-14, 0.78,22, ActEase.InQuad, 1,18, 1.5,0, 1.8,0),
                VzT(A.Up, 0,0, 0.45,0.1, 0.60,0.12, 0.78,0, 1.8,0),
                VzT(A.Crouch, 0,0, 0.78,0.25, 1.1,0.10, 1.5,0, 1.8,0),
                VzT(A.Sy,     0,0, 0.78,-0.08, 1,0, 1.8,0),
                VzT(A.NK, 0,0, 0.2,1, 1.1,1, 1.35,0, 1.8,0),
                VzT(A.NX, 0,0, 1.8,0),
                VzT(A.NY, 0,0.5, 0.5,0.5, 0.78,0, 1.35,0.05, 1.8,0),
                VzT(A.NZ, 0,0, 0.5,-0.05, 0.78,0.45, 1.35,0.3, 1.8,0),
                VzT(A.FK, 0,0, 0.2,1, 1.1,1, 1.35,0, 1.8,0),
                VzT(A.FX, 0,0, 1.8,0),
                VzT(A.FY, 0,0.5, 0.5,0.5, 0.78,0, 1.35,0.05, 1.8,0),
                VzT(A.FZ, 0,0, 0.5,-0.05, 0.78,0.45, 1.35,0.3, 1.8,0)),
                PlFocus(1.8))),
            O(0,0, 0.5,0, 0.8,0.35, 1.2,0.35, 1.8,0), null);

        /// <summary>
        /// Unlike Jab and Slam, the O curve goes in PlMo's last slot, with null before it. Its keys
        /// at 0.3, 0.7, 1.1 and 1.5 match the Roll swing times, with the same signs: Roll +8, -8,
        /// +6 against +0.18, -0.18, +0.1.
        /// </summary>
        static ActClip PlShowFeint() => PlMo(VzOne("play.show.feint", 1.8,
            VzEv("strike", 0.9),
            AX.Join(AX.Tr(
                VzT(A.Roll, 0,0, 0.3,8, 0.7,-8, 1.1,6, 1.5,0, 1.8,0),
                VzT(A.HeadTilt, 0,0, 0.5,0.2, 1.4,0.15, 1.8,0),
                VzT(A.Up, 0,0, 0.3,0.03, 0.5,0, 0.7,0.03, 0.9,0, 1.8,0),
                VzT(A.NK, 0,0, 0.9,1, 1.4,1, 1.55,0, 1.8,0),
                VzT(A.NX, 0,0.1, 1.55,0.1, 1.8,0),
                VzT(A.NY, 0,0.2, 1.55,0.2, 1.8,0),
                VzT(A.NZ, 0,0.5, 1.55,0.5, 1.8,0),
                VzT(A.TailWag, 0,0, 0.2,2, 1.5,1.5, 1.8,0),
                VzT(A.TailRate, 0,0, 0.2,6, 1.5,6, 1.8,0)),
                PlCheeky(1.8))),
            null,
            O(0,0, 0.3,0.18, 0.7,-0.18, 1.1,0.1, 1.5,0, 1.8,0));

        /// <summary>
        /// AX.Join gets only the track set, with no PlFocus, and the expression tracks are listed
        /// inline instead. Crouch releases between 1.2 and 1.4, just before the "strike" at 1.5,
        /// where Up reaches 0.15 and Smile peaks at 1.4. Smile, Lids, Pupil and Shine end at 1.1,
        /// 0.1, 0.1 and 0.5, not at 0.
        /// </summary>
        static ActClip PlShowCharge() => PlMo(VzOne("play.show.charge", 2.4,
            VzEv("strike", 1.5),
            AX.Join(AX.Tr(
                VzT(A.Crouch, 0,0, 0.5,0.45, 1.2,0.5, 1.4,0, ActEase.OutCubic, 2.4,0),
                VzT(A.Tremble, 0,0, 0.5,0.012, 1.2,0.02, 1.35,0, 2.4,0),
                VzT(A.Up, 0,0, 1.2,0, 1.5,0.15, ActEase.OutQuad, 1.9,0.15, 2.2,0, ActEase.InQuad, 2.4,0),
                VzT(A.Pitch, 0,0, 0.5,8, 1.2,10, 1.45,-4, 1.9,6, 2.3,0, 2.4,0),
                VzT(A.Sy, 0,0, 0.5,-0.06, 1.2,-0.08, 1.45,0.06, 1.9,0, 2.4,0),
                VzT(A.NK, 0,0, 1.3,1, 2,1, 2.2,0, 2.4,0),
                VzT(A.NX, 0,0.15, 2.2,0.15, 2.4,0),
                VzT(A.NY, 0,0.15, 2.2,0.15, 2.4,0),
                VzT(A.NZ, 0,0.5, 2.2,0.5, 2.4,0),
                VzT(A.FK, 0,0, 1.3,1, 2,1, 2.2,0, 2.4,0),
                VzT(A.FX, 0,0.15, 2.2,0.15, 2.4,0),
                VzT(A.FY, 0,0.15, 2.2,0.15, 2.4,0),
                VzT(A.FZ, 0,0.5, 2.2,0.5, 2.4,0),
                VzT(A.TailWag, 0,0, 0.4,1, 1.5,3, 2.2,1.5, 2.4,0),
                VzT(A.TailRate, 0,0, 0.4,4, 1.5,10, 2.2,6, 2.4,0),
                VzT(A.Smile, 0,0.8, 1.3,0.8, 1.5,1.4, 2.4,1.1),
                VzT(A.Teeth, 0,0.3, 1.3,0.5, 1.6,0.3, 2.4,0),
                VzT(A.BrowKnit, 0,0.2, 1.3,0.3, 1.6,0, 2.4,0),
                VzT(A.Lids, 0,0.1, 2.4,0.1),
                VzT(A.Pupil, 0,0.3, 2.4,0.1),
                VzT(A.Open, 0,0.1, 1.45,0.28, 2.4,0.05),
                VzT(A.Shine, 0,0.5, 2.4,0.5)))),
            O(0,0, 1.3,0, 1.6,0.3, 2.1,0.3, 2.4,0), null);

        /// <summary>
        /// Returns VzOne directly, with no PlMo wrap and no O curve, like both guard clips. The F
        /// tracks nearly mirror the N tracks, but FY holds 0.12 and FZ holds 0.32 where NY holds
        /// 0.15 and NZ holds 0.3.
        /// </summary>
        static ActClip PlShowBrace() => VzOne("play.show.brace", 1.4,
            VzEv("strike", 0.3),
            AX.Join(AX.Tr(
                VzT(A.Crouch, 0,0, 0.3,0.2, 1.0,0.2, 1.3,0, 1.4,0),
                VzT(A.Pitch, 0,0, 0.3,6, 1,6, 1.3,0, 1.4,0),
                VzT(A.EarDroop, 0,0, 0.3,0.25, 1,0.2, 1.4,0),
                VzT(A.NK, 0,0, 0.25,1, 1.0,1, 1.2,0, 1.4,0),
                VzT(A.NX, 0,-0.2, 1.2,-0.2, 1.4,0),
                VzT(A.NY, 0,0.15, 1.2,0.15, 1.4,0),
                VzT(A.NZ, 0,0.3, 1.2,0.3, 1.4,0),
                VzT(A.FK, 0,0, 0.25,1, 1.0,1, 1.2,0, 1.4,0),
                VzT(A.FX, 0,-0.2, 1.2,-0.2, 1.4,0),
                VzT(A.FY, 0,0.12, 1.2,0.12, 1.4,0),
                VzT(A.FZ, 0,0.32, 1.2,0.32, 1.4,0),
                VzT(A.Smile, 0,0.8, 1.4,0.8),
                VzT(A.BrowKnit, 0,0.3, 1.4,0.3),
                VzT(A.Teeth, 0,0.3, 1.4,0.3),
                VzT(A.Lids, 0,0.1, 1.4,0.1),
                VzT(A.Shine, 0,0.4, 1.4,0.4))));

        // ---------- dodge ----------
        static ActClip PlDodgeHop() => PlMo(VzOne("play.dodge.hop", 1.0,
            VzEv("dodge", 0.2),
            AX.Join(AX.Tr(
                VzT(A.Up, 0,0, 0.12,0, 0.32,0.22, ActEase.OutQuad, 0.6,0, ActEase.InQuad, 1,0),
                VzT(A.Roll, 0,0, 0.3,12, 0.6,8, 0.9,0, 1,0),
                VzT(A.Sy, 0,0, 0.12,-0.05, 0.32,0.05, 0.6,-0.05, 0.75,0, 1,0),
                VzT(A.TailWag, 0,0, 0.15,2.5, 0.8,2, 1,0),
                VzT(A.TailRate, 0,0, 0.15,7, 0.8,7, 1,0),
                VzT(A.Smile, 0,1.3, 1,1.3),
                VzT(A.Open, 0,0.25, 1,0.25),
                VzT(A.Lids, 0,0.4, 1,0.3),
                VzT(A.BrowUp, 0,0.5, 1,0.4),
                VzT(A.Tongue, 0,0.25, 1,0.25)))),
            null, O(0,0, 0.12,0, 0.35,0.3, ActEase.OutQuad, 0.7,0.3, 1,0));

        /// <summary>
        /// The "dodge" event at 0.2 comes after Crouch has already reached 0.45 at 0.1. Lids and
        /// Closed sit at -1 for the whole clip. This O curve, a -0.1 dip, goes in PlMo's first
        /// slot, while Hop puts its curve in the second.
        /// </summary>
        static ActClip PlDodgeDuck() => PlMo(VzOne("play.dodge.duck", 1.0,
            VzEv("dodge", 0.2),
            AX.Join(AX.Tr(
                VzT(A.Crouch, 0,0, 0.1,0.45, 0.5,0.45, 0.8,0, 1,0),
                VzT(A.Pitch, 0,0, 0.1,14, 0.5,12, 0.85,0, 1,0),
                VzT(A.EarDroop, 0,0, 0.1,0.4, 0.6,0.3, 1,0),
                VzT(A.Smile, 0,1.3, 1,1.3),
                VzT(A.Lids, 0,-1, 0.1,-1, 0.6,-1, 0.8,0, 1,0),
                VzT(A.Closed, 0,-1, 1,-1),
                VzT(A.Open, 0,0.2, 1,0.2),
                VzT(A.Teeth, 0,0.3, 1,0.3)))),
            O(0,0, 0.1,-0.1, 0.7,-0.1, 1,0), null);

        // ---------- guard ----------
        static ActClip PlGuardBrace() => VzOne("play.guard.brace", 1.2,
            VzEv("guard", 0.2),
            AX.Join(AX.Tr(
                VzT(A.Crouch, 0,0, 0.2,0.2, 0.9,0.2, 1.1,0, 1.2,0),
                VzT(A.Pitch, 0,0, 0.2,6, 0.9,6, 1.1,0, 1.2,0),
                VzT(A.EarDroop, 0,0, 0.2,0.25, 0.9,0.2, 1.2,0),
                VzT(A.Smile, 0,0.8, 1.2,0.8),
                VzT(A.BrowKnit, 0,0.3, 1.2,0.3),
                VzT(A.Teeth, 0,0.3, 1.2,0.3),
                VzT(A.Lids, 0,0.1, 1.2,0.1)),
                PlPaws(1.2, 0.15, 0.9, 1.0, -0.15, 0.35, 0.2)));

        /// <summary>
        /// Unlike PlGuardBrace, there is no PlPaws part. Roll, Crouch and the N tracks hold from
        /// 0.2 to 0.9, then release by 1.1. The "guard" event sits at 0.2, the same time as in the
        /// brace.
        /// </summary>
        static ActClip PlGuardShield() => VzOne("play.guard.shield", 1.2,
            VzEv("guard", 0.2),
            AX.Join(AX.Tr(
                VzT(A.Roll, 0,0, 0.2,4, 0.9,4, 1.1,0, 1.2,0),
                VzT(A.Crouch, 0,0, 0.2,0.12, 0.9,0.12, 1.1,0, 1.2,0),
                VzT(A.NK, 0,0, 0.15,1, 0.9,1, 1.1,0, 1.2,0),
                VzT(A.NX, 0,-0.25, 1.1,-0.25, 1.2,0),
                VzT(A.NY, 0,0.25, 1.1,0.25, 1.2,0),
                VzT(A.NZ, 0,0.3, 1.1,0.3, 1.2,0),
                VzT(A.Smile, 0,0.9, 1.2,0.9),
                VzT(A.Lids, 0,-0.35, 1.2,-0.35),
                VzT(A.Teeth, 0,0.25, 1.2,0.25),
                VzT(A.BrowKnit, 0,0.2, 1.2,0.2))));

        // ---------- touches ----------
        // Face touches as delta tracks; keyframes are (t, value) pairs.
        static ActKey[] TouchKeys(double[] tv)
        {
            // Rejects null, fewer than two numbers, or an odd count, so every key has both a time
            // and a value. For example, seven numbers throw ArgumentException instead of quietly
            // dropping the last time.
            if (tv == null || tv.Length < 2 || (tv.Length & 1) != 0)
                throw new ArgumentException("TouchKeys: (t, v) pairs expected");
            // One key per pair, so the eight numbers in (0,0, 0.18,0.25, 0.65,0.25, 1,0) give four
            // keys. Time order isn't checked, and keys keep the order given.
            var k = new ActKey[tv.Length / 2];
            // Times and values are narrowed to float, and every key gets InOutQuad. Touch tracks
            // therefore can't pick an ease per key the way VzT calls do.
            for (int i = 0; i < k.Length; i++)
                k[i] = new ActKey((float)tv[2 * i], (float)tv[2 * i + 1], ActEase.InOutQuad);
            return k;
        }
        /// <summary>
        /// TouchAdd and TouchSet differ only in the flag given to ActTrack: true here, false in
        /// TouchSet. In every touch track here the times run from 0 to 1 whatever the clip length,
        /// unlike VzT keys, which end at the clip's duration.
        /// </summary>
        static ActTrack TouchAdd(A ch, params double[] tv) => new ActTrack(ch, true, TouchKeys(tv));
        /// <summary>
        /// Used only for A.Closed, always with a constant value held from 0 to 1.
        /// </summary>
        static ActTrack TouchSet(A ch, params double[] tv) => new ActTrack(ch, false, TouchKeys(tv));
        // steady smile through [t0, t1] with n breaths of dip size v
        static double[] TouchBeats(double t0, double t1, int n, double v)
        {
            // Holds 2n+1 time/value pairs: rest points at even indices and dips between them.
            var a = new double[(2 * n + 1) * 2];
            // Each segment is half a breath. For t0=0.2, t1=0.8, n=2, v=-0.1: seg is 0.15, times
            // are 0.2, 0.35, 0.5, 0.65, 0.8, and values are 0, -0.1, 0, -0.1, 0.
            double seg = (t1 - t0) / (2 * n);
            for (int i = 0; i <= 2 * n; i++) { a[2 * i] = t0 + i * seg; a[2 * i + 1] = (i & 1) == 0 ? 0 : v; }
            // Index 4n is the time slot of the final pair, and writing t1 there pins it exactly
            // even if t0 + 2n*seg rounds off. With n=0, seg is infinite or NaN, but this write
            // replaces the only time, leaving the single pair (t1, 0).
            a[4 * n] = t1;     // last breath back to full
            return a;
        }
        static double[] TouchCat(params double[][] parts)
        {
            // A first pass sums the lengths so the result is allocated once. A null part throws
            // NullReferenceException here.
            int n = 0; foreach (var p in parts) n += p.Length;
            var a = new double[n]; int at = 0;
            // Parts are copied end to end in argument order. TouchKeys checks only the total
            // length, so odd-length parts are accepted if the whole list still pairs up.
            foreach (var p in parts) { Array.Copy(p, 0, a, at, p.Length); at += p.Length; }
            return a;
        }
        /// <summary>
        /// Returns its params array as is, so TouchD(0,0, 1,0) is a four-element array ready to be
        /// a TouchCat part.
        /// </summary>
        static double[] TouchD(params double[] v) => v;

        // one touch clip; micro ones get a snappier fade
        static ActClip TouchClip(string group, string variant, double dur, params ActTrack[] tracks)
        {
            // The name joins group and variant with a dot: "vale.touch.smile" and "micro" give
            // "vale.touch.smile.micro". The duration is narrowed to float.
            var c = AX.Clip(group + "." + variant, (float)dur, tracks);
            // The test is inclusive, so smile micro at exactly 1.0 gets these fades, as do purse
            // think (0.9), purse press (0.8), browflick up (0.6) and glance side (0.8). Longer
            // clips keep whatever fades AX.Clip sets.
            if (dur <= 1.0) { c.FadeIn = 0.06f; c.FadeOut = 0.12f; }
            return c;
        }
        /// <summary>
        /// Callers pass the same name here and to TouchGroup, so each clip's name starts with its
        /// group's name.
        /// </summary>
        static ActClip TouchOne(string name, string variant, double dur, params ActTrack[] tracks)
            => TouchClip("vale.touch." + name, variant, dur, tracks);
        /// <summary>
        /// Nothing here checks that variant names within a group are distinct.
        /// </summary>
        static void TouchGroup(string name, params ActClip[] variants)
            => Group("vale.touch." + name, variants);

        /// <summary>
        /// Registers a group and returns nothing; the clips exist only through the TouchGroup call.
        /// </summary>
        static void TouchSmile()
        {
            // Warm adds BrowUp, which clears at 0.80 while the others hold to 0.70 or 0.75, and
            // Blush. Half swaps Lower for Skew and BrowAsym to make the smile one-sided.
            TouchGroup("smile",
                TouchOne("smile", "micro", 1.0,
                    TouchAdd(A.Smile, 0, 0, 0.18, 0.25, 0.65, 0.25, 1, 0),
                    TouchAdd(A.Lower, 0, 0, 0.20, 0.12, 0.65, 0.12, 1, 0)),
                TouchOne("smile", "warm", 1.8,
                    TouchAdd(A.Smile, 0, 0, 0.15, 0.35, 0.70, 0.35, 1, 0),
                    TouchAdd(A.Lower, 0, 0, 0.18, 0.18, 0.70, 0.18, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.15, 0.15, 0.5, 0.15, 0.80, 0, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.30, 0.15, 0.75, 0.15, 1, 0)),
                TouchOne("smile", "half", 1.3,
                    TouchAdd(A.Smile, 0, 0, 0.20, 0.2, 0.70, 0.2, 1, 0),
                    TouchAdd(A.Skew, 0, 0, 0.20, 0.35, 0.70, 0.35, 1, 0),
                    TouchAdd(A.BrowAsym, 0, 0, 0.20, 0.2, 0.70, 0.2, 1, 0)));
        }

        static void TouchPurse()
        {
            // Think and press push Smile below zero (-0.3 and -0.4), while side moves the gaze
            // through LookK and LookX instead.
            TouchGroup("purse",
                TouchOne("purse", "think", 0.9,
                    TouchAdd(A.Round, 0, 0, 0.20, 0.45, 0.70, 0.45, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.20, -0.3, 0.70, -0.3, 1, 0)),
                TouchOne("purse", "side", 1.2,
                    TouchAdd(A.LookK, 0, 0, 0.12, 0.6, 0.75, 0.6, 1, 0),
                    TouchAdd(A.LookX, 0, 0, 0.12, 0.45, 0.75, 0.45, 1, 0),
                    TouchAdd(A.Round, 0, 0, 0.20, 0.35, 0.75, 0.35, 1, 0),
                    TouchAdd(A.Skew, 0, 0, 0.20, 0.4, 0.75, 0.4, 1, 0)),
                TouchOne("purse", "press", 0.8,
                    TouchAdd(A.Smile, 0, 0, 0.20, -0.4, 0.65, -0.4, 1, 0),
                    TouchAdd(A.Wide, 0, 0, 0.20, -0.2, 0.65, -0.2, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.20, -0.15, 0.65, -0.15, 1, 0)));
        }

        static void TouchBrowFlick()
        {
            // In the double variant, BrowUp rises to 0.40 at 0.10, falls to 0.05 at 0.25, and
            // rises to 0.40 again at 0.40 before clearing by 0.62, giving two flicks in one track.
            TouchGroup("browflick",
                TouchOne("browflick", "up", 0.6,
                    TouchAdd(A.BrowUp, 0, 0, 0.13, 0.5, 0.33, 0.5, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.13, 0.2, 0.33, 0.2, 0.80, 0, 1, 0)),
                TouchOne("browflick", "one", 0.8,
                    TouchAdd(A.BrowAsym, 0, 0, 0.12, 0.6, 0.45, 0.6, 1, 0),
                    TouchAdd(A.Skew, 0, 0, 0.15, 0.25, 0.45, 0.25, 1, 0)),
                TouchOne("browflick", "double", 0.9,
                    TouchAdd(A.BrowUp, 0, 0, 0.10, 0.40, 0.25, 0.05, 0.40, 0.40, 0.62, 0, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.15, 0.2, 0.6, 0.2, 1, 0)));
        }

        static void TouchGlance()
        {
            // In side, Lids dip to -1 between 0.62 and 0.66 while the look is already returning.
            // In scan, LookX swings from -0.8 to +0.8 between 0.35 and 0.45, and the Lids dip to
            // -1 over 0.42–0.45 lands inside that swing.
            TouchGroup("glance",
                TouchOne("glance", "side", 0.8,
                    TouchAdd(A.LookK, 0, 0, 0.10, 0.85, 0.60, 0.85, 0.80, 0, 1, 0),
                    TouchAdd(A.LookX, 0, 0, 0.10, 0.9, 0.60, 0.9, 0.80, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.12, -0.2, 0.56, -0.2, 0.62, -1, 0.66, -1, 0.80, 0, 1, 0),
                    TouchAdd(A.Skew, 0, 0, 0.15, 0.2, 0.55, 0.2, 0.80, 0, 1, 0)),
                TouchOne("glance", "think", 1.1,
                    TouchAdd(A.LookK, 0, 0, 0.12, 0.8, 0.65, 0.8, 0.85, 0, 1, 0),
                    TouchAdd(A.LookX, 0, 0, 0.12, 0.5, 0.65, 0.5, 0.85, 0, 1, 0),
                    TouchAdd(A.LookY, 0, 0, 0.12, -0.6, 0.65, -0.6, 0.85, 0, 1, 0),
                    TouchAdd(A.BrowAsym, 0, 0, 0.15, 0.3, 0.65, 0.3, 0.90, 0, 1, 0)),
                TouchOne("glance", "scan", 1.4,
                    TouchAdd(A.LookK, 0, 0, 0.08, 0.8, 0.82, 0.8, 0.95, 0, 1, 0),
                    TouchAdd(A.LookX, 0, 0, 0.08, -0.8, 0.35, -0.8, 0.45, 0.8, 0.65, 0.8, 0.75, 0, 1, 0),
                    TouchAdd(A.LookY, 0, 0, 0.65, 0, 0.75, -0.5, 0.85, -0.5, 0.95, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.38, 0, 0.42, -1, 0.45, -1, 0.53, 0, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.10, 0.2, 0.85, 0.25, 1, 0)));
        }

        static void TouchSlowBlink()
        {
            // Each variant sets Closed to a constant (0.60, 0.60, 0.80) while Lids are added on
            // top. In double, Lids reach -1 twice, over 0.15–0.27 and 0.70–0.80, reopening only to
            // -0.1 in between.
            TouchGroup("slowblink",
                TouchOne("slowblink", "trust", 1.4,
                    TouchAdd(A.Lids, 0, 0, 0.25, -1, 0.46, -1, 0.82, 0, 1, 0),
                    TouchSet(A.Closed, 0, 0.60, 1, 0.60),
                    TouchAdd(A.Smile, 0, 0, 0.30, 0.18, 0.80, 0.18, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.25, 0.15, 0.80, 0.15, 1, 0)),
                TouchOne("slowblink", "double", 2.0,
                    TouchAdd(A.Lids, 0, 0, 0.15, -1, 0.27, -1, 0.45, -0.1, 0.55, -0.1, 0.70, -1, 0.80, -1, 1, 0),
                    TouchSet(A.Closed, 0, 0.60, 1, 0.60),
                    TouchAdd(A.Lower, 0, 0, 0.20, 0.2, 0.8, 0.2, 1, 0)),
                TouchOne("slowblink", "fond", 1.6,
                    TouchAdd(A.Lids, 0, 0, 0.22, -1, 0.45, -1, 0.80, -0.15, 1, 0),
                    TouchSet(A.Closed, 0, 0.80, 1, 0.80),
                    TouchAdd(A.Smile, 0, 0, 0.25, 0.2, 0.8, 0.2, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.30, 0.2, 0.8, 0.2, 1, 0)));
        }

        // ---------- cat touches (casual chat: mmm, bleurgh, ~) ----------
        static void TouchHum()
        {
            // In mmm, Open alternates 0.06 and 0.14 every 0.10 from 0.10 to 0.90, peaking at 0.20,
            // 0.40, 0.60 and 0.80. BrowUp peaks on those same beats, so the brows pulse with the
            // mouth. The closed variant sets Closed to -0.60 and holds Lids at -1 from 0.08 to
            // 0.92.
            TouchGroup("hum",
                // "mmm": lips rounded, soft oh-pulses in the aperture, brows drift
                TouchOne("hum", "mmm", 2.4,
                    TouchAdd(A.Round, 0, 0, 0.08, 0.40, 0.92, 0.40, 1, 0),
                    TouchAdd(A.Open, 0, 0, 0.08, 0.06, 0.10, 0.06, 0.20, 0.14, 0.30, 0.06,
                        0.40, 0.14, 0.50, 0.06, 0.60, 0.14, 0.70, 0.06, 0.80, 0.14, 0.90, 0.06, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.10, -0.5, 0.90, -0.5, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.10, 0.10, 0.20, 0.22, 0.30, 0.12, 0.40, 0.25,
                        0.50, 0.12, 0.60, 0.22, 0.70, 0.12, 0.80, 0.25, 0.90, 0.10, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.10, 0.10, 0.90, 0.10, 1, 0)),
                // "bleurgh": gave up on the mouth; eyes shut the whole way
                TouchOne("hum", "closed", 2.8,
                    TouchAdd(A.Cat, 0, 0, 0.08, 0.40, 0.92, 0.40, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.08, 0.20, 0.92, 0.20, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.08, -1, 0.92, -1, 1, 0),
                    TouchSet(A.Closed, 0, -0.60, 1, -0.60),
                    TouchAdd(A.BrowUp, 0, 0, 0.08, 0.10, 0.17, 0.30, 0.26, 0.10, 0.35, 0.30,
                        0.44, 0.10, 0.53, 0.30, 0.62, 0.10, 0.71, 0.30, 0.80, 0.10, 0.90, 0.25, 1, 0)),
                // "~": narrow pucker, eyes slide up, brows arch high
                TouchOne("hum", "whistle", 2.2,
                    TouchAdd(A.Round, 0, 0, 0.10, 0.7, 0.30, 0.6, 0.50, 0.75, 0.70, 0.6, 0.90, 0.7, 1, 0),
                    TouchAdd(A.Open, 0, 0, 0.10, 0.08, 0.90, 0.08, 1, 0),
                    TouchAdd(A.LookK, 0, 0, 0.10, 0.5, 0.90, 0.5, 1, 0),
                    TouchAdd(A.LookY, 0, 0, 0.10, -0.35, 0.90, -0.35, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.10, -0.25, 0.90, -0.25, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.10, 0.3, 0.90, 0.3, 1, 0)));
        }

        // ---------- sighs ----------
        static void TouchSigh()
        {
            // In each variant Puff peaks first and falls to 0 just as Open starts rising. In
            // content, Open leaves 0 at 0.34 and Puff reaches 0 at 0.36. In pff, Wobble and Open
            // share keys at 0.38, 0.42, 0.62 and 0.70, so the wobble spans exactly the open mouth.
            TouchGroup("sigh",
                // proper sigh: outward puff, lids heavy then slow reopen,
                // brows drop, content into a small smile
                TouchOne("sigh", "content", 1.9,
                    TouchAdd(A.Puff, 0, 0, 0.28, 0.30, 0.36, 0, 1, 0),
                    TouchAdd(A.BrowUp, 0, 0, 0.28, 0.20, 0.45, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.28, 0.10, 0.45, -0.55, 0.70, -0.50, 1, 0),
                    TouchAdd(A.Open, 0, 0, 0.34, 0, 0.40, 0.12, 0.65, 0.06, 0.80, 0, 1, 0),
                    TouchAdd(A.Round, 0, 0, 0.34, 0, 0.40, 0.4, 0.65, 0.3, 0.80, 0, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.50, 0, 0.75, 0.12, 1, 0)),
                // theatrical: puff, sad expression held, slow eye reopen,
                // then the gaze drifts away
                TouchOne("sigh", "sad", 2.2,
                    TouchAdd(A.Puff, 0, 0, 0.25, 0.25, 0.33, 0, 1, 0),
                    TouchAdd(A.BrowIn, 0, 0, 0.25, 0.30, 0.55, 0.45, 0.90, 0.20, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.25, 0.05, 0.40, -0.9, 0.62, -0.9, 0.85, -0.3, 1, 0),
                    TouchAdd(A.Open, 0, 0, 0.30, 0, 0.36, 0.1, 0.60, 0.05, 0.72, 0, 1, 0),
                    TouchAdd(A.Smile, 0, 0, 0.35, -0.2, 0.80, -0.2, 1, 0),
                    TouchAdd(A.LookK, 0, 0, 0.60, 0.5, 0.90, 0.5, 1, 0),
                    TouchAdd(A.LookY, 0, 0, 0.60, 0.35, 0.90, 0.35, 1, 0)),
                // quick pff: big puff, brief blush of effort,
                // small wobble, eyes glance off
                TouchOne("sigh", "pff", 1.5,
                    TouchAdd(A.Puff, 0, 0, 0.25, 0.50, 0.35, 0.50, 0.42, 0, 1, 0),
                    TouchAdd(A.Blush, 0, 0, 0.25, 0.15, 0.38, 0.15, 0.50, 0, 1, 0),
                    TouchAdd(A.Wobble, 0, 0, 0.38, 0, 0.42, 0.8, 0.62, 0.8, 0.70, 0, 1, 0),
                    TouchAdd(A.Open, 0, 0, 0.38, 0, 0.42, 0.08, 0.62, 0.08, 0.70, 0, 1, 0),
                    TouchAdd(A.Lids, 0, 0, 0.30, -0.35, 0.80, -0.35, 1, 0),
                    TouchAdd(A.LookK, 0, 0, 0.50, 0.4, 0.85, 0.4, 1, 0),
                    TouchAdd(A.LookY, 0, 0, 0.50, -0.3, 0.85, -0.3, 1, 0)));
        }
    }
}
