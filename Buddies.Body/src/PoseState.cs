using System.Collections.Generic;

namespace Buddies.Core.Traits
{
    /// <summary>
    /// What the rig is posed from on one frame: where the creature stands (cx, floorY, its height
    /// Ht), which way it faces (face +1/-1, yaw), what it is doing (act, moving with its walk
    /// phase, asleep, alive), how far through its life it is (lifeF 0..1), the clock t and its
    /// mood's hue. <c>verbCh</c> adds the creature's own verb channels; <c>pose</c>, when set, is
    /// used as it is instead of being worked out from the rest.
    /// </summary>
    public sealed class PoseState
    {
        public double cx, floorY, Ht = 2.2;
        public double walkP, yaw, lifeF = 0.5, t, face = 1, moodHue;
        public int act;
        public bool moving, sleep, alive = true;
        public Dictionary<string, double> verbCh;
        public Pose pose;
    }
}
