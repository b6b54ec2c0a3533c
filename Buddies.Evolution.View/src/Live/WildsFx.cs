/*
 * Builds the wilds' visuals: `WildsBuf` gathers vertex and index data into a Unity mesh,
 * `WildsLook` holds the shared static state and lookup tables, and `WildsReact` smooths how flora
 * responds to nearby buddies. `WildsLook.Bind` stores the vale and kit and resolves the find
 * meshes. `FindMesh` and `FindGlow` then return meshes only while `Active` is set and the id names
 * a matching wild entry. The remaining `WildsLook` members are pure helpers: theme palettes, the
 * precipitation mode, look and density, a hash, ground height and bounds, renderer setup and a
 * glyph atlas. `WildsReact` keeps per-slot lean, brush and family-specific values, and each `Step`
 * eases them toward targets set by the nearest buddy.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Habitat.Stage;
using Buddies.Habitat.Live;

namespace Buddies.Evolution.View.Live
{
    /// <summary>
    /// Parallel vertex-attribute lists plus one index list; N and U0 to U2 stay null unless
    /// requested, and vertices must be added through V so every present list keeps the same length
    /// as P.
    /// </summary>
    public sealed class WildsBuf
    {
        public readonly List<Vector3> P;
        public readonly List<Vector3> N;
        public readonly List<Color32> C;
        public readonly List<Vector4> U0, U1, U2;
        public readonly List<int> I;

        /// <summary>
        /// Capacities are only initial sizes; uvSets of 2 allocates U0 and U1, and any value above
        /// 3 behaves like 3.
        /// </summary>
        public WildsBuf(int verts, int indices, bool normals, int uvSets)
        {
            P = new List<Vector3>(verts); C = new List<Color32>(verts); I = new List<int>(indices);
            if (normals) N = new List<Vector3>(verts);
            if (uvSets > 0) U0 = new List<Vector4>(verts);
            if (uvSets > 1) U1 = new List<Vector4>(verts);
            if (uvSets > 2) U2 = new List<Vector4>(verts);
        }

        public int Count { get { return P.Count; } }

        public void Clear()
        {
            P.Clear(); C.Clear(); I.Clear();
            if (N != null) N.Clear();
            if (U0 != null) U0.Clear();
            if (U1 != null) U1.Clear();
            if (U2 != null) U2.Clear();
        }

        /// <summary>
        /// Appends one vertex to every list that exists and returns its index for use by Tri, Line
        /// or Quad; attributes for absent lists are dropped.
        /// </summary>
        public int V(Vector3 p, Vector3 n, Color32 c, Vector4 u0, Vector4 u1, Vector4 u2)
        {
            P.Add(p); C.Add(c);
            if (N != null) N.Add(n);
            if (U0 != null) U0.Add(u0);
            if (U1 != null) U1.Add(u1);
            if (U2 != null) U2.Add(u2);
            return P.Count - 1;
        }

        public void Tri(int a, int b, int c) { I.Add(a); I.Add(b); I.Add(c); }
        public void Line(int a, int b) { I.Add(a); I.Add(b); }
        /// <summary>
        /// Two triangles over four consecutive vertices starting at b; for b = 8 it adds 8,9,10 and
        /// 8,10,11, so the quad's vertices must be added in winding order.
        /// </summary>
        public void Quad(int b) { I.Add(b); I.Add(b + 1); I.Add(b + 2); I.Add(b); I.Add(b + 2); I.Add(b + 3); }

        /// <summary>
        /// Replaces the mesh contents; with no vertices or no indices the mesh is left empty but
        /// still gets the given bounds.
        /// </summary>
        public void Into(Mesh m, MeshTopology topo, Bounds bounds)
        {
            m.Clear();
            if (P.Count == 0 || I.Count == 0) { m.bounds = bounds; return; }
            // 16-bit indices reach index 65535, so up to 65535 vertices stay UInt16 and one more
            // switches to UInt32.
            m.indexFormat = P.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            m.SetVertices(P);
            if (N != null) m.SetNormals(N);
            m.SetColors(C);
            if (U0 != null) m.SetUVs(0, U0);
            if (U1 != null) m.SetUVs(1, U1);
            if (U2 != null) m.SetUVs(2, U2);
            // Bounds are not computed from the vertices; the caller's box assigned next is the
            // mesh's bounds, so it must enclose the geometry or the mesh may be culled.
            m.SetIndices(I, topo, 0, false);
            m.bounds = bounds;
        }
    }

    /// <summary>
    /// Static state shared by the wilds' views; Bind and Unbind set and clear it, and Active gates
    /// the find lookups.
    /// </summary>
    public static class WildsLook
    {
        public static ValeShared Vale;
        public static KitSet Kit;
        public static bool Active;

        public const string PAD = "pond_pad";
        public const string LARDER = "larder_mound";
        public const string CAGE = "seed_cage";

        // Four finds x {solid-or-rare, glow}, resolved once at bind.
        private static KitMeshData[] _find, _findRare, _findGlow, _findRareGlow;

        public const int K_TREE = 0, K_POD = 1, K_HALO = 2, K_LANTERN = 3, K_PAD = 4, K_LARDER = 5, K_CAGE = 6;
        public const int R_SOLID = 0, R_GLOW = 1, R_WIRE = 2;
        public const int STAGE_NONE = 7;
        public const int QBed = 2000, QUnder = 2645, QSurface = 2650, QOver = 2655, QGlow = 2711, QSky = 2723;

        /// <summary>
        /// Each knob getter reads the UI layout on every access; nothing is cached here.
        /// </summary>
        public static bool KnobOn { get { return Buddies.UI.UiLayout.KB(Buddies.UI.Kit.UiSchema.ValeWilds); } }
        public static float KFlora { get { return Buddies.UI.UiLayout.K(Buddies.UI.Kit.UiSchema.ValeWildsFlora); } }
        public static float KFragments { get { return Buddies.UI.UiLayout.K(Buddies.UI.Kit.UiSchema.ValeWildsFragments); } }
        public static float KLattice { get { return Buddies.UI.UiLayout.K(Buddies.UI.Kit.UiSchema.ValeWildsLattice); } }
        public static float KWeather { get { return Buddies.UI.UiLayout.K(Buddies.UI.Kit.UiSchema.ValeWildsWeather); } }
        public static float KGlow { get { return Buddies.UI.UiLayout.K(Buddies.UI.Kit.UiSchema.ValeWildsGlow); } }
        public static float KReact { get { return Buddies.UI.UiLayout.K(Buddies.UI.Kit.UiSchema.ValeWildsReact); } }
        public static int KRainN { get { return Buddies.UI.UiLayout.KI(Buddies.UI.Kit.UiSchema.ValeWildsRainN); } }

        /// <summary>
        /// Active is reset to false here, so lookups stay off until the owning scene sets it after
        /// building its parts.
        /// </summary>
        public static void Bind(ValeShared v, KitSet kit)
        {
            Vale = v; Kit = kit; Active = false;
            BuildFindTable();
        }

        /// <summary>
        /// Also drops any ViewTheme override; the find tables are left allocated, but Active being
        /// false keeps FindMesh and FindGlow returning null.
        /// </summary>
        public static void Unbind()
        {
            Vale = null; Kit = null; Active = false;
            ViewTheme = -1;
        }

        // -1 = unset; Theme then falls back to the wilds state's own value.
        public static int ViewTheme = -1;
        /// <summary>
        /// The override wins when set; otherwise the wilds' own theme is used, and any result
        /// outside 0..4 becomes 0, e.g. a stored theme of 7 reads as 0.
        /// </summary>
        public static int Theme
        {
            get
            {
                int t = ViewTheme >= 0 ? ViewTheme : (Vale != null && Vale.Wilds != null ? Vale.Wilds.Theme : 0);
                return t >= 0 && t <= 4 ? t : 0;
            }
        }

        // "flora_<fam>_<stage>" for every family and growth stage.
        private static readonly string[,] _flora = MakeFlora();

        /// <summary>
        /// Built once at type initialisation from FloraFam.KEYS and FloraStage.KEYS, giving 4
        /// families by 6 stages.
        /// </summary>
        private static string[,] MakeFlora()
        {
            var names = new string[4, 6];
            for (int f = 0; f < 4; f++)
                for (int s = 0; s < 6; s++)
                    names[f, s] = "flora_" + FloraFam.KEYS[f] + "_" + FloraStage.KEYS[s];
            return names;
        }

        public static string FloraName(int fam, int stage)
        {
            // Out-of-range family or stage yields null instead of throwing.
            if (fam < 0 || fam >= 4 || stage < 0 || stage >= 6) return null;
            return _flora[fam, stage];
        }

        /// <summary>
        /// The four tables are allocated even with no kit, so later lookups see null entries rather
        /// than a null array.
        /// </summary>
        private static void BuildFindTable()
        {
            _find = new KitMeshData[4]; _findRare = new KitMeshData[4];
            _findGlow = new KitMeshData[4]; _findRareGlow = new KitMeshData[4];
            if (Kit == null) return;
            string[] names = { "shell_relic", "feather_shard", "crystal_data", "drop_glowcap" };
            for (int i = 0; i < 4; i++)
            {
                // Each rare variant falls back to the plain mesh through ?? when the kit has none.
                _find[i] = Kit.Get(names[i]);
                _findGlow[i] = Kit.Get(names[i] + "_glow");
                // The last find has no rare variant.
                _findRare[i] = i >= 3 ? _find[i] : Kit.Get(names[i] + "_rare") ?? _find[i];
                _findRareGlow[i] = i >= 3 ? _findGlow[i] : Kit.Get(names[i] + "_rare_glow") ?? _findGlow[i];
            }
        }

        /// <summary>
        /// Maps the four find kinds to slots in the order of the names array in BuildFindTable;
        /// every other kind gives -1.
        /// </summary>
        private static int FindSlot(int kind)
        {
            switch (kind)
            {
                case 17: return 0;
                case 18: return 1;
                case 19: return 2;
                case 5: return 3;
                default: return -1;
            }
        }

        /// <summary>
        /// Linear scan of the wild list; the id must be positive and the entry must match both id
        /// and kind.
        /// </summary>
        private static bool WildId(int kind, int id)
        {
            var w = Vale != null ? Vale.Wilds : null;
            if (w == null || id <= 0) return false;
            var wild = w.Wild;
            for (int i = 0; i < wild.Count; i++)
                if (wild[i].ObjId == id && wild[i].Kind == kind) return true;
            return false;
        }

        /// <summary>
        /// Returns null when inactive, when the kind has no slot or when the id is not a wild entry
        /// of that kind; slot 3 always gets the plain mesh, and other slots get the rare one when
        /// Wilds.IsRare holds.
        /// </summary>
        public static KitMeshData FindMesh(int kind, int id)
        {
            if (!Active || _find == null) return null;
            int slot = FindSlot(kind);
            if (slot < 0 || !WildId(kind, id)) return null;
            return slot >= 3 || !Buddies.Evolution.Organism.Wilds.IsRare(Vale, id) ? _find[slot] : _findRare[slot];
        }

        /// <summary>
        /// Same gating and rare choice as FindMesh, but picks from the glow tables.
        /// </summary>
        public static KitMeshData FindGlow(int kind, int id)
        {
            if (!Active || _find == null) return null;
            int slot = FindSlot(kind);
            if (slot < 0 || !WildId(kind, id)) return null;
            return slot >= 3 || !Buddies.Evolution.Organism.Wilds.IsRare(Vale, id) ? _findGlow[slot] : _findRareGlow[slot];
        }

        public static bool Offered(int idx)
        {
            // OfferedBy returns a non-negative value for an offered index; inactive or unbound
            // state always reads as not offered.
            return Active && Vale != null && Buddies.Evolution.Organism.Wilds.OfferedBy(Vale, idx) >= 0;
        }

        public static float Code(int entry, int kind, int role, int stage)
        {
            // Packs four small integers into one float: 64 per kind, 512 per role and 2048 per
            // stage, so fields stay distinct while entry < 64, kind < 8 and role < 4. For example,
            // entry 3, kind 1, role 2, stage 7 gives 3 + 64 + 1024 + 14336 = 15427.
            return entry + 64 * kind + 512 * role + 2048 * stage;
        }

        /// <summary>
        /// Property ids are resolved once at type initialisation, so per-frame material writes skip
        /// string lookups.
        /// </summary>
        public static readonly int IdE0 = Shader.PropertyToID("_WildsE0");
        public static readonly int IdE1 = Shader.PropertyToID("_WildsE1");
        public static readonly int IdSky = Shader.PropertyToID("_WildsSky");
        public static readonly int IdGlowK = Shader.PropertyToID("_WildsGlowK");
        public static readonly int IdMarkK = Shader.PropertyToID("_WildsMarkK");
        public static readonly int IdPondE = Shader.PropertyToID("_WildsPondE");
        public static readonly int IdPuddles = Shader.PropertyToID("_WildsPuddles");
        public static readonly int IdPondLv = Shader.PropertyToID("_WildsPondLv");
        public static readonly int IdHalf = Shader.PropertyToID("_WildsHalf");
        public static readonly int IdBox = Shader.PropertyToID("_WildsBox");
        public static readonly int IdBoxH = Shader.PropertyToID("_WildsBoxH");
        public static readonly int IdPA = Shader.PropertyToID("_WildsPA");
        public static readonly int IdPB = Shader.PropertyToID("_WildsPB");
        public static readonly int IdPCA = Shader.PropertyToID("_WildsPCA");
        public static readonly int IdPCB = Shader.PropertyToID("_WildsPCB");
        public static readonly int IdWind = Shader.PropertyToID("_WildsWind");
        public static readonly int IdWear = Shader.PropertyToID("_WildsWear");
        public static readonly int IdSoil = Shader.PropertyToID("_WildsSoil");
        public static readonly int IdMist = Shader.PropertyToID("_ValeMist");
        public static readonly int IdBedA = Shader.PropertyToID("_WildsBedA");
        public static readonly int IdBedB = Shader.PropertyToID("_WildsBedB");
        public static readonly int IdBedC = Shader.PropertyToID("_WildsBedC");
        public static readonly int IdBedD = Shader.PropertyToID("_WildsBedD");
        public static readonly int IdBedE = Shader.PropertyToID("_WildsBedE");
        public static readonly int IdBedF = Shader.PropertyToID("_WildsBedF");
        public static readonly int IdSurfA = Shader.PropertyToID("_WildsSurfA");
        public static readonly int IdSurfB = Shader.PropertyToID("_WildsSurfB");
        public static readonly int IdLayer = Shader.PropertyToID("_Layer");

        public static readonly float[] DIM = { 1f, 1f, 0.9f, 0.84f, 0.74f, 0.88f, 0.95f, 1.04f };
        public static readonly float[] MIST = { 0f, 0f, 0.05f, 0.22f, 0.32f, 1f, 0.28f, 0f };

        // One pond palette per theme.
        public sealed class PondPal
        {
            public Vector4 BedA, BedB, BedC, BedD, BedE, BedF, SurfA, SurfB;
            public Vector4 Lattice, Line, Frag, Glint, Glyph;
        }

        /// <summary>
        /// S and the surface arguments set an explicit alpha on SurfA and SurfB; the other colours
        /// keep whatever alpha Hex returns.
        /// </summary>
        private static PondPal P(string a, string b, string c, string d, string e, string f,
            string surfA, float surfAAlpha, string surfB, float surfBAlpha,
            string lat, string line, string frag, string glint, string glyph)
        {
            Vector4 S(string h, float al) { var v = Stage.ThreeCol.Hex(h); v.w = al; return v; }
            return new PondPal
            {
                BedA = Stage.ThreeCol.Hex(a), BedB = Stage.ThreeCol.Hex(b), BedC = Stage.ThreeCol.Hex(c),
                BedD = Stage.ThreeCol.Hex(d), BedE = Stage.ThreeCol.Hex(e), BedF = Stage.ThreeCol.Hex(f),
                SurfA = S(surfA, surfAAlpha), SurfB = S(surfB, surfBAlpha),
                Lattice = Stage.ThreeCol.Hex(lat), Line = Stage.ThreeCol.Hex(line),
                Frag = Stage.ThreeCol.Hex(frag), Glint = Stage.ThreeCol.Hex(glint),
                Glyph = Stage.ThreeCol.Hex(glyph),
            };
        }

        /// <summary>
        /// Five palettes whose array position is the theme number 0..4.
        /// </summary>
        private static PondPal[] MakePond()
        {
            return new PondPal[]
            {
                P("#141a52", "#1d4f86", "#2e9aa8", "#2c3340",
                  "#485160", "#0a1226", "#62d6dc", 0.42f, "#3a8fa6", 0.60f,
                  "#5ff4ff", "#8dfff0", "#a8ffff", "#ffffff", "#7fe8ff"),
                P("#0b0a3a", "#1a2a7a", "#2a6fa8", "#1c2033",
                  "#2e3448", "#070818", "#4aa8e0", 0.45f, "#2a5a8a", 0.60f,
                  "#8f8cff", "#8fd8ff", "#c09cff", "#e8f0ff", "#9f8fff"),
                P("#1a3a6a", "#3a7ab0", "#8fd8f0", "#4a5a70",
                  "#7a8aa0", "#1a2a40", "#c8f4ff", 0.40f, "#9fd0e8", 0.55f,
                  "#d8ffff", "#ffffff", "#e8ffff", "#ffffff", "#c8f8ff"),
                P("#120c1a", "#2a1e3a", "#3a7a70", "#2a2020",
                  "#4a3a34", "#120808", "#5ab8a8", 0.45f, "#4a6a60", 0.60f,
                  "#ffa040", "#ffd080", "#ffb060", "#fff0c0", "#ff9a40"),
                P("#041a1a", "#08403a", "#10907a", "#12201e",
                  "#20302e", "#020a08", "#30e8b0", 0.40f, "#20a080", 0.55f,
                  "#40ff9f", "#8fffc8", "#9fffd0", "#e0ffe8", "#40ff9f"),
            };
        }

        private static readonly PondPal[] _pond = MakePond();
        public static PondPal Pond(int theme)
        {
            // A theme outside 0..4 gets palette 0, matching how Theme clamps.
            return _pond[theme < 0 || theme > 4 ? 0 : theme];
        }

        // Precip mode per weather kind and theme.
        public const int PM_NONE = 0, PM_RAIN = 1, PM_SNOW = 2, PM_CRYSTAL = 3,
                          PM_ASH = 4, PM_GLYPH = 5, PM_TIDE = 6, PM_EMBER = 7, PM_MIST = 8;

        /// <summary>
        /// For example, kind 3 or 4 gives glyphs under theme 4, tide under theme 1 and rain
        /// otherwise; kind 7 gives embers only under theme 3.
        /// </summary>
        public static int Precip(int kind, int theme)
        {
            switch (kind)
            {
                case 3:
                case 4:
                    return theme == 4 ? PM_GLYPH : theme == 1 ? PM_TIDE : PM_RAIN;
                case 6:
                    return theme == 3 ? PM_ASH
                         : theme == 2 ? PM_CRYSTAL : PM_SNOW;
                case 5: return PM_MIST;
                case 7: return theme == 3 ? PM_EMBER : PM_NONE;
                default: return PM_NONE;
            }
        }

        /// <summary>
        /// Storm changes only the rain and glyph looks; an unknown mode zeroes speed, size and
        /// colour.
        /// </summary>
        public static void PrecipLook(int mode, bool storm, out float speed, out float size, out Vector4 col)
        {
            switch (mode)
            {
                case PM_RAIN: speed = storm ? 22f : 16f; size = storm ? 1.0f : 0.85f; col = A("#a8e8ff", storm ? 0.45f : 0.36f); break;
                case PM_SNOW: speed = 1.4f; size = 0.11f; col = A("#ffffff", 0.85f); break;
                case PM_CRYSTAL: speed = 1.1f; size = 0.13f; col = A("#e0faff", 0.95f); break;
                case PM_ASH: speed = 0.9f; size = 0.09f; col = A("#b4aca8", 0.6f); break;
                case PM_GLYPH: speed = storm ? 9f : 7f; size = 0.26f; col = A("#4dffb0", 0.9f); break;
                case PM_TIDE: speed = 0.45f; size = 0.22f; col = A("#5fffe8", 0.7f); break;
                case PM_EMBER: speed = 1.4f; size = 0.07f; col = A("#ffa040", 0.9f); break;
                case PM_MIST: speed = 0f; size = 1.6f; col = A("#c8d8e0", 0.1f); break;
                default: speed = 0f; size = 0f; col = Vector4.zero; break;
            }
        }

        /// <summary>
        /// Same as the local S in P: a hex colour with its alpha replaced.
        /// </summary>
        private static Vector4 A(string hex, float a) { var v = Stage.ThreeCol.Hex(hex); v.w = a; return v; }

        // wet in 0..255.
        public static float PrecipDensity(int kind, int wet)
        {
            // For example, kind 4 with wet 0 gives 0.55 and wet 255 gives 1.0; kind 3 spans 0.25
            // to 0.65; kinds 5, 6 and 7 ignore wet.
            switch (kind)
            {
                case 3: return 0.25f + 0.4f * wet / 255f;
                case 4: return 0.55f + 0.45f * wet / 255f;
                case 6: return 0.75f;
                case 5: return 0.45f;
                case 7: return 0.3f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Hashes two integers to a float in [0, 1); the multiplications rely on uint wrapping, and
        /// the top 24 bits are scaled by 2^-24, so the largest result is just under 1.
        /// </summary>
        public static float H01(uint a, uint b)
        {
            uint x = a * 2654435761u ^ (b + 2135587861u) * 2246822507u;
            uint y = (x ^ (x >> 15)) * 739982445u;
            uint z = (y ^ (y >> 12)) * 695872825u;
            return (float)((z ^ (z >> 15)) >> 8) * (1f / 16777216f);
        }

        public static Vector3 Ground(ValeWorld W, ValeMath.Terrain T, double ux, double uy)
        {
            return ResidentView.UnitToUnity(W, T, ux, uy);
        }

        public static float GroundY(ValeMath.Terrain T, float x, float zUnity)
        {
            // Terrain is sampled with the Unity z negated; a null terrain reads as flat ground at
            // 0.
            return T == null ? 0f : (float)T.Y(x, -zUnity);
        }

        public static Bounds ValeBounds(ValeWorld W)
        {
            float s = (float)W.Span;
            // The box is centred at x 0, y 5 and z -Cz, with span + 8 across and 24 high; a span
            // of 40 gives a 48 by 24 by 48 box.
            return new Bounds(new Vector3(0, 5f, -(float)W.Cz), new Vector3(s + 8, 24, s + 8));
        }

        /// <summary>
        /// The same box raised and deepened by the ground's relief: the terrain is sampled over
        /// the span and the box grows by its lowest and highest points.
        /// </summary>
        public static Bounds ValeBounds(ValeWorld W, ValeMath.Terrain T)
        {
            Bounds b = ValeBounds(W);
            if (T == null) return b;
            // lo and hi start at 0, so the box only grows: downward when terrain dips below 0 and
            // upward when it rises above 0.
            double s = W.Span, lo = 0, hi = 0;
            for (int i = 0; i <= 8; i++)
                for (int j = 0; j <= 8; j++)
                {
                    // A 9 by 9 grid covering the span: for span 40, x runs from -20 to 20 in steps
                    // of 5, and z runs over Cz ± 20; only these 81 points are sampled.
                    double y = T.Y(-s / 2 + s * i / 8, W.Cz - s / 2 + s * j / 8);
                    lo = Math.Min(lo, y); hi = Math.Max(hi, y);
                }
            b.SetMinMax(b.min + new Vector3(0, (float)lo, 0), b.max + new Vector3(0, (float)hi, 0));
            return b;
        }

        /// <summary>
        /// Creates a child object that shares the given mesh and material and turns off shadows,
        /// light and reflection probes and dynamic occlusion.
        /// </summary>
        public static MeshRenderer Renderer(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var f = go.AddComponent<MeshFilter>(); f.sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.allowOcclusionWhenDynamic = false;
            return r;
        }

        // 16 glyphs "01<>{}[]#+=/*:|%" in a 4x4 grid of 8px cells.
        public static Texture2D GlyphAtlas(List<UnityEngine.Object> owned)
        {
            // A 32 by 32 atlas that starts fully transparent white, so only glyph pixels become
            // opaque.
            var pix = new Color32[32 * 32];
            for (int i = 0; i < pix.Length; i++) pix[i] = new Color32(255, 255, 255, 0);
            for (int g = 0; g < 16; g++)
            {
                // Each glyph row is a 5-bit mask with bit 4 as the leftmost column; the glyph
                // index sets its cell, e.g. g = 5 lands at cx 8, cy 4 / 4 * 8 = 8? No: g / 4 is 1,
                // so cy is 8 and cx is 8.
                var rows = Buddies.Habitat.Stage.ValeFont.Glyph("01<>{}[]#+=/*:|%"[g]);
                int cx = (g % 4) * 8, cy = (g / 4) * 8;
                for (int r = 0; r < 7; r++)
                    for (int c = 0; c < 5; c++)
                        if ((rows[r] & (1 << (4 - c))) != 0)
                            pix[(cy + (6 - r)) * 32 + (cx + c)] = new Color32(255, 255, 255, 255);
            }
            // The last argument makes the texture linear, so the white values are not
            // colour-converted.
            var atlas = new Texture2D(32, 32, TextureFormat.RGBA32, false, true);
            atlas.name = "wilds-glyphs";
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.SetPixels32(pix);
            // Passing true to Apply makes the texture no longer readable from script; the atlas
            // goes into the caller's owned list for later destruction.
            atlas.Apply(false, true);
            if (owned != null) owned.Add(atlas);
            return atlas;
        }
    }

    // Per-slot flora reaction to nearby buddies: lean, brush and a
    // family-specific third channel.
    public sealed class WildsReact
    {
        /// <summary>
        /// Distance below which a buddy counts as brushing the plant.
        /// </summary>
        private const float BRUSH = 1.35f;
        /// <summary>
        /// REACH and LEAN are indexed by family 0..3: the distance where reaction starts and the
        /// maximum lean toward the buddy.
        /// </summary>
        private static readonly float[] REACH = { 3.4f, 3.0f, 2.2f, 2.2f };
        private static readonly float[] LEAN = { 0.035f, 0.07f, 0.10f, 0.16f };
        /// <summary>
        /// One entry per slot; _near holds the previous nearest distance and is reset to 9, above
        /// BRUSH, so the first close approach counts as entering.
        /// </summary>
        private readonly float[] _lx, _lz, _br, _fold, _jig, _near;

        public WildsReact(int slots)
        {
            _lx = new float[slots]; _lz = new float[slots]; _br = new float[slots];
            _fold = new float[slots]; _jig = new float[slots]; _near = new float[slots];
        }

        public void Reset(int slot)
        {
            // Must run when a slot is reused, or its new plant inherits the previous lean and
            // brush.
            _lx[slot] = 0; _lz[slot] = 0; _br[slot] = 0; _fold[slot] = 0; _jig[slot] = 0; _near[slot] = 9f;
        }

        /// <summary>
        /// Buddies with w &lt;= 0 are skipped, and n must not exceed the array length; a family
        /// outside 0..3 writes zero and leaves the slot state untouched.
        /// </summary>
        public void Step(int slot, int fam, Vector3 at, float dt, Vector4[] buddies, int n, ref Vector4 e1)
        {
            if (fam < 0 || fam >= 4) { e1 = Vector4.zero; return; }
            // Nearest live buddy.
            float best = 1e9f, bx = 0, bz = 0;
            for (int i = 0; i < n; i++)
            {
                var b = buddies[i];
                if (b.w <= 0) continue;
                float dx = b.x - at.x, dz = b.z - at.z, d2 = dx * dx + dz * dz;
                if (d2 < best) { best = d2; bx = dx; bz = dz; }
            }
            // With no live buddy, d becomes 1e4, so prox is 0 and every value relaxes at the slow
            // rate.
            float d = best < 1e8f ? Mathf.Sqrt(best) : 1e4f;
            float reach = REACH[fam];
            // For example, family 0 has reach 3.4, so a buddy at 1.7 gives prox 0.5 and a lean of
            // 0.5 × 0.035 = 0.0175 toward it, since bx and bz point from the plant to the buddy.
            float prox = Mathf.Clamp01(1f - d / reach);
            float lx = 0, lz = 0;
            if (prox > 0 && d > 0.001f)
            {
                float s = prox * LEAN[fam] / d;
                lx = bx * s; lz = bz * s;
            }
            // Both rates cap at 1, so a long frame snaps straight to the target instead of
            // overshooting.
            float lerp = Mathf.Min(1f, dt * 3f);
            float slow = Mathf.Min(1f, dt * 1.6f);
            float k = prox > 0 ? lerp : slow;
            _lx[slot] += (lx - _lx[slot]) * k;
            _lz[slot] += (lz - _lz[slot]) * k;
            // Brush rises at the fast rate and falls at the slow one.
            _br[slot] += (prox - _br[slot]) * (prox > _br[slot] ? lerp : slow);
            bool brushing = d < BRUSH;
            if (fam == 2)  // fold_up target=brushing
                _fold[slot] += ((brushing ? 1f : 0f) - _fold[slot]) * Mathf.Min(1f, dt * (brushing ? 4f : 0.5f));
            if (fam == 1)  // edge jig: fires on entering brush
            {
                // Fires only on crossing into brush range, when the previous distance was at least
                // BRUSH; it then decays by a factor of 1 - 1.8·dt each step, e.g. 0.82 at dt 0.1.
                if (brushing && _near[slot] >= BRUSH) _jig[slot] = 1f;
                _jig[slot] *= Mathf.Max(0f, 1f - dt * 1.8f);
            }
            _near[slot] = d;
            // _e1 = (lean_x, lean_z, brush, third channel).
            e1 = new Vector4(_lx[slot], _lz[slot], _br[slot],
                fam == 2 ? _fold[slot] : fam == 1 ? _jig[slot] : 0f);
        }
    }
}
