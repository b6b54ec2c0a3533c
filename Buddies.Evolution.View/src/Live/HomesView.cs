/*
 * Draws every dwelling in the vale as pooled Unity meshes: up to SLOTS slots, one per dwelling
 * index, each holding a lit, a glow and a plan mesh baked by HomeBaker. HomesScene builds the
 * view, binds the painting, and each Tick runs the painting, then HomesView.Update, then the
 * cutaway and the fire. Update rebakes a slot only when its dwelling's stamp, id, memorial
 * blossoms or hung painting differ from the slot's copy. It eases each lamp toward lit and pushes
 * all lamps as one global shader array. It then rebakes the shared hut-pile mesh when its
 * signature changes and hands footprint discs to the meadow. Every bake reuses the baker's one
 * context and one result object, so results are copied into the slot before the next bake.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Buddies.Body;
using Buddies.Habitat.Kit;
using static Buddies.Habitat.Kit.ValeMath;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using UnityEngine;
using UnityEngine.Rendering;
using Terrain = Buddies.Habitat.Kit.ValeMath.Terrain;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using ValeStage = Buddies.Habitat.Stage.ValeStage;

namespace Buddies.Evolution.View.Live
{
    /// <summary>Every dwelling in the vale is baked into plain Unity meshes (<see cref="HomeBaker"/>) and pooled one per
    /// dwelling slot, <see cref="SLOTS"/> at most, re-baked when the lived stamp, the memorial blossoms or the hung painting
    /// change.</summary>
    public sealed class HomesView : IDisposable
    {
        /// <summary>Pool slots: the most dwellings drawn at once.</summary>
        public const int SLOTS = 16;

        /// <summary>The roof lift handed to the capping celebration's pulse.</summary>
        public const float ROOF_LIFT = 1.6f;
        /// <summary>
        /// Lamps move by dt / 1.4 per frame, so a full 0→1 fade takes 1.4s; at 60 fps each frame
        /// moves about 0.012.
        /// </summary>
        const float LAMP_EASE = 1.4f; // lamps fade over 1.4s

        readonly Transform _root;
        readonly Material _mLit;
        readonly Material _mGlow;
        readonly Material _mWire;
        readonly HomeBaker _baker;

        /// <summary>
        /// Filled by Keep and handed to the material factories; Dispose kills everything listed
        /// here.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// One result reused by every bake; Bake copies what it needs, including the part centres,
        /// into the slot's Ent.
        /// </summary>
        readonly HomeBaker.Result _res = new HomeBaker.Result();
        /// <summary>
        /// Indexed by dwelling index, which is also the slot; entries are created on first use by
        /// NewEnt.
        /// </summary>
        readonly Ent[] _ent = new Ent[SLOTS];
        /// <summary>
        /// Per slot: xyz lamp position, w lamp strength 0..1; slots past the home count are zeroed.
        /// </summary>
        readonly Vector4[] _lamps = new Vector4[SLOTS];
        /// <summary>
        /// Filled by Grass: one disc per home at stage 1 or more, then the commons, the unused tail
        /// zeroed.
        /// </summary>
        readonly Vector4[] _discs = new Vector4[SLOTS + 4]; // the homes + the commons, with spare

        readonly ValeWorld _W;
        readonly Terrain _T;
        PaintingView _paint;
        ValeLook _look;
        /// <summary>
        /// _seeOn mirrors the _VALE_SEE keyword so it is toggled only when the wanted state
        /// changes.
        /// </summary>
        bool _shown = true, _seeOn;
        /// <summary>
        /// Compared with KnobSig each Update; a mismatch clears every slot's stamp so each slot
        /// rebakes.
        /// </summary>
        int _knobSig = int.MinValue;
        /// <summary>
        /// Last walls stamp and commons signature sent to the meadow; Grass resends only on a
        /// change.
        /// </summary>
        int _wallsStamp = int.MinValue, _commonsSig = int.MinValue;
        // signature of the huts; the pile mesh is only rebaked when it changes
        long _hutSig = long.MinValue;
        /// <summary>
        /// Whether discs were on at the last send; cleared by ReleaseGrass.
        /// </summary>
        bool _grassSent;
        /// <summary>
        /// The hut piles share one object and mesh, drawn with the home lit material.
        /// </summary>
        readonly GameObject _hutG;
        readonly Mesh _hutMesh;
        readonly MeshRenderer _hutR;

        /// <summary>Bakes run since this view was made.</summary>
        public int Rebuilds { get; private set; }
        /// <summary>Last bake in ms.</summary>
        public float LastBakeMs { get; private set; }
        /// <summary>
        /// Primed slots visited in the last Update; zero while hidden or without a hearth.
        /// </summary>
        public int HomesDrawn { get; private set; }
        /// <summary>
        /// Sum of the slots' lit and glow triangle counts from the last Update.
        /// </summary>
        public int TrisMesh { get; private set; }
        /// <summary>Draws this view has live: up to three per active slot plus the hut piles.</summary>
        public int Draws
        {
            // Counts enabled renderers on active slots; a slot whose glow mesh baked empty adds
            // two, not three.
            get
            {
                var d = 0;
                for (var s = 0; s < SLOTS; s++)
                {
                    Ent e = _ent[s]; if (e == null || !e.G.activeSelf) continue;
                    if (e.RLit.enabled) d++; if (e.RGlow.enabled) d++; if (e.RWire.enabled) d++;
                }
                return d + (_hutR != null && _hutR.enabled ? 1 : 0);
            }
        }
        /// <summary>Forwards the baker's dev-forms switch.</summary>
        public static bool DevForms { get => HomeBaker.DevForms; set => HomeBaker.DevForms = value; }

        /// <summary>
        /// Creates the root, the three shared materials, the baker and the hut-pile object, which
        /// stays disabled until Huts bakes something.
        /// </summary>
        public HomesView(Transform parent, KitSet kit, ValeKits kits, KitSet wilds, ValeWorld W, Terrain T)
        {
            _root = new GameObject("vale-homes").transform;
            _root.SetParent(parent, false);
            _W = W;
            _T = T;
            // The lit material is opaque, rim 1 and see-through 1; FollowLook later replaces its
            // colour.
            _mLit = ValeMats.Make("ValeHearthLit", "home-lit", (int)RenderQueue.Geometry, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _mLit.SetVector(ValeIds.Color, Color.white);
            _mLit.SetFloat(ValeIds.Rim, 1f);
            _mLit.SetFloat(ValeIds.SeeThrough, 1f);
            // The glow material blends additively; FollowLook later sets its opacity from the
            // look.
            _mGlow = ValeMats.Make("ValeHearthGlow", "home-glow", 2713, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mGlow.SetVector(ValeIds.Color, Color.white);
            _mGlow.SetFloat(ValeIds.SeeThrough, 1f);
            _mGlow.SetFloat(ValeIds.Opacity, 0.9f);
            _mWire = HomeLook.WireMat("home-plan", HomeLook.WIRE_COL, 0.3f, _owned);
            _baker = new HomeBaker(kits, wilds);
            _hutG = new GameObject("practice-huts"); _hutG.transform.SetParent(_root, false);
            var hm = new Mesh { name = "practice-huts" }; _hutMesh = Keep(hm);
            // Marked dynamic because Huts rewrites this mesh in place.
            _hutMesh.MarkDynamic();
            _hutR = WildsLook.Renderer(_hutG.transform, "piles", _hutMesh, _mLit);
            _hutR.enabled = false;
            // No slot shows a lamp until Update writes it.
            for (var i = 0; i < SLOTS; i++) _lamps[i] = Vector4.zero;
        }

        /// <summary>
        /// Registers a mesh for disposal and hands it back.
        /// </summary>
        Mesh Keep(Mesh m) { _owned.Add(m); return m; }

        /// <summary>Binds the painting: its atlas is set once on the home material. Null = no art.</summary>
        public void SetPainting(PaintingView p)
        {
            _paint = p;
            if (p != null && p.Atlas != null) _mLit.SetTexture(HomeLook.IdPaint, p.Atlas);
        }

        public void Show(bool on)
        {
            // A slot is shown only if it is also primed, so slots not yet baked stay hidden.
            _shown = on;
            for (var s = 0; s < SLOTS; s++) if (_ent[s] != null) _ent[s].G.SetActive(on && _ent[s].Primed);
            if (_hutG != null) _hutG.SetActive(on);
        }

        /// <summary>Tap selection for dwellings: the nearest primed slot hit by its ray/cylinder bound. -1 = no home hit.</summary>
        public int HitHome(Ray ray, float maxDist)
        {
            // best starts at maxDist, so only hits nearer than maxDist count; the result is the
            // dwelling Id, not the slot.
            var bestId = -1; float best = maxDist;
            for (var s = 0; s < SLOTS; s++)
            {
                Ent e = _ent[s];
                if (e == null || !e.Primed || !e.G.activeSelf) continue;
                // Radius widened by 4% and the floor lowered by 0.2 to make taps a little
                // forgiving.
                if (RayCylinder(ray, e.Centre, e.Rw * 1.04f, e.FloorY - 0.2f, e.Top, out float t) && t < best)
                {
                    best = t;
                    bestId = e.Id;
                }
            }
            return bestId;
        }

        /// <summary>
        /// Vertical finite cylinder: the side solves a·t²+b·t+k=0 in xz; e.g. origin (5,1,0),
        /// direction (-1,0,0), radius 2 at the origin gives a=1, b=-10, k=21, disc=16, t=3 or 7, so
        /// dist=3 if y=1 lies between y0 and y1.
        /// </summary>
        static bool RayCylinder(Ray r, Vector3 c, float rad, float y0, float y1, out float dist)
        {
            dist = float.MaxValue;
            var hit = false;
            var oxz = new Vector2(r.origin.x - c.x, r.origin.z - c.z);
            var dxz = new Vector2(r.direction.x, r.direction.z);
            var a = Vector2.Dot(dxz, dxz);
            var b = 2f * Vector2.Dot(oxz, dxz);
            var k = Vector2.Dot(oxz, oxz) - rad * rad;
            // A near-vertical ray has no side solution here; the caps below catch it.
            if (a > 1e-8f)
            {
                var disc = b * b - 4f * a * k;
                if (disc >= 0f)
                {
                    var s = Mathf.Sqrt(disc);
                    for (var sign = 0; sign < 2; sign++)
                    {
                        var t = (-b + (sign == 0 ? -s : s)) / (2f * a);
                        // Hits at or behind the origin are ignored.
                        if (t <= 0f) continue;
                        var y = r.origin.y + r.direction.y * t;
                        if (y < y0 || y > y1) continue;
                        if (t < dist) { dist = t; hit = true; }
                    }
                }
            }
            // Caps are tried only when the ray is not horizontal; the nearer of side and cap hits
            // wins.
            if (Mathf.Abs(r.direction.y) > 1e-6f)
            {
                for (var cap = 0; cap < 2; cap++)
                {
                    var y = cap == 0 ? y1 : y0;
                    var t = (y - r.origin.y) / r.direction.y;
                    if (t <= 0f) continue;
                    var px = r.origin.x + r.direction.x * t - c.x;
                    var pz = r.origin.z + r.direction.z * t - c.z;
                    if (px * px + pz * pz > rad * rad) continue;
                    if (t < dist) { dist = t; hit = true; }
                }
            }
            return hit;
        }

        /// <summary>The selection bounds of a dwelling by id: its cylinder.</summary>
        public bool Place(int id, out Vector3 centre, out float rw, out float floorY, out float top)
        {
            centre = Vector3.zero; rw = 0f; floorY = 0f; top = 0f;
            for (var s = 0; s < SLOTS; s++)
            {
                Ent e = _ent[s];
                if (e != null && e.Id == id && e.Primed) { centre = e.Centre; rw = e.Rw; floorY = e.FloorY; top = e.Top; return true; }
            }
            return false;
        }

        /// <summary>
        /// Slot index of a primed dwelling by id, -1 if none.
        /// </summary>
        public int SlotOf(int id)
        {
            for (var s = 0; s < SLOTS; s++) if (_ent[s] != null && _ent[s].Id == id && _ent[s].Primed) return s;
            return -1;
        }

        /// <summary>One primed slot's baked bounding box (<c>Ent.Box</c>).</summary>
        public bool BoundsOf(int slot, out Bounds b)
        {
            b = default;
            Ent e = slot >= 0 && slot < SLOTS ? _ent[slot] : null;
            if (e == null || !e.Primed) return false;
            b = e.Box;
            return true;
        }

        /// <summary>The stage of a slot's last bake, -1 for an empty slot.</summary>
        public int StageOf(int slot)
        {
            Ent e = slot >= 0 && slot < SLOTS ? _ent[slot] : null;
            return e == null ? -1 : e.Stage;
        }

        /// <summary>
        /// Early exit zeroes HomesDrawn but leaves slot objects as they are; hiding is Show's job.
        /// </summary>
        public void Update(float dt, float t, ValeShared v, ValeStage stage, TouchFx fx, int residents, bool openFrame)
        {
            if (!_shown || v == null || v.Hearth == null)
            {
                HomesDrawn = 0;
                return;
            }
            FollowLook(stage, residents);

            // a knob change means the look changed → rebake everything once
            var sig = KnobSig();
            if (sig != _knobSig)
            {
                _knobSig = sig;
                for (var s = 0; s < SLOTS; s++) if (_ent[s] != null) _ent[s].Stamp = int.MinValue;
            }

            // Dwellings past SLOTS are not drawn.
            var count = Math.Min(SLOTS, Hearth.HomeCount(v));
            var built = 0;
            // Five dirty slots on a normal frame take five frames, lowest index first; the others
            // keep their old meshes meanwhile.
            var maxRebuild = openFrame ? SLOTS : 1; // the opening frame settles the whole vale at once; after that one bake per frame
            var drawn = 0;
            var tris = 0;
            for (var i = 0; i < count; i++)
            {
                // A failed lookup skips the slot, leaving its object and lamp entry as they were.
                if (!Hearth.HomeAt(v, i, out DwellingView d)) continue;
                Ent e = _ent[i] ?? (_ent[i] = NewEnt(i));
                var blossoms = d.Memorial ? Hearth.MemorialBlossoms(v, i) : 0;
                var hung = _paint != null && _paint.Hung(i);
                if ((!e.Primed || d.Stamp != e.Stamp || d.Id != e.Id || blossoms != e.Blossoms || hung != e.Hung) && built < maxRebuild)
                {
                    var sw = Stopwatch.StartNew();
                    // a new dwelling in the slot (first prime or id change) gets no celebration
                    var first = !e.Primed || d.Id != e.Id;
                    Bake(e, d, v, blossoms, hung, first ? null : fx);
                    LastBakeMs = (float)sw.Elapsed.TotalMilliseconds;
                    Rebuilds++;
                    built++;
                }
                // A slot whose first bake was deferred this frame is neither drawn nor lit.
                if (!e.Primed) continue;

                if (_shown && !e.G.activeSelf) e.G.SetActive(true);
                drawn++;
                tris += e.Tris;

                // Memorial dwellings never light their lamp.
                var target = d.Lit && !d.Memorial ? 1f : 0f;
                e.Lamp = Mathf.MoveTowards(e.Lamp, target, dt / LAMP_EASE);
                _lamps[i] = new Vector4(e.LampPos.x, e.LampPos.y, e.LampPos.z, e.Lamp);
            }
            // Slots beyond the current home count are hidden and their lamps zeroed.
            for (var s = count; s < SLOTS; s++)
            {
                if (_ent[s] != null && _ent[s].G.activeSelf) _ent[s].G.SetActive(false);
                _lamps[s] = Vector4.zero;
            }
            HomesDrawn = drawn;
            TrisMesh = tris;

            Shader.SetGlobalVectorArray(HomeLook.IdE, _lamps);
            // The wild flag is set when wilds are shed or the governor is not "full"; it travels
            // in y beside glow and nightness.
            var wild = stage != null && (stage.WildsShed || stage.Governor != "full");
            Shader.SetGlobalVector(HomeLook.IdK, new Vector4(HomeLook.KGlow, wild ? 1f : 0f, stage != null ? stage.Nightness : 0f, 0f));
            HomeLook.SetPulse(_mWire, HomeLook.HoloPulse);
            _mWire.SetFloat(ValeIds.Opacity, 0.30f * HomeLook.KWire);

            Huts(v);
            Grass(v, stage);
        }

        /// <summary>
        /// Four flags in the low bits times 1000003, plus KNeat in hundredths times 101, plus
        /// PaintHang; e.g. KDecor and wire on (9), KNeat 0.5, PaintHang 2 gives 9000027 + 5050 + 2
        /// = 9005079.
        /// </summary>
        int KnobSig() =>
            ((HomeLook.KDecor ? 1 : 0) | (HomeLook.KPainting ? 2 : 0) | (DevForms ? 4 : 0) | (HomeLook.KWire > 0.001f ? 8 : 0)) * 1000003
            + Mathf.RoundToInt(HomeLook.KNeat * 100f) * 101 + HomeLook.PaintHang;

        /// <summary>
        /// Applies the look only when the Look reference changes: Glow 0 gives glow opacity 0.55,
        /// Glow 1 gives 1.0.
        /// </summary>
        void FollowLook(ValeStage stage, int residents)
        {
            if (stage == null) return;
            ValeLook lk = stage.Look;
            if (lk != null && lk != _look)
            {
                _look = lk;
                _mLit.SetVector(ValeIds.Color, ThreeCol.Int(lk.Flora));
                _mGlow.SetFloat(ValeIds.Opacity, 0.55f + (float)lk.Glow * 0.45f);
            }
            // See-through needs the stage's seeThrough effect, no parity mode and at least one
            // resident.
            var see = !stage.Fx.parity && stage.Fx.seeThrough && residents > 0;   // the dwellings read through while residents are about
            if (see != _seeOn)
            {
                _seeOn = see;
                if (see) _mLit.EnableKeyword("_VALE_SEE"); else _mLit.DisableKeyword("_VALE_SEE");
            }
        }

        /// <summary>
        /// The slot's meshes are registered for disposal; the object starts inactive until Bake
        /// primes it.
        /// </summary>
        Ent NewEnt(int slot)
        {
            var e = new Ent { Slot = slot };
            e.G = new GameObject("home" + slot);
            e.G.transform.SetParent(_root, false);
            e.MLit = Keep(new Mesh { name = "home-lit" });
            e.MGlow = Keep(new Mesh { name = "home-glow" });
            e.MWire = Keep(new Mesh { name = "home-plan" });
            e.MLit.MarkDynamic();
            e.MGlow.MarkDynamic();
            e.MWire.MarkDynamic();
            e.RLit = WildsLook.Renderer(e.G.transform, "solid", e.MLit, _mLit);
            e.RGlow = WildsLook.Renderer(e.G.transform, "lights", e.MGlow, _mGlow);
            e.RWire = WildsLook.Renderer(e.G.transform, "plan", e.MWire, _mWire);
            e.G.SetActive(false);
            return e;
        }

        /// <summary>
        /// Builds into the baker's shared context and _res, then copies into the slot's meshes and
        /// fields.
        /// </summary>
        void Bake(Ent e, DwellingView d, ValeShared v, int blossoms, bool hung, TouchFx fx)
        {
            HomeBaker.Result r = _res;
            BakeCtx cx = _baker.X;
            _baker.Build(v, d, _W, _T, e.Slot, blossoms, hung,
                _paint != null ? _paint.Uv(e.Slot) : new Rect(0, 0, 1, 1), e.Probe, r);

            KitBake.Into(e.MLit, cx.Lit, MeshTopology.Triangles);
            KitBake.Into(e.MGlow, cx.Glow, MeshTopology.Triangles);
            KitBake.Into(e.MWire, cx.Wire, MeshTopology.Lines);
            // the baked box is the mesh bound, so the renderer culls against the real extent
            e.MLit.bounds = r.Box;
            e.MGlow.bounds = r.Box;
            e.MWire.bounds = r.Box;
            e.RLit.enabled = !cx.Lit.Empty;
            e.RGlow.enabled = !cx.Glow.Empty;
            e.RWire.enabled = !cx.Wire.Empty;
            // Triangles from lit and glow only; plan lines are not counted.
            e.Tris = cx.Lit.IndexCount / 3 + cx.Glow.IndexCount / 3;

            // Celebrate must run before the fields below are overwritten, since it diffs against
            // the old Mask and Stage.
            if (fx != null && e.Primed && e.Id == d.Id) Celebrate(e, r.Mask, r.Stage, r, fx);
            e.Id = d.Id; e.Stamp = d.Stamp; e.Blossoms = blossoms; e.Hung = hung; e.Memorial = d.Memorial;
            e.Stage = r.Stage; e.Form = r.Form; e.Mask = r.Mask;
            // Copied because _res is overwritten by the next bake.
            Array.Copy(r.PartC, e.PartC, e.PartC.Length);
            e.Rw = r.Rw; e.Centre = r.Centre; e.FloorY = r.FloorY; e.Top = r.Top; e.LampPos = r.LampPos;
            e.Box = r.Box;
            e.Primed = true;
            // Activated only while the view is shown; Show activates it later otherwise.
            e.G.SetActive(_shown);
        }

        /// <summary>Celebrates what a rebuild of the same dwelling newly added: sparkles on up to two new parts, a pulse when
        /// the stage rises short of capping, and the roof lift with a bell when it caps.</summary>
        void Celebrate(Ent e, ulong mask, int stage, HomeBaker.Result r, TouchFx fx)
        {
            // New bits only, e.g. old 0b0101 and new 0b1111 give 0b1010, so parts 1 and 3 sparkle.
            var add = mask & ~e.Mask;
            for (int guard = 0, placed = 0; guard < 64 && add != 0 && placed < 2; guard++)
            {
                if ((add & (1ul << guard)) == 0) continue;
                add &= ~(1ul << guard);
                // A skipped bit does not count toward the two sparkles.
                if (guard >= r.PartC.Length) continue; // bits past the part centres have no position
                fx.Sparkles(r.PartC[guard] + Vector3.up * 0.2f, HoloKit.SPARK, 7, 1.5f); // light the room you just built
                placed++;
            }
            // e.Stage >= 0 keeps a slot with no earlier bake from pulsing.
            if (stage > e.Stage && stage < 3 && e.Stage >= 0) // the stage rose but is not yet capped
                fx.Pulse(r.Centre, TouchFx.GOLD, 0.8f, r.Rw + 2.4f, 1.1f, 0.8f);
            if (stage >= 3 && e.Stage >= 0 && e.Stage < 3) // a capping: the roof lift + the bell
            {
                fx.Pulse(r.Centre, TouchFx.GOLD, 1f, r.Rw + 5f, ROOF_LIFT, 0.9f);
                fx.Pulse(r.Centre, TouchFx.MINT, 0.6f, r.Rw + 3f, 1.1f, 0.7f);
                fx.Sparkles(r.Centre + Vector3.up * (r.Top - r.FloorY + 0.4f), TouchFx.GOLD, 16, 2.6f);
            }
        }

        /// <summary>
        /// The signature folds the hut count and each hut's pile size and position, quantised to
        /// 1/4096; an equal signature skips the rebake.
        /// </summary>
        void Huts(ValeShared v)
        {
            var n = Hearth.HutCount(v);
            var sig = (long)n;
            for (var j = 0; j < n; j++)
                if (Hearth.HutAt(v, j, out var hx, out var hy, out var hg))
                    sig = sig * 1000003L + hg * 7919L + (long)(hx * 4096) * 31L + (long)(hy * 4096);
            if (sig == _hutSig) return;
            _hutSig = sig;
            BakeCtx cx = _baker.X;
            // The lit buffer is shared with home bakes, so it is reset, and Boxed cleared so the
            // box covers only pile pieces.
            HomeLook.Reset(cx.Lit);
            cx.Boxed = false;
            for (var j = 0; j < n; j++)
            {
                // Huts with no pile are skipped here though they still count toward the signature.
                if (!Hearth.HutAt(v, j, out var hx, out var hy, out var hg) || hg <= 0) continue;
                // Each hut gets a variant 0..15 derived from its position, so a pile keeps its
                // look between rebakes.
                cx.F = HomeFrame.Of(_W, _T, hx, hy, 1, (int)((uint)(hx * 9973 + hy * 7919) % 16u));
                cx.T = _T;
                cx.GroundSet = false;
                for (var g = 0; g < hg && g < 6; g++) // at most six logs per pile
                    HomeBake.Lit(cx, HomeLook.Piece("hut_pile_" + (char)('a' + g)), M34.Identity(), false,
                        HomeLook.Code(0, 0, 0), 0, 0, Color.white, 0, 0, 1, null);
            }
            KitBake.Into(_hutMesh, cx.Lit, MeshTopology.Triangles);
            // Bounds are set, grown by 0.5, only when a piece was boxed; otherwise the mesh keeps
            // its earlier bounds.
            if (cx.Boxed) { var hb = cx.Box; hb.Expand(0.5f); _hutMesh.bounds = hb; }
            _hutR.enabled = !cx.Lit.Empty;
        }

        /// <summary>
        /// Resends discs only when the grass knob, the walls stamp or the commons signature
        /// changes.
        /// </summary>
        void Grass(ValeShared v, ValeStage stage)
        {
            if (stage == null) return;
            var on = HomeLook.KGrass;
            var wStamp = Hearth.WallsStamp(v);
            var ci = Hearth.CommonsSite(v);
            // Id·4 + Stage, e.g. Id 7 at stage 2 gives 30; -1 when there is no commons.
            var cSig = ci >= 0 ? v.Structures[ci].Id * 4 + v.Structures[ci].Stage : -1;
            if (on == _grassSent && wStamp == _wallsStamp && cSig == _commonsSig) return;
            _wallsStamp = wStamp; _commonsSig = cSig;
            _grassSent = on;
            var n = 0;
            if (on)
            {
                // Walks every home, not just the first SLOTS, bounded by the disc array; radius is
                // Rw + 0.3.
                for (var j = 0; j < Hearth.HomeCount(v) && n < _discs.Length; j++)
                    if (Hearth.HomeAt(v, j, out DwellingView d) && d.Stage >= 1)
                    {
                        Vector3 c = ResidentView.UnitToUnity(_W, _T, d.X, d.Y);
                        _discs[n++] = new Vector4(c.x, c.y, c.z, (float)(d.Rw + 0.3));
                    }
                // The commons radius is the blueprint's R + 0.2, or 1.8 without a blueprint.
                if (ci >= 0 && n < _discs.Length && v.Structures[ci].Stage >= 1)
                {
                    Structure s = v.Structures[ci];
                    BlueprintSpec bp = World2DBuild.Of(s.Bp);
                    Vector3 c = ResidentView.UnitToUnity(_W, _T, s.X, s.Y);
                    _discs[n++] = new Vector4(c.x, c.y, c.z, (float)(bp != null ? bp.R : 1.6) + 0.2f);
                }
            }
            // Zeroing the tail keeps stale discs from an earlier send out of the array.
            for (var j = n; j < _discs.Length; j++) _discs[j] = Vector4.zero;
            // Null with zero count when no disc qualifies.
            stage.SetHomeDiscs(n > 0 ? _discs : null, n);
        }

        /// <summary>Hands the footprint discs back to the meadow.</summary>
        public void ReleaseGrass(ValeStage stage)
        {
            // Resetting these makes the next Grass call see a change and send the discs again.
            if (stage != null) stage.SetHomeDiscs(null, 0);
            _grassSent = false;
            _wallsStamp = int.MinValue;
        }

        public void Dispose()
        {
            // Kills every mesh and material in _owned, then the root, whose children include every
            // slot and the hut piles.
            foreach (UnityEngine.Object o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            for (var s = 0; s < SLOTS; s++) _ent[s] = null;
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }

        /// <summary>One pooled dwelling: its three meshes and renderers, the CPU copy of the last bake (selection bounds,
        /// the part centres, the diff baseline) and its own probe.</summary>
        sealed class Ent
        {
            /// <summary>
            /// -1 and int.MinValue defaults make a fresh Ent differ from any dwelling on the first
            /// comparison.
            /// </summary>
            public int Id = -1, Stamp = int.MinValue, Blossoms = -1, Stage = -1, Form = -1, Slot;
            public bool Primed, Hung, Memorial;
            public ulong Mask;
            public GameObject G;
            public Mesh MLit, MGlow, MWire;
            public MeshRenderer RLit, RGlow, RWire;
            public Bounds Box;
            /// <summary>
            /// Part centres by mask bit; Celebrate bounds its bits by the result's own PartC
            /// length.
            /// </summary>
            public readonly Vector3[] PartC = new Vector3[48];
            public Vector3 Centre;
            public float Rw, Top, FloorY;
            public float Lamp;                       // 0..1, eased toward lit
            public Vector3 LampPos;
            public int Tris;
            /// <summary>
            /// Each slot's own probe, passed to every Build for that slot.
            /// </summary>
            public readonly HomeBaker.Probe Probe = new HomeBaker.Probe();
        }
    }

    /// <summary>The scene-lifetime bundle: the homes pool, the painting, the cutaway and the fire, bound once.</summary>
    public sealed class HomesScene : IDisposable
    {
        public readonly HomesView Homes;
        public readonly PaintingView Paint;
        public readonly CutawayFx Cut;
        public readonly FireFx Fire;
        public bool Shown => _shown;
        bool _shown = true, _opened;

        /// <summary>
        /// HomeLook is bound before the view is built, and the painting set before the first bake.
        /// </summary>
        public HomesScene(Transform world, KitSet kit, ValeKits kits, KitSet wilds, ValeShared v, ValeWorld W, Terrain T)
        {
            HomeLook.Bind(v, kit);
            Homes = new HomesView(world, kit, kits, wilds, W, T);
            Paint = new PaintingView();
            Homes.SetPainting(Paint);                  // the walls bake through the painting from the first build
            Cut = new CutawayFx();
            Fire = new FireFx(world, W, T);
            // Starts active only if the knob is on; Tick forces it on while shown.
            HomeLook.Active = HomeLook.KnobOn;
        }

        public void Show(bool on, ValeStage stage)
        {
            // Repeated calls with the same value do nothing; hiding also returns the grass discs
            // and the cutaway.
            if (on == _shown) return;
            _shown = on;
            Homes.Show(on);
            Fire.Show(on);
            if (!on) { Homes.ReleaseGrass(stage); Cut.Release(); }
            HomeLook.Active = on;
        }

        /// <summary>
        /// Order matters: the painting ticks before the homes read its hung state, and the cutaway
        /// reads slot bounds after the homes update.
        /// </summary>
        public void Tick(float dt, float t, ValeShared v, ValeStage stage, Camera cam, int focusId, TouchFx fx)
        {
            if (!_shown || v == null || v.Hearth == null) return;
            HomeLook.Active = true; // keep the home look active while this scene ticks
            Paint.Tick(dt, v, Homes, cam);
            // openFrame is true only on the first tick, so that frame bakes every slot.
            Homes.Update(dt, t, v, stage, fx, v.Residents.Count, !_opened);
            _opened = true;
            Cut.Tick(dt, focusId, Homes);
            var wild = stage != null && (stage.WildsShed || stage.Governor != "full");
            Fire.Update(dt, t, v, wild, stage != null ? stage.Nightness : 0f);
        }

        /// <summary>The scene's draw count this frame: the homes pool plus the fire.</summary>
        public int Draws => _shown ? Homes.Draws + Fire.Draws : 0;

        /// <summary>
        /// Grass and cutaway are released before the views are disposed, and HomeLook is unbound
        /// last.
        /// </summary>
        public void Dispose(ValeStage stage)
        {
            Homes.ReleaseGrass(stage);
            Cut.Release();
            Homes.Dispose();
            Paint.Dispose();
            Fire.Dispose();
            HomeLook.Unbind();
        }

        /// <summary>
        /// Without a stage, only the local grass flags are reset.
        /// </summary>
        public void Dispose() => Dispose(null);
    }
}
