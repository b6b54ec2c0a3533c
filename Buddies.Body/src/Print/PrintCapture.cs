/*
 * Builds one buddy from a seed under an inactive host, walks every enabled mesh renderer in its
 * figure, and turns each into print data: parts with a transform into figure space, vertices,
 * triangles, a role and a colour, plus eyes, a heart outline, fur settings, coat paint and slits.
 * Renderer names drive everything. A chain of prefix and suffix tests drops some pieces, groups
 * eye sub-meshes by one name character, splits pad meshes into separate unit spheres by least
 * squares, and gives every remaining part a role. Cached unit-sphere data and the heart polyline
 * live in static fields shared by all calls. The stage and host are torn down in a finally block,
 * so nothing built survives the call.
 */
using System;
using System.Collections.Generic;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using UnityEngine;

namespace Buddies.Body.Print
{
    /// Reads a freshly built buddy's renderer tree into print space. The stage is built
    /// under an inactive throwaway object, which is destroyed before returning.
    public static class PrintCapture
    {
        /// <summary>
        /// Heart outline as a closed polyline in a unit square centred on the origin. The static
        /// constructor fills it once, and every captured heart is handed these same two arrays.
        /// </summary>
        static readonly double[] HX, HY;

        static PrintCapture()
        {
            var x = new List<double>();
            var y = new List<double>();
            // The first curve ends at (32,22), where the second begins, and the second ends at
            // (32,54), where the first begins. The two join into a closed loop of 48 points with
            // no repeated point, because Cubic leaves out t = 1.
            Cubic(x, y, 32, 54, 6, 34, 10, 12, 32, 22);
            Cubic(x, y, 32, 22, 54, 12, 58, 34, 32, 54);
            HX = x.ToArray();
            HY = y.ToArray();
        }

        /// <summary>
        /// Samples a cubic Bézier in Bernstein form at t = 0, 1/24, … 23/24 and appends the points,
        /// mapping coordinates from 0–64 into −0.5–0.5. At t = 0 the point is (x0, y0); with x0 =
        /// 32 and y0 = 54 it lands at (0, 0.34375).
        /// </summary>
        static void Cubic(List<double> X, List<double> Y, double x0, double y0,
            double x1, double y1, double x2, double y2, double x3, double y3)
        {
            const int n = 24;
            for (int k = 0; k < n; k++)
            {
                double t = k / (double)n, u = 1 - t;
                X.Add((u * u * u * x0 + 3 * u * u * t * x1 + 3 * u * t * t * x2 + t * t * t * x3) / 64.0 - 0.5);
                Y.Add((u * u * u * y0 + 3 * u * u * t * y1 + 3 * u * t * t * y2 + t * t * t * y3) / 64.0 - 0.5);
            }
        }

        /// <summary>
        /// Passes the top three rows of the Unity matrix in row-major order; the bottom row is
        /// dropped.
        /// </summary>
        static Aff AffOf(Matrix4x4 m)
        {
            return Aff.Of(new double[] { m.m00, m.m01, m.m02, m.m03,
                m.m10, m.m11, m.m12, m.m13, m.m20, m.m21, m.m22, m.m23 });
        }

        /// True when the mesh has at least 50 vertices and all of them lie on the unit sphere.
        static bool IsUnitSphere(Vector3[] v)
        {
            // A mesh with fewer than 50 vertices never counts, however its vertices lie.
            if (v.Length < 50) return false;
            for (int i = 0; i < v.Length; i++)
            {
                float l = v[i].sqrMagnitude;
                // The bounds are on squared length: 0.996–1.004 corresponds to a radius of about
                // 0.998–1.002. A single outlier fails the whole mesh.
                if (l < 0.996f || l > 1.004f) return false;
            }
            return true;
        }

        /// True when t or one of its ancestors below `stop` carries the given name.
        static bool Under(Transform t, string name, Transform stop)
        {
            // Starts at t itself, so the renderer's own name can match. Stop is never tested, and
            // a null stop walks all the way to the root.
            for (Transform p = t; p != null && p != stop; p = p.parent)
                if (p.name == name) return true;
            return false;
        }

        /// <summary>
        /// Interleaves the components as x0,y0,z0,x1,…; an empty input gives an empty array.
        /// </summary>
        static float[] Flat(Vector3[] v)
        {
            var f = new float[v.Length * 3];
            for (int i = 0; i < v.Length; i++) { f[i * 3] = v[i].x; f[i * 3 + 1] = v[i].y; f[i * 3 + 2] = v[i].z; }
            return f;
        }

        static bool Ends(string n, string s) { return n.EndsWith(s, StringComparison.Ordinal); }
        static bool Starts(string n, string s) { return n.StartsWith(s, StringComparison.Ordinal); }

        static Vector3[] _unit;
        /// <summary>
        /// Builds the unit sphere mesh once, keeps only its vertex array and destroys the temporary
        /// mesh. It uses Destroy in play mode and DestroyImmediate otherwise, since Unity does not
        /// allow deferred destruction outside play mode.
        /// </summary>
        static Vector3[] Unit()
        {
            if (_unit != null) return _unit;
            var u = ThreeGeo.Sphere(20, 14);
            _unit = u.vertices;
            if (Application.isPlaying) UnityEngine.Object.Destroy(u);
            else UnityEngine.Object.DestroyImmediate(u);
            return _unit;
        }

        /// Splits a mesh made of whole copies of the unit sphere into one affine map per
        /// copy, fitted by least squares. Returns null when the vertex count does not
        /// divide evenly or any sampled residual exceeds 1e-3.
        static List<double[]> SplitSpheres(Vector3[] v)
        {
            var u = Unit();
            int n = u.Length;
            // The n == 0 test guards the modulo. A mesh of 3n vertices yields three copies, and an
            // empty mesh passes and yields an empty list.
            if (n == 0 || v.Length % n != 0) return null;
            // Normal equations: A = Σ h·hᵀ over the homogeneous unit-sphere vertices h =
            // (x,y,z,1). A depends only on the unit sphere, so it is built and inverted once and
            // reused for every copy.
            var A = new double[16];
            foreach (Vector3 p in u)
            {
                double[] h = { p.x, p.y, p.z, 1 };
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) A[i * 4 + j] += h[i] * h[j];
            }
            var AI = Inv4(A);
            if (AI == null) return null;
            var mats = new List<double[]>();
            // Vertex k of copy c is paired with unit vertex k, so each copy must list its vertices
            // in the unit sphere's order.
            for (int c = 0; c < v.Length / n; c++)
            {
                // Y = Σ h·wᵀ is the 4x3 right-hand side, stored row-major, pairing unit vertex h
                // with mesh vertex w.
                var Y = new double[12];
                for (int k = 0; k < n; k++)
                {
                    var p = u[k];
                    var w = v[c * n + k];
                    double[] h = { p.x, p.y, p.z, 1 };
                    for (int i = 0; i < 4; i++)
                    {
                        Y[i * 3] += h[i] * w.x;
                        Y[i * 3 + 1] += h[i] * w.y;
                        Y[i * 3 + 2] += h[i] * w.z;
                    }
                }
                // M = AI·Y : 4x3.
                var M = new double[12];
                for (int r = 0; r < 4; r++)
                    for (int c2 = 0; c2 < 3; c2++)
                    {
                        double s = 0;
                        for (int k = 0; k < 4; k++) s += AI[r * 4 + k] * Y[k * 3 + c2];
                        M[r * 3 + c2] = s;
                    }
                // Checks only every 7th vertex (k = 0, 7, 14, …), using the L1 distance between
                // the fitted point and the actual point. One copy over 1e-3 rejects the whole
                // mesh.
                double worst = 0;
                for (int k = 0; k < n; k += 7)
                {
                    var p = u[k];
                    var w = v[c * n + k];
                    double px = M[0] * p.x + M[3] * p.y + M[6] * p.z + M[9];
                    double py = M[1] * p.x + M[4] * p.y + M[7] * p.z + M[10];
                    double pz = M[2] * p.x + M[5] * p.y + M[8] * p.z + M[11];
                    worst = Math.Max(worst, Math.Abs(px - w.x) + Math.Abs(py - w.y) + Math.Abs(pz - w.z));
                }
                if (worst > 1e-3) return null;
                // Transposes the 4x3 solution into a row-major 3x4 affine. Each row holds the x,
                // y, z and constant coefficients of one output coordinate, which is the layout
                // Compose reads as inner.
                mats.Add(new[] { M[0], M[3], M[6], M[9], M[1], M[4], M[7], M[10], M[2], M[5], M[8], M[11] });
            }
            return mats;
        }

        // Gauss–Jordan with partial pivoting; 4x4.
        static double[] Inv4(double[] m)
        {
            // Augmented 4x8 matrix [m | I] with a row stride of 8; after elimination, the right
            // half holds the inverse.
            var a = new double[32];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) a[i * 8 + j] = m[i * 4 + j];
                a[i * 8 + 4 + i] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r * 8 + c]) > Math.Abs(a[p * 8 + c])) p = r;
                // If the best pivot is below 1e-12, the matrix counts as singular and null is
                // returned, which makes SplitSpheres give up.
                if (Math.Abs(a[p * 8 + c]) < 1e-12) return null;
                if (p != c)
                    for (int k = 0; k < 8; k++)
                    {
                        double t = a[c * 8 + k]; a[c * 8 + k] = a[p * 8 + k]; a[p * 8 + k] = t;
                    }
                double d = a[c * 8 + c];
                for (int k = 0; k < 8; k++) a[c * 8 + k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 8 + c];
                    if (f == 0) continue;
                    for (int k = 0; k < 8; k++) a[r * 8 + k] -= f * a[c * 8 + k];
                }
            }
            var o = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) o[i * 4 + j] = a[i * 8 + 4 + j];
            return o;
        }

        /// <summary>
        /// Multiplies two row-major 3x4 affines as if each had an implicit (0,0,0,1) bottom row, so
        /// the result applies inner first and then outer. The translation column is outer's linear
        /// part times inner's translation, plus outer's translation.
        /// </summary>
        static Aff Compose(Aff outer, double[] inner)
        {
            var o = new Aff();
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    o.m[r * 4 + c] = outer.m[r * 4 + 0] * inner[c] + outer.m[r * 4 + 1] * inner[4 + c] + outer.m[r * 4 + 2] * inner[8 + c];
                o.m[r * 4 + 3] = outer.m[r * 4 + 0] * inner[3] + outer.m[r * 4 + 1] * inner[7] + outer.m[r * 4 + 2] * inner[11] + outer.m[r * 4 + 3];
            }
            return o;
        }

        /// <summary>
        /// Reads a float property, falling back to d when the material is null or lacks the
        /// property.
        /// </summary>
        static double Mf(Material m, string prop, double d) { return m != null && m.HasProperty(prop) ? m.GetFloat(prop) : d; }

        /// -1 means "no property".
        static int Rgb(Material m, string prop) { return m != null && m.HasProperty(prop) ? Rgb(m.GetVector(prop)) : -1; }

        /// <summary>
        /// Packs a linear colour into 0xRRGGBB after conversion to sRGB; alpha is ignored. Channels
        /// of 255, 128 and 0 pack to 0xFF8000.
        /// </summary>
        static int Rgb(Vector4 lin)
        {
            return (S8(lin.x) << 16) | (S8(lin.y) << 8) | S8(lin.z);
        }

        /// <summary>
        /// Clamps to 0–1 before the sRGB conversion and to 0–255 after rounding, so no channel can
        /// spill into its neighbour's bits.
        /// </summary>
        static int S8(float lin) { return Mathf.Clamp(Mathf.RoundToInt(ThreeGeo.LinearToSrgb(Mathf.Clamp01(lin)) * 255), 0, 255); }

        static float[] _unitF;
        /// <summary>
        /// Flattened cached unit vertices; every pad part receives this same array.
        /// </summary>
        static float[] UnitFlat() { return _unitF ?? (_unitF = Flat(Unit())); }
        static int[] _unitT;
        /// <summary>
        /// Builds a fresh sphere with the same (20, 14) arguments as Unit, keeps only its triangles
        /// and destroys the mesh the same way.
        /// </summary>
        static int[] UnitTris()
        {
            if (_unitT != null) return _unitT;
            var u = ThreeGeo.Sphere(20, 14);
            _unitT = u.triangles;
            if (Application.isPlaying) UnityEngine.Object.Destroy(u);
            else UnityEngine.Object.DestroyImmediate(u);
            return _unitT;
        }

        /// `plain` accumulates renderer names the rules did not place.
        public static PrintInput Capture(PartsKit kit, BuddyTune tune, BuddyAnim anim, BuddyFx fx,
            BuddyFigure.PreviewTypes preview, string seed, List<string> plain = null,
            BuddyLife life = null)
        {
            // The host is deactivated before the stage is built under it, so the whole built
            // hierarchy is inactive.
            var host = new GameObject("print-source");
            host.SetActive(false);
            // Night, idle life, motion, actors, acting and mote preview are switched off and the
            // pose is fixed to idle, giving a still figure to read.
            var stage = new BuddyStage(kit, host.transform)
            {
                Tune = tune, Anim = anim, Fx = fx, Preview = preview,
                Pose = "idle", Night = false, IdleLife = false, LifeMotion = false, Actors = false,
                Acting = false,
                MotesPreview = false
            };
            // The finally block disposes the stage and destroys the host even when building or
            // reading throws.
            try
            {
                // One seed builds one creature, so index 0 is the only figure; life is passed only
                // when it is given.
                stage.Build(new[] { seed }, life != null ? new[] { life } : null);
                var fig = stage.Creatures[0].Fig;
                var @in = new PrintInput { Seed = seed };

                // Every transform and point captured below is expressed in the figure's Space, not
                // in world space.
                var toLocal = fig.Space.worldToLocalMatrix;
                var eyes = new Dictionary<string, PrintEye>();
                Material headMat = null;
                int heartRgb = -1;

                // includeInactive must be true because the whole tree sits under the inactive
                // host; disabled renderers are then skipped one at a time.
                foreach (var r in fig.Space.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!r.enabled) continue;
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    var sm = mf.sharedMesh;

                    string name = r.gameObject.name;
                    string parent = r.transform.parent != null ? r.transform.parent.name : "";
                    var v = sm.vertices;
                    // Renderer-local to figure space: first local to world, then world to figure.
                    var aff = AffOf(toLocal * r.transform.localToWorldMatrix);

                    // Furred shells are named "<parent>.<layer>" under torso, head or ear*;
                    // only layer 0 is kept.
                    int dot = name.LastIndexOf('.');
                    // For example, "head.0" under "head" and "ear2.0" under "ear2" are kept as
                    // shells, while "torso.3" under "torso" is skipped.
                    bool spot = dot > 0
                        && name.Substring(0, dot) == parent
                        && (parent == "torso" || parent == "head" || Starts(parent, "ear"));
                    if (spot && name.Substring(dot + 1) != "0") continue;

                    // These filters run after the shell test. Each one drops matching renderers
                    // without adding anything.
                    if (Under(r.transform, "buddy-motes", fig.Space)) continue;
                    if (name == "shadow") continue;
                    if (Ends(name, ".hl") || Ends(name, ".hl2")) continue;
                    if (Ends(name, ".lid") || Ends(name, ".lidLo") || Ends(name, ".closed")
                        || Ends(name, ".well")) continue;
                    if (Ends(name, ".tearStream") || Ends(name, ".tearDrop")) continue;
                    if (Starts(name, "sweat")) continue;
                    if (name == "tongue") continue;

                    // The heart keeps only its transform and colour, and its mesh is replaced by
                    // the shared outline. The colour is held for the paint block.
                    if (name == "heart")
                    {
                        @in.Heart = new PrintHeart { M = aff, PolyX = HX, PolyY = HY };
                        heartRgb = Rgb(r.sharedMaterial, "_Color");
                        continue;
                    }

                    if (Starts(name, "eye") || Starts(name, "dtEye"))
                    {
                        bool dt = Starts(name, "dtEye");
                        // The side key is the last character of the name before the first dot,
                        // with a "dt" prefix cut off first. "eyeL.iris" and "dtEyeL.limbal" both
                        // give "L", so their pieces collect in one PrintEye.
                        int d = name.IndexOf('.');
                        string sd = d > 0 ? name.Substring(dt ? 2 : 0, d - (dt ? 2 : 0)) : name;
                        sd = sd.Substring(sd.Length - 1);
                        if (!eyes.TryGetValue(sd, out PrintEye pe)) eyes[sd] = pe = new PrintEye();
                        // Detail rings only flag the eye. Iris, second iris and pupil record their
                        // transforms and are not printed as parts.
                        if (dt && (Ends(name, ".limbal") || Ends(name, ".fibres") || Ends(name, ".collar")))
                        { pe.Detail = true; continue; }
                        if (Ends(name, ".iris2")) { pe.Iris2 = aff; continue; }
                        if (Ends(name, ".iris")) { pe.Iris = aff; pe.IrisRgb = Rgb(r.sharedMaterial, "_Color"); continue; }
                        if (Ends(name, ".pupil")) { pe.Pupil = aff; pe.PupilRgb = Rgb(r.sharedMaterial, "_Color"); continue; }
                        // The white is also printed as a part below.
                        if (Ends(name, ".white")) pe.White = aff;
                    }

                    // A pad mesh that splits cleanly becomes one unit-sphere part per copy, named
                    // with the copy index and placed by composing the renderer transform with that
                    // copy's fit. If splitting fails, the mesh falls through as an ordinary part
                    // and lands in the fallback role.
                    if (Starts(name, "dtPads"))
                    {
                        var mats = SplitSpheres(v);
                        if (mats != null)
                        {
                            int pr = Rgb(r.sharedMaterial, "_Color");
                            for (int c = 0; c < mats.Count; c++)
                                @in.Parts.Add(new PrintPart
                                {
                                    Name = name + "." + c, Role = PrintRole.Pad,
                                    M = Compose(aff, mats[c]), V = UnitFlat(), Tri = UnitTris(),
                                    UnitSphere = true, Rgb = pr
                                });
                            continue;
                        }
                    }

                    // UnitSphere is tested on the raw mesh vertices, before any transform.
                    var p = new PrintPart { Name = name, M = aff, V = Flat(v), Tri = sm.triangles,
                        UnitSphere = IsUnitSphere(v) };
                    // Shell parts leave Rgb unset here and carry the fur settings read below
                    // instead.
                    if (!spot) p.Rgb = Rgb(r.sharedMaterial, "_Color");

                    if (spot)
                    {
                        var mat = r.sharedMaterial;
                        // The torso always replaces headMat, while a head shell only fills it when
                        // empty. The torso shell's material therefore wins whenever one exists,
                        // whatever the renderer order.
                        if (parent == "torso" || (headMat == null && parent == "head")) headMat = mat;
                        // Mass tags the shell: 1 for torso, 2 for head, 3 for any ear.
                        p.Mass = parent == "torso" ? 1 : parent == "head" ? 2 : 3;
                        p.FurLen = Mf(mat, "_Len", 0);
                        p.FurDroop = Mf(mat, "_Droop", 0);
                        // Missing properties fall back to 0, except width (0.4) and cell (6); Face
                        // is true only when its value exceeds 0.5.
                        p.FurW = Mf(mat, "_W", 0.4);
                        p.FurCell = Mf(mat, "_Cell", 6);
                        p.Skirt = Mf(mat, "_Skirt", 0);
                        p.Face = Mf(mat, "_Face", 0) > 0.5;
                    }

                    // The first match wins. Shells come before any name test, and "dtEye" lashes
                    // are caught before the plain "eye" prefix. A scar that is not a unit sphere
                    // is dropped entirely, and anything unmatched becomes Solid and is reported
                    // through plain.
                    if (spot && parent == "torso") { p.Role = PrintRole.Body; p.Furred = true; }
                    else if (spot && parent == "head") { p.Role = PrintRole.Head; p.Furred = true; }
                    else if (spot) { p.Role = PrintRole.Thin; p.Sink = 1; }
                    else if (Starts(name, "dtScar")) { if (!p.UnitSphere) continue; p.Role = PrintRole.Scar; }
                    else if (Starts(name, "dtClaw") || Starts(name, "dtHornBand")) p.Role = PrintRole.Thin;
                    else if (Starts(name, "dtEye") && name.Contains(".lash")) { p.Role = PrintRole.Thin; p.Sink = 1; }
                    else if (name == "belly") p.Role = PrintRole.Body;
                    else if (name == "smile" || name == "openMouth" || name == "mouthLine" || name == "mouthOpen")
                    { p.Role = PrintRole.Carve; p.Sink = 1; }
                    else if (Starts(name, "cheek")) { p.Role = PrintRole.Solid; p.Sink = 1; }
                    else if (Starts(name, "brow")) { p.Role = PrintRole.Thin; p.Sink = 1; }
                    else if (Starts(name, "eye")) { p.Role = PrintRole.Solid; p.Sink = 1; }
                    else if (Starts(name, "fang") || Starts(name, "tooth") || Starts(name, "teeth")) { p.Role = PrintRole.Post; p.Sink = 1; }
                    else if (Starts(name, "horn") || Starts(name, "crest") || Starts(name, "antStalk")) { p.Role = PrintRole.Thin; p.Sink = 1; }
                    else if (Starts(name, "antTip")) p.Role = PrintRole.Solid;
                    else if (Starts(name, "wing")) { p.Role = PrintRole.Thin; p.Sink = 2; }
                    else if (Starts(name, "tail")) { p.Role = PrintRole.Solid; p.Sink = 2; }
                    else if (Starts(name, "arm") || Starts(name, "leg") || Starts(name, "hand") || Starts(name, "foot")) p.Role = PrintRole.Solid;
                    else { p.Role = PrintRole.Solid; if (plain != null) plain.Add(name); }

                    @in.Parts.Add(p);
                }

                // An eye is emitted only when its white, iris and pupil were all found; the second
                // iris and the detail flag are optional.
                foreach (var kv in eyes)
                    if (kv.Value.White != null && kv.Value.Iris != null && kv.Value.Pupil != null)
                        @in.Eyes.Add(kv.Value);

                // --- the coat ---
                var tt = fig.B;
                // A missing head or torso leaves its centre at the figure-space origin.
                var head = fig.Space.Find("root/headG/head");
                var headC = head != null ? toLocal.MultiplyPoint3x4(head.position) : Vector3.zero;
                var body = fig.Space.Find("root/bodyG/torso");
                var bodyC = body != null ? toLocal.MultiplyPoint3x4(body.position) : Vector3.zero;
                // The face direction is the head group's local back axis (−Z) carried into figure
                // space. MultiplyVector ignores translation, and both directions are normalised.
                var dForward = toLocal.MultiplyVector(fig.HeadG.TransformDirection(Vector3.back)).normalized;
                var dUp = toLocal.MultiplyVector(fig.HeadG.TransformDirection(Vector3.up)).normalized;
                // The fur seed is an FNV-1a hash of "print:" plus the seed, so the same seed
                // always gives the same fur seed. Wire is clamped to 0–0.55, so 0.8 becomes 0.55.
                @in.Fur = new PrintFur { fur = tt.fur, dens = tt.furDens, spike = tt.furSpike,
                    droop = tt.furDroop, mane = tt.mane,
                    seed = Fnv.Fnv1a("print:" + seed),
                    HeadC = new V3(headC.x, headC.y, headC.z), BodyC = new V3(bodyC.x, bodyC.y, bodyC.z),
                    FaceDir = new V3(dForward.x, dForward.y, dForward.z), HeadUp = new V3(dUp.x, dUp.y, dUp.z),
                    tip = tt.furTip, stitch = tt.stitches ? 1 : 0, scan = tt.scan ? 1 : 0,
                    wire = Math.Max(0, Math.Min(0.55, tt.wire)) };
                // The pattern field is cloned so the print input holds its own array. The two
                // vectors unpack as tiles, x offset and y offset, then low, high and mix.
                if (fig.PrintPattern(out float[] patField, out int patN, out Vector4 patS, out Vector4 patF))
                {
                    @in.Fur.Pattern = new PrintPattern
                    {
                        N = patN, Field = (float[])patField.Clone(), Tiles = patS.x, Ox = patS.y, Oy = patS.z,
                        Lo = patF.x, Hi = patF.y, Mix = patF.z
                    };
                }

                // Paint is set only when the chosen coat material has a top colour. The bottom
                // colour falls back to the top, the tip to −1, and the heart colour stays −1 if no
                // heart colour was found.
                if (headMat != null && headMat.HasProperty("_CTop"))
                {
                    var coat = headMat.GetVector("_CTop");
                    var coatLow = headMat.HasProperty("_CBot") ? headMat.GetVector("_CBot") : coat;
                    @in.Paint = new PrintPaint
                    {
                        Coat = Rgb(coat),
                        CoatLow = Rgb(coatLow),
                        Tip = headMat.HasProperty("_Tip") ? Rgb(headMat.GetVector("_Tip")) : -1,
                        Heart = heartRgb
                    };
                    // Blends from the mean of the top and bottom coat towards the mark colour by
                    // mix, clamped to 0–1. Mix 0.25 gives three parts coat to one part mark.
                    if (@in.Fur.Pattern != null && headMat.HasProperty("_MarkC"))
                        @in.Paint.Pattern = Rgb(Vector4.Lerp((coat + coatLow) * 0.5f,
                            headMat.GetVector("_MarkC"), Mathf.Clamp01((float)@in.Fur.Pattern.Mix)));
                }

                // --- the slits ---
                var sl = new Vector4[8];
                // The figure fills these fixed buffers of 8, and only the sn entries it reports
                // are read.
                var sv = new Vector4[8];
                var sMass = new int[8];
                int sn = fig.PrintSlits(sl, sv, sMass);
                // The sign of sv.w carries the healed flag and its magnitude the half width: w =
                // −0.02 gives HalfW 0.02 with Healed true.
                for (int i = 0; i < sn; i++)
                    @in.Fur.Slits.Add(new PrintSlit { Mass = sMass[i],
                        P = new V3(sl[i].x, sl[i].y, sl[i].z), HalfLen = sl[i].w,
                        T = new V3(sv[i].x, sv[i].y, sv[i].z), HalfW = Math.Abs(sv[i].w),
                        Healed = sv[i].w < 0 });
                return @in;
            }
            finally
            {
                ((IDisposable)stage).Dispose();
                // Destroying the host takes the whole built stage hierarchy with it.
                if (Application.isPlaying) UnityEngine.Object.Destroy(host);
                else UnityEngine.Object.DestroyImmediate(host);
            }
        }
    }
}
