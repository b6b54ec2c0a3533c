using System;
using System.Collections.Generic;
using Buddies.Evolution.View;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using Look = Buddies.Habitat.Kit.ValeLook;
using Lay = Buddies.Habitat.Kit.ValeLayout;
using Buddies.Habitat.Stage;

namespace Buddies.Evolution.View.Stage
{
    /// <summary>
    /// One instance owns every object it builds under a single root transform; building again or
    /// disposing destroys the old set first, and the static Current points at the instance that
    /// built most recently.
    /// </summary>
    public sealed class ValeStage
    {
        /// <summary>
        /// Set by the governor when it switches the glow pieces off; SetTier and Build reset it.
        /// WildsShed also reports true under the fixed "low" tier, where glow is off from the
        /// start.
        /// </summary>
        bool _wildsShed;

        /// <summary>
        /// One time-of-day look with its hex strings already turned into vectors, so SetTod can
        /// lerp between two stops every call without parsing colours again. Src keeps the raw look
        /// for BlendLook and for the star and sky-texture comparisons.
        /// </summary>
        sealed class Stop
        {
            public Look Src;
            public SkyEnv Sky;
            public Vector4 Key;
            public Vector4 Amb;
            public Vector4 Rim;
            public float KeyI, AmbI, RimI, Glow, Grid, Win;
            public Vector4 Ground;
            public Vector4 Flora;
            public float DomeBright;
            public Vector4 DomeC;
            public Vector4 Top, Mid, Horiz;
        }

        /// <summary>
        /// A polyline in layout space with running lengths: Cum[0] is 0 and Cum[n] is the distance
        /// along the path to vertex n, so Cum has one entry per vertex and Total equals its last
        /// entry. Sp and Ph (speed and start phase as fractions of a lap) are filled only by the
        /// default circuit.
        /// </summary>
        sealed class CircuitPath
        {
            public double[] X, Z, Cum; public double Total, Sp, Ph;
        }

        /// <summary>
        /// A vertical cylinder in scene space: X and Z are the centre (Z already has the sign flip
        /// from ToUnity), R the radius, Y0..Y1 the height span, and K a label that SolidNearest
        /// prints.
        /// </summary>
        struct Solid
        {
            public float X, Z, R, Y0, Y1;
            public string K;
        }

        /// <summary>
        /// Optional parent for the root; when null the root is created at the scene's top level.
        /// </summary>
        readonly Transform _parent;
        readonly ValeKits _kits;
        Transform _root;
        /// <summary>
        /// Layout of the last Build; never null after Build, since a null layout is replaced by a
        /// new one.
        /// </summary>
        ValeLayout _L;
        /// <summary>
        /// Environment block of the layout. Null selects the "default" builders and colour rules
        /// throughout; non-null selects the Env builders.
        /// </summary>
        ValeEnv _E;
        /// <summary>
        /// Terrain sampler; Ty, GroundY and every builder read heights through it, so it must exist
        /// before any builder runs.
        /// </summary>
        ValeMath.Terrain _T;
        ValeWorld _W = new ValeWorld();
        /// <summary>
        /// Seed prefix for every hashed placement; the same seed reproduces the same motes, grass,
        /// stars, circuit and city.
        /// </summary>
        string _seed = "vale-6";
        /// <summary>
        /// Time of day in 0..1, always stored through Clamp01.
        /// </summary>
        double _todT = 1;
        float _night;

        Look _lookPublic;
        /// <summary>
        /// Triangle total measured once at the end of Build; the live and overlay meshes added
        /// later are not counted.
        /// </summary>
        int _tris;
        /// <summary>
        /// Net count of slow frames for GovernorStep: it rises on a slow reading and falls by one
        /// otherwise, never below zero.
        /// </summary>
        int _lowFrames;
        float _time;
        bool _built;
        /// <summary>
        /// How many resident slots held real positions after the last SetResidents; a slot at or
        /// beyond this count gets its trail snapped when it first fills.
        /// </summary>
        int _resCount;

        /// <summary>
        /// Rendering options read by most builders. When parity is on, every detail extra is
        /// switched off or zeroed: bloom, facets, soft points, fireflies, haze, see-through and the
        /// river bed.
        /// </summary>
        public ValeFx Fx = ValeFx.Detail();
        /// <summary>
        /// Kinds that BuildInstances leaves out; it is read only during a build, so a change shows
        /// after the next Build.
        /// </summary>
        public HashSet<string> HideKinds;
        /// <summary>
        /// When set before Build, replaces every other terrain height source, including the
        /// layout's ground.
        /// </summary>
        public Func<double, double, double> GroundHeight;

        // below zero = the framing's own orbit distance; the lab drives it
        public float OrbitRadius = -1f;

        /// <summary>
        /// Every mesh, material and texture made for the stage. Clear passes each one to
        /// ThreeToUnity.Kill, so anything created outside AddPiece must be added here by hand.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// One renderer per AddPiece call, the source for DrawCalls and Triangles; the live and
        /// overlay renderers are not in it.
        /// </summary>
        readonly List<Renderer> _renderers = new List<Renderer>();

        // below zero = the drizzle's own opacity; the avatar passes its sim's rain
        public float SimRain = -1f;
        /// <summary>
        /// Last opacity written to the drizzle material, so UpdateWeather writes the material only
        /// when the value changes.
        /// </summary>
        float _drizzleOp = 0.5f;
        /// <summary>
        /// Renderers that SetTier and the governor switch on and off as groups; BuildInstances,
        /// BuildGrassEnv and BuildGiants fill them.
        /// </summary>
        readonly List<Renderer> _grassR = new List<Renderer>(), _glowR = new List<Renderer>();

        /// <summary>
        /// Weather inputs from the simulation; UpdateWeather and ApplyGlobals read them each frame,
        /// and the environment's own weather settings can override or add to them.
        /// </summary>
        public bool SimWeather;
        public float SimWind;
        public Vector2 SimWindDir;
        public float SimMist;

        // ---------------- edit --------------------------

        public bool EditMode;
        /// <summary>
        /// Optional kit set that Sc and ScGlow search before the stage's own kits.
        /// </summary>
        KitSet _family;
        /// <summary>
        /// Per-placement edit ranges, indexed by placement: builder (0 lit, 1 grass), first vertex
        /// and vertex count in that builder, and first vertex and count in the glow builder. A
        /// start of -1 means no range.
        /// </summary>
        int[] _rB0, _rS0, _rN0, _rS2, _rN2;
        /// <summary>
        /// Meshes for builders 0, 1 and 2, their original vertices, and a working copy that
        /// collapses are written into before upload.
        /// </summary>
        readonly Mesh[] _em = new Mesh[3];
        readonly Vector3[][] _eOrig = new Vector3[3][], _eWork = new Vector3[3][];
        /// <summary>
        /// Placements collapsed right now; HidePlaced restores them all before it collapses a new
        /// set.
        /// </summary>
        readonly List<int> _hidden = new List<int>();
        /// <summary>
        /// Container and meshes for dragged placements; EnsureLive creates them on first use and
        /// Clear drops them.
        /// </summary>
        GameObject _liveGo;
        Mesh _liveLit, _liveGlow, _ovMesh;
        Material _mOverlay;

        // ---------------- giants ------------------------

        public KitSet GiantKit;
        /// <summary>
        /// Radius of the cut sphere sent to the giant shader; zero or less sends a zero vector,
        /// which GiantsTick uses when no cut applies.
        /// </summary>
        public float GiantCutR;
        public const float GIANT_CUT_V45 = 3.2f;
        Material _mGiant, _mGiantGlow;
        /// <summary>
        /// Linear colour of the giants' family, used to tint their hue and seam pieces; white until
        /// BuildGiants finds a family.
        /// </summary>
        Color _giantFam = Color.white;
        /// <summary>
        /// The family colour brightened 1.4 times, with the seam width in w, pushed as a global
        /// each frame.
        /// </summary>
        Vector4 _giantSeam;
        /// <summary>
        /// Shader property ids fetched on first use; int.MinValue marks "not fetched yet".
        /// </summary>
        static int _idGiantCut = int.MinValue, _idGiantSeam;
        const float GIANT_SEAM_W = 0.16f;
        /// <summary>
        /// How far each giant base is lowered below its lowest ground sample, so slopes do not
        /// leave a gap under it.
        /// </summary>
        const double GIANT_SINK = 0.12;
        /// <summary>
        /// Canopy cylinders that only the reveal's line-of-sight test sees; collision queries never
        /// read this list.
        /// </summary>
        readonly List<Solid> _seeOcc = new List<Solid>();

        // ---------------- platform ----------------------

        Material _mGround, _mGrid, _mWall, _mWire, _mPillars;
        bool _wallGlass;
        static int _idMarks = int.MinValue;
        const double GlassK = 0.4;
        /// <summary>
        /// Grid opacity chosen by the field settings; the environment circuit pulses the grid
        /// around this value.
        /// </summary>
        float _gridBase;

        // ---------------- effects -----------------------

        Material _mMotes, _mSwarm, _mDrizzle, _mTraces, _mNodes, _mPulses, _mRiver, _mRiverBed;
        /// <summary>
        /// Base opacity of the river bed; warm rivers scale it each frame.
        /// </summary>
        float _riverBedOp;
        bool _riverWarm;
        /// <summary>
        /// Base opacity of the river glyphs: 0.55 under parity and 1.1 with detail.
        /// </summary>
        float _riverGlyphOp = 0.55f;
        Renderer _drizzleR;
        /// <summary>
        /// 0 means no circuit, 1 the default lattice circuit, 2 the environment circuit;
        /// UpdateCircuit and BuildPulses branch on it.
        /// </summary>
        int _circuitPath;
        readonly List<CircuitPath> _paths = new List<CircuitPath>();
        Mesh _pulseMesh;
        /// <summary>
        /// Four vertices per pulse, rewritten every frame and uploaded whole.
        /// </summary>
        Vector3[] _pulseV;
        /// <summary>
        /// River scroll speed and offset, and the drizzle's sideways drift kept within one world
        /// width.
        /// </summary>
        float _riverSp, _riverOff, _drift;
        static int _idMist = int.MinValue;
        /// <summary>
        /// Whether a non-zero mist vector is set, so the off state is written only once.
        /// </summary>
        bool _mistOn;

        // ---------------- instances ---------------------

        Material _mLit, _mGlow, _mGrass, _mWindows;
        /// <summary>
        /// Shader ids for the home-disc globals, fetched on the first SetHomeDiscs call.
        /// </summary>
        static int _idHomeDiscs = int.MinValue, _idHomeDiscN, _idHomesMode;

        /// <summary>
        /// Physical class for each scenery kind: "soft" pieces may bend, "climb" and "solid" do
        /// not. Kinds missing here count as "solid" in ClassOf unless the layout overrides them.
        /// </summary>
        static readonly Dictionary<string, string> PhysClass = new Dictionary<string, string>
        {
            { "grasswedge", "soft" }, { "fern", "soft" }, { "reed", "soft" }, { "succulent", "soft" },
            { "flower", "soft" }, { "shroom", "soft" }, { "wireshroom", "soft" }, { "bush", "soft" },
            { "mosspatch", "soft" }, { "datanode", "soft" }, { "pebbles", "soft" }, { "footpath", "soft" },
            { "stream", "soft" },
            { "rock", "climb" }, { "rock2", "climb" }, { "platform", "climb" }, { "crystalcluster", "climb" },
            { "tree", "solid" }, { "pine", "solid" }, { "pine2", "solid" }, { "cybertree", "solid" },
            { "datatree", "solid" }, { "crystaltree", "solid" }, { "bigcrystal", "solid" }, { "monolith", "solid" },
            { "pillar", "solid" }, { "tower", "solid" }, { "totem", "solid" }, { "beacon", "solid" }, { "arch", "solid" },
        };

        /// <summary>
        /// Flat kinds: they get zero sway, no bend radius and never become solids, even when their
        /// class is soft.
        /// </summary>
        static readonly HashSet<string> NoBend = new HashSet<string> { "pebbles", "footpath", "mosspatch", "stream" };

        /// <summary>
        /// Sway amplitude per kind. Kinds missing here get 0.08 when soft and not in NoBend,
        /// otherwise 0; "willow" is listed here but not in PhysClass, so it keeps 0.05 while
        /// counting as solid.
        /// </summary>
        static readonly Dictionary<string, float> SwayOf = new Dictionary<string, float>
        {
            { "reed", 0.16f }, { "grasswedge", 0.14f }, { "fern", 0.12f }, { "flower", 0.12f },
            { "bush", 0.05f }, { "succulent", 0.035f }, { "shroom", 0.03f }, { "wireshroom", 0.04f },
            { "datanode", 0.03f }, { "tree", 0.025f }, { "pine", 0.02f }, { "pine2", 0.02f },
            { "willow", 0.05f }, { "cybertree", 0.012f }, { "datatree", 0.012f },
        };

        /// <summary>
        /// Governor level: "full", then "no-grass", "no-glow", "dpr2" as auto steps down, or the
        /// fixed tier name set by SetTier.
        /// </summary>
        string _gov = "full";
        float _resScale = 1f;
        /// <summary>
        /// Resident positions and their lagging trails in eight fixed slots for the shader arrays;
        /// a y of -999 marks an empty slot.
        /// </summary>
        readonly Vector4[] _res = new Vector4[8], _trail = new Vector4[8];
        /// <summary>
        /// Cylinders for placed scenery and giants; rebuilt on every Build.
        /// </summary>
        readonly List<Solid> _solids = new List<Solid>();
        /// <summary>
        /// SimDim value last pushed in the light globals, so dimming changes are noticed once per
        /// change.
        /// </summary>
        float _dimApplied = 1f;
        public float SimDim = 1f;

        // ---------------- background --------------------

        Material _mDome, _mText, _mAtmosStars, _mRain, _mDomeStars;
        readonly Material[] _mVoid = new Material[3];
        /// <summary>
        /// Star-layer state per layer: base opacity, twinkle speed, twinkle phase and current eased
        /// opacity.
        /// </summary>
        readonly float[] _voidBase = new float[3], _voidPs = { 0.8f, 1.3f, 2.1f }, _voidPp = { 0f, 1.1f, 2.4f }, _voidOp = new float[3];
        /// <summary>
        /// The same four values for up to eight nebula quads; only the first _nebN are used.
        /// </summary>
        readonly float[] _nebBase = new float[8], _nebPs = new float[8], _nebPp = new float[8], _nebOp = new float[8];
        int _nebN;
        /// <summary>
        /// Eased dome opacity; it falls as the camera pulls out and gates the atmosphere pieces.
        /// </summary>
        float _domeOp = 1;
        /// <summary>
        /// Eased opacity of the containment banner; it rises as the camera pulls out.
        /// </summary>
        float _textOp;
        Transform _text;
        readonly List<Renderer> _atmosR = new List<Renderer>();
        bool _atmosVisible = true;

        // ---------------- cycle -------------------------

        static readonly string[] StopNames = { "night", "golden", "day" };
        /// <summary>
        /// Resolved looks for night, golden and day in StopNames order, with their sky textures
        /// loaded lazily in the same slots.
        /// </summary>
        readonly Stop[] _stops = new Stop[3];
        readonly Texture2D[] _skyTex = new Texture2D[3];
        /// <summary>
        /// Colours and intensities blended by SetTod for the current time of day, read later by the
        /// material and global updates.
        /// </summary>
        Vector4 _lk, _la, _lr, _lground, _lflora, _ltop, _lmid, _lhoriz;
        float _lkI, _laI, _lrI, _lglow, _lgrid, _lwin;

        /// <summary>
        /// Requested detail tier: "auto", "low", "mid" or "high".
        /// </summary>
        string _tier = "auto";

        public KitSet Family => _family;
        public void SetFamily(KitSet family) { _family = family; }
        public bool Built => _built;

        public ValeWorld World => _W;
        public ValeMath.Terrain Terrain => _T;
        public Look Look => _lookPublic;
        public Lay Layout => _L;
        public string Governor => _gov;
        /// <summary>
        /// True once glow has been shed by the governor or when the fixed tier is "low".
        /// </summary>
        public bool WildsShed => _wildsShed || _tier == "low";

        /// <summary>
        /// Giant build results: how many drew, how many had no kit piece, and how many triangles
        /// they added.
        /// </summary>
        public int GiantsDrawn { get; private set; }
        public int GiantsMissing { get; private set; }
        public int GiantTris { get; private set; }
        public bool MarksOn { get; private set; }
        public int SolidCount => _solids.Count;

        public void SetTier(string tier)
        {
            // Any unknown string becomes "auto". For example "mid" turns grass off and keeps glow,
            // "high" keeps both, and "low" turns both off and lowers the resolution scale to
            // 16/21, about 0.76.
            _tier = tier == "low" || tier == "mid" || tier == "high" ? tier : "auto";
            bool grassOn = _tier == "auto" || _tier == "high";
            bool glowOn = _tier != "low";
            foreach (var r in _grassR) if (r != null) r.enabled = grassOn;
            foreach (var r in _glowR) if (r != null) r.enabled = glowOn;
            _resScale = _tier == "low" ? 16f / 21f : 1f;
            // A fixed tier also fixes the governor label, and clearing the slow-frame count stops
            // an earlier run from carrying into the new tier.
            _gov = _tier == "auto" ? "full" : _tier;
            _lowFrames = 0;
            _wildsShed = false;
        }

        public float ResolutionScale => _resScale;

        /// <summary>draw calls: the enabled pieces</summary>
        public int DrawCalls => CountDraws();
        /// <summary>
        /// Measured once at build time by CountTris.
        /// </summary>
        public int Triangles => _tris;

        /// <summary>0 midnight .. 0.5 golden hour .. 1 noon. every surface eases across it.</summary>
        public double TodT => _todT;

        /// <summary>0 by day, 1 at full night</summary>
        public float Nightness => _night;

        /// <summary>
        /// Zero under parity. With a night bloom set, it eases from 0.45 × bloom by day to
        /// bloomNight at full night; otherwise it scales bloom from 0.45 to 1. Example: bloom 1 at
        /// nightness 0.5 gives 1 × (0.45 + 0.275) = 0.725.
        /// </summary>
        public float BloomAmount =>
            Fx.parity ? 0 : Fx.bloomNight > 0 ? Mathf.Lerp(Fx.bloom * 0.45f, Fx.bloomNight, _night) : Fx.bloom * (0.45f + 0.55f * _night);

        /// <summary>
        /// Eases from the day scatter towards the night scatter; a night value of zero or less
        /// means no change across the day.
        /// </summary>
        public float BloomScatter =>
            Mathf.Lerp(Fx.bloomScatter, Fx.bloomScatterNight > 0 ? Fx.bloomScatterNight : Fx.bloomScatter, _night);

        /// <summary>
        /// 1 by day, rising to the night radius at full night; a night radius below 1 is raised to
        /// 1.
        /// </summary>
        public float BloomRadius => Mathf.Lerp(1f, Mathf.Max(1f, Fx.bloomRadiusNight), _night);
        /// <summary>
        /// Layout ("three") space to scene space: only z changes sign, so (1, 2, 3) becomes (1, 2,
        /// -3). Every builder passes its positions through this, and GroundY undoes the sign before
        /// it samples.
        /// </summary>
        public static Vector3 ToUnity(double x, double y, double z) => new Vector3((float)x, (float)y, (float)-z);

        public static ValeStage Current { get; private set; }

        /// <summary>
        /// Missing kits are replaced by an empty set. Every resident and trail slot starts with the
        /// -999 sentinel, so shaders see no residents before SetResidents runs.
        /// </summary>
        public ValeStage(Transform parent, ValeKits kits)
        {
            _parent = parent;
            _kits = kits ?? new ValeKits();
            for (int i = 0; i < 8; i++) { _res[i] = new Vector4(0, -999, 0, 0); _trail[i] = new Vector4(0, -999, 0, 0); }
        }

        public void Build(Lay layout, double todT)
        {
            // Destroys the previous scene and resets all cached material references before
            // anything new is made.
            Clear();
            _L = layout ?? new Lay();
            _E = _L.Env;
            // An empty layout seed falls back to the default seed, so hashed placements stay
            // deterministic.
            _seed = string.IsNullOrEmpty(_L.Seed) ? "vale-6" : _L.Seed;
            _W = ValeMath.WorldOf(_L);
            // The third argument tells the terrain whether an environment block exists; Flat
            // carries the layout's flat-disc setting.
            _T = new ValeMath.Terrain(_seed, _W, _E != null) { Flat = _L.FlatDisc };
            _gov = "full"; _lowFrames = 0; _resScale = 1;
            _wildsShed = false;
            // Height source precedence: the GroundHeight delegate, then the layout's shaped ground
            // unless a flat disc is set, then the terrain's own height.
            if (GroundHeight != null) _T.Height = GroundHeight;
            else if (_L.Ground != null && _L.FlatDisc == null)
            {
                var g = _L.Ground;
                _T.Height = (x, z) => ValeLand.Height(g, x, z);
            }
            _todT = Clamp01(todT);

            var go = new GameObject("vale-stage");
            _root = go.transform;
            // false keeps the local transform, so the root sits at its parent's origin.
            if (_parent != null) _root.SetParent(_parent, false);

            // Must come before BuildDomeStars and SetTod, which read _stops.
            PrepareLooks();
            BuildDome();
            if (!Fx.parity) BuildDomeStars();
            BuildVoid();
            // With an environment the platform and deck follow its settings; without one the
            // default builders use fixed colours and sizes.
            if (_E != null) BuildPlatformEnv(); else BuildPlatformDefault();
            if (_E != null) BuildDeckEnv(); else BuildDeckDefault();
            // The default look always has a circuit; an environment draws one only when its
            // circuit block is switched on.
            if (_E == null || (_E.Circuit != null && _E.Circuit.On))
            {
                if (_E != null) BuildCircuitEnv(); else BuildCircuit();
            }
            if (_E?.Sky != null && _E.Sky.City)
            {
                BuildCityEnv();
            }
            // The default city is added only for default, non-custom worlds; environments ask for
            // their city through the sky settings.
            if (_E == null && !_W.Custom)
            {
                BuildCityDefault();
            }
            BuildMotes();
            // BuildInstances clears _solids, so it has to run before BuildGiants, which adds the
            // giant cylinders to the same list.
            BuildInstances();
            BuildGiants();
            if (_E != null)
            {
                // Environment-only layers; the grass blades come from the "grasswedge" kit piece.
                BuildGrassEnv();
                if (_E.Sky != null && _E.Sky.Atmos != null) BuildAtmosEnv();
                if (_E.TextRiver?.On == true) BuildTextRiver();
            }
            BuildSwarm();
            BuildDrizzle();
            BuildFraming();

            // Current and the triangle count are set only once every piece exists.
            _built = true;
            Current = this;
            _tris = CountTris();
            // Applies the look now that the materials exist; the same call during PrepareLooks
            // would find no materials.
            SetTod(_todT);
            // Primes every shader global and eased value with one full-second step; with no
            // camera, OrbitR falls back to OrbitRadius or 24.
            ApplyGlobals(0); Tick(1f, _time, null);
        }

        /// <summary>
        /// Current is cleared only when it still points at this stage.
        /// </summary>
        public void Dispose() { Clear(); if (Current == this) Current = null; }

        /// <summary>
        /// Destroys the root with every child, then every owned asset, then clears the references,
        /// so no field keeps pointing at a destroyed object.
        /// </summary>
        void Clear()
        {
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
            _root = null;
            foreach (var o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear(); _renderers.Clear();
            ClearRefs();
            EditClear();
            // Clearing the keyword flag makes the next ApplyGlobals set the see keyword again on
            // the new materials.
            _seeOn = false;
            _built = false; _tris = 0;
            MarksOn = false;
        }

        /// <summary>
        /// Returns null when either mesh or material is missing, and callers check for that. The
        /// mesh is recorded as owned, and shadows, probes and dynamic occlusion are switched off on
        /// each piece.
        /// </summary>
        Renderer AddPiece(string name, Mesh mesh, Material mat)
        {
            if (mesh == null || mat == null) return null;
            _owned.Add(mesh);
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.allowOcclusionWhenDynamic = false;
            _renderers.Add(mr);
            return mr;
        }

        /// <summary>
        /// An empty or null builder gives null before any mesh is made, so empty layers leave no
        /// object behind. margin widens the mesh bounds; bounds, when given, replace them.
        /// </summary>
        Renderer AddPiece(string name, ValeMeshBuilder b, MeshTopology topo, float margin, Material mat,
                          bool dynamic = false, Bounds? bounds = null)
        {
            if (b == null || b.Empty) return null;
            return AddPiece(name, b.ToMesh(topo, margin, dynamic, bounds), mat);
        }

        /// <summary>
        /// Counts renderers that are enabled and whose object is active, one per piece; renderers
        /// the governor switched off do not count.
        /// </summary>
        int CountDraws()
        {
            int n = 0;
            foreach (var r in _renderers)
                if (r != null && r.enabled && r.gameObject.activeSelf) n++;
            return n;
        }

        /// <summary>
        /// Sums index count / 3 over triangle submeshes only, so line and point pieces add nothing.
        /// The total is kept in a long and clipped to int.MaxValue.
        /// </summary>
        int CountTris()
        {
            long n = 0;
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var m = mf.sharedMesh;
                for (int s = 0; s < m.subMeshCount; s++)
                    if (m.GetTopology(s) == MeshTopology.Triangles) n += m.GetIndexCount(s) / 3;
            }
            return (int)Math.Min(int.MaxValue, n);
        }

        /// <summary>the terrain in scene space</summary>
        public float GroundY(float xUnity, float zUnity) =>
            _T != null ? (float)_T.Y(xUnity, -zUnity) : 0f;

        /// <summary>the terrain in three space</summary>
        public float GroundThree(double x, double z) => _T != null ? (float)_T.Y(x, z) : 0f;

        // the terrain in three space
        double Ty(double x, double z) => _T.Y(x, z);

        // ---------------- kits --------------------------

        KitMeshData Sc(string name)
        {
            // The family set wins; the stage kits are searched only when the family set is missing
            // or lacks the name.
            var m = _family != null ? _family.Get(name) : null;
            if (m == null) m = _kits.Scenery(name);
            return m;
        }

        /// <summary>
        /// When the family owns the base piece, its glow also comes only from the family and may be
        /// null even if the stage kits have one; otherwise the glow comes from the stage kits.
        /// </summary>
        KitMeshData ScGlow(string kind)
        {
            if (_family != null && _family.Get(kind) != null) return _family.Get(kind + "_glow");
            return _kits.Scenery(kind + "_glow");
        }

        // ---------------- edit --------------------------

        void EditBegin(int n)
        {
            // One slot per placement. A start of -1 marks "no range", and placements that are
            // never drawn keep it, so Collapse and Restore skip them.
            _rB0 = new int[n]; _rS0 = new int[n]; _rN0 = new int[n]; _rS2 = new int[n]; _rN2 = new int[n];
            for (int i = 0; i < n; i++) { _rS0[i] = -1; _rS2[i] = -1; }
            _hidden.Clear();
        }

        void EditRange(int i, int builder, int start, int count)
        {
            // Out-of-range indices and empty ranges are ignored. Builder 2 keeps its own range, so
            // a placement can own one lit or grass range and one glow range at the same time.
            if (_rS0 == null || i < 0 || i >= _rS0.Length || count <= 0) return;
            if (builder == 2) { _rS2[i] = start; _rN2[i] = count; return; }
            _rB0[i] = builder; _rS0[i] = start; _rN0[i] = count;
        }

        /// <summary>
        /// Only readable meshes get vertex arrays; slots whose renderer or mesh is missing or
        /// unreadable stay null and are skipped later. The order lit, grass, glow matches builder
        /// numbers 0, 1 and 2 in EditRange.
        /// </summary>
        void EditMeshes(Renderer lit, Renderer grass, Renderer glow)
        {
            var rs = new[] { lit, grass, glow };
            for (int i = 0; i < 3; i++)
            {
                _em[i] = null; _eOrig[i] = null; _eWork[i] = null;
                var mf = rs[i] != null ? rs[i].GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                _em[i] = mf.sharedMesh;
                _eOrig[i] = _em[i].vertices;
                // A separate working copy, so Restore can always copy untouched vertices back from
                // the originals.
                _eWork[i] = (Vector3[])_eOrig[i].Clone();
            }
        }

        /// <summary>
        /// Drops the edit state together with the live and overlay objects; the objects themselves
        /// were destroyed with the root and _owned in Clear.
        /// </summary>
        void EditClear()
        {
            _rB0 = _rS0 = _rN0 = _rS2 = _rN2 = null;
            for (int i = 0; i < 3; i++) { _em[i] = null; _eOrig[i] = null; _eWork[i] = null; }
            _hidden.Clear();
            _liveGo = null;
            _liveLit = _liveGlow = null;
            _ovMesh = null;
            _mOverlay = null;
        }

        /// <summary>Collapse the listed placements out of the baked meshes (edit mode only); the rest come back.</summary>
        public void HidePlaced(IList<int> idx)
        {
            // Does nothing outside edit mode or when no ranges were recorded. Example: with {3}
            // hidden, a call with {5, 5} restores 3, collapses 5 once and leaves {5} hidden.
            if (!EditMode || _rS0 == null) return;
            var dirty = new bool[3];
            for (int i = 0; i < _hidden.Count; i++) Restore(_hidden[i], dirty);
            _hidden.Clear();
            if (idx != null)
            {
                for (int n = 0; n < idx.Count; n++)
                {
                    int i = idx[n];
                    if (i >= 0 && i < _rS0.Length && !_hidden.Contains(i)) { Collapse(i, dirty); _hidden.Add(i); }
                }
            }
            // Each dirty mesh is uploaded once, however many placements changed in it.
            for (int b = 0; b < 3; b++)
                if (dirty[b] && _em[b] != null) _em[b].SetVertices(_eWork[b]);
        }

        /// <summary>
        /// A null list restores every hidden placement and collapses none.
        /// </summary>
        public void ShowAllPlaced() => HidePlaced(null);

        /// <summary>
        /// Moves every vertex of the range onto its first vertex. The triangles then have no area
        /// and draw nothing, while index buffers and vertex counts stay untouched. Writing stops at
        /// the end of the array.
        /// </summary>
        void Collapse(int i, bool[] dirty)
        {
            if (_rS0[i] >= 0)
            {
                int b = _rB0[i];
                var work = _eWork[b];
                if (work != null)
                {
                    var p = work[_rS0[i]];
                    for (int v = _rS0[i]; v < _rS0[i] + _rN0[i] && v < work.Length; v++) work[v] = p;
                    dirty[b] = true;
                }
            }
            if (_rS2[i] >= 0)
            {
                var work = _eWork[2];
                if (work != null)
                {
                    var p = work[_rS2[i]];
                    for (int v = _rS2[i]; v < _rS2[i] + _rN2[i] && v < work.Length; v++) work[v] = p;
                    dirty[2] = true;
                }
            }
        }

        /// <summary>
        /// Copies the original vertices back over the range, clipping the count to the space left
        /// in the array.
        /// </summary>
        void Restore(int i, bool[] dirty)
        {
            if (_rS0 == null || i < 0 || i >= _rS0.Length) return;
            if (_rS0[i] >= 0)
            {
                int b = _rB0[i];
                if (_eWork[b] != null)
                {
                    Array.Copy(_eOrig[b], _rS0[i], _eWork[b], _rS0[i], Math.Min(_rN0[i], _eWork[b].Length - _rS0[i]));
                    dirty[b] = true;
                }
            }
            if (_rS2[i] >= 0 && _eWork[2] != null)
            {
                Array.Copy(_eOrig[2], _rS2[i], _eWork[2], _rS2[i], Math.Min(_rN2[i], _eWork[2].Length - _rS2[i]));
                dirty[2] = true;
            }
        }

        /// <summary>Draw the listed placements into the live meshes (the ones being dragged).</summary>
        public void DrawLive(IList<int> idx, IList<Placed> placed)
        {
            // Needs a built stage whose lit and glow materials exist. The live meshes are refilled
            // from nothing on every call, with the sway rules of BuildInstances; solids is false,
            // so dragged pieces add no cylinders and record no edit ranges.
            if (!_built || _root == null || _mLit == null || _mGlow == null) return;
            var lit = new ValeMeshBuilder("vale-live-lit", true, true, 3);
            var glow = new ValeMeshBuilder("vale-live-glow", true, true, 3);
            var ph = _L != null && _L.Phys != null ? _L.Phys : new PhysTune();
            if (idx != null && placed != null)
            {
                for (int n = 0; n < idx.Count; n++)
                {
                    int i = idx[n];
                    if (i < 0 || i >= placed.Count || placed[i] == null) continue;
                    var e = placed[i];
                    string kind = e.K ?? "";
                    var geo = Sc(kind);
                    var geoGlow = ScGlow(kind);
                    if (geo == null && geoGlow == null) continue;
                    float topY = geo != null ? geo.MaxY : geoGlow.MaxY;
                    bool soft = geo != null && ClassOf(kind) == "soft";
                    if (!SwayOf.TryGetValue(kind, out float sway))
                        sway = ClassOf(kind) == "soft" && !NoBend.Contains(kind) ? 0.08f : 0f;
                    if (NoBend.Contains(kind)) sway = 0f;
                    AddInstance(i, e, kind, geo, geoGlow, topY, soft, sway, ph, lit, glow, false);
                }
            }
            // Created on first use; later calls only refill.
            EnsureLive();
            FillMesh(_liveLit, lit, MeshTopology.Triangles, 2f);
            FillMesh(_liveGlow, glow, MeshTopology.Triangles, 2f);
        }

        /// <summary>
        /// Empties the live meshes but keeps their objects, so the next DrawLive reuses them.
        /// </summary>
        public void ClearLive()
        {
            if (_liveLit != null) _liveLit.Clear();
            if (_liveGlow != null) _liveGlow.Clear();
        }

        /// <summary>
        /// The container is a child of the root, so Clear destroys it. Its meshes are in _owned,
        /// but its renderers are not in _renderers, so DrawCalls and Triangles never include them.
        /// </summary>
        void EnsureLive()
        {
            if (_liveGo != null) return;
            _liveGo = new GameObject("vale-live");
            _liveGo.transform.SetParent(_root, false);
            _liveLit = new Mesh { name = "vale-live-lit" };
            _liveGlow = new Mesh { name = "vale-live-glow" };
            _owned.Add(_liveLit);
            _owned.Add(_liveGlow);
            LiveRenderer("vale-live-lit", _liveLit, _mLit);
            LiveRenderer("vale-live-glow", _liveGlow, _mGlow);
        }

        /// <summary>
        /// The same renderer setup as AddPiece, without the dynamic-occlusion change and without
        /// joining _renderers.
        /// </summary>
        void LiveRenderer(string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_liveGo.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Meshes with more than 65535 vertices get 32-bit indices. Bounds.Expand grows the size by
        /// its argument, so margin × 2 pushes each face outward by margin; for margin 2 a 10-unit
        /// box becomes 14. Empty builders leave the mesh cleared.
        /// </summary>
        static void FillMesh(Mesh m, ValeMeshBuilder b, MeshTopology topo, float margin)
        {
            if (m == null) return;
            m.Clear();
            if (b == null || b.Empty) return;
            m.indexFormat = b.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            m.SetVertices(b.P);
            if (b.N != null) m.SetNormals(b.N);
            if (b.C != null) m.SetColors(b.C);
            if (b.U0 != null) m.SetUVs(0, b.U0);
            if (b.U1 != null) m.SetUVs(1, b.U1);
            if (b.U2 != null) m.SetUVs(2, b.U2);
            m.SetIndices(b.I, topo, 0, true, 0);
            if (margin > 0)
            {
                var bb = m.bounds;
                bb.Expand(margin * 2f);
                m.bounds = bb;
            }
        }

        /// <summary>Draw the lab's overlay lines over the stage.</summary>
        public void SetOverlay(ValeMeshBuilder lines)
        {
            // The overlay material, mesh and object are made on the first call and reused; an
            // empty builder just clears the lines.
            if (!_built || _root == null) return;
            if (_ovMesh == null)
            {
                // Queue 2800 draws the lines after the stage's other pieces, with culling off.
                _mOverlay = ValeMats.Make("ValeLine", "vale-lab-overlay", 2800, ValeBlend.Normal, false, false, CullMode.Off, _owned);
                _mOverlay.SetVector(ValeIds.Color, new Vector4(1, 1, 1, 1));
                _mOverlay.SetFloat(ValeIds.Opacity, 1f);
                _ovMesh = new Mesh { name = "vale-lab-overlay" };
                _owned.Add(_ovMesh);
                var go = new GameObject("vale-lab-overlay");
                go.transform.SetParent(_root, false);
                go.AddComponent<MeshFilter>().sharedMesh = _ovMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _mOverlay;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            FillMesh(_ovMesh, lines, MeshTopology.Lines, 0f);
        }

        /// <summary>The pick volume of a placement: its foot in scene space, radius and height span.</summary>
        public bool PickBounds(Placed e, out Vector3 centre, out float radius, out float y0, out float y1)
        {
            // Out values are zeroed first, so a false result returns an empty volume.
            centre = Vector3.zero; radius = 0; y0 = 0; y1 = 0;
            if (e == null || _T == null) return false;
            string kind = e.K ?? "";
            var geo = Sc(kind) ?? ScGlow(kind);
            if (geo == null) return false;
            // An explicit Y wins; otherwise the foot sits on the terrain. A W or H of 0 counts as
            // 1.
            double y = e.Y.HasValue ? e.Y.Value : Ty(e.X, e.Z);
            double w = e.W == 0 ? 1 : e.W;
            double h = e.H == 0 ? 1 : e.H;
            centre = ToUnity(e.X, y, e.Z);
            // Example: S = 2, W = 0 and RadiusXZ = 0.5 give radius 1; the radius never goes below
            // 0.15 and the height span never below 0.1, so tiny pieces can still be picked.
            radius = Mathf.Max(0.15f, geo.RadiusXZ * (float)(e.S * w));
            y0 = (float)y + geo.MinY * (float)(e.S * h);
            y1 = (float)y + geo.MaxY * (float)(e.S * h);
            if (y1 - y0 < 0.1f) y1 = y0 + 0.1f;
            return true;
        }

        // ---------------- giants ------------------------

        void BuildGiants()
        {
            // Counters and canopy occluders reset first. Nothing is built without a giant kit,
            // giant records on a shaped ground, or when a flat disc is set.
            GiantsDrawn = 0; GiantsMissing = 0; GiantTris = 0;
            _seeOcc.Clear();
            var ground = _L != null ? _L.Ground : null;
            if (GiantKit == null || ground == null || ground.Giants == null || ground.Giants.Count == 0 || _L.FlatDisc != null) return;

            // The family comes from the kit field (index 7) of the first record with at least ten
            // numbers; without one, family 0 is used.
            int fam = -1;
            for (int i = 0; i < ground.Giants.Count && fam < 0; i++)
            {
                var g = ground.Giants[i];
                if (g != null && g.Length >= 10) fam = GroundGiant.Family((int)g[7]);
            }
            ValeGiants.FamilyLight(fam < 0 ? 0 : fam, out double fr, out double fg, out double fb);
            // The family light is in sRGB, and Lin turns each channel linear before it is used as
            // a vertex tint.
            _giantFam = new Color(Lin(fr), Lin(fg), Lin(fb), 1f);
            _giantSeam = new Vector4(_giantFam.r * 1.4f, _giantFam.g * 1.4f, _giantFam.b * 1.4f, GIANT_SEAM_W);

            var lit = new ValeMeshBuilder("vale-giants", true, true, 3);
            var glow = new ValeMeshBuilder("vale-giants-glow", true, true, 3);
            for (int i = 0; i < ground.Giants.Count; i++)
            {
                var g = ground.Giants[i];
                if (g == null || g.Length < 10) continue;
                // Shape 11 records are drawn as scattered minis; every other shape is one scaled
                // frame. Records whose pieces are missing from the kit are counted, not drawn.
                if ((int)g[0] == 11 ? Mini(i, g, lit, glow) : OneGiant(i, g, lit, glow)) GiantsDrawn++;
                else GiantsMissing++;
            }
            if (GiantsMissing > 0)
                Debug.LogWarning("[VALE] giants: " + GiantsMissing + " of " + ground.Giants.Count
                    + " have no piece in the craft kit (" + (GiantKit.Md5 ?? "?") + ") -- not drawn (the sim keeps them)");
            Debug.Log("[VALE] giants: " + GiantsDrawn + " of " + ground.Giants.Count + " drawn from the craft kit, "
                + GiantTris + " triangles (lit + lights), the cut " + GiantCutR.ToString("0.0") + " u");

            // Each material is made only when its builder got geometry.
            if (!lit.Empty)
            {
                _mGiant = GiantMat("ValeGiantLit", "ValeLit", "vale-giants", 2000, ValeBlend.Opaque, true);
                _mGiant.SetFloat(ValeIds.Rim, 1f);
                _mGiant.SetFloat(ValeIds.SeeThrough, 1f);
                AddPiece("vale-giants", lit, MeshTopology.Triangles, 2f, _mGiant);
            }
            if (!glow.Empty)
            {
                _mGiantGlow = GiantMat("ValeGiantGlow", "ValeGlow", "vale-giants-glow", 2710, ValeBlend.NormalGlow, false);
                _mGiantGlow.SetFloat(ValeIds.SeeThrough, 1f);
                var r = AddPiece("vale-giants-glow", glow, MeshTopology.Triangles, 2f, _mGiantGlow);
                // Only the glow renderer joins _glowR, so the tier and governor can turn off giant
                // lights but never giant bodies.
                if (r != null) _glowR.Add(r);
            }
        }

        /// <summary>
        /// Uses the giant shader when it exists and is supported, otherwise the fallback. An error
        /// is logged only when the shader exists but is unsupported.
        /// </summary>
        Material GiantMat(string shader, string fallback, string name, int queue, ValeBlend blend, bool zwrite)
        {
            var sh = ValeMats.Shader(shader);
            bool ok = sh != null && sh.isSupported;
            if (sh != null && !ok)
                Debug.LogError("[VALE] shader " + shader + " is not supported here -- the giants draw without their cut");
            return ValeMats.Make(ok ? shader : fallback, name, queue, blend, true, zwrite, CullMode.Off, _owned);
        }

        /// <summary>
        /// sRGB to linear: values up to 0.04045 are divided by 12.92, larger ones use the 2.4 power
        /// curve. Example: 0.5 gives ((0.5 + 0.055) / 1.055)^2.4 ≈ 0.214.
        /// </summary>
        static float Lin(double s) => (float)(s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4));

        /// <summary>
        /// Integer hash of three ints onto [0, 1) from its low 24 bits. The same (i, j, k) always
        /// gives the same value, so mini scatter is stable across builds.
        /// </summary>
        static double GH(int i, int j, int k)
        {
            uint h = (uint)(i * -1640531535 ^ j * -2048144777 ^ k * -1028477379);
            h = (h ^ (h >> 15)) * 739982445u;
            h = (h ^ (h >> 12)) * 695872825u;
            return ((h ^ (h >> 15)) & 0xFFFFFF) / 16777216.0;
        }

        /// <summary>
        /// Lowest ground among the centre and eight points on a circle of radius r, 45° apart;
        /// seating a base on it keeps every side of the base in contact with the slope.
        /// </summary>
        double FootMin(double x, double z, double r)
        {
            double min = Ty(x, z);
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                double y = Ty(x + Math.Cos(a) * r, z + Math.Sin(a) * r);
                if (y < min) min = y;
            }
            return min;
        }

        /// <summary>
        /// Like FootMin but over n ring points and without the centre; n of 0 returns
        /// double.MaxValue.
        /// </summary>
        double RingMin(double x, double z, double r, int n)
        {
            double min = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double a = i * Math.PI * 2 / n;
                double y = Ty(x + Math.Cos(a) * r, z + Math.Sin(a) * r);
                if (y < min) min = y;
            }
            return min;
        }

        bool OneGiant(int i, double[] g, ValeMeshBuilder lit, ValeMeshBuilder glow)
        {
            // Record layout: [0] shape, [1] x, [2] z, [3] radius, [4] canopy, [5] height, [7] kit,
            // [8] rotation, [9] span. Index 6 is not read here.
            int shape = (int)g[0], kit = (int)g[7];
            double x = g[1], z = g[2], r = g[3], canopy = g[4], h = g[5], rot = g[8], span = g[9];
            var frame = ValeGiants.Frame(shape, kit, canopy);
            if (frame == null) return false;
            // Facing in layout space; the sine is negated because scene z has the opposite sign.
            double fx = Math.Cos(rot), fz = -Math.Sin(rot);
            double sxz, sy, px = x, pz = z, y;
            switch (shape)
            {
                // Scaled across so the frame's base radius matches r, then stretched vertically so
                // its top reaches 0.15 above the centre ground. Example: BaseR 1 and r 2 give sxz
                // 2; ring minimum 1.0 gives y 0.88; with centre ground 1.5 and Top 1, sy = 1.65 −
                // 0.88 = 0.77 (never below 0.2).
                case 3:
                    sxz = r / Math.Max(0.05, frame.BaseR);
                    double ring3 = RingMin(x, z, r * 1.02, 12);
                    double mid3 = Ty(x, z);
                    y = ring3 - GIANT_SINK;
                    sy = Math.Max(0.2, (mid3 + 0.15 - y) / Math.Max(0.05, frame.Top));
                    break;
                // Uniform scale of 2r. The pivot moves back along the facing by the scaled
                // midpoint of the frame's x extent, so the piece centres on the record position.
                case 4:
                    sxz = sy = 2 * r;
                    double off4 = (frame.X0 + frame.X1) * 0.5 * sxz;
                    px = x - fx * off4;
                    pz = z - fz * off4;
                    double ring4 = RingMin(x, z, r * 0.9, 12);
                    // With a canopy the base sinks below the ring minimum. Otherwise y is the
                    // lower of the ring minimum and the height that puts the frame top 0.1 above
                    // the centre ground.
                    y = canopy > 0 ? ring4 - GIANT_SINK : Math.Min(ring4, ring4 + (Ty(x, z) - ring4) + 0.1 - frame.Top * sxz);
                    break;
                case 5:
                    // Scaled so the frame's trunk radius equals r.
                    sxz = sy = r / Math.Max(0.02, frame.Trunk);
                    y = FootMin(x, z, r) - GIANT_SINK;
                    break;
                case 12:
                    // Hangs h above the ground at its centre, scaled by span with a floor of 0.5.
                    sxz = sy = Math.Max(0.5, span);
                    y = Ty(x, z) + h;
                    break;
                case 14:
                    // Width set by span (with a 6% margin), height by h over the frame height,
                    // seated on a 16-point ring at the span radius.
                    sxz = 2 * Math.Max(0.5, span) * 1.06;
                    sy = Math.Max(0.3, h / Math.Max(0.05, frame.H));
                    y = RingMin(x, z, Math.Max(0.5, span), 16) - GIANT_SINK;
                    break;
                case 9:
                case 10:
                    // Two feet sit ±FootDx·h along the facing; the base follows the lower of the
                    // two foot circles.
                    sxz = sy = h;
                    double dx = frame.FootDx * h;
                    double footR = Math.Max(0.3, frame.FootR * h);
                    y = Math.Min(FootMin(x + fx * dx, z + fz * dx, footR), FootMin(x - fx * dx, z - fz * dx, footR)) - GIANT_SINK;
                    break;
                default:
                    sxz = sy = h;
                    y = FootMin(x, z, Math.Max(0.4, frame.Trunk * h)) - GIANT_SINK;
                    break;
            }
            // Written as !(v > 0) so that NaN scales fail as well as zero or negative ones.
            if (!(sxz > 0) || !(sy > 0)) return false;
            if (!Put(frame, px, y, pz, rot, sxz, sy, i, lit, glow)) return false;
            // Only single-disc shapes become collision cylinders, from the base to the scaled
            // frame top. A canopy wider than the trunk adds an occluder from 40% of the height to
            // the top, used only by the reveal.
            if (GroundGiant.OneDisc(shape) && r > 0)
            {
                var u = ToUnity(x, y, z);
                _solids.Add(new Solid { X = u.x, Z = u.z, R = (float)r, Y0 = (float)y, Y1 = (float)(y + frame.H * sy), K = "giant " + GroundGiant.KEYS[shape] });
                if (canopy > r)
                    _seeOcc.Add(new Solid { X = u.x, Z = u.z, R = (float)canopy, Y0 = (float)(y + 0.4 * frame.H * sy), Y1 = (float)(y + frame.H * sy), K = "canopy" });
            }
            return true;
        }

        bool Mini(int i, double[] g, ValeMeshBuilder lit, ValeMeshBuilder glow)
        {
            int kit = (int)g[7];
            int shape = GroundGiant.Shape(kit);
            double x = g[1], z = g[2], h = Math.Max(0.3, g[5]), rot = g[8], span = Math.Max(0.6, g[9]);
            var frame = ValeGiants.MiniOf(kit);
            // Piece count by shape: up to 2 or 7 gives 5 when span exceeds 2.2, otherwise 3;
            // shapes 3 and 4 give 3; everything else gives 1. Example: shape 1 with span 3 draws
            // five pieces.
            int n = shape <= 2 || shape == 7 ? (span > 2.2 ? 5 : 3) : shape <= 4 ? 3 : 1;
            bool any = false;
            for (int k = 0; k < n; k++)
            {
                // Angles step by a fixed amount per piece with hashed jitter. The first piece
                // stays at the centre; the others sit between 0.35 and 0.9 of span away.
                double a = rot + k * 2.399963 + GH(i, k, 1) * 0.6;
                double d = k == 0 ? 0 : span * (0.35 + 0.55 * GH(i, k, 2));
                double px = x + Math.Cos(a) * d, pz = z - Math.Sin(a) * d;
                // Scale by shape: roughly h × 0.75–1.25 for small shapes, a large first piece and
                // smaller companions for 3–4, 1.5 × span for 5–6, and h × 0.6–1.0 for the rest.
                double s = shape <= 2 ? h * (0.75 + 0.5 * GH(i, k, 3))
                         : shape <= 4 ? h * (k == 0 ? 1.6 : 0.7 + 0.3 * GH(i, k, 3))
                         : shape <= 6 ? span * 1.5
                         : h * (0.6 + 0.4 * GH(i, k, 3));
                // The seating radius depends on whether the mini is sized by width; 0.03 sinks it
                // slightly into the ground.
                double py = FootMin(px, pz, Math.Max(0.15, s * (frame.ByWidth ? 0.4 : 0.2))) - 0.03;
                // Seeds i × 8 + k keep each piece's sway phase distinct; the two extras below use
                // i × 8 + 5 and i × 8 + 6.
                any |= Put(frame, px, py, pz, a, s, s, i * 8 + k, lit, glow);
            }
            // Shapes 5 and 6 add two smaller pieces from mini frame 2 at 0.85 of span.
            if (shape == 5 || shape == 6)
            {
                for (int k = 1; k <= 2; k++)
                {
                    double a = rot + k * 3.1 + GH(i, k, 4);
                    double d = span * 0.85;
                    double px = x + Math.Cos(a) * d, pz = z - Math.Sin(a) * d;
                    double s = h * (0.5 + 0.3 * GH(i, k, 5));
                    any |= Put(ValeGiants.Minis[2], px, FootMin(px, pz, 0.2) - 0.03, pz, a, s, s, i * 8 + 4 + k, lit, glow);
                }
            }
            // True when any piece drew, so a record counts as drawn even if some of its pieces
            // were missing.
            return any;
        }

        bool Put(GiantFrame f, double x, double y, double z, double rot, double sxz, double sy, int seed, ValeMeshBuilder lit, ValeMeshBuilder glow)
        {
            // The frame name must be in the giant kit, otherwise nothing is added. Optional
            // "_glow", "_hue" and "_seam" pieces go to the glow builder, and hue and seam take the
            // family tint.
            var geo = GiantKit.Get(f.Name);
            if (geo == null) return false;
            var xf = ThreeXform.Make(x, y, z, 0, rot, 0, sxz, sy, sxz);
            var pivot = ToUnity(x, y, z);
            float phase = Phase(seed + 7919);
            // Sway and bend radius of 0 keep the giants still in the wind and bend shaders.
            AddPiece(lit, geo, xf, Color.white, geo.MaxY, pivot, phase, 0f, 0f);
            GiantTris += geo.TriCount;
            var lights = GiantKit.Get(f.Name + "_glow");
            if (lights != null)
            {
                AddPiece(glow, lights, xf, new Color(0.9f, 0.95f, 1f, 1f), geo.MaxY, pivot, phase, 0f, 0f);
                GiantTris += lights.TriCount;
            }
            var hue = GiantKit.Get(f.Name + "_hue");
            if (hue != null)
            {
                AddPiece(glow, hue, xf, _giantFam, geo.MaxY, pivot, phase, 0f, 0f);
                GiantTris += hue.TriCount;
            }
            var seam = GiantKit.Get(f.Name + "_seam");
            if (seam != null)
            {
                AddPiece(glow, seam, xf, _giantFam, geo.MaxY, pivot, phase, 0f, 0f);
                GiantTris += seam.TriCount;
            }
            return true;
        }

        void GiantsTick(Camera cam)
        {
            // Runs only when at least one giant material exists. Ids are fetched once across all
            // stages.
            if (_mGiant == null && _mGiantGlow == null) return;
            if (_idGiantCut == int.MinValue)
            {
                _idGiantCut = Shader.PropertyToID("_GiantCut");
                _idGiantSeam = Shader.PropertyToID("_GiantSeam");
            }
            var cut = Vector4.zero;
            // The cut is a sphere OrbitRadius ahead of the camera with radius GiantCutR. It needs
            // a camera, an orbit above 0.5 and a positive radius; otherwise a zero vector is sent.
            if (cam != null && OrbitRadius > 0.5f && GiantCutR > 0)
            {
                var t = cam.transform;
                var c = t.position + t.forward * OrbitRadius;
                cut = new Vector4(c.x, c.y, c.z, GiantCutR);
            }
            Shader.SetGlobalVector(_idGiantCut, cut);
            Shader.SetGlobalVector(_idGiantSeam, _giantSeam);
        }

        // ---------------- marks -------------------------

        static int IdMarks
        {
            get
            {
                // Fetched on first read and shared by every stage.
                if (_idMarks == int.MinValue) _idMarks = Shader.PropertyToID("_Marks");
                return _idMarks;
            }
        }

        public void SetMarks(bool on)
        {
            // Each surface gets its own mode value: 1 ground, 2 grass, 3 lit scenery. Surfaces not
            // built yet are skipped.
            MarksOn = on;
            MarksOf(_mGround, on, 1f);
            MarksOf(_mGrass, on, 2f);
            MarksOf(_mLit, on, 3f);
        }

        static void MarksOf(Material m, bool on, float mode)
        {
            if (m == null) return;
            // 0 with the keyword off when disabled; the mode value with the keyword on when
            // enabled.
            m.SetFloat(IdMarks, on ? mode : 0f);
            if (on) m.EnableKeyword("_VALE_MARKS");
            else m.DisableKeyword("_VALE_MARKS");
        }

        // ---------------- platform ----------------------

        static void AddFlatTri(ValeMeshBuilder b, double ax, double ay, double az, double bx, double by, double bz,
                               double cx, double cy, double cz, Vector4 facet)
        {
            // The face normal is (c − b) × (a − b), normalised, and z is flipped like the
            // positions. All three vertices share it, so each triangle shades flat. A degenerate
            // triangle keeps its unnormalised, near-zero normal.
            double ux = cx - bx, uy = cy - by, uz = cz - bz;
            double vx = ax - bx, vy = ay - by, vz = az - bz;
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len > 1e-12) { nx /= len; ny /= len; nz /= len; }
            var n = new Vector3((float)nx, (float)ny, (float)-nz);
            var col = Color.white;
            int i0 = b.V(ToUnity(ax, ay, az), n, col, Vector4.zero, Vector4.zero, facet);
            int i1 = b.V(ToUnity(bx, by, bz), n, col, Vector4.zero, Vector4.zero, facet);
            int i2 = b.V(ToUnity(cx, cy, cz), n, col, Vector4.zero, Vector4.zero, facet);
            b.TriThree(i0, i1, i2);
        }

        /// <summary>
        /// Cells are paired (i &gt;&gt; 1, j &gt;&gt; 1), so a 2×2 block of cells shares a hash per
        /// half. Returns x and z offsets in about ±0.35 for the facet shader channel.
        /// </summary>
        static Vector4 FacetJitter(int i, int j, int half)
        {
            uint h = (uint)((i >> 1) * 73856093 ^ (j >> 1) * 19349663 ^ half * 83492791);
            h = (h ^ (h >> 13)) * 1540483477u;
            h ^= h >> 15;
            float a = (h & 1023) / 1023f - 0.5f;
            float b = ((h >> 10) & 1023) / 1023f - 0.5f;
            return new Vector4(a * 0.7f, 0f, b * 0.7f, 0f);
        }

        /// <summary>
        /// Grid cells are about one unit, with at least 24 per side: a 30-wide world gives 30 cells
        /// of 1 unit, a 10-wide one gives 24 of about 0.42. Each kept cell becomes two flat
        /// triangles 0.02 below the terrain.
        /// </summary>
        void BuildPlatformEnv()
        {
            var terrain = _E.Terrain ?? new TerrainEnv();
            double bottom = -2.6;
            double hw = _W.W / 2, hd = _W.D / 2, cz = _W.Cz;
            int nx = Math.Max(24, (int)ThreeJs.Round(_W.W));
            int nz = Math.Max(24, (int)ThreeJs.Round(_W.D));
            double sx = _W.W / nx, sz = _W.D / nz;
            var ground = new ValeMeshBuilder("vale-ground", true, true, 3);
            bool facet = !Fx.parity && Fx.facet > 0f;
            for (int iz = 0; iz < nz; iz++)
            {
                for (int ix = 0; ix < nx; ix++)
                {
                    double x0 = -hw + ix * sx, z0 = cz - hd + iz * sz;
                    double x1 = x0 + sx, z1 = z0 + sz;
                    // Cells whose centre falls outside the footprint are dropped, which cuts the
                    // surface to the footprint shape.
                    if (!ValeMath.InFoot(terrain, _W, (x0 + x1) / 2, (z0 + z1) / 2, 0)) continue;
                    AddFlatTri(ground, x0, Ty(x0, z0) - 0.02, z0, x1, Ty(x1, z1) - 0.02, z1, x1, Ty(x1, z0) - 0.02, z0,
                               facet ? FacetJitter(ix, iz, 0) : Vector4.zero);
                    AddFlatTri(ground, x0, Ty(x0, z0) - 0.02, z0, x0, Ty(x0, z1) - 0.02, z1, x1, Ty(x1, z1) - 0.02, z1,
                               facet ? FacetJitter(ix, iz, 1) : Vector4.zero);
                    // On shaped ground the slab bottom drops to 0.6 below the lowest corner seen,
                    // so the slab walls reach below every dip; the starting bottom is -2.6.
                    if (_L.Ground != null)
                    {
                        double low = Math.Min(Math.Min(Ty(x0, z0), Ty(x1, z0)), Math.Min(Ty(x0, z1), Ty(x1, z1))) - 0.6;
                        if (low < bottom) bottom = low;
                    }
                }
            }
            string mode = terrain.Material ?? "lambert";
            _mGround = ValeMats.Make("ValeLit", "vale-ground", 2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
            // Terrain material mode: "toon" 1, "matte" 2, anything else (including the "lambert"
            // default) 0.
            _mGround.SetFloat(ValeIds.Mode, mode == "toon" ? 1f : mode == "matte" ? 2f : 0f);
            _mGround.SetVector(ValeIds.Color, ThreeCol.Hex(string.IsNullOrEmpty(terrain.Ground) ? "#8fbf8a" : terrain.Ground));
            _mGround.SetFloat(ValeIds.Glass, 1f);
            AddPiece("vale-ground", ground, MeshTopology.Triangles, 0f, _mGround);

            // Edge "none" stops after the surface, with no slab walls or cap.
            if (terrain.Edge == "none") return;
            var ring = ValeMath.FootRing(terrain, _W, 0, -1);
            var slab = new ValeMeshBuilder("vale-slab", true, true, 3);
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                // Each outline edge becomes a wall quad from 0.05 above ground down to the shared
                // bottom.
                double yp = Ty(p[0], p[1]) + 0.05, yq = Ty(q[0], q[1]) + 0.05;
                AddFlatTri(slab, p[0], yp, p[1], q[0], yq, q[1], q[0], bottom, q[1], Vector4.zero);
                AddFlatTri(slab, p[0], yp, p[1], q[0], bottom, q[1], p[0], bottom, p[1], Vector4.zero);
            }
            var pad = _E.Field != null && _E.Field.Pad != null ? _E.Field.Pad : new PadEnv();
            // The optional cap fans from (0, bottom, cz) to every outline edge.
            if (pad.Cap)
            {
                for (int i = 0; i < ring.Count; i++)
                {
                    var p = ring[i];
                    var q = ring[(i + 1) % ring.Count];
                    AddFlatTri(slab, 0, bottom, cz, p[0], bottom, p[1], q[0], bottom, q[1], Vector4.zero);
                }
            }
            var mSlab = ValeMats.Make("ValeLit", "vale-slab", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            mSlab.SetVector(ValeIds.Color, ThreeCol.Hex(string.IsNullOrEmpty(pad.Color) ? "#1e2a33" : pad.Color));
            AddPiece("vale-slab", slab, MeshTopology.Triangles, 0f, mSlab);
        }

        /// <summary>
        /// Shares vertices across a grid of at least eight cells per side; each vertex index is iz
        /// × (nx + 1) + ix. Example: nx = 8 gives rows of 9, so cell (0, 0) uses vertices 0, 9, 10
        /// and 1.
        /// </summary>
        void BuildPlatformDefault()
        {
            double w = _W.W, d = _W.D, cz = _W.Cz;
            const double bottom = -2.6;
            int nx = Math.Max(8, (int)ThreeJs.Round(_W.W));
            int nz = Math.Max(8, (int)ThreeJs.Round(_W.D));
            int row = nx + 1;
            int count = row * (nz + 1);
            var px = new double[count];
            var py = new double[count];
            var pz = new double[count];
            double sx = w / nx, sz = d / nz;
            for (int iz = 0; iz <= nz; iz++)
            {
                for (int ix = 0; ix <= nx; ix++)
                {
                    int k = iz * row + ix;
                    px[k] = ix * sx - w / 2;
                    pz[k] = iz * sz - d / 2 + cz;
                    py[k] = Ty(px[k], pz[k]) - 0.02;
                }
            }
            var tris = new List<int>();
            for (int iz = 0; iz < nz; iz++)
            {
                for (int ix = 0; ix < nx; ix++)
                {
                    int v00 = ix + row * iz, v01 = ix + row * (iz + 1), v11 = ix + 1 + row * (iz + 1), v10 = ix + 1 + row * iz;
                    tris.Add(v00); tris.Add(v01); tris.Add(v10);
                    tris.Add(v01); tris.Add(v11); tris.Add(v10);
                }
            }
            var nxs = new double[count];
            var nys = new double[count];
            var nzs = new double[count];
            // Adds each unnormalised face normal to its three vertices, so larger faces weigh more
            // in the smoothed normal.
            for (int t = 0; t < tris.Count; t += 3)
            {
                int ia = tris[t], ib = tris[t + 1], ic = tris[t + 2];
                double ux = px[ic] - px[ib], uy = py[ic] - py[ib], uz = pz[ic] - pz[ib];
                double vx = px[ia] - px[ib], vy = py[ia] - py[ib], vz = pz[ia] - pz[ib];
                double fx = uy * vz - uz * vy, fy = uz * vx - ux * vz, fz = ux * vy - uy * vx;
                nxs[ia] += fx; nys[ia] += fy; nzs[ia] += fz;
                nxs[ib] += fx; nys[ib] += fy; nzs[ib] += fz;
                nxs[ic] += fx; nys[ic] += fy; nzs[ic] += fz;
            }
            var ground = new ValeMeshBuilder("vale-ground", true, true, 3);
            for (int k = 0; k < count; k++)
            {
                double len = Math.Sqrt(nxs[k] * nxs[k] + nys[k] * nys[k] + nzs[k] * nzs[k]);
                // A vertex with no faces keeps a zero normal instead of dividing by zero.
                if (len < 1e-12) len = 1;
                ground.V(ToUnity(px[k], py[k], pz[k]), new Vector3((float)(nxs[k] / len), (float)(nys[k] / len), (float)(-nzs[k] / len)),
                         Color.white, Vector4.zero, Vector4.zero, Vector4.zero);
            }
            for (int t = 0; t < tris.Count; t += 3) ground.TriThree(tris[t], tris[t + 1], tris[t + 2]);
            _mGround = ValeMats.Make("ValeLit", "vale-ground", 2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
            _mGround.SetFloat(ValeIds.Glass, 1f);
            AddPiece("vale-ground", ground, MeshTopology.Triangles, 0f, _mGround);

            var slab = new ValeMeshBuilder("vale-slab", true, true, 3);
            // Walls run along all four grid edges down to the fixed bottom. The order of each
            // vertex pair flips between opposite sides, and two triangles close the bottom.
            Func<int, int, int> at = (ix, iz) => iz * row + ix;
            Action<int, int> wall = (p, q) =>
            {
                AddFlatTri(slab, px[p], py[p], pz[p], px[q], py[q], pz[q], px[q], bottom, pz[q], Vector4.zero);
                AddFlatTri(slab, px[p], py[p], pz[p], px[q], bottom, pz[q], px[p], bottom, pz[p], Vector4.zero);
            };
            for (int ix = 0; ix < nx; ix++)
            {
                wall(at(ix + 1, 0), at(ix, 0));
                wall(at(ix, nz), at(ix + 1, nz));
            }
            for (int iz = 0; iz < nz; iz++)
            {
                wall(at(0, iz + 1), at(0, iz));
                wall(at(nx, iz), at(nx, iz + 1));
            }
            int c0 = at(0, 0), c1 = at(nx, 0), c2 = at(nx, nz), c3 = at(0, nz);
            AddFlatTri(slab, px[c0], bottom, pz[c0], px[c1], bottom, pz[c1], px[c2], bottom, pz[c2], Vector4.zero);
            AddFlatTri(slab, px[c0], bottom, pz[c0], px[c2], bottom, pz[c2], px[c3], bottom, pz[c3], Vector4.zero);
            var mSlab = ValeMats.Make("ValeLit", "vale-slab", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            mSlab.SetVector(ValeIds.Color, ThreeCol.Int(1976883));
            AddPiece("vale-slab", slab, MeshTopology.Triangles, 0f, mSlab);
        }

        /// <summary>
        /// One line segment; its vertices are not shared with neighbouring segments.
        /// </summary>
        void Seg(ValeMeshBuilder b, double ax, double ay, double az, double bx, double by, double bz)
        {
            int i0 = b.V(ToUnity(ax, ay, az), Color.white);
            int i1 = b.V(ToUnity(bx, by, bz), Color.white);
            b.Line(i0, i1);
        }

        void BuildDeckEnv()
        {
            var field = _E.Field ?? new FieldEnv();
            var terrain = _E.Terrain;
            var col = ThreeCol.Hex(string.IsNullOrEmpty(field.Color) ? "#a8ecff" : field.Color);
            // Grid lines run every 2 units in each direction, split into 0.5 steps so they follow
            // the terrain, and only where the segment start lies inside the footprint. Example:
            // grid 1 gives opacity 0.15, kept in _gridBase for the circuit pulse.
            if (field.Grid > 0.001)
            {
                var grid = new ValeMeshBuilder("vale-grid", false, true, 0);
                double hw = _W.W / 2, hd = _W.D / 2, cz = _W.Cz;
                for (double x = -hw; x <= hw; x += 2)
                    for (double z = cz - hd; z < cz + hd; z += 0.5)
                        if (ValeMath.InFoot(terrain, _W, x, z, 0))
                            Seg(grid, x, Ty(x, z) + 0.02, z, x, Ty(x, z + 0.5) + 0.02, z + 0.5);
                for (double z = cz - hd; z <= cz + hd; z += 2)
                    for (double x = -hw; x < hw; x += 0.5)
                        if (ValeMath.InFoot(terrain, _W, x, z, 0))
                            Seg(grid, x, Ty(x, z) + 0.02, z, x + 0.5, Ty(x + 0.5, z) + 0.02, z);
                _mGrid = ValeMats.Make("ValeLine", "vale-grid", 2700, ValeBlend.Add, true, false, CullMode.Off, _owned);
                _mGrid.SetVector(ValeIds.Color, col);
                _mGrid.SetFloat(ValeIds.Opacity, (float)(0.05 + field.Grid * 0.1));
                _gridBase = (float)(0.05 + field.Grid * 0.1);
                AddPiece("vale-grid", grid, MeshTopology.Lines, 0f, _mGrid);
            }

            // Style "none" skips walls, wire and pillars. "glass" blends normally at max(0.04,
            // opacity) × 0.4; "energy" adds at max(0.05, opacity); any other style blends normally
            // at the raw opacity. Example: glass with opacity 0.2 gives 0.08.
            string style = field.Style ?? "energy";
            if (style == "none") return;
            var ring = ValeMath.FootRing(terrain, _W, 0, field.CornerR);
            // A field height of 0 means the default 22.
            double height = field.Height != 0 ? field.Height : 22;
            var wall = new ValeMeshBuilder("vale-field-wall", true, true, 2);
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                double yp = Ty(p[0], p[1]), yq = Ty(q[0], q[1]);
                AddFlatTri(wall, p[0], yp, p[1], q[0], yq, q[1], q[0], yq + height, q[1], Vector4.zero);
                AddFlatTri(wall, p[0], yp, p[1], q[0], yq + height, q[1], p[0], yp + height, p[1], Vector4.zero);
            }
            _wallGlass = style == "glass";
            _mWall = ValeMats.Make("ValeGlow", "vale-field-wall", 2730, !_wallGlass && style == "energy" ? ValeBlend.Add : ValeBlend.Normal,
                                   false, false, CullMode.Off, _owned);
            _mWall.SetVector(ValeIds.Color, col);
            _mWall.SetFloat(ValeIds.Opacity, (float)(_wallGlass ? Math.Max(0.04, field.Opacity) * GlassK
                                                     : style == "energy" ? Math.Max(0.05, field.Opacity) : field.Opacity));
            AddPiece("vale-field-wall", wall, MeshTopology.Triangles, 0f, _mWall);

            // Only non-glass walls get wire: rings every 2.5 units up the wall and a post at every
            // outline point.
            if (!_wallGlass)
            {
                var wire = new ValeMeshBuilder("vale-field-wire", false, true, 0);
                for (int i = 0; i < ring.Count; i++)
                {
                    var p = ring[i];
                    var q = ring[(i + 1) % ring.Count];
                    double yp = Ty(p[0], p[1]), yq = Ty(q[0], q[1]);
                    for (double up = 0; up <= height; up += 2.5) Seg(wire, p[0], yp + up, p[1], q[0], yq + up, q[1]);
                    Seg(wire, p[0], yp, p[1], p[0], yp + height, p[1]);
                }
                _mWire = ValeMats.Make("ValeLine", "vale-field-wire", 2731, ValeBlend.Normal, false, true, CullMode.Off, _owned);
                _mWire.SetVector(ValeIds.Color, col);
                _mWire.SetFloat(ValeIds.Opacity, (float)(0.05 + field.Grid * 0.1));
                AddPiece("vale-field-wire", wire, MeshTopology.Lines, 0f, _mWire);
            }

            double[][] corners =
            {
                new[] { -_W.W / 2, _W.Cz - _W.D / 2 }, new[] { _W.W / 2, _W.Cz - _W.D / 2 },
                new[] { -_W.W / 2, _W.Cz + _W.D / 2 }, new[] { _W.W / 2, _W.Cz + _W.D / 2 },
            };
            var pillars = new ValeMeshBuilder("vale-field-pillars", true, true, 2);
            // Thin eight-sided pillars stand at the four world corners, each centred half its
            // height above its corner's ground.
            for (int i = 0; i < 4; i++)
                ValeGeo.Cylinder(pillars, 0.11, 0.11, height, 8,
                    ThreeXform.Make(corners[i][0], Ty(corners[i][0], corners[i][1]) + height / 2, corners[i][1], 0, 0, 0, 1, 1, 1), Color.white);
            _mPillars = ValeMats.Make("ValeGlow", "vale-field-pillars", 2732, ValeBlend.Normal, false, true, CullMode.Back, _owned);
            _mPillars.SetVector(ValeIds.Color, col);
            _mPillars.SetFloat(ValeIds.Opacity, 0.35f);
            AddPiece("vale-field-pillars", pillars, MeshTopology.Triangles, 0f, _mPillars);
        }

        void BuildDeckDefault()
        {
            // The default deck: lines every 3 units in 0.6 steps, inset from the world edge, plus
            // a fixed frame of four posts and four rungs at 0%, 34%, 67% and 100% of 22 units.
            var grid = new ValeMeshBuilder("vale-grid", false, true, 0);
            double hw = _W.W / 2 + 2;
            double z0 = _W.Cz - _W.D / 2 + 2, z1 = _W.Cz + _W.D / 2 - 3;
            for (double x = -hw; x <= hw; x += 3)
                for (double z = z0; z < z1; z += 0.6)
                    Seg(grid, x, Ty(x, z) + 0.02, z, x, Ty(x, z + 0.6) + 0.02, z + 0.6);
            for (double z = z0; z <= z1; z += 3)
                for (double x = -hw; x < hw; x += 0.6)
                    Seg(grid, x, Ty(x, z) + 0.02, z, x + 0.6, Ty(x + 0.6, z) + 0.02, z);
            _mGrid = ValeMats.Make("ValeLine", "vale-grid", 2700, ValeBlend.Add, true, false, CullMode.Off, _owned);
            _mGrid.SetVector(ValeIds.Color, ThreeCol.Int(7327999));
            AddPiece("vale-grid", grid, MeshTopology.Lines, 0f, _mGrid);

            var frame = new ValeMeshBuilder("vale-field-frame", false, true, 0);
            double fw = _W.W / 2;
            double fz0 = _W.Cz - _W.D / 2 + 2, fz1 = _W.Cz + _W.D / 2 - 2;
            double top = 22;
            double[][] corners = { new[] { -fw, fz0 }, new[] { fw, fz0 }, new[] { fw, fz1 }, new[] { -fw, fz1 } };
            for (int i = 0; i < 4; i++) Seg(frame, corners[i][0], 0.05, corners[i][1], corners[i][0], top, corners[i][1]);
            double[] rungs = { 0.05, top * 0.34, top * 0.67, top };
            for (int r = 0; r < rungs.Length; r++)
            {
                for (int i = 0; i < 4; i++)
                {
                    var p = corners[i];
                    var q = corners[(i + 1) % 4];
                    Seg(frame, p[0], rungs[r], p[1], q[0], rungs[r], q[1]);
                }
            }
            _mWall = ValeMats.Make("ValeLine", "vale-field-frame", 2730, ValeBlend.Add, false, false, CullMode.Off, _owned);
            _mWall.SetVector(ValeIds.Color, ThreeCol.Int(11070719));
            _mWall.SetFloat(ValeIds.Opacity, 0.6f);
            AddPiece("vale-field-frame", frame, MeshTopology.Lines, 0f, _mWall);
        }

        // ---------------- points ------------------------

        static void AddPoint(ValeMeshBuilder b, Vector3 u, Color c, float size, int sizeMode, Vector4 motion, float index)
        {
            // Four vertices share one position and differ only in corner signs (±1, ±1), carried
            // with size and size mode in the first extra channel, so the quad's spread comes from
            // those values rather than from geometry. Motion goes in the second channel and the
            // point index in the third.
            int first = b.Count;
            var id = new Vector4(index, 0f, 0f, 0f);
            b.V(u, Vector3.up, c, new Vector4(-1f, -1f, size, sizeMode), motion, id);
            b.V(u, Vector3.up, c, new Vector4(1f, -1f, size, sizeMode), motion, id);
            b.V(u, Vector3.up, c, new Vector4(1f, 1f, size, sizeMode), motion, id);
            b.V(u, Vector3.up, c, new Vector4(-1f, 1f, size, sizeMode), motion, id);
            b.Quad(first);
        }

        /// <summary>
        /// Points are unlit and carry colour plus three extra channels.
        /// </summary>
        static ValeMeshBuilder PointsB(string name) => new ValeMeshBuilder(name, false, true, 3);

        static Color Lc(Vector4 v, float a = 1f) => new Color(v.x, v.y, v.z, a);

        void BuildMotes()
        {
            // 340 motes hashed from the seed: x within W − 6, height 0.3 to 11.3, z from 4 inside
            // the front edge back across D − 10.
            var b = PointsB("vale-motes");
            for (int i = 0; i < 340; i++)
            {
                double x = (ValeMath.H01(_seed + ":m" + I(i)) - 0.5) * (_W.W - 6);
                double y = 0.3 + ValeMath.H01(_seed + ":my" + I(i)) * 11;
                double z = _W.Cz + _W.D / 2 - 4 - ValeMath.H01(_seed + ":mz" + I(i)) * (_W.D - 10);
                AddPoint(b, ToUnity(x, y, z), Color.white, 0.07f, 0, Vector4.zero, i);
            }
            _mMotes = ValeMats.Make("ValePoints", "vale-motes", 2720, ValeBlend.Normal, true, true, CullMode.Off, _owned);
            _mMotes.SetVector(ValeIds.Color, ThreeCol.Int(13625087));
            AddPiece("vale-motes", b, MeshTopology.Triangles, 1f, _mMotes);
        }

        void BuildSwarm()
        {
            var b = PointsB("vale-swarm");
            // Soft points use additive glow and enlarged sizes; parity keeps hard, normally
            // blended points.
            bool soft = !Fx.parity && Fx.softPoints;
            // Three clouds with motion modes 1, 2 and 3; fireflies use mode 5 and index from 1000,
            // so their ids stay apart from the clouds'.
            Cloud(b, 14, "ins", 0.3f, 16770720, 1, soft ? 2.4f : 1f);
            Cloud(b, 10, "bug", 0.5f, 8382719, 2, soft ? 2.6f : 1f);
            Cloud(b, 16, "spo", 0.15f, 12574896, 3, soft ? 2f : 1f);
            if (!Fx.parity && Fx.fireflies > 0) AddFireflies(b);
            _mSwarm = ValeMats.Make("ValePoints", "vale-swarm", 2721, soft ? ValeBlend.AddGlow : ValeBlend.Normal, true, false, CullMode.Off, _owned);
            _mSwarm.SetFloat(ValeIds.Opacity, 0.9f);
            _mSwarm.SetFloat(ValeIds.Shape, soft ? 1f : 0f);
            AddPiece("vale-swarm", b, MeshTopology.Triangles, 8f, _mSwarm);
        }

        void Cloud(ValeMeshBuilder b, int n, string tag, float size, int col, int mode, float sizeK)
        {
            // Each point hashes its own speed 0.3–1.3, phase 0–6.28 and amplitude 0.3–1.1. The tag
            // goes into every key, so the clouds do not overlap.
            var c = Lc(ThreeCol.Int(col));
            for (int i = 0; i < n; i++)
            {
                string s = _seed + tag;
                double x = (ValeMath.H01(s + "x" + I(i)) - 0.5) * (_W.W - 12);
                double z = _W.Cz + _W.D / 2 - 6 - ValeMath.H01(s + "z" + I(i)) * (_W.D - 12);
                double y = 0.6 + ValeMath.H01(s + "y" + I(i)) * 5.5;
                float speed = (float)(0.3 + ValeMath.H01(s + "s" + I(i)));
                float phase = (float)(ValeMath.H01(s + "p" + I(i)) * 6.28);
                float amp = (float)(0.3 + ValeMath.H01(s + "a" + I(i)) * 0.8);
                AddPoint(b, ToUnity(x, y, z), c, size * sizeK, 0, new Vector4(mode, speed, phase, amp), i);
            }
        }

        void BuildDrizzle()
        {
            // 90 streaks with motion mode 4 and fall speeds 7–14. Fixed bounds cover the full fall
            // height, since the shader moves the points away from their mesh positions.
            var b = PointsB("vale-drizzle");
            for (int i = 0; i < 90; i++)
            {
                double x = (ValeMath.H01(_seed + "wx" + I(i)) - 0.5) * (_W.W - 4);
                double z = _W.Cz + _W.D / 2 - 4 - ValeMath.H01(_seed + "wz" + I(i)) * (_W.D - 8);
                double y = ValeMath.H01(_seed + "wy" + I(i)) * 22;
                float speed = (float)(7 + ValeMath.H01(_seed + "ws" + I(i)) * 7);
                AddPoint(b, ToUnity(x, y, z), Color.white, 0.22f, 0, new Vector4(4f, speed, 0f, 0f), i);
            }
            _mDrizzle = ValeMats.Make("ValePoints", "vale-drizzle", 2722, ValeBlend.Normal, true, true, CullMode.Off, _owned);
            _mDrizzle.SetVector(ValeIds.Color, ThreeCol.Int(10479871));
            _mDrizzle.SetFloat(ValeIds.Opacity, 0.5f);
            _mDrizzle.SetVector(ValeIds.Drift, new Vector4(0f, (float)_W.W, 0f, 0f));
            _drizzleR = AddPiece("vale-drizzle", b, MeshTopology.Triangles, 0f, _mDrizzle, false,
                                 new Bounds(ToUnity(0, 11, _W.Cz), new Vector3((float)_W.W + 4f, 26f, (float)_W.D + 4f)));
            // Starts hidden; UpdateWeather turns it on when weather is active.
            if (_drizzleR != null) _drizzleR.enabled = false;
        }

        void UpdateWeather(float dt)
        {
            // Runs before the drizzle check, so SimDim changes reach the lights even when there is
            // no drizzle.
            if (SimDim != _dimApplied) ApplyLights();
            if (_drizzleR == null) return;
            bool on = SimWeather;
            if (_E != null && _E.Weather != null)
            {
                // An environment mode of "on" or "off" overrides the simulation's weather flag;
                // any other mode leaves it alone.
                if (_E.Weather.Mode == "on") on = true;
                else if (_E.Weather.Mode == "off") on = false;
            }
            _drizzleR.enabled = on;
            if (!on) return;
            // A negative SimRain keeps 0.5; otherwise 0.5 × min(2, rain), so rain 1 gives 0.5 and
            // rain 3 gives 1.0.
            float op = SimRain >= 0 ? 0.5f * Mathf.Min(2f, SimRain) : 0.5f;
            if (op != _drizzleOp)
            {
                _drizzleOp = op;
                _mDrizzle.SetFloat(ValeIds.Opacity, op);
            }
            float wind = SimWind + (_E != null && _E.Weather != null ? (float)_E.Weather.Wind : 0f);
            _drift += wind * dt * 5f;
            float span = Mathf.Max(1f, (float)_W.W);
            // Wraps the drift into [0, span): with span 30, a drift of 31 becomes 1 and -2 becomes
            // 28.
            _drift -= span * Mathf.Floor(_drift / span);
            _mDrizzle.SetVector(ValeIds.Drift, new Vector4(_drift, span, 0f, 0f));
        }

        static int IdMist
        {
            get
            {
                // Fetched on first read and shared by every stage.
                if (_idMist == int.MinValue) _idMist = Shader.PropertyToID("_ValeMist");
                return _idMist;
            }
        }

        void ApplyWeatherLook()
        {
            // Zero or negative mist writes the zero vector once, then does nothing more.
            if (SimMist <= 0)
            {
                if (_mistOn)
                {
                    _mistOn = false;
                    Shader.SetGlobalVector(IdMist, Vector4.zero);
                }
                return;
            }
            _mistOn = true;
            // Mist colour is the horizon blended halfway towards a fixed grey-blue, scaled from 1
            // by day down to 0.35 at full night; alpha is clamp(SimMist) × 0.55.
            var mist = ThreeCol.Display(ThreeCol.Scale(ThreeCol.Lerp(_lhoriz, new Vector4(0.78f, 0.84f, 0.9f, 1f), 0.5f), 0.35 + 0.65 * (1f - _night)));
            mist.w = Mathf.Clamp01(SimMist) * 0.55f;
            Shader.SetGlobalVector(IdMist, mist);
        }

        void AddFireflies(ValeMeshBuilder b)
        {
            var warm = ThreeCol.Int(14221210);
            var cool = ThreeCol.Int(10485744);
            var terrain = _E != null ? _E.Terrain : null;
            // Tries up to four candidates per firefly wanted and keeps those at least 3 inside the
            // footprint, so a small footprint can end with fewer fireflies.
            for (int placed = 0, tried = 0; placed < Fx.fireflies && tried < Fx.fireflies * 4; tried++)
            {
                string s = _seed + ":ff";
                double x = (ValeMath.H01(s + "x" + I(tried)) - 0.5) * (_W.W - 10);
                double z = _W.Cz + _W.D / 2 - 5 - ValeMath.H01(s + "z" + I(tried)) * (_W.D - 10);
                if (!ValeMath.InFoot(terrain, _W, x, z, 3)) continue;
                double y = Ty(x, z) + 0.5 + ValeMath.H01(s + "y" + I(tried)) * 3.2;
                float mix = (float)ValeMath.H01(s + "c" + I(tried));
                var col = Lc(ThreeCol.Lerp(warm, cool, mix));
                float speed = (float)(0.6 + ValeMath.H01(s + "s" + I(tried)) * 0.9);
                float phase = (float)(ValeMath.H01(s + "p" + I(tried)) * 6.28);
                AddPoint(b, ToUnity(x, y, z), col, 0.9f, 0, new Vector4(5f, speed, phase, 1f), 1000 + placed);
                placed++;
            }
        }

        // ---------------- circuit -----------------------

        void BuildCircuit()
        {
            // 26 paths snapped to a 6-unit lattice. Each takes 3 to 6 legs that alternate axis, 6
            // to 24 units long, clamped inside the limits; a leg that clamping reduces to nothing
            // adds no vertex.
            string s = _seed;
            // Example: a 60-wide world gives (30 − 8) / 3 ≈ 7.3, rounded to 7 lattice columns.
            int cols = Math.Max(1, (int)ThreeJs.Round((_W.W / 2 - 8) / 3));
            int rows = Math.Max(1, (int)ThreeJs.Round((_W.D - 18) / 6));
            double zTop = _W.Cz + _W.D / 2 - 8;
            double xLim = _W.W / 2 - 2;
            double zMin = _W.Cz - _W.D / 2 + 2, zMax = _W.Cz + _W.D / 2 - 6;
            var traces = new ValeMeshBuilder("vale-circuit-traces", false, true, 0);
            var nodes = PointsB("vale-circuit-nodes");
            for (int k = 0; k < 26; k++)
            {
                double x0 = ThreeJs.Round((ValeMath.H01(s + "cpx" + I(k)) - 0.5) * cols) * 6;
                double z0 = ThreeJs.Round(ValeMath.H01(s + "cpz" + I(k)) * rows) * -6 + zTop;
                var xs = new List<double> { x0 };
                var zs = new List<double> { z0 };
                int axis = ValeMath.H01(s + "cd" + I(k)) > 0.5 ? 0 : 1;
                int legs = 3 + ThreeJs.Or0(ValeMath.H01(s + "cn" + I(k)) * 4);
                for (int u = 0; u < legs; u++)
                {
                    double len = (1 + ThreeJs.Or0(ValeMath.H01(s + "cl" + I(k) + "_" + I(u)) * 3)) * 6;
                    double dir = ValeMath.H01(s + "cs" + I(k) + "_" + I(u)) > 0.5 ? 1 : -1;
                    double lx = xs[xs.Count - 1], lz = zs[zs.Count - 1];
                    double nx = Math.Max(-xLim, Math.Min(xLim, lx + (axis == 0 ? dir * len : 0)));
                    double nz = Math.Max(zMin, Math.Min(zMax, lz + (axis == 1 ? dir * len : 0)));
                    if (nx != lx || nz != lz) { xs.Add(nx); zs.Add(nz); }
                    axis = 1 - axis;
                }
                // Running lengths are kept per vertex so UpdateCircuit can find a segment by
                // distance.
                var cum = new List<double> { 0 };
                double total = 0;
                for (int n = 0; n < xs.Count - 1; n++)
                {
                    Seg(traces, xs[n], Ty(xs[n], zs[n]) + 0.05, zs[n], xs[n + 1], Ty(xs[n + 1], zs[n + 1]) + 0.05, zs[n + 1]);
                    total += Hypot(xs[n + 1] - xs[n], zs[n + 1] - zs[n]);
                    cum.Add(total);
                    AddPoint(nodes, ToUnity(xs[n], Ty(xs[n], zs[n]) + 0.09, zs[n]), Color.white, 0.5f, 0, Vector4.zero, n);
                }
                int last = xs.Count - 1;
                AddPoint(nodes, ToUnity(xs[last], Ty(xs[last], zs[last]) + 0.09, zs[last]), Color.white, 0.5f, 0, Vector4.zero, last);
                // Paths of length 1 or less get no pulse, so pulse indices follow _paths, not k.
                if (total > 1)
                    _paths.Add(new CircuitPath
                    {
                        X = xs.ToArray(), Z = zs.ToArray(), Cum = cum.ToArray(), Total = total,
                        Sp = 0.14 + ValeMath.H01(s + "cv" + I(k)) * 0.22,
                        Ph = ValeMath.H01(s + "cph" + I(k)),
                    });
            }
            bool detail = !Fx.parity;
            _mTraces = ValeMats.Make("ValeLine", "vale-circuit-traces", 2701, detail ? ValeBlend.AddGlow : ValeBlend.Add, true, false, CullMode.Off, _owned);
            _mTraces.SetVector(ValeIds.Color, ThreeCol.Int(5564159));
            _mTraces.SetFloat(ValeIds.Opacity, 0.5f);
            AddPiece("vale-circuit-traces", traces, MeshTopology.Lines, 0f, _mTraces);
            _mNodes = ValeMats.Make("ValePoints", "vale-circuit-nodes", 2702, detail ? ValeBlend.AddGlow : ValeBlend.Add, true, false, CullMode.Off, _owned);
            _mNodes.SetVector(ValeIds.Color, ThreeCol.Int(10481919));
            _mNodes.SetFloat(ValeIds.Opacity, 0.8f);
            _mNodes.SetFloat(ValeIds.Shape, detail && Fx.softPoints ? 3f : 0f);
            AddPiece("vale-circuit-nodes", nodes, MeshTopology.Triangles, 1f, _mNodes);
            // _circuitPath is still 0 while BuildPulses runs, so these pulses get motion mode 0
            // and mode 1 is set only afterwards.
            BuildPulses(_paths.Count, 1.5f, 0, 14482431, 0.95f, true);
            _circuitPath = 1;
        }

        void BuildPulses(int n, float size, int sizeMode, int colHex, float opacity, bool fog)
        {
            // One quad per path, all at the origin; UpdateCircuit writes their real positions
            // every frame. The mesh is dynamic with fixed bounds, since the vertices move without
            // any bounds update.
            if (n <= 0) return;
            bool detail = !Fx.parity;
            var b = PointsB("vale-circuit-pulses");
            for (int i = 0; i < n; i++)
                AddPoint(b, Vector3.zero, Color.white, size * (detail && Fx.softPoints ? 1.6f : 1f), sizeMode,
                         new Vector4(_circuitPath == 2 || sizeMode == 2 ? 7 : 0, 0f, 0f, 0f), i);
            _mPulses = ValeMats.Make("ValePoints", "vale-circuit-pulses", 2704, detail ? ValeBlend.AddGlow : ValeBlend.Add, fog, false, CullMode.Off, _owned);
            _mPulses.SetVector(ValeIds.Color, ThreeCol.Int(colHex));
            _mPulses.SetFloat(ValeIds.Opacity, opacity);
            _mPulses.SetFloat(ValeIds.Shape, detail && Fx.softPoints ? 3f : sizeMode == 2 ? 2f : 0f);
            var r = AddPiece("vale-circuit-pulses", b, MeshTopology.Triangles, 0f, _mPulses, true,
                             new Bounds(ToUnity(0, 2, _W.Cz), new Vector3((float)_W.W + 8f, 12f, (float)_W.D + 8f)));
            if (r == null) return;
            _pulseMesh = r.GetComponent<MeshFilter>().sharedMesh;
            _pulseMesh.MarkDynamic();
            // Four vertices per pulse, matching the quads in the mesh.
            _pulseV = new Vector3[n * 4];
        }

        static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);

        void BuildCircuitEnv()
        {
            var cir = _E.Circuit;
            string s = _seed + ":cir";
            var col = ThreeCol.Hex(string.IsNullOrEmpty(cir.Color) ? "#53e6b8" : cir.Color);
            var terrain = _E.Terrain;
            var paths = new List<List<double[]>>();
            // Explicit paths win: points with fewer than two numbers are skipped, and paths left
            // with fewer than two points are dropped.
            if (cir.Paths != null && cir.Paths.Count > 0)
            {
                foreach (var src in cir.Paths)
                {
                    var path = new List<double[]>();
                    if (src != null)
                        foreach (var p in src)
                            if (p != null && p.Length >= 2) path.Add(new[] { p[0], p[1] });
                    if (path.Count > 1) paths.Add(path);
                }
            }
            else
            {
                double hw = _W.W / 2 - 3, hd = _W.D / 2 - 3, cz = _W.Cz;
                // Generated paths: max(6, round(18 × density)), with a density of 0 counting as 1;
                // density 0.5 gives 9.
                int n = Math.Max(6, (int)ThreeJs.Round(18 * (cir.Density == 0 ? 1 : cir.Density)));
                for (int k = 0; k < n; k++)
                {
                    double x = -hw + ValeMath.H01(s + "x" + I(k)) * hw * 2;
                    double z = cz - hd + ValeMath.H01(s + "z" + I(k)) * hd * 2;
                    // A start outside the footprint is pulled halfway towards the centre; it is
                    // not checked again.
                    if (!ValeMath.InFoot(terrain, _W, x, z, 2))
                    {
                        x *= 0.5;
                        z = cz + (z - cz) * 0.5;
                    }
                    var path = new List<double[]> { new[] { x, z } };
                    double wx = x, wz = z;
                    int legs = 2 + ThreeJs.Or0(ValeMath.H01(s + "n" + I(k)) * 3);
                    for (int u = 0; u < legs; u++)
                    {
                        bool alongX = u % 2 == 0;
                        // Legs alternate x then z, 3 to 12 long with hashed sign. A step that
                        // would leave the footprint is undone and adds no vertex.
                        double len = (3 + ValeMath.H01(s + "l" + I(k) + I(u)) * 9) * (ValeMath.H01(s + "d" + I(k) + I(u)) < 0.5 ? -1 : 1);
                        if (alongX) wx += len; else wz += len;
                        if (ValeMath.InFoot(terrain, _W, wx, wz, 2)) path.Add(new[] { wx, wz });
                        else
                        {
                            wx -= alongX ? len : 0;
                            wz -= alongX ? 0 : len;
                        }
                    }
                    if (path.Count > 1) paths.Add(path);
                }
            }

            var traces = new ValeMeshBuilder("vale-circuit-traces", false, true, 0);
            var nodes = PointsB("vale-circuit-nodes");
            int node = 0;
            foreach (var path in paths)
            {
                for (int i = 0; i < path.Count - 1; i++)
                    Seg(traces, path[i][0], Ty(path[i][0], path[i][1]) + 0.05, path[i][1],
                        path[i + 1][0], Ty(path[i + 1][0], path[i + 1][1]) + 0.05, path[i + 1][1]);
                foreach (var p in path)
                    AddPoint(nodes, ToUnity(p[0], Ty(p[0], p[1]) + 0.05, p[1]), Color.white,
                             0.18f * (!Fx.parity && Fx.softPoints ? 1.7f : 1f), 2, Vector4.zero, node++);
                var cum = new List<double> { 0 };
                double total = 0;
                var xs = new double[path.Count];
                var zs = new double[path.Count];
                for (int i = 0; i < path.Count; i++)
                {
                    xs[i] = path[i][0];
                    zs[i] = path[i][1];
                    if (i > 0)
                    {
                        total += Hypot(xs[i] - xs[i - 1], zs[i] - zs[i - 1]);
                        cum.Add(total);
                    }
                }
                // Sp and Ph stay 0 here; environment pulses take their speed from the circuit
                // settings.
                _paths.Add(new CircuitPath { X = xs, Z = zs, Cum = cum.ToArray(), Total = total });
            }
            bool detail = !Fx.parity;
            _mTraces = ValeMats.Make("ValeLine", "vale-circuit-traces", 2701, detail ? ValeBlend.NormalGlow : ValeBlend.Normal, false, true, CullMode.Off, _owned);
            _mTraces.SetVector(ValeIds.Color, col);
            _mTraces.SetFloat(ValeIds.Opacity, 0.45f);
            AddPiece("vale-circuit-traces", traces, MeshTopology.Lines, 0f, _mTraces);
            _mNodes = ValeMats.Make("ValePoints", "vale-circuit-nodes", 2702, detail ? ValeBlend.AddGlow : ValeBlend.Add, false, false, CullMode.Off, _owned);
            _mNodes.SetVector(ValeIds.Color, col);
            _mNodes.SetFloat(ValeIds.Opacity, 0.8f);
            _mNodes.SetFloat(ValeIds.Shape, detail && Fx.softPoints ? 3f : 2f);
            AddPiece("vale-circuit-nodes", nodes, MeshTopology.Triangles, 1f, _mNodes);
            // Set before BuildPulses, so these pulses get motion mode 7.
            _circuitPath = 2;
            BuildPulses(paths.Count, 0.26f, 2, 0, 0.95f, false);
            if (_mPulses != null) _mPulses.SetVector(ValeIds.Color, col);
        }

        void UpdateCircuit(float time)
        {
            if (_circuitPath == 0) return;
            double t = time;
            if (_pulseMesh != null && _pulseV != null)
            {
                for (int k = 0; k < _paths.Count && k * 4 + 3 < _pulseV.Length; k++)
                {
                    var path = _paths[k];
                    double x, y, z;
                    if (_circuitPath == 1)
                    {
                        // Mode 1 loops over one lap: along = frac(t × Sp + Ph) × Total. Example:
                        // Cum [0, 6, 18] with along 10 stops at segment 1, f = (10 − 6) / 12 ≈
                        // 0.33.
                        double along = (t * path.Sp + path.Ph) % 1d * path.Total;
                        int i = 0;
                        while (i < path.Cum.Length - 2 && path.Cum[i + 1] < along) i++;
                        double seg = path.Cum[i + 1] - path.Cum[i];
                        double f = (along - path.Cum[i]) / (seg != 0 ? seg : 1);
                        x = path.X[i] + (path.X[i + 1] - path.X[i]) * f;
                        z = path.Z[i] + (path.Z[i + 1] - path.Z[i]) * f;
                        y = Ty(x, z) + 0.13;
                    }
                    else
                    {
                        // Mode 2 runs at speed × 4 units per second, each path offset by 3.1 × k,
                        // and walks segments by subtracting their lengths.
                        double speed = _E.Circuit.Speed;
                        double along = (t * speed * 4 + k * 3.1) % Math.Max(0.001, path.Total);
                        x = path.X[0];
                        z = path.Z[0];
                        for (int i = 0; i < path.X.Length - 1; i++)
                        {
                            double seg = Hypot(path.X[i + 1] - path.X[i], path.Z[i + 1] - path.Z[i]);
                            if (along <= seg)
                            {
                                double f = along / (seg != 0 ? seg : 1);
                                x = path.X[i] + (path.X[i + 1] - path.X[i]) * f;
                                z = path.Z[i] + (path.Z[i + 1] - path.Z[i]) * f;
                                break;
                            }
                            along -= seg;
                        }
                        y = Ty(x, z) + 0.08;
                    }
                    // All four vertices of a pulse share the same point.
                    var p = ToUnity(x, y, z);
                    _pulseV[k * 4] = p;
                    _pulseV[k * 4 + 1] = p;
                    _pulseV[k * 4 + 2] = p;
                    _pulseV[k * 4 + 3] = p;
                }
                // Skips index validation and the bounds recalculation, since the bounds were fixed
                // when the pulses were built.
                _pulseMesh.SetVertices(_pulseV, 0, _pulseV.Length, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            }
            // Mode 1 pulses trace, node and grid opacity directly; mode 2 pulses nodes and scales
            // the grid around the opacity set by the field.
            if (_circuitPath == 1)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(time * 1.6f);
                if (_mTraces != null) _mTraces.SetFloat(ValeIds.Opacity, 0.34f + 0.26f * pulse);
                if (_mNodes != null) _mNodes.SetFloat(ValeIds.Opacity, 0.5f + 0.4f * (0.5f + 0.5f * Mathf.Sin(time * 2.4f)));
                if (_mGrid != null) _mGrid.SetFloat(ValeIds.Opacity, 0.1f + 0.1f * pulse);
            }
            else
            {
                if (_mNodes != null) _mNodes.SetFloat(ValeIds.Opacity, 0.5f + 0.35f * (0.5f + 0.5f * Mathf.Sin(time * 2f)));
                if (_mGrid != null) _mGrid.SetFloat(ValeIds.Opacity, _gridBase * (0.8f + 0.4f * (0.5f + 0.5f * Mathf.Sin(time * 1.6f))));
            }
        }

        // ---------------- river -------------------------

        void BuildTextRiver()
        {
            var river = _E.TextRiver;
            List<double[]> path;
            // No path, or a single point, gives a straight default across the width at a quarter
            // of the depth.
            if (river.Path == null || river.Path.Count <= 1)
                path = new List<double[]>
                {
                    new[] { -_W.W / 2 + 4, _W.Cz - _W.D / 4 },
                    new[] { _W.W / 2 - 4, _W.Cz - _W.D / 4 },
                };
            else path = river.Path;
            double width = river.Width != 0 ? river.Width : 1.6;
            var b = new ValeMeshBuilder("vale-river", false, true, 2);
            for (int i = 0; i < path.Count - 1; i++)
            {
                if (path[i] == null || path[i + 1] == null || path[i].Length < 2 || path[i + 1].Length < 2) continue;
                double x0 = path[i][0], z0 = path[i][1], x1 = path[i + 1][0], z1 = path[i + 1][1];
                double len = Hypot(x1 - x0, z1 - z0);
                // Each segment of at least 0.5 units becomes a flat quad 0.12 above its midpoint
                // ground, turned along the segment and subdivided about every 3 units.
                if (len < 0.5) continue;
                double mx = (x0 + x1) / 2, mz = (z0 + z1) / 2;
                var xf = ThreeXform.Make(mx, Ty(mx, mz) + 0.12, mz, -Math.PI / 2, 0, -Math.Atan2(z1 - z0, x1 - x0), 1, 1, 1);
                ValeGeo.PlaneQuad(b, len, width, xf, Color.white, Math.Max(1, ThreeJs.Round(len / 3)), 1, Vector4.zero);
            }
            if (b.Empty) return;
            // Parity uses the plain glyph texture; detail uses the seeded one plus a glowing bed.
            var tex = ValePaint.ToTexture(Fx.parity ? ValePaint.RiverTex(river.Color) : ValePaint.RiverTexDetail(river.Color, _seed), false, true, "vale-river-glyphs");
            _owned.Add(tex);
            _mRiver = ValeMats.Make("ValeTex", "vale-river", 2703, Fx.parity ? ValeBlend.Add : ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _riverGlyphOp = Fx.parity ? 0.55f : 1.1f;
            _mRiver.SetTexture(ValeIds.MainTex, tex);
            _mRiver.SetFloat(ValeIds.Opacity, _riverGlyphOp);
            // A speed of 0 counts as 1, so the default scroll is 0.12 per second before
            // UpdateRiver applies its own 0.96 factor.
            _riverSp = (float)((river.Speed != 0 ? river.Speed : 1) * 0.12);
            AddPiece("vale-river", b, MeshTopology.Triangles, 0f, _mRiver);
            if (!Fx.parity) BuildRiverBed(path, width, string.IsNullOrEmpty(river.Color) ? "#7fe8ff" : river.Color);
        }

        void BuildRiverBed(List<double[]> path, double width, string color)
        {
            var pts = new List<double[]>();
            foreach (var p in path)
            {
                if (p == null || p.Length < 2) continue;
                // Points within 0.5 of the last kept point are dropped, so tangents never come
                // from zero-length steps.
                if (pts.Count > 0 && Hypot(p[0] - pts[pts.Count - 1][0], p[1] - pts[pts.Count - 1][1]) < 0.5) continue;
                pts.Add(new[] { p[0], p[1] });
            }
            if (pts.Count < 2) return;
            // Five vertices across a ribbon 1.7 × the river width. Alpha (1 − |a|)^1.5 gives 1 in
            // the middle, about 0.35 at the quarter marks and 0 at the edges.
            double[] across = { -1, -0.5, 0, 0.5, 1 };
            double half = width * 1.7 / 2;
            var b = new ValeMeshBuilder("vale-river-bed", true, true, 2);
            for (int i = 0; i < pts.Count; i++)
            {
                // Tangents come from the neighbours on either side (one-sided at the ends); the
                // side vector is that tangent turned 90° in the ground plane.
                var prev = pts[Math.Max(0, i - 1)];
                var next = pts[Math.Min(pts.Count - 1, i + 1)];
                double dx = next[0] - prev[0], dz = next[1] - prev[1];
                double len = Math.Sqrt(dx * dx + dz * dz);
                if (len < 1e-9) { dx = 1; dz = 0; len = 1; }
                dx /= len; dz /= len;
                double sx = -dz, sz = dx;
                double y = Ty(pts[i][0], pts[i][1]) + 0.1;
                for (int k = 0; k < across.Length; k++)
                {
                    double a = across[k];
                    double alpha = Math.Pow(1 - Math.Abs(a), 1.5);
                    b.V(ToUnity(pts[i][0] + sx * a * half, y, pts[i][1] + sz * a * half), Vector3.up,
                        new Color(1f, 1f, 1f, (float)alpha), Vector4.zero, Vector4.zero, Vector4.zero);
                }
            }
            int cols = across.Length;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                for (int k = 0; k < cols - 1; k++)
                {
                    int v0 = i * cols + k, v1 = (i + 1) * cols + k;
                    b.TriThree(v0, v1, v0 + 1);
                    b.TriThree(v0 + 1, v1, v1 + 1);
                }
            }
            _mRiverBed = ValeMats.Make("ValeGlow", "vale-river-bed", 2702, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mRiverBed.SetVector(ValeIds.Color, ThreeCol.Hex(color));
            _riverBedOp = 0.38f;
            _mRiverBed.SetFloat(ValeIds.Opacity, _riverBedOp);
            // Hues below 60° (reds to yellows) mark the river as warm, and UpdateRiver then makes
            // it breathe.
            _riverWarm = HueDeg(color) < 60;
            AddPiece("vale-river-bed", b, MeshTopology.Triangles, 0f, _mRiverBed);
        }

        static double HueDeg(string hex)
        {
            // Standard RGB-to-hue in degrees. Greys, with no spread between channels, report 180,
            // so they never count as warm.
            ValeMath.HexToSrgb(hex, out double r, out double g, out double b);
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            double d = max - min;
            if (d < 1e-6) return 180;
            double h = max == r ? 60 * ((g - b) / d % 6)
                     : max == g ? 60 * ((b - r) / d + 2)
                     : 60 * ((r - g) / d + 4);
            return h < 0 ? h + 360 : h;
        }

        void UpdateRiver(float dt)
        {
            if (_mRiver == null) return;
            // The offset wraps into [0, 1).
            _riverOff -= _riverSp * 0.96f * dt;
            _riverOff -= Mathf.Floor(_riverOff);
            _mRiver.SetVector(ValeIds.Scroll, new Vector4(_riverOff, 0f, 0f, 0f));
            // Warm rivers swing ±25% once every 2 seconds, since sin(time × π) has a 2-second
            // period.
            if (_riverWarm && !Fx.parity)
            {
                float k = 1f + 0.25f * Mathf.Sin(_time * Mathf.PI);
                _mRiver.SetFloat(ValeIds.Opacity, _riverGlyphOp * k);
                if (_mRiverBed != null) _mRiverBed.SetFloat(ValeIds.Opacity, _riverBedOp * k);
            }
        }

        // ---------------- solids ------------------------

        public void SolidsNear(Vector3 c, float reach, List<int> near)
        {
            // Broad phase in the ground plane only: a solid is near when its centre lies within
            // reach + R. The list is cleared first and filled with indices into the solids.
            near.Clear();
            for (int i = 0; i < _solids.Count; i++)
            {
                var s = _solids[i];
                float dx = s.X - c.x, dz = s.Z - c.z;
                float r = reach + s.R;
                if (dx * dx + dz * dz < r * r) near.Add(i);
            }
        }

        public bool InSolid(Vector3 p, List<int> near, float pad)
        {
            // Checks the height span, then the ground-plane circle, both widened by pad; the
            // indices must come from SolidsNear on the current solids.
            for (int i = 0; i < near.Count; i++)
            {
                var s = _solids[near[i]];
                if (p.y < s.Y0 - pad || p.y > s.Y1 + pad) continue;
                float dx = p.x - s.X, dz = p.z - s.Z;
                float r = s.R + pad;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        public string SolidNearest(Vector3 p)
        {
            // Distance is measured to the cylinder edge and is negative inside. With no solids the
            // result is "none".
            int best = -1;
            float edge = float.MaxValue;
            for (int i = 0; i < _solids.Count; i++)
            {
                var s = _solids[i];
                float dx = p.x - s.X, dz = p.z - s.Z;
                float d = Mathf.Sqrt(dx * dx + dz * dz) - s.R;
                if (d < edge) { edge = d; best = i; }
            }
            if (best < 0) return "none";
            var b = _solids[best];
            return b.K + " R " + b.R.ToString("0.0") + " y " + b.Y0.ToString("0.0") + ".." + b.Y1.ToString("0.0") + " edge " + edge.ToString("0.00");
        }

        public void SetHomeDiscs(Vector4[] discs, int n)
        {
            // Ids are fetched on the first call. The count sent is min(n, array length); a null
            // array or n ≤ 0 sends count 0 and switches the keyword off.
            if (_idHomeDiscs == int.MinValue)
            {
                _idHomeDiscs = Shader.PropertyToID("_HearthDiscs");
                _idHomeDiscN = Shader.PropertyToID("_HearthDiscN");
                _idHomesMode = Shader.PropertyToID("_HomesMode");
            }
            bool on = discs != null && n > 0;
            if (on)
            {
                Shader.SetGlobalVectorArray(_idHomeDiscs, discs);
                Shader.SetGlobalFloat(_idHomeDiscN, Math.Min(n, discs.Length));
            }
            else Shader.SetGlobalFloat(_idHomeDiscN, 0f);
            // Grass takes mode 1 and lit scenery mode 2; surfaces not built yet are skipped.
            HomesOf(_mGrass, on, 1f);
            HomesOf(_mLit, on, 2f);
        }

        static void HomesOf(Material m, bool on, float mode)
        {
            if (m == null) return;
            m.SetFloat(_idHomesMode, on ? mode : 0f);
            if (on) m.EnableKeyword("_VALE_HOMES");
            else m.DisableKeyword("_VALE_HOMES");
        }

        // ---------------- instances ---------------------

        string ClassOf(string k)
        {
            // A non-empty layout override wins; unknown kinds default to "solid".
            if (_L != null && _L.Phys != null && _L.Phys.ClassOverride != null
                && _L.Phys.ClassOverride.TryGetValue(k, out var c) && !string.IsNullOrEmpty(c)) return c;
            return PhysClass.TryGetValue(k, out var d) ? d : "solid";
        }

        static float Phase(int i)
        {
            // Hash of the index onto [0, 1), used as each piece's sway phase so neighbours do not
            // move in step.
            uint h = (uint)(i * -1640531535);
            h = (h ^ (h >> 15)) * 739982445u;
            return ((h ^ (h >> 12)) & 0xFFFFFF) / 16777216f;
        }

        static void AddPiece(ValeMeshBuilder b, KitMeshData m, ThreeXform xf, Color inst, float topY, Vector3 pivot,
                             float phase, float sway, float bendR)
        {
            // Copies one kit piece into the builder through the transform. A missing or short
            // normal array leaves normals pointing up, and kit vertex colours multiply the
            // instance tint. Triangle indices are offset by the builder's vertex count before the
            // copy.
            int first = b.Count;
            int n = m.VertexCount;
            var pos = m.Pos;
            var nrm = m.Nrm;
            var col = m.Col;
            var piv = new Vector4(pivot.x, pivot.y, pivot.z, phase);
            float inv = topY > 0.0001f ? 1f / topY : 0f;
            for (int i = 0; i < n; i++)
            {
                double nx = 0, ny = 1, nz = 0;
                xf.Point(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2], out double px, out double py, out double pz);
                if (nrm != null && nrm.Length >= n * 3) xf.Normal(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2], out nx, out ny, out nz);
                var c = inst;
                if (col != null && col.Length >= n * 4)
                    c = new Color(col[i * 4] * inst.r, col[i * 4 + 1] * inst.g, col[i * 4 + 2] * inst.b, col[i * 4 + 3] * inst.a);
                // Height weight along the piece, 0 at the base and 1 at topY: with topY 2, a
                // vertex at local y 1 gets 0.5. A topY near zero gives 0 everywhere.
                float h = Mathf.Clamp01(pos[i * 3 + 1] * inv);
                // Pivot and phase ride in the first extra channel and (height weight, sway, bend
                // radius) in the second, for the wind and bend shaders.
                b.V(new Vector3((float)px, (float)py, (float)-pz), new Vector3((float)nx, (float)ny, (float)-nz), c, piv,
                    new Vector4(h, sway, bendR, 0f), Vector4.zero);
            }
            var tri = m.Tri;
            if (tri != null)
                for (int t = 0; t + 2 < tri.Length; t += 3) b.TriThree(first + tri[t], first + tri[t + 1], first + tri[t + 2]);
        }

        void BuildInstances()
        {
            var placed = _L.Placed;
            var kinds = new List<string>();
            var byKind = new Dictionary<string, List<int>>();
            // Placements are grouped by kind in first-seen order, so each kind's kit pieces and
            // sway rules are looked up once.
            for (int i = 0; i < placed.Count; i++)
            {
                string k = placed[i].K ?? "";
                if (HideKinds != null && HideKinds.Contains(k)) continue;
                if (!byKind.TryGetValue(k, out var list))
                {
                    byKind[k] = list = new List<int>();
                    kinds.Add(k);
                }
                list.Add(i);
            }
            var ph = _L.Phys ?? new PhysTune();
            _solids.Clear();
            var lit = new ValeMeshBuilder("vale-lit", true, true, 3);
            // Grass wedges placed as scenery get their own builder, so the grass toggles can
            // switch them apart from other scenery.
            var grass = new ValeMeshBuilder("vale-grasswedge", true, true, 3);
            var glow = new ValeMeshBuilder("vale-glow", true, true, 3);
            // Edit ranges are sized to every placement, hidden kinds included.
            if (EditMode) EditBegin(placed.Count);
            foreach (var kind in kinds)
            {
                var geo = Sc(kind);
                var geoGlow = ScGlow(kind);
                if (geo == null && geoGlow == null) continue;
                float topY = geo != null ? geo.MaxY : geoGlow.MaxY;
                bool soft = geo != null && ClassOf(kind) == "soft";
                if (!SwayOf.TryGetValue(kind, out float sway))
                    sway = ClassOf(kind) == "soft" && !NoBend.Contains(kind) ? 0.08f : 0f;
                if (NoBend.Contains(kind)) sway = 0f;
                foreach (int i in byKind[kind])
                    AddInstance(i, placed[i], kind, geo, geoGlow, topY, soft, sway, ph, kind == "grasswedge" ? grass : lit, glow, true);
            }
            _mLit = ValeMats.Make("ValeLit", "vale-lit", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _mLit.SetFloat(ValeIds.Rim, 1f);
            _mLit.SetFloat(ValeIds.SeeThrough, 1f);
            // In edit mode the meshes are built dynamic so vertex uploads from HidePlaced are
            // cheap.
            var litR = AddPiece("vale-lit", lit, MeshTopology.Triangles, 2f, _mLit, EditMode);
            var grassR = AddPiece("vale-grasswedge", grass, MeshTopology.Triangles, 2f, _mLit, EditMode);
            if (grassR != null) _grassR.Add(grassR);
            _mGlow = ValeMats.Make("ValeGlow", "vale-glow", 2710, ValeBlend.NormalGlow, true, false, CullMode.Off, _owned);
            _mGlow.SetFloat(ValeIds.SeeThrough, 1f);
            var glowR = AddPiece("vale-glow", glow, MeshTopology.Triangles, 2f, _mGlow, EditMode);
            if (glowR != null) _glowR.Add(glowR);
            // Must run after the pieces exist, so their meshes can be captured.
            if (EditMode) EditMeshes(litR, grassR, glowR);
        }

        void AddInstance(int i, Placed e, string kind, KitMeshData geo, KitMeshData geoGlow, float topY, bool soft, float sway,
                         PhysTune ph, ValeMeshBuilder litB, ValeMeshBuilder glowB, bool solids)
        {
            // Rotation takes Tx and Tz as given and converts Ry from degrees; scale is S × W
            // across and S × H up, with W or H of 0 counting as 1.
            double y = e.Y.HasValue ? e.Y.Value : Ty(e.X, e.Z);
            double w = e.W == 0 ? 1 : e.W;
            double h = e.H == 0 ? 1 : e.H;
            var xf = ThreeXform.Make(e.X, y, e.Z, e.Tx, e.Ry * Math.PI / 180, e.Tz, e.S * w, e.S * h, e.S * w);
            var pivot = ToUnity(e.X, y, e.Z);
            float phase = Phase(i);
            float bendR = 0f;
            // Soft, bendable pieces whose scaled top reaches the tune's minimum get a bend radius
            // of RadiusXZ × S × W × SoftFactor.
            if (soft && !NoBend.Contains(kind) && geo.TopY * e.S * h >= ph.SoftMinBendTop)
                bendR = (float)(geo.RadiusXZ * e.S * w * ph.SoftFactor);
            // Solids come only from build calls, never grass or flat kinds, and only for pieces at
            // least 0.45 tall. Solid-class radii shrink to 85%: RadiusXZ 1 at scale 2 gives 1.7.
            if (solids && geo != null && kind != "grasswedge" && !NoBend.Contains(kind) && geo.MaxY * e.S * h >= 0.45)
            {
                float sw = (float)(e.S * w), sh = (float)(e.S * h);
                _solids.Add(new Solid
                {
                    X = pivot.x, Z = pivot.z,
                    R = geo.RadiusXZ * sw * (ClassOf(kind) == "solid" ? 0.85f : 1f),
                    Y0 = (float)y + geo.MinY * sh, Y1 = (float)y + geo.MaxY * sh,
                    K = kind,
                });
            }
            if (geo != null)
            {
                int start = litB.Count;
                ValeMath.TintColor(e.Hue, e.Sat, e.Bright, out double r, out double g, out double b);
                AddPiece(litB, geo, xf, new Color((float)r, (float)g, (float)b, 1f), topY, pivot, phase, sway, bendR);
                // The range is measured from the builder count before and after the copy.
                if (EditMode && solids) EditRange(i, kind == "grasswedge" ? 1 : 0, start, litB.Count - start);
            }
            if (geoGlow != null)
            {
                int start = glowB.Count;
                // A brightness of 0 counts as 1. The glow tint's red channel moves 0.3 per unit of
                // brightness around 0.9.
                double bright = e.Bright == 0 ? 1 : e.Bright;
                AddPiece(glowB, geoGlow, xf, new Color((float)(0.9 + (bright - 1) * 0.3), 0.95f, 1f, 1f), topY, pivot, phase, sway, bendR);
                if (EditMode && solids) EditRange(i, 2, start, glowB.Count - start);
            }
        }

        void BuildGrassEnv()
        {
            var grass = _E.Grass ?? new GrassEnv();
            double coverage = grass.Coverage;
            double dens = _L.Dens;
            var blade = Sc("grasswedge");
            // Nothing is built without density or coverage, or without a blade piece.
            if (dens <= 0.001 && coverage <= 0.001 || blade == null) return;
            string s = _seed;
            var terrain = _E.Terrain;
            double w = _W.W;
            double zFront = _W.Cz + _W.D / 2, zBack = _W.Cz - _W.D / 2;
            var xs = new List<double>();
            var zs = new List<double>();
            // total = 1400 × density, of which the first 620 × density are spread evenly and the
            // rest fall into 30 hashed clumps. Density 1 gives 620 even blades and 780 clumped
            // ones.
            int total = (int)ThreeJs.Round(1400 * dens);
            int uniform = (int)ThreeJs.Round(620 * dens);
            var clumpX = new double[30];
            var clumpZ = new double[30];
            for (int i = 0; i < 30; i++)
            {
                clumpX[i] = (ValeMath.H01(s + "GRCX" + I(i)) - 0.5) * w * 0.95;
                clumpZ[i] = zBack + 2 + ValeMath.H01(s + "GRCZ" + I(i)) * (zFront - (zBack + 2));
            }
            for (int i = 0; i < total; i++)
            {
                double x, z;
                if (i < uniform)
                {
                    x = (ValeMath.H01(s + ":gu" + I(i)) - 0.5) * w * 0.95;
                    z = zFront - ValeMath.H01(s + ":guz" + I(i)) * _W.D;
                }
                else
                {
                    int c = ThreeJs.Or0(ValeMath.H01(s + "GRPC" + I(i)) * 30);
                    double a = ValeMath.H01(s + "GRPA" + I(i)) * 6.28;
                    // The power 0.6 pushes clump blades outward, up to 7 units from the clump
                    // centre.
                    double r = Math.Pow(ValeMath.H01(s + "GRPR" + I(i)), 0.6) * 7;
                    x = clumpX[c] + Math.Cos(a) * r;
                    z = clumpZ[c] + Math.Sin(a) * r;
                }
                // A blade is kept unless it lies in the strip |x| < 1.4 with z > -2.6, and it must
                // sit at least 1 inside the footprint.
                if ((!(Math.Abs(x) < 1.4) || !(z > -2.6)) && ValeMath.InFoot(terrain, _W, x, z, 1))
                {
                    xs.Add(x);
                    zs.Add(z);
                }
            }
            if (coverage > 0.001)
            {
                // Coverage adds a jittered grid with step 2.7 − 2.15 × coverage (coverage 1 gives
                // 0.55, coverage 0.5 gives 1.625), stopping at 42000 blades.
                double step = 2.7 - coverage * 2.15;
                double gx = -_W.W / 2;
                while (gx <= _W.W / 2 && xs.Count < 42000)
                {
                    double gz = zBack;
                    while (gz <= zFront && xs.Count < 42000)
                    {
                        // Keys use coordinates fixed to one decimal, so each grid cell's jitter
                        // stays the same across builds.
                        string key = ThreeJs.Fixed(gx, 1) + ThreeJs.Fixed(gz, 1);
                        double x = gx + (ValeMath.H01(s + ":cx" + key) - 0.5) * step * 1.1;
                        double z = gz + (ValeMath.H01(s + ":cz" + key) - 0.5) * step * 1.1;
                        if ((!(Math.Abs(x) < 1.4) || !(z > -2.6)) && ValeMath.InFoot(terrain, _W, x, z, 0.8))
                        {
                            xs.Add(x);
                            zs.Add(z);
                        }
                        gz += step;
                    }
                    gx += step;
                }
            }
            bool meadows = _L.Meadows != null && _L.Meadows.Count > 0 || _L.Heart != null;
            // Meadows or a heart add their own blade positions, and later they lift and widen
            // blades that fall inside them.
            if (meadows) ValeDesign.MeadowPoints(_L, _W, xs, zs);
            if (xs.Count == 0) return;

            _mGrass = ValeMats.Make("ValeLit", "vale-grass", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _mGrass.SetVector(ValeIds.Color, ThreeCol.Hex(string.IsNullOrEmpty(grass.Color) ? "#ffffff" : grass.Color));
            _mGrass.SetFloat(ValeIds.Rim, 1f);
            _mGrass.SetFloat(ValeIds.SeeThrough, 1f);
            var ph = _L.Phys ?? new PhysTune();
            float sway = SwayOf["grasswedge"];
            bool soft = ClassOf("grasswedge") == "soft";
            ValeMeshBuilder chunk = null;
            int chunkN = 0;
            for (int i = 0; i < xs.Count; i++)
            {
                // A new chunk every 4096 blades; the full chunk becomes one renderer.
                if (chunk == null || i % 4096 == 0)
                {
                    if (chunk != null)
                    {
                        var r = AddPiece("vale-grass-" + chunkN.ToString(), chunk, MeshTopology.Triangles, 2f, _mGrass);
                        if (r != null) _grassR.Add(r);
                        chunkN++;
                    }
                    chunk = new ValeMeshBuilder("vale-grass-" + chunkN.ToString(), true, true, 3);
                    // The first chunk empties _grassR, so only the meadow grass chunks are in the
                    // list that the tier and governor switch.
                    if (i == 0) _grassR.Clear();
                }
                double x = xs[i], z = zs[i];
                // Blade height is (0.85 + up to 2 × variance) × BladeH, and width (0.75 to 1.6) ×
                // BladeW.
                double size = (0.85 + ValeMath.H01(s + ":gh" + I(i)) * 2 * grass.Variance) * grass.BladeH;
                double bw = (0.75 + ValeMath.H01(s + ":gw" + I(i)) * 0.85) * grass.BladeW;
                double y = Ty(x, z);
                double sw = size * bw;
                double sh = size * (0.6 + ValeMath.H01(s + ":ghh" + I(i)) * 1.2);
                if (meadows)
                {
                    double lift = ValeDesign.GrassLift(_L, x, z);
                    sh *= lift;
                    sw *= ValeDesign.GrassWiden(lift);
                }
                var xf = ThreeXform.Make(x, y, z, (ValeMath.H01(s + ":gx" + I(i)) - 0.5) * 0.4, ValeMath.H01(s + ":gr" + I(i)) * 6.28,
                                         (ValeMath.H01(s + ":gl" + I(i)) - 0.5) * 0.3, sw, sh, sw);
                // Brightness v = 1 − (0.15 − 0.34h) × variance: with variance 1, h = 0 gives 0.85
                // and h = 1 gives 1.19. The shift pushes red up and blue down, or the reverse.
                double v = 1 - (1 - (0.85 + ValeMath.H01(s + ":gJV" + I(i)) * 0.34)) * grass.Variance;
                double shift = (ValeMath.H01(s + ":gc" + I(i)) - 0.5) * 0.16 * grass.Variance;
                var col = new Color((float)Math.Max(0, v + shift), (float)v, (float)Math.Max(0, v - shift * 0.6), 1f);
                // Parity turns blade bending off, since bendR becomes 0.
                float bendR = !Fx.parity && soft && blade.TopY * sh >= ph.SoftMinBendTop ? (float)(blade.RadiusXZ * sw * ph.SoftFactor) : 0f;
                AddPiece(chunk, blade, xf, col, blade.MaxY, ToUnity(x, y, z), Phase(i + 7919), sway, bendR);
            }
            if (chunk != null)
            {
                var r = AddPiece("vale-grass-" + chunkN.ToString(), chunk, MeshTopology.Triangles, 2f, _mGrass);
                if (r != null) _grassR.Add(r);
            }
        }

        /// <summary>
        /// Invariant formatting keeps the hash keys the same in every locale, so placements do not
        /// change with culture settings.
        /// </summary>
        static string I(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // ---------------- city --------------------------

        void BuildCityEnv()
        {
            // 28 boxes spread over 95% of the width and up to 8 units beyond the back edge, seated
            // on the ground at the back edge. Windows sit just in front of each box, on the front
            // face.
            string s = _seed;
            double span = _W.W * 0.95;
            double zBack = _W.Cz - _W.D / 2 - 4;
            var towers = new ValeMeshBuilder("vale-city", true, true, 3);
            var windows = new ValeMeshBuilder("vale-windows", false, true, 3);
            for (int i = 0; i < 28; i++)
            {
                double x = (ValeMath.H01(s + ":tw" + I(i)) - 0.5) * span;
                double z = zBack - ValeMath.H01(s + ":twz" + I(i)) * 8;
                double h = 4 + ValeMath.H01(s + ":twh" + I(i)) * 10;
                double w = 1.4 + ValeMath.H01(s + ":tww" + I(i)) * 2.2;
                double y = Ty(x, _W.Cz - _W.D / 2) + h / 2 - 0.3;
                ValeGeo.Box(towers, ThreeXform.Make(x, y, z, 0, ValeMath.H01(s + ":twr" + I(i)) * 0.4, 0, w, h, w), Color.white, Vector4.zero, Vector4.zero);
                int n = 4 + ThreeJs.Or0(ValeMath.H01(s + ":wn" + I(i)) * 10);
                for (int k = 0; k < n; k++)
                    AddPoint(windows, ToUnity(x + (ValeMath.H01(s + ":wx" + I(i) + "_" + I(k)) - 0.5) * w * 0.8,
                                              y - h / 2 + 0.3 + ValeMath.H01(s + ":wy" + I(i) + "_" + I(k)) * h * 0.9,
                                              z + w * 0.51), Color.white, 0.18f, 0, Vector4.zero, 0f);
            }
            FinishCity(towers, windows);
        }

        void BuildCityDefault()
        {
            // Fixed positions: 118 units wide, from z -52 to -60, on flat ground.
            string s = _seed;
            var towers = new ValeMeshBuilder("vale-city", true, true, 3);
            var windows = new ValeMeshBuilder("vale-windows", false, true, 3);
            for (int i = 0; i < 28; i++)
            {
                double x = (ValeMath.H01(s + ":tw" + I(i)) - 0.5) * 118;
                double z = -52 - ValeMath.H01(s + ":twz" + I(i)) * 8;
                double h = 4 + ValeMath.H01(s + ":twh" + I(i)) * 10;
                double w = 1.4 + ValeMath.H01(s + ":tww" + I(i)) * 2.2;
                ValeGeo.Box(towers, ThreeXform.Make(x, h / 2 - 0.3, z, 0, ValeMath.H01(s + ":twr" + I(i)) * 0.4, 0, w, h, w), Color.white, Vector4.zero, Vector4.zero);
                int n = 4 + ThreeJs.Or0(ValeMath.H01(s + ":wn" + I(i)) * 10);
                for (int k = 0; k < n; k++)
                    AddPoint(windows, ToUnity(x + (ValeMath.H01(s + ":wx" + I(i) + "_" + I(k)) - 0.5) * w * 0.8,
                                              0.3 + ValeMath.H01(s + ":wy" + I(i) + "_" + I(k)) * h * 0.9,
                                              z + w * 0.51), Color.white, 0.18f, 0, Vector4.zero, 0f);
            }
            FinishCity(towers, windows);
        }

        void FinishCity(ValeMeshBuilder tw, ValeMeshBuilder win)
        {
            // One tower material and one window material per city; windows brighten at night
            // through ApplyLookToMaterials.
            var mCity = ValeMats.Make("ValeLit", "vale-city", 2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
            mCity.SetVector(ValeIds.Color, ThreeCol.Int(1713206));
            AddPiece("vale-city", tw, MeshTopology.Triangles, 0f, mCity);
            _mWindows = ValeMats.Make("ValePoints", "vale-windows", 2630, Fx.parity ? ValeBlend.Normal : ValeBlend.NormalGlow, true, true, CullMode.Off, _owned);
            _mWindows.SetVector(ValeIds.Color, ThreeCol.Int(8382719));
            _mWindows.SetFloat(ValeIds.Shape, 0f);
            AddPiece("vale-windows", win, MeshTopology.Triangles, 1f, _mWindows);
        }

        void ClearRefs()
        {
            // Resets every cached reference and eased value that Clear leaves behind, so a rebuild
            // starts its fades from the initial values and no update writes to destroyed
            // materials.
            _mDome = _mText = _mAtmosStars = _mRain = _mDomeStars = null;
            for (int i = 0; i < 3; i++) { _mVoid[i] = null; _voidOp[i] = 0f; }
            _nebN = 0;
            for (int i = 0; i < 8; i++) _nebOp[i] = 0f;
            _domeOp = 1f;
            _textOp = 0f;
            _text = null;
            _atmosR.Clear();
            _atmosVisible = true;
            _mLit = _mGlow = _mGrass = _mWindows = _mGround = _mGrid = _mWall = _mWire = _mPillars = null;
            _wallGlass = false;
            _gridBase = 0f;
            _grassR.Clear();
            _glowR.Clear();
            _mGiant = _mGiantGlow = null;
            _mMotes = _mSwarm = _mDrizzle = _mTraces = _mNodes = _mPulses = _mRiver = _mRiverBed = null;
            _drizzleR = null;
            _riverGlyphOp = 0.55f;
            _riverBedOp = 0f;
            _riverWarm = false;
            _circuitPath = 0;
            _pulseMesh = null;
            _pulseV = null;
            _paths.Clear();
            _riverSp = 0f;
            _riverOff = 0f;
            _drift = 0f;
            for (int i = 0; i < 3; i++) _skyTex[i] = null;
        }

        // ---------------- background --------------------

        void BuildDome()
        {
            // A 110-radius sphere with front faces culled, so it is seen from inside; SetTod sets
            // its textures and colours.
            var b = new ValeMeshBuilder("vale-dome", true, true, 1);
            ValeGeo.Sphere(b, 110, 32, 16, ThreeXform.Identity(), Color.white, null);
            _mDome = ValeMats.Make("ValeSky", "vale-dome", 2600, ValeBlend.Normal, false, false, CullMode.Front, _owned);
            _mDome.SetFloat(ValeIds.Opacity, 1f);
            AddPiece("vale-dome", b, MeshTopology.Triangles, 0f, _mDome);
        }

        void BuildVoid()
        {
            string s = _seed;
            double cz = _W.Cz;
            double cy = 12;
            // Layer counts are 820, 240 and 26 stars × density; each base opacity is capped at 1,
            // and the brightest layer blends additively.
            var df = _E != null && _E.Sky != null && _E.Sky.DeepField != null ? _E.Sky.DeepField : new DeepFieldEnv();
            double dens = df.Density, clu = df.Clustering, bright = df.Brightness, size = df.Size;
            StarLayer(0, (int)ThreeJs.Round(820 * dens), "vd", 1.4 * size, false, 80, 340, s, cz, cy, clu);
            _voidBase[0] = (float)Math.Min(1, 0.42 * bright);
            StarLayer(1, (int)ThreeJs.Round(240 * dens), "vs", 2.3 * size, false, 95, 300, s, cz, cy, clu);
            _voidBase[1] = (float)Math.Min(1, 0.6 * bright);
            StarLayer(2, (int)ThreeJs.Round(26 * dens), "vb", 4.4 * size, true, 110, 250, s, cz, cy, clu);
            _voidBase[2] = (float)Math.Min(1, 0.85 * bright);

            double[] hues = { df.NebHueA, df.NebHueB, df.NebHueC };
            double[] dists = { 150, 205, 175 };
            // Up to eight nebulae, cycling through three hues and three distances.
            int count = Math.Min(8, Math.Max(0, (int)ThreeJs.Round(df.NebCount)));
            var nebs = new ValeMeshBuilder("vale-void-nebs", false, true, 3);
            for (int m = 0; m < count; m++)
            {
                double hue = hues[m % 3];
                double dist = dists[m % 3];
                double u = ValeMath.H01(s + "nbu" + I(m)) * 0.8 - 0.1;
                double th = ValeMath.H01(s + "nbt" + I(m)) * 6.28318;
                double span = 70 + ValeMath.H01(s + "nbs" + I(m)) * 70;
                // u places the quad on a sphere slice: ring is the slice radius and the height is
                // squashed to 0.7.
                double ring = Math.Sqrt(Math.Max(0, 1 - Math.Min(1, u * u)));
                double px = Math.Cos(th) * ring * dist;
                double py = cy + u * dist * 0.7;
                double pz = cz + Math.Sin(th) * ring * dist;
                // f points from the quad to the centre (0, cy, cz). r is perpendicular to it in
                // the ground plane and u = f × r, so the quad faces the centre. A vertical f falls
                // back to r along x.
                double fx = 0 - px, fy = cy - py, fz = cz - pz;
                double fl = Math.Sqrt(fx * fx + fy * fy + fz * fz);
                fx /= fl; fy /= fl; fz /= fl;
                double rx = fz, ry = 0, rz = -fx;
                double rl = Math.Sqrt(rx * rx + rz * rz);
                if (rl < 1e-9) { rx = 1; rz = 0; rl = 1; }
                rx /= rl; rz /= rl;
                double ux = fy * rz - fz * ry, uy = fz * rx - fx * rz, uz = fx * ry - fy * rx;
                var c0 = ValeCanvas.Hsla(0, hue, 70, 62, 0.5);
                var c1 = ValeCanvas.Hsla(0.4, hue, 65, 48, 0.22);
                var c2 = ValeCanvas.Hsla(1, hue, 60, 40, 0);
                var inner = new Color((float)c0.R, (float)c0.G, (float)c0.B, (float)c0.A);
                var mid = new Vector4((float)c1.R, (float)c1.G, (float)c1.B, (float)c1.A);
                var outer = new Vector4((float)c2.R, (float)c2.G, (float)c2.B, 0f);
                int first = nebs.Count;
                double half = span / 2;
                for (int k = 0; k < 4; k++)
                {
                    double sx = k == 0 || k == 3 ? -1 : 1;
                    double sy = k < 2 ? -1 : 1;
                    nebs.V(ToUnity(px + (rx * sx + ux * sy) * half, py + (ry * sx + uy * sy) * half, pz + (rz * sx + uz * sy) * half),
                           Vector3.up, inner, new Vector4((float)sx, (float)sy, m, 0f), mid, outer);
                }
                nebs.Quad(first);
                // Base opacity 0.10 to 0.15 × the nebula brightness; speed and phase drive the
                // twinkle in UpdateFraming.
                _nebBase[m] = (float)((0.1 + ValeMath.H01(s + "nbo" + I(m)) * 0.05) * df.NebBright);
                _nebPs[m] = (float)(0.4 + ValeMath.H01(s + "nbp" + I(m)) * 0.3);
                _nebPp[m] = m * 2;
                _nebOp[m] = 0f;
            }
            _nebN = count;
            if (count > 0)
            {
                var mNeb = ValeMats.Plain("ValeNeb", "vale-void-nebs", 2610, _owned);
                AddPiece("vale-void-nebs", nebs, MeshTopology.Triangles, 0f, mNeb);
            }
        }

        void StarLayer(int li, int n, string tag, double size, bool additive, double rMin, double rMax, string seed, double cz, double cy, double clustering)
        {
            // Clustered stars gather around one of ten centres keyed by the seed alone, not the
            // tag, so every layer clusters at the same spots.
            if (n <= 0) return;
            var b = PointsB("vale-void-" + tag);
            for (int i = 0; i < n; i++)
            {
                double u, th;
                if (ValeMath.H01(seed + tag + "k" + I(i)) < clustering)
                {
                    int k = ThreeJs.Or0(ValeMath.H01(seed + tag + "ki" + I(i)) * 10);
                    u = ValeMath.H01(seed + "ku" + I(k)) * 2 - 1 + (ValeMath.H01(seed + tag + "ju" + I(i)) - 0.5) * 0.45;
                    th = ValeMath.H01(seed + "kt" + I(k)) * 6.28318 + (ValeMath.H01(seed + tag + "jt" + I(i)) - 0.5) * 0.7;
                }
                else
                {
                    u = ValeMath.H01(seed + tag + "u" + I(i)) * 2 - 1;
                    th = ValeMath.H01(seed + tag + "t" + I(i)) * 6.28318;
                }
                // Jitter can push u past ±1; clamping keeps the slice radius real.
                if (u < -1) u = -1;
                else if (u > 1) u = 1;
                double r = rMin + ValeMath.H01(seed + tag + "r" + I(i)) * (rMax - rMin);
                double ring = Math.Sqrt(Math.Max(0, 1 - u * u));
                double cv = ValeMath.H01(seed + tag + "cv" + I(i));
                float cr, cg, cb;
                // Hashed colour bins: above 0.9 warm (about 10%), 0.62 to 0.9 blue, the rest near
                // white.
                if (cv > 0.9) { cr = 1f; cg = 0.82f; cb = 0.6f; }
                else if (cv > 0.62) { cr = 0.72f; cg = 0.84f; cb = 1f; }
                else { cr = 0.92f; cg = 0.95f; cb = 1f; }
                float lum = (float)(0.32 + ValeMath.H01(seed + tag + "b" + I(i)) * 0.68);
                AddPoint(b, ToUnity(Math.Cos(th) * ring * r, cy + u * r * 0.8, cz + Math.Sin(th) * ring * r),
                         new Color(cr * lum, cg * lum, cb * lum, 1f), (float)size, 1, Vector4.zero, i);
            }
            var mat = ValeMats.Make("ValePoints", "vale-void-" + tag, 2611 + li, additive ? ValeBlend.Add : ValeBlend.Normal, false, false, CullMode.Off, _owned);
            // Starts invisible; UpdateFraming fades each layer in as the camera pulls out.
            mat.SetFloat(ValeIds.Opacity, 0f);
            _mVoid[li] = mat;
            _voidOp[li] = 0f;
            AddPiece("vale-void-" + tag, b, MeshTopology.Triangles, 2f, mat);
        }

        void BuildFraming()
        {
            // A 30 × 4.55 quad with the seed's banner texture, placed 24 up and invisible until
            // UpdateFraming fades it in.
            var tex = ValePaint.ToTexture(ValePaint.ContainText(_seed), true, false, "vale-containment-banner");
            _owned.Add(tex);
            var b = new ValeMeshBuilder("vale-banner", false, true, 2);
            int first = b.Count;
            b.V(new Vector3(-15f, -2.275f, 0f), Vector3.back, Color.white, new Vector4(0f, 0f, 0f, 0f), Vector4.zero, Vector4.zero);
            b.V(new Vector3(15f, -2.275f, 0f), Vector3.back, Color.white, new Vector4(1f, 0f, 0f, 0f), Vector4.zero, Vector4.zero);
            b.V(new Vector3(15f, 2.275f, 0f), Vector3.back, Color.white, new Vector4(1f, 1f, 0f, 0f), Vector4.zero, Vector4.zero);
            b.V(new Vector3(-15f, 2.275f, 0f), Vector3.back, Color.white, new Vector4(0f, 1f, 0f, 0f), Vector4.zero, Vector4.zero);
            b.Quad(first);
            _mText = ValeMats.Make("ValeTex", "vale-banner", 2800, ValeBlend.Normal, false, false, CullMode.Off, _owned);
            _mText.SetTexture(ValeIds.MainTex, tex);
            _mText.SetFloat(ValeIds.Opacity, 0f);
            var r = AddPiece("vale-banner", b, MeshTopology.Triangles, 0f, _mText);
            if (r != null)
            {
                _text = r.transform;
                _text.localPosition = new Vector3(0f, 24f, 0f);
            }
        }

        float OrbitR(Camera cam)
        {
            // An explicit OrbitRadius of 0 or more wins; with no camera the answer is 24.
            if (OrbitRadius >= 0) return OrbitRadius;
            if (cam == null) return 24f;
            var pos = cam.transform.position;
            var fwd = cam.transform.forward;
            if (fwd.y < -0.001f)
            {
                // Distance along the view ray to the plane y = 2, kept when between 0.5 and 400.
                // Example: a camera at y 22 with forward y -0.5 gives (2 − 22) / -0.5 = 40.
                float t = (2f - pos.y) / fwd.y;
                if (t > 0.5f && t < 400f) return t;
            }
            // Otherwise the distance to 1.5 above the world centre, clamped to 0.5..400.
            return Mathf.Clamp(Vector3.Distance(pos, ToUnity(0, 1.5, _W.Cz)), 0.5f, 400f);
        }

        void UpdateFraming(float dt, Camera cam)
        {
            float t = _time;
            float orbit = OrbitR(cam);
            // out01 runs from 0 close in to 1 far out. The default world uses (orbit − 46) / 40,
            // so an orbit of 66 gives 0.5; custom worlds scale with width.
            float near = _W.Custom ? (float)Math.Max(26, _W.W * 0.74) : 92f;
            float out01 = Mathf.Clamp01((orbit - near * 0.5f) / (_W.Custom ? near * 0.435f : 40f));
            // Exponential ease: each value closes min(1, 3 × dt) of its gap per frame.
            float k = Mathf.Min(1f, dt * 3f);
            _textOp += (out01 * 0.98f - _textOp) * k;
            if (_mText != null) _mText.SetFloat(ValeIds.Opacity, _textOp);
            if (_text != null && cam != null)
            {
                var pos = cam.transform.position;
                var fwd = cam.transform.forward;
                var flat = new Vector2(fwd.x, fwd.z);
                float len = flat.magnitude;
                if (len < 1e-5f) { flat = new Vector2(0f, 1f); len = 1f; }
                flat /= len;
                // The banner sits 40 units ahead along the flattened view direction at height 24
                // and turns to face that direction; looking straight down uses +z.
                _text.position = new Vector3(pos.x + flat.x * 40f, 24f, pos.z + flat.y * 40f);
                _text.rotation = Quaternion.LookRotation(new Vector3(flat.x, 0f, flat.y), Vector3.up);
            }
            // The dome fades 1.3 times faster than the banner appears, reaching 0 once out01
            // passes about 0.77.
            _domeOp += (Mathf.Max(0f, 1f - out01 * 1.3f) - _domeOp) * k;
            if (_domeOp < 0) _domeOp = 0;
            if (_mDome != null) _mDome.SetFloat(ValeIds.Opacity, _domeOp);
            if (_mDomeStars != null) _mDomeStars.SetFloat(ValeIds.Fade, _domeOp);
            for (int i = 0; i < 3; i++)
            {
                if (_mVoid[i] == null) continue;
                float tw = 0.7f + 0.3f * (0.5f + 0.5f * Mathf.Sin(t * _voidPs[i] + _voidPp[i]));
                // Star layers ease towards out01 × base × a twinkle between 0.7 and 1.
                _voidOp[i] += (out01 * _voidBase[i] * tw - _voidOp[i]) * k;
                _mVoid[i].SetFloat(ValeIds.Opacity, _voidOp[i]);
            }
            for (int i = 0; i < _nebN; i++)
            {
                float tw = 0.6f + 0.4f * (0.5f + 0.5f * Mathf.Sin(t * _nebPs[i] + _nebPp[i]));
                _nebOp[i] += (out01 * _nebBase[i] * tw - _nebOp[i]) * k;
            }
            Shader.SetGlobalFloatArray(ValeIds.NebOp, _nebOp);
            // Fog spans the half diagonal of the world around the orbit distance and tightens as
            // the camera pulls out.
            float radius = (float)Math.Sqrt(_W.W * _W.W + _W.D * _W.D) * 0.5f;
            float far = orbit + radius * (2.4f - 1.35f * out01);
            float fogNear = Mathf.Max(0.1f, orbit - radius * (0.3f + 0.35f * out01));
            Shader.SetGlobalVector(ValeIds.FogNF, new Vector4(fogNear, far, 0f, 0f));
            Shader.SetGlobalVector(ValeIds.FogCol, new Vector4(0f, 0f, 0.023529412f, 1f));
            if (_mWall != null)
            {
                float op;
                if (_E != null)
                {
                    var field = _E.Field ?? new FieldEnv();
                    // The environment wall pulses at its field opacity, with the pulse rate rising
                    // with field.Pulse, and moves to a steady low glow when far out; glass walls
                    // are cut to 40%.
                    float pulse = (float)field.Opacity * (0.6f + 0.4f * Mathf.Sin(t * (1f + (float)field.Pulse * 4f)));
                    op = Mathf.Min(1f, pulse * (1f - out01 * 0.55f) + out01 * (0.16f + 0.08f * Mathf.Sin(t * 1.6f)));
                    if (_wallGlass) op *= 0.4f;
                }
                else op = (0.4f + out01 * 0.55f) * (0.7f + 0.3f * Mathf.Sin(t * 1.6f));
                _mWall.SetFloat(ValeIds.Opacity, op);
            }
            // Atmosphere pieces are shown while the dome is more than 22% opaque, and are switched
            // only when that state changes.
            bool atmos = _mDome == null || _domeOp > 0.22f;
            if (atmos != _atmosVisible)
            {
                _atmosVisible = atmos;
                foreach (var r in _atmosR) if (r != null) r.enabled = atmos;
            }
        }

        void BuildDomeStars()
        {
            var b = PointsB("vale-dome-stars");
            string s = _seed;
            int idx = 0;
            var stopBright = new float[3];
            // With an environment, each stop's star settings decide count, per-stop alpha and
            // size. The star count is the largest over the three stops, and stars beyond a stop's
            // count get alpha 0 there.
            if (_E != null)
            {
                var stars = new StarsEnv[3];
                int n = 0;
                for (int i = 0; i < 3; i++)
                {
                    var sky = _stops[i].Sky ?? _E.Sky;
                    stars[i] = sky?.Stars ?? new StarsEnv();
                    n = Math.Max(n, stars[i].Count);
                    stopBright[i] = (float)stars[i].Brightness;
                }
                for (int k = 0; k < n; k++)
                {
                    double x = ValeMath.H01(s + ":sx" + I(k)) * 1024;
                    double y = 70 + ValeMath.H01(s + ":sy" + I(k)) * 250;
                    double a = ValeMath.H01(s + ":sa" + I(k));
                    double r = ValeMath.H01(s + ":sr" + I(k));
                    var alphas = default(Vector3);
                    float best = -1f;
                    double sizeK = 1;
                    for (int i = 0; i < 3; i++)
                    {
                        if (k >= stars[i].Count) continue;
                        float al = (float)((0.3 + a * 0.7) * stars[i].Brightness);
                        alphas[i] = al;
                        if (al > best)
                        {
                            best = al;
                            // Size follows whichever stop shows the star brightest.
                            sizeK = stars[i].Size == 0 ? 1 : stars[i].Size;
                        }
                    }
                    double sz = (0.9 + r * 0.9) * sizeK;
                    DomeStar(b, x, y, new Color(1f, 1f, 1f, 1f), (float)Math.Min(5.2, 3 + sz * 0.9), alphas, idx++);
                }
            }
            else
            {
                // Without an environment: 360 stars with per-stop alpha from each look's star
                // value; about 7% are big at 2.4× size and 1.5× alpha.
                for (int i = 0; i < 3; i++) stopBright[i] = (float)_stops[i].Src.Star;
                for (int k = 0; k < 360; k++)
                {
                    double x = ValeMath.H01(s + ":sx" + I(k)) * 1024;
                    double y = 40 + ValeMath.H01(s + ":sy" + I(k)) * 360;
                    bool big = ValeMath.H01(s + ":sb" + I(k)) > 0.93;
                    double a = ValeMath.H01(s + ":sa" + I(k));
                    double r = (0.8 + ValeMath.H01(s + ":sr" + I(k))) * (big ? 2.4 : 1);
                    var alphas = default(Vector3);
                    for (int i = 0; i < 3; i++)
                        alphas[i] = (float)Math.Min(1, (0.32 + a * 0.68) * _stops[i].Src.Star * (big ? 1.5 : 1));
                    DomeStar(b, x, y, new Color(0.93f, 0.96f, 1f, 1f), (float)Math.Min(5.2, 3 + r * 0.6), alphas, idx++);
                }
            }
            ulong h = ValeMath.Fnv1a(s + ":detail-stars");
            var fill = default(Vector3);
            // Fill per stop is 0.9 × clamp((brightness − 0.15) / 0.25): brightness 0.15 gives 0,
            // 0.4 gives 0.9.
            for (int i = 0; i < 3; i++) fill[i] = 0.9f * Mathf.Clamp01((stopBright[i] - 0.15f) / 0.25f);
            for (int k = 0; k < 700; k++)
            {
                double x = ValePaint.U01(h, k, 0) * 1024;
                // The power 1.35 pulls detail stars towards small y, which DomeStar places near
                // the top of the dome.
                double y = 14 + Math.Pow(ValePaint.U01(h, k, 1), 1.35) * 300;
                double a = ValePaint.U01(h, k, 2);
                bool big = ValePaint.U01(h, k, 3) > 0.97;
                double tint = ValePaint.U01(h, k, 5);
                var col = tint > 0.9 ? new Color(1f, 0.87f, 0.75f, 1f) : tint > 0.6 ? new Color(0.8f, 0.88f, 1f, 1f) : new Color(1f, 1f, 1f, 1f);
                float lum = (float)(0.18 + a * a * 0.82);
                DomeStar(b, x, y, col, big ? 4.8f : (float)(3 + ValePaint.U01(h, k, 4) * 0.9), fill * lum, idx++);
            }
            _mDomeStars = ValeMats.Make("ValePoints", "vale-dome-stars", 2601, ValeBlend.Add, false, false, CullMode.Off, _owned);
            _mDomeStars.SetFloat(ValeIds.Shape, 4f);
            _mDomeStars.SetFloat(ValeIds.Opacity, 1.6f);
            _mDomeStars.SetFloat(ValeIds.Fade, 1f);
            AddPiece("vale-dome-stars", b, MeshTopology.Triangles, 2f, _mDomeStars);
        }

        static void DomeStar(ValeMeshBuilder b, double x, double y, Color col, float cssPx, Vector3 alphas, int idx)
        {
            // x in 0..1024 is the longitude around, y in 0..512 the angle down from the top;
            // radius 105 keeps the stars inside the 110 dome. Example: y 256 lands at horizon
            // height.
            double lon = x / 1024 * Math.PI * 2;
            double lat = y / 512 * Math.PI;
            var p = ToUnity(-Math.Cos(lon) * Math.Sin(lat) * 105, Math.Cos(lat) * 105, Math.Sin(lon) * Math.Sin(lat) * 105);
            // Motion mode 8 carries the three per-stop alphas, which the StopW weights from SetTod
            // blend.
            AddPoint(b, p, col, cssPx, 1, new Vector4(8f, alphas.x, alphas.y, alphas.z), idx);
        }

        void BuildAtmosEnv()
        {
            string s = _seed + ":atm";
            var atmos = _E.Sky.Atmos;
            double dens = _L.Dens;
            // Star count is 520 × the atmosphere's star amount × max(0.3, density); polar angles
            // 0.08 to 1.36 rad keep them in the upper sky.
            int nStars = (int)ThreeJs.Round(520 * atmos.Stars * Math.Max(0.3, dens));
            bool detail = !Fx.parity;
            if (nStars > 0)
            {
                var stars = PointsB("vale-atmos-stars");
                for (int i = 0; i < nStars; i++)
                {
                    double az = ValeMath.H01(s + "sa" + I(i)) * 6.2832;
                    double pol = 0.08 + ValeMath.H01(s + "sb" + I(i)) * 1.28;
                    double c = ValeMath.H01(s + "sc" + I(i));
                    var col = ThreeCol.Hsl(0.55 + 0.12 * c, 0.35, 0.7 + 0.3 * c);
                    // Twinkle motion (mode 6) only with detail and twinkle on.
                    var motion = detail && Fx.twinkle ? new Vector4(6f, (float)c, (float)ValeMath.H01(s + "sd" + I(i)), 0f) : Vector4.zero;
                    AddPoint(stars, ToUnity(Math.Sin(pol) * Math.Cos(az) * 100, Math.Cos(pol) * 100, Math.Sin(pol) * Math.Sin(az) * 100),
                             Lc(col), detail ? 1.2f : 0.6f, 0, motion, i);
                }
                _mAtmosStars = ValeMats.Make("ValePoints", "vale-atmos-stars", 2620, ValeBlend.Add, false, false, CullMode.Off, _owned);
                if (detail)
                {
                    _mAtmosStars.SetFloat(ValeIds.Shape, 4f);
                    _mAtmosStars.SetFloat(ValeIds.MaxCss, 4.5f);
                }
                var r = AddPiece("vale-atmos-stars", stars, MeshTopology.Triangles, 2f, _mAtmosStars);
                if (r != null) _atmosR.Add(r);
            }

            int nPlanets = ThreeJs.Or0(atmos.Planets);
            var planets = new ValeMeshBuilder("vale-atmos-planets", true, true, 1);
            var rings = new ValeMeshBuilder("vale-atmos-rings", true, true, 2);
            // Planets sit on a 90-unit shell, about half of them ringed.
            for (int i = 0; i < nPlanets; i++)
            {
                double radius = 2.5 + ValeMath.H01(s + "pr" + I(i)) * 5;
                double hue = ValeMath.H01(s + "ph" + I(i));
                double az = ValeMath.H01(s + "pa" + I(i)) * 6.2832;
                double pol = 0.25 + ValeMath.H01(s + "pb" + I(i)) * 0.75;
                double x = Math.Sin(pol) * Math.Cos(az) * 90;
                double y = Math.Cos(pol) * 90;
                double z = Math.Sin(pol) * Math.Sin(az) * 90;
                var body = ThreeCol.Hsl(hue, 0.5, 0.5);
                var shade = ThreeCol.Scale(ThreeCol.Hsl(hue, 0.6, 0.28), 0.7);
                ValeGeo.Sphere(planets, radius, 22, 16, ThreeXform.Make(x, y, z, 0, 0, 0, 1, 1, 1), Lc(body), new Vector4(shade.x, shade.y, shade.z, 0f));
                if (ValeMath.H01(s + "prr" + I(i)) > 0.5)
                    ValeGeo.Ring(rings, radius * 1.4, radius * 2.1, 40,
                                 ThreeXform.Make(x, y, z, 1.1, ValeMath.H01(s + "prx" + I(i)) * 3, 0.3, 1, 1, 1), Lc(ThreeCol.Hsl(hue, 0.6, 0.65)));
            }
            if (!planets.Empty)
            {
                var mPlanet = ValeMats.Plain("ValePlanet", "vale-atmos-planets", 2000, _owned);
                var r = AddPiece("vale-atmos-planets", planets, MeshTopology.Triangles, 0f, mPlanet);
                if (r != null) _atmosR.Add(r);
            }
            if (!rings.Empty)
            {
                var mRing = ValeMats.Make("ValeGlow", "vale-atmos-rings", 2622, ValeBlend.Normal, false, false, CullMode.Off, _owned);
                mRing.SetFloat(ValeIds.Opacity, 0.4f);
                var r = AddPiece("vale-atmos-rings", rings, MeshTopology.Triangles, 0f, mRing);
                if (r != null) _atmosR.Add(r);
            }

            double rain = atmos.CodeRain;
            if (rain > 0.01)
            {
                int n = (int)ThreeJs.Round(30 * rain);
                var b = new ValeMeshBuilder("vale-atmos-rain", false, true, 2);
                for (int i = 0; i < n; i++)
                {
                    double where = ValeMath.H01(s + "cw" + I(i));
                    double x, z;
                    // Rain columns: 60% behind the back edge, 20% on the left wall and 20% on the
                    // right wall, the side ones turned 90°.
                    if (where < 0.6)
                    {
                        x = (ValeMath.H01(s + "cx" + I(i)) - 0.5) * _W.W * 1.05;
                        z = _W.Cz - _W.D / 2 - 1 - ValeMath.H01(s + "cd" + I(i)) * 6;
                    }
                    else
                    {
                        x = (where < 0.8 ? -1 : 1) * (_W.W / 2 + 1);
                        z = _W.Cz + (ValeMath.H01(s + "cz" + I(i)) - 0.5) * _W.D;
                    }
                    double h = 8 + ValeMath.H01(s + "ch" + I(i)) * 12;
                    double off = ValeMath.H01(s + "co" + I(i));
                    double speed = 0.15 + ValeMath.H01(s + "cs" + I(i)) * 0.5;
                    var xf = ThreeXform.Make(x, h / 2 + 0.5, z, 0, where >= 0.6 ? Math.PI / 2 : 0, 0, 1, 1, 1);
                    // Texture scroll offset and speed ride in the quad's extra channel.
                    ValeGeo.PlaneQuad(b, 2 + ValeMath.H01(s + "cwd" + I(i)) * 1.5, h, xf, Color.white, 1, Math.Max(1, ThreeJs.Round(h / 4)),
                                      new Vector4(0f, (float)off, 0f, (float)(-speed * 0.96)));
                }
                var tex = ValePaint.ToTexture(ValePaint.CodeRainTex(), false, true, "vale-code-rain");
                _owned.Add(tex);
                _mRain = ValeMats.Make("ValeTex", "vale-atmos-rain", 2624, detail ? ValeBlend.AddGlow : ValeBlend.Add, false, false, CullMode.Off, _owned);
                _mRain.SetTexture(ValeIds.MainTex, tex);
                var r = AddPiece("vale-atmos-rain", b, MeshTopology.Triangles, 0f, _mRain);
                if (r != null) _atmosR.Add(r);
            }
        }

        void UpdateAtmos(float time)
        {
            // Skipped while the atmosphere pieces are hidden by the dome fade.
            if (_mAtmosStars == null || !_atmosVisible) return;
            _mAtmosStars.SetFloat(ValeIds.Opacity, (0.45f + Mathf.Min(1.4f, _lglow) * 0.5f) * (0.82f + 0.18f * Mathf.Sin(time * 1.5f)));
        }

        // ---------------- cycle -------------------------

        Stop Resolve(Look k) => new Stop
        {
            Src = k, Sky = k.Sky,
            Key = ThreeCol.Hex(k.Key), Amb = ThreeCol.Hex(k.Amb), Rim = ThreeCol.Hex(k.Rim),
            KeyI = (float)k.KeyI, AmbI = (float)k.AmbI, RimI = (float)k.RimI,
            Glow = (float)k.Glow, Grid = (float)k.Grid, Win = (float)k.Win,
            Ground = ThreeCol.Hex(k.Ground), Flora = ThreeCol.Int(k.Flora),
            DomeBright = (float)k.DomeBright, DomeC = ThreeCol.Int(k.DomeC),
            Top = ThreeCol.Hex(k.SkyTop), Mid = ThreeCol.Hex(k.SkyMid), Horiz = ThreeCol.Hex(k.Horiz),
        };

        void PrepareLooks()
        {
            for (int i = 0; i < 3; i++)
            {
                // Each stop resolves its look from the layout by name.
                _stops[i] = Resolve(ValeMath.Td(_L, StopNames[i]));
                _skyTex[i] = null;
            }
            // Continuous days load all three sky textures up front; stepped days load each one in
            // SetTod when it is first needed.
            if (Fx.continuousDay)
                for (int i = 0; i < 3; i++) SkyTex(i);
        }

        Texture2D SkyTex(int i)
        {
            // Reuses another stop's texture when the sky matches: with an environment, the same
            // sky object; without one, the same top colour, nebula and star values.
            if (_skyTex[i] != null) return _skyTex[i];
            for (int c = 0; c < 3; c++)
            {
                if (c == i || _skyTex[c] == null) continue;
                bool same = _E != null
                    ? ReferenceEquals(_stops[c].Sky, _stops[i].Sky)
                    : _stops[c].Src.SkyTop == _stops[i].Src.SkyTop && _stops[c].Src.Neb == _stops[i].Src.Neb && _stops[c].Src.Star == _stops[i].Src.Star;
                if (same) return _skyTex[i] = _skyTex[c];
            }
            bool parity = Fx.parity;
            var tex = ValePaint.ToTexture(_E != null ? ValePaint.SkyTextureEnv(_seed, _stops[i].Sky ?? _E.Sky ?? new SkyEnv(), parity)
                                                     : ValePaint.SkyTexture(_seed, _stops[i].Src, parity),
                                          true, false, "vale-sky-" + StopNames[i]);
            _owned.Add(tex);
            return _skyTex[i] = tex;
        }

        public void SetTod(double todT)
        {
            _todT = Clamp01(todT);
            // Before the first Build, only the clamped time is stored.
            if (!_built && _stops[0] == null) return;
            int a, b;
            float f;
            if (!Fx.continuousDay)
            {
                // Stepped mode shows one stop from the time-of-day name. Continuous mode blends
                // night to golden over 0..0.5 and golden to day over 0.5..1; 0.75 gives golden to
                // day at f = 0.5.
                string tod = ValeMath.TodOf(_todT);
                a = b = tod == "night" ? 0 : tod == "golden" ? 1 : 2;
                f = 0f;
            }
            else if (_todT <= 0.5)
            {
                a = 0; b = 1;
                f = (float)(_todT / 0.5);
            }
            else
            {
                a = 1; b = 2;
                f = (float)((_todT - 0.5) / 0.5);
            }
            // Near either end the blend snaps to a single stop, so the dome and star weights see a
            // == b.
            if (f <= 0.0005f) b = a;
            if (f >= 0.9995f) { a = b; f = 0f; }
            var sa = _stops[a];
            var sb = _stops[b];
            _lk = L4(sa.Key, sb.Key, f);
            _la = L4(sa.Amb, sb.Amb, f);
            _lr = L4(sa.Rim, sb.Rim, f);
            _lkI = Lf(sa.KeyI, sb.KeyI, f);
            _laI = Lf(sa.AmbI, sb.AmbI, f);
            _lrI = Lf(sa.RimI, sb.RimI, f);
            _lglow = Lf(sa.Glow, sb.Glow, f);
            _lgrid = Lf(sa.Grid, sb.Grid, f);
            _lwin = Lf(sa.Win, sb.Win, f);
            _lground = L4(sa.Ground, sb.Ground, f);
            _lflora = L4(sa.Flora, sb.Flora, f);
            _ltop = L4(sa.Top, sb.Top, f);
            _lmid = L4(sa.Mid, sb.Mid, f);
            _lhoriz = L4(sa.Horiz, sb.Horiz, f);
            // Nightness follows the blended glow: 0.35 or less gives 0 and 1 gives 1, so a glow of
            // 0.675 gives 0.5.
            _night = Mathf.Clamp01((_lglow - 0.35f) / 0.65f);
            _lookPublic = BlendLook(sa.Src, sb.Src, f);
            // Colours are premultiplied by their intensity with alpha forced to 1. Rim light is
            // zero without an environment or when its intensity is negligible.
            _keyCol = _lk * _lkI; _keyCol.w = 1f;
            _ambCol = _la * _laI; _ambCol.w = 1f;
            _rimCol = _E != null && _lrI > 0.001f ? _lr * _lrI : Vector4.zero; _rimCol.w = 1f;
            ApplyLights();
            if (_mDome != null)
            {
                // With an environment the dome tints by a grey brightness; otherwise by each
                // stop's dome colour.
                var ca = _E != null ? new Vector4(sa.DomeBright, sa.DomeBright, sa.DomeBright, 1f) : sa.DomeC;
                var cb = _E != null ? new Vector4(sb.DomeBright, sb.DomeBright, sb.DomeBright, 1f) : sb.DomeC;
                _mDome.SetTexture(ValeIds.MainTex, SkyTex(a));
                _mDome.SetTexture(ValeIds.SkyB, SkyTex(b));
                _mDome.SetVector(ValeIds.Color, ca);
                _mDome.SetVector(ValeIds.ColorB, cb);
                _mDome.SetFloat(ValeIds.Mix, a == b ? 0f : f);
            }
            if (_mDomeStars != null)
            {
                var w = new Vector4(0f, 0f, 0f, 0f);
                // Stop weights: f 0.3 between stops 0 and 1 gives (0.7, 0.3, 0, 0); a single stop
                // gets weight 1.
                w[a] += 1f - (a == b ? 0f : f);
                if (a != b) w[b] += f;
                _mDomeStars.SetVector(ValeIds.StopW, w);
                float ba = _E != null ? sa.DomeBright : Lum(sa.DomeC);
                float bb = _E != null ? sb.DomeBright : Lum(sb.DomeC);
                // Dome star brightness never drops below 0.75.
                float lum = Mathf.Max(0.75f, Lf(ba, bb, a == b ? 0f : f));
                _mDomeStars.SetVector(ValeIds.Color, new Vector4(lum, lum, lum, 1f));
            }
            ApplyLookToMaterials();
            // Detail globals are written only after the build; before that, Build's ApplyGlobals
            // writes them.
            if (_built) ApplyDetailLook();
        }

        /// <summary>
        /// Luminance with the Rec. 709 weights.
        /// </summary>
        static float Lum(Vector4 c) => 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;

        void ApplyLookToMaterials()
        {
            float glow = _lglow;
            // Glow opacity runs from 0.45 with no glow to 1.0 at glow 1.
            if (_mGlow != null) _mGlow.SetFloat(ValeIds.Opacity, 0.45f + glow * 0.55f);
            if (_mLit != null) _mLit.SetVector(ValeIds.Color, _lflora);
            if (_mGiant != null) _mGiant.SetVector(ValeIds.Color, _lflora);
            if (_mGiantGlow != null) _mGiantGlow.SetFloat(ValeIds.Opacity, 0.45f + glow * 0.55f);
            // The ground follows the look only without an environment; environment grounds keep
            // their terrain colour.
            if (_mGround != null && _E == null) _mGround.SetVector(ValeIds.Color, _lground);
            if (_mMotes != null) _mMotes.SetFloat(ValeIds.Opacity, 0.25f + glow * 0.3f);
            if (_mWindows != null)
                _mWindows.SetFloat(ValeIds.Opacity, _E != null ? 0.35f + Mathf.Min(1f, glow) * 0.55f : 0.35f + _lwin * 0.65f);
            if (_mRain != null) _mRain.SetFloat(ValeIds.Opacity, 0.45f + Mathf.Min(1.4f, glow) * 0.35f);
            // The grid follows the look only when no circuit is pulsing it.
            if (_mGrid != null && _E == null && _circuitPath == 0) _mGrid.SetFloat(ValeIds.Opacity, 0.12f + _lgrid * 0.16f);
        }

        void ApplyDetailLook()
        {
            bool detail = !Fx.parity;
            float night = _night;
            var haze = ThreeCol.Display(ThreeCol.Scale(ThreeCol.Lerp(_lhoriz, _lmid, 0.35f), 0.45));
            // Haze appears only with detail and grows with nightness; the rim tint falls back to
            // the key colour when the rim is near black.
            haze.w = detail ? Fx.haze * night : 0f;
            Shader.SetGlobalVector(ValeIds.Haze, haze);
            Shader.SetGlobalVector(ValeIds.SheenCol, ThreeCol.Scale(ThreeCol.Lerp(_lhoriz, _ltop, 0.25f), 0.35 + 0.65 * night));
            var rim = _lr.x + _lr.y + _lr.z > 0.02f ? _lr : _lk;
            Shader.SetGlobalVector(ValeIds.RimTint, ThreeCol.Scale(rim, night));
            Shader.SetGlobalVector(ValeIds.Surf, new Vector4(detail ? Fx.facet : 0f, detail ? Fx.sheen : 0f, detail ? Fx.rim : 0f, night));
        }

        static Vector4 L4(Vector4 a, Vector4 b, float f) => a + (b - a) * f;
        static float Lf(float a, float b, float f) => a + (b - a) * f;

        static Look BlendLook(Look a, Look b, float f)
        {
            // f of 0 or less, or the same look twice, returns the first look itself. Otherwise
            // colours blend through LerpHex, discrete fields switch at f = 0.5, and Fog always
            // comes from the first look.
            if (f <= 0f || ReferenceEquals(a, b)) return a;
            return new Look
            {
                SkyTop = LerpHex(a.SkyTop, b.SkyTop, f),
                SkyMid = LerpHex(a.SkyMid, b.SkyMid, f),
                Horiz = LerpHex(a.Horiz, b.Horiz, f),
                Sky = f < 0.5f ? a.Sky : b.Sky,
                DomeBright = a.DomeBright + (b.DomeBright - a.DomeBright) * f,
                DomeC = f < 0.5f ? a.DomeC : b.DomeC,
                Neb = a.Neb + (b.Neb - a.Neb) * f,
                Star = a.Star + (b.Star - a.Star) * f,
                Fog = a.Fog,
                FogN = a.FogN + (b.FogN - a.FogN) * f,
                FogF = a.FogF + (b.FogF - a.FogF) * f,
                Key = LerpHex(a.Key, b.Key, f),
                KeyI = a.KeyI + (b.KeyI - a.KeyI) * f,
                Amb = LerpHex(a.Amb, b.Amb, f),
                AmbI = a.AmbI + (b.AmbI - a.AmbI) * f,
                Rim = LerpHex(a.Rim, b.Rim, f),
                RimI = a.RimI + (b.RimI - a.RimI) * f,
                Glow = a.Glow + (b.Glow - a.Glow) * f,
                Grid = a.Grid + (b.Grid - a.Grid) * f,
                Ground = LerpHex(a.Ground, b.Ground, f),
                Flora = f < 0.5f ? a.Flora : b.Flora,
                Win = a.Win + (b.Win - a.Win) * f,
            };
        }

        static string LerpHex(string a, string b, float f)
        {
            // Blends the parsed colours, converts the result back with LinearToSrgb, clamps it to
            // 0..1 and writes it as lowercase hex bytes.
            var c = ThreeCol.Lerp(ThreeCol.Hex(a), ThreeCol.Hex(b), f);
            int r = (int)Math.Round(Math.Min(1, Math.Max(0, ValeMath.LinearToSrgb(c.x))) * 255);
            int g = (int)Math.Round(Math.Min(1, Math.Max(0, ValeMath.LinearToSrgb(c.y))) * 255);
            int bl = (int)Math.Round(Math.Min(1, Math.Max(0, ValeMath.LinearToSrgb(c.z))) * 255);
            return "#" + r.ToString("x2") + g.ToString("x2") + bl.ToString("x2");
        }

        // ---------------- residents ---------------------

        /// <summary>The positions every buddy is drawn at, padded to eight slots. <c>w</c> is that buddy's radius.</summary>
        public void SetResidents(Vector4[] posRadius, int count)
        {
            // At most eight residents. A radius of 0 or less falls back to the tune's BuddyR, or 1
            // without a tune.
            int n = posRadius == null ? 0 : Math.Min(Math.Min(count, posRadius.Length), 8);
            float fallback = _L?.Phys != null ? (float)_L.Phys.BuddyR : 1f;
            for (int i = 0; i < 8; i++)
            {
                if (i < n)
                {
                    var p = posRadius[i];
                    if (p.w <= 0) p.w = fallback;
                    // A newly filled slot, or one with no trail, snaps its trail to the position
                    // so it does not sweep in from the sentinel.
                    if (i >= _resCount || _trail[i].w <= 0) _trail[i] = new Vector4(p.x, p.y, p.z, 1);
                    _res[i] = p;
                }
                else { _res[i] = new Vector4(0, -999, 0, 0); _trail[i] = new Vector4(0, -999, 0, 0); }
            }
            _resCount = n;
        }

        void StepTrails(float dt)
        {
            // Each trail closes min(1, dt × BendOut) of its gap (BendOut defaults to 4). dt 0.05
            // gives 0.2, so the trail moves 20% of the way per frame.
            float k = Mathf.Min(1f, dt * (float)(_L?.Phys?.BendOut ?? 4d));
            for (int i = 0; i < _resCount; i++)
            {
                var t = _trail[i]; var p = _res[i];
                t.x += (p.x - t.x) * k; t.y += (p.y - t.y) * k; t.z += (p.z - t.z) * k; t.w = 1;
                _trail[i] = t;
            }
        }

        // the same lights, written to the buddies' own globals
        public void ApplyBuddyLights()
        {
            // The same directions and colours as ApplyLights, under the buddies' own global names.
            // Ambient dims half as much: SimDim 0.4 gives key and rim × 0.4 and ambient × 0.7.
            Shader.SetGlobalVector(ValeIds.BL_KeyDir, KeyDirU);
            Shader.SetGlobalVector(ValeIds.BL_RimDir, RimDirU);
            Shader.SetGlobalVector(ValeIds.BL_KeyCol, SimDim != 1 ? Dimmed(_keyCol, SimDim) : _keyCol);
            Shader.SetGlobalVector(ValeIds.BL_RimCol, SimDim != 1 ? Dimmed(_rimCol, SimDim) : _rimCol);
            Shader.SetGlobalVector(ValeIds.BL_Amb, SimDim != 1 ? Dimmed(_ambCol, 0.5f + 0.5f * SimDim) : _ambCol);
            Shader.SetGlobalFloat(ValeIds.BL_Raw, 1);
        }
        /// <summary>
        /// Records the dim level it applied, so UpdateWeather calls this again only after SimDim
        /// changes.
        /// </summary>
        void ApplyLights()
        {
            Shader.SetGlobalVector(ValeIds.KeyDir, KeyDirU);
            Shader.SetGlobalVector(ValeIds.RimDir, RimDirU);
            Shader.SetGlobalVector(ValeIds.KeyCol, SimDim != 1 ? Dimmed(_keyCol, SimDim) : _keyCol);
            Shader.SetGlobalVector(ValeIds.RimCol, SimDim != 1 ? Dimmed(_rimCol, SimDim) : _rimCol);
            Shader.SetGlobalVector(ValeIds.Amb, SimDim != 1 ? Dimmed(_ambCol, 0.5f + 0.5f * SimDim) : _ambCol);
            _dimApplied = SimDim;
        }

        static Vector4 Dimmed(Vector4 c, float k) => new Vector4(c.x * k, c.y * k, c.z * k, c.w);

        /// <summary>Step the detail floor down when the frame rate can't hold it. Only under
        /// the auto tier. fps 0 = no read yet.</summary>
        public void GovernorStep(float fps)
        {
            // Only the auto tier steps. Readings under 26 fps add one and other readings remove
            // one, and a step needs more than 30 net slow readings.
            if (_tier != "auto") return;
            if (fps > 0 && fps < 26) _lowFrames++; else _lowFrames = Math.Max(0, _lowFrames - 1);
            if (_lowFrames <= 30) return;
            // Sheds grass first, then glow, then resolution, one level per step, resetting the
            // count each time. A level with nothing to shed is skipped only when the next
            // condition holds.
            if (_gov == "full" && _grassR.Count > 0)
            {
                foreach (var r in _grassR) if (r != null) r.enabled = false;
                _gov = "no-grass"; _lowFrames = 0; return;
            }
            if (_gov == "no-grass" && _glowR.Count > 0)
            {
                foreach (var r in _glowR) if (r != null) r.enabled = false;
                _gov = "no-glow"; _lowFrames = 0; _wildsShed = true; return;
            }
            if (_gov == "no-glow" && _resScale > 0.99f)
            {
                _resScale = 16f / 21f; _gov = "dpr2"; _lowFrames = 0;
            }
        }

        /// <summary>Per-frame update: framing, circuit, atmosphere, river, weather, the reveal and the giants' cut.</summary>
        public void Tick(float dt, float time, Camera cam)
        {
            // Order matters: trails move before ApplyGlobals sends them, SeeTick sets the reveal
            // strength before ApplyGlobals reads it, and the weather look reads colours already
            // blended by SetTod.
            if (!_built) return;
            _time = time;
            Shader.SetGlobalFloat(ValeIds.Time, time);
            StepTrails(dt);
            UpdateFraming(dt, cam);
            UpdateCircuit(time);
            UpdateAtmos(time);
            UpdateRiver(dt);
            UpdateWeather(dt);
            SeeTick(dt, cam);
            ApplyGlobals(dt);
            ApplyWeatherLook();
            GiantsTick(cam);
        }

        void ApplyGlobals(float dt)
        {
            bool detail = !Fx.parity;
            Shader.SetGlobalVectorArray(ValeIds.Buddies, _res);
            Shader.SetGlobalVectorArray(ValeIds.Trail, _trail);
            Shader.SetGlobalFloat(ValeIds.BuddyCount, _resCount);
            var ph = _L != null && _L.Phys != null ? _L.Phys : new PhysTune();
            // Bend settings: whether bending is on, the maximum bend, buddy height, and whether
            // trails drive bending.
            Shader.SetGlobalVector(ValeIds.BendK, new Vector4(Fx.bends ? 1f : 0f, (float)ph.BendMax, (float)ph.BuddyH, Fx.bendTrail ? 1f : 0f));
            float wind = (float)((_E != null && _E.Weather != null ? _E.Weather.Wind : 0d) + SimWind);
            // The default wind direction leans with the wind strength; a non-zero SimWindDir
            // replaces it. Strength is Fx.wind × (1 + 0.8 |wind|), and 0 under parity.
            var dir = new Vector2(0.8f + wind, 0.35f);
            dir.Normalize();
            if (SimWindDir.sqrMagnitude > 1e-6f) dir = SimWindDir.normalized;
            Shader.SetGlobalVector(ValeIds.Wind, new Vector4(dir.x, dir.y, detail ? Fx.wind * (1f + Mathf.Abs(wind) * 0.8f) : 0f, 0f));
            Shader.SetGlobalVector(ValeIds.GlowK, new Vector4(detail ? Fx.glowBoost : 1f, detail ? Fx.glowBreath : 0f, 0f, 0f));
            Shader.SetGlobalFloat(ValeIds.FaceSign, FaceSign);
            // The see-through keyword needs detail, the option, at least one resident and a
            // positive reveal strength; it is flipped only when that changes.
            bool see = detail && Fx.seeThrough && _resCount > 0 && _seeS > 0f;
            Shader.SetGlobalVector(ValeIds.SeeK, new Vector4(Fx.seeRadius, Fx.seeHeight, see ? 1f : 0f, Fx.seeBody));
            // The followed slot goes out only while the reveal is on; -1 otherwise.
            Shader.SetGlobalVector(ValeIds.SeeT, new Vector4(SeeReveal ? _seeWho : -1f, _seeS, 0f, 0f));
            if (see != _seeOn)
            {
                _seeOn = see;
                SeeVariant(_mLit, see);
                SeeVariant(_mGrass, see);
                SeeVariant(_mGiant, see);
            }
            ApplyDetailLook();
        }

        static void SeeVariant(Material m, bool on)
        {
            if (m == null) return;
            if (on) m.EnableKeyword(SeeKeyword);
            else m.DisableKeyword(SeeKeyword);
        }

        /// <summary>
        /// Countdown to the next occlusion check.
        /// </summary>
        float _seeChk;
        bool _seeHid;
        /// <summary>
        /// Seconds since the reveal started (1e9 means idle), seconds the view has stayed clear,
        /// and the current reveal strength.
        /// </summary>
        float _seeAge = 1e9f, _seeClear = 1e9f, _seeS = 1;

        bool _seeOn;                    // shader keyword state, so we only flip on change
        static readonly Vector3 KeyDirU = new Vector3(-6f, 12f, -6f).normalized;
        static readonly Vector3 RimDirU = new Vector3(8f, 6f, 10f).normalized;
        Vector4 _keyCol, _rimCol, _ambCol;
        const string SeeKeyword = "_VALE_SEE";

        /// <summary>the shader's face sign</summary>
        public static float FaceSign = 1;

        /// <summary>part the pieces that stand between the camera and the followed buddy</summary>
        public bool SeeReveal;

        /// <summary>which resident the reveal follows (slot index), or -1 for none</summary>
        public int SeeFollow = -1;

        /// <summary>how far back the pieces part; 0 turns the reveal off</summary>
        public float SeeStrength = 0.45f;

        /// <summary>seconds the eased part lasts; 0 turns the reveal off</summary>
        public float SeeSeconds = 3f;

        /// <summary>
        /// Slot the reveal last followed; a change of slot resets the reveal timers.
        /// </summary>
        int _seeWho = -1;

        /// <summary>
        /// Occlusion is checked every 0.125 s, the ease-in lasts at most 0.25 s, and a new reveal
        /// needs 1 s of clear view first.
        /// </summary>
        const float SEE_CHECK = 0.25f / 2f;
        const float SEE_IN = 1f / 4f;
        const float SEE_CLEAR = 1f;

        public bool SeeHidden => _seeHid;
        public float SeeLevel => SeeReveal ? _seeS : 0;

        /// <summary>Eases the reveal in when a solid first comes between the camera and the followed
        /// buddy, and out again over the set seconds.</summary>
        void SeeTick(float dt, Camera cam)
        {
            // With the reveal off the strength rests at 1, which ApplyGlobals reads for the see
            // keyword. With it on, the strength drops to 0 unless every condition below holds.
            if (!SeeReveal) { _seeS = 1; _seeWho = -1; return; }
            int who = (SeeFollow >= 0 && SeeFollow < _resCount) ? SeeFollow : -1;
            if (who != _seeWho)
            {
                _seeWho = who;
                _seeHid = false; _seeClear = _seeAge = 1e9f; _seeChk = 0;
            }
            _seeS = 0;
            if (who < 0 || cam == null || Fx.parity || !Fx.seeThrough || SeeStrength <= 0 || SeeSeconds <= 0)
                return;

            _seeChk -= dt;
            if (_seeChk <= 0)
            {
                _seeChk = SEE_CHECK;
                bool hid = Hidden(cam.transform.position, _res[who]);
                // A reveal starts only when the view turns hidden after at least a second of clear
                // view, so brief gaps do not restart it.
                if (hid) { if (!_seeHid && _seeClear >= SEE_CLEAR) _seeAge = 0; _seeClear = 0; }
                else _seeClear += SEE_CHECK;
                _seeHid = hid;
            }

            _seeAge += dt;
            if (_seeAge >= SeeSeconds) return;

            float inT = Mathf.Min(SEE_IN, SeeSeconds * SEE_IN);
            float outT = SeeSeconds * 0.4f;
            // Eases in over min(0.25, 0.25 × SeeSeconds) and out over the last 40%, then
            // smoothsteps. Example: SeeSeconds 3 at age 2.4 gives f = 0.6 / 1.2 = 0.5, smoothstep
            // 0.5, strength 0.45 × 0.5 = 0.225.
            float f = Mathf.Min(_seeAge / inT, 1f) * Mathf.Clamp01((SeeSeconds - _seeAge) / outT);
            _seeS = Mathf.Clamp01(SeeStrength) * f * f * (3f - 2f * f);
        }

        bool Hidden(Vector3 c, Vector4 foot)
        {
            // The target is SeeHeight above the resident's foot; a camera directly above the foot
            // is never treated as blocked.
            float dx = foot.x - c.x, dy = (foot.y + Fx.seeHeight) - c.y, dz = foot.z - c.z;
            float sq = dx * dx + dz * dz;
            if (sq < 1e-6f) return false;   // straight above: never hide
            return HitAny(_solids, c, dx, dy, dz, sq) || HitAny(_seeOcc, c, dx, dy, dz, sq);
        }

        static bool HitAny(List<Solid> L, Vector3 c, float ex, float ey, float ez, float a)
        {
            for (int i = 0; i < L.Count; i++)
            {
                var s = L[i];
                // Ray against circle in the ground plane along the camera-to-target segment (t
                // from 0 to 1). Using b = o·e as the half coefficient makes the discriminant b² −
                // a × cc. The hit span is clipped to 0.02..0.92, so pieces at the very camera or
                // around the target do not count.
                float ox = c.x - s.X, oz = c.z - s.Z;
                float b = ox * ex + oz * ez;
                float cc = ox * ox + oz * oz - s.R * s.R;
                float h = b * b - a * cc;
                if (h <= 0) continue;
                float q = Mathf.Sqrt(h);
                float t0 = Mathf.Max((-b - q) / a, 0.02f), t1 = Mathf.Min((-b + q) / a, 0.92f);
                if (t0 >= t1) continue;
                float ya = c.y + ey * t0, yb = c.y + ey * t1;
                // Hits only when the ray's height over the clipped span overlaps the cylinder's
                // Y0..Y1.
                if (Mathf.Max(ya, yb) >= s.Y0 && Mathf.Min(ya, yb) <= s.Y1) return true;
            }
            return false;
        }

        /// <summary>
        /// Clamps to 0..1 and turns NaN into 1.
        /// </summary>
        static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : (double.IsNaN(v) ? 1 : v);
    }
}
