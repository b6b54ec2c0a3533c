/*
 * Reads one act frame's Add channels and applies them in three ways: AddPose nudges a Pose's
 * scalar fields, Overlays writes head, ear, tail and arm effects onto a BuddyFigure, and Root
 * drives the act transform's position, rotation and scale. ArmMemo records which arm targets were
 * written, so BeginFrame runs ahead of Overlays to release those arms. ClearOverlays resets head,
 * ear and tail effects but leaves the arms alone.
 */
namespace Buddies.Body
{
    // the act puppet layer: per-part poses, overlays and root hop.
    // every impulse is mag × gain
    public static class ActHost
    {
        public static void BeginFrame(BuddyFigure fig, ref ArmMemo m)
        {
            // an arm written last frame drops its weight to zero so Arm will accept a fresh
            // target; an unwritten arm keeps its weight
            if (m.FirstArmSet) { fig.ArmK[0] = 0f; m.FirstArmSet = false; }
            if (m.SecondArmSet) { fig.ArmK[1] = 0f; m.SecondArmSet = false; }
        }

        public static void AddPose(Core.Traits.Pose P, Kit.ActFrame f, float gain)
        {
            float[] a = f.Add;
            float g = gain;
            if (a[31] != 0f) P.lean += a[31] * g;
            if (a[32] != 0f) P.headTilt += a[32] * g;
            if (a[33] != 0f) P.headDrop += a[33] * g;
            // the scaled term is clamped, not the sum, so a[34]=1 with gain 0.8 adds 0.62 crouch,
            // not 0.8
            if (a[34] != 0f) P.crouch += UnityEngine.Mathf.Clamp(a[34] * g, -0.10f, 0.62f);
            if (a[35] != 0f) P.squash += UnityEngine.Mathf.Clamp(a[35] * g, -0.20f, 0.30f);
            // ears clamp the total to 0..1, unlike the other fields
            if (a[36] != 0f) P.earDroop = UnityEngine.Mathf.Clamp01((float)P.earDroop + a[36] * g);
            if (a[37] != 0f) P.earPerk = UnityEngine.Mathf.Clamp01((float)P.earPerk + a[37] * g);
            // a floor of 0 means a negative impulse adds no arm raise
            if (a[38] != 0f) P.armRaise += UnityEngine.Mathf.Clamp(a[38] * g, 0f, 1.2f);
            if (a[39] != 0f) P.armTuck += UnityEngine.Mathf.Clamp(a[39] * g, 0f, 0.9f);
            if (a[40] != 0f) P.hop += UnityEngine.Mathf.Clamp(a[40] * g, 0f, 1.4f);
            if (a[41] != 0f) P.chestUp += UnityEngine.Mathf.Clamp(a[41] * g, -0.05f, 0.20f);
        }

        public static void Overlays(BuddyFigure fig, Kit.ActFrame f, float gain, int lead, double rH, double ht, ref ArmMemo m)
        {
            float[] a = f.Add;
            float g = gain;
            float hx = a[42] * g, hy = a[43] * g, hz = a[44] * g;
            fig.HeadFx = (hx != 0f || hy != 0f || hz != 0f) ? new UnityEngine.Vector3(hx, hy, hz) : UnityEngine.Vector3.zero;
            fig.EarFx[0] = a[64] * g; fig.EarFx[1] = a[65] * g;
            fig.TailWag = System.Math.Max(0f, a[62] * g);
            // the rate is taken raw; only the wag amplitude follows gain
            fig.TailRate = System.Math.Max(0f, a[63]);
            // lead picks which arm gets channels 52-56, the other gets 57-61; weight and height
            // are not scaled by gain
            bool s1 = Arm(fig, lead, a[52] * g, a[53] * g, a[54] * g, a[55], a[56], rH, ht);
            bool s2 = Arm(fig, 1 - lead, a[57] * g, a[58] * g, a[59] * g, a[60], a[61], rH, ht);
            // s1 belongs to arm lead, so the memo flag follows the arm index, not call order
            if (s1) { if (lead == 0) m.FirstArmSet = true; else m.SecondArmSet = true; }
            if (s2) { if (lead == 0) m.SecondArmSet = true; else m.FirstArmSet = true; }
        }

        static bool Arm(BuddyFigure fig, int i, float x, float y, float z, float k, float h, double rH, double ht)
        {
            float kk = UnityEngine.Mathf.Clamp01(k);
            if (kk <= 0.001f) return false;
            // a target held at equal or higher weight wins: ArmK 0.7 refuses a later k 0.5
            if (fig.ArmK[i] >= kk) return false;
            float sd = i == 0 ? -1f : 1f;
            UnityEngine.Vector3 rest = fig.HandRest[i];
            // the reach point sits ahead of the head, 0.40 rH out to the arm's side (arm 0 to -x),
            // 0.18 rH up, 0.92 rH forward
            UnityEngine.Vector3 reach = fig.HeadPos + new UnityEngine.Vector3(sd * (float)(rH * 0.40), (float)(rH * 0.18), (float)(rH * 0.92));
            UnityEngine.Vector3 raised = UnityEngine.Vector3.Lerp(rest, reach, UnityEngine.Mathf.Clamp01(h));
            // the offset scales by ht and y is negated, so a positive y lowers the hand
            fig.ArmTarget[i] = raised + new UnityEngine.Vector3(sd * x * (float)ht, -y * (float)ht, z * (float)ht);
            fig.ArmK[i] = kk;
            return true;
        }

        public static void ClearOverlays(BuddyFigure fig)
        {
            fig.HeadFx = UnityEngine.Vector3.zero;
            fig.EarFx[0] = 0f; fig.EarFx[1] = 0f;
            fig.TailWag = 0f; fig.TailRate = 0f;
        }

        // whole-body act root: hop, sit, roll, yaw, stretch, squash and dizzy wobble
        public static void Root(UnityEngine.Transform act, Kit.ActFrame f, float gain, float tall, float t)
        {
            if (act == null) return;
            float[] a = f.Add;
            float g = gain;
            // yaw is unscaled degrees, used whenever gain is positive
            float hop = a[45] * g, sit = a[46] * g, roll = a[47] * g, yaw = g > 0f ? a[48] : 0f;
            float stretch = a[49] * g, squash = a[50] * g, dizzy = a[51] * g;
            // the drop is floored at 0.30 of tall: hop -0.5 with tall 2 gives y -0.6
            UnityEngine.Vector3 p = new UnityEngine.Vector3(0f, System.Math.Max(-0.30f, hop) * tall, 0f);
            if (dizzy > 0f) p += new UnityEngine.Vector3(
                (float)(System.Math.Sin(t * 41.0) * 0.6 + System.Math.Sin(t * 67.0 + 1.1) * 0.4),
                (float)(System.Math.Sin(t * 53.0 + 0.4) * 0.5), 0f) * (dizzy * tall);
            act.localPosition = p;
            act.localRotation = (yaw != 0f || sit != 0f || roll != 0f)
                ? UnityEngine.Quaternion.AngleAxis(yaw, UnityEngine.Vector3.up) * UnityEngine.Quaternion.AngleAxis(-sit, UnityEngine.Vector3.right) * UnityEngine.Quaternion.AngleAxis(roll, UnityEngine.Vector3.forward)
                : UnityEngine.Quaternion.identity;
            // stretch scales x and z, squash scales y, each floored at 0.3
            act.localScale = (stretch != 0f || squash != 0f)
                ? new UnityEngine.Vector3(System.Math.Max(0.3f, 1f + stretch), System.Math.Max(0.3f, 1f + squash), System.Math.Max(0.3f, 1f + stretch))
                : UnityEngine.Vector3.one;
        }
    }
}
