/*
 * Draws every flora entry, plus the pond pads, larder mounds and seed cages, into two combined
 * meshes. Solid pieces go into one mesh, and glow and wire pieces go into the other. Each plant
 * takes one of 63 slots, and slot 63 holds the static pieces. The slot number is baked into every
 * vertex through WildsLook.Code. Per-frame growth, cut, glow, wire and reaction values are
 * uploaded each frame as two 64-entry global vector arrays indexed by slot, so fades cost no
 * rebuild. Update first follows the stage's look, then syncs slots with the vale's flora list,
 * then detects static changes. It runs Life and culling for each slot, rebuilds the meshes when
 * they are marked dirty, and finally uploads the arrays. A freed slot can be reopened only after a
 * rebuild removes its old vertices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using static Buddies.Habitat.Kit.ValeMath;
using Buddies.Habitat.Stage;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using WildsBuf = Buddies.Evolution.View.Live.WildsBuf;
using WildsLook = Buddies.Evolution.View.Live.WildsLook;
using WildsReact = Buddies.Evolution.View.Live.WildsReact;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The flora field: every growth in the simulation, in the same two draw
    /// calls whether there are twelve saplings or six hundred.
    ///
    /// CONTRACT
    ///  - Residents are read from <see cref="ValeShared.Wilds"/>; the renderer
    ///    never writes the shared root.
    ///  - Positions sit on the shared terrain at the record's x/y.
    ///  - One static cabinet for pads, larder mounds and seed cages; the kind
    ///    lives in the baked code, not in another mesh.
    ///  - New plants fade in (FADE_IN 1.6 s); removals fade out (FADE_OUT 1.2 s).
    ///  - Only the settled structure is baked; per-instance fades, cut and
    ///    reaction are uploaded as vector arrays, so they cost no rebuild.
    /// </summary>
    public sealed class WildsView : IDisposable
    {
        /// <summary>
        /// The per-slot arrays, the entry table and the reaction state are all sized by this value.
        /// </summary>
        public const int SLOTS = 64;       // the fixed per-instance vector size
        public const int STATIC = SLOTS - 1; // dynamic slots are 0..62; 63 is the static cabinet

        private const float FADE_IN = 1.6f;
        private const float FADE_OUT = 1.2f;
        /// <summary>
        /// Withering fades the solid over 1.4 s, then the wire over a further 1.2 s, so the entry
        /// is freed 2.6 s after withering starts.
        /// </summary>
        private const float WITHER_SOLID = 1.4f;
        private const float WITHER_WIRE = 1.2f;
        /// <summary>
        /// Ordinary frees rebuild at most once per 0.8 s, while opens and static changes set
        /// _dirtyNow and rebuild on the same frame.
        /// </summary>
        private const float REBUILD_GAP = 0.8f;
        /// <summary>
        /// FAR_U is scaled by KFlora in Update, and CULL_U is used as is.
        /// </summary>
        public const float FAR_U = 55f;       // beyond: no glow or wire
        public const float CULL_U = 170f;     // beyond: not drawn at all

        private readonly Transform _root;
        private readonly Material _matSolid, _matGlow;
        private readonly Mesh _meshSolid, _meshGlow;
        private readonly MeshRenderer _rSolid, _rGlow;
        private readonly WildsBuf _bSolid, _bGlow;
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly Bounds _bounds;
        private readonly ValeWorld _W;
        private readonly Terrain _T;

        // Per-instance vector arrays the flora shader reads (set as Vectors).
        // e0 = (growK, cutY, glowK, wireK); e1 = (react x,y,z, amp).
        private readonly Vector4[] _e0 = new Vector4[SLOTS];
        private readonly Vector4[] _e1 = new Vector4[SLOTS];
        // Piece lookup: [fam, stage, {solid, glow, wire}]. From the bound kit.
        private readonly WildsPiece[,,] _pc = new WildsPiece[4, 6, 3];
        // The static cabinet's pieces.
        private readonly WildsPiece _pad, _padGlow, _larder, _larderGlow, _cage, _cageGlow;
        /// <summary>
        /// Keeps per-slot reaction state; Open resets a slot's state when the slot is reused.
        /// </summary>
        private readonly WildsReact _react = new WildsReact(SLOTS);
        private readonly Entry[] _ent = new Entry[SLOTS];
        /// <summary>
        /// True while a slot's geometry is in the current meshes. Open refuses such a slot even
        /// when it is unused, so stale vertices are never driven by a new plant's values.
        /// </summary>
        private readonly bool[] _inMesh = new bool[SLOTS];
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Scratch list of the cache positions already placed during one BakeStatics, used to skip
        /// duplicates. Its length also limits how many caches are considered.
        /// </summary>
        private readonly double[] _cx = new double[40], _cy = new double[40];
        private readonly bool[] _cLarder = new bool[40];

        /// <summary>
        /// _rescan is set when Open found no free slot, and it forces another Sync after the next
        /// rebuild. _seeOn tracks whether the _VALE_SEE keyword is currently enabled.
        /// </summary>
        private bool _dirty, _dirtyNow, _rescan, _seeOn;
        /// <summary>
        /// Stays true until the first Sync finishes, so plants opened in that pass are treated as
        /// already grown and skip the fade-in.
        /// </summary>
        private bool _first = true;
        private float _t;
        /// <summary>
        /// Starting at -99 lets the first Update sync at once and lets a rebuild run without
        /// waiting for the gap.
        /// </summary>
        private float _lastBuild = -99f, _scanT = -99f;
        private bool _shown = true;
        /// <summary>
        /// Starting at -1 guarantees that the first Update runs Sync.
        /// </summary>
        private long _eco = -1;
        private int _floraN = -1;
        /// <summary>
        /// A starting value the first computed signature will normally differ from, so the statics
        /// are baked on the first update.
        /// </summary>
        private int _statSig = int.MinValue;
        private ValeLook _look;
        private int _statTris;

        /// <summary>
        /// Sway amount per family 0 to 3, written into every baked vertex.
        /// </summary>
        private static readonly float[] SWAY = { 0.02f, 0.05f, 0.035f, 0.11f };
        /// <summary>
        /// Maps families 0 to 3 to kind codes 0 to 3. Statics use kind 4 for pads, 5 for larders
        /// and 6 for cages.
        /// </summary>
        private static readonly int[] KIND_OF = { 0, 1, 2, 3 };

        // ---------- counts ----------

        public int Draws => (_shown && _rSolid.enabled ? 1 : 0) + (_shown && _rGlow.enabled ? 1 : 0);
        public int TrisMesh { get; private set; }
        public int TrisOnScreen { get; private set; }
        public int Entries { get; private set; }
        public int Rebuilds { get; private set; }
        public float LastBuildMs { get; private set; }
        public bool KitComplete { get; private set; }
        public string Missing { get; private set; }

        public WildsView(Transform parent, KitSet kit, ValeShared v, ValeWorld W, Terrain T)
        {
            _root = new GameObject("vale-wilds-flora").transform;
            _root.SetParent(parent, false);
            _W = W; _T = T;
            _bounds = WildsLook.ValeBounds(W, T);

            // Only missing solid pieces mark the kit incomplete; glow and wire pieces are
            // optional. Missing becomes a space-separated list of the absent names.
            KitComplete = true; Missing = "";
            for (int f = 0; f < 4; f++)
                for (int s = 0; s < 6; s++)
                {
                    string nm = WildsLook.FloraName(f, s);
                    _pc[f, s, 0] = WildsPiece.Of(kit != null ? kit.Get(nm) : null);
                    _pc[f, s, 1] = WildsPiece.Of(kit != null ? kit.Get(nm + "_glow") : null);
                    _pc[f, s, 2] = WildsPiece.Of(kit != null ? kit.Get(nm + "_wire") : null);
                    if (_pc[f, s, 0] == null) { KitComplete = false; Missing += (Missing.Length > 0 ? " " : "") + nm; }
                }
            _pad = WildsPiece.Of(kit != null ? kit.Get("pond_pad") : null);
            _padGlow = WildsPiece.Of(kit != null ? kit.Get("pond_pad_glow") : null);
            _larder = WildsPiece.Of(kit != null ? kit.Get("larder_mound") : null);
            _larderGlow = WildsPiece.Of(kit != null ? kit.Get("larder_mound_glow") : null);
            _cage = WildsPiece.Of(kit != null ? kit.Get("seed_cage") : null);
            _cageGlow = WildsPiece.Of(kit != null ? kit.Get("seed_cage_glow") : null);

            // Buffer capacity scales with the flora count at construction and is fixed afterwards.
            // For example, 10 plants give (10 + 4) × 1100 = 15400 for the solid buffer, and small
            // counts are floored at 6000.
            int cap = Math.Max(6000, (Wilds.FloraCount(v) + 4) * 1100);
            int capG = Math.Max(6000, (Wilds.FloraCount(v) + 4) * 800);
            _bSolid = new WildsBuf(cap, cap, true, 2);
            _bGlow = new WildsBuf(capG, capG, true, 2);

            for (int i = 0; i < SLOTS; i++) _ent[i] = new Entry { Slot = i };

            _matSolid = ValeMats.Make("ValeWildsLit", "wilds-solid", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _matSolid.SetVector(ValeIds.Color, Vector4.one);       // multiplies VERTEX colour, tints nothing
            _matSolid.SetFloat(ValeIds.Rim, 1f);
            _matSolid.SetFloat(ValeIds.SeeThrough, 1f);
            _matGlow = ValeMats.Make("ValeWildsGlow", "wilds-glow", 2711, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _matGlow.SetVector(ValeIds.Color, Vector4.one);
            _matGlow.SetFloat(ValeIds.SeeThrough, 1f);
            _matGlow.SetFloat(ValeIds.Opacity, 0.64f);

            _meshSolid = Keep(new Mesh { name = "wilds-solid" });
            _meshGlow = Keep(new Mesh { name = "wilds-glow" });
            _meshSolid.MarkDynamic(); _meshGlow.MarkDynamic();
            _rSolid = WildsLook.Renderer(_root, "wilds-solid", _meshSolid, _matSolid);
            _rGlow = WildsLook.Renderer(_root, "wilds-glow", _meshGlow, _matGlow);
            // The renderers stay off until a rebuild puts geometry in their buffers.
            _rSolid.enabled = _rGlow.enabled = false;
        }

        private Mesh Keep(Mesh m) { _owned.Add(m); return m; }

        public void Show(bool on)
        {
            if (on == _shown) return;
            _shown = on;
            _root.gameObject.SetActive(on);
        }

        public void Update(float dt, float t, ValeShared v, ValeStage stage, Camera cam, Vector4[] buddies, int nb, PondScene pond, bool shed)
        {
            _t = t;
            var w = v != null ? v.Wilds : null;
            if (w == null) return;
            FollowLook(stage, v);

            // Follow the resident set.
            int flora = Wilds.FloraCount(v);
            // Sync runs when the eco stamp or the flora count changes, when a rescan is pending,
            // or at least every 2 s.
            if (w.Eco != _eco || flora != _floraN || _rescan || t - _scanT > 2f)
            {
                Sync(v, t);
                _eco = w.Eco; _floraN = flora; _scanT = t;
            }
            int sig = StaticSig(v, pond);
            // A change in the pads, the pond or the cache positions forces an immediate rebuild.
            if (sig != _statSig) { _statSig = sig; _dirtyNow = true; }

            // Without a camera the frustum planes are not refreshed, but SphereIn is skipped and
            // every entry counts as inside at distance 0.
            if (cam != null) GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;

            // The far distance is scaled by KFlora, floored at 0.05. For example, KFlora 0.5 gives
            // 27.5 units.
            float fFarU = FAR_U * Mathf.Max(0.05f, WildsLook.KFlora);
            bool looking = !shed && WildsLook.KGlow > 0.001f;

            int trisDraw = 0, ents = 0;
            for (int i = 0; i < STATIC; i++)
            {
                var e = _ent[i];
                // Unused or just-freed slots get zero vectors, so any of their geometry still in
                // the meshes shows nothing.
                if (!e.Used) { _e0[i] = _e1[i] = Vector4.zero; continue; }
                if (!Life(e, t, dt, out var f)) { _e0[i] = _e1[i] = Vector4.zero; continue; }
                ents++;
                // The cull sphere is centred at half the plant's height, with Reach as its radius.
                var top = e.Base + Vector3.up * (e.TopU * 0.5f);
                float d = cam != null ? Vector3.Distance(camPos, top) : 0f;
                bool inside = cam == null || SphereIn(top, e.Reach);
                if (!inside || d > CULL_U) { f = Vector4.zero; }
                else if (d > fFarU)
                {
                    f.z = f.w = 0f;                          // glow and wire only up close
                    // Beyond the far distance, a settled stage-2 plant (not fading out or
                    // withering) takes the 99 no-cut value instead of its eased cut.
                    if (e.Stage == 2 && e.OutAt < 0f && e.WitherAt < 0f) f.y = 99f;
                }
                if (!looking) { f.z = f.w = 0f; }            // no glow or wire while the glow is off
                _e0[i] = f;
                // Reaction runs only for visible plants within 45 units; all others have their
                // reaction zeroed. Step takes the vector by ref, so it is copied out and written
                // back.
                if (f.x > 0f && inside && d < 45f)
                {
                    var rp = _e1[i]; _react.Step(i, e.Fam, e.Base, dt, buddies, nb, ref rp); _e1[i] = rp;
                }
                else _e1[i] = Vector4.zero;
                // A piece's triangles count only when its factor clears a small threshold, so
                // faded-out layers add nothing to the on-screen total.
                if (f.x > 0.002f) trisDraw += e.TrisSolid;
                if (f.z > 0.004f) trisDraw += e.TrisGlow;
                if (f.w > 0.004f) trisDraw += e.TrisWire;
            }
            // The static cabinet: full opacity, glow only while looking.
            _e0[STATIC] = new Vector4(1f, 99f, looking ? 1f : 0f, 0f);
            _e1[STATIC] = Vector4.zero;
            trisDraw += _statTris;

            // The gap throttles only _dirty; _dirtyNow rebuilds on this frame.
            if (_dirtyNow || (_dirty && t - _lastBuild >= REBUILD_GAP)) Rebuild(v, pond, t);

            Entries = ents;
            TrisOnScreen = _shown ? trisDraw : 0;
            // The arrays are uploaded every frame whether or not a rebuild happened.
            Shader.SetGlobalVectorArray(WildsLook.IdE0, _e0);
            Shader.SetGlobalVectorArray(WildsLook.IdE1, _e1);
            Shader.SetGlobalVector(WildsLook.IdGlowK, new Vector4(WildsLook.KGlow, 0.9f, 0.18f, 0f));
        }

        private bool SphereIn(Vector3 c, float r)
        {
            for (int i = 0; i < 6; i++)
                if (_planes[i].GetDistanceToPoint(c) < -r) return false;
            return true;
        }

        private void FollowLook(ValeStage stage, ValeShared v)
        {
            if (stage == null) return;
            var look = stage.Look;
            // Compared by reference, so the materials update when a new look object arrives, not
            // when an existing one's fields change. Opacity runs from 0.45 at Glow 0 to 1.0 at
            // Glow 1.
            if (look != null && !ReferenceEquals(look, _look))
            {
                _look = look;
                _matSolid.SetVector(ValeIds.Color, ThreeCol.Int(look.Flora));
                _matGlow.SetFloat(ValeIds.Opacity, 0.45f + (float)look.Glow * 0.55f);
            }
            // See-through needs parity off, seeThrough on and at least one resident. The keyword
            // is toggled only on a change.
            bool see = !stage.Fx.parity && stage.Fx.seeThrough && v.Residents.Count > 0;
            if (see != _seeOn)
            {
                _seeOn = see;
                if (see) _matSolid.EnableKeyword("_VALE_SEE");
                else _matSolid.DisableKeyword("_VALE_SEE");
            }
        }

        // ---------- resident set sync ----------

        /// <summary>Project the host's flora views: new plants open, stage
        /// changes fade the old piece out and open the new one, and plants no
        /// longer present wither.</summary>
        private void Sync(ValeShared v, float t)
        {
            // Cleared here and set again by Open if the slots are still full.
            _rescan = false;
            for (int i = 0; i < STATIC; i++) _ent[i].Seen = false;

            int flora = Wilds.FloraCount(v);
            var fv = new FloraView();
            for (int i = 0; i < flora; i++)
            {
                if (!Wilds.FloraAt(v, i, out fv)) continue;
                var e = LiveOf(fv.Id);
                // On a stage change the old entry fades out but stays Seen, so it does not also
                // wither, and a fresh entry for the same id opens in another slot. LiveOf ignores
                // the fading one from then on.
                if (e != null && e.Stage != fv.Stage)
                {
                    e.OutAt = t; e.Seen = true; e = null; // the new stage opens below
                }
                if (e == null)
                {
                    e = Open(fv, t);
                    // With no free slot the plant is skipped for this pass, and _rescan makes
                    // Update sync again.
                    if (e == null) { _rescan = true; continue; }
                }
                e.Seen = true;
                e.Grow01 = fv.Grow01;
                e.Hp01 = fv.Hp01;
            }

            // Plants that are gone wither in place.
            for (int i = 0; i < STATIC; i++)
            {
                var e = _ent[i];
                // Only entries not already fading out or withering start to wither, so each one
                // starts at most once.
                if (e.Used && !e.Seen && e.OutAt < 0f && e.WitherAt < 0f) e.WitherAt = t;
            }
            _first = false;
        }

        private Entry LiveOf(int id)
        {
            for (int i = 0; i < STATIC; i++)
            {
                var e = _ent[i];
                // Only a live entry matches. Fading and withering entries with the same id are
                // ignored here and in PlantAt.
                if (e.Used && e.Id == id && e.OutAt < 0f && e.WitherAt < 0f) return e;
            }
            return null;
        }

        private Entry Open(FloraView f, float t)
        {
            int slot = -1;
            for (int i = 0; i < STATIC; i++)
                if (!_ent[i].Used && !_inMesh[i]) { slot = i; break; }
            if (slot < 0) { _dirtyNow = true; return null; }   // full: free slots after the next rebuild
            var e = _ent[slot];
            e.Used = true; e.Id = f.Id; e.Fam = f.Fam; e.Stage = f.Stage; e.Var = f.Var;
            e.Born = t; e.OutAt = -1f; e.WitherAt = -1f;
            // Plants present at the first sync existed all along: no fade-in.
            e.Projected = !_first;
            e.Grow01 = f.Grow01;
            e.Hp01 = f.Hp01;
            e.Seen = true;
            e.Base = WildsLook.Ground(_W, _T, f.X, f.Y);
            // The turn angle mixes the variant with a hash of the id, scaled to a full circle.
            float ang = (f.Var * 0.41f + WildsLook.H01((uint)f.Id, 81u) * 0.6f) * 6.2831855f;
            e.Cos = Mathf.Cos(ang); e.Sin = Mathf.Sin(ang);
            // A small, per-plant size spread, and the shader's twist phase.
            e.Scale = 0.9f + 0.065f * f.Var;
            e.Phase = WildsLook.H01((uint)f.Id, 82u);

            // The piece + its size for culling/bounds.
            var pc = _pc[f.Fam, f.Stage, 0];
            var wire = _pc[f.Fam, f.Stage, 2];
            // The height falls back to the wire piece, then to 1. When a wire piece exists, it can
            // widen both height and radius.
            float top = pc != null ? pc.Top : (wire != null ? wire.Top : 1f);
            float rad = pc != null ? pc.Radius : 1f;
            if (wire != null) { top = Mathf.Max(top, wire.Top); rad = Mathf.Max(rad, wire.Radius); }
            e.TopU = top * e.Scale;
            // For example, top 2, radius 0.8 and scale 1 give max(1.2, 0.8) + 0.6 = 1.8.
            e.Reach = Mathf.Max(top * 0.6f, rad) * e.Scale + 0.6f;
            e.TrisSolid = pc != null ? pc.Tris : 0;
            e.TrisGlow = _pc[f.Fam, f.Stage, 1] != null ? _pc[f.Fam, f.Stage, 1].Tris : 0;
            e.TrisWire = wire != null ? wire.Tris : 0;
            e.HasWire = wire != null;
            // The value 99 marks the cut as unknown, so Life snaps it to its target on the first
            // frame.
            e.Cut = 99f;
            _react.Reset(slot);
            _dirtyNow = true;
            return e;
        }

        private void Free(Entry e)
        {
            e.Used = false;
            // Sets only _dirty, so the slot stays in the meshes, and cannot be reopened, until the
            // next throttled rebuild.
            _dirty = true;
        }

        /// <summary>
        /// Smoothstep 3k² − 2k³ on the clamped input. For example, 0.25 gives 0.15625, and 0.5
        /// gives 0.5.
        /// </summary>
        private static float Smooth(float k) { k = Mathf.Clamp01(k); return k * k * (3f - 2f * k); }

        /// <summary>Advance one instance's fades and cut; returns false when
        /// it is gone. x = growth, y = cut height, z = glow opacity, w = wire.</summary>
        private bool Life(Entry e, float t, float dt, out Vector4 e0)
        {
            int stage = e.Stage;
            bool solid = stage == 2;
            // Only stage 2 has a cut. For example, Grow01 0.5 and TopU 2 give (0.12 + 0.44) × 2 =
            // 1.12. Other stages use 99.
            float cutTarget = solid ? (0.12f + 0.88f * e.Grow01) * e.TopU : 99f;
            // The base wire value per stage: 0.85 at stage 0, 0.9 at stage 2, 0.45 at stage 5 and
            // 0 otherwise. Stage 5 also draws at 0.45 opacity.
            float pad = stage == 0 ? 0.85f : solid ? 0.9f : stage == 5 ? 0.45f : 0f;
            float wStage = stage == 5 ? 0.45f : 1f;

            // 1. Cut: an ease toward its target; a plant whose cut is first
            //    known opens at its height.
            if (e.Cut >= 90f || cutTarget >= 90f) e.Cut = cutTarget;
            else e.Cut += (cutTarget - e.Cut) * Mathf.Min(1f, 2f * dt);

            // The ease above closes min(1, 2·dt) of the gap per frame, about 1/30 at 60 fps. g is
            // the growth factor, which removal, withering and low hp can only lower.
            float g = 1f;
            float cut = e.Cut;
            float opacity = wStage;
            float padK = pad;

            // 2. Emergence: a new plant rises and fades in.
            float age = t - e.Born;
            // Only plants opened after the first sync fade in. At age 0.8 s, Smooth gives 0.5, the
            // cut is capped at 0.515 × TopU and opacity is halved.
            if (e.Projected && age < FADE_IN)
            {
                float kk = Smooth(age / FADE_IN);
                cut = Mathf.Min(cut, kk * e.TopU * 1.03f);
                // A wired plant starts with the wire at 0.95 at least, easing toward its stage
                // value.
                if (e.HasWire) padK = Mathf.Max(pad, 0.95f * (1f - kk) + pad * kk);
                opacity = wStage * kk;
            }

            // 3. Removal: fade out, hold nothing.
            if (e.OutAt >= 0f)
            {
                // For example, 0.6 s after OutAt, k is 0.5 and growth, opacity and wire are all
                // halved. At 1.2 s the slot is freed.
                float k = (t - e.OutAt) / FADE_OUT;
                if (k >= 1f) { Free(e); e0 = Vector4.zero; return false; }
                g = 1f - k; opacity *= 1f - k; padK *= 1f - k;
            }
            // 4. Withering: the solid goes first, the wire lingers.
            if (e.WitherAt >= 0f)
            {
                float k = t - e.WitherAt;
                float a = Mathf.Clamp01(k / WITHER_SOLID);
                if (k >= WITHER_SOLID + WITHER_WIRE) { Free(e); e0 = Vector4.zero; return false; }
                g = Mathf.Min(g, 1f - a); opacity *= 1f - a;
                // The wire rises to at least 0.75·a while the solid fades, then falls to zero over
                // the wire phase. Plants without a wire drop it at once.
                padK = e.HasWire
                    ? Mathf.Max(padK, 0.75f * a) * (1f - Mathf.Clamp01((k - WITHER_SOLID) / WITHER_WIRE))
                    : 0f;
            }
            // 5. Dying: a record's own hp sags the flora in place.
            else if (e.OutAt < 0f && e.Hp01 < 0.999f)
                g = Mathf.Min(g, 0.35f + 0.65f * e.Hp01);

            e0 = new Vector4(g, cut, opacity, padK);
            return true;
        }

        // ---------- the static cabinet ----------

        /// <summary>The static cabinet's signature: pads, the pond's signature and
        /// every larder/cage position. Quantized so only settled geometry trips it.</summary>
        private int StaticSig(ValeShared v, PondScene pond)
        {
            // Overflow wraps instead of throwing.
            unchecked
            {
                int h = 17;
                int pads = pond != null ? pond.PadCount : 0;
                h = h * 31 + pads;
                if (pond != null) h = h * 31 + pond.Signature;
                int n = Wilds.CacheCount(v);
                double cx = 0, cy = 0;
                int ws = 0;
                bool lar = false, cage = false;
                for (int i = 0; i < n; i++)
                {
                    if (!Wilds.CacheAt(v, i, out cx, out cy, out ws, out lar, out cage)) continue;
                    if (!(lar || cage)) continue;
                    h = h * 31 + (lar ? 1 : 2);
                    // Positions are quantized to steps of 1/4096 in the cache's own coordinates,
                    // so smaller movement leaves the signature unchanged.
                    h = h * 31 + (int)(cx * 4096);
                    h = h * 31 + (int)(cy * 4096);
                }
                return h;
            }
        }

        private void BakeStatics(ValeShared v, PondScene pond)
        {
            _statTris = 0;
            // Pads bake into the static slot as kind 4, with layer 0 for the solid and layer 1 for
            // the glow.
            float padConst = WildsLook.Code(STATIC, 4, 0, 7);
            float padGlow = WildsLook.Code(STATIC, 4, 1, 7);
            if (pond != null)
                for (int i = 0; i < pond.PadCount; i++)
                {
                    // The pad's radius is passed as its scale.
                    pond.PadAt(i, out var at, out float ang, out float rad);
                    float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    float ph = WildsLook.H01((uint)i, 154u);
                    if (_pad != null) { AddPiece(_bSolid, _pad, at, cs, sn, rad, ph, 0f, padConst); _statTris += _pad.Tris; }
                    if (_padGlow != null) { AddPiece(_bGlow, _padGlow, at, cs, sn, rad, ph, 0f, padGlow); _statTris += _padGlow.Tris; }
                }

            int ns = Math.Min(Wilds.CacheCount(v), _cx.Length);
            int nl = 0;
            double cx = 0, cy = 0;
            int ws = 0;
            bool lar = false, cage = false;
            for (int i = 0; i < ns; i++)
            {
                if (!Wilds.CacheAt(v, i, out cx, out cy, out ws, out lar, out cage)) continue;
                if (!(lar || cage)) continue;
                // One piece per spot: skip a same-kind cache within 0.8 units.
                bool dup = false;
                for (int j = 0; j < nl; j++)
                    if (_cLarder[j] == lar && Math.Abs(_cx[j] - cx) * _W.Span < 0.8 && Math.Abs(_cy[j] - cy) * _W.Span < 0.8) { dup = true; break; }
                if (dup) continue;
                _cx[nl] = cx; _cy[nl] = cy; _cLarder[nl] = lar; nl++;

                var ground = WildsLook.Ground(_W, _T, cx, cy);
                // The angle comes from a hash of the position, so the same cache keeps its turn
                // across rebuilds.
                float ang = WildsLook.H01((uint)(cx * 65536d), (uint)(cy * 65536d)) * 6.2831855f;
                float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                float ph = WildsLook.H01((uint)i, 155u);
                // Larders use kind 5 and stage 7 on the ground. Cages use kind 6 and stage 0,
                // lifted 0.34 units.
                int kind = lar ? 5 : 6;
                int stg = lar ? 7 : 0;
                var solid = lar ? _larder : _cage;
                var glow = lar ? _larderGlow : _cageGlow;
                float lift = lar ? 0f : 0.34f;
                var at = ground + Vector3.up * lift;
                if (solid != null) { AddPiece(_bSolid, solid, at, cs, sn, 1f, ph, 0f, WildsLook.Code(STATIC, kind, 0, stg)); _statTris += solid.Tris; }
                if (glow != null) { AddPiece(_bGlow, glow, at, cs, sn, 1f, ph, 0f, WildsLook.Code(STATIC, kind, 1, stg)); _statTris += glow.Tris; }
            }
        }

        // ---------- rebuild ----------

        private void Rebuild(ValeShared v, PondScene pond, float t)
        {
            float t0 = Time.realtimeSinceStartup;
            // Every rebuild bakes all used slots and the statics from scratch.
            _bSolid.Clear(); _bGlow.Clear();
            int tris = 0;
            for (int i = 0; i < STATIC; i++)
            {
                // Recomputed here, which is where freed slots become available to Open again.
                _inMesh[i] = false;
                var e = _ent[i];
                if (!e.Used) continue;
                Bake(e);
                _inMesh[i] = true;
                tris += e.TrisSolid + e.TrisGlow + e.TrisWire;
            }
            BakeStatics(v, pond);
            tris += _statTris;
            _bSolid.Into(_meshSolid, MeshTopology.Triangles, _bounds);
            _bGlow.Into(_meshGlow, MeshTopology.Triangles, _bounds);
            // A renderer with an empty buffer is switched off and drops out of Draws.
            _rSolid.enabled = _bSolid.Count > 0;
            _rGlow.enabled = _bGlow.Count > 0;
            TrisMesh = tris;
            Rebuilds++;
            _lastBuild = t;
            _dirty = false; _dirtyNow = false;
            LastBuildMs = (Time.realtimeSinceStartup - t0) * 1000f;
            if (_rescan) _scanT = -99f; // slots were full: look again
        }

        private void Bake(Entry e)
        {
            // Layer 0 goes to the solid buffer, and glow and wire both go to the glow buffer. The
            // code packs slot, kind, layer and stage into each vertex.
            int kind = KIND_OF[e.Fam];
            float sway = SWAY[e.Fam];
            for (int c = 0; c < 3; c++)
            {
                var pc = _pc[e.Fam, e.Stage, c];
                if (pc == null) continue;
                AddPiece(c == 0 ? _bSolid : _bGlow, pc, e.Base, e.Cos, e.Sin, e.Scale, e.Phase, sway,
                    WildsLook.Code(e.Slot, kind, c, e.Stage));
            }
        }

        private static void AddPiece(WildsBuf b, WildsPiece pc, Vector3 at, float cos, float sin,
                                     float scale, float phase, float sway, float code)
        {
            int baseV = b.Count;
            // Each vertex's height is divided by the piece's top and clamped, giving 0 at the base
            // and 1 at the top.
            float invTop = 1f / pc.Top;
            var vp = new Vector4(at.x, at.y, at.z, phase);
            var P = pc.P; var N = pc.N; var C = pc.C;
            for (int i = 0; i < P.Length; i++)
            {
                var p = P[i]; var nrm = N[i];
                // rotate about the trunk, scale, place
                float rx = p.x * cos + p.z * sin, rz = -p.x * sin + p.z * cos;
                var pos = new Vector3(at.x + rx * scale, at.y + p.y * scale, at.z + rz * scale);
                var nor = new Vector3(nrm.x * cos + nrm.z * sin, nrm.y, -nrm.x * sin + nrm.z * cos);
                // (normalized height, sway, height, code)
                b.V(pos, nor, C[i], vp,
                    new Vector4(Mathf.Clamp01(p.y * invTop), sway, p.y * scale, code),
                    Vector4.zero);
            }
            int[] T = pc.T;
            // Indices are offset by the vertex count before this piece, and a trailing partial
            // triple is ignored.
            for (int t = 0; t + 2 < T.Length; t += 3)
                b.Tri(baseV + T[t], baseV + T[t + 1], baseV + T[t + 2]);
        }

        // ---------- readback / unbind ----------

        public bool PlantAt(int id, out Vector3 at, out float top)
        {
            var e = LiveOf(id);
            at = e != null ? e.Base : Vector3.zero;
            top = e != null ? e.TopU : 0f;
            return e != null;
        }

        public void Dispose()
        {
            // Destroys the owned meshes and materials, then the root object with its renderers.
            foreach (var o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }

        /// <summary>
        /// One per slot, reused in place. OutAt and WitherAt are −1 until that phase starts, and a
        /// Cut of 99 marks an unknown cut.
        /// </summary>
        private sealed class Entry
        {
            public bool Used;
            public int Slot;
            public int Id;
            public int Fam;
            public int Stage;
            public int Var;
            public Vector3 Base;
            public float Cos;
            public float Sin;
            public float Scale;
            public float Phase;
            public float TopU;
            public float Reach;
            public float Born;
            public bool Projected;
            public bool Seen;
            public float Grow01;
            public int TrisSolid;
            public int TrisGlow;
            public int TrisWire;
            public bool HasWire;
            public float OutAt = -1f;
            public float WitherAt = -1f;
            public float Hp01 = 1f;
            public float Cut = 99f;
        }
    }
}
