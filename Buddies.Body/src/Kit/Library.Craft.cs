/*
 * Builds ten fixed animation clips for crafting acts, each returned as an ActClip from VzOne by
 * its own parameterless static method. Every method passes VzOne a dotted clip key, a length equal
 * to the last time used in its tracks, a VzEv list of name and time pairs, and an AX.Join over an
 * array that holds one AX.Tr group of VzT channel tracks, in some clips followed by a HhKZ or
 * PlPaw call. After its A channel, each VzT call reads as alternating time and value pairs whose
 * times rise from 0 toward the clip length. The methods share no state and can be called in any
 * order.
 */
namespace Buddies.Body.Kit
{
    // Craft kit. Discrete object-building and demonstrating acts.
    public static partial class Library
    {
        /// <summary>
        /// Keys a 1.0-long clip in three phases. Channels ease in by 0.20, hold until about 0.70 to
        /// 0.80, and then release, with the tail and brow changes landing after the release starts.
        /// </summary>
        static ActClip CfMakeStack()
        {
            // The marks stand at 0.32, steady at 0.55 and let at 0.78 sit inside that timeline.
            // HeadRoll wobbles between 0.50 and 0.74 around steady, and TailWag leaves 0 at 0.72
            // to reach 1.2 at 0.84, just after let. HhKZ takes the clip length 1.0 as its first
            // argument, and its 0.80 and 0.90 match the times at which NY and FY leave 0.16 and
            // reach 0.
            return VzOne("craft.make.stack", 1.0, VzEv(
                "stand", 0.32, "steady", 0.55, "let", 0.78), AX.Join(new[] { AX.Tr(
                VzT(A.Crouch, 0,0, 0.20,0.12, 0.80,0.12, 1.0,0),
                VzT(A.Pitch, 0,0, 0.20,7, 0.80,7, 1.0,0),
                VzT(A.Lean, 0,0, 0.20,0.08, 0.78,0.08, 0.90,-0.03, 1.0,0),
                VzT(A.HeadPitch, 0,0, 0.20,0.12, 0.70,0.12, 0.84,-0.05, 1.0,0),
                VzT(A.HeadRoll, 0,0, 0.50,0, 0.58,0.06, 0.66,-0.05, 0.74,0, 1.0,0),
                VzT(A.Squash, 0,0, 0.30,0, 0.36,0.04, 0.44,0, 1.0,0),
                VzT(A.EarPerk, 0,0, 0.20,0.40, 0.70,0.40, 0.82,0.70, 1.0,0),
                VzT(A.TailWag, 0,0, 0.72,0, 0.84,1.2, 0.96,0.8, 1.0,0),
                VzT(A.TailRate, 0,0, 0.72,0, 0.84,5, 0.96,5, 1.0,0),
                VzT(A.Puff, 0,0, 0.36,0, 0.46,0.25, 0.68,0.25, 0.76,0),
                VzT(A.Round, 0,0, 0.36,0.12, 0.66,0.12, 0.76,0),
                VzT(A.Smile, 0,1, 0.20,0.85, 0.70,0.85, 0.84,1.30, 1.0,1.25),
                VzT(A.BrowKnit, 0,0, 0.20,0.22, 0.68,0.22, 0.80,0),
                VzT(A.BrowUp, 0,0, 0.76,0, 0.86,0.30, 1.0,0.20),
                VzT(A.Lids, 0,0, 0.20,-0.10, 0.70,-0.10, 0.84,0.15, 1.0,0.10),
                VzT(A.Shine, 0,0, 0.78,0, 0.90,0.50, 1.0,0.45),
                VzT(A.NY, 0,0, 0.20,0.16, 0.55,0.16, 0.60,0.12, 0.65,0.16, 0.80,0.16, 0.90,0, 1.0,0),
                VzT(A.FY, 0,0, 0.20,0.16, 0.55,0.16, 0.60,0.12, 0.65,0.16, 0.80,0.16, 0.90,0, 1.0,0)),
            HhKZ(1.0, 0.16, 0.80, 0.90, 1.0, 0.32, -0.04) }));
        }

        /// <summary>
        /// Builds a 1.0-long clip whose Lean, Pitch of 6 and HeadPitch hold from 0.20 to about 0.62
        /// and then ease off, after which HeadTilt rises to 0.18 by 0.78. As in every clip here,
        /// Smile is keyed from 1 at time 0 rather than from 0, and it ends above that start, here
        /// at 1.30.
        /// </summary>
        static ActClip CfMakePlace()
        {
            // Tongue holds 0.20 from 0.25 to 0.50 and is back to 0 by 0.60, before the admire mark
            // at 0.75, while Shine climbs from 0.20 at 0.62 to 0.65 at 0.80. HhKZ again receives
            // the clip length 1.0 first, and its fourth argument, 0.86, matches the time at which
            // NY and FY reach 0.
            return VzOne("craft.make.place", 1.0, VzEv(
                "place", 0.45, "admire", 0.75), AX.Join(new[] { AX.Tr(
                VzT(A.Up, 0,0, 0.20,0.02, 0.60,0.02, 0.80,0, 1.0,0),
                VzT(A.Lean, 0,0, 0.20,0.10, 0.62,0.10, 0.82,-0.02, 1.0,0),
                VzT(A.Pitch, 0,0, 0.20,6, 0.62,6, 0.82,0, 1.0,0),
                VzT(A.HeadPitch, 0,0, 0.20,0.15, 0.62,0.15, 0.80,-0.04, 1.0,0),
                VzT(A.HeadTilt, 0,0, 0.62,0, 0.78,0.18, 0.94,0.16, 1.0,0),
                VzT(A.EarPerk, 0,0, 0.20,0.50, 0.90,0.50, 1.0,0),
                VzT(A.TailWag, 0,0, 0.66,0, 0.80,1.4, 0.95,1, 1.0,0),
                VzT(A.TailRate, 0,0, 0.66,0, 0.80,5, 0.95,5, 1.0,0),
                VzT(A.Round, 0,0, 0.20,0.22, 0.50,0.22, 0.62,0),
                VzT(A.Lids, 0,0, 0.20,0.20, 0.60,0.20, 0.78,0.10, 1.0,0.05),
                VzT(A.Pupil, 0,0, 0.20,0.25, 1.0,0.30),
                VzT(A.Smile, 0,1, 0.20,0.95, 0.60,0.95, 0.76,1.35, 1.0,1.30),
                VzT(A.BrowUp, 0,0, 0.20,0.30, 0.60,0.30, 0.78,0.35, 1.0,0.25),
                VzT(A.Shine, 0,0, 0.62,0.20, 0.80,0.65, 1.0,0.55),
                VzT(A.Tongue, 0,0, 0.25,0.20, 0.50,0.20, 0.60,0),
                VzT(A.NY, 0,0, 0.20,0.12, 0.45,0.08, 0.60,0.12, 0.86,0, 1.0,0),
                VzT(A.FY, 0,0, 0.20,0.12, 0.45,0.08, 0.60,0.12, 0.86,0, 1.0,0)),
            HhKZ(1.0, 0.16, 0.72, 0.86, 1.0, 0.34, -0.06) }));
        }

        /// <summary>
        /// Runs for 1.5 in two stages. An upright stage raises Up and ChestUp from 0.25, and a
        /// crouch then starts at 0.90 and reaches Crouch 0.14 and Pitch 9 at 1.05, the same time as
        /// the set mark.
        /// </summary>
        static ActClip CfTeachShow()
        {
            // HeadPitch moves to -0.08, then to 0.12 at 0.72 and -0.02 at 0.80, close to the look
            // mark at 0.70, before it holds 0.25 from 1.05 to 1.30. Blush is built with VzP
            // instead of VzT and holds 0.25 between 0.60 and 1.20. HhKZ gets the length 1.5 first,
            // and its 1.40 matches the time at which NY and FY reach 0.
            return VzOne("craft.teach.show", 1.5, VzEv(
                "show", 0.35, "look", 0.70, "set", 1.05), AX.Join(new[] { AX.Tr(
                VzT(A.Up, 0,0, 0.25,0.02, 0.70,0.02, 0.90,0, 1.5,0),
                VzT(A.ChestUp, 0,0, 0.25,0.08, 0.80,0.08, 1.0,0, 1.5,0),
                VzT(A.Crouch, 0,0, 0.90,0, 1.05,0.14, 1.30,0.14, 1.5,0),
                VzT(A.Pitch, 0,0, 0.90,0, 1.05,9, 1.30,9, 1.5,0),
                VzT(A.HeadPitch, 0,0, 0.30,-0.08, 0.55,-0.08, 0.72,0.12, 0.80,-0.02, 0.90,0.12, 1.05,0.25, 1.30,0.25, 1.5,0),
                VzT(A.EarPerk, 0,0, 0.25,0.50, 1.30,0.50, 1.5,0),
                VzT(A.TailWag, 0,0, 0.30,1.0, 1.30,1.0, 1.5,0),
                VzT(A.TailRate, 0,0, 0.30,3, 1.30,3, 1.5,0),
                VzT(A.Smile, 0,1, 0.30,1.20, 1.50,1.25),
                VzT(A.BrowUp, 0,0, 0.30,0.30, 0.90,0.30, 1.10,0.10, 1.5,0.10),
                VzT(A.Lids, 0,0, 0.30,0.10, 1.50,0.05),
                VzT(A.Shine, 0,0, 0.30,0.45, 1.50,0.35),
                VzT(A.Lower, 0,0, 0.30,0.25, 1.50,0.20),
                VzP(A.Blush, 0,0, 0.60,0.25, 1.20,0.25, 1.50,0),
                VzT(A.NY, 0,0, 0.25,0.30, 0.80,0.30, 1.0,0.05, 1.40,0, 1.5,0),
                VzT(A.FY, 0,0, 0.25,0.30, 0.80,0.30, 1.0,0.05, 1.40,0, 1.5,0)),
            HhKZ(1.5, 0.20, 1.25, 1.40, 1.0, 0.32, -0.05) }));
        }

        /// <summary>
        /// Keys a 1.4-long clip that holds Crouch 0.14 and Pitch 9 from 0.20 to 0.60 and releases
        /// them by 0.80. Ears, tail, BrowUp and Shine then all rise together between 0.78 and 0.95.
        /// </summary>
        static ActClip CfTeachNod()
        {
            // The nod after the 0.85 mark is the HeadPitch sequence -0.05, 0.12, -0.03 and 0.08 at
            // 0.78, 0.90, 1.02 and 1.14. Each swing is smaller than the one before, 0.17, then
            // 0.15, then 0.11, before the value returns to 0 at 1.4. No NY or FY track is keyed
            // here, but HhKZ is still given the clip length 1.4 first.
            return VzOne("craft.teach.nod", 1.4, VzEv(
                "set", 0.40, "nod", 0.85), AX.Join(new[] { AX.Tr(
                VzT(A.Crouch, 0,0, 0.20,0.14, 0.60,0.14, 0.80,0, 1.4,0),
                VzT(A.Pitch, 0,0, 0.20,9, 0.60,9, 0.80,0, 1.4,0),
                VzT(A.HeadPitch, 0,0, 0.20,0.22, 0.60,0.22, 0.78,-0.05, 0.90,0.12, 1.02,-0.03, 1.14,0.08, 1.4,0),
                VzT(A.HeadRoll, 0,0, 0.80,0, 0.95,0.12, 1.30,0.10, 1.4,0),
                VzT(A.EarPerk, 0,0, 0.78,0, 0.90,0.60, 1.30,0.50, 1.4,0),
                VzT(A.TailWag, 0,0, 0.80,0, 0.95,1.6, 1.30,1.4, 1.4,0),
                VzT(A.TailRate, 0,0, 0.80,0, 0.95,5, 1.30,5, 1.4,0),
                VzT(A.Smile, 0,1, 0.20,0.85, 0.60,0.85, 0.80,1.35, 1.40,1.3),
                VzT(A.Tongue, 0,0, 0.22,0.30, 0.50,0.30, 0.62,0),
                VzT(A.BrowKnit, 0,0, 0.20,0.18, 0.58,0.18, 0.70,0),
                VzT(A.BrowUp, 0,0, 0.78,0, 0.90,0.35, 1.40,0.25),
                VzT(A.Shine, 0,0, 0.80,0.20, 0.95,0.60, 1.40,0.50),
                VzP(A.Blush, 0,0, 0.85,0.30, 1.25,0.30, 1.40,0)),
            HhKZ(1.4, 0.14, 0.62, 0.76, 1.0, 0.30, -0.05) }));
        }

        /// <summary>
        /// Builds a 1.7-long clip held in a Crouch of 0.32 from 0.25 to 1.45, with NK and FK at 1.0
        /// over nearly the same span. Unlike most channels, NZ and FZ begin at 0.26 at time 0 and
        /// hold it until 1.62.
        /// </summary>
        static ActClip CfTinkerFiddle()
        {
            // The mark name fiddle appears twice, at 0.35 and at 0.80. NX and FX hold -0.1 with a
            // VzW call placed between their 0.35 and 1.25 keys, and the two VzW calls differ only
            // in that their last two arguments, -0.04 and -0.13, are swapped. LookY and LookK fall
            // to 0 at 1.30, the look mark, while TailWag and TailRate step up between 1.20 and
            // 1.35.
            return VzOne("craft.tinker.fiddle", 1.7, VzEv(
                "fiddle", 0.35, "fiddle", 0.80, "look", 1.30), AX.Join(new[] { AX.Tr(
                VzT(A.Crouch, 0,0, 0.25,0.32, 1.45,0.32, 1.70,0),
                VzT(A.Pitch, 0,0, 0.25,4, 1.45,4, 1.70,0),
                VzT(A.HeadPitch, 0,0, 0.25,0.30, 1.15,0.30, 1.30,0.05, 1.50,0.05, 1.70,0),
                VzT(A.HeadRoll, 0,0, 0.40,0, 0.60,0.08, 0.80,-0.06, 1.0,0.06, 1.15,0, 1.70,0),
                VzT(A.EarPerk, 0,0, 0.25,0.25, 1.50,0.25, 1.70,0),
                VzT(A.TailWag, 0,0, 0.25,0.5, 1.20,0.5, 1.35,1.2, 1.55,1.2, 1.70,0),
                VzT(A.TailRate, 0,0, 0.25,2, 1.20,2, 1.35,5, 1.55,5, 1.70,0),
                VzT(A.NK, 0,0, 0.20,1.0, 1.45,1.0, 1.62,0, 1.70,0),
                VzT(A.FK, 0,0, 0.20,1.0, 1.45,1.0, 1.62,0, 1.70,0),
                VzT(A.NZ, 0,0.26, 1.62,0.26, 1.70,0),
                VzT(A.FZ, 0,0.26, 1.62,0.26, 1.70,0),
                VzT(A.NX, 0,-0.1, 0.35,-0.1, VzW(0.40, 0.12, 7, -0.04, -0.13), 1.25,-0.1, 1.62,-0.1, 1.70,0),
                VzT(A.FX, 0,-0.1, 0.35,-0.1, VzW(0.40, 0.12, 7, -0.13, -0.04), 1.25,-0.1, 1.62,-0.1, 1.70,0),
                VzT(A.NY, 0,-0.08, 1.15,-0.08, 1.30,0.10, 1.50,0.10, 1.62,0, 1.70,0),
                VzT(A.FY, 0,-0.08, 1.15,-0.08, 1.30,0.10, 1.50,0.10, 1.62,0, 1.70,0),
                VzT(A.Smile, 0,1, 0.25,0.85, 1.20,0.85, 1.35,1.30, 1.70,1.25),
                VzT(A.Tongue, 0,0, 0.30,0.35, 1.10,0.35, 1.25,0),
                VzT(A.BrowKnit, 0,0, 0.25,0.25, 1.15,0.25, 1.30,0),
                VzT(A.Lids, 0,0, 0.25,-0.15, 1.15,-0.15, 1.30,0.10, 1.70,0.05),
                VzT(A.LookY, 0,0, 0.25,0.5, 1.15,0.5, 1.30,0),
                VzT(A.LookK, 0,0, 0.25,0.6, 1.15,0.6, 1.30,0),
                VzT(A.Shine, 0,0, 1.20,0.20, 1.35,0.60, 1.70,0.50)) }));
        }

        /// <summary>
        /// Keys a 1.6-long Crouch of 0.30 from 0.20 to 1.40. NK and FK stay at 1.0 until 1.40, and
        /// NZ and FZ hold 0.24 from time 0 until 1.55.
        /// </summary>
        static ActClip CfTinkerKnot()
        {
            // NX and FX share one zigzag of -0.08, 0.08, -0.06, 0.14 and -0.06 at 0.40, 0.60,
            // 0.75, 0.90 and 1.05, and its largest value falls on the pull mark at 0.90. In the
            // same window Lean dips to -0.06 at 0.92 and Puff reaches 0.30 at 0.88. Around the
            // done mark at 1.25, TailWag, EarPerk and Shine rise, peaking between 1.30 and 1.35.
            return VzOne("craft.tinker.knot", 1.6, VzEv(
                "tie", 0.40, "pull", 0.90, "done", 1.25), AX.Join(new[] { AX.Tr(
                VzT(A.Crouch, 0,0, 0.20,0.30, 1.40,0.30, 1.60,0),
                VzT(A.HeadPitch, 0,0, 0.20,0.25, 1.10,0.25, 1.25,0, 1.60,0),
                VzT(A.HeadTilt, 0,0, 0.40,0.12, 0.70,-0.10, 1.0,0.12, 1.20,0, 1.60,0),
                VzT(A.Lean, 0,0, 0.85,0, 0.92,-0.06, 1.0,0, 1.60,0),
                VzT(A.EarPerk, 0,0, 0.20,0.20, 1.20,0.20, 1.30,0.60, 1.50,0.50, 1.60,0),
                VzT(A.TailWag, 0,0, 1.20,0, 1.32,1.5, 1.50,1.3, 1.60,0),
                VzT(A.TailRate, 0,0, 1.20,0, 1.32,5, 1.50,5, 1.60,0),
                VzT(A.NK, 0,0, 0.20,1.0, 1.40,1.0, 1.55,0, 1.60,0),
                VzT(A.FK, 0,0, 0.20,1.0, 1.40,1.0, 1.55,0, 1.60,0),
                VzT(A.NZ, 0,0.24, 1.55,0.24, 1.60,0),
                VzT(A.FZ, 0,0.24, 1.55,0.24, 1.60,0),
                VzT(A.NX, 0,-0.08, 0.40,-0.08, 0.60,0.08, 0.75,-0.06, 0.90,0.14, 1.05,-0.06, 1.55,-0.06, 1.60,0),
                VzT(A.FX, 0,-0.08, 0.40,-0.08, 0.60,0.08, 0.75,-0.06, 0.90,0.14, 1.05,-0.06, 1.55,-0.06, 1.60,0),
                VzT(A.NY, 0,-0.05, 1.20,-0.05, 1.30,0.08, 1.55,0, 1.60,0),
                VzT(A.FY, 0,-0.05, 1.20,-0.05, 1.30,0.08, 1.55,0, 1.60,0),
                VzT(A.Puff, 0,0, 0.80,0, 0.88,0.30, 1.0,0),
                VzT(A.Smile, 0,1, 0.20,0.80, 1.15,0.80, 1.30,1.35, 1.60,1.30),
                VzT(A.BrowKnit, 0,0, 0.20,0.30, 1.10,0.30, 1.25,0),
                VzT(A.Tongue, 0,0, 0.30,0.45, 0.80,0.45, 0.90,0),
                VzT(A.Lids, 0,0, 0.20,-0.20, 1.15,-0.20, 1.30,0.15, 1.60,0.10),
                VzT(A.Shine, 0,0, 1.20,0.10, 1.35,0.60, 1.60,0.50)) }));
        }

        /// <summary>
        /// Builds a 1.7-long clip with a Crouch of 0.28. In it NZ and FZ start at 0.20 at time 0,
        /// rise to 0.30 by 0.30, fall back to 0.20 at 1.45 and reach 0 at 1.62.
        /// </summary>
        static ActClip CfTinkerTurn()
        {
            // After the turn mark at 0.70, HeadRoll swings through 0.18, -0.18 and 0.12 at 0.65,
            // 0.90 and 1.10. At the first two of those times NX and FX trade values: at 0.65 NX is
            // 0 and FX is -0.14, and at 0.90 NX is -0.14 and FX is 0. HeadPitch keys 0.15 at 1.30,
            // the nod mark.
            return VzOne("craft.tinker.turn", 1.7, VzEv(
                "lift", 0.30, "turn", 0.70, "nod", 1.30), AX.Join(new[] { AX.Tr(
                VzT(A.Crouch, 0,0, 0.20,0.28, 1.45,0.28, 1.70,0),
                VzT(A.HeadRoll, 0,0, 0.45,0, 0.65,0.18, 0.90,-0.18, 1.10,0.12, 1.25,0, 1.70,0),
                VzT(A.HeadPitch, 0,0, 0.30,0.06, 1.20,0.06, 1.30,0.15, 1.40,0, 1.70,0),
                VzT(A.EarPerk, 0,0, 0.30,0.45, 1.50,0.45, 1.70,0),
                VzT(A.TailWag, 0,0, 0.30,0.8, 1.50,0.8, 1.70,0),
                VzT(A.TailRate, 0,0, 0.30,3, 1.50,3, 1.70,0),
                VzT(A.NK, 0,0, 0.20,1.0, 1.45,1.0, 1.62,0, 1.70,0),
                VzT(A.FK, 0,0, 0.20,1.0, 1.45,1.0, 1.62,0, 1.70,0),
                VzT(A.NY, 0,0, 0.30,0.18, 1.20,0.18, 1.45,0, 1.70,0),
                VzT(A.FY, 0,0, 0.30,0.18, 1.20,0.18, 1.45,0, 1.70,0),
                VzT(A.NZ, 0,0.20, 0.30,0.30, 1.20,0.30, 1.45,0.20, 1.62,0, 1.70,0),
                VzT(A.FZ, 0,0.20, 0.30,0.30, 1.20,0.30, 1.45,0.20, 1.62,0, 1.70,0),
                VzT(A.NX, 0,-0.08, 0.50,-0.08, 0.65,0, 0.90,-0.14, 1.10,-0.04, 1.25,-0.08, 1.62,-0.08, 1.70,0),
                VzT(A.FX, 0,-0.08, 0.50,-0.08, 0.65,-0.14, 0.90,0, 1.10,-0.12, 1.25,-0.08, 1.62,-0.08, 1.70,0),
                VzT(A.Pupil, 0,0, 0.30,0.35, 1.70,0.30),
                VzT(A.BrowUp, 0,0, 0.30,0.35, 1.20,0.35, 1.40,0.20, 1.70,0.15),
                VzT(A.Round, 0,0, 0.40,0.15, 1.10,0.15, 1.25,0),
                VzT(A.Smile, 0,1, 0.30,1.05, 1.20,1.05, 1.35,1.30, 1.70,1.30),
                VzT(A.Shine, 0,0, 0.30,0.45, 1.70,0.50),
                VzT(A.LookY, 0,0, 0.30,-0.15, 1.20,-0.15, 1.30,0),
                VzT(A.LookK, 0,0, 0.30,0.4, 1.20,0.4, 1.35,0)) }));
        }

        /// <summary>
        /// Keys a 1.6-long clip in which HeadRoll swings through 0.20, -0.20 and 0.15 at 0.50, 0.75
        /// and 1.0. BrowAsym takes 0.25, -0.20 and 0.2 at the same times, so the two change sign
        /// together.
        /// </summary>
        static ActClip CfStudyTilt()
        {
            // Here the AX.Join array adds PlPaw instead of HhKZ after the AX.Tr group. PlPaw gets
            // true, the clip length 1.60, and then 0.60 and 0.95, which bracket the touch mark at
            // 0.75. EarL reaches 0.30 at 0.60 and is back to 0 at 0.75.
            return VzOne("craft.study.tilt", 1.6, VzEv(
                "look", 0.30, "touch", 0.75, "see", 1.20), AX.Join(new[] {
                AX.Tr(VzT(A.Lean, 0,0, 0.25,0.14, 1.30,0.14, 1.60,0),
                    VzT(A.Crouch, 0,0, 0.25,0.10, 1.30,0.10, 1.60,0),
                    VzT(A.HeadPitch, 0,0, 0.25,0.15, 1.30,0.15, 1.60,0),
                    VzT(A.HeadRoll, 0,0, 0.30,0, 0.50,0.20, 0.75,-0.20, 1.0,0.15, 1.20,0, 1.60,0),
                    VzT(A.EarPerk, 0,0, 0.25,0.60, 1.40,0.60, 1.60,0),
                    VzT(A.EarL, 0,0, 0.50,0, 0.60,0.30, 0.75,0, 1.60,0),
                    VzT(A.TailWag, 0,0, 0.30,0.60, 1.40,0.60, 1.60,0),
                    VzT(A.TailRate, 0,0, 0.30,2, 1.40,2, 1.60,0),
                    VzT(A.Pupil, 0,0, 0.25,0.40, 1.60,0.30),
                    VzT(A.BrowUp, 0,0, 0.25,0.40, 1.20,0.40, 1.40,0.15, 1.60,0.10),
                    VzT(A.BrowAsym, 0,0, 0.50,0.25, 0.75,-0.20, 1.0,0.2, 1.20,0),
                    VzT(A.Round, 0,0, 0.30,0.25, 0.90,0.25, 1.05,0),
                    VzT(A.Open, 0,0, 0.30,0.08, 0.90,0.08, 1.05,0),
                    VzT(A.Smile, 0,1, 0.30,1.0, 1.10,1.0, 1.30,1.30, 1.60,1.25),
                    VzT(A.Lids, 0,0, 0.25,0.25, 1.60,0.10),
                    VzT(A.Shine, 0,0, 0.25,0.40, 1.60,0.45)),
                PlPaw(true, 1.60, 0.60, 0.95, 1.0, 0.02, -0.12, 0.45) }));
        }

        /// <summary>
        /// Builds a 1.6-long clip with a Crouch of 0.30 and a Lean of 0.16, both held from 0.25 to
        /// 1.25. During the hold, HeadYaw swings to 0.30 at 0.55 and to -0.30 at 0.80 before
        /// returning to 0 at 1.0.
        /// </summary>
        static ActClip CfStudyPeer()
        {
            // TailWag, TailRate, Lower and Shine all start changing at 1.10, the see mark, and
            // reach their highest values at 1.25. Over 1.0 to 1.15, Round, Lids and HeadPitch ease
            // down from their held values.
            return VzOne("craft.study.peer", 1.6, VzEv(
                "peer", 0.40, "see", 1.10), AX.Join(new[] { AX.Tr(
                VzT(A.Crouch, 0,0, 0.25,0.30, 1.25,0.30, 1.60,0),
                VzT(A.Lean, 0,0, 0.25,0.16, 1.25,0.16, 1.60,0),
                VzT(A.HeadPitch, 0,0, 0.25,0.30, 1.0,0.30, 1.15,0.10, 1.60,0),
                VzT(A.HeadYaw, 0,0, 0.35,0, 0.55,0.30, 0.80,-0.30, 1.0,0, 1.60,0),
                VzT(A.EarPerk, 0,0, 0.25,0.50, 1.40,0.50, 1.60,0),
                VzT(A.TailWag, 0,0, 1.10,0, 1.25,1.2, 1.50,1.0, 1.60,0),
                VzT(A.TailRate, 0,0, 1.10,0, 1.25,4, 1.50,4, 1.60,0),
                VzT(A.Lids, 0,0, 0.25,0.35, 1.0,0.35, 1.15,0.10, 1.60,0.05),
                VzT(A.Pupil, 0,0, 0.25,0.45, 1.60,0.30),
                VzT(A.Round, 0,0, 0.35,0.20, 1.0,0.20, 1.10,0),
                VzT(A.BrowUp, 0,0, 0.25,0.45, 1.05,0.45, 1.20,0.25, 1.60,0.20),
                VzT(A.Smile, 0,1, 0.25,0.95, 1.05,0.95, 1.20,1.35, 1.60,1.30),
                VzT(A.Lower, 0,0, 1.10,0, 1.25,0.30, 1.60,0.25),
                VzT(A.Shine, 0,0, 1.10,0.30, 1.25,0.65, 1.60,0.50)) }));
        }

        /// <summary>
        /// Keys a 2.2-long clip with four marks: look twice, at 0.30 and 0.90, sniff at 1.40 and
        /// nod at 1.90. HeadYaw sits at 0.45 and LookX at 0.6 from 0.50 to 0.85, and they sit at
        /// -0.45 and -0.6 from 1.10 to 1.30. Both are back at 0 by 1.45.
        /// </summary>
        static ActClip CfSurveyLook()
        {
            // Each side turn has a matching ear pulse: EarL peaks at 0.55, just after the yaw
            // reaches 0.45, and EarR peaks at 1.15, just after it reaches -0.45. From 1.45 to
            // 1.65, Sy alternates between 0 and 0.02 every 0.05, following the sniff mark at 1.40.
            // BrowAsym and Skew rise from 1.75 and reach 0.30 and 0.25 at the nod mark, 1.90.
            return VzOne("craft.survey.look", 2.2, VzEv(
                "look", 0.30, "look", 0.90, "sniff", 1.40, "nod", 1.90), AX.Join(new[] {
                AX.Tr(VzT(A.ChestUp, 0,0, 0.25,0.10, 1.25,0.10, 1.40,0, 2.20,0),
                    VzT(A.HeadYaw, 0,0, 0.25,0, 0.50,0.45, 0.85,0.45, 1.10,-0.45, 1.30,-0.45, 1.45,0, 2.20,0),
                    VzT(A.HeadPitch, 0,0, 1.35,0, 1.45,0.22, 1.55,0.18, 1.62,0.24, 1.72,0.06, 1.90,0.12, 2.00,-0.02, 2.20,0),
                    VzT(A.Sy, 0,0, 1.45,0, 1.50,0.02, 1.55,0, 1.60,0.02, 1.65,0, 2.20,0),
                    VzT(A.EarPerk, 0,0, 0.25,0.55, 1.80,0.55, 2.20,0),
                    VzT(A.EarL, 0,0, 0.45,0, 0.55,0.35, 0.65,0, 2.20,0),
                    VzT(A.EarR, 0,0, 1.05,0, 1.15,0.35, 1.25,0, 2.20,0),
                    VzT(A.TailWag, 0,0, 0.30,0.7, 2.00,0.7, 2.20,0),
                    VzT(A.TailRate, 0,0, 0.30,2, 2.00,2, 2.20,0),
                    VzT(A.Pupil, 0,0, 0.25,0.30, 2.20,0.20),
                    VzT(A.BrowUp, 0,0, 0.25,0.25, 1.30,0.25, 1.50,0, 2.20,0.10),
                    VzT(A.Round, 0,0, 1.40,0.18, 1.70,0.18, 1.80,0),
                    VzT(A.BrowAsym, 0,0, 1.75,0, 1.90,0.30, 2.20,0.20),
                    VzT(A.Skew, 0,0, 1.75,0, 1.90,0.25, 2.20,0.20),
                    VzT(A.Smile, 0,1, 0.25,1.05, 1.70,1.05, 1.90,1.20, 2.20,1.20),
                    VzT(A.LookX, 0,0, 0.25,0, 0.50,0.6, 0.85,0.6, 1.10,-0.6, 1.30,-0.6, 1.45,0),
                    VzT(A.LookK, 0,0, 0.25,0.50, 1.35,0.50, 1.50,0)) }));
        }

        /// <summary>
        /// Builds a 2.3-long seated clip in which Crouch 0.36 and Pitch -3 hold from 0.30 to 1.95.
        /// Sy dips to -0.04 at 0.42, just after the sit mark at 0.40.
        /// </summary>
        static ActClip CfSurveySit()
        {
            // Of the paired N and F channels, only the N ones are keyed here. NK is 1 from 0.55 to
            // 1.25, and within that span NY steps between -0.22 and -0.32 every 0.10 from 0.80 to
            // 1.20, around the pat mark at 1.00. NY, NZ and NX all start away from 0 and return to
            // 0 only at 2.30.
            return VzOne("craft.survey.sit", 2.3, VzEv(
                "sit", 0.40, "pat", 1.00, "look", 1.50), AX.Join(new[] { AX.Tr(
                VzT(A.Crouch, 0,0, 0.30,0.36, 1.95,0.36, 2.30,0),
                VzT(A.Pitch, 0,0, 0.30,-3, 1.95,-3, 2.30,0),
                VzT(A.Sy, 0,0, 0.35,0, 0.42,-0.04, 0.52,0, 2.30,0),
                VzT(A.HeadPitch, 0,0, 0.30,0.18, 1.20,0.18, 1.40,-0.18, 1.90,-0.18, 2.30,0),
                VzT(A.HeadYaw, 0,0, 1.40,0, 1.60,0.30, 1.80,-0.30, 1.95,0, 2.30,0),
                VzT(A.EarPerk, 0,0, 0.30,0.35, 2.00,0.35, 2.30,0),
                VzT(A.TailWag, 0,0, 0.30,0.60, 2.00,0.60, 2.30,0),
                VzT(A.TailRate, 0,0, 0.30,1.5, 2.00,1.5, 2.30,0),
                VzT(A.NK, 0,0, 0.55,1, 1.25,1, 1.45,0, 2.30,0),
                VzT(A.NY, 0,-0.3, 0.80,-0.3, 0.90,-0.22, 1.00,-0.32, 1.10,-0.22, 1.20,-0.32, 1.45,-0.3, 2.30,0),
                VzT(A.NZ, 0,0.22, 1.45,0.22, 2.30,0),
                VzT(A.NX, 0,0.04, 1.45,0.04, 2.30,0),
                VzT(A.Smile, 0,1, 0.30,1.15, 2.30,1.20),
                VzT(A.Lids, 0,0, 0.30,-0.1, 1.30,-0.1, 1.50,0.15, 2.30,0.10),
                VzT(A.Shine, 0,0, 1.40,0.20, 1.60,0.50, 2.30,0.40),
                VzT(A.LookY, 0,0, 1.35,0, 1.50,-0.5, 1.90,-0.5, 2.10,0),
                VzT(A.LookK, 0,0, 1.35,0, 1.50,0.6, 1.90,0.6, 2.10,0),
                VzT(A.Cat, 0,0, 0.50,0.20, 1.30,0.20, 1.50,0)) }));
        }
    }
}
