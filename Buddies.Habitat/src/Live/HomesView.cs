using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using WildsLook = Buddies.Evolution.View.Live.WildsLook;

namespace Buddies.Habitat.Live
{
    /// <summary>Each home at its own lot slot. One renderer set per slot (lit / glow /
    /// plan); a slot is rebuilt only when its own home changes, so a single change
    /// never rebuilds every lot.</summary>
    public sealed class HomesView : IDisposable
    {
        /// <summary>Lot cap. Slot i is resident i's dwelling and the same lot's memorial.</summary>
        public const int SLOTS = 16;

        /// <summary>Minimum roof height above the lot floor.</summary>
        public const float ROOF_LIFT = 1.6f;

        private const float LAMP_EASE = 1.4f;

        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly Transform _root;
        private readonly Material _mLit;
        private readonly Material _mGlow;
        private readonly Material _mWire;
        private readonly HomeBaker _baker;
        private readonly HomeBaker.Result _res = new HomeBaker.Result();
        private readonly Ent[] _ent = new Ent[SLOTS];
        private readonly Vector4[] _lamps = new Vector4[SLOTS];

        private readonly ValeWorld _W;
        private readonly ValeMath.Terrain _T;
        private PaintingView _paint;

        private bool _shown = true;
        private ValeLook _look;
        private bool _seeOn;
        private int _knobSig = int.MinValue;
        private bool _grassSent;
        private int _wallsStamp = int.MinValue;
        private int _commonsSig = int.MinValue;
        private readonly Vector4[] _discs = new Vector4[20];

        // The hut pile: not a dwelling and not in any lot, so it is one more mesh
        // under one global signature.
        private readonly GameObject _hutG;
        private readonly Mesh _hutMesh;
        private readonly MeshRenderer _hutR;
        private long _hutSig = long.MinValue;

        /// <summary>Height above the floor a den's top is pulled to when no giant hosts it.</summary>
        private const float DEN_TOP = 3.2f;

        public int Rebuilds { get; private set; }
        public float LastBakeMs { get; private set; }

        public int HomesDrawn { get; private set; }

        /// <summary>Total triangles across the built meshes (indices/3).</summary>
        public int TrisMesh { get; private set; }

        /// <summary>Passes through to HomeBaker.DevForms.</summary>
        public static bool DevForms { get => HomeBaker.DevForms; set => HomeBaker.DevForms = value; }

        /// <summary>Enabled home renderers plus the hut pile, one number.</summary>
        public int Draws {
            get {
                int n = 0;
                for (int i = 0; i < SLOTS; i++)
                {
                    Ent e = _ent[i];
                    // Inactive lots are not counted, even if their renderers are enabled.
                    if (e == null || !e.G.activeSelf) continue;
                    if (e.RLit.enabled) n++;
                    if (e.RGlow.enabled) n++;
                    if (e.RWire.enabled) n++;
                }
                return n + (_hutR != null && _hutR.enabled ? 1 : 0);
            }
        }

        public HomesView(Transform parent, KitSet kit, ValeKits kits, KitSet wilds, ValeWorld W, ValeMath.Terrain T)
        {
            _root = new GameObject("vale-homes").transform;
            _root.SetParent(parent, false);
            _W = W; _T = T;

            // Lit home material, additive glow material and the plan wire.
            _mLit = ValeMats.Make("ValeHearthLit", "home-lit", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _mLit.SetVector(ValeIds.Color, Vector4.one);
            _mLit.SetFloat(ValeIds.Rim, 1f);
            _mLit.SetFloat(ValeIds.SeeThrough, 1f);
            _mGlow = ValeMats.Make("ValeHearthGlow", "home-glow", 2713, Buddies.Habitat.Stage.ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mGlow.SetVector(ValeIds.Color, Vector4.one);
            _mGlow.SetFloat(ValeIds.SeeThrough, 1f); _mGlow.SetFloat(ValeIds.Opacity, 0.9f);
            _mWire = HomeLook.WireMat("home-plan", HomeLook.WIRE_COL, 0.3f, _owned);

            _baker = new HomeBaker(kits, wilds);

            _hutG = new GameObject("practice-huts");
            _hutG.transform.SetParent(_root, false);
            _hutMesh = Keep(new Mesh { name = "practice-huts" }); _hutMesh.MarkDynamic();
            _hutR = WildsLook.Renderer(_hutG.transform, "piles", _hutMesh, _mLit);
            _hutR.enabled = false;

            // Unused slots idle at zero.
            for (int i = 0; i < SLOTS; i++) _lamps[i] = Vector4.zero;
        }

        private Mesh Keep(Mesh m) { _owned.Add(m); return m; }

        /// <summary>Routes the painting atlas into the lit material.</summary>
        public void SetPainting(PaintingView p)
        {
            _paint = p;
            if (p != null && p.Atlas != null) _mLit.SetTexture(HomeLook.IdPaint, p.Atlas);
        }

        public void Show(bool on)
        {
            _shown = on;
            for (int i = 0; i < SLOTS; i++)
                if (_ent[i] != null) _ent[i].G.SetActive(on && _ent[i].Primed);
            if (_hutG != null) _hutG.SetActive(on);
        }

        /// <summary>Nearest hit against the primed, visible lot cylinders: model id or -1.</summary>
        public int HitHome(Ray ray, float maxDist)
        {
            int best = -1; float bd = maxDist;
            for (int i = 0; i < SLOTS; i++)
            {
                Ent e = _ent[i];
                // The 1.04 radius pad and the 0.2 drop below the floor make taps near the edge or
                // base still count. The hit must also be nearer than maxDist, which is why bd
                // starts at maxDist.
                if (e != null && e.Primed && e.G.activeSelf
                    && RayCylinder(ray, e.Centre, e.Rw * 1.04f, e.FloorY - 0.2f, e.Top, out float d) && d < bd)
                { bd = d; best = e.Id; }
            }
            return best;
        }

        /// <summary>Ray against a vertical cylinder capped at y0 and y1; nearest positive distance.</summary>
        private static bool RayCylinder(Ray r, Vector3 c, float rad, float y0, float y1, out float dist)
        {
            dist = float.MaxValue;
            bool hit = false;
            Vector2 o = new Vector2(r.origin.x - c.x, r.origin.z - c.z), d = new Vector2(r.direction.x, r.direction.z);
            // This is the quadratic a·t² + b·t + e = 0 for the ray projected onto the xz plane.
            // For example, origin offset (3,0), direction (-1,0) and radius 1 give a=1, b=-6, e=8,
            // so t=2 or t=4. Only roots with the hit height between y0 and y1 count.
            float a = Vector2.Dot(d, d), b = 2f * Vector2.Dot(o, d), e = Vector2.Dot(o, o) - rad * rad;
            // A near-vertical ray has almost no xz motion (a ≈ 0), so the side test is skipped and
            // only the caps can hit.
            if (a > 1e-8f)
            {
                float disc = b * b - 4f * a * e;
                if (disc >= 0f)
                {
                    float s = Mathf.Sqrt(disc);
                    for (int k = 0; k < 2; k++)
                    {
                        float t = (-b + (k == 0 ? -s : s)) / (2f * a);
                        // Hits at or behind the origin are ignored, so a ray starting inside the
                        // cylinder reports only the exit.
                        if (t <= 0f) continue;
                        float py = r.origin.y + r.direction.y * t;
                        if (py < y0 || py > y1) continue;
                        if (t < dist) { dist = t; hit = true; }
                    }
                }
            }
            // Cap test: find where the ray crosses y1 and y0, and accept the crossing if it lands
            // inside the radius. A horizontal ray never crosses a cap plane.
            if (Mathf.Abs(r.direction.y) > 1e-6f)
                for (int k = 0; k < 2; k++)
                {
                    float ph = (k == 0 ? y1 : y0) - r.origin.y;
                    float t = ph / r.direction.y;
                    if (t <= 0f) continue;
                    float hx = r.origin.x + r.direction.x * t - c.x, hz = r.origin.z + r.direction.z * t - c.z;
                    if (hx * hx + hz * hz <= rad * rad && t < dist) { dist = t; hit = true; }
                }
            return hit;
        }

        /// <summary>A primed lot's centre, radius, floor and top as its pieces sit.</summary>
        public bool Place(int id, out Vector3 centre, out float rw, out float floorY, out float top)
        {
            centre = Vector3.zero; rw = 0; floorY = 0; top = 0;
            for (int i = 0; i < SLOTS; i++)
                if (_ent[i] != null && _ent[i].Id == id && _ent[i].Primed)
                { centre = _ent[i].Centre; rw = _ent[i].Rw; floorY = _ent[i].FloorY; top = _ent[i].Top; return true; }
            return false;
        }

        /// <summary>The slot this id sits in (-1 if none).</summary>
        public int SlotOf(int id)
        {
            for (int i = 0; i < SLOTS; i++)
                if (_ent[i] != null && _ent[i].Id == id && _ent[i].Primed) return i;
            return -1;
        }

        /// <summary>A primed slot's bounds, straight off its meshes.</summary>
        public bool BoundsOf(int slot, out Bounds b)
        {
            b = default;
            Ent e = slot >= 0 && slot < SLOTS ? _ent[slot] : null;
            if (e == null || !e.Primed) return false;
            b = e.Box; return true;
        }

        /// <summary>Growth stage of a slot (-1 unbuilt).</summary>
        public int StageOf(int slot)
        {
            Ent e = slot >= 0 && slot < SLOTS ? _ent[slot] : null;
            return e == null ? -1 : e.Stage;
        }

        public void Update(float dt, float t, ValeShared v, ValeStage stage, TouchFx fx, int residents, bool openFrame)
        {
            if (!_shown || v == null || v.Hearth == null) { HomesDrawn = 0; return; }
            FollowLook(stage, residents);

            // A knob change clears every stamp, which is what triggers the rebuild.
            // Rebuilds are budgeted to one per frame, all slots on the opening frame.
            int knobs = KnobSig();
            // Every stamp is reset to int.MinValue, so no home stamp can match. Each primed slot
            // then rebakes under the normal one-per-frame budget.
            if (knobs != _knobSig)
            {
                _knobSig = knobs;
                for (int i = 0; i < SLOTS; i++) if (_ent[i] != null) _ent[i].Stamp = int.MinValue;
            }

            // Only the first SLOTS homes get a lot; a home count above 16 leaves the rest undrawn.
            // The budget caps rebakes at one per frame, or SLOTS on the opening frame, so a burst
            // of changes spreads over later frames instead of stalling one.
            int n = Mathf.Min(SLOTS, Hearth.HomeCount(v)), built = 0;
            int budget = openFrame ? SLOTS : 1, drawn = 0, trisN = 0;
            DwellingView hm = default;
            for (int s = 0; s < n; s++)
            {
                if (!Hearth.HomeAt(v, s, out hm)) continue;
                Ent e = _ent[s] ?? (_ent[s] = NewEnt(s));
                int bl = hm.Memorial ? Hearth.MemorialBlossoms(v, s) : 0;
                bool hung = _paint != null && _paint.Hung(s);
                // The hung painting is part of the rebuild key too.
                if ((!e.Primed || hm.Stamp != e.Stamp || hm.Id != e.Id || bl != e.Blossoms || hung != e.Hung) && built < budget)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    // A different id means another resident took the slot, so its old mask and
                    // stage say nothing about the new home. Passing a null fx suppresses the
                    // sparkles and pulses that would otherwise fire on the diff.
                    bool reroof = !e.Primed || hm.Id != e.Id;   // a new home in the slot gets no celebration
                    Bake(e, hm, v, bl, hung, reroof ? null : fx);
                    LastBakeMs = (float)sw.Elapsed.TotalMilliseconds;
                    Rebuilds++; built++;
                }
                if (e.Primed)
                {
                    // A primed slot hidden by the trim loop below is reactivated here when the
                    // home count grows again.
                    if (_shown && !e.G.activeSelf) e.G.SetActive(true);
                    drawn++; trisN += e.Tris;

                    // Each lot's lamp eases toward lit; memorials never count as lit.
                    float target = hm.Lit && !hm.Memorial ? 1f : 0f;
                    // At LAMP_EASE 1.4 a lamp takes 1.4 seconds to go from 0 to fully lit.
                    e.Lamp = Mathf.MoveTowards(e.Lamp, target, dt / LAMP_EASE);
                    _lamps[s] = new Vector4(e.LampPos.x, e.LampPos.y, e.LampPos.z, e.Lamp);
                }
            }
            for (int s = n; s < SLOTS; s++)
            {
                // Slots past the home count are hidden and their lamps zeroed, but the Ent and its
                // meshes are kept for reuse.
                if (_ent[s] != null && _ent[s].G.activeSelf) _ent[s].G.SetActive(false);
                _lamps[s] = Vector4.zero;
            }
            HomesDrawn = drawn;
            TrisMesh = trisN;

            // Globals are set every frame: the lamp array, and glow / shed / night.
            Shader.SetGlobalVectorArray(HomeLook.IdE, _lamps);
            bool shed = stage != null && (stage.WildsShed || stage.Governor != "full");
            Shader.SetGlobalVector(HomeLook.IdK, new Vector4(HomeLook.KGlow, shed ? 1f : 0f,
                stage != null ? stage.Nightness : 0f, 0f));
            // The wire pulse goes onto the shared material once.
            HomeLook.SetPulse(_mWire, HomeLook.HoloPulse);
            _mWire.SetFloat(ValeIds.Opacity, 0.3f * HomeLook.KWire);

            Huts(v);
            Grass(v, stage);
        }

        /// <summary>Signature of the look knobs that change a dwelling's geometry.</summary>
        private int KnobSig()
        {
            // The four flags fill bits 0 to 3, and multiplying by the prime 1000003 keeps them
            // apart from the other terms. KNeat is rounded to hundredths, so 0.504 and 0.496 both
            // give 50 and do not trigger a rebuild. The result can collide or overflow; a
            // collision only means a rebuild is skipped.
            return ((HomeLook.KDecor ? 1 : 0) | (HomeLook.KPainting ? 2 : 0) | (DevForms ? 4 : 0)
                    | (HomeLook.KWire > 0.001f ? 8 : 0)) * 1000003
                   + Mathf.RoundToInt(HomeLook.KNeat * 100f) * 101
                   + HomeLook.PaintHang;
        }

        private void FollowLook(ValeStage stage, int residents)
        {
            if (stage == null) return;
            ValeLook look = stage.Look;
            // The look is compared by reference, so an edited look that is the same object is not
            // picked up here.
            if (look != null && (object)look != _look)
            {
                _look = look;
                _mLit.SetVector(ValeIds.Color, ThreeCol.Int(look.Flora));
                _mGlow.SetFloat(ValeIds.Opacity, 0.55f + (float)look.Glow * 0.45f);
            }
            // See-through only outside parity mode, with the look's flag on and residents present.
            bool want = !stage.Fx.parity && stage.Fx.seeThrough && residents > 0;
            if (want != _seeOn)
            {
                _seeOn = want;
                if (want) _mLit.EnableKeyword("_VALE_SEE"); else _mLit.DisableKeyword("_VALE_SEE");
            }
        }

        private Ent NewEnt(int slot)
        {
            var e = new Ent { Slot = slot };
            e.G = new GameObject("home" + slot);
            e.G.transform.SetParent(_root, false);
            e.MLit = Keep(new Mesh { name = "home-lit" });
            e.MGlow = Keep(new Mesh { name = "home-glow" });
            e.MWire = Keep(new Mesh { name = "home-plan" });
            e.MLit.MarkDynamic(); e.MGlow.MarkDynamic(); e.MWire.MarkDynamic();
            e.RLit = WildsLook.Renderer(e.G.transform, "solid", e.MLit, _mLit);
            e.RGlow = WildsLook.Renderer(e.G.transform, "lights", e.MGlow, _mGlow);
            e.RWire = WildsLook.Renderer(e.G.transform, "plan", e.MWire, _mWire);
            e.G.SetActive(false);
            return e;
        }

        private void Bake(Ent e, DwellingView d, ValeShared v, int blossoms, bool hung, TouchFx fx)
        {
            HomeBaker.Result r = _res;
            BakeCtx ctx = _baker.X;
            // The painting is this lot's slice of the shared atlas.
            _baker.Build(v, d, _W, _T, e.Slot, blossoms, hung, _paint != null ? _paint.Uv(e.Slot) : new Rect(0, 0, 1, 1), e.Probe, r);
            KitBake.Into(e.MLit, ctx.Lit);
            KitBake.Into(e.MGlow, ctx.Glow);
            KitBake.Into(e.MWire, ctx.Wire, MeshTopology.Lines);
            e.MLit.bounds = r.Box; e.MGlow.bounds = r.Box; e.MWire.bounds = r.Box;
            e.RLit.enabled = !ctx.Lit.Empty; e.RGlow.enabled = !ctx.Glow.Empty; e.RWire.enabled = !ctx.Wire.Empty;
            e.Tris = ctx.Lit.IndexCount / 3 + ctx.Glow.IndexCount / 3;

            // Celebrate only a real rebake of the same home.
            if (fx != null && e.Primed && e.Id == d.Id) Celebrate(e, r.Mask, r.Stage, r, fx);
            e.Id = d.Id; e.Stamp = d.Stamp; e.Blossoms = blossoms; e.Hung = hung;
            e.Memorial = d.Memorial;
            e.Stage = r.Stage;
            e.Form = r.Form; e.Mask = r.Mask;
            // PartC is a fixed 48-entry buffer reused for the slot's lifetime. This copies exactly
            // 48 entries from the baker result.
            System.Array.Copy(r.PartC, e.PartC, e.PartC.Length);
            e.Rw = r.Rw; e.Centre = r.Centre; e.FloorY = r.FloorY; e.Top = r.Top;
            e.LampPos = r.LampPos; e.Box = r.Box; e.Primed = true;
            e.Den = d.Den;

            // A den's top and radius follow the giant that hosts it.
            if (d.Den != 0) DenPlace(e, d, v);
            e.G.SetActive(_shown);
        }

        /// <summary>Sparkles on up to two newly built parts, a pulse on a stage rise below 3,
        /// and a larger reveal when the lot reaches stage 3.</summary>
        private void Celebrate(Ent e, ulong mask, int stage, HomeBaker.Result r, TouchFx fx)
        {
            // Only bits that are newly set count; parts that vanished fire nothing. At most two
            // sparkles fire, taken from the lowest bit indices upward.
            ulong grew = mask & ~e.Mask;
            for (int left = 0, i = 0; i < 64 && grew != 0 && left < 2; i++)
                if ((grew & (1UL << i)) != 0) { grew &= ~(1UL << i);
                    // Bits at index 48 or above have no part centre in PartC, so they are consumed
                    // without a sparkle.
                    if (i < r.PartC.Length) { fx.Sparkles(r.PartC[i] + Vector3.up * 0.2f, HoloKit.SPARK, 7, 1.5f); left++; } }
            // e.Stage >= 0 keeps the first bake of a lot, whose stage is still -1, from pulsing.
            if (stage > e.Stage && stage < 3 && e.Stage >= 0) fx.Pulse(r.Centre, TouchFx.GOLD, 0.8f, r.Rw + 2.4f, 1.1f, 0.8f);
            if (stage >= 3 && e.Stage >= 0 && e.Stage < 3)
            {
                fx.Pulse(r.Centre, TouchFx.GOLD, 1f, r.Rw + 5f, ROOF_LIFT, 0.9f);
                fx.Pulse(r.Centre, TouchFx.MINT, 0.6f, r.Rw + 3f, 1.1f, 0.7f);
                fx.Sparkles(r.Centre + Vector3.up * (r.Top - r.FloorY + 0.4f), TouchFx.GOLD, 16, 2.6f);
            }
        }

        /// <summary>The hut piles: up to six pile pieces per hut, rebuilt only when the
        /// huts' signature changes.</summary>
        private void Huts(ValeShared v)
        {
            int n = Hearth.HutCount(v);
            long sig = n;
            for (int i = 0; i < n; i++)
                if (Hearth.HutAt(v, i, out double hx, out double hy, out int hl))
                    sig = sig * 1000003 + hl * 7919 + (long)(hx * 4096) * 31 + (long)(hy * 4096);
            if (sig == _hutSig) return;
            _hutSig = sig;
            BakeCtx ctx = _baker.X;
            // The shared baker context is reset, so the hut pass must not run between a slot's
            // Build and its KitBake.Into.
            HomeLook.Reset(ctx.Lit); ctx.Boxed = false;
            for (int i = 0; i < n; i++)
                if (Hearth.HutAt(v, i, out double hx, out double hy, out int hl) && hl > 0)
                {
                    // The variant is a position hash mod 16, so the same hut keeps the same look
                    // across rebuilds.
                    ctx.F = HomeFrame.Of(_W, _T, hx, hy, 1.0, (int)((uint)(hx * 9973 + hy * 7919) % 16u)); ctx.T = _T; ctx.GroundSet = false;
                    int pieces = Mathf.Min(6, hl);
                    for (int j = 0; j < pieces; j++)
                        HomeBake.Lit(ctx, HomeLook.Piece("hut_pile_" + (char)('a' + j)), M34.Identity(), false,
                            HomeLook.Code(0, 0, 0), 0f, 0, Color.white, 0f, 0, 1, null);
                }
            KitBake.Into(_hutMesh, ctx.Lit);
            // Bounds are set only when some piece was boxed. The 0.5 pad keeps the pile from being
            // culled too tightly.
            if (ctx.Boxed) { Bounds b = ctx.Box; b.Expand(0.5f); _hutMesh.bounds = b; }
            _hutR.enabled = !ctx.Lit.Empty;
        }

        /// <summary>A den's top and radius from the nearest giant of kind 15, 16 or 17
        /// within its reach; without one, a fixed lift above the floor.</summary>
        private void DenPlace(Ent e, DwellingView d, ValeShared v)
        {
            double span = _W.Span;
            double best = double.MaxValue;
            GiantRead g = default;
            bool any = false;
            for (int i = 0, n = Ground.GiantCount(v); i < n; i++)
                if (Ground.GiantAt(v, i, out var gg))
                {
                    if (gg.Kind != 15 && gg.Kind != 16 && gg.Kind != 17) continue;
                    // Giant and dwelling positions are in unit space. Scaling by span turns the
                    // offset into world units, which are compared against reach.
                    double ddx = (gg.X - d.X) * span, ddy = (gg.Y - d.Y) * span;
                    double q = ddx * ddx + ddy * ddy;
                    // Reach is the canopy plus the radius plus a 4 unit margin. Squared distances
                    // are compared, so no square root is taken.
                    double reach = gg.Canopy + gg.R + 4.0;
                    if (q < reach * reach && q < best) { best = q; g = gg; any = true; }
                }
            FrontierGiant fg = any ? FrontierFrames.Giant(g.Kind, GroundGiant.Shape(g.Var)) : null;
            if (fg != null)
            {
                double gx = (g.X - 0.5) * span, gz = _W.Cz + (g.Y - 0.5) * span;
                float gy = _T == null ? e.FloorY : (float)_T.Y(gx, gz);
                // The top is at least ROOF_LIFT above the floor, and is raised to the giant's roof
                // height scaled by its height H.
                e.Top = Mathf.Max(e.Top, Mathf.Max(e.FloorY + ROOF_LIFT, gy + fg.RoofY * (float)g.H));
                e.Rw = Mathf.Max(e.Rw, fg.DenR * (float)g.H);
                return;
            }
            // With no host giant, DEN_TOP (3.2) above the floor is the minimum top.
            e.Top = Mathf.Max(e.Top, e.FloorY + DEN_TOP);
        }

        /// <summary>The den value of a primed lot (0 if none).</summary>
        public int DenOf(int id)
        {
            for (int i = 0; i < SLOTS; i++)
                if (_ent[i] != null && _ent[i].Id == id && _ent[i].Primed) return _ent[i].Den;
            return 0;
        }

        /// <summary>The meadow yields to stage >= 1 dwellings and to the commons site;
        /// the discs are sent to the stage only when something changed.</summary>
        private void Grass(ValeShared v, ValeStage stage)
        {
            if (stage == null) return;
            bool on = HomeLook.KGrass;
            int ws = Hearth.WallsStamp(v);
            int site = Hearth.CommonsSite(v);
            // The commons key packs Id*4 + Stage, which stays distinct only while the stage is
            // below 4. It is -1 when there is no site.
            int cs = site >= 0 ? v.Structures[site].Id * 4 + v.Structures[site].Stage : -1;
            // The walls stamp stands in for dwelling changes. A home change that leaves the walls
            // stamp alone does not resend the discs.
            if (on == _grassSent && ws == _wallsStamp && cs == _commonsSig) return;   // unchanged
            _wallsStamp = ws; _commonsSig = cs; _grassSent = on;
            int n = 0;
            if (on)
            {
                // The discs are capped at _discs.Length (20). Homes past that, and the commons
                // site, are dropped once the array is full.
                for (int s = 0; s < Hearth.HomeCount(v) && n < _discs.Length; s++)
                    if (Hearth.HomeAt(v, s, out var d) && d.Stage >= 1)
                    {
                        Vector3 cp = ResidentView.UnitToUnity(_W, _T, d.X, d.Y);
                        _discs[n++] = new Vector4(cp.x, cp.y, cp.z, (float)(d.Rw + 0.3));
                    }
                if (site >= 0 && n < _discs.Length && v.Structures[site].Stage >= 1)
                {
                    Structure s = v.Structures[site];
                    BlueprintSpec b = World2DBuild.Of(s.Bp);
                    Vector3 cp = ResidentView.UnitToUnity(_W, _T, s.X, s.Y);
                    // If the blueprint is null, a 1.6 radius is used. The +0.2 pad is smaller than
                    // the 0.3 used for homes.
                    _discs[n++] = new Vector4(cp.x, cp.y, cp.z, (float)(b?.R ?? 1.6) + 0.2f);
                }
            }
            // Tail entries are zeroed so a shorter list does not leave old discs in the array.
            for (int i = n; i < _discs.Length; i++) _discs[i] = Vector4.zero;
            stage.SetHomeDiscs(n > 0 ? _discs : null, n);
        }

        /// <summary>Clears the home discs from the stage, which can outlive this view.</summary>
        public void ReleaseGrass(ValeStage stage)
        {
            if (stage != null) stage.SetHomeDiscs(null, 0);
            // Resetting the cached walls stamp guarantees the next Grass call resends, even when
            // nothing else changed.
            _grassSent = false;
            _wallsStamp = int.MinValue;
        }

        public void Dispose()
        {
            // Meshes and materials are destroyed before the root. Slots are cleared so nothing
            // reads freed meshes after disposal.
            foreach (var o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            for (int i = 0; i < SLOTS; i++) _ent[i] = null;
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }

        // One lot's three meshes.
        private sealed class Ent
        {
            /// <summary>
            /// Id -1 and Stamp int.MinValue make a fresh slot differ from any real home, and Stage
            /// -1 marks it unbuilt.
            /// </summary>
            public int Slot, Id = -1, Stamp = int.MinValue, Blossoms = -1, Stage = -1, Form = -1;
            public bool Primed, Hung, Memorial;
            public readonly Vector3[] PartC = new Vector3[48];
            public readonly HomeBaker.Probe Probe = new HomeBaker.Probe();
            public ulong Mask;
            public GameObject G;
            public Mesh MLit, MGlow, MWire;
            public MeshRenderer RLit, RGlow, RWire;
            public Bounds Box;
            public Vector3 Centre;
            public float Rw, Top, FloorY, Lamp;
            public Vector3 LampPos;
            public int Tris;
            public int Den;
        }
    }

    /// <summary>The homes view with its painting, cutaway, fire and camp effects,
    /// shown, ticked and disposed together.</summary>
    public sealed class HomesScene : IDisposable
    {
        public readonly HomesView Homes;
        public readonly PaintingView Paint;
        public readonly CutawayFx Cut;
        public readonly FireFx Fire;
        public readonly CampsView Camps;
        private bool _opened;

        public bool Shown { get { return _shown; } }
        private bool _shown = true;

        public HomesScene(Transform world, KitSet kit, ValeKits kits, KitSet wilds,
            ValeShared v, ValeWorld W, ValeMath.Terrain T)
        {
            HomeLook.Bind(v, kit);
            Homes = new HomesView(world, kit, kits, wilds, W, T);
            Paint = new PaintingView();
            Homes.SetPainting(Paint);
            Cut = new CutawayFx();
            Fire = new FireFx(world, W, T);
            Camps = new CampsView(world, W, T);
            HomeLook.Active = HomeLook.KnobOn;
        }

        public void Show(bool on, ValeStage stage)
        {
            if (on == _shown) return;
            _shown = on;
            Homes.Show(on);
            Fire.Show(on);
            Camps.Show(on);
            // When hidden, the grass discs and cutaway are released, so the meadow does not keep
            // clearings for invisible homes.
            if (!on) { Homes.ReleaseGrass(stage); Cut.Release(); }
            HomeLook.Active = on;
        }

        public void Tick(float dt, float t, ValeShared v, ValeStage stage, Camera cam, int focusId, TouchFx fx)
        {
            if (!_shown || v == null || v.Hearth == null) return;
            HomeLook.Active = true;
            // The painting ticks first so the Hung and Uv values read in Homes.Update are current
            // for this frame.
            Paint.Tick(dt, v, Homes, cam);                  // painting first, then the homes read it
            // The first tick is the opening frame, which lifts the rebuild budget to every slot.
            Homes.Update(dt, t, v, stage, fx, v.Residents.Count, !_opened);
            _opened = true;
            Cut.Tick(dt, focusId, Homes);
            bool shed = stage != null && (stage.WildsShed || stage.Governor != "full");
            Fire.Update(dt, t, v, shed, stage != null ? stage.Nightness : 0f);
            Camps.Update(t, v);
        }

        /// <summary>Draws this frame: homes, fire and camps; 0 when hidden.</summary>
        public int Draws { get { return _shown ? Homes.Draws + Fire.Draws + Camps.Draws : 0; } }

        /// <summary>Releases the grass discs on the stage, then disposes every part.</summary>
        public void Dispose(ValeStage stage)
        {
            // The discs are released first because the stage can outlive this scene. A null stage
            // skips that step but still resets the cached state.
            Homes.ReleaseGrass(stage);
            Cut.Release(); Homes.Dispose(); Paint.Dispose(); Fire.Dispose(); Camps.Dispose();
            HomeLook.Unbind();
        }

        public void Dispose() { Dispose(null); }
    }
}
