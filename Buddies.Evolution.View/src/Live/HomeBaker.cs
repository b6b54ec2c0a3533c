/*
 * Bakes one dwelling into three reusable mesh builders (lit, glow and wire) held in a shared
 * BakeCtx, and reports its bounds and part layout in a Result. Build resets the builders, copies
 * the dwelling's fields into the context, and loads a neatness byte per part into _parts. It then
 * probes the wall faces and bakes each set part as lit geometry, slightly tilted and followed by
 * its glow twins; unset parts become wire. Floor, cut cap and ornaments follow by stage, and room
 * decor comes last. _parts is written by Build or DevParts and read by SegStands, and CutCap fills
 * _segUp before KeepBySeg reads it, so these instance buffers are reused by every call.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using UnityEngine;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;

namespace Buddies.Evolution.View.Live
{
    public sealed class HomeBaker
    {
        /// <summary>
        /// Furnishes the room interior from the wall-face probe, and is built from the kits given
        /// to the constructor.
        /// </summary>
        private readonly RoomDecor _decor;
        /// <summary>
        /// Static switch shared by every baker. When set, the form cycles with slot % 4, and parts
        /// for a form the dwelling lacks are made up by DevParts.
        /// </summary>
        public static bool DevForms;
        /// <summary>
        /// Context reused by every Build call; its three builders are created once in the
        /// constructor and reset at the start of each build.
        /// </summary>
        public readonly BakeCtx X = new BakeCtx();
        /// <summary>
        /// Gathers wire lanes during one build; it is cleared at the start and patched into the
        /// wire builder after the decor is placed.
        /// </summary>
        private readonly WireLanes _lanes = new WireLanes();
        /// <summary>
        /// Neatness per part, where 0 means the part is not set; at most 64 parts are read, which
        /// matches the 64 bits of the ulong mask.
        /// </summary>
        private readonly byte[] _parts = new byte[64];
        /// <summary>
        /// Scratch list of wall, door and window pieces handed to RoomDecor.Probe.
        /// </summary>
        private readonly List<KitMeshData> _probeWalls = new List<KitMeshData>(48);
        /// <summary>
        /// Standing flag for each of the 8 segments of 45 degrees, written by CutCap and read by
        /// KeepBySeg.
        /// </summary>
        private readonly bool[] _segUp = new bool[8];
        /// <summary>
        /// Keep array for each mesh on this baker, overwritten by each KeepBySeg call for that mesh
        /// rather than reallocated.
        /// </summary>
        private readonly Dictionary<KitMeshData, bool[]> _keep = new Dictionary<KitMeshData, bool[]>();
        /// <summary>Cached segment per triangle for each mesh.</summary>
        static readonly Dictionary<KitMeshData, byte[]> _triSeg = new Dictionary<KitMeshData, byte[]>();

        public HomeBaker(ValeKits kits, KitSet wilds)
        {
            _decor = new RoomDecor(kits, wilds);
            X.Lit = new ValeMeshBuilder("home-lit", true, true, 1);
            X.Glow = new ValeMeshBuilder("home-glow", false, true, 1);
            X.Wire = new ValeMeshBuilder("home-wire", false, true, 2);
        }

        /// <summary>
        /// Caller-held cache of the wall-face probe; ProbeFaces reuses Face while Rw, Plus and Var
        /// still match the current build.
        /// </summary>
        public sealed class Probe
        {
            public bool Done;
            public bool Plus;
            public float WinBottom, DoorTop, DoorFaceZ;
            public double Rw = -1;
            public int Var = -1;
            public readonly double[] Face = new double[11];
        }

        /// <summary>
        /// Output of Build. PartC holds the world centre of each set part and falls back to the
        /// frame centre; parts from index 48 up are not recorded.
        /// </summary>
        public sealed class Result
        {
            public ulong Mask;
            public int Stage;
            public int Form;
            public int SetN;
            public int Things;
            public Vector3 Centre;
            public Vector3 LampPos;
            public float FloorY;
            public float Top;
            public float Rw;
            public Bounds Box;
            public readonly Vector3[] PartC = new Vector3[48];
        }

        /// <summary>
        /// Builds a small tilt and sideways slip about the piece's bounding-box centre, scaled by
        /// how untidy the part is. The amount is clamp((255 - neat) / 215, 0, 1) times knob: neat
        /// 255 gives 0, which returns identity, and any neat of 40 or less gives the full 1. Neat
        /// 147 gives about 0.5. The seeds come from id and p only, so rebuilding a dwelling gives
        /// the same crook.
        /// </summary>
        static M34 Crook(int id, int p, byte neat, KitMeshData k, float knob)
        {
            double a = Math.Max(0, Math.Min(1, (255 - neat) / 215.0)) * knob;
            if (a <= 0.001 || k == null) return M34.Identity();
            uint pb = (uint)(id * 977 + p * 31 + 7);
            double ph = HomeLook.H01(pb, 11) * Math.PI * 2;
            // The tilt is (0.35 + 0.65·h) × 12 degrees, converted to radians and scaled by a; the
            // slip below is at most 0.022 × a, in a direction given by another draw.
            double deg = (0.35 + 0.65 * HomeLook.H01(pb, 13)) * 12 * Math.PI / 180 * a;
            double a2 = HomeLook.H01(pb, 17) * Math.PI * 2;
            double v = 0.022 * a * HomeLook.H01(pb, 19);
            double cx = (k.MinX + k.MaxX) / 2, cy = (k.MinY + k.MaxY) / 2, cz = (k.MinZ + k.MaxZ) / 2;
            M34 spin = M34.TurnAxis(Math.Cos(ph), 0, Math.Sin(ph), deg);
            M34 slip = M34.Translate(cx + Math.Cos(a2) * v, cy, cz + Math.Sin(a2) * v);
            // Read right to left: move the centre to the origin, turn about the horizontal axis at
            // angle ph, then move back with the slip added, so the piece tilts in place instead of
            // swinging about the kit origin.
            slip = slip.Mul(spin);
            return slip.Mul(M34.Translate(-cx, -cy, -cz));
        }

        public void Build(ValeShared v, DwellingView d, ValeWorld W, ValeMath.Terrain T,
                          int slot, int blossoms, bool hung, Rect paintUv, Probe probe, Result res)
        {
            BakeCtx x = X;
            // The builders and lanes still hold the previous dwelling's geometry, so they must be
            // cleared before anything is added.
            HomeLook.Reset(x.Lit); HomeLook.Reset(x.Glow); HomeLook.Reset(x.Wire);
            _lanes.Clear();
            x.Boxed = false;
            x.ThingsDrawn = 0;
            x.V = v;
            x.Index = d.Index;
            x.Id = d.Id;
            x.Slot = slot;
            x.Group = d.Group;
            x.Hue = d.Hue;
            x.Door = d.Door;
            x.Window = d.Window;
            x.Memorial = d.Memorial;
            x.Away = d.Away;
            x.Softness = d.Softness;
            x.Owner = d.Owner;
            x.Blossoms = blossoms;
            x.Hung = hung;
            x.Decor = HomeLook.KDecor;
            x.Form = DevForms ? slot % 4 : d.Form;
            x.F = HomeFrame.Of(W, T, d.X, d.Y, d.Rw, d.Door);
            x.T = T;
            // The ground is sampled out to 3.6 beyond the room radius.
            x.SampleGround(d.Rw + 3.6);
            // Plus holds when the window lies at Hearth.Dir(d.Door + 4), and it selects window
            // segment 2 rather than 6.
            bool plus = d.Window == Hearth.Dir(d.Door + 4);
            x.Plus = plus;
            x.WinSeg = plus ? 2 : 6;
            x.OwnerLight = HomeLook.HueLight(d.Hue);
            x.GroupLight = HomeLook.GroupLight(d.Group);
            x.Tidy = Taste.OfSeed(d.Owner).Order == 0;
            x.PaintUv = paintUv;

            int form = x.Form;
            int np = Hearth.PartCount(form);
            int stage = d.Stage;
            // A dev form that differs from the dwelling's own has no stored parts, so DevParts
            // makes them up and supplies the stage; otherwise the stored bytes are read directly.
            if (DevForms && form != d.Form)
            {
                stage = DevParts(v, d, form, np);
            }
            else for (int p = 0; p < np && p < _parts.Length; p++) _parts[p] = Hearth.PartAt(v, d.Index, p);
            x.Stage = stage;
            // Must run after x.F, x.Group, x.WinSeg and x.Plus are set, because the probe's cache
            // key and the piece variants depend on them.
            ProbeFaces(probe, x, form);

            ulong mask = 0;
            int setN = 0;
            double holeD = HomeLook.DoorWiden(form, d.Rw);
            double holeHalf = HomeLook.DOOR_HALF[form];
            bool wire = HomeLook.KWire > 0.001f;
            float knob = HomeLook.KNeat;
            // Every slot is reset first, so unset or missing parts report the frame centre instead
            // of a value left from an earlier build.
            for (int p2 = 0; p2 < res.PartC.Length; p2++) res.PartC[p2] = x.F.Centre;
            for (int p = 0; p < np && p < _parts.Length; p++)
            {
                Hearth.PartInfo(form, p, out int kind, out int seg, out int course, out _);
                int v0 = HomeLook.VariantOf(form, d.Group, kind, seg, course, x.WinSeg, plus);
                string nm = HomeLook.PartName(form, p, v0);
                KitMeshData k = HomeLook.Piece(nm);
                // A missing variant falls back to the generic piece.
                if (k == null && v0 != 0 && kind != 3) { nm = HomeLook.PartName(form, p, 0); k = HomeLook.Piece(nm); }
                if (k == null) continue;
                // Kinds 1 and 4 get role 2, and role 2 passes 0 in place of 1 to HomeBake.Lit;
                // only door parts (kind 2) get the widened door hole.
                int role = kind == 1 || kind == 4 ? 2 : 1;
                double doorD = kind == 2 ? holeD : 0;
                byte neat = _parts[p];
                // A non-zero byte marks a set part: it sets bit p of the mask, counts toward SetN,
                // and is drawn tilted by its neatness.
                if (neat != 0)
                {
                    mask |= 1UL << p;
                    setN++;
                    M34 crook = Crook(d.Id, p, neat, k, knob);
                    HomeBake.Lit(x, k, crook, true, HomeLook.Code(slot, role, 0), role == 2 ? 0f : 1f,
                        x.Memorial ? 2 : 0, Color.white, 0, doorD, holeHalf, null);
                    if (!x.Memorial) Twins(x, nm, crook, role, doorD, holeHalf, p);
                    // The bounds centre is sent through the same crook used for drawing, so PartC
                    // follows the tilted piece; then the frame maps it from kit space to world.
                    crook.P(((k.MinX + k.MaxX) * 0.5), ((k.MinY + k.MaxY) * 0.5),
                        ((k.MinZ + k.MaxZ) * 0.5), out double px, out double py, out double pz);
                    if (p < res.PartC.Length) res.PartC[p] = x.F.Kit(px, py, pz);
                }
                else if (wire && !x.Memorial)
                {
                    HomeBake.Wire(x, HoloWire.Of(k), M34.Identity(), true,
                        HomeLook.Code(slot, role, 0), Color.white, _lanes);
                }
            }
            string key = HomeForm.KEYS[form];
            // Floor and cut cap are drawn from stage 1 on; the cut cap is drawn only over segments
            // whose walls still stand.
            if (stage >= 1)
            {
                HomeBake.Lit(x, HomeLook.Piece("home_" + key + "_floor"), M34.Identity(), true,
                    HomeLook.Code(slot, 0, 0), 1f, x.Memorial ? 2 : 0, Color.white, 0, 0, 1, null);
                CutCap(x, form, slot);
            }

            // From stage 3 on, a living dwelling gets owner-hued ring and group-hued eye glows
            // plus ornaments; a memorial gets only the lit ornaments.
            if (stage >= 3 && !x.Memorial)
            {
                KitMeshData ring = HomeLook.Piece("home_" + key + "_ring_hue");
                if (ring != null) HomeBake.Glow(x, ring, M34.Identity(), true,
                    HomeLook.Code(slot, 2, 0), x.OwnerLight, 0.11f, 0, 1, null);
                KitMeshData eye = HomeLook.Piece("home_" + key + "_eye_seam");
                if (eye != null) HomeBake.Glow(x, eye, M34.Identity(), true,
                    HomeLook.Code(slot, 2, 0), x.GroupLight, 0.29f, 0, 1, null);
                Ornaments(x, form, slot, holeD, holeHalf, false);
            }
            else if (stage >= 3)
            {
                Ornaments(x, form, slot, holeD, holeHalf, true);
            }
            // The decor reads the face data that ProbeFaces copied into the probe.
            _decor.Furnish(x, probe.Face, probe.WinBottom, probe.DoorTop, probe.DoorFaceZ);
            _lanes.Patch(x.Wire, 0, x.Wire.Count);
            // With nothing boxed, a 2-unit cube at the frame centre is used instead. Expand adds
            // 0.4 to the size, which is 0.2 on each side; Top is read before the top is raised by
            // a further 1.6 for Box.
            Bounds tight = x.Boxed ? x.Box : new Bounds(x.F.Centre, Vector3.one * 2f);
            tight.Expand(new Vector3(0.4f, 0.4f, 0.4f));
            res.Top = tight.max.y;
            tight.max += Vector3.up * 1.6f;
            res.Box = tight;
            res.Mask = mask;
            res.Stage = stage;
            res.Form = form;
            res.SetN = setN;
            res.Things = Hearth.DecorCount(v, d.Index);
            res.Rw = (float)d.Rw;
            res.Centre = x.F.Centre;
            // The lamp point is kept in kit space in the context and is mapped to world through
            // the frame.
            res.LampPos = x.F.Local(x.LampKit.x, x.LampKit.y, x.LampKit.z);
            res.FloorY = (float)x.F.Gy;
        }

        /// <summary>The glow twins of a set part: hue, seam, glow and pane-glow pieces under the
        ///     same transform.</summary>
        static void Twins(BakeCtx x, string nm, M34 m, int role, double doorD, double doorHalf, int p)
        {
            // Phases step by 0.618034 mod 1, so neighbouring parts land far apart: p = 1, 2, 3
            // give 0.618, 0.236 and 0.854.
            float phase = p * 0.618034f % 1f;
            KitMeshData hue = HomeLook.Piece(nm + "_hue");
            if (hue != null) HomeBake.Glow(x, hue, m, true, HomeLook.Code(x.Slot, role, 0), x.OwnerLight,
                phase, doorD, doorHalf, null);
            KitMeshData seam = HomeLook.Piece(nm + "_seam");
            if (seam != null) HomeBake.Glow(x, seam, m, true, HomeLook.Code(x.Slot, role, 0), x.GroupLight,
                phase, doorD, doorHalf, null);
            KitMeshData glow = HomeLook.Piece(nm + "_glow");
            if (glow != null) HomeBake.Glow(x, glow, m, true, HomeLook.Code(x.Slot, role, 0), Color.white,
                phase, doorD, doorHalf, null);
            KitMeshData pane = HomeLook.Piece(nm + "_pane_glow");
            // The pane glow is the only twin passed 1 as the last Code argument; the others pass
            // 0.
            if (pane != null) HomeBake.Glow(x, pane, m, true, HomeLook.Code(x.Slot, role, 1), Color.white,
                phase, doorD, doorHalf, null);
        }

        /// <summary>
        /// Draws the group and form ornaments. Names containing "_roof" get role 2, and only
        /// "_iris" names take the door widening. TwinOf 0 draws lit geometry; 1, 2 and any other
        /// value draw glow in owner hue, group hue and white, and memorials skip all glow. Phases
        /// step by 0.37 mod 1, so i = 3 gives 0.11.
        /// </summary>
        static void Ornaments(BakeCtx x, int form, int slot, double doorD, double doorHalf, bool memorial)
        {
            string[] names = HomeLook.Ornaments(x.Group, form);
            for (int i = 0; i < names.Length; i++)
            {
                string nm = names[i];
                KitMeshData k = HomeLook.Piece(nm);
                if (k == null) continue;
                int role = nm.IndexOf("_roof", StringComparison.Ordinal) >= 0 ? 2 : 1;
                double dD = nm.IndexOf("_iris", StringComparison.Ordinal) >= 0 ? doorD : 0;
                int twin = HomeLook.TwinOf(nm);
                float phase = i * 0.37f % 1f;
                if (twin == 0)
                {
                    HomeBake.Lit(x, k, M34.Identity(), true, HomeLook.Code(slot, role, 0),
                        role == 2 ? 0f : 0.8f, memorial ? 2 : 0, Color.white, 0, dD, doorHalf, null);
                    if (!memorial && HomeLook.IsVent(nm))
                    {
                        // A vent's top centre in world space, with the ember blob raised 1.2 above
                        // it.
                        Vector3 p = x.F.Kit((k.MinX + k.MaxX) / 2, k.MaxY, (k.MinZ + k.MaxZ) / 2);
                        Vector4 ember = ThreeCol.Hex("#ff9a40");
                        HomeLook.Blob(x.Glow, p + Vector3.up * 1.2f, 1.3f,
                            new Color(ember.x * .55f, ember.y * .55f, ember.z * .55f, .55f),
                            HomeLook.Code(slot, 2, 3), 10);
                    }
                }
                else if (memorial) { }
                else if (twin == 1)
                    HomeBake.Glow(x, k, M34.Identity(), true, HomeLook.Code(slot, role, 0), x.OwnerLight,
                        phase, dD, doorHalf, null);
                else if (twin == 2)
                    HomeBake.Glow(x, k, M34.Identity(), true, HomeLook.Code(slot, role, 2), x.GroupLight,
                        phase, dD, doorHalf, null);
                else
                    HomeBake.Glow(x, k, M34.Identity(), true, HomeLook.Code(slot, role, 2), Color.white,
                        phase, dD, doorHalf, null);
            }
        }

        /// <summary>
        /// Returns early when the form has no cap pieces or no segment stands; otherwise the
        /// per-triangle keep flags are passed along, so only cap triangles over standing segments
        /// are drawn.
        /// </summary>
        void CutCap(BakeCtx x, int form, int slot)
        {
            KitMeshData cap = HomeLook.Piece("cut_cap_" + HomeForm.KEYS[form]);
            KitMeshData capG = HomeLook.Piece("cut_cap_" + HomeForm.KEYS[form] + "_glow");
            if (cap == null && capG == null) return;
            bool any = false;
            for (int s = 0; s < 8; s++) { _segUp[s] = SegStands(form, s); any |= _segUp[s]; }
            if (!any) return;
            if (cap != null) HomeBake.Lit(x, cap, M34.Identity(), true,
                HomeLook.Code(slot, 3, 0), 0.4f, 0, Color.white, 0, 0, 1, KeepBySeg(cap));
            if (capG != null) HomeBake.Glow(x, capG, M34.Identity(), true,
                HomeLook.Code(slot, 3, 0), Color.white, 0.50f, 0, 1, KeepBySeg(capG));
        }

        /// <summary>Whether a segment's wall still stands.</summary>
        bool SegStands(int form, int s)
        {
            // A segment stands if it has a set door part (for segment 0 only) or a set wall part
            // on the form's solid course. In form 1, a set course-0 wall at seg also holds up
            // segment seg - 1, so seg 0 props segments 0 and 7.
            int np = Hearth.PartCount(form);
            for (int p = 0; p < np && p < _parts.Length; p++)
            {
                if (_parts[p] == 0) continue;
                Hearth.PartInfo(form, p, out int kind, out int seg, out int course, out _);
                if (s == 0 && kind == 2) return true;
                if (kind == 0 && seg == s
                    && course == Hearth.SOLID_COURSE[form]) return true;
                if (kind == 0 && form == 1 && course == 0
                    && (seg == s || seg == (s + 1) % 8)) return true;
            }
            return false;
        }

        /// <summary>Keep flags per triangle by segment; the per-mesh segment table and the keep
        ///     array are cached.</summary>
        bool[] KeepBySeg(KitMeshData k)
        {
            // The segment table is static and keyed by mesh, so it is shared by all bakers and
            // built once per mesh. Each triangle's centroid angle atan2(z, x) in degrees, minus
            // 67.5, picks a 45-degree bin: a centroid at x 0, z 1 gives 90 - 67.5 = 22.5, which is
            // bin 0.
            if (!_triSeg.TryGetValue(k, out byte[] g))
            {
                int tn = k.TriCount;
                g = new byte[tn];
                float[] pos = k.Pos; int[] tri = k.Tri;
                for (int ti = 0; ti < tn; ti++)
                {
                    int i0 = tri[ti * 3] * 3, i1 = tri[ti * 3 + 1] * 3, i2 = tri[ti * 3 + 2] * 3;
                    double cx = (pos[i0] + pos[i1] + pos[i2]) / 3;
                    double tu = Math.Atan2((pos[i0 + 2] + pos[i1 + 2] + pos[i2 + 2]) / 3, cx)
                        * 180 / Math.PI - 67.5;
                    // The C# remainder keeps the sign of the dividend, so 360 is added before the
                    // second remainder: -67.5 becomes 292.5, which is bin 6.
                    tu = ((tu % 360) + 360) % 360;
                    // Min(7) keeps a value that rounds up to exactly 360 inside the 8 bins.
                    g[ti] = (byte)Math.Min(7, (int)(tu / 45));
                }
                _triSeg[k] = g;
            }
            if (!_keep.TryGetValue(k, out bool[] keep))
            {
                keep = new bool[g.Length];
                _keep[k] = keep;
            }
            // The flags are refreshed from _segUp on every call, so the returned array holds only
            // until the next call for the same mesh.
            for (int ti = 0; ti < g.Length; ti++) keep[ti] = _segUp[g[ti]];
            return keep;
        }

        /// <summary>Dev: fills the part list for a form the dwelling doesn't have, at the
        ///     dwelling's share of set parts and its average neatness. Returns the stage.</summary>
        int DevParts(ValeShared v, DwellingView d, int form, int np)
        {
            // Neatness is the mean over set parts, clamped to 1..255 so made-up parts always count
            // as set, or 200 when none are set.
            int present = 0, sum = 0;
            for (int p = 0; p < d.Parts; p++)
            {
                byte nb = Hearth.PartAt(v, d.Index, p);
                if (nb == 0) continue;
                present++;
                sum += nb;
            }
            byte neat = (byte)(present > 0 ? Math.Max(1, Math.Min(255, sum / present)) : 200);
            var sub = new Dwelling { Id = d.Id, Form = form, Door = d.Door, Window = d.Window,
                Part = new byte[np] };
            // The stored share of set parts is carried over: 10 of 20 parts set, with np 30, gives
            // a target of 15.
            int target = d.Parts > 0 ? (int)Math.Round((double)np * present / d.Parts) : 0;
            // Adds parts one at a time from Hearth.Asked with a seed that changes each step, and
            // stops after 200 tries, on a negative answer or once the target is met.
            for (int i = 0; i < 200 && Hearth.PartsSet(sub) < target; i++)
            {
                int bone = Hearth.Asked(sub, (uint)(d.Id * 7919 + i));
                if (bone < 0) break;
                sub.Part[bone] = neat;
            }
            for (int p = 0; p < np && p < _parts.Length; p++) _parts[p] = sub.Part[p];
            return Hearth.StageOf(form, sub.Part);
        }

        /// <summary>Probes the wall faces once per key, then serves them from the cache.</summary>
        void ProbeFaces(Probe e, BakeCtx x, int form)
        {
            int fillVar = HomeLook.VariantOf(form, x.Group, 2, 0, 0, x.WinSeg, x.Plus);
            int variant = fillVar * 8 + form;
            // The cache hits only when the radius matches within 1e-6, Plus matches and the
            // variant (fill variant × 8 + form) matches; a hit skips the whole piece walk below.
            if (e.Done && Math.Abs(e.Rw - x.F.Rw) < 1e-6 && e.Plus == x.Plus && e.Var == variant)
            {
                Array.Copy(e.Face, x.Face, x.Face.Length);
                return;
            }
            _probeWalls.Clear();
            int wallParts = Hearth.PartCount(form);
            KitMeshData winPart = null, doorPart = null;
            int bestCourse = -1;
            for (int p = 0; p < wallParts; p++)
            {
                Hearth.PartInfo(form, p, out int pkind, out int pseg, out int pcourse, out _);
                // Only walls (kind 0), doors (kind 2) and windows (kind 3) are probed. The window
                // is the last kind-3 piece, and the door is the kind-2 piece on the highest
                // course, the first one winning ties.
                if (pkind != 0 && pkind != 2 && pkind != 3) continue;
                int pv = HomeLook.VariantOf(form, x.Group, pkind, pseg, pcourse, x.WinSeg, x.Plus);
                KitMeshData pk = HomeLook.Piece(HomeLook.PartName(form, p, pv));
                if (pk == null && pv != 0 && pkind != 3) pk = HomeLook.Piece(HomeLook.PartName(form, p, 0));
                if (pk == null) continue;
                _probeWalls.Add(pk);
                if (pkind == 3) winPart = pk;
                if (pkind == 2 && pcourse > bestCourse)
                { bestCourse = pcourse; doorPart = pk; }
            }
            double rw = x.F.Rw;
            // Kit heights are scaled by the room radius. Without a window or door the defaults are
            // 1, 2.4 and 0.95 × radius.
            e.WinBottom = winPart != null ? (float)(winPart.MinY * rw) : 1f;
            e.DoorTop = doorPart != null ? (float)(doorPart.MaxY * rw) : 2.4f;
            e.DoorFaceZ = doorPart != null ? (float)(doorPart.MaxZ * rw) : (float)(rw * 0.95);
            RoomDecor.Probe(_probeWalls, form, rw, x.WinSeg, e.WinBottom, e.DoorTop, e.Face);
            // The key is stored only after RoomDecor.Probe has filled Face, so an interrupted
            // probe is not reused.
            e.Done = true;
            e.Rw = rw;
            e.Plus = x.Plus;
            e.Var = variant;
            Array.Copy(e.Face, x.Face, x.Face.Length);
        }
    }
}
