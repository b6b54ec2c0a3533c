/*
 * Draws paving ways, each laid path held in one of eight pooled entities with lit, glow, wire-plan
 * and outline meshes. Each Update follows the stage look, then walks every recipe-2 thing. For
 * each it works out whether it lies under deep ford water, builds a signature, and finds or claims
 * a slot. A slot is rebaked only when the signature or the shared look knobs change, at most once
 * a frame outside the opening frame. Slots not seen this frame are freed. Bake fills the shared
 * builders from scratch and copies them into the entity's meshes, bounds and renderer flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using U = Buddies.Evolution.View.Stage.ThreeToUnity;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The paving stones. One entity per laid path, rebaked when its signature
    /// changes and drawn lit, glowing and as wire; a path deep under the ford
    /// shows only a flat outline on the water.
    /// </summary>
    public sealed class WaysView : IDisposable
    {
        /// <summary>
        /// Pool size; paths beyond eight at once get no slot.
        /// </summary>
        public const int MAX = 8;

        /// <summary>
        /// How far a stone sits above the floor or water it lands on, how deep a
        /// covered stone sinks, and how far the outline floats over the water.
        /// </summary>
        private const float DRY_LIFT = 0.03f;
        private const float SUNK_LIFT = 0.25f;
        private const float OUTLINE_LIFT = 0.03f;

        private readonly Transform _root;
        private readonly Material _mLit;
        private readonly Material _mGlow;
        private readonly Material _mWire;
        private readonly Material _mOutline;
        /// <summary>
        /// Kept apart from the context's wire builder so sunk outlines land in their own mesh and
        /// material.
        /// </summary>
        private readonly ValeMeshBuilder _bOutline;
        private readonly ValeWorld _W;
        /// <summary>
        /// Every material and mesh made here goes into this list, and Dispose destroys them all.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// One context serves every bake; Bake resets each of its fields before use.
        /// </summary>
        private readonly BakeCtx _x = new BakeCtx();
        private readonly WireLanes _lanes = new WireLanes();
        private readonly Ent[] _ent = new Ent[MAX];
        private readonly Kit.ValeMath.Terrain _T;   // the terrain's y(x, z)
        private ValeLook _look;
        /// <summary>
        /// Mirrors the keyword state so the keyword is toggled only on change.
        /// </summary>
        private bool _seeOn = false;
        public int Drawn { get; private set; }
        public int Covered { get; private set; }
        public int Rebuilds { get; private set; }
        private bool _shown = true;
        /// <summary>What the live tallies count, exactly.</summary>
        public int Draws
        {
            get
            {
                // Counts the enabled renderers of active entities, up to four each, so at most 32.
                var c = 0;
                for (var i = 0; i < MAX; i++)
                {
                    var e = _ent[i];
                    if (e == null || !e.G.activeSelf) continue;
                    if (e.RLit.enabled) c++;
                    if (e.RGlow.enabled) c++;
                    if (e.RWire.enabled) c++;
                    if (e.ROut.enabled) c++;
                }
                return c;
            }
        }

        /// <summary>
        /// Starts where no real signature is expected, so the first Update counts as a knob change.
        /// </summary>
        private int _knobSig = int.MinValue;

        public WaysView(Transform parent, ValeWorld W, Kit.ValeMath.Terrain T)
        {
            _root = new GameObject("vale-ways").transform;
            _root.SetParent(parent, false);
            _W = W;
            _T = T;
            // Lit stones are opaque in the geometry queue; their glow is additive at queue 2713.
            _mLit = ValeMats.Make("ValeHearthLit", "ways-lit", (int)RenderQueue.Geometry,
                ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _mLit.SetVector(ValeIds.Color, Vector4.one);
            _mLit.SetFloat(ValeIds.Rim, 1f);
            _mLit.SetFloat(ValeIds.SeeThrough, 1f);
            _mGlow = ValeMats.Make("ValeHearthGlow", "ways-glow", 2713,
                ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mGlow.SetVector(ValeIds.Color, Vector4.one);
            _mGlow.SetFloat(ValeIds.SeeThrough, 1f);
            _mGlow.SetFloat(ValeIds.Opacity, 0.9f);
            _mWire = HomeLook.WireMat("ways-plan", HomeLook.WIRE_COL, 0.3f, _owned);
            _mOutline = HomeLook.WireMat("ways-outline", HomeLook.WIRE_COL, 0.42f, _owned);
            // Only the outline is held unpulsed; the wire pulse is refreshed every Update.
            HomeLook.SetPulse(_mOutline, false);
            _x.Lit = new ValeMeshBuilder("ways-lit", true, true, 1);
            _x.Glow = new ValeMeshBuilder("ways-glow", false, true, 1);
            _x.Wire = new ValeMeshBuilder("ways-wire", false, true, 2);
            _bOutline = new ValeMeshBuilder("ways-outline", false, true, 2);
        }

        private Mesh Keep(Mesh m) { _owned.Add(m); return m; }

        /// <summary>
        /// Each renderer is built without shadows, probes or dynamic occlusion.
        /// </summary>
        private static MeshRenderer R(Transform parent, string name, Mesh mesh, Material mat)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.allowOcclusionWhenDynamic = false;
            return r;
        }

        /// <summary>
        /// Each entity starts inactive with four dynamic meshes, since rebakes rewrite them in
        /// place.
        /// </summary>
        private Ent NewEnt(int slot)
        {
            var e = new Ent();
            e.G = new GameObject("stones" + slot);
            e.G.transform.SetParent(_root, false);
            e.MLit = Keep(new Mesh { name = "stones-lit" });
            e.MGlow = Keep(new Mesh { name = "stones-glow" });
            e.MWire = Keep(new Mesh { name = "stones-plan" });
            e.MOut = Keep(new Mesh { name = "stones-outline" });
            e.MLit.MarkDynamic();
            e.MGlow.MarkDynamic();
            e.MWire.MarkDynamic();
            e.MOut.MarkDynamic();
            e.RLit = R(e.G.transform, "solid", e.MLit, _mLit);
            e.RGlow = R(e.G.transform, "lights", e.MGlow, _mGlow);
            e.RWire = R(e.G.transform, "plan", e.MWire, _mWire);
            e.ROut = R(e.G.transform, "outline", e.MOut, _mOutline);
            e.G.SetActive(false);
            return e;
        }

        /// <summary>
        /// Hiding deactivates every entity; showing reactivates nothing here, which is left to
        /// Update and Bake.
        /// </summary>
        public void Show(bool on)
        {
            _shown = on;
            for (var i = 0; i < MAX; i++)
                if (_ent[i] != null && !on) _ent[i].G.SetActive(false);
        }

        public void Update(float dt, ValeShared v, ValeStage stage, bool openFrame)
        {
            Drawn = 0;
            Covered = 0;
            // Missing state hides every entity but keeps its id and prime flag, so it comes back
            // without a rebake if nothing changed.
            if (!_shown || v == null || v.Craft == null || !ThingLook.Drawn)
            {
                for (var i = 0; i < MAX; i++) if (_ent[i] != null && _ent[i].G.activeSelf) _ent[i].G.SetActive(false);
                return;
            }

            FollowLook(stage, v.Residents.Count);
            var ksig = KnobSig();
            var knobChanged = ksig != _knobSig;
            _knobSig = ksig;
            // Seen flags are cleared here so the loop below can spot paths that vanished.
            for (var i = 0; i < MAX; i++) if (_ent[i] != null) _ent[i].Seen = false;
            var n = Craft.ThingCount(v);
            var baked = 0;
            // On the opening frame every slot may bake; after that, one bake a frame spreads the
            // cost.
            var cap = openFrame ? MAX : 1;
            ThingView tv = default(ThingView);
            for (var i = 0; i < n; i++)
            {
                // recipe 2: paving
                if (!Craft.ThingAt(v, i, out tv) || tv.Recipe != 2) continue;
                var c = Ground.ChannelOf(v, tv.X, tv.Y);
                // Off any channel the depth is 0, so the path is never covered.
                var depth = c >= 0 ? Ground.FordDepth(v, c) : 0.0;
                var surf = Ground.SurfaceAt(v, tv.X, tv.Y);
                // Only a path at stage 2 or later in water at least 0.9 deep counts as covered.
                var covered = tv.Stage >= 2 && depth >= 0.9;
                var sig = Sig(v, i, tv, covered, surf) * 31 + ksig;

                var e = Find(tv.Id);
                if (e == null)
                {
                    e = Free();
                    if (e == null) continue;   // a ninth at once: earlier ones keep theirs
                    e.Id = tv.Id;
                    e.Primed = false;
                }
                e.Seen = true;
                // A claimed but unbaked slot stays hidden and uncounted until it wins a bake; one
                // already baked keeps showing its older mesh.
                if ((knobChanged || !e.Primed || sig != e.Sig) && baked < cap)
                {
                    Bake(e, v, i, tv, covered);
                    e.Sig = sig;
                    baked++;
                    Rebuilds++;
                }
                if (e.Primed && !e.G.activeSelf) e.G.SetActive(true);
                if (e.Primed) { Drawn++; if (e.Covered) Covered++; }
            }
            // Slots whose path was not seen this frame are freed and hidden.
            for (var i = 0; i < MAX; i++)
            {
                var e = _ent[i];
                if (e == null || e.Seen || e.Id < 0) continue;
                e.Id = -1;
                e.Primed = false;
                e.G.SetActive(false);
            }
            // Glow opacity is 0.55 plus 0.45 times the look's glow (1.0 with no look), times KGlow
            // clamped to 0..2. A look glow of 0.5 with KGlow 1 gives 0.775.
            _mGlow.SetFloat(ValeIds.Opacity, (0.55f + (_look != null ? (float)_look.Glow * 0.45f : 0.45f)) * Mathf.Clamp(ThingLook.KGlow, 0f, 2f));
            HomeLook.SetPulse(_mWire, HomeLook.HoloPulse);
            _mWire.SetFloat(ValeIds.Opacity, 0.3f * ThingLook.KWire);
            // KWire is clamped to 0.25..2 here, so the outline stays faintly visible at KWire 0
            // (0.42 × 0.25 = 0.105).
            _mOutline.SetFloat(ValeIds.Opacity, 0.42f * Mathf.Clamp(ThingLook.KWire, SUNK_LIFT, 2f));
        }

        private Ent Find(int id)
        {
            for (var i = 0; i < MAX; i++) if (_ent[i] != null && _ent[i].Id == id) return _ent[i];
            return null;
        }

        /// <summary>
        /// Creates entities lazily in order and returns the first free one, whose id is below 0.
        /// </summary>
        private Ent Free()
        {
            for (var i = 0; i < MAX; i++)
            {
                if (_ent[i] == null) _ent[i] = NewEnt(i);
                if (_ent[i].Id < 0) return _ent[i];
            }
            return null;
        }

        private static int KnobSig()
        {
            // Wonky in hundredths times 7, plus 1 when the wire is shown, plus the bind stamp
            // times 1009; any change makes every slot rebake.
            return Mathf.RoundToInt(ThingLook.KWonky * 100f) * 7
                + (ThingLook.KWire > 0.001f ? 1 : 0) + ThingLook.BindStamp * 1009;
        }

        private static long Sig(ValeShared v, int i, ThingView tv, bool covered, double surf)
        {
            // Mixes id, stage, variant, rotation, cover, hue, group and each part's state, then
            // the position quantised to 1/65536 and the surface height to 1/50, with NaN as -1.
            // Overflow wraps in the default unchecked context.
            var h = tv.Id * 1000003L + tv.Stage * 31 + tv.Variant * 131 + tv.Rot * 17
                + (covered ? 7919 : 0) + tv.Hue * 3 + tv.Group * 101;
            for (var d = 0; d < tv.Parts; d++) h = h * 31 + Craft.PartOf(v, i, d);
            h = h * 1000003 + (long)Math.Floor(tv.X * 65536) * 7 + (long)Math.Floor(tv.Y * 65536);
            h = h * 1009 + (double.IsNaN(surf) ? -1 : (long)Math.Floor(surf * 50));
            return h;
        }

        #region Look ride

        private void FollowLook(ValeStage stage, int residents)
        {
            if (stage == null) return;
            var lk = stage.Look;
            // The flora colour is pushed only when a different look object appears.
            if (lk != null && lk != _look)
            {
                _look = lk;
                _mLit.SetVector(ValeIds.Color, ThreeCol.Int(lk.Flora));
            }
            // See-through turns on only when the stage's see-through effect is on, parity is off,
            // and there are residents.
            var on = !stage.Fx.parity && stage.Fx.seeThrough && residents > 0;
            if (on != _seeOn)
            {
                _seeOn = on;
                if (on) _mLit.EnableKeyword("_VALE_SEE"); else _mLit.DisableKeyword("_VALE_SEE");
            }
        }
        #endregion

        #region Bake

        private void Bake(Ent e, ValeShared v, int i, ThingView tv, bool covered)
        {
            var x = _x;
            // Every builder and context field is reset, so nothing from the previous path's bake
            // carries over.
            HomeLook.Reset(x.Lit);
            HomeLook.Reset(x.Glow);
            HomeLook.Reset(x.Wire);
            KitBake.Reset(_bOutline);
            _lanes.Clear();
            x.Boxed = false;
            x.V = v;
            x.T = null;
            x.GroundSet = false;
            x.Slot = 0;
            // The frame is placed at the path's position and turned by its rotation.
            x.F = ThingLook.FrameAt(_W, _T, tv.X, tv.Y, ThingLook.FrameDir(2, -1, tv.Rot));
            // Never bakes more parts than the paving recipe defines.
            var count = Math.Min(tv.Parts, ThingLook.PartCount(2));
            var colour = ThingLook.Code(0, 0);
            var glow = ThingLook.Code(0, 5);
            var hue = ThingLook.HueLight(tv.Hue);
            var sellenor = ThingLook.GroupLight(tv.Group);
            for (var j = 0; j < count; j++)
            {
                int need;
                var kitp = ThingLook.PartPiece(2, tv.Variant, j, out need);
                if (kitp == null) continue;
                // The ground is sampled under the centre of the part's footprint.
                var cx = (kitp.MinX + kitp.MaxX) * 0.5;
                var cz = (kitp.MinZ + kitp.MaxZ) * 0.5;
                var base0 = x.F.Local(cx, 0, cz);
                double wx, wy;
                ResidentView.UnityToUnit(_W, base0, out wx, out wy);
                // Terrain is read at (x, -z); without terrain the frame's ground height is used.
                var floor = _T != null ? _T.Y(base0.x, -base0.z) : x.F.Gy;
                var surf = Ground.SurfaceAt(v, wx, wy);
                // Rests on whichever is higher, floor or water surface, plus the dry lift; a NaN
                // surface means no water.
                var dry = Math.Max(floor, double.IsNaN(surf) ? floor : surf) + DRY_LIFT;
                var d = Craft.PartOf(v, i, j);
                if (d == 0)
                {
                    // not laid yet: only its plan
                    if (ThingLook.KWire > 0.001f) HomeBake.Wire(x, HoloWire.Of(kitp),
                        M34.Translate(0, dry - x.F.Gy, 0), false, colour, Color.white, _lanes);
                    continue;
                }
                // Sinks only where the water stands more than 0.25 above the floor. Floor 1.0 and
                // surface 1.4 sink, putting the stone's bottom at 1.25.
                var swept = covered && !double.IsNaN(surf) && surf > floor + SUNK_LIFT;
                // A dry part whose mesh dips below its origin is raised so its bottom sits at the
                // dry height.
                var yWant = swept ? floor + SUNK_LIFT - kitp.MinY : dry - Math.Min(0, kitp.MinY);
                var wm = M34.Translate(0, yWant - x.F.Gy, 0);
                // A slight lean per part, half the wonky knob.
                var crook = ThingLook.Crook(tv.Id, j, d, kitp, ThingLook.KWonky * 0.5f, false);
                var lm = wm.Mul(crook);
                HomeBake.Lit(x, kitp, lm, false, colour, 0f, 0, Color.white, 0, 0, 1);
                if (!swept)
                {
                    var m1 = ThingLook.Twin(2, tv.Variant, j, 1);
                    if (m1 != null) HomeBake.Glow(x, m1, lm, false, glow, hue, j * 0.21f, 0, 1);
                    var m2 = ThingLook.Twin(2, tv.Variant, j, 2);
                    if (m2 != null) HomeBake.Glow(x, m2, lm, false, glow, sellenor, j * 0.21f, 0, 1);
                    var m3 = ThingLook.Twin(2, tv.Variant, j, 3);
                    if (m3 != null) HomeBake.Glow(x, m3, lm, false, glow, Color.white, j * 0.21f, 0, 1);
                }
                else
                {
                    // Under water: no lights, just a flattened outline on the surface.
                    var keep = x.Wire;
                    // The wire builder is swapped for the outline builder so the wire pass writes
                    // the outline mesh, then restored.
                    x.Wire = _bOutline;
                    wm = M34.Translate(0, surf + OUTLINE_LIFT - x.F.Gy, 0);
                    wm = wm.Mul(new M34 { A = 1, E = 0.02, I = 1 });
                    // The part is centred on its mid-height before flattening, so the outline sits
                    // on the water surface.
                    var dm = wm.Mul(M34.Translate(0, -(kitp.MinY + kitp.MaxY) * 0.5, 0));
                    HomeBake.Wire(x, HoloWire.Of(kitp), dm, false, colour, Color.white, null);
                    x.Wire = keep;
                }
            }
            // Patches the lanes gathered from the plan wires drawn above.
            _lanes.Patch(x.Wire, 0, x.Wire.Count);

            KitBake.Into(e.MLit, x.Lit, MeshTopology.Triangles);
            KitBake.Into(e.MGlow, x.Glow, MeshTopology.Triangles);
            KitBake.Into(e.MWire, x.Wire, MeshTopology.Lines);
            KitBake.Into(e.MOut, _bOutline, MeshTopology.Lines);
            // With no box gathered, a 4-unit cube at the frame centre is used. It is grown by 1
            // and then widened to take in every outline point.
            var box = x.Boxed ? x.Box : new Bounds(x.F.Centre, Vector3.one * 4f);
            box.Expand(1f);
            if (!_bOutline.Empty)
                for (var j = 0; j < _bOutline.Count; j++) box.Encapsulate(_bOutline.P[j]);
            e.MLit.bounds = box;
            e.MGlow.bounds = box;
            e.MWire.bounds = box;
            e.MOut.bounds = box;
            // Empty builders leave their renderer disabled, and Draws counts only enabled ones.
            e.RLit.enabled = !x.Lit.Empty;
            e.RGlow.enabled = !x.Glow.Empty;
            e.RWire.enabled = !x.Wire.Empty;
            e.ROut.enabled = !_bOutline.Empty;
            e.Tris = x.Lit.IndexCount / 3 + x.Glow.IndexCount / 3;
            e.Centre = x.F.Centre;
            e.Covered = covered;
            e.Primed = true;
            // A bake while hidden leaves the entity inactive.
            e.G.SetActive(_shown);
        }
        #endregion

        #region Lifetime

        public void Dispose()
        {
            // Owned meshes and materials go first, then the root with every entity under it.
            foreach (var o in _owned) U.Kill(o);
            _owned.Clear();
            for (var i = 0; i < MAX; i++) _ent[i] = null;
            if (_root != null) U.Kill(_root.gameObject);
        }

        /// <summary>
        /// Pooled slot: Id -1 marks it free, and an unprimed slot always rebakes on its next
        /// chance.
        /// </summary>
        private sealed class Ent
        {
            public int Id = -1;
            public bool Primed, Seen, Covered;
            public long Sig = long.MinValue;
            public GameObject G;
            public Mesh MLit, MGlow, MWire, MOut;
            public MeshRenderer RLit, RGlow, RWire, ROut;
            public int Tris;
            public Vector3 Centre;
        }
        #endregion
    }
}
