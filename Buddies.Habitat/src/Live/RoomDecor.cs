/*
 * Places furniture and keepsakes inside a home in two passes. Probe, a static pass over the wall
 * meshes, records an inward offset for each shelf, hook, sill, painting and lintel position into a
 * face array laid out by the FACE_ constants, leaving NaN where no face is found. Furnish reads
 * that array with the bake context to add the bed nest, shelf, hooks, sill, rug, mosaic, painting,
 * sign and memorial stone. It then hands each decor item to Thing, which picks a crafted, relic or
 * common mesh and positions it by the kind of slot it occupies. WallAt turns a segment, a fraction
 * along it and an offset into a placement, while FaceOr fills gaps from the nearest probed
 * neighbour.
 */
using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
namespace Buddies.Habitat.Live
{
    public sealed class RoomDecor
    {
        /// <summary>
        /// Face array layout: shelves 0–4, hooks 5–7, sill 8, painting 9, lintel 10; FACES (11) is
        /// the length the array needs.
        /// </summary>
        public const int FACE_SHELF = 0;
        public const int FACE_HOOK = FACE_SHELF + 5;
        public const int FACE_SILL = FACE_HOOK + 3;
        public const int FACE_PAINT = FACE_SILL + 1;
        public const int FACE_LINTEL = FACE_PAINT + 1;
        public const int FACES = FACE_LINTEL + 1;
        /// <summary>
        /// Added after the rw scaling in WallAt, so this push is not scaled by room width.
        /// </summary>
        const double SHELF_FRONT = 0.24;
        const double PAINT_OVER = 1.0;
        const double RUG_TOWARD_DOOR = 0.55;
        /// <summary>
        /// Indexed by slot kind and clamped, so kinds above 5 take 0.5 and negative kinds take
        /// 0.42.
        /// </summary>
        static readonly float[] SIZE_BY_SLOT = { 0.42f, 0.72f, 0.55f, 0.62f, 0.75f, 0.5f };
        /// <summary>
        /// Rows follow the relic index (kind 17, 18, 19), and columns take the hashed pick 0..2.
        /// </summary>
        internal static readonly string[][] NEST_VAR =
        {
            new[] { "shell", "shell_a", "shell_b" },
            new[] { "feather", "feather_a", "feather_b" },
            new[] { "crystal", "crystal_a", "crystal_b" },
        };
        internal static readonly string[] LEAF_VAR = { "leaf", "leaf_a", "leaf_b" };
        internal static readonly string[] PEBBLE_VAR = { "pebble", "pebble_a", "pebble_b" };
        static readonly string[] RELIC = { "shell_relic", "feather_shard", "crystal_data" };
        /// <summary>
        /// Offsets in the bed's frame, indexed by slot Idx clamped to 0..3.
        /// </summary>
        static readonly Vector3[] BED_AT =
        {
            new Vector3(-0.32f, 0.3f, 0.12f),
            new Vector3(0.3f, 0.3f, -0.14f),
            new Vector3(-0.12f, 0.44f, -0.3f),
            new Vector3(0.18f, 0.44f, 0.28f),
        };
        static readonly double DEG = Math.PI / 180.0;
        readonly ValeKits _K;
        readonly KitSet _wilds;
        public RoomDecor(ValeKits kits, KitSet wilds)
        {
            _K = kits;
            _wilds = wilds;
        }
        /// <summary>
        /// Every entry of face is reset to NaN first, and face must hold at least FACES entries.
        /// Shelves are probed on segment 5 and hooks on segment 3. shelfH keeps the height of the
        /// last shelf slot, starting at 1.3, and sets where the painting probe sits.
        /// </summary>
        public static void Probe(List<KitMeshData> walls, int form, double rw, int winSeg, float winBottom, float doorTop, double[] face)
        {
            for (int i = 0; i < face.Length; i++)
                face[i] = double.NaN;
            int n = Hearth.SlotCount(form);
            double shelfH = 1.3;
            for (int s = 0; s < n; s++)
            {
                SlotDef d = Hearth.SlotOf(form, s);
                if (d.Kind == 0 && d.Idx < 5)
                {
                    shelfH = d.H;
                    if (FaceProbe.Face(walls, 5, d.T, d.H, rw, false, out double f))
                        face[FACE_SHELF + d.Idx] = f;
                }
                else if (d.Kind == 1 && d.Idx < 3)
                {
                    if (FaceProbe.Face(walls, 3, d.T, d.H, rw, false, out double f))
                        face[FACE_HOOK + d.Idx] = f;
                }
            }
            // The pane the sill sits under, the art wall above the shelves, and the door
            // leaf the sign sits on.
            if (FaceProbe.Face(walls, winSeg, 0.5, winBottom - 0.2, rw, false, out double fs))
                face[FACE_SILL] = fs;
            // The painting is probed mid-segment, 1.0 above the shelf, the same height PAINT_OVER
            // gives in Furnish.
            if (FaceProbe.Face(walls, 5, 0.5, shelfH + 1.0, rw, false, out double fp))
                face[FACE_PAINT] = fp;
            if (FaceProbe.Face(walls, 0, 0.5, doorTop - 0.15, rw, true, out double fl))
                face[FACE_LINTEL] = fl;
        }
        static M34 WallAt(double rw, int seg, double t, double inFace, double extra, double h)
        {
            // Segment end points and normal come in unit room coordinates; they are scaled by rw
            // below.
            FaceProbe.Seg(seg, out double x0, out double z0, out double x1, out double z1, out double nx, out double nz);
            double x = x0 + (x1 - x0) * t, z = z0 + (z1 - z0) * t;
            double off = inFace * rw + extra;
            // The turn is 45 degrees per segment away from segment 4: segment 5 turns 45 degrees,
            // segment 3 turns -45.
            return M34.Translate(x * rw + nx * off, h, z * rw + nz * off)
                   .Mul(M34.TurnY(45.0 * (seg - 4) * DEG));
        }
        /// <summary>
        /// Searches outward from i, lower index first at each distance, staying inside [from,
        /// from+count). For example, i = 2 with NaN at 1 and 2 and 0.1 at 3 returns 0.1. With count
        /// 1 only face[i] is tried before the fallback.
        /// </summary>
        static double FaceOr(double[] face, int i, int from, int count, double fallback)
        {
            if (!double.IsNaN(face[i]))
                return face[i];
            for (int d = 1; d < count; d++)
            {
                int a = i - d, b = i + d;
                if (a >= from && !double.IsNaN(face[a]))
                    return face[a];
                if (b < from + count && !double.IsNaN(face[b]))
                    return face[b];
            }
            return fallback;
        }
        public void Furnish(BakeCtx x, double[] face, float winBottom, float doorTop, float doorFaceZ)
        {
            // Nothing is built below stage 1, or when the home index is outside the hearth's
            // homes.
            if (x.Stage < 1)
                return;
            HearthState h = x.V?.Hearth;
            if (h == null || x.Index < 0 || x.Index >= h.Homes.Count)
                return;
            Dwelling home = h.Homes[x.Index];
            double rw = x.F.Rw;
            int form = x.Form, slot = x.Slot;
            float floorTop = (float)(0.008 * rw);
            bool grey = x.Memorial;
            // Style 2 greys memorial pieces, and 0 is the normal look.
            int mood = x.Memorial ? 2 : 0;
            float wall = HomeLook.Code(slot, 0, 0);
            float trim = HomeLook.Code(slot, 1, 0);
            float glow = HomeLook.Code(slot, 1, 4);
            if (x.Den)
            {
                // In a den the glow code also switches to the wall row.
                trim = wall;                   // no brighter trim piece
                glow = HomeLook.Code(slot, 0, 4);
            }
            // Unlike Probe, this takes the last shelf-kind slot of any Idx; in a den shelf items
            // sit at floor level.
            double shelfH = 1.3;
            int sn = Hearth.SlotCount(form);
            for (int si = 0; si < sn; si++)
            {
                SlotDef sd = Hearth.SlotOf(form, si);
                if (sd.Kind == 0)
                    shelfH = sd.H;
            }
            if (x.Den)
                shelfH = floorTop;
            Hearth.BedPoint(x.V, home, out double bx, out double bz);
            x.F.ToKit(bx, bz, out double bxk, out double bzk);
            // If H01 gives 0..1, the bed's yaw varies within ±0.3 radians, fixed per home Id.
            M34 bed = M34.Translate(bxk, floorTop, bzk).Mul(M34.TurnY((HomeLook.H01((uint)x.Id, 41) - 0.5) * 0.6));
            if (x.Decor)
            {
                // A home with no softness gets the bare nest; otherwise tidy picks the plain nest
                // and untidy the eclectic one.
                KitMeshData nest = HomeLook.Piece(x.Softness <= 0 ? "bed_nest_bare" : x.Tidy ? "bed_nest" : "bed_nest_eclectic");
                HomeBake.Lit(x, nest, bed, false, wall, 1.0f, mood, Color.white, 0f, 0, 1.0, null);
            }
            // These defaults reach Thing when no shelf or sign is built, which covers every home
            // below stage 3.
            M34 shelfMat = M34.Identity();
            bool hasShelf = false;
            KitMeshData shelfMesh = null;
            M34 lintel = M34.Identity();
            bool hasSign = false;
            x.LampKit = new Vector3(0f, 1.5f, 0f);
            if (x.Stage >= 3 && x.Decor)
            {
                // A shelf per form, keyed by form.
                double shelfY = FaceOr(face, FACE_SHELF + 2, FACE_SHELF, 5, 0.08);
                shelfMesh = HomeLook.Piece("shelf_" + HomeForm.KEYS[form]);
                if (shelfMesh != null)
                {
                    shelfMat = WallAt(rw, 5, 0.5, shelfY, 0, shelfH);
                    hasShelf = true;
                    HomeBake.Lit(x, shelfMesh, shelfMat, false, trim, 1.0f, mood, Color.white, 0f, 0, 1.0, null);
                    // No glow layer on a memorial.
                    if (!x.Memorial)
                        HomeBake.Glow(x, HomeLook.Piece("shelf_" + HomeForm.KEYS[form] + "_glow"), shelfMat, false, glow, Color.white, 0.21f, 0, 1.0, null);
                    // The lamp sits at (0, 0.6, 0.7) in the shelf's frame.
                    shelfMat.P(0, 0.6, 0.7, out double lx, out double ly, out double lz);
                    x.LampKit = new Vector3((float)lx, (float)ly, (float)lz);
                }
                KitMeshData hangM = HomeLook.Piece("hook"), hangG = HomeLook.Piece("hook_glow");
                // Dens get no hooks; a hook is drawn only where its slot has Idx 0..2 and a probed
                // face.
                for (int k = 0; !x.Den && k < sn; k++)
                {
                    SlotDef d = Hearth.SlotOf(form, k);
                    if (d.Kind != 1 || d.Idx > 2 || double.IsNaN(face[FACE_HOOK + d.Idx]))
                        continue;
                    M34 hangRail = WallAt(rw, 3, d.T, face[FACE_HOOK + d.Idx], 0, d.H);
                    HomeBake.Lit(x, hangM, hangRail, false, trim, 1.0f, mood, Color.white, 0f, 0, 1.0, null);
                    if (!x.Memorial)
                        HomeBake.Glow(x, hangG, hangRail, false, glow, Color.white, 0.33f + 0.1f * d.Idx, 0, 1.0, null);
                }
                // Without a probed sill face no sill is drawn, though sill items in Thing fall
                // back to 0.05.
                if (!x.Den && !double.IsNaN(face[FACE_SILL]))
                    HomeBake.Lit(x, HomeLook.Piece("sill"), WallAt(rw, x.WinSeg, 0.5, face[FACE_SILL], 0, winBottom), false, trim, 1.0f, mood, Color.white, 0f, 0, 1.0, null);
                // Rug and mosaic share one matrix at half the floor thickness, pushed toward the
                // door.
                M34 roomMat = M34.Translate(0, floorTop * 0.5, RUG_TOWARD_DOOR);
                HomeBake.Lit(x, HomeLook.Piece(x.Tidy ? "rug" : "rug_eclectic"), roomMat, false, wall, 1.0f, mood, Color.white, 0f, 0, 1.0, null);
                HomeBake.Lit(x, HomeLook.Piece("mosaic"), roomMat, false, wall, 1.0f, mood, Color.white, 0f, 0, 1.0, null);
                if (!x.Den)
                {
                    if (x.Hung && HomeLook.KPainting)
                        Painting(x, rw, FaceOr(face, FACE_PAINT, FACE_PAINT, 1, shelfY), shelfH + PAINT_OVER, trim, grey);
                    // A probed lintel sits at rw·cos(π/8) minus the face offset: rw 4 and face
                    // 0.05 give 3.696 − 0.2 = 3.496. Otherwise it falls back to doorFaceZ.
                    double lw = !double.IsNaN(face[FACE_LINTEL]) ? rw * Math.Cos(Math.PI / 8.0) - (face[FACE_LINTEL] * rw) : doorFaceZ;
                    lintel = M34.Translate(0, doorTop - 0.02, lw);
                    // Only this branch (stage 3+, decor, not a den) makes a sign, so items in sign
                    // slots are otherwise dropped.
                    hasSign = true;
                    HomeBake.Lit(x, HomeLook.Piece("lintel_sign"), lintel, false, trim, 0.3f, mood, Color.white, 0f, 0, 1.0, null);
                    if (!x.Memorial)
                        HomeBake.Glow(x, HomeLook.Piece("lintel_sign_hue"), lintel, false, trim, x.OwnerLight, 0.45f, 0, 1.0, null);
                }
            }
            if (x.Decor)
            {
                int n = Hearth.DecorCount(x.V, x.Index);
                DecorView dv = default;
                for (int i = 0; i < n; i++)
                {
                    // Items are skipped when DecorAt fails or their slot is outside this form's
                    // slots.
                    if (!Hearth.DecorAt(x.V, x.Index, i, ref dv))
                        continue;
                    if (dv.Slot < 0 || dv.Slot >= sn)
                        continue;
                    SlotDef sd = Hearth.SlotOf(form, dv.Slot);
                    // Decor items pair with views by position, and missing entries become null.
                    DecorItem di = i < home.Decor.Count ? home.Decor[i] : null;
                    Thing(x, dv, sd, i, rw, face, shelfH, floorTop, winBottom, bed, hasShelf ? shelfMesh : null, shelfMat, hasSign, lintel, grey, di);
                }
            }
            if (x.Memorial)
            {
                KitMeshData stone = HomeLook.Piece("memorial_stone");
                // Memorial pieces pass 0 as the fourth argument, unlike the 1.0 used for home
                // furniture.
                M34 rest = M34.Translate(1.15, 0, doorFaceZ + 0.7).Mul(M34.TurnY(-0.25));
                HomeBake.Lit(x, stone, rest, false, wall, 0f, 0, Color.white, 0f, 0, 1.0, null);
                HomeBake.Glow(x, HomeLook.Piece("memorial_stone_glow"), rest, false, wall, Color.white, 0.6f, 0, 1.0, null);
                KitMeshData petal = _K?.Item?.Get("blossom");
                if (petal != null)
                    for (int i = 0; i < x.Blossoms && i < 6; i++)
                    {
                        float a = HomeLook.H01((uint)(x.Id * 13 + i), 7) * 6.2831855f;
                        M34 p = M34.Translate(-0.75 + 0.36 * i, 0, doorFaceZ + 0.45 + 0.12 * (i % 2)).Mul(M34.TurnY(a)).Mul(M34.Scale(0.48));
                        M34 ps = p.Mul(M34.Translate(0, -petal.MinY, 0));
                        HomeBake.Lit(x, petal, ps, false, wall, 0f, 1, HomeLook.ItemColour(8, 318 + 9 * i, 0), 0.8f, 0, 1.0, null);
                    }
            }
        }
        void Thing(BakeCtx x, DecorView dv, SlotDef sd, int i, double rw, double[] face, double shelfH, float floorTop, float winBottom, M34 bedM, KitMeshData shelf, M34 shelfM, bool hasSign, M34 signM, bool grey, DecorItem item = null)
        {
            KitMeshData glow = null;
            bool relic = false;
            // A placed craft draws its own piece instead of the kit's generic one.
            bool crafted = item != null && item.Craft != 0 && TrinketLook.Drawn && TrinketLook.Frame(item.Craft) != null;
            KitMeshData m = crafted ? TrinketLook.Frame(item.Craft) : ItemMesh(dv.Kind, dv.Var, x.Id * 1000 + dv.Slot * 37 + dv.Kind, out glow, out relic);
            if (m == null)
                return;
            int home = x.Slot;
            int skind = sd.Kind;
            if (x.Den)
            {
                // Dens have no hooks, sill or sign, so those slots fall back to shelf placement,
                // which in a den is floor height.
                if (skind == 1 || skind == 2 || skind == 5)
                    skind = 0;
            }
            // Example: a hook slot (0.72) holding kind 11 (1.2) gives 0.864; crafted items always
            // scale by 1.1.
            float size = SIZE_BY_SLOT[Mathf.Clamp(skind, 0, SIZE_BY_SLOT.Length - 1)] * (crafted ? 1.1f : KindSize(dv.Kind));
            double ang = HomeLook.H01((uint)(x.Id * 131 + dv.Slot * 17 + i), 23) * Math.PI * 2;
            // Style code row 0 serves slot kinds 3 and 4 and all den items, and row 1 serves the
            // rest.
            int mood = skind == 3 || skind == 4 || x.Den ? 0 : 1;
            M34 turn = M34.TurnY(ang).Mul(M34.Scale(size));
            // A kind 18 item on a hook is turned on its side instead of getting the random yaw.
            if (skind == 1 && dv.Kind == 18 && !crafted)
                turn = M34.TurnZ(Math.PI / 2).Mul(M34.Scale(size));
            // Bounds are taken after the turn and scale, so the offsets below use the item's final
            // extent.
            HomeBake.BoundsOf(m, turn, out Vector3 lo, out Vector3 hi);
            M34 placed;
            switch (skind)
            {
                case 0:
                    // Rests on its bottom on the slab.
                    placed = shelf == null
                        ? WallAt(rw, 5, sd.T, FaceOr(face, Math.Min(4, sd.Idx), 0, 5, 0.08), SHELF_FRONT, shelfH)
                        : WallAt(rw, 5, sd.T, FaceOr(face, Math.Min(4, sd.Idx), 0, 5, 0.08), SHELF_FRONT, shelfH + shelf.MaxY);
                    placed = placed.Mul(M34.Translate(0, -lo.y, 0));
                    placed = placed.Mul(turn);
                    break;
                case 1:
                    // Hung by its top from the hook.
                    double hx = FaceOr(face, FACE_HOOK + Math.Min(2, sd.Idx), FACE_HOOK, 3, 0.07);
                    placed = WallAt(rw, 3, sd.T, hx, 0, sd.H);
                    // Lifts the item so its top ends 0.17 above the hook, and centres its depth at
                    // 0.34 from the rail.
                    placed = placed.Mul(M34.Translate(0, 0.15 - hi.y + 0.02, 0.34 - (lo.z + hi.z) * 0.5));
                    placed = placed.Mul(turn);
                    break;
                case 2:
                    // Sill items use the probed sill face or 0.05, pushed 0.07 further out.
                    double gx = !double.IsNaN(face[FACE_SILL]) ? face[FACE_SILL] : 0.05;
                    placed = WallAt(rw, x.WinSeg, sd.T, gx, 0.07, winBottom);
                    placed = placed.Mul(M34.Translate(0, -lo.y, 0));
                    placed = placed.Mul(turn);
                    break;
                case 4:
                    Vector3 spot = BED_AT[Mathf.Clamp(sd.Idx, 0, BED_AT.Length - 1)];
                    // Only 30% of the item's bottom offset is applied, unlike other kinds that
                    // rest exactly on their bottom.
                    placed = bedM.Mul(M34.Translate(spot.x, spot.y - lo.y * 0.3, spot.z));
                    placed = placed.Mul(turn);
                    break;
                case 5:
                    // On the sign, just in front of it.
                    if (!hasSign)
                        return;
                    placed = signM.Mul(M34.Translate(0, -lo.y, 0.18));
                    placed = placed.Mul(turn);
                    break;
                default:    // floor ring
                    // Floor items sit on a ring of radius In, at 90 + T·22.5 degrees; T = 2 gives
                    // 135 degrees.
                    double a = (90.0 + sd.T * 22.5) * DEG, rr = sd.In;
                    placed = M34.Translate(Math.Cos(a) * rr, floorTop, Math.Sin(a) * rr);
                    placed = placed.Mul(M34.Translate(0, -lo.y, 0));
                    placed = placed.Mul(turn);
                    break;
            }
            if (crafted)
            {
                // TrinketLook draws the crafted piece, and it counts as one thing only if any
                // pieces came out.
                int pieces = TrinketLook.Emit(x, item, placed, home, mood, grey, i);
                if (pieces > 0)
                    x.ThingsDrawn++;
                return;
            }
            Color col = HomeLook.ItemColour(dv.Kind, dv.Hue, dv.Var);
            // Grey items use style 2 and white; relics use strength 0.45 against 0.82 for common
            // items.
            HomeBake.Lit(x, m, placed, false, HomeLook.Code(home, mood, 0), 1.0f, grey ? 2 : 1, grey ? Color.white : col, relic ? 0.45f : 0.82f, 0, 1.0, null);
            x.ThingsDrawn++;
            if (glow != null && !grey)
                HomeBake.Glow(x, glow, placed, false, HomeLook.Code(home, mood, 4), Color.white, (i * 0.29f) % 1f, 0, 1.0, null);
        }
        static float KindSize(int kind) => kind == 9 ? 0.85f : kind == 11 ? 1.2f : kind == 19 ? 1.3f : kind == 14 ? 1.05f : 1.0f;
        // A relic when `var` says the wilds made one, else the kind's common piece.
        KitMeshData ItemMesh(int kind, int var, int seed, out KitMeshData glow, out bool relic)
        {
            glow = null;
            relic = false;
            if (_K == null)
                return null;
            // Kinds 17, 18 and 19 map to relic rows 0, 1 and 2; other kinds get -1.
            int ridx = kind == 19 ? 2 : kind == 18 ? 1 : kind == 17 ? 0 : -1;
            if (ridx >= 0 && var > 0 && _wilds != null)
            {
                // var 1 asks for the rare relic; a missing rare mesh falls back to the plain one,
                // as does its glow.
                string rkey = RELIC[ridx] + (var == 1 ? "_rare" : "");
                KitMeshData rm = _wilds.Get(rkey) ?? _wilds.Get(RELIC[ridx]);
                if (rm != null)
                {
                    relic = true;
                    glow = _wilds.Get(rkey + "_glow") ?? _wilds.Get(RELIC[ridx] + "_glow");
                    return rm;
                }
            }
            // Multiplies the seed, shifts right 9 bits and takes mod 3, giving a variant 0..2.
            int pick = (int)(((uint)(seed * unchecked((int)0x9E3779B1)) >> 9) % 3);
            if (ridx >= 0 && _K.Nest != null)
                return _K.Nest.Get(NEST_VAR[ridx][pick]) ?? _K.Nest.Get(NEST_VAR[ridx][0]);
            if (kind == 14 && _K.Forage != null)
                return _K.Forage.Get(LEAF_VAR[pick]) ?? _K.Forage.Get("leaf");
            if (kind == 15 && _K.Forage != null)
                return _K.Forage.Get(PEBBLE_VAR[pick]) ?? _K.Forage.Get("pebble");
            if (kind == 11 && _K.Nest != null)
                return _K.Nest.Get("plush");
            // Any other kind loads the item named in KIND_INFO; out-of-range kinds get null.
            if (_K.Item != null && kind >= 0 && kind < Norvanor.KIND_INFO.Length)
                return _K.Item.Get(Norvanor.KIND_INFO[kind].Name);
            return null;
        }
        void Painting(BakeCtx x, double rw, double inFace, double h, float wall, bool grey)
        {
            KitMeshData frame = HomeLook.Piece("frame_painting");
            // The art sits a little in front of the frame so the two don't z-fight.
            M34 at = WallAt(rw, 5, 0.5, inFace, 0, h);
            HomeBake.Lit(x, frame, at, false, wall, 1.0f, grey ? 2 : 0, Color.white, 0f, 0, 1.0, null);
            ValeMeshBuilder b = x.Lit;
            // The first new vertex index, so the triangles below refer to these four vertices.
            int v0 = b.Count;
            Rect uv = x.PaintUv;
            float code = HomeLook.Code(x.Slot, 1, 1);
            at.N(0, 0, 1, out double qnx, out double qny, out double qnz);
            // The quad's normal is the placement's local +z, turned into the bake frame.
            Vector3 qn = x.F.Dir(qnx, qny, qnz);
            Color tint = grey ? new Color(0.55f, 0.55f, 0.58f, 1f) : Color.white;
            for (int i = 0; i < 4; i++)
            {
                // Corners go (−,−), (+,−), (+,+), (−,+) around a 1.24 by 0.82 quad, 0.06 in front
                // along local z.
                double u = i == 0 || i == 3 ? -0.5 * 1.24 : 0.5 * 1.24;
                double v = i < 2 ? -0.5 * 0.82 : 0.5 * 0.82;
                at.P(u, v, 0.06, out double px, out double py, out double pz);
                Vector3 c = x.F.Local(px, py, pz);
                // UVs take the matching corner of PaintUv, so the painting maps across the whole
                // quad.
                b.V(c, qn, tint, new Vector4(code, 1, i == 0 || i == 3 ? uv.xMin : uv.xMax, i < 2 ? uv.yMin : uv.yMax), default, default);
                x.Enc(c);
            }
            // Two triangles, 0-1-2 and 0-2-3, cover the quad.
            b.TriThree(v0, v0 + 1, v0 + 2);
            b.TriThree(v0, v0 + 2, v0 + 3);
        }
    }
}
