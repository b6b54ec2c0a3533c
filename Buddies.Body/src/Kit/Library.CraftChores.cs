/*
 * Builds fourteen activity animations for the partial Library class as ActClip values made purely
 * from literal keyframe data. Seven are one-shot clips passed to VzOne with a string id, a length
 * in the same time units as the keys, an event list from VzEv and track groups combined through
 * AX.Join. The other seven pass an id, a period and a track array to VzLoop, then hand the result
 * to VzFade with two more numbers. Key lists are flat: alternating time and value, and sometimes
 * ActEase.InOutSine after a pair. The methods share no state of their own; the one outside value
 * several depend on is CF_SWING_T.
 */
using UnityEngine;
using Buddies.UI;

namespace Buddies.Body.Kit
{
    /// <summary>
    /// 动作库：劳作、坐姿、滑铲、荡秋千等动作片段，
    /// 由曲线构造器 VzT、事件构造器 VzEv 与包装 VzOne/VzLoop/VzFade 组装。
    /// </summary>
    public static partial class Library
    {
        // 调查嗅（低头嗅地两下 + 抬头张望）
        private static ActClip CfSurveySniff()
        {
            // Sniff clip lasting 2.2. VzEv takes alternating name and time, so "sniff" fires at
            // 0.4 and 0.8 and "look" at 1.5. The curves follow those times. HeadPitch dips from
            // 0.30 to 0.36 at 0.65 and 0.9, and Sy bumps to 0.02 at 0.55 and 0.9. HeadPitch then
            // swings to -0.15 by 1.45, and LookY reaches -0.50 at 1.55, just after "look". Moving
            // an event time without its matching keys puts cue and pose out of step. Crouch, Lean
            // and HeadPitch return to 0, while Lids, Smile, Shine and Pupil end on nonzero values.
            // Smile starts at 1, as in every one-shot here.
            return VzOne("craft.survey.sniff", 2.2, VzEv(new object[]{"sniff", 0.4, "sniff", 0.8, "look", 1.5}),
                AX.Join(new ActTrack[][]{AX.Tr(new ActTrack[]{VzT(A.Crouch, new object[]{0,0, 0.25,0.16, 1.2,0.16, 1.4,0, 2.2,0}),
                                VzT(A.Lean,    new object[]{0,0, 0.25,0.12, 1.2,0.12, 1.4,0, 2.2,0}),
                                VzT(A.HeadPitch, new object[]{0,0, 0.25,0.34, 0.55,0.30, 0.65,0.36, 0.8,0.30, 0.9,0.36, 1.2,0.30, 1.45,-0.15, 1.95,-0.15, 2.2,0}),
                                VzT(A.Sy, new object[]{0,0, 0.5,0, 0.55,0.02, 0.6,0, 0.85,0, 0.9,0.02, 0.95,0, 2.2,0}),
                                VzT(A.HeadYaw,  new object[]{0,0, 0.3,-0.15, 1.0,0.15, 1.2,0, 2.2,0}),
                                VzT(A.EarPerk, new object[]{0,0, 0.25,0.30, 1.30,0.30, 1.45,0.7, 2.0,0.6, 2.2,0}),
                                VzT(A.TailWag, new object[]{0,0, 0.3,0.80, 2.0,0.8, 2.2,0}),
                                VzT(A.TailRate, new object[]{0,0, 0.3,3, 2.0,3, 2.2,0}),
                                VzT(A.Round,   new object[]{0,0, 0.3,0.18, 1.2,0.18, 1.35,0}),
                                VzT(A.Lids,    new object[]{0,0, 0.25,-0.20, 1.2,-0.20, 1.45,0.25, 2.2,0.15}),
                                VzT(A.Smile,   new object[]{0,1, 0.3,1.0, 1.3,1.0, 1.5,1.25, 2.2,1.20}),
                                VzT(A.Shine,   new object[]{0,0, 1.4,0.20, 1.55,0.6, 2.2,0.45}),
                                VzT(A.Pupil,   new object[]{0,0, 1.4,0, 1.55,0.30, 2.2,0.25}),
                                VzT(A.LookY,   new object[]{0,0, 1.4,0, 1.55,-0.50, 1.95,-0.50, 2.15,0}),
                                VzT(A.LookK,   new object[]{0,0, 1.4,0, 1.55,0.60, 1.95,0.60, 2.15,0})})}));
        }
        // 浇水（倾壶：身体前倾 + 头/耳朝下盯水）
        private static ActClip CfWaterPour()
        {
            // Pour clip, length 1.0, with "pour" at 0.35 and "done" at 0.80. Lean, Crouch, Pitch
            // and HeadPitch rise by 0.2, hold until 0.8 and are back to 0 at 1.0. The hold spans
            // "pour", and the release starts at "done". The face resolves a little earlier: Tongue
            // and BrowKnit drop to 0 at 0.82, and Smile climbs from 0.95 to 1.30 by 0.85. NY and
            // FY share identical keys. Only this clip and CfWaterSprinkle pass a second group from
            // HhKZ to AX.Join after the AX.Tr group. Its first argument, 1.0, equals this clip's
            // length.
            return VzOne("craft.water.pour", 1.0, VzEv(new object[]{"pour", 0.35, "done", 0.80}),
                AX.Join(new ActTrack[][]{AX.Tr(new ActTrack[]{VzT(A.Lean, new object[]{0,0, 0.2,0.12, 0.8,0.12, 1,0}),
                                VzT(A.Crouch, new object[]{0,0, 0.2,0.12, 0.8,0.12, 1,0}),
                                VzT(A.Pitch, new object[]{0,0, 0.2,8, 0.8,8, 1,0}),
                                VzT(A.HeadPitch, new object[]{0,0, 0.2,0.30, 0.8,0.30, 1,0}),
                                VzT(A.EarPerk, new object[]{0,0, 0.2,0.30, 0.9,0.30, 1,0}),
                                VzT(A.TailWag, new object[]{0,0, 0.2,0.6, 0.9,0.6, 1,0}),
                                VzT(A.TailRate, new object[]{0,0, 0.2,2, 0.9,2, 1,0}),
                                VzT(A.Tongue,  new object[]{0,0, 0.25,0.25, 0.7,0.25, 0.82,0}),
                                VzT(A.BrowKnit, new object[]{0,0, 0.2,0.15, 0.7,0.15, 0.82,0}),
                                VzT(A.Smile,   new object[]{0,1, 0.2,0.95, 0.7,0.95, 0.85,1.30, 1,1.30}),
                                VzT(A.Lids,    new object[]{0,0, 0.2,-0.10, 0.7,-0.10, 0.85,0.10, 1,0.05}),
                                VzT(A.LookY,   new object[]{0,0, 0.2,0.50, 0.8,0.50, 0.95,0}),
                                VzT(A.LookK,   new object[]{0,0, 0.2,0.60, 0.8,0.60, 0.95,0}),
                                VzT(A.Shine,   new object[]{0,0, 0.75,0.20, 0.9,0.50, 1,0.45}),
                                VzT(A.NY, new object[]{0,0, 0.2,-0.05, 0.6,-0.12, 0.8,-0.05, 0.9,0, 1,0}),
                                VzT(A.FY, new object[]{0,0, 0.2,-0.05, 0.6,-0.12, 0.8,-0.05, 0.9,0, 1,0})})
                , HhKZ(1.0,0.15,0.8,0.9,1.0,0.34,-0.06)}));
        }
        // 浇水（洒水：侧身洒扫 + 收壶）
        private static ActClip CfWaterSprinkle()
        {
            // Sprinkle clip, length 1.0, with a single "sprinkle" event at 0.30. Roll holds 0
            // until 0.25. From 0.32 to 0.64 it alternates +3 and -3 every 0.08, giving five peaks,
            // and it is back at 0 by 0.72. Sy adds three 0.02 bounces at 0.34, 0.46 and 0.58 in
            // the same window. The shaking therefore starts just after the event and ends before
            // the body release at 0.8. HhKZ receives the same first five arguments as in
            // CfWaterPour; only the last two differ, 0.32 and -0.05 instead of 0.34 and -0.06.
            // Smile, Lower, Shine and Cat end away from their starting values.
            return VzOne("craft.water.sprinkle", 1.0, VzEv(new object[]{"sprinkle", 0.30}),
                AX.Join(new ActTrack[][]{AX.Tr(new ActTrack[]{VzT(A.Roll, new object[]{0,0, 0.25,0, 0.32,3, 0.40,-3, 0.48,3, 0.56,-3, 0.64,3, 0.72,0, 1,0}),
                                VzT(A.Lean, new object[]{0,0, 0.2,0.10, 0.8,0.10, 1,0}),
                                VzT(A.Crouch, new object[]{0,0, 0.2,0.08, 0.8,0.08, 1,0}),
                                VzT(A.HeadPitch, new object[]{0,0, 0.2,0.25, 0.8,0.25, 1,0}),
                                VzT(A.Sy, new object[]{0,0, 0.30,0, 0.34,0.02, 0.40,0, 0.46,0.02, 0.52,0, 0.58,0.02, 0.64,0, 1,0}),
                                VzT(A.EarPerk, new object[]{0,0, 0.2,0.45, 0.9,0.45, 1,0}),
                                VzT(A.TailWag, new object[]{0,0, 0.2,1.4, 0.9,1.4, 1,0}),
                                VzT(A.TailRate, new object[]{0,0, 0.2,5, 0.9,5, 1,0}),
                                VzT(A.Smile,   new object[]{0,1, 0.2,1.30, 1,1.30}),
                                VzT(A.Cat,     new object[]{0,0, 0.2,0.30, 0.9,0.30, 1,0.20}),
                                VzT(A.Lower,   new object[]{0,0, 0.2,0.25, 1,0.20}),
                                VzT(A.Shine,   new object[]{0,0, 0.2,0.50, 1,0.45}),
                                VzT(A.LookY,   new object[]{0,0, 0.2,0.45, 0.8,0.45, 0.95,0}),
                                VzT(A.LookK,   new object[]{0,0, 0.2,0.55, 0.8,0.55, 0.95,0})})
                , HhKZ(1.0,0.15,0.8,0.9,1.0,0.32,-0.05)}));
        }
        // 拔草（蹲身够根 + 两拽 + 噗根出）
        private static ActClip CfWeedTug()
        {
            // Weed tug, length 0.9, with "grab" at 0.22, "tug" at 0.42 and 0.58, and "pop" at
            // 0.66. Each tug is a Pitch dip from 12 to 4 at 0.44 and 0.56. At those same times
            // Lean goes from 0.14 to -0.04 and NZ/FZ from 0.32 to 0.20, so these four lists must
            // keep matching times. After the second tug, Pitch swings to -6 at 0.64, and Up makes
            // a 0.030 hop peaking at 0.68, just after "pop". TailWag and TailRate stay 0 until
            // 0.62. Puff and BrowKnit clear by 0.64–0.66, and Smile rises from 0.75 to 1.30. NY/FY
            // start at -0.35, not 0.
            return VzOne("craft.weed.tug", 0.9, VzEv(new object[]{"grab", 0.22, "tug", 0.42, "tug", 0.58, "pop", 0.66}),
                AX.Join(new ActTrack[][]{AX.Tr(new ActTrack[]{VzT(A.Crouch, new object[]{0,0, 0.15,0.30, 0.60,0.30, 0.72,0.10, 0.9,0}),
                                VzT(A.Pitch, new object[]{0,0, 0.15,12, 0.38,12, 0.44,4, 0.50,12, 0.56,4, 0.64,-6, 0.76,0, 0.9,0}),
                                VzT(A.Lean,  new object[]{0,0, 0.15,0.14, 0.38,0.14, 0.44,-0.04, 0.50,0.14, 0.56,-0.04, 0.64,-0.10, 0.78,0, 0.9,0}),
                                VzT(A.Up,    new object[]{0,0, 0.62,0, 0.68,0.030, 0.76,0, 0.9,0}),
                                VzT(A.HeadPitch, new object[]{0,0, 0.15,0.30, 0.60,0.30, 0.70,0, 0.9,0}),
                                VzT(A.EarPerk, new object[]{0,0, 0.15,0.30, 0.60,0.30, 0.68,0.80, 0.82,0.50, 0.9,0}),
                                VzT(A.TailWag, new object[]{0,0, 0.62,0, 0.70,1.6, 0.85,1.4, 0.9,0}),
                                VzT(A.TailRate, new object[]{0,0, 0.62,0, 0.70,6, 0.85,6, 0.9,0}),
                                VzT(A.NK, new object[]{0,0, 0.15,1, 0.62,1, 0.78,0, 0.9,0}),
                                VzT(A.FK, new object[]{0,0, 0.15,1, 0.62,1, 0.78,0, 0.9,0}),
                                VzT(A.NY,   new object[]{0,-0.35, 0.62,-0.35, 0.70,-0.05, 0.78,0, 0.9,0}),
                                VzT(A.FY,   new object[]{0,-0.35, 0.62,-0.35, 0.70,-0.05, 0.78,0, 0.9,0}),
                                VzT(A.NZ, new object[]{0,0.32, 0.38,0.32, 0.44,0.20, 0.50,0.32, 0.56,0.20, 0.62,0.12, 0.78,0, 0.9,0}),
                                VzT(A.FZ, new object[]{0,0.32, 0.38,0.32, 0.44,0.20, 0.50,0.32, 0.56,0.20, 0.62,0.12, 0.78,0, 0.9,0}),
                                VzT(A.NX, new object[]{0,-0.05, 0.78,-0.05, 0.9,0}),
                                VzT(A.FX, new object[]{0,-0.05, 0.78,-0.05, 0.9,0}),
                                VzT(A.Puff,  new object[]{0,0, 0.30,0, 0.38,0.25, 0.58,0.25, 0.64,0}),
                                VzT(A.BrowKnit, new object[]{0,0, 0.2,0.30, 0.6,0.30, 0.66,0}),
                                VzT(A.Smile, new object[]{0,1, 0.2,0.75, 0.6,0.75, 0.7,1.30, 0.9,1.30}),
                                VzT(A.Lids,  new object[]{0,0, 0.2,-0.25, 0.6,-0.25, 0.68,0.25, 0.9,0.15}),
                                VzT(A.Round, new object[]{0,0, 0.64,0.25, 0.72,0.25, 0.8,0}),
                                VzT(A.Open,  new object[]{0,0, 0.64,0.1, 0.72,0.1, 0.8,0})})}));
        }
        // 拔草（蹲身揪起 + 扭头一甩扔掉）
        private static ActClip CfWeedPluck()
        {
            // Pluck clip, 0.9 long, with "pluck" at 0.35 and "toss" at 0.6. Only NK, NX, NY and NZ
            // animate here; there are no FK, FX, FY or FZ tracks. Between 0.38 and 0.62, NY rises
            // from -0.32 to 0.5, NX goes to 0.3 and NZ to -0.1. HeadYaw reaches -0.25 at that same
            // 0.62 key, so the peak lands just after "toss". BrowKnit and Tongue are cleared by
            // 0.55 and 0.5, before that peak. TailWag and TailRate stay 0 until 0.55. Cat finishes
            // at 0.25 rather than returning to 0.
            return VzOne("craft.weed.pluck", 0.9, VzEv(new object[]{"pluck", 0.35, "toss", 0.6}),
                AX.Join(new ActTrack[][]{AX.Tr(new ActTrack[]{VzT(A.Crouch, new object[]{0,0, 0.15,0.22, 0.5,0.22, 0.65,0, 0.9,0}),
                                VzT(A.Pitch, new object[]{0,0, 0.15,10, 0.45,10, 0.6,-3, 0.8,0, 0.9,0}),
                                VzT(A.HeadPitch, new object[]{0,0, 0.15,0.28, 0.45,0.28, 0.6,-0.05, 0.9,0}),
                                VzT(A.HeadYaw, new object[]{0,0, 0.5,0, 0.62,-0.25, 0.76,0, 0.9,0}),
                                VzT(A.NK, new object[]{0,0, 0.15,1, 0.72,1, 0.84,0, 0.9,0}),
                                VzT(A.NY, new object[]{0,-0.32, 0.38,-0.32, 0.5,0.25, 0.62,0.5, 0.72,0.3, 0.84,0, 0.9,0}),
                                VzT(A.NZ, new object[]{0,0.3, 0.38,0.3, 0.5,0.2, 0.62,-0.1, 0.72,0, 0.9,0}),
                                VzT(A.NX, new object[]{0,0, 0.38,0, 0.5,0.12, 0.62,0.3, 0.72,0.2, 0.84,0, 0.9,0}),
                                VzT(A.EarPerk, new object[]{0,0, 0.15,0.3, 0.7,0.4, 0.9,0}),
                                VzT(A.TailWag, new object[]{0,0, 0.55,0, 0.66,1.4, 0.85,1, 0.9,0}),
                                VzT(A.TailRate, new object[]{0,0, 0.55,0, 0.66,5, 0.85,5, 0.9,0}),
                                VzT(A.Smile, new object[]{0,1, 0.15,0.9, 0.5,0.9, 0.62,1.3, 0.9,1.25}),
                                VzT(A.BrowKnit, new object[]{0,0, 0.15,0.2, 0.45,0.2, 0.55,0}),
                                VzT(A.Tongue, new object[]{0,0, 0.2,0.3, 0.42,0.3, 0.5,0}),
                                VzT(A.Lids, new object[]{0,0, 0.15,-0.15, 0.5,-0.15, 0.62,0.15, 0.9,0.1}),
                                VzT(A.Cat, new object[]{0,0, 0.62,0.3, 0.9,0.25})})}));
        }
        // 摇果树（上浮摇晃 + 收获笑）
        private static ActClip CfHarvestShake()
        {
            // Shake clip, length 1.1, with "shake" at 0.30 and "catch" at 0.80. Up and ChestUp
            // lift by 0.15 and drop back at 0.72. In that window, Roll alternates ±4 every 0.06
            // from 0.30 to 0.54 and settles at 0.60. From 0.60 the pose reverses: HeadPitch goes
            // from -0.20 to 0.25 by 0.75 and LookY from -0.40 to 0.5. Crouch rises to 0.12 by
            // 0.76, and NY/FY fall from 0.45 to -0.05 by 0.74. The first 0.6 is upward shaking,
            // and the rest leads down into "catch". Each N track has the same keys as its F
            // counterpart.
            return VzOne("craft.harvest.shake", 1.1, VzEv(new object[]{"shake", 0.30, "catch", 0.80}),
                AX.Join(new ActTrack[][]{AX.Tr(new ActTrack[]{VzT(A.Up, new object[]{0,0, 0.15,0.03, 0.60,0.03, 0.72,0, 1.1,0}),
                                VzT(A.ChestUp, new object[]{0,0, 0.15,0.08, 0.60,0.08, 0.72,0, 1.1,0}),
                                VzT(A.Roll, new object[]{0,0, 0.25,0, 0.30,4, 0.36,-4, 0.42,4, 0.48,-4, 0.54,4, 0.60,0, 1.1,0}),
                                VzT(A.HeadPitch, new object[]{0,0, 0.15,-0.20, 0.60,-0.20, 0.75,0.25, 1.0,0.25, 1.1,0}),
                                VzT(A.Crouch, new object[]{0,0, 0.62,0, 0.76,0.12, 1.0,0.12, 1.1,0}),
                                VzT(A.NK,   new object[]{0,0, 0.12,1, 0.98,1, 1.08,0, 1.1,0}),
                                VzT(A.FK,   new object[]{0,0, 0.12,1, 0.98,1, 1.08,0, 1.1,0}),
                                VzT(A.NY,   new object[]{0,0.45, 0.60,0.45, 0.74,-0.05, 0.98,-0.05, 1.08,0, 1.1,0}),
                                VzT(A.FY,   new object[]{0,0.45, 0.60,0.45, 0.74,-0.05, 0.98,-0.05, 1.08,0, 1.1,0}),
                                VzT(A.NZ,   new object[]{0,0.35, 0.60,0.35, 0.74,0.30, 0.98,0.30, 1.08,0, 1.1,0}),
                                VzT(A.FZ,   new object[]{0,0.35, 0.60,0.35, 0.74,0.30, 0.98,0.30, 1.08,0, 1.1,0}),
                                VzT(A.NX,   new object[]{0,0.04, 0.60,0.04, 0.74,-0.10, 0.98,-0.10, 1.08,0, 1.1,0}),
                                VzT(A.FX,   new object[]{0,0.04, 0.60,0.04, 0.74,-0.10, 0.98,-0.10, 1.08,0, 1.1,0}),
                                VzT(A.EarPerk, new object[]{0,0, 0.15,0.50, 1.0,0.50, 1.1,0}),
                                VzT(A.TailWag, new object[]{0,0, 0.7,0, 0.82,1.8, 1.0,1.5, 1.1,0}),
                                VzT(A.TailRate, new object[]{0,0, 0.7,0, 0.82,6, 1.0,6, 1.1,0}),
                                VzT(A.Smile,  new object[]{0,1, 0.15,1.10, 0.60,1.10, 0.8,1.40, 1.1,1.35}),
                                VzT(A.Lids,   new object[]{0,0, 0.15,0.15, 0.60,0.15, 0.8,0.25, 1.1,0.2}),
                                VzT(A.BrowUp, new object[]{0,0, 0.15,0.20, 0.8,0.35, 1.1,0.25}),
                                VzT(A.Shine,  new object[]{0,0, 0.7,0.20, 0.85,0.65, 1.1,0.55}),
                                VzT(A.LookY,  new object[]{0,0, 0.15,-0.40, 0.6,-0.40, 0.75,0.5, 1.0,0.5, 1.1,0}),
                                VzT(A.LookK,  new object[]{0,0, 0.15,0.50, 0.6,0.50, 0.75,0.6, 1.0,0.6, 1.1,0})})}));
        }
        // 接果（果落接住：蹲身稳住 + 伸爪捧住）
        private static ActClip CfHarvestCatch()
        {
            // Catch clip, 1.1 long. Its events are named "shake" at 0.25 and "catch" at 0.65: the
            // same names as CfHarvestShake, at earlier times. Around "shake", HeadYaw alternates
            // ±0.12 every 0.05 between 0.15 and 0.4. By 0.55, Crouch goes from 0.06 to 0.16,
            // HeadPitch from -0.10 to 0.28 and LookY from 0 to 0.5. FK switches from 0 to 1
            // between 0.45 and 0.55, while NK is already 1 from 0.1. Up peaks at 0.040 at 0.62,
            // just before "catch". FY, FZ and FX start at -0.08, 0.32 and -0.10, values NY, NZ and
            // NX reach only at 0.55.
            return VzOne("craft.harvest.catch", 1.1, VzEv(new object[]{"shake", 0.25, "catch", 0.65}),
                AX.Join(new ActTrack[][]{AX.Tr(new ActTrack[]{VzT(A.Crouch, new object[]{0,0, 0.1,0.06, 0.40,0.06, 0.55,0.16, 0.9,0.16, 1.1,0}),
                                VzT(A.Up, new object[]{0,0, 0.55,0, 0.62,0.040, 0.7,0, 1.1,0}),
                                VzT(A.HeadPitch, new object[]{0,0, 0.1,-0.10, 0.40,-0.10, 0.55,0.28, 0.95,0.28, 1.1,0}),
                                VzT(A.HeadYaw, new object[]{0,0, 0.15,0, 0.20,0.12, 0.25,-0.12, 0.30,0.12, 0.35,-0.12, 0.4,0, 1.1,0}),
                                VzT(A.NK, new object[]{0,0, 0.1,1, 0.95,1, 1.05,0, 1.1,0}),
                                VzT(A.NY, new object[]{0,0.40, 0.40,0.40, 0.55,-0.08, 0.95,-0.08, 1.05,0, 1.1,0}),
                                VzT(A.NZ, new object[]{0,0.30, 0.40,0.30, 0.55,0.32, 0.95,0.32, 1.05,0, 1.1,0}),
                                VzT(A.NX, new object[]{0,0, 0.40,0, 0.55,-0.10, 0.95,-0.10, 1.05,0, 1.1,0}),
                                VzT(A.FK, new object[]{0,0, 0.45,0, 0.55,1, 0.95,1, 1.05,0, 1.1,0}),
                                VzT(A.FY, new object[]{0,-0.08, 0.95,-0.08, 1.05,0, 1.1,0}),
                                VzT(A.FZ, new object[]{0,0.32, 0.95,0.32, 1.05,0, 1.1,0}),
                                VzT(A.FX, new object[]{0,-0.10, 0.95,-0.10, 1.05,0, 1.1,0}),
                                VzT(A.EarPerk, new object[]{0,0, 0.1,0.40, 0.62,0.80, 0.95,0.60, 1.1,0}),
                                VzT(A.TailWag, new object[]{0,0, 0.6,0, 0.7,2, 0.95,1.6, 1.1,0}),
                                VzT(A.TailRate, new object[]{0,0, 0.6,0, 0.7,7, 0.95,7, 1.1,0}),
                                VzT(A.Smile, new object[]{0,1, 0.1,1.05, 0.55,1.05, 0.66,1.45, 1.1,1.40}),
                                VzT(A.Round, new object[]{0,0, 0.55,0.25, 0.62,0.25, 0.7,0}),
                                VzT(A.Lids,  new object[]{0,0, 0.1,0.1, 0.60,0.30, 1.1,0.2}),
                                VzT(A.Shine, new object[]{0,0, 0.6,0.2, 0.72,0.70, 1.1,0.55}),
                                VzT(A.BrowUp, new object[]{0,0, 0.55,0, 0.64,0.40, 1.1,0.3}),
                                VzT(A.LookY, new object[]{0,0, 0.45,0, 0.55,0.5, 0.95,0.5, 1.05,0}),
                                VzT(A.LookK, new object[]{0,0, 0.45,0, 0.55,0.6, 0.95,0.6, 1.05,0})})}));
        }
        // 坐着聊天：仰头对谈 + 张嘴说话 + 歪头
        private static ActClip CfSitChat()
        {
            // Chat loop with period 3.0, where most tracks have a single key at time 0. The
            // talking sits in the first 1.3. Open alternates between about 0.10 and 0.02 every
            // 0.2, then rests at 0 until 3.0, while HeadPitch nods at 0.4 and 1.2. Later, HeadTilt
            // rises to 0.12 at 2.0 and holds until CF_SWING_T. NY lifts to 0.12 between 1.9 and
            // 2.3 and returns to -0.1 at CF_SWING_T. CF_SWING_T is also CfSwingKick's loop length,
            // so changing it retimes this clip too. Each multi-key track has the same value at 0
            // and 3.0.
            return VzFade(VzLoop("craft.sit.chat", 3.0, new ActTrack[]{VzT(A.Crouch, new object[]{0,0.34}), VzT(A.Pitch, new object[]{0,-2}), VzT(A.Sy, new object[]{0,0, 1.5,0.012, ActEase.InOutSine, 3.0,0, ActEase.InOutSine}), VzT(A.HeadPitch, new object[]{0,0, 0.4,0.08, 0.8,-0.02, 1.2,0.08, 1.6,0, 2.4,0, 3.0,0}), VzT(A.HeadTilt, new object[]{0,0, 1.6,0, 2.0,0.12, CF_SWING_T,0.12, 3.0,0}), VzT(A.EarPerk, new object[]{0,0.35}), VzT(A.TailWag, new object[]{0,0.8}), VzT(A.TailRate, new object[]{0,2}), VzT(A.NK, new object[]{0,0.6}), VzT(A.FK, new object[]{0,0.6}), VzT(A.NY, new object[]{0,-0.1, 1.6,-0.10, 1.9,0.12, 2.3,0.12, CF_SWING_T,-0.1, 3.0,-0.1}), VzT(A.FY, new object[]{0,-0.1}), VzT(A.NZ, new object[]{0,0.16}), VzT(A.FZ, new object[]{0,0.16}), VzT(A.NX, new object[]{0,-0.1}), VzT(A.FX, new object[]{0,-0.1}), VzT(A.Smile, new object[]{0,1.25}), VzT(A.Open, new object[]{0,0, 0.3,0.10, 0.5,0.02, 0.7,0.12, 0.9,0.02, 1.1,0.10, 1.3,0, 3.0,0}), VzT(A.Lids, new object[]{0,0.10}), VzT(A.Shine, new object[]{0,0.40}), VzT(A.Lower, new object[]{0,0.20}), VzT(A.Blush, new object[]{0,0.2})}), 0.35,0.4);
        }
        // 坐着倾听：歪头 + 点头
        private static ActClip CfSitListen()
        {
            // Listen loop with period 3.4. HeadTilt eases from 0.14 up to 0.2 at 1.7 and back by
            // 3.4, with InOutSine on both later keys. HeadPitch gives two 0.10 nods. The first
            // runs 1.0–1.4, peaking at 1.2; the second peaks at 2.4 and ends at CF_SWING_T, so its
            // length follows CfSwingKick's period. NH appears only in this clip. NK at 0.85 and FK
            // at 0.5 differ here, whereas they are equal in CfSitChat, CfSeatedRest and
            // CfSeatedSway. Crouch 0.34 is the same value those three sitting loops use.
            return VzFade(VzLoop("craft.sit.listen", 3.4, new ActTrack[]{VzT(A.Crouch, new object[]{0,0.34}), VzT(A.HeadTilt, new object[]{0,0.14, 1.7,0.2, ActEase.InOutSine, 3.4,0.14, ActEase.InOutSine}), VzT(A.HeadPitch, new object[]{0,0, 1.0,0, 1.2,0.10, 1.4,0, 2.2,0, 2.4,0.10, CF_SWING_T,0, 3.4,0}), VzT(A.NK, new object[]{0,0.85}), VzT(A.NH, new object[]{0,1}), VzT(A.NX, new object[]{0,0.02}), VzT(A.NY, new object[]{0,-0.04}), VzT(A.NZ, new object[]{0,-0.02}), VzT(A.FK, new object[]{0,0.5}), VzT(A.FY, new object[]{0,-0.1}), VzT(A.FZ, new object[]{0,0.14}), VzT(A.FX, new object[]{0,-0.1}), VzT(A.EarPerk, new object[]{0,0.45}), VzT(A.TailWag, new object[]{0,0.6}), VzT(A.TailRate, new object[]{0,1.5}), VzT(A.Smile, new object[]{0,1.2}), VzT(A.Pupil, new object[]{0,0.2}), VzT(A.Shine, new object[]{0,0.45}), VzT(A.Lids, new object[]{0,0.05}), VzT(A.BrowUp, new object[]{0,0.15}), VzT(A.Cat, new object[]{0,0.15})}), 0.35,0.4);
        }
        // 坐姿休息：侧坐 + 缓呼吸 + 垂耳半眯
        private static ActClip CfSeatedRest()
        {
            // Rest loop with period 3.6, the longest loop here. Sy rises from 0 to 0.015 at 1.8
            // and returns to 0 at 3.6, eased with InOutSine both ways, completing one rise and
            // fall per period. Every other track is a single key at time 0. The N and F tracks
            // match in pairs. EarDroop 0.15 is used in place of the EarPerk found in the chat and
            // listen loops. Lids -0.3 is well below the 0.10 and 0.05 those two loops use. VzFade
            // gets 0.4 and 0.45, the same pair as CfSeatedSway.
            return VzFade(VzLoop("craft.seated.rest", 3.6, new ActTrack[]{VzT(A.Crouch, new object[]{0,0.34}), VzT(A.Pitch, new object[]{0,-3}), VzT(A.Sy, new object[]{0,0, 1.8,0.015, ActEase.InOutSine, 3.6,0, ActEase.InOutSine}), VzT(A.HeadTilt, new object[]{0,0.06}), VzT(A.NK, new object[]{0,0.50}), VzT(A.FK, new object[]{0,0.50}), VzT(A.NY, new object[]{0,-0.12}), VzT(A.FY, new object[]{0,-0.12}), VzT(A.NZ, new object[]{0,0.12}), VzT(A.FZ, new object[]{0,0.12}), VzT(A.NX, new object[]{0,-0.06}), VzT(A.FX, new object[]{0,-0.06}), VzT(A.EarDroop, new object[]{0,0.15}), VzT(A.TailWag, new object[]{0,0.40}), VzT(A.TailRate, new object[]{0,1}), VzT(A.Smile, new object[]{0,1.2}), VzT(A.Lids, new object[]{0,-0.3}), VzT(A.Lower, new object[]{0,0.2}), VzT(A.Cat, new object[]{0,0.15}), VzT(A.Shine, new object[]{0,0.3})}), 0.4,0.45);
        }
        // 坐姿摇晃：坐姿侧坐 + 缓摇身体/歪头
        private static ActClip CfSeatedSway()
        {
            // Sway loop with period 3.2. Roll goes to 2.5 at 0.8, to -2.5 at 2.4 and back to 0 at
            // 3.2, one full side-to-side cycle. HeadRoll uses the same times with ±0.06 and the
            // same signs, so body and head roll in the same direction together. Both curves put
            // InOutSine after every key past time 0. Unlike CfSeatedRest, this clip has no NX or
            // FX tracks. The remaining tracks are single keys at time 0.
            return VzFade(VzLoop("craft.seated.sway", 3.2, new ActTrack[]{VzT(A.Crouch, new object[]{0,0.34}), VzT(A.Roll, new object[]{0,0, 0.8,2.5, ActEase.InOutSine, 2.4,-2.5, ActEase.InOutSine, 3.2,0, ActEase.InOutSine}), VzT(A.HeadRoll, new object[]{0,0, 0.8,0.06, ActEase.InOutSine, 2.4,-0.06, ActEase.InOutSine, 3.2,0, ActEase.InOutSine}), VzT(A.NK, new object[]{0,0.45}), VzT(A.FK, new object[]{0,0.45}), VzT(A.NY, new object[]{0,-0.12}), VzT(A.FY, new object[]{0,-0.12}), VzT(A.NZ, new object[]{0,0.10}), VzT(A.FZ, new object[]{0,0.10}), VzT(A.EarPerk, new object[]{0,0.20}), VzT(A.TailWag, new object[]{0,0.6}), VzT(A.TailRate, new object[]{0,1.4}), VzT(A.Smile, new object[]{0,1.15}), VzT(A.Round, new object[]{0,0.12}), VzT(A.Open, new object[]{0,0.04}), VzT(A.Lids, new object[]{0,-0.25}), VzT(A.Cat, new object[]{0,0.1}), VzT(A.Blush, new object[]{0,0.15})}), 0.4,0.45);
        }
        // 滑铲撑开（四肢宽展 + 左右摇）
        private static ActClip CfSlideWide()
        {
            // Wide slide loop with period 1.6. Pitch -14 is the largest Pitch magnitude in the
            // file, and Crouch 0.18 is below the sitting 0.34. Roll swings to +3 at 0.4 and -3 at
            // 1.2. At 0.8 the N and F tracks move opposite ways from a shared start. NX rises from
            // 0.50 to 0.55 while FX drops to 0.45, and NY rises from 0.25 to 0.32 while FY drops
            // to 0.18. Each returns to its start by 1.6, keeping the pairs mirrored. VzFade gets
            // 0.20 and 0.35, the same pair as CfSlideHold.
            return VzFade(VzLoop("craft.slide.wide", 1.6, new ActTrack[]{VzT(A.Pitch, new object[]{0,-14}), VzT(A.Crouch, new object[]{0,0.18}), VzT(A.ChestUp, new object[]{0,0.08}), VzT(A.Roll, new object[]{0,0, 0.4,3, ActEase.InOutSine, 1.2,-3, ActEase.InOutSine, 1.6,0, ActEase.InOutSine}), VzT(A.NK, new object[]{0,0.9}), VzT(A.FK, new object[]{0,0.9}), VzT(A.NX, new object[]{0,0.50, 0.8,0.55, ActEase.InOutSine, 1.6,0.50, ActEase.InOutSine}), VzT(A.FX, new object[]{0,0.50, 0.8,0.45, ActEase.InOutSine, 1.6,0.50, ActEase.InOutSine}), VzT(A.NY, new object[]{0,0.25, 0.8,0.32, ActEase.InOutSine, 1.6,0.25, ActEase.InOutSine}), VzT(A.FY, new object[]{0,0.25, 0.8,0.18, ActEase.InOutSine, 1.6,0.25, ActEase.InOutSine}), VzT(A.NZ, new object[]{0,0.08}), VzT(A.FZ, new object[]{0,0.08}), VzT(A.EarL, new object[]{0,0.55}), VzT(A.EarR, new object[]{0,0.55}), VzT(A.TailWag, new object[]{0,1.6}), VzT(A.TailRate, new object[]{0,7}), VzT(A.Smile, new object[]{0,1.45}), VzT(A.Open, new object[]{0,0.45}), VzT(A.Wide, new object[]{0,0.20}), VzT(A.Teeth, new object[]{0,0.30}), VzT(A.Lids, new object[]{0,0.35}), VzT(A.Shine, new object[]{0,0.85}), VzT(A.Pupil, new object[]{0,0.30}), VzT(A.BrowUp, new object[]{0,0.45})}), 0.20,0.35);
        }
        // 滑铲稳住（收腿轻颤 + 闭眼笑）
        private static ActClip CfSlideHold()
        {
            // Hold loop with period 1.4, in which every track is a single key at time 0. No key
            // list here changes over the period, and Tremble 0.004 is the only channel not set in
            // any other clip. Lids -1 is the lowest Lids value in the file, and Closed appears
            // only here. Crouch 0.26 and Pitch -6 lie between the wide slide's 0.18 and -14 and
            // the sitting loops' 0.34 and -2 or -3. The N and F tracks match in pairs, with NZ/FZ
            // at 0.34.
            return VzFade(VzLoop("craft.slide.hold", 1.4, new ActTrack[]{VzT(A.Crouch, new object[]{0,0.26}), VzT(A.Pitch, new object[]{0,-6}), VzT(A.Lean, new object[]{0,0.05}), VzT(A.Tremble, new object[]{0,0.004}), VzT(A.NK, new object[]{0,1}), VzT(A.FK, new object[]{0,1}), VzT(A.NY, new object[]{0,-0.15}), VzT(A.FY, new object[]{0,-0.15}), VzT(A.NZ, new object[]{0,0.34}), VzT(A.FZ, new object[]{0,0.34}), VzT(A.NX, new object[]{0,-0.04}), VzT(A.FX, new object[]{0,-0.04}), VzT(A.EarL, new object[]{0,0.7}), VzT(A.EarR, new object[]{0,0.7}), VzT(A.TailWag, new object[]{0,1.2}), VzT(A.TailRate, new object[]{0,6}), VzT(A.Smile, new object[]{0,1.5}), VzT(A.Open, new object[]{0,0.35}), VzT(A.Teeth, new object[]{0,0.4}), VzT(A.Lids, new object[]{0,-1}), VzT(A.Closed, new object[]{0,-1}), VzT(A.Lower, new object[]{0,0.3}), VzT(A.BrowUp, new object[]{0,0.35}), VzT(A.Blush, new object[]{0,0.3})}), 0.20,0.35);
        }
        // 荡秋千踢腿（前后摆 + 耳/嘴随摆动）
        private static ActClip CfSwingKick()
        {
            // Swing loop whose period is CF_SWING_T, so its length moves together with the
            // CF_SWING_T keys in CfSitChat and CfSitListen. Pitch goes to 4 at 0.65 and -6 at
            // 1.95, returning to 0 at CF_SWING_T. EarL, EarR and Open use those same three times,
            // dropping to 0.10 at 0.65 and rising at 1.95 (ears 0.50, Open 0.35). Teeth also peaks
            // at 1.95, and Smile at 1.3. The key lists place CF_SWING_T after 1.95 here and after
            // 2.4 but before 3.0 in the sitting clips. Keeping it between 2.4 and 3.0 therefore
            // keeps every list ascending.
            return VzFade(VzLoop("craft.swing.kick", CF_SWING_T, new ActTrack[]{VzT(A.Crouch, new object[]{0,0.30}), VzT(A.Pitch, new object[]{0,0, 0.65,4, ActEase.InOutSine, 1.95,-6, ActEase.InOutSine, CF_SWING_T,0, ActEase.InOutSine}), VzT(A.NK, new object[]{0,0.9}), VzT(A.FK, new object[]{0,0.9}), VzT(A.NY, new object[]{0,0.42}), VzT(A.FY, new object[]{0,0.42}), VzT(A.NZ, new object[]{0,0.04}), VzT(A.FZ, new object[]{0,0.04}), VzT(A.NX, new object[]{0,0.14}), VzT(A.FX, new object[]{0,0.14}), VzT(A.EarL, new object[]{0,0.30, 0.65,0.10, ActEase.InOutSine, 1.95,0.50, ActEase.InOutSine, CF_SWING_T,0.30, ActEase.InOutSine}), VzT(A.EarR, new object[]{0,0.30, 0.65,0.10, ActEase.InOutSine, 1.95,0.50, ActEase.InOutSine, CF_SWING_T,0.30, ActEase.InOutSine}), VzT(A.TailWag, new object[]{0,1.4}), VzT(A.TailRate, new object[]{0,5}), VzT(A.Smile, new object[]{0,1.45, 1.3,1.50, ActEase.InOutSine, CF_SWING_T,1.45, ActEase.InOutSine}), VzT(A.Open, new object[]{0,0.20, 0.65,0.10, ActEase.InOutSine, 1.95,0.35, ActEase.InOutSine, CF_SWING_T,0.20, ActEase.InOutSine}), VzT(A.Teeth, new object[]{0,0.25, 1.95,0.35, ActEase.InOutSine, CF_SWING_T,0.25, ActEase.InOutSine}), VzT(A.Lids, new object[]{0,0.25}), VzT(A.Shine, new object[]{0,0.75}), VzT(A.BrowUp, new object[]{0,0.30})}), 0.30,0.40);
        }
    }
}
