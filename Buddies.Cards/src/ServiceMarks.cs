/*
 * Adds a figure's service marks as pure decoration. Attach checks the figure, seed and service
 * count, asks ServiceMarkMath for the marks, and hangs a ServiceMarksView on a new child of the
 * figure's root. The view waits in LateUpdate until the head has been placed, then BuildNow
 * derives one size unit from the head and hands each mark to the ember, crystal, orbital or aura
 * builder by its Kind. After that each frame advances a shared clock that swings the orbital
 * shards and turns the aura to stay on the far side from the camera. Every material and mesh the
 * view creates is recorded so OnDestroy can free it.
 */
using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Data.Circuit;
using UnityEngine;

namespace Buddies.Cards
{
    // The veteran's visible history. No rules text, nothing scales,
    // nothing attaches, nothing strikes. Services decorate.
    public static class ServiceMarks
    {
        /// <summary>
        /// Build a card's marks at its service count, as a child of the
        /// figure's root.
        /// </summary>
        public static int Attach(BuddyFigure fig, string seed, int svc,
                                 Camera cam = null)
        {
            // Nothing is built, and 0 is returned, without a figure root, a seed, or a service
            // count reaching the first tier threshold; otherwise the return is the number of marks
            // attached.
            if (fig == null || fig.Root == null || string.IsNullOrEmpty(seed) ||
                svc < ServiceMarkMath.Tiers[0])
            {
                return 0;
            }
            List<ServiceMark> marks = ServiceMarkMath.Marks(seed, svc);
            if (marks.Count == 0)
            {
                return 0;
            }
            var go = new GameObject("service-marks");
            // Passing false keeps the holder's local zero at the root, so every later local offset
            // is measured from the figure's root.
            go.transform.SetParent(fig.Root, false);
            var view = go.AddComponent<ServiceMarksView>();
            view.Init(fig, marks);
            // Cam may stay null; the aura then turns toward Camera.main.
            view.Cam = cam;
            return marks.Count;
        }

        /// <summary>
        /// Comma-separated mark names for a service count, for the
        /// visitor screen's one-line summary. Empty below tier 1.
        /// </summary>
        public static string Names(int svc)
        {
            // Names are taken in order from the start of ServiceMarkMath.Names, so a higher
            // service count also lists the lower tiers' names; a count of 2 gives the first two
            // names joined by a comma.
            int n = ServiceMarkMath.Count(svc);
            if (n == 0)
            {
                return "";
            }
            var parts = new string[n];
            for (int i = 0; i < n; i++)
            {
                parts[i] = ServiceMarkMath.Names[i];
            }
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// The mark driver. The head is placed after the figure is set up,
    /// so we build on the first LateUpdate with a non-collapsed head.
    /// </summary>
    public sealed class ServiceMarksView : MonoBehaviour
    {
        /// <summary>
        /// Every generated material and mesh, kept here only so OnDestroy can destroy them.
        /// </summary>
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<Mesh> _meshes = new List<Mesh>();
        private BuddyFigure _fig;
        private List<ServiceMark> _marks;
        private bool _built;
        private float _t;
        private Transform _auraG;
        /// <summary>
        /// Centre the orbital shards circle and the lane trace sits on, set once from _S in
        /// BuildNow.
        /// </summary>
        private Vector3 _orbitC;
        private Vector3 _auraC;
        /// <summary>
        /// Size unit for orbit radii, shard size and the aura, derived from the head in BuildNow.
        /// </summary>
        private float _S;
        /// <summary>
        /// Parallel lists: index i of each holds one shard's transform, start phase, radius factor
        /// and tilt factor for Animate.
        /// </summary>
        private readonly List<Transform> _orbit = new List<Transform>();
        private readonly List<float> _orbitPh = new List<float>();
        private readonly List<float> _orbitRad = new List<float>();
        private readonly List<float> _orbitTilt = new List<float>();
        public int Built { get; private set; }
        const int QUEUE = 3050; // over the fur (3000), under badge/UI

        public void Init(BuddyFigure fig, List<ServiceMark> marks)
        {
            _fig = fig;
            _marks = marks;
        }

        /// <summary>
        /// Soot materials keyed by alpha band 0 to 3, so cold flecks share at most four materials.
        /// </summary>
        private readonly Dictionary<int, Material> _sootA =
            new Dictionary<int, Material>();
        public Camera Cam;

        private void LateUpdate()
        {
            if (!_built)
            {
                // A head height of zero means the figure hasn't placed its head yet; building now
                // would size everything from headR = 0.
                if (_fig == null || _fig.HeadG == null ||
                    Mathf.Abs(_fig.HeadG.localPosition.y) < 0.0001f)
                {
                    return;
                }
                BuildNow();
            }
            // Unscaled time keeps the marks moving while Time.timeScale is zero.
            Tick(Time.unscaledDeltaTime);
        }

        public void Tick(float dt)
        {
            _t += dt; // rings and core same clock, body phase locked
            Animate();
        }

        /// <summary>
        /// Public so it can be called directly; every call after the first does nothing.
        /// </summary>
        public void BuildNow()
        {
            if (_built)
            {
                return;
            }
            // The flag is set before the try, so a build that throws is not retried every frame.
            _built = true;
            try
            {
                Transform torsoG = _fig.BodyG.Find("torso");
                // Torso and head are looked up by child name; the builders below cope with either
                // being missing.
                Transform headG = _fig.HeadG.Find("head");

                // Sphere scale on this figure: head height plus the head
                // mesh's silhouette radius with fur, never below 0.5.
                float headR = Mathf.Abs(_fig.HeadG.localPosition.y);
                // Fallback radius when the head mesh is missing.
                float furR = headR * 0.3f;
                float furLen = 0f;
                Transform head =
                    headG != null && headG.childCount > 0 ? headG.GetChild(0) : null;
                if (head != null)
                {
                    var hf = head.GetComponent<MeshFilter>();
                    var hr = head.GetComponent<MeshRenderer>();
                    if (hr != null && hr.sharedMaterial != null &&
                        hr.sharedMaterial.HasProperty("_Len"))
                    {
                        furLen = hr.sharedMaterial.GetFloat("_Len");
                    }
                    // Without a mesh the head's half-height is taken as 1 before scaling.
                    float extY = hf != null && hf.sharedMesh != null
                        ? hf.sharedMesh.bounds.extents.y : 1f;
                    // Worked example: head scale y 1, mesh extents y 0.3, fur 0.1 give furR 0.4;
                    // with headR 0.6, _S = (0.6 + 0.4) * 1.08 = 1.08 and _orbitC.y = -0.44 * 1.08
                    // ≈ -0.48.
                    furR = Mathf.Abs(headG.localScale.y) * (extY + furLen);
                }
                _S = Mathf.Max(0.50f, (headR + furR) * 1.08f);
                _orbitC = new Vector3(0f, -0.44f * _S, 0f);

                foreach (ServiceMark m in _marks)
                {
                    // Ember and crystal marks need the torso and are skipped without it, though
                    // still counted in Built; any Kind besides the three named ones is built as an
                    // aura.
                    switch (m.Kind)
                    {
                        case "ember":
                            if (torsoG != null) Embers(m, torsoG);
                            break;
                        case "crystal":
                            if (torsoG != null) Crystals(m, torsoG);
                            break;
                        case "orbital":
                            Orbitals(m);
                            break;
                        default:
                            Aura(m);
                            break;
                    }
                    Built += 1; // 1:1 named marks
                }
                // Poses the shards and aura once at build time, so they are placed even when
                // BuildNow is called without a Tick.
                Animate();
                Vector3 c, ext;
                float fur;
                // The torso frame is recomputed here only for the diagnostic log line.
                if (torsoG != null)
                {
                    TorsoFrame(torsoG, out c, out ext, out fur);
                }
                else
                {
                    c = ext = Vector3.zero;
                    fur = 0f;
                }
                Debug.Log("[MARKS] built " + Built + ": S " + _S.ToString("0.00") +
                          " headR " + furR.ToString("0.00") +
                          " bodyG " + V(_fig.BodyG.localPosition) +
                          " headG " + V(_fig.HeadG.localPosition) +
                          " torso scale " +
                          (torsoG != null ? V(torsoG.localScale) : "-") +
                          " mesh c " + V(c) + " ext " + V(ext) +
                          " fur " + fur.ToString("0.00") +
                          " orbitC " + V(_orbitC));
            }
            catch (Exception ex)
            {
                // Objects built before the failure stay in place, and _built stays true.
                Debug.LogError("[MARKS] build failed: " + ex);
            }
        }

        /// <summary>
        /// The torso's ellipsoid frame from its body mesh bounds and fur
        /// length, with defaults where the mesh or material is missing.
        /// </summary>
        private static void TorsoFrame(Transform torso, out Vector3 c,
                                       out Vector3 ext, out float fur)
        {
            // Defaults apply when the torso has no first child or it lacks a mesh or a _Len
            // material: centre at zero, half-extents 0.5, fur 0.2.
            c = Vector3.zero;
            ext = Vector3.one * 0.5f;
            fur = 0.2f;
            // Only the torso's first child is read as the body mesh.
            Transform body = torso.childCount > 0 ? torso.GetChild(0) : null;
            MeshFilter mf = body != null ? body.GetComponent<MeshFilter>() : null;
            if (mf != null && mf.sharedMesh != null)
            {
                c = mf.sharedMesh.bounds.center;
                ext = mf.sharedMesh.bounds.extents;
            }
            MeshRenderer mr = body != null
                ? body.GetComponent<MeshRenderer>() : null;
            if (mr != null && mr.sharedMaterial != null &&
                mr.sharedMaterial.HasProperty("_Len"))
            {
                fur = mr.sharedMaterial.GetFloat("_Len");
            }
        }

        // Project a direction through the ellipsoid, keep the direction,
        // and derive the outward normal.
        private static Vector3 OnEllipsoid(Vector3 c, Vector3 e, Vector3 d,
                                           out Vector3 n)
        {
            d = d.normalized;
            // u is how far d reaches in ellipsoid units; dividing by u puts dir on the surface
            // (x/ex)² + (y/ey)² + (z/ez)² = 1.
            float u = Mathf.Sqrt(Sq(d.x / e.x) + Sq(d.y / e.y) +
                                 Sq(d.z / e.z));
            // Max guards a zero-length d, which normalizes to zero and would make u zero.
            Vector3 dir = d / Mathf.Max(0.0001f, u);
            // The normal is the gradient of that surface. Example: extents (1, 2, 1) and d
            // straight up give u = 0.5, dir = (0, 2, 0), n = (0, 1, 0).
            n = new Vector3(dir.x / (e.x * e.x), dir.y / (e.y * e.y),
                            dir.z / (e.z * e.z)).normalized;
            return c + dir;
        }

        private static float Sq(float v) { return v * v; }

        private static string V(Vector3 v)
        {
            return "(" + v.x.ToString("0.00") + ", " + v.y.ToString("0.00") +
                   ", " + v.z.ToString("0.00") + ")";
        }

        // ---------- ember: cooled speckle on the torso ------------------
        private void Embers(ServiceMark m, Transform torso)
        {
            Vector3 c, ext;
            float fur;
            TorsoFrame(torso, out c, out ext, out fur);
            Transform g = new GameObject("emberscar").transform;
            g.SetParent(torso, false);
            Material rim = Mat("BasicAlpha", ThreeGeo.Hex(0x241A16), 1f);
            Material pip = Mat("BasicAlpha", ThreeGeo.Hex(0xFF8D4A), 1f);
            Material glow = Mat("BasicAlpha", ThreeGeo.Hex(0xFF6A2A), 0.28f);
            // One disc mesh and three materials shared by every fleck of this mark.
            Mesh disc = Keep(ThreeGeo.Circle(12));
            // zR, twice the largest half-extent, scales fleck size to the torso.
            float zR = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)) * 2f;
            foreach (double[] it in m.Items)
            {
                // Each item holds u, v, size, soot alpha and a hot flag that is set when above
                // 0.5.
                double u = it[0], v = it[1], size = it[2], soot = it[3];
                bool hot = it[4] > 0.5;
                // torso domain: u in [0.5,0.78], v in [0.64,0.86]:
                // normalized, centered on the ellipsoid.
                float x = (float)((u - 0.50) / 0.28);
                float y = (float)((v - 0.64) / 0.22);
                float a = x * 1.15f;
                float la = y * 0.95f;
                Vector3 dir = new Vector3(
                    -Mathf.Sin(a) * Mathf.Cos(la), Mathf.Sin(la),
                    Mathf.Cos(a) * Mathf.Cos(la));
                Vector3 n;
                // Projected onto the torso ellipsoid, then lifted 92% of the fur length along the
                // normal so the fleck sits just under the fur tips.
                Vector3 p = OnEllipsoid(c, ext, dir, out n);
                p += n * fur * 0.92f;
                // Example: size 1 on a torso whose largest half-extent is 0.5 gives zR 1 and
                // radius 0.05.
                float r = (float)size * zR * 0.05f;
                Transform tt = Quad(g, "fleck", disc, hot ? pip : rim, p, n, r);
                // Cold flecks get their soot band material; hot ones get a glow disc 2.3 times
                // wider, nudged 0.01 outward so it doesn't share the fleck's depth.
                if (!hot)
                {
                    SetAlpha(tt, rim, (float)soot);
                }
                if (hot)
                {
                    Quad(g, "fleck-glow", disc, glow, p + n * 0.01f, n, r * 2.3f);
                }
            }
        }

        // Soot alpha in four bands: one shared material per band, same
        // color and queue as the soot flecks, alpha 0.40 + 0.15 * band.
        private void SetAlpha(Transform t, Material baseMat, float a)
        {
            // Example: a = 0.62 gives round(1.47) = 1 and alpha 0.55; anything up to 0.475 lands
            // in band 0 (alpha 0.40), and anything above 0.775 in band 3 (alpha 0.85).
            int idx = Mathf.Clamp(Mathf.RoundToInt((a - 0.40f) / 0.15f), 0, 3);
            Material m;
            if (!_sootA.TryGetValue(idx, out m))
            {
                m = Mat("BasicAlpha", ThreeGeo.Hex(0x241A16), 0.40f +
                        0.15f * idx);
                _sootA[idx] = m;
            }
            t.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        // ---------- crystal: the growth intruding -----------------------
        private void Crystals(ServiceMark m, Transform torso)
        {
            Vector3 c, ext;
            float fur;
            TorsoFrame(torso, out c, out ext, out fur);
            Transform g = new GameObject("crystalline-growth").transform;
            g.SetParent(torso, false);
            float h = (float)m.Hue;
            // Spike bodies are toon-shaded in the mark's hue with a 0.9 glow factor; tips use a
            // Basic material in a lighter version of the same hue.
            Material body = Toon(ThreeGeo.Col(h, 0.85, 0.58), 0.9);
            Material tip = Mat("Basic", ThreeGeo.Col(h, 0.95, 0.8), 1f);
            // One bipyramid mesh shared by every spike and tip of this mark.
            Mesh bip = Keep(Bipyramid());
            float zR = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)) * 2f;
            // The growth's root on the ellipsoid, side and height from
            // the mark.
            float gf = (float)((m.Cy - 0.50) / 0.30);
            // A negative Side puts the root on +x, any other value on -x.
            Vector3 seed = new Vector3((m.Side < 0 ? 1f : -1f) * 0.62f,
                                       -0.72f + gf * 0.25f, 0.12f);
            Vector3 sn;
            // Every spike grows from this one point and fans out by its angle.
            Vector3 mouth = OnEllipsoid(c, ext, seed, out sn);
            foreach (double[] it in m.Items)
            {
                double a = it[0];
                double lat = it[1];
                double sp = it[2];
                // Spike direction from the item's angle: a = π/2 points mostly up (0, 0.75, 0.18
                // before normalizing), a = 0 mostly toward -x and slightly down.
                Vector3 nm = new Vector3(
                    -(float)Math.Cos(a) * 0.70f, (float)Math.Sin(a) - 0.25f, 0.18f)
                    .normalized;
                // Height always exceeds the fur length by 10% before the lat term, so every spike
                // shows above the fur.
                float height = fur * 1.10f + (float)lat * zR * 5.2f;
                float width = (float)sp * zR * 4.6f;
                var s = new GameObject("spike").transform;
                s.SetParent(g, false);
                s.localPosition = mouth;
                // The bipyramid's apex is at y 1, so scale y is the spike length from the root
                // along nm.
                s.localRotation = Quaternion.FromToRotation(Vector3.up, nm);
                s.localScale = new Vector3(width, height, width);
                s.gameObject.AddComponent<MeshFilter>().sharedMesh = bip;
                s.gameObject.AddComponent<MeshRenderer>().sharedMaterial = body;
                var t = new GameObject("spike-tip").transform;
                t.SetParent(s, false);
                // The tip is a smaller copy placed 62% of the way up the spike.
                t.localPosition = new Vector3(0f, 0.62f, 0f);
                t.localScale = new Vector3(0.55f, 0.42f, 0.55f);
                t.gameObject.AddComponent<MeshFilter>().sharedMesh = bip;
                t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = tip;
            }
        }

        // ---------- orbital: tiny twin suns on capped lanes -------------
        private void Orbitals(ServiceMark m)
        {
            Transform g = new GameObject("orbital-shards").transform;
            // Parented to the view rather than the torso, so the orbit is laid out in the view's
            // own frame.
            g.SetParent(transform, false);
            float h = (float)m.Hue;
            Material faces = Toon(ThreeGeo.Col(h, 0.80, 0.72), 1.2);
            Material core = Mat("Basic", ThreeGeo.Hex(0xffffff), 1f);
            Mesh bip = Keep(Bipyramid());
            foreach (double[] it in m.Items)
            {
                double ph = it[0], rs = it[1], sz = it[2], tl = it[3];
                var s = new GameObject("shard").transform;
                s.SetParent(g, false);
                // Example: sz 10 with _S 1 gives w 0.2 and a shard scale of (0.24, 0.38, 0.24).
                float w = (float)sz * _S / 80f * 1.6f;
                s.localScale = new Vector3(w * 1.2f, w * 1.9f, w * 1.2f);
                s.gameObject.AddComponent<MeshFilter>().sharedMesh = bip;
                s.gameObject.AddComponent<MeshRenderer>().sharedMaterial = faces;
                var cr = new GameObject("core").transform;
                cr.SetParent(s, false);
                // A white core scaled to 45% of its shard.
                cr.localScale = Vector3.one * 0.45f;
                cr.gameObject.AddComponent<MeshFilter>().sharedMesh = bip;
                cr.gameObject.AddComponent<MeshRenderer>().sharedMaterial = core;
                // Animate reads these lists by index; they are only appended to, so index i
                // matches across all four.
                _orbit.Add(s);
                _orbitPh.Add((float)ph);
                _orbitRad.Add((float)rs);
                _orbitTilt.Add((float)tl);
            }
            // The thin lane trace around the orbit centre.
            var tr = new GameObject("orbit-trace").transform;
            tr.SetParent(g, false);
            tr.localPosition = _orbitC;
            // The trace is a ring scaled to 0.45 * _S and turned 90 degrees about x, centred on
            // _orbitC.
            tr.localScale = new Vector3(0.45f * _S, 0.45f * _S, 0.45f * _S);
            tr.localRotation = Quaternion.Euler(90f, 0f, 0f);
            tr.gameObject.AddComponent<MeshFilter>().sharedMesh = Keep(
                ThreeGeo.Torus(1.0, 0.012, 4, 64, Math.PI * 2.0));
            tr.gameObject.AddComponent<MeshRenderer>().sharedMaterial =
                Mat("BasicAlpha", ThreeGeo.Col(h, 0.70, 0.65), 0.18f);
        }

        // ---------- veteran: the gallery aura ---------------------------
        private void Aura(ServiceMark m)
        {
            _auraG = new GameObject("veteran-aura").transform;
            _auraG.SetParent(transform, false);
            // The glow sits behind the figure, never in its face.
            _auraC = new Vector3(0f, -0.42f * _S, 0f);
            // Initial spot 0.18 * _S behind the centre; Animate moves it to the side away from the
            // camera each frame.
            _auraG.localPosition = _auraC + new Vector3(0f, 0f, -0.18f * _S);
            float h = (float)m.Hue;
            Material ring = Mat("BasicAlpha", ThreeGeo.Col(h, 0.9, 0.72), 0.55f);
            Material hal = Mat("BasicAlpha", ThreeGeo.Col(h, 0.85, 0.62), 0.16f);
            foreach (double[] it in m.Items)
            {
                // Each item gives the wisp's roll in radians, its radius factor, and lat, which
                // times 2π is the torus's last argument and so sets its sweep.
                double tilt = it[0], rad = it[1], lat = it[2];
                var r = new GameObject("wisp").transform;
                r.SetParent(_auraG, false);
                // Wisp radius scales with _S; rad 0.6 with _S 1.08 gives 0.648.
                r.localScale = Vector3.one * (float)rad * _S;
                r.localRotation = Quaternion.Euler(
                    0f, 0f, (float)(tilt * Mathf.Rad2Deg));
                r.gameObject.AddComponent<MeshFilter>().sharedMesh = Keep(
                    ThreeGeo.Torus(1.0, 0.035, 5, 20, lat * Math.PI * 2.0));
                r.gameObject.AddComponent<MeshRenderer>().sharedMaterial = ring;
                var gl = new GameObject("wisp-glow").transform;
                gl.SetParent(r, false); // same ring, thicker tube
                gl.localScale = new Vector3(1f, 1f, 1f);
                gl.gameObject.AddComponent<MeshFilter>().sharedMesh = Keep(
                    ThreeGeo.Torus(1.0, 0.110, 5, 20, lat * Math.PI * 2.0));
                gl.gameObject.AddComponent<MeshRenderer>().sharedMaterial = hal;
            }
        }

        // ---------- group motion ----------------------------------------
        private void Animate()
        {
            for (int i = 0; i < _orbit.Count; i++)
            {
                // Phase advances 0.35 rad per second, one lap in about 18 s.
                float ph = _orbitPh[i] + _t * 0.35f;
                float rad = _orbitRad[i] * _S * 1.05f;
                // tl = 0.3 gives tilt 0 and a flat circle in the x-z plane; other values tip the
                // circle about the x axis.
                float tilt = (_orbitTilt[i] - 0.3f) * 0.9f;
                Vector3 off = new Vector3(
                    Mathf.Cos(ph) * rad,
                    Mathf.Sin(ph) * rad * Mathf.Sin(tilt),
                    Mathf.Sin(ph) * rad * Mathf.Cos(tilt));
                _orbit[i].localPosition = _orbitC + off;
                // Each shard spins about y twice per lap with a fixed 18 degree roll.
                _orbit[i].localRotation = Quaternion.Euler(
                    0f, ph * Mathf.Rad2Deg * 2f, 18f);
            }
            if (_auraG != null)
            {
                // Cheap faked billboard: the aura yaws toward the camera.
                Camera cam = Cam != null ? Cam : Camera.main;
                // Camera position in the view's local space, relative to the aura centre; without
                // any camera the aura faces +z.
                Vector3 to = cam != null
                    ? transform.InverseTransformPoint(cam.transform.position) - _auraC
                    : Vector3.forward;
                // Flattened to yaw only; a camera straight above or below leaves near-zero length,
                // so +z is used.
                to.y = 0f;
                if (to.sqrMagnitude < 0.000001f)
                {
                    to = Vector3.forward;
                }
                to.Normalize();
                // Vector3.down is the up hint, times a slow roll of 9 degrees per second; with the
                // offset below, a camera on +z and _S 1 put the aura at (0, -0.42, -0.18).
                _auraG.localRotation = Quaternion.LookRotation(to, Vector3.down) *
                                       Quaternion.Euler(0f, 0f, _t * 9f);
                // Offset away from the camera, behind the figure.
                _auraG.localPosition = _auraC - to * 0.18f * _S;
            }
        }

        // ---------- substrate -------------------------------------------
        private Transform Quad(Transform parent, string name, Mesh mesh,
                               Material mat, Vector3 p, Vector3 n, float r)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = p;
            // The mesh's forward axis is turned onto the surface normal, and r scales it
            // uniformly.
            t.localRotation = Quaternion.FromToRotation(Vector3.forward, n);
            t.localScale = new Vector3(r, r, r);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return t;
        }

        private Material Mat(string shader, Vector3 col, float alpha)
        {
            // A new material per call at queue 3050, hidden from saving and recorded for
            // OnDestroy; alpha rides in the fourth component of _Color.
            var m = new Material(BuddyLook.Shader(shader)) { renderQueue = QUEUE };
            m.hideFlags = HideFlags.DontSave;
            m.SetVector("_Color", new Vector4(col.x, col.y, col.z, alpha));
            _mats.Add(m);
            return m;
        }

        private Material Toon(Vector3 col, double glow)
        {
            var m = new Material(BuddyLook.Shader("Toon")) { renderQueue = QUEUE };
            m.hideFlags = HideFlags.DontSave;
            m.SetVector("_Color", ThreeGeo.V4(col));
            // Emission is the colour times 0.22 * glow, e.g. 0.198 for glow 0.9.
            m.SetVector("_Emissive", ThreeGeo.V4(col * (float)(0.22 * glow)));
            m.SetFloat("_NSign", 1f); // OUTWARD
            if (_fig != null && _fig.Tune != null)
            {
                // Shading tune applies only when the figure carries one.
                BuddyFigure.TuneToon(m, _fig.Tune.shade);
            }
            _mats.Add(m);
            return m;
        }

        private Mesh Keep(Mesh m)
        {
            // A null mesh passes through and is not recorded.
            if (m != null)
            {
                m.hideFlags = HideFlags.DontSave;
                _meshes.Add(m);
            }
            return m;
        }

        private static Mesh Bipyramid()
        {
            var apex = new Vector3(0f, 1f, 0f);
            var nadir = new Vector3(0f, -0.18f, 0f);
            // Four equator points at y 0.22 and radius 0.5, with the apex at y 1 and a shallow
            // nadir at y -0.18.
            var mid = new[]
            {
                new Vector3(0.5f, 0.22f, 0f), new Vector3(0f, 0.22f, 0.5f),
                new Vector3(-0.5f, 0.22f, 0f), new Vector3(0f, 0.22f, -0.5f)
            };
            var v = new List<Vector3>(24);
            var tris = new List<int>(24);
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = mid[i], b = mid[(i + 1) % 4];
                int s = v.Count;
                // Each face gets its own three vertices, 24 for 8 faces, so RecalculateNormals
                // gives flat facets.
                v.Add(a); v.Add(apex); v.Add(b);
                tris.Add(s); tris.Add(s + 1); tris.Add(s + 2);
                s = v.Count;
                // Reversed order so the lower faces wind the same way, seen from outside, as the
                // upper ones.
                v.Add(b); v.Add(nadir); v.Add(a);
                tris.Add(s); tris.Add(s + 1); tris.Add(s + 2);
            }
            var mesh = new Mesh();
            mesh.name = "mark-bipyramid";
            mesh.SetVertices(v);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private void OnDestroy()
        {
            // Destroy is not allowed outside play mode, so the editor path uses DestroyImmediate.
            bool edit = !Application.isPlaying;
            foreach (Material m in _mats)
            {
                if (m != null)
                {
                    if (edit) UnityEngine.Object.DestroyImmediate(m);
                    else UnityEngine.Object.Destroy(m);
                }
            }
            foreach (Mesh m in _meshes)
            {
                if (m != null)
                {
                    if (edit) UnityEngine.Object.DestroyImmediate(m);
                    else UnityEngine.Object.Destroy(m);
                }
            }
            _mats.Clear();
            _meshes.Clear();
        }
    }
}
