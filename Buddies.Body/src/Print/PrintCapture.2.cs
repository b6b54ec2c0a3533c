using System;
using System.Collections.Generic;
using Buddies.Core.Traits;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Body.Print
{
    // reads a BUILT BuddyStage - the same meshes, the same placement matrices,
    // the same material floats the screen showed - and freezes the lot into a
    // PrintInput.
    public static class PrintCapture
    {
        // ---- heart outline: two cubic curves, 48 points -----------------------
        static readonly double[] HX, HY;

        static PrintCapture()
        {
            var x = new List<double>();
            var y = new List<double>();
            // The two curves meet at (32,54) and (32,22), so together they close the outline;
            // their order sets which way the polygon winds.
            Cubic(x, y, 32, 54, 6, 34, 10, 12, 32, 22);
            Cubic(x, y, 32, 22, 54, 12, 58, 34, 32, 54);
            HX = x.ToArray();
            HY = y.ToArray();
        }

        // 24 points of a cubic Bezier on a 64-unit grid, centred on zero
        static void Cubic(List<double> X, List<double> Y,
            double x0, double y0, double x1, double y1,
            double x2, double y2, double x3, double y3)
        {
            // t stops short of 1, so each curve leaves out its end point; that point is the start
            // of the other curve, and the closed outline has 48 points with no duplicate.
            for (int i = 0; i < 24; i++)
            {
                double t = i / 24.0, u = 1 - t;
                // Each control value lies on a 0..64 grid; dividing by 64 and subtracting 0.5 maps
                // it to -0.5..0.5, so 32 becomes 0 and 54 becomes about 0.34.
                X.Add((u * u * u * x0 + 3 * u * u * t * x1 + 3 * u * t * t * x2 + t * t * t * x3) / 64 - 0.5);
                Y.Add((u * u * u * y0 + 3 * u * u * t * y1 + 3 * u * t * t * y2 + t * t * t * y3) / 64 - 0.5);
            }
        }

        public static PrintInput Capture(
            PartsKit kit, BuddyTune tune, BuddyAnim anim, BuddyFx fx,
            BuddyFigure.PreviewTypes preview, string seed,
            List<string> plain = null, BuddyLife life = null)
        {
            // The host is made inactive before the stage builds under it, so the creature never
            // shows or runs on screen; the finally block always disposes the stage and destroys
            // the host, even when capture throws.
            var host = new GameObject("print-source");
            host.SetActive(false);
            var st = new BuddyStage(kit, host.transform)
            {
                Tune = tune, Anim = anim, Fx = fx, Preview = preview,
                Pose = "idle", Night = false, IdleLife = false, LifeMotion = false,
                Actors = false, Acting = false, MotesPreview = false,
            };
            try
            {
                st.Build(new List<string> { seed }, life != null ? new BuddyLife[] { life } : null);
                var fig = st.Creatures[0].Fig;
                var inp = new PrintInput { Seed = seed };

                // Every matrix and point below is taken into the figure's Space frame, so parts,
                // fur centres and directions all share one frame.
                var space = fig.Space.worldToLocalMatrix;

                // every renderer that is actually drawn, with the exact vertex
                // stream the screen got. eye pieces are gathered per side here.
                var eyes = new Dictionary<string, PrintEye>();
                foreach (var r in fig.Space.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!r.enabled) continue;
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    string nm = r.gameObject.name,
                           parent = r.transform.parent != null ? r.transform.parent.name : "";
                    var mesh = mf.sharedMesh;
                    var src = mesh.vertices;
                    var m = AffOf(space * r.transform.localToWorldMatrix);

                    // a coat belt is named after its owner (torso, head, ear);
                    // only the .0 belt is kept
                    int dot = nm.LastIndexOf('.');
                    bool coatBelt = dot > 0 && nm.Substring(0, dot) == parent
                        && (parent == "torso" || parent == "head" || Starts(parent, "ear"));
                    // Only the belt suffixed .0 carries on, so each coat belt becomes exactly one
                    // part; a name like "torso.2" under "torso" is skipped.
                    if (coatBelt && nm.Substring(dot + 1) != "0") continue;

                    // motes are not printed
                    if (Under(r.transform, "buddy-motes", fig.Space)) continue;

                    // shadow, highlights, lids, closed eyes, wells, tears,
                    // sweat and tongue are not printed either
                    if (nm == "shadow" || Ends(nm, ".hl") || Ends(nm, ".hl2")
                        || Ends(nm, ".lid") || Ends(nm, ".lidLo")
                        || Ends(nm, ".closed") || Ends(nm, ".well")
                        || Ends(nm, ".tearStream") || Ends(nm, ".tearDrop")
                        || Starts(nm, "sweat") || nm == "tongue") continue;

                    // the heart goes out as its outline polygon
                    if (nm == "heart")
                    {
                        inp.Heart = new PrintHeart { M = m, PolyX = HX, PolyY = HY };
                        continue;
                    }

                    // eye pieces are keyed by the last letter of the eye's name
                    if (Starts(nm, "eye") || Starts(nm, "dtEye"))
                    {
                        bool det = Starts(nm, "dtEye");
                        int di = nm.IndexOf('.');
                        // For a dtEye name the two leading letters are cut away before the side
                        // letter is taken; a name with no dot is used whole.
                        string sideName = di > 0 ? nm.Substring(det ? 2 : 0, di - (det ? 2 : 0)) : nm;
                        // The side key is only the last character, so two eyes whose names end in
                        // the same letter share one PrintEye and overwrite each other's pieces.
                        sideName = sideName.Substring(sideName.Length - 1);
                        PrintEye e;
                        if (!eyes.TryGetValue(sideName, out e))
                            eyes[sideName] = e = new PrintEye();
                        // the extra pieces of a detailed eye only mark it as detailed
                        if (det && (Ends(nm, ".limbal") || Ends(nm, ".fibres") || Ends(nm, ".collar")))
                        {
                            e.Detail = true;
                            continue;
                        }
                        if (Ends(nm, ".iris2")) { e.Iris2 = m; continue; }
                        if (Ends(nm, ".iris")) { e.Iris = m; continue; }
                        if (Ends(nm, ".pupil")) { e.Pupil = m; continue; }
                        // A .white piece, and any eye piece not matched above, also goes on to
                        // become a part below.
                        if (Ends(nm, ".white")) e.White = m;
                    }

                    // foot pads are one mesh of several unit spheres; each is
                    // split off as its own part
                    if (Starts(nm, "dtPads"))
                    {
                        var cells = SplitSpheres(src);
                        if (cells != null)
                        {
                            for (int ci = 0; ci < cells.Count; ci++)
                                inp.Parts.Add(new PrintPart {
                                    Name = nm + "." + ci, Role = PrintRole.Pad,
                                    M = Compose(m, cells[ci]),
                                    V = UnitFlat(), Tri = UnitTris(), UnitSphere = true });
                            continue;
                        }
                        // a mesh that does not split goes the general way
                    }

                    var p = new PrintPart
                    {
                        Name = nm, M = m, V = Flat(src), Tri = mesh.triangles,
                        UnitSphere = IsUnitSphere(src),
                    };
                    if (coatBelt)
                    {
                        // fur settings from the belt's own material
                        var mat = r.sharedMaterial;
                        // Mass codes the belt's owner: 1 torso, 2 head, 3 ear.
                        p.Mass = parent == "torso" ? 1 : parent == "head" ? 2 : 3;
                        p.FurLen = Mf(mat, "_Len", 0);
                        p.FurDroop = Mf(mat, "_Droop", 0);
                        // Fallbacks are used when the material is missing or lacks the property.
                        p.FurW = Mf(mat, "_W", 0.4);
                        p.FurCell = Mf(mat, "_Cell", 6);
                        p.Skirt = Mf(mat, "_Skirt", 0);
                        p.Face = Mf(mat, "_Face", 0) > 0.5;
                    }

                    // This chain is order-sensitive: dtEye lashes must be tested before the plain
                    // "eye" prefix, and coat belts before every name rule.
                    if (coatBelt && parent == "torso") { p.Role = PrintRole.Body; p.Furred = true; }
                    else if (coatBelt && parent == "head") { p.Role = PrintRole.Head; p.Furred = true; }
                    else if (coatBelt) { p.Role = PrintRole.Thin; p.Sink = 1; }
                    // a scar that is not a unit sphere is dropped
                    else if (Starts(nm, "dtScar")) { if (!p.UnitSphere) continue; p.Role = PrintRole.Scar; }
                    else if (Starts(nm, "dtClaw") || Starts(nm, "dtHornBand")) p.Role = PrintRole.Thin;
                    else if (Starts(nm, "dtEye") && nm.Contains(".lash")) { p.Role = PrintRole.Thin; p.Sink = 1; }

                    else if (nm == "belly") p.Role = PrintRole.Body;
                    // mouth strokes are carved
                    else if (nm == "smile" || nm == "openMouth" || nm == "mouthLine" || nm == "mouthOpen") { p.Role = PrintRole.Carve; p.Sink = 1; }
                    else if (Starts(nm, "cheek")) { p.Role = PrintRole.Solid; p.Sink = 1; }
                    else if (Starts(nm, "brow")) { p.Role = PrintRole.Thin; p.Sink = 1; }
                    else if (Starts(nm, "eye")) { p.Role = PrintRole.Solid; p.Sink = 1; }
                    else if (Starts(nm, "fang") || Starts(nm, "tooth") || Starts(nm, "teeth")) { p.Role = PrintRole.Post; p.Sink = 1; }
                    else if (Starts(nm, "horn") || Starts(nm, "crest") || Starts(nm, "antStalk"))
                        { p.Role = PrintRole.Thin; p.Sink = 1; }
                    else if (Starts(nm, "antTip")) p.Role = PrintRole.Solid;
                    else if (Starts(nm, "wing")) { p.Role = PrintRole.Thin; p.Sink = 2; }
                    else if (Starts(nm, "tail")) { p.Role = PrintRole.Solid; p.Sink = 2; }
                    else if (Starts(nm, "arm") || Starts(nm, "leg") || Starts(nm, "hand") || Starts(nm, "foot")) p.Role = PrintRole.Solid;
                    else
                    {
                        p.Role = PrintRole.Solid;
                        // Any name no rule claims is printed as Solid, and reported through plain
                        // when a list is given.
                        if (plain != null) plain.Add(nm);
                    }

                    inp.Parts.Add(p);
                }

                // only eyes with a white, an iris and a pupil are kept
                foreach (var e in eyes.Values)
                    if (e.White != null && e.Iris != null && e.Pupil != null) inp.Eyes.Add(e);

                // fur settings and the pattern field, as the preview uses them
                var B = fig.B;
                var body = fig.Space.Find("root/bodyG/torso");
                var hd = fig.Space.Find("root/headG/head");
                // A missing torso or head gives a zero centre rather than failing.
                Vector3 hc = hd != null ? space.MultiplyPoint3x4(hd.position) : Vector3.zero;
                Vector3 bc = body != null ? space.MultiplyPoint3x4(body.position) : Vector3.zero;
                Vector3 fd = space.MultiplyVector(fig.HeadG.TransformDirection(Vector3.forward)).normalized,
                        fu = space.MultiplyVector(fig.HeadG.TransformDirection(Vector3.down)).normalized;
                inp.Fur = new PrintFur
                {
                    fur = B.fur, dens = B.furDens, spike = B.furSpike, droop = B.furDroop,
                    mane = B.mane, seed = Fnv.Fnv1a("print:" + seed),
                    HeadC = new V3(hc.x, hc.y, hc.z),
                    BodyC = new V3(bc.x, bc.y, bc.z),
                    FaceDir = new V3(fd.x, fd.y, fd.z),
                    HeadUp = new V3(fu.x, fu.y, fu.z),
                    tip = B.furTip, stitch = B.stitches ? 1 : 0, scan = B.scan ? 1 : 0, wire = Math.Max(0, Math.Min(0.55, B.wire)),
                };
                float[] field; int pn; Vector4 ptl, plh;
                if (fig.PrintPattern(out field, out pn, out ptl, out plh))
                    inp.Fur.Pattern = new PrintPattern {
                        N = pn, Field = (float[])field.Clone(),
                        Tiles = ptl.x, Ox = ptl.y, Oy = ptl.z,
                        Lo = plh.x, Hi = plh.y, Mix = plh.z,
                    };
                // the render's own slits, in the body's frame
                var v = new Vector4[8];
                var a = new Vector4[8];
                int[] mass = new int[8];
                // The slit buffers hold eight entries, so at most eight slits are read back.
                int n = fig.PrintSlits(v, a, mass);
                for (int i = 0; i < n; i++)
                    inp.Fur.Slits.Add(new PrintSlit { Mass = mass[i],
                        P = new V3(v[i].x, v[i].y, v[i].z), HalfLen = v[i].w,
                        T = new V3(a[i].x, a[i].y, a[i].z),
                        HalfW = Math.Abs(a[i].w), Healed = a[i].w < 0 });

                return inp;
            }
            finally
            {
                st.Dispose();
                if (Application.isPlaying) UnityEngine.Object.Destroy(host);
                else UnityEngine.Object.DestroyImmediate(host);
            }
        }

        // ---- helpers ---------------------------------------------------------

        // the top three rows of a matrix as an Aff
        static Aff AffOf(Matrix4x4 m)
        {
            return Aff.Of(new double[] {
                m.m00, m.m01, m.m02, m.m03,
                m.m10, m.m11, m.m12, m.m13,
                m.m20, m.m21, m.m22, m.m23 });
        }

        // true when the mesh has enough vertices and every one lies on the unit sphere
        static bool IsUnitSphere(Vector3[] v)
        {
            // Fewer than 50 vertices is never treated as a sphere; every squared length must lie
            // within 0.996..1.004, about 0.2% of radius 1.
            if (v.Length < 50) return false;
            for (int i = 0; i < v.Length; i++)
            {
                float d2 = v[i].sqrMagnitude;
                if (d2 < 0.996f || d2 > 1.004f) return false;
            }
            return true;
        }

        static bool Under(Transform t, string name, Transform stop)
        {
            // The walk stops at stop without testing it, and includes t itself.
            for (Transform p = t; p != null && p != stop; p = p.parent)
                if (p.name == name) return true;
            return false;
        }

        static float[] Flat(Vector3[] v)
        {
            var f = new float[v.Length * 3];
            for (int i = 0; i < v.Length; i++) { f[i * 3] = v[i].x; f[i * 3 + 1] = v[i].y; f[i * 3 + 2] = v[i].z; }
            return f;
        }

        static bool Ends(string n, string s) { return n.EndsWith(s, StringComparison.Ordinal); }
        static bool Starts(string n, string s) { return n.StartsWith(s, StringComparison.Ordinal); }

        // ---- the individual spheres hiding inside one stream ------------------
        // the unit sphere mesh's vertices, read back once
        static Vector3[] _unit;
        static float[] _unitF;
        static int[] _unitT;
        static Vector3[] Unit()
        {
            if (_unit != null) return _unit;
            // This sphere must have the same vertex order and count as the pad meshes for
            // SplitSpheres to match them.
            var m = ThreeGeo.Sphere(20, 14);
            _unit = m.vertices;
            if (Application.isPlaying) UnityEngine.Object.Destroy(m);
            else UnityEngine.Object.DestroyImmediate(m);
            return _unit;
        }

        // the same sphere every time, so the flat copy and the triangle array
        // are memoised rather than rebuilt per sphere
        static float[] UnitFlat() { return _unitF != null ? _unitF : (_unitF = Flat(Unit())); }
        /// <summary>
        /// Triangles come from a separate sphere build, which must match the vertices Unit
        /// returned.
        /// </summary>
        static int[] UnitTris()
        {
            if (_unitT != null) return _unitT;
            var m = ThreeGeo.Sphere(20, 14);
            _unitT = m.triangles;
            if (Application.isPlaying) UnityEngine.Object.Destroy(m);
            else UnityEngine.Object.DestroyImmediate(m);
            return _unitT;
        }

        // a mesh that is exactly n copies of the unit sphere under n affine maps
        // comes back as those n matrices, found by least squares (normal
        // equations) against the unit sphere's points. a vertex count that is
        // not a multiple of the unit sphere's, or a poor fit, is refused.
        static List<double[]> SplitSpheres(Vector3[] v)
        {
            var u = Unit(); int s = u.Length;
            // The pad mesh must be a whole number of unit-sphere copies in the same vertex order,
            // since vertex c of each copy is matched against vertex c of the unit sphere; a
            // 280-vertex unit sphere and 840 vertices gives three spheres.
            if (s == 0 || v.Length % s != 0) return null;
            int n = v.Length / s;

            // normal matrix over the unit sphere's points (x,y,z,1)
            var G = new double[16];
            foreach (var a in u)
            {
                double[] c = { a.x, a.y, a.z, 1 };
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) G[i * 4 + j] += c[i] * c[j];
            }
            // G depends only on the unit sphere, so it is inverted once and reused for every copy;
            // a singular G refuses the whole split.
            var Gi = Inv4(G);
            if (Gi == null) return null;

            var outp = new List<double[]>();
            for (int k = 0; k < n; k++)
            {
                // RHS = sum over the sphere's points of (local ; 1) * target
                var rhs = new double[12]; // rows of x then y then z
                for (int c = 0; c < s; c++)
                {
                    var a = u[c]; var b = v[k * s + c];
                    double[] lr = { a.x, a.y, a.z, 1 };
                    for (int r = 0; r < 4; r++)
                    {
                        rhs[r * 3] += lr[r] * b.x;
                        rhs[r * 3 + 1] += lr[r] * b.y;
                        rhs[r * 3 + 2] += lr[r] * b.z;
                    }
                }
                var gm = new double[12];
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 3; c++)
                    {
                        double acc = 0;
                        for (int t = 0; t < 4; t++) acc += Gi[r * 4 + t] * rhs[t * 3 + c];
                        gm[r * 3 + c] = acc;
                    }
                // check the fit against every seventh vertex
                double worst = 0;
                // The fit is checked on every seventh vertex only, and any copy whose worst summed
                // x+y+z error exceeds 1e-3 makes the whole mesh fall back to the general path.
                for (int i = 0; i < s; i += 7)
                {
                    var l = u[i]; var b = v[k * s + i];
                    double ex = gm[0] * l.x + gm[3] * l.y + gm[6] * l.z + gm[9];
                    double ey = gm[1] * l.x + gm[4] * l.y + gm[7] * l.z + gm[10];
                    double ez = gm[2] * l.x + gm[5] * l.y + gm[8] * l.z + gm[11];
                    worst = Math.Max(worst, Math.Abs(ex - b.x) + Math.Abs(ey - b.y) + Math.Abs(ez - b.z));
                }
                if (worst > 1e-3) return null;
                // The solved matrix gm is laid out as four rows (x, y, z, 1 of the local point) by
                // three columns (target x, y, z); this reorders it into three row-major rows of
                // four, the same layout Compose reads as its inner map.
                outp.Add(new double[] { gm[0], gm[3], gm[6], gm[9], gm[1], gm[4], gm[7], gm[10], gm[2], gm[5], gm[8], gm[11] });
            }
            return outp;
        }

        // Gauss-Jordan with partial pivoting; null when singular
        static double[] Inv4(double[] m)
        {
            var a = new double[32];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r * 8 + c] = m[r * 4 + c];
                a[r * 8 + 4 + r] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int piv = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r * 8 + c]) > Math.Abs(a[piv * 8 + c])) piv = r;
                // A pivot below 1e-12 is taken as singular.
                if (Math.Abs(a[piv * 8 + c]) < 1e-12) return null;
                if (piv != c) for (int k = 0; k < 8; k++) { double t = a[c * 8 + k]; a[c * 8 + k] = a[piv * 8 + k]; a[piv * 8 + k] = t; }
                double d = a[c * 8 + c];
                for (int k = 0; k < 8; k++) a[c * 8 + k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 8 + c];
                    if (f != 0) for (int k = 0; k < 8; k++) a[r * 8 + k] -= f * a[c * 8 + k];
                }
            }
            var o = new double[16];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) o[r * 4 + c] = a[r * 8 + 4 + c];
            return o;
        }

        // outer affine composed with an inner one, both 12-element row maps
        static Aff Compose(Aff outer, double[] inner)
        {
            var o = new Aff();
            var Om = outer.m;
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    o.m[r * 4 + c] = Om[r * 4 + 0] * inner[0 + c] + Om[r * 4 + 1] * inner[4 + c] + Om[r * 4 + 2] * inner[8 + c];
                o.m[r * 4 + 3] = Om[r * 4 + 0] * inner[3] + Om[r * 4 + 1] * inner[7] + Om[r * 4 + 2] * inner[11] + Om[r * 4 + 3];
            }
            return o;
        }

        // a material float by the name the renderer wrote it under
        static double Mf(Material m, string prop, double d)
        {
            return m != null && m.HasProperty(prop) ? m.GetFloat(prop) : d;
        }
    }
}
