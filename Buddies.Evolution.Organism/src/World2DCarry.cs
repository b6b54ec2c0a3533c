/*
 * Decides when a simulated creature picks up a nearby world object, records why in Play.CarryWhy
 * (with a target resident's seed in Play.CarryFor), steers it toward a delivery point, checks the
 * carry each step and hands the object over on arrival. TryPick chooses a reason code and PickUp
 * fixes it, and DeliverPull2D, StepCarry and Arrive then branch on that same code. Codes 0 and 4
 * to 8 are passed on to the build, wilds, hearth and craft logic, while codes 1, 2, 3 and 9 are
 * handled here. CraftDev is a set of helpers that force craft knowledge, crafted things, trinkets,
 * bridge progress and water level into the shared state.
 */
using System;

namespace Buddies.Evolution.Organism {
    public static class World2DCarry {
        /// <summary>
        /// Lowest hunger (Chem[16]) at which a meal is taken home; the upper bound of 185 is
        /// written inline in TryPick.
        /// </summary>
        public const double MEAL_MIN = 60;
        /// <summary>
        /// Hunger at or above this blocks new pickups in CanCarry and makes StepCarry drop a home
        /// or friend carry.
        /// </summary>
        public const double EAT_NOW = 200;
        public const double HOME_AT = 0.6;
        /// <summary>
        /// Divisor for the hashed meal filter in TryPick: a meal qualifies only when the mixed
        /// value is divisible by it.
        /// </summary>
        public const int MEAL_ODDS = 3;
        private const uint MEAL_SALT = 1032465505u;
        /// <summary>
        /// Kinds outside this set are never picked up by TryPick.
        /// </summary>
        public static bool Carriable(int kind) {
            switch (kind) {
                case 0: case 1: case 2: case 5: case 8: case 9: case 10: case 11: case 13: case 14:
                case 15: case 17: case 18: case 19: return true;
                default: return false;
            }
        }
        /// <summary>
        /// A sim whose LifeStageIdx is 0 or below may pick up only these kinds.
        /// </summary>
        public static bool Small(int kind) {
            switch (kind) {
                case 2: case 10: case 14: case 18: return true;
                default: return kind == 17 || kind == 15 || kind == 5 || kind == 8;
            }
        }
        static bool Treasure(int kind) {
            return kind == 17 || kind == 18 || kind == 19 || kind == 11;
        }
        static bool Meal(int kind) { switch (kind) { case 0: case 10: case 2: return true; default: return false; } }
        static bool Gift(int kind) { switch (kind) { case 1: case 9: case 8: return true; default: return false; } }
        /// <summary>
        /// False while the world is missing or flagged Carried, or the sim is dead, asleep, already
        /// holding something or in a play bout. Chem[19] at 110 or more also blocks, as does hunger
        /// at EAT_NOW.
        /// </summary>
        static bool CanCarry(Sim sim) {
            World w = sim.World;
            if (w == null || w.Shared == null || w.Carried || !sim.Alive || Mind.IsAsleep(sim) ||
                sim.Soc.CarryIdx >= 0) return false;
            if (World2DPlay.InBout(sim)) return false;
            float[] c = sim.Chem;
            if (c[19] >= 110 || c[16] >= EAT_NOW) return false;
            return true;
        }
        /// <summary>
        /// True only for objects more than 2.6 units from the home cell. A home index outside
        /// 0..255 means there is no usable home, so the answer is false.
        /// </summary>
        static bool HomeFar(World w, WorldObject o) {
            if (w.Home < 0 || w.Home >= 256) return false;
            return World2D.DistU(w.Span, o.X, o.Y, World2D.CellX(w.Home), World2D.CellY(w.Home)) > 2.6;
        }
        /// <summary>
        /// Needs a target within 0.07 units. Reasons are tried in a fixed order: wilds keepsake or
        /// burial, colony provisioning (code 9), treasure home (1), meal home (3), then gift to the
        /// best friend (2). The first that applies wins.
        /// </summary>
        public static bool TryPick(Sim sim, Target tgt) {
            // Written as a negated comparison so that a NaN distance is rejected as well.
            if (tgt == null || !(tgt.Dist < 0.07) || !CanCarry(sim)) return false;
            World w = sim.World;
            ValeShared v = w.Shared;
            if (tgt.Idx < 0 || tgt.Idx >= w.Objects.Count) return false;
            WorldObject o = w.Objects[tgt.Idx];
            if (o == null || !o.Present || o.Carried || o.Locked || o.Fresh > 0) return false;
            // The object World2DStep reports as already held is excluded, even when its own flags
            // look free.
            if (tgt.Idx == World2DStep.HeldRaw(w) || !Carriable(o.Kind)) return false;
            if (sim.LifeStageIdx <= 0 && !Small(o.Kind)) return false;
            // A kind Craft wants for this sim is never picked up by this path.
            if (v.Craft != null && Craft.WantsKind(sim, o.Kind)) return false;
            if (v.Wilds != null) {
                // Wilds may take over the pickup itself. A true from either call ends the attempt
                // as a success without a reason code being set here.
                if (Wilds.TryKeepsake(sim, tgt.Idx)) return true;
                if (Wilds.TryBury(sim, tgt.Idx)) return true;
            }
            if (v.Wilds != null && v.Wilds.Web != null && Meal(o.Kind)) {
                // A non-null seed names the resident this meal is provisioned for, and it becomes
                // CarryFor under code 9.
                string prov = Colony.Provision(v, sim, o.Id);
                if (prov != null) return PickUp(sim, tgt.Idx, 9, prov);
            }
            float[] chem = sim.Chem;
            if (Treasure(o.Kind) && HomeFar(w, o)) return PickUp(sim, tgt.Idx, 1, null);
            // Hunger must be in [60, 185). The hash mixes the object Id with the round, so
            // repeated checks of one object in one round give the same answer.
            if (Meal(o.Kind) && HomeFar(w, o) && chem[16] >= MEAL_MIN &&
                chem[16] < 185 &&
                (uint)(unchecked(o.Id * -1640531535) ^ (uint)unchecked(v.Round * 40503) ^ MEAL_SALT)
                    % MEAL_ODDS == 0u) {
                return PickUp(sim, tgt.Idx, 3, null);
            }
            // Gifts need mood 0, and Round must have reached the sim's Play.Cool. CarryFor becomes
            // the friend's genome seed.
            if (Gift(o.Kind) && World2DPlay.InMood(sim, 0) && v.Round >= sim.Play.Cool) {
                int fi = FriendUp(sim);
                if (fi >= 0) return PickUp(sim, tgt.Idx, 2, v.Residents[fi].GenomeSeed);
            }
            return false;
        }
        /// <summary>
        /// Index of the best friend in Residents, or -1 if there is no snapshot, no friend, or the
        /// friend is dead, asleep, carried or in a bout.
        /// </summary>
        static int FriendUp(Sim sim) {
            ValeShared v = sim.World.Shared;
            if (v.Snap == null) return -1;
            string tgt = World2DKin.BestFriend(sim);
            if (tgt == null) return -1;
            for (int i = 0; i < v.Residents.Count && i < v.Snap.Length; i++) {
                Sim r = v.Residents[i];
                if (r == null || r.GenomeSeed != tgt) continue;
                NeighbourSnap ns = v.Snap[i];
                // Returns instead of continuing, so the first resident with the matching seed
                // decides the result.
                if (ns == null || !ns.Alive || ns.Asleep || ns.Carried || World2DPlay.BoutIndex(v, tgt) >= 0) return -1;
                return i;
            }
            return -1;
        }
        /// <summary>
        /// Callers must have validated the object already. Unlike TryPick, it checks only the index
        /// range and that the sim is not holding something.
        /// </summary>
        public static bool PickUp(Sim sim, int idx, int why, string forSeed) {
            World w = sim.World;
            if (w == null || idx < 0 || idx >= w.Objects.Count || sim.Soc.CarryIdx >= 0) return false;
            WorldObject o = w.Objects[idx];
            // The object leaves the world: not Present, no time-to-live, no motion, placed at the
            // carrier.
            o.Carried = true; o.Present = false; o.Ttl = -1;
            o.Vx = 0; o.Vy = 0; o.Fresh = 0;
            o.X = w.X; o.Y = w.Y;
            sim.Soc.CarryIdx = idx;
            sim.Play.CarryWhy = why;
            sim.Play.CarryFor = forSeed;
            // Every pickup fires stimulus 1 and credits the kind to the sim's social record.
            BiochemStep.FireStim(sim, 1, 8.0, 0);
            World2DSoc.Credit(sim, o.Kind, 0, 1);
            return true;
        }
        /// <summary>
        /// Gives the point to walk toward for the current carry. A false result means there is no
        /// valid destination.
        /// </summary>
        public static bool DeliverPull2D(Sim sim, out double tx, out double ty) {
            tx = 0; ty = 0;
            World w = sim.World;
            int ci = sim.Soc.CarryIdx;
            if (w == null || ci < 0) return false;
            int why = sim.Play.CarryWhy;
            switch (why) {
                case 1: case 3:
                    if (w.Home < 0 || w.Home >= 256) return false;
                    tx = World2D.CellX(w.Home); ty = World2D.CellY(w.Home);
                    {
                        double fx, fy;
                        // A nest centre from Hearth, when present, replaces the home cell centre.
                        if (w.Shared != null && w.Shared.Hearth != null && Hearth.NestCentre(sim, out fx, out fy)) { tx = fx; ty = fy; }
                    }
                    return true;
                case 6: case 7:
                    return Hearth.DeliverPull(sim, why, out tx, out ty);
                case 8:
                    return Craft.DeliverPull(sim, out tx, out ty);
                case 2:
                    // The gift goes to the friend's last snapshot position.
                    int fi2 = FriendIndex(sim);
                    if (fi2 < 0) return false;
                    NeighbourSnap ns2 = w.Shared.Snap[fi2]; tx = ns2.X; ty = ns2.Y;
                    return true;
                case 4: case 5:
                    return Wilds.DeliverPull(sim, why, out tx, out ty);
                case 9:
                    // Provisioning also targets the snapshot position, but FriendIndex accepts a
                    // sleeping recipient for this code.
                    int fi3 = FriendIndex(sim);
                    if (fi3 < 0) return false;
                    NeighbourSnap ns3 = w.Shared.Snap[fi3]; tx = ns3.X; ty = ns3.Y;
                    return true;
            }
            // Code 0, and any code not listed above, falls through to the build logic.
            return World2DBuild.DeliverPull2D(sim, out tx, out ty);
        }
        /// <summary>
        /// Finds the CarryFor resident in the snapshot. It returns -1 if that resident is missing,
        /// dead, carried or, except for code 9, asleep.
        /// </summary>
        static int FriendIndex(Sim sim) {
            ValeShared v = sim.World.Shared;
            string trg = sim.Play.CarryFor;
            if (v == null || v.Snap == null || trg == null) return -1;
            bool w9 = sim.Play.CarryWhy == 9;
            for (int i = 0; i < v.Residents.Count && i < v.Snap.Length; i++) {
                Sim r = v.Residents[i];
                if (r == null || r.GenomeSeed != trg) continue;
                NeighbourSnap ns = v.Snap[i];
                if (ns == null || !ns.Alive || (!w9 && ns.Asleep) || ns.Carried) return -1;
                return i;
            }
            return -1;
        }
        /// <summary>
        /// Called each step while carrying. Codes 0 and 4 to 8 are handed off entirely, and the
        /// rest are maintained here.
        /// </summary>
        public static void StepCarry(Sim sim) {
            World w = sim.World;
            int ci = sim.Soc.CarryIdx;
            if (ci < 0 || w == null) return;
            if (sim.Play.CarryWhy == 0) { World2DBuild.StepCarry(sim); return; }
            if (sim.Play.CarryWhy == 4 || sim.Play.CarryWhy == 5) {
                Wilds.StepCarry(sim); return;
            }
            if (sim.Play.CarryWhy == 6 || sim.Play.CarryWhy == 7) {
                Hearth.StepCarry(sim); return;
            }
            if (sim.Play.CarryWhy == 8) {
                Craft.StepCarry(sim); return;
            }
            // If the object vanished or is no longer flagged Carried, the carry state is cleared
            // directly and Drop is not called.
            if (ci >= w.Objects.Count || w.Objects[ci] == null || !w.Objects[ci].Carried || w.Shared == null) {
                sim.Soc.CarryIdx = -1; sim.Play.CarryWhy = 0; sim.Play.CarryFor = null; return;
            }
            WorldObject o = w.Objects[ci];
            // Keeps the object riding on the carrier.
            o.X = w.X; o.Y = w.Y;
            double hunger = sim.Chem[16];
            double eat = EAT_NOW;
            // Sleep or hunger of 200 or more ends any carry handled here. Home carries also end
            // without a valid home, and friend carries when the friend becomes unavailable.
            bool drop = Mind.IsAsleep(sim) || hunger >= eat;
            if (!drop && (sim.Play.CarryWhy == 1 || sim.Play.CarryWhy == 3)) {
                if (w.Home < 0 || w.Home >= 256) drop = true;
            }
            if (!drop && (sim.Play.CarryWhy == 2 || sim.Play.CarryWhy == 9)) {
                if (FriendIndex(sim) < 0) drop = true;
            }
            if (drop) World2DBuild.Drop(sim);
        }
        // The carry's `deliver()`, per what was carried.
        public static void Arrive(Sim sim) {
            World w = sim.World;
            int ci = sim.Soc.CarryIdx;
            if (w == null || w.Shared == null || ci < 0) return;
            int why = sim.Play.CarryWhy;
            if (why == 4 || why == 5) { Wilds.Arrive(sim); return; }
            if (why == 6 || why == 7) { Hearth.Arrive(sim); return; }
            if (why == 8) { Craft.Arrive(sim); return; }
            // Home deliveries complete only within 1.56 units of the home or nest centre;
            // otherwise the carry continues.
            if (why == 1 || why == 3) {
                if (w.Home < 0 || w.Home >= 256) return;
                double htx = World2D.CellX(w.Home), hty = World2D.CellY(w.Home);
                double hx, hy;
                if (w.Shared.Hearth != null && Hearth.NestCentre(sim, out hx, out hy)) { htx = hx; hty = hy; }
                if (World2D.DistU(w.Span, w.X, w.Y, htx, hty) <= 1.56) {
                    World2DBuild.Drop(sim);
                }
                return;
            }
            if (why == 9) {
                int fi2 = FriendIndex(sim);
                if (fi2 < 0) return;
                NeighbourSnap ns2 = w.Shared.Snap[fi2];
                // Feeding needs the carrier within 3 units of the recipient.
                if (World2D.DistU(w.Span, w.X, w.Y, ns2.X, ns2.Y) <= 3) {
                    // Resolved before Drop so that Link.Fed and Colony.Fed receive the recipient.
                    Sim rh = w.Shared.Residents[fi2];
                    World2DBuild.Drop(sim);
                    Link.Fed(sim, rh);
                    Colony.Fed(w.Shared, sim, rh);
                }
                return;
            }
            if (why == 2) {
                int fi = FriendIndex(sim);
                if (fi < 0) return;
                NeighbourSnap ns = w.Shared.Snap[fi];
                // A gift needs the carrier within 8 units of the friend.
                if (World2D.DistU(w.Span, w.X, w.Y, ns.X, ns.Y) <= 8) {
                    string fsd = sim.Play.CarryFor;
                    // Kind and seed are read before any drop, so the later Gift check uses what
                    // was actually carried.
                    int gKind = w.Objects[ci].Kind;
                    // If the Hearth accepts the gift for the friend's home, nothing is dropped or
                    // recorded here.
                    if (w.Shared.Hearth != null && Hearth.GiftHome(sim, fsd)) return;
                    World2DBuild.Drop(sim);
                    Link.GaveGift(sim, fsd);
                    if (Gift(gKind) && World2DPlay.InMood(sim, 0)) World2DPlay.SignalWithToy(sim, fsd);
                }
            }
        }
    }
    public static class CraftDev {
        /// <summary>
        /// Gives every living resident full craft knowledge and returns how many residents were
        /// changed.
        /// </summary>
        public static int KnowAll(ValeShared v) {
            if (v == null) return 0;
            if (v.Craft == null) Craft.Ensure(v);
            int n = 0;
            for (int i = 0; i < v.Residents.Count; i++) {
                Sim r = v.Residents[i]; if (r == null || !r.Alive) continue;
                CraftLife bl = r.Craft ?? (r.Craft = new CraftLife());
                // (1 << 23) - 1 = 8388607 sets bits 0 to 22, matching the 23 Glimpse entries
                // filled next.
                bl.Known = (1 << 23) - 1;
                for (int k = 0; k < 23; k++) bl.Glimpse[k] = (byte)0xFF;
                n++;
            }
            return n;
        }
        public static int MakeAll(ValeShared v, bool rising) { return MakeAll(v, rising, int.MaxValue); }
        /// <summary>
        /// For each non-memorial home (up to maxHomes), fills every free craft place and gives the
        /// owner the three carried jobs. Then it adds ways and rebuilds footprints, and returns the
        /// total made.
        /// </summary>
        public static int MakeAll(ValeShared v, bool rising, int maxHomes) {
            if (v == null || v.Hearth == null) return 0;
            if (v.Craft == null) Craft.Ensure(v);
            CraftState c = v.Craft;
            int made = 0;
            // Divisor for spreading fondness across resident indices. It is at least 1, so one or
            // zero residents do not divide by zero.
            int n = Math.Max(1, v.Residents.Count - 1);
            for (int h = 0; h < v.Hearth.Homes.Count && h < maxHomes; h++) {
                Dwelling d = v.Hearth.Homes[h]; if (d.Memorial) continue;
                Sim o = Craft.ResidentOfPublic(v, d.Owner);
                int oi = o != null ? v.Residents.IndexOf(o) : h;
                // Example with 5 residents (n = 4): index 0 gives 40, index 2 gives 40 + 430/4 =
                // 147, and index 4 gives 255. An owner not found gets IndexOf = -1, which is
                // clamped to 40.
                byte fond = (byte)(40 + 215 * Math.Max(0, oi) / n);
                for (int p = 0; p < 18; p++) {
                    // Creation stops adding things once the shared list holds 64.
                    int k = RecipeAt(p); if (k < 0 || c.Things.Count >= 64) continue;
                    // Yard places are filled only at dwelling stage 3 or higher.
                    if (CraftRecipes.IsYard(p) && d.Stage < 3) continue;
                    if (Craft.ThingAtPlacePublic(v, d.Id, p) != null) continue;
                    double tx, ty; int gy;
                    CraftRecipes.PlacePoint(v, d, k, p, out tx, out ty, out gy);
                    Thing t = Craft.DevThing(v, o, d, k, p, tx, ty, gy);
                    // When rising, every second thing made (the count runs across homes and jobs)
                    // gets its upper half of parts zeroed. For 5 parts, parts 2 to 4 are zeroed.
                    bool half = rising && (made & 1) == 1;
                    for (int s = 0; s < t.Part.Length; s++) t.Part[s] = half && s >= t.Part.Length / 2 ? (byte)0 : fond;
                    t.Stage = CraftRecipes.StageOf(t.Part);
                    // Only things at stage 2 or more get a completion tick; the rest keep -1.
                    t.Done = t.Stage >= 2 ? v.Tick : -1;
                    made++;
                }
                if (o != null) {
                    // Job things use place -1 at the dwelling position and are made complete at
                    // stage 2. A kind the owner already carries is skipped.
                    int[] jobs = { 0, 14, 15 };
                    for (int j = 0; j < jobs.Length && c.Things.Count < 64; j++) {
                        if (Craft.CarriedOfPublic(v, o.GenomeSeed, jobs[j]) != null) continue;
                        Thing t = Craft.DevThing(v, o, d, jobs[j], -1, d.X, d.Y, 0);
                        for (int s = 0; s < t.Part.Length; s++) t.Part[s] = fond;
                        t.Stage = 2; t.Done = v.Tick; made++;
                    }
                }
            }
            made += Craft.DevWays(v);

            Craft.TouchPublic(c);
            World2DFoot.Rebuild(v);
            return made;
        }
        /// <summary>
        /// Maps craft places 0 to 17 to recipe kinds, with some kinds repeated (places 0 and 11
        /// give 5; places 2, 3 and 7 give 1). Any other place gives -1.
        /// </summary>
        static int RecipeAt(int p) {
            switch (p) {
                case 0: return 5;
                case 1: return 4;
                case 2: return 1;
                case 3: return 1;
                case 4: return 3;
                case 5: return 12;
                case 6: return 9;
                case 7: return 1;
                case 8: return 11;
                case 9: return 16;
                case 10: return 17;
                case 11: return 5;
                case 12: return 6;
                case 13: return 7;
                case 14: return 8;
                case 15: return 18;
                case 16: return 19;
                case 17: return 10;
                default: return -1;
            }
        }

        /// <summary>
        /// Tries one trinket per owned, non-memorial home at stage 3 or higher and counts the
        /// successes.
        /// </summary>
        public static int Trinkets(ValeShared v) {
            if (v == null || v.Hearth == null) return 0;
            if (v.Craft == null) Craft.Ensure(v);
            int n = 0;
            for (int h = 0; h < v.Hearth.Homes.Count; h++) {
                Dwelling d = v.Hearth.Homes[h];
                if (d.Memorial || d.Stage < 3) continue;
                Sim o = Craft.ResidentOfPublic(v, d.Owner);
                if (o != null && Craft.DevTrinket(v, o, d, h)) n++;
            }
            return n;
        }
        /// <summary>
        /// Creates the bridge if needed and raises its piece count to the amount needed for the
        /// given stage, then recomputes its stage and rebuilds footprints.
        /// </summary>
        public static bool Bridge(ValeShared v, int stage) {
            if (v == null || v.Ground == null || v.Structures == null) return false;
            if (v.Craft == null) Craft.Ensure(v);
            int si = Craft.BridgeIndex(v);
            if (si < 0) { if (!Craft.DevBridge(v)) return false; si = Craft.BridgeIndex(v); if (si < 0) return false; }
            Structure s = v.Structures[si];
            var spec = World2DBuild.Of("bridge");
            // Stage 0 or below needs nothing, stage 1 needs Need[0], and any stage above 3 is
            // capped to Need[2].
            int need = stage <= 0 ? 0 : spec.Need[Math.Min(2, stage - 1)];
            // Pieces are only raised, so asking for a lower stage never removes progress.
            s.Pieces = Math.Max(s.Pieces, need);
            s.Stage = World2DBuild.StageOf(spec, s.Pieces);
            // The completion tick is set only the first time the bridge reaches stage 3.
            if (s.Stage >= 3 && s.Done < 0) s.Done = v.Tick;
            World2DFoot.Rebuild(v);
            return true;
        }
        /// <summary>
        /// Passes the requested water fraction to the ground's level setter.
        /// </summary>
        public static void Water(ValeShared v, double frac) { Ground.DevLevel(v, frac); }
    }
}
