/*
 * Bakes the furnishings of one dwelling's interior and animates the fire at the commons hearth.
 * RoomDecor.Probe fills a face array, laid out by the FACE_ constants, with how far each wall
 * surface stands in from the room outline. Furnish reads that array to place the nest, shelf,
 * hooks, sill, rug, painting, sign, decor items and memorial through HomeBake.Lit and Glow. Thing
 * seats each decor item by its slot kind, and FaceOr falls back to a neighbouring face when a
 * measurement is NaN. FireFx builds hidden glow renderers once, and Update then eases a level
 * toward lit or unlit, anchors the fire at the commons site and moves the flames.
 */
using System;
using System.Collections.Generic;
using Buddies.Core;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;

namespace Buddies.Evolution.View.Live
{
    // The interior of one dwelling: the nest, the shelf with its hooks, the sill, the rug, the painting, the doorway sign,
    // the decor items in their slots and, for a memorial, the stone with its blossoms. The slot set is form x stage.
    public sealed class RoomDecor
    {
        // Indices into the measured wall-face distances.
        public const int FACE_SHELF = 0; public const int FACE_HOOK = 5; public const int FACE_SILL = 8; public const int FACE_PAINT = 9; public const int FACE_LINTEL = 10;
        /// <summary>
        /// Length of the face array: indices 0–4 are shelf faces, 5–7 are hook faces, then the
        /// sill, the painting and the lintel.
        /// </summary>
        public const int FACES = 11;
        // How far a shelf item stands proud of the wall.
        private const double SHELF_FRONT = 0.24;
        // The painting hangs on the shelf's wall, this far above the shelf.
        private const double PAINT_OVER = 1.0;
        // The rug is shifted from the room centre toward the door.
        private const double RUG_TOWARD_DOOR = 0.55;

        /// <summary>
        /// Indexed by slot kind, clamped to 0–5. Thing multiplies it by KindSize; for example, a
        /// kind-11 item on a shelf gets 0.42 × 1.2 = 0.504.
        /// </summary>
        private static readonly float[] SIZE_BY_SLOT = { 0.42f, 0.72f, 0.55f, 0.62f, 0.75f, 0.5f };
        /// <summary>
        /// The row is the relic kind (item kinds 17, 18 and 19 map to 0, 1 and 2). The column is
        /// the seed-derived variant, 0 to 2.
        /// </summary>
        internal static readonly string[][] NEST_VAR =
        {
            new[] { "shell", "shell_a", "shell_b" },
            new[] { "feather", "feather_a", "feather_b" },
            new[] { "crystal", "crystal_a", "crystal_b" },
        };
        internal static readonly string[] LEAF_VAR = { "leaf", "leaf_a", "leaf_b" };
        internal static readonly string[] PEBBLE_VAR = { "pebble", "pebble_a", "pebble_b" };
        /// <summary>
        /// Base names in the wilds kit. ItemMesh adds "_rare" when the variant is 1, and "_glow"
        /// for the matching glow mesh.
        /// </summary>
        private static readonly string[] RELIC = { "shell_relic", "feather_shard", "crystal_data" };
        /// <summary>
        /// Offsets in the bed's own space for kind-4 slots, chosen by the slot's Idx clamped to
        /// 0–3.
        /// </summary>
        private static readonly Vector3[] BED_AT =
        {
            new Vector3(-0.32f, 0.3f, 0.12f), new Vector3(0.3f, 0.3f, -0.14f),
            new Vector3(-0.12f, 0.44f, -0.3f), new Vector3(0.18f, 0.44f, 0.28f),
        };
        /// <summary>
        /// Radians per degree.
        /// </summary>
        private static readonly double DEG = 0.017453292519943295;

        private readonly ValeKits _K;
        private readonly KitSet _wilds;

        public RoomDecor(ValeKits kits, KitSet wilds) { _K = kits; _wilds = wilds; }

        // Measures how far each slot's wall face stands in from the room's outline, at the height the slot uses.
        // A face that could not be measured stays NaN.
        public static void Probe(List<KitMeshData> walls, int form, double rw, int winSeg, float winBottom, float doorTop, double[] face)
        {
            // Clears every face first, so a face left unmeasured in this call reads NaN and not an
            // earlier value.
            for (int i = 0; i < face.Length; i++) face[i] = double.NaN;
            int n = Hearth.SlotCount(form);
            // Ends up as the height of the last kind-0 slot with Idx below 5; it stays 1.3 if
            // there is none.
            double shelfH = 1.3;
            for (int i = 0; i < n; i++)
            {
                SlotDef sd = Hearth.SlotOf(form, i);
                // Shelf faces are probed on wall segment 5 and hook faces on segment 3, each at
                // the slot's own t and height.
                if (sd.Kind == 0 && sd.Idx < 5) { shelfH = sd.H; if (FaceProbe.Face(walls, 5, sd.T, sd.H, rw, false, out double d0)) face[sd.Idx] = d0; }
                else if (sd.Kind == 1 && sd.Idx < 3) { if (FaceProbe.Face(walls, 3, sd.T, sd.H, rw, false, out double d1)) face[5 + sd.Idx] = d1; }
            }
            // The sill is probed mid-wall on the window's segment, 0.2 below the window bottom.
            if (FaceProbe.Face(walls, winSeg, 0.5, winBottom - 0.2, rw, false, out double d2)) face[FACE_SILL] = d2;
            // The painting's face is probed one unit above the shelf height on the shelf wall,
            // matching the height Furnish later hangs it at.
            if (FaceProbe.Face(walls, 5, 0.5, shelfH + 1, rw, false, out double d)) face[FACE_PAINT] = d;
            // The lintel is probed mid-wall on segment 0, 0.15 below the top of the door.
            if (FaceProbe.Face(walls, 0, 0.5, doorTop - 0.15, rw, true, out double d4)) face[FACE_LINTEL] = d4;
        }

        // A point at fraction t along wall segment seg, pushed inward by the measured face, turned to face the room.
        private static M34 WallAt(double rw, int seg, double t, double inFace, double extra, double h)
        {
            // Interpolates from a to b at t and scales by rw, then moves along (cx, cy) by
            // inFace·rw plus extra. Extra is not scaled by rw.
            FaceProbe.Seg(seg, out double ax, out double ay, out double bx, out double by, out double cx, out double cy);
            double x = (ax + (bx - ax) * t) * rw + cx * (inFace * rw + extra);
            double z = (ay + (by - ay) * t) * rw + cy * (inFace * rw + extra);
            // Turns 45° per segment away from segment 4: segment 5 turns +45°, segment 3 turns
            // −45°.
            return M34.Translate(x, h, z).Mul(M34.TurnY(45 * (seg - 4) * DEG));
        }

        /// <summary>
        /// Returns face[i] if it was measured. Otherwise it searches outward within [from,
        /// from+count), lower neighbour first, then higher. For example, with face[2], face[1] and
        /// face[0] NaN and face[3] = 0.1, it returns 0.1. With count 1 it never searches and goes
        /// straight to the fallback.
        /// </summary>
        private static double FaceOr(double[] face, int i, int from, int count, double fallback)
        {
            if (!double.IsNaN(face[i])) return face[i];
            for (int d = 1; d < count; d++)
            {
                int lo = i - d, hi = i + d;
                if (lo >= from && !double.IsNaN(face[lo])) return face[lo];
                if (hi < from + count && !double.IsNaN(face[hi])) return face[hi];
            }
            return fallback;
        }

        public void Furnish(BakeCtx x, double[] face, float winBottom, float doorTop, float doorFaceZ)
        {
            // Nothing is furnished before stage 1 or without a valid dwelling index. The shelf set
            // below needs stage 3 or more.
            if (x.Stage < 1) return;
            HearthState hs = x.V?.Hearth;
            if (hs == null || x.Index < 0 || x.Index >= hs.Homes.Count) return;
            Dwelling d = hs.Homes[x.Index];
            double rw = x.F.Rw;
            int form = x.Form;
            int dv = x.Slot;
            // The floor lift scales with room size: rw = 10 gives 0.08.
            float lift = (float)(0.008 * rw);
            bool seeds = x.Stage >= 3;
            bool grey = x.Memorial;
            // Grey memorial rooms pass 2 where other rooms pass 0 for the bake mode argument of
            // the room-level pieces.
            int mem = grey ? 2 : 0;
            float wall = HomeLook.Code(dv, 0, 0);
            float wallPiece = HomeLook.Code(dv, 1, 0);
            float wallGlow = HomeLook.Code(dv, 1, 4);
            double shelfH = 1.3;
            int n = Hearth.SlotCount(form);
            // Here the height comes from the last kind-0 slot of any Idx, defaulting to 1.3.
            for (int i = 0; i < n; i++) { SlotDef s = Hearth.SlotOf(form, i); if (s.Kind == 0) shelfH = s.H; }

            // The nest, placed where the buddy sleeps.
            Hearth.BedPoint(x.V, d, out double bx, out double bz);
            // Converts the sleeping point into kit space before it is used in a transform.
            x.F.ToKit(bx, bz, out double kx, out double kz);
            // A hashed yaw centred on zero, so each buddy's nest sits at its own slight angle for
            // a given id.
            M34 bedM = M34.Translate(kx, lift, kz).Mul(M34.TurnY((HomeLook.H01((uint)x.Id, 41) - 0.5) * 0.6));
            if (x.Decor)
            {
                // Softness at or below zero gives the bare nest; otherwise a tidy buddy gets the
                // plain nest and any other gets the eclectic one.
                string nestKey = x.Softness <= 0 ? "bed_nest_bare" : x.Tidy ? "bed_nest" : "bed_nest_eclectic";
                HomeBake.Lit(x, HomeLook.Piece(nestKey), bedM, false, wall, 1f, mem, Color.white, 0, 0, 1, null);
            }
            // These carry the shelf and sign transforms into Thing. If the stage or decor gate
            // fails, they stay unset, so shelf items fall back to wall height and sign items are
            // dropped.
            bool hasShelf = false; KitMeshData shelfPiece = null; M34 shelfM = M34.Identity();
            bool hasSign = false; M34 signM = M34.Identity();
            // The default lamp point, used unless a shelf piece replaces it with a point on the
            // shelf.
            x.LampKit = new Vector3(0, 1.5f, 0);

            if (seeds && x.Decor)
            {
                // Prefers the middle shelf face, then its nearest measured neighbours, then 0.08.
                double inShelf = FaceOr(face, 2, 0, 5, 0.08);
                shelfPiece = HomeLook.Piece("shelf_" + HomeForm.KEYS[form]);
                if (shelfPiece != null)
                {
                    shelfM = WallAt(rw, 5, 0.5, inShelf, 0, shelfH);
                    hasShelf = true;
                    HomeBake.Lit(x, shelfPiece, shelfM, false, wallPiece, 1f, mem, Color.white, 0, 0, 1, null);
                    // Memorial rooms get no glow layers here or on the hooks and sign.
                    if (!grey) HomeBake.Glow(x, HomeLook.Piece("shelf_" + HomeForm.KEYS[form] + "_glow"), shelfM, false, wallGlow, Color.white, 0.21f, 0, 1, null);
                    // The lamp sits at (0, 0.6, 0.7) in the shelf's local space.
                    shelfM.P(0, 0.6, 0.7, out double pl0, out double pl1, out double pl2);
                    x.LampKit = new Vector3((float)pl0, (float)pl1, (float)pl2);
                }

                KitMeshData hook = HomeLook.Piece("hook"), hookG = HomeLook.Piece("hook_glow");
                for (int i = 0; i < n; i++)
                {
                    SlotDef sd = Hearth.SlotOf(form, i);
                    // A hook is drawn only where its face was measured. There is no fallback,
                    // unlike hanging items.
                    if (sd.Kind != 1 || sd.Idx > 2 || double.IsNaN(face[5 + sd.Idx])) continue;
                    M34 hookM = WallAt(rw, 3, sd.T, face[5 + sd.Idx], 0, sd.H);
                    HomeBake.Lit(x, hook, hookM, false, wallPiece, 1f, mem, Color.white, 0, 0, 1, null);
                    if (!grey) HomeBake.Glow(x, hookG, hookM, false, wallGlow, Color.white, 0.33f + 0.1f * sd.Idx, 0, 1, null);
                }
                if (!double.IsNaN(face[FACE_SILL])) HomeBake.Lit(x, HomeLook.Piece("sill"), WallAt(rw, x.WinSeg, 0.5, face[FACE_SILL], 0, winBottom), false, wallPiece, 1f, mem, Color.white, 0, 0, 1, null);
                // The rug and the mosaic share one transform at half the floor lift, shifted
                // toward the door.
                M34 rugM = M34.Translate(0, lift * 0.5, RUG_TOWARD_DOOR);
                HomeBake.Lit(x, HomeLook.Piece(x.Tidy ? "rug" : "rug_eclectic"), rugM, false, wall, 1f, mem, Color.white, 0, 0, 1, null);
                KitMeshData mosaic = HomeLook.Piece("mosaic");
                HomeBake.Lit(x, mosaic, rugM, false, wall, 1f, mem, Color.white, 0, 0, 1, null);

                // A count of 1 means only the painting's own face or the shelf's face is used,
                // never a neighbour.
                if (x.Hung && HomeLook.KPainting) Painting(x, rw, FaceOr(face, FACE_PAINT, FACE_PAINT, 1, inShelf), shelfH + PAINT_OVER, wallPiece, grey);

                // The doorway sign, stood against the measured door wall when there is one.
                double doorFaceDz = !double.IsNaN(face[FACE_LINTEL]) ? rw * 0.9238795325112867 - face[FACE_LINTEL] * rw : doorFaceZ;
                signM = M34.Translate(0, doorTop - 0.02, doorFaceDz); hasSign = true;
                HomeBake.Lit(x, HomeLook.Piece("lintel_sign"), signM, false, wallPiece, 0.3f, mem, Color.white, 0, 0, 1, null);
                if (!grey) HomeBake.Glow(x, HomeLook.Piece("lintel_sign_hue"), signM, false, wallPiece, x.OwnerLight, 0.45f, 0, 1, null);
            }

            // Every decor item in its slot, in the dwelling's own order.
            if (x.Decor)
            {
                // Each view whose slot lies outside the form's slots is skipped. The dwelling's
                // decor item at the same index is paired with it, or null past the end.
                int cnt = Hearth.DecorCount(x.V, x.Index);
                DecorView view = default;
                for (int i = 0; i < cnt; i++)
                {
                    if (!Hearth.DecorAt(x.V, x.Index, i, ref view)) continue;
                    if (view.Slot < 0 || view.Slot >= n) continue;
                    SlotDef sd = Hearth.SlotOf(form, view.Slot);
                    DecorItem item = i < d.Decor.Count ? d.Decor[i] : null;
                    Thing(x, view, sd, i, rw, face, shelfH, lift, winBottom, bedM, hasShelf ? shelfPiece : null, shelfM, hasSign, signM, grey, item);
                }
            }
            if (x.Memorial)
            {
                // The stone by the door and the blossoms laid in front of it.
                KitMeshData stone = HomeLook.Piece("memorial_stone");
                KitMeshData stoneG = HomeLook.Piece("memorial_stone_glow");
                // The stone's x, its offset from doorFaceZ and its turn are fixed; it is drawn
                // with full glow even in grey rooms.
                M34 stoneM = M34.Translate(1.15, 0, doorFaceZ + 0.7).Mul(M34.TurnY(-0.25));
                HomeBake.Lit(x, stone, stoneM, false, wall, 0f, 0, Color.white, 0, 0, 1, null);
                HomeBake.Glow(x, stoneG, stoneM, false, wall, Color.white, 0.60f, 0, 1, null);
                KitMeshData petal = _K?.Item?.Get("blossom");
                if (petal != null)
                    for (int i = 0; i < x.Blossoms && i < 6; i++)
                    {
                        float yaw = HomeLook.H01((uint)(x.Id * 13 + i), 7) * Mathf.PI * 2;
                        M34 m = M34.Translate(-0.75 + 0.36 * i, 0, doorFaceZ + 0.45 + 0.12 * (i % 2))
                            .Mul(M34.TurnY(yaw)).Mul(M34.Scale(0.48)).Mul(M34.Translate(0, -petal.MinY, 0));
                        // The hue argument steps by 9 per blossom, so each one is tinted
                        // differently.
                        HomeBake.Lit(x, petal, m, false, wall, 0f, 1, HomeLook.ItemColour(8, 318 + 9 * i, 0), 0.8f, 0, 1, null);
                    }
            }
        }

        /// <summary>
        /// Builds one decor item's transform from its slot kind and emits it, either as a player
        /// craft through TrinketLook or as a lit piece with an optional glow.
        /// </summary>
        private void Thing(BakeCtx x, DecorView dv, SlotDef sd, int i, double rw, double[] face, double shelfH, float floorTop, float winBottom,
            M34 bedM, KitMeshData shelf, M34 shelfM, bool hasSign, M34 signM, bool grey, DecorItem item = null)
        {
            KitMeshData glow = null; bool relic = false;
            // A craft the player laid down wins the mesh over the kind's.
            bool craft = item != null && item.Craft != 0 && TrinketLook.Drawn && TrinketLook.Frame(item.Craft) != null;
            // The seed mixes id, slot and kind, so the same item in the same slot always gets the
            // same variant.
            KitMeshData piece = craft ? TrinketLook.Frame(item.Craft) : ItemMesh(dv.Kind, dv.Var, x.Id * 1000 + dv.Slot * 37 + dv.Kind, out glow, out relic);
            if (piece == null) return;
            int slot = x.Slot;
            float s = SIZE_BY_SLOT[Mathf.Clamp(sd.Kind, 0, SIZE_BY_SLOT.Length - 1)] * (craft ? 1.1f : KindSize(dv.Kind));
            double yaw = HomeLook.H01((uint)(x.Id * 131 + dv.Slot * 17 + i), 23) * Math.PI * 2;
            // Slot kinds 3 and 4 use channel 0 in the material code; every other kind uses 1.
            int ch = sd.Kind == 3 || sd.Kind == 4 ? 0 : 1;

            M34 m;
            // Every piece is scaled about its own bottom.
            M34 rot = M34.TurnY(yaw);
            M34 sc = rot.Mul(M34.Scale(s));
            // A kind-18 item on a hook is laid on its side by a 90° turn about Z, which replaces
            // the hashed yaw.
            if (sd.Kind == 1 && dv.Kind == 18 && !craft) { rot = M34.TurnZ(Math.PI / 2); sc = rot.Mul(M34.Scale(s)); }   // lies down
            // Bounds are taken after rotation and scale, so the −blo.y lifts below put the rotated
            // piece's lowest point on its surface.
            HomeBake.BoundsOf(piece, sc, out Vector3 blo, out Vector3 bhi);
            switch (sd.Kind)
            {
                case 0:
                {
                    // On the shelf board's top, or against the wall at shelf height when there is no shelf piece.
                    double inF = FaceOr(face, Math.Min(4, sd.Idx), 0, 5, 0.08);
                    m = shelf == null
                        ? WallAt(rw, 5, sd.T, inF, SHELF_FRONT, shelfH)
                        : WallAt(rw, 5, sd.T, inF, SHELF_FRONT, shelfH + shelf.MaxY);
                    m = m.Mul(M34.Translate(0, -blo.y, 0)); m = m.Mul(sc);
                    break;
                }
                case 1:
                {
                    // Hanging below its hook.
                    double hookF = FaceOr(face, 5 + Math.Min(2, sd.Idx), 5, 3, 0.07);
                    m = WallAt(rw, 3, sd.T, hookF, 0, sd.H)
                        .Mul(M34.Translate(0, 0.15 - bhi.y + 0.02, 0.34 - (blo.z + bhi.z) * 0.5));
                    m = m.Mul(sc);
                    break;
                }
                case 2:
                {
                    // On the window sill.
                    double sill = !double.IsNaN(face[FACE_SILL]) ? face[FACE_SILL] : 0.05;
                    m = WallAt(rw, x.WinSeg, sd.T, sill, 0.07, winBottom);
                    m = m.Mul(M34.Translate(0, -blo.y, 0));
                    m = m.Mul(sc);
                    break;
                }
                case 4:
                {
                    // An offset into the bed.
                    Vector3 at = BED_AT[Mathf.Clamp(sd.Idx, 0, BED_AT.Length - 1)];
                    // Only 30% of the bottom offset is applied, so bed items sink partly into the
                    // nest.
                    m = bedM.Mul(M34.Translate(at.x, at.y - blo.y * 0.3, at.z));
                    m = m.Mul(sc);
                    break;
                }
                case 5:
                {
                    if (!hasSign) return;        // no sign, nothing to sit on it
                    m = signM.Mul(M34.Translate(0, -blo.y, 0.18));
                    m = m.Mul(sc);
                    break;
                }
                default:
                {
                    // On the floor, in a ring around the room centre.
                    double ang = (90 + sd.T * 22.5) * DEG;
                    double rr = sd.In;
                    m = M34.Translate(Math.Cos(ang) * rr, floorTop, Math.Sin(ang) * rr);
                    m = m.Mul(M34.Translate(0, -blo.y, 0)).Mul(sc);
                    break;
                }
            }
            if (craft)
            {
                // A craft counts as drawn only when Emit reports output; it skips the lit path
                // below.
                if (TrinketLook.Emit(x, item, m, slot, ch, grey, i) > 0) x.ThingsDrawn++;
                return;
            }
            Color tint = HomeLook.ItemColour(dv.Kind, dv.Hue, dv.Var);
            // Grey rooms drop the tint and use mode 2. Relics pass 0.45 where other items pass
            // 0.82.
            HomeBake.Lit(x, piece, m, false, HomeLook.Code(slot, ch, 0), 1f, grey ? 2 : 1, grey ? Color.white : tint, relic ? 0.45f : 0.82f, 0, 1, null);
            x.ThingsDrawn++;
            if (glow != null && !grey)
                HomeBake.Glow(x, glow, m, false, HomeLook.Code(slot, ch, 4), Color.white, i * 0.29f % 1f, 0, 1, null);
        }

        private static float KindSize(int kind) => kind == 19 ? 1.3f : kind == 9 ? 0.85f : kind == 14 ? 1.05f : kind == 11 ? 1.2f : 1f;

        // The mesh for an item kind: a relic from the wilds kit when the variant asks for one, otherwise a nest, forage
        // or item piece, with the variant picked from the seed.
        private KitMeshData ItemMesh(int kind, int var, int seed, out KitMeshData glow, out bool relic)
        {
            glow = null; relic = false;
            if (_K == null) return null;
            // Only item kinds 17, 18 and 19 have relic and nest forms.
            int rel = kind == 17 ? 0 : kind == 18 ? 1 : kind == 19 ? 2 : -1;
            // A variant above 0 asks for a relic, with "_rare" for variant 1. If neither the named
            // nor the base relic exists, it falls through to the nest path.
            if (rel >= 0 && var > 0 && _wilds != null)
            {
                string name = RELIC[rel] + (var == 1 ? "_rare" : "");
                KitMeshData r = _wilds.Get(name) ?? _wilds.Get(RELIC[rel]);
                if (r != null) { relic = true; glow = _wilds.Get(name + "_glow") ?? _wilds.Get(RELIC[rel] + "_glow"); return r; }
            }
            // A multiplicative hash of the seed, shifted and taken mod 3, gives variant 0, 1 or 2.
            int v = (int)(((uint)unchecked(seed * -1640531535) >> 9) % 3u);
            // Each variant lookup falls back to the first variant's name.
            if (rel >= 0 && _K.Nest != null) return _K.Nest.Get(NEST_VAR[rel][v]) ?? _K.Nest.Get(NEST_VAR[rel][0]);
            if (kind == 14 && _K.Forage != null) return _K.Forage.Get(LEAF_VAR[v]) ?? _K.Forage.Get("leaf");
            if (kind == 15 && _K.Forage != null) return _K.Forage.Get(PEBBLE_VAR[v]) ?? _K.Forage.Get("pebble");
            if (kind == 11 && _K.Nest != null) return _K.Nest.Get("plush");
            // Any other kind is looked up by its KIND_INFO name; kinds out of range give no mesh.
            if (_K.Item != null && kind >= 0 && kind < Norvanor.KIND_INFO.Length) return _K.Item.Get(Norvanor.KIND_INFO[kind].Name);
            return null;
        }

        // The frame on the shelf's wall, and a quad in front of it that shows the painting's own texture region.
        private void Painting(BakeCtx x, double rw, double inFace, double h, float wall, bool grey)
        {
            KitMeshData piece = HomeLook.Piece("frame_painting");
            M34 m = WallAt(rw, 5, 0.5, inFace, 0, h);
            HomeBake.Lit(x, piece, m, false, wall, 1, grey ? 2 : 0, Color.white, 0, 0, 1, null);
            // q is the vertex count before the quad is added, so the triangle indices below
            // address the four new vertices.
            ValeMeshBuilder b = x.Lit; int q = b.Count;
            Rect uv = x.PaintUv; float code = HomeLook.Code(x.Slot, 1, 1);
            // The quad's normal is the frame's local +Z, converted to the bake's space.
            m.N(0, 0, 1, out double nx, out double ny, out double nz);
            Vector3 n = x.F.Dir(nx, ny, nz);
            Color tint = grey ? new Color(0.55f, 0.55f, 0.58f, 1) : Color.white;
            for (int i = 0; i < 4; i++)
            {
                // Corners go (−,−), (+,−), (+,+), (−,+), on a 1.24 × 0.82 quad 0.06 in front of
                // the frame. The UVs take the matching corners of PaintUv.
                double u = i == 0 || i == 3 ? -0.62 : 0.62, v = i < 2 ? -0.41 : 0.41;
                m.P(u, v, 0.06, out double px, out double py, out double pz);
                Vector3 p = x.F.Local(px, py, pz);
                b.V(p, n, tint, new Vector4(code, 1f, i == 0 || i == 3 ? uv.xMin : uv.xMax, i < 2 ? uv.yMin : uv.yMax), Vector4.zero, Vector4.zero); x.Enc(p);
            }
            // Two triangles, 0-1-2 and 0-2-3, cover the quad.
            b.TriThree(q, q + 1, q + 2); b.TriThree(q, q + 2, q + 3);
        }
    }

    // The meeting-hearth's fire: three flames, sparks, embers and a light pool, anchored at the commons site. It fades in
    // while the commons is lit and fades out otherwise.
    public sealed class FireFx : IDisposable
    {
        /// <summary>
        /// Holds every mesh and material this effect creates, so Dispose can destroy them.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly Transform _root, _sparks, _embers, _light;
        private readonly Transform[] _flames = new Transform[3];
        private readonly Material _mat;
        private readonly ValeWorld _W;
        private readonly Buddies.Habitat.Kit.ValeMath.Terrain _T;
        private float _level;
        private bool _shown = true, _built;
        /// <summary>
        /// −1 forces the fire to be anchored on its first visible update.
        /// </summary>
        private int _site = -1;

        public float Level => _level;
        /// <summary>
        /// Six renderers: three flames, the sparks, the embers and the light.
        /// </summary>
        public int Draws => _root != null && _root.gameObject.activeSelf ? 6 : 0;

        public FireFx(Transform world, ValeWorld W, Buddies.Habitat.Kit.ValeMath.Terrain T)
        {
            _W = W; _T = T;
            _root = new GameObject("meeting-hearth-fire").transform; _root.SetParent(world, false);
            // Additive glow with culling off; opacity starts at 0, and Update raises it.
            _mat = ValeMats.Make("ValeHearthGlow", "hearth-fire", 2714, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mat.SetVector(ValeIds.Color, Vector4.one);
            _mat.SetFloat(ValeIds.SeeThrough, 1); _mat.SetFloat(ValeIds.Opacity, 0);
            float anim = HomeLook.Code(0, 0, 5), still = HomeLook.Code(0, 0, 6);
            // The flames' phases are 0, 0.17 and 0.34.
            for (int i = 0; i < 3; i++) _flames[i] = Part("flame" + (i + 1), HomeLook.Piece("fire_flame_" + (i + 1) + "_glow"), anim, 0.17f * i);
            _sparks = Part("sparks", HomeLook.Piece("fire_spark_glow"), still, 0.5f);
            _embers = Part("embers", HomeLook.Piece("fire_embers_glow"), anim, 0.8f);
            var lb = new ValeMeshBuilder("hearth-fire-light", false, true, 1);
            HomeLook.Pool(lb, new Vector3(0, 0.06f, 0), 6f, new Color(0.42f, 0.23519999f, 0.0924f, 0.42f), anim, 24, null);
            HomeLook.Blob(lb, new Vector3(0, 1.3f, 0), 2.6f, new Color(0.5f, 0.31f, 0.15f, 0.5f), anim, 12);
            UnityEngine.Mesh lm = lb.ToMesh(MeshTopology.Triangles, 1f, false);
            _owned.Add(lm); _light = WildsLook.Renderer(_root, "light", lm, _mat).transform;
            // Only the first flame's mesh decides whether the fire can ever be shown.
            _built = _flames[0] != null;
            // Starts hidden; only Update turns it on.
            _root.gameObject.SetActive(false);
        }

        private Transform Part(string name, KitMeshData k, float code, float phase)
        {
            // Returns null when no mesh can be made; every caller checks for null before use.
            UnityEngine.Mesh m = HomeBake.ToMesh(k, "hearth-" + name, code, phase);
            if (m == null) return null;
            _owned.Add(m); return WildsLook.Renderer(_root, name, m, _mat).transform;
        }

        /// <summary>
        /// Show(false) hides the fire at once. Show(true) only lets the next Update bring it back.
        /// </summary>
        public void Show(bool on) { _shown = on; if (!on && _root != null) _root.gameObject.SetActive(false); }

        // One frame of ambient life: the level eases in over ~2.2s and out over ~3.2s.
        public void Update(float dt, float t, ValeShared v, bool shed, float night)
        {
            int site = Hearth.CommonsSite(v);
            bool want = _shown && _built && site >= 0 && Hearth.CommonsLit(v) && HomeLook.KFire > 0.001f;
            // Step = dt divided by the fade time, so a full fade-in takes 2.2 s. At dt = 0.1 the
            // level rises 0.045 per frame.
            _level = Mathf.MoveTowards(_level, want ? 1 : 0, dt / (want ? 2.2f : 3.2f));
            // The ambient sound follows the level even on the frame the fire is hidden.
            HearthSounds.Ambient(0, _level);
            if (_level <= 0.001f || site < 0) { if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false); return; }
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            Structure s = v.Structures[site];
            // re-anchored only when the commons site changes
            if (site != _site)
            {
                _site = site;
                _root.localPosition = ResidentView.UnitToUnity(_W, _T, s.X, s.Y);
                // Converts the site's yaw from radians to degrees and negates it.
                _root.localRotation = Quaternion.Euler(0, (float)-(StructuresView.YawOf(s.X, s.Y) * 57.295780181884766), 0);
            }
            float dance = _level * Mathf.Clamp(HomeLook.KFire, 0f, 2f);
            // With level 1 and KFire 2, dance is 2, so opacity sits at the 1.4 cap. At lower
            // values it flickers by up to ±8%.
            _mat.SetFloat(ValeIds.Opacity, Mathf.Min(1.4f, dance * (0.92f + 0.08f * Mathf.Sin(t * 9.1f))));
            // Scale grows from 0.55 to 1.0 as the fire fades in.
            float ls = 0.55f + 0.45f * _level;
            for (int i = 0; i < 3; i++)
            {
                Transform p = _flames[i]; if (p == null) continue;
                // The height wobble stays within ±0.16.
                float w = 0.1f * Mathf.Sin(t * (7.3f + 1.7f * i) + i * 1.9f) + 0.06f * Mathf.Sin(t * (13.1f + 2.3f * i) + i);
                p.localScale = new Vector3(ls * (1 + 0.05f * Mathf.Sin(t * 5.3f + i)), ls * (1 + w), ls * (1 + 0.05f * Mathf.Cos(t * 4.7f + i)));
                // The flames spin at 14, 23 and 32 degrees per second.
                p.localRotation = Quaternion.Euler(2.5f * Mathf.Sin(t * 3.1f + i), t * (14f + 9f * i), 2.5f * Mathf.Cos(t * 2.7f + i));
            }
            // Sparks are hidden while shed is true and animated only when shown.
            if (_sparks != null) { bool on = !shed; if (_sparks.gameObject.activeSelf != on) _sparks.gameObject.SetActive(on); if (on) { _sparks.localRotation = Quaternion.Euler(0, t * 34f, 0); _sparks.localScale = new Vector3(1, (0.9f + 0.15f * Mathf.Sin(t * 2.1f)) * ls, 1); } }
            if (_embers != null) _embers.localScale = Vector3.one * (0.92f + 0.08f * Mathf.Sin(t * 3.7f));
            if (_light != null) _light.localScale = Vector3.one * (0.9f + 0.1f * _level + 0.03f * Mathf.Sin(t * 6.3f));
        }

        /// <summary>
        /// Destroys the owned meshes and materials, then the root with its renderers.
        /// </summary>
        public void Dispose() { foreach (UnityEngine.Object o in _owned) ThreeToUnity.Kill(o); _owned.Clear(); if (_root != null) ThreeToUnity.Kill(_root.gameObject); }
    }
}
