/*
 * Bakes one home's meshes into three builders held on the shared BakeCtx X (lit, glow and wire),
 * then fills a caller-supplied Result with its mask, stage, part centres and bounds. Build resets
 * the builders and wire lanes, copies the dwelling's fields into the context, and loads per-part
 * rungs into _parts (or makes them up in dev mode). It then runs ProbeFaces for the opening
 * metrics and emits each grown part with its glow twins, or a wire outline for an ungrown one.
 * After that come the floor and cut cap, the stage-gated ring and ornaments, and finally the
 * furnish, lane patch and bounds. _parts and _segUp are scratch state shared between methods, so
 * SegStands, CutCap and KeepBySeg only give correct results after Build has filled _parts for the
 * current home.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using K = Buddies.Habitat.Live.HomeLook;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
namespace Buddies.Habitat.Live
{
    //
    //  HomeBaker — bakes one owned home into the shared lit / glow / wire builders: grown parts, their
    //  twin glow pieces, floor, cut-corner cap, ring + ornaments, then the room furnish.
    //
    //  PROBE — ProbeFaces: zero mesh alloc; measures the opening metrics once per (rw, plus, variant).
    public sealed class HomeBaker
    {
        //  part classes as Hearth.PartInfo reports them
        const int PART_WALL = 0, PART_TRIM = 1, PART_DOOR = 2, PART_WINDOW = 3, PART_CAP = 4;
        const int FORM_QUAIS = 1;
        //  stamp codes (K.Code role / blob)
        const int ROLE_BASE = 0, ROLE_ON = 1, ROLE_HIGH = 2, ROLE_CAP = 3;
        const int BLOB_NONE = 0, BLOB_PANE = 1, BLOB_INERT = 2, BLOB_VENT = 3;

        /// <summary>
        /// When true, the form is taken as slot % 4 and, if that differs from the dwelling's form,
        /// DevParts makes up the parts and stage.
        /// </summary>
        public static bool DevForms = false;

        /// <summary>
        /// One context and one set of builders serve every home this baker bakes; Build resets them
        /// first, so a Result's data only holds until the next Build.
        /// </summary>
        public readonly BakeCtx X = new BakeCtx();
        readonly WireLanes _lanes = new WireLanes();
        /// <summary>
        /// Rung per part of the home being baked, where 0 means not grown; every part loop is
        /// capped at its 64 entries.
        /// </summary>
        readonly byte[] _parts = new byte[64];
        readonly List<KitMeshData> _probeWalls = new List<KitMeshData>(48);
        /// <summary>
        /// Rw and Var start at -1 so a fresh probe can never match a real key.
        /// </summary>
        public sealed class Probe { public bool Done; public bool Plus; public float WinBottom, DoorTop, DoorFaceZ; public double Rw = -1; public int Var = -1; public readonly double[] Face = new double[11]; }

        readonly RoomDecor _decor;
        public HomeBaker(ValeKits kits, KitSet wilds)
        {
            _decor = new RoomDecor(kits, wilds);
            X.Lit = new ValeMeshBuilder("home-lit", true, true, 1);
            X.Glow = new ValeMeshBuilder("home-glow", false, true, 1);
            X.Wire = new ValeMeshBuilder("home-wire", false, true, 2);
        }

        /// <summary>
        /// Bit p of Mask is set for each grown part p; PartC holds a world centre per part,
        /// defaulting to the frame centre.
        /// </summary>
        public sealed class Result { public ulong Mask; public int Stage, Form, SetN, Things; public Vector3 Centre, LampPos; public float FloorY, Top, Rw; public Bounds Box; public readonly Vector3[] PartC = new Vector3[48]; }

        public void Build(ValeShared v, DwellingView d, ValeWorld W, ValeMath.Terrain T, int slot, int blossoms, bool hung, Rect paintUv, Probe probe, Result res)
        {
            var x = X;
            // The builders and lanes are reused across homes, so they must be cleared before
            // anything is added.
            K.Reset(x.Lit); K.Reset(x.Glow); K.Reset(x.Wire);
            _lanes.Clear();
            x.Boxed = false; x.ThingsDrawn = 0;
            x.V = v; x.Index = d.Index; x.Id = d.Id; x.Slot = slot;
            x.Group = d.Group; x.Hue = d.Hue; x.Door = d.Door; x.Window = d.Window; x.Memorial = d.Memorial;
            x.Away = d.Away; x.Softness = d.Softness; x.Owner = d.Owner;
            x.Blossoms = blossoms; x.Hung = hung; x.Decor = K.KDecor; x.Form = DevForms ? (slot % 4) : d.Form;
            x.F = HomeFrame.Of(W, T, d.X, d.Y, d.Rw, d.Door);
            x.T = T;
            x.SampleGround(d.Rw + 3.6);
            x.Den = (d.Den != 0);
            // Plus holds when the window equals Hearth.Dir of the door index plus four; WinSeg is
            // then 2, otherwise 6.
            x.Plus = d.Window == Buddies.Evolution.Organism.Hearth.Dir(d.Door + 4);
            x.WinSeg = x.Plus ? 2 : 6;
            x.OwnerLight = K.HueLight(d.Hue); x.GroupLight = K.GroupLight(d.Group); x.Tidy = Taste.OfSeed(d.Owner).Order == 0;
            x.PaintUv = paintUv;
            int fm = x.Form;
            int np = Hearth.PartCount(fm);
            int stage = d.Stage;
            // In dev mode with a swapped form, DevParts fills _parts and supplies the stage;
            // otherwise the rungs are copied from Hearth and the view's stage is kept.
            if (DevForms && fm != d.Form) stage = DevParts(v, d, fm, np);
            else for (int i = 0; i < np && i < _parts.Length; i++) _parts[i] = Hearth.PartAt(v, d.Index, i);

            x.Stage = stage;
            // Must follow the setting of F, Group, WinSeg and Plus, which ProbeFaces reads to pick
            // pieces and scale metrics; it leaves the face metrics in x.Face.
            ProbeFaces(probe, x, fm);
            ulong mask = 0; int setN = 0;
            double doorD = K.DoorWiden(fm, d.Rw), doorHalf = K.DOOR_HALF[fm];
            bool wireOn = K.KWire > 0.001f;
            float crookK = K.KNeat;
            for (int i = 0; i < res.PartC.Length; i++) res.PartC[i] = x.F.Centre;
            // A den skips every part, and so leaves Mask at 0 and every PartC at the centre.
            for (int p = 0; !x.Den && p < np && p < _parts.Length; p++)
            {
                Hearth.PartInfo(fm, p, out int pclass, out int seg, out int _ring, out int course);
                int variant = K.VariantOf(fm, d.Group, pclass, seg, _ring, x.WinSeg, x.Plus);
                string nm = K.PartName(fm, p, variant);
                KitMeshData k = K.Piece(nm);
                // A missing variant falls back to variant 0, except for windows, which are simply
                // dropped.
                if (k == null && variant != 0 && pclass != PART_WINDOW) { nm = K.PartName(fm, p, 0); k = K.Piece(nm); }
                if (k == null) continue;
                // Trim and cap pieces take the high role and a lit weight of 0; all other parts
                // take the on role and a weight of 1.
                int role = (pclass == PART_TRIM || pclass == PART_CAP) ? ROLE_HIGH : ROLE_ON;
                double idx = (pclass == PART_DOOR) ? doorD : 0;
                byte rung = _parts[p];
                if (rung != 0)
                {
                    mask |= (1UL << p); setN++;
                    // The rung doubles as neatness for Crook, so a low rung gives a visibly
                    // crooked piece.
                    M34 m = Crook(d.Id, p, rung, k, crookK);
                    HomeBake.Lit(x, k, m, true, K.Code(slot, role, BLOB_NONE), role == ROLE_ON ? 1f : 0f,
                        x.Memorial ? 2 : 0, Color.white, 0f, idx, doorHalf);
                    if (!x.Memorial) Twins(x, nm, m, role, idx, doorHalf, p);
                    // The centre of the piece's bounds goes through the crook matrix, then through
                    // the frame into world space.
                    m.P((k.MinX + k.MaxX) * .5, (k.MinY + k.MaxY) * .5, (k.MinZ + k.MaxZ) * .5, out double a, out double b, out double c);
                    if (p < res.PartC.Length) res.PartC[p] = x.F.Kit(a, b, c);
                }
                else if (wireOn && !x.Memorial)
                {
                    HomeBake.Wire(x, HoloWire.Of(k), M34.Identity(), true, K.Code(slot, role, BLOB_NONE), Color.white, _lanes);
                }
            }
            string key = Buddies.Evolution.Organism.HomeForm.KEYS[fm];
            // The floor and cut cap appear from stage 1; a den gets neither.
            if (stage >= 1 && !x.Den)
            {
                var pedFloor = K.Piece("home_" + key + "_floor");
                HomeBake.Lit(x, pedFloor, M34.Identity(), true, K.Code(slot, ROLE_BASE, BLOB_NONE), 1f,
                    x.Memorial ? 2 : 0, Color.white, 0f, 0, 1);
                CutCap(x, fm, slot);
            }
            if (!x.Den)
            {
                // At stage 3 a normal home gets its owner-hued ring and group-lit eye seam, on
                // fixed phases .11 and .29. A memorial gets only its ornaments, drawn in memorial
                // mode.
                if (stage >= 3 && !x.Memorial)
                {
                    var ring = K.Piece("home_" + key + "_ring_hue");
                    if (ring != null) HomeBake.Glow(x, ring, M34.Identity(), true, K.Code(slot, ROLE_HIGH, BLOB_NONE), x.OwnerLight, .11f, 0, 1);
                    var eye = K.Piece("home_" + key + "_eye_seam");
                    if (eye != null) HomeBake.Glow(x, eye, M34.Identity(), true, K.Code(slot, ROLE_HIGH, BLOB_NONE), x.GroupLight, .29f, 0, 1);
                    Ornaments(x, fm, slot, doorD, doorHalf, false);
                }
                else if (stage >= 3) Ornaments(x, fm, slot, doorD, doorHalf, true);
            }
            _decor.Furnish(x, probe.Face, probe.WinBottom, probe.DoorTop, probe.DoorFaceZ);
            _lanes.Patch(x.Wire, 0, x.Wire.Count);
            // Without any boxed geometry, a 2-unit cube at the centre is used. Expand adds .4 to
            // the full size, so each face moves out .2.
            var box = x.Boxed ? x.Box : new Bounds(x.F.Centre, Vector3.one * 2);
            box.Expand(new Vector3(.4f, .4f, .4f));
            // Top is read before the 1.6 lift, so it reflects the geometry and not the extra
            // headroom.
            res.Top = box.max.y;
            box.max += Vector3.up * 1.6f;
            res.Box = box;
            res.Mask = mask; res.Stage = stage; res.Form = fm; res.SetN = setN;
            res.Things = Hearth.DecorCount(v, d.Index); res.Rw = (float)d.Rw;
            res.Centre = x.F.Centre; res.FloorY = (float)x.F.Gy; res.LampPos = x.F.Local(x.LampKit.x, x.LampKit.y, x.LampKit.z);
        }

        //  -- Variety ---------------------------------------------------------------------------
        static M34 Crook(int id, int p, byte neat, KitMeshData k, float knob)
        {
            // The crook strength is t = clamp((255 - neat) / 215, 0, 1) scaled by knob. With knob
            // 1, rung 255 gives 0 (identity), rung 147.5 gives .5, and rung 40 or below gives full
            // strength.
            double t = Math.Max(0, Math.Min(1, (255 - neat) / 215.0)) * knob;
            if (t <= .001 || k == null) return M34.Identity();
            // The seed comes from the home id and part index, so the same part bends the same way
            // on every bake.
            uint kk = (uint)(id * 977 + p * 31 + 7);
            // The tilt axis is a random horizontal direction. The angle is between .35 and 1 of 12
            // degrees, times t, and the sideways shift is at most .022 times t.
            double lean = K.H01(kk, 11) * Math.PI * 2, amt = (.35 + .65 * K.H01(kk, 13)) * 12 * Math.PI / 180 * t;
            double x0 = K.H01(kk, 17) * Math.PI * 2, r = .022 * t * K.H01(kk, 19);
            double px = (k.MinX + k.MaxX) * .5, py = (k.MinY + k.MaxY) * .5, pz = (k.MinZ + k.MaxZ) * .5;
            var m = M34.TurnAxis(Math.Cos(lean), 0, Math.Sin(lean), amt);
            var n = M34.Translate(px + Math.Cos(x0) * r, py, pz + Math.Sin(x0) * r);
            // The matrix is the translate to the pivot plus the offset, then the turn, then the
            // translate by minus the pivot, so the tilt pivots on the piece's bounds centre.
            n = n.Mul(m); return n.Mul(M34.Translate(-px, -py, -pz));
        }

        //  TWIN PIECES — the hue / seam / glow / pane glow meshes that ride on a grown part
        static void Twins(BakeCtx x, string nm, M34 m, int role, double doorD, double doorHalf, int p)
        {
            // Golden-ratio steps spread the glow phases (p=1 gives .618, p=2 gives .236, p=3 gives
            // .854), so neighbouring parts don't pulse together.
            float ph = (p * 0.618034f) % 1f;
            // Each twin is optional and found only by a name suffix on the part's piece name; the
            // pane twin alone is stamped with the pane blob code.
            var hue = K.Piece(nm + "_hue");
            if (hue != null) HomeBake.Glow(x, hue, m, true, K.Code(x.Slot, role, BLOB_NONE), x.OwnerLight, ph, doorD, doorHalf);
            var seam = K.Piece(nm + "_seam");
            if (seam != null) HomeBake.Glow(x, seam, m, true, K.Code(x.Slot, role, BLOB_NONE), x.GroupLight, ph, doorD, doorHalf);
            var glow = K.Piece(nm + "_glow");
            if (glow != null) HomeBake.Glow(x, glow, m, true, K.Code(x.Slot, role, BLOB_NONE), Color.white, ph, doorD, doorHalf);
            var pane = K.Piece(nm + "_pane_glow");
            if (pane != null) HomeBake.Glow(x, pane, m, true, K.Code(x.Slot, role, BLOB_PANE), Color.white, ph, doorD, doorHalf);
        }

        //  ORNAMENTS — the group's trim pieces; vents also get a warm glow blob above them.
        static void Ornaments(BakeCtx x, int form, int slot, double doorD, double doorHalf, bool memorial)
        {
            string[] ons = K.Ornaments(x.Group, form);
            for (int i = 0; i < ons.Length; i++)
            {
                string nm = ons[i];
                var key = K.Piece(nm);
                if (key == null) continue;
                // Names containing "_roof" take the high role, and names containing "_iris" take
                // the door widening.
                int role = nm.IndexOf("_roof", StringComparison.Ordinal) >= 0 ? ROLE_HIGH : ROLE_ON;
                double idx = nm.IndexOf("_iris", StringComparison.Ordinal) >= 0 ? doorD : 0;
                int twin = K.TwinOf(nm);
                // Phases step by .37 and wrap, so i=3 gives .11.
                float ph = ((i * 0.37f)) % 1f;
                // Twin kind 0 is a lit piece. Kind 1 glows in the owner light, kind 2 glows in the
                // group light with the inert code, and any other kind glows white with the inert
                // code.
                if (twin == 0)
                {
                    HomeBake.Lit(x, key, M34.Identity(), true, K.Code(slot, role, BLOB_NONE), role == ROLE_HIGH ? 0f : .8f,
                        memorial ? 2 : 0, Color.white, 0f, idx, doorHalf);
                    if (!memorial && K.IsVent(nm))
                    {
                        // The glow blob sits 1.2 above the top centre of the vent's bounds, in an
                        // orange at 55% strength with .55 alpha.
                        Vector3 ventC = x.F.Kit((key.MinX + key.MaxX) * .5, key.MaxY, (key.MinZ + key.MaxZ) * .5);
                        var col = ThreeCol.Hex("#ff9a40");
                        K.Blob(x.Glow, ventC + Vector3.up * 1.2f, 1.3f,
                            new Color(col.x * .55f, col.y * .55f, col.z * .55f, 0.55f),
                            K.Code(slot, ROLE_HIGH, BLOB_VENT), 10);
                    }
                }
                else if (!memorial)
                {
                    if (twin == 1) HomeBake.Glow(x, key, M34.Identity(), true, K.Code(slot, role, BLOB_NONE), x.OwnerLight, ph, idx, doorHalf);
                    else if (twin == 2) HomeBake.Glow(x, key, M34.Identity(), true, K.Code(slot, role, BLOB_INERT), x.GroupLight, ph, idx, doorHalf);
                    else HomeBake.Glow(x, key, M34.Identity(), true, K.Code(slot, role, BLOB_INERT), Color.white, ph, idx, doorHalf);
                }
            }
        }

        //  CUT-CORNER CAP — drawn only over the segments whose pieces stand at the current stage.
        void CutCap(BakeCtx x, int form, int slot)
        {
            var key = K.Piece("cut_cap_" + Buddies.Evolution.Organism.HomeForm.KEYS[form]);
            var glk = K.Piece("cut_cap_" + Buddies.Evolution.Organism.HomeForm.KEYS[form] + "_glow");
            if (key == null && glk == null) return;
            bool any = false;
            // _segUp must be filled before KeepBySeg runs, because it builds each triangle's keep
            // flag from these eight values.
            for (int s = 0; s < 8; s++) { _segUp[s] = SegStands(form, s); any |= _segUp[s]; }
            if (!any) return;
            // The keep array is cached per mesh and overwritten on the next call for that same
            // mesh.
            if (key != null) HomeBake.Lit(x, key, M34.Identity(), true, K.Code(slot, ROLE_CAP, BLOB_NONE), 0.4f, 0, Color.white, 0f, 0, 1, KeepBySeg(key));
            if (glk != null) HomeBake.Glow(x, glk, M34.Identity(), true, K.Code(slot, ROLE_CAP, BLOB_NONE), Color.white, 0.5f, 0, 1, KeepBySeg(glk));
        }

        //  Does a grown piece stand in segment s? — the door piece counts for seg 0, a solid-course wall for
        //  its own seg; on the quais form a course-0 wall also covers the segment before it.
        bool SegStands(int form, int s)
        {
            // Reads _parts, so it gives answers only for the home Build most recently loaded.
            int np = Hearth.PartCount(form);
            for (int p = 0; p < np && p < _parts.Length; p++)
            {
                if (_parts[p] == 0) continue;
                Hearth.PartInfo(form, p, out int pc, out int seg, out int course, out _);
                if (s == 0 && pc == PART_DOOR) return true;
                if (pc == PART_WALL && seg == s && course == Hearth.SOLID_COURSE[form]) return true;
                // On the quais form, a course-0 wall also counts for the segment before its own.
                // For example, a wall in segment 0 makes s=7 stand, because (7+1)&7 is 0.
                if (pc == PART_WALL && form == FORM_QUAIS && course == 0 && (seg == s || seg == ((s + 1) & 7))) return true;
            }
            return false;
        }
        readonly bool[] _segUp = new bool[8];
        readonly Dictionary<KitMeshData, bool[]> _keep = new Dictionary<KitMeshData, bool[]>();
        /// <summary>
        /// A static per-mesh cache of the 45-degree segment of each triangle, shared by all bakers
        /// and filled on first use.
        /// </summary>
        readonly static Dictionary<KitMeshData, byte[]> _triSeg = new Dictionary<KitMeshData, byte[]>();
        bool[] KeepBySeg(KitMeshData k)
        {
            if (!_triSeg.TryGetValue(k, out var seg))
            {
                int tn = k.TriCount; seg = new byte[tn];
                var P = k.Pos; var T = k.Tri;
                for (int t = 0; t < tn; t++)
                {
                    int a = T[t * 3] * 3, b = T[t * 3 + 1] * 3, c = T[t * 3 + 2] * 3;
                    double cx = (P[a] + P[b] + P[c]) / 3.0, cz = (P[a + 2] + P[b + 2] + P[c + 2]) / 3.0;
                    // The triangle's centroid angle in XZ is shifted by 67.5 degrees and wrapped
                    // into [0, 360). A centroid at 90 degrees gives 22.5, so segment 0; one at 0
                    // degrees gives 292.5, so segment 6. The Min(7) keeps a value rounded up to
                    // 360 in range.
                    double deg = Math.Atan2(cz, cx) * 180 / Math.PI - 67.5; deg = ((deg % 360) + 360) % 360;
                    seg[t] = (byte)Math.Min(7, (int)(deg / 45));
                }
                _triSeg[k] = seg;
            }
            if (!_keep.TryGetValue(k, out var keep)) { keep = new bool[seg.Length]; _keep[k] = keep; }
            for (int t = 0; t < keep.Length; t++) keep[t] = _segUp[seg[t]];
            return keep;
        }

        //  Dev-only: rebuilds the parts for another form from a DwellingView — the same share of parts
        //  grown, each at the view's mean rung — and returns that form's stage.
        int DevParts(ValeShared v, DwellingView d, int form, int np)
        {
            // Takes the mean of the nonzero rungs, clamped to 1..255, or 200 when none are grown.
            int made = 0, sum = 0;
            for (int i = 0; i < d.Parts; i++)
            {
                byte q = Hearth.PartAt(v, d.Index, i);
                if (q != 0) { made++; sum += q; }
            }
            byte rung = (byte)(made > 0 ? Math.Max(1, Math.Min(255, sum / made)) : 200);
            var tmp = new Dwelling { Id = d.Id, Form = form, Door = d.Door, Window = d.Window, Part = new byte[np] };
            // Keeps the same grown share: 4 of 10 view parts with np 20 gives want 8.
            int want = d.Parts > 0 ? (int)Math.Round(np * (double)made / d.Parts) : 0;
            // Asks Hearth for a next part with a seed varied by guard. It stops once want parts
            // are set, when no slot is offered, or after 200 tries.
            for (int guard = 0; Hearth.PartsSet(tmp) < want && guard < 200; guard++)
            {
                int slot = Hearth.Asked(tmp, (uint)(d.Id * 7919 + guard));
                if (slot < 0) break;
                tmp.Part[slot] = rung;
            }
            for (int i = 0; i < np && i < _parts.Length; i++) _parts[i] = tmp.Part[i];
            return Hearth.StageOf(form, tmp.Part);
        }

        //  ProbeFaces — the same part placement as Build, but zero mesh alloc; cached on the probe.
        void ProbeFaces(Probe e, BakeCtx x, int form)
        {
            int v0 = K.VariantOf(form, x.Group, PART_DOOR, 0, 0, x.WinSeg, x.Plus);
            // The cache key packs the door variant and the form. For example, variant 2 of form 1
            // gives 17.
            int var = v0 * 8 + form;
            // A hit requires the same radius within 1e-6, the same Plus and the same key; the
            // cached faces are then copied and nothing is measured.
            if (e.Done && Math.Abs(e.Rw - x.F.Rw) < 1e-6 && e.Plus == x.Plus && e.Var == var)
            {
                Array.Copy(e.Face, x.Face, x.Face.Length);
                return;
            }
            _probeWalls.Clear();
            int np = Hearth.PartCount(form);
            KitMeshData winWall = null, doorWall = null; int doorCourse = -1;
            for (int p = 0; p < np; p++)
            {
                Hearth.PartInfo(form, p, out int c, out int seg, out int course, out _);
                if (c != PART_WALL && c != PART_DOOR && c != PART_WINDOW) continue;
                int v = K.VariantOf(form, x.Group, c, seg, course, x.WinSeg, x.Plus);
                var key = K.Piece(K.PartName(form, p, v));
                if (key == null && v != 0 && c != PART_WINDOW) key = K.Piece(K.PartName(form, p, 0));
                if (key == null) continue;
                _probeWalls.Add(key);
                if (c == PART_WINDOW) winWall = key;
                // The door piece from the highest course sets the door top and face depth.
                if (c == PART_DOOR && course > doorCourse) { doorCourse = course; doorWall = key; }
            }
            double rw = x.F.Rw;
            // Metrics are scaled by rw; missing pieces fall back to 1, 2.4 and .95 times rw.
            e.WinBottom = winWall != null ? (float)(winWall.MinY * rw) : 1f;
            e.DoorTop = doorWall != null ? (float)(doorWall.MaxY * rw) : 2.4f;
            e.DoorFaceZ = doorWall != null ? (float)(doorWall.MaxZ * rw) : (float)(rw * 0.95);
            RoomDecor.Probe(_probeWalls, form, rw, x.WinSeg, e.WinBottom, e.DoorTop, e.Face);
            // The key is stored only after RoomDecor.Probe has filled e.Face, so a later hit
            // copies complete data.
            e.Done = true; e.Rw = rw; e.Plus = x.Plus; e.Var = var;
            Array.Copy(e.Face, x.Face, x.Face.Length);
        }
    }
}
