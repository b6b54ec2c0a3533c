/*
 * Pools and animates arena effect shapes, each a GameObject carrying one or two materials on the
 * ArenaFx2Mesh shader, drawn either with shared procedural meshes or with per-shape strips rebuilt
 * from scratch buffers. The public factories rent a shape through Get, which reuses a dead shape
 * of the same kind or makes a new one and resets the common fields; the factory then sets
 * kind-specific fields, mesh and material state, and returns the shape for the caller to adjust.
 * Tick must run every frame with the current camera: it ages each live shape, kills it at end of
 * life or end fade, works out growth, dissolve and opacity, then writes transform and shader
 * values per kind, regenerating bolt, arc, beam and trail geometry. Every shape shares one random
 * generator and one set of scratch buffers, so all calls belong on one thread. Dispose destroys
 * all materials, meshes and the root object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Habitat.Stage;

namespace Buddies.Arena.Fx
{
    /// <summary>
    /// Pooled FX mesh shapes drawn with the shared Resources/ArenaFx2Mesh shader.
    /// Every factory returns the shape so the caller can tweak it further.
    /// </summary>
    public sealed class Fx2Shapes : IDisposable
    {
        /// <summary>
        /// Shape kinds. The int value is stored in Fx2Shape.Kind and decides pool matching in Get,
        /// the mesh and material count in Make, and the draw branch in Tick. GlobeDual and
        /// ColumnDual are the two-material forms of Globe and Column, picked by style in their
        /// factories.
        /// </summary>
        enum K2 { Globe, GlobeDual, Ring, Decal, Sigil, Bolt, Beam, Trail, Arc,
                  Crystal, Shard, Slash, Column, ColumnDual, Billboard, Rays }

        // ===== pool, dynamic meshes, channel branches =====

        const int MAXV = 1024, MAXT = 3072, LVL = 5, CH = 65;
        /// <summary>
        /// 32 trail samples spaced at least 0.012 s apart span at least 0.372 s of motion, while
        /// Trail caps the visible tail (TailSec) at 0.3 s.
        /// </summary>
        const int TRAIL_MAX = 32;
        const float TRAIL_STEP = 0.012f;

        // Shapes are created lazily per kind and recycled once they die.
        readonly Fx2 _owner;
        /// <summary>
        /// Every shape ever made, alive or dead. Get, Warm, Tick, Clear, LiveCount and Dispose all
        /// scan it linearly, and nothing is removed from it until Dispose, so the pool only grows.
        /// </summary>
        readonly List<Fx2Shape> _all = new(96);
        /// <summary>
        /// Handed out by every factory when the shader failed to load. It is never added to _all,
        /// so Tick never updates it and nothing written to it is drawn.
        /// </summary>
        readonly Fx2Shape _inert = new();
        /// <summary>
        /// Crystal meshes keyed by spikes*8+variant and shard meshes by variant 0..3; each is built
        /// on first request and then shared by every shape of that kind.
        /// </summary>
        readonly Dictionary<int, Mesh> _crystals = new();
        readonly Mesh[] _shards = new Mesh[4];
        /// <summary>
        /// Tips the XY quad onto the XZ plane, used for flat sigils.
        /// </summary>
        static readonly Quaternion QFlat = Quaternion.AngleAxis(90f, Vector3.right);
        readonly Transform _root;
        readonly Shader _sh;
        /// <summary>
        /// Unit meshes built once in the constructor. The ...2 versions repeat every triangle in a
        /// second submesh so a two-material renderer draws the full shape once per material.
        /// </summary>
        readonly Mesh _sphere1, _sphere2, _ring, _quad, _flat2, _cyl1, _cyl2;
        /// <summary>
        /// A fixed seed makes the draws repeat for an identical call sequence. Every seed, jitter,
        /// fork choice and flicker in this class comes from this one generator.
        /// </summary>
        readonly System.Random _r = new(47);

        // Dynamic-mesh scratch, sized once. This module runs on the main thread only.
        readonly Vector3[] _rv = new Vector3[MAXV], _rn = new Vector3[MAXV];
        /// <summary>
        /// Vertex scratch for one dynamic mesh at a time: BeginStrip resets the counts, Strip or
        /// BuildSlash append, and Upload copies just the first _vc entries into the shape's own
        /// mesh.
        /// </summary>
        readonly Vector4[] _ru0 = new Vector4[MAXV], _ru1 = new Vector4[MAXV];
        readonly Color[] _rc = new Color[MAXV];
        /// <summary>
        /// Index scratch. 3072 indices are 512 quads at six indices each, matching the 512 point
        /// pairs that 1024 vertices allow.
        /// </summary>
        readonly int[] _rt = new int[MAXT];
        /// <summary>
        /// One point buffer per fork level, so Forks can read a parent's points from one buffer
        /// while writing a child's into the next. CH = 65 holds a 2^6+1 channel; the deepest
        /// channel asked for here has 5 levels, 33 points.
        /// </summary>
        readonly Vector3[][] _lvl = { new Vector3[CH], new Vector3[CH], new Vector3[CH],
                                      new Vector3[CH], new Vector3[CH] };
        /// <summary>
        /// Per-point U for the trail strip, one entry per trail sample.
        /// </summary>
        readonly float[] _tu = new float[TRAIL_MAX];
        int _vc, _tc;
        /// <summary>
        /// Running box of the points added since BeginStrip; Upload turns it into the mesh bounds.
        /// </summary>
        Vector3 _bmin, _bmax;

        /// <summary>
        /// Camera from the latest Tick, which SeamAway prefers over the owner's Kit eye.
        /// </summary>
        Camera _eye;
        /// <summary>
        /// The Hidden value last pushed to the renderers, so Tick only walks every renderer when
        /// Hidden changes.
        /// </summary>
        bool _hiddenOn;
        /// <summary>
        /// Limits the missing-flipbook error to one log per instance.
        /// </summary>
        bool _bookWarned;

        /// <summary>Hides every pooled shape while still advancing their lifetimes.
        /// Newly rented shapes stay hidden while this holds.</summary>
        public bool Hidden;
        public int LiveCount
        {
            // Counts by scanning the whole pool, so the cost grows with every shape ever created,
            // not only the live ones.
            get { int n = 0; for (int i = 0; i < _all.Count; i++) if (_all[i].Alive) n++; return n; }
        }

        public Fx2Shapes(Fx2 owner, Transform parent)
        {
            _owner = owner;
            _root = new GameObject("arena-fx2-shapes").transform;
            _root.SetParent(parent, false);
            _sh = Resources.Load<Shader>("ArenaFx2Mesh");
            // Without the shader the meshes are still built, but Get returns _inert from then on,
            // so no shape is ever shown.
            if (_sh == null)
                Debug.LogError("[FX2] shader ArenaFx2Mesh missing from Arena/Resources -- the v2 shapes draw nothing");
            // Strip and BuildSlash never write _rn, so every dynamic vertex keeps this upward
            // normal.
            for (int i = 0; i < MAXV; i++) _rn[i] = Vector3.up;
            // 48 by 32 segments gives 49 * 33 = 1617 vertices; the seam column is duplicated so U
            // runs the full 0..1 around.
            _sphere1 = Sphere(48, 32, 1);
            _sphere2 = Sphere(48, 32, 2);
            // 96 segments give 97 vertex pairs around a unit circle.
            _ring = RingMesh(96);
            _quad = QuadXY();
            _flat2 = QuadXZ(2);
            // Unit-radius tube of 32 sides and 8 rings, base at the origin and top at height 1.
            _cyl1 = Cylinder(32, 8, 1);
            _cyl2 = Cylinder(32, 8, 2);
        }

        // ===== shared shader plumbing =====

        static readonly int IdCol = Shader.PropertyToID("_Col"), IdCol2 = Shader.PropertyToID("_Col2"),
                            IdCol3 = Shader.PropertyToID("_Col3"), IdP0 = Shader.PropertyToID("_P0"),
                            IdP1 = Shader.PropertyToID("_P1"), IdUvA = Shader.PropertyToID("_UvA"),
                            IdUvB = Shader.PropertyToID("_UvB"), IdMode = Shader.PropertyToID("_Mode"),
                            IdStyle = Shader.PropertyToID("_Style"), IdLayer = Shader.PropertyToID("_Layer"),
                            IdOpacity = Shader.PropertyToID("_Opacity"), IdRamp = Shader.PropertyToID("_Ramp"),
                            IdSeed = Shader.PropertyToID("_Seed"), IdCull = Shader.PropertyToID("_Cull"),
                            IdZWrite = Shader.PropertyToID("_ZWrite"),
                            IdSprTex = Shader.PropertyToID("_SprTex"), IdFlipTex = Shader.PropertyToID("_FlipTex");
        /// <summary>
        /// Four hit slots, filled either from a globe's Hits array or, for circuit globes, from
        /// Knob0..Knob3.
        /// </summary>
        static readonly int[] IdHits = { Shader.PropertyToID("_Hit0"), Shader.PropertyToID("_Hit1"),
                                         Shader.PropertyToID("_Hit2"), Shader.PropertyToID("_Hit3") };

        /// <summary>
        /// R draws in [0, 1) and S in [-1, 1).
        /// </summary>
        float R() => (float)_r.NextDouble();
        float S() => (float)_r.NextDouble() * 2f - 1f;
        /// <summary>
        /// A bound of zero or less returns 0 instead of calling Random.Next, which throws on a
        /// negative bound.
        /// </summary>
        int Next(int n) => n <= 0 ? 0 : _r.Next(n);

        /// <summary>
        /// Glow maps to NormalGlow, Add to Add, and every other value to Normal.
        /// </summary>
        static ValeBlend Vb(FxBlend b) => b == FxBlend.Glow ? ValeBlend.NormalGlow
            : b == FxBlend.Add ? ValeBlend.Add : ValeBlend.Normal;

        Fx2Shape Get(K2 kind)
        {
            // No shader means no materials can be made, so callers get the shared inert shape.
            if (_sh == null) return _inert;
            Fx2Shape s = null;
            // First fit by kind: the first dead shape of the same kind in list order is reused;
            // otherwise a new one is made and appended.
            for (int i = 0; i < _all.Count; i++)
                if (!_all[i].Alive && _all[i].Kind == (int)kind) { s = _all[i]; break; }
            if (s == null) { s = Make(kind); _all.Add(s); }
            // Every field shared by all kinds is reset here. Kind-specific fields such as Depth,
            // TopFrac, Book or FormTime are not, and each matching factory sets them.
            s.Age = 0f; s.Life = 1f; s.Pos = Vector3.zero; s.Up = Vector3.up;
            // Defaults give unit radius and height with no growth, opacity lerping from 1 to 0
            // over the last 60% of life, and GrowTime -1, which makes growth follow whole-life t.
            s.R0 = s.R1 = s.H0 = s.H1 = 1f; s.A0 = 1f; s.A1 = 0f; s.Fade = 0.6f;
            s.GrowEase = Grow.OutCubic; s.GrowTime = -1f;
            s.Col = s.Col2 = s.Col3 = Color.white; s.Follow = null; s.FollowOffset = Vector3.zero;
            s.Spin = 0f; s.Angle = 0f; s.OnTick = null; s.Track = null;
            s.A = s.B = Vector3.zero; s.Width = 0.1f; s.Vel = Vector3.zero; s.Bright = 1f;
            s.Ramp = -1; s.Knob0 = s.Knob1 = s.Knob2 = s.Knob3 = Vector4.zero;
            s.Energy = 1f; s.Flick = 1f; s.EndDur = -1f; s.EndT = 0f;
            s.Facing = s.Flat = s.Loop = s.Settled = false; s.Glows = true;
            s.Style = 0; s.TrailN = 0; s.TrailAcc = 0f; s.Rot = Quaternion.identity;
            // SizeK starts at the global FxScale.Size, and Seed is a fresh draw in [0, 10) that
            // the shader and Slash geometry read.
            s.SizeK = FxScale.Size; s.Seed = R() * 10f; s.Alive = true;
            s.Go.SetActive(true); s.Fresh = true;
            // Tick turns the renderer back on after its first pass has placed the transform and
            // pushed material values, setting it to the opposite of the applied hide flag; this is
            // how Hidden also covers newly rented shapes.
            s.Mr.enabled = false;   // shown again on its first draw
            // Clears any position, rotation or scale left from the shape's previous life.
            s.Tr.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            s.Tr.localScale = Vector3.one;
            return s;
        }

        /// <summary>Pre-creates instances of every kind so the first cast of a
        /// card doesn't hitch.</summary>
        public void Prewarm()
        {
            // The numbers are per-kind totals, not additions: Warm only tops each kind up to its
            // count, so a second Prewarm adds nothing.
            if (_sh == null) return;
            Warm(K2.Shard, 32);
            Warm(K2.Crystal, 14);
            Warm(K2.Ring, 12);
            Warm(K2.Arc, 16);
            Warm(K2.Decal, 8);
            Warm(K2.Billboard, 4);
            Warm(K2.Globe, 6);
            Warm(K2.GlobeDual, 3);
            Warm(K2.Bolt, 10);
            Warm(K2.Sigil, 6);
            Warm(K2.Column, 3);
            Warm(K2.ColumnDual, 2);
            Warm(K2.Rays, 2);
            Warm(K2.Slash, 3);
            Warm(K2.Trail, 4);
            Warm(K2.Beam, 3);
        }

        void Warm(K2 kind, int want)
        {
            int have = 0;
            // Alive and dead shapes of the kind count alike.
            for (int i = 0; i < _all.Count; i++) if (_all[i].Kind == (int)kind) have++;
            for (; have < want; have++)
            {
                var s = Make(kind);
                // Prewarmed shapes start dead and inactive so Get can claim them like any recycled
                // shape.
                s.Alive = false; s.Go.SetActive(false);
                _all.Add(s);
            }
        }

        // ===== construction per kind =====

        Fx2Shape Make(K2 kind)
        {
            var s = new Fx2Shape { Kind = (int)kind };
            s.Go = new GameObject("fx2-" + kind);
            s.Tr = s.Go.transform;
            s.Tr.SetParent(_root, false);
            s.Mf = s.Go.AddComponent<MeshFilter>();
            s.Mr = s.Go.AddComponent<MeshRenderer>();
            s.Mr.shadowCastingMode = ShadowCastingMode.Off;   // no shadow pass for ambient FX
            s.Mr.receiveShadows = false;
            s.Mr.lightProbeUsage = LightProbeUsage.Off;
            s.Mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Two-material kinds draw their geometry twice, base material then top material,
            // because their meshes repeat all triangles in a second submesh; all other kinds use
            // one material.
            bool two = kind == K2.GlobeDual || kind == K2.Decal || kind == K2.Crystal
                       || kind == K2.Shard || kind == K2.ColumnDual;
            s.M1 = NewMat("fx2-" + kind + "-a");
            if (two) { s.M2 = NewMat("fx2-" + kind + "-b"); s.Mr.sharedMaterials = new[] { s.M1, s.M2 }; }
            else s.Mr.sharedMaterial = s.M1;
            switch (kind)
            {
                case K2.Globe: s.Mf.sharedMesh = _sphere1; break;
                case K2.GlobeDual: s.Mf.sharedMesh = _sphere2; break;
                case K2.Ring: s.Mf.sharedMesh = _ring; break;
                case K2.Decal: s.Mf.sharedMesh = _flat2; break;
                case K2.Sigil: case K2.Billboard: case K2.Rays: s.Mf.sharedMesh = _quad; break;
                case K2.Column: s.Mf.sharedMesh = _cyl1; break;
                case K2.ColumnDual: s.Mf.sharedMesh = _cyl2; break;
                case K2.Crystal: break;     // assigned per call
                case K2.Shard: break;
                // Bolt, Beam, Trail, Arc and Slash land here: each gets its own mesh because its
                // vertices are generated per shape, and MarkDynamic tells Unity the buffers are
                // rewritten often.
                default:
                    s.Dyn = new Mesh { name = "fx2-dyn-" + kind }; s.Dyn.MarkDynamic();
                    s.Mf.sharedMesh = s.Dyn; break;
            }
            // Only trails get the 32-slot sample buffers read by BuildTrail.
            if (kind == K2.Trail)
            {
                s.TrailPts = new Vector3[TRAIL_MAX];
                s.TrailT = new float[TRAIL_MAX];
            }
            // Only globes get hit slots; other kinds keep Hits null, so PushHits is only called
            // from the globe branch.
            if (kind == K2.Globe || kind == K2.GlobeDual) s.Hits = new Vector4[4];
            return s;
        }

        Material NewMat(string name)
        {
            var m = new Material(_sh) { name = name };
            // Atlas textures are bound only if the atlas already holds them when the material is
            // made; a material created earlier keeps no texture.
            if (Fx2Atlas.Sprites != null) m.SetTexture(IdSprTex, Fx2Atlas.Sprites);
            if (Fx2Atlas.Flips != null) m.SetTexture(IdFlipTex, Fx2Atlas.Flips);
            return m;
        }

        static void Setup(Material m, int mode, int style, int layer, ValeBlend blend,
                          int queue, CullMode cull, bool zwrite)
        {
            // Lower queues draw first among the FX: decals at 3038/3039 draw under rings, sigils,
            // rays, columns, globes and crystals, and billboards at 3061 draw last.
            m.renderQueue = queue;
            // Mode is a per-kind number (bolt, beam and trail share 0 and differ by Style). Layer
            // is 0 for a single-material shape, 1 for a dual shape's base and 2 for its additive
            // top.
            m.SetFloat(IdMode, mode); m.SetFloat(IdStyle, style); m.SetFloat(IdLayer, layer);
            ValeMats.SetBlend(m, blend);
            // Cull and ZWrite are float shader properties, so the enum and the bool are written as
            // numbers.
            m.SetFloat(IdCull, (int)cull);
            m.SetFloat(IdZWrite, zwrite ? 1f : 0f);
        }

        // ===== primitives =====

        /// <summary>Anchored volume -- shield/field/circuit/void/frost.</summary>
        public Fx2Shape Globe(Vector3 centre, float radius, Color rim, Color core,
                              float life, GlobeStyle style, int ramp = -1)
        {
            // Void and Frost need a base plus an additive layer, so they rent the two-material
            // kind.
            bool two = style == GlobeStyle.Void || style == GlobeStyle.Frost;
            var s = Get(two ? K2.GlobeDual : K2.Globe);
            if (s == _inert) return s;
            s.Style = (int)style; s.Pos = centre;
            // Scaled life is floored at 0.02 s, so t = Age / Life never divides by zero; every
            // factory applies the same floor.
            s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.Col = rim; s.Col2 = core; s.Col3 = Color.white; s.Ramp = ramp;
            // growing is true for the styles that start at full radius and fade in over FormTime
            // (0.3 s, or 0.35 s for Frost). The rest scale up from 30% over min(0.35 s, 30% of
            // life), e.g. 0.24 s for a 0.8 s scaled life.
            bool growing = style == GlobeStyle.Shield || style == GlobeStyle.Field
                           || style == GlobeStyle.Frost;
            // shield/field/frost form in at full size; the others grow from 30%
            s.R0 = growing ? radius : radius * 0.3f; s.R1 = radius;
            s.GrowTime = growing ? -1f : Mathf.Min(0.35f, s.Life * 0.3f);
            s.FormTime = growing ? (style == GlobeStyle.Frost ? 0.35f : 0.3f) : 0f;
            // The fade covers roughly the last 0.35 s: a 2 s life gives 0.175 of t, while a 0.5 s
            // life would give 0.7 and is clamped to 0.45.
            s.Fade = Mathf.Clamp(0.35f / s.Life, 0.001f, 0.45f);
            // Starting yaw comes from SeamAway, the horizontal direction from the eye to the
            // centre.
            s.Angle = SeamAway(centre);
            // Only Field spins, at 6 degrees per second.
            s.Spin = style == GlobeStyle.Field ? 6f : 0f;
            // w = -1 marks a slot empty. Tick ages only slots with w >= 0 and empties them again
            // after 1.2 s.
            for (int i = 0; i < 4; i++) s.Hits[i] = new Vector4(0f, 1f, 0f, -1f);
            s.HitNext = 0;
            // Circuit rents the single-material Globe kind (two is false for it) and overrides the
            // shared setup: height grows apart from radius, both starting at 40%, the yaw is Seed
            // * 36 (0 to 360 degrees), and Tick reads its hit data from Knob0..Knob3 instead of
            // Hits.
            if (style == GlobeStyle.Circuit)
            {
                // circuit: the dome grows from 40% of its size with a back-eased pop
                s.R0 = s.H0 = radius * 0.4f; s.H1 = radius;
                s.GrowTime = Mathf.Min(0.25f, s.Life * 0.3f); s.GrowEase = Grow.OutBack;
                s.FormTime = 0.25f; s.Angle = s.Seed * 36f;
                // Returns before the code sprites below, which circuit globes do not get.
                Setup(s.M1, 1, s.Style, 0, ValeBlend.Add, 3049, CullMode.Off, false);
                return s;
            }
            // Dual globes get a normal-blended base at queue 3048 under an additive layer at 3050,
            // both back-face culled; single globes are additive at 3049, with Shield and Field
            // drawing both faces.
            if (two)
            {
                Setup(s.M1, 1, s.Style, 1, ValeBlend.Normal, 3048, CullMode.Back, false);
                Setup(s.M2, 1, s.Style, 2, ValeBlend.Add, 3050, CullMode.Back, false);
            }
            else Setup(s.M1, 1, s.Style, 0, ValeBlend.Add, 3049,
                       style == GlobeStyle.Shield || style == GlobeStyle.Field
                           ? CullMode.Off : CullMode.Back, false);
            // hex code sprites
            s.M1.SetVector(IdUvA, Fx2Atlas.Uv(Spr2.Code0));
            // Both sprite regions go to the first material only.
            s.M1.SetVector(IdUvB, Fx2Atlas.Uv(Spr2.Code1));
            return s;
        }

        /// <summary>Surface stroke ring growing from r0 to r1.</summary>
        public Fx2Shape Ring(Vector3 at, Vector3 normal, Color col, Color edge,
                             float r0, float r1, float life, float width = 0.12f)
        {
            var s = Get(K2.Ring);
            if (s == _inert) return s;
            s.Pos = at;
            // A zero normal leaves the ring without a fixed plane; Tick turns it toward the camera
            // every frame instead.
            s.Facing = normal.sqrMagnitude < 1e-10f;
            s.Up = s.Facing ? Vector3.up : normal.normalized;
            // Width is in the same units as the radii before the global scale; Tick turns it into
            // inner and outer radii.
            s.R0 = r0; s.R1 = r1; s.Width = width;
            s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.Col = col; s.Col2 = edge; s.Fade = 0.6f; s.GrowEase = Grow.OutCubic;
            Setup(s.M1, 2, 0, 0, ValeBlend.Add, 3045, CullMode.Off, false);
            return s;
        }

        /// <summary>Stamped arena floor mark.</summary>
        public Fx2Shape Decal(Vector3 at, DecalKind kind, Color body, Color glow,
                              float radius, float life, float grow = 0.25f, float cool = 1.5f)
        {
            var s = Get(K2.Decal);
            if (s == _inert) return s;
            // Raised 0.03 units above the given point.
            s.Pos = at + Vector3.up * 0.03f;
            s.R0 = s.R1 = radius;
            s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.Col = body; s.Col2 = glow; s.Fade = 0.3f;
            // Stamp-in and cooling run on their own clocks in Tick, apart from the Life fade; both
            // are scaled like life and floored at 0.01 s so the divisions in Tick stay finite.
            s.GrowSec = Mathf.Max(0.01f, grow * FxScale.Life);
            s.CoolSec = Mathf.Max(0.01f, cool * FxScale.Life);
            // Random yaw so repeated stamps don't line up.
            s.Angle = R() * 360f;
            Setup(s.M1, 3, 0, 1, ValeBlend.Normal, 3038, CullMode.Off, false);
            Setup(s.M2, 3, 0, 2, ValeBlend.Add, 3039, CullMode.Off, false);
            var uv = Fx2Atlas.DecalUv(kind);
            // Both layers sample the same decal region.
            s.M1.SetVector(IdUvA, uv); s.M2.SetVector(IdUvA, uv);
            return s;
        }

        /// <summary>Glyph card stamped flat (status icons, hex cut-ins) or billboarded.</summary>
        public Fx2Shape Sigil(Vector3 at, Spr2 glyph, Color col, float size, float life,
                              bool flat = true)
        {
            var s = Get(K2.Sigil);
            if (s == _inert) return s;
            s.Flat = flat;
            // Flat glyphs lie 0.04 units above the point and spin at 24 degrees per second;
            // billboarded glyphs stay at the point and do not spin.
            s.Pos = flat ? at + Vector3.up * 0.04f : at;
            // Size pops from 60% with an OutBack overshoot over min(0.3 s, 30% of life).
            s.R0 = size * 0.6f; s.R1 = size; s.GrowEase = Grow.OutBack;
            s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.GrowTime = Mathf.Min(0.3f, s.Life * 0.3f);
            s.Col = col; s.Col2 = Color.white;
            s.Spin = flat ? 24f : 0f; s.Fade = 0.35f;
            // The sprite region is kept on the shape as well as written to the material.
            s.SprUv = Fx2Atlas.Uv(glyph);
            Setup(s.M1, 4, 0, 0, ValeBlend.Add, 3042, CullMode.Off, false);
            s.M1.SetVector(IdUvA, s.SprUv);
            return s;
        }

        // ===== bolt/arc/beam/trail =====

        /// <summary>Jagged channel A->B with forks down to `depth` levels.</summary>
        public Fx2Shape Bolt(Vector3 a, Vector3 b, Color core, Color glow, float width,
                             float life, int depth = 2, float jag = 0.3f, float reseed = 0.05f)
        {
            var s = Get(K2.Bolt);
            if (s == _inert) return s;
            s.A = a; s.B = b; s.Pos = (a + b) * 0.5f;
            s.Width = width; s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            // Col holds the glow colour and Col2 the core, the reverse of the argument order.
            s.Col = glow; s.Col2 = core;
            // Forks are clamped to 0..4 levels and the rebuild interval to at least 0.016 s;
            // ReseedT = 0 makes the first Tick build the mesh at once.
            s.Depth = Mathf.Clamp(depth, 0, 4); s.Jag = jag;
            s.Reseed = Mathf.Max(0.016f, reseed); s.ReseedT = 0f;
            s.Fade = 0.3f;
            Setup(s.M1, 0, 0, 0, ValeBlend.Add, 3059, CullMode.Off, false);
            return s;
        }

        /// <summary>Straight beam A->B; the caller may move A/B each tick.</summary>
        public Fx2Shape Beam(Vector3 a, Vector3 b, Color core, Color glow, float width, float life)
        {
            var s = Get(K2.Beam);
            if (s == _inert) return s;
            // Pos is only the midpoint at creation. BuildBeam rebuilds the strip straight from A
            // and B every frame while the transform keeps the position Get reset it to, so moving
            // A and B is what moves the beam.
            s.A = a; s.B = b; s.Pos = (a + b) * 0.5f;
            s.Width = width; s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.Col = glow; s.Col2 = core; s.Fade = 0.35f;
            Setup(s.M1, 0, 1, 0, ValeBlend.Add, 3058, CullMode.Off, false);
            return s;
        }

        /// <summary>Wake riding a moving point. `track` supplies the current position.</summary>
        public Fx2Shape Trail(Func<Vector3> track, Color core, Color glow,
                              float width, float life)
        {
            var s = Get(K2.Trail);
            if (s == _inert) return s;
            // Without a track function the trail never gains points and its mesh stays empty.
            s.Track = track; s.Width = width; s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.Col = glow; s.Col2 = core; s.Fade = 0.25f;
            // The visible tail is 0.3 s, or the whole life if that is shorter.
            s.TailSec = Mathf.Min(0.3f, s.Life);
            Setup(s.M1, 0, 2, 0, ValeBlend.Add, 3057, CullMode.Off, false);
            return s;
        }

        /// <summary>Arc with one fork level, jag 0.5, reseeded every 0.03s.</summary>
        public Fx2Shape Arc(Vector3 a, Vector3 b, Color col, float width, float life)
        {
            var s = Get(K2.Arc);
            if (s == _inert) return s;
            s.A = a; s.B = b; s.Pos = (a + b) * 0.5f;
            s.Width = width; s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            // The core colour is the given colour moved 70% toward white.
            s.Col = col; s.Col2 = Color.Lerp(col, Color.white, 0.7f);
            // Arcs use 4 midpoint levels (17 points) against the bolt's 5 (33), one fork level,
            // and a new shape every 0.03 s.
            s.Depth = 1; s.Jag = 0.5f; s.Reseed = 0.03f; s.ReseedT = 0f; s.Fade = 0.3f;
            Setup(s.M1, 0, 0, 0, ValeBlend.Add, 3060, CullMode.Off, false);
            return s;
        }

        /// <summary>Spire cluster grown from `at`; `up` aims the growth.</summary>
        public Fx2Shape Crystal(Vector3 at, Vector3 up, Color col, Color edge,
                                float radius, float height, float life, int spikes = 5)
        {
            var s = Get(K2.Crystal);
            if (s == _inert) return s;
            // Spikes are clamped to 1..12 and one of three variants is drawn, so at most 36
            // distinct crystal meshes are ever cached.
            s.Mf.sharedMesh = CrystalMesh(Mathf.Clamp(spikes, 1, 12), Next(3));
            s.Pos = at;
            s.Up = up.sqrMagnitude > 1e-10f ? up.normalized : Vector3.up;
            s.R0 = radius * 0.7f; s.R1 = radius;
            // Height starts at 2% and radius at 70%, so the cluster shoots up with an OutBack
            // overshoot over min(0.28 s, 30% of life).
            s.H0 = height * 0.02f; s.H1 = height;
            s.GrowEase = Grow.OutBack;
            s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.GrowTime = Mathf.Min(0.28f, s.Life * 0.3f);
            s.Col = col; s.Col2 = edge; s.Col3 = Color.white; s.Fade = 0.3f;
            s.Angle = R() * 360f;
            // The base layer is normal-blended and writes depth; ZOn records that state so
            // SolidDepth can switch it off once dissolving starts.
            Setup(s.M1, 5, 0, 1, ValeBlend.Normal, 3052, CullMode.Back, true);
            s.ZOn = true;
            Setup(s.M2, 5, 0, 2, ValeBlend.Add, 3053, CullMode.Back, false);
            return s;
        }

        /// <summary>Facet-sliver shard: burst outward, gravity + bounce to the floor.</summary>
        public Fx2Shape Shard(Vector3 at, Vector3 vel, Color col, float size, float life)
        {
            var s = Get(K2.Shard);
            if (s == _inert) return s;
            // One of the four cached shard shapes.
            s.Mf.sharedMesh = ShardMesh(Next(4));
            // Velocity gets the same global scale as the shard's size, so its flight keeps
            // proportion to it.
            s.Pos = at; s.Vel = vel * (FxScale.W * FxScale.Size);
            s.R0 = s.R1 = size; s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.Col = col; s.Col2 = Color.Lerp(col, Color.white, 0.6f); s.Col3 = Color.white;
            s.Fade = 0.3f;
            // Random start orientation; a spin axis drawn too close to zero falls back to up.
            s.Rot = Quaternion.Euler(R() * 360f, R() * 360f, R() * 360f);
            var ax = new Vector3(S(), S(), S());
            s.SpinAxis = ax.sqrMagnitude > 1e-6f ? ax.normalized : Vector3.up;
            // Spin between 360 and 900 degrees per second, cut at each bounce by StepShard.
            s.SpinSpeed = 360f + R() * 540f;
            Setup(s.M1, 5, 0, 1, ValeBlend.Normal, 3052, CullMode.Back, true);
            s.ZOn = true;
            Setup(s.M2, 5, 0, 2, ValeBlend.Add, 3053, CullMode.Back, false);
            return s;
        }

        /// <summary>Crescent slash sweeping `sweepDeg` degrees across the normal plane.</summary>
        public Fx2Shape Slash(Vector3 at, Vector3 normal, Vector3 from,
                              float sweepDeg, float radius, Color col, Color edge, float life)
        {
            var s = Get(K2.Slash);
            if (s == _inert) return s;
            s.Pos = at;
            // A zero normal falls back to world up.
            s.Normal = normal.sqrMagnitude > 1e-10f ? normal.normalized : Vector3.up;
            s.From = from; s.SweepDeg = sweepDeg;
            s.R0 = s.R1 = radius; s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.Col = col; s.Col2 = edge; s.Fade = 0.15f;
            Setup(s.M1, 6, 0, 0, ValeBlend.Add, 3056, CullMode.Off, false);
            // The crescent is built once here in unit-radius space around the origin; Tick only
            // places and scales it, so From, Normal and SweepDeg changed later do not reshape it.
            BuildSlash(s);
            return s;
        }

        /// <summary>Energy/light/flame/frost column.</summary>
        public Fx2Shape Column(Vector3 at, float radius, float height, Color col, Color core,
                               float life, ColumnStyle style, int ramp = -1)
        {
            // Frost needs a base plus an additive layer, so it rents the two-material kind.
            bool two = style == ColumnStyle.Frost;
            var s = Get(two ? K2.ColumnDual : K2.Column);
            if (s == _inert) return s;
            s.Style = (int)style; s.Pos = at;
            // Starts at 55% radius and 8% height and grows with OutCubic over min(0.35 s, 30% of
            // life).
            s.R0 = radius * 0.55f; s.R1 = radius;
            s.H0 = height * 0.08f; s.H1 = height;
            s.GrowEase = Grow.OutCubic;
            s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.GrowTime = Mathf.Min(0.35f, s.Life * 0.3f);
            s.Col = col; s.Col2 = core; s.Ramp = ramp; s.Fade = 0.3f;
            // TopFrac goes to the shader in _P1.x: 1 for Light, 0.9 for Energy, 0.45 for Fire,
            // 0.75 for any other style.
            s.TopFrac = style == ColumnStyle.Light ? 1f
                : style == ColumnStyle.Energy ? 0.9f
                : style == ColumnStyle.Fire ? 0.45f : 0.75f;
            // Frost draws a normal base at queue 3046 under an additive layer at 3048; single
            // columns are additive at 3047, with Light drawing both faces.
            if (two)
            {
                Setup(s.M1, 7, s.Style, 1, ValeBlend.Normal, 3046, CullMode.Back, false);
                Setup(s.M2, 7, s.Style, 2, ValeBlend.Add, 3048, CullMode.Back, false);
            }
            else Setup(s.M1, 7, s.Style, 0, ValeBlend.Add, 3047,
                       style == ColumnStyle.Light ? CullMode.Off : CullMode.Back, false);
            return s;
        }

        /// <summary>Billboarded flipbook burst (frames row-major 0..15).</summary>
        public Fx2Shape Billboard(Vector3 at, Flip book, float size, float life,
                                  FxBlend blend, int ramp)
        {
            var s = Get(K2.Billboard);
            if (s == _inert) return s;
            // Flip.None is replaced by the explosion book, and the error is logged only once per
            // instance.
            if (book == Flip.None)
            {
                if (!_bookWarned)
                {
                    _bookWarned = true;
                    Debug.LogError("[FX2] Billboard needs a flipbook (Flip.None given) -- EXPLOSION drawn");
                }
                book = Flip.Explosion;
            }
            s.Pos = at; s.R0 = s.R1 = size;
            s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            // Looping books play at 20 frames per second; one-shot books stretch their 16 frames
            // over the whole life.
            s.Book = book; s.Loop = Fx2Atlas.Loops(book); s.Fps = 20f;
            // Random roll of up to 25 degrees either way.
            s.Ramp = ramp; s.Fade = 0.25f; s.Angle = S() * 25f;
            // Glows is true for Add and Glow blends, so Tick multiplies their opacity by the glow
            // factor; Normal billboards skip it.
            s.Glows = blend != FxBlend.Normal;
            Setup(s.M1, 8, 0, 0, Vb(blend), 3061, CullMode.Off, false);
            return s;
        }

        /// <summary>Radial spokes on a spinning quad (hit sparks, starburst exit).</summary>
        public Fx2Shape Rays(Vector3 at, Color col, float radius, int count, float life)
        {
            var s = Get(K2.Rays);
            if (s == _inert) return s;
            s.Pos = at;
            s.R0 = radius * 0.7f; s.R1 = radius;
            s.Life = Mathf.Max(0.02f, life * FxScale.Life);
            s.GrowTime = Mathf.Min(0.25f, s.Life * 0.3f);
            s.Col = col; s.Col2 = Color.Lerp(col, Color.white, 0.7f);
            // Spoke count is clamped to 1..64 and reaches the shader in _P0.x.
            s.Count = Mathf.Clamp(count, 1, 64);
            s.Spin = 10f; s.Fade = 0.4f;
            s.Angle = R() * 360f;
            // Tick scales ray opacity by Bright alone, so the owner's glow level never affects
            // rays.
            s.Glows = false;
            Setup(s.M1, 9, 0, 0, ValeBlend.AddGlow, 3043, CullMode.Off, false);
            return s;
        }

        /// <summary>Yaw (degrees) pointing away from the tracked eye. 0 with no
        /// camera to ask.</summary>
        float SeamAway(Vector3 centre)
        {
            // Uses the eye from the latest Tick, falling back to the owner's Kit eye before any
            // Tick has passed one in.
            var e = _eye != null ? _eye : (_owner != null && _owner.Kit != null ? _owner.Kit.Eye : null);
            if (e == null) return 0f;
            // Only the horizontal direction counts; a centre straight above or below the eye gives
            // 0.
            var d = centre - e.transform.position; d.y = 0f;
            if (d.sqrMagnitude < 1e-8f) return 0f;
            d.Normalize();
            // Atan2(z, -x) in degrees: an eye-to-centre direction of +X gives 180, +Z gives 90 and
            // -X gives 0.
            return Mathf.Atan2(d.z, -d.x) * Mathf.Rad2Deg;
        }

        /// <summary>Return every live shape to the pool.</summary>
        public void Clear()
        {
            // Calls Kill on each live shape; nothing is destroyed, so the pool keeps its size for
            // reuse.
            for (int i = 0; i < _all.Count; i++) if (_all[i].Alive) _all[i].Kill();
        }

        // ===== per-frame update =====

        public void Tick(float dt, Camera eye)
        {
            // Stored for SeamAway calls made by factories between ticks.
            _eye = eye;
            if (Hidden != _hiddenOn)
            {
                // mirror the hide flag onto every pooled renderer
                _hiddenOn = Hidden;
                for (int i = 0; i < _all.Count; i++)
                    if (_all[i].Mr != null) _all[i].Mr.enabled = !Hidden;
            }
            // With no camera, facing shapes aim from the world origin with world up as their roll.
            Vector3 cpos = eye != null ? eye.transform.position : Vector3.zero;
            Vector3 cup = eye != null ? eye.transform.up : Vector3.up;
            // The owner's Glow, floored at 0 and 1 without an owner, reaches additive and glowing
            // layers through oo below.
            float glow = _owner != null ? Mathf.Max(0f, _owner.Glow) : 1f;
            for (int i = 0; i < _all.Count; i++)
            {
                var s = _all[i];
                if (!s.Alive) continue;
                // age and end-fade first
                s.Age += dt;
                // An end fade, started by giving EndDur a positive value, runs on its own timer
                // and can end a shape before its Life; its progress also drives alpha and dissolve
                // below.
                if (s.EndDur > 0f)
                {
                    s.EndT += dt;
                    if (s.EndT >= s.EndDur) { s.Kill(); continue; }
                }
                if (s.Age >= s.Life) { s.Kill(); continue; }
                s.Angle += s.Spin * dt;
                // Following shapes are pinned to the target plus offset each frame, before OnTick
                // sees them.
                if (s.Follow != null) s.Pos = s.Follow.position + s.FollowOffset;
                float t = s.Age / s.Life;
                // OnTick receives the shape and its life fraction after ageing and following but
                // before any drawing; if it kills the shape, the draw is skipped.
                if (s.OnTick != null)
                {
                    s.OnTick(s, t);
                    if (!s.Alive) continue;
                }
                // Growth runs on its own clock when GrowTime > 0, else on whole-life t. GrowTime
                // 0.25 s at Age 0.1 s gives k = 0.4, and OutCubic gives 1 - 0.6^3 = 0.784 of the
                // way from R0 to R1.
                float grow = Ease(s.GrowEase,
                    s.GrowTime > 0f ? Mathf.Clamp01(s.Age / s.GrowTime) : t);
                // w is the global width scale times the shape's size factor; radius and height are
                // world units after this multiply.
                float w = FxScale.W * s.SizeK;
                float rCur = Mathf.Lerp(s.R0, s.R1, grow) * w;
                float hCur = Mathf.Lerp(s.H0, s.H1, grow) * w;
                // dissIn ramps from 0 to 1 over the last Fade of life: Fade 0.3 at t = 0.85 gives
                // 0.5. With A0 = 1 and A1 = 0, aSoft is then 0.5 while aHard uses 0.5^3 = 0.125
                // and stays at 0.875, so hard shapes hold longer and drop late.
                float dissIn = s.Fade > 0f && t > 1f - s.Fade
                               ? Mathf.Clamp01((t - (1f - s.Fade)) / s.Fade) : 0f;
                float endK = s.EndDur > 0f ? Mathf.Clamp01(s.EndT / s.EndDur) : 0f;
                // The end fade scales alpha by 1 - endK^2, and the colour's own alpha is folded in
                // here because Push sends every colour with alpha 1.
                float alpha = (1f - endK * endK) * s.Col.a;
                float aSoft = Mathf.Lerp(s.A0, s.A1, dissIn) * alpha;
                float aHard = Mathf.Lerp(s.A0, s.A1, dissIn * dissIn * dissIn) * alpha;
                // The shader's dissolve follows whichever fade is further along.
                float diss = Mathf.Max(dissIn, endK);
                float oo = s.Bright * glow;
                if (s.Fresh)
                {
                    s.Fresh = false;
                    // The first frame after Get turns the renderer on, unless the pool is hidden.
                    s.Mr.enabled = !_hiddenOn;
                }

                switch ((K2)s.Kind)
                {
                    case K2.Globe:
                    case K2.GlobeDual:
                    {
                        if (s.Style == (int)GlobeStyle.Circuit)
                        {
                            // circuit: scaled to its own height, hit knobs from the caller
                            s.Tr.SetPositionAndRotation(s.Pos,
                                Quaternion.FromToRotation(Vector3.up, s.Up) * Quaternion.AngleAxis(s.Angle, Vector3.up));
                            // Circuit domes scale as (r, h, r), with both clamped above zero so
                            // the transform never collapses.
                            float cr = Mathf.Max(rCur, 1e-4f), ch = Mathf.Max(hCur, 1e-4f);
                            s.Tr.localScale = new Vector3(cr, ch, cr);
                            // FormTime 0.25 s: f0 reaches 1 a quarter second after creation.
                            float f0 = s.FormTime > 0f ? Mathf.Clamp01(s.Age / s.FormTime) : 1f;
                            Push(s.M1, s, aHard * oo, new Vector4(f0, diss, s.Energy, s.Flick),
                                 new Vector4(s.Pos.y, cr, s.Seed * 0.37f, 0f));
                            s.M1.SetVector(IdHits[0], s.Knob0);
                            s.M1.SetVector(IdHits[1], s.Knob1);
                            s.M1.SetVector(IdHits[2], s.Knob2);
                            s.M1.SetVector(IdHits[3], s.Knob3);
                            break;
                        }
                        // Other globes turn about their own Up axis and scale uniformly.
                        s.Tr.SetPositionAndRotation(s.Pos, Quaternion.AngleAxis(s.Angle, s.Up));
                        float gr = Mathf.Max(rCur, 1e-4f);
                        s.Tr.localScale = new Vector3(gr, gr, gr);
                        // age the hit pips, retire them after 1.2s
                        for (int k = 0; k < 4; k++)
                            if (s.Hits[k].w >= 0f)
                            {
                                s.Hits[k].w += dt;
                                if (s.Hits[k].w > 1.2f) s.Hits[k].w = -1f;
                            }
                        // Shield, Field and Frost pass the dissolve in _P1.y and fade with the
                        // steeper aHard; other styles pass 0 dissolve and fade with aSoft.
                        bool face = s.Style == (int)GlobeStyle.Shield || s.Style == (int)GlobeStyle.Field
                                    || s.Style == (int)GlobeStyle.Frost;
                        float form = s.FormTime > 0f ? Mathf.Clamp01(s.Age / s.FormTime) : 1f;
                        // burn changes every frame: Field between 0.78 and 1.08, Shield between
                        // 0.95 and 1.02, other styles a steady 1.
                        float burn = s.Style == (int)GlobeStyle.Field ? 0.78f + 0.3f * R()
                                   : s.Style == (int)GlobeStyle.Shield ? 0.95f + 0.07f * R() : 1f;
                        var p1 = new Vector4(form, face ? diss : 0f, 0f, burn);
                        var p0 = new Vector4(s.Pos.y, gr, s.Seed * 0.37f, 0f);
                        float op = face ? aHard : aSoft;
                        // A single-material globe is multiplied by oo; a dual globe keeps plain
                        // opacity on its normal base and applies oo only to the additive top, a
                        // split the decal, crystal, shard and column branches repeat.
                        if (s.M2 == null)
                        {
                            Push(s.M1, s, op * oo, p1, p0);
                            PushHits(s.M1, s);
                        }
                        else
                        {
                            Push(s.M1, s, op, p1, p0);
                            PushHits(s.M1, s);
                            Push(s.M2, s, op * oo, p1, p0);
                            PushHits(s.M2, s);
                        }
                        break;
                    }
                    case K2.Ring:
                    {
                        // With rCur 1 and a scaled width 0.12: outer radius 1.036, inner 0.88, so
                        // _P0 carries 0.88 / 1.036 = 0.849 as the inner ratio and (1 - 0.88) /
                        // 0.156 = 0.769 as the radius's place in the band.
                        float sw = Mathf.Max(0.0005f, s.Width * w);
                        float outerR = Mathf.Max(rCur + sw * 0.3f, 1e-4f);
                        float innerR = Mathf.Max(0f, rCur - sw);
                        Quaternion rot;
                        // Camera-facing rings point their up axis at the eye; fixed rings follow
                        // Up and spin by Angle around it.
                        if (s.Facing)
                        {
                            var toCam = cpos - s.Pos;
                            rot = toCam.sqrMagnitude > 1e-8f ? Quaternion.FromToRotation(Vector3.up, toCam.normalized)
                                                             : Quaternion.identity;
                        }
                        else rot = Quaternion.FromToRotation(Vector3.up, s.Up)
                                   * Quaternion.AngleAxis(s.Angle, Vector3.up);
                        s.Tr.SetPositionAndRotation(s.Pos, rot);
                        // The unit ring mesh is scaled to the outer radius, so the band's inner
                        // edge is set only by the ratio sent to the shader.
                        s.Tr.localScale = new Vector3(outerR, outerR, outerR);
                        float ip = (rCur - innerR) / Mathf.Max(1e-4f, outerR - innerR);
                        Push(s.M1, s, aSoft * oo, new Vector4(innerR / outerR, 1f, ip, 0.6f), new Vector4(1, 0, 0, 0));
                        break;
                    }
                    case K2.Decal:
                    {
                        // The floor quad spans -0.5..0.5, so a scale of twice the radius gives the
                        // right diameter.
                        float d = Mathf.Max(rCur * 2f, 1e-4f);
                        s.Tr.SetPositionAndRotation(s.Pos, Quaternion.AngleAxis(s.Angle, Vector3.up));
                        s.Tr.localScale = new Vector3(d, 1f, d);
                        // ease the stamp in/cool so GrowSec/CoolSec work independently of the Life fade
                        float grow0 = Mathf.Clamp01(s.Age / s.GrowSec);
                        grow0 = 1f - (1f - grow0) * (1f - grow0) * (1f - grow0);        // OutCubic: settles in
                        float cool = Mathf.Exp(-3f * s.Age / s.CoolSec);                // 1 -> ~0.05 by tau
                        // Stamp-in, cooling, a constant 1 and dissolve; the base layer is not
                        // scaled by the glow factor.
                        var pA = new Vector4(grow0, cool, 1f, diss);
                        Push(s.M1, s, aHard, pA, Vector4.zero);
                        Push(s.M2, s, aHard * oo, pA, Vector4.zero);
                        break;
                    }
                    case K2.Sigil:
                    {
                        // Flat glyphs are yawed by Angle and then laid flat by QFlat; billboarded
                        // ones face the camera and roll by Angle around their view axis.
                        Quaternion rot = s.Flat
                            ? Quaternion.AngleAxis(s.Angle, Vector3.up) * QFlat
                            : FacingRot(s.Pos, cpos, cup) * Quaternion.AngleAxis(s.Angle, Vector3.forward);
                        s.Tr.SetPositionAndRotation(s.Pos, rot);
                        float d = Mathf.Max(rCur, 1e-4f);
                        s.Tr.localScale = new Vector3(d, d, d);
                        // pop 0->1 over 0.3s, flicker for the first 0.2s
                        float pop = Mathf.Clamp01(s.Age / 0.30f);
                        // OutQuad on the 0.3 s pop: halfway in time gives 0.75.
                        pop = 1f - (1f - pop) * (1f - pop);
                        // The shader receives twice the negative yaw, in radians.
                        float spin = -s.Angle * Mathf.Deg2Rad * 2f;
                        // For the first 0.2 s every frame has a 45% chance of dropping the flicker
                        // value to 0.3.
                        Push(s.M1, s, aSoft * oo,
                             new Vector4(pop, spin, 1f, s.Age < 0.20f ? (R() < 0.45f ? 0.3f : 1f) : 1f),
                             new Vector4(s.Flat ? 0f : 0.15f * w, 0f, 0f, 0f));
                        break;
                    }
                    case K2.Bolt:
                    case K2.Arc:
                    {
                        // The jagged path is redrawn only when the countdown runs out, so between
                        // rebuilds the same shape is shown and only its brightness changes: 1.15
                        // on a rebuild frame, 0.68 to 1.08 otherwise.
                        s.ReseedT -= dt;
                        bool fresh = false;
                        if (s.ReseedT <= 0f)
                        {
                            s.ReseedT = s.Reseed;
                            BuildBolt(s, cpos);     // fresh midpoints every reseed interval
                            fresh = true;
                        }
                        float flk = fresh ? 1.15f : 0.68f + 0.4f * R();
                        Push(s.M1, s, aSoft * oo, new Vector4(flk, 0f, 0.3f, 0f), Vector4.zero);
                        break;
                    }
                    case K2.Beam:
                    {
                        // Rebuilt every frame so moved endpoints and the current camera are picked
                        // up.
                        BuildBeam(s, cpos);
                        Push(s.M1, s, aSoft * oo, new Vector4(1f, 2.4f, 0.24f, 0f), Vector4.zero);
                        break;
                    }
                    case K2.Trail:
                    {
                        // Samples the tracked point, trims old samples and rebuilds the strip in
                        // one call.
                        BuildTrail(s, cpos, dt);
                        Push(s.M1, s, aSoft * oo, new Vector4(1f, 0f, 0.32f, 0f), Vector4.zero);
                        break;
                    }
                    case K2.Crystal:
                    {
                        // Crystals stand along Up and keep the random yaw from their factory.
                        var rot = Quaternion.FromToRotation(Vector3.up, s.Up)
                                  * Quaternion.AngleAxis(s.Angle, Vector3.up);
                        s.Tr.SetPositionAndRotation(s.Pos, rot);
                        float d = Mathf.Max(rCur, 1e-4f), hgt = Mathf.Max(hCur, 1e-4f);
                        s.Tr.localScale = new Vector3(d, hgt, d);
                        var pA = new Vector4(diss, 0f, 1f, 0.8f);
                        // Runs before the pushes so the base stops writing depth on the first
                        // dissolving frame.
                        SolidDepth(s, diss);
                        Push(s.M1, s, aHard, pA, Vector4.zero);
                        Push(s.M2, s, aHard * oo, pA, Vector4.zero);
                        break;
                    }
                    case K2.Shard:
                    {
                        // Once a shard settles it no longer moves; it keeps its pose and size
                        // until its life or end fade runs out.
                        if (!s.Settled) StepShard(s, dt, w, rCur);
                        s.Tr.SetPositionAndRotation(s.Pos, s.Rot);
                        float d = Mathf.Max(rCur, 1e-4f);
                        s.Tr.localScale = new Vector3(d, d, d);
                        var pA = new Vector4(diss, 0f, 1.2f, 0.5f);
                        SolidDepth(s, diss);
                        Push(s.M1, s, aHard, pA, Vector4.zero);
                        Push(s.M2, s, aHard * oo, pA, Vector4.zero);
                        break;
                    }
                    case K2.Slash:
                    {
                        // The crescent's plane is already baked into the mesh, so only position
                        // and scale are set.
                        s.Tr.SetPositionAndRotation(s.Pos, Quaternion.identity);
                        float d = Mathf.Max(rCur, 1e-4f);
                        s.Tr.localScale = new Vector3(d, d, d);
                        // snaps in over the first 32% of life, tail parts from 28% on
                        float snap = Mathf.Clamp01(t / 0.32f);
                        snap = 1f - (1f - snap) * (1f - snap) * (1f - snap);
                        // snap is OutCubic over the first 32% of life; tail starts at 28% and
                        // reaches 1.08 at the end, or sooner under an end fade. At t = 0.64 tail =
                        // (0.36 / 0.72) * 1.08 = 0.54.
                        float tail = Mathf.Max(Mathf.Clamp01((t - 0.28f) / 0.72f), endK) * 1.08f;
                        Push(s.M1, s, aSoft * oo, new Vector4(snap, tail, 1f, 0f), Vector4.zero);
                        break;
                    }
                    case K2.Column:
                    case K2.ColumnDual:
                    {
                        var rot = Quaternion.FromToRotation(Vector3.up, s.Up)
                                  * Quaternion.AngleAxis(s.Angle, Vector3.up);
                        s.Tr.SetPositionAndRotation(s.Pos, rot);
                        float d = Mathf.Max(rCur, 1e-4f), hgt = Mathf.Max(hCur, 1e-4f);
                        s.Tr.localScale = new Vector3(d, hgt, d);
                        // flame frames advance at 18 per second
                        float sway = s.Age * 18f;
                        // At Age 0.5 s sway is 9, so frames 9 and 10 are sampled with a blend of
                        // 0; only single-material Fire columns use the fire flipbook.
                        int fi = (int)sway;
                        float frac = sway - fi;
                        var pA = new Vector4(1.06f, diss, 1.1f, 0f);
                        // The third value flickers between 0.9 and 1.05 each frame.
                        var pB = new Vector4(s.TopFrac, frac, 0.9f + 0.15f * R(), 0f);
                        if (s.M2 == null)
                        {
                            Push(s.M1, s, aHard * oo, pA, pB);
                            if (s.Style == (int)ColumnStyle.Fire)
                            {
                                s.M1.SetVector(IdUvA, Fx2Atlas.Frame(Flip.Fire, fi));
                                s.M1.SetVector(IdUvB, Fx2Atlas.Frame(Flip.Fire, fi + 1));
                            }
                        }
                        else
                        {
                            Push(s.M1, s, aHard, pA, pB);
                            Push(s.M2, s, aHard * oo, pA, pB);
                        }
                        break;
                    }
                    case K2.Billboard:
                    {
                        s.Tr.SetPositionAndRotation(s.Pos, FacingRot(s.Pos, cpos, cup)
                            * Quaternion.AngleAxis(s.Angle, Vector3.forward));
                        float d = Mathf.Max(rCur, 1e-4f);
                        s.Tr.localScale = new Vector3(d, d, d);
                        // One-shot at t = 0.5: cellF = 7.5, so frames 7 and 8 with a blend of 0.5.
                        // Looping books count frames from Age * Fps and leave the frame numbers
                        // unclamped.
                        float cellF = s.Loop ? s.Age * s.Fps : t * 15f;
                        int f0 = Mathf.FloorToInt(cellF);
                        float frac = cellF - f0;
                        // looping books run at Fps; one-shots span the life and hold frame 15
                        int f1 = f0 + 1;
                        // One-shots never sample past frame 15: at frame 14 the next frame is also
                        // capped at 15.
                        if (!s.Loop)
                        {
                            if (f0 >= 15) { f0 = 15; frac = 0f; }
                            f1 = Mathf.Min(f0 + 1, 15);
                        }
                        s.M1.SetVector(IdUvA, Fx2Atlas.Frame(s.Book, f0));
                        s.M1.SetVector(IdUvB, Fx2Atlas.Frame(s.Book, f1));
                        // Only glowing billboards pick up the glow factor.
                        Push(s.M1, s, s.Glows ? aHard * oo : aHard,
                             new Vector4(frac, diss, 0.18f * w, 1f), Vector4.zero);
                        break;
                    }
                    case K2.Rays:
                    {
                        s.Tr.SetPositionAndRotation(s.Pos, FacingRot(s.Pos, cpos, cup));
                        // The quad spans -0.5..0.5, so twice the radius gives the full diameter.
                        float d = Mathf.Max(rCur * 2f, 1e-4f);
                        s.Tr.localScale = new Vector3(d, d, d);
                        // Opacity uses Bright only, without the owner's glow.
                        Push(s.M1, s, aSoft * s.Bright,
                             new Vector4(s.Count, s.Angle * Mathf.Deg2Rad, 0.8f, 0f),
                             new Vector4(0.12f * w, 0f, 0f, 0f));
                        break;
                    }
                }
            }
        }

        /// <summary>Common material write: colours, params, opacity, ramp and seed.</summary>
        void Push(Material m, Fx2Shape s, float opacity, Vector4 p0, Vector4 p1)
        {
            // Colours go out with alpha forced to 1; transparency travels only in _Opacity, which
            // Tick has already multiplied by Col.a.
            m.SetVector(IdCol, new Vector4(s.Col.r, s.Col.g, s.Col.b, 1f));
            m.SetVector(IdCol2, new Vector4(s.Col2.r, s.Col2.g, s.Col2.b, 1f));
            m.SetVector(IdCol3, new Vector4(s.Col3.r, s.Col3.g, s.Col3.b, 1f));
            m.SetVector(IdP0, p0); m.SetVector(IdP1, p1);
            m.SetFloat(IdOpacity, opacity);
            // A ramp of -1, the default, still goes through Fx2Atlas.RampV.
            m.SetFloat(IdRamp, Fx2Atlas.RampV(s.Ramp));
            m.SetFloat(IdSeed, s.Seed);
        }

        static void PushHits(Material m, Fx2Shape s)
        {
            // Four slots, matching the four-element Hits array that every globe is made with.
            for (int i = 0; i < 4; i++) m.SetVector(IdHits[i], s.Hits[i]);
        }

        /// <summary>Solids write depth only until they start to dissolve.</summary>
        static void SolidDepth(Fx2Shape s, float diss)
        {
            // Depth is written only while the dissolve is below 0.001; the material is touched
            // only when that state flips.
            bool on = diss < 0.001f;
            if (on == s.ZOn) return;
            s.ZOn = on;
            s.M1.SetFloat(IdZWrite, on ? 1f : 0f);
        }

        /// <summary>+Z (quad normal) away from the eye, `cup` as the roll.</summary>
        static Quaternion FacingRot(Vector3 at, Vector3 cpos, Vector3 cup)
        {
            var d = at - cpos;
            // The quad's normal is -Z, so pointing +Z away from the eye turns its front to the
            // camera; with the eye on the point, identity is used.
            return d.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(d, cup) : Quaternion.identity;
        }

        static float Ease(Grow e, float k)
        {
            switch (e)
            {
                case Grow.Linear: return k;
                case Grow.OutQuad: return 1f - (1f - k) * (1f - k);
                case Grow.OutCubic: { float u = 1f - k; return 1f - u * u * u; }
                case Grow.OutBack:
                { float u = k - 1f; return 1f + 2.70158f * u * u * u + 1.70158f * u * u; }
                case Grow.InQuad: return k * k;
                // Any other Grow value takes an in-out quadratic: 0.25 gives 0.125, 0.75 gives
                // 0.875.
                default: return k < 0.5f ? 2f * k * k : 1f - Mathf.Pow(-2f * k + 2f, 2f) / 2f;
            }
        }

        void StepShard(Fx2Shape s, float dt, float w, float r)
        {
            // Gravity of 11 units per second squared, scaled by the same w as the shard's size.
            s.Vel.y -= 11f * w * dt;                            // gravity (world units)
            s.Pos += s.Vel * dt;
            s.Rot = Quaternion.AngleAxis(s.SpinSpeed * dt, s.SpinAxis) * s.Rot;
            // The rest height sits 16% of the current size above the owner's floor, 0 without an
            // owner.
            float floor = (_owner != null ? _owner.FloorY : 0f) + r * 0.16f;
            // Only a shard at or under the floor that is not rising gets resolved; one still
            // rising keeps flying.
            if (s.Pos.y > floor || s.Vel.y > 0f) return;
            s.Pos.y = floor;
            // A hit faster than 1.6 * w bounces: at w = 1, landing at -5 rebounds at 1.5 with
            // horizontal speed and spin cut to 55% and 45%; the next landing, slower than 1.6,
            // settles.
            if (-s.Vel.y > 1.6f * w)                            // damped bounces, then settle
            {
                s.Vel.y = -s.Vel.y * 0.3f; s.Vel.x *= 0.55f; s.Vel.z *= 0.55f;
                s.SpinSpeed *= 0.45f;
                return;
            }
            s.Vel = Vector3.zero; s.SpinSpeed = 0f; s.Settled = true;
            var f = s.Rot * Vector3.forward; f.y = 0f;          // keep the yaw, lay it flat
            if (f.sqrMagnitude < 1e-6f) f = Vector3.forward;
            // Adds a random roll about the flattened forward axis, so settled shards land at
            // varied angles.
            s.Rot = Quaternion.LookRotation(f.normalized, Vector3.up)
                    * Quaternion.AngleAxis(R() * 360f, Vector3.forward);
        }

        // ===== dynamic mesh scratch (main thread only) =====

        void BeginStrip()
        {
            // Must run before the first strip of each mesh; since the scratch is shared, each
            // shape's strips are uploaded before another shape begins.
            _vc = 0; _tc = 0;
            _bmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            _bmax = -_bmin;
        }

        /// <summary>One camera-facing strip of n>=2 points, two verts each.
        /// `us` (optional) gives each point's U; otherwise U runs 0..1 along the strip.</summary>
        void Strip(Vector3[] pts, int n, float width, float level, float seed,
                   float a0, float a1, float w0, float w1, Vector3 cpos, float[] us)
        {
            // A single point can't form a segment, so nothing is added.
            if (n < 2) return;
            for (int i = 0; i < n; i++)
            {
                // Points beyond the vertex budget are dropped and the strip ends early.
                if (_vc + 2 > MAXV) return;
                var p = pts[i];
                // Each point's direction looks to the next point, the last one back to its
                // predecessor.
                var dir = i < n - 1 ? pts[i + 1] - p : p - pts[i - 1];
                // side is perpendicular to both the path and the view ray, so the ribbon is
                // widened across the screen; when they line up, world right is used.
                var side = Vector3.Cross(dir, p - cpos);
                float len = side.magnitude;
                side = len > 1e-7f ? side / len : Vector3.right;
                // Without us, U runs evenly: the middle of 7 points gets 0.5.
                float u = us != null ? us[i] : (n > 1 ? (float)i / (n - 1) : 0f);
                // Width and alpha both lerp by U: with w0 = 1 and w1 = 0.25 the tip is a quarter
                // as wide.
                float wHalf = width * 0.5f * Mathf.Lerp(w0, w1, u);
                var col = new Color(1f, 1f, 1f, Mathf.Lerp(a0, a1, u));     // alpha carries the fade
                int v = _vc;
                _rv[v] = p - side * wHalf; _ru0[v] = new Vector4(u, 0f, 0f, 0f);
                // UV1 carries level, seed and U for the shader; UV0 carries U along and 0 or 1
                // across.
                _ru1[v] = new Vector4(level, seed, u, 0f); _rc[v] = col;
                _rv[v + 1] = p + side * wHalf; _ru0[v + 1] = new Vector4(u, 1f, 0f, 0f);
                _ru1[v + 1] = _ru1[v]; _rc[v + 1] = col;
                // Each new pair after the first closes a quad with the previous pair: q and q+1
                // are the previous left and right vertices, q+2 and q+3 the current ones.
                if (i > 0 && _tc + 6 <= MAXT)
                {
                    int q = v - 2;
                    _rt[_tc++] = q; _rt[_tc++] = q + 1; _rt[_tc++] = q + 3;
                    _rt[_tc++] = q; _rt[_tc++] = q + 3; _rt[_tc++] = q + 2;
                }
                // Only the centre-line points feed the bounds, so Upload's pad must cover the
                // half-width.
                _bmin = Vector3.Min(_bmin, p); _bmax = Vector3.Max(_bmax, p);
                _vc += 2;
            }
        }

        void Upload(Mesh m, float pad)
        {
            // Emptied first, so fewer than 4 vertices or no triangles leaves an empty mesh rather
            // than stale geometry.
            m.Clear(false);
            if (_vc < 4 || _tc < 3) return;
            m.SetVertices(_rv, 0, _vc); m.SetNormals(_rn, 0, _vc); m.SetColors(_rc, 0, _vc);
            m.SetUVs(0, _ru0, 0, _vc); m.SetUVs(1, _ru1, 0, _vc);
            m.SetTriangles(_rt, 0, _tc, 0, false, 0);
            // Bounds are set by hand, padded on every axis; SetTriangles above is told not to
            // compute them.
            m.bounds = new Bounds((_bmin + _bmax) * 0.5f,
                                  _bmax - _bmin + new Vector3(pad, pad, pad));
        }

        static void Basis(Vector3 dir, Vector3 toCam, out Vector3 side, out Vector3 up2)
        {
            // side is perpendicular to the direction and the view line; when those are parallel it
            // falls back to world up, then world right.
            side = Vector3.Cross(dir, toCam);
            if (side.sqrMagnitude < 1e-10f) side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 1e-10f) side = Vector3.Cross(dir, Vector3.right);
            side.Normalize();
            // up2 completes the frame, perpendicular to both side and the direction.
            up2 = Vector3.Cross(side, dir).normalized;
        }

        /// <summary>Midpoint-displacement channel: 2^levels+1 points A->B, amplitude scaled
        /// by span length times rough, so it shrinks with each level.</summary>
        int Channel(Vector3[] buf, Vector3 a, Vector3 b, int levels, float rough,
                    Vector3 side, Vector3 up2)
        {
            // levels 5 gives n = 33 points and passes with step 32, 16, 8, 4, 2. The first
            // midpoint, index 16, can stray sideways by up to rough times the full A to B length
            // and by half that along up2; each later pass halves the span and so the stray.
            int n = (1 << levels) + 1;
            buf[0] = a; buf[n - 1] = b;
            for (int step = n - 1; step >= 2; step >>= 1)
            {
                int half = step >> 1;
                for (int i = 0; i + step < n; i += step)
                {
                    var m = (buf[i] + buf[i + step]) * 0.5f;
                    float amp = (buf[i + step] - buf[i]).magnitude * rough;
                    buf[i + half] = m + side * (S() * amp) + up2 * (S() * amp * 0.5f);
                }
            }
            return n;
        }

        void BuildBolt(Fx2Shape s, Vector3 cpos)
        {
            BeginStrip();
            var a = s.A; var b = s.B;
            var span = b - a; float slen = span.magnitude;
            // Endpoints closer than 1e-4 leave the mesh empty.
            if (slen < 1e-4f) { s.Dyn.Clear(false); return; }
            Basis(span / slen, cpos - (a + b) * 0.5f, out var side, out var up2);
            // Width is scaled like every other size and widened 2.2 times for the main channel.
            float wBase = Mathf.Max(0.001f, s.Width * FxScale.W * s.SizeK) * 2.2f;
            // Jag 0.3 gives a roughness of 0.135 of each span's length.
            float rough = Mathf.Max(0f, s.Jag) * 0.45f;
            int n0 = Channel(_lvl[0], a, b, s.Kind == (int)K2.Arc ? 4 : 5, rough, side, up2);
            // The main channel is fully opaque and even width along its length, with a fresh seed
            // each rebuild.
            Strip(_lvl[0], n0, wBase, 0f, R() * 7f, 1f, 1f, 1f, 1f, cpos, null);
            // Fork branches are appended to the same scratch, so the bolt and its forks upload as
            // one mesh.
            if (s.Depth > 0) Forks(s, 1, _lvl[0], n0, slen, wBase, 1f, rough, cpos);
            // The pad of twice the width covers the strip's half-width beyond the centre-line
            // bounds.
            Upload(s.Dyn, wBase * 2f);
        }

        /// <summary>Branch forks: 2-3 at level 1, then 0-2 per level, each shorter,
        /// thinner and fainter than its parent.</summary>
        void Forks(Fx2Shape s, int level, Vector3[] parent, int n, float len,
                   float mainW, float alpha, float rough, Vector3 cpos)
        {
            // Recursion stops past the shape's Depth, at the buffer count, or when the parent has
            // under 5 points, too few for a fork start with a neighbour on each side.
            if (level > s.Depth || level >= LVL || n < 5) return;
            // Level 1 grows 2 or 3 forks; deeper levels grow 0 to 2 (one at 70% odds plus one more
            // at 30%).
            int count = level == 1 ? 2 + Next(2) : (R() < 0.7f ? 1 : 0) + (R() < 0.3f ? 1 : 0);
            for (int f = 0; f < count; f++)
            {
                // Stops while a short fork can still fit in the vertex budget.
                if (_vc >= MAXV - 8) return;
                // The start index is drawn from 1 to n - 3, so both neighbours used for the local
                // axis exist.
                int i = 1 + Next(n - 3);
                var o = parent[i];
                var axis = parent[i + 1] - parent[i - 1];
                if (axis.sqrMagnitude < 1e-10f) axis = Vector3.up;
                axis.Normalize();
                Basis(axis, cpos - o, out var side, out var up2);
                // The fork leaves along the parent's local direction bent sideways by up to 1.1
                // and upward by up to 0.45.
                var dir = (axis + side * (S() * 1.1f) + up2 * (S() * 0.45f)).normalized;
                // A fork is 18% to 40% of the parent's length, times 1.0 near the parent's start
                // down to 0.6 near its end.
                float flen = len * (0.18f + 0.22f * R()) * Mathf.Lerp(0.6f, 1f, 1f - (float)i / (n - 1));
                Basis(dir, cpos - o, out var fs, out var fu2);
                var buf = _lvl[level];
                // Forks use fewer midpoint levels per depth (level 1 gives 17 points, level 2
                // gives 9, then 5) and 15% more roughness.
                int fn = Channel(buf, o, o + dir * flen, Mathf.Max(2, 5 - level), rough * 1.15f, fs, fu2);
                float fa = alpha * 0.72f;
                // Width shrinks by 0.58 per level (0.58, then 0.336 of the main width); opacity is
                // 72% of the parent's and fades to 15% of that at the tip.
                Strip(buf, fn, mainW * Mathf.Pow(0.58f, level), level, R() * 7f, fa, fa * 0.15f,
                      1f, 0.25f, cpos, null);             // taper toward the tip
                Forks(s, level + 1, buf, fn, flen, mainW, fa, rough, cpos);
            }
        }

        void BuildBeam(Fx2Shape s, Vector3 cpos)
        {
            BeginStrip();
            var buf = _lvl[0];
            // Seven evenly spaced points from A to B, always straight.
            for (int i = 0; i <= 6; i++) buf[i] = Vector3.Lerp(s.A, s.B, i / 6f);
            // Beam and trail both widen the scaled width 1.8 times.
            float wd = Mathf.Max(0.001f, s.Width * FxScale.W * s.SizeK) * 1.8f;
            Strip(buf, 7, wd, 0f, s.Seed, 1f, 1f, 1f, 1f, cpos, null);
            Upload(s.Dyn, wd * 2f);
        }

        void BuildTrail(Fx2Shape s, Vector3 cpos, float dt)
        {
            if (s.Track != null)
            {
                // The tracked position is read every frame, but a new sample is appended only when
                // 0.012 s have built up since the last one or the trail is empty; otherwise the
                // newest sample is moved to the current position.
                var p = s.Track();
                s.TrailAcc += dt;
                if (s.TrailN == 0 || s.TrailAcc >= TRAIL_STEP)
                {
                    s.TrailAcc = 0f;
                    // When all 32 slots are full the oldest sample is shifted out before
                    // appending.
                    if (s.TrailN == TRAIL_MAX)
                    {
                        System.Array.Copy(s.TrailPts, 1, s.TrailPts, 0, TRAIL_MAX - 1);
                        System.Array.Copy(s.TrailT, 1, s.TrailT, 0, TRAIL_MAX - 1);
                        s.TrailN--;
                    }
                    s.TrailPts[s.TrailN] = p; s.TrailT[s.TrailN] = s.Age; s.TrailN++;
                }
                else { s.TrailPts[s.TrailN - 1] = p; s.TrailT[s.TrailN - 1] = s.Age; }
            }
            // drop points older than TailSec, but never below two live points
            int drop = 0;
            while (drop < s.TrailN - 1 && s.Age - s.TrailT[drop] > s.TailSec) drop++;
            // Samples older than TailSec are trimmed from the front, though the newest sample is
            // always kept.
            if (drop > 0)
            {
                System.Array.Copy(s.TrailPts, drop, s.TrailPts, 0, s.TrailN - drop);
                System.Array.Copy(s.TrailT, drop, s.TrailT, 0, s.TrailN - drop);
                s.TrailN -= drop;
            }
            BeginStrip();
            if (s.TrailN >= 2)
            {
                float tail = Mathf.Max(0.001f, s.TailSec);
                for (int i = 0; i < s.TrailN; i++)
                    _tu[i] = Mathf.Clamp01(1f - (s.Age - s.TrailT[i]) / tail);
                float wd = Mathf.Max(0.001f, s.Width * FxScale.W * s.SizeK) * 1.8f;
                // The old end fades to 5% opacity and 15% width, the head stays full.
                Strip(s.TrailPts, s.TrailN, wd, 0f, s.Seed, 0.05f, 1f, 0.15f, 1f, cpos, _tu);
                Upload(s.Dyn, wd * 2f);
            }
            else s.Dyn.Clear(false);
        }

        void BuildSlash(Fx2Shape s)
        {
            BeginStrip();
            Vector3 n = s.Normal;
            // The sweep starts at From flattened into the plane perpendicular to the normal; when
            // From lies along the normal, a cross product with up, then right, supplies a start.
            var u = s.From - n * Vector3.Dot(s.From, n);
            if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(n, Vector3.up);
            if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(n, Vector3.right);
            u.Normalize();
            // v completes the in-plane frame, so the sweep runs from u toward v.
            var v = Vector3.Cross(n, u);
            float sweep = s.SweepDeg * Mathf.Deg2Rad;
            // 41 point pairs, 82 vertices and 240 indices, well under the scratch limits.
            const int segs = 40;
            for (int i = 0; i <= segs; i++)
            {
                float st = (float)i / segs;
                float th = sweep * st;
                var outDir = u * Mathf.Cos(th) + v * Mathf.Sin(th);
                // bow thickens mid-arc: inner edge pulled in, outer edge pushed out, tapered ends
                float bow = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Pow(st, 0.8f))), 0.7f);
                var pIn = outDir * (1f - 0.42f * bow);
                var pOut = outDir * (1f + 0.04f * bow);
                int vi = _vc;
                _rv[vi] = pIn; _ru0[vi] = new Vector4(st, 0f, 0f, 0f);
                _ru1[vi] = new Vector4(0f, s.Seed, st, 0f); _rc[vi] = Color.white;
                _rv[vi + 1] = pOut; _ru0[vi + 1] = new Vector4(st, 1f, 0f, 0f);
                _ru1[vi + 1] = _ru1[vi]; _rc[vi + 1] = Color.white;
                if (i > 0)
                {
                    int q = vi - 2;
                    _rt[_tc++] = q; _rt[_tc++] = q + 1; _rt[_tc++] = q + 3;
                    _rt[_tc++] = q; _rt[_tc++] = q + 3; _rt[_tc++] = q + 2;
                }
                _bmin = Vector3.Min(_bmin, Vector3.Min(pIn, pOut));
                _bmax = Vector3.Max(_bmax, Vector3.Max(pIn, pOut));
                _vc += 2;
            }
            // A fixed 0.2 pad, since both edges already feed the bounds.
            Upload(s.Dyn, 0.2f);
        }

        // ===== procedural meshes =====

        static Mesh Sphere(int lon, int lat, int subs)
        {
            var m = new MB();
            for (int y = 0; y <= lat; y++)
                for (int x = 0; x <= lon; x++)
                {
                    // th runs from 0 at +Y to pi at -Y, ph once around the Y axis.
                    float v = (float)y / lat, th = v * Mathf.PI;
                    float ph = (float)x / lon * Mathf.PI * 2f;
                    var p = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th),
                                        Mathf.Sin(th) * Mathf.Sin(ph));
                    m.Add(p, p, new Vector4((float)x / lon, v, 0, 0), Vector4.zero);
                }
            int row = lon + 1;
            for (int y = 0; y < lat; y++)
                for (int x = 0; x < lon; x++)
                {
                    int i0 = y * row + x, i1 = i0 + row;
                    // The four corners of a unit-sphere quad sum to an outward vector, which Tri
                    // uses to wind the face.
                    var outward = m.V[i0] + m.V[i0 + 1] + m.V[i1] + m.V[i1 + 1];
                    m.Tri(i0, i0 + 1, i1, outward);
                    m.Tri(i0 + 1, i1 + 1, i1, outward);
                }
            // Two submeshes for the dual sphere, one for the plain one.
            return m.Build(subs == 2 ? "fx2-sphere-dual" : "fx2-sphere", subs);
        }

        static Mesh RingMesh(int seg)
        {
            var m = new MB();
            for (int i = 0; i <= seg; i++)
            {
                float th = (float)i / seg * Mathf.PI * 2f;
                var p = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
                // Both vertices of a pair share one position and differ only in UV0.y, so the
                // band's width is not in the mesh itself.
                m.Add(p, Vector3.up, new Vector4((float)i / seg, 0, 0, 0), Vector4.zero);
                m.Add(p, Vector3.up, new Vector4((float)i / seg, 1, 0, 0), Vector4.zero);
            }
            for (int i = 0; i < seg; i++)
            {
                // Two triangles per segment joining pair i to pair i + 1.
                int a = i * 2; m.T.Add(a); m.T.Add(a + 2); m.T.Add(a + 1);
                m.T.Add(a + 1); m.T.Add(a + 2); m.T.Add(a + 3);
            }
            return m.Build("fx2-ring", 1);
        }

        static Mesh QuadXY()
        {
            var m = new MB();
            // Unit quad centred on the origin in the XY plane, facing -Z; FacingRot relies on
            // that.
            int a = m.Add(new Vector3(-0.5f, -0.5f, 0), Vector3.back, new Vector4(0, 0, 0, 0), Vector4.zero);
            int b = m.Add(new Vector3(-0.5f, 0.5f, 0), Vector3.back, new Vector4(0, 1, 0, 0), Vector4.zero);
            int c = m.Add(new Vector3(0.5f, 0.5f, 0), Vector3.back, new Vector4(1, 1, 0, 0), Vector4.zero);
            int d = m.Add(new Vector3(0.5f, -0.5f, 0), Vector3.back, new Vector4(1, 0, 0, 0), Vector4.zero);
            m.T.Add(a); m.T.Add(b); m.T.Add(c); m.T.Add(a); m.T.Add(c); m.T.Add(d);
            return m.Build("fx2-quad", 1);
        }

        static Mesh QuadXZ(int subs)
        {
            var m = new MB();
            // Unit floor quad in the XZ plane facing up, in two submeshes for the decal's two
            // layers.
            int a = m.Add(new Vector3(-0.5f, 0f, -0.5f), Vector3.up, new Vector4(0, 0, 0, 0), Vector4.zero);
            int b = m.Add(new Vector3(-0.5f, 0f, 0.5f), Vector3.up, new Vector4(0, 1, 0, 0), Vector4.zero);
            int c = m.Add(new Vector3(0.5f, 0f, 0.5f), Vector3.up, new Vector4(1, 1, 0, 0), Vector4.zero);
            int d = m.Add(new Vector3(0.5f, 0f, -0.5f), Vector3.up, new Vector4(1, 0, 0, 0), Vector4.zero);
            m.Tri(a, b, c, Vector3.up); m.Tri(a, c, d, Vector3.up);
            return m.Build("fx2-flat", subs);
        }

        static Mesh Cylinder(int seg, int rings, int subs)
        {
            var m = new MB();
            for (int y = 0; y <= rings; y++)
                for (int x = 0; x <= seg; x++)
                {
                    // V equals height, so height 0 is the base at the origin and scaling Y grows
                    // the column upward from its position.
                    float th = (float)x / seg * Mathf.PI * 2f, v = (float)y / rings;
                    var r = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
                    m.Add(new Vector3(r.x, v, r.z), r, new Vector4((float)x / seg, v, 0, 0), Vector4.zero);
                }
            int row = seg + 1;
            for (int y = 0; y < rings; y++)
                for (int x = 0; x < seg; x++)
                {
                    int i0 = y * row + x, i1 = i0 + row;
                    // The tube has no caps; faces are wound toward the outward side normals.
                    var outward = m.N[i0] + m.N[i0 + 1];
                    m.Tri(i0, i0 + 1, i1, outward);
                    m.Tri(i0 + 1, i1 + 1, i1, outward);
                }
            return m.Build(subs == 2 ? "fx2-column-dual" : "fx2-column", subs);
        }

        /// <summary>Cluster of `spikes` prisms around a trunk (spike 0), cached per
        /// spike count and variant.</summary>
        Mesh CrystalMesh(int spikes, int variant)
        {
            // Spikes 1..12 and variants 0..2 give distinct keys, since the variant stays below 8.
            int key = spikes * 8 + variant;
            if (_crystals.TryGetValue(key, out var hit)) return hit;
            // Seeded from the key, so the same spike count and variant always build the same
            // cluster.
            var rnd = new System.Random(4700 + key * 131);
            var m = new MB();
            for (int i = 0; i < spikes; i++)
            {
                bool trunk = i == 0;
                float a0 = (float)(rnd.NextDouble() * Math.PI * 2.0);
                // Spike 0 is the trunk: nearly upright (lean under 0.12 rad), full length and
                // radius 0.3 at the centre; other spikes lean 0.3 to 0.8 rad, run 0.42 to 0.87
                // long and sit 0.12 to 0.44 out from the centre.
                float lean = trunk ? (float)rnd.NextDouble() * 0.12f : 0.3f + (float)rnd.NextDouble() * 0.5f;
                float len = trunk ? 1f : 0.42f + (float)rnd.NextDouble() * 0.45f;
                float rad = trunk ? 0.3f : 0.15f + (float)rnd.NextDouble() * 0.12f;
                float spread = trunk ? 0f : 0.12f + (float)rnd.NextDouble() * 0.32f;
                var seatR = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                var axis = (Vector3.up * Mathf.Cos(lean) + seatR * Mathf.Sin(lean)).normalized;
                // Every prism base is sunk 0.06 below the origin.
                Prism(m, seatR * spread + Vector3.down * 0.06f, axis, rad, len,
                      6, (float)rnd.NextDouble(),
                      (float)(rnd.NextDouble() * Math.PI * 2.0), rnd);
            }
            var mesh = m.Build("fx2-crystal-" + spikes + "-" + variant, 2);
            _crystals[key] = mesh;
            return mesh;
        }

        /// <summary>Hexagonal prism to a sharp apex; per-facet normals faced outward.</summary>
        static void Prism(MB mb, Vector3 b0, Vector3 axis, float rad, float len, int sides,
                          float spikeR, float twist, System.Random rnd)
        {
            // pu and pv span the plane across the axis; forward is swapped for right when the axis
            // lies close to it.
            var pu = Vector3.Cross(axis, Vector3.forward);
            if (pu.sqrMagnitude < 1e-6f) pu = Vector3.Cross(axis, Vector3.right);
            pu.Normalize();
            var pv = Vector3.Cross(axis, pu);
            float taper = rad * 0.86f;
            var tip = b0 + axis * len;
            // The straight body ends at 74% of the length with its radius tapered to 86%; the last
            // 26% closes to the apex.
            var ringTop = b0 + axis * (len * 0.74f);
            for (int i = 0; i < sides; i++)
            {
                float a0 = twist + (float)i / sides * Mathf.PI * 2f;
                float a1 = twist + (float)(i + 1) / sides * Mathf.PI * 2f;
                var d0 = pu * Mathf.Cos(a0) + pv * Mathf.Sin(a0);
                var d1 = pu * Mathf.Cos(a1) + pv * Mathf.Sin(a1);
                var p0 = b0 + d0 * rad; var p1 = b0 + d1 * rad;
                var q0 = ringTop + d0 * taper; var q1 = ringTop + d1 * taper;
                var md = d0 + d1;
                // Facet normals are flipped toward the facet's outward mid-direction, so each side
                // shades flat and faces away from the axis.
                var nw = Vector3.Cross(p1 - p0, q0 - p0).normalized;
                if (Vector3.Dot(nw, md) < 0f) nw = -nw;
                float v0 = (float)rnd.NextDouble();
                var e = new Vector4(spikeR, v0, 0f, 0f);
                // UV0.x gives the height fraction (0, 0.74, 1); UV1 carries spikeR and a random
                // value per facet.
                int a = mb.Add(p0, nw, new Vector4(0f, v0, 0, 1), e);
                int b = mb.Add(p1, nw, new Vector4(0f, v0, 1, 1), e);
                int c = mb.Add(q0, nw, new Vector4(0.74f, v0, 0, 0), e);
                int dd = mb.Add(q1, nw, new Vector4(0.74f, v0, 1, 0), e);
                mb.Tri(a, b, c, nw); mb.Tri(b, dd, c, nw);
                var nn = Vector3.Cross(q1 - q0, tip - q0).normalized;
                if (Vector3.Dot(nn, md) < 0f) nn = -nn;
                float v1 = (float)rnd.NextDouble();
                var e2 = new Vector4(spikeR, v1, 0f, 1f);
                int ca = mb.Add(q0, nn, new Vector4(0.74f, v1, 1, 0), e2);
                int cb = mb.Add(q1, nn, new Vector4(0.74f, v1, 0, 1), e2);
                int ct = mb.Add(tip, nn, new Vector4(1, v1, 0, 0), e2);
                mb.Tri(ca, cb, ct, nn);
            }
        }

        /// <summary>Small faceted double cone along +Z, long front tip and short back;
        /// variants differ in facet count and ring shape.</summary>
        Mesh ShardMesh(int variant)
        {
            // Out-of-range variants are clamped to 0..3.
            variant = Mathf.Clamp(variant, 0, _shards.Length - 1);
            if (_shards[variant] != null) return _shards[variant];
            var rnd = new System.Random(5300 + variant * 17);
            var m = new MB();
            // Odd variants get 5 sides, even ones 4.
            int sides = 4 + (variant & 1);
            float ax = (float)(rnd.NextDouble() * 0.16 - 0.08);
            var ring = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                float th = (i + (float)rnd.NextDouble() * 0.35f) / sides * Mathf.PI * 2f;
                float rr = 0.13f + (float)rnd.NextDouble() * 0.09f;
                // The ring is squashed to 72% in Y and jittered in angle, radius and Z.
                ring[i] = new Vector3(Mathf.Cos(th) * rr, Mathf.Sin(th) * rr * 0.72f,
                                      ax + (float)(rnd.NextDouble() * 0.06 - 0.03));
            }
            // The front tip sits at z = 0.5 and the back at z = -0.38, each nudged slightly off
            // the axis.
            var tip = new Vector3((float)(rnd.NextDouble() * 0.06 - 0.03),
                                  (float)(rnd.NextDouble() * 0.06 - 0.03), 0.5f);
            var back = new Vector3((float)(rnd.NextDouble() * 0.06 - 0.03),
                                   (float)(rnd.NextDouble() * 0.06 - 0.03), -0.38f);
            // facet normals are oriented away from this point on the axis
            var centre = new Vector3(0f, 0f, ax);
            for (int i = 0; i < sides; i++)
            {
                // Each side edge gets a front facet to the tip and a back facet to the back point,
                // with the edge order reversed for the back.
                ShardFacet(m, ring[i], ring[(i + 1) % sides], tip, centre, (float)rnd.NextDouble(), variant);
                ShardFacet(m, ring[(i + 1) % sides], ring[i], back, centre, (float)rnd.NextDouble(), variant);
            }
            var mesh = m.Build("fx2-shard-" + variant, 2);
            _shards[variant] = mesh;
            return mesh;
        }

        static void ShardFacet(MB mb, Vector3 p, Vector3 q, Vector3 tip, Vector3 centre, float fr, int variant)
        {
            var n = Vector3.Cross(q - p, tip - p).normalized;
            // The normal is flipped to point away from the centre on the axis.
            if (Vector3.Dot(n, (p + q + tip) / 3f - centre) < 0f) n = -n;
            var e = new Vector4(variant * 0.25f, fr, 0f, 1f);
            // UV0.x maps z from the back (-0.38) to the tip (0.5) onto 0..1, so z = 0 gives 0.432.
            int i0 = mb.Add(p, n, new Vector4(Mathf.Clamp01((p.z + 0.38f) / 0.88f), fr, 1, 0), e);
            int i1 = mb.Add(q, n, new Vector4(Mathf.Clamp01((q.z + 0.38f) / 0.88f), fr, 0, 1), e);
            int i2 = mb.Add(tip, n, new Vector4(Mathf.Clamp01((tip.z + 0.38f) / 0.88f), fr, 0, 0), e);
            mb.Tri(i0, i1, i2, n);
        }

        /// <summary>
        /// Collects vertices and triangles in lists, then builds one Mesh; used only for the meshes
        /// built once and cached.
        /// </summary>
        sealed class MB
        {
            public readonly List<Vector3> V = new(), N = new();
            public readonly List<Vector4> U0 = new(), U1 = new();
            public readonly List<Color> C = new();
            public readonly List<int> T = new();

            public int Add(Vector3 p, Vector3 n, Vector4 u0, Vector4 u1)
            {
                // Every vertex is white in the colour channel.
                V.Add(p); N.Add(n); U0.Add(u0); U1.Add(u1); C.Add(Color.white);
                return V.Count - 1;
            }

            /// <summary>Append a,b,c with winding chosen so the face normal points along
            /// `outward`.</summary>
            public void Tri(int a, int b, int c, Vector3 outward)
            {
                // When the raw winding's normal points away from outward, b and c are swapped.
                if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), outward) >= 0f)
                { T.Add(a); T.Add(b); T.Add(c); }
                else { T.Add(a); T.Add(c); T.Add(b); }
            }

            public Mesh Build(string name, int subs)
            {
                var m = new Mesh { name = name };
                // Above 65000 vertices the index format switches to 32 bits.
                if (V.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(V); m.SetNormals(N); m.SetColors(C);
                m.SetUVs(0, U0); m.SetUVs(1, U1);
                m.subMeshCount = subs;
                // Every submesh receives the full triangle list, which is what lets a two-material
                // renderer draw the same surface twice.
                for (int i = 0; i < subs; i++) m.SetTriangles(T, i);
                m.RecalculateBounds();
                return m;
            }
        }

        // ===== disposal =====

        public void Dispose()
        {
            for (int i = 0; i < _all.Count; i++)
            {
                var s = _all[i];
                // Materials and dynamic meshes belong to single shapes and are destroyed with
                // them; callbacks, track functions and follow targets are cleared.
                if (s.M1 != null) ArenaUtil.Kill(s.M1);
                if (s.M2 != null) ArenaUtil.Kill(s.M2);
                if (s.Dyn != null) ArenaUtil.Kill(s.Dyn);
                s.Alive = false; s.OnTick = null; s.Track = null; s.Follow = null;
            }
            _all.Clear();
            ArenaUtil.Kill(_sphere1); ArenaUtil.Kill(_sphere2); ArenaUtil.Kill(_ring);
            ArenaUtil.Kill(_quad); ArenaUtil.Kill(_flat2); ArenaUtil.Kill(_cyl1); ArenaUtil.Kill(_cyl2);
            // Cached crystal and shard meshes are shared, so they are destroyed once here rather
            // than per shape.
            foreach (var kv in _crystals) ArenaUtil.Kill(kv.Value);
            _crystals.Clear();
            for (int i = 0; i < _shards.Length; i++)
                if (_shards[i] != null) { ArenaUtil.Kill(_shards[i]); _shards[i] = null; }
            // Shape GameObjects are children of the root, so only the root is passed to
            // ArenaUtil.Kill.
            if (_root != null) ArenaUtil.Kill(_root.gameObject);
        }
    }
}
