/*
 * Captures a live figure as print input. Capture saves and clears face, reach, arm-bend and mouth
 * state, and sets a fixed rest pose through RestPose. It then walks every enabled mesh renderer
 * under fig.Space, skipping lamps, particles, BasicAlpha-shaded renderers and transient face
 * pieces. The remaining renderers become parts whose transforms are in fig.Space's local frame and
 * whose roles are chosen by name. The heart and eye pieces are gathered separately, fur settings
 * come from the figure's traits, and the saved state is restored in a finally block even when the
 * capture throws.
 */
using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Body.Print;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.PeldeMex;
using UnityEngine;

namespace Buddies.Evolution.View.Form {
/// Evo's half of the printer seam: turns the live renderers of a figure into
/// a PrintInput. It builds no mesh; every transform is read off the live
/// renderers.
public static class EvoPrintCapture {

    /// The heart outline: two cubic curves on a 64 grid, centred on the origin.
    static readonly double[] HX, HY;
    /// <summary>
    /// Two cubics of 24 samples each give 48 points. The second starts where the first ends, at
    /// (32,22), and ends at the first's start, (32,54), and neither emits its t = 1 end, so no
    /// point repeats. Dividing by 64 and subtracting 0.5 centres the grid: (32,54) becomes (0,
    /// 0.34375).
    /// </summary>
    static EvoPrintCapture() {
        var X = new List<double>(); var Y = new List<double>();
        Cubic(X, Y, 32, 54, 6, 34, 10, 12, 32, 22);
        Cubic(X, Y, 32, 22, 54, 12, 58, 34, 32, 54);
        HX = X.ToArray(); HY = Y.ToArray();
    }
    static void Cubic(List<double> X, List<double> Y, double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3) {
        for (int s = 0; s < 24; s++) { double t = s / 24.0, u = 1 - t;
            X.Add((u*u*u*x0 + 3*u*u*t*x1 + 3*u*t*t*x2 + t*t*t*x3) / 64.0 - 0.5);
            Y.Add((u*u*u*y0 + 3*u*u*t*y1 + 3*u*t*t*y2 + t*t*t*y3) / 64.0 - 0.5); }
    }

    /// <summary>
    /// Keeps the top three rows of the 4x4 matrix in row order and drops the bottom row.
    /// </summary>
    static Aff AffOf(Matrix4x4 m) {
        return Aff.Of(new double[] {
            m.m00, m.m01, m.m02, m.m03, m.m10, m.m11, m.m12, m.m13, m.m20, m.m21, m.m22, m.m23 });
    }
    static bool IsUnitSphere(Vector3[] v) {
        // proven structurally - enough vertices, and every vertex sits on the
        // unit shell. Not by mesh name.
        if (v.Length < 50) return false;
        for (int i = 0; i < v.Length; i++) {
            // Squared lengths from 0.996 to 1.004 allow lengths of about 0.998 to 1.002.
            float m = v[i].sqrMagnitude;
            if (m < 0.996f || m > 1.004f) return false;
        }
        return true;
    }
    static bool Under(Transform t, string name, Transform stop) {
        // Checks t and its ancestors by name and stops before stop, so stop's own name never
        // matches.
        for (var p = t; p != null && p != stop; p = p.parent) if (p.name == name) return true;
        return false;
    }
    static float[] Flat(Vector3[] v) {
        var f = new float[v.Length * 3];
        for (int i = 0; i < v.Length; i++) { f[i*3] = v[i].x; f[i*3+1] = v[i].y; f[i*3+2] = v[i].z; }
        return f;
    }
    static bool Ends(string n, string s) { return n.EndsWith(s, StringComparison.Ordinal); }
    static bool Starts(string n, string s) { return n.StartsWith(s, StringComparison.Ordinal); }

    /// Upright, still rest pose with the eyes open, driven only by the seed.
    static void RestPose(EvoFigure fig) {
        // The pose is computed from this fixed state, rigged for the figure's traits and plan,
        // then applied with eyes open and gaze centred.
        var ps = new PoseState { cx = 0, floorY = 0, Ht = 2.2f, walkP = 0, moving = false,
            yaw = 0, lifeF = 0.4, act = 0, sleep = false, alive = true, t = 0, face = 1,
            moodHue = 190 };
        ps.pose = EvoRig2D.PoseOf(ps);
        var rg = EvoRig2D.RigOf(fig.T, fig.Plan, ps);
        var bs = new BuddyState { dt = 0, t = 0, eyeOpen = 1, arousal = 0.18, act = 0,
            moving = false, walkP = 0, gazeX = 0, gazeY = 0, gazeK = 0 };
        fig.Pose(rg, bs);
    }

    /// The figure as Evo has it now, in rest pose, as print input. Names of
    /// parts that fall through to the default role are added to `plain`.
    public static PrintInput Capture(EvoFigure fig, List<string> plain = null) {
        if (fig == null || fig.Space == null) throw new InvalidOperationException("no figure to print");
        // face state, reach, arm bends and mouth effect are cleared for the
        // capture and restored afterwards
        var face_Kit = fig.Face;
        float fReach = fig.ReachK, fArm0 = fig.ArmK[0], fArm1 = fig.ArmK[1],
              fMouthFx = fig.MouthFx;
        fig.Face = null; fig.ReachK = 0f; fig.ArmK[0] = 0f; fig.ArmK[1] = 0f;
        fig.MouthFx = 0;
        try {
        RestPose(fig);
        // The seed is the trait cache key, or empty when the figure has no traits or no key.
        var inp = new PrintInput { Seed = fig.T != null ? (fig.T.cacheKey ?? "") : "" };
        // parts are taken in the local space of fig.Space
        var inv = fig.Space.worldToLocalMatrix;
        var eyes = new Dictionary<string, PrintEye>();
        var bm = BuddyLook.Shader("BasicAlpha");
        // Inactive children are included, but a disabled renderer or one without a mesh is not.
        foreach (var mr in fig.Space.GetComponentsInChildren<MeshRenderer>(true)) {
            if (!mr.enabled) continue;
            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            if (Under(mr.transform, "evo-form-light", fig.Space)) continue;   // lamps, not parts
            if (Under(mr.transform, "buddy-motes", fig.Space)) continue;      // particles
            if (Starts(mr.gameObject.name, "dt")) continue;
            // Renderers drawn with the BasicAlpha shader are left out.
            if (mr.sharedMaterial != null && mr.sharedMaterial.shader == bm) continue;
            var nm = mr.gameObject.name;
            var pname = mr.transform.parent != null ? mr.transform.parent.name : "";
            var mesh = mf.sharedMesh;
            var verts = mesh.vertices;
            // The part transform maps mesh coordinates into fig.Space's local frame.
            var M = AffOf(inv * mr.transform.localToWorldMatrix);
            int dot = nm.LastIndexOf('.');
            bool traitParent = pname == "torso" || Starts(pname, "pbfur") || Starts(pname, "seg");
            // A hosted mesh is named after its parent plus a dot suffix, under a torso, pbfur*,
            // seg*, head or ear* parent. Only the '.0' copy is kept: under 'head', 'head.0'
            // becomes a part and 'head.1' is skipped.
            bool hostedMesh = dot > 0 && nm.Substring(0, dot) == pname
                && (traitParent || pname == "head" || Starts(pname, "ear"));
            if (hostedMesh && nm.Substring(dot + 1) != "0") continue;         // a prim's channel material
            if (nm == "shadow") continue;                                 // flat disc
            if (Starts(nm, "scar") || Starts(nm, "sweat")
                || nm == "tongue"
                || Ends(nm, ".tearDrop") || Ends(nm, ".tearStream")
                || Ends(nm, ".closed") || Ends(nm, ".lidLo") || Ends(nm, ".lid")
                || Ends(nm, ".well") || Ends(nm, ".iris2") || Ends(nm, ".hl2")
                || Ends(nm, ".hl")) continue;
            // The heart is kept only as a transform paired with the fixed outline and adds no
            // part.
            if (nm == "heart") {
                inp.Heart = new PrintHeart { M = M, PolyX = HX, PolyY = HY };
                continue;
            }
            // Eye pieces are grouped by the name before the first dot, so 'eyeL.iris' and
            // 'eyeL.pupil' share the key 'eyeL'. Iris and pupil are kept only as transforms. The
            // white also falls through and becomes a solid part with sink 1 through the 'eye' name
            // rule.
            if (Starts(nm, "eye") && (Ends(nm, ".iris") || Ends(nm, ".pupil") || Ends(nm, ".white"))) {
                string key = nm.Substring(0, nm.IndexOf('.'));
                PrintEye ey;
                if (!eyes.TryGetValue(key, out ey)) { ey = new PrintEye(); eyes[key] = ey; }
                if (Ends(nm, ".iris")) { ey.Iris = M; continue; }
                if (Ends(nm, ".pupil")) { ey.Pupil = M; continue; }
                ey.White = M;
            }
            var pp = new PrintPart {
                Name = nm, M = M, V = Flat(verts), Tri = mesh.triangles,
                UnitSphere = IsUnitSphere(verts) };
            // The order of tests settles overlaps: hosted meshes come first, 'belly' and 'pbBody'
            // come before the wider 'pb' rule, and any 'eye' name not caught above becomes solid.
            if (hostedMesh && traitParent) {                   // a trait prim's own channel
                pp.Role = PrintRole.Body; pp.Furred = true;
            } else if (hostedMesh && pname == "head") {
                pp.Role = PrintRole.Head; pp.Furred = true;
            } else if (hostedMesh) {
                pp.Role = PrintRole.Thin; pp.Sink = 1;
            }
            else if (nm == "belly" || Starts(nm, "pbBody")) pp.Role = PrintRole.Body;
            else if (Starts(nm, "pb") || Starts(nm, "foot")) pp.Role = PrintRole.Solid;
            else if (nm == "smile" || nm == "openMouth" || nm == "mouthLine" || nm == "mouthOpen") {
                pp.Role = PrintRole.Carve; pp.Sink = 1;
            }
            else if (Starts(nm, "cheek")) { pp.Role = PrintRole.Solid; pp.Sink = 1; }
            else if (Starts(nm, "brow")) { pp.Role = PrintRole.Thin; pp.Sink = 1; }
            else if (Starts(nm, "eye")) { pp.Role = PrintRole.Solid; pp.Sink = 1; }
            else if (Starts(nm, "fang") || Starts(nm, "tooth") || Starts(nm, "teeth")) {
                pp.Role = PrintRole.Post; pp.Sink = 1;
            }
            else if (Starts(nm, "horn") || Starts(nm, "crest") || Starts(nm, "antStalk")) {
                pp.Role = PrintRole.Thin; pp.Sink = 1;
            }
            else if (Starts(nm, "antTip")) pp.Role = PrintRole.Solid;
            else if (Starts(nm, "wing")) { pp.Role = PrintRole.Thin; pp.Sink = 2; }
            else if (Starts(nm, "tail")) { pp.Role = PrintRole.Solid; pp.Sink = 2; }
            else if (Starts(nm, "arm") || Starts(nm, "leg") || Starts(nm, "hand")) pp.Role = PrintRole.Solid;
            else {
                pp.Role = PrintRole.Solid;
                if (plain != null) plain.Add(nm);
            }
            inp.Parts.Add(pp);
        }
        foreach (var ey in eyes.Values) {
            // only eyes with white, iris and pupil all present
            if (ey.White != null && ey.Iris != null && ey.Pupil != null) inp.Eyes.Add(ey);
        }
        var k = fig.B;
        var b = fig.Space.Find("root/bodyG/torso");
        var H = inv.MultiplyPoint3x4(fig.HeadG.position);
        // The body centre is the torso's position when the torso exists and the body is not marked
        // printable, and BodyG's position otherwise.
        var Bd = inv.MultiplyPoint3x4(b != null && !fig.PrintableBody ? b.position : fig.BodyG.position);
        // The face direction is the head's local back axis and the up direction is its up axis,
        // both carried into fig.Space's frame and normalized.
        var fDir = inv.MultiplyVector(fig.HeadG.TransformDirection(Vector3.back)).normalized;
        var uDir = inv.MultiplyVector(fig.HeadG.TransformDirection(Vector3.up)).normalized;
        // The fur seed is an FNV-1a hash of 'print:' plus the input seed, so the same seed always
        // gives the same fur seed.
        inp.Fur = new PrintFur { fur = k.fur, dens = k.furDens, spike = k.furSpike, droop = k.furDroop,
            mane = k.mane, seed = Fnv.Fnv1a("print:" + inp.Seed),
            HeadC = new V3(H.x, H.y, H.z), BodyC = new V3(Bd.x, Bd.y, Bd.z),
            FaceDir = new V3(fDir.x, fDir.y, fDir.z), HeadUp = new V3(uDir.x, uDir.y, uDir.z) };
        return inp;
        } finally { fig.Face = face_Kit;
            fig.ReachK = fReach; fig.ArmK[0] = fArm0; fig.ArmK[1] = fArm1;
            fig.MouthFx = fMouthFx; }
    }
}
}
