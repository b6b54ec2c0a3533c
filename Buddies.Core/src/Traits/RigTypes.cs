/*
 * Holds the computed geometry of one character frame as public fields and flattens it into a
 * string-keyed record through ToDictionary. Scalars go out as doubles, and the pose nests as its
 * own record. Each limb array becomes a list of per-limb dictionaries in array order, so callers
 * must fill pose and every array before exporting.
 */
namespace Buddies.Core.Traits;

using System.Collections.Generic;

/// <summary>A leg of the rig.</summary>
public sealed class RigLeg { public double x, y0, y1, kx, ky; }
/// <summary>A foot of the rig.</summary>
public sealed class RigFoot { public double x, y, sgn, rot; }
/// <summary>An arm of the rig.</summary>
public sealed class RigArm { public double sx, sy, hx, hy, sgn, ex, ey; }
/// <summary>An ear of the rig.</summary>
public sealed class RigEar { public double x, y, r, sgn, rot, squash; }

/// <summary>
/// The character rig. <c>farIdx</c> is the only integer field and is written out as a double.
/// </summary>
public sealed class Rig
{
    public double grip, blink, gaitK;
    /// <summary>Far-side leg index.</summary>
    public int farIdx;
    public double bellyShift, fluff, strideL, awv, lgw, stanceHalf, pawHalf, pawH, awvB, cxb, headX;
    public RigLeg[] legs;
    public RigFoot[] feet;
    public RigArm[] arms;
    public RigEar[] ears;
    public double f, tilt, rH, bodyW, bodyH, headCy, bodyCy, hop;
    public double side, wsc, youth, elder;
    public Pose pose;
    public double Ht, faceShift, floorY, breath;

    /// <summary>The rig as a plain record.</summary>
    public Dictionary<string, object?> ToDictionary()
    {
        var d = new Dictionary<string, object?>();
        // farIdx is cast so that every scalar in the record is a double; a reader gets 1.0 rather
        // than 1 for index one.
        d["grip"] = grip; d["blink"] = blink; d["gaitK"] = gaitK; d["farIdx"] = (double)farIdx; d["bellyShift"] = bellyShift; d["fluff"] = fluff;
        d["strideL"] = strideL; d["awv"] = awv; d["lgw"] = lgw; d["stanceHalf"] = stanceHalf; d["pawHalf"] = pawHalf; d["pawH"] = pawH;
        d["awvB"] = awvB; d["cxb"] = cxb; d["headX"] = headX; d["tilt"] = tilt; d["rH"] = rH; d["bodyW"] = bodyW; d["bodyH"] = bodyH;
        d["headCy"] = headCy; d["bodyCy"] = bodyCy; d["hop"] = hop;
        // pose, legs, feet, arms and ears are dereferenced without checks, so a null in any of
        // them makes ToDictionary throw NullReferenceException.
        d["pose"] = pose.ToDictionary(); d["faceShift"] = faceShift;
        var legs = new List<object?>();
        // Each key repeats a field name of the limb class exactly. An empty array yields an empty
        // list under its key, not a missing key.
        foreach (var l in this.legs) legs.Add(new Dictionary<string, object?> { ["x"] = l.x, ["y0"] = l.y0, ["y1"] = l.y1, ["kx"] = l.kx, ["ky"] = l.ky });
        var feet = new List<object?>();
        foreach (var p in this.feet) feet.Add(new Dictionary<string, object?> { ["x"] = p.x, ["y"] = p.y, ["sgn"] = p.sgn, ["rot"] = p.rot });
        var arms = new List<object?>();
        foreach (var a in this.arms) arms.Add(new Dictionary<string, object?> { ["sx"] = a.sx, ["sy"] = a.sy, ["hx"] = a.hx, ["hy"] = a.hy, ["sgn"] = a.sgn, ["ex"] = a.ex, ["ey"] = a.ey });
        var ears = new List<object?>();
        foreach (var a in this.ears) ears.Add(new Dictionary<string, object?> { ["x"] = a.x, ["y"] = a.y, ["r"] = a.r, ["sgn"] = a.sgn, ["rot"] = a.rot, ["squash"] = a.squash });
        d["legs"] = legs; d["feet"] = feet; d["arms"] = arms; d["ears"] = ears;
        d["f"] = f; d["side"] = side; d["wsc"] = wsc; d["youth"] = youth; d["elder"] = elder; d["Ht"] = Ht; d["floorY"] = floorY; d["breath"] = breath;
        return d;
    }
}
