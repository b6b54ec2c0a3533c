/*
 * Holds the state of one effect shape: where it sits, how its radius, height and alpha change over
 * its life, its colours and follow target, and internal rendering handles and timers. Age divided
 * by Life gives the progress K. Kill turns the shape off and drops its callbacks, End starts a
 * timed ending once, and Hit stores world points as unit directions in a four-slot ring.
 */
using System;
using UnityEngine;

namespace Buddies.Arena.Fx
{
    public sealed class Fx2Shape
    {
        public Vector3 Pos;
        public Vector3 Up = Vector3.up;
        public float R0 = 1f, R1 = 1f, H0 = 1f, H1 = 1f;
        public float A0 = 1f, A1;
        public float Life;
        public float Age;
        public float Fade = .6f;
        public Grow GrowEase = Grow.OutCubic;

        public float GrowTime = -1f;
        public Color Col = Color.white, Col2 = Color.white, Col3 = Color.white;
        public float Width = .1f;

        public Transform Follow;
        public Vector3 FollowOffset;

        public float SizeK = 1f;

        public float Spin;
        public float Angle;
        public float Bright = 1f;

        public int Ramp = -1;

        public float Energy = 1f, Flick = 1f;

        public Action<Fx2Shape, float> OnTick;

        public bool Alive;
        /// <summary>
        /// Progress is clamped to 0..1 and is 0 when Life is not positive; for example, Age 0.5
        /// with Life 2 gives 0.25.
        /// </summary>
        public float K => Life > 0 ? Mathf.Clamp01(Age / Life) : 0;

        /// <summary>
        /// Clearing OnTick, Track and Follow stops the dead shape from keeping delegates or
        /// transforms alive.
        /// </summary>
        public void Kill()
        {
            Alive = false;
            if (Go != null) Go.SetActive(false);
            OnTick = null;
            Track = null;
            Follow = null;
        }

        public void Hit(Vector3 worldPoint)
        {
            if (!Alive || Hits == null) return;
            // Undoing the spin of Angle about Up makes the stored direction relative to the
            // unrotated shape around Pos.
            var pr = Quaternion.Inverse(Quaternion.AngleAxis(Angle, Up)) * (worldPoint - Pos);
            // A point at Pos has no direction, so up is used and Normalize never sees a zero
            // vector.
            if (pr.sqrMagnitude < 1e-10f) pr = Vector3.up;
            pr.Normalize();
            Hits[HitNext] = new Vector4(pr.x, pr.y, pr.z, 0f);
            // The & 3 mask wraps the index through 0..3, so Hits needs four slots and the fifth
            // hit overwrites the first.
            HitNext = (HitNext + 1) & 3;
        }

        public void End(float seconds = .35f)
        {
            // EndDur starts at -1, so only the first call on a living shape takes effect.
            if (!Alive || EndDur > 0) return;
            // The 0.02 floor means End(0) or a negative time still gives a short ending.
            EndDur = Mathf.Max(.02f, seconds);
            EndT = 0;
        }

        internal int Kind, Style, Depth, Count;
        public Vector3 A, B;
        public Func<Vector3> Track;
        public Vector3 Vel;
        internal int HitNext, TrailN;
        internal GameObject Go;
        internal Transform Tr;
        internal MeshFilter Mf;
        internal MeshRenderer Mr;
        internal Material M1, M2;
        internal Mesh Dyn;
        internal float Seed, Jag, Reseed, ReseedT;
        internal float FormTime;
        internal float EndT, EndDur = -1, GrowSec;
        internal float CoolSec;
        internal float SpinSpeed;
        internal Quaternion Rot = Quaternion.identity;
        internal float Fps;
        internal Flip Book;
        internal float TailSec;
        internal float TrailAcc;
        internal float TopFrac;
        internal float SweepDeg;
        internal bool Facing;
        internal bool Flat;
        internal bool Loop;
        internal bool Settled;
        internal bool Glows;
        internal bool Fresh;
        internal bool ZOn;
        internal Vector3 Normal, From;
        internal Vector3 SpinAxis;
        internal Vector4 SprUv;
        public Vector4 Knob0, Knob1, Knob2, Knob3;
        internal Vector4[] Hits;
        internal Vector3[] TrailPts;
        internal float[] TrailT;
    }
}
