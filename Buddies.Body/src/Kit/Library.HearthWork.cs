/*
 * Ten parameterless methods in the partial Library class each return the ActClip that VzOne builds
 * from an id string, a length, a VzEv list of name and time markers, and an AX.Join of one AX.Tr
 * block of VzT or VzP entries. Nine of them also pass an HhK or HhKZ call to AX.Join. They share
 * no fields and need no call order, and because each is expression-bodied, every call runs VzOne
 * again. In each VzT call, the numbers after the first argument come in pairs whose first members
 * rise from 0 to at most the clip length, with ActEase values placed between pairs.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        /// <summary>
        /// The clip is 0.90 long, with set at 0.28 and two pat markers at 0.48 and 0.66. Most
        /// entries reach a held value by 0.20, keep it to about 0.78 and are back at 0 by 0.90.
        /// A.Crouch, for example, goes 0, then 0.14 at 0.20, stays 0.14 until 0.78, and returns to
        /// 0 at 0.90. Each pat repeats the same bumps: A.HeadPitch rises to 0.30 at 0.48 and again
        /// at 0.66, A.NY dips to -0.10 at those exact times, and A.FY and A.Sy make their dips 0.02
        /// later. A.Smile starts at 1 and ends at 1.10, not 0.
        /// </summary>
        static ActClip HhSetPat() => VzOne("hearth.setin.pat", 0.90,
            VzEv("set",0.28,"pat",0.48,"pat",0.66),
            AX.Join(
                AX.Tr(VzT(A.Crouch,0,0,0.20,0.14,0.78,0.14,0.90,0),
                      VzT(A.Pitch,0,0,0.20,9,0.78,9,0.90,0),
                      VzT(A.Lean,0,0,0.20,0.08,0.78,0.08,0.90,0),
                      VzT(A.HeadPitch,0,0,0.20,0.20,0.44,0.20,0.48,0.30,ActEase.OutQuad,
                         0.56,0.16,0.62,0.20,0.66,0.30,ActEase.OutQuad,
                         0.74,0.14,0.90,0),
                      VzT(A.Sy,0,0,0.46,0,0.50,-0.04,0.58,0,0.64,0,0.68,-0.04,
                         0.76,0,0.90,0),
                      VzT(A.EarPerk,0,0,0.20,0.35,0.78,0.35,0.90,0),
                      VzT(A.TailWag,0,0,0.25,0.90,0.78,0.90,0.90,0),
                      VzT(A.TailRate,0,0,0.25,4,0.78,4,0.90,0),
                      VzT(A.Smile,0,1,0.20,0.75,0.72,0.80,0.90,1.10),
                      VzT(A.BrowKnit,0,0,0.20,0.18,0.72,0.18,0.90,0),
                      VzT(A.Lower,0,0,0.20,0.20,0.72,0.20,0.90,0.10),
                      VzT(A.Tongue,0,0,0.22,0.30,0.70,0.30,0.86,0),
                      VzT(A.Lids,0,0,0.20,-0.12,0.72,-0.12,0.90,0),
                      VzT(A.Pupil,0,0,0.20,0.15,0.90,0.10),
                      VzT(A.NY,0,0,0.18,0.02,0.44,0.02,0.48,-0.10,0.54,0.02,0.62,0.02,
                         0.66,-0.10,0.72,0.02,0.84,0.02,0.90,0),
                      VzT(A.FY,0,0,0.18,0.02,0.46,0.02,0.50,-0.10,0.56,0.02,0.64,0.02,
                         0.68,-0.10,0.74,0.02,0.84,0.02,0.90,0)),
                HhKZ(0.90,0.16,0.76,0.86,1f,0.30,-0.05)));

        /// <summary>
        /// A.Roll and A.HeadYaw alternate sign at 0.38, 0.52 and 0.66, with Roll going -3, 3, -3
        /// and HeadYaw going 0.18, -0.18, 0.15. Both settle back to 0 at 0.80. A.NZ and A.FZ
        /// already sit at 0.30 at time 0 and follow the same pattern of 0.42, 0.24, 0.42, but FZ's
        /// points fall 0.04 later. A.NX and A.FX hold -0.06 from the start and only reach 0 at
        /// 0.95. The single A.Squash pulse of 0.05 at 0.60 falls between the two thread markers.
        /// Unlike the other two set-in clips, this one closes with HhK rather than HhKZ.
        /// </summary>
        static ActClip HhSetWeave() => VzOne("hearth.setin.weave", 0.95,
            VzEv("set",0.30,"thread",0.50,"thread",0.68),
            AX.Join(
                AX.Tr(VzT(A.Crouch,0,0,0.20,0.12,0.80,0.12,0.95,0),
                      VzT(A.Pitch,0,0,0.20,8,0.80,8,0.95,0),
                      VzT(A.Lean,0,0,0.20,0.10,0.80,0.10,0.95,0),
                      VzT(A.Roll,0,0,0.24,0,0.38,-3,0.52,3,0.66,-3,0.80,0,0.95,0),
                      VzT(A.HeadYaw,0,0,0.24,0,0.38,0.18,0.52,-0.18,0.66,0.15,0.80,0,0.95,0),
                      VzT(A.HeadPitch,0,0,0.20,0.18,0.80,0.18,0.95,0),
                      VzT(A.Squash,0,0,0.54,0,0.60,0.05,0.70,0,0.95,0),
                      VzT(A.EarPerk,0,0,0.20,0.30,0.80,0.30,0.95,0),
                      VzT(A.TailWag,0,0,0.25,0.60,0.80,0.60,0.95,0),
                      VzT(A.TailRate,0,0,0.25,3,0.80,3,0.95,0),
                      VzT(A.Smile,0,1,0.20,0.80,0.75,0.85,0.95,1.10),
                      VzT(A.Tongue,0,0,0.24,0.38,0.72,0.38,0.88,0),
                      VzT(A.BrowKnit,0,0,0.20,0.20,0.75,0.20,0.95,0),
                      VzT(A.Lower,0,0,0.20,0.20,0.75,0.20,0.95,0.10),
                      VzT(A.Lids,0,0,0.20,-0.10,0.75,-0.10,0.95,0),
                      VzT(A.NY,0,0,0.18,0.04,0.80,0.04,0.95,0),
                      VzT(A.FY,0,0,0.18,0.04,0.80,0.04,0.95,0),
                      VzT(A.NZ,0,0.30,0.30,0.30,0.40,0.42,0.52,0.24,0.64,0.42,
                         0.78,0.30,0.86,0.30,0.95,0),
                      VzT(A.FZ,0,0.30,0.30,0.30,0.44,0.42,0.56,0.24,0.68,0.42,
                         0.80,0.30,0.86,0.30,0.95,0),
                      VzT(A.NX,0,-0.06,0.86,-0.06,0.95,0),
                      VzT(A.FX,0,-0.06,0.86,-0.06,0.95,0)),
                HhK(0.95,0.16,0.80,0.88,1f)));

        /// <summary>
        /// The clip has only two markers, and several entries hold together around press at 0.52.
        /// A.Squash reaches 0.06 at 0.52 and keeps it until 0.66. A.NY and A.FY fall from 0.05 at
        /// 0.46 to -0.14 at 0.54 and stay there until 0.70. A.Puff holds 0.22 from 0.50 to 0.68.
        /// The tail entries stay at 0 until 0.50 and peak at 0.70, so the wag only follows the
        /// press. The held A.Pitch of 12 is the largest of the three set-in clips, which use 9, 8
        /// and 12.
        /// </summary>
        static ActClip HhSetPress() => VzOne("hearth.setin.press", 0.95,
            VzEv("set",0.30,"press",0.52),
            AX.Join(
                AX.Tr(VzT(A.Crouch,0,0,0.22,0.16,0.80,0.16,0.95,0),
                      VzT(A.Pitch,0,0,0.22,12,0.80,12,0.95,0),
                      VzT(A.Lean,0,0,0.22,0.10,0.80,0.10,0.95,0),
                      VzT(A.Squash,0,0,0.44,0,0.52,0.06,0.66,0.06,0.76,0,0.95,0),
                      VzT(A.HeadPitch,0,0,0.22,0.20,0.50,0.20,0.56,0.30,0.68,0.30,
                         0.84,0.12,0.95,0),
                      VzT(A.EarPerk,0,0,0.20,0.30,0.80,0.30,0.95,0),
                      VzT(A.TailWag,0,0,0.50,0,0.70,0.50,0.88,0,0.95,0),
                      VzT(A.TailRate,0,0,0.50,0,0.70,3,0.88,0,0.95,0),
                      VzT(A.Smile,0,1,0.22,0.65,0.70,0.70,0.95,1.10),
                      VzT(A.Puff,0,0,0.38,0,0.50,0.22,0.68,0.22,0.80,0),
                      VzT(A.Lower,0,0,0.22,0.25,0.72,0.25,0.95,0.10),
                      VzT(A.BrowKnit,0,0,0.22,0.22,0.72,0.22,0.95,0),
                      VzT(A.Lids,0,0,0.22,-0.15,0.72,-0.15,0.95,0),
                      VzT(A.NY,0,0,0.20,0.05,0.46,0.05,0.54,-0.14,0.70,-0.14,0.78,0.04,
                         0.86,0.04,0.95,0),
                      VzT(A.FY,0,0,0.20,0.05,0.46,0.05,0.54,-0.14,0.70,-0.14,0.78,0.04,
                         0.86,0.04,0.95,0)),
                HhKZ(0.95,0.16,0.80,0.88,1f,0.33,-0.04)));

        /// <summary>
        /// This is the only clip here whose AX.Join receives just the AX.Tr block, with no HhK or
        /// HhKZ call. Its motion is front-loaded. A.Up reaches 0.05 at 0.10 under ActEase.OutQuad
        /// and is back to 0 by 0.24 under InQuad. A.Pitch goes to -7 at 0.10, the opposite sign of
        /// the set-in pitches. A.NK and A.FK jump to 1 at 0.06, the slip marker time, hold until
        /// 0.50 and are 0 by 0.62. A.Blush is written with VzP instead of VzT. All six N and F
        /// position entries start from nonzero values at time 0 and end at 0.
        /// </summary>
        static ActClip HhFumbleSlip() => VzOne("hearth.fumble.slip", 0.80,
            VzEv("slip",0.06,"oops",0.34),
            AX.Join(
                AX.Tr(VzT(A.Up,0,0,0.10,0.05,ActEase.OutQuad,0.24,0,ActEase.InQuad,0.80,0),
                      VzT(A.Pitch,0,0,0.10,-7,0.30,-3,0.56,0,0.80,0),
                      VzT(A.Lean,0,0,0.10,-0.10,0.30,-0.04,0.56,0,0.80,0),
                      VzT(A.HeadTilt,0,0,0.28,0.30,0.62,0.30,0.80,0),
                      VzT(A.HeadRoll,0,0,0.28,0.18,0.62,0.18,0.80,0),
                      VzT(A.HeadPitch,0,0,0.12,-0.10,0.30,0.15,0.62,0.20,0.80,0),
                      VzT(A.EarPerk,0,0,0.10,0.8,0.30,0.20,0.80,0),
                      VzT(A.EarDroop,0,0,0.34,0.25,0.66,0.25,0.80,0),
                      VzT(A.TailWag,0,0,0.30,0.50,0.70,0.30,0.80,0),
                      VzT(A.TailRate,0,0,0.30,3,0.70,3,0.80,0),
                      VzT(A.Lids,0,0,0.08,0.55,ActEase.OutQuad,0.30,0.30,0.80,0.05),
                      VzT(A.BrowUp,0,0,0.08,0.60,0.30,0.35,0.80,0.10),
                      VzT(A.BrowAsym,0,0,0.30,0.50,0.70,0.35,0.80,0.20),
                      VzT(A.BrowIn,0,0,0.30,0.20,0.70,0.20,0.80,0),
                      VzT(A.Round,0,0,0.08,0.40,0.25,0.30,0.40,0.10,0.80,0),
                      VzT(A.Open,0,0,0.08,0.15,0.25,0.10,0.40,0.03,0.80,0),
                      VzT(A.Smile,0,1,0.08,0.50,0.30,0.45,0.56,0.75,0.80,0.90),
                      VzT(A.Skew,0,0,0.40,0.30,0.72,0.30,0.80,0),
                      VzT(A.Pupil,0,0,0.08,-0.25,0.30,0,0.80,0),
                      VzT(A.Sweat,0,0,0.20,0.35,0.62,0.35,0.80,0.15),
                      VzT(A.LookY,0,0,0.20,0.60,0.62,0.60,0.80,0),
                      VzT(A.LookK,0,0,0.20,0.70,0.62,0.70,0.80,0),
                      VzP(A.Blush,0,0,0.30,0.35,0.62,0.35,0.80,0),
                      VzT(A.NK,0,0,0.06,1,0.50,1,0.62,0,0.80,0),
                      VzT(A.FK,0,0,0.06,1,0.50,1,0.62,0,0.80,0),
                      VzT(A.NX,0,0.28,0.30,0.22,0.56,0.22,0.80,0),
                      VzT(A.FX,0,0.28,0.30,0.22,0.56,0.22,0.80,0),
                      VzT(A.NY,0,0.22,0.30,0.05,0.56,0.05,0.80,0),
                      VzT(A.FY,0,0.22,0.30,0.05,0.56,0.05,0.80,0),
                      VzT(A.NZ,0,0.15,0.56,0.15,0.80,0),
                      VzT(A.FZ,0,0.15,0.56,0.15,0.80,0))));

        /// <summary>
        /// The clip shares the slip marker at 0.06 with HhFumbleSlip, and HhK's second argument is
        /// also 0.06. A.Pitch goes to 14 at 0.12 and 18 at 0.30, the largest value in this file,
        /// then drops to 6 at 0.50. A.TailWag holds 1.6 and A.TailRate holds 8 from 0.15 to 0.50,
        /// the highest tail values of all ten clips. A.NY and A.FY dip to -0.34 at 0.40 while A.NZ
        /// and A.FZ rise from 0.10 to 0.36 at the same time. A.Skew runs to -0.30, opposite the
        /// +0.30 used in the slip clip.
        /// </summary>
        static ActClip HhFumbleCatch() => VzOne("hearth.fumble.catch", 0.85,
            VzEv("slip",0.06,"miss",0.36),
            AX.Join(
                AX.Tr(VzT(A.Pitch,0,0,0.12,14,0.30,18,0.50,6,0.85,0),
                      VzT(A.Crouch,0,0,0.14,0.30,0.34,0.32,0.60,0.10,0.85,0),
                      VzT(A.Lean,0,0,0.14,0.20,0.32,0.22,0.60,0.05,0.85,0),
                      VzT(A.HeadPitch,0,0,0.14,0.30,0.40,0.30,0.62,0.15,0.85,0),
                      VzT(A.HeadTilt,0,0,0.50,0,0.66,0.20,0.85,0),
                      VzT(A.EarPerk,0,0,0.10,0.7,0.40,0.40,0.85,0),
                      VzT(A.EarDroop,0,0,0.50,0,0.66,0.30,0.85,0),
                      VzT(A.TailWag,0,0,0.15,1.6,0.50,1.6,0.85,0),
                      VzT(A.TailRate,0,0,0.15,8,0.50,8,0.85,0),
                      VzT(A.Lids,0,0,0.08,0.45,0.40,0.30,0.85,0.05),
                      VzT(A.BrowUp,0,0,0.10,0.55,0.40,0.40,0.85,0.10),
                      VzT(A.BrowIn,0,0,0.40,0,0.62,0.28,0.85,0),
                      VzT(A.Round,0,0,0.10,0.30,0.36,0.25,0.50,0,0.85,0),
                      VzT(A.Open,0,0,0.10,0.14,0.36,0.10,0.50,0,0.85,0),
                      VzT(A.Smile,0,1,0.10,0.55,0.40,0.50,0.62,0.60,0.85,0.85),
                      VzT(A.Skew,0,0,0.50,-0.30,0.75,-0.30,0.85,0),
                      VzT(A.Sweat,0,0,0.30,0.30,0.70,0.30,0.85,0.10),
                      VzT(A.LookY,0,0,0.12,0.7,0.66,0.7,0.85,0),
                      VzT(A.LookK,0,0,0.12,0.75,0.66,0.75,0.85,0),
                      VzP(A.Blush,0,0,0.5,0.3,0.75,0.3,0.85,0),
                      VzT(A.NY,0,0,0.12,-0.30,0.40,-0.34,0.60,0,0.85,0),
                      VzT(A.FY,0,0,0.12,-0.30,0.40,-0.34,0.60,0,0.85,0),
                      VzT(A.NZ,0,0.10,0.40,0.36,0.62,0.10,0.85,0),
                      VzT(A.FZ,0,0.10,0.40,0.36,0.62,0.10,0.85,0),
                      VzT(A.NX,0,0,0.15,0.10,0.40,0.10,0.85,0),
                      VzT(A.FX,0,0,0.15,0.10,0.40,0.10,0.85,0)),
                HhK(0.85,0.06,0.40,0.66,1f)));

        /// <summary>
        /// A.Yaw ramps from 0 at 0.10 to 360 at 0.72 under ActEase.InOutQuad. The next pair, (0.76,
        /// 0), carries ActEase.Step, and the value then holds at 0 until 1.20. A.Closed has only
        /// the pair (0, 1). A.Lids starts at -0.1 and ends at -0.30, and A.Smile ends at 1.15, so
        /// neither returns to 0. A.Sy dips to -0.04 at 1.04, just after settle at 0.98, and
        /// overshoots to 0.01 at 1.12. HhK's third argument is also 0.98. A.NX and A.FX both swing
        /// between -0.05 and 0.16, but FX peaks 0.06 later, at 0.50 and 0.78 instead of 0.44 and
        /// 0.72.
        /// </summary>
        static ActClip HhBedCircle() => VzOne("hearth.makebed.circle", 1.2,
            VzEv("turn",0.20,"smooth",0.55,"settle",0.98),
            AX.Join(
                AX.Tr(VzT(A.Yaw,0,0,0.10,0,0.72,360,ActEase.InOutQuad,0.76,0,
                         ActEase.Step,1.20,0),
                      VzT(A.Crouch,0,0,0.12,0.10,0.80,0.10,1.00,0.24,1.20,0),
                      VzT(A.Pitch,0,0,0.12,8,0.80,8,1.00,3,1.20,0),
                      VzT(A.HeadPitch,0,0,0.12,0.22,0.80,0.22,1.20,0),
                      VzT(A.Sy,0,0,0.98,0,1.04,-0.04,1.12,0.01,1.20,0),
                      VzT(A.EarDroop,0,0,0.30,0.3,1.00,0.50,1.20,0),
                      VzT(A.TailWag,0,0,0.15,0.60,1.00,0.60,1.20,0),
                      VzT(A.TailRate,0,0,0.15,2,1.00,2,1.20,0),
                      VzT(A.Lids,0,-0.1,0.30,-0.25,0.80,-0.30,1.00,-0.60,1.20,-0.30),
                      VzT(A.Smile,0,1,0.30,1.05,1.20,1.15),
                      VzT(A.Closed,0,1),
                      VzT(A.Open,0,0,0.55,0.02,0.70,0.28,0.85,0.28,1.00,0,1.20,0),
                      VzT(A.Round,0,0,0.70,0.20,0.85,0.20,1.00,0,1.20,0),
                      VzT(A.NY,0,0,0.25,-0.28,0.95,-0.28,1.05,0,1.20,0),
                      VzT(A.FY,0,0,0.25,-0.28,0.95,-0.28,1.05,0,1.20,0),
                      VzT(A.NZ,0,0.26,0.95,0.26,1.10,0,1.20,0),
                      VzT(A.FZ,0,0.26,0.95,0.26,1.10,0,1.20,0),
                      VzT(A.NX,0,-0.05,0.30,-0.05,0.44,0.16,0.58,-0.05,0.72,0.16,
                         0.86,-0.05,1.00,-0.05,1.20,0),
                      VzT(A.FX,0,-0.05,0.30,-0.05,0.50,0.16,0.64,-0.05,0.78,0.16,
                         0.92,-0.05,1.00,-0.05,1.20,0)),
                HhK(1.20,0.22,0.98,1.10,1f)));

        /// <summary>
        /// There are four markers, the most of any clip here. A.NX and A.FX trade values at each
        /// step: at 0.30 NX is 0.16 and FX is -0.08, at 0.46 they swap, and the swap repeats
        /// through 0.78 before both return to 0 at 1.10. A.NY and A.FY carry identical numbers,
        /// dipping to -0.36 at 0.68 just after pat at 0.62. Around sigh at 1.05, A.Puff reaches
        /// 0.30 and A.Round 0.35 at 1.04, and A.Lids hits its lowest value, -0.90, at 1.02.
        /// A.Squash alternates 0.06, -0.01 and 0.04 between 0.96 and 1.08. A.Lids ends at -0.40 and
        /// A.Smile at 1.20.
        /// </summary>
        static ActClip HhBedFluff() => VzOne("hearth.makebed.fluff", 1.2,
            VzEv("smooth",0.30,"pat",0.62,"settle",0.92,"sigh",1.05),
            AX.Join(
                AX.Tr(VzT(A.Crouch,0,0,0.20,0.20,0.80,0.22,0.92,0.30,1.02,0.26,1.20,0),
                      VzT(A.Pitch,0,0,0.20,12,0.80,12,0.96,3,1.20,0),
                      VzT(A.Squash,0,0,0.90,0,0.96,0.06,1.02,-0.01,1.08,0.04,1.16,0,1.20,0),
                      VzT(A.HeadPitch,0,0,0.20,0.25,0.80,0.25,0.96,0.08,1.20,0),
                      VzT(A.HeadTilt,0,0,0.30,0,0.50,0.10,0.70,-0.10,0.90,0,1.20,0),
                      VzT(A.EarDroop,0,0,0.30,0.25,1.00,0.50,1.20,0),
                      VzT(A.TailWag,0,0,0.20,0.50,1.00,0.50,1.20,0),
                      VzT(A.TailRate,0,0,0.20,2,1.00,2,1.20,0),
                      VzT(A.Lids,0,-0.1,0.30,-0.30,0.90,-0.35,1.02,-0.90,1.20,-0.40),
                      VzT(A.Closed,0,1),
                      VzT(A.Smile,0,1,0.30,1.10,1.20,1.20),
                      VzT(A.Puff,0,0,0.96,0,1.04,0.30,1.12,0,1.20,0),
                      VzT(A.Round,0,0,1.04,0.35,1.14,0.10,1.20,0),
                      VzT(A.NY,0,0,0.20,-0.30,0.62,-0.30,0.68,-0.36,0.74,-0.30,0.96,-0.30,1.08,0,1.20,0),
                      VzT(A.FY,0,0,0.20,-0.30,0.62,-0.30,0.68,-0.36,0.74,-0.30,0.96,-0.30,1.08,0,1.20,0),
                      VzT(A.NZ,0,0.28,0.96,0.28,1.10,0,1.20,0),
                      VzT(A.FZ,0,0.28,0.96,0.28,1.10,0,1.20,0),
                      VzT(A.NX,0,0.02,0.30,0.16,0.46,-0.08,0.62,0.10,0.78,-0.08,0.96,-0.05,1.10,0,1.20,0),
                      VzT(A.FX,0,0.02,0.30,-0.08,0.46,0.16,0.62,-0.08,0.78,0.10,0.96,-0.05,1.10,0,1.20,0)),
                HhK(1.20,0.16,0.96,1.10,1f)));

        /// <summary>
        /// A.Crouch holds 0.34 and A.Pitch holds 14 from 0.20 to 0.72. These are the deepest values
        /// among the arrange variants: mid uses 0.05 and 5, and high has no crouch entry and a
        /// pitch of -4. Several entries reach 0 at 0.95 and then repeat the pair (1, 0) to hold
        /// until the end. A.NY sits at -0.36 from 0.30 to 0.50, lifts to -0.30 at the nudge time of
        /// 0.56 and returns to -0.36 at 0.62. A.FY makes the same moves 0.02 later. A.HeadPitch
        /// also peaks at 0.34 at 0.56. A.Shine appears only from 0.72 onward.
        /// </summary>
        static ActClip HhArrLow() => VzOne("hearth.arrange.low", 1,
            VzEv("lay",0.36,"nudge",0.56),
            AX.Join(
                AX.Tr(VzT(A.Crouch,0,0,0.20,0.34,0.72,0.34,0.95,0,1,0),
                      VzT(A.Pitch,0,0,0.20,14,0.72,14,0.95,0,1,0),
                      VzT(A.Lean,0,0,0.20,0.10,0.72,0.10,0.95,0,1,0),
                      VzT(A.HeadPitch,0,0,0.20,0.22,0.46,0.22,0.56,0.34,0.72,0.20,0.95,0,1,0),
                      VzT(A.HeadTilt,0,0,0.60,0,0.76,0.20,0.90,0.20,1,0),
                      VzT(A.EarPerk,0,0,0.20,0.30,0.72,0.30,1,0),
                      VzT(A.Smile,0,1,0.20,0.85,0.72,0.90,1,1.15),
                      VzT(A.BrowKnit,0,0,0.20,0.12,0.72,0.12,1,0),
                      VzT(A.Lower,0,0,0.20,0.12,0.72,0.12,1,0.05),
                      VzT(A.Tongue,0,0,0.22,0.20,0.66,0.20,0.80,0),
                      VzT(A.Lids,0,0,0.20,-0.08,0.72,-0.08,1,0),
                      VzT(A.Shine,0,0,0.72,0.40,1,0.35),
                      VzT(A.NY,0,0,0.14,-0.20,0.30,-0.36,0.50,-0.36,0.56,-0.30,
                         0.62,-0.36,0.70,-0.34,0.86,0,1,0),
                      VzT(A.FY,0,0,0.14,-0.20,0.30,-0.36,0.50,-0.36,0.58,-0.30,
                         0.64,-0.36,0.70,-0.34,0.86,0,1,0)),
                HhKZ(1,0.14,0.70,0.82,1f,0.30,-0.04)));

        /// <summary>
        /// A.Squash reaching 0.04 at 0.50 and A.NZ and A.FZ rising from 0.38 to 0.45 at 0.50 both
        /// bracket the set marker at 0.46. All three are back at their previous values by 0.58.
        /// A.NZ and A.FZ begin at 0.38 at time 0 and keep it until 0.84. A.NX and A.FX match except
        /// at 0.66, where NX is 0.02 and FX is -0.12. The tail entries stay at 0 until 0.60 and
        /// peak at 0.80 with A.TailWag at 1.00 and A.TailRate at 4. A.BrowKnit is already 0 from
        /// 0.72.
        /// </summary>
        static ActClip HhArrMid() => VzOne("hearth.arrange.mid", 1,
            VzEv("set",0.46,"nudge",0.60),
            AX.Join(
                AX.Tr(VzT(A.Lean,0,0,0.22,0.10,0.76,0.10,0.95,0,1,0),
                      VzT(A.Crouch,0,0,0.22,0.05,0.76,0.05,0.95,0,1,0),
                      VzT(A.Pitch,0,0,0.22,5,0.76,5,0.95,0,1,0),
                      VzT(A.Up,0,0,0.30,0.02,0.50,0.03,0.76,0.02,0.95,0,1,0),
                      VzT(A.Squash,0,0,0.46,0,0.50,0.04,0.58,0,1,0),
                      VzT(A.HeadPitch,0,0,0.22,0.10,0.50,0.08,0.62,0.12,0.80,0.06,
                         0.95,0,1,0),
                      VzT(A.HeadTilt,0,0,0.62,0,0.78,0.20,0.94,0.20,1,0),
                      VzT(A.EarPerk,0,0,0.20,0.30,0.80,0.30,1,0),
                      VzT(A.TailWag,0,0,0.60,0,0.80,1.00,0.95,0,1,0),
                      VzT(A.TailRate,0,0,0.60,0,0.80,4,0.95,0,1,0),
                      VzT(A.Smile,0,1,0.22,0.95,0.66,0.95,0.90,1.20,1,1.20),
                      VzT(A.BrowKnit,0,0,0.22,0.10,0.62,0.10,0.72,0),
                      VzT(A.BrowUp,0,0,0.62,0,0.80,0.25,1,0.20),
                      VzT(A.Shine,0,0,0.62,0,0.86,0.50,1,0.45),
                      VzT(A.Lids,0,0,0.22,-0.05,0.60,-0.05,0.80,0.15,1,0.10),
                      VzT(A.NY,0,0,0.14,0.14,0.80,0.14,0.96,0,1,0),
                      VzT(A.FY,0,0,0.14,0.14,0.80,0.14,0.96,0,1,0),
                      VzT(A.NZ,0,0.38,0.46,0.38,0.50,0.45,0.58,0.38,0.84,0.38,1,0),
                      VzT(A.FZ,0,0.38,0.46,0.38,0.50,0.45,0.58,0.38,0.84,0.38,1,0),
                      VzT(A.NX,0,-0.05,0.60,-0.05,0.66,0.02,0.72,-0.05,0.84,-0.05,1,0),
                      VzT(A.FX,0,-0.05,0.60,-0.05,0.66,-0.12,0.72,-0.05,0.84,-0.05,1,0)),
                HhK(1,0.14,0.72,0.84,1f)));

        /// <summary>
        /// Compared with the low variant, A.Pitch, A.HeadPitch and A.LookY use negative holds of
        /// -4, -0.30 and -0.5. Meanwhile A.Up, A.Sy and A.ChestUp hold 0.07, 0.05 and 0.12 from
        /// 0.25 to 0.72. A.NY and A.FY start at 0.20, hold 0.62 from 0.20 to 0.72, and fall to 0.10
        /// at 0.88. From hang at 0.52 to 0.76, A.NX and A.FX move in opposite directions: at 0.58
        /// NX is 0.05 and FX is -0.06, and at 0.64 the two swap. HhK's 0.76 and 0.88 match the end
        /// of that movement and the end of the A.NZ and A.FZ hold.
        /// </summary>
        static ActClip HhArrHigh() => VzOne("hearth.arrange.high", 1,
            VzEv("reach",0.30,"hang",0.52),
            AX.Join(
                AX.Tr(VzT(A.Up,0,0,0.25,0.07,0.72,0.07,0.90,0,1,0),
                      VzT(A.Sy,0,0,0.25,0.05,0.72,0.05,0.90,0,1,0),
                      VzT(A.ChestUp,0,0,0.25,0.12,0.72,0.12,0.90,0,1,0),
                      VzT(A.HeadPitch,0,0,0.25,-0.30,0.72,-0.30,0.90,0,1,0),
                      VzT(A.Pitch,0,0,0.25,-4,0.72,-4,0.90,0,1,0),
                      VzT(A.EarPerk,0,0,0.20,0.55,0.80,0.55,1,0),
                      VzT(A.TailWag,0,0,0.30,1.0,0.80,1.0,1,0),
                      VzT(A.TailRate,0,0,0.30,5,0.80,5,1,0),
                      VzT(A.Lids,0,0,0.25,0.25,0.72,0.25,1,0.05),
                      VzT(A.Round,0,0,0.25,0.20,0.50,0.20,0.66,0,1,0),
                      VzT(A.Open,0,0,0.25,0.05,0.50,0.05,0.66,0,1,0),
                      VzT(A.Smile,0,1,0.25,0.85,0.70,0.90,0.90,1.20,1,1.15),
                      VzT(A.BrowUp,0,0,0.25,0.35,0.72,0.35,1,0.15),
                      VzT(A.Shine,0,0,0.72,0.45,1,0.40),
                      VzT(A.LookY,0,0,0.25,-0.5,0.72,-0.5,0.95,0,1,0),
                      VzT(A.LookK,0,0,0.25,0.6,0.72,0.6,0.95,0,1,0),
                      VzT(A.NY,0,0.20,0.20,0.62,0.72,0.62,0.88,0.10,1,0),
                      VzT(A.FY,0,0.20,0.20,0.62,0.72,0.62,0.88,0.10,1,0),
                      VzT(A.NX,0,-0.03,0.52,-0.03,0.58,0.05,0.64,-0.06,0.70,0.02,0.76,
                         -0.03,0.88,-0.03,1,0),
                      VzT(A.FX,0,-0.03,0.52,-0.03,0.58,-0.06,0.64,0.05,0.70,-0.02,
                         0.76,-0.03,0.88,-0.03,1,0),
                      VzT(A.NZ,0,0.15,0.88,0.15,1,0),
                      VzT(A.FZ,0,0.15,0.88,0.15,1,0)),
                HhK(1,0.12,0.76,0.88,1f)));
    }
}
