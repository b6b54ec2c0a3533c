/*
 * Keeps one set of meshes for each structure in the vale's structure list and rebuilds a
 * structure's meshes only when something it draws from has changed. Update marks every slot
 * unseen, walks run.Vale.Structures, creates slots for new ids and compares each slot's stored
 * state with the structure's. On a change it calls Bake or BakeBridge, then celebrates the
 * progress through TouchFx, and finally destroys the slots that were not seen. All bakes, and the
 * ghost bake, share the same scratch builders: each bake resets them, fills them and copies them
 * into that slot's own meshes. Materials are shared by every slot, so the opacity and colour
 * changes made in Update and FollowLook reach all structures at once.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using Math = System.Math;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using ValeStage = Buddies.Habitat.Stage.ValeStage;

namespace Buddies.Evolution.View.Live
{
    /// <summary>The valley's structures: one keyed slot per building, re-baked
    /// whenever its pieces, stage, position or blueprint change. Finished pieces
    /// draw solid (with an optional glow twin), unfinished ones as a pulsing
    /// holo with edges, and a building below stage 3 lays its stakes and ring.
    /// Progress is celebrated with sparkles and pulses. A separate ghost shows
    /// the blueprint being placed.</summary>
    public sealed class StructuresView : IDisposable
    {
        /// <summary>
        /// Parent of every slot object and of the ghost. Destroying it in Dispose takes all of them
        /// down.
        /// </summary>
        readonly Transform _root;
        readonly ValeKits _K;
        /// <summary>
        /// Shared by every slot. Setting a property here changes how every structure draws.
        /// </summary>
        readonly Material _mSolid, _mTwin, _mHolo, _mEdge, _mGhostFill, _mGhostEdge;
        /// <summary>
        /// Scratch builders reused by every bake. Their contents only matter between a Reset and
        /// the KitBake.Into calls that copy them into a slot's meshes.
        /// </summary>
        readonly ValeMeshBuilder _bSolid, _bTwin, _bHolo, _bEdge;
        readonly Material _mWire;           // the lane material used while the holo pulses
        readonly ValeMeshBuilder _bWire;    // the lane vertices, while it's up
        /// <summary>
        /// Compared by reference in FollowLook, so the tint and glow are rewritten only when
        /// stage.Look becomes a different object.
        /// </summary>
        ValeLook _look;
        /// <summary>
        /// Mirrors whether _VALE_SEE is enabled on _mSolid, so the keyword is toggled only when the
        /// wanted state flips.
        /// </summary>
        bool _seeOn;
        /// <summary>
        /// The vale from the latest Update. BakeBridge reads it, and it stays null until Update has
        /// run once with a runner.
        /// </summary>
        ValeShared _v;
        GameObject _ghost;
        Mesh _ghostFill, _ghostEdge;
        /// <summary>
        /// Blueprint key currently baked into the ghost meshes. BakeGhost runs again only when
        /// Ghost receives a different key.
        /// </summary>
        string _ghostKey;
        /// <summary>
        /// Last tint state applied to the ghost materials. The ghost is recoloured when this
        /// differs or the ghost was hidden.
        /// </summary>
        bool _ghostOk = true;
        /// <summary>
        /// Every mesh and material this view creates. Dispose destroys them all, and Kill removes a
        /// slot's meshes from it first.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Lanes gathered during a pulsing bake. They are patched into _bWire once all of that
        /// bake's lanes exist.
        /// </summary>
        readonly WireLanes _lanes = new WireLanes();
        /// <summary>
        /// One slot per structure id. Slot searches it linearly, which suits a handful of
        /// buildings.
        /// </summary>
        readonly List<Site> _sites = new List<Site>(8);
        /// <summary>
        /// Height of the footprint ring above the ground, so it does not clip into the terrain.
        /// </summary>
        const float CIRCLE_LIFT = 0.07f;
        const float CAIRN_TALL = 3.6f; // the cairn's total height
        /// <summary>
        /// Point buffer shared by WireEdges and WireCircle. It grows to max(n, double its length)
        /// and never shrinks.
        /// </summary>
        Vector3[] _wpts = new Vector3[64];

        /// <summary>
        /// Everything remembered from a structure's last bake. Update compares it with the live
        /// structure to decide whether to rebake.
        /// </summary>
        sealed class Site
        {
            public int Id = -1;
            /// <summary>
            /// NaN never compares equal, so an unbaked slot always differs from any position.
            /// </summary>
            public double X = double.NaN, Y = double.NaN;
            public string Bp;
            public int PartN;
            /// <summary>
            /// -1 marks "never baked". Celebrate clamps oldSolid with Math.Max(0, …) for that
            /// reason.
            /// </summary>
            public int Pieces = -1, Stage = -1, SolidN = -1;
            /// <summary>
            /// Set at the end of a bake. HitSite ignores slots that are not primed, and Update
            /// forces a bake for them.
            /// </summary>
            public bool Primed;
            /// <summary>
            /// Mark-and-sweep flag: it is cleared at the top of Update and set for every listed
            /// structure. Slots still unset afterwards are destroyed.
            /// </summary>
            public bool Seen;
            /// <summary>
            /// The HoloKit.Pulse value at the last bake. When the global flag flips, the slot
            /// rebakes so its edges switch between wire lanes and plain lines.
            /// </summary>
            public bool Pulse;
            /// <summary>
            /// Bridge view signature stored by BakeBridge. Non-bridges keep the default 0, which
            /// matches the 0 that Update computes for them.
            /// </summary>
            public int CraftSig;
            public GameObject G;
            public Mesh MSolid, MTwin, MHolo, MEdge;
            public MeshRenderer RSolid, RTwin, RHolo, REdge;
            /// <summary>
            /// World-space box used for picking by HitSite.
            /// </summary>
            public Bounds Box;
            public Vector3 At;
            public float R;
            /// <summary>
            /// Refilled on each bake. Celebrate reads it to place sparkles on parts that have just
            /// become solid.
            /// </summary>
            public Vector3[] Centres = new Vector3[0]; // per blueprint part, world position of its centre
        }

        /// <summary>
        /// Creates the root object and the shared materials and builders. The glow material starts
        /// at 0.45 opacity, the same base that FollowLook adds the look's glow to.
        /// </summary>
        public StructuresView(Transform parent, ValeKits kits)
        {
            _root = new GameObject("vale-structures").transform;
            _root.SetParent(parent, false);
            _K = kits;
            _mSolid = ValeMats.Make("ValeLit", "structure-lit", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _mSolid.SetVector(ValeIds.Color, Vector4.one);
            _mSolid.SetFloat(ValeIds.Rim, 1f);
            _mSolid.SetFloat(ValeIds.SeeThrough, 1f);
            _mTwin = ValeMats.Make("ValeGlow", "structure-glow", 2710, ValeBlend.NormalGlow, true, false, CullMode.Off, _owned);
            _mTwin.SetVector(ValeIds.Color, Vector4.one);
            _mTwin.SetFloat(ValeIds.Opacity, 0.45f);
            _mHolo = HoloKit.Fill("structure-holo", _owned);
            _mEdge = HoloKit.Edge("structure-holo-edge", _owned);
            _mGhostFill = HoloKit.Fill("structure-ghost", _owned);
            _mGhostEdge = HoloKit.Edge("structure-ghost-edge", _owned);
            _bSolid = KitBake.Stream("structure-solid", true);
            _bTwin = KitBake.Stream("structure-twin", true);
            _bHolo = KitBake.Stream("structure-holo", true);
            _bEdge = KitBake.Stream("structure-edge", false);
            // The wire material's starting opacity uses the same 0.55 factor that Update applies
            // each frame while pulsing.
            _mWire = HomeLook.WireMat("structure-wire", HoloKit.EDGE, HoloKit.EdgeOpacity(0f) * 0.55f, _owned);
            _bWire = new ValeMeshBuilder("structure-wire", false, true, 2);
        }

        // The nearest baked slot whose box the ray enters within maxDist.
        public int HitSite(Ray ray, float maxDist)
        {
            int best = -1;
            // Seeding bestT with maxDist discards farther hits. The method returns -1 when no
            // primed box is hit.
            float bestT = maxDist;
            for (int i = 0; i < _sites.Count; i++)
            {
                Site s = _sites[i];
                float t;
                if (s.Primed && s.Box.IntersectRay(ray, out t) && t < bestT) { bestT = t; best = s.Id; }
            }
            return best;
        }

        /// <summary>
        /// Each of these lookups returns zero or -1 for an unknown id instead of throwing.
        /// </summary>
        public Vector3 SiteWorld(int id) { Site s = Slot(id); return s != null ? s.At : Vector3.zero; }
        public int SolidOf(int id) { Site s = Slot(id); return s != null ? s.SolidN : -1; }
        public int PartsOf(int id) { Site s = Slot(id); return s != null ? s.PartN : -1; }
        /// The holo triangle count last baked, -1 = no site, 0 = an empty holo mesh.
        public int HoloTris(int id)
        {
            Site s = Slot(id);
            // Counts the indices of submesh 0 and divides by 3; for example, 36 indices give 12
            // triangles.
            return s == null || s.MHolo == null ? -1 : s.MHolo.vertexCount == 0 || s.MHolo.subMeshCount == 0 ? 0 : (int)(s.MHolo.GetIndexCount(0) / 3);
        }
        public int Count { get { return _sites.Count; } }

        /// <summary>
        /// Returns null when no slot has this id.
        /// </summary>
        Site Slot(int id) { for (int i = 0; i < _sites.Count; i++) if (_sites[i].Id == id) return _sites[i]; return null; }

        /// <summary>
        /// Yaw that turns a building at unit position (ux, uy) to face the valley centre (0.5,
        /// 0.5). At (0.5, 0) dx = 0 and dy = 0.5, giving 0. At (0, 0.5) dx = 0.5 and dy = 0, giving
        /// π/2. Within 1e-5 of the centre (squared distance under 1e-10) it returns a fixed 0.
        /// </summary>
        public static double YawOf(double ux, double uy)
        {
            double dx = 0.5 - ux, dy = 0.5 - uy;
            return dx * dx + dy * dy < 1e-10 ? 0.0 : Math.Atan2(dx, dy);
        }

        public void Update(float dt, float t, ValeRunner run, ValeWorld W, ValeMath.Terrain terrain, ValeStage stage, TouchFx fx)
        {
            // Without a runner or a world nothing changes, not even the holo opacity animation.
            if (run == null || W == null)
            {
                return;
            }
            // Runs before any bake, so the shared materials already carry the current look when
            // meshes are rebuilt.
            FollowLook(stage, run);
            _v = run.Vale;
            List<Structure> inns = run.Vale.Structures;
            for (int i = 0; i < _sites.Count; i++)
            {
                _sites[i].Seen = false;
            }
            if (inns != null)
            {
                for (int k = 0; k < inns.Count; k++)
                {
                    Structure st = inns[k];
                    // A null entry marks no slot, so it never keeps a slot alive.
                    if (st == null)
                    {
                        continue;
                    }
                    Site s = Slot(st.Id);
                    if (s == null)
                    {
                        s = NewSite(st.Id);
                        _sites.Add(s);
                    }
                    s.Seen = true;
                    // Only bridges have a view signature. Everything else uses 0 so the CraftSig
                    // check stays quiet for them.
                    int sig = st.Bp == "bridge" ? BridgeLook.ViewSig(_v, st) : 0;
                    // Positions are compared exactly. Any change in pieces, stage, position,
                    // blueprint, global pulse mode or bridge signature triggers a full rebake.
                    if (!s.Primed || st.Pieces != s.Pieces || st.Stage != s.Stage || st.X != s.X
                        || st.Y != s.Y || st.Bp != s.Bp || s.Pulse != HoloKit.Pulse || s.CraftSig != sig)
                    {
                        // These values are captured before Bake overwrites the slot, because
                        // Celebrate needs the before and after.
                        bool first = !s.Primed;
                        int oldPieces = s.Pieces;
                        int oldStage = s.Stage;
                        int oldSolid = s.SolidN;
                        string oldBp = s.Bp;
                        Bake(s, st, W, terrain);
                        // There are no effects on a slot's first bake, so structures that already
                        // exist when the view starts stay quiet. A blueprint swap also gets no
                        // effects.
                        if (!first && fx != null && oldBp == st.Bp)
                        {
                            Celebrate(s, st, oldPieces, oldStage, oldSolid, fx);
                        }
                    }
                }
            }
            // Walks backwards so RemoveAt does not skip the entry that shifts into the freed
            // index.
            for (int i = _sites.Count - 1; i >= 0; i--)
            {
                if (!_sites[i].Seen)
                {
                    Kill(_sites[i]);
                    _sites.RemoveAt(i);
                }
            }
            // Set once per frame on the shared materials, which animates every structure's holo
            // together.
            _mHolo.SetFloat(ValeIds.Opacity, HoloKit.FillOpacity(t));
            _mEdge.SetFloat(ValeIds.Opacity, HoloKit.EdgeOpacity(t));
            if (HoloKit.Pulse)
            {
                _mWire.SetFloat(ValeIds.Opacity, HoloKit.EdgeOpacity(t) * 0.55f);
                HomeLook.SetPulse(_mWire, true);
            }
            // The ghost pulses 1.6 times faster. The added 0.08 and 0.1 keep it visible at the
            // trough of the pulse.
            if (_ghost != null && _ghost.activeSelf)
            {
                _mGhostFill.SetFloat(ValeIds.Opacity, HoloKit.FillRaw(t * 1.6f) + 0.08f);
                _mGhostEdge.SetFloat(ValeIds.Opacity, HoloKit.EdgeOpacity(t * 1.6f) + 0.1f);
            }
        }

        void FollowLook(ValeStage stage, ValeRunner run)
        {
            if (stage == null)
            {
                return;
            }
            ValeLook look = stage.Look;
            if (look != null && look != _look)
            {
                _look = look;
                // The solid tint comes from the look's Flora colour.
                _mSolid.SetVector(ValeIds.Color, ThreeCol.Int(look.Flora));
                // Glow opacity runs from 0.45 at Glow 0 to 1.0 at Glow 1.
                _mTwin.SetFloat(ValeIds.Opacity, 0.45f + (float)look.Glow * 0.55f);
            }
            // See-through is used only with parity off, see-through on and at least one resident
            // present.
            bool see = !stage.Fx.parity && stage.Fx.seeThrough && run.Residents.Count > 0;
            if (see != _seeOn)
            {
                _seeOn = see;
                if (see)
                {
                    _mSolid.EnableKeyword("_VALE_SEE");
                }
                else
                {
                    _mSolid.DisableKeyword("_VALE_SEE");
                }
            }
        }

        Site NewSite(int id)
        {
            // Builds the slot's object with four renderer children, each tied to its own mesh and
            // to a shared material. The meshes are registered in _owned.
            Site s = new Site { Id = id };
            s.G = new GameObject("structure" + id);
            s.G.transform.SetParent(_root, false);
            s.MSolid = Keep(new Mesh { name = "structure-solid" });
            s.MTwin = Keep(new Mesh { name = "structure-twin" });
            s.MHolo = Keep(new Mesh { name = "structure-holo" });
            s.MEdge = Keep(new Mesh { name = "structure-edge" });
            s.MSolid.MarkDynamic();
            s.MHolo.MarkDynamic();
            s.MEdge.MarkDynamic();
            s.RSolid = Child(s.G.transform, "solid", s.MSolid, _mSolid);
            s.RTwin = Child(s.G.transform, "glow", s.MTwin, _mTwin);
            s.RHolo = Child(s.G.transform, "blueprint", s.MHolo, _mHolo);
            s.REdge = Child(s.G.transform, "blueprint-edges", s.MEdge, _mEdge);
            return s;
        }

        Mesh Keep(Mesh m)
        {
            _owned.Add(m);
            return m;
        }

        /// <summary>
        /// Adds a mesh renderer child with shadows off in both directions.
        /// </summary>
        static MeshRenderer Child(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        /// <summary>
        /// Destroys the slot's objects and meshes. The meshes are removed from _owned first so
        /// Dispose does not destroy them a second time. The shared materials stay.
        /// </summary>
        void Kill(Site s)
        {
            if (s.G != null)
            {
                ThreeToUnity.Kill(s.G);
            }
            foreach (Mesh m in new Mesh[] { s.MSolid, s.MTwin, s.MHolo, s.MEdge })
            {
                if (m != null)
                {
                    _owned.Remove(m);
                    ThreeToUnity.Kill(m);
                }
            }
        }

        /// <summary>
        /// Picks the mesh source for a part. Hearth pieces come from HomeLook even when _K is null.
        /// Otherwise the part is scenery or forage. A null result leaves the part without geometry
        /// in the bake.
        /// </summary>
        KitMeshData Piece(StructurePart p)
        {
            if (p.HearthKit)
            {
                return HomeLook.Piece(p.Kit);
            }
            if (_K == null)
            {
                return null;
            }
            if (p.Scenery)
            {
                return _K.Scenery(p.Kit);
            }
            return _K.Forage != null ? _K.Forage.Get(p.Kit) : null;
        }

        // A stable per-part pulse phase in [0, 1).
        static float PhaseOf(int i)
        {
            // Multiplicative hash, then folds the high bits down and keeps 16 bits. The +3 stops
            // part 0 from hashing to zero. For part 0, h = 3668339987 and the folded low 16 bits
            // are 55391, which gives about 0.845.
            uint h = unchecked((uint)(i + 3) * 2654435761u);
            return ((h ^ (h >> 15)) & 0xFFFF) / 65536f;
        }

        void Bake(Site s, Structure st, ValeWorld W, ValeMath.Terrain terrain)
        {
            // Bridges take their geometry from BridgeLook instead of the part list.
            if (st.Bp == "bridge")
            {
                BakeBridge(s, st, W, terrain);
                return;
            }
            BlueprintSpec spec = World2DBuild.Of(st.Bp);
            double span = W.Span;
            // Maps the unit position to world space. With span 100 and X 0.75, wx is 25; Y is
            // offset by the world's Cz. Unity positions use -wz.
            double wx = (st.X - 0.5) * span;
            double wz = W.Cz + (st.Y - 0.5) * span;
            double wy = terrain != null ? terrain.Y(wx, wz) : 0.0;
            KitBake.Frame f = KitBake.Frame.At(wx, wz, wy, YawOf(st.X, st.Y), terrain);
            StructurePart[] parts = StructureParts.Of(st.Bp);
            // Parts with an index below this count are finished and drawn solid. The rest draw as
            // holo.
            int solid = StructureParts.Solid(st.Bp, st.Pieces);
            bool pulse = HoloKit.Pulse;
            // The builders still hold the previous slot's geometry, so each bake clears them
            // first.
            KitBake.Reset(_bSolid);
            KitBake.Reset(_bTwin);
            KitBake.Reset(_bHolo);
            KitBake.Reset(_bEdge);
            KitBake.Reset(_bWire);
            _lanes.Clear();
            Bounds box = default(Bounds);
            bool boxed = false;
            // The array is reallocated only when the part count changes.
            if (s.Centres.Length != parts.Length)
            {
                s.Centres = new Vector3[parts.Length];
            }
            for (int i = 0; i < parts.Length; i++)
            {
                StructurePart p = parts[i];
                KitMeshData d = Piece(p);
                double y0 = KitBake.PartY(ref f, p);
                // Rotates the part offset by the frame's cos and sin and negates z, the same
                // transform WireEdges applies to wire points.
                s.Centres[i] = new Vector3((float)(f.X + p.X * f.C + p.Z * f.S), (float)(y0 + p.Y), (float)(-(f.Z - p.X * f.S + p.Z * f.C)));
                // A part with no mesh still gets its centre recorded, so Celebrate can sparkle
                // there.
                if (d == null)
                {
                    continue;
                }
                ThreeXform xf = KitBake.Xf(p);
                if (i < solid)
                {
                    KitBake.Tris(_bSolid, d, xf, ref f, y0, p.Y, 0, Color.white, 0f, ref box, ref boxed);
                    // Only scenery parts with a matching "_glow" mesh get a glow twin.
                    KitMeshData glow = p.Scenery && _K != null ? _K.Scenery(p.Kit + "_glow") : null;
                    if (glow != null)
                    {
                        KitBake.Tris(_bTwin, glow, xf, ref f, y0, p.Y, 2, new Color(0.9f, 0.95f, 1f, 1f), 0f, ref box, ref boxed);
                    }
                }
                else
                {
                    // Each unfinished part gets its own pulse phase, so the holo parts do not
                    // flash in unison.
                    KitBake.Tris(_bHolo, d, xf, ref f, y0, p.Y, 1, Color.white, PhaseOf(i), ref box, ref boxed);
                    if (pulse)
                    {
                        WireEdges(d, xf, ref f, y0, p.Y);
                    }
                    else
                    {
                        KitBake.Edges(_bEdge, d, xf, ref f, y0, p.Y);
                    }
                }
            }
            float r = spec != null ? (float)spec.R : 2f;
            // Below stage 3 the site also shows stakes and a 40-segment footprint ring, as lanes
            // or as plain lines depending on the pulse mode.
            if (st.Stage < 3)
            {
                Stakes(s, st, ref f, r, ref box, ref boxed);
                if (pulse)
                {
                    WireCircle(ref f, r, 40, CIRCLE_LIFT);
                }
                else
                {
                    KitBake.Circle(_bEdge, ref f, r, 40, CIRCLE_LIFT);
                }
            }
            // Patching waits until every lane, from parts and ring, is in _bWire.
            if (pulse)
            {
                _lanes.Patch(_bWire, 0, _bWire.Count);
            }
            // Only one of the edge builders was filled, so the edge mesh copies whichever one the
            // pulse mode used.
            ValeMeshBuilder edges = pulse ? _bWire : _bEdge;
            KitBake.Into(s.MSolid, _bSolid, MeshTopology.Triangles);
            KitBake.Into(s.MTwin, _bTwin, MeshTopology.Triangles);
            KitBake.Into(s.MHolo, _bHolo, MeshTopology.Triangles);
            KitBake.Into(s.MEdge, edges, MeshTopology.Lines);
            s.REdge.sharedMaterial = pulse ? _mWire : _mEdge;
            s.Pulse = pulse;
            // Renderers with an empty mesh are switched off.
            s.RSolid.enabled = !_bSolid.Empty;
            s.RTwin.enabled = !_bTwin.Empty;
            s.RHolo.enabled = !_bHolo.Empty;
            s.REdge.enabled = !edges.Empty;
            s.At = new Vector3((float)wx, (float)wy, (float)(-wz));
            // The pick box is a footprint of r*1.7 by the building height, centred half the height
            // above the ground, and it grows to cover the baked geometry. With r = 2 that is 3.4
            // by 1.4 by 3.4. Expand(0.3) adds 0.3 to each size, giving 3.7 by 1.7 by 3.7.
            float tall = st.Bp == "cairn" ? CAIRN_TALL : 1.4f;
            Bounds b = new Bounds(s.At + Vector3.up * (tall * 0.5f), new Vector3(r * 1.7f, tall, r * 1.7f));
            if (boxed)
            {
                b.Encapsulate(box);
            }
            b.Expand(0.3f);
            s.Box = b;
            s.R = r;
            // Stores exactly the values Update compares, so an unchanged structure is not baked
            // again.
            s.Id = st.Id;
            s.Bp = st.Bp;
            s.X = st.X;
            s.Y = st.Y;
            s.Pieces = st.Pieces;
            s.Stage = st.Stage;
            s.SolidN = solid;
            s.PartN = parts.Length;
            s.Primed = true;
        }

        void BakeBridge(Site s, Structure st, ValeWorld W, ValeMath.Terrain terrain)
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
            Bounds box = default(Bounds);
            bool boxed = false;
            if (s.Centres.Length != parts.Length)
            {
                s.Centres = new Vector3[parts.Length];
            }
            // Without a vale from Update, no geometry is baked and every renderer ends up switched
            // off.
            if (_v != null)
            {
                BridgeLook.Bake(_v, st, W, terrain, solid, _bSolid, _bTwin, _bHolo, _bEdge, _bWire, _lanes, pulse, s.Centres, ref box, ref boxed);
            }
            if (pulse)
            {
                _lanes.Patch(_bWire, 0, _bWire.Count);
            }
            ValeMeshBuilder edges = pulse ? _bWire : _bEdge;
            KitBake.Into(s.MSolid, _bSolid, MeshTopology.Triangles);
            KitBake.Into(s.MTwin, _bTwin, MeshTopology.Triangles);
            KitBake.Into(s.MHolo, _bHolo, MeshTopology.Triangles);
            KitBake.Into(s.MEdge, edges, MeshTopology.Lines);
            s.REdge.sharedMaterial = pulse ? _mWire : _mEdge;
            s.Pulse = pulse;
            s.RSolid.enabled = !_bSolid.Empty;
            s.RTwin.enabled = !_bTwin.Empty;
            s.RHolo.enabled = !_bHolo.Empty;
            s.REdge.enabled = !edges.Empty;
            // The position is computed after the mesh copy, with the same mapping Bake uses.
            double wx = (st.X - 0.5) * W.Span;
            double wz = W.Cz + (st.Y - 0.5) * W.Span;
            double wy = terrain != null ? terrain.Y(wx, wz) : 0.0;
            s.At = new Vector3((float)wx, (float)wy, (float)(-wz));
            BlueprintSpec spec = World2DBuild.Of(st.Bp);
            // Bridges fall back to a radius of 4.5. Their pick box starts at a fixed 2.4 by 1.4 by
            // 2.4 and relies on the encapsulated geometry for its real extent.
            float r = spec != null ? (float)spec.R : 4.5f;
            Bounds b = new Bounds(s.At + Vector3.up * 0.7f, new Vector3(2.4f, 1.4f, 2.4f));
            if (boxed)
            {
                b.Encapsulate(box);
            }
            b.Expand(0.3f);
            s.Box = b;
            s.R = r;
            s.Id = st.Id;
            s.Bp = st.Bp;
            s.X = st.X;
            s.Y = st.Y;
            s.Pieces = st.Pieces;
            s.Stage = st.Stage;
            s.SolidN = solid;
            s.PartN = parts.Length;
            s.Primed = true;
            // Storing the signature stops Update from rebaking on the next frame.
            s.CraftSig = BridgeLook.ViewSig(_v, st);
        }

        // The holo edges as lanes, one per wire chain of the piece.
        void WireEdges(KitMeshData k, ThreeXform xf, ref KitBake.Frame f, double y0, double yOff)
        {
            // Pieces without wire data get no edges in pulse mode.
            HoloWire wire = HoloWire.Of(k);
            if (wire == null)
            {
                return;
            }
            float code = HomeLook.Code(0, 0, 0);
            for (int c = 0; c < wire.Chains; c++)
            {
                int first = wire.First[c];
                int n = wire.Count[c];
                // A chain needs two points to make a segment.
                if (n < 2)
                {
                    continue;
                }
                if (_wpts.Length < n)
                {
                    _wpts = new Vector3[Math.Max(n, _wpts.Length * 2)];
                }
                // The summed world length of the chain is handed to the lane.
                float len = 0f;
                for (int h = 0; h < n; h++)
                {
                    Vector3 p = wire.P[first + h];
                    double lx, ly, lz;
                    xf.Point(p.x, p.y, p.z, out lx, out ly, out lz);
                    double wx = f.X + lx * f.C + lz * f.S;
                    double wz = f.Z - lx * f.S + lz * f.C;
                    _wpts[h] = new Vector3((float)wx, (float)(y0 + ly + yOff), (float)(-wz));
                    if (h > 0)
                    {
                        len += (_wpts[h] - _wpts[h - 1]).magnitude;
                    }
                }
                HomeBake.Lane(_bWire, _wpts, n, len, code, Color.white, _lanes, null);
            }
        }

        // The footprint ring as dashed lanes following the ground.
        void WireCircle(ref KitBake.Frame f, double r, int segs, float lift)
        {
            float code = HomeLook.Code(0, 0, 0);
            // Steps by two and draws one segment per step, giving dashes with gaps: 40 segments
            // make 20 dashes of 9 degrees each.
            for (int i = 0; i < segs; i += 2)
            {
                for (int j = 0; j < 2; j++)
                {
                    double a = (i + j) * 2 * Math.PI / segs;
                    double dx = Math.Cos(a) * r;
                    double dz = Math.Sin(a) * r;
                    double wx = f.X + dx * f.C + dz * f.S;
                    double wz = f.Z - dx * f.S + dz * f.C;
                    // Each point sits on the terrain when the frame has one, otherwise at the
                    // frame's base height.
                    double wy = f.T != null ? f.T.Y(wx, wz) : f.BaseY;
                    _wpts[j] = new Vector3((float)wx, (float)(wy + lift), (float)(-wz));
                }
                // These lanes are passed no lane list, so they are not in _lanes for the later
                // Patch.
                HomeBake.Lane(_bWire, _wpts, 2, (_wpts[1] - _wpts[0]).magnitude, code, Color.white, null, null);
            }
        }

        void Stakes(Site s, Structure st, ref KitBake.Frame f, float R, ref Bounds box, ref bool boxed)
        {
            // Stakes need the forage "stick" mesh. Without it none are drawn.
            KitMeshData stick = _K != null && _K.Forage != null ? _K.Forage.Get("stick") : null;
            if (stick == null)
            {
                return;
            }
            // Stake positions come from the footprint radius and the structure id. They are baked
            // into the solid mesh.
            foreach (StructurePart p in StructureParts.Stakes(R, st.Id))
            {
                KitBake.Tris(_bSolid, stick, KitBake.Xf(p), ref f, KitBake.PartY(ref f, p), p.Y, 0, Color.white, 0f, ref box, ref boxed);
            }
        }

        void Celebrate(Site s, Structure st, int oldPieces, int oldStage, int oldSolid, TouchFx fx)
        {
            // Sparkles at no more than two parts that have just become solid. For example, with
            // oldSolid 3 and SolidN 6, parts 3 and 4 sparkle. If pieces rose but no part became
            // solid, one smaller burst appears above the site.
            if (st.Pieces > oldPieces)
            {
                bool any = false;
                for (int i = Math.Max(0, oldSolid); i < s.SolidN && i < oldSolid + 2 && i < s.Centres.Length; i++)
                {
                    fx.Sparkles(s.Centres[i] + Vector3.up * 0.3f, HoloKit.SPARK, 7, 1.5f);
                    any = true;
                }
                if (!any)
                {
                    fx.Sparkles(s.At + Vector3.up * 1.1f, HoloKit.SPARK, 5, 1.4f);
                }
            }
            // A stage step below 3 gets a single gold pulse sized to the footprint.
            if (st.Stage > oldStage && st.Stage < 3)
            {
                fx.Pulse(s.At, TouchFx.GOLD, 0.8f, s.R + 2.4f, 1.1f, 0.8f);
            }
            // Reaching stage 3 or more from below gets the larger gold and mint finish. This is
            // exclusive with the step pulse above.
            if (st.Stage >= 3 && oldStage < 3)
            {
                fx.Pulse(s.At, TouchFx.GOLD, 1f, s.R + 5f, 1.6f, 0.9f);
                fx.Pulse(s.At, TouchFx.MINT, 0.6f, s.R + 3f, 1.1f, 0.7f);
                fx.Sparkles(s.At + Vector3.up * 2f, TouchFx.GOLD, 16, 2.6f);
                fx.Sparkles(s.At + Vector3.up * 1.2f, TouchFx.MINT, 8, 1.8f);
            }
        }

        // The placement preview: hidden with no key, tinted by whether the spot is allowed.
        public void Ghost(string key, double ux, double uy, ValeWorld W, ValeMath.Terrain terrain, bool ok)
        {
            // A null key or world hides the ghost and keeps its meshes for reuse.
            if (key == null || W == null)
            {
                if (_ghost != null)
                {
                    _ghost.SetActive(false);
                }
                return;
            }
            // The ghost objects and meshes are created on first use and kept until Dispose.
            if (_ghost == null)
            {
                _ghost = new GameObject("structure-ghost");
                _ghost.transform.SetParent(_root, false);
                _ghostFill = Keep(new Mesh { name = "structure-ghost" });
                _ghostEdge = Keep(new Mesh { name = "structure-ghost-edge" });
                Child(_ghost.transform, "ghost", _ghostFill, _mGhostFill);
                Child(_ghost.transform, "ghost-edges", _ghostEdge, _mGhostEdge);
            }
            if (key != _ghostKey)
            {
                _ghostKey = key;
                BakeGhost(key);
            }
            // Recolouring also happens on reappearance, not only when ok changes.
            if (ok != _ghostOk || !_ghost.activeSelf)
            {
                _ghostOk = ok;
                _mGhostFill.SetVector(ValeIds.Color, ok ? HoloKit.FILL : HoloKit.BLOCKED);
                _mGhostEdge.SetVector(ValeIds.Color, ok ? HoloKit.EDGE : HoloKit.BLOCKED);
            }
            _ghost.SetActive(true);
            // The meshes are baked at the origin, so the ghost is placed and turned through its
            // transform. It uses the same yaw as a real building at that spot.
            _ghost.transform.localPosition = ResidentView.UnitToUnity(W, terrain, ux, uy);
            _ghost.transform.localRotation = Quaternion.Euler(0f, (float)(-YawOf(ux, uy) * Mathf.Rad2Deg), 0f);
        }
        public bool GhostShown { get { return _ghost != null && _ghost.activeSelf; } }

        /// <summary>
        /// Always draws the full blueprint as holo with plain edges and a flat ring, whatever the
        /// pulse mode. It reuses _bHolo and _bEdge, which Bake resets before its own use.
        /// </summary>
        void BakeGhost(string key)
        {
            StructurePart[] parts = StructureParts.Of(key);
            BlueprintSpec spec = World2DBuild.Of(key);
            KitBake.Frame f = KitBake.Frame.At(0, 0, 0, 0, null); // the ghost bakes at its own origin
            KitBake.Reset(_bHolo);
            KitBake.Reset(_bEdge);
            Bounds box = default(Bounds);
            bool boxed = false;
            for (int i = 0; i < parts.Length; i++)
            {
                StructurePart p = parts[i];
                KitMeshData d = Piece(p);
                if (d != null)
                {
                    ThreeXform xf = KitBake.Xf(p);
                    KitBake.Tris(_bHolo, d, xf, ref f, 0, p.Y, 1, Color.white, PhaseOf(i), ref box, ref boxed);
                    KitBake.Edges(_bEdge, d, xf, ref f, 0, p.Y);
                }
            }
            // Without a spec the ring radius is 2.0, the same fallback Bake uses.
            KitBake.Circle(_bEdge, ref f, spec != null ? spec.R : 2.0, 40, CIRCLE_LIFT);
            KitBake.Into(_ghostFill, _bHolo, MeshTopology.Triangles);
            KitBake.Into(_ghostEdge, _bEdge, MeshTopology.Lines);
        }

        public void Dispose()
        {
            // Destroys every owned mesh and material, including the ghost's. The root's
            // destruction then removes all slot and ghost objects.
            for (int i = 0; i < _owned.Count; i++)
            {
                ThreeToUnity.Kill(_owned[i]);
            }
            _owned.Clear();
            _sites.Clear();
            if (_root != null)
            {
                ThreeToUnity.Kill(_root.gameObject);
            }
        }
    }
}
