/*
 * Draws the crafted things of the shared vale state as baked meshes, one batch per home slot (0 to
 * 15) plus one for the open vale (VALE, 16), with GroupOf choosing the batch for each thing. Each
 * Update hashes the thing records into per-group signatures (Scan), rebakes at most one stale
 * group per frame (every group on an open frame) through Bake and Emit, then rebuilds the lamp
 * glows, collects residents' craft acts and animates the swing and kite pools from those acts.
 * Every bake writes into the single shared BakeCtx _x and WireLanes, so each bake resets them
 * first and bakes run one after another. Swings and kites are small pools keyed by thing id and
 * are freed when a frame does not see them. Every mesh registered in _owned, and the root object,
 * are destroyed by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using Object = UnityEngine.Object;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;

namespace Buddies.Habitat.Live
{
    public sealed class ThingsView : IDisposable
    {
        /// <summary>
        /// Home slot batches are groups 0 to 15; MemorialMask stops at this count, so the mask fits
        /// in 16 bits.
        /// </summary>
        public const int SLOTS = 16;
        /// <summary>
        /// The vale batch sits just after the home slots, so homes keep index equal to slot.
        /// </summary>
        public const int VALE = 16;
        public const int GROUPS = 17;
        /// <summary>
        /// Cap on the per-group record of seen parts used to spot a raising; things past it are
        /// still drawn but give no sparkle or pulse.
        /// </summary>
        public const int PER_GROUP = 32;
        /// <summary>
        /// Scan reads only this many thing records; later records get no group and are not baked
        /// into any batch.
        /// </summary>
        public const int MAX_SCAN = 96;
        /// <summary>
        /// Most lamp lights one group may add; lamps beyond it are drawn but light nothing.
        /// </summary>
        public const int LIGHTS_GROUP = 8;
        public const int MAX_SWINGS = 6;
        public const int MAX_KITES = 4;
        /// <summary>
        /// Cap on the acts collected by Acts in a frame; later residents' acts are dropped for that
        /// frame.
        /// </summary>
        public const int MAX_ACTS = 32;

        /// <summary>
        /// A _want of EMPTY means the group holds no drawable thing; Scan maps any hash that lands
        /// on zero to 1, so a filled group never reads as empty.
        /// </summary>
        private const long EMPTY = 0;

        readonly Transform _root;
        /// <summary>
        /// Every object Keep or a material maker registers here is destroyed by Dispose.
        /// </summary>
        readonly List<Object> _owned = new List<Object>();
        readonly Material _mLit, _mGlow, _mWire, _mLight, _mLine;
        /// <summary>
        /// One bake context reused by group, swing and kite bakes; its builders and frame are
        /// overwritten on every bake.
        /// </summary>
        readonly BakeCtx _x = new BakeCtx();
        readonly WireLanes _lanes = new WireLanes();

        readonly ValeWorld _W;
        readonly ValeMath.Terrain _T;

        /// <summary>
        /// Groups are created on first need by Update; a null slot has never held anything.
        /// </summary>
        readonly Group[] _g = new Group[GROUPS];
        /// <summary>
        /// The signature each group should be baked for, set by the last Scan and compared with
        /// Group.Sig.
        /// </summary>
        readonly long[] _want = new long[GROUPS];
        /// <summary>
        /// For each scanned record index, the group Scan gave it, or -1 when it is skipped; Bake
        /// reads this until the next Scan.
        /// </summary>
        readonly int[] _groupOf = new int[MAX_SCAN];
        /// <summary>
        /// Scratch copies of a group's seen ids and part sets from its previous bake, because the
        /// group's own arrays are refilled while it bakes.
        /// </summary>
        readonly int[] _prevId = new int[PER_GROUP];
        readonly int[] _prevSet = new int[PER_GROUP];
        /// <summary>
        /// How many records the last Scan covered; Bake walks only this many.
        /// </summary>
        int _scanN;
        /// <summary>
        /// Thing stamp, knob signature and memorial mask the last Scan ran for; Update rescans when
        /// any of them changes.
        /// </summary>
        int _stamp = int.MinValue;
        int _knobSig = int.MinValue;
        int _memMask;
        /// <summary>
        /// True while x.F holds a home frame whose ground has been sampled, letting HomeGrid skip
        /// resampling for the next thing of the same home; any path that sets its own frame clears
        /// it.
        /// </summary>
        bool _homeGrid;

        /// <summary>
        /// The look last applied to the solid material's colour, compared by reference.
        /// </summary>
        ValeLook _look;
        /// <summary>
        /// Whether the _VALE_SEE keyword is currently on the solid material.
        /// </summary>
        bool _seeOn;
        bool _shown = true;

        readonly Swing[] _sw = new Swing[MAX_SWINGS];
        readonly Kite[] _kite = new Kite[MAX_KITES];

        /// <summary>
        /// Parallel arrays of this frame's craft acts, filled by Acts: thing id, act kind, resident
        /// index and the act's start and end rounds.
        /// </summary>
        readonly int[] _actThing = new int[MAX_ACTS];
        readonly int[] _actKind = new int[MAX_ACTS];
        readonly int[] _actWho = new int[MAX_ACTS];
        readonly long[] _actR0 = new long[MAX_ACTS];
        readonly long[] _actR1 = new long[MAX_ACTS];
        int _actN;

        // The post tops of the fence being baked, read back for its rope.
        readonly Vector3[] _postAt = new Vector3[16];

        /// <summary>
        /// One shared object draws every group's lamp glows and ground pools; it is rebuilt when
        /// _lightsDirty is set by a bake or by a group being cleared.
        /// </summary>
        readonly GameObject _lightG;
        readonly Mesh _lightMesh;
        readonly MeshRenderer _lightR;
        readonly ValeMeshBuilder _bLight;
        bool _lightsDirty;
        int _lightsN;

        /// <summary>
        /// A single line mesh shared by every kite's line renderer and scaled per kite.
        /// </summary>
        readonly Mesh _lineMesh;

        /// <summary>
        /// Things drawn this frame: the shown groups' things plus each animated swing and each
        /// flying kite.
        /// </summary>
        public int Drawn { get; private set; }
        /// <summary>
        /// Counts group and swing bakes; kite bakes are not counted.
        /// </summary>
        public int Rebuilds { get; private set; }
        /// <summary>
        /// Time of the most recent group bake only.
        /// </summary>
        public float LastBakeMs { get; private set; }
        /// <summary>
        /// Sums the lit and glow triangles of every primed group, shown or hidden.
        /// </summary>
        public int TrisMesh
        {
            get
            {
                int n = 0;
                for (int i = 0; i < GROUPS; i++) if (_g[i] != null && _g[i].Primed) n += _g[i].Tris;
                return n;
            }
        }
        public int LightsLit { get { return _lightsN; } }
        public int SwingsDrawn
        {
            get
            {
                int n = 0;
                // Counts pool slots holding a swing that has been baked, whether or not it is
                // shown now.
                for (int i = 0; i < MAX_SWINGS; i++) if (_sw[i] != null && _sw[i].Id >= 0 && _sw[i].Primed) n++;
                return n;
            }
        }
        public int KitesFlying
        {
            get
            {
                int n = 0;
                for (int i = 0; i < MAX_KITES; i++) if (_kite[i] != null && _kite[i].Id >= 0) n++;
                return n;
            }
        }
        /// <summary>
        /// Estimated draw calls: one per enabled renderer in active groups and swings, three for
        /// every active kite whatever its renderers' state, and one for the lamp renderer when it
        /// is on.
        /// </summary>
        public int Draws
        {
            get
            {
                int n = 0;
                for (int g = 0; g < GROUPS; g++)
                {
                    Group gr = _g[g];
                    if (gr == null || !gr.G.activeSelf) continue;
                    if (gr.RLit.enabled) n++;
                    if (gr.RGlow.enabled) n++;
                    if (gr.RWire.enabled) n++;
                }
                for (int s = 0; s < MAX_SWINGS; s++)
                {
                    Swing sw = _sw[s];
                    if (sw == null || !sw.G.activeSelf) continue;
                    if (sw.RLit.enabled) n++;
                    if (sw.RGlow.enabled) n++;
                    if (sw.RWire.enabled) n++;
                }
                for (int k = 0; k < MAX_KITES; k++)
                {
                    Kite kt = _kite[k];
                    if (kt != null && kt.G.activeSelf) n += 3;
                }
                return n + (_lightR != null && _lightR.enabled ? 1 : 0);
            }
        }

        /// <summary>
        /// Finds a thing by id with a linear search over all records, not only the scanned ones,
        /// and returns its ground position raised 0.6; false when the state is null or the id is
        /// absent.
        /// </summary>
        public bool ThingWorld(ValeShared v, int id, out Vector3 at)
        {
            at = Vector3.zero;
            if (v == null) return false;
            ThingView t = default(ThingView);
            for (int i = 0; i < Craft.ThingCount(v); i++)
            {
                if (!Craft.ThingAt(v, i, out t)) continue;
                if (t.Id != id) continue;
                at = ResidentView.UnitToUnity(_W, _T, t.X, t.Y) + Vector3.up * 0.6f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the root, the five materials, the shared builders, the lamp object and the kite
        /// line mesh; groups, swings and kites are created later when needed.
        /// </summary>
        public ThingsView(Transform parent, ValeWorld W, ValeMath.Terrain T)
        {
            _root = new GameObject("vale-things").transform; _root.SetParent(parent, false);
            _W = W; _T = T;

            _mLit = ValeMats.Make("ValeHearthLit", "craft-lit", 2000, ValeBlend.Opaque, true, true, UnityEngine.Rendering.CullMode.Off, _owned);
            _mLit.SetVector(ValeIds.Color, Vector4.one);
            _mLit.SetFloat(ValeIds.Rim, 1f);
            _mLit.SetFloat(ValeIds.SeeThrough, 1f);
            _mGlow = ValeMats.Make("ValeHearthGlow", "craft-glow", 2713, ValeBlend.AddGlow, true, false, UnityEngine.Rendering.CullMode.Off, _owned);
            _mGlow.SetVector(ValeIds.Color, Vector4.one);
            _mGlow.SetFloat(ValeIds.SeeThrough, 1f);
            _mGlow.SetFloat(ValeIds.Opacity, 0.9f);
            _mWire = HomeLook.WireMat("craft-plan", HomeLook.WIRE_COL, 0.3f, _owned);
            _mLight = ValeMats.Make("ValeHearthGlow", "craft-light", 2714, ValeBlend.AddGlow, true, false, UnityEngine.Rendering.CullMode.Off, _owned);
            _mLight.SetVector(ValeIds.Color, Vector4.one);
            _mLight.SetFloat(ValeIds.SeeThrough, 1f);
            _mLight.SetFloat(ValeIds.Opacity, 1f);
            _mLine = ValeMats.Make("ValeLine", "craft-kite-line", 2714, ValeBlend.NormalGlow, true, false, UnityEngine.Rendering.CullMode.Off, _owned);
            _mLine.SetVector(ValeIds.Color, new Vector4(0.62f, 0.95f, 1f, 1f));
            _mLine.SetFloat(ValeIds.Opacity, 0.85f);

            _x.Lit = new ValeMeshBuilder("craft-lit", true, true, 1);
            _x.Glow = new ValeMeshBuilder("craft-glow", false, true, 1);
            _x.Wire = new ValeMeshBuilder("craft-wire", false, true, 2);
            _bLight = new ValeMeshBuilder("craft-lights", false, true, 1);

            _lightG = new GameObject("craft-lights"); _lightG.transform.SetParent(_root, false);
            _lightMesh = Keep(new Mesh { name = "craft-lights" });
            _lightMesh.MarkDynamic();
            _lightR = R(_lightG.transform, "lights", _lightMesh, _mLight);
            // The lamp renderer stays off until Lights finds at least one lamp.
            _lightR.enabled = false;

            // One kite line: a slack unit curve along +Z, placed at the paws
            // and stretched to the kite per frame.
            ValeMeshBuilder ln = new ValeMeshBuilder("craft-kite-line", false, true, 0);
            for (int i = 0; i <= 16; i++)
            {
                float t = i / 16f;
                // The sag is -0.28·t·(1−t), deepest at t=0.5 where it is -0.07; alpha climbs from
                // 0.55 at the paws to 1 at the kite, 0.775 halfway.
                ln.V(new Vector3(0, -0.28f * t * (1f - t), t), new Color(1f, 1f, 1f, 0.55f + 0.45f * t));
                // Each vertex after the first joins the one before, giving 16 segments over the 17
                // vertices.
                if (i > 0) ln.Line(i - 1, i);
            }
            _lineMesh = ln.ToMesh(MeshTopology.Lines, 0.2f, false);
            _owned.Add(_lineMesh);
        }

        /// <summary>
        /// Registers the mesh for Dispose and hands it back, so creation and ownership happen in
        /// one expression.
        /// </summary>
        Mesh Keep(Mesh m) { _owned.Add(m); return m; }

        /// <summary>
        /// Makes a child object with a filter and renderer for the mesh, with shadows, light and
        /// reflection probes and dynamic occlusion all turned off.
        /// </summary>
        static MeshRenderer R(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject g = new GameObject(name); g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.allowOcclusionWhenDynamic = false;
            return mr;
        }

        /// <summary>
        /// Builds a group's object, named by slot or as the vale, with dynamic solid, glow and
        /// wire-plan meshes; it starts inactive and stays so until a bake primes it.
        /// </summary>
        Group NewGroup(int i)
        {
            Group g = new Group { Index = i };
            g.G = new GameObject(i == VALE ? "things-vale" : "things-home" + i);
            g.G.transform.SetParent(_root, false);
            g.MLit = Keep(new Mesh { name = "things-lit" });
            g.MGlow = Keep(new Mesh { name = "things-glow" });
            g.MWire = Keep(new Mesh { name = "things-plan" });
            g.MLit.MarkDynamic(); g.MGlow.MarkDynamic(); g.MWire.MarkDynamic();
            g.RLit = R(g.G.transform, "solid", g.MLit, _mLit);
            g.RGlow = R(g.G.transform, "lights", g.MGlow, _mGlow);
            g.RWire = R(g.G.transform, "plan", g.MWire, _mWire);
            g.G.SetActive(false);
            return g;
        }

        /// <summary>
        /// Turning off hides everything at once; turning on leaves the redraw to the next Update.
        /// </summary>
        public void Show(bool on)
        {
            _shown = on;
            if (!on) HideAll();
        }

        /// <summary>
        /// Deactivates every group, swing and kite and the lamp renderer but keeps their meshes,
        /// Primed flags and signatures, so showing again needs no rebake.
        /// </summary>
        void HideAll()
        {
            for (int i = 0; i < GROUPS; i++) if (_g[i] != null && _g[i].G.activeSelf) _g[i].G.SetActive(false);
            for (int i = 0; i < MAX_SWINGS; i++) if (_sw[i] != null && _sw[i].G.activeSelf) _sw[i].G.SetActive(false);
            for (int i = 0; i < MAX_KITES; i++) if (_kite[i] != null && _kite[i].G.activeSelf) _kite[i].G.SetActive(false);
            if (_lightR != null) _lightR.enabled = false;
            Drawn = 0;
        }

        /// <summary>
        /// Runs every frame in a fixed order: hide checks, look tracking, rescan, group bakes and
        /// visibility, then lights, acts, swings and kites, then material values. An open frame
        /// rebakes every stale group and swing at once.
        /// </summary>
        public void Update(float dt, float t, ValeShared v, ValeStage stage,
            List<ResidentView> views, TouchFx fx, bool openFrame)
        {
            Drawn = 0;
            // Missing state, a hidden view or the global drawn switch off all hide everything and
            // skip the frame's work.
            if (!_shown || v == null || v.Craft == null || !ThingLook.Drawn)
            {
                HideAll();
                return;
            }
            // Applied before any bake so the solid material's colour and see-through keyword match
            // the current look.
            FollowLook(stage, v.Residents.Count);

            bool homesOn = HomeLook.Active;
            int stamp = Craft.ThingsStamp(v);
            int ks = KnobSig();
            int mem = MemorialMask(v);
            // A rescan runs on an open frame or when the things, the knobs or the set of memorial
            // homes change.
            if (openFrame || stamp != _stamp || ks != _knobSig || mem != _memMask)
            {
                // The memorial mask is spread by a multiply and folded into the knob signature by
                // xor, so Scan can stamp both into every group in one value; changing either
                // therefore makes every filled group stale.
                Scan(v, ks ^ (mem * unchecked((int)0x3B9ACA07)));
                _stamp = stamp; _knobSig = ks; _memMask = mem;
            }

            int builds = 0;
            // Normally one bake a frame; an open frame allows all 17.
            int max = openFrame ? GROUPS : 1;
            for (int gi = 0; gi < GROUPS; gi++)
            {
                Group g = _g[gi];
                if (_want[gi] == EMPTY)
                {
                    // A group that emptied is hidden and reset so it bakes afresh if things
                    // return, and the lamps are marked for rebuild so its lights go out.
                    if (g != null && (g.Primed || g.G.activeSelf))
                    {
                        g.G.SetActive(false); g.Primed = false; g.Sig = long.MinValue;
                        g.LightN = 0; g.SeenN = 0; _lightsDirty = true;
                    }
                    continue;
                }
                if (g == null) g = _g[gi] = NewGroup(gi);
                // A group is stale when it was never baked or its signature differs from the
                // scan's.
                if (!g.Primed || g.Sig != _want[gi])
                {
                    if (builds < max)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        Bake(g, v, fx);
                        g.Sig = _want[gi];
                        builds++;
                        Rebuilds++;
                        _lightsDirty = true;
                        LastBakeMs = (float)sw.Elapsed.TotalMilliseconds;
                    }
                    // else: the old bake stays on screen until its turn comes
                }
                // Home batches show only while homes are shown; the vale batch shows whenever it
                // is primed.
                bool on = g.Primed && (gi == VALE || homesOn);
                if (g.G.activeSelf != on) g.G.SetActive(on);
                if (on) Drawn += g.Things;
            }

            // Lamp glows are dropped when the stage sheds its wilds or its governor is anything
            // but "full".
            bool shed = stage != null && (stage.WildsShed || stage.Governor != "full");
            Lights(t, homesOn, shed);
            // Acts must fill the act arrays before Swings and Kites read them in the same frame.
            Acts(v);
            Swings(dt, t, v, openFrame);
            Kites(dt, t, v, views);

            // Glow opacity is (0.55 + look glow × 0.45) × clamp(KGlow, 0, 2): with look glow 1 and
            // KGlow 1 it is 1; with no look the 0.45 fallback also gives 1; with look glow 0 and
            // KGlow 0.5 it is 0.275.
            _mGlow.SetFloat(ValeIds.Opacity, (0.55f + (_look != null ? (float)_look.Glow * 0.45f : 0.45f))
                * Mathf.Clamp(ThingLook.KGlow, 0f, 2f));
            HomeLook.SetPulse(_mWire, HomeLook.HoloPulse);
            _mWire.SetFloat(ValeIds.Opacity, 0.3f * ThingLook.KWire);
        }

        // Signature bits: which homes are memorials.
        static int MemorialMask(ValeShared v)
        {
            int m = 0;
            int n = Math.Min(ThingsView.SLOTS, Hearth.HomeCount(v));
            for (int i = 0; i < n; i++)
            {
                HearthState h = v.Hearth;
                if (h != null && i < h.Homes.Count && h.Homes[i].Memorial) m |= 1 << i;
            }
            return m;
        }

        /// <summary>
        /// Folds the thing-look knobs into one int: wonkiness 0.5 gives 350, ornaments +1, wire +2,
        /// lamps +4, and a bind stamp of 3 adds 3027, for 3384 in all.
        /// </summary>
        static int KnobSig()
        {
            return Mathf.RoundToInt(ThingLook.KWonky * 100f) * 7
                + (ThingLook.KOrnaments ? 1 : 0)
                + (ThingLook.KWire > 0.001f ? 2 : 0)
                + (ThingLook.KLamps > 0.001f ? 4 : 0)
                + ThingLook.BindStamp * 1009;
        }

        /// <summary>
        /// Recolours the solid material only when the look object changes, and turns the
        /// see-through keyword on only when the stage's effects ask for see-through without parity
        /// and at least one resident exists.
        /// </summary>
        void FollowLook(ValeStage stage, int residents)
        {
            if (stage == null) return;
            ValeLook lk = stage.Look;
            if (lk != null && !ReferenceEquals(lk, _look))
            {
                _look = lk;
                _mLit.SetVector(ValeIds.Color, ThreeCol.Int(lk.Flora));
            }
            bool want = !stage.Fx.parity && stage.Fx.seeThrough && residents > 0;
            if (want != _seeOn)
            {
                _seeOn = want;
                if (want) _mLit.EnableKeyword("_VALE_SEE");
                else _mLit.DisableKeyword("_VALE_SEE");
            }
        }

        /// Where a thing goes: the Vale, its home, or nowhere.
        static int GroupOf(ValeShared v, ThingView tv)
        {
            // Returns -1 for undrawable recipes, recipes 2 and 13 (13 is drawn by Swings), recipes
            // with no spec, and category-3 things with state bit 0x4 set.
            if (!ThingLook.Drawable(tv.Recipe)) return -1;
            if (tv.Recipe == 2 || tv.Recipe == 13) return -1;
            RecipeSpec sp = CraftRecipes.Of(tv.Recipe);
            if (sp == null) return -1;
            if (sp.Cat == 3 && (tv.State & 0x4) != 0) return -1;
            int h = HomeIndex(v, tv.Home);
            // A thing whose home is not found, or whose home sits at slot 16 or beyond, falls into
            // the vale batch.
            if (h < 0 || h >= SLOTS) return VALE;
            return h;
        }

        /// <summary>
        /// Position of the home with this id in the hearth's list, or -1 when there is no hearth,
        /// the id is negative or no home matches.
        /// </summary>
        static int HomeIndex(ValeShared v, int id)
        {
            HearthState h = v.Hearth;
            if (h == null || id < 0) return -1;
            for (int i = 0; i < h.Homes.Count; i++) if (h.Homes[i].Id == id) return i;
            return -1;
        }

        /// The bounded part of a build: a 96-record scan, a hash per record,
        /// nothing allocated.
        void Scan(ValeShared v, int ks)
        {
            for (int i = 0; i < GROUPS; i++) _want[i] = EMPTY;
            int n = Craft.ThingCount(v);
            _scanN = Math.Min(n, MAX_SCAN);
            ThingView tv = default(ThingView);
            for (int i = 0; i < _scanN; i++)
            {
                // Marked unassigned first, so a record that cannot be read stays out of every
                // group.
                _groupOf[i] = -1;
                if (!Craft.ThingAt(v, i, out tv)) continue;
                int g = GroupOf(v, tv);
                if (g < 0) continue;
                _groupOf[i] = g;
                // Id + recipe + place + rotation + stage + variant + hue + group
                unchecked
                {
                    // Only state bits 0 and 2 (mask 5) enter the hash, so other state changes
                    // never force a rebake.
                    long x = tv.Id * 1000003L
                        + tv.Recipe * 7919L + tv.Place * 131L + tv.Rot * 17L + tv.Stage * 3L
                        + tv.Variant * 101L + tv.Hue * 13L + tv.Group * 5L
                        + ((tv.State & 5) * 997L) + tv.Home * 31L;
                    // The position it was put at.
                    x = x * 1009L + (long)Math.Floor(tv.X * 65536.0) * 7L + (long)Math.Floor(tv.Y * 65536.0);
                    // The parts raised so far.
                    for (int p = 0; p < tv.Parts; p++) x = x * 31L + Craft.PartOf(v, i, p);
                    long g0 = _want[g];
                    g0 = g0 * 1000003L + x;
                    // Keeps a filled group off the EMPTY value.
                    if (g0 == EMPTY) g0 = 1;
                    _want[g] = g0;
                }
            }
            // The knobs and the memorials stamp every group.
            for (int i = 0; i < GROUPS; i++)
                if (_want[i] != EMPTY) { unchecked { long x = _want[i] * 31L + ks; _want[i] = x == EMPTY ? 1 : x; } }
        }

        /// <summary>
        /// Rebuilds one group from the shared context: resets builders and lanes, emits each thing
        /// Scan gave this group, patches the wire lanes, uploads the three meshes, sets bounds and
        /// renderer switches, counts triangles and things and marks it primed. The caller records
        /// the signature.
        /// </summary>
        void Bake(Group g, ValeShared v, TouchFx fx)
        {
            BakeCtx x = _x;
            HomeLook.Reset(x.Lit); HomeLook.Reset(x.Glow); HomeLook.Reset(x.Wire);
            _lanes.Clear();
            x.Boxed = false;
            x.V = v;

            // The parts seen from the last bake, for detecting a raising.
            int np = Math.Min(g.SeenN, PER_GROUP);
            Array.Copy(g.SeenId, _prevId, np);
            Array.Copy(g.SeenSet, _prevSet, np);
            g.SeenN = 0; g.LightN = 0;

            _homeGrid = false;
            DwellingView d = default(DwellingView);
            // Only home slots with a live dwelling and a matching hearth entry get a home frame;
            // the vale batch never does.
            bool hasHome = g.Index < SLOTS && Hearth.HomeAt(v, g.Index, out d);
            Dwelling home = hasHome && v.Hearth != null && g.Index < v.Hearth.Homes.Count
                ? v.Hearth.Homes[g.Index] : null;
            if (home == null) hasHome = false;
            HomeFrame homeF = hasHome ? HomeFrame.Of(_W, _T, d.X, d.Y, d.Rw, d.Door) : default(HomeFrame);

            int built = 0;
            ThingView tv = default(ThingView);
            for (int i = 0; i < _scanN; i++)
            {
                // Each record is read again here, so what is drawn comes from the current records
                // at the indices Scan kept.
                if (_groupOf[i] != g.Index || !Craft.ThingAt(v, i, out tv)) continue;
                Vector3 at;
                Emit(g, v, i, tv, hasHome, d, home, homeF, out at);
                built++;
                // Only the first 32 things of a group are remembered, and effects fire only on a
                // group that was already primed and for a thing it saw before, so the first bake
                // and new things stay quiet.
                if (g.SeenN < PER_GROUP)
                {
                    int k = g.SeenN++;
                    g.SeenId[k] = tv.Id; g.SeenSet[k] = tv.PartsSet;
                    if (fx != null && g.Primed)
                    {
                        int prevSet = -1;
                        for (int j = 0; j < np; j++) if (_prevId[j] == tv.Id) { prevSet = _prevSet[j]; break; }
                        // A sparkle marks any increase in parts set; the gold pulse marks crossing
                        // into complete, e.g. 4 parts with 3 set before and 4 now.
                        if (prevSet >= 0 && tv.PartsSet > prevSet)
                            fx.Sparkles(at + Vector3.up * 0.3f, HoloKit.SPARK, 6, 1.4f);
                        if (prevSet >= 0 && prevSet < tv.Parts && tv.PartsSet >= tv.Parts)
                            fx.Pulse(at, TouchFx.GOLD, 0.4f, 2.2f, 0.9f, 0.7f);
                    }
                }
            }
            _lanes.Patch(x.Wire, 0, x.Wire.Count);

            Vector3 c = hasHome ? homeF.Centre : Vector3.zero;
            KitBake.Into(g.MLit, x.Lit, MeshTopology.Triangles);
            KitBake.Into(g.MGlow, x.Glow, MeshTopology.Triangles);
            KitBake.Into(g.MWire, x.Wire, MeshTopology.Lines);
            // Bounds come from the emitted geometry when any was boxed, else a 2-unit cube at the
            // home centre or origin, then grow by 0.6 in size.
            Bounds b = x.Boxed ? x.Box : new Bounds(c, Vector3.one * 2f);
            b.Expand(0.6f);
            g.MLit.bounds = b; g.MGlow.bounds = b; g.MWire.bounds = b;
            g.RLit.enabled = !x.Lit.Empty;
            g.RGlow.enabled = !x.Glow.Empty;
            g.RWire.enabled = !x.Wire.Empty;
            // Triangle count covers solid and glow only; the wire plan is lines.
            g.Tris = x.Lit.IndexCount / 3 + x.Glow.IndexCount / 3;
            g.Things = built;
            g.Primed = true;
        }

        /// <summary>
        /// Picks a model matrix and frame for the thing, bakes its raised parts, wire plans for
        /// unraised parts, glow twins, fence rope, ornaments and lamp light, and returns in at the
        /// frame-local point 0.4 above the model origin. Category-3 things with a home go through
        /// Stored, place category 0 with a home uses the home grid, and all others get their own
        /// ground frame.
        /// </summary>
        void Emit(Group g, ValeShared v, int i, ThingView tv, bool hasHome, DwellingView d,
            Dwelling home, HomeFrame homeF, out Vector3 at)
        {
            BakeCtx x = _x;
            int recipe = tv.Recipe;
            // The vale batch, index 16, gets slot code 0 here.
            int slot = g.Index & 15;
            RecipeSpec sp = CraftRecipes.Of(recipe);
            int place = CraftRecipes.CatAt(recipe, tv.Place);
            M34 model = M34.Identity();
            float lampW = 0f;
            bool onHouse = sp != null && sp.Cat == 3 && hasHome;

            if (onHouse) Stored(tv, d, home, homeF, out model, out lampW);
            else if (place == 0 && hasHome)
            {
                HomeGrid(homeF, d);
                double kx, kz;
                homeF.ToKit(tv.X, tv.Y, out kx, out kz);
                double sink = recipe == 12 ? 0.03 : 0.0;
                // Home-grid things are lifted by 0.008 of the home radius, recipe 12 by another
                // 0.03, and turned by their frame direction relative to the door.
                model = M34.Translate(kx, 0.008 * d.Rw + sink, kz)
                    .Mul(M34.TurnY(ThingLook.TurnIn(d.Door, ThingLook.FrameDir(recipe, tv.Place, tv.Rot))));
                // Only home-grid and recipe-0 stored things carry lamp weight 1; all others bake
                // with 0.
                lampW = 1f;
            }
            else
            {
                x.F = ThingLook.FrameAt(_W, _T, tv.X, tv.Y, ThingLook.FrameDir(recipe, tv.Place, tv.Rot));
                x.T = _T;
                // x.F no longer holds the home frame, so the next home-grid thing must resample
                // its ground.
                _homeGrid = false;
                // Recipe 9 with a home keeps the home's ground height instead of its own.
                if (hasHome && recipe == 9) x.F.Gy = homeF.Gy;
                if (hasHome && recipe == 10)
                {
                    // Hung by the home's window rather than sampling the ground.
                    CraftKitInfo ki = ThingLook.Info;
                    float ph = ki != null ? ki.Ref(ThingLook.BaseName(recipe, tv.Variant), "height", 0.32f) : 0.32f;
                    // Height is home ground plus window bottom minus the kit height: ground 2,
                    // window bottom 0.9 and height 0.32 give 2.58; with no terrain set, no ground
                    // is sampled.
                    x.F.Gy = homeF.Gy + WinBottom(d) - ph;
                    x.T = null;
                }
                if (x.T != null) x.SampleGround(ThingLook.Radius(recipe, tv.Variant));
                else x.GroundSet = false;
                if (recipe == 1 && tv.Place == 7)
                {
                    CraftKitInfo ki2 = ThingLook.Info;
                    // Recipe 1 at place 7 is scaled up by the kit's porch_scale reference, 1.8
                    // when the kit gives none.
                    model = M34.Scale(ki2 != null ? ki2.Ref(ThingLook.BaseName(recipe, tv.Variant), "porch_scale", 1.8f) : 1.8);
                }
                if (recipe == 15)
                {
                    // Recipe 15 is laid flat, turned a quarter turn about X and raised 0.06.
                    model = M34.Translate(0, 0.06, 0).Mul(M34.TurnX(-Math.PI / 2));
                }
            }
            double h3x, h3y, h3z;
            model.P(0, 0.4, 0, out h3x, out h3y, out h3z);
            at = x.F.Local(h3x, h3y, h3z);

            float code = ThingLook.Code(slot, 0);
            float codeG = ThingLook.Code(slot, 5);
            float hologram = HomeLook.Code(slot, 0, 0);
            Color hueL = ThingLook.HueLight(tv.Hue);
            Color sellenorL = ThingLook.GroupLight(tv.Group);
            // A memorial home's things are baked with lit flag 2 and get no glows, lamp, rope or
            // ornaments.
            bool mem = hasHome && d.Memorial;
            // A lamp shines only for recipe 5 with state bit 1 set, at stage 2 or later, away from
            // memorials.
            bool lampOn = recipe == 5 && (tv.State & 1) != 0 && tv.Stage >= 2 && !mem;

            // Parts drawn are the parts reached, capped at the recipe's part count.
            int np = Math.Min(tv.Parts, ThingLook.PartCount(recipe));
            int legI = ThingLook.ShortLeg(tv.Id, recipe);
            float wk = ThingLook.KWonky;
            // Per-thing glow phase from the fractional part of id × 0.618034: id 3 gives 0.854,
            // and part 1 then shifts it to (0.854 + 0.37) mod 1 = 0.224.
            float gd = (tv.Id * 0.618034f) % 1f;
            bool wireOn = ThingLook.KWire > 0.001f;
            // Fence rails are handled only when every part fits in the 16 post slots.
            bool rails = recipe == 7 && np <= _postAt.Length;
            for (int pi = 0; pi < np; pi++)
            {
                int piece = recipe == 7 ? ThingLook.FencePiece(v, tv.Variant, pi, np) : pi;
                // Piece 2 of recipe 15 is left out of the ground bake.
                if (recipe == 15 && piece == 2) continue;
                int slotEnd;
                KitMeshData part = ThingLook.PartPiece(recipe, tv.Variant, piece, out slotEnd);
                if (part == null) continue;
                M34 pm = model;
                // A rail joins the two posts already on the lawn.
                if (rails) pm = pm.Mul(ThingLook.FenceAt(v, v.Craft.Things[i], pi, np, x.F, part));
                int set = Craft.PartOf(v, i, pi);
                // An unraised part shows only as a wire plan, and only while the wire knob is on;
                // it gets no crook, post top or glow.
                if (set == 0) { if (wireOn) HomeBake.Wire(x, HoloWire.Of(part), pm, false, hologram, Color.white, _lanes); continue; }   // not raised yet
                pm = pm.Mul(ThingLook.Crook(tv.Id, pi, set, part, wk, pi == legI));
                // Post tops are recorded only for raised parts; Threads checks both ends are
                // raised before reading them.
                if (rails) _postAt[pi] = PostTop(pm, part);
                HomeBake.Lit(x, part, pm, false, code, lampW, mem ? 2 : 0, Color.white, 0f, 0, 1, null);
                if (mem) continue;   // the slots stay dark on a memorial
                // The glow phase is shifted per part.
                float gdp = (gd + pi * 0.37f) % 1f;
                KitMeshData glPart = ThingLook.Twin(recipe, tv.Variant, piece, 1);
                if (glPart != null) HomeBake.Glow(x, glPart, pm, false, codeG, hueL, gdp, 0, 1, null);
                KitMeshData rawPart = ThingLook.Twin(recipe, tv.Variant, piece, 2);
                if (rawPart != null) HomeBake.Glow(x, rawPart, pm, false, codeG, sellenorL, gdp, 0, 1, null);
                // The warm twin of recipe 5's last part lights only when the lamp is on, and fence
                // rails skip warm twins altogether.
                bool warmTip = recipe == 5 && piece == ThingLook.PartCount(recipe) - 1;
                if (!rails && (!warmTip || lampOn))
                {
                    KitMeshData wPart = ThingLook.Twin(recipe, tv.Variant, piece, 3);
                    if (wPart != null) HomeBake.Glow(x, wPart, pm, false, codeG, Color.white, gdp, 0, 1, null);
                }
            }
            // Rope is added after the loop because it needs every raised post top.
            if (rails && !mem) Threads(v, i, np, sellenorL, codeG);

            if (tv.Stage >= 2 && ThingLook.KOrnaments && !mem) Ornaments(tv, model, slot, lampW, hueL, sellenorL);

            // Lamps past the group's eight slots are skipped; the weight is 0.8 on a home grid and
            // 1 elsewhere.
            if (lampOn && g.LightN < LIGHTS_GROUP)
            {
                Vector3 lw = ThingLook.LampLightAt(tv.Variant);
                double lx, ly, lz;
                model.P(lw.x, lw.y, lw.z, out lx, out ly, out lz);
                Vector3 lv = x.F.Local(lx, ly, lz);
                float lift;
                // The light point is draped onto the ground before being stored in the group.
                HomeBake.Drape(x, ref lv, out lift);
                g.Lights[g.LightN++] = new Vector4(lv.x, lv.y, lv.z, place == 0 ? 0.8f : 1f);
            }
        }

        /// The rope between consecutive raised posts' tops, tinted by the group colour.
        void Threads(ValeShared v, int i, int np, Color sellenorL, float code)
        {
            BakeCtx x = _x;
            // The rope colour tints a base toward the group light: a white light gives (0.55,
            // 0.75, 0.9) at alpha 0.55.
            Color c = new Color(0.3f + 0.25f * sellenorL.r, 0.45f + 0.3f * sellenorL.g, 0.55f + 0.35f * sellenorL.b, 0.55f);
            for (int k = 0; k + 1 < np; k++)
            {
                // A span is skipped when either post is unraised, so only recorded tops are
                // joined.
                if (Craft.PartOf(v, i, k) == 0 || Craft.PartOf(v, i, k + 1) == 0) continue;
                Vector3 a = _postAt[k], b = _postAt[k + 1];
                float lift;
                HomeBake.Drape(x, ref a, out lift);
                HomeBake.Drape(x, ref b, out lift);
                // Each span is a four-sided glow rod of radius 0.022 between the draped tops.
                Rod(x.Glow, a, b, 0.022f, c, code, 4);
            }
        }

        /// A post's top in the frame: centred, a little below its upper end.
        Vector3 PostTop(M34 pm, KitMeshData k)
        {
            double wx, wy, wz;
            // The height is 0.6 below the part's top but at least 0.3 above its bottom: a part
            // spanning 0 to 2 gives 1.4, one spanning 0 to 0.5 gives 0.3.
            pm.P((k.MinX + k.MaxX) * 0.5, Math.Max(k.MinY + 0.3, k.MaxY - 0.6), (k.MinZ + k.MaxZ) * 0.5, out wx, out wy, out wz);
            return _x.F.Local(wx, wy, wz);
        }

        /// The knickknacks on top of a thing, picked by hashing the id so
        /// two things of a kind do not wear the same set in the same place.
        void Ornaments(ThingView tv, M34 baseM, int slot, float lampW, Color hueL, Color sellenorL)
        {
            CraftKitInfo ki = ThingLook.Info;
            if (ki == null) return;
            CraftKitInfo.Orn[] orns;
            if (!ki.Ornaments.TryGetValue(ThingLook.BaseName(tv.Recipe, tv.Variant), out orns) || orns == null || orns.Length == 0) return;
            BakeCtx x = _x;
            float code = ThingLook.Code(slot, 0);
            float codeG = ThingLook.Code(slot, 5);
            char[] tags = { 'e', 'h', 'f' };
            for (int ti = 0; ti < tags.Length; ti++)
            {
                char tag = tags[ti];
                int count = 0;
                for (int oi = 0; oi < orns.Length; oi++) if (orns[oi].Tag == tag) count++;
                if (count == 0) continue;
                // With three matching ornaments and a hash of 0.7, 0.7 × 3 = 2.1 truncates to 2,
                // so the third ornament with that tag is chosen.
                int pick = (int)(HomeLook.H01((uint)(tv.Id * 7 + ti), 31) * count) % count, chosen = -1;
                for (int oi = 0; oi < orns.Length; oi++)
                {
                    if (orns[oi].Tag != tag) continue;
                    if (pick-- == 0) { chosen = oi; break; }
                }
                if (chosen < 0) continue;
                string bole, glowN, rawN, warmN;
                ThingLook.OrnNames(tv.Group, ti, out bole, out glowN, out rawN, out warmN);
                KitMeshData piece = ThingLook.Piece(bole);
                if (piece == null) continue;
                // The pose is applied on top of the thing's own model, so ornaments follow its
                // placement and scale.
                M34 m = baseM.Mul(ThingLook.OrnPose(orns[chosen], (uint)(tv.Id * 13 + ti)));
                HomeBake.Lit(x, piece, m, false, code, lampW, 0, Color.white, 0f, 0, 1, null);
                float gdp = (tv.Id * 0.29f + ti * 0.31f) % 1f;
                KitMeshData glPart = ThingLook.Piece(glowN);
                if (glPart != null) HomeBake.Glow(x, glPart, m, false, codeG, hueL, gdp, 0, 1, null);
                KitMeshData rawPart = ThingLook.Piece(rawN);
                if (rawPart != null) HomeBake.Glow(x, rawPart, m, false, codeG, sellenorL, gdp, 0, 1, null);
                KitMeshData wPart = ThingLook.Piece(warmN);
                if (wPart != null) HomeBake.Glow(x, wPart, m, false, codeG, Color.white, gdp, 0, 1, null);
            }
        }

        /// <summary>
        /// Places category-3 things stored at a home. Recipe 0 goes on the home grid inside the
        /// home and returns at once; recipe 14 stands in its own frame further out on the other
        /// side and keeps an identity model; others stand just outside the wall, tipped back and
        /// sunk.
        /// </summary>
        void Stored(ThingView tv, DwellingView d, Dwelling h, HomeFrame homeF, out M34 m, out float lampW)
        {
            BakeCtx x = _x;
            // Direction six steps on from the door, the base the stored things are placed around.
            int bits = Hearth.Dir(d.Door + 6);
            m = M34.Identity();
            lampW = 0f;
            if (tv.Recipe == 0)
            {
                int piece = Hearth.Dir(bits + 1);
                // Distance is 0.8 of the home radius times cos(π/8), turned into units by the
                // span: radius 4 and span 100 give about 0.0296.
                double r = d.Rw * Math.Cos(Math.PI / 8) * 0.8 / _W.Span;
                double x1 = d.X + Hearth.DX16[piece] * r;
                double z1 = d.Y + Hearth.DY16[piece] * r;
                HomeGrid(homeF, d);
                double kx, kz;
                homeF.ToKit(x1, z1, out kx, out kz);
                m = M34.Translate(kx, 0.008 * d.Rw, kz)
                    .Mul(M34.TurnY(ThingLook.TurnIn(d.Door, Hearth.Dir(piece + 8))));
                lampW = 1f;
                return;
            }
            bool far = tv.Recipe == 14;
            int depth = Hearth.Dir(bits + (far ? -1 : 1));
            // Recipe 14 stands 0.95 beyond the home radius, other stored things 0.75, converted
            // into units by the span.
            double rs = (d.Rw + (far ? 0.95 : 0.75)) / _W.Span;
            double sx = d.X + Hearth.DX16[depth] * rs;
            double sz = d.Y + Hearth.DY16[depth] * rs;
            x.F = ThingLook.FrameAt(_W, _T, sx, sz, far ? Hearth.Dir(depth + 4) : depth);
            x.T = _T;
            x.SampleGround(far ? 2.2 : 1.6);
            _homeGrid = false;
            if (!far)
            {
                int st;
                KitMeshData bp = ThingLook.PartPiece(15, tv.Variant, 0, out st);
                // The sink raises the tipped base so its bottom clears the ground: a base bottom
                // of -0.5 gives 0.5 × cos(π/15) + 0.08 ≈ 0.569; with no base piece it is 1.2.
                double sink = bp != null ? -bp.MinY * Math.Cos(Math.PI / 15) + 0.08 : 1.2;
                m = M34.Translate(0, sink, 0).Mul(M34.TurnX(-Math.PI / 15));
            }
        }

        /// <summary>
        /// Points the shared frame at the home and samples ground over the home radius plus 3.6,
        /// only when the grid was not already sampled in this bake or the ground is unset.
        /// </summary>
        void HomeGrid(HomeFrame homeF, DwellingView d)
        {
            BakeCtx x = _x;
            x.F = homeF; x.T = _T;
            if (!_homeGrid || !x.GroundSet) { x.SampleGround(d.Rw + 3.6); _homeGrid = true; }
        }

        /// The bottom of the home's window piece, scaled to the home; 1 when
        /// there is none.
        static float WinBottom(DwellingView d)
        {
            int form = d.Form;
            int n = Hearth.PartCount(form);
            bool backWall = d.Window == Hearth.Dir(d.Door + 4);
            for (int i = 0; i < n; i++)
            {
                int kind, by, ang, lift;
                Hearth.PartInfo(form, i, out kind, out by, out ang, out lift);
                if (kind != 3) continue;
                KitMeshData w = HomeLook.Piece(HomeLook.PartName(form, i, backWall ? 2 : 3));
                if (w != null) return (float)(w.MinY * d.Rw);
            }
            return 1f;
        }

        /// The lamps' glows and ground pools, rebuilt after a bake; hidden
        /// with the homes or when the wilds are shed.
        void Lights(float t, bool homesOn, bool shed)
        {
            if (_lightsDirty)
            {
                _lightsDirty = false;
                KitBake.Reset(_bLight);
                _lightsN = 0;
                float glow = ThingLook.Code(0, 5);
                Color warmb = new Color(1f, 0.62f, 0.26f, 1f);
                Bounds box = new Bounds();
                bool boxed = false;
                for (int gi = 0; gi < GROUPS; gi++)
                {
                    Group g = _g[gi];
                    if (g == null || !g.Primed) continue;
                    for (int k = 0; k < g.LightN; k++)
                    {
                        Vector4 L = g.Lights[k];
                        Vector3 p = new Vector3(L.x, L.y, L.z);
                        float w = L.w;
                        HomeLook.Blob(_bLight, p, 1.05f * w, new Color(warmb.r * 0.5f, warmb.g * 0.5f, warmb.b * 0.5f, 0.5f), glow, 10);
                        Vector3 q = p;
                        // The pool rests 0.05 above the terrain sampled at (x, −z), or 1.5 below
                        // the lamp when there is no terrain.
                        q.y = _T != null ? (float)_T.Y(p.x, -p.z) + 0.05f : p.y - 1.5f;
                        HomeLook.Pool(_bLight, q, 2.4f * w, new Color(warmb.r * 0.32f, warmb.g * 0.32f, warmb.b * 0.32f, 0.32f), glow, 16, _T);
                        if (boxed) box.Encapsulate(p); else { box = new Bounds(p, Vector3.zero); boxed = true; }
                        _lightsN++;
                    }
                }
                KitBake.Into(_lightMesh, _bLight, MeshTopology.Triangles);
                // With no lights the bounds are left as they were; the renderer is then off
                // because the count is zero.
                if (boxed) { box.Expand(6f); _lightMesh.bounds = box; }
            }
            // Lamps show only when some exist, homes are shown, the wilds are not shed and the
            // lamp knob is above zero.
            bool on = _lightsN > 0 && homesOn && !shed && ThingLook.KLamps > 0.001f;
            if (_lightR.enabled != on) _lightR.enabled = on;
            // A slow flicker: with the knob at 1 the opacity sways between 0.84 and 1.0 as
            // sin(2.3t) runs from −1 to 1.
            if (on) _mLight.SetFloat(ValeIds.Opacity, Mathf.Clamp(ThingLook.KLamps, 0f, 2f) * (0.92f + 0.08f * Mathf.Sin(t * 2.3f)));
        }

        /// <summary>
        /// Collects owned craft acts of kinds 9, 10 and 11 from residents in order, up to 32,
        /// recording which resident index holds each.
        /// </summary>
        void Acts(ValeShared v)
        {
            _actN = 0;
            CraftActView a = default(CraftActView);
            for (int i = 0; i < v.Residents.Count && _actN < MAX_ACTS; i++)
            {
                Sim r = v.Residents[i];
                if (r == null) continue;
                if (!Reports.CraftActOf(r, out a) || !a.Owned) continue;
                if (a.Act != 9 && a.Act != 10 && a.Act != 11) continue;
                _actThing[_actN] = a.Thing; _actKind[_actN] = a.Act; _actWho[_actN] = i;
                _actR0[_actN] = a.ActRound; _actR1[_actN] = a.ActEnd;
                _actN++;
            }
        }

        /// <summary>
        /// Walks every thing record for recipe 13, finds or claims a pool slot per swing, rebakes
        /// it when its signature changes, eases its amplitude toward the push its acts ask for and
        /// turns its pivot; swings with no free slot are skipped, and slots not seen this frame are
        /// freed.
        /// </summary>
        void Swings(float dt, float t, ValeShared v, bool openFrame)
        {
            for (int i = 0; i < MAX_SWINGS; i++) if (_sw[i] != null) _sw[i].Seen = false;
            int n = Craft.ThingCount(v);
            bool held = false;
            ThingView tv = default(ThingView);
            // At most one swing is rebaked a frame, unless the frame is open.
            for (int i = 0; i < n; i++)
            {
                if (!Craft.ThingAt(v, i, out tv) || tv.Recipe != 13) continue;
                Swing s = FindSwing(tv.Id);
                if (s == null)
                {
                    s = FreeSwing();
                    if (s == null) continue;
                    // A freshly claimed slot is unprimed, so it bakes at once if the per-frame
                    // allowance permits.
                    s.Id = tv.Id; s.Primed = false; s.Amp = 0f;
                }
                s.Seen = true;
                long sig = SwingSig(v, i, tv);
                if (!s.Primed || sig != s.Sig)
                {
                    if (!held || openFrame)
                    {
                        BakeSwing(s, v, i, tv);
                        s.Sig = sig;
                        held = true;
                        Rebuilds++;
                    }
                }
                // A swing waiting for its first bake stays hidden this frame.
                if (!s.Primed) continue;
                if (!s.G.activeSelf) s.G.SetActive(true);
                // Pushed while someone is using it; eased back when nobody is.
                float target = 0f;
                for (int a = 0; a < _actN; a++)
                {
                    if (_actThing[a] != tv.Id) continue;
                    // Act 9 pushes to 0.42 and act 10 to 0.6, taking the largest over all acts on
                    // this swing.
                    if (_actKind[a] == 9) target = Mathf.Max(target, 0.42f);
                    else if (_actKind[a] == 10) target = Mathf.Max(target, 0.6f);
                }
                target *= Mathf.Clamp(ThingLook.KSwing, 0f, 2f);
                // Amplitude moves at 0.35 a second, so rising from 0 to 0.6 takes about 1.7
                // seconds.
                s.Amp = Mathf.MoveTowards(s.Amp, target, dt * 0.35f);
                float ang = ThingLook.SwingAngle(t, s.Amp);
                s.Pivot.localRotation = Quaternion.AngleAxis(ang * Mathf.Rad2Deg, s.Axis);
                Drawn++;
            }
            for (int i = 0; i < MAX_SWINGS; i++)
            {
                Swing s = _sw[i];
                if (s == null || s.Seen || s.Id < 0) continue;
                // A freed slot keeps its objects and meshes for reuse but is hidden and must
                // rebake.
                s.Id = -1; s.Primed = false;
                s.G.SetActive(false);
            }
        }

        Swing FindSwing(int id)
        {
            for (int i = 0; i < MAX_SWINGS; i++) if (_sw[i] != null && _sw[i].Id == id) return _sw[i];
            return null;
        }

        /// <summary>
        /// Fills the first empty pool entry with a new swing object, pivot, three meshes and
        /// renderers parented to the pivot, then returns the first entry whose id is free, or null
        /// when all six are taken.
        /// </summary>
        Swing FreeSwing()
        {
            for (int i = 0; i < MAX_SWINGS; i++)
            {
                if (_sw[i] == null)
                {
                    Swing s = new Swing();
                    s.G = new GameObject("swing" + i); s.G.transform.SetParent(_root, false);
                    s.Pivot = new GameObject("pivot").transform; s.Pivot.SetParent(s.G.transform, false);
                    s.MLit = Keep(new Mesh { name = "swing-lit" });
                    s.MGlow = Keep(new Mesh { name = "swing-glow" });
                    s.MWire = Keep(new Mesh { name = "swing-plan" });
                    s.MLit.MarkDynamic(); s.MGlow.MarkDynamic(); s.MWire.MarkDynamic();
                    s.RLit = R(s.Pivot, "solid", s.MLit, _mLit);
                    s.RGlow = R(s.Pivot, "lights", s.MGlow, _mGlow);
                    s.RWire = R(s.Pivot, "plan", s.MWire, _mWire);
                    s.G.SetActive(false);
                    _sw[i] = s;
                }
                if (_sw[i].Id < 0) return _sw[i];
            }
            return null;
        }

        /// <summary>
        /// Hashes id, stage, variant, rotation, hue, group, the last knob signature, each raised
        /// part and the quantised position; place and state are not part of it.
        /// </summary>
        long SwingSig(ValeShared v, int i, ThingView tv)
        {
            unchecked
            {
                long x = tv.Id * 1000003L + tv.Stage * 31 + tv.Variant * 131 + tv.Rot * 17
                    + tv.Hue * 3 + tv.Group * 101 + _knobSig;
                for (int p = 0; p < tv.Parts; p++) x = x * 31L + Craft.PartOf(v, i, p);
                return x * 1009L + (long)Math.Floor(tv.X * 65536.0) * 7L + (long)Math.Floor(tv.Y * 65536.0);
            }
        }

        /// <summary>
        /// Bakes one swing into its own meshes in a frame centred on the swing object, hangs the
        /// kit from the pivot, adds the bar when two stems are near, and activates it.
        /// </summary>
        void BakeSwing(Swing s, ValeShared v, int i, ThingView tv)
        {
            BakeCtx x = _x;
            HomeLook.Reset(x.Lit); HomeLook.Reset(x.Glow); HomeLook.Reset(x.Wire);
            _lanes.Clear();
            x.Boxed = false;
            x.V = v;
            x.T = null; x.GroundSet = false;

            // The two nearest standing giant stems set the bar's line. Without
            // them the thing's own rotation sets it.
            GiantRead ga, gb;
            bool two = Stems(v, tv, out ga, out gb);
            double rx, rz;
            if (two)
            {
                // The bar line runs between the two stems in world units; two stems at the same
                // spot fall back to +X.
                double dx = (gb.X - ga.X) * _W.Span, dy = (gb.Y - ga.Y) * _W.Span;
                double dl = Math.Sqrt(dx * dx + dy * dy);
                if (dl > 1e-6) { dx /= dl; dy /= dl; } else { dx = 1; dy = 0; }
                // The frame faces across the bar: stems along +X give a frame direction of +Z.
                rx = -dy; rz = dx;
            }
            else
            {
                int rd = ThingLook.FrameDir(13, -1, tv.Rot);
                rx = Hearth.DX16[rd]; rz = Hearth.DY16[rd];
            }
            // A unit frame at the origin with only a direction, so vertices stay local to the
            // swing object.
            x.F = new HomeFrame {
                Cx = 0, Cz = 0, Gy = 0, Rw = 1, Dx = rx, Dz = rz,
                Span = _W.Span, WCz = _W.Cz };

            CraftKitInfo ki = ThingLook.Info;
            // Hanging height comes from the kit's hang_y reference, 4.6 when the kit gives none.
            float hung = ki != null ? ki.Ref(ThingLook.BaseName(13, tv.Variant), "hang_y", 4.6f) : 4.6f;

            Vector3 foot = ResidentView.UnitToUnity(_W, _T, tv.X, tv.Y);
            s.G.transform.localPosition = foot + Vector3.up * hung;
            s.Pivot.localRotation = Quaternion.identity;
            // The pivot swings about the frame's local X axis.
            s.Axis = x.F.Dir(1, 0, 0).normalized;
            // The kit hangs from the pivot, its origin back down at the foot.
            M34 hang = M34.Translate(0, -hung, 0);

            float code = ThingLook.Code(0, 0);
            float codeG = ThingLook.Code(0, 5);
            float hologram = HomeLook.Code(0, 0, 0);
            Color hueL = ThingLook.HueLight(tv.Hue);
            Color sellenorL = ThingLook.GroupLight(tv.Group);
            int np = Math.Min(tv.Parts, ThingLook.PartCount(13));
            for (int pi = 0; pi < np; pi++)
            {
                int slotEnd;
                KitMeshData part = ThingLook.PartPiece(13, tv.Variant, pi, out slotEnd);
                if (part == null) continue;
                int set = Craft.PartOf(v, i, pi);
                if (set == 0) { if (ThingLook.KWire > 0.001f) HomeBake.Wire(x, HoloWire.Of(part), hang, false, hologram, Color.white, _lanes); continue; }
                // Swings get 0.6 of the wonky knob and never take the short leg.
                M34 m = hang.Mul(ThingLook.Crook(tv.Id, pi, set, part, 0.6f * ThingLook.KWonky, false));
                HomeBake.Lit(x, part, m, false, code, 0f, 0, Color.white, 0f, 0, 1, null);
                // Glow phase shifts per part only, so every swing's parts glow in the same rhythm.
                float gd = (pi * 0.37f) % 1f;
                KitMeshData glPart = ThingLook.Twin(13, tv.Variant, pi, 1);
                if (glPart != null) HomeBake.Glow(x, glPart, m, false, codeG, hueL, gd, 0, 1, null);
                KitMeshData rawPart = ThingLook.Twin(13, tv.Variant, pi, 2);
                if (rawPart != null) HomeBake.Glow(x, rawPart, m, false, codeG, sellenorL, gd, 0, 1, null);
                KitMeshData wPart = ThingLook.Twin(13, tv.Variant, pi, 3);
                if (wPart != null) HomeBake.Glow(x, wPart, m, false, codeG, Color.white, gd, 0, 1, null);
            }
            if (two) Bar(x, ga, gb, foot, sellenorL);
            _lanes.Patch(x.Wire, 0, x.Wire.Count);

            KitBake.Into(s.MLit, x.Lit, MeshTopology.Triangles);
            KitBake.Into(s.MGlow, x.Glow, MeshTopology.Triangles);
            KitBake.Into(s.MWire, x.Wire, MeshTopology.Lines);
            // Fixed bounds 9 wide and 2 × hang + 2 tall around the pivot: a hang of 4.6 gives
            // 11.2.
            Bounds b = new Bounds(Vector3.zero, new Vector3(9f, 2 * hung + 2f, 9f));
            s.MLit.bounds = b; s.MGlow.bounds = b; s.MWire.bounds = b;
            s.RLit.enabled = !x.Lit.Empty; s.RGlow.enabled = !x.Glow.Empty; s.RWire.enabled = !x.Wire.Empty;
            s.Primed = true;
            s.G.SetActive(true);
        }

        /// The pair of standing giant stems whose midpoint is nearest to the
        /// thing, within 2.5.
        static bool Stems(ValeShared v, ThingView tv, out GiantRead ga, out GiantRead gb)
        {
            ga = default(GiantRead);
            gb = default(GiantRead);
            int n = Ground.GiantCount(v);
            int a = -1, b = -1;
            double best = 2.5;
            GiantRead ta = default(GiantRead), tb = default(GiantRead);
            for (int i = 0; i < n; i++)
            {
                if (!Ground.GiantAt(v, i, out ta) || ta.Float || !GiantKind.Stem(ta.Kind)) continue;
                for (int j = i + 1; j < n; j++)
                {
                    if (!Ground.GiantAt(v, j, out tb) || tb.Float || !GiantKind.Stem(tb.Kind)) continue;
                    double mx = (ta.X + tb.X) * 0.5, my = (ta.Y + tb.Y) * 0.5;
                    double d = World2D.DistU(v.Span, mx, my, tv.X, tv.Y);
                    if (d < best) { best = d; a = i; b = j; }
                }
            }
            if (a < 0) return false;
            Ground.GiantAt(v, a, out ga);
            Ground.GiantAt(v, b, out gb);
            return true;
        }

        /// The bar between the two stems, level with the pivot, with a ring
        /// where it meets each stem.
        void Bar(BakeCtx x, GiantRead ga, GiantRead gb, Vector3 foot, Color sellenorL)
        {
            Vector3 a = ResidentView.UnitToUnity(_W, null, ga.X, ga.Y);
            Vector3 b = ResidentView.UnitToUnity(_W, null, gb.X, gb.Y);
            a = new Vector3(a.x - foot.x, 0, a.z - foot.z);
            b = new Vector3(b.x - foot.x, 0, b.z - foot.z);
            Rod(x.Lit, a, b, 0.11f, new Color(0.21f, 0.19f, 0.33f, 1f), ThingLook.Code(0, 0), 8);
            float codeG = ThingLook.Code(0, 5);
            Vector3 d = (b - a).normalized;
            // Each seat is where the bar meets that giant.
            Ring(x.Glow, a + d * (float)(ga.R + 0.05), b - a, 0.2f, sellenorL, codeG);
            Ring(x.Glow, b - d * (float)(gb.R + 0.05), b - a, 0.2f, sellenorL, codeG);
        }

        /// <summary>
        /// Builds an open tube of seg sides from a to c, two vertices per side with radial normals
        /// and two triangles per side; four sides give 8 vertices and 8 triangles. A length under
        /// 0.001 adds nothing.
        /// </summary>
        static void Rod(ValeMeshBuilder b, Vector3 a, Vector3 c, float r, Color col, float code, int seg)
        {
            Vector3 d = c - a;
            if (d.sqrMagnitude < 1e-6f) return;
            Vector3 n = d.normalized;
            // Picks a helper axis that is not near the tube direction, so the cross products stay
            // well defined for vertical tubes.
            Vector3 u = Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 e = Vector3.Cross(n, u).normalized;
            Vector3 f = Vector3.Cross(n, e);
            int s = b.Count;
            for (int i = 0; i < seg; i++)
            {
                float an = i * Mathf.PI * 2f / seg;
                Vector3 o = e * Mathf.Cos(an) + f * Mathf.Sin(an);
                b.V(a + o * r, o, col, new Vector4(code, 0, 0, 0), Vector4.zero, Vector4.zero);
                b.V(c + o * r, o, col, new Vector4(code, 0, 0, 0), Vector4.zero, Vector4.zero);
            }
            for (int i = 0; i < seg; i++)
            {
                int j = (i + 1) % seg;
                b.Tri(s + 2 * i, s + 2 * j, s + 2 * j + 1);
                b.Tri(s + 2 * i, s + 2 * j + 1, s + 2 * i + 1);
            }
        }

        /// A flat ring, for the bar's seats.
        static void Ring(ValeMeshBuilder b, Vector3 c, Vector3 axis, float r, Color col, float code)
        {
            Vector3 n = axis.normalized;
            Vector3 u = Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 e = Vector3.Cross(n, u).normalized;
            Vector3 f = Vector3.Cross(n, e);
            float ri = r * 0.72f;
            int s = b.Count;
            for (int i = 0; i < 12; i++)
            {
                float an = i * Mathf.PI * 2f / 12;
                Vector3 o = e * Mathf.Cos(an) + f * Mathf.Sin(an);
                b.V(c + o * ri, Vector3.up, col, new Vector4(code, 0.5f, 0, 0), Vector4.zero, Vector4.zero);
                b.V(c + o * r, Vector3.up, new Color(col.r, col.g, col.b, 0.25f), new Vector4(code, 0.5f, 0, 0), Vector4.zero, Vector4.zero);
            }
            for (int i = 0; i < 12; i++)
            {
                int j = (i + 1) % 12;
                b.Tri(s + 2 * i, s + 2 * j, s + 2 * j + 1);
                b.Tri(s + 2 * i, s + 2 * j + 1, s + 2 * i + 1);
            }
        }

        /// <summary>
        /// For each act 11 whose resident has a view and whose thing is recipe 15, claims a kite
        /// slot, bakes it when variant or hue change, lets its line out by the act's progress and
        /// poses body and line from the paws; unseen kites are freed, so a zero kite knob grounds
        /// them all.
        /// </summary>
        void Kites(float dt, float t, ValeShared v, List<ResidentView> views)
        {
            for (int i = 0; i < MAX_KITES; i++) if (_kite[i] != null) _kite[i].Seen = false;
            float size = Mathf.Clamp(ThingLook.KKite, 0f, 2f);
            if (size > 0.001f && views != null)
            {
                WeatherNow now = default(WeatherNow);
                bool haveW = false;
                for (int a = 0; a < _actN; a++)
                {
                    if (_actKind[a] != 11) continue;
                    int who = ViewOf(v, views, _actWho[a]);
                    if (who < 0) continue;
                    int ti = -1;
                    ThingView tv = default(ThingView);
                    for (int i = 0; i < Craft.ThingCount(v); i++)
                    {
                        if (!Craft.ThingAt(v, i, out tv) || tv.Id != _actThing[a] || tv.Recipe != 15) continue;
                        ti = i; break;
                    }
                    if (ti < 0) continue;
                    ThingView tk = default(ThingView);
                    Craft.ThingAt(v, ti, out tk);
                    Kite k = FindKite(tk.Id);
                    if (k == null)
                    {
                        k = FreeKite();
                        if (k == null) continue;
                        k.Id = tk.Id; k.Len = 0f; k.Variant = -1;
                    }
                    k.Seen = true; k.Who = who;
                    if (k.Variant != tk.Variant || k.Hue != tk.Hue) BakeKite(k, v, ti, tk);
                    // Weather is fetched once per frame, only when some kite flies.
                    if (!haveW) { now = Weather.At(v, v.Tick); haveW = true; }
                    // Let out over the first fifth of the act, reeled in over its last 12%.
                    double span0 = Math.Max(1, _actR1[a] - _actR0[a]);
                    double frac = (v.Round - _actR0[a]) / span0;
                    // Over rounds 100 to 200, round 110 gives 0.5 × 1 = 0.5, and round 195 gives 1
                    // × (0.05 / 0.12) ≈ 0.42.
                    float want = Mathf.Clamp01((float)(frac / 0.2)) * Mathf.Clamp01((float)((1.0 - frac) / 0.12));
                    // The line moves toward its target at 1.6 a second.
                    k.Len = Mathf.MoveTowards(k.Len, want, dt * 1.6f);
                    Vector3 paws = views[who].PawsPoint();
                    Vector3 envP; Quaternion envQ;
                    // Pose size is the knob times the let-out length, never below 0.08 of the
                    // knob.
                    ThingLook.KitePose(paws, t, now, size * Mathf.Max(0.08f, k.Len), tk.Id, out envP, out envQ);
                    if (!k.G.activeSelf) k.G.SetActive(true);
                    k.Body.position = envP; k.Body.rotation = envQ;
                    // The line runs from the paws to a point just behind the kite's centre.
                    Vector3 d = envP + envQ * new Vector3(0, 0.05f, -0.12f) - paws;
                    float len = d.magnitude;
                    k.Line.position = paws;
                    k.Line.rotation = len > 1e-4f ? Quaternion.LookRotation(d / len, Vector3.up) : Quaternion.identity;
                    // The unit curve is scaled evenly by the line length, so its sag grows with
                    // it; length never drops below 0.01.
                    k.Line.localScale = Vector3.one * Mathf.Max(0.01f, len);
                    Drawn++;
                }
            }
            for (int i = 0; i < MAX_KITES; i++)
            {
                Kite k = _kite[i];
                if (k == null || k.Seen || k.Id < 0) continue;
                // A freed kite keeps its objects; claiming it again sets variant -1, which forces
                // a rebake.
                k.Id = -1; k.G.SetActive(false);
            }
        }

        /// The view wearing the indexed sim, whichever way the lists line up.
        static int ViewOf(ValeShared v, List<ResidentView> views, int i)
        {
            // Tries the same index first, then searches every view for one holding this resident;
            // -1 when the index is out of range or no view matches.
            if (i < 0 || i >= v.Residents.Count) return -1;
            Sim s = v.Residents[i];
            if (i < views.Count && views[i] != null && views[i].R != null && ReferenceEquals(views[i].R.Sim, s)) return i;
            for (int k = 0; k < views.Count; k++)
                if (views[k] != null && views[k].R != null && ReferenceEquals(views[k].R.Sim, s)) return k;
            return -1;
        }

        Kite FindKite(int id)
        {
            for (int i = 0; i < MAX_KITES; i++) if (_kite[i] != null && _kite[i].Id == id) return _kite[i];
            return null;
        }

        /// <summary>
        /// Fills the first empty kite entry with objects, two body meshes and renderers and a line
        /// renderer on the shared line mesh, then returns the first entry whose id is free, or null
        /// when all four fly.
        /// </summary>
        Kite FreeKite()
        {
            for (int i = 0; i < MAX_KITES; i++)
            {
                if (_kite[i] == null)
                {
                    Kite k = new Kite();
                    k.G = new GameObject("kite" + i); k.G.transform.SetParent(_root, false);
                    k.Body = new GameObject("kite").transform; k.Body.SetParent(k.G.transform, false);
                    k.Line = new GameObject("line").transform; k.Line.SetParent(k.G.transform, false);
                    k.MLit = Keep(new Mesh { name = "kite-lit" });
                    k.MGlow = Keep(new Mesh { name = "kite-glow" });
                    k.RLit = R(k.Body, "solid", k.MLit, _mLit);
                    k.RGlow = R(k.Body, "lights", k.MGlow, _mGlow);
                    k.RLine = R(k.Line, "line", _lineMesh, _mLine);
                    k.G.SetActive(false);
                    _kite[i] = k;
                }
                if (_kite[i].Id < 0) return _kite[i];
            }
            return null;
        }

        /// <summary>
        /// Bakes the kite's parts at identity into solid and glow meshes only, with glow phase 0.3
        /// per part, fixed 4 by 10 by 4 bounds, and records the variant and hue it was baked for.
        /// </summary>
        void BakeKite(Kite k, ValeShared v, int ti, ThingView tv)
        {
            BakeCtx x = _x;
            HomeLook.Reset(x.Lit); HomeLook.Reset(x.Glow);
            x.Boxed = false; x.V = v; x.T = null; x.GroundSet = false;
            // The kit faces local +Z as it is drawn, so the frame adds no yaw.
            x.F = new HomeFrame { Cx = 0, Cz = 0, Gy = 0, Rw = 1, Dx = 0, Dz = 1,
                Span = _W.Span, WCz = _W.Cz };
            float code = ThingLook.Code(0, 0);
            float codeG = ThingLook.Code(0, 5);
            Color hueL = ThingLook.HueLight(tv.Hue);
            Color sellenorL = ThingLook.GroupLight(tv.Group);
            int np = Math.Min(tv.Parts, ThingLook.PartCount(15));
            for (int i = 0; i < np; i++)
            {
                int slotEnd;
                KitMeshData part = ThingLook.PartPiece(15, tv.Variant, i, out slotEnd);
                if (part == null) continue;
                M34 m = M34.Identity();
                HomeBake.Lit(x, part, m, false, code, 0f, 0, Color.white, 0f, 0, 1, null);
                KitMeshData glPart = ThingLook.Twin(15, tv.Variant, i, 1);
                if (glPart != null) HomeBake.Glow(x, glPart, m, false, codeG, hueL, i * 0.3f, 0, 1, null);
                KitMeshData rawPart = ThingLook.Twin(15, tv.Variant, i, 2);
                if (rawPart != null) HomeBake.Glow(x, rawPart, m, false, codeG, sellenorL, i * 0.3f, 0, 1, null);
                KitMeshData wPart = ThingLook.Twin(15, tv.Variant, i, 3);
                if (wPart != null) HomeBake.Glow(x, wPart, m, false, codeG, Color.white, i * 0.3f, 0, 1, null);
            }
            KitBake.Into(k.MLit, x.Lit, MeshTopology.Triangles);
            KitBake.Into(k.MGlow, x.Glow, MeshTopology.Triangles);
            Bounds b = new Bounds(Vector3.zero, new Vector3(4f, 10f, 4f));
            k.MLit.bounds = b; k.MGlow.bounds = b;
            k.RLit.enabled = !x.Lit.Empty; k.RGlow.enabled = !x.Glow.Empty;
            k.Variant = tv.Variant; k.Hue = tv.Hue;
        }

        /// <summary>
        /// Destroys everything registered as owned, drops the pools, then destroys the root, taking
        /// every child object with it.
        /// </summary>
        public void Dispose()
        {
            foreach (Object o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            for (int i = 0; i < GROUPS; i++) _g[i] = null;
            for (int i = 0; i < MAX_SWINGS; i++) _sw[i] = null;
            for (int i = 0; i < MAX_KITES; i++) _kite[i] = null;
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }

        /// <summary>
        /// One baked batch: Sig is the scan signature it was baked for, Lights hold each lamp's
        /// position and weight, and the seen arrays record each thing's id and part set for the
        /// next bake's raising check.
        /// </summary>
        sealed class Group
        {
            public int Index;
            public bool Primed;
            public long Sig = long.MinValue;
            public GameObject G;
            public Mesh MLit, MGlow, MWire;
            public MeshRenderer RLit, RGlow, RWire;
            public int Tris, Things, LightN, SeenN;
            public readonly Vector4[] Lights = new Vector4[LIGHTS_GROUP];
            public readonly int[] SeenId = new int[PER_GROUP];
            public readonly int[] SeenSet = new int[PER_GROUP];
        }

        /// <summary>
        /// A pooled swing: Id -1 marks a free slot, Amp is the eased swing amplitude and Axis the
        /// local axis the pivot turns about.
        /// </summary>
        sealed class Swing
        {
            public int Id = -1;
            public long Sig = long.MinValue;
            public bool Primed, Seen;
            public GameObject G;
            public Transform Pivot;
            public Mesh MLit, MGlow, MWire;
            public MeshRenderer RLit, RGlow, RWire;
            public Vector3 Axis;
            public float Amp, Phase;
        }

        /// <summary>
        /// A pooled kite: Who is the index of the view flying it, Variant and Hue record what was
        /// baked with -1 forcing a bake, and Len is the eased let-out fraction from 0 to 1.
        /// </summary>
        sealed class Kite
        {
            public int Id = -1;
            public int Who = -1;
            public int Variant = -1, Hue = -1;
            public float Len;
            public bool Seen;
            public GameObject G;
            public Transform Body, Line;
            public Mesh MLit, MGlow;
            public MeshRenderer RLit, RGlow, RLine;
        }
    }
}
