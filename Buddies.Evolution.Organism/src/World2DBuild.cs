/*
 * Runs structure building in the 2D vale. It holds a table of blueprints with their stage
 * thresholds, places structure sites (sites made through AddSite also get a small heap of
 * material), and drives a resident's cycle of fetching, carrying and setting in material. Each
 * structure's site is a locked, persistent object in the vale's object list, linked both by index
 * and by object Id. Append reuses dead slots, and Check re-links sites and carry state that have
 * drifted. No build step does anything until EnsureStructures has created the vale's structure
 * list, which it does once. Every piece set in, whether by a resident or by the curator, goes
 * through AddPiece, which queues completed structures for DeliverDone to reward nearby
 * contributors.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Building in the 2D vale: blueprints that want stick, leaf or pebble pieces, the structures
    /// placed over the vale's objects, a resident's carry and set-in, and the curator that sets
    /// in material dropped near a site.
    /// </summary>
    public static class World2DBuild
    {
        /// <summary>
        /// Base object bound. Outside a vivarium it is the whole bound. Inside a vivarium it is the
        /// starting point to which extra room is added. The "vale is full" refusal text also quotes
        /// this number.
        /// </summary>
        public const System.Int32 MAX_OBJECTS_VALE = 96;
        /// <summary>The hard ceiling on a vale's object list.</summary>
        public const System.Int32 OBJECTS_BOUND = 2048;
        /// <summary>
        /// Structure count outside the craft system; MaxStructures switches to MAX_STRUCTURES_CRAFT
        /// when v.Craft is set.
        /// </summary>
        public const System.Int32 MAX_STRUCTURES = 8;
        /// <summary>
        /// Distinct contributor seeds kept per structure. AddContrib drops any new seed past this
        /// count, so that seed can never match in DeliverDone.
        /// </summary>
        public const System.Int32 MAX_CONTRIB = 16;
        public const System.Int32 MAX_STRUCTURES_CRAFT = 12;
        /// <summary>
        /// KindValence[16] must reach this for KnowsBuilding to hold. A missing valence array
        /// counts as 0, so it fails.
        /// </summary>
        public const System.Double BUILD_KNOWN = 0.06d;
        public const System.Double BUILD_HUNGRY = 200f;
        public const System.Double BUILD_TIRED = 160f;
        public const System.Double SITE_CLEAR_U = 8;
        public const System.Double SITE_CLEAR_MIN_U = 4;
        public const System.Double PAD_CENTRE_U = 6;
        public const System.Int32 HEAP = 3;
        public const System.Double HEAP_MIN_U = 3;
        public const System.Double HEAP_MAX_U = 7;
        public const System.Int32 HEAP_TRIES = 16;
        /// <summary>
        /// XORed into the placement seed, both for the opening sites and for each player-placed
        /// site.
        /// </summary>
        public const System.UInt32 SLOT_SALT = 0x5B1D9C37;
        public const System.Double PLACE_STR = 120;
        public const System.Double PROGRESS_STR = 200d;
        public const System.Double DONE_STR = 255d;
        /// <summary>
        /// Material bits are ORed into a blueprint's Mats mask and tested by Wants through MatBit.
        /// </summary>
        public const System.Int32 MAT_STICK = 1 << 0;
        public const System.Int32 MAT_LEAF = 1 << 1;
        public const System.Int32 MAT_PEBBLE = 1 << 2;
        public const System.Int32 MAT_ALL = MAT_STICK | MAT_LEAF | MAT_PEBBLE;
        public const System.String CURATOR = "curator";
        public const System.String COMMONS_KEY = "hearth";
        /// <summary>
        /// The three material kinds are consecutive, so o.Kind - KIND_STICK gives a composition
        /// index of 0, 1 or 2 for Comp and CairnComp.
        /// </summary>
        const System.Int32 KIND_STICK = 13;
        const System.Int32 KIND_LEAF = 14;
        const System.Int32 KIND_PEBBLE = 15;
        const System.Int32 KIND_SITE = 16;
        /// <summary>
        /// The vale grid is GRID_N by GRID_N bytes, indexed row * GRID_N + column, and a nonzero
        /// byte marks a blocked cell.
        /// </summary>
        const System.Int32 GRID_N = 64;
        /// <summary>Room for more things: the headroom under the vale's object bound plus any dead slot.</summary>
        public static System.Int32 RoomFor(ValeShared v) { return v == null ? 0 : System.Math.Max(0, MaxObjectsVale(v) - v.Objects.Count) + DeadSlots(v); }
        /// <summary>The vale's object bound: 96, plus the wild's ceiling and two per resident in a vivarium, never above <see cref="OBJECTS_BOUND"/>.</summary>
        public static System.Int32 MaxObjectsVale(ValeShared v) { if (v == null || !v.Vivarium) return MAX_OBJECTS_VALE; int c = MAX_OBJECTS_VALE + WildsTune.MaxWild(v) + 2 * v.Residents.Count; return c <= OBJECTS_BOUND ? c : OBJECTS_BOUND; }
        /// <summary>The live bound of the vale's structure list: 8, or 12 while the craft system is alive.</summary>
        public static System.Int32 MaxStructures(ValeShared v) { return (v == null || v.Craft == null) ? MAX_STRUCTURES : MAX_STRUCTURES_CRAFT; }
        /// <summary>
        /// Linear search returning the first spec with a matching key. A null or unknown key yields
        /// null, which every caller treats as "not a blueprint".
        /// </summary>
        public static BlueprintSpec Of(System.String key) { if (key != null) { for (int i = 0; i < BLUEPRINTS.Length; i++) { if (BLUEPRINTS[i].Key == key) return BLUEPRINTS[i]; } } return null; }
        public static System.Boolean IsBlueprint(System.String key) { return Of(key) != null; }
        /// <summary>
        /// Any kind that is not one of the three materials maps to 0, so Wants rejects it against
        /// every blueprint.
        /// </summary>
        public static System.Int32 MatBit(System.Int32 kind) { switch (kind) { case KIND_STICK: return MAT_STICK; case KIND_LEAF: return MAT_LEAF; case KIND_PEBBLE: return MAT_PEBBLE; } return 0; }
        /// <summary>The stage reached once the pieces meet each threshold.</summary>
        public static System.Int32 StageOf(BlueprintSpec bp, System.Int32 pieces) { if (bp == null) return 0; if (pieces >= bp.Need[2]) return 3; if (pieces >= bp.Need[1]) return 2; if (pieces >= bp.Need[0]) return 1; return 0; }
        /// <summary>The object cap of the world's vale.</summary>
        public static System.Int32 MaxObjects(World w) { return w == null || w.Shared == null ? 40 : MaxObjectsVale(w.Shared); }
        /// <summary>
        /// A non-null Structures list is the marker that EnsureStructures (or PlaceBlueprint) has
        /// set the vale up. Every resident build step returns early without it.
        /// </summary>
        static System.Boolean Structured(World w) { return w != null && w.Shared != null && w.Shared.Structures != null; }
        public static System.Boolean Structured(Sim sim) { return sim != null && Structured(sim.World); }
        /// <summary>One unfinished blueprint accepting one material (kind, -1 = any).</summary>
        public static System.Boolean Wants(Structure st, System.Int32 kind) { if (st == null || st.Stage >= 3) return false; BlueprintSpec bp = Of(st.Bp); if (bp == null) return false; return kind < 0 || ((bp.Mats & MatBit(kind)) != 0); }
        /// <summary>
        /// Kind -1 passes the material test in Wants, so this is true as soon as any structure with
        /// a known blueprint is below stage 3.
        /// </summary>
        public static System.Boolean AnyWants(ValeShared v) { if (v == null || v.Structures == null) return false; for (int i = 0; i < v.Structures.Count; i++) { if (Wants(v.Structures[i], -1)) return true; } return false; }
        /// <summary>The nearest unfinished blueprint wanting this material.</summary>
        public static System.Int32 NearestWanting(ValeShared v, System.Double x, System.Double y, System.Int32 kind, out System.Double dU) { dU = 0; System.Int32 best = -1; if (v == null || v.Structures == null) return -1; for (int i = 0; i < v.Structures.Count; i++) { Structure st = v.Structures[i]; if (!Wants(st, kind)) continue; System.Double d = World2D.DistU(v.Span, x, y, st.X, st.Y); if (best < 0 || d < dU) { best = i; dU = d; } } return best; }
        /// <summary>The structure whose site is this index, -1 if none.</summary>
        public static System.Int32 StructureOfSite(ValeShared v, System.Int32 idx) { if (v == null || v.Structures == null || idx < 0) return -1; for (int i = 0; i < v.Structures.Count; i++) { if (v.Structures[i].Site == idx) return i; } return -1; }
        /// <summary>Awake, alive, knows building, not past the chemical limits, and a blueprint still wanting.</summary>
        public static System.Boolean CanBuild(Sim sim) { World w = sim == null ? null : sim.World; if (!Structured(w) || w.Carried || !sim.Alive || Mind.IsAsleep(sim)) return false; if (!KnowsBuilding(sim)) return false; float[] ch = sim.Chem; if (ch[19] >= 110d || ch[16] >= BUILD_HUNGRY || ch[17] >= BUILD_TIRED) return false; return AnyWants(w.Shared); }
        /// <summary>
        /// Reads valence slot 16, the same number as the site kind. A null sim, a null array or one
        /// of 16 entries or fewer gives 0, which is below BUILD_KNOWN.
        /// </summary>
        public static System.Boolean KnowsBuilding(Sim sim) { return (sim == null || sim.KindValence == null || 16 >= sim.KindValence.Length ? 0 : sim.KindValence[16]) >= BUILD_KNOWN; }
        /// <summary>Whether building wins over what the agent attends to.</summary>
        public static System.Boolean BuildingWins(Sim sim) { Attend att = sim.Attend; if (att == null) return true; if (att.Kind == 16 || WorldStep.IsMaterial(att.Kind)) return true; float[] kv = sim.KindValence; if (kv == null || att.Kind < 0 || att.Kind >= kv.Length) return true; return kv[16] >= kv[att.Kind]; }
        /// <summary>
        /// Free means lying on the ground, neither carried nor locked, a material kind, not the
        /// object the world reports as held, and with Fresh at 0 or below.
        /// </summary>
        static System.Boolean FreeMaterial(World w, System.Int32 i, WorldObject o) { return o != null && o.Present && !(o.Carried || o.Locked) && WorldStep.IsMaterial(o.Kind) && i != World2DStep.HeldRaw(w) && o.Fresh <= 0; }
        /// <summary>
        /// Steers a carrier toward the nearest structure, measured from the agent, that wants the
        /// carried kind. It returns false with a zero target when the hand is empty or no structure
        /// wants that kind.
        /// </summary>
        public static System.Boolean DeliverPull2D(Sim sim, out System.Double tx, out System.Double ty) { tx = ty = 0; World w = sim.World; if (!Structured(w)) return false; SocState soc = sim.Soc; System.Int32 ci = soc.CarryIdx; if (ci < 0 || ci >= w.Objects.Count) return false; System.Double d; System.Int32 si = NearestWanting(w.Shared, w.X, w.Y, w.Objects[ci].Kind, out d); if (si < 0) return false; Structure st = w.Shared.Structures[si]; tx = st.X; ty = st.Y; return true; }
        /// <summary>
        /// Only an empty-handed agent that passes CanBuild and BuildingWins gets a fetch target.
        /// </summary>
        public static System.Boolean FetchPull2D(Sim sim, out System.Double tx, out System.Double ty) { tx = ty = 0; World w = sim.World; if (sim.Soc.CarryIdx >= 0 || !CanBuild(sim) || !BuildingWins(sim)) return false; System.Int32 best = -1; System.Double bd = 0; // THE NEAREST FREE MATERIAL A BLUEPRINT WANTS
            // A material qualifies only if some unfinished blueprint wants its kind. Among those,
            // the nearest to the agent by DistU wins, and the first wins a tie.
            for (System.Int32 i = 0; i < w.Objects.Count; i++) { WorldObject o = w.Objects[i]; System.Double d; if (!FreeMaterial(w, i, o) || NearestWanting(w.Shared, o.X, o.Y, o.Kind, out d) < 0) continue; System.Double dist = World2D.DistU(w.Span, w.X, w.Y, o.X, o.Y); if (best < 0 || dist < bd) { best = i; bd = dist; } }
            if (best < 0) return false; tx = w.Objects[best].X; ty = w.Objects[best].Y; return true;
        }
        /// <summary>The nearest free material within reach that some unfinished blueprint wants.</summary>
        public static System.Int32 PickableNear(Sim sim)
        {
            World w = sim.World;
            // Uses the same gate as FetchPull2D except BuildingWins, so a pick can be offered even
            // while attention favours something else.
            if (sim.Soc.CarryIdx >= 0 || !CanBuild(sim)) return -1;
            System.Int32 best = -1;
            System.Double bd = 0;
            // Reach is measured with BrainDist, not DistU, and must be under 0.07. The nearest
            // such free, wanted material is returned, or -1.
            for (System.Int32 i = 0; i < w.Objects.Count; i++) { WorldObject o = w.Objects[i]; if (!FreeMaterial(w, i, o)) continue; System.Double d = World2DStep.BrainDist(w, o.X, o.Y); System.Double nd; if (!(d < 0.07d && NearestWanting(w.Shared, o.X, o.Y, o.Kind, out nd) >= 0)) continue; if (best < 0 || d < bd) { best = i; bd = d; } }
            return best;
        }
        /// <summary>Picks a free material up into the agent's hand.</summary>
        public static System.Boolean PickUp(Sim sim, System.Int32 idx)
        {
            World w = sim.World;
            // Refused when structures are not set up, the hand is already full or the index is out
            // of range.
            if (!Structured(w) || sim.Soc.CarryIdx >= 0 || idx < 0 || idx >= w.Objects.Count) return false;
            WorldObject o = w.Objects[idx];
            if (!FreeMaterial(w, idx, o)) return false;
            // The object leaves the ground. Carried stays true while Present is false and Ttl is
            // -1, and that Carried flag is what keeps DeadSlot from recycling the slot.
            o.Carried = true;
            o.Present = false;
            o.Ttl = -1;
            o.Vx = o.Vy = 0;
            o.Fresh = 0;
            o.X = w.X;
            o.Y = w.Y;
            // CarryIdx is the only link from the resident to the object. Check later demands that
            // each carried object has exactly one resident pointing at it.
            sim.Soc.CarryIdx = idx;
            BiochemStep.FireStim(sim, 1, 8d, 0);
            World2DSoc.Credit(sim, o.Kind, 0, 1);
            return true;
        }
        /// <summary>Puts the held thing back on the ground at the agent's feet. True if something was dropped.</summary>
        public static System.Boolean Drop(Sim sim)
        {
            World w = sim == null ? null : sim.World;
            if (w == null) return false;
            System.Int32 idx = sim.Soc.CarryIdx;
            // The hand is emptied and the Play carry reason cleared before any validation, so even
            // a stale or invalid index leaves the resident holding nothing.
            sim.Soc.CarryIdx = -1;
            if (sim.Play != null) { sim.Play.CarryWhy = 0; sim.Play.CarryFor = null; }
            if (idx < 0 || idx >= w.Objects.Count) return false;
            WorldObject o = w.Objects[idx];
            if (o == null || !o.Carried) return false;
            // The drop point is clamped inside the walls, moved onto the deck on a raised level,
            // then snapped to an open cell.
            System.Double x = World2D.ClampWall(w.X), y = World2D.ClampWall(w.Y);
            // On a raised level the ground is the deck.
            if (w.Lv != 0 && w.Shared != null) Ground.DeckDrop(w.Shared, w, ref x, ref y);
            World2D.SnapOpen(World2D.GridOf(w), ref x, ref y);
            o.Carried = false;
            o.Present = true;
            // Ttl 0 with Present true makes it an ordinary grounded object again, so it is not
            // counted as a dead slot.
            o.Ttl = 0;
            o.Fresh = 0;
            o.Vx = o.Vy = 0;
            o.X = x;
            o.Y = y;
            return true;
        }
        /// <summary>The carried thing follows the hand.</summary>
        public static void StepCarry(Sim sim)
        {
            World w = sim.World;
            System.Int32 idx = sim.Soc.CarryIdx;
            if (idx < 0 || w == null) return;
            // A stale carry (index out of range, null object, object no longer flagged carried, or
            // no structures) is cleared without calling Drop, so the object is not moved.
            if (idx >= w.Objects.Count || w.Objects[idx] == null || !w.Objects[idx].Carried || !Structured(w)) { sim.Soc.CarryIdx = -1; return; }
            WorldObject o = w.Objects[idx];
            o.X = w.X;
            o.Y = w.Y;
            // Released when asleep, on plenty, or when nothing still wants it.
            System.Double dist;
            // Drop releases the object at the agent's current clamped and snapped position. It
            // fires when the agent is asleep, when Chem[16] is at 200 or more, or when no
            // unfinished blueprint wants this kind.
            if (Mind.IsAsleep(sim) || sim.Chem[16] >= 200d || NearestWanting(w.Shared, w.X, w.Y, o.Kind, out dist) < 0) Drop(sim);
        }
        /// <summary>Sets a carried or nearby material into the nearest structure wanting it.</summary>
        public static void StepBuild(Sim sim)
        {
            World w = sim.World;
            if (!Structured(w)) return;
            ValeShared v = w.Shared;
            SocState soc = sim.Soc;
            System.Int32 ci = soc.CarryIdx;
            System.Double dU;
            if (ci >= 0 && ci < w.Objects.Count && w.Objects[ci].Carried)
            {
                // Carries whose Play reason is 6, 7 or 8 are left alone here and never set in by
                // this step.
                if (sim.Play != null && (sim.Play.CarryWhy == 6 || sim.Play.CarryWhy == 7 || sim.Play.CarryWhy == 8)) return;
                System.Double d1;
                System.Int32 hit = NearestWanting(v, w.X, w.Y, w.Objects[ci].Kind, out d1);
                // The carried piece is set in only when a wanting structure is within about 4.45
                // units. CarryIdx is cleared before SetIn because SetIn consumes the object.
                if (hit >= 0 && d1 < 4.454545454545454d) { soc.CarryIdx = -1; SetIn(sim, v, hit, ci, true); }
                return;
            }
            // With nothing carried, the agent must stand within 3.4 units of the nearest structure
            // wanting any material.
            System.Int32 si = NearestWanting(v, w.X, w.Y, -1, out dU);
            if (si < 0 || dU > 3.4d) return;
            Structure st = v.Structures[si];
            System.Int32 best = -1;
            // The loose piece is searched for around the structure, not around the agent, and must
            // lie strictly within 2.6 units of it. The nearest one wins.
            System.Double bd = 2.6d;
            for (System.Int32 i = 0; i < w.Objects.Count; i++) { WorldObject o = w.Objects[i]; if (!FreeMaterial(w, i, o) || !Wants(st, o.Kind)) continue; System.Double d = World2D.DistU(v.Span, o.X, o.Y, st.X, st.Y); if (d < bd) { bd = d; best = i; } }
            if (best >= 0) SetIn(sim, v, si, best, false);
        }
        /// <summary>The 0.7/0.35 development of a piece: fewer pieces and a rarer material count more.</summary>
        static System.Double Develop(Structure st, System.Int32 mi) { System.Double p = st.Pieces; System.Double matShare = 1 / (1 + p * 0.05d); System.Double sameShare = p > 0 ? (mi >= 0 && mi < st.Comp.Length ? (System.Double)st.Comp[mi] : 0) / p : 0; System.Double dev = matShare * 0.7d + (1 - sameShare) * 0.35d; return dev < 0 ? 0 : dev > 1 ? 1 : dev; }
        /// <summary>A resident sets a piece into a structure.</summary>
        static void SetIn(Sim sim, ValeShared v, System.Int32 si, System.Int32 idx, System.Boolean carried)
        {
            World w = sim.World;
            WorldObject o = w.Objects[idx];
            Structure st = v.Structures[si];
            // Materials map to 0, 1 or 2 here. The range checks in Develop and AddPiece keep any
            // other kind out of Comp.
            System.Int32 matIdx = o.Kind - KIND_STICK;
            // Develop runs before AddPiece, so it sees the counts without this piece. For example,
            // with 10 pieces of which 5 match this material: matShare = 1/1.5 ≈ 0.667 and
            // sameShare = 0.5, giving dev ≈ 0.467 + 0.175 = 0.642.
            System.Double dev = Develop(st, matIdx);
            o.Carried = false;
            World2DStep.Consume2D(w, idx);
            // The stage before this piece is kept so the progress stimulus fires only on a stage
            // rise.
            System.Int32 prev = st.Stage;
            AddPiece(v, st, matIdx, sim.GenomeSeed);
            sim.Soc.Built += 1;
            // The per-world cairn tallies are capped at 80. EnsureStructures later sums CairnN
            // into a cairn's pieces and CairnComp into its composition.
            if (w.CairnComp != null && w.CairnN < 80) { w.CairnN += 1; if (matIdx >= 0 && matIdx < 3) w.CairnComp[matIdx] += 1; }
            // Reward scales with development: dev 0.642 gives 12 + 24 * 0.642 ≈ 27.4, and the
            // range runs from 12 at dev 0 to 36 at dev 1.
            BiochemStep.FireStim(sim, 1, 12 + 24 * dev, 0);
            BiochemStep.FireStim(sim, 17, 90d, 0);
            BiochemStep.FireStim(sim, 19, PLACE_STR, 0);
            World2DSoc.Credit(sim, 16, dev, 1);
            WorldStep.Milestone(sim, ref sim.DidBuild, "first time building something");
            if (st.Stage > prev) BiochemStep.FireStim(sim, 20, PROGRESS_STR, 0);
        }
        /// <summary>Adds one piece; a structure that completes is queued for the completion delivery.</summary>
        static void AddPiece(ValeShared v, Structure st, System.Int32 matIdx, System.String seed)
        {
            st.Pieces += 1;
            if (matIdx >= 0 && matIdx < st.Comp.Length) st.Comp[matIdx] += 1;
            AddContrib(st, seed ?? "", 1);
            // The stage is recomputed from the total piece count, so one piece can jump straight
            // to any threshold it crosses.
            System.Int32 wants = StageOf(Of(st.Bp), st.Pieces);
            // A structure is queued only on the step that takes it from below 3 to 3. A finished
            // structure is no longer wanted, so it cannot be queued twice. Done records the tick.
            if (wants >= 3 && st.Stage < 3) { st.Done = v.Tick; if (v.PendingDone == null) v.PendingDone = new System.Collections.Generic.List<System.Int32>(); v.PendingDone.Add(st.Id); }
            st.Stage = wants;
        }
        /// <summary>Counts a contributor by seed, at most 16 names.</summary>
        static void AddContrib(Structure st, System.String seed, System.Int32 n)
        {
            // A repeat contributor just has its count raised. The list is scanned in order and the
            // first match takes the count.
            for (int i = 0; i < st.By.Count; i++) { if (st.By[i].Seed == seed) { st.By[i].N += n; return; } }
            if (st.By.Count < MAX_CONTRIB) st.By.Add(new Contrib { Seed = seed, N = n });
        }
        /// <summary>Rewards the nearby contributors of each structure completed since the last call.</summary>
        public static void DeliverDone(ValeShared v)
        {
            // Nothing to deliver, including when the queue was never created.
            if (v == null || v.PendingDone == null || v.PendingDone.Count == 0) return;
            for (int i = 0; i < v.PendingDone.Count; i++)
            {
                Structure st = null;
                // Queued entries are structure Ids, not list positions. An Id no longer in the
                // list is skipped.
                for (int j = 0; j < v.Structures.Count; j++) { if (v.Structures[j].Id == v.PendingDone[i]) { st = v.Structures[j]; break; } }
                if (st == null) continue;
                for (int ri = 0; ri < v.Residents.Count; ri++)
                {
                    Sim p = v.Residents[ri];
                    // Dead residents, residents without a world and residents whose world is being
                    // carried get nothing.
                    if (p == null || !p.Alive || p.World == null || p.World.Carried) continue;
                    System.Boolean mine = false;
                    // Having a contributor entry is enough, whatever its count. A bridge founder
                    // added with N = 0 therefore qualifies.
                    for (int ci = 0; ci < st.By.Count; ci++) { if (st.By[ci].Seed == p.GenomeSeed) { mine = true; break; } }
                    if (!mine) continue;
                    // The contributor must also be within 20 units of the structure at delivery
                    // time.
                    if (World2D.DistU(v.Span, p.World.X, p.World.Y, st.X, st.Y) > 20d) continue;
                    BiochemStep.FireStim(p, 21, DONE_STR, 0);
                    // The life log entry is written only for a resident's first finished
                    // structure. The counter grows on every one.
                    if (p.Soc.Finished == 0) WorldStep.LogLife(p, "milestone", "finished a structure with its own hands");
                    p.Soc.Finished += 1;
                }
            }
            // The whole queue is cleared after delivery, including Ids that were skipped.
            v.PendingDone.Clear();
        }
        /// <summary>The curator sets a material lying near a wanting blueprint into it by itself.</summary>
        public static System.Boolean CuratorSetIn(ValeShared v, System.Int32 idx)
        {
            if (v == null || v.Structures == null || idx < 0 || idx >= v.Objects.Count) return false;
            WorldObject o = v.Objects[idx];
            // Only a material lying on the ground, present and not carried, can be taken by the
            // curator. Unlike FreeMaterial, Locked and Fresh are not checked.
            if (o == null || !o.Present || o.Carried || !WorldStep.IsMaterial(o.Kind)) return false;
            System.Int32 best = -1;
            // A search radius of 3.1 units around the object. Because the comparison is <=, a
            // later structure at an equal distance replaces an earlier one.
            System.Double bd = 3.1d;
            for (int i = 0; i < v.Structures.Count; i++) { Structure st = v.Structures[i]; if (!Wants(st, o.Kind)) continue; System.Double d = World2D.DistU(v.Span, o.X, o.Y, st.X, st.Y); if (d <= bd) { bd = d; best = i; } }
            if (best < 0) return false;
            Structure hit = v.Structures[best];
            o.Present = false;
            // Ttl 150 rather than -1 keeps the hidden object out of DeadSlot and DeadSlots, which
            // both require Ttl below 0.
            o.Ttl = 150;
            o.Vx = o.Vy = 0;
            // The piece is credited to the CURATOR seed, so completion rewards go only to
            // residents whose seed also appears in the list.
            AddPiece(v, hit, o.Kind - KIND_STICK, CURATOR);
            World2DSoc.CuratorShows(v, 1, 16, 0.8d, hit.X, hit.Y);
            return true;
        }
        /// <summary>The player places a new blueprint on open ground. &lt; 0 if refused.</summary>
        public static System.Int32 PlaceBlueprint(ValeShared v, System.String key, System.Double x, System.Double y) { System.String why; return PlaceBlueprint(v, key, x, y, out why); }
        /// <summary>As above, with the refusal line in <paramref name="why"/> (null on success).</summary>
        public static System.Int32 PlaceBlueprint(ValeShared v, System.String key, System.Double x, System.Double y, out System.String why) { why = "NOT A BLUEPRINT THIS VALE CAN TAKE"; BlueprintSpec bp = Of(key); if (v == null || bp == null || bp.Key == "cairn" || bp.Commons) return -1; if (v.Structures == null) v.Structures = new System.Collections.Generic.List<Structure>(); if (v.Structures.Count >= MaxStructures(v)) { why = "THIS VALE HOLDS ITS MOST STRUCTURES (" + MaxStructures(v).ToString() + ")"; return -1; } if (RoomFor(v) < 4) { why = "THIS VALE IS FULL -- NO ROOM FOR A SITE AND ITS HEAP (" + v.Objects.Count.ToString() + " OF " + MAX_OBJECTS_VALE.ToString() + " THINGS)"; return -1; } why = "NOT HERE -- NEEDS OPEN GROUND, AWAY FROM THINGS";
            // From here on a refusal reads "NOT HERE". The point must be finite, clamped,
            // snappable to an open cell, open over the blueprint's disc, and clear at the relaxed
            // 4-unit clearance with no avoid list.
            if (!Js.IsFinite(x) || !Js.IsFinite(y)) return -1; x = World2D.ClampWall(x); y = World2D.ClampWall(y); if (!World2D.SnapOpen(v.Grid, ref x, ref y)) return -1; System.Int32 n = GRID_N; System.Int32 rc = CellsOf(v, bp); System.Int32 cx = World2D.Idx(x, n), rr = World2D.Idx(y, n); if (!DiscOpen(v.Grid, rr, cx, rc) || !ClearOf(v, x, y, SITE_CLEAR_MIN_U, bp.R, null)) return -1;
            // The heap seed mixes the vale seed, the salt, the current structure count and the
            // tick, so two placements at different counts or ticks get different heap offsets.
            System.UInt32 s = Rng.SeedInt(v.Seed, 24) ^ SLOT_SALT ^ (System.UInt32)(v.Structures.Count * 2654435769L) ^ (System.UInt32)v.Tick;
            // AddSite still fails when Append finds no room. The returned value is the new
            // structure's Id, not its list index.
            Structure site = AddSite(v, bp, x, y, ref s); if (site == null) { why = "THIS VALE IS FULL"; return -1; } why = null; return site.Id;
        }
        /// <summary>The first recyclable slot past the founders: absent, no despawn timer, not carried, not a site.</summary>
        static System.Int32 DeadSlot(ValeShared v) { for (int i = World2D.FOUNDERS; i < v.Objects.Count; i++) { WorldObject o = v.Objects[i]; if (o != null && !o.Present && o.Ttl < 0 && !o.Carried && !IsSiteIdx(v, i)) return i; } return -1; }
        /// <summary>The number of recyclable slots.</summary>
        public static System.Int32 DeadSlots(ValeShared v) { int n = 0; for (int i = World2D.FOUNDERS; i < v.Objects.Count; i++) { WorldObject o = v.Objects[i]; if (o != null && !o.Present && o.Ttl < 0 && !o.Carried && !IsSiteIdx(v, i)) n++; } return n; }
        /// <summary>
        /// Linear check of every structure's Site index. DeadSlot and DeadSlots use it so a site
        /// slot is never recycled.
        /// </summary>
        static System.Boolean IsSiteIdx(ValeShared v, System.Int32 i) { if (v.Structures != null) for (int k = 0; k < v.Structures.Count; k++) { if (v.Structures[k].Site == i) return true; } return false; }
        /// <summary>The opening set of a fresh vale: the existing cairn carrier with its pieces, then one site per starter blueprint. Returns whether the set was made.</summary>
        public static System.Boolean EnsureStructures(ValeShared v, System.Collections.Generic.IList<System.Double[]> avoid) { return EnsureStructures(v, avoid, null); }
        /// <summary>The ground marks of type 0 become extra areas to avoid.</summary>
        static IList<double[]> SiteAvoid(ValeShared v, IList<double[]> avoid)
        {
            // Marks are read through Ground. Only type-0 marks grow the avoid list.
            int marks = Ground.MarkCount(v);
            List<double[]> grown = null;
            for (int i = 0; i < marks; i++)
            {
                int type;
                double mx, my, mr;
                if (!Ground.MarkAt(v, i, out type, out mx, out my, out mr) || type != 0) continue;
                // The caller's list is copied, never changed, and only once the first type-0 mark
                // is found. With no such mark the original list (possibly null) is returned.
                if (grown == null) grown = avoid != null ? new List<double[]>(avoid) : new List<double[]>();
                // Each mark's radius is grown by 2 + 3.7, so a mark of radius 1 keeps sites 6.7
                // units plus the site's own R away.
                grown.Add(new double[] { mx, my, mr + 2 + 3.7 });
            }
            return grown ?? avoid;
        }
        /// <summary>As above; a hint marking a blueprint's spot is tried before a random slot.</summary>
        public static System.Boolean EnsureStructures(ValeShared v, System.Collections.Generic.IList<System.Double[]> avoid, System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<System.String, System.Double[]>> hints)
        {
            // Runs once per vale. An existing list means the opening set was already made, and the
            // method returns false.
            if (v == null || v.Structures != null) return false;
            v.Structures = new System.Collections.Generic.List<Structure>();
            avoid = SiteAvoid(v, avoid);
            int carrier = -1;
            // The first present site-kind object found becomes the cairn. Only one cairn is made
            // even if there are several.
            for (int i = 0; i < v.Objects.Count; i++) { WorldObject o = v.Objects[i]; if (o != null && o.Present && o.Kind == KIND_SITE) { carrier = i; break; } }
            if (carrier >= 0)
            {
                // The carrier is pinned so it stays put and outlives cleanup.
                WorldObject o = v.Objects[carrier]; o.Locked = true; o.Persist = true; o.Vx = o.Vy = 0;
                Structure st = NewStructure(v, "cairn", o.X, o.Y, carrier);
                BlueprintSpec cbp = Of("cairn");
                for (int ri = 0; ri < v.Residents.Count; ri++)
                {
                    Sim p = v.Residents[ri];
                    if (p == null || p.World == null || p.World.CairnN <= 0) continue;
                    // Each resident's cairn tally becomes pieces credited to that resident.
                    // Residents with no tally are skipped.
                    int n = p.World.CairnN;
                    st.Pieces += n;
                    AddContrib(st, p.GenomeSeed, n);
                    // Composition tallies are rounded to the nearest whole number and added per
                    // material.
                    if (p.World.CairnComp != null) for (int k = 0; k < 3 && k < p.World.CairnComp.Length; k++) st.Comp[k] += (int)System.Math.Floor(p.World.CairnComp[k] + 0.5d);
                }
                // Pieces are capped at the top threshold. For example, tallies of 20 and 15 give
                // 35, which is clamped to 30, the cairn's third threshold, so the cairn opens at
                // stage 3.
                if (st.Pieces > cbp.Need[2]) st.Pieces = cbp.Need[2];
                st.Stage = StageOf(cbp, st.Pieces);
                // A cairn that opens finished gets a Done tick but is not queued in PendingDone,
                // so DeliverDone never rewards it.
                if (st.Stage >= 3) st.Done = v.Tick;
                v.Structures.Add(st);
            }
            // The opening seed omits the count and tick that PlaceBlueprint mixes in, so a given
            // vale seed and grid give the same random slots.
            uint s = Rng.SeedInt(v.Seed, 24) ^ SLOT_SALT;
            for (int k = 0; k < STARTER_SLOTS.Length; k++)
            {
                BlueprintSpec bp = Of(STARTER_SLOTS[k]);
                System.Double x, y;
                // A hint is tried before a random slot. A starter blueprint with neither gets no
                // site at all.
                if (HintSlot(v, bp, avoid, hints, out x, out y) || SlotGen(v, bp, avoid, ref s, out x, out y)) AddSite(v, bp, x, y, ref s);
            }
            return true;
        }
        /// <summary>The first hint for this blueprint whose cell is open and clear.</summary>
        public static System.Boolean HintSlot(ValeShared v, BlueprintSpec bp, System.Collections.Generic.IList<System.Double[]> avoid, System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<System.String, System.Double[]>> hints, out System.Double x, out System.Double y)
        {
            // The out position defaults to the vale centre when no hint fits.
            x = y = 0.5;
            if (v == null || bp == null || hints == null) return false;
            int n = GRID_N;
            int rc = CellsOf(v, bp);
            for (int k = 0; k < hints.Count; k++)
            {
                KeyValuePair<string, double[]> h = hints[k];
                double[] p = h.Value;
                // Hints for other blueprints, and hints with fewer than two coordinates, are
                // ignored.
                if (h.Key != bp.Key || p == null || p.Length < 2) continue;
                int cx = World2D.Idx(p[0], n), rr = World2D.Idx(p[1], n);
                // Only cells whose whole disc stays inside the one-cell border are accepted, which
                // is the same row and column range SlotGen scans.
                if (rr < rc + 1 || rr > n - 2 - rc || cx < rc + 1 || cx > n - 2 - rc || !DiscOpen(v.Grid, rr, cx, rc)) continue;
                // The hint is snapped to its cell centre before the ground test, so the site sits
                // on the grid like a random slot.
                double hx = (cx + 0.5) / n, hy = (rr + 0.5) / n;
                // Hints always use the full 8-unit clearance, with no relaxation.
                if (!ClearOf(v, hx, hy, SITE_CLEAR_U, bp.R, avoid)) continue;
                x = hx;
                y = hy;
                return true;
            }
            return false;
        }
        /// <summary>Cells <c>ceil(r / cellU)</c>.</summary>
        static System.Int32 CellsOf(ValeShared v, BlueprintSpec bp) { System.Double cu = v.Span / (System.Double)GRID_N; return (System.Int32)System.Math.Ceiling(bp.R / (cu > 0 ? cu : 1)); }
        /// <summary>A disc of radius <paramref name="rc"/> cells around (r,c), kept one cell off the edge, with every cell open; no grid = open.</summary>
        static System.Boolean DiscOpen(System.Byte[] grid, System.Int32 r, System.Int32 c, System.Int32 rc) { int n = GRID_N; if (grid == null || grid.Length != n * n) return true; for (int dr = -rc; dr <= rc; dr++) for (int dc = -rc; dc <= rc; dc++) { if (dr * dr + dc * dc > rc * rc) continue; int rr = r + dr, cc = c + dc; if (rr < 1 || cc < 1 || rr > n - 2 || cc > n - 2) return false; if (grid[rr * n + cc] != 0) return false; } return true; }
        /// <summary>The ground test: away from hearths, persistent things, other structures, the pad, the avoided areas and the raised floors.</summary>
        static System.Boolean ClearOf(ValeShared v, System.Double x, System.Double y, System.Double clear, System.Double r, System.Collections.Generic.IList<System.Double[]> avoid)
        {
            // Hearth checks come first; any block there refuses the spot.
            if (Hearth.SiteBlocked(v, x, y, r)) return false;
            // Only present, persistent objects count, with the caller's clearance as the minimum
            // distance.
            for (int i = 0; i < v.Objects.Count; i++) { WorldObject o = v.Objects[i]; if (o == null || !o.Present || !o.Persist) continue; if (World2D.DistU(v.Span, x, y, o.X, o.Y) < clear) return false; }
            // Spacing from another structure is the larger of the clearance and the sum of both
            // radii plus 2. Path (3.4) beside shelter (3.2) at clearance 8 needs 8.6 units.
            if (v.Structures != null) for (int i = 0; i < v.Structures.Count; i++) { Structure st = v.Structures[i]; BlueprintSpec bp = Of(st.Bp); double eff = System.Math.Max(clear, r + (bp != null ? bp.R : 0) + 2); if (World2D.DistU(v.Span, x, y, st.X, st.Y) < eff) return false; }
            // The pad centre is the vale centre snapped to an open cell. Sites must keep
            // PAD_CENTRE_U plus their own radius from it.
            double ax = 0.5, ay = 0.5;
            World2D.SnapOpen(v.Grid, ref ax, ref ay);
            if (World2D.DistU(v.Span, x, y, ax, ay) < PAD_CENTRE_U + r) return false;
            // Each avoid entry is x, y, radius. Entries that are null or shorter than three values
            // are skipped.
            if (avoid != null) for (int k = 0; k < avoid.Count; k++) { double[] a = avoid[k]; if (a != null && a.Length >= 3 && World2D.DistU(v.Span, x, y, a[0], a[1]) < a[2] + r) return false; }
            // A raised floor is ground taken.
            FootLayer fp = v.Foot;
            // Each raised floor in the foot layer blocks the ground within its radius plus the
            // site's radius.
            if (fp != null) for (int k = 0; k < fp.SN; k++) { if (World2D.DistU(v.Span, x, y, fp.SX[k], fp.SY[k]) < fp.SR[k] + r) return false; }
            return true;
        }
        /// <summary>The candidate cells and a random pick; the clearance relaxes 8 -> 4 when no cell qualifies.</summary>
        public static System.Boolean SlotGen(ValeShared v, BlueprintSpec bp, System.Collections.Generic.IList<System.Double[]> avoid, ref System.UInt32 s, out System.Double x, out System.Double y)
        {
            x = y = 0.5;
            if (v == null || bp == null) return false;
            int n = GRID_N;
            int rc = CellsOf(v, bp);
            System.Collections.Generic.List<System.Int32> cand = new System.Collections.Generic.List<System.Int32>();
            // The second pass runs only when the first found no cell, relaxing clearance from 8 to
            // 4 units. Both passes fail when the grid itself leaves no open disc.
            for (int pass = 0; pass < 2 && cand.Count == 0; pass++)
            {
                System.Double clear = pass == 0 ? SITE_CLEAR_U : SITE_CLEAR_MIN_U;
                // Rows and columns keep the disc one cell clear of the edge. With a 64-unit span,
                // a cell is 1 unit, so R 3.4 gives rc 4 and rows 5 to 55.
                for (int r = rc + 1; r <= n - 2 - rc; r++) for (int c = rc + 1; c <= n - 2 - rc; c++)
                {
                    if (!DiscOpen(v.Grid, r, c, rc)) continue;
                    System.Double cx = (c + 0.5) / n, cy = (r + 0.5) / n;
                    if (ClearOf(v, cx, cy, clear, bp.R, avoid)) cand.Add(r * n + c);
                }
            }
            if (cand.Count == 0) return false;
            // The random draw is scaled to the candidate count. The clamp below keeps a draw of
            // exactly 1 inside the list.
            int pick = (System.Int32)System.Math.Floor(Rng.StreamNext(ref s) * cand.Count);
            if (pick >= cand.Count) pick = cand.Count - 1;
            // A candidate stores row * n + column. Column and row are recovered and turned into
            // the cell centre as a fraction of the vale.
            x = ((cand[pick] % n) + 0.5) / n;
            y = ((cand[pick] / n) + 0.5) / n;
            return true;
        }
        /// <summary>The site object first, then a heap of three materials around it.</summary>
        static Structure AddSite(ValeShared v, BlueprintSpec bp, System.Double x, System.Double y, ref System.UInt32 s)
        {
            // The site object is made first. With no room, nothing is added and the caller sees
            // null.
            int site = Append(v, KIND_SITE, x, y, true);
            if (site < 0) return null;
            Structure st = NewStructure(v, bp.Key, x, y, site);
            v.Structures.Add(st);
            List<int> kinds = new List<int>(3);
            if ((bp.Mats & MAT_STICK) != 0) kinds.Add(KIND_STICK);
            if ((bp.Mats & MAT_LEAF) != 0) kinds.Add(KIND_LEAF);
            if ((bp.Mats & MAT_PEBBLE) != 0) kinds.Add(KIND_PEBBLE);
            // The foot layer is rebuilt after the structure is added and before the heap is
            // placed, so the ThingFits checks below run against a layer that includes the new
            // site.
            World2DFoot.Rebuild(v);
            for (int k = 0; k < HEAP && kinds.Count > 0; k++)
            {
                double hx = x, hy = y;
                double R = v.Span;
                // Heap kinds cycle through the blueprint's materials. With two material bits, the
                // heap gets two of the first and one of the second.
                int kind = kinds[k % kinds.Count];
                // A ring point that fits, or else the site itself.
                for (int t = 0; t < HEAP_TRIES; t++)
                {
                    // Each offset axis is drawn in -7 to 7 units. Only points whose distance from
                    // the site falls within 3 to 7 units, matching HEAP_MIN_U and HEAP_MAX_U, are
                    // tried.
                    double dxc = (Rng.StreamNext(ref s) * 2 - 1) * 7;
                    double dyc = (Rng.StreamNext(ref s) * 2 - 1) * 7;
                    double mag = Math.Sqrt(dxc * dxc + dyc * dyc);
                    if (mag < 3 || mag > 7) continue;
                    // Offsets are divided by the span to become fractions of the vale, then
                    // clamped inside the walls.
                    double cx = World2D.ClampWall(x + dxc / R), cy = World2D.ClampWall(y + dyc / R);
                    if (World2DFoot.ThingFits(v, kind, -1, cx, cy)) { hx = cx; hy = cy; break; }
                }
                // If all 16 tries fail, the piece starts at the site point. It is then snapped
                // open and adjusted by ThingAt.
                World2D.SnapOpen(v.Grid, ref hx, ref hy);
                World2DFoot.ThingAt(v, kind, -1, ref hx, ref hy);
                // A failed Append here is not checked, so a full vale gives a smaller heap while
                // the structure stays.
                Append(v, kind, hx, hy, false);
            }
            return st;
        }
        /// <summary>A bare site with no heap.</summary>
        internal static int AddCommons(ValeShared v, BlueprintSpec bp, double x, double y)
        {
            // Refused when structures are not set up or the count is at the current limit.
            if (v == null || bp == null || v.Structures == null || v.Structures.Count >= World2DBuild.MaxStructures(v)) return -1;
            int site = World2DBuild.Append(v, KIND_SITE, x, y, true);
            if (site < 0) return -1;
            Structure st = World2DBuild.NewStructure(v, bp.Key, x, y, site);
            v.Structures.Add(st);
            World2DFoot.Rebuild(v);
            return st.Id;
        }
        /// <summary>
        /// Places a bridge site with no heap, a rotation and an optional founder.
        /// </summary>
        internal static int AddBridge(ValeShared v, double x, double y, int rot, string founder)
        {
            BlueprintSpec bp = Of("bridge");
            if (v == null || bp == null || v.Structures == null || v.Structures.Count >= World2DBuild.MaxStructures(v)) return -1;
            int site = World2DBuild.Append(v, KIND_SITE, x, y, true);
            if (site < 0) return -1;
            Structure st = World2DBuild.NewStructure(v, bp.Key, x, y, site);
            // Rotation is masked to its low four bits, giving 0 to 15.
            st.Rot = rot & 15;
            // The founder is listed with zero pieces. That still counts as a contributor when
            // DeliverDone checks membership.
            if (founder != null) st.By.Add(new Contrib { Seed = founder, N = 0 });
            v.Structures.Add(st);
            World2DFoot.Rebuild(v);
            return st.Id;
        }
        /// <summary>Adds an object, reusing a dead slot first; -1 when the vale is at its bound.</summary>
        internal static int Append(ValeShared v, int kind, double x, double y, bool site)
        {
            // A dead slot is reused even when the list is at its bound. Only appending needs
            // headroom.
            int slot = DeadSlot(v);
            if (slot < 0 && v.Objects.Count >= MaxObjectsVale(v))
            {
                // The trace is written only in a vivarium that has reached the hard 2048 bound.
                // Other refusals are silent.
                if (v.Vivarium && v.Objects.Count >= OBJECTS_BOUND) v.Trace("the object list is at its memory bound (" + OBJECTS_BOUND.ToString() + "): a thing was not made");
                return -1;
            }
            // Every made object gets a fresh Id, including one in a recycled slot. Check relies on
            // this to notice when a structure's site slot now holds something else.
            v.NextId += 1;
            // A site always persists. Other kinds take Persist from the kind table.
            bool persist = site || Norvanor.KIND_INFO[kind].Persist;
            // A recycled slot is reset field by field, so nothing from its previous occupant
            // survives. A site is also locked.
            if (slot >= 0) { WorldObject o = v.Objects[slot]; o.Kind = kind; o.X = x; o.Y = y; o.Present = true; o.Ttl = 0; o.Vx = o.Vy = o.Wind = 0; o.Persist = persist; o.Fresh = 0; o.Locked = site; o.Pantry = false; o.Carried = false; o.Id = v.NextId; return slot; }
            v.Objects.Add(new WorldObject { Kind = kind, X = x, Y = y, Present = true, Ttl = 0, Vx = 0, Vy = 0, Wind = 0, Persist = persist, Fresh = 0, Locked = site, Id = v.NextId });
            return v.Objects.Count - 1;
        }
        /// <summary>
        /// The new Id is one past the largest existing Id, starting at 1. The site's object Id is
        /// captured so Check can re-find it after slots shift.
        /// </summary>
        static Structure NewStructure(ValeShared v, System.String key, System.Double x, System.Double y, System.Int32 site)
        { int id = 1; if (v.Structures != null) for (int i = 0; i < v.Structures.Count; i++) { if (v.Structures[i].Id >= id) id = v.Structures[i].Id + 1; } return new Structure { Id = id, Bp = key, X = x, Y = y, Site = site, SiteId = v.Objects[site].Id }; }
        /// <summary>Repairs structure sites and carry state; returns the number of fixes.</summary>
        public static int Check(ValeShared v)
        {
            if (v == null) return 0;
            int fixes = 0;
            if (v.Structures != null) for (int i = 0; i < v.Structures.Count; i++)
            {
                Structure st = v.Structures[i];
                // A site link is valid only when the index is in range and the object there has
                // the saved Id and is still a site.
                if (!(st.Site >= 0 && st.Site < v.Objects.Count && v.Objects[st.Site].Id == st.SiteId && v.Objects[st.Site].Kind == KIND_SITE))
                {
                    st.Site = -1;
                    // The site is first looked up by Id anywhere in the list.
                    for (int j = 0; j < v.Objects.Count; j++) if (v.Objects[j].Id == st.SiteId && v.Objects[j].Kind == KIND_SITE) { st.Site = j; break; }
                    // If no site with that Id exists, a new one is made at the structure's
                    // position and its Id adopted. When the vale is full, Site stays -1.
                    if (st.Site < 0) { int fresh = Append(v, KIND_SITE, st.X, st.Y, true); if (fresh >= 0) { st.Site = fresh; st.SiteId = v.Objects[fresh].Id; } }
                    fixes++;
                }
                // A found site is forced back to present, locked, persistent and not carried, and
                // each such repair counts as one fix.
                if (st.Site >= 0) { WorldObject s = v.Objects[st.Site]; if (!(s.Present && s.Locked && s.Persist && !s.Carried)) { s.Present = true; s.Locked = true; s.Persist = true; s.Carried = false; s.Ttl = 0; fixes++; } }
            }
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim p = v.Residents[i];
                if (p == null || p.Soc.CarryIdx < 0) continue;
                // A carry survives only if the index is in range, the object is flagged carried
                // and is a carriable kind, and the carrier is alive.
                System.Boolean ok = p.Soc.CarryIdx < v.Objects.Count && v.Objects[p.Soc.CarryIdx].Carried && World2DCarry.Carriable(v.Objects[p.Soc.CarryIdx].Kind) && p.Alive;
                // When two residents claim the same object, the one earlier in the list keeps it
                // and the later one loses its carry.
                for (int j = 0; ok && j < i; j++) { Sim q = v.Residents[j]; if (q != null && q.Soc.CarryIdx == p.Soc.CarryIdx) ok = false; }
                if (!ok) { p.Soc.CarryIdx = -1; fixes++; }
            }
            for (int i = 0; i < v.Objects.Count; i++)
            {
                WorldObject o = v.Objects[i];
                if (!o.Carried) continue;
                System.Boolean any = false;
                for (int j = 0; j < v.Residents.Count; j++) { Sim p = v.Residents[j]; if (p != null && p.Soc.CarryIdx == i) { any = true; break; } }
                // A carried object with no carrier is put back on the ground at its last position,
                // snapped to an open cell.
                if (!any) { o.Carried = false; o.Present = true; o.Ttl = 0; double fx = o.X, fy = o.Y; World2D.SnapOpen(v.Grid, ref fx, ref fy); o.X = fx; o.Y = fy; fixes++; }
            }
            // Fixes reported by the foot layer settle are added to the total.
            fixes += World2DFoot.Settle(v, true);
            return fixes;
        }
        /// <summary>
        /// The three-number array holds the piece counts for stages 1, 2 and 3 as read by StageOf.
        /// For example, path with 13 pieces is at stage 1 and with 14 is at stage 2. PlaceBlueprint
        /// refuses the cairn and any blueprint whose Commons flag is set.
        /// </summary>
        public static readonly BlueprintSpec[] BLUEPRINTS = new[]
        {
            new BlueprintSpec("cairn", "THE CAIRN", new[] { 6, 16, 30 }, 7, 2.2, true),
            new BlueprintSpec("path", "PATH STONES", new[] { 6, 14, 24 }, 4, 3.4, true),
            new BlueprintSpec("shelter", "THE SHELTER", new[] { 8, 20, 34 }, 3, 3.2, true),
            new BlueprintSpec("wall", "DRY-STONE WALL", new[] { 8, 18, 30 }, 4, 3.0, false),
            new BlueprintSpec("arch", "STONE ARCH", new[] { 10, 22, 36 }, 5, 2.8, false),
            new BlueprintSpec("lantern", "LANTERN POST", new[] { 5, 12, 20 }, 1, 1.6, false),
            new BlueprintSpec("shrine", "THE SHRINE", new[] { 10, 24, 40 }, 7, 2.8, false),
            new BlueprintSpec("hearth", "THE MEETING HEARTH", new[] { 6, 14, 24 }, 5, 1.6, false, true),
            new BlueprintSpec("bridge", "THE BRIDGE", new[] { 8, 18, 30 }, 5, 4.5, false, true),
        };
        /// <summary>The blueprints given a site when the vale opens.</summary>
        public static readonly System.String[] STARTER_SLOTS = new System.String[] { "path", "shelter" };
    }
}
