/*
 * Builds a procedural creature as a tree of Unity mesh parts and re-poses it every frame. Build
 * turns a TraitTree into a BodySpec through Bridge.Of and creates a mirrored hierarchy (Space,
 * Root, BodyG, HeadG) of parts, each with its own materials; the torso, head and ears are stacks
 * of fur shells. Pose takes a Rig and a BuddyState and places the body, head, face, ears, horns,
 * limbs and tail, then runs the detail pass and pushes the tint and glow uniforms. The detail pass
 * (scars, coat pattern, pads and claws, horn bands, eye detail) runs only when Detail is set and
 * BuddyDetailKit is enabled. SetFxLight and SetTraces do nothing until Build has run. Dispose and
 * DisposeImmediate destroy the hierarchy and every material and mesh the figure created.
 */
using System;
using System.Collections.Generic;
using Buddies.Body.Kit;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Body
{
    /// <summary>
    /// The actor — the mesh parts, the materials, and the pose.
    ///
    /// Every tunable number is read from <see cref="Tune"/>; the coat / face / motion
    /// values are the only ones that are data. The optional detail pass (scars, coat
    /// pattern, paw pads and claws, horn bands, eye detail) is driven by <see cref="Detail"/>
    /// and is left out entirely when no detail is attached.
    /// </summary>
    public sealed class BuddyFigure : IDisposable
    {
        /// <summary>
        /// Up axis that the lash and claw cylinders are turned away from with FromToRotation, so
        /// those meshes run along local +Y.
        /// </summary>
        private static readonly Vector3 UpV = Vector3.up;

        /// <summary>
        /// Default tune sections. They stand in when the tune lacks a section, and CoatTuned and
        /// RampTuned compare against them, so a value counts as tuned only when it differs from
        /// these defaults.
        /// </summary>
        static readonly BuddyTune.Coat DefCoat = new BuddyTune.Coat();

        static readonly BuddyTune.Shade DefShade = new BuddyTune.Shade();
        static readonly BuddyTune.Shapes DefShapes = new BuddyTune.Shapes();
        static readonly BuddyTune.Arches DefArch = new BuddyTune.Arches();

        // ---------- authored detail ----------
        public BuddyDetail Detail;
        /// <summary>
        /// Pattern inputs copied from Detail in BeginDetail. PatKind stays -1 when no detail is
        /// attached, and Build then skips the pattern block and keeps the trait marking.
        /// </summary>
        private float PatFeed, PatKill, PatScale, PatContrast;
        private int PatHue, PatKind = -1;
        /// <summary>
        /// Fur paling amount in 0..0.14, set by SetAgeDetail from the life fraction and applied to
        /// the fur shells by ApplyFx.
        /// </summary>
        public float AgeK = 0f;
        /// <summary>
        /// The AgeK value ApplyFx last pushed; a difference triggers a rewrite of the tint vectors.
        /// </summary>
        private float _ageSet;
        /// <summary>
        /// Base coat hue, saturation and lightness, stored in Build before DetailColours runs. The
        /// scar colours and the healed scar marks derive from them.
        /// </summary>
        double _hue, _sat, _lig;
        int _scarN;
        /// <summary>
        /// _dtGeo: detail geometry is on. _dtSh: it is on and the detail fur shader exists, so
        /// shader-side effects (pattern, slit scars, grey) can be used. _patOn: a non-flat pattern
        /// texture is bound.
        /// </summary>
        bool _dtGeo, _dtSh, _patOn;
        Texture2D _patTex;
        Vector4 _patSt, _patP;
        /// <summary>
        /// Four head and four torso slit slots. P.xyz is the slit centre in the fur mesh's own
        /// space and P.w its reach; T.xyz is the slit direction and T.w its width, negative for a
        /// healed scar. A slot with P.w of 0 is empty.
        /// </summary>
        readonly Vector4[] _scP = new Vector4[4], _scT = new Vector4[4];
        readonly Vector4[] _bdP = new Vector4[4], _bdT = new Vector4[4];
        /// <summary>
        /// Flag per scar index: true when ApplyShaderScars drew that scar as a shader slit, so
        /// PoseScars hides its mark object.
        /// </summary>
        bool[] _scarSh = new bool[16];
        BuddyPattern _pat;
        /// <summary>
        /// Bounds of the head and torso fur meshes, captured in FurredMesh. Scar positions are
        /// placed on the ellipsoid these bounds describe.
        /// </summary>
        Bounds _headGeoB, _torsoGeoB;
        Material _browM;
        Vector3 _browC;
        Vector4 _browC0;
        /// <summary>
        /// Current life fraction, clamped to 0..1 in SetAgeDetail.
        /// </summary>
        float _lifeF;
        /// <summary>
        /// Life fraction ApplyAge last applied. It starts at -1, which no clamped value equals, so
        /// the first ApplyAge always writes.
        /// </summary>
        float _lifeSet = -1f;
        // ---- age ----
        Vector4 _greyC, _scarFreshC, _scarHealC;
        // ---- species traits ----
        int _dtClawN;
        /// <summary>
        /// Cheek size factor (1 until DetailColours sets it) and the EyeGlowK value last written to
        /// the detail eye materials.
        /// </summary>
        float _dtAsymCheek, _dtAsymHorn, _dtCheekK = 1f, _dtGlowSet;
        Vector4 _dtLimbalC0, _dtFibreC0, _dtCollarC0;
        Material _dtLimbalM, _dtFibreM, _dtCollarM;
        /// <summary>
        /// _scarDirty marks slit slots that still need rebuilding; PoseDetail and PrintSlits flush
        /// it. _fxLitOn is the light keyword state last written.
        /// </summary>
        bool _scarDirty, _fxLitOn;
        /// <summary>
        /// Last light colour and direction written. _fxLitN counts the tint materials that have
        /// already received them, so later materials can be caught up.
        /// </summary>
        Vector4 _fxLitColSet, _fxLitDirSet;
        int _fxLitN;
        // Limp load 0..1 (state): only the weight-bearing side drops.
        float _limp;
        /// <summary>
        /// Up to 16 scars. The count matches _scarSh, and SetBody clamps ScarCount to the same
        /// limit.
        /// </summary>
        readonly BuddyScar[] _scars = new BuddyScar[16];

        /// <summary>
        /// Slot indices into FaceParts.vis for the shared mouth, cheek and sweat parts; only slots
        /// 0 to 10 of its 16 are used.
        /// </summary>
        const int V_LINE = 0, V_CAV = 1, V_TT = 2, V_TB = 3, V_TONGUE = 4, V_SWEAT = 5,
            V_SMILE = 6, V_OPEN = 7, V_CHL = 8, V_CHR = 9, V_SWHL = 10;
        /// <summary>
        /// Per-eye slot indices into FaceParts.eyeVis. E_N is the slot count and sizes the array's
        /// second dimension.
        /// </summary>
        const int E_W = 0, E_IR = 1, E_IR2 = 2, E_PU = 3, E_HL = 4, E_HL2 = 5, E_RM = 6, E_LID = 7,
            E_LO = 8, E_ARC = 9, E_WELL = 10, E_TS = 11, E_TD = 12, E_BROW = 13, E_N = 14;

        /// <summary>
        /// Shader keywords. They are turned on only when a tune moves the coat or ramp, when an fx
        /// light is on, or when traces are present.
        /// </summary>
        const string KW_COAT = "_BL_COAT";
        const string KW_RAMP = "_BL_RAMP";
        const string KW_FXLIGHT = "_BL_FXLIGHT";
        const string KW_TRACE = "_BL_TRACE";

        /// <summary>
        /// Property ids for the four slit slots. The head and torso fur materials use the same
        /// names with different data.
        /// </summary>
        static readonly int[] IdScarP =
            { Shader.PropertyToID("_ScarP0"), Shader.PropertyToID("_ScarP1"),
              Shader.PropertyToID("_ScarP2"), Shader.PropertyToID("_ScarP3") };
        static readonly int[] IdScarT =
            { Shader.PropertyToID("_ScarT0"), Shader.PropertyToID("_ScarT1"),
              Shader.PropertyToID("_ScarT2"), Shader.PropertyToID("_ScarT3") };
        /// <summary>
        /// Head fur shell materials, filled by FurredMesh. Age grey, head slits and FaceWindow
        /// target them.
        /// </summary>
        readonly List<Material> _headMats = new List<Material>();
        /// <summary>
        /// One mark object per scar index. PoseScars grows this list on demand and never shrinks
        /// it; extra marks are hidden instead.
        /// </summary>
        readonly List<ScarMark> _scarM = new List<ScarMark>();

        /// <summary>
        /// A detail part caches its renderer and its last visibility so DVis can skip unchanged
        /// writes.
        /// </summary>
        sealed class DtPart
        {
            public Transform t; public MeshRenderer r;
            public bool on = true;
        }

        /// <summary>
        /// Detail overlay for one eye. lash holds up to six slots, nL of them are built, and side
        /// selects the lash fan direction.
        /// </summary>
        sealed class DtEye
        {
            public DtPart limbal, fibre, collar;
            public DtPart[] lash = new DtPart[6];
            public int nL, side;                     // side: -1 / 0 / +1
            public MeshRenderer whiteR;
        }

        /// <summary>
        /// b is the kit hand or foot mesh bounds in the paw's local space. claws is null when no
        /// claws are built; pads is always set.
        /// </summary>
        sealed class DtPaw { public Transform t; public Bounds b; public bool foot;
                             public DtPart[] claws; public DtPart pads; }
        /// <summary>
        /// One horn band: which horn, which profile bin it sits on, and the horn's axis at that bin
        /// in horn mesh space.
        /// </summary>
        sealed class DtBand { public DtPart p; public int horn, bin; public Vector3 axis; }
        sealed class ScarMark { public Transform t; public Material m; }

        readonly List<DtPart> _dtAll = new List<DtPart>();
        readonly List<DtEye> _dtEyes = new List<DtEye>();
        readonly List<DtPaw> _dtPaws = new List<DtPaw>();
        readonly List<DtBand> _dtBands = new List<DtBand>();
        /// <summary>
        /// Horn profile filled by HornProfile. Bin 0 is always the broad end, whichever way the kit
        /// mesh points.
        /// </summary>
        readonly Vector3[] _hornC = new Vector3[8];   // 8 vertex bins along +Y
        readonly float[] _hornR = new float[8];       // the shell's own radius per bin

        /// <summary>
        /// Built by BuildPattern from the kind name, coverage percentage, a canonical marker and
        /// the scale.
        /// </summary>
        public string PatternInfo { get; private set; }               // debug/verify: null = flat
        public int DetailParts => _dtAll.Count;
        // the renderer's per-kind pattern field; empty unless a pattern is on.
        internal bool PrintPattern(out float[] field, out int n, out Vector4 st, out Vector4 thr)
        {
            // The field is returned only while a non-flat pattern is bound. n, st and thr are
            // written either way, so callers should check the return value before using them.
            field = _patOn && _pat != null ? _pat.Field : null;
            n = BuddyPattern.N; st = _patSt; thr = _patP;
            return field != null;
        }
        // the slit set: head slits carry mass 2, torso slits mass 1. Returns the count,
        // densely packed at low indices.
        internal int PrintSlits(Vector4[] P, Vector4[] T, int[] mass)
        {
            if (_scarDirty) ApplyShaderScars();
            int n = 0;
            // Head slits are packed first, then torso slits. When P is shorter than 8, torso slits
            // are the ones dropped.
            for (int i = 0; i < 4 && n < P.Length; i++) if (_scP[i].w > 0f)
            { P[n] = _scP[i]; T[n] = _scT[i]; mass[n] = 2; n++; }
            for (int i = 0; i < 4 && n < P.Length; i++) if (_bdP[i].w > 0f)
            { P[n] = _bdP[i]; T[n] = _bdT[i]; mass[n] = 1; n++; }
            return n;
        }

        /// <summary>
        /// Detail parts are registered in _dtAll, whose count DetailParts reports.
        /// </summary>
        DtPart DP(string name, Mesh mesh, Material mat, Transform parent)
        {
            var t = Part(name, mesh, mat, parent);
            var p = new DtPart { t = t, r = t.GetComponent<MeshRenderer>() };
            _dtAll.Add(p);
            return p;
        }
        static void DVis(DtPart p, bool on)
        {
            // Null parts are ignored; the renderer is touched only when visibility actually
            // changes.
            if (p != null && p.on != on) { p.on = on; p.r.enabled = on; }
        }
        Material NewFurMat()
        {
            // Without the detail shader this falls back to the plain Fur shader. Both paths
            // register the material in _mats, so Dispose destroys it and FindTraceMats can find it
            // by its shader.
            var sh = _dtSh ? BuddyDetailKit.FurShader : null;
            if (sh == null) return NewMat("Fur");
            var m = new Material(sh); _mats.Add(m); return m;
        }
        void DetailFur(Material m)
        {
            // The detail uniforms are written only for the detail shader. The scar and grey
            // colours come from DetailColours, which Build runs before any fur is made.
            if (!_dtSh) return;
            if (_patOn)
            {
                m.SetTexture("_PatTex", _patTex);
                m.SetVector("_PatSt", _patSt);
                m.SetVector("_PatP", _patP);
            }
            else
            {
                // A non-positive markSize counts as 1. The shader gets the square, so a markSize
                // of 0.8 is written as 0.64.
                double ms = T.markSize > 0 ? T.markSize : 1;
                m.SetFloat("_MarkSz", (float)(ms * ms));
            }
            m.SetVector("_ScarC", _scarFreshC);
            m.SetVector("_ScarH", _scarHealC);
            m.SetVector("_GreyC", _greyC);
        }
        void BeginDetail()
        {
            // Resets the pattern state on every Build. With detail off, PatKind goes back to -1,
            // so Build skips the pattern block.
            _dtGeo = Detail != null && BuddyDetailKit.Enabled;
            _dtSh = _dtGeo && BuddyDetailKit.FurShader != null;
            _patOn = false;
            PatternInfo = null;
            if (!_dtGeo) { PatKind = -1; return; }
            PatKind = Detail.PatKind;
            PatHue = Detail.PatHue;
            PatFeed = Detail.PatFeed;
            PatKill = Detail.PatKill;
            PatScale = Detail.PatScale;
            PatContrast = Detail.PatContrast;
            // SetBody runs here, before any fur exists. Its scar change cannot reach the shaders
            // yet, so it only sets _scarDirty, and PoseDetail flushes it later.
            SetBody(Detail);
        }
        void BuildPattern()
        {
            _patOn = false;
            // Patterns need the detail shader and a kind of 1 or more. Kind 0 is a plain "no mark"
            // choice that Build handles itself.
            if (!_dtSh || PatKind < 1) return;
            float feed = PatFeed, kill = PatKill;
            bool canon;
            BuddyPattern pat;
            // A missing feed or kill falls back to the canonical pair for the kind. Otherwise
            // Resolve may snap the pair and reports through canon whether it did.
            if (feed <= 0f || kill <= 0f)
            {
                BuddyPattern.Canonical(PatKind, out feed, out kill);
                pat = BuddyPattern.Of(feed, kill);
                canon = false;
            }
            else pat = BuddyPattern.Resolve(feed, kill, PatKind, out canon);
            // A flat result leaves _patOn false, so the fur keeps the plain mark path.
            if (pat.Flat) return;
            _patTex = BuddyDetailKit.TextureOf(pat);
            // A scale of 0.05 or less counts as 1, and the result is clamped to 0.5..2. Example: 3
            // becomes 2, so the texture tiling is 0.36 / 2 = 0.18.
            float scale = Mathf.Clamp(PatScale > 0.05f ? PatScale : 1f, 0.5f, 2f);
            // The offset comes from a hash of the creature's cache key, so the same creature gets
            // the same pattern placement on every build, and an absent key hashes the empty
            // string.
            ulong h = DetailHash(T.cacheKey ?? "");
            // The low 16 bits give the U offset and the next 16 bits the V offset, each a fraction
            // in 0..1.
            float offU = (float)(h & 0xFFFFUL) / 65536f;
            float offV = (float)((h >> 16) & 0xFFFFUL) / 65536f;
            _patSt = new Vector4(0.36f / scale, offU, offV, 0f);
            // Two fixed thresholds, plus a contrast in 0.55..0.92. Example: PatContrast 0.5 gives
            // 0.735.
            _patP = new Vector4(0.46f, 0.58f, Mathf.Lerp(0.55f, 0.92f, Mathf.Clamp01(PatContrast)), 0f);
            _patOn = true;
            _pat = pat;
            PatternInfo = BuddyPattern.KIND_NAMES[pat.Kind] + " " + (pat.Coverage * 100f).ToString("0") + "%"
                + (canon ? " (canonical)" : "") + " x" + scale.ToString("0.0");
        }
        void DetailColours()
        {
            // Reads the coat HSL stored in Build. Fresh scars use a fixed red hue; healed scars
            // and grey use the coat hue with low saturation and high lightness.
            if (!_dtGeo) return;
            double hue = _hue, sat = _sat, lig = _lig;
            _scarFreshC = ThreeGeo.V4(ThreeGeo.Col(352, 0.72, 0.7));
            _scarHealC = ThreeGeo.V4(ThreeGeo.Col(hue, sat * 0.25, 0.86));
            _greyC = ThreeGeo.V4(ThreeGeo.Col(hue, sat * 0.12, Clamp(lig + 0.3, 0.58, 0.9)));
            _dtAsymCheek = (float)T.asymCheek;
            _dtAsymHorn = (float)T.asymHorn;
            // Maps the cheek trait from 0.25..0.95 onto a factor of 0.85..1.3. Example: cheek 0.6
            // gives t = 0.5 and a factor of 1.075.
            _dtCheekK = Mathf.Lerp(0.85f, 1.3f, Mathf.Clamp01((float)((T.cheek - 0.25) / 0.7)));
        }
        void BuildDetail()
        {
            // Runs at the end of Build, because it needs the eyes, hands, feet and horns to exist
            // already.
            if (!_dtGeo) return;
            double hue = _hue, sat = _sat, lig = _lig;
            // The brow's own colour, which ApplyAge later blends toward grey.
            _browC0 = _browM != null ? _browM.GetVector(IdColor) : Vector4.zero;
            _dtLimbalM = Basic(ThreeGeo.Col(B.irisHue, 0.85, 0.17));
            _dtFibreM = Basic(ThreeGeo.Col(B.irisHue2, 0.78, 0.7));
            _dtCollarM = Basic(ThreeGeo.Col(B.irisHue2, 0.88, 0.8));
            // Base colours of the three eye overlays, kept so the eye glow can blend away from
            // them and back.
            _dtLimbalC0 = _dtLimbalM.GetVector(IdColor);
            _dtFibreC0 = _dtFibreM.GetVector(IdColor);
            _dtCollarC0 = _dtCollarM.GetVector(IdColor);
            // The limbal, fibre and collar meshes are built once and shared by every eye.
            var limbalMesh = Keep(SphereBand(74f, 85f, 28, 2, 1f));
            var fibreMesh = Keep(FibreMesh(11, 41f, 70f, 0.03f, 0.13f));
            var collarMesh = Keep(SphereBand(38f, 52f, 24, 2, 1f));
            var lashM = T.lash ? Basic(ThreeGeo.Col(hue, sat * 0.5, 0.08)) : null;
            var lashMesh = T.lash ? Keep(ThreeGeo.Cylinder(0, 0.5, 1, 6)) : null;
            int ne = _eyes.Count;
            for (int o = 0; o < ne; o++)
            {
                var e = _eyes[o];
                var d = new DtEye { whiteR = e.w.GetComponent<MeshRenderer>() };
                d.limbal = DP("dtEye" + o + ".limbal", limbalMesh, _dtLimbalM, HeadG);
                d.fibre = DP("dtEye" + o + ".fibres", fibreMesh, _dtFibreM, HeadG);
                d.collar = DP("dtEye" + o + ".collar", collarMesh, _dtCollarM, HeadG);
                // The third of three eyes gets no lashes. side is 0 for a lone eye, -1 for the
                // first eye and +1 for any other.
                bool third = ne == 3 && o == 2;
                d.side = ne == 1 ? 0 : (o == 0 ? -1 : 1);
                if (T.lash && !third)
                {
                    // A lone eye gets six lashes, three fanned to each side; each eye of a pair
                    // gets three on its own side.
                    int nl = ne == 1 ? 6 : 3;
                    d.nL = nl;
                    for (int j = 0; j < nl; j++)
                        d.lash[j] = DP("dtEye" + o + ".lash" + j, lashMesh, lashM, HeadG);
                }
                _dtEyes.Add(d);
            }
            // Claws are clamped to 0..3. With none, no claw material or mesh is made, and AddPaw
            // then builds pads only.
            _dtClawN = Mathf.Clamp(T.claws, 0, 3);
            var padM = Toon(ThreeGeo.Col(B.blushHue, 0.55, Clamp(lig * 0.55 + 0.2, 0.45, 0.72)), 0, 1);
            var clawM = _dtClawN > 0 ? Toon(_toothC, 0, 1) : null;
            var clawMesh = _dtClawN > 0 ? Keep(ThreeGeo.Cylinder(0, 0.5, 1, 7)) : null;
            // Up to two hands and two feet. Null or missing entries are skipped.
            for (int u = 0; u < 2; u++)
            {
                if (u < _hands.Count && _hands[u] != null)
                    AddPaw(_hands[u], _kit.Mesh["hand"].bounds, false, padM, clawM, clawMesh);
                if (u < _feet.Count && _feet[u] != null)
                    AddPaw(_feet[u], _kit.Mesh["foot"].bounds, true, padM, clawM, clawMesh);
            }
            // Bands are clamped to 0..6. They need at least one horn and a readable horn profile;
            // if HornProfile fails, no bands are built.
            int bands = Mathf.Clamp(T.hornBands, 0, 6);
            if (bands > 0 && _horns.Count > 0 && HornProfile())
            {
                var bandM = Toon(ThreeGeo.Col(B.hornHue + 24, Math.Min(1, _sat * 0.95 + 0.05), 0.3), B.glow * 0.15, 1);
                var bandMesh = Keep(ThreeGeo.Torus(1, 0.2, 6, 20, Math.PI * 2));
                for (int x = 0; x < _horns.Count; x++)
                {
                    for (int y = 0; y < bands; y++)
                    {
                        // Places band y at a fraction between 0.16 and 0.80 of the horn from its
                        // broad end. Example with two bands: 0.32 × 8 = 2.56 gives bin 2, and 0.64
                        // × 8 = 5.12 gives bin 5.
                        int bin = Mathf.Clamp((int)((0.16f + 0.64f * (y + 0.5f) / bands) * 8f), 0, 7);
                        // The local axis is the centre difference across neighbouring bins,
                        // clamped at both ends. A zero-length difference falls back to +Y.
                        Vector3 ax = _hornC[Mathf.Min(7, bin + 1)] - _hornC[Mathf.Max(0, bin - 1)];
                        _dtBands.Add(new DtBand
                        {
                            p = DP("dtHornBand" + x + "." + y, bandMesh, bandM, HeadG),
                            horn = x, bin = bin,
                            axis = ax.sqrMagnitude > 1e-8f ? ax.normalized : Vector3.up
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Builds a ring on the unit sphere between polar angles phi0 and phi1 (degrees from +Z),
        /// with rows+1 rings of seg+1 vertices; the seam vertex is duplicated. Example: seg 28 and
        /// rows 2 give 87 vertices and 112 triangles.
        /// </summary>
        static Mesh SphereBand(float phi0, float phi1, int seg, int rows, float rad)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            for (int r = 0; r <= rows; r++)
            {
                float phi = Mathf.Lerp(phi0, phi1, (float)r / rows) * Mathf.Deg2Rad;
                for (int s = 0; s <= seg; s++)
                {
                    float th = (float)s / seg * (Mathf.PI * 2f);
                    var n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Sin(phi) * Mathf.Sin(th), Mathf.Cos(phi));
                    verts.Add(n * rad);
                    norms.Add(n);
                }
            }
            for (int r = 0; r < rows; r++)
            {
                for (int s = 0; s < seg; s++)
                {
                    // a and b are neighbours around the current ring; c and d are the same columns
                    // on the next ring. Two triangles fill each quad.
                    int a = r * (seg + 1) + s, b = a + 1, c = a + seg + 1, d = c + 1;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            }
            var m = new Mesh { name = "dt-band" };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }
        /// <summary>
        /// Builds n thin strips on the unit sphere. Each strip runs from its start angle to phi1 in
        /// four steps of two vertices and widens from hw0 to hw1 radians. Example: strip 1 of 11
        /// sits at angle (1 + 0.5/3) / 11 of a turn and starts at 41 + 1.6 = 42.6 degrees.
        /// </summary>
        static Mesh FibreMesh(int n, float phi0, float phi1, float hw0, float hw1)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // The modular terms shift the angle and the start of each strip by a fixed
                // pattern, so strips are irregular yet the same on every build.
                float th = (i + 0.5f * (i * 7 % 3) / 3f) / n * (Mathf.PI * 2f);
                float start = phi0 + 1.6f * (i * 5 % 4);
                int baseV = verts.Count;
                for (int s = 0; s <= 3; s++)
                {
                    float k = s / 3f;
                    float phi = Mathf.Lerp(start, phi1, k) * Mathf.Deg2Rad;
                    float hw = Mathf.Lerp(hw0, hw1, k);
                    for (int sg = -1; sg <= 1; sg += 2)
                    {
                        float a = th + sg * hw;
                        var v = new Vector3(Mathf.Sin(phi) * Mathf.Cos(a), Mathf.Sin(phi) * Mathf.Sin(a), Mathf.Cos(phi));
                        verts.Add(v * 1f);
                        norms.Add(v);
                    }
                }
                // Eight vertices per strip form three quads, six triangles in all.
                for (int q = 0; q < 3; q++)
                {
                    int a = baseV + q * 2, b = a + 1, c = a + 2, d = a + 3;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            }
            var m = new Mesh { name = "dt-fibres" };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }
        void AddPaw(Transform paw, Bounds b, bool foot, Material padM, Material clawM, Mesh clawMesh)
        {
            var p = new DtPaw { t = paw, b = b, foot = foot };
            // Pads are parented to the paw and follow it with no per-frame work. Claws hang from
            // Root and PosePaws places them every frame.
            p.pads = DP("dtPads" + _dtPaws.Count, Keep(PadMesh(b, foot)), padM, paw);
            if (clawM != null)
            {
                p.claws = new DtPart[_dtClawN];
                for (int d = 0; d < _dtClawN; d++)
                    p.claws[d] = DP("dtClaw" + _dtPaws.Count + "." + d, clawMesh, clawM, Root);
            }
            _dtPaws.Add(p);
        }
        // the shell's own silhouette: 8 vertex bins along the horn's up axis (broad end
        // first), each with a radial centre and radius. Returns false on a read miss.
        bool HornProfile()
        {
            // The whole read sits in a try block; any exception, for example a missing horn mesh,
            // returns false, and no bands are built.
            try
            {
                Vector3[] v = _kit.Mesh["horn"].vertices;
                if (v == null || v.Length < 8) return false;
                float yLo = float.MaxValue, yHi = float.MinValue;
                for (int i = 0; i < v.Length; i++) { if (v[i].y < yLo) yLo = v[i].y; if (v[i].y > yHi) yHi = v[i].y; }
                float h = Mathf.Max(1e-5f, yHi - yLo);
                float wLo = 0f, nLo = 0f, wHi = 0f, nHi = 0f;
                for (int i = 0; i < v.Length; i++)
                {
                    float t = (v[i].y - yLo) / h;
                    float d = Mathf.Sqrt(v[i].x * v[i].x + v[i].z * v[i].z);
                    // Compares the mean radius of the lowest 15% of the height with that of the
                    // top 15% to find which end is broad.
                    if (t < 0.15f) { wLo += d; nLo++; } else if (t > 0.85f) { wHi += d; nHi++; }
                }
                bool narrowTop = (nLo > 0 ? wLo / nLo : 0f) >= (nHi > 0 ? wHi / nHi : 0f);
                var acc = new Vector3[8]; var cnt = new int[8];
                for (int i = 0; i < v.Length; i++)
                {
                    float t = (v[i].y - yLo) / h;
                    // When the top is broader, t is flipped so that bin 0 is always the broad end.
                    if (!narrowTop) t = 1f - t;
                    int b = Mathf.Clamp((int)(t * 8f), 0, 7);
                    acc[b] += v[i]; cnt[b]++;
                }
                for (int b = 0; b < 8; b++)
                {
                    // An empty bin copies the previous centre and takes 0.8 of the previous
                    // radius; an empty first bin starts at the origin with radius 0.1.
                    if (cnt[b] == 0) { _hornC[b] = b > 0 ? _hornC[b - 1] : Vector3.zero; _hornR[b] = b > 0 ? _hornR[b - 1] * 0.8f : 0.1f; continue; }
                    Vector3 c = acc[b] / cnt[b]; _hornC[b] = c;
                    float w = 0f;
                    for (int i = 0; i < v.Length; i++)
                    {
                        float t = (v[i].y - yLo) / h;
                        if (!narrowTop) t = 1f - t;
                        if (Mathf.Clamp((int)(t * 8f), 0, 7) != b) continue;
                        float x = v[i].x - c.x, z = v[i].z - c.z;
                        w += Mathf.Sqrt(x * x + z * z);
                    }
                    // Bin radius is the mean horizontal distance from the bin centre, widened by
                    // 12% so a band sits just outside the shell.
                    _hornR[b] = w / cnt[b] * 1.12f;
                }
                return true;
            }
            catch { return false; }
        }
        // four pads: each a sphere placed on the paw's own ellipsoid at a radial direction,
        // sunk half its depth into the surface.
        Mesh PadMesh(Bounds b, bool foot)
        {
            // The bounds are treated as an ellipsoid with semi-axes equal to the extents. Pad
            // sizes are fractions of the mean extent.
            var c = b.center; var e = b.extents; float mean = (e.x + e.y + e.z) / 3f;
            Vector3[] d = foot
                ? new Vector3[] { new Vector3(0, 1, -.15f), new Vector3(-.5f, .8f, .55f), new Vector3(0, .85f, .72f), new Vector3(.5f, .8f, .55f) }
                : new Vector3[] { new Vector3(0, -.14f, 1), new Vector3(-.6f, .42f, 1), new Vector3(0, .6f, 1), new Vector3(.6f, .42f, 1) };
            float[] px = foot ? new float[] { .30f, .13f, .14f, .13f } : new float[] { .30f, .14f, .15f, .14f };
            float[] py = foot ? new float[] { .36f, .12f, .13f, .12f } : new float[] { .24f, .13f, .14f, .13f };
            var ci = new CombineInstance[4];
            for (int i = 0; i < 4; i++)
            {
                Vector3 u = d[i].normalized;
                // Scale that brings direction u onto the ellipsoid surface. With extents (1,1,1),
                // s is 1 and the anchor is c + u.
                float s = Mathf.Sqrt(u.x * u.x / (e.x * e.x) + u.y * u.y / (e.y * e.y) + u.z * u.z / (e.z * e.z));
                Vector3 anchor = c + u / s;                 // surface point at the radial direction
                // The gradient of the ellipsoid equation at the anchor gives the outward normal.
                Vector3 nrm = new Vector3(u.x / (e.x * e.x), u.y / (e.y * e.y), u.z / (e.z * e.z)).normalized;  // outward normal
                float lenZ = mean * 0.085f;
                // The up hint switches to +Z when the normal is nearly vertical, so LookRotation
                // always gets a non-parallel up vector.
                var rt = Quaternion.LookRotation(nrm, Mathf.Abs(Vector3.Dot(nrm, Vector3.up)) > 0.9f ? Vector3.forward : Vector3.up);
                ci[i].mesh = _sph;
                // Each pad is centred 55% of its depth inside the surface, so only a flattened cap
                // shows.
                ci[i].transform = Matrix4x4.TRS(anchor - nrm * (lenZ * 0.55f),
                    rt, new Vector3(px[i] * mean, py[i] * mean, lenZ));
            }
            var m = new Mesh { name = "dt-pads" };
            // The four transformed spheres merge into one mesh in the paw's local space.
            m.CombineMeshes(ci, true, true);
            m.RecalculateBounds();
            return m;
        }

        void PoseDetail(Rig rig, BuddyState S)
        {
            // Order matters: age colours, then the pending slit flush, then the scar marks that
            // read the flushed _scarSh flags.
            if (!_dtGeo) return;
            float rH = (float)rig.rH;
            ApplyAge();
            if (_scarDirty) ApplyShaderScars();
            PoseScars(rig);
            // Asymmetry multiplies the horn scales that Pose wrote earlier in the same call.
            // Example: asymHorn 0.05 gives k of 0.8 and 1.2 in length and 0.9 and 1.1 in width.
            if (_horns.Count == 2 && Mathf.Abs(_dtAsymHorn) > 0.0001f)
            {
                for (int c = 0; c < 2; c++)
                {
                    float k = 1f + (c == 0 ? -1f : 1f) * _dtAsymHorn * 4f;
                    var ho = _horns[c];
                    var s = ho.localScale;
                    ho.localScale = new Vector3(s.x * (1f + (k - 1f) * 0.5f), s.y * k, s.z * (1f + (k - 1f) * 0.5f));
                }
            }
            if (_cheekL != null)
            {
                // Example: asymCheek 0.02 scales the left cheek by 0.9 and the right by 1.1 of the
                // base cheek factor; depth is left alone.
                float kl = _dtCheekK * (1f - _dtAsymCheek * 5f);
                float kr = _dtCheekK * (1f + _dtAsymCheek * 5f);
                var l = _cheekL.localScale;
                _cheekL.localScale = new Vector3(l.x * kl, l.y * kl, l.z);
                var r = _cheekR.localScale;
                _cheekR.localScale = new Vector3(r.x * kr, r.y * kr, r.z);
            }
            int ne = Mathf.Min(_dtEyes.Count, _eyes.Count);
            for (int k = 0; k < ne; k++)
            {
                var d = _dtEyes[k];
                var e = _eyes[k];
                // The overlays follow the eye white's renderer, which the face code hides for
                // closed or squinting eyes.
                bool open = d.whiteR != null && d.whiteR.enabled;
                DVis(d.limbal, open);
                DVis(d.fibre, open);
                DVis(d.collar, open);
                if (open)
                {
                    // While the eye is open, the overlays copy the iris transforms and are scaled
                    // up very slightly so they draw just outside the iris shells.
                    d.limbal.t.localPosition = e.ir.localPosition;
                    d.limbal.t.localScale = e.ir.localScale * 1.006f;
                    d.fibre.t.localPosition = e.ir.localPosition;
                    d.fibre.t.localScale = e.ir.localScale * 1.008f;
                    d.collar.t.localPosition = e.ir2.localPosition;
                    d.collar.t.localScale = e.ir2.localScale * 1.008f;
                }
                PoseLashes(d, e, open);
            }
            // Same blend as ApplyFx uses for the base eye. The limbal ring moves toward half the
            // glow colour and the fibres and collar toward the full colour.
            if (EyeGlowK != _dtGlowSet)
            {
                float wk = Mathf.Clamp01(EyeGlowK);
                var warm = new Vector4(EyeGlowColor.r, EyeGlowColor.g, EyeGlowColor.b, 1f);
                _dtLimbalM.SetVector(IdColor, Vector4.Lerp(_dtLimbalC0, warm * 0.5f, wk));
                _dtFibreM.SetVector(IdColor, Vector4.Lerp(_dtFibreC0, warm, wk));
                _dtCollarM.SetVector(IdColor, Vector4.Lerp(_dtCollarC0, warm, wk));
                _dtGlowSet = EyeGlowK;
            }
            PosePaws(rH);
            PoseBands();
        }
        void PoseLashes(DtEye d, Eye3 e3, bool open)
        {
            // For six lashes, indices 0 to 2 fan left and 3 to 5 fan right. For three lashes, all
            // follow the eye's side, and a side of 0 counts as right.
            int nl = d.nL;
            for (int j = 0; j < nl; j++)
            {
                var p = d.lash[j];
                if (p == null) continue;
                DVis(p, open);
                if (!open) continue;
                int row = nl == 6 ? j % 3 : j;
                float sgn = nl == 6 ? (j < 3 ? -1f : 1f) : (d.side == 0 ? 1f : d.side);
                // Rows sit at 30, 58 and 84 degrees from straight down around the eye white.
                float deg = row == 0 ? 30f : row == 1 ? 58f : 84f;
                float ang = deg * Mathf.Deg2Rad;
                Vector3 c = e3.w.localPosition;
                float r = e3.w.localScale.x;
                var u = new Vector3(sgn * Mathf.Sin(ang), -Mathf.Cos(ang), 0f);
                // The root sits just outside the white's radius and slightly forward. The
                // cylinder's centre is placed half its length along dir, so its base touches the
                // root.
                Vector3 root = c + u * (r * 1.05f) + new Vector3(0f, 0f, r * 0.1f);
                Vector3 dir = new Vector3(u.x, u.y - 0.25f, 0.35f).normalized;
                // Outer rows are longer. Example: radius 1 gives lengths 0.48, 0.58 and 0.68.
                float len = r * (0.48f + 0.1f * row);
                float th = r * 0.17f;
                p.t.localRotation = Quaternion.FromToRotation(UpV, dir);
                p.t.localScale = new Vector3(th, len, th);
                p.t.localPosition = root + dir * (len * 0.5f);
            }
        }
        void PosePaws(float rH)
        {
            for (int a = 0; a < _dtPaws.Count; a++)
            {
                var pw = _dtPaws[a];
                // Paws with no claws are skipped.
                if (pw.claws == null) continue;
                Quaternion q = pw.t.localRotation;
                Vector3 s = pw.t.localScale;
                // Rebuilds the paw ellipsoid in Root space from the paw's own position, rotation
                // and scale, because the claws hang from Root and not from the paw.
                Vector3 c = pw.t.localPosition + q * Vector3.Scale(pw.b.center, s);
                Vector3 e = new Vector3(Mathf.Abs(pw.b.extents.x * s.x), Mathf.Abs(pw.b.extents.y * s.y), Mathf.Abs(pw.b.extents.z * s.z));
                int nc = pw.claws.Length;
                for (int h = 0; h < nc; h++)
                {
                    // Claws spread evenly around the paw's middle. Example: three foot claws get
                    // offsets -0.5, 0 and 0.5.
                    float off = (h - (nc - 1) * 0.5f) * (pw.foot ? 0.5f : 0.46f);
                    Vector3 u = (pw.foot ? new Vector3(off, 0.3f, 1f) : new Vector3(off * 0.9f, 0.38f, 1f)).normalized;
                    float k = Mathf.Sqrt(u.x * u.x / (e.x * e.x) + u.y * u.y / (e.y * e.y) + u.z * u.z / (e.z * e.z));
                    Vector3 anchor = c + q * (u / k);
                    Vector3 dir = (q * new Vector3(off * 0.5f, 0.45f, 1f)).normalized;
                    // Claw length scales with head radius and paw size; width is 34% of length.
                    float len = rH * 0.12f * (float)B.pawSize;
                    float wd = len * 0.34f;
                    var cl = pw.claws[h];
                    cl.t.localRotation = Quaternion.FromToRotation(UpV, dir);
                    cl.t.localScale = new Vector3(wd, len, wd);
                    // The base is sunk 12% of the length into the paw surface before centring the
                    // cylinder along dir.
                    cl.t.localPosition = anchor - dir * (len * 0.12f) + dir * (len * 0.5f);
                }
            }
        }
        void PoseBands()
        {
            for (int a = 0; a < _dtBands.Count; a++)
            {
                var bd = _dtBands[a];
                var ho = _horns[bd.horn];
                Vector3 s = ho.localScale;
                Quaternion q = ho.localRotation;
                // The bin centre is taken through the horn's current position, rotation and scale.
                // Bands and horns share HeadG, so no other space change is needed.
                Vector3 c = ho.localPosition + q * Vector3.Scale(_hornC[bd.bin], s);
                Vector3 ax = Vector3.Scale(bd.axis, s).normalized;
                // Radius uses the larger horizontal horn scale plus 4%. The band scale is uniform,
                // and the torus's +Z is turned onto the horn axis.
                float r = _hornR[bd.bin] * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) * 1.04f;
                bd.p.t.localPosition = c;
                bd.p.t.localRotation = q * Quaternion.FromToRotation(Vector3.forward, ax);
                bd.p.t.localScale = new Vector3(r, r, r);
            }
        }
        static float Smooth(float a, float b, float x)
        {
            // Smoothstep between a and b. Example: Smooth(0.7, 1, 0.85) is 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
        void SetAgeDetail(float lifeF)
        {
            _lifeF = Mathf.Clamp01(lifeF);
            // AgeK stays 0 until life 0.7 and reaches 0.14 at 1. Example: life 0.85 gives 0.07.
            AgeK = 0.14f * Smooth(0.7f, 1f, _lifeF);
        }
        void ApplyAge()
        {
            // Skips the work when the life fraction has not changed since the last write.
            if (_lifeF == _lifeSet) return;
            _lifeSet = _lifeF;
            // Grey runs from 0 at life 0.45 to 0.92 at 0.85. Only the head shells receive it, and
            // only when the detail shader is on.
            float grey = 0.92f * Smooth(0.45f, 0.85f, _lifeF);
            if (_dtSh)
                for (int i = 0; i < _headMats.Count; i++) _headMats[i].SetFloat("_Grey", grey);
            if (_browM != null)
            {
                // The brow colour moves up to 85% of the way toward the grey colour, starting at
                // life 0.4 and complete at 0.8.
                float k = 0.85f * Smooth(0.4f, 0.8f, _lifeF);
                var g = new Vector4(_greyC.x, _greyC.y, _greyC.z, 1f);
                _browM.SetVector(IdColor, Vector4.Lerp(_browC0, g, k));
            }
        }
        bool ScarInShader(int i)
        {
            return _dtSh && i >= 0 && i < _scarSh.Length && _scarSh[i];
        }
        static Vector3 ScarUnit(BuddyScar sc, bool head)
        {
            // TexU picks longitude: a full turn on the torso, and an arc starting at 0.7 rad on
            // the head. TexV picks latitude within ±1.3 rad, scaled by 0.8 on the head. Example:
            // torso TexV 255 gives +1.3 rad.
            float u = sc.TexU / 255f;
            float lat = (sc.TexV / 255f - 0.5f) * 2.6f * (head ? 0.8f : 1f);
            float lon = head ? 0.7f + u * 4.8831997f : u * 6.2832f;
            float sl = Mathf.Sin(lon), cl = Mathf.Cos(lon);
            float sa = Mathf.Sin(lat), ca = Mathf.Cos(lat);
            return new Vector3(sl * ca, sa, cl * ca);
        }
        void SlitOf(BuddyScar sc, bool head, Bounds gb, out Vector4 P, out Vector4 Tg)
        {
            Vector3 u = ScarUnit(sc, head);
            Vector3 ext = gb.extents;
            // Scaling a unit direction by the extents puts the point exactly on the bounds
            // ellipsoid.
            Vector3 c = gb.center + Vector3.Scale(u, ext);
            Vector3 nrm = new Vector3(u.x / Mathf.Max(0.0001f, ext.x), u.y / Mathf.Max(0.0001f, ext.y), u.z / Mathf.Max(0.0001f, ext.z)).normalized;
            // Any up hint that is not parallel to the normal builds a tangent frame at the point.
            Vector3 up = Mathf.Abs(nrm.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 t1 = Vector3.Cross(nrm, up).normalized;
            Vector3 t2 = Vector3.Cross(nrm, t1);
            // The slit angle is a fixed mix of the scar's bytes, taken modulo 180 degrees.
            // Example: TexU 10, TexV 20 and Part 0 give 650 mod 180 = 110 degrees.
            float ang = (sc.TexU * 31 + sc.TexV * 17 + sc.Part * 13) % 180 * Mathf.Deg2Rad;
            Vector3 dir = t1 * Mathf.Cos(ang) + t2 * Mathf.Sin(ang);
            float mean = (ext.x + ext.y + ext.z) / 3f;
            float sz = Mathf.Sqrt(Mathf.Max(0f, sc.Size));
            // Width is capped at 0.12 of the mean extent. Example: Size 4 gives 0.04 + 0.044 =
            // 0.084.
            float w = Mathf.Min(0.12f, 0.04f + 0.022f * sz) * mean;
            bool healed = sc.Healed >= 0L;
            // A fresh slit reaches 3 widths; a healed one reaches 2.31 widths (4.2 × 0.55), with a
            // negative width in T.w that marks it healed.
            P = new Vector4(c.x, c.y, c.z, (healed ? 4.2f : 3f) * w * (healed ? 0.55f : 1f));
            Tg = new Vector4(dir.x, dir.y, dir.z, healed ? -w * 0.55f : w);
        }
        void ApplyShaderScars()
        {
            // The flag is cleared even without the detail shader, so callers do not try again each
            // frame.
            _scarDirty = false;
            if (!_dtSh) return;
            for (int i = 0; i < _scarSh.Length; i++) _scarSh[i] = false;
            for (int i = 0; i < 4; i++)
            {
                // Every slot is cleared to a zero centre and reach with a +X direction, so unused
                // slots contribute nothing.
                _scP[i] = Vector4.zero;
                _scT[i] = new Vector4(1f, 0f, 0f, 0f);
                _bdP[i] = Vector4.zero;
                _bdT[i] = new Vector4(1f, 0f, 0f, 0f);
            }
            int nh = 0, nb = 0;
            // Walks from the newest scar back, so when a region has more than four slit scars, the
            // most recent four get the slots.
            for (int i = _scarN - 1; i >= 0; i--)
            {
                var sc = _scars[i];
                // Only Kind 0 scars become slits. Other kinds, and any overflow, stay as mark
                // objects drawn by PoseScars.
                if (sc.Kind != 0) continue;
                // Part 0 is the head and parts 1 to 4 are the torso; each region needs its fur
                // materials to exist.
                if (sc.Part == 0 && nh < 4 && _headMats.Count > 0)
                {
                    SlitOf(sc, true, _headGeoB, out _scP[nh], out _scT[nh]);
                    nh++;
                    _scarSh[i] = true;
                }
                else if (sc.Part >= 1 && sc.Part <= 4 && nb < 4 && _torsoMats.Count > 0)
                {
                    SlitOf(sc, false, _torsoGeoB, out _bdP[nb], out _bdT[nb]);
                    nb++;
                    _scarSh[i] = true;
                }
            }
            for (int m = 0; m < _headMats.Count; m++)
                for (int k = 0; k < 4; k++)
                {
                    _headMats[m].SetVector(IdScarP[k], _scP[k]);
                    _headMats[m].SetVector(IdScarT[k], _scT[k]);
                }
            for (int m = 0; m < _torsoMats.Count; m++)
                for (int k = 0; k < 4; k++)
                {
                    _torsoMats[m].SetVector(IdScarP[k], _bdP[k]);
                    _torsoMats[m].SetVector(IdScarT[k], _bdT[k]);
                }
        }
        public void SetBody(BuddyDetail d)
        {
            // Does nothing unless detail geometry is on. d.Scars must hold at least ScarCount
            // entries, up to the 16 kept here.
            if (d == null || !_dtGeo) return;
            SetAgeDetail(d.LifeF);
            _limp = Mathf.Clamp01(d.Limp);
            int n = Mathf.Clamp(d.ScarCount, 0, 16);
            // A scar set counts as changed when its count differs or any kept scar differs by
            // SameScar.
            bool changed = n != _scarN;
            for (int i = 0; i < n; i++)
            {
                if (!changed && !SameScar(_scars[i], d.Scars[i])) changed = true;
                _scars[i] = d.Scars[i];
            }
            _scarN = n;
            if (changed)
            {
                _scarDirty = true;
                // The slots are rebuilt at once only when head shells exist; otherwise the dirty
                // flag waits for PoseDetail or PrintSlits.
                if (_dtSh && _headMats.Count > 0) ApplyShaderScars();
            }
        }
        static bool SameScar(BuddyScar a, BuddyScar b)
        {
            // Knit and Size are compared with small tolerances, so tiny float drift does not force
            // a slit rebuild.
            return a.Part == b.Part && a.TexU == b.TexU && a.TexV == b.TexV && a.Healed == b.Healed && a.Kind == b.Kind
                && Mathf.Abs(a.Knit - b.Knit) < 0.001f && Mathf.Abs(a.Size - b.Size) < 0.0001f;
        }
        static ulong DetailHash(string s)
        {
            // Folds each character in with xor and multiply, lowering ASCII capitals first so the
            // key is case-insensitive for A to Z. A final xor-shift and multiply mix spreads
            // nearby keys apart.
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 'A' && c <= 'Z') c = (char)(c + 32);
                h ^= c;
                h *= 1099511628211UL;
            }
            ulong z = h ^ 5903417615417865377UL;
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            return z ^ (z >> 31);
        }
        void MassPoint(Transform mass, Bounds gb, BuddyScar sc, bool head, out Vector3 p, out Vector3 n)
        {
            Vector3 u = ScarUnit(sc, head);
            Vector3 ext = gb.extents;
            Vector3 c = gb.center + Vector3.Scale(u, ext);
            Vector3 nrm = new Vector3(u.x / Mathf.Max(0.0001f, ext.x), u.y / Mathf.Max(0.0001f, ext.y), u.z / Mathf.Max(0.0001f, ext.z)).normalized;
            // The surface point is found in the mass part's own space, taken to world space, then
            // into Root space, where the scar marks live.
            p = Root.InverseTransformPoint(mass.TransformPoint(c));
            n = Root.InverseTransformDirection(mass.TransformDirection(nrm)).normalized;
        }
        void ScarPoint(Rig rig, BuddyScar sc, out Vector3 p, out Vector3 n)
        {
            // TexV also serves as the position along a limb or the tail.
            float v = sc.TexV / 255f;
            if (sc.Part == 0 && _head != null) { MassPoint(_head, _headGeoB, sc, true, out p, out n); return; }
            if (sc.Part >= 1 && sc.Part <= 4 && _torso != null) { MassPoint(_torso, _torsoGeoB, sc, false, out p, out n); return; }
            // Parts 10 and 11 are arms and 12 and 13 legs; even numbers are side 0. The joints
            // come from _armJ and _legJ, which Pose writes only when detail is on.
            if (sc.Part >= 10 && sc.Part <= 13)
            {
                bool leg = sc.Part >= 12;
                int side = (sc.Part - 10) & 1;
                Vector3[] j = leg ? _legJ : _armJ;
                Vector3 j0 = j[side * 3], j1 = j[side * 3 + 1], j2 = j[side * 3 + 2];
                // The first half of v runs from shoulder or hip to elbow or knee, the second half
                // onward. Example: v 0.75 is the midpoint of the lower segment.
                Vector3 at = v < 0.5f ? Vector3.Lerp(j0, j1, v * 2f) : Vector3.Lerp(j1, j2, (v - 0.5f) * 2f);
                n = new Vector3(side == 0 ? -1f : 1f, 0f, 0.3f).normalized;
                // Offset outward by 0.9 of the limb width, using the rig's width or a height-based
                // fallback.
                p = at + n * (float)(leg ? Or(rig.lgw, rig.Ht * 0.055) : Or(rig.awv, rig.Ht * 0.04)) * 0.9f;
                return;
            }
            if (_tail.Count > 0)
            {
                // Picks a tail segment from v; v of 1 is clamped to the last segment.
                int i = Mathf.Min(_tail.Count - 1, (int)(v * _tail.Count));
                n = Vector3.up * -1f;
                p = _tail[i].localPosition + n * (_tail[i].localScale.x * 0.9f);
                return;
            }
            if (_torso != null)
            {
                // Any other part falls back to the torso at the highest latitude (TexV 255),
                // keeping the scar's longitude.
                var alt = new BuddyScar { Part = 1, TexU = sc.TexU, TexV = 255 };
                MassPoint(_torso, _torsoGeoB, alt, false, out p, out n);
                return;
            }
            // With no head, torso or tail, the mark sits at Root's origin facing +Z.
            p = Vector3.zero;
            n = Vector3.forward;
        }
        void PoseScars(Rig rig)
        {
            // Mark objects are made on demand as scar counts grow. Each is a sphere in BasicAlpha
            // at queue 3025 and joins the tint list so fx tints reach it.
            while (_scarM.Count < _scarN)
            {
                var m = NewMat("BasicAlpha");
                m.renderQueue = 3025;
                BuddyLook.FrontSide(m, false);
                _scarM.Add(new ScarMark { t = Part("dtScar" + _scarM.Count, _sph, m, Root), m = m });
                _tintMats.Add(m);
            }
            for (int c = 0; c < _scarM.Count; c++)
            {
                var sm = _scarM[c];
                // Marks beyond the scar count, and marks for scars already drawn as slits, are
                // hidden.
                if (c >= _scarN || ScarInShader(c)) { Show(sm.t, false); continue; }
                Show(sm.t, true);
                var sc = _scars[c];
                bool healed = sc.Healed >= 0L;
                ScarPoint(rig, sc, out Vector3 p, out Vector3 nrm);
                if (sc.Kind != 0) { PoseWound(rig, sm, sc, c, p, nrm); continue; }
                // Mark radius scales with height, capped at 0.04 Ht. Example: Size 16 gives 0.012
                // + 0.016 = 0.028 Ht.
                float r = (float)rig.Ht * Mathf.Min(0.04f, 0.012f + 0.004f * Mathf.Sqrt(Mathf.Max(0f, sc.Size)));
                sm.t.localPosition = p + nrm * (r * 0.1f);
                sm.t.localRotation = Quaternion.LookRotation(nrm, Mathf.Abs(Vector3.Dot(nrm, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up);
                // A healed scar is a thin vertical streak; a fresh one is a round, flattened disc.
                sm.t.localScale = healed ? new Vector3(r * 0.3f, r * 1.7f, r * 0.15f) : new Vector3(r, r, r * 0.35f);
                // These colours match the fresh and healed colours DetailColours gives the shader
                // slits.
                Vector4 col = ThreeGeo.V4(healed ? ThreeGeo.Col(_hue, _sat * 0.25, 0.86) : ThreeGeo.Col(352, 0.72, 0.7));
                col.w = healed ? 0.72f : 0.92f;
                sm.m.SetVector(IdColor, col);
            }
        }
        void PoseWound(Rig rig, ScarMark sm, BuddyScar sc, int i, Vector3 p, Vector3 nrm)
        {
            // knit runs from 0 (open wound) to 1 (healed); it shortens the mark, stops the flicker
            // and shifts the colour.
            float knit = Mathf.Clamp01(sc.Knit);
            float now = Time.time;
            float seed = sc.TexU * 0.071f + sc.TexV * 0.113f + i * 1.7f;
            float r = (float)rig.Ht * Mathf.Min(0.05f, 0.014f + 0.005f * Mathf.Sqrt(Mathf.Max(0f, sc.Size)));
            // A pseudo-random fraction that changes 7 times a second, offset per scar by seed.
            float flick = Mathf.Sin(Mathf.Floor(now * 7f + seed) * 12.9898f + seed) * 43758.547f;
            flick -= Mathf.Floor(flick);
            // When the fraction exceeds 0.72, the wound dims by 55% × (1 - knit). Example: knit 0
            // gives a pulse of 1 or 0.45; knit 1 never dims.
            float pulse = 1f - (1f - knit) * 0.55f * (flick > 0.72f ? 1f : 0f);
            // Kind 2 is short and wide; other kinds are long and thin. Length shrinks by 65% as
            // knit reaches 1.
            float len = (sc.Kind == 2 ? 1.1f : 2.2f) * (1f - 0.65f * knit);
            float wid = sc.Kind == 2 ? 0.9f : 0.22f;
            float tilt = (sc.TexU / 255f - 0.5f) * 1.6f + (1f - knit) * (flick - 0.5f) * 0.25f;
            sm.t.localPosition = p + nrm * (r * 0.12f);
            var look = Quaternion.LookRotation(nrm, Mathf.Abs(Vector3.Dot(nrm, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up);
            sm.t.localRotation = look * Quaternion.Euler(0f, 0f, tilt * 57.29578f);
            sm.t.localScale = new Vector3(r * wid, r * len, r * 0.12f);
            Vector3 c;
            // Kind 2 picks one of two palettes by TexU; other kinds shift hue from 186 to 46 and
            // lose saturation as they knit.
            if (sc.Kind == 2)
                c = sc.TexU > 127 ? ThreeGeo.Col(28, 0.95, 0.62 + 0.2 * knit) : ThreeGeo.Col(195, 0.6, 0.78 + 0.15 * knit);
            else
                c = ThreeGeo.Col(Mathf.Lerp(186f, 46f, knit), Mathf.Lerp(0.95f, 0.55f, knit), 0.7 + 0.22 * knit);
            Vector4 col = ThreeGeo.V4(c);
            // Alpha runs from 0.55 to 0.95 with the pulse, and kind 3 is a further 10% fainter.
            col.w = (0.55f + 0.4f * pulse) * (sc.Kind == 3 ? 0.9f : 1f);
            sm.m.SetVector(IdColor, col);
        }

        /// <summary>
        /// When Shells equals this value, FurredMesh divides the layer index by 20 directly.
        /// </summary>
        public const int SHELLS = 20;

        /// <summary>
        /// Lazily built state for the expression-driven face. The last* fields cache the inputs of
        /// each procedural mesh so it is rebuilt only on change, and vis and eyeVis mirror what
        /// Show last applied.
        /// </summary>
        sealed class FaceParts
        {
            public Transform line, cav, teethT, teethB, tongue, sweat, sweatHl;
            public FaceGeo.Line lineGeo;
            public FaceGeo.Cavity cavGeo;
            public FaceGeo.Band bandT, bandB;
            public FaceGeo.EyeLow lowGeo;
            public MouthShape lastLine, lastCav;
            public bool lineBuilt, cavBuilt;
            public Transform[] lidLo, arc, well, tearS, tearD;
            public Mesh arcMesh;
            public float lastLower = -1f, lastTeethH = -1f, lastGritH = -1f;
            public bool[] vis = new bool[16];
            public bool[,] eyeVis;
            public Material tongueM, tearM, bandM, cavM;
        }

        sealed class Eye3 { public Transform rm, w, ir, ir2, pu, hl, hl2, lid; }
        sealed class Ear3 { public Transform g, m; }
        sealed class Ant3 { public Transform s, t; }

        /// <summary>
        /// Fur uniforms computed once per Build and shared by every furred mesh.
        /// </summary>
        struct FurU
        {
            public float len, cell, w, droop, tipK, alphaK, rimK, markK, stitch, scan, wire;
            public Vector3 cTop, cBot, cTip, markC, glowC;
        }

        readonly List<Material> _mats = new List<Material>();
        readonly List<Mesh> _meshes = new List<Mesh>();
        FaceParts _fp;
        Material _hlM, _darkM, _lidM, _blushM;
        Vector3 _blushC, _toothC;
        readonly List<Eye3> _eyes = new List<Eye3>();
        readonly List<Transform> _brows = new List<Transform>();   // one per eye
        readonly List<Ear3> _ears = new List<Ear3>();
        readonly List<Transform> _horns = new List<Transform>();
        readonly List<Transform> _tail = new List<Transform>();
        readonly List<Transform> _crest = new List<Transform>();
        readonly List<Transform> _wings = new List<Transform>();
        readonly List<Ant3> _antenna = new List<Ant3>();
        readonly List<Transform[]> _armSegs = new List<Transform[]>();   // upper, lower
        readonly List<Transform[]> _legSegs = new List<Transform[]>();   // upper, lower
        readonly List<Transform> _hands = new List<Transform>();
        readonly List<Transform> _feet = new List<Transform>();
        readonly List<Transform> _fangs = new List<Transform>();
        readonly List<Transform> _teethRow = new List<Transform>();
        readonly List<Material> _torsoMats = new List<Material>();
        /// <summary>
        /// Written by Pose for each side, in Root space, only when detail is on; ScarPoint reads
        /// them for limb scars.
        /// </summary>
        readonly Vector3[] _armJ = new Vector3[6], _legJ = new Vector3[6];   // shoulder/elbow/hand and hip/knee/foot per side
        public Vector3 ColAccent, ColGlow, ColBody;
        public Vector3 ReachHand { get; private set; }                 // the reaching arm's hand, body space
        public Vector3 HeadPos { get; private set; }                   // head centre, body space
        public float StepScale = 1f;                                   // limb cadence
        public float ReachK;                                           // 0..1: swing the near arm toward ReachLocal
        public Vector3 ReachLocal;                                     // the contact point, body space
        public float HeartFx;                                          // heart scale add (state, not appearance)
        public const float REACH_STRETCH = 1.35f;                      // max arm extension
        /// <summary>
        /// Per-arm reach targets in body space. ArmK (0..1) blends each arm toward its target in
        /// Pose.
        /// </summary>
        public readonly Vector3[] ArmTarget = new Vector3[2];
        public readonly float[] ArmK = new float[2];
        /// <summary>
        /// Outputs written by Pose: hand position after IK, the rest hand position before IK, and
        /// the shoulder position.
        /// </summary>
        public readonly Vector3[] HandPos = new Vector3[2];
        public readonly Vector3[] HandRest = new Vector3[2];
        public readonly Vector3[] ShoulderPos = new Vector3[2];
        public double StrideLocal;
        public float HeadTurn;

        readonly List<Material> _tintMats = new List<Material>();      // faces + eye shine — the fx tint
        List<Material> _furMats;                                       // the fur materials — the trace's target
        Material _footMat, _handMat;                                   // mud target: the two pads
        Vector4 _footC0, _handC0;                                      // the pads' own colour, restored when the trace clears
        bool _traceOn;
        Vector4 _traceSet, _traceSnowSet;                              // last pushed _Trace / _TraceSnow
        float _mudSet;                                                 // last mud amount pushed into the pads (0 = clean)
        static readonly Vector4 TraceMud = new Vector4(0.19f, 0.13f, 0.09f, 1f);
        static readonly int IdFxLitCol = Shader.PropertyToID("_FxLitCol"); // torch glow colour on the body
        static readonly int IdFxLitDir = Shader.PropertyToID("_FxLitDir"); // torch light direction, world, outward
        static readonly int IdTrace = Shader.PropertyToID("_Trace");
        static readonly int IdTraceSnow = Shader.PropertyToID("_TraceSnow");
        static readonly int IdFxMul = Shader.PropertyToID("_FxMul"), IdFxAdd = Shader.PropertyToID("_FxAdd");
        static readonly int IdColor = Shader.PropertyToID("_Color");
        Transform _torso, _head, _belly, _heart, _smile, _openMouth, _cheekL, _cheekR, _shadow;
        Material _heartMat, _shadowMat;
        /// <summary>
        /// Pupil tables are indexed by B.pupil (0..2) and ear tables by B.ear (0..4); ApplyPreview
        /// keeps preview values inside those ranges. Ear entry 4 has zero size and Pose hides that
        /// ear.
        /// </summary>
        static readonly double[] PUPIL_SX = { 1.0, 0.42, 1.3 }, PUPIL_SY = { 1.0, 1.15, 0.88 };
        static readonly double[] EAR_SX = { 0.72, 1.15, 0.62, 0.85, 0.0 };
        static readonly double[] EAR_SY = { 1.08, 0.68, 1.75, 0.8, 0.0 };
        static readonly double[] EAR_ROT = { 0.0, 0.55, 0.12, 0.2, 0.0 };
        Mesh _sph, _torus, _circle, _plane, _stalk, _cone;
        static readonly int IdOpacity = Shader.PropertyToID("_Opacity");
        public BuddyTune Tune => _tune;
        readonly BuddyTune _tune;
        readonly PartsKit _kit;
        /// <summary>
        /// Set by Build from Bridge.Of(T); ApplyPreview may overwrite some of its fields.
        /// </summary>
        public BodySpec B;
        public TraitTree T;
        /// <summary>
        /// Fur shell count from the coat tune, clamped to 8..24; each furred mesh gets Shells + 1
        /// layers.
        /// </summary>
        public int Shells { get; private set; }
        public Transform Space, Root, BodyG, HeadG;

        // Non-default only while a sandbox preview is up: forced silhouette part-index,
        // applied at the top of Build.
        public PreviewTypes Preview = PreviewTypes.None;
        public struct PreviewTypes
        {
            /// <summary>
            /// A value of -1 leaves that BodySpec field as Bridge produced it.
            /// </summary>
            public int horn, ear, eyes, pupil;
            public static readonly PreviewTypes None = new PreviewTypes { horn = -1, ear = -1, eyes = -1, pupil = -1 };
        }

        /// <summary>
        /// Only stores the kit and tune; nothing exists until Build runs.
        /// </summary>
        public BuddyFigure(PartsKit kit, BuddyTune tune) { _kit = kit; _tune = tune; }

        // ---------------- helpers ----------------
        static double Clamp(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }
        /// <summary>
        /// Treats 0 and NaN as "unset" and returns the default in their place.
        /// </summary>
        static double Or(double x, double d) { return (x != 0 && !double.IsNaN(x)) ? x : d; }

        Material NewMat(string shader)
        {
            // Every material made here is registered for Dispose.
            var m = new Material(BuddyLook.Shader(shader)); _mats.Add(m); return m;
        }
        Material Toon(Vector3 c, double glow, float sign)
        {
            var m = NewMat("Toon");
            var sh = _tune.shade ?? DefShade;
            m.SetVector("_Color", ThreeGeo.V4(c));
            // Emissive is the colour scaled by 0.22 × glow × shade emissive; a glow of 0 gives
            // black. sign is written to _NSign, which the callers take from the kit's LightSign.
            m.SetVector("_Emissive", glow != 0 ? ThreeGeo.V4(c * (float)(0.22 * glow * sh.emissive)) : Vector4.zero);
            m.SetFloat("_NSign", sign);
            TuneToon(m, sh);
            return m;
        }

        /// <summary>
        /// The three-step band read. A neutral shade writes nothing.
        /// </summary>
        public static void TuneToon(Material m, BuddyTune.Shade sh)
        {
            // Ramp values are bytes mapped to 0..1, so rampMid 128 becomes about 0.502. An untuned
            // shade leaves the keyword off.
            if (m == null || sh == null || !RampTuned(sh)) return;
            m.SetFloat("_RampLo", sh.rampLo / 255f);
            m.SetFloat("_RampMid", sh.rampMid / 255f);
            m.SetFloat("_RampHi", sh.rampHi / 255f);
            m.SetFloat("_Step1", sh.step1);
            m.SetFloat("_Step2", sh.step2);
            m.EnableKeyword(KW_RAMP);
        }
        /// <summary>True when the shade moves the read.</summary>
        public static bool RampTuned(BuddyTune.Shade s)
        {
            // Any single difference from the default shade counts as tuned.
            var d = DefShade;
            return s.rampLo != d.rampLo || s.rampMid != d.rampMid || s.rampHi != d.rampHi
                || s.step1 != d.step1 || s.step2 != d.step2;
        }
        Material Basic(Vector3 c)
        {
            var m = NewMat("Basic"); m.SetVector("_Color", ThreeGeo.V4(c)); return m;
        }
        Transform Part(string name, Mesh mesh, Material mat, Transform parent)
        {
            var go = new GameObject(name);
            // Each part is its own GameObject. Renderers take the material through sharedMaterial,
            // so a later change to that material reaches every part that uses it.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The creature is lit by its own shaders, never by probes of the room around it.
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return go.transform;
        }
        Transform Group(string name, Transform parent)
        {
            var g = new GameObject(name).transform; g.SetParent(parent, false); return g;
        }
        // Show/hide every renderer under a part (a furred mesh is a group of shells).
        static readonly List<Renderer> _showBuf = new List<Renderer>(16);
        static void Show(Transform t, bool on)
        {
            // Includes inactive children. Only renderers change, so transforms keep being posed
            // while hidden.
            t.GetComponentsInChildren(true, _showBuf);
            for (int i = 0; i < _showBuf.Count; i++) _showBuf[i].enabled = on;
            _showBuf.Clear();
        }

        // A furred mesh = N+1 concentric shells sharing the same mesh, each with
        // its own Fur material carrying its height-graded layer number.
        Transform FurredMesh(string name, Mesh geo, FurU U, Transform group, float lenMul, bool face,
            List<Material> collect = null)
        {
            var hold = Group(name, group);
            var c = _tune.coat ?? DefCoat;
            int shells = Shells;
            // The list reference tells which bounds to record: the torso list captures torso
            // bounds and the head list captures head bounds, for scar placement.
            if (collect != null && collect == _torsoMats) _torsoGeoB = geo.bounds;
            else if (collect != null && collect == _headMats) _headGeoB = geo.bounds;
            bool tuned = CoatTuned(c);
            for (int i = 0; i <= shells; i++)
            {
                var m = NewFurMat();
                // The layer height runs from 0 at the skin to 1 at the outermost shell. Example:
                // 16 shells give steps of 1/16.
                float f = shells == SHELLS ? i / 20f : (float)i / shells;
                m.SetFloat("_F", f);
                m.SetFloat("_Len", U.len * lenMul);
                m.SetFloat("_Cell", U.cell);
                m.SetFloat("_Face", face ? 1f : 0f);
                m.SetFloat("_W", U.w);
                m.SetFloat("_Droop", U.droop);
                m.SetFloat("_TipK", U.tipK);
                m.SetFloat("_AlphaK", U.alphaK);
                m.SetFloat("_RimK", U.rimK);
                m.SetFloat("_Skirt", 0f);
                m.SetFloat("_MarkK", U.markK);
                m.SetVector("_MarkC", ThreeGeo.V4(U.markC));
                m.SetFloat("_Stitch", U.stitch);
                m.SetFloat("_Scan", U.scan);
                m.SetFloat("_Wire", U.wire);
                m.SetVector("_GlowC", ThreeGeo.V4(U.glowC));
                m.SetVector("_CTop", ThreeGeo.V4(U.cTop));
                m.SetVector("_CBot", ThreeGeo.V4(U.cBot));
                m.SetVector("_Tip", ThreeGeo.V4(U.cTip));
                DetailFur(m);
                // only when the designer actually moved a value
                if (tuned) TuneCoat(m, c);
                BuddyLook.SetLayer(m, i);
                Part(name + "." + i, geo, m, hold);
                // Each shell's material goes into the caller's list, which is how the head and
                // torso shells are later found.
                collect?.Add(m);
            }
            return hold;
        }

        static bool CoatTuned(BuddyTune.Coat c)
        {
            var d = DefCoat;
            // Any single differing coat field counts as tuned.
            return c.taper != d.taper || c.softEdge != d.softEdge || c.outerFade != d.outerFade
                || c.core != d.core || c.faceMask != d.faceMask || c.faceLo != d.faceLo
                || c.faceHi != d.faceHi || c.floorDamp != d.floorDamp || c.floorLo != d.floorLo
                || c.floorHi != d.floorHi || c.skirtLo != d.skirtLo || c.skirtHi != d.skirtHi
                || c.droopGain != d.droopGain || c.markScale != d.markScale || c.markSize != d.markSize
                || c.markMix != d.markMix || c.stitchDark != d.stitchDark || c.scanGlow != d.scanGlow
                || c.wireGlow != d.wireGlow || c.lightBase != d.lightBase || c.lightGain != d.lightGain
                || c.sceneLight != d.sceneLight;
        }
        static void TuneCoat(Material m, BuddyTune.Coat c)
        {
            m.SetFloat("_FloorDamp", c.floorDamp); m.SetFloat("_FloorLo", c.floorLo); m.SetFloat("_FloorHi", c.floorHi);
            m.SetFloat("_FaceMask", c.faceMask); m.SetFloat("_FaceLo", c.faceLo); m.SetFloat("_FaceHi", c.faceHi);
            m.SetFloat("_SkirtLo", c.skirtLo); m.SetFloat("_SkirtHi", c.skirtHi);
            m.SetFloat("_DroopGain", c.droopGain);
            m.SetFloat("_Core", c.core); m.SetFloat("_Taper", c.taper);
            m.SetFloat("_SoftEdge", c.softEdge); m.SetFloat("_OuterFade", c.outerFade);
            m.SetFloat("_LightBase", c.lightBase); m.SetFloat("_LightGain", c.lightGain);
            m.SetFloat("_SceneLight", c.sceneLight);
            m.SetFloat("_MarkScale", c.markScale);
            m.SetFloat("_MarkSize", c.markSize); m.SetFloat("_MarkMix", c.markMix);
            m.SetFloat("_StitchDark", c.stitchDark); m.SetFloat("_ScanGlow", c.scanGlow); m.SetFloat("_WireGlow", c.wireGlow);
            // The reference key, rim and ambient lights are written with the coat, so the shader's
            // tuned path has them too.
            BuddyLook.LabLights(false, out Vector3 kd, out Vector3 rd, out Vector3 kc, out Vector3 rc, out Vector3 ag);
            m.SetVector("_RefKeyDir", kd); m.SetVector("_RefRimDir", rd);
            m.SetVector("_RefKeyCol", kc); m.SetVector("_RefRimCol", rc); m.SetVector("_RefAmb", ag);
            m.EnableKeyword(KW_COAT);
        }

        // Opens the face area of the head coat so the eyes and brows read through it.
        public void FaceWindow(float k)
        {
            // Values of zero or less, and NaN, return at once; values above 1 are clamped to 1.
            if (!(k > 0f)) return;
            if (k > 1f) k = 1f;
            var c = _tune.coat ?? DefCoat;
            // Each face value moves from the tuned coat toward a fixed open window. Example: k 0.5
            // with faceLo 0.3 gives 0.2.
            float fLo = Mathf.Lerp(c.faceLo, 0.10f, k);
            float fHi = Mathf.Lerp(c.faceHi, 0.50f, k);
            float fMask = Mathf.Lerp(c.faceMask, 1f, k);
            for (int i = 0; i < _headMats.Count; i++)
            {
                var m = _headMats[i];
                if (m == null || !m.HasProperty("_FaceMask")) continue;
                // A shell without the coat keyword gets the full coat set first, so turning the
                // keyword on leaves no field unset.
                if (!m.IsKeywordEnabled(KW_COAT)) TuneCoat(m, c);
                m.SetFloat("_FaceMask", fMask);
                m.SetFloat("_FaceLo", fLo);
                m.SetFloat("_FaceHi", fHi);
            }
        }

        // ---------------- build ----------------
        public void Build(TraitTree tt, Transform parent)
        {
            // Order matters: preview overrides apply before any sizes are read, BeginDetail runs
            // before the pattern and the fur, DetailColours runs before the fur because DetailFur
            // reads its colours, and BuildDetail runs last.
            T = tt; B = Bridge.Of(tt);
            ApplyPreview(B, Preview);
            var t = _tune;
            var c = t.coat ?? DefCoat;
            var sh = t.shade ?? DefShade;
            var sp = t.shapes ?? DefShapes;
            BuddyTune.ArchD archD = (t.arch ?? DefArch).Of(T.archetype);
            // Shells must be set before any FurredMesh call.
            Shells = Mathf.Clamp(c.shells, 8, 24);
            double hue = B.hue, sat = B.sat, lig = B.light;
            BeginDetail();

            _sph = Keep(ThreeGeo.Sphere(20, 14));
            _torus = Keep(ThreeGeo.Torus(1, .16, 8, 24, Math.PI));
            _circle = Keep(ThreeGeo.Circle(24));
            _plane = Keep(ThreeGeo.Plane());

            // Fur length is capped at 0.55 before the tune and archetype factors. Example: fur 1
            // and mane 0 give 0.52.
            var U = new FurU
            {
                len = (float)(Math.Min(0.55, 0.1 + 0.42 * B.fur * (1 + 0.35 * B.mane)) * t.fur.lenK
                    * BuddyTune.Arches.K(archD.fur, T.archAmt)),
                cell = (float)(4.0 + 3.0 * B.furDens * t.fur.density
                    * BuddyTune.Arches.K(archD.furDens, T.archAmt)),
                w = (float)(0.5 - 0.26 * B.furSpike),
                droop = (float)Clamp(B.furDroop, -0.35, 0.55),
                tipK = (float)((0.35 + 0.6 * B.furTip) * c.tipGain),
                alphaK = c.alpha, rimK = c.rimFade,
                cTop = ThreeGeo.Col(hue, Math.Min(1, sat * 1.12), Clamp(lig + 0.07, 0.1, 0.9)),
                cBot = ThreeGeo.Col(hue + B.hueSpread * 0.55, Math.Min(1, sat * 1.12), Clamp(lig - 0.04, 0.08, 0.85)),
                cTip = ThreeGeo.Col(hue + B.hueSpread * 0.25 + 14, sat, Clamp(lig + 0.22, 0.2, 0.94)),
                markK = (float)(B.markStyle > 0 ? Clamp(0.08 + B.markCount * 0.022, 0, 0.38) : 0),
                markC = ThreeGeo.Col(B.markHue, Math.Min(1, sat * 1.05), Clamp(lig + (lig < 0.5 ? 0.18 : -0.16), 0.1, 0.9)),
                stitch = B.stitches ? 1 : 0, scan = B.scan ? 1 : 0,
                wire = (float)Clamp(B.wire, 0, .55),
                glowC = ThreeGeo.Col(hue + 152, 0.85, 0.6)
            };
            // A detail pattern replaces the trait marking. Example: PatContrast 0.5 with no
            // pattern drawn gives mark strength 0.1675.
            if (PatKind >= 0)
            {
                // a detail pattern replaces the trait marking: a drawn pattern or kind 0
                // turns the procedural mark off, otherwise its contrast sets the mark.
                BuildPattern();
                U.markK = PatKind == 0 || _patOn ? 0f : (float)Clamp(PatContrast * 0.35 - 0.0075, 0.05, 0.38);
                U.markC = ThreeGeo.Col(PatHue, Math.Min(1, sat * 1.05), Clamp(lig + (lig < 0.5 ? 0.18 : -0.16), 0.1, 0.9));
            }
            ColAccent = U.markC; ColGlow = U.glowC; ColBody = U.cTop;
            Vector3 limbC = ThreeGeo.Col(hue + B.limbShift * 0.65,
                Math.Min(1, sat * 1.05), Clamp(lig + 0.04, 0.1, 0.88));
            Vector3 hornC = ThreeGeo.Col(B.hornHue, sat * 0.75, 0.62), belC = ThreeGeo.Col(hue, sat * 0.5, 0.1);
            Vector3 clawC = ThreeGeo.Col(hue, sat * 0.55, 0.16), fangC = ThreeGeo.Col(hue, sat * 0.5, 0.14);
            Vector3 blushC = ThreeGeo.Col(B.blushHue, 0.62, 0.72);
            Vector3 bellyC = ThreeGeo.Col(hue + T.bellyShift * 0.5, sat * 0.65,
                Clamp(lig + Or(T.bellyLight, 18) / 100.0, 0.2, 0.92));
            Vector3 toothC = ThreeGeo.Col(hue, 0.06, 0.97);

            // Example: sclera 1 gives lightness 0.975 with saturation 0.04; sclera 0 gives a dark
            // white of lightness 0.02.
            var scleraM = Basic(ThreeGeo.Col(hue, 0.1 * (1 - B.sclera) + 0.04, 0.955 * B.sclera + 0.02));
            var rimM = Basic(ThreeGeo.Col(hue, sat * 0.45, 0.13));
            var irisM = Basic(ThreeGeo.Col(B.irisHue, 0.78, 0.52));
            var iris2M = Basic(ThreeGeo.Col((B.irisHue * 2 + B.irisHue2) / 3, 0.72, 0.3));
            var pupilM = Basic(ThreeGeo.Col(hue, 0.4, 0.05));
            _irisM = irisM; _iris2M = iris2M; _pupilM = pupilM;
            _irisC = irisM.GetVector(IdColor);
            _iris2C = iris2M.GetVector(IdColor);
            _pupilC = pupilM.GetVector(IdColor);   // EyeGlow lerps from these; an appearance change rebuilds the body
            var hlM = Basic(ThreeGeo.Hex(0xFFFFFF));
            var darkM = Toon(belC, 0, 1);
            var lidM = Toon(clawC, 0, 1);
            var browM = Toon(fangC, 0, 1);
            _browM = browM;
            Material blushM = Toon(blushC, 0, 1);
            _hlM = hlM; _darkM = darkM; _lidM = lidM;
            _blushM = blushM; _blushC = blushC;
            var bellyM = Toon(bellyC, 0, 1);
            var limbM = Toon(limbC, 0, 1);
            // Stored before DetailColours, which reads these.
            _hue = hue; _sat = sat; _lig = lig;
            DetailColours();

            Space = Group("buddy", parent);
            // Scaling by -1 on all three axes point-mirrors everything placed under Root.
            Space.localScale = new Vector3(-1f, -1f, -1f);
            Root = Group("root", Space);
            BodyG = Group("bodyG", Root);
            HeadG = Group("headG", Root);

            // Torso and head are the kit's own authored meshes.
            _torso = FurredMesh("torso", _kit.Mesh["body"], U, BodyG, 1f, false, _torsoMats);
            _head = FurredMesh("head", _kit.Mesh["head"], U, HeadG, 0.95f, true, _headMats);
            // The belly exists in every build but is hidden when the trait is off.
            _belly = Part("belly", _sph, bellyM, BodyG); Show(_belly, T.bellyOn);

            // Only the torso shells get the skirt value; FurredMesh wrote 0 for all.
            foreach (var m in _torsoMats) m.SetFloat("_Skirt", t.fur.skirt);
            _heartMat = NewMat("Heart");
            _heartMat.SetTexture("_MainTex", BuddyLook.HeartTexture());
            // A zero heartHue leaves the hue at 325.
            double hH = sh.heartHue != 0f ? 325 + sh.heartHue : 325;
            _heartMat.SetVector("_Color", ThreeGeo.V4(ThreeGeo.Col(hH, 0.9, 0.62)));
            // Queue 3030 draws the heart after the shadow (3000) and the scar marks (3025).
            _heartMat.renderQueue = 3030;
            _heart = Part("heart", _plane, _heartMat, BodyG);
            _smile = Part("smile", _torus, darkM, HeadG);
            _openMouth = Part("openMouth", _sph, darkM, HeadG);
            _cheekL = Part("cheekL", _sph, blushM, HeadG);
            _cheekR = Part("cheekR", _sph, blushM, HeadG);

            // B.eyes sets the eye count; a brow is made for each eye, including a third.
            for (int i = 0; i < B.eyes; i++)
            {
                var e = new Eye3
                {
                    rm = Part("eye" + i + ".rim", _sph, rimM, HeadG),
                    w = Part("eye" + i + ".white", _sph, scleraM, HeadG),
                    ir = Part("eye" + i + ".iris", _sph, irisM, HeadG),
                    ir2 = Part("eye" + i + ".iris2", _sph, iris2M, HeadG),
                    pu = Part("eye" + i + ".pupil", _sph, pupilM, HeadG),
                    hl = Part("eye" + i + ".hl", _sph, hlM, HeadG),
                    hl2 = Part("eye" + i + ".hl2", _sph, hlM, HeadG),
                    lid = Part("eye" + i + ".lid", _sph, lidM, HeadG)
                };
                _eyes.Add(e);
                _brows.Add(Part("brow" + i, _sph, browM, HeadG));
            }

            // Six limb materials in the same colour, each with the light sign its kit mesh needs.
            var limbU = Toon(limbC, 0, _kit.LightSign["armU"]);
            var limbL = Toon(limbC, 0, _kit.LightSign["armL"]);
            var limbUL = Toon(limbC, 0, _kit.LightSign["legU"]);
            var limbLL = Toon(limbC, 0, _kit.LightSign["legL"]);
            var limbH = Toon(limbC, 0, _kit.LightSign["hand"]);
            var limbF = Toon(limbC, 0, _kit.LightSign["foot"]);
            // Two ears, arms, legs, hands and feet are always built. Pose may hide ears, but the
            // limbs are always posed.
            for (int i = 0; i < 2; i++)
            {
                var eg = Group("earG" + i, HeadG);
                _ears.Add(new Ear3
                {
                    g = eg,
                    m = FurredMesh("ear" + i, _kit.Mesh["ear"], U, eg, 0.55f, false)
                });
                _armSegs.Add(new[] { Part("armU" + i, _kit.Mesh["armU"], limbU, Root), Part("armL" + i, _kit.Mesh["armL"], limbL, Root) });
                _legSegs.Add(new[] { Part("legU" + i, _kit.Mesh["legU"], limbUL, Root), Part("legL" + i, _kit.Mesh["legL"], limbLL, Root) });
                _hands.Add(Part("hand" + i, _kit.Mesh["hand"], limbH, Root));
                _feet.Add(Part("foot" + i, _kit.Mesh["foot"], limbF, Root));
            }

            var toothM = Toon(toothC, 0, _kit.LightSign["tooth"]);
            _toothC = toothC;
            for (int i = 0; i < 2; i++) _fangs.Add(Part("fang" + i, _kit.Mesh["tooth"], toothM, HeadG));
            for (int i = 0; i < 3; i++) _teethRow.Add(Part("tooth" + i, _kit.Mesh["tooth"], toothM, HeadG));

            if (B.horn > 0)
            {
                var hornM = Toon(hornC, B.glow * 0.5 * sh.glowHorn, _kit.LightSign["horn"]);
                // Horn kind 3 gives one horn and others give two. A positive count in the shape
                // deck overrides this, capped at 2.
                int nh = B.horn == 3 ? 1 : 2;
                int deckN = sp.Horn(B.horn).count;
                if (deckN > 0) nh = Math.Min(2, deckN);
                for (int n = 0; n < nh; n++) _horns.Add(Part("horn" + n, _kit.Mesh["horn"], hornM, HeadG));
            }
            if (B.antenna)
            {
                _stalk = Keep(ThreeGeo.Cylinder(0.06, 0.09, 2, 8));
                var tipM = Toon(ThreeGeo.Col(B.irisHue, 0.8, 0.62), 1.0 * sh.glowAntenna, 1);
                for (int n = 0; n < 2; n++)
                    _antenna.Add(new Ant3 { s = Part("antStalk" + n, _stalk, limbM, HeadG), t = Part("antTip" + n, _sph, tipM, HeadG) });
            }
            if (B.crest > 0)
            {
                var crM = Toon(ThreeGeo.Col(B.crestHue, Math.Min(1, sat * 1.1), 0.55), B.glow * 0.3 * sh.glowCrest, 1);
                // Crest kind 1 gives four cones; other kinds give five spheres.
                int n = B.crest == 1 ? 4 : 5;
                if (B.crest == 1) _cone = Keep(ThreeGeo.Cylinder(0, 0.28, 2, 8));
                for (int i = 0; i < n; i++) _crest.Add(Part("crest" + i, B.crest == 1 ? _cone : _sph, crM, HeadG));
            }
            if (B.wingStub)
            {
                var wM = Toon(ThreeGeo.Col(B.hornHue, sat * 0.7, 0.58), B.glow * 0.4 * sh.glowWing, _kit.LightSign["ear"]);
                for (int n = 0; n < 2; n++) _wings.Add(Part("wing" + n, _kit.Mesh["ear"], wM, BodyG));
            }
            if (B.tail > 0)
                for (int i = 0, n = B.tail == 2 ? 3 : 1; i < n; i++) _tail.Add(Part("tail" + i, _sph, limbM, Root));

            _shadowMat = NewMat("BasicAlpha");
            _shadowMat.SetVector("_Color", new Vector4(0, 0, 0, 0.22f));
            _shadowMat.renderQueue = 3000;
            _shadow = Part("shadow", _circle, _shadowMat, Root);
            // The shadow starts inactive. Pose still sets its transform and alpha each frame.
            _shadow.gameObject.SetActive(false);
            // Detail comes last because it hangs overlays on the eyes, paws and horns made above.
            BuildDetail();
            // The heart and shadow stay out of the tint list, so FxMul and FxAdd never touch them.
            // Materials made later join the list through AddTint or PoseScars.
            foreach (var m in _mats)
                if (m != _heartMat && m != _shadowMat) _tintMats.Add(m);
        }

        /// <summary>
        /// Only meshes made here pass through Keep; kit meshes are used directly and are never
        /// destroyed by this class.
        /// </summary>
        Mesh Keep(Mesh m) { _meshes.Add(m); return m; }

        // Force the silhouette tuneables to their preview values, clamped to legal indices.
        static void ApplyPreview(BodySpec b, PreviewTypes p)
        {
            // Each clamp matches the size of the table indexed by that field: horn up to 3, ear up
            // to 4, eyes 1..3, pupil up to 2.
            if (p.horn >= 0) b.horn = Math.Min(3, p.horn);
            if (p.ear >= 0) b.ear = Math.Min(4, p.ear);
            if (p.eyes >= 0) b.eyes = Math.Max(1, Math.Min(3, p.eyes));
            if (p.pupil >= 0) b.pupil = Math.Min(2, p.pupil);
        }

        static void Set(Transform t, double px, double py, double pz, double sx, double sy, double sz)
        {
            t.localPosition = new Vector3((float)px, (float)py, (float)pz);
            t.localScale = new Vector3((float)sx, (float)sy, (float)sz);
        }
        static void Pos(Transform t, double x, double y, double z) { t.localPosition = new Vector3((float)x, (float)y, (float)z); }
        static void Scl(Transform t, double x, double y, double z) { t.localScale = new Vector3((float)x, (float)y, (float)z); }
        static void Rot(Transform t, double x, double y, double z)
        {
            // Euler order XYZ
            t.localRotation = Quaternion.AngleAxis((float)(x * 57.29578), Vector3.right)
                * Quaternion.AngleAxis((float)(y * 57.29578), Vector3.up)
                * Quaternion.AngleAxis((float)(z * 57.29578), Vector3.forward);
        }
        static void PlaceSeg(Transform m, double ax, double ay, double az,
            double bx, double by, double bz, double rA, double rB)
        {
            // Centres a Y-aligned mesh between a and b. A zero length becomes 0.001 to avoid
            // dividing by zero. Example: a (0,0,0), b (0,2,0), radii 0.3 and 0.1 give centre
            // (0,1,0) and scale (0.2, 2, 0.2).
            Vector3 d = new Vector3((float)(bx - ax), (float)(by - ay), (float)(bz - az));
            float len = d.magnitude; if (len == 0) len = 0.001f;
            m.localPosition = new Vector3((float)((ax + bx) / 2), (float)((ay + by) / 2), (float)((az + bz) / 2));
            m.localScale = new Vector3((float)((rA + rB) / 2), len, (float)((rA + rB) / 2));
            m.localRotation = Quaternion.FromToRotation(Vector3.up, d / len);
        }

        // -------- pose --------

        public BuddyTune.Walk WalkTune { get { return _tune == null ? null : _tune.walk; } }

        // Head flop: the body's angular acceleration drives a damped spring on head pitch
        // and roll. Off at flop=0: the offset is reset and nothing is added.
        double _flP, _flR, _flVP, _flVR;
        /// <summary>
        /// Last root rotation, a running flag, the last sample time and the last angular velocity
        /// used by the spring.
        /// </summary>
        Quaternion _flQ; bool _flOn; float _flT; Vector3 _flW;
        Vector3 LooseHead()
        {
            var w = _tune == null ? null : _tune.walk;
            // With flop off, the spring state is zeroed, so switching it back on starts from rest.
            if (w == null || !w.headFlop || w.flop <= 0f || Root == null)
            { _flOn = false; _flP = _flR = _flVP = _flVR = 0; return Vector3.zero; }
            float now = Time.time, dt = now - _flT;
            var core = Root.rotation;
            // A gap over 0.1 s, or time going backward, restarts sampling and holds the current
            // offset instead of reading a huge jump as acceleration.
            if (!_flOn || dt > 0.1f || dt < 0f)
            { _flOn = true; _flQ = core; _flT = now; _flW = Vector3.zero; return new Vector3((float)_flP, 0, (float)_flR); }
            if (dt < 0.0001f) return new Vector3((float)_flP, 0, (float)_flR);
            _flT = now;
            (Quaternion.Inverse(_flQ) * core).ToAngleAxis(out float deg, out Vector3 ax);
            _flQ = core;
            // ToAngleAxis gives 0..360 degrees; values above 180 become negative so a small
            // backward turn stays small.
            if (deg > 180f) deg -= 360f;
            // The axis comes back NaN when there was no rotation, so the velocity is taken as
            // zero.
            Vector3 ra = float.IsNaN(ax.x) ? Vector3.zero : ax * (deg * Mathf.Deg2Rad / dt);
            Vector3 accel = ra - _flW; _flW = ra;
            double m = w.flop;
            // Acceleration on each axis is clamped to ±25, scaled by flop, and kicks the spring
            // velocity the opposite way.
            _flVP -= Math.Max(-25.0, Math.Min(25.0, (double)accel.x)) * m;
            _flVR -= Math.Max(-25.0, Math.Min(25.0, (double)accel.z)) * m;
            Vector3 lu = Root.InverseTransformVector(Vector3.up);
            double bp = 0.0, br = 0.0;
            // Leaning Root biases the resting head offset: 0.22 × flop times the local up vector's
            // z and x.
            if (lu.sqrMagnitude > 1e-12f) { lu.Normalize(); bp = 0.22 * m * lu.z; br = -0.22 * m * lu.x; }
            // Spring constant 121 (natural frequency 11 rad/s) with damping 7.04 (ratio 0.32),
            // integrated with explicit Euler steps.
            _flVP += (-121.0 * (_flP - bp) - 7.04 * _flVP) * dt; _flP += _flVP * dt;
            _flVR += (-121.0 * (_flR - br) - 7.04 * _flVR) * dt; _flR += _flVR * dt;
            // Offsets are limited to ±0.75 rad, and the velocity stops at the limit.
            if (Math.Abs(_flP) > 0.75) { _flP = Math.Sign(_flP) * 0.75; _flVP = 0; }
            if (Math.Abs(_flR) > 0.75) { _flR = Math.Sign(_flR) * 0.75; _flVR = 0; }
            return new Vector3((float)_flP, 0, (float)_flR);
        }

        // The stride as a projection of the cycle: plant off gives the plain sine; with
        // plant the foot holds a straight stance line and swings back on a smooth step.
        static double Planted(double p, double plant)
        {
            // p is the walk phase in cycles. With plant 0 the result is the plain sine.
            double s = Math.Sin(p * 6.2832);
            if (plant <= 0) return s;
            p -= Math.Floor(p);
            double path;
            // Stance: the middle half of the cycle runs linearly from +1 to -1. Swing: a
            // smoothstep from -1 back to +1. Example: p 0.375 gives 0.5 where the sine gives
            // 0.707.
            if (p >= 0.25 && p < 0.75) path = 1 - 4 * (p - 0.25);
            else { double s2 = (p < 0.25 ? p + 0.25 : p - 0.75) * 2; path = -1 + 2 * s2 * s2 * (3 - 2 * s2); }
            // plant blends from the sine to the planted path and is capped at 1.
            return s + (path - s) * Math.Min(1, plant);
        }

        // Transition puff: head inflates sideways, depth barely.
        void PuffHead(float puff)
        {
            // Multiplies the head scale Pose wrote just before. Example: puff 1 widens by 5.5% and
            // deepens by 2%.
            Vector3 s = _head.localScale;
            _head.localScale = new Vector3(s.x * (1f + 0.055f * Mathf.Clamp01(puff)),
                s.y, s.z * (1f + 0.02f * Mathf.Clamp01(puff)));
        }
        // Tail wag: a sinusoid on top of the idle sway.
        void TailWagInto(ref double tw, ref double twx, double t, int i, Rig rig)
        {
            // Frequency is 2.2 Hz plus TailRate. Each segment lags 0.7 rad behind the last, and
            // amplitude uses TailWag capped at 3.
            double freq = 2.2 + Math.Max(0f, TailRate);
            double w = Math.Sin(t * freq * 2 * Math.PI - i * 0.7) * rig.bodyW * 0.16 * Math.Min(3.0, (double)TailWag);
            // Sideways motion gets the wag; vertical motion gains 15% of its absolute value.
            twx += w; tw += Math.Abs(w) * 0.15;
        }

        // The expression vector: drives every eye / mouth / cheek / sweat part.
        public Buddies.Body.Kit.FaceState Face;
        public readonly float[] EarFx = new float[2];   // per-ear roll offset
        public Vector3 HeadFx;                 // head rotation offset
        public float TailWag, TailRate, TailFx, WingFx;   // all optional; 0 = no change
        public Vector2 BrowFx;                 // browUp, browIn — added to the rig
        public float MouthFx;                  // mouth openness floor, for speech
        public float EyeGlowK;                 // 0 = the creature's own eye, 1 = the glow colour
        public Color EyeGlowColor = Color.white;
        // Mul scales the shell's light, Add floors it.
        public Vector4 FxMul = Vector4.one, FxAdd = Vector4.zero;
        /// <summary>
        /// Last tint values written. AddTint and ApplyFx compare against them to avoid rewriting.
        /// </summary>
        Vector4 _fxMulSet = Vector4.one, _fxAddSet = Vector4.zero;
        float _eyeGlowSet;
        Material _irisM, _iris2M, _pupilM;                           // the eye materials, kept so EyeGlow can recolour them
        Vector4 _irisC, _iris2C, _pupilC;                            // this creature's own eye colours

        void EnsureFace()
        {
            // Built once, on the first PoseFace, after Build.
            if (_fp != null) return;
            var fp = new FaceParts();
            int ne = _eyes.Count;
            // Every visibility flag starts true, so the hide calls in HideFaceParts see a change
            // and really hide. The array keeps at least one row even with no eyes.
            fp.eyeVis = new bool[Math.Max(1, ne), E_N];
            for (int e = 0; e < ne; e++)
                for (int s = 0; s < E_N; s++) fp.eyeVis[e, s] = true;
            for (int i = 0; i < fp.vis.Length; i++) fp.vis[i] = true;
            double hue = B.hue;
            fp.lineGeo = new FaceGeo.Line(); _meshes.Add(fp.lineGeo.Mesh);
            fp.cavGeo = new FaceGeo.Cavity(); _meshes.Add(fp.cavGeo.Mesh);
            fp.bandT = new FaceGeo.Band("face-teeth-top"); _meshes.Add(fp.bandT.Mesh);
            fp.bandB = new FaceGeo.Band("face-teeth-bottom"); _meshes.Add(fp.bandB.Mesh);
            fp.lowGeo = new FaceGeo.EyeLow(); _meshes.Add(fp.lowGeo.Mesh);
            fp.line = Part("mouthLine", fp.lineGeo.Mesh, _darkM, HeadG);
            // Signed hue gap from the current hue to 350, in -180..180. The cavity hue moves 75%
            // of the way. Example: hue 100 gives a gap of -110 and a hue of 17.5.
            double dh = (350 - hue + 540) % 360 - 180;
            fp.cavM = Toon(ThreeGeo.Col(hue + 0.75 * dh, 0.5, 0.085), 0, 1);
            fp.cav = Part("mouthOpen", fp.cavGeo.Mesh, fp.cavM, HeadG);
            fp.bandM = Toon(_toothC, 0, 1);
            fp.teethT = Part("teethTop", fp.bandT.Mesh, fp.bandM, HeadG);
            fp.teethB = Part("teethBottom", fp.bandB.Mesh, fp.bandM, HeadG);
            fp.tongueM = Toon(ThreeGeo.Col(346, 0.62, 0.6), 0, 1);
            fp.tongue = Part("tongue", _sph, fp.tongueM, HeadG);
            fp.tearM = Basic(ThreeGeo.Hex(0x9FE2FF));
            fp.sweat = Part("sweat", _sph, fp.tearM, HeadG);
            fp.sweatHl = Part("sweatHl", _sph, _hlM, HeadG);
            fp.arcMesh = Keep(ThreeGeo.Torus(1, 0.34, 8, 20, Math.PI));
            fp.lidLo = new Transform[ne];
            fp.arc = new Transform[ne];
            fp.well = new Transform[ne];
            fp.tearS = new Transform[ne];
            fp.tearD = new Transform[ne];
            for (int i = 0; i < ne; i++)
            {
                fp.lidLo[i] = Part("eye" + i + ".lidLo", fp.lowGeo.Mesh, _lidM, HeadG);
                fp.arc[i] = Part("eye" + i + ".closed", fp.arcMesh, _lidM, HeadG);
                fp.well[i] = Part("eye" + i + ".well", _torus, fp.tearM, HeadG);
                fp.tearS[i] = Part("eye" + i + ".tearStream", _sph, fp.tearM, HeadG);
                fp.tearD[i] = Part("eye" + i + ".tearDrop", _sph, fp.tearM, HeadG);
            }
            // These materials are made after Build's tint list, so they join it here and pick up
            // any active tint.
            AddTint(_darkM);
            AddTint(fp.bandM);
            AddTint(fp.tongueM);
            AddTint(fp.tearM);
            AddTint(fp.cavM);
            _fp = fp;
            HideFaceParts();
        }
        void AddTint(Material m)
        {
            // Duplicates are ignored. A new material gets the current tint only when the tint
            // differs from the identity values.
            if (m == null || _tintMats.Contains(m)) return;
            _tintMats.Add(m);
            if (_fxMulSet != Vector4.one || _fxAddSet != Vector4.zero)
            {
                m.SetVector(IdFxMul, _fxMulSet);
                m.SetVector(IdFxAdd, _fxAddSet);
            }
        }
        void HideFaceParts()
        {
            // Hides the expression-only parts. The plain pose then drives the shared parts with
            // Show directly.
            var fp = _fp;
            if (fp == null) return;
            Vis(fp.line, V_LINE, false);
            Vis(fp.cav, V_CAV, false);
            Vis(fp.teethT, V_TT, false);
            Vis(fp.teethB, V_TB, false);
            Vis(fp.tongue, V_TONGUE, false);
            Vis(fp.sweat, V_SWEAT, false);
            Vis(fp.sweatHl, V_SWHL, false);
            for (int i = 0; i < fp.lidLo.Length; i++)
            {
                EVis(i, E_LO, fp.lidLo[i], false);
                EVis(i, E_ARC, fp.arc[i], false);
                EVis(i, E_WELL, fp.well[i], false);
                EVis(i, E_TS, fp.tearS[i], false);
                EVis(i, E_TD, fp.tearD[i], false);
            }
            // the shared parts are driven by the plain pose from here on: mark them shown
            for (int s = V_SMILE; s <= V_CHR; s++) fp.vis[s] = true;
            for (int e = 0; e < fp.eyeVis.GetLength(0); e++)
                for (int s = 0; s < E_N; s++)
                    if (s < E_LO || s == E_BROW) fp.eyeVis[e, s] = true;
        }
        void Vis(Transform t, int slot, bool on)
        {
            // Touches renderers only on change. The cache assumes no other code hid or showed that
            // part in between.
            if (_fp.vis[slot] != on) { _fp.vis[slot] = on; Show(t, on); }
        }
        void EVis(int e, int slot, Transform t, bool on)
        {
            if (_fp.eyeVis[e, slot] != on) { _fp.eyeVis[e, slot] = on; Show(t, on); }
        }

        void PoseFace(Rig rig, BuddyState S)
        {
            // Builds the face parts on first use. Every channel below is clamped to its own range
            // before use.
            EnsureFace();
            var F = Face;
            var fp = _fp;
            var t = _tune;
            var sh = t.shade ?? DefShade;
            var sp = t.shapes ?? DefShapes;
            double rH = rig.rH, tE = S.t;
            int fx = _eyes.Count;

            float lids = Mathf.Clamp(F[A.Lids], -1, 1);
            float lidTilt = Mathf.Clamp(F[A.LidTilt], -1, 1);
            float lower = Mathf.Clamp01(F[A.Lower]);
            float squeeze = Mathf.Clamp01(F[A.Squeeze]);
            float closed = Mathf.Clamp(F[A.Closed], -1, 1);
            float wink = Mathf.Clamp(F[A.Wink], -1, 1);
            float tears = Mathf.Clamp01(F[A.Tears]);
            float shine = Mathf.Clamp01(F[A.Shine] + 0.6f * tears);
            float shake = Mathf.Clamp01(F[A.Shake]);
            float look = Mathf.Clamp01(F[A.LookK]);
            double widen = Math.Max(0, lids), narrow = Math.Min(0, lids);
            // A lone eye is 1.28 × loneEye larger.
            double eyeR = rH * t.eye.size * B.eyeSize * (fx == 1 ? 1.28 * sp.loneEye : 1.0);
            double irisR = eyeR * (1 + 0.12 * widen);
            // Negative lids narrows the opening. Example: lids -0.5 halves it.
            double opn = Math.Max(0, S.eyeOpen) * (1 + narrow);
            // Example: curious 1, pain 0 and a pupil channel of 0.6 give 1.3 × 1.6 = 2.08.
            double pScl = (1 + S.curious * 0.3 - S.pain * 0.28) * (1 + Mathf.Clamp(F[A.Pupil], -.6f, .6f));
            var pupilT = sp.PupilOf(B.pupil);
            double pSX = PUPIL_SX[B.pupil] * pupilT.w, pSY = PUPIL_SY[B.pupil] * pupilT.h;
            // Eye spread is kept between 0.3 and 0.52 head radii, each scaled by the shape deck.
            double eSp = Clamp(eyeR * t.eye.spread * B.eyeSpread, rH * 0.3 * sp.spreadMin, rH * 0.52 * sp.spreadMax);

            double shineK = sh.eyeShine;
            double zE = rH * (0.88 + t.eye.z);
            double gazeAmt = S.gazeK;
            // LookK blends from the state's gaze to the face's own gaze target.
            double gazeX = S.gazeX * gazeAmt * (1 - look) + F[A.LookX] * look;
            double gazeY = S.gazeY * gazeAmt * (1 - look) + F[A.LookY] * look;
            // Shake jitters the gaze at two unrelated frequencies so the motion does not repeat as
            // a line.
            double ox = shake > 0 ? shake * 0.055 * Math.Sin(tE * 47) : 0;
            double oy = shake > 0 ? shake * 0.045 * Math.Sin(tE * 53 + 1.3) : 0;
            float browLift = F[A.BrowUp], browIn = F[A.BrowIn], browAsym = F[A.BrowAsym],
                browKnit = Mathf.Clamp01(F[A.BrowKnit]);
            for (int n = 0; n < fx; n++)
            {
                bool oneOfThree = fx == 3 && n == 2;
                int side = fx == 1 || oneOfThree ? 0 : (n == 0 ? -1 : 1);
                // The third of three eyes sits centred and lower, at -0.52 head radii, and is
                // smaller.
                double cK = fx == 1 ? 0 : (oneOfThree ? 0 : (n == 0 ? -1 : 1)) * eSp;
                double cY = (oneOfThree ? -rH * 0.52 : -rH * 0.08) + rH * t.eye.y;
                double irR = oneOfThree ? (eyeR * 0.55 * sp.thirdEye) : irisR;
                var E = _eyes[n];
                double opnN = opn;
                // A negative wink closes the left eye and a positive one the right. Example: -0.8
                // on the left eye leaves 20% open.
                if (side != 0 && wink != 0 && Math.Sign(wink) == side)
                    opnN *= 1 - Math.Min(1, (double)Math.Abs(wink));
                // A nearly shut or squeezing eye hides its parts and shows either a flat lid or a
                // curved arc.
                if (opnN < 0.3 || squeeze > 0.5)
                {
                    EVis(n, E_W, E.w, false); EVis(n, E_IR, E.ir, false);
                    EVis(n, E_IR2, E.ir2, false); EVis(n, E_PU, E.pu, false);
                    EVis(n, E_HL, E.hl, false); EVis(n, E_HL2, E.hl2, false);
                    EVis(n, E_RM, E.rm, false);
                    EVis(n, E_LO, fp.lidLo[n], false);
                    EVis(n, E_WELL, fp.well[n], false);
                    // Squeeze forces the arc downward. Otherwise Closed picks its direction, and a
                    // magnitude under 0.15 draws a flat lid.
                    double up = squeeze > 0.5 ? -1 : closed;
                    if (Math.Abs(up) < 0.15)
                    {
                        EVis(n, E_ARC, fp.arc[n], false);
                        EVis(n, E_LID, E.lid, true);
                        Set(E.lid, cK, cY + irR * 0.1, zE + rH * 0.12, irR * 0.6, irR * 0.14, irR * 0.12);
                        Rot(E.lid, 0, 0, 0);
                    }
                    else
                    {
                        EVis(n, E_LID, E.lid, false);
                        EVis(n, E_ARC, fp.arc[n], true);
                        double sev = Math.Min(1.0, Math.Abs(up)); bool down = up < 0;
                        double hSpan = squeeze > 0.5 ? irR * (0.5 - 0.06 * squeeze) : irR * 0.58;
                        double r_arc = squeeze > 0.5 ? irR * (0.24 + 0.12 * squeeze) : irR * (0.1 + 0.22 * sev);
                        double yEye = down ? cY + irR * (0.16 + 0.04 * sev) : cY - irR * 0.02;
                        Set(fp.arc[n], cK, yEye, zE + rH * 0.12, hSpan, r_arc, irR * 0.16);
                        // Downward arcs are flipped half a turn about Z.
                        Rot(fp.arc[n], 0, 0, down ? Math.PI : 0);
                    }
                }
                else
                {
                    EVis(n, E_ARC, fp.arc[n], false);
                    EVis(n, E_W, E.w, true); EVis(n, E_IR, E.ir, true);
                    EVis(n, E_IR2, E.ir2, true); EVis(n, E_PU, E.pu, true);
                    EVis(n, E_HL, E.hl, true); EVis(n, E_HL2, E.hl2, true);
                    EVis(n, E_RM, E.rm, true);

                    Set(E.rm, cK, cY, zE - rH * 0.02, irR * 1.06, irR * 1.06, irR * 0.6);
                    double gzX = gazeX + ox, gyY = gazeY + oy;
                    Set(E.w, cK, cY, zE, irR, irR, irR * 0.6);
                    Set(E.ir, cK + gzX * irR * 0.28, cY + gyY * irR * 0.24,
                        zE + irR * 0.42, irR * 0.72, irR * 0.72, irR * 0.22);
                    Set(E.ir2, cK + gzX * irR * 0.3, cY + gyY * irR * 0.26,
                        zE + irR * 0.52, irR * 0.5, irR * 0.5, irR * 0.16);
                    Set(E.pu, cK + gzX * irR * 0.36, cY + gyY * irR * 0.3,
                        zE + irR * 0.62, irR * 0.32 * pScl * pSX, irR * 0.32 * pScl * pSY, irR * 0.13);
                    double hlK = shineK * (1 + 0.7 * shine), hl2K = shineK * (1 + 1.3 * shine);
                    Set(E.hl, cK - irR * 0.26 + gzX * irR * 0.2, cY - irR * 0.28,
                        zE + irR * 0.72, irR * 0.24 * hlK, irR * 0.24 * hlK, irR * 0.09 * hlK);
                    Set(E.hl2, cK + irR * 0.28 + gzX * irR * 0.2, cY + irR * 0.28,
                        zE + irR * 0.7, irR * 0.1 * hl2K, irR * 0.1 * hl2K, irR * 0.06 * hl2K);
                    double closedK = opnN;
                    // Lid tilt alone can lower the lid. Example: lidTilt 0.5 caps the opening at
                    // 0.85, which is below 0.95, so the lid shows.
                    if (Math.Abs(lidTilt) > 0.02) closedK = Math.Min(closedK, 1 - 0.3 * Math.Abs(lidTilt));
                    bool down2 = closedK < 0.95;
                    EVis(n, E_LID, E.lid, down2);
                    if (down2)
                    {
                        // The tilt mirrors per side, and the drop vector turns with it.
                        double tiltA = -side * lidTilt * 0.42;
                        double drop = -irR * (0.35 + 0.75 * closedK);
                        double cs = Math.Cos(tiltA), sn = Math.Sin(tiltA);
                        Set(E.lid, cK - drop * sn, cY + drop * cs,
                            zE + irR * 0.5,
                            irR * 1.04,
                            irR * Math.Max(0.04, 1 - closedK) * 1.05,
                            irR * 0.3);
                        Rot(E.lid, 0, 0, tiltA);
                    }

                    bool lowerOn = lower > 0.02;
                    EVis(n, E_LO, fp.lidLo[n], lowerOn);
                    if (lowerOn)
                    {
                        // One lower-lid mesh serves every eye, rebuilt only when its value
                        // changes.
                        if (lower != fp.lastLower) { fp.lowGeo.Update(lower); fp.lastLower = lower; }
                        Set(fp.lidLo[n], cK, cY, zE, irR, irR, irR);
                    }
                    bool wellOn = tears > 0.12 && !oneOfThree;
                    EVis(n, E_WELL, fp.well[n], wellOn);
                    if (wellOn)
                    {
                        // The well grows from tears 0.12 to 0.52. Example: 0.32 gives half height.
                        double tK = Math.Min(1, (tears - 0.12) / 0.4);
                        Set(fp.well[n], cK, cY + irR * (0.5 - 0.25 * lower), zE + irR * 0.7,
                            irR * 0.6, irR * 0.22 * tK, irR * 0.12);
                        Rot(fp.well[n], 0, 0, 0);
                    }
                }
                EVis(n, E_BROW, _brows[n], !oneOfThree);
                if (!oneOfThree)
                {
                    // Lift combines BrowUp, per-side asymmetry and widening; BrowFx.y adds on top.
                    double lift = browLift * 0.34 + side * browAsym * 0.24 + 0.1 * widen;
                    double by = cY - irR * 1.3 - irR * BrowFx.y - irR * lift;
                    // Knitting pulls each brow's x position toward the centre; bz is used as that
                    // x coordinate.
                    double bz = cK - side * browKnit * irR * 0.2;
                    Set(_brows[n], bz, by, zE + rH * 0.06, irR * 0.58, irR * 0.11 * (1 + 0.25 * Math.Max(0, -browIn)), irR * 0.1);
                    Rot(_brows[n], 0, 0, (n == 0 ? 1 : -1) * (B.browTilt * 0.9 + BrowFx.x - browIn * 0.5));
                }
                // Tears: a stream from the well, then drops that fall a little further and shrink.
                bool dropsOn = tears > 0.45 && !oneOfThree;
                EVis(n, E_TS, fp.tearS[n], dropsOn);
                EVis(n, E_TD, fp.tearD[n], dropsOn);
                if (dropsOn)
                {
                    // Drops grow from tears 0.45 to 1. Each drop cycles about every 1.18 s, with
                    // eyes offset by 0.37 of a cycle.
                    double dK = Math.Min(1, (tears - 0.45) / 0.55);
                    double dx = cK + (side != 0 ? side : 1) * irR * 0.30, dy = cY + irR * 0.78;
                    double depth = rH * 0.5 * dK;
                    Set(fp.tearS[n], dx, dy + depth * 0.5, rH * 0.86, irR * 0.085, Math.Max(irR * 0.05, depth * 0.5), irR * 0.05);
                    double ph = tE * 0.85 + n * 0.37; ph -= Math.Floor(ph);
                    double dSc = irR * 0.12 * (0.55 + 0.45 * Math.Sin(Math.PI * Math.Min(1.0, ph * 1.4)));
                    Set(fp.tearD[n], dx, dy + depth + ph * rH * 0.10, rH * 0.84, dSc, dSc * 1.25, dSc * 0.8);
                }
            }

            // ---------------- mouth ----------------
            double mouthX = -rH * 0.05 + eyeR * 1.02 + rH * 0.16 + rH * t.mouth.y;
            double mouthZ = rH * t.mouth.z;
            Vis(_smile, V_SMILE, false); Vis(_openMouth, V_OPEN, false);
            // The time argument lets MouthShape animate the shape.
            var mouth = MouthShape.Of(F, (float)(tE * 7.0));
            bool open = mouth.Open > 0.05f;
            double irRm = rH * 0.22, hrRm = rH * 0.15, mr = rH * 0.12, zzm = rH * 1.0 + mouthZ;

            if (!open)
            {
                // line form
                Vis(fp.cav, V_CAV, false); Vis(fp.teethT, V_TT, false); Vis(fp.teethB, V_TB, false);
                Vis(fp.line, V_LINE, true);
                Set(fp.line, 0, mouthX, zzm, irRm, hrRm, mr);
                // The line mesh is rebuilt only when the shape's line inputs change.
                if (!fp.lineBuilt || !mouth.SameLine(ref fp.lastLine))
                {
                    fp.lineGeo.Update(ref mouth); fp.lastLine = mouth; fp.lineBuilt = true;
                }
            }
            else
            {
                // parted form
                Vis(fp.line, V_LINE, false); Vis(fp.cav, V_CAV, true);
                Set(fp.cav, 0, mouthX, zzm, irRm, hrRm, mr);
                bool fresh = false;
                // fresh forces the teeth bands to rebuild whenever the cavity they follow was
                // rebuilt.
                if (!fp.cavBuilt || !mouth.SameCavity(ref fp.lastCav))
                {
                    fp.cavGeo.Update(ref mouth); fp.lastCav = mouth; fp.cavBuilt = true; fresh = true;
                }
                // The top band height comes from the larger of teeth and grit; the bottom band
                // only from grit. Example: Teeth 0.5 and Grit 0 give 0.31 and 0, so only the top
                // shows.
                float hT = Math.Max(mouth.Teeth, mouth.Grit) * 0.62f, hG = mouth.Grit * 0.52f;
                bool topOn = hT > 0.03f, botOn = hG > 0.03f;
                Vis(fp.teethT, V_TT, topOn); Vis(fp.teethB, V_TB, botOn);
                if (topOn)
                {
                    Set(fp.teethT, 0, mouthX, zzm, irRm, hrRm, mr);
                    if (fresh || hT != fp.lastTeethH) { fp.bandT.Update(fp.cavGeo, true, hT, 0.16f, 0.84f); fp.lastTeethH = hT; }
                }
                if (botOn)
                {
                    Set(fp.teethB, 0, mouthX, zzm, irRm, hrRm, mr);
                    if (fresh || hG != fp.lastGritH) { fp.bandB.Update(fp.cavGeo, false, hG, 0.22f, 0.78f); fp.lastGritH = hG; }
                }
            }
            float tgV = Mathf.Clamp01(F[A.Tongue]);
            // The tongue shows inside an open mouth above 0.05, or above 0.55 sticking out of a
            // closed mouth.
            bool tgOn = tgV > 0.05f && (open || tgV > 0.55f);
            Vis(fp.tongue, V_TONGUE, tgOn);
            if (tgOn)
            {
                double irTn = FaceGeo.HalfWidth(ref mouth) * irRm;
                double t0, t1;
                // An open mouth takes the gap from sample 10 of the cavity's edges; a closed one
                // takes a fixed gap around the line's centre.
                if (open && fp.cavBuilt) { t0 = fp.cavGeo.Bot[10]; t1 = fp.cavGeo.Top[10]; }
                else { FaceGeo.Center(ref mouth, 0.5f, out _, out float cy, out _); t0 = cy + 0.16f; t1 = cy - 0.16f; }
                double gap = Math.Max(0, (t0 - t1) * hrRm);
                // up rises from 0 at 0.55 to 1 at 1 and pushes the tongue out and forward.
                double up = Math.Max(0, (tgV - 0.55) / 0.45);
                double irTz = Math.Min(rH * 0.12, irTn * 0.42);
                double tz = Math.Max(rH * 0.035, Math.Min(rH * 0.09, gap * 0.34 + up * rH * 0.05));
                double yT = mouthX + t0 * hrRm - tz * 1.02 + up * tz * 1.5;
                double rFT = -mouth.Skew * rH * 0.03;
                Set(fp.tongue, rFT, yT, zzm + rH * (0.005 + 0.035 * up), irTz, tz, rH * 0.05);
            }
            double fangX = FaceGeo.HalfWidth(ref mouth);
            for (int n = 0; n < _fangs.Count; n++)
            {
                // Fangs need teeth kind 1, no strong frown, and not a round open mouth. Fang 0
                // sits at 0.92 along the edge and on the -x side.
                bool sharp = B.teeth == 1 && mouth.Smile > -0.25f && !(open && mouth.Round > 0.5f);
                Show(_fangs[n], sharp);
                if (!sharp) continue;
                float at = n != 0 ? 0.08f : 0.92f;
                double sy;
                if (open && fp.cavBuilt)
                    sy = mouthX + fp.cavGeo.Top[(int)(at * 20)] * hrRm + rH * 0.035;
                else
                {
                    var rest = new MouthShape { Smile = 1f };
                    FaceGeo.Center(ref mouth, at, out _, out float ty, out _);
                    FaceGeo.Center(ref rest, at, out _, out float py, out _);
                    // A closed mouth places fangs relative to how far the line differs from a
                    // plain smile.
                    sy = mouthX - rH * 0.01 + (ty - py) * hrRm;
                }
                Set(_fangs[n], (n != 0 ? 1 : -1) * rH * 0.185 * fangX, sy, rH * 1.02 + mouthZ, rH * 0.05, rH * 0.075, rH * 0.045);
            }
            for (int n = 0; n < _teethRow.Count; n++)
            {
                // Teeth kind 2 shows three teeth along the cavity's top edge, only while it is
                // open.
                bool rowOn = open && B.teeth == 2 && fp.cavBuilt;
                Show(_teethRow[n], rowOn);
                if (!rowOn) continue;
                int ix = (int)((0.38f + 0.12f * n) * 20);
                Set(_teethRow[n], fp.cavGeo.X[ix] * irRm, mouthX + fp.cavGeo.Top[ix] * hrRm + rH * 0.035, rH * 1.03 + mouthZ,
                    rH * 0.048, rH * 0.058, rH * 0.04);
            }
            // cheeks: the trait blush grows with the blush and puff channels; without the
            // trait only the channels show them.
            float blush = Mathf.Clamp(F[A.Blush], 0f, 1.5f);
            float puff = Mathf.Clamp01(F[A.Puff]);
            // With the blush trait, channels enlarge a cheek that is always shown. Without it,
            // channels alone size it. Example: blush 0.5 and puff 0 give 0.55.
            double blushK = B.blushOn
                ? 1 + 0.35 * blush + 0.25 * puff
                : Math.Min(1.25, Math.Max(blush * 1.1 + (blush > 0.03f ? 0.15 * puff : 0), 0.8 * puff));
            bool blushOn = blushK > 0.05;
            Vis(_cheekL, V_CHL, blushOn); Vis(_cheekR, V_CHR, blushOn);
            if (blushOn)
            {
                double yyC = -rH * 0.05 + eyeR * 0.85;
                double xxC = eyeR * 0.42 * (1 + 0.15 * puff);
                Set(_cheekL, -eSp - xxC, yyC, rH * 0.82, rH * 0.16 * blushK, rH * 0.1 * blushK, rH * 0.08);
                Set(_cheekR, eSp + xxC, yyC, rH * 0.82, rH * 0.16 * blushK, rH * 0.1 * blushK, rH * 0.08);
            }
            float maxSweat = Mathf.Clamp01(F[A.Sweat]);
            bool sweating = maxSweat > 0.05f;
            Vis(fp.sweat, V_SWEAT, sweating); Vis(fp.sweatHl, V_SWHL, sweating);
            if (sweating)
            {
                // A sweat bead cycles about every 2.2 s: it swells over the first third, then
                // slides down 0.28 head radii while shrinking.
                double ts = tE * 0.45;
                ts -= Math.Floor(ts);
                double inT = Math.Min(1, ts * 3), outT = Math.Max(0, ts - 0.33) / 0.67;
                double ew = maxSweat * (0.6 + 0.4 * inT) * (1 - 0.35 * outT);
                double ex = (fx == 1 ? eyeR * 0.9 : eSp + eyeR * 0.95), ey = -rH * 0.08 + rH * t.eye.y - eyeR * 1.05 + outT * rH * 0.28, ez = rH * (0.88 + t.eye.z) + eyeR * 0.25;
                Set(fp.sweat, ex, ey, ez, rH * 0.075 * ew, rH * 0.105 * ew, rH * 0.05 * ew);
                Set(fp.sweatHl, ex - rH * 0.02 * ew, ey - rH * 0.03 * ew, ez + rH * 0.035 * ew, rH * 0.022 * ew, rH * 0.028 * ew, rH * 0.014 * ew);
            }
        }

        public void Pose(Rig rig, BuddyState S)
        {
            // Each frame the whole body is rebuilt from the rig. Scales and positions are written
            // fresh rather than accumulated, except where PuffHead and PoseDetail multiply after
            // them.
            var t = _tune;
            var sh = t.shade ?? DefShade;
            var sp = t.shapes ?? DefShapes;
            BuddyTune.ArchD a = (t.arch ?? DefArch).Of(T.archetype);
            double amt = T.archAmt;
            // Archetype factors for each body region, scaled by the archetype amount.
            double akBodyW = BuddyTune.Arches.K(a.bodyW, amt);
            double akBodyH = BuddyTune.Arches.K(a.bodyH, amt);
            double akHeadW = BuddyTune.Arches.K(a.headW, amt);
            double akHeadH = BuddyTune.Arches.K(a.headH, amt);
            double akEar = BuddyTune.Arches.K(a.ear, amt);
            double akArm = BuddyTune.Arches.K(a.arm, amt);
            double akLeg = BuddyTune.Arches.K(a.leg, amt);
            double akPaw = BuddyTune.Arches.K(a.paw, amt);
            double akFoot = BuddyTune.Arches.K(a.foot, amt);
            double akTail = BuddyTune.Arches.K(a.tail, amt);
            double Ht = rig.Ht;
            double rH = rig.rH;
            double eyeGaze = S.gazeK;
            double gazeX = 0.0;
            // gazeX here is always 0. gazeY carries the horizontal gaze as head yaw and gazeZ the
            // vertical gaze as pitch.
            double gazeY = gazeX + S.gazeX * eyeGaze * 0.3;
            double gazeZ = S.gazeY * eyeGaze * 0.22;

            double girthPow = Math.Pow(B.girth, 0.6);
            double statPow = Math.Pow(B.stature, 0.5);
            double stretch = 1 + rig.breath * 0.5;
            var w = t.walk;
            // The v2 walk applies only when the tune enables it and the creature is moving.
            bool v2 = w != null && w.v2 && S.moving;
            double ch = v2 ? w.character : 0;
            // Girth and stature shape bob amplitude, knee rhythm and stride length. Example: girth
            // 1.5 and character 1 give amp 1.7.
            double amp = 1 + ch * (Math.Min(1.6, Math.Max(0, (B.girth - 0.9) * 1.5)) - 0.2);
            double rhy = 1 + ch * Math.Min(1.0, Math.Max(-0.4, (B.stature - 1) * 1.2));
            double lin = 1 + ch * Math.Min(0.35, Math.Max(-0.3, (B.stature - 1) * 0.6));
            StrideLocal = v2 ? rig.bodyW * t.body.w * akBodyW * t.leg.stride * lin : 0;
            double bob = v2 ? -Math.Cos(S.walkP * 6.2832) * 0.05 * w.roll * amp : 0;
            double lim = S.moving && _limp > 0.01f ? Math.Max(0, Math.Cos(S.walkP * 6.2832)) * _limp : 0;   // body sinks on the bearing paw
            // Example: at walk phase 0 with limp 1, the body drops 6% of its height and rolls 0.12
            // rad.
            bob += lim * 0.12;

            Pos(BodyG, rig.cxb, rig.bodyCy - lim * rig.bodyH * 0.06, 0);
            Rot(BodyG, 0, gazeX, (rig.pose != null ? rig.pose.lean * 0.1 : 0) + bob);
            // Breathing stretches width and depth; girth widens and stature raises.
            Scl(_torso, rig.bodyW * t.body.w * akBodyW * stretch * girthPow,
                rig.bodyH * t.body.h * akBodyH * statPow,
                rig.bodyW * t.body.depth * stretch);
            Set(_belly, 0, rig.bodyH * 0.18, rig.bodyW * 0.5,
                rig.bodyW * 0.62 * girthPow, rig.bodyH * 0.66 * statPow, rig.bodyW * 0.16);
            Pos(_heart, 0, rig.bodyH * t.heart.y, rig.bodyW * t.heart.proud);
            double beat = 1 + (stretch - 1) * 0.35;
            double hth = HeartFx > 0.001f ? Math.Min(1, (double)HeartFx) : 0;
            // The heart effect enlarges the heart by up to 14%, plus a throb of up to 10% on the
            // square of a sine.
            if (hth > 0) beat *= 1 + hth * 0.14 + hth * 0.10 * Math.Max(0, Math.Sin(S.t * 8.4)) * Math.Max(0, Math.Sin(S.t * 8.4));
            Scl(_heart, rig.bodyW * t.heart.size * beat, rig.bodyW * t.heart.size * beat, 1);
            // Nearly closed eyes dim the heart to 0.14; otherwise arousal and glow raise it to at
            // most 0.95.
            double heartOpacity = S.eyeOpen < 0.3 ? 0.14 : Math.Min(0.95, 0.55 + S.arousal * 0.4 + B.glow * 0.18);
            if (hth > 0) heartOpacity = Math.Min(0.98, heartOpacity + hth * 0.35);
            _heartMat.SetFloat(IdOpacity, (float)(heartOpacity * sh.heartGlow));

            Pos(HeadG, rig.headX, rig.headCy, rH * t.head.z);
            HeadPos = new Vector3((float)rig.headX, (float)rig.headCy, (float)(rH * t.head.z));
            Vector3 loose = LooseHead();
            double pitch = gazeZ + loose.x, yaw = gazeY + HeadTurn, roll = rig.tilt + loose.z;
            // Skips the adds when no head effect is set.
            if (HeadFx == Vector3.zero) Rot(HeadG, pitch, yaw, roll);
            else Rot(HeadG, pitch + HeadFx.x, yaw + HeadFx.y, roll + HeadFx.z);
            Scl(_head, rH * Or(rig.wsc, 1) * t.head.w * akHeadW * Math.Pow(girthPow, 0.5),
                rH * t.head.h * akHeadH, rH * t.head.depth);
            // Puff runs after the head scale is written, because it multiplies that scale.
            if (Face != null && Face[A.Puff] > 0.001f) PuffHead(Face[A.Puff]);

            // ---------- face / eyes ----------
            if (Face != null) PoseFace(rig, S);
            else
            {
                // Switching back from expressions hides their extra parts.
                if (_fp != null) HideFaceParts();
                int fx = _eyes.Count;
                double eyeR = rH * t.eye.size * B.eyeSize * (fx == 1 ? 1.28 * sp.loneEye : 1.0);
                double opn = Math.Max(0, S.eyeOpen);
                // An opening under 0.3 counts as a squint: the eye is hidden and a flat lid drawn.
                bool squint = opn < 0.3;
                double pScl = 1 + S.curious * 0.3 - S.pain * 0.28;
                var pupilT = sp.PupilOf(B.pupil);
                double pSX = PUPIL_SX[B.pupil] * pupilT.w, pSY = PUPIL_SY[B.pupil] * pupilT.h;
                double eSp = Clamp(eyeR * t.eye.spread * B.eyeSpread, rH * 0.3 * sp.spreadMin, rH * 0.52 * sp.spreadMax);
                double shineK = sh.eyeShine;
                double zE = rH * (0.88 + t.eye.z);
                for (int n = 0; n < fx; n++)
                {
                    bool lastAndThird = fx == 3 && n == 2;
                    double cxE = fx == 1 ? 0 : lastAndThird ? 0 : (n == 0 ? -1 : 1) * eSp;
                    double cyE = (lastAndThird ? -rH * 0.52 : -rH * 0.08) + rH * t.eye.y;
                    double irR = lastAndThird ? eyeR * 0.55 * sp.thirdEye : eyeR;

                    var E = _eyes[n];
                    Show(E.w, !squint); Show(E.ir, !squint); Show(E.ir2, !squint);
                    Show(E.pu, !squint); Show(E.hl, !squint); Show(E.hl2, !squint);
                    Show(E.rm, !squint);

                    if (squint)
                    {
                        Show(E.lid, true);
                        Set(E.lid, cxE, cyE + irR * 0.1, zE + rH * 0.12,
                            irR * 0.6, irR * 0.14, irR * 0.12);
                    }
                    else
                    {
                        Set(E.rm, cxE, cyE, zE - rH * 0.02, irR * 1.06, irR * 1.06, irR * 0.6);
                        double gzX = S.gazeX * eyeGaze, gyY = S.gazeY * eyeGaze;
                        Set(E.w, cxE, cyE, zE, irR, irR, irR * 0.6);
                        Set(E.ir, cxE + gzX * irR * 0.28, cyE + gyY * irR * 0.24,
                            zE + irR * 0.42, irR * 0.72, irR * 0.72, irR * 0.22);
                        Set(E.ir2, cxE + gzX * irR * 0.3, cyE + gyY * irR * 0.26,
                            zE + irR * 0.52, irR * 0.5, irR * 0.5, irR * 0.16);
                        Set(E.pu, cxE + gzX * irR * 0.36, cyE + gyY * irR * 0.3,
                            zE + irR * 0.62, irR * 0.32 * pScl * pSX, irR * 0.32 * pScl * pSY, irR * 0.13);
                        Set(E.hl, cxE - irR * 0.26 + gzX * irR * 0.2, cyE - irR * 0.28,
                            zE + irR * 0.72, irR * 0.24 * shineK, irR * 0.24 * shineK,
                            irR * 0.09 * shineK);
                        Set(E.hl2, cxE + irR * 0.28 + gzX * irR * 0.2, cyE + irR * 0.28,
                            zE + irR * 0.7, irR * 0.1 * shineK, irR * 0.1 * shineK,
                            irR * 0.06 * shineK);
                        bool lidOn = opn < 0.95;
                        Show(E.lid, lidOn);
                        if (lidOn)
                            Set(E.lid, cxE, cyE - irR * (0.35 + 0.75 * opn), zE + irR * 0.5,
                                irR * 1.04, irR * Math.Max(0.04, 1 - opn) * 1.05, irR * 0.3);
                        var brow = _brows[n];
                        Show(brow, !lastAndThird);
                        Set(brow, cxE, cyE - irR * 1.3 - irR * BrowFx.y, zE + rH * 0.06, irR * 0.58, irR * 0.11, irR * 0.1);
                        Rot(brow, 0, 0, (n == 0 ? 1 : -1) * (B.browTilt * 0.9 + BrowFx.x));
                    }
                }
                // Brows are hidden on squint; otherwise each eye showed its own brow above.
                if (squint)
                    foreach (var br in _brows) Show(br, false);

                // Act 3 opens the mouth. MouthFx sets a floor that always exceeds 0.45. Example:
                // MouthFx 0.1 gives 0.554.
                double mouthOpen = S.arousal * 0.5 + (S.act == 3 ? 1 : 0);
                if (MouthFx > 0.001f) mouthOpen = Math.Max(mouthOpen, 0.46 + Math.Min(1.0, (double)MouthFx) * 0.94);
                bool openM = mouthOpen > 0.45 && !squint;
                Show(_smile, !openM);
                Show(_openMouth, openM);
                double mouthY = -rH * 0.05 + eyeR * 1.02 + rH * 0.16 + rH * t.mouth.y;
                double mouthZ = rH * t.mouth.z;
                if (!openM)
                {
                    Set(_smile, 0, mouthY, rH * 1.0 + mouthZ, rH * 0.22, rH * 0.15, rH * 0.12);
                    Rot(_smile, 0, 0, 0);
                }
                else
                    Set(_openMouth, 0, mouthY + rH * 0.04, rH * 0.98 + mouthZ, rH * 0.24,
                        rH * (0.1 + 0.12 * Clamp(mouthOpen, 0, 1.4)), rH * 0.1);
                for (int n = 0; n < _fangs.Count; n++)
                {
                    bool sharp = B.teeth == 1 && !squint;
                    Show(_fangs[n], sharp);
                    if (sharp)
                        Set(_fangs[n], (n != 0 ? 1 : -1) * rH * 0.185, mouthY - rH * 0.01, rH * 1.02 + mouthZ, rH * 0.05, rH * 0.075, rH * 0.045);
                }
                for (int n = 0; n < _teethRow.Count; n++)
                {
                    bool rowOn = openM && B.teeth == 2;
                    Show(_teethRow[n], rowOn);
                    if (rowOn)
                        Set(_teethRow[n], (n - 1) * rH * 0.105, mouthY - rH * 0.045, rH * 1.03 + mouthZ, rH * 0.048, rH * 0.058, rH * 0.04);
                }
                bool blushOn = B.blushOn && !squint;
                Show(_cheekL, blushOn);
                Show(_cheekR, blushOn);
                if (blushOn)
                {
                    double yyC = -rH * 0.05 + eyeR * 0.85;
                    Set(_cheekL, -eSp - eyeR * 0.42, yyC, rH * 0.82, rH * 0.16, rH * 0.1, rH * 0.08);
                    Set(_cheekR, eSp + eyeR * 0.42, yyC, rH * 0.82, rH * 0.16, rH * 0.1, rH * 0.08);
                }
            }

            // ---------- ears ----------
            int eti = B.ear;
            double etSx = EAR_SX[eti], etSy = EAR_SY[eti], etRot = EAR_ROT[eti];
            double etSize = akEar;
            // Ear kind 4 has no deck entry and zero size; the ear group is hidden for it below.
            if (eti < 4)
            {
                var cons = sp.EarOf(eti);
                etSx *= cons.w;
                etSy *= cons.h; etSize = cons.size * akEar;
                if (cons.tilt != 0) etRot += cons.tilt;
            }
            for (int i = 0; i < 2; i++)
            {
                var sg = rig.ears != null && i < rig.ears.Length ? rig.ears[i] : null;
                var ear = _ears[i];
                // An ear is shown only when the rig supplies that ear's data.
                Show(ear.g, sg != null && eti != 4);
                if (sg == null) continue;
                double exL = sg.x - rig.headX;
                double eyL = sg.y - rig.headCy;
                Pos(ear.g, exL + sg.sgn * rH * t.ear.x, eyL + rH * t.ear.y, 0);
                // The rig's ear roll is softened and clamped to ±0.95 rad before EarFx adds its
                // offset.
                double er = Clamp(sg.rot * 0.7, -0.95, 0.95);
                if (EarFx[i] != 0) er += EarFx[i];
                Rot(ear.g, 0, 0, er + sg.sgn * etRot);
                Scl(ear.m, sg.r * etSx * B.earSize * t.ear.scale * etSize,
                    sg.r * etSy * B.earSize * Or(sg.squash, 1) * t.ear.scale * etSize, sg.r * t.ear.z);
            }

            // ---------- horns ----------
            var hrn = _horns.Count > 0 ? sp.Horn(B.horn) : null;
            for (int n = 0; n < _horns.Count; n++)
            {
                var ho = _horns[n];
                int side = _horns.Count == 1 ? 0 : (n == 0 ? -1 : 1);
                // Kind 3 horns are 1.5× longer and wider at the base.
                double len = rH * (0.24 + 0.3 * B.hornLen) * (B.horn == 3 ? 1.5 : 1) * hrn.len;
                Pos(ho, side * rH * 0.36 * hrn.spread, (-rH * 0.74 - (side == 0 ? rH * 0.14 : 0)) * hrn.height, rH * 0.06);
                double xz = rH * (B.horn == 3 ? 0.2 : 0.15) * hrn.width;
                Scl(ho, xz, len, xz);
                double curl = (B.horn == 1 ? 0.5 + Math.Abs(B.hornCurl) * 0.5 : B.horn == 3 ? 0.1 : 0.22) * hrn.curl;
                // The horn curl mirrors per side, and a negative hornCurl reverses it.
                double tz = side * -curl * (B.hornCurl >= 0 ? 1 : -1);
                if (hrn.lean != 0) tz += (double)(side != 0 ? side : 1) * (double)(hrn.lean);
                Rot(ho, 0, 0, tz);
            }
            for (int n = 0; n < _antenna.Count; n++)
            {
                var an = _antenna[n]; int side = n != 0 ? 1 : -1;
                Set(an.s, side * rH * 0.28, -rH * 0.95, 0, rH * 0.06, rH * 0.38, rH * 0.06); Rot(an.s, 0, 0, side * 0.35);
                Set(an.t, side * rH * 0.42, -rH * 1.3, 0, rH * 0.075, rH * 0.075, rH * 0.075);
            }
            for (int n = 0; n < _crest.Count; n++)
            {
                int count = _crest.Count;
                double off = count == 1 ? 0 : (double)n / (count - 1) * 2 - 1;
                var cl = _crest[n];
                // Cones are flipped about X. Example: the centre cone sits at -0.82 head radii and
                // the outer cones at -0.92.
                if (B.crest == 1) { Set(cl, off * rH * 0.42, -rH * (0.92 - 0.1 * Math.Abs(off) * -1 - 0.1), rH * 0.02, rH * 0.1, rH * (0.3 - 0.1 * Math.Abs(off)), rH * 0.1); Rot(cl, Math.PI, 0, off * 0.45); }
                else { double ang = off * 0.95; Set(cl, Math.Sin(ang) * rH * 0.85, -Math.Cos(ang) * rH * 0.98, -rH * 0.06, rH * 0.16, rH * 0.42, rH * 0.07); Rot(cl, 0, 0, ang); }
            }
            for (int n = 0; n < _wings.Count; n++)   // wing buds on the body's sides
            {
                int side = n != 0 ? 1 : -1;
                Set(_wings[n], side * rig.bodyW * 0.95, -rig.bodyH * 0.3, -rig.bodyW * 0.38, rig.bodyW * 0.34, rig.bodyH * 0.58, rig.bodyW * 0.12); Rot(_wings[n], 0, 0, side * (-0.85 + WingFx));
            }

            // ---------- limbs ----------
            double limbK = Or(rig.awv, Ht * 0.04);
            double footK = Or(rig.lgw, Ht * 0.055);
            double armLen = t.arm.len * akArm;
            double legLen = t.leg.len * akLeg;
            float rk = ReachK > 0.001f ? Mathf.Min(1f, ReachK) : 0f;
            int reachArm = -1;
            for (int n = 0; n < 2; n++)
            {
                var arm = rig.arms[n];
                var legc = rig.legs[n]; var foot = rig.feet[n];
                double side = Or(arm.sgn, n != 0 ? 1 : -1);
                double bw = rig.bodyW * t.body.w * akBodyW;
                double cx = rig.cxb;
                double shx = cx + side * bw * t.arm.shoulderX;
                double handX = cx + side * bw * t.arm.side;
                double elbX = cx + side * bw * (t.arm.shoulderX + t.arm.side) * 0.5;
                double shy = arm.sy + rig.bodyH * t.arm.y;
                double elbY = shy + (arm.ey - arm.sy) * armLen;
                double handY = shy + (arm.hy - arm.sy) * armLen;
                // Arms swing opposite each other, and the v2 walk reverses their phase.
                double swing = S.moving ? Math.Sin(S.walkP * 6.2832 + (n != 0 ? Math.PI : 0) + (v2 ? Math.PI : 0)) * bw * t.arm.swing * StepScale : 0;
                double shz = rig.bodyW * t.arm.z;
                double elbZ = shz + swing * 0.5, handZ = shz + swing;
                // the first arm on the contact point's side reaches
                if (rk > 0f && reachArm < 0 && (ReachLocal.x - cx) * side >= 0) reachArm = n;
                var shoulder = new Vector3((float)shx, (float)shy, (float)shz);
                var elbow0 = new Vector3((float)elbX, (float)elbY, (float)elbZ);
                var hand0 = new Vector3((float)handX, (float)handY, (float)handZ);
                ShoulderPos[n] = shoulder;
                HandRest[n] = hand0;
                if (n == reachArm)
                {
                    // Reach blends from the rest arm to the IK solution by ReachK.
                    ReachIK(shoulder, elbow0, hand0, ReachLocal, (float)side, out Vector3 ikE, out Vector3 ikH);
                    Vector3 e1 = Vector3.Lerp(elbow0, ikE, rk);
                    Vector3 h1 = Vector3.Lerp(hand0, ikH, rk);
                    elbX = e1.x; elbY = e1.y; elbZ = e1.z;
                    handX = h1.x; handY = h1.y; handZ = h1.z;
                    ReachHand = h1;
                }
                float armK = ArmK[n];
                // An arm target applies after reach and blends from the result so far, so both can
                // act on one arm.
                if (armK > 0.001f)
                {
                    ReachIK(shoulder, elbow0, hand0, ArmTarget[n], (float)side, out Vector3 tgE, out Vector3 tgH);
                    float k = Mathf.Min(1f, armK);
                    Vector3 e1 = Vector3.Lerp(new Vector3((float)elbX, (float)elbY, (float)elbZ), tgE, k);
                    Vector3 h1 = Vector3.Lerp(new Vector3((float)handX, (float)handY, (float)handZ), tgH, k);
                    elbX = e1.x; elbY = e1.y; elbZ = e1.z;
                    handX = h1.x; handY = h1.y; handZ = h1.z;
                }
                PlaceSeg(_armSegs[n][0], shx, shy, shz, elbX, elbY, elbZ, limbK * 1.2 * t.arm.segW, limbK * 1.0 * t.arm.segW);
                PlaceSeg(_armSegs[n][1], elbX, elbY, elbZ, handX, handY, handZ, limbK * 1.0 * t.arm.segW, limbK * 0.7 * t.arm.segW);
                // A free hand sits 0.06 body widths forward; a reaching or targeted hand stays at
                // its IK point.
                Set(_hands[n], handX, handY, handZ + (n == reachArm || armK > 0.001f ? 0 : rig.bodyW * 0.06),
                    limbK * t.arm.paw * akPaw * B.pawSize, limbK * 1.5, limbK * 1.5);
                HandPos[n] = _hands[n].localPosition;
                if (_dtGeo)   // joints for the detail pass (limb scars)
                {
                    _armJ[n * 3] = shoulder;
                    _armJ[n * 3 + 1] = new Vector3((float)elbX, (float)elbY, (float)elbZ);
                    _armJ[n * 3 + 2] = new Vector3((float)handX, (float)handY, (float)handZ);
                }

                int lSide = n != 0 ? 1 : -1;
                double hipX = cx + lSide * bw * (0.5 + t.leg.outX);
                double kneeX = hipX;
                double footY = legc.y0 + (legc.y1 - legc.y0) * legLen;
                double kneeY = legc.y0 + (legc.ky - legc.y0) * legLen;
                double lp = S.walkP + (n != 0 ? 0.5 : 0);
                // The v2 walk uses the planted stride; otherwise a plain sine with legs half a
                // cycle apart.
                double stride = !S.moving ? 0
                    : v2 ? Planted(lp, w.plant) * bw * t.leg.stride * lin * StepScale
                    : Math.Sin(S.walkP * 6.2832 + (n != 0 ? Math.PI : 0)) * bw * t.leg.stride;
                // Example: limp 1 cuts the second leg's stride to 55%.
                if (n != 0 && _limp > 0.01f) stride *= 1 - 0.45 * _limp;   // the bad leg shortens its stride
                double footZ = rig.bodyW * 0.22 + stride;
                // In the v2 walk the knee lifts forward during the swing half of each leg's cycle.
                double kneeZ = footZ * 0.45 + (v2 ? Math.Max(0, Math.Cos(lp * 6.2832)) * Ht * 0.05 * w.knee * rhy : 0);
                PlaceSeg(_legSegs[n][0], hipX, legc.y0, 0, kneeX, kneeY, kneeZ, footK * 1.15 * t.leg.segW, footK * 1.0 * t.leg.segW);
                PlaceSeg(_legSegs[n][1], kneeX, kneeY, kneeZ, hipX, footY, footZ, footK * 1.0 * t.leg.segW, footK * 0.75 * t.leg.segW);
                Set(_feet[n], hipX, footY - footK * 0.4, footZ, footK * t.leg.foot * akFoot * B.pawSize, footK * 1.05, footK * 1.8);
                Rot(_feet[n], 0, 0, foot.rot);
                if (_dtGeo)
                {
                    _legJ[n * 3] = new Vector3((float)hipX, (float)legc.y0, 0f);
                    _legJ[n * 3 + 1] = new Vector3((float)kneeX, (float)kneeY, (float)kneeZ);
                    _legJ[n * 3 + 2] = new Vector3((float)hipX, (float)footY, (float)footZ);
                }
            }

            // ---------- tail ----------
            for (int n = 0; n < _tail.Count; n++)
            {
                // Each tail segment sways at its own phase, faster while moving.
                double tph = S.t;
                double twg = 1 + 0.35 * Math.Sin(tph * 0.31 + n);
                double twy = Math.Sin(tph * (S.moving ? 6 : 1.2) + n * 0.9) * Ht * 0.02 * twg;
                double twx = Math.Sin(tph * (S.moving ? 3 : 0.8) + n * 0.5) * rig.bodyW * 0.1 * (S.moving ? 0.5 : 1);

                if (TailFx > 0.001f) { twy *= 1f + TailFx; twx *= 1f + TailFx; }
                if (TailWag > 0.001f) TailWagInto(ref twy, ref twx, tph, n, rig);   // state, not appearance

                // tk runs from near 0 at the base toward 1 at the tip. Example: three segments
                // give 0.29, 0.57 and 0.86.
                double tk = (n + 1) / (_tail.Count + 0.5);
                Pos(_tail[n], rig.cxb + twx,
                    rig.bodyCy + rig.bodyH * (0.25 - tk * 0.5) + twy,
                    (-rig.bodyW * 0.3 - tk * rig.bodyW * 0.4) * t.tail.depth);
                // Segments shrink toward the tip; tail kind 1 is smaller overall.
                double ts = Ht * 0.035 * (1 - tk * 0.45) * (B.tail == 1 ? 0.8 : 1.15) * t.tail.size * akTail;
                Scl(_tail[n], ts, ts, ts);
            }

            Set(_shadow, rig.cxb, rig.floorY - 1, -rig.bodyW, rig.bodyW * 1.5, Ht * 0.045, 1);
            // Detail runs after the limbs so the joint positions it reads for limb scars are
            // current.
            PoseDetail(rig, S);
            ApplyFx();
            // Shadow alpha is 0.26 on the ground and fades to 0.16 as the hop reaches 0.2 Ht.
            _shadowMat.SetVector("_Color", new Vector4(0, 0, 0,
                (float)(0.16 + 0.1 * Math.Max(0, 1 - rig.hop / (Ht * 0.2 + 1e-9)))));
        }

        void ApplyFx()
        {
            // One read for the whole creature through _FxMul/_FxAdd. Age pales the fur
            // shells on top of it.
            if (FxMul != _fxMulSet || FxAdd != _fxAddSet || AgeK != _ageSet)
            {
                // Age pales only the fur shells. Example: AgeK 0.14 multiplies their light by 0.86
                // and adds 0.063.
                if (AgeK > 0.0005f)
                {
                    // The fur list is found lazily and found again when its first material has
                    // been destroyed.
                    if (_furMats == null || (_furMats.Count > 0 && _furMats[0] == null)) FindTraceMats();
                    var have = new HashSet<Material>(_furMats);
                    float ka = AgeK;
                    var mul = new Vector4(FxMul.x * (1f - ka), FxMul.y * (1f - ka), FxMul.z * (1f - ka), FxMul.w);
                    var add = FxAdd + new Vector4(0.45f * ka, 0.45f * ka, 0.45f * ka, 0f);
                    for (int i = 0; i < _tintMats.Count; i++)
                    {
                        bool fur = have.Contains(_tintMats[i]);
                        _tintMats[i].SetVector(IdFxMul, fur ? mul : FxMul);
                        _tintMats[i].SetVector(IdFxAdd, fur ? add : FxAdd);
                    }
                }
                else
                {
                    // With no age, every tinted material gets the same values.
                    for (int i = 0; i < _tintMats.Count; i++)
                    { _tintMats[i].SetVector(IdFxMul, FxMul); _tintMats[i].SetVector(IdFxAdd, FxAdd); }
                }
                _fxMulSet = FxMul;
                _fxAddSet = FxAdd;
                _ageSet = AgeK;
            }
            // Eye glow: a blend from this creature's own eye colours toward the glow colour.
            if (EyeGlowK != _eyeGlowSet && _irisM != null)
            {
                float wk = Mathf.Clamp01(EyeGlowK);
                var warm = new Vector4(EyeGlowColor.r, EyeGlowColor.g, EyeGlowColor.b, 1);
                _irisM.SetVector(IdColor, Vector4.Lerp(_irisC, warm, wk));
                _iris2M.SetVector(IdColor, Vector4.Lerp(_iris2C, warm, wk));
                _pupilM.SetVector(IdColor, Vector4.Lerp(_pupilC, warm * 0.55f, wk));
                _eyeGlowSet = EyeGlowK;
            }
        }


        /// <summary>
        /// A light source's glow over the body: colour and world-space direction, behind
        /// a keyword. Written only when it changes; targets every tinted material.
        /// </summary>
        public void SetFxLight(bool on, Vector4 col, Vector4 dir)
        {
            // Space is set by Build; before that there are no materials to write.
            if (Space == null) return;   // no body yet
            // materials added since the last call take the values already written
            int n = _tintMats.Count;
            for (int i = _fxLitN; i < n; i++)
            {
                var m = _tintMats[i];
                if (_fxLitColSet != Vector4.zero) m.SetVector(IdFxLitCol, _fxLitColSet);
                if (_fxLitDirSet != Vector4.zero) m.SetVector(IdFxLitDir, _fxLitDirSet);
                if (_fxLitOn) m.EnableKeyword(KW_FXLIGHT);
            }
            _fxLitN = n;
            // When off, colour and direction are not written; their last values stay recorded for
            // materials added later.
            if (on)
            {
                if (col != _fxLitColSet)
                { for (int i = 0; i < n; i++) _tintMats[i].SetVector(IdFxLitCol, col); _fxLitColSet = col; }
                if (dir != _fxLitDirSet)
                { for (int i = 0; i < n; i++) _tintMats[i].SetVector(IdFxLitDir, dir); _fxLitDirSet = dir; }
            }
            // The keyword follows the on flag and is toggled only when the flag changes.
            if (on != _fxLitOn)
            {
                for (int i = 0; i < n; i++)
                {
                    if (on) _tintMats[i].EnableKeyword(KW_FXLIGHT);
                    else _tintMats[i].DisableKeyword(KW_FXLIGHT);
                }
                _fxLitOn = on;
            }
        }

        /// <summary>
        /// The trace on the fur: x stamp, y cut, z mud, w soot, plus carried snow.
        /// </summary>
        public Vector4 Traces => !_traceOn ? Vector4.zero : _traceSet;
        public bool TracesOn => _traceOn;
        public void SetTraces(Vector4 t, Vector4 snow)
        {
            // Ignored until Build has run.
            if (Space == null) return;
            if (_furMats == null || (_furMats.Count > 0 && _furMats[0] == null)) FindTraceMats();
            // Any positive trace channel turns traces on. Snow alone does not, and neither do zero
            // or negative channels.
            bool on = t.x > 0 || t.y > 0 || t.z > 0 || t.w > 0;
            if (on)
            {
                if (t != _traceSet)
                {
                    for (int i = 0; i < _furMats.Count; i++) _furMats[i].SetVector(IdTrace, t);
                    _traceSet = t;
                }
                if (snow != _traceSnowSet)
                {
                    for (int i = 0; i < _furMats.Count; i++) _furMats[i].SetVector(IdTraceSnow, snow);
                    _traceSnowSet = snow;
                }
            }
            if (on != _traceOn)
            {
                for (int i = 0; i < _furMats.Count; i++)
                {
                    if (on) _furMats[i].EnableKeyword(KW_TRACE);
                    else _furMats[i].DisableKeyword(KW_TRACE);
                }
                _traceOn = on;
            }
            // mud on the pads: the foot and hand materials are lerped toward the mud colour.
            float mud = t.z > 0 ? (t.z < 1 ? t.z : 1f) : 0f;
            if (mud != _mudSet)
            {
                if (_footMat != null)
                    _footMat.SetVector(IdColor, mud > 0 ? TraceMudOf(_footC0, mud * 0.75f) : _footC0);
                if (_handMat != null)
                    _handMat.SetVector(IdColor, mud > 0 ? TraceMudOf(_handC0, mud * 0.35f) : _handC0);
                _mudSet = mud;
            }
        }
        static Vector4 TraceMudOf(Vector4 c, float k)
        { return new Vector4(c.x + (TraceMud.x - c.x) * k, c.y + (TraceMud.y - c.y) * k, c.z + (TraceMud.z - c.z) * k, c.w); }
        void FindTraceMats()
        {
            // Collects fur materials by shader identity and resets the last-written trace values,
            // so the next SetTraces writes everything again.
            _furMats = new List<Material>(64);
            _traceOn = false;
            _traceSet = Vector4.zero;
            _traceSnowSet = Vector4.zero;
            _mudSet = 0f;
            var furSh = BuddyLook.Shader("Fur");
            var detSh = _dtSh ? BuddyDetailKit.FurShader : null;
            for (int i = 0; i < _mats.Count; i++)
            {
                var m = _mats[i];
                if (m != null && ((furSh != null && m.shader == furSh) ||
                                  (detSh != null && m.shader == detSh))) _furMats.Add(m);
            }
            // Every foot shares one material and every hand another, so the first foot and first
            // hand find both pad materials.
            var f0 = _feet.Count > 0 ? _feet[0].GetComponent<MeshRenderer>() : null;
            _footMat = (f0 != null) ? f0.sharedMaterial : null;
            var h0 = _hands.Count > 0 ? _hands[0].GetComponent<MeshRenderer>() : null;
            _handMat = (h0 != null) ? h0.sharedMaterial : null;
            if (_footMat != null) _footC0 = _footMat.GetVector(IdColor);
            if (_handMat != null) _handC0 = _handMat.GetVector(IdColor);
        }

        // Two-bone reach: the hand goes along shoulder→target (stretching the chain up to
        // REACH_STRETCH), the elbow bends toward a pole up and out on the arm's side.
        static void ReachIK(Vector3 s, Vector3 e0, Vector3 h0, Vector3 target, float side, out Vector3 elbow, out Vector3 hand)
        {
            // Segment lengths come from the rest pose, so the chain keeps its proportions.
            float la = (e0 - s).magnitude;
            float lb = (h0 - e0).magnitude;
            float chain = Mathf.Max(0.0001f, la + lb);
            Vector3 d = target - s;
            float len = d.magnitude;
            // A target at the shoulder leaves the rest pose.
            if (len < 0.0001f) { elbow = e0; hand = h0; return; }
            Vector3 dir = d / len;
            float dist = Mathf.Min(len, chain * REACH_STRETCH);
            // Beyond the chain's reach, both segments stretch evenly, up to REACH_STRETCH.
            float stretch = Mathf.Max(1f, dist / (chain * 0.999f));
            float ua = la * stretch, ub = lb * stretch;
            hand = s + dir * dist;
            var pole = new Vector3(side * 0.6f, 1f, -0.25f);
            // The pole is projected off the reach direction. If nothing is left, a cross product
            // with +Z supplies one.
            pole -= dir * Vector3.Dot(pole, dir);
            if (pole.sqrMagnitude < 1e-6f) pole = Vector3.Cross(dir, Vector3.forward);
            pole.Normalize();
            // The law of cosines gives the shoulder angle. Example: segments 1 and 1 with the
            // target at 1 give 0.5, so the elbow bends 60 degrees toward the pole.
            float along = Mathf.Clamp((ua * ua + dist * dist - ub * ub) / (2f * ua * dist), -1f, 1f);
            float perp = Mathf.Sqrt(Mathf.Max(0f, 1f - along * along));
            elbow = s + (dir * along + pole * perp) * ua;
        }

        public void Dispose()
        {
            // Object.Destroy is deferred to the end of the frame. Kit meshes are never registered
            // and survive.
            if (Space != null) UnityEngine.Object.Destroy(Space.gameObject);
            foreach (var m in _mats) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (var m in _meshes) if (m != null) UnityEngine.Object.Destroy(m);
            _mats.Clear(); _meshes.Clear();
        }
        // Edit-mode teardown; play mode uses Dispose.
        public void DisposeImmediate()
        {
            // DestroyImmediate removes the objects at once, as edit mode needs.
            if (Space != null) UnityEngine.Object.DestroyImmediate(Space.gameObject);
            foreach (var m in _mats) if (m != null) UnityEngine.Object.DestroyImmediate(m);
            foreach (var m in _meshes) if (m != null) UnityEngine.Object.DestroyImmediate(m);
            _mats.Clear(); _meshes.Clear();
        }
    }
}
