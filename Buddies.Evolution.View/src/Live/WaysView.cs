/*
 * Draws each built way, a thing of the STONES recipe, as its own pooled object, with up to MAX of
 * them. Each object holds four meshes: lit solid, additive glow, plan wire and water outline.
 * Update matches things to pool entries by id and rebuilds an entry through Bake only when a hash
 * of its inputs or the global look knobs change. Rebuilds are capped per frame, so the work is
 * spread over frames except on the open frame. Bake fills the shared builders in _x, lays each
 * part on the higher of terrain and ground surface, and copies the results into the entry's
 * meshes. Entries whose thing is gone are freed for reuse, and Dispose destroys what this view
 * created.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using ValeStage = Buddies.Habitat.Stage.ValeStage;

namespace Buddies.Evolution.View.Live
{
    // The village's built ways: a solid strip with glowing edges and plan
    // wires, set on the ground's surface. A covered way sunk well below the
    // water surface draws only a flat outline on the water.
    public sealed class WaysView : IDisposable
    {
        /// <summary>
        /// Pool size: at most this many ways are drawn at once, and further ones are skipped until
        /// an entry frees up.
        /// </summary>
        public const int MAX = 8;
        private const float DRY_LIFT = 0.03f;
        // A covered way whose surface lies more than this above the ground
        // counts as sunk.
        private const float SUNK_LIFT = 0.25f;
        private const float OUTLINE_LIFT = 0.03f;

        private readonly UnityEngine.Transform _root;
        private readonly UnityEngine.Material _mLit;
        private readonly UnityEngine.Material _mGlow;
        private readonly UnityEngine.Material _mWire;
        private readonly UnityEngine.Material _mOutline;
        /// <summary>
        /// Every material and mesh made by this view is tracked here so Dispose can destroy them
        /// together.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// One bake context and one lane set are shared by all entries; Bake resets them before
        /// each use.
        /// </summary>
        private readonly BakeCtx _x = new BakeCtx();
        private readonly WireLanes _lanes = new WireLanes();
        private readonly ValeMeshBuilder _bOutline;
        private readonly Ent[] _ent = new Ent[MAX];
        private readonly ValeWorld _W;
        private readonly ValeMath.Terrain _T;
        private ValeLook _look;
        private bool _shown = true, _seeOn;
        /// <summary>
        /// Starts at int.MinValue so the first active Update treats the knobs as moved.
        /// </summary>
        private int _knobSig = int.MinValue;

        public int Drawn { get; private set; }
        /// <summary>
        /// Drawn and Covered are zeroed at the start of each Update; Rebuilds keeps growing.
        /// </summary>
        public int Covered { get; private set; }
        public int Rebuilds { get; private set; }
        public int Draws
        {
            get
            {
                // Counts enabled renderers on active entries, so 0-4 per entry and at most 32 in
                // all.
                int n = 0;
                for (int i = 0; i < MAX; i++)
                {
                    Ent e = _ent[i];
                    if (e == null || !e.G.activeSelf) continue;
                    if (e.RLit.enabled) n++;
                    if (e.RGlow.enabled) n++;
                    if (e.RWire.enabled) n++;
                    if (e.ROut.enabled) n++;
                }
                return n;
            }
        }

        public WaysView(UnityEngine.Transform parent, ValeWorld W, ValeMath.Terrain T)
        {
            _root = new UnityEngine.GameObject("vale-ways").transform;
            _root.SetParent(parent, false);
            _W = W; _T = T;

            _mLit = ValeMats.Make("ValeHearthLit", "ways-lit", 2000,
                ValeBlend.Opaque, true, true, UnityEngine.Rendering.CullMode.Off, _owned);
            _mLit.SetVector(ValeIds.Color, UnityEngine.Vector4.one);
            _mLit.SetFloat(ValeIds.Rim, 1f);
            _mLit.SetFloat(ValeIds.SeeThrough, 1f);

            _mGlow = ValeMats.Make("ValeHearthGlow", "ways-glow", 2713,
                ValeBlend.AddGlow, true, false, UnityEngine.Rendering.CullMode.Off, _owned);
            _mGlow.SetVector(ValeIds.Color, UnityEngine.Vector4.one);
            _mGlow.SetFloat(ValeIds.SeeThrough, 1f);
            _mGlow.SetFloat(ValeIds.Opacity, 0.9f);

            _mWire = HomeLook.WireMat("ways-plan", HomeLook.WIRE_COL, 0.3f, _owned);
            _mOutline = HomeLook.WireMat("ways-outline", HomeLook.WIRE_COL, 0.42f, _owned);
            HomeLook.SetPulse(_mOutline, false);

            _x.Lit = new ValeMeshBuilder("ways-lit", true, true, 1);
            _x.Glow = new ValeMeshBuilder("ways-glow", false, true, 1);
            _x.Wire = new ValeMeshBuilder("ways-wire", false, true, 2);
            _bOutline = new ValeMeshBuilder("ways-outline", false, true, 2);
        }

        private UnityEngine.Mesh Keep(UnityEngine.Mesh m) { _owned.Add(m); return m; }

        private static UnityEngine.MeshRenderer R(UnityEngine.Transform parent, string name,
                                                  UnityEngine.Mesh mesh, UnityEngine.Material mat)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            UnityEngine.MeshRenderer mr = go.AddComponent<UnityEngine.MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.allowOcclusionWhenDynamic = false;
            return mr;
        }

        private Ent NewEnt(int slot)
        {
            Ent e = new Ent();
            e.G = new UnityEngine.GameObject("stones" + slot);
            e.G.transform.SetParent(_root, false);
            // Each mesh goes into _owned, so Dispose frees it even after the pool is cleared.
            e.MLit = Keep(new UnityEngine.Mesh { name = "stones-lit" });
            e.MGlow = Keep(new UnityEngine.Mesh { name = "stones-glow" });
            e.MWire = Keep(new UnityEngine.Mesh { name = "stones-plan" });
            e.MOut = Keep(new UnityEngine.Mesh { name = "stones-outline" });
            e.MLit.MarkDynamic(); e.MGlow.MarkDynamic(); e.MWire.MarkDynamic();
            e.MOut.MarkDynamic();
            e.RLit = R(e.G.transform, "solid", e.MLit, _mLit);
            e.RGlow = R(e.G.transform, "lights", e.MGlow, _mGlow);
            e.RWire = R(e.G.transform, "plan", e.MWire, _mWire);
            e.ROut = R(e.G.transform, "outline", e.MOut, _mOutline);
            // Starts inactive; Update turns it on only after its first bake.
            e.G.SetActive(false);
            return e;
        }

        public void Show(bool on)
        {
            // Hiding turns every entry off at once, while showing only sets the flag. Update later
            // reactivates the entries that are already baked.
            _shown = on;
            for (int i = 0; i < MAX; i++)
                if (_ent[i] != null && !on) _ent[i].G.SetActive(false);
        }

        public void Update(float dt, ValeShared v, ValeStage stage, bool openFrame)
        {
            Drawn = 0; Covered = 0;
            // Any missing input hides every entry without releasing it, so ids and baked meshes
            // survive and show again without a rebuild.
            if (!_shown || v == null || v.Craft == null || !ThingLook.Drawn)
            {
                for (int i = 0; i < MAX; i++)
                    if (_ent[i] != null && _ent[i].G.activeSelf) _ent[i].G.SetActive(false);
                return;
            }

            FollowLook(stage, v.Residents.Count);
            int knobs = KnobSig();
            bool knobsMoved = knobs != _knobSig;
            _knobSig = knobs;
            // Global knobs affect every way, so each entry's signature is reset and the knobsMoved
            // test below rebuilds them all.
            if (knobsMoved)
                for (int i = 0; i < MAX; i++) if (_ent[i] != null) _ent[i].Sig = long.MinValue;

            // Seen marks the entries matched this frame; unmatched ones are freed after the loop.
            for (int i = 0; i < MAX; i++) if (_ent[i] != null) _ent[i].Seen = false;
            int n = Craft.ThingCount(v);
            int rebuilt = 0;
            // Normally one rebuild per frame, while the open frame may rebuild every entry.
            // Entries past the cap keep their old meshes, or stay hidden if never baked, and retry
            // next frame because their Sig is still stale.
            int cap = openFrame ? MAX : 1;
            for (int i = 0; i < n; i++)
            {
                ThingView tv;
                if (!Craft.ThingAt(v, i, out tv) || tv.Recipe != Recipe.STONES) continue;
                int ci = Ground.ChannelOf(v, tv.X, tv.Y);
                double depth = ci >= 0 ? Ground.FordDepth(v, ci) : 0;
                double surf = Ground.SurfaceAt(v, tv.X, tv.Y);
                // A way counts as covered only from stage 2 up and over a ford at least 0.9 deep.
                bool covered = tv.Stage >= 2 && depth >= 0.9;
                long sig = Sig(v, i, tv, covered, surf);

                Ent e = Find(tv.Id);
                if (e == null)
                {
                    e = Free();
                    // All MAX entries are bound, so this way is not drawn this frame.
                    if (e == null) continue;
                    // A fresh binding is unprimed, so it stays hidden until baked, even if the
                    // reused entry still holds another way's meshes.
                    e.Id = tv.Id; e.Primed = false;
                }
                e.Seen = true;
                if (knobsMoved || !e.Primed || sig != e.Sig)
                {
                    if (rebuilt < cap) { Bake(e, v, i, tv, covered); e.Sig = sig; rebuilt++; Rebuilds++; }
                }
                if (e.Primed && !e.G.activeSelf) e.G.SetActive(true);
                // Only primed entries count toward Drawn and Covered.
                if (e.Primed) { Drawn++; if (e.Covered) Covered++; }
            }
            for (int i = 0; i < MAX; i++)
            {
                Ent e = _ent[i];
                // Id >= 0 limits this to bound entries, so free ones are not turned off again each
                // frame.
                if (e != null && !e.Seen && e.Id >= 0)
                {
                    e.Id = -1; e.Primed = false; e.G.SetActive(false);
                }
            }

            // Glow opacity is 0.55 plus 0.45 times the look's Glow, times KGlow clamped to 0-2.
            // With no look, or with Glow 1 and KGlow 1, it comes to 1.0.
            _mGlow.SetFloat(ValeIds.Opacity,
                (0.55f + (_look != null ? (float)_look.Glow * 0.45f : 0.45f))
                * UnityEngine.Mathf.Clamp(ThingLook.KGlow, 0f, 2f));
            HomeLook.SetPulse(_mWire, HomeLook.HoloPulse);
            _mWire.SetFloat(ValeIds.Opacity, 0.3f * ThingLook.KWire);
            _mOutline.SetFloat(ValeIds.Opacity, 0.42f * UnityEngine.Mathf.Clamp(ThingLook.KWire, SUNK_LIFT, 2f));
        }

        private Ent Find(int id)
        {
            for (int i = 0; i < MAX; i++)
                if (_ent[i] != null && _ent[i].Id == id) return _ent[i];
            return null;
        }

        private Ent Free()
        {
            for (int i = 0; i < MAX; i++)
            {
                if (_ent[i] == null) _ent[i] = NewEnt(i);
                // Entries are created lazily in slot order, and freed slots are reused before new
                // entries are created.
                if (_ent[i].Id < 0) return _ent[i];
            }
            return null;
        }

        private static int KnobSig()
        {
            // KWonky counts to the hundredth, the wire switch adds 1, and each ThingLook rebind
            // shifts the result by 1009.
            return UnityEngine.Mathf.RoundToInt(ThingLook.KWonky * 100f) * 7
                + (ThingLook.KWire > 0.001f ? 1 : 0)
                + ThingLook.BindStamp * 1009;
        }

        private static long Sig(ValeShared v, int i, ThingView tv, bool covered, double surf)
        {
            // Mixes the id, stage, variant, rotation, covered flag, hue, group and every part's
            // role into one value.
            long h = tv.Id * 1000003L + tv.Stage * 31 + tv.Variant * 131 + tv.Rot * 17
                     + (covered ? 7919 : 0) + tv.Hue * 3 + tv.Group * 101;
            for (int p = 0; p < tv.Parts; p++) h = h * 31 + Craft.PartOf(v, i, p);
            // Position is quantised to 1/65536 and surface height to 1/50, so smaller movements do
            // not cause a rebuild. A NaN surface maps to -1.
            h = h * 1000003L + (long)Math.Floor(tv.X * 65536) * 7 + (long)Math.Floor(tv.Y * 65536);
            h = h * 1009L + (double.IsNaN(surf) ? -1L : (long)Math.Floor(surf * 50));
            return h;
        }

        // Follows the stage's palette and its see-through switch.
        private void FollowLook(ValeStage stage, int residents)
        {
            if (stage == null) return;
            ValeLook look = stage.Look;
            if (look != null && look != _look)
            {
                _look = look;
                // The colour is set only when the look object itself changes, not when its fields
                // change in place.
                _mLit.SetVector(ValeIds.Color, ThreeCol.Int(look.Flora));
            }
            // See-through needs the stage's see-through effect on, parity off and at least one
            // resident.
            bool on = !stage.Fx.parity && stage.Fx.seeThrough && residents > 0;
            if (on != _seeOn)
            {
                _seeOn = on;
                if (on) _mLit.EnableKeyword("_VALE_SEE"); else _mLit.DisableKeyword("_VALE_SEE");
            }
        }

        private void Bake(Ent e, ValeShared v, int i, ThingView tv, bool covered)
        {
            // The shared builders and lanes are cleared first because every entry bakes through
            // them in turn.
            BakeCtx x = _x;
            HomeLook.Reset(x.Lit);
            HomeLook.Reset(x.Glow);
            HomeLook.Reset(x.Wire);
            KitBake.Reset(_bOutline);
            _lanes.Clear();
            x.Boxed = false;
            x.V = v; x.T = null; x.GroundSet = false; x.Slot = 0;
            // The frame sits at the way's position and is turned by its rotation. Later
            // translations are relative to its ground height Gy.
            x.F = ThingLook.FrameAt(_W, _T, tv.X, tv.Y, ThingLook.FrameDir(2, -1, tv.Rot));

            // Never more parts than ThingLook.PartCount(2) allows.
            int nParts = Math.Min(tv.Parts, ThingLook.PartCount(2));
            float cL = ThingLook.Code(0, 0), cG = ThingLook.Code(0, 5);
            UnityEngine.Color hueLit = ThingLook.HueLight(tv.Hue);
            UnityEngine.Color sellenorLit = ThingLook.GroupLight(tv.Group);
            for (int p = 0; p < nParts; p++)
            {
                int mesh;
                KitMeshData k = ThingLook.PartPiece(2, tv.Variant, p, out mesh);
                if (k == null) continue;
                // The terrain height under this part's centre, then the
                // ground's surface there when that lies higher.
                double mx = (k.MinX + k.MaxX) * 0.5, mz = (k.MinZ + k.MaxZ) * 0.5;
                UnityEngine.Vector3 where = x.F.Local(mx, 0, mz);
                ResidentView.UnityToUnit(_W, where, out double ux, out double uy);
                double ty = _T != null ? _T.Y(where.x, -where.z) : x.F.Gy;
                double sy = Ground.SurfaceAt(v, ux, uy);
                // The higher of terrain and ground surface plus 0.03; a NaN surface falls back to
                // the terrain.
                double outLift = Math.Max(ty, double.IsNaN(sy) ? ty : sy) + OUTLINE_LIFT;
                int role = Craft.PartOf(v, i, p);
                if (role == 0)
                {
                    // A plan-only part: its wire rides on the surface.
                    if (ThingLook.KWire > 0.001f)
                    {
                        HomeBake.Wire(x, HoloWire.Of(k),
                            M34.Translate(0, outLift - x.F.Gy, 0), false, cL,
                            UnityEngine.Color.white, _lanes);
                    }
                    continue;
                }
                // Example: terrain 1.0, surface 1.5 and covered make the part sunk, since 1.5 >
                // 1.25.
                bool sunk = covered && !double.IsNaN(sy) && sy > ty + SUNK_LIFT;
                // A sunk solid's bottom sits at terrain plus 0.25. Otherwise a piece that reaches
                // below its origin is raised until its bottom lands on the outline lift, and a
                // piece with MinY at or above zero keeps its origin there.
                double lift = sunk ? ty + SUNK_LIFT - k.MinY : outLift - Math.Min(0f, k.MinY);
                M34 at = M34.Translate(0, lift - x.F.Gy, 0);
                M34 wonk = at.Mul(ThingLook.Crook(tv.Id, p, role, k, ThingLook.KWonky * 0.5f, false));
                HomeBake.Lit(x, k, wonk, false, cL, 0f, 0, UnityEngine.Color.white, 0, 0, 1, null);
                // Glow twins are baked only for parts above the water.
                if (!sunk)
                {
                    KitMeshData ln = ThingLook.Twin(2, tv.Variant, p, 1);
                    if (ln != null) HomeBake.Glow(x, ln, wonk, false, cG, hueLit, p * 0.21f, 0, 1, null);
                    KitMeshData gl = ThingLook.Twin(2, tv.Variant, p, 2);
                    if (gl != null) HomeBake.Glow(x, gl, wonk, false, cG, sellenorLit, p * 0.21f, 0, 1, null);
                    KitMeshData rl = ThingLook.Twin(2, tv.Variant, p, 3);
                    if (rl != null) HomeBake.Glow(x, rl, wonk, false, cG, UnityEngine.Color.white, p * 0.21f, 0, 1, null);
                }
                else
                {
                    // A sunk way's outline, flattened onto the water surface.
                    ValeMeshBuilder keep = x.Wire;
                    // Swapping x.Wire sends this wire into the outline builder, and it is put back
                    // right after so later parts still reach the plan wire. No lanes are passed,
                    // so outline lines are not lane-patched.
                    x.Wire = _bOutline;
                    M34 flat = M34.Translate(0, sy + OUTLINE_LIFT - x.F.Gy, 0);
                    // Squashes the height to 2% around the piece's vertical centre, which the next
                    // translate moves to y = 0.
                    flat = flat.Mul(new M34 { A = 1, E = 0.02, I = 1 });
                    M34 ol = flat.Mul(M34.Translate(0, -(k.MinY + k.MaxY) * 0.5, 0));
                    HomeBake.Wire(x, HoloWire.Of(k), ol, false, cL, UnityEngine.Color.white, null);
                    x.Wire = keep;
                }
            }
            // Lane patching runs once, over all plan wire, after every part is baked.
            _lanes.Patch(x.Wire, 0, x.Wire.Count);

            KitBake.Into(e.MLit, x.Lit, UnityEngine.MeshTopology.Triangles);
            KitBake.Into(e.MGlow, x.Glow, UnityEngine.MeshTopology.Triangles);
            KitBake.Into(e.MWire, x.Wire, UnityEngine.MeshTopology.Lines);
            KitBake.Into(e.MOut, _bOutline, UnityEngine.MeshTopology.Lines);
            // With nothing boxed, a 4-unit cube around the frame centre is used. The box then
            // grows by 1 and takes in every outline point, and all four meshes share it.
            UnityEngine.Bounds box = x.Boxed ? x.Box : new UnityEngine.Bounds(x.F.Centre, UnityEngine.Vector3.one * 4f);
            box.Expand(1f);
            if (!_bOutline.Empty)
                for (int p = 0; p < _bOutline.Count; p++) box.Encapsulate(_bOutline.P[p]);
            e.MLit.bounds = box; e.MGlow.bounds = box; e.MWire.bounds = box; e.MOut.bounds = box;
            // Renderers for empty meshes stay off, which also keeps them out of Draws.
            e.RLit.enabled = !x.Lit.Empty;
            e.RGlow.enabled = !x.Glow.Empty;
            e.RWire.enabled = !x.Wire.Empty;
            e.ROut.enabled = !_bOutline.Empty;
            e.Tris = x.Lit.IndexCount / 3 + x.Glow.IndexCount / 3;
            e.Centre = x.F.Centre;
            e.Covered = covered;
            e.Primed = true;
            // Baking while hidden leaves the object inactive.
            e.G.SetActive(_shown);
        }

        public void Dispose()
        {
            foreach (UnityEngine.Object o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            for (int i = 0; i < MAX; i++) _ent[i] = null;
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }

        private sealed class Ent
        {
            /// <summary>
            /// Id -1 marks a free entry and Sig at long.MinValue forces a bake. Primed means the
            /// meshes were baked for the bound Id.
            /// </summary>
            public int Id = -1;
            public long Sig = long.MinValue;
            public bool Primed, Seen, Covered;
            public UnityEngine.GameObject G;
            public UnityEngine.Mesh MLit, MGlow, MWire, MOut;
            public UnityEngine.MeshRenderer RLit, RGlow, RWire, ROut;
            public int Tris;
            public UnityEngine.Vector3 Centre;
        }
    }
}
