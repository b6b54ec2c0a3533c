/*
 * Holds an orbiting camera as spherical coordinates around a target point and writes the resulting
 * pose and fixed lens values onto a Unity Camera. Static presets build instances from world data,
 * and Apply clamps angle and distance in place before placing the camera.
 */
using System;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Habitat.Stage
{
    // ------------------------- Orbit camera. fov 42, near .1, far 320.
    public sealed class ValeOrbit
    {
        public Vector3 Target = new Vector3(0, 1.5f, 10);
        public float Radius = 24f;
        public float Theta = 0.12f;
        public float Phi = 1.16f;

        public const float Fov = 42f;
        public const float NearClip = 0.1f;
        public const float FarClip = 320f;
        public const float PhiMin = 0.2f;
        /// <summary>
        /// Just under a quarter turn, so after Clamp the camera stays above the target's height.
        /// </summary>
        public const float PhiMax = 1.52f;
        public const float RadiusMin = 4f;
        public const float RadiusMax = 110f;

        public void Clamp()
        {
            Phi = Mathf.Clamp(Phi, PhiMin, PhiMax);
            Radius = Mathf.Clamp(Radius, RadiusMin, RadiusMax);
        }

        /// <summary>
        /// Phi is measured down from straight up, and Theta turns around the vertical axis, with
        /// Theta 0 on the negative Z side. With the defaults, Radius 24 and Phi 1.16, the camera
        /// sits about 9.6 units above the target (24 × cos 1.16).
        /// </summary>
        public Vector3 Position
        {
            get
            {
                var sp = Mathf.Sin(Phi);
                var cp = Mathf.Cos(Phi);
                var st = Mathf.Sin(Theta);
                var ct = Mathf.Cos(Theta);
                return Target + Radius * new Vector3(sp * st, cp, -sp * ct);
            }
        }

        public void Apply(Camera cam)
        {
            if (cam == null) return;
            // Clamp writes back to the fields, so out-of-range values set by callers stay
            // corrected after this call.
            Clamp();
            var pos = Position;
            cam.transform.position = pos;
            var f = Target - pos;
            cam.transform.rotation = f.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(f, Vector3.up) : Quaternion.identity;
            cam.fieldOfView = Fov;
            cam.nearClipPlane = NearClip;
            cam.farClipPlane = FarClip;
        }

        public static ValeOrbit Near(ValeWorld w)
        {
            if (w == null) w = new ValeWorld();
            var stay = w.Custom ? w.Cz : -6.0;
            return new ValeOrbit { Target = ValeStage.ToUnity(0, 1.5, stay), Radius = 13f, Phi = 1.04f, Theta = 0.5f };
        }

        public static ValeOrbit Projection(ValeWorld w)
        {
            if (w == null) w = new ValeWorld();
            var stay = w.Custom ? w.Cz + 4.0 : -18.0;
            // Custom worlds scale distance with width but never go closer than 26: W 50 gives 37,
            // and W 20 gives 26.
            var dist = w.Custom ? (float)Math.Max(26.0, w.W * 0.74) : 92f;
            return new ValeOrbit { Target = ValeStage.ToUnity(0, 3, stay), Radius = dist, Phi = 1.0f, Theta = 0.42f };
        }

        /// <summary>Re-centre the near orbit on the resident's position.</summary>
        public static ValeOrbit NearOn(Vector3 residentUnity)
        {
            // Height is fixed at 2.6, and the resident's own y is ignored.
            return new ValeOrbit { Target = new Vector3(residentUnity.x, 2.6f, residentUnity.z), Radius = 13f, Phi = 1.04f, Theta = 0.5f };
        }

        /// <summary>Preview pose centered on the front wall.</summary>
        public static ValeOrbit NearFront(ValeWorld w)
        {
            if (w == null) w = new ValeWorld();
            return new ValeOrbit { Target = ValeStage.ToUnity(0, 1.5, w.Cz), Radius = 30f, Theta = 0.12f, Phi = 1.12f };
        }

        public ValeOrbit Clone()
        {
            // Every field is a value type, so the shallow copy is fully independent of its source.
            return (ValeOrbit)MemberwiseClone();
        }
    }
}
