using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// Draws the world's structures. Parts that are already built are drawn solid.
    /// Parts still to come are drawn as a holographic blueprint, together with
    /// stakes and a footprint circle until the structure reaches stage 3. The view
    /// also shows the build-placement ghost.
    /// </summary>
    public sealed class StructuresView : IDisposable
    {
        /// <summary>Height of the footprint circle above the ground.</summary>
        private const float CIRCLE_LIFT = 0.07f;

        private const float CAIRN_TALL = 3.6f;

        private readonly Transform _root;
        private readonly ValeKits _K;
        private readonly Material _mSolid, _mTwin, _mHolo, _mEdge,
            _mGhostFill, _mGhostEdge;
        private readonly ValeMeshBuilder _bSolid = KitBake.Stream("structure-solid", true);
        private readonly ValeMeshBuilder _bTwin = KitBake.Stream("structure-twin", true);
        private readonly ValeMeshBuilder _bHolo = KitBake.Stream("structure-holo", true);
        private readonly ValeMeshBuilder _bEdge = KitBake.Stream("structure-edge", false);
        /// <summary>The pulsing wire material and its lane builder, used for the
        /// blueprint edges while HoloKit.Pulse is on.</summary>
        private readonly Material _mWire;
        private readonly ValeMeshBuilder _bWire = new ValeMeshBuilder("structure-wire", false, true, 2);
        private readonly WireLanes _lanes = new WireLanes();
        private ValeLook _look;
        private bool _seeOn;
        private ValeShared _v;
        private GameObject _ghost;
        private Mesh _ghostFill, _ghostEdge;
        private string _ghostKey;
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private Vector3[] _wpts = new Vector3[64];

        private sealed class Site
        {
            public int Id = -1;
            public double X = double.NaN, Y = double.NaN;
            public int Pieces = -1, Stage = -1;
            public string Bp;
            public int SolidN = -1;
            public int PartN;
            public Vector3[] Centres = new Vector3[0];
            public bool Primed, Seen, Pulse;
            public int CraftSig;
            public GameObject G;
            public Mesh MSolid, MTwin, MHolo, MEdge;
            public MeshRenderer RSolid, RTwin, RHolo, REdge;
            public Bounds Box;
            public Vector3 At;
            public float R;
        }

        private readonly List<Site> _sites = new List<Site>(8);
        private bool _ghostOk = true;

        public StructuresView(Transform parent, ValeKits kits)
        {
            _root = new GameObject("vale-structures").transform;
            _root.SetParent(parent, false);
            _K = kits;

            _mSolid = ValeMats.Make("ValeLit", "structure-lit", queue: 2000,
                blend: ValeBlend.Opaque, fog: true, zwrite: true, cull: CullMode.Off,
                owned: _owned);
            _mSolid.SetVector(ValeIds.Color, Vector4.one);
            // Rim light and see-through support for the solid parts.
            _mSolid.SetFloat(ValeIds.Rim, 1f);
            _mSolid.SetFloat(ValeIds.SeeThrough, 1f);
            _mTwin = ValeMats.Make("ValeGlow", "structure-glow", queue: 2710,
                blend: ValeBlend.NormalGlow, fog: true, zwrite: true, cull: CullMode.Off,
                owned: _owned);
            _mTwin.SetVector(ValeIds.Color, Vector4.one);
            _mTwin.SetFloat(ValeIds.Opacity, 0.45f);
            _mHolo = HoloKit.Fill("structure-holo", _owned);
            _mEdge = HoloKit.Edge("structure-holo-edge", _owned);
            _mGhostFill = HoloKit.Fill("structure-ghost", _owned);
            _mGhostEdge = HoloKit.Edge("structure-ghost-edge", _owned);
            // The wire material shares the holo edge colour.
            _mWire = HomeLook.WireMat("structure-wire", HoloKit.EDGE,
                opacity: HoloKit.EdgeOpacity(0f) * 0.55f, owned: _owned);
        }

        /// <summary>The nearest primed site whose box the ray hits within maxDist.</summary>
        /// <returns>the site id, or -1 for nothing</returns>
        public int HitSite(Ray ray, float maxDist)
        {
            int bestId = -1; float best = maxDist;
            for (int i = 0; i < _sites.Count; i++)
            {
                Site s = _sites[i]; float t;
                if (!s.Primed || !s.Box.IntersectRay(ray, out t) || t >= best) continue;
                best = t; bestId = s.Id;
            }
            return bestId;
        }

        /// <summary>Where the identified site stands, or zero if it is unknown.</summary>
        public Vector3 SiteWorld(int id)
        {
            Site s = Find(id); return s == null ? Vector3.zero : s.At;
        }

        public int SolidOf(int id) { Site s = Find(id); return s == null ? -1 : s.SolidN; }

        public int PartsOf(int id) { Site s = Find(id); return s == null ? -1 : s.PartN; }

        /// <summary>The number of the site's holo triangles, or -1 if it is unbuilt.</summary>
        public int HoloTris(int id)
        {
            Site s = Find(id);
            if (s == null || s.MHolo == null) return -1;
            return s.MHolo.vertexCount == 0 || s.MHolo.subMeshCount == 0
                ? 0 : (int)(s.MHolo.GetIndexCount(0) / 3u);
        }

        public int Count { get { return _sites.Count; } }

        private Site Find(int id)
        {
            for (int i = 0; i < _sites.Count; i++) if (_sites[i].Id == id) return _sites[i];
            return null;
        }

        /// <summary>The yaw that faces from the point toward the world centre
        /// (0.5, 0.5). At the centre itself the yaw is 0.</summary>
        public static double YawOf(double ux, double uy)
            { double dx = 0.5 - ux, dy = 0.5 - uy;
              return dx * dx + dy * dy < 1e-10 ? 0.0 : Math.Atan2(dx, dy); }

        public void Update(float dt, float t, ValeRunner run, ValeWorld W,
                           ValeMath.Terrain terrain, ValeStage stage, TouchFx fx)
        {
            if (run == null || W == null) return;
            FollowLook(stage, run);
            _v = run.Vale;
            var all = run.Vale.Structures;
            // This is a mark-and-sweep pass. Every site is unmarked here, and each structure still
            // in the world re-marks its site. The reverse loop below then destroys whatever stayed
            // unmarked, including sites whose structures are now null entries.
            for (int i = 0; i < _sites.Count; i++) _sites[i].Seen = false;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    Structure st = all[i];
                    if (st == null) continue;
                    Site s = Find(st.Id);
                    if (s == null) { s = NewSite(st.Id); _sites.Add(s); }
                    s.Seen = true;
                    // A crafted bridge's look also depends on the shared state, which
                    // BridgeLook.ViewSig summarises. Other sites use 0.
                    int sig = st.Bp == "bridge"
                        ? BridgeLook.ViewSig(_v, st) : 0;
                    // Bake only when something the parts depend on changed.
                    if (!s.Primed || st.Pieces != s.Pieces || st.Stage != s.Stage
                        || st.X != s.X || st.Y != s.Y || st.Bp != s.Bp
                        || s.Pulse != HoloKit.Pulse || s.CraftSig != sig)
                    {
                        // The old values are captured before Bake overwrites them, so that
                        // Celebrate can compare the previous progress with the new progress.
                        bool first = !s.Primed;
                        int oldPieces = s.Pieces, oldStage = s.Stage, oldSolid = s.SolidN;
                        string oldBp = s.Bp;
                        Bake(s, st, W, terrain);
                        // A changed blueprint is a replacement, not progress, so it
                        // is not celebrated.
                        if (!first && fx != null && oldBp == st.Bp)
                            Celebrate(s, st, oldPieces, oldStage, oldSolid, fx);
                    }
                }

            // The loop runs backwards so that RemoveAt does not shift the indices of sites that
            // have not been visited yet.
            for (int i = _sites.Count - 1; i >= 0; i--)
                if (!_sites[i].Seen) { Kill(_sites[i]); _sites.RemoveAt(i); }

            // The holo opacity is recomputed every frame from t.
            _mHolo.SetFloat(ValeIds.Opacity, HoloKit.FillOpacity(t));
            _mEdge.SetFloat(ValeIds.Opacity, HoloKit.EdgeOpacity(t));
            // While pulsing, the wire material follows the edge opacity.
            if (HoloKit.Pulse)
            {
                _mWire.SetFloat(ValeIds.Opacity,
                    HoloKit.EdgeOpacity(t) * 0.55f);
                HomeLook.SetPulse(_mWire, true);
            }
            if (_ghost != null && _ghost.activeSelf)
            {
                _mGhostFill.SetFloat(ValeIds.Opacity, HoloKit.FillRaw(t * 1.6f) + 0.08f);
                _mGhostEdge.SetFloat(ValeIds.Opacity, HoloKit.EdgeOpacity(t * 1.6f) + 0.1f);
            }
        }

        private void FollowLook(ValeStage stage, ValeRunner run)
        {
            if (stage == null) return;
            ValeLook lk = stage.Look;
            if (lk != null && lk != _look)
            {
                _look = lk;
                _mSolid.SetVector(ValeIds.Color, ThreeCol.Int(lk.Flora));
                _mTwin.SetFloat(ValeIds.Opacity, 0.45f + (float)lk.Glow * 0.55f);
            }
            // See-through is on when the stage asks for it outside parity mode and
            // there are residents. The keyword is only switched when this changes.
            bool want = !stage.Fx.parity && stage.Fx.seeThrough && run.Residents.Count > 0;
            if (want != _seeOn)
            {
                _seeOn = want;
                if (want) _mSolid.EnableKeyword("_VALE_SEE");
                else _mSolid.DisableKeyword("_VALE_SEE");
            }
        }

        private Site NewSite(int id)
        {
            var s = new Site { Id = id };
            s.G = new GameObject("structure" + id);
            s.G.transform.SetParent(_root, false);
            s.MSolid = Keep(new Mesh { name = "structure-solid" });
            s.MTwin = Keep(new Mesh { name = "structure-twin" });
            s.MHolo = Keep(new Mesh { name = "structure-holo" });
            s.MEdge = Keep(new Mesh { name = "structure-edge" });
            s.MSolid.MarkDynamic(); s.MHolo.MarkDynamic(); s.MEdge.MarkDynamic();
            s.RSolid = Child(s.G.transform, "solid", s.MSolid, _mSolid);
            s.RTwin = Child(s.G.transform, "glow", s.MTwin, _mTwin);
            s.RHolo = Child(s.G.transform, "blueprint", s.MHolo, _mHolo);
            s.REdge = Child(s.G.transform, "blueprint-edges", s.MEdge, _mEdge);
            return s;
        }

        private Mesh Keep(Mesh m) { _owned.Add(m); return m; }

        private static MeshRenderer Child(Transform parent, string name, Mesh mesh, Material mat)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rd = g.AddComponent<MeshRenderer>();
            rd.sharedMaterial = mat;
            rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rd.receiveShadows = false;
            return rd;
        }

        private void Kill(Site s)
        {
            if (s.G != null) ThreeToUnity.Kill(s.G);
            foreach (var m in new[] { s.MSolid, s.MTwin, s.MHolo, s.MEdge })
                if (m != null) { _owned.Remove(m); ThreeToUnity.Kill(m); }
        }

        /// <summary>A part's kit mesh. Hearth blocks come from HomeLook, and scenery
        /// and forage come from the world's kits. Null if the source is absent.</summary>
        private KitMeshData Piece(StructurePart p)
        {
            if (p.HearthKit) return HomeLook.Piece(p.Kit);
            if (_K == null) return null;
            return p.Scenery ? _K.Scenery(p.Kit) : (_K.Forage == null ? null : _K.Forage.Get(p.Kit));
        }

        /// <summary>A deterministic per-part phase in [0, 1), taken from an integer
        /// hash of the part index.</summary>
        private static float PhaseOf(int i)
        {
            int h = (i + 3) * unchecked((int)0x9E3779B1);
            return (((uint)(h ^ (h >> 15))) & 0xffff) / 65536f;
        }

        private void Bake(Site s, Structure st, ValeWorld W, ValeMath.Terrain terrain)
        {
            if (st.Bp == "bridge") { BakeBridge(s, st, W, terrain); return; }
            BlueprintSpec spec = World2DBuild.Of(st.Bp);
            double span = W.Span;
            double ox = (st.X - 0.5) * span;
            double oz = W.Cz + (st.Y - 0.5) * span;
            double ground = terrain != null ? terrain.Y(ox, oz) : 0.0;
            // The whole site rides on one yaw that faces the world interior.
            KitBake.Frame f = KitBake.Frame.At(ox, oz, ground,
                                               YawOf(st.X, st.Y), terrain);
            StructurePart[] parts = StructureParts.Of(st.Bp);
            int solid = StructureParts.Solid(st.Bp, st.Pieces);
            bool pulse = HoloKit.Pulse;
            KitBake.Reset(_bSolid);
            KitBake.Reset(_bTwin);
            KitBake.Reset(_bHolo);
            KitBake.Reset(_bEdge);
            KitBake.Reset(_bWire);
            _lanes.Clear();

            var bounds = new Bounds();
            bool boxed = false;
            // Centres is reallocated only when the part count changes, so rebakes of the same
            // blueprint reuse the array. Every index is written before any kit lookup that could
            // be skipped, so a part with no mesh still has a centre for Celebrate.
            if (s.Centres.Length != parts.Length) s.Centres = new Vector3[parts.Length];

            for (int i = 0; i < parts.Length; i++)
            {
                StructurePart p = parts[i];
                KitMeshData data = Piece(p);
                double y0 = KitBake.PartY(ref f, p);
                // The part offset is rotated by the frame's cos/sin yaw. Z is negated, matching
                // the other world conversions in this class; for example, a site at oz = 10 ends
                // up at Unity z = -10.
                s.Centres[i] = new Vector3(
                    (float)(f.X + p.X * f.C + p.Z * f.S), (float)(y0 + p.Y),
                    (float)-(f.Z - p.X * f.S + p.Z * f.C));
                if (data == null) continue;

                ThreeXform xf = KitBake.Xf(p);
                // Parts are ordered, and the first `solid` of them are built. With 5 parts and
                // solid = 2, parts 0 and 1 are drawn solid and parts 2 to 4 as blueprint.
                if (i < solid)
                {
                    KitBake.Tris(_bSolid, data, xf, ref f, y0, p.Y, 0, Color.white, 0f,
                                 ref bounds, ref boxed);
                    // Scenery parts may carry a glow mesh, whose kit name is the
                    // part's kit name followed by "_glow".
                    KitMeshData glow = p.Scenery && _K != null
                        ? _K.Scenery(p.Kit + "_glow") : null;
                    if (glow != null)
                        KitBake.Tris(_bTwin, glow, xf, ref f, y0, p.Y, 2,
                                     new Color(0.9f, 0.95f, 1f, 1f), 0f, ref bounds, ref boxed);
                }
                else
                {
                    KitBake.Tris(_bHolo, data, xf, ref f, y0, p.Y, 1, Color.white, PhaseOf(i), ref bounds, ref boxed);
                    // Unbuilt parts get edges. While pulsing, these are drawn as wire lanes.
                    if (pulse) WireEdges(data, xf, ref f, y0, p.Y);
                    else KitBake.Edges(_bEdge, data, xf, ref f, y0, p.Y);
                }
            }

            // Until the structure is finished (stage 3), it shows stakes and the
            // footprint circle.
            float R = spec != null ? (float)spec.R : 2f;
            if (st.Stage < 3)
            {
                Stakes(s, st, ref f, R, ref bounds, ref boxed);
                if (pulse) WireCircle(ref f, R, 40, 0.07f);
                else KitBake.Circle(_bEdge, ref f, R, 40, 0.07f);
            }

            // The lanes collected during the bake are patched over the whole wire builder in one
            // go, so this must run after every WireEdges and WireCircle call.
            if (pulse) _lanes.Patch(_bWire, 0, _bWire.Count);
            ValeMeshBuilder edgeSrc = pulse ? _bWire : _bEdge;
            KitBake.Into(s.MSolid, _bSolid, MeshTopology.Triangles);
            KitBake.Into(s.MTwin, _bTwin, MeshTopology.Triangles);
            KitBake.Into(s.MHolo, _bHolo, MeshTopology.Triangles);
            KitBake.Into(s.MEdge, edgeSrc, MeshTopology.Lines);
            // The edge renderer swaps material together with its mesh source. Otherwise wire-lane
            // vertices would be drawn with the plain edge material, or the reverse.
            s.REdge.sharedMaterial = pulse ? _mWire : _mEdge;
            // Recording the pulse state lets a later toggle of HoloKit.Pulse show up as a
            // difference in Update and force a rebake.
            s.Pulse = pulse;
            // Renderers with empty meshes are disabled. A fully built site therefore draws no
            // blueprint, and an unstarted one draws no solid.
            s.RSolid.enabled = !_bSolid.Empty;
            s.RTwin.enabled = !_bTwin.Empty;
            s.RHolo.enabled = !_bHolo.Empty;
            s.REdge.enabled = !edgeSrc.Empty;

            s.At = new Vector3((float)ox, (float)ground, (float)-oz);
            // The pick box starts as a footprint-sized column centred at half its height. Cairns
            // use the taller CAIRN_TALL height instead of 1.4. For example, with R = 2 the base
            // box is 3.4 × 1.4 × 3.4.
            var box = new Bounds(
                s.At + Vector3.up * ((st.Bp == "cairn" ? CAIRN_TALL : 1.4f) * 0.5f),
                new Vector3(R * 1.7f, st.Bp == "cairn" ? CAIRN_TALL : 1.4f, R * 1.7f));
            // The hull widens to cover any parts that stray past the footprint.
            if (boxed) box.Encapsulate(bounds);
            box.Expand(0.3f);
            s.Box = box;
            s.R = R;
            // These stored values are the exact fields that Update compares, so each must be
            // written from the same Structure fields that Update reads.
            s.Id = st.Id; s.Bp = st.Bp; s.X = st.X; s.Y = st.Y;
            s.Pieces = st.Pieces; s.Stage = st.Stage; s.SolidN = solid;
            s.PartN = parts.Length;
            s.Primed = true;
        }

        /// <summary>A crafted bridge's look, baked by BridgeLook from the shared
        /// state. It has no stakes or footprint circle.</summary>
        private void BakeBridge(Site s, Structure st, ValeWorld W, ValeMath.Terrain terrain)
        {
            StructurePart[] parts = StructureParts.Of(st.Bp);
            int solid = StructureParts.Solid(st.Bp, st.Pieces);
            bool pulse = HoloKit.Pulse;
            KitBake.Reset(_bSolid);
            KitBake.Reset(_bTwin);
            KitBake.Reset(_bHolo);
            KitBake.Reset(_bEdge);
            KitBake.Reset(_bWire);
            _lanes.Clear();
            var bounds = new Bounds();
            bool boxed = false;
            if (s.Centres.Length != parts.Length) s.Centres = new Vector3[parts.Length];

            ValeShared B = _v;
            // Without shared state the bridge bakes nothing, and every renderer is disabled below.
            // The site is still primed so that it can be picked by its fixed box.
            if (B != null)
                BridgeLook.Bake(B, st, W, terrain, solid,
                    _bSolid, _bTwin, _bHolo, _bEdge, _bWire, _lanes, pulse,
                    s.Centres, ref bounds, ref boxed);

            if (pulse) _lanes.Patch(_bWire, 0, _bWire.Count);
            ValeMeshBuilder edgeSrc = pulse ? _bWire : _bEdge;
            KitBake.Into(s.MSolid, _bSolid, MeshTopology.Triangles);
            KitBake.Into(s.MTwin, _bTwin, MeshTopology.Triangles);
            KitBake.Into(s.MHolo, _bHolo, MeshTopology.Triangles);
            KitBake.Into(s.MEdge, edgeSrc, MeshTopology.Lines);
            s.REdge.sharedMaterial = pulse ? _mWire : _mEdge;
            s.Pulse = pulse;
            s.RSolid.enabled = !_bSolid.Empty;
            s.RTwin.enabled = !_bTwin.Empty;
            s.RHolo.enabled = !_bHolo.Empty;
            s.REdge.enabled = !edgeSrc.Empty;

            double ox = (st.X - 0.5) * W.Span, oz = W.Cz + (st.Y - 0.5) * W.Span;
            double ground = terrain != null ? terrain.Y(ox, oz) : 0.0;
            s.At = new Vector3((float)ox, (float)ground, (float)-oz);
            BlueprintSpec spec = World2DBuild.Of(st.Bp);
            float R = spec != null ? (float)spec.R : 4.5f;
            var box = new Bounds(s.At + Vector3.up * 0.7f, new Vector3(2.4f, 1.4f, 2.4f));
            if (boxed) box.Encapsulate(bounds);
            box.Expand(0.3f);
            s.Box = box;
            s.R = R;
            s.Id = st.Id; s.Bp = st.Bp; s.X = st.X; s.Y = st.Y;
            s.Pieces = st.Pieces; s.Stage = st.Stage; s.SolidN = solid;
            s.PartN = parts.Length;
            s.Primed = true;
            // This is the signature the look was baked from.
            s.CraftSig = BridgeLook.ViewSig(B, st);
        }

        /// <summary>One part's edge chains. They are moved through the part's
        /// transform and the site frame into world space, then laid down as
        /// continuous wire lanes.</summary>
        private void WireEdges(KitMeshData k, ThreeXform xf, ref KitBake.Frame f,
                               double y0, double yOff)
        {
            HoloWire w = HoloWire.Of(k);
            if (w == null) return;
            float code = HomeLook.Code(0, 0, 0);
            for (int c = 0; c < w.Chains; c++)
            {
                int first = w.First[c], n = w.Count[c];
                if (n < 2) continue;
                // The scratch buffer only grows, at least doubling each time, so long chains cause
                // few reallocations. A 100-point chain with 64 slots grows the buffer to 128.
                if (_wpts.Length < n) _wpts = new Vector3[Math.Max(n, _wpts.Length * 2)];
                float length = 0f;
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = w.P[first + i];
                    double tx, ty, tz;
                    xf.Point(p.x, p.y, p.z, out tx, out ty, out tz);
                    double u = f.X + tx * f.C + tz * f.S;
                    double v = f.Z - tx * f.S + tz * f.C;
                    _wpts[i] = new Vector3((float)u, (float)(y0 + ty + yOff),
                                           (float)-v);
                    // The running polyline length is handed to the lane, presumably for placing
                    // the pulse along it.
                    if (i > 0) length += (_wpts[i] - _wpts[i - 1]).magnitude;
                }
                HomeBake.Lane(_bWire, _wpts, n, length, code, Color.white, _lanes, null);
            }
        }

        /// <summary>The footprint circle drawn as two-point wire lanes, each point
        /// lifted above the terrain height at its position.</summary>
        private void WireCircle(ref KitBake.Frame f, double r, int segs, float lift)
        {
            float code = HomeLook.Code(0, 0, 0);
            // The step of 2 means only every other segment is drawn, so the circle appears dashed:
            // with 40 segments there are 20 lanes. Because k + j never reaches segs, no dash wraps
            // back to angle 0.
            for (int k = 0; k < segs; k += 2)
            {
                // One lane per pair of segment points, in world space.
                for (int j = 0; j < 2; j++)
                {
                    double an = (k + j) * 2.0 * Math.PI / segs;
                    double hx = Math.Cos(an) * r, hy = Math.Sin(an) * r;
                    double wx = f.X + hx * f.C + hy * f.S;
                    double wz = f.Z - hx * f.S + hy * f.C;
                    // Each dash end follows the terrain height where it lands. Without terrain,
                    // both ends use the frame's base height.
                    double wy = f.T != null ? f.T.Y(wx, wz) : f.BaseY;
                    _wpts[j] = new Vector3((float)wx, (float)(wy + lift), (float)-wz);
                }
                HomeBake.Lane(_bWire, _wpts, 2, (_wpts[1] - _wpts[0]).magnitude,
                              code, Color.white, null, null);
            }
        }

        private void Stakes(Site s, Structure st, ref KitBake.Frame f, float R,
                            ref Bounds box, ref bool boxed)
        {
            KitMeshData stick = _K != null && _K.Forage != null ? _K.Forage.Get("stick") : null;
            if (stick == null) return;
            foreach (StructurePart q in StructureParts.Stakes(R, st.Id))
                KitBake.Tris(_bSolid, stick, KitBake.Xf(q), ref f, KitBake.PartY(ref f, q), q.Y, 0,
                             Color.white, 0f, ref box, ref boxed);
        }

        /// <summary>Effects for construction progress. New pieces sparkle on the
        /// parts that just became solid. A stage step below 3 pulses, and reaching
        /// stage 3 plays a larger ring of pulses and sparkles.</summary>
        private void Celebrate(Site s, Structure st, int oldPieces, int oldStage,
                               int oldSolid, TouchFx fx)
        {
            if (st.Pieces > oldPieces)
            {
                // This bake's new solid parts are the ones just past the old count.
                bool bloomed = false;
                // At most two new parts sparkle per bake, starting at the old solid count, which
                // is clamped to 0 because SolidN starts at -1. The bound on the Centres length
                // guards against a part list that has shrunk.
                for (int i = Math.Max(0, oldSolid);
                     i < s.SolidN && i < oldSolid + 2 && i < s.Centres.Length; i++)
                {
                    fx.Sparkles(s.Centres[i] + Vector3.up * 0.3f, HoloKit.SPARK, 7, 1.5f);
                    bloomed = true;
                }
                // If no part became solid, for example when the extra pieces have not yet crossed
                // a part threshold, a smaller sparkle at the site still marks the progress.
                if (!bloomed) fx.Sparkles(s.At + Vector3.up * 1.1f, HoloKit.SPARK, 5, 1.4f);
            }
            if (st.Stage > oldStage && st.Stage < 3)
                fx.Pulse(s.At, TouchFx.GOLD, 0.8f, s.R + 2.4f, 1.1f, 0.8f);
            // Completion is checked as a crossing rather than equality, so a jump of several
            // stages still celebrates exactly once.
            if (st.Stage >= 3 && oldStage < 3)
            {
                fx.Pulse(s.At, TouchFx.GOLD, 1f, s.R + 5f, 1.6f, 0.9f);
                fx.Pulse(s.At, TouchFx.MINT, 0.6f, s.R + 3f, 1.1f, 0.7f);
                fx.Sparkles(s.At + Vector3.up * 2f, TouchFx.GOLD, 16, 2.6f);
                fx.Sparkles(s.At + Vector3.up * 1.2f, TouchFx.MINT, 8, 1.8f);
            }
        }

        /// <summary>The build-placement preview: the blueprint's holographic shell
        /// at the given point. It is tinted normally on an allowed spot and as
        /// blocked otherwise. Pass a null key to hide it.</summary>
        public void Ghost(string key, double ux, double uy, ValeWorld W,
                          ValeMath.Terrain terrain, bool ok)
        {
            if (key == null || W == null)
            {
                if (_ghost != null) _ghost.SetActive(false);
                return;
            }
            if (_ghost == null)
            {
                _ghost = new GameObject("structure-ghost");
                _ghost.transform.SetParent(_root, false);
                _ghostFill = Keep(new Mesh { name = "structure-ghost" });
                _ghostEdge = Keep(new Mesh { name = "structure-ghost-edge" });
                Child(_ghost.transform, "ghost", _ghostFill, _mGhostFill);
                Child(_ghost.transform, "ghost-edges", _ghostEdge, _mGhostEdge);
            }
            // The ghost mesh is rebaked only when the blueprint key changes, and moving the ghost
            // costs no bake. Hiding it leaves the key in place, so showing the same blueprint
            // again reuses the mesh.
            if (key != _ghostKey) { _ghostKey = key; BakeGhost(key); }
            // The tint is also reapplied when the ghost reappears. This covers a change of
            // placement state while it was hidden, and on first creation it sets the initial
            // colours.
            if (ok != _ghostOk || !_ghost.activeSelf)
            {
                _ghostOk = ok;
                _mGhostFill.SetVector(ValeIds.Color, ok ? HoloKit.FILL : HoloKit.BLOCKED);
                _mGhostEdge.SetVector(ValeIds.Color, ok ? HoloKit.EDGE : HoloKit.BLOCKED);
            }
            _ghost.SetActive(true);
            _ghost.transform.localPosition = ResidentView.UnitToUnity(W, terrain, ux, uy);
            // The ghost uses the same interior-facing yaw that the placed site will carry.
            _ghost.transform.localRotation = Quaternion.Euler(
                0f, (float)(-YawOf(ux, uy) * Mathf.Rad2Deg), 0f);
        }

        /// <summary>Whether the build ghost is currently shown.</summary>
        public bool GhostShown { get { return _ghost != null && _ghost.activeSelf; } }

        /// <summary>Bakes every part of the blueprint as holo fill and edges, plus
        /// its footprint circle.</summary>
        private void BakeGhost(string key)
        {
            StructurePart[] parts = StructureParts.Of(key);
            // The ghost is baked at the origin with zero yaw and no terrain. Position and facing
            // come entirely from the transform in Ghost, so the mesh is independent of where it is
            // shown.
            KitBake.Frame f = KitBake.Frame.At(0, 0, 0, 0, null);
            KitBake.Reset(_bHolo);
            KitBake.Reset(_bEdge);
            var bounds = new Bounds();
            bool boxed = false;
            for (int i = 0; i < parts.Length; i++)
            {
                StructurePart p = parts[i];
                KitMeshData data = Piece(p);
                if (data == null) continue;
                ThreeXform xf = KitBake.Xf(p);
                KitBake.Tris(_bHolo, data, xf, ref f, 0, p.Y, 1, Color.white,
                             PhaseOf(i), ref bounds, ref boxed);
                KitBake.Edges(_bEdge, data, xf, ref f, 0, p.Y);
            }
            BlueprintSpec spec = World2DBuild.Of(key);
            KitBake.Circle(_bEdge, ref f, spec != null ? spec.R : 2.0, 40, 0.07f);
            KitBake.Into(_ghostFill, _bHolo, MeshTopology.Triangles);
            KitBake.Into(_ghostEdge, _bEdge, MeshTopology.Lines);
        }

        public void Dispose()
        {
            // Every owned material and mesh is destroyed here, including the meshes of live sites.
            // Site clean-up in Kill removes its meshes from this list, so none is destroyed twice.
            for (int i = _owned.Count - 1; i >= 0; i--) ThreeToUnity.Kill(_owned[i]);
            _owned.Clear();
            _sites.Clear();
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }
    }
}
