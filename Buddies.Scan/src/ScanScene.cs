/*
 * Small data types shared by the scan phases: a class attribute that carries a key, a five-colour
 * scene palette, the sense readings a phase reacts to, the state of one sense machine, and the
 * pointer state.
 */
using System;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// Can be placed on classes only; its key is fixed when the attribute is constructed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScanPhaseAttribute : Attribute
    {
        public readonly string Key;
        public ScanPhaseAttribute(string key) { Key = key; }
    }
    public sealed class ScenePal
    {
        public string bg0; public string bg1; public string a1; public string a2; public string star;
        /// <summary>
        /// All five entries are colour strings stored as given: two grounds, two accents, then the
        /// star.
        /// </summary>
        public ScenePal(string bg0, string bg1, string a1, string a2, string star)
        {
            this.bg0 = bg0; this.bg1 = bg1; this.a1 = a1; this.a2 = a2; this.star = star;
        }
    }

    /// <summary>The live sense readings a phase reacts to.</summary>
    public sealed class SenseValues
    {
        public float mic, pitch, onset;
        public float ax, ay, az, shake;
        public float oriA, oriB, oriG;
        public float tiltX, tiltY, heading, flip;
        public float bright, motion, hue, sat;
        public int touchN;
        public float micLevel, camLevel, pbTilt, beta, pbShake;

        /// <summary>
        /// Copies every field to give an independent snapshot; a field added to the class must also
        /// be added here, or it will not be copied.
        /// </summary>
        public void CopyFrom(SenseValues o)
        {
            mic = o.mic; pitch = o.pitch; onset = o.onset;
            ax = o.ax; ay = o.ay; az = o.az; shake = o.shake;
            oriA = o.oriA; oriB = o.oriB; oriG = o.oriG;
            tiltX = o.tiltX; tiltY = o.tiltY; heading = o.heading; flip = o.flip;
            bright = o.bright; motion = o.motion; hue = o.hue; sat = o.sat;
            touchN = o.touchN;
            micLevel = o.micLevel; camLevel = o.camLevel; pbTilt = o.pbTilt; beta = o.beta; pbShake = o.pbShake;
        }
    }

    /// <summary>The state of one sense machine.</summary>
    public sealed class SenseStatus
    {
        public bool Granted, Ok, Seen, Dead;
        public string Why = "";
        /// <summary>
        /// Needs permission, a working machine and a machine not marked dead; Seen plays no part.
        /// </summary>
        public bool Live { get { return Granted && Ok && !Dead; } }
    }

    public sealed class PointerState
    {
        public bool down;
        public float x, y, dx, dy;
        public bool harmed;
    }
}
