// The form rig: plain data records filled by the painter and read by the projection.
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Evolution.View.EvoEngine;

namespace Buddies.Evolution.View.Form
{
    /// <summary>
    /// Spread defaults to 1.0; every other field starts at zero.
    /// </summary>
    public sealed class EvoLeg { public double x, y0, y1, kx, ky, z, phase; public int seg, pair, slot; public double spread = 1.0; }
    public sealed class EvoFoot { public double x, y, sgn, rot; }
    public sealed class EvoArm
    {
        /// <summary>
        /// Shoulder, paw and elbow are stored as separate x and y pairs; sgn is the side sign.
        /// </summary>
        public double sx, sy, hx, hy, sgn, ex, ey; // shoulder, paw, side sign, elbow
        public double z, phase; public int seg, pair, slot;
    }
    public sealed class EvoSeg {                  // a trunk segment's footprint
        public double x, y, z, w, h, pitch; public int cover;
    }
    /// <summary>
    /// EvoProjection.Wing compares kind with WingKind.Moth; fold shrinks the chord, and side and
    /// seg vary the glyph salts.
    /// </summary>
    public sealed class EvoWing
    {
        public int kind, seg, side;
        public double rx, ry, rz, dx, dy, dz, span, chord, fold, phase;
    }

    /// <summary>
    /// Holds both the frame fields shared with Core Rig and the form-specific parts: segments,
    /// wings, legs, arms, feet and ears.
    /// </summary>
    public sealed class EvoRig
    {
        public double grip, blink, gaitK;
        public int farIdx;
        public double bellyShift, fluff, strideL, awv;
        public double lgw, stanceHalf, pawHalf, pawH, awvB;
        public double cxb, headX, tilt;

        public double rH;
        public double bodyW, bodyH, headCy, bodyCy, hop;

        public Buddies.Core.Traits.Pose pose;
        public double faceShift;
        public EvoLeg[] legs;
        public EvoFoot[] feet;
        public EvoArm[] arms;
        public RigEar[] ears;
        public double f, side, wsc;
        public double youth, elder;

        public double Ht, floorY, breath;
        public EvoSeg[] segs;
        public EvoWing[] wings;
        public EvoPlan plan;
        public double capW, capH;
        public double tailX, tailY, tailZ;
        public double slither;
        /// <summary>
        /// The implicit conversion below copies only the frame fields, maps null to null, and
        /// builds a new Rig on each conversion.
        /// </summary>
        public bool legless;

        /// <summary>The body frame a summon rides on (a form's summon reads the rig as the buddy's).</summary>
        public static implicit operator Buddies.Core.Traits.Rig(EvoRig r) => r == null ? null : new Buddies.Core.Traits.Rig
        {
            Ht = r.Ht, rH = r.rH, bodyW = r.bodyW, bodyH = r.bodyH, floorY = r.floorY,
            cxb = r.cxb, bodyCy = r.bodyCy, headX = r.headX, headCy = r.headCy, pose = r.pose,
        };
    }
}
