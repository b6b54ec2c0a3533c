/*
 * Groups a target position with yaw, pitch, distance, field-of-view, roll and Omega values in one
 * struct.
 */
using UnityEngine;

namespace Buddies.Arena.Stage
{
    public struct Shot
    {
        public Vector3 Target;
        public float Yaw, Pitch, Dist, Fov, Roll, Omega;
        /// <summary>
        /// Roll stays zero here; Omega defaults to 5.
        /// </summary>
        public static Shot Of(Vector3 target, float yaw, float pitch, float dist, float fov, float omega = 5f)
        {
            return new Shot { Target = target, Yaw = yaw, Pitch = pitch, Dist = dist, Fov = fov, Omega = omega };
        }
    }
}
