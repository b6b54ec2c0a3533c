using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// THE HEARTH: the vale's homes. A grown buddy that knows building founds a home (a den when
    /// it does not) and raises it piece by piece from the materials it fetches: the wall courses
    /// round the eight sides (the door side and a window), the roof, the cap. A finished home gets
    /// a bed and things on its shelves, sills, hooks and floor; friends visit and bring gifts, a
    /// home whose owner died becomes a memorial that blossoms while it is tended. Beside the homes
    /// stand the practice huts where beginners learn, and the commons with its fire.
    ///
    /// THE SHAPE. A home is an octagon of radius Rw around (X, Y) whose side 0 faces Door on the
    /// 16-step compass (<see cref="DX16"/>, <see cref="DY16"/>); side s faces Door + 2s and runs
    /// between the vertices at Door + 2s - 1 and Door + 2s + 1. The window sits on side 2 or 6
    /// (Window is Door + 4 or Door - 4).
    /// </summary>
    public static partial class Hearth
    {
        /// <summary>The 16-step compass: step d points at d * 22.5 degrees.</summary>
        public static readonly double[] DX16 = new double[16], DY16 = new double[16];

        /// <summary>Every form's parts, in build order (the wall courses round the sides, the
        /// door's frame, the window, the roof, the cap). A part stands once its supports do.</summary>
        public static readonly PartDef[][] PARTS;
        /// <summary>Every form's furnishing slots.</summary>
        public static readonly SlotDef[][] SLOTS;
        /// <summary>The wall course whose piece makes a side read as solid.</summary>
        public static readonly int[] SOLID_COURSE = { 1, 0, 1, 0 };
        /// <summary>Wall courses per form: the cabin and the cottage three, the dome and the mound two.</summary>
        static readonly int[] COURSES = { 3, 2, 3, 2 };
        /// <summary>The roof's material per form: thatch, and stone on the mound.</summary>
        static readonly int[] ROOF_MAT = { 14, 14, 14, 15 };
        const int MAT_STICK = 13, MAT_LEAF = 14;
        /// <summary>The decor kinds a home keeps: the soft things and the treasures, and the
        /// materials a made thing is patterned from.</summary>
        static readonly int[] DECOR_KINDS = { 8, 11, 13, 14, 15, 17, 18, 19 };
        /// <summary>cos(22.5 degrees): a side's middle lies this far out, per unit of Rw.</summary>
        const double SIDE_MID = 0.9238795325112867;
        /// <summary>Foot sources of home walls start here (home index * 8 + side).</summary>
        const int FOOT_SRC = 0;

        static Hearth()
        {
            for (int d = 0; d < 16; d++)
            {
                DX16[d] = Math.Cos(d * Math.PI / 8);
                DY16[d] = Math.Sin(d * Math.PI / 8);
            }
            PARTS = new PartDef[HomeForm.COUNT][];
            SLOTS = new SlotDef[HomeForm.COUNT][];
            for (int f = 0; f < HomeForm.COUNT; f++) { PARTS[f] = MakeParts(f); SLOTS[f] = MakeSlots(f); }
        }

        static PartDef[] MakeParts(int form)
        {
            var parts = new List<PartDef>();
            int courses = COURSES[form], main = HomeForm.MAIN[form];
            var wallAt = new int[8, courses];
            for (int c = 0; c < courses; c++)
                for (int s = 0; s < 8; s++)
                {
                    // Side 0 is the door: its courses are the door's frame.
                    int role = s == 0 ? PartRole.DOOR : PartRole.WALL;
                    int[] sup = c == 0 ? new int[0] : new[] { wallAt[s, c - 1] };
                    wallAt[s, c] = parts.Count;
                    parts.Add(new PartDef { Role = role, Seg = s, Course = c, Mat = main, Supports = sup });
                }
            // The window: a pane set into side 2 once its lower courses stand.
            parts.Add(new PartDef { Role = PartRole.WINDOW, Seg = 2, Course = Math.Min(1, courses - 1), Mat = main, Supports = new[] { wallAt[2, Math.Min(1, courses - 1)] } });
            var roofs = new int[8];
            for (int s = 0; s < 8; s++)
            {
                roofs[s] = parts.Count;
                parts.Add(new PartDef { Role = PartRole.ROOF, Seg = s, Course = courses, Mat = ROOF_MAT[form], Supports = new[] { wallAt[s, courses - 1] } });
            }
            parts.Add(new PartDef { Role = PartRole.CAP, Seg = 0, Course = courses + 1, Mat = ROOF_MAT[form], Supports = roofs });
            return parts.ToArray();
        }

        static SlotDef[] MakeSlots(int form)
        {
            var slots = new List<SlotDef>();
            // side, along the side, in from the wall (units), height, group
            void Add(int kind, int seg, double t, double inset, double h, int group)
            {
                int idx = 0;
                for (int i = 0; i < slots.Count; i++) if (slots[i].Group == group) idx++;
                slots.Add(new SlotDef { Kind = kind, Seg = seg, T = t, In = inset, H = h, Group = group, Idx = idx });
            }
            Add(SlotKind.LINTEL, 0, 0.5, 0.15, 2.2, 0);          // over the door: the place of honour
            Add(SlotKind.BED, 4, 0.5, 0.9, 0.25, 1);             // the bed's base, opposite the door
            Add(SlotKind.BED, 4, 0.5, 0.9, 0.45, 1);             // what softens it
            Add(SlotKind.SILL, 2, 0.5, 0.2, 1.0, 2);             // under the window
            Add(SlotKind.SHELF, 3, 0.35, 0.3, 1.3, 3);
            Add(SlotKind.SHELF, 5, 0.65, 0.3, 1.3, 3);
            Add(SlotKind.FLOOR, 1, 0.5, 1.1, 0, 4);
            Add(SlotKind.FLOOR, 7, 0.5, 1.1, 0, 4);
            Add(SlotKind.FLOOR, 6, 0.5, 1.2, 0, 4);
            // A dome's leaf walls hold no hooks; the stone-built forms carry an extra shelf.
            if (form != HomeForm.DOME) { Add(SlotKind.HOOK, 3, 0.75, 0.15, 1.7, 5); Add(SlotKind.HOOK, 5, 0.25, 0.15, 1.7, 5); }
            if (form == HomeForm.COTTAGE || form == HomeForm.MOUND) Add(SlotKind.SHELF, 6, 0.5, 0.3, 1.5, 3);
            return slots.ToArray();
        }

        /// <summary>A compass step brought into 0..15.</summary>
        public static int Dir(int d) { return ((d % 16) + 16) % 16; }

        public static bool Faulted(ValeShared v) { return v != null && v.Hearth != null && v.Hearth.Disabled; }

        public static HearthLife LifeOf(Sim sim) { return sim.Hearth ?? (sim.Hearth = new HearthLife()); }

        /// <summary>A per-vale hash of a resident, a round and a salt: the hearth's every
        /// chance is read from it, so nobody's random stream moves.</summary>
        public static uint HS(ValeShared v, Sim r, long round, long salt)
        {
            HearthState hs = v != null ? v.Hearth : null;
            uint b;
            if (hs != null && hs.BaseSet) b = hs.Base;
            else
            {
                b = Rng.SeedInt(v != null ? v.Seed ?? "" : "", HearthTune.SEED_OFFSET) ^ HearthTune.SALT;
                if (hs != null) { hs.Base = b; hs.BaseSet = true; }
            }
            uint who = r != null ? Rng.Fnv1a(r.GenomeSeed ?? "") : 0u;
            return Rng.Fmix32(b ^ Rng.Fmix32(who ^ unchecked((uint)round * 2654435761u)) ^ unchecked((uint)salt * 40503u));
        }

        // ------------------------------------------------------------------ the homes

        public static int HomeCount(ValeShared v) { return v != null && v.Hearth != null ? v.Hearth.Homes.Count : 0; }

        public static Dwelling HomeById(ValeShared v, int id)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || id < 0) return null;
            for (int i = 0; i < hs.Homes.Count; i++) if (hs.Homes[i].Id == id) return hs.Homes[i];
            return null;
        }

        static int IndexOfHome(HearthState hs, Dwelling d)
        {
            for (int i = 0; i < hs.Homes.Count; i++) if (hs.Homes[i] == d) return i;
            return -1;
        }

        /// <summary>The home this life owns in its vale, or null.</summary>
        public static Dwelling HomeOfSim(Sim sim)
        {
            ValeShared v = sim != null && sim.World != null ? sim.World.Shared : null;
            if (v == null || v.Hearth == null || sim.Hearth == null || sim.Hearth.HomeId < 0) return null;
            Dwelling d = HomeById(v, sim.Hearth.HomeId);
            return d != null && d.Owner == sim.GenomeSeed ? d : null;
        }

        /// <summary>The id of the home this life owns, -1 for none.</summary>
        public static int HomeOf(Sim sim)
        {
            Dwelling d = HomeOfSim(sim);
            return d != null ? d.Id : -1;
        }

        /// <summary>A read of home i for the views.</summary>
        public static bool HomeAt(ValeShared v, int i, out DwellingView d)
        {
            d = default(DwellingView);
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || i < 0 || i >= hs.Homes.Count) return false;
            Dwelling h = hs.Homes[i];
            Sim owner = OwnerIn(v, h);
            d.Id = h.Id; d.Index = i; d.Form = h.Form; d.Group = h.Group; d.Hue = h.Hue; d.Door = h.Door; d.Window = h.Window;
            d.Stage = h.Stage; d.Parts = h.Part.Length; d.PartsSet = PartsSet(h); d.DecorCount = h.Decor.Count;
            d.Softness = Softness(h); d.Nights = h.Nights; d.Guests = h.Guests; d.Stamp = h.Stamp;
            d.X = h.X; d.Y = h.Y; d.Rw = h.Rw; d.Owner = h.Owner; d.Memorial = h.Memorial;
            d.Away = owner == null && !h.Memorial;
            d.OwnerHome = owner != null && owner.World != null && Inside(v, h, owner.World.X, owner.World.Y);
            d.Lit = d.OwnerHome && h.Stage >= HomeStage.FINISHED && Wilds.Night(v);
            d.Done = h.Done; d.Den = h.Den;
            return true;
        }

        // The owner, when it lives in the vale now.
        static Sim OwnerIn(ValeShared v, Dwelling h)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r != null && r.GenomeSeed == h.Owner && r.World != null && r.World.Shared == v) return r;
            }
            return null;
        }

        static int Softness(Dwelling h)
        {
            int s = 0;
            for (int i = 0; i < h.Decor.Count; i++) s += HearthTune.Soft(h.Decor[i].Kind);
            return s;
        }

        /// <summary>Raised whenever walls rise or move; views rebuild a home whose stamp fell behind.</summary>
        public static int WallsStamp(ValeShared v) { return v != null && v.Hearth != null ? v.Hearth.WallsStamp : 0; }

        /// <summary>A home changed (a piece, a thing placed): its views and records refresh.</summary>
        public static void Touch(ValeShared v, Dwelling home)
        {
            if (home == null) return;
            home.Stamp++;
            if (v != null && v.Hearth != null) v.Hearth.WallsStamp++;
        }

        // ------------------------------------------------------------------ parts

        public static int PartCount(int form) { return form >= 0 && form < PARTS.Length ? PARTS[form].Length : 0; }

        public static void PartInfo(int form, int part, out int role, out int seg, out int course, out int mat)
        {
            role = seg = course = mat = -1;
            if (form < 0 || form >= PARTS.Length || part < 0 || part >= PARTS[form].Length) return;
            PartDef p = PARTS[form][part];
            role = p.Role; seg = p.Seg; course = p.Course; mat = p.Mat;
        }

        /// <summary>Part p of home i: 0 not set, else the neatness it was set with.</summary>
        public static byte PartAt(ValeShared v, int index, int part)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || index < 0 || index >= hs.Homes.Count) return 0;
            byte[] p = hs.Homes[index].Part;
            return part >= 0 && part < p.Length ? p[part] : (byte)0;
        }

        public static int PartsSet(Dwelling d)
        {
            if (d == null || d.Part == null) return 0;
            int n = 0;
            for (int i = 0; i < d.Part.Length; i++) if (d.Part[i] != 0) n++;
            return n;
        }

        /// <summary>How far a home stands: its walls and door all set (WALLS), its roof too
        /// (ROOF), every part (FINISHED).</summary>
        public static int StageOf(int form, byte[] part)
        {
            if (form < 0 || form >= PARTS.Length || part == null) return HomeStage.PLAN;
            PartDef[] defs = PARTS[form];
            bool walls = true, roof = true, all = true;
            for (int i = 0; i < defs.Length; i++)
            {
                bool set = i < part.Length && part[i] != 0;
                if (set) continue;
                all = false;
                if (defs[i].Role == PartRole.WALL || defs[i].Role == PartRole.DOOR) walls = false;
                if (defs[i].Role == PartRole.ROOF) roof = false;
            }
            if (all) return HomeStage.FINISHED;
            if (walls && roof) return HomeStage.ROOF;
            return walls ? HomeStage.WALLS : HomeStage.PLAN;
        }

        /// <summary>The part a home asks for next: one not yet set whose supports all stand,
        /// the lowest course first, chosen among those by the seed; -1 when none can go up.</summary>
        public static int Asked(Dwelling d, uint seed)
        {
            if (d == null || d.Form < 0 || d.Form >= PARTS.Length || d.Part == null) return -1;
            PartDef[] defs = PARTS[d.Form];
            int low = int.MaxValue, n = 0;
            for (int i = 0; i < defs.Length && i < d.Part.Length; i++)
                if (d.Part[i] == 0 && Supported(d, defs[i]) && defs[i].Course < low) low = defs[i].Course;
            if (low == int.MaxValue) return -1;
            for (int i = 0; i < defs.Length && i < d.Part.Length; i++)
                if (d.Part[i] == 0 && Supported(d, defs[i]) && defs[i].Course == low) n++;
            int pick = (int)(seed % (uint)n);
            for (int i = 0; i < defs.Length && i < d.Part.Length; i++)
                if (d.Part[i] == 0 && Supported(d, defs[i]) && defs[i].Course == low && pick-- == 0) return i;
            return -1;
        }

        static bool Supported(Dwelling d, PartDef p)
        {
            if (p.Supports == null) return true;
            for (int k = 0; k < p.Supports.Length; k++)
            {
                int s = p.Supports[k];
                if (s < 0 || s >= d.Part.Length || d.Part[s] == 0) return false;
            }
            return true;
        }

        /// <summary>Where a builder stands to set part p: outside the part's side, just past
        /// the wall (inside the room for the cap).</summary>
        public static void PartStand(ValeShared v, Dwelling home, int part, out double x, out double y)
        {
            x = home != null ? home.X : 0.5; y = home != null ? home.Y : 0.5;
            if (v == null || home == null || home.Form < 0 || home.Form >= PARTS.Length || part < 0 || part >= PARTS[home.Form].Length) return;
            PartDef p = PARTS[home.Form][part];
            if (p.Role == PartRole.CAP) return;
            int d = Dir(home.Door + 2 * p.Seg);
            double r = (home.Rw * SIDE_MID + HearthTune.WALL_T + HearthTune.PART_STAND_U + World2DFoot.BuddyROf(v)) / v.Span;
            x = World2D.ClampWall(home.X + DX16[d] * r);
            y = World2D.ClampWall(home.Y + DY16[d] * r);
        }

        // Whether side s of a home stands solid (its solid course set; the door side never).
        static bool SideSolid(Dwelling d, int s)
        {
            if (d.Den != DenKind.NONE || d.Form < 0 || d.Form >= PARTS.Length) return false;
            PartDef[] defs = PARTS[d.Form];
            for (int i = 0; i < defs.Length && i < d.Part.Length; i++)
                if (defs[i].Seg == s && defs[i].Course == SOLID_COURSE[d.Form] && (defs[i].Role == PartRole.WALL || defs[i].Role == PartRole.DOOR))
                    return d.Part[i] != 0;
            return false;
        }

        // ------------------------------------------------------------------ slots

        public static int SlotCount(int form) { return form >= 0 && form < SLOTS.Length ? SLOTS[form].Length : 0; }

        public static SlotDef SlotOf(int form, int slot)
        {
            if (form < 0 || form >= SLOTS.Length || slot < 0 || slot >= SLOTS[form].Length) return default(SlotDef);
            return SLOTS[form][slot];
        }

        /// <summary>The place of honour: over the door.</summary>
        public static bool Honour(int form, int slot) { return SlotOf(form, slot).Kind == SlotKind.LINTEL && SlotCount(form) > slot; }

        /// <summary>The bed's base (leaves go there); the bed's other slot takes something soft.</summary>
        public static bool BedBase(int form, int slot)
        {
            if (form < 0 || form >= SLOTS.Length || slot < 0 || slot >= SLOTS[form].Length) return false;
            SlotDef s = SLOTS[form][slot];
            return s.Kind == SlotKind.BED && s.Idx == 0;
        }

        /// <summary>A slot's place on the floor plan, in unit space.</summary>
        public static void SlotPos(ValeShared v, Dwelling home, int slot, out double x, out double y)
        {
            x = home != null ? home.X : 0.5; y = home != null ? home.Y : 0.5;
            if (v == null || home == null || slot < 0 || slot >= SlotCount(home.Form)) return;
            SlotDef s = SLOTS[home.Form][slot];
            int a = Dir(home.Door + 2 * s.Seg - 1), b = Dir(home.Door + 2 * s.Seg + 1);
            double px = DX16[a] + (DX16[b] - DX16[a]) * s.T, py = DY16[a] + (DY16[b] - DY16[a]) * s.T;
            double len = Math.Sqrt(px * px + py * py);
            double r = Math.Max(0, home.Rw * len - HearthTune.WALL_T - s.In);
            if (len > 0) { px /= len; py /= len; }
            x = home.X + px * r / v.Span;
            y = home.Y + py * r / v.Span;
        }

        /// <summary>Where the bed lies: against the side opposite the door.</summary>
        public static void BedPoint(ValeShared v, Dwelling home, out double x, out double y)
        {
            x = home != null ? home.X : 0.5; y = home != null ? home.Y : 0.5;
            if (v == null || home == null) return;
            if (home.Den != DenKind.NONE) return;
            double room = Math.Max(0, home.Rw * SIDE_MID - 0.95 - 0.30);
            int back = Dir(home.Door + 8);
            x = home.X + DX16[back] * room / v.Span;
            y = home.Y + DY16[back] * room / v.Span;
        }

        /// <summary>A finished home's bed is made when a soft thing lies on its base.</summary>
        static bool BedMade(Dwelling home)
        {
            if (home == null) return false;
            if (home.Den != DenKind.NONE) return true;
            if (home.Stage < HomeStage.FINISHED) return false;
            for (int i = 0; i < home.Decor.Count; i++) if (BedBase(home.Form, home.Decor[i].Slot)) return true;
            return false;
        }

        /// <summary>Whether this life lies in its bed in this home.</summary>
        public static bool InBed(ValeShared v, Dwelling home, Sim sim)
        {
            if (v == null || home == null || sim == null || sim.World == null || !BedMade(home)) return false;
            if (!Inside(v, home, sim.World.X, sim.World.Y)) return false;
            BedPoint(v, home, out double bx, out double by);
            return World2D.DistU(v.Span, sim.World.X, sim.World.Y, bx, by) <= HearthTune.BED_U;
        }

        // ------------------------------------------------------------------ decor

        public static bool DecorKind(int kind) { return Array.IndexOf(DECOR_KINDS, kind) >= 0; }

        public static int DecorCount(ValeShared v, int index)
        {
            HearthState hs = v != null ? v.Hearth : null;
            return hs == null || index < 0 || index >= hs.Homes.Count ? 0 : hs.Homes[index].Decor.Count;
        }

        public static bool DecorAt(ValeShared v, int index, int i, ref DecorView d)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || index < 0 || index >= hs.Homes.Count) return false;
            Dwelling h = hs.Homes[index];
            if (i < 0 || i >= h.Decor.Count) return false;
            DecorItem x = h.Decor[i];
            d.Kind = x.Kind; d.Var = x.Var; d.Hue = x.Hue; d.Slot = x.Slot; d.Tick = x.Tick;
            d.ByKind = string.IsNullOrEmpty(x.By) || x.By == h.Owner ? DecorBy.OWN : x.By == "curator" ? DecorBy.OPERATOR : DecorBy.FRIEND;
            return true;
        }

        /// <summary>The memorial's blossoms still fresh.</summary>
        public static int MemorialBlossoms(ValeShared v, int index)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || index < 0 || index >= hs.Homes.Count) return 0;
            Dwelling h = hs.Homes[index];
            if (!h.Memorial) return 0;
            int n = 0;
            for (int i = 0; i < h.Blossoms.Count; i++) if (v.Tick - h.Blossoms[i] < HearthTune.BLOSSOM_FADE) n++;
            return n;
        }

        // ------------------------------------------------------------------ inside and out

        /// <summary>Whether (x, y) lies within a home's walls (a den: within its hollow).</summary>
        public static bool Inside(ValeShared v, Dwelling home, double x, double y)
        {
            if (v == null || home == null) return false;
            double d = World2D.DistU(v.Span, x, y, home.X, home.Y);
            if (home.Den != DenKind.NONE) return d <= home.Rw * 0.6;
            if (home.Stage < HomeStage.WALLS && PartsSet(home) == 0) return false;
            return d <= home.Rw * SIDE_MID - HearthTune.WALL_T;
        }

        /// <summary>The index of the home whose walls hold (x, y); -1 outside every home.</summary>
        public static int InsideIndex(ValeShared v, double x, double y)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null) return -1;
            for (int i = 0; i < hs.Homes.Count; i++) if (Inside(v, hs.Homes[i], x, y)) return i;
            return -1;
        }

        /// <summary>The id of the home whose walls hold (x, y); -1 outside every home.</summary>
        public static int InsideHome(ValeShared v, double x, double y)
        {
            int i = InsideIndex(v, x, y);
            return i < 0 ? -1 : v.Hearth.Homes[i].Id;
        }

        /// <summary>The door's two points: just outside it, and just inside.</summary>
        public static void DoorPoints(ValeShared v, Dwelling home, out double ox, out double oy, out double ix, out double iy)
        {
            ox = ix = home != null ? home.X : 0.5; oy = iy = home != null ? home.Y : 0.5;
            if (v == null || home == null) return;
            int d = Dir(home.Door);
            double mid = home.Rw * SIDE_MID;
            double ro = (mid + HearthTune.DOOR_OUT_U) / v.Span, ri = Math.Max(0, mid - HearthTune.DOOR_IN_U) / v.Span;
            ox = World2D.ClampWall(home.X + DX16[d] * ro); oy = World2D.ClampWall(home.Y + DY16[d] * ro);
            ix = home.X + DX16[d] * ri; iy = home.Y + DY16[d] * ri;
        }

        /// <summary>A walker bound into or out of a home goes by its door: its target becomes
        /// the door's near side until it stands there, then the far side.</summary>
        public static void DoorWay(ValeShared v, World w, ref double tx, ref double ty)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || w == null) return;
            int here = InsideIndex(v, w.X, w.Y), there = InsideIndex(v, tx, ty);
            if (here == there) return;
            // Leaving first, then entering.
            Dwelling h = hs.Homes[here >= 0 ? here : there];
            if (h.Den != DenKind.NONE || h.Stage < HomeStage.WALLS) return;
            DoorPoints(v, h, out double ox, out double oy, out double ix, out double iy);
            double reach = 0.8;
            if (here >= 0)
            {
                if (World2D.DistU(v.Span, w.X, w.Y, ix, iy) > reach) { tx = ix; ty = iy; }
                else { tx = ox; ty = oy; }
            }
            else
            {
                if (World2D.DistU(v.Span, w.X, w.Y, ox, oy) > reach) { tx = ox; ty = oy; }
                else { tx = ix; ty = iy; }
            }
        }

        /// <summary>How far (x, y) lies from a home's doorway: the path from just inside its
        /// door to a stride beyond the step.</summary>
        public static double DoorWayDist(ValeShared v, Dwelling home, double x, double y)
        {
            if (v == null || home == null) return double.MaxValue;
            if (home.Den != DenKind.NONE) return World2D.DistU(v.Span, x, y, home.X, home.Y);
            DoorPoints(v, home, out double ox, out double oy, out double ix, out double iy);
            int d = Dir(home.Door);
            double fx = ox + DX16[d] * 2.0 / v.Span, fy = oy + DY16[d] * 2.0 / v.Span;
            double ax = ix, ay = iy, dx = fx - ax, dy = fy - ay, l2 = dx * dx + dy * dy;
            double t = l2 > 0 ? ((x - ax) * dx + (y - ay) * dy) / l2 : 0;
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            return World2D.DistU(v.Span, x, y, ax + dx * t, ay + dy * t);
        }

        /// <summary>Ground a home, a hut or the commons holds (within pad units of it).</summary>
        public static bool Claimed(ValeShared v, double x, double y, double pad)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null) return false;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (World2D.DistU(v.Span, x, y, h.X, h.Y) < h.Rw + HearthTune.HOME_CLEAR_U + pad) return true;
            }
            for (int i = 0; i < hs.Huts.Count; i++)
                if (World2D.DistU(v.Span, x, y, hs.Huts[i].X, hs.Huts[i].Y) < HUT_R + pad) return true;
            return false;
        }

        /// <summary>Whether a site of radius r at (x, y) would crowd a home or a hut.</summary>
        public static bool SiteBlocked(ValeShared v, double x, double y, double r)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null) return false;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (World2D.DistU(v.Span, x, y, h.X, h.Y) < h.Rw + r + HearthTune.HOME_GAP_U) return true;
                if (DoorWayDist(v, h, x, y) < r + 0.5) return true;
            }
            for (int i = 0; i < hs.Huts.Count; i++)
                if (World2D.DistU(v.Span, x, y, hs.Huts[i].X, hs.Huts[i].Y) < HUT_R + r + 1.0) return true;
            return false;
        }

        /// <summary>A thing of radius r at (x, y) that stands in a home's doorway or inside its
        /// walls' band.</summary>
        public static bool ThingInWay(ValeShared v, double x, double y, double r)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null) return false;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (h.Den != DenKind.NONE || PartsSet(h) == 0) continue;
                if (DoorWayDist(v, h, x, y) < r) return true;
                double d = World2D.DistU(v.Span, x, y, h.X, h.Y);
                if (Math.Abs(d - h.Rw * SIDE_MID) < r + HearthTune.WALL_T) return true;
            }
            return false;
        }

        /// <summary>The homes' standing sides as walls for the walkers (the door side leaves
        /// its gap), each home's walls grouped under its circle.</summary>
        public static void FootWalls(ValeShared v, FootLayer f)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || f == null) return;
            double r = HearthTune.WALL_T * 0.5, p = r + f.BuddyR * HearthTune.WALL_PAD_K;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (h.Den != DenKind.NONE) continue;
                int s0 = f.WN;
                double R = h.Rw / v.Span;
                for (int s = 0; s < 8; s++)
                {
                    int a = Dir(h.Door + 2 * s - 1), b = Dir(h.Door + 2 * s + 1);
                    double ax = h.X + DX16[a] * R, ay = h.Y + DY16[a] * R, bx = h.X + DX16[b] * R, by = h.Y + DY16[b] * R;
                    if (s == 0)
                    {
                        // The door side stands as two posts once the frame is up, the gap between.
                        if (!SideSolid(h, 0) && h.Stage < HomeStage.WALLS) continue;
                        double len = World2D.DistU(v.Span, ax, ay, bx, by);
                        double gap = Math.Min(0.9, HearthTune.DOOR_GAP_U / Math.Max(0.01, len)) * 0.5;
                        World2DFoot.AddWall(f, ax, ay, ax + (bx - ax) * (0.5 - gap), ay + (by - ay) * (0.5 - gap), r, p, FOOT_SRC + i * 8);
                        World2DFoot.AddWall(f, ax + (bx - ax) * (0.5 + gap), ay + (by - ay) * (0.5 + gap), bx, by, r, p, FOOT_SRC + i * 8);
                        continue;
                    }
                    if (!SideSolid(h, s)) continue;
                    World2DFoot.AddWall(f, ax, ay, bx, by, r, p, FOOT_SRC + i * 8 + s);
                }
                if (f.WN > s0) World2DFoot.AddHome(f, h.X, h.Y, h.Rw + HearthTune.WALL_T, s0, f.WN);
            }
        }

        /// <summary>What a home's wall is, for the walkers' log.</summary>
        public static string FootWhat(ValeShared v, int src)
        {
            HearthState hs = v != null ? v.Hearth : null;
            int i = (src - FOOT_SRC) / 8;
            if (hs == null || i < 0 || i >= hs.Homes.Count) return "a home's wall";
            Dwelling h = hs.Homes[i];
            string owner = h.Owner != null && h.Owner.Length >= 6 ? h.Owner.Substring(0, 6) : "?";
            return (h.Memorial ? "the memorial " : "the ") + HomeForm.NAMES[h.Form] + " of " + owner + ((src - FOOT_SRC) % 8 == 0 ? " (its door)" : "");
        }

        // ------------------------------------------------------------------ shelter and warmth

        /// <summary>Under a roof: inside a roofed home, or in a den's hollow.</summary>
        public static bool ShelterIn(ValeShared v, double x, double y)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null) return false;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if ((h.Den != DenKind.NONE || h.Stage >= HomeStage.ROOF) && Inside(v, h, x, y)) return true;
            }
            return false;
        }

        /// <summary>Where this life takes shelter within reach: its own roof first, then the
        /// roof of a friend's home.</summary>
        public static bool ShelterFor(ValeShared v, Sim sim, double reach, out double x, out double y)
        {
            x = y = 0;
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || sim == null || sim.World == null) return false;
            World w = sim.World;
            Dwelling own = HomeOfSim(sim);
            if (own != null && (own.Den != DenKind.NONE || own.Stage >= HomeStage.ROOF)
                && World2D.DistU(v.Span, w.X, w.Y, own.X, own.Y) <= reach)
            {
                x = own.X; y = own.Y;
                return true;
            }
            double best = reach;
            bool found = false;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (h == own || h.Memorial || (h.Den == DenKind.NONE && h.Stage < HomeStage.ROOF)) continue;
                if (World2DKin.BondOf(sim, h.Owner) <= 0) continue;
                double d = World2D.DistU(v.Span, w.X, w.Y, h.X, h.Y);
                if (d <= best) { best = d; x = h.X; y = h.Y; found = true; }
            }
            return found;
        }

        /// <summary>The warmth the hearth gives a life where it stands: the walls of a roofed
        /// home and what softens it, the commons fire while it burns. Less when it is warm
        /// already (off: how far it is off its felt temperature so far).</summary>
        public static double Warmth(Sim sim, ValeShared v, double off)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || sim == null || sim.World == null) return 0;
            World w = sim.World;
            double warm = 0;
            int inside = InsideIndex(v, w.X, w.Y);
            if (inside >= 0)
            {
                Dwelling h = hs.Homes[inside];
                if (h.Den != DenKind.NONE || h.Stage >= HomeStage.ROOF) warm += 5 + Math.Min(4, Softness(h) * 0.5);
                else if (h.Stage >= HomeStage.WALLS) warm += 2;
            }
            if (CommonsLit(v) && CommonsGround(v, out double cx, out double cy))
            {
                double d = World2D.DistU(v.Span, w.X, w.Y, cx, cy);
                if (d < HearthTune.FIRE_U) warm += 10 * (1 - d / HearthTune.FIRE_U) * (1 - HearthTune.FIRE_SHARE + HearthTune.FIRE_SHARE * FireItems(v, cx, cy));
            }
            if (off > 0) warm = Math.Max(0, warm - off * 0.5);
            return warm;
        }

        // What feeds the fire: the sticks lying within reach of it, 0..1.
        static double FireItems(ValeShared v, double cx, double cy)
        {
            int n = 0;
            for (int i = 0; i < v.Objects.Count && n < 4; i++)
            {
                WorldObject o = v.Objects[i];
                if (o != null && o.Present && o.Kind == MAT_STICK && World2D.DistU(v.Span, o.X, o.Y, cx, cy) <= HearthTune.SEAT_U) n++;
            }
            return n / 4.0;
        }

        // ------------------------------------------------------------------ huts and commons

        /// <summary>A practice hut's reach (units).</summary>
        const double HUT_R = 1.6;

        public static int HutCount(ValeShared v) { return v != null && v.Hearth != null ? v.Hearth.Huts.Count : 0; }

        public static bool HutAt(ValeShared v, int i, out double x, out double y, out int pieces)
        {
            x = y = 0; pieces = 0;
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || i < 0 || i >= hs.Huts.Count) return false;
            PracticeHut t = hs.Huts[i];
            x = t.X; y = t.Y; pieces = t.Pieces;
            return true;
        }

        /// <summary>The commons' structure (its index in the vale's structures); -1 for none.</summary>
        public static int CommonsSite(ValeShared v)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || hs.CommonsId < 0 || v.Structures == null) return -1;
            for (int i = 0; i < v.Structures.Count; i++) if (v.Structures[i].Id == hs.CommonsId) return i;
            return -1;
        }

        /// <summary>Where the commons stands.</summary>
        public static bool CommonsGround(ValeShared v, out double x, out double y)
        {
            x = y = 0;
            int s = CommonsSite(v);
            if (s < 0) return false;
            x = v.Structures[s].X; y = v.Structures[s].Y;
            return true;
        }

        /// <summary>The commons' fire burns: the meeting hearth is built and was tended lately.</summary>
        public static bool CommonsLit(ValeShared v)
        {
            int s = CommonsSite(v);
            if (s < 0 || v.Structures[s].Stage < 3) return false;
            long lit = v.Hearth.CommonsLit;
            return lit >= 0 && v.Tick - lit <= FIRE_BURN_TICKS;
        }

        /// <summary>How long a tended fire burns (ticks).</summary>
        const long FIRE_BURN_TICKS = HearthTune.COMMONS_RESCAN * HearthTune.HEARTH_TICKS * 4;
    }
}
